using System.Collections.Generic;
using System.Numerics;
using Clipper2Lib;

namespace Cytaren.Core;

// One exported object (a colour/volume region) and the mesh it becomes.
public sealed class Part {
    public string Name;
    public int Extruder;
    public string Color;
    public List<Region> Solids = new List<Region>();
    // Already-built 3D fragments appended verbatim by BuildMesh.
    public List<Mesh> Extra = new List<Mesh>();
    public double Z0, Z1;
    public Mesh Mesh; // filled by BuildMesh
    /// <summary>
    /// All Solids share the one Z0..Z1 height range, and Extra meshes are added unshifted. Each
    /// call builds a fresh mesh and replaces Mesh.
    /// </summary>
    public Mesh BuildMesh() {
        var m = new Mesh();
        foreach (var s in Solids) m.Prism(s, Z0, Z1);
        foreach (var e in Extra) m.Add(e);
        Mesh = m;
        return m;
    }
}

// One tool's pocket outline and the height range it spans.
public sealed class PocketPrism {
    public PointD[] Poly;
    public double Z0, Z1;
}
