using System.Collections;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace Cytaren.Ops;
/// <summary>Rewrites a project's settings file. Merge() moves the source project's process settings onto the target
/// profile (the printer block comes from the target); Expand() regroups that merged file's filament arrays per
/// reassigned slot.</summary>
public static class ProjectSettingsEditor
{
    // per-filament arrays expanded even when they are missing from the key lists
    private static readonly HashSet<string> ExtraExpand =
    [
        "filament_flush_temp_fast", "filament_mixed_gradient_curve", "filament_mixed_gradient_per_part",
        "filament_preheat_temperature_delta",
    ];
    // per-filament arrays that are only regrouped when they hold exactly one value per filament
    private static readonly HashSet<string> ExactLengthOnly = [.. PerFilamentKeys.Extra];
    private static readonly HashSet<string> KnownPerFilament = [.. PerFilamentKeys.Default, .. PerFilamentKeys.Extra];

    /// <summary>The target profile becomes the project's process settings. Printer keys stay the target's, and so do
    /// the filament keys, the flush_* and filament_* keys and the extra per-filament arrays; every other key the source
    /// has too takes the source's value as long as it has the same shape (a string stays a string, an array of the
    /// same length stays an array). Keys only the source has are dropped and logged.</summary>
    public static string Merge(string donorJson, string srcJson, HashSet<string> machineKeys, HashSet<string> filamentKeys,
        Action<string> log)
    {
        // These keys always keep the target's value, whatever the source holds.
        bool Custom(string k) => filamentKeys.Contains(k) || ExtraExpand.Contains(k) || k.StartsWith("filament_") || k.StartsWith("flush_");
        using var donor = JsonDocument.Parse(donorJson);
        using var src = JsonDocument.Parse(srcJson);
        var srcMap = new Dictionary<string, JsonElement>();
        // Clone lets each element outlive the parsed document.
        foreach (var p in src.RootElement.EnumerateObject()) srcMap[p.Name] = p.Value.Clone();

        var outMap = new List<KeyValuePair<string, object?>>();
        int kept = 0, lost = 0, latest = 0;
        var lostKeys = new List<string>();
        foreach (var p in donor.RootElement.EnumerateObject())
        {
            // Every value must be a string or an array of strings. GetString throws on numbers,
            // booleans and objects.
            object? value = p.Value.ValueKind == JsonValueKind.Array
                ? p.Value.EnumerateArray().Select(x => x.GetString()).ToList()
                : p.Value.GetString();
            if (machineKeys.Contains(p.Name)) { latest++; }
            else if (!Custom(p.Name) && srcMap.TryGetValue(p.Name, out var s))
            {
                if (s.ValueKind == JsonValueKind.String && p.Value.ValueKind == JsonValueKind.String)
                {
                    // A string is only counted as carried over when it actually differs. An array
                    // of matching length is always counted.
                    if (s.GetString() != (string?)value) { value = s.GetString(); kept++; }
                }
                else if (s.ValueKind == JsonValueKind.Array && p.Value.ValueKind == JsonValueKind.Array &&
                         s.GetArrayLength() == p.Value.GetArrayLength())
                { value = s.EnumerateArray().Select(x => x.GetString()).ToList(); kept++; }
                else { lost++; lostKeys.Add(p.Name); }
            }
            // The output keeps the target's key order and only the target's keys.
            outMap.Add(new(p.Name, value));
        }
        var dropped = srcMap.Keys.Where(k => !donor.RootElement.TryGetProperty(k, out _)).ToList();
        log($"printer transplant: {latest} printer keys from the target profile, {kept} process values carried over, " +
            $"{lost} left on the target because the shape differs ({string.Join(", ", lostKeys.Take(6))})");
        if (dropped.Count > 0) log("  source-only keys dropped: " + string.Join(", ", dropped.Take(10)));
        return Serialize(outMap);
    }
    /// <summary>Every per-filament array rewritten for the reassigned slots. Colours, filament ids, preset ids, vendors
    /// and self indices come from the slots; an array with one entry per variant row is copied out per variant row of
    /// each slot's template filament, any other per-filament array takes the template filament's entries, and the
    /// flush matrix is predicted for the new colours.<para/>Known keys are those in <paramref name="expandKeys"/> and
    /// the extra per-filament arrays; the remaining filament_* arrays are rewritten when their length fits the source
    /// filament count. Arrays that fit no filament count are logged and left alone; an array still sized for the old
    /// filaments afterwards throws.</summary>
    public static string Expand(string json, IList<FilamentSlot> slots, HashSet<string> expandKeys, Action<string> log)
    {
        using var doc = JsonDocument.Parse(json);
        var src = new Dictionary<string, List<string>>();
        foreach (var p in doc.RootElement.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Array) src[p.Name] = p.Value.EnumerateArray().Select(x => x.GetString()!).ToList();

        // filament_self_index must exist and hold one 1-based filament number per variant row; the
        // largest number is taken as the source filament count. For example, ["1","1","2"] gives
        // nOrig 2, origVariants 3, blockOf[1] = {0,1} and blockOf[2] = {2}.
        var selfIdx = src["filament_self_index"].Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToList();
        int nOrig = selfIdx.Max();
        int nNew = slots.Count, origVariants = selfIdx.Count;
        var blockOf = new List<int>[nOrig + 1];     // filament -> its variant rows (0-based) in the source
        for (int i = 1; i <= nOrig; i++) blockOf[i] = Enumerable.Range(0, origVariants).Where(k => selfIdx[k] == i).ToList();
        log($"filaments {nOrig} -> {nNew}; variant rows {origVariants} " +
            $"({string.Join(",", Enumerable.Range(1, nOrig).Select(i => blockOf[i].Count))} per filament)");
        var colours = src["filament_colour"];
        var outMap = new List<KeyValuePair<string, object?>>();
        int nGrow = 0, nBlock = 0, nSame = 0;
        var skipped = new List<string>();
        var touched = new HashSet<string>();        // every array rewritten for the reassigned slots
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            if (p.Value.ValueKind == JsonValueKind.String) { outMap.Add(new(p.Name, p.Value.GetString())); continue; }
            var v = src[p.Name]; object? val = v; bool change = expandKeys.Contains(p.Name) || ExtraExpand.Contains(p.Name) || (p.Name.StartsWith("filament_") && (v.Count == origVariants || v.Count % nOrig == 0));
            switch (p.Name)
            {
                // Template is the slot's 1-based filament number in the source. It indexes blockOf
                // directly and the arrays at Template − 1.
                case "filament_colour": case "filament_multi_colour": val = slots.Select(s => s.Color).ToList(); break;
                case "filament_ids":                                  val = slots.Select(s => s.FilamentId).ToList(); break;
                case "filament_settings_id":                          val = slots.Select(s => s.PresetId).ToList(); break;
                case "filament_vendor":
                    var vend = new List<string>();
                    for (int i = 0; i < nNew; i++)
                    {
                        string pId = slots[i].PresetId ?? "";
                        // When the array has one entry per variant row, the template's first row
                        // is used. Otherwise the entry at its filament number is used, with the
                        // fixed vendor as the fallback when that index is out of range.
                        int bOrig = blockOf[slots[i].Template].Count > 0 ? blockOf[slots[i].Template][0] : -1;
                        string own = bOrig >= 0 && v.Count == origVariants ? v[bOrig] : (slots[i].Template - 1 < v.Count ? v[slots[i].Template - 1] : "Bambu Lab");
                        // Bambu and Generic presets name their vendor; any other keeps the template filament's
                        vend.Add(pId.StartsWith("Bambu ", StringComparison.OrdinalIgnoreCase) ? "Bambu Lab"
                            : pId.StartsWith("Generic", StringComparison.OrdinalIgnoreCase) ? "Generic" : own);
                    }
                    val = vend; break;
                case "filament_self_index":
                    var si = new List<string>();
                    // Each slot number is repeated once per variant row of its template filament.
                    // With templates [2,1] and the example above, this gives ["1","2","2"].
                    for (int i = 0; i < nNew; i++) foreach (int k in blockOf[slots[i].Template]) si.Add((i + 1).ToString(CultureInfo.InvariantCulture));
                    val = si; break;
                case "flush_volumes_matrix":
                    // predicted over the new colours, with the source's own values where both colours were there
                    val = FlushMatrix(slots.Select(s => s.Color).ToList(), v.Count / (nOrig * nOrig), v, nOrig, colours, log); break;
                case "different_settings_to_system": case "inherits_group":
                    // These arrays hold a leading entry, one entry per filament, then a trailing
                    // entry. That is why v[Template] picks the template filament: index 0 is the
                    // leading entry.
                    if (v.Count != nOrig + 2) throw new Exception($"{p.Name}: length {v.Count}, expected {nOrig + 2}");
                    var d = new List<string> { v[0] };
                    for (int i = 0; i < nNew; i++) d.Add(v[slots[i].Template]);
                    d.Add(v[nOrig + 1]); val = d; break;
                default:
                    if (change)
                    {
                        // Per-variant-row arrays are recognised only when the row count differs
                        // from the filament count. When the two are equal, the per-filament branch
                        // below gives the same result.
                        if (v.Count == origVariants && origVariants != nOrig)
                        {
                            var rows = new List<string>();
                            for (int i = 0; i < nNew; i++) foreach (int k in blockOf[slots[i].Template]) rows.Add(v[k]);
                            val = rows; nBlock++;
                        }
                        else if (v.Count % nOrig == 0 && (v.Count == nOrig || !ExactLengthOnly.Contains(p.Name)))
                        {
                            int el = v.Count / nOrig; var grown = new List<string>();
                            for (int i = 0; i < nNew; i++)
                            {
                                int b = slots[i].Template - 1;
                                for (int e = 0; e < el; e++) grown.Add(v[b * el + e]);
                            }
                            val = grown; nGrow++;
                        }
                        else skipped.Add($"{p.Name}({v.Count})");
                    }
                    break;
            }
            // val is only replaced in the rewrite branches, so reference equality tells touched
            // from untouched. An array rewritten to identical contents still counts as touched.
            if (!ReferenceEquals(val, v)) touched.Add(p.Name); else nSame++;
            outMap.Add(new(p.Name, val));
        }
        log($"rewrote {nGrow} per-filament arrays, {nBlock} variant arrays, {nSame} left untouched");
        if (skipped.Count > 0) log("  not filament-sized on this machine, left as they are: " + string.Join(", ", skipped));
        // every per-filament array must now fit the filaments on the plate
        int nPlate = slots.Sum(s => blockOf[s.Template].Count);
        foreach (var kv in outMap)
        {
            if (kv.Value is not List<string> arr) continue;
            bool wanted = expandKeys.Contains(kv.Key) || ExtraExpand.Contains(kv.Key);
            if (!wanted && !KnownPerFilament.Contains(kv.Key) && !kv.Key.StartsWith("filament_")) continue;
            if (skipped.Any(x => x.StartsWith(kv.Key + "("))) continue;       // reported above as left alone
            // An array that was not rewritten throws only when its length still equals a count
            // that changed. If the filament and variant-row counts stay the same, an untouched
            // array passes.
            if (!touched.Contains(kv.Key) && ((nNew != nOrig && arr.Count == nOrig) || (nPlate != origVariants && arr.Count == origVariants)))
                throw new Exception($"{kv.Key}: still sized for the old {nOrig} filaments ({arr.Count} entries) - missing from the per-filament key list?");
            // Arrays on the expand lists must end up with one entry per slot, a whole multiple of
            // it, or one entry per variant row.
            if (wanted && arr.Count != nNew && arr.Count % nNew != 0 && arr.Count != nPlate)
                throw new Exception($"{kv.Key}: left with {arr.Count} entries for {nNew} filaments");
        }
        return Serialize(outMap);
    }
    /// <summary>A JSON string literal written with the relaxed encoder, so non-ASCII and HTML characters stay as they are.</summary>
    private static string Esc(string s) => JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    internal static string Serialize(List<KeyValuePair<string, object?>> outMap)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{\n");
        for (int i = 0; i < outMap.Count; i++)
        {
            var kv = outMap[i];
            // Keys go through the default encoder, while values use the relaxed one in Esc.
            sb.Append("    ").Append(JsonSerializer.Serialize(kv.Key)).Append(": ");
            if (kv.Value is string s) sb.Append(Esc(s));
            else
            {
                var arr = (List<string>)kv.Value!;
                if (arr.Count == 0) sb.Append("[]");
                else
                {
                    sb.Append("[\n");
                    for (int e = 0; e < arr.Count; e++) sb.Append("        ").Append(Esc(arr[e])).Append(e + 1 < arr.Count ? ",\n" : "\n");
                    sb.Append("    ]");
                }
            }
            sb.Append(i + 1 < outMap.Count ? ",\n" : "\n");
        }
        sb.Append("}\n");
        return sb.ToString();
    }
    // the flush matrix for the new colours, one n x n block per extruder: predicted for each pair, or the source's
    // own value where both colours were in the source
    private static List<string> FlushMatrix(List<string> cols, int ext, List<string> old, int oldN, List<string> origCols, Action<string> log)
    {
        int n = cols.Count;
        var o = new List<string>();
        int checkedPairs = 0; double maxErr = 0;
        for (int e = 0; e < ext; e++)
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    int pq = 0;
                    if (i != j)
                    {
                        pq = (int)Math.Round(PaintWriter.Predict(cols[i], cols[j]));
                        // cross-check against the same filament pair in the original matrix where the original colours match
                        int oi = origCols.FindIndex(c => string.Equals(c, cols[i], StringComparison.OrdinalIgnoreCase));
                        int oj = origCols.FindIndex(c => string.Equals(c, cols[j], StringComparison.OrdinalIgnoreCase));
                        if (oi >= 0 && oj >= 0)
                        {
                            // The source matrix is laid out extruder by extruder, then row by row.
                            // With oldN 4, e 1, oi 2 and oj 3 the index is 16 + 8 + 3 = 27.
                            int a = int.Parse(old[e * oldN * oldN + oi * oldN + oj], CultureInfo.InvariantCulture);
                            maxErr = Math.Max(maxErr, Math.Abs(a - pq)); checkedPairs++; pq = a;
                        }
                    }
                    o.Add(pq.ToString(CultureInfo.InvariantCulture));
                }
        log($"flush matrix {ext}x{n}x{n}; prediction vs the project's own values on {checkedPairs} pairs: max error {maxErr:F0} mm3");
        return o;
    }
}
/// <summary>Which filaments each model part lays down in each print layer, from its triangles and painted facets.</summary>
public sealed class LayerUsage
{
    /// <summary>
    /// Each BitArray has one bit per layer. A filament the part never uses stays null.
    /// </summary>
    public Dictionary<Cytaren.Formats.Component, BitArray[]> ByPart = new();   // per part, indexed by filament number (index 0 unused)
    public double LayerHeight, FirstLayer;
    public int Layers;
    /// <summary>
    /// l must be below Layers, or the BitArray indexer throws.
    /// </summary>
    public bool Uses(int k, int l) { foreach (var b in ByPart.Values) if (k < b.Length && b[k] != null && b[k][l]) return true; return false; }
    public static LayerUsage Measure(Workspace ws, double? layerHeight = null, double? firstLayer = null)
    {
        // Explicit arguments win over the project's settings, and 0.2 is used when neither gives a
        // positive number.
        var u = new LayerUsage { LayerHeight = layerHeight ?? Number(ws, "layer_height") ?? 0.2, FirstLayer = firstLayer ?? Number(ws, "initial_layer_print_height") ?? 0.2 };
        double top = 0; var parts = new List<(Cytaren.Formats.Component C, Cytaren.Core.Mesh M, double[] L, int E)>();
        foreach (var o in ws.Objects)
        {
            var ob = o.ItemM ?? Cytaren.Formats.Project.Identity();
            foreach (var c in o.Comps)
            {
                o.Parts.TryGetValue(c.ObjectId, out var part);
                // A part with no entry in Parts counts as a normal part.
                if ((part?.Subtype ?? "normal_part") != "normal_part") continue;   // modifiers and negatives have no place
                var m = ws.PartMesh(c);
                parts.Add((c, m, ob, ParseExtruder(part?.Get("extruder"), o.Extruder)));
                for (int k = 0; k < m.NV; k++) top = Math.Max(top, Z(m, k, ob));
            }
        }
        // Layer 0 is the first layer, so two extra layers are added on top of the count above it.
        // With first 0.5, height 0.25 and top 3.0, this gives 2 + 10 = 12 layers, and LayerOf(3.0)
        // = 11 still fits. Max(1, …) covers a model that is no taller than the first layer.
        u.Layers = Math.Max(1, 2 + (int)Math.Ceiling((top - u.FirstLayer) / u.LayerHeight));
        var trees = new Dictionary<string, List<Cytaren.Core.PNode>>();
        foreach (var (c, m, ob, ex) in parts)
        {
            var bits = new List<BitArray> { null };
            // The list grows lazily up to the filament number, so indices stay 1-based.
            BitArray Bits(int k) { while (bits.Count <= k) bits.Add(null); return bits[k] ??= new BitArray(u.Layers); }
            for (int t = 0; t < m.NT; t++)
            {
                double za = Z(m, m.T[3*t], ob), zb = Z(m, m.T[3*t+1], ob), zc = Z(m, m.T[3*t+2], ob);
                // Paint strings are only used when there is exactly one per triangle. Otherwise
                // every triangle prints with the part's extruder.
                string p = m.P.Count == m.NT ? m.P[t] : null;
                if (string.IsNullOrEmpty(p)) { Mark(u, Bits(ex), Math.Min(za, Math.Min(zb, zc)), Math.Max(za, Math.Max(zb, zc))); continue; }
                // Leaves are cached per paint string. The cache is emptied once it passes 100000
                // entries, which bounds memory on heavily painted models.
                if (!trees.TryGetValue(p, out var leaves)) { leaves = new(); Cytaren.Core.PTree.Leaves(Cytaren.Core.PTree.Parse(p), leaves); if (trees.Count > 100000) trees.Clear(); trees[p] = leaves; }
                foreach (var l in leaves)
                {
                    // Leaf corners are weights along the triangle's edges b−a and c−a, so each
                    // corner's height is interpolated linearly from za, zb and zc.
                    double lzA = za + l.Ax * (zb - za) + l.Ay * (zc - za), lzB = za + l.Bx * (zb - za) + l.By * (zc - za), lzC = za + l.Cx * (zb - za) + l.Cy * (zc - za);
                    // State 0 is an unpainted leaf and prints with the part's extruder. Any other
                    // state is a filament number.
                    Mark(u, Bits(l.State == 0 ? ex : l.State),
                        Math.Min(lzA, Math.Min(lzB, lzC)), Math.Max(lzA, Math.Max(lzB, lzC)));
                }
            }
            u.ByPart[c] = bits.ToArray();
        }
        return u;
    }
    /// <summary>
    /// L holds twelve values, three per column with the translation last. The height comes from the
    /// third value of each column.
    /// </summary>
    private static double Z(Cytaren.Core.Mesh m, int vi, double[] L) => L[2] * m.V[3 * vi] + L[5] * m.V[3 * vi + 1] + L[8] * m.V[3 * vi + 2] + L[11];
    private static void Mark(LayerUsage u, BitArray b, double z0, double z1) { int a = LayerOf(u, z0), c = LayerOf(u, z1); for (int k = a; k <= c; k++) b[k] = true; }
    /// <summary>
    /// Heights at or below the first layer map to layer 0. Everything else is clamped to the last
    /// layer.
    /// </summary>
    private static int LayerOf(LayerUsage u, double z) { if (z <= u.FirstLayer) return 0; return Math.Max(0, Math.Min(u.Layers - 1, 1 + (int)Math.Floor((z - u.FirstLayer) / u.LayerHeight))); }
    private static int ParseExtruder(string s, string fallback)
    {
        // A missing or non-positive part extruder falls back to the object's extruder, then to 1.
        if (int.TryParse(s, System.Globalization.NumberStyles.Integer, IC, out var v) && v > 0) return v;
        if (int.TryParse(fallback, System.Globalization.NumberStyles.Integer, IC, out v) && v > 0) return v;
        return 1;
    }
    private static double? Number(Workspace ws, string key)
    {
        var f = System.IO.Path.Combine(ws.Root, "Metadata", "project_settings.config");
        if (!System.IO.File.Exists(f)) return null;
        using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(f));
        if (!doc.RootElement.TryGetProperty(key, out var e)) return null;
        // An array setting contributes its first entry.
        string s = e.ValueKind == System.Text.Json.JsonValueKind.Array ? (e.GetArrayLength() > 0 ? e[0].GetString() : null) : e.GetString();
        // Zero, negative or unparsable values give null, so the caller's default applies and the
        // layer height is never zero.
        return s != null && double.TryParse(s, System.Globalization.NumberStyles.Float, IC, out var v) && v > 0 ? v : null;
    }
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
}
