/*
 * One report from the finder for a plate: a bare status message, an interim sketch, or a settled
 * arrangement with Finished set.
 */
using System.Collections.Generic;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
    public sealed class ArrangeProgress
    {
        public PlateInfo Plate;
        public System.Collections.Generic.Dictionary<Item, Pose> Poses;
        public int Placed, Required, Copies;
        public double Gap;
        public bool Finished;
        public Box? Tower;
        public bool TowerPending;
        /// <summary>What the finder is doing right now.</summary>
        public string Doing = "";
    }
}
