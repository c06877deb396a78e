/*
 * Small vector helpers on double[3] arrays, each returning a new array and leaving its inputs
 * unchanged. ClosestPtPointTriangle and SegSeg2 build on them, and SegTriDist combines both with a
 * crossing test to give the distance between a segment and a triangle.
 */
namespace Cytaren.Core;

/// <summary>Vector maths on double[3].</summary>
public static class G3
{
    public static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
    public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    public static double[] Mul(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
    public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    public static double[] Cross(double[] a, double[] b) => new[]
    {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0]
    };

    /// <summary>Unit length; a zero vector comes back as zero, never NaN.</summary>
    public static double[] Norm(double[] a)
    {
        double l = Math.Sqrt(Dot(a, a));
        // Lengths under 1e-300 count as zero, so no division by a vanishing length takes place.
        return l < 1e-300 ? new double[3] : Mul(a, 1 / l);
    }

    public static double Dist2(double[] a, double[] b)
    {
        double x = a[0] - b[0], y = a[1] - b[1], z = a[2] - b[2];
        return x * x + y * y + z * z;
    }

    /// <summary>The two world axes after <paramref name="ax"/>, in cyclic order: 0 gives 1, 2.</summary>
    public static void Axes(int ax, out int a, out int b)
    {
        a = (ax + 1) % 3;
        b = (ax + 2) % 3;
    }

    /// <summary>The point of triangle abc nearest p (Ericson, Real-Time Collision Detection 5.1.5).</summary>
    public static double[] ClosestPtPointTriangle(double[] p, double[] a, double[] b, double[] c)
    {
        // Regions are tested in order by the signs of dot products: the three corners, then the
        // three edges, then the face. Corner results are copies, so the caller may change them
        // without touching a, b or c.
        double[] ab = Sub(b, a), ac = Sub(c, a), ap = Sub(p, a);
        double d1 = Dot(ab, ap), d2 = Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return (double[])a.Clone();
        double[] bp = Sub(p, b);
        double d3 = Dot(ab, bp), d4 = Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return (double[])b.Clone();
        double vc = d1 * d4 - d3 * d2;
        // Edge ab case: for a = (0,0,0), b = (2,0,0), c = (0,2,0) and p = (1,-1,0), d1 = 2, d3 =
        // -2 and vc = -8, giving a + ab·2/4 = (1,0,0).
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return Add(a, Mul(ab, d1 / (d1 - d3)));
        double[] cp = Sub(p, c);
        double d5 = Dot(ab, cp), d6 = Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return (double[])c.Clone();
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return Add(a, Mul(ac, d2 / (d2 - d6)));
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            return Add(b, Mul(Sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6))));
        // Inside the face, the three region weights, normalised by their sum, place p's projection
        // onto the triangle's plane.
        double den = 1 / (va + vb + vc);
        return Add(a, Add(Mul(ab, vb * den), Mul(ac, vc * den)));
    }

    /// <summary>Shortest distance between segment p0-p1 and triangle abc; 0 when they cross.</summary>
    public static double SegTriDist(double[] p0, double[] p1, double[] a, double[] b, double[] c)
    {
        double[] d = Sub(p1, p0), e1 = Sub(b, a), e2 = Sub(c, a);
        // The segment piercing the triangle (Moller-Trumbore).
        double[] h = Cross(d, e2);
        double det = Dot(e1, h);
        // A det near zero means the segment runs parallel to the plane, so only the distance
        // checks below apply.
        if (Math.Abs(det) > 1e-300)
        {
            double f = 1 / det;
            double[] s = Sub(p0, a);
            double u = f * Dot(s, h);
            double[] q = Cross(s, e1);
            double v = f * Dot(d, q), t = f * Dot(e2, q);
            // u and v inside the triangle, with t within [0,1], put the crossing on both shapes.
            if (u >= 0 && v >= 0 && u + v <= 1 && t >= 0 && t <= 1) return 0;
        }
        // Otherwise the nearest pair has an end of the segment or lies on an edge of the triangle.
        double best = Math.Min(Dist2(p0, ClosestPtPointTriangle(p0, a, b, c)), Dist2(p1, ClosestPtPointTriangle(p1, a, b, c)));
        best = Math.Min(best, SegSeg2(p0, p1, a, b));
        best = Math.Min(best, SegSeg2(p0, p1, b, c));
        best = Math.Min(best, SegSeg2(p0, p1, c, a));
        return Math.Sqrt(best);
    }

    // Squared distance between segments p1-q1 and p2-q2 (Ericson 5.1.9).
    static double SegSeg2(double[] p1, double[] q1, double[] p2, double[] q2)
    {
        double[] d1 = Sub(q1, p1), d2 = Sub(q2, p2), r = Sub(p1, p2);
        double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
        double s, t;
        // Degenerate segments are handled first: two points give their plain distance, and one
        // point reduces the search to a single clamp. Otherwise s is solved and clamped, t follows
        // from it, and if t falls outside [0,1] it is clamped and s recomputed; parallel segments
        // take s = 0.
        if (a <= 1e-300 && e <= 1e-300) return Dot(r, r);
        if (a <= 1e-300) { s = 0; t = Math.Clamp(f / e, 0, 1); }
        else
        {
            double c = Dot(d1, r);
            if (e <= 1e-300) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
            else
            {
                double b = Dot(d1, d2), den = a * e - b * b;
                s = den > 1e-300 ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                t = (b * s + f) / e;
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
            }
        }
        // Returns the squared distance between the two chosen points.
        return Dist2(Add(p1, Mul(d1, s)), Add(p2, Mul(d2, t)));
    }
}
