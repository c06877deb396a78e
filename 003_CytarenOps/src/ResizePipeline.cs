/*
 * Resizes a mesh or a .3mf project by scaling, by putting in or taking out length along one axis,
 * and optionally by keeping small holes and pegs at their real size. Run checks the job and then
 * takes one of two paths. A plain mesh file is read as one part, changed by DoObject, scaled
 * afterwards and written. A .3mf is extracted to a folder. For each placed object whose name
 * matches, Run builds world-placed parts, calls DoObject and then OntoPlate, and collects mesh
 * edits and item transforms. ProjectRewrite writes them, and the folder is removed in finally.
 */
using System.Globalization;

using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public static class ResizePipeline
{
    /// <summary>
    /// invariant culture, so the numbers in logs and warnings use a dot as the decimal mark on any
    /// machine.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// log defaults to doing nothing; the returned run has a null OutputPath when nothing was
    /// written, and cancellation is checked once per object only on the .3mf path.
    /// </summary>
    public static ResizeRun Run(ResizeJob job, Action<string> log = null, System.Threading.CancellationToken ct = default)
    {
        log ??= _ => { };
        var input = Path.GetFullPath(job.InputPath);
        if (!File.Exists(input)) throw new FileNotFoundException("not found: " + input);
        // written as !(k > 0) so a NaN factor is rejected too, because every comparison with NaN
        // is false.
        if (job.Scale == null || job.Scale.Length != 3 || job.Scale.Any(k => !(k > 0)))
            throw new ArgumentException("the scale must be three numbers above 0");
        // a negative axis means no stretch, so only values above 2 are refused.
        if (job.StretchAxis > 2) throw new ArgumentException("the stretch axis is 0 (x), 1 (y) or 2 (z)");
        var ext = Path.GetExtension(input).ToLowerInvariant();
        // with no output given, the result goes next to the input as "name (resized).ext".
        var run = new ResizeRun
        {
            OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
                ? Path.Combine(Path.GetDirectoryName(input),
                    Path.GetFileNameWithoutExtension(input) + " (resized)" + ext)
                : Path.GetFullPath(job.OutputPath)
        };
        PaintRefs.Reset();
        // a scale counts only when some factor is more than 1e-12 away from 1, and a stretch needs
        // an axis and a length over 1e-9 mm; keeping features alone still passes.
        bool scaling = job.Scale.Any(k => Math.Abs(k - 1) > 1e-12);
        bool stretching = job.StretchAxis >= 0 && Math.Abs(job.StretchByMm) > 1e-9;
        if (!scaling && !stretching && !job.KeepFeatures)
            throw new ArgumentException("nothing to do: give a scale, a stretch, or keep features at their real size");
        if (ext != ".3mf")
        {
            var mesh = MeshFile.Read(input);
            var ro = new ResizedObject { Id = "1", Name = Path.GetFileNameWithoutExtension(input) };
            run.Objects.Add(ro);
            // the whole file becomes one normal part with an identity matrix, so it counts toward
            // the bounds.
            var pt = new Part { Local = mesh, M = Identity(), Normal = true };
            var scaleM = scaling ? ScaleAbout(Identity(), [pt], job.Scale) : Identity();
            // DoObject is given identity as the new matrix, so it measures and edits the mesh in
            // its own unscaled frame; when scaling, its unstretch of 1/k pre-shrinks the kept
            // features, and the scale applied after it brings them back to real size.
            var stretched = DoObject(ro, [pt], Identity(), scaleM, scaling, job, log);
            if (stretched == null && !scaling)
            {
                log("nothing changed - no file written");
                run.OutputPath = null;
                return run;
            }
            // a scale alone still writes the file: the unchanged mesh is scaled.
            var result = (stretched != null ? stretched[0].Mesh : mesh).Transformed(scaleM);
            MeshFile.Write(run.OutputPath, result, ro.Name);
            log("wrote " + run.OutputPath);
            return run;
        }
        // the .3mf is worked on in an extracted folder, which the finally block removes on every
        // exit.
        var dir = StringPipeline.Extract(input);
        try
        {
            var printer = Workspace.ReadPrinter(Path.Combine(dir, "Metadata", "project_settings.config"));
            var model = new List<SrcObject>(Project.Load(dir));
            var edits = new List<MeshEdit>();
            // keyed by model file plus object id, ignoring case, so a mesh that several objects
            // share is edited only once, by the first object that reaches it.
            var editedMeshes = new Dictionary<string, (Mesh mesh, string who)>(StringComparer.OrdinalIgnoreCase);
            // each entry is an object's new item matrix and the diagonal scale that goes with it.
            var moved = new List<(string id, double[] newM, double[] k)>();
            // only objects with an item matrix stand on the build plate.
            foreach (var o in model.Where(o => o.ItemM != null))
            {
                ct.ThrowIfCancellationRequested();
                string name = o.Name ?? o.Id;
                // an empty filter takes every object; otherwise any filter string found in the
                // name, ignoring case, selects it.
                if (job.Objects.Count > 0 && !job.Objects.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                var ro = new ResizedObject { Id = o.Id, Name = name };
                run.Objects.Add(ro);
                var parts = new List<Part>();
                foreach (var c in o.Comps)
                {
                    // when no part entry is found, sp stays null and the part counts as a normal
                    // part under the object's name.
                    o.Parts.TryGetValue(c.ObjectId, out var sp);
                    string sub = sp != null && !string.IsNullOrEmpty(sp.Subtype) ? sp.Subtype : "normal_part";
                    parts.Add(new Part
                    {
                        C = c,
                        Local = Project.GetMesh(dir, c),
                        M = MeshInterchange.Mul(c.M, o.ItemM),
                        Normal = sub == "normal_part",
                        Subtype = sub,
                        Name = sp != null ? sp.Get("name") ?? name : name
                    });
                }
                // an object with no components is still listed, but without bounds, so it stays
                // out of the overlap check.
                if (parts.Count == 0) { ro.Skipped = "no parts"; continue; }
                var item = scaling ? ScaleAbout(o.ItemM, parts, job.Scale) : o.ItemM;
                var stretched = DoObject(ro, parts, o.ItemM, item, scaling, job, log);
                var nudge = OntoPlate(ro, printer);
                if (nudge != null)
                {
                    // cloned because item can be the very array of o.ItemM when not scaling, and
                    // that must not be changed in place.
                    var n = (double[])item.Clone();
                    // entries 9 and 10 are the x and y translation.
                    n[9] += nudge[0]; n[10] += nudge[1];
                    ro.Nudged = nudge;
                    // the recorded bounds move with the object, so the overlap check sees where it
                    // ends up.
                    for (int i = 0; i < 2; i++) { ro.Lo[i] += nudge[i]; ro.Hi[i] += nudge[i]; }
                    log(string.Format(IC, "  moved {0:F1}, {1:F1} mm to stay on its plate", nudge[0], nudge[1]));
                    item = n;
                }
                // a nudge alone still rewrites the item transform, with a scale of 1 on each axis.
                if (scaling || nudge != null)
                    moved.Add((o.Id, item, scaling ? Diag(job.Scale) : Diag([1, 1, 1])));
                if (scaling) ro.Scaled = true;
                // the size warning needs a known bed width, and the height is checked only when
                // MaxH is above 0.
                if (ro.SizeAfter != null && printer.BedW > 0 && (ro.SizeAfter[0] > printer.BedW
                    || ro.SizeAfter[1] > printer.BedD || (printer.MaxH > 0 && ro.SizeAfter[2] > printer.MaxH)))
                    run.Warnings.Add(string.Format(IC,
                        "{0} is {1:F1} x {2:F1} x {3:F1} mm now - bigger than the {4:F0} x {5:F0} x {6:F0} mm the printer can print (cut it: cytaren cut)",
                        name, ro.SizeAfter[0], ro.SizeAfter[1], ro.SizeAfter[2], printer.BedW, printer.BedD, printer.MaxH));
                if (stretched == null) continue;
                for (int i = 0; i < parts.Count; i++)
                {
                    var r = stretched[i];
                    if (r == null) continue;
                    string key = parts[i].C.Path + "#" + parts[i].C.ObjectId;
                    if (editedMeshes.TryGetValue(key, out var prev))
                    {
                        // a later object sharing the mesh keeps the first object's result; the
                        // warning is raised only when its own result would have differed.
                        if (!prev.mesh.V.SequenceEqual(r.Mesh.V) || !prev.mesh.T.SequenceEqual(r.Mesh.T))
                            run.Warnings.Add($"{name}: part {parts[i].Name} shares its mesh with {prev.who}, and is left as it came out there");
                        continue;
                    }
                    editedMeshes[key] = (r.Mesh, name);
                    var rr = r;
                    // Extras lets each written face take the data of the original face it came
                    // from, through this part's Source and Whole maps.
                    edits.Add(new MeshEdit
                    {
                        ModelFile = parts[i].C.Path, MeshId = parts[i].C.ObjectId, Mesh = r.Mesh,
                        OldTriangles = parts[i].Local.NT,
                        Extras = (src, t) => rr.Extras(src, t)
                    });
                    ro.PartsChanged++;
                }
            }
            // only objects that got bounds are compared.
            var sized = run.Objects.Where(r => r.Lo != null).ToList();
            for (int a = 0; a < sized.Count; a++)
                for (int b = a + 1; b < sized.Count; b++)
                {
                    var p = sized[a]; var q = sized[b];
                    // strict less-than in x and y, so boxes that only touch at an edge do not
                    // count.
                    bool after = p.Lo[0] < q.Hi[0] && q.Lo[0] < p.Hi[0] && p.Lo[1] < q.Hi[1] && q.Lo[1] < p.Hi[1];
                    bool before = p.LoBefore[0] < q.HiBefore[0] && q.LoBefore[0] < p.HiBefore[0]
                               && p.LoBefore[1] < q.HiBefore[1] && q.LoBefore[1] < p.HiBefore[1];
                    // pairs that already overlapped before are not warned about again.
                    if (after && !before)
                        run.Warnings.Add($"{p.Name} and {q.Name} may overlap now - arrange the plate in Bambu Studio (A)");
                }
            foreach (var w in run.Warnings) log("warning: " + w);
            if (edits.Count == 0 && moved.Count == 0)
            {
                log("nothing changed - no file written");
                run.OutputPath = null;
                return run;
            }
            // one hook sets each moved item's transform, the other scales its assemble item by k;
            // both stay null when nothing moved.
            Func<string, string> before_ = null, after_ = null;
            if (moved.Count > 0)
            {
                before_ = xml => { foreach (var m in moved) xml = ProjectRewrite.SetItemTransform(xml, m.id, m.newM); return xml; };
                after_ = xml => { foreach (var m in moved) xml = ProjectRewrite.ScaleAssembleItem(xml, m.id, m.k); return xml; };
            }
            ProjectRewrite.Write(input, run.OutputPath, edits, before_, after_);
            log("wrote " + run.OutputPath);
            // this failure goes into the returned warnings only; they were logged above, so it is
            // not logged, and the written file stays.
            try { PlateThumbnails.Redraw(run.OutputPath, log, null); }
            catch (Exception e) { run.Warnings.Add("plate pictures not redrawn: " + e.Message); }
            return run;
        }
        finally { StringPipeline.Cleanup(dir); }
    }

    /// <summary>
    /// one part of an object: C is null on the mesh-file path, and M is its world matrix before
    /// resizing.
    /// </summary>
    sealed class Part
    {
        public Component C;
        public Mesh Local;
        public double[] M;
        /// <summary>
        /// only normal parts count for bounds, feature keeping and the solid check.
        /// </summary>
        public bool Normal;
        public string Subtype, Name;
    }

    /// <summary>what one part came out like, and how its faces still answer to where they came from</summary>
    sealed class PartResult
    {
        public Mesh Mesh;
        /// <summary>
        /// for each new face, the index of the original face it came from, or -1 for a face that
        /// has no source.
        /// </summary>
        public int[] Source;
        /// <summary>
        /// true where the face is a full copy of its source, so all of that face's data carries
        /// over.
        /// </summary>
        public bool[] Whole;
        /// <summary>
        /// a face with no source, or a source index out of range, gets null; a partly copied face
        /// gets only the face part of its source's data.
        /// </summary>
        public string Extras(IReadOnlyList<string> src, int t) =>
            t >= Source.Length || Source[t] < 0 || Source[t] >= src.Count ? null
            : Whole[t] ? src[Source[t]] : ProjectRewrite.FaceOnly(src[Source[t]]);
    }

    /// <summary>the kept features, then the mesh stretched, for one object</summary>
    static PartResult[] DoObject(ResizedObject ro, IList<Part> parts, double[] itemOld, double[] itemNew,
        bool scaling, ResizeJob job, Action<string> log)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // the size before is measured over normal parts with their old world matrices.
        Bounds(parts, p => p.M, out var lo0, out var hi0);
        ro.SizeBefore = [hi0[0] - lo0[0], hi0[1] - lo0[1], hi0[2] - lo0[2]];
        ro.LoBefore = lo0; ro.HiBefore = hi0;
        log(string.Format(IC, "{0}: {1:F1} x {2:F1} x {3:F1} mm{4}", ro.Name,
            ro.SizeBefore[0], ro.SizeBefore[1], ro.SizeBefore[2],
            scaling ? string.Format(IC, ", scaled {0}", ScaleText(job.Scale)) : ""));
        var result = new PartResult[parts.Count];
        // the new world matrix of each part, with the component first and then the new item; a
        // part without a component takes the item matrix as it is.
        var newM = parts.Select(p => p.C != null ? MeshInterchange.Mul(p.C.M, itemNew) : itemNew).ToArray();
        // each part's current mesh in its own frame, updated after feature keeping so the stretch
        // works on that result.
        var cur = parts.Select(p => p.Local).ToArray();
        // the starting result leaves the mesh as it is, and each face maps to itself whole.
        for (int i = 0; i < parts.Count; i++)
            result[i] = new PartResult { Mesh = parts[i].Local, Source = Enumerable.Range(0, parts[i].Local.NT).ToArray(),
                Whole = Enumerable.Repeat(true, parts[i].Local.NT).ToArray() };
        bool changed = false;
        if (job.KeepFeatures && (job.Holes || job.Pegs))
        {
            // negative parts are never touched by the feature step, so they scale with the object.
            int negatives = parts.Count(p => p.Subtype == "negative_part");
            if (negatives > 0 && scaling)
                log($"  {negatives} negative volume(s) scale with the object - bake them in first (cytaren boolean) to keep the holes they cut at real size");
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                if (!part.Normal) continue;
                // when scaling, this is the inverse scale, so a factor of 2 gives 0.5 on each
                // axis; otherwise RealSize.UnstretchOf derives it from the part's new matrix.
                var unstretch = scaling ? Diag3(job.Scale.Select(k => 1 / k).ToArray()) : RealSize.UnstretchOf(newM[i]);
                // with no stretch to undo, no feature needs keeping.
                if (IsIdentity(unstretch)) continue;
                // features are found and kept in world coordinates, with the part placed by its
                // new matrix.
                var placed = part.Local.Transformed(newM[i]);
                var found = RealSize.Find(placed, job.FeatureMaxMm, 0, job.AnyShape, unstretch);
                found = found.Where(f => f.Peg ? job.Pegs : job.Holes).ToList();
                if (found.Count == 0) continue;
                var keep = RealSize.Keep(placed, found, unstretch, job.MinWallMm);
                foreach (var f in keep.Kept) log($"  {part.Name}: {f} kept");
                foreach (var (f, why) in keep.Left) log($"  {part.Name}: {f} left scaled - {why}");
                ro.Kept.AddRange(keep.Kept);
                ro.Left.AddRange(keep.Left);
                if (keep.Kept.Count == 0) continue;
                // and back into the part: a mirrored matrix turns the faces inside out
                var back = StringPipeline.Invert(newM[i]);
                // a negative determinant means a mirrored matrix, so each face's vertex order is
                // swapped to keep it facing out.
                bool mirror = Det(newM[i]) < 0;
                var mesh = new Mesh();
                for (int v = 0; v < keep.Mesh.NV; v++)
                {
                    double x = keep.Mesh.V[3*v], y = keep.Mesh.V[3*v+1], z = keep.Mesh.V[3*v+2];
                    if (x == placed.V[3*v] && y == placed.V[3*v+1] && z == placed.V[3*v+2])
                    { // a vertex the scale never touched comes back to exactly where it was:
                      // not rewritten with floating point coming back off the trip
                        mesh.V.Add(part.Local.V[3*v]); mesh.V.Add(part.Local.V[3*v+1]); mesh.V.Add(part.Local.V[3*v+2]);
                        continue;
                    }
                    // the inverse matrix is applied in the same column layout that Bounds uses.
                    mesh.V.Add(back[0]*x + back[3]*y + back[6]*z + back[9]);
                    mesh.V.Add(back[1]*x + back[4]*y + back[7]*z + back[10]);
                    mesh.V.Add(back[2]*x + back[5]*y + back[8]*z + back[11]);
                }
                for (int t = 0; t < keep.Mesh.NT; t++)
                {
                    int a = keep.Mesh.T[3*t], b = keep.Mesh.T[3*t+1], c = keep.Mesh.T[3*t+2];
                    string pt = keep.Mesh.P[t];
                    if (mirror)
                    {
                        (b, c) = (c, b);
                        // only relaid faces get their paint mirrored; faces before FirstRelaid are
                        // full copies.
                        if (t >= keep.FirstRelaid && pt != null) pt = PaintGeo.Mirror(pt, 6);
                    }
                    mesh.Tri(a, b, c, pt);
                }
                var whole = new bool[keep.Mesh.NT];
                for (int t = 0; t < keep.Mesh.NT; t++) whole[t] = t < keep.FirstRelaid;
                result[i] = new PartResult {
                    Mesh = MeshDoctor.Compacted(mesh), Source = keep.Source, Whole = whole
                };
                // later steps see the mesh with kept features.
                cur[i] = result[i].Mesh;
                changed = true;
            }
        }
        if (job.StretchAxis >= 0 && Math.Abs(job.StretchByMm) > 1e-9)
        {
            int ax = job.StretchAxis;
            // measured over normal parts, using their current meshes and new matrices, that is
            // after scaling and feature keeping.
            Bounds(parts.Select((p, i) => (p, i)).Where(x => x.p.Normal)
                .Select(x => (cur[x.i], newM[x.i])).ToList(), out var lo, out var hi);
            // a NaN position means halfway along the object; for z from 5 to 45 mm that puts at at
            // 20 and the cut at world z 25.
            double at = double.IsNaN(job.StretchAtMm) ? (hi[ax] - lo[ax]) / 2 : job.StretchAtMm;
            double where = lo[ax] + at;
            double amount = job.StretchByMm;
            string letter = "xyz"[ax].ToString();
            // the cut must fall strictly inside the object, and a removal must not reach its high
            // end: for length 40, at 20 and amount -25, 20 + 25 >= 40, so it is refused.
            if (at <= 0 || at >= hi[ax] - lo[ax] || (amount < 0 && at - amount >= hi[ax] - lo[ax]))
            {
                ro.Skipped = string.Format(IC, "the stretch at {0:F1} mm misses it ({1:F1} mm along {2})",
                    at, hi[ax] - lo[ax], letter);
                log("  " + ro.Skipped);
            }
            else
            {
                var stretched = new PartResult[parts.Count];
                string taken = null;
                // Features.S is shared static state, set per part below and restored in finally
                // even when a part is refused or throws.
                double save = Features.S;
                try
                {
                    for (int i = 0; i < parts.Count; i++)
                    {
                        var m = newM[i];
                        // row ax of the matrix gives the world coordinate along ax for a point in
                        // the part's own frame; its length is the scale along that axis, and once
                        // normalised it is the cut direction in the part.
                        var axisIn = new[] { m[ax], m[3 + ax], m[6 + ax] };
                        double scaleAlong = Math.Sqrt(G3.Dot(axisIn, axisIn));
                        axisIn = G3.Mul(axisIn, 1 / scaleAlong);
                        double cutAt = (where - m[9 + ax]) / scaleAlong;     // the end, back in the part
                        var back = StringPipeline.Invert(m);
                        // column ax of the inverse scaled by the amount gives the shift in the
                        // part's own frame for that many mm along the world axis.
                        var gap = new[] { back[3*ax] * Math.Abs(amount), back[3*ax+1] * Math.Abs(amount), back[3*ax+2] * Math.Abs(amount) };
                        // the cube root of the determinant's size is the matrix's mean linear
                        // scale, so a uniform scale of 2 gives det 8 and r 2.
                        double r = Math.Pow(Math.Abs(Det(m)), 1.0 / 3);
                        var r2 = amount > 0
                            ? Stretch.Insert(cur[i], axisIn, cutAt, gap, r)
                            : Stretch.Remove(cur[i], axisIn, cutAt, cutAt + Math.Abs(amount) / scaleAlong, gap, r);
                        // one refusal stops the loop, and no part of this object is stretched.
                        if (r2.Refused != null) { taken = parts[i].Name + ": " + r2.Refused; break; }
                        // a part the cut never reached keeps its earlier result.
                        if (r2.Split == 0 && r2.Bridged == 0 && r2.Mesh.V.SequenceEqual(cur[i].V)) continue;
                        Features.S = r;
                        Features.ResolveRefs([r2.Mesh], false);
                        var before = result[i];
                        // the maps are chained through the feature step: if r2.Source[t] is 4 and
                        // before.Source[4] is 2, face t maps to original face 2, and it is whole
                        // only if both steps copied it whole.
                        var src = new int[r2.Mesh.NT]; var whole = new bool[r2.Mesh.NT];
                        for (int t = 0; t < src.Length; t++)
                        {
                            int s = r2.Source[t];
                            src[t] = s < 0 ? -1 : before.Source[s];
                            whole[t] = s >= 0 && r2.Whole[t] && before.Whole[s];
                        }
                        stretched[i] = new PartResult { Mesh = r2.Mesh, Source = src, Whole = whole };
                    }
                }
                finally { Features.S = save; }
                if (taken != null)
                {
                    ro.Skipped = "length not taken out - " + taken;
                    log("  " + ro.Skipped);
                }
                else
                {
                    // results are committed only when every part accepted the stretch.
                    for (int i = 0; i < parts.Count; i++) if (stretched[i] != null) { result[i] = stretched[i]; cur[i] = stretched[i].Mesh; changed = true; }
                    ro.Stretched = string.Format(IC, "{0} {1:F1} mm along {2}, {3:F1} mm from its low end",
                        amount > 0 ? "put in" : "took out", Math.Abs(amount), letter, at);
                    log("  " + ro.Stretched);
                }
            }
        }
        // the final bounds use normal parts, their current meshes and new matrices, so they
        // include both the scale and the stretch.
        Bounds(parts.Select((p, i) => (cur[i], newM[i])).Where((_, i) => parts[i].Normal).ToList(),
            out var lo2, out var hi2);
        ro.SizeAfter = [hi2[0] - lo2[0], hi2[1] - lo2[1], hi2[2] - lo2[2]];
        ro.Lo = lo2; ro.Hi = hi2;
        // a part counts as broken only if it was a closed solid before and is not one now.
        for (int i = 0; i < parts.Count; i++)
            if (parts[i].Normal && result[i].Mesh != parts[i].Local
                && !Solid.IsSolid(result[i].Mesh, out string whynot) && Solid.IsSolid(parts[i].Local, out _))
            { ro.Solid = false; log($"  {parts[i].Name}: NOT a closed solid any more: {whynot}"); }
        log(string.Format(IC, "  now {0:F1} x {1:F1} x {2:F1} mm ({3:F1} s)",
            ro.SizeAfter[0], ro.SizeAfter[1], ro.SizeAfter[2], clock.Elapsed.TotalSeconds));
        // null tells the caller nothing changed.
        if (!changed) return null;
        // a part that came out the same is left out, so it is written back exactly as it came in
        for (int i = 0; i < parts.Count; i++)
            if (result[i].Mesh == parts[i].Local) result[i] = null;
        return result;
    }

    /// <summary>
    /// a uniform scale prints once, as 1.5 gives "150 %"; otherwise each axis is printed.
    /// </summary>
    static string ScaleText(double[] k) =>
        Math.Abs(k[0] - k[1]) < 1e-12 && Math.Abs(k[1] - k[2]) < 1e-12
            ? (k[0] * 100).ToString("0.##", IC) + " %"
            : string.Format(IC, "x {0:0.##} %, y {1:0.##} %, z {2:0.##} %", k[0] * 100, k[1] * 100, k[2] * 100);

    /// <summary>the push that keeps an object on the plate it stood on, or null when none is needed or possible</summary>
    static double[] OntoPlate(ResizedObject ro, PrinterInfo printer)
    {
        // without bounds or a known bed size, no push is worked out.
        if (ro.Lo == null || printer.BedW <= 0 || printer.BedD <= 0) return null;
        // the plates, and where the piece stood before: on the one that held its middle
        double sx = printer.BedW * 1.2, sy = printer.BedD * 1.2;
        double midX = (ro.LoBefore[0] + ro.HiBefore[0]) / 2, midY = (ro.LoBefore[1] + ro.HiBefore[1]) / 2;
        double ox = Math.Floor(midX / sx) * sx, oy = Math.Floor(midY / sy) * sy;
        double[] a = [ox + printer.UseX0, oy + printer.UseY0], b = [ox + printer.UseX1, oy + printer.UseY1];
        var push = new double[2];
        for (int i = 0; i < 2; i++)
        {
            double size = ro.Hi[i] - ro.Lo[i], room = b[i] - a[i];
            if (size > room) return null;                      // wider than the plate: there is nothing to be done
            // the margin is at most 1 mm and shrinks when the object nearly fills the room: room
            // 200 and size 199 give 0.5.
            double edge = Math.Min(1, (room - size) / 2);
            if (ro.Lo[i] < a[i] + edge) push[i] = a[i] + edge - ro.Lo[i];
            else if (ro.Hi[i] > b[i] - edge) push[i] = b[i] - edge - ro.Hi[i];
        }
        // null when both pushes are zero.
        return push[0] != 0 || push[1] != 0 ? push : null;
    }

    /// <summary>the whole object scaled about itself: about its middle across, and on its bottom along the height</summary>
    static double[] ScaleAbout(double[] itemM, IList<Part> parts, double[] k)
    {
        // bounds of the normal parts in world coordinates, using the old matrices.
        Bounds(parts, p => p.M, out var lo, out var hi);
        double cx = (lo[0] + hi[0]) / 2, cy = (lo[1] + hi[1]) / 2, floor = lo[2];
        // x' = k x + cx (1 - k) keeps cx fixed: with k 2 and cx 100, 100 stays and 110 goes to
        // 120; z is held at the floor in the same way.
        var S = new double[] { k[0], 0, 0, 0, k[1], 0, 0, 0, k[2], cx * (1 - k[0]), cy * (1 - k[1]), floor * (1 - k[2]) };
        // the item matrix is applied first and the world scale after it.
        return MeshInterchange.Mul(itemM, S);
    }

    static void Bounds(IList<Part> parts, Func<Part, double[]> M, out double[] lo, out double[] hi) =>
        Bounds(parts.Where(p => p.Normal).Select(p => (p.Local, M(p))).ToList(), out lo, out hi);

    static void Bounds(IList<(Mesh mesh, double[] M)> parts, out double[] lo, out double[] hi)
    {
        // starting at the extremes means no vertex at all leaves lo above hi, which is then reset
        // to zero bounds.
        lo = [double.MaxValue, double.MaxValue, double.MaxValue];
        hi = [double.MinValue, double.MinValue, double.MinValue];
        foreach (var (mesh, M) in parts)
        {
            for (int v = 0; v < mesh.NV; v++)
            {
                double x = mesh.V[3*v], y = mesh.V[3*v+1], z = mesh.V[3*v+2];
                for (int c = 0; c < 3; c++)
                {
                    // matrices are 12 values: three columns of the 3x3 part, then the translation
                    // at 9 to 11.
                    double p = M[c]*x + M[3+c]*y + M[6+c]*z + M[9+c];
                    if (p < lo[c]) lo[c] = p;
                    if (p > hi[c]) hi[c] = p;
                }
            }
        }
        if (lo[0] > hi[0]) { lo = [0, 0, 0]; hi = [0, 0, 0]; }
    }

    static double[] Identity() => [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0];
    static double[] Diag(double[] k) => [k[0], 0, 0, 0, k[1], 0, 0, 0, k[2], 0, 0, 0];
    /// <summary>
    /// only the 9 values of the 3x3 part, which is all that IsIdentity reads.
    /// </summary>
    static double[] Diag3(double[] k) => [k[0], 0, 0, 0, k[1], 0, 0, 0, k[2]];
    static bool IsIdentity(double[] A)
    {
        // i % 4 == 0 picks entries 0, 4 and 8, the diagonal.
        for (int i = 0; i < 9; i++) if (Math.Abs(A[i] - (i % 4 == 0 ? 1 : 0)) > 1e-9) return false;
        return true;
    }
    /// <summary>
    /// determinant of the 3x3 part; the column layout gives the same value as the transpose.
    /// </summary>
    static double Det(double[] m) => m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6])
                                   + m[2] * (m[3] * m[7] - m[4] * m[6]);
}
