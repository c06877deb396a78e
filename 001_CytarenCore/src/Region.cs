namespace Cytaren.Core;

/// <summary>One filled area: an outer ring (counter-clockwise) and its holes (clockwise).</summary>
public sealed class Region
{
    public List<V2> Outer;
    public List<List<V2>> Holes = new();

    public Region(IEnumerable<V2> outer) => Outer = outer.ToList();

    public void Hole(IEnumerable<V2> ring) => Holes.Add(ring.ToList());
}
