using Clipper2Lib;

namespace Cytaren.Core;

/// <summary>
/// One cell: a shape in plan, extruded from Z0 to Z1.
/// </summary>
public sealed class StepCell(PathsD shape, double z0, double z1)
{
    /// <summary>
    /// Build skips the cell unless Z1 exceeds Z0 by at least 1e-6.
    /// </summary>
    public PathsD Shape = shape;
    public double Z0 = z0;
    public double Z1 = z1;
}

/// <summary>Builds a snapped stepped solid from output-cell prisms.</summary>
public static class Stepped
{
    /// <summary>
    /// Cell indexes cells; P is in micrometres.
    /// </summary>
    sealed class Loop { public int Cell; public List<(long x, long y)> P; }

    /// <summary>
    /// Every region of every cell gets a top and a bottom cap. Each loop edge gets a wall over the
    /// cell's span, less the span of the cell whose loop runs the same edge the other way, split at
    /// the heights of all cells meeting at its ends. Vertices where surfaces only touch are split
    /// afterwards.
    /// </summary>
    public static Mesh Build(IList<StepCell> cells, int snap = 10)
    {
        // Loops: every region's outline and holes, on a snapped grid so adjacent cells share exact
        // corners. Features narrower than the snap are opened away.
        var loops = new List<Loop>();
        var caps = new List<(int cell, int outer, List<int> holes)>();
        for (int ci = 0; ci < cells.Count; ci++)
        {
            // Cells thinner than 1e-6 are dropped whole: they get no caps, no walls, and add no
            // break heights to their neighbours.
            if (cells[ci].Z1 - cells[ci].Z0 < 1e-6) continue;
            // Snap is in micrometres and the shape is in model units, so snap 10 opens by 0.01
            // units.
            double m = snap / 1000.0;
            var eroded = Clip.Offset(Clip.Offset(cells[ci].Shape, -m), m);
            foreach (var r in Clip.Regions(eroded))
            {
                // Outer rings are counter-clockwise and holes clockwise, so the region always lies
                // left of every loop edge.
                var outerP = ToMicrons(Poly.Ccw(r.Outer));
                if (outerP.Count < 3) continue;
                loops.Add(new Loop { Cell = ci, P = outerP });
                int oi = loops.Count - 1;
                var hole = new List<int>();
                foreach (var h in r.Holes)
                {
                    var hp = ToMicrons(Poly.Cw(h));
                    if (hp.Count < 3) continue;
                    loops.Add(new Loop { Cell = ci, P = hp });
                    hole.Add(loops.Count - 1);
                }
                caps.Add((ci, oi, hole));
            }
        }
        SnapCorners(loops, snap);
        // The tolerance is never below 1.5 µm; with snap 10 it is 6 µm.
        InsertTJunctions(loops, Math.Max(1.5, snap * 0.6));

        // Directed edges. Where the reverse edge belongs to another cell, only the part of the wall
        // that cell does not cover is built.
        var dir = new Dictionary<((long, long), (long, long)), int>();
        var zset = new Dictionary<(long, long), SortedSet<double>>();
        foreach (var l in loops)
            for (int i = 0; i < l.P.Count; i++)
            {
                // Key is the directed edge, so a neighbour running the same edge the other way is
                // found by looking up (b, a).
                dir[(l.P[i], l.P[(i + 1) % l.P.Count])] = l.Cell;
                // Every corner collects the heights of all cells touching it, so walls and caps
                // there get matching vertices.
                if (!zset.TryGetValue(l.P[i], out var s)) zset[l.P[i]] = s = [];
                s.Add(cells[l.Cell].Z0); s.Add(cells[l.Cell].Z1);
            }

        var mesh = new Mesh();
        var triCell = new List<int>();
        foreach (var (ci, outer, holes) in caps)
        {
            // triCell gets one entry per triangle, in mesh order, so SplitPinches can tell cells
            // apart.
            Cap(mesh, loops, (ci, outer, holes), cells[ci]);
            while (triCell.Count < mesh.NT) triCell.Add(ci);
        }

        // Every wall is split at every height where the cells meet around it.
        foreach (var l in loops)
        {
            var c = cells[l.Cell];
            for (int i = 0; i < l.P.Count; i++)
            {
                var a = l.P[i]; var b = l.P[(i + 1) % l.P.Count];
                // Example: own span 0..10, neighbour 0..4 gives a wall over 4..10 only. A reverse
                // edge in the same cell has an equal span, so no wall is built.
                foreach (var (z0, z1) in dir.TryGetValue((b, a), out int other)
                                            ? Minus(c.Z0, c.Z1, cells[other].Z0, cells[other].Z1)
                                            : [(c.Z0, c.Z1)])
                    Wall(mesh, a, b, z0, z1, zset[a], zset[b]);
                while (triCell.Count < mesh.NT) triCell.Add(l.Cell);
            }
        }
        // Runs last because it needs every triangle and its cell.
        SplitPinches(mesh, triCell);
        return mesh;
    }

    /// <summary>
    /// Vertices on edges shared by more than two triangles are split. The triangles around such a
    /// vertex are grouped across the edges at the vertex that either have exactly two triangles or
    /// join triangles of the same cell; every group but the first gets its own copy of the vertex.
    /// </summary>
    static void SplitPinches(Mesh m, List<int> triCell)
    {
        var edgeTris = new Dictionary<(int, int), List<int>>();
        for (int t = 0; t < m.NT; t++)
            for (int k = 0; k < 3; k++)
            {
                int u = m.T[3 * t + k], v = m.T[3 * t + (k + 1) % 3];
                var key = u < v ? (u, v) : (v, u);
                if (!edgeTris.TryGetValue(key, out var l)) edgeTris[key] = l = [];
                l.Add(t);
            }

        var seeds = new HashSet<int>();
        foreach (var kv in edgeTris)
            if (kv.Value.Count > 2) { seeds.Add(kv.Key.Item1); seeds.Add(kv.Key.Item2); }
        if (seeds.Count == 0) return;

        var tv = new Dictionary<int, List<int>>();
        for (int t = 0; t < m.NT; t++)
            for (int k = 0; k < 3; k++)
            {
                int v = m.T[3 * t + k];
                if (seeds.Contains(v)) { if (!tv.TryGetValue(v, out var l)) tv[v] = l = []; l.Add(t); }
            }

        // Changes are applied only after all seeds are grouped, so renumbering one vertex cannot
        // alter another vertex's grouping.
        var tris = m.T.ToArray(); // snapshot: every fan is measured on the original vertex indices
        var changes = new List<(int t, int from, int to)>();
        foreach (var (v, inc) in tv)
        {
            var parent = inc.ToDictionary(f => f, f => f);
            // Union-find over the triangles around v, with path compression.
            int Root(int f) => parent[f] == f ? f : parent[f] = Root(parent[f]);
            foreach (var t in inc)
                for (int k = 0; k < 3; k++)
                {
                    int u = tris[3 * t + k], w = tris[3 * t + (k + 1) % 3];
                    if (u != v && w != v) continue;
                    foreach (var o in edgeTris[u < w ? (u, w) : (w, u)])
                    {
                        // Only triangles that also use v are joined.
                        if (o == t || !parent.ContainsKey(o)) continue;
                        // Manifold edges always join; an edge with more than two triangles joins
                        // only triangles of the same cell.
                        if (edgeTris[u < w ? (u, w) : (w, u)].Count == 2 || triCell[o] == triCell[t])
                            parent[Root(t)] = Root(o);
                    }
                }
            var groups = inc.GroupBy(Root).ToList();
            // GroupBy keeps first-seen order, so the group holding the first incident triangle
            // keeps v.
            foreach (var g in groups.Skip(1)) // the first keeps v; every other group gets a fresh copy
            {
                int nv = m.NV;
                // The copy has the same position; nv relies on NV counting vertices before this
                // add.
                m.V.Add(m.V[3 * v]); m.V.Add(m.V[3 * v + 1]); m.V.Add(m.V[3 * v + 2]);
                foreach (int t in g) changes.Add((t, v, nv));
            }
        }
        foreach (var (t, from, to) in changes)
            for (int k = 0; k < 3; k++)
                if (m.T[3 * t + k] == from) m.T[3 * t + k] = to;
    }

    /// <summary>Ring in micrometres, without consecutive or closing duplicates.</summary>
    static List<(long x, long y)> ToMicrons(List<V2> p)
    {
        var o = new List<(long, long)>();
        foreach (var v in p)
        {
            // One unit is 1000 µm; 0.0123 becomes 12.
            var q = ((long)Math.Round(v.X * 1000), (long)Math.Round(v.Y * 1000));
            if (o.Count == 0 || o[^1] != q) o.Add(q);
        }
        while (o.Count > 1 && o[0] == o[^1]) o.RemoveAt(o.Count - 1);
        return o;
    }

    /// <summary>
    /// Corners within snap of one another are joined into one point. Each loop is then mapped onto
    /// the joined points, and consecutive duplicates and back-and-forth spikes are removed; a loop
    /// left with fewer than three points is emptied.
    /// </summary>
    static void SnapCorners(List<Loop> loops, int snap)
    {
        var pts = loops.SelectMany(l => l.P).Distinct().ToList();
        var parent = new Dictionary<(long, long), (long, long)>();
        foreach (var p in pts) parent[p] = p;

        (long, long) Find((long, long) x)
        {
            // Path halving: every step points a node at its grandparent.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }

        // Buckets of the snap size; each point is compared with those already in the 3×3 neighbourhood.
        var grid = new Dictionary<(long, long), List<(long, long)>>();
        foreach (var p in pts)
        {
            // Buckets are snap wide, so any point within snap lies in the 3×3 neighbourhood.
            var g = (FloorDiv(p.Item1, snap), FloorDiv(p.Item2, snap));
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue((g.Item1 + dx, g.Item2 + dy), out var near))
                        foreach (var q in near)
                        {
                            long adx = p.Item1 - q.Item1, ady = p.Item2 - q.Item2;
                            // The long cast keeps snap² from overflowing int. With snap 10, (0,0)
                            // and (6,8) join: 36 + 64 = 100.
                            if (adx * adx + ady * ady <= (long)snap * snap)
                            {
                                var r1 = Find(p); var r2 = Find(q);
                                // Joins are transitive, so a chain of close points can merge
                                // corners farther apart than snap.
                                if (r1 != r2) parent[r1] = r2;
                            }
                        }
            if (!grid.TryGetValue(g, out var here)) grid[g] = here = [];
            here.Add(p);
        }

        foreach (var l in loops)
        {
            var p = l.P.Select(Find).ToList();
            bool changed = true;
            while (changed && p.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < p.Count && p.Count >= 3; i++)
                {
                    int n = p.Count;
                    if (p[i] == p[(i + 1) % n]) { p.RemoveAt((i + 1) % n); changed = true; break; }
                    // A back-and-forth spike x, y, x removes y and one x.
                    if (p[(i + n - 1) % n] == p[(i + 1) % n])
                    {
                        int j = (i + 1) % n;
                        // The higher index is removed first so the lower one stays valid.
                        if (j > i) { p.RemoveAt(j); p.RemoveAt(i); } else { p.RemoveAt(i); p.RemoveAt(j); }
                        changed = true; break;
                    }
                }
            }
            // An emptied loop adds no edges, and Cap skips it.
            l.P = p.Count >= 3 ? p : [];
        }
    }

    /// <summary>
    /// Rounds toward negative infinity: FloorDiv(-5, 10) is -1, not 0.
    /// </summary>
    static long FloorDiv(long a, long b) => (long)Math.Floor((double)a / b);

    /// <summary>
    /// Every loop corner that lies within tol of a loop edge, strictly between its ends, becomes a
    /// vertex of that edge, so walls of neighbouring cells share their vertices.
    /// </summary>
    static void InsertTJunctions(List<Loop> loops, double tol)
    {
        // Only corners present before insertion are candidates, and a loop's own corners can split
        // its own edges.
        var pts = loops.SelectMany(l => l.P).Distinct().ToList();
        var bucket = new Dictionary<(long, long), List<(long x, long y)>>();
        foreach (var p in pts)
        {
            // Buckets are 1000 µm wide. The search widens an edge's box by one bucket, so corners
            // farther off than that are never tested.
            var k = (Floor(p.Item1), Floor(p.Item2));
            if (!bucket.TryGetValue(k, out var l)) bucket[k] = l = [];
            l.Add(p);
        }
        foreach (var l in loops)
        {
            var outP = new List<(long, long)>();
            for (int i = 0; i < l.P.Count; i++)
            {
                var a = l.P[i]; var b = l.P[(i + 1) % l.P.Count];
                outP.Add(a);
                double ex = b.Item1 - a.Item1, ey = b.Item2 - a.Item2, d2 = ex * ex + ey * ey;
                if (d2 < 1) continue; // shorter than a micron: nothing to split
                var ins = new List<(double t, (long x, long y) p)>();
                for (long bi = Floor(Math.Min(a.Item1, b.Item1)) - 1; bi <= Floor(Math.Max(a.Item1, b.Item1)) + 1; bi++)
                    for (long bj = Floor(Math.Min(a.Item2, b.Item2)) - 1; bj <= Floor(Math.Max(a.Item2, b.Item2)) + 1; bj++)
                    {
                        if (!bucket.TryGetValue((bi, bj), out var here)) continue;
                        foreach (var p in here)
                        {
                            if (p == a || p == b) continue;
                            // t is the position of p's projection along a→b, from 0 at a to 1 at
                            // b.
                            double t = ((p.x - a.Item1) * ex + (p.y - a.Item2) * ey) / d2;
                            if (t <= 0 || t >= 1) continue;
                            // Perpendicular distance from p to the line; p is inserted at its own
                            // coordinates, not projected.
                            if (Math.Abs(((p.x - a.Item1) * ey - (p.y - a.Item2) * ex) / Math.Sqrt(d2)) > tol) continue;
                            ins.Add((t, p));
                        }
                    }
                // Sorted by t so inserted points follow the edge direction.
                foreach (var (_, p) in ins.OrderBy(f => f.t))
                    if (outP[^1] != p) outP.Add(p);
            }
            l.P = outP;
        }
    }

    static long Floor(long micron) => (long)Math.Floor(micron / 1000.0);

    /// <summary>
    /// Span [a0,a1] minus [b0,b1], in order.
    /// </summary>
    static List<(double, double)> Minus(double a0, double a1, double b0, double b1)
    {
        var o = new List<(double, double)>();
        // Spans that only touch leave the wall whole.
        if (b1 <= a0 || b0 >= a1) { o.Add((a0, a1)); return o; }
        // Pieces within 1e-7 of zero height are dropped. Example: 0..10 minus 4..6 gives 0..4 and
        // 6..10.
        if (b0 > a0 + 1e-7) o.Add((a0, b0));
        if (b1 < a1 - 1e-7) o.Add((b1, a1));
        return o;
    }

    /// <summary>
    /// Top and bottom caps of one region.
    /// </summary>
    static void Cap(Mesh m, List<Loop> loops, (int cell, int outer, List<int> holes) cap, StepCell c)
    {
        if (loops[cap.outer].P.Count < 3) return;
        var holes = cap.holes.Where(h => loops[h].P.Count >= 3).ToList();
        var f = new List<double>(); var holeIdx = new List<int>();
        foreach (var (x, y) in loops[cap.outer].P) { f.Add(x / 1000.0); f.Add(y / 1000.0); }
        // holeIdx holds each hole's starting vertex index, not its coordinate offset.
        foreach (int h in holes) { holeIdx.Add(f.Count / 2); foreach (var (x, y) in loops[h].P) { f.Add(x / 1000.0); f.Add(y / 1000.0); } }
        var tris = Earcut.Run(f, holeIdx);
        Earcut.RemoveSlivers(f.ToArray(), tris, 0.0001);
        // Vertex index range of each ring in the flattened coordinates.
        var rings = new List<int[]>(); int acc = 0;
        // Rings follow the same order and filtered holes as f, so the index ranges match.
        foreach (int idx in new[] { cap.outer }.Concat(holes))
        { rings.Add(Enumerable.Range(acc, loops[idx].P.Count).ToArray()); acc += loops[idx].P.Count; }
        RestoreSkipped(tris, rings);
        int nv = f.Count / 2;
        var vTop = new int[nv]; var vBot = new int[nv];
        for (int i = 0; i < nv; i++)
        {
            vTop[i] = m.Vert(f[2 * i], f[2 * i + 1], c.Z1);
            vBot[i] = m.Vert(f[2 * i], f[2 * i + 1], c.Z0);
        }
        for (int t = 0; t < tris.Count; t += 3)
        {
            m.Tri(vTop[tris[t]], vTop[tris[t + 1]], vTop[tris[t + 2]]);
            // Reversed order so the bottom faces opposite to the top.
            m.Tri(vBot[tris[t + 2]], vBot[tris[t + 1]], vBot[tris[t]]);
        }
    }

    /// <summary>
    /// Ring vertices missing from the triangulation are put back: where two consecutive kept vertices
    /// of a ring form an edge of a triangle, that triangle is replaced by a fan from its third vertex
    /// over the skipped ring vertices between them.
    /// </summary>
    internal static void RestoreSkipped(List<int> tris, List<int[]> rings)
    {
        var keep = new HashSet<int>(tris);
        var edge = new Dictionary<(int, int), int>();
        for (int t = 0; t < tris.Count; t += 3)
            for (int k = 0; k < 3; k++) edge[(tris[t + k], tris[t + (k + 1) % 3])] = t;
        var add = new List<int>(); var done = new HashSet<int>();
        foreach (var r in rings)
        {
            var kept = r.Where(keep.Contains).ToList();
            // Rings that are complete, or have fewer than two kept vertices, are left alone.
            if (kept.Count < 2 || kept.Count == r.Length) continue;
            int n = r.Length; var ix = new Dictionary<int, int>();
            for (int i = 0; i < n; i++) ix[r[i]] = i;
            for (int i = 0; i < kept.Count; i++)
            {
                int a = kept[i], b = kept[(i + 1) % kept.Count];
                var skip = new List<int>();
                for (int k = (ix[a] + 1) % n; k != ix[b]; k = (k + 1) % n) skip.Add(r[k]);
                if (skip.Count == 0) continue;
                bool forward;
                if (edge.TryGetValue((a, b), out int t)) forward = true;
                else if (edge.TryGetValue((b, a), out t)) forward = false;
                else continue;
                // Each triangle is replaced at most once.
                if (done.Contains(t)) continue;
                int third = tris[t] != a && tris[t] != b ? tris[t] : tris[t + 1] != a && tris[t + 1] != b ? tris[t + 1] : tris[t + 2];
                var strip = new List<int> { a };
                strip.AddRange(skip);
                strip.Add(b);
                // Reversal keeps the fan wound the same way as the triangle it replaces.
                if (!forward) strip.Reverse();
                for (int k = 0; k + 1 < strip.Count; k++) { add.Add(strip[k]); add.Add(strip[k + 1]); add.Add(third); }
                done.Add(t);
            }
        }
        if (done.Count == 0) return;
        var keepT = new List<int>();
        for (int t = 0; t < tris.Count; t += 3) if (!done.Contains(t)) { keepT.Add(tris[t]); keepT.Add(tris[t + 1]); keepT.Add(tris[t + 2]); }
        keepT.AddRange(add);
        tris.Clear(); tris.AddRange(keepT);
    }

    /// <summary>
    /// Wall over one loop edge from z0 to z1, triangulated between the break heights at either end.
    /// </summary>
    static void Wall(Mesh m, (long x, long y) a, (long x, long y) b, double z0, double z1, SortedSet<double> za, SortedSet<double> zb)
    {
        var ba = Breaks(za, z0, z1); var bb = Breaks(zb, z0, z1);
        double ax = a.x / 1000.0, ay = a.y / 1000.0, bx = b.x / 1000.0, by = b.y / 1000.0;
        for (int i = 0, j = 0; i < ba.Count - 1 || j < bb.Count - 1; )
        {
            // Merges the two break lists, advancing the side whose next break is lower; ties go to
            // b. Example: a breaks 0,5,10 and b breaks 0,10 give 3 triangles.
            if (i == ba.Count - 1 || j < bb.Count - 1 && bb[j + 1] <= ba[i + 1])
            {
                m.Tri(m.Vert(ax, ay, ba[i]), m.Vert(bx, by, bb[j]), m.Vert(bx, by, bb[j + 1]));
                j++;
            }
            else
            {
                m.Tri(m.Vert(ax, ay, ba[i]), m.Vert(bx, by, bb[j]), m.Vert(ax, ay, ba[i + 1]));
                i++;
            }
        }
    }

    static List<double> Breaks(SortedSet<double> zs, double z0, double z1)
    {
        var o = new List<double> { z0 };
        // Heights within 1e-7 of either end are skipped so no triangle has zero height.
        foreach (double z in zs) if (z > z0 + 1e-7 && z < z1 - 1e-7) o.Add(z);
        o.Add(z1);
        return o;
    }
}
