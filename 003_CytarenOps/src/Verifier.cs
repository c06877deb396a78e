/*
 * Checks a packed project archive and reports placement, mesh and paint problems as text lines.
 * Run extracts the archive into a temporary cache folder, loads its objects, and reads plate
 * assignments, wipe tower positions and bed exclusion areas from the metadata. It then moves each
 * checked mesh into its plate's local frame and checks open edges, volume and paint strings. Each
 * mesh is rasterised into a one-unit occupancy grid to catch overlaps, keep-out cells and tower
 * contact. Errors are counted in the report, lines go to the log at the end, and the folder is
 * removed even when checking throws.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using Cytaren.Core;
using Cytaren.Formats;
using static System.StringComparison;

namespace Cytaren.Ops;

public static class Verifier {
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Matrices hold 12 values: a row-major 3×3 linear part, then a translation at indices 9–11,
    /// applied to row vectors as p·R+t. The result's linear part is a·b, and its translation is a's
    /// translation passed through b's linear part plus b's translation.
    /// </summary>
    static double[] Compose(double[] a, double[] b) { // apply a first, then b
        var o = new double[12];
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++) for (int k = 0; k < 3; k++) o[3 * r + c] += a[3 * r + k] * b[3 * k + c];
        for (int c = 0; c < 3; c++) {
            o[9 + c] = b[9 + c];
            for (int k = 0; k < 3; k++) o[9 + c] += a[9 + k] * b[3 * k + c];
        }
        return o;
    }

    public static VerifyReport Run(string file, JobSettings js, Action<string> log,
        IDictionary<string, int> inheritedOpen = null) {
        var rep = new VerifyReport();
        // A random 8-character suffix gives each run its own folder, which is deleted in finally.
        string dir = Path.Combine(Workspace.CacheFolder, "verify_" + Guid.NewGuid().ToString("N")[..8]);
        ZipFile.ExtractToDirectory(file, dir, true);
        try {
            var objs = Project.Load(dir);
            var mx = new XmlDocument(); mx.Load(Path.Combine(dir, "Metadata", "model_settings.config"));
            var objPlate = new Dictionary<string, int>();
            var plateNodes = mx.SelectNodes("/config/plate");
            foreach (XmlElement pl in plateNodes) {
                int plateId = int.Parse(((XmlElement)pl.SelectSingleNode("metadata[@key='plater_id']")).GetAttribute("value"), IC);
                // plater_id is 1-based in the file, so objects map to 0-based plate indices; an
                // object listed on two plates keeps the last one.
                foreach (XmlElement mi in pl.SelectNodes("model_instance/metadata[@key='object_id']")) objPlate[mi.GetAttribute("value")] = plateId - 1;
            }
            int nPlates = plateNodes.Count;
            rep.Plates = nPlates; rep.Objects = objs.Count;
            int cols = Packer.ColumnCount(nPlates);
            string ps = File.ReadAllText(Path.Combine(dir, "Metadata", "project_settings.config"));
            // Takes the first array for the key and parses each quoted entry with the invariant
            // culture; a missing key yields an empty list.
            List<double> Nums(string key) => Regex.Matches(Regex.Match(ps, "\"" + key + "\": \\[([^\\]]*)\\]").Groups[1].Value, "\"([^\"]+)\"")
                .Cast<Match>().Select(x => double.Parse(x.Groups[1].Value, IC)).ToList();
            var twX = Nums("wipe_tower_x");
            var twY = Nums("wipe_tower_y");
            if (js.FullProjectRules) {
                double heightAbove = 0; var rulesFils = new HashSet<int>();
                // Only objects with an item transform count here. Pin and coupon objects add no
                // filaments but can still set the tallest height, which SizeTower receives along
                // with the filament count before the placement checks run.
                foreach (var o in objs.Where(o => o.ItemM != null)) {
                    string nm = o.Name ?? "";
                    if (!nm.StartsWith("Alignment_Pins", Ordinal) && !nm.StartsWith("Fit_Test_Coupons", Ordinal))
                        rulesFils.UnionWith(CutPipeline.FilamentsOf(o, c => Project.GetMesh(dir, c)));
                    bool tiered = o.Comps.Any(o.IsPrinted);
                    double lo = 1e30, hi = -1e30;
                    foreach (var c in o.Comps) { if (tiered && !o.IsPrinted(c)) continue;
                        Project.GetMesh(dir, c).Transformed(Compose(c.M, o.ItemM)).BBox(out var a, out var b); lo = Math.Min(lo, a[2]); hi = Math.Max(hi, b[2]); }
                    if (hi > lo) heightAbove = Math.Max(heightAbove, hi - lo);
                }
                CutPipeline.SizeTower(Workspace.ReadPrinter(Path.Combine(dir, "Metadata", "project_settings.config")), js,
                    heightAbove, rulesFils.Count);
            }
            // Tower checks need one x and one y per plate, and any count mismatch turns them off
            // rather than indexing past the lists.
            bool towerRules = js.PrimeTower && twX.Count == nPlates && twY.Count == nPlates;
            int W = (int)Math.Ceiling(js.BedW), D = (int)Math.Ceiling(js.BedD);
            var grid = new int[nPlates][,];
            // Each grid cell stores the id of the last object drawn into it, and 0 means empty.
            for (int i = 0; i < nPlates; i++) grid[i] = new int[W, D];
            bool[,] forbidden = null;
            if (js.KeepOuts != null && js.KeepOuts.Count > 0) {
                forbidden = new bool[W, D];
                foreach (var b in js.KeepOuts.Where(b => b != null && b.Length >= 4)) {
                    // Keep-outs are [x0,y0,x1,y1]; floor and ceil widen each one to every partly
                    // covered cell, clipped to the bed.
                    for (int gx = Math.Max(0, (int)Math.Floor(b[0])); gx < Math.Min(W, (int)Math.Ceiling(b[2])); gx++)
                        for (int gy = Math.Max(0, (int)Math.Floor(b[1])); gy < Math.Min(D, (int)Math.Ceiling(b[3])); gy++)
                            forbidden[gx, gy] = true;
                }
            }
            // The bed's no-go areas as plater sees them
            var badZones = new List<double[]>();
            var be = Regex.Matches(Regex.Match(ps, "\"bed_exclude_area\": \\[([^\\]]*)\\]").Groups[1].Value, "\"([-\\d.]+)x([-\\d.]+)\"")
                .Cast<Match>().Select(x => new[] { double.Parse(x.Groups[1].Value, IC), double.Parse(x.Groups[2].Value, IC) }).ToList();
            // Exclusion points come in groups of four corners, and each group becomes its bounding
            // box. Boxes with zero width or height are skipped, and trailing points short of four
            // are ignored.
            for (int i = 0; i + 3 < be.Count; i += 4) {
                var z = be.Skip(i).Take(4).ToList();
                if (z.Max(q => q[0]) > z.Min(q => q[0]) && z.Max(q => q[1]) > z.Min(q => q[1]))
                    badZones.Add(new[] { z.Min(q => q[0]), z.Min(q => q[1]), z.Max(q => q[0]), z.Max(q => q[1]) });
            }
            int id = 0;
            foreach (var o in objs) {
                // Incrementing first makes ids start at 1, so they never equal the empty value 0.
                id++;
                if (!objPlate.TryGetValue(o.Id, out int pi)) { rep.Lines.Add($"ERROR object not on a plate: {o.Name}"); rep.Errors++; continue; }
                int col = pi % cols, row = pi / cols;
                // Plates sit in rows of cols with a pitch of 1.2× the bed, and rows run toward
                // negative Y; subtracting the offset gives plate-local coordinates. For example,
                // cols 3, plate index 5 and a 200×200 bed give col 2, row 1, offX 480 and offY
                // -240.
                double offX = col * js.BedW * 1.2, offY = -row * js.BedD * 1.2;
                double[] lo = { 1e30, 1e30, 1e30 }, hi = { -1e30, -1e30, -1e30 };
                int overlap = 0, freetouch = 0, nogo = 0, nogoTouch = 0;
                bool pinObj = (o.Name ?? "").StartsWith("Alignment_Pins", Ordinal);
                // When any component is printed only printed ones are checked, matching the height
                // pass above.
                int notes = 0; var printedComps = o.Comps.Any(o.IsPrinted);
                foreach (var comp in o.Comps) { if (printedComps && !o.IsPrinted(comp)) continue;
                    var m0 = Project.GetMesh(dir, comp);
                    // Open edges are counted on the untransformed mesh and summed over the
                    // object's components.
                    int comps = m0.OpenEdges(); notes += comps;
                    var m = m0.Transformed(Compose(comp.M, o.ItemM));
                    double vol = m.Volume();
                    // Dividing by 1000 takes mm³ to cm³.
                    if (pinObj) rep.PinsVolumeCm3 += vol / 1000.0; else rep.PiecesVolumeCm3 += vol / 1000.0;
                    foreach (string p in m0.P) if (p != null && !PaintGeo.Valid(p)) rep.BadPaint++;
                    if (m0.Other != null) foreach (var pb in m0.Other) if (pb != null && ((pb.Supports != null && !PaintGeo.Valid(pb.Supports)) || (pb.Seam != null && !PaintGeo.Valid(pb.Seam)))) rep.BadPaint++;
                    if (vol <= 0) { rep.Lines.Add($"ERROR {o.Name}: open edges {comps}, volume {vol.ToString("F0", IC)}"); rep.Errors++; }
                    if (badZones.Count > 0) {
                        var hull0 = new List<double[]>(m.NV);
                        for (int i = 0; i < m.V.Count; i += 3) hull0.Add(new[] { m.V[i] - offX, m.V[i + 1] - offY });
                        var hull0h = Packer.HullOf(hull0);
                        // Exclusion boxes are padded by .05 so an outline that merely touches one
                        // still counts; nogo counts components, not cells.
                        if (badZones.Any(b => Packer.HullHits(hull0h, 0, 0, new[] { b[0] - .05, b[1] - .05, b[2] + .05, b[3] + .05 }))) nogo++;
                    }
                    for (int i = 0; i < m.V.Count; i += 3) {
                        double x = m.V[i] - offX, y = m.V[i + 1] - offY, z = m.V[i + 2];
                        lo[0] = Math.Min(lo[0], x); hi[0] = Math.Max(hi[0], x);
                        lo[1] = Math.Min(lo[1], y); hi[1] = Math.Max(hi[1], y);
                        lo[2] = Math.Min(lo[2], z); hi[2] = Math.Max(hi[2], z);
                    }
                    var gridi = grid[pi];
                    for (int t = 0; t < m.T.Count; t += 3) {
                        int va = 3 * m.T[t], vb = 3 * m.T[t + 1], vc = 3 * m.T[t + 2];
                        double ax = m.V[va] - offX, ay = m.V[va + 1] - offY, bx = m.V[vb] - offX, by = m.V[vb + 1] - offY, cx = m.V[vc] - offX, cy = m.V[vc + 1] - offY;
                        int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)))), maxX = Math.Min(W - 1, (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx))));
                        int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)))), maxY = Math.Min(D - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy))));
                        for (int py = minY; py <= maxY; py++) for (int px = minX; px <= maxX; px++) {
                            double qx = px + .5, qy = py + .5;
                            double d1 = (bx - qx) * (cy - qy) - (cx - qx) * (by - qy), d2 = (cx - qx) * (ay - qy) - (ax - qx) * (cy - qy), d3 = (ax - qx) * (by - qy) - (bx - qx) * (ay - qy);
                            // A cell is covered when its centre gives the same sign against all
                            // three edges, which works for either winding. The cell holding vertex
                            // a is kept regardless, so slivers thinner than a cell still mark
                            // something.
                            if (!(d1 >= 0 && d2 >= 0 && d3 >= 0 || d1 <= 0 && d2 <= 0 && d3 <= 0) && !(px == (int)ax && py == (int)ay)) continue;
                            // Cells already owned by this object's earlier components are not
                            // overlap. Counts are per triangle-cell visit, so one shared cell can
                            // add several times.
                            if (gridi[px, py] != 0 && gridi[px, py] != id) overlap++; gridi[px, py] = id;
                            if (forbidden != null && forbidden[px, py]) freetouch++;
                            // The tower footprint starts TowerInsetMm before the plate's tower
                            // position and spans TowerW by TowerD, half-open on the far sides.
                            if (towerRules && px >= twX[pi] - js.TowerInsetMm && px < twX[pi] - js.TowerInsetMm + js.TowerW && py >= twY[pi] - js.TowerInsetMm && py < twY[pi] - js.TowerInsetMm + js.TowerD) nogoTouch++;
                        }
                    }
                }
                if (notes > 0) {
                    // Open edges are only a note when the caller reports at least as many for the
                    // same name in the source model.
                    if (inheritedOpen != null && o.Name != null && inheritedOpen.TryGetValue(o.Name, out int already) && notes <= already)
                        rep.Lines.Add($"NOTE {o.Name}: {notes} open edges, all already open in the source model");
                    else { rep.Lines.Add($"ERROR {o.Name}: open edges {notes}"); rep.Errors++; }
                }
                // X and Y must lie in the usable area within .01, the lowest point within .05 of
                // the bed, and the top at most .01 over MaxHeight.
                bool bounds = lo[0] >= js.UsableX0 - .01 && hi[0] <= js.UsableX1 + .01 && lo[1] >= js.UsableY0 - .01 && hi[1] <= js.UsableY1 + .01 && Math.Abs(lo[2]) < .05 && hi[2] <= js.MaxHeight + .01;
                rep.Lines.Add(string.Format(IC, "plate {0,2}  {1}: X[{2:F1},{3:F1}] Y[{4:F1},{5:F1}] Z[{6:F2},{7:F1}] {8}{9}{10}{11}{12}",
                    pi + 1, o.Name, lo[0], hi[0], lo[1], hi[1], lo[2], hi[2],
                    bounds ? "ok" : "OUT OF BOUNDS", overlap > 0 ? $" OVERLAP {overlap}" : "", nogoTouch > 0 ? $" TOWER {nogoTouch}" : "",
                    nogo > 0 ? " NO-GO AREA: its outline touches the bed's exclusion area, Bambu Studio will refuse this plate" : "",
                    freetouch > 0 ? $" NO-GO AREA {freetouch}" : ""));
                // Each failing object adds one error, however many problems its line lists.
                if (!bounds || overlap > 0 || nogoTouch > 0 || freetouch > 0 || nogo > 0) rep.Errors++;
            }
            if (rep.BadPaint > 0) { rep.Errors++; rep.Lines.Add($"ERROR malformed paint strings: {rep.BadPaint}"); }
            rep.Lines.Add(string.Format(IC, "{0} objects on {1} plates, pieces {2:F0} cm3, connectors {3:F1} cm3, {4} error(s)",
                rep.Objects, rep.Plates, rep.PiecesVolumeCm3, rep.PinsVolumeCm3, rep.Errors));
            if (log != null) foreach (var l in rep.Lines) log(l);
        } finally { Project.Forget(dir); try { Directory.Delete(dir, true); } catch { } }
        return rep;
    }
}
