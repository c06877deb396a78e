// Fast, array-based triangle mesh: single-precision vertices, triangle indices,
// per-face and per-vertex normals, and each triangle's paint interned into a table of
// distinct paint texts with their parsed trees.

using System;
using System.Collections.Generic;

namespace Cytaren.Core;

/// <summary>
/// Strings and Trees have the same length and order, and every TreeId entry indexes both.
/// </summary>
public sealed class SurfaceMesh
{
    public float[] V;                  // x,y,z
    public int[] T;                    // 3 vertex idx per triangle
    public int[] TreeId;               // per-triangle: index of its paint tree in Strings/Trees
    public List<string> Strings = new();   // the DISTINCT paint texts in use
    public List<PNode> Trees = new();      // the same order, parsed once
    public float[] VN;             // per-vertex normal (x,y,z)
    public float[] FN;             // per-triangle normal (x,y,z)
    public float[] FA;             // per-triangle area
    public int NV => V.Length / 3;
    public int NT => T.Length / 3;

    public void ComputeNormals()
    {
        int nf = NT, nv = NV;
        FN = new float[3 * nf]; FA = new float[nf];
        var acc = new double[3 * nv];
        for (int i = 0; i < nf; i++)
        {
            int i0 = 3 * T[3 * i], i1 = 3 * T[3 * i + 1], i2 = 3 * T[3 * i + 2];
            double ax = V[i1] - V[i0], ay = V[i1 + 1] - V[i0 + 1], az = V[i1 + 2] - V[i0 + 2];
            double bx = V[i2] - V[i0], by = V[i2 + 1] - V[i0 + 1], bz = V[i2 + 2] - V[i0 + 2];
            // This cross product is unnormalised; its length is twice the triangle's area.
            double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
            double m = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            FA[i] = (float)(m / 2);
            // A zero-area triangle keeps a zero normal.
            if (m > 0) { FN[3 * i] = (float)(cx / m); FN[3 * i + 1] = (float)(cy / m); FN[3 * i + 2] = (float)(cz / m); }
            // Summing unnormalised cross products weights each vertex normal by face area.
            for (int j = 0; j < 3; j++) { int v = T[3 * i + j]; acc[3 * v] += cx; acc[3 * v + 1] += cy; acc[3 * v + 2] += cz; }
        }
        VN = new float[3 * nv];
        for (int v = 0; v < nv; v++)
        {
            double m = Math.Sqrt(acc[3 * v] * acc[3 * v] + acc[3 * v + 1] * acc[3 * v + 1] + acc[3 * v + 2] * acc[3 * v + 2]);
            // A vertex in no triangle, or one whose sums cancel, keeps a zero normal.
            if (m > 0) { VN[3 * v] = (float)(acc[3 * v] / m); VN[3 * v + 1] = (float)(acc[3 * v + 1] / m); VN[3 * v + 2] = (float)(acc[3 * v + 2] / m); }
        }
    }

    // Bounds of the current geometry.
    public void BBox(out float[] mn, out float[] mx)
    {
        // With no vertices, mn stays at MaxValue and mx at MinValue, so mn > mx.
        mn = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        mx = new[] { float.MinValue, float.MinValue, float.MinValue };
        for (int k = 0; k < V.Length; k += 3)
            for (int a = 0; a < 3; a++)
            {
                float x = V[k + a];
                if (x < mn[a]) mn[a] = x;
                if (x > mx[a]) mx[a] = x;
            }
    }

    // Parse the distinct trees in parallel.
    public void ParseTrees()
    {
        var arr = new PNode[Strings.Count];
        // Each index writes only its own slot, so no lock is needed. Strings must not change while
        // this runs.
        System.Threading.Tasks.Parallel.For(0, Strings.Count, i => arr[i] = PTree.Parse(Strings[i]));
        Trees = new List<PNode>(arr);
    }

    // The tree table index for a paint text, adding and parsing it on first use.
    // `map` is the caller's directory from texts to their indexes.
    public int InternPaint(string s, Dictionary<string, int> map)
    {
        // null and "" share one entry.
        s ??= "";
        if (map.TryGetValue(s, out int i)) return i;
        i = Strings.Count;
        // map must hold exactly the texts already in Strings, or a text gets a second index.
        map[s] = i; Strings.Add(s);
        Trees.Add(PTree.Parse(s));
        return i;
    }

    // Build over the Mesh's own arrays: single-precision vertices, each triangle's vertex
    // indices, and its paint string interned into a per-distinct-string table. Paint is
    // only taken when the mesh has one entry per triangle.
    public static SurfaceMesh FromMesh(Mesh m)
    {
        if (m == null) throw new ArgumentNullException(nameof(m));
        var s = new SurfaceMesh
        {
            V = new float[m.V.Count],
            T = new int[m.T.Count],
            TreeId = new int[m.NT],
        };
        for (int i = 0; i < m.V.Count; i++) s.V[i] = (float)m.V[i];
        for (int i = 0; i < m.T.Count; i++) s.T[i] = m.T[i];

        var map = new Dictionary<string, int>(StringComparer.Ordinal);   // distinct text -> tree index
        // On a count mismatch no paint is taken, and every triangle gets "".
        bool painted = m.P.Count == m.NT;
        for (int i = 0; i < s.NT; i++)
        {
            string str = painted ? m.P[i] ?? "" : "";
            // Texts are only interned here; ParseTrees then parses all distinct texts together.
            if (!map.TryGetValue(str, out int ti)) { ti = s.Strings.Count; map[str] = ti; s.Strings.Add(str); }
            s.TreeId[i] = ti;
        }
        s.ParseTrees();
        s.ComputeNormals();
        return s;
    }

    // Back to a Mesh: the vertices as doubles, the same triangles, and each triangle's
    // paint text (null where unpainted).
    public Mesh ToMesh()
    {
        var m = new Mesh();
        m.V.Capacity = V.Length;
        m.T.Capacity = T.Length;
        m.P.Capacity = NT;
        for (int i = 0; i < V.Length; i++) m.V.Add(V[i]);
        for (int i = 0; i < T.Length; i++) m.T.Add(T[i]);
        // "" turns back into null, so null and "" from FromMesh both come back as null.
        for (int i = 0; i < NT; i++) { string s = Strings[TreeId[i]]; m.P.Add(string.IsNullOrEmpty(s) ? null : s); }
        return m;
    }

    // Content hash (FNV-1a, 64 bit) over the vertex and triangle bytes.
    public string ContentHash()
    {
        const ulong p = 1099511628211UL;
        ulong h = 14695981039346656037UL;
        // These are the raw float bytes in memory order. 0 and -0 hash differently, and paint is
        // not part of the hash.
        var vb = new byte[V.Length * 4]; Buffer.BlockCopy(V, 0, vb, 0, vb.Length);
        foreach (var x in vb) { h ^= x; h *= p; }
        var tb = new byte[T.Length * 4]; Buffer.BlockCopy(T, 0, tb, 0, tb.Length);
        // The triangle bytes continue the same running hash with no separator.
        foreach (var x in tb) { h ^= x; h *= p; }
        // The result is always 16 hex digits, zero-padded.
        return h.ToString("x16");
    }

    // Writes each triangle's paint text back to `m` (null where unpainted); the triangle
    // counts must match.
    public void ApplyPaintTo(Mesh m)
    {
        if (m == null) throw new ArgumentNullException(nameof(m));
        if (m.NT != NT) throw new InvalidOperationException(
            "paint transfer needs matching triangle counts (" + m.NT + " vs " + NT + ")");
        // A new list replaces m.P rather than editing the old one.
        var p = new PaintList(); p.Capacity = NT;
        for (int i = 0; i < NT; i++) { string s = Strings[TreeId[i]]; p.Add(string.IsNullOrEmpty(s) ? null : s); }
        m.P = p;
    }
}
