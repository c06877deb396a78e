// Dump a 3mf part's connected components and fit each link's plane via its smallest principal axis
// (covers standing-on-end links).
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using Cytaren.Core;

namespace Cytaren.Ops;

public static class Analyze
{
    /// <summary>
    /// Loads one object's mesh from a 3MF model entry, welds coincident vertices, and groups
    /// triangles into connected components. It then logs bounding-box statistics, plane normals for
    /// the first six components, neighbour spacing for the first five and z histograms. When
    /// dumpLink is non-negative it also logs ASCII plots, centerlines and linking numbers, and
    /// writes shaded renders of up to three components.
    /// </summary>
    public static void Run(string file, string entry, int objectId, int dumpLink, Action<string> log)
    {
        using var zin = ZipFile.OpenRead(file);
        // A missing entry throws here, before any parsing.
        var rk = zin.GetEntry(entry) ?? throw new Exception("no entry " + entry);
        var verts = new List<double>(); var tris = new List<int>();
        bool found = false;
        {
            using Stream s = rk.Open();
            var xs = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
            using var xr = XmlReader.Create(s, xs);
            while (xr.Read())
            {
                if (xr.NodeType != XmlNodeType.Element) continue;
                if (xr.Name == "object")
                {
                    int oid = int.Parse(xr.GetAttribute("id")!, CultureInfo.InvariantCulture);
                    // Every object element resets the flag, so vertices and triangles are
                    // collected only from the matching object's element up to the next object
                    // element.
                    found = oid == objectId;
                    if (found) log($"  object {oid} found");
                }
                else if (found && xr.Name == "vertex")
                {
                    // Vertices are stored flat, so vertex i occupies verts[i*3], verts[i*3+1] and
                    // verts[i*3+2]; invariant culture keeps '.' as the decimal separator.
                    verts.Add(double.Parse(xr.GetAttribute("x")!, CultureInfo.InvariantCulture));
                    verts.Add(double.Parse(xr.GetAttribute("y")!, CultureInfo.InvariantCulture));
                    verts.Add(double.Parse(xr.GetAttribute("z")!, CultureInfo.InvariantCulture));
                }
                else if (found && xr.Name == "triangle")
                {
                    // Triangle attributes index the vertex list in the order vertices were read,
                    // and canon and verts below are indexed directly by them.
                    tris.Add(int.Parse(xr.GetAttribute("v1")!, CultureInfo.InvariantCulture));
                    tris.Add(int.Parse(xr.GetAttribute("v2")!, CultureInfo.InvariantCulture));
                    tris.Add(int.Parse(xr.GetAttribute("v3")!, CultureInfo.InvariantCulture));
                }
            }
        }
        int nv = verts.Count / 3, nt = tris.Count / 3;
        log($"  {nv} vertices, {nt} triangles");
        // With no vertices there is nothing to group, so the method stops after logging the
        // counts.
        if (nv == 0) return;

        // shared vertices welded (positions that coincide to 0.001 become one node)
        var key = new Dictionary<long, int>(nv);
        // canon[i] is the index of the first vertex whose rounded position equals vertex i's, so
        // duplicates at a seam share one union-find node.
        var canon = new int[nv];
        for (int i = 0; i < nv; i++)
        {
            long k = Key(verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2]);
            if (key.TryGetValue(k, out int c)) canon[i] = c;
            else { key[k] = i; canon[i] = i; }
        }
        // Union-find over canonical indices: each triangle joins its three corners, so any two
        // triangles sharing a welded vertex end up under the same root.
        var uf = new int[nv];
        for (int i = 0; i < nv; i++) uf[i] = i;
        for (int i = 0; i < tris.Count; i += 3)
        {
            int a = canon[tris[i]], b = canon[tris[i + 1]], c = canon[tris[i + 2]];
            Union(uf, a, b); Union(uf, b, c);
        }

        // Per-root bounding box and vertex count; n counts every raw vertex, including duplicates
        // that were welded together.
        var g = new Dictionary<int, (double mnx, double mny, double mnz, double mxx, double mxy, double mxz, int n)>();
        for (int i = 0; i < nv; i++)
        {
            int r = Find(uf, canon[i]);
            double x = verts[i * 3], y = verts[i * 3 + 1], z = verts[i * 3 + 2];
            if (!g.TryGetValue(r, out var p)) g[r] = (x, y, z, x, y, z, 1);
            else g[r] = (Math.Min(p.mnx, x), Math.Min(p.mny, y), Math.Min(p.mnz, z),
                         Math.Max(p.mxx, x), Math.Max(p.mxy, y), Math.Max(p.mxz, z), p.n + 1);
        }
        // Components with 8 or fewer vertices are dropped; the rest are sorted by lowest y, then
        // lowest x.
        var comps = g.Values.Where(gg => gg.n > 8).OrderBy(gg => gg.mny).ThenBy(gg => gg.mnx).ToList();
        log($"  {comps.Count} connected components (>8 verts)");
        double x0m = comps.Min(p => p.mnx), x1m = comps.Max(p => p.mxx);
        double y0m = comps.Min(p => p.mny), y1m = comps.Max(p => p.mxy);
        double z0m = comps.Min(p => p.mnz), z1m = comps.Max(p => p.mxz);
        log($"  overall {x1m - x0m:F1} x {y1m - y0m:F1} x {z1m - z0m:F1} mm   z {z0m:F2} .. {z1m:F2}");
        var sizes = comps.Select(p => (w: p.mxx - p.mnx, d: p.mxy - p.mny, h: p.mxz - p.mnz, lo: p.mnz, hi: p.mxz)).ToList();
        log($"  component sizes: w {sizes.Min(s => s.w):F1}..{sizes.Max(s => s.w):F1}  d {sizes.Min(s => s.d):F1}..{sizes.Max(s => s.d):F1}  h {sizes.Min(s => s.h):F1}..{sizes.Max(s => s.h):F1}");
        var take = comps.Take(14).ToList();
        log("  first 14 components (sorted by y then x):");
        foreach (var c in take)
            log($"    at ({c.mnx,8:F2},{c.mny,8:F2},{c.mnz,6:F2})  size {c.mxx - c.mnx,6:F2} x {c.mxy - c.mny,6:F2} x {c.mxz - c.mnz,6:F2}");

        // components with their root keys, in the same order as comps
        var ranked = g.Where(gg => gg.Value.n > 8).OrderBy(gg => gg.Value.mny).ThenBy(gg => gg.Value.mnx);
        var keep = ranked.Take(6).ToList();
        // normal of each component: eigenvector of the smallest eigenvalue
        var groups = new Dictionary<int, List<double[]>>();
        for (int i = 0; i < nv; i++)
        {
            int r = Find(uf, canon[i]);
            // Dictionary keys are already roots, so Find on them returns the key itself; this
            // matches vertices of the six kept components.
            if (keep.Any(gg => Find(uf, gg.Key) == r))
            {
                if (!groups.TryGetValue(r, out var arr)) groups[r] = arr = new();
                arr.Add(new[] { verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2] });
            }
        }
        log("  link plane normals (smallest principal axis):");
        foreach (var kv in groups)
        {
            var arr = kv.Value;
            double cx = arr.Average(v => v[0]), cy = arr.Average(v => v[1]), cz = arr.Average(v => v[2]);
            // covariance
            var C = new double[3, 3];
            foreach (var v in arr)
            {
                double dx = v[0] - cx, dy = v[1] - cy, dz = v[2] - cz;
                double[] d = { dx, dy, dz };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) C[i, j] += d[i] * d[j];
            }
            // brute-force smallest eigenvector by scanning a sphere grid
            double best = double.MaxValue;
            double[] bn = null!;
            // q = nᵀCn is smallest along the eigenvector of the smallest eigenvalue, found here by
            // scanning theta 0..90° in 1° steps and phi in 3° steps. Only the upper hemisphere is
            // needed because n and -n give the same q, and the result is only as precise as that
            // grid.
            for (int a = 0; a <= 90; a++) for (int b = 0; b < 360; b += 3)
            {
                double th = a * Math.PI / 180, ph = b * Math.PI / 180;
                double[] n = { Math.Sin(th) * Math.Cos(ph), Math.Sin(th) * Math.Sin(ph), Math.Cos(th) };
                double q = 0;
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) q += n[i] * C[i, j] * n[j];
                if (q < best) { best = q; bn = n; }
            }
            // Angle between the normal and the Z axis: a normal of (0,0,1) gives 0°, a horizontal
            // normal gives 90° for a link standing on end.
            double tilt = Math.Acos(Math.Abs(bn[2])) * 180 / Math.PI;
            log($"    center ({cx,7:F2},{cy,7:F2},{cz,6:F2})  normal ({bn[0],6:F3},{bn[1],6:F3},{bn[2],6:F3})  tilt from Z {tilt,5:F1} deg");
        }
        // optional: dump one link's vertices as an ASCII top + side view
        if (dumpLink >= 0 && dumpLink < comps.Count)
        {
            // dumpLink indexes the same y-then-x ordering as comps; the earlier bound check keeps
            // Skip/First from running past the end.
            var c = ranked.Skip(dumpLink).First();
            int r = Find(uf, c.Key);
            var pts = new List<double[]>();
            for (int i = 0; i < nv; i++) if (Find(uf, canon[i]) == r) pts.Add(new[] { verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2] });
            double a0 = pts.Min(v => v[0]), a1 = pts.Max(v => v[0]), b0 = pts.Min(v => v[1]), b1 = pts.Max(v => v[1]);
            double z0 = pts.Min(v => v[2]), z1 = pts.Max(v => v[2]);
            log($"  link #{dumpLink}: {pts.Count} verts, {a1 - a0:F2} x {b1 - b0:F2} x {z1 - z0:F2} mm");
            // Both views share the x range, so columns line up between the top and side plots.
            Plot(pts, 0, 1, a0, a1, b0, b1, 74, 22, "top view  (x across, y down)", log);
            Plot(pts, 0, 2, a0, a1, z0, z1, 74, 14, "side view (x across, z down = up on the print)", log);
        }
        // pitch check: neighbouring links ordered by x, report their spacing and closest vertices
        {
            // The first five ranked components are re-sorted by their smallest vertex x, and each
            // adjacent pair is compared.
            var links = ranked.Take(5).ToList();
            var cloud = new Dictionary<int, List<double[]>>();
            foreach (var c in links)
            {
                cloud[Find(uf, c.Key)] = new();
            }
            for (int i = 0; i < nv; i++)
            {
                int r = Find(uf, canon[i]);
                if (cloud.TryGetValue(r, out var lst)) lst.Add(new[] { verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2] });
            }
            var ks = cloud.Keys.OrderBy(k => cloud[k].Min(v => v[0])).ToList();
            for (int t = 0; t + 1 < ks.Count; t++)
            {
                var a = cloud[ks[t]]; var b = cloud[ks[t + 1]];
                double best = double.MaxValue;
                // Brute force over all vertex pairs, comparing squared distances; the square root
                // is taken once for the log.
                foreach (var va in a) foreach (var vb in b)
                {
                    double dx = va[0] - vb[0], dy = va[1] - vb[1], dz = va[2] - vb[2];
                    double d2 = dx * dx + dy * dy + dz * dz;
                    if (d2 < best) best = d2;
                }
                double cxa = a.Average(v => v[0]), cxb = b.Average(v => v[0]);
                // Pitch is the difference of the two components' mean vertex x.
                log($"    neighbors at x {cxa:F1} and {cxb:F1}: pitch {Math.Abs(cxb - cxa):F2} mm, closest vertices {Math.Sqrt(best):F3} mm apart");
            }
        }
        // dump up to three links from dumpLink on as their own meshes and write check renders
        if (dumpLink >= 0)
        {
            // Roots of up to three consecutive components starting at dumpLink; fewer remain when
            // dumpLink is near the end.
            var chosen = ranked.Skip(dumpLink).Take(3).Select(gg => Find(uf, gg.Key)).ToHashSet();
            var pieces = new List<PieceRender.Piece>();
            var cols = new[] { Color.FromArgb(255, 60, 110, 200), Color.FromArgb(255, 210, 90, 60), Color.FromArgb(255, 120, 190, 90) };
            var meshes = new Dictionary<int, Mesh>();
            var remap = new Dictionary<int, Dictionary<int, int>>();
            foreach (int rr in chosen)
            { meshes[rr] = new(); remap[rr] = new(); }
            // gather triangles whose first vertex belongs to a chosen component
            for (int t = 0; t < tris.Count; t += 3)
            {
                int ra = Find(uf, canon[tris[t]]);
                if (!meshes.ContainsKey(ra)) continue;
                var m = meshes[ra]; var rem = remap[ra];
                int[] ids = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    int vi = tris[t + k];
                    // rem maps an original vertex index to its index in the component mesh, so
                    // each vertex is added once and later triangles reuse the index Vert returned.
                    if (!rem.TryGetValue(vi, out int ix))
                    {
                        rem[vi] = ix = m.Vert(verts[vi * 3], verts[vi * 3 + 1], verts[vi * 3 + 2]);
                    }
                    ids[k] = ix;
                }
                m.Tri(ids[0], ids[1], ids[2]);
            }
            int ci = 0;
            // Colours cycle through the three entries in the dictionary's key order.
            foreach (var rr in meshes.Keys)
            {
                pieces.Add(new PieceRender.Piece { M = meshes[rr], C = cols[ci % 3] });
                ci++;
            }
            foreach (var kv in meshes) log("    component mesh: " + kv.Value.Check());
            // each link's centerline: average the vertices per angular sector around the link's center
            var lines = new List<List<double[]>>();
            foreach (var kv in meshes)
            {
                var m = kv.Value;
                double cxm = 0, cym = 0;
                // Centroid in XY only, taken over the piece mesh's flat coordinate list V.
                for (int a = 0; a < m.V.Count; a += 3) { cxm += m.V[a]; cym += m.V[a + 1]; }
                cxm /= m.NV; cym /= m.NV;
                const int SECT = 72;
                var secZ = new double[SECT];
                var secX = new double[SECT];
                var secY = new double[SECT];
                var secN = new int[SECT];
                for (int a = 0; a < m.V.Count; a += 3)
                {
                    double dx = m.V[a] - cxm, dy = m.V[a + 1] - cym;
                    // atan2 in [-π, π] is shifted to [0, 2π] and scaled to 72 sectors of 5° each;
                    // for example, a vertex straight along +x from the center gives π/(2π)*72 =
                    // 36. An angle of exactly π would give 72, which the modulo folds into sector
                    // 0.
                    int s = (int)(Math.Floor((Math.Atan2(dy, dx) + Math.PI) / (2 * Math.PI) * SECT)) % SECT;
                    secX[s] += m.V[a]; secY[s] += m.V[a + 1]; secZ[s] += m.V[a + 2]; secN[s]++;
                }
                var line = new List<double[]>();
                for (int s = 0; s < SECT; s++)
                    if (secN[s] > 0) line.Add(new[] { secX[s] / secN[s], secY[s] / secN[s], secZ[s] / secN[s] });
                lines.Add(line);
                // Undulation is the z range of the sector-averaged centerline.
                log($"    link centerline z: min {line.Min(v => v[2]):F2} max {line.Max(v => v[2]):F2} (undulation {line.Max(v => v[2]) - line.Min(v => v[2]):F2} mm)");
            }
            // Linking numbers are logged only for consecutive centerlines in the meshes'
            // enumeration order.
            for (int i = 0; i + 1 < lines.Count; i++)
                log($"    reference links {i}-{i + 1}: linking number {Chain.LinkingNumber(lines[i], lines[i + 1]):F3}");
            // Renders go to an analyze folder under the workspace cache; CreateDirectory does
            // nothing if it already exists.
            string outDir = Path.Combine(Workspace.CacheFolder, "analyze");
            Directory.CreateDirectory(outDir);
            PieceRender.Shaded(pieces, Path.Combine(outDir, "ref_links_iso.png"), 1000, 640, 0, 32, Color.FromArgb(255, 26, 28, 32));
            PieceRender.Shaded(pieces, Path.Combine(outDir, "ref_links_top.png"), 1000, 500, 0, 88, Color.FromArgb(255, 26, 28, 32));
            PieceRender.Shaded(pieces, Path.Combine(outDir, "ref_links_end.png"), 1000, 500, 90, 8, Color.FromArgb(255, 26, 28, 32));
            log($"    rendered ref_links_iso.png / _top.png / _end.png");
        }

        // z histogram
        var zs = comps.Select(p => Math.Round(p.mnz, 1)).ToList();
        // Components are bucketed by lowest z rounded to 0.1, then each bucket is printed with its
        // count.
        log("  z0 histogram: " + string.Join("  ", zs.GroupBy(z => z).OrderBy(g => g.Key).Select(g => $"{g.Key:F1}mm x{g.Count()}")));
        var zs2 = comps.Select(p => Math.Round(p.mxz, 1)).ToList();
        log("  z1 histogram: " + string.Join("  ", zs2.GroupBy(z => z).OrderBy(g => g.Key).Select(g => $"{g.Key:F1}mm x{g.Count()}")));
    }

    /// <summary>
    /// Projects points onto axes ax and ay of a W×H character grid, marking hit cells '#'. Rows are
    /// flipped so larger ay values print at the top. A point at the maximum maps to index W-1 or
    /// H-1, and the 1e-9 floor avoids dividing by zero when a span is flat.
    /// </summary>
    static void Plot(List<double[]> p, int ax, int ay, double x0, double x1, double y0, double y1, int W, int H, string title, Action<string> log)
    {
        var g = new char[H][];
        for (int y = 0; y < H; y++) { g[y] = new char[W]; for (int x = 0; x < W; x++) g[y][x] = '.'; }
        foreach (var v in p)
        {
            int cx = (int)((v[ax] - x0) / Math.Max(1e-9, x1 - x0) * (W - 1));
            int cy = (int)((v[ay] - y0) / Math.Max(1e-9, y1 - y0) * (H - 1));
            if (cx >= 0 && cx < W && cy >= 0 && cy < H) g[H - 1 - cy][cx] = '#';
        }
        log("  " + title);
        for (int y = 0; y < H; y++) log("    " + new string(g[y]));
    }

    /// <summary>
    /// Each coordinate is rounded to thousandths and offset by 2,000,000 so values from -2000 to
    /// below about 2000 become non-negative. The three are then packed in base 4000037, which keeps
    /// keys distinct for coordinates in that range. Positions within rounding of the same 0.001
    /// grid point share a key.
    /// </summary>
    static long Key(double x, double y, double z) =>
        ((((long)Math.Round(x * 1000) + 2000000) * 4000037 + (long)Math.Round(y * 1000) + 2000000) * 4000037 + (long)Math.Round(z * 1000) + 2000000);
    /// <summary>
    /// Path halving: each step points a node at its grandparent, shortening later lookups.
    /// </summary>
    static int Find(int[] uf, int i) { while (uf[i] != i) { uf[i] = uf[uf[i]]; i = uf[i]; } return i; }
    /// <summary>
    /// The first root is attached under the second, with no rank or size balancing.
    /// </summary>
    static void Union(int[] uf, int a, int b) { a = Find(uf, a); b = Find(uf, b); if (a != b) uf[a] = b; }
}
