/*
 * Plans where to cut a 3D object into pieces that fit the printer's plate. It either lays an even
 * grid of axis planes (GridPlan) or runs a greedy search (AutoPlan) that splits regions one cut at
 * a time. Plan checks the job and sizes the tower first, tries the grid when the job asks for one,
 * and falls back to AutoPlan when no grid qualifies. AutoPlan keeps a queue of regions and samples
 * cut positions, and optionally tilts, for each piece too big for an empty plate. It scores each
 * candidate with Score, which measures the cut through Evaluate, then splits the region's shells
 * by the winner. Both planners empty the shared PaintRefs collections once their trial cuts are
 * done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Static helpers only; S is the factor that turns model units into millimetres, so every value
/// named Mm or compared with job sizes has been multiplied by it.
/// </summary>
public static class Planner
{
    /// <summary>
    /// Fixed culture so numbers in cache keys and log lines do not depend on the machine's locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// One separable shell: a connected mesh of a part, with its part id and its bounding box.
    /// </summary>
    public class ShellRef { public string PartId; public Mesh M; public double[] Mn, Mx; }

    /// <summary>a region of the plan still to be cut, named by the cuts that bound it</summary>
    class Cell { public int Mask, Value; public List<ShellRef> Shells; }

    /// <summary>how two parts' cut sections lie next to each other</summary>
    class JointData
    {
        /// <summary>
        /// Pixel counts of material of part A and part B in the shared raster window, and pixels
        /// filled by both.
        /// </summary>
        public int Ca, Cb, Overlap;
        /// <summary>
        /// Raster pixel size in millimetres, reported by JointDebug.
        /// </summary>
        public double ResMm;
        /// <summary>
        /// Final verdict: separate parts that lie within reach of each other.
        /// </summary>
        public bool Joint;
        /// <summary>
        /// Stays -1 unless the touch radius is measured; otherwise the smallest radius in pixels at
        /// which the parts touch.
        /// </summary>
        public int TouchPx = -1;
        /// <summary>
        /// Human-readable verdict; the early returns set it to why no joint was found.
        /// </summary>
        public string Reason = "";
    }

    /// <summary>The object's separable shells, tagged with their part. When any part is
    /// printed, the parts that are not printed are left out.</summary>
    public static List<ShellRef> ObjectShells(Workspace ws, SrcObject so)
    {
        var r = new List<ShellRef>();
        // If no part is flagged as printed, every part's shells are included.
        bool anyPrinted = so.Comps.Any(so.IsPrinted);
        foreach (var c in so.Comps)
        {
            if (anyPrinted && !so.IsPrinted(c)) continue;   // part left out of the print
            foreach (var m in ws.PartShells(c)) r.Add(Ref(c.ObjectId, m));
        }
        return r;
    }

    /// <summary>the object's seam index, built once per object and scale and reused</summary>
    public static SeamIndex Seams(Workspace ws, SrcObject so, double S) =>
        ws.Derived("seam:" + so.Id + ":" + S.ToString("F4", IC), () => SeamIndex.Build(ObjectShells(ws, so), S));

    /// <summary>
    /// The bounding box is taken once here; cut halves get fresh refs through this method, so a
    /// ref's box always matches its mesh.
    /// </summary>
    static ShellRef Ref(string part, Mesh m) { m.BBox(out var mn, out var mx); return new ShellRef { PartId = part, M = m, Mn = mn, Mx = mx }; }

    /// <summary>
    /// Grows the box mn/mx in place so it also covers the box a..b.
    /// </summary>
    static void Expand(double[] mn, double[] mx, double[] a, double[] b)
    {
        for (int k = 0; k < 3; k++) { if (a[k] < mn[k]) mn[k] = a[k]; if (b[k] > mx[k]) mx[k] = b[k]; }
    }

    static void Bounds(List<ShellRef> shells, out double[] mn, out double[] mx)
    {
        // Sentinel box; with an empty list it stays inverted (mn > mx), and callers in this class
        // only call it on non-empty lists or treat inverted boxes as empty.
        mn = new[] { 1e30, 1e30, 1e30 }; mx = new[] { -1e30, -1e30, -1e30 };
        foreach (var s in shells) Expand(mn, mx, s.Mn, s.Mx);
    }

    /// <summary>Measure a cut through the shells: section area and loops, tiny loops,
    /// parts crossed or only grazed, joints between parts, the size of both sides and,
    /// with a seam index, how much of the perimeter the seams hide.</summary>
    public static PlaneStats Evaluate(List<ShellRef> shells, PlaneFrame F, double S, SeamIndex seam = null)
    {
        // Seam totals are filled only when an index is given, and SeamMeasured records whether
        // they were.
        var st = new PlaneStats { SeamMeasured = seam is not null };
        var negMn = new[] { 1e30, 1e30, 1e30 }; var negMx = new[] { -1e30, -1e30, -1e30 };
        var posMn = new[] { 1e30, 1e30, 1e30 }; var posMx = new[] { -1e30, -1e30, -1e30 };
        double d = F.D;
        var polysByPart = new Dictionary<string, List<double[]>>();
        var areaByPart = new Dictionary<string, double>();
        // Filled by F.Range for each shell with the box's extent relative to the plane; a box
        // entirely at or below D is wholly on the negative side.
        double lo = 0, hi = 0;
        foreach (var s in shells)
        {
            F.Range(s.Mn, s.Mx, ref lo, ref hi);
            if (hi <= d) Expand(negMn, negMx, s.Mn, s.Mx);
            else if (lo >= d) Expand(posMn, posMx, s.Mn, s.Mx);
            else
            {
                // Only shells that straddle the plane are split; of the result, only the section
                // polygons, area, loop count, section box and the offset D it reports are used
                // here.
                var r = Cutter.Split(s.M, F.N, d, false, "CAP", null);
                // The total uses PolyArea as returned, while the per-part sum below takes its
                // absolute value.
                st.AreaMm2 += r.PolyArea * S * S;
                st.Loops += r.Loops;
                areaByPart.TryGetValue(s.PartId, out var had);
                areaByPart[s.PartId] = had + Math.Abs(r.PolyArea) * S * S;
                // loops under 25 mm² count as tiny
                foreach (var poly in r.Polys)
                    if (Math.Abs(Cutter.SignedArea(poly)) * S * S < 25) st.TinyLoops++;
                // Sections are grouped per part so that every pair of parts can be tested for a
                // joint afterwards.
                if (!polysByPart.TryGetValue(s.PartId, out var pl)) { pl = new List<double[]>(); polysByPart[s.PartId] = pl; }
                pl.AddRange(r.Polys);
                // each vertex's height over the plane, and the box of each side
                var V = s.M.V;
                // One height per vertex, since V holds x, y, z triples.
                var h = new double[V.Count / 3];
                for (int t = 0; t < V.Count; t += 3)
                {
                    // Heights are measured against the offset the split reports (r.D), and their
                    // sign also picks which side's box the vertex widens.
                    h[t / 3] = F.H(V[t], V[t + 1], V[t + 2]) - r.D;
                    bool below = h[t / 3] < 0;
                    var bmn = below ? negMn : posMn; var bmx = below ? negMx : posMx;
                    for (int k = 0; k < 3; k++) { double x = V[t + k]; if (x < bmn[k]) bmn[k] = x; if (x > bmx[k]) bmx[k] = x; }
                }
                // The cut face belongs to both pieces, so the section's box widens both sides.
                if (r.Loops > 0) { Expand(negMn, negMx, r.SecMin, r.SecMax); Expand(posMn, posMx, r.SecMin, r.SecMax); }
                // Reuses the heights just computed, so the perimeter is traced on the same side
                // assignment as the boxes.
                if (seam is not null) SeamLength(s.M, h, seam, S, st);
            }
        }
        // Counts parts with a shell straddling the plane, even if that shell gave no polygons.
        st.PartsCrossed = polysByPart.Count;
        // with several parts in the cut, a part with under 150 mm² of section is only grazed
        if (areaByPart.Count > 1) st.GrazedParts = areaByPart.Count(kv => kv.Value < 150);
        // Each unordered pair of crossing parts is tested once; three parts give three tests.
        var parts = polysByPart.Keys.ToList();
        for (int i = 0; i < parts.Count; i++)
            for (int j = i + 1; j < parts.Count; j++)
                if (JointBetween(polysByPart[parts[i]], polysByPart[parts[j]], S)) st.JointRisk++;
        // A side that received no geometry keeps its inverted sentinel box and reports size 0,
        // which EstPieces counts as no pieces.
        for (int k = 0; k < 3; k++)
        {
            st.NegSizeMm[k] = negMx[k] > negMn[k] ? (negMx[k] - negMn[k]) * S : 0;
            st.PosSizeMm[k] = posMx[k] > posMn[k] ? (posMx[k] - posMn[k]) * S : 0;
        }
        return st;
    }

    /// <summary>the cut's perimeter through the mesh, and the part of it that lies on a seam</summary>
    static void SeamLength(Mesh m, double[] h, SeamIndex seam, double S, PlaneStats st)
    {
        // T holds vertex indices three per triangle, and h is indexed by vertex.
        var V = m.V; var T = m.T;
        var pts = new double[6];
        for (int t = 0; t < T.Count; t += 3)
        {
            int a = T[t], b = T[t + 1], c = T[t + 2];
            // A height of exactly 0 counts as below, matching the h < 0 test in Evaluate only for
            // non-zero heights.
            bool pa = h[a] > 0, pb = h[b] > 0, pc = h[c] > 0;
            // Triangles wholly on one side contribute no segment.
            if (pa == pb && pb == pc) continue;
            int n = 0;
            if (pa != pb) n = EdgePt(V, h, a, b, pts, n);
            if (pb != pc) n = EdgePt(V, h, b, c, pts, n);
            // With the side flags not all equal, exactly two edges change sign, so the third edge
            // is only needed when the first two did not supply both points.
            if (pc != pa && n < 2) n = EdgePt(V, h, c, a, pts, n);
            if (n < 2) continue;
            double dx = pts[3] - pts[0], dy = pts[4] - pts[1], dz = pts[5] - pts[2];
            // Segment length converted to millimetres; the sum over all triangles is the cut's
            // perimeter through this mesh.
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz) * S;
            st.PerimeterMm += len;
            // A segment counts as hidden when its midpoint is near a seam, and then its whole
            // length is added.
            if (seam.Near((pts[0] + pts[3]) / 2, (pts[1] + pts[4]) / 2, (pts[2] + pts[5]) / 2)) st.SeamHiddenMm += len;
        }
    }

    /// <summary>where an edge crosses the plane, stored as the n-th of at most two points</summary>
    static int EdgePt(List<double> V, double[] h, int a, int b, double[] pts, int n)
    {
        // At most two points fit in pts, so further calls leave it unchanged.
        if (n >= 2) return n;
        // Linear interpolation along the edge: h[a]=2, h[b]=-1 gives f=2/3, the point two thirds
        // of the way from a to b. The signs differ, so the denominator is never zero.
        double f = h[a] / (h[a] - h[b]);
        for (int k = 0; k < 3; k++) pts[3 * n + k] = V[3 * a + k] + f * (V[3 * b + k] - V[3 * a + k]);
        return n + 1;
    }

    /// <summary>rasterise both parts' sections and see whether they come within 10 mm
    /// of each other without overlapping</summary>
    static JointData JointInfo(List<double[]> A, List<double[]> B, double S, bool measureTouch)
    {
        var jd = new JointData();
        PolyBox(A, out var ax0, out var ay0, out var ax1, out var ay1);
        PolyBox(B, out var bx0, out var by0, out var bx1, out var by1);
        // 10 mm expressed in model units.
        double reach = 10 / S;
        // The window is the overlap of both section boxes, each grown by the reach; if the boxes
        // are more than 10 mm apart on either axis it is empty. An empty polygon list leaves a
        // sentinel box, which also lands here.
        double x0 = Math.Max(ax0, bx0) - reach, y0 = Math.Max(ay0, by0) - reach;
        double x1 = Math.Min(ax1, bx1) + reach, y1 = Math.Min(ay1, by1) + reach;
        if (x0 >= x1 || y0 >= y1) { jd.Reason = "far apart"; return jd; }
        // Pixels are at least 0.35 mm and at most 500 across the longer side: a 300 mm window at
        // S=1 gives 0.6 mm pixels and w = 501.
        double res = Math.Max(0.35 / S, Math.Max(x1 - x0, y1 - y0) / 500);
        jd.ResMm = res * S;
        // The extra pixel covers the far edge of the window.
        int w = (int)Math.Ceiling((x1 - x0) / res) + 1;
        int hgt = (int)Math.Ceiling((y1 - y0) / res) + 1;
        var ra = RasterMaterial(A, x0, y0, res, w, hgt);
        var rb = RasterMaterial(B, x0, y0, res, w, hgt);
        for (int i = 0; i < ra.Length; i++)
        {
            if (ra[i]) jd.Ca++;
            if (rb[i]) jd.Cb++;
            if (ra[i] && rb[i]) jd.Overlap++;
        }
        if (jd.Ca == 0 || jd.Cb == 0) { jd.Reason = "no material near each other"; return jd; }
        // Overlap above 2 % of the smaller part's pixels counts as fused material, not a joint.
        if (jd.Overlap > 0.02 * Math.Min(jd.Ca, jd.Cb)) { jd.Reason = "fused (overlapping material)"; return jd; }
        // Reach in pixels, at least 1: 10 mm at 0.6 mm per pixel gives ceil(16.67) = 17.
        int reachPx = Math.Max(1, (int)Math.Ceiling(reach / res));
        if (measureTouch)
        {
            // Growing radii one at a time finds the smallest touching distance, which JointDebug
            // reports as TouchPx * ResMm.
            for (int r = 1; r <= reachPx; r++)
                if (Touches(ra, rb, w, hgt, r)) { jd.TouchPx = r; break; }
            jd.Joint = jd.TouchPx > 0;
        }
        else jd.Joint = Touches(ra, rb, w, hgt, reachPx);
        jd.Reason = jd.Joint ? "separate parts close together" : "separate, more than 10 mm apart";
        return jd;
    }

    /// <summary>whether material of b lies within r pixels of material of a</summary>
    static bool Touches(bool[] ma, bool[] mb, int w, int h, int r)
    {
        // Two separable passes. A's pixels are first smeared r columns sideways, then b is
        // searched r rows above and below each smeared pixel, which covers a (2r+1)-square around
        // every pixel of a. Example: r=2, a at (10,10), b at (12,8): row 10 is grown over x 8..12,
        // and the column scan at x=12 finds b at row 8.
        var grown = new bool[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!ma[y * w + x]) continue;
                for (int xx = Math.Max(0, x - r); xx <= Math.Min(w - 1, x + r); xx++) grown[y * w + xx] = true;
            }
        // Columns outermost so each grown pixel scans its vertical neighbourhood; the first hit
        // returns at once.
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
            {
                if (!grown[y * w + x]) continue;
                for (int yy = Math.Max(0, y - r); yy <= Math.Min(h - 1, y + r); yy++)
                    if (mb[yy * w + x]) return true;
            }
        return false;
    }

    /// <summary>
    /// Joint test without the touch radius, used by Evaluate.
    /// </summary>
    static bool JointBetween(List<double[]> A, List<double[]> B, double S) => JointInfo(A, B, S, false).Joint;

    /// <summary>a readable report of each part's section and of every pair of parts at a cut</summary>
    public static string JointDebug(Workspace ws, SrcObject so, PlaneFrame F, double S)
    {
        var byPart = new Dictionary<string, List<double[]>>();
        double lo = 0, hi = 0;
        foreach (var s in ObjectShells(ws, so))
        {
            F.Range(s.Mn, s.Mx, ref lo, ref hi);
            // Same straddle test as Evaluate; shells wholly on one side have no section.
            if (hi <= F.D || lo >= F.D) continue;
            var r = Cutter.Split(s.M, F.N, F.D, false, "CAP", null);
            if (!byPart.TryGetValue(s.PartId, out var l)) { l = new List<double[]>(); byPart[s.PartId] = l; }
            l.AddRange(r.Polys);
        }
        var sb = new StringBuilder();
        foreach (var kv in byPart)
        {
            PolyBox(kv.Value, out var x0, out var y0, out var x1, out var y1);
            sb.AppendLine(string.Format(IC, "  part {0}: {1} loop(s), section box {2:F1} x {3:F1} mm",
                kv.Key, kv.Value.Count, (x1 - x0) * S, (y1 - y0) * S));
        }
        var parts = byPart.Keys.ToList();
        for (int i = 0; i < parts.Count; i++)
            for (int j = i + 1; j < parts.Count; j++)
            {
                var jd = JointInfo(byPart[parts[i]], byPart[parts[j]], S, true);
                // Overlap is shown as a share of the smaller part's pixel count, the same base the
                // fused test in JointInfo uses; 0 when either part has no pixels.
                int least = Math.Min(jd.Ca, jd.Cb);
                sb.AppendLine(string.Format(IC, "  parts {0}/{1}: px {2}/{3}, overlap {4} ({5:P1}), raster {6:F2} mm, touch at {7}, -> {8}{9}",
                    parts[i], parts[j], jd.Ca, jd.Cb, jd.Overlap,
                    least > 0 ? (double)jd.Overlap / least : 0.0,
                    jd.ResMm,
                    jd.TouchPx > 0 ? (jd.TouchPx * jd.ResMm).ToString("F1", IC) + " mm" : "-",
                    jd.Reason,
                    jd.Joint ? " [JOINT]" : ""));
            }
        return sb.ToString();
    }

    /// <summary>scanline fill of the polygons (x,y pairs) on a w x h grid</summary>
    static bool[] RasterMaterial(List<double[]> polys, double x0, double y0, double res, int w, int h)
    {
        var grid = new bool[w * h];
        var xs = new List<double>();
        for (int row = 0; row < h; row++)
        {
            // Each row is sampled through its pixel centres.
            double y = y0 + (row + 0.5) * res;
            xs.Clear();
            foreach (var p in polys)
            {
                int n = p.Length / 2;
                // j trails i and starts at the last vertex, so the closing edge of each polygon is
                // included.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double yi = p[2 * i + 1], yj = p[2 * j + 1];
                    // The half-open test counts a vertex shared by two edges once and never picks
                    // a horizontal edge, so yj - yi is never zero here.
                    if (yi > y != yj > y) xs.Add(p[2 * i] + (y - yi) * (p[2 * j] - p[2 * i]) / (yj - yi));
                }
            }
            // Crossings from all loops are sorted together and filled in pairs (even-odd), so a
            // hole loop inside an outer loop leaves a gap.
            xs.Sort();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                // First and last pixel whose centre lies inside the span: with x0=0, res=1 and a
                // span of 2.3..5.6, c0=ceil(1.8)=2 (centre 2.5) and c1=floor(5.1)=5 (centre 5.5).
                int c0 = Math.Max(0, (int)Math.Ceiling((xs[k] - x0) / res - 0.5));
                int c1 = Math.Min(w - 1, (int)Math.Floor((xs[k + 1] - x0) / res - 0.5));
                for (int c = c0; c <= c1; c++) grid[row * w + c] = true;
            }
        }
        return grid;
    }

    /// <summary>
    /// Polygons are flat x,y pairs; an empty list leaves the inverted sentinel box.
    /// </summary>
    static void PolyBox(List<double[]> ps, out double x0, out double y0, out double x1, out double y1)
    {
        x0 = y0 = 1e30; x1 = y1 = -1e30;
        foreach (var p in ps)
            for (int k = 0; k < p.Length; k += 2)
            {
                x0 = Math.Min(x0, p[k]); x1 = Math.Max(x1, p[k]);
                y0 = Math.Min(y0, p[k + 1]); y1 = Math.Max(y1, p[k + 1]);
            }
    }

    /// <summary>
    /// Caps the number of automatic cuts and of grid planes, which also keeps the per-cut bits of
    /// masks within an int; Score also uses it as the cost of each tiny loop.
    /// </summary>
    public const int MaxAutoCuts = 30;

    /// <summary>Score a cut with the object owning the mesh and the measurements behind it.</summary>
    public static PlaneStats EvaluateObject(Workspace ws, SrcObject so, PlaneSpec plane, double S, bool seams = true) =>
        Evaluate(ObjectShells(ws, so), plane.Frame(ws.Info(so.Id)), S, seams ? Seams(ws, so, S) : null);

    public static List<PlaneSpec> Plan(Workspace ws, SrcObject so, double S, JobSettings js, Action<string>? log, CancellationToken ct)
    {
        // check the job first, then size the tower for the object's height and filament count
        CutPipeline.CheckJob(ws, js);
        // The tower is sized for the object's height in mm, capped at the printer's maximum, and
        // for its filament count; the count is cached in the workspace per object.
        CutPipeline.SizeTower(ws.Printer, js, Math.Min(js.MaxHeight, (ws.Info(so.Id).Mx[2] - ws.Info(so.Id).Mn[2]) * S),
            ws.Derived("filaments:" + so.Id, () => CutPipeline.FilamentsOf(so, ws.PartMesh)).Count);
        // A grid that cannot be placed returns null, and planning falls back to the free search.
        if (js.PlanMode == CutPlanMode.Grid)
        {
            var g = GridPlan(ws, so, S, js, log, ct);
            if (g is not null) return g;
            if (log is not null) log($"  {so.Name}: no even grid fits the plate; planning freely instead");
        }
        return AutoPlan(ws, so, S, js, log, ct);
    }

    /// <summary>an even grid over the object: the fewest equal tiles that each fit an empty
    /// plate, or the columns and rows the job asks for</summary>
    public static List<PlaneSpec> GridPlan(Workspace ws, SrcObject so, double S, JobSettings js,
        Action<string>? log, CancellationToken ct)
    {
        var inf = ws.Info(so.Id); double[] mn = inf.Mn, mx = inf.Mx;
        double sx = (mx[0] - mn[0]) * S, sy = (mx[1] - mn[1]) * S, sz = (mx[2] - mn[2]) * S;
        // Usable height and area shrink by the fit margin, and the area also by the connector
        // depth on both sides.
        double hMax = js.MaxHeight - js.FitMarginMm;
        double grow = js.KeyConnector ? js.KeyDepth : 0;
        double fitX = js.UsableX1 - js.UsableX0 - 2 * js.FitMarginMm - 2 * grow;
        double fitY = js.UsableY1 - js.UsableY0 - 2 * js.FitMarginMm - 2 * grow;
        // layers as asked, else as few as the height allows; under full project rules a
        // stacked object is layered by the height left after the connector
        int nz = js.GridLayers > 0 ? js.GridLayers : Math.Max(1, (int)Math.Ceiling(sz / hMax));
        // Example: height 470 mm, hMax 240, connector 10: two layers by default, but full rules
        // divide by 230 and give three.
        if (js.FullProjectRules && js.GridLayers <= 0 && nz > 1) nz = (int)Math.Ceiling(sz / (hMax - grow));
        // With both columns and rows fixed, the fit filter and the pack test no longer reject the
        // grid.
        bool forced = js.GridColumns > 0 && js.GridRows > 0;
        var cand = new List<int[]>();
        for (int nx0 = 1; nx0 <= MaxAutoCuts; nx0++)
            for (int ny0 = 1; ny0 <= MaxAutoCuts; ny0++)
            {
                if (js.GridColumns > 0 && nx0 != js.GridColumns) continue;
                if (js.GridRows > 0 && ny0 != js.GridRows) continue;
                // Counts planes, not tiles: 4 x 3 x 2 tiles need 3 + 2 + 1 = 6 cuts, and the total
                // may not exceed MaxAutoCuts.
                if (nx0 - 1 + ny0 - 1 + nz - 1 > MaxAutoCuts) continue;  // keep counts sane
                double tx0 = sx / nx0, ty0 = sy / ny0;
                // A tile passes if it fits the usable area in either orientation.
                if (!forced && !((tx0 <= fitX && ty0 <= fitY) || (tx0 <= fitY && ty0 <= fitX))) continue;
                cand.Add(new[] { nx0, ny0 });
            }
        // fewest tiles first, then the squarest
        cand = cand.OrderBy(c => c[0] * c[1])
            .ThenBy(c => Math.Abs(Math.Log(sx / c[0] / Math.Max(1e-9, sy / c[1])))).Take(8).ToList();
        // a grid only qualifies if every tile (grown by the connector) also fits an
        // empty plate; a grid asked for by columns and rows is used even when it does not
        var packer = new Packer(js);
        var shells = ObjectShells(ws, so);
        foreach (var c in cand)
        {
            ct.ThrowIfCancellationRequested();
            // Planes come X first, then Y, then Z, evenly spaced over the object's box.
            var planes = GridPlanes(mn, mx, c[0], c[1], nz);
            // A 1 x 1 x 1 grid has no planes; the object is returned uncut without a pack test.
            if (planes.Count == 0) return planes;
            // Each grid cell's meshes are checked on an empty plate; with a connector, the tile is
            // replaced by its bounding box grown by the connector depth.
            bool packs = CutCells(shells, planes).All(t => packer.FitsEmptyPlate(
                grow > 0 ? new List<Mesh> { Grown(t, grow / S) } : t, S));
            // The trial cuts are dropped, and these shared collections are emptied after every
            // candidate whether or not it is kept.
            PaintRefs.Str.Clear(); PaintRefs.Geo.Clear();
            if (packs || forced)
            {
                if (log is not null) log(string.Format(IC, "  {0}: even grid of {1} x {2}{3} tiles, each {4:F0} x {5:F0} x {6:F0} mm{7}",
                    so.Name, c[0], c[1], nz > 1 ? " x " + nz : "", sx / c[0], sy / c[1], sz / nz,
                    packs ? "" : " (forced; some tiles do not fit an empty plate)"));
                // The first qualifying candidate wins, which by the sort order is the one with the
                // fewest tiles.
                return planes;
            }
            if (log is not null) log(string.Format(IC, "  {0}: a {1} x {2} grid does not fit an empty plate once packed; trying more tiles",
                so.Name, c[0], c[1]));
        }
        // null tells Plan that no grid among the eight best candidates fits.
        return null;
    }

    /// <summary>the mesh with the connector depth added all round, for measuring a printed tile</summary>
    static Mesh Grown(List<Mesh> ms, double g)
    {
        // Box around all the tile's meshes.
        var mn = new[] { 1e30, 1e30, 1e30 }; var mx = new[] { -1e30, -1e30, -1e30 };
        foreach (var m in ms) { m.BBox(out var a, out var b);
            for (int k = 0; k < 3; k++) { mn[k] = Math.Min(mn[k], a[k]); mx[k] = Math.Max(mx[k], b[k]); } }
        // Grown sideways in x and y only; height is left as it is.
        return Features.Box(mn[0] - g, mn[1] - g, mn[2], mx[0] + g, mx[1] + g, mx[2], null);
    }

    /// <summary>plane stack that evenly divides the bounding box into nx*ny*nz</summary>
    static List<PlaneSpec> GridPlanes(double[] mn, double[] mx, int nx, int ny, int nz)
    {
        var p = new List<PlaneSpec>();
        int[] n = { nx, ny, nz };
        for (int ax = 0; ax < 3; ax++)
            for (int i = 1; i < n[ax]; i++)
                p.Add(new PlaneSpec { Axis = ax, Pos = mn[ax] + (mx[ax] - mn[ax]) * i / n[ax] });
        return p;
    }

    /// <summary>split a mesh by an ordered list of planes into the grid cells</summary>
    static List<List<Mesh>> CutCells(List<ShellRef> shells, List<PlaneSpec> planes)
    {
        // start with all shells in one cell
        var cells = new Dictionary<int, List<Mesh>> { [0] = shells.Select(s => s.M).ToList() };
        // Bit i of a cell's key is set when the cell lies on the positive side of plane i, so k
        // planes give up to 2^k cells.
        for (int i = 0; i < planes.Count; i++)
        {
            var plane = new double[3]; plane[planes[i].Axis] = 1;
            var next = new Dictionary<int, List<Mesh>>();
            foreach (var kv in cells)
                foreach (var m in kv.Value)
                {
                    m.BBox(out var bmn, out var bmx);
                    int ax = planes[i].Axis; double pos = planes[i].Pos;
                    // Meshes wholly on one side move on unchanged, without a split.
                    if (bmx[ax] <= pos) Add(next, kv.Key, m);
                    else if (bmn[ax] >= pos) Add(next, kv.Key | 1 << i, m);
                    else
                    {
                        // Each plane gets its own cap tag, and empty halves (no triangles) are
                        // dropped.
                        var r = Cutter.Split(m, plane, pos, true, "CAP:" + i, null);
                        if (r.Neg.NT > 0) Add(next, kv.Key, r.Neg);
                        if (r.Pos.NT > 0) Add(next, kv.Key | 1 << i, r.Pos);
                    }
                }
            cells = next;
        }
        return cells.Values.ToList();
    }

    static void Add(Dictionary<int, List<Mesh>> d, int key, Mesh m)
    {
        if (!d.TryGetValue(key, out var l)) { l = new List<Mesh>(); d[key] = l; }
        l.Add(m);
    }

    /// <summary>
    /// Greedy breadth-first splitting. A cell's Mask marks which earlier cuts bound it and Value
    /// which side of each it is on, and every new cut stores its cell's pair as CondMask/CondValue
    /// so it applies only inside that region.
    /// </summary>
    public static List<PlaneSpec> AutoPlan(Workspace ws, SrcObject so, double S, JobSettings js, Action<string>? log, CancellationToken ct)
    {
        var plan = new List<PlaneSpec>();
        var pk = new Packer(js);
        var q = new Queue<Cell>();
        var info = ws.Info(so.Id);
        // Object centre, passed to PlaneFrame.Make for tilted planes.
        var center = new[] { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2, (info.Mn[2] + info.Mx[2]) / 2 };
        SeamIndex seam = null;
        // The seam index is built only when seams affect the score.
        if (js.SeamPreference > 0)
        {
            log?.Invoke("  indexing edges and color boundaries ...");
            seam = Seams(ws, so, S);
        }
        // Root cell: the whole object, bounded by no cuts.
        q.Enqueue(new Cell { Mask = 0, Value = 0, Shells = ObjectShells(ws, so) });
        double hMax = js.MaxHeight - js.FitMarginMm;
        double fitX = js.UsableX1 - js.UsableX0 - 2 * js.FitMarginMm;
        double fitY = js.UsableY1 - js.UsableY0 - 2 * js.FitMarginMm;
        double fitBig = Math.Max(fitX, fitY), fitSmall = Math.Min(fitX, fitY);
        // Stops when every region fits or MaxAutoCuts cuts are planned; regions left in the queue
        // are reported after the loop.
        while (q.Count > 0 && plan.Count < MaxAutoCuts)
        {
            ct.ThrowIfCancellationRequested();
            var cell = q.Dequeue();
            // Cells with no shells are dropped.
            if (cell.Shells.Count == 0) continue;
            Bounds(cell.Shells, out var mn, out var mx);
            var sz = new[] { (mx[0] - mn[0]) * S, (mx[1] - mn[1]) * S, (mx[2] - mn[2]) * S };
            bool tall = sz[2] > hMax;
            // a piece that already fits an empty plate is left whole; a piece taller
            // than the printer is always cut, and then along its height
            if (!tall && pk.FitsEmptyPlate(cell.Shells.Select(s => s.M).ToList(), S)) continue;
            // pick the cut that keeps the fewest pieces and the least waste
            int[] axes = tall ? new[] { 2 } : new[] { 0, 1 };
            double best = double.MaxValue;
            double bestPos = 0; int bestAx = -1;
            PlaneStats bestStats = null;
            double bestTx = 0, bestTy = 0;
            foreach (var ax in axes)
            {
                ct.ThrowIfCancellationRequested();
                double extent = sz[ax];
                // Target piece length along the axis: the usable height for Z. For X or Y it is
                // the long plate side when the piece's other horizontal size already fits the
                // short side, else the short side. Example: fitX 250, fitY 200, piece 400 x 180,
                // cut along X: 180 ≤ 200, so 250.
                double cut = ax == 2 ? hMax
                    : (ax == 0 ? sz[1] : sz[0]) <= fitSmall ? fitBig : fitSmall;
                double lo, hi;
                // Search window: 35-65 % of a piece that already fits, the overlap of both pieces
                // fitting when up to two lengths, else 60-100 % of one length. For 400 mm with
                // 250: 150..250.
                if (extent <= cut) { lo = extent * 0.35; hi = extent * 0.65; }
                else if (extent <= 2 * cut) { lo = extent - cut; hi = cut; }
                else { lo = cut * 0.6; hi = cut; }
                // neither side of a cut comes out shorter than the minimum piece size,
                // or 30 % of the piece if that is less
                double floor = Math.Min(js.MinPieceMm, extent * 0.3);
                // Neither side may come out shorter than floor; with MinPieceMm 20 and 400 mm,
                // floor is 20 and the window stays 150..250.
                double minMm = Math.Max(lo, floor);
                double maxMm = Math.Min(hi, extent - floor);
                // An empty window collapses to its midpoint, so one position is still scored.
                if (maxMm < minMm) { minMm = maxMm = (minMm + maxMm) / 2; }
                // About 40 samples but at least 1 mm apart: 150..250 gives steps of 2.5 mm and 41
                // samples.
                double step = Math.Max(1.0, (maxMm - minMm) / 40.0);
                var scored = new List<Tuple<double, double, PlaneStats>>();
                for (double t = minMm; t <= maxMm + 1e-9; t += step)
                    scored.Add(Score(cell.Shells, ax, mn[ax] + t / S, S, extent, t, js, fitSmall, fitBig, hMax, plan, seam, center));
                // Earlier untilted cuts on this axis that fall inside the window are also scored,
                // so Score's reuse bonus can line cuts up across regions.
                foreach (var r in plan.Where(p => p.Axis == ax && !p.Tilted).ToList())
                {
                    double t = (r.Pos - mn[ax]) * S;
                    if (t < minMm - 1e-6 || t > maxMm + 1e-6) continue;
                    scored.Add(Score(cell.Shells, ax, r.Pos, S, extent, t, js, fitSmall, fitBig, hMax, plan, seam, center));
                }
                var pick = scored.OrderBy(x => x.Item1).First();
                double mid = (pick.Item2 - mn[ax]) * S;
                // Finer pass around the best sample, within one step either side, in steps of
                // step/6 but no finer than 0.25 mm.
                for (double t = Math.Max(minMm, mid - step); t <= Math.Min(maxMm, mid + step) + 1e-9;
                    t += Math.Max(0.25, step / 6))
                {
                    var s2 = Score(cell.Shells, ax, mn[ax] + t / S, S, extent, t, js, fitSmall, fitBig, hMax, plan, seam, center);
                    if (s2.Item1 < pick.Item1) pick = s2;
                }
                // when the job allows it, try tilting the best cut
                double bestTxThis = 0, bestTyThis = 0;
                if (js.AutoPlanTiltDeg > 0)
                {
                    // Tilts are capped at 45 degrees; with a limit of 20 the step is 5, giving a 9
                    // x 9 grid of angle pairs without the untilted one.
                    double g = Math.Min(45, js.AutoPlanTiltDeg);
                    double step2 = Math.Max(2.5, g / 4);
                    for (double tx = -g; tx <= g + 1e-9; tx += step2)
                        for (double ty = -g; ty <= g + 1e-9; ty += step2)
                        {
                            // The untilted plane was already scored in the passes above.
                            if (tx == 0 && ty == 0) continue;
                            ct.ThrowIfCancellationRequested();
                            var st = Score(cell.Shells, ax, pick.Item2, S, extent,
                                (pick.Item2 - mn[ax]) * S, js, fitSmall, fitBig, hMax, plan, seam, center, tx, ty);
                            if (st.Item1 < pick.Item1) { pick = st; bestTxThis = tx; bestTyThis = ty; }
                        }
                }
                if (pick.Item1 < best)
                { best = pick.Item1; bestPos = pick.Item2; bestAx = ax; bestStats = pick.Item3; bestTx = bestTxThis; bestTy = bestTyThis; }
            }
            // A region with no usable cut is left as it is, and no plane is added for it.
            if (bestAx < 0 || bestStats is null || bestStats.Loops == 0) { log?.Invoke("  planner: no usable cut found for a piece of " + so.Name); continue; }
            int idx = plan.Count;
            // The new plane's index is its bit in the child cells' masks; the region's condition
            // limits where it applies.
            plan.Add(new PlaneSpec { Axis = bestAx, Pos = bestPos, TiltA = bestTx, TiltB = bestTy, CondMask = cell.Mask, CondValue = cell.Value });
            log?.Invoke(string.Format(IC, "  {0}: cut {1} at {2:F1} mm{3} - {4}", so.Name, "XYZ"[bestAx], (bestPos - mn[bestAx]) * S,
                bestTx != 0 || bestTy != 0 ? string.Format(IC, " tilted {0:F0}/{1:F0} deg", bestTx, bestTy) : "", bestStats.Text));
            // Both children are bounded by the new cut; a is the negative side (bit clear), b the
            // positive side (bit set).
            var a = new Cell { Mask = cell.Mask | 1 << idx, Value = cell.Value, Shells = new List<ShellRef>() };
            var b = new Cell { Mask = cell.Mask | 1 << idx, Value = cell.Value | (1 << idx), Shells = new List<ShellRef>() };
            var axPlane = new double[3]; axPlane[bestAx] = 1;
            foreach (var meshRef in cell.Shells)          // cells carry their parts
            {
                // Shells are sorted by their stored boxes; only straddling ones are split, with
                // the halves keeping their part id.
                if (meshRef.Mx[bestAx] <= bestPos) a.Shells.Add(meshRef);
                else if (meshRef.Mn[bestAx] >= bestPos) b.Shells.Add(meshRef);
                else
                {
                    var r = Cutter.Split(meshRef.M, axPlane, bestPos, true, "CAP:" + idx, null);
                    if (r.Neg.NT > 0) a.Shells.Add(Ref(meshRef.PartId, r.Neg));
                    if (r.Pos.NT > 0) b.Shells.Add(Ref(meshRef.PartId, r.Pos));
                }
            }
            Bounds(a.Shells, out var amn, out var amx); Bounds(b.Shells, out var bmn2, out var bmx2);
            double extent2 = mx[bestAx] - mn[bestAx];
            // A child is queued only if the cut made it shorter along the cut axis, so a cut that
            // leaves a piece unchanged cannot be planned over and over.
            if (a.Shells.Count > 0 && amx[bestAx] - amn[bestAx] < extent2 - 1e-6) q.Enqueue(a);
            else if (a.Shells.Count > 0) log?.Invoke($"  planner: cut did not shrink a piece; stopping there");
            if (b.Shells.Count > 0 && bmx2[bestAx] - bmn2[bestAx] < extent2 - 1e-6) q.Enqueue(b);
            else if (b.Shells.Count > 0) log?.Invoke($"  planner: cut did not shrink a piece; stopping there");
        }
        if (q.Count > 0) log?.Invoke($"  {so.Name}: automatic planning stops at {MaxAutoCuts} cuts; some pieces may still be too big for a plate");
        PaintRefs.Str.Clear(); PaintRefs.Geo.Clear();
        return plan;
    }

    /// <summary>
    /// Lower cost is better; it returns the cost, the position in model units and the stats of the
    /// cut. US and UL are the short and long plate sides and H the usable height.
    /// </summary>
    static Tuple<double, double, PlaneStats> Score(List<ShellRef> shells, int ax, double posLocal,
        double S, double L, double tMm, JobSettings js, double US, double UL, double H, List<PlaneSpec> existing,
        SeamIndex seam, double[] center, double tiltA = 0, double tiltB = 0)
    {
        var frame = PlaneFrame.Make(ax, posLocal, tiltA, tiltB, center);
        var st = Evaluate(shells, frame, S, seam);
        double cost = 0;
        // Tilting costs 120 plus 4 per degree: 10 and 5 degrees add 180.
        if (tiltA != 0 || tiltB != 0) cost += 120 + (Math.Abs(tiltA) + Math.Abs(tiltB)) * 4;
        // A plane that misses all material is practically ruled out.
        if (st.Loops == 0) cost += 100000;
        // cutting through a joint between separate parts weighs heavily
        if (js.AvoidJoints) cost += st.JointRisk * 1500;
        // tiny section loops
        cost += st.TinyLoops * MaxAutoCuts;
        // parts the cut only grazes
        cost += st.GrazedParts * 900;
        // Each estimated plate-sized piece on either side costs 400, so cuts that leave fewer
        // remaining pieces win.
        cost += (EstPieces(st.NegSizeMm, US, UL, H) + EstPieces(st.PosSizeMm, US, UL, H)) * 400;
        double rest = Math.Min(tMm, L - tMm);
        // Each millimetre the shorter side lacks below MinPieceMm costs 10.
        if (rest < js.MinPieceMm) cost += (js.MinPieceMm - rest) * 10;
        // Larger sections are rewarded, up to 100 at 20000 mm².
        cost -= Math.Min(st.AreaMm2, 20000) / 200.0;
        // Off-centre cuts pay by their share of the length, weighted 250 for Z and 20 for X/Y: a Z
        // cut a quarter off centre adds 62.5.
        cost += Math.Abs(tMm - L / 2) / Math.Max(1, L) * (ax == 2 ? 250 : 20);
        // Bonus for matching an existing untilted cut on this axis within 0.75 mm.
        if (existing is not null && existing.Any(p => p.Axis == ax && !p.Tilted && Math.Abs(p.Pos - posLocal) * S < 0.75)) cost -= 150;
        // Reward grows with the job's seam preference and the share of the perimeter hidden by
        // seams.
        if (seam is not null) cost -= js.SeamPreference * st.SeamFraction * 600;
        return Tuple.Create(cost, posLocal, st);
    }

    // rough number of plate-sized pieces a box of this size needs
    static int EstPieces(double[] sz, double US, double UL, double H)
    {
        // An empty side, sized 0 by Evaluate, needs no pieces.
        if (sz[0] <= 0 && sz[1] <= 0 && sz[2] <= 0) return 0;
        double big = Math.Max(sz[0], sz[1]), small = Math.Min(sz[0], sz[1]);
        int layers = (int)Math.Ceiling(sz[2] / H);
        // Example: 600 x 300 x 100 with UL 250, US 200, H 240 gives 1 layer times 3 x 2 tiles, so
        // 6 pieces.
        int tiles = (int)(Math.Ceiling(big / UL) * Math.Ceiling(small / US));
        return Math.Max(1, layers) * Math.Max(1, tiles);
    }
}
