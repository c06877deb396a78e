/*
 * Finds and rebuilds printed strings inside a project archive. Extract unpacks the archive into a
 * cache folder and Project.Load reads its objects. Find then scans each placed component mesh for
 * one made mostly of thin, flat shells of narrow strands. Run picks one such mesh, measures its
 * strands and rebuilds each shell as a stepped level around the model's other material. It
 * requires the result to be watertight, moves it back into the mesh's own frame, and has Write
 * copy the archive with that mesh and its face counts replaced. Both entry points delete the
 * unpacked folder in a finally block, even when they throw.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;
using Clipper2Lib;

namespace Cytaren.Ops;

/// <summary>
/// Keeps the printed strings string-like when the slicing plane changes (slice height, or first layer height).
/// Every string level is rebuilt so that its strands hold a slicing plane of each requested layer height, widened to
/// the new strand width. Material of the model inside the level's slot is kept where it is.
/// </summary>
public static class StringPipeline
{
    /// <summary>
    /// Largest z extent, in mm, at which a shell still counts as a flat sheet. Find uses it to
    /// detect string meshes, and Run uses it to leave thicker shells unchanged.
    /// </summary>
    const double MaxSheet = 0.45;

    /// <summary>
    /// Invariant culture, so numbers in logs, warnings and dump file names always use '.' as the
    /// decimal separator.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    #region discovery ---------------------------------------------------

    /// <summary>
    /// Unpacks the project, loads it and searches it; the staging folder is removed whether or not
    /// the search throws.
    /// </summary>
    public static List<StringCandidate> Find(string projectPath, Action<string>? log = null)
    {
        var stage = Extract(projectPath);
        try { return Find(stage, Project.Load(stage), log); }
        finally { Cleanup(stage); }
    }

    /// <summary>
    /// Candidates are keyed by model path plus object id. A mesh that passes is examined once, and
    /// later objects using it are only added to UsedBy. A rejected mesh is not stored, so it is
    /// examined again under each object's transform.
    /// </summary>
    internal static List<StringCandidate> Find(string stage, List<SrcObject> objs, Action<string>? log)
    {
        var cands = new Dictionary<string, StringCandidate>();
        foreach (var obj in objs.Where(o => o.ItemM != null))      // a mesh used by several objects is listed once
            foreach (var c in obj.Comps)
            {
                var key = c.Path + ":" + c.ObjectId;
                if (cands.TryGetValue(key, out var s)) { s.UsedBy.Add(obj.Id); continue; }
                var m = Project.GetMesh(stage, c);
                // Skips meshes with no triangles and meshes over 400000 triangles.
                if (m.NT == 0 || m.NT > 400000) continue;
                // Works in world coordinates: the component matrix combined with the object's item
                // matrix.
                var w = m.Transformed(MeshInterchange.Mul(c.M, obj.ItemM!));
                var shells = w.Shells();
                var heights = shells.Select(ZExtent).ToList();
                var flat = heights.Count(t => t <= MaxSheet);
                // At least 90% of the shells must be flat. With 10 shells, 9 flat passes and 8
                // fails. The flat == 0 test also rejects a mesh with no shells, where 0 < 0.9 * 0
                // would not.
                if (flat == 0 || flat < 0.9 * shells.Count) continue;
                var sheet = shells.First(x => ZExtent(x) <= MaxSheet);
                ZRange(sheet, out var lo, out var hi);
                var mid = Section.At(sheet, (lo + hi) / 2);
                var per = Clip.Perimeter(mid);
                // For a strip of width w and length L, 2·area/perimeter is close to w. A 0.4 × 50
                // strip gives 2·20/100.8 ≈ 0.397. The test therefore rejects sections whose mean
                // width is over 1.2 mm. A perimeter of zero or less means the cut missed the
                // sheet.
                if (per <= 0 || 2 * Clip.Area(mid) / per > 1.2) continue;      // the sheets must be made of thin strands
                ZRange(w, out var zlo, out var zhi);
                // The part name comes from the object's part entry when one exists; otherwise the
                // mesh id is used.
                obj.Parts.TryGetValue(c.ObjectId, out var part);
                s = new StringCandidate
                {
                    ModelFile = c.Path, MeshId = c.ObjectId, PartName = part != null ? part.Get("name") : c.ObjectId,
                    Sheets = flat, Triangles = m.NT, ZLo = zlo, ZHi = zhi,
                    Thickness = Median(heights.Where(t => t <= MaxSheet)),
                };
                s.UsedBy.Add(obj.Id);
                cands[key] = s;
                log?.Invoke(string.Format(IC, "strings: '{0}' ({1}) - {2} sheets {3:F3} mm thick, z {4:F2}-{5:F2}", s.PartName, s.Key, s.Sheets, s.Thickness, zlo, zhi));
            }
        return cands.Values.ToList();
    }
    #endregion

    #region rebuilding --------------------------------------------------

    /// <summary>
    /// Throws ArgumentException with all validation messages joined before anything is unpacked.
    /// </summary>
    public static StringResult Run(StringJob job, Action<string>? log = null, Action<double, string>? progress = null,
        System.Threading.CancellationToken ct = default)
    {
        log ??= _ => { };
        var v = job.Validate();
        if (v.Count > 0) throw new ArgumentException(string.Join("; ", v));
        var res = new StringResult();
        // Duplicates are dropped and heights sorted ascending, so heights[0] is the smallest layer
        // height.
        var heights = job.LayerHeights.Distinct().OrderBy(h => h).ToList();
        var stage = Extract(job.SourcePath);
        try
        {
            progress?.Invoke(0.05, "reading the project");
            var objs = Project.Load(stage);
            // The first layer comes from the job, else from the project settings, else 0.2 mm.
            res.FirstLayer = job.FirstLayer ?? ProjectFirstLayer(stage) ?? 0.2;
            var design = ProjectNumber(stage, "outer_wall_line_width") ?? 0.42;    // w at the height the design was printed

            var cands = Find(stage, objs, log);
            // With no mesh named, the candidate with the most sheets wins. Otherwise the name is
            // matched to Key case-insensitively, ignoring surrounding spaces and leading slashes.
            var sc = string.IsNullOrWhiteSpace(job.StringMesh) ? cands.OrderByDescending(c => c.Sheets).FirstOrDefault()
                   : cands.FirstOrDefault(c => string.Equals(c.Key, job.StringMesh.Trim().TrimStart('/'), StringComparison.OrdinalIgnoreCase));
            if (sc == null) throw new InvalidOperationException(!string.IsNullOrWhiteSpace(job.StringMesh)
                ? $"'{job.StringMesh}' is not a string mesh in this project"
                : "no string part found: no mesh in this project is a stack of flat sheets under " + MaxSheet.ToString(IC) + " mm thick");
            if (cands.Count > 1) res.Warnings.Add("several string meshes found; rebuilt '" + sc.PartName + "' (" + sc.Key + ")");
            res.Strings = sc;

            // The first object that uses the mesh is its owner; all measuring and the inverse
            // transform at the end use the owner's placement.
            var owner = objs.First(o => o.Id == sc.UsedBy[0]);
            var comp = owner.Comps.First(c => c.Path == sc.ModelFile && c.ObjectId == sc.MeshId);
            var tOwn = MeshInterchange.Mul(comp.M, owner.ItemM!);
            foreach (var id in sc.UsedBy.Skip(1))      // other objects sharing the mesh should place it as the owner does
            {
                var other = objs.First(x => x.Id == id);
                var t = MeshInterchange.Mul(other.Comps.First(c => c.Path == sc.ModelFile && c.ObjectId == sc.MeshId).M, other.ItemM!);
                var same = true;
                // Compares the 3×3 linear part within 1e-9 and the z translation within 1e-6. The
                // x and y translations (indices 9 and 10) are not compared, so a copy moved only
                // in the plane raises no warning.
                for (var i = 0; i < 9; i++) same &= Math.Abs(t[i] - tOwn[i]) < 1e-9;
                same &= Math.Abs(t[11] - tOwn[11]) < 1e-6;
                if (!same) res.Warnings.Add($"object {id} places the shared string mesh at another height or tilt; its strings are fitted to object {owner.Id}");
            }

            progress?.Invoke(0.15, "measuring the model around the strings");
            var sheet = Project.GetMesh(stage, comp).Transformed(tOwn);
            // The string mesh's box limits which other objects are treated as surrounding
            // material.
            Bounds(sheet, out var sx0, out var sx1, out var sy0, out var sy1, out var sz0, out var sz1);
            var pieces = new List<Mesh>();
            foreach (var c in owner.Comps)               // everything else in this object is material around the sheets
                if (c.Path != sc.ModelFile || c.ObjectId != sc.MeshId)
                    pieces.Add(Project.GetMesh(stage, c).Transformed(MeshInterchange.Mul(c.M, owner.ItemM!)));
            // Only objects that are placed, are not the owner and do not share the string mesh are
            // considered.
            foreach (var o in objs.Where(o => o.ItemM != null && o.Id != owner.Id && !sc.UsedBy.Contains(o.Id)))
                foreach (var c in o.Comps)               // other objects count as material where they overlap the sheets' box
                {
                    var m = Project.GetMesh(stage, c).Transformed(MeshInterchange.Mul(c.M, o.ItemM!));
                    Bounds(m, out var px0, out var px1, out var py0, out var py1, out var pz0, out var pz1);
                    // Strict comparisons, so a box that only touches the sheets' box on a face is
                    // not added.
                    if (px0 < sx1 && px1 > sx0 && py0 < sy1 && py1 > sy0 && pz0 < sz1 && pz1 > sz0) pieces.Add(m);
                }
            var solid = Mesh.Merge(pieces);
            // Shells are sorted by their lowest z. Levels are therefore rebuilt bottom-up, and
            // Take(8) below measures the lowest eight.
            var shells = sheet.Shells().OrderBy(s => { ZRange(s, out var a, out _); return a; }).ToList();
            res.OldTriangles = sheet.NT;
            // Only the magnitude of the volume is kept.
            res.OldVolume = Math.Abs(sheet.Volume());

            // the designer's strand height, and the strand width measured from the sheets outside the model
            res.DesignHeight = StringBands.DesignHeight(sc.Thickness);
            // Each region is treated as a w × L rectangle. With half-perimeter P = w + L and area
            // A = wL, w is the smaller root (P − √(P² − 4A))/2. A 0.4 × 10 region gives P = 10.4,
            // A = 4, √92.16 = 9.6, so w = 0.4.
            var widths = new List<double>();
            foreach (var s in shells.Take(8))
            {
                ZRange(s, out var a, out var b);
                // Cuts each shell at mid-height and removes the model's material, grown by 1 mm,
                // so that only free strands are measured.
                foreach (var r in Clip.Regions(Clip.Difference(Section.At(s, (a + b) / 2), Clip.Offset(SolidFootprint(solid, a, b), 1))))
                {
                    var p = Clip.Paths(r); var per = Clip.Perimeter(p) / 2; var ar = Clip.Area(p);
                    var g = per * per - 4 * ar;
                    // Regions of 0.2 mm² or less are skipped. So are shapes with g ≤ 0, which no
                    // rectangle of that perimeter and area fits; a square gives exactly 0.
                    if (ar > 0.2 && g > 0) widths.Add((per - Math.Sqrt(g)) / 2);
                }
            }
            // Falls back to 0.4 mm when no region qualified; otherwise the median is rounded to 3
            // decimals.
            res.DesignWidth = widths.Count > 0 ? Math.Round(Median(widths), 3) : 0.4;
            var forced = false;
            // A width given in the job is used as is and never sets forced. Otherwise the width is
            // derived for the smallest layer height.
            res.StrandWidth = job.StrandWidth ?? StringBands.StrandWidth(res.DesignWidth, res.DesignHeight, heights[0], design, out forced);
            if (forced) res.Warnings.Add(string.Format(IC, "at {0:0.00} mm a strand would need to be wider than 0.65 mm to keep the designer's plastic; it is {1:0.00} mm, so the strings come out thinner", heights[0], res.StrandWidth));
            log(string.Format(IC, "designer strands {0:0.000} mm wide x {1:0.00} mm; new strands {2:0.000} mm wide; first layer {3:0.00} mm; layer heights {4}",
                res.DesignWidth, res.DesignHeight, res.StrandWidth, res.FirstLayer, string.Join(", ", heights.Select(h => h.ToString("0.00", IC)))));

            var levels = new List<Mesh>();
            for (var k = 0; k < shells.Count; k++)
            {
                // Cancellation is checked once per level, so a level in progress always finishes.
                ct.ThrowIfCancellationRequested();
                // Level progress spans 0.2 to 0.8 of the bar.
                progress?.Invoke(0.2 + 0.6 * k / shells.Count, $"rebuilding string level {k + 1} of {shells.Count}");
                var shell = shells[k];
                ZRange(shell, out var zlo, out var zhi);
                // Thick shells, which Find allows for up to 10% of the mesh, are copied through
                // unchanged.
                if (zhi - zlo > MaxSheet) { res.Warnings.Add(string.Format(IC, "a piece at z {0:F2}-{1:F2} is not a thin sheet; kept unchanged", zlo, zhi)); levels.Add(shell); continue; }

                var band = StringBands.Choose(zlo, zhi, heights, res.FirstLayer)
                    ?? throw new InvalidOperationException(string.Format(IC,
                        "the string level at z {0:F3}-{1:F3} is {2:F3} mm thick; one of the layer heights has no slicing plane inside it, so its strands cannot be kept attached. Pick layer heights no thicker than the sheets.",
                        zlo, zhi, zhi - zlo));
                var s0 = Section.At(shell, (zlo + zhi) / 2);
                // Planes of every requested height are pooled, so the slot footprint covers each
                // plane any of them cuts.
                var planes = heights.SelectMany(h => StringBands.Planes(res.FirstLayer, h, zlo, zhi)).Distinct().ToList();
                // Material in the slot is widened by job.Embed before it is split off from the
                // strands.
                var outside = Clip.Offset(SlotFootprint(solid, zlo, zhi, planes), job.Embed);
                var walls = Clip.Intersect(s0, outside);        // other material in the slot stays where it is
                var fill = Clip.Difference(s0, outside);        // the free strands
                // Strands grow by half the width difference on each side and are clipped back so
                // they do not enter the walls. Design 0.40 and new 0.46 gives 0.03 per side.
                // Math.Max stops a narrower target from shrinking them.
                var strand = Clip.Difference(Clip.Offset(fill, Math.Max(0, (res.StrandWidth - res.DesignWidth) / 2)), outside);

                // The walls fill the whole slot height, while the strands occupy only the chosen
                // band.
                var layers = new List<StepCell> { new(walls, zlo, zhi), new(strand, band.Lo, band.Hi) };
                var dump = Environment.GetEnvironmentVariable("CYTAREN_STRINGS_DUMP");
                if (!string.IsNullOrEmpty(dump))         // the layer cross-sections, one JSON file per string level
                {
                    Directory.CreateDirectory(dump);
                    File.WriteAllText(Path.Combine(dump, string.Format(IC, "level_{0:F3}.json", zlo)),
                        JsonSerializer.Serialize(layers.Select(cc => new { cc.Z0, cc.Z1,
                            shape = cc.Shape.Select(pp => pp.Select(q => new[] { q.x, q.y })) })));
                }
                Mesh? m = null; var open = 0;     // a snap the level cannot survive leaves the mesh open
                // Tries snaps of 10, 20 and then 40 and stops at the first closed mesh. If none
                // closes, the 40 mesh is kept and the merged check below decides.
                foreach (var snap in new[] { 10, 20, 40 })
                {
                    m = Stepped.Build(layers, snap);
                    open = m.OpenEdges();
                    if (open == 0) break;
                    if (Environment.GetEnvironmentVariable("CYTAREN_STRINGS_DEBUG") == "1")
                    {
                        log(string.Format(IC, "  level z {0:F3}: {1} open edges at {2} micron snap", zlo, open, snap));
                        DumpOpen(m, log);
                    }
                }
                levels.Add(m!);
                var hole = new StringLevel { SlotLo = zlo, SlotHi = zhi, BandLo = band.Lo, BandHi = band.Hi,
                    Margin = band.Margin, Planes = band.Planes, StrandArea = Clip.Area(strand), FillerArea = Clip.Area(walls) };
                // Counts only fill regions of at least 0.5 mm². LongestSpan is area divided by
                // width, e.g. 8 mm² at 0.4 mm gives 20 mm. The 0.05 floor keeps the divisor above
                // zero.
                foreach (var r in Clip.Regions(fill))
                {
                    var mn = Math.Abs(Poly.Area(r.Outer));
                    if (mn < 0.5) continue;
                    hole.Strands++;
                    hole.LongestSpan = Math.Max(hole.LongestSpan, mn / Math.Max(0.05, res.DesignWidth));
                }
                res.Levels.Add(hole);
            }

            progress?.Invoke(0.82, "checking the new strings");
            // The merged levels must have no open edges. Otherwise this throws before anything is
            // written.
            var whole = Mesh.Merge(levels);
            var open2 = whole.OpenEdges();
            if (open2 > 0) throw new InvalidOperationException("the rebuilt strings are not watertight (" + open2 + " open edges)");
            res.NewTriangles = whole.NT;
            res.NewVolume = Math.Abs(whole.Volume());
            // Warns for each level whose planes lie under 0.03 mm from its band edge.
            foreach (var hole in res.Levels.Where(l => l.Margin < 0.03))
                res.Warnings.Add(string.Format(IC, "level z {0:F2}: only {1:F3} mm between its planes and the band edge", hole.SlotLo, hole.Margin));

            // Moves the result into the mesh's own frame. With the owner's component and item
            // transforms left as they are, it then lands where it was measured.
            var back = whole.Transformed(Invert(tOwn));
            progress?.Invoke(0.88, "writing " + Path.GetFileName(job.OutputPath));
            // The old triangle count lets Write adjust the object's total face count by the
            // difference.
            Write(job.SourcePath, job.OutputPath, sc, back, sheet.NT);
            res.OutputPath = Path.GetFullPath(job.OutputPath);
            res.Notes.Add(string.Format(IC, "{0} string levels rebuilt; each strand now holds exactly one slicing plane at {1} mm (first layer {2:0.00} mm)",
                res.Levels.Count, string.Join(" and ", heights.Select(h => h.ToString("0.00", IC))), res.FirstLayer));
            // Falls back to a fixed note when ForStrings returns null.
            res.Notes.Add(ProjectSettings.ForStrings(res.OutputPath, false) ?? "the project already prints walls with Arachne, which one-bead strings need");
            progress?.Invoke(1, "done");
            log("wrote " + res.OutputPath);
            return res;
        }
        finally { Cleanup(stage); }
    }

    /// <summary>The model's own material just below and just above one string level.</summary>
    static PathsD SolidFootprint(Mesh solid, double zlo, double zhi)
        => Clip.Union(Section.At(solid, zlo - 0.05), Section.At(solid, zhi + 0.05));

    /// <summary>The model's material on the planes cut inside the slot, grown by 1 mm and kept within the level's footprint.</summary>
    static PathsD SlotFootprint(Mesh solid, double zlo, double zhi, IEnumerable<double> planes)
    {
        var slot = new PathsD();                 // union of the model's real outline on each plane the printer cuts in this slot
        foreach (var z in planes) slot.AddRange(Section.At(solid, z));
        // Limits the grown slot outline to where the model also has material just below or just
        // above the level.
        return Clip.Intersect(SolidFootprint(solid, zlo, zhi), Clip.Offset(Clip.Union(slot), 1));
    }
    #endregion

    #region 3mf surgery -------------------------------------------------

    /// <summary>
    /// Builds the archive under a ".partial" name and replaces the destination only after the
    /// archive has been fully written and closed.
    /// </summary>
    static void Write(string src, string dst, StringCandidate sc, Mesh local, int oldTris)
    {
        var tmp = dst + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst))!);
        using (var zin = ZipFile.OpenRead(src))
        using (var fs = File.Create(tmp))
        using (var zout = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            var done = false;
            foreach (var e in zin.Entries)
            {
                // Every entry keeps its name, order and timestamp. Only the model file and the
                // model settings are rewritten; all other entries are copied as they are.
                var o = zout.CreateEntry(e.FullName, CompressionLevel.Optimal);
                o.LastWriteTime = e.LastWriteTime;
                using var i = e.Open(); using var s = o.Open();
                // The model file is matched case-insensitively; the settings entry needs an exact
                // name.
                if (string.Equals(e.FullName, sc.ModelFile, StringComparison.OrdinalIgnoreCase))
                {
                    var xml = new StreamReader(i, Encoding.UTF8).ReadToEnd();
                    xml = ReplaceMesh(xml, sc.MeshId, local);
                    done = true;
                    // UTF-8 without a byte order mark.
                    var bytes = new UTF8Encoding(false).GetBytes(xml);
                    s.Write(bytes, 0, bytes.Length);
                }
                else if (e.FullName == "Metadata/model_settings.config")
                {
                    var xml = new StreamReader(i, Encoding.UTF8).ReadToEnd();
                    var fixedXml = FixCounts(xml, sc.MeshId, oldTris, local.NT);
                    var bytes = new UTF8Encoding(false).GetBytes(fixedXml);
                    s.Write(bytes, 0, bytes.Length);
                }
                else i.CopyTo(s);
            }
            // Thrown inside the using block, so the destination file is never touched in this
            // case.
            if (!done) throw new InvalidOperationException("model file " + sc.ModelFile + " not found in the project");
        }
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
    }

    /// <summary>Replaces the mesh element of one object; the rest of the file is kept as it is.</summary>
    internal static string ReplaceMesh(string xml, string id, Mesh m)
    {
        // Finds the opening tag of the object whose id attribute matches exactly.
        var o = Regex.Match(xml, "<object\\s[^>]*\\bid=\"" + Regex.Escape(id) + "\"[^>]*>");
        if (!o.Success) throw new InvalidOperationException("object " + id + " not found in its model file");
        var start = xml.IndexOf("<mesh>", o.Index, StringComparison.Ordinal);
        var end = xml.IndexOf("</mesh>", start, StringComparison.Ordinal);
        var objEnd = xml.IndexOf("</object>", o.Index, StringComparison.Ordinal);
        // The mesh must close before the object's own closing tag, so a mesh belonging to a later
        // object is not taken.
        if (start < 0 || end < 0 || end > objEnd) throw new InvalidOperationException("object " + id + " has no mesh");

        // Keeps the file's existing line-ending style.
        var nl = xml.Contains("\r\n") ? "\r\n" : "\n";
        // Capacity is a guess of about 70 characters per vertex or triangle line.
        var sb = new StringBuilder(m.NT * 70 + m.NV * 70);
        sb.Append("<mesh>").Append(nl).Append("    <vertices>").Append(nl);
        // Vertices are stored as flat x, y, z triples.
        for (var i = 0; i < m.V.Count; i += 3)
            sb.Append("     <vertex x=\"").Append(Project.F(m.V[i])).Append("\" y=\"").Append(Project.F(m.V[i + 1])).Append("\" z=\"").Append(Project.F(m.V[i + 2])).Append("\"/>").Append(nl);
        sb.Append("    </vertices>").Append(nl).Append("    <triangles>").Append(nl);
        // Paint colours are written only when there is exactly one entry per triangle, and only
        // for non-empty entries.
        var painted = m.P.Count == m.NT;
        for (var k = 0; k < m.T.Count; k += 3)
        {
            sb.Append("     <triangle v1=\"").Append(m.T[k]).Append("\" v2=\"").Append(m.T[k + 1]).Append("\" v3=\"").Append(m.T[k + 2]);
            var p = painted ? m.P[k / 3] : null;
            if (!string.IsNullOrEmpty(p)) sb.Append("\" paint_color=\"").Append(p);
            sb.Append("\"/>").Append(nl);
        }
        sb.Append("    </triangles>").Append(nl).Append("   ");
        // Text before "<mesh>" and from "</mesh>" onward is kept as it is. The new block ends with
        // indentation that precedes the original closing tag.
        return xml.Substring(0, start) + sb + xml.Substring(end);
    }

    /// <summary>Updates the face counts kept in the model settings for the replaced part and its object.</summary>
    internal static string FixCounts(string xml, string meshId, int oldTris, int newTris)
    {
        // The lookahead split keeps each "<object id=" at the start of its block, so Concat
        // restores the untouched text exactly.
        var blocks = Regex.Split(xml, "(?=<object id=\")");
        for (var i = 0; i < blocks.Length; i++)
        {
            // Non-greedy, so it matches only up to this part's own closing tag.
            var m = Regex.Match(blocks[i], "<part id=\"" + Regex.Escape(meshId) + "\"[\\s\\S]*?</part>");
            if (m.Success)
            {
                // The part's mesh_stat count is set to the new triangle count.
                var part = Regex.Replace(m.Value, "(<mesh_stat face_count=\")\\d+(\")", "${1}" + newTris + "${2}");
                var priv = blocks[i].Substring(0, m.Index) + part + blocks[i].Substring(m.Index + m.Length);
                // Each object-level face_count in the block shifts by the difference. 12000 with
                // 8000 old and 9500 new triangles becomes 13500.
                priv = Regex.Replace(priv, "(<metadata face_count=\")(\\d+)(\"/>)",
                    mm => mm.Groups[1].Value + (long.Parse(mm.Groups[2].Value, IC) - oldTris + newTris) + mm.Groups[3].Value);
                blocks[i] = priv;
            }
        }
        return string.Concat(blocks);
    }
    #endregion

    #region helpers -----------------------------------------------------

    static void DumpOpen(Mesh m, Action<string> log)     // logs every open edge with its coordinates
    {
        var dir = new HashSet<(int, int)>();
        // Collects directed edges. In a closed, consistently wound mesh each edge's reverse is
        // also present; edges without one are logged.
        for (var k = 0; k < m.T.Count; k += 3) for (var e = 0; e < 3; e++) dir.Add((m.T[k + e], m.T[k + (e + 1) % 3]));
        foreach (var d in dir)
            if (!dir.Contains((d.Item2, d.Item1)))
                log(string.Format(IC, "    open {0:F3},{1:F3},{2:F4} -> {3:F3},{4:F3},{5:F4}",
                    m.V[3 * d.Item1], m.V[3 * d.Item1 + 1], m.V[3 * d.Item1 + 2], m.V[3 * d.Item2], m.V[3 * d.Item2 + 1], m.V[3 * d.Item2 + 2]));
    }

    internal static string Extract(string path)
    {
        // Each run gets its own folder named with 8 hex characters under the cache; extraction
        // overwrites existing files.
        var stage = Path.Combine(Workspace.CacheFolder, "strings_" + Guid.NewGuid().ToString("N")[..8]);
        ZipFile.ExtractToDirectory(path, stage, true);
        return stage;
    }

    /// <summary>
    /// Drops the project's cached data for the folder, then deletes the folder and ignores any
    /// error while deleting.
    /// </summary>
    internal static void Cleanup(string stage) { Project.Forget(stage); try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }

    /// <summary>The project's first layer height, if it is written.</summary>
    static double? ProjectFirstLayer(string stage) => ProjectNumber(stage, "initial_layer_print_height");

    /// <summary>A plain number from the project settings; missing keys and percentages give null.</summary>
    internal static double? ProjectNumber(string stage, string key)
    {
        var p = Path.Combine(stage, "Metadata", "project_settings.config");
        if (!File.Exists(p)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(p));
        if (!doc.RootElement.TryGetProperty(key, out var v)) return null;
        // For array values only the first element is read; an empty array gives null.
        var t = v.ValueKind == JsonValueKind.Array ? (v.GetArrayLength() > 0 ? v[0].GetString() : null) : v.GetString();
        // "0.2" gives 0.2, while "50%" gives null because a percentage is relative to another
        // setting.
        return t != null && double.TryParse(t.TrimEnd('%'), NumberStyles.Float, IC, out var d) && !t.EndsWith("%") ? d : null;
    }

    /// <summary>A project recipe value that may be an array; joined so that two presets can be compared as a whole.</summary>
    internal static string? ProjectString(string stage, string key)
    {
        var p = Path.Combine(stage, "Metadata", "project_settings.config");
        if (!File.Exists(p)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(p));
        // Array items are joined with spaces so that two presets compare as a single string.
        return doc.RootElement.TryGetProperty(key, out var v)
            ? (v.ValueKind == JsonValueKind.Array ? string.Join(" ", v.EnumerateArray().Select(x => x.ToString())) : v.ToString())
            : null;
    }

    internal static double ZExtent(Mesh m) { ZRange(m, out var lo, out var hi); return hi - lo; }
    internal static void ZRange(Mesh m, out double lo, out double hi)
    {
        // For a mesh with no vertices, lo stays double.MaxValue and hi stays double.MinValue.
        lo = double.MaxValue; hi = double.MinValue;
        for (var i = 2; i < m.V.Count; i += 3)
        {
            lo = Math.Min(lo, m.V[i]);
            hi = Math.Max(hi, m.V[i]);
        }
    }

    static void Bounds(Mesh m, out double x0, out double x1, out double y0, out double y1, out double z0, out double z1)
    {
        m.BBox(out var mn, out var mx);
        x0 = mn[0]; y0 = mn[1]; z0 = mn[2];
        x1 = mx[0]; y1 = mx[1]; z1 = mx[2];
    }

    /// <summary>
    /// Takes the upper middle value for even counts, e.g. [1, 2, 3, 4] gives 3; an empty list gives
    /// 0.
    /// </summary>
    static double Median(IEnumerable<double> xs) { var s = xs.OrderBy(x => x).ToList(); return s.Count > 0 ? s[s.Count / 2] : 0; }

    /// <summary>Inverse of a row-vector object transform.</summary>
    public static double[] Invert(double[] m)
    {
        // The first nine values are the 3×3 linear part in row order; values 9 to 11 are the
        // translation.
        var a = m[0]; var b = m[1]; var c = m[2]; var d = m[3]; var e = m[4]; var f = m[5]; var g = m[6]; var h = m[7]; var i = m[8];
        // A determinant below 1e-15, such as from an axis scaled to zero, leaves no inverse.
        var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("transform cannot be inverted");
        var r = new double[12];
        // Each entry is a cofactor of the adjugate divided by the determinant.
        r[0] = (e * i - f * h) / det; r[1] = (c * h - b * i) / det; r[2] = (b * f - c * e) / det;
        r[3] = (f * g - d * i) / det; r[4] = (a * i - c * g) / det; r[5] = (c * d - a * f) / det;
        r[6] = (d * h - e * g) / det; r[7] = (b * g - a * h) / det; r[8] = (a * e - b * d) / det;
        // Since p' = p·M + t, p = (p' − t)·M⁻¹, so the inverse translation is −t·M⁻¹.
        for (var k = 0; k < 3; k++) r[9 + k] = -(m[9] * r[k] + m[10] * r[3 + k] + m[11] * r[6 + k]);
        return r;
    }
    #endregion
}
