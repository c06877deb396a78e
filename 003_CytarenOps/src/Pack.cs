/*
 * Builds a 3MF project package for a slicer from a list of parts. Each part's mesh is written once
 * into a sub-model. A root model groups the meshes into placed objects, and a settings file
 * describes the plate. These are zipped with thumbnails and with settings copied from a donor
 * project. Write centres one object on the bed and hands off to WriteObjects, which stages every
 * file in a temporary folder and always tries to delete it afterwards. Retarget resizes the
 * donor's per-filament settings to one entry per slot, using the filament chosen by TemplateSlot
 * as the pattern, and Flush fills the purge matrix from colour distances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public static class Pack
{
    /// <summary>
    /// Encoding without a byte-order mark, used for every staged text file so each file begins
    /// directly with its XML or JSON text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// One object on the plate. Its parts share a single placement T, the x, y, z offset in mm
    /// written into both the build item and the assemble item; T starts at zero.
    /// </summary>
    public sealed class PackObj { public string Name; public List<Part> Parts = new(); public double[] T = new double[3]; public PackObj(string n) { Name = n; } }

    // Bed width and depth (mm).
    public const double BedW = 330, BedD = 320;

    // Write a single-part project (the one-object cases). center=false keeps the
    // model where it was placed.
    public static string Write(List<Part> parts, Cfg c, string outDir, string name, string donor, List<PieceRender.Piece> pieces, Action<string> log, bool center = true,
        bool recordColors = false)
    {
        // The parts' colours become the project's filament slots, extruder k in slot k.
        if (recordColors)
            c.SlotColors = Enumerable.Range(1, parts.Max(p => p.Extruder))
                .Select(k => parts.FirstOrDefault(p => p.Extruder == k)?.Color ?? "#FFFFFF").ToList();
        // Any SlotColors set above take slot k from the first part on extruder k, or white if
        // there is none. Parts on extruders 1 and 3 give three slots with slot 2 white. An empty
        // parts list makes Max throw.
        var o = new PackObj(name);
        o.Parts.AddRange(parts);
        if (center)
        {
            // Centres the combined x/y bounding box of all parts on the bed centre (165 = BedW/2,
            // 160 = BedD/2), and z stays 0. Example: x running from 0 to 100 gives T[0] = 165 - 50
            // = 115.
            double x0 = parts.Min(p => Min(p.Mesh, 0)), x1 = parts.Max(p => Max(p.Mesh, 0));
            double y0 = parts.Min(p => Min(p.Mesh, 1)), y1 = parts.Max(p => Max(p.Mesh, 1));
            o.T = new[] { 165 - (x0 + x1) / 2, 160 - (y0 + y1) / 2, 0.0 };
        }
        // The single-object case takes the same path as a multi-object package.
        return WriteObjects(new List<PackObj> { o }, c, outDir, name, donor, pieces, log);
    }

    // Write one 3mf with any number of objects: each is laid out (its T) and they
    // all share the printer project's settings.
    public static string WriteObjects(List<PackObj> objects, Cfg c, string outDir, string name, string donor, List<PieceRender.Piece> pieces, Action<string> log)
    {
        // Private staging folder under the cache, kept apart from other calls by the first 8 hex
        // digits of a new GUID. IO and access errors during cleanup are swallowed, so a failed
        // delete cannot replace the returned path or the original exception.
        var stage = Path.Combine(Workspace.CacheFolder, "pack_" + Guid.NewGuid().ToString("N")[..8]);
        try { return WriteStaged(objects, c, stage, outDir, name, donor, pieces, log); }
        finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    // Returns the path of the written 3mf.
    private static string WriteStaged(List<PackObj> objects, Cfg c, string stage, string outDir, string name, string donor,
        List<PieceRender.Piece> pieces, Action<string> log)
    {
        // Parts are flattened in object order, and this order fixes the mesh ids 1..P that every
        // file below refers to.
        var parts = objects.SelectMany(o => o.Parts).ToList();
        // The zip mirrors this folder tree, so each folder must exist before files are written
        // into it.
        Directory.CreateDirectory(Path.Combine(stage, "3D", "Objects"));
        Directory.CreateDirectory(Path.Combine(stage, "3D", "_rels"));
        Directory.CreateDirectory(Path.Combine(stage, "Metadata"));
        Directory.CreateDirectory(Path.Combine(stage, "_rels"));

        // Slots (one per color): the default palette, or the configured colors.
        var slots = c.SlotColors == null
            ? new List<Slot> { new("College Navy", "#002244"), new("Action Green", "#69BE28"), new("Wolf Grey", "#A5ACAF"), new("White", "#FFFFFF") }
            : c.SlotColors.Select((col, k) => new Slot("Filament " + (k + 1), col)).ToList();

        // ---- 3MF model: each part written once, referenced through <components> ----
        var ids = new StringBuilder();
        // Both model files share one id counter: parts take 1..P here and objects continue from
        // P+1 below. Example: objects with 2 and 1 parts give mesh ids 1, 2, 3 and object ids 4,
        // 5.
        int id = 1;
        var oid = new Dictionary<Part, int>();
        foreach (var p in parts)                               // object_1.model, in model units (mm)
        {
            // oid lets the root model and model_settings refer back to each part's mesh id.
            oid[p] = id;
            // UUIDs are built from the id, so Uuid(1) gives 00000001-1000-4000-8000-000000000001
            // on every run.
            ids.Append($"  <object id=\"{id}\" p:UUID=\"{Uuid(id)}\" type=\"model\">\n");
            ids.Append(p.Mesh.Ascii());
            ids.Append("  </object>\n");
            id++;
        }
        // The sub-model holds only resources, and its build is empty because placement happens in
        // the root model.
        File.WriteAllText(Path.Combine(stage, "3D", "Objects", "object_1.model"),
            Head("", c) + " <resources>\n" + ids + " </resources>\n <build/>\n</model>\n", Utf8);

        var root = new Dictionary<PackObj, int>();              // root model: each object placed on the bed
        var rm = new StringBuilder();
        rm.Append(Head(name, c));
        rm.Append(" <resources>\n");
        foreach (var o in objects)
        {
            root[o] = id;
            // Each object is a list of components that point at meshes in the sub-model with
            // identity transforms. Parts keep their own coordinates, and the whole object moves
            // only through its build item.
            rm.Append($"  <object id=\"{id}\" p:UUID=\"{Uuid(id)}\" type=\"model\">\n   <components>\n");
            foreach (var p in o.Parts)
                rm.Append($"    <component p:path=\"/3D/Objects/object_1.model\" objectid=\"{oid[p]}\" p:UUID=\"{Uuid(1000 + oid[p])}\" transform=\"1 0 0 0 1 0 0 0 1 0 0 0\"/>\n");
            rm.Append("   </components>\n  </object>\n");
            id++;
        }
        rm.Append(" </resources>\n");
        // Offsets of 1000 for components and 9000 for build entries keep the three UUID ranges
        // apart while ids stay below 1000.
        rm.Append($" <build p:UUID=\"{Uuid(9000)}\">\n");
        // The translation fills the last three numbers of the 3x4 affine transform, formatted by
        // F.
        foreach (var o in objects)
            rm.Append($"  <item objectid=\"{root[o]}\" p:UUID=\"{Uuid(9000 + root[o])}\" transform=\"1 0 0 0 1 0 0 0 1 {F(o.T[0])} {F(o.T[1])} {F(o.T[2])}\" printable=\"1\"/>\n");
        rm.Append(" </build>\n</model>\n");
        File.WriteAllText(Path.Combine(stage, "3D", "3dmodel.model"), rm.ToString(), Utf8);

        // ---- Metadata/model_settings.config: all objects on one plate ----
        int totalTris = parts.Sum(p => p.Mesh.NT);
        var ms = new StringBuilder();
        ms.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n");
        foreach (var o in objects)
        {
            // Settings entries are keyed by the root object ids so they line up with the build
            // items.
            ms.Append($"  <object id=\"{root[o]}\">\n");
            ms.Append($"    <metadata key=\"name\" value=\"{Esc(o.Name)}\"/>\n");
            // The object's extruder is taken from its first part, so an object with no parts
            // throws here.
            ms.Append($"    <metadata key=\"extruder\" value=\"{o.Parts[0].Extruder}\"/>\n");
            ms.Append($"    <metadata face_count=\"{o.Parts.Sum(p => p.Mesh.NT)}\"/>\n");
            for (int k = 0; k < o.Parts.Count; k++)
            {
                var p = o.Parts[k];
                // Parts are keyed by mesh id, and source_volume_id records their position k within
                // the object.
                ms.Append($"    <part id=\"{oid[p]}\" subtype=\"normal_part\">\n");
                ms.Append($"      <metadata key=\"name\" value=\"{Esc(p.Name)}\"/>\n");
                ms.Append("      <metadata key=\"matrix\" value=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\"/>\n");
                ms.Append($"      <metadata key=\"source_file\" value=\"{Esc(name)}.3mf\"/>\n");
                ms.Append("      <metadata key=\"source_object_id\" value=\"0\"/>\n");
                ms.Append($"      <metadata key=\"source_volume_id\" value=\"{k}\"/>\n");
                ms.Append($"      <metadata key=\"extruder\" value=\"{p.Extruder}\"/>\n");
                ms.Append($"      <mesh_stat face_count=\"{p.Mesh.NT}\" edges_fixed=\"0\" degenerate_facets=\"0\" facets_removed=\"0\" facets_reversed=\"0\" backwards_edges=\"0\"/>\n");
                ms.Append("    </part>\n");
            }
            ms.Append("  </object>\n");
        }
        ms.Append("  <plate>\n");
        ms.Append("    <metadata key=\"plater_id\" value=\"1\"/>\n");
        ms.Append("    <metadata key=\"plater_name\" value=\"\"/>\n");
        ms.Append("    <metadata key=\"locked\" value=\"false\"/>\n");
        ms.Append("    <metadata key=\"filament_map_mode\" value=\"Auto For Flush\"/>\n");
        // Slots are mapped to 1 and 2 in turn, so four slots give "1 2 1 2". The volume maps hold
        // one 0 per slot.
        ms.Append($"    <metadata key=\"filament_maps\" value=\"{string.Join(" ", Enumerable.Range(0, slots.Count).Select(i => i % 2 + 1))}\"/>\n");
        ms.Append($"    <metadata key=\"filament_volume_maps\" value=\"{string.Join(" ", Enumerable.Repeat("0", slots.Count))}\"/>\n");
        ms.Append("    <metadata key=\"thumbnail_file\" value=\"Metadata/plate_1.png\"/>\n");
        // identify_id counts instances from 1 across all objects in build order.
        int ii = 1;
        foreach (var o in objects)
        {
            ms.Append("    <model_instance>\n");
            ms.Append($"      <metadata key=\"object_id\" value=\"{root[o]}\"/>\n");
            ms.Append("      <metadata key=\"instance_id\" value=\"0\"/>\n");
            ms.Append($"      <metadata key=\"identify_id\" value=\"{ii++}\"/>\n");
            ms.Append("    </model_instance>\n");
        }
        ms.Append("  </plate>\n  <assemble>\n");
        // The assemble section repeats each object's T from its build item.
        foreach (var o in objects)
            ms.Append($"   <assemble_item object_id=\"{root[o]}\" instance_id=\"0\" transform=\"1 0 0 0 1 0 0 0 1 {F(o.T[0])} {F(o.T[1])} {F(o.T[2])}\" offset=\"0 0 0\" />\n");
        ms.Append("  </assemble>\n");
        ms.Append("</config>\n");
        File.WriteAllText(Path.Combine(stage, "Metadata", "model_settings.config"), ms.ToString(), Utf8);

        // ---- container files ----
        File.WriteAllText(Path.Combine(stage, "[Content_Types].xml"),
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
             <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
             <Default Extension="model" ContentType="application/vnd.ms-package.3dmanufacturing-3dmodel+xml"/>
             <Default Extension="png" ContentType="image/png"/>
             <Default Extension="gcode" ContentType="text/x.gcode"/>
            </Types>

            """, Utf8);
        // Package relationships point at the root model and at the two thumbnails rendered below.
        File.WriteAllText(Path.Combine(stage, "_rels", ".rels"),
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
             <Relationship Target="/3D/3dmodel.model" Id="rel-1" Type="http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel"/>
             <Relationship Target="/Metadata/plate_1.png" Id="rel-2" Type="http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail"/>
             <Relationship Target="/Metadata/plate_1.png" Id="rel-4" Type="http://schemas.bambulab.com/package/2021/cover-thumbnail-middle"/>
             <Relationship Target="/Metadata/plate_1_small.png" Id="rel-5" Type="http://schemas.bambulab.com/package/2021/cover-thumbnail-small"/>
            </Relationships>

            """, Utf8);
        // Links the root model to the sub-model that its components reference.
        File.WriteAllText(Path.Combine(stage, "3D", "_rels", "3dmodel.model.rels"),
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
             <Relationship Target="/3D/Objects/object_1.model" Id="rel-1" Type="http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel"/>
            </Relationships>

            """, Utf8);
        File.WriteAllText(Path.Combine(stage, "Metadata", "slice_info.config"),
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <config>
              <header>
                <header_item key="X-BBL-Client-Type" value="slicer"/>
                <header_item key="X-BBL-Client-Version" value="02.07.01.62"/>
              </header>
            </config>

            """, Utf8);
        // Fixed slice info above, and here an empty filament sequence for plate 1.
        File.WriteAllText(Path.Combine(stage, "Metadata", "filament_sequence.json"), """{"plate_1":{"nozzle_sequence":[],"optimal_assignment":[],"sequence":[]}}""", Utf8);
        // Plate thumbnails.
        PieceRender.Shaded(pieces, Path.Combine(stage, "Metadata", "plate_1.png"), 512, 512, -16, 58, Color.FromArgb(0, 0, 0, 0), 3);
        // Both thumbnails are rendered from the same pieces at 512 and 128 pixels on a transparent
        // background. Their file names match the model header and the package relationships.
        PieceRender.Shaded(pieces, Path.Combine(stage, "Metadata", "plate_1_small.png"), 128, 128, -16, 58, Color.FromArgb(0, 0, 0, 0), 4);

        // ---- printer project: copy its settings, give each filament our colors ----
        var expand = new HashSet<string>(ExpandKeys(Path.Combine(Path.GetDirectoryName(outDir.TrimEnd('\\', '/')) ?? ".", "expand_keys.txt")).Select(x => x.Trim()).Where(x => x.Length > 0));
        // The donor is checked only after the model files are staged. A missing donor aborts the
        // call, and WriteObjects still removes the stage.
        if (string.IsNullOrEmpty(donor) || !File.Exists(donor))
            throw new ArgumentException("a project already set up for the printer (the donor) gives the printer, process and filament settings");
        // Only the donor's settings entry is read; the archive and the reader close once the
        // retargeted copy is written.
        using (var z = ZipFile.OpenRead(donor))
        using (var sr = new StreamReader((z.GetEntry("Metadata/project_settings.config") ?? throw new Exception("donor has no project_settings.config")).Open(), Encoding.UTF8))
        {
            var json = sr.ReadToEnd();
            // pmodel stays empty when printer_model is absent or not a string, so the check below
            // rejects the donor.
            var pmodel = "";
            using (var doc0 = JsonDocument.Parse(json))
                if (doc0.RootElement.TryGetProperty("printer_model", out var jpm) && jpm.ValueKind == JsonValueKind.String)
                    pmodel = jpm.GetString()!;
            // The printer model must contain one of two model codes, compared without regard to
            // case.
            if (pmodel.IndexOf("H2C", StringComparison.OrdinalIgnoreCase) < 0 && pmodel.IndexOf("H2D", StringComparison.OrdinalIgnoreCase) < 0)
                throw new ArgumentException("the printer project is for " + (pmodel.Length > 0 ? "a " + pmodel : "an unnamed printer") + ": generated designs are laid out for the Bambu Lab H2C - choose a project set up for an H2C (or H2D)");

            // The retargeted JSON is written in place of the donor's settings inside the staged
            // package.
            File.WriteAllText(Path.Combine(stage, "Metadata", "project_settings.config"), Retarget(json, slots, expand, c, log), Utf8);
        }

        // ---- zip -> 3mf ----
        var file3mf = Path.Combine(outDir, name + ".3mf");
        // Zip deletes any earlier package of the same name before writing.
        Directory.CreateDirectory(outDir);
        Zip(stage, file3mf);
        log($"  package: {new FileInfo(file3mf).Length / 1024.0:F1} kB, {totalTris} triangles, {slots.Count} filaments");
        return file3mf;
    }

    // Expansion keys: the override file next to the templates (a user can change a key
    // without a new release) or the one embedded in the application.
    private static IEnumerable<string> ExpandKeys(string overrideFile)
    {
        // The override file wins whenever it exists. Raw lines are returned, and the caller trims
        // them and drops blanks.
        if (File.Exists(overrideFile)) return File.ReadAllLines(overrideFile);
        // Fallback: the resource embedded in this assembly, split on CR and LF with empty lines
        // removed.
        using var s = typeof(Pack).Assembly.GetManifestResourceStream("Cytaren.Ops.expand_keys.txt")!;
        using var rd = new StreamReader(s, Encoding.UTF8);
        return rd.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string Retarget(string json, List<Slot> slots, HashSet<string> expand, Cfg c, Action<string> log)
    {
        // These keys are resized per filament even when the key list omits them.
        var scalar = new HashSet<string> { "filament_flush_temp_fast", "filament_mixed_gradient_curve", "filament_mixed_gradient_per_part", "filament_preheat_temperature_delta" };
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // oldN, the donor's filament count, is the length of filament_colour; every per-filament
        // array is measured against it.
        int oldN = root.GetProperty("filament_colour").GetArrayLength();
        if (oldN < 1) throw new ArgumentException("the printer project has no filaments");
        int n = slots.Count;
        int tpl = TemplateSlot(root, oldN);
        log($"  settings: every filament copies the printer project's filament {tpl + 1} ({Type(root, tpl)})");
        var pairs = new List<KeyValuePair<string, object>>();
        // Keys are rebuilt in the donor's order, each as either a string or a list of strings.
        foreach (var prop in root.EnumerateObject())
        {
            // Supports are switched off whatever the donor says.
            if (prop.Name == "enable_support") { pairs.Add(new(prop.Name, "0")); continue; }
            var v = prop.Value;
            if (v.ValueKind == JsonValueKind.String) { pairs.Add(new(prop.Name, v.GetString()!)); continue; }
            // Any value that is not a string is read as an array of strings, and other kinds throw
            // here.
            var arr = v.EnumerateArray().Select(x => x.GetString()!).ToList();
            List<string> outArr = arr;
            if (expand.Contains(prop.Name) || scalar.Contains(prop.Name))
            {
                if (arr.Count % oldN != 0) throw new Exception($"{prop.Name}: length {arr.Count} is not a multiple of {oldN}");
                // Per-filament arrays hold w values per filament, and each of the n new filaments
                // gets a copy of the template's block. Example: oldN 4, 8 values (w 2), tpl 1
                // means every new filament receives arr[2], arr[3].
                int w = arr.Count / oldN;
                outArr = new List<string>();
                for (int i = 0; i < n; i++) for (int j = 0; j < w; j++) outArr.Add(arr[tpl * w + j]);
                // Colours are then replaced outright by the slot colours, one per slot.
                if (prop.Name == "filament_colour" || prop.Name == "filament_multi_colour")
                    outArr = slots.Select(x => x.Color).ToList();
                // Filaments are numbered from 1, each number repeated w times: n 3 and w 2 give 1
                // 1 2 2 3 3.
                if (prop.Name == "filament_self_index")
                    outArr = new List<string>(Enumerable.Range(0, n).SelectMany(u => Enumerable.Range(0, w).Select(__ => (u + 1).ToString(CultureInfo.InvariantCulture))));
            }
            else if (prop.Name == "different_settings_to_system" || prop.Name == "inherits_group")
            {
                // These arrays carry one leading and one trailing entry around the per-filament
                // ones. Both ends are kept, and the middle becomes n copies of the template's
                // entry.
                if (arr.Count != oldN + 2) throw new Exception($"{prop.Name} unexpected length {arr.Count}");
                outArr = new List<string> { arr[0] };
                for (int i = 0; i < n; i++) outArr.Add(arr[1 + tpl]);
                outArr.Add(arr[oldN + 1]);
            }
            else if (prop.Name == "filament_nozzle_map" || prop.Name == "filament_volume_map")
                outArr = Enumerable.Repeat("0", n).ToList();
            else if (prop.Name == "flush_volumes_matrix")
                outArr = Flush(slots.Select(x => x.Color).ToList(), arr.Count / (oldN * oldN));
            else if (prop.Name == "wipe_tower_x") outArr = new List<string> { F(c.TowerX) };
            else if (prop.Name == "wipe_tower_y") outArr = new List<string> { F(c.TowerY) };
            // Keys that match no branch keep the donor array unchanged. The flush matrix gets as
            // many n×n blocks as the donor had oldN×oldN blocks, and the wipe tower position comes
            // from the configuration.
            pairs.Add(new(prop.Name, outArr));
        }
        log($"  settings: {pairs.Count} keys retargeted from {oldN} to {n} filaments");

        // Output is written by hand: four-space indent, one array item per line, [] for empty
        // arrays and no trailing commas.
        var o = new StringBuilder("{\n");
        for (int k = 0; k < pairs.Count; k++)
        {
            o.Append("    ").Append(JsonSerializer.Serialize(pairs[k].Key)).Append(": ");
            // Values go through J's relaxed escaping, which leaves characters such as <, > and &
            // as typed; keys use the serializer's default escaping.
            if (pairs[k].Value is string s) o.Append(J(s));
            else
            {
                var lst = (List<string>)pairs[k].Value;
                if (lst.Count == 0) o.Append("[]");
                else
                {
                    o.Append("[\n");
                    for (int i = 0; i < lst.Count; i++) o.Append("        ").Append(J(lst[i])).Append(i + 1 < lst.Count ? ",\n" : "\n");
                    o.Append("    ]");
                }
            }
            o.Append(k + 1 < pairs.Count ? ",\n" : "\n");
        }
        o.Append("}\n");
        return o.ToString();
    }

    // The filament whose settings serve as the donor for every filament: PLA
    // (preferably the second filament) when the project has one.
    internal static int TemplateSlot(JsonElement root, int oldN)
    {
        Func<int, bool> isPla = i => Type(root, i).Equals("PLA", StringComparison.OrdinalIgnoreCase);
        // Example types: [PETG, PLA, PLA] give 1, [PLA, PETG] give 0 and [PETG, ABS] fall back to
        // 1. A single non-PLA filament gives 0.
        if (oldN > 1 && isPla(1)) return 1;
        for (int i = 0; i < oldN; i++) if (isPla(i)) return i;
        return Math.Min(1, oldN - 1);
    }

    private static string Type(JsonElement root, int i)
    {
        // A missing key, a non-array value, an index out of range or a non-string entry all read
        // as an empty type.
        if (!root.TryGetProperty("filament_type", out var ft) || ft.ValueKind != JsonValueKind.Array || i >= ft.GetArrayLength()) return "";
        return ft[i].ValueKind == JsonValueKind.String ? ft[i].GetString() ?? "" : "";
    }

    // Purge for switching between two of our own colors. HSV angle distance
    // dominates, value difference counts.
    private static List<string> Flush(List<string> cols, int ext)
    {
        int n = cols.Count;
        var rows = new List<string>();
        // Output is ext blocks of n×n entries, with row a for the source colour and column b for
        // the target. The diagonal is 0, and every block after the first adds 15 to each
        // off-diagonal value.
        for (int pass = 0; pass < ext; pass++)
            for (int a = 0; a < n; a++)
                for (int b = 0; b < n; b++)
                    rows.Add(a == b ? "0" : ((int)Math.Round(Purge(cols[a], cols[b]) + (pass > 0 ? 15 : 0))).ToString(CultureInfo.InvariantCulture));
        return rows;
    }

    private static double Purge(string src, string dst)
    {
        Rgb(src, out double r1, out double g1, out double b1); Rgb(dst, out double r2, out double g2, out double b2);
        Hsv(r1, g1, b1, out double h1, out double s1, out double v1); Hsv(r2, g2, b2, out double h2, out double s2, out double v2);
        // Each colour is placed on a colour wheel at angle hue and radius saturation·value; d is
        // the planar distance between them, capped at 1.2.
        double dx = Math.Cos(h1 * Math.PI / 180) * s1 * v1 - Math.Cos(h2 * Math.PI / 180) * s2 * v2;
        double dy = Math.Sin(h1 * Math.PI / 180) * s1 * v1 - Math.Sin(h2 * Math.PI / 180) * s2 * v2;
        double d = Math.Min(1.2, Math.Sqrt(dx * dx + dy * dy));       // hue + chroma, capped
        double lum1 = r1 * 0.3 + g1 * .59 + b1 * .11, lum2 = r2 * 0.3 + g2 * .59 + b2 * .11;
        double dlum;                                                  // value difference
        // Getting lighter costs far more than getting darker. When the target is darker, d is also
        // limited by the target's value and saturation.
        if (lum2 >= lum1) dlum = Math.Pow(lum2 - lum1, 0.7) * 560;
        else { dlum = (lum1 - lum2) * 80; d = Math.Min(0.67 * v2 + 0.33 * s2, d); }
        // m and dlum are combined as two sides at 120 degrees, so mh² = m² + dlum² + m·dlum.
        double m = 230 * d, mh = Math.Sqrt(m * m + dlum * dlum - 2 * m * dlum * Math.Cos(2 * Math.PI / 3));
        // Example: white to black has d 0 and dlum 80, giving mh 80, then 176, then 196 for the
        // dark target. Black to white gives dlum 560 and a final 656.
        mh = Math.Max(mh, 2 * 30) + 96;
        if (lum2 < 0.05) mh += 20;
        return mh;
    }
    private static void Rgb(string hex, out double r, out double g, out double b)
    {
        hex = hex.TrimStart('#');
        // Reads the first six hex digits after any '#': #FF8000 gives 1, 0.502, 0. Shorter strings
        // throw.
        r = Convert.ToInt32(hex[..2], 16) / 255.0; g = Convert.ToInt32(hex[2..4], 16) / 255.0; b = Convert.ToInt32(hex[4..6], 16) / 255.0;
    }
    private static void Hsv(double r, double g, double b, out double h, out double s, out double v)
    {
        // RGB to HSV with h in degrees and s, v in 0..1; a grey has d 0 and so h 0. Example: 1,
        // 0.502, 0 gives h ≈ 30.1, s 1, v 1.
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        v = max; s = max > 0 ? d / max : 0;
        if (d <= 0) h = 0;
        else if (max == r) h = 60 * (((g - b) / d) % 6);
        else if (max == g) h = 60 * ((b - r) / d + 2);
        else h = 60 * ((r - g) / d + 4);
        // The red branch goes negative when b exceeds g, so it is wrapped into 0..360.
        if (h < 0) h += 360;
    }

    /// <summary>
    /// Header shared by the root model and the sub-model, which passes an empty title. Both dates
    /// are today's local date, and text values pass through Esc.
    /// </summary>
    private static string Head(string title, Cfg c) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\" " +
        "xmlns:BambuStudio=\"http://schemas.bambulab.com/package/2021\" xmlns:p=\"http://schemas.microsoft.com/3dmanufacturing/production/2015/06\" requiredextensions=\"p\">\n" +
        " <metadata name=\"Application\">BambuStudio-02.07.01.62</metadata>\n" +
        " <metadata name=\"BambuStudio:3mfVersion\">1</metadata>\n" +
        " <metadata name=\"Thumbnail_Middle\">/Metadata/plate_1.png</metadata>\n" +
        " <metadata name=\"Thumbnail_Small\">/Metadata/plate_1_small.png</metadata>\n" +
        $" <metadata name=\"CreationDate\">{DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</metadata>\n" +
        $" <metadata name=\"ModificationDate\">{DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</metadata>\n" +
        $" <metadata name=\"Designer\">{Esc(c.Designer ?? "")}</metadata>\n" +
        $" <metadata name=\"Title\">{Esc(title)}</metadata>\n" +
        $" <metadata name=\"Description\">{Esc(c.Description ?? "")}</metadata>\n" +
        " <metadata name=\"Copyright\"></metadata>\n" +
        " <metadata name=\"License\"></metadata>\n";

    private static double Min(Mesh m, int axis)
    {
        double v = double.MaxValue;
        // V is a flat x, y, z list, so stepping by 3 from the axis index visits one coordinate. An
        // empty mesh returns double.MaxValue.
        for (int i = axis; i < m.V.Count; i += 3) v = Math.Min(v, m.V[i]);
        return v;
    }
    private static double Max(Mesh m, int axis)
    {
        double v = double.MinValue;
        // An empty mesh returns double.MinValue.
        for (int i = axis; i < m.V.Count; i += 3) v = Math.Max(v, m.V[i]);
        return v;
    }
    private static string Uuid(int n) => $"{n:x8}-1000-4000-8000-{n:x12}";
    /// <summary>
    /// Up to six decimals, invariant culture, no trailing zeros: 115.5 stays 115.5 and 1/3 becomes
    /// 0.333333.
    /// </summary>
    private static string F(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
    private static string J(string s) => JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    /// <summary>
    /// &amp; is replaced first so the entities added afterwards are not escaped a second time.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    // Zip with [Content_Types].xml first, then the relationships, the model and the rest;
    // PNGs are stored uncompressed.
    private static void Zip(string stageDir, string outFile)
    {
        // Any previous package is removed so CreateNew can succeed.
        if (File.Exists(outFile)) File.Delete(outFile);
        using var fs = new FileStream(outFile, FileMode.CreateNew);
        using var z = new ZipArchive(fs, ZipArchiveMode.Create);
        // Paths become relative with forward slashes. They are ranked 0 for the content types, 1
        // for _rels/, 2 for 3D/ and 3 otherwise, then sorted ordinally within a rank.
        var files = Directory.GetFiles(stageDir, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(stageDir, p).Replace('\\', '/'))
            .OrderBy(p => p == "[Content_Types].xml" ? 0 : p.StartsWith("_rels/") ? 1 : p.StartsWith("3D/") ? 2 : 3)
            .ThenBy(p => p, StringComparer.Ordinal).ToList();
        foreach (var f in files)
        {
            // PNG entries are stored as they are; all other entries use optimal compression.
            var entry = z.CreateEntry(f, f.EndsWith(".png") ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            using var es = entry.Open();
            using var fsIn = File.OpenRead(Path.Combine(stageDir, f));
            fsIn.CopyTo(es);
        }
    }
}
