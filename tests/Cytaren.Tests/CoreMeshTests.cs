/*
 * Tests mesh routines on shapes built in code. A sampled ball field and random noise go through
 * MarchingCubes, a triangle-soup cube through MeshDoctor's diagnose and repair, the ball through
 * WallThickness, and the soup cube through PieceRender to a PNG. The helpers build a fresh mesh on
 * each call, so tests can damage it freely.
 */
using System.Drawing;
using Cytaren.Core;

namespace Cytaren.Tests;

public class CoreMeshTests
{
    // A ball of radius r as MarchingCubes sees it: positive inside, on a grid with air all round.
    static Mesh Ball(double r, double h = 0.5)
    {
        // The diameter in steps plus five leaves at least two air samples beyond the ball on each
        // side. For r = 5 and h = 0.5 this gives n = 25.
        int n = (int)Math.Ceiling(2 * r / h) + 5;
        var org = new[] { -n * h / 2, -n * h / 2, -n * h / 2 };
        var f = new float[n * n * n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                for (int k = 0; k < n; k++)
                {
                    double x = org[0] + i * h, y = org[1] + j * h, z = org[2] + k * h;
                    // Positive inside, zero on the sphere, negative outside: the sign convention
                    // Extract reads at level 0.
                    f[(i * n + j) * n + k] = (float)(r - Math.Sqrt(x * x + y * y + z * z));
                }
        return MarchingCubes.Extract(f, n, n, n, org, h, 0f);
    }

    [Fact]
    public void MarchingCubesStaysClosedOnAmbiguousNoise()
    {
        // Random samples give every case, the split faces included; the border stays outside.
        var rnd = new Random(7);
        int n = 12;
        var f = new float[n * n * n];
        // Only interior samples get noise in [-0.5, 0.5); the border keeps 0 until the next step.
        for (int i = 1; i < n - 1; i++)
            for (int j = 1; j < n - 1; j++)
                for (int k = 1; k < n - 1; k++) f[(i * n + j) * n + k] = (float)rnd.NextDouble() - 0.5f;
        // Zeros, which means the whole border and any exact zero from the noise, become -1, so no
        // sample sits exactly on the level and the surface cannot reach the grid edge.
        for (int i = 0; i < f.Length; i++) if (f[i] == 0) f[i] = -1;
        var m = MarchingCubes.Extract(f, n, n, n, new double[3], 1, 0f);
        Assert.True(m.NT > 100);
        Assert.Equal(0, m.OpenEdges());
        Assert.Equal(0, m.NonManifoldEdges());
        Assert.True(m.Volume() > 0);
    }

    // A 2 mm cube as an STL gives it: every face with corners of its own.
    static Mesh Soup()
    {
        double[][] p = [[0, 0, 0], [2, 0, 0], [2, 2, 0], [0, 2, 0], [0, 0, 2], [2, 0, 2], [2, 2, 2], [0, 2, 2]];
        int[] t = [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7];
        var m = new Mesh();
        // Each index appends a new vertex, so no corner is shared: 36 vertices for 12 triangles.
        foreach (int i in t) { m.T.Add(m.NV); m.V.AddRange(p[i]); }
        return m;
    }

    [Fact]
    public void RepairWeldsTurnsAndFillsACubeWithAHole()
    {
        var m = Soup();
        // one face gone, one doubled, one turned over
        m.T.RemoveRange(0, 3);
        m.T.AddRange(m.T.GetRange(0, 3));
        (m.T[4], m.T[5]) = (m.T[5], m.T[4]);
        var before = MeshDoctor.Diagnose(m);
        Assert.False(before.Clean);
        Assert.Equal(28, before.UnweldedVertices);

        var rr = MeshDoctor.Repair(m);
        var after = MeshDoctor.Diagnose(rr.Mesh);
        Assert.True(after.Clean, rr.Text);
        Assert.Equal(8.0, rr.Mesh.Volume(), 6);
        Assert.Equal(rr.Mesh.NT, rr.How.Length);
        Assert.Contains(RepairedHow.Filled, rr.How);
        // How has one entry per output triangle, and Origin is negative exactly where How says
        // Filled.
        Assert.All(rr.How.Zip(rr.Origin), p => Assert.Equal(p.First == RepairedHow.Filled, p.Second < 0));
    }

    [Fact]
    public void WallThicknessOfABallIsItsDiameter()
    {
        var m = Ball(5);
        var map = WallThickness.Measure(m, 50);
        var v = map.Vertex.OrderBy(x => x).ToArray();
        // The median of the per-vertex thickness must be within 1 mm of the ball's 10 mm diameter.
        Assert.Equal(10, v[v.Length / 2], 1.0);
        // Beyond the limit a wall counts as unmeasured.
        Assert.All(WallThickness.Measure(m, 5).Vertex, x => Assert.True(double.IsPositiveInfinity(x)));
    }

    [Fact]
    public void ShadedPictureIsWrittenAsPng()
    {
        var file = Path.Combine(Path.GetTempPath(), "cytaren-shaded-" + Guid.NewGuid() + ".png");
        try
        {
            // A 64 x 48 picture; the centre pixel must differ from the white background, so the
            // cube was drawn there.
            PieceRender.Shaded(new List<PieceRender.Piece> { new() { M = Soup(), C = Color.Orange } }, file, 64, 48, 30, 40, Color.White, 2);
            using var bmp = new Bitmap(file);
            Assert.Equal(64, bmp.Width);
            Assert.Equal(48, bmp.Height);
            Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel(32, 24).ToArgb());
        }
        finally { File.Delete(file); }
    }
}
