using System.Globalization;

namespace Cytaren.Ops;

// Convert between text and numbers without someone's regional settings deciding the decimal separator.
public static class Num
{
    /// <summary>
    /// Throws FormatException on text that isn't a number.
    /// </summary>
    public static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);   // single precision
    public static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture); // double precision
    /// <summary>
    /// Gives the shortest text that parses back to the same double.
    /// </summary>
    public static string S(double d) => d.ToString(CultureInfo.InvariantCulture);
}
