using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops.Arrange
{
    /// <summary>
    /// Passes progress on to the window. A plate's sketch is only replaced by a strictly
    /// better one, and no more sketches are shown once its settled arrangement is.
    /// </summary>
    internal sealed class Shown
    {
        private readonly System.Action<ArrangeProgress> to;
        private readonly Dictionary<PlateInfo, long[]> sketched = new Dictionary<PlateInfo, long[]>();
        private readonly HashSet<PlateInfo> finished = new HashSet<PlateInfo>();
        private string doing = "";

        public Shown(System.Action<ArrangeProgress> to) { this.to = to; }

        public void Say(PlateInfo plate, string what)
        {
            // Kept so that later sketches and choices carry the latest status text.
            doing = what;
            if (to != null) to(new ArrangeProgress { Plate = plate, Doing = what });
        }

        public void Sketch(PlateInfo plate, PackPeek peek, TowerShown tower)
        {
            if (to == null) return;
            // The required count outranks copies as long as fewer than 100000 copies are placed.
            // For example, 3 required and 7 copies give 300007, which beats 2 required and 99
            // copies at 200099.
            long required = peek.RequiredPlaced * 100000L + peek.OptionalPlaced;
            // Rounded to hundredths so float noise can't count as a better gap: 4.567 mm becomes
            // 457.
            long gap = (long)Math.Round(peek.Gap * 100.0);
            // Sketches and choices may arrive from several threads, so one lock guards both the
            // best-seen table and the finished set.
            lock (sketched)
            {
                if (finished.Contains(plate)) return;            // the true arrangement is already on screen
                long[] seen;
                // An equal count with an equal or smaller gap is dropped. Only more placed, or the
                // same placed with a wider gap, replaces the sketch.
                if (sketched.TryGetValue(plate, out seen)) { if (required < seen[0] || (required == seen[0] && gap <= seen[1])) return; }
                sketched[plate] = new[] { required, gap };
            }
            // The window is called outside the lock, so a slow handler doesn't hold up other
            // plates.
            to(new ArrangeProgress
            {
                Plate = plate, Doing = doing,
                Poses = peek.Poses, Placed = peek.RequiredPlaced, Required = peek.Required,
                Copies = peek.OptionalPlaced, Gap = peek.Gap,
                Tower = tower.Body, TowerPending = tower.Pending
            });
        }

        /// <summary>A settled arrangement, tower included, for the plates that didn't come back through a finder.</summary>
        public void Choice(PlateChange ch)
        {
            if (ch == null) return;
            PlateInfo plate = ch.Plate; PackResult res = ch.Result;
            // The tower box runs from its corner to corner plus width and depth.
            Box? tower = ch.HasTower ? new Box(ch.TowerX, ch.TowerY, ch.TowerX + ch.TowerW, ch.TowerY + ch.TowerD) : null;
            Choice(plate, res, tower, false);
        }

        /// <summary>A settled arrangement for the window; no sketch of the plate is shown after it.</summary>
        public void Choice(PlateInfo plate, PackResult r, Box? tower, bool towerPending)
        {
            if (to == null || r == null) return;
            // Marked finished before the callback so that any sketch arriving afterwards is
            // dropped.
            lock (sketched) { finished.Add(plate); }
            var poses = new Dictionary<Item, Pose>();
            // Unplaced poses are left out, and placed ones are copied into fresh Pose objects.
            foreach (KeyValuePair<Item, Pose> kv in r.Poses) if (kv.Value.Placed) poses[kv.Key] = new Pose { X = kv.Value.X, Y = kv.Value.Y, Angle = kv.Value.Angle, Placed = true };
            to(new ArrangeProgress
            {
                Plate = plate, Doing = doing, Poses = poses,
                Placed = r.RequiredPlaced, Required = r.Required, Copies = r.OptionalPlaced,
                Gap = r.Gap, Finished = true, Tower = tower, TowerPending = towerPending
            });
        }
    }
}
