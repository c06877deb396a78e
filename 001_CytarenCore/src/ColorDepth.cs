/*
 * Splits a painted mesh into a base-coloured core and one solid per other paint colour, with paint
 * reaching a given depth below the surface. Split lays a padded voxel grid over the mesh and marks
 * cells near any triangle. For each marked cell it finds the nearest triangle with TriBvh and
 * reads that triangle's paint at the closest point. Each colour's cells then become a
 * marching-cubes surface that is intersected with the base and carved by the colours already
 * placed. The core is the base minus every placed colour, and every Solid made on the way is
 * disposed at the end.
 */
using System.Globalization;

namespace Cytaren.Core;

/// <summary>
/// One painted solid of a colour split: the paint state, its mesh and its volume.
/// </summary>
public sealed class ColorSolid
{
    /// <summary>
    /// Paint state of this solid; Split only produces states above zero that differ from its
    /// baseState.
    /// </summary>
    public int State;
    public Mesh Mesh = null!;
    /// <summary>
    /// Absolute mesh volume divided by 1000, so cubic millimetres become cubic centimetres.
    /// </summary>
    public double Cm3;
}

/// <summary>
/// Output of ColorDepth.Split; GridMm holds the cell size actually used, whether passed in or
/// defaulted.
/// </summary>
public sealed class ColorDepthResult
{
    public Mesh Core = null!;
    public double CoreCm3;
    public List<ColorSolid> Colors = [];
    public double GridMm;
    public List<string> Warnings = [];
}

public static class ColorDepth
{
    /// <summary>
    /// Core and per-filament painted solids for a mesh whose paint reaches
    /// <paramref name="depth"/> below the surface. Voxels near the surface take the colour of
    /// the nearest triangle's paint (<see cref="PaintGeo.ColorAt"/>); each colour's voxels are
    /// turned into a solid, intersected with the base and carved by every earlier colour's
    /// solid so filaments never overlap. The core is the base minus all colour solids.
    /// </summary>
    public static ColorDepthResult Split(Mesh m, int baseState, double depth, double gridMm = 0.0,
        Action<string>? log = null)
    {
        log ??= _ => { };
        var result = new ColorDepthResult();
        m.BBox(out double[] lo, out double[] hi);
        // Longest bounding-box side, used to keep the default grid from getting too fine.
        double size = Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));

        // Default grid: a third of the depth, but no finer than 1/500 of the longest side.
        double h = gridMm > 0 ? gridMm : Math.Max(depth / 3.0, size / 500.0);
        result.GridMm = h;
        // Three spare cells on every side keep the outside skin and the marching-cubes boundary
        // within the grid.
        const int pad = 3;
        // Example: a 30 mm extent at h = 0.5 gives ceil(60) + 6 = 66 cells.
        int nx = (int)Math.Ceiling((hi[0] - lo[0]) / h) + 2 * pad;
        int ny = (int)Math.Ceiling((hi[1] - lo[1]) / h) + 2 * pad;
        int nz = (int)Math.Ceiling((hi[2] - lo[2]) / h) + 2 * pad;
        long total = (long)nx * ny * nz;
        if (total > 150_000_000)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"a {h:F2} mm grid would need {total:N0} cells (at most 150,000,000); use a coarser grid"));
        }

        // Grid origin moved back by the padding, so cell i has its centre at org + (i + 0.5)·h.
        var org = new[] { lo[0] - pad * h, lo[1] - pad * h, lo[2] - pad * h };
        log(string.Create(CultureInfo.InvariantCulture, $"color depth: grid {nx} x {ny} x {nz} at {h:F3} mm"));
        var inside = Hollow.Voxelize(m, org, h, nx, ny, nz, _ => { });
        // Depth plus one and a half cells, so the skin cells just outside the surface also fall
        // within the search radius; depth 1 with h 0.5 gives 1.75.
        double reach = depth + 1.5 * h;
        var region = new bool[total];
        // Cheap superset of the shell: marks every cell whose centre may lie within reach of a
        // triangle's box; the −0.5 turns coordinates into centre-based indices.
        for (int t = 0; t < m.NT; t++)
        {
            double bxMn = double.MaxValue, byMn = double.MaxValue, bzMn = double.MaxValue;
            double bxMx = double.MinValue, byMx = double.MinValue, bzMx = double.MinValue;
            for (int k = 0; k < 3; k++)
            {
                int v = 3 * m.T[3 * t + k];
                bxMn = Math.Min(bxMn, m.V[v]);
                bxMx = Math.Max(bxMx, m.V[v]);
                byMn = Math.Min(byMn, m.V[v + 1]);
                byMx = Math.Max(byMx, m.V[v + 1]);
                bzMn = Math.Min(bzMn, m.V[v + 2]);
                bzMx = Math.Max(bzMx, m.V[v + 2]);
            }
            int x0 = Math.Max(0, (int)Math.Floor((bxMn - reach - org[0]) / h - 0.5));
            int x1 = Math.Min(nx - 1, (int)Math.Ceiling((bxMx + reach - org[0]) / h - 0.5));
            int y0 = Math.Max(0, (int)Math.Floor((byMn - reach - org[1]) / h - 0.5));
            int y1 = Math.Min(ny - 1, (int)Math.Ceiling((byMx + reach - org[1]) / h - 0.5));
            int z0 = Math.Max(0, (int)Math.Floor((bzMn - reach - org[2]) / h - 0.5));
            int z1 = Math.Min(nz - 1, (int)Math.Ceiling((bzMx + reach - org[2]) / h - 0.5));
            for (int ix = x0; ix <= x1; ix++)
            {
                for (int iy = y0; iy <= y1; iy++)
                {
                    for (int iz = z0; iz <= z1; iz++)
                    {
                        region[((long)ix * ny + iy) * nz + iz] = true;
                    }
                }
            }
        }

        // Each surface-shell voxel's filament: nearest triangle within the reach, then its
        // tree's colour at the footpoint (voxels farther in are body, not paint).
        var idx = new List<long>();
        // Gathers the marked cells so the costly nearest-triangle work runs only on them.
        for (long vv = 0; vv < total; vv++)
        {
            if (region[vv])
            {
                idx.Add(vv);
            }
        }
        var bvh = new TriBvh(m);
        var trees = new PaintNode[m.NT];
        var code = new byte[total];
        var states = new int[idx.Count];
        Parallel.For(0, idx.Count, n =>
        {
            long vv = idx[n];
            // Decodes the flat index, laid out as (ix·ny + iy)·nz + iz.
            int i = (int)(vv / ((long)ny * nz)), j = (int)(vv / nz % ny), k = (int)(vv % nz);
            var p = new[] { org[0] + (i + 0.5) * h, org[1] + (j + 0.5) * h, org[2] + (k + 0.5) * h };
            var pt = new double[3];
            int tri = bvh.Nearest(p, reach, out double dist, pt);
            // Keeps inside cells up to depth below the surface and outside cells within 1.5 cells
            // of it; unkept cells leave states at 0.
            if (tri < 0 || (inside[vv] ? dist > depth : dist > 1.5 * h))
            {
                return;
            }
            // Triangles without a paint entry keep the base state.
            string? tree = tri < m.P.Count ? m.P[tri] : null;
            int state = baseState;
            if (tree != null)
            {
                var t = trees[tri] ??= PaintGeo.Parse(tree);
                PaintGeo.Bary(PaintRefs.Vtx(m, m.T[3 * tri]), PaintRefs.Vtx(m, m.T[3 * tri + 1]),
                    PaintRefs.Vtx(m, m.T[3 * tri + 2]), pt, out double fu, out double fv);
                // Projects the barycentric pair into the triangle: negatives become 0 and a sum
                // above 1 is rescaled, so 0.8, 0.4 become 0.667, 0.333.
                fu = Math.Max(0, fu); fv = Math.Max(0, fv);
                double sb = fu + fv;
                if (sb > 1)
                {
                    double inv = 1.0 / sb;
                    fu *= inv; fv *= inv;
                }
                int c = PaintGeo.ColorAt(t, fu, fv);
                if (c > 0)
                {
                    state = c;
                }
            }
            states[n] = state;
        });

        // Sorted, so colours are carved in ascending state order and a lower state keeps any
        // disputed cells.
        var present = new SortedSet<int>();
        for (int n = 0; n < idx.Count; n++)
        {
            if (states[n] > 0 && states[n] != baseState)
            {
                // State is clamped to fit one byte per cell.
                code[idx[n]] = (byte)Math.Min(255, states[n]);
                present.Add(states[n]);
            }
        }

        // Each colour's voxels are marched to a surface, intersected with the base, then
        // carved by every earlier colour's solid so colours never overlap.
        inside = null!; region = null!;
        Solid.ResetSources();
        // Every Solid created, intermediates included, is disposed in the finally block, even when
        // an operation throws.
        var keep = new List<Solid>();
        try
        {
            Solid baseSolid = Solid.FromMesh(m);
            keep.Add(baseSolid);
            // Half a cell added, so field samples sit at cell centres.
            var org2 = new[] { org[0] + h / 2, org[1] + h / 2, org[2] + h / 2 };
            var field = new float[total];
            var placed = new List<Solid>();
            foreach (int state in present)
            {
                for (long vv = 0; vv < total; vv++)
                {
                    // ±1 field with iso level 0 puts the surface halfway between a colour cell and
                    // its neighbours.
                    field[vv] = code[vv] == state ? 1f : -1f;
                }
                Mesh part = MarchingCubes.Extract(field, nx, ny, nz, org2, h, 0.0f);
                if (part.NT == 0)
                {
                    continue;
                }
                Solid ps = Solid.FromMesh(part);
                keep.Add(ps);
                // Intersection trims off the skin that lies outside the base.
                Solid raw = baseSolid.Intersect(ps);
                keep.Add(raw);
                Solid outer = raw;
                foreach (Solid placedOne in placed)
                {
                    outer = outer.Minus(placedOne);
                    keep.Add(outer);
                }
                Mesh om = outer.ToMesh();
                double cm3 = Math.Abs(om.Volume()) / 1000.0;
                // Colours wholly swallowed by earlier ones are dropped and do not carve later
                // ones.
                if (om.NT == 0 || cm3 <= 0)
                {
                    continue;
                }
                placed.Add(outer);
                result.Colors.Add(new ColorSolid { State = state, Mesh = om, Cm3 = cm3 });
                log(string.Create(CultureInfo.InvariantCulture, $"  filament {state}: {cm3:F2} cm3, {om.NT:N0} triangles"));
            }

            Solid core = baseSolid;
            foreach (Solid cs in placed)
            {
                core = core.Minus(cs);
                keep.Add(core);
            }
            result.Core = core.ToMesh();
        }
        finally
        {
            foreach (Solid s in keep)
            {
                s.Dispose();
            }
        }

        // Core is a Mesh taken before disposal, so its volume can be read here.
        result.CoreCm3 = Math.Abs(result.Core.Volume()) / 1000.0;
        log(string.Create(CultureInfo.InvariantCulture, $"  core (filament {baseState}): {result.CoreCm3:F2} cm3"));
        return result;
    }
}
