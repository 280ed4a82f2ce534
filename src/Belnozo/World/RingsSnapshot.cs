/*
 * Holds a set of ring bands fixed at construction, together with an edge flag and a version, and
 * answers distance questions against them. Ring lookup compares the squared distance from the
 * origin with each enabled band's squared outer radius. Disabled bands are skipped, and any point
 * past every enabled band falls to the last enabled one. The fingerprint depends only on the band
 * geometry and the snap distance, so two snapshots with the same radii match even when their
 * versions differ.
 */
namespace Belnozo.World;

public sealed class RingsSnapshot
{
    internal RingsSnapshot(WorldRings.Band[] bands, bool edge, int version)
    {
        Bands = bands;
        HasEdge = edge;
        Version = version;
        Fingerprint = FingerprintOf(bands);
    }

    internal WorldRings.Band[] Bands { get; }
    public int Count => Bands.Length;
    public bool HasEdge { get; }
    public int Version { get; }
    public ulong Fingerprint { get; }
    /// <summary>
    /// Reads the last band whether or not it is enabled, unlike Beyond, which uses the last enabled
    /// band.
    /// </summary>
    public int EdgeRadiusVoxels => Bands[^1].OuterRadiusVoxels;

    public int OuterRadiusVoxels(int ring) => BandOf(ring).OuterRadiusVoxels;

    /// <summary>
    /// Out-of-range indices are clamped, so -3 reads band 0 and 99 reads the last band.
    /// </summary>
    internal WorldRings.Band BandOf(int ring) => Bands[Math.Clamp(ring, 0, Bands.Length - 1)];

    internal int RingByRadius(long wx, long wz)
    {
        // Compared squared, which avoids a square root. At (300,400) this is 250000, which matches
        // a band with a 500-voxel outer radius because the test is inclusive.
        long radiusSquared = wx * wx + wz * wz;
        for (int ring = 0; ring < Bands.Length; ring++)
        {
            if (Bands[ring].Enabled && radiusSquared <= Bands[ring].OuterRadiusSquared)
                return ring;
        }
        // Points outside every enabled band count as the outermost enabled ring, so that ring has
        // no outer limit.
        return LastEnabled();
    }

    public bool Beyond(int wx, int wz)
    {
        if (!HasEdge) return false;
        // The coordinates are widened to long before multiplying, so large int coordinates cannot
        // overflow the square.
        long radiusSquared = (long)wx * wx + (long)wz * wz;
        return radiusSquared > Bands[LastEnabled()].OuterRadiusSquared;
    }

    int LastEnabled()
    {
        for (int ring = Bands.Length - 1; ring >= 0; ring--)
            if (Bands[ring].Enabled) return ring;
        // If no band is enabled, ring 0 is used.
        return 0;
    }

    static ulong FingerprintOf(WorldRings.Band[] bands)
    {
        // FNV-1a over each int's four bytes, low byte first.
        ulong hash = 14695981039346656037UL;
        hash = Mix(hash, bands.Length);
        foreach (var ring in bands) hash = Mix(hash, ring.OuterRadiusVoxels);
        // SnapVoxels is mixed in because RingAt's results also depend on the snap distance.
        return Mix(hash, WorldRings.SnapVoxels);
    }

    static ulong Mix(ulong hash, int value)
    {
        for (int shift = 0; shift < 32; shift += 8)
        {
            hash ^= (byte)(value >> shift);
            hash *= 1099511628211UL;
        }
        return hash;
    }
}
