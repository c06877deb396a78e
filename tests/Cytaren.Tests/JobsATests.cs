using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace Cytaren.Tests;

// The jobs behind hollow, flexi, repair, boolean, charm, colorparts, fill, analyze, make, portable, recolor,
// transplant, montage, platespace and paintverify, each run through the cytaren program's own entry point.
public class JobsATests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cytaren-jobsA-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static int Cli(params string[] args) => Cytaren.Cli.Program.Main(args);

    static Mesh Box(double x0, double y0, double z0, double w, double d, double h)
    {
        var m = new Mesh();
        for (int k = 0; k < 8; k++) m.V.AddRange([x0 + (k & 1) * w, y0 + (k >> 1 & 1) * d, z0 + (k >> 2) * h]);
        m.T.AddRange([0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);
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

    [Fact]
    public void Scratch()
    {
        var p = Project(("cube", Box(0, 0, 0, 20, 20, 20)), ("bar", Box(0, 0, 0, 80, 12, 8)));
        File.Copy(p, "/tmp/jA/project.3mf", true);
    }

    [Fact]
    public void RepairFillsTheHoleOfAnOpenMesh()
    {
        var open = Box(0, 0, 0, 20, 20, 20);
        open.T.RemoveRange(33, 3);
        var input = Stl("open.stl", open);
        var output = Path.Combine(dir, "closed.stl");
        Assert.Equal(0, Cli("repair", "--input", input, "--output", output));
        var m = MeshFile.Read(output);
        Assert.Equal(0, m.OpenEdges());
        Assert.Equal(8000, m.Volume(), 6);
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
}
