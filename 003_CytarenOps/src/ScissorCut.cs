using System.Globalization;
using Cytaren.Core;

namespace Cytaren.Ops;

public sealed class SeamFit
{
    public PlaneSpec Plane;
    public double StrayMm;
    public double LengthMm;
    public string Problem;
    public double[] ProblemAt;
}

public sealed class SeamSurface
{
    public double FlatAreaMm2;
    public double FlatInRadiusMm;
    public double RampMm;
    public double LedgeMm;
    public double OvershootMm;
    public List<double> V = new List<double>();
    public List<int> T = new List<int>();
    public List<bool> Flat = new List<bool>();
}

/// <summary>What happened while cutting.</summary>
public sealed class SeamPlan
{
    public int ShellsCut;
    public int ShellsNotSeparated;

    /// <summary>Other pieces the cut surface also clipped, and near where.</summary>
    public int LoosePieces;
    public int Crumbs;
    public double[] LooseAt;
    public double[] BridgeAt;
    public double[] NegBox;
    public double[] PosBox;

    /// <summary>The cut surface itself, with the amounts measured off it.</summary>
    public SeamSurface Surface;
    public double ThinEdgeMm;
    public double[] ThinAt;

    /// <summary>The traced line crosses itself seen along its flat middle's normal, or is too short,
    /// so nothing was cut.</summary>
    public bool BadLine;

    public double FlatAreaMm2 { get { return Surface != null ? Surface.FlatAreaMm2 : 0; } }

    public bool Separated { get { return ShellsCut > 0; } }

    /// <summary>The pieces the cut left of each shell.</summary>
    private readonly Dictionary<Mesh, List<KeyValuePair<Mesh, bool>>> outcome =
        new Dictionary<Mesh, List<KeyValuePair<Mesh, bool>>>();

    internal void Set(Mesh shell, IEnumerable<KeyValuePair<Mesh, bool>> pieces)
    {
        // Copies the pieces now, so later changes to the source sequence do not alter the record.
        // A later call for the same shell replaces it.
        outcome[shell] = pieces.ToList();
    }

    /// <summary>Parts that are not closed solids, which the cut went around.</summary>
    public List<string> OpenParts = new List<string>();

    /// <summary>Carries each piece through the cut: pieces the cut does not apply to or did not touch
    /// pass as they are; the others are replaced by their pieces, with bit k set on those the cut
    /// marked.</summary>
    public List<KeyValuePair<Mesh, int>> Apply(List<KeyValuePair<Mesh, int>> work, PlaneSpec pl, int k)
    {
        var next = new List<KeyValuePair<Mesh, int>>();
        foreach (var w in work)
        {
            List<KeyValuePair<Mesh, bool>> res;
            // Pieces whose mask this cut does not apply to, or that were not recorded with Set,
            // pass through unchanged.
            if (!pl.Applies(w.Value) || !outcome.TryGetValue(w.Key, out res))
                next.Add(w);
            else foreach (var r in res)
                next.Add(new KeyValuePair<Mesh, int>(r.Key, r.Value ? w.Value | 1 << k : w.Value));
        }
        return next;
    }

    /// <summary>A cut that missed cuts nothing - that has to be said, because a simulator that
    /// silently returns the original shape is the worst possible answer.</summary>
    public void Report(string objectName, int plane, Action<string> log, List<string> warnings)
    {
        // Invariant culture keeps '.' as the decimal separator on every machine. Cut numbers are
        // shown from 1.
        var ci = CultureInfo.InvariantCulture;
        if (log != null) log(string.Format(ci,
            "  {0} cut {1}: traced cut, {2} shell(s) cut, flat middle {3:N0} mm²{4}", objectName, plane + 1,
            ShellsCut, FlatAreaMm2,
            Crumbs > 0 ? string.Format(ci, ", {0} speck(s) too small to print left out", Crumbs) : ""));
        // The log line is written even when no warning list is given.
        if (warnings == null) return;
        if (BadLine)
            warnings.Add(string.Format(ci, "{0} cut {1}: the traced line crosses itself seen along its flat middle's normal, or is too short, so nothing was cut", objectName, plane + 1));
        else if (!Separated)
            warnings.Add(string.Format(ci, "{0} cut {1}: the traced line does not separate the object, so nothing was cut{2}", objectName, plane + 1,
                BridgeAt != null ? string.Format(ci, "; it stays joined near ({0:F1}, {1:F1}, {2:F1})", BridgeAt[0], BridgeAt[1], BridgeAt[2]) : ""));
        // Whenever LoosePieces > 0, LooseAt must hold at least three coordinates.
        if (LoosePieces > 0) warnings.Add(string.Format(ci,
            "{0} cut {1}: the cut surface also clipped {2} other piece(s) near ({3:F1}, {4:F1}, {5:F1})",
            objectName, plane + 1, LoosePieces, LooseAt[0], LooseAt[1], LooseAt[2]));
        // A thin edge is only reported once something was actually separated.
        if (Separated && ThinAt != null) warnings.Add(string.Format(ci,
            "{0} cut {1}: for {2:F0} mm around ({3:F1}, {4:F1}, {5:F1}) the cut meets the skin at a shallow angle, so a piece ends in a thin edge there",
            objectName, plane + 1, ThinEdgeMm, ThinAt[0], ThinAt[1], ThinAt[2]));
        // Distinct gives one warning per part, even when it is listed repeatedly.
        foreach (string part in OpenParts.Distinct())
            warnings.Add(string.Format(ci, "{0} cut {1}: {2} is not a closed solid, so the traced cut went around it. Repair it first", objectName, plane + 1, part));
    }
}
