using System;
using System.Collections.Generic;
using System.Linq;

namespace ScaleCut.App;

/// <summary>One model in the bed: the mesh in its own frame, its transform, its extruder.</summary>
public class SceneItem {
    public Cytaren.Core.Mesh Mesh;
    public Func<double[], double[]> Xf;      // the item's placement transform
    public int Extruder = 1;
}

/// <summary>
/// Object names, shown without whatever prefix they all share: parts of one assembly come out named after it
/// ("Sofa_01", "Sofa_seat"), so the common head carries nothing.
/// </summary>
public static class Names {
    public static string Prefix = "";

    public static void SetFrom(IEnumerable<string> names) {
        // Global: each call replaces the prefix for every later Short.
        Prefix = "";
        string common = null;
        int n = 0;
        foreach (var s in names) {
            if (string.IsNullOrEmpty(s)) continue;
            n++;
            if (common == null) { common = s; continue; }
            int i = 0;
            while (i < common.Length && i < s.Length && common[i] == s[i]) i++;
            common = common[..i];
        }
        // One non-empty name has nothing to share.
        if (common == null || n < 2) return;
        // strip no further than the last separator: "Cube1"/"Cube2" share "Cube" and it is not a prefix at all
        int cut = Math.Max(common.LastIndexOf('_'), Math.Max(common.LastIndexOf(' '), common.LastIndexOf('-')));
        // The prefix keeps the separator, found at index 3 or later: "Sofa_01"/"Sofa_seat" give
        // "Sofa_", while "A_b1"/"A_b2" stay whole.
        if (cut >= 3) Prefix = common[..(cut + 1)];
    }

    public static string Short(string s) =>
        !string.IsNullOrEmpty(s) && Prefix.Length > 0 && s.StartsWith(Prefix, StringComparison.Ordinal) && s.Length > Prefix.Length
            ? s[Prefix.Length..] : s;
}
