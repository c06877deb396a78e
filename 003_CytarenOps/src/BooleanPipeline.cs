/*
 * Applies solid booleans to a .3mf project. Run places every tool in world space, extracts the
 * project to a staging folder and loads it, then walks the placed objects. For each object it
 * sorts components into parts and negative volumes and picks the tools that match the object's
 * name and box, and DoObject appends MeshEdits that ProjectRewrite.Write turns into a new file.
 * DoObject works in the object's frame: it repairs meshes that are not solid, subtracts,
 * intersects and unions, then maps each result triangle back to its source triangle to carry paint
 * and extras. Run resets static PaintRefs and Solid sources first, and Features.S is swapped in
 * and restored around each ResolveRefs.
 */
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

public sealed class BooleanTool
{
    public Solid.Op Op { get; set; }
    public string Path { get; set; } = "";
    public double[]? At { get; set; }//[x,y] puts the part's centre there; [x,y,z] does the same and sets the height its centre sits at
    /// <summary>
    /// Multiplies every vertex coordinate of the tool mesh; a value of exactly 1 skips the pass.
    /// </summary>
    public double Scale { get; set; } = 1;
    public string Into { get; set; } = "";//only objects whose name contains this; empty is all of them
}
public sealed class BooleanJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public List<BooleanTool> Tools { get; set; } = [];
    /// <summary>
    /// Negative parts are subtracted only when this is set and the object has at least one.
    /// </summary>
    public bool BakeNegative { get; set; } = true;
    public bool MergeParts { get; set; }//an object made of several parts comes out as one solid
}
/// <summary>
/// Per-object report that Run fills and returns; Tools counts only the tools that passed the name
/// and box filter.
/// </summary>
public sealed class BooleanObject
{
    public string Name = "";
    public int Parts, Negatives, Tools;
    public int TrianglesBefore, TrianglesAfter;
    /// <summary>
    /// Turns false as soon as any output piece fails Solid.IsSolid, with the reason added to Notes.
    /// </summary>
    public bool Solid = true;
    public bool Merged;
    public List<string> Notes = [];
    /// <summary>
    /// Left null when no result triangle had a wanted paint to compare and nothing was split.
    /// </summary>
    public PaintSurvival.Report? Paint;
}
public sealed class BooleanRun
{
    public string OutputPath = "";
    public List<BooleanObject> Objects = [];
    /// <summary>
    /// True when every object's report is null or Ok, and so also true for an empty list.
    /// </summary>
    public bool PaintOk => Objects.All(o => o.Paint == null || o.Paint.Ok);
}

/// <summary>Solid constructive geometry on a written .3mf: subtracts an object's negative volumes, runs tools over its parts
/// and merges its parts into one when asked; the result is written as a new project.</summary>
public static class BooleanPipeline
{
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Local is the mesh in its component's own frame as read; Obj is that mesh in the object's
    /// frame, possibly repaired; Origin maps each Obj triangle to a Local triangle index, or -1.
    /// </summary>
    private sealed class Part
    {
        public Formats.Component C = null!;
        public SrcPart? Sp;
        public string Name = "";
        public Mesh Local = null!;
        public Mesh Obj = null!;
        public int Extruder;
        public int[] Origin = [];
        /// <summary>
        /// Per-triangle extras read from the model file; filled only for normal parts, never for
        /// negatives.
        /// </summary>
        public List<string>? Extras;
    }

    public static BooleanRun Run(BooleanJob job, Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        string src = Path.GetFullPath(job.InputPath);
        if (!File.Exists(src)) { throw new FileNotFoundException("not found: " + src); }
        if (!src.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException("Booleans work on a .3mf project"); }
        // With no output given, the result goes next to the input as "<name> (baked).3mf".
        var run = new BooleanRun
        {
            OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
                         ? Path.Combine(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src) + " (baked).3mf")
                         : Path.GetFullPath(job.OutputPath),
        };
        PaintRefs.Reset();
        Solid.ResetSources();
        // Tools are read and placed once, in world coordinates, before staging, so a bad tool path
        // throws before anything is extracted.
        List<(BooleanTool t, Mesh m)> tools = job.Tools.Select(t => (t, PlaceTool(t))).ToList();
        // The staging folder is removed in the finally below, whether the run returns or throws.
        string stage = StringPipeline.Extract(src);
        var edits = new List<MeshEdit>();
        try
        {
            List<SrcObject> objs = Project.Load(stage);
            // An object with the same parts at the same transforms as an earlier one is a copy: it shares that object's meshes and is done with it.
            var done = new Dictionary<string, (string name, List<MeshEdit>? mine)>();
            var touched = new HashSet<string>();
            // Only objects with an item transform are processed; the others are left as they are.
            foreach (SrcObject o in objs.Where(o => o.ItemM != null))
            {
                ct.ThrowIfCancellationRequested();
                // The key joins each component's path, object id and matrix, with the matrix in
                // round-trip "R" format so that near-equal transforms are not treated as copies.
                string key = string.Join("|", o.Comps.Select(c => c.Path + "#" + c.ObjectId + "@" + string.Join(",", c.M.Select(x => x.ToString("R", IC)))));
                if (done.TryGetValue(key, out var prior))
                {
                    // A null list means the earlier object was skipped or had nothing to do, so
                    // the copy is dropped silently; otherwise the copy's id is added to each of
                    // that object's removal edits.
                    if (prior.mine != null)
                    {
                        foreach (MeshEdit e in prior.mine) { e.Objects.Add(o.Id); }
                        log((o.Name ?? o.Id) + ": a copy of " + prior.name + " - its parts are the same meshes, done with it");
                    }
                    continue;
                }
                // The key is recorded before processing, so a copy of a skipped object also gets
                // the null entry.
                done[key] = (o.Name ?? o.Id, null);

                var parts = new List<Part>();
                var negs = new List<Part>();
                // ParseInt accepts only positive integers; anything else falls back to extruder 1.
                int oe = ParseInt(o.Extruder, 1);
                foreach (Component c in o.Comps)
                {
                    o.Parts.TryGetValue(c.ObjectId, out SrcPart? sp);
                    string? kind = sp?.Subtype;
                    var pt = new Part { C = c, Sp = sp, Name = sp?.Get("name") ?? c.ObjectId, Extruder = ParseInt(sp?.Get("extruder"), oe) };
                    // Components with any other subtype go to neither list and are left untouched.
                    if (string.IsNullOrEmpty(kind) || kind == "normal_part") { parts.Add(pt); }
                    else if (kind == "negative_part") { negs.Add(pt); }
                }
                if (parts.Count == 0)
                {
                    continue;
                }
                string oname = o.Name ?? o.Id;
                // touched holds path#id for every mesh already replaced for an earlier object;
                // editing it again would apply this object's booleans on top.
                if (parts.Any(p => touched.Contains(p.C.Path + "#" + p.C.ObjectId)))
                {
                    log(oname + ": skipped - one of its parts is a mesh another object shares, already changed for that object");
                    continue;
                }
                double[] wlo, whi;
                WorldBox(stage, o, parts, out wlo, out whi);
                // A tool is kept when its Into text is empty or a case-insensitive substring of
                // the name, and its box meets the object's world box; boxes only, so a kept tool
                // may still miss the geometry.
                var usable = tools.Where(t => (string.IsNullOrEmpty(t.t.Into) || oname.IndexOf(t.t.Into, StringComparison.OrdinalIgnoreCase) >= 0) && Overlaps(t.m, wlo, whi)).ToList();
                bool doNeg = job.BakeNegative && negs.Count > 0;
                bool doMerge = job.MergeParts && parts.Count > 1;
                if (!doNeg && usable.Count == 0 && !doMerge)
                {
                    continue;
                }
                var bo = new BooleanObject { Name = oname, Parts = parts.Count, Negatives = doNeg ? negs.Count : 0, Tools = usable.Count, Merged = doMerge };
                run.Objects.Add(bo);
                log($"{oname}: {parts.Count} part(s){(doNeg ? ", " + negs.Count + " negative volume(s) to bake" : "")}{(usable.Count > 0 ? ", " + usable.Count + " tool(s)" : "")}{(doMerge ? ", parts merged into one" : "")}");

                // Edits from index mark onward are the ones this object added.
                int mark = edits.Count;
                DoObject(stage, o, parts, doNeg ? negs : [], usable, doMerge, bo, edits, log);
                foreach (MeshEdit e in edits.Skip(mark).Where(e => e.Mesh != null))
                {
                    touched.Add(e.ModelFile + "#" + e.MeshId);
                }
                // Only the removal edits (no Mesh) are stored, so later copies can add their ids
                // to them.
                done[key] = (oname, edits.Skip(mark).Where(e => e.Mesh == null).ToList());
            }

            if (edits.Count == 0)
            {
                log("nothing to do - no file written");
                // A null OutputPath tells the caller that no file was written.
                run.OutputPath = null!;
                return run;
            }
            ProjectRewrite.Write(src, run.OutputPath, edits);
            log("wrote " + run.OutputPath);
            return run;
        }
        finally { StringPipeline.Cleanup(stage); }
    }

    /// <summary>One object, in its own frame: its parts and negatives made solid, negatives and subtracting tools taken away,
    /// intersecting tools kept to, adding tools joined to the first part, and the parts merged into one when asked.</summary>
    private static void DoObject(string stage, SrcObject o, List<Part> parts, List<Part> negs, List<(BooleanTool t, Mesh m)> tools, bool merge, BooleanObject bo, List<MeshEdit> edits, Action<string> log)
    {
        // Tools are in world space; inv brings them into the object's frame, where the parts are.
        double[] inv = StringPipeline.Invert(o.ItemM!);
        // Linear scale of the item transform, from its determinant: if the first nine entries are
        // diag(2,2,2), the determinant is 8 and unit is 2.
        double unit = Math.Pow(Math.Abs(Det(o.ItemM!)), 1.0 / 3.0);
        int e0 = parts[0].Extruder;
        foreach (Part p in parts.Concat(negs))
        {
            // Read fresh from the stage, which Run's object loop has not modified.
            p.Local = Project.GetMesh(stage, p.C);
            bo.TrianglesBefore += p.Local.NT;
            // The component matrix moves the mesh from its own frame into the object frame, so
            // every part shares one frame.
            Mesh local = p.Local.Transformed(p.C.M);
            //merged parts print as one object with the first part's extruder: unpainted triangles of a part with another extruder take that part's extruder
            if (merge && parts.Contains(p) && local.P.Count == local.NT && p.Extruder != e0)
            {
                int ex = p.Extruder;
                for (int j = 0; j < local.NT; j++) { local.P[j] = PaintGeo.MapStates(local.P[j], st => st == 0 ? ex : st); }
            }
            p.Obj = local;
            // The identity map at first; replaced below if the mesh needs repair.
            p.Origin = Enumerable.Range(0, local.NT).ToArray();
            if (!Solid.IsSolid(local, out string why))
            {
                MeshDoctor.RepairResult rr = MeshDoctor.Repair(local);
                double keepS = Features.S;
                Features.S = unit;
                // Features.S is set to the object's scale only for this call and restored even if
                // it throws.
                try { Features.ResolveRefs(new List<Mesh> { rr.Mesh }, false, true); }
                finally { Features.S = keepS; }
                p.Obj = rr.Mesh;
                // Only triangles that survived repair as Kept or Moved keep a source index.
                // The rest get -1 and carry no paint or extras back.
                p.Origin = rr.How.Select((h, t) => h == RepairedHow.Kept || h == RepairedHow.Moved ? rr.Origin[t] : -1).ToArray();
                bo.Notes.Add(p.Name + " repaired first: " + rr.Text);
                log("  " + p.Name + " repaired first: " + rr.Text);
            }
            if (parts.Contains(p))
            {
                // The component path uses '/' separators, converted to the local form to read the
                // model file from the stage.
                p.Extras = ProjectRewrite.ReadExtras(File.ReadAllText(Path.Combine(stage, p.C.Path.Replace('/', Path.DirectorySeparatorChar))), p.C.ObjectId);
            }
        }

        // Every Solid made in this method is added here so the finally can dispose all of them.
        var solids = new List<Solid>();
        try
        {
            Func<Mesh, Solid> S = m => { Solid s = Solid.FromMesh(m); solids.Add(s); return s; };
            var sub = new List<Solid>();
            foreach (Part n in negs)
            {
                // A negative that is still not solid, even after repair, is left out of the
                // subtraction with a note.
                if (!Solid.IsSolid(n.Obj, out string why))
                {
                    bo.Notes.Add("negative volume " + n.Name + " skipped: " + why);
                    continue;
                }
                sub.Add(S(n.Obj));
            }
            foreach ((BooleanTool t, Mesh m) in tools.Where(t => t.t.Op == Solid.Op.Subtract))
            {
                sub.Add(S(m.Transformed(inv)));
            }
            // Negatives and subtracting tools are unioned once, so each part needs only one Minus.
            Solid? minus = sub.Count == 0 ? null : Solid.Batch(sub, Solid.Op.Union);
            if (minus != null)
            {
                solids.Add(minus);
            }

            var pieces = new List<Solid>();
            // Each part loses the union of negatives and subtracting tools and is cut to every
            // intersecting tool in turn, so with two such tools only the region inside both is
            // kept.
            for (int i = 0; i < parts.Count; i++)
            {
                Solid s = S(parts[i].Obj);
                if (minus != null)
                {
                    s = s.Minus(minus);
                    solids.Add(s);
                }
                foreach ((BooleanTool t, Mesh m) in tools.Where(t => t.t.Op == Solid.Op.Intersect))
                {
                    s = s.Intersect(S(m.Transformed(inv)));
                    solids.Add(s);
                }
                // Adding tools are joined only to the first part, so they are not duplicated
                // across parts.
                if (i == 0)
                {
                    foreach ((BooleanTool t, Mesh m) in tools.Where(t => t.t.Op == Solid.Op.Union))
                    {
                        s = Solid.Bool(s, S(m.Transformed(inv)), Solid.Op.Union);
                        solids.Add(s);
                    }
                }
                pieces.Add(s);
            }
            if (merge)
            {
                Solid all = Solid.Batch(pieces, Solid.Op.Union);
                solids.Add(all);
                // After a merge there is one piece, and the loop below pairs it with parts[0].
                pieces = [all];
            }
            var ps = new PaintSurvival.Report();
            for (int i = 0; i < pieces.Count; i++)
            {
                Part p = parts[i];
                Mesh r = pieces[i].ToMesh();
                // LastKept is read straight after ToMesh because it describes the most recent
                // conversion.
                Solid.KeptMap km = Solid.LastKept;
                (Part? from, int local)[] fromCopy = new (Part?, int)[r.NT];
                for (int t = 0; t < r.NT; t++)
                {
                    fromCopy[t] = (null, -1);
                    Mesh? src = km.Source[t];
                    if (src == null) { continue; }
                    // The source is found by reference among the parts' Obj meshes; faces cut from
                    // a tool or negative find no owner and stay (null, -1).
                    Part? owner = parts.FirstOrDefault(q => ReferenceEquals(q.Obj, src));
                    if (owner == null) { continue; }
                    int lt = km.Triangle[t];
                    // The result triangle's index in Obj goes through Origin to a Local triangle;
                    // for example, lt 5 with Origin[5] equal to -1 (a triangle repair made)
                    // carries nothing.
                    int localIdx = lt >= 0 && lt < owner.Origin.Length ? owner.Origin[lt] : -1;
                    if (localIdx >= 0) { fromCopy[t] = (owner, localIdx); }
                }
                // Paint is checked only when the result has one paint entry per triangle.
                if (r.P.Count == r.NT)
                {
                    List<string[]> snap = PaintSurvival.Snapshot(new List<Mesh> { r });
                    for (int t = 0; t < r.NT; t++)
                    {
                        // Triangles whose paint starts with '@' keep their snapshot entry; all
                        // others are marked "CAP".
                        if (r.P[t] != null && r.P[t][0] == '@') { continue; }
                        snap[0][t] = "CAP";
                        (Part? from, int local) = fromCopy[t];
                        if (from == null || from.Obj.P.Count == 0) { continue; }
                        string? want = WantPaint(from, local, merge, e0);
                        if (want == null) { continue; }
                        ps.Kept++;
                        // Kept counts triangles that have a wanted paint; a null result counts as
                        // Lost and a different one as Wrong.
                        if (r.P[t] != want) { if (r.P[t] == null) { ps.Lost++; } else { ps.Wrong++; } }
                    }
                    double keepS = Features.S;
                    Features.S = unit;
                    try { Features.ResolveRefs(new List<Mesh> { r }, false, true); }
                    finally { Features.S = keepS; }
                    ps.Add(PaintSurvival.Check(new List<Mesh> { r }, snap, new PaintSurvival.SourceIndex([]), unit, true));
                }
                if (!Solid.IsSolid(r, out string why))
                {
                    bo.Solid = false;
                    bo.Notes.Add(p.Name + " is not a closed solid: " + why);
                }
                // The inverse of the component matrix returns the result to the component's own
                // frame, which is the frame its model file stores.
                Mesh back = r.Transformed(StringPipeline.Invert(p.C.M));
                bo.TrianglesAfter += back.NT;
                edits.Add(new MeshEdit
                {
                    ModelFile = p.C.Path, MeshId = p.C.ObjectId, Mesh = back, OldTriangles = p.Local.NT,
                    Extras = (srcExtras, t) =>
                    {
                        // Result triangles past the map, with no owning part, or with an index
                        // beyond the part's extras get no extras.
                        if (t >= fromCopy.Length) { return null; }
                        (var from, int local) = fromCopy[t];
                        return from == null || local >= from.Extras!.Count ? null : from.Extras[local];
                    },
                });
            }
            bo.Paint = ps.Kept + ps.Split > 0 ? ps : null;
            if (merge)
            {
                foreach (Part p in parts.Skip(1))
                {
                    // After a merge the other parts' meshes get edits with no Mesh, tagged with
                    // this object's id.
                    edits.Add(new MeshEdit { ModelFile = p.C.Path, MeshId = p.C.ObjectId, OldTriangles = p.Local.NT, Objects = [o.Id] });
                }
            }
            foreach (Part n in negs)
            {
                // Each negative passed in gets an edit with no Mesh, tagged with this object's id.
                edits.Add(new MeshEdit { ModelFile = n.C.Path, MeshId = n.C.ObjectId, OldTriangles = n.Local.NT, Objects = [o.Id] });
            }
            log(string.Create(IC, $"  {bo.TrianglesBefore:N0} -> {bo.TrianglesAfter:N0} triangles, {(bo.Solid ? "closed solid(s)" : "NOT all closed")}"));
            if (bo.Paint != null) { log("  " + bo.Paint.Text); }
            foreach (string n in bo.Notes) { log("  note: " + n); }
        }
        finally { foreach (Solid s in solids) { s.Dispose(); } }
    }

    static string? WantPaint(Part p, int localTri, bool merge, int e0)
    {
        // With no per-triangle paint on the source the wanted paint is null, and the caller skips
        // that triangle.
        string? paint = p.Local.P.Count == p.Local.NT ? p.Local.P[localTri] : null;
        // This mirrors the mapping DoObject applies during a merge, so the result is compared with
        // paint that was given the same extruder.
        if (!merge || p.Extruder == e0)
        {
            return paint;
        }
        int ex = p.Extruder;
        return PaintGeo.MapStates(paint, st => st == 0 ? ex : st);
    }

    /// <summary>One tool: read, scaled, centred where asked, and every triangle painted as a hole.</summary>
    private static Mesh PlaceTool(BooleanTool t)
    {
        Mesh m = MeshFile.Read(t.Path);
        if (t.Scale != 1)
        {
            for (int i = 0; i < m.V.Count; i++) { m.V[i] *= t.Scale; }
        }
        if (t.At != null)
        {
            m.BBox(out double[] lo, out double[] hi);
            // With only [x,y] the z shift is zero, so the tool keeps its height; for example,
            // At=[10,20] and an x range of 0..4 move x by 8.
            double z = t.At.Length > 2 ? t.At[2] : (lo[2] + hi[2]) / 2;
            m.Translate(t.At[0] - (lo[0] + hi[0]) / 2, t.At[1] - (lo[1] + hi[1]) / 2, z - (lo[2] + hi[2]) / 2);
        }
        m.P.Clear();
        // Any paint the tool file had is replaced with one "HOLE" entry per triangle.
        for (int i = 0; i < m.NT; i++) { m.P.Add("HOLE"); }
        return m;
    }

    /// <summary>The object's parts' meshes brought to world and boxed together.</summary>
    private static void WorldBox(string stage, SrcObject o, List<Part> parts, out double[] lo, out double[] hi)
    {
        // Starts inverted so the first part's box sets both corners; callers pass at least one
        // part.
        lo = [double.MaxValue, double.MaxValue, double.MaxValue];
        hi = [double.MinValue, double.MinValue, double.MinValue];
        foreach (Part p in parts)
        {
            // Each part mesh is carried to world by combining its component matrix with the item
            // matrix.
            Project.GetMesh(stage, p.C).Transformed(MeshInterchange.Mul(p.C.M, o.ItemM!)).BBox(out double[] l, out double[] h);
            for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], l[i]); hi[i] = Math.Max(hi[i], h[i]); }
        }
    }
    static bool Overlaps(Mesh m, double[] lo, double[] hi)
    {
        m.BBox(out double[] a, out double[] b);
        for (int i = 0; i < 3; i++)
        {
            // Boxes that only touch on a face still count as overlapping.
            if (b[i] < lo[i] || a[i] > hi[i]) { return false; }
        }
        return true;
    }
    /// <summary>
    /// Determinant of the 3×3 formed by the first nine entries, taken three per row.
    /// </summary>
    static double Det(double[] m) => m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
    /// <summary>
    /// Null, non-numeric, zero and negative values all return the fallback.
    /// </summary>
    private static int ParseInt(string? s, int fallback) =>
        int.TryParse(s, System.Globalization.NumberStyles.Integer, IC, out int n) && n > 0 ? n : fallback;
}
