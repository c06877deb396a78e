namespace Cytaren.Core;

/// <summary>
/// An orthonormal frame on a cut plane: normal N, in-plane axes U and W, and the plane's offset D
/// along N. H is a point's height along N, Pu/Pv its plane coordinates; Pt(u, v, h) goes back.
/// Sign is +1 when U × W = N and -1 when it is -N.
/// </summary>
public sealed class PlaneFrame
{
    public double[] N = null!, U = null!, W = null!;
    public double D;
    public int Sign;

    /// <summary>
    /// The plane across axis ax at Pos, tilted by tiltA degrees toward the first other axis and
    /// tiltB toward the second; it passes through center with center[ax] set to pos.
    /// </summary>
    public static PlaneFrame Make(int ax, double pos, double tiltA, double tiltB, double[] center)
    {
        G3.Axes(ax, out int a, out int b);
        double ta = tiltA * Math.PI / 180, tb = tiltB * Math.PI / 180;
        var ex = new double[3]; ex[ax] = 1;
        var ea = new double[3]; ea[a] = 1;
        var eb = new double[3]; eb[b] = 1;
        // Tilt A turns the axis toward a, then tilt B turns the result toward b.
        var n1 = G3.Add(G3.Mul(ex, Math.Cos(ta)), G3.Mul(ea, Math.Sin(ta)));
        var u = G3.Add(G3.Mul(ex, -Math.Sin(ta)), G3.Mul(ea, Math.Cos(ta)));
        var n = G3.Add(G3.Mul(n1, Math.Cos(tb)), G3.Mul(eb, Math.Sin(tb)));
        var w = G3.Add(G3.Mul(n1, -Math.Sin(tb)), G3.Mul(eb, Math.Cos(tb)));
        var f = new PlaneFrame { N = n, U = u, W = w };
        f.Sign = G3.Dot(G3.Cross(u, w), n) > 0 ? 1 : -1;
        var p = (double[])center.Clone(); p[ax] = pos;
        f.D = f.H(p);
        return f;
    }

    public double H(double[] p) => N[0] * p[0] + N[1] * p[1] + N[2] * p[2];
    public double H(double x, double y, double z) => N[0] * x + N[1] * y + N[2] * z;
    public double Pu(double[] p) => U[0] * p[0] + U[1] * p[1] + U[2] * p[2];
    public double Pu(double x, double y, double z) => U[0] * x + U[1] * y + U[2] * z;
    public double Pv(double[] p) => W[0] * p[0] + W[1] * p[1] + W[2] * p[2];
    public double Pv(double x, double y, double z) => W[0] * x + W[1] * y + W[2] * z;

    /// <summary>The point at plane coordinates (u, v) and height h.</summary>
    public double[] Pt(double u, double v, double h) => new[]
    {
        u * U[0] + v * W[0] + h * N[0],
        u * U[1] + v * W[1] + h * N[1],
        u * U[2] + v * W[2] + h * N[2],
    };

    /// <summary>Lowest and highest H over the corners of the box mn..mx.</summary>
    public void Range(double[] mn, double[] mx, ref double lo, ref double hi)
    {
        lo = double.MaxValue; hi = double.MinValue;
        for (int c = 0; c < 8; c++)
        {
            double h = H((c & 1) == 0 ? mn[0] : mx[0], (c & 2) == 0 ? mn[1] : mx[1], (c & 4) == 0 ? mn[2] : mx[2]);
            if (h < lo) lo = h;
            if (h > hi) hi = h;
        }
    }
}
