namespace Cytaren.Core;

// Options for mesh repair.
public sealed class RepairOptions
{
    public double WeldTolerance = 1e-4;   // below this, separated copies of a vertex
                                          // are identical rather than a visible seam
    public int MaxHoleEdges;              // refuse to fill an edge loop longer than this (0 = no limit)
    public bool FillHoles = true;
    /// <summary>
    /// The default is 500 times the default WeldTolerance.
    /// </summary>
    public double SnapTolerance = 5e-2;
}
