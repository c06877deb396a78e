/*
 * Renders a triangle mesh to a bitmap from a named view, and tiles several such images into a
 * labelled grid. Draw projects every vertex onto a camera basis and frames the vertices inside an
 * optional crop box. It culls back faces and buckets the rest into 64 row bands, which rasterise
 * in parallel into a supersampled buffer of depth, triangle index and two barycentric weights. A
 * second parallel pass shades each covered sample from interpolated vertex normals, two lights, a
 * highlight, optional ambient occlusion and the colour callback. A third pass averages samples
 * into the output, with coverage stored in alpha when transparent is set.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Cytaren.Core;

/// <summary>
/// Surface rendering of a SurfaceMesh: z-buffer raster, Lambert shading with optional
/// per-vertex ambient occlusion, and colour from a callback given the triangle and its
/// barycentric position.
/// </summary>
public static class SurfaceRaster
{
    /// <summary>A named view direction.</summary>
    public sealed class View
    {
        public string Name;
        public double Az, El;                 // degrees, az about the y axis, el elevation above horizon
        public View(string n, double az, double el) { Name = n; Az = az; El = el; }
    }

    /// <summary>
    /// The caller owns the returned bitmap. colorFn receives the triangle index and the weights of
    /// its second and third vertices. It returns RGB in the low 24 bits, and higher bits are
    /// ignored.
    /// </summary>
    public static Bitmap Draw(SurfaceMesh m, View view, int W, int H,
        Func<int, double, double, int> colorFn, float[] vertexAO = null, int ss = 2,
        float[] cropMin = null, float[] cropMax = null, bool transparent = false, bool unlit = false)
    {
        double az = view.Az * Math.PI / 180, el = view.El * Math.PI / 180;
        // Here y is up: at az 0, el 0 the view looks along minus z, and positive elevation looks
        // downward.
        double[] d = { -Math.Sin(az) * Math.Cos(el), -Math.Sin(el), -Math.Cos(az) * Math.Cos(el) };
        // Within about eight degrees of straight up or down, the view nears the y axis. The z
        // axis, signed by the elevation, then becomes the up reference.
        double[] up0 = Math.Abs(Math.Sin(el)) > 0.99 ? new[] { 0.0, 0, Math.Sin(el) > 0 ? -1.0 : 1.0 } : new[] { 0.0, 1, 0 };
        double[] r = Norm(Cross(d, up0));
        double[] u = Cross(r, d);

        int nv = m.NV, nt = m.NT;
        float[] sx = new float[nv], sy = new float[nv], sz = new float[nv];
        int WW = W * ss, HH = H * ss;

        // Fit
        double X0 = double.MaxValue, X1 = double.MinValue, Z0 = double.MaxValue, Z1 = double.MinValue;
        for (int i = 0; i < nv; i++)
        {
            double x = m.V[3 * i], y = m.V[3 * i + 1], zz = m.V[3 * i + 2];
            // The crop box only limits which vertices set the framing; every vertex is still
            // projected and every triangle still drawn below. cropMax must be given whenever
            // cropMin is.
            if (cropMin != null && (x < cropMin[0] || y < cropMin[1] || zz < cropMin[2]
                || x > cropMax[0] || y > cropMax[1] || zz > cropMax[2])) continue;
            double px = x * r[0] + y * r[1] + zz * r[2];
            double py = x * u[0] + y * u[1] + zz * u[2];
            X0 = Math.Min(X0, px); X1 = Math.Max(X1, px);
            Z0 = Math.Min(Z0, py); Z1 = Math.Max(Z1, py);
        }
        double pad = 0.03;
        // The padding is 3% of the buffer on each side. The smaller scale keeps both extents
        // inside, and ox, oy centre them with screen y running down.
        double K = Math.Min(WW * (1 - 2 * pad) / (X1 - X0), HH * (1 - 2 * pad) / (Z1 - Z0));
        double ox = WW / 2.0 - (X0 + X1) / 2 * K;
        double oy = HH / 2.0 + (Z0 + Z1) / 2 * K;
        for (int i = 0; i < nv; i++)
        {
            double x = m.V[3 * i], y = m.V[3 * i + 1], zz = m.V[3 * i + 2];
            double a = x * r[0] + y * r[1] + zz * r[2];
            double b = x * u[0] + y * u[1] + zz * u[2];
            sx[i] = (float)(ox + a * K);
            sy[i] = (float)(oy - b * K);
            sz[i] = (float)(x * d[0] + y * d[1] + zz * d[2]);          // depth along view
        }

        // Rasterise - triangles are bucketed into bands of rows and the bands run in parallel.
        var zb = new float[WW * HH]; Array.Fill(zb, float.MaxValue);
        var tidImg = new int[WW * HH]; Array.Fill(tidImg, -1);
        var baryU = new float[WW * HH]; var baryV = new float[WW * HH];

        // bandH rounds up so that 64 bands cover every row. With HH 1000, bandH is 16: the last
        // real band is cut short at row 999, and band 63 holds no rows.
        int bands = 64, bandH = (HH + bands - 1) / bands;
        var bucket = new List<int>[bands]; for (int i = 0; i < bands; i++) bucket[i] = new List<int>();
        for (int t = 0; t < nt; t++)
        {
            int i0 = m.T[3 * t], i1 = m.T[3 * t + 1], i2 = m.T[3 * t + 2];
            // back-face cull in screen space
            double area = (sx[i1] - sx[i0]) * (sy[i2] - sy[i0]) - (sx[i2] - sx[i0]) * (sy[i1] - sy[i0]);
            // Screen y points down, so triangles with zero or positive signed area are dropped as
            // back-facing or degenerate. This also keeps the later division by area away from
            // zero.
            if (area >= 0) continue;
            float minY = Math.Min(sy[i0], Math.Min(sy[i1], sy[i2]));
            float maxY = Math.Max(sy[i0], Math.Max(sy[i1], sy[i2]));
            // Band indices are clamped, and triangles wholly above or below the buffer are
            // skipped. Each kept triangle is listed in every band it spans.
            int b0 = Math.Max(0, (int)minY / bandH), b1 = Math.Min(bands - 1, (int)maxY / bandH);
            if (maxY < 0 || minY >= HH) continue;
            for (int b = b0; b <= b1; b++) bucket[b].Add(t);
        }

        // Each band writes only its own rows of the buffers, so parallel bands never touch the
        // same pixel. A triangle listed in several bands is rasterised again in each, clipped to
        // that band's rows.
        Parallel.For(0, bands, bnd =>
        {
            int yLo = bnd * bandH, yHi = Math.Min(HH - 1, yLo + bandH - 1);
            foreach (int t in bucket[bnd])
            {
                int i0 = m.T[3 * t], i1 = m.T[3 * t + 1], i2 = m.T[3 * t + 2];
                double ax = sx[i0], ay = sy[i0], bx = sx[i1], by = sy[i1], cx = sx[i2], cy = sy[i2];
                double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                int xLo = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
                int xHi = Math.Min(WW - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
                int yl = Math.Max(yLo, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
                int yh = Math.Min(yHi, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
                for (int py = yl; py <= yh; py++)
                {
                    double fy = py + .5;
                    for (int px = xLo; px <= xHi; px++)
                    {
                        double fx = px + .5;
                        // w0, w1 and w2 weight the first, second and third vertices. The small
                        // negative tolerance admits samples lying exactly on a shared edge, so
                        // neighbouring triangles leave no gaps, and the depth test then picks one.
                        double w0 = ((bx - fx) * (cy - fy) - (cx - fx) * (by - fy)) / area;
                        double w1 = ((cx - fx) * (ay - fy) - (ax - fx) * (cy - fy)) / area;
                        double w2 = 1 - w0 - w1;
                        if (w0 < -1e-7 || w1 < -1e-7 || w2 < -1e-7) continue;
                        float depth = (float)(w0 * sz[i0] + w1 * sz[i1] + w2 * sz[i2]);
                        int pi = py * WW + px;
                        // Storing the triangle index and two weights per sample lets shading run
                        // once, over the nearest surface only.
                        if (depth < zb[pi]) { zb[pi] = depth; tidImg[pi] = t; baryU[pi] = (float)w1; baryV[pi] = (float)w2; }
                    }
                }
            }
        });

        // Shade and write. L1 key light, L2 fill, plus a half-vector highlight from L1.
        double[] L1 = Norm(Add(Add(Mul(r, -0.45), Mul(u, 0.65)), Mul(d, -0.75)));
        double[] L2 = Norm(Add(Add(Mul(r, 0.70), Mul(u, -0.10)), Mul(d, -0.60)));
        const double EXP = 40.0;                      // highlight sharpness
        // Hv is the half vector between L1 and the direction back to the camera. The highlight
        // peaks where the normal lines up with it.
        double[] Hv = Norm(new[] { L1[0] - d[0], L1[1] - d[1], L1[2] - d[2] });
        int[] img = new int[WW * HH];
        Parallel.For(0, HH, y =>
        {
            for (int x = 0; x < WW; x++)
            {
                int pi = y * WW + x, t = tidImg[pi];
                // In transparent mode an empty sample becomes fully transparent; otherwise it gets
                // an opaque background colour.
                if (t < 0) { img[pi] = transparent ? 0 : unchecked((int)0xFFF3F1EC); continue; }
                float bu = baryU[pi], bv = baryV[pi], bw = 1 - bu - bv;
                int i0 = m.T[3 * t], i1 = m.T[3 * t + 1], i2 = m.T[3 * t + 2];
                double nx = bw * m.VN[3 * i0] + bu * m.VN[3 * i1] + bv * m.VN[3 * i2];
                double ny = bw * m.VN[3 * i0 + 1] + bu * m.VN[3 * i1 + 1] + bv * m.VN[3 * i2 + 1];
                double nz = bw * m.VN[3 * i0 + 2] + bu * m.VN[3 * i1 + 2] + bv * m.VN[3 * i2 + 2];
                // The interpolated normals are renormalised before the dot products.
                double ln = Math.Sqrt(nx * nx + ny * ny + nz * nz); nx /= ln; ny /= ln; nz /= ln;
                double l1 = Math.Max(0, nx * L1[0] + ny * L1[1] + nz * L1[2]);
                double l2 = Math.Max(0, nx * L2[0] + ny * L2[1] + nz * L2[2]);
                double hx = nx * Hv[0] + ny * Hv[1] + nz * Hv[2];
                double spec = Math.Pow(Math.Max(0, hx), EXP) * 0.12;
                double ao = 1;
                if (vertexAO != null) ao = bw * vertexAO[i0] + bu * vertexAO[i1] + bv * vertexAO[i2];
                // Ambient occlusion scales the lighting from 35% at 0 to full at 1. With unlit
                // set, the callback colour passes through unchanged.
                double shade = unlit ? 1 : (0.30 + 0.62 * l1 + 0.22 * l2) * (0.35 + 0.65 * ao);
                if (unlit) spec = 0;                      // no highlight when lighting is off
                var baseCol = colorFn(t, bu, bv);
                int R = (baseCol >> 16) & 255, G = (baseCol >> 8) & 255, B = baseCol & 255;
                int ro = Clamp(R * shade + 255 * spec), go = Clamp(G * shade + 255 * spec), bo = Clamp(B * shade + 255 * spec);
                img[pi] = unchecked((int)0xFF000000 | (ro << 16) | (go << 8) | bo);
            }
        });

        // Downsample
        var outPx = new int[W * H];
        Parallel.For(0, H, y =>
        {
            for (int x = 0; x < W; x++)
            {
                // Coverage-weighted: background samples do not darken the edge.
                long R = 0, G = 0, B = 0, A = 0;
                for (int sy2 = 0; sy2 < ss; sy2++)
                    for (int sx2 = 0; sx2 < ss; sx2++)
                    {
                        int v = img[(y * ss + sy2) * WW + x * ss + sx2];
                        int a = (v >> 24) & 255;
                        // Only samples with non-zero alpha count. In opaque mode the background is
                        // opaque too, so all ss × ss samples count and the result is a plain
                        // average.
                        if (a == 0) continue;
                        A++; R += (v >> 16) & 255; G += (v >> 8) & 255; B += v & 255;
                    }
                // Alpha is the covered fraction, and colour is the mean of the covered samples.
                // With ss 2 and three of four samples covered, alpha is 3 × 255 / 4 = 191.
                if (transparent)       // straight alpha; coverage in the alpha channel
                    outPx[y * W + x] = A == 0 ? 0 : (int)((A * 255 / (ss * ss)) << 24 | (R / A) << 16 | (G / A) << 8 | (B / A));
                else
                {
                    // Guards the division when no sample was counted.
                    long den = Math.Max(1, A);
                    outPx[y * W + x] = unchecked((int)0xFF000000 | (int)((R / den) << 16 | (G / den) << 8 | (B / den)));
                }
            }
        });
        var bmp = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var lk = bmp.LockBits(new Rectangle(0, 0, W, H), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(outPx, 0, lk.Scan0, outPx.Length);
        bmp.UnlockBits(lk);
        return bmp;
    }

    static int Clamp(double v) => v < 0 ? 0 : (v > 255 ? 255 : (int)v);
    public static double[] Cross(double[] a, double[] b) => new[] { a[1]*b[2]-a[2]*b[1], a[2]*b[0]-a[0]*b[2], a[0]*b[1]-a[1]*b[0] };
    public static double[] Norm(double[] a) { double l = Math.Sqrt(a[0]*a[0]+a[1]*a[1]+a[2]*a[2]); return new[]{ a[0]/l, a[1]/l, a[2]/l }; }
    static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
    static double[] Mul(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
    /// <summary>
    /// Parses the first six hex digits after any '#' into a 0xRRGGBB value of the kind colorFn
    /// returns. Shorter strings throw.
    /// </summary>
    public static int Hex(string h) { h = h.TrimStart('#'); return Convert.ToInt32(h.Substring(0,6),16); }

    /// <summary>
    /// Every tile takes the size of the first bitmap, and the row count rounds up, so seven images
    /// in three columns give three rows. labels may be null; otherwise it needs an entry for each
    /// bitmap. The caller owns the returned canvas.
    /// </summary>
    public static Bitmap Grid(IList<Bitmap> bmps, IList<string> labels, int cols)
    {
        int w = bmps[0].Width, h = bmps[0].Height, rows = (bmps.Count + cols - 1) / cols;
        var canvas = new Bitmap(w * cols, h * rows);
        using (var g = Graphics.FromImage(canvas))
        using (var f = new Font("Segoe UI", 14, FontStyle.Bold))
        {
            g.Clear(Color.FromArgb(243, 241, 236));
            for (int i = 0; i < bmps.Count; i++)
            {
                g.DrawImage(bmps[i], (i % cols) * w, (i / cols) * h, w, h);
                if (labels != null) g.DrawString(labels[i], f, Brushes.DimGray, (i % cols) * w + 8, (i / cols) * h + 6);
            }
        }
        return canvas;
    }
}
