namespace Cytaren.Ops;

using System.Text.Json;

/// <summary>Keys a *printer* profile can carry - the set a donor maps can touch.</summary>
public static class MachineKeys
{
    // Everything else in a machine file is identity/metadata, not settings a donor can
    // meaningfully replace - leaving it in would stamp the wrong name onto a printer.
    private static readonly HashSet<string> Meta = new(StringComparer.Ordinal)
    {
        "type", "name", "inherits", "from", "setting_id", "instantiation", "version", "is_custom_defined"
    };

    /// <summary>Walk the profile chain (normally bottom-up to the concrete base) and collect every
    /// key that is actually *set* along it - the set a printer donor can legitimately override.</summary>
    public static HashSet<string> Keys(string dir, string leaf, Action<string> log)
    {
        var keys = new HashSet<string>();
        var chain = new List<string>();
        string? cur = leaf;
        while (cur is not null)
        {
            var path = Path.Combine(dir, cur + ".json");
            if (!File.Exists(path)) throw new FileNotFoundException("profile not found: " + path);
            // Checked after the file is known to exist and case-insensitively, so a chain that
            // revisits a profile under different casing is caught instead of looping forever.
            if (chain.Contains(cur, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("printer profiles inherit in a loop: "
                    + string.Join(" <- ", chain) + " <- " + cur);
            chain.Add(cur);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            string? inherits = null;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Handled before the Meta test because it is the link to the parent profile; the
                // parent's keys are merged in on the next pass.
                if (p.Name == "inherits") inherits = p.Value.GetString();
                else if (!Meta.Contains(p.Name)) keys.Add(p.Name);
            }
            // An empty "inherits" ends the walk just as a missing one does.
            cur = string.IsNullOrEmpty(inherits) ? null : inherits;
        }
        log($"printer profile chain: {string.Join(" <- ", chain)}  ({keys.Count} printer-level keys)");
        return keys;
    }
}
