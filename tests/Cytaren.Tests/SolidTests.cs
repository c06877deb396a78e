/*
 * Tests of Solid's booleans, plane splits, decomposition and face tracing, and of Hollow. They use
 * cubes and n-sided prisms built in code, with volumes known in closed form. Most tests check both
 * the solid's volume and that its mesh is closed (no open edges). Solid.LastKept and
 * Solid.LastTrace are read right after a union because they describe the most recent operation.
 */
using Cytaren.Core;

namespace Cytaren.Tests;

public class SolidTests
{
    // A closed box from 0 to s; triangles 0-3 are the bottom and top, 4-11 the sides.
    static Mesh Cube(double s)
    {
        var m = new Mesh();
        // Bits 0, 1 and 2 of b choose 0 or s along x, y and z.
        for (int b = 0; b < 8; b++) m.V.AddRange([s * (b & 1), s * ((b >> 1) & 1), s * ((b >> 2) & 1)]);
        m.T.AddRange([0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5]);
        return m;
    }

    // A closed n-gon prism around the z axis at (cx, cy), z0 to z1; the caps are fans.
    static Mesh Cylinder(double cx, double cy, double r, double z0, double z1, int n)
    {
        var m = new Mesh();
        for (int i = 0; i < n; i++)
        {
            double a = 2 * Math.PI * i / n;
            // Vertex 2i is on the bottom ring at z0 and vertex 2i + 1 is on the top ring at z1.
            m.V.AddRange([cx + r * Math.Cos(a), cy + r * Math.Sin(a), z0, cx + r * Math.Cos(a), cy + r * Math.Sin(a), z1]);
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            // Two triangles for each side, 2n side triangles in all.
            m.T.AddRange([2 * i, 2 * j, 2 * j + 1, 2 * i, 2 * j + 1, 2 * i + 1]);
        }
        // Fans from vertex 0 and vertex 1 give n - 2 triangles for each cap. With n = 16 that is
        // 32 side triangles (0 to 31) and 28 cap triangles (32 to 59).
        for (int i = 1; i + 1 < n; i++) m.T.AddRange([0, 2 * i + 2, 2 * i, 1, 2 * i + 1, 2 * i + 3]);
        return m;
    }

    [Fact]
    public void BooleansOfCubeAndCylinderAreClosedWithTheRightVolume()
    {
        const int n = 32;
        // The area of a regular n-gon of radius r is ½ n r² sin(2π / n), and here r² = 9.
        double area = 0.5 * n * 9 * Math.Sin(2 * Math.PI / n);   // the 32-gon of radius 3
        var cube = Cube(10);
        // The prism runs from -2 to 12, so it sticks out 2 above and 2 below the cube, 4 in all.
        var cyl = Cylinder(5, 5, 3, -2, 12, n);
        using var a = Solid.FromMesh(cube);
        using var b = Solid.FromMesh(cyl);
        // Union adds the 4 tall part outside the cube; minus removes the 10 tall part inside it;
        // intersection keeps only that part.
        foreach (var (s, want) in new[] { (a.Union(b), 1000 + 4 * area), (a.Minus(b), 1000 - 10 * area), (a.Intersect(b), 10 * area) })
            using (s)
            {
                Assert.Equal(want, s.Volume, 1e-6);
                var m = s.ToMesh();
                Assert.Equal(0, m.OpenEdges());
                Assert.Equal(want, m.Volume(), 1e-6);
            }
    }

    [Fact]
    public void KeptTrianglesPointAtTheirSourceFaces()
    {
        var cube = Cube(10);
        var cyl = Cylinder(5, 5, 3, -2, 12, 16);
        using var a = Solid.FromMesh(cube);
        using var b = Solid.FromMesh(cyl);
        using var u = a.Union(b);
        var m = u.ToMesh();
        // LastKept describes the union above, the last operation performed.
        var kept = Solid.LastKept;
        // The cut triangles' face ids lead to the source faces they lie on.
        var trace = Solid.LastTrace;
        Assert.Equal((0, 0, 0), (trace.Retraced, trace.Unmatched, trace.Unknown));
        // Every output triangle is counted either as kept whole or as split.
        Assert.Equal(m.NT, trace.Kept + trace.Split);
        // The cube's sides stay whole, its top and bottom are cut; of the cylinder only the caps stay whole.
        var fromCube = Enumerable.Range(0, m.NT).Where(t => kept.Source[t] == cube).Select(t => kept.Triangle[t]).Order().ToArray();
        var fromCyl = Enumerable.Range(0, m.NT).Where(t => kept.Source[t] == cyl).Select(t => kept.Triangle[t]).Order().ToArray();
        // The prism passes through the top and bottom (triangles 0 to 3), so only the sides,
        // triangles 4 to 11, stay whole.
        Assert.Equal(Enumerable.Range(4, 8), fromCube);
        // The caps at -2 and 12 lie outside the cube and stay whole, while every side triangle is
        // cut where it meets the cube.
        Assert.Equal(Enumerable.Range(32, 28), fromCyl);
        for (int t = 0; t < m.NT; t++)
        {
            // Triangles with no source were not kept whole from either input.
            if (kept.Source[t] == null) continue;
            var src = kept.Source[t];
            var corners = Enumerable.Range(0, 3).Select(c => (m.V[3 * m.T[3 * t + c]], m.V[3 * m.T[3 * t + c] + 1], m.V[3 * m.T[3 * t + c] + 2]));
            var want = Enumerable.Range(0, 3).Select(c => (src.V[3 * src.T[3 * kept.Triangle[t] + c]], src.V[3 * src.T[3 * kept.Triangle[t] + c] + 1], src.V[3 * src.T[3 * kept.Triangle[t] + c] + 2]));
            // The corners are sorted, so the test does not depend on vertex order or winding.
            Assert.Equal(want.Order(), corners.Order());
        }
    }

    [Fact]
    public void SplitAndDecomposeGiveThePieces()
    {
        using var a = Solid.FromMesh(Cube(10));
        // Splitting at z = 4 gives the upper part (z 4 to 10, volume 600) first and the lower part
        // (400) second.
        var halves = a.SplitByPlane([0, 0, 1], 4);
        Assert.Equal(600, halves[0].Volume, 1e-9);
        Assert.Equal(400, halves[1].Volume, 1e-9);
        foreach (var h in halves) { Assert.Equal(0, h.ToMesh().OpenEdges()); h.Dispose(); }

        // The slab is wider than the cube and spans z 4 to 6, so subtracting it leaves two
        // separate 400 blocks, z 0 to 4 and z 6 to 10.
        using var slab = Solid.Box(-1, -1, 4, 11, 11, 6);
        using var cut = a.Minus(slab);
        var pieces = cut.Decompose();
        Assert.Equal(2, pieces.Count);
        Assert.All(pieces, p => Assert.Equal(400, p.Volume, 1e-9));
        foreach (var p in pieces) p.Dispose();
    }

    [Fact]
    public void BoxesTouchingAlongAnEdgeJoinIntoAClosedSolid()
    {
        using var a = Solid.Box(0, 0, 0, 10, 10, 10);
        // The second box touches the first only along the edge x = 10, y = 10.
        using var b = Solid.Box(10, 10, 0, 20, 20, 10);
        using var u = Solid.Batch([a, b], Solid.Op.Union);
        Assert.Equal(2000, u.Volume, 1e-9);
        Assert.Equal(0, u.ToMesh().OpenEdges());
    }

    [Fact]
    public void AnOpenMeshIsRefused()
    {
        var m = Cube(10);
        // Removing the last triangle (indices 33 to 35) leaves a hole in one side.
        m.T.RemoveRange(33, 3);
        var e = Assert.Throws<SolidException>(() => Solid.FromMesh(m));
        Assert.Contains("not closed", e.Message);
    }

    [Fact]
    public void HollowLeavesAShellOfTheAskedWallWithDrainHoles()
    {
        var cube = Cube(20);
        var r = Hollow.Run(cube, 2, 0.5, drainHoles: 1, drainDiaMm: 3);
        Assert.True(r.Drilled);
        Assert.Equal(1, r.DrainHoles);
        Assert.Equal(0, r.Mesh.OpenEdges());
        // Every point of the cavity lies about one wall inside the cube.
        var depth = Enumerable.Range(0, r.Cavity.NV).Select(v => Enumerable.Range(0, 3)
            .Select(k => Math.Min(r.Cavity.V[3 * v + k], 20 - r.Cavity.V[3 * v + k])).Min()).ToArray();
        Assert.InRange(depth.Min(), 1.75, 2.5);
        // A 2 mm wall leaves a 16 mm cavity: 16³ = 4096 mm³, or 4.096 cm³.
        Assert.InRange(r.RemovedCm3, 0.9 * 4.096, 1.05 * 4.096);
        // The drain hole takes a 3 mm tube through the 2 mm floor.
        Assert.InRange(r.Mesh.Volume(), 8000 - r.RemovedCm3 * 1000 - 40, 8000 - r.RemovedCm3 * 1000 - 5);
    }
}
