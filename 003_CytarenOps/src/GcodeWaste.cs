/*
 * measures how much filament a sliced gcode file spends on colour-change flushing and on the prime
 * tower, compared with all extrusion. Read makes one pass over the lines. Marker comments switch
 * the flush, vflush and tower states and count changes, while M620 lines set the current tool.
 * Each extrusion amount is added to per-tool totals. The mm totals are turned into grams only
 * after the pass, using the per-filament diameters and densities read from the settings comments.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace Cytaren.Ops;

// WHERE THE PLASTIC GOES: how much of the extrusion is spent flushing one colour
// out of the hotend for another, and purging into the prime tower.
public sealed class GcodeWaste
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// matches the E value of a move, allowing a sign and a leading dot such as "E.5".
    /// </summary>
    static readonly Regex ERx = new(@"\bE(-?\d*\.?\d+)", RegexOptions.Compiled);
    static readonly Regex ToolRx = new(@"^M620 S(\d+)A", RegexOptions.Compiled);   // M620 S<filament>A switches tool: extruding after it IS that colour

    /// <summary>
    /// the change and swap counts come from marker comments only, not from tool commands.
    /// </summary>
    public int FilamentChanges, HotendSwaps;
    public double PurgeMm, TowerMm, TotalMm;
    public double PurgeGrams, TowerGrams, TotalGrams;

    /// <summary>
    /// the percentage is purge plus tower over total, and 0 when nothing was extruded.
    /// </summary>
    public string Text => string.Format(IC, "{0:N0} filament changes{1}, {2:N1} g purged, {3:N1} g prime tower, {4:N1} g in all ({5:P0} spent on color changes)",
        FilamentChanges, HotendSwaps > 0 ? string.Format(IC, " ({0:N0} hotend swaps)", HotendSwaps) : "", PurgeGrams, TowerGrams, TotalGrams, TotalGrams > 0 ? (PurgeGrams + TowerGrams) / TotalGrams : 0);

    // which filament a flush is flushing
    public double[] PurgeGramsByFilament = Array.Empty<double>();

    public static GcodeWaste Read(string gcodePath) { using var s = new StreamReader(gcodePath); return Read(s); }
    public static GcodeWaste Read(TextReader reader)
    {
        var g = new GcodeWaste();
        // default density (g/cm³) and diameter (mm) apply to every filament until settings lines
        // replace them. Since the conversion happens after the loop, the last such line read is
        // the one used.
        var density = new[] { 1.24 }; var diameter = new[] { 1.75 };
        // extrusion counts as relative until an M82 appears.
        bool rel = true, inFlush = false, inVFlush = false; bool tower = false; int tool = 0;
        var purgeMm = new Dictionary<int, double>(); var hotendMm = new Dictionary<int, double>(); var towerMm = new Dictionary<int, double>(); var totalMm = new Dictionary<int, double>();
        // credits the amount to whichever tool is current at that line.
        Action<Dictionary<int, double>, double> add = (d, mm) => { d.TryGetValue(tool, out var p); d[tool] = p + mm; };
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0) continue;
            if (line[0] == ';')
            {
                // each FEATURE line sets or clears the tower flag, which holds until the next
                // FEATURE line.
                if      (line.StartsWith("; FEATURE:", StringComparison.Ordinal))          tower = line.IndexOf("Prime tower", StringComparison.Ordinal) > 0;
                else if (line.StartsWith("; FLUSH_START", StringComparison.Ordinal))        inFlush = true;
                else if (line.StartsWith("; FLUSH_END", StringComparison.Ordinal))          inFlush = false;
                else if (line.StartsWith("; VFLUSH_START", StringComparison.Ordinal))       inVFlush = true;
                else if (line.StartsWith("; VFLUSH_END", StringComparison.Ordinal))         inVFlush = false;
                else if (line.StartsWith("; CP TOOLCHANGE START", StringComparison.Ordinal)) g.FilamentChanges++;
                else if (line.StartsWith("; NOZZLE_CHANGE_START", StringComparison.Ordinal)) g.HotendSwaps++;
                else if (inVFlush && line.StartsWith(";VG1", StringComparison.Ordinal))     { var m = ERx.Match(line); if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, IC, out var v) && v > 0) { g.PurgeMm += v; add(hotendMm, v); } }
                else if (line.StartsWith("; filament_density", StringComparison.Ordinal))   density = Numbers(line, density);
                else if (line.StartsWith("; filament_diameter", StringComparison.Ordinal))  diameter = Numbers(line, diameter);
                continue;
            }
            if (line.StartsWith("M83", StringComparison.Ordinal)) { rel = true; continue; }
            if (line.StartsWith("M82", StringComparison.Ordinal)) { rel = false; continue; }
            // tool numbers of 255 or more are ignored, and the current tool stays as it was.
            if (line.StartsWith("M620 S", StringComparison.Ordinal)) { var m = ToolRx.Match(line); if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, IC, out var t) && t < 255) tool = t; continue; }
            if (!(line.StartsWith("G1 ", StringComparison.Ordinal) || line.StartsWith("G0 ", StringComparison.Ordinal) || line.StartsWith("G2 ", StringComparison.Ordinal) || line.StartsWith("G3 ", StringComparison.Ordinal))) continue;
            if (!rel) continue;   // absolute-E moves in a relative-E print are moves, not extrusion; counting them is how a reader goes wrong
            // any trailing comment is cut off first, so an E inside it isn't read.
            var cmd = line.IndexOf(';'); var m2 = ERx.Match(cmd >= 0 ? line.Substring(0, cmd) : line);
            // non-zero negative values, such as retractions, are summed too, so the totals are net
            // amounts.
            if (!m2.Success || !double.TryParse(m2.Groups[1].Value, NumberStyles.Float, IC, out var e) || e == 0) continue;
            g.TotalMm += e; add(totalMm, e);
            // inside a flush, the amount counts as purge even when the tower feature is active.
            if (inFlush) { g.PurgeMm += e; add(purgeMm, e); } else if (tower) { g.TowerMm += e; add(towerMm, e); }
        }
        // grams = mm × cross-section in mm² × density / 1000. For example, 1000 mm of 1.75 mm
        // filament is about 2405 mm³, which is 2.98 g at 1.24.
        Func<Dictionary<int, double>, double> grams = d => d.Sum(kv => kv.Value * Area(diameter, kv.Key) * Pick(density, kv.Key) / 1000);
        // vflush amounts count in both purge and total.
        g.PurgeGrams = grams(purgeMm) + grams(hotendMm); g.TowerGrams = grams(towerMm); g.TotalGrams = grams(totalMm) + grams(hotendMm);
        g.TotalMm += hotendMm.Values.Sum();
        // WHICH filament each flush is flushing: the one the gcode last switched to (M620 S<n>A)
        int fils = new[] { purgeMm, hotendMm, totalMm }.SelectMany(d => d.Keys).DefaultIfEmpty(-1).Max() + 1;
        g.PurgeGramsByFilament = new double[Math.Max(0, fils)];
        foreach (var d in new[] { purgeMm, hotendMm })
            foreach (var kv in d)
                g.PurgeGramsByFilament[kv.Key] += kv.Value * Area(diameter, kv.Key) * Pick(density, kv.Key) / 1000;

        return g;
    }
    static double Area(double[] dia, int i) { double d = Pick(dia, i); return Math.PI * d * d / 4; }
    /// <summary>
    /// the index is clamped into range, so one value serves every filament. An empty array gives 1.
    /// </summary>
    static double Pick(double[] a, int i) => a.Length == 0 ? 1 : a[Math.Min(Math.Max(0, i), a.Length - 1)];
    static double[] Numbers(string line, double[] fallback)
    {
        // values follow the first ':' (or '=') as a comma-separated list. If nothing parses, the
        // fallback is kept.
        int c = line.IndexOf(':'); if (c < 0) c = line.IndexOf('=');
        if (c < 0) return fallback;
        var a = new List<double>();
        foreach (var s in line.Substring(c + 1).Split(',')) if (double.TryParse(s.Trim(), NumberStyles.Float, IC, out var v)) a.Add(v);
        return a.Count > 0 ? a.ToArray() : fallback;
    }
}
