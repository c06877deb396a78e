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
