namespace Cytaren.Ops;

/// <summary>One object to repaint, named inside its 3MF.</summary>
public sealed class PaintObject
{
    /// <summary>The value of the object's <c>id</c> attribute inside its plate model.</summary>
    public string? ObjectId { get; set; }

    /// <summary>The 3MF part holding it, e.g. <c>3D/Objects/object_7.model</c>.</summary>
    public string? ModelFile { get; set; }

    /// <summary>Plate the object sits on.</summary>
    public int Plate { get; set; } = 1;

    /// <summary>
    /// Per-object recipe override. Empty = inherit the job's Recipe.
    /// </summary>
    public string? Recipe { get; set; }

    public bool Include { get; set; } = true;
    /// <summary>
    /// A null ObjectId prints as empty, e.g. "object  (plate 1)", since interpolation renders null
    /// as nothing.
    /// </summary>
    public override string ToString() => $"object {ObjectId} (plate {Plate})";
}
