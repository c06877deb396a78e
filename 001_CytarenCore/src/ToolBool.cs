/*
 * Wraps Manifold library solid handles so that meshes and generated tool shapes can be combined by
 * union, subtraction and intersection, then turned back into paintable meshes. FromMesh and Tool
 * each give a solid a Manifold original id and record what that id stands for in a per-thread
 * Sources table: a source mesh, or a tool's paint. Booleans, transforms and splits only pass
 * native handles along. ToMesh reads each output run's original id, looks it up in Sources, and
 * gives every triangle a paint: kept as-is when the triangle survived whole, carried as a corner
 * reference when it was split, or re-found through a spatial grid when the face id no longer fits.
 * Sources must be registered on the same thread that later calls ToMesh, and the last call's
 * statistics are kept per thread.
 */
using System.Runtime.InteropServices;

namespace Cytaren.Core;

/// <summary>A closed solid held by the Manifold library: booleans between meshes and tool shapes.</summary>
public sealed class Solid : IDisposable
{
    /// <summary>
    /// Native manifold handle owned by this instance; it is zero once freed, and H refuses to hand
    /// out a zero handle.
    /// </summary>
    nint h;

    // What a Manifold original id traces back to: a source mesh, with a
    // spatial grid built lazily and cached per instance, or a tool's paint.
    sealed class Source
    {
        /// <summary>
        /// Set only by FromMesh; tool sources leave it null, and ToMesh uses that null to count a
        /// run's triangles as Tool.
        /// </summary>
        public Mesh Mesh;

        // The solid's paint when it IS the tool Solid (Box, Cylinder, Extrude,
        // LevelSet): its faces trace back here. Mesh-backed sources leave it
        // null and take their triangles' own paint.
        public string Paint;
        /// <summary>
        /// Built on first use of Grid, which happens only when a triangle's face id fails the
        /// distance test, so sources that never need retracing never pay for the grid.
        /// </summary>
        TriGrid grid;
        public TriGrid Grid => grid ??= new(Mesh);

        /// <summary>
        /// A value of -1 means not yet computed; the first Tol read fills it in.
        /// </summary>
        double tol = -1;

        // A small band relative to the mesh size, for telling whether a point
        // lies on a source triangle.
        public double Tol
        {
            get
            {
                if (tol >= 0) return tol;
                Mesh.BBox(out var lo, out var hi);
                // The band grows with the bounding-box diagonal. For a diagonal of 100 it is 1e-4
                // + 1e-9, and that value is cached for later reads.
                return tol = 1e-6 * Math.Sqrt(G3.Dist2(lo, hi)) + 1e-9;
            }
        }

        // Distance from p to source triangle t.
        public double Dist(int t, double[] p)
        {
            var m = Mesh;
            // Each triangle takes three consecutive entries of T, and those are vertex indices
            // read through PaintRefs.Vtx.
            var (a, b, c) = (PaintRefs.Vtx(m, m.T[3 * t]),
                             PaintRefs.Vtx(m, m.T[3 * t + 1]),
                             PaintRefs.Vtx(m, m.T[3 * t + 2]));
            return Math.Sqrt(G3.Dist2(G3.ClosestPtPointTriangle(p, a, b, c), p));
        }
    }

    /// <summary>
    /// ThreadStatic, so each thread has its own table, keyed by Manifold original id; it is created
    /// lazily through Sources because a field initializer would run on one thread only.
    /// </summary>
    [ThreadStatic] static Dictionary<int, Source> sources;
    static Dictionary<int, Source> Sources => sources ??= new();

    // Forget every source registered on this thread.
    public static void ResetSources() => Sources.Clear();

    /// <summary>A look at how the last ToMesh resolved each triangle's paint - per thread.</summary>
    public static TraceStats LastTrace => last;
    /// <summary>
    /// Replaced at the end of each successful ToMesh on this thread; it stays null until the first
    /// one.
    /// </summary>
    [ThreadStatic] static TraceStats last;

    /// <summary>Which source triangle each kept output triangle came from - per thread.</summary>
    public static KeptMap LastKept => lastKept;
    /// <summary>
    /// Replaced together with last; a failed ToMesh leaves both holding the previous result.
    /// </summary>
    [ThreadStatic] static KeptMap lastKept;

    /// <summary>
    /// Per-triangle counters from one ToMesh call.
    /// </summary>
    public sealed class TraceStats
    {
        /// <summary>
        /// A Retraced triangle also counts toward Split, because after retracing it goes through
        /// the split path. An Unmatched triangle counts toward no other field.
        /// </summary>
        public int Kept, Split, Tool, Unknown;

        /// <summary>Face id led away from the triangle, but the grid found its source.</summary>
        public int Retraced;

        /// <summary>Not found at all - the face id's paint is used, flattened.</summary>
        public int Unmatched;
    }

    /// <summary>Output triangle -> its source triangle, -1 where it was not kept whole.</summary>
    public sealed class KeptMap { public Mesh[] Source; public int[] Triangle; }

    /// <summary>Uniform grid over a source mesh's triangles, for finding the
    /// source triangle nearest a point when the face id no longer leads there.</summary>
    sealed class TriGrid
    {
        readonly Mesh m;
        /// <summary>
        /// A triangle is listed under every cell its axis box overlaps, so one triangle can appear
        /// in several lists.
        /// </summary>
        readonly Dictionary<long, List<int>> cells = new();
        readonly double[] lo;
        readonly double cell;
        /// <summary>
        /// Computed with the same formula as Source.Tol, from the same mesh's bounding box.
        /// </summary>
        public readonly double Tol;

        public TriGrid(Mesh mesh)
        {
            m = mesh;
            m.BBox(out lo, out var hi);
            var span = Math.Sqrt((hi[0] - lo[0]) * (hi[0] - lo[0]) +
                                 (hi[1] - lo[1]) * (hi[1] - lo[1]) +
                                 (hi[2] - lo[2]) * (hi[2] - lo[2]));
            Tol = 1e-6 * span + 1e-9;                      // well below tessellation
            // Cells are about twice the span divided by the cube root of the triangle count, never
            // below 1e-6. For example, a span of 100 with 1000 triangles gives 100 / 10 * 2 = 20.
            cell = Math.Max(span / Math.Max(1, Math.Pow(m.NT, 1.0 / 3)) * 2, 1e-6);
            for (int t = 0; t < m.NT; t++)
            {
                Box(t, out var a, out var b);
                // Inclusive ranges, so a triangle lying exactly on a cell boundary is listed in
                // both neighbouring cells.
                for (long i = Idx(a[0], 0); i <= Idx(b[0], 0); i++)
                for (long j = Idx(a[1], 1); j <= Idx(b[1], 1); j++)
                for (long k = Idx(a[2], 2); k <= Idx(b[2], 2); k++)
                {
                    // Mixes the three cell indices into one key. Distinct cells can share a key,
                    // which only adds extra candidates, since Find measures each candidate's real
                    // distance.
                    var key = i * 73856093L ^ j * 19349663L ^ k * 83492791L;
                    if (!cells.TryGetValue(key, out var list)) cells[key] = list = new();
                    list.Add(t);
                }
            }
        }

        /// <summary>
        /// Floor keeps indices consistent below lo: a query reaching past the box gives negative
        /// indices, which simply find no cells.
        /// </summary>
        long Idx(double v, int k) => (long)Math.Floor((v - lo[k]) / cell);

        void Box(int t, out double[] a, out double[] b)
        {
            // The extreme starting values make the first corner replace both bounds.
            a = new[] { 1e30, 1e30, 1e30 }; b = new[] { -1e30, -1e30, -1e30 };
            for (int c = 0; c < 3; c++)
                for (int d = 0; d < 3; d++)
                {
                    // V is a flat x,y,z list, so a vertex's coordinate d sits at 3 * index + d.
                    var v = m.V[3 * m.T[3 * t + c] + d];
                    if (v < a[d]) a[d] = v;
                    if (v > b[d]) b[d] = v;
                }
        }

        // Distance from p to source triangle t - the one metric every query uses.
        public double Dist(int t, double[] p)
            => Math.Sqrt(G3.Dist2(G3.ClosestPtPointTriangle(p,
                PaintRefs.Vtx(m, m.T[3 * t]),
                PaintRefs.Vtx(m, m.T[3 * t + 1]),
                PaintRefs.Vtx(m, m.T[3 * t + 2])), p));

        /// <summary>The source triangle nearest the point whose normal points
        /// roughly along n, within the tolerance and then ten and a hundred
        /// times it; -1 if none.</summary>
        public int Find(double[] p, double[] n)
        {
            // Widens the search in three steps and returns as soon as one step finds any triangle,
            // so a nearer hit that only a wider band would reach is never compared with it.
            foreach (var scale in new[] { 1.0, 10, 100 })
            {
                var tol = Tol * scale;
                int best = -1;
                // Starting bestDist at the band keeps out anything farther away. Because the skip
                // test is strict, a later candidate at an equal distance replaces the earlier one.
                double bestDist = tol;
                // Scans every cell touched by the cube of half-width tol around p; a triangle
                // listed in several of those cells is simply measured again.
                for (long i = Idx(p[0] - tol, 0); i <= Idx(p[0] + tol, 0); i++)
                for (long j = Idx(p[1] - tol, 1); j <= Idx(p[1] + tol, 1); j++)
                for (long k = Idx(p[2] - tol, 2); k <= Idx(p[2] + tol, 2); k++)
                {
                    if (!cells.TryGetValue(i * 73856093L ^ j * 19349663L ^ k * 83492791L, out var list))
                        continue;
                    foreach (var t in list)
                    {
                        var d = Dist(t, p);
                        if (d > bestDist) continue;
                        var a = PaintRefs.Vtx(m, m.T[3 * t]);
                        var nt = G3.Cross(G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 1]), a),
                                          G3.Sub(PaintRefs.Vtx(m, m.T[3 * t + 2]), a));
                        var nl = Math.Sqrt(G3.Dot(nt, nt));
                        var ne = Math.Sqrt(G3.Dot(n, n));
                        // A degenerate triangle or a zero query normal has no direction to
                        // compare, so it is skipped rather than divided by.
                        if (nl < 1e-300 || ne < 1e-300) continue;
                        // A triangle turned more than about 46 degrees from n is skipped.
                        if (G3.Dot(nt, n) < 0.7 * nl * ne) continue;
                        bestDist = d;
                        best = t;
                    }
                }
                // Only a hit that passes both the distance and the normal test ends the search.
                if (best >= 0) return best;
            }
            return -1;
        }
    }

    /// <summary>
    /// Takes ownership of a handle that has already been allocated; callers stop deleting it
    /// themselves.
    /// </summary>
    Solid(nint handle) => h = handle;
    /// <summary>
    /// The finalizer frees the native solid when Dispose was never called.
    /// </summary>
    ~Solid() => Free();
    public void Dispose() { Free(); GC.SuppressFinalize(this); }
    void Free()
    {
        // Zeroing h makes a second Free, from Dispose or from the finalizer, a no-op.
        if (h != IntPtr.Zero) { N.manifold_delete_manifold(h); h = IntPtr.Zero; }
    }
    /// <summary>
    /// Every native call goes through H, so using a disposed Solid throws instead of passing a zero
    /// handle.
    /// </summary>
    nint H => h == IntPtr.Zero ? throw new ObjectDisposedException(nameof(Solid)) : h;

    /// <summary>
    /// Probes the native library with a cheap call. Failing to load it or to find the entry counts
    /// as unavailable, while other exceptions propagate.
    /// </summary>
    public static bool Available
    {
        get
        {
            try { return N.manifold_manifold_size() > 0; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }
    }

    /// <summary>
    /// Members take the values 0 upward in this order, and manifold_status results are read as
    /// these values, so the order has to stay as it is.
    /// </summary>
    enum Err { None, NonFinite, NotManifold, VertexOutOfBounds, PropertiesWrongLength,
               MissingPosition, MergeLengths, MergeOutOfBounds, TransformLength,
               RunIndexLength, FaceIdLength, InvalidConstruction, ResultTooLarge,
               InvalidTangents, Cancelled }
    /// <summary>
    /// Passed straight to the native boolean calls as 0, 1 and 2, so the order matters.
    /// </summary>
    public enum Op { Union, Subtract, Intersect }

    /// <summary>Mesh → Solid; throws SolidException if Manifold refuses the mesh.</summary>
    public static Solid FromMesh(Mesh m)
    {
        // A null or triangle-less mesh gives the empty solid, which is registered as a tool with
        // null paint rather than as a mesh source.
        if (m == null || m.NT == 0) return Empty();
        int nt = m.NT, nv = m.NV;
        // Vertices travel as three properties (x, y, z) each, matching the 3 passed as the
        // property count below.
        var verts = m.V.ToArray();
        var tris = new ulong[nt * 3];
        for (int i = 0; i < tris.Length; i++) tris[i] = (ulong)m.T[i];
        // Face ids are the source triangle indices, which lets ToMesh map output triangles back to
        // m's triangles.
        var ids = new ulong[nt];
        for (int i = 0; i < nt; i++) ids[i] = (ulong)i;

        // One reserved original id ties the output's runs back to this mesh;
        // face ids are the source triangle indices.
        var originals = new[] { N.manifold_reserve_ids(1) };
        var mesh = N.manifold_alloc_meshgl64();
        nint merged = 0, r = 0;
        // Pinned so that native code can read the id array through a raw pointer; the pin is
        // released in finally.
        var originalsHandle = GCHandle.Alloc(originals, GCHandleType.Pinned);
        try
        {
            var options = new MeshOptions
            {
                RunOriginalIds = originalsHandle.AddrOfPinnedObject(),
                RunOriginalIdsLength = 1,
            };
            N.manifold_meshgl64_w_options(mesh, verts, (nuint)nv, 3, tris, (nuint)nt, ref options);
            N.manifold_meshgl64_set_face_id(mesh, ids, (nuint)nt);
            // Manifold builds the solid from the merged copy; both mesh handles are deleted in
            // finally.
            merged = N.manifold_alloc_meshgl64();
            N.manifold_meshgl64_merge(merged, mesh);
            r = N.manifold_alloc_manifold();
            N.manifold_of_meshgl64(r, merged);
            // On failure the solid is deleted and r is zeroed before throwing, so finally does not
            // delete it a second time.
            var e = N.manifold_status(r);
            if (e != Err.None)
            {
                N.manifold_delete_manifold(r);
                r = 0;
                // For a not-manifold refusal the message counts m's open edges, to point at a
                // repair.
                throw new SolidException(e == Err.NotManifold
                    ? $"the mesh is not closed ({m.OpenEdges()} open or mismatched edges) - repair it first"
                    : $"Manifold refused the mesh: {e}");
            }
            var s = new Solid(r);
            // Ownership has moved to s, so finally must not delete r.
            r = 0;
            // Registered only after success. Each call reserves a new id, so building the same
            // mesh twice gives two entries that both point at it.
            Sources[(int)originals[0]] = new() { Mesh = m };
            return s;
        }
        finally
        {
            // Runs on both success and failure: it releases the pin and deletes the native mesh
            // buffers.
            originalsHandle.Free();
            N.manifold_delete_meshgl64(mesh);
            if (merged != 0) N.manifold_delete_meshgl64(merged);
            if (r != 0) N.manifold_delete_manifold(r);
        }
    }

    /// <summary>Whether Manifold accepts the mesh as a solid; why tells what it refused.</summary>
    public static bool IsSolid(Mesh m, out string why)
    {
        why = null;
        // The solid is disposed at once, but a successful check still registers m as a source on
        // this thread.
        try { using var _ = FromMesh(m); return true; }
        catch (SolidException e) { why = e.Message; return false; }
    }

    public static Solid Empty()
    {
        var x = N.manifold_alloc_manifold();
        // Tool deletes the handle it is given once it has made its own original copy.
        return Tool(N.manifold_empty(x), null);
    }

    /// <summary>An axis box as a Solid - the bounding-box stock.</summary>
    public static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1,
                            string paint = null)
    {
        // The cube starts at the origin (0 means not centred) and is then moved. For example,
        // Box(1,2,3, 4,6,8) makes a 3x4x5 cube and translates it to (1,2,3).
        var c = N.manifold_cube(N.manifold_alloc_manifold(), x1 - x0, y1 - y0, z1 - z0, 0);
        var out_ = N.manifold_translate(N.manifold_alloc_manifold(), c, x0, y0, z0);
        // The unmoved cube is no longer needed once the translated copy exists.
        N.manifold_delete_manifold(c);
        return Tool(out_, paint);
    }

    /// <summary>A Z-axis cylinder as a Solid: r0 at z=0, r1 at z=height, closed caps.</summary>
    public static Solid Cylinder(double height, double r0, double r1, int segments,
                                 string paint = null)
        => Tool(N.manifold_cylinder(N.manifold_alloc_manifold(), height, r0, r1, segments, 0), paint);

    /// <summary>Linear-extrude planar loops as a paintable Solid. Each loop is a flat x,y array.</summary>
    public static Solid Extrude(IList<double[]> loops, double height, string paint = null,
                                bool nonZero = false)
    {
        // No loops gives the empty solid.
        if (loops == null || loops.Count == 0) return Empty();
        var polys = Polygons(loops);
        // With even-odd, a loop nested inside another cuts a hole. With nonZero, the filled area
        // follows winding instead.
        var cs = N.manifold_cross_section_of_polygons(N.manifold_alloc_cross_section(), polys,
                                                      nonZero ? Fill.NonZero : Fill.EvenOdd);
        N.manifold_delete_polygons(polys);

        // Extrude takes polygons, so the filled cross section is turned back into polygons. These
        // reflect the fill rule rather than the raw loops.
        var section = N.manifold_cross_section_to_polygons(N.manifold_alloc_polygons(), cs);
        N.manifold_delete_cross_section(cs);

        // Zero slices and twist with a scale of 1 by 1 make a straight prism of the given height.
        var solid = N.manifold_extrude(N.manifold_alloc_manifold(), section, height, 0,
                                       0, 1, 1);
        N.manifold_delete_polygons(section);
        return Tool(solid, paint);
    }

    /// <summary>
    /// Passed to native code as 0 to 3, so the order has to stay as it is.
    /// </summary>
    enum Fill { EvenOdd, NonZero, Positive, Negative }

    /// <summary>Solid where sdf is negative, meshed along its zero crossing.</summary>
    public static Solid LevelSet(Func<double, double, double, double> sdf,
                                 double[] lo, double[] hi, double edge, string paint = null)
    {
        // Manifold takes positive values as inside, so the field is negated.
        N.Sdf f = (x, y, z, _) => -sdf(x, y, z);
        // The box bounds the region in which the field is sampled.
        var box = N.manifold_box(N.manifold_alloc_box(), lo[0], lo[1], lo[2], hi[0], hi[1], hi[2]);
        try
        {
            // edge sets the sampling spacing, and level 0 meshes the zero crossing of the negated
            // field.
            var m = N.manifold_level_set_seq(N.manifold_alloc_manifold(), f, box, edge, 0, -1,
                                             IntPtr.Zero);
            return Tool(m, paint);
        }
        finally
        {
            N.manifold_delete_box(box);
            // Keeps the delegate reachable until the native call has returned; without this the
            // collector could reclaim it while native code is still calling it.
            GC.KeepAlive(f);
        }
    }

    /// <summary>
    /// Each loop is a flat x,y array, so it holds Length / 2 points; a trailing odd value is
    /// dropped by the integer division.
    /// </summary>
    static nint Polygons(IList<double[]> loops)
    {
        var simple = new nint[loops.Count];
        for (int i = 0; i < loops.Count; i++)
        {
            var xy = loops[i];
            simple[i] = N.manifold_simple_polygon(N.manifold_alloc_simple_polygon(),
                                                  xy, (nuint)(xy.Length / 2));
        }
        var p = N.manifold_polygons(N.manifold_alloc_polygons(), simple, (nuint)simple.Length);
        // The simple polygon handles are deleted once the collection is built; the caller deletes
        // the returned handle.
        foreach (var s in simple) N.manifold_delete_simple_polygon(s);
        return p;
    }

    // Give the shape its own original id and register its paint under it, so
    // the faces it leaves in a boolean trace back to this tool.
    static Solid Tool(nint made, string paint)
    {
        // A fresh original id makes the faces this shape leaves in later booleans trace back to
        // its registered paint.
        var orig = N.manifold_as_original(N.manifold_alloc_manifold(), made);
        N.manifold_delete_manifold(made);
        var s = new Solid(orig) { ToolPaint = paint };
        // Check disposes and throws on failure before registration, so a failed shape leaves no
        // entry in Sources.
        Check(s, "building a shape");
        // A null paint is registered as well: the entry still has a null Mesh, so its faces count
        // as Tool with null paint.
        Sources[N.manifold_original_id(orig)] = new() { Paint = paint };
        return s;
    }

    /// <summary>The paint this tool solid was built with; carried through transforms.</summary>
    public string ToolPaint;

    /// <summary>
    /// Each boolean returns a new Solid; both inputs stay owned by the caller.
    /// </summary>
    public Solid Union(Solid b) => Bool(this, b, Op.Union);
    public Solid Minus(Solid b) => Bool(this, b, Op.Subtract);
    public Solid Intersect(Solid b) => Bool(this, b, Op.Intersect);

    public static Solid Bool(Solid a, Solid b, Op op)
    {
        // Check turns a native failure into a SolidException naming the operation.
        var r = new Solid(N.manifold_boolean(N.manifold_alloc_manifold(), a.H, b.H, op));
        Check(r, op.ToString().ToLowerInvariant());
        return r;
    }

    /// <summary>Order-independent multi-boolean. Faster and exacter than a left fold.</summary>
    public static Solid Batch(IList<Solid> all, Op op)
    {
        // An empty list gives the empty solid.
        if (all.Count == 0) return Empty();
        var vec = N.manifold_manifold_empty_vec(N.manifold_alloc_manifold_vec());
        try
        {
            // H throws on a disposed member before the batch runs; the vector is deleted in
            // finally either way.
            foreach (var m in all) N.manifold_manifold_vec_push_back(vec, m.H);
            var r = new Solid(N.manifold_batch_boolean(N.manifold_alloc_manifold(), vec, op));
            Check(r, "batch " + op.ToString().ToLowerInvariant());
            return r;
        }
        finally { N.manifold_delete_manifold_vec(vec); }
    }

    /// <summary>Affine transform by a column-major 3×4.</summary>
    public Solid Transform(double[] m) => new(N.manifold_transform(N.manifold_alloc_manifold(), H,
        m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11])) { ToolPaint = ToolPaint };

    /// <summary>Translate by a vector.</summary>
    public Solid Translate(double x, double y, double z) => new(
        N.manifold_translate(N.manifold_alloc_manifold(), H, x, y, z)) { ToolPaint = ToolPaint };

    /// <summary>Simplify within a tolerance, keeping ToolPaint.</summary>
    public Solid Simplify(double tolerance)
    {
        // Keeps ToolPaint; Check disposes the result and throws if simplifying failed.
        var s = new Solid(N.manifold_simplify(N.manifold_alloc_manifold(), H, tolerance))
        { ToolPaint = ToolPaint };
        Check(s, "simplifying");
        return s;
    }

    /// <summary>
    /// Splits along the plane with normal n and offset d into two new solids. The pieces do not
    /// keep ToolPaint.
    /// </summary>
    public Solid[] SplitByPlane(double[] n, double d)
    {
        var a = N.manifold_alloc_manifold();
        var b = N.manifold_alloc_manifold();
        N.manifold_split_by_plane(a, b, H, n[0], n[1], n[2], d);
        return new[] { new Solid(a), new Solid(b) };
    }

    /// <summary>All disjoint pieces of this solid.</summary>
    public List<Solid> Decompose()
    {
        // Each piece is fetched into a new handle owned by its Solid, and the vector itself is
        // deleted in finally. Pieces do not keep ToolPaint.
        var vec = N.manifold_decompose(N.manifold_alloc_manifold_vec(), H);
        try
        {
            int n = (int)N.manifold_manifold_vec_length(vec);
            var pieces = new List<Solid>(n);
            for (int i = 0; i < n; i++)
                pieces.Add(new(N.manifold_manifold_vec_get(
                    N.manifold_alloc_manifold(), vec, (nuint)i)));
            return pieces;
        }
        finally { N.manifold_delete_manifold_vec(vec); }
    }

    /// <summary>
    /// Nonzero from native code means empty.
    /// </summary>
    public bool IsEmpty => N.manifold_is_empty(H) != 0;
    public double Volume => N.manifold_volume(H);
    public double SurfaceArea => N.manifold_surface_area(H);
    public int Genus => N.manifold_genus(H);

    /// <summary>Triangle count.</summary>
    public int Triangles => (int)N.manifold_num_tri(H);

    /// <summary>The minimum separation between this solid and `other`, as
    /// Manifold measures it, searching no farther than `search`.</summary>
    public double MinGap(Solid other, double search) => N.manifold_min_gap(H, other.H, search);

    /// <summary>
    /// Disposes s before throwing, so the caller never receives a failed handle.
    /// </summary>
    static void Check(Solid s, string what)
    {
        var e = N.manifold_status(s.H);
        if (e != Err.None) { s.Dispose(); throw new SolidException($"Manifold failed {what}: {e}"); }
    }

    /// <summary>True when a 3x4 transform is within 1e-12 of the identity.</summary>
    static bool IsIdentity(double[] tf)
    {
        // Column-major 3x4: the first nine values are the identity's columns and the last three
        // are the translation.
        var I = new[] { 1d,0,0, 0,1,0, 0,0,1, 0,0,0 };
        for (int i = 0; i < 12; i++)
            if (Math.Abs(tf[i] - I[i]) > 1e-12) return false;
        return true;
    }

    // Three xyz corners through a column-major 3x4 transform.
    static double[] Apply(double[] tf, double[] g)
    {
        // Column c of the matrix is tf[3c..3c+2] and the translation is tf[9..11]. For example,
        // identity plus a translation of (5,0,0) moves the corner (1,2,3) to (6,2,3).
        var r = new double[9];
        for (int c = 0; c < 3; c++)
        {
            double x = g[3 * c], y = g[3 * c + 1], z = g[3 * c + 2];
            for (int k = 0; k < 3; k++)
                r[3 * c + k] = tf[k] * x + tf[3 + k] * y + tf[6 + k] * z + tf[9 + k];
        }
        return r;
    }

    // A split triangle's paint as a reference to its source triangle's corners,
    // moved by tf when the run was transformed. Null, CAP and HOLE pass as they
    // are; a paint that is already a reference is kept, or re-registered with
    // its stored corners moved by tf.
    static string Carry(string paint, Mesh sm, int f, double[] tf)
    {
        if (paint == null || paint.StartsWith("CAP") || paint == "HOLE") return paint;
        // A paint starting with '@' is an index into PaintRefs.
        if (paint[0] == '@')
        {
            if (tf == null) return paint;            // untransformed: the reference still holds
            // A new entry keeps the stored paint string and moves the stored corners by tf, so the
            // old reference stays valid for its other users.
            var idx = int.Parse(paint.Substring(1));
            return "@" + PaintRefs.Add(PaintRefs.Str[idx], Apply(tf, PaintRefs.Geo[idx]));
        }
        // Corners are taken in the source mesh's coordinates; tf then brings them to where the run
        // now sits.
        var g = new double[9];
        for (int c = 0; c < 3; c++)
        {
            int v = 3 * sm.T[3 * f + c];
            g[3 * c] = sm.V[v]; g[3 * c + 1] = sm.V[v + 1]; g[3 * c + 2] = sm.V[v + 2];
        }
        if (tf != null) g = Apply(tf, g);
        return "@" + PaintRefs.Add(paint, g);
    }

    /// <summary>True when two triangles have the same corners in the same
    /// winding, up to rotation.</summary>
    static bool SameTriangle(Mesh m, int t, Mesh s, int f)
    {
        // Compares with exact double equality, so any rounding makes the triangles different. Only
        // cyclic rotations are tried, never reversed order. For example, output corners B,C,A
        // match source corners A,B,C at rot = 1.
        for (int rot = 0; rot < 3; rot++)
        {
            bool same = true;
            for (int i = 0; i < 3 && same; i++)
            {
                int a = 3 * m.T[3 * t + i], b = 3 * s.T[3 * f + (i + rot) % 3];
                same = m.V[a] == s.V[b] && m.V[a + 1] == s.V[b + 1] && m.V[a + 2] == s.V[b + 2];
            }
            if (same) return true;
        }
        return false;
    }

    /// <summary>True when two triangles begin at the same corner.</summary>
    static bool SameFirstCorner(Mesh m, int t, Mesh s, int f)
    {
        int a = 3 * m.T[3 * t];
        int b = 3 * s.T[3 * f];
        // Exact equality of the first corner only.
        return m.V[a] == s.V[b] && m.V[a + 1] == s.V[b + 1] && m.V[a + 2] == s.V[b + 2];
    }

    /// <summary>The solid as a triangle mesh, each triangle's paint traced back
    /// to the source triangle or tool it came from.</summary>
    public Mesh ToMesh()
    {
        // Reads the solid's mesh data out of Manifold into managed arrays, then rebuilds a Mesh
        // with traced paint.
        var outp = N.manifold_get_meshgl64(N.manifold_alloc_meshgl64(), H);
        try
        {
            // Vertices have np properties each, and the first three are the position.
            int np = (int)N.manifold_meshgl64_num_prop(outp);
            // Each array is sized from its length query and filled only when non-empty.
            var pv = new double[(int)N.manifold_meshgl64_vert_properties_length(outp)]; if (pv.Length != 0) N.manifold_meshgl64_vert_properties(pv, outp);
            var tri = new ulong[(int)N.manifold_meshgl64_tri_length(outp)]; if (tri.Length != 0) N.manifold_meshgl64_tri_verts(tri, outp);
            var rix = new ulong[(int)N.manifold_meshgl64_run_index_length(outp)]; if (rix.Length != 0) N.manifold_meshgl64_run_index(rix, outp);
            var rid = new uint[(int)N.manifold_meshgl64_run_original_id_length(outp)]; if (rid.Length != 0) N.manifold_meshgl64_run_original_id(rid, outp);
            var rtf = new double[(int)N.manifold_meshgl64_run_transform_length(outp)]; if (rtf.Length != 0) N.manifold_meshgl64_run_transform(rtf, outp);
            var fid = new ulong[(int)N.manifold_meshgl64_face_id_length(outp)]; if (fid.Length != 0) N.manifold_meshgl64_face_id(fid, outp);

            var o = new Mesh();
            // With np at 0 there are no vertices to copy.
            int nv = np == 0 ? 0 : pv.Length / np;
            o.V.Capacity = nv * 3;
            for (int v = 0; v < nv; v++) { o.V.Add(pv[v * np]); o.V.Add(pv[v * np + 1]); o.V.Add(pv[v * np + 2]); }
            int nt = tri.Length / 3;
            o.T.Capacity = tri.Length;
            for (int t = 0; t < tri.Length; t++) o.T.Add((int)tri[t]);

            var stats = new TraceStats();
            var kept = new KeptMap { Source = new Mesh[nt], Triangle = new int[nt] };
            // -1 marks a triangle that was not kept whole.
            for (int t = 0; t < nt; t++) kept.Triangle[t] = -1;
            // Checks every source registered on this thread, not only those used here; if none
            // carries paint, o.P stays empty and no paint is added.
            bool carries = Sources.Values.Any(s => s.Paint != null || (s.Mesh != null && s.Mesh.P.Count > 0));
            if (carries) o.P.Capacity = nt;
            // Allocated only when at least one source actually carries the other field.
            bool anyOther = rid.Any(id =>
                Sources.TryGetValue((int)id, out var cs) && cs.Mesh != null && cs.Mesh.Other != null);
            if (anyOther) o.Other = new List<OtherPaint>(nt);

            for (int run = 0; run < rid.Length; run++)
            {
                // Run indices count triangle vertices, so dividing by 3 gives triangles. For
                // example, rix {0, 36, 60} puts triangles 0 to 11 in run 0 and 12 to 19 in run 1.
                int t0 = (int)(rix[run] / 3), t1 = (int)(rix[run + 1] / 3);
                // An id not registered on this thread leaves src null, so every triangle in the
                // run counts as Unknown with null paint.
                Sources.TryGetValue((int)rid[run], out var src);
                // Twelve doubles per run form a column-major 3x4; when they are missing, tf is
                // null and treated as identity.
                var tf = rtf.Length >= 12 * (run + 1) ? rtf.Skip(12 * run).Take(12).ToArray() : null;
                bool identity = tf == null || IsIdentity(tf);
                for (int t = t0; t < t1; t++)
                {
                    string paint = null;
                    OtherPaint other = null;
                    if (src == null) stats.Unknown++;
                    else if (src.Mesh == null) { paint = src.Paint; stats.Tool++; }
                    else
                    {
                        // A missing face id becomes -1 and is counted as Unknown.
                        int f = fid.Length > t ? (int)fid[t] : -1;
                        var sm = src.Mesh;
                        // A face id outside this source's triangles resolves to null
                        // with its own count.
                        if (f < 0 || f >= sm.NT) stats.Unknown++;
                        else
                        {
                            // Exact matching and the centroid test compare output coordinates with
                            // source coordinates, so both are done only when the run was not
                            // transformed.
                            bool exact = identity && SameTriangle(o, t, sm, f);
                            if (!exact && identity)
                            {
                                var centroid = Centroid(o, t);
                                // Off the face id's triangle: look for the source triangle it lies on.
                                if (src.Dist(f, centroid) > src.Tol)
                                {
                                    // The normal helps pick, among nearby source triangles, one
                                    // that faces the same way.
                                    var re = src.Grid.Find(centroid, Normal(o, t));
                                    if (re >= 0)
                                    {
                                        f = re;
                                        stats.Retraced++;
                                    }
                                    else
                                    {
                                        // When nothing is found, the face id's own paint is
                                        // resolved if it is a reference, flattened to its dominant
                                        // paint, and attached to this output triangle's corners.
                                        string own = sm.P.Count > 0 ? sm.P[f] : null;
                                        if (own != null && own.Length > 0 && own[0] == '@')
                                            own = PaintRefs.Resolve(own);
                                        stats.Unmatched++;
                                        string flat = own == null || own.StartsWith("CAP") || own == "HOLE"
                                            ? own : Paint.Uniform(Paint.Dominant(own));
                                        if (carries)
                                            o.P.Add(flat == null || flat.StartsWith("CAP") || flat == "HOLE"
                                                ? flat : "@" + PaintRefs.Add(flat, Corners(o, t)));
                                        if (anyOther) o.Other.Add(null);
                                        // P and Other already have this triangle's entry, so the
                                        // shared adds at the loop end are skipped.
                                        continue;
                                    }
                                }
                            }
                            string known = sm.P.Count > 0 ? sm.P[f] : null;
                            // Read for every resolved triangle, whether kept or split.
                            other = sm.OtherAt(f);
                            if (exact)
                            {
                                paint = known;
                                stats.Kept++;
                                // Only exact matches enter KeptMap.
                                kept.Source[t] = sm; kept.Triangle[t] = f;
                                // A kept triangle that begins at another corner gets its own piece.
                                if (other != null && !SameFirstCorner(o, t, sm, f))
                                    other = other.PieceOf(sm, f);
                            }
                            else
                            {
                                stats.Split++;
                                // Carry moves the reference only for transformed runs; otherwise
                                // it refers to the source corners as they are.
                                paint = Carry(known, sm, f, identity ? null : tf);
                                if (other != null)
                                {
                                    other = other.PieceOf(sm, f);
                                    if (!identity)
                                        other = new OtherPaint(other.Supports, other.Seam, Apply(tf, other.Corners));
                                }
                            }
                        }
                    }
                    // Every other branch adds exactly one P and one Other entry per triangle; the
                    // count check below relies on this.
                    if (carries) o.P.Add(paint);
                    if (anyOther) o.Other.Add(other);
                }
            }
            // Triangles that fall in no run would leave o.P short of one entry per triangle.
            if (carries && o.P.Count != nt) throw new SolidException($"internal: traced {o.P.Count} of {nt} triangles");
            // Statistics are published only after the count check passes.
            last = stats;
            lastKept = kept;
            return o;
        }
        finally { N.manifold_delete_meshgl64(outp); }
    }

    // A triangle's three corners as nine numbers.
    static double[] Corners(Mesh m, int t)
    {
        // The nine values are corner 0's x, y, z, then corner 1's, then corner 2's.
        var g = new double[9];
        for (int c = 0; c < 3; c++)
            for (int i = 0; i < 3; i++)
                g[3 * c + i] = m.V[3 * m.T[3 * t + c] + i];
        return g;
    }

    static double[] Centroid(Mesh m, int t)
    {
        var c = new double[3];
        for (int k = 0; k < 3; k++)
            for (int i = 0; i < 3; i++)
                c[i] += m.V[3 * m.T[3 * t + k] + i] / 3;
        return c;
    }

    static double[] Normal(Mesh m, int t)
    {
        var a = PaintRefs.Vtx(m, m.T[3 * t]);
        var b = PaintRefs.Vtx(m, m.T[3 * t + 1]);
        var c = PaintRefs.Vtx(m, m.T[3 * t + 2]);
        // Not normalized: its length is twice the triangle's area, and Find divides by lengths
        // itself.
        return G3.Cross(G3.Sub(b, a), G3.Sub(c, a));
    }

    /// <summary>
    /// Return type of manifold_split_by_plane: two handles.
    /// </summary>
    struct ManifoldPair
    {
        public nint First;
        public nint Second;
    }

    /// <summary>
    /// Passed by reference to native code, so the fields' order and types must match the native
    /// struct's layout.
    /// </summary>
    struct MeshOptions
    {
        public nint RunIndices;
        public nuint RunIndicesLength;
        public nint RunOriginalIds;
        public nuint RunOriginalIdsLength;
        public nint MergeFromVert;
        public nint MergeToVert;
        public nuint MergeVertsLength;
        public nint HalfedgeTangents;
    }

    static class N
    {
        /// <summary>
        /// Name handed to the runtime's native library probing.
        /// </summary>
        const string Dll = "manifoldc";

        [DllImport(Dll)] public static extern nuint manifold_manifold_size();
        [DllImport(Dll)] public static extern nint manifold_alloc_manifold();
        [DllImport(Dll)] public static extern nint manifold_alloc_manifold_vec();
        [DllImport(Dll)] public static extern nint manifold_alloc_meshgl64();
        [DllImport(Dll)] public static extern nint manifold_alloc_simple_polygon();
        [DllImport(Dll)] public static extern nint manifold_alloc_polygons();
        [DllImport(Dll)] public static extern nint manifold_alloc_cross_section();
        [DllImport(Dll)] public static extern nint manifold_alloc_box();
        [DllImport(Dll)] public static extern void manifold_delete_manifold(nint m);
        [DllImport(Dll)] public static extern void manifold_delete_manifold_vec(nint m);
        [DllImport(Dll)] public static extern void manifold_delete_meshgl64(nint m);
        [DllImport(Dll)] public static extern void manifold_delete_simple_polygon(nint m);
        [DllImport(Dll)] public static extern void manifold_delete_polygons(nint m);
        [DllImport(Dll)] public static extern void manifold_delete_cross_section(nint m);
        [DllImport(Dll)] public static extern void manifold_delete_box(nint m);

        [DllImport(Dll)] public static extern nint manifold_meshgl64(nint mem, double[] vertProps, nuint nVerts,
            nuint nProps, ulong[] triVerts, nuint nTris);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_w_options(nint mem, double[] vertProps, nuint nVerts,
            nuint nProps, ulong[] triVerts, nuint nTris, ref MeshOptions options);
        /// <summary>
        /// Reserves n consecutive original ids and returns the first.
        /// </summary>
        [DllImport(Dll)] public static extern uint manifold_reserve_ids(uint n);
        [DllImport(Dll)] public static extern void manifold_meshgl64_set_face_id(nint m, ulong[] faceId, nuint n);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_merge(nint mem, nint m);
        [DllImport(Dll)] public static extern nint manifold_of_meshgl64(nint mem, nint mesh);
        [DllImport(Dll)] public static extern nint manifold_get_meshgl64(nint mem, nint m);

        [DllImport(Dll)] public static extern nuint manifold_meshgl64_num_prop(nint m);
        [DllImport(Dll)] public static extern nuint manifold_meshgl64_vert_properties_length(nint m);
        [DllImport(Dll)] public static extern nuint manifold_meshgl64_tri_length(nint m);
        [DllImport(Dll)] public static extern nuint manifold_meshgl64_run_index_length(nint m);
        [DllImport(Dll)] public static extern nuint manifold_meshgl64_run_original_id_length(nint m);
        [DllImport(Dll)] public static extern nuint manifold_meshgl64_run_transform_length(nint m);
        [DllImport(Dll)] public static extern nuint manifold_meshgl64_face_id_length(nint m);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_vert_properties([Out] double[] mem, nint m);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_tri_verts([Out] ulong[] mem, nint m);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_run_index([Out] ulong[] mem, nint m);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_run_original_id([Out] uint[] mem, nint m);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_run_transform([Out] double[] mem, nint m);
        [DllImport(Dll)] public static extern nint manifold_meshgl64_face_id([Out] ulong[] mem, nint m);

        [DllImport(Dll)] public static extern Err manifold_status(nint m);
        [DllImport(Dll)] public static extern int manifold_is_empty(nint m);
        [DllImport(Dll)] public static extern int manifold_original_id(nint m);
        [DllImport(Dll)] public static extern nint manifold_as_original(nint mem, nint m);
        [DllImport(Dll)] public static extern nuint manifold_num_tri(nint m);
        [DllImport(Dll)] public static extern double manifold_volume(nint m);
        [DllImport(Dll)] public static extern double manifold_surface_area(nint m);
        [DllImport(Dll)] public static extern int manifold_genus(nint m);
        [DllImport(Dll)] public static extern double manifold_min_gap(nint m, nint other, double searchLength);

        [DllImport(Dll)] public static extern nint manifold_empty(nint mem);
        [DllImport(Dll)] public static extern nint manifold_cube(nint mem, double x, double y, double z, int center);
        [DllImport(Dll)] public static extern nint manifold_cylinder(nint mem, double height, double r0, double r1,
            int segments, int center);
        [DllImport(Dll)] public static extern nint manifold_extrude(nint mem, nint polygons, double height, int slices,
            double twist, double sx, double sy);
        [DllImport(Dll)] public static extern nint manifold_level_set_seq(nint mem, Sdf sdf, nint box, double edge,
            double level, double tolerance, nint ctx);
        [DllImport(Dll)] public static extern nint manifold_box(nint mem, double x1, double y1, double z1,
            double x2, double y2, double z2);
        [DllImport(Dll)] public static extern nint manifold_simple_polygon(nint mem, double[] xy, nuint length);
        [DllImport(Dll)] public static extern nint manifold_polygons(nint mem, nint[] simple, nuint length);
        [DllImport(Dll)] public static extern nint manifold_cross_section_of_polygons(nint mem, nint polygons, Fill fill);
        [DllImport(Dll)] public static extern nint manifold_cross_section_to_polygons(nint mem, nint cs);

        [DllImport(Dll)] public static extern nint manifold_boolean(nint mem, nint a, nint b, Op op);
        [DllImport(Dll)] public static extern nint manifold_manifold_empty_vec(nint mem);
        [DllImport(Dll)] public static extern void manifold_manifold_vec_push_back(nint vec, nint m);
        [DllImport(Dll)] public static extern nuint manifold_manifold_vec_length(nint vec);
        [DllImport(Dll)] public static extern nint manifold_manifold_vec_get(nint mem, nint vec, nuint idx);
        [DllImport(Dll)] public static extern nint manifold_batch_boolean(nint mem, nint vec, Op op);
        [DllImport(Dll)] public static extern nint manifold_decompose(nint mem, nint m);

        [DllImport(Dll)] public static extern nint manifold_transform(nint mem, nint m,
            double x1, double y1, double z1, double x2, double y2, double z2,
            double x3, double y3, double z3, double x4, double y4, double z4);
        [DllImport(Dll)] public static extern nint manifold_translate(nint mem, nint m, double x, double y, double z);
        [DllImport(Dll)] public static extern nint manifold_simplify(nint mem, nint m, double tolerance);
        [DllImport(Dll)] public static extern ManifoldPair manifold_split_by_plane(nint memFirst, nint memSecond, nint m,
            double nx, double ny, double nz, double offset);

        /// <summary>
        /// Cdecl to match the native callback; the last argument is the context passed to the
        /// level-set call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double Sdf(double x, double y, double z, nint ctx);
    }
}

/// <summary>Boolean of two solids failed - bad input, wrong orientation, etc.</summary>
public sealed class SolidException(string message) : Exception(message);
