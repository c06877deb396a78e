/*
 * Triangulates a polygon with holes by ear clipping on circular doubly linked node lists.
 * Triangulate builds the outer ring, splices each hole in through a bridge edge, then EarcutLinked
 * clips ears and appends three vertex indices per triangle. When a full lap finds no ear, it
 * retries after FilterPoints drops repeated and collinear points, then after
 * CureLocalIntersections, and finally lets SplitEarcut cut along a diagonal and restart on both
 * halves. Inputs above 80 points also get Morton keys and a second list sorted by them, so ear
 * tests visit only nearby points. RemoveSlivers, WindPositive and CloseGaps each take a finished
 * index list.
 */
namespace Cytaren.Core;

/// <summary>
/// Ear-clipping triangulation of a polygon with holes (a port of mapbox/earcut, ISC licence).
/// Points are flat x,y pairs; holes gives the vertex index where each hole ring starts. Returned
/// indices are vertex indices, three to a triangle. Collinear and repeated points may be skipped;
/// CloseGaps puts ring points back.
/// </summary>
public static class Earcut
{
    /// <summary>Triangulates and winds every triangle counter-clockwise.</summary>
    public static List<int> Run(List<double> data, List<int> holes)
    {
        var d = data.ToArray();
        var t = Triangulate(d, holes.ToArray());
        // WindPositive reads the same array Triangulate used, so every returned triangle ends with
        // a cross product of zero or more.
        WindPositive(d, t);
        return t;
    }

    /// <summary>
    /// Holes holds vertex indices, not array offsets. Returns an empty list when the outer ring has
    /// fewer than three nodes left; a hole that yields no ring or finds no bridge is skipped.
    /// </summary>
    public static List<int> Triangulate(double[] data, int[] holes)
    {
        const int dim = 2;
        var triangles = new List<int>();
        bool hasHoles = holes != null && holes.Length > 0;
        // holes[0] counts points, so doubling it gives the array offset where the outer ring ends:
        // with holes [4], data[0..8) is the outer ring and the rest belongs to holes.
        int outerLen = hasHoles ? holes[0] * dim : data.Length;
        Node outer = LinkedList(data, 0, outerLen, true);
        // With one node, next and prev both point to itself; with two, each points to the other.
        // So this stops on anything smaller than a triangle.
        if (outer == null || outer.next == outer.prev) return triangles;
        if (hasHoles) outer = EliminateHoles(data, holes, outer);
        double minX = 0, minY = 0, invSize = 0;
        // Large inputs use z-order hashing to find points inside a candidate ear.
        if (data.Length > 80 * dim)
        {
            // Only the outer ring is scanned, since the loop stops at outerLen.
            minX = double.MaxValue; minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < outerLen; i += dim)
            {
                double x = data[i], y = data[i + 1];
                if (x < minX) minX = x; if (y < minY) minY = y;
                if (x > maxX) maxX = x; if (y > maxY) maxY = y;
            }
            // invSize maps the larger side of the box onto 0..32767, so scaled coordinates stay
            // within the bits ZOrder spreads: a 100 by 50 box gives 327.67 and sends maxX to
            // 32767. A box of zero size leaves invSize at 0, which turns hashing off in
            // EarcutLinked.
            invSize = Math.Max(maxX - minX, maxY - minY);
            invSize = invSize != 0 ? 32767 / invSize : 0;
        }
        EarcutLinked(outer, triangles, minX, minY, invSize, 0);
        return triangles;
    }

    /// <summary>
    /// Removes triangles thinner than eps (height over the longest edge): the near-zero-area ones ear
    /// clipping leaves along hole bridges and collinear runs. A sliver's longest edge is flipped with
    /// the triangle across it, so the cap stays closed; one with nothing across it stays, unless it
    /// repeats a vertex.
    /// </summary>
    public static void RemoveSlivers(double[] data, List<int> tris, double eps)
    {
        // Twice the signed area of a, b, c; it equals the longest edge times the height, which
        // Height divides back out.
        double Cross(int a, int b, int c) =>
            (data[2 * b] - data[2 * a]) * (data[2 * c + 1] - data[2 * a + 1]) - (data[2 * c] - data[2 * a]) * (data[2 * b + 1] - data[2 * a + 1]);
        double Len2(int a, int b) => Math.Pow(data[2 * b] - data[2 * a], 2) + Math.Pow(data[2 * b + 1] - data[2 * a + 1], 2);
        // The height over the longest edge; k is where that edge starts.
        double Height(int t, out int k)
        {
            k = 0;
            // The comparison is strictly greater, so among equal longest edges the first one keeps
            // k.
            for (int e = 1; e < 3; e++) if (Len2(tris[t + e], tris[t + (e + 1) % 3]) > Len2(tris[t + k], tris[t + (k + 1) % 3])) k = e;
            double l = Math.Sqrt(Len2(tris[t + k], tris[t + (k + 1) % 3]));
            // A longest edge of length 0 means all three corners coincide, so the height is taken
            // as 0 instead of dividing by zero.
            return l == 0 ? 0 : Math.Abs(Cross(tris[t], tris[t + 1], tris[t + 2])) / l;
        }
        // Maps each directed edge to the start of the triangle that holds it; the neighbour across
        // a→b with the same winding holds b→a. A directed edge found in two triangles keeps the
        // later one.
        var edge = new Dictionary<(int, int), int>();
        void Index(int t) { for (int e = 0; e < 3; e++) edge[(tris[t + e], tris[t + (e + 1) % 3])] = t; }
        for (int t = 0; t + 2 < tris.Count; t += 3) Index(t);
        var drop = new HashSet<int>();
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            double h = Height(t, out int k);
            if (h > eps) continue;
            int a = tris[t + k], b = tris[t + (k + 1) % 3], c = tris[t + (k + 2) % 3];
            // Two corners with the same index make a triangle with no area that no flip can mend,
            // so it is dropped.
            if (a == b || b == c || c == a) { drop.Add(t); continue; }
            // The triangle is left in place when nothing lies across its longest edge, or when the
            // entry found is this triangle itself or one already dropped.
            if (!edge.TryGetValue((b, a), out int u) || u == t || drop.Contains(u)) continue;
            // d is the corner of u that is neither a nor b.
            int d = tris[u] != a && tris[u] != b ? tris[u] : tris[u + 1] != a && tris[u + 1] != b ? tris[u + 1] : tris[u + 2];
            // Quad a-d-b-c turns into (a,d,c),(d,b,c), wound as before and thicker than the sliver.
            double s = Cross(a, b, c) + Cross(b, a, d);
            // s carries the pair's combined winding. A flip whose two new triangles do not both
            // share its sign is skipped.
            if (Cross(a, d, c) * s <= 0 || Cross(d, b, c) * s <= 0) continue;
            double hu = Height(u, out _);
            // The flip is written in place first so that Height can measure the new triangles.
            tris[t] = a; tris[t + 1] = d; tris[t + 2] = c;
            tris[u] = d; tris[u + 1] = b; tris[u + 2] = c;
            // The flip is kept only if it raises the smaller height of the pair. Otherwise both
            // triangles are restored, rotated to start at a and b but wound as before.
            if (Math.Min(Height(t, out _), Height(u, out _)) <= Math.Min(h, hu))
            {
                tris[t] = a; tris[t + 1] = b; tris[t + 2] = c;
                tris[u] = b; tris[u + 1] = a; tris[u + 2] = d;
                continue;
            }
            // Edge a–b no longer exists in either direction. Index then repoints the other four
            // edges and adds d–c and c–d.
            edge.Remove((a, b)); edge.Remove((b, a));
            Index(t); Index(u);
        }
        // Dropped triangles are removed only at the end, because drop and edge hold offsets into
        // tris that removal would shift.
        if (drop.Count == 0) return;
        var keep = new List<int>(tris.Count);
        for (int t = 0; t + 2 < tris.Count; t += 3)
            if (!drop.Contains(t)) { keep.Add(tris[t]); keep.Add(tris[t + 1]); keep.Add(tris[t + 2]); }
        tris.Clear(); tris.AddRange(keep);
    }

    /// <summary>Turns every clockwise triangle so all run counter-clockwise.</summary>
    public static void WindPositive(double[] data, List<int> tris)
    {
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            int a = tris[t], b = tris[t + 1], c = tris[t + 2];
            double cr = (data[2 * b] - data[2 * a]) * (data[2 * c + 1] - data[2 * a + 1])
                      - (data[2 * c] - data[2 * a]) * (data[2 * b + 1] - data[2 * a + 1]);
            // Swapping the last two corners reverses the winding. A zero cross product, a
            // degenerate triangle, is left as it is.
            if (cr < 0) { tris[t + 1] = c; tris[t + 2] = b; }
        }
    }

    /// <summary>Ring points the triangulation skipped are fanned back in (see Stepped.RestoreSkipped).</summary>
    public static void CloseGaps(double[] data, List<int> tris, int[] holes)
    {
        // Each ring is the run of vertex indices from one hole start to the next, and the last
        // runs to n: with 10 points and holes [6], the rings are 0..5 and 6..9.
        int n = data.Length / 2;
        var rings = new List<int[]>();
        int start = 0;
        foreach (int h in (holes ?? []).Append(n))
        {
            // A null holes gives one ring of all points. A start not above the previous one yields
            // no ring.
            if (h > start) rings.Add(Enumerable.Range(start, h - start).ToArray());
            start = h;
        }
        Stepped.RestoreSkipped(tris, rings);
    }

    /// <summary>
    /// A polygon corner: i is its vertex index, prev and next link its ring, and prevZ, nextZ and z
    /// place it in the list sorted by Morton key. steiner keeps FilterPoints from removing it.
    /// </summary>
    sealed class Node
    {
        public int i;
        public double x, y;
        public Node prev, next, prevZ, nextZ;
        public int z;
        public bool steiner;
        public Node(int i, double x, double y) { this.i = i; this.x = x; this.y = y; }
    }

    /// <summary>
    /// Links data[start,end) into a ring, walking forwards or backwards so that the ring order has
    /// a positive or zero SignedArea when clockwise is true, and a negative or zero one otherwise.
    /// Returns null for an empty range.
    /// </summary>
    static Node LinkedList(double[] data, int start, int end, bool clockwise)
    {
        Node last = null;
        if (clockwise == (SignedArea(data, start, end) > 0))
            for (int i = start; i < end; i += 2) last = InsertNode(i / 2, data[i], data[i + 1], last);
        else
            for (int i = end - 2; i >= start; i -= 2) last = InsertNode(i / 2, data[i], data[i + 1], last);
        // A last point that repeats the first is unlinked, and the first node is returned instead.
        if (last != null && Equal(last, last.next)) { RemoveNode(last); last = last.next; }
        return last;
    }

    /// <summary>
    /// Removes nodes that repeat their next point or lie on a straight line with their neighbours,
    /// except Steiner nodes. After a removal it steps back to the previous node and makes that the
    /// new end, so the changed corner is rechecked and a full clean lap is needed to stop. Returns
    /// a node still in the ring; when one node remains, it returns that node.
    /// </summary>
    static Node FilterPoints(Node start, Node end = null)
    {
        if (start == null) return start;
        end ??= start;
        Node p = start;
        bool again;
        do
        {
            again = false;
            if (!p.steiner && (Equal(p, p.next) || Area(p.prev, p, p.next) == 0))
            {
                RemoveNode(p);
                p = end = p.prev;
                if (p == p.next) break;
                again = true;
            }
            else p = p.next;
        } while (again || p != end);
        return end;
    }

    /// <summary>
    /// Clips ears until two nodes remain. A lap from stop back to stop that finds no ear escalates:
    /// pass 0 retries after FilterPoints, pass 1 after CureLocalIntersections, and pass 2 splits
    /// the ring. The z index is built only on pass 0, and RemoveNode keeps it valid for the later
    /// passes.
    /// </summary>
    static void EarcutLinked(Node ear, List<int> triangles, double minX, double minY, double invSize, int pass)
    {
        if (ear == null) return;
        if (pass == 0 && invSize != 0) IndexCurve(ear, minX, minY, invSize);
        Node stop = ear;
        while (ear.prev != ear.next)
        {
            Node prev = ear.prev, next = ear.next;
            if (invSize != 0 ? IsEarHashed(ear, minX, minY, invSize) : IsEar(ear))
            {
                triangles.Add(prev.i); triangles.Add(ear.i); triangles.Add(next.i);
                RemoveNode(ear);
                // Clipping continues two nodes on, and stop moves there, so a fresh full lap is
                // needed before escalating.
                ear = next.next; stop = next.next;
                continue;
            }
            ear = next;
            if (ear == stop)
            {
                if (pass == 0) EarcutLinked(FilterPoints(ear), triangles, minX, minY, invSize, 1);
                else if (pass == 1)
                {
                    ear = CureLocalIntersections(FilterPoints(ear), triangles);
                    EarcutLinked(ear, triangles, minX, minY, invSize, 2);
                }
                else SplitEarcut(ear, triangles, minX, minY, invSize);
                break;
            }
        }
    }

    static bool IsEar(Node ear)
    {
        Node a = ear.prev, b = ear, c = ear.next;
        // Area ≥ 0 means the corner at b is flat or turns the wrong way, so it cannot be an ear.
        if (Area(a, b, c) >= 0) return false;
        double x0 = Math.Min(a.x, Math.Min(b.x, c.x)), y0 = Math.Min(a.y, Math.Min(b.y, c.y));
        double x1 = Math.Max(a.x, Math.Max(b.x, c.x)), y1 = Math.Max(a.y, Math.Max(b.y, c.y));
        // Every other node is checked. One inside the triangle's box and the triangle blocks the
        // ear only if its own corner has Area ≥ 0, and points coinciding with a are ignored.
        for (Node p = c.next; p != a; p = p.next)
            if (p.x >= x0 && p.x <= x1 && p.y >= y0 && p.y <= y1 &&
                InTriangleExceptFirst(a.x, a.y, b.x, b.y, c.x, c.y, p.x, p.y) && Area(p.prev, p, p.next) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Morton keys grow with both x and y, so every point in the triangle's box has a key between
    /// those of the box's lower and upper corners. Walking the z list both ways from the ear within
    /// that range therefore reaches all candidates.
    /// </summary>
    static bool IsEarHashed(Node ear, double minX, double minY, double invSize)
    {
        Node a = ear.prev, b = ear, c = ear.next;
        if (Area(a, b, c) >= 0) return false;
        double x0 = Math.Min(a.x, Math.Min(b.x, c.x)), y0 = Math.Min(a.y, Math.Min(b.y, c.y));
        double x1 = Math.Max(a.x, Math.Max(b.x, c.x)), y1 = Math.Max(a.y, Math.Max(b.y, c.y));
        int minZ = ZOrder(x0, y0, minX, minY, invSize), maxZ = ZOrder(x1, y1, minX, minY, invSize);
        // a and c are excluded by identity because the z walk can reach them.
        bool Blocks(Node p) => p.x >= x0 && p.x <= x1 && p.y >= y0 && p.y <= y1 && p != a && p != c &&
            InTriangleExceptFirst(a.x, a.y, b.x, b.y, c.x, c.y, p.x, p.y) && Area(p.prev, p, p.next) >= 0;
        Node q = ear.prevZ, n = ear.nextZ;
        // Both directions advance in turn while both stay in range; then whichever side is left
        // finishes alone.
        while (q != null && q.z >= minZ && n != null && n.z <= maxZ)
        {
            if (Blocks(q)) return false;
            q = q.prevZ;
            if (Blocks(n)) return false;
            n = n.nextZ;
        }
        while (q != null && q.z >= minZ) { if (Blocks(q)) return false; q = q.prevZ; }
        while (n != null && n.z <= maxZ) { if (Blocks(n)) return false; n = n.nextZ; }
        return true;
    }

    /// <summary>
    /// Where edge a–p crosses edge p.next–b and a–b lies inside at both ends, emits triangle a, p,
    /// b, unlinks p and p.next, and restarts the lap at b.
    /// </summary>
    static Node CureLocalIntersections(Node start, List<int> triangles)
    {
        Node p = start;
        do
        {
            Node a = p.prev, b = p.next.next;
            if (!Equal(a, b) && Intersects(a, p, p.next, b) && LocallyInside(a, b) && LocallyInside(b, a))
            {
                triangles.Add(a.i); triangles.Add(p.i); triangles.Add(b.i);
                // RemoveNode leaves p's own links intact, so p.next still names the second node to
                // unlink.
                RemoveNode(p); RemoveNode(p.next);
                p = start = b;
            }
            p = p.next;
        } while (p != start);
        return FilterPoints(p);
    }

    /// <summary>
    /// Tries every pair a, b at least two steps apart. The first valid diagonal cuts the ring in
    /// two, and each half is cleaned near the cut and triangulated from pass 0. When no pair is
    /// valid, nothing more is emitted for this ring.
    /// </summary>
    static void SplitEarcut(Node start, List<int> triangles, double minX, double minY, double invSize)
    {
        Node a = start;
        do
        {
            Node b = a.next.next;
            while (b != a.prev)
            {
                // Nodes that share a vertex index, such as the doubled ends of a hole bridge, are
                // never joined.
                if (a.i != b.i && IsValidDiagonal(a, b))
                {
                    Node c = SplitPolygon(a, b);
                    a = FilterPoints(a, a.next);
                    c = FilterPoints(c, c.next);
                    EarcutLinked(a, triangles, minX, minY, invSize, 0);
                    EarcutLinked(c, triangles, minX, minY, invSize, 0);
                    return;
                }
                b = b.next;
            }
            a = a.next;
        } while (a != start);
    }

    /// <summary>
    /// Each hole ring is built with the opposite orientation to the outer ring, and a one-point
    /// hole is marked steiner so that filtering keeps it. Holes are then bridged in order of their
    /// leftmost point by x, then y, then the slope of its next edge, so each merged hole becomes
    /// part of the outline the next one searches.
    /// </summary>
    static Node EliminateHoles(double[] data, int[] holes, Node outer)
    {
        var queue = new List<Node>();
        for (int i = 0; i < holes.Length; i++)
        {
            // A hole runs to the next hole's start, and the last runs to the end of data: with 12
            // points and holes [4, 8], hole 0 is data[8..16) and hole 1 is data[16..24).
            int start = holes[i] * 2, end = i < holes.Length - 1 ? holes[i + 1] * 2 : data.Length;
            Node list = LinkedList(data, start, end, false);
            if (list == null) continue;
            if (list == list.next) list.steiner = true;
            queue.Add(GetLeftmost(list));
        }
        queue.Sort((a, b) =>
        {
            int r = a.x.CompareTo(b.x);
            if (r != 0) return r;
            r = a.y.CompareTo(b.y);
            if (r != 0) return r;
            double sa = (a.next.y - a.y) / (a.next.x - a.x), sb = (b.next.y - b.y) / (b.next.x - b.x);
            return sa.CompareTo(sb);
        });
        foreach (Node h in queue) outer = EliminateHole(h, outer);
        return outer;
    }

    /// <summary>
    /// With no bridge, the hole is left out. SplitPolygon joins the two rings through a doubled
    /// bridge edge, both cut sides are filtered, and a node on the outer side is returned as the
    /// new start.
    /// </summary>
    static Node EliminateHole(Node hole, Node outer)
    {
        Node bridge = FindHoleBridge(hole, outer);
        if (bridge == null) return outer;
        Node bridgeReverse = SplitPolygon(bridge, hole);
        FilterPoints(bridgeReverse, bridgeReverse.next);
        return FilterPoints(bridge, bridge.next);
    }

    static Node FindHoleBridge(Node hole, Node outer)
    {
        Node p = outer, m = null;
        double hx = hole.x, hy = hole.y, qx = double.NegativeInfinity;
        // The segment from the hole's leftmost point leftwards meets the outline first at qx.
        do
        {
            // Only edges that run from p.y down to p.next.y through hy are crossed, with
            // horizontal ones excluded; x is where the edge meets the line y = hy.
            if (hy <= p.y && hy >= p.next.y && p.next.y != p.y)
            {
                double x = p.x + (hy - p.y) * (p.next.x - p.x) / (p.next.y - p.y);
                if (x <= hx && x > qx)
                {
                    qx = x;
                    // m is the crossed edge's end with the smaller x. A crossing exactly at the
                    // hole point returns at once.
                    m = p.x < p.next.x ? p : p.next;
                    if (x == hx) return m;
                }
            }
            p = p.next;
        } while (p != outer);
        if (m == null) return null;
        // Of the points inside the triangle hole-intersection-m, the one at the smallest angle
        // joins the hole.
        Node stop = m;
        double mx = m.x, my = m.y, tanMin = double.PositiveInfinity;
        p = m;
        do
        {
            // Candidates lie between m and the hole point in x and inside the triangle, whose
            // corner order depends on whether hy < my.
            if (hx >= p.x && p.x >= mx && hx != p.x &&
                InTriangle(hy < my ? hx : qx, hy, mx, my, hy < my ? qx : hx, hy, p.x, p.y))
            {
                // tan measures how steeply p sits off the hole point's horizontal. p must also be
                // locally inside towards the hole; the smallest tan wins, and ties go to the
                // larger x, then to SectorContainsSector.
                double tan = Math.Abs(hy - p.y) / (hx - p.x);
                if (LocallyInside(p, hole) &&
                    (tan < tanMin || (tan == tanMin && (p.x > m.x || (p.x == m.x && SectorContainsSector(m, p))))))
                { m = p; tanMin = tan; }
            }
            p = p.next;
        } while (p != stop);
        return m;
    }

    static bool SectorContainsSector(Node m, Node p) => Area(m.prev, m, p.prev) < 0 && Area(p.next, m, m.next) < 0;

    /// <summary>
    /// Gives each node its Morton key once, since a z of 0 counts as unset. It then copies the ring
    /// links into the z links, breaks that copy into a line ending in null, and sorts it.
    /// </summary>
    static void IndexCurve(Node start, double minX, double minY, double invSize)
    {
        Node p = start;
        do
        {
            if (p.z == 0) p.z = ZOrder(p.x, p.y, minX, minY, invSize);
            p.prevZ = p.prev; p.nextZ = p.next; p = p.next;
        } while (p != start);
        p.prevZ.nextZ = null; p.prevZ = null;
        SortLinked(p);
    }

    /// <summary>
    /// Bottom-up merge sort of the nextZ list: each round merges neighbouring runs of inSize nodes,
    /// doubles inSize, and the sort stops after a round with a single merge. With 5 nodes, the
    /// rounds do 3, 2 and 1 merges. Taking from the left run on equal keys keeps it stable, and
    /// prevZ is rebuilt as nodes are appended.
    /// </summary>
    static Node SortLinked(Node list)
    {
        int numMerges, inSize = 1;
        do
        {
            Node p = list, tail = null; list = null; numMerges = 0;
            while (p != null)
            {
                numMerges++;
                Node q = p; int pSize = 0;
                for (int i = 0; i < inSize; i++) { pSize++; q = q.nextZ; if (q == null) break; }
                int qSize = inSize;
                while (pSize > 0 || (qSize > 0 && q != null))
                {
                    Node e;
                    if (pSize != 0 && (qSize == 0 || q == null || p.z <= q.z)) { e = p; p = p.nextZ; pSize--; }
                    else { e = q; q = q.nextZ; qSize--; }
                    if (tail != null) tail.nextZ = e; else list = e;
                    e.prevZ = tail; tail = e;
                }
                p = q;
            }
            tail.nextZ = null;
            inSize *= 2;
        } while (numMerges > 1);
        return list;
    }

    static int ZOrder(double fx, double fy, double minX, double minY, double invSize)
    {
        // Both coordinates are scaled to integers; each one's bits are then spread to every other
        // position and the two are interleaved, x in even bits and y in odd. For x = 3 and y = 1,
        // x becomes 5, y becomes 1 shifted to 2, and the key is 7.
        int x = (int)((fx - minX) * invSize), y = (int)((fy - minY) * invSize);
        x = (x | (x << 8)) & 0x00FF00FF; x = (x | (x << 4)) & 0x0F0F0F0F; x = (x | (x << 2)) & 0x33333333; x = (x | (x << 1)) & 0x55555555;
        y = (y | (y << 8)) & 0x00FF00FF; y = (y | (y << 4)) & 0x0F0F0F0F; y = (y | (y << 2)) & 0x33333333; y = (y | (y << 1)) & 0x55555555;
        return x | (y << 1);
    }

    static Node GetLeftmost(Node start)
    {
        Node p = start, left = start;
        do
        {
            // Smallest x wins, with ties broken by smallest y.
            if (p.x < left.x || (p.x == left.x && p.y < left.y)) left = p;
            p = p.next;
        } while (p != start);
        return left;
    }

    /// <summary>
    /// Each line is one edge's cross-product sign test, so p on an edge still counts as inside.
    /// </summary>
    static bool InTriangle(double ax, double ay, double bx, double by, double cx, double cy, double px, double py) =>
        (cx - px) * (ay - py) >= (ax - px) * (cy - py) &&
        (ax - px) * (by - py) >= (bx - px) * (ay - py) &&
        (bx - px) * (cy - py) >= (cx - px) * (by - py);

    static bool InTriangleExceptFirst(double ax, double ay, double bx, double by, double cx, double cy, double px, double py) =>
        !(ax == px && ay == py) && InTriangle(ax, ay, bx, by, cx, cy, px, py);

    /// <summary>
    /// A diagonal must not join neighbours or cross any edge. It then needs to leave both ends into
    /// the inside, have its midpoint inside and not run along a flat corner, unless a and b
    /// coincide and both corners have positive Area.
    /// </summary>
    static bool IsValidDiagonal(Node a, Node b) =>
        a.next.i != b.i && a.prev.i != b.i && !IntersectsPolygon(a, b) &&
        (LocallyInside(a, b) && LocallyInside(b, a) && MiddleInside(a, b) &&
         (Area(a.prev, a, b.prev) != 0 || Area(a, b.prev, b) != 0) ||
         Equal(a, b) && Area(a.prev, a, a.next) > 0 && Area(b.prev, b, b.next) > 0);

    /// <summary>
    /// Twice the signed area of p, q, r; it is negative when the three turn counter-clockwise in
    /// y-up axes, the turn an ear needs.
    /// </summary>
    static double Area(Node p, Node q, Node r) => (q.y - p.y) * (r.x - q.x) - (q.x - p.x) * (r.y - q.y);

    static bool Equal(Node a, Node b) => a.x == b.x && a.y == b.y;

    /// <summary>
    /// In the general case, each segment's ends lie on opposite sides of the other. The collinear
    /// cases count touching or overlapping as crossing.
    /// </summary>
    static bool Intersects(Node p1, Node q1, Node p2, Node q2)
    {
        int o1 = Math.Sign(Area(p1, q1, p2)), o2 = Math.Sign(Area(p1, q1, q2));
        int o3 = Math.Sign(Area(p2, q2, p1)), o4 = Math.Sign(Area(p2, q2, q1));
        if (o1 != o2 && o3 != o4) return true;
        if (o1 == 0 && OnSegment(p1, p2, q1)) return true;
        if (o2 == 0 && OnSegment(p1, q2, q1)) return true;
        if (o3 == 0 && OnSegment(p2, p1, q2)) return true;
        if (o4 == 0 && OnSegment(p2, q1, q2)) return true;
        return false;
    }

    /// <summary>
    /// This is only a bounding-box test, so it means "on the segment" only where the callers
    /// already know q is collinear with p and r.
    /// </summary>
    static bool OnSegment(Node p, Node q, Node r) =>
        q.x <= Math.Max(p.x, r.x) && q.x >= Math.Min(p.x, r.x) && q.y <= Math.Max(p.y, r.y) && q.y >= Math.Min(p.y, r.y);

    static bool IntersectsPolygon(Node a, Node b)
    {
        Node p = a;
        do
        {
            // Edges with an end whose vertex index equals a's or b's are skipped, so the
            // diagonal's own endpoints, and doubled copies of them, do not count as crossings.
            if (p.i != a.i && p.next.i != a.i && p.i != b.i && p.next.i != b.i && Intersects(p, p.next, a, b)) return true;
            p = p.next;
        } while (p != a);
        return false;
    }

    /// <summary>
    /// Whether a line from a towards b starts into the polygon: at a convex corner (Area &lt; 0), b
    /// must lie within the corner's wedge; at a reflex one, it must not lie in the outside wedge.
    /// </summary>
    static bool LocallyInside(Node a, Node b) =>
        Area(a.prev, a, a.next) < 0
            ? Area(a, b, a.next) >= 0 && Area(a, a.prev, b) >= 0
            : Area(a, b, a.prev) < 0 || Area(a, a.next, b) < 0;

    static bool MiddleInside(Node a, Node b)
    {
        Node p = a;
        bool inside = false;
        // Even-odd ray cast from the midpoint of a–b towards +x over the ring; each edge spanning
        // py that the ray crosses toggles inside.
        double px = (a.x + b.x) / 2, py = (a.y + b.y) / 2;
        do
        {
            if (((p.y > py) != (p.next.y > py)) && p.next.y != p.y &&
                (px < (p.next.x - p.x) * (py - p.y) / (p.next.y - p.y) + p.x)) inside = !inside;
            p = p.next;
        } while (p != a);
        return inside;
    }

    static Node SplitPolygon(Node a, Node b)
    {
        // Adds copies a2 and b2 and relinks so that a goes straight to b, while the copies close a
        // second loop b2→a2→old a.next…old b.prev→b2. On one ring, this cuts it in two along a–b;
        // with a on the outline and b on a hole, it merges them into one ring through a doubled
        // edge. The copies carry no z links.
        Node a2 = new(a.i, a.x, a.y), b2 = new(b.i, b.x, b.y), an = a.next, bp = b.prev;
        a.next = b; b.prev = a;
        a2.next = an; an.prev = a2;
        b2.next = a2; a2.prev = b2;
        bp.next = b2; b2.prev = bp;
        return b2;
    }

    static Node InsertNode(int i, double x, double y, Node last)
    {
        // Links a new node after last, or makes a one-node ring when last is null, and returns the
        // new node as the new last.
        var p = new Node(i, x, y);
        if (last == null) { p.prev = p; p.next = p; }
        else { p.next = last.next; p.prev = last; last.next.prev = p; last.next = p; }
        return p;
    }

    static void RemoveNode(Node p)
    {
        // Unlinks p from its ring and the z list but leaves p's own links set, which
        // CureLocalIntersections relies on to step onward from a removed node.
        p.next.prev = p.prev; p.prev.next = p.next;
        if (p.prevZ != null) p.prevZ.nextZ = p.nextZ;
        if (p.nextZ != null) p.nextZ.prevZ = p.prevZ;
    }

    static double SignedArea(double[] data, int start, int end)
    {
        double sum = 0;
        // Shoelace sum with j trailing i, starting from the last point. It gives twice the area,
        // positive for counter-clockwise order in y-up axes: the unit square
        // (0,0),(1,0),(1,1),(0,1) gives 2.
        for (int i = start, j = end - 2; i < end; i += 2) { sum += (data[j] - data[i]) * (data[i + 1] + data[j + 1]); j = i; }
        return sum;
    }
}
