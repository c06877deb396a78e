using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Cytaren.Ops;

/// <summary>Edits a project's own settings (Metadata/project_settings.config) inside a .3mf; the archive is
/// rewritten with every other entry's content kept.</summary>
public static class ProjectSettings
{
    /// <summary>Edits the named keys of a .3mf's Metadata/project_settings.config in place. A key not
    /// present is added at the top. Returns what changed, with the old values.</summary>
    public static List<string> Set(string path3mf, IDictionary<string, string> values)
    {
        List<string> changed = new();
        string cfg;
        using (ZipArchive z = ZipFile.OpenRead(path3mf))
        {
            ZipArchiveEntry? e = z.GetEntry("Metadata/project_settings.config");
            if (e == null)
            {
                return changed;
            }

            using StreamReader sr = new(e.Open(), Encoding.UTF8);
            cfg = sr.ReadToEnd();
        }

        // The file's own line ending is reused for inserted keys, so the config does not end up
        // with mixed endings.
        string nl = cfg.Contains("\r\n") ? "\r\n" : "\n";
        foreach (KeyValuePair<string, string> kv in values)
        {
            // Only a quoted string value with no quote inside it is matched. A number, array or
            // escaped quote does not match, and the key is then handled as absent.
            Regex rx = new("(\"" + Regex.Escape(kv.Key) + "\"\\s*:\\s*\")([^\"]*)(\")");
            Match m = rx.Match(cfg);
            if (m.Success)
            {
                if (m.Groups[2].Value != kv.Value)
                {
                    changed.Add(kv.Key + ": " + m.Groups[2].Value + " -> " + kv.Value);
                    // Only the value group is replaced, so the key's quoting and spacing stay as
                    // they were.
                    cfg = cfg[..m.Groups[2].Index] + kv.Value + cfg[(m.Groups[2].Index + m.Groups[2].Length)..];
                }
            }
            else
            {
                // A missing key goes right after the first '{' with a trailing comma. If there is
                // no '{', the key is neither added nor reported.
                int at = cfg.IndexOf('{');
                if (at >= 0)
                {
                    cfg = cfg[..(at + 1)] + nl + "    \"" + kv.Key + "\": \"" + kv.Value + "\"," + cfg[(at + 1)..];
                    changed.Add(kv.Key + ": (unset) -> " + kv.Value);
                }
            }
        }

        // When nothing changed, the archive is not rewritten.
        if (changed.Count == 0)
        {
            return changed;
        }

        // The new archive is built in a side file from a fresh read of the source; the original is
        // replaced only once that file is complete.
        string dest = path3mf + ".settings";
        using (ZipArchive src = ZipFile.OpenRead(path3mf))
        using (FileStream fs = File.Create(dest))
        using (ZipArchive outz = new(fs, ZipArchiveMode.Create))
        {
            foreach (ZipArchiveEntry e in src.Entries)
            {
                ZipArchiveEntry w = outz.CreateEntry(e.FullName, CompressionLevel.Optimal);
                w.LastWriteTime = e.LastWriteTime;
                using Stream o = w.Open();
                if (e.FullName == "Metadata/project_settings.config")
                {
                    // UTF-8 without a byte order mark.
                    byte[] b = new UTF8Encoding(false).GetBytes(cfg);
                    o.Write(b, 0, b.Length);
                }
                else
                {
                    using Stream i = e.Open();
                    i.CopyTo(o);
                }
            }
        }

        // File.Move(string, string) throws when the destination exists, so the original is deleted
        // first.
        File.Delete(path3mf);
        File.Move(dest, path3mf);
        return changed;
    }

    /// <summary>The settings a string project needs: the Arachne wall generator and, when asked, no support.
    /// Saves the project in place; returns a one-line note for the caller's output, or null when the file
    /// had them already.</summary>
    public static string? ForStrings(string path3mf, bool supportsOff)
    {
        Dictionary<string, string> want = new() { ["wall_generator"] = "arachne" };
        if (supportsOff)
        {
            want["enable_support"] = "0";
        }

        List<string> changed = Set(path3mf, want);
        return changed.Count == 0
            ? null
            : "set in the project so the strings print: " + string.Join("; ", changed) + " (Classic drops one-bead strands)";
    }
}
