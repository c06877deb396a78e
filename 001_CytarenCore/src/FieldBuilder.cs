namespace Cytaren.Core;

/// <summary>
/// The per-vertex field layer the paint recipes read: relief heights hN (mm above the surface
/// smoothed N times, along the normal), ambient occlusion ao_* (share of open rays), the source
/// paint's crevice mask orig_crev and each vertex's share of the area, varea (mm²).
/// </summary>
public static class FieldBuilder
{
    /// <summary>Which fields get computed; Full computes all of them.</summary>
    public enum Profile { Relief, MediumRelief, Full }

    public static SurfaceFields Build(SurfaceMesh m, Action<string> log, Profile p = Profile.Relief)
    {
        log ??= _ => { };
        if (m.VN == null || m.FA == null) m.ComputeNormals();
        var f = SurfaceFields.Build(m);
        int[] steps = p switch
        {
            Profile.MediumRelief => [16, 64],
            Profile.Full => [15, 16, 30, 60, 64, 120, 256, 1024],
            _ => [15, 30, 60, 120],
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var snaps = f.SmoothPositions(m, steps);
        foreach (int n in steps)
        {
            var s = snaps[n];
            var h = new float[m.NV];
            for (int v = 0; v < m.NV; v++)
                h[v] = (m.V[3 * v] - s[3 * v]) * m.VN[3 * v] + (m.V[3 * v + 1] - s[3 * v + 1]) * m.VN[3 * v + 1]
                     + (m.V[3 * v + 2] - s[3 * v + 2]) * m.VN[3 * v + 2];
            f.F["h" + n] = h;
        }
        log($"relief fields {string.Join(", ", steps.Select(n => "h" + n))} ({sw.Elapsed.TotalSeconds:F1} s)");

        sw.Restart();
        var bvh = new Bvh(m);
        if (p != Profile.MediumRelief)
        {
            f.F["ao_s"] = bvh.VertexAO(m, 32, 3f, 0.02f);
            f.F["ao_l"] = bvh.VertexAO(m, 64, 15f, 0.02f);
        }
        if (p != Profile.Relief) f.F["ao30"] = bvh.VertexAO(m, 64, 30f, 0.02f);
        log($"occlusion fields ({sw.Elapsed.TotalSeconds:F1} s)");

        // Each vertex takes a third of every triangle around it.
        var va = new float[m.NV];
        for (int t = 0; t < m.NT; t++)
            for (int c = 0; c < 3; c++) va[m.T[3 * t + c]] += m.FA[t] / 3;
        f.F["varea"] = va;

        // Share of the area around each vertex that the source painted.
        var crev = new float[m.NV];
        if (m.TreeId != null && m.Strings.Count > 0)
            for (int v = 0; v < m.NV; v++)
            {
                float painted = 0;
                for (int k = f.VTStart[v]; k < f.VTStart[v + 1]; k++)
                {
                    int t = f.VT[k];
                    if (!string.IsNullOrEmpty(m.Strings[m.TreeId[t]])) painted += m.FA[t];
                }
                crev[v] = va[v] > 0 ? painted / (3 * va[v]) : 0;
            }
        f.F["orig_crev"] = crev;
        return f;
    }

    /// <summary>The value below which the fraction p of the field lies, vertices where skip is true left out.</summary>
    public static float Percentile(float[] a, bool[] skip, double p)
    {
        var vals = new List<float>(a.Length);
        for (int v = 0; v < a.Length; v++) if (skip == null || !skip[v]) vals.Add(a[v]);
        if (vals.Count == 0) return 0;
        vals.Sort();
        int i = (int)Math.Round(Math.Clamp(p, 0, 1) * (vals.Count - 1));
        return vals[i];
    }
}
