using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Cytaren.Core;

namespace Cytaren.Formats;

/// <summary>
/// The project file: 3MF with the BambuStudio production extensions. 3D/3dmodel.model carries the build
/// items and the objects with their components. Each object file carries the triangles and the
/// per-triangle paint (colour, supports, seam). Load returns the objects with their instances and
/// components. GetMesh reads a component's triangles from its object file.
/// </summary>
public static class Project
{
    public const string NS3MF = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    public const string NSP = "http://schemas.microsoft.com/3dmanufacturing/production/2015/06";
    public static CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Row-major 3x3 followed by the translation, the 3MF order. A new array on every call, so a
    /// caller may change it without touching anyone else's.
    /// </summary>
    public static double[] Identity() => new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

    /// <summary>
    /// Empty, or fewer than 12 numbers, gives the identity. Numbers past the twelfth are ignored. A
    /// non-number among the first twelve throws through Num.
    /// </summary>
    public static double[] ParseM(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return Identity();
        var p = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 12)
            return Identity();
        var m = new double[12];
        for (int i = 0; i < 12; i++)
            m[i] = Num(p[i]);
        return m;
    }

    /// <summary>
    /// A number a file gave us, read in the invariant culture. A comma decimal ("1,5") is accepted too.
    /// Anything that is not a finite number throws.
    /// </summary>
    public static double Num(string? s)
    {
        // double.TryParse accepts "NaN" and "Infinity" in the invariant culture, so those are
        // rejected here explicitly. Null falls through to the throw.
        if (s != null && double.TryParse(s, NumberStyles.Float, IC, out var d) && !double.IsNaN(d) && !double.IsInfinity(d))
            return d;
        // Float style has no thousands separator, so "1,5" fails above and parses here as 1.5.
        // "1,000.5" becomes "1.000.5" and throws.
        if (s != null && s.IndexOf(',') >= 0
            && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, IC, out d) && !double.IsNaN(d) && !double.IsInfinity(d))
            return d;
        throw new FormatException($"'{s}' is not a number");
    }

    public static List<SrcObject> Load(string root)
    {
        var mdoc = new XmlDocument();
        mdoc.Load(Path.Combine(root, "3D", "3dmodel.model"));
        var nm = new XmlNamespaceManager(mdoc.NameTable);
        nm.AddNamespace("m", NS3MF);

        // byId keeps only the first build item's transform as ItemM. instances keeps every item's
        // transform in file order.
        var byId = new Dictionary<string, double[]?>();
        var instances = new Dictionary<string, List<double[]>>();
        foreach (XmlElement it in mdoc.SelectNodes("//m:build/m:item", nm)!)
        {
            var id = it.GetAttribute("objectid");
            var m = ParseM(it.GetAttribute("transform"));
            if (!byId.ContainsKey(id))
                byId[id] = m;
            if (!instances.TryGetValue(id, out var il))
                instances[id] = il = new List<double[]>();
            il.Add(m);
        }
        // objects count whether or not a build item points at them - a part that is in no build item is
        // still in the file

        var objs = new List<SrcObject>();
        foreach (XmlElement o in mdoc.SelectNodes("//m:resources/m:object", nm)!)
        {
            var id = o.GetAttribute("id");
            // An object with no build item gets a null ItemM.
            byId.TryGetValue(id, out var transform);
            var src = new SrcObject { Id = id, ItemM = transform };
            if (instances.TryGetValue(id, out var ins))
                src.Instances = ins;
            foreach (XmlElement c in o.SelectNodes("m:components/m:component", nm)!)
            {
                // The path sits in the production namespace. Empty means the main model file. The
                // leading slash is trimmed so the path combines under root.
                var path = c.GetAttribute("path", NSP);
                src.Comps.Add(new Component
                {
                    Path = string.IsNullOrEmpty(path) ? "3D/3dmodel.model" : path.TrimStart('/'),
                    ObjectId = c.GetAttribute("objectid"),
                    M = ParseM(c.GetAttribute("transform")),
                });
            }
            objs.Add(src);
        }

        // the part names and the per-object metadata
        var cfg = Path.Combine(root, "Metadata", "model_settings.config");
        if (!File.Exists(cfg))
            return objs;
        var csrc = new XmlDocument();
        csrc.Load(cfg);
        foreach (XmlElement o in csrc.SelectNodes("/config/object")!)
        {
            // Config objects whose id matches no model object are ignored.
            var obj = objs.FirstOrDefault(x => x.Id == o.GetAttribute("id"));
            if (obj == null)
                continue;
            foreach (XmlElement md in o.SelectNodes("metadata")!)
            {
                var key = md.GetAttribute("key");
                // name and extruder go into properties, not Meta. Object metadata with an empty
                // key is dropped, but part metadata keeps it.
                if (key == "name")
                    obj.Name = md.GetAttribute("value");
                else if (key == "extruder")
                    obj.Extruder = md.GetAttribute("value");
                else if (key.Length > 0)
                    obj.Meta.Add(new KeyValuePair<string, string>(key, md.GetAttribute("value")));
            }
            foreach (XmlElement p in o.SelectNodes("part")!)
            {
                var part = new SrcPart { Id = p.GetAttribute("id"), Subtype = p.GetAttribute("subtype") };
                foreach (XmlElement md in p.SelectNodes("metadata")!)
                    part.Meta.Add(new KeyValuePair<string, string>(md.GetAttribute("key"), md.GetAttribute("value")));
                // A repeated part id replaces the earlier part.
                obj.Parts[part.Id] = part;
            }
        }
        return objs;
    }

    /// <summary>What the cache holds per object file: its meshes by object id, read once and answered from
    /// memory after.</summary>
    private static readonly Dictionary<string, Dictionary<string, Mesh>> cache
        = new Dictionary<string, Dictionary<string, Mesh>>();

    /// <summary>Drop what the cache holds for a project - File - Save overwrites an object file, and an
    /// open that follows must read the bytes that are there NOW, not the ones from before the save.</summary>
    public static void Forget(string root)
    {
        // Cache keys are full paths built by GetMesh, so root is made full before the prefix
        // match.
        var full = Path.GetFullPath(root);
        lock (cache)
            foreach (var k in cache.Keys.Where(k => k.StartsWith(full, StringComparison.OrdinalIgnoreCase)).ToList())
                cache.Remove(k);
    }

    /// <summary>Drop EVERYTHING the cache holds.</summary>
    public static void ForgetAll()
    {
        lock (cache)
            cache.Clear();
    }

    public static Mesh GetMesh(string root, Component c)
    {
        // GetFullPath resolves ".." before the containment test. Root gets exactly one trailing
        // separator, so a sibling folder whose name starts with root's name does not pass.
        var path = Path.GetFullPath(Path.Combine(root, c.Path.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A part of this project points outside the project: " + c.Path);

        Dictionary<string, Mesh>? file;
        lock (cache)
            cache.TryGetValue(path, out file);
        if (file == null)
        {
            // read outside the lock; a reader that stored the same file first wins
            var read = LoadModelFile(path);
            lock (cache)
            {
                if (cache.TryGetValue(path, out var known))
                    file = known;
                else
                    cache[path] = file = read;
            }
        }
        // A null ObjectId looks up "", the key LoadModelFile uses for an object without an id. The
        // Mesh returned is the cached instance, so changing it changes what later calls return.
        if (!file.TryGetValue(c.ObjectId ?? "", out var m))
            throw new InvalidDataException("A part of this project is missing: object " + c.ObjectId + " of " + c.Path);
        return m;
    }

    public static Dictionary<string, Mesh> LoadModelFile(string path)
    {
        var files = new Dictionary<string, Mesh>();
        using var r = XmlReader.Create(path);
        // Vertices and triangles go to the most recent object element.
        Mesh cur = null!;
        while (r.Read())
        {
            if (r.NodeType != XmlNodeType.Element)
                continue;
            switch (r.LocalName)
            {
                case "vertex":
                    cur.V.Add(Num(r.GetAttribute("x"))); cur.V.Add(Num(r.GetAttribute("y"))); cur.V.Add(Num(r.GetAttribute("z")));
                    break;
                case "triangle":
                    cur.T.Add(int.Parse(r.GetAttribute("v1")!, IC)); cur.T.Add(int.Parse(r.GetAttribute("v2")!, IC)); cur.T.Add(int.Parse(r.GetAttribute("v3")!, IC));
                    // P gets one entry per triangle, null when there is no paint_color, so P stays
                    // parallel to the triangles.
                    var pc = r.GetAttribute("paint_color"); cur.P.Add(pc);
                    // A triangle with only v1, v2, v3 (and paint_color) has no other paint, so
                    // Read is skipped. With paint_color, 4 attributes gives null and 5 reads.
                    cur.AddOther(r.AttributeCount <= (pc == null ? 3 : 4) ? null
                        : OtherPaint.Read(r.GetAttribute("paint_supports"), r.GetAttribute("paint_seam")));
                    break;
                case "object":
                    cur = new Mesh();
                    // A repeated object id replaces the earlier mesh.
                    files[r.GetAttribute("id") ?? ""] = cur;
                    break;
            }
        }
        // a triangle that names a corner that is not there would otherwise give a wrong mesh, with nothing said
        foreach (var m in files.Values)
        {
            // Indices must fall within the vertices. 12 coordinates give 4 corners, so 0 to 3.
            int nv = m.V.Count / 3;
            foreach (var t in m.T)
                if (t < 0 || t >= nv)
                    throw new InvalidDataException("A triangle in " + Path.GetFileName(path) + " names a corner that does not exist.");
        }
        return files;
    }

    /// <summary>
    /// At most 7 decimals, no trailing zeros, invariant: 1.50 gives "1.5" and 0.12345678 gives
    /// "0.1234568".
    /// </summary>
    public static string F(double v) => v.ToString("0.#######", IC);

    public static void WriteModelFile(string path, IList<KeyValuePair<int, Mesh>> objs, IList<string> uuids)
    {
        // UTF-8 without a byte-order mark, with a 1 MB buffer.
        using var sw = new StreamWriter(path, false, new UTF8Encoding(false), 1024 * 1024);
        sw.Write(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"" + NS3MF + "\" xmlns:BambuStudio=\"http://schemas.bambulab.com/package/2021\" xmlns:p=\"" + NSP + "\" requiredextensions=\"p\">\n"
            + " <metadata name=\"BambuStudio:3mfVersion\">1</metadata>\n"
            + " <resources>\n");
        for (int i = 0; i < objs.Count; i++)
        {
            var m = objs[i].Value;
            // uuids is parallel to objs and needs an entry for every object.
            sw.Write("  <object id=\"" + objs[i].Key + "\" p:UUID=\"" + uuids[i] + "\" type=\"model\">\n");
            sw.Write("   <mesh>\n    <vertices>\n");
            for (int v = 0; v < m.V.Count; v += 3)
                sw.Write("     <vertex x=\"" + F(m.V[v]) + "\" y=\"" + F(m.V[v + 1]) + "\" z=\"" + F(m.V[v + 2]) + "\"/>\n");
            sw.Write("    </vertices>\n    <triangles>\n");
            for (int t = 0; t < m.NT; t++)
            {
                sw.Write("     <triangle v1=\"" + m.T[3 * t] + "\" v2=\"" + m.T[3 * t + 1] + "\" v3=\"" + m.T[3 * t + 2] + "\"");
                var col = m.P[t];
                // Colours starting with "CAP" or '@', and "HOLE", are never written to the file.
                if (col != null && !col.StartsWith("CAP", StringComparison.Ordinal) && col[0] != '@' && col != "HOLE")
                    sw.Write(" paint_color=\"" + col + "\"");
                var other = m.OtherAt(t);
                // Supports and seam are written only when the paint has no Corners.
                if (other is { Corners: null })
                {
                    if (other.Supports != null)
                        sw.Write(" paint_supports=\"" + other.Supports + "\"");
                    if (other.Seam != null)
                        sw.Write(" paint_seam=\"" + other.Seam + "\"");
                }
                sw.Write("/>\n");
            }
            sw.Write("    </triangles>\n   </mesh>\n  </object>\n");
        }
        // The build element stays empty.
        sw.Write(" </resources>\n <build/>\n</model>\n");
    }
}
