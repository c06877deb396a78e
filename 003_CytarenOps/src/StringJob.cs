using System.Text.Json;

namespace Cytaren.Ops;

// The decisions the review tool asks for, as saved to a job file. The headless
// string command runs one of these: the same file the editor previews, so what
// you reviewed is what it stamps.
//
// Layer heights are an array (not OpsJob's single height) -- running the single
// printer's own slicer on each height tells the real thing whether that height
// works. For now there is exactly one printer, so this file carries no
// printer.
//
// StringMesh is the override. When you have authored a string you stamp and the
// tool chose a different surface, naming your mesh here makes it produce the
// same model the editor showed.
public sealed class StringJob
{
    /// <summary>
    /// Relative paths resolve against the current directory; Validate compares the full paths.
    /// </summary>
    public string SourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public double? FirstLayer { get; set; }
    public double? StrandWidth { get; set; }
    /// <summary>
    /// A list in the file replaces these defaults. A file that leaves the key out keeps them.
    /// </summary>
    public List<double> LayerHeights { get; set; } = [0.16, 0.2];
    public double Embed { get; set; } = 0.25;
    public string StringMesh { get; set; } = "";

    /// <summary>
    /// Collects every problem rather than stopping at the first one. An empty list means the job
    /// passed.
    /// </summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(SourcePath) || !File.Exists(SourcePath))
            problems.Add("source project not found: " + SourcePath);
        // The overwrite check is skipped when SourcePath is blank. It ignores case, so "A.proj"
        // and "a.proj" count as the same file.
        if (string.IsNullOrWhiteSpace(OutputPath))
            problems.Add("no output path");
        else if (!string.IsNullOrWhiteSpace(SourcePath)
            && string.Equals(Path.GetFullPath(OutputPath), Path.GetFullPath(SourcePath),
                             StringComparison.OrdinalIgnoreCase))
            problems.Add("the output would overwrite the source project");
        if (LayerHeights == null || LayerHeights.Count == 0)
            problems.Add("no layer heights");
        else foreach (var h in LayerHeights)
            if (h < 0.04 || h > 0.4)
                problems.Add("layer height " + h.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " mm is out of range (0.04-0.4)");
        // A null value matches neither bound, so leaving it unset passes.
        if (FirstLayer is < 0.05 or > 0.5) problems.Add("first layer height is out of range (0.05-0.5)");
        if (StrandWidth is < 0.2 or > 1.0) problems.Add("strand width is out of range (0.2-1.0 mm)");
        // Both ends are inclusive: 0 and 2 are accepted.
        if (Embed < 0.0 || Embed > 2.0) problems.Add("embed is out of range (0-2 mm)");
        return problems;
    }

    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    /// <summary>
    /// Writes UTF-8 without a byte-order mark.
    /// </summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));

    /// <summary>
    /// Property names must match Save's casing exactly. Load does not call Validate, and a file
    /// holding just "null" returns null.
    /// </summary>
    public static StringJob Load(string path) =>
        JsonSerializer.Deserialize<StringJob>(File.ReadAllText(path), Json);
}
