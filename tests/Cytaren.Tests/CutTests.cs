/*
 * Runs the cutting pipeline on a job built in code. Job writes a 90 x 40 x 30 box as STL, imports
 * it into a project for a fixed printer profile, and adds a paint attribute to every triangle by
 * rewriting the object XML. It then opens the result as a Workspace and saves and reloads a
 * JobSettings that scales by 200 %, orients by best face and cuts across the middle of x. The
 * tests run CutPipeline.Run, the command-line entry, MateFaces and the deferred extras on that
 * job. They check pieces, pins, paint, the files written and CutCache reuse. Each test instance
 * works in its own temp folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace Cytaren.Tests;

// ScaleCut's jobs through CutPipeline: a block made in code, imported through the slicer stand-in, cut in two.
public class CutTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cytaren-cut-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static Mesh Box(double w, double d, double h)
    {
        var m = new Mesh();
        // Corner k takes x, y and z from bits 0, 1 and 2 of k, scaled by w, d and h; the twelve
        // triangles pair up on the six faces.
        for (int k = 0; k < 8; k++) m.V.AddRange([(k & 1) * w, (k >> 1 & 1) * d, (k >> 2) * h]);
        m.T.AddRange([0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);
        return m;
    }

    // The job as ScaleCut's "Save job" writes it: the block, painted with filament 2, at 200 %, cut across the
    // middle of its length, each piece printed with its cut face down.
    (Workspace ws, JobSettings js) Job()
    {
        var stl = Path.Combine(dir, "block.stl");
        MeshFile.Write(stl, Box(90, 40, 30));
        var made = ModelImport.Run(new ImportRequest { Models = [stl], Machine = "Bambu Lab X1 Carbon 0.4 nozzle" },
            output: Path.Combine(dir, "block.3mf"));
        var painted = Path.Combine(dir, "painted.3mf");
        using (var src = ZipFile.OpenRead(made.ProjectPath))
        using (var dst = ZipFile.Open(painted, ZipArchiveMode.Create))
            foreach (var e in src.Entries)
            {
                using var r = new StreamReader(e.Open());
                var text = r.ReadToEnd();
                // Only mesh entries under 3D/Objects/ are changed: each self-closing triangle tag
                // gains a paint_color attribute. Every other entry is copied unchanged as text.
                if (e.FullName.StartsWith("3D/Objects/")) text = Regex.Replace(text, "<triangle ([^/]*)/>", "<triangle $1 paint_color=\"8\"/>");
                using var w = new StreamWriter(dst.CreateEntry(e.FullName).Open());
                w.Write(text);
            }
        var ws = Workspace.Open(painted, null);
        var js = new JobSettings { ScaleMode = ScaleMode.PercentOfCurrent, ScaleValue = 200, Orientation = OrientMode.BestFace,
            OutputPath = Path.Combine(dir, "cut.3mf") };
        js.ApplyPrinter(ws.Printer);
        js.SyncObjects(ws);
        var info = ws.Info(ws.Objects[0].Id);
        // The plane sits on axis 0 at the midpoint of the object's x extent reported by Info.
        js.Objects[0].Planes.Add(new PlaneSpec { Axis = 0, Pos = (info.Mn[0] + info.Mx[0]) / 2 });
        var file = Path.Combine(dir, "job.json");
        // Saving and reloading hands back the job as read from disk, so every test also goes
        // through the JSON round trip.
        js.Save(file);
        return (ws, JobSettings.Load(file));
    }

    [Fact]
    public void BuildWritesAScaledCutProjectThatPassesItsCheck()
    {
        var (ws, js) = Job();
        // A settings project that can't be read gives way to the project's own settings.
        js.SettingsSourcePath = Path.Combine(dir, "broken.3mf");
        File.WriteAllText(js.SettingsSourcePath, "not a zip");
        // True here writes the output file; the preview test passes false and no file appears.
        var res = CutPipeline.Run(ws, js, Path.Combine(dir, "preview"), true, null, null, default);

        var pieces = res.Pieces.Where(p => !p.IsPins).ToList();
        Assert.Equal(2, pieces.Count);
        // Each piece is 90 mm tall: the block is 180 mm long at 200 %, halved, then stood on its
        // cut face.
        Assert.All(pieces, p => Assert.Equal(90, p.SizeZ, 0.5));
        Assert.All(pieces, p => Assert.True(p.Plate >= 0 && p.SizeZ <= js.MaxHeight));
        Assert.Empty(res.Unplaced);
        var pair = Assert.Single(res.Pairs);
        Assert.NotEmpty(pair.Pins);
        // Each pin leaves a hole in both pieces of its pair, so half the holes equals the pin
        // count.
        Assert.Equal(pair.Pins.Count, pieces.Sum(p => p.Holes) / 2);
        Assert.Contains(res.Pieces, p => p.IsPins);
        Assert.True(res.PaintCheck.Ok && res.PaintCheck.Split > 0, res.PaintCheck.Text);

        var check = Verifier.Run(js.OutputPath, js, null);
        Assert.True(check.Errors == 0, string.Join("\n", check.Lines));
        // Three objects: the two pieces plus the separate pins object.
        Assert.Equal(3, Workspace.Open(js.OutputPath, null).Objects.Count);
        Assert.True(File.Exists(Path.ChangeExtension(js.OutputPath, ".assembly.txt")));
        // No assembled view is written unless WriteAssembledView is set, which the next test does.
        Assert.False(File.Exists(Path.ChangeExtension(js.OutputPath, ".assembled.3mf")));
    }

    [Fact]
    public void TheAssembledViewPutsEveryPieceBackInThePlaceItHasInTheModel()
    {
        var (ws, js) = Job();
        var info = ws.Info(ws.Objects[0].Id);
        // A second plane 20 mm from the low x end adds a third piece.
        js.Objects[0].Planes.Add(new PlaneSpec { Axis = 0, Pos = info.Mn[0] + 20 });
        js.WriteAssembledView = true;
        js.SourcePath = ws.SourcePath;
        var file = Path.Combine(dir, "three.json");
        js.Save(file);
        // A return of 0 means the cut command succeeded; --output names the same path the job
        // holds.
        Assert.Equal(0, Cytaren.Cli.Program.Main(["cut", "--job", file, "--output", js.OutputPath]));

        var root = Path.Combine(dir, "assembled");
        ZipFile.ExtractToDirectory(Path.ChangeExtension(js.OutputPath, ".assembled.3mf"), root);
        var objs = Project.Load(root);
        Assert.Equal(3, objs.Count);
        // Each component's mesh goes through its own transform and then its item's, which gives
        // its place in the assembled model.
        var placed = objs.SelectMany(o => o.Comps.Select(c => Project.GetMesh(root, c).Transformed(c.M).Transformed(o.ItemM))).ToList();
        Assert.All(placed, m => Assert.Equal(0, m.OpenEdges()));
        // The union of all bounding boxes must match the whole scaled block, showing the pieces
        // sit back where they were cut from.
        var lo = new[] { 1e9, 1e9, 1e9 }; var hi = new[] { -1e9, -1e9, -1e9 };
        foreach (var m in placed)
        {
            m.BBox(out var a, out var b);
            for (int k = 0; k < 3; k++) { lo[k] = Math.Min(lo[k], a[k]); hi[k] = Math.Max(hi[k], b[k]); }
        }
        // the 90 x 40 x 30 block at 200 %
        Assert.Equal(new[] { 180.0, 80, 60 }, Enumerable.Range(0, 3).Select(k => Math.Round(hi[k] - lo[k], 1)));
    }

    [Fact]
    public void PreviewWritesNothingAndTheSameJobAgainIsTakenWhole()
    {
        var (ws, js) = Job();
        var cache = new CutCache();
        var how = new RunOptions { Cache = cache };
        var first = CutPipeline.Run(ws, js, Path.Combine(dir, "preview"), false, null, null, default, how);
        Assert.False(File.Exists(js.OutputPath));
        // One cut computed on the first run.
        Assert.Equal(1, cache.Cut);
        Assert.True(first.Extras.PlatesDrawn && first.Extras.ThinWallsChecked);
        Assert.True(File.Exists(Path.Combine(dir, "preview", "plate_1_iso.png")));

        var again = CutPipeline.Run(ws, js, Path.Combine(dir, "preview"), false, null, null, default, how);
        Assert.True(cache.ReusedWhole);
        // The same job with the same cache: ReusedWhole and reference equality show the second run
        // recomputed nothing.
        Assert.Same(first, again);
    }

    [Fact]
    public void MateFacesListTheCutFaceAndLockingKeepsThePins()
    {
        var (ws, js) = Job();
        var face = Assert.Single(MateFaces.For(ws, js, js.Objects[0].ObjectId));
        Assert.NotEmpty(face.Auto);
        Assert.Null(face.Why(face.Auto[0].U, face.Auto[0].V, face.Auto[0].Size, null, out _));

        var res = CutPipeline.Run(ws, js, Path.Combine(dir, "preview"), false, null, null, default, new RunOptions { DeferExtras = true });
        // LockConnectors returns 1 for the single pair and copies its pin positions into the job's
        // Mates.
        Assert.Equal(1, CutPipeline.LockConnectors(js, res));
        var locked = Assert.Single(js.Objects[0].Mates!).Pins;
        var pins = res.Pairs[0].Pins;
        Assert.Equal(pins.Select(p => (p.U, p.V)), locked.Select(p => (p.U, p.V)));
    }

    [Fact]
    public void ExtrasDrawThePlatesAndCheckTheWallsAfterTheResult()
    {
        var (ws, js) = Job();
        var res = CutPipeline.Run(ws, js, Path.Combine(dir, "preview"), false, null, null, default, new RunOptions { DeferExtras = true });
        // With DeferExtras neither plate pictures nor thin-wall checks have run; the two calls
        // below fill them in on the same result.
        Assert.False(res.Extras.PlatesDrawn || res.Extras.ThinWallsChecked);
        CutPipeline.DrawPlates(res, js, null, default);
        CutPipeline.CheckThinWalls(res, js, null, default);
        Assert.True(File.Exists(Path.Combine(res.PreviewDir, "plate_1_iso.png")));
        Assert.True(res.Extras.ThinWallsChecked);
        Assert.Null(res.Extras.ThinWallNote);
    }

    [Fact]
    public void AJobThatCannotBeCutSaysWhy()
    {
        var (ws, js) = Job();
        js.ScaleValue = 0;
        // CheckJob rejects a zero scale value with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => CutPipeline.CheckJob(ws, js));
    }
}
