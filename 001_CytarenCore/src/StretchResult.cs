/*
 * Plain field holder for a mesh, two counts, two arrays, two doubles and a string.
 */
namespace Cytaren.Core;

public sealed class StretchResult
{
    public Mesh Mesh;
    public int Split;
    public int Bridged;
    public int[] Source;
    public bool[] Whole;
    public double D0;
    public double D1;
    public string Refused;
}
