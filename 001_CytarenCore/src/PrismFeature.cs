using System.Globalization;

namespace Cytaren.Core;

/// <summary>A peg or hole found by <see cref="RealSize.Find(Mesh, double, double)"/>.</summary>
public sealed class PrismFeature
{
    public bool Peg;                 // rises along the cap facet's normal; otherwise a hole
    public bool Through;             // a hole that runs right through
    public double[] Center;          // the rim's centroid
    public double[] Axis;            // unit normal of the cap facet
    public double Width, Depth;
    public string Shape;             // "round 5.00", "hex 8.66" or "10.00 x 4.00"
    public int[] Vertices;           // moved when the feature is put back at its real size
    public int[] Triangles;          // the band of walls and caps
    public List<int[]> Faces = new();          // the cap facet, then any through facets
    public List<double[]> FaceNormals = new();

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2:F2} deep)",
        Shape, Peg ? "peg" : Through ? "through hole" : "hole", Depth);
}
