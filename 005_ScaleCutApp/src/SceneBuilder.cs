/*
 * Builds frozen WPF 3-D models for a scene view. Build walks every triangle of each item's mesh,
 * moves its corners into scene space with the item's Xf, and widens a bounding box. It then snaps
 * corners to a grid of cellMm so nearby vertices are shared, and drops triangles that collapse
 * within a cell. The kept triangles are sorted by extruder, and each extruder becomes one coloured
 * GeometryModel3D. The other helpers each build one standalone primitive with its own material:
 * quads, rectangles, outlines, tubes and capped cylinders. All of them draw both faces and are
 * frozen before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Cytaren.Core;

namespace ScaleCut.App;

/// <summary>3-D scene construction. Meshes merge into ONE group per extruder with
/// spatially de-duplicated vertices; triangles that collapse within one cell are dropped.</summary>
public static class SceneBuilder
{
    /// <summary>
    /// Returns the fallback for a null or empty string or one the converter rejects. Longer strings
    /// are cut to seven characters, so "#RRGGBBAA" is read as "#RRGGBB" and any trailing alpha is
    /// ignored.
    /// </summary>
    public static Color ParseColor(string? hex, Color fallback)
    {
        try
        {
            return string.IsNullOrEmpty(hex) ? fallback
                : (Color)ColorConverter.ConvertFromString(hex.Length > 7 ? hex[..7] : hex);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Turns a point into one long per grid cell. Each floored cell index is offset by 2^20 so it
    /// fits in 21 unsigned bits. Example: cell 0.5 and p=(1.2,-0.3,4.0) give cells 2, -1 and 8,
    /// which become 1048578, 1048575 and 1048584.
    /// </summary>
    static long Key(double[] p, double cell)
    {
        // 21 bits each; the +1048576 offset keeps negative cells positive
        long a = (long)Math.Floor(p[0] / cell) + 1048576, b = (long)Math.Floor(p[1] / cell) + 1048576, c = (long)Math.Floor(p[2] / cell) + 1048576;
        // a fills bits 42–62, b bits 21–41 and c bits 0–20. Distinct cells get distinct keys while
        // each index stays within −2^20..2^20−1.
        return (a << 42) | (b << 21) | c;
    }

    /// <summary>Model3DGroup, one GeometryModel per extruder.</summary>
    public static Model3DGroup Build(IEnumerable<SceneItem> items, double cellMm,
        string?[]? colors, out double[] mn, out double[] mx)
    {
        // Maps an extruder number to the Group that collects its shared vertices and indices.
        var byExt = new Dictionary<int, Group>();
        // The bounds start at ±1e30 so the first corner replaces them. If no triangles are seen,
        // the caller gets these sentinels back.
        mn = new[] { 1e30, 1e30, 1e30 };
        mx = new[] { -1e30, -1e30, -1e30 };

        foreach (var li in items)
        {
            var m = li.Mesh;
            var v = m.V;
            var t = m.T;
            for (int i = 0; i < m.NT; i++)
            {
                // Each corner's three coordinates are read from V at offset 3 × its index in T and
                // transformed first, so snapping and bounds work in scene space.
                double[] a = li.Xf(new[] { v[3 * t[3 * i]], v[3 * t[3 * i] + 1], v[3 * t[3 * i] + 2] });
                double[] b = li.Xf(new[] { v[3 * t[3 * i + 1]], v[3 * t[3 * i + 1] + 1], v[3 * t[3 * i + 1] + 2] });
                double[] c = li.Xf(new[] { v[3 * t[3 * i + 2]], v[3 * t[3 * i + 2] + 1], v[3 * t[3 * i + 2] + 2] });
                // The bounds are updated before the collapse check, so triangles dropped below
                // still count towards mn and mx.
                for (int k = 0; k < 3; k++) { mn[k] = Math.Min(mn[k], Math.Min(a[k], Math.Min(b[k], c[k]))); mx[k] = Math.Max(mx[k], Math.Max(a[k], Math.Max(b[k], c[k]))); }
                long ka = Key(a, cellMm), kb = Key(b, cellMm), kc = Key(c, cellMm);
                // Two corners in one cell would share a single snapped vertex, leaving a
                // degenerate triangle, so the face is skipped.
                if (ka == kb || kb == kc || ka == kc) continue;

                // Faces with a paint source take its dominant extruder; caps, holes and '@' faces
                // fall back to the item's own extruder.
                string? src = m.P[i];
                // Zero means "no paint extruder". A Dominant result of 0 falls through to the
                // item's own extruder, as an unpainted face does.
                int ext = 0;
                if (src is not null && !src.StartsWith("CAP") && src != "HOLE" && src[0] != '@')
                    ext = Paint.Dominant(src);
                if (ext == 0) ext = li.Extruder;
                // Groups are created lazily, so only extruders that receive at least one triangle
                // produce a model.
                if (!byExt.TryGetValue(ext, out var gp)) byExt[ext] = gp = new Group();
                // De-duplication happens per group, so a cell shared by two extruders gets a
                // vertex in each.
                gp.Idx.Add(Index(gp, ka, a)); gp.Idx.Add(Index(gp, kb, b)); gp.Idx.Add(Index(gp, kc, c));
            }
        }

        var group = new Model3DGroup();
        // One GeometryModel3D is made per extruder, in dictionary enumeration order.
        foreach (var kv in byExt)
        {
            var geo = new MeshGeometry3D { Positions = kv.Value.Pts, TriangleIndices = kv.Value.Idx };
            geo.Freeze();
            // Extruder numbers index colors from 1: extruder 3 reads colors[2]. Zero, a number
            // past the array, a null array or an unparsable entry all give grey (150,150,160).
            var col = ParseColor(colors is not null && kv.Key - 1 < colors.Length && kv.Key >= 1 ? colors[kv.Key - 1] : null,
                                 Color.FromRgb(150, 150, 160));
            var mat = new MaterialGroup();
            mat.Children.Add(new DiffuseMaterial(new SolidColorBrush(col)));
            // A faint white specular layer (alpha 60, power 30) adds a highlight over the diffuse
            // colour.
            mat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), 30));
            mat.Freeze();
            var gm = new GeometryModel3D(geo, mat) { BackMaterial = mat };  // render BOTH sides, same material
            gm.Freeze();
            group.Children.Add(gm);
        }
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Returns the vertex slot for a cell, appending the point if the cell is new. The first point
    /// seen in a cell becomes the position used by every later corner that snaps there.
    /// </summary>
    static int Index(Group g, long key, double[] p)
    {
        if (!g.Map.TryGetValue(key, out int i)) { i = g.Pts.Count; g.Map[key] = i; g.Pts.Add(new Point3D(p[0], p[1], p[2])); }
        return i;
    }

    /// <summary>
    /// Per-extruder buffers: Pts and Idx go straight into a MeshGeometry3D, and Map links a cell
    /// key to its index in Pts.
    /// </summary>
    sealed class Group
    {
        public Point3DCollection Pts = new();
        public Int32Collection Idx = new();
        public Dictionary<long, int> Map = new();
    }

    /// <summary>A single (planar) quad as its own model with its own colour.</summary>
    public static GeometryModel3D Quad(Point3D a, Point3D b, Point3D c, Point3D d, Color col)
    {
        // Two triangles, 0-1-2 and 0-2-3, fan from corner a, so the corners must be given in order
        // around the perimeter.
        var g = new MeshGeometry3D();
        g.Positions.Add(a); g.Positions.Add(b); g.Positions.Add(c); g.Positions.Add(d);
        g.TriangleIndices.Add(0); g.TriangleIndices.Add(1); g.TriangleIndices.Add(2);
        g.TriangleIndices.Add(0); g.TriangleIndices.Add(2); g.TriangleIndices.Add(3);
        g.Freeze();
        var mat = new MaterialGroup();
        mat.Children.Add(new DiffuseMaterial(new SolidColorBrush(col)));
        // Colours that are not fully opaque get an emissive layer in the same colour, which
        // brightens them regardless of scene lighting.
        if (col.A < 255) mat.Children.Add(new EmissiveMaterial(new SolidColorBrush(col)));
        mat.Freeze();
        var gm = new GeometryModel3D(g, mat) { BackMaterial = mat };  // visible from behind
        gm.Freeze();
        return gm;
    }

    /// <summary>A hexagonal tube along a closed loop of 3-D points, its cross-section spanned by the loop normal and the radial direction normal × tangent.</summary>
    public static GeometryModel3D Tube(Point3D[] loop, Vector3D normal, double radius, Color col)
    {
        // Builds one six-point ring per loop point, then joins each ring to the next, including
        // the last ring back to the first.
        int n = loop.Length;
        var g = new MeshGeometry3D();
        const int k = 6;                                              // hexagonal cross-section
        var pt = new Point3DCollection(n * k);
        var ti = new Int32Collection(n * k * 6);
        normal.Normalize();
        for (int i = 0; i < n; i++)
        {
            // The tangent is the central difference of the two neighbours, with wrap-around
            // because the loop is closed.
            var t = loop[(i + 1) % n] - loop[(i + n - 1) % n];        // local tangent
            var w = Vector3D.CrossProduct(normal, t);                 // first radial direction
            // If the tangent is zero or parallel to normal, the cross product vanishes. A fixed
            // skew vector then gives some perpendicular instead.
            if (w.LengthSquared < 1e-18) w = Vector3D.CrossProduct(normal, new Vector3D(1, 0.37, 0.11));
            w.Normalize();
            for (int j = 0; j < k; j++)
            {
                double th = 2 * Math.PI * j / k;
                // Ring point j sits at angle 60°·j in the plane spanned by w and the unit normal.
                pt.Add(loop[i] + w * (radius * Math.Cos(th)) + normal * (radius * Math.Sin(th)));
            }
        }
        for (int i = 0; i < n; i++)
        {
            int n2 = (i + 1) % n;
            for (int j = 0; j < k; j++)
            {
                int j2 = (j + 1) % k;
                // Vertex index is ring × 6 + slot. For i=2, j=5: a=17, b=12 (j2 wraps to 0), c2=23
                // and d=18, forming the quad a-c2-d-b.
                int a = i * k + j, b = i * k + j2, c2 = n2 * k + j, d = n2 * k + j2;
                ti.Add(a); ti.Add(c2); ti.Add(d); ti.Add(a); ti.Add(d); ti.Add(b);
            }
        }
        g.Positions = pt; g.TriangleIndices = ti; g.Freeze();
        var mgp = new MaterialGroup();
        mgp.Children.Add(new DiffuseMaterial(new SolidColorBrush(col)));
        // The emissive layer is the tube colour at alpha 150, keeping the tube bright on its
        // shadowed side.
        mgp.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(150, col.R, col.G, col.B))));
        mgp.Freeze();
        var tube = new GeometryModel3D(g, mgp) { BackMaterial = mgp };
        tube.Freeze();
        return tube;
    }
    /// <summary>A tube along an OPEN (or closed) polyline of points, its cross-section carried along the direction of travel.</summary>
    public static GeometryModel3D TubeAlong(IList<Point3D> line, bool closed, double radius, Color col)
    {
        int n = line.Count;
        var g = new MeshGeometry3D();
        const int ns = 6;                                             // hexagonal cross-section
        var pt = new Point3DCollection(n * ns); var ti = new Int32Collection(n * ns * 6);
        // fwd keeps the last usable direction, so repeated points reuse it. A single point gets
        // +X.
        var fwd = new Vector3D(1.0, 0, 0);                            // the previous edge direction (for the ends and the degenerate cases)
        Vector3D w = new();
        for (int i = 0; i < n; i++)
        {
            // At an open end the missing neighbour is replaced by the point itself, giving a
            // one-sided difference.
            var t = (closed || i < n - 1 ? line[(i + 1) % n] : line[i]) - (closed || i > 0 ? line[(i + n - 1) % n] : line[i]);
            if (t.LengthSquared > 1e-18) { t.Normalize(); fwd = t; }
            // Removes the part of the previous radial vector that lies along the new direction.
            // This carries the ring forward with as little twist as possible.
            w -= fwd * Vector3D.DotProduct(w, fwd);                   // parallel-transport the radial ring along the ACTUAL travel direction
            // On the first point w is still zero, as it is whenever w lines up with fwd. A
            // perpendicular is then made from Z, or from X when fwd is close to Z.
            if (w.LengthSquared < 1e-9) w = Vector3D.CrossProduct(fwd, Math.Abs(fwd.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            w.Normalize(); var wy = Vector3D.CrossProduct(fwd, w);
            for (int j = 0; j < ns; j++)
            {
                double th = 2 * Math.PI * j / ns;
                pt.Add(line[i] + w * (radius * Math.Cos(th)) + wy * (radius * Math.Sin(th)));
            }
        }
        // An open polyline of n points has n−1 segments. Closing it adds the segment from the last
        // ring back to the first.
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            int n2 = (i + 1) % n;
            for (int j = 0; j < ns; j++)
            {
                int j2 = (j + 1) % ns;
                int a = i * ns + j, b = i * ns + j2, c2 = n2 * ns + j, d = n2 * ns + j2;
                ti.Add(a); ti.Add(c2); ti.Add(d); ti.Add(a); ti.Add(d); ti.Add(b);
            }
        }
        g.Positions = pt; g.TriangleIndices = ti; g.Freeze();
        var mgq = new MaterialGroup();
        mgq.Children.Add(new DiffuseMaterial(new SolidColorBrush(col)));
        mgq.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(150, col.R, col.G, col.B))));
        mgq.Freeze();
        var tube = new GeometryModel3D(g, mgq) { BackMaterial = mgq };
        tube.Freeze();
        return tube;
    }

    /// <summary>A closed 18-sided cylinder from one point to another, with both end caps.</summary>
    public static GeometryModel3D Cylinder(Point3D a, Point3D b, double radius, Color col)
    {
        var axis = b - a;
        // Coincident end points would give a zero axis, so the axis falls back to +Z.
        if (axis.LengthSquared < 1e-18) axis = new Vector3D(0, 0, 1);
        axis.Normalize();
        // u and v form an orthonormal pair perpendicular to the axis. X is used instead of Z when
        // the axis is close to Z.
        var u = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
        u.Normalize(); var v = Vector3D.CrossProduct(axis, u);
        const int n = 18;                                            // cross-section sides
        var pt = new Point3DCollection(2 * n + 2); var ti = new Int32Collection();
        for (int i = 0; i < n; i++)
        {
            double th = 2 * Math.PI * i / n;
            var r = u * (radius * Math.Cos(th)) + v * (radius * Math.Sin(th));
            // Rim points are interleaved: even indices lie around a and odd ones around b.
            pt.Add(a + r); pt.Add(b + r);
        }
        pt.Add(a); pt.Add(b);
        // The two centre points follow the 36 rim points and serve as hubs for the cap fans.
        int ca = 2 * n, cb = 2 * n + 1;
        for (int i = 0; i < n; i++)
        {
            // i1 wraps to 0, so the last side quad and cap wedge join back to the first.
            int i0 = 2 * i, i1 = 2 * ((i + 1) % n);
            ti.Add(i0); ti.Add(i1); ti.Add(i1 + 1);                  // the side, quad by quad
            ti.Add(i0); ti.Add(i1 + 1); ti.Add(i0 + 1);
            // The two caps fan from their centres in opposite windings, so both face outward.
            ti.Add(ca); ti.Add(i1); ti.Add(i0);                      // its two end caps
            ti.Add(cb); ti.Add(i0 + 1); ti.Add(i1 + 1);
        }
        var geo = new MeshGeometry3D { Positions = pt, TriangleIndices = ti };
        geo.Freeze();
        var mat = new MaterialGroup();
        mat.Children.Add(new DiffuseMaterial(new SolidColorBrush(col)));
        mat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 30));
        mat.Freeze();
        var gm = new GeometryModel3D(geo, mat) { BackMaterial = mat };  // both faces, whichever way the view faces
        gm.Freeze();
        return gm;
    }

    /// <summary>
    /// Makes an axis-aligned rectangle at height z0, with corners wound counter-clockwise as seen
    /// from +Z.
    /// </summary>
    public static GeometryModel3D Rect(double x0, double y0, double x1, double y1, double z0, Color col)
        => Quad(new Point3D(x0, y0, z0), new Point3D(x1, y0, z0), new Point3D(x1, y1, z0), new Point3D(x0, y1, z0), col);

    /// <summary>Outline rectangle = four thin bars (a flat surface has no thickness on its own).</summary>
    public static Model3DGroup Outline(double x0, double y0, double x1, double y1, double z0, double w, Color col)
    {
        // Each bar lies inside the rectangle and is w wide. Bars overlap in the four w×w corner
        // squares.
        var g = new Model3DGroup();
        g.Children.Add(Rect(x0, y0, x1, y0 + w, z0, col));
        g.Children.Add(Rect(x0, y1 - w, x1, y1, z0, col));
        g.Children.Add(Rect(x0, y0, x0 + w, y1, z0, col));
        g.Children.Add(Rect(x1 - w, y0, x1, y1, z0, col));
        g.Freeze();
        return g;
    }
}
