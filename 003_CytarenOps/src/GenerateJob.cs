using System.Text;
using System.Text.Json;

namespace Cytaren.Ops;

/// <summary>
/// A saved generate job: one project, many recipes. Mirrors what the generate
/// card sets, so a job file and the card build the same thing.
/// </summary>
public sealed class GenerateJob
{
    /// <summary>
    /// Save and Load share these options, so property names must match exactly; case-insensitive
    /// matching is left off.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string SourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";

    /// <summary>Object names hung from strings; every other part stays on the bed.</summary>
    public List<string> Suspended { get; set; } = new();

    public string FrameShape { get; set; } = "auto";
    public double FrameWall { get; set; } = 6;
    public double FrameGap { get; set; } = 20;
    public bool FrameFoot { get; set; } = true;

    public double Spacing { get; set; } = 3;
    public int Lines { get; set; } = 3;
    public double StartAngle { get; set; } = 15;
    public double Twist { get; set; } = 37;
    public List<double> LayerHeights { get; set; } = new() { 0.16, 0.20 };
    public double Embed { get; set; } = 3;
    public double Clearance { get; set; } = 0.25;
    public double MinSpan { get; set; } = 8;
    public double MaxSpan { get; set; } = 90;
    public bool ReplaceExisting { get; set; } = true;

    // Both are saved, so a job means the same thing in two sessions — a ZFrom
    // left to follow the last preview would quietly change the model.
    public double? StrandWidth { get; set; }
    public double? ZFrom { get; set; }
    public double? ZTo { get; set; }
    public int Filament { get; set; }

    // A second object for the strings to enclose — the frame of a suspended
    // model, standing under where it will hang.
    public bool MakeFrame { get; set; }
    public double FrameLoopMm { get; set; }
    public int FrameFilament { get; set; }
    public bool Upright { get; set; }
    public double? FirstLayer { get; set; }

    /// <summary>Everything wrong with the job as it stands; empty means it can run.</summary>
    public List<string> Validate()
    {
        var bad = new List<string>();
        // A blank path is rejected before File.Exists is tried, and gets the same message as a
        // missing file.
        if (string.IsNullOrWhiteSpace(SourcePath) || !File.Exists(SourcePath))
            bad.Add("source project not found: " + SourcePath);
        // A blank output stops here. Otherwise full paths are compared ignoring case, so a
        // relative or differently cased path to the source still counts as overwriting it.
        if (string.IsNullOrWhiteSpace(OutputPath))
            bad.Add("no output path");
        else if (!string.IsNullOrWhiteSpace(SourcePath) &&
                 string.Equals(Path.GetFullPath(OutputPath), Path.GetFullPath(SourcePath),
                               StringComparison.OrdinalIgnoreCase))
            bad.Add("the output would overwrite the source project");

        // Each out-of-range height adds its own message. Invariant culture keeps "." as the
        // decimal point in that text.
        if (LayerHeights == null || LayerHeights.Count == 0) bad.Add("no layer heights");
        else foreach (var h in LayerHeights)
            if (h < 0.04 || h > 0.40)
                bad.Add("layer height " + h.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " mm is out of range (0.04-0.4)");
        if (Spacing < 0.5 || Spacing > 50) bad.Add("level spacing must be 0.5-50 mm");
        if (Lines < 1 || Lines > 12) bad.Add("lines per level must be 1-12");
        if (Embed < 0.8 || Embed > 15) bad.Add("embed depth must be 0.8-15 mm");
        if (Clearance < 0 || Clearance > 1) bad.Add("slot clearance must be 0-1 mm");

        if (MakeFrame)
        {
            // A null shape counts as empty, and the name is lowercased before lookup, so capitals
            // in a job file don't matter.
            if (!SuspendFrame.Shapes.Contains((FrameShape ?? "").ToLowerInvariant()))
                bad.Add("frame shape must be one of: " + string.Join(", ", SuspendFrame.Shapes));
            if (FrameWall < 2 || FrameWall > 40) bad.Add("frame wall must be 2-40 mm");
            if (FrameGap < 3 || FrameGap > 200) bad.Add("frame gap must be 3-200 mm");
            // A frame whose gap is narrower than the shortest string the job is
            // allowed to bridge would make strings the generator drops for being
            // too short — the very thing the frame was built for. Say so up front.
            if (FrameGap + 1e-9 < MinSpan)
                bad.Add("the frame gap is shorter than the shortest string allowed (min span)");
            if (FrameFilament < 0 || FrameFilament > 16) bad.Add("frame filament must be 0-16");
        }
        else if (Upright)
            bad.Add("'upright' only applies when a frame is built (make a suspended model)");
        // Equal limits fail too, because MaxSpan must be strictly above MinSpan.
        if (MinSpan < 0 || MaxSpan <= MinSpan) bad.Add("the span limits are inverted");
        // A null width, meaning not set, matches neither bound and passes.
        if (StrandWidth is < 0.2 or > 1.0) bad.Add("strand width is out of range (0.2-1.0 mm)");
        // This is checked only when both ends are set, and equal ends count as inverted.
        if (ZFrom != null && ZTo != null && ZTo <= ZFrom) bad.Add("the height range is inverted");
        if (Filament < 0 || Filament > 16) bad.Add("filament must be 0-16");
        return bad;
    }

    /// <summary>
    /// The file is written as UTF-8 without a byte-order mark.
    /// </summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));

    public static GenerateJob Load(string path) =>
        JsonSerializer.Deserialize<GenerateJob>(File.ReadAllText(path), Json)!;
}
