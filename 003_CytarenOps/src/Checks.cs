/*
 * Reports the smallest XY distance between every pair of closed loops drawn from the parts'
 * solids. Each solid's outline and each of its holes counts as a separate loop. All pairs are
 * compared by brute force: every vertex of one loop is tested against every edge of the other.
 * Near-zero gaps are dropped, the rest are sorted, and the twelve narrowest are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops;

// Narrowest XY gaps between the outlines and holes of all parts' solids, listed for a quick printability check.
public static class Checks
{
    /// <summary>
    /// Projects p onto the segment, clamps t to 0..1 and measures to that point. A zero-length
    /// segment uses a. Example: p=(1,1), a=(0,0), b=(2,0) gives t=0.5, c=(1,0) and a distance of 1.
    /// </summary>
    public static double PointSeg(V2 p, V2 a, V2 b)
    {
        V2 d = b - a;
        double L = d.X * d.X + d.Y * d.Y;
        double t = L < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / L));
        var c = a + d * t;
        return (p - c).Len;
    }

    /// <summary>
    /// Both directions are needed, because a vertex of B can sit close to an edge of A while being
    /// far from every vertex of A. Loops close through the modulo. Returns double.MaxValue if
    /// either loop is empty.
    /// </summary>
    public static double LoopDist(IList<V2> A, IList<V2> B)
    {
        double best = double.MaxValue;
        for (int i = 0; i < A.Count; i++)
            for (int ei = 0; ei < B.Count; ei++)
                best = Math.Min(best, PointSeg(A[i], B[ei], B[(ei + 1) % B.Count]));
        for (int i = 0; i < B.Count; i++)
            for (int ei = 0; ei < A.Count; ei++)
                best = Math.Min(best, PointSeg(B[i], A[ei], A[(ei + 1) % A.Count]));
        return best;
    }

    public static void Report(List<Part> parts, double warn, Action<string> log)
    {
        var solids = new List<(string n, List<V2> o, int pi)>();
        for (int pi = 0; pi < parts.Count; pi++)
            for (int si = 0; si < parts[pi].Solids.Count; si++)
            {
                var s = parts[pi].Solids[si];
                solids.Add(($"{parts[pi].Name}[{si}]", s.Outer, pi));
                for (int h = 0; h < s.Holes.Count; h++) solids.Add(($"{parts[pi].Name}[{si}]hole{h}", s.Holes[h], pi));
            }
        var gaps = new List<(double d, string a, string b)>();
        for (int i = 0; i < solids.Count; i++)
            for (int ei = i + 1; ei < solids.Count; ei++)
            {
                double d = LoopDist(solids[i].o, solids[ei].o);
                // Gaps under 0.01 mm are treated as shared or coincident edges rather than thin
                // walls.
                if (d < 0.01) continue;
                gaps.Add((d, solids[i].n, solids[ei].n));
            }
        gaps.Sort((x, y) => x.d.CompareTo(y.d));
        log($"  narrowest gaps (warn below {warn:F2} mm):");
        foreach (var g in gaps.Take(12)) log($"    {g.d,6:F2} mm  {g.a} <-> {g.b}{(g.d < warn ? "   <-- THIN" : "")}");
    }
}
