namespace Cytaren.Core;

/// <summary>
/// A node of a per-triangle predicate tree. Corners (Ax,Ay)-(Bx,By)-(Cx,Cy) are in the
/// parent triangle's parameter coordinates.
/// </summary>
public sealed class PNode
{
	public double Ax, Ay, Bx, By, Cx, Cy;
	/// <summary>
	/// Encode.Build only ever writes 0 or 3.
	/// </summary>
	public int Split;      // 0 leaf, 3 split into four
	public int Special;
	public PNode[] Kids;
	public int State;      // leaf: resulting state

	public bool IsLeaf => Kids == null;
	/// <summary>
	/// Cu and Cv are the centroid. A node at the depth limit takes the state found there.
	/// </summary>
	public double Cu => (Ax + Bx + Cx) / 3;
	public double Cv => (Ay + By + Cy) / 3;
}
