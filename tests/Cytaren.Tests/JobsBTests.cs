using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace Cytaren.Tests;

// The cytaren verbs paint, remap, quote, rescue, resize, specks, strings, generate, suspend, text and thin,
// each through the program's own entry point on models made here.
public class JobsBTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cytaren-jobsb-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string P(string name) => Path.Combine(dir, name);
    static int Cli(params string[] args) => Cytaren.Cli.Program.Main(args);

    static Mesh Box(double x0, double y0, double z0, double w, double d, double h)
    {
        var m = new Mesh();
        // Bit 0 of k picks the x side, bit 1 the y side and bit 2 the z side, so k = 5 is (x0 + w,
        // y0, z0 + h).
        for (int k = 0; k < 8; k++) m.V.AddRange([x0 + (k & 1) * w, y0 + (k >> 1 & 1) * d, z0 + (k >> 2) * h]);
        // Twelve triangles, two for each face of the box.
        m.T.AddRange([0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5]);
        return m;
    }

    static Mesh Join(params Mesh[] parts)
    {
        var r = new Mesh();
        // Each part's indices are shifted by the vertices already gathered, so the second part's
        // vertex 0 becomes index 8 after one box.
        foreach (var p in parts) { int b = r.NV; r.V.AddRange(p.V); foreach (int t in p.T) r.T.Add(t + b); }
        return r;
    }

    // A sphere of radius 15 with five bumps round it, standing on z = 0.
    static Mesh Blob()
    {
        var m = new Mesh();
        // 25 rings of 48 vertices; rings 0 and 24 all sit on a pole.
        int nu = 48, nv = 24;
        for (int j = 0; j <= nv; j++)
            for (int i = 0; i < nu; i++)
            {
                double th = Math.PI * j / nv, ph = 2 * Math.PI * i / nu;
                // sin(5 ph) gives the five bumps; sin(4 th) sin(th) is zero at both poles, so the
                // radius there stays 15.
                double r = 15 * (1 + 0.12 * Math.Sin(5 * ph) * Math.Sin(4 * th) * Math.Sin(th));
                // The 15 lift puts the bottom pole at z = 0.
                m.V.AddRange([r * Math.Sin(th) * Math.Cos(ph), r * Math.Sin(th) * Math.Sin(ph), 15 + r * Math.Cos(th)]);
            }
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                // b wraps to the ring's first vertex; c and d are the same columns one ring
                // further on.
                int a = j * nu + i, b = j * nu + (i + 1) % nu, c = a + nu, d = b + nu;
                // Triangles with two corners on a pole would have no area, so the top row drops
                // its first and the bottom row its second, leaving 48 × 46 = 2208.
                if (j > 0) m.T.AddRange([a, c, b]);
                if (j < nv - 1) m.T.AddRange([b, c, d]);
            }
        return m;
    }

    // A project made by the slicer stand-in from one mesh.
    string Project(string name, Mesh m)
    {
        MeshFile.Write(P(name + ".stl"), m);
        return ModelImport.Run(new ImportRequest { Models = [P(name + ".stl")], Machine = "Bambu Lab X1 Carbon 0.4 nozzle" },
            output: P(name + ".3mf")).ProjectPath;
    }

    static string Entry(string project, string name)
    {
        using var z = ZipFile.OpenRead(project);
        using var r = new StreamReader(z.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }

    /// <summary>
    /// Group 1 is empty for a triangle without paint_color, so unpainted triangles show up as "".
    /// </summary>
    static List<string> PaintCodes(string project) =>
        Regex.Matches(Entry(project, "3D/Objects/object_1.model"), "<triangle [^>]*?(?:paint_color=\"([^\"]*)\")?/>")
            .Select(x => x.Groups[1].Value).ToList();

    static List<string> Setting(string project, string key) =>
        JsonDocument.Parse(Entry(project, "Metadata/project_settings.config")).RootElement.GetProperty(key)
            .EnumerateArray().Select(x => x.GetString()!).ToList();

    string Paint(string recipe, string scheme)
    {
        var src = Project("blob", Blob());
        // The $$ raw string keeps the JSON braces literal; only {{ }} interpolates.
        File.WriteAllText(P("paint.json"), $$"""{ "SourcePath": "{{src}}", "Objects": [ { "ObjectId": "2" } ] }""");
        var output = P($"blob-{recipe}.3mf");
        Assert.Equal(0, Cli("paint", "--job", P("paint.json"), "--recipe", recipe, "--scheme", scheme, "--slot-template", "1",
            "--output", output, "--cache-dir", P("cache")));
        return output;
    }

    [Theory]
    [InlineData("auto", "relief4")]
    [InlineData("skulltopus", "reef7")]
    [InlineData("bloomrot", "earthy8")]
    public void PaintColoursTheBlobWithEachRecipe(string recipe, string scheme)
    {
        var output = Paint(recipe, scheme);
        var codes = PaintCodes(output);
        // One code per triangle means the painted object kept the blob's triangles.
        Assert.Equal(Blob().NT, codes.Count);
        Assert.All(codes, c => Assert.NotEqual("", c));
        // more than one filament shows, and the project holds the scheme's line-up
        Assert.True(codes.Distinct().Count() > 1);
        // The colours must come in the scheme's slot order, not just as a set.
        Assert.Equal(Scheme.Get(scheme).Slots.Select(s => s.Color), Setting(output, "filament_colour"));
    }

    [Fact]
    public void PaintWithoutObjectsIsRefused()
    {
        var src = Project("blob", Blob());
        // No job file and no objects means exit code 1 and no file written.
        Assert.Equal(1, Cli("paint", "--source", src, "--output", P("out.3mf")));
        Assert.False(File.Exists(P("out.3mf")));
    }

    [Fact]
    public void RemapSwapsThePaintedFilaments()
    {
        var painted = Paint("auto", "relief4");
        // The map sends state 1 to green (slot 2) and states 2 to 4 to red (slot 1).
        File.WriteAllText(P("remap.json"), $$"""
            { "SourcePath": "{{painted}}", "OutputPath": "{{P("remapped.3mf")}}",
              "Slots": [ { "Key": "red", "Color": "#FF0000" }, { "Key": "green", "Color": "#00FF00" } ],
              "Map": { "1": "green", "2": "red", "3": "red", "4": "red" } }
            """);
        Assert.Equal(0, Cli("remap", "--job", P("remap.json")));
        Assert.Equal(["#FF0000", "#00FF00"], Setting(P("remapped.3mf"), "filament_colour"));
        // state 1 ("4") and state 2 ("8") trade places
        var before = PaintCodes(painted);
        var after = PaintCodes(P("remapped.3mf"));
        Assert.Equal(before.Count(c => c == "8"), after.Count(c => c == "4"));
        Assert.Equal(before.Count(c => c == "4"), after.Count(c => c == "8"));
    }

    [Fact]
    public void SpecksTakeTheColourRoundThem()
    {
        var painted = Paint("auto", "relief4");
        Assert.Equal(0, Cli("specks", "--input", painted, "--output", P("specks.3mf"), "--under", "30"));
        var before = PaintCodes(painted);
        var after = PaintCodes(P("specks.3mf"));
        Assert.Equal(before.Count, after.Count);
        // At least one triangle must have changed its code.
        Assert.Contains(Enumerable.Range(0, before.Count), t => before[t] != after[t]);
    }

    [Fact]
    public void QuoteSlicesAndPrices()
    {
        var src = Project("block", Box(0, 0, 0, 40, 20, 20));
        Assert.Equal(0, Cli("quote", "--input", src, "--output", P("quote.md"), "--price-per-kg", "20"));
        var quote = File.ReadAllText(P("quote.md"));
        Assert.Contains("| 1 |", quote);
        // A bold Total row with a dollar sum to two decimals.
        Assert.Matches(@"\*\*Total\*\* \| \*\*\$\d+\.\d\d\*\*", quote);
    }

    [Fact]
    public void RescueMergesDropsScrapsAndScales()
    {
        // two overlapping 20 x 20 x 10 blocks and a 0.5 mm flake inside their box
        MeshFile.Write(P("two.stl"), Join(Box(0, 0, 0, 20, 20, 10), Box(10, 10, 0, 20, 20, 10), Box(25, 2, 2, 0.5, 0.5, 0.5)));
        Assert.Equal(0, Cli("rescue", "--input", P("two.stl"), "--output", P("one.stl"), "--height", "30"));
        var m = MeshFile.Read(P("one.stl"));
        Assert.Single(m.Shells());
        // 10 mm raised to 30 scales every axis by 3, so the volume grows 27-fold to 189000.
        Assert.Equal(7000 * 27, m.Volume(), 0);
    }

    [Fact]
    public void ResizeScalesEachAxis()
    {
        MeshFile.Write(P("box.stl"), Box(0, 0, 0, 20, 10, 5));
        Assert.Equal(0, Cli("resize", "--input", P("box.stl"), "--output", P("big.stl"), "--scale", "2,2,1"));
        MeshFile.Read(P("big.stl")).BBox(out var lo, out var hi);
        // Rounding to six places keeps floating error from failing the exact 40, 20, 5.
        Assert.Equal([40.0, 20, 5], Enumerable.Range(0, 3).Select(i => Math.Round(hi[i] - lo[i], 6)));
    }

    [Fact]
    public void ThinReportsAFinAndThickensIt()
    {
        // a 0.3 mm fin standing on a plate
        MeshFile.Write(P("fin.stl"), Join(Box(0, 0, 0, 20, 20, 3), Box(5, 9.85, 3, 10, 0.3, 8)));
        Assert.Equal(0, Cli("thin", "--input", P("fin.stl")));
        Assert.True(File.Exists(P("fin.thin.png")));
        // Without --thicken only the report picture is written.
        Assert.False(File.Exists(P("fin (thickened).stl")));
        Assert.Equal(0, Cli("thin", "--input", P("fin.stl"), "--thicken", "0.9"));
        var fin = Section.At(MeshFile.Read(P("fin (thickened).stl")), 7);
        // Bounds height is the section's y extent, which is the fin's thickness after thickening
        // to 0.9.
        Assert.InRange(Clipper2Lib.Clipper.GetBounds(fin).Height, 0.89, 1.0);
    }

    [Fact]
    public void TextPaintsLettersOnTheFront()
    {
        var src = Project("block", Box(0, 0, 0, 40, 20, 20));
        Assert.Equal(0, Cli("text", "--input", src, "--output", P("text.3mf"), "--text", "HI", "--font", "DejaVu Sans"));
        var codes = PaintCodes(P("text.3mf"));
        // The box's twelve triangles.
        Assert.Equal(12, codes.Count);
        // the front face's two triangles carry filament 2 ("8") among unpainted leaves
        Assert.Equal(2, codes.Count(c => c != ""));
        Assert.All(codes.Where(c => c != ""), c => Assert.Contains('8', c));
    }

    string Generate()
    {
        var src = Project("blob", Blob());
        Assert.Equal(0, Cli("generate", "--source", src, "--output", P("hung.3mf"), "--make-frame", "--suspended", "blob"));
        return P("hung.3mf");
    }

    static List<string> PartNames(string project) =>
        Regex.Matches(Entry(project, "Metadata/model_settings.config"), "<part [^>]*>\\s*<metadata key=\"name\" value=\"([^\"]*)\"")
            .Select(x => x.Groups[1].Value).ToList();

    [Fact]
    public void GenerateHangsTheBlobInAFrame()
    {
        Assert.Equal(["blob", "frame", "strings"], PartNames(Generate()));
    }

    [Fact]
    public void StringsAreRebuiltForAnotherLayerHeight()
    {
        var hung = Generate();
        Assert.Equal(0, Cli("strings", "--source", hung, "--output", P("restrung.3mf"), "--layer-heights", "0.12"));
        var tris = Regex.Matches(Entry(P("restrung.3mf"), "Metadata/model_settings.config"), "face_count=\"(\\d+)\"")
            .Select(x => int.Parse(x.Groups[1].Value)).ToList();
        var old = Regex.Matches(Entry(hung, "Metadata/model_settings.config"), "face_count=\"(\\d+)\"")
            .Select(x => int.Parse(x.Groups[1].Value)).ToList();
        // At a new layer height the strings are rebuilt, so some part's face count must differ.
        Assert.NotEqual(old, tris);
    }

    [Fact]
    public void SuspendBuildsLettersFrameAndStrings()
    {
        // the letters are laid out for an H2D: the donor is a made project named for one
        var src = Project("block", Box(0, 0, 0, 40, 20, 20));
        // The entry is deleted and made anew rather than written over, since the shorter text
        // would leave the old tail in place.
        using (var z = ZipFile.Open(src, ZipArchiveMode.Update))
        {
            var e = z.GetEntry("Metadata/project_settings.config")!;
            string text;
            // The text has to be read before the entry is deleted.
            using (var r = new StreamReader(e.Open())) text = r.ReadToEnd();
            e.Delete();
            using var w = new StreamWriter(z.CreateEntry(e.FullName).Open());
            // Only the quoted name is replaced, so longer names that contain it stay as they are.
            w.Write(text.Replace("\"Bambu Lab X1 Carbon\"", "\"Bambu Lab H2D\""));
        }
        Assert.Equal(0, Cli("suspend", "--text", "HI", "--font", "DejaVu Sans", "--height", "20", "--donor", src,
            "--output", P("sign.3mf")));
        Assert.Equal(["letters", "frame", "strings"], PartNames(P("sign.3mf")));
        Assert.Equal(["#FFFFFF", "#000000"], Setting(P("sign.3mf"), "filament_colour"));
    }
}
