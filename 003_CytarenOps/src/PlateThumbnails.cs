/*
 * Rebuilds a project's plate preview images. Redraw unpacks the archive to a staging folder and
 * groups every placed instance by the plate that model_settings.config gives it, or plate 1 when
 * it is not listed. It merges each plate's printed parts, moved by their component and item
 * transforms, into one SurfaceMesh whose triangles carry a paint-tree id and their part's
 * filament. A colour callback maps each surface point to one of the project's filament colours.
 * Draw overwrites only the plate images already in the staged Metadata folder, at their own pixel
 * sizes. Redraw copies those files back into the archive, and the staging folder is cleaned up
 * even when a step throws.
 */
using System.Drawing;
using System.IO.Compression;
using System.Xml.Linq;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>Redraws the plate pictures a written project carries (Metadata/plate_N.png, its small, unlit and top
/// views) from its objects, paint and filament colours, each at the size it had, as RemapPipeline and
/// PaintPipeline draw theirs.</summary>
public static class PlateThumbnails
{
    /// <summary>Redraws the pictures of the listed plates (every plate when null).</summary>
    /// <returns>how many plates got new pictures</returns>
    public static int Redraw(string path, Action<string>? log, IEnumerable<int>? plates = null)
    {
        // A null log becomes a no-op, so the calls further down need no null checks.
        log ??= _ => { };
        var want = plates?.ToHashSet();
        var stage = StringPipeline.Extract(path);
        try
        {
            // An empty filament list still leaves one grey entry, so the palette lookup in color
            // always has an index to hit.
            var pal = Workspace.ReadPrinter(Path.Combine(stage, "Metadata", "project_settings.config")).FilamentColors
                .Select(SurfaceRaster.Hex).DefaultIfEmpty(0x808080).ToArray();
            var objs = Project.Load(stage).Where(o => o.ItemM != null).ToList();
            var plateOf = PlateOf(Path.Combine(stage, "Metadata", "model_settings.config"));
            var drawn = new List<string>();
            var count = 0;
            // every instance of every object, on the plate that lists it
            foreach (var plate in objs.SelectMany(o => o.Instances.Select((m, i) => (o, m, i)))
                .GroupBy(x => plateOf.TryGetValue((x.o.Id, x.i), out var p) ? p : 1))
            {
                if (want != null && !want.Contains(plate.Key)) continue;
                // one mesh for the plate, each triangle with its paint tree and its part's filament
                var verts = new List<float>();
                var tris = new List<int>();
                var treeIds = new List<int>();
                var ext = new List<int>();
                var sm = new SurfaceMesh();
                var treeOf = new Dictionary<string, int>();
                foreach (var (o, item, _) in plate)
                    foreach (var c in o.Comps.Where(o.IsPrinted))
                    {
                        o.Parts.TryGetValue(c.ObjectId, out var sp);
                        // The part's own extruder setting wins over the object's; a missing,
                        // unparsable or zero value falls back to filament 1.
                        if (!int.TryParse(sp?.Get("extruder") ?? o.Extruder, out var e) || e < 1) e = 1;
                        var mesh = Project.GetMesh(stage, c).Transformed(c.M).Transformed(item);
                        // This is the offset of the part's vertices in the merged buffer: after
                        // parts of 10 and 23 vertices, verts holds 99 floats, first is 33, and the
                        // part's local vertex 0 becomes 33.
                        var first = verts.Count / 3;
                        foreach (var x in mesh.V) verts.Add((float)x);
                        for (var t = 0; t < mesh.NT; t++)
                        {
                            tris.Add(first + mesh.T[3 * t]);
                            tris.Add(first + mesh.T[3 * t + 1]);
                            tris.Add(first + mesh.T[3 * t + 2]);
                            // Paint codes are used only when the mesh has exactly one per
                            // triangle; otherwise each triangle gets the empty code.
                            var code = mesh.P.Count == mesh.NT ? mesh.P[t] ?? "" : "";
                            // Each distinct code is parsed once, and its id is its position in
                            // both sm.Strings and sm.Trees, so those two lists must grow in step.
                            if (!treeOf.TryGetValue(code, out var id))
                            {
                                id = sm.Strings.Count;
                                treeOf[code] = id;
                                sm.Strings.Add(code);
                                sm.Trees.Add(PTree.Parse(code));
                            }
                            treeIds.Add(id);
                            ext.Add(e);
                        }
                    }
                // A plate whose instances yield no printed triangles gets no pictures and is not
                // counted.
                if (tris.Count == 0) continue;
                sm.V = verts.ToArray();
                sm.T = tris.ToArray();
                sm.TreeId = treeIds.ToArray();
                sm.ComputeNormals();
                Func<int, double, double, int> color = (t, u, v) =>
                {
                    var s = PTree.StateAt(sm.Trees[sm.TreeId[t]], u, v);
                    // State 0 takes the part's filament, and the result is clamped to
                    // 1..pal.Length, so state 6 with four colours draws colour 4.
                    if (s == 0) s = ext[t];
                    return pal[Math.Max(1, Math.Min(pal.Length, s)) - 1];
                };
                var files = Draw(Path.Combine(stage, "Metadata"), plate.Key, sm, color, new SurfaceRaster.View("t", 0, -35));
                // An empty list means the project held none of this plate's pictures.
                if (files.Count == 0) continue;
                drawn.AddRange(files);
                count++;
                log($"plate {plate.Key}: {files.Count} thumbnails redrawn");
            }
            if (drawn.Count > 0)
                using (var z = ZipFile.Open(path, ZipArchiveMode.Update))
                    foreach (var f in drawn)
                    {
                        var name = "Metadata/" + Path.GetFileName(f);
                        // The old entry is deleted first so the archive does not end up with two
                        // entries of the same name.
                        z.GetEntry(name)?.Delete();
                        z.CreateEntryFromFile(f, name);
                    }
            return count;
        }
        finally { StringPipeline.Cleanup(stage); }
    }

    /// <summary>Draws the plate's pictures that the folder already holds, each at its own size.</summary>
    /// <returns>the files drawn</returns>
    internal static List<string> Draw(string metadata, int plate, SurfaceMesh sm, Func<int, double, double, int> color,
        SurfaceRaster.View view)
    {
        var drawn = new List<string>();
        // The three plate views use the caller's view, while the top picture always uses its own
        // fixed View("t", 0, 0).
        foreach (var (file, v, unlit) in new[]
            {
                ($"plate_{plate}.png", view, false),
                ($"plate_{plate}_small.png", view, false),
                ($"plate_no_light_{plate}.png", view, true),
                ($"top_{plate}.png", new SurfaceRaster.View("t", 0, 0), false),
            })
        {
            var path = Path.Combine(metadata, file);
            // Only pictures the project already has are redrawn, and none are created.
            if (!File.Exists(path)) continue;
            int w, h;
            // the Bitmap holds its file open, so it is closed before the file is drawn over
            using (var cur = new Bitmap(path)) { w = cur.Width; h = cur.Height; }
            using (var bmp = SurfaceRaster.Draw(sm, v, w, h, color, null, 3, null, null, true, unlit))
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            drawn.Add(path);
        }
        return drawn;
    }

    /// <summary>(object id, instance id) → plate id, from the plates model_settings lists.</summary>
    static Dictionary<(string, int), int> PlateOf(string modelSettings)
    {
        var map = new Dictionary<(string, int), int>();
        // Without the settings file the map is empty, so Redraw puts every instance on plate 1.
        if (!File.Exists(modelSettings)) return map;
        foreach (var pl in XDocument.Load(modelSettings).Descendants("plate"))
        {
            string? Meta(XElement el, string key) => el.Elements("metadata").FirstOrDefault(m => (string?)m.Attribute("key") == key)?.Attribute("value")?.Value;
            // Plates without a numeric plater_id are skipped, and an instance with no instance_id
            // counts as instance 0.
            if (!int.TryParse(Meta(pl, "plater_id"), out var id)) continue;
            foreach (var mi in pl.Elements("model_instance"))
                if (Meta(mi, "object_id") is { } oid && int.TryParse(Meta(mi, "instance_id") ?? "0", out var ii)) map.TryAdd((oid, ii), id);
        }
        return map;
    }
}
