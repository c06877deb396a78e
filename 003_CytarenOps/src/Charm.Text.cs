using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Cytaren.Core;
using Region = Cytaren.Core.Region;

namespace Cytaren.Ops;

/// <summary>
/// Glyph outlines from an installed typeface (GDI+), converted here to the
/// app's +y-up frame.
/// </summary>
public static class Text
{
    /// <summary>
    /// Letters of one family laid out one by one, the whole row centred at (cx,cy).
    /// </summary>
    public static List<Region> Row(string text, string family, double capHeight, double shear, double gap, double cx, double cy)
    {
        // Each character laid out alone, then the row centred on (cx,cy).
        var groups = text.Select(ch => char.IsWhiteSpace(ch)
            ? new List<Region>() : Regions(ch.ToString(), family, capHeight, shear, 0, 0)).ToList();

        // A blank has no ink, so it gets a fixed advance: a third of the cap height, 3.3 for
        // capHeight 10.
        double space = 0.33 * capHeight;                 // advance for a blank
        var bounds = groups.Select(g => g.Count == 0
            ? (lo: 0.0, hi: space)
            : (lo: g.Min(r => r.Outer.Min(v => v.X)), hi: g.Max(r => r.Outer.Max(v => v.X)))).ToList();
        // Ink widths plus one gap between neighbours. For widths 6, 3.3 and 7 with gap 1, that is
        // 16.3 + 2 = 18.3, so the row starts at -9.15. Empty text yields no regions.
        double width = bounds.Sum(t => t.hi - t.lo) + gap * (groups.Count - 1);

        var rows = new List<Region>();
        double x0 = -width / 2, x = x0;
        for (int i = 0; i < groups.Count; i++)
        {
            // Each glyph comes back centred on x = 0, so its left ink edge lo is negative and is
            // subtracted to land on the pen.
            double dx = cx + x - bounds[i].lo;           // puts the glyph's left ink edge at the pen
            foreach (var reg in groups[i])
            {
                // outline and holes move by the same offset
                reg.Outer = reg.Outer.Select(v => new V2(v.X + dx, v.Y + cy)).ToList();
                for (int h = 0; h < reg.Holes.Count; h++)
                    reg.Holes[h] = reg.Holes[h].Select(v => new V2(v.X + dx, v.Y + cy)).ToList();
                rows.Add(reg);
            }
            // The pen moves by ink width, not by font advance, so spacing between letters is set
            // by gap alone.
            x += bounds[i].hi - bounds[i].lo + gap;
        }
        return rows;
    }

    /// <summary>
    /// A string as filled regions, scaled so its ink height equals
    /// <paramref name="capHeight"/>, sheared and centred at (cx,cy).
    /// Returns one region per outer contour, with the contours inside it as holes.
    /// </summary>
    public static List<Region> Regions(string text, string family, double capHeight, double shear, double cx, double cy)
    {
        // ── outline from the real font, flattened to sample points ──
        var path = new GraphicsPath();
        using (var ff = new FontFamily(family))           // throws on a missing face
            path.AddString(text, ff, (int)FontStyle.Regular, 100f, new PointF(0, 0), StringFormat.GenericTypographic);
        // Curves become straight segments within 0.12 of the 100-unit em, so every contour is a
        // plain polygon.
        path.Flatten(new Matrix(), 0.12f);

        var pts = path.PathPoints;
        var types = path.PathTypes;
        var loops = new List<List<V2>>();
        List<V2> cur = null;
        for (int i = 0; i < pts.Length; i++)
        {
            // A point with type 0 starts a new figure, which begins a new loop.
            if ((types[i] & (byte)PathPointType.PathTypeMask) == 0) { cur = new List<V2>(); loops.Add(cur); }
            cur.Add(new V2(pts[i].X, -pts[i].Y));         // GDI is y-down; Cytaren is y-up
            // A closed figure ends the loop; the next point must start a new one.
            if ((types[i] & (byte)PathPointType.CloseSubpath) != 0) cur = null;
        }
        // Repeated points are removed; loops too small to enclose anything are dropped.
        loops = loops.Where(l => l.Count >= 3).Select(l => Poly.Dedup(l, 1e-7)).Where(l => l.Count >= 3).ToList();
        // Whitespace-only text, or a glyph with no outline, ends here.
        if (loops.Count == 0) throw new Exception($"no glyph outline for '{text}' in {family}");

        // Height by the full ink extent of all contours.
        double minY0 = loops.Min(l => l.Min(v => v.Y)), maxY0 = loops.Max(l => l.Max(v => v.Y));
        double minX = loops.Min(l => l.Min(v => v.X)), maxX = loops.Max(l => l.Max(v => v.X));
        // Ink extent 72 with capHeight 9 gives scale 0.125.
        double scale = capHeight / (maxY0 - minY0);
        double bx = (minX + maxX) / 2, by = (minY0 + maxY0) / 2;
        loops = loops.Select(l => l.Select(v =>
        {
            // Shear moves x by dy * shear, so the centre row stays put. With shear 0.2, a point 5
            // above the centre moves 1 right.
            double dy = (v.Y - by) * scale;            // shear grows with height above the centre
            return new V2((v.X - bx) * scale + dy * shear + cx, dy + cy);
        }).ToList()).ToList();

        // ── inks. A contour inside no larger contour is a glyph ──
        // Every other contour becomes a hole of the smallest glyph that contains it.
        var inks = new List<Region>();
        var isGlyph = new bool[loops.Count];
        for (int i = 0; i < loops.Count; i++)
        {
            bool nested = false;
            for (int j = 0; j < loops.Count && !nested; j++)
                if (i != j && Poly.Inside(loops[j], loops[i][0]) && Math.Abs(Poly.Area(loops[j])) > Math.Abs(Poly.Area(loops[i]))) nested = true;
            if (!nested)
            {
                inks.Add(new Region(Poly.Ccw(loops[i])));
                isGlyph[i] = true;
            }
        }
        // Holes are assigned in a second pass, after every glyph is known.
        for (int i = 0; i < loops.Count; i++)
            if (!isGlyph[i])
            {
                // The smallest containing glyph wins, so a counter goes to its own letter and not
                // to a larger outline around it.
                var enc = inks.OrderBy(r => Math.Abs(Poly.Area(r.Outer)))
                              .FirstOrDefault(r => Poly.Inside(r.Outer, loops[i][0]));
                // A contour with no enclosing glyph is dropped.
                enc?.Hole(Poly.Cw(loops[i]));        // holes are stored clockwise
            }
        return inks;
    }

}
