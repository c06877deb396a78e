using System.Runtime.CompilerServices;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;
using Cytaren.Ops.Arrange;

namespace Cytaren.Tests;

// Opening model files and slicing, through the slicer stand-in in stubs/slicer.
public class SlicerTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cytaren-slicer-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    // BambuStudio finds its folder once per process, so the stand-in is named before any test runs,
    // unless the environment names one already.
    [ModuleInitializer]
    internal static void UseStandIn()
    {
        // An environment that already names a slicer folder keeps it.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYTAREN_BAMBU_STUDIO")))
            Environment.SetEnvironmentVariable("CYTAREN_BAMBU_STUDIO", Path.GetFullPath(Path.Combine(Source(), "..", "..", "..", "stubs", "slicer")));
    }
    /// <summary>
    /// CallerFilePath is filled in at compile time, so this is where the source file was when it
    /// was built.
    /// </summary>
    static string Source([CallerFilePath] string path = "") => path;

    static Mesh Box(double w, double d, double h)
    {
        var m = new Mesh();
        // Bits 0, 1 and 2 of k add w, d and h, giving a box with one corner at the origin.
        for (int k = 0; k < 8; k++) m.V.AddRange([(k & 1) * w, (k >> 1 & 1) * d, (k >> 2) * h]);
        m.T.AddRange([0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);
        return m;
    }

    ImportResult Import()
    {
        var stl = Path.Combine(dir, "block.stl");
        var obj = Path.Combine(dir, "post.obj");
        MeshFile.Write(stl, Box(20, 10, 5));
        MeshFile.Write(obj, Box(8, 8, 30));
        // Copies [2, 1] asks for two blocks and one post.
        var req = new ImportRequest { Models = [stl, obj], Copies = [2, 1], Machine = "Bambu Lab X1 Carbon 0.4 nozzle" };
        return ModelImport.Run(req, output: Path.Combine(dir, "made.3mf"));
    }

    [Fact]
    public void ImportTurnsAnStlAndAnObjIntoAProject()
    {
        var res = Import();
        Assert.Equal(2, res.Objects);
        // The process preset the test expects for this machine.
        Assert.Equal("0.20mm Standard @BBL X1C", res.Process);
        var ws = Workspace.Open(res.ProjectPath, null);
        Assert.Equal(["block", "post"], ws.Objects.Select(o => o.Name));
        Assert.Equal(2, ws.Objects[0].Instances.Count);
        var ap = ArrangeProject.Load(res.ProjectPath);
        // Three build items, one for each copy, all placed on plate 1.
        Assert.Equal(3, ap.Items.Count);
        Assert.All(ap.Items, i => Assert.Equal(1, i.Plate));
    }

    [Fact]
    public void SlicingTheImportedProjectGivesTimeAndGrams()
    {
        // Everything sits on plate 1, so slicing it should give time and filament weight.
        var s = Slicer.SlicePlate(BambuStudio.Exe, Import().ProjectPath, 1, 1, default);
        Assert.True(s.Ok, s.Error);
        Assert.True(s.Hours > 0 && s.Grams > 0);
        // Only filament 1 is used.
        Assert.Equal([1], s.ByFilament.Keys);
    }

    [Fact]
    public void AnEmptyPlateIsRefusedWithTheSlicersWords()
    {
        // Plate 2 is empty because every item is on plate 1.
        var s = Slicer.SlicePlate(BambuStudio.Exe, Import().ProjectPath, 2, 3, default);
        Assert.False(s.Ok);
        // The third argument is 3 here, but Tries is 1: the test expects the slicer's refusal not
        // to be retried.
        Assert.Equal(1, s.Tries);
        Assert.Contains("plate 2", s.Error);
    }

    [Fact]
    public void AModelTheSlicerCantReadIsNamed()
    {
        var bad = Path.Combine(dir, "broken.stl");
        File.WriteAllText(bad, "not a mesh");
        var req = new ImportRequest { Models = [bad], Machine = "Bambu Lab X1 Carbon 0.4 nozzle" };
        var e = Assert.Throws<ProjectOpenException>(() => ModelImport.Run(req, output: Path.Combine(dir, "broken.3mf")));
        // The error message names the file that could not be read.
        Assert.Contains("can't read broken.stl", e.Message);
    }
}
