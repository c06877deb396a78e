using System.Globalization;
using System.Text;

namespace Cytaren.Core;

public class Mesh
{
    /// <summary>
    /// Vertex coordinates, flat: vertex i is V[3i], V[3i+1], V[3i+2].
    /// </summary>
    public List<double> V = new();
    /// <summary>
    /// Three vertex indices per triangle. Validate requires each one to lie in [0, NV).
    /// </summary>
    public List<int> T = new();
    // Per-triangle paint state. Most faces carry no paint or one of a few
    // distinct values. Anything that depends on the paint value, such as
    // mirroring, is worked out once per distinct string rather than once per
    // face; see PaintGeo.
    public PaintList P = new();
    // Per-triangle region paint that has no BambuStudio mapping. It runs
    // parallel to T/3. null = no triangle has such a paint (the common case,
    // with no allocation). It is kept apart from P so every existing P reader
    // (PaintGeo, the exporter's paint translation) stays untouched.
    public List<OtherPaint>? Other;

    /// <summary>
    /// Maps a WeldKey to the vertex that first claimed it. Only Vert fills it, so vertices added
    /// straight to V are never matched. CollapseShortEdges clears it because it renumbers vertices.
    /// </summary>
    private Dictionary<long, int>? weld;

    public int NV => V.Count / 3;
    public int NT => T.Count / 3;

    // The region paint of a triangle, or null when it has none. The store is
    // allocated lazily and only covers triangles up to the last one that has a
    // value. Everything past it is an implicit null.
    public OtherPaint? OtherAt(int t) => Other != null && t < Other.Count ? Other[t] : null;

    /// <summary>
    /// Call this after the triangle is appended to T, because the value lands at index NT-1.
    /// Example: with NT = 5 and an empty store, four nulls are padded and the value goes at index
    /// 4. A null with no store allocated stores nothing.
    /// </summary>
    public void AddOther(OtherPaint? o)
    {
        if (Other == null)
        {
            if (o == null) return;
            Other = new List<OtherPaint>();
        }
        while (Other.Count < NT - 1) Other.Add(null);      // default for earlier faces
        Other.Add(o);
    }

    /// <summary>
    /// m[0..8] is the linear part, with row i at m[3i..3i+2], and m[9..11] is the translation. This
    /// returns a new mesh and leaves this one unchanged. The result starts with no weld table.
    /// </summary>
    public Mesh Transformed(double[] m)             // row-vector [x y z 1] * m
    {
        var r = new Mesh();
        r.V.Capacity = V.Count;
        for (int i = 0; i < V.Count; i += 3)
        {
            double x = V[i], y = V[i + 1], z = V[i + 2];
            r.V.Add(m[0] * x + m[3] * y + m[6] * z + m[9]);
            r.V.Add(m[1] * x + m[4] * y + m[7] * z + m[10]);
            r.V.Add(m[2] * x + m[5] * y + m[8] * z + m[11]);
        }
        r.T.AddRange(T); r.P.AddRange(P);
        // A negative determinant means the transform mirrors, which reverses every triangle's
        // winding. Swapping two corners restores the facing. Example: a scale of (-1, 1, 1) gives
        // det = -1.
        double det = m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
        if (det < 0) for (int t = 0; t < r.T.Count; t += 3) { int u = r.T[t + 1]; r.T[t + 1] = r.T[t + 2]; r.T[t + 2] = u; }
        // Region paint is mirrored along with a mirroring transform and is
        // otherwise copied unchanged.
        if (Other != null) r.Other = det < 0 ? Other.Select(o => o?.Mirrored()).ToList() : new List<OtherPaint?>(Other);
        return r;
    }

    /// <summary>
    /// Paint strings are replaced by their mirrored form only when mirrorPaint is set and the
    /// transform mirrors. Otherwise they are copied as they are.
    /// </summary>
    public Mesh Transformed(double[] m, bool mirrorPaint)
    {
        var r = Transformed(m);
        if (!mirrorPaint) return r;
        double det = m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
        if (det >= 0) return r;
        // Each distinct string is mirrored once and the result is reused,
        // rather than mirroring every face's copy of the string.
        var list = new PaintList { Capacity = P.Count };
        var mirrored = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in P) list.Add(p == null ? null : mirrored.TryGetValue(p, out var found) ? found : mirrored[p] = PaintGeo.Mirror(p));
        r.P = list;
        return r;
    }
    public void Translate(double dx, double dy, double dz)
    {
        for (int i = 0; i < V.Count; i += 3) { V[i] += dx; V[i + 1] += dy; V[i + 2] += dz; }
        // Re-key the weld table at the moved positions so later Vert calls match them.
        if (weld != null)
        {
            var w = new Dictionary<long, int>(LongMix.I);
            foreach (int i in weld.Values) w.TryAdd(WeldKey(V[3 * i], V[3 * i + 1], V[3 * i + 2]), i);
            weld = w;
        }
    }

    public void BBox(out double[] mn, out double[] mx)
    {
        // On an empty mesh mn stays at 1e30 and mx at -1e30, so mn > mx marks it as empty.
        mn = new[] { 1e30, 1e30, 1e30 }; mx = new[] { -1e30, -1e30, -1e30 };
        for (int i = 0; i < V.Count; i += 3) for (int k = 0; k < 3; k++)
        {
            double v = V[i + k]; if (v < mn[k]) mn[k] = v; if (v > mx[k]) mx[k] = v;
        }
    }
    public void Bounds(out double[] lo, out double[] hi) => BBox(out lo, out hi);

    /// <summary>
    /// Sums a·(b×c)/6 over tetrahedra from the origin. This is the enclosed volume only for a
    /// closed surface. Faces wound counter-clockwise seen from outside give a positive result, and
    /// inward winding gives a negative one.
    /// </summary>
    public double Volume()
    {
        double v = 0;
        for (int i = 0; i < T.Count; i += 3)
        {
            int a = 3 * T[i], b = 3 * T[i + 1], c = 3 * T[i + 2];
            v += V[a] * (V[b + 1] * V[c + 2] - V[b + 2] * V[c + 1])
               - V[a + 1] * (V[b] * V[c + 2] - V[b + 2] * V[c])
               + V[a + 2] * (V[b] * V[c + 1] - V[b + 1] * V[c]);
        }
        return v / 6;
    }
    public double SurfaceArea()
    {
        double s = 0;
        for (int i = 0; i < T.Count; i += 3)
        {
            int a = 3 * T[i], b = 3 * T[i + 1], c = 3 * T[i + 2];
            double ux = V[b] - V[a], uy = V[b + 1] - V[a + 1], uz = V[b + 2] - V[a + 2];
            double vx = V[c] - V[a], vy = V[c + 1] - V[a + 1], vz = V[c + 2] - V[a + 2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            // The cross product's length is twice the triangle's area. Example: legs of 3 and 4
            // give 12, so the area is 6.
            s += Math.Sqrt(nx * nx + ny * ny + nz * nz);
        }
        return s / 2;
    }

    // Number of directed edges that lack a matching opposite. 0 = closed surface.
    public int OpenEdges()
    {
        // Directed edge a->b is keyed with a in the high 32 bits. A key is open when its count
        // differs from its reverse's count. Example: a->b used twice against one b->a adds 2, one
        // for each direction.
        var cnt = new Dictionary<long, int>(T.Count, LongMix.I);
        for (int i = 0; i < T.Count; i += 3)
            for (int e = 0; e < 3; e++)
            {
                long a = T[i + e], b = T[i + (e + 1) % 3];
                long k = a << 32 | b;
                cnt.TryGetValue(k, out int n); cnt[k] = n + 1;
            }
        int bad = 0;
        foreach (var kv in cnt)
        {
            long k = kv.Key, rev = ((k & 0xFFFFFFFFL) << 32) | (k >> 32);
            cnt.TryGetValue(rev, out int m);
            if (m != kv.Value) bad++;
        }
        return bad;
    }

    // Geometric identity of each open edge: its endpoint positions, hashed.
    public HashSet<long> OpenEdgeKeys()
    {
        var s = new HashSet<long>();
        foreach (var e in OpenEdgeList()) s.Add(EdgeKey(e.Key, e.Value));
        return s;
    }

    // Open edges whose geometric identity key is absent from the given set.
    public int OpenEdgesNotIn(HashSet<long>? known)
    {
        int n = 0;
        foreach (var e in OpenEdgeList())
            if (known == null || !known.Contains(EdgeKey(e.Key, e.Value))) n++;
        return n;
    }

    private List<KeyValuePair<int, int>> OpenEdgeList()
    {
        var cnt = new Dictionary<long, int>(T.Count, LongMix.I);
        for (int i = 0; i < T.Count; i += 3)
            for (int e = 0; e < 3; e++)
            {
                long a = T[i + e], b = T[i + (e + 1) % 3];
                long k = a << 32 | b;
                cnt.TryGetValue(k, out int n); cnt[k] = n + 1;
            }
        var open = new List<KeyValuePair<int, int>>();
        foreach (var kv in cnt)
        {
            long a = kv.Key >> 32, b = kv.Key & 0xFFFFFFFFL;
            cnt.TryGetValue((b << 32) | a, out int m);
            if (m != kv.Value) open.Add(new KeyValuePair<int, int>((int)a, (int)b));
        }
        return open;
    }

    // Hash the coordinates of both endpoints, in edge order.
    private long EdgeKey(int a, int b)
    {
        ulong h = 0x9E3779B97F4A7C15UL;
        for (int k = 0; k < 3; k++) h = MixD(h, V[3 * a + k]);
        for (int k = 0; k < 3; k++) h = MixD(h, V[3 * b + k]);
        return (long)h;
    }

    private static ulong MixD(ulong h, double d)
    {
        // Mix the bits of one coordinate into h (-0 and +0 hash alike)
        long u = BitConverter.DoubleToInt64Bits(d == 0 ? 0.0 : d) ^ (long)h;
        unchecked { u *= -4658895280553007687L; }
        unchecked { u = (u ^ (u >>> 31)) * -7723592293110705685L; }
        unchecked { return (ulong)((u ^ (u >>> 29)) + 7146057691288625177L); }
    }

    // Count undirected edges that are not shared by exactly two faces. 0 = closed 2-manifold.
    public int NonManifoldEdges()
    {
        // A one-face boundary edge counts here, as does an edge on three or more faces. The lower
        // index goes high so that both directions share one key.
        var cnt = new Dictionary<long, int>(T.Count, LongMix.I);
        for (int i = 0; i < T.Count; i += 3)
            for (int e = 0; e < 3; e++)
            {
                long a = T[i + e], b = T[i + (e + 1) % 3];
                long lo = a < b ? (a << 32) | b : (b << 32) | a;
                cnt.TryGetValue(lo, out int n); cnt[lo] = n + 1;
            }
        return cnt.Values.Count(v => v != 2);   // each key counted once (canonical direction)
    }

    // Summary of vertex and triangle counts and of how the directed edges pair up.
    public string Check()
    {
        // dup counts each repeat of a directed edge beyond its first. unpaired ignores
        // multiplicity, so it can differ from OpenEdges.
        var he = new Dictionary<long, int>(T.Count, LongMix.I);
        int dup = 0;
        for (int i = 0; i < T.Count; i += 3)
            for (int e = 0; e < 3; e++)
            {
                long a = T[i + e], b = T[i + (e + 1) % 3];
                long k = (a << 32) | (uint)b;
                if (he.ContainsKey(k)) dup++; else he[k] = 1;
            }
        int unpaired = 0;
        foreach (var k in he.Keys)
        {
            long a = k >> 32, b = k & 0xFFFFFFFFL;
            if (!he.ContainsKey((b << 32) | (uint)a)) unpaired++;
        }
        return $"{NV} verts, {NT} tris, {dup} duplicate directed edges, {unpaired} unpaired edges";
    }

    // Fail fast on data that violates the mesh's own invariants. A corrupt mesh
    // (mismatched paint list, out-of-range index) otherwise flows through the
    // transform/welding pipeline as silent garbage instead of the error that
    // would have surfaced the problem at its source.
    public void Validate(string who = "mesh")
    {
        if (V.Count % 3 != 0) throw new InvalidOperationException(who + ": vertex list length " + V.Count + " is not a multiple of 3");
        if (T.Count % 3 != 0) throw new InvalidOperationException(who + ": triangle list length " + T.Count + " is not a multiple of 3");
        // P is either empty or has exactly one entry per triangle. A partial list throws.
        if (P.Count != 0 && P.Count != NT) throw new InvalidOperationException(who + $": paint count {P.Count} does not match triangle count {NT}");
        int nv = NV;
        for (int i = 0; i < T.Count; i++)
            if (T[i] < 0 || T[i] >= nv) throw new InvalidOperationException(who + ": triangle index " + T[i] + " out of range (" + nv + " vertices)");
    }

    // Split a mesh into its edge‑connected shells (union‑find over triangles)
    // so each printable body can be transformed independently.
    public List<Mesh> Shells()
    {
        // This is union-find over vertex indices. Triangles that share only a single vertex
        // therefore end up in the same shell. Vertices used by no triangle are dropped.
        int nv = NV;
        var par = new int[nv]; for (int i = 0; i < nv; i++) par[i] = i;
        Func<int, int> root = null; root = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };
        for (int i = 0; i < T.Count; i += 3)
        {
            int a = root(T[i]), b = root(T[i + 1]), c = root(T[i + 2]);
            if (a != b) par[b] = a; a = root(a); c = root(c); if (a != c) par[c] = a;
        }
        var comp = new Dictionary<int, Mesh>(); var map = new Dictionary<int, Dictionary<int, int>>();
        // Paint is copied only when P covers every triangle.
        bool hasPaint = P.Count == NT;
        for (int f = 0; f < NT; f++)
        {
            int c = root(T[3 * f]);
            if (!comp.TryGetValue(c, out var cm)) { cm = new Mesh(); comp[c] = cm; map[c] = new Dictionary<int, int>(); }
            var mp = map[c];
            for (int k = 0; k < 3; k++)
            {
                int v = T[3 * f + k];
                if (!mp.TryGetValue(v, out int nv2))
                {
                    nv2 = cm.NV; mp[v] = nv2;
                    cm.V.Add(V[3 * v]); cm.V.Add(V[3 * v + 1]); cm.V.Add(V[3 * v + 2]);
                }
                cm.T.Add(nv2);
            }
            if (hasPaint) cm.P.Add(P[f]);
            // A shell allocates region paint only once it meets a non-null value.
            if (Other != null) cm.AddOther(OtherAt(f));
        }
        return comp.Values.ToList();
    }

    // Ray parameters of crossings with the triangles, ascending and
    // deduplicated. Per-ray work is sequential.
    public List<double> RayHits(double[] origin, double[] dir, double maxT = double.MaxValue)
    {
        var raw = new List<double>();
        for (int i = 0; i < T.Count; i += 3)
        {
            // Both windings count, since only |det| is tested. A det below 1e-18 means the ray
            // runs parallel to the triangle's plane.
            int a = 3 * T[i], b = 3 * T[i + 1], c = 3 * T[i + 2];
            double e1x = V[b] - V[a], e1y = V[b + 1] - V[a + 1], e1z = V[b + 2] - V[a + 2];
            double e2x = V[c] - V[a], e2y = V[c + 1] - V[a + 1], e2z = V[c + 2] - V[a + 2];
            double px = dir[1] * e2z - dir[2] * e2y, py = dir[2] * e2x - dir[0] * e2z, pz = dir[0] * e2y - dir[1] * e2x;
            double det = e1x * px + e1y * py + e1z * pz;
            if (Math.Abs(det) < 1e-18) continue;
            double inv = 1 / det;
            double tx = origin[0] - V[a], ty = origin[1] - V[a + 1], tz = origin[2] - V[a + 2];
            double u = (tx * px + ty * py + tz * pz) * inv;
            if (u < 0 || u > 1) continue;
            double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
            double v = (dir[0] * qx + dir[1] * qy + dir[2] * qz) * inv;
            if (v < 0 || u + v > 1) continue;
            // t is measured in multiples of dir, so dir need not be unit length. Hits behind the
            // origin are dropped. Hits exactly on an edge are kept.
            double t = (e2x * qx + e2y * qy + e2z * qz) * inv;
            if (t >= 0 && t <= maxT) raw.Add(t);
        }
        raw.Sort();
        var ts = new List<double>(raw.Count);
        foreach (double t in raw)
            if (ts.Count == 0 || t - ts[^1] > 1e-9 * (1 + Math.Abs(t))) ts.Add(t);
        return ts;
    }

    // Merge every edge shorter than minLength by collapsing its endpoints into one vertex,
    // then drop the triangles that collapse away.
    // Returns the number of triangles removed.
    public int CollapseShortEdges(double minLength) => CollapseShortEdges(minLength, null);

    /// <summary>
    /// original is matched on exact coordinates, so a vertex moved even by rounding is not fixed.
    /// </summary>
    public int CollapseShortEdges(double minLength, HashSet<(double, double, double)>? original)
    {
        int n = NV;
        var par = new int[n]; for (int i = 0; i < n; i++) par[i] = i;
        Func<int, int> root = null; root = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };

        // Vertices of the ORIGINAL model are fixed points. Two of them are never merged and the
        // edge between them is never collapsed, at any length. Vertices introduced by a
        // transform are not fixed, so they can still be welded.
        var keep = new bool[n];
        if (original != null)
            for (int v = 0; v < n; v++)
                keep[v] = original.Contains((V[3 * v], V[3 * v + 1], V[3 * v + 2]));

        // Squared lengths avoid a square root. Example: minLength 0.01 gives lim 1e-4. An edge
        // exactly minLength long is kept.
        double lim = minLength * minLength;
        bool any = false;
        for (int f = 0; f < T.Count; f += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = T[f + e], b = T[f + (e + 1) % 3];
                if (keep[a] && keep[b]) continue;          // nothing may move, so nothing collapses
                double dx = V[3 * a] - V[3 * b], dy = V[3 * a + 1] - V[3 * b + 1], dz = V[3 * a + 2] - V[3 * b + 2];
                if (dx * dx + dy * dy + dz * dz >= lim) continue;
                // Merging is transitive, and each edge is measured at its original position. A
                // chain of short edges can therefore gather vertices farther apart than minLength.
                int ra = root(a), rb = root(b);
                if (ra == rb) continue;
                if (keep[ra] && keep[rb]) continue;        // no class may contain two fixed vertices
                // A fixed root always stays the class root; otherwise the lower index wins. Each
                // class takes its root's coordinates, so fixed vertices never move.
                if (keep[ra] || (!keep[rb] && ra < rb)) par[rb] = ra; else par[ra] = rb;
                any = true;
            }
        if (!any) return 0;

        // New numbers follow each class's lowest member. Vertices used by no triangle are kept.
        var remap = new int[n];
        var coords = new List<double>(V.Count); var seen = new Dictionary<int, int>();
        for (int i = 0; i < n; i++)
        {
            int r = root(i);
            if (!seen.TryGetValue(r, out int nv)) { nv = coords.Count / 3; seen[r] = nv; coords.Add(V[3 * r]); coords.Add(V[3 * r + 1]); coords.Add(V[3 * r + 2]); }
            remap[i] = nv;
        }

        // If P did not cover every triangle, it ends up empty.
        bool hasP = P.Count == NT;
        var nT = new List<int>(T.Count); var nP = new PaintList();
        var nOther = Other != null ? new List<OtherPaint?>(NT) : null;
        int removed = 0;
        for (int f = 0; f < NT; f++)
        {
            int a = remap[T[3 * f]], b = remap[T[3 * f + 1]], c = remap[T[3 * f + 2]];
            // Two corners in one class means the triangle collapsed. It is dropped together with
            // its paint.
            if (a == b || b == c || a == c) { removed++; continue; }
            nT.Add(a); nT.Add(b); nT.Add(c);
            if (hasP) nP.Add(P[f]);
            if (nOther != null) nOther.Add(OtherAt(f));
        }
        V = coords; T = nT; P = nP; Other = nOther; weld = null;
        return removed;
    }

    /// <summary>
    /// Each mesh's indices are shifted by the vertex count before it. Example: after an 8-vertex
    /// mesh, index 0 becomes 8. Nothing is welded across meshes.
    /// </summary>
    public static Mesh Merge(IEnumerable<Mesh> ms)
    {
        var r = new Mesh();
        foreach (var m in ms)
        {
            int v = r.NV, nt = r.NT;
            r.V.AddRange(m.V);
            foreach (int i in m.T) r.T.Add(i + v);
            if (m.P.Count > 0 || r.P.Count > 0)
            {
                while (r.P.Count < nt) r.P.Add(null);
                r.P.AddRange(m.P);
                while (r.P.Count < nt + m.NT) r.P.Add(null);
            }
            if (m.Other != null || r.Other != null)
            {
                r.Other = r.Other ?? new List<OtherPaint?>();
                while (r.Other.Count < nt) r.Other.Add(null);
                for (int i = 0; i < m.NT; i++) r.Other.Add(m.OtherAt(i));
            }
        }
        return r;
    }

    public int Vert(double x, double y, double z)
    {
        weld ??= new Dictionary<long, int>(LongMix.I);
        // Each coordinate is rounded to 0.001 and offset by 500000. Keys stay distinct only while
        // coordinates lie within ±500. Points 0.0004 apart can still straddle a rounding boundary.
        long k = WeldKey(x, y, z);
        if (weld.TryGetValue(k, out int i)) return i;
        i = NV;
        V.Add(x); V.Add(y); V.Add(z);
        weld[k] = i;
        return i;
    }

    // 1 µm tolerance. Pure integer key, with no string formatting per vertex.
    private static long WeldKey(double x, double y, double z) =>
        (((long)Math.Round(x * 1000) + 500000L) * 1000003L
          + (long)Math.Round(y * 1000) + 500000L) * 1000003L
          + (long)Math.Round(z * 1000) + 500000L;

    public void Tri(int a, int b, int c, string? paint = null)
    {
        // No paint list changes for a dropped triangle.
        if (a == b || b == c || a == c)
            return;
        T.Add(a); T.Add(b); T.Add(c);
        // If P is exactly one behind, the paint is appended, even when null. If it is further
        // behind, it is padded only when a paint is given; otherwise it is left short.
        if (P.Count == NT - 1) P.Add(paint);
        else if (paint != null) { while (P.Count < NT - 1) P.Add(null); P.Add(paint); }
        if (Other != null) AddOther(null);             // prism tris carry no region paint
    }

    // Append another mesh's triangles, welding its vertices into our pool.
    public void Add(Mesh o)
    {
        // o's region paint is not carried over. Its paint is carried only when o.P covers every
        // triangle. Triangles whose corners weld together are dropped by Tri.
        if (o == null || o.NT == 0) return;
        bool hp = o.P.Count == o.NT;
        var m = new int[o.NV];
        for (int i = 0; i < o.NV; i++) m[i] = Vert(o.V[i * 3], o.V[i * 3 + 1], o.V[i * 3 + 2]);
        for (int i = 0; i < o.T.Count; i += 3)
            Tri(m[o.T[i]], m[o.T[i + 1]], m[o.T[i + 2]], hp ? o.P[i / 3] : null);
    }

    public void Prism(Region r, double z0, double z1)
    {
        // The outer ring is made counter-clockwise and the holes clockwise. Caps and walls share
        // welded vertices.
        var outer = Poly.Ccw(Poly.Dedup(r.Outer));
        var holes = r.Holes.Select(h => Poly.Cw(Poly.Dedup(h))).ToList();
        var coords = new List<double>();
        var holeIdx = new List<int>();
        foreach (var p in outer) { coords.Add(p.X); coords.Add(p.Y); }
        foreach (var h in holes)
        {
            holeIdx.Add(coords.Count / 2);
            foreach (var p in h) { coords.Add(p.X); coords.Add(p.Y); }
        }
        var idx = Earcut.Run(coords, holeIdx);
        // Throwing here avoids a shell with walls but no caps.
        if (idx.Count == 0) throw new InvalidOperationException("triangulation produced no triangles");
        int n = coords.Count / 2;
        var top = new int[n]; var bot = new int[n];
        for (int i = 0; i < n; i++)
        {
            top[i] = Vert(coords[i * 2], coords[i * 2 + 1], z1);
            bot[i] = Vert(coords[i * 2], coords[i * 2 + 1], z0);
        }
        for (int i = 0; i < idx.Count; i += 3)
        {
            Tri(top[idx[i]], top[idx[i + 1]], top[idx[i + 2]]);
            // The reversed order makes the bottom cap face opposite to the top.
            Tri(bot[idx[i + 2]], bot[idx[i + 1]], bot[idx[i]]);
        }
        // outer wall: outer loop is CCW, so its outward normal is (+ey, -ex)
        Walls(outer, z0, z1);
        // hole rings are CW, so the same quad winding faces into the hole.
        // Use the CW‑normalised ring (not the raw r.Holes) so Walls sees consistent CW hole vertices.
        foreach (var h in holes) Walls(h, z0, z1);
    }

    // One quad per edge of a polygon loop.
    private void Walls(List<V2> loop, double z0, double z1)
    {
        // The modulo adds the closing edge from the last point back to the first.
        int m = loop.Count;
        for (int i = 0; i < m; i++)
        {
            var a = loop[i]; var b = loop[(i + 1) % m];
            int a0 = Vert(a.X, a.Y, z0), b0 = Vert(b.X, b.Y, z0);
            int a1 = Vert(a.X, a.Y, z1), b1 = Vert(b.X, b.Y, z1);
            Tri(a0, b0, b1); Tri(a0, b1, a1);
        }
    }

    public string Ascii()
    {
        var sb = new StringBuilder(NT * 90 + NV * 70);
        sb.Append("   <mesh>\n    <vertices>\n");
        for (int i = 0; i < V.Count; i += 3)
            sb.Append("     <vertex x=\"").Append(F(V[i])).Append("\" y=\"").Append(F(V[i + 1])).Append("\" z=\"").Append(F(V[i + 2])).Append("\"/>\n");
        sb.Append("    </vertices>\n    <triangles>\n");
        // paint_color is written only when P covers every triangle.
        bool hp = P.Count == NT;
        for (int i = 0; i < T.Count; i += 3)
        {
            sb.Append("     <triangle v1=\"").Append(T[i]).Append("\" v2=\"").Append(T[i + 1]).Append("\" v3=\"").Append(T[i + 2]).Append('"');
            string pv = hp ? P[i / 3] : null;
            // BambuStudio colours are written; the "@" form, the prism "CAPn" and "HOLE" stay unpainted
            if (!string.IsNullOrEmpty(pv) && pv[0] != '@' && !pv.StartsWith("CAP") && pv != "HOLE") sb.Append(" paint_color=\"").Append(pv).Append('"');
            sb.Append("/>\n");
        }
        sb.Append("    </triangles>\n   </mesh>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Up to six decimals with '.' as the separator under any culture. Example: 1.23456789 gives
    /// "1.234568", and 2.0 gives "2".
    /// </summary>
    private static string F(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
}
