/*
 * Rasterizes a rotated outline into per-row cell spans. Each polygon of three or more points is
 * rotated by ang and scaled into cell units, and every cell whose centre lies inside by even-odd
 * crossing is filled. Rows are trimmed to the occupied box and stored relative to OX, and
 * SameShape checks the hash before comparing rows exactly.
 */
using Clipper2Lib;
namespace Cytaren.Ops.Arrange;

/// <summary>Footprint mask at 1/cell units.</summary>
public sealed class Mask {
    public int OX, OY, MW, MH;
    /// <summary>
    /// Each row holds pairs of start column and run length; Cells is the sum of all lengths.
    /// </summary>
    public int[][] Rows = null!; public long Cells; public ulong Hash;
    public static Mask FromOutline(PathsD outline, double ang, double cell) {
        double ca = Math.Cos(ang), sa = Math.Sin(ang), inv = 1.0 / cell;
        var poly = new List<PointD[]>();
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var o in outline) { if (o.Count < 3) continue;
            var r = new PointD[o.Count];
            for (int i = 0; i < o.Count; i++) { double x = (o[i].x*ca - o[i].y*sa)*inv, y = (o[i].x*sa + o[i].y*ca)*inv;
                r[i] = new PointD(x, y); if (y < lo) lo = y; if (y > hi) hi = y; }
            poly.Add(r); }
        var m = new Mask();
        if (poly.Count == 0) { m.Rows = Array.Empty<int[]>(); return m; }
        // Only rows whose centre y+0.5 lies within the vertical extent are kept, so lo 0.2 and hi
        // 2.7 give rows 0 to 2.
        int yLo = (int)Math.Ceiling(lo - 0.5), yHi = (int)Math.Floor(hi - 0.5);
        int h = Math.Max(0, yHi - yLo + 1);
        var xs = new List<double>[h]; for (int i = 0; i < h; i++) xs[i] = new List<double>(4);
        foreach (var pts in poly)
            for (int i = 0; i < pts.Length; i++) {
                var a = pts[i]; var b = pts[(i + 1) % pts.Length];
                if (a.y == b.y) continue;
                double ylo2 = Math.Min(a.y, b.y), yhi2 = Math.Max(a.y, b.y);
                // An edge covers row centres in [ylo, yhi), so a vertex shared by two edges is
                // counted once.
                int s = (int)Math.Ceiling(ylo2 - 0.5), e = (int)Math.Ceiling(yhi2 - 0.5) - 1;
                for (int py = Math.Max(s, yLo); py <= Math.Min(e, yHi); py++) {
                    double yc = py + 0.5; xs[py - yLo].Add(a.x + (yc - a.y) * (b.x - a.x) / (b.y - a.y)); }
            }
        int bxLo = int.MaxValue, bxHi = int.MinValue; var rows = new List<int>[h];
        for (int i = 0; i < h; i++) { var l = xs[i]; l.Sort(); var spans = new List<int>();
            // Sorted crossings pair up as inside intervals; 1.2 and 4.6 give cells 1 to 4, whose
            // centres lie between them.
            for (int k = 0; k + 1 < l.Count; k += 2) { int a = (int)Math.Ceiling(l[k] - 0.5), b2 = (int)Math.Floor(l[k+1] - 0.5);
                if (b2 < a) continue;
                // A run that touches or overlaps the previous one extends it rather than adding a
                // new pair.
                if (spans.Count >= 2 && spans[^2] + spans[^1] >= a) { // merge adjacent
                    int e = Math.Max(spans[^2] + spans[^1], b2 + 1); spans[^1] = e - spans[^2];
                } else { spans.Add(a); spans.Add(b2 - a + 1); }
                if (a < bxLo) bxLo = a; if (b2 > bxHi) bxHi = b2; }
            rows[i] = spans; }
        // Empty rows at top and bottom are dropped; if every row is empty the mask stays empty.
        int yb = 0, ye = h - 1; while (yb <= ye && rows[yb].Count == 0) yb++; while (ye >= yb && rows[ye].Count == 0) ye--;
        if (yb > ye) { m.Rows = Array.Empty<int[]>(); return m; }
        m.OY = yLo + yb; m.OX = bxLo; m.MW = bxHi - bxLo + 1; m.MH = ye - yb + 1;
        m.Rows = new int[m.MH][]; ulong hh = 1469598103934665603UL;
        for (int r = 0; r < m.MH; r++) { var l = rows[yb + r]; var a = new int[l.Count];
            for (int i = 0; i < l.Count; i += 2) { a[i] = l[i] - bxLo; a[i+1] = l[i+1]; m.Cells += l[i+1]; }
            m.Rows[r] = a; foreach (int v in a) { hh ^= (ulong)v; hh *= 1099511628211UL; } hh ^= 0xFF; hh *= 1099511628211UL; }
        // The origin is mixed into the hash, so masks with equal rows at different offsets
        // normally fail SameShape.
        hh ^= (ulong)m.OX * 31UL + (ulong)m.OY * 1000003UL; m.Hash = hh; return m; }
    public bool SameShape(Mask? o) { if (o is null || o.MW!=MW || o.MH!=MH || o.Hash!=Hash) return false;
        for (int r=0;r<MH;r++){ var a=Rows[r]; var b=o.Rows[r]; if(a.Length!=b.Length) return false; for(int i=0;i<a.Length;i++) if(a[i]!=b[i]) return false; } return true; }
}
