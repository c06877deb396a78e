using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Cytaren.Core;

public static class Section
{
    public static PathsD At(Mesh m, double z) =>
        Plane(m.V, m.T, null, [0, 0, z], [0, 0, 1], [1, 0, 0], Clip.Precision);

    // Cut by an arbitrary plane (origin, normal) and return 2D polygons in the
    // basis formed by the given in-plane u-axis and normal x u. `precision`
    // follows Clipper2.
    public static PathsD Plane(List<double> V, List<int> T, IEnumerable<int>? tris, double[] origin, double[] normal, double[] uAxis, int precision, bool closeGaps = false)
    {
        // For At this is (0,0,1) x (1,0,0) = (0,1,0), so layers come out in mesh x, y.
        var wAxis = new[]
        {
            normal[1] * uAxis[2] - normal[2] * uAxis[1],
            normal[2] * uAxis[0] - normal[0] * uAxis[2],
            normal[0] * uAxis[1] - normal[1] * uAxis[0],
        };
        // Scaled by the normal's length, but only its sign and the ratio in inter are used.
        Func<int, double> sd = i =>
            (V[3 * i] - origin[0]) * normal[0] + (V[3 * i + 1] - origin[1]) * normal[1] + (V[3 * i + 2] - origin[2]) * normal[2];
        Func<int, int, double, double, PointD> inter = (i, j, si, sj) =>
        {
            // The two distances have opposite signs, so b lies in [0, 1); for si = 2, sj = -6, b =
            // 0.25.
            double b = si / (si - sj);
            double dx = V[3 * i] + b * (V[3 * j] - V[3 * i]) - origin[0];
            double dy = V[3 * i + 1] + b * (V[3 * j + 1] - V[3 * i + 1]) - origin[1];
            double dz = V[3 * i + 2] + b * (V[3 * j + 2] - V[3 * i + 2]) - origin[2];
            return new PointD(dx * uAxis[0] + dy * uAxis[1] + dz * uAxis[2],
                              dx * wAxis[0] + dy * wAxis[1] + dz * wAxis[2]);
        };

        // Chain graph: each surface edge is a key (low,high vertex pair); every
        // crossing triangle links the key of one cut edge to the key of the other.
        var next = new Dictionary<long, List<long>>(LongMix.I);
        var point = new Dictionary<long, PointD>(LongMix.I);
        int joins = 0;
        foreach (int t in tris ?? Enumerable.Range(0, T.Count / 3))
        {
            int i0 = T[3 * t], i1 = T[3 * t + 1], i2 = T[3 * t + 2];
            double s0 = sd(i0), s1 = sd(i1), s2 = sd(i2);
            // A vertex exactly on the plane counts as above, so a triangle lying in the plane adds
            // no link.
            int above = (s0 >= 0 ? 1 : 0) + (s1 >= 0 ? 1 : 0) + (s2 >= 0 ? 1 : 0);
            if (above is 0 or 3)
                continue;
            // Rotate the lone vertex to the front, preserving winding.
            if (s1 >= 0 != s0 >= 0 && s1 >= 0 != s2 >= 0) { (i0, i1, i2) = (i1, i2, i0); (s0, s1, s2) = (s1, s2, s0); }
            else if (s2 >= 0 != s0 >= 0 && s2 >= 0 != s1 >= 0) { (i0, i1, i2) = (i2, i0, i1); (s0, s1, s2) = (s2, s0, s1); }

            long eOut = Key(i0, i1), eIn = Key(i2, i0);
            // Both triangles sharing an edge interpolate it from the lower index first, so they
            // store the bit-identical point under that edge's key.
            point[eOut] = i0 < i1 ? inter(i0, i1, s0, s1) : inter(i1, i0, s1, s0);
            point[eIn] = i2 < i0 ? inter(i2, i0, s2, s0) : inter(i0, i2, s0, s2);
            // Reversing the link when the lone vertex is below keeps every segment running the
            // same way, so neighbouring triangles chain head to tail.
            long from = s0 >= 0 ? eOut : eIn, to = s0 >= 0 ? eIn : eOut;
            if (!next.TryGetValue(from, out var onward))
                next[from] = onward = new(1);
            onward.Add(to);
            joins++;
        }

        // Follow the links from each key until the chain returns to its start.
        // A chain that dead-ends or runs longer than the number of links stays
        // open; open chains are only kept when gaps are to be closed.
        var result = new PathsD();
        var open = new List<List<long>>();
        foreach (long start in next.Keys.ToList())
        {
            while (next[start].Count > 0)
            {
                var path = new PathD();
                var keys = closeGaps ? new List<long>() : null;
                long k = start;
                bool closed = true;
                int steps = 0;
                while (true)
                {
                    // Each link is consumed once, so a walk longer than the link count cannot
                    // close.
                    if (steps > joins || !next.TryGetValue(k, out var nextList) || nextList.Count == 0)
                    {
                        closed = false;
                        keys?.Add(k);
                        break;
                    }
                    path.Add(point[k]);
                    keys?.Add(k);
                    // Removing the taken link guarantees the outer loop drains every list and
                    // terminates.
                    long l = nextList[^1];
                    nextList.RemoveAt(nextList.Count - 1);
                    k = l;
                    if (k == start)
                        break;
                    steps++;
                }
                if (closed && path.Count >= 3)
                    result.Add(path);
                else if (!closed && keys != null)
                    open.Add(keys);
            }
        }
        if (open.Count > 0)
            result.AddRange(Bridge(open, point));
        // Union with an empty clip merges overlapping loops; precision is Clipper2's decimal-digit
        // rounding.
        return Clipper.BooleanOp(ClipType.Union, result, new PathsD(),
            FillRule.NonZero, precision);
    }

    // Strings open chains together where one ends on the key another starts
    // with, and returns every joined chain with at least three points.
    private static IEnumerable<PathD> Bridge(List<List<long>> pieces, Dictionary<long, PointD> point)
    {
        var byFirst = new Dictionary<long, List<List<long>>>();
        foreach (var piece in pieces)
        {
            if (!byFirst.TryGetValue(piece[0], out var starting))
                byFirst[piece[0]] = starting = new();
            starting.Add(piece);
        }
        var used = new HashSet<List<long>>(ReferenceEqualityComparer.Instance);
        foreach (var piece in pieces)
        {
            if (used.Contains(piece))
                continue;
            used.Add(piece);
            var chain = new List<long>(piece);

            // Extend forward from the chain's end.
            for (int n = 0; n < pieces.Count; n++)
            {
                if (chain[^1] == chain[0] && chain.Count > 1 || !byFirst.TryGetValue(chain[^1], out var candidates))
                    break;
                var following = candidates.FirstOrDefault(x => !used.Contains(x));
                if (following == null)
                    break;
                used.Add(following);
                // Skip the first key, which equals the chain's current end.
                chain.AddRange(following.Skip(1));
            }

            // Extend backward from the chain's start.
            for (int n = 0; n < pieces.Count; n++)
            {
                var preceding = pieces.FirstOrDefault(x => !used.Contains(x) && x[^1] == chain[0]);
                if (preceding == null)
                    break;
                used.Add(preceding);
                // Drop the last key, which equals the chain's current start.
                chain.InsertRange(0, preceding.Take(preceding.Count - 1));
            }

            // Drop the repeated closing key so no point appears twice.
            if (chain.Count > 1 && chain[^1] == chain[0])
                chain.RemoveAt(chain.Count - 1);
            var path = new PathD(chain.Where(point.ContainsKey).Select(x => point[x]));
            if (path.Count >= 3)
                yield return path;
        }
    }

    /// <summary>
    /// Order-independent edge key, e.g. Key(7, 3) = Key(3, 7) = 3 &lt;&lt; 32 | 7 = 12884901895.
    /// </summary>
    private static long Key(int i, int j) =>
        i < j ? (long)i << 32 | (uint)j : (long)j << 32 | (uint)i;
}
