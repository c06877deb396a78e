namespace Cytaren.Core;

/// <summary>
/// Problems found in a mesh. The flags may be combined.
/// </summary>
[Flags]
public enum MeshProblem : byte
{
    /// <summary>
    /// The flags are combined, and None means no problem was found.
    /// </summary>
    None = 0,
    Open = 1 << 0,                 // boundary edges
    NonManifold = 1 << 1,          // edge shared by 3+ triangles, or a T-junction
    Flipped = 1 << 2,              // an edge traversed the same way twice
    InsideOut = 1 << 3,            // a closed shell with negative signed volume
    Degenerate = 1 << 4,           // zero-area or coincident-vertex triangles
    /// <summary>
    /// The highest flag uses bit 5, leaving two spare bits in the byte.
    /// </summary>
    Doubled = 1 << 5,              // coincident faces
}

/// <summary>What was done to a face or a component during repair.</summary>
public enum RepairedHow : byte { Kept, Moved, Turned, Split, Filled }
