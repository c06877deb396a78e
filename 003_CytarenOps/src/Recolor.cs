/*
 * Rebuilds a placed 3MF as a new project colored by a caller-supplied palette, with one color per
 * material slot. Run reads the source, turns each build item into a pack object, and adds one part
 * per leaf mesh, with the slot taken from the mesh's material index. Preview pieces mirror those
 * parts at their placement. Their combined bounds are used to center the layout on the given bed
 * center, shifting objects and pieces by the same amount. The method then optionally renders two
 * PNG previews, writes through Pack.WriteObjects, and moves the result to the requested path.
 * CountMaterials counts the distinct material indices, so callers can size a palette.
 */
using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops {
    public sealed class RecolorResult {
        public string OutputPath;
        /// <summary>
        /// Slots is the palette length, and LayoutMm is the footprint before recentering, in X, Y
        /// and Z.
        /// </summary>
        public int Objects, Parts, Triangles, Slots;
        public double[] LayoutMm = new double[3];
        public List<string> Previews = [];
        public List<string> Warnings = [];
    }

    /// <summary>Repacks a placed 3MF with a new palette: one color per material index.</summary>
    public static class Recolor {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public static RecolorResult Run(string sourcePath, string outputPath,
            IList<string> palette, string donorPath,
            double centerX, double centerY, double towerX, double towerY, bool preview,
            Action<string> log = null, CancellationToken ct = default) {
            log ??= Log.Write;
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("source not found: " + sourcePath);
            if (palette == null || palette.Count == 0)
                throw new ArgumentException("a palette is required: one color per material index in the source");
            var result = new RecolorResult { Slots = palette.Count };
            // colors is indexed by slot minus one.
            var colors = palette.Select(FilamentLibrary.Normalize).ToList();

            // Each build item becomes an object; slot and color come from the source.
            var doc = MeshInterchange.Read3mf(sourcePath);
            var objs = new List<Pack.PackObj>();
            var meshPieces = new List<PieceRender.Piece>();
            // perName counts how many times each object id has been placed, so repeated copies get
            // numbered names.
            var perName = new Dictionary<int, int>();
            foreach (var pl in doc.Items) {
                ct.ThrowIfCancellationRequested();
                int objId = pl.Item1; var t = pl.Item2;
                var src = doc.ById(objId);
                if (src == null) { result.Warnings.Add("build item references missing object " + objId); continue; }
                // For example, an object named "Gear-v2" placed twice yields "Gear" and "Gear 2",
                // because only the text before the first hyphen is kept.
                int n = perName.TryGetValue(objId, out int k) ? k + 1 : 1; perName[objId] = n;
                // Only the translation elements 9-11 of the item transform are copied. The preview
                // pieces below also use them as a pure translation.
                var o = new Pack.PackObj(src.Name != null && src.Name.Length > 0
                    ? src.Name.Split('-')[0].Trim() + (n > 1 ? " " + n : "") : "object " + objId) {
                    T = [t[9], t[10], t[11]]      // keep the composed placement
                };
                // The slot is the mesh's material index; a mesh is the object
                // itself or one level of components.
                var leaves = new List<Tuple<Mesh, int, string>>();
                if (src.M != null) leaves.Add(Tuple.Create(src.M, src.PIndex, src.Name));
                else foreach (var c in src.Comps) {
                    var g = doc.ById(c.Item1); if (g?.M == null) continue;
                    leaves.Add(Tuple.Create(MeshInterchange.Transformed(g.M, c.Item2), g.PIndex, g.Name));
                }
                foreach (var lf in leaves) {
                    // The slot is the material index plus one, clamped to the palette. With 3
                    // colors, index 5 maps to slot 3 and index -1 to slot 1.
                    int ext = Math.Max(1, Math.Min(colors.Count, lf.Item2 + 1));
                    string pname = lf.Item3 ?? "part";
                    // Part names are cut to 40 characters.
                    o.Parts.Add(new Part { Name = pname.Length > 40 ? pname[..40] : pname,
                        Extruder = ext, Color = colors[ext - 1], Mesh = lf.Item1 });
                    // Preview pieces, moved to the object's placement (recentering follows).
                    meshPieces.Add(new PieceRender.Piece {
                        M = MeshInterchange.Transformed(lf.Item1, [1, 0, 0, 0, 1, 0, 0, 0, 1, o.T[0], o.T[1], o.T[2]]),
                        C = PieceRender.Hex(colors[ext - 1])
                    });
                    result.Triangles += lf.Item1.NT; result.Parts++;
                }
                objs.Add(o);
            }
            // Thrown when every build item was skipped, for instance because each one referenced a
            // missing object.
            if (objs.Count == 0) throw new InvalidDataException("no placed objects found in " + Path.GetFileName(sourcePath));
            result.Objects = objs.Count;

            // Recenter the layout on the given bed center.
            double mnx = double.MaxValue, mxx = double.MinValue, mny = double.MaxValue,
                   mxy = double.MinValue, mnz = double.MaxValue, mxz = double.MinValue;
            // The bounds come from the preview pieces, which already include each object's
            // translation.
            foreach (var p in meshPieces) {
                p.M.Bounds(out var lo, out var hi);
                mnx = Math.Min(mnx, lo[0]); mny = Math.Min(mny, lo[1]); mnz = Math.Min(mnz, lo[2]);
                mxx = Math.Max(mxx, hi[0]); mxy = Math.Max(mxy, hi[1]); mxz = Math.Max(mxz, hi[2]);
            }
            result.LayoutMm = [mxx - mnx, mxy - mny, mxz - mnz];
            // The shift centers the bounding box on the given bed center in X and Y, and leaves Z
            // alone. If X spans 10..110 and centerX is 128, dx is 68.
            double dx = centerX - (mnx + mxx) / 2, dy = centerY - (mny + mxy) / 2;
            log(string.Format(IC, "  layout {0:F1} x {1:F1} x {2:F1} mm, " +
                "z {3:F2}..{4:F2}; recentered by ({5:F1}, {6:F1})",
                result.LayoutMm[0], result.LayoutMm[1], result.LayoutMm[2], mnz, mxz, dx, dy));
            // Objects and preview pieces get the same shift, so the previews match the written
            // placement.
            foreach (var o in objs) { o.T[0] += dx; o.T[1] += dy; }
            foreach (var p in meshPieces) p.M = MeshInterchange.Transformed(p.M, [1, 0, 0, 0, 1, 0, 0, 0, 1, dx, dy, 0]);

            foreach (var o in objs) log("  object \"" + o.Name + "\" at (" + o.T[0].ToString("F0", IC) + "," + o.T[1].ToString("F0", IC) + "): " +
                string.Join(", ", o.Parts.Select(p => "slot " + p.Extruder + " (" + p.Mesh.NT + " tris)")));

            string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            Directory.CreateDirectory(dir);
            if (preview) {
                var bg = System.Drawing.Color.FromArgb(255, 24, 26, 30);
                // Spaces in the output name become underscores in the preview file names.
                string stem = Path.GetFileNameWithoutExtension(outputPath).Replace(' ', '_');
                string top = Path.Combine(dir, stem + "_top.png"), iso = Path.Combine(dir, stem + "_iso.png");
                PieceRender.Shaded(meshPieces, top, 1000, 1000, 0, 86, bg);
                PieceRender.Shaded(meshPieces, iso, 1100, 850, 0, 44, bg);
                result.Previews.Add(top); result.Previews.Add(iso);
                log("previews -> " + Path.GetFileName(top) + ", " + Path.GetFileName(iso));
            }

            var cfg = new Cfg { TowerX = towerX, TowerY = towerY, Designer = "", SlotColors = colors,
                Description = "Recolored with Cytaren 3D Studio from " + Path.GetFileName(sourcePath) };
            // WriteObjects picks its own file name inside dir, so the path it returns may differ
            // from the requested one.
            string made = Pack.WriteObjects(objs, cfg, dir, Path.GetFileNameWithoutExtension(outputPath),
                donorPath, meshPieces, log);
            string want = Path.GetFullPath(outputPath);
            // The paths are compared case-insensitively; if they differ, the written file replaces
            // anything already at the requested path.
            if (!string.Equals(Path.GetFullPath(made), want, StringComparison.OrdinalIgnoreCase)) {
                if (File.Exists(want)) File.Delete(want);
                File.Move(made, want); made = want;
            }
            result.OutputPath = made; return result;
        }

        /// <summary>Number of material indices used in the source, at least one.</summary>
        public static int CountMaterials(string sourcePath) {
            var doc = MeshInterchange.Read3mf(sourcePath);
            var seen = new HashSet<int>();
            foreach (var o in doc.Objects) {
                if (o.M != null) seen.Add(o.PIndex);
                foreach (var c in o.Comps) { var g = doc.ById(c.Item1); if (g != null) seen.Add(g.PIndex); }
            }
            return Math.Max(1, seen.Count);
        }
    }
}
