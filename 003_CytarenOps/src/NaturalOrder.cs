/*
 * Compares strings piece by piece, digit runs by numeric value and other text ordinally ignoring
 * case; null counts as empty.
 */
using System.Text.Json;

namespace Cytaren.Ops;

/// <summary>Orders "a2" before "a10".</summary>
internal sealed class NaturalOrder : IComparer<string>
{
    public static readonly NaturalOrder Instance = new();
    public int Compare(string? a, string? b)
    {
        // The capturing group keeps digit runs as pieces: "a10" gives "a", "10", "", so 10
        // compares against 2.
        var pa = System.Text.RegularExpressions.Regex.Split(a ?? "", @"(\d+)");
        var pb = System.Text.RegularExpressions.Regex.Split(b ?? "", @"(\d+)");
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            if (long.TryParse(pa[i], out var x) && long.TryParse(pb[i], out var y))
            {
                var byNum = x.CompareTo(y);
                if (byNum != 0) return byNum;
                continue;
            }
            var byText = string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
            if (byText != 0) return byText;
        }
        // When all shared pieces are equal, the string with fewer pieces sorts first.
        return pa.Length.CompareTo(pb.Length);
    }
}
