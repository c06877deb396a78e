/*
 * Builds the output .3mf project from a build result. Write stages every archive part in a scratch
 * folder: one model file per piece, a 3dmodel.model that reuses the input's header,
 * model_settings.config with objects, plates and assembly entries, the print settings and the
 * thumbnails. It then zips the folder into a .partial sibling and renames that into place. Print
 * settings come from a separately named settings file when UnusableSettingsSource accepts it,
 * otherwise from the input workspace. CheckSettingsSource applies the same test ahead of time, so
 * a missing source fails before the build rather than as a file error inside LoadProjectSettings.
 * Part and container ids share one counter, and UUIDs are either seeded or random.
 */
namespace Cytaren.Ops;

using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Cytaren.Core;
using Cytaren.Formats;

/// <summary>Writes the .3mf project, the sidecar .txt/.html assembly guides and the plate preview images.</summary>
public static class Writer
{
    /// <summary>
    /// Used for every number formatted into the guide, so decimals always print with a '.' whatever
    /// the machine's locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Zip entry times are stored in DOS format, which cannot go earlier than 1980. Pinning every
    /// entry to this instant keeps the archive bytes repeatable when deterministic ids are on.
    /// </summary>
    static readonly DateTimeOffset ZipEpoch = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Formats a as 8 hex digits and the low 16 bits of b as 4 hex digits, for example Guid8(5,
    /// 0x81cb) gives "00000005-81cb-…". Callers pass a different b for part, container and
    /// build-item UUIDs.
    /// </summary>
    static string Guid8(int a, int b) => $"{a:x8}-{b & 0xffff:x4}-4c03-9d28-80fed5dfa1dc";
    /// <summary>
    /// Escapes the XML special characters for use in attribute values, and turns null into an empty
    /// string.
    /// </summary>
    static string X(string s) => System.Security.SecurityElement.Escape(s ?? "");

    /// <summary>Why a named print-settings project file cannot supply the "Bambu Studio print settings" group, or null
    /// when it can (or when no file was named).</summary>
    public static string? UnusableSettingsSource(JobSettings js)
    {
        // Returns null both when no file is named and when the named file is usable; only a
        // non-null string means the file must be skipped.
        var src = js.SettingsSourcePath;
        if (string.IsNullOrEmpty(src)) return null;
        if (!File.Exists(src)) return src + " was not found";
        // Files that are not .3mf are accepted unopened; LoadProjectSettings reads them whole as
        // the config text.
        if (!src.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)) return null;   // .config text carries no such probe
        try
        {
            // The archive is opened only to test for the settings entry. A corrupt or locked file
            // throws, and the catch turns that into a message instead of an error.
            using var zip = ZipFile.OpenRead(src);
            if (zip.GetEntry("Metadata/project_settings.config") == null)
                return Path.GetFileName(src) + " holds no Bambu Studio print settings";
        }
        catch (Exception e) { return Path.GetFileName(src) + " could not be read (" + e.Message + ")"; }
        return null;
    }

    /// <summary>Checked ahead of the build: notes an unusable settings file, and throws when neither it nor the
    /// input project supplies print settings. "note" only when Write will take the project's own settings instead.</summary>
    public static void CheckSettingsSource(Workspace ws, JobSettings js, Action<string>? log)
    {
        // Logs a note only when a file was named but is unusable, because Write then falls back to
        // the workspace's own settings.
        var why = UnusableSettingsSource(js);
        if (why != null) log?.Invoke("note: print settings file " + why + " - using the project's own settings");
        // A usable named file is enough, so the input project's own config is not required in that
        // case.
        if (why == null && !string.IsNullOrEmpty(js.SettingsSourcePath)) return;
        // Reached with no file named or with an unusable one; either way the workspace copy is the
        // only source left.
        if (!File.Exists(Path.Combine(ws.Root, "Metadata", "project_settings.config")))
            throw new InvalidOperationException(Path.GetFileName(ws.SourcePath) + " was not saved by Bambu Studio, so it carries no print settings. " +
                "Open it in Bambu Studio, pick your printer and save it as a project, then open that here - or, on the Export step, take the " +
                "print settings from another Bambu Studio project for the same printer.");
    }

    /// <summary>The project_settings.config text the output ships: an explicitly named settings project when one was
    /// given and is usable, otherwise the one entry carried in the input project itself.</summary>
    public static string LoadProjectSettings(Workspace ws, JobSettings js)
    {
        var src = js.SettingsSourcePath;
        // Repeats the usability probe, so a named file that has become unusable since the check
        // falls through to the workspace copy.
        if (!string.IsNullOrEmpty(src) && UnusableSettingsSource(js) == null)
        {
            if (src.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(src);
                var e = zip.GetEntry("Metadata/project_settings.config");
                // If the entry has disappeared between the probe and this read, control drops to
                // the workspace copy below.
                if (e != null) { using var r = new StreamReader(e.Open()); return r.ReadToEnd(); }
            }
            else return File.ReadAllText(src);
        }
        // ReadAllText throws when this file is missing; CheckSettingsSource detects that case
        // ahead of time with a clearer message.
        return File.ReadAllText(Path.Combine(ws.Root, "Metadata", "project_settings.config"));
    }

    /// <summary>The filament mapping metadata (mode, maps and volume maps) of the input project's first plate,
    /// repeated on every output plate.</summary>
    static Dictionary<string, string> SourcePlateMeta(Workspace ws)
    {
        // Only the three filament mapping keys are kept; every other plate metadata key is
        // dropped.
        var d = new Dictionary<string, string>();
        // Any load or parse error ends the scan and returns what was gathered so far, so a missing
        // config simply adds no keys to the plates.
        try
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(ws.Root, "Metadata", "model_settings.config"));
            // Selects the first plate element only; later plates in the input are not consulted.
            if (doc.SelectSingleNode("/config/plate") is not XmlElement pl) return d;
            foreach (XmlElement m in pl.SelectNodes("metadata")!)
            {
                var key = m.GetAttribute("key");
                if (key is "filament_map_mode" or "filament_maps" or "filament_volume_maps")
                    d[key] = m.GetAttribute("value");
            }
        }
        catch { }
        return d;
    }

    // ================================================================ the 3MF output

    /// <summary>Write the assembled project: one object per placed piece with its recentred parts, the plates,
    /// per-object Metadata/model_settings.config, the print settings, preview images for all plates, and (optionally)
    /// the sidecar assembly guides. When FullProjectRules is on the per-object config also keeps the source object's
    /// metadata.</summary>
    public static void Write(Workspace ws, JobSettings js, BuildResult res)
    {
        // Resolved to an absolute path so the .partial sibling and the guide files land in the
        // same directory.
        var outPath = Path.GetFullPath(js.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        // Deterministic ids are seeded from the output file name and the chosen seed.
        var ids = js.DeterministicIds
            ? UuidSource.Seeded(Path.GetFileName(outPath) + "|" + js.IdSeed)
            : UuidSource.Random();

        // Stage the whole archive in a scratch folder first, then pack it as a .partial sibling and rename it into place.
        var stage = Path.Combine(Workspace.CacheFolder, "stage_" + Guid.NewGuid().ToString("N")[..8]);
        // The folder layout mirrors the archive paths, because the packing loop turns staged file
        // paths directly into entry names.
        Directory.CreateDirectory(Path.Combine(stage, "3D", "Objects"));
        Directory.CreateDirectory(Path.Combine(stage, "3D", "_rels"));
        Directory.CreateDirectory(Path.Combine(stage, "Metadata"));
        Directory.CreateDirectory(Path.Combine(stage, "_rels"));
        try
        {
        // Pieces with a negative plate index are left out of the output entirely.
        var pieces = res.Pieces.Where(p => p.Plate >= 0).ToList();
        int totalPlates = res.Plates;
        // Parts and their container objects draw from this one counter, so ids never collide. A
        // piece with two parts gets part ids 1 and 2 and container 3, and the next piece starts at
        // 4.
        int nid = 1;                         // instance id counter within the file
        int pidx = 2000;                     // model_instance identify_id counter in model_settings.config
        var d1 = new StringBuilder(); var d2 = new StringBuilder(); var items = new StringBuilder();
        var modelCfg = new StringBuilder(); var assemble = new StringBuilder();
        // This order fixes the object_N file numbering and the object order within each plate, so
        // identical input gives identical output.
        var ordered = pieces.OrderBy(p => p.Plate).ThenBy(p => p.Name).ToList();
        var pieceInstance = new Dictionary<Piece, int>();
        int objN = 0;

        // One <object> per piece, collected then written in plate order
        foreach (var pc in ordered)
        {
            objN++; var relFile = "object_" + objN + ".model";
            var partIds = new List<int>(); var meshSubset = new List<KeyValuePair<int, Mesh>>(); var partGuids = new List<string>();
            var cfgParts = new StringBuilder(); var partCenters = new List<double[]>();
            foreach (var op in pc.Parts)
            {
                int oid = nid++;
                op.M.BBox(out var a, out var b);
                // Centre of the part's bounding box. The mesh is shifted by its negative, and the
                // component transform below adds the offset back.
                var cen = new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2, (a[2] + b[2]) / 2 };
                // part geometry recentred on its bounding-box centre
                var m = new Mesh { Other = op.M.Other }; m.V.AddRange(op.M.V); m.T.AddRange(op.M.T); m.P.AddRange(op.M.P);
                m.Translate(-cen[0], -cen[1], -cen[2]);
                meshSubset.Add(new KeyValuePair<int, Mesh>(oid, m));
                partGuids.Add(Guid8(oid, 0x81cb));
                partIds.Add(oid); partCenters.Add(cen);
            }
            // Taken after the piece's parts, so the container id is always higher than the ids of
            // its own parts.
            int compObj = nid++;
            pieceInstance[pc] = compObj;
            Project.WriteModelFile(Path.Combine(stage, "3D", "Objects", relFile), meshSubset, partGuids);
            // object relationship
            d2.Append(" <Relationship Target=\"/3D/Objects/" + relFile + "\" Id=\"rel-" + objN + "\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>\n");
            // placement transform: scale, rotation by Angle degrees about Z, then the translation
            double tx = Math.Cos(pc.Angle * Math.PI / 180.0), ty = Math.Sin(pc.Angle * Math.PI / 180.0);
            // Without an explicit Tz the Z offset is derived: S=2, C[2]=10 and Mn[2]=4 give
            // tz=2*(10-4)=12.
            double tz = pc.Tz ?? pc.S * (pc.C[2] - pc.Mn[2]);
            // The 12 numbers are the 3x3 matrix written row by row, followed by the translation.
            // At Angle=90, tx=0 and ty=1, so the first six values are 0, S, 0, -S, 0, 0.
            var tr = string.Join(" ", new[] { pc.S * tx, pc.S * ty, 0.0, -pc.S * ty, pc.S * tx, 0.0, 0.0, 0.0, pc.S, pc.Tx, pc.Ty, tz }.Select(Project.F));
            // the container object referencing its parts
            d1.Append("  <object id=\"" + compObj + "\" p:UUID=\"" + Guid8(compObj, 0x61cb) + "\" type=\"model\">\n   <components>\n");
            // Falls back to extruder "1" when the piece has no source object.
            modelCfg.Append("  <object id=\"" + compObj + "\">\n    <metadata key=\"name\" value=\"" + X(pc.Name) + "\"/>\n    <metadata key=\"extruder\" value=\"" + X(pc.Src?.Extruder ?? "1") + "\"/>\n");
            // source object metadata
            if (js.FullProjectRules && pc.Src != null)
                foreach (var kv in pc.Src.Meta) if (!pc.Extra.ContainsKey(kv.Key)) modelCfg.Append("    <metadata key=\"" + X(kv.Key) + "\" value=\"" + X(kv.Value) + "\"/>\n");
            foreach (var kv in pc.Extra) modelCfg.Append("    <metadata key=\"" + X(kv.Key) + "\" value=\"" + X(kv.Value) + "\"/>\n");
            modelCfg.Append("    <metadata face_count=\"" + pc.Triangles + "\"/>\n");
            // a piece is always a single body, so its instance occurrence is 0
            assemble.Append("   <assemble_item object_id=\"" + compObj + "\" instance_id=\"0\" transform=\"" + string.Join(" ", new[] { pc.S, 0.0, 0.0, 0.0, pc.S, 0.0, 0.0, 0.0, pc.S, 0.0, 0.0, 0.0 }.Select(Project.F)) + "\" offset=\"0 0 0\" />\n");
            for (int k = 0; k < pc.Parts.Count; k++)
            {
                var cen = partCenters[k];
                // offset relative to the positioned mesh centroid, so the solid lands where it was (holes too, for aligning the other half)
                string t = "1 0 0 0 1 0 0 0 1 " + Project.F(cen[0] - pc.C[0]) + " " + Project.F(cen[1] - pc.C[1]) + " " + Project.F(cen[2] - pc.C[2]);
                cfgParts.Append("    <component p:path=\"/3D/Objects/" + relFile + "\" objectid=\"" + partIds[k] + "\" p:UUID=\"" + Guid8(compObj, k) + "\" transform=\"" + t + "\"/>\n");
                // Parts with no source get a default normal_part record, and an empty subtype is
                // also written as normal_part.
                var srcPart = pc.Parts[k].Src ?? new SrcPart { Subtype = "normal_part" };
                // ids.Next() is called once per part in this loop order. With a seeded source, the
                // same pieces in the same order therefore receive the same UUIDs.
                modelCfg.Append("    <part id=\"" + partIds[k] + "\" subtype=\"" + X(string.IsNullOrEmpty(srcPart.Subtype) ? "normal_part" : srcPart.Subtype) + "\" uuid=\"" + ids.Next() + "\">\n");
                modelCfg.Append("      <metadata key=\"name\" value=\"" + X(srcPart.Get("name") ?? "part") + "\"/>\n");
                // name is written just above, and matrix and source_* keys are dropped because the
                // part's geometry and placement have been rewritten.
                foreach (var kv in srcPart.Meta) if (kv.Key != "name" && kv.Key != "matrix" && !kv.Key.StartsWith("source_"))
                        modelCfg.Append("      <metadata key=\"" + X(kv.Key) + "\" value=\"" + X(kv.Value) + "\"/>\n");
                modelCfg.Append("      <mesh_stat face_count=\"" + pc.Parts[k].M.NT + "\" edges_fixed=\"0\" degenerate_facets=\"0\" facets_removed=\"0\" facets_reversed=\"0\" backwards_edges=\"0\"/>\n    </part>\n");
                // volume_id is the part's index k, matching the order of the components written
                // for the object.
                assemble.Append("   <assemble_item object_id=\"" + compObj + "\" volume_id=\"" + k + "\" transform=\"" + t + "\" />\n");
            }
            d1.Append(cfgParts).Append("   </components>\n  </object>\n");
            modelCfg.Append("  </object>\n");
            items.Append("  <item objectid=\"" + compObj + "\" p:UUID=\"" + Guid8(compObj, 0xb1ec) + "\" transform=\"" + tr + "\" printable=\"1\"/>\n");
        }

        // 3dmodel.model: original header + <resources>(%s) + closings (reused settings reference the original ids)
        var baseModel = File.ReadAllText(Path.Combine(ws.Root, "3D", "3dmodel.model"));
        // The input's text before <resources> is reused so its namespaces and header metadata
        // carry over. If the tag is missing or at offset 0, a minimal default header is used
        // instead.
        int rp = baseModel.IndexOf("<resources>", StringComparison.Ordinal);
        string header = rp > 0 ? baseModel[..rp] : "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\" xmlns:BambuStudio=\"http://schemas.bambulab.com/package/2021\" xmlns:p=\"http://schemas.microsoft.com/3dmanufacturing/production/2015/06\" requiredextensions=\"p\">\n ";
        // Written without a byte-order mark, as are all the XML and JSON files below.
        File.WriteAllText(Path.Combine(stage, "3D", "3dmodel.model"), header + "<resources>\n" + d1 + " </resources>\n <build p:UUID=\"2c7c17d8-22b5-4d84-8835-1976022ea369\">\n" + items + " </build>\n</model>\n", new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(stage, "3D", "_rels", "3dmodel.model.rels"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\n" + d2 + "</Relationships>\n", new UTF8Encoding(false));

        // Metadata/model_settings.config: our objects + the plate layout
        var srcMeta = SourcePlateMeta(ws);
        var plateXml = new StringBuilder();
        // Every plate receives the same filament mapping keys copied from the input's first plate.
        for (int pi = 0; pi < totalPlates; pi++)
        {
            plateXml.Append("  <plate>\n    <metadata key=\"plater_id\" value=\"" + (pi + 1) + "\"/>\n    <metadata key=\"plater_name\" value=\"\"/>\n    <metadata key=\"locked\" value=\"false\"/>\n");
            foreach (var kv in srcMeta) plateXml.Append("    <metadata key=\"" + kv.Key + "\" value=\"" + X(kv.Value) + "\"/>\n");
            plateXml.Append("    <metadata key=\"thumbnail_file\" value=\"Metadata/plate_" + (pi + 1) + ".png\"/>\n");
            // identify_id keeps counting from 2000 across all plates, so it is unique in the file,
            // not just within one plate.
            foreach (var pc in ordered.Where(p => p.Plate == pi))
                plateXml.Append("    <model_instance>\n      <metadata key=\"object_id\" value=\"" + pieceInstance[pc] + "\"/>\n      <metadata key=\"instance_id\" value=\"0\"/>\n      <metadata key=\"identify_id\" value=\"" + (pidx++) + "\"/>\n    </model_instance>\n");
            plateXml.Append("  </plate>\n");
        }
        var modelSettings = Path.Combine(stage, "Metadata", "model_settings.config");
        File.WriteAllText(modelSettings,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n" + modelCfg + plateXml + "  <assemble>\n" + assemble + "  </assemble>\n</config>\n", new UTF8Encoding(false));

        // Metadata/project_settings.config: printer/filament/process rules copied as they are; only the prime tower
        // positions are replaced, and only when the prime tower is turned on.
        string proj = LoadProjectSettings(ws, js);
        // The tower positions are replaced only when there is exactly one tower entry per plate;
        // otherwise the copied arrays stay as they are.
        if (js.PrimeTower && res.Towers.Count == totalPlates)
        {
            // Rounded up to whole millimetres, so an inset of 2.3 becomes 3.
            int inset = (int)Math.Ceiling(js.TowerInsetMm);
            // A null or negative coordinate becomes 40. Tower [100,50] with inset 3 yields "103"
            // here and "53" from DY.
            string DX(int[]? t) => "        \"" + (t == null || t[0] < 0 ? 40 : t[0] + inset) + "\"";
            string DY(int[]? t) => "        \"" + (t == null || t[1] < 0 ? 40 : t[1] + inset) + "\"";
            // The pattern matches the key and its whole bracketed array, which contains no ']', so
            // the entire list is replaced. If the key is absent the text is unchanged.
            proj = System.Text.RegularExpressions.Regex.Replace(proj, "\"wipe_tower_x\": \\[[^\\]]*\\]", "\"wipe_tower_x\": [\n" + string.Join(",\n", res.Towers.Select(DX)) + "\n    ]");
            proj = System.Text.RegularExpressions.Regex.Replace(proj, "\"wipe_tower_y\": \\[[^\\]]*\\]", "\"wipe_tower_y\": [\n" + string.Join(",\n", res.Towers.Select(DY)) + "\n    ]");
        }
        File.WriteAllText(Path.Combine(stage, "Metadata", "project_settings.config"), proj, new UTF8Encoding(false));

        // slice_info.config: copied when the original had one
        var si = Path.Combine(ws.Root, "Metadata", "slice_info.config");
        if (File.Exists(si)) File.Copy(si, Path.Combine(stage, "Metadata", "slice_info.config"));

        // [Content_Types].xml
        var ctp = Path.Combine(ws.Root, "[Content_Types].xml");
        if (File.Exists(ctp)) File.Copy(ctp, Path.Combine(stage, "[Content_Types].xml"));
        else File.WriteAllText(Path.Combine(stage, "[Content_Types].xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">\n <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>\n <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>\n <Default Extension=\"png\" ContentType=\"image/png\"/>\n <Default Extension=\"gcode\" ContentType=\"text/x.gcode\"/>\n</Types>\n", new UTF8Encoding(false));

        // empty filament sequence for every plate
        string seq = string.Join(",", Enumerable.Range(1, totalPlates).Select(i => "\"plate_" + i + "\":{\"nozzle_sequence\":[],\"optimal_assignment\":[],\"sequence\":[]}"));
        File.WriteAllText(Path.Combine(stage, "Metadata", "filament_sequence.json"), "{" + seq + "}", new UTF8Encoding(false));

        // per-plate preview images, resampled to 512 px (and 128 px for the first plate)
        for (int pi = 0; pi < totalPlates; pi++)
        {
            // PictureOffset shifts only the source numbering. With an offset of 2, the first plate
            // reads plate_3_iso.png and still writes plate_1.png.
            var png = Path.Combine(res.PreviewDir, "plate_" + (pi + 1 + res.PictureOffset) + "_iso.png");
            // A plate without a rendered preview gets no image in the archive.
            if (!File.Exists(png)) continue;
            using (var fs = File.OpenRead(png))
            using (var img = Image.FromStream(fs))
            {
                // Resampled to 512x512 and tagged 96 dpi; the 128 px copy exists only for the
                // first plate, matching the small cover thumbnail listed in the root
                // relationships.
                using (var big = new Bitmap(img, 512, 512)) { big.SetResolution(96, 96); big.Save(Path.Combine(stage, "Metadata", "plate_" + (pi + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
                if (pi == 0) using (var small = new Bitmap(img, 128, 128)) { small.SetResolution(96, 96); small.Save(Path.Combine(stage, "Metadata", "plate_1_small.png"), System.Drawing.Imaging.ImageFormat.Png); }
            }
        }

        // root relationships
        File.WriteAllText(Path.Combine(stage, "_rels", ".rels"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\n <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel-1\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>\n <Relationship Target=\"/Metadata/plate_1.png\" Id=\"rel-2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail\"/>\n <Relationship Target=\"/Metadata/plate_1.png\" Id=\"rel-4\" Type=\"http://schemas.bambulab.com/package/2021/cover-thumbnail-middle\"/>\n <Relationship Target=\"/Metadata/plate_1_small.png\" Id=\"rel-5\" Type=\"http://schemas.bambulab.com/package/2021/cover-thumbnail-small\"/>\n</Relationships>\n", new UTF8Encoding(false));

        // Pack the .3mf next to the destination and rename it into place.
        var partial = outPath + ".partial";
        // Removing a stale file first lets FileMode.CreateNew succeed; CreateNew throws if the
        // file exists.
        if (File.Exists(partial)) File.Delete(partial);
        using (var fs = new FileStream(partial, FileMode.CreateNew))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            foreach (var f in Directory.GetFiles(stage, "*", SearchOption.AllDirectories).Select(f => f[(stage.Length + 1)..].Replace('\\', '/')).ToList()
                .OrderBy(f => f == "[Content_Types].xml" ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal))
            {
                // PNG data is already compressed, so those entries are stored as-is.
                var e = zip.CreateEntry(f, f.EndsWith(".png") ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                if (js.DeterministicIds) e.LastWriteTime = ZipEpoch;
                using var es = e.Open(); using var src = File.OpenRead(Path.Combine(stage, f.Replace('/', Path.DirectorySeparatorChar))); src.CopyTo(es);
            }
        // File.Move without overwrite throws if the target exists, hence the delete first; the
        // finished archive only appears once it is complete.
        if (File.Exists(outPath)) File.Delete(outPath);
        File.Move(partial, outPath);

        // sidecar assembly guides
        if (js.WriteAssemblyGuide) WriteGuides(res, js, outPath);
        }
        finally { try { Directory.Delete(stage, true); } catch { } }
    }

    public static void WriteGuides(BuildResult res, JobSettings js, string out3mf)
    {
        // The text guide is written first, and a failure here propagates to the caller. A failed
        // HTML guide is only added to the warnings, after the text has already been produced.
        File.WriteAllText(Path.ChangeExtension(out3mf, ".assembly.txt"), Guide(res, js), new UTF8Encoding(false));
        try { Exporter.WriteHtmlGuide(res, js, Path.ChangeExtension(out3mf, ".assembly.html")); }
        catch (Exception e) { res.Warnings.Add("assembly guide HTML not written: " + e.Message); }
    }

    /// <summary>Assembly guide text, plain English, readable without the slicer.</summary>
    public static string Guide(BuildResult res, JobSettings js)
    {
        var sb = new StringBuilder();
        // Uses only the file name of the output path, not its folder.
        sb.AppendLine("ASSEMBLY GUIDE - " + Path.GetFileName(js.OutputPath));
        // Uses the local clock, so the guide text differs between runs even when ids are
        // deterministic.
        sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by " + Exporter.AppName);
        sb.AppendLine();
        sb.AppendLine("PLATES");
        // Lists plates by index; pieces with a negative plate appear under no plate.
        for (int pi = 0; pi < res.Plates; pi++)
        {
            sb.AppendLine("  Plate " + (pi + 1) + ":");
            foreach (var pc in res.Pieces.Where(p => p.Plate == pi))
                sb.AppendLine(string.Format(IC, "    - {0}  ({1:F0} x {2:F0} x {3:F0} mm, supports: {4})", pc.Name, pc.SizeX, pc.SizeY, pc.SizeZ, pc.SupportSetting));
        }
        sb.AppendLine();
        sb.AppendLine("MATING FACES (glue these together)");
        foreach (var m in res.Pairs)
            sb.AppendLine(string.Format(IC, "  #{0}: {1}  <->  {2}   connectors: {3}{4}", m.Id, m.A.Name, m.B.Name, m.PinText,
                string.IsNullOrEmpty(m.Label) ? "" : "   face label: " + m.Label));
        sb.AppendLine();
        sb.AppendLine("CONNECTORS");
        // An empty count table prints "none", and then the loop below adds nothing.
        if (res.PinCounts.Count == 0) sb.AppendLine("  none");
        foreach (var kv in res.PinCounts) sb.AppendLine("  " + Exporter.ConnectorText(kv.Key, kv.Value));
        // The coupon advice appears when any piece is a coupon.
        if (res.Pieces.Any(p => p.IsCoupon)) sb.AppendLine("  Print the Fit_Test_Coupons first and test a pin/plug in each hole; adjust the clearance before printing everything.");
        if (res.Hardware.Count > 0) { sb.AppendLine(); sb.AppendLine("HARDWARE TO BUY"); foreach (var l in Exporter.HardwareLines(res)) sb.AppendLine("  " + l); }
        sb.AppendLine();
        // The two clearance settings are doubled for the on-diameter figure, so 0.1 prints as
        // +0.20.
        sb.AppendLine(string.Format(IC, "Holes: vertical +{0:F2} mm, horizontal +{1:F2} mm on diameter, {2:F1} mm deeper than half a pin, {3:F1} mm mouth chamfer.",
            2 * js.ClearanceVerticalMm, 2 * js.ClearanceHorizontalMm, js.HoleExtraDepthMm, js.MouthChamferMm));
        sb.AppendLine("Tip: dry-fit before gluing; glue connectors into one side first; keep glue thin near painted edges.");
        // Warnings come last; any added after this string is built will not appear in the text
        // guide.
        if (res.Warnings.Count > 0) { sb.AppendLine(); sb.AppendLine("WARNINGS"); foreach (var w in res.Warnings) sb.AppendLine("  " + w); }
        return sb.ToString();
    }
}
