/*
 * Converts a 3MF project into a new 3MF package that keeps geometry, part names and types, and
 * per-triangle color, and leaves out printer and process settings. Run extracts the input and
 * reads its filament colors. It loads every object that has a build transform and, in one pass per
 * object, fills three builders: the model XML, the PrusaSlicer volume config, and the build items.
 * All parts of an object are baked into one mesh, with vertex indices shifted by a running offset.
 * The Prusa target writes paint as slic3rpe:mmu_segmentation plus volume ranges, while the plain
 * target gives each triangle a base-material index. The extracted folder is removed in a finally
 * block.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops {
    /// <summary>What Portable writes: a PrusaSlicer project or a plain 3MF.</summary>
    public enum PortableTarget { Prusa, Plain }

    /// <summary>
    /// Result of Run: where the package went, counts added up while writing, and warnings, which
    /// may repeat because each left-out part adds one.
    /// </summary>
    public sealed class PortableRun {
        public string OutputPath;
        public int Objects, Volumes, Triangles, Painted;
        public List<string> Warnings = [];
    }

    public static class Portable {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>For any .3mf: write a new one with geometry, part
        /// names/types and per-triangle color but no printer or process
        /// settings. The target is PrusaSlicer (slic3rpe) or a plain 3MF
        /// with base materials. The extracted project is cleaned up at the
        /// end.</summary>
        public static PortableRun Run(string input, string output, PortableTarget target,
            Action<string> log = null, CancellationToken ct = default) {
            // A no-op default lets every later log call skip a null check.
            log ??= _ => { };
            input = Path.GetFullPath(input);
            if (!File.Exists(input)) throw new FileNotFoundException("not found: " + input);
            // With no output given, the name is derived next to the input, e.g. "box.3mf" becomes
            // "box (PrusaSlicer).3mf" or "box (plain).3mf".
            var r = new PortableRun {
                OutputPath = string.IsNullOrWhiteSpace(output)
                    ? Path.Combine(Path.GetDirectoryName(input),
                        Path.GetFileNameWithoutExtension(input)
                        + (target == PortableTarget.Prusa ? " (PrusaSlicer).3mf" : " (plain).3mf"))
                    : Path.GetFullPath(output)
            };
            // Extraction happens before the try, so the finally only cleans up a folder that was
            // actually created.
            string root = StringPipeline.Extract(input);
            try {
                var pi = Workspace.ReadPrinter(Path.Combine(root, "Metadata", "project_settings.config"));
                // Falls back to one gray color so the list is never empty; the clamping of color
                // indices below relies on at least one entry.
                var extColors = pi.FilamentColors.Length > 0 ? pi.FilamentColors.ToList() : ["#808080"];
                // Objects without an item matrix are dropped, since they would have no build item
                // to place them.
                var objs = Project.Load(root).Where(o => o.ItemM != null).ToList();
                // P becomes 3D/3dmodel.model, C becomes Metadata/Slic3r_PE_model.config (written
                // only for Prusa), and items holds the build entries, which are appended after all
                // resources.
                var P = new StringBuilder();
                var C = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n");
                var items = new StringBuilder();
                // PrusaSlicer reads per-facet color from the slic3rpe namespace
                // and its 'slic3rpe:Version3mf' metadata; the plain target
                // colors triangles through <basematerials>.
                bool prusa = target == PortableTarget.Prusa;
                P.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<model unit=\"millimeter\" xml:lang=\"en-US\" " +
                    "xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"")
                 .Append(prusa ? " xmlns:slic3rpe=\"http://schemas.slic3r.org/3mf/2017/06\"" : "")
                 .Append(">\n");
                if (prusa) P.Append(
                    " <metadata name=\"slic3rpe:Version3mf\">1</metadata>\n");
                P.Append(" <metadata name=\"Application\">Cytaren 3D Studio</metadata>\n <resources>\n");
                // One base per filament, in filament order, so a triangle's p1 value is a
                // zero-based filament index into material group 1.
                if (!prusa) P.Append("  <basematerials id=\"1\">\n" + string.Join("", extColors.Select((col, j) =>
                    "   <base name=\"Filament " + (j + 1) + "\" displaycolor=\"" + Hex(col) + "\"/>\n")) + "  </basematerials>\n");
                // Object ids start at 2 because id 1 is taken by the basematerials group in the
                // plain target.
                int oid = 2;
                foreach (var o in objs) {
                    ct.ThrowIfCancellationRequested();
                    // A missing, non-numeric or sub-1 extruder value falls back to extruder 1.
                    int oext = Ext(o.Extruder, 1);
                    // vp and tr collect the vertices and triangles of every part of this object;
                    // pv is the vertex offset and nt the triangle count so far.
                    var vp = new StringBuilder(); var tr = new StringBuilder();
                    int pv = 0, nt = 0;
                    var vols = new StringBuilder(
                        " <object id=\"" + oid + "\" instances_count=\"1\">\n" +
                        "  <metadata type=\"object\" key=\"name\" value=\"" + X(o.Name ?? "object " + o.Id) + "\"/>\n" +
                        "  <metadata type=\"object\" key=\"extruder\" value=\"" + oext + "\"/>\n");
                    foreach (var comp in o.Comps) {
                        // A component with no part entry leaves pt null and is treated as a normal
                        // part with the object's extruder.
                        o.Parts.TryGetValue(comp.ObjectId, out var pt);
                        string sub = pt != null && !string.IsNullOrEmpty(pt.Subtype)
                            ? pt.Subtype : "normal_part";
                        // In the plain target, non-normal parts are skipped before their geometry
                        // is added, so they leave no vertices or triangles behind.
                        if (!prusa && sub != "normal_part") { r.Warnings.Add((o.Name ?? o.Id) + ": a " + sub.Replace('_', ' ') + " left out (a plain 3MF has only parts)"); continue; }
                        // A part's own extruder overrides the object's; otherwise it inherits
                        // oext.
                        int vext = Ext(pt?.Get("extruder"), oext);
                        // The component matrix is baked into the vertices, which is why every
                        // volume is written with an identity matrix.
                        Mesh m = Project.GetMesh(root, comp).Transformed(comp.M);
                        int triStart = nt;
                        for (int i = 0; i < m.NV; i++) vp.Append("     <vertex x=\"" + Project.F(m.V[3 * i]) + "\" y=\"" + Project.F(m.V[3 * i + 1]) + "\" z=\"" + Project.F(m.V[3 * i + 2]) + "\"/>\n");
                        // Paint is used only when there is exactly one paint string per triangle;
                        // otherwise the whole part is treated as unpainted.
                        bool perT = m.P.Count == m.NT;
                        for (int i = 0; i < m.NT; i++) {
                            // Indices are shifted by pv. If the first part has 100 vertices, the
                            // second part's local vertex 0 is written as 100.
                            tr.Append("     <triangle v1=\"" + (pv + m.T[3 * i]) + "\" v2=\"" + (pv + m.T[3 * i + 1]) + "\" v3=\"" + (pv + m.T[3 * i + 2]) + '"');
                            string pp = perT ? m.P[i] : null;
                            if (prusa) {
                                // Only normal parts carry segmentation data, and only those
                                // triangles count as painted.
                                if (!string.IsNullOrEmpty(pp) && sub == "normal_part") { tr.Append(" slic3rpe:mmu_segmentation=\"" + pp + '"'); r.Painted++; }
                            } else {
                                // Color comes from the dominant paint state when one exists,
                                // otherwise from the volume's extruder. It is then made zero-based
                                // and clamped. With 4 colors and vext 6, colIdx is 5 and is
                                // clamped to 3. Both sources are at least 1, so the index is never
                                // negative.
                                int dom = string.IsNullOrEmpty(pp) ? 0 : Paint.Dominant(pp);
                                int colIdx = (dom > 0 ? dom : vext) - 1;
                                if (colIdx >= extColors.Count) colIdx = extColors.Count - 1;
                                tr.Append(" pid=\"1\" p1=\"" + colIdx + '"');
                                if (dom > 0) r.Painted++;
                            }
                            tr.Append("/>\n");
                        }
                        pv += m.NV; nt += m.NT;
                        // firstid and lastid are inclusive ranges in the object's combined
                        // triangle list. A 50-triangle part after 120 earlier triangles gets
                        // 120..169.
                        if (prusa) vols.Append("  <volume firstid=\"" + triStart + "\" lastid=\"" + (nt - 1) + "\">\n" +
                            "   <metadata type=\"volume\" key=\"name\" value=\"" +
                            X(pt?.Get("name") ?? "part") + "\"/>\n" +
                            "   <metadata type=\"volume\" key=\"volume_type\" value=\"" + VolumeType(sub) + "\"/>\n" +
                            (sub == "modifier_part" ? "   <metadata type=\"volume\" key=\"modifier\" value=\"1\"/>\n" : "") +
                            "   <metadata type=\"volume\" key=\"extruder\" value=\"" + vext + "\"/>\n" +
                            "   <metadata type=\"volume\" key=\"matrix\" value=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\"/>\n" +
                            "   <mesh edges_fixed=\"0\" degenerate_facets=\"0\" facets_removed=\"0\" facets_reversed=\"0\" backwards_edges=\"0\"/>\n" +
                            "  </volume>\n");
                        r.Volumes++;
                    }
                    vols.Append(" </object>\n");
                    // An object with no triangles skips the config, model and build item. oid is
                    // not advanced, so the written ids stay contiguous.
                    if (nt == 0) continue;               // empty object - nothing to write
                    C.Append(vols);
                    // In the plain target, the object's default material is its own extruder minus
                    // one, clamped to the last colour.
                    P.Append("  <object id=\"" + oid + "\" type=\"model\"" + (prusa ? "" : " pid=\"1\" pindex=\"" + (Math.Min(oext, extColors.Count) - 1) + "\"") +
                        ">\n   <mesh>\n    <vertices>\n" + vp + "    </vertices>\n    <triangles>\n" + tr +
                        "    </triangles>\n   </mesh>\n  </object>\n");
                    // The item transform is printed with round-trip "R" formatting in the
                    // invariant culture, so no precision or decimal-comma issues creep in.
                    items.Append("  <item objectid=\"" + oid + "\" transform=\"" + string.Join(" ", o.ItemM.Select(x => x.ToString("R", IC))) + "\" printable=\"1\"/>\n");
                    r.Objects++; r.Triangles += nt; oid++;
                }
                P.Append(" </resources>\n <build>\n" + items + " </build>\n</model>\n");
                C.Append("</config>\n");
                Directory.CreateDirectory(Path.GetDirectoryName(r.OutputPath));
                // Any existing file at the output path is removed before the new zip is created.
                if (File.Exists(r.OutputPath)) File.Delete(r.OutputPath);
                using (var fs = File.Create(r.OutputPath))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Create)) {
                    // These content types register the rels, model and config extensions that the
                    // package's entries use.
                    Entry(z, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">\n" +
                        " <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>\n" +
                        " <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>\n" +
                        " <Default Extension=\"config\" ContentType=\"text/xml\"/>\n</Types>\n");
                    Entry(z, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\n" +
                        " <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel-1\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>\n</Relationships>\n");
                    Entry(z, "3D/3dmodel.model", P.ToString());
                    // The volume config is written only for PrusaSlicer; the plain package has
                    // just the model and its package parts.
                    if (prusa) Entry(z, "Metadata/Slic3r_PE_model.config", C.ToString());
                }
                log(string.Format(IC, "{0} object(s), {1} volume(s), {2:N0} triangles, {3:N0} painted; " +
                    "no printer or process settings - the slicer keeps its own", r.Objects, r.Volumes, r.Triangles, r.Painted));
                // Added after the summary line so that it is logged together with the other notes.
                if (!prusa && r.Painted > 0) r.Warnings.Add("a plain 3MF colors whole triangles: paint finer than a triangle shows as the triangle's main color");
                // Distinct logs repeated warnings only once, while r.Warnings keeps every entry.
                foreach (var w in r.Warnings.Distinct()) log("note: " + w);
                log("wrote " + r.OutputPath);
                return r;
            } finally { StringPipeline.Cleanup(root); }
        }
        /// <summary>
        /// Maps part subtype strings to PrusaSlicer volume_type values; any unknown subtype becomes
        /// ModelPart.
        /// </summary>
        static string VolumeType(string sub) => sub switch {
            "negative_part" => "NegativeVolume",
            "modifier_part" => "ParameterModifier",
            "support_blocker" => "SupportBlocker",
            "support_enforcer" => "SupportEnforcer",
            _ => "ModelPart"
        };
        static int Ext(string s, int fallback) => int.TryParse(s, NumberStyles.Integer, IC, out int v) && v >= 1 ? v : fallback;
        /// <summary>
        /// Null becomes gray, and a missing '#' is added. A 7-character #RRGGBB gets full alpha, so
        /// "ff8800" becomes "#FF8800FF"; other lengths are only uppercased.
        /// </summary>
        static string Hex(string c) { c = (c ?? "#808080").Trim(); if (!c.StartsWith("#")) c = "#" + c; return c.Length == 7 ? c.ToUpperInvariant() + "FF" : c.ToUpperInvariant(); }
        /// <summary>
        /// Escapes XML special characters for attribute values, and turns null into an empty
        /// string.
        /// </summary>
        static string X(string s) => System.Security.SecurityElement.Escape(s ?? "");
        static void Entry(ZipArchive z, string name, string text) {
            // Writes UTF-8 without a byte-order mark.
            using var s = z.CreateEntry(name, CompressionLevel.Optimal).Open();
            var b = new UTF8Encoding(false).GetBytes(text); s.Write(b, 0, b.Length);
        }
    }
}
