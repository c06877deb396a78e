using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Cytaren.Formats;
using Cytaren.Core;

namespace Cytaren.Ops;

/// Everything a program needs to explain a project before changing it: who printed it,
/// which filaments it carries in which order, and for every printable part how many
/// triangles it has, how much area each filament covers over it and where on the bed it
/// sits - enough to propose a mapping.
/// Plain data; no UI types can leak in.
public class RemapInventory
{
    /// Printer preset recorded in the project ("Bambu Lab A1 mini" ...), "" when unknown.
    public string Printer = "";
    /// filament_colour from project_settings.config; count = number of slots.
    public List<string> Colors = new();
    /// filament_settings_id, same count as Colors or empty when the project carries none.
    public List<string> Presets = new();
    /// filament_ids - Bambu's internal preset ids, same count as Colors when present.
    public List<string> FilamentIds = new();
    /// How many filaments are loaded (at least 1).
    public int Filaments;
    /// Every part of every object.
    public List<RemapPart> Parts = new();
    /// area[s] totaled over every printable part, index = filament state (see RemapPart.Area).
    public double[] Area = { 0 };
    /// Triangles over every part, and how many of them carry paint.
    public int Triangles, PaintedTriangles;
    public bool IsPainted => PaintedTriangles > 0;
}

/// <summary>
/// One printable part as Inventory found it: its identity, unpainted extruder, plate guess, bed
/// centroid and paint area per state.
/// </summary>
public class RemapPart
{
    public string ObjectId = "", ObjectName = "", PartId = "", PartName = "";
    /// "normal_part" etc.
    public string Subtype = "normal_part";
    public int Extruder = 1;             // filament when unpainted, from the object or its part
    public int Plate = 1;                // 1 = the first plate
    public string ModelFile = "";        // the component's own file, e.g. 3D/Objects/object_2.model
    public Component Comp;
    public int Triangles, Painted;
    public double Cx, Cy;                // mesh centroid mapped onto the bed
    /// Area per state (index 0 = unpainted, 1..N = project filament n), the item scale applied.
    public double[] Area = { 0 };
    /// "name (normal_part)"
    public string Label => $"{PartName} ({Subtype})";
}

/// <summary>
/// Takes stock of a painted project, builds the per-part maps, rewrites the paint and settings,
/// checks every region and packages the result.
/// </summary>
public static class RemapPipeline
{
    /// <summary>
    /// Invariant culture, so numbers written to the settings and log use '.' as the decimal
    /// separator.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    static readonly string FilamentProfiles = BambuStudio.FilamentProfiles;

    // ============================================================= inventory ==

    /// Read-only pass over a project: filament list, which filament is mapped onto which plate,
    /// and per printable part mesh size, scaled surface area per filament, paint-code count and
    /// a plate guess. Triangle data comes from the same Workspace.PartMesh the paint pipeline
    /// uses, so states are in exactly the indices the recolor pass will produce.
    public static RemapInventory Inventory(string path, Action<string>? log = null)
        => Inventory(Workspace.Open(path, log ?? (_ => { })));

    public static RemapInventory Inventory(Workspace ws)
    {
        var inv = new RemapInventory { Printer = ws.Printer.Preset ?? "" };

        using (var doc = System.Text.Json.JsonDocument.Parse(
            File.ReadAllText(Path.Combine(ws.Root, "Metadata", "project_settings.config"))))
        {
            inv.Colors = Arr(doc, "filament_colour");
            inv.Presets = Arr(doc, "filament_settings_id");
            inv.FilamentIds = Arr(doc, "filament_ids");
        }
        // At least one filament, even when the project lists no colors.
        inv.Filaments = Math.Max(1, inv.Colors.Count);

        // Plates are guessed from x alone, spaced one bed width plus 20% apart. A 256 mm bed gives
        // 307.2 mm per plate, so a centroid at x = 400 lands on plate 2. 256 mm is used when the
        // bed width is unknown.
        double plateW = 1.2 * (ws.Printer.BedW > 0 ? ws.Printer.BedW : 256);
        var leavesOf = new System.Collections.Concurrent.ConcurrentDictionary<string, double[]>();

        foreach (var obj in ws.Objects)
        {
            var oi = ws.Info(obj.Id);
            // Area grows with the square of the item's linear scale: ItemScale 2 counts every
            // triangle at four times its mesh area.
            double scale = oi.ItemScale * oi.ItemScale;
            var itemM = obj.ItemM ?? Project.Identity();

            foreach (var comp in obj.Comps)
            {
                // A component with no part entry gets an empty name, the normal_part subtype and
                // the object's extruder.
                obj.Parts.TryGetValue(comp.ObjectId, out var part);
                var mesh = ws.PartMesh(comp);

                var rp = new RemapPart
                {
                    ObjectId = obj.Id, ObjectName = obj.Name, PartId = comp.ObjectId,
                    PartName = part?.Get("name") ?? "", Subtype = part?.Subtype ?? "normal_part",
                    Comp = comp, ModelFile = Rel(comp.Path),
                    Extruder = ParseExtruder(part?.Get("extruder"), obj.Extruder),
                    Triangles = mesh.NT,
                };

                // Mesh centroid through the object's Item matrix onto the bed.
                double cx = 0, cy = 0, cz = 0;
                // This is the plain mean of the vertex positions, not weighted by area; V holds x,
                // y, z triples.
                for (int v = 0; v < mesh.V.Count; v += 3) { cx += mesh.V[v]; cy += mesh.V[v + 1]; cz += mesh.V[v + 2]; }
                // An empty mesh divides by 1, so its centroid is the origin before the matrix.
                int nv = Math.Max(1, mesh.NV);
                cx /= nv; cy /= nv; cz /= nv;
                // The item matrix has 12 values with the translation in entries 9 and 10; only bed
                // x and y are kept.
                rp.Cx = itemM[0] * cx + itemM[3] * cy + itemM[6] * cz + itemM[9];
                rp.Cy = itemM[1] * cx + itemM[4] * cy + itemM[7] * cz + itemM[10];
                // A centroid left of x = 0 gives plate 0 or less.
                rp.Plate = 1 + (int)Math.Floor(rp.Cx / plateW);

                // Sized to hold the part's own extruder even when it lies past the project's
                // filament list.
                var area = new double[Math.Max(inv.Filaments, rp.Extruder) + 1];
                for (int t = 0; t < mesh.NT; t++)
                {
                    double a = TriArea(mesh, t) * scale;
                    string paint = mesh.P[t];
                    // An unpainted triangle counts in full for the filament the part prints with.
                    if (string.IsNullOrEmpty(paint)) { area[rp.Extruder] += a; continue; }
                    rp.Painted++;
                    // Fractions are computed once per distinct paint code and shared by every
                    // triangle carrying it.
                    var frac = leavesOf.GetOrAdd(paint, LeafFractions);
                    if (frac.Length > area.Length) Array.Resize(ref area, frac.Length);
                    for (int s = 0; s < frac.Length; s++)
                        if (frac[s] > 0) area[s == 0 ? rp.Extruder : s] += a * frac[s];
                }
                rp.Area = area;
                inv.Parts.Add(rp);
                inv.Triangles += mesh.NT;
                inv.PaintedTriangles += rp.Painted;
                if (area.Length > inv.Area.Length) Array.Resize(ref inv.Area, area.Length);
                for (int s = 0; s < area.Length; s++) inv.Area[s] += area[s];
            }
        }
        return inv;
    }

    /// The no-op job for a project: every filament slot keyed f1..fN in its own color, each
    /// original mapped to its own slot. RESULT-PRESERVING: Run of this job leaves every
    /// triangle exactly as it is, so a mapping dialog opens on the project's own color choice.
    public static RemapJob IdentityJob(RemapInventory inv, string source)
    {
        var job = new RemapJob { SourcePath = source };
        for (int n = 1; n <= inv.Filaments; n++)
        {
            // Missing or unreadable colors become #808080.
            var hex = n - 1 < inv.Colors.Count ? FilamentLibrary.Normalize(inv.Colors[n - 1]) ?? "#808080" : "#808080";
            var known = FilamentLibrary.Nearest(hex);
            job.Slots.Add(new FilamentSlot
            {
                Key = "f" + n, Color = hex, Template = n,
                Name = known != null && known.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase)
                    ? known.DisplayName : "Filament " + n
            });
            job.Map[n] = "f" + n;
        }
        return job;
    }

    // ============================================================= the mapping ==

    /// The state -> slot map each part gets from this job (index = original filament state,
    /// see RemapPart.Area): job.Map for every part, then each rule over the parts it matches.
    public static Dictionary<RemapPart, int[]> PartMaps(RemapJob job, RemapInventory inv,
        List<string>? warnings = null, Action<string>? log = null)
    {
        log ??= _ => { };
        // Only the warnings list is used; when none is given, warnings are collected and dropped.
        var res = new RemapResult { Warnings = warnings ?? new() };
        var slotOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < job.Slots.Count; i++) slotOf[job.Slots[i].Key] = i + 1;
        // Paint can carry states past the filament list, so the maps cover every state seen.
        int maxState = Math.Max(inv.Area.Length - 1, inv.Filaments);

        // Default: each original state goes to the slot the job maps it to, else to the slot
        // of the same number (the last slot for states past the end).
        var exAll = new int[maxState + 1];
        for (int o = 1; o <= maxState; o++)
            exAll[o] = job.Map.TryGetValue(o, out var k) ? slotOf[k] : Math.Min(o, job.Slots.Count);

        var parts0 = new Dictionary<RemapPart, int[]>();
        // Each part gets its own copy, so a rule changes only the parts it matches.
        foreach (var p in inv.Parts) parts0[p] = (int[])exAll.Clone();

        foreach (var rule in job.Rules)
        {
            // A missing pattern becomes the empty regex, which matches every part.
            var rx = new Regex(rule.Match ?? "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Only normal parts take rules; other subtypes keep the default map.
            var hit = inv.Parts.Where(p => p.Subtype == "normal_part"
                    && (rx.IsMatch(p.Label) || rx.IsMatch(p.ObjectName ?? "") || rx.IsMatch(p.PartName ?? "")))
                .ToList();
            if (hit.Count == 0) { res.Warnings.Add("rule '" + rule.Match + "' matched no part"); continue; }
            if (rule.Original > maxState) { res.Warnings.Add(
                "rule for original filament " + rule.Original + ": the project has only " + maxState); continue; }

            // Matching parts grouped per object (or per part), the rule's slots dealt out in order.
            bool perPart = string.Equals(rule.Per, "part", StringComparison.OrdinalIgnoreCase);
            var groups = hit.GroupBy(p => perPart ? p.ObjectId + "/" + p.PartId : p.ObjectId)
                            .Select(g => g.ToList()).ToList();
            groups = OrderGroups(groups, rule.Order);
            for (int g = 0; g < groups.Count; g++)
                foreach (var p in groups[g])
                    parts0[p][rule.Original] = slotOf[rule.Slots[g % rule.Slots.Count]];
            log($"rule '{rule.Match}': original {rule.Original} on {groups.Count}{(perPart ? " part(s)" : " object(s)")} -> "
                + string.Join(", ", groups.Select((g, i) => (perPart ? g[0].Label : g[0].ObjectName) + "="
                    + rule.Slots[i % rule.Slots.Count]).Take(12)) + (groups.Count > 12 ? ", ..." : ""));
        }
        return parts0;
    }

    // ============================================================= the run ==

    public static RemapResult Run(RemapJob job, Action<string>? log = null,
        Action<double, string>? progress = null, CancellationToken ct = default)
    {
        log ??= Log.Write; progress ??= (_, _) => { };
        progress(0.02, "Opening project");
        var ws = Workspace.Open(job.SourcePath, log);
        ct.ThrowIfCancellationRequested();

        progress(0.10, "Taking stock of the paint");
        var inv = Inventory(ws);
        var errors = job.Validate(inv);
        // Refused before anything is staged or written.
        if (errors.Count > 0) throw new InvalidOperationException("job is not runnable: " + string.Join("; ", errors));
        if (!inv.IsPainted) throw new InvalidOperationException(
            "this project has no painted triangles - use Repaint from the shape instead");
        var res = new RemapResult { Parts = inv.Parts.Count, Triangles = inv.Triangles };

        var slotOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < job.Slots.Count; i++) slotOf[job.Slots[i].Key] = i + 1;
        int maxState = Math.Max(inv.Area.Length - 1, inv.Filaments);

        // Per part: which slot each original filament state goes to.
        var partMap = PartMaps(job, inv, res.Warnings, log);

        // -------------- what each false state costs in every slot --------------

        var cost = new double[job.Slots.Count + 1, maxState + 1];
        foreach (var p in inv.Parts)
            for (int s = 1; s < p.Area.Length; s++)
                if (p.Area[s] > 0) cost[partMap[p][s], s] += p.Area[s];

        // ---------------- filament settings: template per slot ----------------

        res.AreaBySlot = new double[job.Slots.Count];
        var slots = job.Slots.Select(s =>
        {
            // Slots are cloned so the job keeps its own values; a blended slot's color is left as
            // the job gave it.
            var c = s.Clone();
            if (!c.IsMixed) c.Color = FilamentLibrary.Normalize(s.Color);
            return c;
        }).ToList();

        var mappedFrom = MappedFrom(job, slotOf, inv.Filaments);
        for (int k = 1; k <= slots.Count; k++)
        {
            int dominant = 0; double best = 0, sum = 0;
            for (int s = 1; s <= maxState; s++)
            {
                sum += cost[k, s];
                // The comparison is strict, so on a tie the lower original wins; a slot no area
                // reaches keeps dominant 0.
                if (cost[k, s] > best) { best = cost[k, s]; dominant = s; }
            }
            res.AreaBySlot[k - 1] = sum;
            var slot = slots[k - 1];
            // The settings come from the original filament covering most of this slot's area,
            // else the one mapped onto it, else the slot's own template within the project's filaments.
            slot.Template = (dominant > 0 && dominant <= inv.Filaments) ? dominant
                : mappedFrom[k] > 0 ? mappedFrom[k]
                : Math.Max(1, Math.Min(inv.Filaments, slot.Template));
            // A slot that only feeds a blended filament is expected to carry no area of its own.
            bool feeds = slots.Any(o => o.IsMixed && o.MixOf!.Contains(slot.Key, StringComparer.OrdinalIgnoreCase));
            if (dominant == 0 && !feeds)
                res.Warnings.Add($"filament {k} ({slot.Key}) is not used by any part");

            if (!slot.IsMixed)
            {
                // Null when the project carries fewer presets or ids than the template number.
                var preset = slot.Template - 1 < inv.Presets.Count ? inv.Presets[slot.Template - 1] : null;
                var fid = slot.Template - 1 < inv.FilamentIds.Count ? inv.FilamentIds[slot.Template - 1] : null;
                // A library filament found by the slot's name brings its own type and filament id
                // when a preset of that type exists.
                var known = string.IsNullOrEmpty(slot.Name) ? null : FilamentLibrary.Find(slot.Name);
                var named = known != null ? WithType(preset, known.Type) : null;
                // The library's type replaces the template's only when that preset exists and the
                // library gives a filament id; otherwise the template's preset and id are kept.
                if (named != null && named != preset && PresetExists(named) && !string.IsNullOrEmpty(known!.FilamentId))
                {
                    slot.PresetId = named; slot.FilamentId = known.FilamentId;
                }
                else { slot.PresetId = preset ?? slot.PresetId; slot.FilamentId = fid ?? slot.FilamentId; }
                if (string.IsNullOrEmpty(slot.Name)) slot.Name = known != null ? known.DisplayName : "Filament " + k;
            }
        }

        MixedFilaments.Resolve(slots);
        if (slots.Any(s => s.IsMixed))
            res.Warnings.Add("Blended filaments need Bambu Studio 2.8.2 or newer; they print by alternating their two filaments and use no AMS slot of their own.");
        res.Slots = slots;

        // The filament each part ends up printed with when unpainted.
        foreach (var p in inv.Parts)
            res.NewExtruder[p.Label] = partMap[p][Math.Min(p.Extruder, maxState)];
        log($"filaments {inv.Filaments} -> {slots.Count}: " + string.Join(", ",
            slots.Select((s, i) => $"{i + 1} {s.Name} {s.Color}"
                + $" (settings of original {s.Template}, {res.AreaBySlot[i].ToString("F0", IC)} mm2)")));

        // ---------------- generate ----------------

        var stage = Path.Combine(Workspace.CacheFolder, "remapstage_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            progress(0.20, "Staging project");
            PaintPipeline.CopyTree(ws.Root, stage);
            ct.ThrowIfCancellationRequested();

            var pieceMap = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // The key is file#object id, the same form RewriteModel builds from the file path and
            // the object id it reads.
            foreach (var p in inv.Parts) pieceMap[p.ModelFile + "#" + p.PartId] = partMap[p];

            // 3D model parts: paint strings remapped in place, leaf for leaf.
            var newStrings = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var files = inv.Parts.Select(p => p.ModelFile).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Recoloring takes the progress from 0.25 to 0.65.
                progress(0.25 + 0.40 * i / files.Count, "Recoloring " + Path.GetFileName(files[i]));
                res.Repainted += RewriteModel(Path.Combine(ws.Root, files[i]), Path.Combine(stage, files[i]),
                    files[i], pieceMap, newStrings, log);
            }
            // Every part must come back with one code per triangle the loader counted; the
            // per-triangle lookups below rely on that.
            foreach (var p in inv.Parts)
                if (!newStrings.TryGetValue(p.ModelFile + "#" + p.PartId, out var arr) || arr.Length != p.Triangles)
                    throw new InvalidDataException($"{p.Label}: the model file does not hold the {p.Triangles} triangles the project loader found");

            bool sameFilaments = slots.Count == inv.Filaments
                && slots.Select((s, i) => i < inv.Colors.Count && FilamentLibrary.IsHex(inv.Colors[i])
                    && string.Equals(FilamentLibrary.Normalize(inv.Colors[i]), s.Color, StringComparison.OrdinalIgnoreCase)).All(x => x);
            bool keepsAll = inv.Parts.All(p => partMap[p][Math.Min(p.Extruder, maxState)] == p.Extruder);
            // Only a warning: the project is still packaged.
            if (res.Repainted == 0 && keepsAll && sameFilaments)
                res.Warnings.Add("Nothing changed: every color maps to the filament it already had. Pick new filaments or a different mapping.");

            // Nothing downstream touches the model files after this point, so the triangles
            // on disk ARE these maps applied - re-deriving them once more proves the packaged
            // project carries exactly one color per original paint region and none of another.
            progress(0.68, "Checking every original paint region");
            int pieceErrors = VerifyMapping(ws, inv, partMap, newStrings, log);
            if (pieceErrors > 0) throw new InvalidDataException(
                $"{pieceErrors} paint regions would not come out in their mapped color - nothing written");

            // ---------------- project_settings.config ----------------

            progress(0.74, "Rewriting filament settings");
            var pset = Path.Combine(stage, "Metadata", "project_settings.config");
            var ps = File.ReadAllText(pset);
            var known = new HashSet<string>(PerFilamentKeys.Default);
            known.UnionWith(PerFilamentKeys.Extra);
            // Expand the per-filament arrays the settings carry to one value per slot.
            try { ps = ProjectSettingsEditor.Expand(ps, slots, known, log); }
            catch (System.Collections.Generic.KeyNotFoundException)
            { ps = PaintWriter.ExpandProject(ps, slots, known, inv.Filaments, log); }
            ps = MixedFilaments.Apply(ps, slots, log);
            // UTF-8 without a byte-order mark.
            File.WriteAllText(pset, ps, new System.Text.UTF8Encoding(false));

            // The highest guessed plate is used, and it is at least 1 even with no parts or with
            // centroids at or left of 0.
            int plates = Math.Max(1, inv.Parts.Select(p => p.Plate).DefaultIfEmpty(1).Max());
            PaintPipeline.ApplyTower(pset, job.TowerX, job.TowerY, null, plates, log);

            // ---------------- model_settings.config ----------------

            var mset = Path.Combine(stage, "Metadata", "model_settings.config");
            if (File.Exists(mset)) RewriteModelSettings(mset, inv, partMap, slots, log);
            else res.Warnings.Add("project has no model_settings.config; part filaments left alone");

            // ---------------- thumbnails ----------------

            if (job.RedrawThumbnails)
            {
                progress(0.82, "Redrawing thumbnails");
                Thumbnails(ws, stage, inv, partMap, newStrings, slots, res, log);
            }

            // ---------------- package ----------------

            progress(0.94, "Packaging");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(job.OutputPath))!);
            PaintWriter.Package(stage, job.OutputPath, job.DeterministicIds);
            res.OutputPath = Path.GetFullPath(job.OutputPath);
            log($"packaged {res.OutputPath} ({(new FileInfo(res.OutputPath).Length / 1048576.0).ToString("F1", IC)} MB)");
            progress(1, "Done");
            return res;
        }
        finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
    }

    /// Per slot, the original filament mapped onto it: job.Map entries first, then rules; a
    /// slot still unclaimed whose own number the map does not name takes that filament.
    static int[] MappedFrom(RemapJob job, Dictionary<string, int> slotOf, int filaments)
    {
        var m = new int[job.Slots.Count + 1];
        // Lowest original first, so when several originals map onto one slot the smallest number
        // claims it.
        foreach (var kv in job.Map.OrderBy(kv => kv.Key))
            if (kv.Key >= 1 && kv.Key <= filaments && m[slotOf[kv.Value]] == 0)
                m[slotOf[kv.Value]] = kv.Key;
        foreach (var rule in job.Rules)
            if (rule.Original >= 1 && rule.Original <= filaments)
                foreach (var slot in rule.Slots)
                    if (m[slotOf[slot]] == 0) m[slotOf[slot]] = rule.Original;
        // A slot the map and rules left unclaimed takes the filament of its own number, unless the
        // map already names that filament. Example: 3 filaments, slots f1..f3, Map {1 -> f2}: slot
        // 2 gets 1, slot 3 gets 3, slot 1 stays 0.
        for (int n = 1; n <= Math.Min(filaments, job.Slots.Count); n++)
            if (!job.Map.ContainsKey(n) && m[n] == 0) m[n] = n;
        return m;
    }

    /// Group order for a rule: by name in natural order when asked, else plate by plate, each
    /// plate swept by angle around its mean centroid, ties broken by name.
    static List<List<RemapPart>> OrderGroups(List<List<RemapPart>> groups, string order)
    {
        static string name(List<RemapPart> g) => g.Count == 1 ? g[0].Label : g[0].ObjectName;
        if (string.Equals(order, "name", StringComparison.OrdinalIgnoreCase))
            return groups.OrderBy(name, NaturalOrder.Instance).ToList();
        Func<List<RemapPart>, double> gx = g => g.Average(p => p.Cx), gy = g => g.Average(p => p.Cy);
        return groups.GroupBy(g => g[0].Plate).OrderBy(pl => pl.Key).SelectMany(pl =>
        {
            double cx = pl.Average(gx), cy = pl.Average(gy);
            // This is the angle of the group around the plate's mean centroid. It is 0 straight in
            // front (-y) and runs counter-clockwise seen from above, brought into [0, 2π): a group
            // right of centre gets π/2, one behind it π.
            double a(List<RemapPart> g) => ((Math.Atan2(gx(g) - cx, -(gy(g) - cy))) + 2 * Math.PI) % (2 * Math.PI);
            return pl.OrderBy(a).ThenBy(name, NaturalOrder.Instance);
        }).ToList();
    }

    // ============================================================ paint codes ==

    /// A paint code with every leaf's state sent through map, children of one state folded.
    public static string RemapString(string s, int[] map)
    {
        var tree = PTree.Parse(s);
        Apply(tree, map);
        Fold(tree);
        return PTree.Serialize(tree);
    }

    static void Apply(PNode n, int[] map)
    {
        if (n.IsLeaf)
        {
            // State 0 and states the map does not cover keep their value.
            if (n.State > 0 && n.State < map.Length) n.State = map[n.State];
            return;
        }
        foreach (var c in n.Kids) Apply(c, map);
    }

    static void Fold(PNode n)
    {
        if (n.IsLeaf) return;
        // Children fold first, so a collapse can ripple up to the root.
        foreach (var c in n.Kids) Fold(c);
        if (n.Kids.All(k => k.IsLeaf && k.State == n.Kids[0].State))
        {
            n.State = n.Kids[0].State;
            n.Kids = null;
            // A merged node becomes a plain leaf with no split or special left.
            n.Split = 0;
            n.Special = 0;
        }
    }

    /// Share of a paint code's area per state (index 0 = unpainted).
    static double[] LeafFractions(string paint)
    {
        var leaves = new List<PNode>();
        PTree.Leaves(PTree.Parse(paint), leaves);
        var frac = new double[Math.Max(1, leaves.Max(l => l.State)) + 1];
        foreach (var leaf in leaves)
            frac[leaf.State] += Math.Abs((leaf.Bx - leaf.Ax) * (leaf.Cy - leaf.Ay) - (leaf.Cx - leaf.Ax) * (leaf.By - leaf.Ay));
        double sum = frac.Sum();
        if (sum > 0)
            for (int s = 0; s < frac.Length; s++) frac[s] /= sum;
        return frac;
    }

    /// Streams a model file line by line: every triangle of a mapped object gets its paint code
    /// remapped, every other line passes through. The new codes are recorded per object; the
    /// count of changed triangles is returned.
    static int RewriteModel(string src, string dst, string rel, Dictionary<string, int[]> maps,
        Dictionary<string, string[]> newStrings, Action<string> log)
    {
        // Keyed by array reference; every part holds its own cloned map, so a code is reused only
        // within one part's triangles.
        var cache = new Dictionary<int[], Dictionary<string, string>>();
        int changed = 0;
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        using (var reader = new StreamReader(src, System.Text.Encoding.UTF8, false, 4 << 20))
        using (var writer = new StreamWriter(dst, false, new System.Text.UTF8Encoding(false), 4 << 20))
        {
            string? line;
            string? key = null;
            int[]? map = null;
            List<string>? codes = null;
            var sb = new System.Text.StringBuilder(256);
            while ((line = reader.ReadLine()) != null)
            {
                int i = 0;
                while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) i++;
                // Tags are recognised only at the start of a line, after spaces or tabs, so each
                // triangle must sit on its own line.
                if (string.CompareOrdinal(line, i, "<object ", 0, 8) == 0)
                {
                    // An object opened before the previous one closed still gets its codes stored.
                    if (key != null) newStrings[key] = codes!.ToArray();
                    var m = Regex.Match(line, " id=\"([^\"]+)\"");
                    // Objects no part maps to pass through untouched.
                    key = m.Success && maps.ContainsKey(rel + "#" + m.Groups[1].Value) ? rel + "#" + m.Groups[1].Value : null;
                    map = key != null ? maps[key] : null;
                    codes = key != null ? new List<string>() : null;
                }
                if (map != null && string.CompareOrdinal(line, i, "<triangle ", 0, 10) == 0)
                {
                    int at = line.IndexOf(" paint_color=\"", StringComparison.Ordinal);
                    if (at < 0)
                    {
                        // An unpainted triangle records null, so the list index stays the triangle
                        // index.
                        codes!.Add(null!);
                        writer.Write(line);
                        writer.Write('\n');
                        continue;
                    }
                    // 14 is the length of ' paint_color="'.
                    int end = line.IndexOf('"', at + 14);
                    string was = line.Substring(at + 14, end - at - 14);
                    if (!cache.TryGetValue(map, out var done)) cache[map] = done = new Dictionary<string, string>();
                    if (!done.TryGetValue(was, out var now)) done[was] = now = RemapString(was, map);
                    codes!.Add(now);
                    if (now != was) changed++;
                    sb.Clear().Append(line, 0, at);
                    // A code that folds to empty drops the attribute altogether.
                    if (!string.IsNullOrEmpty(now)) sb.Append(" paint_color=\"").Append(now).Append('"');
                    sb.Append(line, end + 1, line.Length - end - 1);
                    writer.Write(sb.ToString());
                    // Lines are always written with \n endings, whatever the source used.
                    writer.Write('\n');
                }
                else
                {
                    if (map != null && string.CompareOrdinal(line, i, "</object>", 0, 9) == 0)
                    {
                        newStrings[key!] = codes!.ToArray();
                        key = null; map = null; codes = null;
                    }
                    writer.Write(line);
                    writer.Write('\n');
                }
            }
            // A file ending inside an object still gets its codes stored.
            if (key != null) newStrings[key] = codes!.ToArray();
        }
        log($"{Path.GetFileName(rel)}: {changed} triangles recolored");
        return changed;
    }

    /// Every distinct original paint region read back from its rewritten code: an unpainted
    /// triangle must stay unpainted, every leaf must come out in its mapped state. Returns how
    /// many regions are wrong.
    static int VerifyMapping(Workspace ws, RemapInventory inv, Dictionary<RemapPart, int[]> partMap,
        Dictionary<string, string[]> newStrings, Action<string> log)
    {
        int wrong = 0, regions = 0;
        var seen = new HashSet<string>();
        foreach (var part in inv.Parts)
        {
            var mesh = ws.PartMesh(part.Comp);
            var now = newStrings[part.ModelFile + "#" + part.PartId];
            var map = partMap[part];
            for (int t = 0; t < mesh.NT; t++)
            {
                string was = mesh.P[t];
                string? code = now[t];
                if (string.IsNullOrEmpty(was))
                {
                    // An unpainted triangle that gained paint counts as wrong, though not as a
                    // region.
                    if (!string.IsNullOrEmpty(code)) wrong++;
                    continue;
                }
                // Each combination of original code, rewritten code and map is checked once.
                if (!seen.Add(was + "|" + code + "|" + string.Join(",", map))) continue;
                var leaves = new List<PNode>();
                PTree.Leaves(PTree.Parse(was), leaves);
                var tree = PTree.Parse(code);
                foreach (var leaf in leaves)
                {
                    regions++;
                    // State 0 must stay 0. States past the map are left alone by Apply and must
                    // come out unchanged.
                    int want = leaf.State == 0 ? 0 : leaf.State < map.Length ? map[leaf.State] : leaf.State;
                    // Each leaf is probed at its centre point in the rewritten tree.
                    if (PTree.StateAt(tree, leaf.Cu, leaf.Cv) != want) wrong++;
                }
            }
        }
        log($"mapping check: {regions} distinct paint regions, {wrong} wrong");
        return wrong;
    }

    /// model_settings.config: object and part extruders sent through the part's map, each
    /// plate's filament_maps in the new slot order (a slot takes its template's entry).
    static void RewriteModelSettings(string path, RemapInventory inv, Dictionary<RemapPart, int[]> partMap,
        List<FilamentSlot> slots, Action<string> log)
    {
        var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        int set = 0;
        foreach (var obj in doc.Root!.Elements("object"))
        {
            string? oid = (string?)obj.Attribute("id");
            var parts = inv.Parts.Where(p => p.ObjectId == oid).ToList();
            if (parts.Count == 0) continue;
            // The object's extruder follows the map of its first normal part, or of its first part
            // when none is normal.
            var main = parts.FirstOrDefault(p => p.Subtype == "normal_part") ?? parts[0];
            var objExtruder = Meta(obj, "extruder");
            int was = ParseExtruder((string?)objExtruder?.Attribute("value"), "1");
            objExtruder?.SetAttributeValue("value", Map(partMap[main], was).ToString(IC));
            foreach (var pe in obj.Elements("part"))
            {
                string? pid = (string?)pe.Attribute("id");
                var part = parts.FirstOrDefault(p => p.PartId == pid);
                if (part == null) continue;
                var partExtruder = Meta(pe, "extruder");
                // Normal parts always end with an explicit extruder, added when missing.
                if (part.Subtype == "normal_part")
                {
                    int ex = Map(partMap[part], part.Extruder);
                    if (partExtruder != null) partExtruder.SetAttributeValue("value", ex.ToString(IC));
                    else AddMeta(pe, "extruder", ex.ToString(IC));
                    set++;
                }
                else if (partExtruder != null)
                {
                    int ex = ParseExtruder((string?)partExtruder.Attribute("value"), "0");
                    if (ex > 0) partExtruder.SetAttributeValue("value", Map(partMap[main], ex).ToString(IC));
                }
            }
        }
        foreach (var plate in doc.Root.Elements("plate"))
        {
            var maps = Meta(plate, "filament_maps");
            if (maps != null)
            {
                var old = ((string?)maps.Attribute("value") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Each slot takes the plate entry at its template's position, or 1 when that is
                // out of range. Old "1 2 2" with templates 3 and 1 gives "2 1".
                maps.SetAttributeValue("value", string.Join(" ",
                    slots.Select(s => s.Template - 1 < old.Length ? old[s.Template - 1] : "1")));
            }
            var volumes = Meta(plate, "filament_volume_maps");
            // One zero per slot, whatever the plate held before.
            volumes?.SetAttributeValue("value", string.Join(" ", slots.Select(_ => "0")));
        }
        using (var w = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)))
            doc.Save(w, SaveOptions.DisableFormatting);
        log($"model_settings: filaments set on {set} part(s)");
    }

    /// Redraws every plate's thumbnails in the new colors at the size the project carried them,
    /// and hands copies of the main plate images out as previews.
    static void Thumbnails(Workspace ws, string stage, RemapInventory inv, Dictionary<RemapPart, int[]> partMap,
        Dictionary<string, string[]> newStrings, List<FilamentSlot> slots, RemapResult res, Action<string> log)
    {
        var pal = slots.Select(s => SurfaceRaster.Hex(s.Color)).ToArray();
        // Thumbnails show only normal parts, with one mesh per guessed plate.
        foreach (var plate in inv.Parts.Where(p => p.Subtype == "normal_part").GroupBy(p => p.Plate))
        {
            // A failing plate becomes a warning; the other plates and the run go on.
            try
            {
                var verts = new List<float>();
                var tris = new List<int>();
                var treeIds = new List<int>();
                var partOf = new List<int>();
                var sm = new SurfaceMesh();
                var treeOf = new Dictionary<string, int>();
                var parts = plate.ToList();
                for (int i = 0; i < parts.Count; i++)
                {
                    var part = parts[i];
                    var obj = ws.Object(part.ObjectId);
                    var mesh = ws.PartMesh(part.Comp).Transformed(obj.ItemM ?? Project.Identity());
                    // Triangle indexes shift by the vertices already added for earlier parts.
                    int first = verts.Count / 3;
                    foreach (double x in mesh.V) verts.Add((float)x);
                    var codes = newStrings[part.ModelFile + "#" + part.PartId];
                    for (int t = 0; t < mesh.NT; t++)
                    {
                        tris.Add(first + mesh.T[3 * t]);
                        tris.Add(first + mesh.T[3 * t + 1]);
                        tris.Add(first + mesh.T[3 * t + 2]);
                        // Unpainted triangles share the tree of the empty code.
                        var code = codes[t] ?? "";
                        if (!treeOf.TryGetValue(code, out int id))
                        {
                            id = sm.Strings.Count;
                            treeOf[code] = id;
                            sm.Strings.Add(code);
                            sm.Trees.Add(PTree.Parse(code));
                        }
                        treeIds.Add(id);
                        partOf.Add(i);
                    }
                }
                sm.V = verts.ToArray();
                sm.T = tris.ToArray();
                sm.TreeId = treeIds.ToArray();
                sm.ComputeNormals();
                var ext = parts.Select(p => Map(partMap[p], p.Extruder)).ToArray();
                Func<int, double, double, int> color = (t, u, v) =>
                {
                    int s = PTree.StateAt(sm.Trees[sm.TreeId[t]], u, v);
                    // Unpainted regions take the part's mapped extruder.
                    if (s == 0) s = ext[partOf[t]];
                    // States are clamped to 1..slot count to pick a palette color.
                    return pal[Math.Max(1, Math.Min(pal.Length, s)) - 1];
                };
                int drawn = 0;
                foreach (var view in new[]
                {
                    new { File = $"plate_{plate.Key}.png", View = new SurfaceRaster.View("t", 0, -35), Unlit = false },
                    new { File = $"plate_{plate.Key}_small.png", View = new SurfaceRaster.View("t", 0, -35), Unlit = false },
                    new { File = $"plate_no_light_{plate.Key}.png", View = new SurfaceRaster.View("t", 0, -35), Unlit = true },
                    new { File = $"top_{plate.Key}.png", View = new SurfaceRaster.View("t", 0, 0), Unlit = false },
                })
                {
                    var file = Path.Combine(stage, "Metadata", view.File);
                    // Only images the project already had are redrawn, each at its own size.
                    if (!File.Exists(file)) continue;
                    int w, h;
                    using (var old = new System.Drawing.Bitmap(file)) { w = old.Width; h = old.Height; }
                    using (var bmp = SurfaceRaster.Draw(sm, view.View, w, h, color, null, 3, null, null, true, view.Unlit))
                        bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                    // Only the main plate image becomes a preview.
                    if (view.File.StartsWith($"plate_{plate.Key}.")) res.Previews.Add(file);
                    drawn++;
                }
                log($"plate {plate.Key}: {drawn} thumbnails redrawn");
            }
            catch (Exception ex)
            {
                res.Warnings.Add($"thumbnails for plate {plate.Key} not redrawn: {ex.Message}");
            }
        }
        var copies = new List<string>();
        foreach (var preview in res.Previews)
        {
            // The stage folder is deleted when Run ends, so the preview images are copied into the
            // cache folder and the list is swapped for those copies.
            var copy = Path.Combine(Workspace.CacheFolder, "remap_preview_" + Guid.NewGuid().ToString("N")[..6] + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(preview, copy);
            copies.Add(copy);
        }
        res.Previews = copies;
    }

    // ============================================================ helpers ==

    static int Map(int[] map, int k) => k <= 0 || k >= map.Length ? Math.Max(1, k) : map[k];

    /// <summary>
    /// The part's value wins, then the object's; a value that is missing, unparsable or not
    /// positive falls back to 1.
    /// </summary>
    static int ParseExtruder(string? partValue, string? objValue)
    {
        if (partValue != null && int.TryParse(partValue, NumberStyles.Integer, IC, out var n) && n > 0) return n;
        if (objValue != null && int.TryParse(objValue, NumberStyles.Integer, IC, out n) && n > 0) return n;
        return 1;
    }

    static string Rel(string? p)
    {
        // No path means the main model file. Backslashes become slashes and leading slashes are
        // dropped before the OS separator is applied.
        p = (p ?? "3D/3dmodel.model").Replace('\\', '/').TrimStart('/');
        return p.Replace('/', Path.DirectorySeparatorChar);
    }

    static double TriArea(Mesh m, int t)
    {
        int a = 3 * m.T[3 * t], b = 3 * m.T[3 * t + 1], c = 3 * m.T[3 * t + 2];
        double ux = m.V[b] - m.V[a], uy = m.V[b + 1] - m.V[a + 1], uz = m.V[b + 2] - m.V[a + 2];
        double vx = m.V[c] - m.V[a], vy = m.V[c + 1] - m.V[a + 1], vz = m.V[c + 2] - m.V[a + 2];
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        return 0.5 * Math.Sqrt(nx * nx + ny * ny + nz * nz);
    }

    static List<string> Arr(System.Text.Json.JsonDocument doc, string key)
    {
        // A missing key or a non-array value gives an empty list.
        if (!doc.RootElement.TryGetProperty(key, out var el) || el.ValueKind != System.Text.Json.JsonValueKind.Array)
            return new();
        return el.EnumerateArray().Select(x => x.GetString()!).ToList();
    }

    static bool PresetExists(string name)
    {
        // With no profile folder, every preset name counts as existing.
        if (!Directory.Exists(FilamentProfiles)) return true;
        return File.Exists(Path.Combine(FilamentProfiles, name + ".json"));
    }

    /// "Bambu PLA Basic @BBL A1M" with type "PETG HF" -> "Bambu PETG HF @BBL A1M"; null when
    /// the preset is not a Bambu one.
    static string? WithType(string? preset, string? type)
    {
        if (string.IsNullOrEmpty(preset) || string.IsNullOrEmpty(type)) return null;
        var m = Regex.Match(preset, "^Bambu (.+?) (@.+)$");
        return m.Success ? "Bambu " + type + " " + m.Groups[2].Value : null;
    }

    static XElement? Meta(XElement parent, string key)
        => parent.Elements("metadata").FirstOrDefault(e => (string?)e.Attribute("key") == key);

    static void AddMeta(XElement parent, string key, string value)
    {
        var meta = new XElement("metadata", new XAttribute("key", key), new XAttribute("value", value));
        var name = Meta(parent, "name");
        // Inserted after the name entry when there is one, else as the first child.
        if (name != null) name.AddAfterSelf(meta);
        else parent.AddFirst(meta);
    }
}
