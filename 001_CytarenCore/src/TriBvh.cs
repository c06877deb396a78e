namespace Cytaren.Core;

/// <summary>
/// A stackless bounding-volume hierarchy over the triangles of a mesh, the spatial index
/// behind ray casts and nearest-triangle queries (<see cref="WallThickness"/>,
/// <see cref="ColorDepth"/>). Node boxes are kept in a flat array, six doubles per node, and
/// traversal is an explicit walk over that array.
/// Built once; triangle indices refer back to the mesh.
/// </summary>
public sealed class TriBvh
{
    /// <summary>
    /// Nodes are numbered in depth-first preorder. A node's left child always has the next index,
    /// and its right child is created only after the whole left subtree, so right[] is the only
    /// child link the lists store.
    /// </summary>
    private readonly Mesh m;
    private readonly List<double> box = [];   // 6 doubles per node: lo xyz, hi xyz
    private readonly List<int> first = [];    // leaf: first index into order; inner: unused
    private readonly List<int> count = [];    // leaf: > 0 ; inner: 0
    private readonly int[] order;             // triangle indices, permuted while building
    private readonly List<int> right = [];    // inner: right child node (left is node+1)

    public Mesh Mesh => m;

    /// <summary>
    /// Build over <paramref name="mesh"/>'s triangles, splitting at the centroid median
    /// along the longest centroid-box axis until a node holds at most
    /// <paramref name="leafSize"/> triangles.
    /// </summary>
    public TriBvh(Mesh mesh, int leafSize = 6)
    {
        m = mesh;
        int nt = m.NT;
        order = new int[nt];
        // Each centroid is the mean of the three corners, accumulated a third at a time into the
        // zeroed array.
        var cen = new double[3 * nt];
        for (int t = 0; t < nt; t++)
        {
            order[t] = t;
            for (int k = 0; k < 3; k++)
            {
                for (int c = 0; c < 3; c++)
                {
                    cen[3 * t + c] += m.V[3 * m.T[3 * t + k] + c] / 3.0;
                }
            }
        }

        // An empty mesh still gets node 0, because every query starts from it.
        if (nt == 0)
        {
            NewNode();
            return;
        }

        // keys is scratch shared by all nodes. Each split writes and sorts only its own [start,
        // start+len) range, which no pending node overlaps.
        BuildFrom(NewNode(), 0, nt, cen, new double[nt], leafSize);
    }

    /// <summary>Split one node per iteration, children carried on explicit
    /// stacks rather than recursion, so deep trees cannot overflow the thread stack.</summary>
    private void BuildFrom(int root, int s0, int len0, double[] cen, double[] keys, int leafSize)
    {
        var todo = new Stack<(int Node, int S0, int Len)>();
        todo.Push((root, s0, len0));
        var fixups = new Stack<(int Parent, int S0, int Len)>();
        while (todo.Count > 0 || fixups.Count > 0)
        {
            if (todo.Count == 0)
            {
                var (parent, s0p, lenp) = fixups.Pop();
                int node = NewNode();
                right[parent] = node;
                todo.Push((node, s0p, lenp));
                continue;
            }
            var (ni, start, len) = todo.Pop();

            var lo = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new double[] { double.MinValue, double.MinValue, double.MinValue };
            var clo = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var chi = new double[] { double.MinValue, double.MinValue, double.MinValue };
            for (int i = start; i < start + len; i++)
            {
                int t = order[i];
                for (int k = 0; k < 3; k++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        double p = m.V[3 * m.T[3 * t + k] + c];
                        if (p < lo[c]) lo[c] = p;
                        if (p > hi[c]) hi[c] = p;
                    }
                }
                for (int c = 0; c < 3; c++)
                {
                    double cc = cen[3 * t + c];
                    if (cc < clo[c]) clo[c] = cc;
                    if (cc > chi[c]) chi[c] = cc;
                }
            }
            for (int c = 0; c < 3; c++)
            {
                box[6 * ni + c] = lo[c];
                box[6 * ni + 3 + c] = hi[c];
            }

            int axis = 0;
            for (int c = 1; c < 3; c++)
            {
                if (chi[c] - clo[c] > chi[axis] - clo[axis])
                {
                    axis = c;
                }
            }
            // A zero centroid extent on the longest axis means all centroids coincide, so a median
            // split would separate nothing spatially. Such a leaf may hold more than leafSize
            // triangles.
            if (len <= leafSize || chi[axis] - clo[axis] <= 0)
            {
                first[ni] = start;
                count[ni] = len;
                continue;
            }

            // Median split on the chosen axis: sort only that key.
            for (int i = start; i < start + len; i++)
            {
                keys[i] = cen[3 * order[i] + axis];
            }
            // Sorts order in step with keys over the same range, so the node's triangles end up
            // ordered along the axis.
            Array.Sort(keys, order, start, len);
            // The left half gets the smaller share: len 7 gives 3 left and 4 right.
            int half = len / 2;

            // Node layout: left child occupies the next slot, right child is recorded when
            // the left subtree has been laid out. So children must be created back to back:
            // descend the left subtree fully before creating the right child's index.
            fixups.Push((ni, start + half, len - half));
            todo.Push((NewNode(), start, half));
        }
    }

    private int NewNode()
    {
        box.AddRange(new double[6]);
        first.Add(0);
        count.Add(0);
        right.Add(-1);
        // The five lists grow together, so the count of any one of them is the new node's index.
        return count.Count - 1;
    }

    public int Nodes => count.Count;

    /// <summary>
    /// Every triangle the ray origin → origin+t·dir hits at t ∈ (0, tMax), as
    /// (t, triangle) pairs unsorted: the same traversal as
    /// <see cref="Raycast(double[], double[], double, out double, Func{int, bool})"/> but
    /// collecting rather than keeping the nearest hit, so the caller sees the whole field.
    /// </summary>
    public void RaycastAll(double[] o, double[] d, double tMax, List<(double T, int Tri)> hits,
        Func<int, bool>? skip = null)
    {
        // A zero direction component gives an infinite reciprocal. With the origin inside that
        // slab, its bounds become -∞ and +∞, so that axis constrains nothing.
        double sx = 1 / d[0], sy = 1 / d[1], sz = 1 / d[2];
        // The stack starts at 128 entries and doubles whenever pushing two children would overflow
        // it.
        var stack = new int[128];
        int sp = 0;
        if (order.Length > 0)
        {
            stack[sp++] = 0;
        }
        var vert = m.V;
        var tris = m.T;
        while (sp > 0)
        {
            int node = stack[--sp];
            int b = 6 * node;
            // t0 starts at 0, so only the forward part of the ray counts and a box wholly behind
            // the origin is rejected.
            double t0 = 0, t1 = tMax, tn, tf;
            tn = (box[b] - o[0]) * sx;
            tf = (box[b + 3] - o[0]) * sx;
            if (tn > tf)
            {
                (tn, tf) = (tf, tn);
            }

            if (tn > t0)
            {
                t0 = tn;
            }

            if (tf < t1)
            {
                t1 = tf;
            }

            if (t0 > t1)
            {
                continue;
            }

            tn = (box[b + 1] - o[1]) * sy;
            tf = (box[b + 4] - o[1]) * sy;
            if (tn > tf)
            {
                (tn, tf) = (tf, tn);
            }

            if (tn > t0)
            {
                t0 = tn;
            }

            if (tf < t1)
            {
                t1 = tf;
            }

            if (t0 > t1)
            {
                continue;
            }

            tn = (box[b + 2] - o[2]) * sz;
            tf = (box[b + 5] - o[2]) * sz;
            if (tn > tf)
            {
                (tn, tf) = (tf, tn);
            }

            if (tn > t0)
            {
                t0 = tn;
            }

            if (tf < t1)
            {
                t1 = tf;
            }

            if (t0 > t1)
            {
                continue;
            }

            int cnt = count[node];
            if (cnt > 0)
            {
                for (int i = first[node]; i < first[node] + cnt; i++)
                {
                    int t = order[i];
                    if (skip != null && skip(t))
                    {
                        continue;
                    }

                    // Barycentric test: u and v are the hit's weights on the second and third
                    // corners, and th is the distance along d in units of its length.
                    int ia = 3 * tris[3 * t], ib = 3 * tris[3 * t + 1], ic = 3 * tris[3 * t + 2];
                    double e1x = vert[ib] - vert[ia], e1y = vert[ib + 1] - vert[ia + 1], e1z = vert[ib + 2] - vert[ia + 2];
                    double e2x = vert[ic] - vert[ia], e2y = vert[ic + 1] - vert[ia + 1], e2z = vert[ic + 2] - vert[ia + 2];
                    double px = d[1] * e2z - d[2] * e2y, py = d[2] * e2x - d[0] * e2z, pz = d[0] * e2y - d[1] * e2x;
                    double det = e1x * px + e1y * py + e1z * pz;
                    // Only near-zero determinants, where the ray runs parallel to the plane, are
                    // dropped. Triangles are hit from both sides, which the normal-based parity in
                    // WallThickness needs.
                    if (Math.Abs(det) < 1e-300)
                    {
                        continue;
                    }

                    double inv = 1 / det;
                    double tx = o[0] - vert[ia], ty = o[1] - vert[ia + 1], tz = o[2] - vert[ia + 2];
                    double us = (tx * px + ty * py + tz * pz) * inv;
                    if (us < 0 || us > 1)
                    {
                        continue;
                    }

                    double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
                    double vs = (d[0] * qx + d[1] * qy + d[2] * qz) * inv;
                    if (vs < 0 || us + vs > 1)
                    {
                        continue;
                    }

                    double th = (e2x * qx + e2y * qy + e2z * qz) * inv;
                    // Both ends are open, so a hit exactly at the origin or exactly at tMax is not
                    // reported.
                    if (th > 0 && th < tMax)
                    {
                        hits.Add((th, t));
                    }
                }
            }
            else
            {
                if (sp + 2 > stack.Length)
                {
                    Array.Resize(ref stack, stack.Length * 2);
                }
                // Child order does not matter here, because every hit is collected.
                stack[sp++] = right[node];
                stack[sp++] = node + 1;
            }
        }
    }

    /// <summary>The mesh triangle nearest a point, by closest-point-on-node
    /// branch and bound; returns the triangle index (-1 when nothing is within the bound)
    /// and, when <paramref name="onTri"/> is given, the query point projected onto that
    /// triangle.</summary>
    public int Nearest(double[] p, double maxDist, out double dist, double[]? onTri)
    {
        // Distances are compared squared. A triangle must be strictly closer than maxDist to be
        // returned.
        double best = maxDist * maxDist;
        int bestTri = -1;
        var stack = new int[128];
        int sp = 0;
        if (order.Length > 0)
        {
            stack[sp++] = 0;
        }
        var vert = m.V;
        var tris = m.T;
        var q = new double[3];
        var u = new double[3];
        var w = new double[3];
        while (sp > 0)
        {
            int node = stack[--sp];
            // Ties are pruned too, since a box no nearer than the current best cannot improve it.
            if (BoxDist2(node, p) >= best)
            {
                continue;
            }

            int cnt = count[node];
            if (cnt > 0)
            {
                for (int i = first[node]; i < first[node] + cnt; i++)
                {
                    int t = order[i];
                    for (int k = 0; k < 3; k++)
                    {
                        q[k] = vert[3 * tris[3 * t] + k];
                        u[k] = vert[3 * tris[3 * t + 1] + k];
                        w[k] = vert[3 * tris[3 * t + 2] + k];
                    }
                    double[] c = G3.ClosestPtPointTriangle(p, q, u, w);
                    double dd = G3.Dist2(c, p);
                    if (dd < best)
                    {
                        best = dd;
                        bestTri = t;
                        // onTri is written only when a closer triangle is found, so it is left
                        // unchanged when -1 is returned.
                        if (onTri != null)
                        {
                            onTri[0] = c[0]; onTri[1] = c[1]; onTri[2] = c[2];
                        }
                    }
                }
                continue;
            }
            if (sp + 2 > stack.Length)
            {
                Array.Resize(ref stack, stack.Length * 2);
            }
            int left = node + 1, rt = right[node];
            // The nearer child is pushed last so it is popped first. That tends to shrink best
            // early and prune more of the farther subtree.
            if (BoxDist2(left, p) < BoxDist2(rt, p))
            {
                stack[sp++] = rt; stack[sp++] = left;
            }
            else
            {
                stack[sp++] = left; stack[sp++] = rt;
            }
        }
        dist = bestTri >= 0 ? Math.Sqrt(best) : double.PositiveInfinity;
        return bestTri;
    }

    /// <summary>
    /// Squared distance from p to the node's box, which is 0 when p lies inside the box.
    /// </summary>
    private double BoxDist2(int node, double[] p)
    {
        int b = 6 * node;
        double s = 0;
        for (int c = 0; c < 3; c++)
        {
            double x = p[c];
            if (x < box[b + c])
            {
                double dd = box[b + c] - x;
                s += dd * dd;
            }
            else if (x > box[b + 3 + c])
            {
                double dd = x - box[b + 3 + c];
                s += dd * dd;
            }
        }
        return s;
    }

    /// <summary>
    /// The triangle (if any) the ray from <paramref name="o"/> along
    /// <paramref name="d"/> (length <paramref name="tMax"/>) hits nearest; its parameter in
    /// <paramref name="tHit"/> (tMax when nothing closer). Triangles for which
    /// <paramref name="skip"/> returns true are ignored.
    /// </summary>
    public int Raycast(double[] o, double[] d, double tMax, out double tHit,
        Func<int, bool>? skip = null)
    {
        // tHit stays tMax and the result stays -1 until a hit is found.
        tHit = tMax;
        int best = -1;
        double sx = 1 / d[0], sy = 1 / d[1], sz = 1 / d[2];
        var stack = new int[128];
        int sp = 0;
        if (order.Length > 0)
        {
            stack[sp++] = 0;
        }
        var vert = m.V;
        var tris = m.T;
        while (sp > 0)
        {
            int node = stack[--sp];
            int b = 6 * node;
            // Slab test against the current best hit.
            double t0 = 0, t1 = tHit, tn, tf;
            tn = (box[b] - o[0]) * sx;
            tf = (box[b + 3] - o[0]) * sx;
            if (tn > tf)
            {
                (tn, tf) = (tf, tn);
            }

            if (tn > t0)
            {
                t0 = tn;
            }

            if (tf < t1)
            {
                t1 = tf;
            }

            if (t0 > t1)
            {
                continue;
            }

            tn = (box[b + 1] - o[1]) * sy;
            tf = (box[b + 4] - o[1]) * sy;
            if (tn > tf)
            {
                (tn, tf) = (tf, tn);
            }

            if (tn > t0)
            {
                t0 = tn;
            }

            if (tf < t1)
            {
                t1 = tf;
            }

            if (t0 > t1)
            {
                continue;
            }

            tn = (box[b + 2] - o[2]) * sz;
            tf = (box[b + 5] - o[2]) * sz;
            if (tn > tf)
            {
                (tn, tf) = (tf, tn);
            }

            if (tn > t0)
            {
                t0 = tn;
            }

            if (tf < t1)
            {
                t1 = tf;
            }

            if (t0 > t1)
            {
                continue;
            }

            int cnt = count[node];
            if (cnt > 0)
            {
                for (int i = first[node]; i < first[node] + cnt; i++)
                {
                    int t = order[i];
                    if (skip != null && skip(t))
                    {
                        continue;
                    }

                    int ia = 3 * tris[3 * t], ib = 3 * tris[3 * t + 1], ic = 3 * tris[3 * t + 2];
                    double e1x = vert[ib] - vert[ia], e1y = vert[ib + 1] - vert[ia + 1], e1z = vert[ib + 2] - vert[ia + 2];
                    double e2x = vert[ic] - vert[ia], e2y = vert[ic + 1] - vert[ia + 1], e2z = vert[ic + 2] - vert[ia + 2];
                    double px = d[1] * e2z - d[2] * e2y, py = d[2] * e2x - d[0] * e2z, pz = d[0] * e2y - d[1] * e2x;
                    double det = e1x * px + e1y * py + e1z * pz;
                    if (Math.Abs(det) < 1e-300)
                    {
                        continue;
                    }

                    double inv = 1 / det;
                    double tx = o[0] - vert[ia], ty = o[1] - vert[ia + 1], tz = o[2] - vert[ia + 2];
                    double u = (tx * px + ty * py + tz * pz) * inv;
                    if (u < 0 || u > 1)
                    {
                        continue;
                    }

                    double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
                    double v = (d[0] * qx + d[1] * qy + d[2] * qz) * inv;
                    if (v < 0 || u + v > 1)
                    {
                        continue;
                    }

                    double th = (e2x * qx + e2y * qy + e2z * qz) * inv;
                    // The strict comparison keeps the first-found triangle on an exact tie. Each
                    // accepted hit also shortens t1 for the boxes still on the stack.
                    if (th > 0 && th < tHit)
                    {
                        tHit = th;
                        best = t;
                    }
                }
            }
            else
            {
                if (sp + 2 > stack.Length)
                {
                    Array.Resize(ref stack, stack.Length * 2);
                }

                // The left child is pushed last, so it is visited first.
                int left = node + 1, r = right[node];
                stack[sp++] = r;
                stack[sp++] = left;
            }
        }
        return best;
    }
}
