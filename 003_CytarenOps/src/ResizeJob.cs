/*
 * Plain settings and result containers for a resize operation. ResizeJob holds the input and
 * output paths and options, ResizedObject records what happened to one object, and ResizeRun
 * gathers those records with the output path and any warnings.
 */
using Cytaren.Core;

namespace Cytaren.Ops;

public sealed class ResizeJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public bool AnyShape { get; set; }
    public double StretchByMm { get; set; }
    /// <summary>
    /// Per-axis factors in x, y, z order, defaulting to no change.
    /// </summary>
    public double[] Scale { get; set; } = { 1, 1, 1 };
    public bool KeepFeatures { get; set; } = true;
    public bool Holes { get; set; } = true;
    public bool Pegs { get; set; } = true;
    public double FeatureMaxMm { get; set; } = 30;
    public double MinWallMm { get; set; } = 0.8;
    public int StretchAxis { get; set; } = -1;
    /// <summary>
    /// NaN is the default here, and this attribute lets System.Text.Json read and write it as the
    /// named literal instead of failing.
    /// </summary>
    [System.Text.Json.Serialization.JsonNumberHandling(
        System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double StretchAtMm { get; set; } = double.NaN;
    public List<string> Objects { get; set; } = new();
}

public sealed class ResizedObject
{
    public string? Id, Name;
    public double[] SizeBefore, SizeAfter;
    public double[] LoBefore, HiBefore;
    public double[] Lo, Hi;
    public List<PrismFeature> Kept = new();
    /// <summary>
    /// Each feature that was not kept is paired with a text reason.
    /// </summary>
    public List<(PrismFeature F, string Why)> Left = new();
    public double[] Nudged;
    public string? Stretched, Skipped;
    public int PartsChanged;
    public bool Solid = true;
    public bool Scaled;
}

public sealed class ResizeRun
{
    /// <summary>
    /// Holds one entry per processed object, with run-wide warnings listed separately.
    /// </summary>
    public List<ResizedObject> Objects = new List<ResizedObject>();
    public string? OutputPath;
    public List<string> Warnings = new();
}
