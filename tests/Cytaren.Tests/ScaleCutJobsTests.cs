/*
 * Tests that run the cut job the way the studio window does. Each test writes box meshes to an
 * STL, imports it into a 3MF project and opens that project with a fresh job through OpenModel and
 * Open. It then changes the job's scale, planes or connectors and builds pieces through
 * CutPipeline, checking their count and size. Rewritten and WithItems make altered copies of a
 * project so an object can start scaled, turned or moved. Each test gets its own temporary folder,
 * which Dispose deletes.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace Cytaren.Tests;

// ScaleCut's jobs through the Ops calls its window's handlers make (StudioWindow*.cs), on blocks made in code.
public class ScaleCutJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and nothing
    /// carries over between tests.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("cytaren-scjobs-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static Mesh Box(double x, double y, double z, double w, double d, double h)
    {
        var m = new Mesh();
        // Bits of k pick the corner: bit 0 adds w, bit 1 adds d, bit 2 adds h. For example, k = 5
        // (binary 101) gives (x + w, y, z + h).
        for (int k = 0; k < 8; k++) m.V.AddRange([x + (k & 1) * w, y + (k >> 1 & 1) * d, z + (k >> 2) * h]);
        // Twelve triangles, two for each of the box's six faces, given as indices into the eight
        // corners above.
        m.T.AddRange([0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);
        return m;
    }

    // File > Open a model (OpenModels): the model made into a project, opened as LoadWorkspace opens it with a fresh job.
    (Workspace ws, JobSettings js) OpenModel(string name, params Mesh[] shells)
    {
        var stl = Path.Combine(dir, name + ".stl");
        // All shells go into one STL, so several boxes become one object; the two-post test relies
        // on this.
        MeshFile.Write(stl, Mesh.Merge(shells));
        var made = ModelImport.Run(new ImportRequest { Models = [stl], Machine = "Bambu Lab X1 Carbon 0.4 nozzle" }, null, default, null,
            Path.Combine(dir, name + ".3mf"));
        // The fresh job's other settings start at their defaults; only the wipe tower corner is
        // set here.
        return Open(made.ProjectPath, new JobSettings { TowerCorner = TowerCorner.BackLeft }, true);
    }

    static (Workspace, JobSettings) Open(string path, JobSettings job, bool freshJob)
    {
        // The third argument is true for a fresh job; otherwise it follows the job's
        // ObjectsAsPlaced, which the fresh branch below sets to true.
        var w = Workspace.Open(path, null, freshJob || job.ObjectsAsPlaced);
        // Only a fresh job takes its printer, import record and output path from the project. A
        // loaded job keeps its own.
        if (freshJob)
        {
            job.SourcePath = w.SourcePath;
            job.ApplyPrinter(w.Printer);
            job.ObjectsAsPlaced = true;
            job.Import = ModelImport.Origin(w.SourcePath);
            // The output sits beside the project with _scaled_cut added, so block.3mf gives
            // block_scaled_cut.3mf.
            job.OutputPath = Path.Combine(Path.GetDirectoryName(w.SourcePath)!, Path.GetFileNameWithoutExtension(w.SourcePath) + "_scaled_cut.3mf");
        }
        // Set on both paths, so a loaded job points at the project just opened rather than the one
        // it was saved with.
        job.SourcePath = w.SourcePath;
        // The first test expects this to carry a saved plan over to the new project's object id
        // with its planes kept.
        job.SyncObjects(w);
        return (w, job);
    }

    // The project with its model file rewritten, as another program might save it.
    static string Rewritten(string project, string to, Func<string, string> model)
    {
        // Every entry is read as text and written back under the same name. Only the model XML
        // goes through the given function.
        using (var src = ZipFile.OpenRead(project))
        using (var dst = ZipFile.Open(to, ZipArchiveMode.Create))
            foreach (var e in src.Entries)
            {
                using var r = new StreamReader(e.Open());
                var text = r.ReadToEnd();
                if (e.FullName == "3D/3dmodel.model") text = model(text);
                using var w = new StreamWriter(dst.CreateEntry(e.FullName).Open());
                w.Write(text);
            }
        // Returns the new path so the call can feed straight into Open.
        return to;
    }

    // Each build item turned or scaled by the 3x3 matrix m.
    static string WithItems(string project, string to, string m) =>
        Rewritten(project, to, t => Regex.Replace(t, "(<item [^>]*transform=\")1 0 0 0 1 0 0 0 1 ", "${1}" + m + " "));

    /// <summary>
    /// The run gets a clone, so whatever it does to its settings stays out of the job the test goes
    /// on using.
    /// </summary>
    static BuildResult Preview(Workspace ws, JobSettings js, string dir) =>
        CutPipeline.Run(ws, js.Clone(), Path.Combine(dir, "preview"), false, null, null, default, new RunOptions { DeferExtras = true });

    /// <summary>
    /// Connector pin pieces are left out so counts and sizes cover only the cut parts.
    /// </summary>
    static List<Piece> Pieces(BuildResult res) => res.Pieces.Where(p => !p.IsPins).ToList();

    [Fact]
    public void AModelOpensAsAProjectAndItsSavedJobMakesTheProjectAgain()
    {
        var (ws, js) = OpenModel("block", Box(0, 0, 0, 90, 40, 30));
        Assert.Single(ws.Objects);
        Assert.Equal(Path.Combine(dir, "block.stl"), js.Import.Models[0]);
        // ApplyPrinter in Open copies the printer's usable width into the job.
        Assert.Equal(ws.Printer.UseX1, js.UsableX1);
        var info = ws.Info(ws.Objects[0].Id);
        // One cut across x at the middle of the object's bounds.
        js.Objects[0].Planes.Add(new PlaneSpec { Axis = 0, Pos = (info.Mn[0] + info.Mx[0]) / 2 });
        var file = Path.Combine(dir, "block.scjob.json");
        js.Save(file);

        // the project is gone: OpenJobPath makes it again from the models the job remembers
        File.Delete(js.SourcePath);
        var j = JobSettings.Load(file);
        // The loaded job's project is missing, but the model files it recorded on import are still
        // there.
        Assert.True(!File.Exists(j.SourcePath) && j.Import.Models.All(File.Exists));
        j.SourcePath = ModelImport.Run(j.Import, null, default, null, Path.Combine(dir, "again.3mf")).ProjectPath;
        // freshJob is false here, so the saved planes survive and only the object ids are matched
        // again.
        var (again, job) = Open(j.SourcePath, j, false);
        Assert.Equal(info.Mx, again.Info(again.Objects[0].Id).Mx);
        var plan = Assert.Single(job.Objects);
        Assert.Equal(again.Objects[0].Id, plan.ObjectId);
        Assert.Equal((info.Mn[0] + info.Mx[0]) / 2, Assert.Single(plan.Planes).Pos, 6);
    }

    [Fact]
    public void EachScaleModeSizesTheObject()
    {
        // a project whose object Bambu Studio shows at twice its model's size
        var (made, _) = OpenModel("block", Box(0, 0, 0, 90, 40, 30));
        // The regex replaces an identity rotation in each build item with scale 2 and keeps the
        // translation, so the item shows at 180 × 80 × 60.
        var (ws, js) = Open(WithItems(made.SourcePath, Path.Combine(dir, "twice.3mf"), "2 0 0 0 2 0 0 0 2"), new JobSettings(), true);
        var plan = js.Objects[0];
        js.ScaleMode = ScaleMode.PercentOfCurrent; js.ScaleValue = 100;
        // Current size is twice the model, so 100 % of current means a factor of 2.
        Assert.Equal(2, CutPipeline.ScaleFor(ws, js, plan), 9);
        js.ScaleMode = ScaleMode.PercentOfOriginal;
        // 100 % of the original model size means a factor of 1.
        Assert.Equal(1, CutPipeline.ScaleFor(ws, js, plan), 9);
        js.ScaleMode = ScaleMode.LongestSideMm; js.ScaleValue = 45;
        // The model's longest side is 90, so 45 mm gives 45 / 90 = 0.5.
        Assert.Equal(0.5, CutPipeline.ScaleFor(ws, js, plan), 9);
        plan.ScaleOverride = 180;
        // The per-object override takes the place of ScaleValue in the same mode: 180 / 90 = 2.
        Assert.Equal(2, CutPipeline.ScaleFor(ws, js, plan), 9);

        var piece = Assert.Single(Pieces(Preview(ws, js, dir)));
        // A 90 × 40 × 30 block at factor 2 gives 180, 80 and 60, sorted from largest down and
        // rounded to three places.
        Assert.Equal([180, 80, 60], new[] { piece.SizeX, piece.SizeY, piece.SizeZ }.Order().Reverse().Select(s => Math.Round(s, 3)));
    }

    [Fact]
    public void AutoPlanCutsABarThatIsTooLongIntoPiecesThatFit()
    {
        // At 200 % the 200 mm bar becomes 400 mm long, which the test expects to need cutting.
        var (ws, js) = OpenModel("bar", Box(0, 0, 0, 200, 20, 15));
        js.ScaleMode = ScaleMode.PercentOfCurrent; js.ScaleValue = 200;
        // The planner works on a snapshot; its planes are copied into the real job below before
        // the build.
        var snap = js.Clone();
        var plan = snap.Objects[0];
        var lines = new List<string>();
        // lines.Add gathers the planner's messages; the test does not check them.
        var planes = Planner.Plan(ws, ws.Object(plan.ObjectId), CutPipeline.ScaleFor(ws, snap, plan), snap, lines.Add, default);
        Assert.NotEmpty(planes);
        Assert.All(planes, p => Assert.Equal(0, p.Axis));
        foreach (var s in planes) js.Objects[0].Planes.Add(s);

        var res = Preview(ws, js, dir);
        Assert.Empty(res.Unplaced);
        // Cuts that all run across one axis split the bar into one more piece than there are
        // planes.
        Assert.Equal(planes.Count + 1, Pieces(res).Count);
        // Each piece must fit between the usable x limits and be given a plate.
        Assert.All(Pieces(res), p => Assert.True(p.SizeX <= js.UsableX1 - js.UsableX0 && p.Plate >= 0));
    }

    [Fact]
    public void AddedCutsCutAcrossTheirAxesAndALaterOneOnlyWhereItApplies()
    {
        var (ws, js) = OpenModel("block", Box(0, 0, 0, 90, 40, 30));
        var info = ws.Info(ws.Objects[0].Id);
        var plan = js.Objects[0];
        // AddPlane(2), then AddPlane(0) set to apply only above the first cut, then tilted
        plan.Planes.Add(new PlaneSpec { Axis = 2, Pos = (info.Mn[2] + info.Mx[2]) / 2 });
        // CondMask 1 with CondValue 1 limits this cut to one side of the first plane. The comment
        // above calls that side the upper one.
        plan.Planes.Add(new PlaneSpec { Axis = 0, Pos = (info.Mn[0] + info.Mx[0]) / 2, CondMask = 1, CondValue = 1, TiltA = 10 });
        js.ScaleValue = 100;

        var pieces = Pieces(Preview(ws, js, dir));
        // The lower half stays whole and the upper half splits in two, which makes three pieces.
        Assert.Equal(3, pieces.Count);
        Assert.Single(pieces, p => Math.Abs(p.SizeX - 90) < 0.5);
        // The tilted cut splits the upper half into two pieces, each under 60 long.
        Assert.Equal(2, pieces.Count(p => p.SizeX < 60));
    }

    [Fact]
    public void ADrawnCutGoesOnlyThroughTheRingPickedUnderTheLine()
    {
        // two posts standing side by side, one object
        var (ws, js) = OpenModel("posts", Box(0, 0, 0, 20, 20, 60), Box(40, 0, 0, 20, 20, 60));
        var so = ws.Object(ws.Objects[0].Id);
        var info = ws.Info(so.Id);
        var plan = js.Objects[0];
        js.ScaleValue = 100;
        double S = CutPipeline.ScaleFor(ws, js, plan);
        var ct = new[] { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2, (info.Mn[2] + info.Mx[2]) / 2 };
        // PlaneFromLine: a line drawn at a slant across both posts
        var pl = PlaneSpec.Through([0.2, 0, 1], ct, ct);
        plan.Planes.Add(pl);
        // Analysis runs on copies of the planes, so the plan's planes stay as they are.
        var rings = RingCuts.Analyze(ws, so, plan.Planes.Select(p => p.Clone()).ToList(), 0, S);
        var major = rings.Rings.Where(r => !r.Minor).ToList();
        // The slanted plane crosses both posts, giving one major ring in each.
        Assert.Equal(2, major.Count);
        // the line covered the left post only
        pl.Rings = [(double[])major.OrderBy(r => r.Center[0]).First().Center.Clone()];

        var pieces = Pieces(Preview(ws, js, dir));
        // the right post stays whole and goes with the upper side; the left one is cut
        Assert.Equal(2, pieces.Count);
        Assert.Single(pieces, p => Math.Abs(p.SizeX - 20) < 0.5 && p.SizeZ < 40);
        // This piece is the right post joined with the upper part of the left one, spanning the
        // full 60 × 60.
        Assert.Single(pieces, p => Math.Abs(p.SizeX - 60) < 0.5 && Math.Abs(p.SizeZ - 60) < 0.5);
    }

    [Fact]
    public void ATracedLineBecomesACutAlongIt()
    {
        var (ws, js) = OpenModel("block", Box(0, 0, 0, 90, 40, 30));
        var info = ws.Info(ws.Objects[0].Id);
        var plan = js.Objects[0];
        js.ScaleValue = 100;
        double S = CutPipeline.ScaleFor(ws, js, plan);
        // the mouse dragged round the block's girth, a little off square, back to where it began
        var trace = new SeamTrace();
        trace.BeginStroke();
        double x = info.Mn[0], y = info.Mn[1], z = info.Mn[2];
        // The loop runs round the block's girth in y and z while x moves from 40 to 44, so the cut
        // is a little off square.
        double[][] corners = [[x + 40, y, z], [x + 44, y + 40, z], [x + 44, y + 40, z + 30], [x + 40, y, z + 30]];
        for (int c = 0; c < 4; c++)
            for (int i = 0; i < 20; i++)
            {
                var a = corners[c]; var b = corners[(c + 1) % 4];
                // Points run from each corner towards the next in steps of 1/20. The stroke's
                // first point gets 1e30 as its second argument and every other point gets 5 / S.
                trace.Add([a[0] + (b[0] - a[0]) * i / 20, a[1] + (b[1] - a[1]) * i / 20, a[2] + (b[2] - a[2]) * i / 20], i == 0 && c == 0 ? 1e30 : 5 / S);
            }
        // With S = 1 the loop is about 140 long (two slanted edges of about 40.2 and two of 30).
        // 140 / 4000 is below 0.5, so the spacing is 0.5.
        double spacing = Math.Max(0.5, trace.Length * S / 4000) / S;
        trace.Close(spacing, 2 / S, 25 / S);
        var center = new[] { (info.Mn[0] + info.Mx[0]) / 2, (info.Mn[1] + info.Mx[1]) / 2, (info.Mn[2] + info.Mx[2]) / 2 };
        var fit = SeamCuts.Fit(trace.Line(spacing)!, center, S);
        // If the fit fails, its problem text is shown as the failure message.
        Assert.True(fit.Problem == null && fit.Plane != null, fit.Problem);
        plan.Planes.Add(fit.Plane);      // FinishTrace, the face following the line

        var pieces = Pieces(Preview(ws, js, dir));
        Assert.Equal(2, pieces.Count);
        // The cut runs at x 40 to 44 on a 90 block, so both pieces fall between 38 and 52 wide.
        Assert.All(pieces, p => Assert.InRange(p.SizeX, 38, 52));
    }

    // The block cut across the middle of its length, at its own size.
    (Workspace, JobSettings) CutBlock()
    {
        var (ws, js) = OpenModel("block", Box(0, 0, 0, 90, 40, 30));
        var info = ws.Info(ws.Objects[0].Id);
        js.ScaleValue = 100;
        js.Objects[0].Planes.Add(new PlaneSpec { Axis = 0, Pos = (info.Mn[0] + info.Mx[0]) / 2 });
        return (ws, js);
    }

    [Fact]
    public void ConnectorsPlacedByHandAreWhatTheBuildMakes()
    {
        var (ws, js) = CutBlock();
        var plan = js.Objects[0];
        // One plane gives exactly one face where pieces meet.
        var face = Assert.Single(MateFaces.For(ws, js, plan.ObjectId));
        Assert.True(face.Auto.Count > 1);
        // one connector, the smallest size, where the first automatic one was
        var mine = new List<LockedPin> { new() { U = face.Auto[0].U, V = face.Auto[0].V, Size = face.Sizes[^1].Name } };
        // No entry returned for the hand-placed pin may report a problem.
        Assert.All(face.Problems(mine), p => Assert.Null(p));
        MateFaces.Fix(plan, face, mine);           // ConnectorWindow.ApplyTo, the face set by hand

        var pair = Assert.Single(Preview(ws, js, dir).Pairs);
        var pin = Assert.Single(pair.Pins);
        // The built pin matches the hand-placed one in position and size.
        Assert.Equal((mine[0].U, mine[0].V, mine[0].Size), (pin.U, pin.V, pin.Spec.Name));

        MateFaces.Fix(plan, face, null);           // back to automatic
        // Passing null removes the hand-set mates, so the face goes back to automatic.
        Assert.Null(plan.Mates);
    }

    [Fact]
    public void ABuiltProjectIsCheckedExportedAsStlsAndSlicedPlateByPlate()
    {
        var (ws, js) = CutBlock();
        // This build runs on the job itself with true, and the checks below read the file at
        // js.OutputPath.
        var res = CutPipeline.Run(ws, js, Path.Combine(dir, "preview"), true, null, null, default, new RunOptions { DeferExtras = true });

        // Check file (Verify_Click): the file passes, and the same file with a piece moved off the plate does not
        Assert.Equal(0, Verifier.Run(js.OutputPath, js.Clone(), null).Errors);
        var moved = Rewritten(js.OutputPath, Path.Combine(dir, "moved.3mf"),
            t => new Regex("(<item [^>]*transform=\"(?:\\S+ ){9})(\\S+)").Replace(t, m => m.Groups[1].Value + "900", 1));
        var check = Verifier.Run(moved, js.Clone(), null);
        Assert.True(check.Errors > 0, string.Join("\n", check.Lines));

        // Export STLs (WriteStlFiles): one file a piece, laid on z = 0 at its printed size
        var stls = Exporter.WriteStl(res.Pieces, Path.Combine(dir, "stl"));
        // One STL for each piece that has parts, pin pieces included, since res.Pieces is not
        // filtered here.
        Assert.Equal(res.Pieces.Count(p => p.Parts.Count > 0), stls.Count);
        var piece = Pieces(res)[0];
        MeshFile.Read(stls.Single(f => Path.GetFileNameWithoutExtension(f) == CutPipeline.Safe(piece.Name))).BBox(out var mn, out var mx);
        Assert.Equal(piece.SizeX, mx[0] - mn[0], 2);
        // Each exported piece sits with its lowest point at z = 0.
        Assert.Equal(0, mn[2], 3);

        // Slice check (Slice_Click): each plate of the built 3MF through the slicer
        Assert.True(res.Plates > 0);
        // Plates are numbered from 1.
        for (int p = 1; p <= res.Plates; p++)
        {
            // BambuStudio.Exe resolves through CYTAREN_BAMBU_STUDIO, which the module initializer
            // in SlicerTests sets before any test runs unless the environment already sets it.
            var s = Slicer.SlicePlate(BambuStudio.Exe, js.OutputPath, p, 3, default);
            Assert.True(s.Ok && s.Grams > 0 && s.Hours > 0, s.Error);
        }
    }

    [Fact]
    public void ASavedJobAndTheDefaultsComeBackAsTheyWere()
    {
        var (ws, js) = CutBlock();
        js.Connector = ConnectorType.Magnets;
        js.PieceGapMm = 7;
        // A plane with most of its optional fields set, so that the round trip covers them.
        js.Objects[0].Planes.Add(new PlaneSpec { Axis = 1, Pos = 20, TiltA = 12.5, CondMask = 1, CondValue = 0, SeamFace = SeamFace.Flat, Seam = [[1, 2, 3], [4, 5, 6]] });
        js.Objects[0].Mates = [new LockedMate { Plane = 0, CellNeg = 0, CellPos = 1, Pins = [new LockedPin { U = 1.5, V = -2, Size = "6x14" }] }];
        // Save job: the file, and the text that tells later whether the job changed since
        var file = Path.Combine(dir, "block.scjob.json");
        js.Save(file);
        var saved = js.ToJson();
        // The saved file loads back to the same JSON text.
        Assert.Equal(saved, JobSettings.Load(file).ToJson());

        // Use these settings for new projects (SaveDefaults), then a fresh project (NewJob)
        var defaults = Path.Combine(dir, "settings", "defaults.scjob.json");
        var d = js.Clone();
        d.Objects.Clear();
        // Defaults drop everything tied to one project: objects, paths and keep-outs.
        d.SourcePath = d.OutputPath = d.SettingsSourcePath = "";
        d.KeepOuts = null;
        Directory.CreateDirectory(Path.GetDirectoryName(defaults)!);
        d.Save(defaults);
        var fresh = JobSettings.Load(defaults);
        // The same fields are cleared again after loading, so the new job starts empty of project
        // data.
        fresh.Objects.Clear();
        fresh.SourcePath = fresh.OutputPath = fresh.SettingsSourcePath = "";
        fresh.KeepOuts = null;
        var (_, opened) = Open(js.SourcePath, fresh, true);
        Assert.Equal((ConnectorType.Magnets, 7.0), (opened.Connector, opened.PieceGapMm));
        // SyncObjects gives the new project's single object a plan with no planes.
        Assert.Empty(Assert.Single(opened.Objects).Planes);
        Assert.Equal(js.SourcePath, opened.SourcePath);
    }

    [Fact]
    public void TheCutVerbBuildsTheSavedJobAsTheAppOpensIt()
    {
        // a block with a triangle of one end missing, given a quarter turn in its project; the job cuts across its length as it stands there
        var open = Box(0, 0, 0, 90, 40, 30);
        // This removes the ninth triangle (indices 24 to 26), which lies on the x = 0 end, so the
        // mesh is left open.
        open.T.RemoveRange(24, 3);
        var (made, _) = OpenModel("block", open);
        // The rotation turns the 90 mm length from x to y.
        var turned = WithItems(made.SourcePath, Path.Combine(dir, "turned.3mf"), "0 1 0 -1 0 0 0 0 1");
        var (ws, js) = Open(turned, new JobSettings(), true);
        var info = ws.Info(ws.Objects[0].Id);
        Assert.Equal(90, info.Mx[1] - info.Mn[1], 3);
        js.ScaleValue = 100;
        js.Objects[0].Planes.Add(new PlaneSpec { Axis = 1, Pos = (info.Mn[1] + info.Mx[1]) / 2 });
        var file = Path.Combine(dir, "block.scjob.json");
        js.Save(file);
        var output = Path.Combine(dir, "out", "cut.3mf");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        // The command line tool builds the saved job and should return 0.
        Assert.Equal(0, Cytaren.Cli.Program.Main(["cut", "--job", file, "--output", output]));
        var pieces = Workspace.Open(output, null, true).Infos.Where(o => o.Name.Contains("_cut_")).ToList();
        Assert.Equal(2, pieces.Count);
        // A cut at the middle of the 90 mm length gives two pieces, each 45 long.
        Assert.All(pieces, o => Assert.Equal(45, o.Longest, 0.5));
        Assert.Contains(Workspace.Open(output, null).Objects, o => o.Name.StartsWith("Alignment_Pins"));
    }
}
