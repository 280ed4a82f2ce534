using System.Diagnostics;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The bare landform's sea as the first pass (M1) classifies it, and every lattice node's distance
/// to the nearest strip sea (ocean or lagoon) in blocks, built once for a seed and rings.
/// </summary>
public sealed class CoastDistanceField
{
    private readonly float[] _distance;

    private CoastDistanceField(M1SeaMap sea, float[] distance, double classifyMs, double transformMs)
    {
        Sea = sea;
        _distance = distance;
        ClassifyMs = classifyMs;
        TransformMs = transformMs;
    }

    /// <summary>The M1 pass's sea classification.</summary>
    public M1SeaMap Sea { get; }

    public RiverLattice Lattice => Sea.Lattice;

    public double ClassifyMs { get; }

    public double TransformMs { get; }

    public double BuildMs => ClassifyMs + TransformMs;

    /// <summary>What the field holds: the sea map and a float a node.</summary>
    public long RetainedBytes => Sea.RetainedBytes + _distance.Length * 4L;

    /// <summary>
    /// The distance from a world position to the nearest strip sea, in blocks, interpolated
    /// between the four nodes around it; 0 on the sea.
    /// </summary>
    public float DistanceToShoreV(float x, float z)
    {
        var lattice = Lattice;
        float fx = (x + lattice.HalfExtent) / lattice.Spacing, fz = (z + lattice.HalfExtent) / lattice.Spacing;
        int ix = Math.Clamp((int)MathF.Floor(fx), 0, lattice.Side - 2), iz = Math.Clamp((int)MathF.Floor(fz), 0, lattice.Side - 2);
        float tx = Math.Clamp(fx - ix, 0f, 1f), tz = Math.Clamp(fz - iz, 0f, 1f);
        int node = lattice.NodeAt(ix, iz);
        float top = _distance[node] * (1f - tx) + _distance[node + 1] * tx;
        float bottom = _distance[node + lattice.Side] * (1f - tx) + _distance[node + lattice.Side + 1] * tx;
        return top * (1f - tz) + bottom * tz;
    }

    /// <summary>Classifies the sea and measures every node's distance to it.</summary>
    internal static CoastDistanceField Build(TerrainGenerator generator, RingsSnapshot rings)
    {
        var watch = Stopwatch.StartNew();
        M1SeaMap sea = RiverNetworkBuilder.ClassifyM1Sea(generator, rings);
        double classifyMs = watch.Elapsed.TotalMilliseconds;
        watch.Restart();

        var lattice = sea.Lattice;
        int side = lattice.Side;
        var distance = new float[lattice.NodeCount];
        for (int node = 0; node < distance.Length; node++)
            distance[node] = sea.IsStripSea(node) ? 0f : float.MaxValue;
        // A two-pass chamfer transform: straight steps cost the spacing, diagonal ones its
        // diagonal.
        float straight = lattice.Spacing, diagonal = lattice.Spacing * MathF.Sqrt(2f);
        void Relax(int node, int from, float step)
        {
            if (distance[from] + step < distance[node]) distance[node] = distance[from] + step;
        }
        for (int iz = 0; iz < side; iz++)
            for (int ix = 0; ix < side; ix++)
            {
                int node = iz * side + ix;
                if (iz > 0)
                {
                    if (ix > 0) Relax(node, node - side - 1, diagonal);
                    Relax(node, node - side, straight);
                    if (ix < side - 1) Relax(node, node - side + 1, diagonal);
                }
                if (ix > 0) Relax(node, node - 1, straight);
            }
        for (int iz = side - 1; iz >= 0; iz--)
            for (int ix = side - 1; ix >= 0; ix--)
            {
                int node = iz * side + ix;
                if (iz < side - 1)
                {
                    if (ix < side - 1) Relax(node, node + side + 1, diagonal);
                    Relax(node, node + side, straight);
                    if (ix > 0) Relax(node, node + side - 1, diagonal);
                }
                if (ix < side - 1) Relax(node, node + 1, straight);
            }
        return new CoastDistanceField(sea, distance, classifyMs, watch.Elapsed.TotalMilliseconds);
    }
}

/// <summary>
/// The coast field depends on the seed and the rings only, so its key carries both; built on first
/// ask and shared, the four most recent held.
/// </summary>
public static class CoastDistanceCache
{
    static readonly object Gate = new();
    static readonly List<((int Seed, ulong Rings) Key, Lazy<CoastDistanceField> Field)> Live = new();

    public static CoastDistanceField Get(TerrainGenerator generator, RingsSnapshot rings)
    {
        var key = (generator.Seed, rings.Fingerprint);
        Lazy<CoastDistanceField> entry;
        lock (Gate)
        {
            var i = Live.FindIndex(e => e.Key.Equals(key));
            // A hit moves the entry to the front, so eviction from the tail drops the least
            // recently used.
            if (i >= 0) { entry = Live[i].Field; Live.RemoveAt(i); Live.Insert(0, (key, entry)); }
            else
            {
                entry = new(() => CoastDistanceField.Build(generator, rings), LazyThreadSafetyMode.ExecutionAndPublication);
                Live.Insert(0, (key, entry));
                while (Live.Count > 4) Live.RemoveAt(Live.Count - 1);
            }
        }
        // Forced outside the lock, so a slow build never blocks lookups for other keys.
        return entry.Value;
    }
}
