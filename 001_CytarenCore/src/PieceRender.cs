/*
 * Draws pieces to PNG files in two ways. Flat fills each part's outlines in a fixed order with
 * offset translucent shadows, framed by bounds taken from the outer outlines. Shaded projects mesh
 * vertices onto a camera basis built from azimuth and elevation and fits them to a supersampled
 * buffer. Raster then draws each triangle with one flat shade and a depth test, and each ss by ss
 * block is averaged into an output pixel. ViewNormal, Cross and Norm supply the vector maths, and
 * Hex turns the parts' colour strings into colours for Flat.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Cytaren.Core;

/// <summary>
/// Renders fitted pieces: flat outlines with drop shadows, or z-buffered and shaded
/// surfaces rasterised triangle by triangle.
/// </summary>
public static class PieceRender
{
    /// <summary>
    /// Shaded draws M and shades its faces from the base colour C. M is dereferenced, so it must be
    /// set before use.
    /// </summary>
    public sealed class Piece { public Mesh M = null!; public Color C; }

    /// <summary>
    /// Expects six hex digits after any leading '#', two each for red, green and blue. For example
    /// "#1A2B3C" gives 26, 43, 60 with the given alpha. Fewer than six digits make Substring throw,
    /// and characters past the sixth are ignored.
    /// </summary>
    public static Color Hex(string h, int alpha = 255)
    {
        h = h.TrimStart('#');
        return Color.FromArgb(alpha, Convert.ToInt32(h.Substring(0, 2), 16),
            Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));
    }

    // ------------------------------------------------------------------ 2D flat view
    // For the 2D variant of a sculpture: draw each piece's outline as a filled path,
    // nothing else. No z-buffer, no shading.
    static GraphicsPath PathOf(Region r, Func<V2, PointF> m)
    {
        // The outer polygon and the holes go into one path. Under the path's default alternate
        // fill mode, the hole polygons come out unfilled.
        var gp = new GraphicsPath();
        gp.AddPolygon(r.Outer.Select(m).ToArray());
        foreach (var h in r.Holes) gp.AddPolygon(h.Select(m).ToArray());
        return gp;
    }

    public static void Flat(List<Part> parts, string file, int px = 900, Color? bg = null)
    {
        // Bounds come from the outlines themselves. Drawn with the y axis flipped
        // so it reads as the printed page.
        double x0 = double.MaxValue, y0 = double.MaxValue,
               x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in parts)
            foreach (var r in p.Solids)
            {
                // Only outer outlines are measured, so holes never widen the bounds.
                Poly.Bounds(r.Outer, out double px2, out double py2, out double qx, out double qy);
                x0 = Math.Min(x0, px2); y0 = Math.Min(y0, py2);
                x1 = Math.Max(x1, qx);  y1 = Math.Max(y1, qy);
            }

        double w = x1 - x0, h = y1 - y0;
        double pad = 0.06 * Math.Max(w, h);
        // The image height is fixed at px, and the scale makes the padded height fill it; the
        // width follows. For a 100 by 50 drawing, pad is 6 and s is 900/62, about 14.5, so W is
        // round(112 × 14.5), about 1626.
        double s = px / (h + 2 * pad);
        int W = (int)Math.Round((w + 2 * pad) * s);
        int H = px;
        // Maps a point to pixels by shifting by the minimum corner and the padding. It subtracts y
        // from the top, so larger y is drawn higher.
        PointF tr(V2 v) => new((float)((v.X - x0 + pad) * s), (float)((y1 - v.Y + pad) * s));

        using var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(bg ?? Color.FromArgb(0, 0, 0, 0));

        // Plates first, each with its drop shadow under it; later layers paint over.
        float off = (float)(0.55 * s);
        // Parts with Z0 of zero count as plates. Only the first solid gets a shadow; further
        // solids are filled in the same colour without one.
        foreach (var p in parts.Where(p => p.Z0 == 0))
            using (var gp = PathOf(p.Solids[0], tr))
            using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
            {
                g.TranslateTransform(off * 0.7f, off * 0.7f);
                g.FillPath(shadow, gp);
                g.ResetTransform();
                using var fill = new SolidBrush(Hex(p.Color));
                g.FillPath(fill, gp);
                foreach (var extra in p.Solids.Skip(1))
                    using (var gp2 = PathOf(extra, tr)) g.FillPath(fill, gp2);
            }

        // Then fins' shadows, then fins.
        foreach (var p in parts.Where(p => p.Z0 > 0))
            foreach (var sol in p.Solids)
                using (var gp = PathOf(sol, tr))
                using (var shadow = new SolidBrush(Color.FromArgb(105, 0, 0, 0)))
                {
                    // Every fin shadow is drawn before any fin is filled, so no shadow lands on
                    // top of another fin.
                    g.TranslateTransform(off, off);
                    g.FillPath(shadow, gp);
                    g.ResetTransform();
                }
        foreach (var p in parts.Where(p => p.Z0 > 0))
            foreach (var sol in p.Solids)
                using (var gp = PathOf(sol, tr))
                using (var fill = new SolidBrush(Hex(p.Color)))
                    g.FillPath(fill, gp);

        bmp.Save(file, ImageFormat.Png);
    }

    // ------------------------------------------------------------------ render
    public static void Shaded(List<Piece> pieces, string file,
        int W, int H, double azDeg, double elDeg, Color bg, int ss = 3)
    {
        // View basis: right, up, view direction.
        double az = azDeg * Math.PI / 180, el = elDeg * Math.PI / 180;
        // For azimuth about z and elevation above the xy plane: at az 0, el 0, d is (0, 1, 0), and
        // positive elevation tilts it downward.
        double[] d = { -Math.Sin(az) * Math.Cos(el), Math.Cos(az) * Math.Cos(el), -Math.Sin(el) };
        // Near straight up or down the view is almost parallel to z, so the y axis becomes the up
        // reference. This keeps the cross product from vanishing.
        double[] up0 = Math.Abs(elDeg) > 85 ? new[] { 0.0, 1, 0 } : new[] { 0.0, 0, 1 };
        double[] r = Norm(Cross(d, up0));
        double[] u = Cross(r, d);

        // Everything is drawn at ss times the output size and averaged down later. The depth
        // buffer starts at the maximum so that any face depth wins.
        int WW = W * ss, HH = H * ss;
        double[] zb = new double[WW * HH];
        int[] col = new int[WW * HH];
        for (int i = 0; i < zb.Length; i++) { zb[i] = double.MaxValue; col[i] = bg.ToArgb(); }

        // Project all vertices and find the fit.
        double X0 = double.MaxValue, X1 = double.MinValue, Y0 = double.MaxValue, Y1 = double.MinValue;
        var prepared = new List<(double[][] p, int[] t, Color c)>();
        foreach (var pc in pieces)
        {
            var m = pc.M;
            int n = m.NV;
            var p2 = new double[n][];
            for (int i = 0; i < n; i++)
            {
                double x = m.V[i * 3], y = m.V[i * 3 + 1], z = m.V[i * 3 + 2];
                // Screen coordinates are dot products with the right and up vectors. Depth is the
                // dot product with the view direction, so a larger sz is farther away.
                double sx = x * r[0] + y * r[1] + z * r[2];
                double sy = x * u[0] + y * u[1] + z * u[2];
                double sz = x * d[0] + y * d[1] + z * d[2];
                p2[i] = new[] { sx, sy, sz };
                X0 = Math.Min(X0, sx); X1 = Math.Max(X1, sx);
                Y0 = Math.Min(Y0, sy); Y1 = Math.Max(Y1, sy);
            }
            prepared.Add((p2, m.T.ToArray(), pc.C));
        }

        double pad = 0.06 * Math.Max(X1 - X0, Y1 - Y0);
        // The smaller of the two scales fits the padded extent in both directions, and ox, oy
        // centre the extents. oy adds because Raster turns screen y downward.
        double k = Math.Min(WW / (X1 - X0 + 2 * pad), HH / (Y1 - Y0 + 2 * pad));
        double ox = WW / 2.0 - (X0 + X1) / 2 * k;
        double oy = HH / 2.0 + (Y0 + Y1) / 2 * k;

        // Two lights.
        double[] L1 = Norm(new[] { -0.45, 0.35, 0.82 });
        double[] L2 = Norm(new[] { 0.6, -0.5, 0.35 });

        foreach (var (p, t, pc0) in prepared)
        {
            for (int i = 0; i < t.Length; i += 3)
            {
                var a = p[t[i]]; var b = p[t[i + 1]]; var c = p[t[i + 2]];
                // Face normal in view space.
                var n = ViewNormal(p, t, i);
                // Ambient 0.30 plus two clamped diffuse terms. A face fully facing both lights
                // reaches 1.14, which Clamp caps at 255 per channel; a face facing neither keeps
                // 0.30.
                double shade = .30
                    + .62 * Math.Max(0, n[0] * L1[0] + n[1] * L1[1] + n[2] * L1[2])
                    + .22 * Math.Max(0, n[0] * L2[0] + n[1] * L2[1] + n[2] * L2[2]);
                int R = Clamp(pc0.R * shade), G = Clamp(pc0.G * shade), B = Clamp(pc0.B * shade);
                // One flat shade per face.
                int rgb = Color.FromArgb(255, R, G, B).ToArgb();
                // No faces are culled here; depth testing in Raster alone decides what shows.
                Raster(zb, col, WW, HH, a, b, c, k, ox, oy, rgb);
            }
        }

        // Downsample by plain averaging - a few levels of grey is the anti-aliasing.
        using var outBmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        var px = new int[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                long R = 0, G = 0, B = 0, A = 0;
                for (int sy = 0; sy < ss; sy++)
                    for (int sx = 0; sx < ss; sx++)
                    {
                        int v = col[(y * ss + sy) * WW + x * ss + sx];
                        // Alpha is averaged with the colour channels, so background samples mix
                        // into edges. With ss 3, each output pixel is the mean of nine samples.
                        A += v >> 24 & 255; R += v >> 16 & 255; G += v >> 8 & 255; B += v & 255;
                    }
                int n = ss * ss;
                px[y * W + x] = (int)(A / n << 24 | R / n << 16 | (G / n) << 8 | (B / n));
            }
        var bd = outBmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(px, 0, bd.Scan0, px.Length);
        outBmp.UnlockBits(bd);
        outBmp.Save(file, ImageFormat.Png);
    }

    // Normal of a projected triangle. z is along the view direction, away from camera.
    static double[] ViewNormal(double[][] v, int[] t, int i)
    {
        // The normal is the cross product of the two edges from the first vertex, so its sign
        // follows the triangle's winding. Norm leaves a zero-length result as zero, and that face
        // gets ambient only.
        var a = v[t[i]]; var b = v[t[i + 1]]; var c = v[t[i + 2]];
        double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
        double vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
        return Norm(new[] { uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx });
    }

    /// <summary>
    /// Limits to 0 to 255, then truncates toward zero.
    /// </summary>
    static int Clamp(double v) => (int)Math.Max(0, Math.Min(255, v));

    // Rasterise one projected triangle into the z-buffer. Edge functions, bounding box
    // clipped, depth interpolated across the face.
    static void Raster(double[] z, int[] col, int W, int H,
        double[] a, double[] b, double[] c, double k, double ox, double oy, int rgb)
    {
        // Vertices move to buffer pixels with y flipped, while depth stays in view units.
        double sa = a[0] * k + ox, ta = oy - a[1] * k, za = a[2];
        double sb = b[0] * k + ox, tb = oy - b[1] * k, zb = b[2];
        double sc = c[0] * k + ox, tc = oy - c[1] * k, zc = c[2];

        int x0 = (int)Math.Floor(Math.Min(sa, Math.Min(sb, sc)));
        int x1 = (int)Math.Ceiling(Math.Max(sa, Math.Max(sb, sc)));
        int y0 = (int)Math.Floor(Math.Min(ta, Math.Min(tb, tc)));
        int y1 = (int)Math.Ceiling(Math.Max(ta, Math.Max(tb, tc)));
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
        // For an off-screen triangle, clipping can leave x0 above x1 or y0 above y1, and then the
        // loops do nothing.
        x1 = Math.Min(W - 1, x1); y1 = Math.Min(H - 1, y1);

        // This is twice the signed screen area. Dividing the edge functions by it normalises the
        // weights for either winding, and a near-zero area is skipped rather than divided by.
        double area = (tb - tc) * (sa - sc) + (sc - sb) * (ta - tc);
        if (Math.Abs(area) < 1e-12) return;

        for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                // Samples sit at pixel centres. A pixel is covered only when all three weights are
                // non-negative, and the nearer depth wins.
                double fx = px + .5, fy = py + .5;
                double w0 = ((tb - tc) * (fx - sc) + (sc - sb) * (fy - tc)) / area;
                double w1 = ((tc - ta) * (fx - sc) + (sa - sc) * (fy - tc)) / area;
                double w2 = 1 - w0 - w1;
                if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                double depth = w0 * za + w1 * zb + w2 * zc;
                int i = py * W + px;
                if (depth < z[i]) { z[i] = depth; col[i] = rgb; }
            }
    }

    static double[] Cross(double[] a, double[] b) => new[]
        { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    static double[] Norm(double[] a)
    {
        double l = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
        // Vectors shorter than 1e-12 are returned as given rather than divided.
        return l < 1e-12 ? a : new[] { a[0] / l, a[1] / l, a[2] / l };
    }
}
