namespace Cytaren.Ops;

using System.Text.Json;
using System.Text.Json.Nodes;

// A from-source mesh the string could be stamped in, however the project wrote
// it: from Blender, from Illustrator, with its sheets in any order, traced with
// a weld tolerance, across a hundred separate objects or one lump. "Where is it,
// and what is it made of" is answered by its geometry, not by the file it came
// in -- that is the whole point of reading from source.
public sealed class StringCandidate
{
    public string ModelFile;   // Content/Models/060_jewel_me_d.my3dmod
    public string MeshId;      // its 16-hex SharedId in that file
    public string PartName;    // its Name
    public int Sheets, Triangles;
    public double Thickness;   // above the resting surface
    public double ZLo, ZHi;    // in slicer Z: depth, gap, top

    /// <summary>
    /// The same MeshId in two model files gives two distinct keys.
    /// </summary>
    public string Key => ModelFile + ":" + MeshId;
    /// <summary>
    /// The reference is fixed, but entries can still be added.
    /// </summary>
    public readonly List<string> UsedBy = new();
}
