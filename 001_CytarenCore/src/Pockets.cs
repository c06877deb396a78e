using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
namespace Cytaren.Core;

/// <summary>Cuts prism-shaped pockets into a painted mesh and caps each cut with its floor, top and wall faces.</summary>
public static class Pockets
{
    // Weld tolerance: 0.0015 mm.
    const double Tol = 0.0015;
    const int Prec = 6;

    struct Pl
    {
        public double Nx, Ny, Nz, D; // Nx=Ny=0 -> horizontal plane; outside is n·x > d
        public double S(double[] p) => Nx * p[0] + Ny * p[1] + Nz * p[2] - D;
    }

    /// <summary>Carves every prism out of the mesh and returns a new mesh. The input is untouched.
    /// The NEW geometry - wall segments and the two floor caps - gets the incoming nearest-color paint.</summary>
    public static Mesh Cut(Mesh mesh, IList<PocketPrism> prisms, out int cut)
    {
        var w = new Work(mesh);
        var caps = new SectionCache();
        cut = 0;
        foreach (var pr in prisms)
            if (CutOne(w, pr, caps))
                cut++;
        // one pass over every open boundary the new triangles left
        CloseNewHoles(w, mesh.NT);
        Mesh o = w.Extract();
        // The lookup is built from the input mesh, which Cut never changes.
        var nearest = new Nearest(mesh);
        Repaint(o, nearest);
        return o;
    }

    // Cuts one prism; false when it reaches no triangle.
    static bool CutOne(Work w, PocketPrism pr, SectionCache caps)
    {
        // Pos arrays map back to their vertex by reference, not by position. Clearing the map per
        // prism means only arrays taken during this cut resolve that way, and the map cannot grow
        // across prisms.
        w.Forget();
        var planes = new List<Pl>();
        planes.Add(new Pl { Nz = -1, D = -pr.Z0 });     // floor:   inside is  -Z <= -Z0
        planes.Add(new Pl { Nz = 1, D = pr.Z1 });       // material top: inside is Z <= Z1
        int n = pr.Poly.Length;
        for (int i = 0; i < n; i++)
        {
            PointD p = pr.Poly[i], q = pr.Poly[(i + 1) % n];
            double ex = q.x - p.x, ey = q.y - p.y, len = Math.Sqrt(ex * ex + ey * ey);
            // This normal points outward only when Poly runs counter-clockwise seen from +Z.
            // Otherwise every wall plane has its inside and outside swapped.
            double nx = ey / len, ny = -ex / len;                // outward normal of this polygon edge
            planes.Add(new Pl { Nx = nx, Ny = ny, D = nx * p.x + ny * p.y }); // inside is n·x <= d
        }

        // Triangles this prism could reach: the XY grid first, then the z range.
        double minX = pr.Poly.Min(p => p.x), maxX = pr.Poly.Max(p => p.x), minY = pr.Poly.Min(p => p.y), maxY = pr.Poly.Max(p => p.y);
        // The 0.001 margin keeps triangles that only touch the footprint or the z limits among the
        // candidates.
        var cand = w.Near(minX - 0.001, minY - 0.001, maxX + 0.001, maxY + 0.001).Where(t => w.ZOverlap(t, pr.Z0 - 0.001, pr.Z1 + 0.001)).ToList();

        // pass 1: clip every candidate by every plane; keep those with a part inside the prism
        var keep = new List<int>();
        var inside = new Dictionary<int, List<PV>>(); // the part of each kept triangle inside every plane
        var poly = new Dictionary<int, List<List<PV>>>(); // the pieces of each kept triangle cut off by the planes
        foreach (int t in cand)
        {
            // The masks are bit sets of source edges: bit 1 is v0-v1, bit 2 is v1-v2 and bit 4 is
            // v2-v0. Each corner carries the two edges it touches (5, 3, 6). Split ANDs the masks
            // of an edge's two ends, so a cut point keeps exactly one bit when it lies on a source
            // edge and 0 when it crosses the interior.
            var pt = new List<PV> { new() { P = w.Pos(w.T[3 * t]), Mask = 5 }, new() { P = w.Pos(w.T[3 * t + 1]), Mask = 3 }, new() { P = w.Pos(w.T[3 * t + 2]), Mask = 6 } };
            // a triangle with every vertex strictly outside one plane does not meet the prism
            if (planes.Any(pl => pt.All(v => pl.S(v.P) > 1e-9))) continue;
            var clipped = new List<List<PV>>();
            foreach (Pl pl in planes)
            {
                Split(pt, pl, out List<PV> outside, out List<PV> ins);
                // Each overhang is material that stays. Pieces with area below 1e-12 are dropped.
                if (outside.Count >= 3 && Area(outside) > 1e-12) clipped.Add(outside); // the overhang past this plane
                pt = ins;                                                        // the part still inside
                if (pt.Count < 3) break;
            }
            // A triangle with nothing inside the prism is left alive and unchanged, even if planes
            // cut it.
            if (pt.Count < 3 || Area(pt) < 1e-12) continue; // nothing of it lies inside the prism
            keep.Add(t);
            inside[t] = pt;
            poly[t] = clipped;
        }
        // Nothing is changed and nothing is recorded in the section cache.
        if (keep.Count == 0) return false;

        var newTris = new List<Tuple<List<double[]>, double[]>>(); // faces, normal
        var rect = new PathD(pr.Poly);

        // every corner any of these triangles retain - the only ones a face actually has to pass through
        var cornerPts = new List<double[]>();
        foreach (int t in keep)
        {
            foreach (List<PV> path in poly[t]) foreach (PV v in path) cornerPts.Add(v.P);
            foreach (PV v in inside[t]) cornerPts.Add(v.P);
        }

        // the pocket's floor and top caps, then one vertical wall face per footprint edge
        AddFace(newTris, Clipper.Intersect(new PathsD { rect }, caps.Get(w, pr.Z0, false, rect), FillRule.NonZero, Prec), (u, v) => new[] { u, v, pr.Z0 }, new[] { 0d, 0d, 1d }, cornerPts.Where(q => Math.Abs(q[2] - pr.Z0) < 1e-7).Select(q => new PointD(q[0], q[1])).ToList());
        AddFace(newTris, Clipper.Intersect(new PathsD { rect }, caps.Get(w, pr.Z1, true, rect), FillRule.NonZero, Prec), (u, v) => new[] { u, v, pr.Z1 }, new[] { 0d, 0d, -1d }, cornerPts.Where(q => Math.Abs(q[2] - pr.Z1) < 1e-7).Select(q => new PointD(q[0], q[1])).ToList());
        for (int i = 0; i < n; i++)
        {
            double dx = pr.Poly[(i + 1) % n].x - pr.Poly[i].x, dy = pr.Poly[(i + 1) % n].y - pr.Poly[i].y, len = Math.Sqrt(dx * dx + dy * dy);
            double[] a = { dx / len, dy / len, 0 }, outward = { dy / len, -dx / len, 0 };
            // The wall is built in a frame of distance along the edge by z, with the edge's start
            // at 0. to3 maps it back by that same frame.
            PathsD section = Section.Plane(w.V, w.T, w.AliveTriangles(), new double[] { pr.Poly[i].x, pr.Poly[i].y, 0 }, outward, a, Prec, true);
            var wall = new PathD { new PointD(0, pr.Z0), new PointD(len, pr.Z0), new PointD(len, pr.Z1), new PointD(0, pr.Z1) };
            double cx = pr.Poly[i].x, cy = pr.Poly[i].y;
            List<PointD> onEdge = cornerPts.Where(q => Math.Abs((q[0] - cx) * outward[0] + (q[1] - cy) * outward[1]) < 1e-7).Select(q => new PointD((q[0] - cx) * a[0] + (q[1] - cy) * a[1], q[2])).ToList();
            // The wall normal points inward, toward the pocket.
            AddFace(newTris, Clipper.Intersect(new PathsD { wall }, section, FillRule.NonZero, Prec), (u, v) => new[] { cx + u * a[0], cy + u * a[1], v }, new[] { -outward[0], -outward[1], 0 }, onEdge);
        }

        // Rebuild every kept triangle from the pieces cut off it, and note every cut point that lies on one
        // source edge so the neighbours across that edge can be split at the same points.
        var splits = new Dictionary<long, List<double[]>>(LongMix.I);
        foreach (int t in keep)
        {
            int[] src = { w.T[3 * t], w.T[3 * t + 1], w.T[3 * t + 2] };
            string? paint = w.PaintRef(t);
            w.Kill(t);
            // The inside part is dropped, but its points on source edges are still recorded so
            // neighbours get split there too. Stitch also takes them so the pieces share vertices
            // with each other.
            List<PV> all = poly[t].SelectMany(pc => pc).Concat(inside[t]).ToList();
            foreach (PV v in all)
            {
                // a single mask bit names the one source edge the point lies on
                int e = v.Mask == 1 ? 0 : v.Mask == 2 ? 1 : v.Mask == 4 ? 2 : -1;
                if (e < 0) continue;
                // EdgeOf goes through the canonical vertex, so edges whose ends are duplicates at
                // the same input position still share one key.
                long key = w.EdgeOf(src[e], src[(e + 1) % 3]);
                if (!splits.TryGetValue(key, out List<double[]>? onKey)) splits[key] = onKey = new List<double[]>();
                onKey.Add(v.P);
            }
            List<double[]> allPts = all.Select(pv => pv.P).ToList();
            foreach (List<PV> piece in poly[t])
                Fan(w, Stitch(piece.Select(pv => pv.P).ToList(), allPts), paint);
        }

        // split the live neighbours on every cut source edge at those points
        foreach (var kv in splits)
            foreach (int nb in w.TrianglesOnEdge(kv.Key).ToList())
            {
                // A neighbour can appear under two or three cut edges. The first split already
                // used the hits from all three of its edges, so later visits find it dead and skip
                // it.
                if (!w.Alive[nb]) continue;
                int[] vs = { w.T[3 * nb], w.T[3 * nb + 1], w.T[3 * nb + 2] };
                var ring = new List<double[]>();
                bool split = false;
                for (int k = 0; k < 3; k++)
                {
                    double[] A = w.Pos(vs[k]), B = w.Pos(vs[(k + 1) % 3]);
                    ring.Add(A);
                    if (!splits.TryGetValue(w.EdgeOf(vs[k], vs[(k + 1) % 3]), out List<double[]>? pts)) continue;
                    // Hits at either end of the edge are excluded and the rest are sorted by their
                    // position along it, so the ring stays in boundary order.
                    foreach (var hit in pts.Select(p => new { p, t = Param(A, B, p) }).Where(x => x.t > 1e-9 && x.t < 0.999999999).OrderBy(x => x.t).ToList())
                    {
                        ring.Add(hit.p);
                        split = true;
                    }
                }
                if (split)
                {
                    string? paint = w.PaintRef(nb);
                    w.Kill(nb);
                    Fan(w, ring, paint);
                }
            }

        // the new cap and wall triangles, turned to their face's normal
        foreach (var face in newTris)
            for (int i = 0; i + 2 < face.Item1.Count; i += 3)
            {
                double[] a = face.Item1[i], b = face.Item1[i + 1], c = face.Item1[i + 2];
                // Earcut output has no set winding, so each triangle is turned to match the normal
                // of its face.
                if (G3.Dot(G3.Cross(G3.Sub(b, a), G3.Sub(c, a)), face.Item2) < 0) { double[] s = b; b = c; c = s; }
                w.Add(w.Vert(a), w.Vert(b), w.Vert(c), "NEW");
            }
        // Cached sections at heights within [Z0, Z1] now differ inside this footprint. Recording
        // it makes a later overlapping prism rebuild them.
        caps.Cut(rect, pr.Z0, pr.Z1);
        return true;
    }

    // Closes the open boundary loops of new triangles that touch no open boundary of the original mesh.
    static void CloseNewHoles(Work w, int firstNew)
    {
        // Raw vertex indices are used here, not canonical ones. Two triangles that meet only
        // through duplicate-position vertices still show up as open edges.
        var keySide = new HashSet<(int, int)>(); // directed edges of every live triangle (a neighbour is the reverse)
        foreach (int t in w.AliveTriangles())
            for (int i = 0; i < 3; i++)
                keySide.Add((w.T[3 * t + i], w.T[3 * t + (i + 1) % 3]));
        var open = new List<(int A, int B)>();
        var touchesOpen = new HashSet<int>();
        foreach (int tt in w.AliveTriangles())
        {
            for (int i = 0; i < 3; i++)
            {
                int a = w.T[3 * tt + i], b = w.T[3 * tt + (i + 1) % 3];
                // Original triangles may repeat a vertex, and such a zero-length edge is never
                // open.
                if (a == b || keySide.Contains((b, a))) continue;
                // Original triangles occupy slots 0 to NT-1 because the Work constructor adds them
                // first. Any slot from firstNew up is a triangle added by the cuts.
                if (tt >= firstNew) open.Add((a, b)); // open edge of a new triangle
                else { touchesOpen.Add(a); touchesOpen.Add(b); } // original rim: such a loop is left open
            }
        }
        if (open.Count == 0) return;

        var parent = new Dictionary<int, int>();
        Func<int, int> find = null!;
        find = x => parent.TryGetValue(x, out int p) ? (p == x ? x : parent[x] = find(p)) : (parent[x] = x);
        foreach (var v in open) { int ra = find(v.A), rb = find(v.B); if (ra != rb) parent[ra] = rb; }
        foreach (var loop in open.GroupBy(v => find(v.A)))
        {
            var edges = loop.ToList();
            var boundary = edges.SelectMany(e => new[] { e.A, e.B }).Distinct().ToList();
            // Loops of more than 2000 edges stay open.
            if (boundary.Any(touchesOpen.Contains) || edges.Count > 2000) continue;
            var deg = new Dictionary<int, int>();
            // Out-degree minus in-degree is 0 at every vertex exactly when the edges split into
            // closed directed loops.
            foreach (var (A, B) in edges) { deg.TryGetValue(A, out int qa); deg[A] = qa + 1; deg.TryGetValue(B, out int qb); deg[B] = qb - 1; }
            if (deg.Values.Any(c => c != 0)) continue; // not made of closed loops - leave it open
            if (!FillFlat(w, edges, boundary)) FillFan(w, edges);
        }
    }

    // Closes a planar boundary with one triangulation in its own plane; false when the boundary is not
    // planar or no triangle was added.
    static bool FillFlat(Work w, List<(int A, int B)> edges, List<int> verts)
    {
        var n = new[] { 0d, 0d, 0d };
        foreach (var (A, B) in edges)
        {
            double[] a = w.Pos(A), b = w.Pos(B);
            // This is Newell's sum. Its length is twice the area enclosed by the loops, and it is
            // near 0 for loops that cancel or have collapsed.
            n[0] += (a[1] - b[1]) * (a[2] + b[2]); n[1] += (a[2] - b[2]) * (a[0] + b[0]); n[2] += (a[0] - b[0]) * (a[1] + b[1]);
        }
        double m = Math.Sqrt(G3.Dot(n, n));
        if (m < 1e-12) return false;
        n = G3.Mul(n, 1 / m);
        double[] o = w.Pos(verts[0]);
        // Every boundary vertex must lie within 1e-4 of the plane through the first vertex.
        if (verts.Any(v => Math.Abs(G3.Dot(G3.Sub(w.Pos(v), o), n)) > 1e-4)) return false;
        // The seed axis is picked to be far from parallel to n, so the projection at the next step
        // cannot collapse to zero.
        double[] e1 = Math.Abs(n[0]) < 0.9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 };
        e1 = G3.Sub(e1, G3.Mul(n, G3.Dot(e1, n)));
        e1 = G3.Mul(e1, 1 / Math.Sqrt(G3.Dot(e1, e1)));
        double[] e2 = G3.Cross(n, e1);
        Func<int, PointD> to2 = v => { double[] d = G3.Sub(w.Pos(v), o); return new PointD(G3.Dot(d, e1), G3.Dot(d, e2)); };
        var next = new Dictionary<int, List<int>>();
        foreach (var (A, B) in edges) { if (!next.TryGetValue(A, out List<int>? l)) next[A] = l = new List<int>(); l.Add(B); }
        var loops = new PathsD();
        foreach (int start in next.Keys.ToList())
            while (next[start].Count > 0)
            {
                var lp = new PathD(); int cur = start;
                // The step bound stops the walk on a loop that never returns to its start. Taking
                // the last entry of the adjacency list consumes each edge exactly once.
                for (int s = 0; s <= edges.Count; s++) { lp.Add(to2(cur)); List<int> adj = next[cur]; int nx = adj[^1]; adj.RemoveAt(adj.Count - 1); cur = nx; if (cur == start) break; }
                if (lp.Count >= 3) loops.Add(lp);
            }
        // Open edges run in the same direction as the triangles that own them. A fill triangle
        // must therefore run the opposite way, and this sign is the direction it must avoid.
        double pos = Math.Sign(loops.Sum(l => Clipper.Area(l))); // every traversal has the same sense under this plane frame
        if (pos == 0) return false;
        var tree = new PolyTreeD();
        Clipper.BooleanOp(ClipType.Union, loops, new PathsD(), tree, FillRule.NonZero, 8);
        var through = verts.Select(to2).ToList();
        var byPoint = new Dictionary<(long, long), int>();
        for (int i = 0; i < verts.Count; i++)
        {
            PointD q = to2(verts[i]);
            // Keys are 2D positions rounded to 1e-7. An Earcut output point that matches one
            // reuses the existing boundary vertex instead of making a new one near it.
            byPoint[((long)Math.Round(q.x * 1e7), (long)Math.Round(q.y * 1e7))] = verts[i];
        }
        int nn = 0;
        foreach (List<PathD> reg in Regions(tree))
        {
            // One triangulation per disjoint region, passed through every boundary vertex.
            for (int i = 0; i < reg.Count; i++) reg[i] = Through(reg[i], through);
            var data = new List<double>(); var holes = new List<int>();
            foreach (PointD q in reg[0]) { data.Add(q.x); data.Add(q.y); }
            for (int r = 1; r < reg.Count; r++) { holes.Add(data.Count / 2); foreach (PointD q in reg[r]) { data.Add(q.x); data.Add(q.y); } }
            List<int> tri = Earcut.Run(data, holes);
            Earcut.RemoveSlivers(data.ToArray(), tri, 0.0001);
            var bounds = new List<int[]>();
            int n2 = 0;
            foreach (PathD p in reg) { bounds.Add(Enumerable.Range(n2, p.Count).ToArray()); n2 += p.Count; }
            Stepped.RestoreSkipped(tri, bounds);
            Func<int, int> indexOf = k =>
            {
                if (!byPoint.TryGetValue(((long)Math.Round(data[2 * k] * 1e7), (long)Math.Round(data[2 * k + 1] * 1e7)), out int idx))
                    idx = w.Vert(G3.Add(o, G3.Add(G3.Mul(e1, data[2 * k]), G3.Mul(e2, data[2 * k + 1]))));
                return idx;
            };
            for (int i = 0; i + 2 < tri.Count; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                double cross = (data[2 * b] - data[2 * a]) * (data[2 * c + 1] - data[2 * a + 1]) - (data[2 * c] - data[2 * a]) * (data[2 * b + 1] - data[2 * a + 1]);
                if (Math.Abs(cross) < 1e-18) continue;
                // If a triangle winds the same way as the boundary, it is flipped so that it takes
                // the reversed edge (b, a) of each boundary edge.
                if (Math.Sign(cross) == pos) { int s = b; b = c; c = s; }
                if (w.Add(indexOf(a), indexOf(b), indexOf(c), "NEW") >= 0) nn++;
            }
        }
        return nn > 0;
    }

    // Closes one simple boundary loop with a fan from its vertex centroid.
    static void FillFan(Work w, List<(int A, int B)> edges)
    {
        var next = new Dictionary<int, int>();
        // A vertex with two outgoing edges means the loop is not simple. A fan from the centroid
        // cannot close that, so nothing is added.
        foreach (var (A, B) in edges) { if (next.ContainsKey(A)) return; next[A] = B; }
        int start = edges[0].A, cur = start;
        var loop = new List<int>();
        do { loop.Add(cur); cur = next[cur]; } while (cur != start && loop.Count <= edges.Count);
        if (cur != start || loop.Count < 3) return;
        double[] sum = { 0, 0, 0 };
        foreach (int v in loop) sum = G3.Add(sum, w.Pos(v));
        int cen = w.Vert(G3.Mul(sum, 1.0 / loop.Count));
        for (int i = 0; i < loop.Count; i++)
            w.Add(cen, loop[(i + 1) % loop.Count], loop[i], "NEW"); // reversed against the boundary's direction
    }

    static double Param(double[] a, double[] b, double[] p)
    {
        double[] dv = G3.Sub(b, a);
        double d2 = G3.Dot(dv, dv);
        // A zero-length edge gives 0, which the hit filter then rejects.
        return d2 < 1e-30 ? 0 : G3.Dot(G3.Sub(p, a), dv) / d2;
    }

    sealed class PV { public double[] P = null!; public int Mask; }

    static double Area(List<PV> poly)
    {
        double[] cross = { 0, 0, 0 };
        // The summed cross products give twice the vector area. This holds for a planar polygon.
        for (int i = 1; i + 1 < poly.Count; i++) cross = G3.Add(cross, G3.Cross(G3.Sub(poly[i].P, poly[0].P), G3.Sub(poly[i + 1].P, poly[0].P)));
        return 0.5 * Math.Sqrt(G3.Dot(cross, cross));
    }

    static void Split(List<PV> poly, Pl pl, out List<PV> outside, out List<PV> inside)
    {
        outside = new List<PV>(); inside = new List<PV>();
        int k = poly.Count;
        double[] sv = poly.Select(v => pl.S(v.P)).ToArray();
        for (int i = 0; i < k; i++)
        {
            PV a = poly[i], b = poly[(i + 1) % k];
            double sa = sv[i], sb = sv[(i + 1) % k];
            // A point lying exactly on the plane (s == 0) counts as inside. Only s > 0 is outside.
            bool ai = sa > 0, bi = sb > 0;
            if (ai) outside.Add(a); else inside.Add(a);
            if (ai != bi)
            {
                double t = sa / (sa - sb);
                // A point on a source edge inherits only the bit its two ends share, for example 5
                // & 3 = 1 for edge v0-v1.
                var x = new PV { P = G3.Add(a.P, G3.Mul(G3.Sub(b.P, a.P), t)), Mask = a.Mask & b.Mask };
                // Cut points on the floor and top planes get their z set exactly to Z0 or Z1. The
                // corner filters for the caps match z within 1e-7, so they depend on this.
                if (pl.Nx == 0 && pl.Ny == 0) x.P[2] = pl.Nz > 0 ? pl.D : -pl.D;
                outside.Add(x); inside.Add(x);
            }
        }
    }

    // Inserts every point that lies strictly inside an edge of the ring into that edge, in order along it.
    static List<double[]> Stitch(List<double[]> ring, List<double[]> pts)
    {
        var outRing = new List<double[]>();
        for (int i = 0; i < ring.Count; i++)
        {
            double[] a = ring[i], b = ring[(i + 1) % ring.Count];
            outRing.Add(a);
            double[] ab = G3.Sub(b, a);
            double len2 = G3.Dot(ab, ab);
            // Edges shorter than 1e-9 get no inserted points.
            if (len2 < 1e-18) continue;
            var hits = new List<Tuple<double, double[]>>();
            foreach (double[] p in pts)
            {
                double t = G3.Dot(G3.Sub(p, a), ab) / len2;
                if (t <= 1e-9 || t >= 0.999999999) continue;
                // A point counts as on the edge within 1e-7, since 1e-14 is that distance squared.
                if (G3.Dist2(p, G3.Add(a, G3.Mul(ab, t))) < 1e-14) hits.Add(Tuple.Create(t, p));
            }
            foreach (var h in hits.OrderBy(x => x.Item1))
                if (G3.Dist2(outRing[outRing.Count - 1], h.Item2) > 1e-14) outRing.Add(h.Item2);
        }
        return outRing;
    }

    // Closes a ring with a fan around its centroid, written into w directly.
    static void Fan(Work w, List<double[]> ring, string? paint)
    {
        var ids = new List<int>();
        foreach (double[] p in ring)
        {
            int v = w.Vert(p);
            if (ids.Count == 0 || ids[^1] != v) ids.Add(v);
        }
        // Welding can make the last point repeat the first, and this drops it.
        if (ids.Count > 1 && ids[0] == ids[^1]) ids.RemoveAt(ids.Count - 1);
        if (ids.Count < 3) return;
        var nrm = new[] { 0.0, 0, 0 };
        for (int i = 0; i < ring.Count; i++)
        {
            double[] a = ring[i], b = ring[(i + 1) % ring.Count];
            nrm[0] += (a[1] - b[1]) * (a[2] + b[2]); nrm[1] += (a[2] - b[2]) * (a[0] + b[0]); nrm[2] += (a[0] - b[0]) * (a[1] + b[1]);
        }
        // A ring whose points all lie on one line is skipped.
        if (G3.Dot(nrm, nrm) < 1e-24) return;
        // three corners are already a triangle
        if (ids.Count == 3) { w.Add(ids[0], ids[1], ids[2], paint); return; }
        var c = new[] { 0.0, 0, 0 };
        foreach (double[] p in ring) c = G3.Add(c, p);
        // The centroid is averaged over the ring's points, repeats included.
        int u = w.Vert(G3.Mul(c, 1.0 / ring.Count));
        for (int i = 0; i < ids.Count; i++) w.Add(u, ids[i], ids[(i + 1) % ids.Count], paint);
    }

    static void AddFace(List<Tuple<List<double[]>, double[]>> faces, PathsD region, Func<double, double, double[]> to3, double[] normal, List<PointD> onOutline)
    {
        if (region == null || region.Count == 0) return; // nothing of the face lies inside the footprint
        var tree = new PolyTreeD();
        // The union rebuilds the region as a tree of outer rings and holes, whichever way the
        // section rings were wound.
        Clipper.BooleanOp(ClipType.Union, region, new PathsD(), tree, FillRule.NonZero, Prec);
        var tris = new List<double[]>();
        foreach (List<PathD> reg in Regions(tree))
        {
            // One triangulation per disjoint region, passed through the kept corners on its outline.
            for (int i = 0; i < reg.Count; i++) reg[i] = Through(reg[i], onOutline);
            var data = new List<double>(); var holes = new List<int>();
            foreach (PointD q in reg[0]) { data.Add(q.x); data.Add(q.y); }
            for (int r = 1; r < reg.Count; r++) { holes.Add(data.Count / 2); foreach (PointD q in reg[r]) { data.Add(q.x); data.Add(q.y); } }
            List<int> tri = Earcut.Run(data, holes);
            Earcut.RemoveSlivers(data.ToArray(), tri, 0.0001);
            var bounds = new List<int[]>();
            int n = 0;
            foreach (PathD p in reg) { bounds.Add(Enumerable.Range(n, p.Count).ToArray()); n += p.Count; }
            Stepped.RestoreSkipped(tri, bounds);
            for (int i = 0; i + 2 < tri.Count; i += 3)
                for (int k = 0; k < 3; k++)
                    tris.Add(to3(data[2 * tri[i + k]], data[2 * tri[i + k] + 1]));
        }
        faces.Add(Tuple.Create(tris, normal));
    }

    static PathD Through(PathD ring, List<PointD> pts)
    {
        if (pts == null || pts.Count == 0) return ring;
        var outRing = new PathD();
        for (int i = 0; i < ring.Count; i++)
        {
            PointD a = ring[i], b = ring[(i + 1) % ring.Count];
            outRing.Add(a);
            double[] ab = { b.x - a.x, b.y - a.y };
            double len2 = ab[0] * ab[0] + ab[1] * ab[1];
            if (len2 < 1e-18) continue;
            var hits = new List<Tuple<double, PointD>>();
            foreach (PointD p in pts)
            {
                double t = ((p.x - a.x) * ab[0] + (p.y - a.y) * ab[1]) / len2;
                if (t <= 0.0 || t >= 1.0) continue;
                double rx = a.x + ab[0] * t - p.x, ry = a.y + ab[1] * t - p.y;
                // The point may be off the edge by at most 3e-6, since 9e-12 is that distance
                // squared.
                if (rx * rx + ry * ry > 9e-12) continue; // not actually on this edge
                // 4e-10 is 2e-5 squared. A point that close to an end is taken to be that end.
                if (Dist2(p, a) < 4e-10 || Dist2(p, b) < 4e-10) continue; // this IS one of the edge's own endpoints - already in the ring
                hits.Add(Tuple.Create(t, p));
            }
            foreach (var h in hits.OrderBy(x => x.Item1))
                if (Dist2(outRing[outRing.Count - 1], h.Item2) > 4e-10) outRing.Add(h.Item2);
        }
        return outRing;
    }
    static double Dist2(PointD a, PointD b) { return (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y); }

    // Nested polygon rings as regions: each one its outer ring first, then its holes.
    static List<List<PathD>> Regions(PolyPathD node)
    {
        var res = new List<List<PathD>>();
        for (int i = 0; i < node.Count; i++)
        {
            PolyPathD outer = node[i];
            var loops = new List<PathD> { outer.Polygon! };
            for (int h = 0; h < outer.Count; h++)
            {
                loops.Add(outer[h].Polygon!);
                // Islands inside a hole come out as separate regions of their own.
                res.AddRange(Regions(outer[h])); // holes of this hole region
            }
            res.Add(loops);
        }
        return res;
    }

    /// <summary>Resolves paint refs against the final mesh and gives NEW triangles the colour of the nearest
    /// painted source triangle.</summary>
    static void Repaint(Mesh m, Nearest nearest)
    {
        for (int t = 0; t < m.NT; t++)
        {
            string? p = m.P[t];
            if (p == null) continue;
            // Repaint runs on the extracted mesh, so the corners come from its renumbered
            // vertices.
            double[] v0 = PaintRefs.Vtx(m, m.T[3 * t]), v1 = PaintRefs.Vtx(m, m.T[3 * t + 1]), v2 = PaintRefs.Vtx(m, m.T[3 * t + 2]);
            if (p[0] == '@')
            {
                // Sample over the triangle's current corners.
                double scale = Math.Sqrt(Math.Max(G3.Dist2(v0, v1), Math.Max(G3.Dist2(v1, v2), G3.Dist2(v2, v0))));
                m.P[t] = PaintGeo.Encode(
                    (u, v) =>
                    {
                        double[] q = G3.Add(v0, G3.Add(G3.Mul(G3.Sub(v1, v0), u), G3.Mul(G3.Sub(v2, v0), v)));
                        int c = PaintRefs.ColorAt(m, t, q);
                        // A negative colour from the lookup is stored as 0.
                        return c < 0 ? 0 : c;
                    },
                    scale, 0.3, 12);
            }
            else if (p == "NEW")
            {
                m.P[t] = Paint.Uniform(nearest.ColorAt(G3.Mul(G3.Add(G3.Add(v0, v1), v2), 1.0 / 3)));
            }
        }
    }

    /// <summary>Horizontal sections of the work mesh, cached per height and side; a section is rebuilt when a
    /// later cut at that height overlaps the rectangle asked for.</summary>
    sealed class SectionCache
    {
        readonly Dictionary<(double, bool), PathsD> sections = new();
        readonly Dictionary<(double, bool), List<PathD>> cutSince = new();

        public PathsD Get(Work w, double z, bool justAbove, PathD rect)
        {
            var key = (z, justAbove);
            // Sections are keyed on the exact z value. A cached section is rebuilt only when a cut
            // made since it was built overlaps the rectangle asked for.
            if (cutSince.TryGetValue(key, out List<PathD>? cuts) && cuts.Any(r => Clipper.Intersect(new PathsD { r }, new PathsD { rect }, FillRule.NonZero, Prec).Count > 0)
                || !sections.TryGetValue(key, out PathsD? sec))
            {
                if (!justAbove)
                    sec = Section.Plane(w.V, w.T, w.AliveTriangles(), new double[] { 0, 0, z }, new double[] { 0, 0, 1 }, new double[] { 1, 0, 0 }, Prec, true);
                else
                {
                    // seen from above, the section's second axis runs along -y
                    PathsD below = Section.Plane(w.V, w.T, w.AliveTriangles(), new double[] { 0, 0, z }, new double[] { 0, 0, -1 }, new double[] { 1, 0, 0 }, Prec, true);
                    // Negating y reverses each ring's winding. The NonZero union fills the rings
                    // whichever way they run and returns them in Clipper's usual orientation.
                    sec = Clipper.BooleanOp(ClipType.Union, new PathsD(below.Select(path => new PathD(path.Select(q => new PointD(q.x, -q.y))))), new PathsD(), FillRule.NonZero, Prec);
                }
                sections[key] = sec;
                cutSince[key] = new List<PathD>();
            }
            return sec;
        }

        public void Cut(PathD rect, double z0, double z1)
        {
            // Only sections at heights inside the cut, with 1e-6 slack, are marked as changed.
            foreach (var key in sections.Keys.Where(k => k.Item1 >= z0 - 1e-6 && k.Item1 <= z1 + 1e-6).ToList())
            {
                if (!cutSince.TryGetValue(key, out List<PathD>? cuts)) cutSince[key] = cuts = new List<PathD>();
                cuts.Add(rect);
            }
        }
    }

    /// <summary>Nearest-painted-triangle lookup over a 2 mm grid of triangle centroids, searched shell by shell
    /// outward; the first shell holding any triangle decides.</summary>
    public sealed class Nearest
    {
        const double Cell = 2.0;
        readonly Mesh m;
        readonly Dictionary<(int, int, int), List<int>> grid = new();
        readonly bool painted;

        public Nearest(Mesh mesh)
        {
            m = mesh;
            // Paint counts only with one entry per triangle and at least one entry that is not
            // null. Otherwise ColorAt returns 0.
            painted = m.P.Count == m.NT && m.P.Any(s => s != null);
            if (!painted) return;
            for (int t = 0; t < m.NT; t++)
            {
                var key = Key(Center(t));
                if (!grid.TryGetValue(key, out List<int>? bucket)) { grid[key] = bucket = new List<int>(); }
                bucket.Add(t);
            }
        }

        double[] Center(int t)
        {
            double[] a = PaintRefs.Vtx(m, m.T[3 * t]), b = PaintRefs.Vtx(m, m.T[3 * t + 1]), c = PaintRefs.Vtx(m, m.T[3 * t + 2]);
            return G3.Mul(G3.Add(G3.Add(a, b), c), 1.0 / 3);
        }

        static (int, int, int) Key(double[] p) => ((int)Math.Floor(p[0] / Cell), (int)Math.Floor(p[1] / Cell), (int)Math.Floor(p[2] / Cell));

        /// <summary>0 when the mesh carries no paint at all.</summary>
        public int ColorAt(double[] p)
        {
            if (!painted) return 0;
            var k = Key(p);
            for (int r = 0; r < 40; r++) // up to 40 shells of 2 mm cells
            {
                int bestT = -1;
                double best = double.MaxValue;
                for (int i = k.Item1 - r; i <= k.Item1 + r; i++)
                    for (int j = k.Item2 - r; j <= k.Item2 + r; j++)
                        for (int l = k.Item3 - r; l <= k.Item3 + r; l++)
                        {
                            // Only cells on the surface of the cube at Chebyshev distance r are
                            // searched, so no cell is searched twice. Forty shells of 2 mm reach
                            // about 80 mm from p's cell.
                            if (Math.Max(Math.Abs(i - k.Item1), Math.Max(Math.Abs(j - k.Item2), Math.Abs(l - k.Item3))) != r) continue;
                            if (!grid.TryGetValue((i, j, l), out List<int>? bucket)) continue;
                            foreach (int t in bucket)
                            {
                                double d = G3.Dist2(Center(t), p);
                                if (d < best) { best = d; bestT = t; }
                            }
                        }
                // The first shell with any centroid decides the answer. A closer centroid can
                // still sit in the next shell out, so the result is not always the true nearest
                // triangle.
                if (bestT >= 0) return PaintRefs.ColorAt(m, bestT, p) is >= 0 and var color ? color : 0;
            }
            return 0; // no painted triangle within reach
        }
    }

    /// <summary>Editable triangle soup: vertices welded within Tol, triangles killed rather than removed,
    /// with an edge index and a 5 mm XY grid of triangles.</summary>
    sealed class Work
    {
        const double TCell = 5.0;
        public readonly List<double> V = new();     // 3 per vertex (x,y,z)
        public readonly List<int> T = new();        // 3 per triangle (v0,v1,v2)
        public readonly List<string?> P = new();    // paint ref per triangle
        public readonly List<bool> Alive = new();   // killed triangles keep their slot
        int alive;
        readonly Dictionary<(long, long, long), List<int>> vgrid = new();        // vertex weld grid, Tol cells
        readonly Dictionary<long, List<int>> edges = new(LongMix.I);             // undirected edge -> triangles
        readonly Dictionary<(int, int), List<int>> tgrid = new();                // XY cell -> triangles covering it
        readonly List<int> canon = new();                                        // vertex -> first vertex at the same position
        readonly Dictionary<double[], int> known = new(System.Collections.Generic.ReferenceEqualityComparer.Instance); // arrays handed out by Pos -> their vertex

        public Work(Mesh m)
        {
            var byPos = new Dictionary<(double, double, double), int>(); // first index per position
            for (int q = 0; q < m.NV; q++)
            {
                var key = (m.V[3 * q], m.V[3 * q + 1], m.V[3 * q + 2]);
                NewVert([key.Item1, key.Item2, key.Item3]);
                // Every input vertex keeps its own index, so the input triangle indices stay
                // valid. canon sends duplicate positions to the first one, which matters only for
                // edge keys.
                if (byPos.TryGetValue(key, out int c)) canon[q] = c; else byPos[key] = q;
            }
            for (int t = 0; t < m.NT; t++)
                Add(m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2], m.P.Count == m.NT ? m.P[t] : null, original: true);
        }

        public double[] Pos(int i)
        {
            var p = new[] { V[3 * i], V[3 * i + 1], V[3 * i + 2] };
            known[p] = i;
            return p;
        }

        /// <summary>Forgets the arrays handed out by Pos.</summary>
        public void Forget() => known.Clear();

        /// <summary>The vertex for a position: the one Pos handed this very array out for, else the nearest within Tol,
        /// else a new one.</summary>
        public int Vert(double[] p)
        {
            if (known.TryGetValue(p, out int exact)) { return exact; }
            long cx = (long)Math.Floor(p[0] / Tol), cy = (long)Math.Floor(p[1] / Tol), cz = (long)Math.Floor(p[2] / Tol);
            int bestV = -1;
            // The 27 cells around p have sides equal to Tol, so they cover every vertex within Tol
            // of p. On equal distance the later vertex wins.
            double best = 2.25e-6; // Tol squared
            for (long gx = cx - 1; gx <= cx + 1; gx++)
                for (long gy = cy - 1; gy <= cy + 1; gy++)
                    for (long gz = cz - 1; gz <= cz + 1; gz++)
                        if (vgrid.TryGetValue((gx, gy, gz), out List<int>? cell))
                            foreach (int v in cell)
                            {
                                double dx = V[3 * v] - p[0], dy = V[3 * v + 1] - p[1], dz = V[3 * v + 2] - p[2];
                                double d2 = dx * dx + dy * dy + dz * dz;
                                if (d2 <= best) { best = d2; bestV = v; }
                            }
            return bestV < 0 ? NewVert(p) : bestV;
        }

        int NewVert(double[] p)
        {
            var cellKey = ((long)Math.Floor(p[0] / Tol), (long)Math.Floor(p[1] / Tol), (long)Math.Floor(p[2] / Tol));
            int i = V.Count / 3;
            V.Add(p[0]); V.Add(p[1]); V.Add(p[2]);
            canon.Add(i);
            if (!vgrid.TryGetValue(cellKey, out List<int>? cell)) vgrid[cellKey] = cell = new List<int>();
            cell.Add(i);
            return i;
        }

        /// <summary>
        /// The key does not depend on order. The smaller index goes in the high 32 bits, so (7, 3)
        /// and (3, 7) both give 3 &lt;&lt; 32 | 7.
        /// </summary>
        static long EdgeKey(int i, int j) => i < j ? (long)i << 32 | (uint)j : (long)j << 32 | (uint)i;

        public long EdgeOf(int i, int j) => EdgeKey(canon[i], canon[j]);

        /// <summary>Appends one triangle. Non-original triangles with a repeated vertex are refused.</summary>
        public int Add(int a, int b, int c, string? paint, bool original = false)
        {
            // Refused triangles return -1. FillFlat counts only results of 0 or more.
            if (!original && (a == b || b == c || a == c)) return -1; // degenerate
            int t = T.Count / 3;
            T.Add(a); T.Add(b); T.Add(c);
            P.Add(paint); Alive.Add(true);
            alive++;
            foreach (long key in new[] { EdgeOf(a, b), EdgeOf(b, c), EdgeOf(c, a) })
            {
                if (!edges.TryGetValue(key, out List<int>? bucket)) edges[key] = bucket = [];
                bucket.Add(t);
            }
            double minX = Math.Min(V[3 * a], Math.Min(V[3 * b], V[3 * c])), maxX = Math.Max(V[3 * a], Math.Max(V[3 * b], V[3 * c]));
            double minY = Math.Min(V[3 * a + 1], Math.Min(V[3 * b + 1], V[3 * c + 1])), maxY = Math.Max(V[3 * a + 1], Math.Max(V[3 * b + 1], V[3 * c + 1]));
            // A triangle is listed in every 5 mm cell its XY box spans. Killed triangles stay
            // listed, and the readers skip them through Alive.
            for (int gi = (int)Math.Floor(minX / TCell); gi <= (int)Math.Floor(maxX / TCell); gi++)
                for (int gj = (int)Math.Floor(minY / TCell); gj <= (int)Math.Floor(maxY / TCell); gj++)
                {
                    if (!tgrid.TryGetValue((gi, gj), out List<int>? cell)) tgrid[(gi, gj)] = cell = [];
                    cell.Add(t);
                }
            return t;
        }

        public void Kill(int t)
        {
            if (Alive[t]) { Alive[t] = false; alive--; }
        }

        public string? PaintRef(int t)
        {
            string? p = P[t];
            if (p == null || p == "NEW" || p[0] == '@') return p;
            // A plain paint becomes a reference that holds the triangle's nine corner coordinates.
            // Pieces and split neighbours can then sample the original paint at their own
            // positions.
            return "@" + PaintRefs.Add(p, [V[3 * this.T[3 * t]], V[3 * this.T[3 * t] + 1], V[3 * this.T[3 * t] + 2], V[3 * this.T[3 * t + 1]], V[3 * this.T[3 * t + 1] + 1], V[3 * this.T[3 * t + 1] + 2], V[3 * this.T[3 * t + 2]], V[3 * this.T[3 * t + 2] + 1], V[3 * this.T[3 * t + 2] + 2]]);
        }

        /// <summary>Live triangles on an edge, by key.</summary>
        public IEnumerable<int> TrianglesOnEdge(long key)
        {
            return edges.TryGetValue(key, out List<int>? list) ? list.Where(t => Alive[t]) : [];
        }

        /// <summary>Every live triangle whose XY bounds meet the given box.
        /// Deduplicated across cells by construction (a seen-set).</summary>
        public IEnumerable<int> Near(double x0, double y0, double x1, double y1)
        {
            var seen = new HashSet<int>();
            for (int gi = (int)Math.Floor(x0 / TCell); gi <= (int)Math.Floor(x1 / TCell); gi++)
                for (int gj = (int)Math.Floor(y0 / TCell); gj <= (int)Math.Floor(y1 / TCell); gj++)
                    if (tgrid.TryGetValue((gi, gj), out List<int>? lst))
                        foreach (int t in lst)
                            if (Alive[t] && seen.Add(t))
                                yield return t;
        }

        /// <summary>Whether the triangle's z range meets [z0, z1].</summary>
        public bool ZOverlap(int t, double z0, double z1)
        {
            double a = V[3 * T[3 * t] + 2], b = V[3 * T[3 * t + 1] + 2], c = V[3 * T[3 * t + 2] + 2];
            return Math.Max(a, Math.Max(b, c)) >= z0 && Math.Min(a, Math.Min(b, c)) <= z1;
        }

        public IEnumerable<int> AliveTriangles() { for (int t = 0; t < Alive.Count; t++) if (Alive[t]) yield return t; }

        public Mesh Extract()
        {
            // Only live triangles, keeping only the vertices they reference, in first-use order.
            var m = new Mesh();
            var map = new Dictionary<int, int>();
            for (int t = 0; t < Alive.Count; t++)
            {
                if (!Alive[t]) continue;
                for (int k = 0; k < 3; k++)
                {
                    int v = T[3 * t + k];
                    // Vertices get new numbers in the order of first use, and vertices no live
                    // triangle uses are dropped.
                    if (!map.TryGetValue(v, out int nv)) { nv = m.NV; map[v] = nv; m.V.Add(V[3 * v]); m.V.Add(V[3 * v + 1]); m.V.Add(V[3 * v + 2]); }
                    m.T.Add(nv);
                }
                m.P.Add(P[t]);
            }
            return m;
        }
    }
}
