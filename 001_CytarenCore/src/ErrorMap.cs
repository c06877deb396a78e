using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Cytaren.Core;

/// <summary>
/// Error-map renderer: each row is a set of mesh layers whose faces may carry a colour; rows are drawn
/// from four fixed views into one PNG, with circle marks around connected clusters of coloured faces.
/// </summary>
public static class ErrorMap
{
    /// <summary>
    /// Azimuth and elevation in degrees for each panel column, in drawing order. Top and bottom use
    /// ±89.5 rather than ±90 and are caught by the elevation &gt; 85 test in Panel, which swaps the
    /// up vector there.
    /// </summary>
    private static readonly (string Name, double Az, double El)[] Views = { ("front", -30, 22), ("back", 150, 22), ("top", 0, 89.5), ("bottom", 0, -89.5) };
    /// <summary>
    /// Gray is the base colour for any face without its own colour. Bg fills both the final image
    /// and every empty supersample pixel.
    /// </summary>
    private static readonly Color Gray = Color.FromArgb(190, 190, 190), Bg = Color.FromArgb(250, 250, 250);

    /// <summary>
    /// Tri is indexed by triangle number. An entry equal to Color.Empty means uncoloured, and a
    /// null array makes the whole layer gray and gives it no marks.
    /// </summary>
    public sealed class Layer { public Mesh M; public Color[]? Tri; }
    public sealed class Row { public string Title; public List<Layer> Layers = new(); }

    /// <summary>Render rows x 4 views to a PNG (z-buffered, soft-shaded raster).
    /// Returns the number of markers drawn.</summary>
    public static int Render(string file, IList<Row> rows, IList<(Color Col, string Name)> legend, string? caption = null, int panel = 380)
    {
        // W is the column count, one per view. mh is the bottom margin: 34 px for the legend, plus
        // 22 px when a caption is given.
        int W = Views.Length; int gap = 30; int mh = 34 + (caption != null ? 22 : 0);
        // Each row takes a title strip of height gap above a square panel. For example, two rows
        // at panel 380 give a height of 2·410 + 34 = 854.
        int width = W * panel, height = rows.Count * (panel + gap) + mh;
        int totalMarks = 0;
        using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        using var ft = new Font("Segoe UI", 11f, FontStyle.Bold);
        using var fs = new Font("Segoe UI", 9f);
        g.Clear(Bg); g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int r = 0; r < rows.Count; r++)
        {
            int y0 = r * (panel + gap);
            g.DrawString(rows[r].Title, ft, Brushes.Black, 8, y0 + 6);
            for (int vi = 0; vi < W; vi++)
            {
                var marks = new List<Mark>();
                // Panel returns a px×px bitmap and fills marks as a side effect. Mark coordinates
                // are relative to the panel's own top-left corner, so they are offset by column
                // and row here.
                using var image = Panel(rows[r].Layers, panel, Views[vi].Az, Views[vi].El, marks);
                g.DrawImage(image, vi * panel, y0 + gap);
                g.DrawString(Views[vi].Name, fs, Brushes.DimGray, vi * panel + 6, y0 + gap + 4);
                // totalMarks counts only the circles actually drawn, at most 40 per view after
                // merging.
                foreach (var m in marks.OrderByDescending(x => x.Count).Take(40)) // top-40 by count
                {
                    using var pen = new Pen(m.C, 2.2f); if (!m.Visible) pen.DashStyle = DashStyle.Dash;
                    float rad = (float)m.R;
                    g.DrawEllipse(pen, vi * panel + (float)m.X - rad, y0 + gap + (float)m.Y - rad, 2 * rad, 2 * rad);
                    totalMarks++;
                }
            }
            // A light separator is drawn along the bottom pixel row of each row band.
            using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                g.DrawLine(pen, 0, y0 + panel + gap - 1, width, y0 + panel + gap - 1);
        }
        // legend (colours ↔ names)
        float lx = 10, ly = rows.Count * (panel + gap) + 8;
        // Legend entries run on a single line with no wrapping. Anything past the image width is
        // clipped.
        foreach (var (col, name) in legend)
        {
            using (var b = new SolidBrush(col)) g.FillRectangle(b, lx, ly + 3, 14, 14);
            g.DrawRectangle(Pens.Gray, lx, ly + 3, 14, 14);
            g.DrawString(name, fs, Brushes.Black, lx + 18, ly + 1);
            // Each entry advances by the 14 px swatch, a 4 px gap, the measured text width and 16
            // px of spacing.
            lx += 18 + g.MeasureString(name, fs).Width + 16;
        }
        if (caption != null) g.DrawString(caption, fs, Brushes.DimGray, 10, ly + 22);
        bmp.Save(file, ImageFormat.Png);
        return totalMarks;
    }

    /// <summary>Circle around a cluster of coloured faces (solid = visible from this view, dashed = hidden),
    /// coloured by the cluster's most frequent face colour.</summary>
    private sealed class Mark { public double X, Y, R; public Color C; public int Count; public bool Visible; }

    private static Bitmap Panel(List<Layer> layers, int px, double azDeg, double elDeg, List<Mark> marks)
    {
        // View basis: e2 is the viewing direction and becomes the depth axis, r2 points right and
        // u2 points up on screen. At az = 0 and el = 0, e2 is (0,1,0).
        double az = azDeg * Math.PI / 180, el = elDeg * Math.PI / 180;
        double[] e2 = { -Math.Sin(az) * Math.Cos(el), Math.Cos(az) * Math.Cos(el), -Math.Sin(el) };
        // Near-vertical views make e2 almost parallel to z, so crossing with z would degenerate.
        // The y axis is used as up instead.
        double[] up = Math.Abs(elDeg) > 85 ? new[] { 0.0, 1.0, 0.0 } : new[] { 0.0, 0.0, 1.0 };
        double[] r2 = G3.Norm(G3.Cross(e2, up));
        double[] u2 = G3.Cross(r2, e2);
        // The light comes mostly from the viewer's side (−e2), tilted up and to the left.
        double[] lt = G3.Norm(G3.Add(G3.Add(G3.Mul(e2, -0.8), G3.Mul(u2, 0.45)), G3.Mul(r2, -0.35)));
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        var P = new List<double[]>();
        foreach (var layer in layers)
        {
            var m = layer.M; var p = new double[3 * m.NV];
            for (int v = 0; v < m.NV; v++)
            {
                double x = m.V[3 * v], y = m.V[3 * v + 1], z = m.V[3 * v + 2];
                // Depth is the dot product with e2, so a smaller value is nearer. The z-buffer
                // keeps the minimum.
                p[3 * v] = x * r2[0] + y * r2[1] + z * r2[2]; p[3 * v + 1] = x * u2[0] + y * u2[1] + z * u2[2]; p[3 * v + 2] = x * e2[0] + y * e2[1] + z * e2[2];
                // One bounding box covers all layers, so every layer shares the same scale and
                // offset.
                minX = Math.Min(minX, p[3 * v]); maxX = Math.Max(maxX, p[3 * v]); minY = Math.Min(minY, p[3 * v + 1]); maxY = Math.Max(maxY, p[3 * v + 1]);
            }
            P.Add(p);
        }
        // The panel is rendered at twice its size (ss × ss, row-major) and box-filtered down at
        // the end.
        int ss = px * 2; var zb = new double[ss * ss]; var col = new int[ss * ss];
        for (int i = 0; i < zb.Length; i++) { zb[i] = double.MaxValue; col[i] = Bg.ToArgb(); }
        // minX > maxX only when no layer has any vertex, and the panel is then plain background.
        if (minX > maxX) return Downsample(col, px, 2); // nothing visible in this view
        // The padding is 7 % of the larger extent. The 1e-9 keeps the scale finite when all points
        // coincide.
        double pad = 0.07 * Math.Max(maxX - minX, maxY - minY) + 1e-9;
        // A uniform scale fits the larger extent. For example, with ss = 760 and extents 10 × 5:
        // pad = 0.7 and k = min(760/11.4, 760/6.4) ≈ 66.7.
        double k = Math.Min((ss) / (maxX - minX + 2 * pad), (ss) / (maxY - minY + 2 * pad));
        double offx = (ss - (maxX - minX) * k) / 2 - minX * k;
        // Screen y grows downward, so y is flipped around maxY to put the top of the model at the
        // top.
        double offy = (ss - (maxY - minY) * k) / 2 + maxY * k;
        // layers in order (0.38 + 0.62|n̂·lt|, backfaces dimmed); coloured faces get a small depth bias
        for (int li = 0; li < layers.Count; li++)
        {
            var m = layers[li].M; var p = P[li]; var tc = layers[li].Tri;
            for (int t = 0; t < m.NT; t++)
            {
                int ia = m.T[3 * t], ib = m.T[3 * t + 1], ic = m.T[3 * t + 2];
                // The normal comes from the unprojected mesh coordinates. Because shading uses
                // |n·lt|, winding does not change brightness.
                var n = G3.Cross(G3.Sub(PaintRefs.Vtx(m, ib), PaintRefs.Vtx(m, ia)), G3.Sub(PaintRefs.Vtx(m, ic), PaintRefs.Vtx(m, ia)));
                double len = Math.Sqrt(G3.Dot(n, n)); double sh = len > 0 ? Math.Abs(G3.Dot(n, lt)) / len : 0.5;
                // This is the signed doubled area in projected coordinates. A negative value is
                // treated as a back face and dimmed to 62 %.
                double screenZ = (p[3 * ib] - p[3 * ia]) * (p[3 * ic + 1] - p[3 * ia + 1]) - (p[3 * ic] - p[3 * ia]) * (p[3 * ib + 1] - p[3 * ia + 1]);
                var c = tc != null && tc[t] != Color.Empty ? tc[t] : Gray;
                // Examples: sh = 1 gives 1.0, sh = 0 gives 0.38, and a back face with sh = 0 gives
                // 0.38 · 0.62 ≈ 0.236.
                double sc = (0.38 + 0.62 * sh) * (screenZ < 0 ? 0.62 : 1.0);
                int rgb = Color.FromArgb(255, Clamp(c.R * sc), Clamp(c.G * sc), Clamp(c.B * sc)).ToArgb();
                bool over = tc != null && tc[t] != Color.Empty;
                // Coloured faces get a small negative depth bias scaled to the model size, so they
                // win against coincident gray faces. They also always paint at least one pixel.
                Raster(zb, col, ss, p, ia, ib, ic, k, offx, offy, rgb, over ? -1e-6 * (maxX - minX + maxY - minY) : 0, over);
            }
        }
        // circle marks: connected clusters of the layer's coloured faces (union-find over their vertices)
        for (int li = 0; li < layers.Count; li++)
        {
            var m = layers[li].M; var p = P[li]; var tc = layers[li].Tri; if (tc == null) continue;
            var par = new Dictionary<int, int>();
            // iterative path-halving find
            Func<int, int>? find = null;
            // Path halving points each visited node at its grandparent while walking to the root.
            find = x => { int a; while ((a = par[x]) != x) { par[x] = par[a]; x = a; } return x; };
            var idx = new List<int>();
            for (int t = 0; t < m.NT; t++)
                if (tc[t] != Color.Empty)
                {
                    idx.Add(t);
                    // TryAdd leaves existing parents alone, so vertices already joined to a
                    // cluster keep their links.
                    for (int j = 0; j < 3; j++) par.TryAdd(m.T[3 * t + j], m.T[3 * t + j]);
                    int root = find(m.T[3 * t]);
                    // All three vertices join the first vertex's root. Faces that share even one
                    // vertex therefore end up in one cluster.
                    for (int j = 1; j < 3; j++) { int other = find(m.T[3 * t + j]); if (other != root) par[other] = root; }
                }
            // Clusters are formed per layer, because vertex indices belong to that layer's mesh.
            foreach (var g in idx.GroupBy(t => find(m.T[3 * t])))
            {
                double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue, zsum = 0; int zn = 0;
                var cc = new Dictionary<int, int>();
                foreach (int t in g)
                {
                    int rgb = tc[t].ToArgb(); cc.TryGetValue(rgb, out int cnt); cc[rgb] = cnt + 1;
                    foreach (int v in new[] { m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2] })
                    {
                        // This uses the same supersample pixel transform as Raster, without the
                        // bias.
                        double xx = p[3 * v] * k + offx, yy = offy - p[3 * v + 1] * k;
                        x0 = Math.Min(x0, xx); x1 = Math.Max(x1, xx); y0 = Math.Min(y0, yy); y1 = Math.Max(y1, yy);
                        zsum += p[3 * v + 2]; zn++;
                    }
                }
                double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
                int ix = (int)mx, iy = (int)my;
                // The cluster counts as visible when its mean vertex depth is within 2 % of the
                // model extent of the z-buffer at its bounding-box centre. A centre outside the
                // buffer counts as hidden.
                bool vis = ix >= 0 && iy >= 0 && ix < ss && iy < ss && zsum / zn <= zb[iy * ss + ix] + 0.02 * (maxX - minX + maxY - minY);
                // Dividing by 2 converts supersample pixels to panel pixels. The radius is half
                // the larger box side plus 5, with a minimum of 9. For example, a 40 × 20 box
                // gives 40/2/2 + 5 = 15.
                marks.Add(new Mark { X = mx / 2, Y = my / 2, R = Math.Max(9, Math.Max(x1 - x0, y1 - y0) / 2 / 2 + 5),
                    C = Color.FromArgb(cc.OrderByDescending(kv => kv.Value).First().Key), Count = g.Count(), Visible = vis });
            }
        }
        // Merging happens per view, before marks are ranked and cut off in Render.
        Merge(marks);
        return Downsample(col, px, 2);
    }

    /// <summary>Mark merge: within each Panel call (one per view), smaller circles
    /// nesting inside larger ones are absorbed — counts summed, visibility OR'd.</summary>
    private static void Merge(List<Mark> marks)
    {
        // Sorting by radius, largest first, means marks[i] is never smaller than any later
        // marks[j].
        marks.Sort((a, b) => b.R.CompareTo(a.R));
        for (int i = 0; i < marks.Count; i++)
            for (int j = marks.Count - 1; j > i; j--)
            {
                double d = Math.Sqrt((marks[i].X - marks[j].X) * (marks[i].X - marks[j].X) + (marks[i].Y - marks[j].Y) * (marks[i].Y - marks[j].Y));
                // The inner circle must fit inside the outer one with 6 px of slack. For example,
                // R = 20 at (0,0) and R = 10 at (15,0) give 25 ≤ 26, so the smaller one is
                // absorbed. The outer mark keeps its own position, radius and colour.
                if (d + marks[j].R <= marks[i].R + 6) { marks[i].Count += marks[j].Count; marks[i].Visible |= marks[j].Visible; marks.RemoveAt(j); }
            }
    }

    /// <summary>Box-filter downsample the 2x supersample buffer to W x W.</summary>
    private static Bitmap Downsample(int[] col, int W, int ss)
    {
        var bmp = new Bitmap(W, W, PixelFormat.Format32bppArgb);
        // sW is the row width of the supersampled buffer.
        var data = new int[W * W]; int sW = W * ss;
        for (int y = 0; y < W; y++) for (int x = 0; x < W; x++)
        {
            long r = 0, g = 0, bl = 0;
            for (int a = 0; a < ss; a++) for (int b = 0; b < ss; b++)
            {
                int c = col[(y * ss + a) * sW + x * ss + b];
                // Alpha is ignored, and every output pixel is written fully opaque.
                r += (c >> 16) & 255; g += (c >> 8) & 255; bl += c & 255;
            }
            int n = ss * ss;
            // Integer division truncates each channel average.
            data[y * W + x] = unchecked((int)0xFF000000) | (int)((r / n) << 16) | (int)((g / n) << 8) | (int)(bl / n);
        }
        // A 32bpp row is exactly 4·W bytes, so the pixels can be copied in one contiguous block.
        var bd = bmp.LockBits(new Rectangle(0, 0, W, W), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(data, 0, bd.Scan0, data.Length);
        bmp.UnlockBits(bd);
        return bmp;
    }

    /// <summary>
    /// After clamping to 0–255 the value is truncated, not rounded.
    /// </summary>
    private static int Clamp(double v) => (int)Math.Max(0, Math.Min(255, v));
    /// <summary>Barycentric depth rasteriser without AA. When the coverage test misses (smaller than one
    /// supersample pixel) and atLeastAPixel is set, the face is still painted as one pixel at its centroid.</summary>
    private static void Raster(double[] z, int[] col, int W, double[] p, int ia, int ib, int ic, double k, double ox, double oy, int rgb, double bias, bool atLeastAPixel)
    {
        double x0 = p[3 * ia] * k + ox, y0 = oy - p[3 * ia + 1] * k, z0 = p[3 * ia + 2] + bias;
        double x1 = p[3 * ib] * k + ox, y1 = oy - p[3 * ib + 1] * k, z1 = p[3 * ib + 2] + bias;
        double x2 = p[3 * ic] * k + ox, y2 = oy - p[3 * ic + 1] * k, z2 = p[3 * ic + 2] + bias;
        int minx = (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))), maxx = (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2)));
        int miny = (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))), maxy = (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2)));
        // The box is clipped to the buffer, so a triangle fully off-screen runs no iterations.
        minx = Math.Max(0, minx); miny = Math.Max(0, miny); maxx = Math.Min(W - 1, maxx); maxy = Math.Min(W - 1, maxy);
        // denom is twice the signed area. A degenerate triangle skips the scan and falls through
        // to the centroid case.
        double denom = (y1 - y2) * (x0 - x2) + (x2 - x1) * (y0 - y2);
        bool covered = false;
        if (Math.Abs(denom) > 1e-12)
            for (int y = miny; y <= maxy; y++)
                for (int x = minx; x <= maxx; x++)
                {
                    double px = x + 0.5, py = y + 0.5;
                    // The barycentric weights come out positive inside for either winding, because
                    // dividing by the signed denom cancels the sign.
                    double w0 = ((y1 - y2) * (px - x2) + (x2 - x1) * (py - y2)) / denom;
                    double w1 = ((y2 - y0) * (px - x2) + (x0 - x2) * (py - y2)) / denom;
                    double w2 = 1 - w0 - w1;
                    if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                    covered = true;
                    double dep = w0 * z0 + w1 * z1 + w2 * z2;
                    int i = y * W + x;
                    // With a strict comparison, equal depths keep the earlier pixel. This is why
                    // coloured faces need their bias.
                    if (dep < z[i]) { z[i] = dep; col[i] = rgb; }
                }
        if (!covered && atLeastAPixel)
        {
            // Only faces that hit no pixel centre reach this point, and they are plotted at the
            // truncated centroid.
            int cx = (int)((x0 + x1 + x2) / 3), cy = (int)((y0 + y1 + y2) / 3);
            if (cx < 0 || cy < 0 || cx >= W || cy >= W) return;
            double dz = (z0 + z1 + z2) / 3; int i = cy * W + cx;
            if (dz < z[i]) { z[i] = dz; col[i] = rgb; }
        }
    }
}
