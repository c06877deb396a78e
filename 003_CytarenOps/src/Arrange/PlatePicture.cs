/*
 * Draws one plate of an ArrangeProject as a bitmap, painting in a fixed order so that later layers
 * cover earlier ones: the bed and a 50-unit grid, then the zones only one nozzle can reach,
 * keep-outs, the wipe tower, the parts, and a title strip below the bed. Save calls Draw and
 * writes the result as a PNG, while Draw returns a bitmap the caller must dispose. FlushSpec holds
 * per-nozzle purge tables and returns the purge length for one filament change. PurgeEstimate
 * holds purge totals and formats them as a one-line summary.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
namespace Cytaren.Ops.Arrange;
/// <summary>
/// Render a plate on a dark bed with scale, and each nozzle's sub-area tinted so the split is visible
/// at a glance. The scale stops assuming the shopper knows the printer is big, and the tint stops
/// assuming they can see the boundary.
/// </summary>
public static class PlatePicture
{
    public static void Save(ArrangeProject p, int plateId, string path, int width = 1100)
    {
        // Draw hands over a fresh bitmap, so it is disposed here once it has been written.
        using var bmp = Draw(p, plateId, width);
        using var fs = File.Create(path);
        bmp.Save(fs, ImageFormat.Png);
    }

    public static Color Parse(string hex)
    {
        // Input longer than seven characters is cut to its first seven, so an eight-digit
        // #RRGGBBAA value loses its alpha. Any string that fails to parse gives Gray instead of
        // throwing.
        try { return ColorTranslator.FromHtml(hex.Length > 7 ? hex[..7] : hex); } catch { return Color.Gray; }
    }

    public static Bitmap Draw(ArrangeProject p, int plateId, int width = 1100)
    {
        var pr = p.Printer;
        var bed = pr.Bed;
        double pad = 30;
        // Pixels per bed unit. For example, width 1100 and a bed 256 wide give 1040 / 256 =
        // 4.0625.
        double sc = (width - 2 * pad) / bed.W;
        // Adds padding on both sides plus a 26-pixel strip for the title. A bed 256 high at the
        // scale above gives 1040 + 60 + 26 = 1126.
        int height = (int)Math.Ceiling(bed.H * sc + 2 * pad + 26);
        var bmp = new Bitmap(width, height);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(0xF4, 0xF5, 0xF7));

        // Maps bed coordinates to pixels and flips Y, so the bed's Y1 edge lands at the top of the
        // image.
        PointF P(double x, double y) => new((float)(pad + (x - bed.X0) * sc), (float)(pad + (bed.Y1 - y) * sc));
        RectangleF R(Box bx)
        {
            // Because Y is flipped, (X0, Y1) is the top-left corner and (X1, Y0) the bottom-right,
            // which keeps width and height positive.
            var a = P(bx.X0, bx.Y1); var b = P(bx.X1, bx.Y0);
            return new RectangleF(a.X, a.Y, b.X - a.X, b.Y - a.Y);
        }

        using (var bedB = new SolidBrush(Color.FromArgb(0x34, 0x38, 0x40))) g.FillRectangle(bedB, R(bed));
        using (var grid = new Pen(Color.FromArgb(0x46, 0x4B, 0x54), 1))
        {
            // Grid lines start at the first multiple of 50 at or after the bed edge. An X0 of -12
            // starts them at 0.
            for (double x = Math.Ceiling(bed.X0 / 50) * 50; x <= bed.X1; x += 50) g.DrawLine(grid, P(x, bed.Y0), P(x, bed.Y1));
            for (double y = Math.Ceiling(bed.Y0 / 50) * 50; y <= bed.Y1; y += 50) g.DrawLine(grid, P(bed.X0, y), P(bed.X1, y));
        }

        // The split, drawn as bands before dropping. Exclusive bands only; the overlap stays the bed.
        if (pr.MultiNozzle)
        {
            var shared = pr.Shared;
            foreach (var n in pr.Nozzles)
            {
                // The two full-height strips to the left and right of the shared region.
                foreach (var band in new[] { new Box(bed.X0, bed.Y0, shared.X0, bed.Y1), new Box(shared.X1, bed.Y0, bed.X1, bed.Y1) })
                {
                    var only = band.Intersect(n.Reach);
                    // Slivers from a near-miss intersection are not drawn.
                    if (only.W <= 0.01 || only.H <= 0.01) continue;
                    // If any other nozzle reaches into the strip, it is not exclusive, so it stays
                    // untinted.
                    if (pr.Nozzles.Any(o => o != n && o.Reach.Overlaps(only))) continue;
                    using (var tint = new HatchBrush(HatchStyle.Percent20, Color.FromArgb(90, 0x78, 0xBE, 0xFF), Color.FromArgb(40, 0x78, 0xBE, 0xFF)))
                        g.FillRectangle(tint, R(only));
                    using var small = new Font("Segoe UI", 8f);
                    using var white = new SolidBrush(Color.FromArgb(200, 0xD2, 0xE6, 0xFF));
                    var rr = R(only);
                    var st = g.Save();
                    g.TranslateTransform(rr.X + rr.Width / 2, rr.Y + rr.Height / 2);
                    // After rotating, the text height runs across the strip. The label is drawn
                    // only if it fits the strip's pixel width.
                    g.RotateTransform(-90);
                    var txt = n.Name + " only";
                    var sz = g.MeasureString(txt, small);
                    if (sz.Height < rr.Width) g.DrawString(txt, small, white, -sz.Width / 2, -sz.Height / 2);
                    g.Restore(st);
                }
            }
        }

        foreach (var ko in pr.KeepOuts)
        {
            using var hb = new HatchBrush(HatchStyle.DiagonalCross, Color.FromArgb(0xA0, 0xE6, 0x5A, 0x50), Color.FromArgb(60, 0xE6, 0x5A, 0x50));
            g.FillRectangle(hb, R(ko.Area));
        }

        var pl = p.PlateById(plateId);
        // Only placed items on this plate count toward the title, the tower and the drawing.
        var onPlate = p.Items.Where(i => i.Plate == plateId && i.Placed).ToList();

        // The tower, before the parts, in case a part brushed against it and you want to see that.
        if (pl != null && !double.IsNaN(pl.TowerX))
        {
            // The number of distinct filaments across every item on the plate decides whether a
            // tower is needed and how big it is.
            int ft = onPlate.SelectMany(i => i.Filaments).Distinct().Count();
            if (TowerEstimate.Needed(p.Tower, ft))
            {
                // The tallest part sets the tower height, or 0 when the plate is empty.
                double h = onPlate.Count == 0 ? 0 : onPlate.Max(i => i.Design.Height);
                var sz = TowerEstimate.Size(p.Tower, p.Filaments, pr.Nozzles.Count, ft, h);
                double brim = TowerEstimate.Brim(p.Tower, h);
                var outer = new Box(pl.TowerX, pl.TowerY, pl.TowerX + sz[0], pl.TowerY + sz[1]);
                // The brim is drawn first as a larger translucent rectangle, so the solid tower
                // body sits on top of it.
                using (var b2 = new SolidBrush(Color.FromArgb(120, 200, 200, 200))) g.FillRectangle(b2, R(outer.Inflate(brim)));
                using (var b = new SolidBrush(Color.FromArgb(0xE1, 0xE1, 0xE6))) g.FillRectangle(b, R(outer));
                using var small = new Font("Segoe UI", 8f);
                g.DrawString("tower", small, Brushes.DimGray, R(outer).X + 3, R(outer).Y + 2);
            }
        }

        foreach (var it in onPlate)
        {
            var d = it.Design;
            // Outlines are rotated by the item's angle in radians, then shifted to its position.
            double c = Math.Cos(it.Angle), s = Math.Sin(it.Angle);
            PointF[] Q(double[] a)
            {
                // Points are stored as flat x,y pairs, so an odd trailing value is ignored.
                var o = new PointF[a.Length / 2];
                for (int k = 0; k < o.Length; k++)
                {
                    double x = a[2 * k], y = a[2 * k + 1];
                    o[k] = P(x * c - y * s + it.X, x * s + y * c + it.Y);
                }
                return o;
            }
            using (var outerP = new GraphicsPath())
            {
                // At least six numbers, meaning three points, are needed for a polygon.
                foreach (var l in d.Outline) if (l.Length >= 6) outerP.AddPolygon(Q(l));
                using var body = new SolidBrush(Color.FromArgb(235, 0x5A, 0x60, 0x6A));
                g.FillPath(body, outerP);
            }
            // The design's first filament, or filament 1 when it lists none, is painted first so
            // the other colours land over it.
            foreach (var band in d.ByFilament.OrderBy(k => k.Key == (d.Filaments.Length > 0 ? d.Filaments[0] : 1) ? 0 : 1))
            {
                var f = p.FilamentById(band.Key);
                var col = f != null ? Parse(f.Color) : Color.Gray;
                using var path = new GraphicsPath();
                foreach (var l in band.Value) if (l.Length >= 6) path.AddPolygon(Q(l));
                using var b = new SolidBrush(Color.FromArgb(240, col));
                g.FillPath(b, path);
            }
            using (var op = new GraphicsPath())
            {
                // The outline is stroked last, so it stays visible over every colour fill.
                foreach (var l in d.Outline) if (l.Length >= 6) op.AddPolygon(Q(l));
                using var pen = new Pen(Color.FromArgb(200, 255, 255, 255), 1.2f);
                g.DrawPath(pen, op);
            }
        }

        using (var font = new Font("Segoe UI", 10f, FontStyle.Bold))
        using (var brush = new SolidBrush(Color.FromArgb(0x28, 0x2C, 0x34)))
        {
            // When the plate has a manual nozzle map on a multi-nozzle printer, the title appends
            // it as position = nozzle name, with "?" for an unknown id.
            string title = string.Format(CultureInfo.InvariantCulture, "Plate {0} - {1} objects{2}", plateId, onPlate.Count,
                           (pl != null && pl.ManualMap && pl.Maps.Length > 0 && pr.MultiNozzle
                               ? "  -  nozzles: " + string.Join("  ", pl.Maps.Select((n, i) => (i + 1) + "=" + (pr.NozzleById(n)?.Name ?? "?")))
                               : ""));
            // Placed in the strip just below the bed.
            g.DrawString(title, font, brush, (float)pad, (float)pad + (float)(bed.H * sc) + 6);
        }
        return bmp;
    }
}

/// <summary>
/// The purge, made into a number the shopper is asked about before they pay, instead of the slicer's
/// sentence, which comes after.
/// </summary>
public sealed class FlushSpec
{
    /// <summary>matrix[nozzle] is n-by-n in the order of the filaments installed on that nozzle.</summary>
    public List<double[,]> Matrix = new();
    /// <summary>Indexed by nozzle.</summary>
    public double[] Multiplier = new double[0];
    /// <summary>Indexed by nozzle.</summary>
    public int[] MaxHotends = new int[0];
    public int[] Installed = new int[0];
    /// <summary>Indexed by nozzle.</summary>
    public double[] PrimeAfterSwap = new double[0];
    public double[] Density = new double[0];
    public double LayerHeight = 0.2;
    public double FirstLayer = 0.2;
    public double LoadSeconds = 15, UnloadSeconds = 15;

    /// <summary>mm of <paramref name="to"/> needed to clear <paramref name="from"/> on that nozzle, scaled by THAT nozzle's multiplier.</summary>
    public double Flush(int nozzleIndex, int from, int to)
    {
        // Filament ids are 1-based. No purge is needed when the filament does not change or when
        // nothing was loaded before.
        if (from == to || from <= 0) return 0;
        // A nozzle with no multiplier entry uses 1.0.
        double m = nozzleIndex < Multiplier.Length ? Multiplier[nozzleIndex] : 1.0;
        if (nozzleIndex < Matrix.Count)
        {
            var x = Matrix[nozzleIndex];
            // Ids shift to 0-based indexes, so going from 2 to 3 reads x[1, 2] times the
            // multiplier.
            if (from - 1 < x.GetLength(0) && to - 1 < x.GetLength(1)) return x[from - 1, to - 1] * m;
        }
        // With no table or no entry for this pair, a fixed 300 is used, still scaled by the
        // multiplier.
        return 300 * m;
    }
}

public sealed class PurgeEstimate
{
    public double Mm3, Grams;
    public int Flushes, Swaps, NozzleSwitches;
    public int[] ColorsPerNozzle = new int[0];
    public double Minutes;

    /// <summary>
    /// For example, Grams 12.34, Flushes 1 and Swaps 2 give "~12.3 g purge, 1 flush, 2 hotend
    /// swaps". The swap part is left out when Swaps is 0.
    /// </summary>
    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "~{0:0.#} g purge, {1} flush{2}{3}", Grams, Flushes, Flushes == 1 ? "" : "es",
            Swaps > 0 ? $", {Swaps} hotend swap{(Swaps == 1 ? "" : "s")}" : "");
}
