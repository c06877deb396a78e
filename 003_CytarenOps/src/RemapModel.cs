using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>One rule: objects whose name matches → which new filament prints them, and how.</summary>
public sealed class RemapRule
{
    public string Match { get; set; } = "";           // regex, case-insensitive
    public int Original { get; set; } = 1;            // 1-based old filament
    public List<string> Slots { get; set; } = new();  // new filament keys, in order
    public string Order { get; set; } = "around";     // around | before | after
    public string Per { get; set; } = "object";       // object | island
}

/// <summary>
/// A filament-remap job, end to end. Nothing here is derived from anything: the
/// job is a file you can look at, edit, save, and load again.
/// </summary>
public sealed class RemapJob
{
    /// <summary>
    /// Save and Load share these options, so a saved job reads back with the same property names.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    public string SourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public List<FilamentSlot> Slots { get; set; } = new(); // the new line-up
    public Dictionary<int, string> Map { get; set; } = new(); // original (1-based) → new filament key
    public List<RemapRule> Rules { get; set; } = new();
    /// <summary>Whether the project's thumbnails are redrawn.</summary>
    public bool RedrawThumbnails { get; set; } = true;
    public bool DeterministicIds { get; set; } = true;
    /// <summary>Where the new filaments are purged when they are changed.</summary>
    public double? TowerX { get; set; }
    public double? TowerY { get; set; }

    /// <summary>
    /// Collects every problem instead of stopping at the first; an empty list means the job passed.
    /// </summary>
    public List<string> Validate(RemapInventory? inv = null)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(SourcePath)) errors.Add("no source project");
        else if (!File.Exists(SourcePath)) errors.Add("source project not found: " + SourcePath);
        if (string.IsNullOrWhiteSpace(OutputPath)) errors.Add("no output path");
        else if (!string.IsNullOrWhiteSpace(SourcePath) && string.Equals(Path.GetFullPath(OutputPath), Path.GetFullPath(SourcePath), StringComparison.OrdinalIgnoreCase))
            errors.Add("the output would overwrite the source project");
        if (Slots.Count == 0) errors.Add("no filaments in the new line-up");
        if (Slots.Count > 16) errors.Add($"Bambu Studio takes at most 16 filaments; this line-up has {Slots.Count}");
        // Keys are unique without case, matching the lookup that expands mixed slots.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in Slots)
        {
            if (string.IsNullOrWhiteSpace(s.Key)) errors.Add("a filament has no key");
            else if (!keys.Add(s.Key)) errors.Add($"filament key '{s.Key}' is used twice");
            // Mixed slots carry no colour of their own and are checked by MixedFilaments instead.
            if (!s.IsMixed && !FilamentLibrary.IsHex(s.Color)) errors.Add($"filament '{s.Key}' has no valid #RRGGBB color ('{s.Color}')");
        }
        errors.AddRange(MixedFilaments.Validate(Slots));
        foreach (var (orig, key) in Map)
            if (!keys.Contains(key ?? "")) errors.Add($"original filament {orig} maps to unknown filament '{key}'");
        foreach (var r in Rules)
        {
            if (r.Original < 1) errors.Add($"a rule targets original filament {r.Original}");
            if (r.Slots == null || r.Slots.Count == 0) errors.Add($"a rule for original filament {r.Original} has no new filament");
            else foreach (var k in r.Slots) if (!keys.Contains(k ?? "")) errors.Add($"a rule uses unknown filament '{k}'");
            // The regex is built only to check its syntax.
            try { _ = new Regex(r.Match ?? ""); } catch (ArgumentException) { errors.Add($"rule pattern '{r.Match}' is not a valid regex"); }
        }
        // The fallback check runs only when an inventory is given.
        if (inv != null)
            // Every original filament that is used must have a destination.
            for (int o = 1; o < inv.Area.Length; o++)
                if (inv.Area[o] > 0 && !Map.ContainsKey(o) && o > Slots.Count) // o <= Slots.Count falls back on new filament o
                    errors.Add($"original filament {o} is used ({inv.Area[o].ToString("F0", System.Globalization.CultureInfo.InvariantCulture)} mm2) but not mapped, and there is no new filament {o} to fall back on");
        return errors;
    }

    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
    public static RemapJob Load(string path) => System.Text.Json.JsonSerializer.Deserialize<RemapJob>(File.ReadAllText(path), Json)!;
}
