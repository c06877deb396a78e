using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cytaren.Core;

/// <summary>
/// One node of a parsed paint tree: its triangle in the parameter domain, its children
/// when it is split, and its state when it is a leaf.
/// </summary>
public class PaintNode
{
	public double[] A, B, C;
	public PaintNode[] Kids;
	public int State;
}

public static class PaintGeo
{
	/// <summary>
	/// The nesting depth beyond which every walk in this file treats a code tree as corrupt.
	/// </summary>
	public const int MaxDepth = 256;

	internal static Exception TooDeep()
		=> new System.IO.InvalidDataException("paint nested more than " + MaxDepth + " levels deep");

	private static int Nib(string s, ref int pos)
	{
		char c = s[s.Length - 1 - pos]; pos++;
		// Lower-case letters are folded to upper case here. Any other non-hex character yields an
		// out-of-range value that is not rejected.
		return c > '9' ? char.ToUpperInvariant(c) - 'A' + 10 : c - '0';
	}

	private static double[] Mid(double[] p, double[] q) => new[] { (p[0] + q[0]) / 2, (p[1] + q[1]) / 2 };

	/// <summary>
	/// The cache is shared by all threads and guarded by its own lock. Returned trees are shared
	/// between callers, so they must not be modified.
	/// </summary>
	private static readonly Dictionary<string, PaintNode> cache = new();

	/// <summary>Parse a code into a tree over the unit triangle (0,0)-(1,0)-(0,1). A malformed
	/// code becomes a single leaf holding its dominant state. Results are cached per distinct
	/// string; the cache is cleared once it grows past 200,000 entries.</summary>
	public static PaintNode Parse(string s)
	{
		// Lookup and insert take the lock separately, so two threads may parse the same string.
		// The last one stored wins.
		lock (cache) if (cache.TryGetValue(s, out var hit)) return hit;
		int pos = 0;
		PaintNode root;
		try { root = ParseNode(s, ref pos, [0, 0], [1, 0], [0, 1]); }
		catch (Exception) { root = new PaintNode { A = [0, 0], B = [1, 0], C = [0, 1], State = Paint.Dominant(s) }; }
		lock (cache)
		{
			// Clearing everything at once keeps memory bounded without tracking use.
			if (cache.Count > 200_000) cache.Clear();
			cache[s] = root;
		}
		return root;
	}

	/// <summary>
	/// Whether a string is a well-formed paint code: upper-case hex, a node tree that parses,
	/// and nothing but zeroes left over after it.
	/// </summary>
	public static bool Valid(string s)
	{
		if (string.IsNullOrEmpty(s)) return false;
		foreach (char c in s)
			if (!(c is >= '0' and <= '9') && !(c is >= 'A' and <= 'F')) return false;
		try
		{
			int pos = 0;
			ParseNode(s, ref pos, [0, 0], [1, 0], [0, 1]);
			// Unread digits sit at the front of the string, since reading starts at the end. They
			// must all be '0'.
			for (; pos < s.Length; pos++) if (s[s.Length - 1 - pos] != '0') return false;
			return true;
		}
		catch (Exception) { return false; }
	}

	/// <summary>
	/// A mutable global read on every parse, including by Valid and Parse.
	/// </summary>
	public static int Variant = 0;

	private static PaintNode ParseNode(string s, ref int pos, double[] a, double[] b, double[] c, int depth = 0)
	{
		if (depth > MaxDepth) throw TooDeep();
		var n = new PaintNode { A = a, B = b, C = c };
		int code = Nib(s, ref pos);
		int type = code & 3;
		if (type == 0)
		{
			n.State = (code & 12) == 3 * 4 ? Nib(s, ref pos) + 3 : code >> 2;
			return n;
		}
		// The split's corner order starts at the corner named by the code's upper bits
		// (Variant 1 and 3 keep the parent's order instead).
		int order = code >> 2;
		double[][] q = [a, b, c];
		if (Variant != 1 && Variant != 3) q = [q[order % 3], q[(order + 1) % 3], q[(order + 2) % 3]];
		double[][][] t;
		// Type 1 halves edge q1–q2 into two children. Type 2 makes three children from the
		// midpoints of q0–q1 and q0–q2. Type 3 makes four, with the centre child last.
		if (type == 1) { var m = Mid(q[1], q[2]); t = [[q[0], q[1], m], [m, q[2], q[0]]]; }
		else if (type == 2) { var ab = Mid(q[0], q[1]); var ac = Mid(q[0], q[2]); t = [[q[0], ab, ac], [ab, q[1], ac], [q[1], q[2], ac]]; }
		else
		{
			var ab = Mid(q[0], q[1]); var bc = Mid(q[1], q[2]); var ca = Mid(q[2], q[0]);
			t = [[q[0], ab, ca], [ab, q[1], bc], [bc, q[2], ca], [ab, bc, ca]];
		}
		n.Kids = new PaintNode[t.Length];
		// Children are read last to first, except under Variant 2 and 3.
		bool reverse = Variant != 2 && Variant != 3;
		for (int i = 0; i < t.Length; i++)
		{
			int src = reverse ? t.Length - 1 - i : i;
			n.Kids[src] = ParseNode(s, ref pos, t[src][0], t[src][1], t[src][2], depth + 1);
		}
		return n;
	}

	private static double MinBary(PaintNode n, double u, double v)
	{
		double ax = n.A[0], ay = n.A[1], bx = n.B[0] - ax, by = n.B[1] - ay, cx = n.C[0] - ax, cy = n.C[1] - ay;
		double det = bx * cy - cx * by;
		// Returning -1 lets any proper child that contains the point win over a degenerate one.
		if (Math.Abs(det) < 1e-18) return -1; // degenerate child carries no point
		double px = u - ax, py = v - ay;
		double s = (px * cy - cx * py) / det, t = (bx * py - px * by) / det;
		// The smallest barycentric weight is positive inside, 0 on an edge and negative outside.
		// Taking the largest picks the containing child, or the nearest one for a point outside.
		return Math.Min(1 - s - t, Math.Min(s, t));
	}

	/// <summary>State of the leaf containing the point. At each level the child in which the
	/// point lies deepest is followed; on a shared edge the first such child wins.</summary>
	public static int ColorAt(PaintNode n, double u, double v)
	{
		while (n.Kids != null)
		{
			PaintNode pick = null;
			double best = double.NegativeInfinity;
			foreach (var k in n.Kids)
			{
				double d = MinBary(k, u, v);
				if (d > best) { best = d; pick = k; }
			}
			n = pick;
		}
		return n.State;
	}

	/// <summary>All leaves left to right.</summary>
	public static IEnumerable<PaintNode> Leaves(PaintNode n)
	{
		if (n.Kids == null) yield return n;
		else foreach (var k in n.Kids) foreach (var l in Leaves(k)) yield return l;
	}

	/// <summary>True when the leaves overlapping the triangle pqr hold more than one state.</summary>
	public static bool Mixed(PaintNode root, double[] p, double[] q, double[] r)
	{
		int first = int.MinValue;
		return MixedNode(root, p, q, r, ref first);
	}

	private static bool MixedNode(PaintNode n, double[] p, double[] q, double[] r, ref int first)
	{
		// Subtrees outside pqr are skipped, so only overlapping leaves set or test first.
		if (!Overlap(n.A, n.B, n.C, p, q, r)) return false;
		if (n.Kids == null)
		{
			if (first == int.MinValue) { first = n.State; return false; }
			return n.State != first;
		}
		foreach (var k in n.Kids) if (MixedNode(k, p, q, r, ref first)) return true;
		return false;
	}

	/// <summary>Whether two triangles overlap in their interiors, by the separating-axis test over
	/// the six edge normals. Triangles that only touch along an edge do not overlap.</summary>
	private static bool Overlap(double[] a, double[] b, double[] c, double[] p, double[] q, double[] r)
	{
		double[][] u = [a, b, c], v = [p, q, r];
		foreach (var shape in new[] { u, v })
			for (int i = 0; i < 3; i++)
			{
				double ax = shape[i][0], ay = shape[i][1], bx = shape[(i + 1) % 3][0], by = shape[(i + 1) % 3][1];
				double nx = by - ay, ny = ax - bx, len = Math.Sqrt(nx * nx + ny * ny);
				if (len < 1e-300) continue; // a zero-length side has no normal
				double umin = double.MaxValue, umax = double.MinValue, vmin = double.MaxValue, vmax = double.MinValue;
				foreach (var w in u) { double x = (w[0] * nx + w[1] * ny) / len; umin = Math.Min(umin, x); umax = Math.Max(umax, x); }
				foreach (var w in v) { double x = (w[0] * nx + w[1] * ny) / len; vmin = Math.Min(vmin, x); vmax = Math.Max(vmax, x); }
				// Projections that overlap by no more than 1e-12 count as separated, so
				// edge-sharing triangles are not mixed.
				if (umax <= vmin + 1e-12 || vmax <= umin + 1e-12) return false;
			}
		return true;
	}

	/// <summary>
	/// Barycentric coordinates (u toward b, v toward c) of a 3D point projected onto the plane
	/// of triangle abc. A degenerate triangle yields the centroid.
	/// </summary>
	public static void Bary(double[] a, double[] b, double[] c, double[] p, out double u, out double v)
	{
		var ab = new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
		var ac = new[] { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
		var ap = new[] { p[0] - a[0], p[1] - a[1], p[2] - a[2] };
		double abab = Dot(ab, ab), abac = Dot(ab, ac), acac = Dot(ac, ac), apab = Dot(ap, ab), apac = Dot(ap, ac);
		double d = abab * acac - abac * abac;
		// An area near zero gives the centroid instead of dividing by almost zero.
		if (Math.Abs(d) < 1e-30) { u = v = 1.0 / 3; return; }
		u = (acac * apab - abac * apac) / d;
		v = (abab * apac - abac * apab) / d;
	}

	private static double Dot(double[] x, double[] y) => x[0] * y[0] + x[1] * y[1] + x[2] * y[2];

	/// <summary>The same painting mirrored: the root triangle's B and C corners swap, and every
	/// subtree is re-encoded on the mirrored triangle. Where a mirrored child does not coincide
	/// with a source child, the region is resampled up to <paramref name="extraDepth"/> levels
	/// below the source's own depth.</summary>
	public static string Mirror(string s, int extraDepth = 6)
	{
		if (string.IsNullOrEmpty(s)) return s;
		var root = Parse(s);
		// A single leaf is symmetric, so its code is already its own mirror.
		if (root.Kids == null) return s;
		var nibs = new System.Collections.Generic.List<int>();
		// Swapping B and C reflects the unit triangle across u = v.
		MirrorNode(root, [root.A, root.C, root.B], extraDepth, nibs);
		var sb = new System.Text.StringBuilder(nibs.Count);
		// Nibbles were appended in reading order, and reading starts at the string's end, so the
		// list is written out backwards.
		for (int i = nibs.Count - 1; i >= 0; i--) sb.Append("0123456789ABCDEF"[nibs[i]]);
		return sb.ToString();
	}

	/// <summary>
	/// Recolour every leaf by a per-state map, keeping the tree's shape. When all leaves map
	/// to one state the result is that state's uniform code, or null when it paints nothing.
	/// A malformed code is mapped through its dominant state.
	/// </summary>
	public static string MapStates(string s, System.Func<int, int> map)
	{
		// An empty code is treated as state 0, so a map that gives 0 a state paints the whole
		// triangle.
		if (string.IsNullOrEmpty(s)) { int st = map(0); return st > 0 ? Paint.Uniform(st) : null; }
		var nibs = new List<int>();
		int pos = 0;
		var leafSet = new HashSet<int>();
		try { MapNode(s, ref pos, map, nibs, leafSet); }
		catch (Exception) { int st = map(Paint.Dominant(s)); return st <= 0 ? null : Paint.Uniform(st); }
		// Example: leaves 1 and 2, both mapped to 1, collapse to "4". A mapped state of 0 or less
		// gives null.
		if (leafSet.Count == 1) { int st = leafSet.First(); return st > 0 ? Paint.Uniform(st) : null; }
		var sb = new StringBuilder(nibs.Count);
		for (int i = nibs.Count - 1; i >= 0; i--) sb.Append("0123456789ABCDEF"[nibs[i]]);
		return sb.ToString();
	}

	private static void MapNode(string s, ref int pos, System.Func<int, int> map, List<int> nibs, HashSet<int> leaves, int depth = 0)
	{
		if (depth > MaxDepth) throw TooDeep();
		int code = Nib(s, ref pos);
		int ctype = code & 3;
		if (ctype == 0)
		{
			int st = map((code & 12) == 3 * 4 ? Nib(s, ref pos) + 3 : code >> 2);
			leaves.Add(st);
			// Negative mapped states are written as 0.
			Leaf(Math.Max(0, st), nibs);
			return;
		}
		// The split nibble is copied unchanged, so the corner order and the shape are kept.
		nibs.Add(code);
		int kids = ctype == 1 ? 2 : ctype == 2 ? 3 : 4;
		for (int i = 0; i < kids; i++) MapNode(s, ref pos, map, nibs, leaves, depth + 1);
	}

	/// <summary>
	/// Halving dyadic coordinates is exact in double, so 1e-12 only absorbs rounding from the
	/// corner order.
	/// </summary>
	private static bool Same(double[] p, double[] q) => Math.Abs(p[0] - q[0]) < 1e-12 && Math.Abs(p[1] - q[1]) < 1e-12;

	private static void Leaf(int state, List<int> nibs)
	{
		if (state < 3) { nibs.Add(state << 2); return; }
		if (state - 3 > 15) throw new InvalidOperationException("filament " + state + ": paint can name filaments 1 to 18 only");
		nibs.Add(3 * 4);
		// C goes in before state − 3, so after the list is reversed the string reads "5C" for
		// state 8.
		nibs.Add(state - 3);
	}

	private static int Depth(PaintNode n)
	{
		if (n.Kids == null) return 0;
		int d = 0;
		foreach (var k in n.Kids) d = Math.Max(d, Depth(k));
		return d + 1;
	}

	/// <summary>Encode node <paramref name="n"/> onto the mirrored triangle <paramref name="q"/>.
	/// The split keeps the node's type and starts at the corner of q that matches the first
	/// child's first corner; the code nibble is type | order &lt;&lt; 2. Each mirrored child that
	/// coincides with a source child recurses into it; any other is written as a single leaf
	/// when the source is uniform over it and resampled otherwise.</summary>
	private static void MirrorNode(PaintNode n, double[][] q, int extraDepth, List<int> nibs)
	{
		if (n.Kids == null) { Leaf(n.State, nibs); return; }
		int type = n.Kids.Length == 2 ? 1 : n.Kids.Length == 3 ? 2 : 3;
		var shared = n.Kids[0].A;
		// If no corner matches exactly, order falls back to 2.
		int order = Same(q[0], shared) ? 0 : Same(q[1], shared) ? 1 : 2;
		double[][] p = [q[order], q[(order + 1) % 3], q[(order + 2) % 3]];
		double[][][] qk;
		if (type == 1) { var m = Mid(p[1], p[2]); qk = [[p[0], p[1], m], [m, p[2], p[0]]]; }
		else if (type == 2) { var ab = Mid(p[0], p[1]); var ac = Mid(p[0], p[2]); qk = [[p[0], ab, ac], [ab, p[1], ac], [p[1], p[2], ac]]; }
		else
		{
			var ab = Mid(p[0], p[1]); var bc = Mid(p[1], p[2]); var ca = Mid(p[2], p[0]);
			qk = [[p[0], ab, ca], [ab, p[1], bc], [bc, p[2], ca], [ab, bc, ca]];
		}
		nibs.Add(type | (order << 2));
		// Children are emitted last to first to match ParseNode's reversed reading.
		for (int i = qk.Length - 1; i >= 0; i--)
		{
			PaintNode match = null;
			foreach (var k in n.Kids)
				if (qk[i].All(p => Same(p, k.A) || Same(p, k.B) || Same(p, k.C))) { match = k; break; }
			if (match != null) { MirrorNode(match, qk[i], extraDepth, nibs); continue; }
			int first = int.MinValue;
			// Only a region covered by one state becomes a leaf; that state is read at the
			// region's centroid.
			if (!MixedNode(n, qk[i][0], qk[i][1], qk[i][2], ref first)) Leaf(ColorAt(n, (qk[i][0][0] + qk[i][1][0] + qk[i][2][0]) / 3, (qk[i][0][1] + qk[i][1][1] + qk[i][2][1]) / 3), nibs);
			else Resample(n, qk[i][0], qk[i][1], qk[i][2], Depth(n) + extraDepth, nibs);
		}
	}

	/// <summary>Re-sample the source tree over a triangle: a uniform region becomes a leaf with
	/// the state at its centroid, a mixed one splits into four while depth remains.</summary>
	private static void Resample(PaintNode n, double[] a, double[] b, double[] c, int depth, List<int> nibs)
	{
		int first = int.MinValue;
		// With no depth left, a mixed region becomes a leaf holding its centroid state.
		if (depth > 0 && MixedNode(n, a, b, c, ref first))
		{
			nibs.Add(3);
			var ab = Mid(a, b); var bc = Mid(b, c); var ca = Mid(c, a);
			var k = new[] { new[] { a, ab, ca }, new[] { ab, b, bc }, new[] { bc, c, ca }, new[] { ab, bc, ca } };
			for (int i = 3; i >= 0; i--) Resample(n, k[i][0], k[i][1], k[i][2], depth - 1, nibs);
			return;
		}
		Leaf(ColorAt(n, (a[0] + b[0] + c[0]) / 3, (a[1] + b[1] + c[1]) / 3), nibs);
	}

	// Barycentric weights of the points every node is sampled at.
	private static readonly double[][] SampleW =
	{
		new[] { 0.96, 0.02, 0.02 }, new[] { 0.02, 0.96, 0.02 }, new[] { 0.02, 0.02, 0.96 },     // near the corners
		new[] { 0.49, 0.49, 0.02 }, new[] { 0.02, 0.49, 0.49 }, new[] { 0.49, 0.02, 0.49 },     // near the edge midpoints
		new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 },                                                    // the centroid
		new[] { 0.66, 0.17, 0.17 }, new[] { 0.17, 0.66, 0.17 }, new[] { 0.17, 0.17, 0.66 },
		new[] { 0.25, 0.5, 0.25 }, new[] { 0.5, 0.25, 0.25 }, new[] { 0.25, 0.25, 0.5 },
		new[] { 0.75, 0.24, 0.01 }, new[] { 0.01, 0.75, 0.24 }, new[] { 0.24, 0.01, 0.75 },
		new[] { 0.24, 0.75, 0.01 }, new[] { 0.01, 0.24, 0.75 }, new[] { 0.75, 0.01, 0.24 },
	};

	/// <summary>
	/// Encode a field over the unit triangle as a paint code. A triangle is split into four
	/// while its samples disagree, its edge is longer than <paramref name="minEdge"/> and the
	/// depth is below <paramref name="maxDepth"/>; otherwise it becomes a leaf with the most
	/// sampled state. Null when the result is a uniform state 0.
	/// </summary>
	public static string Encode(System.Func<double, double, int> field, double rootEdge, double minEdge, int maxDepth)
		=> Encode(field, null, rootEdge, minEdge, maxDepth);

	/// <summary>
	/// As above; <paramref name="mixed"/>, when given, also forces a split for any triangle it
	/// reports as mixed.
	/// </summary>
	public static string Encode(System.Func<double, double, int> field, System.Func<double[], double[], double[], bool> mixed, double rootEdge, double minEdge, int maxDepth)
	{
		var nibs = new List<int>();
		EncodeNode(field, mixed, [0, 0], [1, 0], [0, 1], rootEdge, minEdge, 0, maxDepth, nibs);
		// A single zero nibble is a leaf of state 0.
		if (nibs.Count == 1 && nibs[0] == 0) return null; // uniform state 0: nothing painted
		var sb = new StringBuilder(nibs.Count);
		for (int i = nibs.Count - 1; i >= 0; i--) sb.Append("0123456789ABCDEF"[nibs[i]]);
		return sb.ToString();
	}

	private static void EncodeNode(System.Func<double, double, int> field, System.Func<double[], double[], double[], bool> mixed, double[] a, double[] b, double[] c, double edge, double minEdge, int depth, int maxDepth, List<int> nibs)
	{
		var f = new Dictionary<int, int>();
		foreach (var s in SampleW)
		{
			int st = field(s[0] * a[0] + s[1] * b[0] + s[2] * c[0], s[0] * a[1] + s[1] * b[1] + s[2] * c[1]);
			f.TryGetValue(st, out int x); f[st] = x + 1;
		}
		// The edge halves at each level. Example: rootEdge 8 and minEdge 1 split at 8, 4 and 2, so
		// there are at most 3 levels.
		if (edge > minEdge && depth < maxDepth && (f.Count > 1 || (mixed != null && mixed(a, b, c))))
		{
			nibs.Add(3 /* split */);
			var ab = Mid(a, b); var bc = Mid(b, c); var ca = Mid(c, a);
			var outer = new[] { new[] { a, ab, ca }, new[] { ab, b, bc }, new[] { bc, c, ca } };
			var all = new[] { outer[0], outer[1], outer[2], new[] { ab, bc, ca } };
			for (int i = 3; i >= 0; i--) EncodeNode(field, mixed, all[i][0], all[i][1], all[i][2], edge / 2, minEdge, depth + 1, maxDepth, nibs);
			return;
		}
		int state = f.OrderByDescending(kv => kv.Value).First().Key;
		if (state < 3) nibs.Add(state << 2);
		else { nibs.Add(3 * 4); nibs.Add(state - 3); }
	}
}
