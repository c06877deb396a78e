using System;

namespace Cytaren.Core;

/// <summary>
/// How much of a painted tree each state claims. Every split passes an equal share of
/// its weight to each child, so the leaves' weights add up to fractions of the whole.
/// </summary>
public static class Paint
{
	/// <summary>
	/// The state the tree claims most, or 0 when nothing is painted. A malformed tree
	/// counts only what was read before the error.
	/// </summary>
	public static int Dominant(string s)
	{
		if (string.IsNullOrEmpty(s)) return 0;
		// Long-form leaves reach state 18 at most. States beyond the array's 64 slots are ignored.
		var acc = new double[64];
		int pos = 0;
		try { Walk(s, ref pos, 1, acc); }
		catch (Exception) { }
		int best = 0;
		// Strict > makes ties go to the lowest state. Slot 0 wins only if it holds the most
		// weight.
		for (int i = 1; i < acc.Length; i++) if (acc[i] > acc[best]) best = i;
		return best;
	}

	/// <summary>The code's digits are read along the number's own digits: last digit first.</summary>
	private static int Nib(string s, ref int pos)
	{
		char c = s[s.Length - 1 - pos]; pos++;
		return c > '9' ? char.ToUpperInvariant(c) - 'A' + 10 : c - '0';
	}

	private static void Walk(string s, ref int pos, double w, double[] acc, int depth = 0)
	{
		if (depth > PaintGeo.MaxDepth) throw PaintGeo.TooDeep();
		int code = Nib(s, ref pos);
		int type = code & 3;
		if (type != 0) // Split, first child first
		{
			int kids = type == 1 ? 2 : type == 2 ? 3 : 4;
			// Example: a four-way split of weight 1 gives each child 0.25, and each of its
			// grandchildren 0.0625.
			for (int i = 0; i < kids; i++) Walk(s, ref pos, w / kids, acc, depth + 1);
			return;
		}
		// Leaf state bits of 3 mean the long form: the next nibble plus 3. Reading "5C" from the
		// end gives C, then 5, which is state 8.
		int st = (code & 12) == 3 * 4 ? Nib(s, ref pos) + 3 : code >> 2;
		if (st >= 0 && st < acc.Length) acc[st] += w;
	}

	/// <summary>
	/// The tree that paints a single state: one leaf code, no splits. Null for state 0 or
	/// less. States from 3 on use the long form: the state minus 3, then C.
	/// </summary>
	public static string Uniform(int state)
	{
		if (state <= 0) return null;
		// Short form: state 1 → "4", state 2 → "8".
		if (state < 3) return ((state << 2)).ToString("X");
		if (state - 3 > 15) throw new InvalidOperationException("filament " + state + ": paint can name filaments 1 to 18 only");
		// Example: state 8 → "5C". Read last digit first, this is C and then 5.
		return (state - 3).ToString("X") + "C";
	}
}
