/*
 * Keeps the process-wide ring configuration. Build turns a RingBook into a snapshot of five bands
 * in voxel units, and Adopt and Reset each publish a book and a snapshot with separate volatile
 * writes. The column queries read Snapshot once into a local and use it for both the ring lookup
 * and the band fetch, so a concurrent swap cannot mix two snapshots in one answer. RingAt refines
 * the radius-based ring with the optional BiomeAt callback, letting a biome region carry an inner
 * ring outward. Levels map onto tiers in blocks of LevelsPerTier.
 */
using Belnozo.Items;

namespace Belnozo.World;

public static class WorldRings
{
    public static int Count => Snapshot.Count;
    public static bool HasEdge => Snapshot.HasEdge;
    public static int EdgeRadiusVoxels => Snapshot.EdgeRadiusVoxels;

    static RingsSnapshot _snapshot = Build(RingBook.Default(), edge: true);
    static RingBook _book = RingBook.Default();
    /// <summary>
    /// Build increments this counter, so each built snapshot gets a distinct version.
    /// </summary>
    static int _versions;

    public const int LevelsPerTier = 10;
    /// <summary>
    /// When this is null, RingAt uses the plain radius ring with no biome snapping.
    /// </summary>
    public static Func<int, int, Biome>? BiomeAt;
    public const int SnapVoxels = 1408;
    /// <summary>
    /// RingAt steps inward in SnapStep strides up to SnapVoxels, which gives 1408 / 128 = 11
    /// samples.
    /// </summary>
    const int SnapStep = 128;

    public static RingsSnapshot Snapshot => Volatile.Read(in _snapshot);

    public static RingSpec SpecForTier(int tier)
    {
        var book = Volatile.Read(in _book);
        // The first ring with the tier wins. If none matches, the result is RingSpec's default
        // value.
        return book.Rings.FirstOrDefault(r => r.Tier == tier);
    }

    public static RingSpec SpecAt(int wx, int wz) => SpecForTier(TierAt(wx, wz));

    static RingsSnapshot Build(RingBook book, bool edge)
    {
        // The book is normalised first, and then exactly five rings are read from it.
        book.Normalise();
        var bands = new Band[5];
        for (int i = 0; i < bands.Length; i++)
        {
            var ring = book.Rings[i];
            // Metres become voxels, truncated toward zero: 250.7 m gives 501.4, which becomes 501.
            long radius = (long)WorldScale.ToVoxels(ring.OuterRadiusMetres);
            // Tiers are floored at 1 and mob scales at 0.1. The lists are copied with ToArray, so
            // later edits to the book do not reach this snapshot.
            bands[i] = new Band(
                ring.Name,
                OuterRadiusSquared: radius * radius,
                OuterRadiusVoxels: (int)radius,
                Tier: Math.Max(1, ring.Tier),
                MobHealthScale: MathF.Max(0.1f, ring.MobHealthScale),
                MobDamageScale: MathF.Max(0.1f, ring.MobDamageScale),
                MobXpScale: MathF.Max(0.1f, ring.MobXpScale),
                Pois: ring.Pois.ToArray(),
                Biomes: ring.Biomes.ToArray(),
                Items: ring.Items.ToArray(),
                Assets: ring.Assets.ToArray(),
                Ores: ring.Ores.ToArray(),
                Enabled: ring.Enabled);
        }
        return new RingsSnapshot(bands, edge, Interlocked.Increment(ref _versions));
    }

    public static void Adopt(RingDatabase rings)
    {
        Volatile.Write(ref _book, rings.Book);
        Volatile.Write(ref _snapshot, Build(rings.Book, edge: rings.Book.EdgeOfTheWorld));
    }

    public static void Reset()
    {
        var book = RingBook.Default();
        Volatile.Write(ref _book, book);
        Volatile.Write(ref _snapshot, Build(book, edge: true));
    }

    public static int MaxLevel => Count * LevelsPerTier;

    public static int TierForLevel(int level)
    {
        // Level 1 and level 10 give tier 1, and level 11 gives tier 2. Levels below 1 count as 1.
        // With five rings, level 60 computes 6 and is clamped to 5.
        return Math.Clamp((Math.Max(1, level) - 1) / LevelsPerTier + 1, 1, Count);
    }

    public static (int Min, int Max) LevelsForTier(int tier)
    {
        int value = Math.Clamp(tier, 1, Count);
        // Tier 3 gives levels 21 to 30. Out-of-range tiers are clamped first.
        return ((value - 1) * LevelsPerTier + 1, value * LevelsPerTier);
    }

    internal static int RingByRadius(long wx, long wz) => Snapshot.RingByRadius(wx, wz);

    public static int RingAt(int wx, int wz) => RingAt(wx, wz, Snapshot);

    static int RingAt(int wx, int wz, RingsSnapshot rings)
    {
        int result = rings.RingByRadius(wx, wz);
        // Ring 0 cannot go any lower, and without BiomeAt there is nothing to snap against.
        if (result == 0 || BiomeAt is not { } biomeAt) return result;
        var biome = biomeAt(wx, wz);
        double distance = Math.Sqrt((double)wx * wx + (double)wz * wz);
        // Within one voxel of the origin there is no inward direction to walk.
        if (distance < 1) return result;
        // This is a unit vector toward the origin scaled to SnapStep. At (1000,0) each step is
        // (-128,0).
        double stepX = -wx / distance * SnapStep;
        double stepZ = -wz / distance * SnapStep;
        // Walks inward while the biome stays the same and keeps the lowest ring seen. As a result,
        // a biome patch that crosses a boundary within 1408 voxels takes the inner ring's value.
        // The walk stops early at a change of biome or at ring 0.
        for (int i = 1; i * SnapStep <= SnapVoxels; i++)
        {
            int sampleX = wx + (int)(stepX * i);
            int sampleZ = wz + (int)(stepZ * i);
            if (biomeAt(sampleX, sampleZ) != biome) break;
            result = Math.Min(result, rings.RingByRadius(sampleX, sampleZ));
            if (result == 0) break;
        }
        return result;
    }

    public static bool Beyond(int wx, int wz) => Snapshot.Beyond(wx, wz);

    public static string NameOf(int ring) => Snapshot.BandOf(ring).Name;

    public static int OuterRadiusVoxels(int ring) => Snapshot.OuterRadiusVoxels(ring);

    /// <summary>Tier of the ring containing the given ground column.</summary>
    public static int TierAt(int wx, int wz)
    {
        var rings = Snapshot;
        return rings.Bands[RingAt(wx, wz, rings)].Tier;
    }

    /// <summary>Mob difficulty at a ground column, from live data: health, damage and XP scale.</summary>
    public static (float Health, float Damage, float Xp) MobScalesAt(int wx, int wz)
    {
        var rings = Snapshot;
        var band = rings.Bands[RingAt(wx, wz, rings)];
        return (band.MobHealthScale, band.MobDamageScale, band.MobXpScale);
    }

    /// <summary>Scales for a tier. This falls back to the highest defined tier at or below it,
    /// then to the lowest defined tier.</summary>
    public static (float Health, float Damage, float Xp) MobScalesForTier(int tier)
    {
        var bands = Snapshot.Bands;
        int exact = -1;
        for (int i = 0; i < bands.Length; i++)
        {
            if (bands[i].Tier != tier) continue;
            // When several bands share the tier, an enabled band beats a disabled one. Otherwise
            // the first match is kept.
            if (exact < 0 || (bands[i].Enabled && !bands[exact].Enabled)) exact = i;
        }
        if (exact >= 0) return Scales(bands[exact]);
        int fallback = -1;
        int lowest = 0;
        for (int i = 0; i < bands.Length; i++)
        {
            var band = bands[i];
            // Tracks the band with the smallest tier, keeping the first on ties. It is used only
            // when every tier is above the request.
            if (band.Tier < bands[lowest].Tier) lowest = i;
            if (band.Tier > tier) continue;
            // Chooses the highest tier at or below the request, preferring enabled bands on ties.
            // With tiers 1, 2 and 4, a request for tier 3 takes tier 2.
            if (fallback < 0 || band.Tier > bands[fallback].Tier ||
                (band.Tier == bands[fallback].Tier && band.Enabled && !bands[fallback].Enabled))
                fallback = i;
        }
        return Scales(bands[fallback >= 0 ? fallback : lowest]);
    }

    /// <summary>The rock a terrain column shows, from live data. Columns are pinned to a
    /// 16-voxel cell so a seam stays a seam instead of speckling, and a ring's single entry
    /// covers its whole area.</summary>
    public static ResourceKind OreAt(int wx, int wz)
    {
        var rings = Snapshot;
        var ores = rings.Bands[RingAt(wx, wz, rings)].Ores;
        int mine = 0;
        foreach (var ore in ores)
            if (ResourceSpots.CanBeMined(ore)) mine++;
        // With no mineable ore the column is plain stone, and with one mineable ore that ore is
        // returned without hashing.
        if (mine == 0) return ResourceKind.Stone;
        if (mine == 1)
            foreach (var ore in ores)
                if (ResourceSpots.CanBeMined(ore)) return ore;
        // The arithmetic shift floors negative values, so wx = -1 lands in cell -1 and the
        // 16-voxel cells stay even across zero.
        int cx = wx >> 4, cz = wz >> 4;
        int hash = cx * 73856093 ^ cz * 19349663;
        int h = (hash ^ (hash >>> 13)) * unchecked((int)0x9E3779B1);
        // The unsigned modulo gives 0 to mine-1, and that many mineable entries are then skipped
        // to pick the ore.
        int pick = (int)(((uint)(h ^ (h >>> 16))) % (uint)mine);
        foreach (var ore in ores)
            if (ResourceSpots.CanBeMined(ore) && pick-- == 0) return ore;
        return ResourceKind.Stone;
    }

    /// <summary>A band's ore table as authored.</summary>
    public static IReadOnlyList<ResourceKind> OresOf(int ring) => Snapshot.BandOf(ring).Ores;

    static bool Allowed(string[] list, string id) =>
        list.Length == 0 || list.Any(entry => string.Equals(entry, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the band at this column lists the named POI.</summary>
    public static bool PoiAllowed(int wx, int wz, string poiId) => Allowed(BandAt(wx, wz).Pois, poiId);
    /// <summary>True when the band at this column lists the named biome.</summary>
    public static bool BiomeAllowed(int wx, int wz, Biome biome) => Allowed(BandAt(wx, wz).Biomes, biome.ToString());
    /// <summary>True when the band at this column lists the named mob item.</summary>
    public static bool ItemAllowed(int wx, int wz, string itemId) => Allowed(BandAt(wx, wz).Items, itemId);
    /// <summary>True when the band at this column lists the named asset.</summary>
    public static bool AssetAllowed(int wx, int wz, string assetId) => Allowed(BandAt(wx, wz).Assets, assetId);

    static Band BandAt(int wx, int wz)
    {
        var rings = Snapshot;
        return rings.Bands[RingAt(wx, wz, rings)];
    }

    /// <summary>
    /// A band as stored in a snapshot: radii are in voxels and already squared for comparison, and
    /// the scales and tier are already clamped.
    /// </summary>
    internal readonly record struct Band(
        string Name,
        long OuterRadiusSquared,
        int OuterRadiusVoxels,
        int Tier,
        float MobHealthScale,
        float MobDamageScale,
        float MobXpScale,
        string[] Pois,
        string[] Biomes,
        string[] Items,
        string[] Assets,
        ResourceKind[] Ores,
        bool Enabled);

    internal static (float, float, float) Scales(Band band) =>
        (band.MobHealthScale, band.MobDamageScale, band.MobXpScale);
}
