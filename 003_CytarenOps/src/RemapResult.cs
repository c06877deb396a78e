using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml.XPath;
using System.Collections.Concurrent;
using Cytaren.Formats;
using Clipper2Lib;

namespace Cytaren.Ops;

#if false // RemapPart and RemapInventory stand in Remap.cs (the copy the build uses)
/// <summary>One model part and the filament array its paint uses.</summary>
public sealed class RemapPart
{
    public string ObjectId, ObjectName, PartId, PartName;
    public string ModelFile, Subtype;
    public int Triangles, Painted;
    public double Cx, Cy; // visual center, world mm

    /// <summary>
    /// The purge estimate skips parts with no Comp.
    /// </summary>
    internal Component? Comp;
    /// <summary>
    /// Shows only the object name when the part is unnamed or named like its object.
    /// </summary>
    public string Label => string.IsNullOrEmpty(PartName) || PartName == ObjectName ? ObjectName : ObjectName + "/" + PartName;

    /// <summary>The filament id this part is set to print with. 1-based.</summary>
    public int Extruder = 1;
    public int Plate = 1;
    /// <summary>Paint area per original filament TID, from the real geometry. Index 0 = unpainted.</summary>
    public double[] Area = new double[1];
}

/// <summary>Everything read out of a project, with the colors that matter already known.</summary>
public sealed class RemapInventory
{
    public int Filaments, PaintedTriangles, Triangles;
    /// <summary>
    /// True once any triangle is painted.
    /// </summary>
    public bool IsPainted => PaintedTriangles > 0;
    public List<string> Colors = new();      // original filament colours, TID order
    public List<string> Presets = new();     // slicer preset of each filament
    public List<string> FilamentIds = new(); // project_filament_ids
    public List<RemapPart> Parts = new();
    /// <summary>Paint area per TID across the whole project. Index 0 = unpainted.</summary>
    public double[] Area = new double[1];
    public string Printer = "";
}

#endif

public sealed class RemapResult
{
    public string OutputPath;
    public int Parts, Triangles, Repainted;
    public List<FilamentSlot> Slots = new();
    public double[] AreaBySlot = Array.Empty<double>();
    public List<string> Warnings = new();
    public List<string> Previews = new();
    public Dictionary<string, int> NewExtruder = new();
}
