/*
 * Cuts a triangle mesh with the plane n·x = d into a positive and a negative piece, and closes
 * each piece with a cap triangulated from the cross-section. Split sorts vertices by signed
 * distance and splits straddling triangles at shared edge points. It links the cut segments into
 * directed loops, projects the loops to 2D, nests holes inside outlines with Nest, and
 * triangulates each outline with Earcut. The flip callback can move whole connected components
 * between sides, and probe receives intermediate data. With build false, only the counts, loops
 * and areas in SplitResult are filled.
 */
using Clipper2Lib;

namespace Cytaren.Core;

public static class Cutter
{
    /// <summary>
    /// Union-find root lookup with path halving: each step points x at its grandparent, so later
    /// lookups in the same set get shorter. A root is an index that maps to itself.
    /// </summary>
    private static int Find(int[] p, int x)
    {
        while (p[x] != x)
        {
            p[x] = p[p[x]];
            x = p[x];
        }
        return x;
    }

    /// <summary>
    /// Joins the three vertices of each triangle in the flat list T into one set. Afterwards two
    /// vertices share a root exactly when a chain of triangles sharing vertices links them.
    /// </summary>
    private static void UnionTris(int[] p, List<int> T)
    {
        for (int e = 0; e < T.Count; e += 3)
        {
            int a = Find(p, T[e]);
            int b = Find(p, T[e + 1]);
            if (a != b) p[b] = a;
            a = Find(p, a);
            int c = Find(p, T[e + 2]);
            if (a != c) p[c] = a;
        }
    }

    /// <summary>
    /// res.D holds the plane offset actually used, which can differ from d after nudging. flip is
    /// asked once per connected component of each side whether to move it to the opposite side.
    /// </summary>
    public static SplitResult Split(Mesh m, double[] n, double d, bool build,
                                    string capTag = "CAP",
                                    Func<bool, List<int>, List<double>, bool>? flip = null,
                                    SectionProbe? probe = null)
    {
        var res = new SplitResult();
        int nv = m.NV;
        var s = new double[nv];
        bool coplanar = false;
        for (int i = 0; i < nv; i++)
        {
            // This is the signed distance when n has unit length. s > 0 means the positive side,
            // and exactly zero is treated as negative below.
            s[i] = n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2] - d;
            if (Math.Abs(s[i]) < 1e-4) coplanar = true;
        }
        // A vertex lying almost on the plane would give zero-length cut segments and slivers, so
        // the plane is moved before cutting.
        if (coplanar)
        {
            double orig = d;
            bool moved = false;
            for (int k = 1; k <= 60 && !moved; k++)
            {
                // Offsets alternate around the original: k=1 gives +1.37e-3, k=2 gives -1.37e-3,
                // k=3 gives +2.74e-3, and so on up to ±30 steps. The first offset that leaves
                // every vertex at least 2e-4 away is kept.
                double cand = orig + (k % 2 == 1 ? 1 : -1) * ((k + 1) / 2) * 1.37e-3;
                moved = true;
                for (int i = 0; i < nv; i++)
                    if (Math.Abs(n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2] - cand) < 2e-4)
                    { moved = false; break; }
                if (moved) d = cand;
            }
            // When no coarse offset clears every vertex, the plane creeps upward from the original
            // in 1.37e-5 steps until all vertices are at least 1e-6 away. After 101 tries, d stays
            // where the last step put it.
            if (!moved)
            {
                d = orig;
                for (int k = 0; k <= 100; k++)
                {
                    bool free = true;
                    for (int i = 0; i < nv; i++)
                        if (Math.Abs(n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2] - d) < 1e-6)
                        { free = false; break; }
                    if (free) break;
                    d += 1.37e-5;
                }
            }
            // Distances are recomputed against the final d, so the classification matches res.D.
            for (int i = 0; i < nv; i++)
                s[i] = n[0] * m.V[3 * i] + n[1] * m.V[3 * i + 1] + n[2] * m.V[3 * i + 2] - d;
        }
        res.D = d;

        // V starts as a copy of the input coordinates and cut points are appended after them, so
        // original vertex indices stay valid.
        var V = new List<double>(m.V);
        var posT = new List<int>(); var negT = new List<int>();
        var posP = new List<string>(); var negP = new List<string>();
        // OtherPaint values are kept in lists parallel to the tag lists, and only when meshes are
        // built and the input carries them.
        bool other = build && m.Other != null;
        var posO = other ? new List<OtherPaint?>() : null!;
        var negO = other ? new List<OtherPaint?>() : null!;
        // Maps an unordered edge to its cut-point index, so the two triangles sharing that edge
        // reuse one vertex and the section stays connected.
        var cache = new Dictionary<long, int>(LongMix.I);

        // next links each section point to the following one along the cut. more keeps any extra
        // outgoing link from a point that already has one, which happens where the cut branches.
        var next = new Dictionary<int, int>();
        List<KeyValuePair<int, int>>? more = null;
        for (int t = 0; t < m.NT; t++)
        {
            int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
            bool sa = s[a] > 0, sb = s[b] > 0, sc = s[c] > 0;
            // pos counts vertices strictly on the positive side. A count of 3 or 0 means the
            // triangle lies wholly on one side and is copied unchanged.
            int pos = (sa ? 1 : 0) + (sb ? 1 : 0) + (sc ? 1 : 0);
            string tag = m.P[t];
            var ot = other ? m.OtherAt(t) : null;
            if (pos == 3)
            {
                if (build) { posT.Add(a); posT.Add(b); posT.Add(c); posP.Add(tag); if (other) posO.Add(ot); }
                res.PosTris++;
                continue;
            }
            if (pos == 0)
            {
                if (build) { negT.Add(a); negT.Add(b); negT.Add(c); negP.Add(tag); if (other) negO.Add(ot); }
                res.NegTris++;
                continue;
            }

            // Otherwise exactly one vertex is alone on its side: the positive one when pos is 1,
            // the negative one when pos is 2.
            bool lone = pos == 1;
            bool match1 = lone ? sb : !sb;
            bool match2 = lone ? sc : !sc;
            // A cyclic rotation brings the lone vertex to a and keeps the winding. For example,
            // with pos 1 and only b positive, (a,b,c) becomes (b,c,a).
            if (match1) { (a, b, c) = (b, c, a); }
            else if (match2) { (a, b, c) = (c, a, b); }

            // ab and ac are the crossing points on the two edges leaving the lone vertex.
            int ab = EdgePoint(a, b, s, V, cache, res);
            int ac = EdgePoint(a, c, s, V, cache, res);

            // The lone vertex's side gets the corner triangle (a, ab, ac). The other side gets the
            // quad ab-b-c-ac as two triangles, all with the original winding.
            var onCap  = lone ? posT : negT;
            var onRest = lone ? negT : posT;
            var onCapP = lone ? posP : negP;
            var onRestP = lone ? negP : posP;
            if (build)
            {
                // Tags that name one painted face, or no face at all (virtual, cap), split verbatim.
                // Anything else expands to its own triangle's coordinates, remembered against this
                // fragment by "@n".
                string cutTag = tag == null || tag.StartsWith("CAP") || tag[0] == '@' || tag == "HOLE"
                                || probe != null
                              ? tag
                              : "@" + PaintRefs.Add(tag, [m.V[3*m.T[3*t]],   m.V[3*m.T[3*t]+1],   m.V[3*m.T[3*t]+2],
                                                          m.V[3*m.T[3*t+1]], m.V[3*m.T[3*t+1]+1], m.V[3*m.T[3*t+1]+2],
                                                          m.V[3*m.T[3*t+2]], m.V[3*m.T[3*t+2]+1], m.V[3*m.T[3*t+2]+2]]);

                onCap.Add(a); onCap.Add(ab); onCap.Add(ac);
                onCapP.Add(cutTag);
                onRest.Add(ab); onRest.Add(b); onRest.Add(c);
                onRestP.Add(cutTag);
                onRest.Add(ab); onRest.Add(c); onRest.Add(ac);
                onRestP.Add(cutTag);
                if (other)
                {
                    // Every fragment of a cut triangle carries the same OtherPaint value: the
                    // original when probe is set or ot is null, otherwise the PieceOf result for
                    // this triangle.
                    var o = ot == null || probe != null ? ot : ot.PieceOf(m, t);
                    (lone ? posO : negO).Add(o);
                    var restO = lone ? negO : posO;
                    restO.Add(o); restO.Add(o);
                }
            }

            // The segment direction is reversed when the lone vertex is negative, so the positive
            // side always lies on the same side of each segment. A point that already starts a
            // segment is counted in DupEdges and its extra segment is set aside.
            int keyA = lone ? ab : ac;
            int valA = lone ? ac : ab;
            if (next.ContainsKey(keyA)) { res.DupEdges++; (more ??= []).Add(new KeyValuePair<int, int>(keyA, valA)); }
            else next[keyA] = valA;
        }

        // Builds an in-plane basis. It starts from the x axis, or from y when n is close to x,
        // removes the component along n and normalises to get u, then takes w = n × u.
        var up0 = Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
        double dot = up0[0] * n[0] + up0[1] * n[1] + up0[2] * n[2];
        var u = new[] { up0[0] - n[0] * dot, up0[1] - n[1] * dot, up0[2] - n[2] * dot };
        double ul = Math.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
        u[0] /= ul; u[1] /= ul; u[2] /= ul;
        var w = new[] { n[1] * u[2] - n[2] * u[1], n[2] * u[0] - n[0] * u[2], n[0] * u[1] - n[1] * u[0] };

        // Simple tracing follows next from each unvisited start point, and a walk closes when it
        // comes back to its start.
        var loops = new List<List<int>>();
        var visited = new HashSet<int>();
        // lostPts starts with the set-aside branch segments, which this tracing ignores, and each
        // open chain then adds its points.
        int lostPts = more?.Count ?? 0;
        foreach (var start in next.Keys)
        {
            if (visited.Contains(start)) continue;
            var loop = new List<int>();
            int v = start;
            bool closed = false;
            while (visited.Add(v))
            {
                loop.Add(v);
                if (!next.TryGetValue(v, out int to)) break;
                v = to;
                if (v == start) { closed = true; break; }
            }
            // Closed loops with fewer than three points are counted as open chains but lose no
            // points.
            if (closed && loop.Count >= 3) loops.Add(loop);
            else
            {
                res.OpenChains++;
                if (!closed) lostPts += loop.Count;
            }
        }

        // At branch points a second tracing follows every stored segment, and it replaces the
        // simple result only when it strands fewer points.
        if (more != null)
        {
            var branched = ChainBranched(next, more, V, u, w, out int branchOpen, out int branchLost);
            if (branchLost < lostPts) { loops = branched; res.OpenChains = branchOpen; }
        }

        bool[]? outerFirst = null;
        if ((flip != null || probe != null) && build && loops.Count > 0)
        {
            int nvc = V.Count / 3;
            var upos = new int[nvc]; var uneg = new int[nvc];
            for (int i = 0; i < nvc; i++) { upos[i] = i; uneg[i] = i; }
            // Separate union-find arrays over all vertices, including cut points, group each
            // side's triangles into connected pieces keyed by their root.
            UnionTris(upos, posT); UnionTris(uneg, negT);
            var posGroups = new Dictionary<int, List<int>>();
            var negGroups = new Dictionary<int, List<int>>();
            for (int t = 0; t < posT.Count; t += 3)
            {
                int r = Find(upos, posT[t]);
                if (!posGroups.TryGetValue(r, out var l)) posGroups[r] = l = [];
                l.Add(posT[t]); l.Add(posT[t + 1]); l.Add(posT[t + 2]);
            }
            for (int t = 0; t < negT.Count; t += 3)
            {
                int r = Find(uneg, negT[t]);
                if (!negGroups.TryGetValue(r, out var l)) negGroups[r] = l = [];
                l.Add(negT[t]); l.Add(negT[t + 1]); l.Add(negT[t + 2]);
            }
            if (probe != null)
                FillProbe(probe, V, loops, posT, negT, posGroups, negGroups, upos, uneg);
            if (flip != null)
            {
            var flipPos = new HashSet<int>();
            var flipNeg = new HashSet<int>();
            // A true result moves that whole component to the other side's lists without changing
            // its triangles' winding.
            foreach (var (r, tr) in posGroups) if (flip(true, tr, V)) flipPos.Add(r);
            foreach (var (r, tr) in negGroups) if (flip(false, tr, V)) flipNeg.Add(r);
            if (flipPos.Count > 0 || flipNeg.Count > 0)
            {
                var np = new List<int>(); var npP = new List<string>();
                var nn = new List<int>(); var nnP = new List<string>();
                var npO = other ? new List<OtherPaint?>() : null!;
                var nnO = other ? new List<OtherPaint?>() : null!;
                for (int t = 0; t < posT.Count; t += 3)
                {
                    bool f = flipPos.Contains(Find(upos, posT[t]));
                    var st = f ? nn : np;
                    st.Add(posT[t]); st.Add(posT[t + 1]); st.Add(posT[t + 2]);
                    (f ? nnP : npP).Add(posP[t / 3]);
                    if (other) (f ? nnO : npO).Add(posO[t / 3]);
                }
                for (int t = 0; t < negT.Count; t += 3)
                {
                    bool f = flipNeg.Contains(Find(uneg, negT[t]));
                    var st = f ? np : nn;
                    st.Add(negT[t]); st.Add(negT[t + 1]); st.Add(negT[t + 2]);
                    (f ? npP : nnP).Add(negP[t / 3]);
                    if (other) (f ? npO : nnO).Add(negO[t / 3]);
                }
                posT = np; posP = npP; negT = nn; negP = nnP;
                if (other) { posO = npO; negO = nnO; }
                // A loop survives only if the components on both sides of it flipped together or
                // neither did. If only one flipped, both pieces touching the loop now share a side
                // and the loop gets no cap. l[0] is a cut vertex used on both sides, so it finds
                // both components.
                var keep = loops.Select(l => flipPos.Contains(Find(upos, l[0])) == flipNeg.Contains(Find(uneg, l[0]))).ToArray();
                if (probe != null)
                {
                    probe.LoopPos = probe.LoopPos.Where((_, i) => keep[i]).ToArray();
                    probe.LoopNeg = probe.LoopNeg.Where((_, i) => keep[i]).ToArray();
                }
                loops = loops.Where((_, i) => keep[i]).ToList();
                // outerFirst records whether each kept loop's components were swapped, and later
                // reverses that loop's cap winding.
                outerFirst = loops.Select(l => flipPos.Contains(Find(upos, l[0]))).ToArray();
                res.Flipped = flipPos.Count + flipNeg.Count;
            }
            }
        }
        res.Loops = loops.Count;

        // Each loop becomes a flat x,y array in the (u, w) basis, while the 3D bounding box of all
        // section points goes to SecMin and SecMax.
        int cntL = loops.Count;
        var outL = new double[cntL][];
        var area = new double[cntL];
        for (int li = 0; li < cntL; li++)
        {
            var loopR = loops[li];
            var loopP = new double[loopR.Count * 2];
            for (int k = 0; k < loopR.Count; k++)
            {
                int vi = 3 * loopR[k];
                double x = V[vi], y = V[vi + 1], z = V[vi + 2];
                loopP[2 * k] = x * u[0] + y * u[1] + z * u[2];
                loopP[2 * k + 1] = x * w[0] + y * w[1] + z * w[2];
                if (x < res.SecMin[0]) res.SecMin[0] = x; if (x > res.SecMax[0]) res.SecMax[0] = x;
                if (y < res.SecMin[1]) res.SecMin[1] = y; if (y > res.SecMax[1]) res.SecMax[1] = y;
                if (z < res.SecMin[2]) res.SecMin[2] = z; if (z > res.SecMax[2]) res.SecMax[2] = z;
            }
            outL[li] = loopP;
            area[li] = SignedArea(loopP);
        }
        res.Polys = [.. outL];
        var parent = Nest(outL, area, out var isOuter);
        // PolyArea adds outline areas and subtracts hole areas. For example, an outline of 4 with
        // a hole of 1 gives 3.
        for (int li = 0; li < cntL; li++) res.PolyArea += (isOuter[li] ? 1 : -1) * Math.Abs(area[li]);

        if (probe != null)
        {
            probe.Polys = outL; probe.Area = area; probe.IsOuter = isOuter; probe.Parent = parent;
            probe.U = u; probe.W = w; probe.D = d;
            probe.Loops3D = loops.Select(lp => { var o = new double[3 * lp.Count]; for (int k = 0; k < lp.Count; k++) for (int c = 0; c < 3; c++) o[3 * k + c] = V[3 * lp[k] + c]; return o; }).ToArray();
        }

        var capT = new List<int>();
        for (int li = 0; li < cntL; li++)
        {
            if (!isOuter[li] || !build) continue;
            // Holes are appended after the outline's points, and cuts holds each hole's start
            // index in the combined array. ptids maps each combined index back to its vertex in V.
            var holeIdx = Enumerable.Range(0, cntL).Where(h => parent[h] == li).ToList();
            var pts = new List<double>(outL[li]);
            var ptids = new List<int>(loops[li]);
            var cuts = new List<int>();
            foreach (int h in holeIdx)
            {
                cuts.Add(ptids.Count);
                pts.AddRange(outL[h]);
                ptids.AddRange(loops[h]);
            }
            var pa = pts.ToArray();
            var tris = Earcut.Triangulate(pa, cuts.ToArray());
            Earcut.RemoveSlivers(pa, tris, 1e-4);
            Earcut.WindPositive(pa, tris);
            Earcut.CloseGaps(pa, tris, cuts.ToArray());
            // RunsAgainst tells whether the finished triangles run opposite to the outline order.
            // Together with the flip record, it decides whether each cap triangle is reversed.
            bool flipOut = (outerFirst != null && outerFirst[li]) != RunsAgainst(tris, loops[li].Count);
            for (int e = 0; e < tris.Count; e += 3)
            {
                int pa0 = tris[e], pb0 = tris[e + 1], pc0 = tris[e + 2];
                // cr is half the 2D cross product, which is the triangle's signed area in the
                // section plane.
                double cr = ((pts[2 * pb0] - pts[2 * pa0]) * (pts[2 * pc0 + 1] - pts[2 * pa0 + 1])
                           - (pts[2 * pc0] - pts[2 * pa0]) * (pts[2 * pb0 + 1] - pts[2 * pa0 + 1])) * 0.5;
                res.CapArea += Math.Abs(cr);
                if (flipOut) { capT.Add(ptids[pa0]); capT.Add(ptids[pc0]); capT.Add(ptids[pb0]); }
                else { capT.Add(ptids[pa0]); capT.Add(ptids[pb0]); capT.Add(ptids[pc0]); }
            }
        }

        if (build)
        {
            // Each cap triangle is used twice: the negative piece gets it as stored and the
            // positive piece gets it reversed, so the two caps face opposite ways. Caps carry
            // capTag and a null OtherPaint.
            for (int e = 0; e < capT.Count; e += 3)
            {
                negT.Add(capT[e]); negT.Add(capT[e + 1]); negT.Add(capT[e + 2]); negP.Add(capTag);
                posT.Add(capT[e]); posT.Add(capT[e + 2]); posT.Add(capT[e + 1]); posP.Add(capTag);
                if (other) { negO!.Add(null); posO!.Add(null); }
            }
            // Compact drops vertices a side never uses and renumbers the rest, so each piece gets
            // its own vertex list.
            res.Neg = Compact(V, negT, negP); res.Pos = Compact(V, posT, posP);
            res.Neg.Other = negO; res.Pos.Other = posO;
        }
        return res;
    }

    /// <summary>
    /// Traces loops when some points start more than one segment. outs holds the unused targets of
    /// each point, and removing a target as it is walked means each segment is used at most once.
    /// Returns the closed loops of three or more points, the number of open chains and the points
    /// those chains hold.
    /// </summary>
    private static List<List<int>> ChainBranched(
        Dictionary<int, int> next, List<KeyValuePair<int, int>> more, List<double> V,
        double[] U, double[] W, out int openChains, out int lost)
    {
        int openOut = 0, lostPts = 0;
        var outs = new Dictionary<int, List<int>>();
        foreach (var (from, to) in next) outs[from] = [to];
        foreach (var (from, to) in more) outs[from].Add(to);

        double Along(int i, double[] a) => V[3 * i] * a[0] + V[3 * i + 1] * a[1] + V[3 * i + 2] * a[2];
        // Of the cuts leaving a point, the next one is the one whose direction there is leftmost
        // (atan2, counter-clockwise) off the direction back along the one that brought the trace in.
        int Take(int from, int via, List<int> options)
        {
            // Going straight on gives an angle of π. Going back along the incoming segment gives
            // 0, which is raised to 2π, so it is chosen last.
            if (options.Count == 1) return options[0];
            double bi = Along(from, U) - Along(via, U), bj = Along(from, W) - Along(via, W);
            double best = double.MaxValue; int pick = options[0];
            foreach (int o in options)
            {
                double ti = Along(o, U) - Along(via, U), tj = Along(o, W) - Along(via, W);
                double a = Math.Atan2(ti * bj - tj * bi, ti * bi + tj * bj);
                if (a <= 0) a += 2 * Math.PI;
                if (a < best) { best = a; pick = o; }
            }
            return pick;
        }

        var loops = new List<List<int>>();
        foreach (var start in next.Keys)
        {
            while (outs[start].Count > 0)
            {
                int second = outs[start][0];
                outs[start].RemoveAt(0);
                var loop = new List<int> { start };
                int at = start, to = second;
                bool closed = false;
                while (true)
                {
                    bool hasMore = outs.TryGetValue(to, out var options) && options.Count > 0;
                    // Back at the start, the loop closes only if the trace's first segment is the
                    // turn Take would choose there. Otherwise the trace passes through start and
                    // continues on another unused segment.
                    if (to == start)
                    {
                        var back = new List<int> { second };
                        if (hasMore) back.AddRange(options!);
                        if (Take(at, to, back) == second) { closed = true; break; }
                    }
                    // With no unused segment to leave by, the trace ends as an open chain.
                    if (!hasMore) break;
                    loop.Add(to);
                    int pick = Take(at, to, options!);
                    options!.Remove(pick);
                    at = to; to = pick;
                }
                // Unlike the simple tracing, closed loops under three points are dropped without
                // being counted.
                if (closed && loop.Count >= 3) loops.Add(loop);
                else if (!closed) { openOut++; lostPts += loop.Count; }
            }
        }
        openChains = openOut;
        lost = lostPts;
        return loops;
    }

    /// <summary>
    /// Directed triangle edges are packed into a long with the from-index in the high 32 bits. Each
    /// outline edge i→i+1, wrapping at the end, adds one when a triangle uses it that way and
    /// subtracts one when it is reversed. A negative total means the triangulation runs against the
    /// outline, whose points are the first outline indices.
    /// </summary>
    private static bool RunsAgainst(List<int> tris, int outline)
    {
        var made = new HashSet<long>(LongMix.I);
        for (int t = 0; t < tris.Count; t += 3)
            for (int e = 0; e < 3; e++) made.Add((long)tris[t + e] << 32 | (uint)tris[t + (e + 1) % 3]);
        int shared = 0;
        for (int i = 0; i < outline; i++)
        {
            int j = i + 1 < outline ? i + 1 : 0;
            if (made.Contains((long)i << 32 | (uint)j)) shared++;
            if (made.Contains((long)j << 32 | (uint)i)) shared--;
        }
        return shared < 0;
    }

    /// <summary>
    /// Stores each side's components in probe.Pos and probe.Neg. It then records, for every
    /// triangle and every loop, the index of its component on each side.
    /// </summary>
    private static void FillProbe(SectionProbe probe, List<double> V, List<List<int>> loops,
        List<int> posT, List<int> negT, Dictionary<int, List<int>> posGroups, Dictionary<int, List<int>> negGroups,
        int[] upos, int[] uneg)
    {
        probe.V = V;
        var posIdx = new Dictionary<int, int>(); var negIdx = new Dictionary<int, int>();
        foreach (var (r, tr) in posGroups) { posIdx[r] = probe.Pos.Count; probe.Pos.Add(tr); }
        foreach (var (r, tr) in negGroups) { negIdx[r] = probe.Neg.Count; probe.Neg.Add(tr); }
        probe.PosTri = new int[posT.Count / 3];
        probe.NegTri = new int[negT.Count / 3];
        for (int i = 0; i < probe.PosTri.Length; i++) probe.PosTri[i] = posIdx[Find(upos, posT[3 * i])];
        for (int i = 0; i < probe.NegTri.Length; i++) probe.NegTri[i] = negIdx[Find(uneg, negT[3 * i])];
        probe.LoopPos = loops.Select(lp => posIdx[Find(upos, lp[0])]).ToArray();
        probe.LoopNeg = loops.Select(lp => negIdx[Find(uneg, lp[0])]).ToArray();
    }

    private static int EdgePoint(int a, int b, double[] s, List<double> V, Dictionary<long, int> cache, SplitResult res)
    {
        // The key puts the lower index first, so both triangles sharing the edge find the same
        // entry.
        int lo = Math.Min(a, b), hi = Math.Max(a, b);
        long key = ((long)lo << 32) | (uint)hi;
        if (cache.TryGetValue(key, out int idx)) return idx;
        // Interpolation always runs from lo to hi, so the point does not depend on which triangle
        // asks. For example, s[lo] = 2 and s[hi] = -1 give tt = 2/3, where the distance reaches
        // zero.
        double tt = s[lo] / (s[lo] - s[hi]);
        idx = V.Count / 3;
        for (int i = 0; i < 3; i++) V.Add(V[3 * lo + i] + tt * (V[3 * hi + i] - V[3 * lo + i]));
        cache[key] = idx;
        return idx;
    }

    /// <summary>
    /// Vertices are renumbered in the order they first occur in T, and only referenced ones are
    /// copied. Triangle order and the tags in P are kept.
    /// </summary>
    private static Mesh Compact(List<double> V, List<int> T, List<string> P)
    {
        var map = new Dictionary<int, int>();
        var m = new Mesh();
        for (int t = 0; t < T.Count; t++)
        {
            int old = T[t];
            if (!map.TryGetValue(old, out int nw))
            {
                nw = m.NV;
                map[old] = nw;
                m.V.Add(V[3 * old]); m.V.Add(V[3 * old + 1]); m.V.Add(V[3 * old + 2]);
            }
            m.T.Add(nw);
        }
        m.P.AddRange(P);
        return m;
    }

    /// <summary>
    /// Shoelace formula over flat x,y pairs, positive for counter-clockwise order. For example,
    /// (0,0),(1,0),(1,1),(0,1) gives 1, and fewer than three points give 0.
    /// </summary>
    public static double SignedArea(double[] p)
    {
        double s = 0;
        int n = p.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
            s += p[2 * j] * p[2 * i + 1] - p[2 * i] * p[2 * j + 1];
        return s * 0.5;
    }

    // A loop counts as a hole when more than half of its points sit inside a bigger loop.
    public static int[] Nest(double[][] pts, double[] area, out bool[] isOuter)
    {
        // Loops are visited from largest to smallest absolute area, so any possible container is
        // handled before what it contains.
        int cnt = pts.Length;
        var order = Enumerable.Range(0, cnt).OrderByDescending(i => Math.Abs(area[i])).ToArray();
        // Whichever way the loops happen to wind, the outermost one counts as the outline.
        int winding = cnt > 0 ? Math.Sign(area[order[0]]) : 1;
        // Loops that wind like the largest one, or have zero area, start as outlines, and the rest
        // are hole candidates.
        isOuter = new bool[cnt];
        var parent = new int[cnt];
        for (int i = 0; i < cnt; i++) { parent[i] = -1; isOuter[i] = Math.Sign(area[i]) != -winding; }
        for (int i = 0; i < cnt; i++)
        {
            int idx = order[i];
            // A candidate takes the smallest larger outline of opposite winding that mostly
            // contains it, because j steps from the nearest larger loop downward.
            if (!isOuter[idx])
                for (int j = i - 1; j >= 0; j--)
                {
                    int o = order[j];
                    if (isOuter[o] && Math.Sign(area[o]) != Math.Sign(area[idx]) && MostlyInside(pts[o], pts[idx]))
                    { parent[idx] = o; break; }
                }
            // A candidate with no such container is promoted to an outline with no parent.
            if (!isOuter[idx] && parent[idx] < 0) isOuter[idx] = true;
        }
        return parent;
    }

    /// <summary>
    /// Needs a strict majority: with 5 points, 3 inside is enough and 2 is not.
    /// </summary>
    private static bool MostlyInside(double[] outer, double[] inner)
    {
        int n = inner.Length / 2, inside = 0;
        for (int i = 0; i < n; i++)
            if (PointInPoly(outer, inner[2 * i], inner[2 * i + 1])) inside++;
        return 2 * inside > n;
    }

    /// <summary>
    /// Even-odd test that counts crossings of a ray from (x, y) toward +x. The half-open check (yi
    /// &gt; y) != (yj &gt; y) counts a vertex at exactly y once and skips horizontal edges, so the
    /// divisor is never zero.
    /// </summary>
    public static bool PointInPoly(double[] p, double x, double y)
    {
        bool inside = false;
        int n = p.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = p[2 * i], yi = p[2 * i + 1], xj = p[2 * j], yj = p[2 * j + 1];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

}
