namespace Cytaren.Core;

// Triangle corners grouped by the undirected edge that starts at each corner.
public sealed class EdgeIndex
{
    private readonly Mesh m;
    public readonly int[] Id;
    public readonly int[] Start;
    public readonly int[] Group;

    /// <summary>
    /// Corner c is position c in T, and its edge runs from T[c] to T[Next(c)]. Corners whose edge
    /// has equal endpoints are left out and keep Group -1.
    /// </summary>
    public EdgeIndex(Mesh mesh)
    {
        m = mesh;
        int corners = m.T.Count;
        var key = new long[corners];
        Id = new int[corners];
        int count = 0;
        for (int c = 0; c < corners; c++)
        {
            int s = m.T[c], e = m.T[Next(c)];
            if (s == e) continue;
            key[count] = s < e ? (long)s << 32 | (uint)e : (long)e << 32 | (uint)s;
            Id[count++] = c;
        }
        // Sorting brings all corners of one edge together. Group g occupies
        // Id[Start[g]..Start[g+1]).
        System.Array.Sort(key, Id, 0, count);

        Group = new int[corners];
        for (int c = 0; c < corners; c++) Group[c] = -1;
        var starts = new System.Collections.Generic.List<int>(count / 2 + 1);
        for (int i = 0; i < count; i++)
        {
            if (i == 0 || key[i] != key[i - 1]) starts.Add(i);
            Group[Id[i]] = starts.Count - 1;
        }
        starts.Add(count);
        Start = starts.ToArray();
    }

    /// <summary>
    /// Example: corner 2 steps to 0, and corner 5 steps to 3.
    /// </summary>
    public static int Next(int c) => c % 3 == 2 ? c - 2 : c + 1;

    public int Groups => Start.Length - 1;
    public int Size(int g) => Start[g + 1] - Start[g];

    // Any corner of the group, and the two endpoints in ascending order.
    public int First(int g) => Id[Start[g]];
    public int Low(int g) { int c = Id[Start[g]]; return System.Math.Min(m.T[c], m.T[Next(c)]); }
    public int High(int g) { int c = Id[Start[g]]; return System.Math.Max(m.T[c], m.T[Next(c)]); }

    // +1 if the corner stores its edge low->high, -1 if high->low.
    public int Dir(int c) => m.T[c] < m.T[Next(c)] ? 1 : -1;
    public bool BothWays(int g)
    {
        bool f = false, b = false;
        for (int k = Start[g]; k < Start[g + 1]; k++)
        { if (Dir(Id[k]) > 0) f = true; else b = true; }
        return f && b;
    }

    // The other corner of a two-corner group, or -1.
    public int Partner(int c)
    {
        // Returns -1 for an edge with one corner or with three or more.
        int g = Group[c]; if (g < 0 || Start[g + 1] - Start[g] != 2) return -1;
        int o = Id[Start[g]]; return o != c ? o : Id[Start[g] + 1];
    }
}
