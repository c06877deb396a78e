using System.Globalization;
using System.Text;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// Fit a model onto the filaments a person actually owns. The model lists more colors than the
/// printer can carry. Work out which owned filaments to load, and which colors to mix from them.
///
/// How far a color sits from what it becomes is ΔE00 — perceived difference, not RGB distance.
/// On top of that the plan keeps things from flattening together: two model colors that read
/// differently may not collapse into one filament.
///
/// Errors are weighted by area, because what we improve is what gets printed: a color that
/// covers a lot matters more than a flake of dust on the same keychain.
///
/// A blend is mixing two owned filaments with a gear, like some printers can. An automatic fit
/// uses none, because most printers have none. It is tried only where the loaded filament is
/// far off, and it has to beat that filament by a clear margin.
/// </summary>
public static class FitPalette
{
    /// <summary>
    /// Invariant culture keeps the decimal point fixed in tables regardless of the machine's
    /// locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Keeps the result at n characters: "Charcoal" with n of 5 becomes "Char~". For a string
    /// longer than n, n must be at least 1.
    /// </summary>
    static string Trim(string s, int n) => s.Length > n ? s[..(n - 1)] + "~" : s;

    public sealed class Row
    {
        public int Original;
        public string OriginalColor;
        public string ChosenKey;
        public string ChosenName;
        public string ChosenColor;
        public double Share, DeltaE;
        public bool Blend;
    }

    public sealed class Plan
    {
        public List<FilamentSlot> Slots = new();
        public Dictionary<int, string> Map = new();   // original color number -> filament key
        public List<Row> Rows = new();

        public string Style = "balanced";               // which trade-off this plan makes
        public double WorstDeltaE;                      // the worst single color in it
        public double MeanDeltaE;                       // area-weighted mean ΔE00
        public double ContrastLost;                     // mean loss of separation between close colors
        public double Score;                            // what the fit minimized (includes the penalty)

        /// <summary>How many slots hold a physical filament (the rest are mixes).</summary>
        public int RealSlots => Slots.Count(s => !s.IsMixed);

        public string Table()
        {
            var sb = new StringBuilder();
            sb.AppendLine("orig  color     share   ->  filament                                   dE00");
            foreach (var r in Rows.OrderByDescending(r => r.Share))
                sb.AppendLine(string.Format(IC, "{0,4}  {1}  {2,5:P0}   ->  {3,-40} {4} {5,5:F1}{6}",
                    r.Original, r.OriginalColor, r.Share, Trim(r.ChosenName, 40), r.ChosenColor,
                    r.DeltaE, r.Blend ? "  (blend)" : ""));
            sb.Append(Summary);
            return sb.ToString();
        }

        public string Summary => string.Format(IC,
            "{0} filament slot(s){1}; dE00 mean {2:F1} (area-weighted), worst {3:F1}; contrast lost {4:F1}",
            RealSlots, Slots.Count > RealSlots ? " + " + (Slots.Count - RealSlots) + " blend(s)" : "",
            MeanDeltaE, WorstDeltaE, ContrastLost);
    }

    // How much it costs to lose the contrast between two colors the model already had. This
    // is a bias, not a promise: it decides between fits we cannot rank.
    // 0 restores the pure colometric fit. It is a knob, so the decision rule can move with it.
    public static double ContrastWeight = 3;

    /// <summary>
    /// One fit: the first plan that Options() returns.
    /// </summary>
    public static Plan Fit(IList<string> colors, double[] area, IList<OwnedFilament> owned,
        int maxSlots, int maxBlends = 0, double blendAboveDeltaE = DefaultBlendAbove)
        => Options(colors, area, owned, maxSlots, 1, maxBlends, blendAboveDeltaE)[0];

    /// <summary>
    /// Fit a model onto the filaments we own using at most maxSlots of them, and return a
    /// few different plans for the same problem. Every set of filaments is tried when there
    /// are few enough combinations; otherwise a greedy pick is improved by swapping.
    ///
    /// Several plans exist because colometry has no single winner. Two candidates that score
    /// within a hair of each other build different physical slot sets — one keeps a filament
    /// the model needs, the other keeps an accent or a shell.
    /// </summary>
    public static List<Plan> Options(IList<string> colors, double[] area, IList<OwnedFilament> owned,
        int maxSlots, int count, int maxBlends = 0, double blendAboveDeltaE = DefaultBlendAbove)
    {
        if (owned == null || owned.Count == 0) throw new ArgumentException("no filaments to choose from");
        if (maxSlots < 1) throw new ArgumentException("at least one slot is needed");

        // Three trade-offs between ΔE00 and a lost distinction. They differ only in the
        // contrast weight. The first is the calibrated default.
        var styles = new[]
        {
            Tuple.Create("balanced", ContrastWeight),
            Tuple.Create("closest colors", ContrastWeight / 10),
            Tuple.Create("keeps contrast", ContrastWeight * 4),
        };
        var plans = new List<Plan>();
        Problem head = null;

        foreach (var st in styles)
        {
            if (plans.Count >= count) break;
            // Each style gets its own Problem because lambda is fixed at construction.
            var p = new Problem(colors, area, owned, st.Item2);
            head ??= p;
            // More slots than model colors or owned filaments cannot be filled, so k is the
            // smallest of the three.
            int k = Math.Min(maxSlots, Math.Min(p.N, p.M));

            // Only the first style is asked for several sets.
            var sets = p.BestSets(k, st == styles[0] ? count : 1);
            foreach (var set in sets)
            {
                if (plans.Count >= count) break;
                var plan = p.Build(set, maxBlends, blendAboveDeltaE);

                // Label it by how it behaves, not by its position in the list. The point of
                // offering alternatives is to say what you are trading, so say what.
                plan.Style = st.Item1 + (plans.Any(x => x.Style.StartsWith(st.Item1)) ? " (alternative)" : "");

                // Skip a plan that uses the same filaments AND the same mapping as one we
                // already have; two sets can reach the same slots. A set that reaches the same
                // slots but maps colors to them the other way around is a real alternative:
                // it changes what each model color becomes, and therefore which detail prints.
                bool duplicate = plans.Any(x =>
                    x.Slots.Select(s => s.Name).OrderBy(x => x).SequenceEqual(plan.Slots.Select(s => s.Name).OrderBy(x => x)) &&
                    x.Map.OrderBy(kv => kv.Key).SequenceEqual(plan.Map.OrderBy(kv => kv.Key)));

                // Each style adds at most one plan in this loop; further balanced plans come from
                // the fill-out below.
                if (!duplicate)
                {
                    // The first style's plan stands for the fit these options are measured
                    // against: it is the calibrated default and the number every test reads.
                    if (st != styles[0]) { plans.Add(plan); break; }
                    else { plans.Add(plan); if (plans.Count >= 1 && count > 1) break; }
                }
            }
        }

        // Fill out the list with the best plans at the head fit's own size even when the best of
        // the three already exists, so the picker has something to scroll through.
        if (plans.Count < count && head != null)
        {
            int k = Math.Min(maxSlots, Math.Min(head.N, head.M));
            // Skip(1) drops the best set, which the first balanced plan was built from; the
            // duplicate check still catches any set that builds the same plan.
            foreach (var set in head.BestSets(k, count + 1).Skip(1))
            {
                if (plans.Count >= count) break;
                var plan = head.Build(set, maxBlends, blendAboveDeltaE);
                plan.Style = "balanced (alternative)";
                bool duplicate = plans.Any(x =>
                    x.Slots.Select(s => s.Name).OrderBy(x => x).SequenceEqual(plan.Slots.Select(s => s.Name).OrderBy(x => x)) &&
                    x.Map.OrderBy(kv => kv.Key).SequenceEqual(plan.Map.OrderBy(kv => kv.Key)));
                if (!duplicate) plans.Add(plan);
            }
        }
        // May hold fewer than count plans when there are not enough distinct sets, and a count of
        // 0 or less gives an empty list. With a count of at least 1 the first style always adds a
        // plan, so Fit's [0] has something to read.
        return plans;
    }

    private sealed class Problem
    {
        public readonly int M, N;
        private readonly IList<string> colors;
        private readonly IList<OwnedFilament> owned;
        private readonly double[][] labO, labF;          // Lab of the original color / owned filament
        private readonly double[] share, weight;         // area share and sqrt(share)
        private readonly double[,] d, dO, dF;            // ΔE00 original/owned, original/original, owned/owned
        private readonly double lambda;
        private readonly List<int> orig = new();            // original color numbers we keep (those with area)

        public Problem(IList<string> colors, double[] area, IList<OwnedFilament> owned, double lambda)
        {
            this.colors = colors; this.owned = owned; this.lambda = lambda;

            double total = 0;
            // Color numbers are 1-based: area[c] belongs to colors[c - 1], and area[0] is never
            // read. Colors without area, or that are not hex, are dropped.
            for (int c = 1; c < area.Length && c - 1 < colors.Count; c++)
                if (area[c] > 0 && FilamentLibrary.IsHex(colors[c - 1])) { orig.Add(c); total += area[c]; }

            if (orig.Count == 0) throw new ArgumentException("the model has no colored area");
            M = orig.Count;
            N = owned.Count;

            labO = orig.Select(k => ColorScience.Lab(FilamentLibrary.Normalize(colors[k - 1]))).ToArray();
            labF = owned.Select(f => ColorScience.Lab(f.Color)).ToArray();
            share = orig.Select(k => area[k] / total).ToArray();
            // The fit weighs by the square root of the area share, which narrows the gap between
            // large and small colors: shares 0.25 and 0.01 weigh 0.5 and 0.1, five to one instead
            // of twenty-five to one.
            weight = share.Select(s => Math.Sqrt(s)).ToArray();

            d = new double[M, N];
            dO = new double[M, M];
            dF = new double[N, N];
            for (int i = 0; i < M; i++)
                for (int f = 0; f < N; f++) d[i, f] = ColorScience.DeltaE(labO[i], labF[f]);
            for (int i = 0; i < M; i++)
                for (int k = 0; k < M; k++) dO[i, k] = i == k ? 0 : ColorScience.DeltaE(labO[i], labO[k]);
            for (int f = 0; f < N; f++)
                for (int g = 0; g < N; g++) dF[f, g] = f == g ? 0 : ColorScience.DeltaE(labF[f], labF[g]);
        }

        // How far past "colored the same" two colors that read differently have been pushed
        // together. Mapping both to the filament closest to one of them does exactly that.
        private double Lost(int i, int k, int fi, int fk)
        {
            // Only separation that shrinks counts. Originals 20 apart mapped to filaments 5 apart
            // lose 15, which is 225 in the cost once squared; both on one filament lose the full
            // 20.
            double lost = dO[i, k] - dF[fi, fk];
            return lost > 0 ? lost : 0;
        }

        /// <summary>
        /// Cost of giving color i filament j while every other color keeps f. Pairs that do not
        /// involve i are left out, so two values of j compare exactly as Total would rank the two
        /// whole assignments.
        /// </summary>
        private double CostAt(int i, int j, int[] f)
        {
            double c = weight[i] * d[i, j] * d[i, j];
            if (lambda > 0)
                for (int k = 0; k < M; k++)
                    if (k != i)
                    {
                        double lost = Lost(i, k, j, f[k]);
                        // The pair counts at the smaller of the two weights, so a speck of color
                        // cannot charge a large penalty against a big area, nor the reverse.
                        c += lambda * Math.Min(weight[i], weight[k]) * lost * lost;
                    }
            return c;
        }

        // Total error of an assignment: color error, plus the contrast penalty on every
        // pair of original colors. O(M^2), and only evaluated per candidate - the inner loop
        // in Assign uses the incremental form, which is exact for the same reason.
        public double Total(int[] f)
        {
            double total = 0;
            for (int i = 0; i < M; i++)
            {
                total += weight[i] * d[i, f[i]] * d[i, f[i]];
                if (lambda > 0)
                    for (int k = i + 1; k < M; k++)
                    {
                        double lost = Lost(i, k, f[i], f[k]);
                        total += lambda * Math.Min(weight[i], weight[k]) * lost * lost;
                    }
            }
            return total;
        }

        public int[] Assign(IList<int> set)
        {
            var f = new int[M];
            for (int i = 0; i < M; i++)
            {
                // Start from the nearest filament in the set; on a tie the earlier one in the set
                // wins. The set must not be empty.
                int best = set[0];
                foreach (int k in set) if (d[i, k] < d[i, best]) best = k;
                f[i] = best;
            }
            // Without a contrast term, or with a single color, the nearest filament per color is
            // already the optimum.
            if (lambda <= 0 || M < 2) return f;

            // Improve from the pure color fit. Each move is scored against the whole
            // assignment, because one move changes the contrast term of every pair with
            // that endpoint. Exact, O(M) per candidate - equivalent to re-evaluating Total.
            for (int pass = 0; pass < 10; pass++)
            {
                bool moved = false;
                for (int i = 0; i < M; i++)
                {
                    double best = CostAt(i, f[i], f);
                    foreach (int k in set)
                    {
                        if (k == f[i]) continue;
                        double c = CostAt(i, k, f);
                        // The 1e-9 margin keeps near ties from swapping back and forth, and the
                        // 10-pass cap bounds the work if moves keep coming.
                        if (c < best - 1e-9) { best = c; f[i] = k; moved = true; }
                    }
                }
                if (!moved) break;
            }
            return f;
        }

        private double Cost(IList<int> set) => Total(Assign(set));

        public List<List<int>> BestSets(int k, int count)
        {
            var found = new List<Tuple<double, List<int>>>();
            Action<IList<int>, double> keep = (set, c) =>
            {
                // A set is stored as the filaments its assignment actually uses, sorted. Sets that
                // differ only by an unused filament count once, and a stored set may hold fewer
                // than k filaments.
                var used = new HashSet<int>(Assign(set));
                var s2 = set.Where(used.Contains).OrderBy(x => x).ToList();
                if (found.Any(x => x.Item2.SequenceEqual(s2))) return;
                found.Add(Tuple.Create(c, s2));
                found.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                if (found.Count > count) found.RemoveAt(found.Count - 1);
            };

            // Exhaustive search up to 50000 sets. 20 filaments choose 6 is 38760 and is searched
            // in full; 30 choose 6 is 593775 and goes greedy.
            if (Binomial(N, k) <= 50000)
            {
                // Combos hands back one array and keeps changing it; keep stores a copy, and Cost
                // reads it before the next step.
                foreach (var combo in Combos(N, k))
                    keep(combo, Cost(combo));
                return found.Select(x => x.Item2).ToList();
            }

            var set2 = new List<int>();
            while (set2.Count < k)
            {
                // Greedy build: add whichever filament lowers the cost most. The 1e-12 margin
                // keeps the earlier one on a tie.
                int bestF = -1; double bestC = double.MaxValue;
                for (int f = 0; f < N; f++)
                {
                    if (set2.Contains(f)) continue;
                    set2.Add(f);
                    double c = Cost(set2);
                    set2.RemoveAt(set2.Count - 1);
                    if (c < bestC - 1e-12) { bestC = c; bestF = f; }
                }
                set2.Add(bestF);
            }

            double cost = Cost(set2);
            // Swap one member at a time for an unused filament and keep any swap that lowers the
            // cost, until a full round changes nothing.
            bool improved = true;
            while (improved)
            {
                improved = false;
                for (int i = 0; i < set2.Count; i++)
                    for (int f = 0; f < N; f++)
                    {
                        if (set2.Contains(f)) continue;
                        int old = set2[i]; set2[i] = f;
                        double c = Cost(set2);
                        if (c < cost - 1e-12) { cost = c; improved = true; }
                        else set2[i] = old;
                    }
            }

            keep(set2, cost);
            // The one-swap neighbors of the local optimum are the candidates for alternative
            // plans.
            if (count > 1)
                for (int i = 0; i < set2.Count; i++)
                    for (int f = 0; f < N; f++)
                    {
                        if (set2.Contains(f)) continue;
                        var v = set2.ToList(); v[i] = f;
                        keep(v, Cost(v));
                    }
            return found.Select(x => x.Item2).ToList();
        }

        public Plan Build(List<int> chosen, int maxBlends, double blendAboveDeltaE)
        {
            int[] f = Assign(chosen);

            // Score is the fit's own total for the filament assignment and does not change when
            // blends are added below.
            var plan = new Plan { Score = Total(f) };
            var ownedKey = new Dictionary<int, string>();
            foreach (int fy in chosen)
            {
                string key = UniqueKey(owned[fy].Name, plan.Slots.Select(s => s.Key));
                ownedKey[fy] = key;
                plan.Slots.Add(new FilamentSlot { Key = key, Name = owned[fy].Name, Color = owned[fy].Color });
            }

            // Blends: spend at most maxBlends on the colors that sit furthest from the filament
            // they got, largest area-weighted error first.
            var blended = new Dictionary<int, FilamentSlot>();
            if (maxBlends > 0 && chosen.Count >= 2)
            {
                // Only colors further than the threshold from their filament are blend candidates.
                var order = Enumerable.Range(0, M)
                    .Where(i => d[i, f[i]] > blendAboveDeltaE)
                    .OrderByDescending(i => weight[i] * d[i, f[i]]);

                foreach (int i in order.ToList())
                {
                    if (blended.Count >= maxBlends) break;
                    FilamentSlot best = null; double bestE = d[i, f[i]];
                    for (int x = 0; x < chosen.Count; x++)
                        for (int y = x + 1; y < chosen.Count; y++)
                            for (int tenths = 1; tenths <= 9; tenths++)
                            {
                                // Ratios run from 0.1 to 0.9 in tenths, printed as 10% to 90% in
                                // the name.
                                double t = tenths / 10.0;
                                string mix = MixedFilaments.Blend(owned[chosen[x]].Color, owned[chosen[y]].Color, t);
                                double e = ColorScience.DeltaE(labO[i], ColorScience.Lab(mix));
                                // Each accepted mix lowers bestE, so the next one must again win
                                // by more than 3. From a loaded filament at 12, a mix at 8.5 is
                                // taken, and after that only mixes under 5.5 are.
                                if (e < bestE - 3)      // clear win over the loaded filament, or nothing
                                {
                                    bestE = e;
                                    // Keys run blend1, blend2 in the order colors are blended;
                                    // MixOf refers to the owned slots by their keys.
                                    best = new FilamentSlot
                                    {
                                        Key = "blend" + (blended.Count + 1),
                                        Name = string.Format(IC, "Blend {0:P0} {1} + {2}", t, owned[chosen[x]].Name, owned[chosen[y]].Name),
                                        Color = mix,
                                        MixOf = new List<string> { ownedKey[chosen[x]], ownedKey[chosen[y]] },
                                        MixRatio = t
                                    };
                                }
                            }
                    if (best != null)
                    {
                        blended[i] = best;
                        plan.Slots.Add(best);
                    }
                }
            }

            double wSum = 0, eSum = 0;
            var chosenLab = new double[M][];
            for (int i = 0; i < M; i++)
            {
                var row = new Row
                {
                    Original = orig[i],
                    OriginalColor = FilamentLibrary.Normalize(colors[orig[i] - 1]),
                    Share = share[i],
                };

                if (blended.TryGetValue(i, out var s))
                {
                    row.Blend = true;
                    row.ChosenKey = s.Key;
                    row.ChosenName = s.Name;
                    row.ChosenColor = s.Color;
                    chosenLab[i] = ColorScience.Lab(s.Color);
                }
                else
                {
                    int k = f[i];
                    row.ChosenKey = ownedKey[k];
                    row.ChosenName = owned[k].Name;
                    row.ChosenColor = owned[k].Color;
                    chosenLab[i] = labF[k];
                }
                // Recomputed from the color actually printed, so a blended row reports the blend's
                // error.
                row.DeltaE = ColorScience.DeltaE(labO[i], chosenLab[i]);

                plan.Rows.Add(row);
                plan.Map[orig[i]] = row.ChosenKey;

                // The reported mean uses the linear share, not the square-root weight the fit
                // minimized; share sums to 1 over the kept colors.
                wSum += share[i];
                eSum += share[i] * row.DeltaE;
                plan.WorstDeltaE = Math.Max(plan.WorstDeltaE, row.DeltaE);
            }
            plan.MeanDeltaE = wSum > 0 ? eSum / wSum : 0;

            // Contrast lost: for pairs the model had a distance between, how far the chosen
            // colors fell apart. Area-weighted like the error, for the same reason.
            double pairWeight = 0, lostSum = 0;
            for (int i = 0; i < M; i++)
                for (int k = i + 1; k < M; k++)
                {
                    double w = Math.Min(share[i], share[k]);
                    pairWeight += w;
                    lostSum += w * Math.Max(0, dO[i, k] - ColorScience.DeltaE(chosenLab[i], chosenLab[k]));
                }
            // A model with one color has no pairs and reports 0.
            plan.ContrastLost = pairWeight > 0 ? lostSum / pairWeight : 0;
            return plan;
        }
    }

    private static double Binomial(int n, int k)
    { double r = 1; for (int i = 1; i <= k; i++) r = r * (n - k + i) / i; return r; }

    private static IEnumerable<int[]> Combos(int n, int k)
    {
        var idx = Enumerable.Range(0, k).ToArray();
        // There are no combinations for a k of 0 or a k above n; otherwise sets come in
        // lexicographic order.
        if (k == 0 || k > n) yield break;
        while (true)
        {
            yield return idx;
            int i = k - 1;
            while (i >= 0 && idx[i] == n - k + i) i--;
            if (i < 0) yield break;
            idx[i]++;
            for (int j = i + 1; j < k; j++) idx[j] = idx[j - 1] + 1;
        }
    }

    private static string UniqueKey(string name, IEnumerable<string> taken)
    {
        // "Bambu PLA Matte Charcoal" -> "charcoal"; strip the brand, material and finish words first.
        var words = (name ?? "f").ToLowerInvariant()
            .Split(new[] { ' ', '-', '_', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w != "pla" && w != "basic" && w != "matte" && w != "bambu" && w != "silk" && w != "petg")
            .ToList();

        var slug = new string(string.Join("", words).Where(char.IsLetterOrDigit).ToArray());
        if (slug.Length == 0) slug = "f";

        var set = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        string key = slug;
        int n = 2;
        while (set.Contains(key)) key = slug + (n++);
        return key;
    }

    private const double DefaultBlendAbove = 8;
}
