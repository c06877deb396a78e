/*
 * Packs printable objects onto a printer bed by searching occupancy grids. Each object gets one
 * mask per candidate rotation, inflated by half the gap plus margins and cached, and a range of
 * cells it may start in, taken from the bed, the nozzles' reach and any measured supports. A
 * greedy pass places objects in a given order, each at the lowest-scoring free cell toward the
 * anchor. A genetic search runs these passes on a coarse grid over orders, rotation genes and row-
 * or column-first filling. The best layouts are then replayed on the fine grid, compacted and
 * topped up. For the spread goal the gap is first bisected on the coarse grid, and the fine layout
 * is then centred, stretched and widened before Run or SpreadFrom reports poses, counts and the
 * true smallest gap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clipper2Lib;

namespace Cytaren.Ops.Arrange;

/// <summary>
/// One instance serves one plate problem and one settings object; the mask caches are static and
/// shared by every instance and thread, while evaluation counts, set indices and the coarse cell
/// belong to the instance.
/// </summary>
public sealed class Packer
{
    // The measured support footprint of a design at this angle, if one was probed there
    internal static List<double[]> MeasuredAt(Design d, double angle)
    {
        // Returns null both when the design has no measurements at all and when none was taken at
        // this angle's key, so callers only need one null check.
        if (d.Measured == null) return null;
        return d.Measured.TryGetValue(SupportProbe.Key(angle), out var loops) ? loops : null;
    }

    /// <summary>
    /// Measured footprints are used only when the settings ask for them and a footprint exists at
    /// exactly this angle; otherwise the inflated outline mask applies.
    /// </summary>
    private bool UseMeasured(Item it, double angle) =>
        S.MeasuredSupports && MeasuredAt(it.Design, angle) != null;

    // Masks depend only on the design, the angle and the resolutions, so they are cached across runs
    private static readonly ConcurrentDictionary<string, Clipper2Lib.PathsD> inflated = new ConcurrentDictionary<string, Clipper2Lib.PathsD>();
    /// <summary>
    /// Shared by outline masks and measured masks; measured keys start with "M|" so the two kinds
    /// can never collide for the same design and numbers.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Mask> masks = new ConcurrentDictionary<string, Mask>();
    /// <summary>
    /// Drops every cached outline and mask for all instances; needed when designs or their
    /// measurements change under the same key.
    /// </summary>
    public static void ClearCache()
    {
        inflated.Clear();
        masks.Clear();
    }
    /// <summary>
    /// Read once when the type is first used, so changing the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly bool debug = System.Environment.GetEnvironmentVariable("CYTAREN_ARRANGE_DEBUG") == "1";

    /// <summary>
    /// Builds the grid mask from the measured support loops at this angle. The loops are grown by
    /// `by`, moved by a sub-cell offset, and cached under every value that shapes the result.
    /// </summary>
    private static Mask MeasuredMask(Design d, double angle, double cell, double by, double dx = 0, double dy = 0)
    {
        // Rounding `by` to 4 places and the offsets to 5 lets values that differ only by float
        // noise share one cached mask.
        var key = "M|" + d.Key + "|" + SupportProbe.Key(angle) + "|" + cell + "|" + System.Math.Round(by, 4) + "|" + System.Math.Round(dx, 5) + "|" + System.Math.Round(dy, 5);
        return masks.GetOrAdd(key, _ =>
        {
            var outline = Geo2.ToPaths(MeasuredAt(d, angle));
            // Round joins with a miter limit of 2.0 and 4 decimal places of precision; the arc
            // tolerance scales with the distance, so by = 2 gives 0.05, and it never drops below
            // 0.01.
            if (by > 1e-6)
                outline = Clipper2Lib.Clipper.InflatePaths(outline, by, Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon, 2.0, 4, System.Math.Max(0.01, by / 40));
            // Only fixed objects pass an offset; it places the outline at its exact sub-cell
            // position before rasterizing, where a whole-cell snap would lose it.
            if (dx != 0 || dy != 0)
            {
                var moved = new Clipper2Lib.PathsD();
                foreach (var p in outline) { var mp = new Clipper2Lib.PathD(p.Count); foreach (var q in p) mp.Add(new Clipper2Lib.PointD(q.x + dx, q.y + dy)); moved.Add(mp); }
                outline = moved;
            }
            // Angle 0 is passed because the measured loops were recorded already turned to this
            // angle.
            return Mask.FromOutline(outline, 0, cell);
        });
    }

    /// <summary>
    /// The measured path replaces the support margin with the measured allowance, because the
    /// measured loops already contain the supports' shape.
    /// </summary>
    private Mask ShapeMask(Item it, double angle, double cell, double spacing, bool coarse, double dx = 0, double dy = 0)
    {
        if (UseMeasured(it, angle))
            return MeasuredMask(it.Design, angle, cell,
                spacing / 2 + S.MeasuredAllowance + cell * System.Math.Sqrt(2) / 2 + 1e-3, dx, dy);
        return MaskOf(it.Design, angle, cell, Inflation(it, spacing, cell, coarse), dx, dy);
    }

    /// <summary>
    /// Keyed by design and distance only, not by angle, so every rotation of a design reuses the
    /// same inflated outline.
    /// </summary>
    private static Clipper2Lib.PathsD Inflated(Design d, double by)
    {
        var key = d.Key + "|" + System.Math.Round(by, 4);
        return inflated.GetOrAdd(key, _ =>
        {
            var o = Geo2.ToPaths(d.Outline);
            return by > 1e-6
                ? Clipper2Lib.Clipper.InflatePaths(o, by, Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon, 2.0, 4, System.Math.Max(0.01, by / 40))
                : o;
        });
    }

    /// <summary>
    /// Rasterizes a design's inflated outline at one angle and cell size. The result is cached, so
    /// the parallel preparation of many grids pays the polygon work once per distinct key.
    /// </summary>
    private static Mask MaskOf(Design d, double angle, double cell, double by, double dx = 0, double dy = 0)
    {
        // The angle is rounded to 7 places so the same turn computed by different arithmetic, such
        // as a0 + π/2 against a stepped angle, still hits the cache.
        var key = d.Key + "|" + System.Math.Round(angle, 7) + "|" + cell + "|" + System.Math.Round(by, 4) + "|" + System.Math.Round(dx, 5) + "|" + System.Math.Round(dy, 5);
        return masks.GetOrAdd(key, _ =>
        {
            var o = Inflated(d, by);
            // With an offset the rotation has to be done here, so the shift can be applied after
            // it in bed axes; the mask is then built at angle 0.
            if (dx != 0 || dy != 0)
            {
                // Rotate first, then shift by the sub-cell offset
                double ca = System.Math.Cos(angle), sa = System.Math.Sin(angle);
                var moved = new Clipper2Lib.PathsD();
                foreach (var path in o)
                {
                    var p = new Clipper2Lib.PathD(path.Count);
                    foreach (var q in path)
                        p.Add(new Clipper2Lib.PointD(q.x * ca - q.y * sa + dx, q.x * sa + q.y * ca + dy));
                    moved.Add(p);
                }
                return Mask.FromOutline(moved, 0, cell);
            }
            // Without an offset, rotation is left to Mask.FromOutline.
            return Mask.FromOutline(o, angle, cell);
        });
    }

    // Half the gap, the support margin and half a cell diagonal around the outline
    private double Inflation(Item it, double spacing, double cell, bool coarse) =>
        spacing / 2 + (it.HasSupports ? S.SupportMargin : 0) + cell * System.Math.Sqrt(2) / 2 + 1e-3;

    /// <summary>
    /// Lists the rotations an object may take, in radians. Measured designs may only turn to angles
    /// that SupportProbe reports usable; others follow the turn setting. The current angle comes
    /// first or is added, so a locked or unchanged object keeps its own rotation.
    /// </summary>
    internal static double[] AnglesOf(Item it, PackSettings S)
    {
        var a0 = it.Angle;
        if (S.MeasuredSupports && it.Design.Measured != null && it.Design.Measured.Count > 0)
        {
            // When this returns null, the measured branch is skipped and the ordinary turn rules
            // below apply.
            var rs = SupportProbe.UsableTurns(it, out _);
            if (rs != null)
            {
                if (it.LockRotation || S.Turns == Turns.None) return new[] { a0 };
                // The current turn first, then the other measured ones
                return rs.Where(a => SupportProbe.Key(a) == SupportProbe.Key(a0)).Concat(rs.Where(a => SupportProbe.Key(a) != SupportProbe.Key(a0))).ToArray();
            }
        }
        if (it.LockRotation || S.Turns == Turns.None) return new[] { a0 };
        // Quarter turns are counted from the current angle, not from zero, so a0 = 0.3 gives 0.3,
        // 0.3 + π/2, 0.3 + π and 0.3 + 3π/2.
        if (S.Turns == Turns.Quarter) return Enumerable.Range(0, 4).Select(k => a0 + k * System.Math.PI / 2).ToArray();
        // The step is clamped to 1..90 degrees and rounded to a whole number of steps per turn: a
        // 30 degree step gives n = 12 angles k·π/6, and a 7 degree step gives round(51.4) = 51
        // angles.
        double step = System.Math.Max(1, System.Math.Min(90, S.StepDegrees));
        int n = System.Math.Max(1, (int)System.Math.Round(360.0 / step));
        // Steps from zero, plus the current angle when it isn't one of them
        var list = Enumerable.Range(0, n).Select(k => k * 2 * System.Math.PI / n).ToList();
        double now = Norm(a0);
        // IEEERemainder compares angles modulo a full turn, so a current angle of 2π − 1e-8
        // already counts as the zero step and is not added twice.
        if (!list.Any(a => System.Math.Abs(System.Math.IEEERemainder(a - now, 2 * System.Math.PI)) < 1e-6)) list.Add(now);
        return list.ToArray();
    }

    private readonly PlateProblem P;
    private readonly PackSettings S;
    private readonly CancellationToken ct;
    private readonly Action<string> log;
    /// <summary>
    /// A soft stop requested through the settings. Loops test it to end early with what they have,
    /// while the cancellation token instead throws.
    /// </summary>
    private bool Hurry => S.Stop.IsCancellationRequested;
    private readonly Box bed;

    /// <summary>
    /// Sends the current best layout to the peek callback as world poses. It is skipped unless Run
    /// was asked to finish and a callback is set, and it may be called from the search loop several
    /// times.
    /// </summary>
    private void ShowBest(Grid g, Prep[] preps, Layout best)
    {
        if (!peeking || S.Peek == null) return;
        var peek = new PackPeek { RequiredPlaced = best.Required, OptionalPlaced = best.Optional, Required = requiredAll, Gap = g.Spacing };
        for (int i = 0; i < preps.Length; i++)
            if (best.Placed[i])
            {
                var mk = preps[i].Masks[best.K[i]];
                // A mask's start cell minus its origin offset is the cell of the object's
                // reference point, so world X = X0 + (Q − OX)·cell; PoseOf uses the same rule.
                peek.Poses[preps[i].Item] = new Pose { Placed = true, X = g.X0 + (best.Q[i] - mk.OX) * g.Cell, Y = g.Y0 + (best.R[i] - mk.OY) * g.Cell, Angle = Norm(preps[i].Angles[best.K[i]]) };
            }
        S.Peek(peek);
    }

    /// <summary>
    /// True when rows are filled from low indices upward (front anchors); false fills from the top
    /// row down (back anchors). colsUp does the same for columns, left against right.
    /// </summary>
    private readonly bool rowsUp;
    private readonly bool colsUp;

    public Packer(PlateProblem p, PackSettings s, Action<string> log = null, CancellationToken ct = default)
    {
        P = p; S = s; this.ct = ct; this.log = log ?? (_ => { }); bed = p.Printer.Bed;
        // Center and FrontLeft leave both flags true, so a centre anchor packs from the front-left
        // and relies on Center afterwards.
        rowsUp = S.Anchor != Anchor.BackLeft && S.Anchor != Anchor.BackRight;
        colsUp = S.Anchor != Anchor.FrontRight && S.Anchor != Anchor.BackRight;
    }

    /// <summary>
    /// Counts greedy passes across all threads via Interlocked, and is reported in the result.
    /// </summary>
    private long evaluations;
    private bool peeking;
    private int requiredAll;
    /// <summary>
    /// The best layout of the last coarse-only run; CoarseExtent exposes its far corner, and
    /// long.MaxValue when none exists yet.
    /// </summary>
    private Layout lastCoarse;

    /// <summary>
    /// Set by Run from the object sizes before any grid is made; MakeGrid sizes its margin with it
    /// even for fine grids.
    /// </summary>
    private double coarseCell = 1.0;

    internal long CoarseExtent => lastCoarse != null ? lastCoarse.Extent : long.MaxValue;

    // The bed plus a margin for the inflated masks, with the tower, keep-out zones and fixed objects already filled in
    private Grid MakeGrid(double cell, double spacing, double maxInflate)
    {
        // The margin is a whole number of coarse cells beyond the largest inflation plus two
        // cells: maxInflate 5.3 with coarseCell 1 gives ceil(7.3) = 8 mm on every side, so masks
        // of objects at the bed edge fit inside the grid.
        double margin = System.Math.Ceiling((maxInflate + 2 * coarseCell) / coarseCell) * coarseCell;
        var g = new Grid { Cell = cell, Spacing = spacing, X0 = bed.X0 - margin, Y0 = bed.Y0 - margin };
        g.W = (int)System.Math.Ceiling((bed.W + 2 * margin) / cell);
        g.H = (int)System.Math.Ceiling((bed.H + 2 * margin) / cell);
        g.Base = new Occupancy(g.W, g.H);
        // The same cutoff that Run uses to tell the coarse grid from the fine one.
        bool coarse = cell > S.FineCell * 1.5;
        if (P.Tower.HasValue)
            FillBox(g, P.Tower.Value.Inflate(System.Math.Max(0, S.TowerGap - spacing / 2)));
        foreach (var k in P.KeepOuts) FillBox(g, k.Area);
        foreach (var it in P.Fixed)
        {
            // The fixed object's reference point is split into a whole cell (q, r) and a remainder
            // (dx, dy) that is baked into the mask, so the stamp lands where the object really is.
            int q = (int)System.Math.Floor((it.X - g.X0) / cell), r = (int)System.Math.Floor((it.Y - g.Y0) / cell);
            double dx = it.X - (g.X0 + q * cell), dy = it.Y - (g.Y0 + r * cell);
            var m = ShapeMask(it, it.Angle, cell, spacing, coarse, dx, dy);
            // Stamping true marks these cells as taken in the base, which every later clone starts
            // from.
            g.Base.Stamp(m, q + m.OX, r + m.OY, true);
        }
        return g;
    }

    private static void FillBox(Grid g, Box b)
    {
        // The lower corner is floored and the upper one ceiled, so a box that cuts through a cell
        // blocks the whole cell.
        int q0 = (int)System.Math.Floor((b.X0 - g.X0) / g.Cell), r0 = (int)System.Math.Floor((b.Y0 - g.Y0) / g.Cell);
        int q1 = (int)System.Math.Ceiling((b.X1 - g.X0) / g.Cell), r1 = (int)System.Math.Ceiling((b.Y1 - g.Y0) / g.Cell);
        g.Base.FillRect(q0, r0, q1, r1);
    }

    // Where the centroid may sit at this angle so the object stays on the bed and within its nozzles' reach
    public Box Allowed(Item it, double angle)
    {
        // Each limit below has the form bound minus hull extent: with a usable X0 of 5 and a hull
        // reaching to −20 left of the reference point, the reference x must be at least 25.
        var d = it.Design;
        double ca = System.Math.Cos(angle), sa = System.Math.Sin(angle);
        var hull = Box.Empty;
        // Unioning the rotated hulls gives the footprint's extents around the reference point at
        // this angle.
        foreach (var h in d.Hulls) hull = hull.Union(h.Rotated(ca, sa));
        // With overhang allowed the brim may leave the bed, so only the edge margin holds the
        // object in.
        double brim = S.BrimMayOverhang ? 0 : it.Brim, by = S.EdgeMargin + brim;
        var travel = bed;
        var reach = travel.Inflate(-by);
        var lim = new Box(reach.X0 - hull.X0, reach.Y0 - hull.Y0, reach.X1 - hull.X1, reach.Y1 - hull.Y1);
        var pr = P.Printer;
        if (pr.Nozzles.Count > 1)
        {
            // Filaments without a known nozzle keep the object in the area every nozzle reaches
            if (P.Map == null || !d.Filaments.All(f => f - 1 < P.Map.Length && pr.NozzleById(P.Map[f - 1]) != null))
            {
                // The shared area is inset by the brim or by at most 0.5 of the edge margin,
                // whichever is larger, instead of the full edge margin.
                travel = pr.Shared; var sharedReach = travel.Inflate(-System.Math.Max(brim, System.Math.Min(S.EdgeMargin, 0.5)));
                lim = lim.Intersect(new Box(sharedReach.X0 - hull.X0, sharedReach.Y0 - hull.Y0, sharedReach.X1 - hull.X1, sharedReach.Y1 - hull.Y1));
            }
            else foreach (var n in pr.Nozzles)
            {
                // Only the hulls printed with this nozzle's mapped filaments are limited by its
                // reach, so a part on one nozzle may stand where the other cannot reach.
                var hull2 = Box.Empty;
                foreach (var h in d.Hulls)
                    if (h.Filaments.Any(f => P.Map[f - 1] == n.Id)) hull2 = hull2.Union(h.Rotated(ca, sa));
                if (hull2.IsEmpty && hull2.X0 > hull2.X1) continue;
                var r = n.Reach.Inflate(-System.Math.Max(brim, System.Math.Min(S.EdgeMargin, 0.5)));
                lim = lim.Intersect(new Box(r.X0 - hull2.X0, r.Y0 - hull2.Y0, r.X1 - hull2.X1, r.Y1 - hull2.Y1));
            }
        }
        // Measured supports can reach past the outline, so they bound the object as well
        if (UseMeasured(it, angle))
        {
            var so = Box.Empty;
            foreach (var loop in MeasuredAt(d, angle))
                for (int k = 0; k + 1 < loop.Length; k += 2) so = so.Union(new Box(loop[k], loop[k + 1], loop[k], loop[k + 1]));
            // Per-filament measured boxes widen the support footprint, because they may reach past
            // the loops.
            if (d.MeasuredBoxes != null && d.MeasuredBoxes.TryGetValue(SupportProbe.Key(angle), out var at) && at != null)
                foreach (var b2 in at.Values) so = so.Union(b2);
            // Supports keep 5 mm from a nozzle's or shared area's edge, and objects without
            // supports keep 2 mm.
            var tipsBy = it.HasSupports ? 5.0 : 2.0;
            // Supported objects keep at least 3 mm from the bed edge, others at most 0.5 mm of the
            // edge margin.
            var bedReach = bed.Inflate(-System.Math.Max(System.Math.Min(S.EdgeMargin, 0.5), it.HasSupports ? 3.0 : 0));
            lim = lim.Intersect(new Box(bedReach.X0 - so.X0, bedReach.Y0 - so.Y0, bedReach.X1 - so.X1, bedReach.Y1 - so.Y1));
            if (pr.Nozzles.Count > 1)
            {
                // True only when every filament of the design maps to a nozzle the printer has;
                // then each filament can be checked against its own nozzle.
                bool mapped = P.Map != null && d.Filaments.All(f => f - 1 < P.Map.Length && pr.NozzleById(P.Map[f - 1]) != null);
                Dictionary<int, Box> am = null;
                if (d.MeasuredBoxes != null) d.MeasuredBoxes.TryGetValue(SupportProbe.Key(angle), out am);
                if (!mapped)
                {
                    var sr = pr.Shared.Inflate(-tipsBy);
                    lim = lim.Intersect(new Box(sr.X0 - so.X0, sr.Y0 - so.Y0, sr.X1 - so.X1, sr.Y1 - so.Y1));
                }
                else if (am != null && am.Count > 0)
                {
                    // Each filament's measured supports bound it to the reach of its own nozzle
                    lim = new Box(reach.X0 - so.X0, reach.Y0 - so.Y0, reach.X1 - so.X1, reach.Y1 - so.Y1)
                        .Intersect(new Box(bedReach.X0 - so.X0, bedReach.Y0 - so.Y0, bedReach.X1 - so.X1, bedReach.Y1 - so.Y1));
                    // Starts over from the bed limits applied to the support footprint, then
                    // confines each filament's measured box to its own nozzle's reach, inset by
                    // tipsBy.
                    foreach (var kv in am)
                    {
                        // Filaments past the end of the map or mapped to an unknown nozzle add no
                        // limit here.
                        if (kv.Key - 1 >= P.Map.Length) continue;
                        var nz = pr.NozzleById(P.Map[kv.Key - 1]);
                        if (nz == null) continue;
                        var r = nz.Reach.Inflate(-System.Math.Max(tipsBy, System.Math.Min(S.EdgeMargin, 0.5)));
                        var sb = kv.Value;
                        lim = lim.Intersect(new Box(r.X0 - sb.X0, r.Y0 - sb.Y0, r.X1 - sb.X1, r.Y1 - sb.Y1));
                    }
                }
                else
                {
                    // Without per-filament boxes, the whole support footprint must lie where all
                    // nozzles used by the design reach.
                    var side = pr.Bed;
                    foreach (var n in d.Filaments.Select(f => P.Map[f - 1]).Distinct())
                    {
                        var b = pr.NozzleById(n);
                        if (b != null) side = side.Intersect(b.Reach);
                    }
                    side = side.Inflate(-tipsBy);
                    lim = lim.Intersect(new Box(side.X0 - so.X0, side.Y0 - so.Y0, side.X1 - so.X1, side.Y1 - so.Y1));
                }
            }
        }
        return lim;
    }

    // One object on a grid: its mask per rotation, and the cell ranges its mask may start in
    private sealed class Prep
    {
        /// <summary>
        /// Per rotation k: QLo..QHi and RLo..RHi are the inclusive cell ranges the mask's start may
        /// take. Unique holds the rotations that place differently. Any is false when no rotation
        /// can be placed on this grid.
        /// </summary>
        public Item Item; public double[] Angles; public Mask[] Masks; public int[] QLo, QHi, RLo, RHi; public int[] Unique; public bool Any; public double Area;
        /// <summary>
        /// The largest number of start cells any usable rotation allows; seed orders place objects
        /// with little room first.
        /// </summary>
        public long Room;

    }

    /// <summary>
    /// Zero or a negative setting means one thread per processor.
    /// </summary>
    private int Threads => S.Threads <= 0 ? Environment.ProcessorCount : S.Threads;

    /// <summary>
    /// Builds each object's masks and start ranges on a grid, one object per parallel task. Masks
    /// come from the shared caches, and each task writes only its own slot.
    /// </summary>
    private Prep[] Prepare(Grid g, List<Item> items, bool coarse)
    {
        var preps = new Prep[items.Count];
        Parallel.For(0, items.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Threads }, i =>
        {
            var it = items[i]; var pp = new Prep { Item = it, Angles = AnglesOf(it, S), Area = it.Design.Area };
            int n = pp.Angles.Length; pp.Masks = new Mask[n]; pp.QLo = new int[n]; pp.QHi = new int[n]; pp.RLo = new int[n]; pp.RHi = new int[n];
            var first = new List<int>();
            for (int k = 0; k < n; k++)
            {
                var m = ShapeMask(it, pp.Angles[k], g.Cell, g.Spacing, coarse);
                pp.Masks[k] = m;
                var allow = Allowed(it, pp.Angles[k]);
                // The box bounds are turned into cell indices with a 1e-9 slack, so a bound lying
                // exactly on a cell edge is kept despite rounding error.
                int okx = (int)System.Math.Ceiling((allow.X0 - g.X0) / g.Cell - 1e-9), oky = (int)System.Math.Ceiling((allow.Y0 - g.Y0) / g.Cell - 1e-9);
                int qr = (int)System.Math.Floor((allow.X1 - g.X0) / g.Cell + 1e-9), rr = (int)System.Math.Floor((allow.Y1 - g.Y0) / g.Cell + 1e-9);
                // Adding the origin offset turns reference-point cells into mask start cells; the
                // clamps keep the whole mask inside the grid, because a start above W − MW would
                // run off the right edge.
                pp.QLo[k] = System.Math.Max(0, okx + m.OX); pp.QHi[k] = System.Math.Min(g.W - m.MW, qr + m.OX);
                pp.RLo[k] = System.Math.Max(0, oky + m.OY); pp.RHi[k] = System.Math.Min(g.H - m.MH, rr + m.OY);
                // An empty range or a mask with no rows leaves this rotation out of Unique and
                // Room, though its mask and ranges stay stored.
                if (pp.QLo[k] > pp.QHi[k] || pp.RLo[k] > pp.RHi[k] || m.MH == 0) continue;
                pp.Room = System.Math.Max(pp.Room, (long)(pp.QHi[k] - pp.QLo[k] + 1) * (pp.RHi[k] - pp.RLo[k] + 1));
                // Rotations whose masks and ranges coincide place identically
                bool dup = false;
                foreach (var u in first)
                    if (pp.Masks[u].SameShape(m) && pp.QLo[u] == pp.QLo[k] && pp.QHi[u] == pp.QHi[k] && pp.RLo[u] == pp.RLo[k] && pp.RHi[u] == pp.RHi[k]) { dup = true; break; }
                if (!dup) first.Add(k);
            }
            // An object with no usable rotation has Any false, and every pass skips it.
            pp.Unique = first.ToArray();
            pp.Any = first.Count > 0;
            preps[i] = pp;
        });
        return preps;
    }

    // --- One placement pass: honors a given item order, tries every (item,rotation) pair in that order, picks earliest feasible put ---

    private long Score(Grid g, int q, int r, Mask m)
    {
        long down = rowsUp ? r + m.MH : g.H - r;   // pile height past the anchor, lower is better
        long across = colsUp ? q + m.MW : g.W - q;
        // Down dominates: across stays below W + 2, so any lower pile row beats any column. With W
        // = 100, r + MH = 15 and q + MW = 40, the score is 15·102 + 40 = 1570.
        return down * (g.W + 2) + across;
    }

    // The last row a search may still start in and beat the best score so far
    private int StopRow(Grid g, long best, Mask m)
    {
        // With no candidate yet the search is unbounded in its direction of travel.
        if (best == long.MaxValue) return rowsUp ? int.MaxValue : int.MinValue;
        long downAt = best / (g.W + 2);
        // Decodes the best score's pile row: rows up, best 1570 with W = 100 gives 15, so starts
        // past row 15 − MH cannot give a lower pile row. Ties in that row may still win on
        // columns.
        return rowsUp ? (int)(downAt - m.MH) : (int)(g.H - downAt);
    }

    // The column-major counterpart of Score: fills a column before opening the next
    private long ScoreCols(Grid g, int q, int r, Mask m)
    {
        // Across dominates here, using H + 2 as the multiplier, mirroring Score.
        long across = colsUp ? q + m.MW : g.W - q;
        long down = rowsUp ? r + m.MH : g.H - r;
        return across * (g.H + 2) + down;
    }

    /// <summary>
    /// Places objects one by one in the given order onto a copy of the base occupancy. Each object
    /// takes the best-scoring start over its candidate rotations, and the layout records counts,
    /// placed area, pile box and far corner. The shared grid and preps are only read, so many
    /// passes can run in parallel.
    /// </summary>
    private Layout Greedy(Grid g, Prep[] preps, int[] order, int[] genes, HashSet<Item> optional, bool cols = false)
    {
        var o = g.Base.Clone();
        var l = new Layout(preps.Length) { Order = order, Genes = genes, Cols = cols };
        // Scratch row buffer for the occupancy searches, reused by every search in this pass and
        // so private to it.
        var scratch = new ulong[o.RowWords + 2];
        long pileQ0 = long.MaxValue, pileQ1 = long.MinValue, pileR0 = long.MaxValue, pileR1 = long.MinValue;
        // Per mask and range: the row its last search ended at, so the next search for it starts there
        var rowAfter = new Dictionary<long, int>();
        // Masks and ranges that found no spot at all in column order
        HashSet<(Mask, int, int, int, int)> tried = null;
        // Objects in sets are counted per set; the layout earns only whole sets
        var setCount = setIndex != null ? new int[setSize] : null;

        foreach (var i in order)
        {
            var pp = preps[i];
            if (!pp.Any) continue;
            long best = long.MaxValue;
            int bk = -1, bq = 0, br = 0;
            // Genes hold a rotation index per object, −1 meaning free; out-of-range or unusable
            // genes fall back to all unique rotations below.
            int allowed = genes != null ? genes[i] : -1;
            // A gene pins the rotation when its range is usable on this grid; otherwise every distinct rotation competes
            var candidates = allowed >= 0 && allowed < pp.Angles.Length && pp.QLo[allowed] <= pp.QHi[allowed] && pp.RLo[allowed] <= pp.RHi[allowed] && pp.Masks[allowed].MH > 0
                ? new[] { allowed }
                : pp.Unique;
            foreach (var k in candidates)
            {
                var m = pp.Masks[k];
                if (cols)
                {
                    var shape = (m, pp.QLo[k], pp.QHi[k], pp.RLo[k], pp.RHi[k]);
                    if (tried != null && tried.Contains(shape)) continue;
                    // Caps the column search at the best column score so far, the way StopRow caps
                    // the row search.
                    int cap = best == long.MaxValue ? (colsUp ? int.MaxValue : int.MinValue) : colsUp ? (int)(best / (g.H + 2)) - m.MW : g.W - (int)(best / (g.H + 2));
                    if (!o.FindColumnFirst(m, pp.QLo[k], pp.QHi[k], pp.RLo[k], pp.RHi[k], colsUp, rowsUp, cap, scratch, out int q, out int r))
                    {
                        // Recorded only when nothing had been found yet, because then the search
                        // ran uncapped and its failure is final; stamping only adds occupancy, so
                        // the shape stays unplaceable for the rest of the pass.
                        if (best == long.MaxValue) (tried ?? (tried = new HashSet<(Mask, int, int, int, int)>())).Add(shape);
                    }
                    else { var s = ScoreCols(g, q, r, m); if (s < best) { best = s; bk = k; bq = q; br = r; } }
                    continue;
                }
                // Keys the resume row by the mask object's identity and its ranges, so different
                // rotations or objects with their own masks keep separate entries.
                long rkey = ((long)System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m) << 32) ^ ((long)pp.QLo[k] << 48) ^ ((long)pp.QHi[k] << 36) ^ ((long)pp.RLo[k] << 20) ^ pp.RHi[k];
                int lo = pp.RLo[k], hi = pp.RHi[k];
                // Rows before the last found start failed for this mask earlier, and later stamps
                // only fill more cells, so the search may resume there.
                if (rowAfter.TryGetValue(rkey, out int afterRow)) { if (rowsUp) lo = System.Math.Max(lo, afterRow); else hi = System.Math.Min(hi, afterRow); }
                if (!o.FindFirst(m, pp.QLo[k], pp.QHi[k], lo, hi, rowsUp, colsUp, StopRow(g, best, m), scratch, out int qq, out int rr))
                {
                    if (best == long.MaxValue) rowAfter[rkey] = rowsUp ? int.MaxValue / 2 : int.MinValue / 2;  // no fit at all: nothing of it can place, now or later
                    continue;
                }
                // Stored even when this rotation loses, since rr is still the first row it fits
                // in.
                rowAfter[rkey] = rr;
                var score = Score(g, qq, rr, m);
                if (score < best) { best = score; bk = k; bq = qq; br = rr; }
            }
            // An object no rotation fits is left unplaced and the pass continues with the next
            // one.
            if (bk < 0) continue;
            var m2 = pp.Masks[bk];
            o.Stamp(m2, bq, br, true);
            l.K[i] = bk; l.Q[i] = bq; l.R[i] = br; l.Placed[i] = true;
            // Optional objects in sets are tallied per set and credited below; other optional ones
            // count singly.
            if (optional != null && optional.Contains(pp.Item))
            {
                if (setCount != null && setIndex.TryGetValue(pp.Item, out int si)) setCount[si]++;
                else l.Optional++;
            }
            else l.Required++;
            l.Area += pp.Area;
            pileQ0 = System.Math.Min(pileQ0, bq); pileQ1 = System.Math.Max(pileQ1, bq + m2.MW);
            pileR0 = System.Math.Min(pileR0, br); pileR1 = System.Math.Max(pileR1, br + m2.MH);
        }
        // Only complete rounds count: three sets with 2, 3 and 2 copies placed credit 2 × 3 = 6.
        if (setCount != null) l.Optional += setCount.Min() * setSize;
        Interlocked.Increment(ref evaluations);
        // The pile box is in start cells and spans each mask's full width and height; an empty
        // pass leaves Pile and Extent at their defaults.
        if (pileQ1 > pileQ0)
        {
            l.Pile = (pileQ1 - pileQ0) * (pileR1 - pileR0);
            long downF = rowsUp ? pileR1 : g.H - pileR0, acrossF = colsUp ? pileQ1 : g.W - pileQ0;
            // Encoded like Score, so a layout whose far corner sits lower toward the anchor wins
            // the last tie.
            l.Extent = downF * (g.W + 2) + acrossF;
        }
        return l;
    }

    // Starting orders: by size, width, depth, room, position, set round and the given order, each also in column order
    private List<Genome> Seeds(Prep[] preps, Random rng)
    {
        // Builds the starting population's genomes from fixed orders and, for designs with more
        // than two copies, alternating rotation genes, then copies them all with column-first
        // filling. The random source is not used.
        int n = preps.Length;
        var idx = Enumerable.Range(0, n).ToArray();
        var orders = new List<int[]>();
        // Ties fall back to the object index, so equal sizes still give a deterministic order.
        Func<Func<int, double>, int[]> descending = f => idx.OrderByDescending(f).ThenBy(i => i).ToArray();
        orders.Add(descending(i => preps[i].Area));
        orders.Add(descending(i => System.Math.Max(preps[i].Item.Design.W, preps[i].Item.Design.D)));
        orders.Add(descending(i => preps[i].Item.Design.D * 1000 + preps[i].Area));
        orders.Add(descending(i => preps[i].Item.Design.W * 1000 + preps[i].Area));
        // Objects with the fewest start cells go first, larger first among equals, so tightly
        // limited objects claim their few spots early.
        orders.Add(idx.OrderBy(i => preps[i].Room).ThenByDescending(i => preps[i].Area).ThenBy(i => i).ToArray());
        orders.Add(idx.OrderBy(i => preps[i].Item.Y0).ThenBy(i => preps[i].Item.X0).ThenBy(i => i).ToArray());
        if (setIndex != null)
        {
            var round = new Dictionary<Item, int>();
            foreach (var set in P.Sets)
                for (int j = 0; j < set.Count; j++) round[set[j]] = j;
            Func<int, int> roundOf = i => round.TryGetValue(preps[i].Item, out var z) ? z : -1;
            // Set orders go to the front: copies in round 0 of every set, then round 1, so whole
            // rounds get placed together; objects outside sets take round −1 and come first.
            orders.Insert(0, idx.OrderBy(roundOf).ThenByDescending(i => preps[i].Area).ThenBy(i => i).ToArray());
            orders.Insert(1, idx.OrderBy(roundOf).ThenBy(i => preps[i].Area).ThenBy(i => i).ToArray());
        }
        orders.Add(idx);
        var seeds = new List<Genome>();
        var free = Enumerable.Repeat(-1, n).ToArray();
        // Duplicate orders would waste evaluations, so each order is added once, with all genes
        // free.
        foreach (var o in orders)
            if (!seeds.Any(x => x.Order.AsSpan().SequenceEqual(o))) seeds.Add(new Genome { Order = o, Genes = free });
        // Repeated designs alternate between two rotations, so copies can nest
        var groups = idx.GroupBy(i => preps[i].Item.Design).Where(gr => gr.Count() > 2).ToList();
        // For divisor 2 alternate copies take gene 0 or na/2: with quarter turns that is a0 or a0
        // + π. For divisor 4 it is a0 or a0 + π/2. Designs whose rotation count does not divide
        // stay free.
        if (groups.Count > 0)
            foreach (int div in new[] { 2, 4 })
            {
                var genes = (int[])free.Clone();
                foreach (var gr in groups)
                {
                    int alt = 0;
                    foreach (var i in gr)
                    {
                        int na = preps[i].Angles.Length;
                        if (na % div == 0 && na >= div) genes[i] = alt++ % 2 * (na / div);
                    }
                }
                // These rotation seeds reuse orders[0], the set-round order when sets exist and
                // the by-area order otherwise.
                seeds.Add(new Genome { Order = orders[0], Genes = genes });
            }
        // The ToList snapshot stops the added genomes from being enumerated again; every seed
        // appears once filling rows and once filling columns.
        seeds.AddRange(seeds.ToList().Select(s => new Genome { Order = s.Order, Genes = s.Genes, Cols = true }));
        return seeds;
    }

    // Order crossover: a slice of one parent, the rest in the other parent's order
    private static int[] Crossover(int[] a, int[] b, Random rng)
    {
        // Keeps the slice a[lo..hi] in place and fills the rest from b, starting after hi and
        // wrapping. With a = [0,1,2,3,4], b = [4,3,2,1,0], lo = 1 and hi = 2, the child is
        // [3,1,2,0,4].
        int n = a.Length;
        // With fewer than three items a slice crossover cannot mix much, so the first parent is
        // copied.
        if (n < 3) return (int[])a.Clone();
        int lo = rng.Next(n), hi = rng.Next(n);
        if (lo > hi) (lo, hi) = (hi, lo);
        var child = new int[n];
        var used = new bool[n];
        for (int i = lo; i <= hi; i++) { child[i] = a[i]; used[a[i]] = true; }
        int at = (hi + 1) % n;
        for (int j = 0; j < n; j++)
        {
            int v = b[(hi + 1 + j) % n];
            if (!used[v]) { child[at] = v; used[v] = true; at = (at + 1) % n; }
        }
        return child;
    }

    // Swap two, move one, or reverse a short run
    private static void Mutate(int[] o, Random rng)
    {
        // Rearranges the order array in place; with fewer than two entries there is nothing to
        // move.
        int n = o.Length;
        if (n < 2) return;
        double roll = rng.NextDouble();
        if (roll < 0.5)
        {
            int i = rng.Next(n), j = rng.Next(n);
            (o[i], o[j]) = (o[j], o[i]);
        }
        else if (roll < 0.8)
        {
            // Moving from 1 to 3 in [a,b,c,d,e] shifts c and d left and drops b in: [a,c,d,b,e].
            // Equal indices change nothing.
            int from = rng.Next(n), to = rng.Next(n);
            int v = o[from];
            if (from < to) { Array.Copy(o, from + 1, o, from, to - from); o[to] = v; }
            else if (from > to) { Array.Copy(o, to, o, to + 1, from - to); o[to] = v; }
        }
        else
        {
            int i = rng.Next(n);
            // The run length is 2 plus a random part below n/4, clipped at the array's end: for n
            // = 8 it is 2 or 3.
            int len = System.Math.Min(n - i, 2 + rng.Next(System.Math.Max(1, n / 4)));
            Array.Reverse(o, i, len);
        }
    }

    // Frees, steps or rerolls the rotation of one to three objects
    private static void MutateGenes(int[] genes, Prep[] preps, Random rng)
    {
        // Changes one to three random genes in place. Single-rotation objects are skipped, so a
        // draw may change nothing.
        int n = genes.Length;
        int times = 1 + rng.Next(3);
        for (int t = 0; t < times; t++)
        {
            int i = rng.Next(n);
            int na = preps[i].Angles.Length;
            if (na <= 1) continue;
            double roll = rng.NextDouble();
            // 30% free the rotation, 30% step a pinned one forward or back by one index, wrapping;
            // otherwise, including a step on a free gene, a random rotation is drawn.
            if (roll < 0.3) genes[i] = -1;
            else if (roll < 0.6 && genes[i] >= 0) genes[i] = (genes[i] + (rng.Next(2) == 0 ? 1 : na - 1)) % na;
            else genes[i] = rng.Next(na);
        }
    }

    /// <summary>
    /// Number of greedy evaluations allowed: 48, 320 or 1600 by effort; one object needs one pass,
    /// and two or three objects at most 24.
    /// </summary>
    private int Budget(int n)
    {
        int full = S.Effort <= 1 ? 48 : S.Effort == 2 ? 320 : 1600;
        if (n <= 1) return 1;
        if (n <= 3) return System.Math.Min(full, 24);
        return full;
    }

    // Genetic search over pack orders and rotations; returns the layouts best first
    private List<Layout> Search(Grid g, Prep[] preps, HashSet<Item> optional, int budget, Stopwatch sw, double seconds, List<Genome> extra = null)
    {
        // Seeded from the settings and the object count, so the same problem and seed repeat the
        // same search.
        var rng = new Random(S.Seed * 7919 + preps.Length);
        int n = preps.Length;
        var pop = new List<Layout>();
        var seeds = Seeds(preps, rng);
        // Extra genomes, such as kept orders when the spread gap changes, are evaluated first
        // alongside the seeds.
        if (extra != null) seeds.InsertRange(0, extra);
        var first = new Layout[seeds.Count];
        // Each seed writes only its own slot, and Greedy only reads the grid and preps, so the
        // passes run in parallel.
        Parallel.For(0, seeds.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Threads }, i =>
            first[i] = Greedy(g, preps, seeds[i].Order, seeds[i].Genes, optional, seeds[i].Cols));
        pop.AddRange(first);
        if (debug)
            for (int i = 0; i < first.Length; i++)
                log(string.Format("  debug seed {0}: required {1} optional {2} placed {3}/{4}", i, first[i].Required, first[i].Optional, first[i].Placed.Count(x => x), n));
        int tried = seeds.Count;
        // Genome keys already evaluated; a child with a known key is discarded rather than
        // evaluated twice.
        var seen = new HashSet<string>(seeds.Select(x => x.Key));
        // Without any choice of rotation and with a single object there is nothing to search, and
        // the loop below never starts.
        bool turns = preps.Any(pp => pp.Angles.Length > 1);
        int stale = 0;
        var best = pop.Aggregate((a, b) => a.Beats(b) ? a : b);
        ShowBest(g, preps, best);
        // Stops on budget, time, soft stop or cancellation; the seeds have always been evaluated
        // by then.
        while (tried < budget && sw.Elapsed.TotalSeconds < seconds && !Hurry && (n > 1 || turns))
        {
            ct.ThrowIfCancellationRequested();
            pop.Sort((a, b) => a.Beats(b) ? -1 : b.Beats(a) ? 1 : 0);
            // After sorting best first, only the 64 best layouts are kept as parents.
            if (pop.Count > 64) pop.RemoveRange(64, pop.Count - 64);
            int want = System.Math.Min(32, budget - tried);
            var kids = new List<Genome>();
            int attempts = 0;
            // Up to 20 tries per wanted child, so a population that keeps producing known keys
            // cannot loop forever.
            while (kids.Count < want && attempts++ < want * 20)
            {
                var pa = Tournament(pop, rng);
                var pb = Tournament(pop, rng);
                var kid = new Genome
                {
                    Order = rng.NextDouble() < 0.7 ? Crossover(pa.Order, pb.Order, rng) : (int[])pa.Order.Clone(),
                    Genes = new int[n],
                    Cols = rng.NextDouble() < 0.1 ? !pa.Cols : pa.Cols
                };
                // Each gene comes from either parent with equal chance.
                for (int i = 0; i < n; i++) kid.Genes[i] = rng.Next(2) == 0 ? pa.Genes[i] : pb.Genes[i];
                // Sometimes inherit the rotations the parent actually placed with
                if (rng.NextDouble() < 0.25)
                    for (int i = 0; i < n; i++)
                        if (pa.Placed[i] && rng.NextDouble() < 0.5) kid.Genes[i] = pa.K[i];
                double roll = rng.NextDouble();
                // Rolls below 0.6 mutate the order and rolls above 0.4 mutate genes, so 0.4–0.6
                // does both. Without turns the order is always mutated.
                if (roll < 0.6 || !turns)
                {
                    int times = 1 + (rng.NextDouble() < 0.3 ? rng.Next(3) : 0);
                    for (int t = 0; t < times; t++) Mutate(kid.Order, rng);
                }
                if (turns && roll > 0.4) MutateGenes(kid.Genes, preps, rng);
                if (seen.Add(kid.Key)) kids.Add(kid);
            }
            // A generation with no new genome ends the search, since all tries repeated known
            // keys.
            if (kids.Count == 0) break;
            var res = new Layout[kids.Count];
            Parallel.For(0, kids.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Threads }, i =>
                res[i] = Greedy(g, preps, kids[i].Order, kids[i].Genes, optional, kids[i].Cols));
            pop.AddRange(res);
            tried += kids.Count;
            var top = pop.Aggregate((a, b) => a.Beats(b) ? a : b);
            // stale counts generations without a new best; with everything placed and nothing
            // optional, the loop stops after max(6, budget / (8·want)) of them.
            if (top.Beats(best)) { best = top; stale = 0; ShowBest(g, preps, best); }
            else stale++;
            // Everything required placed, nothing optional to gain, and no progress for a while
            if (best.Required == preps.Count(pp => pp.Any && (optional == null || !optional.Contains(pp.Item))) && optional.Count == 0 && stale > System.Math.Max(6, budget / (8 * want))) break;
        }
        // The caller reads the first entry as the best layout, and Refine uses up to four from the
        // front.
        pop.Sort((a, b) => a.Beats(b) ? -1 : b.Beats(a) ? 1 : 0);
        return pop;
    }

    /// <summary>
    /// Picks two layouts at random, possibly the same one, and keeps the better, biasing parents
    /// toward good layouts.
    /// </summary>
    private static Layout Tournament(List<Layout> pop, Random rng)
    {
        var a = pop[rng.Next(pop.Count)];
        var b = pop[rng.Next(pop.Count)];
        return a.Beats(b) ? a : b;
    }

    // The best coarse layouts replayed on the fine grid with their rotations, the best of them compacted
    private FineState Refine(List<Layout> top, List<Item> items, double spacing, HashSet<Item> optional)
    {
        // The fine grid and preps are rebuilt at this gap. AnglesOf gives the same angle list on
        // both grids, so coarse rotation indices keep their meaning.
        var gf = MakeGrid(S.FineCell, spacing, MaxInflate(spacing));
        var pf = Prepare(gf, items, false);
        // Up to four coarse layouts are replayed, in their order and fill direction, with genes
        // pinned to the rotations they placed with.
        var cand = top.Take(System.Math.Max(1, System.Math.Min(4, top.Count))).ToList();
        var fine = new Layout[cand.Count];
        Parallel.For(0, cand.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Threads }, j =>
        {
            var c = cand[j];
            var genes = new int[items.Count];
            for (int i = 0; i < items.Count; i++) genes[i] = c.Placed[i] ? c.K[i] : -1;
            fine[j] = Greedy(gf, pf, c.Order, genes, optional, c.Cols);
        });
        // On ties the earlier candidate is kept, because only a strictly better later one replaces
        // it.
        var best = fine.Aggregate((a, b) => b.Beats(a) ? b : a);
        if (debug)
            for (int j = 0; j < cand.Count; j++)
                log(string.Format("  debug coarse {0}: required {1} optional {2} -> fine required {3} optional {4}", j, cand[j].Required, cand[j].Optional, fine[j].Required, fine[j].Optional));
        // A fresh occupancy is stamped from the chosen layout, since Greedy's own working copy is
        // not kept.
        var st = new FineState { G = gf, Preps = pf, Occ = gf.Base.Clone(), K = best.K, Q = best.Q, R = best.R, Placed = best.Placed };
        for (int i = 0; i < items.Count; i++)
            if (st.Placed[i]) st.Occ.Stamp(pf[i].Masks[st.K[i]], st.Q[i], st.R[i], true);
        // Three passes, stopping early once a pass moves nothing.
        Compact(st, best.Order, 3);
        return st;
    }

    // Each object in turn tries to move closer to the anchor nearby, also a rotation step either way
    private void Compact(FineState st, int[] order, int passes)
    {
        // Moves placed objects one at a time toward the anchor within about 10 mm, also trying one
        // rotation step either way. Each object is taken out before its search and stamped back at
        // the best spot found, possibly its old one, so occupancy stays consistent after every
        // step.
        var g = st.G;
        var scratch = new ulong[st.Occ.RowWords + 2];
        // A 10 mm window in cells: at a 0.1 cell size that is 100 cells each way.
        int reach = (int)System.Math.Ceiling(10 / g.Cell);
        for (int pass = 0; pass < passes; pass++)
        {
            bool moved = false;
            foreach (int i in order)
            {
                ct.ThrowIfCancellationRequested();
                if (!st.Placed[i]) continue;
                var pp = st.Preps[i];
                int k0 = st.K[i];
                var m0 = pp.Masks[k0];
                // Taken out first so the object does not block its own search; it is always
                // stamped back below.
                st.Occ.Stamp(m0, st.Q[i], st.R[i], false);
                long best = Score(g, st.Q[i], st.R[i], m0);
                int bk = k0, bq = st.Q[i], br = st.R[i];
                int na = pp.Angles.Length;
                // Distinct avoids searching the same rotation twice when there are only one or two
                // angles.
                foreach (int k in new[] { k0, (k0 + 1) % na, (k0 + na - 1) % na }.Distinct())
                {
                    var m = pp.Masks[k];
                    if (pp.QLo[k] > pp.QHi[k] || pp.RLo[k] > pp.RHi[k]) continue;
                    // Converts the start cell so the reference point stays where it is, since
                    // masks of other rotations have other origin offsets.
                    int q = st.Q[i] + m0.OX - m.OX, r = st.R[i] + m0.OY - m.OY;
                    int qLo = System.Math.Max(pp.QLo[k], q - reach), qHi = System.Math.Min(pp.QHi[k], q + reach);
                    int rLo = System.Math.Max(pp.RLo[k], r - reach), rHi = System.Math.Min(pp.RHi[k], r + reach);
                    if (st.Occ.FindFirst(m, qLo, qHi, rLo, rHi, rowsUp, colsUp, StopRow(g, best, m), scratch, out int fq, out int fr))
                    {
                        long s = Score(g, fq, fr, m);
                        if (s < best) { best = s; bk = k; bq = fq; br = fr; }
                    }
                }
                // One changed object is enough for another pass.
                if (bk != k0 || bq != st.Q[i] || br != st.R[i]) moved = true;
                st.K[i] = bk; st.Q[i] = bq; st.R[i] = br;
                st.Occ.Stamp(pp.Masks[bk], bq, br, true);
            }
            if (!moved) break;
        }
    }

    // The largest inflation any mask can get at this spacing, so the grid margin holds it
    private double MaxInflate(double spacing)
    {
        // Uses the support margin whenever any movable or fixed object has supports.
        double support = P.Movable.Concat(P.Fixed).Any(i => i.HasSupports) ? S.SupportMargin : 0;
        // Bounds both coarse and fine inflations by summing the larger coarse term and a generous
        // fine-cell term, plus 1 mm, so MakeGrid's margin covers every mask.
        return spacing / 2 + support + S.CoarseCell * 1.5 + 2 * S.FineCell * System.Math.Sqrt(2) + 1;
    }

    /// <summary>
    /// World pose of a placed object, by the same start-cell-to-reference rule as ShowBest.
    /// </summary>
    private Pose PoseOf(FineState st, int i)
    {
        var pp = st.Preps[i];
        var m = pp.Masks[st.K[i]];
        return new Pose { Placed = true, X = st.G.X0 + (st.Q[i] - m.OX) * st.G.Cell, Y = st.G.Y0 + (st.R[i] - m.OY) * st.G.Cell, Angle = Norm(pp.Angles[st.K[i]]) };
    }

    /// <summary>
    /// Wraps an angle into [0, 2π): −π/2 becomes 3π/2, and a value within 1e-9 of 2π becomes 0, so
    /// near-full turns report as zero.
    /// </summary>
    private static double Norm(double a)
    {
        a %= 2 * System.Math.PI;
        if (a < 0) a += 2 * System.Math.PI;
        if (System.Math.Abs(a - 2 * System.Math.PI) < 1e-9) a = 0;
        return a;
    }

    // Whether every placed object fits at the cells given for it
    private bool Fits(FineState st, Func<int, int[]> at)
    {
        // Checks a proposed set of start cells against the base and the objects already placed, in
        // index order. It returns false at the first object out of range or overlapping, and
        // leaves the state untouched.
        var occ = st.G.Base.Clone();
        for (int i = 0; i < st.Placed.Length; i++)
        {
            if (!st.Placed[i]) continue;
            var pp = st.Preps[i];
            int k = st.K[i];
            var m = pp.Masks[k];
            var p = at(i);
            if (p[0] < pp.QLo[k] || p[0] > pp.QHi[k] || p[1] < pp.RLo[k] || p[1] > pp.RHi[k]) return false;
            if (occ.Hits(m, p[0], p[1])) return false;
            occ.Stamp(m, p[0], p[1], true);
        }
        return true;
    }

    /// <summary>
    /// Moves every placed object to the cells `at` gives and rebuilds occupancy from the base. All
    /// new cells are computed before any is written, so `at` may read the current positions.
    /// </summary>
    private void Apply(FineState st, Func<int, int[]> at)
    {
        var q = new int[st.Q.Length];
        var r = new int[st.R.Length];
        for (int i = 0; i < st.Placed.Length; i++)
            if (st.Placed[i]) { var p = at(i); q[i] = p[0]; r[i] = p[1]; }
        for (int i = 0; i < st.Placed.Length; i++)
            if (st.Placed[i]) { st.Q[i] = q[i]; st.R[i] = r[i]; }
        st.Occ = st.G.Base.Clone();
        for (int i = 0; i < st.Placed.Length; i++)
            if (st.Placed[i]) st.Occ.Stamp(st.Preps[i].Masks[st.K[i]], st.Q[i], st.R[i], true);
    }

    /// <summary>
    /// Box of the placed objects' rotated design boxes at their world poses; Center and Stretch
    /// measure the pile with it.
    /// </summary>
    private Box PileBox(FineState st)
    {
        var b = Box.Empty;
        for (int i = 0; i < st.Placed.Length; i++)
            if (st.Placed[i])
            {
                var p = PoseOf(st, i);
                b = b.Union(st.Preps[i].Item.Design.Rotated(p.Angle).Offset(p.X, p.Y));
            }
        return b;
    }

    // Moves the pile as far towards the bed's centre as it fits, first both axes together, then each alone
    private void Center(FineState st)
    {
        // The target is the centre of the bed inset by the edge margin, and the needed shift is
        // rounded to whole cells.
        var pile = PileBox(st);
        if (pile.IsEmpty) return;
        var room = bed.Inflate(-S.EdgeMargin);
        double dx = (room.X0 + room.X1) / 2 - (pile.X0 + pile.X1) / 2;
        double dy = (room.Y0 + room.Y1) / 2 - (pile.Y0 + pile.Y1) / 2;
        int sq = (int)System.Math.Round(dx / st.G.Cell), sr = (int)System.Math.Round(dy / st.G.Cell);
        if (sq == 0 && sr == 0) return;
        // Bisects the fraction of the full shift that still fits, 12 times, so the result is
        // within about 1/4096 of the largest fitting fraction; the shift is rounded to cells at
        // each probe.
        double lo = 0, hi = 1;
        for (int it = 0; it < 12; it++)
        {
            double mid = (lo + hi) / 2;
            int mq = (int)System.Math.Round(sq * mid), mr = (int)System.Math.Round(sr * mid);
            if (Fits(st, i => new[] { st.Q[i] + mq, st.R[i] + mr })) lo = mid; else hi = mid;
        }
        int fq = (int)System.Math.Round(sq * lo), fr = (int)System.Math.Round(sr * lo);
        if (fq != 0 || fr != 0) Apply(st, i => new[] { st.Q[i] + fq, st.R[i] + fr });
        // Whatever the joint move left over is then tried on each axis alone, so a pile blocked in
        // one direction still moves in the other.
        for (int axis = 0; axis < 2; axis++)
        {
            int left = axis == 0 ? sq - fq : sr - fr;
            if (left == 0) continue;
            int sign = System.Math.Sign(left);
            int low = 0, high = System.Math.Abs(left);
            while (low < high)
            {
                // Rounding the midpoint up makes the integer bisection end: with low 2 and high 3
                // it tests 3, then either accepts it or lowers high to 2.
                int t = (low + high + 1) / 2;
                int d = sign * t;
                if (Fits(st, i => axis == 0 ? new[] { st.Q[i] + d, st.R[i] } : new[] { st.Q[i], st.R[i] + d })) low = t; else high = t - 1;
            }
            int shift = sign * low;
            if (shift != 0) Apply(st, i => axis == 0 ? new[] { st.Q[i] + shift, st.R[i] } : new[] { st.Q[i], st.R[i] + shift });
        }
    }

    // Scales the objects' positions away from the pile's centre, each axis as far as it fits
    private void Stretch(FineState st)
    {
        // Spreads the placed objects apart along x, then along y, by scaling their reference
        // points about the pile's centre. Each axis takes the largest fitting scale factor.
        var pile = PileBox(st);
        if (pile.IsEmpty) return;
        double cx = (pile.X0 + pile.X1) / 2, cy = (pile.Y0 + pile.Y1) / 2;
        var piv = new double[st.Placed.Length][];
        for (int i = 0; i < st.Placed.Length; i++)
            if (st.Placed[i]) { var p = PoseOf(st, i); piv[i] = new[] { p.X, p.Y }; }
        for (int axis = 0; axis < 2; axis++)
        {
            double lo = 0, hi = 1.5;
            // A factor f moves each reference point to centre + (p − centre)·(1 + f): f = 0.5 puts
            // a point 40 mm off centre at 60 mm.
            Func<double, Func<int, int[]>> scaled = f => i =>
            {
                double x = piv[i][0], y = piv[i][1];
                if (axis == 0) x = cx + (x - cx) * (1 + f);
                else y = cy + (y - cy) * (1 + f);
                var m = st.Preps[i].Masks[st.K[i]];
                return new[] { (int)System.Math.Round((x - st.G.X0) / st.G.Cell) + m.OX, (int)System.Math.Round((y - st.G.Y0) / st.G.Cell) + m.OY };
            };
            // Rounding the current world positions back to cells may not reproduce a fitting
            // state, in which case this axis is skipped.
            if (!Fits(st, scaled(0))) continue;
            for (int it = 0; it < 12; it++)
            {
                double mid = (lo + hi) / 2;
                if (Fits(st, scaled(mid))) lo = mid; else hi = mid;
            }
            // Scales too small to move anything are not applied.
            if (lo <= 1e-4) continue;
            Apply(st, scaled(lo));
            // Pivots and the centre are refreshed, so the second axis scales from the positions
            // the first axis produced.
            for (int i = 0; i < st.Placed.Length; i++)
                if (st.Placed[i]) { var p = PoseOf(st, i); piv[i] = new[] { p.X, p.Y }; }
            pile = PileBox(st);
            cx = (pile.X0 + pile.X1) / 2; cy = (pile.Y0 + pile.Y1) / 2;
        }
    }

    // --- The layout's decisions: which rotation each object has, in pack order ---

    private sealed class Layout
    {
        /// <summary>
        /// Order and Genes are the genome that produced the layout; K, Q and R hold each object's
        /// rotation index and start cell, valid only where Placed is true.
        /// </summary>
        public int[] Order, Genes;
        public bool Cols;
        public int[] K, Q, R;
        public bool[] Placed;
        public int Required, Optional;
        public double Area;
        public long Pile;
        // The pile's far corner, down then across
        public long Extent;

        /// <summary>
        /// Arrays sized by object count, with nothing placed yet.
        /// </summary>
        public Layout(int n) { K = new int[n]; Q = new int[n]; R = new int[n]; Placed = new bool[n]; }

        // More placed is better; ties by area, then by pile size, then by the pile's position
        public bool Beats(Layout o)
        {
            // Any layout beats null, so Aggregate and comparisons can start from nothing.
            if (o == null) return true;
            if (Required != o.Required) return Required > o.Required;
            if (Optional != o.Optional) return Optional > o.Optional;
            if (System.Math.Abs(Area - o.Area) > 1e-6) return Area > o.Area;
            if (Pile != o.Pile) return Pile < o.Pile;
            return Extent < o.Extent;
        }
    }

    /// <summary>
    /// Key joins fill direction, order and genes, so genomes differing in any of them count as
    /// distinct in the seen set.
    /// </summary>
    private sealed class Genome { public int[] Order, Genes; public bool Cols; public string Key => (Cols ? "C" : "R") + string.Join(",", Order) + "|" + string.Join(",", Genes); }

    /// <summary>
    /// Cell size and world origin of cell (0, 0), width and height in cells, and the base occupancy
    /// holding the tower, keep-outs and fixed objects.
    /// </summary>
    private sealed class Grid
    {
        public double Cell, X0, Y0, Spacing;
        public int W, H;
        public Occupancy Base;
    }

    /// <summary>
    /// A fine-grid layout being edited in place: Occ must always match the placed objects' masks at
    /// K, Q and R.
    /// </summary>
    private sealed class FineState
    {
        public Grid G;
        public Prep[] Preps;
        public Occupancy Occ;
        public int[] K, Q, R;
        public bool[] Placed;
    }

    /// <summary>
    /// Packs the movable objects. budgetScale scales both the evaluation budget and the time limit.
    /// With finish false only the coarse search, with its spread bisection, runs, and the result
    /// carries counts but no positions.
    /// </summary>
    public PackResult Run(double budgetScale = 1, bool finish = true)
    {
        var sw = Stopwatch.StartNew();
        // Progress peeks are sent only from full runs.
        peeking = finish && S.Peek != null;
        var items = P.Movable;

        // Objects in sets count only as whole sets
        if (P.Sets != null && P.Sets.Count > 1)
        {
            // Every item in any set maps to its set's index; setSize is the number of sets, and
            // Greedy and CompleteSets count rounds across them.
            setSize = P.Sets.Count; setIndex = new Dictionary<Item, int>();
            for (int i = 0; i < P.Sets.Count; i++) foreach (var m in P.Sets[i]) setIndex[m] = i;
        }

        var res = new PackResult { Gap = S.Spacing };
        var optional = P.Optional;
        // Required means movable and not in the optional set.
        res.Required = items.Count(i => !optional.Contains(i));
        requiredAll = res.Required;
        // With nothing to move, the result returns at once with zero placed.
        if (items.Count == 0) { res.Seconds = sw.Elapsed.TotalSeconds; return res; }

        // Coarse grid: the requested cell, finer for small objects, snapped to a multiple of the fine cell
        var medSide = items.Select(i => System.Math.Sqrt(System.Math.Max(1, i.Design.Area))).OrderBy(x => x).ElementAt(items.Count / 2);
        coarseCell = S.CoarseCell;
        if (medSide < 45) coarseCell = System.Math.Min(coarseCell, 0.5);
        // When the median object side is under 45 mm the cell is at most 0.5, and the cell is
        // always a whole multiple of the fine cell: 1.2 with a fine cell of 0.25 rounds to 5 ×
        // 0.25 = 1.25.
        coarseCell = System.Math.Max(S.FineCell, System.Math.Round(coarseCell / S.FineCell) * S.FineCell);

        var coarseGrid = MakeGrid(coarseCell, S.Spacing, MaxInflate(S.Spacing));
        var coarsePreps = Prepare(coarseGrid, items, true);
        // At least one evaluation, even when budgetScale is tiny.
        var budget = System.Math.Max(1, (int)(Budget(items.Count) * budgetScale));
        var coarse = Search(coarseGrid, coarsePreps, optional, budget, sw, S.TimeLimitSeconds * budgetScale);
        var best = coarse[0]; var gap = S.Spacing;

        // Spread: bisect the widest gap at which the best coarse layouts still place every required object
        if (S.Goal == Goal.Spread && best.Required == res.Required)
        {
            // The best coarse layouts become kept genomes, pinned to their placed rotations, and
            // each probe replays them directly.
            var orders = coarse.Take(finish ? 4 : 3).Select(l => new Genome { Order = l.Order, Genes = l.K.Select((k, i) => l.Placed[i] ? k : -1).ToArray(), Cols = l.Cols }).ToList();
            var finalists = coarse.Take(4).ToList();
            // Free bed area, never below 1: a 250 × 210 bed holding 12500 of design area leaves
            // 40000, so four objects cap the extra gap at max(MaxExtraSpread, 100).
            var room = System.Math.Max(1, bed.W * bed.H - P.Movable.Sum(i => i.Design.Area));
            // Capped by the gap that would share the free area evenly between the objects
            var lo = S.Spacing; var hi = S.Spacing + System.Math.Max(S.MaxExtraSpread, System.Math.Sqrt(room / System.Math.Max(1, items.Count)));
            // Bisects until the bracket is under 0.2 mm, after 9 probes in full runs or 7 in
            // coarse-only ones, or on a soft stop.
            for (int probe = 0; probe < (finish ? 9 : 7) && hi - lo > 0.2 && !Hurry; probe++)
            {
                ct.ThrowIfCancellationRequested();
                var spread = (lo + hi) / 2;
                // Every probe needs its own grid and preps, since masks are inflated by half the
                // gap under test.
                var grid = MakeGrid(coarseCell, spread, MaxInflate(spread));
                var preps = Prepare(grid, items, true);
                var layouts = new Layout[orders.Count];
                Parallel.For(0, orders.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Threads }, k => layouts[k] = Greedy(grid, preps, orders[k].Order, orders[k].Genes, optional, orders[k].Cols));
                // The first kept genome, in list order, that places every required object.
                var pass = layouts.Where(l => l.Required == res.Required).OrderBy(l => 0).FirstOrDefault();
                // When no kept order fits, a short search at this gap may still find one
                var passAll = pass == null ? null : layouts.Where(l => l.Required == res.Required).ToList();
                if (pass == null)
                {
                    // A short search seeded with the kept genomes, with its own clock and a tenth
                    // of the time limit, at least one second.
                    var wide = Search(grid, preps, optional, System.Math.Max(12, budget / (finish ? 6 : 8)), System.Diagnostics.Stopwatch.StartNew(), System.Math.Max(1, S.TimeLimitSeconds / 10), orders);
                    // A success is put first among the kept genomes, so later probes replay it
                    // first.
                    if (wide[0].Required == res.Required) { pass = wide[0]; passAll = wide.Where(l => l.Required == res.Required).Take(4).ToList(); orders.Insert(0, new Genome { Order = pass.Order, Genes = pass.K.Select((k, i) => pass.Placed[i] ? k : -1).ToArray(), Cols = pass.Cols }); }
                }
                // A passing gap raises the lower bound and makes that grid, its preps and layouts
                // the current result, and the fine stage later starts from them.
                if (pass != null)
                {
                    lo = spread;
                    best = pass; coarseGrid = grid; coarsePreps = preps; finalists = passAll;
                }
                else hi = spread;
            }
            // The widest gap that passed becomes the working gap, and its passing layouts replace
            // the coarse list.
            gap = lo; coarse = finalists;
        }
        res.Evaluations = evaluations;
        // Coarse-only result: counts and the gap from the coarse grid
        if (!finish)
        {
            // Placement flags only; poses carry no positions in this mode.
            res.RequiredPlaced = best.Required; res.OptionalPlaced = best.Optional; res.PlacedArea = best.Area; res.Gap = gap;
            for (int i = 0; i < items.Count; i++) res.Poses[items[i]] = new Pose { Placed = best.Placed[i] };
            if (P.TowerAfter != null)
            {
                // The tower spot is searched on the coarse grid with the best layout stamped in.
                var baseOcc = coarseGrid.Base.Clone();
                for (int i = 0; i < items.Count; i++) if (best.Placed[i]) baseOcc.Stamp(coarsePreps[i].Masks[best.K[i]], best.Q[i], best.R[i], true);
                res.TowerAt = TowerSpot(coarseGrid, baseOcc, gap);
            }
            // Remembered so CoarseExtent can report this layout's far corner.
            res.Seconds = sw.Elapsed.TotalSeconds; lastCoarse = best; return res;
        }

        // --- Snap to the print grid, work the spacing down towards the wanted one ---

        var fineState = Refine(coarse, items, gap, optional);
        Debug("refined", fineState);
        // The fine layout must place as many as the coarse one did
        int wantReq = best.Required, wantOpt = best.Optional;
        // Refinement must not lose required or optional objects the coarse layout placed; shed
        // tells when it did.
        bool shed(FineState s) => Count(s, optional, false) < wantReq || Count(s, optional, true) < wantOpt;
        // TopUp tries to place the lost ones wherever they fit.
        if (shed(fineState)) TopUp(fineState, optional);
        CompleteSets(fineState);

        // While the fine grid loses objects, narrow the spread gap towards the wanted one and search again
        double bar = S.Spacing;
        // Each round moves the gap 30% of the way toward the wanted spacing: bar 2 and gap 10 give
        // 7.6, then 5.92, and a gap within 0.15 of bar snaps to bar.
        for (int across = 0; across < 8 && shed(fineState) && S.Goal == Goal.Spread && gap - bar > 0.1; across++)
        {
            ct.ThrowIfCancellationRequested(); gap = bar + (gap - bar) * 0.7; if (gap - bar < 0.15) gap = bar;
            var fm = MakeGrid(coarseCell, gap, MaxInflate(gap));
            var pf = Prepare(fm, items, true);
            // The previous coarse layouts seed the new short search at the narrower gap.
            var ord = coarse.Select(l => new Genome { Order = l.Order, Genes = l.K.Select((k, i) => l.Placed[i] ? k : -1).ToArray(), Cols = l.Cols }).ToList();
            var newCoarse = Search(fm, pf, optional, System.Math.Max(12, budget / 8), System.Diagnostics.Stopwatch.StartNew(), System.Math.Max(1, S.TimeLimitSeconds / 10), ord);
            var nf = Refine(newCoarse, items, gap, optional);
            if (shed(nf)) TopUp(nf, optional);
            CompleteSets(nf);
            fineState = nf; coarse = newCoarse;
            Debug("narrowed", fineState);
        }

        // Centre anchors and the spread goal both recentre the pile on the bed.
        if (S.Anchor == Anchor.Center || S.Goal == Goal.Spread)
        {
            Center(fineState);
            Debug("centered", fineState);
        }
        if (S.Goal == Goal.Spread)
        {
            Stretch(fineState);
            Debug("stretched", fineState);
            // Whatever room remains becomes real spacing
            var widenedGap = Widen(ref fineState, gap, items, optional);
            // The widened gap is reported only when Widen found a larger one that fits.
            if (widenedGap > gap) { gap = widenedGap; Debug("widened", fineState); }
            Center(fineState);
            Debug("centered again", fineState);
        }

        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Unplaced objects keep their incoming pose, marked not placed.
            res.Poses[it] = fineState.Placed[i] ? PoseOf(fineState, i) : new Pose { X = it.X, Y = it.Y, Angle = it.Angle, Placed = false };
            if (fineState.Placed[i]) { if (optional.Contains(it)) res.OptionalPlaced++; else res.RequiredPlaced++; res.PlacedArea += it.Design.Area; }
        }
        // Searched on the final fine occupancy, with the final gap.
        if (P.TowerAfter != null) res.TowerAt = TowerSpot(fineState.G, fineState.Occ, gap);
        res.Gap = gap;
        // Report the true smallest distance between outlines when it is larger than the grid gap
        if (S.Goal == Goal.Spread)
        {
            double minGap = TrueMinGap(fineState);
            // The measured gap is floored to hundredths, 3.4567 becoming 3.45, so the report never
            // overstates it; a grid gap above that is kept.
            if (!double.IsInfinity(minGap)) res.Gap = System.Math.Max(gap, System.Math.Floor(minGap * 100) / 100);
        }
        res.Evaluations = evaluations;
        res.Seconds = sw.Elapsed.TotalSeconds;
        return res;
    }

    // Takes an existing layout onto the fine grid, then centres, stretches and widens it
    public PackResult SpreadFrom(IDictionary<Item, Pose> at)
    {
        // Snaps given poses onto the fine grid at the wanted spacing, then spreads them like the
        // end of a spread run.
        var sw = Stopwatch.StartNew();
        var items = P.Movable;
        // A missing optional set is treated as empty here.
        var optional = P.Optional ?? new HashSet<Item>();
        var res = new PackResult { Gap = S.Spacing, Required = items.Count(i => !optional.Contains(i)) };
        double gap = S.Spacing;
        var grid = MakeGrid(S.FineCell, gap, MaxInflate(gap));
        var preps = Prepare(grid, items, false);
        int n = items.Count;
        var state = new FineState { G = grid, Preps = preps, Occ = grid.Base.Clone(), K = new int[n], Q = new int[n], R = new int[n], Placed = new bool[n] };
        for (int i = 0; i < n; i++)
        {
            // Objects with no pose, an unplaced pose, or no usable rotation on this grid stay
            // unplaced.
            if (!at.TryGetValue(items[i], out var pose) || !pose.Placed) continue; Prep pp = preps[i];
            if (!pp.Any) continue;
            int bestK = 0; double bestDiff = double.MaxValue;
            for (int k = 0; k < pp.Angles.Length; k++)
            {
                // Picks the rotation whose angle is closest to the pose's, modulo a full turn, so
                // a pose at 6.2 rad matches a zero rotation.
                var diff = System.Math.Abs(System.Math.IEEERemainder(Norm(pp.Angles[k]) - pose.Angle, 2 * System.Math.PI));
                if (diff < bestDiff) { bestDiff = diff; bestK = k; }
            }
            var m = pp.Masks[bestK];
            int q = (int)System.Math.Round((pose.X - grid.X0) / grid.Cell) + m.OX;
            int r = (int)System.Math.Round((pose.Y - grid.Y0) / grid.Cell) + m.OY;
            // A pose whose start falls outside the allowed range, or that overlaps something
            // already placed, is dropped instead of moved.
            if (q < pp.QLo[bestK] || q > pp.QHi[bestK] || r < pp.RLo[bestK] || r > pp.RHi[bestK]) continue;
            if (state.Occ.Hits(m, q, r)) continue;
            state.K[i] = bestK; state.Q[i] = q; state.R[i] = r; state.Placed[i] = true;
            state.Occ.Stamp(m, q, r, true);
        }
        // Center, Stretch, Widen and Center again, as Run does for the spread goal.
        Center(state);
        Debug("from layout, centered", state);
        Stretch(state);
        Debug("stretched", state);
        var widenedGap = Widen(ref state, gap, items, optional);
        if (widenedGap > gap) { gap = widenedGap; Debug("widened", state); }
        Center(state);
        for (int i = 0; i < n; i++)
        {
            var it = items[i];
            res.Poses[it] = state.Placed[i] ? PoseOf(state, i) : new Pose { X = it.X, Y = it.Y, Angle = it.Angle, Placed = false };
            if (state.Placed[i]) { if (optional.Contains(it)) res.OptionalPlaced++; else res.RequiredPlaced++; res.PlacedArea += it.Design.Area; }
        }
        res.Gap = gap;
        double minGap = TrueMinGap(state);
        if (!double.IsInfinity(minGap)) res.Gap = System.Math.Max(gap, System.Math.Floor(minGap * 100) / 100);
        res.Evaluations = evaluations;
        res.Seconds = sw.Elapsed.TotalSeconds;
        return res;
    }

    // Grows the gap while every placed object still finds a spot at or near its current one
    private double Widen(ref FineState st, double gap, List<Item> items, HashSet<Item> optional)
    {
        // Raises the gap step by step, rebuilding the fine grid each time, while every placed
        // object still finds a spot at or near its current pose. The state is replaced only when a
        // wider gap succeeds.
        double best = gap;
        // Starts at the larger of 0.4 mm and 8% of the gap; success grows the step by 25% and
        // failure halves it, until it falls below 0.1 mm, 40 rounds pass, or time runs out.
        double step = System.Math.Max(0.4, gap * 0.08);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The time allowed grows with effort: 3, 10 or 30 seconds.
        double seconds = S.Effort <= 1 ? 3 : S.Effort == 2 ? 10 : 30;
        for (int e = 0; e < 40 && step >= 0.1 && sw.Elapsed.TotalSeconds < seconds && !Hurry; e++)
        {
            ct.ThrowIfCancellationRequested();
            var cur = st;
            var g = best + step;
            var fm = MakeGrid(S.FineCell, g, MaxInflate(g));
            var pf = Prepare(fm, items, false);
            var o = fm.Base.Clone();
            int n = items.Count;
            var k = new int[n]; var q = new int[n]; var r = new int[n]; var placed = new bool[n];
            var scratch = new ulong[o.RowWords + 2];
            // Largest first, each object keeps its spot if it is still free; the others search nearby
            var at = new double[n][];
            for (int i = 0; i < n; i++) if (cur.Placed[i]) { var p = PoseOf(cur, i); at[i] = new[] { p.X, p.Y }; }
            var deferred = new List<int>();
            // Larger objects keep their exact spot first; the ones that no longer fit there search
            // afterward.
            foreach (var i in Enumerable.Range(0, n).Where(i => cur.Placed[i]).OrderByDescending(i => pf[i].Area))
            {
                int kk = cur.K[i]; var m = pf[i].Masks[kk];
                int q0 = (int)System.Math.Round((at[i][0] - fm.X0) / fm.Cell) + m.OX, r0 = (int)System.Math.Round((at[i][1] - fm.Y0) / fm.Cell) + m.OY;
                if (q0 >= pf[i].QLo[kk] && q0 <= pf[i].QHi[kk] && r0 >= pf[i].RLo[kk] && r0 <= pf[i].RHi[kk] && !o.Hits(m, q0, r0))
                {
                    o.Stamp(m, q0, r0, true); k[i] = kk; q[i] = q0; r[i] = r0; placed[i] = true;
                }
                else deferred.Add(i);
            }
            bool ok = true;
            // The search window grows with the step: step 0.4 at a 0.1 cell size gives ceil(7.6 /
            // 0.1) = 76 cells.
            int win = (int)System.Math.Ceiling((step * 4 + 6) / fm.Cell);
            foreach (var i in deferred)
            {
                var pp = pf[i]; long best2 = long.MaxValue; int bk = -1, bq = 0, br = 0;
                // The current rotation is tried first, then the other unique ones.
                foreach (int kk in new[] { cur.K[i] }.Concat(pp.Unique.Where(u => u != cur.K[i])))
                {
                    var m = pp.Masks[kk];
                    if (pp.QLo[kk] > pp.QHi[kk] || pp.RLo[kk] > pp.RHi[kk] || m.MH == 0) continue;
                    int q0 = (int)System.Math.Round((at[i][0] - fm.X0) / fm.Cell) + m.OX, r0 = (int)System.Math.Round((at[i][1] - fm.Y0) / fm.Cell) + m.OY;
                    if (!o.FindNearest(m, pp.QLo[kk], pp.QHi[kk], pp.RLo[kk], pp.RHi[kk], q0, r0, win, scratch, out int fq, out int fr)) continue;
                    // Squared cell distance from the old spot, plus 4 when the rotation changes,
                    // so a turn costs as much as a 2-cell move.
                    long d = (long)(fq - q0) * (fq - q0) + (long)(fr - r0) * (fr - r0) + (kk == cur.K[i] ? 0 : 4);
                    if (d < best2) { best2 = d; bk = kk; bq = fq; br = fr; }
                }
                // One object with nowhere to go fails this gap, and the round is discarded.
                if (bk < 0) { ok = false; break; }
                o.Stamp(pf[i].Masks[bk], bq, br, true); k[i] = bk; q[i] = bq; r[i] = br; placed[i] = true;
            }
            if (ok) { st = new FineState { G = fm, Preps = pf, Occ = o, K = k, Q = q, R = r, Placed = placed }; best = g; step *= 1.25; }
            else step /= 2;
        }
        return best;
    }

    // The free spot within the tower's range nearest its configured place; the tower's origin in world coordinates, or null
    private double[] TowerSpot(Grid g, Occupancy occ, double spacing)
    {
        // TowerAfter holds width, depth, brim and the wanted origin x and y, in that order.
        double w = P.TowerAfter[0], d = P.TowerAfter[1], brim = P.TowerAfter[2];
        // The pad adds the tower gap beyond the half gap that placed masks already keep, plus one
        // cell for snapping.
        double pad = System.Math.Max(0, S.TowerGap - spacing / 2) + g.Cell;
        var outline = new PathsD();
        // The rectangle is relative to the tower's origin and extends by brim plus the pad on every
        // side.
        var p = new PathD(); p.Add(new PointD(-brim - pad, -brim - pad)); p.Add(new PointD(w + brim + pad, -brim - pad));
        p.Add(new PointD(w + brim + pad, d + brim + pad)); p.Add(new PointD(-brim - pad, d + brim + pad));
        outline.Add(p);
        // The tower's mask is built unrotated at this cell size.
        var mk = Mask.FromOutline(outline, 0, g.Cell);
        var r = P.TowerRange;
        // The tower's allowed origin range in cells, rounded inward so the origin stays inside it.
        int qLo = (int)System.Math.Ceiling((r.X0 - g.X0) / g.Cell), qHi = (int)System.Math.Floor((r.X1 - g.X0) / g.Cell);
        int rLo = (int)System.Math.Ceiling((r.Y0 - g.Y0) / g.Cell), rHi = (int)System.Math.Floor((r.Y1 - g.Y0) / g.Cell);
        int qc = (int)System.Math.Round((P.TowerAfter[3] - g.X0) / g.Cell) + mk.OX;
        int rc = (int)System.Math.Round((P.TowerAfter[4] - g.Y0) / g.Cell) + mk.OY;
        var scratch = new ulong[occ.RowWords + 2];
        // The window spans the whole grid, so any free spot in range is found; with none, the
        // result is null.
        if (!occ.FindNearest(mk, qLo + mk.OX, qHi + mk.OX, rLo + mk.OY, rHi + mk.OY, qc, rc, System.Math.Max(g.W, g.H), scratch, out int q, out int ro)) return null;
        return new double[] { g.X0 + (q - mk.OX) * g.Cell, g.Y0 + (ro - mk.OY) * g.Cell };
    }

    /// <summary>
    /// Counts placed objects that are optional when opt is true, or required when it is false.
    /// </summary>
    private int Count(FineState st, HashSet<Item> optional, bool opt)
    {
        int n = 0;
        for (int i = 0; i < st.Placed.Length; i++)
            if (st.Placed[i] && optional.Contains(st.Preps[i].Item) == opt) n++;
        return n;
    }

    // Places what is still missing wherever it fits, required objects first, larger first
    private void TopUp(FineState st, HashSet<Item> optional)
    {
        // Runs one greedy search per unplaced object with a usable rotation, stamping each result
        // before the next. Masks and ranges that fail uncapped are remembered and not searched
        // again.
        var g = st.G;
        var scratch = new ulong[st.Occ.RowWords + 2];
        // Stamps only add occupancy, so a shape that failed with no cap cannot fit later in this
        // call either.
        var failed = new HashSet<(Mask, int, int, int, int)>();
        foreach (int i in Enumerable.Range(0, st.Placed.Length).Where(i => !st.Placed[i] && st.Preps[i].Any)
                     .OrderBy(i => optional.Contains(st.Preps[i].Item) ? 1 : 0).ThenByDescending(i => st.Preps[i].Area).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var pp = st.Preps[i];
            long best = long.MaxValue;
            int bk = -1, bq = 0, br = 0;
            foreach (int k in pp.Unique)
            {
                var m = pp.Masks[k];
                var shape = (m, pp.QLo[k], pp.QHi[k], pp.RLo[k], pp.RHi[k]);
                if (failed.Contains(shape)) continue;
                if (!st.Occ.FindFirst(m, pp.QLo[k], pp.QHi[k], pp.RLo[k], pp.RHi[k], rowsUp, colsUp, StopRow(g, best, m), scratch, out int q, out int r))
                {
                    if (best == long.MaxValue) failed.Add(shape);
                }
                else
                {
                    long s = Score(g, q, r, m);
                    if (s < best) { best = s; bk = k; bq = q; br = r; }
                }
            }
            if (bk < 0) continue;
            st.Occ.Stamp(pp.Masks[bk], bq, br, true);
            st.K[i] = bk; st.Q[i] = bq; st.R[i] = br; st.Placed[i] = true;
        }
    }

    /// <summary>
    /// Null when there are fewer than two sets; all set counting is skipped then.
    /// </summary>
    private Dictionary<Item, int> setIndex;
    private int setSize;

    // Whole sets only: every set must have the same number of copies placed
    private void CompleteSets(FineState st)
    {
        // Balances the sets so each has the same number of copies placed. Excess copies are
        // dropped, one more copy is placed for every set at the minimum, and this repeats. When a
        // set cannot get its next copy, that round is undone and every set is trimmed to the last
        // complete round.
        if (setIndex == null) return;
        var g = st.G; var scratch = new ulong[st.Occ.RowWords + 2]; int n = st.Placed.Length;
        // For each set, the indices of the objects belonging to it.
        var bySet = Enumerable.Range(0, setSize).Select(k => Enumerable.Range(0, n).Where(i => { int s; return setIndex.TryGetValue(st.Preps[i].Item, out s) && s == k; }).ToList()).ToList();
        // Takes an object out of occupancy and marks it unplaced.
        Action<int> drop = i => { st.Occ.Stamp(st.Preps[i].Masks[st.K[i]], st.Q[i], st.R[i], false); st.Placed[i] = false; };
        // Places one object at its best-scoring spot over its unique rotations, returning false
        // when none fits.
        Func<int, bool> place = i =>
        {
            var pp = st.Preps[i]; long best = long.MaxValue; int bk = -1, bq = 0, br = 0;
            foreach (int k in pp.Unique)
            {
                var m = pp.Masks[k]; int q, r;
                if (!st.Occ.FindFirst(m, pp.QLo[k], pp.QHi[k], pp.RLo[k], pp.RHi[k], rowsUp, colsUp, StopRow(g, best, m), scratch, out q, out r)) continue;
                long s = Score(g, q, r, m);
                if (s < best) { best = s; bk = k; bq = q; br = r; }
            }
            if (bk < 0) return false;
            st.Occ.Stamp(pp.Masks[bk], bq, br, true); st.K[i] = bk; st.Q[i] = bq; st.R[i] = br; st.Placed[i] = true;
            return true;
        };
        // The round guard bounds the loop; every round that completes adds one copy to each set at
        // the minimum.
        for (int guard = 0; guard < 400; guard++)
        {
            ct.ThrowIfCancellationRequested();
            int rounds = bySet.Min(l => l.Count(i => st.Placed[i]));
            // Sets already ahead by more than one copy lose the excess, so all stay within one
            // round of the minimum.
            foreach (var l in bySet) foreach (var i in l.Where(i => st.Placed[i]).Skip(rounds + 1).ToList()) drop(i);
            // Sets at the minimum count get their next copy, sets with larger first objects first.
            var todo = bySet.Where(l => l.Count(i => st.Placed[i]) == rounds).OrderByDescending(l => l.Count > 0 ? st.Preps[l[0]].Area : 0).ToList();
            var held = new List<int>(); bool ok = todo.Count > 0;
            foreach (var l in todo)
            {
                int i = l.Where(i => !st.Placed[i] && st.Preps[i].Any).DefaultIfEmpty(-1).First();
                if (i < 0 || !place(i)) { ok = false; break; }
                held.Add(i);
            }
            // On failure the partial round is undone, and every set is cut back to the minimum,
            // which ends the loop.
            if (!ok) { foreach (var i in held) drop(i); foreach (var l in bySet) foreach (var i in l.Where(i => st.Placed[i]).Skip(rounds).ToList()) drop(i); break; }
        }
    }

    // The smallest true distance between the placed outlines
    private double TrueMinGap(FineState st)
    {
        // Uses the outline distance from Checks, so the result is the real clearance, not the grid
        // gap. Returns infinity with fewer than two placed objects.
        var polys = new List<Tuple<Box, PathsD>>();
        for (int i = 0; i < st.Placed.Length; i++) if (st.Placed[i])
            {
                var pz = PoseOf(st, i); var it = st.Preps[i].Item;
                // The item is posed temporarily so the checks see it at its new place, then
                // restored, so the caller's items keep their input poses.
                double x0 = it.X, y0 = it.Y, a0 = it.Angle; it.X = pz.X; it.Y = pz.Y; it.Angle = pz.Angle;
                polys.Add(Tuple.Create(Checks.Bounds(it), Checks.Posed(it)));
                it.X = x0; it.Y = y0; it.Angle = a0;
            }
        double m = double.PositiveInfinity;
        for (int i = 0; i < polys.Count; i++)
            for (int j = i + 1; j < polys.Count; j++)
            {
                var bi = polys[i].Item1; var bj = polys[j].Item1;
                double dx = System.Math.Max(0, System.Math.Max(bi.X0 - bj.X1, bj.X0 - bi.X1)), dy = System.Math.Max(0, System.Math.Max(bi.Y0 - bj.Y1, bj.Y0 - bi.Y1));
                // Pairs whose boxes are already farther apart than the smallest gap found cannot
                // lower it and skip the polygon distance; against infinity nothing is skipped.
                if (dx * dx + dy * dy >= m * m) continue;
                m = System.Math.Min(m, Checks.Distance(polys[i].Item2, polys[j].Item2));
            }
        return m;
    }

    /// <summary>
    /// Logs the grid gap next to the true smallest gap for a stage, only with the debug variable
    /// set, checking every pair without pruning.
    /// </summary>
    private void Debug(string stage, FineState st)
    {
        if (!debug) return;
        var ps = new List<PathsD>();
        for (int i = 0; i < st.Placed.Length; i++) if (st.Placed[i])
                {
                    var pz = PoseOf(st, i); var it = st.Preps[i].Item;
                    double x0 = it.X, y0 = it.Y, a0 = it.Angle; it.X = pz.X; it.Y = pz.Y; it.Angle = pz.Angle;
                    ps.Add(Checks.Posed(it));
                    it.X = x0; it.Y = y0; it.Angle = a0;
                }
        double m = double.PositiveInfinity;
        for (int i = 0; i < ps.Count; i++) for (int j = i + 1; j < ps.Count; j++) m = System.Math.Min(m, Checks.Distance(ps[i], ps[j]));
        log(string.Format(CultureInfo.InvariantCulture, "  debug {0}: grid spacing {1:0.00}, true smallest gap {2:0.00}", stage, st.G.Spacing, m));
    }

    // Better means more printable parts placed, then larger area, then a wider gap
    internal static bool Better(PackResult a, PackResult b)
    {
        // Any result beats null. Placed counts and area decide first; the gap matters only when
        // they tie within 1e-6.
        if (b == null) return true;
        if (a.RequiredPlaced != b.RequiredPlaced) return a.RequiredPlaced > b.RequiredPlaced;
        if (a.OptionalPlaced != b.OptionalPlaced) return a.OptionalPlaced > b.OptionalPlaced;
        if (System.Math.Abs(a.PlacedArea - b.PlacedArea) > 1e-6) return a.PlacedArea > b.PlacedArea;
        return a.Gap > b.Gap + 1e-6;
    }
}
