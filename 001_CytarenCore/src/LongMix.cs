namespace Cytaren.Core;

/// <summary>
/// Hashes packed keys such as (a &lt;&lt; 32 | b) so that both halves spread over the buckets;
/// long.GetHashCode only folds the halves together.
/// </summary>
public sealed class LongMix : IEqualityComparer<long>
{
    public static readonly LongMix I = new();

    public bool Equals(long a, long b) => a == b;

    public int GetHashCode(long k)
    {
        ulong x = (ulong)k;
        x ^= x >> 33; x *= 0xff51afd7ed558ccdUL;
        x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53UL;
        x ^= x >> 33;
        return (int)x;
    }
}
