#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

// Opens a packed project and checks it from the outside: the package holds the
// same files as the source, every geometry line is byte-identical to that
// source, every paint string is well-formed, every filament is used, and the
// project config and model_settings are internally consistent.
public static class PaintVerify
{
    /// <summary>
    /// Arguments: a[1] is the source folder, a[2] the package, a[3] the scheme name, and an
    /// optional a[4] a file of extra table names, one per line. Returns 0 when every check passes
    /// and 2 otherwise.
    /// </summary>
    public static int Run(string[] a)
    {
        string inDir = a[1], zip = a[2];
        Scheme sc = Scheme.Get(a[3]);
        HashSet<string> vectorTables = a.Length > 4
            ? new HashSet<string>(File.ReadAllLines(a[4]).Select(x => x.Trim()).Where(x => x.Length > 0))
            : new HashSet<string>();
        int G = sc.Slots.Count, problems = 0;
        Action<string> log = Log.Write;
        void Bad(string s) { problems++; log("  FAIL  " + s); }
        void Ok(string s) => log("  ok    " + s);

        string tmp = Path.Combine(Path.GetTempPath(), "skulltopus_verify_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            // The trailing separator stops a sibling folder that shares the prefix from passing
            // the containment check.
            string tmpRoot = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
            using (var arc = ZipFile.OpenRead(zip))
                foreach (var e in arc.Entries)
                {
                    // Directory entries come back with a trailing separator; there
                    // is nothing to extract and nothing to check.
                    if (e.Length == 0) continue;
                    string outPath = Path.GetFullPath(Path.Combine(tmp, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!outPath.StartsWith(tmpRoot, StringComparison.Ordinal))
                    {
                        Bad("entry outside the package folder: " + e.FullName);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    e.ExtractToFile(outPath, true);
                }
            // Only source files are looked for; extra files in the package are not flagged.
            foreach (string f in Directory.GetFiles(inDir, "*", SearchOption.AllDirectories))
                if (!File.Exists(Path.Combine(tmp, Path.GetRelativePath(inDir, f))))
                    Bad("missing from package: " + Path.GetRelativePath(inDir, f));
            Ok($"package holds {Directory.GetFiles(tmp, "*", SearchOption.AllDirectories).Length} files");

            // Geometry: everything the slicer reads for shape must survive byte for
            // byte; only the paint_color attribute on the triangle lines may differ.
            long vn = 0, tn = 0, tPainted = 0;
            using (var o1 = new StreamReader(Path.Combine(inDir, "3D", "3dmodel.model"), Encoding.UTF8, false, 4194304))
            using (var o2 = new StreamReader(Path.Combine(tmp, "3D", "3dmodel.model"), Encoding.UTF8, false, 4194304))
            {
                // The two files are compared line by line, so both must keep the same line layout.
                string x1; long ln = 0;
                while ((x1 = o1.ReadLine()) != null)
                {
                    string x2 = o2.ReadLine();
                    ln++;
                    if (x2 == null) { Bad($"output ends early at line {ln}"); break; }
                    // Skip the XML indent before matching the element name.
                    int ind = 0;
                    while (ind < x1.Length && x1[ind] == ' ') ind++;
                    // Once five problems exist, further vertex and triangle mismatches are counted
                    // but not logged, which keeps the log short.
                    if (string.CompareOrdinal(x1, ind, "<vertex ", 0, 8) == 0) { vn++; if (x1 != x2) { if (problems < 5) Bad($"vertex changed at line {ln}"); else problems++; } }
                    else if (string.CompareOrdinal(x1, ind, "<triangle ", 0, 10) == 0)
                    {
                        tn++;
                        if (Strip(x1) != Strip(x2)) { if (problems < 5) Bad($"triangle indices changed at line {ln}"); else problems++; }
                        // Any difference on a triangle line counts as repainted.
                        if (x1 != x2) tPainted++;
                    }
                    else if (string.CompareOrdinal(x1, ind, "<item ", 0, 6) == 0) { if (x1 != x2) Ok("plate placement changed: " + Trunc(x2.Trim())); }
                    else if (x1 != x2) Bad($"line {ln} changed: {Trunc(x1)} -> {Trunc(x2)}");
                }
                // Only reached when the source runs out first; leftover output lines are one
                // problem.
                if (o2.ReadLine() != null) Bad("output has extra lines");
            }
            Ok($"geometry unchanged: {vn} vertices, {tn} triangles ({tPainted} repainted)");

            // Paint strings: valid, complete, every slot used.
            var stateSeen = new HashSet<int>();
            int bad = 0, paintStrings = 0;
            // The packaged strings sit in objects 1 and 3; each is checked on its own.
            foreach (string on in new[] { "1", "3" })
            {
                var m = ModelXml.LoadModel(Path.Combine(tmp, "3D", "3dmodel.model"), on);
                paintStrings += m.Strings.Count;
                foreach (string s in m.Strings)
                {
                    if (string.IsNullOrEmpty(s)) { bad++; continue; }
                    // A string must survive parse and reserialise unchanged; otherwise it is
                    // counted invalid.
                    if ((PTree.Serialize(PTree.Parse(s)) ?? "") != s) { bad++; continue; }
                    var leaves = new List<PNode>();
                    PTree.Leaves(PTree.Parse(s), leaves);
                    foreach (var l in leaves)
                    {
                        stateSeen.Add(l.State);
                        // Valid states run from 1 to G.
                        if (l.State < 1 || l.State > G) bad++;
                    }
                }
                // Painted area per slot: how much of each colour the piece consumes.
                double[] cov = new double[G + 2];
                m.ComputeNormals();
                for (int ti = 0; ti < m.NT; ti++)
                {
                    // Each triangle's colour is the state sampled at its centroid.
                    int pc = PTree.StateAt(m.Trees[m.TreeId[ti]], 1.0 / 3.0, 1.0 / 3.0);
                    cov[Math.Max(0, Math.Min(G + 1, pc))] += m.FA[ti];
                }
                // Area is reported in the units of the mesh it is measured from,
                // which need not be the same for both objects.
                log($"  object {on} area by slot (this object's own units): " +
                    string.Join("  ", sc.Slots.Select((s, i) => $"{s.Key}:{cov[i + 1]:F0}")));
            }
            if (bad > 0) Bad($"{bad} invalid paint states or strings"); else Ok($"{paintStrings} distinct paint strings, all valid");
            // Counts distinct states seen across both objects.
            if (stateSeen.Count != G)
                Bad($"only {stateSeen.Count} of {G} filaments are used: {string.Join(",", stateSeen.OrderBy(x => x))}");
            else Ok($"all {G} filaments used");

            // Project config: the filament tables must match the scheme's slot count.
            using var proj = JsonDocument.Parse(File.ReadAllText(Path.Combine(tmp, "Metadata", "project_settings.config")));
            var col = proj.RootElement.GetProperty("filament_colour").EnumerateArray().Select(x => x.GetString()).ToList();
            if (col.Count != G) Bad($"filament_colour has {col.Count} entries");
            else Ok("filament_colour: " + string.Join(" ", col));
            if (!col.SequenceEqual(sc.Colors)) Bad("filament_colour does not match the scheme");
            // The entries are JSON strings holding integers. Max throws on an empty array.
            var sbf = proj.RootElement.GetProperty("filament_self_index").EnumerateArray().Select(x => int.Parse(x.GetString())).ToList();
            if (sbf.Max() != G) Bad($"filament_self_index tops out at {sbf.Max()}"); else Ok($"filament_self_index 1..{G} over {sbf.Count} variant rows");
            int fvm = proj.RootElement.GetProperty("flush_volumes_matrix").GetArrayLength();
            // Must be a whole number of G×G blocks: with G=4, 32 entries read as 2x4x4.
            if (fvm % (G * G) != 0) Bad($"flush_volumes_matrix has {fvm} entries"); else Ok($"flush_volumes_matrix {fvm / (G * G)}x{G}x{G}");
            var maps = new List<string>();
            var walk = proj.RootElement;
            foreach (var p in walk.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array && (vectorTables.Contains(p.Name) || p.Name.StartsWith("filament_")))
                {
                    int n = p.Value.GetArrayLength();
                    // Lengths 8 or 10 are taken as tables still sized for the old filament count,
                    // unless filament_self_index's variant rows hold as many. At most 8 names are listed.
                    if ((n == 8 || n == 10) && n != sbf.Count) maps.Add($"{p.Name}({n})");
                }
            if (maps.Count > 0) Bad($"{maps.Count} arrays still sized for 8 filaments: {string.Join(", ", maps.Take(8))}");
            else Ok("no arrays left at the old filament count");

            // model_settings: arrays and extruder references all inside the scheme.
            string ms = File.ReadAllText(Path.Combine(tmp, "Metadata", "model_settings.config"));
            // Every filament_maps value must hold exactly G space-separated entries.
            foreach (Match mm in Regex.Matches(ms, @"key=""filament_maps"" value=""([^""]*)"""))
            {
                int n = mm.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                if (n != G) Bad($"filament_maps has {n} entries");
            }
            foreach (Match mm in Regex.Matches(ms, @"key=""extruder"" value=""([0-9]+)"""))
                if (int.Parse(mm.Groups[1].Value) > G) Bad("object extruder out of range: " + mm.Value);
            Ok("model_settings consistent");
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
        log(problems == 0 ? "VERIFY PASSED" : $"VERIFY FAILED with {problems} problem(s)");
        return problems == 0 ? 0 : 2;
    }
    static string Strip(string line)
    {
        // Both the painted and the unpainted form reduce to the same prefix. `<triangle v1="0"
        // v2="1" v3="2"/>` and `<triangle v1="0" v2="1" v3="2" paint_color="4"/>` both become
        // `<triangle v1="0" v2="1" v3="2"`.
        int i = line.IndexOf(" paint_color=\"", StringComparison.Ordinal);
        return i < 0 ? line.Replace("/>", "").TrimEnd() : line.Substring(0, i).TrimEnd();
    }
    /// <summary>
    /// Keeps logged lines to 90 characters plus "...".
    /// </summary>
    static string Trunc(string s) => s.Length > 90 ? s[..90] + "..." : s;
}
