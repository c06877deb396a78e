using System.Globalization;
using Cytaren.Core;
using Clipper2Lib;

namespace Cytaren.Ops;

/// <summary>What the generator actually produced - so every report, the AI and the
/// human all describe the same frame instead of guessing.</summary>
public sealed class FrameInfo
{
    public string Shape;
    public double Cx, Cy, ModelRadius;        // the model bounds the frame is built around
    public double X0, Y0, X1, Y1, Z0, Z1;     // plate bounding box
    public double LoopX, LoopY, LoopHole;     // suspension loop, 0 when there is none
    public double Width => X1 - X0;
    public double Depth => Y1 - Y0;
}

/// <summary>
/// The frame that surrounds a text (or any flat design) - *for* it, and outside it.
/// The rule for every shape: the void is the text's own plan shape, pushed outward
/// by `gap`; the plate extends `wall` past that void; nothing of the text lives in
/// the frame.
/// </summary>
public static class SuspendFrame
{
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    public static readonly string[] Shapes = { "auto", "ring", "hexagon", "square", "contour" };

    /// <summary>
    /// The frame outline in XY around the built model. `shape` "auto" picks a ring
    /// around round text and a contour that hugs the letters otherwise. `gap` is the
    /// clear space around the text, `wall` the width of the plate past that space.
    /// </summary>
    public static PathsD Outline(IEnumerable<Mesh> model, string shape, double gap, double wall, bool foot, out FrameInfo info) =>
        Outline(model, shape, gap, wall, foot, 0, out info);

    /// <summary>`loopHole` &gt; 0 gives the plate a suspension eye: a printed half-loop on
    /// the frame's top edge with a clear hole through it.</summary>
    public static PathsD Outline(IEnumerable<Mesh> model, string shape, double gap, double wall, bool foot, double loopHole, out FrameInfo info)
    {
        var pts = new List<PointD>();
        foreach (var m in model)
            for (int i = 0; i < m.NV; i++) pts.Add(new PointD(m.V[3 * i], m.V[3 * i + 1]));
        if (pts.Count < 3) throw new InvalidOperationException("the model has no geometry to build a frame around");
        // The frame follows the convex hull of every vertex's XY position, so even the contour
        // void is convex and never follows the notches between letters.
        var hull = Hull(pts);
        // The circle is fitted to the hull's corners only, since interior points cannot widen it.
        EnclosingCircle(hull, out double cx, out double cy, out double r);

        shape = (shape ?? "auto").ToLowerInvariant();
        if (shape == "auto")
        {
            // Round text earns a ring; letters earn a contour that hugs their own
            // shape - the hull's area against the circle's says which is which.
            double hullArea = Math.Abs(Clipper.Area(hull));
            // Example: with r = 20 the circle's area is about 1257 mm², so a hull under about 628
            // mm², such as a long single line of text, gets a contour.
            shape = hullArea < Math.PI * r * r * 0.5 ? "contour" : "ring";
        }
        info = new FrameInfo { Shape = shape, Cx = cx, Cy = cy, ModelRadius = r };

        PathsD inner;
        PathsD outer;
        switch (shape)
        {
            case "hexagon":
            {
                double ri = r + gap;
                // Dividing by cos 30° turns the wanted flat-side distance into a corner radius: ri
                // = 20 puts the corners at about 23.09 mm, so the circle plus gap fits between the
                // flats.
                inner = new PathsD { Polygon(cx, cy, ri / Math.Cos(Math.PI / 6), 6, 0) };
                outer = new PathsD { Polygon(cx, cy, (ri + wall) / Math.Cos(Math.PI / 6), 6, 0) };
                // With the phase Polygon uses, this hexagon already stands on a flat bottom edge,
                // and the foot is dropped.
                foot = false;
                break;
            }
            case "square":
            {
                // Half-width of a square whose sides clear the enclosing circle by the gap.
                double hw = r + gap;
                inner = Rect(cx - hw, cy - hw, cx + hw, cy + hw);
                outer = Rect(cx - hw - wall, cy - hw - wall, cx + hw + wall, cy + hw + wall);
                foot = false;
                break;
            }
            case "contour":
            {
                // The hull itself walked outward by `gap`: the frame follows the
                // text's silhouette.
                inner = Clip.Offset(new PathsD { hull }, gap, true);
                outer = Clip.Offset(inner, wall, true);
                break;
            }
            // Any other name, after lower-casing, also builds this ring.
            default: // ring
            {
                // 180 sides put each flat about 0.015% inside the stated radius, about 0.008 mm at
                // 50 mm.
                inner = new PathsD { Polygon(cx, cy, r + gap, 180, 0) };
                outer = new PathsD { Polygon(cx, cy, r + gap + wall, 180, 0) };
                break;
            }
        }

        var plate = Clip.Difference(outer, inner);
        if (foot)
        {
            // A built foot under the tray: a rectangle half the frame's width on its
            // lowest edge - extra contact with the bed, the same material as the
            // plate so it prints as part of it.
            Box(outer, out double ox0, out double oy0, out double ox1, out double oy1);
            // Example: a frame 100 mm wide gets a centred foot 50 mm wide, rising wall + gap from
            // the lowest point, which is 20 mm with wall 5 and gap 15.
            double fw = (ox1 - ox0) / 2;
            double fcx = (ox0 + ox1) / 2;
            var foot_ = Rect(fcx - fw / 2, oy0, fcx + fw / 2, oy0 + wall + gap);
            // The foot rectangle reaches past the wall into the void, so the void is cut out again
            // after the union.
            plate = Clip.Difference(Clip.Union(plate, foot_), inner);
        }

        if (loopHole > 0)
        {
            // A suspension eye: the plate's area centroid says where its weight sits
            // (a foot hangs below the rings, so the words' centre is wrong);
            // the loop is a half-disc on the frame's top edge at that x, and its hole
            // is centred up and off the plate so the thread clears the words.
            double sumX = 0, sumA = 0;
            // Each path adds its area times its centroid x (the shoelace form, divided by 6). Hole
            // paths from Clipper wind the other way, so their negative areas take their share back
            // out.
            foreach (var poly in plate)
            {
                double area = Clipper.Area(poly);
                double mx = 0;
                for (int i = 0, n = poly.Count; i < n; i++)
                {
                    var p = poly[i]; var q = poly[(i + 1) % n];
                    mx += (p.x + q.x) * (p.x * q.y - q.x * p.y);
                }
                if (Math.Abs(area) > 1e-9) { sumX += mx / 6; sumA += area; }
            }
            // With no net area left, the enclosing circle's centre stands in.
            double cxlo = Math.Abs(sumA) > 1e-9 ? sumX / sumA : cx;
            double loopLow = TopAt(plate, cxlo);  // the plate's top edge under the loop
            // The hole's radius plus a rim of at least 3 mm, or half the wall when that is wider:
            // a 4 mm hole gives 5 mm with wall 5 and 7 mm with wall 10.
            double loopR = loopHole / 2 + Math.Max(3.0, 0.5 * wall);
            // The hole's lowest point sits 1.5 mm above the top edge: an edge at 60 and a 4 mm
            // hole put the centre at 63.5 and the hole's bottom at 61.5.
            double lcy = loopLow + loopHole / 2 + 1.5;
            // The rectangle squares off the disc's lower half and sinks up to 3 mm, never more
            // than the wall, into the plate so the loop joins it.
            var loop = Clip.Union(new PathsD { Polygon(cxlo, lcy, loopR, 72, 0) },
                                  Rect(cxlo - loopR, loopLow - Math.Min(wall, 3), cxlo + loopR, lcy));
            plate = Clip.Union(plate, loop);
            // The hole is cut after the union, which would otherwise fill it.
            plate = Clip.Difference(plate, new PathsD { Polygon(cxlo, lcy, loopHole / 2, 72, 0) });
            // Anything the loop rectangle pushed into the void is removed again.
            plate = Clip.Difference(plate, inner);
            info.LoopX = cxlo; info.LoopY = lcy; info.LoopHole = loopHole;
        }

        // The reported box includes the foot and the loop.
        Box(plate, out info.X0, out info.Y0, out info.X1, out info.Y1);
        return plate;
    }

    /// <summary>The plate's top edge (largest y) where the loop centre's vertical
    /// line enters it - where the half-disc loop's flat base belongs. Falls back to
    /// the plate's bounding-box top when the line misses the boundary.</summary>
    static double TopAt(PathsD region, double x)
    {
        double best = double.MinValue;
        foreach (var poly in region)
            for (int i = 0, n = poly.Count; i < n; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % n];
                // Both ends strictly on one side of the line means no crossing.
                if ((p.x - x) * (q.x - x) > 0) continue;          // edge doesn't cross x=const
                if (Math.Abs(q.x - p.x) < 1e-12 && Math.Abs(p.x - x) > 1e-9) continue;
                // A vertical edge lying on the line gives its higher end.
                double y = Math.Abs(q.x - p.x) < 1e-12 ? Math.Max(p.y, q.y)
                                                       : p.y + (q.y - p.y) * (x - p.x) / (q.x - p.x);
                best = Math.Max(best, y);
            }
        // Only the largest y is written into best here.
        if (best == double.MinValue) { Box(region, out _, out _, out _, out best); }
        return best;
    }

    /// <summary>Which tile of the repeated plate a point lands in and where within it
    /// (mm, origin of that tile), the same stride as the repeat panel but centred on
    /// the bed - the overhang check's whole job.</summary>
    public static void PlateLocal(double x, double y, double bedW, double bedD,
        out int col, out int row, out double lx, out double ly)
    {
        double pitchX = 1.2 * bedW;
        double pitchY = 1.2 * bedD;
        // Tiles repeat every 1.2 bed widths, each bed centred in its tile with 0.1 bed of margin
        // on each side. Example: bed 250 gives pitch 300, so x = 260 is column 0 with lx 260 and x
        // = 280 is column 1 with lx -20.
        col = (int)Math.Floor((x + (pitchX - bedW) / 2) / pitchX);
        // Rows count downward: row 0 covers y from -0.1 to 1.1 bed depths, and row 1 is the tile
        // below it.
        row = (int)Math.Floor((bedD + (pitchY - bedD) / 2 - y) / pitchY);
        lx = x - col * pitchX;
        // lx and ly are measured from that tile's bed corner and can be negative or past the bed
        // inside the margin.
        ly = y + row * pitchY;
    }

    /// <summary>How far (mm) a plate spanning (x0..x1, y0..y1) sticks out of
    /// its bed tile when repeated at this stride - the "sign hangs off the bed" test,
    /// worst case over the four sides. 0 = fits.</summary>
    public static double Overhang(double x0, double y0, double x1, double y1, double bedW, double bedD)
    {
        // The plate is placed in a tile by its centre alone, and each term below is how far one
        // side passes that tile's bed. Example: bed 250 with a plate 100 wide centred at lx 30
        // puts the left edge at -20, an overhang of 20.
        PlateLocal((x0 + x1) / 2, (y0 + y1) / 2, bedW, bedD, out _, out _, out var lx, out var ly);
        double hw = (x1 - x0) / 2, hd = (y1 - y0) / 2;
        return Math.Max(0, Math.Max(Math.Max(hw - lx, lx + hw - bedW), Math.Max(hd - ly, ly + hd - bedD)));
    }

    static PathD Polygon(double cx, double cy, double radius, int n, double phase)
    {
        var p = new PathD();
        // Starting half a step past straight down puts a flat edge at the bottom, and at the top
        // when n is even. Vertices run counter-clockwise.
        double a0 = -Math.PI / 2 + Math.PI / n + phase;
        for (int i = 0; i < n; i++)
        {
            double a = a0 + 2 * Math.PI * i / n;
            p.Add(new PointD(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a)));
        }
        return p;
    }

    static PathsD Rect(double x0, double y0, double x1, double y1) => new()
    {
        new PathD { new PointD(x0, y0), new PointD(x1, y0), new PointD(x1, y1), new PointD(x0, y1) },
    };

    /// <summary>
    /// Empty input leaves x0 and y0 at MaxValue and x1 and y1 at MinValue.
    /// </summary>
    static void Box(PathsD p, out double x0, out double y0, out double x1, out double y1)
    {
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        foreach (var path in p)
            foreach (var q in path) { x0 = Math.Min(x0, q.x); y0 = Math.Min(y0, q.y); x1 = Math.Max(x1, q.x); y1 = Math.Max(y1, q.y); }
    }

    /// <summary>Andrew monotone-chain convex hull (counter-clockwise).</summary>
    internal static PathD Hull(List<PointD> pts)
    {
        // Duplicates go first, and fewer than three distinct points come back unhulled.
        var p = pts.Distinct().OrderBy(v => v.x).ThenBy(v => v.y).ToList();
        if (p.Count < 3) return new PathD(p);
        var h = new List<PointD>();
        static double Cross(PointD o, PointD a, PointD b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        // This is the lower chain. Using <= 0 also drops collinear points, so only true corners
        // remain.
        foreach (var v in p)
        {
            while (h.Count >= 2 && Cross(h[^2], h[^1], v) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(v);
        }
        // This keeps the upper pass from popping points of the lower chain.
        int lower = h.Count + 1;
        for (int i = p.Count - 2; i >= 0; i--)
        {
            var v = p[i];
            while (h.Count >= lower && Cross(h[^2], h[^1], v) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(v);
        }
        // The last point added is the first point again.
        h.RemoveAt(h.Count - 1);
        return new PathD(h);
    }

    /// <summary>Welzl's algorithm (deterministic, fixed shuffle) - the smallest circle
    /// around the points.</summary>
    internal static void EnclosingCircle(PathD pts, out double cx, out double cy, out double r)
    {
        // A single point yields radius 0.
        var a = pts.ToList();
        // Fisher-Yates with a fixed seed: the circle must not change between a dry run
        // and the export it is reporting on.
        var rnd = new Random(12345);
        for (int i = a.Count - 1; i > 0; i--)
        {
            int j = rnd.Next(i + 1);
            (a[i], a[j]) = (a[j], a[i]);
        }
        cx = a[0].x; cy = a[0].y; r = 0;
        for (int i = 1; i < a.Count; i++)
        {
            // The 1e-9 slack stops points lying on the circle, up to rounding, from restarting the
            // search.
            if (Dist(a[i], cx, cy) <= r + 1e-9) continue;
            cx = a[i].x; cy = a[i].y; r = 0;
            for (int j = 0; j < i; j++)
            {
                if (Dist(a[j], cx, cy) <= r + 1e-9) continue;
                cx = (a[i].x + a[j].x) / 2; cy = (a[i].y + a[j].y) / 2; r = Dist(a[i], cx, cy);
                for (int k = 0; k < j; k++)
                {
                    if (Dist(a[k], cx, cy) <= r + 1e-9) continue;
                    Circum(a[i], a[j], a[k], out cx, out cy, out r);
                }
            }
        }
    }

    static double Dist(PointD a, double x, double y) => Math.Sqrt((a.x - x) * (a.x - x) + (a.y - y) * (a.y - y));

    static void Circum(PointD a, PointD b, PointD c, out double cx, out double cy, out double r)
    {
        // d is zero exactly when the three points are collinear.
        double d = 2 * (a.x * (b.y - c.y) + b.x * (c.y - a.y) + c.x * (a.y - b.y));
        if (Math.Abs(d) < 1e-12)
        {
            // Collinear: the smallest circle spans the two farthest points.
            var (p, q) = new[] { (a, b), (b, c), (a, c) }.OrderByDescending(t => Dist(t.Item1, t.Item2.x, t.Item2.y)).First();
            cx = (p.x + q.x) / 2; cy = (p.y + q.y) / 2; r = Dist(p, cx, cy);
            return;
        }
        double a2 = a.x * a.x + a.y * a.y, b2 = b.x * b.x + b.y * b.y, c2 = c.x * c.x + c.y * c.y;
        cx = (a2 * (b.y - c.y) + b2 * (c.y - a.y) + c2 * (a.y - b.y)) / d;
        cy = (a2 * (c.x - b.x) + b2 * (a.x - c.x) + c2 * (b.x - a.x)) / d;
        r = Dist(a, cx, cy);
    }
}
