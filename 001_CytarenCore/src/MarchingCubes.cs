namespace Cytaren.Core;

/// <summary>
/// The surface of a scalar grid at an iso level: closed and wound outward from the region above
/// iso. Samples lie at org + (i, j, k) * h, with z fastest: index (i * ny + j) * nz + k.
/// </summary>
public static class MarchingCubes
{
    // Corner c of a cube sits at (c & 1, c >> 1 & 1, c >> 2 & 1). Each face lists its corners
    // counter-clockwise seen from outside the cube.
    static readonly int[][] Faces =
    [
        [0, 4, 6, 2], [1, 3, 7, 5],     // x = 0, x = 1
        [0, 1, 5, 4], [2, 6, 7, 3],     // y = 0, y = 1
        [0, 2, 3, 1], [4, 5, 7, 6],     // z = 0, z = 1
    ];

    // Loops of each case, as lists of cube edges given by their two corners (a * 8 + b, a < b).
    // The key is the corner mask plus, per face, whether its inside corners join across it.
    static readonly Dictionary<int, int[][]> Cases = new();

    public static Mesh Extract(float[] f, int nx, int ny, int nz, double[] org, double h, float iso)
    {
        var m = new Mesh();
        var verts = new Dictionary<long, int>();
        var val = new float[8];
        var gi = new long[8];
        for (int i = 0; i + 1 < nx; i++)
            for (int j = 0; j + 1 < ny; j++)
                for (int k = 0; k + 1 < nz; k++)
                {
                    int mask = 0;
                    for (int c = 0; c < 8; c++)
                    {
                        gi[c] = ((long)(i + (c & 1)) * ny + j + (c >> 1 & 1)) * nz + k + (c >> 2 & 1);
                        val[c] = f[gi[c]];
                        if (val[c] > iso) mask |= 1 << c;
                    }
                    if (mask == 0 || mask == 255) continue;
                    // A face whose diagonal corners alone are inside is split by the mean of its four
                    // samples; both cubes sharing the face see the same samples and decide alike.
                    int key = mask;
                    for (int s = 0; s < 6; s++)
                    {
                        var fc = Faces[s];
                        bool a = (mask >> fc[0] & 1) != 0, b = (mask >> fc[1] & 1) != 0, c2 = (mask >> fc[2] & 1) != 0, d = (mask >> fc[3] & 1) != 0;
                        if (a == c2 && b == d && a != b
                            && (val[fc[0]] + val[fc[1]] + val[fc[2]] + val[fc[3]]) / 4 > iso)
                            key |= 1 << (8 + s);
                    }
                    int[][] loops;
                    lock (Cases)
                        if (!Cases.TryGetValue(key, out loops)) Cases[key] = loops = Loops(key);
                    foreach (var loop in loops)
                    {
                        // A loop ending in -1 has no corner to fan from: it is fanned around its middle.
                        bool mid = loop[^1] < 0;
                        int n = mid ? loop.Length - 1 : loop.Length;
                        var ids = new int[n];
                        for (int q = 0; q < n; q++)
                        {
                            int ca = loop[q] / 8, cb = loop[q] % 8;
                            // An edge is named by its lower grid sample and its axis.
                            int axis = (ca ^ cb) == 1 ? 0 : (ca ^ cb) == 2 ? 1 : 2;
                            long ek = gi[ca] * 3 + axis;
                            if (!verts.TryGetValue(ek, out int id))
                            {
                                // Kept off the samples themselves: a sample right at iso would
                                // otherwise put the points of all its edges on one spot.
                                double t = Math.Clamp((iso - val[ca]) / (double)(val[cb] - val[ca]), 1e-3, 1 - 1e-3);
                                double x = i + (ca & 1) + t * ((cb & 1) - (ca & 1));
                                double y = j + (ca >> 1 & 1) + t * ((cb >> 1 & 1) - (ca >> 1 & 1));
                                double z = k + (ca >> 2 & 1) + t * ((cb >> 2 & 1) - (ca >> 2 & 1));
                                id = m.NV;
                                m.V.Add(org[0] + x * h); m.V.Add(org[1] + y * h); m.V.Add(org[2] + z * h);
                                verts[ek] = id;
                            }
                            ids[q] = id;
                        }
                        if (mid)
                        {
                            double x = 0, y = 0, z = 0;
                            foreach (int id in ids) { x += m.V[3 * id]; y += m.V[3 * id + 1]; z += m.V[3 * id + 2]; }
                            int c = m.NV;
                            m.V.Add(x / n); m.V.Add(y / n); m.V.Add(z / n);
                            for (int q = 0; q < n; q++) { m.T.Add(ids[(q + 1) % n]); m.T.Add(ids[q]); m.T.Add(c); }
                        }
                        else
                            for (int q = 1; q + 1 < n; q++)
                            { m.T.Add(ids[0]); m.T.Add(ids[q + 1]); m.T.Add(ids[q]); }
                    }
                }
        return m;
    }

    /// <summary>
    /// The case's loops: on every face each contour segment runs from where the face's
    /// counter-clockwise walk leaves the inside to where it enters it again; the segments of all
    /// faces chain into loops around the cube, which run clockwise seen from outside the region.
    /// </summary>
    static int[][] Loops(int key)
    {
        int mask = key & 255;
        var next = new Dictionary<int, int>();
        for (int s = 0; s < 6; s++)
        {
            var fc = Faces[s];
            var exits = new List<int>(); var entries = new List<int>();
            var cross = new int[4]; var isExit = new bool[4];
            for (int e = 0; e < 4; e++)
            {
                int p = fc[e], q = fc[(e + 1) % 4];
                bool ip = (mask >> p & 1) != 0, iq = (mask >> q & 1) != 0;
                cross[e] = ip == iq ? -1 : Math.Min(p, q) * 8 + Math.Max(p, q);
                isExit[e] = ip && !iq;
            }
            bool joined = (key >> (8 + s) & 1) != 0;
            for (int e = 0; e < 4; e++)
            {
                if (cross[e] < 0 || !isExit[e]) continue;
                // The exit pairs with the next entry along the walk, which cuts off the outside
                // corner after it; where the inside corners stay apart on a split face, it pairs
                // with the entry before it instead, cutting off the inside corner.
                bool four = cross.All(c => c >= 0);
                int to = four && !joined ? (e + 3) % 4 : (e + 1) % 4;
                if (!four) { to = (e + 1) % 4; while (cross[to] < 0) to = (to + 1) % 4; }
                next[cross[e]] = cross[to];
            }
        }
        var loops = new List<int[]>();
        var used = new HashSet<int>();
        foreach (int start in next.Keys)
        {
            if (used.Contains(start)) continue;
            var loop = new List<int>();
            for (int c = start; used.Add(c); c = next[c]) loop.Add(c);
            // The fan starts at a corner that shares no cube face with the corners it reaches
            // across the loop; such an inner edge could also be drawn by the neighbouring cube.
            int from = -1;
            for (int s = 0; s < loop.Count && from < 0; s++)
            {
                bool ok = true;
                for (int q = 2; q + 1 < loop.Count && ok; q++)
                    ok = (FacesOf(loop[s]) & FacesOf(loop[(s + q) % loop.Count])) == 0;
                if (ok) from = s;
            }
            if (from < 0) { loop.Add(-1); loops.Add(loop.ToArray()); continue; }
            loops.Add(loop.Skip(from).Concat(loop.Take(from)).ToArray());
        }
        return loops.ToArray();
    }

    /// <summary>The two cube faces a cube edge lies on, as bits axis * 2 + side.</summary>
    static int FacesOf(int edge)
    {
        int a = edge / 8, b = edge % 8, bits = 0;
        for (int axis = 0; axis < 3; axis++)
            if ((a >> axis & 1) == (b >> axis & 1)) bits |= 1 << (axis * 2 + (a >> axis & 1));
        return bits;
    }
}
