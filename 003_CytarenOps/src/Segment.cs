using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>Per-vertex segmentation of a surface from its fields (the paint recipes): relief labels, their diffusion
/// over the surface, and watershed regions.</summary>
public static class Segment
{
    /// <summary>Relief labels per vertex: 1 deep crevice, 2 recess, 3 field, 4 raised; the fine and coarse relief are
    /// the least and most smoothed hN fields. Fills varea (a third of each triangle's area per corner) when it is
    /// null.</summary>
    public static byte[] VertexLabels(SurfaceMesh m, SurfaceFields f, ref float[] varea)
    {
        int nv = m.NV;
        if (varea == null)
        {
            if (m.FA == null) m.ComputeNormals();
            varea = new float[nv];
            for (int t = 0; t < m.NT; t++)
                for (int c = 0; c < 3; c++) varea[m.T[3 * t + c]] += m.FA[t] / 3;
        }
        var hs = f.F.Keys.Where(k => k.Length > 1 && k[0] == 'h' && k[1..].All(char.IsDigit))
                         .OrderBy(k => int.Parse(k[1..])).ToList();
        var L = new byte[nv];
        if (hs.Count == 0) { Array.Fill(L, (byte)3); return L; }
        float[] fine = f.F[hs[0]], coarse = f.F[hs[^1]];
        float crevT = FieldBuilder.Percentile(fine, null, 0.05), recessT = FieldBuilder.Percentile(coarse, null, 0.30),
              raisedT = FieldBuilder.Percentile(coarse, null, 0.75);
        for (int v = 0; v < nv; v++)
            L[v] = (byte)(fine[v] < crevT ? 1 : coarse[v] < recessT ? 2 : coarse[v] > raisedT ? 4 : 3);
        return L;
    }

    /// <summary>Label probabilities (K per vertex, label k at k-1) diffused from the one-hot labels over the 1-ring:
    /// each vertex keeps lambda of its own label and takes the rest from its neighbours, each weighted by
    /// exp(-(edge/sigma)²) of the stronger edge of the pair, so strong edges hold the labels apart. Stops after iters
    /// rounds or once no value moves more than tol.</summary>
    public static float[] Diffuse(SurfaceFields f, byte[] labels, int K, float[] edge, double sigma, double lambda,
        int iters, double tol)
    {
        int nv = labels.Length;
        var p0 = new float[nv * K];
        for (int v = 0; v < nv; v++)
            if (labels[v] >= 1 && labels[v] <= K) p0[v * K + labels[v] - 1] = 1;
            else for (int k = 0; k < K; k++) p0[v * K + k] = 1f / K;
        float[] cur = (float[])p0.Clone(), nxt = new float[nv * K];
        for (int it = 0; it < iters; it++)
        {
            double moved = 0;
            for (int v = 0; v < nv; v++)
            {
                double ws = lambda;
                var acc = new double[K];
                for (int k = 0; k < K; k++) acc[k] = lambda * p0[v * K + k];
                for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                {
                    int u = f.Adj[e];
                    double x = Math.Max(edge[u], edge[v]) / sigma, w = Math.Exp(-x * x);
                    ws += w;
                    for (int k = 0; k < K; k++) acc[k] += w * cur[u * K + k];
                }
                for (int k = 0; k < K; k++)
                {
                    nxt[v * K + k] = (float)(acc[k] / ws);
                    moved = Math.Max(moved, Math.Abs(nxt[v * K + k] - cur[v * K + k]));
                }
            }
            (cur, nxt) = (nxt, cur);
            if (moved < tol) break;
        }
        return cur;
    }

    /// <summary>The most likely label (1..K) of each vertex; ties keep the lower label.</summary>
    public static byte[] ArgMax(float[] prob, int K)
    {
        var L = new byte[prob.Length / K];
        for (int v = 0; v < L.Length; v++)
        {
            int b = 0;
            for (int k = 1; k < K; k++) if (prob[v * K + k] > prob[v * K + b]) b = k;
            L[v] = (byte)(b + 1);
        }
        return L;
    }

    /// <summary>Watershed regions of the height field h: markers are the connected areas below the marker height,
    /// eroded erode rings and kept from minArea mm² up; they flood the surface lowest first. Vertices no marker
    /// reaches form regions of their own. Returns the region (0..K-1) of each vertex.</summary>
    public static int[] Watershed(SurfaceMesh m, SurfaceFields f, float[] h, double marker, double minArea,
        float[] varea, out int K, int erode)
    {
        int nv = h.Length;
        var mask = new bool[nv];
        for (int v = 0; v < nv; v++) mask[v] = h[v] < marker;
        for (int r = 0; r < erode; r++)
        {
            var next = (bool[])mask.Clone();
            for (int v = 0; v < nv; v++)
                if (mask[v])
                    for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                        if (!mask[f.Adj[e]]) { next[v] = false; break; }
            mask = next;
        }
        var lab = new int[nv];
        Array.Fill(lab, -1);
        K = 0;
        var pq = new PriorityQueue<int, float>();
        var st = new Stack<int>();
        var members = new List<int>();
        for (int s = 0; s < nv; s++)
        {
            if (!mask[s] || lab[s] != -1) continue;
            // one marker component, kept only when large enough
            members.Clear();
            double area = 0;
            lab[s] = -2; st.Push(s);
            while (st.Count > 0)
            {
                int v = st.Pop(); members.Add(v); area += varea[v];
                for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                { int u = f.Adj[e]; if (mask[u] && lab[u] == -1) { lab[u] = -2; st.Push(u); } }
            }
            int id = area >= minArea ? K++ : -3;
            foreach (int v in members) { lab[v] = id; if (id >= 0) pq.Enqueue(v, h[v]); }
        }
        for (int v = 0; v < nv; v++) if (lab[v] == -3) lab[v] = -1;
        // flood, lowest first
        while (pq.TryDequeue(out int v, out _))
            for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
            { int u = f.Adj[e]; if (lab[u] == -1) { lab[u] = lab[v]; pq.Enqueue(u, h[u]); } }
        for (int s = 0; s < nv; s++)
        {
            if (lab[s] != -1) continue;
            int id = K++;
            lab[s] = id; st.Push(s);
            while (st.Count > 0)
            {
                int v = st.Pop();
                for (int e = f.AdjStart[v]; e < f.AdjStart[v + 1]; e++)
                { int u = f.Adj[e]; if (lab[u] == -1) { lab[u] = id; st.Push(u); } }
            }
        }
        return lab;
    }
}
