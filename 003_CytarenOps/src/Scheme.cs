/*
 * Describes filament palettes: each FilamentSlot is one filament, and a Scheme holds an ordered
 * slot list plus roles and groups that name slots by key. Callers turn a role, a group index or a
 * key into a 1-based filament number through Slot, which ForRole and ForGroup both end in. Schemes
 * load from JSON or from the BuiltIns list via Get, which always returns a fresh copy. Validate
 * lists problems such as bad colors or references to missing keys without throwing. JSON reading
 * and writing share one options object, so the output of ToJson reads back through FromJson.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>One filament in a palette. "Key" is this scheme's name for the filament
/// ("black", "bone", "gold", "field") and is what roles and groups refer to.
/// "MixOf" makes the slot a blend of two other slot keys.</summary>
public sealed class FilamentSlot
{
    public string? Key { get; set; }                       // name within the scheme
    public string? Name { get; set; }
    // "Colour" is accepted on read as an alias for Color.
    public string? Color { get; set; }
    /// <summary>
    /// On read, a "Colour" value fills Color only while Color is still null, so when both appear
    /// Color wins whichever comes first; the getter returns null, so with the WhenWritingNull
    /// option this property is never written.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("Colour")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ColorBefore112 { get => null; set { if (Color == null) Color = value; } }
    /// <summary>
    /// Validate reports any value below 1.
    /// </summary>
    public int Template { get; set; } = 1;
    public string FilamentId { get; set; } = "GFA00";
    public string PresetId { get; set; } = "Bambu PLA Basic @BBL X1C";

    /// <summary>The slot keys this slot blends; the slot counts as mixed only
    /// when exactly two are given.</summary>
    public List<string>? MixOf { get; set; }
    /// <summary>
    /// The gradient bounds and MixRatio are carried through JSON and Clone; nothing in this file
    /// reads them.
    /// </summary>
    public double? MixGradientFrom { get; set; }
    public double? MixGradientTo { get; set; }
    public double MixRatio { get; set; } = 0.5;

    /// <summary>
    /// A MixOf list of one or three keys makes the slot count as unmixed, so Validate then checks
    /// its Color.
    /// </summary>
    [JsonIgnore] public bool IsMixed => MixOf != null && MixOf.Count == 2;

    /// <summary>Independent editor copy, including the mix list and ratio.</summary>
    public FilamentSlot Clone() => new()
    {
        Key = Key,
        Name = Name,
        Color = Color,
        Template = Template,
        FilamentId = FilamentId,
        PresetId = PresetId,
        MixOf = MixOf == null ? null : new List<string>(MixOf),
        MixRatio = MixRatio,
        MixGradientFrom = MixGradientFrom,
        MixGradientTo = MixGradientTo,
    };

    /// <summary>
    /// The display name is a fixed prefix plus the color's display name; a null FilamentId from the
    /// color falls back to "GFA00", and PresetId keeps its default.
    /// </summary>
    public static FilamentSlot From(string key, FilamentColor c, int template = 1) =>
        new() { Key = key, Name = "Bambu " + c.DisplayName, Color = c.Hex, Template = template, FilamentId = c.FilamentId ?? "GFA00" };
}

/// <summary>A filament palette with a recipe, roles that point at slot keys,
/// and an ordered list of slot keys for shell regions.</summary>
public sealed class Scheme
{
    public string? Name { get; set; }
    public string? FileSuffix { get; set; }
    public string Recipe { get; set; } = "auto";            // auto | skulltopus | bloomrot | relief
    public List<FilamentSlot> Slots { get; set; } = new();
    /// <summary>
    /// The case-insensitive comparer lets role lookups ignore case; FromJson rebuilds this
    /// dictionary because deserialization assigns a new one without this comparer.
    /// </summary>
    public Dictionary<string, string> Roles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Groups { get; set; } = new();
    public Dictionary<string, double> Params { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Default { get; set; }                    // fallback slot key

    /// <summary>
    /// Entries are null for slots with no Color, which mixed slots may lack.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string[] Colors => Slots.Select(s => s.Color!).ToArray();
    [System.Text.Json.Serialization.JsonIgnore] public int Count => Slots.Count;

    /// <summary>1-based filament number for a slot key.</summary>
    public int Slot(string key)
    {
        // Matching ignores case and takes the first hit, so with duplicate keys later slots are
        // unreachable; in reef7, Slot("BONE") finds index 1 and returns 2.
        var i = Slots.FindIndex(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
            throw new ArgumentException($"scheme '{Name}' has no slot '{key}' (has: {string.Join(", ", Slots.Select(s => s.Key))})");
        return i + 1;
    }

    /// <summary>Slot for a role ("ornament", "eye", ...), else Default, else 1.</summary>
    public int ForRole(string role)
    {
        // A role naming a missing slot throws from Slot instead of falling back; in reef7, "eye"
        // maps to "yellow" and returns 3, while an unknown role uses Default "bone" and returns 2.
        if (Roles.TryGetValue(role, out var key))
            return Slot(key);
        if (!string.IsNullOrEmpty(Default))
            return Slot(Default);
        // With no role match and no Default the result is 1, even for a scheme with no slots.
        return 1;
    }

    /// <summary>
    /// Unlike ForRole, this ignores Default, so a role served only by the fallback reports false.
    /// </summary>
    public bool HasRole(string role) => Roles.ContainsKey(role);

    /// <summary>Slot of the nth shell region, in Groups order.</summary>
    public int ForGroup(int index)
    {
        // Without a group list the role "group" is tried, which in the built-ins falls to Default;
        // earthy8 thus gives slot 4 ("latte") for every index.
        if (Groups.Count == 0)
            return ForRole("group");
        // The double modulo wraps negative indexes too: with three groups, index -1 gives (-1 + 3)
        // % 3 = 2 and index 4 gives 1, so in reef7 they pick "green" (6) and "magenta" (5).
        return Slot(Groups[((index % Groups.Count) + Groups.Count) % Groups.Count]);
    }

    /// <summary>
    /// Lookup ignores case only while Params holds the comparer from its initializer or from
    /// FromJson.
    /// </summary>
    public double Param(string key, double fallback)
        => Params.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>Problems that would make it write a bad project.</summary>
    public List<string> Validate()
    {
        // Every check runs and adds its message, so one call reports all problems at once; an
        // empty list means none were found.
        var problems = new List<string>();
        if (Slots.Count == 0) problems.Add("scheme has no filament slots");
        if (Slots.Count > 16)
            problems.Add($"scheme has {Slots.Count} slots; Cytaren 3D Studio paints with up to 16 filaments");
        // duplicate keys
        var dup = Slots.GroupBy(s => s.Key ?? "", StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        // Keys group ignoring case with null as "", so "Gold" and "gold" collide and two keyless
        // slots show up as an empty duplicate.
        if (dup.Count > 0) problems.Add("duplicate slot key(s): " + string.Join(", ", dup));
        // Messages from MixedFilaments.Validate for the slot list are appended unchanged.
        problems.AddRange(MixedFilaments.Validate(Slots));
        for (var i = 0; i < Slots.Count; i++)
        {
            var s = Slots[i];
            if (string.IsNullOrWhiteSpace(s.Key)) problems.Add($"slot {i + 1} has no key");
            // Mixed slots skip the color check, so their Color may be empty.
            if (!s.IsMixed)
            {
                if (!FilamentLibrary.TryRgb(s.Color, out _, out _, out _))
                    problems.Add($"slot '{s.Key}' color '{s.Color}' is not a #RRGGBB value");
            }
            if (s.Template < 1)
                problems.Add($"slot '{s.Key}' template must be 1 or more");
        }
        // Roles, groups and Default are checked with the same case-insensitive match Slot uses, so
        // a reference that raises no message here will not make ForRole or ForGroup throw.
        foreach (var kv in Roles)
            if (!Slots.Any(s => string.Equals(s.Key, kv.Value, StringComparison.OrdinalIgnoreCase)))
                problems.Add($"role '{kv.Key}' points at missing slot '{kv.Value}'");
        foreach (var g in Groups)
            if (!Slots.Any(s => string.Equals(s.Key, g, StringComparison.OrdinalIgnoreCase)))
                problems.Add($"group list names missing slot '{g}'");
        // An empty or null Default is allowed, since ForRole then returns 1.
        if (!string.IsNullOrEmpty(Default) && !Slots.Any(s => string.Equals(s.Key, Default, StringComparison.OrdinalIgnoreCase)))
            problems.Add($"default points at missing slot '{Default}'");
        return problems;
    }

    /// <summary>
    /// No naming policy is set, so JSON property names are the C# names and reading matches them
    /// case-sensitively by default; null values such as unused mix fields are left out of the
    /// output.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// A JSON null literal deserializes to null and throws here; null-valued collections become
    /// empty ones, and both dictionaries are rebuilt ignoring case, which throws if two keys differ
    /// only by case.
    /// </summary>
    public static Scheme FromJson(string json)
    {
        var s = JsonSerializer.Deserialize<Scheme>(json, Json)
            ?? throw new InvalidDataException("scheme file is empty");
        s.Roles = new Dictionary<string, string>(
            s.Roles ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        s.Params = new Dictionary<string, double>(
            s.Params ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
        s.Slots ??= new List<FilamentSlot>();
        s.Groups ??= new List<string>();
        return s;
    }
    /// <summary>
    /// Writes UTF-8 without a byte order mark, replacing any existing file.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, ToJson(), new System.Text.UTF8Encoding(false));

    /// <summary>A built-in palette by name, or a .json scheme path.</summary>
    public static Scheme Get(string nameOrPath)
    {
        if (string.IsNullOrWhiteSpace(nameOrPath))
            throw new ArgumentException("no scheme given");
        // A name ending in .json or any existing file path takes the file branch, so a file called
        // "reef7" in the working directory shadows the built-in of that name.
        if (nameOrPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || File.Exists(nameOrPath))
        {
            if (!File.Exists(nameOrPath)) throw new FileNotFoundException("scheme file not found: " + nameOrPath);
            var fromFile = FromJson(File.ReadAllText(nameOrPath));
            // A scheme file with no Name takes the file name, so "warm.json" becomes "warm".
            if (string.IsNullOrEmpty(fromFile.Name))
                fromFile.Name = Path.GetFileNameWithoutExtension(nameOrPath);
            return fromFile;
        }
        // Built-in names match ignoring case; the error lists every built-in name.
        var s = BuiltIns.FirstOrDefault(x => string.Equals(x.Name, nameOrPath, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException(
                $"unknown scheme '{nameOrPath}'; built-ins are {string.Join(", ", BuiltIns.Select(x => x.Name))}, or give a path to a .json scheme");
        // The JSON round trip gives a deep copy, so caller edits to slots, roles or groups never
        // reach the shared BuiltIns entries.
        return FromJson(s.ToJson()); // hand back a copy
    }

    public static List<string> BuiltInNames() => BuiltIns.Select(s => s.Name!).ToList();

    /// <summary>
    /// FilamentId and PresetId keep the FilamentSlot defaults for every built-in slot.
    /// </summary>
    private static FilamentSlot S(string key, string name, string color, int template) =>
        new() { Key = key, Name = name, Color = color, Template = template };

    /// <summary>Built-in palettes.</summary>
    public static readonly List<Scheme> BuiltIns = new()
    {
        new Scheme
        {
            // Roles and Slots use collection initializers that add into the instances the
            // properties already hold, keeping the case-insensitive role comparer, while Groups is
            // assigned a new list; earthy8 sets no Groups, so its ForGroup goes through the role
            // fallback.
            Name = "reef7",
            FileSuffix = "7-Color",
            Recipe = "skulltopus",
            Default = "bone",
            Roles = {
                { "crease", "black" }, { "cavity", "black" }, { "back", "black" }, { "bone", "bone" },
                { "tooth", "bone" }, { "ornament", "yellow" }, { "eye", "yellow" }, { "mantle", "purple" },
            },
            Groups = new() { "turquoise", "magenta", "green" },
            Slots = {
                S("black", "Bambu PLA Basic Black", "#000000", 5),
                S("bone", "Bambu PLA Basic Jade White", "#FFFFFF", 5),
                S("yellow", "Bambu PLA Basic Sunflower Yellow", "#FEC600", 5),
                S("turquoise", "Bambu PLA Basic Turquoise", "#00B1B7", 5),
                S("magenta", "Bambu PLA Basic Magenta", "#EC008C", 5),
                S("green", "Bambu PLA Basic Bambu Green", "#00AE42", 5),
                S("purple", "Bambu PLA Basic Purple", "#5E43B7", 5),
            },
        },
        new Scheme
        {
            Name = "gilt7",
            FileSuffix = "7-Color Gilt",
            Recipe = "skulltopus",
            Default = "bone",
            Roles = {
                { "crease", "black" }, { "cavity", "black" }, { "back", "black" }, { "bone", "bone" },
                { "tooth", "bone" }, { "ornament", "gold" }, { "eye", "gold" }, { "mantle", "purple" },
            },
            Groups = new() { "turquoise", "magenta", "green" },
            Slots = {
                S("black", "Bambu PLA Basic Black", "#000000", 5),
                S("bone", "Bambu PLA Basic Jade White", "#FFFFFF", 5),
                S("gold", "Bambu PLA Basic Gold", "#E4BD68", 5),
                S("turquoise", "Bambu PLA Basic Turquoise", "#00B1B7", 5),
                S("magenta", "Bambu PLA Basic Magenta", "#EC008C", 5),
                S("green", "Bambu PLA Basic Bambu Green", "#00AE42", 5),
                S("purple", "Bambu PLA Basic Purple", "#5E43B7", 5),
            },
        },
        new Scheme
        {
            Name = "riot7",
            FileSuffix = "7-Color Riot",
            Recipe = "skulltopus",
            Default = "bone",
            Roles = {
                { "crease", "black" }, { "cavity", "black" }, { "back", "black" }, { "bone", "bone" },
                { "tooth", "bone" }, { "ornament", "magenta" }, { "eye", "yellow" }, { "mantle", "purple" },
            },
            Groups = new() { "turquoise", "yellow", "orange" },
            Slots = {
                S("black", "Bambu PLA Basic Black", "#000000", 5),
                S("bone", "Bambu PLA Basic Jade White", "#FFFFFF", 5),
                S("magenta", "Bambu PLA Basic Magenta", "#EC008C", 5),
                S("turquoise", "Bambu PLA Basic Turquoise", "#00B1B7", 5),
                S("yellow", "Bambu PLA Basic Sunflower Yellow", "#FEC600", 5),
                S("orange", "Bambu PLA Basic Pumpkin Orange", "#FF9016", 5),
                S("purple", "Bambu PLA Basic Purple", "#5E43B7", 5),
            },
        },
        new Scheme
        {
            Name = "earthy8",
            FileSuffix = "8-Color",
            Recipe = "bloomrot",
            Default = "latte",
            Roles = {
                { "cavity", "charcoal" }, { "back", "charcoal" }, { "outline", "choc" },
                { "scroll", "cocoa" }, { "field", "green" },
                { "bone", "latte" }, { "petal", "latte" }, { "rim", "tan" }, { "tooth", "tan" },
                { "seed", "terracotta" }, { "berry", "indigo" },
            },
            Slots = {
                S("charcoal", "Bambu PLA Matte Charcoal", "#000000", 1),
                S("cocoa", "Bambu PLA Basic Cocoa Brown", "#6F5034", 2),
                S("green", "Bambu PLA Matte Dark Green", "#68724D", 3),
                S("latte", "Bambu PLA Matte Latte Brown", "#D3B7A7", 4),
                S("tan", "Bambu PLA Matte Desert Tan", "#E8DBB7", 4),
                S("choc", "Bambu PLA Matte Dark Chocolate", "#4D3324", 3),
                S("terracotta", "Bambu PLA Matte Terracotta", "#B15533", 3),
                S("indigo", "Bambu PLA Basic Indigo Purple", "#482960", 2),
            },
        },
        new Scheme
        {
            Name = "vivid12",
            FileSuffix = "12-Color Fiesta",
            Recipe = "bloomrot",
            Default = "white",
            Roles = {
                { "outline", "black" }, { "cavity", "black" }, { "back", "black" }, { "bone", "white" },
                { "tooth", "white" }, { "field", "field" }, { "leaf", "leaf" },
                { "leafdark", "leafdark" }, { "berry", "purple" }, { "cherry", "red" }, { "seed", "yellow" },
            },
            Groups = new() { "pink", "orange", "yellow", "magenta", "red", "purple", "cobalt" },
            Slots = {
                S("black", "Bambu PLA Basic Black", "#000000", 2),
                S("white", "Bambu PLA Basic Jade White", "#FFFFFF", 2),
                S("field", "Bambu PLA Basic Turquoise", "#00B1B7", 2),
                S("leaf", "Bambu PLA Basic Bright Green", "#BECF00", 2),
                S("leafdark", "Bambu PLA Basic Mistletoe Green", "#3F8E43", 2),
                S("pink", "Bambu PLA Basic Hot Pink", "#F5547C", 2),
                S("orange", "Bambu PLA Basic Pumpkin Orange", "#FF9016", 2),
                S("yellow", "Bambu PLA Basic Sunflower Yellow", "#FEC600", 2),
                S("magenta", "Bambu PLA Basic Magenta", "#EC008C", 2),
                S("red", "Bambu PLA Basic Red", "#C12E1F", 2),
                S("purple", "Bambu PLA Basic Purple", "#5E43B7", 2),
                S("cobalt", "Bambu PLA Basic Cobalt Blue", "#0056B8", 2),
            },
        },
        new Scheme
        {
            Name = "relief4",
            FileSuffix = "4-Color",
            Recipe = "auto",
            Default = "mid",
            Roles = {
                { "cavity", "dark" }, { "crease", "dark" }, { "back", "dark" }, { "field", "mid" },
                { "raised", "light" }, { "peak", "accent" },
            },
            Groups = new() { "mid", "light", "accent" },
            Slots = {
                S("dark", "Bambu PLA Basic Black", "#000000", 1),
                S("mid", "Bambu PLA Basic Blue Grey", "#5B6579", 1),
                S("light", "Bambu PLA Basic Jade White", "#FFFFFF", 1),
                S("accent", "Bambu PLA Basic Gold", "#E4BD68", 1),
            },
        },
        new Scheme
        {
            Name = "relief6",
            FileSuffix = "6-Color",
            Recipe = "auto",
            Default = "mid",
            Roles = {
                { "cavity", "dark" }, { "crease", "dark" }, { "back", "dark" }, { "field", "mid" },
                { "raised", "light" }, { "peak", "accent" },
            },
            Groups = new() { "mid", "light", "accent", "warm", "cool" },
            Slots = {
                S("dark", "Bambu PLA Basic Black", "#000000", 1),
                S("mid", "Bambu PLA Basic Blue Grey", "#5B6579", 1),
                S("light", "Bambu PLA Basic Jade White", "#FFFFFF", 1),
                S("accent", "Bambu PLA Basic Gold", "#E4BD68", 1),
                S("warm", "Bambu PLA Basic Pumpkin Orange", "#FF9016", 1),
                S("cool", "Bambu PLA Basic Turquoise", "#00B1B7", 1),
            },
        },
    };
}
