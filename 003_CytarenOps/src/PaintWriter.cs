/*
 * Widens a two-filament slicer settings JSON to N filaments, rebuilds its flush-volume matrix,
 * rewrites per-triangle paint attributes in a model XML file and zips a staged directory.
 * ExpandProject parses the JSON, rebuilds each string-array property by key, and hands
 * flush_volumes_matrix to FlushMatrix. FlushMatrix mixes Predict's colour-based estimate with
 * measured volumes and keeps the original volume for colour pairs already present. LoadMeasured
 * reads the measured table once into a static field that later calls reuse. WriteModel and Package
 * work on files and share no state with the JSON path.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Turns one ready 2-colour settings file into an N-colour project: every per-filament value
/// copied from its source filament, each colour with its own index, and the flush matrix
/// recomputed from the colours.
///
/// The file is emitted by hand: one scalar per line, arrays pretty-printed one element per line.
/// </summary>
public static class PaintWriter
{
    /// <summary>
    /// These keys are split per filament even when the caller's expandKeys omits them, so like any
    /// expanded key their length must be a multiple of oldN.
    /// </summary>
    public static readonly HashSet<string> ExtraExpand =
    [
        "filament_flush_temp_fast", "filament_mixed_gradient_curve",
        "filament_mixed_gradient_per_part", "filament_preheat_temperature_delta",
    ];

    /// <summary>
    /// The expanded project as text. <paramref name="oldN"/> is the number of filaments in the file.
    /// </summary>
    public static string ExpandProject(string json, IList<FilamentSlot> slots,
        HashSet<string> expandKeys, int oldN, Action<string> log)
    {
        // The root must be an object whose values are strings or arrays; any other kind throws
        // below, and a non-string array element makes GetString throw.
        var doc = JsonDocument.Parse(json);
        // Properties stay in input order, so the written file lists keys in the same order.
        var obj = new List<KeyValuePair<string, object>>();   // List<string> or string
        int n = slots.Count;

        // length of filament_self_index, also accepted as a per-filament length
        int oldNj = doc.RootElement.TryGetProperty("filament_self_index", out var sj) && sj.ValueKind == JsonValueKind.Array
            ? sj.GetArrayLength() : oldN;

        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            var el = prop.Value;
            if (el.ValueKind == JsonValueKind.String)
            { obj.Add(new KeyValuePair<string, object>(prop.Name, el.GetString())); continue; }
            if (el.ValueKind != JsonValueKind.Array)
                throw new Exception($"unexpected value kind for {prop.Name}");
            // Unless a branch below replaces it, res stays this list and the property is copied
            // unchanged.
            var list = el.EnumerateArray().Select(x => x.GetString()).ToList();
            var res = list;

            // A key from PerFilamentKeys.Extra is checked against both oldN and the
            // filament_self_index length; with oldN 2, three entries are logged and kept, while
            // two entries fall through to the expansion below.
            if (PerFilamentKeys.Extra.Contains(prop.Name) && expandKeys.Contains(prop.Name)
                && list.Count != oldN && list.Count != oldNj)
            {
                // not one per filament - left as it is
                log($"{prop.Name}: {list.Count} entries for {oldN} filaments - not one per filament, left as it is");
            }
            else if (expandKeys.Contains(prop.Name) || ExtraExpand.Contains(prop.Name))
            {
                if (list.Count % oldN != 0)
                    throw new Exception($"{prop.Name}: length {list.Count} not a multiple of {oldN}");
                // Each filament owns w consecutive values; with oldN 2 and 4 entries w is 2, and a
                // slot with Template 2 copies entries 2 and 3.
                int w = list.Count / oldN;
                res = [];
                for (int j = 0; j < n; j++)
                {
                    // Template is 1-based, so it must lie in 1..oldN or the index below is out of
                    // range.
                    int src = slots[j].Template - 1;
                    for (int k = 0; k < w; k++) res.Add(list[src * w + k]);
                }
                // The colour keys take one entry per slot from the slot colours, ignoring w;
                // filament_self_index is emptied and refilled just below.
                res = prop.Name switch
                {
                    "filament_colour" or "filament_multi_colour" => [.. slots.Select(x => x.Color)],
                    "filament_self_index" => [],
                    _ => res,
                };
                // Each slot writes its own 1-based position w times, so three slots with w 1 give
                // 1, 2, 3.
                if (prop.Name == "filament_self_index")
                    for (int j = 0; j < n; j++)
                        for (int k = 0; k < w; k++) res.Add((j + 1).ToString(CultureInfo.InvariantCulture));
            }
            else if (prop.Name is "different_settings_to_system" or "inherits_group")
            {
                // [own system, <one entry per filament>, process]
                if (list.Count != oldN + 2) throw new Exception($"{prop.Name} unexpected length {list.Count}");
                // Index 0 is the leading entry, so Template indexes the filament entries without
                // subtracting 1; with oldN 2 there are 4 entries, Template 2 reads entry 2, and
                // entry 3 closes the list.
                res = [list[0]];
                for (int j = 0; j < n; j++) res.Add(list[slots[j].Template]);
                res.Add(list[oldN + 1]);
            }
            else if (prop.Name is "filament_nozzle_map" or "filament_volume_map")
                res = [.. Enumerable.Repeat("0", n)];    // single-nozzle printer
            else if (prop.Name == "flush_volumes_matrix")
            {
                // ext counts the oldN-by-oldN blocks, so 8 entries with oldN 2 give 2; entries
                // beyond whole blocks are dropped by the integer division.
                int ext = list.Count / (oldN * oldN);
                // Colours come from the input document, not the expanded one, so FlushMatrix can
                // find each colour's original row and column; GetProperty throws if
                // filament_colour is absent.
                var inputColors = doc.RootElement.GetProperty("filament_colour");
                var oldColors = inputColors.EnumerateArray().Select(x => x.GetString()).ToList();
                res = FlushMatrix([.. slots.Select(x => x.Color)], ext, list, oldN, oldColors, log);
            }

            obj.Add(new KeyValuePair<string, object>(prop.Name, res!));
        }

        // Indents by four spaces, puts each array element on its own line at eight spaces, writes
        // empty arrays as [] and ends with a newline.
        var sb = new StringBuilder("{\n");
        for (int i = 0; i < obj.Count; i++)
        {
            sb.Append("    ").Append(JsonSerializer.Serialize(obj[i].Key)).Append(": ");
            if (obj[i].Value is string s) sb.Append(Esc(s));
            else
            {
                var arr = (List<string>)obj[i].Value;
                if (arr.Count == 0) sb.Append("[]");
                else
                {
                    sb.Append("[\n");
                    for (int k = 0; k < arr.Count; k++)
                        sb.Append("        ").Append(Esc(arr[k])).Append(k + 1 < arr.Count ? ",\n" : "\n");
                    sb.Append("    ]");
                }
            }
            sb.Append(i + 1 < obj.Count ? ",\n" : "\n");
        }
        return sb.Append("}\n").ToString();
    }

    /// <summary>
    /// Turns one string into a quoted JSON literal; the relaxed encoder leaves HTML-sensitive
    /// characters such as &lt; and &amp; unescaped but still escapes quotes, backslashes and
    /// control characters.
    /// </summary>
    private static string Esc(string s) => JsonSerializer.Serialize(s,
        new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Measured volumes keyed "src&gt;dst" by colour string and compared case-insensitively; null
    /// means not yet loaded, and an empty dictionary means no data file.
    /// </summary>
    private static Dictionary<string, int>? measured;

    /// <summary>
    /// The dictionary is assigned before the file is read, so every later call returns at once.
    /// </summary>
    private static void LoadMeasured()
    {
        if (measured != null) return;
        measured = new(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(BambuStudio.Resources, "flush", "flush_data_dual_standard.txt");
        // Without the file the table stays empty and FlushMatrix relies on prediction alone.
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only lines of three space-separated fields are kept: two starting with '#' and an
            // integer third; a repeated pair overwrites the earlier value.
            if (f.Length == 3 && f[0].StartsWith('#') && f[1].StartsWith('#')
                && int.TryParse(f[2], out int v)) measured[f[0] + ">" + f[1]] = v;
        }
    }

    /// <summary>
    /// Leading '#' characters are trimmed and the next six hex digits become channels in 0..1, so
    /// "#FF8000" gives 1, about 0.502 and 0; fewer digits throw and extra ones are ignored.
    /// </summary>
    private static void Rgb(string hex, out double r, out double g, out double b)
    {
        hex = hex.TrimStart('#');
        r = Convert.ToInt32(hex[..2], 16) / 255.0;
        g = Convert.ToInt32(hex.Substring(2, 2), 16) / 255.0;
        b = Convert.ToInt32(hex.Substring(4, 2), 16) / 255.0;
    }

    /// <summary>
    /// Hue comes out in degrees 0..360 and saturation and value in 0..1; a grey (d of 0) gets hue 0
    /// and saturation 0.
    /// </summary>
    private static void Hsv(double r, double g, double b, out double h, out double s, out double v)
    {
        double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), d = mx - mn;
        v = mx; s = mx > 0 ? d / mx : 0;
        if (d <= 0) { h = 0; return; }
        // The modulo goes negative when g is below b, which the wrap below corrects.
        if (mx == r) h = 60 * (((g - b) / d) % 6);
        else if (mx == g) h = 60 * ((b - r) / d + 2);
        else h = 60 * ((r - g) / d + 4);
        if (h < 0) h += 360;
    }

    /// <summary>Predicted flush volume from one colour to another, in mm3.</summary>
    public static double Predict(string src, string dst)
    {
        Rgb(src, out double r1, out double g1, out double b1);
        Rgb(dst, out double r2, out double g2, out double b2);
        Hsv(r1, g1, b1, out double h1, out double s1, out double v1);
        Hsv(r2, g2, b2, out double h2, out double s2, out double v2);
        // Each colour becomes a point at angle hue with radius saturation times value, so dh and
        // dn are axis differences, and their distance, capped at 1.2, measures the change in
        // chroma.
        double dh = Math.Cos(h1 * Math.PI / 180) * s1 * v1 - Math.Cos(h2 * Math.PI / 180) * s2 * v2;
        double dn = Math.Sin(h1 * Math.PI / 180) * s1 * v1 - Math.Sin(h2 * Math.PI / 180) * s2 * v2;
        double dh2 = Math.Min(1.2, Math.Sqrt(dh * dh + dn * dn));
        // Luma decides the direction: reaching an equal or brighter colour costs (ΔY)^0.7 × 560,
        // and a darker one ΔY × 80.
        double Y1 = r1 * 0.3 + g1 * 0.59 + b1 * 0.11, Y2 = r2 * 0.3 + g2 * 0.59 + b2 * 0.11;
        double sb;
        if (Y2 >= Y1) { sb = Math.Pow(Y2 - Y1, 0.7) * 560; }
        else
        {
            sb = (Y1 - Y2) * 80;
            dh2 = Math.Min(0.67 * v2 + 0.33 * s2, dh2);     // lighter-to-darker: don't over-penalise low saturation
        }
        // Combines the two terms as sqrt(a² + c² + a·c), since cos 120° is −0.5; white to black
        // gives a 0 and c 80, so 176 after the floor and offset, plus 20 for near-black is 196,
        // while black to white gives 656.
        double a = 230 * dh2, c = sb;
        double extra = Math.Sqrt(a * a + c * c - 2 * a * c * Math.Cos(120 * Math.PI / 180));
        // Identical colours still get 60 + 96 = 156.
        extra = Math.Max(extra, 60) + 96;
        if (Y2 < 0.05) extra += 20;
        return extra;
    }

    /// <summary>
    /// Returns ext blocks of n×n volumes as text, with rows for the source slot, columns for the
    /// destination and zeros on the diagonal.
    /// </summary>
    private static List<string> FlushMatrix(List<string> cols, int ext, List<string> old, int oldN,
        List<string> origCols, Action<string> log)
    {
        // Must come before the lookup below, which reads measured without a null check.
        LoadMeasured();
        int n = cols.Count;
        var res = new List<string>();
        int cmp = 0;
        double mx = 0;
        for (int e = 0; e < ext; e++)
        {
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    int v = 0;
                    if (i != j)
                    {
                        // Blocks after the first get 15 mm3 more, and a measured value can raise
                        // the estimate but not lower it.
                        double p = Predict(cols[i], cols[j]) + (e > 0 ? 15 : 0);
                        if (measured.TryGetValue(cols[i] + ">" + cols[j], out int m)) p = Math.Max(p, m);
                        v = (int)Math.Round(p);
                        // Where the pair existed in the 2-colour file, its volume is kept.
                        int si = origCols.FindIndex(c => string.Equals(c, cols[i], StringComparison.OrdinalIgnoreCase));
                        // FindIndex takes the first matching original colour; when two slots share
                        // a colour, si equals sj and the original diagonal entry is copied.
                        int sj = origCols.FindIndex(c => string.Equals(c, cols[j], StringComparison.OrdinalIgnoreCase));
                        if (si >= 0 && sj >= 0)
                        {
                            // Uses the output's block layout with oldN as the size, and the entry
                            // must parse as an integer.
                            int orig = int.Parse(old[e * oldN * oldN + si * oldN + sj], CultureInfo.InvariantCulture);
                            // mx and cmp only feed the log line, which shows how far predictions
                            // stray from the kept volumes.
                            mx = Math.Max(mx, Math.Abs(orig - v));
                            cmp++;
                            v = orig;
                        }
                    }
                    res.Add(v.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        log($"flush matrix {ext}x{n}x{n}; prediction vs original on {cmp} pairs: max |err| {mx:F0} mm3");
        return res;
    }

    /// <summary>
    /// Copies the model with the paint_color of every triangle of object id="1" replaced by the
    /// matching entry of <paramref name="paint"/> (dropped where that entry is empty).
    /// <paramref name="paint"/> is positional: exactly one entry per triangle of object id="1".
    /// </summary>
    public static void WriteModel(string srcModel, string dstModel, string[] paint)
    {
        // Reads line by line, so each <object and <triangle tag must start its own line after
        // leading spaces only; output is BOM-free UTF-8 with \n line ends.
        using var ins = new StreamReader(srcModel, Encoding.UTF8, false, 4 << 20);
        using var outs = new StreamWriter(dstModel, false, new UTF8Encoding(false), 4 << 20);
        string? ln;
        bool inMesh = false;
        int got = 0;
        var sb = new StringBuilder(256);
        while ((ln = ins.ReadLine()) != null)
        {
            int i = 0;
            while (i < ln.Length && ln[i] == ' ') i++;
            // Every <object line resets inMesh, so only triangles up to the next object tag are
            // rewritten.
            if (String.CompareOrdinal(ln, i, "<object ", 0, 8) == 0) inMesh = ln.Contains(" id=\"1\"");
            if (inMesh && String.CompareOrdinal(ln, i, "<triangle ", 0, 10) == 0)
            {
                int at = ln.IndexOf(" paint_color=\"", StringComparison.Ordinal);
                // Everything from an existing paint_color onward is cut, otherwise the line is cut
                // before its last "/>"; a triangle line with neither makes the slice throw.
                string head = at >= 0 ? ln[..at] : ln[..ln.LastIndexOf("/>", StringComparison.Ordinal)];
                sb.Clear().Append(head);
                // More triangles than entries throws IndexOutOfRangeException here; fewer are
                // caught by the count check after the loop, once the output is already written.
                if (!string.IsNullOrEmpty(paint[got])) sb.Append(" paint_color=\"").Append(paint[got]).Append('"');
                sb.Append("/>");
                outs.Write(sb.ToString()); outs.Write('\n');
                got++;
            }
            else { outs.Write(ln); outs.Write('\n'); }
        }
        if (got != paint.Length)
            throw new Exception($"triangle count mismatch: wrote {got}, expected {paint.Length}");
    }

    /// <summary>
    /// Builds the archive in outFile.partial and moves it into place only after it is closed, so a
    /// failure partway leaves any existing outFile untouched.
    /// </summary>
    public static void Package(string stageDir, string outFile, bool deterministic = true)
    {
        outFile = Path.GetFullPath(outFile);
        string tmp = outFile + ".partial";
        // CreateNew refuses an existing file, so a leftover partial file is removed first.
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var fs = new FileStream(tmp, FileMode.CreateNew))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Entries in a fixed order: content types, _rels, 3D, then the rest; with
            // deterministic set every entry also gets a fixed timestamp.
            string base_ = stageDir;
            var files = Directory.GetFiles(stageDir, "*", SearchOption.AllDirectories)
                .Select(p => Path.GetRelativePath(base_, p).Replace('\\', '/'))
                .OrderBy(p => p == "[Content_Types].xml" ? 0 : p.StartsWith("_rels/") ? 1 : p.StartsWith("3D/") ? 2 : 3)
                .ThenBy(p => p, StringComparer.Ordinal)
                .ToList();
            foreach (var p in files)
            {
                // PNG entries are stored without compression; the extension check is
                // case-sensitive.
                var e = zip.CreateEntry(p, p.EndsWith(".png") ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                if (deterministic) e.LastWriteTime = ZipEpoch;
                using var dst = e.Open();
                using var src = File.OpenRead(Path.Combine(stageDir, p));
                src.CopyTo(dst);
            }
        }
        // File.Move with two arguments does not overwrite, so an older outFile is deleted first.
        if (File.Exists(outFile)) File.Delete(outFile);
        File.Move(tmp, outFile);
    }

    /// <summary>
    /// The earliest time a zip entry can hold, so entry times don't depend on the staged files'
    /// times.
    /// </summary>
    private static readonly DateTimeOffset ZipEpoch = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
