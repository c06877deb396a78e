using System.Diagnostics;
using System.Globalization;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>Hollow a model into a shell with a given wall, then report anything inside that starts in mid-air (hollow).</summary>
public sealed class HollowJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>Names - empty hollows every part in the file.</summary>
    public List<string> Parts { get; set; } = new();
    public double WallMm { get; set; } = 2.0;
    public double VoxelMm { get; set; }
    public int DrainHoles { get; set; }
    public double DrainDiaMm { get; set; } = 4.0;
    public double LedHoleDiaMm { get; set; }
    public double[]? LedAt { get; set; }
    public bool OpenBottom { get; set; }
    public bool SelfSupporting { get; set; } = true;
    public double FilamentDensity { get; set; } = 1.24;
}

/// <summary>One part of a hollowed 3MF: what the math made of it, or why it was left out.</summary>
public sealed class HollowedPart
{
    public string ModelFile = null!;
    public string MeshId = null!;
    public string Name = null!;
    public HollowResult? Result;
    /// <summary>The part back in its own frame, ready to swap into the model's components.</summary>
    public Core.Mesh? Mesh;
    public int OldTriangles;
    public double SolidCm3Before, SolidCm3After;
    /// <summary>MeshDoctor.Repair's words, when the part was repaired first.</summary>
    public string? Repaired;
    public PaintSurvival.Report? Paint;
    public string? Skipped;
    /// <summary>For each result triangle, the index of the source triangle it came from - -1 for faces
    /// with no source face (new cut faces, and faces a repair synthesized).</summary>
    public int[]? KeptFrom;
    public bool Solid = true;
    public List<Floating.Island> NewFloating = new();
}

public sealed class HollowRun
{
    public string? OutputPath;
    public List<HollowedPart> Parts = new();
    public List<string> Warnings = new();
    /// <summary>
    /// Only parts that were hollowed count; skipped parts add 0.
    /// </summary>
    public double SavedCm3 => Parts.Sum(p => p.Result == null ? 0 : p.SolidCm3Before - p.SolidCm3After);
}

/// <summary>Hollow every part of a model or project with Core.Hollow and write the result (hollow).</summary>
public static class HollowPipeline
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static HollowRun Run(HollowJob job, Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        var path = Path.GetFullPath(job.InputPath);
        if (!File.Exists(path)) throw new FileNotFoundException("not found: " + path);
        if (job.WallMm <= 0) throw new ArgumentException("the wall must be thicker than 0 mm");
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Unlike flexi, the output keeps the input's extension.
        var run = new HollowRun { OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
            ? Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " (hollow)" + ext)
            : Path.GetFullPath(job.OutputPath) };
        PaintRefs.Reset();
        Core.Solid.ResetSources();

        if (ext != ".3mf")
        {
            var mesh = MeshFile.Read(path);
            // A single mesh file has one mesh, always given id "1".
            var hp = new HollowedPart { ModelFile = Path.GetFileName(path), MeshId = "1", Name = Path.GetFileNameWithoutExtension(path) };
            run.Parts.Add(hp);
            // The identity transform is a 3x3 matrix followed by a zero translation, so the part
            // stays in its file's frame.
            HollowOne(hp, mesh, Identity(), job, log);
            if (hp.Result == null) { log("nothing hollowed - no file written"); run.OutputPath = null; return run; }
            MeshFile.Write(run.OutputPath!, hp.Mesh!, hp.Name);
            log($"wrote {run.OutputPath}");
            return run;
        }

        var root = StringPipeline.Extract(path);
        try
        {
            var builds = Project.Load(root);
            var done = new HashSet<string>();
            foreach (var obj in builds.Where(o => o.ItemM != null))
                foreach (var comp in obj.Comps)
                {
                    // A cancel throws here before anything is written. The finally block still
                    // removes the extracted folder.
                    ct.ThrowIfCancellationRequested();
                    // Supports, modifiers and other non-model parts are left alone.
                    obj.Parts.TryGetValue(comp.ObjectId, out var meta);
                    if (meta != null && !string.IsNullOrEmpty(meta.Subtype) && meta.Subtype != "normal_part") continue;
                    var key = comp.Path + "#" + comp.ObjectId;
                    // A mesh shared by several components is hollowed only once, with the
                    // transform of the first one found.
                    if (!done.Add(key)) continue;
                    var name = meta?.Get("name") ?? obj.Name ?? comp.ObjectId;
                    // Any listed name matches case-insensitively as a substring. The object name
                    // is only a fallback for a missing part name.
                    if (job.Parts.Count > 0 && !job.Parts.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase))) continue;

                    var mesh = Project.GetMesh(root, comp);
                    var M = MeshInterchange.Mul(comp.M, obj.ItemM!);
                    var hp = new HollowedPart { ModelFile = comp.Path, MeshId = comp.ObjectId, Name = name };
                    run.Parts.Add(hp);
                    HollowOne(hp, mesh, M, job, log);
                }

            var kept = run.Parts.Where(p => p.Result != null).ToList();
            if (kept.Count == 0) { log("nothing hollowed - no file written"); run.OutputPath = null; return run; }
            var edits = kept.Select(p => new MeshEdit
            {
                ModelFile = p.ModelFile, MeshId = p.MeshId, Mesh = p.Mesh!, OldTriangles = p.OldTriangles,
                // Each kept face takes the extras of the source face it came from; new faces get none.
                Extras = (src, t) => p.KeptFrom != null && t < p.KeptFrom.Length && p.KeptFrom[t] >= 0 && p.KeptFrom[t] < src.Count ? src[p.KeptFrom[t]] : null,
            }).ToList();
            ProjectRewrite.Write(path, run.OutputPath!, edits);
            log($"wrote {run.OutputPath}");
            return run;
        }
        finally { StringPipeline.Cleanup(root); }
    }

    static double[] Identity() => new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

    static void HollowOne(HollowedPart hp, Core.Mesh local, double[] M, HollowJob job, Action<string> log)
    {
        var sw = Stopwatch.StartNew();
        // This is the source count, taken before repair or hollowing changes the mesh.
        hp.OldTriangles = local.NT;
        // The work happens in plate space, so the wall, the bottom and mid-air checks are measured
        // as printed.
        var part = local.Transformed(M);
        // A part that is not a closed solid is repaired first; where each repaired face came from is kept,
        // so the faces can still be traced back to the source.
        int[]? carry = null;
        if (!Core.Solid.IsSolid(part, out var why))
        {
            var fixes = Core.MeshDoctor.Repair(part);
            var strS = Features.S;
            Features.S = 1;
            try { Features.ResolveRefs(new List<Core.Mesh> { fixes.Mesh }, false, true); }
            finally { Features.S = strS; }
            if (!Core.Solid.IsSolid(fixes.Mesh, out why))
            {
                hp.Skipped = "not a closed solid even after repair: " + why;
                log($"{hp.Name}: skipped - {hp.Skipped}");
                return;
            }
            hp.Repaired = fixes.Text;
            // Where each face of the repaired mesh was before it - the faces MeshDoctor made are synthesized.
            carry = fixes.How.Select((h, t) => h is RepairedHow.Kept or RepairedHow.Moved ? fixes.Origin[t] : -1).ToArray();
            part = fixes.Mesh;
            log($"{hp.Name}: repaired first - {fixes.Text}");
        }
        // Abs keeps an inverted mesh from giving a negative volume. mm³ / 1000 = cm³, so a 20 mm
        // cube is 8.0 cm³.
        hp.SolidCm3Before = Math.Abs(part.Volume()) / 1000.0;
        var options = new HollowOptions { WallMm = job.WallMm, VoxelMm = job.VoxelMm, DrainHoles = job.DrainHoles,
            DrainDiaMm = job.DrainDiaMm, LedHoleDiaMm = job.LedHoleDiaMm, LedAt = job.LedAt, OpenBottom = job.OpenBottom, SelfSupporting = job.SelfSupporting };
        log($"{hp.Name}:");
        var result = Core.Hollow.Run(part, options, s => log("  " + s));
        foreach (var w in result.Warnings) log("  note: " + w);
        if (result.Cavity == null)
        {
            hp.Skipped = result.Warnings.FirstOrDefault() ?? "nothing to hollow";
            return;
        }
        hp.Result = result;
        var after = result.Mesh;
        // Map every result face back to the source face it came from.
        var fromTrim = new int[after.NT];
        // Core.Solid.LastKept must still describe this Hollow.Run result, so nothing may run
        // between the two.
        if (result.Drilled && Core.Solid.LastKept != null)
            for (int i = 0; i < after.NT; i++)
                fromTrim[i] = Core.Solid.LastKept.Triangle[i] >= 0 && Core.Solid.LastKept.Triangle[i] < part.NT ? Core.Solid.LastKept.Triangle[i] : -1;
        else
            for (int i = 0; i < after.NT; i++) fromTrim[i] = i < part.NT ? i : -1;
        if (carry != null)
            for (int t = 0; t < fromTrim.Length; t++) if (fromTrim[t] >= 0) fromTrim[t] = carry[fromTrim[t]];
        hp.KeptFrom = fromTrim;
        // There is paint to check only if P has one entry per triangle and at least one is set.
        bool carries = local.P.Count == local.NT && Enumerable.Range(0, local.NT).Any(t => local.P[t] != null);
        if (after.P.Count == after.NT)
        {
            var report = new PaintSurvival.Report();
            var before = PaintSurvival.Snapshot(new List<Core.Mesh> { after });
            for (int i = 0; i < after.NT; i++)
            {
                var after1 = after.P[i];
                if (after1 == null || after1[0] != '@')
                {
                    // Faces whose value does not start with '@' are marked "CAP" in the snapshot.
                    // They are then compared with the source face they came from: an empty value
                    // counts as lost, a different one as wrong.
                    before[0][i] = "CAP";
                    if (!carries) continue;
                    int t = fromTrim[i];
                    var wasMade = t < 0 ? null : local.P[t];
                    if (wasMade == null) continue;
                    report.Kept++;
                    if (after1 == wasMade) continue;
                    if (after1 == null) report.Lost++; else report.Wrong++;
                }
            }
            var strS = Features.S;
            Features.S = 1;
            try { Features.ResolveRefs(new List<Core.Mesh> { after }, false, true); }
            finally { Features.S = strS; }
            // Check runs after ResolveRefs against the snapshot taken before it.
            if (carries) { report.Add(PaintSurvival.Check(new List<Core.Mesh> { after }, before, new PaintSurvival.SourceIndex(Array.Empty<Core.Mesh>()), 1.0, true)); hp.Paint = report; }
        }
        hp.Solid = Core.Solid.IsSolid(after, out var whyNot);
        hp.SolidCm3After = Math.Abs(after.Volume()) / 1000.0;
        // Back into the part's own frame.
        hp.Mesh = after.Transformed(StringPipeline.Invert(M));
        // The cavity share is 1 minus after over before, so 100 -> 30 cm³ shows 70%. A zero
        // "before" shows 0 instead of dividing by zero.
        log(string.Create(IC, $"  solid volume {hp.SolidCm3Before:F1} -> {hp.SolidCm3After:F1} cm3 ({(hp.SolidCm3Before > 0 ? 1 - hp.SolidCm3After / hp.SolidCm3Before : 0):P0} of it now a cavity), {(hp.Solid ? "a closed solid" : "NOT a closed solid: " + whyNot)}{(result.Drilled ? ", openings cut exactly" : "")} ({sw.Elapsed.TotalSeconds:F1} s)"));
        if (hp.Paint != null) log("  " + hp.Paint.Text);

        // Islands that start in mid-air inside the hollowed part but not in the solid one, sliced every 0.2 mm.
        var sw2 = Stopwatch.StartNew();
        // Both meshes are sliced with the same settings, so only islands the hollowing created are
        // reported.
        var had = Floating.Find(part, 0.2, 0.01, 0.05);
        var now = Floating.Find(after, 0.2, 0.01, 0.05);
        // Islands count as the same if they share a 0.2 mm layer and a whole-mm X and Y. Z 3.05, X
        // 10.4 gives "15:10:…".
        static string key(Floating.Island f) => $"{Math.Round(f.Z / 0.2)}:{Math.Round(f.X)}:{Math.Round(f.Y)}";
        var before2 = new HashSet<string>(had.Select(key));
        hp.NewFloating = now.Where(f => !before2.Contains(key(f))).ToList();
        if (hp.NewFloating.Count == 0)
            log(string.Create(IC, $"  nothing inside starts in mid-air, sliced every 0.2 mm ({sw2.Elapsed.TotalSeconds:F1} s) - on intricate sculptures Bambu Studio may still flag tiny tips inside the cavity"));
        else
            log(string.Create(IC, $"  {hp.NewFloating.Count} island(s) inside now start in mid-air - Bambu Studio will call it floating regions; the largest {hp.NewFloating.OrderByDescending(f => f.Area).First()}"));
    }
}

/// <summary>Settings for checking meshes that are not closed solids and repairing them (repair).</summary>
public sealed class RepairJob
{
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public int MaxHoleEdges { get; set; }
    /// <summary>Near-touching corners within this distance become one.</summary>
    public double WeldTolerance { get; set; } = 1e-4;
    public double SnapTolerance { get; set; } = 0.05;
    /// <summary>Only check, and change nothing.</summary>
    public bool CheckOnly { get; set; }
    public string? MapPath { get; set; }
}

/// <summary>One mesh as the repair check found it.</summary>
public sealed class RepairedPart
{
    public string ModelFile = null!;
    public string MeshId = null!;
    public string Name = null!;
    public string Key => ModelFile + "#" + MeshId;
    public MeshReport Before = null!;
    public MeshReport? After;
    public MeshDoctor.RepairResult? Result;
    /// <summary>What the mending cost the file's paint and other references.</summary>
    public PaintSurvival.Report? Paint;
    /// <summary>Why the part still is not one closed body - null when it is.</summary>
    public string? WhyNotSolid;
    public bool Solid = true;
    /// <summary>How many face attributes the mending dropped.</summary>
    public int AttrsDropped;
}

public sealed class RepairRun
{
    public string? OutputPath;
    public string? MapPath;
    public List<RepairedPart> Parts = new();
    public List<string> Warnings = new();
    /// <summary>
    /// This looks only at the state before any repair.
    /// </summary>
    public bool AnyProblem => Parts.Any(p => !p.Before.Clean);
    /// <summary>
    /// After is used when present, otherwise Before. An empty list counts as all fixed.
    /// </summary>
    public bool AllFixed => Parts.All(p => (p.After ?? p.Before).Clean && p.Solid);
    public bool PaintOk => Parts.All(p => p.Paint == null || p.Paint.Ok);
}

/// <summary>Check every mesh of a model or project with MeshDoctor and mend the ones that are not closed solids (repair).</summary>
public static class RepairPipeline
{
    public static RepairRun Run(RepairJob job, Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        var path = Path.GetFullPath(job.InputPath);
        if (!File.Exists(path)) throw new FileNotFoundException("not found: " + path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Like hollow, the output keeps the input's extension; a check alone writes nothing.
        var run = new RepairRun { OutputPath = job.CheckOnly ? null : string.IsNullOrWhiteSpace(job.OutputPath)
            ? Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " (repaired)" + ext)
            : Path.GetFullPath(job.OutputPath) };
        if (!string.IsNullOrEmpty(job.MapPath)) run.MapPath = Path.GetFullPath(job.MapPath);
        var options = new RepairOptions { WeldTolerance = job.WeldTolerance, SnapTolerance = job.SnapTolerance, MaxHoleEdges = job.MaxHoleEdges };
        PaintRefs.Reset();
        Core.Solid.ResetSources();
        var rows = new List<(Core.Mesh Before, MeshDoctor.RepairResult? Result)>();

        if (ext != ".3mf")
        {
            var mesh = MeshFile.Read(path);
            var rp = new RepairedPart { ModelFile = Path.GetFileName(path), MeshId = "1", Name = Path.GetFileNameWithoutExtension(path) };
            run.Parts.Add(rp);
            var fixedMesh = RepairOne(rp, mesh, Identity, job, options, log);
            rows.Add((mesh, rp.Result));
            if (fixedMesh != null) MeshFile.Write(run.OutputPath!, fixedMesh, rp.Name);
        }
        else
        {
            var root = StringPipeline.Extract(path);
            try
            {
                var edits = new List<MeshEdit>();
                var done = new HashSet<string>();
                foreach (var obj in Project.Load(root).Where(o => o.ItemM != null))
                    foreach (var comp in obj.Comps)
                    {
                        ct.ThrowIfCancellationRequested();
                        // A mesh shared by several components is checked once, with the transform of the first one found.
                        if (!done.Add(comp.Path + "#" + comp.ObjectId)) continue;
                        obj.Parts.TryGetValue(comp.ObjectId, out var meta);
                        var local = Project.GetMesh(root, comp);
                        var M = MeshInterchange.Mul(comp.M, obj.ItemM!);
                        var rp = new RepairedPart { ModelFile = comp.Path, MeshId = comp.ObjectId, Name = meta?.Get("name") ?? obj.Name ?? comp.ObjectId };
                        run.Parts.Add(rp);
                        var part = local.Transformed(M);
                        var fixedMesh = RepairOne(rp, part, M, job, options, log);
                        rows.Add((part, rp.Result));
                        if (fixedMesh == null) continue;
                        var carry = Carry(rp.Result!);
                        edits.Add(new MeshEdit
                        {
                            ModelFile = rp.ModelFile, MeshId = rp.MeshId, Mesh = fixedMesh, OldTriangles = local.NT,
                            // Faces kept or moved take the extras of their source face; turned and new faces get none.
                            Extras = (src, t) => t < carry.Length && carry[t] >= 0 && carry[t] < src.Count ? src[carry[t]] : null,
                        });
                    }
                if (edits.Count > 0) ProjectRewrite.Write(path, run.OutputPath!, edits);
            }
            finally { StringPipeline.Cleanup(root); }
        }

        if (run.Parts.All(p => p.Result == null)) run.OutputPath = null;
        log(run.OutputPath != null ? $"wrote {run.OutputPath}" : run.AnyProblem ? "checked only - no file written" : "nothing to repair - no file written");
        if (run.MapPath != null) Draw(rows, run.MapPath, Path.GetFileName(path), log);
        return run;
    }

    static readonly double[] Identity = [1.0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0];

    // Where each face of the repaired mesh was before it - the faces MeshDoctor turned or made have no source.
    static int[] Carry(MeshDoctor.RepairResult r) => r.How.Select((h, t) => h is RepairedHow.Kept or RepairedHow.Moved ? r.Origin[t] : -1).ToArray();

    /// <summary>Diagnoses one part in plate space and, unless the job only checks, mends it; returns the mended mesh
    /// back in its own frame, or null when it was left as it was.</summary>
    static Core.Mesh? RepairOne(RepairedPart rp, Core.Mesh part, double[] M, RepairJob job, RepairOptions options, Action<string> log)
    {
        rp.Before = MeshDoctor.Diagnose(part);
        rp.Solid = Core.Solid.IsSolid(part, out var why);
        rp.WhyNotSolid = rp.Solid ? null : why;
        log($"{rp.Name}: {rp.Before.Text}{(rp.Solid ? "" : " - not a closed solid: " + why)}");
        if (job.CheckOnly || rp.Before.Clean && rp.Solid) return null;

        var fixes = MeshDoctor.Repair(part, options);
        var strS = Features.S;
        Features.S = 1;
        try { Features.ResolveRefs(new List<Core.Mesh> { fixes.Mesh }, false, true); }
        finally { Features.S = strS; }
        rp.Result = fixes;
        rp.After = MeshDoctor.Diagnose(fixes.Mesh);
        rp.Solid = Core.Solid.IsSolid(fixes.Mesh, out why);
        rp.WhyNotSolid = rp.Solid ? null : why;
        // Painted or otherwise marked source faces that no face of the result comes from.
        var from = new HashSet<int>(fixes.Origin);
        rp.AttrsDropped = Enumerable.Range(0, part.NT).Count(t => !from.Contains(t) && (part.P.Count == part.NT && part.P[t] != null || part.OtherAt(t) != null));
        if (part.P.Count == part.NT && part.P.Any(p => p != null))
        {
            // Every kept or moved face must still carry its source face's paint.
            var carry = Carry(fixes);
            rp.Paint = new PaintSurvival.Report();
            for (int t = 0; t < fixes.Mesh.NT; t++)
            {
                var want = carry[t] < 0 ? null : part.P[carry[t]];
                if (want == null) continue;
                rp.Paint.Kept++;
                var now = fixes.Mesh.P.Count == fixes.Mesh.NT ? fixes.Mesh.P[t] : null;
                if (now == want) continue;
                if (now == null) rp.Paint.Lost++; else rp.Paint.Wrong++;
            }
        }
        log($"  repaired: {fixes.Text}{(rp.Solid ? "" : " - still not a closed solid: " + why)}");
        if (rp.AttrsDropped > 0) log($"  {rp.AttrsDropped} painted face(s) dropped with the faces they were on");
        if (rp.Paint != null) log("  " + rp.Paint.Text);
        return fixes.Mesh.Transformed(StringPipeline.Invert(M));
    }

    static readonly (MeshProblem Flag, System.Drawing.Color Color, string Name)[] Keys =
    [
        (MeshProblem.Open, System.Drawing.Color.Red, "open edges"), (MeshProblem.NonManifold, System.Drawing.Color.Orange, "edges on 3+ faces"),
        (MeshProblem.Flipped, System.Drawing.Color.Magenta, "wound opposite ways"), (MeshProblem.InsideOut, System.Drawing.Color.RoyalBlue, "inside out"),
        (MeshProblem.Degenerate, System.Drawing.Color.Brown, "collapsed"), (MeshProblem.Doubled, System.Drawing.Color.Purple, "doubled"),
    ];
    static readonly System.Drawing.Color FilledColor = System.Drawing.Color.LimeGreen;

    /// <summary>The problem faces of every part before, and where repairs were made the faces still wrong or filled after.</summary>
    static void Draw(List<(Core.Mesh Before, MeshDoctor.RepairResult? Result)> parts, string file, string caption, Action<string> log)
    {
        System.Drawing.Color[] tint(Core.Mesh m, MeshReport r, RepairedHow[]? how)
        {
            var colors = new System.Drawing.Color[m.NT];
            for (int t = 0; t < m.NT; t++)
                colors[t] = r.Problems.TryGetValue(t, out var p) ? Keys.First(k => p.HasFlag(k.Flag)).Color
                    : how != null && how[t] == RepairedHow.Filled ? FilledColor : System.Drawing.Color.Empty;
            return colors;
        }
        var rows = new List<ErrorMap.Row> { new() { Title = "before repair" } };
        foreach (var (m, _) in parts) rows[0].Layers.Add(new() { M = m, Tri = tint(m, MeshDoctor.Diagnose(m), null) });
        if (parts.Any(p => p.Result != null))
        {
            rows.Add(new() { Title = "after repair" });
            foreach (var (m, r) in parts)
                rows[1].Layers.Add(r == null ? new() { M = m, Tri = tint(m, MeshDoctor.Diagnose(m), null) }
                    : new() { M = r.Mesh, Tri = tint(r.Mesh, MeshDoctor.Diagnose(r.Mesh), r.How) });
        }
        ErrorMap.Render(file, rows, Keys.Select(k => (k.Color, k.Name)).Append((FilledColor, "filled")).ToList(), caption);
        log("map: " + file);
    }
}
