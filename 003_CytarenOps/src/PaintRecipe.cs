#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Cytaren.Core;

namespace Cytaren.Ops;

// The paint-resolver abstraction. A recipe turns the shared field layer and a
// slot scheme into final paint.
public abstract class PaintRecipe
{
    // What this recipe is called, and the parameters it applies.
    public abstract string Name { get; }
    public abstract IDictionary<string, float> Params { get; }
    public abstract float[] VertexAreas { get; }

    /// <summary>
    /// Produces the final per-triangle paint from the mesh, its field layer and the slot scheme;
    /// progress text goes to log.
    /// </summary>
    public abstract byte[] Compose(SurfaceMesh m, SurfaceFields f, Scheme sc, Action<string> log);

    // The field-layer configuration this recipe wants.
    public virtual FieldBuilder.Profile Fields => default;

    /// <summary>
    /// Entries look like "name=value". An entry with no '=' or a leading '=' is skipped, and so is
    /// an unknown name. Values parse with the invariant culture, so "0.5" reads the same in every
    /// locale.
    /// </summary>
    public void Set(IEnumerable<string> kvs)
    {
        if (kvs == null) return;
        foreach (string kv in kvs)
        {
            int eq = kv.IndexOf('=');
            if (eq <= 0) continue;
            string keyName = kv.Substring(0, eq);
            if (!Params.ContainsKey(keyName)) continue;
            Params[keyName] = float.Parse(kv.Substring(eq + 1), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Only known names are taken; each double is narrowed to float.
    /// </summary>
    public void Set(IDictionary<string, double> p)
    {
        if (p == null) return;
        foreach (var kv in p)
            if (Params.ContainsKey(kv.Key)) Params[kv.Key] = (float)kv.Value;
    }
    /// <summary>
    /// Ordinal key order keeps the listing stable from run to run.
    /// </summary>
    public IEnumerable<KeyValuePair<string, float>> Describe() => Params.OrderBy(kv => kv.Key, StringComparer.Ordinal);

    /// <summary>
    /// Keep this list in step with the cases in Create, since its error message prints it.
    /// </summary>
    public static List<string> Names() => new() { "auto", "skulltopus", "bloomrot" };

    // "auto" is the general default.
    public static PaintRecipe Create(string name)
    {
        // A null name selects "auto", and matching ignores case.
        return (name ?? "auto").ToLowerInvariant() switch
        {
            "auto" => new AutoRecipe(),
            "skulltopus" => new SkulltopusRecipe(),
            "bloomrot" => new BloomRotRecipe(),
            _ => throw new ArgumentException($"unknown recipe '{name}'; known recipes are " + string.Join(", ", Names()))
        };
    }
}
