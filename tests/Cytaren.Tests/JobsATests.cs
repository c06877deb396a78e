using System.IO.Compression;
using System.Text.Json;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace Cytaren.Tests;

// Analyze, platespace and paintverify only print, so this class reads the console and runs alone.
[CollectionDefinition("JobsA console", DisableParallelization = true)]
public class JobsAConsole;

// The jobs behind hollow, flexi, repair, boolean, charm, colorparts, fill, analyze, make, portable, recolor,
// transplant, montage, platespace and paintverify, each run through the cytaren program's own entry point.
[Collection("JobsA console")]
public class JobsATests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cytaren-jobsA-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static int Cli(params string[] args) => Cytaren.Cli.Program.Main(args);

    // What the program printed while it ran.
    static (int Code, string Text) CliOut(params string[] args)
    {
        var was = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (Cli(args), sw.ToString()); }
        finally { Console.SetOut(was); }
    }

    [Fact]
    public void UsageErrorsExitWith2()
    {
        var stl = Stl("cube.stl", Box(0, 0, 0, 20, 20, 20));
        Assert.Equal(2, Cli("nosuchverb"));
        Assert.Equal(2, Cli("hollow", "--input", stl, "--nosuchsetting", "1"));
        Assert.Equal(2, Cli("hollow", "--input", stl, "--wall", "thick"));
        Assert.Equal(2, Cli("recolor", "--output", Path.Combine(dir, "out.3mf")));
    }

    static Mesh Box(double x0, double y0, double z0, double w, double d, double h)
    {
        var m = new Mesh();
        for (int k = 0; k < 8; k++) m.V.AddRange([x0 + (k & 1) * w, y0 + (k >> 1 & 1) * d, z0 + (k >> 2) * h]);
        m.T.AddRange([0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);
        return m;
    }

    static Mesh Disc(double cx, double r, double h, int n = 24)
    {
        var m = new Mesh();
        for (int i = 0; i < n; i++)
        {
            double a = 2 * Math.PI * i / n;
            m.V.AddRange([cx + r * Math.Cos(a), r * Math.Sin(a), 0, cx + r * Math.Cos(a), r * Math.Sin(a), h]);
        }
        for (int i = 0; i < n; i++) m.T.AddRange([2 * i, 2 * ((i + 1) % n), 2 * ((i + 1) % n) + 1, 2 * i, 2 * ((i + 1) % n) + 1, 2 * i + 1]);
        for (int i = 1; i + 1 < n; i++) m.T.AddRange([0, 2 * i + 2, 2 * i, 1, 2 * i + 1, 2 * i + 3]);
        return m;
    }

    string Stl(string name, Mesh m)
    {
        var path = Path.Combine(dir, name);
        MeshFile.Write(path, m);
        return path;
    }

    // A project made the way the program makes one: the models imported through the slicer stand-in.
    string Project(params (string Name, Mesh Mesh)[] models)
    {
        var req = new ImportRequest { Models = models.Select(x => Stl(x.Name + ".stl", x.Mesh)).ToList(), Machine = "Bambu Lab X1 Carbon 0.4 nozzle" };
        return ModelImport.Run(req, output: Path.Combine(dir, "project.3mf")).ProjectPath;
    }

    // A project set up for an H2D, as the generated designs want their donor: an imported project retargeted.
    string Donor()
    {
        var src = Project(("cube", Box(0, 0, 0, 20, 20, 20)));
        var donor = Path.Combine(dir, "donor.3mf");
        using (var zi = ZipFile.OpenRead(src))
        using (var zo = ZipFile.Open(donor, ZipArchiveMode.Create))
            foreach (var e in zi.Entries)
            {
                using var r = new StreamReader(e.Open());
                var text = r.ReadToEnd();
                if (e.FullName == "Metadata/project_settings.config") text = text.Replace("\"Bambu Lab X1 Carbon\"", "\"Bambu Lab H2D\"");
                using var w = new StreamWriter(zo.CreateEntry(e.FullName).Open());
                w.Write(text);
            }
        return donor;
    }

    static string Entry(string zip, string name)
    {
        using var z = ZipFile.OpenRead(zip);
        using var r = new StreamReader(z.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }

    static List<string> Colors(string project) =>
        JsonDocument.Parse(Entry(project, "Metadata/project_settings.config")).RootElement.GetProperty("filament_colour")
            .EnumerateArray().Select(x => x.GetString()!).ToList();

    string Unzip(string project)
    {
        var root = Path.Combine(dir, "unzipped-" + Guid.NewGuid().ToString("N")[..8]);
        ZipFile.ExtractToDirectory(project, root);
        return root;
    }

    // Every placed part of a project in plate space, each copy on its own.
    List<Mesh> Placed(string project)
    {
        var root = Unzip(project);
        return Cytaren.Formats.Project.Load(root).SelectMany(o => o.Instances.SelectMany(M =>
            o.Comps.Select(c => Cytaren.Formats.Project.GetMesh(root, c).Transformed(MeshInterchange.Mul(c.M, M))))).ToList();
    }

    [Fact]
    public void RepairClosesAnOpenPartOfAProject()
    {
        var open = Box(0, 0, 0, 20, 20, 20);
        open.T.RemoveRange(33, 3);
        var input = Project(("open", open));
        var output = Path.Combine(dir, "closed.3mf");
        Assert.Equal(0, Cli("repair", "--input", input, "--output", output));
        var m = Assert.Single(Placed(output));
        Assert.Equal(0, m.OpenEdges());
        Assert.Equal(8000, m.Volume(), 6);
    }

    [Fact]
    public void ARepairCheckWritesNothing()
    {
        var open = Box(0, 0, 0, 20, 20, 20);
        open.T.RemoveRange(33, 3);
        var input = Stl("open.stl", open);
        var (code, text) = CliOut("repair", "--input", input, "--check-only");
        Assert.Equal(0, code);
        Assert.Contains("3 open edges in 1 hole", text);
        Assert.Equal(["open.stl"], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void HollowLeavesAShellWithTheWall()
    {
        var input = Stl("cube.stl", Box(0, 0, 0, 20, 20, 20));
        var output = Path.Combine(dir, "hollow.stl");
        Assert.Equal(0, Cli("hollow", "--input", input, "--output", output, "--wall", "2", "--self-supporting", "false"));
        var m = MeshFile.Read(output);
        Assert.Equal(0, m.OpenEdges());
        Assert.InRange(m.Volume(), 8000 - 16.5 * 16.5 * 16.5, 8000 - 15.5 * 15.5 * 15.5);
    }

    [Fact]
    public void FlexiCutsABarIntoSegments()
    {
        var input = Stl("bar.stl", Box(0, 0, 0, 80, 12, 8));
        var output = Path.Combine(dir, "bar flexi.stl");
        Assert.Equal(0, Cli("flexi", "--input", input, "--output", output, "--segments", "4"));
        Assert.Equal(4, MeshFile.Read(output).Shells().Count);
    }

    [Fact]
    public void BooleanDrillsAToolThroughAnObject()
    {
        var input = Project(("cube", Box(0, 0, 0, 20, 20, 20)));
        var c = Placed(input)[0];
        c.BBox(out var lo, out var hi);
        var job = Path.Combine(dir, "bake.json");
        File.WriteAllText(job, JsonSerializer.Serialize(new
        {
            InputPath = input, OutputPath = Path.Combine(dir, "baked.3mf"),
            Tools = new[] { new { Op = "Subtract", Path = Stl("tool.stl", Box(0, 0, 0, 6, 6, 40)), At = new[] { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2 } } },
        }));
        Assert.Equal(0, Cli("boolean", "--job", job));
        var m = Assert.Single(Placed(Path.Combine(dir, "baked.3mf")));
        Assert.Equal(0, m.OpenEdges());
        Assert.Equal(8000 - 6 * 6 * 20, m.Volume(), 3);
    }

    [Fact]
    public void CharmPutsEachNameOnAChain()
    {
        var donor = Donor();
        var output = Path.Combine(dir, "charms.3mf");
        Assert.Equal(0, Cli("charm", "--input", Stl("disc.stl", Disc(0, 10, 4)), "--donor", donor, "--output", output,
            "--names", "Ann,Bo", "--font", "DejaVu Sans", "--chain-color", "#112233", "--text-color", "#FFEEDD"));
        Assert.Equal(2, Entry(output, "3D/3dmodel.model").Split("<item ").Length - 1);
        Assert.Equal(["#112233", "#FFEEDD"], Colors(output)[^2..]);
    }

    [Fact]
    public void ColorPartsSplitsThePaintedRoundSideIntoAPartOfItsOwn()
    {
        var input = Project(("post", Disc(0, 8, 12, 16)));
        var root = Unzip(input);
        var o = Cytaren.Formats.Project.Load(root).Single(x => x.ItemM != null);
        var mesh = Cytaren.Formats.Project.GetMesh(root, o.Comps[0]);
        // The round side, the first 32 triangles, painted with filament 2.
        for (int t = 0; t < 32; t++) mesh.P[t] = Paint.Uniform(2);
        var painted = Path.Combine(dir, "painted.3mf");
        ProjectRewrite.Write(input, painted, [new MeshEdit { ModelFile = o.Comps[0].Path, MeshId = o.Comps[0].ObjectId, Mesh = mesh, OldTriangles = mesh.NT }]);

        var output = Path.Combine(dir, "parts.3mf");
        var (code, text) = CliOut("colorparts", "--input", painted, "--output", output, "--depth", "1");
        Assert.Equal(0, code);
        Assert.DoesNotContain("not a closed solid", text);
        var parts = Placed(output);
        Assert.Equal(2, parts.Count);
        Assert.Equal(mesh.Volume(), parts.Sum(p => p.Volume()), 1);
        Assert.Contains("filament 2", Entry(output, "Metadata/model_settings.config"));
    }

    [Fact]
    public void FillAddsCopiesOnThePlate()
    {
        var input = Project(("cube", Box(0, 0, 0, 20, 20, 20)));
        var output = Path.Combine(dir, "filled.3mf");
        Assert.Equal(0, Cli("fill", "--input", input, "--output", output, "--count", "3"));
        var cubes = Placed(output);
        Assert.Equal(4, cubes.Count);
        // No two copies overlap.
        var boxes = cubes.Select(m => { m.BBox(out var lo, out var hi); return (lo, hi); }).ToList();
        for (int i = 0; i < 4; i++)
            for (int j = i + 1; j < 4; j++)
                Assert.True(boxes[i].hi[0] <= boxes[j].lo[0] || boxes[j].hi[0] <= boxes[i].lo[0] || boxes[i].hi[1] <= boxes[j].lo[1] || boxes[j].hi[1] <= boxes[i].lo[1]);
    }

    [Fact]
    public void AnalyzeCountsTheLinksOfAPart()
    {
        var two = Mesh.Merge([Disc(0, 5, 2), Disc(20, 5, 2)]);
        var input = Project(("links", two));
        var (code, text) = CliOut("analyze", "--file", input, "--entry", "3D/Objects/object_1.model", "--object-id", "1");
        Assert.Equal(0, code);
        Assert.Contains("2 connected components", text);
        Assert.Contains("pitch 20.00 mm", text);
    }

    [Fact]
    public void MakeRecordsTheColoursItWasGiven()
    {
        var output = Path.Combine(dir, "pendant.3mf");
        Assert.Equal(0, Cli("make", "--shape", "pendant", "--output-path", output, "--donor", Donor(), "--preview", "false",
            "--strict-checks", "false", "--colors", "#FF0000,#00FF00,#0000FF,#FFFFFF"));
        Assert.Equal(["#FF0000", "#00FF00", "#0000FF", "#FFFFFF"], Colors(output));
        Assert.Contains("Bambu Lab H2D", Entry(output, "Metadata/project_settings.config"));
    }

    [Fact]
    public void MakeSetsTheChainPendantsFaceOnItsBacker()
    {
        var output = Path.Combine(dir, "chain.3mf");
        Assert.Equal(0, Cli("make", "--shape", "chain", "--output-path", output, "--donor", Donor(), "--preview", "false", "--strict-checks", "false"));
        var root = Unzip(output);
        var chain = Cytaren.Formats.Project.Load(root).Single();
        var navy = chain.Comps.Single(c => chain.Parts[c.ObjectId].Get("name") == "navy");
        var mesh = Cytaren.Formats.Project.GetMesh(root, navy).Transformed(MeshInterchange.Mul(navy.M, chain.ItemM!));
        // Between the grey backer (0 to 3.2 mm) and the art (from 4.8 mm) the navy face fills the shield's middle.
        Assert.Contains(Section.At(mesh, 4), ring => Clipper2Lib.Clipper.PointInPolygon(new Clipper2Lib.PointD(165, 205), ring) != Clipper2Lib.PointInPolygonResult.IsOutside);
    }

    [Fact]
    public void MakeWithoutADonorSaysSo()
    {
        var (code, _) = CliOut("make", "--shape", "pendant", "--output-path", Path.Combine(dir, "p.3mf"));
        Assert.Equal(1, code);
        Assert.False(File.Exists(Path.Combine(dir, "p.3mf")));
    }

    [Fact]
    public void PortableWritesAPlainProjectWithBaseMaterials()
    {
        var input = Project(("cube", Box(0, 0, 0, 20, 20, 20)), ("bar", Box(0, 0, 0, 40, 10, 5)));
        var output = Path.Combine(dir, "plain.3mf");
        Assert.Equal(0, Cli("portable", "--input", input, "--output", output, "--target", "plain"));
        var model = Entry(output, "3D/3dmodel.model");
        Assert.Contains("<basematerials", model);
        Assert.Equal(24, model.Split("<triangle ").Length - 1);
    }

    [Fact]
    public void RecolorGivesAPlainProjectThePalette()
    {
        // Recolor reads the material index of each object, as a plain 3MF (here portable's) gives it.
        var plain = Path.Combine(dir, "plain.3mf");
        Assert.Equal(0, Cli("portable", "--input", Project(("cube", Box(0, 0, 0, 20, 20, 20))), "--output", plain, "--target", "plain"));
        var output = Path.Combine(dir, "recolored.3mf");
        Assert.Equal(0, Cli("recolor", "--source", plain, "--output", output, "--palette", "#FF0000,#0000FF", "--donor", Donor(),
            "--center-x", "160", "--center-y", "160", "--tower-x", "30", "--tower-y", "30"));
        Assert.Equal(["#FF0000", "#0000FF"], Colors(output));
        Assert.Equal(8000, Placed(output).Single().Volume(), 3);
    }

    [Fact]
    public void TransplantMovesAProjectToAnotherPrinter()
    {
        var donor = Donor();
        var output = Path.Combine(dir, "moved.3mf");
        var profiles = Path.Combine(Environment.GetEnvironmentVariable("CYTAREN_BAMBU_STUDIO")!, "resources", "profiles", "BBL", "machine");
        Assert.Equal(0, Cli("transplant", "--source", donor, "--output", output, "--donor", Project(("bar", Box(0, 0, 0, 40, 10, 5))),
            "--machine", "Bambu Lab X1 Carbon 0.4 nozzle", "--profile-dir", profiles));
        Assert.Contains("\"Bambu Lab X1 Carbon\"", Entry(output, "Metadata/project_settings.config"));
        Assert.Equal(8000, Placed(output).Single().Volume(), 3);
    }

    [Fact]
    public void MontageLaysImagesOutInAGrid()
    {
        string Png(string name)
        {
            var path = Path.Combine(dir, name);
            using var b = new System.Drawing.Bitmap(100, 60);
            b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        var output = Path.Combine(dir, "grid.png");
        Assert.Equal(0, Cli("montage", output, "2", Png("a.png") + "|a", Png("b.png") + "|b", Png("c.png")));
        using var grid = new System.Drawing.Bitmap(output);
        Assert.True(grid.Width >= 200 && grid.Height >= 120);
    }

    [Fact]
    public void PlateSpaceFindsTheFreeSquareBesideAPart()
    {
        var input = Project(("cube", Box(0, 0, 0, 20, 20, 20)));
        var cache = Path.Combine(dir, "obj.mesh");
        ModelXml.SaveCache(ModelXml.LoadModel(Path.Combine(Unzip(input), "3D", "Objects", "object_1.model"), "1"), cache);
        // The cube's mesh stands at -10..10: on a 100 x 60 mm plate starting at x -50 it takes the middle
        // of the bottom 10 mm, leaving 49 mm free above it.
        var (code, text) = CliOut("platespace", cache, "-50", "100", "60", "0");
        Assert.Equal(0, code);
        Assert.Contains("footprint covers 231 of 6000 mm2", text);
        Assert.Contains("45 x 45 mm: fits", text);
        Assert.Contains("50 x 50 mm: no free spot", text);
    }

    [Fact]
    public void PaintVerifyPassesAPackageThatOnlyAddsPaintAndFailsOneThatLeavesAFilamentOut()
    {
        // A source folder and a package of it, both with objects 1 and 3 in the root model; the package paints them.
        string Folder(string name, int stateOf3)
        {
            var f = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.Combine(f, "3D"));
            Directory.CreateDirectory(Path.Combine(f, "Metadata"));
            var (a, b) = (Box(0, 0, 0, 20, 20, 20), Box(30, 0, 0, 10, 10, 10));
            a.P.AddRange(Enumerable.Repeat(stateOf3 == 0 ? null : Paint.Uniform(1), a.NT));
            b.P.AddRange(Enumerable.Repeat(Paint.Uniform(stateOf3), b.NT));
            Cytaren.Formats.Project.WriteModelFile(Path.Combine(f, "3D", "3dmodel.model"), [new(1, a), new(3, b)], ["a", "b"]);
            File.WriteAllText(Path.Combine(f, "Metadata", "project_settings.config"),
                """{"filament_colour":["#FF0000","#0000FF"],"filament_self_index":["1","2"],"flush_volumes_matrix":["0","1","1","0"]}""");
            File.WriteAllText(Path.Combine(f, "Metadata", "model_settings.config"), """<config><object id="1"><metadata key="extruder" value="1"/></object></config>""");
            if (stateOf3 == 0) return f;
            ZipFile.CreateFromDirectory(f, f + ".3mf");
            return f + ".3mf";
        }
        var scheme = Path.Combine(dir, "two.json");
        File.WriteAllText(scheme, """{"Name":"two","Slots":[{"Key":"red","Color":"#FF0000"},{"Key":"blue","Color":"#0000FF"}]}""");
        var source = Folder("source", 0);
        var (code, text) = CliOut("paintverify", source, Folder("good", 2), scheme);
        Assert.Equal(0, code);
        Assert.Contains("geometry unchanged: 16 vertices, 24 triangles (24 repainted)", text);
        (code, text) = CliOut("paintverify", source, Folder("one colour", 1), scheme);
        Assert.Equal(2, code);
        Assert.Contains("only 1 of 2 filaments are used", text);
    }
}
