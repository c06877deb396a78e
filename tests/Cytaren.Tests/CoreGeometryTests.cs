using Clipper2Lib;
using Cytaren.Core;

namespace Cytaren.Tests;

public class CoreGeometryTests
{
    // A 40 x 40 x 10 slab with a round hole of diameter 10 through it, built as Part.BuildMesh does.
    static Mesh Slab()
    {
        var r = new Region(new List<V2> { new(-20, -20), new(20, -20), new(20, 20), new(-20, 20) });
        r.Hole(Poly.Cw(Poly.Circle(new V2(0, 0), 5, 32)));
        var m = new Mesh();
        m.Prism(r, 0, 10);
        return m;
    }

    static double HoleArea => Math.Abs(Poly.Area(Poly.Circle(new V2(0, 0), 5, 32)));

    [Fact]
    public void SplitByPlaneGivesTwoCappedClosedHalves()
    {
        var m = Slab();
        var res = Cutter.Split(m, new[] { 0.0, 0, 1 }, 4, true);
        Assert.Equal(0, res.Pos.OpenEdges());
        Assert.Equal(0, res.Neg.OpenEdges());
        double full = (1600 - HoleArea) * 10;
        Assert.Equal(full * 0.6, res.Pos.Volume(), 3);
        Assert.Equal(full * 0.4, res.Neg.Volume(), 3);
        // the cap is the ring between the outline and the hole
        Assert.Equal(1600 - HoleArea, res.CapArea, 3);
    }

    [Fact]
    public void GridCutGivesClosedPiecesThatAddUp()
    {
        // Cut along x at two places, then every piece along y, as the Grid plan does.
        var pieces = new List<Mesh> { Slab() };
        foreach (var n in new[] { new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 } })
            foreach (double d in new[] { -7.0, 9 })
                pieces = pieces.SelectMany(p => { var r = Cutter.Split(p, n, d, true); return new[] { r.Pos, r.Neg }; })
                               .Where(p => p.NT > 0).ToList();
        Assert.Equal(9, pieces.Count);
        Assert.All(pieces, p => Assert.Equal(0, p.OpenEdges()));
        Assert.Equal((1600 - HoleArea) * 10, pieces.Sum(p => p.Volume()), 3);
    }

    [Fact]
    public void StretchInsertsAndRemovesLength()
    {
        var m = Slab();
        var up = Stretch.Insert(m, new[] { 0.0, 0, 1 }, 5, new[] { 0.0, 0, 3 });
        Assert.Null(up.Refused);
        Assert.Equal(0, up.Mesh.OpenEdges());
        up.Mesh.BBox(out var lo, out var hi);
        Assert.Equal(13, hi[2] - lo[2], 6);
        Assert.Equal((1600 - HoleArea) * 13, up.Mesh.Volume(), 3);

        var down = Stretch.Remove(up.Mesh, new[] { 0.0, 0, 1 }, 9, 12, new[] { 0.0, 0, 3 });
        Assert.Null(down.Refused);
        Assert.Equal(0, down.Mesh.OpenEdges());
        Assert.Equal((1600 - HoleArea) * 10, down.Mesh.Volume(), 3);
        // a shift into the plane is refused
        Assert.NotNull(Stretch.Insert(m, new[] { 0.0, 0, 1 }, 5, new[] { 0.0, 0, -3 }).Refused);
    }

    [Fact]
    public void RealSizeKeepsTheHoleRoundWhenTheModelIsStretched()
    {
        // The slab printed at 200 % along x: its hole became a 20 x 10 oval.
        var placed = Slab();
        for (int i = 0; i < placed.V.Count; i += 3) placed.V[i] *= 2;
        var unstretch = new[] { 0.5, 0, 0, 0, 1, 0, 0, 0, 1 };
        var found = RealSize.Find(placed, 15, 0, false, unstretch);
        var f = Assert.Single(found);
        Assert.False(f.Peg);
        Assert.True(f.Through);
        Assert.StartsWith("round 10", f.Shape);

        var keep = RealSize.Keep(placed, found, unstretch, 1.0);
        Assert.Single(keep.Kept);
        Assert.Empty(keep.Left);
        Assert.Equal(0, keep.Mesh.OpenEdges());
        // the hole is round again at diameter 10 inside the stretched 80 x 40 slab
        Assert.Equal((3200 - HoleArea) * 10, keep.Mesh.Volume(), 3);
    }

    [Fact]
    public void TextOutlineIsScaledToTheCapitalHeight()
    {
        var o = TextPaint.Outline("HO", "DejaVu Sans", 10);
        var b = Clipper.GetBounds(o);
        Assert.Equal(10, b.bottom - b.top, 0);
        // H, the O and the O's hole
        Assert.Equal(3, o.Count);
        Assert.Throws<ArgumentException>(() => TextPaint.Outline("H", "No Such Font", 10));
    }
}
