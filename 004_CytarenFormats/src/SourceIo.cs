using System;
using System.Collections.Generic;
using Cytaren.Core;

namespace Cytaren.Formats;

/// <summary>A referenced STL/3mf part.</summary>
public class Component
{
    public string Path;
    public string ObjectId;
    /// <summary>Transform; may be null.</summary>
    public double[] M;
}

/// <summary>A subpart of an object. Subtype is what separates real geometry from a
/// modifier or a negative volume: only an empty subtype or "normal_part" is printed.</summary>
public class SrcPart
{
    public string Id;
    public string Subtype;
    public List<KeyValuePair<string, string>> Meta = new();
    /// <summary>
    /// Linear scan. With duplicate keys the first one wins, and a missing key gives null.
    /// </summary>
    public string Get(string k) { foreach (var kv in Meta) if (kv.Key == k) return kv.Value; return null; }
    public bool Printed => string.IsNullOrEmpty(Subtype) || Subtype == "normal_part";
}

public class SrcObject
{
    public string Id, Name, Extruder;
    public List<Component> Comps = new();
    public List<double[]> Instances = new();
    public Dictionary<string, SrcPart> Parts = new();
    public List<KeyValuePair<string, string>> Meta = new();
    /// <summary>Item transform.</summary>
    public double[] ItemM;

    /// <summary>True when this component contributes to the build plate: it names no
    /// known part, or the part it names is printed.</summary>
    public bool IsPrinted(Component c)
    {
        // A null ObjectId is looked up as "". A component naming no known part counts as printed.
        return !Parts.TryGetValue(c.ObjectId ?? "", out SrcPart p) || p.Printed;
    }
}

public static class ModelXml
{
    // --- low-level attribute scanner: the hot path for a large file ---------

    // Returns the index just after the match found at/after 'from'.
    static int AttrStart(string line, string name, int from = 0)
    {
        // This is a plain substring search, so callers pass the leading space and the =" to avoid
        // hits inside other names. For example, " x=\"" does not match " xx=\"".
        int i = line.IndexOf(name, from, StringComparison.Ordinal);
        return i < 0 ? -1 : i + name.Length;
    }

    static string AttrStr(string line, string name)
    {
        int s = AttrStart(line, name);
        if (s < 0) return null;
        int e = line.IndexOf('"', s);
        // A missing attribute gives null. The value runs up to the next quote.
        return line.Substring(s, e - s);
    }

    static double AttrNum(string line, string name)
    {
        // The attribute must be present on the line, with its value closed by a quote.
        int s = AttrStart(line, name);
        int e = line.IndexOf('"', s);
        // Invariant culture makes "1.5" parse the same under any locale. Float also accepts
        // exponents.
        return double.Parse(line.AsSpan(s, e - s), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    static int AttrInt(string line, string name)
    {
        int s = AttrStart(line, name);
        int e = line.IndexOf('"', s);
        return int.Parse(line.AsSpan(s, e - s), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Load just the geometry (vertices, triangles, paint string per triangle)
    /// of one object from an unzipped 3mf model, scanning line by line.</summary>
    public static SurfaceMesh LoadModel(string path, string objectId = "1")
    {
        // Capacities are presized for large models to avoid regrowth. V holds x,y,z per vertex,
        // flat, and T holds v1,v2,v3 per triangle, flat.
        var V = new List<float>(6_000_000);
        var T = new List<int>(12_000_000);
        var paintStrs = new List<string>(4_000_000);

        bool inObj = false;
        // The 1 << 22 buffer is 4 MiB. false turns off BOM detection.
        using (var sr = new System.IO.StreamReader(path, System.Text.Encoding.UTF8, false, 1 << 22))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Skip leading whitespace to get the tag.
                int k = 0; while (k < line.Length && line[k] == ' ') k++;

                // The trailing space separates "<vertex " from "<vertices>", and "<triangle " from
                // "<triangles>".
                if (String.CompareOrdinal(line, k, "<vertex ", 0, 8) == 0)
                {
                    if (inObj)
                    {
                        V.Add((float)AttrNum(line, " x=\""));
                        V.Add((float)AttrNum(line, " y=\""));
                        V.Add((float)AttrNum(line, " z=\""));
                    }
                }
                else if (String.CompareOrdinal(line, k, "<triangle ", 0, 10) == 0)
                {
                    if (inObj)
                    {
                        T.Add(AttrInt(line, " v1=\""));
                        T.Add(AttrInt(line, " v2=\""));
                        T.Add(AttrInt(line, " v3=\""));
                        // One entry per triangle keeps paintStrs parallel to T: face f uses
                        // T[3f..3f+2].
                        paintStrs.Add(AttrStr(line, " paint_color=\""));   // may be null
                    }
                }
                else if (String.CompareOrdinal(line, k, "<object ", 0, 8) == 0)
                {
                    // Every object tag resets the flag, so only elements under objects with the
                    // requested id are collected.
                    inObj = AttrStr(line, " id=\"") == objectId;
                }
            }
        }

        var m = new SurfaceMesh { V = V.ToArray(), T = T.ToArray(), TreeId = new int[paintStrs.Count] };
        // Intern the (often identical) paint strings.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int f = 0; f < paintStrs.Count; f++)
        {
            // Unpainted triangles share the id of "".
            string s = paintStrs[f] ?? "";
            // Ids are assigned in first-seen order, and Strings[id] gives back the string.
            if (!map.TryGetValue(s, out int id)) { id = m.Strings.Count; map[s] = id; m.Strings.Add(s); }
            m.TreeId[f] = id;
        }
        m.ParseTrees();
        return m;
    }

    // --- cache: parse once, analyse many times ------------------------------

    public static void SaveCache(SurfaceMesh m, string path)
    {
        using (var w = new System.IO.BinaryWriter(System.IO.File.Create(path)))
        {
            // Each array is preceded by its Int32 length. Strings use BinaryWriter's length
            // prefix. LoadCache reads in exactly this order.
            w.Write(m.V.Length); foreach (var v in m.V) w.Write(v);
            w.Write(m.T.Length); foreach (var t in m.T) w.Write(t);
            w.Write(m.TreeId.Length); foreach (var t in m.TreeId) w.Write(t);
            w.Write(m.Strings.Count); foreach (var s in m.Strings) w.Write(s);
        }
    }

    public static SurfaceMesh LoadCache(string path)
    {
        using (var r = new System.IO.BinaryReader(
            new System.IO.BufferedStream(System.IO.File.OpenRead(path), 1 << 22)))
        {
            var m = new SurfaceMesh();
            // There is no header or version, so a file written with another layout is misread
            // rather than rejected.
            int n = r.ReadInt32(); m.V = new float[n]; for (int i = 0; i < n; i++) m.V[i] = r.ReadSingle();
            n = r.ReadInt32(); m.T = new int[n]; for (int i = 0; i < n; i++) m.T[i] = r.ReadInt32();
            n = r.ReadInt32(); m.TreeId = new int[n]; for (int i = 0; i < n; i++) m.TreeId[i] = r.ReadInt32();
            n = r.ReadInt32(); for (int i = 0; i < n; i++) m.Strings.Add(r.ReadString());
            m.ParseTrees();
            return m;
        }
    }
}
