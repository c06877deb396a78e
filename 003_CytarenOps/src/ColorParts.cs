/*
 * Splits painted parts of a .3mf project into a core solid printed in the part's base filament
 * plus one colour cap per painted filament. Run extracts the project to a working folder and walks
 * each placed object's components. For every normal part with paint it splits the world-space mesh
 * with ColorDepth.Split and maps the pieces back into the part's local frame. The core replaces
 * the original mesh and each cap is added as a new part with its own extruder. Splits are cached
 * per model file and mesh id, so later instances reuse them, and every piece is grouped by object
 * and filament for optional STL output.
 */
using System.Globalization;
using System.IO.Compression;
using Cytaren.Core;
using Cytaren.Formats;
namespace Cytaren.Ops;
/// <summary>What to split and where everything goes.</summary>
public sealed class ColorPartsJob
{
    /// <summary>
    /// Run requires this file to exist and to end in .3mf.
    /// </summary>
    public string InputPath { get; set; } = "";
    /// <summary>
    /// Used only when WriteProject is set; blank or whitespace puts "&lt;input name&gt; (color
    /// parts).3mf" beside the input.
    /// </summary>
    public string? OutputPath { get; set; } = "";
    /// <summary>Millimetres printed with that filament from the part surface towards
    /// its centre; the rest of the part is plain base filament.</summary>
    public double DepthMm { get; set; } = 1.0;
    /// <summary>
    /// Blank skips STL output; otherwise one STL is written per object-and-filament group.
    /// </summary>
    public string? StlFolder { get; set; } = "";
    public bool WriteProject { get; set; } = true;
    /// <summary>Parts to split, matched case-insensitively against the object or
    /// part name. Empty: every coloured part.</summary>
    public List<string> Parts { get; set; } = new();
    /// <summary>
    /// Passed unchanged to ColorDepth.Split.
    /// </summary>
    public double GridMm { get; set; }
}
public sealed class ColorPartsResult
{
    public string Name;
    public int BaseFilament;
    /// <summary>(filament id, volume cm3) for the colour caps.</summary>
    public List<(int Filament, double Cm3)> Colors = new();
    /// <summary>
    /// Core volume as reported by the split.
    /// </summary>
    public double CoreCm3;
    /// <summary>Every solid was checked closed; <see cref="ColorPartsRun.Warnings"/> says otherwise.</summary>
    public bool Solid = true;
}
public sealed class ColorPartsRun
{
    /// <summary>
    /// Null when WriteProject is off or when no part had anything to add.
    /// </summary>
    public string? OutputPath;
    public List<ColorPartsResult> Parts = new();
    public List<string> Stls = new();
    public List<string> Warnings = new();
}
/// <summary>Splits the painted parts of a project into one solid per base filament and
/// one per depth-limited colour cap, and writes them back as plain parts the Bambu
/// slicer colours per filament.</summary>
public static class ColorPartsPipeline
{
    /// <summary>
    /// Invariant culture keeps filament numbers in part names and the one-decimal log values
    /// locale-independent.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    public static ColorPartsRun Run(ColorPartsJob job, Action<string>? log = null, CancellationToken ct = default)
    {
        // A no-op logger lets every later call skip null checks.
        log ??= _ => { };
        var inPath = Path.GetFullPath(job.InputPath);
        if (!File.Exists(inPath)) throw new FileNotFoundException("not found: " + inPath);
        // Written as a negated comparison so NaN is rejected along with zero and negatives.
        if (!(job.DepthMm > 0)) throw new ArgumentException("the depth must be above 0 mm");
        if (!inPath.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("color parts need a painted .3mf project");
        var run = new ColorPartsRun();
        if (job.WriteProject)
            run.OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
                ? Path.Combine(Path.GetDirectoryName(inPath)!, Path.GetFileNameWithoutExtension(inPath) + " (color parts).3mf")
                : Path.GetFullPath(job.OutputPath);
        PaintRefs.Reset();
        // The extraction folder is removed in the finally at the end, even when the run throws.
        var dir = StringPipeline.Extract(inPath);
        try
        {
            var objects = Project.Load(dir);
            var edits = new List<MeshEdit>();
            var adds = new List<PartAdd>();
            var done = new HashSet<string>();
            var splitCache = new Dictionary<string, List<(Mesh Mesh, int Filament, string Name)>>();
            var coreCache = new Dictionary<string, Mesh>();
            var stls = new Dictionary<string, List<Mesh>>();
            foreach (var o in objects)
            {
                // Objects without an item transform are skipped entirely.
                if (o.ItemM == null) continue;
                foreach (var c in o.Comps)
                {
                    ct.ThrowIfCancellationRequested();
                    o.Parts.TryGetValue(c.ObjectId, out var src);
                    // A part whose subtype is set to anything other than normal_part is skipped; a
                    // missing source entry or an empty subtype counts as normal.
                    if (src != null && !string.IsNullOrEmpty(src.Subtype) && src.Subtype != "normal_part") continue;
                    var name = src?.Get("name") ?? o.Name ?? c.ObjectId;
                    // Case-insensitive substring match against the part name or the object name;
                    // for example "lid" matches "Box Lid".
                    if (job.Parts.Count > 0 && !job.Parts.Any(p =>
                        name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ((o.Name ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)))
                        continue;
                    var mesh = Project.GetMesh(dir, c);
                    var fstr = src?.Get("extruder") ?? o.Extruder ?? "1";
                    // Unparsable or below-1 values fall back to filament 1; for example "0"
                    // becomes 1.
                    if (!int.TryParse(fstr, NumberStyles.Integer, IC, out var basef) || basef < 1) basef = 1;
                    var tfull = MeshInterchange.Mul(c.M, o.ItemM);
                    var oname = o.Name ?? name;
                    // Without one paint entry per triangle and at least one painted triangle, the
                    // part goes whole into the STLs under its base filament and the project is
                    // left unchanged for it.
                    if (mesh.P.Count != mesh.NT || !Enumerable.Range(0, mesh.NT).Any(t => mesh.P[t] != null))
                    {
                        Collect(stls, oname, basef, mesh.Transformed(tfull));
                        continue;
                    }
                    // Instances of the same mesh share this key, so the first one splits and the
                    // later ones take the else branch.
                    string skey = c.Path + "#" + c.ObjectId;
                    if (done.Add(skey))
                    {
                        var t = System.Diagnostics.Stopwatch.StartNew();
                        log($"{name}:");
                        var world = mesh.Transformed(tfull);
                        // An open mesh only produces a warning and fills neither cache, so later
                        // instances of it add nothing.
                        if (!Solid.IsSolid(world, out var why))
                            run.Warnings.Add($"{name} is not a closed solid - repair it first (cytaren repair): {why}");
                        else
                        {
                        var res = ColorDepth.Split(world, basef, job.DepthMm, job.GridMm,
                            s => log("  " + s));
                        var result = new ColorPartsResult { Name = name, BaseFilament = basef, CoreCm3 = res.CoreCm3 };
                        run.Parts.Add(result);
                        // Features.S is forced to 1 for ResolveRefs and restored in the finally
                        // even if it throws.
                        var s0 = Features.S;
                        Features.S = 1;
                        try
                        {
                            Features.ResolveRefs(res.Colors.Select(x => x.Mesh).Concat(new[] { res.Core }).ToList(), false, true);
                        }
                        finally { Features.S = s0; }
                        // The project stores meshes in local coordinates, so the world-space
                        // pieces are mapped back through this instance's inverted transform.
                        var inv = StringPipeline.Invert(tfull);
                        var plates = new List<(Mesh, int, string)>();
                        splitCache[skey] = plates;
                        coreCache[skey] = res.Core.Transformed(inv);
                        Collect(stls, oname, basef, res.Core);
                        foreach (var cs in res.Colors)
                        {
                            // The cap's State is its filament number.
                            result.Colors.Add((cs.State, cs.Cm3));
                            Collect(stls, oname, cs.State, cs.Mesh);
                            if (!Solid.IsSolid(cs.Mesh, out why)) { result.Solid = false; run.Warnings.Add($"{name}, filament {cs.State}: not a closed solid - {why}"); }
                            var loc = cs.Mesh.Transformed(inv);
                            var onm = name + " - filament " + cs.State.ToString(IC);
                            plates.Add((loc, cs.State, onm));
                            adds.Add(new PartAdd
                            {
                                ObjectId = o.Id, ModelFile = c.Path, Mesh = loc, Name = onm,
                                Extruder = cs.State, Transform = c.M,
                                Matrix = src?.Get("matrix"),
                            });
                        }
                        if (!Solid.IsSolid(res.Core, out why)) {
                            result.Solid = false;
                            run.Warnings.Add($"{name}, core: not a closed solid - {why}");
                        }
                        // The original mesh is replaced by the core only when there is at least
                        // one cap; OldTriangles carries the original triangle count.
                        if (res.Colors.Count > 0)
                            edits.Add(new MeshEdit { ModelFile = c.Path, MeshId = c.ObjectId, Mesh = res.Core.Transformed(inv), OldTriangles = mesh.NT });
                        log(string.Create(IC, $"  {res.Colors.Count} color part(s) {job.DepthMm:F1} mm deep and the core ({t.Elapsed.TotalSeconds:F1} s)"));
                        }
                    }
                    else
                    {
                        // A later instance reuses the cached local core and places it with its own
                        // world transform, for the STLs only; the shared mesh edit already covers
                        // it.
                        if (coreCache.TryGetValue(skey, out var coreLoc))
                            Collect(stls, oname, basef, coreLoc.Transformed(tfull));
                        if (splitCache.TryGetValue(skey, out var plates))
                            foreach (var (loc, f, onm) in plates)
                            {
                                // Each instance still gets its own cap parts, under its own object
                                // id.
                                adds.Add(new PartAdd
                                {
                                    ObjectId = o.Id, ModelFile = c.Path, Mesh = loc, Name = onm,
                                    Extruder = f, Transform = c.M,
                                    Matrix = src?.Get("matrix"),
                                });
                                Collect(stls, oname, f, loc.Transformed(tfull));
                            }
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(job.StlFolder))
            {
                Directory.CreateDirectory(job.StlFolder);
                foreach (var kv in stls)
                {
                    // Keys such as "Box - filament 2" become file names after Safe.
                    var f = Path.Combine(job.StlFolder, Safe(kv.Key) + ".stl");
                    // All pieces in one group are merged into a single mesh for the file.
                    MeshFile.Write(f, Mesh.Merge(kv.Value), kv.Key);
                    run.Stls.Add(f);
                }
                log(string.Create(IC, $"{run.Stls.Count} STL file(s) in {job.StlFolder}"));
            }
            // Warnings added after this point, such as a failed thumbnail redraw, are returned but
            // not logged.
            foreach (var w in run.Warnings) log("warning: " + w);
            if (job.WriteProject)
            {
                // With no parts to add, no project is written and any core edits are discarded.
                if (adds.Count == 0)
                {
                    log("no painted part to split - no project written");
                    run.OutputPath = null;
                }
                else
                {
                    ProjectRewrite.Write(inPath, run.OutputPath!, edits, adds: adds);
                    log($"wrote {run.OutputPath}");
                    // A redraw failure becomes a warning instead of failing the run, because the
                    // project file is already written.
                    try { PlateThumbnails.Redraw(run.OutputPath!, log); }
                    catch (Exception ex) { run.Warnings.Add($"plate pictures not redrawn: {ex.Message}"); }
                }
            }
            return run;
        }
        finally { StringPipeline.Cleanup(dir); }
    }
    static void Collect(Dictionary<string, List<Mesh>> into, string obj, int filament, Mesh plate)
    {
        // For example object "Box" and filament 3 give the key "Box - filament 3".
        var key = obj + " - filament " + filament.ToString(IC);
        if (!into.TryGetValue(key, out var list)) into[key] = list = new List<Mesh>();
        list.Add(plate);
    }
    internal static string Safe(string s)
    {
        // Every character that is invalid in a file name becomes an underscore.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
