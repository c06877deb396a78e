using System.Globalization;
using Clipper2Lib;

namespace Cytaren.Core;

/// <summary>Finds the prism-shaped features of a mesh that was scaled unevenly -- pegs that
/// stand out of a flat face and holes sunk into one -- and puts them back at their real size.</summary>
/// <remarks>
/// A feature starts at a hole in a planar facet.  From its rim a band of side walls runs to one
/// side of the facet, up to caps parallel to it.  A *peg* rises on the side the facet's normal
/// points to; a *hole* sinks into the material.  A hole whose far end is a facet facing against
/// its own cap runs right through, and keeps its length along the axis when it is restored.
///
/// A feature is only restored if its axis lies along a direction the model was scaled in, and
/// only if the faces around it can be laid out again and no wall behind it grows too thin.
/// </remarks>
public static class RealSize
{
    // Facets that stand within about two degrees of a perpendicular to their cap are the wall.
    private const double WallSin = 0.035;
    // And the cap lies within about a degree of flat.
    private const double FlatCos = 0.99985;

    /// <summary>The round and hex prisms in the mesh, largest first.</summary>
    /// <param name="maxWidth">Largest width, mm, a feature may have to be a candidate.</param>
    /// <param name="minWidth">Smallest width, mm, a feature may have to be a candidate.</param>
    public static List<PrismFeature> Find(Mesh m, double maxWidth, double minWidth = 0) => Find(m, maxWidth, minWidth, false, null);

    /// <summary>As <see cref="Find(Mesh, double, double)"/>, with every shape if <paramref name="anyShape"/> is set,
    /// and widths measured after <paramref name="toReal"/> when it is given.</summary>
    public static List<PrismFeature> Find(Mesh m, double maxWidth, double minWidth, bool anyShape,
                                          double[]? toReal)
    {
        var found = new List<PrismFeature>();
        int nt = m.NT;
        if (nt == 0) return found;
        m.BBox(out var lo, out var hi);
        double diag = Math.Sqrt(G3.Dist2(lo, hi));
        // The tolerance is 1e-5 of the diagonal, 0.001 mm for a 100 mm model. The constant keeps
        // it above zero when the box has no size.
        double eps = 1e-5 * diag + 1e-7;

        var fn = new double[3 * nt];
        var degenerate = new bool[nt];
        for (int t = 0; t < nt; t++)
        {
            double[] A = PaintRefs.Vtx(m, m.T[3 * t]);
            double[] B = PaintRefs.Vtx(m, m.T[3 * t + 1]);
            double[] C = PaintRefs.Vtx(m, m.T[3 * t + 2]);
            double[] n = G3.Cross(G3.Sub(B, A), G3.Sub(C, A));
            double nl = Math.Sqrt(G3.Dot(n, n));
            // The cross product's length is twice the area, so the cut-off scales with diag
            // squared. For a 100 mm model, triangles under about 5e-9 mm² count as degenerate.
            if (nl < 1e-12 * diag * diag) degenerate[t] = true;
            else { fn[3 * t] = n[0] / nl; fn[3 * t + 1] = n[1] / nl; fn[3 * t + 2] = n[2] / nl; }
        }

        var ei = new EdgeIndex(m);

        // ---- planar facets: co-planar triangles joined across their edges ----
        var facet = new int[nt];
        for (int i = 0; i < nt; i++) facet[i] = -1;
        var facetN = new List<double[]>();                 // unit normal of each facet
        var facetTris = new List<List<int>>();
        for (int seed = 0; seed < nt; seed++)
        {
            if (facet[seed] >= 0 || degenerate[seed]) continue;
            int id = facetN.Count;
            double[] n = new[] { fn[3 * seed], fn[3 * seed + 1], fn[3 * seed + 2] };
            double d = G3.Dot(n, PaintRefs.Vtx(m, m.T[3 * seed]));
            var tris = new List<int>();
            var stack = new Stack<int>();
            stack.Push(seed); facet[seed] = id;
            while (stack.Count > 0)
            {
                int t = stack.Pop(); tris.Add(t);
                for (int k = 0; k < 3; k++)
                {
                    int p = ei.Partner(3 * t + k);
                    if (p < 0) continue;
                    int t2 = p / 3;
                    if (facet[t2] >= 0) continue;
                    bool flat = true;
                    for (int j = 0; j < 3 && flat; j++)
                        flat = Math.Abs(G3.Dot(n, PaintRefs.Vtx(m, m.T[3 * t2 + j])) - d) < eps;
                    if (!flat) continue;
                    // A degenerate triangle has no direction of its own and joins any facet it
                    // lies flat in; any other must face the facet's way.
                    if (!degenerate[t2] && fn[3 * t2] * n[0] + fn[3 * t2 + 1] * n[1] + fn[3 * t2 + 2] * n[2] < FlatCos)
                        continue;
                    facet[t2] = id; stack.Push(t2);
                }
            }
            facetN.Add(n); facetTris.Add(tris);
        }

        // ---- candidates: the holes in each facet, within the width bounds ----
        var cands = new List<(int facetA, List<int> loop, List<int> corners, double w, double rw)>();
        for (int fi = 0; fi < facetN.Count; fi++)
        {
            double[] facetNormal = facetN[fi];
            var corner = new Dictionary<int, (int tail, int corner)>();
            var cornerSet = new HashSet<int>();
            foreach (int t in facetTris[fi])
                for (int a = 0; a < 3; a++)
                {
                    int ci = 3 * t + a, p = ei.Partner(ci);
                    if (p >= 0 && facet[p / 3] == fi) continue;
                    int tail = m.T[ci], head = m.T[EdgeIndex.Next(ci)];
                    // Each boundary edge is stored under its tail vertex. A vertex that starts two
                    // boundary edges is a pinch, and any rim through it is dropped.
                    if (corner.ContainsKey(tail)) cornerSet.Add(tail); else corner[tail] = (head, ci);
                }
            // A rim counts only if it closes and passes no vertex twice.
            var seenTails = new HashSet<int>();
            foreach (int start in corner.Keys.ToList())
            {
                if (seenTails.Contains(start)) continue;
                var loop = new List<int>();
                var corners = new List<int>();
                int cur = start;
                bool closed = true;
                while (seenTails.Add(cur))
                {
                    if (cornerSet.Contains(cur)) closed = false;
                    loop.Add(cur);
                    corners.Add(corner[cur].corner);
                    if (!corner.ContainsKey(corner[cur].tail)) { closed = false; break; }
                    cur = corner[cur].tail;
                }
                // Rims that break off, pass a pinch, or have fewer than three points are dropped.
                if (!closed || cur != start || loop.Count < 3) continue;

                double[] n = new double[3];
                for (int i = 0; i < loop.Count; i++)
                {
                    double[] A = PaintRefs.Vtx(m, loop[i]), B = PaintRefs.Vtx(m, loop[(i + 1) % loop.Count]);
                    double[] x = G3.Cross(A, B);
                    n[0] += x[0]; n[1] += x[1]; n[2] += x[2];
                }
                // The summed cross products give twice the rim's vector area from any origin. An
                // outer boundary runs the same way as the facet's normal and a hole's rim runs
                // against it, so only holes pass.
                if (G3.Dot(n, facetNormal) >= 0) continue;                      // only rims running against the facet: its holes
                var pts = loop.Select(v => PaintRefs.Vtx(m, v)).ToList();
                // On long rims only every stride-th point is measured against the later ones.
                double w = 0;
                // Pairs are measured only from every stride-th point, which holds the outer loop to
                // about 400 rows. A 1000-point rim has stride 2 and 500 rows. The width is the
                // largest of the pairs measured.
                int stride = Math.Max(1, pts.Count / 400);
                for (int i = 0; i < pts.Count; i += stride)
                    for (int j = i + 1; j < pts.Count; j++)
                        w = Math.Max(w, G3.Dist2(pts[i], pts[j]));
                w = Math.Sqrt(w);
                double rw = w;
                if (toReal != null)
                {
                    var r = pts.Select(q => Apply(toReal, q)).ToList();
                    rw = 0;
                    for (int i = 0; i < r.Count; i += stride)
                        for (int j = i + 1; j < r.Count; j++)
                            rw = Math.Max(rw, G3.Dist2(r[i], r[j]));
                    rw = Math.Sqrt(rw);
                }
                // The bounds apply to the real width when toReal is given. w stays the printed
                // width, which orders the candidates and limits growth.
                if (rw > maxWidth || rw < minWidth) continue;
                cands.Add((fi, loop, corners, w, rw));
            }
        }
        var usedTri = new HashSet<int>();
        // Largest first: once a feature has taken triangles, no smaller one sharing any of them is
        // kept. Triangles are claimed before the shape filter, so a feature of another shape still
        // keeps smaller ones out of its triangles.
        foreach (var c in cands.OrderByDescending(c => c.w))
        {
            var f = Grow(m, ei, fn, degenerate, facet, facetN, facetTris, c.facetA, c.loop, c.corners, c.w, c.rw,
                         toReal);
            if (f == null || f.Triangles.Any(usedTri.Contains)) continue;
            foreach (int t in f.Triangles) usedTri.Add(t);
            if (anyShape || f.Shape.StartsWith("round", StringComparison.Ordinal)
                || f.Shape.StartsWith("hex", StringComparison.Ordinal)) found.Add(f);
        }
        return found;
    }

    private static PrismFeature? Grow(Mesh m, EdgeIndex ei, double[] fn, bool[] degenerate, int[] facet,
                                      List<double[]> facetN, List<List<int>> facetTris, int f,
                                      List<int> loop, List<int> corners, double width, double realWidth,
                                      double[]? toReal)
    {
        double[] n = facetN[f];
        var pts = loop.Select(v => PaintRefs.Vtx(m, v)).ToList();
        double[] center = Centroid(pts, n);
        var cornerSet = new HashSet<int>(corners);
        var tris = new HashSet<int>();
        var stack = new Stack<int>();
        int sign = 0;
        // Each triangle across a rim edge must lie wholly on one side of the cap's plane, and all
        // of them on the same side. That side makes the feature a peg (+1, along the normal) or a
        // hole (-1).
        foreach (int c in corners)
        {
            int p = ei.Partner(c);
            // The rim edge lies on an open boundary, with no triangle beyond it.
            if (p < 0) return null;
            int t = p / 3;
            for (int k = 0; k < 3; k++)
            {
                double d = G3.Dot(n, G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + k]), center));
                if (Math.Abs(d) > 1e-9 * (1 + width))
                {
                    int s = d < 0 ? -1 : 1;
                    if (sign == 0) sign = s;
                    else if (sign != s) return null;
                }
            }
            if (tris.Add(t)) stack.Push(t);
        }
        // Every neighbour lies in the plane, so nothing rises or sinks here.
        if (sign == 0) return null;

        bool through = false;
        var throughFacets = new HashSet<int>();
        // No vertex may be more than 0.75 of the rim's largest span from the axis. For a round of
        // width 10 that limit is 7.5, half again its radius, so growth stops before it spills onto
        // the model around it.
        double maxR = 0.75 * width + 1e-9;
        var faceSet = new HashSet<int> { f };
        while (stack.Count > 0)
        {
            int t = stack.Pop();
            double turn = degenerate[t] ? 0
                : fn[3 * t] * n[0] + fn[3 * t + 1] * n[1] + fn[3 * t + 2] * n[2];
            // A triangle turned from the wall by at least WallSin must be a cap. It has to face
            // the cap's way within FlatCos and belong to a facet other than the starting one. Its
            // whole facet is then taken in.
            if (!degenerate[t] && Math.Abs(turn) >= WallSin)
            {
                if (turn < FlatCos || facet[t] < 0 || facet[t] == f) return null;
                if (faceSet.Add(facet[t]))
                    foreach (int t2 in facetTris[facet[t]])
                        if (tris.Add(t2)) stack.Push(t2);
            }
            for (int k = 0; k < 3; k++)
            {
                double[] r = G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + k]), center);
                double h = G3.Dot(r, n);
                // No vertex may cross to the far side of the cap's plane.
                if (h * sign < -1e-6 * (1 + width)) return null;
                double[] rr = G3.Sub(r, G3.Mul(n, h));
                if (G3.Dot(rr, rr) > maxR * maxR) return null;
            }
            for (int k = 0; k < 3; k++)
            {
                int ci = 3 * t + k;
                int p = ei.Partner(ci);
                if (p < 0) return null;
                int t2 = p / 3;
                if (tris.Contains(t2)) continue;
                // The band may meet the starting facet only across the rim's own edges.
                if (facet[t2] == f) { if (!cornerSet.Contains(p)) return null; continue; }
                double turn2 = degenerate[t2] ? 0
                    : fn[3 * t2] * n[0] + fn[3 * t2 + 1] * n[1] + fn[3 * t2 + 2] * n[2];
                // A facet facing straight against the cap is the far end of a hole that runs
                // through: it is not grown into but kept as a face of its own.
                if (!degenerate[t2] && turn2 <= -FlatCos)
                {
                    if (sign > 0) return null; // a peg never meets one
                    through = true;
                    if (facet[t2] >= 0) throughFacets.Add(facet[t2]); else return null; // neither flat nor a band
                }
                else { tris.Add(t2); stack.Push(t2); }
            }
        }

        int[] arr = tris.ToArray();
        var vset = new HashSet<int>();
        foreach (int t in arr) for (int k = 0; k < 3; k++) vset.Add(m.T[3 * t + k]);
        double ph = 0;
        foreach (int v in vset) ph = Math.Max(ph, Math.Abs(G3.Dot(G3.Sub(PaintRefs.Vtx(m, v), center), n)));
        // The cap's normal is the prism's axis.
        double[] axis = new[] { n[0], n[1], n[2] };
        // The rim is scaled about the centre so that Describe names the real size.
        var rpts = toReal == null ? pts : pts.Select(q => G3.Add(center, Apply(toReal, G3.Sub(q, center)))).ToList();
        // Depth is the farthest vertex from the cap's plane. At real size it is stretched by the
        // length toReal gives the unit axis, but a through hole keeps its length along the axis.
        double depth = toReal == null || through
            ? ph : ph * Math.Sqrt(G3.Dot(Apply(toReal, n), Apply(toReal, n)));
        var pf = new PrismFeature
        {
            Peg = sign > 0,
            Through = through,
            Center = center,
            Axis = axis,
            Width = realWidth,
            Depth = depth,
            Shape = Describe(rpts, center, n),
            Vertices = vset.ToArray(),
            Triangles = arr
        };
        // Faces[0] is the cap facet, and any through facets follow it. Keep relays each of these
        // around the moved rims.
        pf.Faces.Add(facetTris[f].ToArray()); pf.FaceNormals.Add(n);
        foreach (int t in throughFacets) { pf.Faces.Add(facetTris[t].ToArray()); pf.FaceNormals.Add(facetN[t]); }
        return pf;
    }

    /// <summary>
    /// This is the area-weighted centroid of the rim in its plane, taken from its first point to
    /// keep the sums small. A rim with no area returns that first point. A square from (0,0) to
    /// (2,2) gives (1,1).
    /// </summary>
    private static double[] Centroid(List<double[]> pts, double[] n)
    {
        Basis(n, out var U, out var W);
        double sa = 0, ax = 0, ay = 0;
        double[] p0 = pts[0];
        for (int i = 0; i < pts.Count; i++)
        {
            double[] p = G3.Sub(pts[i], p0), q = G3.Sub(pts[(i + 1) % pts.Count], p0);
            double xp = G3.Dot(p, U), yp = G3.Dot(p, W), xq = G3.Dot(q, U), yq = G3.Dot(q, W);
            double cr = xp * yq - xq * yp;
            sa += cr; ax += (xp + xq) * cr; ay += (yp + yq) * cr;
        }
        if (Math.Abs(sa) < 1e-300) return p0;
        return G3.Add(p0, G3.Add(G3.Mul(U, ax / (3 * sa)), G3.Mul(W, ay / (3 * sa))));
    }

    private static void Basis(double[] n, out double[] U, out double[] W)
    {
        // The helper axis is chosen so it is never nearly parallel to n, where the projection
        // would be close to zero.
        double[] t = Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
        U = G3.Norm(G3.Sub(t, G3.Mul(n, G3.Dot(t, n))));
        W = G3.Cross(n, U);
    }

    /// <summary>A short name for the outline: round with its diameter, hex across its flats, or its
    /// two extents.</summary>
    private static string Describe(List<double[]> pts, double[] c, double[] n)
    {
        var r = pts.Select(p => { double[] d = G3.Sub(p, c); d = G3.Sub(d, G3.Mul(n, G3.Dot(d, n))); return Math.Sqrt(G3.Dot(d, d)); }).ToList();
        double m = r.Average(), dev = r.Max() - r.Min();
        int bends = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            // A corner that turns by more than 30 degrees counts as a bend.
            double[] a = G3.Norm(G3.Sub(pts[i], pts[(i + pts.Count - 1) % pts.Count]));
            double[] b = G3.Norm(G3.Sub(pts[(i + 1) % pts.Count], pts[i]));
            if (G3.Dot(a, b) < Math.Cos(Math.PI / 6)) bends++;
        }
        // Round needs at least 8 points, radii within 3% of their mean and no corner over 30
        // degrees. The name gives twice the mean radius.
        if (pts.Count >= 8 && dev < 0.03 * m && bends == 0) return string.Format(CultureInfo.InvariantCulture, "round {0:F2}", 2 * m);
        // Hex needs exactly six corners and even radii. A corner radius of 5 gives 2·5·cos 30° =
        // 8.66 across the flats.
        if (bends == 6 && dev < 0.03 * m) return string.Format(CultureInfo.InvariantCulture, "hex {0:F2}", 2 * m * Math.Cos(Math.PI / 6));
        Basis(n, out var U, out var W);
        double best = double.MaxValue, worst = 0;
        // Otherwise the outline takes the narrowest span over 90 directions two degrees apart,
        // with the span across it, and names the larger first.
        for (int i = 0; i < 90; i++)
        {
            double th = Math.PI * i / 90;
            double[] a = G3.Add(G3.Mul(U, Math.Cos(th)), G3.Mul(W, Math.Sin(th)));
            double[] b = G3.Cross(n, a);
            double p0 = double.MaxValue, p1 = double.MinValue, q0 = double.MaxValue, q1 = double.MinValue;
            foreach (double[] p in pts)
            {
                double pr = G3.Dot(p, a), qr = G3.Dot(p, b);
                p0 = Math.Min(p0, pr); p1 = Math.Max(p1, pr);
                q0 = Math.Min(q0, qr); q1 = Math.Max(q1, qr);
            }
            if (p1 - p0 < best) { best = p1 - p0; worst = q1 - q0; }
        }
        return string.Format(CultureInfo.InvariantCulture, "{0:F2} x {1:F2}", Math.Max(best, worst), Math.Min(best, worst));
    }

    /// <summary>
    /// Puts as many of the features back at their real size as the geometry allows; the rest are
    /// listed with the reason they were left.
    /// </summary>
    public static KeepResult Keep(Mesh m, IList<PrismFeature> features, double[] A, double minWall)
    {
        var kr = new KeepResult();
        var cand = new List<PrismFeature>();
        foreach (PrismFeature f in features)
        {
            double[] q = f.Axis;
            // Off gives the sine of the angle between a vector and the unit axis. The first test
            // needs A's transpose to map the axis onto its own line: only then does scaling across
            // the axis keep a through hole's points in planes across it. A feature that is not a
            // through hole is scaled along its axis as well, so A itself must also map the axis
            // onto its own line.
            if (Off(new[] { A[0] * q[0] + A[3] * q[1] + A[6] * q[2], A[1] * q[0] + A[4] * q[1] + A[7] * q[2],
                          A[2] * q[0] + A[5] * q[1] + A[8] * q[2] }, q) > 1e-6
                || ((!f.Through) && Off(Apply(A, q), q) > 1e-6))
            {
                kr.Left.Add((f, "its axis is not along a direction the model was scaled in")); continue;
            }
            cand.Add(f);
        }

        var ei = new EdgeIndex(m);
        m.BBox(out var blo, out var bhi);
        double far = Math.Sqrt(G3.Dist2(blo, bhi)) + 1;
        TriBvh? before = null;
        // Each pass starts again from the printed vertices with the features still in play.
        // Features that fail are dropped and the rest are tried again, for at most eight passes.
        for (int guard = 0; guard < 8; guard++)
        {
            var V2 = m.V.ToArray();
            foreach (PrismFeature f in cand) Move(V2, f, A);
            var groups = new Dictionary<int, (int[] facet, double[] n, List<PrismFeature> fs)>();
            foreach (PrismFeature f in cand)
                for (int k = 0; k < f.Faces.Count; k++)
                {
                    // A facet shared by several features is grouped under its smallest triangle
                    // index. It is relaid once, with all their rims moved.
                    int key = f.Faces[k].Min();
                    if (!groups.ContainsKey(key)) groups[key] = (f.Faces[k], f.FaceNormals[k], new List<PrismFeature>());
                    groups[key].fs.Add(f);
                }

            var ripped = new List<(PrismFeature, string)>();
            var laid = new List<(int[] faceTris, List<int> tris)>();
            foreach (var gr in groups.Values)
            {
                var tris = Relay(m, ei, V2, gr.facet, gr.n, out var why);
                if (tris == null)
                {
                    foreach (PrismFeature f in gr.fs) ripped.Add((f, why!));
                    continue;
                }
                laid.Add((gr.facet, tris));
            }

            Mesh? m2 = null; int[]? src = null;
            if (ripped.Count == 0)
            {
                m2 = Assemble(m, V2, laid, out src);
                // Each feature is checked against the mesh as this pass leaves it: no wall
                // behind it may end up thinner than the minimum where it was thicker before.
                if (cand.Count > 0)
                {
                    // The printed mesh never changes, so its tree is built once for all passes.
                    before ??= new TriBvh(m, 6);
                    var after = new TriBvh(m2, 6);
                    foreach (PrismFeature f in cand)
                    {
                        string? why = Clearance(m, m2, f, before, after, minWall, far);
                        if (why != null) ripped.Add((f, why));
                    }
                }
            }

            if (ripped.Count == 0)
            {
                kr.Mesh = m2!; kr.Source = src!;
                kr.Faces = laid.Count;
                // Assemble writes the untouched triangles first and the relaid ones after them, so
                // this is the index where the relaid ones begin.
                kr.FirstRelaid = m2!.NT - laid.Sum(l => l.tris.Count / 3);
                kr.Kept.AddRange(cand); kr.Moved = cand.Sum(f => f.Vertices.Length);
                return kr;
            }
            // Every feature that failed is left at its printed size, with its first reason, and
            // the rest are tried again.
            foreach (var blocker in ripped.GroupBy(r => r.Item1))
            {
                kr.Left.Add((blocker.Key, blocker.First().Item2));
                cand.Remove(blocker.Key);
            }
        }
        kr.Left.AddRange(cand.Select(f => (f, "no room for it at its real size")));
        // Nothing was kept: the printed mesh is returned with each triangle as its own source, and
        // FirstRelaid equal to NT marks none relaid.
        kr.Mesh = m; kr.Source = Enumerable.Range(0, m.NT).ToArray(); kr.FirstRelaid = m.NT;
        return kr;
    }

    private static void Move(double[] V, PrismFeature f, double[] A)
    {
        double[] axis = f.Axis;
        foreach (int v in f.Vertices)
        {
            double[] d = { V[3 * v] - f.Center[0], V[3 * v + 1] - f.Center[1], V[3 * v + 2] - f.Center[2] };
            double[] p = f.Through
                // A through hole keeps its length along the axis and is scaled across it.
                ? G3.Add(G3.Mul(axis, G3.Dot(d, axis)), Apply(A, G3.Sub(d, G3.Mul(axis, G3.Dot(d, axis)))))
                : Apply(A, d);
            for (int k = 0; k < 3; k++) V[3 * v + k] = f.Center[k] + p[k];
        }
    }

    /// <summary>
    /// One face triangulated again around its moved rims.  Returns null, with the reason, when the
    /// rims do not close, run into each other, or the new triangles do not join the old boundary
    /// edge for edge.
    /// </summary>
    private static List<int>? Relay(Mesh m, EdgeIndex ei, double[] V, int[] faceTris, double[] n, out string? why)
    {
        why = null;
        var inF = new HashSet<int>(faceTris);
        var corner = new Dictionary<int, int>();
        foreach (int t in faceTris)
            for (int k = 0; k < 3; k++)
            {
                int ci = 3 * t + k, p = ei.Partner(ci);
                if (p >= 0 && inF.Contains(p / 3)) continue;
                int tail = m.T[ci], head = m.T[EdgeIndex.Next(ci)];
                // A vertex that starts two boundary edges leaves the loops no single way on.
                if (corner.ContainsKey(tail)) { why = "its face is too intricate to lay out again"; return null; }
                corner[tail] = head;
            }
        Basis(n, out var u, out var w);
        var loops = new List<List<int>>();
        var seen = new HashSet<int>();
        foreach (int start in corner.Keys)
        {
            if (seen.Contains(start)) continue;
            var lp = new List<int>();
            int cur = start;
            while (seen.Add(cur))
            {
                lp.Add(cur);
                if (!corner.TryGetValue(cur, out var nx)) { why = "its face is open"; return null; }
                cur = nx;
            }
            if (cur != start || lp.Count < 3) { why = "its face is too intricate to lay out again"; return null; }
            loops.Add(lp);
        }
        var P = new double[loops.Count][];
        var a = new double[loops.Count];
        var all = new PathsD();
        for (int l = 0; l < loops.Count; l++)
        {
            var s = new double[2 * loops[l].Count];
            var path = new PathD();
            for (int i = 0; i < loops[l].Count; i++)
            {
                int v = loops[l][i];
                // Since w = n × u, a loop running counter-clockwise as seen from the normal has
                // positive area. The outer boundary comes out positive and holes negative.
                s[2 * i] = V[3 * v] * u[0] + V[3 * v + 1] * u[1] + V[3 * v + 2] * u[2];
                s[2 * i + 1] = V[3 * v] * w[0] + V[3 * v + 1] * w[1] + V[3 * v + 2] * w[2];
                path.Add(new PointD(s[2 * i], s[2 * i + 1]));
            }
            P[l] = s; a[l] = Cutter.SignedArea(s);
            all.Add(path);
        }
        // The rims must not overlap: the area of their union has to match their signed sum.
        double targetTotal = 0;
        foreach (double x in a) targetTotal += x;
        // With the positive fill rule a spot inside two holes counts no more than one inside one
        // hole, so overlapping holes leave a gap. An outer area of 100 with holes of 4 and 4 that
        // overlap by 1 gives a union of 93 against a sum of 92. A hole reaching past the outer rim
        // pushes the union above the sum the same way.
        double got = Math.Abs(Clipper.Area(Clipper.Union(all, null, FillRule.Positive, 6)));
        double posTotal = a.Where(x => x > 0).Sum();
        // The sum must be positive, so the holes cannot outweigh the outer boundary. The tolerance
        // is relative to the positive area.
        if (targetTotal <= 0 || Math.Abs(got - targetTotal) > 1e-6 * posTotal + 1e-12)
        { why = "no room for it at its real size (it would run into another outline or off its face)"; return null; }
        int[] parent = Cutter.Nest(P, a, out var isIsland);
        var laid = new List<int>();
        for (int i = 0; i < loops.Count; i++)
        {
            // Only outer loops are triangulated, each together with the holes Nest places directly
            // inside it. holes tells Earcut where each hole's points start.
            if (!isIsland[i]) continue;
            var localT = new List<double>(P[i]);
            var ids = new List<int>(loops[i]);
            var holes = new List<int>();
            for (int jx = 0; jx < loops.Count; jx++)
                if (parent[jx] == i) { holes.Add(ids.Count); localT.AddRange(P[jx]); ids.AddRange(loops[jx]); }
            var tt = localT.ToArray();
            var idx = Earcut.Triangulate(tt, holes.ToArray());
            Earcut.RemoveSlivers(tt, idx, 1e-4);
            for (int j = 0; j < idx.Count; j += 3)
            {
                int p0 = idx[j], q0 = idx[j + 1], r0 = idx[j + 2];
                // Triangles that run clockwise in the plane are flipped, so every new triangle
                // faces along the normal.
                bool ccw = (tt[2 * q0] - tt[2 * p0]) * (tt[2 * r0 + 1] - tt[2 * p0 + 1])
                        - (tt[2 * r0] - tt[2 * p0]) * (tt[2 * q0 + 1] - tt[2 * p0 + 1]) >= 0;
                if (ccw) { laid.Add(ids[p0]); laid.Add(ids[q0]); laid.Add(ids[r0]); }
                else { laid.Add(ids[p0]); laid.Add(ids[r0]); laid.Add(ids[q0]); }   // flipped to face the same way
            }
        }
        // How often each directed edge of the new triangles occurs.
        var cnt = new Dictionary<long, int>();
        // The cast to uint keeps v's sign bit out of the upper half of the key.
        static long key(int u, int v) => ((long)u << 32) | (uint)v;
        for (int i = 0; i < laid.Count; i += 3)
            for (int t = 0; t < 3; t++)
            {
                long k = key(laid[i + t], laid[i + (t + 1) % 3]);
                cnt.TryGetValue(k, out int c); cnt[k] = c + 1;
            }
        // Every boundary edge of the old face must occur exactly once and never reversed; every
        // other edge once in each direction.
        bool ok = true;
        // Together these checks make the new triangles meet the rest of the mesh edge for edge,
        // with no gap or fold inside the face.
        foreach (var kv in corner)
        {
            if (!cnt.TryGetValue(key(kv.Key, kv.Value), out int c) || c != 1 || cnt.ContainsKey(key(kv.Value, kv.Key)))
            { ok = false; break; }
        }
        if (ok)
            foreach (var kv in cnt.ToList())
            {
                int from = (int)(kv.Key >> 32), to = (int)(kv.Key & 0xFFFFFFFF);
                if (!corner.TryGetValue(from, out int x) || x != to)
                    if (kv.Value != 1 || !cnt.TryGetValue(key(to, from), out int c) || c != 1) { ok = false; break; }
            }
        if (!ok) { why = "its face could not be laid out again round it"; return null; }
        return laid;
    }

    /// <summary>The mesh with the moved vertices and every relaid face in place of its old triangles.</summary>
    private static Mesh Assemble(Mesh m, double[] V, List<(int[] faceTris, List<int> tris)> laid, out int[] source)
    {
        var inF = new HashSet<int>();
        foreach (var l in laid) foreach (int t in l.faceTris) inF.Add(t);
        var o = new Mesh();
        o.V.AddRange(V);
        var src = new List<int>();
        for (int t = 0; t < m.NT; t++)
        {
            if (inF.Contains(t)) continue;
            o.T.Add(m.T[3 * t]); o.T.Add(m.T[3 * t + 1]); o.T.Add(m.T[3 * t + 2]);
            // The paint list may be shorter than the triangle list; a missing entry means no
            // paint.
            o.P.Add(t < m.P.Count ? m.P[t] : null);
            src.Add(t);
        }
        foreach (var l in laid)
        {
            var face = new Mesh();
            face.V.AddRange(m.V);
            foreach (int t in l.faceTris)
            {
                face.T.Add(m.T[3 * t]); face.T.Add(m.T[3 * t + 1]); face.T.Add(m.T[3 * t + 2]);
                face.P.Add(t < m.P.Count ? m.P[t] : null);
            }
            // Each new triangle takes its paint from the old face under it; a face that wore one
            // plain paint passes it on as it is.
            var keys = new HashSet<string?>();
            for (int q = 0; q < face.NT; q++) keys.Add(face.P[q]);
            string? enc = keys.Count == 1 ? keys.First() : null;
            // Paint is copied only when the face wore one paint with no Kids. Otherwise each new
            // triangle is painted afresh by sampling the old face.
            bool copyAll = keys.Count == 1 && (enc == null || PaintGeo.Parse(enc).Kids == null);
            var bvh = new TriBvh(face, 6);
            face.BBox(out var blo, out var bhi);
            double eps = 1e-6 * Math.Sqrt(G3.Dist2(blo, bhi)) + 1e-9;
            Func<double[], double[], int> under = (p, nrm) =>
            {
                // A short ray dropped from just above the point finds the old triangle beneath it.
                // If the point has moved off the old face, the nearest old triangle found by
                // checking every one is used.
                int t = bvh.Raycast(G3.Add(p, G3.Mul(nrm, eps)), new[] { -nrm[0], -nrm[1], -nrm[2] }, 2 * eps, out _);
                if (t >= 0) return t;
                int best = 0; double bd = double.MaxValue;
                for (int i = 0; i < face.NT; i++)
                {
                    double d = G3.Dist2(G3.ClosestPtPointTriangle(p, PaintRefs.Vtx(face, face.T[3 * i]),
                        PaintRefs.Vtx(face, face.T[3 * i + 1]), PaintRefs.Vtx(face, face.T[3 * i + 2])), p);
                    if (d < bd) { bd = d; best = i; }
                }
                return best;
            };
            for (int q = 0; q < l.tris.Count; q += 3)
            {
                int t0 = l.tris[q], t1 = l.tris[q + 1], t2 = l.tris[q + 2];
                o.T.Add(t0); o.T.Add(t1); o.T.Add(t2);
                // The old triangle under the new one's centroid is its source.
                double[] A = new[] { V[3 * t0], V[3 * t0 + 1], V[3 * t0 + 2] };
                double[] B = new[] { V[3 * t1], V[3 * t1 + 1], V[3 * t1 + 2] };
                double[] C = new[] { V[3 * t2], V[3 * t2 + 1], V[3 * t2 + 2] };
                double[] nrm = G3.Norm(G3.Cross(G3.Sub(B, A), G3.Sub(C, A)));
                double[] cen = G3.Mul(G3.Add(A, G3.Add(B, C)), 1.0 / 3);
                int src0 = under(cen, nrm);
                // src gives each new triangle's old index.
                src.Add(l.faceTris[src0]);
                if (copyAll) { o.P.Add(enc); continue; }
                double h = Math.Sqrt(Math.Max(G3.Dist2(A, B), Math.Max(G3.Dist2(B, C), G3.Dist2(C, A))));
                o.P.Add(PaintGeo.Encode(
                    (u, v) =>
                    {
                        double[] p = G3.Add(A, G3.Add(G3.Mul(G3.Sub(B, A), u), G3.Mul(G3.Sub(C, A), v)));
                        int fs = under(p, nrm);
                        int c = PaintRefs.ColorAt(face, fs, p);
                        // A point that yields no colour takes colour 0.
                        return c >= 0 ? c : 0;
                    }, h, h / 64, 10));
            }
        }
        source = src.ToArray();
        return o;
    }

    private static string? Clearance(Mesh m, Mesh o, PrismFeature f, TriBvh before, TriBvh after,
                                     double minWall, double far)
    {
        // A peg stands out of the model and thins no wall behind it.  For a hole, each of its
        // triangles looks back into the material behind it: if less than the minimum wall would
        // be left there, and less than there was before, the hole cannot grow.
        if (f.Peg) return null;
        foreach (int t in f.Triangles)
        {
            double[] nrm = Normal(m, t);
            double l = Math.Sqrt(G3.Dot(nrm, nrm));
            if (l < 1e-300) continue;
            var dir = new[] { -nrm[0] / l, -nrm[1] / l, -nrm[2] / l };
            double wasG = Ray(m, t, dir, before, far);
            // Assemble keeps vertex numbers, so o.V holds the moved position of each of m's
            // vertices.
            double g = RayFrom(o, CenterOf(o.V, m, t), dir, after, far);
            // A hole is held back only where its wall both ends under the minimum and gets thinner
            // than it was. A wall already thin in the print and not thinned further does not block
            // it.
            if (g < minWall && g < wasG - 1e-6)
                return string.Format(CultureInfo.InvariantCulture,
                    "no room for it at its real size: only {0:F2} would be left behind its wall", g);
        }
        return null;
    }

    /// <summary>
    /// The distance from the centre of triangle <paramref name="t"/> along <paramref name="dir"/>
    /// to the next surface, the triangle itself skipped; infinite if nothing is hit.
    /// </summary>
    private static double Ray(Mesh m, int t, double[] dir, TriBvh bvh, double far)
    {
        double[] p = CenterOf(m.V, m, t);
        // The triangle is skipped so the ray does not hit its own starting face.
        if (bvh.Raycast(p, dir, far, out double d, x => x == t) < 0) return double.PositiveInfinity;
        return d;
    }

    /// <summary>
    /// The distance from a point along <paramref name="dir"/> to the next surface, the ray starting
    /// just off the point: a thickness is measured past the wall the point sits on, not on top of it.
    /// </summary>
    private static double RayFrom(Mesh o, double[] c, double[] dir, TriBvh bvh, double far)
    {
        double eps = 1e-7 * far;
        var start = G3.Add(c, G3.Mul(dir, eps));
        if (bvh.Raycast(start, dir, far, out double h) < 0) return double.PositiveInfinity;
        // eps is added back so the distance runs from the point itself.
        return h + eps;
    }

    private static double[] CenterOf(IList<double> V, Mesh m, int t)
    {
        var c = new double[3];
        for (int k = 0; k < 3; k++)
            for (int j = 0; j < 3; j++)
                c[j] += V[3 * m.T[3 * t + k] + j] / 3;
        return c;
    }

    private static double[] Normal(Mesh m, int t)
    {
        double[] A = PaintRefs.Vtx(m, m.T[3 * t]);
        double[] B = PaintRefs.Vtx(m, m.T[3 * t + 1]);
        double[] C = PaintRefs.Vtx(m, m.T[3 * t + 2]);
        return G3.Cross(G3.Sub(B, A), G3.Sub(C, A));
    }

    private static double[] Apply(double[] A, double[] d) => new[]
    {
        A[0] * d[0] + A[1] * d[1] + A[2] * d[2],
        A[3] * d[0] + A[4] * d[1] + A[5] * d[2],
        A[6] * d[0] + A[7] * d[1] + A[8] * d[2]
    };

    /// <summary>
    /// Returns the sine of the angle between v and the unit n; a zero v counts as fully off.
    /// </summary>
    private static double Off(double[] v, double[] n)
    {
        double l = Math.Sqrt(G3.Dot(v, v));
        if (l < 1e-300) return 1;
        var r = G3.Cross(G3.Mul(v, 1 / l), n);
        return Math.Sqrt(G3.Dot(r, r));
    }

    /// <summary>(M^T M)^(-1/2): the inverse of the stretch in <paramref name="m"/>.</summary>
    public static double[] UnstretchOf(double[] m)
    {
        // M takes the real model to the scaled one; with M = R S, R a rotation and S the
        // symmetric stretch, S S = M^T M.
        var T = new[] { m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8] };
        // s = M^T M, since T is m transposed in row-major order.
        var s = new double[9];
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) for (int k = 0; k < 3; k++)
                    s[3 * i + j] += T[3 * i + k] * T[3 * j + k];
        Jacobi(s, out var w, out var Q);
        var r = new double[9];
        // This gives r = Q diag(1/√w) Q^T, with the eigenvectors as the columns of Q. m must be
        // invertible, since a zero eigenvalue divides by zero. For example, m = diag(2,1,1) gives
        // diag(0.5,1,1).
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) for (int k = 0; k < 3; k++)
                    r[3 * i + j] += Q[3 * i + k] * Q[3 * j + k] / Math.Sqrt(w[k]);
        return r;
    }

    private static void Jacobi(double[] S, out double[] w, out double[] Q)
    {
        var A = (double[])S.Clone();
        Q = new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1 };
        // Each cyclic sweep zeroes the three off-diagonal entries in turn. It stops once their
        // squares fall under 1e-30 of the diagonal's, or after 50 sweeps. Q gathers the rotations,
        // so its columns are the eigenvectors in the order of w.
        for (int sw = 0; sw < 50; sw++)
        {
            if (A[1] * A[1] + A[2] * A[2] + A[5] * A[5] < 1e-30 * (A[0] * A[0] + A[4] * A[4] + A[8] * A[8])) break;
            for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
                {
                    double apq = A[3 * p + q];
                    if (Math.Abs(apq) < 1e-300) continue;
                    double tau = (A[3 * q + q] - A[3 * p + p]) / (2 * apq);
                    double t = Math.Sign(tau) / (Math.Abs(tau) + Math.Sqrt(tau * tau + 1));
                    // Math.Sign(0) is 0, which would give no rotation; equal diagonal entries need
                    // the 45-degree one.
                    if (tau == 0) t = 1;
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int i = 0; i < 3; i++) { double x = A[3 * i + p], y = A[3 * i + q]; A[3 * i + p] = c * x - s * y; A[3 * i + q] = s * x + c * y; }
                    for (int i = 0; i < 3; i++) { double x = A[3 * p + i], y = A[3 * q + i]; A[3 * p + i] = c * x - s * y; A[3 * q + i] = s * x + c * y; }
                    for (int i = 0; i < 3; i++) { double x = Q[3 * i + p], y = Q[3 * i + q]; Q[3 * i + p] = c * x - s * y; Q[3 * i + q] = s * x + c * y; }
                }
        }
        w = new[] { A[0], A[4], A[8] };
    }
}
