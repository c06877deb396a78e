using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cytaren.Ops;

/// <summary>
/// Bambu's own profile universe, read straight off the disk.
///
/// There is no list of profiles anywhere, so this reads the slicer's own tree:
/// vendor subdirectories in the profiles folder and in the data dir's "system"
/// folder, each a set of kinds (machine, process, filament), and each vendor's
/// index json for how current it is.
///
/// Resolving a chosen preset honours both directions Bambu itself uses:
/// compatible_printers narrows what can carry a filament or process, and
/// inherits fills in whatever a preset doesn't say.
/// </summary>
public sealed class SlicerPresets
{
    public static readonly string[] Kinds = ["machine", "process", "filament"];

    public SlicerInstall Slicer { get; private set; } = null!;
    public IEnumerable<SlicerPreset> All => all;

    private readonly List<SlicerPreset> all = [];
    private readonly Dictionary<string, List<SlicerPreset>> byName =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by path, ignoring case, and shared by every lookup in this instance.
    /// </summary>
    private readonly Dictionary<string, JsonObject?> raw =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Machines worth choosing from: reachable and usable — the system
    /// ones Bambu marks instantiable and whatever the user has made.</summary>
    public List<SlicerPreset> Machines => all
        .Where(p => p.Kind == "machine" && p.Instantiable)
        .OrderBy(p => p.User ? 0 : IsMine(p) ? 1 : p.Vendor == "BBL" ? 2 : 3) // my printers come first
        .ThenBy(p => p.Vendor, StringComparer.OrdinalIgnoreCase)
        .ThenBy(p => p.PrinterModel, StringComparer.OrdinalIgnoreCase)
        .ThenBy(p => NozzleValue(p.Nozzle))
        .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The printer/nozzle pairs listed under "models" in the slicer's
    /// own config: "what I have". Empty means the slicer has never been told, and
    /// nothing is singled out.</summary>
    public HashSet<string> MyPrinters { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A machine the slicer's own list says belongs to this user.</summary>
    public bool IsMine(SlicerPreset machine) =>
        machine != null && (machine.User || MyPrinters.Contains(machine.PrinterModel + "|" + machine.Nozzle));

    /// <summary>Messages for the user about what could not be loaded.</summary>
    public List<string> Notes { get; private set; } = [];
    /// <summary>
    /// Null when the slicer config is missing or fails to parse; every lookup then behaves as if
    /// nothing is configured.
    /// </summary>
    private JsonObject? conf;

    private SlicerPresets() { }

    /// <summary>
    /// Profile files may carry comments and trailing commas.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new()
    { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static SlicerPresets Load(SlicerInstall? slicer = null)
    {
        // Detect may return null; the check below handles that case.
        var presets = new SlicerPresets { Slicer = slicer ?? SlicerInstall.Detect()! };
        if (presets.Slicer == null) { presets.Notes.Add("No slicer found: install Bambu Studio (free) to pick a printer."); return presets; }

        presets.ReadConf();

        // System profiles: every vendor folder in the profiles dir or in the data
        // dir's "system" folder. Where a vendor exists in both, the copy whose
        // index json carries the higher version wins, the system copy on a tie.
        string systemSubDir = Path.Combine(presets.Slicer.DataDir, "system");
        var vendors = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in new[] { presets.Slicer.Profiles, systemSubDir })
            if (Directory.Exists(root))
                foreach (string d in Directory.GetDirectories(root)) vendors.Add(Path.GetFileName(d)!);
        foreach (string vendor in vendors)
        {
            string userVendor = Path.Combine(presets.Slicer.Profiles, vendor);
            string sysVendor = Path.Combine(systemSubDir, vendor);
            // A missing or unreadable index json reads as 0.0, so a copy with a parsable version
            // beats one without. On equal versions the system copy is used.
            string winner = Directory.Exists(sysVendor)
                && (!Directory.Exists(userVendor)
                    || VersionOf(Path.Combine(systemSubDir, vendor + ".json")) >= VersionOf(Path.Combine(presets.Slicer.Profiles, vendor + ".json")))
                    ? sysVendor : userVendor;
            foreach (string kind in Kinds)
            {
                presets.AddFolder(Path.Combine(winner, kind), kind, vendor, user: false);
            }
        }

        // The user's own profiles: the configured preset folder first, then
        // "default" — which also covers a fresh install where preset_folder
        // isn't written at all.
        string? custom = presets.ConfString("app", "preset_folder");
        var userRoots = new List<string>();
        // Distinct drops the second entry when preset_folder is itself "default".
        if (!string.IsNullOrEmpty(custom)) userRoots.Add(Path.Combine(presets.Slicer.DataDir, "user", custom));
        userRoots.Add(Path.Combine(presets.Slicer.DataDir, "user", "default"));
        foreach (string userRoot in userRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (string kind in Kinds)
            {
                presets.AddFolder(Path.Combine(userRoot, kind), kind, "", user: true);
                // Presets in a kind's "base" subfolder are loaded as user presets too.
                presets.AddFolder(Path.Combine(userRoot, kind, "base"), kind, "", user: true);
            }

        // A user preset's displayed vendor comes off its inheritance chain.
        foreach (var p in presets.all.Where(p => p.User)) p.Vendor = presets.VendorOf(p);

        // Printer and nozzle come straight from each machine's own JSON:
        // printer_model, and printer_variant or else nozzle_diameter.
        foreach (var m in presets.all.Where(p => p.Kind == "machine" && p.Instantiable))
        {
            m.PrinterModel = presets.Text(m, "printer_model") ?? "";
            m.Nozzle = presets.Text(m, "printer_variant") ?? presets.Text(m, "nozzle_diameter") ?? "";
        }

        return presets;
    }

    /// The version stamped in a preset index's json; 0.0 when unreadable.
    private static Version VersionOf(string indexJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(indexJson), DocOptions);
            // A non-string version throws inside GetString and lands in the catch, giving 0.0.
            if (doc.RootElement.TryGetProperty("version", out var v) && Version.TryParse(v.GetString(), out var ver)) return ver;
        }
        catch (Exception) { }
        return new Version(0, 0);
    }

    private void AddFolder(string dir, string kind, string vendor, bool user)
    {
        if (!Directory.Exists(dir)) return;
        foreach (string file in Directory.GetFiles(dir, "*.json"))
        {
            var node = Read(file);
            if (node == null) continue;
            string? name = Str(node, "name");
            // A preset with no name takes its file name without extension.
            if (string.IsNullOrEmpty(name)) name = Path.GetFileNameWithoutExtension(file);
            var preset = new SlicerPreset
            {
                Kind = kind, Name = name, File = file, Vendor = vendor, User = user,
                Inherits = Str(node, "inherits") ?? "",
                // A user preset is always usable; a system one only when its own
                // json says so.
                Instantiable = user || string.Equals(Str(node, "instantiation"), "true", StringComparison.OrdinalIgnoreCase),
            };
            all.Add(preset);
            // Key is kind plus name, case-sensitive. Duplicate names across vendors or user
            // folders are all kept in the list and picked between later.
            if (!byName.TryGetValue(kind + "|" + name, out var list)) byName[kind + "|" + name] = list = [];
            list.Add(preset);
        }
    }

    private JsonObject? Read(string file)
    {
        if (raw.TryGetValue(file, out var cached)) return cached;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file), DocOptions);
            // Failures and non-object roots are cached as null too, so a bad file is read only
            // once per load.
            return raw[file] = ToNode(doc.RootElement) as JsonObject;
        }
        catch (Exception) { return raw[file] = null; }
    }

    /// <summary>A deep, node-for-node clone of a JsonElement tree.</summary>
    private static JsonNode? ToNode(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => new JsonObject(e.EnumerateObject()
            .Select(p => new KeyValuePair<string, JsonNode?>(p.Name, ToNode(p.Value)))),
        JsonValueKind.Array => new JsonArray(e.EnumerateArray().Select(ToNode).ToArray()),
        JsonValueKind.String => JsonValue.Create(e.GetString()),
        JsonValueKind.True => JsonValue.Create(true),
        JsonValueKind.False => JsonValue.Create(false),
        JsonValueKind.Number => JsonNode.Parse(e.GetRawText()),
        _ => null,
    };

    private static string? Str(JsonObject? o, string key) =>
        o != null && o.TryGetPropertyValue(key, out var v) && v is JsonValue jv && jv.TryGetValue(out string? s) ? s : null;

    private void ReadConf()
    {
        try
        {
            string confPath = Path.Combine(Slicer.DataDir, Slicer.ConfName);
            if (!File.Exists(confPath)) return;
            string text = File.ReadAllText(confPath);
            int end = text.LastIndexOf('}');
            // Anything after the last closing brace is cut off so trailing text doesn't fail the
            // parse. With no brace, or one only at index 0, the text is parsed as it is.
            if (end > 0) text = text[..(end + 1)];
            using var doc = JsonDocument.Parse(text, DocOptions);
            conf = ToNode(doc.RootElement) as JsonObject;
            if (conf?["models"] is JsonArray models)
                foreach (var m in models.OfType<JsonObject>())
                {
                    string? mod = Str(m, "model");
                    string nozzles = Str(m, "nozzle_diameter") ?? "";
                    if (!string.IsNullOrEmpty(mod))
                        foreach (string noz in nozzles.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                            MyPrinters.Add(mod + "|" + noz.Trim());
                }
        }
        catch (Exception) { conf = null; }
    }

    private string? ConfString(string section, string key) =>
        conf?[section] is JsonObject o ? Str(o, key) : null;

    /// <summary>The preset names of whatever is currently selected.</summary>
    public SlicerChoice Current()
    {
        var choice = new SlicerChoice();
        if (conf?["presets"] is not JsonObject presets) return choice;
        string? machine = Str(presets, "machine"), process = Str(presets, "process");
        // A selection is kept only when a preset of that name is still installed. Otherwise that
        // field keeps its default.
        if (machine != null && Find("machine", machine, null) != null) choice.Machine = machine;
        if (process != null && Find("process", process, null) != null) choice.Process = process;
        if (presets["filaments"] is JsonArray filaments)
            foreach (var f in filaments)
            {
                string? n = f is JsonValue v && v.TryGetValue(out string? s) ? s : null;
                if (n != null && Find("filament", n, null) != null) choice.Filaments.Add(n);
            }
        return choice;
    }

    /// <summary>A preset by kind and name; when the same name is installed twice,
    /// a user one first, then the one from the given vendor, then Bambu's own.</summary>
    public SlicerPreset? Find(string kind, string? name, string? vendor = null)
    {
        if (name == null || !byName.TryGetValue(kind + "|" + name, out var list)) return null;
        // Ranking: user 0, the given vendor 1, BBL 2, any other 3. The first one wins.
        return list.OrderBy(p => p.User ? 0 : vendor != null && p.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase) ? 1 : p.Vendor == "BBL" ? 2 : 3).First();
    }

    /// <summary>The preset a name inherits from, resolved inside the same kind —
    /// preferring the same vendor's copy when the name is installed twice. For a
    /// system preset that means its own vendor's non-user parent wins over
    /// Bambu's copy of the same generic base. A user preset falls through to its
    /// own chain first — a user parent of the same name, then its vendor's, then
    /// Bambu's.
    /// </summary>
    private SlicerPreset? Parent(SlicerPreset p)
    {
        if (string.IsNullOrEmpty(p.Inherits)) return null;
        if (!byName.TryGetValue(p.Kind + "|" + p.Inherits, out var list)) return null;
        var sameVendor = list.Where(q => q != p && !q.User && string.Equals(q.Vendor, p.Vendor, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (!p.User && sameVendor != null) return sameVendor;
        // For a user preset, a user parent ranks 0, then the same-vendor system copy, then BBL,
        // then any other. For a system preset with no same-vendor parent, user copies rank 3 with
        // the rest. Excluding q == p lets a user preset inherit a system preset of its own name.
        return list.Where(q => q != p).OrderBy(q => q.User == p.User && p.User ? 0 : q == sameVendor ? 1 : q.Vendor == "BBL" ? 2 : 3).FirstOrDefault();
    }

    public List<SlicerPreset> Chain(SlicerPreset p)
    {
        var chain = new List<SlicerPreset>();
        var cursor = p;
        // Contains stops an inherits cycle and the cap of 32 bounds the walk. The chain always
        // starts with p itself.
        while (cursor != null && !chain.Contains(cursor) && chain.Count < 32) { chain.Add(cursor); cursor = Parent(cursor); }
        return chain;
    }

    /// <summary>The vendor a user preset belongs with: the first system ancestor's.</summary>
    private string VendorOf(SlicerPreset p)
    {
        // The first system ancestor with a vendor decides. With none, the vendor stays empty.
        foreach (var c in Chain(p)) if (!c.User && c.Vendor.Length > 0) return c.Vendor;
        return "";
    }

    /// <summary>
    /// A preset's own "include" partials, resolved to the preset each names —
    /// preferring the same vendor's system copy when a name is installed twice,
    /// then Bambu's. A preset's settings can live wholly in includes, so lookup
    /// has to reach them.
    /// </summary>
    private List<SlicerPreset> Includes(SlicerPreset p)
    {
        var result = new List<SlicerPreset>();
        var node = Read(p.File);
        if (node == null || !node.TryGetPropertyValue("include", out var incNode) || incNode == null) return result;

        var names = new List<string>();
        if (incNode is JsonArray arr)
            foreach (var n in arr) { if (n is JsonValue v && v.TryGetValue(out string? s) && s != null) names.Add(s); }
        else if (incNode is JsonValue sv && sv.TryGetValue(out string? single) && !string.IsNullOrEmpty(single)) names.Add(single);

        foreach (var incName in names)
        {
            if (!byName.TryGetValue(p.Kind + "|" + incName, out var list)) continue;
            var match = list.Where(q => q != p).OrderBy(q =>
                !q.User && string.Equals(q.Vendor, p.Vendor, StringComparison.OrdinalIgnoreCase) ? 0 : q.Vendor == "BBL" ? 1 : 2).FirstOrDefault();
            if (match != null) result.Add(match);
        }
        return result;
    }

    /// <summary>
    /// First value of <paramref name="key"/> reachable from a preset: its own
    /// json, then each of its include partials from the last listed back, then
    /// up the inherits chain.
    /// </summary>
    private JsonNode? Lookup(SlicerPreset? p, string key, int depth = 0)
    {
        // The depth cap stops loops through includes or inherits that name each other.
        if (p == null || depth > 32) return null;
        var own = Read(p.File);
        if (own != null && own.TryGetPropertyValue(key, out var v) && v != null) return v;
        var includes = Includes(p);
        // Later includes win, so they are searched from the last listed back to the first.
        for (int i = includes.Count - 1; i >= 0; i--)
        {
            var found = Lookup(includes[i], key, depth + 1);
            if (found != null) return found;
        }
        return Lookup(Parent(p), key, depth + 1);
    }

    /// <summary>A preset's own value for a key, reaching anywhere up the chain.</summary>
    public string? Text(SlicerPreset p, string key)
    {
        var n = Lookup(p, key, 0);
        // Array-valued settings yield their first element, so ["0.4"] gives "0.4". An empty array
        // gives null.
        if (n is JsonArray a) n = a.Count > 0 ? a[0] : null;
        return n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    }

    public List<string> TextList(SlicerPreset p, string key)
    {
        var result = new List<string>();
        var n = Lookup(p, key, 0);
        if (n is JsonArray a)
            foreach (var item in a) { if (item is JsonValue v && v.TryGetValue(out string? s) && s != null) result.Add(s); }
        else if (n is JsonValue sv && sv.TryGetValue(out string? single) && single != null) result.Add(single);
        return result;
    }

    /// <summary>The system (Bambu or vendor) ancestor a preset descends from.</summary>
    public SlicerPreset? SystemOf(SlicerPreset p)
    {
        // A system preset that is itself instantiable returns itself. Non-instantiable bases are
        // passed over.
        foreach (var c in Chain(p)) if (!c.User && c.Instantiable) return c;
        return null;
    }

    /// <summary>The usable profiles of a kind compatible with a machine: from the
    /// machine's vendor (or without one), and listing the machine or its system
    /// ancestor in "compatible_printers" when that list is given. User presets
    /// come first, then by name.</summary>
    public List<SlicerPreset> CompatibleWith(SlicerPreset machine, string kind)
    {
        var result = new List<SlicerPreset>();
        if (machine == null) return result;
        var system = SystemOf(machine);
        // Both names are accepted so a user machine matches profiles that list only the system
        // printer it descends from.
        var names = new HashSet<string>(StringComparer.Ordinal) { machine.Name };
        if (system != null) names.Add(system.Name);
        foreach (var p in all)
        {
            if (p.Kind != kind || !p.Instantiable) continue;
            // The vendor filter applies only when both sides have a vendor. A preset or machine
            // without one passes.
            if (p.Vendor.Length > 0 && machine.Vendor.Length > 0
                && !string.Equals(p.Vendor, machine.Vendor, StringComparison.OrdinalIgnoreCase)) continue;
            var compatible = TextList(p, "compatible_printers");
            // An absent or empty compatible_printers list means the preset fits every machine.
            if (compatible.Count > 0 && !compatible.Any(names.Contains)) continue;
            result.Add(p);
        }
        return result.OrderBy(p => p.User ? 0 : 1).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The process profile a fresh choice of printer opens with: the printer's
    /// own stated default when it's compatible; after that any system 0.20mm
    /// Standard, then anything compatible at all.
    /// </summary>
    public SlicerPreset? DefaultProcess(SlicerPreset machine)
    {
        var compatible = CompatibleWith(machine, "process");
        string? want = Text(machine, "default_print_profile");
        // When the machine names no default, want is null and this match is skipped.
        var p = compatible.FirstOrDefault(p => p.Name == want);
        return p
            ?? compatible.FirstOrDefault(p => !p.User && p.Name.Contains("0.20mm Standard"))
            ?? compatible.FirstOrDefault();
    }

    /// <summary>
    /// The filament a fresh printer choice opens with: the printer's own stated
    /// default when it's compatible; after that any system PLA Basic, then any
    /// system PLA, then anything compatible at all.
    /// </summary>
    public SlicerPreset? DefaultFilament(SlicerPreset machine)
    {
        var compatible = CompatibleWith(machine, "filament");
        string? want = Text(machine, "default_filament_profile");
        var p = compatible.FirstOrDefault(p => p.Name == want);
        return p
            ?? compatible.FirstOrDefault(p => !p.User && p.Name.Contains("PLA Basic"))
            ?? compatible.FirstOrDefault(p => !p.User && p.Name.Contains("PLA"))
            ?? compatible.FirstOrDefault();
    }

    /// <summary>
    /// The preset's own fully-merged settings — the whole chain: parent first,
    /// then each include (later wins), then the preset's own top-level keys
    /// over all.
    /// </summary>
    private JsonObject Resolve(SlicerPreset p, int depth = 0)
    {
        var own = Read(p.File);
        // Past depth 32 no parent or include is merged, so a cycle ends with only the preset's own
        // keys.
        var parent = depth < 32 ? Parent(p) : null;
        var merged = parent != null ? Resolve(parent, depth + 1) : new JsonObject();
        if (depth < 32)
            foreach (var inc in Includes(p))
                foreach (var kv in Resolve(inc, depth + 1))
                    if (!Bookkeeping.Contains(kv.Key) && kv.Key != "include")
                        merged[kv.Key] = kv.Value?.DeepClone();
        if (own != null)
            foreach (var kv in own)
                merged[kv.Key] = kv.Value?.DeepClone();
        return merged;
    }

    /// <summary>
    /// The preset, flattened to one full single-file JSON — inherits pointing
    /// at the system preset it descends from (empty for system presets), every
    /// setting written out. <paramref name="differs"/> names what the user
    /// preset overrides of that system copy (empty for system presets).
    /// </summary>
    public JsonObject Flatten(SlicerPreset p, out List<string> differs)
    {
        differs = new List<string>();
        var flat = Resolve(p, 0);
        // Own keys are copied whole in Resolve, so a preset's own include list would otherwise
        // survive.
        flat.Remove("include");              // includes are resolved into the keys above
        flat["name"] = p.Name;
        if (!flat.ContainsKey("type")) flat["type"] = p.Kind;
        var system = p.User ? SystemOf(p) : null;
        // "system" marks a preset with no user layer. Any user preset with a system ancestor reads
        // "User".
        flat["from"] = system == null ? "system" : "User";
        flat["inherits"] = system?.Name ?? "";

        if (system != null)
        {
            // differs = what the user changed: the diff of the user preset
            // against the system preset it ultimately descends from, over the
            // keys any user layer sets.
            var systemFlat = Resolve(system, 0);
            var changed = new SortedSet<string>(StringComparer.Ordinal);
            // Only keys written in some user layer are compared. Each is compared against the
            // final flattened value, not the layer's own value. A key that a nearer user layer
            // sets back to the system value is therefore not listed.
            foreach (var layer in Chain(p).Where(c => c.User))
            {
                var node = Read(layer.File);
                if (node == null) continue;
                foreach (var kv in node)
                {
                    if (Bookkeeping.Contains(kv.Key) || kv.Key == "include") continue;
                    // A key the system preset lacks leaves theirs null, so any value for it counts
                    // as changed.
                    systemFlat.TryGetPropertyValue(kv.Key, out var theirs);
                    if (!JsonNode.DeepEquals(theirs, flat[kv.Key])) changed.Add(kv.Key);
                }
            }
            differs = changed.ToList();
        }
        return flat;
    }

    /// <summary>Keys that record inheritance or identity, not a printing setting
    /// — include resolution doesn't bring them in, and the user diff ignores
    /// them.</summary>
    private static readonly HashSet<string> Bookkeeping = new(StringComparer.Ordinal)
    {
        "name", "from", "inherits", "type", "instantiation", "setting_id", "base_id",
        "filament_id", "user_id", "updated_time", "version", "is_custom_defined", "description",
        "print_settings_id", "printer_settings_id", "filament_settings_id", "url", "sub_path",
    };

    /// <summary>"0.25" → 0.25, anything unparseable → 0 (sorts first).</summary>
    private static double NozzleValue(string s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
}
