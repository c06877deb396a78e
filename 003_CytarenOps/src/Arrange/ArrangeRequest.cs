using System;
using System.Collections.Generic;
using System.Threading;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
    /// <summary>Ask for an arrangement.</summary>
    public sealed class ArrangeRequest
    {
        public PackSettings Pack = new PackSettings();
        public int Plate = 1;                       // the plate to arrange when the scope is just this one
        /// <summary>Which plates may change: here, every plate, or just the one you're on.</summary>
        public Scope Scope;
        /// <summary>The objects that may be moved; the rest keep their positions.</summary>
        public HashSet<Item> Selection;
        /// <summary>Which nozzle carries each material, or null to pick.</summary>
        public int[] ManualMap;
        /// <summary>Among arrangements needing the same number of toolchanges, the one with the least waste (Fill), or the one spanning every nozzle (Spread).</summary>
        public NozzlePriority Priority;
        public NozzleMode Nozzles = NozzleMode.Auto;
        public bool Overflow = true;                // let objects start on another plate when they won't fit on this one
        /// <summary>Whether to measure the supports each layout adds.</summary>
        public bool MeasureSupports = true;
        public int MeasureTurns = 12;
        /// <summary>How long to spend measuring before accepting the layouts found so far.</summary>
        public double MeasureBudgetSeconds = 300.0;
        public bool KeepLoadLineClear = true;
        public TowerPlace Tower = TowerPlace.BackLeft;
        public double TowerMargin = 2.0;            // clearance around the tower
        public bool IncludeOffPlate;
        /// <summary>When set, the plate is packed solid with copies of this design instead of the project's count.</summary>
        public FillRequest Fill;
        public bool MeasurePainted;
        public string Slicer;                       // slice under this program rather than the one in the project

        /// <summary>The same request with the given nozzle assignment, or automatic assignment when it is null.</summary>
        internal ArrangeRequest WithMap(int[] map)
        {
            // MemberwiseClone is shallow, so Pack, Selection, ManualMap and Fill are shared with
            // the original. Changing one through the clone changes it for both.
            ArrangeRequest r = (ArrangeRequest)MemberwiseClone();
            r.Nozzles = map == null ? NozzleMode.Auto : NozzleMode.Manual;
            r.ManualMap = map;
            return r;
        }

        internal Shown Shown;
        /// <summary>
        /// Clones carry the same token, so cancelling stops every copy made from this request.
        /// </summary>
        public System.Threading.CancellationToken Stop;
        public Action<ArrangeProgress> Progress;

        /// <summary>Hard layouts are arranged more than once; only the winner is shown.</summary>
        internal ArrangeRequest Silent()
        {
            // Both paths to the window are cleared, so neither progress nor sketches from this run
            // are shown.
            ArrangeRequest r = (ArrangeRequest)MemberwiseClone();
            r.Progress = null;
            r.Shown = null;
            return r;
        }

        /// <summary>Re-place only the flush tower for a kept layout — the poses stay put.</summary>
        internal ArrangeRequest WithTower(TowerPlace place)
        {
            // Everything but the tower place is shared with this request, including the manual map
            // and selection.
            ArrangeRequest r = (ArrangeRequest)MemberwiseClone();
            r.Tower = place;
            return r;
        }
    }
}
