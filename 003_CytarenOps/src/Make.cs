/*
 * Holds a make job as plain data that round-trips through System.Text.Json, with text and numeric
 * parameters looked up by case-insensitive key. FromJson repairs what deserialization leaves
 * behind (null collections and lost comparers), so P and S can be used straight after loading.
 * Validate gathers every problem into a list instead of stopping at the first one. MakeResult
 * carries the output of a run, and Generators supplies the shape names that Validate accepts plus
 * a help text for each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

// A make job: the shape, its parameters and where the project goes, as plain data that round-trips through JSON.

public sealed class MakeJob
{
    public string Shape { get; set; } = "chain"; // generator name: chain (the necklace) or pendant (a single charm)
    /// <summary>
    /// P reads these numbers by key, ignoring case. The comparer set here is lost on
    /// deserialization and restored in FromJson.
    /// </summary>
    public Dictionary<string, double> Params { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Text { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Colors { get; set; } = new();
    public double TowerX { get; set; } = 20;
    public double TowerY { get; set; } = 20;
    public bool Preview { get; set; } = true;
    public bool StrictChecks { get; set; } = true;
    public bool DeterministicIds { get; set; } = true;
    public string OutputPath { get; set; }               // required: where the project goes
    public string DonorPath { get; set; }                // required: a project already set up for the printer, its settings are copied
    public string BambuStudioPath { get; set; } = BambuStudio.Exe;
    public string Name { get; set; }                     // model name inside the project
    public bool ExportStl { get; set; }

    /// <summary>
    /// Null properties are left out, so an unset OutputPath, DonorPath or Name never appears in the
    /// file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static MakeJob FromJson(string json)
    {
        // A JSON document that is just null deserializes to null, and it is rejected here.
        var j = JsonSerializer.Deserialize<MakeJob>(json, Json) ?? throw new InvalidDataException("make job file is empty");
        // Rebuilding the dictionaries brings back case-insensitive lookup and turns a JSON null
        // into an empty dictionary. Keys that differ only in case, such as "LoopA" and "loopa",
        // make this constructor throw.
        j.Params = new(j.Params ?? new(), StringComparer.OrdinalIgnoreCase);
        j.Text = new(j.Text ?? new(), StringComparer.OrdinalIgnoreCase);
        j.Colors = j.Colors ?? new();
        return j;
    }

    public static MakeJob Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// Written as UTF-8 without a byte-order mark.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, ToJson(), new UTF8Encoding(false));

    /// <summary>
    /// Example: with Params {"LoopA": 150}, P("loopa", 143) returns 150; for a missing key it
    /// returns 143.
    /// </summary>
    public double P(string key, double fallback) => Params.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>
    /// An empty or null string counts as missing, so the fallback is returned.
    /// </summary>
    public string S(string key, string fallback) => Text.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : fallback;

    // Parameter problems, reported all at once before anything runs.
    public List<string> Validate()
    {
        // Returns problems and never throws; an empty list means the job can run. A
        // whitespace-only DonorPath passes the first check and is then reported as not found.
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Shape)) problems.Add("no shape chosen");
        else if (!Generators.Names.Contains(Shape, StringComparer.OrdinalIgnoreCase))
            problems.Add($"unknown shape '{Shape}'; known shapes are {string.Join(", ", Generators.Names)}");
        if (string.IsNullOrWhiteSpace(OutputPath)) problems.Add("no output path");
        if (string.IsNullOrEmpty(DonorPath)) problems.Add("no donor project: give a project already set up for the printer (--donor), its settings are copied");
        else if (!File.Exists(DonorPath)) problems.Add($"donor project not found: {DonorPath}");
        return problems;
    }
}

public sealed class MakeResult
{
    public string OutputPath;
    public List<Part> Parts = new();
    public double VolumeCm3;
    public double[] SizeMm = new double[3];
    public List<string> Warnings = new();
    public List<string> Previews = new();
    public List<string> StlFiles = new();
}

// The shapes a job can name, with a short help text for each.
public static class Generators
{
    /// <summary>
    /// Validate checks Shape against this list ignoring case, and Describe only recognises these
    /// same names.
    /// </summary>
    public static readonly List<string> Names = new() { "chain", "pendant" };

    /// <summary>
    /// A null shape becomes "" and falls through to "unknown shape".
    /// </summary>
    public static string Describe(string shape) => (shape ?? "").ToLowerInvariant() switch
    {
        "chain" => "print-in-place curb chain with a layered pendant fused to one link.\n" +
                   "  loopa, loopb    ellipse semi-axes of the necklace loop, mm\n" +
                   "  loopn           number of links\n" +
                   "  loopx, loopy    loop center on the plate, mm\n" +
                   "  pitch           link spacing along the loop, mm\n" +
                   "  amp             how far the link centerline rises and falls, mm\n" +
                   "  a, b            link cross-section semi-axes, mm\n" +
                   "  p, q            link plan-form semi-axes, mm\n" +
                   "  seg, sec        tessellation: segments round the loop, sides per section\n" +
                   "  hawkw, hawky    pendant artwork width and center height, mm\n" +
                   "  backer, body    pendant backer and body thickness, mm\n" +
                   "  word, font      banner text and typeface\n" +
                   "  links           link color pattern, e.g. \"1212\"",
        "pendant" => "single shield-shaped keychain pendant with a split-ring loop.\n" +
                     "  scale           overall scale\n" +
                     "  base, relief    slab thickness and raised artwork height, mm\n" +
                     "  head, headx, heady   artwork scale and position\n" +
                     "  num, font       number text and typeface\n" +
                     "  numh, numy, numgap   number height, position and inter-digit gap, mm\n" +
                     "  framein, framew      frame inset and band width, mm\n" +
                     "  face            color of the lower face: green, white or gray",
        _ => "unknown shape",
    };
}
