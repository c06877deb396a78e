/*
 * Rewrites an opened 3MF project archive into a new archive that matches an arrangement in which
 * items were moved, turned or copied and plates were added, removed or renumbered. Write first
 * checks that the source file is unchanged on disk. It then gives copies object ids above the
 * highest one in the model and computes every item's final transform. Next it streams each zip
 * entry into a ".partial" file: it rewrites the model, model settings and project settings, and
 * when plates were renumbered it also rewrites the plate-indexed metadata, renames plate files and
 * drops those of removed plates. Once that file is moved into place, pictures of changed plates
 * can be redrawn. The text rewriters edit raw XML and JSON with regexes, so untouched parts keep
 * their exact formatting.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Cytaren.Formats;

namespace Cytaren.Ops.Arrange;

/// <summary>Writes an ArrangeProject out as a .3mf, preserving the original plates' pictures where we can.</summary>
public static class ArrangeWriter
{
    /// <summary>
    /// Invariant culture is used for every number parsed or printed, so the archive's contents do
    /// not depend on the machine's locale.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returned to the caller and summarised in the log; Notes collects problems that did not stop
    /// the write, such as a failed picture redraw.
    /// </summary>
    public sealed class Report
    {
        /// <summary>
        /// Moved counts original items whose position, angle or plate changed; Copies counts added
        /// copies; RemovedPlates counts source plates that no current plate maps back to.
        /// </summary>
        public int Moved, Copies, NewPlates, PlatesRedrawn, RemovedPlates;
        public string Path = "";
        public List<string> Notes = [];
    }

    /// <summary>
    /// Throws ProjectOpenException when the source file has gone or changed since opening; log
    /// defaults to a no-op so later calls need no null checks.
    /// </summary>
    public static Report Write(ArrangeProject p, string output, bool redrawThumbnails = true, Action<string>? log = null)
    {
        log ??= _ => { };
        // A zero SourceLength skips the staleness check entirely.
        if (p.SourceLength > 0)
        {
            var now = new FileInfo(p.SourcePath);
            if (!now.Exists)
                throw new ProjectOpenException(now.Name + " is no longer at " + p.SourcePath + ": open it from where it is now, then arrange and save.");
            // Both size and last-write time must match the values recorded at open; either
            // differing means the file was saved again.
            if (now.Length != p.SourceLength || now.LastWriteTimeUtc != p.SourceTimeUtc)
                throw new ProjectOpenException(now.Name + " was saved again after it was opened here. Open it again to arrange that version: this arrangement was made for the one before.");
        }
        // The full path is used for both the ".partial" sibling and the final move, so they land
        // in the same directory.
        var r = new Report { Path = Path.GetFullPath(output) };
        // Renumbering only when something needs it: keeping the original ids
        // means every file the slicer wrote is already where it should be.
        var sourceIds = (p.SourcePlates.Count > 0 ? p.SourcePlates : p.Plates.Where(x => !x.IsNew).ToList()).Select(x => x.Id).ToList();
        // Both counts go to Transform, which asks for plate origins under the old and the new
        // plate count.
        int oldCount = sourceIds.Count, newCount = p.Plates.Count;
        // Maps each source plate number to its current number, for plates that existed in the
        // source. Example: source plates 1, 2, 3; plate 2 deleted and 3 shown as 2 gives {1:1,
        // 3:2}.
        var numberOf = new Dictionary<int, int>();
        foreach (var pl in p.Plates.Where(x => !x.IsNew))
            numberOf[SourceOf(pl)] = pl.Id;
        // In that example 2 is missing and 3 became 2, so this is true; merely appending new
        // plates leaves it false.
        bool renumbered = sourceIds.Any(id => !numberOf.ContainsKey(id) || numberOf[id] != id);
        // With {1:1, 3:2} against source ids 1, 2, 3, this is 1.
        r.RemovedPlates = sourceIds.Count(id => !numberOf.ContainsKey(id));
        // Supplies fresh UUIDs for the copied objects and their build items; the seed string
        // includes the output's file name.
        var uuids = UuidSource.Seeded("arrange|" + Path.GetFileName(output));

        var copyIds = new Dictionary<Item, string>();
        // This first pass reads only the model, to find the highest object id already in use.
        using (var zr = ZipFile.OpenRead(p.SourcePath))
        {
            string model;
            using (var sr = new StreamReader(zr.GetEntry("3D/3dmodel.model")!.Open(), new UTF8Encoding(false))) model = sr.ReadToEnd();
            // Copy ids start one above the largest numeric object id, or at 1 when there is none.
            // Example: objects 1 to 8 give the first copy id 9.
            long copyId = Regex.Matches(model, "<object\\s+id=\"(\\d+)\"").Cast<Match>().Select(m => long.Parse(m.Groups[1].Value, IC)).DefaultIfEmpty(0).Max() + 1;
            // Copies are numbered in order of their original's numeric object id, then instance;
            // non-numeric ids sort as 0.
            foreach (var it in p.Items.Where(i => i.IsCopy).OrderBy(i => long.TryParse(i.ObjectId, NumberStyles.Integer, IC, out var v) ? v : 0).ThenBy(i => i.Instance))
                copyIds[it] = copyId++.ToString(IC);
        }

        // Each item's final 12-value transform, shared by the model rewrite and the settings
        // rewrite.
        var tr = new Dictionary<Item, double[]>();
        foreach (var it in p.Items)
        {
            var t = Transform(p, it, oldCount, newCount);
            tr[it] = t;
            // Tolerances are 1e-6 for position and 1e-9 for angle; copies are left out here
            // because they are counted separately.
            if (!it.IsCopy && (Math.Abs(it.X - it.X0) > 1e-6 || Math.Abs(it.Y - it.Y0) > 1e-6 || Math.Abs(it.Angle - it.Angle0) > 1e-9 || !p.OnItsOwnPlate(it))) r.Moved++;
        }
        r.Copies = p.Items.Count(i => i.IsCopy);
        r.NewPlates = p.Plates.Count(x => x.IsNew);

        // Everything is written to a sibling ".partial" file, so an exception before the move
        // leaves r.Path as it was.
        string partial = r.Path + ".partial";
        // Pictures for new plates: each is plate 1's image of that kind, stored under the new
        // plate's number.
        var extra = new Dictionary<string, byte[]>();
        // JSON files of plates whose contents changed are left out of the output; the names are
        // matched after any renaming.
        var changedJson = new HashSet<string>(ChangedPlates(p).Select(id => "Metadata/plate_" + id.ToString(IC) + ".json"), StringComparer.OrdinalIgnoreCase);
        using (var zr = ZipFile.OpenRead(p.SourcePath))
        {
            foreach (var pl in p.Plates.Where(x => x.IsNew))
                foreach (var pat in new[] { "plate_{0}.png", "plate_{0}_small.png", "plate_no_light_{0}.png", "top_{0}.png", "pick_{0}.png" })
                {
                    // Plate 1's picture serves as the template; patterns it lacks are skipped.
                    var e = zr.GetEntry("Metadata/" + string.Format(IC, pat, 1));
                    if (e is null) continue;
                    using var es = e.Open(); using var mm = new MemoryStream(); es.CopyTo(mm);
                    extra["Metadata/" + string.Format(IC, pat, pl.Id)] = mm.ToArray();
                }
            using var outFs = File.Create(partial);
            using (var zw = new ZipArchive(outFs, ZipArchiveMode.Create))
            {
                foreach (var entry in zr.Entries)
                {
                    // Without renumbering, names pass through unchanged; with it, PlateFile gives
                    // the new name or null for a removed plate.
                    string? name = renumbered ? PlateFile(entry.FullName, numberOf) : entry.FullName;
                    // Skips files of removed plates, names that the extra pictures will supply
                    // (avoiding duplicate entries), and stale JSON of changed plates.
                    if (name is null || extra.ContainsKey(name) || changedJson.Contains(name)) continue;
                    var ne = zw.CreateEntry(name, CompressionLevel.Optimal);
                    // Keeps the source entry's timestamp.
                    ne.LastWriteTime = entry.LastWriteTime;
                    using var dst = ne.Open();
                    // The model and both config files are always rewritten; the other three index
                    // plates by number, so they change only when numbers changed.
                    bool textFile = entry.FullName is "3D/3dmodel.model" or "Metadata/model_settings.config" or "Metadata/project_settings.config"
                        || (renumbered && entry.FullName is "Metadata/filament_sequence.json" or "Metadata/custom_gcode_per_layer.xml" or "Metadata/slice_info.config");
                    if (textFile)
                    {
                        string text;
                        using (var reader = new StreamReader(entry.Open(), new UTF8Encoding(false))) text = reader.ReadToEnd();
                        // project_settings.config falls through to the default case and goes to
                        // Towers.
                        text = entry.FullName switch {
                            "3D/3dmodel.model" => Build(text, p, tr, uuids, copyIds),
                            "Metadata/model_settings.config" => Settings(text, p, tr, copyIds, numberOf, sourceIds, renumbered),
                            "Metadata/filament_sequence.json" => Sequence(text, numberOf),
                            "Metadata/custom_gcode_per_layer.xml" => CustomGcode(text, numberOf),
                            "Metadata/slice_info.config" => SliceInfo(text),
                            _ => Towers(text, p, renumbered)
                        };
                        // leaveOpen is true because dst is disposed by its own using; text is
                        // written as UTF-8 without BOM, as it was read.
                        using var tw = new StreamWriter(dst, new UTF8Encoding(false), 65536, true);
                        tw.Write(text);
                    }
                    else
                    {
                        using var src = entry.Open();
                        src.CopyTo(dst);
                    }
                }
                // New plates' pictures are added after all source entries.
                foreach (var kv in extra)
                {
                    using var dst = zw.CreateEntry(kv.Key, CompressionLevel.Optimal).Open();
                    dst.Write(kv.Value, 0, kv.Value.Length);
                }
            }
        }
        // File.Move without overwrite throws when the target exists, so any earlier output is
        // deleted first.
        if (File.Exists(r.Path)) File.Delete(r.Path);
        File.Move(partial, r.Path);

        // Redrawing works on the archive already in place; a failure is recorded in Notes instead
        // of being thrown.
        if (redrawThumbnails)
        {
            var changed = ChangedPlates(p);
            if (changed.Count > 0)
                try { r.PlatesRedrawn = PlateThumbnails.Redraw(r.Path, log, changed); }
                catch (Exception ex) { r.Notes.Add("plate pictures not redrawn: " + ex.Message); }
        }

        // Singular and plural forms follow the counts; the removed-plates clause appears only when
        // some were left out.
        log($"wrote {r.Path}: {r.Moved} moved, {r.Copies} cop{(r.Copies == 1 ? "y" : "ies")} added, {r.NewPlates} new plate{(r.NewPlates == 1 ? "" : "s")}" +
            (r.RemovedPlates > 0 ? string.Format(IC, ", {0} empty plate{1} left out", r.RemovedPlates, r.RemovedPlates == 1 ? "" : "s") : ""));
        return r;
    }

    /// <summary>Source plates whose picture no longer fits where things are on them.</summary>
    private static HashSet<int> ChangedPlates(ArrangeProject p)
    {
        // Collects current plate numbers of items that are copies, sit off their own plate, or
        // were moved or turned; items with Plate 0 are excluded.
        var changed = new HashSet<int>(p.Items.Where(i => i.Plate > 0 && (i.IsCopy || !p.OnItsOwnPlate(i)
            || Math.Abs(i.X - i.X0) > 1e-6 || Math.Abs(i.Y - i.Y0) > 1e-6
            || Math.Abs(i.Angle - i.Angle0) > 1e-9)).Select(i => i.Plate));
        // Things taken off a source plate leave its old picture showing them.
        foreach (var it in p.Items.Where(i => i.OrigPlate > 0 && !p.OnItsOwnPlate(i)))
        {
            // Finds the original plate under its current number; if that plate was removed,
            // nothing is added.
            var pl = p.Plates.FirstOrDefault(x => !x.IsNew && SourceOf(x) == it.OrigPlate);
            if (pl is not null) changed.Add(pl.Id);
        }
        return changed;
    }

    /// <summary>The number a plate had in the file that was opened.</summary>
    private static int SourceOf(PlateInfo pl) => pl.SourceId > 0 ? pl.SourceId : pl.Id;

    /// <summary>
    /// Groups are prefix, number and suffix. For example "Metadata/plate_3_small.png" splits into
    /// "Metadata/plate_", "3" and "_small.png".
    /// </summary>
    private static readonly Regex PlateFileName = new(@"^(Metadata/(?:plate_no_light_|plate_|top_|pick_))(\d+)((?:_small)?\.(?:png|json|gcode\.md5|gcode))$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A plate's file under its new number; null if there is no such
    /// source plate to carry it.</summary>
    internal static string? PlateFile(string name, Dictionary<int, int> numberOf)
    {
        // Names that do not match, or whose number does not parse, are returned unchanged.
        var m = PlateFileName.Match(name);
        if (!m.Success || !int.TryParse(m.Groups[2].Value, NumberStyles.Integer, IC, out var id)) return name;
        // With {1:1, 3:2}, "Metadata/plate_3.png" becomes "Metadata/plate_2.png" and
        // "Metadata/plate_2.png" gives null, so that file is dropped.
        return numberOf.TryGetValue(id, out var nid) ? m.Groups[1].Value + nid.ToString(IC) + m.Groups[3].Value : null;
    }

    /// <summary>
    /// Renames "plate_N" keys to their new numbers, drops removed plates, orders them by new number
    /// and keeps other keys after them. Invalid JSON or a non-object root is returned as is.
    /// </summary>
    internal static string Sequence(string json, Dictionary<int, int> numberOf)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return json;
            var valid = new SortedDictionary<int, JsonNode?>();
            var rest = new List<KeyValuePair<string, JsonNode?>>();
            foreach (var kv in root.ToList())
            {
                var m = Regex.Match(kv.Key, @"^plate_(\d+)$");
                // Each node is detached from root first, because a JsonNode can belong to only one
                // parent when it is added to sorted.
                root.Remove(kv.Key);
                if (!m.Success || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, IC, out var id)) { rest.Add(kv); continue; }
                if (numberOf.TryGetValue(id, out var nid)) valid[nid] = kv.Value;
            }
            var sorted = new JsonObject();
            foreach (var kv in valid) sorted["plate_" + kv.Key.ToString(IC)] = kv.Value;
            foreach (var kv in rest) sorted[kv.Key] = kv.Value;
            // ToJsonString writes compact JSON, so the source's layout is not kept.
            return sorted.ToJsonString();
        }
        catch (JsonException) { return json; }
    }

    /// <summary>
    /// Each &lt;plate&gt; block, together with the rest of its closing line, gets its plate_info id
    /// renumbered; a removed plate's block becomes empty, and a block without a parsable id stays
    /// as it is.
    /// </summary>
    internal static string CustomGcode(string xml, Dictionary<int, int> numberOf) =>
        Regex.Replace(xml, @"[ \t]*<plate>[\s\S]*?</plate>[^\n]*\n?", m =>
        {
            var info = Regex.Match(m.Value, "(<plate_info\\s+id=\")(\\d+)(\")");
            if (!info.Success || !int.TryParse(info.Groups[2].Value, NumberStyles.Integer, IC, out var id)) return m.Value;
            if (!numberOf.TryGetValue(id, out var nid)) return "";
            // Only the id digits are replaced; the rest of the block is copied verbatim.
            return m.Value.Substring(0, info.Index) + info.Groups[1].Value + nid.ToString(IC) + info.Groups[3].Value
                + m.Value.Substring(info.Index + info.Length);
        });

    /// <summary>
    /// Called only when plates were renumbered; it removes every &lt;plate&gt; block along with the
    /// rest of its closing line.
    /// </summary>
    internal static string SliceInfo(string xml) => Regex.Replace(xml, @"[ \t]*<plate>[\s\S]*?</plate>[^\n]*\n?", "");

    // ---------------------------------------------------------------- transform

    /// <summary>Where the object is relative to its plate's origin.</summary>
    public static double[] Transform(ArrangeProject p, Item it, int oldCount, int newCount)
    {
        // baked is the item's 12-value matrix, with X and Y translation at indexes 9 and 10. A
        // plate number of 0 means origin (0, 0) instead of a plate origin.
        var baked = it.Transform;
        double turn = it.Angle - it.Angle0;
        var before = it.OrigPlate > 0 ? p.Printer.Origin(it.OrigPlate - 1, oldCount) : new double[2];
        var after = it.Plate > 0 ? p.Printer.Origin(it.Plate - 1, newCount) : new double[2];
        // When nothing changed, a clone is returned, so later edits to the result cannot alter the
        // item's own array.
        if (Math.Abs(turn) < 1e-12 && Math.Abs(it.X - it.X0) < 1e-9 && Math.Abs(it.Y - it.Y0) < 1e-9 && before[0] == after[0] && before[1] == after[1])
            return (double[])baked.Clone();

        // The mesh is turned/moved in whatever baked is, whether it was
        // the slicer's own or ours from an earlier save. So: the faces are
        // wherever baked puts them, and the position along them comes from
        // the true part.
        var outR = ArrangeProject.TurnBy(baked, turn);
        // The item's old position in world coordinates: its old plate-relative position plus the
        // old plate's origin.
        double pre0x = it.X0 + before[0], pre0y = it.Y0 + before[1];
        double c = Math.Cos(turn), s = Math.Sin(turn);
        // (ox, oy) is that old world point turned by the same angle about (0, 0).
        double ox = c * pre0x - s * pre0y, oy = s * pre0x + c * pre0y;
        // The translation is shifted by the gap between the new world position and (ox, oy).
        // Example: no turn, X0 10, X 30, same origin gives +20; moving to a plate whose origin is
        // 300 further along X adds 300.
        outR[9] += it.X + after[0] - ox;
        outR[10] += it.Y + after[1] - oy;
        // Near-zero rotation entries are snapped to exactly 0 so the output does not carry values
        // such as 6e-17.
        for (int i = 0; i < 9; i++) if (Math.Abs(outR[i]) < 1e-12) outR[i] = 0;
        return outR;
    }

    /// <summary>
    /// Rotation values are rounded to 12 decimals and translation to 6, with trailing zeros
    /// dropped. Example: 1.0 prints "1" and 12.3456789 prints "12.345679".
    /// </summary>
    private static string Fmt(double[] m)
    {
        var tok = new string[12];
        for (int i = 0; i < 12; i++)
        {
            double v = i < 9 ? Math.Round(m[i], 12) : Math.Round(m[i], 6);
            tok[i] = v.ToString("0.############", IC);
        }
        return string.Join(" ", tok);
    }

    // ----------------------------------------------------------------- .model

    private static string Build(string xml, ArrangeProject p, Dictionary<Item, double[]> tr, UuidSource uuids, Dictionary<Item, string> copyIds)
    {
        // Both tags must be present; a missing one throws InvalidDataException.
        int bs = xml.IndexOf("<build", StringComparison.Ordinal); if (bs < 0) throw new InvalidDataException("3dmodel.model has no build section");
        int be = xml.IndexOf("</build>", bs, StringComparison.Ordinal); if (be < 0) throw new InvalidDataException("3dmodel.model's build section is not closed");
        string buildSec = xml.Substring(bs, be - bs);
        bool hasCopies = p.Items.Any(i => i.IsCopy);

        // Original items grouped by object id and keyed by instance; a duplicate instance within
        // one object would make ToDictionary throw.
        var byObj = p.Items.Where(i => !i.IsCopy)
            .GroupBy(i => i.ObjectId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(i => i.Instance));

        // Counts item tags seen per object, so each tag's instance number is its 0-based position
        // among that object's tags.
        var count = new Dictionary<string, int>();
        string body = ItemTag.Replace(buildSec, m =>
        {
            var om = ObjAttr.Match(m.Value);
            if (!om.Success) return m.Value;
            string obj = om.Groups[1].Value;
            // Example: the second <item objectid="4"> gets idx 1.
            count.TryGetValue(obj, out int idx); count[obj] = idx + 1;
            // Tags with no matching arrange item are left untouched.
            if (byObj.TryGetValue(obj, out var bi) && bi.TryGetValue(idx, out var it))
                return SetAttr(m.Value, "transform", Fmt(tr[it]));
            return m.Value;
        });

        // Without copies, only the build section changes.
        if (!hasCopies) return xml[..bs] + body + xml[be..];

        // Ordered by the new id as an ordinal string, so "10" comes before "9".
        var copies = p.Items.Where(i => i.IsCopy).OrderBy(i => copyIds[i], StringComparer.Ordinal).ToList();
        // Everything before the build section, where the resources are and where copied objects
        // are added.
        string stored = xml[..bs];
        if (copies.Count > 0)
        {
            // New lines follow the build section's own line-ending style.
            string nl = buildSec.Contains("\r\n") ? "\r\n" : "\n";
            var sb = new StringBuilder();
            foreach (var grp in copies.GroupBy(i => i.ObjectId))
            {
                // The original's object definition with its indentation; a group whose definition
                // cannot be found is skipped.
                var def = Regex.Match(stored, "([ \\t]*)<object\\s+id=\"" + Regex.Escape(grp.Key) + "\"[\\s\\S]*?</object>");
                if (!def.Success) continue;
                // Copies are inserted after the object's last build item and reuse its attributes
                // and indentation.
                var lastTag = ItemTag.Matches(body).Cast<Match>().Where(m => ObjAttr.Match(m.Value).Groups[1].Value == grp.Key).LastOrDefault();
                if (lastTag is null) continue;
                int tagLine = body.LastIndexOf('\n', lastTag.Index) + 1;
                string ind = body.Substring(tagLine, lastTag.Index - tagLine);
                var items = new StringBuilder();
                foreach (var c in grp)
                {
                    // Each copy of the definition gets the copy's id, then a new UUID on its
                    // object tag.
                    string obj = Regex.Replace(def.Value, "(<object\\s+id=\")" + Regex.Escape(grp.Key) + "\"", m => m.Groups[1].Value + copyIds[c] + "\"");
                    obj = Regex.Replace(obj, "(<object\\s[^>]*?p:UUID=\")[^\"]*\"", m => m.Groups[1].Value + uuids.Next() + "\"");
                    sb.Append(nl).Append(obj);
                    string itemTag = SetAttr(lastTag.Value, "objectid", copyIds[c]);
                    itemTag = SetAttr(itemTag, "transform", Fmt(tr[c]));
                    // The UUID is replaced only if the tag already had one, since SetAttr would
                    // otherwise add it.
                    if (itemTag.Contains("p:UUID=\"")) itemTag = SetAttr(itemTag, "p:UUID", uuids.Next().ToString());
                    itemTag = SetAttr(itemTag, "printable", "1");
                    items.Append(nl).Append(ind).Append(itemTag);
                }
                int insertAt = lastTag.Index + lastTag.Length;
                // body is rebuilt for each group, so the next group's search sees earlier
                // insertions and its offsets stay valid.
                body = body[..insertAt] + items + body[insertAt..];
            }
            // Copied objects go on their own lines just before the line holding the last
            // </resources>.
            int res = stored.LastIndexOf("</resources>", StringComparison.Ordinal);
            if (res < 0) throw new InvalidDataException("3dmodel.model has no resources section");
            int lineStart = stored.LastIndexOf('\n', res) + 1;
            // The first object's leading newline is trimmed, because the insert point is already
            // at a line start.
            stored = stored[..lineStart] + sb.ToString().TrimStart('\r', '\n') + nl + stored[lineStart..];
        }
        return stored + body + xml[be..];
    }

    // ----------------------------------------------------------- Metadata text

    private static readonly Regex ItemTag = new(@"<item\s[^>]*?/>", RegexOptions.Compiled);
    /// <summary>
    /// Captures the value of the item's objectid attribute.
    /// </summary>
    private static readonly Regex ObjAttr = new(@"\bobjectid=""([^""]*)""", RegexOptions.Compiled);

    /// <summary>
    /// Replaces the first name="…" attribute, or else appends it before "/&gt;" or "&gt;". Example:
    /// adding printable to &lt;item objectid="3"/&gt; gives &lt;item objectid="3"
    /// printable="1"/&gt;.
    /// </summary>
    private static string SetAttr(string tag, string name, string value)
    {
        var re = new Regex(@"\b" + Regex.Escape(name) + "=\"[^\"]*\"");
        if (re.IsMatch(tag)) return re.Replace(tag, name + "=\"" + value + "\"", 1);
        int at = tag.EndsWith("/>") ? tag.Length - 2 : tag.Length - 1;
        return tag[..at].TrimEnd() + " " + name + "=\"" + value + "\"" + tag[at..];
    }

    /// <summary>
    /// Returns null when the key is absent; key must come before value in the tag.
    /// </summary>
    private static string MetaValue(string block, string key)
    {
        var m = Regex.Match(block, "<metadata\\s+key=\"" + Regex.Escape(key) + "\"\\s+value=\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Updates an existing value, or else adds a metadata line right after the plater_id line with
    /// its indent; with no plater_id line the block is returned unchanged. Callers must escape
    /// value themselves.
    /// </summary>
    private static string SetMeta(string block, string key, string value)
    {
        var re = new Regex("(<metadata\\s+key=\"" + Regex.Escape(key) + "\"\\s+value=\")[^\"]*(\")");
        if (re.IsMatch(block)) return re.Replace(block, m => m.Groups[1].Value + value + m.Groups[2].Value, 1);
        var ins = Regex.Match(block, "[ \\t]*<metadata\\s+key=\"plater_id\"[^\\n]*\\n");
        if (!ins.Success) return block;
        string indent = Regex.Match(ins.Value, "^[ \\t]*").Value;
        int pos = ins.Index + ins.Length;
        return block[..pos] + indent + "<metadata key=\"" + key + "\" value=\"" + value + "\"/>\n" + block[pos..];
    }

    /// <summary>
    /// Sets plater_id and renumbers the picture file names. Example: with id 2,
    /// "Metadata/plate_3.png" becomes "Metadata/plate_2.png".
    /// </summary>
    private static string Numbered(string block, int id)
    {
        block = Regex.Replace(block, "(<metadata\\s+key=\"plater_id\"\\s+value=\")[^\"]*(\")", m => m.Groups[1].Value + id.ToString(IC) + m.Groups[2].Value);
        foreach (var key in new[] { "thumbnail_file", "thumbnail_no_light_file", "top_file", "pick_file" })
        {
            string v = MetaValue(block, key);
            if (v is not null) block = SetMeta(block, key, PlatePicture.Replace(v, m => m.Groups[1].Value + id.ToString(IC) + m.Groups[2].Value));
        }
        return block;
    }

    /// <summary>
    /// A plate block includes the rest of its closing line and the newline, so blocks can be moved
    /// and reordered whole.
    /// </summary>
    private static readonly Regex PlateBlock = new(@"([ \t]*)<plate>[\s\S]*?</plate>[^\n]*\n?", RegexOptions.Compiled);
    private static readonly Regex InstBlock = new(@"[ \t]*<model_instance>[\s\S]*?</model_instance>[^\n]*\n?", RegexOptions.Compiled);
    private static readonly Regex PlatePicture = new(@"((?:plate_no_light_|plate_|top_|pick_))\d+((?:_small)?\.png)$", RegexOptions.Compiled);

    /// <summary>
    /// Adds object blocks for copies, collects identify_ids, rebuilds each plate block, clones new
    /// plates from the last block, reorders blocks, then adds assemble items for copies.
    /// </summary>
    private static string Settings(string xml, ArrangeProject p, Dictionary<Item, double[]> tr, Dictionary<Item, string> copyIds,
        Dictionary<int, int> numberOf, List<int> sourceIds, bool renumbered)
    {
        // A copy reports its new object id and instance 0; an original keeps its own ids.
        string OidOf(Item i) => copyIds.TryGetValue(i, out var c) ? c : i.ObjectId;
        int IidOf(Item i) => copyIds.ContainsKey(i) ? 0 : i.Instance;
        // Each copy gets an object block of its own: its original's, under the
        // copy's id, placed right after the original's.
        foreach (var grp in p.Items.Where(i => i.IsCopy).GroupBy(i => i.ObjectId))
        {
            // Matches the object block with the rest of its closing line; the tag must read
            // exactly id="X">.
            var def = Regex.Match(xml, "([ \\t]*)<object\\s+id=\"" + Regex.Escape(grp.Key) + "\">[\\s\\S]*?</object>[^\\n]*\\n?");
            if (!def.Success) continue;
            var sb = new StringBuilder();
            foreach (var c in grp.OrderBy(i => copyIds[i], StringComparer.Ordinal))
                sb.Append(Regex.Replace(def.Value, "(<object\\s+id=\")" + Regex.Escape(grp.Key) + "\"", m => m.Groups[1].Value + copyIds[c] + "\""));
            // Copies go right after the original's block, in copy-id order.
            int at = def.Index + def.Length;
            xml = xml[..at] + sb + xml[at..];
        }

        // identify_id is what the slicer and printer use to tell apart objects that all share a name.
        // Copies get one made up here, after every real id in the file.
        var ident = new Dictionary<string, string>();
        foreach (Match pm in PlateBlock.Matches(xml))
            foreach (Match im in InstBlock.Matches(pm.Value))
            {
                string o = MetaValue(im.Value, "object_id"), n = MetaValue(im.Value, "instance_id"), d = MetaValue(im.Value, "identify_id");
                // Keyed "object|instance", the same form used when rebuilding instances.
                if (o is not null && n is not null && d is not null) ident[o + "|" + n] = d;
            }
        // Starts one above the highest numeric identify_id, or at 1001 when there is none.
        // Example: 148 and 212 give copies 213, 214.
        long nextId = ident.Values.Select(v => long.TryParse(v, NumberStyles.Integer, IC, out var n) ? n : 0).DefaultIfEmpty(1000).Max() + 1;
        foreach (var it in p.Items.Where(i => i.IsCopy).OrderBy(i => copyIds[i], StringComparer.Ordinal))
            ident[OidOf(it) + "|0"] = nextId++.ToString(IC);

        var plates = PlateBlock.Matches(xml).Cast<Match>().ToList();
        // With no plate blocks, only the copied object blocks are added.
        if (plates.Count == 0) return xml;

        // Rebuilt lines always use \n, whatever the file uses.
        const string nl = "\n";

        // Writes model_instance blocks for items on the given plate, ordered by object id then
        // instance, skipping keys in skip; identify_id is written only when known.
        Func<string, string, int, HashSet<string>, string> instances = (indent, inner, plate, skip) =>
        {
            var sb = new StringBuilder();
            foreach (var it in p.Items.Where(i => i.Plate == plate).OrderBy(i => long.TryParse(OidOf(i), out var v) ? v : 0).ThenBy(i => IidOf(i)))
            {
                if (skip.Contains(OidOf(it) + "|" + IidOf(it).ToString(IC))) continue;
                ident.TryGetValue(OidOf(it) + "|" + IidOf(it), out string did);
                sb.Append(inner).Append("<model_instance>").Append(nl);
                sb.Append(inner).Append("  <metadata key=\"object_id\" value=\"").Append(OidOf(it)).Append("\"/>").Append(nl);
                sb.Append(inner).Append("  <metadata key=\"instance_id\" value=\"").Append(IidOf(it).ToString(IC)).Append("\"/>").Append(nl);
                if (did is not null) sb.Append(inner).Append("  <metadata key=\"identify_id\" value=\"").Append(did).Append("\"/>").Append(nl);
                sb.Append(inner).Append("</model_instance>").Append(nl);
            }
            return sb.ToString();
        };

        var sb2 = new StringBuilder();
        // last is the end of the previous block; lastBlock is the template for new plates.
        int last = 0; Match lastBlock = null;
        // Each block is kept with its plate's new number so that, when plates
        // are renumbered, the blocks can be put in that order; blocks that
        // belong to no plate here go last.
        var keyed = new List<KeyValuePair<int, string>>();
        foreach (var m in plates)
        {
            // Text between blocks travels with the block after it when blocks are reordered; text
            // before the first block is written straight out.
            string keep = keyed.Count == 0 ? "" : xml[last..m.Index];
            if (keyed.Count == 0) sb2.Append(xml, last, m.Index - last);
            string block = m.Value;
            // An unparsable plater_id leaves id at 0.
            int.TryParse(MetaValue(block, "plater_id"), out int id);
            var pl = p.Plates.FirstOrDefault(x => !x.IsNew && SourceOf(x) == id);
            last = m.Index + m.Length;
            lastBlock = m;
            if (pl is null)
            {
                // A removed source plate's block is dropped and only non-blank text before it is
                // kept; a block whose number was not a source plate is kept whole. Both go last.
                if (sourceIds.Contains(id)) { if (keep.Trim().Length > 0) keyed.Add(new(int.MaxValue, keep)); }
                else keyed.Add(new(int.MaxValue, keep + block));
                continue;
            }
            // The block is renumbered only when its number changed.
            if (pl.Id != id) block = Numbered(block, pl.Id);
            var src = p.SourcePlates.FirstOrDefault(x => x.Id == id);
            // The name is set only when it changed, escaped for XML.
            if (src is not null && src.Name != pl.Name)
                block = SetMeta(block, "plater_name", System.Security.SecurityElement.Escape(pl.Name));

            block = Rewrite(block, pl, p, instances, OidOf, IidOf);
            keyed.Add(new(pl.Id, keep + block));
        }

        // plates is non-empty here, so lastBlock is set before it is used as the template.
        foreach (var pl in p.Plates.Where(x => x.IsNew).OrderBy(x => x.Id))
        {
            string b = lastBlock.Value;
            b = Regex.Replace(b, "(<metadata\\s+key=\"plater_id\"\\s+value=\")[^\"]*(\")", m => m.Groups[1].Value + pl.Id.ToString(IC) + m.Groups[2].Value);
            b = SetMeta(b, "plater_name", System.Security.SecurityElement.Escape(pl.Name));
            b = SetMeta(b, "locked", "false");
            foreach (var key in new[] { "thumbnail_file", "thumbnail_no_light_file", "top_file", "pick_file" })
            {
                string v = MetaValue(b, key);
                // The number before ".png" is replaced, and so is the template's "_N_small".
                if (v is not null) b = SetMeta(b, key, Regex.Replace(v, "_\\d+(\\.png)$", "_" + pl.Id + "$1")
                    .Replace("_" + MetaValue(lastBlock.Value, "plater_id") + "_small", "_" + pl.Id + "_small"));
            }
            // A new plate without a filament map of its own takes the project's.
            if (string.IsNullOrEmpty(pl.MapMode))
            {
                // This writes the project's mode, and a map when the plate has none, back into the
                // PlateInfo, so the project itself changes.
                pl.MapMode = p.ProjectMapMode;
                b = SetMeta(b, "filament_map_mode", pl.MapMode);
                if (pl.Maps.Length == 0) pl.Maps = Arranger.CurrentMap(p, pl, p.Filaments.Count);
            }
            b = Rewrite(b, pl, p, instances, OidOf, IidOf);
            keyed.Add(new(pl.Id, b));
        }

        // Ordered by new number only when renumbered; OrderBy is stable, so int.MaxValue blocks go
        // last in file order.
        foreach (var kv in renumbered ? keyed.OrderBy(b => b.Key).ToList() : keyed) sb2.Append(kv.Value);
        // Everything after the last plate block is appended unchanged.
        sb2.Append(xml, last, xml.Length - last);
        string cfg = sb2.ToString();

        // A copy's assemble_item is its original's, moved by as much as the
        // copy stands from the original in the build.
        foreach (var it in p.Items.Where(i => i.IsCopy))
        {
            // The template is the original's instance-0 assemble item; a copy without one gets no
            // assemble item.
            var m = Regex.Match(cfg, "<assemble_item\\s+object_id=\"" + Regex.Escape(it.ObjectId) + "\"\\s+instance_id=\"0\"[^>]*/>");
            if (!m.Success) continue;
            double[] t = Project.ParseM(Regex.Match(m.Value, "transform=\"([^\"]*)\"").Groups[1].Value);
            // Uses the original's instance-0 item, or else the item the copy was made from.
            var src = p.Items.FirstOrDefault(i => !i.IsCopy && i.ObjectId == it.ObjectId && i.Instance == 0) ?? it.CopyOf;
            if (src is not null && tr.ContainsKey(src) && tr.ContainsKey(it))
            {
                var a = tr[src]; var b = tr[it];
                // Example: source translation X 100 and copy X 160 move the copy's assemble item
                // by +60.
                t[9] += b[9] - a[9]; t[10] += b[10] - a[10];
            }
            // The new tag goes right after the original's, with a fixed three-space indent.
            string tag = "\n   <assemble_item object_id=\"" + OidOf(it) + "\" instance_id=\"0\" transform=\"" + Fmt(t) + "\" offset=\"0 0 0\" />";
            int at = m.Index + m.Length;
            cfg = cfg[..at] + tag + cfg[at..];
        }
        return cfg;
    }

    /// <summary>Brings a plate's block in line with what is on the plate now.</summary>
    private static string Rewrite(string block, PlateInfo pl, ArrangeProject p, Func<string, string, int, HashSet<string>, string> instances, Func<Item, string> oidOf, Func<Item, int> iidOf)
    {
        var old = InstBlock.Matches(block).Cast<Match>().ToList();
        // Defaults to four spaces, or else uses the indent of the block's first metadata line.
        string ins = "    ";
        var insm = Regex.Match(block, "\\n([ \\t]*)<metadata");
        if (insm.Success) ins = insm.Groups[1].Value;

        int start, end;
        // The span runs from the first instance to the end of the last; with none, it is the start
        // of the line holding </plate>.
        if (old.Count > 0) { start = old[0].Index; end = old[^1].Index + old[^1].Length; }
        else { int close = block.LastIndexOf("</plate>", StringComparison.Ordinal); start = end = block.LastIndexOf('\n', close) + 1; }

        var olds = old.Select(m => MetaValue(m.Value, "object_id") + "|" + MetaValue(m.Value, "instance_id")).ToList();
        var wants = p.Items.Where(i => i.Plate == pl.Id).Select(i => oidOf(i) + "|" + iidOf(i).ToString(IC)).ToList();
        // Instances that stay keep their lines; the ones that came are added after them.
        if (olds.Count != wants.Count || !new HashSet<string>(olds).SetEquals(wants))
        {
            var keep = new StringBuilder();
            var keepSet = new HashSet<string>(wants);
            // Instances still wanted keep their old lines in their old order.
            foreach (var m in old) if (keepSet.Contains(MetaValue(m.Value, "object_id") + "|" + MetaValue(m.Value, "instance_id"))) keep.Append(m.Value);
            var available = new HashSet<string>(olds);
            // Passing the old keys as skip means only newly arrived instances are generated.
            block = block[..start] + keep + instances("", ins, pl.Id, available) + block[end..];
        }

        // Set only when the plate has a mode and the block's value differs.
        if (pl.MapMode.Length > 0 && MetaValue(block, "filament_map_mode") != pl.MapMode)
            block = SetMeta(block, "filament_map_mode", pl.MapMode);
        if (pl.Maps.Length > 0)
        {
            // Maps are written space-separated, e.g. "1 2 1".
            string want = string.Join(" ", pl.Maps.Select(x => x.ToString(IC)));
            if (MetaValue(block, "filament_maps") != want)
                block = SetMeta(block, "filament_maps", want);
        }
        return block;
    }

    // ------------------------------------------------------------ engine JSON

    private static string Towers(string json, ArrangeProject p, bool renumbered = false)
    {
        // Arrays are grown to the highest plate number.
        int n = p.Plates.Max(x => x.Id);
        Func<string, Func<PlateInfo, double>, string> put = (key, get) =>
        {
            // Finds the key's array and collects its quoted values; when the key is missing, json
            // is returned unchanged.
            var arr = Regex.Match(json, "(\"" + key + "\"\\s*:\\s*\\[)([^\\]]*)(\\])");
            if (!arr.Success) return json;
            var vals = Regex.Matches(arr.Groups[2].Value, "\"([^\"]*)\"").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
            // Multi-line arrays keep their separator and closing indentation.
            string sep = arr.Groups[2].Value.Contains("\n") ? Regex.Match(arr.Groups[2].Value, "\\n[ \\t]*").Value : " ";
            string closing = arr.Groups[2].Value.Contains("\n") ? Regex.Match(arr.Groups[2].Value, "\\n[ \\t]*$").Value : "";
            // Padding uses the first value, or a fixed default when the array is empty.
            string fill = vals.Count > 0 ? vals[0] : "165";
            if (renumbered)
            {
                // Each entry belongs to the plate with that number, wherever it used to stand.
                var old = vals.ToList();
                while (vals.Count < n) vals.Add(fill);
                // Example: old ["10","20","30"] with source plate 3 now numbered 2 puts "30" at
                // index 1; new plates or out-of-range sources get fill.
                foreach (var pl in p.Plates.Where(x => x.Id >= 1))
                {
                    int src = pl.IsNew ? -1 : SourceOf(pl) - 1;
                    vals[pl.Id - 1] = src >= 0 && src < old.Count ? old[src] : fill;
                }
            }
            else while (vals.Count < n) vals.Add(fill);
            // Plates with a moved tower, and new plates, get their own coordinate rounded to 3
            // decimals; NaN keeps the existing value.
            foreach (var pl in p.Plates)
            {
                double v = get(pl);
                if (pl.TowerMoved || pl.IsNew)
                    if (!double.IsNaN(v) && pl.Id >= 1) vals[pl.Id - 1] = Math.Round(v, 3).ToString("0.###", IC);
            }
            string body = sep + string.Join("," + sep, vals.Select(v => "\"" + v + "\"")) + closing;
            // Single-line arrays are joined with ", ".
            if (!arr.Groups[2].Value.Contains("\n")) body = string.Join(", ", vals.Select(v => "\"" + v + "\""));
            return json.Substring(0, arr.Index) + arr.Groups[1].Value + body + arr.Groups[3].Value + json.Substring(arr.Index + arr.Length);
        };
        // X and Y are updated in turn on the same json text.
        json = put("wipe_tower_x", pl => pl.TowerX);
        json = put("wipe_tower_y", pl => pl.TowerY);
        return json;
    }
}
