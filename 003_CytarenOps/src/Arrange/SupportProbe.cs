using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Cytaren.Ops.Arrange;

/// <summary>
/// Measures what Bambu Studio really prints for a design at each turn, supports included: each design
/// alone on a plate of a copy of the project, sliced, and the G-code's extrusions read back as a
/// footprint (<see cref="Design.Measured"/>), a box per filament (<see cref="Design.MeasuredBoxes"/>)
/// and the slicer's warning (<see cref="Design.MeasuredWarnings"/>), keyed by <see cref="Key"/>.
/// </summary>
public static class SupportProbe
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    const double HalfWidth = 0.22;   // half an extrusion line, mm, as Verify reads them

    public sealed class Result
    {
        public List<string> Lines = new();
    }

    /// <summary>A turn in whole degrees, 0 to 359.</summary>
    public static int Key(double angle)
    {
        int d = (int)Math.Round(angle * 180 / Math.PI) % 360;
        return d < 0 ? d + 360 : d;
    }

    /// <summary>
    /// The measured turns Bambu Studio raised no warning at, in radians; <paramref name="barred"/> names
    /// the others. Null when the design was not measured, or no measured turn is usable.
    /// </summary>
    public static double[]? UsableTurns(Item it, out List<string> barred)
    {
        barred = new List<string>();
        var d = it.Design;
        if (d.Measured == null) return null;
        var keys = d.Measured.Keys.Concat(d.MeasuredWarnings?.Keys ?? Enumerable.Empty<int>()).Distinct().OrderBy(k => k);
        var ok = new List<double>();
        foreach (int k in keys)
        {
            if (d.MeasuredWarnings != null && d.MeasuredWarnings.TryGetValue(k, out var w) && !string.IsNullOrEmpty(w)) barred.Add(k + "°");
            else if (d.Measured.ContainsKey(k)) ok.Add(k * Math.PI / 180);
        }
        return ok.Count > 0 ? ok.ToArray() : null;
    }

    /// <summary>
    /// Slice one object of each design at <paramref name="turns"/> turns from where it stands, at most
    /// <paramref name="parallel"/> at a time, until <paramref name="budgetSeconds"/> have gone.
    /// </summary>
    public static Result Measure(ArrangeProject proj, List<Item> items, int turns, string exe, Action<string>? log,
        CancellationToken ct, IProgress<double>? progress, int parallel, double budgetSeconds)
    {
        log ??= _ => { };
        var res = new Result();
        var sw = Stopwatch.StartNew();
        var firsts = items.GroupBy(i => i.Design).Select(g => g.First()).ToList();
        var jobs = new List<Tuple<Item, double>>();
        foreach (var it in firsts)
            for (int k = 0; k < Math.Max(1, turns); k++)
            {
                double a = it.Angle + k * 2 * Math.PI / Math.Max(1, turns);
                // A turn measured in an earlier run is not sliced again.
                if (it.Design.Measured != null && it.Design.Measured.ContainsKey(Key(a))) continue;
                jobs.Add(Tuple.Create(it, a));
            }
        int done = 0, skipped = 0, failed = 0;
        var started = new HashSet<Design>();
        Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = ct }, job =>
        {
            if (sw.Elapsed.TotalSeconds > budgetSeconds) { Interlocked.Increment(ref skipped); return; }
            var d = job.Item1.Design;
            lock (started) if (started.Add(d)) log("measuring supports: " + d.Name + "...");
            var t0 = sw.Elapsed.TotalSeconds;
            try { Probe(proj, job.Item1, job.Item2, exe, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Interlocked.Increment(ref failed);
                log(string.Format(IC, "measuring supports: {0} at {1}° failed: {2}", d.Name, Key(job.Item2), ex.Message));
            }
            lock (d) d.MeasureSeconds += sw.Elapsed.TotalSeconds - t0;
            progress?.Report(Interlocked.Increment(ref done) / (double)jobs.Count);
        });
        foreach (var d in firsts.Select(i => i.Design).Where(d => d.Measured != null && d.Measured.Count > 0))
            res.Lines.Add(string.Format(IC, "supports of {0} measured at {1} turn{2} in {3:0} s", d.Name, d.Measured.Count, d.Measured.Count == 1 ? "" : "s", d.MeasureSeconds));
        if (failed > 0) res.Lines.Add(failed + " support measurement(s) failed, so those turns were not measured");
        if (skipped > 0) res.Lines.Add(string.Format(IC, "measuring stopped after {0:0} s: {1} turn(s) not measured", budgetSeconds, skipped));
        return res;
    }

    /// <summary>Slice the design alone at one turn and store what it printed.</summary>
    private static void Probe(ArrangeProject proj, Item it, double angle, string exe, CancellationToken ct)
    {
        var d = it.Design;
        var dir = Path.Combine(Workspace.CacheFolder, "probe_" + Guid.NewGuid().ToString("N")[..8]);
        var od = Path.Combine(dir, "out");
        Directory.CreateDirectory(od);
        try
        {
            var pr = proj.Printer;
            var mid = pr.Shared.IsEmpty ? pr.Bed : pr.Shared;
            double cx = (mid.X0 + mid.X1) / 2, cy = (mid.Y0 + mid.Y1) / 2;
            var file = Path.Combine(dir, "probe.3mf");
            ArrangeWriter.Write(Alone(proj, it, cx, cy, angle), file, false);
            var err = Verify.Slice(exe, "--slice 1 --outputdir \"" + od + "\" \"" + file + "\"", od, ct);
            if (err != null) throw new InvalidOperationException(err);
            string warning = "";
            using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(od, "result.json"))))
            {
                var r = doc.RootElement;
                int code = r.TryGetProperty("return_code", out var v) ? v.GetInt32() : -1;
                if (code != 0) warning = Slicer.Refusal(code, r.TryGetProperty("error_string", out var e) ? e.GetString() : null);
                else if (r.TryGetProperty("sliced_plates", out var sp) && sp.GetArrayLength() > 0 && sp[0].TryGetProperty("warning_message", out var w))
                    warning = w.GetString() ?? "";
            }
            int key = Key(angle);
            var gcode = Directory.GetFiles(od, "*.gcode").FirstOrDefault();
            List<double[]>? loops = null; Dictionary<int, Box>? boxes = null;
            if (gcode != null) Footprint(gcode, d, angle, cx, cy, out loops, out boxes);
            lock (d)
            {
                d.MeasuredWarnings ??= new Dictionary<int, string>();
                if (warning.Length > 0) d.MeasuredWarnings[key] = warning;
                if (loops != null && loops.Count > 0)
                {
                    d.Measured ??= new Dictionary<int, List<double[]>>();
                    d.MeasuredBoxes ??= new Dictionary<int, Dictionary<int, Box>>();
                    d.Measured[key] = loops;
                    d.MeasuredBoxes[key] = boxes!;
                }
            }
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>The project with only <paramref name="it"/> on its first plate, at (x, y) and the turn; every other object off the plates.</summary>
    private static ArrangeProject Alone(ArrangeProject proj, Item it, double x, double y, double angle)
    {
        var src = proj.SourcePlates.Count > 0 ? proj.SourcePlates[0] : proj.Plates[0];
        var q = new ArrangeProject
        {
            SourcePath = proj.SourcePath, Printer = proj.Printer, Filaments = proj.Filaments, Tower = proj.Tower, Flush = proj.Flush,
            PrintSequence = proj.PrintSequence, ProjectMapMode = proj.ProjectMapMode, ProjectMap = proj.ProjectMap,
            SourcePlates = proj.SourcePlates
        };
        q.Plates.Add(new PlateInfo { Id = 1, SourceId = src.Id, Name = src.Name, MapMode = src.MapMode, Maps = src.Maps,
            TowerX = src.TowerX, TowerY = src.TowerY, PrintSequence = src.PrintSequence });
        double off = proj.Printer.Bed.X0 - 1000;
        foreach (var o in proj.Items.Where(i => !i.IsCopy))
        {
            bool me = o.ObjectId == it.ObjectId && o.Instance == it.Instance;
            q.Items.Add(new Item
            {
                ObjectId = o.ObjectId, Instance = o.Instance, Name = o.Name, Design = o.Design, Transform = o.Transform,
                OrigPlate = o.OrigPlate, X0 = o.X0, Y0 = o.Y0, Angle0 = o.Angle0,
                Plate = me ? 1 : 0, X = me ? x : off, Y = me ? y : o.Y, Angle = me ? angle : o.Angle
            });
        }
        return q;
    }

    /// <summary>
    /// Everything the G-code extrudes but the prime tower, skirt and brim, drawn at line width on a grid
    /// about the design's centre at (cx, cy): its outline, and each filament's extent.
    /// </summary>
    private static void Footprint(string gcode, Design d, double angle, double cx, double cy, out List<double[]> loops, out Dictionary<int, Box> boxes)
    {
        var body = d.Rotated(angle).Inflate(15);
        double step = Math.Max(0.1, Math.Max(body.W, body.H) / 1500);
        var g = new FineGrid(body.X0, body.Y0, step, (int)Math.Ceiling(body.W / step) + 1, (int)Math.Ceiling(body.H / step) + 1);
        boxes = new Dictionary<int, Box>();
        double x = 0, y = 0;
        string feature = "";
        int tool = 0;
        bool relative = true;
        foreach (var line in File.ReadLines(gcode))
        {
            if (line.Length == 0) continue;
            char c = line[0];
            if (c == ';') { if (line.StartsWith("; FEATURE:", StringComparison.Ordinal)) feature = line[10..].Trim(); }
            else if (c == 'T') { if (int.TryParse(line[1..].Split(' ', ';')[0], out var t) && t < 100) tool = t; }
            else if (c == 'M') { if (line.StartsWith("M83")) relative = true; else if (line.StartsWith("M82")) relative = false; }
            else if (c == 'G' && line.Length >= 3 && line[2] == ' ' && line[1] is >= '0' and <= '3')
            {
                double nx = x, ny = y, e = 0, ci = 0, cj = 0; bool hasE = false;
                Verify.ParseMove(line, ref nx, ref ny, ref e, ref hasE, ref ci, ref cj);
                bool extrudes = hasE && relative && e > 0 && (nx != x || ny != y)
                    && feature is not ("Prime tower" or "Skirt" or "Brim" or "Custom" or "Flush" or "");
                if (extrudes)
                {
                    // Arcs are drawn as their chord: the few tenths they bulge stay within the line widths around them.
                    double ax = x - cx, ay = y - cy, bx = nx - cx, by = ny - cy;
                    Segment(g, ax, ay, bx, by);
                    var seg = new Box(Math.Min(ax, bx) - HalfWidth, Math.Min(ay, by) - HalfWidth, Math.Max(ax, bx) + HalfWidth, Math.Max(ay, by) + HalfWidth);
                    boxes[tool + 1] = boxes.TryGetValue(tool + 1, out var b) ? b.Union(seg) : seg;
                }
                x = nx; y = ny;
            }
        }
        // Only the outer loops: the gaps between support lines are no room for anything.
        var outline = Clipper2Lib.Clipper.RamerDouglasPeucker(g.Outline(), step);
        loops = Geo2.FromPaths(new Clipper2Lib.PathsD(outline.Where(p => Clipper2Lib.Clipper.Area(p) > 0)));
    }

    /// <summary>A straight extrusion at line width, as two triangles.</summary>
    private static void Segment(FineGrid g, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9) return;
        // The ends are pushed out half a width too, so joints stay closed.
        double ux = dx / len * HalfWidth, uy = dy / len * HalfWidth;
        double p0x = ax - ux - uy, p0y = ay - uy + ux, p1x = ax - ux + uy, p1y = ay - uy - ux;
        double p2x = bx + ux + uy, p2y = by + uy - ux, p3x = bx + ux - uy, p3y = by + uy + ux;
        g.FillTriangle(p0x, p0y, p1x, p1y, p2x, p2y);
        g.FillTriangle(p0x, p0y, p2x, p2y, p3x, p3y);
    }
}
