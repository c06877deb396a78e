namespace Cytaren.Core;

/// <summary>A point or direction in the plane.</summary>
public readonly struct V2(double x, double y)
{
    public readonly double X = x, Y = y;

    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);

    public double Len => Math.Sqrt(X * X + Y * Y);

    /// <summary>Unit length; a zero vector stays zero.</summary>
    public V2 Norm => Len < 1e-300 ? this : this * (1 / Len);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
}
