using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cytaren.Formats;

/// <summary>A named filament colour.</summary>
public sealed class FilamentColor
{
    public string FilamentId { get; set; }   // where known
    public string Type { get; set; }         // "PLA Basic", "PLA Matte", ...
    public string Name { get; set; }         // the filament's own colour name: "Black", "Jade White"
    public string Hex { get; set; }          // #RRGGBB, uppercase
    public string DisplayName => $"{Type} {Name}".Trim();
    public override string ToString() => DisplayName + " " + Hex;
}

/// <summary>
/// The filament colours Bambu Studio ships, read from its resources folder. The file
/// carries nozzle variants of the same colour, so an entry here is one colour, not one
/// per nozzle.
/// </summary>
public static class FilamentLibrary
{
    /// <summary>
    /// Load and LoadFrom share this lock so that cache and loadedFrom always change together.
    /// </summary>
    static readonly object gate = new();
    static List<FilamentColor> cache;
    static string loadedFrom;

    /// <summary>Where the colours came from.</summary>
    public static string Source { get { Load(); return loadedFrom; } }

    public static IReadOnlyList<FilamentColor> All { get { Load(); return cache; } }

    public static string DefaultCatalogPath =>
        Path.Combine(BambuStudio.FilamentProfiles, "filaments_color_codes.json");

    static void Load()
    {
        lock (gate)
        {
            // The catalogue is read once. After that, only LoadFrom replaces the list.
            if (cache != null) return;
            try
            {
                if (File.Exists(DefaultCatalogPath))
                {
                    cache = Parse(File.ReadAllText(DefaultCatalogPath));
                    // An empty result counts as a failure and falls through to the built-in list.
                    if (cache.Count > 0) { loadedFrom = DefaultCatalogPath; return; }
                }
            }
            catch { }
            // Reached on a missing file, a read or parse error, or a catalogue with no usable
            // entries.
            cache = BuiltIn();
            loadedFrom = "built-in list";
        }
    }

    /// <summary>Read a colour catalogue from the given file.</summary>
    public static void LoadFrom(string path)
    {
        // Unlike Load, there is no fallback here: errors propagate, and a file with no usable
        // entries leaves an empty list.
        lock (gate) { cache = Parse(File.ReadAllText(path)); loadedFrom = path; }
    }

    /// <summary>
    /// Entries that share Type and Name, ignoring case, collapse to the first one seen, keeping its
    /// id and hex. The result is sorted by type, then name. A root without "data" gives an empty
    /// list.
    /// </summary>
    internal static List<FilamentColor> Parse(string json)
    {
        var all = new List<FilamentColor>();
        using (var doc = JsonDocument.Parse(json))
            if (doc.RootElement.TryGetProperty("data", out JsonElement data))
                foreach (JsonElement e in data.EnumerateArray())
                {
                    string type = Get(e, "fila_type");
                    string id = Get(e, "fila_id");
                    string name = null;
                    if (e.TryGetProperty("fila_color_name", out JsonElement n) &&
                        n.ValueKind == JsonValueKind.Object && n.TryGetProperty("en", out JsonElement en))
                        name = en.GetString();
                    // Entries without a colour array, an English name or a string first colour are
                    // dropped.
                    if (!e.TryGetProperty("fila_color", out JsonElement cols) ||
                        cols.ValueKind != JsonValueKind.Array) continue;

                    // Only the FIRST colour in the list is taken as the filament's colour.
                    JsonElement first = cols.EnumerateArray().FirstOrDefault();
                    string hex = first.ValueKind == JsonValueKind.String ? first.GetString() : null;
                    if (!string.IsNullOrEmpty(hex) && !string.IsNullOrEmpty(name))
                        all.Add(new FilamentColor { FilamentId = id, Type = type, Name = name, Hex = Normalize(hex) });
                }
        // The same colour registers once per nozzle variant;
        // the colour is what is being chosen, not the nozzle.
        return all.GroupBy(f => f.Type + "|" + f.Name, StringComparer.OrdinalIgnoreCase)
                  .Select(g => g.First())
                  .OrderBy(f => f.Type, StringComparer.OrdinalIgnoreCase)
                  .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                  .ToList();
    }

    static string Get(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Accepts 6 or 8 hex digits, with an optional '#' and surrounding whitespace.
    /// </summary>
    public static bool IsHex(string s) =>
        !string.IsNullOrEmpty(s) && Regex.IsMatch(s.Trim(), "^#?[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$");

    public static string Normalize(string hex)
    {
        // Null or empty input maps to black.
        if (string.IsNullOrEmpty(hex)) return "#000000";
        hex = hex.Trim();
        if (!hex.StartsWith("#")) hex = "#" + hex;
        // For example, "ff0000ff" becomes "#FF0000". Other lengths pass through unchecked.
        if (hex.Length == 9) hex = hex.Substring(0, 7);   // drop the stored alpha
        return hex.ToUpperInvariant();
    }

    /// <summary>Filament types, distinct and sorted by name (PLA Basic, PLA Matte, ...).</summary>
    public static List<string> Types() =>
        All.Select(f => f.Type).Where(t => !string.IsNullOrEmpty(t))
           .Distinct(StringComparer.OrdinalIgnoreCase)
           .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
           .ToList();

    public static List<FilamentColor> OfType(string type) =>
        All.Where(f => string.Equals(f.Type, type, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Resolve a "PLA Basic Black" style display name to a colour.</summary>
    public static FilamentColor Find(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return null;
        var want = displayName.Trim();
        // An exact display-name match wins. The fallback tolerates extra words between type and
        // name, such as "PLA Basic - Black", and takes the first hit in list order.
        FilamentColor hit = All.FirstOrDefault(f => string.Equals(f.DisplayName, want, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit;
        // Otherwise: a name that starts with the type and ends with the colour name.
        return All.FirstOrDefault(f =>
            want.EndsWith(f.Name, StringComparison.OrdinalIgnoreCase) &&
            want.StartsWith(f.Type, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The colour closest to an arbitrary hex paint, optionally within one type.</summary>
    public static FilamentColor Nearest(string hex, string type = null)
    {
        if (!TryRgb(hex, out int r, out int g, out int b)) return null;
        // The type match ignores case. An unknown type leaves an empty pool, and the result is
        // null.
        IEnumerable<FilamentColor> pool = type != null ? OfType(type) : All;
        FilamentColor best = null; double bestD = double.MaxValue;
        foreach (FilamentColor f in pool)
        {
            if (!TryRgb(f.Hex, out int fr, out int fg, out int fb)) continue;
            // The squared RGB distance is enough for ordering, so no square root is taken. For
            // example, #FF0000 against #C12E1F gives 62²+46²+31² = 6921. Because the comparison is
            // strict, ties keep the earlier entry.
            double d = (r - fr) * (r - fr) + (g - fg) * (g - fg) + (b - fb) * (b - fb);
            if (d < bestD) { bestD = d; best = f; }
        }
        return best;
    }

    public static bool TryRgb(string hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        if (string.IsNullOrEmpty(hex)) return false;
        hex = hex.TrimStart('#');
        // Only the first six digits are read, so an alpha suffix is ignored and short forms like
        // "#ABC" are rejected.
        if (hex.Length < 6) return false;
        return int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
            && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
            && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
    }

    /// <summary>Rec. 709 relative luminance, 0 (black) .. 1 (white).</summary>
    public static double Luminance(string hex)
    {
        if (!TryRgb(hex, out int r, out int g, out int b)) return 0;
        // The weights sum to 1, so #FFFFFF gives 1.0 and #808080 gives 128/255 ≈ 0.502. An
        // unparsable hex also gives 0, the same as black.
        return (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
    }

    static List<FilamentColor> BuiltIn()
    {
        // Fallback when the catalogue file cannot be read.
        FilamentColor F(string type, string name, string hex) => new()
        {
            Type = type,
            Name = name,
            Hex = hex,
            FilamentId = type.StartsWith("PLA Basic") ? "GFA00" : "GFA01",
        };
        // These hex values are already uppercase #RRGGBB. The list is kept in this order, not
        // re-sorted, so Find and Nearest break ties by this order.
        return new List<FilamentColor>
        {
            F("PLA Basic", "Black", "#000000"), F("PLA Basic", "Jade White", "#FFFFFF"),
            F("PLA Basic", "Sunflower Yellow", "#FEC600"), F("PLA Basic", "Turquoise", "#00B1B7"),
            F("PLA Basic", "Magenta", "#EC008C"), F("PLA Basic", "Bambu Green", "#00AE42"),
            F("PLA Basic", "Purple", "#5E43B7"), F("PLA Basic", "Bright Green", "#BECF00"),
            F("PLA Basic", "Mistletoe Green", "#3F8E43"), F("PLA Basic", "Hot Pink", "#F5547C"),
            F("PLA Basic", "Pumpkin Orange", "#FF9016"), F("PLA Basic", "Red", "#C12E1F"),
            F("PLA Basic", "Cobalt Blue", "#0056B8"), F("PLA Basic", "Gold", "#E4BD68"),
            F("PLA Basic", "Cocoa Brown", "#6F5034"), F("PLA Basic", "Indigo Purple", "#482960"),
            F("PLA Matte", "Charcoal", "#000000"), F("PLA Matte", "Dark Green", "#68724D"),
            F("PLA Matte", "Latte Brown", "#D3B7A7"), F("PLA Matte", "Desert Tan", "#E8DBB7"),
            F("PLA Matte", "Dark Chocolate", "#4D3324"), F("PLA Matte", "Terracotta", "#B15533"),
        };
    }
}
