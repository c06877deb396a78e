using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cytaren.Core;

/// <summary>Hollows a solid model into a shell of fixed wall thickness for resin printing.</summary>
public static class Hollow
{
    /// <summary>A wall of <paramref name="wallMm"/> millimetres everywhere, with holes for the resin to leave by.</summary>
    public static HollowResult Run(Mesh m, double wallMm, double voxelMm = 0,
                                   int drainHoles = 2, double drainDiaMm = 4, Action<string> log = null)
        => Run(m, new HollowOptions { WallMm = wallMm, VoxelMm = voxelMm, DrainHoles = drainHoles, DrainDiaMm = drainDiaMm }, log);

    public static HollowResult Run(Mesh m, HollowOptions o, Action<string> log = null)
    {
        // A no-op logger, so the calls below need no null checks.
        log ??= (_ => { });
        double wallMm = o.WallMm, voxelMm = o.VoxelMm, drainDiaMm = o.DrainDiaMm;
        int drainHoles = o.DrainHoles;
        if (m == null || m.NT == 0) throw new ArgumentException("nothing to hollow");
        if (wallMm <= 0) throw new ArgumentException("wall thickness must be positive");
        var res = new HollowResult { WallMm = wallMm };

        // Work in a grid padded by two voxels on every side, so the surface never touches its border.
        m.BBox(out var mn, out var mx);
        double size = Math.Max(mx[0] - mn[0], Math.Max(mx[1] - mn[1], mx[2] - mn[2]));
        // The default puts 320 voxels across the longest side, but never finer than a quarter of
        // the wall. A 160 mm model with a 2 mm wall gets max(0.5, 0.5) = 0.5 mm.
        double h = voxelMm > 0 ? voxelMm : Math.Max(size / 320.0, wallMm / 4.0);
        res.VoxelMm = h;
        // Out-of-grid neighbours are skipped by the distance transform, never treated as air, so
        // the padding must supply air all round.
        int pad = 2;
        int nx = (int)Math.Ceiling((mx[0] - mn[0]) / h) + 2 * pad;
        int ny = (int)Math.Ceiling((mx[1] - mn[1]) / h) + 2 * pad;
        int nz = (int)Math.Ceiling((mx[2] - mn[2]) / h) + 2 * pad;
        long cells = (long)nx * ny * nz;
        // Several arrays of one entry per voxel are held at once, and the float distance field
        // alone takes 4 bytes per voxel.
        if (cells > 400_000_000L)
            throw new InvalidOperationException($"hollowing at {h:F2} mm would need {cells:N0} voxels; use a coarser --voxel");
        log($"hollow: grid {nx} x {ny} x {nz} at {h:F3} mm ({cells:N0} voxels)");
        var org = new[] { mn[0] - pad * h, mn[1] - pad * h, mn[2] - pad * h };

        // 1. Vertical rays give the solid interior.
        bool[] inside = Voxelize(m, org, h, nx, ny, nz, log);
        long solidVoxels = 0;
        for (long i = 0; i < cells; i++) if (inside[i]) solidVoxels++;
        log($"  {solidVoxels:N0} solid voxels ({solidVoxels * h * h * h / 1000:F1} cm3)");
        // This returns the input mesh object itself.
        if (solidVoxels == 0)
        {
            res.Warnings.Add("nothing was inside the mesh; is it watertight?");
            res.Mesh = m;
            return res;
        }

        // 2. How far each solid voxel is from the nearest air, inwards (chamfer distance transform).
        float[] d = InwardDistance(inside, nx, ny, nz, h, log);

        // 3. The inner surface is the isosurface of that distance at the wall thickness plus half a voxel,
        //    sampled at the voxel centres.
        var fv = new double[] { org[0] + h / 2, org[1] + h / 2, org[2] + h / 2 };
        // Distances are taken from the centre of the nearest air voxel, about half a voxel beyond
        // the true surface, hence the h/2. A 2 mm wall at h = 0.5 mm gives iso 2.25.
        float iso = (float)(wallMm + h / 2);

        // The shell has to print: cavity under a roof that would hang there without support is filled
        // back in before the inner surface is built.
        if (o.SelfSupporting)
        {
            // Snapshot of the cavity taken before SelfSupport lowers d. It is needed afterwards to
            // tell filled voxels from the original wall.
            bool[] roof = new bool[cells];
            for (long i = 0; i < cells; i++) roof[i] = d[i] > iso;
            int shaped = SelfSupport(d, nx, ny, nz, iso, (float)(h / 2));
            if (shaped > 0)
            {
                log($"  roof shaped to print without supports: {shaped:N0} voxels ({shaped * h * h * h / 1000:F1} cm3) kept solid");
                // The inner surface is regrown from the shaped volume, or it would still be the overhang.
                var keep = new bool[cells];
                // keep is false only for voxels that were cavity and were filled by SelfSupport.
                // Outside air and the original wall count as kept, so dist measures from the
                // filled voxels alone.
                for (long i = 0; i < cells; i++) keep[i] = !roof[i] || d[i] > iso;
                var dist = InwardDistance(keep, nx, ny, nz, h, _ => { });
                float drag = (float)(h / 2);
                // A fixed pseudo-random value in [0, 1) per voxel index: the top 24 bits of a
                // mixed hash, divided by 2^24. The same model therefore always gets the same
                // values.
                Func<long, float> jit = i2 => { ulong q = (ulong)i2 * 0x9E3779B97F4A7C15UL; q = (q ^ (q >> 31)) * 0xBF58476D1CE4E5B9UL; return ((q ^ (q >> 29)) >> 40) / 16777216f; };
                for (long i = 0; i < cells; i++)
                {
                    // Cavity voxels next to the filled-in region get a distance counted from it
                    // instead, so the regrown surface follows the filled shape. Filled voxels drop
                    // to between half a voxel and 0.65 voxel below iso, so they stay wall. At h =
                    // 0.5 mm that is iso − 0.25 down to iso − 0.325. Math.Min only ever lowers a
                    // distance.
                    if (d[i] > iso) d[i] = Math.Min(d[i], iso + dist[i] - drag + 0.3f * drag * jit(i));
                    else if (!keep[i]) d[i] = iso - drag - 0.3f * drag * jit(i);
                }
            }
        }

        Mesh inner = MarchingCubes.Extract(d, nx, ny, nz, fv, h, iso);
        // No voxel lies deeper than iso, so there is no inner surface.
        if (inner.NT == 0)
        {
            res.Warnings.Add($"the model is nowhere thicker than {wallMm:F2} mm, so there is nothing to hollow out");
            res.Mesh = m;
            return res;
        }

        // 3b. Shells with negative volume and pockets too small to drain go away before the merge.
        var before = MeshDoctor.ShellsOf(inner);
        // Signed volume per shell by the divergence theorem: each triangle adds det(A, B, C)/6,
        // which is positive for a closed shell wound outward.
        var vol = new double[before.Count];
        for (int s = 0; s < before.Count; s++)
            foreach (int t in before[s])
            {
                int A = 3 * inner.T[3 * t], B = 3 * inner.T[3 * t + 1], C = 3 * inner.T[3 * t + 2];
                var iv = inner.V;
                vol[s] += (iv[A] * (iv[B + 1] * iv[C + 2] - iv[B + 2] * iv[C + 1])
                         - iv[A + 1] * (iv[B] * iv[C + 2] - iv[B + 2] * iv[C])
                         + iv[A + 2] * (iv[B] * iv[C + 1] - iv[B + 1] * iv[C])) / 6.0;
            }
        // A shell with negative volume is a piece of material loose inside the cavity; a pocket smaller
        // than the limit (relative to the largest one) is left solid.
        double largest = vol.Length == 0 ? 0 : vol.Max();
        // The pocket limit is 2% of the largest shell, capped at 200 mm3, but never below 1 mm3 or
        // eight voxels. At h = 0.5 mm with a 50 000 mm3 cavity, that gives 200 mm3.
        double pocketMm3 = Math.Max(Math.Max(1.0, 8 * h * h * h), Math.Min(200.0, 0.02 * largest));
        var spur = new HashSet<int>();
        int pockets = 0, cut = 0;
        for (int s = 0; s < before.Count; s++)
        {
            if (vol[s] < 0) { cut++; spur.UnionWith(before[s]); }
            else if (vol[s] < pocketMm3) { pockets++; spur.UnionWith(before[s]); }
        }
        // When every shell would go, none is removed.
        if (spur.Count > 0 && spur.Count < inner.NT)
        {
            var kept = new Mesh();
            kept.V.AddRange(inner.V);
            for (int t = 0; t < inner.NT; t++) if (!spur.Contains(t)) { kept.T.Add(inner.T[3 * t]); kept.T.Add(inner.T[3 * t + 1]); kept.T.Add(inner.T[3 * t + 2]); }
            inner = MeshDoctor.Compacted(kept);
            if (pockets > 0) log($"  {pockets} pocket(s) under {pocketMm3:F1} mm3 left solid");
            if (cut > 0) log($"  {cut} loose piece(s) of material inside the cavity taken out (they would print in mid-air)");
        }
        // The cavity as a body of its own, before it is turned inside out for the shell.
        res.Cavity = new Mesh();
        // Order matters here. Cavity is copied before the swap below, so it keeps the original
        // winding; the swap changes only inner.T.
        res.Cavity.V.AddRange(inner.V);
        res.Cavity.T.AddRange(inner.T);
        for (int t = 0; t < inner.T.Count; t += 3) { (inner.T[t + 1], inner.T[t + 2]) = (inner.T[t + 2], inner.T[t + 1]); } // flip, so they face into the cavity
        // After the flip the volume is negative, hence Abs.
        double cavVolume = Math.Abs(inner.Volume());
        res.RemovedCm3 = cavVolume / 1000.0;
        log($"  cavity {res.RemovedCm3:F1} cm3 from {inner.NT:N0} triangles");

        // 4. The printed shell is the outer surface plus the inward-facing inner surface.
        var outer = new Mesh();
        outer.V.AddRange(m.V);
        outer.T.AddRange(m.T);
        // Keep the per-triangle paint aligned; the appended cavity faces get none.
        if (m.P.Count == m.NT) outer.P.AddRange(m.P); else for (int i = 0; i < m.NT; i++) outer.P.Add(null);
        if (m.Other != null) outer.Other = new List<OtherPaint>(m.Other);
        int vOfs = outer.NV;
        outer.V.AddRange(inner.V);
        // The cavity's indices shift past the outer mesh's vertices.
        foreach (int x in inner.T) outer.T.Add(x + vOfs);
        for (int i = 0; i < inner.NT; i++) outer.P.Add(null);
        // Other gets one empty entry per cavity face, but only when the model has it.
        if (m.Other != null) for (int i = 0; i < inner.NT; i++) outer.Other.Add(null);

        res.Mesh = outer;

        // 5. Drain holes, a hole for an LED and an open bottom, whichever were asked for, are cut
        //    with the solid kernel in one go; without it, drain holes are added as inward-facing tubes.
        var spots = drainHoles > 0 ? DrainSpots(res, inner, drainHoles, drainDiaMm) : new List<double[]>();
        // Drill runs only when there is something to cut and the kernel is available. A true
        // result ends here; false falls through to the tube fallback, which uses the same spots.
        if ((spots.Count > 0 || o.LedHoleDiaMm > 0 || o.OpenBottom) && Solid.Available && Drill(res, spots, o, mn, log))
            return res;
        if (o.LedHoleDiaMm > 0 || o.OpenBottom)
            res.Warnings.Add("the LED hole and the open bottom need the shell to be a closed solid; repair it first");
        foreach (var sp in spots)
        {
            // From below the model to just past the cavity's floor at that spot.
            double z0 = mn[2] - 1, z1 = sp[2] + 0.5;
            var hole = Cylinder(sp[0], sp[1], z0, z1, drainDiaMm / 2, 24, inward: true);
            res.Mesh.Add(hole);
            log($"  drain hole D{drainDiaMm:F1} at ({sp[0]:F1}, {sp[1]:F1}), z {z0:F1}..{z1:F1}");
        }
        res.DrainHoles = spots.Count;
        // Too few fitted holes are warned about in DrainSpots; this covers none being asked for.
        if (drainHoles == 0 && !o.OpenBottom && o.LedHoleDiaMm <= 0)
            res.Warnings.Add("no drain holes: a sealed cavity traps air and can deform the print");
        return res;
    }

    /// <summary>Cuts the drain holes, the LED hole and the open bottom out of the shell with the solid
    /// kernel, all tools subtracted at once. Returns false when the kernel cannot manage it.</summary>
    private static bool Drill(HollowResult res, List<double[]> spots, HollowOptions o, double[] mn, Action<string> log)
    {
        // The cavity's z range sets the height of the floor slice and the length of the LED rays.
        ZRange(res.Cavity, out var cavLo, out var cavHi);
        double below = mn[2] - 1;
        var cutters = new List<Solid>();
        try
        {
            foreach (var sp in spots)
            {
                // The tube runs from 1 mm below the model to 0.5 mm above the spot, the same span
                // as the fallback tube.
                using var tube = Solid.Cylinder(sp[2] + 0.5 - below, o.DrainDiaMm / 2, o.DrainDiaMm / 2, 32, "HOLE");
                cutters.Add(tube.Translate(sp[0], sp[1], below));
                log($"  drain hole D{o.DrainDiaMm:F1} at ({sp[0]:F1}, {sp[1]:F1})");
            }
            // The outline of the cavity just above its deepest point.
            double level = cavLo + Math.Min(0.5, Math.Max(0.05, res.VoxelMm / 2));
            var floor = Section.At(res.Cavity, level);
            if (o.LedHoleDiaMm > 0)
            {
                // The LED hole goes up from below the model to just past the cavity floor above its spot.
                double[] spot = o.LedAt ?? Middle(Widest(res.Cavity, cavLo, cavHi));
                double top = double.NaN;
                if (spot != null)
                {
                    var bvh = new TriBvh(res.Cavity, 6);
                    // The height of the cavity floor above a point: the first cavity face straight up that faces down.
                    Func<double, double, double> roof = (x, y) =>
                    {
                        // The ray runs from below the model straight up, far enough to pass the
                        // cavity's top. With a unit +Z direction, the hit height is below + dd.
                        int t = bvh.Raycast(new[] { x, y, below }, new[] { 0, 0, 1.0 }, cavHi - below + 1, out var dd, null);
                        if (t < 0) return double.NaN;
                        var a = PaintRefs.Vtx(res.Cavity, res.Cavity.T[3 * t]);
                        var b = PaintRefs.Vtx(res.Cavity, res.Cavity.T[3 * t + 1]);
                        var c = PaintRefs.Vtx(res.Cavity, res.Cavity.T[3 * t + 2]);
                        // Only the first face hit counts. Its unit normal must have a z below
                        // −0.5, i.e. lie within 60° of straight down.
                        return G3.Norm(G3.Cross(G3.Sub(b, a), G3.Sub(c, a)))[2] < -0.5 ? below + dd : double.NaN;
                    };
                    top = roof(spot[0], spot[1]);
                    // No cavity above a spot that was not given: search outward in rings for one that has it.
                    for (double r = 1; o.LedAt == null && double.IsNaN(top) && r <= 40; r++)
                    {
                        int n = (int)Math.Ceiling(2 * Math.PI * r);
                        for (int k = 0; k < n && double.IsNaN(top); k++)
                        {
                            double x = spot[0] + r * Math.Cos(2 * Math.PI * k / n), y = spot[1] + r * Math.Sin(2 * Math.PI * k / n);
                            double cap = roof(x, y);
                            if (double.IsNaN(cap)) continue;
                            // the whole rim of the hole has to lie under the cavity, not just its centre
                            if (Enumerable.Range(0, 8).Any(a => double.IsNaN(roof(x + 0.5 * o.LedHoleDiaMm * Math.Cos(Math.PI * a / 4),
                                                                                  y + 0.5 * o.LedHoleDiaMm * Math.Sin(Math.PI * a / 4))))) continue;
                            top = cap;
                            spot = new[] { x, y };
                        }
                    }
                }
                if (spot == null) res.Warnings.Add("no LED hole: the cavity has no floor to go through");
                else if (double.IsNaN(top)) res.Warnings.Add($"no LED hole: ({spot[0]:F1}, {spot[1]:F1}) is not under the cavity");
                else
                {
                    using var tube = Solid.Cylinder(top + 0.5 - below, o.LedHoleDiaMm / 2, o.LedHoleDiaMm / 2, 48, "HOLE");
                    cutters.Add(tube.Translate(spot[0], spot[1], below));
                    res.LedHole = true;
                    // top − mn[2] is measured from the model's lowest point.
                    log($"  LED hole D{o.LedHoleDiaMm:F1} at ({spot[0]:F1}, {spot[1]:F1}), up through {top - mn[2]:F1} mm of floor");
                }
            }
            if (o.OpenBottom)
            {
                // Each outline becomes a flat x, y array. Fewer than three points (six numbers)
                // cannot enclose anything.
                var loops = floor.Select(p => p.SelectMany(q => new[] { q.x, q.y }).ToArray()).Where(l => l.Length >= 6).ToList();
                if (loops.Count == 0) res.Warnings.Add("no open bottom: the cavity has no floor to open");
                else
                {
                    // A prism over the floor outline, from below the model up to the slice level,
                    // takes away all material under the cavity's lowest outline.
                    using var sheet = Solid.Extrude(loops, level - below, "HOLE", false);
                    cutters.Add(sheet.Translate(0, 0, below));
                    res.OpenBottom = true;
                    // Clipper areas are in mm², so /100 gives cm².
                    log($"  open bottom: the floor under the cavity removed ({Math.Abs(Clipper2Lib.Clipper.Area(floor)) / 100:F1} cm2)");
                }
            }
            // Having nothing to cut still counts as handled. The caller then skips the fallback
            // and the shell stays uncut; the warnings explaining why are already added.
            if (cutters.Count == 0) return true;
            using var model = Solid.FromMesh(res.Mesh);
            // All tools are joined first, then subtracted once.
            using var tools = Solid.Batch(cutters, Solid.Op.Union);
            using var cut = model.Minus(tools);
            // res.Mesh is replaced only after the whole cut succeeds, so an exception leaves the
            // uncut shell.
            res.Mesh = cut.ToMesh();
            res.DrainHoles = spots.Count;
            res.Drilled = true;
            return true;
        }
        catch (SolidException ex)
        {
            log($"  holes cut the old way: {ex.Message}");
            // The flags may have been set before the kernel failed, and the fallback cuts neither
            // hole.
            res.LedHole = res.OpenBottom = false;
            return false;
        }
        finally { foreach (var c in cutters) c.Dispose(); }
    }

    /// <summary>The largest of eleven horizontal cross-sections of the cavity.</summary>
    private static Clipper2Lib.PathsD Widest(Mesh cavity, double lo, double hi)
    {
        Clipper2Lib.PathsD best = null; double bestA = 0;
        // Eleven evenly spaced heights strictly between lo and hi: lo = 0, hi = 12 gives z =
        // 1..11. best stays null when every section has zero area.
        for (int i = 1; i < 12; i++)
        {
            var s = Section.At(cavity, lo + (hi - lo) * i / 12);
            double a = Math.Abs(Clipper2Lib.Clipper.Area(s));
            if (a > bestA) { bestA = a; best = s; }
        }
        return best;
    }

    private static void ZRange(Mesh m, out double lo, out double hi)
    {
        lo = double.MaxValue; hi = double.MinValue;
        // V is flat x, y, z, so z sits at every third entry from index 2. An empty mesh leaves lo
        // = MaxValue and hi = MinValue.
        for (int v = 2; v < m.V.Count; v += 3) { lo = Math.Min(lo, m.V[v]); hi = Math.Max(hi, m.V[v]); }
    }

    /// <summary>The centroid of the largest outline, falling back to its first point when the centroid is outside.</summary>
    private static double[] Middle(Clipper2Lib.PathsD region)
    {
        if (region == null || region.Count == 0) return null;
        var outer = region.OrderByDescending(p => Math.Abs(Clipper2Lib.Clipper.Area(p))).First();
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < outer.Count; i++)
        {
            var p = outer[i]; var q = outer[(i + 1) % outer.Count];
            double w = p.x * q.y - q.x * p.y;
            a += w; cx += (p.x + q.x) * w; cy += (p.y + q.y) * w;
        }
        // Shoelace centroid: a is twice the signed area, so the 1/(6·area) factor becomes 1/(3a).
        if (Math.Abs(a) > 1e-12) { cx /= 3 * a; cy /= 3 * a; }
        if (Clipper2Lib.Clipper.PointInPolygon(new Clipper2Lib.PointD(cx, cy), outer) == Clipper2Lib.PointInPolygonResult.IsInside)
            return new[] { cx, cy };
        // This fallback is a vertex of the outline, on its boundary rather than strictly inside.
        return new[] { outer[0].x, outer[0].y };
    }

    /// <summary>Wall that would hang over open cavity gets material put under it: working downwards, the
    /// cavity voxels below such a wall voxel, and around them unless the wall voxel was itself filled in,
    /// are turned into wall. Returns how many voxels were filled.</summary>
    private static int Underpin(float[] d, int nx, int ny, int nz, float iso, float below)
    {
        int plane = nx * ny;
        // z runs fastest: index = (i·ny + j)·nz + k, the same layout as the distance field.
        Func<int, int, int, long> at = (i, j, k) => (long)i * ny * nz + (long)j * nz + k;
        // Wall is 0 < d ≤ iso. Air is 0 and open cavity lies above iso.
        Func<float, bool> material = v => v > 0 && v <= iso;
        var standing = new bool[plane];     // filled in on the previous pass, i.e. in this layer
        var next = new bool[plane];
        int shaped = 0;
        // Top down, so a voxel filled here is already wall when the layer below is checked. Fill
        // therefore grows downward as columns until it meets wall.
        for (int k = nz - 1; k >= 1; k--)
        {
            Array.Clear(next, 0, plane);
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    // Only wall voxels with open cavity directly below need support.
                    if (!material(d[at(i, j, k)]) || d[at(i, j, k - 1)] <= iso) continue;
                    Func<int, int, bool> under = (a, b) => material(d[at(a, b, k - 1)]) || next[a * ny + b];
                    bool held = under(i, j);
                    // A voxel is also held sideways by a 4-neighbour wall voxel that has wall or
                    // fresh fill under it. This looks only one neighbour deep.
                    for (int p = 0; p < 4 && !held; p++)
                    {
                        int q = i + (p == 0 ? 1 : p == 1 ? -1 : 0), r = j + (p == 2 ? 1 : p == 3 ? -1 : 0);
                        if (q < 0 || r < 0 || q >= nx || r >= ny) continue;
                        held = material(d[at(q, r, k)]) && under(q, r);
                    }
                    if (held) continue;
                    // Not held: fill the cavity under it, and around that unless this voxel was filled itself.
                    int span = standing[i * ny + j] ? 0 : 1;
                    for (int a = -span; a <= span; a++)
                        for (int b = -span; b <= span; b++)
                        {
                            int u = i + a, w = j + b;
                            if (u < 0 || w < 0 || u >= nx || w >= ny) continue;
                            long v = at(u, w, k - 1);
                            if (d[v] <= iso) continue;
                            d[v] = iso - below;
                            shaped++;
                            next[u * ny + w] = true;
                        }
                }
            (standing, next) = (next, standing);
        }
        return shaped;
    }

    /// <summary>The make-it-printable pass, from the top down: a cavity voxel stays open where the cavity
    /// continues in the layer above it, or where it lies on the ridge of its layer's section; elsewhere it is
    /// filled in as wall. Returns how many voxels were filled.</summary>
    private static int SelfSupport(float[] d, int nx, int ny, int nz, float iso, float below)
    {
        // The largest value that cannot overflow an int when a step of 1 is added.
        const int FAR = (1 << 29) - 1;
        int plane = nx * ny;
        var cur = new bool[plane];
        var tmp = new bool[plane];
        // cavity marks the open cavity (d > iso), not wall.
        var cavity = new bool[plane];
        var wide = new int[plane];
        int shaped = 0;
        for (int k = nz - 1; k >= 0; k--)
        {
            // Two-pass chamfer distance from the edge of this layer's section of the cavity.
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    cavity[i * ny + j] = d[((long)i * ny + j) * nz + k] > iso;
            // Distances count 4-neighbour steps to the nearest wall or air cell in the layer; the
            // grid edge counts as one step away.
            for (int idx = 0; idx < plane; idx++) wide[idx] = cavity[idx] ? FAR : 0;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    int idx = i * ny + j;
                    if (wide[idx] == 0) continue;
                    int bestWide = wide[idx];
                    if (i > 0) bestWide = Math.Min(bestWide, wide[idx - ny] + 1);
                    if (j > 0) bestWide = Math.Min(bestWide, wide[idx - 1] + 1);
                    if (i == 0 || j == 0) bestWide = Math.Min(bestWide, 1);
                    wide[idx] = bestWide;
                }
            for (int i = nx - 1; i >= 0; i--)
                for (int j = ny - 1; j >= 0; j--)
                {
                    int idx = i * ny + j;
                    if (wide[idx] == 0) continue;
                    int bestWide = wide[idx];
                    if (i < nx - 1) bestWide = Math.Min(bestWide, wide[idx + ny] + 1);
                    if (j < ny - 1) bestWide = Math.Min(bestWide, wide[idx + 1] + 1);
                    if (i == nx - 1 || j == ny - 1) bestWide = Math.Min(bestWide, 1);
                    wide[idx] = bestWide;
                }
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    int idx = i * ny + j;
                    cur[idx] = false;
                    if (!cavity[idx]) continue;
                    // tmp holds the voxels kept open in the layer above, and is all false for the
                    // top layer. A voxel stays open only next to an open voxel above it, so going
                    // down the cavity widens by at most one voxel per layer. Apart from ridge
                    // voxels, no roof is then flatter than 45°.
                    bool horizNbr = tmp[idx] || (i > 0 && tmp[idx - ny]) || (i < nx - 1 && tmp[idx + ny]) || (j > 0 && tmp[idx - 1]) || (j < ny - 1 && tmp[idx + 1]);
                    // Ridge: a local maximum of that distance, along the middle of the section. It
                    // is kept open even with no cavity above it.
                    bool ridge = (i == 0 || wide[idx - ny] <= wide[idx]) && (i == nx - 1 || wide[idx + ny] <= wide[idx]) && (j == 0 || wide[idx - 1] <= wide[idx]) && (j == ny - 1 || wide[idx + 1] <= wide[idx]);
                    if (horizNbr || ridge)
                    {
                        cur[idx] = true;
                        continue;
                    }
                    // iso − below puts the voxel under iso, so marching cubes sees wall there.
                    d[((long)i * ny + j) * nz + k] = iso - below;
                    shaped++;
                }
            (cur, tmp) = (tmp, cur);
        }
        // Underpin then adds support under wall that this pass left hanging.
        shaped += Underpin(d, nx, ny, nz, iso, below);
        return shaped;
    }

    // ------------------------------------------------------------------ voxelise

    /// <summary>Inside/outside labels: one ray upward per column of voxels, summing the signed crossings;
    /// the voxel centres between entering and leaving the solid are inside.</summary>
    internal static bool[] Voxelize(Mesh m, double[] org, double h, int nx, int ny, int nz, Action<string> log)
    {
        // Bucket the triangles by the column cells their extent overlaps.
        bool[] inside = new bool[(long)nx * ny * nz];
        var buckets = new List<int>[nx * ny];
        for (int t = 0; t < m.NT; t++)
        {
            int A = 3 * m.T[3 * t], B = 3 * m.T[3 * t + 1], C = 3 * m.T[3 * t + 2];
            double lx = Math.Min(m.V[A], Math.Min(m.V[B], m.V[C])), ux = Math.Max(m.V[A], Math.Max(m.V[B], m.V[C]));
            double ly = Math.Min(m.V[A + 1], Math.Min(m.V[B + 1], m.V[C + 1])), uy = Math.Max(m.V[A + 1], Math.Max(m.V[B + 1], m.V[C + 1]));
            int i0 = Math.Max(0, (int)Math.Floor((lx - org[0]) / h)), i1 = Math.Min(nx - 1, (int)Math.Floor((ux - org[0]) / h));
            int j0 = Math.Max(0, (int)Math.Floor((ly - org[1]) / h)), j1 = Math.Min(ny - 1, (int)Math.Floor((uy - org[1]) / h));
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                    (buckets[i * ny + j] ??= new List<int>(4)).Add(t);
        }
        // Each worker writes only the columns of its own i and keeps its own hits list; buckets
        // are only read here.
        Parallel.For(0, nx, i =>
        {
            var hits = new List<(double z, int dir)>(16);
            for (int j = 0; j < ny; j++)
            {
                var bucket = buckets[i * ny + j];
                if (bucket == null) continue;
                double px = org[0] + (i + 0.5) * h, py = org[1] + (j + 0.5) * h;
                hits.Clear();
                foreach (int t in bucket)
                    if (RayZ(m, t, px, py, out var z, out int dir)) hits.Add((z, dir));
                // Fewer than two crossings cannot both enter and leave.
                if (hits.Count < 2) continue;
                hits.Sort((a, b) => a.z.CompareTo(b.z));  // by height
                int crossings = 0;
                double enter = 0;
                long col = ((long)i * ny + j) * nz;
                for (int c = 0; c < hits.Count; c++)
                {
                    // The same surface met twice where neighbouring triangles share an edge over this column.
                    if (c > 0 && hits[c].dir == hits[c - 1].dir && hits[c].z - hits[c - 1].z < 1e-9) continue;
                    int was = crossings;
                    crossings += hits[c].dir;
                    // Entering and leaving follow the running sum, so overlapping shells count as
                    // one solid while the sum stays positive.
                    if (was <= 0 && crossings > 0) enter = hits[c].z;
                    else if (was > 0 && crossings <= 0)
                    {
                        // Only voxel centres inside [enter, leave] are set, and centre k sits at
                        // org + (k + 0.5)h. With org 0, h 1, enter 2.3 and leave 5.4, that gives k
                        // 2..4.
                        int k0 = Math.Max(0, (int)Math.Ceiling((enter - org[2]) / h - 0.5));
                        int k1 = Math.Min(nz - 1, (int)Math.Floor((hits[c].z - org[2]) / h - 0.5));
                        for (int k = k0; k <= k1; k++) inside[col + k] = true;
                    }
                }
            }
        });
        return inside;
    }

    /// <summary>Height of the crossing of the +Z ray from (px, py) with triangle t, and +1 where the
    /// triangle faces down (the ray enters the solid), -1 where it faces up.</summary>
    private static bool RayZ(Mesh m, int t, double px, double py, out double z, out int dir)
    {
        z = 0;
        dir = 0;
        int A = 3 * m.T[3 * t], B = 3 * m.T[3 * t + 1], C = 3 * m.T[3 * t + 2];
        double ax = m.V[A];
        double ay = m.V[A + 1];
        double az = m.V[A + 2];
        double bx = m.V[B];
        double by = m.V[B + 1];
        double bz = m.V[B + 2];
        double cx = m.V[C];
        double cy = m.V[C + 1];
        double cz = m.V[C + 2];
        // den is twice the signed area of the triangle seen from above.
        double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
        // A triangle seen edge-on from above is no crossing.
        if (Math.Abs(den) < 1e-15) return false;
        double l1 = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / den;
        double l2 = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / den;
        double l3 = 1 - l1 - l2;
        // A point on an edge counts for both triangles sharing that edge; Voxelize drops the
        // second hit.
        if (l1 < 0 || l2 < 0 || l3 < 0) return false;
        z = l1 * az + l2 * bz + l3 * cz;
        double nz = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        // This is the z component of (B − A) × (C − A). A negative value means the face points
        // down, so with outward winding the ray enters the solid there.
        dir = nz < 0 ? 1 : -1;
        return true;
    }

    /// <summary>3x3x3 chamfer distance transform: for each inside voxel, the distance to the nearest outside voxel.</summary>
    private static float[] InwardDistance(bool[] inside, int nx, int ny, int nz, double h, Action<string> log)
    {
        long cells = (long)nx * ny * nz;
        var d = new float[cells];
        // 1e9 stands for a voxel not yet reached.
        for (long i = 0; i < cells; i++) d[i] = inside[i] ? 1e9f : 0f;
        // Steps to the 26 neighbours. A voxel two axial steps and one sideways from air gets h +
        // h√2 ≈ 2.41h, against a true distance of 2.24h.
        float axial = (float)h, edge = (float)(h * Math.Sqrt(2)), corner = (float)(h * Math.Sqrt(3));
        // Forward pass over the neighbours already visited, then a backward pass over the others.
        Func<int, int, int, long> at = (i, j, k) => (long)i * ny * nz + (long)j * nz + k;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                for (int k = 0; k < nz; k++)
                {
                    long p = at(i, j, k);
                    if (d[p] == 0) continue;
                    float best = d[p];
                    for (int di = -1; di <= 0; di++)
                        for (int dj = -1; dj <= 1; dj++)
                            for (int dk = -1; dk <= 1; dk++)
                            {
                                // These are the 13 neighbours that precede this voxel in scan
                                // order; the backward pass takes the mirrored 13.
                                if (di == 0 && dj > 0 || di == 0 && dj == 0 && dk >= 0) continue;
                                int a = i + di, b = j + dj, c = k + dk;
                                // Neighbours outside the grid are skipped, so the border never
                                // acts as air; the padding supplies the air.
                                if (a < 0 || b < 0 || c < 0 || a >= nx || b >= ny || c >= nz) continue;
                                int along = Math.Abs(di) + Math.Abs(dj) + Math.Abs(dk);
                                float step = along == 2 ? edge : along == 1 ? axial : corner;
                                float v = d[at(a, b, c)] + step;
                                if (v < best) best = v;
                            }
                    d[p] = best;
                }
        for (int i = nx - 1; i >= 0; i--)
            for (int j = ny - 1; j >= 0; j--)
                for (int k = nz - 1; k >= 0; k--)
                {
                    long p = at(i, j, k);
                    if (d[p] == 0) continue;
                    float best = d[p];
                    for (int di = 0; di <= 1; di++)
                        for (int dj = -1; dj <= 1; dj++)
                            for (int dk = -1; dk <= 1; dk++)
                            {
                                if (di == 0 && dj < 0 || dj == 0 && di == 0 && dk <= 0) continue;
                                int a = i + di, b = j + dj, c = k + dk;
                                if (a < 0 || b < 0 || c < 0 || a >= nx || b >= ny || c >= nz) continue;
                                int along = Math.Abs(di) + Math.Abs(dj) + Math.Abs(dk);
                                float step = along == 2 ? edge : along == 1 ? axial : corner;
                                float v = d[at(a, b, c)] + step;
                                if (v < best) best = v;
                            }
                    d[p] = best;
                }
        return d;
    }

    // ------------------------------------------------------------------ cavity

    /// <summary>Drain spots at the cavity's lowest vertices, taken from the bottom up and kept at least
    /// six hole diameters (and 10 mm) apart in plan.</summary>
    private static List<double[]> DrainSpots(HollowResult res, Mesh inner, int count, double dia)
    {
        inner.BBox(out var lo, out var hi);
        var hits = new List<double[]>();
        for (int i = 0; i < inner.NV; i++)
            hits.Add(new[] { inner.V[3 * i], inner.V[3 * i + 1], inner.V[3 * i + 2] });
        hits.Sort((p, q) => p[2].CompareTo(q[2]));
        var spots = new List<double[]>();
        // A 4 mm hole needs 24 mm; below about 1.7 mm the 10 mm floor applies.
        double sep = Math.Max(6 * dia, 10);
        foreach (var p in hits)
        {
            if (spots.Count >= count) break;
            // This is greedy in height order, so a lower spot always wins over a higher one
            // nearby.
            if (spots.Any(q => (q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]) < sep * sep)) continue;
            spots.Add(p);
        }
        if (spots.Count < count)
            res.Warnings.Add($"only {spots.Count} of {count} drain holes fitted; the cavity may be too small or too narrow");
        return spots;
    }

    /// <summary>
    /// Closed cylinder: two rings of sides vertices plus two cap centres, 4·sides triangles; 24
    /// sides gives 50 vertices and 96 triangles. inward reverses every triangle.
    /// </summary>
    public static Mesh Cylinder(double cx, double cy, double z0, double z1, double r, int sides, bool inward = false)
    {
        var m = new Mesh();
        var bottomRing = new int[sides];
        var topRing = new int[sides];
        for (int s = 0; s < sides; s++)
        {
            double ang = 2 * Math.PI * s / sides;
            double x = cx + r * Math.Cos(ang), y = cy + r * Math.Sin(ang);
            bottomRing[s] = m.Vert(x, y, z0);
            topRing[s] = m.Vert(x, y, z1);
        }
        int bc = m.Vert(cx, cy, z0), tc = m.Vert(cx, cy, z1);
        for (int s = 0; s < sides; s++)
        {
            int n = (s + 1) % sides;
            if (inward) // a hole into the shell: normals toward the axis
            {
                m.Tri(bottomRing[s], topRing[s], topRing[n]);
                m.Tri(bottomRing[s], topRing[n], bottomRing[n]);
                m.Tri(bc, bottomRing[s], bottomRing[n]);
                m.Tri(tc, topRing[n], topRing[s]);
            }
            else
            {
                m.Tri(bottomRing[s], bottomRing[n], topRing[n]);
                m.Tri(bottomRing[s], topRing[n], topRing[s]);
                m.Tri(bc, bottomRing[n], bottomRing[s]);
                m.Tri(tc, topRing[s], topRing[n]);
            }
        }
        return m;
    }
}
