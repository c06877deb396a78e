/*
 * Slices each requested plate of a project file with Bambu Studio's command line, then reads the
 * G-code it wrote to check the object gaps, the gaps to the prime tower and each nozzle's reach.
 * Run walks the plates in order: it calls Slice, which runs the process, retries once and waits
 * for a complete result.json. Run then reads time and filament weight from result.json and hands
 * the G-code to Measure. Measure uses ParseMove and Line to draw the extruding moves into a 0.1 mm
 * label grid, widens them, compares border cells in 2 mm blocks, and fills a PlateReport that
 * Report collects.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Cytaren.Formats;

namespace Cytaren.Ops.Arrange;

// Check that what will be printed is what was planned: each plate of the
// file as uploaded is sliced in Bambu Studio, and the positions are read
// back out of the G-code it wrote.
public static class Verify {
    // --- Bambu Studio ---------------------------------------------------------

    // The configured bambu-studio.exe first, then the usual install folders.
    public static string FindBambu() {
        // The configured path is read inside a try, so any exception while resolving it falls back
        // to the fixed install folders.
        try {
            var p = BambuStudio.Exe;
            if (File.Exists(p)) return p;
        } catch { }
        foreach (var p in new[] {
            @"C:\Program Files\Bambu Studio\bambu-studio.exe",
            @"C:\Program Files\BambuStudio\bambu-studio.exe" })
            if (File.Exists(p)) return p;
        // Null means not found; Run then records an error on every plate instead of throwing.
        return null;
    }

    // --- result ---------------------------------------------------------------

    // Slice each requested plate and say where its objects printed.
    public static Report Run(string file, ArrangeProject proj, IEnumerable<int> plates,
        PackSettings s, Action<string> log = null, CancellationToken ct = default,
        string exe = null, IProgress<double> progress = null) {
        // A no-op logger, so the log calls below need no null checks.
        log ??= _ => { };
        var rep = new Report();
        exe ??= FindBambu();
        // Duplicates are dropped and plates sorted ascending, so each plate slices once; the
        // progress fraction is measured against this count.
        var list = plates.Distinct().OrderBy(x => x).ToList();
        // The uploaded file's plate count is read once and checked against ProjectFile.MaxPlates
        // for every plate.
        int uploaded = ProjectFile.PlateCount(file), done = 0;
        foreach (var p in list) {
            ct.ThrowIfCancellationRequested();
            var pr = new PlateReport { Plate = p };
            rep.Plates.Add(pr);
            // The plate still gets a report with Ok left false, so Report.Ok comes out false.
            if (exe == null) {
                pr.Error = "Bambu Studio is not installed (bambu-studio.exe not found)";
                pr.Lines.Add("verify plate " + p + ": " + pr.Error);
                continue;
            }
            // A project with too many plates is not sliced at all.
            if (uploaded > ProjectFile.MaxPlates) {
                pr.Error = ProjectFile.TooManyPlates(uploaded);
                pr.Lines.Add("verify plate " + p + ": " + pr.Error);
                continue;
            }
            // May be null; then no filament map is passed and Bambu Studio chooses.
            var pl = proj.PlateById(p);
            // A fresh folder per plate with an 8-hex-digit random suffix keeps one slice's
            // result.json and G-code apart from another's; the finally block deletes it.
            var od = Path.Combine(Workspace.CacheFolder, "verify_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(od);
            // A cancellation propagates and stops the whole run; any other exception becomes this
            // plate's error and the loop goes on. The folder is deleted and progress advanced in
            // every case, including each continue.
            try {
                log("slicing plate " + p + " in Bambu Studio...");
                // Plate number and output folder go first; the project file is appended last.
                var args = "--slice " + p + " --outputdir \"" + od + "\"";
                // A manual filament map goes in explicitly; otherwise
                // Bambu Studio picks one.
                if (pl != null && pl.ManualMap && pl.Maps.Length > 0)
                    args += " --filament-map " + string.Join(",", pl.Maps);
                // Quoted so a path with spaces stays one argument.
                args += " \"" + file + "\"";
                var watch = Stopwatch.StartNew();
                // Null means result.json is complete; otherwise the message is the plate's error
                // and result.json is not read.
                var err = Slice(exe, args, od, ct);
                var rj = Path.Combine(od, "result.json");
                if (err != null) { pr.Error = err; pr.Lines.Add("verify plate " + p + ": " + err); continue; }
                using (var d = JsonDocument.Parse(File.ReadAllText(rj))) {
                    var r = d.RootElement;
                    // A missing return_code counts as -1 and is handled as a refusal.
                    int code = r.TryGetProperty("return_code", out var v) ? v.GetInt32() : -1;
                    if (code != 0) {
                        // A refused plate may still leave G-code behind; its
                        // measurements are listed for information only.
                        pr.Error = Slicer.Refusal(code,
                            r.TryGetProperty("error_string", out var e) ? e.GetString() : null);
                        pr.Lines.Add("verify plate " + p + ": Bambu Studio refused it: " + pr.Error);
                        // Measured into a throwaway report, so pr keeps Ok false and its gap
                        // fields stay unset.
                        var g = Directory.GetFiles(od, "*.gcode").FirstOrDefault();
                        if (g != null) {
                            var alt = new PlateReport { Plate = p };
                            try {
                                Measure(g, proj, p, s, alt);
                                // The verdict line is dropped and "NOT OK" reworded, so the
                                // refused plate's figures don't read as a result; a failure while
                                // measuring is ignored.
                                pr.Lines.AddRange(alt.Lines.Where(l => !l.Trim().StartsWith("verified"))
                                    .Select(l => l.Replace("NOT OK", "(measured from the refused G-code)")));
                            } catch { }
                        }
                        // Sliced stays false for a refused plate.
                        continue;
                    }
                    if (r.TryGetProperty("sliced_plates", out var sp) && sp.GetArrayLength() > 0) {
                        // Only one plate is sliced per run, so only the first entry is read.
                        var q = sp[0];
                        // total_predication is in seconds: 5400 becomes 1.5 h.
                        pr.Hours = q.TryGetProperty("total_predication", out var e) ? e.GetDouble() / 3600 : 0;
                        if (q.TryGetProperty("filaments", out var fs))
                            foreach (var f in fs.EnumerateArray())
                                pr.Grams += f.TryGetProperty("total_used_g", out var g) ? g.GetDouble() : 0;
                        // Warning is never left null, so the length and Contains checks later
                        // always have a string.
                        pr.Warning = q.TryGetProperty("warning_message", out var w) ? w.GetString() ?? "" : "";
                    }
                }
                // Set once the slice succeeded, even if no G-code turns up below.
                pr.Sliced = true;
                var gcode = Directory.GetFiles(od, "*.gcode").FirstOrDefault();
                if (gcode == null) { pr.Error = "no G-code written"; pr.Lines.Add("verify plate " + p + ": " + pr.Error); continue; }
                // Measure appends its lines and verdict; the summary is then inserted at index 0
                // so it heads them.
                Measure(gcode, proj, p, s, pr);
                // For example: "verify plate 3: sliced in 42 s, 1.5 h, 37 g".
                pr.Lines.Insert(0, string.Create(IC, $"verify plate {p}: sliced in {watch.Elapsed.TotalSeconds:0} s, {pr.Hours:0.0} h, {pr.Grams:0} g{(pr.Warning.Length > 0 ? ", Bambu warns: " + pr.Warning : "")}"));
            } catch (OperationCanceledException) { throw; }
            catch (Exception e) { pr.Error = e.Message; pr.Lines.Add("verify plate " + p + ": " + e.Message); }
            finally { try { Directory.Delete(od, true); } catch { } progress?.Report(++done / (double)list.Count); }
        }
        return rep;
    }

    /// <summary>
    /// Runs Bambu Studio and returns null once od holds a result.json with a return_code, otherwise
    /// an error message; the caller reads the file itself.
    /// </summary>
    internal static string Slice(string exe, string args, string od, CancellationToken ct) {
        var rj = Path.Combine(od, "result.json");
        // Up to two attempts; a slice counts once result.json is complete.
        for (int attempt = 1; attempt <= 2; attempt++) {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            // Registered with ChildProcesses before waiting on it.
            ChildProcesses.Track(proc);
            // Once result.json has been there for a minute and is complete
            // while Bambu Studio is still running, it is stopped and the
            // result is taken.
            var settled = new Stopwatch();
            // Polling every 500 ms lets cancellation and the appearance of result.json be noticed
            // while the process runs.
            while (!proc.WaitForExit(500)) {
                if (ct.IsCancellationRequested) {
                    // Kills the whole process tree, then throws the cancellation.
                    try { proc.Kill(true); } catch { }
                    ct.ThrowIfCancellationRequested();
                }
                // The stopwatch starts on the first poll that sees result.json; only later polls
                // reach the else branch, and before the file appears Elapsed is zero.
                if (!settled.IsRunning && File.Exists(rj)) settled.Start();
                else if (settled.Elapsed.TotalSeconds > 60 && Complete(rj)) {
                    // A failed kill also ends the wait; the check below decides.
                    try { proc.Kill(true); proc.WaitForExit(10000); break; } catch { break; }
                }
            }
            // Checked after either a normal exit or a kill.
            if (File.Exists(rj) && Complete(rj)) return null;
            // On the second failure the exit code is shown as 8 hex digits, so -1 prints as
            // FFFFFFFF; after the first the loop retries.
            if (attempt == 2) return "Bambu Studio crashed (exit 0x" + proc.ExitCode.ToString("X8") + ")";
        }
        return "Bambu Studio did not slice the plate";
    }

    /// <summary>
    /// True only when the file parses as JSON and has return_code; a half-written file fails to
    /// parse and gives false.
    /// </summary>
    static bool Complete(string rj) {
        try {
            using var d = JsonDocument.Parse(File.ReadAllText(rj));
            return d.RootElement.TryGetProperty("return_code", out _);
        } catch { return false; }
    }

    // --- reading the G-code it wrote --------------------------------------------

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    const double Cell = 0.1;       // mm
    const double HalfWidth = 0.22; // half an extrusion line, mm
    /// <summary>
    /// The margin lets moves slightly off the bed still land in the grid.
    /// </summary>
    const int Off = 10;            // cells of margin around the bed
    const string StartObject = "; start printing object, unique label id:";

    // Where Bambu Studio's slicing of a plate put the objects. FEATURE says
    // what is being printed, and "start printing object" and "stop printing
    // object" bracket the label of the object being printed, so the prime
    // tower and a skirt are told apart from the objects. Every extruding
    // move is drawn into a grid labelled by object; the gaps between the
    // labels, the extent each nozzle prints and the prime tower's footprint
    // go into the report. G-code without the object markers is measured as
    // one object when the plate holds a single one.
    public static void Measure(string gcode, ArrangeProject proj, int pid, PackSettings s, PlateReport pr) {
        var bed = proj.Printer.Bed;
        // Grid size in cells: a bed with X1 = 256 gives 2560 + 20 = 2580 columns.
        int w = (int)Math.Ceiling(bed.X1 / Cell) + 2 * Off, h = (int)Math.Ceiling(bed.Y1 / Cell) + 2 * Off;
        // Cell labels: 0 is empty, 1 the prime tower, 2 upward the objects in the order first
        // seen.
        var lab = new ushort[w * h];
        // The tower is fixed at label 1, so any gap involving label 1 is a tower gap.
        var ids = new Dictionary<string, ushort> { ["tower"] = 1 };
        var names = new Dictionary<ushort, string> { [1] = "prime tower" };
        // Per nozzle id, the printed extent as [minX, maxX, minY, maxY] in mm.
        var extent = new Dictionary<int, double[]>();
        int[] map = null;
        double x = 0, y = 0;
        string feature = "", label = "";
        int tool = -1;
        // Starts relative; after M82 no move counts as extruding until M83.
        bool relative = true;
        long overlaps = 0, outside = 0;
        int expected = proj.Items.Count(i => i.Plate == pid && i.Placed);
        // One expected object and no object markers: unlabelled extrusions are then taken as that
        // object. The file is read once for this check and again below.
        bool single = expected == 1 && !File.ReadLines(gcode).Any(l => l.StartsWith(StartObject, StringComparison.Ordinal));
        foreach (var line in File.ReadLines(gcode)) {
            if (line.Length == 0) continue;
            char c = line[0];
            if (c == ';') {
                // "; FEATURE:" is 10 characters long.
                if (line.StartsWith("; FEATURE:", StringComparison.Ordinal)) feature = line[10..].Trim();
                else if (line.StartsWith(StartObject, StringComparison.Ordinal)) label = line[(line.LastIndexOf(':') + 1)..].Trim();
                else if (line.StartsWith("; stop printing object", StringComparison.Ordinal)) label = "";
                else if (map == null && line.StartsWith("; filament_map = ", StringComparison.Ordinal))
                    map = line[17..].Split(',').Select(v => int.TryParse(v.Trim(), out var n) ? n : 1).ToArray();
            } else if (c == 'T') {
                // The tool number is read up to a space or comment; values of 100 or more are
                // ignored.
                if (int.TryParse(line[1..].Split(' ', ';')[0], out var t) && t < 100) tool = t;
            } else if (c == 'M') {
                // M83 means relative extrusion, M82 absolute.
                if (line.StartsWith("M83")) relative = true;
                else if (line.StartsWith("M82")) relative = false;
            } else if (c == 'G' && line.Length >= 3 && line[2] == ' ' && line[1] is >= '0' and <= '3') {
                char g = line[1];
                double nx = x, ny = y, e = 0, ci = 0, cj = 0;
                bool hasE = false;
                ParseMove(line, ref nx, ref ny, ref e, ref hasE, ref ci, ref cj);
                // A move extrudes only with positive relative E and a change in X or Y, outside
                // the Custom and Flush features.
                bool extrudes = hasE && relative && e > 0 && (nx != x || ny != y) && feature != "Custom" && feature != "Flush";
                // An unlabelled extrusion that is not tower is a skirt or similar when markers
                // exist or several objects are expected; in single mode only Skirt is treated so.
                // It is counted, not drawn, and the position still advances.
                if (extrudes && feature != "Prime tower" && label.Length == 0 && (!single || feature == "Skirt")) {
                    outside++;
                    x = nx; y = ny;
                    continue;
                }
                if (extrudes) {
                    // "alone" arises only in single mode, for the unlabelled object.
                    var key = feature == "Prime tower" ? "tower" : label.Length == 0 ? "alone" : label;
                    if (!ids.TryGetValue(key, out var id)) {
                        id = (ushort)(ids.Count + 1);
                        ids[key] = id;
                        names[id] = key == "alone" ? "the object" : "object " + key;
                    }
                    // The nozzle comes from the filament map indexed by tool; with no map or a
                    // tool outside it, nozzle 1.
                    int noz = map != null && tool >= 0 && tool < map.Length ? map[tool] : 1;
                    if (!extent.TryGetValue(noz, out var rr))
                        extent[noz] = rr = [double.MaxValue, double.MinValue, double.MaxValue, double.MinValue];
                    if (g == '2' || g == '3') {
                        double cx = x + ci, cy = y + cj, rad = Math.Sqrt(ci * ci + cj * cj);
                        double a0 = Math.Atan2(y - cy, x - cx), a1 = Math.Atan2(ny - cy, nx - cx);
                        // G2 turns clockwise, G3 counter-clockwise.
                        if (g == '2') {
                            while (a1 >= a0) a1 -= 2 * Math.PI;
                        } else {
                            while (a1 <= a0) a1 += 2 * Math.PI;
                        }
                        // The arc is cut into chords of about 0.3 mm, at least 2: a quarter turn
                        // of radius 10 (15.7 mm) gives 53.
                        int steps = Math.Max(2, (int)(Math.Abs(a1 - a0) * rad / 0.3) + 1);
                        double px = x, py = y;
                        for (int k = 1; k <= steps; k++) {
                            double a = a0 + (a1 - a0) * k / steps;
                            double qx = cx + rad * Math.Cos(a), qy = cy + rad * Math.Sin(a);
                            overlaps += Line(lab, w, h, Off, px, py, qx, qy, id, rr);
                            px = qx; py = qy;
                        }
                    } else overlaps += Line(lab, w, h, Off, x, y, nx, ny, id, rr);
                }
                // The position advances on every G0-G3 line, extruding or not.
                x = nx; y = ny;
            }
        }

        // Grow each path to the width it prints.
        int r = (int)Math.Ceiling(HalfWidth / Cell);
        // Growth reads the original grid and writes a copy; each path cell fills empty cells
        // within a disc of radius 3 cells (0.22 mm rounded up), and the first label reached in
        // row-major order keeps a cell. Overlaps from growth are not counted.
        var grown = (ushort[])lab.Clone();
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++) {
                var id = lab[row * w + col];
                if (id == 0) continue;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++) {
                        if (dx * dx + dy * dy > r * r) continue;
                        int gx = col + dx, gy = row + dy;
                        if (gx >= 0 && gy >= 0 && gx < w && gy < h && grown[gy * w + gx] == 0) grown[gy * w + gx] = id;
                    }
            }

        // Border cells, bucketed in 2 mm blocks, each block keeping its highest label.
        int bw = (int)Math.Ceiling(w * Cell / 2) + 1, bh = (int)Math.Ceiling(h * Cell / 2) + 1;
        // Border cells are those whose four neighbours are not all the same label; cells on the
        // grid edge are always border. They are grouped into 2 mm blocks of 20 by 20 cells.
        var border = new Dictionary<int, List<int>>();
        // The highest label in each block lets the search skip blocks holding nothing higher.
        var top = new Dictionary<int, ushort>();
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++) {
                int k = row * w + col;
                var id = grown[k];
                if (id == 0) continue;
                if (col > 0 && row > 0 && col < w - 1 && row < h - 1 && grown[k - 1] == id && grown[k + 1] == id
                    && grown[k - w] == id && grown[k + w] == id) continue;
                // Block index from the cell position: column 45 is 4.5 mm, block column 2.
                int blk = (int)(row * Cell / 2) * bw + (int)(col * Cell / 2);
                if (!border.TryGetValue(blk, out var cells)) border[blk] = cells = [];
                cells.Add(k);
                top.TryGetValue(blk, out var t);
                // A missing block reads as 0, so the first label always sets it.
                if (id > t) top[blk] = id;
            }

        // Closest approach of each pair of labels, up to the distance that matters.
        var gaps = new Dictionary<long, double>();
        // Pairs farther apart than this are not recorded: spacing 5 and tower gap 3 give reach 11
        // mm and a span of 6 blocks.
        double reach = Math.Max(s.Spacing, s.TowerGap) + 6;
        int span = (int)Math.Ceiling(reach / 2);
        foreach (var kv in border) {
            int bx = kv.Key % bw, by = kv.Key / bw;
            foreach (var k in kv.Value) {
                var id = grown[k];
                int col = k % w, row = k / w;
                for (int dy = -span; dy <= span; dy++)
                    for (int dx = -span; dx <= span; dx++) {
                        if (bx + dx < 0 || bx + dx >= bw || by + dy < 0 || by + dy >= bh) continue;
                        int nb = (by + dy) * bw + bx + dx;
                        // Only higher labels are compared, so each pair is measured once, smaller
                        // label first.
                        if (!top.TryGetValue(nb, out var hi) || hi <= id) continue;
                        foreach (var m in border[nb]) {
                            var other = grown[m];
                            if (other <= id) continue;
                            int ox = m % w, oy = m / w;
                            // Centre distance less one cell, so neighbouring cells give 0 and
                            // diagonal ones about 0.04 mm.
                            double d = Math.Sqrt((ox - col) * (ox - col) + (oy - row) * (oy - row)) * Cell - Cell;
                            if (d > reach) continue;
                            // The smaller label goes in the high 16 bits, the larger in the low
                            // ones.
                            long pair = (long)id << 16 | other;
                            if (!gaps.TryGetValue(pair, out var best) || d < best) gaps[pair] = Math.Max(0, d);
                        }
                    }
            }
        }

        // Every label except the tower counts as an object, "alone" included.
        pr.Objects = ids.Keys.Count(name => name != "tower");
        pr.Missing = Math.Max(0, expected - pr.Objects);
        foreach (var (pair, gap) in gaps) {
            ushort a = (ushort)(pair >> 16), b = (ushort)(pair & 0xFFFF);
            // Any pair with label 1 is an object-to-tower gap; the smallest is kept.
            if (a == 1 || b == 1) {
                if (gap < pr.TowerGap) pr.TowerGap = gap;
            } else if (gap < pr.MinGap) {
                pr.MinGap = gap;
                // Names the pair behind the smallest object gap.
                pr.Closest = names[a] + " and " + names[b];
            }
        }

        bool ok = true;
        // Only a note; it does not fail the plate.
        if (outside > 0) pr.Lines.Add("  (a skirt or other extrusions outside the objects were left out of the gaps)");
        // Fails on any cell drawn over another label in Line, or a grown gap under 0.05 mm.
        if (overlaps > 0 || pr.MinGap < 0.05) {
            ok = false;
            pr.Lines.Add("  objects touch or overlap in the G-code" + (pr.Closest.Length > 0 ? " (" + pr.Closest + ")" : ""));
        }
        if (pr.TowerGap < 0.05) {
            ok = false;
            pr.Lines.Add("  an object touches the prime tower");
        }
        // Infinity means no pair came within reach and prints as "more than N mm".
        string Mm(double v) => double.IsInfinity(v) ? "more than " + reach.ToString("0", IC) + " mm" : v.ToString("0.00", IC) + " mm";
        pr.Lines.Add("  smallest gap in the G-code: " + Mm(pr.MinGap) + " between objects"
            + (pr.Closest.Length > 0 && !double.IsInfinity(pr.MinGap) ? " (" + pr.Closest + ")" : "")
            + ", " + Mm(pr.TowerGap) + " to the tower");

        // Nozzles in ascending id; ids the printer does not know are skipped.
        foreach (var kv in extent.OrderBy(q => q.Key)) {
            var nz = proj.Printer.NozzleById(kv.Key);
            if (nz == null) continue;
            var rr = kv.Value;
            // The smallest of the four side margins; rr[0] = 5 with Reach.X0 = 10 gives -5, beyond
            // reach.
            double inside = Math.Min(Math.Min(rr[0] - nz.Reach.X0, nz.Reach.X1 - rr[1]), Math.Min(rr[2] - nz.Reach.Y0, nz.Reach.Y1 - rr[3]));
            var name = nz.Name.ToLowerInvariant();
            pr.Lines.Add(string.Create(IC, $"  {name} nozzle prints x {rr[0]:0.0}-{rr[1]:0.0}, y {rr[2]:0.0}-{rr[3]:0.0} ({inside:0.0} mm inside its reach)"));
            // A tolerance of 0.05 mm before the plate fails.
            if (inside < -0.05) {
                ok = false;
                pr.Lines.Add("  the " + name + " nozzle would print outside what it reaches");
            }
        }
        if (pr.Missing > 0) {
            ok = false;
            pr.Lines.Add("  " + pr.Missing + " object(s) missing from the G-code");
        }
        // Bambu Studio's own warning about a collision.
        if (pr.Warning.Contains("conflict", StringComparison.OrdinalIgnoreCase)) ok = false;

        var plate = proj.PlateById(pid);
        // Checked only when the plate has a planned tower position.
        if (plate != null && !double.IsNaN(plate.TowerX)) {
            // Bounding box of the tower's cells in the grown grid.
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    if (grown[row * w + col] == 1) {
                        x0 = Math.Min(x0, col); x1 = Math.Max(x1, col);
                        y0 = Math.Min(y0, row); y1 = Math.Max(y1, row);
                    }
            // False when no tower cell was found.
            if (x0 <= x1) {
                // Cells back to mm without the margin; the +1 takes the far edge of the last cell.
                var tb = new Box((x0 - Off) * Cell, (y0 - Off) * Cell, (x1 + 1 - Off) * Cell, (y1 + 1 - Off) * Cell);
                // Written back into the project, relative to the planned tower position.
                plate.TowerReal = tb.Offset(-plate.TowerX, -plate.TowerY);
                pr.Lines.Add(string.Create(IC, $"  prime tower in the G-code: {tb.W:0.0} x {tb.H:0.0} mm (x {tb.X0:0.0}-{tb.X1:0.0}, y {tb.Y0:0.0}-{tb.Y1:0.0})"));
            }
        }
        pr.Ok = ok;
        // Run's handling of a refused plate matches these two strings.
        pr.Lines.Add(ok ? "  verified" : "  NOT OK");
    }

    // Draw a straight extrusion into the label grid, counting the cells that
    // another label already holds, and widen the nozzle's extent by it.
    static int Line(ushort[] lab, int W, int H, int off, double x0, double y0, double x1, double y1, ushort id, double[] rr) {
        double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        // Steps of at most 0.07 mm so no cell along the line is skipped; both end points are
        // drawn.
        int steps = Math.Max(1, (int)Math.Ceiling(len / (Cell * 0.7)));
        int hits = 0;
        for (int k = 0; k <= steps; k++) {
            double t = (double)k / steps;
            // Millimetres to a cell, shifted by the margin.
            int cx = (int)Math.Floor((x0 + (x1 - x0) * t) / Cell) + off;
            int cy = (int)Math.Floor((y0 + (y1 - y0) * t) / Cell) + off;
            // Points outside the grid are skipped but still widen the extent below.
            if (cx < 0 || cy < 0 || cx >= W || cy >= H) continue;
            var held = lab[cy * W + cx];
            // A cell held by another label counts as a hit and keeps its label; an empty or own
            // cell takes id.
            if (held != 0 && held != id) hits++;
            else lab[cy * W + cx] = id;
        }
        // The extent grows by half a line width on each side, whether or not the line fell inside
        // the grid.
        rr[0] = Math.Min(rr[0], Math.Min(x0, x1) - HalfWidth);
        rr[1] = Math.Max(rr[1], Math.Max(x0, x1) + HalfWidth);
        rr[2] = Math.Min(rr[2], Math.Min(y0, y1) - HalfWidth);
        rr[3] = Math.Max(rr[3], Math.Max(y0, y1) + HalfWidth);
        return hits;
    }

    // Read X, Y, E, I and J off a G0-G3 line, up to any comment.
    internal static void ParseMove(string s, ref double x, ref double y, ref double e, ref bool hasE, ref double i, ref double j) {
        // Everything from ';' on is a comment and is ignored.
        int end = s.IndexOf(';');
        if (end < 0) end = s.Length;
        // Words start after "Gn ". For "G1 X10.5 Y20 E0.3 F1200" x becomes 10.5, y 20, e 0.3 and
        // hasE true; F and other letters are skipped, and an unparsable value leaves its argument
        // unchanged.
        for (int k = 3; k < end;) {
            if (s[k] == ' ') { k++; continue; }
            int stop = k + 1;
            while (stop < end && s[stop] != ' ') stop++;
            if (stop > k + 1 && double.TryParse(s.AsSpan(k + 1, stop - k - 1), NumberStyles.Float, IC, out var v)) {
                switch (s[k]) {
                    case 'X': x = v; break;
                    case 'Y': y = v; break;
                    case 'E': e = v; hasE = true; break;
                    case 'I': i = v; break;
                    case 'J': j = v; break;
                }
            }
            k = stop;
        }
    }

    /// <summary>
    /// The gaps between the objects, between each of them and the tower,
    /// and the extent each nozzle reaches for.
    /// </summary>
    public sealed class PlateReport {
        public int Plate;
        /// <summary>
        /// Both stay false until Run and Measure set them.
        /// </summary>
        public bool Sliced, Ok;
        public double Hours, Grams;
        public int Objects, Missing;
        public string Error = "", Warning = "";
        /// <summary>
        /// Infinity until a pair comes within reach; Measure prints that as "more than N mm".
        /// </summary>
        public double MinGap = double.PositiveInfinity, TowerGap = double.PositiveInfinity;
        public string Closest = "";
        /// <summary>
        /// The lines of text reported for this plate, with Run's summary first once the slice
        /// succeeds.
        /// </summary>
        public List<string> Lines = [];
    }

    public sealed class Report {
        public List<PlateReport> Plates = [];
        /// <summary>
        /// An empty report is not Ok.
        /// </summary>
        public bool Ok => Plates.Count > 0 && Plates.All(p => p.Ok);
        public IEnumerable<string> Lines => Plates.SelectMany(p => p.Lines);
    }
}
