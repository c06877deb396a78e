/*
 * Plain result containers with public fields and no behaviour.
 */
using System.Collections.Generic;
using static Cytaren.Core.Clip;
using Clipper2Lib;

namespace Cytaren.Core
{
  public class SplitResult
  {
    public Mesh Neg, Pos;
    public int Loops, OpenChains, DupEdges;
    public double CapArea, PolyArea, D;
    public int NegTris, PosTris, Flipped;
    /// <summary>
    /// Sentinels at ±1e30, so the first section point accumulated replaces both bounds.
    /// </summary>
    public double[] SecMin = { 1e30, 1e30, 1e30 }, SecMax = { -1e30, -1e30, -1e30 };
    public List<double[]> Polys = new();
  }

  public class SectionProbe
  {
    public List<double> V;
    public int[] PosTri, NegTri, LoopPos, LoopNeg;
    public double[][] Polys;
    public double[][] Loops3D;
    public double[] Area;
    public bool[] IsOuter;
    public int[] Parent;
    public double[] U, W;       // basis used to project each loop's vertices
    public double D;
    public List<List<int>> Pos = new(), Neg = new();
  }
}
