/*
 * Writes a changed copy of a zipped project by building a new archive and moving it over the
 * destination. The three-argument and five-argument Write overloads pass on to the full Write. For
 * added parts, that method picks fresh object ids and wraps the root and settings callbacks. It
 * then hands the parts with their ids to WriteCore through a thread-static field. WriteCore first
 * strips component lines for removed parts from the root model. It then rewrites the affected
 * model payloads and model_settings as text and copies every other entry unchanged. The public
 * helpers read per-triangle extras and rewrite item or assemble transforms by regex on the XML
 * text.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>Write a changed copy of a project file: edited, removed and added meshes are spliced into the model
/// payloads, the model_settings face counts follow them, and every other entry is copied as it is.
/// </summary>
public static class ProjectRewrite
{
    /// <summary>
    /// Every number is parsed and formatted with the invariant culture, so the output does not
    /// depend on the machine's locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Captures the attribute text of a triangle tag, self-closing or not; the lazy match stops at
    /// the first '&gt;'.
    /// </summary>
    static readonly Regex TriTag = new("<triangle\\s([^>]*?)/?>", RegexOptions.Compiled);
    /// <summary>
    /// Attribute names may contain ':', '.' and '-', so prefixed attributes such as p:path are
    /// matched too.
    /// </summary>
    static readonly Regex Attr = new("([\\w:.-]+)\\s*=\\s*\"([^\"]*)\"", RegexOptions.Compiled);
    static readonly Regex ItemTag = new("<item\\s[^>]*>", RegexOptions.Compiled);
    static readonly Regex AssembleTag = new("<assemble_item\\s[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Takes the whole component line, with its indentation and line break, so removing it leaves
    /// no blank line behind.
    /// </summary>
    static readonly Regex Component = new("[ \\t]*<component\\s[^>]*/>\\r?\\n?", RegexOptions.Compiled);
    /// <summary>
    /// Carries the added parts and their assigned ids from Write to WriteCore; it is set per call
    /// and cleared in the finally block, so a later call on the same thread never sees stale adds.
    /// </summary>
    [ThreadStatic] static List<(PartAdd A, string Id)>? pendingAdds;

    /// <summary>
    /// Rewrites with mesh edits only: no root or settings callback and no added parts.
    /// </summary>
    public static void Write(string src, string dst, IList<MeshEdit> edits)
    {
        Write(src, dst, edits, null, null);
    }

    public static void Write(string src, string dst, IList<MeshEdit> edits,
        Func<string, string>? rootEdit, Func<string, string>? settingsEdit)
    {
        Write(src, dst, edits, rootEdit, settingsEdit, null);
    }

    public static void Write(string src, string dst, IList<MeshEdit> edits, Func<string, string>? rootEdit = null,
        Func<string, string>? settingsEdit = null, IList<PartAdd>? adds = null)
    {
        // New parts each get an object id above every id in the source's model files, a mesh object in their
        // payload file, a component in their container's <components> list in the root, and a model_settings
        // <part> entry.
        if (adds != null && adds.Count > 0)
        {
            // Starts at 0, so a source without objects gives the first added part id 1.
            var max = 0;
            using (var zi = ZipFile.OpenRead(src))
            {
                foreach (var e in zi.Entries)
                {
                    if (!e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string s;
                    using (var sr = new StreamReader(e.Open(), Encoding.UTF8))
                    {
                        s = sr.ReadToEnd();
                    }
                    foreach (Match m in Regex.Matches(s, "<object\\s[^>]*\\bid=\"(\\d+)\""))
                    {
                        // Example: objects with ids 1 to 5 and 8 give max 8, so two added parts
                        // get "9" and "10".
                        max = Math.Max(max, int.Parse(m.Groups[1].Value, IC));
                    }
                }
            }
            // ids[i] belongs to adds[i]; the root, settings and payload steps all rely on that
            // shared order.
            var ids = adds.Select((a, i) => (max + 1 + i).ToString(IC)).ToList();
            // The earlier callbacks are kept so that the new ones chain them: the caller's edit
            // runs first, then the added parts are applied.
            var prevRootA = rootEdit;
            var prevSettingsA = settingsEdit;
            rootEdit = xml =>
            {
                if (prevRootA != null) xml = prevRootA(xml);
                for (var i = 0; i < adds.Count; i++)
                {
                    var a = adds[i];
                    // The container object is looked up in the root text, and its component goes
                    // before the first </components> that follows its start tag.
                    var obj = Regex.Match(xml, "<object\\s[^>]*\\bid=\"" + Regex.Escape(a.ObjectId) + "\"[^>]*>");
                    if (!obj.Success)
                    {
                        throw new InvalidOperationException($"object {a.ObjectId} not found");
                    }
                    var anchor = xml.IndexOf("</components>", obj.Index, StringComparison.Ordinal);
                    var hasNs = xml.Contains("xmlns:p=");
                    // A part stored in the root model needs no p:path, while a part in any other
                    // file needs p:path, and that needs the p namespace declared in the root.
                    var pathAttr = a.ModelFile == "3D/3dmodel.model" ? "" : $" p:path=\"/{a.ModelFile}\"";
                    if (pathAttr.Length > 0 && !hasNs)
                    {
                        throw new InvalidOperationException(
                            $"the root model has no production namespace for a part in {a.ModelFile}");
                    }
                    // A new UUID is made each time the callback runs, and only when the namespace
                    // exists.
                    var uuid = hasNs ? $" p:UUID=\"{Guid.NewGuid()}\"" : "";
                    var comp = $"<component{pathAttr} objectid=\"{ids[i]}\"{uuid} " +
                        $"transform=\"{Transform(a.Transform ?? [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0])}\"/>";
                    // New lines follow the line ending already used in the document.
                    var nl = xml.Contains("\r\n") ? "\r\n" : "\n";
                    // The new line is indented by one space and the closing tag gets three spaces
                    // back, so </components> keeps its indentation.
                    xml = xml[..anchor] + " " + comp + nl + "   " + xml[anchor..];
                }
                return xml;
            };
            settingsEdit = xml =>
            {
                if (prevSettingsA != null) xml = prevSettingsA(xml);
                for (var i = 0; i < adds.Count; i++) xml = AddPartEntry(xml, adds[i], ids[i]);
                return xml;
            };
            // WriteCore reads this to add the mesh objects of new parts to their payload files.
            pendingAdds = adds.Select((a, i) => (a, ids[i])).ToList();
        }
        else
        {
            pendingAdds = null;
        }
        try
        {
            WriteCore(src, dst, edits, rootEdit, settingsEdit);
        }
        finally
        {
            // Cleared even when WriteCore throws.
            pendingAdds = null;
        }
    }

    /// <summary>Insert one <c>&lt;part&gt;</c> into a container's model_settings, accounting the container's own
    /// facet count.</summary>
    static string AddPartEntry(string xml, PartAdd a, string id)
    {
        var objectId = a.ObjectId;
        // Matches only a start tag carrying exactly this id and no other attribute; when the
        // container is absent the settings are returned unchanged.
        var m = Regex.Match(xml, "<object id=\"" + Regex.Escape(objectId) + "\">");
        if (!m.Success) return xml;
        // the part goes just before its object's closing tag
        var close = xml.IndexOf("</object>", m.Index, StringComparison.Ordinal);
        // The name is XML-escaped, the default matrix is the 4x4 identity in 16 values, and
        // mesh_stat records the added mesh's triangle count.
        var part = "  <part id=\"" + id + "\" subtype=\"normal_part\">\n" +
            "      <metadata key=\"name\" value=\"" + System.Security.SecurityElement.Escape(a.Name ?? "part") + "\"/>\n" +
            "      <metadata key=\"matrix\" value=\"" + (a.Matrix ?? "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1") + "\"/>\n" +
            "      <metadata key=\"extruder\" value=\"" + a.Extruder.ToString(IC) + "\"/>\n" +
            "      <mesh_stat face_count=\"" + a.Mesh.NT.ToString(IC) + "\" edges_fixed=\"0\" degenerate_facets=\"0\" facets_removed=\"0\" facets_reversed=\"0\" backwards_edges=\"0\"/>\n" +
            "    </part>\n  ";
        xml = xml[..close] + part + xml[close..];
        // the container's own face count grows by the added part's
        var ms = Regex.Match(xml[m.Index..], "<metadata face_count=\"(\\d+)\"/>");
        if (ms.Success)
        {
            var at = m.Index + ms.Index;
            xml = xml[..at] +
                "<metadata face_count=\"" + (long.Parse(ms.Groups[1].Value, IC) + a.Mesh.NT).ToString(IC) + "\"/>" +
                xml[(at + ms.Length)..];
        }
        return xml;
    }

    static void WriteCore(string src, string dst, IList<MeshEdit> edits, Func<string, string>? rootEdit,
        Func<string, string>? settingsEdit)
    {
        // an edit without a mesh removes its part
        var removals = edits.Where(e => e.Mesh == null).ToList();
        // The archive is built in dst + ".partial", and dst is replaced only once the whole copy
        // is written.
        var tmp = dst + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst))!);

        // deleting a part also drops the root's component lines that refer to it
        string? root = null;
        using (var zi = ZipFile.OpenRead(src))
        {
            // The root is read only when something is removed; otherwise root stays null and no
            // component is stripped.
            var rootEntry = zi.GetEntry("3D/3dmodel.model");
            if (rootEntry != null && removals.Count > 0)
            {
                using var sr = new StreamReader(rootEntry.Open(), Encoding.UTF8);
                root = sr.ReadToEnd();
            }
        }
        if (root != null)
        {
            foreach (var rm in removals)
            {
                // Removals are applied one after another, each on the result of the previous one.
                root = RemoveComponent(root, rm.ModelFile, rm.MeshId, rm.Objects);
            }
        }
        // a removed payload object is dropped only once no component in the root still refers to it
        var gone = new HashSet<string>(removals
            .Where(p => !StillUsed(root, p.ModelFile, p.MeshId))
            .Select(p => p.ModelFile + "#" + p.MeshId), StringComparer.OrdinalIgnoreCase);
        // Per model file, this keeps the edits that replace a mesh and the removals whose objects
        // are gone, matching file names case-insensitively.
        var modelEdits = edits
            .Where(p => p.Mesh != null || gone.Contains(p.ModelFile + "#" + p.MeshId))
            .GroupBy(p => p.ModelFile, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        using (var zi = ZipFile.OpenRead(src))
        using (var fs = File.Create(tmp))
        using (var zo = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            foreach (var e in zi.Entries)
            {
                // Each entry is recreated under the same name and timestamp and recompressed.
                var ne = zo.CreateEntry(e.FullName, CompressionLevel.Optimal);
                ne.LastWriteTime = e.LastWriteTime;
                using (var input = e.Open())
                using (var output = ne.Open())
                {
                    var isRoot = e.FullName == "3D/3dmodel.model";
                    // Null when there are no pending adds; otherwise it holds the added parts
                    // whose payload file is this entry.
                    var addsForModel = pendingAdds?.Where(x =>
                        string.Equals(x.A.ModelFile, e.FullName, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Text rewriting is needed for an edited payload, for the root when components
                    // were stripped or a root callback exists, and for a file that receives new
                    // parts.
                    if (modelEdits.TryGetValue(e.FullName, out var edited) ||
                        (isRoot && root != null) || (isRoot && rootEdit != null) ||
                        (addsForModel is { Count: > 0 }))
                    {
                        string c;
                        using (var sr = new StreamReader(input, Encoding.UTF8)) c = sr.ReadToEnd();
                        // The root starts from the stripped text, so payload edits that target the
                        // root apply on top of the removals.
                        if (isRoot && root != null) c = root;
                        if (edited != null)
                        {
                            // When several edits name the same mesh id, only the first is applied.
                            foreach (var p in edited.GroupBy(x => x.MeshId).Select(g => g.First()))
                            {
                                c = p.Mesh == null ? RemoveObject(c, p.MeshId) : ReplaceMesh(c, p);
                            }
                        }
                        if (addsForModel is { Count: > 0 })
                        {
                            var nlA = c.Contains("\r\n") ? "\r\n" : "\n";
                            var sb = new StringBuilder();
                            foreach (var (a, id) in addsForModel)
                            {
                                // Each new part starts as a model object with an empty mesh, which
                                // ReplaceMesh then fills; no Extras callback is set, so no old
                                // extras are read.
                                var containerXml = "<object id=\"" + id + "\" type=\"model\">" + nlA +
                                    "   <mesh></mesh>" + nlA + "  </object>";
                                sb.Append("  ")
                                    .Append(ReplaceMesh(containerXml, new MeshEdit { MeshId = id, Mesh = a.Mesh, ModelFile = e.FullName }))
                                    .Append(nlA);
                            }
                            // New objects go just before the last </resources>.
                            var at = c.LastIndexOf("</resources>", StringComparison.Ordinal);
                            c = c[..at] + sb + " " + c[at..];
                        }
                        // The root callback runs last, after all mesh splices and new objects.
                        if (isRoot && rootEdit != null) c = rootEdit(c);
                        // model payloads are written as UTF-8 without a BOM
                        var bytes = new UTF8Encoding(false).GetBytes(c);
                        output.Write(bytes, 0, bytes.Length);
                        continue;
                    }

                    // model_settings keeps per-part face counts: fixed for edited meshes, dropped for removed parts
                    if (e.FullName == "Metadata/model_settings.config")
                    {
                        string m;
                        using (var sr = new StreamReader(input, Encoding.UTF8)) m = sr.ReadToEnd();
                        // Every edit is applied here, including removals whose payload object
                        // stays; edits with a mesh pass the old and new triangle counts to
                        // StringPipeline.FixCounts.
                        foreach (var p in edits)
                        {
                            m = p.Mesh == null
                                ? RemovePart(m, p.MeshId, p.OldTriangles, p.Objects)
                                : StringPipeline.FixCounts(m, p.MeshId, p.OldTriangles, p.Mesh.NT);
                        }
                        // The settings callback runs after the removals and count fixes, so added
                        // part entries see the adjusted counts.
                        if (settingsEdit != null) m = settingsEdit(m);
                        var bytes = new UTF8Encoding(false).GetBytes(m);
                        output.Write(bytes, 0, bytes.Length);
                        continue;
                    }
                    // Entries that need no change are copied byte for byte.
                    input.CopyTo(output);
                }
            }
        }
        // The existing destination is deleted first because File.Move does not overwrite here.
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
    }

    /// Preserved original extras of a mesh, one entry per triangle in its order.
    /// Null where a triangle carries nothing beyond its vertices and paint_color.
    public static List<string?> ReadExtras(string xml, string meshId)
    {
        var list = new List<string?>();
        // A missing object or mesh gives an empty list.
        if (!MeshSpan(xml, meshId, out var a, out var b))
        {
            return list;
        }
        var i = xml.IndexOf("<triangles", a, StringComparison.Ordinal);
        // The triangles element must start inside this mesh; otherwise it belongs to another
        // object.
        if (i < 0 || i > b)
        {
            return list;
        }
        // Stops at the first triangle that begins at or after </mesh>, so list index equals
        // triangle index.
        for (var m = TriTag.Match(xml, i); m.Success && m.Index < b; m = m.NextMatch())
        {
            StringBuilder? sb = null;
            foreach (Match a2 in Attr.Matches(m.Groups[1].Value))
            {
                var n = a2.Groups[1].Value;
                // Example: ` v1="0" v2="1" v3="2" paint_color="4" foo="x"` keeps ` foo="x"`, in
                // its original text with a leading space.
                if (n == "v1" || n == "v2" || n == "v3" || n == "paint_color")
                {
                    continue;
                }
                sb ??= new StringBuilder();
                sb.Append(' ').Append(a2.Value);
            }
            list.Add(sb?.ToString());
        }
        return list;
    }

    /// Per-face extras as name-value pairs.
    public static IEnumerable<(string Name, string Value)> Attributes(string? extras)
    {
        // Null or empty extras yield nothing.
        if (string.IsNullOrEmpty(extras))
        {
            yield break;
        }
        foreach (Match m in Attr.Matches(extras))
            yield return (m.Groups[1].Value, m.Groups[2].Value);
    }

    /// The per-face extras without the corner-bound paint attributes (paint_* and mmu_segmentation).
    /// Null when none remain.
    public static string? FaceOnly(string? extras)
    {
        if (string.IsNullOrEmpty(extras))
        {
            return null;
        }
        var sb = new StringBuilder();
        foreach (var (k, v) in Attributes(extras))
        {
            if (CornerBound(k))
            {
                continue;
            }
            // Values are written back as they were read, so no escaping is added or removed.
            sb.Append(' ').Append(k).Append("=\"").Append(v).Append('"');
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// Set the transform of an object's <c>&lt;item&gt;</c> entries in root XML.
    public static string SetItemTransform(string rootXml, string objectId, double[] m)
    {
        // Every item tag whose objectid equals objectId is changed; its transform attribute is
        // replaced, or added when missing.
        return ItemTag.Replace(rootXml, mt =>
            AttrOf(mt.Value, "objectid") == objectId
                ? WithAttr(mt.Value, "transform", Transform(m))
                : mt.Value);
    }

    /// Apply a linear transform to an object's <c>&lt;assemble_item&gt;</c>, keeping its translation.
    public static string ScaleAssembleItem(string settings, string objectId, double[] linear)
    {
        return AssembleTag.Replace(settings, mt =>
        {
            if (AttrOf(mt.Value, "object_id") != objectId)
            {
                return mt.Value;
            }
            // the linear part is composed with the current transform; translation kept
            var cur = Project.ParseM(AttrOf(mt.Value, "transform"));
            var l = (double[])linear.Clone();
            l[9] = l[10] = l[11] = 0;
            var result = MeshInterchange.Mul(cur, l);
            result[9] = cur[9];
            result[10] = cur[10];
            result[11] = cur[11];
            return WithAttr(mt.Value, "transform", Transform(result));
        });
    }

    /// <summary>
    /// The "R" format round-trips, so each value parses back to the same double.
    /// </summary>
    static string Transform(double[] m) => string.Join(" ", m.Select(x => x.ToString("R", IC)));

    static string? AttrOf(string tag, string name)
    {
        // The leading whitespace keeps a name from matching the tail of a longer one; a missing
        // attribute gives null, which never equals an id.
        var m = Regex.Match(tag, "\\s" + Regex.Escape(name) + "\\s*=\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    static string WithAttr(string tag, string name, string value)
    {
        // Only the first occurrence is replaced; otherwise the attribute is inserted before "/>"
        // or ">", with surrounding spaces trimmed to one.
        var re = new Regex("(\\s" + Regex.Escape(name) + "\\s*=\\s*\")[^\"]*(\")");
        if (re.IsMatch(tag))
        {
            return re.Replace(tag, mm => mm.Groups[1].Value + value + mm.Groups[2].Value, 1);
        }
        var end = tag.EndsWith("/>") ? tag.Length - 2 : tag.Length - 1;
        return tag[..end].TrimEnd() + " " + name + "=\"" + value + "\"" + tag[end..];
    }

    /// <summary>
    /// Corner-bound means a name that starts with "paint_" or contains "mmu_segmentation" anywhere.
    /// </summary>
    public static bool CornerBound(string attributeName) => attributeName.StartsWith("paint_", StringComparison.Ordinal) || attributeName.Contains("mmu_segmentation");

    /// Start of the object's <c>&lt;mesh&gt;</c> and of its <c>&lt;/mesh&gt;</c>, when the mesh lies inside the object.
    static bool MeshSpan(string xml, string id, out int a, out int b)
    {
        a = b = -1;
        var objM = Regex.Match(xml, "<object\\s[^>]*\\bid=\"" + Regex.Escape(id) + "\"[^>]*>");
        if (!objM.Success)
        {
            return false;
        }
        a = xml.IndexOf("<mesh>", objM.Index, StringComparison.Ordinal);
        b = a < 0 ? -1 : xml.IndexOf("</mesh>", a, StringComparison.Ordinal);
        var objClose = xml.IndexOf("</object>", objM.Index, StringComparison.Ordinal);
        // Requiring </mesh> before the object's </object> rejects a mesh found in a later object
        // when this object has none.
        return a >= 0 && b >= 0 && b < objClose;
    }

    static string ReplaceMesh(string xml, MeshEdit p)
    {
        if (!MeshSpan(xml, p.MeshId, out var a, out var b))
        {
            throw new InvalidOperationException($"object {p.MeshId} has no mesh in {p.ModelFile}");
        }
        // Old extras are read from the text before the splice, and only when an Extras callback is
        // given; the callback gets that list and the new triangle index.
        var extras = p.Extras != null ? ReadExtras(xml, p.MeshId) : null;
        var m = p.Mesh;
        var nl = xml.Contains("\r\n") ? "\r\n" : "\n";
        // The capacity is a rough guess of 70 characters per vertex and per triangle.
        var b2 = new StringBuilder(m.NT * 70 + m.NV * 70);
        b2.Append("<mesh>").Append(nl).Append("    <vertices>").Append(nl);
        // V is a flat x, y, z list, so each vertex takes three entries.
        for (var i = 0; i < m.V.Count; i += 3)
        {
            b2.Append("     <vertex x=\"").Append(Project.F(m.V[i])).Append("\" y=\"")
                .Append(Project.F(m.V[i + 1])).Append("\" z=\"").Append(Project.F(m.V[i + 2]))
                .Append("\"/>").Append(nl);
        }
        b2.Append("    </vertices>").Append(nl).Append("    <triangles>").Append(nl);
        // Paint is written only when P has exactly one entry per triangle.
        var paint = m.P.Count == m.NT;
        for (var t = 0; t < m.NT; t++)
        {
            b2.Append("     <triangle v1=\"").Append(m.T[3 * t]).Append("\" v2=\"")
                .Append(m.T[3 * t + 1]).Append("\" v3=\"").Append(m.T[3 * t + 2]).Append('"');
            var paintAttr = paint ? m.P[t] : null;
            // CAP*, HOLE and '@' face tags are not written as paint
            if (!string.IsNullOrEmpty(paintAttr) && !paintAttr.StartsWith("CAP", StringComparison.Ordinal) &&
                paintAttr != "HOLE" && paintAttr[0] != '@')
            {
                b2.Append(" paint_color=\"").Append(paintAttr).Append('"');
            }
            if (extras != null)
            {
                var ex = p.Extras!(extras, t);
                if (ex != null) b2.Append(ex);
            }
            b2.Append("/>").Append(nl);
        }
        b2.Append("    </triangles>").Append(nl).Append("   ");
        // The text from <mesh> up to the old </mesh> is replaced, so the original </mesh> and
        // everything after it stay in place.
        return xml[..a] + b2 + xml[b..];
    }

    static string RemoveObject(string xml, string id)
    {
        // The lazy match ends at the object's own </object>, and the indentation and trailing line
        // break go with it; a missing object throws.
        var m = Regex.Match(xml, "[ \\t]*<object\\s[^>]*\\bid=\"" + Regex.Escape(id) + "\"[^>]*>[\\s\\S]*?</object>\\r?\\n?");
        if (!m.Success)
        {
            throw new InvalidOperationException($"object {id} not found");
        }
        return xml[..m.Index] + xml[(m.Index + m.Length)..];
    }

    /// The component line refers to the object when its objectid matches and its p:path (the root model when
    /// absent) names the model file.
    static bool Refers(string component, string modelFile, string id)
    {
        var oid = Regex.Match(component, "\\bobjectid=\"([^\"]*)\"");
        var pm = Regex.Match(component, "\\bp:path=\"([^\"]*)\"");
        // A component without p:path means the root model. Both sides are compared with one
        // leading slash and case-insensitively, so "3D/Objects/a.model" matches p:path
        // "/3D/Objects/a.model".
        var file = pm.Success ? pm.Groups[1].Value : "/3D/3dmodel.model";
        return oid.Success && oid.Groups[1].Value == id &&
            string.Equals(file, "/" + modelFile.TrimStart('/'), StringComparison.OrdinalIgnoreCase);
    }

    static string RemoveComponent(string xml, string modelFile, string id, List<string>? objects)
    {
        // split at each object and edit only the listed objects (all when none are listed)
        var blocks = Regex.Split(xml, "(?=<object\\s)");
        for (var i = 0; i < blocks.Length; i++)
        {
            var oid = Regex.Match(blocks[i], "^<object\\s[^>]*\\bid=\"([^\"]*)\"");
            if (!oid.Success || (objects != null && !objects.Contains(oid.Groups[1].Value)))
            {
                continue;
            }
            blocks[i] = Component.Replace(blocks[i], mm => Refers(mm.Value, modelFile, id) ? "" : mm.Value);
        }
        return string.Concat(blocks);
    }

    /// indicates whether any component still references the payload object
    static bool StillUsed(string? root, string modelFile, string id) =>
        root != null && Component.Matches(root).Any(m => Refers(m.Value, modelFile, id));

    static string RemovePart(string xml, string meshId, int oldTris, List<string>? objects)
    {
        // The split keeps every character, so the blocks join back into the same text.
        var objs = Regex.Split(xml, "(?=<object id=\")");
        var partRe = new Regex("[ \\t]*<part id=\"" + Regex.Escape(meshId) + "\"[\\s\\S]*?</part>\\r?\\n?");
        for (var i = 0; i < objs.Length; i++)
        {
            // only in its own object (a part id and an object id can share a number)
            var own = Regex.Match(objs[i], "^<object id=\"([^\"]*)\"");
            if (!own.Success || (objects != null && !objects.Contains(own.Groups[1].Value)))
            {
                continue;
            }
            var ms = partRe.Matches(objs[i]);
            if (ms.Count == 0)
            {
                continue;
            }
            // per part instance: a negative (subtraction) part does not add its own geometry
            var partCount = ms.Cast<Match>().Count(fm =>
            {
                var ss = Regex.Match(fm.Value, "subtype=\"([^\"]*)\"");
                return !ss.Success || ss.Groups[1].Value == "normal_part";
            });
            var s = partRe.Replace(objs[i], "");
            s = Regex.Replace(s, "(<metadata face_count=\")(\\d+)(\"/>)",
                mm => mm.Groups[1].Value +
                    (long.Parse(mm.Groups[2].Value, IC) - (long)partCount * oldTris).ToString() + mm.Groups[3].Value);
            objs[i] = s;
        }
        return string.Concat(objs);
    }
}
