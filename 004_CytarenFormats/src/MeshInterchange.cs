/*
 * Turns mesh files in six interchange formats into Cytaren.Core Mesh objects. For 3MF it instead
 * builds a Tmf listing objects, components, build items and base materials, which callers assemble
 * themselves. Each reader checks the file's header and counts, passes positions to Mesh.Vert, and
 * hands the returned indices in threes to Mesh.Tri. PLY and OFF polygons are split into fans, and
 * glTF strips and fans are unrolled into single triangles. Two transform layouts coexist: 3MF uses
 * twelve-number row-vector affines (Xf, Apply, Mul, Transformed), and glTF uses sixteen-number
 * column-major matrices (Ident4, Mul4, Local, Det3).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using Cytaren.Core;

namespace Cytaren.Formats;

/// <summary>Readers for mesh interchange formats: STL (binary and ASCII), 3MF, binary glTF,
/// PLY and OFF.</summary>
public static class MeshInterchange
{
    /// <summary>Read an STL file, binary or ASCII. Vertices are reused by exact position so
    /// the result is closed and edge-stitched rather than a triangle soup.</summary>
    public static Mesh ReadStl(string path)
    {
        // The whole file is held in memory because the format test needs both the leading bytes
        // and the total length; the ASCII branch then reads the file a second time as text lines.
        byte[] b = File.ReadAllBytes(path);
        Mesh m = new();
        // ASCII STLs begin with "solid" and contain "facet"; binary STLs must not be mistaken
        // for ASCII just because their header happens to start with that word.
        bool ascii = b.Length > 5
            && Encoding.ASCII.GetString(b, 0, 5).Equals("solid", StringComparison.OrdinalIgnoreCase);
        // The size test needs the 32-bit triangle count at offset 80, so it only runs when the
        // file is longer than the 84-byte binary header.
        if (ascii && b.Length > 84)
        {
            // A binary STL whose 80-byte header starts with "solid" is common from some tools.
            // The size formula settles it: a real ASCII file is virtually never exactly one.
            uint n = BitConverter.ToUInt32(b, 80);
            // A binary STL is an 84-byte header plus 50 bytes per triangle, so a count of 2 must
            // give exactly 184 bytes. The product is taken in ulong so a count made of text bytes
            // cannot overflow.
            if (84 + 50UL * n == (ulong)b.Length)
            {
                ascii = false;
            }
        }
        if (ascii)
        {
            List<double[]> tri = new();
            foreach (string line0 in File.ReadLines(path))
            {
                // A null separator array splits on any whitespace and RemoveEmptyEntries drops the
                // runs, so indentation and repeated spaces do not matter.
                string[] t = line0.Trim().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                // Only a line of exactly "vertex" and three numbers counts, and the keyword match
                // is case-sensitive; facet normal lines are skipped, so stored normals are
                // discarded.
                if (t.Length == 4 && t[0] == "vertex")
                {
                    tri.Add(new[] { P(t[1]), P(t[2]), P(t[3]) });
                }
                if (t.Length > 0 && t[0] == "endloop")
                {
                    // A loop that did not hold exactly three vertices yields no triangle but is
                    // still cleared, so one odd facet does not shift its vertices into the next.
                    if (tri.Count == 3)
                    {
                        m.Tri(m.Vert(tri[0][0], tri[0][1], tri[0][2]),
                              m.Vert(tri[1][0], tri[1][1], tri[1][2]),
                              m.Vert(tri[2][0], tri[2][1], tri[2][2]));
                    }
                    tri.Clear();
                }
            }
        }
        else
        {
            // A file that does not start with "solid" and is under 84 bytes cannot even hold a
            // triangle count and is rejected here.
            if (b.Length < 84)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " is too short to be an STL (" + b.Length + " bytes)");
            }
            uint count = BitConverter.ToUInt32(b, 80);
            // The count is widened to long so that multiplying it by 50 cannot wrap; a file longer
            // than needed is accepted and its trailing bytes are ignored.
            long need0 = 84L + 50L * count;
            if (b.Length < need0)
            {
                // The message counts the whole 50-byte records present, e.g. 1,000 bytes give
                // (1000 - 84) / 50 = 18.
                throw new InvalidDataException(
                    Path.GetFileName(path) + " claims " + count.ToString("N0", CultureInfo.InvariantCulture)
                    + " triangles but holds only " + ((b.Length - 84) / 50).ToString("N0", CultureInfo.InvariantCulture)
                    + " - it is truncated or not an STL");
            }
            // o walks record by record from the first triangle, and the extra loop bound keeps
            // every read inside the array.
            int o = 84;
            for (uint i = 0; i < count && o + 50 <= b.Length; i++, o += 50)
            {
                // Each record begins with a 12-byte normal that is skipped, then three vertices of
                // three 4-byte floats (36 bytes), leaving the last 2 of the 50 bytes unread.
                int v = o + 12;
                int va = m.Vert(F(b, v), F(b, v + 4), F(b, v + 8));
                int vb = m.Vert(F(b, v + 12), F(b, v + 16), F(b, v + 20));
                int vc = m.Vert(F(b, v + 24), F(b, v + 28), F(b, v + 32));
                m.Tri(va, vb, vc);
            }
        }
        return m;
    }

    /// <summary>
    /// Reads a 4-byte float in the machine's byte order and widens it to double.
    /// </summary>
    private static double F(byte[] b, int o) => BitConverter.ToSingle(b, o);
    /// <summary>
    /// Parsing with the invariant culture reads a decimal point the same under any user locale;
    /// malformed text throws FormatException.
    /// </summary>
    private static double P(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    // 3x4 affine transforms, twelve numbers a side, position last. A 3MF transform names
    // the new position of the mesh's own origin, so a mesh point x lands at x*M + t.

    /// <summary>A 3MF "a b c d e f g h i j k l" transform. A missing or short one is the identity.</summary>
    private static double[] Xf(string? s)
    {
        // Blank or missing text returns the identity: rows of the linear part first, the
        // translation last.
        if (string.IsNullOrWhiteSpace(s))
        {
            return new[] { 1.0, 0, 0, 0, 1.0, 0, 0, 0, 1.0, 0, 0, 0 };
        }
        double[] v = s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Select(P).ToArray();
        // Any count other than twelve also falls back to the identity, but a token that is not a
        // number makes P throw before this check.
        return v.Length == 12 ? v : new[] { 1.0, 0, 0, 0, 1.0, 0, 0, 0, 1.0, 0, 0, 0 };
    }

    /// <summary>A point through an affine transform: the linear part acts on the left.</summary>
    public static double[] Apply(double[] m, double x, double y, double z) => new double[]
    {
        x * m[0] + y * m[3] + z * m[6] + m[9],
        x * m[1] + y * m[4] + z * m[7] + m[10],
        x * m[2] + y * m[5] + z * m[8] + m[11]
    };

    /// <summary>Compose two affine transforms into one that applies <paramref name="a"/> to a point before <paramref name="b"/>.</summary>
    public static double[] Mul(double[] a, double[] b)
    {
        // The linear part of the result is the product A·B in row-major order, which matches
        // Apply's convention of multiplying the point on the left.
        double[] r = new double[12];
        for (int j = 0; j < 3; j++)
        {
            for (int i = 0; i < 3; i++)
            {
                r[j * 3 + i] = a[j * 3 + 0] * b[i] + a[j * 3 + 1] * b[3 + i] + a[j * 3 + 2] * b[6 + i];
            }
        }
        // a's translation passes through all of b. For example, a moving by (1, 0, 0) and b
        // scaling by 2 with no offset give a combined offset of (2, 0, 0), since x·A·B + tA·B + tB
        // is the composed map.
        double[] t = Apply(b, a[9], a[10], a[11]);
        r[9] = t[0];
        r[10] = t[1];
        r[11] = t[2];
        return r;
    }

    /// <summary>An object in a 3MF: its own mesh (empty for a container), its name, the
    /// base material it names, and the objects it is built from, each under a transform.</summary>
    public sealed class Tmf
    {
        /// <summary>
        /// PIndex stays -1 without a parseable pindex attribute. M stays null until the object's
        /// first triangle, so a pure container keeps a null mesh. Each Comps entry holds the
        /// referenced object id, its transform and a part path, or null for this part.
        /// </summary>
        public sealed class Obj { public int Id; public string Name = ""; public int PIndex = -1; public Mesh? M; public List<(int Id, double[] M, string? Path)> Comps = new(); }
        public List<Obj> Objects = new();
        /// <summary>
        /// A linear scan for the first object with that id, returning null when there is none; with
        /// duplicate ids the earliest one wins.
        /// </summary>
        public Obj? ById(int id) => Objects.FirstOrDefault(o => o.Id == id);
        // the build items: the object id and its transform
        public List<(int Object, double[] M)> Items = new();
        // the base materials in declaration order, as (name, "#rrggbb" or empty)
        public List<(string Name, string Color)> Materials = new();
    }

    /// <summary>Read a 3MF: the model part inside its archive.</summary>
    public static Tmf Read3mf(string path, string entry = "3D/3dmodel.model")
    {
        using ZipArchive z = ZipFile.OpenRead(path);
        // The overload below finishes reading the entry before it returns, so disposing the
        // archive afterwards loses nothing.
        return Read3mf(z, entry);
    }

    /// <summary>Read a 3MF from an archive already open, so the whole file need not be read twice.</summary>
    public static Tmf Read3mf(ZipArchive za, string entry)
    {
        // One forward pass of an XmlReader: cur is the object being built and vp its vertex list,
        // since 3MF triangles name vertices by their position in the enclosing object's list. A
        // leading slash is trimmed so "/3D/3dmodel.model" and "3D/3dmodel.model" look up the same
        // entry.
        Tmf o = new();
        using Stream st = za.GetEntry(entry.TrimStart('/')) is { } g0
            ? g0.Open()
            : throw new InvalidDataException("the 3MF has no " + entry);
        // Whitespace nodes are skipped, and a DTD is ignored rather than processed.
        XmlReaderSettings xs = new() { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
        using XmlReader x = XmlReader.Create(st, xs);
        Tmf.Obj? cur = null;
        List<double[]> vp = new();
        while (x.Read())
        {
            // An object is filed only when its closing tag is seen, so everything gathered in
            // between belongs to it; vp is cleared so the next object's vertex numbering starts
            // again at zero.
            if (x.NodeType == XmlNodeType.EndElement && x.Name == "object" && cur != null)
            {
                o.Objects.Add(cur);
                cur = null;
                vp.Clear();
                continue;
            }
            if (x.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            // x.Name is the qualified name, so tags are matched as written, including any prefix.
            switch (x.Name)
            {
                case "object":
                {
                    // A missing or non-numeric id makes int.Parse throw, so every object read
                    // needs a numeric id; the name defaults to empty.
                    cur = new Tmf.Obj { Id = int.Parse(x.GetAttribute("id")!, CultureInfo.InvariantCulture), Name = x.GetAttribute("name") ?? "" };
                    // This TryParse uses the current culture and leaves PIndex at -1 when the
                    // attribute is absent or unreadable.
                    if (int.TryParse(x.GetAttribute("pindex"), out int i0))
                    {
                        cur.PIndex = i0;
                    }
                    vp.Clear();
                    break;
                }
                case "vertex":
                    // Vertices are kept as raw coordinates and become Mesh vertices only when a
                    // triangle names them.
                    vp.Add(new[] { P(x.GetAttribute("x")!), P(x.GetAttribute("y")!), P(x.GetAttribute("z")!) });
                    break;
                case "triangle":
                {
                    if (cur == null)
                    {
                        break;
                    }
                    // The mesh is created lazily here, which is what leaves objects made only of
                    // components with a null M.
                    cur.M ??= new Mesh();
                    int a = int.Parse(x.GetAttribute("v1")!, CultureInfo.InvariantCulture);
                    int b = int.Parse(x.GetAttribute("v2")!, CultureInfo.InvariantCulture);
                    int c = int.Parse(x.GetAttribute("v3")!, CultureInfo.InvariantCulture);
                    // Each corner goes through Vert as the triangle is read; an index past the
                    // object's vertex list throws from the list indexer.
                    cur.M.Tri(
                        cur.M.Vert(vp[a][0], vp[a][1], vp[a][2]),
                        cur.M.Vert(vp[b][0], vp[b][1], vp[b][2]),
                        cur.M.Vert(vp[c][0], vp[c][1], vp[c][2]));
                    break;
                }
                case "component":
                {
                    // an object built by assembling other objects - a component's path names the
                    // part file it points at, absent when it points into this one
                    string? p = x.GetAttribute("path", "http://schemas.microsoft.com/3dmanufacturing/production/2015/06");
                    // The path attribute is looked up in the production extension's namespace; an
                    // empty or missing path is stored as null, and a leading slash is trimmed so
                    // the value works as an archive entry name. A component outside any object is
                    // dropped by the null-conditional call.
                    cur?.Comps.Add((
                        int.Parse(x.GetAttribute("objectid")!, CultureInfo.InvariantCulture),
                        Xf(x.GetAttribute("transform")),
                        string.IsNullOrEmpty(p) ? null : p!.TrimStart('/')));
                    break;
                }
                case "item":
                    // Build items are kept in file order with their transforms; an item naming an
                    // undeclared object id is still kept, and ById returns null for it.
                    o.Items.Add((
                        int.Parse(x.GetAttribute("objectid")!, CultureInfo.InvariantCulture),
                        Xf(x.GetAttribute("transform"))));
                    break;
                case "base":
                    // Only the first seven characters of displaycolor are kept, so "#RRGGBBAA"
                    // becomes "#RRGGBB"; a missing colour becomes an empty string. Every base
                    // element in the document appends to this one list.
                    o.Materials.Add((x.GetAttribute("name") ?? "", (x.GetAttribute("displaycolor") ?? "").Substring(0, Math.Min(7, (x.GetAttribute("displaycolor") ?? "").Length))));
                    break;
            }
        }
        return o;
    }

    /// <summary>A new mesh: every point of the given one through an affine transform.</summary>
    public static Mesh Transformed(Mesh src, double[] m)
    {
        // map takes each source vertex index to the index Vert returns in the new mesh, and the
        // triangles are rebuilt through it with their winding unchanged; the source is only read.
        Mesh o = new();
        int[] map = new int[src.NV];
        for (int i = 0; i < src.NV; i++)
        {
            // V is a flat array of x, y, z triples, so vertex i starts at i * 3.
            double[] p = Apply(m, src.V[i * 3], src.V[i * 3 + 1], src.V[i * 3 + 2]);
            map[i] = o.Vert(p[0], p[1], p[2]);
        }
        // T holds corner indices in threes, one triple per triangle.
        for (int t = 0; t < src.T.Count; t += 3)
        {
            o.Tri(map[src.T[t]], map[src.T[t + 1]], map[src.T[t + 2]]);
        }
        return o;
    }

    /// <summary>A glTF 2.0 model: the triangles of its meshes, each placed by the transforms
    /// of the nodes that name it.</summary>
    public sealed class Gltf
    {
        /// <summary>
        /// Every primitive of every placed mesh instance is appended to this one mesh.
        /// </summary>
        public Mesh M = new();
        /// <summary>Per-vertex texture coordinates from TEXCOORD_0; zero for vertices whose
        /// primitive carries none.</summary>
        public List<double[]> UV = new();
        /// <summary>The file the model's first embedded image was written to, when one was asked for.</summary>
        public string? Image;
    }

    /// <summary>Read a glTF binary: a JSON header, then one binary block of vertices and faces.
    /// Every mesh is placed by its node transforms; the first embedded image is written to
    /// <paramref name="imageOut"/> when that is given.</summary>
    public static Gltf ReadGlb(string path, string? imageOut)
    {
        // The first four bytes must match the GLB magic, and at least 20 bytes are required: the
        // 12-byte file header plus one 8-byte chunk header.
        byte[] all = File.ReadAllBytes(path);
        if (all.Length < 20 || BitConverter.ToUInt32(all, 0) != 0x46546C67u)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is not a GLB file");
        }
        // Chunks begin after the 12-byte header; each is a 4-byte length, a 4-byte type and then
        // the data.
        int o = 12;
        string? json = null;
        byte[]? bin = null;
        while (o + 8 <= all.Length)
        {
            int len = BitConverter.ToInt32(all, o);
            uint type = BitConverter.ToUInt32(all, o + 4);
            // Written as len > all.Length - o - 8 rather than o + 8 + len > all.Length so that a
            // huge length cannot overflow int.
            if (len < 0 || len > all.Length - o - 8)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " has a chunk that runs past the end of the file");
            }
            // A chunk of this type is decoded as UTF-8 JSON; a later chunk of the same type
            // replaces an earlier one, and chunks of unknown types are skipped.
            if (type == 0x4E4F534Au)
            {
                json = Encoding.UTF8.GetString(all, o + 8, len);
            }
            else if (type == 0x004E4942u)
            {
                bin = new byte[len];
                Array.Copy(all, o + 8, bin, 0, len);
            }
            // Chunk data is padded to a four-byte boundary: len 5 adds 3 padding bytes and moves o
            // by 16, while len 8 adds none.
            o += 8 + len + (4 - (len % 4)) % 4;
        }
        if (json == null)
        {
            throw new Exception("GLB has no JSON chunk");
        }
        JsonElement root = JsonDocument.Parse(json).RootElement;
        Gltf scene = new();
        // Geometry compressed by these extensions cannot be read by the plain accessor reader
        // below, so the file is refused with a message.
        if (root.TryGetProperty("extensionsRequired", out JsonElement required))
        {
            foreach (JsonElement e in required.EnumerateArray())
            {
                string? ext = e.GetString();
                if (ext == "KHR_draco_mesh_compression" || ext == "EXT_meshopt_compression"
                    || ext == "KHR_meshopt_compression")
                {
                    throw new InvalidDataException(Path.GetFileName(path) + " is compressed with "
                        + ext + " - export it again without mesh compression (Draco/meshopt off)");
                }
            }
        }
        // Missing arrays become empty lists, so the index checks in read fail with a named message
        // instead of a missing-property exception.
        List<JsonElement> views = root.TryGetProperty("bufferViews", out JsonElement bv)
            ? bv.EnumerateArray().ToList() : new List<JsonElement>();
        List<JsonElement> accs = root.TryGetProperty("accessors", out JsonElement ac)
            ? ac.EnumerateArray().ToList() : new List<JsonElement>();
        // read turns accessor ai into count elements of nc doubles each, taken from the binary
        // chunk through the accessor's buffer view.
        Func<int, double[][]> read = ai =>
        {
            JsonElement la = accs[ai];
            int count = la.GetProperty("count").GetInt32();
            int ct = la.GetProperty("componentType").GetInt32();
            string ty = la.GetProperty("type").GetString()!;
            // Any type other than SCALAR, VEC2 or VEC3 is read with four components.
            int nc = ty == "SCALAR" ? 1 : ty == "VEC2" ? 2 : ty == "VEC3" ? 3 : 4;
            bool norm = la.TryGetProperty("normalized", out JsonElement n0) && n0.ValueKind == JsonValueKind.True;
            int view = la.TryGetProperty("bufferView", out JsonElement bv0) ? bv0.GetInt32() : -1;
            if (la.TryGetProperty("sparse", out _))
            {
                throw new InvalidDataException(Path.GetFileName(path) + " uses sparse accessors, which this reader does not support");
            }
            if (count < 0)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " has an accessor with a negative count");
            }
            double[][] r;
            // An accessor with no buffer view yields all-zero elements, as glTF defines for that
            // case.
            if (view < 0)
            {
                r = new double[count][];
                for (int i = 0; i < count; i++)
                {
                    r[i] = new double[nc];
                }
                return r;
            }
            if (bin == null)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " has no binary chunk for its geometry");
            }
            if (view >= views.Count)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " has an accessor that names a buffer view it does not have");
            }
            JsonElement v = views[view];
            // The view's byteOffset and the accessor's own are added, and the sum is kept as a
            // long.
            long start = (long)(v.TryGetProperty("byteOffset", out JsonElement bp) ? bp.GetInt32() : 0)
                      + (la.TryGetProperty("byteOffset", out JsonElement ao) ? ao.GetInt32() : 0);
            // Sizes match the switch below: 5126 and 5125 take four bytes, 5122 and 5123 two, and
            // any other type one.
            int size = ct == 5126 || ct == 5125 ? 4 : ct == 5122 || ct == 5123 ? 2 : 1;
            // Without byteStride the elements are tightly packed, e.g. a VEC3 of 4-byte values has
            // stride 12.
            int stride = v.TryGetProperty("byteStride", out JsonElement bs) ? bs.GetInt32() : size * nc;
            // Checks where the last element ends: with count 3, stride 12 and a VEC3 of 4-byte
            // values, start + 2 * 12 + 12 = start + 36 must not exceed the chunk length.
            if (count > 0 && (start < 0 || stride < 0
                || start + (long)(count - 1) * stride + (long)nc * size > bin.Length))
            {
                throw new InvalidDataException(Path.GetFileName(path) + " has an accessor that runs past the end of its binary chunk");
            }
            r = new double[count][];
            for (int i = 0; i < count; i++)
            {
                r[i] = new double[nc];
                for (int c = 0; c < nc; c++)
                {
                    // The bound above keeps this offset below bin.Length, so the cast to int
                    // cannot overflow.
                    int o0 = (int)(start + (long)i * stride + c * size);
                    float val = ct switch
                    {
                        5126 => BitConverter.ToSingle(bin, o0),
                        5125 => BitConverter.ToUInt32(bin, o0),
                        5123 => BitConverter.ToUInt16(bin, o0),
                        5122 => BitConverter.ToInt16(bin, o0),
                        5120 => (sbyte)bin[o0],
                        _ => bin[o0]
                    };
                    double d = val;
                    // Normalized integers are scaled by their type's maximum to 0..1 or -1..1;
                    // signed results are clamped at -1 because the most negative value divides to
                    // just below it, e.g. -128 / 127.
                    if (norm)
                    {
                        d = ct switch { 5123 => d / 65535.0, 5122 => Math.Max(d / 32767.0, -1), 5121 => d / 255.0,
                                        5120 => Math.Max(d / 127.0, -1), _ => d };
                    }
                    r[i][c] = d;
                }
            }
            return r;
        };
        // The meshes array is required, and GetProperty throws when the JSON has none.
        List<JsonElement> meshes = root.GetProperty("meshes").EnumerateArray().ToList();
        // emit places every triangle primitive of mesh mi under the column-major world matrix w
        // and appends it to scene.M and scene.UV.
        Action<int, double[]> emit = (mi, w) =>
        {
            // A negative determinant mirrors the model and would turn its triangles inside out, so
            // add reverses the corner order in that case.
            bool flip = Det3(w) < 0;
            foreach (JsonElement pr in meshes[mi].GetProperty("primitives").EnumerateArray())
            {
                // A primitive without a mode defaults to 4; only modes 4, 5 and 6, handled by the
                // three loops below, are read, and all others are skipped.
                int mode = pr.TryGetProperty("mode", out JsonElement md) ? md.GetInt32() : 4;
                if (mode != 4 && mode != 5 && mode != 6)
                {
                    continue;
                }
                JsonElement attr = pr.GetProperty("attributes");
                double[][] pos = read(attr.GetProperty("POSITION").GetInt32());
                double[][]? uvs = attr.TryGetProperty("TEXCOORD_0", out JsonElement t) ? read(t.GetInt32()) : null;
                int[] map = new int[pos.Length];
                for (int i = 0; i < pos.Length; i++)
                {
                    // w is column-major, so column j of the linear part is w[4j..4j+2] and the
                    // translation is w[12..14].
                    double x = pos[i][0], y = pos[i][1], z = pos[i][2];
                    double wx = w[0] * x + w[4] * y + w[8] * z + w[12];
                    double wy = w[1] * x + w[5] * y + w[9] * z + w[13];
                    double wz = w[2] * x + w[6] * y + w[10] * z + w[14];
                    // The point is stored as (x, -z, y), a +90° turn about x that takes glTF's
                    // y-up frame to z-up. Being a rotation, it keeps handedness and needs no
                    // winding flip.
                    map[i] = scene.M.Vert(wx, -wz, wy);
                    // UV is padded with zero pairs to one entry per mesh vertex, keeping it
                    // parallel to M. When Vert returns an index already used, the later
                    // coordinates overwrite the earlier ones.
                    while (scene.UV.Count < scene.M.NV)
                    {
                        scene.UV.Add(new double[2]);
                    }
                    if (uvs != null && i < uvs.Length && uvs[i].Length >= 2 && map[i] < scene.UV.Count)
                    {
                        scene.UV[map[i]] = new[] { uvs[i][0], uvs[i][1] };
                    }
                }
                // Without an indices accessor the vertices are used in order, 0 to pos.Length - 1.
                int[] fi = pr.TryGetProperty("indices", out JsonElement idx)
                    ? read(idx.GetInt32()).Select(r => (int)r[0]).ToArray() : Enumerable.Range(0, pos.Length).ToArray();
                Action<int, int, int> add =
                    (a, b, c) =>
                    {
                        // Out-of-range corners are dropped silently, so one bad index loses one
                        // triangle instead of throwing.
                        if (a >= 0 && b >= 0 && c >= 0 && a < map.Length && b < map.Length && c < map.Length)
                        {
                            if (flip)
                            {
                                scene.M.Tri(map[a], map[c], map[b]);
                            }
                            else
                            {
                                scene.M.Tri(map[a], map[b], map[c]);
                            }
                        }
                    };
                if (mode == 4)
                {
                    // Every three indices form one triangle; leftover indices at the end are
                    // ignored.
                    for (int i = 0; i + 2 < fi.Length; i += 3)
                    {
                        add(fi[i], fi[i + 1], fi[i + 2]);
                    }
                }
                else if (mode == 5)
                {
                    for (int i = 0; i + 2 < fi.Length; i++)
                    {
                        // Odd triangles of a strip swap their first two corners to keep one
                        // winding: indices 0, 1, 2, 3 give (0, 1, 2) and then (2, 1, 3).
                        if (i % 2 == 0)
                        {
                            add(fi[i], fi[i + 1], fi[i + 2]);
                        }
                        else
                        {
                            add(fi[i + 1], fi[i], fi[i + 2]);
                        }
                    }
                }
                else
                {
                    // All triangles share the first index: 0, 1, 2, 3 give (0, 1, 2) and (0, 2,
                    // 3).
                    for (int i = 1; i + 1 < fi.Length; i++)
                    {
                        add(fi[0], fi[i], fi[i + 1]);
                    }
                }
            }
        };
        List<JsonElement> nodes = root.TryGetProperty("nodes", out JsonElement nd)
            ? nd.EnumerateArray().ToList() : new List<JsonElement>();
        // With no nodes there is nothing to place meshes, so each one is emitted once under the
        // identity.
        if (nodes.Count == 0)
        {
            for (int i = 0; i < meshes.Count; i++)
            {
                emit(i, Ident4());
            }
        }
        else
        {
            // Start from the chosen scene's nodes, else from every node no other node names as a
            // child, and compose transforms down the tree to each mesh a node names.
            List<int> starts = new();
            // The scene index is clamped, so a negative or too-large "scene" picks the first or
            // last scene instead of throwing; a missing "scene" means scene 0.
            if (root.TryGetProperty("scenes", out JsonElement scenes) && scenes.GetArrayLength() > 0)
            {
                int s0 = root.TryGetProperty("scene", out JsonElement s) ? s.GetInt32() : 0;
                JsonElement sc = scenes[Math.Min(Math.Max(s0, 0), scenes.GetArrayLength() - 1)];
                if (sc.TryGetProperty("nodes", out JsonElement ns))
                {
                    starts.AddRange(ns.EnumerateArray().Select(v => v.GetInt32()));
                }
            }
            if (starts.Count == 0)
            {
                HashSet<int> kids = new();
                foreach (JsonElement n in nodes)
                {
                    if (n.TryGetProperty("children", out JsonElement ch))
                    {
                        foreach (JsonElement c in ch.EnumerateArray())
                        {
                            kids.Add(c.GetInt32());
                        }
                    }
                }
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (!kids.Contains(i))
                    {
                        starts.Add(i);
                    }
                }
            }
            // walk is declared before it is assigned so that the lambda can call itself.
            Action<int, double[], int>? walk = null;
            walk = (ni, parent, depth) =>
            {
                // Node indices outside the array are ignored, and the depth limit of 64 stops a
                // cyclic child list from recursing forever.
                if (ni < 0 || ni >= nodes.Count || depth > 64)
                {
                    return;
                }
                JsonElement n = nodes[ni];
                // The node's local matrix is composed under its parent's. A mesh named by several
                // nodes is emitted once per node, each copy in its own place.
                double[] w = Mul4(parent, Local(n));
                if (n.TryGetProperty("mesh", out JsonElement m))
                {
                    emit(m.GetInt32(), w);
                }
                if (n.TryGetProperty("children", out JsonElement ch))
                {
                    foreach (JsonElement c in ch.EnumerateArray())
                    {
                        walk!(c.GetInt32(), w, depth + 1);
                    }
                }
            };
            foreach (int st in starts)
            {
                // Each start is walked from the identity, so a node reachable from two starts is
                // emitted twice.
                walk(st, Ident4(), 0);
            }
        }
        // the first image embedded in the binary chunk
        if (imageOut != null && root.TryGetProperty("images", out JsonElement images) && bin != null)
        {
            // Images given only by a uri are passed over; the first image with a buffer view is
            // written, and the break ends the search.
            foreach (JsonElement ig in images.EnumerateArray())
            {
                if (ig.TryGetProperty("bufferView", out JsonElement bp))
                {
                    int vi = bp.GetInt32();
                    if (vi < 0 || vi >= views.Count)
                    {
                        throw new InvalidDataException(Path.GetFileName(path) + " has an image that names a buffer view it does not have");
                    }
                    JsonElement v = views[vi];
                    int off = v.TryGetProperty("byteOffset", out JsonElement o0) ? o0.GetInt32() : 0;
                    // byteLength is required on an image's view, and a missing one throws.
                    int len = v.GetProperty("byteLength").GetInt32();
                    if (off < 0 || len < 0 || (long)off + len > bin.Length)
                    {
                        throw new InvalidDataException(Path.GetFileName(path) + " has an image that runs past the end of its binary chunk");
                    }
                    byte[] img = new byte[len];
                    Array.Copy(bin, off, img, 0, len);
                    // The bytes are written exactly as stored, overwriting any file already at
                    // imageOut.
                    File.WriteAllBytes(imageOut, img);
                    scene.Image = imageOut;
                    break;
                }
            }
        }
        return scene;
    }

    /// <summary>
    /// The 4x4 identity in column-major order.
    /// </summary>
    private static double[] Ident4() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    /// <summary>Multiply two 4x4 column-major transforms (glTF's layout), A then B.</summary>
    private static double[] Mul4(double[] a, double[] b)
    {
        // The plain product a·b on column-major storage, with element (row, col) at col * 4 + row.
        // Applied to a point, b acts first, so with the parent as a the node's own transform comes
        // before its parent's.
        double[] r = new double[16];
        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++)
                {
                    s += a[k * 4 + row] * b[col * 4 + k];
                }
                r[col * 4 + row] = s;
            }
        }
        return r;
    }

    /// <summary>
    /// Determinant of the upper-left 3x3 of a column-major 4x4, expanded along its first row;
    /// translation has no effect on it, and a scale of (-1, 1, 1) gives -1.
    /// </summary>
    private static double Det3(double[] m) =>
        m[0] * (m[5] * m[10] - m[9] * m[6]) - m[4] * (m[1] * m[10] - m[9] * m[2]) + m[8] * (m[1] * m[6] - m[5] * m[2]);

    /// <summary>A node's transform: its matrix, else its translation/rotation/scale.</summary>
    private static double[] Local(JsonElement nd)
    {
        // A 16-entry matrix wins over translation, rotation and scale and is used without
        // normalization; a matrix of any other length is ignored and the TRS path is taken.
        if (nd.TryGetProperty("matrix", out JsonElement mx) && mx.GetArrayLength() == 16)
        {
            return mx.EnumerateArray().Select(v => v.GetDouble()).ToArray();
        }
        // Missing parts default to no translation, unit scale and the identity quaternion, stored
        // as x, y, z, w.
        double[] t = new double[3];
        double[] s = new[] { 1.0, 1, 1 };
        double[] q = new[] { 0.0, 0, 0, 1 };
        if (nd.TryGetProperty("translation", out JsonElement tr) && tr.GetArrayLength() == 3)
        {
            t = tr.EnumerateArray().Select(v => v.GetDouble()).ToArray();
        }
        if (nd.TryGetProperty("scale", out JsonElement sc) && sc.GetArrayLength() == 3)
        {
            s = sc.EnumerateArray().Select(v => v.GetDouble()).ToArray();
        }
        if (nd.TryGetProperty("rotation", out JsonElement ro) && ro.GetArrayLength() == 4)
        {
            q = ro.EnumerateArray().Select(v => v.GetDouble()).ToArray();
        }
        // The quaternion is normalized so a slightly wrong length does not scale or skew the
        // rotation; an all-zero one falls back to no rotation.
        double nq = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
        if (nq > 0)
        {
            for (int i = 0; i < 4; i++)
            {
                q[i] /= nq;
            }
        }
        else
        {
            q = new[] { 0.0, 0, 0, 1 };
        }
        double x = q[0], y = q[1], z = q[2], w = q[3];
        double r00 = 1 - 2 * (y * y + z * z), r01 = 2 * (x * y - z * w), r02 = 2 * (x * z + y * w);
        double r10 = 2 * (x * y + z * w), r11 = 1 - 2 * (x * x + z * z), r12 = 2 * (y * z - x * w);
        double r20 = 2 * (x * z - y * w), r21 = 2 * (y * z + x * w), r22 = 1 - 2 * (x * x + y * y);
        // Emitted column-major as T·R·S: column j is rotation column j times scale j, and the last
        // column is the translation. For example, scale (2, 1, 1) with no rotation and translation
        // (0, 0, 5) give a first column of (2, 0, 0, 0) and a last column of (0, 0, 5, 1).
        return new[]
        {
            r00 * s[0], r10 * s[0], r20 * s[0], 0,
            r01 * s[1], r11 * s[1], r21 * s[1], 0,
            r02 * s[2], r12 * s[2], r22 * s[2], 0,
            t[0], t[1], t[2], 1
        };
    }

    /// <summary>
    /// Byte width of each PLY scalar type, under both its short and its sized name; it is also the
    /// set of types the reader accepts.
    /// </summary>
    private static readonly Dictionary<string, int> PlySize = new()
    {
        { "char", 1 }, { "int8", 1 }, { "uchar", 1 }, { "uint8", 1 },
        { "short", 2 }, { "int16", 2 }, { "ushort", 2 }, { "uint16", 2 },
        { "int", 4 }, { "int32", 4 }, { "uint", 4 }, { "uint32", 4 },
        { "float", 4 }, { "float32", 4 },
        { "double", 8 }, { "float64", 8 },
    };

    /// <summary>
    /// One header property; for a list, CountType is the type of the leading length and Type the
    /// type of each entry.
    /// </summary>
    private sealed class PlyProp
    {
        public string Name = null!;
        public string Type = null!;
        public string? CountType;   // set when this is a list
        public bool List;
    }

    /// <summary>
    /// One header element: the number of rows that follow in the body, and its properties in
    /// declaration order, which is the order their values are read.
    /// </summary>
    private sealed class PlyElement
    {
        public string Name = null!;
        public long Count;
        public List<PlyProp> Props = new();
    }

    /// <summary>Read a PLY, ASCII or binary: its vertex positions and, when it has them, its
    /// faces, each fanned into triangles.</summary>
    public static Mesh ReadPly(string path)
    {
        // The header is ASCII text ending at end_header; it is cut into lines here, and pos is
        // left at the first body byte.
        byte[] all = File.ReadAllBytes(path);
        int pos = 0;
        List<string> header = new();
        while (pos < all.Length)
        {
            int nl = Array.IndexOf(all, (byte)'\n', pos);
            if (nl < 0)
            {
                nl = all.Length;
            }
            // Carriage returns and outer blanks are trimmed, so files with CRLF line ends read the
            // same.
            string line = Encoding.ASCII.GetString(all, pos, nl - pos).Trim('\r', ' ', '\t');
            pos = Math.Min(all.Length, nl + 1);
            header.Add(line);
            // The 10,000-line cap stops a file without end_header from being scanned as header to
            // its end; such a file then fails the check below.
            if (line == "end_header" || header.Count > 10000)
            {
                break;
            }
        }
        if (header.Count == 0 || header[0] != "ply" || header[header.Count - 1] != "end_header")
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is not a PLY file");
        }
        string format = "ascii";
        List<PlyElement> elements = new();
        foreach (string l in header)
        {
            string[] t = l.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length >= 2 && t[0] == "format")
            {
                format = t[1];
            }
            else if (t.Length >= 3 && t[0] == "element")
            {
                // An unreadable count leaves n at 0 and a negative one is raised to 0, so the
                // element is declared but has no rows.
                long.TryParse(t[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long n);
                elements.Add(new PlyElement { Name = t[1], Count = Math.Max(0, n) });
            }
            else if (t.Length >= 3 && t[0] == "property" && elements.Count > 0)
            {
                // A list needs five words: "property list", a count type, an entry type and a
                // name. A shorter list line is stored as a scalar of type "list" and then rejected
                // by the type check.
                if (t[1] == "list" && t.Length >= 5)
                {
                    elements[elements.Count - 1].Props.Add(new PlyProp { List = true, CountType = t[2], Type = t[3], Name = t[4] });
                }
                else
                {
                    elements[elements.Count - 1].Props.Add(new PlyProp { Type = t[1], Name = t[2] });
                }
            }
        }
        foreach (PlyElement e in elements)
        {
            foreach (PlyProp p in e.Props)
            {
                // All types are checked before any data is read, so an unknown type fails with its
                // name instead of misaligning the body.
                if (!PlySize.ContainsKey(p.Type) || (p.List && !PlySize.ContainsKey(p.CountType!)))
                {
                    throw new InvalidDataException(Path.GetFileName(path) + " uses a PLY value type this reader does not know ("
                        + (p.List ? p.CountType + ", " : "") + p.Type + ")");
                }
            }
        }
        Mesh m = new();
        bool ascii = format == "ascii";
        bool big = format == "binary_big_endian";
        if (!ascii && !big && format != "binary_little_endian")
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": unknown PLY format " + format);
        }
        // For ASCII the body is split into words and wi walks them, one word per value whatever
        // its declared type.
        string[]? words = null;
        int wi = 0;
        if (ascii)
        {
            words = Encoding.ASCII.GetString(all, pos, all.Length - pos).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        }
        double readValue(string type)
        {
            if (ascii)
            {
                if (wi >= words!.Length)
                {
                    throw new InvalidDataException(Path.GetFileName(path) + " ends before its data does");
                }
                return P(words![wi++]);
            }
            int n = PlySize[type];
            if (pos + n > all.Length)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " ends before its data does");
            }
            byte[] b = new byte[n];
            Array.Copy(all, pos, b, 0, n);
            pos += n;
            // Bytes are reversed when the file's byte order differs from the machine's, e.g. a
            // big-endian file on a little-endian machine; single bytes need no swap.
            if (big != !BitConverter.IsLittleEndian && n > 1)
            {
                Array.Reverse(b);
            }
            // The default arm is reached only for double and float64, because every type was
            // checked against PlySize earlier.
            return type switch
            {
                "char" or "int8" => (sbyte)b[0],
                "uchar" or "uint8" => b[0],
                "short" or "int16" => BitConverter.ToInt16(b, 0),
                "ushort" or "uint16" => BitConverter.ToUInt16(b, 0),
                "int" or "int32" => BitConverter.ToInt32(b, 0),
                "uint" or "uint32" => BitConverter.ToUInt32(b, 0),
                "float" or "float32" => BitConverter.ToSingle(b, 0),
                _ => BitConverter.ToDouble(b, 0)     // double / float64
            };
        }
        // verts counts the vertex rows read so far; faces are checked against it, so a face may
        // only name points that come before it.
        int verts = 0;
        // The welded point of each of the file's points, so faces keep naming the right ones.
        List<int> at = new();
        Func<int, bool> badPoint = k => k < 0 || k >= verts;
        foreach (PlyElement e in elements)
        {
            // Every row of every element is read in full, used or not, because skipping a value
            // would leave the reader at the wrong place in the body.
            for (long i = 0; i < e.Count; i++)
            {
                double vx = 0, vy = 0, vz = 0;
                List<int>? idx = null;
                foreach (PlyProp p in e.Props)
                {
                    if (p.List)
                    {
                        // The length is read with its own type, then that many entries with the
                        // entry type; a length above a million is treated as damage instead of
                        // being allocated.
                        int c = (int)readValue(p.CountType!);
                        if (c < 0 || c > 1000000)
                        {
                            throw new InvalidDataException(Path.GetFileName(path) + " has a face with " + c + " corners: the file is damaged");
                        }
                        List<int> ind = new(c);
                        for (int k = 0; k < c; k++)
                        {
                            ind.Add((int)readValue(p.Type));
                        }
                        // Only a face element's vertex_indices or vertex_index list is kept; other
                        // lists are read and dropped.
                        if (e.Name == "face" && (p.Name == "vertex_indices" || p.Name == "vertex_index"))
                        {
                            idx = ind;
                        }
                    }
                    else
                    {
                        double val = readValue(p.Type);
                        // Only x, y and z of the vertex element are used; other properties are
                        // read and thrown away, and a missing coordinate stays 0.
                        if (e.Name == "vertex")
                        {
                            if (p.Name == "x")
                            {
                                vx = val;
                            }
                            else if (p.Name == "y")
                            {
                                vy = val;
                            }
                            else if (p.Name == "z")
                            {
                                vz = val;
                            }
                        }
                    }
                }
                if (e.Name == "vertex")
                {
                    // at maps the file's point number to the index Vert returned, and faces are
                    // built through it.
                    at.Add(m.Vert(vx, vy, vz));
                    verts++;
                }
                else if (idx != null)
                {
                    if (idx.Any(badPoint))
                    {
                        throw new InvalidDataException(Path.GetFileName(path) + " has a face that names a point it does not have: the file is damaged");
                    }
                    // Faces are fanned from their first corner, so a quad 0, 1, 2, 3 gives (0, 1,
                    // 2) and (0, 2, 3); a face of fewer than three corners gives nothing.
                    for (int k = 1; k + 1 < idx.Count; k++)
                    {
                        m.Tri(at[idx[0]], at[idx[k]], at[idx[k + 1]]);
                    }
                }
            }
        }
        return m;
    }

    /// <summary>Read an OFF model: its points and faces, each face fanned into triangles. Any
    /// header ending in "OFF" is accepted and whatever a line carries beyond what is needed is
    /// ignored; a four-dimensional file is refused.</summary>
    public static Mesh ReadOff(string path)
    {
        // Each line loses everything from '#' on, is split on whitespace and is kept only if words
        // remain, so comments and blank lines never count as points or faces.
        List<string[]> lines = new();
        foreach (string raw in File.ReadLines(path))
        {
            string l = raw;
            int hash = l.IndexOf('#');
            if (hash >= 0)
            {
                l = l.Substring(0, hash);
            }
            string[] t = l.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length > 0)
            {
                lines.Add(t);
            }
        }
        string name = Path.GetFileName(path);
        // The first word must end in "OFF", so "OFF" and "COFF" both pass; whatever comes before
        // "OFF" is not used to change how the rest is read.
        if (lines.Count == 0 || !lines[0][0].EndsWith("OFF", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(name + " is not an OFF file");
        }
        // A leading "4", as in "4OFF", would mean four coordinates per point, which the
        // three-coordinate reading below cannot take.
        if (lines[0][0].StartsWith("4", StringComparison.Ordinal))
        {
            throw new InvalidDataException(name + ": a four-dimensional OFF file is not a model to print");
        }
        int cur = 1;
        // The counts either follow the keyword on the first line, as in "OFF 8 6 12", or fill the
        // next line, in which case cur moves past it. Only the first two numbers are used.
        string[] counts = lines[0].Length >= 3 ? lines[0].Skip(1).ToArray()
                                              : (cur < lines.Count ? lines[cur++] : new string[0]);
        if (counts.Length < 2 || !int.TryParse(counts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int nv)
            || !int.TryParse(counts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int nf) || nv < 0 || nf < 0)
        {
            throw new InvalidDataException(name + " has no point and face counts");
        }
        // Each point and each face takes one line, so cur = 2, nv = 8 and nf = 6 need 16 lines;
        // the sum is taken as long so large counts cannot wrap.
        if ((long)cur + nv + nf > lines.Count)
        {
            throw new InvalidDataException(name + " ends before its points and faces do");
        }
        Mesh m = new();
        int[] at = new int[nv];
        for (int i = 0; i < nv; i++, cur++)
        {
            string[] w = lines[cur];
            if (w.Length < 3)
            {
                throw new InvalidDataException(name + " has a point with fewer than three coordinates");
            }
            // Only the first three words of a point line are used, and any further words are
            // ignored.
            at[i] = m.Vert(P(w[0]), P(w[1]), P(w[2]));
        }
        for (int i = 0; i < nf; i++, cur++)
        {
            string[] w = lines[cur];
            // A face line is its corner count k followed by k point numbers; any words after those
            // are ignored.
            if (!int.TryParse(w[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int k) || k < 0 || w.Length < 1 + k)
            {
                throw new InvalidDataException(name + " has a damaged face");
            }
            int[] ix = new int[k];
            for (int j = 0; j < k; j++)
            {
                if (!int.TryParse(w[1 + j], NumberStyles.Integer, CultureInfo.InvariantCulture, out ix[j]) || ix[j] < 0 || ix[j] >= nv)
                {
                    throw new InvalidDataException(name + " has a face that names a point it does not have: the file is damaged");
                }
            }
            // faces are a convex fan: the points are taken round the face's outline
            for (int j = 1; j + 1 < k; j++)
            {
                // A face of k corners gives k - 2 triangles sharing its first corner, so 5 corners
                // give 3 triangles.
                m.Tri(at[ix[0]], at[ix[j]], at[ix[j + 1]]);
            }
        }
        return m;
    }
}
