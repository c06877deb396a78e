namespace Cytaren.Core;

/// <summary>What <see cref="RealSize.Keep"/> put back at real size, and the mesh it made.</summary>
public sealed class KeepResult
{
    public Mesh Mesh;
    public int[] Source;             // the printed triangle each output triangle comes from
    public int Faces;                // facets laid out again
    public int FirstRelaid;          // triangles from here on are relaid; NT when none are
    public int Moved;                // vertices moved
    public List<PrismFeature> Kept = new();
    public List<(PrismFeature F, string Why)> Left = new();
}
