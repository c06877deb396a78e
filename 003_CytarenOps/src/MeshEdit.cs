using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>One payload mesh of a project to rewrite (ProjectRewrite.Write): a new mesh for it, or none to
/// remove its part.</summary>
public sealed class MeshEdit
{
    /// <summary>The model entry holding the mesh, e.g. 3D/Objects/object_1.model.</summary>
    public string ModelFile = "";
    public string MeshId = "";
    /// <summary>Null removes the part.</summary>
    public Mesh? Mesh;
    /// <summary>The mesh's triangle count before the edit, for the model_settings face counts.</summary>
    public int OldTriangles;
    /// <summary>The extra attributes of new triangle t, from the old mesh's extras (one per old triangle).</summary>
    public Func<List<string?>, int, string?>? Extras;
    /// <summary>The objects whose components and part entries a removal drops; all when null.</summary>
    public List<string>? Objects;
}

/// <summary>A new part to add to an existing object of a project (ProjectRewrite.Write's adds).</summary>
public sealed class PartAdd
{
    /// <summary>The container object in the root model.</summary>
    public string ObjectId = "";
    /// <summary>The model entry the new mesh object goes in.</summary>
    public string ModelFile = "";
    public Mesh Mesh;
    public string? Name;
    public int Extruder;
    /// <summary>The component transform, 12 values; the identity when null.</summary>
    public double[]? Transform;
    /// <summary>The part's model_settings matrix; the identity when null.</summary>
    public string? Matrix;
}
