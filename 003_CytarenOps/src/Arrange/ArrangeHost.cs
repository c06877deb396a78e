using System.Text.Json;
using Cytaren.Formats;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
}
