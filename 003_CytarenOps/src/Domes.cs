using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>A sphere-like bump on the surface: its vertices, their area and the fitted sphere.</summary>
public sealed class Dome
{
    public List<int> Verts = new();
    public double DomeArea;
    public double Cx, Cy, Cz, R;
}

/// <summary>Finds domes (berries, seeds): connected areas where a relief field stands above a threshold whose
/// vertices fit a sphere.</summary>
public static class Domes
{
    /// <summary>Areas with field above thr whose area-weighted sphere fit has a radius in rmin..rmax, an RMS distance
    /// off the sphere of at most resid times the radius, and at least capFrac of the whole sphere's area; each dome is
    /// then grown over neighbouring vertices that lie within grow times the radius of its sphere.</summary>
    public static List<Dome> Detect(SurfaceMesh m, SurfaceFields f, float[] field, double thr, double rmin, double rmax,
        double resid, float[] varea, double capFrac, double grow)
    {
        int nv = m.NV;
        var seen = new bool[nv];
        var domes = new List<Dome>();
        var st = new Stack<int>();
        double Off(Dome d, int v)
        {
            double dx = m.V[3 * v] - d.Cx, dy = m.V[3 * v + 1] - d.Cy, dz = m.V[3 * v + 2] - d.Cz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) - d.R;
        }
        for (int s = 0; s < nv; s++)
        {
            if (seen[s] || field[s] <= thr) continue;
            var d = new Dome();
            seen[s] = true; st.Push(s);
            while (st.Count > 0)
            {
                int v = st.Pop(); d.Verts.Add(v);
                for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                { int u = f.Adj[e]; if (!seen[u] && field[u] > thr) { seen[u] = true; st.Push(u); } }
            }
            if (d.Verts.Count < 4 || !Fit(m, d, varea)) continue;
            double area = d.Verts.Sum(v => (double)varea[v]);
            if (d.R < rmin || d.R > rmax || area < capFrac * 4 * Math.PI * d.R * d.R) continue;
            double rms = Math.Sqrt(d.Verts.Sum(v => varea[v] * Off(d, v) * Off(d, v)) / Math.Max(1e-12, area));
            if (rms > resid * d.R) continue;
            // grown over the neighbours that still lie on the sphere
            var inDome = new HashSet<int>(d.Verts);
            foreach (int v in d.Verts) st.Push(v);
            while (st.Count > 0)
            {
                int v = st.Pop();
                for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                {
                    int u = f.Adj[e];
                    if (!inDome.Contains(u) && Math.Abs(Off(d, u)) <= grow * d.R) { inDome.Add(u); d.Verts.Add(u); st.Push(u); }
                }
            }
            d.DomeArea = d.Verts.Sum(v => (double)varea[v]);
            domes.Add(d);
        }
        return domes;
    }

    /// <summary>Area-weighted algebraic sphere fit: |p|² = 2c·p + k, solved by the normal equations.</summary>
    static bool Fit(SurfaceMesh m, Dome d, float[] varea)
    {
        var A = new double[4, 5];
        foreach (int v in d.Verts)
        {
            double x = m.V[3 * v], y = m.V[3 * v + 1], z = m.V[3 * v + 2], w = Math.Max(1e-9, varea[v]);
            double[] r = [2 * x, 2 * y, 2 * z, 1, x * x + y * y + z * z];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 5; j++) A[i, j] += w * r[i] * r[j];
        }
        // Gauss-Jordan with partial pivoting
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int i = c + 1; i < 4; i++) if (Math.Abs(A[i, c]) > Math.Abs(A[p, c])) p = i;
            if (Math.Abs(A[p, c]) < 1e-12) return false;
            for (int j = 0; j < 5; j++) (A[c, j], A[p, j]) = (A[p, j], A[c, j]);
            for (int i = 0; i < 4; i++)
            {
                if (i == c) continue;
                double k = A[i, c] / A[c, c];
                for (int j = c; j < 5; j++) A[i, j] -= k * A[c, j];
            }
        }
        d.Cx = A[0, 4] / A[0, 0]; d.Cy = A[1, 4] / A[1, 1]; d.Cz = A[2, 4] / A[2, 2];
        double r2 = A[3, 4] / A[3, 3] + d.Cx * d.Cx + d.Cy * d.Cy + d.Cz * d.Cz;
        if (!(r2 > 0)) return false;
        d.R = Math.Sqrt(r2);
        return true;
    }
}
