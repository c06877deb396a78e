using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Cytaren.Formats;

/// <summary>
/// Where the p:UUIDs of a saved project come from: random guids (two projects saved from the same work
/// are then different) or a seeded sequence (the same shape saves byte for byte the same ids).
/// </summary>
public sealed class UuidSource
{
    private readonly byte[]? seed;
    private int counter;

    /// <summary>Two saves give two different project ids.</summary>
    public static UuidSource Random() => new UuidSource(null);

    /// <summary>The same shape saves byte for byte the same object ids.</summary>
    public static UuidSource Seeded(string seedText) => new UuidSource(Encoding.UTF8.GetBytes(seedText ?? ""));

    private UuidSource(byte[]? seed) => this.seed = seed;

    /// <summary>True for the seeded source - the project bytes are a pure function of the shape.</summary>
    public bool IsDeterministic => seed != null;

    /// <summary>The next object id in the sequence. The seeded form hashes the seed with its own counter,
    /// so it is exact; the random form takes a fresh guid per call.</summary>
    public Guid Next()
    {
        if (seed == null)
            return Guid.NewGuid();
        // Interlocked gives each caller its own counter value, and the first id uses n = 1.
        var n = Interlocked.Increment(ref counter);
        byte[] h;
        using (var sha = SHA256.Create())
        {
            var bytes = new byte[seed.Length + 4];
            Buffer.BlockCopy(seed, 0, bytes, 0, seed.Length);
            // The counter is appended big-endian after the seed bytes: n = 1 gives 00 00 00 01.
            bytes[seed.Length] = (byte)(n >> 24);
            bytes[seed.Length + 1] = (byte)(n >> 16);
            bytes[seed.Length + 2] = (byte)(n >> 8);
            bytes[seed.Length + 3] = (byte)n;
            h = sha.ComputeHash(bytes);
        }
        // a version-4 guid built from the hash, so the project file reads as ordinary uuids
        var g = new byte[16];
        Buffer.BlockCopy(h, 0, g, 0, 16);
        // Version nibble 4 and variant bits 10, as a version-4 uuid carries.
        g[7] = (byte)((g[7] & 0x0f) | 0x40);
        g[8] = (byte)((g[8] & 0x3f) | 0x80);
        // The first eight bytes go in as big-endian fields, so the uuid's text shows the hash
        // bytes in order.
        return new Guid(g[0] << 24 | g[1] << 16 | g[2] << 8 | g[3],
            (short)(g[4] << 8 | g[5]), (short)(g[6] << 8 | g[7]), g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
    }

    /// <summary>Start a save's sequence from its first uuid - the seeded file is the same file on every save.</summary>
    public void Reset() => counter = 0;
}
