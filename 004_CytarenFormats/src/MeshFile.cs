using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Cytaren.Core;

namespace Cytaren.Formats;

/// <summary>
/// Reading a mesh file and writing one back - STL, OBJ, 3MF and GLB are read, STL and OBJ are written.
/// A mesh file is one body: positions and triangles, no project metadata.
/// </summary>
public static class MeshFile
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static readonly string[] ReadableExtensions = new[] { ".stl", ".obj", ".3mf", ".glb" };
    public static readonly string[] WritableExtensions = new[] { ".stl", ".obj" };

    /// <summary>
    /// Extensions compare case-insensitively. A null path counts as no extension.
    /// </summary>
    public static bool CanRead(string path) =>
        Array.Exists(ReadableExtensions, e => string.Equals(e, Path.GetExtension(path ?? ""), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The body of a mesh file as one mesh. A 3MF's objects are laid out at their build transforms and
    /// merged.
    /// </summary>
    public static Mesh Read(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("mesh file not found: " + path);

        Mesh m;
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".stl": m = MeshInterchange.ReadStl(path); break;
            case ".obj": m = ReadObj(path); break;
            case ".3mf": m = ReadFirst3mf(path); break;
            case ".glb": m = MeshInterchange.ReadGlb(path, null).M; break;
            default: throw new NotSupportedException("cannot read " + Path.GetExtension(path) + " (" + string.Join(", ", ReadableExtensions) + " only)");
        }
        Sane(m, path);
        return m;
    }

    /// <summary>
    /// What a file cannot say about itself - NaN coordinates every calculation stumbles over, a file with
    /// no triangles: those get rejected where the file is read, with the file's name.
    /// </summary>
    private static void Sane(Mesh m, string path)
    {
        // A null mesh or one with no triangles is rejected before the coordinate check.
        if (m == null || m.NT == 0)
            throw new InvalidDataException(Path.GetFileName(path) + " contains no triangles");
        for (int i = 0; i < m.V.Count; i++)
            if (double.IsNaN(m.V[i]) || double.IsInfinity(m.V[i]))
                throw new InvalidDataException(Path.GetFileName(path) + " has vertex coordinates that are not numbers - the file is damaged");
    }

    /// <summary>Write a mesh file. STL and OBJ only.</summary>
    public static void Write(string path, Mesh m, string? name = null)
    {
        name = name ?? Path.GetFileNameWithoutExtension(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".stl": File.WriteAllBytes(path, StlBinary(m, name)); break;
            case ".obj": WriteObj(path, m, name); break;
            default: throw new NotSupportedException("cannot write " + Path.GetExtension(path) + " (" + string.Join(", ", WritableExtensions) + " only)");
        }
    }

    /// <summary>Binary STL.</summary>
    public static byte[] StlBinary(Mesh m, string name)
    {
        // 80-byte header plus 4-byte count, then 50 bytes per triangle: 12 floats and a 2-byte
        // attribute. 10 triangles give 584 bytes.
        using var ms = new MemoryStream(84 + m.NT * 50);
        using var bw = new BinaryWriter(ms);

        var header = new byte[80];
        // a binary STL's header must not announce itself as an ASCII one - readers decide which form it
        // is by the first bytes
        var titled = name ?? "mesh";
        if (titled.StartsWith("solid", StringComparison.OrdinalIgnoreCase))
            titled = "binary " + titled;
        // Characters outside ASCII become '?'. At most 79 bytes are copied, so the header keeps a
        // trailing zero.
        var hb = Encoding.ASCII.GetBytes(titled);
        Array.Copy(hb, header, Math.Min(hb.Length, 79));
        bw.Write(header);
        // The count must agree with the records the loop writes, one per three entries of T.
        bw.Write((uint)m.NT);

        for (int t = 0; t < m.T.Count; t += 3)
        {
            int a = m.T[t] * 3, b = m.T[t + 1] * 3, c = m.T[t + 2] * 3;
            double ux = m.V[b] - m.V[a], uy = m.V[b + 1] - m.V[a + 1], uz = m.V[b + 2] - m.V[a + 2];
            double vx = m.V[c] - m.V[a], vy = m.V[c + 1] - m.V[a + 1], vz = m.V[c + 2] - m.V[a + 2];
            // Normal is (b-a)×(c-a), so it follows the corner order. A degenerate triangle keeps
            // the zero normal instead of dividing by zero.
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len > 0) { nx /= len; ny /= len; nz /= len; }
            bw.Write((float)nx); bw.Write((float)ny); bw.Write((float)nz);
            foreach (var at in new[] { a, b, c })
            {
                bw.Write((float)m.V[at]); bw.Write((float)m.V[at + 1]); bw.Write((float)m.V[at + 2]);
            }
            bw.Write((ushort)0);
        }
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>A Wavefront OBJ - positions and triangles; 1-based faces, v/vt/vn forms tolerated.</summary>
    public static Mesh ReadObj(string path)
    {
        var m = new Mesh();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            if (line.StartsWith("v ", StringComparison.Ordinal))
            {
                var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 4)
                {
                    // Invariant parse with no comma fallback: "1,5" throws here. A "v" line with
                    // fewer than three coordinates adds nothing.
                    m.V.Add(double.Parse(p[1], IC));
                    m.V.Add(double.Parse(p[2], IC));
                    m.V.Add(double.Parse(p[3], IC));
                }
            }
            else if (line.StartsWith("f ", StringComparison.Ordinal))
            {
                var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                var idx = new List<int>(p.Length - 1);
                for (int k = 1; k < p.Length; k++)
                {
                    var tok = p[k];
                    // Only the position index before the first slash counts: "3/1/2" gives 3.
                    int slash = tok.IndexOf('/');
                    if (slash >= 0)
                        tok = tok.Substring(0, slash);
                    int v = int.Parse(tok, IC);
                    // Negative indices count back from the vertices read so far: with 8 read, -1
                    // gives 7.
                    idx.Add(v > 0 ? v - 1 : m.NV + v);
                }
                // polygons are fanned into triangles
                for (int k = 2; k < idx.Count; k++)
                {
                    m.T.Add(idx[0]); m.T.Add(idx[k - 1]); m.T.Add(idx[k]);
                    // One null colour per triangle keeps P parallel to the triangles.
                    m.P.Add(null);
                }
            }
        }
        m.Validate("obj");
        return m;
    }

    public static void WriteObj(string path, Mesh m, string name)
    {
        using var sw = new StreamWriter(path, false, new UTF8Encoding(false), 1024 * 1024);
        sw.Write("# " + (name ?? "mesh") + " - written by Cytaren 3D Studio\n");
        sw.Write("o " + (name ?? "mesh") + "\n");
        for (int v = 0; v < m.V.Count; v += 3)
            sw.Write("v " + F(m.V[v]) + " " + F(m.V[v + 1]) + " " + F(m.V[v + 2]) + "\n");
        for (int t = 0; t < m.T.Count; t += 3)
            sw.Write("f " + (m.T[t] + 1) + " " + (m.T[t + 1] + 1) + " " + (m.T[t + 2] + 1) + "\n");
    }

    /// <summary>
    /// Six decimals here, one fewer than Project.F.
    /// </summary>
    private static string F(double d) => d.ToString("0.######", IC);

    /// <summary>
    /// A 3MF's body: each build item laid out at its transform, through its components, all merged into
    /// one mesh. A part the config marks as other than a normal part is left out.
    /// </summary>
    public static Mesh ReadFirst3mf(string path)
    {
        var parts = new List<Mesh>();
        using var za = ZipFile.OpenRead(path);
        // what the model enters at - the package's own name for it first (Open Packaging Conventions), then
        // the convention's name - and each object file the ids refer to is read from the package, once
        var root = RootModel(za);
        var files = new Dictionary<string, MeshInterchange.Tmf>(StringComparer.OrdinalIgnoreCase);
        // Each package entry is read once, and entry names compare case-insensitively.
        Func<string, MeshInterchange.Tmf> file = p => { if (!files.TryGetValue(p, out var f)) { f = MeshInterchange.Read3mf(za, p); files[p] = f; } return f; };
        // the parts model_settings.config marks as not normal parts - they are not part of the body
        var skip = NotShape(za);
        var t = file(root);
        var identity = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
        // With no build items, every object with its own mesh is placed at the identity.
        // Component-only objects are then not roots.
        foreach (var (id, xf) in t.Items.Count > 0 ? t.Items
                 : t.Objects.Where(o => o.M != null).Select(o => (o.Id, identity)).ToList())
            Place(file, root, id, xf, skip, parts, 0);
        var m = Mesh.Merge(parts);
        if (m.NT == 0)
            throw new InvalidDataException(Path.GetFileName(path) + " has no triangles");
        return m;
    }

    /// <summary>
    /// An object laid out: its own body at its transform, and every component at the component's transform
    /// composed with it.
    /// </summary>
    private static void Place(Func<string, MeshInterchange.Tmf> file, string entry, int id, double[] xf,
        HashSet<string> skip, List<Mesh> parts, int depth)
    {
        // More than 16 levels of components is reported as a loop.
        if (depth > 16)
            throw new InvalidDataException("the 3MF's components refer to each other in a loop");
        var o = file(entry).ById(id);
        // An id the file does not have adds nothing.
        if (o == null)
            return;
        // the object's own triangles, at its transform
        if (o.M != null && o.M.NT > 0)
            parts.Add(o.M.Transformed(xf));
        foreach (var (cid, cxf, cpath) in o.Comps)
            // a part the config marks as not a normal part is no body of its own
            if (depth == 0 && skip.Contains(id.ToString(IC) + "/" + cid.ToString(IC)))
                continue;
            else
                Place(file, cpath ?? entry, cid, MeshInterchange.Mul(cxf, xf), skip, parts, depth + 1);
    }

    /// <summary>
    /// What the package's relationships say the model is; the default name otherwise.
    /// </summary>
    private static string RootModel(ZipArchive za)
    {
        var rels = za.GetEntry("_rels/.rels");
        if (rels != null)
            try
            {
                // With no resolver, no external entity is fetched.
                var doc = new System.Xml.XmlDocument { XmlResolver = null };
                using (var s = rels.Open()) doc.Load(s);
                foreach (System.Xml.XmlElement r in doc.GetElementsByTagName("Relationship"))
                    if ((r.GetAttribute("Type") ?? "").EndsWith("/3dmodel", StringComparison.Ordinal)
                        && za.GetEntry(r.GetAttribute("Target").TrimStart('/')) != null)
                        return r.GetAttribute("Target").TrimStart('/');
            }
            catch (System.Xml.XmlException) { }
        return "3D/3dmodel.model";
    }

    /// <summary>
    /// The parts model_settings.config marks as other than normal parts - each as object id/part id. No
    /// config (the spec's plain 3MF) means nothing to skip.
    /// </summary>
    private static HashSet<string> NotShape(ZipArchive za)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var cfg = za.GetEntry("Metadata/model_settings.config");
        if (cfg == null)
            return set;
        try
        {
            var doc = new System.Xml.XmlDocument { XmlResolver = null };
            using (var s = cfg.Open()) doc.Load(s);
            foreach (System.Xml.XmlElement o in doc.SelectNodes("/config/object")!)
                foreach (System.Xml.XmlElement p in o.SelectNodes("part")!)
                {
                    var sub = p.GetAttribute("subtype") ?? "";
                    // An empty subtype counts as a normal part.
                    if (sub.Length > 0 && sub != "normal_part")
                        set.Add(o.GetAttribute("id") + "/" + p.GetAttribute("id"));
                }
        }
        catch (System.Xml.XmlException) { }
        return set;
    }
}
