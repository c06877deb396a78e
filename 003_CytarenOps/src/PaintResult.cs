/*
 * Plain fields holding what one repaint produced: output path, counts, scheme, warnings and
 * per-slot areas.
 */
namespace Cytaren.Ops;

public sealed class PaintResult
{
    public string? OutputPath;
    public int Objects;
    public int Triangles;
    public int MixedTriangles;
    public Scheme Scheme;
    public List<string> Warnings = new();
    public double[] AreaBySlot = new double[0];
}
