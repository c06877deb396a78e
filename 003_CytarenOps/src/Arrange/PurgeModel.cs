using System.Globalization;

namespace Cytaren.Ops.Arrange;

/// <summary>
/// The purge a plate needs under a filament map: the project's layers, which filaments each one prints,
/// run through <see cref="Cytaren.Ops.PurgeEstimate"/> nozzle by nozzle with that nozzle's flush matrix and hotends.
/// </summary>
public static class PurgeModel
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>The purge for these objects printed together, each filament on the nozzle the map gives it (null: the project's map).</summary>
    public static PurgeEstimate Estimate(ArrangeProject proj, List<Item> items, int[]? map)
    {
        var fs = proj.Flush;
        int nf = proj.Filaments.Count;
        map ??= Arranger.CurrentMap(proj, new PlateInfo(), nf);
        var layers = Layers(fs, items.Where(i => i.Design != null).Select(i => i.Design).Distinct().ToList(), nf);
        var nozzles = proj.Printer.Nozzles;
        var est = new PurgeEstimate { ColorsPerNozzle = new int[nozzles.Count] };
        var ids = Enumerable.Range(1, nf).Select(f => f.ToString(IC)).ToList();
        int changes = 0;
        for (int n = 0; n < nozzles.Count; n++)
        {
            int nz = nozzles[n].Id, at = n;
            bool On(int s) => (s < map.Length ? map[s] : 1) == nz;
            var mine = layers.Select(l => new HashSet<int>(l.Where(On))).ToList();
            var used = mine.SelectMany(l => l).Distinct().ToList();
            est.ColorsPerNozzle[n] = used.Count;
            if (used.Count == 0) continue;
            double density = used.Average(s => s < fs.Density.Length ? fs.Density[s] : 1.24);
            var r = Cytaren.Ops.PurgeEstimate.Estimate(mine, ids, null, 1.0, density,
                (a, b) => fs.Flush(at, int.Parse(a, IC), int.Parse(b, IC)),
                new[] { at < fs.MaxHotends.Length ? fs.MaxHotends[at] : 1 });
            est.Mm3 += r.FlushMm3; est.Grams += r.Grams;
            est.Flushes += r.Flushes; est.Swaps += r.HotendSwaps;
            changes += r.Changes;
        }
        // A layer printed by more than one nozzle switches between them at least once.
        est.NozzleSwitches = layers.Count(l => l.Select(s => s < map.Length ? map[s] : 1).Distinct().Count() > 1);
        est.Minutes = (changes + est.NozzleSwitches) * (fs.LoadSeconds + fs.UnloadSeconds) / 60.0;
        return est;
    }

    /// <summary>Which filaments (0-based) each layer prints, from the designs' heights of use.</summary>
    private static List<HashSet<int>> Layers(FlushSpec fs, List<Design> designs, int nf)
    {
        var layers = new List<HashSet<int>>();
        double top = designs.Count == 0 ? 0 : designs.Max(d => d.Height);
        double lh = fs.LayerHeight > 0 ? fs.LayerHeight : 0.2, first = fs.FirstLayer > 0 ? fs.FirstLayer : lh;
        for (double z0 = 0, z1 = first; z0 < top - 1e-9; z0 = z1, z1 += lh)
        {
            var l = new HashSet<int>();
            foreach (var d in designs)
                foreach (var u in d.Uses)
                    if (u.Filament >= 1 && u.Filament <= nf && u.Z0 < z1 && u.Z1 > z0) l.Add(u.Filament - 1);
            layers.Add(l);
        }
        return layers;
    }

    /// <summary>The map in words, for the filaments in use: "1, 3 left · 2 right".</summary>
    public static string Describe(ArrangeProject proj, int[]? map, int[] used)
    {
        if (map == null) return "Bambu Studio's own grouping";
        var parts = used.Where(f => f - 1 < map.Length).GroupBy(f => map[f - 1]).OrderBy(g => g.Key)
            .Select(g => string.Join(", ", g) + " " + (proj.Printer.NozzleById(g.Key)?.Name.ToLowerInvariant() ?? "nozzle " + g.Key));
        return string.Join(" · ", parts);
    }
}
