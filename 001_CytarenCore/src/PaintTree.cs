using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Cytaren.Core;

/// <summary>The Prusa paint tree and its serialisation, shared by the .3mf reader, the writer and the cut.
/// Nibbles are read from the string's end; a node's first nibble names how it splits.</summary>
public static class PTree
{
    /// <summary>Reads one nibble, walking the string backwards from its last character.</summary>
    private static int Nib(string s, ref int pos)
    {
        char c = s[s.Length - 1 - pos];
        pos++;
        // A character above '9' is taken as a hex letter in either case, so "c" and "C" both read
        // as 12.
        return c > '9' ? char.ToUpperInvariant(c) - 'A' + 10 : c - '0';
    }

    /// <summary>Parses a serialised tree, least significant nibble first, a node's children read last first.</summary>
    public static PNode Parse(string s)
    {
        // An empty or null string is one unpainted leaf over the unit triangle (0,0), (1,0),
        // (0,1), the same tree Serialize turns back into null.
        if (string.IsNullOrEmpty(s)) return new PNode { Ax = 0, Ay = 0, Bx = 1, By = 0, Cx = 0, Cy = 1, State = 0 };
        var pos = 0;
        return ParseNode(s, ref pos, 0, 0, 1, 0, 0, 1);
    }
    private static PNode ParseNode(string s, ref int pos, double ax, double ay, double bx, double by, double cx, double cy, int depth = 0)
    {
        if (depth > PaintGeo.MaxDepth) throw PaintGeo.TooDeep();
        var n = new PNode { Ax = ax, Ay = ay, Bx = bx, By = by, Cx = cx, Cy = cy };
        // The low two bits give the split (0 for a leaf, else 1 to 3 parts less one); the high two
        // bits give the corner the split turns about.
        int head = Nib(s, ref pos), kind = head & 3;
        if (kind == 0)
        {
            // A state of 3 or more takes two nibbles: 12 in the first and the state less 3 in the second.
            n.State = (head & 12) == 12 ? Nib(s, ref pos) + 3 : head >> 2;
            return n;
        }
        int special = head >> 2;
        n.Split = kind; n.Special = special;
        var cornerX = new[] { ax, bx, cx }; var cornerY = new[] { ay, by, cy };
        // The corner index is taken modulo 3, so a special of 3 rotates the same as 0.
        double ex = cornerX[special % 3], ey = cornerY[special % 3];
        double fx = cornerX[(special + 1) % 3], fy = cornerY[(special + 1) % 3];
        double gx = cornerX[(special + 2) % 3], gy = cornerY[(special + 2) % 3];
        double[][] parts;
        if (kind == 1)
        {
            // Kind 1 halves the triangle at the midpoint of the edge opposite corner e.
            double mx = (fx + gx) / 2, my = (fy + gy) / 2;
            parts = new[] { new[] { ex, ey, fx, fy, mx, my }, new[] { mx, my, gx, gy, ex, ey } };
        }
        else if (kind == 2)
        {
            // Kind 2 cuts three ways, using the midpoints of the two edges that meet at e.
            double tx = (ex + fx) / 2, ty = (ey + fy) / 2, uu = (ex + gx) / 2, uv = (ey + gy) / 2;
            parts = new[] { new[] { ex, ey, tx, ty, uu, uv }, new[] { tx, ty, fx, fy, uu, uv }, new[] { fx, fy, gx, gy, uu, uv } };
        }
        else
        {
            // Kind 3 is the four-way midpoint split with the middle triangle last; with special 0
            // its order matches Split4.
            double vx = (ex + fx) / 2, vy = (ey + fy) / 2, wx = (fx + gx) / 2, wy = (fy + gy) / 2, xx = (gx + ex) / 2, xy = (gy + ey) / 2;
            parts = new[] { new[] { ex, ey, vx, vy, xx, xy }, new[] { vx, vy, fx, fy, wx, wy }, new[] { wx, wy, gx, gy, xx, xy }, new[] { vx, vy, wx, wy, xx, xy } };
        }
        n.Kids = new PNode[parts.Length];
        // Ser writes the children last to first, so they are read back last to first as well, and
        // each keeps its own index.
        for (int i = 0; i < parts.Length; i++)
        {
            int k = parts.Length - 1 - i;
            var pt = parts[k];
            n.Kids[k] = ParseNode(s, ref pos, pt[0], pt[1], pt[2], pt[3], pt[4], pt[5], depth + 1);
        }
        return n;
    }

    /// <summary>The least barycentric coordinate of (u,v) in a triangle; negative when the point lies outside.</summary>
    private static double MinBary(PNode n, double u, double v)
    {
        double ax = n.Ax, ay = n.Ay, ex = n.Bx - ax, ey = n.By - ay, fx = n.Cx - ax, fy = n.Cy - ay;
        double det = ex * fy - fx * ey;
        // A degenerate child scores -1, so any real child that holds the point is preferred over
        // it.
        if (Math.Abs(det) < 1e-18) return -1;
        double du = u - ax, dv = v - ay;
        double s = (du * fy - fx * dv) / det, t = (ex * dv - du * ey) / det;
        return Math.Min(1 - s - t, Math.Min(s, t));
    }

    /// <summary>The leaf of a tree holding (u,v).</summary>
    public static PNode LeafAt(PNode n, double u, double v)
    {
        while (n.Kids != null)
        {
            // The child the point lies deepest inside wins. A point on a shared edge or one just
            // outside through rounding still lands in exactly one child, and on ties the first
            // child wins because the comparison is strict.
            PNode best = null; double score = double.NegativeInfinity;
            foreach (var k in n.Kids)
            {
                double s = MinBary(k, u, v);
                if (s > score) { score = s; best = k; }
            }
            n = best;
        }
        return n;
    }

    /// <summary>The state the tree gives a point.</summary>
    public static int StateAt(PNode n, double u, double v) => LeafAt(n, u, v).State;

    /// <summary>Collects a tree's leaves.</summary>
    public static void Leaves(PNode n, System.Collections.Generic.List<PNode> outList)
    {
        if (n.Kids == null) { outList.Add(n); return; }
        foreach (var c in n.Kids) Leaves(c, outList);
    }

    /// <summary>How deep a tree runs.</summary>
    public static int Depth(PNode n)
    {
        if (n.Kids == null) return 0;
        int d = 0;
        foreach (var k in n.Kids) d = Math.Max(d, Depth(k));
        return d + 1;
    }

    /// <summary>Writes a tree to Prusa.</summary>
    public static string Serialize(PNode root)
    {
        var nibs = new System.Collections.Generic.List<int>(16);
        Ser(root, nibs);
        // A tree that is a single unpainted leaf is written as null, not "0", so an unpainted face
        // carries no string.
        if (nibs.Count == 1 && nibs[0] == 0) return null;
        var sb = new System.Text.StringBuilder(nibs.Count);
        // Nibbles are emitted in reverse, so the first one written ends the string where Nib
        // starts reading.
        for (int i = nibs.Count - 1; i >= 0; i--) sb.Append("0123456789ABCDEF"[nibs[i]]);
        return sb.ToString();
    }
    private static void Ser(PNode n, System.Collections.Generic.List<int> nibs)
    {
        if (n.Kids == null)
        {
            // 3 and beyond is written as 12 followed by the state less 3, which is how the loader
            // reads it; past 18 the second nibble cannot hold it.
            int s = n.State;
            // Leaf states 0 to 2 fit in one nibble as 0, 4 or 8, with the split bits 0.
            if (s < 3) { nibs.Add(s << 2); return; }
            // For example, state 5 gives the nibbles 12 and 2 and is written "2C"; Nib reads C,
            // sees 12 and adds 3 to the 2.
            if (s - 3 <= 15) { nibs.Add(0b1100); nibs.Add(s - 3); return; }
            throw new InvalidOperationException("filament " + s + ": paint can name filaments 1 to 18 only");
        }
        nibs.Add(n.Split | (n.Special << 2));
        for (int i = n.Kids.Length - 1; i >= 0; i--) Ser(n.Kids[i], nibs);
    }

    /// <summary>Splits a triangle into four at the edge midpoints, parents first.</summary>
    public static PNode[] Split4(PNode n)
    {
        double mabx = (n.Ax + n.Bx) / 2, maby = (n.Ay + n.By) / 2;
        double mbcx = (n.Bx + n.Cx) / 2, mbcy = (n.By + n.Cy) / 2;
        double mcax = (n.Cx + n.Ax) / 2, mcay = (n.Cy + n.Ay) / 2;
        return new[] {
            new PNode { Ax = n.Ax, Ay = n.Ay, Bx = mabx, By = maby, Cx = mcax, Cy = mcay },
            new PNode { Ax = mabx, Ay = maby, Bx = n.Bx, By = n.By, Cx = mbcx, Cy = mbcy },
            new PNode { Ax = mbcx, Ay = mbcy, Bx = n.Cx, By = n.Cy, Cx = mcax, Cy = mcay },
            new PNode { Ax = mabx, Ay = maby, Bx = mbcx, By = mbcy, Cx = mcax, Cy = mcay } };
    }
}
/// <summary>Why an apply was refused or what it wrote.</summary>
public sealed class TextPaintResult
{
    /// <summary>The painted mesh, when the apply went through.</summary>
    public Mesh Mesh;
    public int Painted;
    /// <summary>How wide and tall the text set out flat, in millimetres.</summary>
    public double WidthMm, HeightMm;
    /// <summary>Why the text was not painted, when it was not.</summary>
    public string Refused;
}

/// <summary>Paints text onto a mesh in one of the printer's filaments: the text's outline is projected along a
/// direction onto the faces that look against it, and every face it covers has its paint tree re-encoded.</summary>
public static class TextPaint
{
    /// <summary>The installed font families, cached once.</summary>
    private static readonly System.Lazy<string[]> Installed = new(() => System.Drawing.FontFamily.Families.Select(f => f.Name).ToArray());

    /// <summary>The outline of the text in the font named, scaled so a capital H is the height given and
    /// centred on its own box.</summary>
    public static PathsD Outline(string text, string font, double heightMm, bool bold = false)
    {
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        using var f = FindFamily(font);
        var style = bold && f.IsStyleAvailable(System.Drawing.FontStyle.Bold) ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
        // The glyphs are laid out at 1000 units so the flattening tolerance of 0.5 is fine next to
        // their size; the scale below brings them to millimetres.
        path.AddString(text, f, (int)style, 1000f, new System.Drawing.PointF(0, 0), System.Drawing.StringFormat.GenericTypographic);
        path.Flatten(new System.Drawing.Drawing2D.Matrix(), 0.5f);
        // The scale is the height of capital H in the font - the height of the text whatever runs on the
        // ascenders or hangs on the descenders, and a height of one character would scale the same text
        // differently depending on which letters were in it.
        double unit;
        using (var h = new System.Drawing.Drawing2D.GraphicsPath()) { h.AddString("H", f, (int)style, 1000f, new System.Drawing.PointF(0, 0), System.Drawing.StringFormat.GenericTypographic); unit = h.GetBounds().Height; }
        if (unit <= 0) unit = path.GetBounds().Height;
        if (unit <= 0) throw new ArgumentException("the font \"" + f.Name + "\" has no outline for this text");
        double scale = heightMm / unit;
        var pts = path.PathPoints; var types = path.PathTypes;
        var contours = new PathsD();
        PathD cur = null;
        for (int i = 0; i < pts.Length; i++)
        {
            // The low three bits equal to 0 mark a figure's start point, and bit 0x80 closes the
            // figure. Figures with fewer than three points are dropped.
            if ((types[i] & 7) == 0)
            {
                if (cur != null && cur.Count > 2) contours.Add(cur);
                cur = new PathD();
            }
            // Y is negated because GDI+ counts down the page, so the text's y runs up.
            cur.Add(new PointD(pts[i].X * scale, -pts[i].Y * scale));
            if ((types[i] & 0x80) != 0) { if (cur.Count > 2) contours.Add(cur); cur = null; }
        }
        if (cur != null && cur.Count > 2) contours.Add(cur);
        // The contours are unioned into a single set under the even-odd rule, so a letter's inner
        // contours stay holes and abutting letters join.
        var unified = Clipper.Union(contours, null, FillRule.EvenOdd, 4);
        var bb = Clipper.GetBounds(unified);
        double cx = (bb.left + bb.right) / 2, cy = (bb.top + bb.bottom) / 2;
        return Clipper.TranslatePaths(unified, -cx, -cy); // centred on the outline's own box
    }

    /// <summary>The installed family of the name given, matched without regard to case; Arial when no name is given.</summary>
    private static System.Drawing.FontFamily FindFamily(string name)
    {
        if (!string.IsNullOrWhiteSpace(name))
            foreach (var n in Installed.Value)
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return new System.Drawing.FontFamily(n);
        // A name given but not installed is refused and never falls back to Arial.
        if (!string.IsNullOrWhiteSpace(name)) throw new ArgumentException("no installed font is called \"" + name + "\"");
        return new System.Drawing.FontFamily("Arial");
    }

    /// <summary>Writes text onto faces of a mesh as paint of the state given. <paramref name="letters"/> is the
    /// text's outline in millimetres about the centre of its own box; <paramref name="anchor"/> is where that
    /// centre sits; <paramref name="dir"/> is the direction the text is projected along, and <paramref name="up"/>
    /// the direction up the text. Faces turned against the projection that the text covers, and that nothing in
    /// front of them hides, are re-encoded; every other face keeps its paint.</summary>
    public static TextPaintResult Apply(Mesh m, PathsD letters, double[] anchor, double[] dir, double[] up,
        int state, double minEdgeMm = 0.1)
    {
        // The same object is returned on refusal (holding the untouched mesh) and on success,
        // where Refused stays null.
        var result = new TextPaintResult { Mesh = m };
        var d = G3.Norm(dir);
        // Up is made perpendicular to the projection. For a view along -z with up +y, r = d × u
        // comes out as +x, so the text reads unmirrored from the side it is projected from.
        var u = G3.Sub(up, G3.Mul(d, G3.Dot(up, d)));
        if (G3.Dot(u, u) < 1e-12) { result.Refused = "the text's up runs along the projection"; return result; }
        u = G3.Norm(u);
        var r = G3.Cross(d, u);
        var bb = Clipper.GetBounds(letters);
        result.WidthMm = bb.right - bb.left; result.HeightMm = bb.bottom - bb.top;

        // The outline rastered at a quarter of the shortest edge, or coarser where the text is large.
        bool[] mask = Raster(letters, bb, minEdgeMm / 4, out double px, out int W, out int H);
        System.Func<double, double, bool> inText = (x, y) =>
        {
            // Column i and row j count from the outline's least x and y, matching Raster's cell
            // centres.
            int i = (int)Math.Floor((x - bb.left) / px), j = (int)Math.Floor((y - bb.top) / px);
            return i >= 0 && j >= 0 && i < W && j < H && mask[j * W + i];
        };
        // The raster's own occupancy, summed for rectangle queries.
        var sat = new int[(W + 1) * (H + 1)];
        // Summed-area table with a zero first row and column. Each entry counts the set cells
        // above and to the left, inclusive.
        for (int j = 0; j < H; j++)
            for (int i = 0; i < W; i++)
                sat[(j + 1) * (W + 1) + i + 1] = (mask[j * W + i] ? 1 : 0) + sat[j * (W + 1) + i + 1] + sat[(j + 1) * (W + 1) + i] - sat[j * (W + 1) + i];
        // Whether a box in the text's plane holds the outline's edge: some cells set but not all, or any set
        // while the box reaches past the raster.
        System.Func<double, double, double, double, bool> edgeIn = (x0, y0, x1, y1) =>
        {
            int i0 = Math.Max(0, (int)Math.Floor((x0 - bb.left) / px)), i1 = Math.Min(W - 1, (int)Math.Floor((x1 - bb.left) / px));
            int j0 = Math.Max(0, (int)Math.Floor((y0 - bb.top) / px)), j1 = Math.Min(H - 1, (int)Math.Floor((y1 - bb.top) / px));
            if (i0 > i1 || j0 > j1) return false;
            // Inclusion-exclusion over the table gives the set cells in the clamped box.
            long set = sat[(j1 + 1) * (W + 1) + i1 + 1] - sat[j0 * (W + 1) + i1 + 1] - sat[(j1 + 1) * (W + 1) + i0] + sat[j0 * (W + 1) + i0], all = (long)(i1 - i0 + 1) * (j1 - j0 + 1);
            bool outside = x0 < bb.left || x1 > bb.right || y0 < bb.top || y1 > bb.bottom;
            // Cells beyond the raster are clear, so a box reaching past it with any cell set must
            // cross the edge.
            return set > 0 && (set < all || outside);
        };

        var bvh = new TriBvh(m, 6); m.BBox(out var lo, out var hi);
        // far is longer than the mesh's diagonal, so rays start clear of the mesh.
        double far = Math.Sqrt(G3.Dist2(lo, hi)) + 1;
        // Faces the text does not touch keep their original path strings exactly; only faces
        // the text crosses are re-encoded.
        var paint = new Mesh();
        paint.V.AddRange(m.V); paint.T.AddRange(m.T);
        // P is padded with null so every face has an entry even when m.P is shorter.
        for (int k = 0; k < m.NT; k++) paint.P.Add(k < m.P.Count ? m.P[k] : null);
        for (int ft = 0; ft < m.NT; ft++)
        {
            var A = PaintRefs.Vtx(m, m.T[ft * 3]); var B = PaintRefs.Vtx(m, m.T[ft * 3 + 1]); var C = PaintRefs.Vtx(m, m.T[ft * 3 + 2]);
            // Faces whose winding normal does not point against the projection are skipped,
            // including those seen edge-on.
            if (G3.Dot(G3.Cross(G3.Sub(B, A), G3.Sub(C, A)), d) >= 0) continue;
            double s0 = double.MaxValue, s1 = double.MinValue, t0 = double.MaxValue, t1 = double.MinValue;
            foreach (var Q in new[] { A, B, C })
            {
                var s = G3.Sub(Q, anchor); double x = G3.Dot(s, r), y = G3.Dot(s, u);
                if (x < s0) s0 = x; if (x > s1) s1 = x; if (y < t0) t0 = y; if (y > t1) t1 = y;
            }
            // This rejects faces whose box in the text's plane misses the outline's box.
            if (s1 < bb.left || s0 > bb.right || t1 < bb.top || t0 > bb.bottom) continue;

            int tt = ft;
            var oldS = paint.P[ft] != null ? PaintGeo.Parse(paint.P[ft]) : null;
            bool any = false;
            // The state a point of the face takes, given in the face's own coordinates: the text's where the
            // text covers it, the old paint elsewhere.
            System.Func<double, double, int> pr = (fu, fv) =>
            {
                var q = G3.Add(A, G3.Add(G3.Mul(G3.Sub(B, A), fu), G3.Mul(G3.Sub(C, A), fv)));
                var s = G3.Sub(q, anchor);
                double x = G3.Dot(s, r), y = G3.Dot(s, u);
                // A face with no old paint counts as state 0 everywhere.
                int prev = oldS != null ? PaintGeo.ColorAt(oldS, fu, fv) : 0;
                if (!inText(x, y)) return prev;
                // A point another face hides from the projection keeps its old paint.
                double z = G3.Dot(s, d) + far;
                // The ray starts on a plane far in front of everything along -d and runs to just
                // past q. If it first strikes another face more than 1e-5 × far short of q, the
                // point is hidden. The tolerance keeps neighbours at shared edges from hiding each
                // other.
                if (bvh.Raycast(G3.Sub(q, G3.Mul(d, z)), d, z + 1e-6 * far, out double rt, null) != tt && z - rt > 1e-5 * far) return prev;
                // any is set only when some sample really takes the text, so a face whose box
                // overlaps but gets no text keeps its original string.
                any = true; return state;
            };
            // Whether a piece of the face splits further: where the text's edge crosses its box in the
            // text's plane, or where the old paint already changes within it.
            System.Func<double[], double[], double[], bool> split = (ta, tb, tc) =>
            {
                double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
                foreach (var pt in new[] { ta, tb, tc })
                {
                    var s = G3.Sub(G3.Add(A, G3.Add(G3.Mul(G3.Sub(B, A), pt[0]), G3.Mul(G3.Sub(C, A), pt[1]))), anchor);
                    double x = G3.Dot(s, r), y = G3.Dot(s, u);
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }
                if (edgeIn(x0, y0, x1, y1)) return true;
                return oldS != null && oldS.Kids != null && PaintGeo.Mixed(oldS, ta, tb, tc);
            };
            double size = Math.Sqrt(Math.Max(G3.Dist2(A, B), Math.Max(G3.Dist2(B, C), G3.Dist2(C, A))));
            var encoded = PaintGeo.Encode(pr, split, size, minEdgeMm, 14);
            // Painted counts faces re-encoded.
            if (any) { paint.P[ft] = encoded; result.Painted++; }
        }
        result.Mesh = paint;
        return result;
    }

    /// <summary>Rasters outlines by even-odd scanlines, a cell set where its centre lies inside; the pitch is
    /// held coarse enough that the raster stays within sixteen million cells.</summary>
    private static bool[] Raster(PathsD paths, RectD b, double px, out double size, out int W, out int H)
    {
        double w = b.right - b.left, h = b.bottom - b.top;
        // The pitch is raised so that w × h / px² stays at most 1.6e7. For a 400 × 400 mm outline
        // at 0.025 mm, that gives 0.1 mm and 4000 × 4000 cells.
        px = Math.Max(px, Math.Sqrt(w * h / 1.6e7));
        size = px;
        W = Math.Max(1, (int)Math.Ceiling(w / px));
        H = Math.Max(1, (int)Math.Ceiling(h / px));
        var cells = new bool[W * H];
        var xs = new List<double>();
        for (int j = 0; j < H; j++)
        {
            double y = b.top + (j + 0.5) * px;
            xs.Clear();
            foreach (var path in paths)
                for (int i = 0, k = path.Count - 1; i < path.Count; k = i++)
                {
                    double yi = path[i].y, yk = path[k].y;
                    // The half-open test counts a vertex on the scanline once and skips horizontal
                    // edges, so the division never sees yi == yk.
                    if (yi > y != yk > y) xs.Add(path[i].x + (y - yi) / (yk - yi) * (path[k].x - path[i].x));
                }
            xs.Sort();
            for (int n = 0; n + 1 < xs.Count; n += 2)
            {
                // Cell i has its centre at left + (i + 0.5) px. The ceiling and floor pick the
                // first and last centres between a pair of sorted crossings, which gives the
                // even-odd spans.
                int i0 = Math.Max(0, (int)Math.Ceiling((xs[n] - b.left) / px - 0.5));
                int i1 = Math.Min(W - 1, (int)Math.Floor((xs[n + 1] - b.left) / px - 0.5));
                for (int i = i0; i <= i1; i++) cells[j * W + i] = true;
            }
        }
        return cells;
    }
}
