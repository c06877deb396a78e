using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Cytaren.Core;

namespace Cytaren.Ops;

// ─────────────────────────────────────────────────────────────────────────
//  chain — a closed strand of links.
//
//  Each link is an oval ring (semi-axes A along the path, B across it) whose
//  centre line rises and falls by Amp, alternating in sign from link to link,
//  swept with an elliptic P×Q section that twists along the ring. Links are
//  placed at an even pitch around a superellipse path.
//
//  The Gauss linking number of two centre lines tells whether they interlock;
//  MinDist measures the clearance between two link meshes.
// ─────────────────────────────────────────────────────────────────────────

public sealed class ChainCfg
{
    /// <summary>
    /// With A 8.2, each oval reaches 8.2 ahead of and behind its centre, so at pitch 12.9
    /// neighbours overlap by about 3.5 along the path.
    /// </summary>
    public double A = 8.2, B = 8.4, P = 4.4, Q = 1.7, Pitch = 12.9;
    public int Seg = 72, Sec = 16;
    /// <summary>
    /// Twist is in turns of the section per trip round the ring. At 0.5 the elliptic section ends
    /// turned by half a turn, which maps it onto itself.
    /// </summary>
    public double Amp = 2.45, Twist = 0.5, Clear = 0.4;
}

public static class Chain
{
    // Mesh → Solid conversion is cached per mesh. ConditionalWeakTable, because
    // a mesh->solid map must not keep every discarded mesh alive.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Solid> solids = new();
    /// <summary>
    /// Center holds the Seg centre-line samples used by LinkingNumber. T and N are unit in-plane
    /// vectors whose z parts are ignored.
    /// </summary>
    public sealed class Link { public Mesh M; public double[] Pos, T, N; public List<double[]> Center = new(); }

    public static Link One(double[] pos, double[] t, double[] n, ChainCfg c, double zc, int parity)
    {
        var lk = new Link { M = new Mesh(), Pos = pos, T = t, N = n };
        var ring = new int[c.Seg][];
        for (int i = 0; i < c.Seg; i++)
        {
            double u = 2 * System.Math.PI * i / c.Seg, cs = System.Math.Cos(u), sn = System.Math.Sin(u);
            var ce = new[]{ pos[0] + t[0]*c.A*cs + n[0]*c.B*sn,
                            pos[1] + t[1]*c.A*cs + n[1]*c.B*sn,
                            zc + (parity == 0 ? 1 : -1) * c.Amp * sn };
            lk.Center.Add(ce);
            // in-plane tangent of the ellipse, normalised
            double gx = -t[0]*c.A*sn + n[0]*c.B*cs, gy = -t[1]*c.A*sn + n[1]*c.B*cs;
            double gl = System.Math.Sqrt(gx*gx + gy*gy); gx /= gl; gy /= gl;
            // The in-plane tangent turned 90 degrees points outward from the ring.
            double[] outDir = { -gy, gx, 0 };            // perpendicular to the path, in the plane
            double[] zDir = { 0, 0, 1 };
            double tw = c.Twist * u, ct = System.Math.Cos(tw), sw = System.Math.Sin(tw);
            // e1 and e2 start as outward and up, then rotate by tw about the tangent.
            var e1 = new[]{ outDir[0]*ct, outDir[1]*ct, zDir[2]*sw };
            var e2 = new[]{ -outDir[0]*sw, -outDir[1]*sw, zDir[2]*ct };
            ring[i] = new int[c.Sec];
            for (int k = 0; k < c.Sec; k++)
            {
                double v = 2 * System.Math.PI * k / c.Sec, lp = c.P * System.Math.Cos(v), lq = c.Q * System.Math.Sin(v);
                ring[i][k] = lk.M.Vert(ce[0]+e1[0]*lp+e2[0]*lq, ce[1]+e1[1]*lp+e2[1]*lq, ce[2]+e1[2]*lp+e2[2]*lq);
            }
        }
        // Closing the ring, the section has turned Twist * Sec steps. With 0.5 and 16 the shift is
        // 8, so vertex k of the last ring joins vertex k+8 of the first.
        int closeShift = (int)System.Math.Round(c.Twist * c.Sec) % c.Sec;
        for (int i = 0; i < c.Seg; i++)
        {
            // Only the seam from the last ring back to ring 0 is shifted.
            int i2 = (i + 1) % c.Seg, isClose = i == c.Seg - 1 ? closeShift : 0;
            for (int k = 0; k < c.Sec; k++)
            {
                int k2 = (k + 1) % c.Sec, ks = (k + isClose) % c.Sec, k2s = (k2 + isClose) % c.Sec;
                lk.M.Tri(ring[i][k], ring[i][k2], ring[i2][k2s], null);
                // Two triangles per quad between ring i and ring i2.
                lk.M.Tri(ring[i][k], ring[i2][k2s], ring[i2][ks], null);
            }
        }
        return lk;
    }

    public static List<double[]> Path(double cx, double cy, double a, double b, double n, int samples)
    {
        var p = new List<double[]>();
        for (int i = 0; i < samples; i++)
        {
            double t = 2 * System.Math.PI * i / samples, cs = System.Math.Cos(t), sn = System.Math.Sin(t);
            // Superellipse: n = 2 is an ellipse, and larger n is squarer. Samples are even in
            // angle, not in length, which is why Lay measures arc length.
            p.Add(new[]{ cx + a * System.Math.Sign(cs) * System.Math.Pow(System.Math.Abs(cs), 2.0 / n),
                         cy + b * System.Math.Sign(sn) * System.Math.Pow(System.Math.Abs(sn), 2.0 / n) });
        }
        return p;
    }
    public static double Length(List<double[]> path)
    {
        double L = 0;
        for (int i = 0; i < path.Count; i++)
        {
            // The closing segment back to the first sample is included.
            var A = path[i]; var B = path[(i+1) % path.Count];
            L += System.Math.Sqrt((B[0]-A[0])*(B[0]-A[0]) + (B[1]-A[1])*(B[1]-A[1]));
        }
        return L;
    }
    /// <summary>
    /// Lay links around the closed path at an even pitch close to
    /// <see cref="ChainCfg.Pitch"/>, alternating the rise of successive links.
    /// </summary>
    public static List<Link> Lay(List<double[]> path, ChainCfg c, double zc, out double pitch, out int count)
    {
        double L = Length(path);
        // L 100 with Pitch 12.9 gives 7.75, so 8 links at pitch 12.5. L below Pitch/2 gives 0
        // links.
        count = (int)System.Math.Round(L / c.Pitch);
        pitch = L / count;
        var cum = new double[path.Count + 1];
        for (int i = 0; i < path.Count; i++)
        {
            var A = path[i]; var B = path[(i+1) % path.Count];
            cum[i+1] = cum[i] + System.Math.Sqrt((B[0]-A[0])*(B[0]-A[0]) + (B[1]-A[1])*(B[1]-A[1]));
        }
        var links = new List<Link>();
        for (int i = 0; i < count; i++)
        {
            double s = i * pitch;
            // The tangent is the chord from 0.5 behind to 0.5 ahead in arc length, which smooths
            // kinks at the sample points.
            double[] P = At(path, cum, s), PP = At(path, cum, s + 0.5), PM = At(path, cum, s - 0.5);
            double tx = PP[0]-PM[0], ty = PP[1]-PM[1], tl = System.Math.Sqrt(tx*tx + ty*ty); tx /= tl; ty /= tl;
            links.Add(One(P, new[]{tx,ty,0.0}, new[]{-ty,tx,0.0}, c, zc, i % 2));
        }
        return links;
    }
    private static double[] At(List<double[]> path, double[] cum, double s)
    {
        // Wraps s into [0, L), so s - 0.5 for the first link (-0.5 with L 100) reads at 99.5.
        double L = cum[path.Count]; s = ((s % L) + L) % L;
        // With no exact hit, ~idx - 1 is the start of the segment holding s.
        int idx = System.Array.BinarySearch(cum, s); if (idx < 0) idx = ~idx - 1;
        idx = System.Math.Max(0, System.Math.Min(path.Count - 1, idx));
        // The 1e-9 floor keeps repeated sample points from dividing by zero.
        double f = (s - cum[idx]) / System.Math.Max(1e-9, cum[idx+1] - cum[idx]);
        var P = path[idx]; var Q = path[(idx+1) % path.Count];
        return new[]{ P[0] + (Q[0]-P[0])*f, P[1] + (Q[1]-P[1])*f };
    }

    // ───── link invariant ────────────────────────────────────────────────
    public static double LinkingNumber(List<double[]> A, List<double[]> B)
    {
        double wn = 0;
        for (int i = 0; i < A.Count; i++)
        {
            var p1 = A[i]; var p2 = A[(i+1) % A.Count];
            for (int j = 0; j < B.Count; j++)
            {
                var p3 = B[j]; var p4 = B[(j+1) % B.Count];
                var d1 = Sub(p3,p1); var d2 = Sub(p3,p2); var d3 = Sub(p4,p2); var d4 = Sub(p4,p1);
                var n1 = Unit(Cross(d1,d2)); var n2 = Unit(Cross(d2,d3)); var n3 = Unit(Cross(d3,d4)); var n4 = Unit(Cross(d4,d1));
                // Solid angle of the quadrilateral spanned by the two segments. Unit gives a zero
                // vector for degenerate faces, and Asin clamps rounding outside [-1, 1].
                double om = Asin(Dot(n1,n2)) + Asin(Dot(n2,n3)) + Asin(Dot(n3,n4)) + Asin(Dot(n4,n1));
                double s = System.Math.Sign(Dot(Cross(Sub(p4,p3), Sub(p2,p1)), d1));
                wn += om * s;
            }
        }
        // The sum is near ±1 for interlocked centre lines and near 0 for separate ones. The cost
        // is A.Count * B.Count pairs, 5184 at Seg 72.
        return wn / (4 * System.Math.PI);
    }
    /// <summary>
    /// Separation between two placed links, and the sample points where the
    /// nearest vertex pair lies.
    ///
    /// The vertex-to-vertex distance is the default. Where both meshes form
    /// closed solids, the exact surface gap is used when it is smaller; any
    /// failure of the exact test falls back to the vertex distance.
    /// </summary>
    public static double MinDist(Mesh a, Mesh b) => MinDist(a, b, out _, out _);
    public static double MinDist(Mesh a, Mesh b, out double[] pa, out double[] pb)
    {
        // sample points are the cheap upper bound AND the location of the gap
        double best = double.MaxValue;
        pa = new double[3]; pb = new double[3];
        // V is a flat x, y, z list, hence the stride of 3.
        for (int i = 0; i < a.V.Count; i += 3)
            for (int j = 0; j < b.V.Count; j += 3)
            {
                double dx = a.V[i]-b.V[j], dy = a.V[i+1]-b.V[j+1], dz = a.V[i+2]-b.V[j+2];
                // Squared distances are compared; one square root is taken at the end.
                double q = dx*dx+dy*dy+dz*dz;
                if (q < best) { best = q; pa = new[] { a.V[i], a.V[i+1], a.V[i+2] };
                                pb = new[] { b.V[j], b.V[j+1], b.V[j+2] }; }
            }
        // If either mesh has no vertices, d becomes sqrt(MaxValue) and pa and pb stay at the
        // origin.
        double d = System.Math.Sqrt(best);
        if (a.NT == 0 || b.NT == 0) return d;                  // no triangles: points are all there is
        try
        {
            var A = SolidOf(a);                                 // cached per mesh
            var B = SolidOf(b);
            if (A == null || B == null) return d;               // not a closed surface: keep d
            // The result never exceeds the vertex distance d.
            return System.Math.Min(d, A.MinGap(B, d + 1e-3));
        }
        catch (System.Exception) { return d; }                // never let the exact test abort a run
    }

    private static Solid SolidOf(Mesh m)
    {
        if (solids.TryGetValue(m, out var s)) return s;
        s = Solid.FromMesh(m);
        // An empty solid is not stored, so it is rebuilt on every call for that mesh.
        if (s.IsEmpty) return null;
        solids.AddOrUpdate(m, s);
        return s;
    }
    static double[] Sub(double[] a, double[] b) => new[]{a[0]-b[0],a[1]-b[1],a[2]-b[2]};
    static double[] Cross(double[] a, double[] b) => new[]{a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]};
    static double Dot(double[] a, double[] b) => a[0]*b[0]+a[1]*b[1]+a[2]*b[2];
    static double[] Unit(double[] a) { double l = System.Math.Sqrt(Dot(a,a)); return l < 1e-12 ? new double[3] : new[]{a[0]/l,a[1]/l,a[2]/l}; }
    static double Asin(double x) => System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, x)));
}
