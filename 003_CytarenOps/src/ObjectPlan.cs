using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cytaren.Ops;

public class ObjectPlan
{
    /// <summary>
    /// Has no default; stays null until set.
    /// </summary>
    public string ObjectId { get; set; }
    public string? Name { get; set; }
    public bool Include { get; set; } = true;    // kept out of the pieces when unchecked
    public double? ScaleOverride { get; set; }
    /// <summary>
    /// An observable collection so bound views follow planes being added or removed.
    /// </summary>
    public ObservableCollection<PlaneSpec> Planes { get; set; } = new();
    public PieceSupport? Support { get; set; }
    // per-object infill and wall-loop counts; null means the default
    public double? InfillPercent { get; set; }
    public int? WallLoops { get; set; }

    /// <summary>
    /// Left out of the JSON when null; a plan saved without mates reads back with null, not an
    /// empty list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<LockedMate>? Mates { get; set; }
}

/// <summary>
/// A cut face's mate: the pins and keys placed on it.
/// </summary>
public class LockedMate
{
    public int Plane { get; set; }
    public int CellNeg { get; set; }
    public int CellPos { get; set; }
    public bool KeysSlideAlongU { get; set; }
    public List<LockedPin> Pins { get; set; } = new();
    public List<LockedKey> Keys { get; set; } = new();
}

public class LockedPin
{
    public double U { get; set; }         // the face's own coordinates
    public double V { get; set; }
    public string Size { get; set; }
}

public class LockedKey
{
    public double A  { get; set; }
    public double S0 { get; set; }        // end positions along the boundary
    public double S1 { get; set; }
    public bool TabOnNeg { get; set; }
}

public class PinSize
{
    public double D { get; set; }
    public double L { get; set; }
}
