using Clipper2Lib;

namespace Cytaren.Ops.Arrange;

/// <summary>
/// A bit raster over the plane: cell (x, y) covers X0 + x·Step .. X0 + (x+1)·Step, and likewise in y.
/// A cell is set when its centre lies inside what was drawn.
/// </summary>
public sealed class FineGrid
{
    public readonly double X0, Y0, Step;
    public readonly int W, H;
    /// <summary>Row by row, <see cref="Stride"/> words a row, bit x%64 of word x/64.</summary>
    public readonly ulong[] Bits;
    public readonly int Stride;

    public FineGrid(double x0, double y0, double step, int w, int h)
    {
        X0 = x0; Y0 = y0; Step = step; W = Math.Max(0, w); H = Math.Max(0, h);
        Stride = (W + 63) / 64;
        Bits = new ulong[Stride * H];
    }

    public bool this[int x, int y] => x >= 0 && y >= 0 && x < W && y < H && (Bits[y * Stride + (x >> 6)] & (1UL << (x & 63))) != 0;

    void SetRun(int y, int x0, int x1)
    {
        x0 = Math.Max(0, x0); x1 = Math.Min(W - 1, x1);
        for (int x = x0; x <= x1; x++) Bits[y * Stride + (x >> 6)] |= 1UL << (x & 63);
    }

    /// <summary>Sets the cells whose centres the triangle covers, edges included.</summary>
    public void FillTriangle(double ax, double ay, double bx, double by, double cx, double cy)
    {
        // Cell units, so a centre sits at k + 0.5.
        ax = (ax - X0) / Step; bx = (bx - X0) / Step; cx = (cx - X0) / Step;
        ay = (ay - Y0) / Step; by = (by - Y0) / Step; cy = (cy - Y0) / Step;
        int r0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ay, Math.Min(by, cy)) - 0.5));
        int r1 = Math.Min(H - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy)) - 0.5));
        var e = new[] { (ax, ay, bx, by), (bx, by, cx, cy), (cx, cy, ax, ay) };
        for (int r = r0; r <= r1; r++)
        {
            double yc = r + 0.5, lo = double.MaxValue, hi = double.MinValue;
            foreach (var (x1, y1, x2, y2) in e)
            {
                if (yc < Math.Min(y1, y2) || yc > Math.Max(y1, y2)) continue;
                if (y1 == y2) { lo = Math.Min(lo, Math.Min(x1, x2)); hi = Math.Max(hi, Math.Max(x1, x2)); continue; }
                double x = x1 + (yc - y1) * (x2 - x1) / (y2 - y1);
                lo = Math.Min(lo, x); hi = Math.Max(hi, x);
            }
            if (lo > hi) continue;
            SetRun(r, (int)Math.Ceiling(lo - 0.5), (int)Math.Floor(hi - 0.5));
        }
    }

    /// <summary>Adds the cells of a grid of the same shape.</summary>
    public void Or(FineGrid o)
    {
        for (int i = 0; i < Bits.Length && i < o.Bits.Length; i++) Bits[i] |= o.Bits[i];
    }

    /// <summary>The runs of set cells in a row, first and last cell inclusive.</summary>
    public IEnumerable<(int, int)> Runs(int y)
    {
        int x = 0;
        while (x < W)
        {
            while (x < W && !this[x, y]) x++;
            if (x >= W) yield break;
            int s = x;
            while (x < W && this[x, y]) x++;
            yield return (s, x - 1);
        }
    }

    /// <summary>The convex hull of the set cells' corners; empty when none is set.</summary>
    public List<PointD> Hull()
    {
        var pts = new List<PointD>();
        for (int y = 0; y < H; y++)
        {
            int first = -1, last = -1;
            foreach (var (a, b) in Runs(y)) { if (first < 0) first = a; last = b; }
            if (first < 0) continue;
            double y0 = Y0 + y * Step, y1 = y0 + Step, x0 = X0 + first * Step, x1 = X0 + (last + 1) * Step;
            pts.Add(new PointD(x0, y0)); pts.Add(new PointD(x0, y1)); pts.Add(new PointD(x1, y0)); pts.Add(new PointD(x1, y1));
        }
        return pts.Count == 0 ? pts : Geo2.ConvexHull(pts);
    }

    /// <summary>The outline of the set cells: outer loops and holes, along the cell edges.</summary>
    public PathsD Outline()
    {
        var rects = new PathsD();
        // Runs that repeat row after row are joined into one tall rectangle first.
        var open = new Dictionary<(int, int), int>();
        for (int y = 0; y <= H; y++)
        {
            var now = y < H ? Runs(y).ToHashSet() : new HashSet<(int, int)>();
            foreach (var kv in open.ToList())
                if (!now.Contains(kv.Key)) { rects.Add(Rect(kv.Key.Item1, kv.Value, kv.Key.Item2 + 1, y)); open.Remove(kv.Key); }
            foreach (var r in now) if (!open.ContainsKey(r)) open[r] = y;
        }
        return rects.Count == 0 ? rects : Clipper.Union(rects, new PathsD(), FillRule.NonZero, 6);
    }

    PathD Rect(int x0, int y0, int x1, int y1)
    {
        double a = X0 + x0 * Step, b = Y0 + y0 * Step, c = X0 + x1 * Step, d = Y0 + y1 * Step;
        return new PathD { new PointD(a, b), new PointD(c, b), new PointD(c, d), new PointD(a, d) };
    }
}
