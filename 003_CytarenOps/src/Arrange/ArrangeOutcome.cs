/*
 * Gathers what an arrangement produced for each plate, along with the leftover objects, new plates
 * and copies. It then either renders a text line per plate or writes the results back into the
 * project. Apply adds new plates and placed copies first, then copies poses, maps and tower spots,
 * then moves colliding unplaced originals off the bed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
    public sealed class ArrangeOutcome
    {
        public List<PlateChange> Plates = new List<PlateChange>();
        public List<Item> Unplaced = new List<Item>();
        public List<PlateInfo> NewPlates = new List<PlateInfo>();
        public List<Item> Copies = new List<Item>();
        public List<string> Notes = new List<string>();
        public double Seconds;
        public long Evaluations;   // candidates scored to reach this arrangement

        public string Summary(ArrangeProject p)
        {
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string>();
            foreach (var ch in Plates)
            {
                PackResult r = ch.Result;
                // Starts each line like "Plate 2: 5/6 placed", invariant culture so decimals
                // always use a dot.
                string line = string.Format(inv, "Plate {0}: {1}/{2} placed", ch.Plate.Id, r.RequiredPlaced, r.Required);
                // One copy reads " + 1 copy", three read " + 3 copies".
                if (r.OptionalPlaced > 0) line += string.Format(inv, " + {0} cop{1}", r.OptionalPlaced, r.OptionalPlaced == 1 ? "y" : "ies");
                line += string.Format(inv, ", gaps {0:0.#} mm", r.Gap);
                // Each map entry shows its 1-based slot plus the first letter of the nozzle's
                // name, or "?" when the id matches no nozzle, e.g. "1L 2R".
                if (ch.MapChanged && ch.Map != null) line += ", nozzles " + string.Join(" ", ch.Map.Select((n, i) => (i + 1) + (p.Printer.NozzleById(n) != null ? p.Printer.NozzleById(n).Name.Substring(0, 1) : "?")));
                if (ch.HasTower) line += string.Format(inv, ", tower {0:0}x{1:0} at ({2:0.#}, {3:0.#})", ch.TowerW, ch.TowerD, ch.TowerX, ch.TowerY);
                lines.Add(line);
            }
            // The count includes repeats, but names are deduplicated and at most six are listed.
            if (Unplaced.Count > 0) lines.Add(Unplaced.Count + " object(s) fit no plate: " + string.Join(", ", Unplaced.Select(i => i.Name).Distinct().Take(6)));
            return string.Join(System.Environment.NewLine, lines);
        }

        /// <summary>Put the results in the project itself: touched plates keep their places, untouched ones are left alone.</summary>
        public void Apply(ArrangeProject p)
        {
            foreach (PlateInfo np in NewPlates) if (!p.Plates.Contains(np)) p.Plates.Add(np);
            // A copy joins the project only when some plate actually placed it, and its Index is
            // taken before Add so it equals its list position.
            foreach (Item cp in Copies)
                if (Plates.Any(c => c.Result.Poses.ContainsKey(cp) && c.Result.Poses[cp].Placed) && !p.Items.Contains(cp)) { cp.Index = p.Items.Count; p.Items.Add(cp); }
            foreach (PlateChange ch in Plates)
            {
                foreach (var kv in ch.Result.Poses)
                {
                    Item it = kv.Key; Pose po = kv.Value;
                    if (!po.Placed) continue;
                    it.X = po.X; it.Y = po.Y; it.Angle = po.Angle;
                    it.Plate = ch.Plate.Id; it.Placed = true;
                }
                if (ch.MapChanged && ch.Map != null) { ch.Plate.Maps = ch.Map; ch.Plate.MapMode = ch.MapMode; }
                // TowerMoved is set only when the coordinates differ from what the plate already
                // holds.
                if (ch.HasTower) { if (ch.Plate.TowerX != ch.TowerX || ch.Plate.TowerY != ch.TowerY) { ch.Plate.TowerX = ch.TowerX; ch.Plate.TowerY = ch.TowerY; ch.Plate.TowerMoved = true; } }
            }
            // Spilled items line up leftward from 20 mm left of the bed; with X0 = 0 and a 30 mm
            // wide item, it lands at X = -35 and the next starts from -60.
            double spill = p.Printer.Bed.X0 - 20;
            foreach (Item u in Unplaced)
            {
                if (u.IsCopy) continue;   // optional copies that don't fit just drop off the plate
                u.Placed = false;
                // an item that didn't fit on its plate would stack on whatever is there: spill it off
                Box bb = u.Design.Rotated(u.Angle).Offset(u.X, u.Y);
                // Only items on a real plate that overlap another placed item there are moved;
                // others keep their spot.
                if (u.Plate > 0 && p.Items.Any(o => o != u && o.Placed && o.Plate == u.Plate && o.Design != null && o.Design.Rotated(o.Angle).Offset(o.X, o.Y).Overlaps(bb)))
                {
                    u.Plate = 0; u.X = spill - bb.W / 2; u.Y = p.Printer.Bed.Y0 + p.Printer.Bed.H / 2; spill -= bb.W + 10;
                }
            }
            // Afterwards Unplaced holds only originals.
            Unplaced.RemoveAll(u => u.IsCopy);
        }
    }
}
