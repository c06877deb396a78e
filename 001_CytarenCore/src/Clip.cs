/*
 * Wraps Clipper2's double-precision boolean, offset and area operations, always using the NonZero
 * fill rule and three decimal places. It also converts between PathsD and Region: Regions unions
 * the input into a tree and flattens the nesting of outers and holes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Cytaren.Core
{
  public static class Clip
  {
    /// <summary>
    /// Coordinates are rounded to 0.001 by every call that passes this value.
    /// </summary>
    public const int Precision = 3;

    /// <summary>
    /// Null operands become empty sets, so a union of one argument normalises it into
    /// non-overlapping paths.
    /// </summary>
    public static PathsD Union(PathsD a, PathsD b = null) =>
      Clipper.BooleanOp(ClipType.Union, a ?? new PathsD(), b ?? new PathsD(), FillRule.NonZero, Precision);

    public static PathsD Intersect(PathsD a, PathsD b) =>
      Clipper.Intersect(a, b, FillRule.NonZero, Precision);

    public static PathsD Difference(PathsD a, PathsD b) =>
      Clipper.Difference(a, b, FillRule.NonZero, Precision);

    public static PathsD Offset(PathsD a, double delta, bool round = false)
    {
      // A near-zero delta returns the same instance, not a copy.
      if (Math.Abs(delta) < 1e-9) return a;
      return Clipper.InflatePaths(a, delta, round ? JoinType.Round : JoinType.Miter, EndType.Polygon, 4.0, Precision, 0.0);
    }

    /// <summary>
    /// The signed sum depends on orientation, because holes subtract; results below 1e-12 in
    /// magnitude are clamped to 0.
    /// </summary>
    public static double Area(PathsD a) =>
      Math.Abs(Clipper.Area(a)) < 1e-12 ? 0 : Clipper.Area(a);

    public static double Perimeter(PathsD a)
    {
      double sum = 0;
      foreach (var path in a)
        for (int i = 0; i < path.Count; i++)
        {
          var p = path[i];
          // The modulus closes each path by adding the edge from the last point back to the first.
          var q = path[(i + 1) % path.Count];
          sum += Math.Sqrt((p.x - q.x) * (p.x - q.x) + (p.y - q.y) * (p.y - q.y));
        }
      return sum;
    }

    public static List<Region> Regions(PathsD a)
    {
      var tree = new PolyTreeD();
      Clipper.BooleanOp(ClipType.Union, a, new PathsD(), tree, FillRule.NonZero, Precision);
      var list = new List<Region>();
      Walk(tree, list);
      return list;
    }

    private static void Walk(PolyPathD node, List<Region> into)
    {
      for (int i = 0; i < node.Count; i++)
      {
        var outer = node[i];
        var region = new Region(outer.Polygon.Select(p => new V2(p.x, p.y)));
        for (int j = 0; j < outer.Count; j++)
        {
          var hole = outer[j];
          region.Hole(hole.Polygon.Select(p => new V2(p.x, p.y)));
          // A hole's children are islands inside it, and these are recursed into as further
          // top-level regions.
          Walk(hole, into);
        }
        into.Add(region);
      }
    }

    public static PathsD Paths(Region r)
    {
      var paths = new PathsD { new PathD(r.Outer.Select(v => new PointD(v.X, v.Y))) };
      foreach (var hole in r.Holes)
        paths.Add(new PathD(hole.Select(v => new PointD(v.X, v.Y))));
      return paths;
    }
  }
}
