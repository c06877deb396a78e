using Clipper2Lib;

namespace Cytaren.Core;

/// <summary>Closed polygon rings in the plane, as lists of points.</summary>
public static class Poly
{
    /// <summary>Positive when counter-clockwise.</summary>
    public static double Area(IList<V2> p)
    {
        double s = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += p[j].X * p[i].Y - p[i].X * p[j].Y;
        return s / 2;
    }

    public static List<V2> Ccw(List<V2> p) => Area(p) < 0 ? Enumerable.Reverse(p).ToList() : new List<V2>(p);

    public static List<V2> Cw(List<V2> p) => Area(p) > 0 ? Enumerable.Reverse(p).ToList() : new List<V2>(p);

    /// <summary>Points closer than eps to the one before are dropped, the closing repeat too.</summary>
    public static List<V2> Dedup(List<V2> p, double eps = 1e-9)
    {
        var o = new List<V2>();
        foreach (var v in p)
            if (o.Count == 0 || (v - o[^1]).Len > eps) o.Add(v);
        while (o.Count > 1 && (o[0] - o[^1]).Len <= eps) o.RemoveAt(o.Count - 1);
        return o;
    }

    public static void Bounds(IEnumerable<V2> p, out double x0, out double y0, out double x1, out double y1)
    {
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        foreach (var v in p)
        {
            x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y);
            x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y);
        }
    }

    /// <summary>Even-odd test of a point against the ring.</summary>
    public static bool Inside(IList<V2> poly, V2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            V2 a = poly[i], b = poly[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>Counter-clockwise circle of n points.</summary>
    public static List<V2> Circle(V2 c, double r, int n = 64)
    {
        var o = new List<V2>(n);
        for (int i = 0; i < n; i++) o.Add(new V2(c.X + r * Math.Cos(2 * Math.PI * i / n), c.Y + r * Math.Sin(2 * Math.PI * i / n)));
        return o;
    }

    /// <summary>The ring grown (or shrunk, d &lt; 0) by d with mitred corners; the largest piece
    /// left, counter-clockwise.</summary>
    public static List<V2> Offset(List<V2> p, double d, double miterLimit = 2.0)
    {
        var r = Clipper.InflatePaths(Paths(p), d, JoinType.Miter, EndType.Polygon, miterLimit, Clip.Precision + 2);
        return Largest(r);
    }

    /// <summary>The part of the ring at or below y (the largest piece if it falls apart).</summary>
    public static List<V2> ClipBelow(List<V2> p, double y)
    {
        Bounds(p, out double x0, out double y0, out double x1, out _);
        var rect = new PathsD { new PathD { new(x0 - 1, y0 - 1), new(x1 + 1, y0 - 1), new(x1 + 1, y), new(x0 - 1, y) } };
        return Largest(Clipper.Intersect(Paths(p), rect, FillRule.NonZero, Clip.Precision + 2));
    }

    /// <summary>Every corner rounded with radius r, seg segments to an arc.</summary>
    public static List<V2> Round(List<V2> p, double r, int seg = 4) => RoundSel(p, r, seg, new HashSet<int>(), out _);

    /// <summary>
    /// As Round, but the corners in keep stay sharp. map gives, for each input corner, the index of
    /// its point (a rounded corner: the first point of its arc) in the result.
    /// </summary>
    public static List<V2> RoundSel(List<V2> p, double r, int seg, ISet<int> keep, out int[] map)
    {
        int n = p.Count;
        var o = new List<V2>();
        map = new int[n];
        for (int i = 0; i < n; i++)
        {
            map[i] = o.Count;
            V2 v = p[i], prev = p[(i + n - 1) % n], next = p[(i + 1) % n];
            V2 a = (prev - v).Norm, b = (next - v).Norm;
            double cos = Math.Clamp(a.X * b.X + a.Y * b.Y, -1, 1), th = Math.Acos(cos);
            if (keep.Contains(i) || r <= 0 || seg < 1 || th < 1e-6 || th > Math.PI - 1e-6) { o.Add(v); continue; }
            // The arc touches both edges at t from the corner; t is held to half of each edge so
            // neighbouring arcs never cross.
            double t = r / Math.Tan(th / 2);
            t = Math.Min(t, Math.Min((prev - v).Len, (next - v).Len) / 2);
            double rr = t * Math.Tan(th / 2);
            V2 t1 = v + a * t, t2 = v + b * t;
            V2 c = v + (a + b).Norm * (rr / Math.Sin(th / 2));
            double a0 = Math.Atan2(t1.Y - c.Y, t1.X - c.X), a1 = Math.Atan2(t2.Y - c.Y, t2.X - c.X);
            double sweep = a1 - a0;
            while (sweep > Math.PI) sweep -= 2 * Math.PI;
            while (sweep < -Math.PI) sweep += 2 * Math.PI;
            for (int k = 0; k <= seg; k++)
            {
                double ang = a0 + sweep * k / seg;
                o.Add(new V2(c.X + rr * Math.Cos(ang), c.Y + rr * Math.Sin(ang)));
            }
        }
        return o;
    }

    static PathsD Paths(List<V2> p) => new PathsD { new PathD(p.Select(v => new PointD(v.X, v.Y))) };

    static List<V2> Largest(PathsD r)
    {
        var best = r.OrderByDescending(q => Math.Abs(Clipper.Area(q))).FirstOrDefault();
        if (best == null) return new List<V2>();
        var o = best.Select(q => new V2(q.x, q.y)).ToList();
        return Ccw(o);
    }
}
