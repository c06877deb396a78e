namespace Cytaren.Ops;

using System.Globalization;
using System.Text.Json;
using Cytaren.Formats;

/// <summary>
/// Mixed filaments: a slot that is a blend of two real filaments of the line-up, held at a
/// ratio, or graded along the Z. A blend always mixes real filaments - never another blend.
/// </summary>
public static class MixedFilaments
{
    private static readonly string[] SlotKeys =
        { "filament_is_mixed", "filament_mixed_components", "filament_mixed_sublayer_ratios",
          "filament_mixed_gradient", "filament_mixed_gradient_range",
          "filament_mixed_gradient_curve", "filament_mixed_gradient_per_part" };

    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>What is wrong with the blends in a line-up, if anything - checked before the
    /// recolour touches a file, because a bad line-up turns into a wasted run of the whole job.</summary>
    public static List<string> Validate(IList<FilamentSlot> slots)
    {
        var problems = new List<string>();
        // Slots with an empty key are left out, and for duplicate keys the first slot wins, so an
        // input naming an empty or later duplicate key resolves to that first slot or to none.
        var byKey = slots.Where(s => !string.IsNullOrEmpty(s.Key))
                         .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var s in slots.Where(x => x.MixOf is not null))
        {
            string who = "blend '" + s.Key + "'";
            // Skips the rest because the later checks read MixOf[0] and MixOf[1].
            if (s.MixOf!.Count != 2) { problems.Add(who + " needs exactly two filaments to mix"); continue; }
            if (string.Equals(s.MixOf[0], s.MixOf[1], StringComparison.OrdinalIgnoreCase))
                problems.Add(who + " mixes a filament with itself");
            foreach (var input in s.MixOf!)
            {
                // A null input becomes "", which is never a key here, so it is reported as
                // unknown.
                if (!byKey.TryGetValue(input ?? "", out var src)) { problems.Add(who + " uses unknown filament '" + input + "'"); continue; }
                if (src.IsMixed) problems.Add(who + " uses '" + input + "', which is a blend itself - blends mix real filaments");
                else if (string.Equals(src.Key, s.Key, StringComparison.OrdinalIgnoreCase)) problems.Add(who + " mixes itself");
            }
            // Written as a negated range so a NaN ratio fails too; 0 and 1 are rejected because
            // either would be one filament alone.
            if (!(s.MixRatio > 0 && s.MixRatio < 1)) problems.Add(who + ": the ratio must be between 0 and 1");
            if (s.MixGradientFrom.HasValue != s.MixGradientTo.HasValue) problems.Add(who + ": a gradient needs both ends");
            if (s.MixGradientFrom.HasValue && (s.MixGradientFrom is < 0 or > 1 || s.MixGradientTo is < 0 or > 1)) problems.Add(who + ": gradient shares must be between 0 and 1");
        }
        // An empty line-up passes; only a non-empty line-up of nothing but blends is flagged.
        if (slots.Count > 0 && slots.All(s => s.IsMixed))
            problems.Add("a line-up of only blends has nothing to blend");
        return problems;
    }

    /// <summary>
    /// Fills in the blends' swatch colours, mixing the two inputs in linear light - card colours
    /// are perceptual sRGB hex strings, and averaging them directly would not match the blend.
    /// </summary>
    /// <remarks>
    /// A blend keeps its template and preset identity from the *first* input on purpose.
    /// Nothing below changes a single number in a profile.
    /// </remarks>
    public static void Resolve(IList<FilamentSlot> slots)
    {
        // As in Validate, real filaments with an empty key are left out and for duplicate keys the
        // first slot wins.
        var byKey = slots.Where(s => !s.IsMixed && !string.IsNullOrEmpty(s.Key))
                         .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var s in slots.Where(x => x.IsMixed))
        {
            // A blend whose inputs are not both real filaments is skipped and keeps its old colour
            // and identity.
            if (!byKey.TryGetValue(s.MixOf![0], out var a) || !byKey.TryGetValue(s.MixOf[1], out var b)) continue;
            // A gradient is swatched at its midpoint share, e.g. ends 0.2 and 0.8 give 0.5.
            double shareA = s.MixGradientFrom.HasValue ? (s.MixGradientFrom.Value + s.MixGradientTo!.Value) / 2 : s.MixRatio;
            s.Color = Blend(a.Color, b.Color, shareA);
            s.Template = a.Template;
            s.PresetId = a.PresetId;
            s.FilamentId = a.FilamentId;
            if (string.IsNullOrEmpty(s.Name)) s.Name = "Blend " + Short(a) + " + " + Short(b);
        }
    }

    private static string Short(FilamentSlot s)
    {
        var n = string.IsNullOrEmpty(s.Name) ? s.Key : s.Name;
        // Prefixes are stripped in this order, so "Bambu PLA Basic Red" loses "Bambu " and then
        // "PLA Basic ", leaving "Red".
        foreach (var p in new[] { "Bambu ", "PLA Basic ", "PLA Matte ", "PLA Silk ", "PETG HF " })
            if (n.StartsWith(p)) n = n.Substring(p.Length);
        return n;
    }

    /// <summary>Mix two card colours by weight, in linear light.</summary>
    public static string Blend(string hexA, string hexB, double shareA)
    {
        if (!FilamentLibrary.TryRgb(hexA, out int ar, out int ag, out int ab) ||
            !FilamentLibrary.TryRgb(hexB, out int br, out int bg, out int bb)) return "#808080";
        // shareA weights the first colour. Black and white at 0.5 give linear 0.5, which is sRGB
        // 188, "#BCBCBC", not the naive 128.
        Func<int, int, int> ch = (x, y) => ToSrgb(shareA * ToLinear(x) + (1 - shareA) * ToLinear(y));
        return "#" + ch(ar, br).ToString("X2") + ch(ag, bg).ToString("X2") + ch(ab, bb).ToString("X2");
    }

    private static double ToLinear(int c) { double v = c / 255.0; return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }

    /// <summary>
    /// Clamped to 0..255 so a share outside 0..1 still yields two hex digits per channel.
    /// </summary>
    private static int ToSrgb(double l) { double v = l <= 0.0031308 ? 12.92 * l : 1.055 * Math.Pow(l, 1 / 2.4) - 0.055; return Math.Max(0, Math.Min(255, (int)Math.Round(v * 255))); }

    /// <summary>
    /// Rewrites the per-filament config lists of a serialized project so they describe the new
    /// line-up. One value per slot, in line-up order:
    /// <code>
    /// filament_is_mixed                1 / 0
    /// filament_mixed_components        "1,2"  - 1-based indices of the two inputs
    /// filament_mixed_sublayer_ratios   "0.2500,0.7500"
    /// filament_mixed_gradient          0 or 1
    /// filament_mixed_gradient_range    "0.0000,1.0000" - share at the bottom and top
    /// filament_mixed_gradient_curve    empty
    /// filament_mixed_gradient_per_part 0
    /// </code>
    /// Lists the source does not carry are added, and <c>enable_mixed_color_sublayer</c> is
    /// added as 0 when missing.
    /// </summary>
    public static string Apply(string json, IList<FilamentSlot> slots, Action<string>? log)
    {
        bool any = slots.Any(s => s.IsMixed);
        using var doc = JsonDocument.Parse(json);
        // Only the string "1" counts as mixed in the source list.
        if (!any && !(doc.RootElement.TryGetProperty("filament_is_mixed", out var cur) &&
                      cur.ValueKind == JsonValueKind.Array && cur.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "1")))
            return json; // nothing mixed before or now - leave the file byte-for-byte alone

        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Later duplicate keys overwrite earlier ones, and a blend input missing from the line-up
        // makes the index lookups below throw, so the line-up should pass Validate first.
        for (int i = 0; i < slots.Count; i++) index[slots[i].Key] = i + 1; // line-up is 1-based

        var lists = new Dictionary<string, List<string>> { };
        foreach (var k in SlotKeys) lists[k] = new List<string>();
        foreach (var s in slots)
        {
            // A gradient with only one end is written as a plain ratio blend with an empty range.
            bool mixed = s.IsMixed, graded = mixed && s.MixGradientFrom.HasValue && s.MixGradientTo.HasValue;
            lists["filament_is_mixed"].Add(mixed ? "1" : "0");
            lists["filament_mixed_components"].Add(mixed ? index[s.MixOf![0]] + "," + index[s.MixOf[1]] : "");
            // A ratio of 0.25 is written as "0.2500,0.7500"; the two shares always sum to 1.
            lists["filament_mixed_sublayer_ratios"].Add(mixed ? F(s.MixRatio) + "," + F(1 - s.MixRatio) : "");
            lists["filament_mixed_gradient"].Add(graded ? "1" : "0");
            lists["filament_mixed_gradient_range"].Add(graded ? F(s.MixGradientFrom!.Value) + "," + F(s.MixGradientTo!.Value) : "");
            lists["filament_mixed_gradient_curve"].Add("");
            lists["filament_mixed_gradient_per_part"].Add("0");
        }

        var entries = new List<KeyValuePair<string, object?>>();
        var seen = new HashSet<string>();
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            seen.Add(prop.Name);
            // Existing lists are replaced wholesale but keep their place in the key order.
            if (lists.ContainsKey(prop.Name)) entries.Add(new KeyValuePair<string, object?>(prop.Name, lists[prop.Name]));
            else entries.Add(new KeyValuePair<string, object?>(prop.Name,
                     prop.Value.ValueKind == JsonValueKind.Array ? prop.Value.EnumerateArray().Select(x => x.GetString()).ToList()
                     : (prop.Value.ValueKind == JsonValueKind.String ? (object?)prop.Value.GetString() : prop.Value.GetRawText())));
        }
        // Lists the source project did not carry at all: add them.
        foreach (var k in SlotKeys) if (!seen.Contains(k)) entries.Add(new KeyValuePair<string, object?>(k, lists[k]));
        if (!seen.Contains("enable_mixed_color_sublayer")) entries.Add(new KeyValuePair<string, object?>("enable_mixed_color_sublayer", "0"));

        log?.Invoke(any ? "mixed filaments: " + string.Join(", ", slots.Where(s => s.IsMixed).Select(s =>
            index[s.Key] + " = " + index[s.MixOf![0]] + "+" + index[s.MixOf[1]] + (s.MixGradientFrom.HasValue ? " (gradient " + F(s.MixGradientFrom.Value) + " -> " + F(s.MixGradientTo!.Value) + ")" : " (" + F(s.MixRatio) + ")")))
            : "mixed filaments: none in the new line-up (cleared the source's)");
        return ProjectSettingsEditor.Serialize(entries);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', since a locale comma would clash with the
    /// comma that separates the two shares.
    /// </summary>
    private static string F(double v) => v.ToString("0.0000", IC);
}
