/*
 * Tests the plate arranger end to end on small projects built in a per-instance temp folder.
 * MakeProject zips a package holding one shared 20 mm cube mesh, a build item per cube offset by
 * its plate's origin, a project settings JSON and a model settings config that lists plates and
 * instances. Each test loads that package with ArrangeProject.Load and then drives plate edits,
 * Arranger.Run followed by Apply, Checks.Run, PurgeModel and ArrangeWriter.Write. It asserts on
 * counts, positions, errors and what reloads from a saved file. The folder is created in the
 * constructor and deleted in Dispose, so no project file outlives its test.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Cytaren.Ops.Arrange;

namespace Cytaren.Tests;

/// <summary>The plate arranger behind PlateFit, through the calls its window makes, on small projects made here.</summary>
public class ArrangeTests : IDisposable
{
    /// <summary>
    /// Invariant culture keeps decimal points in the written XML coordinates whatever the machine's
    /// locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// The first eight hex characters of a fresh Guid give each test instance its own folder, so
    /// tests running side by side never share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "cytaren-arrange-" + Guid.NewGuid().ToString("N")[..8]);

    public ArrangeTests() => Directory.CreateDirectory(dir);
    /// <summary>
    /// Failures to delete are swallowed, so a locked or already removed folder cannot fail a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Convenience overload with no setting overrides; it forwards an empty dictionary.
    /// </summary>
    static string MakeProject(string dir, string name, int plates, params (int plate, double x, double y)[] cubes) =>
        MakeProject(dir, name, plates, new Dictionary<string, string>(), cubes);

    /// <summary>
    /// A Bambu Studio project, by default on a 256 mm bed with one filament: a 20 mm cube per entry, at (x, y)
    /// on its plate (cube centre), object ids from 2, all sharing the mesh of object 1. <paramref name="set"/>
    /// replaces settings (JSON values); with n filaments, cube i prints with filament i % n + 1.
    /// </summary>
    static string MakeProject(string dir, string name, int plates, Dictionary<string, string> set, (int plate, double x, double y)[] cubes)
    {
        // Cube edge in mm. The mesh spans 0..s on each axis, so item transforms subtract s/2 to
        // put the requested point at the cube centre.
        const double s = 20;
        var path = Path.Combine(dir, name);
        var model = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\" xmlns:p=\"http://schemas.microsoft.com/3dmanufacturing/production/2015/06\" requiredextensions=\"p\">\n <resources>\n");
        model.Append("  <object id=\"1\" type=\"model\">\n   <mesh>\n    <vertices>\n");
        // Vertex k takes its x, y and z corner from bits 0, 1 and 2 of k. For example, k = 5
        // (binary 101) gives (20, 0, 20).
        for (int k = 0; k < 8; k++)
            model.Append(string.Format(IC, "     <vertex x=\"{0}\" y=\"{1}\" z=\"{2}\"/>\n", (k & 1) * s, (k >> 1 & 1) * s, (k >> 2) * s));
        model.Append("    </vertices>\n    <triangles>\n");
        // Twelve triangles, as index triples into those eight corners, two on each face of the
        // cube.
        int[] tris = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        for (int t = 0; t < tris.Length; t += 3)
            model.Append($"     <triangle v1=\"{tris[t]}\" v2=\"{tris[t + 1]}\" v3=\"{tris[t + 2]}\"/>\n");
        model.Append("    </triangles>\n   </mesh>\n  </object>\n");
        // Each cube is its own object, with ids from 2, holding only an identity component that
        // references mesh object 1, so the loader sees a single shared design.
        for (int i = 0; i < cubes.Length; i++)
            model.Append($"  <object id=\"{i + 2}\" type=\"model\">\n   <components>\n    <component objectid=\"1\" transform=\"1 0 0 0 1 0 0 0 1 0 0 0\"/>\n   </components>\n  </object>\n");
        model.Append(" </resources>\n <build>\n");
        // A spec with the same 256 mm bed supplies each plate's origin in the shared build space,
        // so items on later plates land where the reader expects them.
        var spec = new PrinterSpec { Bed = new Box(0, 0, 256, 256) };
        for (int i = 0; i < cubes.Length; i++)
        {
            // Plate numbers are 1-based in the cube tuples, but Origin takes a 0-based index.
            var o = spec.Origin(cubes[i].plate - 1, plates);
            // The translation is the plate origin plus the centre minus half the edge. A cube at
            // (50, 50) becomes origin + (40, 40), with z at 0.
            model.Append(string.Format(IC, "  <item objectid=\"{0}\" transform=\"1 0 0 0 1 0 0 0 1 {1} {2} 0\" printable=\"1\"/>\n",
                i + 2, o[0] + cubes[i].x - s / 2, o[1] + cubes[i].y - s / 2));
        }
        model.Append(" </build>\n</model>\n");

        // Values are raw JSON snippets, so strings carry their own quotes. The wipe tower lists
        // hold one entry per plate.
        var json = new Dictionary<string, string>
        {
            ["printer_model"] = "\"Test Printer\"", ["printer_settings_id"] = "\"Test Printer 0.4 nozzle\"",
            ["printable_area"] = "[\"0x0\", \"256x0\", \"256x256\", \"0x256\"]", ["printable_height"] = "\"250\"",
            ["nozzle_diameter"] = "[\"0.4\"]", ["filament_colour"] = "[\"#FF0000\"]", ["filament_type"] = "[\"PLA\"]",
            ["layer_height"] = "\"0.2\"", ["brim_type"] = "\"no_brim\"", ["enable_support"] = "\"0\"", ["print_sequence"] = "\"by layer\"",
            ["wipe_tower_x"] = "[" + string.Join(", ", Enumerable.Repeat("\"165\"", plates)) + "]",
            ["wipe_tower_y"] = "[" + string.Join(", ", Enumerable.Repeat("\"220\"", plates)) + "]"
        };
        // Overrides replace or add keys before joining and are inserted verbatim, so callers must
        // pass valid JSON text.
        foreach (var kv in set) json[kv.Key] = kv.Value;
        var settings = "{\n" + string.Join(",\n", json.Select(kv => " \"" + kv.Key + "\": " + kv.Value)) + "\n}\n";
        // The filament count is the number of '#' colour prefixes in filament_colour: one by
        // default, two when the dual-nozzle test overrides it.
        int filaments = json["filament_colour"].Count(c => c == '#');

        var ms = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n");
        // Cube i is named "Cube i+1" and uses extruder i % filaments + 1, so with two filaments
        // the cubes alternate 1, 2, 1, and so on.
        for (int i = 0; i < cubes.Length; i++)
            ms.Append($"  <object id=\"{i + 2}\">\n    <metadata key=\"name\" value=\"Cube {i + 1}\"/>\n    <metadata key=\"extruder\" value=\"{i % filaments + 1}\"/>\n"
                + "    <part id=\"1\" subtype=\"normal_part\">\n      <metadata key=\"name\" value=\"Cube\"/>\n    </part>\n  </object>\n");
        // One plate block is written per plate number, each listing as instance 0 every cube whose
        // tuple names that plate. A plate with no cubes is still written, empty.
        for (int p = 1; p <= plates; p++)
        {
            ms.Append($"  <plate>\n    <metadata key=\"plater_id\" value=\"{p}\"/>\n    <metadata key=\"plater_name\" value=\"\"/>\n    <metadata key=\"locked\" value=\"false\"/>\n");
            for (int i = 0; i < cubes.Length; i++)
                if (cubes[i].plate == p)
                    ms.Append($"    <model_instance>\n      <metadata key=\"object_id\" value=\"{i + 2}\"/>\n      <metadata key=\"instance_id\" value=\"0\"/>\n    </model_instance>\n");
            ms.Append("  </plate>\n");
        }
        ms.Append("</config>\n");

        // The using block closes the archive before the path is returned, so Load can open the
        // finished file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // UTF8Encoding(false) writes no byte order mark ahead of the XML and JSON text.
            void Put(string entry, string text) { using var w = new StreamWriter(zip.CreateEntry(entry).Open(), new UTF8Encoding(false)); w.Write(text); }
            Put("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>\n");
            Put("3D/3dmodel.model", model.ToString());
            Put("Metadata/project_settings.config", settings);
            Put("Metadata/model_settings.config", ms.ToString());
        }
        return path;
    }

    /// <summary>
    /// The shared request skips measuring supports through the slicer and caps packing at one
    /// second and effort 1 to keep the tests quick.
    /// </summary>
    static ArrangeRequest Request(Scope scope, int plate = 1) =>
        new ArrangeRequest { Scope = scope, Plate = plate, MeasureSupports = false, Pack = new PackSettings { TimeLimitSeconds = 1, Effort = 1 } };

    [Fact]
    public void LoadReadsPlatesObjectsAndShapes()
    {
        // Cubes 1 and 2 sit on plate 1 and cube 3 is centred on plate 2. The reader must report
        // positions relative to their own plate, which the 128 checks below show.
        var p = ArrangeProject.Load(MakeProject(dir, "load.3mf", 2, (1, 50, 50), (1, 100, 50), (2, 128, 128)));
        Assert.Equal(new[] { 1, 2 }, p.Plates.Select(x => x.Id));
        Assert.Equal(3, p.Items.Count);
        Assert.Single(p.Designs);
        Assert.Equal(20, p.Designs[0].W, 1);
        var third = p.Items.Single(i => i.Name == "Cube 3");
        Assert.Equal(2, third.Plate);
        Assert.Equal(128, third.X, 1);
        Assert.Equal(128, third.Y, 1);
    }

    [Fact]
    public void PlatesAreAddedMovedAndRemoved()
    {
        var p = ArrangeProject.Load(MakeProject(dir, "plates.3mf", 2, (1, 50, 50), (2, 128, 128)));
        // AddPlate appends after the two loaded plates, so the new id is 3.
        var fresh = p.AddPlate()!;
        Assert.Equal(3, fresh.Id);
        // Moving plate 2 first carries its cube to plate 1 and the old plate 1's to plate 2.
        p.MovePlate(p.PlateById(2)!, 0);
        Assert.Equal(1, p.Items.Single(i => i.Name == "Cube 2").Plate);
        Assert.Equal(2, p.Items.Single(i => i.Name == "Cube 1").Plate);
        Assert.Null(p.RemovePlate(p.PlateById(1)!));          // it holds a cube
        // RemovePlate returns null when it refuses, as for the occupied plate, and non-null when
        // it removes one.
        Assert.NotNull(p.RemovePlate(fresh));
        Assert.Equal(2, p.Plates.Count);
    }

    [Fact]
    public void ArrangingAPlateSeparatesOverlappingObjects()
    {
        // Centres 5 mm apart on 20 mm cubes overlap, so the check reports errors before arranging.
        var p = ArrangeProject.Load(MakeProject(dir, "one.3mf", 1, (1, 100, 100), (1, 105, 100), (1, 110, 105)));
        var s = new PackSettings();
        Assert.True(Checks.Run(p, s, new[] { 1 }).Errors > 0);
        // Apply writes the outcome back into the project. The checks below read the project, not
        // the outcome.
        var outcome = Arranger.Run(p, Request(Scope.Plate));
        outcome.Apply(p);
        Assert.Equal(3, outcome.Plates.Single().Result.RequiredPlaced);
        var check = Checks.Run(p, s, new[] { 1 });
        Assert.Equal(0, check.Errors);
        // MinGap is read for plate 1. The 0.1 mm slack tolerates a small numeric shortfall from
        // the requested spacing.
        Assert.True(check.MinGap[1] >= s.Spacing - 0.1);
    }

    [Fact]
    public void FewestPlatesGathersEverythingOntoOnePlate()
    {
        // One cube on each of three plates, few enough to gather onto one 256 mm bed.
        var p = ArrangeProject.Load(MakeProject(dir, "fewest.3mf", 3, (1, 50, 50), (2, 50, 50), (3, 200, 200)));
        Arranger.Run(p, Request(Scope.FewestPlates)).Apply(p);
        Assert.All(p.Items, i => Assert.Equal(1, i.Plate));
        // Plates 2 and 3 are left empty after Apply and are removed here; the out count reports
        // how many.
        p.RemoveEmptyPlates(out int removed);
        Assert.Equal(2, removed);
        Assert.Equal(0, Checks.Run(p, new PackSettings()).Errors);
    }

    [Fact]
    public void AllPlatesSpillsWhatDoesNotFitOntoANewPlate()
    {
        // Eight stacked cubes 100 mm apart need more than one plate.
        var cubes = Enumerable.Range(0, 8).Select(k => (1, 100.0 + k, 100.0)).ToArray();
        // The cube centres are only 1 mm apart on x, running from 100 to 107, so they all overlap
        // at the start.
        var p = ArrangeProject.Load(MakeProject(dir, "all.3mf", 1, cubes));
        var req = Request(Scope.AllPlates);
        // A 100 mm spacing on a 256 mm bed leaves room for only a few 20 mm cubes per plate, so
        // the packer has to open new plates.
        req.Pack.Spacing = 100;
        var outcome = Arranger.Run(p, req);
        outcome.Apply(p);
        Assert.NotEmpty(outcome.NewPlates);
        // Every item must end up placed on a real plate, including plates the outcome created.
        Assert.All(p.Items, i => Assert.True(i.Placed && i.Plate > 0));
        Assert.Equal(0, Checks.Run(p, req.Pack).Errors);
    }

    [Fact]
    public void FillingAPlateAddsCopiesThatSaveAndReopen()
    {
        var src = MakeProject(dir, "fill.3mf", 1, (1, 128, 128));
        var p = ArrangeProject.Load(src);
        var req = Request(Scope.Plate);
        // Fill asks for eight copies of the one cube and keeps the original, which gives the nine
        // items checked below.
        req.Fill = new FillRequest { Templates = new List<Item> { p.Items[0] }, Count = 8, KeepOthers = true };
        var outcome = Arranger.Run(p, req);
        outcome.Apply(p);
        Assert.Equal(9, p.Items.Count);
        Assert.Equal(0, Checks.Run(p, req.Pack).Errors);

        var saved = Path.Combine(dir, "filled.3mf");
        // False means thumbnails are not redrawn; this is the parameter named redrawThumbnails in
        // the picture test.
        var rep = ArrangeWriter.Write(p, saved, false);
        // Copies counts the items written beyond the original, eight here.
        Assert.Equal(p.Items.Count - 1, rep.Copies);
        var back = ArrangeProject.Load(saved);
        Assert.Equal(p.Items.Count, back.Items.Count);
        Assert.Equal(0, Checks.Run(back, req.Pack).Errors);
    }

    [Fact]
    public void SavedLayoutReopensWhereItWasArranged()
    {
        var p = ArrangeProject.Load(MakeProject(dir, "save.3mf", 1, (1, 100, 100), (1, 104, 100)));
        var req = Request(Scope.Plate);
        req.Pack.Turns = Turns.Free;
        Arranger.Run(p, req).Apply(p);
        // A second plate is added and the second item moved onto it by hand, so the save must also
        // carry plate changes made after arranging.
        p.AddPlate();
        var moved = p.Items[1];
        moved.Plate = 2;
        var saved = Path.Combine(dir, "saved.3mf");
        ArrangeWriter.Write(p, saved, false);
        var back = ArrangeProject.Load(saved);
        Assert.Equal(2, back.Plates.Count);
        foreach (var it in p.Items)
        {
            // Items are matched by ObjectId rather than by list position after the reload.
            var b = back.Items.Single(x => x.ObjectId == it.ObjectId);
            Assert.Equal(it.Plate, b.Plate);
            Assert.Equal(it.X, b.X, 3);
            Assert.Equal(it.Y, b.Y, 3);
        }
    }

    [Fact]
    public void TwoNozzlesTakeOneFilamentEachToSaveThePurge()
    {
        // A 350 x 320 bed whose two nozzles each reach a different 325 mm wide strip, with two
        // filaments, flush volumes of 300 between them and no prime tower.
        var set = new Dictionary<string, string>
        {
            ["printable_area"] = "[\"0x0\", \"350x0\", \"350x320\", \"0x320\"]", ["nozzle_diameter"] = "[\"0.4\", \"0.4\"]",
            ["extruder_printable_area"] = "[\"0x0,325x0,325x320,0x320\", \"25x0,350x0,350x320,25x320\"]",
            ["filament_colour"] = "[\"#FF0000\", \"#0000FF\"]", ["filament_type"] = "[\"PLA\", \"PLA\"]",
            ["flush_volumes_matrix"] = "[\"0\", \"300\", \"300\", \"0\", \"0\", \"300\", \"300\", \"0\"]", ["enable_prime_tower"] = "\"0\""
        };
        // Two cubes, which by MakeProject's rule print with filaments 1 and 2.
        var p = ArrangeProject.Load(MakeProject(dir, "two.3mf", 1, set, new[] { (1, 100.0, 100.0), (1, 110.0, 100.0) }));
        // One nozzle for both: each of the 100 layers flushes once, 300 mm³ at 1.24 g/cm³.
        var shared = PurgeModel.Estimate(p, p.Items, new[] { 1, 1 });
        Assert.Equal(100, shared.Flushes);
        // 100 flushes × 300 mm³ = 30 cm³, and 30 cm³ × 1.24 g/cm³ = 37.2 g.
        Assert.Equal(37.2, shared.Grams, 1);
        // With one filament per nozzle, neither nozzle ever changes filament, so no flushes are
        // counted.
        var split = PurgeModel.Estimate(p, p.Items, new[] { 1, 2 });
        Assert.Equal(0, split.Flushes);
        Assert.Equal("1 left · 2 right", PurgeModel.Describe(p, new[] { 1, 2 }, new[] { 1, 2 }));

        var outcome = Arranger.Run(p, Request(Scope.Plate));
        outcome.Apply(p);
        // The arranger chooses the nozzle split itself, and its estimate for the plate shows no
        // flushes.
        Assert.Equal(0, outcome.Plates[0].Purge.Flushes);
        Assert.Equal(0, Checks.Run(p, new PackSettings()).Errors);
    }

    [Fact]
    public void ChecksFlagOverlapAndOffThePlate()
    {
        // Cubes 1 and 2 overlap because their centres are 10 mm apart. Cube 3, centred at x = 250,
        // reaches x = 260, past the 256 mm bed.
        var p = ArrangeProject.Load(MakeProject(dir, "check.3mf", 1, (1, 50, 50), (1, 60, 50), (1, 250, 128)));
        var c = Checks.Run(p, new PackSettings());
        // An overlap problem names the second item through Other.
        Assert.Contains(c.Problems, q => q.Level == Severity.Error && q.Other != null && q.Text.Contains("overlap"));
        Assert.Contains(c.Problems, q => q.Level == Severity.Error && q.Item!.Name == "Cube 3" && q.Text.Contains("off the plate"));
    }

    [Fact]
    public void SavingRedrawsEveryInstanceOnThePlatePicture()
    {
        var path = MakeProject(dir, "picture.3mf", 1, (1, 60, 60), (1, 150, 150), (1, 60, 150));
        using (var z = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // Cube 2's placement becomes a second instance of cube 1, as the slicer's "add instance" writes it.
            string Read(string e) { using var r = new StreamReader(z.GetEntry(e)!.Open()); return r.ReadToEnd(); }
            // The old entry is deleted first so the archive does not end up with two entries of
            // the same name.
            void Put(string e, string text) { z.GetEntry(e)!.Delete(); using var w = new StreamWriter(z.CreateEntry(e).Open()); w.Write(text); }
            // Pointing the second build item at object 2 makes it a placement of cube 1. The
            // config edit makes it instance 1 of object 2, leaving object 3 with no placement.
            Put("3D/3dmodel.model", Read("3D/3dmodel.model").Replace("<item objectid=\"3\"", "<item objectid=\"2\""));
            Put("Metadata/model_settings.config", Read("Metadata/model_settings.config").Replace(
                "value=\"3\"/>\n      <metadata key=\"instance_id\" value=\"0\"", "value=\"2\"/>\n      <metadata key=\"instance_id\" value=\"1\""));
            // A blank 256 px top view for plate 1 is put in the package before loading.
            using var blank = new System.Drawing.Bitmap(256, 256);
            using (var w = z.CreateEntry("Metadata/top_1.png").Open()) blank.Save(w, System.Drawing.Imaging.ImageFormat.Png);
        }
        var p = ArrangeProject.Load(path);
        p.Items[0].X += 10;
        var saved = Path.Combine(dir, "saved.3mf");
        // PlatesRedrawn counts plates whose picture was rewritten; only plate 1 exists here.
        Assert.Equal(1, ArrangeWriter.Write(p, saved, redrawThumbnails: true).PlatesRedrawn);
        using var zr = ZipFile.OpenRead(saved);
        using var img = new System.Drawing.Bitmap(zr.GetEntry("Metadata/top_1.png")!.Open());
        // Each cube is a patch of drawn pixels of its own: count them by flood fill.
        var seen = new bool[img.Width, img.Height];
        // The top-left pixel is taken as background; any other colour counts as drawn.
        var bg = img.GetPixel(0, 0);
        int shapes = 0;
        for (int x = 0; x < img.Width; x++)
            for (int y = 0; y < img.Height; y++)
            {
                if (seen[x, y] || img.GetPixel(x, y) == bg) continue;
                shapes++;
                // An explicit stack, not recursion, so a large patch cannot exhaust the call
                // stack.
                var todo = new Stack<(int, int)>(new[] { (x, y) });
                while (todo.TryPop(out var q))
                {
                    var (u, v) = q;
                    // Bounds and visited checks happen on pop, so all four neighbours are pushed
                    // without checks.
                    if (u < 0 || v < 0 || u >= img.Width || v >= img.Height || seen[u, v] || img.GetPixel(u, v) == bg) continue;
                    seen[u, v] = true;
                    todo.Push((u + 1, v)); todo.Push((u - 1, v)); todo.Push((u, v + 1)); todo.Push((u, v - 1));
                }
            }
        // Three separate patches means both placements of object 2 and the one of object 4 were
        // drawn, not one shape per object.
        Assert.Equal(3, shapes);
    }

    [Fact]
    public void ArrangingMeasuresSupportsThroughTheSlicer()
    {
        var p = ArrangeProject.Load(MakeProject(dir, "probe.3mf", 1, (1, 100, 100), (1, 104, 100)));
        // Both items are flagged as having supports, so with MeasureSupports on they go through
        // the slicer at four turns.
        foreach (var it in p.Items) it.HasSupports = true;
        var req = Request(Scope.Plate);
        req.MeasureSupports = true;
        req.MeasureTurns = 4;
        var outcome = Arranger.Run(p, req);
        outcome.Apply(p);
        var d = p.Designs[0];
        // The four measured turns are keyed 0, 90, 180 and 270.
        Assert.Equal(new[] { 0, 90, 180, 270 }, d.Measured.Keys.OrderBy(k => k));
        // What the slicer printed for the 20 mm cube, about its centre, at line width.
        var at0 = Cytaren.Ops.Arrange.Geo2.ToPaths(d.Measured[0]).SelectMany(q => q).ToList();
        Assert.InRange(at0.Max(q => q.x) - at0.Min(q => q.x), 19.5, 21.5);
        // Centres within 1 mm of zero show the outline is stored about the item's centre, not in
        // bed coordinates.
        Assert.InRange((at0.Max(q => q.x) + at0.Min(q => q.x)) / 2, -1, 1);
        Assert.InRange((at0.Max(q => q.y) + at0.Min(q => q.y)) / 2, -1, 1);
        Assert.True(d.MeasuredBoxes[0].ContainsKey(1));
        Assert.Equal(0, Checks.Run(p, req.Pack).Errors);
    }

    [Fact]
    public void VerifySlicesEachPlateThroughTheSlicer()
    {
        var src = MakeProject(dir, "verify.3mf", 1, (1, 60, 60), (1, 150, 150));
        var p = ArrangeProject.Load(src);
        var rep = Verify.Run(src, p, new[] { 1 }, new PackSettings(), null, default, Verify.FindBambu());
        // rep.Lines becomes the failure message, so a slicer error shows in the test output.
        Assert.True(rep.Ok, string.Join("\n", rep.Lines));
        Assert.Equal(2, rep.Plates[0].Objects);
    }
}
