/*
 * Cuts one solid part into a hinged chain of segments and writes the result. FlexiPipeline.Run
 * checks the job, picks an output path and builds FlexiOptions. A plain mesh file is cut whole,
 * and all segments are written back as one mesh. For a 3mf project, one part is chosen and moved
 * into plate space by its component and build-item transforms. It is cut, and each segment is
 * moved back into the part's own frame: the first replaces the original mesh and the rest are
 * added as new parts. Build does the solidity checks and fills the shared FlexiRun with joints,
 * counts and warnings.
 */
using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>Cut hinges into a model so it bends, and write the segments out as parts of their own.</summary>
public sealed class FlexiJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";

    /// <summary>
    /// Run rejects values outside 2 to 60, both ends included.
    /// </summary>
    public int Segments { get; set; } = 6;
    /// <summary>"x", "y" or an angle in degrees on the plate - the way the chain runs; empty leaves it to the builder.</summary>
    public string Axis { get; set; } = "";
    /// <summary>An angle in degrees - how far each segment can swing from its neighbour.</summary>
    public double WiggleDeg { get; set; } = 25;
    /// <summary>
    /// Passed unchanged to FlexiOptions.Clearance.
    /// </summary>
    public double ClearanceMm { get; set; } = 0.4;
    public double VerticalGapMm { get; set; } = 0.3;
    /// <summary>The part to split, matched by name; of the parts that fit, the one with the most triangles is taken.</summary>
    public string Part { get; set; } = "";
}

public sealed class FlexiRun
{
    public string? OutputPath;
    public string? PartName;
    public int Segments;
    /// <summary>
    /// Replaced by the builder's own joint list once Build runs.
    /// </summary>
    public List<FlexiJoint> Joints = new();
    /// <summary>
    /// Starts true; only Build clears it, when any segment fails the closed-solid check.
    /// </summary>
    public bool AllSolid = true;
    public List<string> Warnings = new();
}

public static class FlexiPipeline
{
    /// <summary>
    /// Used to parse the extruder text and to format segment numbers, so the current culture has no
    /// effect.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    public static FlexiRun Run(FlexiJob job, Action<string>? log = null)
    {
        // A no-op default lets every later step call log without a null check.
        log ??= _ => { };
        var path = Path.GetFullPath(job.InputPath);
        if (!File.Exists(path)) throw new FileNotFoundException("not found: " + path);
        if (job.Segments < 2 || job.Segments > 60) throw new ArgumentException("2 to 60 segments");
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The default name sits next to the input; a .3mf stays .3mf and every other extension
        // becomes .stl, so "frog.obj" gives "frog (flexi).stl".
        var run = new FlexiRun { OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
            ? Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " (flexi)" + (ext == ".3mf" ? ".3mf" : ".stl"))
            : Path.GetFullPath(job.OutputPath) };
        var opts = new FlexiOptions { Segments = job.Segments, Clearance = job.ClearanceMm, VerticalGap = job.VerticalGapMm, WiggleDeg = job.WiggleDeg, Axis = AxisOf(job.Axis) };
        // Reset before any mesh is read or built in this run.
        PaintRefs.Reset();

        if (ext != ".3mf")
        {
            var mesh = MeshFile.Read(path);
            run.PartName = Path.GetFileNameWithoutExtension(path);
            var done = Build(mesh, opts, run, log);
            // A null OutputPath tells the caller that no file was written; the reason is in
            // Warnings.
            if (done == null) { run.OutputPath = null; return run; }
            // Every segment is merged into one mesh because the non-3mf output holds a single
            // mesh.
            var all = new Core.Mesh();
            foreach (var s in done.Segments) all.Add(s);
            MeshFile.Write(run.OutputPath!, all, run.PartName);
            log($"wrote {run.OutputPath}");
            return run;
        }

        // A 3mf: cut the part with the most triangles (or the one named by Part), and write every segment back
        // as a part of its own.
        var root = StringPipeline.Extract(path);
        try
        {
            var objs = Project.Load(root).Where(o => o.ItemM != null).ToList();
            (SrcObject obj, Component comp, SrcPart? part, Core.Mesh mesh)? target = null;
            // Starting at -1 means even a part with 0 triangles can be chosen. The comparison
            // below is strict, so on a tie the first part found is kept.
            var targetVol = -1.0;
            foreach (var obj in objs)
                foreach (var c in obj.Comps)
                {
                    obj.Parts.TryGetValue(c.ObjectId, out var p);
                    // A part with no metadata or an empty subtype counts as a normal part; every
                    // other subtype is skipped.
                    if (p != null && !string.IsNullOrEmpty(p.Subtype) && p.Subtype != "normal_part") continue;
                    var name = p?.Get("name") ?? obj.Name ?? c.ObjectId;
                    // Part is a case-insensitive substring test against both the part name and the
                    // object name, so either can match.
                    if (!string.IsNullOrWhiteSpace(job.Part) && !name.Contains(job.Part, StringComparison.OrdinalIgnoreCase)
                        && !(obj.Name ?? "").Contains(job.Part, StringComparison.OrdinalIgnoreCase)) continue;
                    var m = Project.GetMesh(root, c);
                    if (m.NT <= targetVol) continue;
                    targetVol = m.NT;
                    target = (obj, c, p, m);
                }
            if (target == null) throw new ArgumentException(string.IsNullOrWhiteSpace(job.Part)
                ? "the project has no part" : $"no part is called \"{job.Part}\"");

            var (obj0, c0, p0, mesh0) = target.Value;
            run.PartName = (p0?.Get("name")) ?? obj0.Name ?? c0.ObjectId;
            // Combines the component transform with the build item's transform, so the cut happens
            // in plate space.
            double[] partTransform = MeshInterchange.Mul(c0.M, obj0.ItemM!);
            var world = mesh0.Transformed(partTransform);

            var done = Build(world, opts, run, log);
            if (done == null) { run.OutputPath = null; return run; }

            // Features.S is set to 1 only while the references are resolved, and the finally block
            // restores it even if ResolveRefs throws.
            var strS = Features.S;
            Features.S = 1;
            try
            {
                Features.ResolveRefs(done.Segments, false, true);
            }
            finally { Features.S = strS; }

            // The inverse takes the segments back into the part's own frame, where the project
            // stores its mesh.
            var untrans = StringPipeline.Invert(partTransform);
            var extrText = p0?.Get("extruder") ?? obj0.Extruder ?? "1";
            // Text that does not parse, or a value below 1, falls back to extruder 1; "0" gives 1.
            if (!int.TryParse(extrText, NumberStyles.Integer, IC, out var extr) || extr < 1) extr = 1;

            // Segment 0 stays this part; the rest are added as their own parts of that object.
            var edits = new List<MeshEdit> { new() { ModelFile = c0.Path, MeshId = c0.ObjectId,
                Mesh = done.Segments[0].Transformed(untrans), OldTriangles = mesh0.NT } };
            var extra = new List<PartAdd>();
            // Numbering shows i + 1, so the second segment is named "<part> - segment 2".
            for (int i = 1; i < done.Segments.Count; i++)
                extra.Add(new PartAdd { ObjectId = obj0.Id, ModelFile = c0.Path, Mesh = done.Segments[i].Transformed(untrans),
                    Name = run.PartName + " - segment " + (i + 1).ToString(IC), Extruder = extr,
                    Transform = c0.M, Matrix = p0?.Get("matrix") });
            ProjectRewrite.Write(path, run.OutputPath!, edits, adds: extra);
            log($"wrote {run.OutputPath}");
            // The project is already written at this point, so a failed thumbnail redraw only adds
            // a warning.
            try { PlateThumbnails.Redraw(run.OutputPath!, log); }
            catch (Exception e) { run.Warnings.Add("plate pictures not redrawn: " + e.Message); }
            return run;
        }
        finally { StringPipeline.Cleanup(root); }
    }

    /// <summary>Add the segments of one part - one solid, in its own frame - and say what came of it.</summary>
    static FlexiResult? Build(Core.Mesh world, FlexiOptions o, FlexiRun run, Action<string> log)
    {
        // An open or broken mesh stops the run here, before anything is cut.
        if (!Solid.IsSolid(world, out var why))
            throw new ArgumentException($"{run.PartName} is not a closed solid - repair it first (cytaren repair): {why}");
        log($"{run.PartName}: {o.Segments} segments");
        var done = Core.Flexi.Build(world, o, log);
        run.Joints = done.Joints;
        run.Segments = done.Segments.Count;
        // A segment that is not solid clears AllSolid. A solid segment made of more than one shell
        // only adds a warning.
        foreach (var s in done.Segments)
            if (!Solid.IsSolid(s, out var whyNot)) { run.AllSolid = false; run.Warnings.Add("a segment is not a closed solid: " + whyNot); }
            else if (s.Shells().Count > 1)
                run.Warnings.Add($"a segment is in {s.Shells().Count} pieces - part of it would print loose");
        var skipped = done.Joints.Count(j => j.Skipped != null);
        if (skipped > 0) run.Warnings.Add($"{skipped} joint(s) had no room and were left out - the segments either side stay one");
        // With fewer than two segments nothing was cut, so null is returned and Run clears
        // OutputPath.
        if (done.Segments.Count < 2)
        {
            run.Warnings.Add("no joint fits: the model needs to lie flat and be at least about 3 mm thick and 8 mm wide where it is cut");
            return null;
        }
        // Skipped joints are subtracted, so this counts only the hinges that were actually built.
        log($"  {done.Segments.Count} segments on {done.Joints.Count - skipped} hinge(s)");
        return done;
    }

    /// <summary>
    /// Turns the Axis text into a direction on the plate. Empty gives null, which leaves the choice
    /// to the builder. "x" and "y" give unit vectors, and any other text is read as degrees: "90"
    /// gives about (0, 1, 0). Text that is not a number makes double.Parse throw.
    /// </summary>
    static double[]? AxisOf(string? axis)
    {
        if (string.IsNullOrWhiteSpace(axis)) return null;
        if (axis.Equals("x", StringComparison.OrdinalIgnoreCase)) return new[] { 1.0, 0, 0 };
        if (axis.Equals("y", StringComparison.OrdinalIgnoreCase)) return new[] { 0.0, 1, 0 };
        var deg = double.Parse(axis, System.Globalization.CultureInfo.InvariantCulture) * Math.PI / 180;
        return new[] { Math.Cos(deg), Math.Sin(deg), 0.0 };   // in the plate's plane
    }
}
