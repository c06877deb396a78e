/*
 * Labels every mesh vertex with a palette role and a semantic region, then turns those labels into
 * scheme colours. RunCore first builds base labels 1..4 from per-vertex labels, diffusion and
 * watershed region voting. It then lays masks over them in a fixed order: sockets and AO cavities,
 * berries, seed heads, tooth-like elements, bone highlights, outlines and the flat back. Bone
 * regions near a seed head become petals with a head index in Grp. Compose calls RunCore first,
 * because BloomRotPalette.Map reads the public arrays it fills (Sem, Grp, VArea, the masks,
 * Heads). All thresholds come from P.
 */
using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>Bloomer segmentation and colouring from the canonical mesh fields.</summary>
public sealed class BloomRotRecipe : PaintRecipe
{
    public override string Name => "bloomrot";
    /// <summary>
    /// RunCore looks up h16, h64, h256, h1024 and ao30 in f.F, so the field profile returned here
    /// has to supply all of them.
    /// </summary>
    public override FieldBuilder.Profile Fields => FieldBuilder.Profile.Full;

    // semantic regions
    public static readonly string[] SemNames = { "", "eye socket", "cavity", "back", "outline", "field",
        "leaf", "bone", "bone highlight", "tooth", "petal", "petal rim", "seed", "berry", "dark" };
    /// <summary>
    /// These constants are the indices into SemNames. BloomRotPalette.Map tests the same values as
    /// literals, so renumbering here means changing those literals too.
    /// </summary>
    public const byte SemEye = 1, SemCavity = 2, SemBack = 3, SemOutline = 4, SemField = 5, SemLeaf = 6,
        SemBone = 7, SemBoneHL = 8, SemTooth = 9, SemPetal = 10, SemPetalRim = 11, SemSeed = 12,
        SemBerry = 13, SemDark = 14;
    /// <summary>
    /// Both arrays are allocated and filled in RunCore. Grp is the head index for petal and seed
    /// vertices, 0..2 for berry vertices, and 0 everywhere else.
    /// </summary>
    public byte[] Sem;     // semantic region per vertex
    public sbyte[] Grp;    // petal group or side per vertex

    // palette roles
    public const byte Charcoal = 1, Cocoa = 2, Green = 3, Latte = 4, Highlight = 5, Choc = 6, Seed = 7, Berry = 8;

    /// <summary>
    /// Every value is a float, including iteration counts and flags. Counts are cast to int where
    /// they are used, and flags such as berry_close and arch_convex count as on when above 0. Most
    /// keys are read with the indexer, so removing one makes RunCore throw. Only dump_regT,
    /// dump_petals and socket_log are read through TryGetValue.
    /// </summary>
    public Dictionary<string, float> P = new(){
      ["diff_sigma"]=0.04f,["diff_lambda"]=0.10f,["diff_iters"]=150,
      ["ws_marker"]=0.015f,["ws_minarea"]=0.3f,["ws_smooth"]=3,["ws_erode"]=6,
      ["giant_area"]=5000f,["purity"]=0.5f,
      ["cav_ao30"]=0.4f,["socket_pblack"]=0.45f,["socket_h1024"]=-0.3f,["socket_iters"]=150,
      ["socket_log"]=0,
      ["socket_seed_minbig"]=900f,["socket_seed_pb"]=0.7f,["socket_seed_h"]=-0.8f,
      ["socket_seed_area"]=20f,["socket_flood_h"]=0.15f,["socket_dmax"]=30f,
      ["berry_green"]=0.6f,["berry_amin"]=40f,["berry_amax"]=260f,["berry_h256"]=0.15f,["berry_max256"]=0.45f,
      ["bdome_thr"]=0.015f,["bdome_rmin"]=3.5f,["bdome_rmax"]=10f,["bdome_resid"]=0.022f,["bdome_capfrac"]=0.04f,["bdome_grow"]=0.03f,
      ["berry_close"]=0,["back_z"]=-50.5f,["bdome_field16"]=1f,["sdome_thr"]=0.020f,["sdome_rmin"]=0.5f,["sdome_rmax"]=3.5f,["sdome_resid"]=0.08f,["sdome_capfrac"]=0.15f,
      ["sdome_thr2"]=0.06f,
      ["dome_nbr"]=3,["dome_dist"]=7f,["dome_close"]=2,["seed_elem_amax"]=80f,["seed_head_scale"]=1f,["dump_regT"]=0f,
      ["hl_h64"]=0.12f,["hl_h256"]=0.45f,["hl_smooth64"]=3,["hl_smooth256"]=25,["black_to_choc"]=1f,
      ["tooth_marker"]=0.030f,["tooth_amin"]=8f,["tooth_amax"]=400f,
      ["tooth_h256"]=0.15f,["tooth_bone"]=0.6f,["tooth_h64"]=0.03f,
      ["arch_bone"]=0.25f,["arch_x"]=42f,["arch_convex"]=0,["arch_zmin"]=0f,
      ["petal_r"]=22f,["petal_r_big"]=40f,["dump_petals"]=0f,
      ["socket_hole"]=25f,["clean_hl"]=3f,["out_e"]=0.06f,["out_smooth"]=2,["clean_area"]=0.6f};
    public override IDictionary<string, float> Params => P;
    /// <summary>
    /// Each entry is split at its first '=', and entries with no '=' are skipped. An unknown key
    /// throws ArgumentException, and a non-numeric value makes float.Parse throw. Invariant culture
    /// means "ws_erode=4.5" parses the same in every locale and stores 4.5f.
    /// </summary>
    void SetLegacy(IEnumerable<string> kvs)
    {
        foreach (var kv in kvs)
        {
            int i = kv.IndexOf('=');
            if (i >= 0)
            {
                string k = kv[..i];
                if (!P.ContainsKey(k)) throw new ArgumentException("unknown param " + k);
                P[k] = float.Parse(kv[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// L0 holds the raw vertex labels, L1 the diffusion argmax, Base the labels after region
    /// voting, and Final the palette roles. Base values 1..4 become Charcoal, Cocoa, Green and
    /// Latte in the colour pass.
    /// </summary>
    public byte[] L0, L1, Base, Final;
    public float[] VArea;
    public bool[] BerryMask, SeedMask, SocketMask;
    public int[] RegE;  // fine watershed element label
    /// <summary>
    /// Set near the end of RunCore. NearestHead and PetalRadius are only called after that point.
    /// </summary>
    public List<(double x, double y, double z)> Heads;
    public bool[] EyeMask;   // flooded sockets before the AO cavities are added
    public override float[] VertexAreas => VArea;

    /// <summary>
    /// Heads with |x| &lt; 10 and 40 &lt; y &lt; 80 get the larger radius. For example, a head at
    /// (5, 60, z) gets petal_r_big (40), and a head at (20, 60, z) gets petal_r (22).
    /// </summary>
    double PetalRadius((double x, double y, double z) h)
        => Math.Abs(h.x) < 10 && h.y > 40 && h.y < 80 ? P["petal_r_big"] : P["petal_r"];

    /// <summary>
    /// Linear scan by squared distance, with ties kept at the earlier index. When Heads is empty
    /// the loop does not run and 0 is returned.
    /// </summary>
    int NearestHead(double x, double y, double z)
    {
        int best = 0; double bestD = 1e18;
        for (int i = 0; i < Heads.Count; i++)
        {
            double dx = x - Heads[i].x, dy = y - Heads[i].y, dz = z - Heads[i].z;
            double d = dx * dx + dy * dy + dz * dz;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>Semantic segmentation and correction, producing canonical region labels on the mesh.</summary>
    public byte[] RunCore(SurfaceMesh m, SurfaceFields f, Action<string> log)
    {
        int V = m.NV;
        // VertexLabels also fills VArea through ref, and every area sum after this line depends on
        // it.
        L0 = Segment.VertexLabels(m, f, ref VArea);
        // h16 is smoothed, negated and clamped at zero, so only depressed vertices get a positive
        // value. The colour pass compares V0 with out_e: a smoothed h16 of -0.08 gives 0.08, which
        // is above 0.06 and so marks an outline.
        float[] V0 = f.SmoothScalar(f.F["h16"], (int)P["out_smooth"]).Select(x => Math.Max(0f, -x)).ToArray();
        float[] VDIFF = f.SmoothScalar(f.F["h16"], 2).Select(x => Math.Max(0f, -x)).ToArray();
        // prob holds four class values per vertex, and ArgMax picks one of them for each vertex.
        float[] prob = Segment.Diffuse(f, L0, 4, VDIFF, P["diff_sigma"], P["diff_lambda"], (int)P["diff_iters"], 1e-4f);
        L1 = Segment.ArgMax(prob, 4);

        // The watershed runs over h16 negated and smoothed, so its basins follow the inverted
        // height.
        float[] Hw = f.SmoothScalar(f.F["h16"].Select(x => -x).ToArray(), (int)P["ws_smooth"]);
        int fineK;
        RegE = Segment.Watershed(m, f, Hw, P["ws_marker"], P["ws_minarea"], VArea, out fineK, (int)P["ws_erode"]);
        // w[r, k] sums vertex area per L0 label, with labels above 4 counted as 4. fineBone is the
        // area-weighted sum of h256, not a bone area. fineHmax starts at 0, so a negative h256
        // never raises it.
        var w = new double[fineK, 5]; var fineA = new double[fineK]; var fineBone = new double[fineK]; var fineHmax = new double[fineK];
        var H256 = f.F["h256"];
        for (int v = 0; v < V; v++)
        {
            int r = RegE[v]; w[r, Math.Min(4, (int)L0[v])] += VArea[v]; fineA[r] += VArea[v]; fineBone[r] += VArea[v] * H256[v];
            fineHmax[r] = Math.Max(fineHmax[r], H256[v]);
        }
        byte[] fineLab = new byte[fineK]; var finePur = new double[fineK];
        for (int r = 0; r < fineK; r++)
        {
            // Column 0 is never a candidate, and ties keep the lower label. Purity is the winning
            // area over the region area, with Math.Max keeping a zero-area region from dividing by
            // zero.
            int b = 1; for (int k = 2; k <= 4; k++) if (w[r, k] > w[r, b]) b = k;
            fineLab[r] = (byte)b; finePur[r] = w[r, b] / Math.Max(1e-9, fineA[r]);
        }
        Base = new byte[V];
        for (int v = 0; v < V; v++)
        {
            // A region of area 120 with 70 green and 50 bone has purity 70/120 ≈ 0.58, which meets
            // 0.5, and it is below giant_area, so all its vertices get label 3. Giant or mixed
            // regions keep each vertex's L1 label.
            int r = RegE[v]; Base[v] = fineA[r] < P["giant_area"] && finePur[r] >= P["purity"] ? fineLab[r] : L1[v];
        }
        log($"regions {fineK}");

        // socket flood - seeded at large dark spots with low h1024, grown over low h1024
        // up to a geodesic distance limit.
        var black = new float[V];
        for (int v = 0; v < V; v++) black[v] = L0[v] == 1 ? 1 : 0;
        // pb is the local share of L0 black vertices after socket_iters smoothing steps.
        // FloodSockets seeds only where pb exceeds socket_seed_pb.
        var pb = f.SmoothScalar(black, (int)P["socket_iters"]);          // smoothed share of black labels
        var h1024 = f.F["h1024"];
        SocketMask = FloodSockets(m, f, pb, h1024, VArea, log);
        // The copy is taken before AO-dark cavities are added, which is what lets the colour pass
        // tell eye from cavity.
        EyeMask = (bool[])SocketMask.Clone();                        // flooded sockets only
        var ao30 = f.F["ao30"];
        for (int v = 0; v < V; v++) if (ao30[v] < P["cav_ao30"]) SocketMask[v] = true; // AO-dark cavities

        // berry: mid-sized green regions that stand out in h256.
        BerryMask = new bool[V];
        // A fine region is a berry only if all four tests pass. With the defaults it needs an area
        // between 40 and 260, a green L0 share of at least 0.6, a mean h256 of at least 0.15 and a
        // peak h256 of at least 0.45.
        var berry = new bool[fineK]; int bN = 0;
        for (int r = 0; r < fineK; r++)
        {
            double A = fineA[r];
            if (A < P["berry_amin"] || A > P["berry_amax"]) continue;
            if (w[r, 3] / A < P["berry_green"]) continue;
            if (fineBone[r] / A < P["berry_h256"]) continue;
            if (fineHmax[r] < P["berry_max256"]) continue;
            berry[r] = true; bN++;
        }
        for (int v = 0; v < V; v++) BerryMask[v] = berry[RegE[v]];

        // berry domes: convex green blobs (before seeds; no overlap).
        {
            var dS = f.F[P["bdome_field16"] > 0 ? "h16" : "h64"];
            var dSt = (float[])dS.Clone();
            // Vertices behind back_z are given -1 in a copy, so the shared field array is left
            // unchanged.
            for (int v = 0; v < V; v++) if (m.V[3 * v + 2] < P["back_z"]) dSt[v] = -1f; // nothing behind back_z
            var berries = Domes.Detect(m, f, dSt, P["bdome_thr"],
                P["bdome_rmin"], P["bdome_rmax"], P["bdome_resid"], VArea, P["bdome_capfrac"], P["bdome_grow"]);
            int bd = 0;
            foreach (var d in berries)
            { double giv = 0; foreach (int v in d.Verts) if (L0[v] == 3) giv += VArea[v]; if (giv / d.DomeArea < P["berry_green"]) continue;
              foreach (int v in d.Verts) BerryMask[v] = true; bd++; }
            if (P["berry_close"] > 0) BerryMask = Close(f, BerryMask, (int)P["berry_close"]);
            log($"berry regions {bN}, berry domes {bd}");
        }

        // seed domes: domes with enough close neighbours.
        var tissue16 = f.F["h16"];
        // This first pass uses the looser threshold sdome_thr, and its list doms0 is extended
        // below.
        var doms0 = Domes.Detect(m, f, tissue16,
            P["sdome_thr"], P["sdome_rmin"], P["sdome_rmax"], P["sdome_resid"], VArea,
            P["sdome_capfrac"], 0.10);
        // domes at a stricter threshold, added where no overlapping dome was found
        var wide = Domes.Detect(m, f, tissue16,
            P["sdome_thr2"], P["sdome_rmin"], P["sdome_rmax"], P["sdome_resid"], VArea,
            P["sdome_capfrac"], 0.10);
        // A wide dome counts as a duplicate if any listed centre lies within 0.6 of the smaller
        // radius. For radii 2 and 3 with centres 1.0 apart, 1.0 < 1.2, so it is dropped. Wide
        // domes added here are checked against later wide domes too.
        foreach (var d in wide)
            if (!doms0.Any(q => Math.Sqrt((q.Cx - d.Cx) * (q.Cx - d.Cx) + (q.Cy - d.Cy) * (q.Cy - d.Cy) + (q.Cz - d.Cz) * (q.Cz - d.Cz)) < 0.6 * Math.Min(q.R, d.R)))
                doms0.Add(d);
        SeedMask = new bool[V];
        int seedsN = 0; float distSeed = P["dome_dist"];
        var seeds = new List<Dome>();
        // Each dome counts the other domes whose centres lie within dome_dist, and it needs at
        // least dome_nbr of them. Domes that fail still count as neighbours for others, and the
        // check is quadratic in the number of domes.
        foreach (var d in doms0)
        {
            int nbr = 0;
            foreach (var e in doms0)
                if (!ReferenceEquals(e, d))
                {
                    double dx = d.Cx - e.Cx, dy = d.Cy - e.Cy, dz = d.Cz - e.Cz;
                    if (dx * dx + dy * dy + dz * dz < distSeed * distSeed) nbr++;
                }
            if (nbr < P["dome_nbr"]) continue;
            foreach (int v in d.Verts) SeedMask[v] = true;
            seeds.Add(d); seedsN++;
        }

        // fine elements for the seed-head and tooth tests
        var FIN = Segment.Watershed(m, f, f.SmoothScalar(f.F["h16"].Select(x => -x).ToArray(), 2), P["tooth_marker"],
            2f,
            VArea, out int finK, 0);
        var H64 = f.F["h64"];
        var finA = new double[finK]; var finBone = new double[finK]; var finH256 = new double[finK];
        var finH64 = new double[finK];
        var finC = new double[3 * finK];
        // finC gathers area-weighted position sums, which become centroids below. Unlike fineBone,
        // finBone is the area of Base-bone vertices, so finBone/finA is a share between 0 and 1.
        for (int v = 0; v < V; v++) { int r = FIN[v]; double a = VArea[v]; finA[r] += a; finC[3 * r] += a * m.V[3 * v]; finC[3 * r + 1] += a * m.V[3 * v + 1]; finC[3 * r + 2] += a * m.V[3 * v + 2];
            if (Base[v] == 4) finBone[r] += a; finH64[r] += a * H64[v]; finH256[r] += a * H256[v]; }
        for (int r = 0; r < finK; r++) if (finA[r] > 0) { finC[3 * r] /= finA[r]; finC[3 * r + 1] /= finA[r]; finC[3 * r + 2] /= finA[r]; }
        var headLabel = new int[seeds.Count];
        for (int i = 0; i < headLabel.Length; i++) headLabel[i] = i;
        // This is union-find with path compression. find is declared as null first so the lambda
        // can call itself.
        Func<int, int> find = null; find = x => headLabel[x] == x ? x : headLabel[x] = find(headLabel[x]);
        for (int i = 0; i < seeds.Count; i++) for (int j = i + 1; j < seeds.Count; j++)
        {
            double dx = seeds[i].Cx - seeds[j].Cx, dy = seeds[i].Cy - seeds[j].Cy, dz = seeds[i].Cz - seeds[j].Cz;
            // Any two seed domes closer than dome_dist join one group, so chains of close domes
            // merge into a single head even when their ends are far apart.
            if (dx * dx + dy * dy + dz * dz < distSeed * distSeed) headLabel[find(i)] = find(j);
        }
        var heads = seeds.Select((d, i) => (d, h: find(i))).GroupBy(x => x.h).ToList();

        // Diagnostic output only, which leaves the masks unchanged.
        if (P.TryGetValue("dump_regT", out float dt64) && dt64 > 0)
        {
            for (int r = 0; r < finK; r++)
            {
                double cx = finC[3 * r], cy = finC[3 * r + 1], cz = finC[3 * r + 2];
                bool pod = Math.Abs(cx) < 12 && cy > 45 && cy < 68, tooth = (cx < -34 && cx > -58 && cy > -86 && cy < -55);
                if ((pod || tooth) && finA[r] > 1) log($"  regT {r} {(pod ? "POD" : "TEETH")} a={finA[r]:F1} at ({cx:F1},{cy:F1},{cz:F1}) bone={finBone[r] / finA[r]:F2} h64={finH64[r] / finA[r]:F3} h256={finH256[r] / finA[r]:F3}");
            }
            foreach (var gg in heads) log($"  head at ({gg.Average(x => x.d.Cx):F1},{gg.Average(x => x.d.Cy):F1},{gg.Average(x => x.d.Cz):F1}) domes {gg.Count()}");
        }
        // small raised elements within a head's radius join the seed cap
        int headSeeds = 0;
        foreach (var g in heads)
        {
            // The head centre is the mean of its dome centres. hr is the largest distance from
            // that centre to a dome centre plus that dome's radius: domes at 3 and 5 with radii 2
            // and 1 give max(5, 6) = 6.
            double hx = g.Average(x => x.d.Cx), hy = g.Average(x => x.d.Cy), hz = g.Average(x => x.d.Cz), hr = g.Max(x => Math.Sqrt((x.d.Cx - hx) * (x.d.Cx - hx) + (x.d.Cy - hy) * (x.d.Cy - hy) + (x.d.Cz - hz) * (x.d.Cz - hz)) + x.d.R);
            for (int r = 0; r < finK; r++)
            {
                // An element joins the seed cap if its area is at most seed_elem_amax, its
                // centroid lies within hr × seed_head_scale, and its mean h64 is at least 0.02.
                // Each accepted element rescans all vertices.
                if (finA[r] <= 0 || finA[r] > P["seed_elem_amax"]) continue;
                double dx = finC[3 * r] - hx, dy = finC[3 * r + 1] - hy, dz = finC[3 * r + 2] - hz;
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > hr * P["seed_head_scale"]) continue;
                if (finH64[r] / finA[r] < 0.02) continue; // keep depressed elements out of the seed cap
                headSeeds++;
                for (int v = 0; v < V; v++) if (FIN[v] == r) SeedMask[v] = true;
            }
        }
        // Berries are subtracted after the closing, so the closing cannot leave seed over berry
        // tissue.
        SeedMask = Close(f, SeedMask, (int)P["dome_close"]);
        for (int v = 0; v < V; v++) if (BerryMask[v]) SeedMask[v] = false; // berry keeps its own tissue
        log($"seed domes {seedsN} of {doms0.Count}, heads {heads.Count}, extra elements {headSeeds}");

        // tooth-like elements: bony and raised, or inside the arch band
        var rtBone = new bool[finK]; var nTooth = 0;
        for (int r = 0; r < finK; r++)   // dogbone teeth: bone + tissue, small area
        {
            if (finA[r] < P["tooth_amin"] || finA[r] > P["tooth_amax"]) continue;
            // With the defaults, a blob needs a bone share of at least 0.6, a mean h64 of at least
            // 0.03 and a mean h256 of at least 0.15, plus an area between tooth_amin and
            // tooth_amax.
            bool blob = finBone[r] / finA[r] >= P["tooth_bone"] && finH64[r] / finA[r] >= P["tooth_h64"] && finH256[r] / finA[r] >= P["tooth_h256"];
            // The arch test uses a fixed centroid box (|x| < arch_x, -86 < y < -44, z > arch_zmin)
            // plus a looser bone share and a non-negative mean h64.
            bool arch = Math.Abs(finC[3 * r]) < P["arch_x"] && finC[3 * r + 1] > -86 && finC[3 * r + 1] < -44
                && finC[3 * r + 2] > P["arch_zmin"] && finBone[r] / finA[r] >= P["arch_bone"] && finH64[r] / finA[r] >= 0;
            if (P["arch_convex"] > 0 && Math.Abs(finC[3 * r]) < P["arch_x"] && finC[3 * r + 1] > -82 && finC[3 * r + 1] < -44
                && finC[3 * r + 2] > -10 && finH64[r] / finA[r] >= 0.045 && finH256[r] / finA[r] >= 0.12) arch = true;
            if (blob || arch) { rtBone[r] = true; nTooth++; }
        }
        log($"tooth-like elements {nTooth}");

        // smoothed heights for the bone highlight test
        float[] hl64 = f.SmoothScalar(H64, (int)P["hl_smooth64"]);
        float[] hl256 = f.SmoothScalar(H256, (int)P["hl_smooth256"]);
        // Small unmasked patches of at most socket_hole area are absorbed into each mask.
        FillHoles(f, SocketMask, VArea, P["socket_hole"]);
        FillHoles(f, EyeMask, VArea, P["socket_hole"]);

        Final = new byte[V]; Sem = new byte[V]; Grp = new sbyte[V];
        var VN = m.VN;
        for (int v = 0; v < V; v++)
        {
            // Later steps override earlier ones. Sockets are overridden by berries, and berries by
            // seeds. A tooth applies only when none of the three is set, and because of the
            // else-if a tooth vertex never gets the highlight test.
            byte lb = Base[v]; byte col = lb == 1 ? Charcoal : lb == 2 ? Cocoa : lb == 3 ? Green : Latte;
            byte sem = lb == 1 ? SemDark : lb == 2 ? SemLeaf : lb == 3 ? SemField : SemBone;
            // With black_to_choc on, dark base vertices become Choc rather than Charcoal, so the
            // outline test below can still reach them.
            if (col == Charcoal && P["black_to_choc"] > 0) col = Choc;
            if (SocketMask[v]) { col = Charcoal; sem = EyeMask[v] ? SemEye : SemCavity; }
            if (BerryMask[v]) { col = Berry; sem = SemBerry; }
            if (SeedMask[v]) { col = Seed; sem = SemSeed; }
            if (rtBone[FIN[v]] && !SocketMask[v] && !BerryMask[v] && !SeedMask[v]) { col = Highlight; sem = SemTooth; }
            else if (col == Latte)
            {   // bone highlight
                if (hl64[v] > P["hl_h64"] || hl256[v] > P["hl_h256"]) { col = Highlight; sem = SemBoneHL; }
            }
            // A vertex counts as back surface when its normal points mostly toward -z and it lies
            // below z = -45. This test comes last and overrides every earlier choice.
            bool flat = VN[3 * v + 2] < -.7f && m.V[3 * v + 2] < -45;
            if (!flat && col != Charcoal && V0[v] > P["out_e"]) { col = Choc; sem = SemOutline; } // outline pops off the dark
            if (flat) { col = Charcoal; sem = SemBack; } // back surface always charcoal
            Final[v] = col; Sem[v] = sem;
        }

        // petal groups: one head centre per seed group.
        Heads = heads.Select(g => (g.Average(x => x.d.Cx), g.Average(x => x.d.Cy), g.Average(x => x.d.Cz))).ToList();
        // bone regions: assign the whole region to the nearest head when it lies within
        // that head's petal radius
        var regA = new double[fineK];
        var regC = new double[3 * fineK];
        for (int v = 0; v < V; v++) { int r = RegE[v]; regA[r] += VArea[v]; regC[3 * r] += VArea[v] * m.V[3 * v]; regC[3 * r + 1] += VArea[v] * m.V[3 * v + 1]; regC[3 * r + 2] += VArea[v] * m.V[3 * v + 2]; }
        var regGroup = new int[fineK]; Array.Fill(regGroup, -1);
        for (int r = 0; r < fineK; r++)
        {
            // Only regions under giant_area whose vote winner was bone (label 4) can become
            // petals.
            if (regA[r] <= 0 || regA[r] >= P["giant_area"]) continue;
            if (fineLab[r] != 4) continue;   // only winning-bone regions
            double cx = regC[3 * r] / regA[r], cy = regC[3 * r + 1] / regA[r], cz = regC[3 * r + 2] / regA[r];
            // If there are no heads, gb stays -1 and the region gets no group.
            int gb = -1; double gd2 = 1e9;
            for (int gi = 0; gi < heads.Count; gi++)
            {
                double d = Math.Sqrt((cx - Heads[gi].x) * (cx - Heads[gi].x) + (cy - Heads[gi].y) * (cy - Heads[gi].y) + (cz - Heads[gi].z) * (cz - Heads[gi].z));
                if (d < gd2) { gd2 = d; gb = gi; }
            }
            if (P.TryGetValue("dump_petals", out float dpp) && dpp > 0 && gd2 < 60) log($"  bone region {r} a={regA[r]:F0} at ({cx:F1},{cy:F1},{cz:F1}) nearest head {gb} ({Heads[gb].x:F0},{Heads[gb].y:F0}) d={gd2:F1}");
            // within the petal radius of the nearest head
            if (gb >= 0 && gd2 <= PetalRadius(Heads[gb])) regGroup[r] = gb;
        }
        for (int v = 0; v < V; v++)
        {
            byte s = Sem[v];
            // Only bone and bone-highlight vertices in grouped regions become petal or petal rim,
            // and tooth vertices are left alone. The continue is safe because such a vertex cannot
            // also be a seed or a berry.
            if ((s == SemBone || s == SemBoneHL) && regGroup[RegE[v]] >= 0)
            { Sem[v] = s == SemBone ? SemPetal : SemPetalRim; Grp[v] = (sbyte)regGroup[RegE[v]]; continue; }
            if (s == SemSeed) Grp[v] = (sbyte)NearestHead(m.V[3 * v], m.V[3 * v + 1], m.V[3 * v + 2]);
            // Berries fall into three fixed groups: group 0 when |x| > 60, otherwise group 1 when
            // y > -70, otherwise group 2.
            if (s == SemBerry) Grp[v] = (sbyte)(Math.Abs(m.V[3 * v]) > 60 ? 0 : m.V[3 * v + 1] > -70 ? 1 : 2);
        }
        // Only Final is relabelled, while Sem and Grp keep their values. The middle pass touches
        // only Highlight islands smaller than clean_hl.
        int C = CleanIslands(f, Final, VArea, P["clean_area"]);
        C += CleanIslands(f, Final, VArea, P["clean_hl"], Highlight);
        C += CleanIslands(f, Final, VArea, P["clean_area"]);
        log($"islands removed {C}");
        return Final;
    }

    /// <summary>Fills unmasked components whose area does not exceed maxArea.</summary>
    static void FillHoles(SurfaceFields f, bool[] mask, float[] va, float maxArea)
    {
        // Each unmasked component is flooded completely even after its area passes maxArea, so no
        // vertex is visited twice. Only components whose total area stays at or below maxArea are
        // filled, so a 20 mm² patch is filled when maxArea is 25.
        int V = mask.Length; var seen = new bool[V]; var st = new Stack<int>(); var comp = new List<int>();
        for (int v0 = 0; v0 < V; v0++)
        {
            if (mask[v0] || seen[v0]) continue;
            comp.Clear(); double A = 0; seen[v0] = true; st.Push(v0); bool enclosed = true;
            while (st.Count > 0)
            {
                int u = st.Pop(); comp.Add(u); A += va[u];
                if (A > maxArea) enclosed = false;
                for (int a = f.AdjStart[u]; a < f.AdjStart[u + 1]; a++)
                {
                    int w = f.Adj[a]; if (mask[w] || seen[w]) continue; seen[w] = true; st.Push(w);
                }
            }
            if (enclosed) foreach (int v in comp) mask[v] = true;
        }
    }

    /// <summary>Grows the socket mask from large dark seed spots by a bounded geodesic flood.</summary>
    bool[] FloodSockets(SurfaceMesh m, SurfaceFields f, float[] pbw, float[] h1024, float[] va, Action<string> log)
    {
        int V = m.NV;
        var seed = new bool[V];
        // A seed vertex needs pb above socket_seed_pb and h1024 below socket_seed_h, which are 0.7
        // and -0.8 by default.
        for (int v = 0; v < V; v++) seed[v] = pbw[v] > P["socket_seed_pb"] && h1024[v] < P["socket_seed_h"];
        // seed components: dark spots with low h1024
        var label = new int[V]; Array.Fill(label, -1); var st = new Stack<int>(); var comp = new List<int>();
        var dist = new float[V]; Array.Fill(dist, float.MaxValue);
        var pqHeap = new PriorityQueue<int, float>();
        int S = 0;
        for (int v0 = 0; v0 < V; v0++)
        {
            // Each seed component is labelled by its first vertex. Components that are too small
            // are still labelled, so they are not flooded again.
            if (!seed[v0] || label[v0] >= 0) continue;
            comp.Clear(); label[v0] = v0; st.Push(v0); double A = 0;
            while (st.Count > 0)
            {
                int u = st.Pop(); comp.Add(u); A += va[u];
                for (int a = f.AdjStart[u]; a < f.AdjStart[u + 1]; a++)
                {
                    int w = f.Adj[a]; if (!seed[w] || label[w] >= 0) continue; label[w] = v0; st.Push(w);
                }
            }
            if (A < P["socket_seed_area"]) continue; // smallest dark spots belong to silver texture
            double cx = 0, cy = 0, cz = 0;
            foreach (int u in comp) { cx += m.V[3 * u]; cy += m.V[3 * u + 1]; cz += m.V[3 * u + 2]; }
            cx /= comp.Count; cy /= comp.Count; cz /= comp.Count;
            if (P.TryGetValue("socket_log", out float slog) && slog > 0)
                log($"  seed area {A:F0} at ({cx:F0},{cy:F0},{cz:F0})");
            if (A < P["socket_seed_minbig"]) continue; // only large dark spots seed the flood
            foreach (int u in comp)
            { dist[u] = 0f; pqHeap.Enqueue(u, 0f); }
            S++;
        }
        // priority flood by geodesic distance over vertices below socket_flood_h,
        // limited to socket_dmax from the seeds.
        float fh = P["socket_flood_h"], dmax = P["socket_dmax"];
        var mask = new bool[V];
        while (pqHeap.TryDequeue(out int u, out float du))
        {
            // This skips outdated queue entries, because a vertex may be queued again with a
            // shorter distance.
            if (du > dist[u]) continue;
            mask[u] = true;
            for (int a = f.AdjStart[u]; a < f.AdjStart[u + 1]; a++)
            {
                int w = f.Adj[a];
                // The flood only moves into vertices whose h1024 is below socket_flood_h. Distance
                // is the sum of Euclidean edge lengths, capped at socket_dmax.
                if (h1024[w] >= fh) continue;
                float dx = m.V[3 * u] - m.V[3 * w], dy = m.V[3 * u + 1] - m.V[3 * w + 1], dz = m.V[3 * u + 2] - m.V[3 * w + 2];
                float dw = du + (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (dw > dmax || dw >= dist[w]) continue;
                dist[w] = dw; pqHeap.Enqueue(w, dw);
            }
        }
        log($"socket seeds {S}, socket area {Enumerable.Range(0, V).Where(v => mask[v]).Sum(v => (double)va[v]):F0} mm2");
        return mask;
    }

    /// <summary>Closing: k dilations followed by k erosions (merges adjacent caps).</summary>
    static bool[] Close(SurfaceFields f, bool[] mask, int k)
    {
        // When k is 0, the caller's own array is returned rather than a copy.
        var m = mask; for (int i = 0; i < k; i++) m = Morph(f, m, true); for (int i = 0; i < k; i++) m = Morph(f, m, false); return m;
    }

    static bool[] Morph(SurfaceFields f, bool[] m, bool dilate)
    {
        // Reads come from m and writes go to the clone r, so parallel iterations never see each
        // other's changes. Dilation sets a vertex if any neighbour is set, and erosion clears a
        // vertex if any neighbour is clear.
        int V = m.Length; var r = (bool[])m.Clone();
        Parallel.For(0, V, v =>
        {
            if (m[v] == dilate) return;
            for (int a = f.AdjStart[v]; a < f.AdjStart[v + 1]; a++) if (m[f.Adj[a]] == dilate) { r[v] = dilate; return; }
        });
        return r;
    }

    /// <summary>remove connected components under minArea and reassign them to the
    /// label with the largest mutual boundary. Iterate to a fixpoint (≤3 passes).</summary>
    public static int CleanIslands(SurfaceFields f, byte[] L, float[] va, float minArea, int onlyLabel = -1)
    {
        int V = L.Length, removed = 0;
        for (int pass = 0; pass < 3; pass++)
        {
            // Components are connected runs of equal label. Labels changed earlier in a pass do
            // not merge into other components until the next pass recomputes them.
            var comp = new int[V]; Array.Fill(comp, -1);
            var vs = new List<int>(); var st = new Stack<int>();
            int ncomp = 0, changed = 0;
            for (int v0 = 0; v0 < V; v0++)
            {
                if (comp[v0] >= 0) continue;
                vs.Clear(); double A = 0; comp[v0] = ncomp; st.Push(v0);
                while (st.Count > 0)
                {
                    int u = st.Pop(); vs.Add(u); A += va[u];
                    for (int a = f.AdjStart[u]; a < f.AdjStart[u + 1]; a++)
                    {
                        int w = f.Adj[a];
                        if (comp[w] >= 0 || L[w] != L[v0]) continue;
                        comp[w] = ncomp; st.Push(w);
                    }
                }
                ncomp++;
                if (A >= minArea) continue;
                // With onlyLabel set, small components of other labels are left as they are.
                if (onlyLabel >= 0 && L[v0] != onlyLabel) continue;
                // Border area is counted once per adjacency, so a neighbour touching several
                // component vertices counts several times. Labels must stay below 16 to fit nb.
                var nb = new double[16];
                foreach (int u in vs) for (int a = f.AdjStart[u]; a < f.AdjStart[u + 1]; a++)
                    { int w = f.Adj[a]; if (L[w] != L[v0]) nb[L[w]] += va[w]; }
                int best = -1; double bestA = 0;
                for (int k = 0; k < 16; k++) if (nb[k] > bestA) { bestA = nb[k]; best = k; }
                // best stays -1 when the component has no foreign neighbour, for example when one
                // label covers the whole mesh, and it is then left unchanged.
                if (best < 0) continue;
                byte nl = (byte)best; foreach (int u in vs) L[u] = nl; changed++;
            }
            removed += changed;
            if (changed == 0) break;
        }
        return removed;
    }

    public override byte[] Compose(SurfaceMesh m, SurfaceFields f, Scheme sc, Action<string> log)
    {
        // RunCore must run before Map, because it fills the recipe state that Map reads.
        byte[] col = RunCore(m, f, log);
        // This V0 always uses 2 smoothing steps, so it matches RunCore's only when out_smooth is
        // 2. The outline threshold is out_e × 0.6, which is 0.036 by default.
        float[] V0 = f.SmoothScalar(f.F["h16"], 2).Select(x => Math.Max(0f, -x)).ToArray();
        if (string.Equals(sc.Name, "earthy8", StringComparison.OrdinalIgnoreCase))
        {
            // earthy8 uses the recipe's own colours, with chocolate outlines.
            int C = Encode.ThickenOutlines(f, col, V0, (float)P["out_e"] * .6f, Choc, new byte[] { Charcoal });
            int CL0 = CleanIslands(f, col, VArea, P["clean_area"]);
            log($"outline thickened by {C} vertices, {CL0} islands cleaned"); return col;
        }
        // Map returns a new colour array that replaces RunCore's, and the outline role is then
        // looked up in the scheme.
        col = BloomRotPalette.Map(m, f, this, sc, log);
        byte o = (byte)sc.ForRole("outline");
        int OL = Encode.ThickenOutlines(f, col, V0, (float)P["out_e"] * .6f, o, new byte[0]);
        int CL = CleanIslands(f, col, VArea, P["clean_area"]);
        log($"outline thickened by {OL} vertices, {CL} islands cleaned"); return col;
    }
}
