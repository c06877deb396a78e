using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cytaren.Ops;

/// <summary>
/// Everything a job costs to run on hardware you own: the printer, the filament
/// on it, and the time that keeps it busy. Nothing fabricates a number. Print
/// time and weight come from Bambu Studio's own slice of every plate.
/// The customer then pays for the result: <c>job.Copies</c> identical copies,
/// priced from that measured filament and time.
/// </summary>
public sealed class QuoteRun
{
    /// <summary>
    /// Plates keeps every plate in order, failed ones included, so position i is plate i + 1 in the
    /// table and in Failed.
    /// </summary>
    public List<PlateSlice> Plates = [];
    public string OutputPath = "";

    /// <summary>
    /// Hours and Grams are totals for one copy over the plates that sliced. Filament, Machine and
    /// Handling are already multiplied by the copy count. Cost is their sum and Total is Cost with
    /// the markup applied.
    /// </summary>
    public double Hours, Grams, Filament, Machine, Handling, Cost, Total;
    public Dictionary<int, double> GramsBySlot = [];
    public List<string> Warnings = [];

    /// <summary>Every plate sliced.</summary>
    public bool Complete => Plates.Count > 0 && Plates.All(p => p.Ok);

    /// <summary>
    /// Failed plates map to their 1-based number and sliced plates map to 0, which the filter
    /// removes. For example, plates [ok, failed, failed] give [2, 3].
    /// </summary>
    public List<int> Failed => Plates.Select((p, i) => p.Ok ? 0 : i + 1).Where(i => i > 0).ToList();
}

/// <summary>
/// Two things a shop owner asks every customer before pressing print: how long
/// will it take, and what will it cost. The answer has to be this machine's,
/// your material prices, your electricity, and your hour at the machine.
/// Time and weight come from Bambu Studio's slice of every plate. Then that is
/// priced: <c>job.Copies</c> copies into the filament each one uses, one pass of
/// the machine, one setup charge, and whatever margin is written down. The
/// parameters travel in the job, so the number is reproducible.
/// </summary>
public static class Quote
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public static QuoteRun Run(QuoteJob job, Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= static _ => { };
        // This is a full path, so the default output can be put next to the input even when a
        // relative path was given.
        string input = Path.GetFullPath(job.InputPath);
        if (!File.Exists(input)) throw new FileNotFoundException("not found: " + input);
        if (!File.Exists(job.BambuPath)) throw new FileNotFoundException("Bambu Studio not found at " + job.BambuPath);
        if (job.Copies < 1) throw new ArgumentException("at least one copy");

        var r = new QuoteRun
        {
            OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
                ? Path.Combine(Path.GetDirectoryName(input)!, Path.GetFileNameWithoutExtension(input) + " quote.md")
                : Path.GetFullPath(job.OutputPath),
        };

        // The plate count comes from the project, so every plate is sliced whether or not its
        // thumbnail exists.
        int plates = PlateCount(input);
        Filaments(input, out var colors, out var types, out var names);

        for (int p = 1; p <= plates; p++)
        {
            ct.ThrowIfCancellationRequested();
            var slice = Slicer.SlicePlate(job.BambuPath, input, p, 3, ct);
            log(string.Format(IC, "plate {0}: {1} {2:F1} h {3:F0} g {4}",
                p, slice.Ok ? "ok" : "FAILED " + slice.Error, slice.Hours, slice.Grams, slice.Warning));
            r.Plates.Add(slice);

            // A failed plate stays in Plates but adds no time, weight or slot grams, so it is left
            // out of the price.
            if (!slice.Ok) { r.Warnings.Add($"plate {p} did not slice: {slice.Error}"); continue; }
            r.Hours += slice.Hours;
            r.Grams += slice.Grams;
            // The same slot used on several plates is summed into one row.
            foreach (var (slot, g) in slice.ByFilament)
                r.GramsBySlot[slot] = r.GramsBySlot.TryGetValue(slot, out double had) ? had + g : g;
        }

        int n = job.Copies;
        foreach (var (slot, g) in r.GramsBySlot)
            r.Filament += g * n / 1000.0 * PriceOf(job, slot, types);
        // For example, 4.5 h, 2 copies and 1.5 per hour give 13.5.
        r.Machine = r.Hours * n * job.PerHour;
        // Setup is charged once per job, while PerPlate is charged for each sliced plate of each
        // copy. For example, 5 + 2 * 3 plates * 2 copies = 17.
        r.Handling = job.Setup + job.PerPlate * r.Plates.Count(p => p.Ok) * n;
        r.Cost = r.Filament + r.Machine + r.Handling;   // what it costs the shop
        // Markup is a fraction, so 0.25 adds 25% and 0 leaves Total equal to Cost.
        r.Total = r.Cost * (1 + job.Markup);            // the margin, written down

        File.WriteAllText(r.OutputPath, Markdown(job, r, input, colors, types, names), new UTF8Encoding(false));
        log(string.Format(IC, "{0:F1} h, {1:F0} g for {2} cop{3}: filament {4}, machine {5}, handling {6}; total {7} with {8:P0} on top",
            r.Hours * n, r.Grams * n, n, n == 1 ? "y" : "ies",
            Money(job, r.Filament), Money(job, r.Machine), Money(job, r.Handling), Money(job, r.Total), job.Markup));
        log($"wrote {r.OutputPath}");
        return r;
    }

    static string Markdown(QuoteJob job, QuoteRun r, string input,
        string[] colors, string[] types, string[] names)
    {
        int n = job.Copies;
        var md = new StringBuilder();
        md.Append("# Quote: ").Append(Path.GetFileNameWithoutExtension(input)).Append("\n\n");
        if (!r.Complete)
            md.Append("> **Incomplete:** plate")
              .Append(r.Failed.Count == 1 ? " " : "s ").Append(string.Join(", ", r.Failed))
              .Append(" did not slice in Bambu Studio, so ")
              .Append(r.Failed.Count == 1 ? "its" : "their")
              .Append(" print time and filament are not in this price.\n\n");
        if (!string.IsNullOrWhiteSpace(job.Customer))
            md.Append("For ").Append(job.Customer).Append("  \n");
        // Invariant culture gives English month names whatever the machine's locale.
        md.Append(DateTime.Now.ToString("MMMM d, yyyy", IC)).Append("  \n");
        md.Append(n).Append(n == 1 ? " copy" : " copies").Append(", ")
          .Append(r.Plates.Count).Append(r.Plates.Count == 1 ? " plate" : " plates")
          .Append(" each\n\n");

        md.Append("| Plate | Print time | Filament |\n|---|---:|---:|\n");
        for (int i = 0; i < r.Plates.Count; i++)
        {
            var p = r.Plates[i];
            md.Append("| ").Append(i + 1).Append(" | ")
              .Append(p.Ok ? Time(p.Hours) : "did not slice").Append(" | ")
              .Append(p.Ok ? p.Grams.ToString("N0", IC) + " g" : "").Append(" |\n");
        }
        // The per-plate rows describe one copy, and only this row is scaled by the copy count.
        md.Append("| **All**").Append(n > 1 ? $" (x{n})" : "")
          .Append(" | **").Append(Time(r.Hours * n)).Append("** | **")
          .Append((r.Grams * n).ToString("N0", IC)).Append(" g** |\n\n");

        md.Append("## Materials\n\n| Slot | Filament | Color | Used | Price/kg | Cost |\n|---|---|---|---:|---:|---:|\n");
        foreach (var (slot, g) in r.GramsBySlot.OrderBy(k => k.Key))
        {
            // Slots are 1-based and the settings arrays are 0-based. A slot beyond them gets a
            // blank name or color, and the name falls back to the type.
            int i = slot - 1;
            double price = PriceOf(job, slot, types);
            md.Append("| ").Append(slot).Append(" | ")
              .Append(i < names.Length ? names[i] : i < types.Length ? types[i] : "").Append(" | ")
              .Append(i < colors.Length ? colors[i] : "").Append(" | ")
              .Append((g * n).ToString("N1", IC)).Append(" g | ")
              .Append(Money(job, price)).Append(" | ")
              .Append(Money(job, g * n / 1000.0 * price)).Append(" |\n");
        }

        md.Append("\n## Price\n\n| | |\n|---|---:|\n");
        md.Append("| Filament | ").Append(Money(job, r.Filament)).Append(" |\n");
        md.Append("| Machine time (").Append(Time(r.Hours * n)).Append(" at ")
          .Append(Money(job, job.PerHour)).Append("/h) | ").Append(Money(job, r.Machine)).Append(" |\n");
        // Zero handling is left out so the table shows no empty charge.
        if (r.Handling > 0)
            md.Append("| Setup and handling | ").Append(Money(job, r.Handling)).Append(" |\n");
        if (job.Markup > 0)
            md.Append("| Margin (").Append(job.Markup.ToString("P0", IC)).Append(") | ")
              .Append(Money(job, r.Total - r.Cost)).Append(" |\n");
        md.Append("| **Total** | **").Append(Money(job, r.Total)).Append("** |\n");
        if (n > 1) md.Append("| Each | ").Append(Money(job, r.Total / n)).Append(" |\n");

        md.Append("\nTimes and weights are Bambu Studio's own, from slicing every plate.\n");
        if (r.Warnings.Count > 0)
            md.Append("\n**Notes:** ").Append(string.Join("; ", r.Warnings)).Append("\n");
        return md.ToString();
    }

    /// <summary>Which price this filament gets: its own entry, then its material, then the default.</summary>
    public static double PriceOf(QuoteJob job, int slot, string[] types)
    {
        // A slot price wins even when the slot's type is unknown.
        if (job.SlotPrices != null && job.SlotPrices.TryGetValue(slot, out double bySlot)) return bySlot;
        // A slot outside the types array has no type and falls through to the default price.
        string ft = slot >= 1 && slot <= types.Length ? (types[slot - 1] ?? "").Trim() : "";
        if (job.MaterialPrices != null && ft.Length > 0)
        {
            // "PLA-CF" is priced as "PLA" until someone says otherwise
            foreach (string wanted in new[] { ft, ft.Split('-')[0] })
                foreach (var (mat, price) in job.MaterialPrices)
                    if (string.Equals(mat.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return price;
        }
        // If there are no material prices or no match, the default per-kg price is used.
        return job.PricePerKg;
    }

    static string Time(double h)
    {
        // The time is rounded to whole minutes before splitting. For example, 1.999 h becomes 120
        // min and shows as 2 h 0 min, and 25.5 h becomes 1 d 1 h 30 min.
        int m = (int)Math.Round(h * 60);
        int d = m / 1440, hh = m % 1440 / 60, mm = m % 60;
        return d > 0 ? string.Format(IC, "{0} d {1} h {2} min", d, hh, mm) : string.Format(IC, "{0} h {1} min", hh, mm);
    }
    /// <summary>
    /// The currency symbol is put in front with no space. Invariant N2 gives output like 1,234.50.
    /// </summary>
    static string Money(QuoteJob job, double v) => job.Currency + v.ToString("N2", IC);

    /// <summary>Plate count from the 3MF itself, so the quoted run and the printed run agree.</summary>
    internal static int PlateCount(string path)
    {
        try
        {
            using var z = ZipFile.OpenRead(path);
            var cfg = z.GetEntry("Metadata/model_settings.config");
            if (cfg != null)
            {
                using var sr = new StreamReader(cfg.Open());
                // This counts literal plate tags in the text. If there are none, plate thumbnails
                // are counted, and never fewer than 1. Any read error also gives 1.
                int n = Regex.Matches(sr.ReadToEnd(), "<plate>").Count;
                if (n > 0) return n;
            }
            return Math.Max(1, z.Entries.Count(x => Regex.IsMatch(x.FullName, @"^Metadata/plate_\d+\.png$")));
        }
        catch (Exception) { return 1; }
    }

    /// <summary>Filament slot colors and types from the 3MF's project settings, so the quote names the filament instead of a bare number.</summary>
    static void Filaments(string path, out string[] colors, out string[] types, out string[] names)
    {
        // A missing or unreadable settings file leaves empty arrays, and Markdown copes with short
        // arrays.
        colors = types = names = [];
        try
        {
            using var z = ZipFile.OpenRead(path);
            var projectEntry = z.GetEntry("Metadata/project_settings.config");
            if (projectEntry == null) return;
            using var sr = new StreamReader(projectEntry.Open());
            using var doc = JsonDocument.Parse(sr.ReadToEnd());
            string[] Read(string k)
            {
                // A missing key or a key that is not an array gives an empty list instead of
                // failing the other keys.
                if (!doc.RootElement.TryGetProperty(k, out var e) || e.ValueKind != JsonValueKind.Array) return [];
                return e.EnumerateArray().Select(x => x.ToString()).ToArray();
            }
            colors = Read("filament_colour"); types = Read("filament_type"); names = Read("filament_settings_id");
        }
        catch (Exception) { }
    }
}
