using System.IO.Compression;
using Cytaren.Formats;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
}
