using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
}
