/*
 * Loads a 3MF project into an in-memory arrangement model. The archive is unpacked to a cached
 * staging folder. Printer, filament, prime tower and flush settings come from the JSON project
 * settings, and plates and per-object overrides come from the XML model settings. Each object
 * instance becomes an Item that points to a shared Design; instances whose parts, normalised
 * transform and support filaments give the same key share one Design, which is built in parallel
 * from rasterised grids. Calls must run in order: ReadSettings, then ReadPlates (which fills
 * plateOf and the tower slots), then ReadObjects.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Cytaren.Ops.Arrange;

/// <summary>
/// Holds the loaded project and the plate edits made on it. Plate ids are kept 1-based and match
/// list order after every Renumber, and each item's Plate is rewritten along with them.
/// </summary>
public sealed class ArrangeProject
{
    /// <summary>
    /// Every number written into design keys and messages uses this culture, so the text does not
    /// change with the machine's decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Stage is the extraction folder that LoadFrom sets. Every file path read afterwards is built
    /// from it.
    /// </summary>
    public string SourcePath = "", Stage = "";
    public PrinterSpec Printer = new();
    public List<Filament> Filaments = new();
    public List<PlateInfo> Plates = new();
    public List<Item> Items = new();
    public List<Design> Designs = new();
    public TowerSpec Tower = new();
    public FlushSpec Flush = new();
    public string PrintSequence = "by layer";
    public string ProjectMapMode = "Auto For Flush";
    /// <summary>
    /// One entry per filament from filament_map; an entry that fails to parse becomes 1.
    /// </summary>
    public int[] ProjectMap = new int[0];
    public List<string> Notes = new();
    /// <summary>
    /// Snapshot of the plates as read, each with its own cloned Maps array, so later edits to
    /// Plates leave it unchanged.
    /// </summary>
    public List<PlateInfo> SourcePlates = new();
    /// <summary>
    /// Size and write time of the source at load; RestoreMissing passes these on.
    /// </summary>
    public long SourceLength;
    public DateTime SourceTimeUtc;
    /// <summary>
    /// Counts the items that ended up with plate 0, meaning they sit on no plate.
    /// </summary>
    public int OffPlate;
    /// <summary>
    /// Prime tower positions per plate, indexed by plate id minus one. Unparseable entries are NaN.
    /// </summary>
    double[] towerX = new double[0], towerY = new double[0];
    /// <summary>
    /// Project-wide defaults. Any ObjSettings field left unset falls back to these.
    /// </summary>
    string globalBrimType = "auto_brim", globalSupportType = "";
    double globalBrimWidth = 5;
    bool globalSupport;
    int globalSupportFilament, globalInterfaceFilament, globalRaft;
    // plate_index -> (instance, plater_id). In a project more than one can carry the same
    // instance number (every plate has instance 0), so a list, not a dictionary.
    readonly Dictionary<string, List<int[]>> plateOf = new();
    /// <summary>
    /// Items whose effective brim type is auto_brim. ReadObjects gives them a width once their
    /// design's first layer is known.
    /// </summary>
    readonly HashSet<Item> autoBrim = new();
    /// <summary>
    /// Concurrent because BuildDesign runs on parallel threads and each call stores its design's
    /// footprint centre here. PivotOf throws for a design this instance did not build.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<Design, double[]> pivotOf = new();
    internal double[] PivotOf(Design d) => pivotOf[d];

    // A mesh's painted filament states, sorted.
    internal static int[] PaintStates(Cytaren.Core.Mesh m)
    {
        // Paint strings repeat across triangles, so each distinct string is read only once.
        HashSet<string> seen = new(StringComparer.Ordinal); HashSet<int> st = new();
        for (int k = 0; k < m.P.Count; k++) { string p = m.P[k]; if (!string.IsNullOrEmpty(p) && seen.Add(p))
            { int i = p.Length - 1; while (i >= 0) { int n = Nib(p[i--]); if ((n & 3) != 0) continue; int s = (n & 12) == 12 ? (i >= 0 ? Nib(p[i--]) + 3 : 3) : n >> 2; st.Add(s); } } }
        // State 0 is dropped, so a mesh with no painting returns an empty array.
        return st.Where(x => x > 0).OrderBy(x => x).ToArray();
    }
    /// <summary>
    /// Maps '0'-'9' to 0-9 and a letter of either case to its value counting 'A' as 10.
    /// </summary>
    static int Nib(char ch) => ch <= '9' ? ch - '0' : char.ToUpperInvariant(ch) - 'A' + 10;

    /// <summary>
    /// One component of an object. C is its 12-number transform: four groups of three, with the
    /// translation in slots 9-11. Extruder 0 means the part prints with no filament of its own.
    /// </summary>
    private sealed class PartSrc { public Cytaren.Core.Mesh Mesh = null!; public double[] C = null!; public int Extruder; public ulong Hash; public string Subtype = "normal_part"; public string Name = ""; public int[] Painted = new int[0]; }

    // Hashing the mesh means walking every byte of its triangles and per-triangle state strings;
    // only the copies that will reach work are hashed, once per distinct mesh, and the run stays
    // one pass.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ulong> meshHashes = new();

    // Per-object settings from model_settings.config: every field left unset inherits the
    // project's value. Support is part of the design key, so two same-geometry objects with
    // different supports stay two designs.
    private sealed class ObjSettings
    {
        /// <summary>
        /// Null when the object's metadata lacks the key, which means inherit.
        /// </summary>
        public string? BrimType, SupportType;
        public double BrimWidth = -1;     // -1: inherit
        public bool? Support;             // null: inherit
        public int SupportFilament = -1, InterfaceFilament = -1, Raft = -1;  // -1: inherit
    }
    /// <summary>
    /// Reads the overrides from an object element's metadata children. A null element gives
    /// all-inherit settings. A value that fails to parse becomes -1 and so inherits too.
    /// </summary>
    static ObjSettings ObjectSettings(XElement? om)
    {
        var s = new ObjSettings();
        if (om == null) return s;
        s.BrimType = Meta(om, "brim_type");
        var bw = Meta(om, "brim_width"); if (bw != null) s.BrimWidth = Num(bw, -1);
        var sup = Meta(om, "enable_support"); if (sup != null) s.Support = Flag(sup);
        s.SupportType = Meta(om, "support_type");
        // The cast truncates, so "2.7" becomes filament 2.
        var sf = Meta(om, "support_filament"); if (sf != null) s.SupportFilament = (int)Num(sf, -1);
        var si = Meta(om, "support_interface_filament"); if (si != null) s.InterfaceFilament = (int)Num(si, -1);
        var rl = Meta(om, "raft_layers"); if (rl != null) s.Raft = (int)Num(rl, -1);
        return s;
    }
    /// <summary>
    /// Resolves an instance's settings against the project defaults to set its brim width and
    /// support flag.
    /// </summary>
    void ApplyObjectSettings(Item it, ObjSettings s)
    {
        var bt = s.BrimType ?? globalBrimType;
        var bw = s.BrimWidth >= 0 ? s.BrimWidth : globalBrimWidth;
        // outer_only and outer_and_inner take the width, and brim_ears takes it clamped at zero.
        // Every other type, auto_brim included, gives 0 here. For example, an unset width with the
        // default of 5 and type outer_only gives 5.
        it.Brim = bt == "outer_only" || bt == "outer_and_inner" ? bw : bt == "brim_ears" ? Math.Max(bw, 0) : 0;
        if (bt == "auto_brim") autoBrim.Add(it);
        // Raft layers count as supports: raft_layers 2 with supports off still sets HasSupports.
        // SupportOn applies the same rule.
        it.HasSupports = (s.Support ?? globalSupport) || (s.Raft < 0 ? globalRaft : s.Raft) > 0;
    }
    int SupportFilament(ObjSettings s) => s.SupportFilament < 0 ? globalSupportFilament : s.SupportFilament;
    int InterfaceFilament(ObjSettings s) => s.InterfaceFilament < 0 ? globalInterfaceFilament : s.InterfaceFilament;
    bool SupportOn(ObjSettings s) => (s.Support ?? globalSupport) || (s.Raft < 0 ? globalRaft : s.Raft) > 0;
    /// <summary>
    /// The key is built from each part's mesh hash, subtype, extruder and its own transform rounded
    /// to 5 places, then from the instance transform, whose turn and translation the caller has
    /// already removed, rounded to 4 places. The support filaments are added only while support is
    /// on. Brim is not in the key, so items that share a design can still differ in brim.
    /// </summary>
    string DesignKey(Cytaren.Formats.SrcObject so, List<PartSrc> parts, double[] L0, ObjSettings s)
    {
        var b = new System.Text.StringBuilder();
        foreach (var p in parts) { b.Append(p.Hash.ToString("X16")).Append(':').Append(p.Subtype).Append(':').Append(p.Extruder).Append(':');
            foreach (double v in p.C) b.Append(KeyNum(v, 5)).Append(','); b.Append(';'); }
        foreach (double v in L0) b.Append(KeyNum(v, 4)).Append(',');
        if (SupportOn(s)) b.Append("|sup:").Append(SupportFilament(s)).Append(',').Append(InterfaceFilament(s));
        return b.ToString();
    }
    static string KeyNum(double v, int digits) {
        // For example, 1e-7 and -1e-7 both round to zero at 5 places, and both must write "0" so
        // that two copies of one model get equal keys.
        double r = Math.Round(v, digits); if (r == 0) r = 0;   // -0 and +0 size the same model
        // "R" round-trips, so two distinct rounded values never write the same text.
        return r.ToString("R", IC);                            // one text per value: a random key rebuilds a design per copy
    }
    // The hash takes the mesh structurally: its vertices bit by bit, its triangles and its
    // per-triangle state strings, so the same mesh always hashes the same.
    static ulong HashMesh(Cytaren.Core.Mesh m)
    {
        // Uses the 64-bit FNV offset basis and prime, but mixes one whole 64-bit value per step
        // instead of one byte.
        ulong h = 14695981039346656037UL;
        void Mix(ulong v) { h ^= v; h *= 1099511628211UL; }
        // Mixes raw bit patterns, so 0.0 and -0.0 hash differently.
        foreach (double v in m.V) Mix((ulong)BitConverter.DoubleToInt64Bits(v));
        foreach (int t in m.T) Mix((ulong)t);
        // A null state string mixes a fixed marker value, so it hashes differently from an empty
        // one.
        for (int i = 0; i < m.P.Count; i++) { string? p = m.P[i]; if (p == null) Mix(0x9E37); else foreach (char c in p) Mix(c); }
        return h;
    }

    /// <summary>
    /// True when the item still sits on the plate it was loaded from. Plate 0 means off every
    /// plate, and matches only when both values are 0.
    /// </summary>
    public bool OnItsOwnPlate(Item it)
    {
        if (it.Plate == 0 || it.OrigPlate == 0) return it.Plate == it.OrigPlate;
        var p = PlateById(it.Plate);
        // A plate added in this session never matches. A loaded plate is compared by the id it had
        // in the file, so renumbering does not break the match.
        return p != null && !p.IsNew && (p.SourceId > 0 ? p.SourceId : p.Id) == it.OrigPlate;
    }

    /// <summary>
    /// Returns null once the plate limit is reached. The new id is one above the highest existing
    /// id; IsNew keeps OnItsOwnPlate from ever matching it.
    /// </summary>
    public PlateInfo? AddPlate()
    {
        if (Plates.Count >= ProjectFile.MaxPlates) return null;
        var p = new PlateInfo { Id = Plates.Select(q => q.Id).DefaultIfEmpty(0).Max() + 1, IsNew = true, MapMode = "" };
        Plates.Add(p); return p;
    }
    /// <summary>Renumber ids to match the current list order and keep items matched by old id.
    /// Returns old id to new id so callers can follow their own selection through a reorder.</summary>
    public Dictionary<int, int> Renumber()
    {
        // Maps each old id to its 1-based position. For example, plates with ids 3, 1, 2 in that
        // order map 3→1, 1→2, 2→3.
        var map = new Dictionary<int, int>();
        for (int i = 0; i < Plates.Count; i++) map[Plates[i].Id] = i + 1;
        // Items must be moved before the plate ids are rewritten, because the map is keyed by old
        // ids. Items on plate 0, or on an id no longer in the list, keep their value.
        foreach (var it in Items) if (it.Plate > 0 && map.TryGetValue(it.Plate, out int n)) it.Plate = n;
        for (int i = 0; i < Plates.Count; i++) Plates[i].Id = i + 1;
        return map;
    }
    public Dictionary<int, int>? RemoveEmptyPlates(out int removed, bool lockedToo = false)
    {
        // Finds the empty plates. Locked plates are kept unless lockedToo is set.
        var empty = Plates.Where(p => !On(p.Id).Any() && (lockedToo || !p.Locked)).ToList();
        // When every plate is empty the first one stays, so the project never loses its last
        // plate. For example, three empty plates means two are removed.
        if (empty.Count == Plates.Count && empty.Count > 0) empty.RemoveAt(0);
        removed = empty.Count;
        foreach (var p in empty) Plates.Remove(p);
        // Renumbers even when nothing was removed, so the caller always gets a map.
        return Renumber();
    }
    /// <summary>Delete a plate. Returns null when it holds objects or it's the last one.</summary>
    public Dictionary<int, int>? RemovePlate(PlateInfo plate)
    {
        // Also returns null for a plate that is not in the list.
        if (plate == null || !Plates.Contains(plate) || Plates.Count <= 1 || On(plate.Id).Any()) return null;
        Plates.Remove(plate); return Renumber();
    }
    /// <summary>Move a plate to another slot. Returns the old-to-new id map.</summary>
    public Dictionary<int, int>? MovePlate(PlateInfo plate, int toIndex)
    {
        int from = Plates.IndexOf(plate); if (from < 0) return null;
        // Clamps the target slot: toIndex 9 with four plates becomes slot 3.
        toIndex = Math.Max(0, Math.Min(Plates.Count - 1, toIndex));
        // Renumbers even without a move, so the caller always receives a map.
        if (toIndex == from) return Renumber();
        Plates.RemoveAt(from); Plates.Insert(toIndex, plate); return Renumber();
    }
    public Filament? FilamentById(int id) => Filaments.FirstOrDefault(f => f.Id == id);
    public PlateInfo? PlateById(int id) => Plates.FirstOrDefault(p => p.Id == id);
    /// <summary>
    /// A lazy query over Items; On(0) yields the off-plate items.
    /// </summary>
    public IEnumerable<Item> On(int plate) => Items.Where(i => i.Plate == plate);
    /// <summary>
    /// Converts a plate id to a zero-based slot. plateCount lets a caller ask for the layout of a
    /// different plate count; 0 means the current count.
    /// </summary>
    public double[] PlateOrigin(int plateId, int plateCount = 0) => Printer.Origin(plateId - 1, plateCount > 0 ? plateCount : Plates.Count);

    /// <summary>
    /// Throws FileNotFoundException for a missing path and ProjectOpenException for a sliced plate
    /// file, both before anything is unpacked. Any failure inside LoadFrom is rethrown through
    /// ProjectFile.Explain.
    /// </summary>
    public static ArrangeProject Load(string path, Action<string>? log = null, System.Threading.CancellationToken ct = default)
    {
        log ??= _ => { };
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("Project not found", path);
        if (fi.Name.EndsWith(".gcode.3mf", StringComparison.OrdinalIgnoreCase))
            throw new ProjectOpenException("This is a sliced plate file (.gcode.3mf). Open the project .3mf instead.");
        var ap = new ArrangeProject { SourcePath = fi.FullName, SourceLength = fi.Length, SourceTimeUtc = fi.LastWriteTimeUtc };
        // Everything below indexes the source's XML by hand, so a project it cannot use is
        // advice, not an exception log.
        try { ap.LoadFrom(fi, log, ct); }
        catch (Exception ex) { throw ProjectFile.Explain(fi.Name, ex); }
        // The summary uses the preset name when it is non-empty, and the printer model otherwise.
        log($"{fi.Name}: {(ap.Printer.Preset.Length > 0 ? ap.Printer.Preset : ap.Printer.Model)}, {ap.Plates.Count} plate{(ap.Plates.Count == 1 ? "" : "s")}, {ap.Items.Count} object{(ap.Items.Count == 1 ? "" : "s")} ({ap.Designs.Count} distinct shape{(ap.Designs.Count == 1 ? "" : "s")}), {ap.Filaments.Count} filament{(ap.Filaments.Count == 1 ? "" : "s")}");
        // The project is still returned; only a note records the plate limit.
        if (ap.Plates.Count > ProjectFile.MaxPlates) ap.Notes.Add($"this project has {ap.Plates.Count} plates: Bambu Studio's command line stops at {ProjectFile.MaxPlates}, so its check can't slice any of them");
        return ap;
    }
    void LoadFrom(FileInfo fi, Action<string> log, System.Threading.CancellationToken ct)
    {
        // Everything after this reads from the unpacked folder, not from the archive.
        Stage = Extract(fi);
        var settingsPath = Path.Combine(Stage, "Metadata", "project_settings.config");
        var modelPath = Path.Combine(Stage, "Metadata", "model_settings.config");
        if (!File.Exists(Path.Combine(Stage, "3D", "3dmodel.model"))) throw new ProjectOpenException("Not a 3MF project: it has no 3D/3dmodel.model.");
        if (!File.Exists(settingsPath)) throw new ProjectOpenException("This 3MF has no Bambu Studio settings (Metadata/project_settings.config). Open it in Bambu Studio or OrcaSlicer and save it as a project first.");
        // Settings come first: ReadPlates needs the tower positions, and ReadObjects needs the
        // filament count to check extruder numbers.
        using (var doc = JsonDocument.Parse(File.ReadAllText(settingsPath)))
            ReadSettings(doc.RootElement);
        var objs = Cytaren.Formats.Project.Load(Stage);
        // Checks the element nesting depth before XDocument parses the file.
        if (File.Exists(modelPath)) ProjectFile.CheckNesting(modelPath, 256);
        var ms = File.Exists(modelPath) ? XDocument.Load(modelPath) : null;
        // ReadPlates must run before ReadObjects, because it fills plateOf.
        ReadPlates(ms);
        ReadObjects(objs, ms, log, ct);
        // Reached only when reading succeeds; an exception leaves the method before this line.
        Cytaren.Formats.Project.Forget(Stage);
    }

    private static string Extract(FileInfo fi)
    {
        // The signature joins the lowercased path, the size and the write-time ticks, so any
        // change to the file gives a different cache folder.
        string sig = fi.FullName.ToLowerInvariant() + "|" + fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString();
        // The first 16 hex characters of the SHA-1 of the signature name the folder.
        string key; using (var sha = SHA1.Create()) key = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sig)))[..16];
        string stage = Path.Combine(Workspace.CacheFolder, "arrange_" + key);
        // Unpacks again when the folder is missing or the cache check rejects it; otherwise the
        // earlier extraction is reused.
        if (!Directory.Exists(stage) || !Workspace.CacheComplete(fi.FullName, stage))
        {
            Directory.CreateDirectory(Workspace.CacheFolder);
            ProjectFile.Unpack(fi.FullName, stage);
        }
        else {
            // A reused extraction is recent by definition: keep the cache honest either way.
            try { Directory.SetLastWriteTimeUtc(stage, DateTime.UtcNow); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Workspace.DateToday(stage);   // BambuStudio rejects a future date
        return stage;
    }
    /// <summary>
    /// Passes along the size and time recorded at load.
    /// </summary>
    public bool RestoreMissing(Action<string> log) => Workspace.RestoreMissing(SourcePath, Stage, SourceLength, SourceTimeUtc, log);

    // Bambu stores most settings as a one-element JSON array and some as a bare value
    // ("supports_enabled" is an array, the X/Y of a pad is a bare number, a single nozzle's
    // printable area is a string). One vocabulary used everywhere, so a normal file still
    // answers what it always did.
    static string? Str(JsonElement r, string k)
    {
        // Accepts a string, an array or a bare value. For example, ["0.4","0.6"] gives "0.4", 256
        // gives "256", and an empty array gives null.
        if (!r.TryGetProperty(k, out var v)) return null;
        if (v.ValueKind == JsonValueKind.String) return v.GetString();
        if (v.ValueKind == JsonValueKind.Array) { var list = v.EnumerateArray().ToList(); return list.Count == 0 ? null : list[0].ValueKind == JsonValueKind.String ? list[0].GetString() : list[0].ToString(); }
        return v.ToString();
    }
    /// <summary>
    /// A missing key gives an empty array; a scalar becomes a one-element array.
    /// </summary>
    static string[] Arr(JsonElement r, string k)
    {
        if (!r.TryGetProperty(k, out var v)) return Array.Empty<string>();
        if (v.ValueKind == JsonValueKind.Array) return v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.ToString()).ToArray();
        return v.ValueKind == JsonValueKind.String ? new[] { v.GetString()! } : new[] { v.ToString() };
    }
    /// <summary>
    /// Blank or unparseable text gives def. A trailing % divides by 100, so "50%" gives 0.5.
    /// </summary>
    static double Num(string? s, double def)
    {
        if (string.IsNullOrWhiteSpace(s)) return def;
        s = s.Trim();
        bool pct = s.EndsWith("%"); if (pct) s = s[..^1];
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, IC, out var v)) return def;
        return pct ? v / 100.0 : v;
    }
    /// <summary>
    /// Only "1" or "true" in any case is true; null and anything else is false.
    /// </summary>
    static bool Flag(string? s) => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Parses "AxB" into [A, B], with a missing B read as 0. For example, "256x0" gives [256, 0].
    /// </summary>
    static double[] Pt(string s) { var p = s.Trim().Split('x'); return new[] { Num(p[0], 0), p.Length > 1 ? Num(p[1], 0) : 0 }; }
    /// <summary>
    /// Returns the bounding box of the points, or Box.Empty when there are none.
    /// </summary>
    static Box BoxOf(IEnumerable<double[]> pts) { var b = Box.Empty; foreach (var p in pts) b = b.Union(new Box(p[0], p[1], p[0], p[1])); return b; }

    internal const double TooLargeMm = 5000;   // above this the project's own settings are damaged, not unusual

    /// <summary>
    /// Fills Printer, Filaments, Tower, Flush and the project defaults from the parsed project
    /// settings.
    /// </summary>
    void ReadSettings(JsonElement r)
    {
        var ps = Printer;
        ps.Model = Str(r, "printer_model") ?? "";
        ps.Preset = Str(r, "printer_settings_id") ?? "";
        // Only entries shaped like "XxY" count as points.
        var area = Arr(r, "printable_area").Where(s => s.Contains('x')).Select(Pt).ToList();
        // Fewer than three points falls back to a 256 x 256 mm square.
        if (area.Count < 3) area = new List<double[]> { new[] { 0.0, 0 }, new[] { 256.0, 0 }, new[] { 256.0, 256 }, new[] { 0.0, 256 } };
        ps.BedOutline = area;
        ps.Bed = BoxOf(area);
        // No bed is 5 metres across.
        if (ps.Bed.W > TooLargeMm || ps.Bed.H > TooLargeMm)
            throw new ProjectOpenException(string.Create(IC, $"This project says its printer's plate is {ps.Bed.W / 1000:0.#} x {ps.Bed.H / 1000:0.#} m, so its settings are damaged. Open it in Bambu Studio, pick the printer and save it again."));
        ps.MaxHeight = Num(Str(r, "printable_height"), 250);
        var xa = Arr(r, "extruder_printable_area");
        var xh = Arr(r, "extruder_printable_height");
        // One nozzle per nozzle_diameter entry, and always at least one.
        int n = Math.Max(1, Arr(r, "nozzle_diameter").Length);
        for (int i = 0; i < n; i++)
        {
            var noz = new Nozzle { Id = i + 1, Reach = ps.Bed, MaxHeight = ps.MaxHeight };
            // An extruder's area is one string of comma-separated "XxY" points. Its box is
            // intersected with the bed.
            if (i < xa.Length && xa[i].Contains('x')) noz.Reach = BoxOf(xa[i].Split(',').Select(Pt)).Intersect(ps.Bed);
            // A per-extruder height is used only when it is positive.
            if (i < xh.Length && Num(xh[i], 0) > 0) noz.MaxHeight = Num(xh[i], ps.MaxHeight);
            ps.Nozzles.Add(noz);
        }
        if (ps.Nozzles.Count == 1) ps.Nozzles[0].Name = "Nozzle";
        else if (ps.Nozzles.Count == 2) { bool first = ps.Nozzles[0].Reach.X0 <= ps.Nozzles[1].Reach.X0;
            ps.Nozzles[0].Name = first ? "Left" : "Right"; ps.Nozzles[1].Name = first ? "Right" : "Left"; }
        else for (int i = 0; i < ps.Nozzles.Count; i++) ps.Nozzles[i].Name = "Nozzle " + (i + 1);
        ps.ClearanceRadius = Num(Str(r, "extruder_clearance_radius"), 0);
        ps.ClearanceHeightToRod = Num(Str(r, "extruder_clearance_height_to_rod"), 0);
        ps.ClearanceHeightToLid = Num(Str(r, "extruder_clearance_height_to_lid"), 0);

        var excl = Arr(r, "bed_exclude_area").Where(s => s.Contains('x')).Select(Pt).ToList();
        // An exclusion needs at least three points and a non-empty box.
        if (excl.Count >= 3) { var ex = BoxOf(excl); if (!ex.IsEmpty) ps.KeepOuts.Add(new KeepOut { Name = "Calibration area", Area = ex }); }

        // The machine start defines that band (PA/flow lines); the machine name is a hint,
        // not a requirement, since most A1 start gcodes carry the lines under any name.
        if (Cytaren.Formats.BambuStudio.DrawsLoadLine(ps.Model, ps.Preset, Str(r, "machine_start_gcode")))
            ps.LoadLine = new Box(240, ps.Bed.Y0, 300, ps.Bed.Y0 + 8);

        bool wrap = Flag(Str(r, "enable_wrapping_detection"));
        // Each key read adds its own keep-out, clipped to the bed.
        if (wrap) foreach (string k in new[] { "wrapping_exclude_area", "head_wrap_detect_zone" }) {
            var pts = Arr(r, k).Where(s => s.Contains('x')).Select(Pt).ToList();
            if (pts.Count >= 3) { var z = BoxOf(pts).Intersect(ps.Bed); if (!z.IsEmpty) ps.KeepOuts.Add(new KeepOut { Name = "Wrapping detection", Area = z }); }
        }

        var colors = Arr(r, "filament_colour"); var types = Arr(r, "filament_type"); var presets = Arr(r, "filament_settings_id");
        var printable = Arr(r, "filament_printable"); var prime = Arr(r, "filament_prime_volume"); var chlen = Arr(r, "filament_change_length");
        var dia = Arr(r, "filament_diameter");
        // The filament count is the longest of the colour, type and preset arrays, with a minimum
        // of 1.
        int count = Math.Max(colors.Length, Math.Max(types.Length, presets.Length));
        if (count == 0) count = 1;
        for (int i = 0; i < count; i++)
        {
            var f = new Filament { Id = i + 1 };
            // A colour with alpha, "#RRGGBBAA", is cut to "#RRGGBB". Values not starting with #
            // leave the default colour.
            if (i < colors.Length && colors[i].StartsWith("#")) f.Color = colors[i].Length > 7 ? colors[i][..7] : colors[i];
            if (i < types.Length) f.Type = types[i];
            if (i < presets.Length) f.Preset = presets[i];
            // Allowed is set only from a positive integer.
            if (i < printable.Length && int.TryParse(printable[i], out int allowed) && allowed > 0) f.Allowed = allowed;
            if (i < prime.Length) f.PrimeVolume = Num(prime[i], 45);
            if (i < chlen.Length) f.ChangeLength = Num(chlen[i], 0);
            if (i < dia.Length) f.Diameter = Num(dia[i], 1.75);
            // A single-nozzle printer forces Allowed to 1, whatever the file says.
            if (ps.Nozzles.Count == 1) f.Allowed = 1;
            Filaments.Add(f);
        }

        ProjectMapMode = Str(r, "filament_map_mode") ?? "Auto For Flush";
        ProjectMap = Arr(r, "filament_map").Select(s => (int)Num(s, 1)).ToArray();

        var t = Tower;
        // The tower is enabled when the key is absent.
        t.Enabled = Flag(Str(r, "enable_prime_tower") ?? "1");
        t.Width = Num(Str(r, "prime_tower_width"), 60);
        // -1 stands for a key that is absent or unparseable.
        t.BrimWidth = Num(Str(r, "prime_tower_brim_width"), -1);
        t.LayerHeight = Num(Str(r, "layer_height"), 0.2);
        t.InfillGap = Num(Str(r, "prime_tower_infill_gap"), 1.5);
        t.RibWall = Flag(Str(r, "prime_tower_rib_wall"));
        t.RibWidth = Num(Str(r, "prime_tower_rib_width"), 8);
        t.ExtraRibLength = Num(Str(r, "prime_tower_extra_rib_length"), 0);
        t.SavingMode = string.Equals(Str(r, "prime_volume_mode"), "Saving", StringComparison.OrdinalIgnoreCase);
        var tl = Str(r, "timelapse_type");
        t.SmoothTimelapse = tl == "1" || string.Equals(tl, "smooth", StringComparison.OrdinalIgnoreCase);
        // Wrapping detection needs the feature flag and at least three area entries.
        t.WrappingDetection = wrap && Arr(r, "wrapping_exclude_area").Length > 2;
        towerX = Arr(r, "wipe_tower_x").Select(s => Num(s, double.NaN)).ToArray();
        towerY = Arr(r, "wipe_tower_y").Select(s => Num(s, double.NaN)).ToArray();
        PrintSequence = Str(r, "print_sequence") ?? "by layer";
        globalBrimType = Str(r, "brim_type") ?? "auto_brim";
        globalBrimWidth = Num(Str(r, "brim_width"), 5);
        globalSupport = Flag(Str(r, "enable_support"));
        globalSupportType = Str(r, "support_type") ?? "";
        globalSupportFilament = (int)Num(Str(r, "support_filament"), 0);
        globalInterfaceFilament = (int)Num(Str(r, "support_interface_filament"), 0);
        globalRaft = (int)Num(Str(r, "raft_layers"), 0);

        var fs = Flush;
        int nf = Filaments.Count, nz = ps.Nozzles.Count;
        // The flattened matrix holds nozzle k, from i, to j at k*nf*nf + i*nf + j. An entry that
        // fails to parse becomes 300.
        var m = Arr(r, "flush_volumes_matrix").Select(s => Num(s, 300)).ToArray();
        for (int k = 0; k < nz; k++)
        {
            var mat = new double[nf, nf];
            for (int i = 0; i < nf; i++) for (int j = 0; j < nf; j++) {
                int idx = k * nf * nf + i * nf + j;
                // The diagonal is always 0. When the array is too short for nozzle k, the first
                // nozzle's block is reused, and 300 fills any remaining gap. For example, with nf
                // = 2, nz = 2 and only 4 entries, nozzle 2 repeats nozzle 1's values.
                mat[i, j] = i == j ? 0 : idx < m.Length ? m[idx] : (i * nf + j < m.Length ? m[i * nf + j] : 300);
            }
            fs.Matrix.Add(mat);
        }
        var mul = Arr(r, "flush_multiplier").Select(s => Num(s, 1)).ToArray();
        // Missing per-nozzle multipliers repeat the first one, or 1 when there are none.
        fs.Multiplier = Enumerable.Range(0, nz).Select(k => k < mul.Length ? mul[k] : (mul.Length > 0 ? mul[0] : 1.0)).ToArray();
        var maxN = Arr(r, "extruder_max_nozzle_count").Select(s => (int)Num(s, 1)).ToArray();
        fs.MaxHotends = Enumerable.Range(0, nz).Select(k => k < maxN.Length ? Math.Max(1, maxN[k]) : 1).ToArray();
        // "extruder_nozzle_stats" reads "hardened#Quantity,hardened#Quantity,...".
        // Empty when nothing of that type is installed: "not fitted" is a real answer.
        var stats = Arr(r, "extruder_nozzle_stats");
        // A nozzle beyond the stats array counts 1. Otherwise the counts after each '#' are
        // summed, with a minimum of 1: "hardened#2,brass#1" gives 3.
        fs.Installed = Enumerable.Range(0, nz).Select(k => {
            if (k >= stats.Length) return 1;
            int total = 0;
            foreach (var ent in stats[k].Split(',', ';', '|')) { int h = ent.LastIndexOf('#'); if (h >= 0 && int.TryParse(ent[(h + 1)..], out int q)) total += q; }
            return Math.Max(1, total);
        }).ToArray();

        var prime2 = Arr(r, "filament_prime_volume_nc").Select(s => Num(s, 30)).ToArray();
        var dens = Arr(r, "filament_density").Select(s => Num(s, 1.24)).ToArray();
        fs.PrimeAfterSwap = Enumerable.Range(0, nf).Select(i => i < prime2.Length ? prime2[i] : 30.0).ToArray();
        // Densities that are non-positive or missing fall back to 1.24.
        fs.Density = Enumerable.Range(0, nf).Select(i => i < dens.Length && dens[i] > 0 ? dens[i] : 1.24).ToArray();
        fs.LayerHeight = Num(Str(r, "layer_height"), 0.2);
        // The first layer height defaults to the normal layer height.
        fs.FirstLayer = Num(Str(r, "initial_layer_print_height"), fs.LayerHeight);
        fs.LoadSeconds = Num(Str(r, "machine_load_filament_time"), 15);
        fs.UnloadSeconds = Num(Str(r, "machine_unload_filament_time"), 15);
    }

    /// <summary>
    /// Returns the value attribute of the first metadata child with this key, or null when there is
    /// none.
    /// </summary>
    static string? Meta(XElement e, string key) { var x = e.Elements("metadata").FirstOrDefault(x => (string?)x.Attribute("key") == key); return x == null ? null : (string?)x.Attribute("value"); }

    /// <summary>
    /// Builds Plates from the plate elements and records which instance of each object sits on
    /// which plate.
    /// </summary>
    void ReadPlates(XDocument? ms)
    {
        if (ms != null) foreach (var el in ms.Root!.Elements("plate"))
        {
            // A plate without an integer plater_id is skipped, along with its instances.
            if (!int.TryParse(Meta(el, "plater_id"), out int id)) continue;
            var pl = new PlateInfo { Id = id, Name = Meta(el, "plater_name") ?? "", Locked = Flag(Meta(el, "locked")),
                MapMode = Meta(el, "filament_map_mode") ?? "", PrintSequence = Meta(el, "print_sequence") ?? "" };
            var fm = Meta(el, "filament_maps");
            // filament_maps is a space-separated list of numbers.
            if (!string.IsNullOrWhiteSpace(fm)) pl.Maps = fm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (int)Num(s, 1)).ToArray();
            foreach (var mi in el.Elements("model_instance")) {
                var oid = Meta(mi, "object_id"); if (oid == null) continue;
                // A missing instance_id counts as 0; a non-integer one skips the entry.
                if (!int.TryParse(Meta(mi, "instance_id") ?? "0", out int ii)) continue;
                if (!plateOf.TryGetValue(oid, out var list)) plateOf[oid] = list = new();
                // Stores the pair [instance index, plate id].
                list.Add(new[] { ii, id });
            }
            Plates.Add(pl);
        }
        // No model settings, or no usable plate elements, gives a single plate with id 1.
        if (Plates.Count == 0) Plates.Add(new PlateInfo { Id = 1 });
        // Sorted by id because the tower arrays are indexed by id minus one, not by position.
        Plates.Sort((a, b) => a.Id.CompareTo(b.Id));
        for (int i = 0; i < Plates.Count; i++) {
            var pl = Plates[i]; int ix = pl.Id - 1;
            if (ix >= 0 && ix < towerX.Length) pl.TowerX = towerX[ix];
            if (ix >= 0 && ix < towerY.Length) pl.TowerY = towerY[ix];
            // SourceId keeps the id from the file, which OnItsOwnPlate compares against after
            // renumbering.
            pl.SourceId = pl.Id;
        }
        // The snapshot copies every field it keeps, including a clone of Maps, so edits made on
        // Plates don't reach it.
        SourcePlates = Plates.Select(pl => new PlateInfo { Id = pl.Id, SourceId = pl.Id, Name = pl.Name, Locked = pl.Locked, MapMode = pl.MapMode,
            Maps = (int[])pl.Maps.Clone(), TowerX = pl.TowerX, TowerY = pl.TowerY, PrintSequence = pl.PrintSequence }).ToList();
    }

    /// <summary>
    /// Reads and hashes every part in sequence, keys every instance, builds one design per distinct
    /// key in parallel, then places the items in instance order.
    /// </summary>
    void ReadObjects(List<Cytaren.Formats.SrcObject> objs, XDocument? ms, Action<string> log, System.Threading.CancellationToken ct)
    {
        var objMeta = new Dictionary<string, XElement>();
        if (ms != null) foreach (var el in ms.Root!.Elements("object")) {
            var id = (string?)el.Attribute("id"); if (id != null) objMeta[id] = el; }

        // Objects without instances are dropped before any work is done on them.
        var objs2 = objs.Where(o => o.Instances.Count > 0).ToList();
        // Parts are read and hashed sequentially; the designs are built in parallel further down.
        var partsOf = new Dictionary<string, List<PartSrc>>();
        foreach (var o in objs2)
        {
            ct.ThrowIfCancellationRequested();
            // The object's extruder; a missing value, or one below 1, becomes 1.
            int inst = int.TryParse(o.Extruder ?? "1", out int ix) && ix >= 1 ? ix : 1;
            var built = new List<PartSrc>();
            foreach (var c in o.Comps)
            {
                // A component without part data defaults to normal_part with an empty name.
                o.Parts.TryGetValue(c.ObjectId, out var part);
                var ps = new PartSrc
                { C = c.M, Subtype = part != null && !string.IsNullOrEmpty(part.Subtype) ? part.Subtype : "normal_part",
                  Name = part?.Get("name") ?? "" };
                // A part's own extruder of 1 or more wins. Otherwise normal parts inherit the
                // object's extruder, and other subtypes get 0.
                ps.Extruder = part != null && int.TryParse(part.Get("extruder"), out int px) && px >= 1 ? px
                    : ps.Subtype == "normal_part" ? inst : 0;
                // An extruder past the filament count is replaced by 1, and a note is added.
                if (ps.Extruder > Filaments.Count) { Notes.Add($"{o.Name ?? o.Id}: a part prints with filament {ps.Extruder}, and the project has {Filaments.Count}: taken as filament 1"); ps.Extruder = 1; }
                // An unreadable part is noted and dropped; the object keeps its other parts.
                try { ps.Mesh = Cytaren.Formats.Project.GetMesh(Stage, c); } catch (Exception ex) { Notes.Add($"object {o.Name ?? o.Id}: a part could not be read ({ex.Message})"); continue; }
                var sk = c.Path + "|" + c.ObjectId;
                // The cache key joins the stage folder, component path and object id, so each
                // component is hashed at most once per stage.
                ps.Hash = meshHashes.GetOrAdd(Stage + "|" + sk, _ => HashMesh(ps.Mesh));
                // Painted states past the filament count are discarded.
                ps.Painted = PaintStates(ps.Mesh).Where(st => st <= Filaments.Count).ToArray();
                built.Add(ps);
            }
            partsOf[o.Id] = built;
        }
        // Holds the first object and normalised transform seen for each key; that object alone
        // builds the design.
        var jobs = new Dictionary<string, Tuple<Cytaren.Formats.SrcObject, double[]>>();
        // For each item: its design key, its turn about Z and its full transform.
        var placed = new List<Tuple<Item, string, double, double[]>>();
        foreach (var o in objs2)
        {
            objMeta.TryGetValue(o.Id, out var om);
            for (int k = 0; k < o.Instances.Count; k++)
            {
                var L = o.Instances[k];
                // The design key holds the instance without its turn and its translation.
                double ang = TurnOf(L); var L0 = TurnBy(L, -ang);
                // With the turn and translation removed, a copy turned 90° at (100, 50) gives the
                // same L0, and so the same key, as an unturned copy at the origin.
                L0[9] = L0[10] = L0[11] = 0;
                // Settings are resolved per instance, but every instance of one object reads the
                // same element.
                var os = ObjectSettings(om);
                var key = DesignKey(o, partsOf[o.Id], L0, os);
                if (!jobs.ContainsKey(key)) jobs[key] = Tuple.Create(o, L0);
                // The plate comes from the first pair whose instance index matches; no entry means
                // plate 0.
                int plate = 0; if (plateOf.TryGetValue(o.Id, out var ls)) { var hit = ls.FirstOrDefault(x => x[0] == k); if (hit != null) plate = hit[1]; }
                var it = new Item { ObjectId = o.Id, Name = o.Name ?? "object " + o.Id, Instance = k, Plate = plate,
                    OrigPlate = plate, Transform = L };
                ApplyObjectSettings(it, os);
                placed.Add(Tuple.Create(it, key, ang, L));
            }
        }
        var designs = new System.Collections.Concurrent.ConcurrentDictionary<string, Design>();
        // The total triangle count of all parts. Above 3 million, the parallel build is capped at
        // 6 threads.
        long weight = partsOf.Values.Sum(l => l.Sum(q => (long)q.Mesh.NT));
        var po = new ParallelOptions { CancellationToken = ct,
            MaxDegreeOfParallelism = weight > 3_000_000 ? Math.Min(6, Environment.ProcessorCount) : Environment.ProcessorCount };
        // The key list is taken once and used both for the build and for filling Designs, so
        // Designs follows this list rather than the order in which builds finish.
        var orderedJobKeys = jobs.Keys.ToList();
        Parallel.ForEach(orderedJobKeys, po, key => {
            var job = jobs[key];
            objMeta.TryGetValue(job.Item1.Id, out var om);
            // Each task writes only its own key. BuildDesign also writes to pivotOf, which is a
            // concurrent dictionary.
            designs[key] = BuildDesign(job.Item1.Name ?? "object " + job.Item1.Id, partsOf[job.Item1.Id], job.Item2, ObjectSettings(om)); });
        var designsByKey = new Dictionary<string, Design>();
        foreach (var key in orderedJobKeys) { var d = designs[key]; d.Key = key; designsByKey[key] = d; Designs.Add(d); }
        int ix2 = 0;
        foreach (var rec in placed)
        {
            var it = rec.Item1; var d = designsByKey[rec.Item2];
            // Items skipped here never reach Items and get no Index.
            if (Math.Max(d.W, d.D) > TooLargeMm) { Notes.Add(string.Create(IC, $"{it.Name} is {Math.Max(d.W, d.D) / 1000:0.#} m across, probably a stray point far from the rest of the model: skipped, it stays where it is. Repair the model to arrange it")); continue; }
            if (d.Hulls.Count == 0) { Notes.Add(it.Name + ": no printable parts, skipped"); continue; }
            // Auto brim uses the type of the design's lowest-numbered filament, or PLA when the
            // design has none.
            it.Design = d; if (autoBrim.Contains(it)) { var firstFilament = d.Filaments.Length > 0 ? FilamentById(d.Filaments[0]) : null; it.Brim = AutoBrimWidth(d, firstFilament != null ? firstFilament.Type : "PLA"); }
            // Index counts only the items that are kept, so it stays dense.
            it.Index = ix2++;
            // Each design is normalised about its own footprint centre, so the pivot is turned
            // back and added to the instance's translation to get its world position.
            var L = rec.Item4; double ang = rec.Item3, dcx = L[9], dcy = L[10];
            // For example, a pivot of (10, 0) turned by 90° with translation (100, 50) lands at
            // world (100, 60).
            var pv = pivotOf[d]; double c = Math.Cos(ang), s = Math.Sin(ang);
            double x = pv[0] * c - pv[1] * s + dcx, y = pv[0] * s + pv[1] * c + dcy, wz = L[11];
            // Plates are guessed from position only when the project has no plate assignments at
            // all.
            if (it.Plate == 0 && plateOf.Count == 0) it.OrigPlate = it.Plate = PlateAt(x, y);
            // X and Y become relative to the plate's origin; an item on plate 0 keeps world
            // coordinates.
            var o2 = it.Plate > 0 ? PlateOrigin(it.Plate) : new double[] { 0, 0 };
            it.X = it.X0 = x - o2[0]; it.Y = it.Y0 = y - o2[1];
            it.Angle = it.Angle0 = ang;
            // Keeps the instance's Z translation, which is not in the design key.
            pivotWorldZ[it] = wz;
            if (it.Plate == 0) OffPlate++;
            Items.Add(it);
        }
        // Removes designs with no hulls; their items were already skipped above.
        Designs.RemoveAll(d => d.Hulls.Count == 0);
    }

    internal readonly Dictionary<Item, double> pivotWorldZ = new();
    /// <summary>
    /// Returns the plate whose bed, offset to its origin, lies nearest the point, within a band of
    /// a tenth of the larger bed side (25.6 mm on a 256 mm bed). A point inside a bed has distance
    /// 0. Ties keep the earlier plate, and 0 is returned when no plate is close enough.
    /// </summary>
    int PlateAt(double wx, double wy)
    {
        int best = 0; double bd = double.MaxValue;
        double band = 0.1 * Math.Max(Printer.Bed.W, Printer.Bed.H);
        foreach (var p in Plates)
        {
            var o = PlateOrigin(p.Id);
            var b = Printer.Bed.Offset(o[0], o[1]);
            double dx = Math.Max(0, Math.Max(b.X0 - wx, wx - b.X1)), dy = Math.Max(0, Math.Max(b.Y0 - wy, wy - b.Y1));
            double dd = Math.Sqrt(dx * dx + dy * dy);
            if (dd <= band && dd < bd) { bd = dd; best = p.Id; }
        }
        return best;
    }

    // Turn of an instance about Z.
    internal static double TurnOf(double[] M)
    {
        double xx = M[0], xy = M[1];                  // image of the part's +X
        // Below this length the X axis points almost straight up, so its direction in the plane is
        // unusable.
        if (xx * xx + xy * xy > 1e-12) return Math.Atan2(xy, xx);
        return Math.Atan2(M[4], M[3]) - Math.PI / 2;  // leaning flat: take the +Y axis instead
    }
    /// <summary>
    /// Turns the x and y of each of the four groups of three by a about Z, the translation group
    /// included. The input is cloned and left unchanged.
    /// </summary>
    internal static double[] TurnBy(double[] M, double a)
    {
        double c = Math.Cos(a), s = Math.Sin(a);
        var o = (double[])M.Clone();
        for (int r = 0; r < 4; r++) { double x = M[3 * r], y = M[3 * r + 1]; o[3 * r] = c * x - s * y; o[3 * r + 1] = s * x + c * y; }
        return o;
    }

    /// <summary>
    /// Merges an object's parts under the normalised transform L0 into one footprint centred on its
    /// bounding-box centre. Each part is rasterised into a grid that gives the outline, hulls
    /// grouped by filament set, per-filament footprints, top paint areas and the height band of
    /// each filament.
    /// </summary>
    Design BuildDesign(string name, List<PartSrc> parts, double[] L0, ObjSettings s)
    {
        var d = new Design { Name = name };
        // Without normal parts, the design gets pivot (0, 0) and no hulls, so ReadObjects skips
        // it.
        if (parts.Where(p => p.Subtype == "normal_part").ToList().Count == 0) { pivotOf[d] = new[] { 0.0, 0 }; return d; }
        var ms = new List<Tuple<PartSrc, Cytaren.Core.Mesh>>();
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue, minz = double.MaxValue, maxz = double.MinValue;
        foreach (var ptm in parts)
        {
            // Modifiers count only when they have an extruder; all other subtypes are ignored.
            if (ptm.Subtype == "normal_part" || (ptm.Subtype == "modifier_part" && ptm.Extruder > 0))
            {
                var m = ptm.Mesh.Transformed(Cytaren.Formats.MeshInterchange.Mul(ptm.C, L0));  // normalised, local to the instance
                ms.Add(Tuple.Create(ptm, m));
                // Size and height come from normal parts only.
                if (ptm.Subtype == "normal_part") {
                    d.Triangles += m.NT;
                    for (int i = 0; i < m.V.Count; i += 3) { double x = m.V[i], y = m.V[i + 1], z = m.V[i + 2];
                        if (x < mnx) mnx = x; if (x > mxx) mxx = x; if (y < mny) mny = y; if (y > mxy) mxy = y;
                        if (z < minz) minz = z; if (z > maxz) maxz = z; }
                }
            }
        }
        // Normal parts go first, so the whole grid is complete before any modifier is masked by
        // it.
        ms = ms.OrderBy(t => t.Item1.Subtype == "normal_part" ? 0 : 1).ToList();
        double cx = (mnx + mxx) / 2, cy = (mny + mxy) / 2;
        pivotOf[d] = new[] { cx, cy };
        d.W = mxx - mnx; d.D = mxy - mny; d.Height = maxz - minz;
        if (Math.Max(d.W, d.D) > TooLargeMm) return d;   // see ReadObjects: skipped
        FirstLayer(d, ms.Where(t => t.Item1.Subtype == "normal_part").Select(t => t.Item2).ToList(), minz, cx, cy);

        // Grid step: a thousandth of the size kept between 0.05 and 0.25 mm, and coarser on
        // very large parts so the grids stay bounded.
        double step = Math.Max(d.W, d.D) / 8000;                    // about 0.3 mm on a 2.5 m part
        // For example, a 200 mm part gives 0.2, a 20 mm part 0.05, and a 2.5 m part 0.3125.
        step = Math.Max(step, Math.Min(0.25, Math.Max(0.05, Math.Max(d.W, d.D) / 1000.0)));
        double gx0 = mnx - cx - 2 * step, gy0 = mny - cy - 2 * step;
        // The grid holds the footprint plus a two-cell margin on every side and one extra cell.
        int W = (int)Math.Ceiling((d.W + 4 * step) / step) + 1, H = (int)Math.Ceiling((d.D + 4 * step) / step) + 1;
        var whole = new FineGrid(gx0, gy0, step, W, H);
        var byFil = new Dictionary<int, FineGrid>();
        // Keyed by the filament set written as text, such as "1,3".
        var hullBy = new Dictionary<string, Tuple<int[], List<Clipper2Lib.PointD>>>();
        // The normal parts' footprint about the pivot, used to clip modifier hulls.
        var extent = new Box(mnx - cx, mny - cy, mxx - cx, mxy - cy);
        // A support filament counts only while support is on. 0 means none, and a number past the
        // filament count is dropped to 0.
        int bedFil = SupportOn(s) ? SupportFilament(s) : 0;
        int bedIface = SupportOn(s) ? InterfaceFilament(s) : 0;
        if (bedFil > Filaments.Count) bedFil = 0;
        if (bedIface > Filaments.Count) bedIface = 0;
        var topGrid = new Dictionary<int, FineGrid>();
        var stateCache = new Dictionary<string, int[]>(StringComparer.Ordinal);   // a distinct paint string is read once
        var parsed = new Dictionary<string, Cytaren.Core.PNode>(StringComparer.Ordinal);  // parsed trees of short paint strings, one per distinct string
        foreach (var pt in ms)
        {
            double mnzl = double.MaxValue, mxzl = double.MinValue;
            for (int ii = 2; ii < pt.Item2.V.Count; ii += 3) { mnzl = Math.Min(mnzl, pt.Item2.V[ii]); mxzl = Math.Max(mxzl, pt.Item2.V[ii]); }
            // A modifier's height range is clipped to the object's own height.
            if (pt.Item1.Subtype != "normal_part") { mnzl = Math.Max(mnzl, minz); mxzl = Math.Min(mxzl, maxz); }
            // Heights are stored relative to the object's lowest point.
            if (pt.Item1.Extruder > 0 && mxzl >= mnzl) d.Uses.Add(new ZUse(pt.Item1.Extruder, mnzl - minz, mxzl - minz));
            if (pt.Item1.Painted.Length > 0)
            {
                d.Painted = true;
                // The height band each painted state occupies.
                var band = new Dictionary<int, double[]>();
                for (int i = 0; i < pt.Item2.T.Count; i += 3)
                {
                    string p = i / 3 < pt.Item2.P.Count ? pt.Item2.P[i / 3] : null!;
                    if (string.IsNullOrEmpty(p)) continue;
                    if (!stateCache.TryGetValue(p, out var sts)) stateCache[p] = sts = StatesOf(p);
                    int a = 3 * pt.Item2.T[i], b = 3 * pt.Item2.T[i + 1], c = 3 * pt.Item2.T[i + 2];
                    double tmin = Math.Min(pt.Item2.V[a + 2], Math.Min(pt.Item2.V[b + 2], pt.Item2.V[c + 2]));
                    double tmax = Math.Max(pt.Item2.V[a + 2], Math.Max(pt.Item2.V[b + 2], pt.Item2.V[c + 2]));
                    // Every triangle carrying a state, whatever way it faces, widens that state's
                    // height band.
                    foreach (int st in sts) { if (!band.TryGetValue(st, out var bd)) band[st] = bd = new[] { double.MaxValue, double.MinValue }; bd[0] = Math.Min(bd[0], tmin); bd[1] = Math.Max(bd[1], tmax); }
                    double ux = pt.Item2.V[b] - pt.Item2.V[a], uy = pt.Item2.V[b + 1] - pt.Item2.V[a + 1],
                        vx = pt.Item2.V[c] - pt.Item2.V[a], vy = pt.Item2.V[c + 1] - pt.Item2.V[a + 1];
                    // Only triangles with a positive cross product in the plane, counter-clockwise
                    // seen from above, paint the top grid. Vertical triangles and those wound the
                    // other way count only toward the band.
                    if (ux * vy - uy * vx <= 1e-9) continue;
                    // Short strings repeat across triangles, so their parsed tree is reused.
                    Cytaren.Core.PNode tree;
                    // Strings longer than 32 characters are parsed each time and not cached. A
                    // parse error skips the triangle.
                    try { if (p.Length > 32) tree = Cytaren.Core.PTree.Parse(p); else { if (!parsed.TryGetValue(p, out tree!)) tree = parsed[p] = Cytaren.Core.PTree.Parse(p); } } catch (Exception ex) when (ex is IndexOutOfRangeException or System.IO.InvalidDataException) { continue; }
                    foreach (var leaf in Leaves(tree))
                    {
                        if (leaf.State <= 0) continue;
                        if (!topGrid.TryGetValue(leaf.State, out var tg)) topGrid[leaf.State] = tg = new FineGrid(gx0, gy0, step, W, H);
                        // A leaf's corners are (u, v) along the edges a→b and a→c. P maps them to
                        // plane coordinates about the pivot, so (1, 0) gives vertex b and (0, 1)
                        // gives vertex c.
                        double a0 = pt.Item2.V[a], u = ux, v = vx, w2 = uy, b0 = pt.Item2.V[a + 1], v2 = vy;
                        Func<double, double, double[]> P = (uu, vv) => new[] { a0 + uu * u + vv * v - cx, b0 + uu * w2 + vv * v2 - cy };
                        var pa = P(leaf.Ax, leaf.Ay); var pb = P(leaf.Bx, leaf.By); var pc = P(leaf.Cx, leaf.Cy);
                        tg.FillTriangle(pa[0], pa[1], pb[0], pb[1], pc[0], pc[1]);
                    }
                }
                // Only states in the filament range add a height band.
                foreach (var kv in band) if (kv.Key > 0 && kv.Key <= Filaments.Count) d.Uses.Add(new ZUse(kv.Key, kv.Value[0] - minz, kv.Value[1] - minz));
            }
            var mask = new FineGrid(gx0, gy0, step, W, H);
            for (int i = 0; i < pt.Item2.T.Count; i += 3)
            {
                int a = 3 * pt.Item2.T[i], b = 3 * pt.Item2.T[i + 1], c = 3 * pt.Item2.T[i + 2];
                mask.FillTriangle(pt.Item2.V[a] - cx, pt.Item2.V[a + 1] - cy, pt.Item2.V[b] - cx, pt.Item2.V[b + 1] - cy, pt.Item2.V[c] - cx, pt.Item2.V[c + 1] - cy);
            }
            // Parts with the same set of filaments share one hull.
            var set = new SortedSet<int>();
            // The part's filament set: its extruder plus its painted states.
            if (pt.Item1.Extruder > 0) set.Add(pt.Item1.Extruder);
            foreach (int st in pt.Item1.Painted) set.Add(st);
            if (pt.Item1.Subtype == "normal_part")
            {
                // Only normal parts add to the whole footprint, and only they carry the support
                // filaments.
                whole.Or(mask);
                if (bedFil > 0) set.Add(bedFil);
                if (bedIface > 0) set.Add(bedIface);
            }
            var hull = mask.Hull();
            // A modifier's hull is clipped to the normal parts' extent.
            if (pt.Item1.Subtype != "normal_part") hull = Geo2.ClipToBox(hull, extent);
            if (hull.Count > 0) {
                var key = string.Join(",", set);
                if (!hullBy.TryGetValue(key, out var hb)) hullBy[key] = hb = Tuple.Create(set.ToArray(), new List<Clipper2Lib.PointD>());
                hb.Item2.AddRange(hull);
                // A part's grid is stored under its extruder, else the smallest filament in its
                // set, else 1.
                int rep = pt.Item1.Extruder > 0 ? pt.Item1.Extruder : (set.Count > 0 ? set.Min : 1);
                if (!byFil.TryGetValue(rep, out var fg)) byFil[rep] = fg = new FineGrid(gx0, gy0, step, W, H);
                // A modifier counts only where it overlaps normal parts: its mask is intersected
                // with the whole grid in place before it is merged.
                if (pt.Item1.Subtype == "normal_part") fg.Or(mask);
                else { var nt = mask.Bits; for (int ii = 0; ii < nt.Length; ii++) nt[ii] &= whole.Bits[ii]; fg.Or(mask); }
            }
        }
        foreach (var kv in hullBy) {
            // All hulls with the same filament set are merged into one convex hull.
            var hull = Geo2.ConvexHull(kv.Value.Item2);
            d.Hulls.Add(new PartHull { Filaments = kv.Value.Item1, X = hull.Select(q => q.x).ToArray(), Y = hull.Select(q => q.y).ToArray() });
        }
        d.Filaments = d.Hulls.SelectMany(h => h.Filaments).Distinct().OrderBy(x => x).ToArray();

        var outline = whole.Outline();
        double eps = step * 0.75;
        outline = Clipper2Lib.Clipper.RamerDouglasPeucker(outline, eps);
        // Simplifying with a tolerance of 0.75 steps can cut inside the footprint, so the outline
        // is then grown by that tolerance plus 1 µm, with round joins and an arc tolerance of a
        // quarter step.
        outline = Clipper2Lib.Clipper.InflatePaths(outline, eps + 0.001, Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon, 2, 4, step / 4);
        d.Outline = Geo2.FromPaths(outline); d.Area = Math.Abs(Clipper2Lib.Clipper.Area(outline));
        foreach (var kv in byFil) {
            var op = kv.Value.Outline();
            // Per-filament outlines are simplified with one step of tolerance and are not grown.
            op = Clipper2Lib.Clipper.RamerDouglasPeucker(op, step);
            d.ByFilament[kv.Key] = Geo2.FromPaths(op);
        }
        foreach (var kv in topGrid) {
            var tp = kv.Value.Outline();
            tp = Clipper2Lib.Clipper.RamerDouglasPeucker(tp, step);
            // States whose outline comes out empty get no entry.
            if (tp.Count > 0) d.TopPaint[kv.Key] = Geo2.FromPaths(tp);
        }
        // Support and support interface filaments span the whole height of the object.
        if (bedFil > 0) d.Uses.Add(new ZUse(bedFil, 0, d.Height));
        if (bedIface > 0) d.Uses.Add(new ZUse(bedIface, 0, d.Height));
        return d;
    }

    /// <summary>
    /// Reads states with the same nibble rules as PaintStates, but for one string, and drops state
    /// 0.
    /// </summary>
    static int[] StatesOf(string s)
    {
        var st = new HashSet<int>();
        int i = s.Length - 1;
        while (i >= 0) { int n = Nib(s[i--]); if ((n & 3) != 0) continue; int v = (n & 12) == 12 ? (i >= 0 ? Nib(s[i--]) + 3 : 3) : n >> 2; if (v > 0) st.Add(v); }
        return st.ToArray();
    }
    /// <summary>
    /// Yields the leaves depth-first, in the order of each node's Kids.
    /// </summary>
    static IEnumerable<Cytaren.Core.PNode> Leaves(Cytaren.Core.PNode n)
    {
        if (n.IsLeaf) { yield return n; yield break; }
        foreach (var k in n.Kids) foreach (var x in Leaves(k)) yield return x;
    }

    // Area, second moments about the centroid and extent of the first-layer footprint: the
    // triangles lying within 0.3 mm of the bed, rasterised on a grid. AutoBrimWidth reads them.
    internal static void FirstLayer(Design d, List<Cytaren.Core.Mesh> parts, double minz, double cx, double cy, double s = 1)
    {
        // With no parts, the first-layer fields are left as they were.
        if (parts.Count == 0) return;
        // The step is at least 0.1 mm, aiming for about 600 cells across: a 120 mm footprint gives
        // 0.2 mm.
        double step = Math.Max(0.1, Math.Max(d.W, d.D) / 600);
        int W = (int)Math.Ceiling(d.W / step) + 4, H = (int)Math.Ceiling(d.D / step) + 4;
        // The grid is centred on the origin, so parts must be given relative to cx, cy; s scales
        // the coordinates.
        var g = new FineGrid(-d.W / 2 - 2 * step, -d.D / 2 - 2 * step, step, W, H);
        foreach (var m in parts) for (int i = 0; i < m.T.Count; i += 3)
        {
            int a = 3 * m.T[i], b = 3 * m.T[i + 1], c = 3 * m.T[i + 2];
            // A triangle counts only if all three corners lie within 0.3 / s of the lowest point.
            if (Math.Max(m.V[a + 2], Math.Max(m.V[b + 2], m.V[c + 2])) <= minz + 0.3 / s)  // on the bed
                g.FillTriangle((m.V[a] - cx) * s, (m.V[a + 1] - cy) * s, (m.V[b] - cx) * s, (m.V[b + 1] - cy) * s, (m.V[c] - cx) * s, (m.V[c + 1] - cy) * s);
        }
        double Area = 0, Sx = 0, Sy = 0, Ixx = 0, Iyy = 0, minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        // Sums over the centre of every filled cell in each run.
        for (int y = 0; y < g.H; y++) foreach (var (x0, x1) in g.Runs(y)) for (int x = x0; x <= x1; x++)
        {
            double px = g.X0 + (x + 0.5) * step, py = g.Y0 + (y + 0.5) * step;
            Area++; Sx += px; Sy += py; Ixx += px * px; Iyy += py * py;
            minX = Math.Min(minX, px); maxX = Math.Max(maxX, px); minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
        }
        if (Area == 0) return;
        double da = Area * step * step, xb = Sx / Area, yb = Sy / Area;
        d.FirstArea = da;
        // The second moment about the centroid comes from the raw sums, plus each cell's own term
        // of step²/12 per unit area. FirstIxx measures the spread in y, and FirstIyy the spread in
        // x.
        d.FirstIxx = (Iyy / Area - yb * yb) * da + da * step * step / 12;
        d.FirstIyy = (Ixx / Area - xb * xb) * da + da * step * step / 12;
        // One step is added because the extremes are measured between cell centres.
        d.FirstW = maxX - minX + step; d.FirstD = maxY - minY + step;
    }
    const double WallWidth = 200;
    /// <summary>
    /// Returns a brim width from the height and first-layer stiffness. Example: a 10 x 10 mm base
    /// 100 mm tall has Ixx ≈ 833, so lean ≈ 0.0625 and b ≈ 12.5 mm for PLA. A 20 x 20 base 50 mm
    /// tall gives about 0.4 mm, which drops to 0.
    /// </summary>
    public static double AutoBrimWidth(Design d, string firstType)
    {
        if (d.FirstArea <= 0 || d.FirstIxx <= 0 || d.FirstIyy <= 0) return 0;   // nothing in-plate on layer 1
        // PETG and PCTG double the width and TPU types halve it; any other type, or null, keeps
        // it.
        double kp = firstType == "PETG" || firstType == "PCTG" ? 2 : firstType != null && firstType.StartsWith("TPU") ? 0.5 : 1;
        double h = d.Height, diag = Math.Sqrt(d.FirstW * d.FirstW + d.FirstD * d.FirstD);
        double lean = Math.Max(h / d.FirstIxx * d.FirstD, h / d.FirstIyy * d.FirstW) * h / 1920;
        // The raw width is clamped to 0-18 mm and to 1.5 times the footprint diagonal before the
        // filament factor is applied, so the factor can push it past 18 until the final Min.
        double b = kp * Math.Min(Math.Min(Math.Max(lean * WallWidth, 0), 18), 1.5 * diag);
        if (b < 5 && b < 1.5 * diag) b = 0;  // under 5 mm: no brim
        return Math.Min(18, b);
    }
}
