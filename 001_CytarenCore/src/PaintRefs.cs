using System;
using System.Collections.Generic;

namespace Cytaren.Core;

public static class PaintRefs
{
	// One store per thread: a mesh string of the form <c>@i</c> refers to entry i of the
	// store of the thread that added it.
	[ThreadStatic] private static Store tls;
	private static Store S => tls ??= new();

	public static List<string> Str => S.Str;
	public static List<double[]> Geo => S.Geo;

	public static void Reset()
	{
		// After Reset, every @i name handed out on this thread refers to nothing, or to a later
		// entry.
		S.Str.Clear();
		S.Geo.Clear();
	}

	/// <summary>
	/// Append a tree and its corners to this thread's store.
	/// Returns the index of the reference just added.
	/// </summary>
	public static int Add(string s, double[] g)
	{
		var st = S;
		st.Str.Add(s);
		st.Geo.Add(g);
		// Str and Geo are always appended together, so one index names both.
		return st.Str.Count - 1;
	}

	public static double[] Vtx(Mesh m, int vi) => [m.V[3 * vi], m.V[3 * vi + 1], m.V[3 * vi + 2]];

	/// <summary>State of triangle <paramref name="t"/> at point <paramref name="p"/>: 0 when the
	/// triangle is unpainted, -1 for cap and hole triangles. A <c>@i</c> string takes its tree
	/// and corners from this thread's store; any other string is a tree over the triangle's own
	/// corners.</summary>
	public static int ColorAt(Mesh m, int t, double[] p)
	{
		var s = m.P[t];
		if (s == null) return 0;
		// These names are tested before '@', so they are never read as references.
		if (s.StartsWith("CAP") || s == "HOLE") return -1;
		double[] ca, cb, cc;
		string tree;
		if (s[0] == '@')
		{
			// int.Parse throws when the text after '@' is not a number.
			int ri = int.Parse(s[1..]); // the <c>@i</c> name: index into Str/Geo (kept in lockstep)
			var st = S;
			if (ri < 0 || ri >= st.Geo.Count)
				throw new InvalidOperationException("paint reference @" + ri + " is not registered on this thread; PaintRefs.Reset() was called after the mesh was cut");
			var g = st.Geo[ri];
			// Geo entries use the same 9-double layout as OtherPaint.Corners.
			ca = [g[0], g[1], g[2]]; cb = [g[3], g[4], g[5]]; cc = [g[6], g[7], g[8]];
			tree = st.Str[ri];
		}
		else
		{
			ca = Vtx(m, m.T[3 * t]); cb = Vtx(m, m.T[3 * t + 1]); cc = Vtx(m, m.T[3 * t + 2]);
			tree = s;
		}
		return StateAt(PaintGeo.Parse(tree), ca, cb, cc, p);
	}

	/// <summary>State of a parsed tree at point <paramref name="p"/>, measured in the
	/// barycentric coordinates of corners a, b, c and clamped into the triangle.</summary>
	public static int StateAt(PaintNode tree, double[] a, double[] b, double[] c, double[] p)
	{
		PaintGeo.Bary(a, b, c, p, out double u, out double v);
		// Example: u = 0.9 and v = 0.6 sum to 1.5, so they scale to 0.6 and 0.4.
		if (u < 0) u = 0; if (v < 0) v = 0; if (u + v > 1) { var d = 1 / (u + v); u *= d; v *= d; }
		// Example: u = 0 becomes 0.00333, which moves a point on an edge just inside.
		u += (1.0 / 3 - u) * 0.01; v += (1.0 / 3 - v) * 0.01; // pull slightly toward the centre, off the edges
		return PaintGeo.ColorAt(tree, u, v);
	}

	/// <summary>
	/// Resolve a mesh's per-triangle string through this thread's store when it is an
	/// <c>@i</c> reference; any other string is returned as is. A reference that is not
	/// registered on this thread throws.
	/// </summary>
	public static string Resolve(string s)
	{
		if (string.IsNullOrEmpty(s) || s[0] != '@') return s;
		int idx = int.Parse(s[1..]);
		var st = S;
		if (idx < 0 || idx >= st.Str.Count)
			throw new InvalidOperationException("paint reference @" + idx + " is not registered on this thread");
		return st.Str[idx];
	}

	private sealed class Store
	{
		public readonly List<string> Str = [];
		public readonly List<double[]> Geo = [];
	}
}
