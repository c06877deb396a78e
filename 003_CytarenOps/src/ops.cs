using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cytaren.Core;
using Cytaren.Formats;
using Clipper2Lib;

namespace Cytaren.Ops;
using static System.Globalization.CultureInfo;

/// Splits pieces into bodies that can each be printed standing on the plate: a piece whose printed shells leave a height gap
/// between them becomes one piece per height band. Shell heights are taken along the piece's orientation, from the meshes.
public static class PieceBodies
{
    static readonly CultureInfo IC = InvariantCulture;

    /// Two height intervals nearer than this, in mm, are merged into one band.
    public const double MinGapMm = 0.05;

    ///<summary>Splits each piece by the height bands of its printed shells. A piece with nothing thick enough to print is left out;
    ///each band beyond the one with the most printed volume becomes a piece of its own, added to the returned list.</summary>
    public static List<Piece> Separate(List<Piece> pieces, Action<string> log)
    {
        var kept = new List<Piece>();
        foreach (var pc in pieces)
        {
            var confident = pc.Parts.Where(p => p.Printed).SelectMany(p => Shells(p.M, pc.Rot)).ToList();
            // MinGapMm is in mm but heights are in mesh units, so it is divided by S. With S = 0.1
            // the gap is 0.5 units.
            var bands = HeightBands(confident.Where(h => !IsSpeck(h, pc.S)), MinGapMm / pc.S);

            // Specks that reach no band are grouped by height; a group that together is not a speck becomes a band of its own.
            var notCrossed = confident.Where(h => IsSpeck(h, pc.S) && !bands.Any(b => Reaches(h, b))).ToList();
            foreach (var band in HeightBands(notCrossed, MinGapMm / pc.S))
            {
                var fold = notCrossed.Where(h => Reaches(h, band)).ToList();
                if (!IsSpeck(new[] { band[0], band[1],
                                     fold.Sum(h => Math.Abs(h[2])),
                                     fold.Sum(h => h[3]) }, pc.S))
                    bands.Add(band);
            }
            // Speck bands are appended after the others, so this sort is needed. The gap lookup in
            // the log assumes neighbouring indices are neighbouring heights.
            bands = bands.OrderBy(b => b[0]).ToList();

            if (bands.Count == 0)
            {
                log?.Invoke(string.Format(IC, "  {0}: left out, {1:F1} mm3 and too thin to print", pc.Name, Mm3(confident.Sum(h => Math.Abs(h[2])), pc.S)));
                continue;
            }

            kept.Add(pc);
            // When there is one band and every printed shell reaches it, nothing is split or
            // dropped and the piece stays as it was.
            if (bands.Count == 1 && confident.All(h => Reaches(h, bands[0])))
                continue;
            var byTop = bands.Select(b => new List<OutPart>()).ToArray();
            double dropped = 0;
            foreach (var part in pc.Parts)
            {
                if (!part.Printed)
                {
                    var shells = Shells(part.M, pc.Rot);          // parts that are not printed go, whole, to every band one of their shells reaches
                    for (int b = 0; b < bands.Count; b++)
                        if (shells.Any(h => Reaches(h, bands[b])))
                            byTop[b].Add(new OutPart { Src = part.Src, M = Copy(part.M) });
                }
                else
                {
                    var merge = bands.Select(b => new List<Mesh>()).ToArray();       // printed shells go to the band they reach; those that reach none are dropped
                    foreach (var sh in part.M.Shells())
                    {
                        var h = Shells(sh, pc.Rot)[0];
                        int b = bands.FindIndex(bb => Reaches(h, bb));
                        if (b >= 0) merge[b].Add(sh); else dropped += Math.Abs(h[2]);
                    }
                    for (int b = 0; b < bands.Count; b++) if (merge[b].Count > 0)
                        byTop[b].Add(new OutPart { Src = part.Src, M = Mesh.Merge(merge[b]) });
                }
            }
            if (dropped > 0) log?.Invoke(string.Format(IC, "  {0}: {1:F1} mm3 too thin to print, apart from the rest, left out", pc.Name, Mm3(dropped, pc.S)));

            // The band with the most printed volume keeps the piece; every other band becomes a new piece.
            var vol = byTop.Select(l => l.Where(p => p.Printed).Sum(p => Math.Abs(p.M.Volume()))).ToArray();
            // Array.IndexOf takes the first maximum, so on equal volumes the lowest band keeps the
            // piece.
            int main = Array.IndexOf(vol, vol.Max());
            double zb = bands[0][0];
            string slug = pc.Name;
            // From here on the original piece holds only the main band's parts.
            pc.Parts = byTop[main];
            pc.Separated = bands.Count > 1;

            // Numbering starts at 2 because the original piece counts as the first.
            int at = 2;
            for (int b = 0; b < bands.Count; b++) if (b != main)
                {
                    var extra = new Piece { Src = pc.Src, Plan = pc.Plan, Cell = pc.Cell, Group = pc.Group,
                                            S = pc.S, Rot = pc.Rot, OrientNote = pc.OrientNote, Separated = true,
                                            Name = slug + "_piece" + at++,
                                            Parts = byTop[b] };
                    kept.Add(extra);
                    // The reported gap is the one between band b and the main band's side. With
                    // bands [0,10], [12,20] and [25,30] and main 1, band 0 reports 10 to 12 and
                    // band 2 reports 20 to 25. Heights are shifted by zb and scaled by S; dividing
                    // by 1000 turns mm3 into cm3.
                    log?.Invoke(string.Format(IC, "  {0}: nothing to print between {1:F1} and {2:F1} mm above the plate, which Bambu Studio refuses: {3} ({4:F2} cm3) prints as a piece of its own",
                        slug, (bands[b > main ? b - 1 : b][1] - zb) * pc.S, (bands[b > main ? b : b + 1][0] - zb) * pc.S, extra.Name, Mm3(vol[b], pc.S) / 1000));
                }
        }
        return kept;
    }

    /// Whether the printed meshes, stood up along `rot`'s last row, hold a slice near their lowest point that is still solid
    /// after being shrunk by half a given width. Several heights and widths are tried, from 1 mm up down to 0.1 mm.
    public static bool CanStart(List<Mesh> printed, double[] rot, double S)
    {
        // A null rot means heights are taken along z.
        var up = rot == null ? new[] { 0, 0, 1.0 } : new[] { rot[6], rot[7], rot[8] };
        double low = double.MaxValue;
        foreach (var m in printed)
            for (int t = 0; t < m.V.Count; t += 3)
                low = Math.Min(low, up[0] * m.V[t] + up[1] * m.V[t + 1] + up[2] * m.V[t + 2]);
        Func<double, double, bool> fits = (heightMm, widthMm) =>
        {
            var cap = new PathsD();
            // The polygons come as flat x,y pairs; scaling by S puts the offset width in mm.
            foreach (var m in printed) foreach (var pg in Cutter.Split(m, up, low + heightMm / S, false).Polys)
                    {
                        var path = new PathD(pg.Length / 2);
                        for (int i = 0; i < pg.Length; i += 2) path.Add(new PointD(pg[i] * S, pg[i + 1] * S));
                        cap.Add(path);
                    }
            // The parts are unioned first so that overlapping slices from several meshes count as
            // one region. Shrinking by half the width leaves something only where the region is at
            // least widthMm across.
            return Clip.Offset(Clip.Union(cap, null), -widthMm / 2).Count > 0;
        };

        // Taller slices are tried first. Only the 0.1 mm slice accepts a width as narrow as 0.28
        // mm.
        return fits(1.0, 0.6) || fits(0.7, 0.6) || fits(0.4, 0.6) || fits(0.2, 0.6) || fits(0.1, 0.28);
    }

    /// Every connected shell of the mesh, each as its lowest and highest height along `rot`'s last row, its signed volume
    /// and its surface area.
    static List<double[]> Shells(Mesh m, double[] rot)
    {
        int nv = m.NV;
        var par = new int[nv];
        for (int i = 0; i < nv; i++) par[i] = i;
        // This is union-find with path halving.
        Func<int, int> find = x => { while (par[x] != x) x = par[x] = par[par[x]]; return x; };
        for (int t = 0; t < m.T.Count; t += 3)
        {
            int a = find(m.T[t]), b = find(m.T[t + 1]), c = find(m.T[t + 2]);
            if (a != b) par[b] = a;
            // After par[b] = a, c's old root may have been b, so c is found again before the
            // second union.
            c = find(c); a = find(a);
            if (a != c) par[c] = a;
        }

        // Only vertices used by a triangle show up. Each entry is [lowest, highest, signed volume,
        // area], and the sign depends on winding, so callers take Math.Abs.
        var sum = new Dictionary<int, double[]>();
        var v = m.V;
        for (int t = 0; t < m.T.Count; t += 3)
        {
            int key = find(m.T[t]);
            if (!sum.TryGetValue(key, out var s)) sum[key] = s = new[] { double.MaxValue, double.MinValue, 0.0, 0.0 };
            int p = 3 * m.T[t], q = 3 * m.T[t + 1], w = 3 * m.T[t + 2];
            for (int k = 0; k < 3; k++)
            {
                int o = k == 1 ? q : k == 0 ? p : w;
                double h1 = rot == null ? v[o + 2] : rot[6] * v[o] + rot[7] * v[o + 1] + rot[8] * v[o + 2];
                s[0] = Math.Min(s[0], h1);
                s[1] = Math.Max(s[1], h1);
            }
            // Signed volume of the tetrahedron against the origin, and the triangle's area.
            double ax = v[q] - v[p], ay = v[q + 1] - v[p + 1], az = v[q + 2] - v[p + 2];
            double bx = v[w] - v[p], by = v[w + 1] - v[p + 1], bz = v[w + 2] - v[p + 2];
            double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
            s[2] += (v[p] * nx + v[p + 1] * ny + v[p + 2] * nz) / 6;
            s[3] += Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
        }
        return sum.Values.ToList();
    }

    /// A shell under 0.5 mm3, or whose volume is small against its surface area, is too thin to print on its own.
    static bool IsSpeck(double[] shell, double S)
    {
        double volume = Mm3(Math.Abs(shell[2]), S), area = shell[3] * S * S;
        // For a thin slab of thickness t, the area is about twice the footprint and the volume is
        // t times it, so 2V/A is about t. The test therefore flags walls thinner than about 0.11
        // mm, as well as anything under 0.5 mm3.
        return volume < 0.5 || 2 * volume < 0.11 * area;
    }

    static double Mm3(double volume, double S) => volume * S * S * S;

    /// <summary>
    /// The intervals are closed, so touching at one height counts as reaching.
    /// </summary>
    static bool Reaches(double[] range, double[] band) => range[0] <= band[1] && range[1] >= band[0];

    /// Merges height intervals that overlap or sit nearer to one another than `gap`.
    public static List<double[]> HeightBands(IEnumerable<double[]> ranges, double gap)
    {
        var merged = new List<double[]>();
        // An interval starts a new band only when it begins more than gap above the current end.
        // With a gap of 0.05, [0,1] and [1.03,2] merge into [0,2]. Empty input gives an empty
        // list, and the input arrays are never modified.
        foreach (var r in ranges.OrderBy(x => x[0]))
            if (merged.Count == 0 || r[0] > merged[^1][1] + gap) merged.Add(new[] { r[0], r[1] });
            else merged[^1][1] = Math.Max(merged[^1][1], r[1]);
        return merged;
    }

    /// Whether, at the point `u`, `v` of cut `k`, the nearest cap face among the pieces of A's cell belongs to A,
    /// and the nearest among the pieces of B's cell belongs to B.
    public static bool OnBodies(double u, double v, Piece A, Piece B,
                                List<Piece> all, int k, PlaneFrame F)
        => NearestFace(all.Where(p => p.Cell == A.Cell), k, F, u, v) == A &&
           NearestFace(all.Where(p => p.Cell == B.Cell), k, F, u, v) == B;

    static Piece NearestFace(IEnumerable<Piece> bodies, int k, PlaneFrame F, double u, double v)
    {
        string tag = "CAP:" + k; Piece best = null; double bestD = double.MaxValue;
        foreach (var pc in bodies)
            foreach (var m in pc.PrintedMeshes)
                if (m.P.Count == m.NT) for (int t = 0; t < m.NT; t++) if (m.P[t] == tag)
                        {
                            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                            for (int c = 0; c < 3; c++)
                            {
                                var p = PaintRefs.Vtx(m, m.T[3 * t + c]); var pu = F.Pu(p); var pv = F.Pv(p);
                                minU = Math.Min(minU, pu); maxU = Math.Max(maxU, pu); minV = Math.Min(minV, pv); maxV = Math.Max(maxV, pv);
                            }
                            // d is the squared distance from (u,v) to the triangle's bounding box
                            // in the plane, and it is zero inside the box. Meshes whose paint list
                            // does not match the triangle count are skipped, and null is returned
                            // when no cap face is found.
                            double dU = Math.Max(0, Math.Max(minU - u, u - maxU)), dv = Math.Max(0, Math.Max(minV - v, v - maxV));
                            double d = dU * dU + dv * dv;
                            if (d < bestD) { bestD = d; best = pc; }
                        }
        return best;
    }

    static Mesh Copy(Mesh m)
    {
        var copy = new Mesh { Other = m.Other == null ? null : new(m.Other) };
        copy.V.AddRange(m.V); copy.T.AddRange(m.T); copy.P.AddRange(m.P);
        return copy;
    }
}

/// Measurements of one cut plane, with verdicts for display.
public class PlaneStats
{
    public double AreaMm2, PerimeterMm, SeamHiddenMm;
    public int Loops, PartsCrossed, JointRisk, TinyLoops;
    public bool SeamMeasured;      // whether there is anything to measure it against, which decides whether a zero there means anything
    public double SeamFraction => PerimeterMm > 0 ? SeamHiddenMm / PerimeterMm : 0.0;
    public double[] NegSizeMm = new double[3], PosSizeMm = new double[3];   // out to one side and the other of the cut, per axis, in mm
    public int GrazedParts;

    public List<KeyValuePair<string, string>> Verdicts
    {
        get
        {
            var v = new List<KeyValuePair<string, string>>();
            if (Loops == 0) v.Add(new("bad", "Misses the object"));
            if (JointRisk > 0) v.Add(new("bad", "Cuts through a moving joint" + (JointRisk > 1 ? " (" + JointRisk + ")" : "")));
            if (GrazedParts > 0) v.Add(new("warn", "Clips " + GrazedParts + " thin part" + (GrazedParts > 1 ? "s" : "")));
            if (TinyLoops > 0) v.Add(new("warn", TinyLoops + " tiny sliver" + (TinyLoops > 1 ? "s" : "")));
            if (SeamMeasured && Loops > 0)
            {
                double pct = SeamFraction * 100;
                // At 35 % or more the seam share is counted as good.
                v.Add(new(pct >= 35 ? "good" : "info", string.Format(InvariantCulture, "Seam on edges / color lines: {0:F0} %", pct)));
            }
            // Clean cut goes first, and the seam note does not block it.
            if (Loops > 0 && JointRisk == 0 && GrazedParts == 0 && TinyLoops == 0) v.Insert(0, new("good", "Clean cut"));
            return v;
        }
    }

    public string Text => string.Format(InvariantCulture,
        "cross-section {0:F0} mm² in {1} loop(s), {2} part(s) cut{3}{4}{5}. Sides: {6:F0}×{7:F0}×{8:F0} / {9:F0}×{10:F0}×{11:F0} mm",
        AreaMm2, Loops, PartsCrossed,
        JointRisk > 0 ? ", MOVING-JOINT RISK (" + JointRisk + ")" : "",
        (TinyLoops > 0 ? ", " + TinyLoops + " tiny sliver(s)" : "") + (GrazedParts > 0 ? ", CLIPS " + GrazedParts + " THIN PART(S)" : ""),
        SeamMeasured ? string.Format(InvariantCulture, ", seam on edges/color lines {0:F0} %", SeamFraction * 100) : "",
        NegSizeMm[0], NegSizeMm[1], NegSizeMm[2], PosSizeMm[0], PosSizeMm[1], PosSizeMm[2]);
}

/// Spatial hash of 3D segments, for counting how much of a cut travels along an edge or a paint facet.
public class SeamIndex
{
    readonly double cs;
    readonly Dictionary<long, List<double>> cells = new(LongMix.I);
    public int Points;
    SeamIndex(double cell) => cs = cell;

    /// <summary>
    /// Each index is offset by 2^20 into 21 bits. Cell indices outside about ±2^20 would overlap
    /// other keys.
    /// </summary>
    static long Key(int i, int j, int k)
        => ((long)(i + (1 << 20)) << 42) | ((long)(j + (1 << 20)) << 21) | (long)(k + (1 << 20));

    void Add(double x, double y, double z)
    {
        long key = Key((int)Math.Floor(x / cs), (int)Math.Floor(y / cs), (int)Math.Floor(z / cs));
        if (!cells.TryGetValue(key, out var l)) cells[key] = l = new List<double>();
        l.Add(x); l.Add(y); l.Add(z);
        Points++;
    }

    void AddSegment(double[] a, double[] b)
    {
        double len = Math.Sqrt(G3.Dist2(a, b));
        // Samples are at most 0.6 cells apart, so every point of the segment lies within 0.3 cells
        // of one. Beyond 4096 samples the spacing grows. With cs = 1.5, a 3-long segment gives n =
        // 4, which is 5 samples.
        int n = Math.Max(1, (int)Math.Min(4096, Math.Ceiling(len / (cs * 0.6))));
        for (int i = 0; i <= n; i++)
        {
            double f = (double)i / n;
            Add(a[0] + f * (b[0] - a[0]), a[1] + f * (b[1] - a[1]), a[2] + f * (b[2] - a[2]));
        }
    }

    public bool Near(double x, double y, double z)
    {
        int i0 = (int)Math.Floor(x / cs), j0 = (int)Math.Floor(y / cs), k0 = (int)Math.Floor(z / cs);
        double r2 = cs * cs;
        // Any stored point within cs of the query lies in the query's cell or a neighbouring one,
        // so 27 cells suffice.
        for (int di = -1; di <= 1; di++)
            for (int dj = -1; dj <= 1; dj++)
                for (int dk = -1; dk <= 1; dk++)
                    if (cells.TryGetValue(Key(i0 + di, j0 + dj, k0 + dk), out var l))
                        for (int t = 0; t < l.Count; t += 3)
                        {
                            double dx = l[t] - x, dy = l[t + 1] - y, dz = l[t + 2] - z;
                            if (dx * dx + dy * dy + dz * dz <= r2) return true;
                        }
        return false;
    }

    /// Seams: mesh edges where the face normals turn by more than 28° or the dominant colour changes,
    /// plus the colour boundaries inside painted triangles.
    public static SeamIndex Build(IEnumerable<Planner.ShellRef> shells, double S)
    {
        // The cell is 1.5 mm, expressed in mesh units.
        var seams = new SeamIndex(1.5 / S);
        double cos = Math.Cos(28.0 * Math.PI / 180);
        foreach (var sh in shells)
        {
            var m = sh.M;
            int nt = m.NT;
            var n = new double[nt * 3];
            var dom = new int[nt];
            for (int t = 0; t < nt; t++)
            {
                var v0 = PaintRefs.Vtx(m, m.T[3 * t]);
                var v1 = PaintRefs.Vtx(m, m.T[3 * t + 1]);
                var v2 = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                var nn = G3.Norm(G3.Cross(G3.Sub(v1, v0), G3.Sub(v2, v0)));
                n[3 * t] = nn[0]; n[3 * t + 1] = nn[1]; n[3 * t + 2] = nn[2];
                var col = m.P[t];
                // Caps, holes and '@' tokens share colour 0, so an edge between one of them and a
                // painted face counts as a colour change.
                dom[t] = col == null || col.StartsWith("CAP") || col == "HOLE" || col[0] == '@'
                    ? 0 : Paint.Dominant(col);
            }
            var adj = new Dictionary<long, int>(nt * 2, LongMix.I);
            for (int t = 0; t < nt; t++)
                for (int e = 0; e < 3; e++)
                {
                    int a = m.T[3 * t + e], b = m.T[3 * t + (e + 1) % 3];
                    // Sorting the pair lets both windings of an edge find the same key. Only the
                    // first triangle is stored, so further triangles on that edge compare against
                    // it.
                    long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    if (!adj.TryGetValue(key, out int u))
                    {
                        adj[key] = t;
                        continue;
                    }
                    var d = n[3 * t] * n[3 * u] + n[3 * t + 1] * n[3 * u + 1] + n[3 * t + 2] * n[3 * u + 2];
                    if (d < cos || dom[t] != dom[u])
                        seams.AddSegment(PaintRefs.Vtx(m, a), PaintRefs.Vtx(m, b));
                }
            for (int t = 0; t < nt; t++)
            {
                string tok = m.P[t];
                if (tok == null || tok.Length < 2 || tok.StartsWith("CAP") || tok == "HOLE" || tok[0] == '@') continue;
                PaintNode pn;
                try { pn = PaintGeo.Parse(tok); }
                catch { continue; }
                if (pn.Kids == null) continue;
                // Taking 2049 detects more than 2048 leaves without listing them all. Such
                // triangles are skipped.
                var ls = PaintGeo.Leaves(pn).Take(2049).ToList();
                if (ls.Count > 2048) continue;
                var va = PaintRefs.Vtx(m, m.T[3 * t]);
                var vb = PaintRefs.Vtx(m, m.T[3 * t + 1]);
                var vc = PaintRefs.Vtx(m, m.T[3 * t + 2]);
                foreach (var L in ls)
                {
                    var tri = new[] { L.A, L.B, L.C };
                    for (int e = 0; e < 3; e++)
                    {
                        var p = tri[e]; var q = tri[(e + 1) % 3];
                        double dx = q[0] - p[0], dy = q[1] - p[1];
                        if (Math.Sqrt(dx * dx + dy * dy) < 1e-9) continue;
                        // Parent-chart u-normal of segment pq, expressed in barycentric coords, at its midpoint.
                        double ux = -dy * 0.25, uy = dx * 0.25;
                        double mu = (p[0] + q[0]) / 2, mv = (p[1] + q[1]) / 2;
                        double L1 = mu + ux, l2 = mv + uy, r1 = mu - ux, r2 = mv - uy;
                        // When a probe falls outside the parent triangle, that leaf edge lies on
                        // the triangle's border, and the adjacency pass handles those edges
                        // instead.
                        if (L1 < 0 || l2 < 0 || L1 + l2 > 1 || r1 < 0 || r2 < 0 || r1 + r2 > 1) continue;
                        if (PaintGeo.ColorAt(pn, L1, l2) == PaintGeo.ColorAt(pn, r1, r2)) continue;
                        // Only the midpoint of each interior colour edge is added.
                        seams.Add(va[0] + mu * (vb[0] - va[0]) + mv * (vc[0] - va[0]),
                            va[1] + mu * (vb[1] - va[1]) + mv * (vc[1] - va[1]),
                            va[2] + mu * (vb[2] - va[2]) + mv * (vc[2] - va[2]));
                    }
                }
            }
        }
        return seams;
    }
}
