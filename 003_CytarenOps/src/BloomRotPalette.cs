/*
 * Turns the bloom-rot recipe's per-vertex semantic labels into filament slots, mostly by a fixed
 * label-to-colour table. Flower labels instead take colours by flower kind, chosen from each
 * head's position, and by distance from the vertex to its head, scaled by per-head and per-region
 * radii computed first. Foliage labels use smoothed height, occlusion and optional
 * distance-inside-mask fields from DistanceInside. P is static, so changes to it carry over into
 * every later Map call.
 */
namespace Cytaren.Ops;

using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

/// <summary>
/// Maps the bloom-rot recipe's semantic vertex labels to filament slots.
/// Flower regions are coloured per flower kind, by distance from their head.
/// </summary>
public static class BloomRotPalette
{
    /// <summary>
    /// eye_ring and leaf_rim switch their distance fields on only when above zero; eye_ring starts
    /// at 0, so label 1 is painted black by default.
    /// </summary>
    public static Dictionary<string, float> P = new()
    {
        ["inner_frac"]=0.5f, ["leaf_dark_h"]=0f, ["leaf_smooth"]=6f,
        ["dark_ao"]=0.5f, ["eye_ring"]=0f, ["leaf_rim"]=1.2f,
    };
    enum Flower { Big, Top, Side, Chin }
    static readonly Dictionary<Flower, (string outer, string inner, string center)> FlowerColors = new()
    {
        [Flower.Big]  = ("pink", "magenta", "yellow"),
        [Flower.Top]  = ("orange", "red", "yellow"),
        [Flower.Side] = ("yellow", "orange", "red"),
        [Flower.Chin] = ("cobalt", "purple", "yellow"),
    };

    /// <summary>
    /// Tests run in order: a head with |x| above 30 is Side whatever its y; otherwise y decides
    /// Top, Chin or Big.
    /// </summary>
    static Flower Kind((double x, double y, double z) h) =>
        System.Math.Abs(h.x) > 30 ? Flower.Side : h.y > 80 ? Flower.Top : h.y < -60 ? Flower.Chin : Flower.Big;

    public static byte[] Map(SurfaceMesh m, SurfaceFields f, BloomRotRecipe c, Scheme sc, System.Action<string> log)
    {
        int nv = m.NV; var colors = new byte[nv];
        byte black = (byte)sc.Slot("black"), white = (byte)sc.Slot("white"),
             field = (byte)sc.Slot("field"), leaf = (byte)sc.Slot("leaf"),
             leafDark = (byte)sc.Slot("leafdark"), cobalt = (byte)sc.Slot("cobalt");
        var kinds = c.Heads.Select(Kind).ToList();
        log("flowers: " + string.Join(", ", c.Heads.Select((h, i) => $"{kinds[i]} at ({h.x:F0},{h.y:F0})")));
        // per-head flower size: 90th percentile of vertex->head over the group
        var radii = new double[c.Heads.Count];
        for (int i = 0; i < c.Heads.Count; i++)
        {
            var rs = new List<double>();
            for (int v = 0; v < nv; v++)
                if ((c.Sem[v] == 10 || c.Sem[v] == 11) && c.Grp[v] == i) rs.Add(Dist(m, v, c.Heads[i]));
            // Index (int)(0.9*(n-1)) picks the percentile, e.g. 11 distances give index 9; a head
            // with no flower vertices gets radius 0.
            rs.Sort(); radii[i] = rs.Count > 0 ? rs[(int)(0.9 * (rs.Count - 1))] : 0;
        }
        log("flower radii: " + string.Join(", ", radii.Select(r => r.ToString("F1", System.Globalization.CultureInfo.InvariantCulture))));
        // foliage precomputes
        var foliageH = f.SmoothScalar(f.F["h64"], (int)P["leaf_smooth"]);
        var ao = f.F["ao30"];
        // Left null when disabled, which the switch below treats as never meeting the condition.
        var supportDist = P["eye_ring"] > 0 ? DistanceInside(m, f, c.EyeMask) : null;
        var rimDist = P["leaf_rim"] > 0 ? DistanceInside(m, f, c.Sem.Select(s => s == 6).ToArray()) : null;
        // per-region flower scale: 95th percentile of vertex->head within the
        // same labelled component
        var regR = new Dictionary<int, List<double>>();
        for (int v = 0; v < nv; v++)
            if (c.Sem[v] == 10 || c.Sem[v] == 11)
            { int r = c.RegE[v]; if (!regR.TryGetValue(r, out var l)) regR[r] = l = new(); l.Add(Dist(m, v, c.Heads[c.Grp[v]])); }
        // Every region key has at least one distance, so indexing the sorted list cannot be empty.
        var regRad = regR.ToDictionary(kv => kv.Key, kv => { kv.Value.Sort(); return kv.Value[(int)(0.95 * (kv.Value.Count - 1))]; });
        for (int v = 0; v < nv; v++)
        {
            byte s = c.Sem[v]; int g = c.Grp[v];
            byte col = s switch
            {
                2 or 3 or 4 => black,   // black outlines
                1 => supportDist != null && supportDist[v] < P["eye_ring"] ? cobalt : black,  // cobalt ring inside the eye pocket
                14 => m.VN[3*v+2] > 0 && m.V[3*v+2] > -30 && ao[v] > P["dark_ao"] ? leafDark : black,
                5 => field,
                6 => InArch(m, v) ? field   // the arch area takes the field colour
                   : (rimDist != null ? rimDist[v] > P["leaf_rim"] : foliageH[v] < P["leaf_dark_h"]) ? leafDark : leaf,
                7 or 8 or 9 or 11 => white,
                10 =>
                    // inner band over the outer cap, scaled by the larger of the
                    // region's reach and 60% of the head's flower radius
                    (byte)sc.Slot(Dist(m, v, c.Heads[g]) < P["inner_frac"] * System.Math.Max(regRad[c.RegE[v]], 0.6 * radii[g])
                        ? FlowerColors[kinds[g]].inner : FlowerColors[kinds[g]].outer),
                12 => (byte)sc.Slot(FlowerColors[kinds[g]].center),
                13 => (byte)sc.Slot(g == 0 ? "purple" : "red"),  // bow sides
                _ => white,  // unknown
            };
            colors[v] = col;
        }
        return colors;
    }
    static bool InArch(SurfaceMesh m, int v) => System.Math.Abs(m.V[3*v]) < 52 && m.V[3*v+1] > -82 && m.V[3*v+1] < -44 && m.V[3*v+2] > -10;
    static double Dist(SurfaceMesh m, int v, (double x, double y, double z) h) =>
        System.Math.Sqrt(System.Math.Pow(m.V[3*v]-h.x, 2) + System.Math.Pow(m.V[3*v+1]-h.y, 2) + System.Math.Pow(m.V[3*v+2]-h.z, 2));
    /// <summary>Distance inside a mask from its boundary, multi-source Dijkstra through the adjacency graph.</summary>
    static float[] DistanceInside(SurfaceMesh m, SurfaceFields f, bool[] mask)
    {
        // Sources are masked vertices with at least one unmasked neighbour, starting at 0;
        // distances add Euclidean edge lengths and never leave the mask. Unmasked vertices, and
        // masked ones no path reaches, stay float.MaxValue.
        int nv = m.NV; var d = new float[nv]; System.Array.Fill(d, float.MaxValue);
        var pq = new PriorityQueue<int, float>();
        for (int v = 0; v < nv; v++)
        {
            if (!mask[v]) continue;
            for (int e = f.AdjStart[v]; e < f.AdjStart[v+1]; e++) if (!mask[f.Adj[e]]) { d[v]=0; pq.Enqueue(v,0); break; }
        }
        while (pq.TryDequeue(out int v, out float dv))
        {
            // PriorityQueue cannot lower a priority, so improved vertices are enqueued again and
            // outdated entries are skipped here.
            if (dv > d[v]) continue;
            for (int e = f.AdjStart[v]; e < f.AdjStart[v+1]; e++)
            {
                int u = f.Adj[e]; if (!mask[u]) continue;
                float w = m.V[3*v]-m.V[3*u], y = m.V[3*v+1]-m.V[3*u+1], z = m.V[3*v+2]-m.V[3*u+2];
                float nd = dv + (float)System.Math.Sqrt(w*w+y*y+z*z);
                if (nd < d[u]) { d[u] = nd; pq.Enqueue(u, nd); }
            }
        }
        return d;
    }
}
