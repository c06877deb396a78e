using System.Linq;
using System.Threading.Tasks;

namespace Cytaren.Core;

public static class Encode
{
	/// <summary>Represent the labels as soft per-triangle class memberships. Starts from hard
	/// one-hots; each iteration keeps half of a triangle's own membership and takes the other half
	/// from the mean of its neighbours. Afterwards the original label is made to win again on its
	/// own triangle, even where it became a minority.</summary>
	public static float[] SoftFields(SurfaceFields f, byte[] L, int K, int iters)
	{
		int n = L.Length;
		var S = new float[(long)n * K];
		// Labels are 1-based and must lie in 1..K. Each triangle starts as a one-hot, so label 2
		// with K = 3 gives 0,1,0.
		for (int i = 0; i < n; i++) S[(long)i*K + L[i] - 1] = 1f;
		var T = new float[(long)n * K];
		for (int it = 0; it < iters; it++)
		{
			// Each pass reads only S and writes only T, so triangles can run in parallel without
			// locks. The swap below then makes T the input of the next pass.
			Parallel.For(0, n, v =>
			{
				int s = f.AdjStart[v], e = f.AdjStart[v + 1], deg = e - s;
				for (int k = 0; k < K; k++)
				{
					float sum = 0f;
					for (int a = s; a < e; a++) sum += S[(long)f.Adj[a]*K + k];
					// Example: own membership 1, and two neighbours holding 0 and 1, gives 0.5·1 +
					// 0.5·0.5 = 0.75. A triangle with no neighbours keeps its value.
					T[(long)v*K + k] = deg > 0 ? 0.5f * S[(long)v*K + k] + 0.5f * sum / deg : S[(long)v*K + k];
				}
			});
			(S, T) = (T, S);
		}
		// The original label must still win on its own triangle, by a small margin if need be.
		Parallel.For(0, n, v =>
		{
			int li = L[v] - 1;
			float others = 0f;
			for (int k = 0; k < K; k++)
				if (k != li) others = System.Math.Max(others, S[(long)v*K + k]);
			// A tie counts as a loss, so the original class is lifted 0.001 above the strongest
			// other class.
			if (S[(long)v*K + li] <= others) S[(long)v*K + li] = others + 0.001f;
		});
		return S;
	}

	/// <summary>Encode every triangle as a nested predicate tree over the soft memberships of its
	/// three corners. Triangles whose corners share one label get a single-leaf tree; the others
	/// are subdivided until the sub-triangles agree or <paramref name="maxDepth"/> is reached.
	/// <paramref name="mixed"/> counts the triangles that needed a subdivided tree.</summary>
	public static string[] Triangles(SurfaceMesh m, byte[] L, float[] S, int K, int maxDepth,
		out int mixed)
	{
		int nt = m.NT;
		var res = new string[nt];
		int mix = 0;
		// A uniform triangle's tree does not depend on the triangle, so it is serialised once per label.
		var uniform = new string[K + 1];
		for (int k = 1; k <= K; k++)
			uniform[k] = PTree.Serialize(new PNode { State = k });

		// Each worker keeps its own count of mixed triangles. The counts are added into mix once
		// per worker, so the hot loop needs no interlocked call per triangle.
		Parallel.For(0, nt, () => 0, (t, _, cnt) =>
		{
			int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
			// Uniform triangles share one string and are not counted as mixed.
			if (L[a] == L[b] && L[a] == L[c]) { res[t] = uniform[L[a]]; return cnt; }
			// Interpolate the corner memberships across the triangle and take the strongest class.
			System.Func<double, double, int> field = (u, v) =>
			{
				double w0 = 1 - u - v;
				int best = 1; double bv = double.MinValue;
				for (int k = 0; k < K; k++)
				{
					double val = w0 * S[(long)a*K + k] + u * S[(long)b*K + k] + v * S[(long)c*K + k];
					// With strict >, ties go to the lower class number.
					if (val > bv) { bv = val; best = k + 1; }
				}
				return best;
			};
			var root = new PNode { Ax = 0, Ay = 0, Bx = 1, By = 0, Cx = 0, Cy = 1 };
			Build(root, field, 0, maxDepth);
			res[t] = PTree.Serialize(root);
			return cnt + 1;
		},
		local => System.Threading.Interlocked.Add(ref mix, local));
		mixed = mix;
		return res;
	}

	static readonly double[][] Samples = {
		new[] {1d,0,0}, new[] {0,1d,0}, new[] {0,0,1d},
		new[] {1/3d,1/3d,1/3d}, new[] {.5,.5,0d}, new[] {0d,.5,.5}, new[] {.5,0d,.5} };

	static void Build(PNode n, System.Func<double, double, int> field, int depth, int maxDepth)
	{
		int first = -1; bool same = true;
		foreach (var s in Samples)
		{
			double u = s[0] * n.Ax + s[1] * n.Bx + s[2] * n.Cx;
			double v = s[0] * n.Ay + s[1] * n.By + s[2] * n.Cy;
			int st = field(u, v);
			if (first < 0) first = st;
			else if (st != first) { same = false; break; }
		}
		if (same || depth >= maxDepth)
		{
			// At the depth limit, a node that still disagrees takes the state at its centroid.
			n.State = same ? first : field(n.Cu, n.Cv);
			return;
		}
		n.Split = 3; n.Special = 0;
		n.Kids = PTree.Split4(n);
		foreach (var k in n.Kids) Build(k, field, depth + 1, maxDepth);
		// Children that all landed on the same answer collapse back into one leaf.
		if (n.Kids.All(k => k.IsLeaf && k.State == n.Kids[0].State))
		{ n.State = n.Kids[0].State; n.Kids = null; n.Split = 0; }
	}

	/// <summary>Grow the outline label by one ring: every triangle that is not yet outline, whose
	/// crease value is not below <paramref name="thr"/> and whose label is not in
	/// <paramref name="protect"/> becomes outline when one of its neighbours already is.
	/// Returns the number of triangles relabelled.</summary>
	public static int ThickenOutlines(SurfaceFields f, byte[] L, float[] crease,
		float thr, byte outline, byte[] protect)
	{
		int nf = L.Length;
		var acquired = new System.Collections.Generic.List<int>();
		// All triangles are picked before any is relabelled. Without that, a triangle turned to
		// outline earlier in the loop could pull in later ones, and one call would grow more than
		// one ring.
		for (int i = 0; i < nf; i++)
		{
			if (L[i] == outline || crease[i] < thr || protect.Contains(L[i])) continue;
			for (long a = f.AdjStart[i]; a < f.AdjStart[i + 1]; a++)
				if (L[f.Adj[a]] == outline) { acquired.Add(i); break; }
		}
		foreach (var v in acquired) L[v] = outline;
		return acquired.Count;
	}
}
