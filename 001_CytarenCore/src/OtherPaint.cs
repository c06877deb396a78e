using System;
using System.Linq;

namespace Cytaren.Core;

/// <summary>
/// The painted supports and seam layers, each as a nibble tree string in the same format
/// as colour paint.
/// </summary>
public sealed class OtherPaint
{
	public readonly string Supports, Seam;

	/// <summary>
	/// The three corners (x, y, z each) of the triangle these trees were restated on by
	/// <see cref="PieceOf"/>; null when the trees are in their own parameter domain.
	/// </summary>
	public readonly double[] Corners;

	public OtherPaint(string supports, string seam, double[] corners = null)
	{ Supports = supports; Seam = seam; Corners = corners; }

	/// <summary>Null when neither is painted.</summary>
	public static OtherPaint Read(string supports, string seam)
	{
		supports = Hex(supports);
		seam = Hex(seam);
		// Uri.IsHexDigit accepts both letter cases. A missing, empty or non-hex layer becomes null
		// on its own, so one layer can survive while the other is dropped.
		return supports == null && seam == null ? null : new OtherPaint(supports, seam);
	}

	/// <summary>Values must be a hex nibble string; anything else drops the layer.</summary>
	private static string Hex(string s)
		=> !string.IsNullOrEmpty(s) && s.All(Uri.IsHexDigit) ? s : null;

	/// <summary>
	/// The same trees tied to the corners of triangle <paramref name="t"/> of the mesh. An
	/// answer that already carries corners is returned unchanged.
	/// </summary>
	public OtherPaint PieceOf(Mesh m, int t)
	{
		if (Corners != null) return this; // already a piece's own answer; reprojecting would compose it twice
		var p = new double[9];
		for (int k = 0; k < 3; k++)
		{
			// V holds x,y,z for each vertex in turn, so vertex i starts at 3·i. Corners are stored
			// as corner 0, then 1, then 2, each as x,y,z.
			int v = 3 * m.T[3 * t + k];
			p[3 * k] = m.V[v]; p[3 * k + 1] = m.V[v + 1]; p[3 * k + 2] = m.V[v + 2];
		}
		return new OtherPaint(Supports, Seam, p);
	}

	/// <summary>
	/// Both layers mirrored, keeping the corners.
	/// </summary>
	public OtherPaint Mirrored()
		=> new(PaintGeo.Mirror(Supports, 6), PaintGeo.Mirror(Seam, 6), Corners);

	/// <summary>
	/// Whether any part of the supports layer is painted as enforced (state 1).
	/// </summary>
	public bool EnforcesSupports
		=> Supports != null && PaintGeo.Leaves(PaintGeo.Parse(Supports)).Any(l => l.State == 1);
}
