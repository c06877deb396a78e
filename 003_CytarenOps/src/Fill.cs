/*
 * adds copies of one object to the plate it stands on, wherever the free area left on that plate
 * has room, and writes the result as a new 3mf. Run unpacks the input into a staging folder, which
 * the finally block always removes. It measures the object and every other object on the same
 * plate cell, plus the prime tower, then scans the plate's usable area for free slots. The chosen
 * slots become x/y moves, which Write turns into extra build items and model instances in a copy
 * of the original archive. The plate pictures are then redrawn from that copy.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Cytaren.Formats;
namespace Cytaren.Ops;
/// <summary>
/// Count of zero or less means as many copies as fit. SpacingMm is the gap kept between new copies,
/// and also between a copy and anything already on the plate.
/// </summary>
public sealed class FillJob { public string InputPath { get; set; } = ""; public string OutputPath { get; set; } = ""; public string Object { get; set; } = ""; public int Count { get; set; } public double SpacingMm { get; set; } = 5; }
/// <summary>
/// OutputPath is set back to null when no copy fits, and nothing is written in that case.
/// </summary>
public sealed class FillRun { public string OutputPath, ObjectName; public int Added, Plate; public List<string> Warnings = new(); }
// adds copies of an object on its plate, in the free space the plate has left
public static class Fill
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    public static FillRun Run(FillJob job, Action<string> log = null, CancellationToken ct = default)
    {
        // a null log becomes a no-op, so the later log calls need no checks.
        log ??= _ => { };
        var path = Path.GetFullPath(job.InputPath);
        if (!File.Exists(path)) throw new FileNotFoundException("not found: " + path);
        // with no output given, the result goes next to the input as "<name> (filled).3mf".
        var run = new FillRun { OutputPath = string.IsNullOrWhiteSpace(job.OutputPath) ? Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (filled).3mf") : Path.GetFullPath(job.OutputPath) };
        var stage = StringPipeline.Extract(path);
        try {
            var ws = Workspace.ReadPrinter(Path.Combine(stage, "Metadata", "project_settings.config"));
            // only objects that have a build item matrix are kept, so only they are measured,
            // counted as obstacles or chosen as the source.
            var objs = Cytaren.Formats.Project.Load(stage).Where(o => o.ItemM != null).ToList();
            // an empty Object picks the first placed object. Otherwise the first object whose name
            // contains the text, ignoring case, is used.
            var src = string.IsNullOrWhiteSpace(job.Object) ? objs.FirstOrDefault() : objs.FirstOrDefault(o => (o.Name ?? "").IndexOf(job.Object, StringComparison.OrdinalIgnoreCase) >= 0);
            if (src == null) throw new ArgumentException("no object to copy");
            run.ObjectName = src.Name ?? src.Id;

            // the object's real footprint: solid parts only, modifiers and support blockers don't belong on a printed surface
            Func<SrcObject, double[], double[][]> footprint = (o, M) =>
            {
                // the box is the min/max over every kept component, with each component mesh
                // transformed by its own matrix combined with the given item matrix.
                var mn = new[] { double.MaxValue, double.MaxValue, double.MaxValue }; var mx = new[] { double.MinValue, double.MinValue, double.MinValue };
                foreach (var comp in o.Comps)
                {
                    o.Parts.TryGetValue(comp.ObjectId, out var p);
                    // a component with no part entry, or an empty subtype, counts as solid.
                    if (p != null && !string.IsNullOrEmpty(p.Subtype) && p.Subtype != "normal_part") continue;
                    Cytaren.Formats.Project.GetMesh(stage, comp).Transformed(MeshInterchange.Mul(comp.M, M)).BBox(out var o1, out var o2);
                    for (int k = 0; k < 3; k++) { mn[k] = Math.Min(mn[k], o1[k]); mx[k] = Math.Max(mx[k], o2[k]); }
                }
                return new[] { mn, mx };
            };
            var sb = footprint(src, src.ItemM);
            // sw and sd are the footprint's width and depth in mm. Every copy gets the same size,
            // since copies share the source's rotation.
            double sw = sb[1][0] - sb[0][0], sd = sb[1][1] - sb[0][1];
            // and the area it can stand on: the plate's usable area
            double pitchX = 1.2 * ws.BedW, pitchY = 1.2 * ws.BedD;
            // plates are laid out in a grid with a pitch of 1.2 times the bed size. The cell
            // holding the footprint's centre gives that plate's origin. For example, with BedW 256
            // the pitch is 307.2, so cx 400 gives floor(1.30) = 1 and ox = 307.2.
            double cx = (sb[0][0] + sb[1][0]) / 2, cy = (sb[0][1] + sb[1][1]) / 2;
            double ox = Math.Floor(cx / pitchX) * pitchX, oy = Math.Floor(cy / pitchY) * pitchY;
            // the usable area is shifted to that plate's origin and shrunk by 2 mm on every side.
            double bx0 = ox + ws.UseX0 + 2, bx1 = ox + ws.UseX1 - 2, by0 = oy + ws.UseY0 + 2, by1 = oy + ws.UseY1 - 2;

            var occupied = new List<double[]>();   // every object's footprint on this plate, and the tower, so nothing is overlapped
            // an object counts as on this plate when its centre falls in the same grid cell, so
            // the source itself is always included.
            foreach (var o in objs) { ct.ThrowIfCancellationRequested(); var b = footprint(o, o.ItemM); double px = (b[0][0] + b[1][0]) / 2, py = (b[0][1] + b[1][1]) / 2; if (Math.Floor(px / pitchX) * pitchX == ox && Math.Floor(py / pitchY) * pitchY == oy) occupied.Add(new[] { b[0][0], b[0][1], b[1][0], b[1][1] }); }
            // the plate number comes from model_settings.config and is 1 when it can't be found.
            int plate = PlateOf(stage, src.Id); run.Plate = plate;
            // the tower is only reserved when more than one filament is used. Its side is the
            // larger of the configured width and 15 + 6 mm per filament, for example 39 mm for 4
            // filaments, plus a 5 mm margin all round.
            if (ws.Filaments > 1 && Tower(stage, plate, out double lx, out double ly, out double lw))
            { double land = Math.Max(lw, 15 + 6 * ws.Filaments); occupied.Add(new[] { ox + lx - 5, oy + ly - 5, ox + lx + land + 5, oy + ly + land + 5 }); }

            // place new copies in the free space over the usable area, packed the spacing apart
            var placed = new List<double[]>(); double step = job.SpacingMm;
            // rows are filled from the top edge downward and columns from left to right, each
            // stepping by the footprint plus the spacing. The 1e-9 lets an exact fit at the edge
            // count.
            for (double qy = by1 - sd; qy >= by0 - 1e-9; qy -= sd + step)
                for (double qx = bx0; qx + sw <= bx1 + 1e-9; qx += sw + step)
                {
                    var b = new[] { qx, qy, qx + sw, qy + sd };
                    // two boxes clash when they come closer than the spacing on both axes. Each
                    // accepted slot joins occupied, so later slots keep their distance from it
                    // too.
                    if (occupied.Any(t => b[0] < t[2] + step && t[0] < b[2] + step && b[1] < t[3] + step && t[1] < b[3] + step)) continue;
                    placed.Add(b); occupied.Add(b);
                }
            int will = job.Count > 0 ? Math.Min(job.Count, placed.Count) : placed.Count;
            // the warning goes out when fewer slots fit than were asked for, but any that fit are
            // still added.
            if (job.Count > placed.Count) run.Warnings.Add($"room for {placed.Count} copies on the plate, not {job.Count}");
            if (will == 0) { run.Warnings.Add("no room for a copy on the plate"); run.OutputPath = null; return run; }
            run.Added = will;
            // each move takes the source's lower-left corner to the slot's lower-left corner. For
            // example, source min x 10 and slot x 120 give a move of 110.
            var am = placed.Take(will).Select(b => new[] { b[0] - sb[0][0], b[1] - sb[0][1] }).ToList();
            Write(path, run.OutputPath, src.Id, src.ItemM, plate, am);
            log($"{run.ObjectName}: {will} cop{(will == 1 ? "y" : "ies")} added on plate {plate} ({sw:F0} x {sd:F0} mm each, {step:F0} mm apart)");
            log("wrote " + run.OutputPath);
            // redraw the plate pictures
            try { PlateThumbnails.Redraw(run.OutputPath, log, new[] { plate }); } catch (Exception e) { run.Warnings.Add("plate pictures not redrawn: " + e.Message); }
            return run;
        }
        finally { StringPipeline.Cleanup(stage); }
    }

    static void Write(string src, string dst, string objectId, double[] itemM, int plate, List<double[]> moves)
    {
        // the archive is built under a .partial name. The destination is only deleted and replaced
        // after the new archive has been fully written and closed.
        var tmp = dst + ".partial";
        using (var zin = ZipFile.OpenRead(src))
        using (var fs = File.Create(tmp))
        using (var zout = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            foreach (var e in zin.Entries)
            {
                // every entry is recreated under the same name and timestamp. Only the two edited
                // entries get new content; all others are streamed through unchanged.
                var oe = zout.CreateEntry(e.FullName, CompressionLevel.Optimal);
                oe.LastWriteTime = e.LastWriteTime;
                using var o = oe.Open();
                if (e.FullName == "3D/3dmodel.model" || e.FullName == "Metadata/model_settings.config")
                {
                    string text; using (var r = new StreamReader(e.Open(), Encoding.UTF8)) text = r.ReadToEnd();
                    text = e.FullName == "3D/3dmodel.model" ? AddItems(text, objectId, itemM, moves) : AddInstances(text, objectId, plate, moves);
                    // the edited text is written back as UTF-8 without a byte order mark.
                    var bytes = new UTF8Encoding(false).GetBytes(text); o.Write(bytes, 0, bytes.Length);
                }
                else using (var i = e.Open()) i.CopyTo(o);
            }
        }
        // File.Move with two arguments throws if the target exists, hence the delete first.
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
    }
    /// <summary>
    /// the "R" format with the invariant culture writes each double so that it parses back to the
    /// same value.
    /// </summary>
    static string M(double[] m) => string.Join(" ", m.Select(x => x.ToString("R", IC)));

    // each copy is another build item for the object, moved over and with a fresh UUID
    static string AddItems(string xml, string objectId, double[] itemM, List<double[]> moves)
    {
        // the first self-closing build item for the object serves as the template. Its leading
        // indentation is part of the match, so copies line up with it.
        var first = Regex.Match(xml, @"[ \t]*<item\s[^>]*\bobjectid=""" + Regex.Escape(objectId) + @"""[^>]*/>");
        if (!first.Success) throw new InvalidOperationException("no build item for object " + objectId);
        // new items use the same line ending the file already uses.
        var eol = xml.Contains("\r\n") ? "\r\n" : "\n";
        var added = new StringBuilder();
        foreach (var d in moves)
        {
            // in the 12-number 3MF transform, elements 9 and 10 are the x and y translation.
            // Cloning keeps itemM unchanged from one copy to the next.
            var m = (double[])itemM.Clone(); m[9] += d[0]; m[10] += d[1];
            var item = Regex.Replace(first.Value, @"transform=""[^""]*""", "transform=\"" + M(m) + "\"");
            // a UUID is only replaced where the template has one; each copy gets a new one.
            item = Regex.Replace(item, @"\s+p:UUID=""[^""]*""", " p:UUID=\"" + Guid.NewGuid() + "\"");
            added.Append(eol).Append(item);
        }
        // copies are inserted right after the template item, in slot order.
        int at = first.Index + first.Length; return xml.Substring(0, at) + added + xml.Substring(at);
    }
    static string AddInstances(string xml, string objectId, int plate, List<double[]> moves)
    {
        // new instance ids continue from the number of instances the object already has. For
        // example, 2 existing instances lead to new ids 2, 3 and so on.
        int n0 = Regex.Matches(xml, @"key=""object_id"" value=""" + Regex.Escape(objectId) + @"""").Count;
        // identify ids continue from the highest one found in the file, or from 1001 when there is
        // none.
        int idMax = Regex.Matches(xml, @"key=""identify_id"" value=""(\d+)""").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value, IC)).DefaultIfEmpty(1000).Max() + 1;
        var plates = Regex.Matches(xml, @"<plate>[\s\S]*?</plate>").Cast<Match>().ToList();
        // the plate whose plater_id matches is used, and the first plate otherwise. With no plate
        // at all, no instances are added.
        var mate = plates.FirstOrDefault(p => Regex.IsMatch(p.Value, @"key=""plater_id"" value=""" + plate + @"""")) ?? plates.FirstOrDefault();
        var add = new StringBuilder();
        for (int k = 0; k < moves.Count; k++)
            add.Append($"    <model_instance>\n      <metadata key=\"object_id\" value=\"{objectId}\"/>\n      <metadata key=\"instance_id\" value=\"{n0 + k}\"/>\n      <metadata key=\"identify_id\" value=\"{idMax + k}\"/>\n    </model_instance>\n");
        // the instances go just before that plate's closing tag. The two spaces re-indent the
        // closing tag after the inserted block.
        if (mate != null) { int at = mate.Index + mate.Value.LastIndexOf("</plate>", StringComparison.Ordinal); xml = xml.Substring(0, at) + add + "  " + xml.Substring(at); }
        // and the assemble list, one item per new copy
        var asm = Regex.Match(xml, @"<assemble_item\s+object_id=""" + Regex.Escape(objectId) + @"""\s+instance_id=""0""[^>]*/>");
        if (asm.Success)
        {
            var t0 = Cytaren.Formats.Project.ParseM(Regex.Match(asm.Value, "transform=\"([^\"]*)\"").Groups[1].Value);
            var extra = new StringBuilder();
            for (int k = 0; k < moves.Count; k++) { var m = (double[])t0.Clone(); m[9] += moves[k][0]; m[10] += moves[k][1]; extra.Append("\n  <assemble_item object_id=\"" + objectId + "\" instance_id=\"" + (n0 + k) + "\" transform=\"" + M(m) + "\" offset=\"0 0 0\" />"); }
            int at = asm.Index + asm.Length; xml = xml.Substring(0, at) + extra + xml.Substring(at);
        }
        return xml;
    }
    static int PlateOf(string stage, string objectId)
    {
        // returns 1 when the file is missing or no plate lists the object.
        var f = Path.Combine(stage, "Metadata", "model_settings.config"); if (!File.Exists(f)) return 1;
        foreach (Match p in Regex.Matches(File.ReadAllText(f), @"<plate>[\s\S]*?</plate>"))
            if (Regex.IsMatch(p.Value, @"key=""object_id"" value=""" + Regex.Escape(objectId) + @""""))
            { var id = Regex.Match(p.Value, @"key=""plater_id"" value=""(\d+)"""); if (id.Success) return int.Parse(id.Groups[1].Value, IC); }
        return 1;
    }
    static bool Tower(string stage, int plate, out double x, out double y, out double w)
    {
        // the tower width defaults to 35 mm when the settings don't give one.
        x = y = 0; w = 35;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(stage, "Metadata", "project_settings.config")));
            var r = doc.RootElement;
            Func<string, double> pick = k =>
            {
                if (!r.TryGetProperty(k, out var el)) return double.NaN;
                // settings may hold one string per plate. The 1-based plate picks its entry,
                // clamped to the last one, so plate 3 with two values uses the second.
                if (el.ValueKind == System.Text.Json.JsonValueKind.Array) { var l = el.EnumerateArray().ToList(); return l.Count == 0 ? double.NaN : double.Parse(l[Math.Min(plate - 1, l.Count - 1)].GetString(), IC); }
                return double.Parse(el.GetString(), IC);
            };
            x = pick("wipe_tower_x"); y = pick("wipe_tower_y"); var wd = pick("prime_tower_width"); if (!double.IsNaN(wd)) w = wd;
            // the tower counts only when both x and y were found. Any read or parse error also
            // gives false, and then no room is reserved for it.
            return !double.IsNaN(x) && !double.IsNaN(y);
        }
        catch (Exception) { return false; }
    }
}
