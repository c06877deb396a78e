/*
 * Option values; Axis starts null, the rest have numeric defaults.
 */
namespace Cytaren.Core;

public sealed class FlexiOptions
{
    public double[] Axis = null!;
    public int Segments = 6;
    public double Clearance = 0.4;
    public double VerticalGap = 0.3;
    public double WiggleDeg = 25.0;
}
