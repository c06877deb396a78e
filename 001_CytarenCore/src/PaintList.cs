using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using Clipper2Lib;

namespace Cytaren.Core;

// Shared core library with the geometry primitives. Nothing in this file references UI, JS or
// any platform API.

// paint_color string bookkeeping. Each entry is kept as an index into a string table, and short
// strings are interned so that every DISTINCT short string is stored once. This is valid because
// entries are only ever REPLACED whole, never mutated in place. Identical strings resolve to the
// same table entry, so lookups return the same values; memory is the whole point.
public sealed class PaintList : IEnumerable<string> {
    private readonly List<int> ids = new List<int>();
    /// <summary>
    /// Slot 0 is reserved for null and empty, so an empty string reads back as null.
    /// </summary>
    private readonly List<string> table = new List<string> { null };
    private readonly Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Strings up to 12 characters are interned; longer ones get a new table slot on every add or
    /// assignment.
    /// </summary>
    private const int InternMax = 12;

    public int Count => ids.Count;
    public int Capacity { get => ids.Capacity; set => ids.Capacity = value; }
    public int DistinctCount => table.Count;
    /// <summary>
    /// Assigning never frees the old slot; table slots are only released by Clear.
    /// </summary>
    public string this[int i] { get => table[ids[i]]; set => ids[i] = Intern(value); }
    public void Add(string s) { ids.Add(Intern(s)); }
    public void AddRange(PaintList other) {
        if (other == null || other.Count == 0) return;
        // map[0] stays 0 because Intern(null) returns 0. Every slot of the other table is
        // re-interned, so each of its long strings adds a slot here even if no entry uses it.
        var map = new int[other.table.Count];
        for (int i = 0; i < map.Length; i++) map[i] = Intern(other.table[i]);
        // Grow once so the copy loop below does not reallocate repeatedly.
        ids.Capacity = Math.Max(ids.Capacity, ids.Count + other.ids.Count);
        for (int i = 0, n = other.ids.Count; i < n; i++) ids.Add(map[other.ids[i]]);
    }
    public void AddRange(IEnumerable<string> other) {
        if (other == null) return;
        if (other is PaintList p) { AddRange(p); return; }
        foreach (var s in other) Add(s);
    }
    // Null/empty entries all map to table slot 0. Short strings are always interned, so one
    // index lookup gives the only slot they can occupy and membership is a scan for that slot.
    // Long strings are stored without interning and are compared by value.
    public bool Contains(string s) {
        if (string.IsNullOrEmpty(s)) {
            for (int i = 0; i < ids.Count; i++) if (ids[i] == 0) return true;
            return false;
        }
        if (s.Length <= InternMax) {
            if (!index.TryGetValue(s, out int want)) return false;
            for (int i = 0; i < ids.Count; i++) if (ids[i] == want) return true;
            return false;
        }
        for (int i = 0; i < ids.Count; i++)
            if (string.Equals(table[ids[i]], s, StringComparison.Ordinal)) return true;
        return false;
    }
    /// <summary>
    /// Re-add null so slot 0 stays the null/empty entry after clearing.
    /// </summary>
    public void Clear() { ids.Clear(); table.Clear(); table.Add(null); index.Clear(); }
    /// <summary>
    /// Only the id is removed; its string stays in the table.
    /// </summary>
    public void RemoveAt(int i) => ids.RemoveAt(i);
    private int Intern(string s) {
        if (string.IsNullOrEmpty(s)) return 0;
        // Long strings are stored as they are, without interning.
        if (s.Length > InternMax) { table.Add(s); return table.Count - 1; }
        if (index.TryGetValue(s, out int k)) return k;
        table.Add(s);
        k = table.Count - 1;
        index[s] = k;
        return k;
    }
    public IEnumerator<string> GetEnumerator() { for (int i = 0; i < ids.Count; i++) yield return table[ids[i]]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
