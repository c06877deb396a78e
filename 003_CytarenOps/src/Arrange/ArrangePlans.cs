using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
    public sealed class FillRequest
    {
        /// <summary>
        /// Setting Template replaces the whole list with just that item, and setting it to null
        /// empties it. Reading it gives the first template, or null when there is none.
        /// </summary>
        public Item Template { get => Templates.Count > 0 ? Templates[0] : null; set => Templates = value != null ? new List<Item> { value } : new List<Item>(); }
        public List<Item> Templates = new List<Item>();
        public bool AnyMix = false;   // each copy picks its own one of the chosen templates
        public int Count;
        public bool KeepOthers = true;

        /// <summary>Fill the plate with the copies it already holds, whatever they are.</summary>
        public static FillRequest WholePlate(ArrangeProject p, int plate, bool anyMix)
            => new FillRequest
            {
                Templates = p.On(plate).Where(i => !i.LockPosition).GroupBy(i => i.Design)
                             .Select(g => g.OrderBy(i => i.IsCopy ? 1 : 0).ThenBy(i => i.Index).First()).ToList(),
                KeepOthers = false, AnyMix = anyMix
            };
    }

    /// <summary>What a plate finder comes back with: where things go, the tower, and notes for the user.</summary>
    public sealed class PlateChange
    {
        public PlateInfo Plate;
        public PackResult Result;
        public int[] Map;
        public string MapMode;
        public bool MapChanged;
        public bool HasTower;
        public double TowerW, TowerD, TowerBrim;
        /// <summary>
        /// NaN until the tower has been given a place.
        /// </summary>
        public double TowerX = double.NaN, TowerY = double.NaN;
        public List<string> Notes = new List<string>();
        public PurgeEstimate Purge;
        public string CostNote;
        /// <summary>The alternatives that were found: the same layout behind different loadings.</summary>
        public List<MapOption> Options = new List<MapOption>();

        internal int[] PackedMap;
    }

    /// <summary>
    /// One loading option for a group of plates: a nozzle assignment,
    /// what it packed, and the flush it needs.
    /// </summary>
    public sealed class MapOption
    {
        public int[] Map;
        public int Placed, Required, Copies;
        public double Gap;
        public PurgeEstimate Purge;
        public bool Chosen;
        public string Label = "";
    }
}
