/*
 * Diagnose only counts and marks problems. Repair copies the vertices and triangles into editable
 * lists and then works in a fixed order: weld, drop, snap cracks, orient, fill holes, then turn
 * whole shells by signed volume and nesting depth. The lists origin and how run parallel to the
 * triangle list and are kept aligned through every drop and fill, so each final triangle can carry
 * its source's P and Other entries. Orientation must come before hole finding, because hole loops
 * are read from face winding. The shared helpers are UKey, which packs undirected edges into one
 * long, Edges, which counts each edge's face directions, ShellsOf, a union-find over triangles,
 * and Depths, a ray-parity nesting count.
 */
using System.Globalization;

namespace Cytaren.Core;

/// <summary>
/// Finds what keeps a mesh from being closed, outward-wound solids (Diagnose) and mends it
/// (Repair): welds split corners, drops collapsed and doubled faces, closes cracks, turns faces
/// to agree with their neighbours and each shell outward, and fills holes.
/// </summary>
public static class MeshDoctor
{
    /// <summary>
    /// Counts written into Text use the invariant culture, so for example 1234 reads "1,234" on any
    /// machine.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// How and Origin are indexed by triangle before compaction, and Compacted keeps triangle
    /// order, so they line up with Mesh's triangles.
    /// </summary>
    public sealed class RepairResult
    {
        public Mesh Mesh = null!;
        /// <summary>What was done, in words.</summary>
        public string Text = "";
        /// <summary>Per triangle of Mesh: what happened to it.</summary>
        public RepairedHow[] How = [];
        /// <summary>Per triangle of Mesh: the source triangle, or -1 for a face the repair made.</summary>
        public int[] Origin = [];
    }

    /// <summary>The triangles of each edge-connected shell.</summary>
    public static List<List<int>> ShellsOf(Mesh m)
    {
        // Union-find over triangles: the first triangle seen on each undirected edge is
        // remembered, and every later triangle on that edge is joined to it, including on
        // non-manifold edges and oppositely wound neighbours.
        int nt = m.NT;
        var par = new int[nt];
        for (int i = 0; i < nt; i++) par[i] = i;
        int root(int x) { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; }
        var first = new Dictionary<long, int>(m.T.Count, LongMix.I);
        for (int t = 0; t < nt; t++)
            for (int e = 0; e < 3; e++)
            {
                long k = UKey(m.T[3 * t + e], m.T[3 * t + (e + 1) % 3]);
                if (!first.TryGetValue(k, out int o)) { first[k] = t; continue; }
                int a = root(o), b = root(t);
                if (a != b) par[b] = a;
            }
        // Shells come out in order of their lowest triangle, and each shell's triangles are
        // ascending.
        var byRoot = new Dictionary<int, List<int>>();
        var shells = new List<List<int>>();
        for (int t = 0; t < nt; t++)
        {
            int r = root(t);
            if (!byRoot.TryGetValue(r, out var l)) { byRoot[r] = l = new List<int>(); shells.Add(l); }
            l.Add(t);
        }
        return shells;
    }

    /// <summary>The same triangles over only the vertices they use, renumbered in order of first use.</summary>
    public static Mesh Compacted(Mesh m)
    {
        // map holds -1 until a vertex is first used; for T = [5, 2, 5, …], vertex 5 becomes 0 and
        // vertex 2 becomes 1.
        var r = new Mesh();
        var map = new int[m.NV];
        Array.Fill(map, -1);
        foreach (int v in m.T)
        {
            if (map[v] < 0) { map[v] = r.NV; r.V.Add(m.V[3 * v]); r.V.Add(m.V[3 * v + 1]); r.V.Add(m.V[3 * v + 2]); }
            r.T.Add(map[v]);
        }
        // P is copied only when it holds exactly one entry per triangle.
        if (m.P.Count == m.NT) r.P.AddRange(m.P);
        if (m.Other != null) for (int t = 0; t < m.NT; t++) r.AddOther(m.OtherAt(t));
        return r;
    }

    public static MeshReport Diagnose(Mesh m)
    {
        var r = new MeshReport { Triangles = m.NT, Vertices = m.NV };
        // Flags are OR-ed, so one triangle can carry several problems.
        void mark(int t, MeshProblem p) { r.Problems.TryGetValue(t, out var q); r.Problems[t] = q | p; }

        // Exact coordinate equality: three vertices at one spot count as two unwelded.
        var at = new HashSet<(double, double, double)>();
        for (int v = 0; v < m.NV; v++)
            if (!at.Add((m.V[3 * v], m.V[3 * v + 1], m.V[3 * v + 2]))) r.UnweldedVertices++;

        // Sorted makes the same three corners match in any order or winding; the first face is
        // unmarked and each later repeat is marked.
        var faces = new HashSet<(int, int, int)>();
        for (int t = 0; t < m.NT; t++)
        {
            int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
            if (Degenerate(m, a, b, c)) { r.Degenerate++; mark(t, MeshProblem.Degenerate); }
            if (!faces.Add(Sorted(a, b, c))) { r.DuplicateFaces++; mark(t, MeshProblem.Doubled); }
        }

        // Per undirected edge: its faces and how many run each way.
        var edges = Edges(m);
        var openVerts = new List<(int, int)>();
        foreach (var kv in edges)
        {
            // An edge used once is open, one used more than twice is non-manifold, and one used by
            // two faces running the same way is flipped; fwd 1 with back 1 is sound.
            var (fwd, back, tris) = kv.Value;
            if (fwd + back == 1)
            {
                r.OpenEdges++;
                // The lower corner sits in the high 32 bits of the key.
                openVerts.Add(((int)(kv.Key >> 32), (int)(kv.Key & 0xFFFFFFFFL)));
                foreach (int t in tris) mark(t, MeshProblem.Open);
            }
            else if (fwd + back > 2) { r.NonManifoldEdges++; foreach (int t in tris) mark(t, MeshProblem.NonManifold); }
            else if (fwd == 2 || back == 2) { r.FlippedEdges++; foreach (int t in tris) mark(t, MeshProblem.Flipped); }
        }
        // Hole loops: groups of open edges joined at their corners.
        var par = new Dictionary<int, int>();
        // Path halving: each step points x at its grandparent.
        int root(int x) { while (par[x] != x) x = par[x] = par[par[x]]; return x; }
        foreach (var (a, b) in openVerts)
        {
            par.TryAdd(a, a); par.TryAdd(b, b);
            int ra = root(a), rb = root(b);
            if (ra != rb) par[rb] = ra;
        }
        // Loops are counted as connected groups of open-edge corners, so two holes touching at a
        // corner count as one.
        r.HoleLoops = par.Keys.Select(root).Distinct().Count();

        var shells = ShellsOf(m);
        r.Shells = shells.Count;
        var depth = Depths(m, shells, out var vol);
        for (int s = 0; s < shells.Count; s++)
        {
            // Only shells with negative volume are classed: at odd depth they are voids, otherwise
            // inside-out.
            if (vol[s] >= 0) continue;
            if (depth[s] % 2 == 1) r.Voids++;
            else { r.InsideOutShells++; foreach (int t in shells[s]) mark(t, MeshProblem.InsideOut); }
        }
        return r;
    }

    public static RepairResult Repair(Mesh m, RepairOptions o = null)
    {
        o ??= new RepairOptions();
        var done = new List<string>();
        // Triangles become int arrays so Weld and Orient can rewrite corners in place.
        var V = new List<double>(m.V);
        var tris = new List<int[]>();
        var origin = new List<int>();
        var how = new List<RepairedHow>();
        for (int t = 0; t < m.NT; t++) { tris.Add([m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2]]); origin.Add(t); how.Add(RepairedHow.Kept); }

        // 1. Corners within the weld tolerance become one.
        int welded = Weld(V, tris, how, Enumerable.Range(0, V.Count / 3), o.WeldTolerance);
        if (welded > 0) done.Add(welded.ToString("N0", IC) + " corners welded");
        // Dropping comes after welding because merged corners can collapse a face or make two
        // faces share all three corners.
        Drop(V, tris, origin, how, done);

        // 2. Corners on open edges within the snap tolerance of each other close the crack between them.
        if (o.SnapTolerance > 0)
        {
            var open = new HashSet<int>();
            // Only corners on edges used by a single face take part, so the wider snap tolerance
            // leaves closed surface alone.
            foreach (var kv in Edges(V, tris)) if (kv.Value.fwd + kv.Value.back == 1) { open.Add((int)(kv.Key >> 32)); open.Add((int)(kv.Key & 0xFFFFFFFFL)); }
            int snapped = open.Count == 0 ? 0 : Weld(V, tris, how, open, o.SnapTolerance);
            if (snapped > 0) { done.Add(snapped.ToString("N0", IC) + " corners snapped across cracks"); Drop(V, tris, origin, how, done); }
        }

        // 3. Faces turned to agree with the neighbours they share an edge with.
        int turned = Orient(V, tris, how);
        if (turned > 0) done.Add(turned.ToString("N0", IC) + " faces turned to match their neighbours");

        // 4. Holes filled: a loop of three by one face, longer ones by a fan around their middle.
        if (o.FillHoles)
        {
            int holes = 0, added = 0, skipped = 0;
            foreach (var loop in HoleLoops(V, tris))
            {
                // A MaxHoleEdges of zero or less means no limit.
                if (o.MaxHoleEdges > 0 && loop.Count > o.MaxHoleEdges) { skipped++; continue; }
                holes++;
                // For a loop of five, one centre vertex and five faces are added; faces follow the
                // loop's order, which HoleLoops already gives the filling's winding.
                if (loop.Count == 3) { tris.Add([loop[0], loop[1], loop[2]]); origin.Add(-1); how.Add(RepairedHow.Filled); added++; continue; }
                double x = 0, y = 0, z = 0;
                foreach (int v in loop) { x += V[3 * v]; y += V[3 * v + 1]; z += V[3 * v + 2]; }
                // The centre's index is taken before its coordinates are appended.
                int c = V.Count / 3;
                V.Add(x / loop.Count); V.Add(y / loop.Count); V.Add(z / loop.Count);
                for (int i = 0; i < loop.Count; i++)
                { tris.Add([loop[i], loop[(i + 1) % loop.Count], c]); origin.Add(-1); how.Add(RepairedHow.Filled); added++; }
            }
            if (holes > 0) done.Add(string.Format(IC, "{0} hole{1} filled with {2:N0} faces", holes, holes == 1 ? "" : "s", added));
            if (skipped > 0) done.Add(string.Format(IC, "{0} hole{1} longer than {2} edges left open", skipped, skipped == 1 ? "" : "s", o.MaxHoleEdges));
        }

        // 5. Every shell outward, and every shell inside an odd number of others (a void) inward.
        var mesh = new Mesh { V = V };
        // Filled faces were appended to tris, origin and how together, so triangle t of mesh still
        // matches how[t] and origin[t].
        foreach (var t in tris) mesh.T.AddRange(t);
        var shells = ShellsOf(mesh);
        var depth = Depths(mesh, shells, out var vol);
        int flippedShells = 0;
        for (int s = 0; s < shells.Count; s++)
        {
            // A shell stays as it is when its volume is zero, or negative at odd depth (a void),
            // or positive at even depth; otherwise it is turned. Volume -3 at depth 0 is turned,
            // and at depth 1 it is kept.
            if (vol[s] == 0 || (vol[s] < 0) == (depth[s] % 2 == 1)) continue;
            flippedShells++;
            foreach (int t in shells[s])
            {
                (mesh.T[3 * t + 1], mesh.T[3 * t + 2]) = (mesh.T[3 * t + 2], mesh.T[3 * t + 1]);
                // A filled face keeps the Filled mark even when its shell is turned.
                if (how[t] != RepairedHow.Filled) how[t] = RepairedHow.Turned;
            }
        }
        if (flippedShells > 0) done.Add(flippedShells + " inside-out shell" + (flippedShells == 1 ? "" : "s") + " turned");

        bool hasP = m.P.Count == m.NT;
        for (int t = 0; t < mesh.NT; t++)
        {
            // Faces made by the repair have origin -1 and get null P and Other entries.
            if (hasP) mesh.P.Add(origin[t] < 0 ? null : m.P[origin[t]]);
            if (m.Other != null) mesh.AddOther(origin[t] < 0 ? null : m.OtherAt(origin[t]));
        }
        // Compacting drops the corners no face uses any more, such as those welded away or left by
        // dropped faces.
        var res = new RepairResult { Mesh = Compacted(mesh), How = how.ToArray(), Origin = origin.ToArray() };
        // The closing report re-diagnoses the result, so it tells what still remains.
        res.Text = (done.Count == 0 ? "nothing to repair" : string.Join(", ", done)) + "; now " + Diagnose(res.Mesh).Text;
        return res;
    }

    /// <summary>
    /// The smaller index goes high and the larger low; the uint cast stops sign extension from
    /// filling the high half. UKey(7, 3) = 3 &lt;&lt; 32 | 7.
    /// </summary>
    static long UKey(int a, int b) => a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;

    static (int, int, int) Sorted(int a, int b, int c)
    {
        // Three compare-swaps sort ascending: (3, 1, 2) becomes (1, 3, 2), then (1, 2, 3), and the
        // last swap does nothing.
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }

    static bool Degenerate(IList<double> V, int a, int b, int c)
    {
        // A face is collapsed only on a repeated index or an exactly zero cross product; there is
        // no area tolerance.
        if (a == b || b == c || a == c) return true;
        double ux = V[3 * b] - V[3 * a], uy = V[3 * b + 1] - V[3 * a + 1], uz = V[3 * b + 2] - V[3 * a + 2];
        double vx = V[3 * c] - V[3 * a], vy = V[3 * c + 1] - V[3 * a + 1], vz = V[3 * c + 2] - V[3 * a + 2];
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        return nx * nx + ny * ny + nz * nz == 0;
    }

    static bool Degenerate(Mesh m, int a, int b, int c) => Degenerate(m.V, a, b, c);

    static Dictionary<long, (int fwd, int back, List<int> tris)> Edges(Mesh m)
    {
        var tris = new List<int[]>();
        for (int t = 0; t < m.NT; t++) tris.Add([m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2]]);
        return Edges(m.V, tris);
    }

    /// <summary>Per undirected edge (lower corner in the high half): faces running low to high, high to low, and the faces.</summary>
    static Dictionary<long, (int fwd, int back, List<int> tris)> Edges(List<double> V, List<int[]> tris)
    {
        // The tuple is a value, so it is written back with d[k]; the tris list inside it is shared
        // and is updated by reference.
        var d = new Dictionary<long, (int fwd, int back, List<int> tris)>(LongMix.I);
        for (int t = 0; t < tris.Count; t++)
            for (int e = 0; e < 3; e++)
            {
                int a = tris[t][e], b = tris[t][(e + 1) % 3];
                // An edge from a corner to itself has no direction and is skipped.
                if (a == b) continue;
                long k = UKey(a, b);
                if (!d.TryGetValue(k, out var x)) x = (0, 0, new List<int>(2));
                x.tris.Add(t);
                d[k] = a < b ? (x.fwd + 1, x.back, x.tris) : (x.fwd, x.back + 1, x.tris);
            }
        return d;
    }

    /// <summary>Merges the given corners lying within tol of each other; faces whose corners moved become Moved.</summary>
    static int Weld(List<double> V, List<int[]> tris, List<RepairedHow> how, IEnumerable<int> which, double tol)
    {
        int nv = V.Count / 3;
        var par = new int[nv];
        for (int i = 0; i < nv; i++) par[i] = i;
        int root(int x) { while (par[x] != x) x = par[x] = par[par[x]]; return x; }
        // Cells are tol wide, so any pair within tol lies in neighbouring cells and the 27 cells
        // around v cover it. The 1e-12 floor keeps a zero tolerance from dividing by zero.
        double cell = Math.Max(tol, 1e-12);
        var grid = new Dictionary<(long, long, long), List<int>>();
        int merged = 0;
        foreach (int v in which)
        {
            long gx = (long)Math.Floor(V[3 * v] / cell), gy = (long)Math.Floor(V[3 * v + 1] / cell), gz = (long)Math.Floor(V[3 * v + 2] / cell);
            for (long i = gx - 1; i <= gx + 1; i++)
                for (long j = gy - 1; j <= gy + 1; j++)
                    for (long k = gz - 1; k <= gz + 1; k++)
                    {
                        if (!grid.TryGetValue((i, j, k), out var l)) continue;
                        foreach (int w in l)
                        {
                            double dx = V[3 * v] - V[3 * w], dy = V[3 * v + 1] - V[3 * w + 1], dz = V[3 * v + 2] - V[3 * w + 2];
                            if (dx * dx + dy * dy + dz * dz > tol * tol) continue;
                            // v joins the grid only after its own search, so each pair is tested
                            // once. Chains merge: A near B and B near C puts all three together,
                            // even when A and C are farther than tol apart.
                            int a = root(w), b = root(v);
                            if (a == b) continue;
                            // The lower index always becomes the root, so each merged group maps
                            // to its lowest vertex; merged counts the vertices absorbed.
                            if (a < b) par[b] = a; else par[a] = b;
                            merged++;
                        }
                    }
            if (!grid.TryGetValue((gx, gy, gz), out var own)) grid[(gx, gy, gz)] = own = new List<int>();
            own.Add(v);
        }
        if (merged == 0) return 0;
        for (int t = 0; t < tris.Count; t++)
            for (int c = 0; c < 3; c++)
            {
                int v = tris[t][c], r = root(v);
                if (r == v) continue;
                tris[t][c] = r;
                // Only a Kept face becomes Moved, and only when the corner's position really
                // changed; merging exact duplicates leaves it Kept.
                if (how[t] == RepairedHow.Kept && (V[3 * v] != V[3 * r] || V[3 * v + 1] != V[3 * r + 1] || V[3 * v + 2] != V[3 * r + 2]))
                    how[t] = RepairedHow.Moved;
            }
        return merged;
    }

    /// <summary>Drops collapsed faces and every repeat of a face over the same three corners.</summary>
    static void Drop(List<double> V, List<int[]> tris, List<int> origin, List<RepairedHow> how, List<string> done)
    {
        int collapsed = 0, doubled = 0;
        var seen = new HashSet<(int, int, int)>();
        int n = 0;
        // Compaction in place: n is the write index, so origin and how shift with tris and the
        // first of any repeated face survives.
        for (int t = 0; t < tris.Count; t++)
        {
            var f = tris[t];
            if (Degenerate(V, f[0], f[1], f[2])) { collapsed++; continue; }
            if (!seen.Add(Sorted(f[0], f[1], f[2]))) { doubled++; continue; }
            tris[n] = f; origin[n] = origin[t]; how[n] = how[t]; n++;
        }
        tris.RemoveRange(n, tris.Count - n); origin.RemoveRange(n, origin.Count - n); how.RemoveRange(n, how.Count - n);
        if (collapsed > 0) done.Add(collapsed.ToString("N0", IC) + " collapsed faces removed");
        if (doubled > 0) done.Add(doubled.ToString("N0", IC) + " doubled faces removed");
    }

    /// <summary>Walks each shell across its two-face edges, turning every face that runs a shared edge the same way as the face it was reached from.</summary>
    static int Orient(List<double> V, List<int[]> tris, List<RepairedHow> how)
    {
        // Turning a face only changes tris, never the face lists in edges, so the edge map built
        // up front stays valid for the whole walk.
        var edges = Edges(V, tris);
        var state = new int[tris.Count];     // 0 unseen, 1 seen
        int turned = 0;
        var queue = new Queue<int>();
        for (int s = 0; s < tris.Count; s++)
        {
            if (state[s] != 0) continue;
            state[s] = 1; queue.Enqueue(s);
            while (queue.Count > 0)
            {
                int t = queue.Dequeue();
                for (int e = 0; e < 3; e++)
                {
                    int a = tris[t][e], b = tris[t][(e + 1) % 3];
                    var x = edges[UKey(a, b)];
                    // Only edges with exactly two faces carry orientation; open and non-manifold
                    // edges stop the walk.
                    if (x.tris.Count != 2) continue;
                    int u = x.tris[0] == t ? x.tris[1] : x.tris[0];
                    // Each face is settled by whichever neighbour reaches it first and is never
                    // revisited.
                    if (state[u] != 0) continue;
                    state[u] = 1;
                    // u must run b -> a; if it runs a -> b it is turned.
                    var f = tris[u];
                    // For example t has a -> b and u = (a, b, x): u runs the same way and becomes
                    // (a, x, b), which runs b -> a.
                    bool same = (f[0] == a && f[1] == b) || (f[1] == a && f[2] == b) || (f[2] == a && f[0] == b);
                    if (same)
                    {
                        (f[1], f[2]) = (f[2], f[1]);
                        if (how[u] != RepairedHow.Filled) how[u] = RepairedHow.Turned;
                        turned++;
                    }
                    queue.Enqueue(u);
                }
            }
        }
        return turned;
    }

    /// <summary>Loops of open edges, each wound the way the face that fills it must run.</summary>
    static List<List<int>> HoleLoops(List<double> V, List<int[]> tris)
    {
        // An open edge a -> b of a face is crossed b -> a by the filling.
        var next = new Dictionary<int, List<int>>();
        foreach (var kv in Edges(V, tris))
        {
            if (kv.Value.fwd + kv.Value.back != 1) continue;
            int lo = (int)(kv.Key >> 32), hi = (int)(kv.Key & 0xFFFFFFFFL);
            // fwd == 1 means the single face ran low to high, so a = lo and b = hi.
            int a = kv.Value.fwd == 1 ? lo : hi, b = kv.Value.fwd == 1 ? hi : lo;
            if (!next.TryGetValue(b, out var l)) next[b] = l = new List<int>();
            l.Add(a);
        }
        var loops = new List<List<int>>();
        // Each start is drained until it has no outgoing edges; an edge is removed when followed,
        // so it is used only once.
        foreach (int start in next.Keys.ToList())
        {
            while (next.TryGetValue(start, out var outs) && outs.Count > 0)
            {
                var loop = new List<int> { start };
                int v = start;
                while (true)
                {
                    // A dead end abandons the loop, and the edges it already consumed are not used
                    // again.
                    if (!next.TryGetValue(v, out var o) || o.Count == 0) { loop = null; break; }
                    int w = o[^1]; o.RemoveAt(o.Count - 1);
                    if (w == start) break;
                    // A corner met twice closes a smaller loop first.
                    int seen = loop.IndexOf(w);
                    // The part from w's first visit forms its own loop; the walk then continues
                    // from w with the prefix kept.
                    if (seen >= 0) { loops.Add(loop.GetRange(seen, loop.Count - seen)); loop.RemoveRange(seen + 1, loop.Count - seen - 1); v = w; continue; }
                    loop.Add(w); v = w;
                }
                if (loop != null && loop.Count >= 3) loops.Add(loop);
            }
        }
        return loops;
    }

    /// <summary>Signed volume of each shell, and how many other shells hold a corner of it inside.</summary>
    static int[] Depths(Mesh m, List<List<int>> shells, out double[] vol)
    {
        vol = new double[shells.Count];
        var parts = new Mesh[shells.Count];
        for (int s = 0; s < shells.Count; s++)
        {
            // Each part shares m's vertex list and holds only its shell's triangles; Volume gives
            // a signed value.
            parts[s] = new Mesh { V = m.V };
            foreach (int t in shells[s]) { parts[s].T.Add(m.T[3 * t]); parts[s].T.Add(m.T[3 * t + 1]); parts[s].T.Add(m.T[3 * t + 2]); }
            vol[s] = parts[s].Volume();
        }
        var depth = new int[shells.Count];
        // With fewer than two shells, every depth stays zero.
        if (shells.Count < 2) return depth;
        // The direction lies off the coordinate axes, so the ray is less likely to run along
        // axis-aligned edges or faces, where a hit could count twice or not at all.
        var dir = G3.Norm(new[] { 1.0, 0.000123, 0.000371 });
        var lo = new double[shells.Count][]; var hi = new double[shells.Count][];
        for (int s = 0; s < shells.Count; s++) parts[s].BBox(out lo[s], out hi[s]);
        for (int s = 0; s < shells.Count; s++)
        {
            // Each shell is tested through one point, the first corner of its first triangle.
            int v = parts[s].T[0];
            var p = new[] { m.V[3 * v], m.V[3 * v + 1], m.V[3 * v + 2] };
            for (int o = 0; o < shells.Count; o++)
            {
                // Only a shell whose box holds the corner can hold it.
                if (o == s || p[0] < lo[o][0] || p[0] > hi[o][0] || p[1] < lo[o][1] || p[1] > hi[o][1] || p[2] < lo[o][2] || p[2] > hi[o][2]) continue;
                // Hits within 1e-9 of the start are ignored, so the point's own surface doesn't
                // count; an odd number of hits puts the point inside shell o.
                if (parts[o].RayHits(p, dir).Count(t => t > 1e-9) % 2 == 1) depth[s]++;
            }
        }
        return depth;
    }
}
