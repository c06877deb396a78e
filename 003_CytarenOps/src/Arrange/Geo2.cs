using Clipper2Lib;

namespace Cytaren.Ops.Arrange;

/// <summary>Plane helpers between the designs' flat x,y loops and Clipper2's paths.</summary>
public static class Geo2
{
    /// <summary>Loops stored as x,y pairs to Clipper2 paths; null gives none.</summary>
    public static PathsD ToPaths(List<double[]>? loops)
    {
        var o = new PathsD();
        if (loops == null) return o;
        foreach (var l in loops)
        {
            var p = new PathD(l.Length / 2);
            for (int k = 0; k + 1 < l.Length; k += 2) p.Add(new PointD(l[k], l[k + 1]));
            o.Add(p);
        }
        return o;
    }

    /// <summary>Clipper2 paths to loops of x,y pairs, rounded to 4 decimals; paths under 3 points are dropped.</summary>
    public static List<double[]> FromPaths(PathsD paths)
    {
        var o = new List<double[]>();
        foreach (var p in paths)
        {
            if (p.Count < 3) continue;
            var l = new double[p.Count * 2];
            for (int k = 0; k < p.Count; k++) { l[2 * k] = Math.Round(p[k].x, 4); l[2 * k + 1] = Math.Round(p[k].y, 4); }
            o.Add(l);
        }
        return o;
    }

    /// <summary>A convex polygon cut to a box; empty when they don't meet.</summary>
    public static List<PointD> ClipToBox(List<PointD> poly, Box b)
    {
        if (poly.Count < 3 || b.IsEmpty) return new List<PointD>();
        var cut = Clipper.RectClip(new RectD(b.X0, b.Y0, b.X1, b.Y1), new PathsD { new PathD(poly) }, 4);
        return cut.SelectMany(p => p).ToList();
    }

    /// <summary>Convex hull, counter-clockwise (Andrew's monotone chain); fewer than three distinct points come back as they are.</summary>
    public static List<PointD> ConvexHull(List<PointD> pts)
    {
        var s = pts.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
        if (s.Count < 3) return s;
        static double Cross(PointD o, PointD a, PointD b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        var h = new PointD[2 * s.Count];
        int k = 0;
        for (int i = 0; i < s.Count; i++)
        {
            while (k >= 2 && Cross(h[k - 2], h[k - 1], s[i]) <= 0) k--;
            h[k++] = s[i];
        }
        for (int i = s.Count - 2, t = k + 1; i >= 0; i--)
        {
            while (k >= t && Cross(h[k - 2], h[k - 1], s[i]) <= 0) k--;
            h[k++] = s[i];
        }
        return h.Take(k - 1).ToList();
    }
}
