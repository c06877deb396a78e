/*
 * Compose turns a surface mesh and its precomputed per-vertex fields into one colour slot per
 * vertex. It flags the back plane, finds an area-weighted body centre, sweeps a radius to cut the
 * outer surface into arm components, and pairs mirror-image components into arm groups. Arm, skull
 * and mantle seeds are then grown over the mesh with Dijkstra, and the resulting labels are mapped
 * to scheme slots. Ornament, eye cavities, creases, outline thickening and island cleanup then
 * overwrite those slots in that order, so each later pass wins. VArea, Region and NArms stay on
 * the instance after Compose, and P holds the tunables that SetLegacy can override.
 */
using System.Globalization;
using Cytaren.Core;

namespace Cytaren.Ops;

/// <summary>
/// The skulltopus paint recipe. Passes:
///   1. cutaway shell: low, downward-facing vertices are the back plane, never a colour
///   2. arm cut: a radius sweep around the body centre splits the outer surface into arm
///      components, small pieces dropped
///   3. bilaterally paired components: mirror partners within tolerance are one arm
///   4. multi-source Dijkstra growth from {skull, mantle, arm_k}, penalised uphill, never
///      into the back plane
///   5. ornament, eye cavities and creases painted over the regions
///   6. outlines thickened, small islands cleaned to the neighbouring colour
/// </summary>
public sealed class SkulltopusRecipe : PaintRecipe {
	/// <summary>
	/// Tunables keyed by name. Counts such as n_arms and orn_grow are stored as floats and
	/// truncated with (int) where used; arm_cut 0 lets the sweep choose the radius.
	/// </summary>
	public Dictionary<string, float> P = new() {
		["back_z"] = 1.2f,      ["back_n"] = -0.55f,
		["arm_cut"] = 0f,       ["cut_lo"] = 60, ["cut_hi"] = 120,
		["n_arms"] = 6,         ["arm_zmax"] = 42,   ["min_arm"] = 900,
		["skull_r"] = 44,       ["skull_z"] = 26,    ["core_w"] = .20f, ["core_dy"] = .19f, ["mantle_dy"] = .245f,
		["mirror_tol"] = 26,
		["grow_pen"] = 9,       ["orn_thr"] = .50f,  ["orn_grow"] = 0,
		["groove_h"] = -.085f,  ["groove_ao"] = .50f,
		["cav_ao"] = .30f,      ["eye_conv"] = .25f, ["eyes"] = 1,
		["mantle"] = 0, ["thicken"] = 1f, ["clean_area"] = 1f
	};

	/// <summary>
	/// Per-vertex area, taken from the "varea" field or filled by Segment.VertexLabels; it weights
	/// the centroids, mask areas and island areas.
	/// </summary>
	public float[] VArea;
	/// <summary>Per vertex: 0..NArms-1, NArms = skull, NArms+1 = mantle, -1 back plane.</summary>
	public int[] Region;
	/// <summary>
	/// Number of arm groups after pairing; the skull and mantle labels are numbered right after it.
	/// </summary>
	public int NArms;

	/// <summary>
	/// Tokens with no '=', with '=' first, or starting "col:" are skipped, and unknown keys are
	/// ignored; values parse with the invariant culture, so a malformed number throws
	/// FormatException.
	/// </summary>
	void SetLegacy(IEnumerable<string> args) {
		foreach (var tok in args) {
			int eq = tok.IndexOf('=');
			if (eq <= 0 || tok.StartsWith("col:")) continue;
			string k = tok[..eq];
			if (P.ContainsKey(k)) P[k] = float.Parse(tok[(eq + 1)..], CultureInfo.InvariantCulture);
		}
	}

	public override string Name => "skulltopus";
	public override IDictionary<string, float> Params => P;
	public override float[]? VertexAreas => VArea;

	public override byte[] Compose(SurfaceMesh m, SurfaceFields f, Scheme sc, Action<string> log) {
		int nv = m.NV;
		var h15 = f.F["h15"]; var h30 = f.F["h30"]; var h60 = f.F["h60"]; var h120 = f.F["h120"];
		var ao_s = f.F["ao_s"]; var ao_l = f.F["ao_l"]; var crev = f.F["orig_crev"];
		VArea = f.F.TryGetValue("varea", out var va) ? va : null!;
		if (VArea is null) Segment.VertexLabels(m, f, ref VArea);

		double MaskArea(bool[] mask) {
			double a = 0;
			for (int i = 0; i < nv; i++) if (mask[i]) a += VArea[i];
			return a;
		}

		// ---- 1. cutaway shell ----
		var back = new bool[nv];
		int nBack = 0;
		for (int v = 0; v < nv; v++)
			if (m.V[3 * v + 2] < P["back_z"] && m.VN[3 * v + 2] < P["back_n"]) { back[v] = true; nBack++; }
		log($"back plane: {nBack} verts, {MaskArea(back):F0} mm2");

		// ---- body centre, footprint extent ----
		double cx = 0, cy = 0, vsum = 0;
		// Area-weighted XY centroid; rho below is each vertex's horizontal distance from it.
		for (int v = 0; v < nv; v++) { cx += VArea[v] * m.V[3 * v]; cy += VArea[v] * m.V[3 * v + 1]; vsum += VArea[v]; }
		cx /= vsum; cy /= vsum;
		var rho = new float[nv];
		for (int v = 0; v < nv; v++) {
			double dx = m.V[3 * v] - cx, dy = m.V[3 * v + 1] - cy;
			rho[v] = (float)Math.Sqrt(dx * dx + dy * dy);
		}
		m.BBox(out var lo, out var hi);
		double spanX = hi[0] - lo[0], spanY = hi[1] - lo[1];
		var core = new bool[nv];
		for (int v = 0; v < nv; v++)
			core[v] = Math.Abs(m.V[3 * v] - cx) < P["core_w"] * spanX && m.V[3 * v + 1] > cy + P["core_dy"] * spanY;
		log($"body center ({cx:F1}, {cy:F1}) mm, max radius {rho.Max():F1} mm; head column |dx|<{P["core_w"] * spanX:F0} mm, y>{cy + P["core_dy"] * spanY:F0} mm");

		// ---- 2. arm cut: sweep the cut radius for the most arm pieces ----
		var cutLog = new List<string>();
		int chosen = -1;
		float arm_cut = P["arm_cut"];
		// The sweep tries 60, 62.5 … 120 and keeps the first cut with the most pieces. A tie
		// replaces it only when the count equals n_arms. It stops at the first cut giving n_arms
		// if no earlier cut gave more, e.g. counts 4,6 with n_arms 6 stop at the second step,
		// while 7,6 keep 7 and continue.
		for (float cut = P["cut_lo"]; cut <= P["cut_hi"]; cut += 2.5f) {
			int n = CountArms(m, f, back, core, rho, cut, out var comp, out var area);
			cutLog.Add($"{cut:F0}:{n}");
			if (n > chosen || (n == chosen && n == (int)P["n_arms"])) { chosen = n; arm_cut = cut; }
			if (n == (int)P["n_arms"] && chosen == (int)P["n_arms"]) break;
		}
		log("arm cut sweep " + string.Join(" ", cutLog));
		// An explicit arm_cut overrides the sweep, though the sweep still runs and is logged.
		if (P["arm_cut"] > 0) arm_cut = P["arm_cut"];
		var armMask = new bool[nv];
		// Same mask CountArms builds, rebuilt for the chosen radius.
		for (int v = 0; v < nv; v++)
			armMask[v] = !back[v] && !core[v] && rho[v] > arm_cut && m.V[3 * v + 2] < P["arm_zmax"];
		log($"arm cut radius {arm_cut:F1} mm");

		var comp2 = Components(f, armMask, out int ncomp);
		var area2 = new double[ncomp];
		for (int v = 0; v < nv; v++) if (comp2[v] >= 0) area2[comp2[v]] += VArea[v];
		// Components under min_arm keep their comp2 id but get no group, so they receive no seed
		// and are coloured by growth.
		var comps = Enumerable.Range(0, ncomp).Where(c => area2[c] >= P["min_arm"]).OrderByDescending(c => area2[c]).ToList();
		log($"outer surface: {ncomp} components, {comps.Count} above {P["min_arm"]} mm2 " +
			$"({string.Join(", ", comps.Take(12).Select(c => area2[c].ToString("F0")))})");
		var ccx = new double[ncomp]; var ccy = new double[ncomp];
		for (int v = 0; v < nv; v++) if (comp2[v] >= 0) { ccx[comp2[v]] += VArea[v] * m.V[3 * v]; ccy[comp2[v]] += VArea[v] * m.V[3 * v + 1]; }
		// Only kept components are turned into centroids; the others keep raw weighted sums and
		// are never read.
		foreach (int c in comps) { ccx[c] /= area2[c]; ccy[c] /= area2[c]; }

		// ---- 3. pair bilaterally-symmetric components into one arm ----
		var group = new Dictionary<int, int>();
		var groups = new List<(double cy, List<int> members)>();
		// Components are visited from highest centroid y down, so group 0 is the highest. Each
		// takes the nearest unassigned component to its mirror across x = cx, measured as L1
		// distance. E.g. cx 0, c at (30,50), candidate at (-28,45): |-28+30|+|45-50| = 7 < 26, so
		// they pair. A group therefore has one or two members.
		foreach (int c in comps.OrderByDescending(o => ccy[o])) {
			if (group.ContainsKey(c)) continue;
			var members = new List<int> { c };
			int? mate = comps.Where(o => o != c && !group.ContainsKey(o))
				.Select(o => (o, d: Math.Abs(ccx[o] - (2 * cx - ccx[c])) + Math.Abs(ccy[o] - ccy[c])))
				.Where(t => t.d < P["mirror_tol"]).OrderBy(t => t.d).Select(t => (int?)t.o).FirstOrDefault();
			if (mate.HasValue) members.Add(mate.Value);
			int gi = groups.Count;
			foreach (int o in members) group[o] = gi;
			groups.Add((ccy[c], members));
		}
		NArms = groups.Count;
		log("arm groups: " + string.Join("  ", groups.Select((o, i) =>
			$"#{i}[{string.Join("+", o.members.Select(c => $"{Math.Atan2(ccy[c] - cy, ccx[c] - cx) * 180 / Math.PI:F0}°"))}]")));

		// ---- 4. region growing ----
		int skull = NArms, mantle = NArms + 1;
		var seed = new int[nv];
		Array.Fill(seed, -1);
		for (int v = 0; v < nv; v++) {
			int c = comp2[v];
			// Arm seeds are whole kept components, labelled by group index.
			if (c >= 0 && group.TryGetValue(c, out int g)) seed[v] = g;
		}
		// core verts, except the ones that arrived with their own arm component
		int nSk = 0, nMa = 0;
		for (int v = 0; v < nv; v++) {
			if (back[v] || seed[v] >= 0) continue;
			float z = m.V[3 * v + 2], y = m.V[3 * v + 1];
			// Mantle is tested before skull, so a vertex matching both becomes mantle. Core
			// vertices failing both tests stay unseeded and take whatever label growth brings.
			if (core[v] && y > cy + P["mantle_dy"] * spanY) { seed[v] = mantle; nMa++; continue; }
			if (rho[v] < P["skull_r"] && z > P["skull_z"]) { seed[v] = skull; nSk++; }
		}
		log($"seeds: {NArms} arm groups, skull {nSk} verts, mantle {nMa} verts");
		// h120 serves as the depth field, so crossing concave areas costs more.
		var region = Grow(m, f, seed, back, h120, P["grow_pen"]);
		Region = region;

		// colour layer
		byte GRP = (byte)sc.ForRole("crease");
		byte BONE = (byte)sc.ForRole("bone");
		byte MANT = sc.HasRole("mantle") ? (byte)sc.ForRole("mantle") : BONE;
		var gslot = (sc.Groups.Count > 0 ? sc.Groups : new List<string> { sc.Default })
			.Select(k => (byte)sc.Slot(k)).ToArray();
		var L = new byte[nv];
		for (int v = 0; v < nv; v++) {
			if (back[v]) { L[v] = GRP; continue; }
			int r = region[v];
			// Unreached vertices (-1) and skull get bone, mantle falls back to bone without a
			// mantle role, and arms cycle the group slots. E.g. 3 slots, arm 4 takes slot index 1.
			L[v] = r < 0 || r == skull ? BONE : r == mantle ? MANT : gslot[r % gslot.Length];
		}

		// ---- 5. ornament ----
		var ornMask = new bool[nv];
		for (int v = 0; v < nv; v++) ornMask[v] = crev[v] > P["orn_thr"];
		for (int i = 0; i < (int)P["orn_grow"]; i++) ornMask = Dilate(f, ornMask);
		int nOrn = 0;
		for (int v = 0; v < nv; v++) {
			// Ornament applies only to arm regions, since region >= skull excludes skull and
			// mantle.
			if (!ornMask[v] || back[v] || region[v] < 0 || region[v] >= skull) continue;
			L[v] = OrnSlot(sc, region[v], gslot); nOrn++;
		}
		log($"ornament: {nOrn} verts, {MaskArea(ornMask):F0} mm2 (role ornament)");

		// ---- 6. cavities ----
		if (P["eyes"] > 0) {
			int nSock = 0, nEye = 0; byte SOC = (byte)sc.ForRole("eye");
			for (int v = 0; v < nv; v++) {
				// Only occluded skull vertices (ao_l at most cav_ao) count as cavities; convex
				// ones (h60 above eye_conv) become eyeballs, the rest sockets in the crease
				// colour.
				if (back[v] || region[v] != skull) continue;
				if (ao_l[v] > P["cav_ao"]) continue;
				if (h60[v] > P["eye_conv"]) { L[v] = SOC; nEye++; } else { L[v] = GRP; nSock++; }
			}
			log($"cavities: {nSock} socket/mouth verts, {nEye} eyeball verts");
		}

		// ---- 7. creases ----
		var crease = new bool[nv];
		int nCr = 0;
		for (int v = 0; v < nv; v++) {
			if (back[v]) continue;
			// Creases overwrite every non-back label, including ornament and eyes.
			if (h15[v] < P["groove_h"] || ao_s[v] < P["groove_ao"]) { crease[v] = true; L[v] = GRP; nCr++; }
		}
		log($"creases: {nCr} verts, {MaskArea(crease):F0} mm2");

		if (P["thicken"] > 0) {
			var nd = f.SmoothScalar(h15, 2);
			var deep = nd.Select(x => Math.Max(0f, -x)).ToArray();
			// With the defaults the depth threshold is 0.085 × 0.55 ≈ 0.047 on the smoothed,
			// sign-flipped h15.
			int nt = Encode.ThickenOutlines(f, L, deep, -P["groove_h"] * .55f, GRP, new byte[0]);
			log($"outlines thickened by {nt} verts");
		}

		// Cleanup runs last so it also absorbs specks left by the crease and thicken passes.
		int cleaned = CleanIslands(f, L, VArea, P["clean_area"]);
		log($"islands cleaned: {cleaned}");
		return L;
	}

	/// <summary>Without an ornament role an arm keeps its own cycle colour; "+k" shifts the
	/// cycle by k, any other value names a slot.</summary>
	static byte OrnSlot(Scheme sc, int arm, byte[] cycle) {
		// E.g. role "+1", arm 2 and a 3-slot cycle give cycle[0]; a non-numeric suffix makes
		// int.Parse throw.
		if (!sc.Roles.TryGetValue("ornament", out var o) || string.IsNullOrEmpty(o)) return cycle[arm % cycle.Length];
		if (o.StartsWith('+')) return cycle[(arm + int.Parse(o[1..])) % cycle.Length];
		return (byte)sc.Slot(o);
	}

	/// <summary>
	/// Returns how many components of the arm mask at this cut reach min_arm; the component ids and
	/// areas go out for the caller.
	/// </summary>
	int CountArms(SurfaceMesh m, SurfaceFields f, bool[] back, bool[] core, float[] rho, float cut,
		out int[] comp, out double[] area) {
		int nv = m.NV;
		var mask = new bool[nv];
		for (int v = 0; v < nv; v++) mask[v] = !back[v] && !core[v] && rho[v] > cut && m.V[3 * v + 2] < P["arm_zmax"];
		comp = Components(f, mask, out int n);
		area = new double[n];
		for (int v = 0; v < nv; v++) if (comp[v] >= 0) area[comp[v]] += VArea[v];
		return area.Count(x => x >= P["min_arm"]);
	}

	/// <summary>Connected components over a vertex mask, -1 where the mask is off.</summary>
	static int[] Components(SurfaceFields f, bool[] mask, out int n) {
		// Iterative flood fill over the CSR adjacency (neighbours of v are
		// Adj[AdjStart[v]..AdjStart[v+1]]). Marking on push keeps each vertex on the stack once,
		// and ids are numbered in order of each component's lowest vertex.
		int nv = mask.Length;
		var comp = new int[nv]; Array.Fill(comp, -1);
		var stack = new Stack<int>();
		n = 0;
		for (int s = 0; s < nv; s++) {
			if (comp[s] >= 0 || !mask[s]) continue;
			comp[s] = n; stack.Push(s);
			while (stack.Count > 0) {
				int v = stack.Pop();
				for (int q = f.AdjStart[v]; q < f.AdjStart[v + 1]; q++) {
					int o = f.Adj[q];
					if (comp[o] < 0 && mask[o]) { comp[o] = n; stack.Push(o); }
				}
			}
			n++;
		}
		return comp;
	}

	/// <summary>Multi-source Dijkstra along mesh edges. Edge cost is edge length times
	/// (1 + pen x uphill); back-plane vertices are never entered.</summary>
	static int[] Grow(SurfaceMesh m, SurfaceFields f, int[] seed, bool[] back, float[] deep, float pen) {
		int nv = m.NV;
		var label = new int[nv]; Array.Fill(label, -1);
		var best = new float[nv]; Array.Fill(best, float.MaxValue);
		var pq = new PriorityQueue<int, float>();
		// Seeds on the back plane are dropped rather than labelled.
		for (int v = 0; v < nv; v++) if (seed[v] >= 0 && !back[v]) { label[v] = seed[v]; best[v] = 0; pq.Enqueue(v, 0); }
		while (pq.TryDequeue(out int v, out float d)) {
			// Entries whose distance has since improved are stale and skipped, standing in for
			// decrease-key.
			if (d > best[v]) continue;
			for (int q = f.AdjStart[v]; q < f.AdjStart[v + 1]; q++) {
				int o = f.Adj[q];
				if (back[o]) continue;
				double dx = m.V[3 * o] - m.V[3 * v], dy = m.V[3 * o + 1] - m.V[3 * v + 1], dz = m.V[3 * o + 2] - m.V[3 * v + 2];
				double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
				// Only negative depth costs extra. E.g. deep -0.3 at both ends gives uphill 0.1,
				// and pen 9 multiplies the edge length by 1.9.
				double uphill = Math.Max(0, -.5 * (deep[v] + deep[o])) / 3.0;
				float nd = (float)(d + len * (1 + pen * uphill));
				// Strict less-than means on equal cost the first label to arrive keeps the vertex;
				// vertices never reached stay -1.
				if (nd < best[o]) { best[o] = nd; label[o] = label[v]; pq.Enqueue(o, nd); }
			}
		}
		return label;
	}

	static bool[] Dilate(SurfaceFields f, bool[] mask) {
		int nv = mask.Length;
		// Reading from the untouched input mask grows exactly one ring per call.
		var o = (bool[])mask.Clone();
		for (int v = 0; v < nv; v++) {
			if (mask[v]) continue;
			for (int q = f.AdjStart[v]; q < f.AdjStart[v + 1]; q++)
				if (mask[f.Adj[q]]) { o[v] = true; break; }
		}
		return o;
	}

	/// <summary>Recolour every same-coloured mesh-adjacent component whose area is below the
	/// floor with the neighbouring colour that borders it with the most area.</summary>
	public static int CleanIslands(SurfaceFields f, byte[] L, float[] va, float minArea) {
		int nv = L.Length;
		int n = 0;
		var seen = new bool[nv];
		var stack = new Stack<int>();
		var members = new List<int>();
		// Each pass floods one same-colour component; recoloured vertices stay marked seen, so the
		// scan is a single pass.
		for (int s0 = 0; s0 < nv; s0++) {
			if (seen[s0]) continue;
			byte c = L[s0];
			members.Clear(); stack.Push(s0); seen[s0] = true;
			double area = 0;
			while (stack.Count > 0) {
				int v = stack.Pop(); members.Add(v); area += va[v];
				for (int q = f.AdjStart[v]; q < f.AdjStart[v + 1]; q++) {
					int o = f.Adj[q];
					if (!seen[o] && L[o] == c) { seen[o] = true; stack.Push(o); }
				}
			}
			if (area >= minArea || members.Count == 0) continue;
			var votes = new Dictionary<byte, double>();
			foreach (int v in members)
				for (int q = f.AdjStart[v]; q < f.AdjStart[v + 1]; q++) {
					byte cn = L[f.Adj[q]];
					// Votes add the neighbour's area once per adjacency entry, so a neighbour
					// touching several members counts several times.
					if (cn != c) votes[cn] = (votes.TryGetValue(cn, out var x) ? x : 0) + va[f.Adj[q]];
				}
			// An island with no differently coloured neighbour keeps its colour.
			if (votes.Count == 0) continue;
			byte to = votes.OrderByDescending(kv => kv.Value).First().Key;
			foreach (int v in members) L[v] = to;
			n++;
		}
		return n;
	}
}
