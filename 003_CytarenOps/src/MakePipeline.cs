/*
 * Turns a MakeJob into a finished build. It validates the job, builds parts with Hype for the
 * "chain" shape or Art for any other shape, colors them by extruder slot, then meshes and checks
 * each part. Depending on the job, it renders previews and writes STLs, and it always packs the
 * project to the requested output path. Manifold and clearance findings collect in the result's
 * Warnings and stop the run only when StrictChecks is set. Cancellation is checked only while
 * parts are being meshed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Runs one make job: builds the parts, checks them, and writes the previews,
/// the per-color STLs and the .akliffl project.
/// </summary>
public static class MakePipeline
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static MakeResult Run(MakeJob job, Action<string>? log = null, Action<double, string>? progress = null,
                                 CancellationToken ct = default)
    {
        // Missing callbacks are replaced up front so every later log and progress call can run
        // without a null check.
        log ??= Log.Write;
        progress ??= (_, _) => { };

        // Every problem Validate reports is joined into one exception, thrown before any directory
        // or file is created.
        var problems = job.Validate();
        if (problems.Count > 0) throw new InvalidOperationException("job is not runnable: " + string.Join("; ", problems));

        var result = new MakeResult();
        var outAbs = Path.GetFullPath(job.OutputPath);
        var dir = Path.GetDirectoryName(outAbs)!;
        // The output directory is created first because the previews, the stl folder and Pack all
        // write beside the output file.
        Directory.CreateDirectory(dir);

        // ---- build the parts
        progress(0.05, "Building geometry");
        List<Part> parts;
        Cfg cfg;
        // The comparison ignores case, so "Chain" or "CHAIN" also takes this branch; any other
        // shape falls through to Art.
        if (string.Equals(job.Shape, "chain", StringComparison.OrdinalIgnoreCase))
        {
            var hc = new HypeCfg();
            // Each P or S call is passed the current default, so a key the job leaves unset keeps
            // the value HypeCfg already had.
            hc.LoopA = job.P("loopa", hc.LoopA);
            hc.LoopB = job.P("loopb", hc.LoopB);
            hc.LoopN = job.P("loopn", hc.LoopN);
            hc.LoopCx = job.P("loopx", hc.LoopCx);
            hc.LoopCy = job.P("loopy", hc.LoopCy);
            hc.HawkW = job.P("hawkw", hc.HawkW);
            hc.HawkCy = job.P("hawky", hc.HawkCy);
            hc.BanText = job.S("word", hc.BanText);
            hc.Font = job.S("font", hc.Font);
            hc.LinkPattern = job.S("links", hc.LinkPattern);
            // Skyline defaults to on: the fallback of 1 is nonzero, and any nonzero value enables
            // it.
            hc.Skyline = job.P("skyline", 1) != 0;
            hc.Backer = job.P("backer", hc.Backer);
            hc.Body = job.P("body", hc.Body);
            hc.ArtA = job.P("arta", hc.ArtA);
            hc.ArtB = job.P("artb", hc.ArtB);
            hc.Keyline = job.P("keyline", hc.Keyline);
            hc.BallW = job.P("ballw", hc.BallW);
            hc.BanH = job.P("banh", hc.BanH);
            hc.SkyW = job.P("skyw", hc.SkyW);
            hc.Chain.Pitch = job.P("pitch", hc.Chain.Pitch);
            hc.Chain.Amp = job.P("amp", hc.Chain.Amp);
            hc.Chain.A = job.P("a", hc.Chain.A);
            hc.Chain.B = job.P("b", hc.Chain.B);
            hc.Chain.P = job.P("p", hc.Chain.P);
            hc.Chain.Q = job.P("q", hc.Chain.Q);
            // The casts truncate, so a seg of 12.7 becomes 12 segments.
            hc.Chain.Seg = (int)job.P("seg", hc.Chain.Seg);
            hc.Chain.Sec = (int)job.P("sec", hc.Chain.Sec);
            parts = Hype.Build(hc, log);
            // Only the tower position reaches this Cfg; every other field stays at its default
            // when Pack receives it.
            cfg = new Cfg { TowerX = job.TowerX, TowerY = job.TowerY };
        }
        else
        {
            cfg = new Cfg();
            cfg.HeadScale = job.P("head", cfg.HeadScale);
            cfg.HeadCx = job.P("headx", cfg.HeadCx);
            cfg.HeadCy = job.P("heady", cfg.HeadCy);
            cfg.NumH = job.P("numh", cfg.NumH);
            cfg.NumCy = job.P("numy", cfg.NumCy);
            cfg.NumGap = job.P("numgap", cfg.NumGap);
            cfg.NumText = job.S("num", cfg.NumText);
            cfg.NumFont = job.S("font", cfg.NumFont);
            cfg.Scale = job.P("scale", cfg.Scale);
            cfg.Base = job.P("base", cfg.Base);
            cfg.Relief = job.P("relief", cfg.Relief);
            cfg.FrameIn = job.P("framein", cfg.FrameIn);
            cfg.FrameW = job.P("framew", cfg.FrameW);
            cfg.Soften = job.P("soften", cfg.Soften);
            cfg.Face = job.S("face", cfg.Face);
            // Any casing of "grey" is rewritten to "gray", so both spellings end up as one face
            // value.
            if (string.Equals(cfg.Face, "grey", StringComparison.OrdinalIgnoreCase)) cfg.Face = "gray";
            cfg.Socket = job.P("socket", cfg.Socket);
            cfg.TipCut = job.P("tipcut", cfg.TipCut);
            cfg.Number = job.P("number", 1) != 0;
            cfg.TowerX = job.TowerX;
            cfg.TowerY = job.TowerY;
            parts = Art.Build(cfg);
        }
        // Colors[u] goes to extruder u + 1, so Colors[0] colors every extruder-1 part. Parts on an
        // extruder without a color entry keep their own color.
        for (var u = 0; u < job.Colors.Count; u++)
        {
            var slot = u + 1;
            foreach (var part in parts.Where(p => p.Extruder == slot))
                part.Color = job.Colors[u];
        }

        // ---- geometry report + the release checks
        progress(0.35, "Triangulating");
        var finished = new List<PieceRender.Piece>();
        foreach (var part in parts)
        {
            ct.ThrowIfCancellationRequested();
            var m = part.BuildMesh();
            var manifold = m.Check();
            log($"  {part.Name,-18} ext {part.Extruder}  {manifold}  volume {m.Volume() / 1000.0:F1} cm3");
            // Both ", 0 duplicate" and ", 0 unpaired" must appear in the Check text; if either is
            // missing, the part gets a warning but is still exported.
            if (!manifold.Contains(", 0 duplicate") || !manifold.Contains(", 0 unpaired"))
                result.Warnings.Add($"{part.Name} is not a closed manifold: {manifold}");
            finished.Add(new PieceRender.Piece { M = m, C = PieceRender.Hex(part.Color) });
            // Dividing by 1000 gives the cm3 figure shown in the log, so mesh volume is taken as
            // cubic millimetres.
            result.VolumeCm3 += m.Volume() / 1000.0;
        }
        result.Parts = parts;
        // The plate size comes from the bounds of all parts merged into one mesh.
        var all = new Mesh();
        foreach (var p in parts) all.Add(p.Mesh);
        all.Bounds(out var lo, out var hi);
        // Each axis is hi minus lo; for example, x from -40 to 60 gives 100 mm.
        for (var k = 0; k < 3; k++) result.SizeMm[k] = hi[k] - lo[k];
        log($"  plate: {result.SizeMm[0]:F1} x {result.SizeMm[1]:F1} x {result.SizeMm[2]:F1} mm at x {lo[0]:F0}..{hi[0]:F0}, y {lo[1]:F0}..{hi[1]:F0}");

        progress(0.55, "Checking clearances");
        var checkLog = new List<string>();
        // The clearance threshold defaults to 1.2. Each report line is both logged and kept, so
        // the thin gaps can be scanned afterwards.
        Checks.Report(parts, job.P("warn", 1.2), s => { checkLog.Add(s); log(s); });
        foreach (var cl in checkLog)
            if (cl.IndexOf("<-- THIN", StringComparison.Ordinal) >= 0)
                result.Warnings.Add("thin gap: " + cl.Replace("<-- THIN", "").Trim());
        // In strict mode the run stops here, before any preview, STL or project is written. Each
        // warning goes on its own indented line.
        if (job.StrictChecks && result.Warnings.Count > 0)
            throw new InvalidOperationException("checks failed:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", result.Warnings));

        // ---- previews: the build's own camera
        if (job.Preview)
        {
            progress(0.7, "Rendering preview");
            // Spaces in the file stem become underscores in the preview names.
            var stem = Path.GetFileNameWithoutExtension(job.OutputPath).Replace(' ', '_');
            var bg = Color.FromArgb(255, 24, 26, 30);
            var top = Path.Combine(dir, stem + "_top.png");
            var iso = Path.Combine(dir, stem + "_iso.png");
            // The same finished pieces are rendered twice on the same dark background: 1100x1080
            // for the top view and 1200x900 for the iso view.
            PieceRender.Shaded(finished, top, 1100, 1080, 0, 86, bg);
            PieceRender.Shaded(finished, iso, 1200, 900, 0, 46, bg);
            result.Previews.Add(top);
            result.Previews.Add(iso);
            log("previews -> " + Path.GetFileName(top) + ", " + Path.GetFileName(iso));
        }

        // ---- per-color STLs
        if (job.ExportStl)
        {
            var stlDir = Path.Combine(dir, "stl");
            Directory.CreateDirectory(stlDir);
            foreach (var p in parts)
            {
                // STL files are named after their parts, so two parts with the same name write to
                // one file and the later part overwrites the earlier.
                var path = Path.Combine(stlDir, p.Name + ".stl");
                File.WriteAllBytes(path, MeshFile.StlBinary(p.Mesh, p.Name));
                result.StlFiles.Add(path);
            }
            log("per-color STLs -> " + stlDir);
        }

        // ---- the .akliffl
        progress(0.85, "Writing project");
        // With no job name, the output file name without its extension is used.
        var name = string.IsNullOrEmpty(job.Name) ? Path.GetFileNameWithoutExtension(job.OutputPath) : job.Name;
        // Colors are recorded for every shape except chain.
        var packed = Pack.Write(parts, cfg, dir, name!, job.DonorPath, finished, log, recordColors: !string.Equals(job.Shape, "chain", StringComparison.OrdinalIgnoreCase));
        var wanted = Path.GetFullPath(job.OutputPath);
        // Pack picks its own file path. If that path differs, ignoring case, from the requested
        // one, the file is moved there, replacing any file already at that path.
        if (!string.Equals(Path.GetFullPath(packed), wanted, StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(wanted)) File.Delete(wanted);
            File.Move(packed, wanted);
            packed = wanted;
        }
        result.OutputPath = packed;
        log("project -> " + packed);

        progress(1, "Done");
        return result;
    }
}

/// <summary>One color slot: internal name + hex.</summary>
public sealed class Slot
{
    /// <summary>
    /// Name is the internal slot name and Color is its hex value, both set only through the
    /// constructor.
    /// </summary>
    public string Name, Color;
    public Slot(string n, string c) { Name = n; Color = c; }
}
