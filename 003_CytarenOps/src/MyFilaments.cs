using System.Text.Json;
using Cytaren.Formats;
namespace Cytaren.Ops;
/// <summary>A filament the user owns: its own name and colour.</summary>
public sealed class OwnedFilament
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#808080";
    /// <summary>Material family, PLA/PETG/..., used only for the swap-cost rule.</summary>
    public string Material { get; set; } = "";
    public override string ToString() => Name + " " + Color;
}
/// <summary>The filaments the user owns, kept between runs.</summary>
public static class MyFilaments
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>The user's list. CYTAREN_FILAMENTS points it anywhere.</summary>
    public static string DefaultPath
    {
        get
        {
            // A non-empty CYTAREN_FILAMENTS takes precedence over the per-user application data
            // folder.
            var p = Environment.GetEnvironmentVariable("CYTAREN_FILAMENTS");
            if (!string.IsNullOrEmpty(p)) return p;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "CytarenStudio", "my-filaments.json");
        }
    }
    public static List<OwnedFilament> Load(string? path = null)
    {
        path ??= DefaultPath;
        // A missing file gives an empty list, and so does a file holding JSON null.
        if (!File.Exists(path)) return new();
        return JsonSerializer.Deserialize<List<OwnedFilament>>(File.ReadAllText(path), Json) ?? new();
    }
    public static void Save(IEnumerable<OwnedFilament> list, string? path = null)
    {
        path ??= DefaultPath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(list.ToList(), Json));
    }
    /// <summary>
    /// "Red PLA=#C1272D,Black,Bambu Silver Metallic": Name=#RRGGBB entries with their
    /// hex colour, else names from the Bambu catalogue.
    /// </summary>
    public static List<OwnedFilament> Parse(string spec)
    {
        var r = new List<OwnedFilament>();
        // Commas and semicolons both separate entries, so neither can appear in a name.
        foreach (var raw in spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var item = raw.Trim();
            if (item.Length == 0) continue;
            // The last '=' separates the name from the colour, so a name may itself contain '='.
            // If the part after it is not hex, the whole item is looked up in the catalogue.
            var eq = item.LastIndexOf('=');
            if (eq > 0 && FilamentLibrary.IsHex(item[(eq + 1)..].Trim()))
            {
                var n = item[..eq].Trim();
                r.Add(new OwnedFilament { Name = n,
                    Color = FilamentLibrary.Normalize(item[(eq + 1)..].Trim()),
                    Material = MaterialOf(n) });
                continue;
            }
            // A second lookup runs with "Bambu " removed. "Bambu Silver Metallic" is retried as
            // "Silver Metallic".
            var m = FilamentLibrary.Find(item) ?? FilamentLibrary.Find(item.Replace("Bambu ", ""));
            // One unknown entry fails the whole spec, and nothing is returned.
            if (m == null) throw new ArgumentException($"'{item}' is not in the Bambu catalog; write it as Name=#RRGGBB");
            r.Add(new OwnedFilament { Name = m.DisplayName, Color = FilamentLibrary.Normalize(m.Hex),
                Material = MaterialOf(m.Type) });
        }
        return r;
    }
    /// <summary>The material family of a filament name, empty when it has none.</summary>
    public static string MaterialOf(string name)
    {
        // Only the start of a word has to match, and the first family in this order wins. "Silk
        // PLA-CF" gives PLA.
        foreach (var m in new[] { "PLA", "PETG", "ABS", "ASA", "TPU", "PC", "PA" })
            if ((" " + name + " ").IndexOf(" " + m, StringComparison.OrdinalIgnoreCase) >= 0) return m;
        return "";
    }
}
