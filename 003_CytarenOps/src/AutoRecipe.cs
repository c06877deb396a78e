/*
 * Paints a surface mesh vertex by vertex with filament slot labels from precomputed height,
 * occlusion and source-paint fields, guided by the tunable thresholds in P. Compose runs fixed
 * layers in order, each overwriting the last: a height-banded base, named groups grown from
 * mirror-paired raised islands, an ornament mask, cavities, crease linework, thickened outlines
 * and finally the absorption of small islands. Components, Grow and CleanIslands all walk the
 * vertex adjacency held in AdjStart/Adj. VArea and Region stay on the instance after Compose, so
 * VertexAreas reports the areas used by the last run.
 */
namespace Cytaren.Ops;

using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

public sealed class AutoRecipe : PaintRecipe
{
    public override string Name => "auto";
    /// <summary>
    /// Tuning values keyed by name; flags such as groups, ornament and thicken are switched on by
    /// any value above zero, and min_island and clean_area are areas in mm².
    /// </summary>
    public Dictionary<string, float> P = new()
    {
        ["back_z"]=1.2f, ["back_n"]=-0.55f, ["cav_ao"]=0.30f, ["crease_p"]=0.06f, ["crease_ao"]=0.50f,
        ["field_p"]=0.55f, ["peak_p"]=0.90f, ["groups"]=1, ["min_island"]=250, ["mirror_tol"]=0.06f,
        ["grow_pen"]=9f, ["ornament"]=1, ["orn_thr"]=0.5f, ["thicken"]=1, ["clean_area"]=1f,
    };
    public override IDictionary<string, float> Params => P;
    public float[] VArea;    // per-vertex atlas coverage mm^2
    /// <summary>
    /// Group index per vertex from the last Compose, or -1 where no group reached the vertex.
    /// </summary>
    public int[] Region;
    public int GroupCount;
    public override float[] VertexAreas => VArea;

    public override byte[] Compose(SurfaceMesh m, SurfaceFields f, Scheme sc, Action<string> log)
    {
        // The fields must exist before this runs; Field throws for a missing key rather than
        // returning null.
        int nv = m.NV;
        float[] h15 = Field(f, "h15"), h60 = Field(f, "h60"), h120 = Field(f, "h120");
        float[] aoS = Field(f, "ao_s"), aoL = Field(f, "ao_l"), origCrev = Field(f, "orig_crev");
        // The cached per-vertex area is preferred; only when it is absent does
        // Segment.VertexLabels fill VArea.
        VArea = f.F.TryGetValue("varea", out var varea) ? varea : null;
        if (VArea == null) Segment.VertexLabels(m, f, ref VArea);
        m.BBox(out var lo, out var hi);
        // Floored at 1e-6 so the mirror tolerance derived from the larger extent never collapses
        // to zero on a flat or empty box.
        double w = Math.Max(1e-6, hi[0] - lo[0]), h = Math.Max(1e-6, hi[1] - lo[1]);
        // back plane: low vertices whose normals point backward
        var back = new bool[nv]; int nb = 0;
        for (int v = 0; v < nv; v++)
            if (m.V[3 * v + 2] < lo[2] + P["back_z"] && m.VN[3 * v + 2] < P["back_n"]) { back[v] = true; nb++; }
        log($"back plane: {nb} verts ({Area(back, nv) / Math.Max(1e-9, Area(null, nv)):P0} of the surface)");
        // -- routine painting
        float creaseT = Cytaren.Core.FieldBuilder.Percentile(h15, back, P["crease_p"]);
        float fieldT = Cytaren.Core.FieldBuilder.Percentile(h60, back, P["field_p"]);
        float peakT = Cytaren.Core.FieldBuilder.Percentile(h60, back, P["peak_p"]);
        log($"thresholds: crease h15<{creaseT:F3}, field h60<{fieldT:F3}, peak h60>{peakT:F3} mm");
        // Missing roles fall back down a chain: raised uses field, peak uses raised, cavity and
        // back use crease.
        byte field = (byte)sc.ForRole("field"), raised = (byte)(sc.HasRole("raised") ? sc.ForRole("raised") : field);
        byte peak = (byte)(sc.HasRole("peak") ? sc.ForRole("peak") : raised);
        byte cav = (byte)(sc.HasRole("cavity") ? sc.ForRole("cavity") : sc.ForRole("crease"));
        byte crease = (byte)sc.ForRole("crease");
        byte backC = (byte)(sc.HasRole("back") ? sc.ForRole("back") : crease);
        var L = new byte[nv];
        for (int v = 0; v < nv; v++)
            L[v] = back[v] ? backC : (h60[v] > peakT ? peak : h60[v] > fieldT ? raised : field);
        // -- named groups: raised islands paired by mirror symmetry, then grown over the surface
        GroupCount = 0; Region = new int[nv]; Array.Fill(Region, -1); int grows = 0;
        if (P["groups"] > 0 && sc.Groups.Count > 0)
        {
            var raisedMask = new bool[nv];
            for (int v = 0; v < nv; v++) raisedMask[v] = !back[v] && h60[v] > fieldT;
            // Islands are connected runs of non-back vertices raised above the field threshold.
            var comp = Components(f, raisedMask, out int ncomp);
            var cArea = new double[Math.Max(1, ncomp)];
            for (int v = 0; v < nv; v++) if (comp[v] >= 0) cArea[comp[v]] += VArea[v];
            // Only islands of at least min_island mm² take part, largest first.
            var big = Enumerable.Range(0, ncomp).Where(c => cArea[c] >= P["min_island"]).OrderByDescending(c => cArea[c]).ToList();
            log($"raised surface: {ncomp} islands, {big.Count} above {P["min_island"]} mm2");
            if (big.Count > 0)
            {
                var cx = new double[ncomp]; var cy = new double[ncomp];
                for (int v = 0; v < nv; v++) if (comp[v] >= 0) { cx[comp[v]] += VArea[v] * m.V[3 * v]; cy[comp[v]] += VArea[v] * m.V[3 * v + 1]; }
                // Centroids are area-weighted and divided only for the big islands, since only
                // those are read afterwards.
                foreach (var c in big) { cx[c] /= cArea[c]; cy[c] /= cArea[c]; }
                double mid = (lo[0] + hi[0]) / 2, tol = P["mirror_tol"] * Math.Max(w, h);
                var group = new Dictionary<int, int>(); var groups = new List<List<int>>();
                // Islands are visited from highest centroid y down; each unassigned island takes
                // the nearest unassigned island to its reflection across the box's mid x, measured
                // in Manhattan distance, as its pair if closer than tol. With w=100 and mirror_tol
                // 0.06, tol is 6, so a mate 4 away pairs and one 7 away leaves a single.
                foreach (int c in big.OrderByDescending(c => cy[c]))
                {
                    if (group.ContainsKey(c)) continue;
                    var g = new List<int> { c };
                    var mate = big.Where(o => o != c && !group.ContainsKey(o))
                                  .Select(o => new { o, d = Math.Abs(cx[o] - (2 * mid - cx[c])) + Math.Abs(cy[o] - cy[c]) }).OrderBy(t => t.d).FirstOrDefault();
                    if (mate != null && mate.d < tol) g.Add(mate.o);
                    int gi = groups.Count;
                    foreach (int id in g) group[id] = gi;
                    groups.Add(g);
                }
                GroupCount = groups.Count;
                log($"groups: {GroupCount} ({string.Join(", ", groups.Select(o => o.Count == 2 ? "pair" : "single"))})");
                var seed = new int[nv];
                for (int v = 0; v < nv; v++) { seed[v] = -1; if (comp[v] >= 0 && group.TryGetValue(comp[v], out int gi)) seed[v] = gi; }
                // Seeds carry the group index of their island; Grow spreads them over the non-back
                // surface, weighted by h120 depth.
                Region = Grow(f, seed, back, h120, P["grow_pen"]);
                for (int v = 0; v < nv; v++) if (!back[v] && Region[v] >= 0) L[v] = (byte)sc.ForGroup(Region[v]);
            }
        }
        // -- ornament: mask from source paint
        if (P["ornament"] > 0 && sc.HasRole("ornament") && origCrev.Any(x => x > 0))
        {
            var orn = (byte)sc.ForRole("ornament"); int nOrn = 0;
            // Ornament overrides base and groups but is itself overwritten by the cavity and
            // crease steps that follow.
            for (int v = 0; v < nv; v++) if (!back[v] && origCrev[v] > P["orn_thr"]) { L[v] = orn; nOrn++; }
            log($"ornament mask from source paint: {nOrn} verts");
        }
        // -- cavities by large-scale occlusion, then crease linework
        int nc = 0;
        for (int v = 0; v < nv; v++)
            if (!back[v] && aoL[v] <= P["cav_ao"]) { L[v] = cav; nc++; }
        int nl = 0;
        var isLin = new bool[nv];
        for (int v = 0; v < nv; v++)
            if (!back[v] && (h15[v] < creaseT || aoS[v] < P["crease_ao"])) { isLin[v] = true; L[v] = crease; nl++; }
        log($"cavities {nc} verts, crease linework {nl} verts");
        // -- outline weight; this is a relief layer, lines must show against
        // their own field as well as against the filaments painted beside them
        if (P["thicken"] > 0)
        {
            // dist is the smoothed h15 turned into a non-negative depth; with creaseT of -0.5 the
            // thickening threshold is 0.3.
            var dist = f.SmoothScalar(h15, 2).Select(x => Math.Max(0f, -x)).ToArray();
            int added = Encode.ThickenOutlines(f, L, dist, Math.Abs(creaseT) * 0.6f, crease, new byte[0]);
            log($"outline thickened by {added} vertices");
        }
        // Island cleanup runs after every layer so it also absorbs specks left by thickening.
        int cleanN = CleanIslands(f, L, VArea, P["clean_area"]);
        if (cleanN > 0) log($"{cleanN} stray islands absorbed");
        var present = L.Distinct().OrderBy(x => x).ToList();
        // Labels are one-based slot numbers, hence the u - 1 into Slots.
        log($"uses {present.Count} of {sc.Count} filaments: {string.Join(", ", present.Select(u => sc.Slots[u - 1].Key))}");
        return L;
    }

    static float[] Field(SurfaceFields f, string k) => f.F.TryGetValue(k, out var v) ? v :
        throw new InvalidOperationException($"field '{k}' has not been computed; run the feature stage first");
    /// <summary>
    /// A null mask sums the whole surface, giving the denominator for the back-plane share in the
    /// log.
    /// </summary>
    double Area(bool[] mask, int nv) { double s = 0; for (int v = 0; v < nv; v++) if (mask == null || mask[v]) s += VArea[v]; return s; }
    /// <summary>
    /// Labels connected masked vertices with component ids 0..n-1 using an explicit stack; unmasked
    /// vertices stay -1.
    /// </summary>
    static int[] Components(SurfaceFields f, bool[] mask, out int n)
    {
        int nv = mask.Length; var c = new int[nv]; Array.Fill(c, -1); n = 0;
        var st = new Stack<int>();
        for (int s = 0; s < nv; s++) if (mask[s] && c[s] < 0)
        {
            int id = n++; st.Push(s); c[s] = id;
            while (st.Count > 0) { int v = st.Pop();
                for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++) { int u = f.Adj[e]; if (mask[u] && c[u] < 0) { c[u] = id; st.Push(u); } } }
        }
        return c;
    }
    /// <summary>
    /// Propagate group labels across raised surfaces. Movement costs
    /// 1 + penalty * max(0, -depth): across a gulf between petals (depth
    /// reaching -3 mm) the cost is more than 25x, so the overlap boundary
    /// hugs the dividing line.
    /// </summary>
    static int[] Grow(SurfaceFields f, int[] seed, bool[] back, float[] depth, float penalty)
    {
        // Multi-source Dijkstra: each seed starts at distance zero and every vertex reached takes
        // the label of the seed nearest by weighted path.
        int nv = seed.Length; var r = (int[])seed.Clone();
        var d = new double[nv];
        for (int v = 0; v < nv; v++) d[v] = seed[v] >= 0 ? 0 : double.MaxValue;
        // The SortedSet needs distinct keys, so ties on distance are broken by vertex index; this
        // also lets an outdated entry be removed by its exact (distance, vertex) pair.
        var pq = new SortedSet<KeyValuePair<double, int>>(Comparer<KeyValuePair<double, int>>.Create((a, b) =>
            a.Key == b.Key ? a.Value.CompareTo(b.Value) : a.Key.CompareTo(b.Key)));
        for (int v = 0; v < nv; v++) if (seed[v] >= 0) pq.Add(new(0, v));
        while (pq.Count > 0)
        {
            var t = pq.Min; pq.Remove(t); int v = t.Value;
            // Skips an entry left behind after a shorter path was found.
            if (t.Key > d[v]) continue;
            for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
            {
                // Back vertices are never entered, so they keep -1 unless seeded.
                int u = f.Adj[e]; if (back[u]) continue;
                // With penalty 9, a step onto a vertex at depth -3 costs 1 + 27 = 28 instead of 1.
                double w = 1 + penalty * Math.Max(0f, -depth[u]);
                double nd = d[v] + w;
                if (nd < d[u])
                {
                    if (d[u] != double.MaxValue) pq.Remove(new(d[u], u));
                    d[u] = nd; r[u] = r[v]; pq.Add(new(nd, u));
                }
            }
        }
        return r;
    }
    // absorb sub-minimum islands into their dominant adjacent neighbour;
    // repeats (up to six passes) because absorbing one island can expose the next
    public static int CleanIslands(SurfaceFields f, byte[] L, float[] area, float minArea)
    {
        int nv = L.Length, total = 0;
        // Each pass flood-fills every same-label component; one under minArea takes the label with
        // the greatest neighbouring area. Neighbour area is summed per edge, so a neighbour
        // touching several island vertices counts several times.
        for (int pass = 0; pass < 6; pass++)
        {
            var seen = new bool[nv]; int fixedHere = 0;
            for (int s = 0; s < nv; s++)
            {
                if (seen[s]) continue;
                byte c = L[s];
                var comp = new List<int>(); var st = new Stack<int>();
                st.Push(s); seen[s] = true;
                double a = 0;
                while (st.Count > 0)
                {
                    // Without an area array each vertex counts as one, so minArea becomes a vertex
                    // count.
                    int v = st.Pop(); comp.Add(v); a += area != null ? area[v] : 1;
                    for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                    { int u = f.Adj[e]; if (!seen[u] && L[u] == c) { seen[u] = true; st.Push(u); } }
                }
                if (a >= minArea) continue;
                var bd = new Dictionary<byte, double>();
                foreach (int v in comp)
                    for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                    { int u = f.Adj[e]; if (L[u] != c) bd[L[u]] = bd.GetValueOrDefault(L[u]) + (area != null ? area[u] : 1); }
                // A component with no differently labelled neighbour (a whole connected piece in
                // one colour) is left alone.
                if (bd.Count == 0) continue;
                byte dom = bd.OrderByDescending(kv => kv.Value).First().Key;
                foreach (int v in comp) L[v] = dom;
                fixedHere++; total++;
            }
            // Stops early once a pass changes nothing; otherwise six passes at most.
            if (fixedHere == 0) break;
        }
        return total;
    }
}
