using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Belnozo.Items;

namespace Belnozo.World;

/// <summary>
/// The catalogue of resource pits: which kinds can be mined, at what tier, what
/// they yield, how long they take to respawn, and which asset ids they draw as.
/// Per-cell mining patience is kept here as well.
/// </summary>
public static class ResourceSpots
{
    /// <summary>
    /// The forge material a whole block yields, or null for a block that yields nothing.
    /// </summary>
    public static ForgeMaterial? Yield(BlockType block) => block switch
    {
        BlockType.LogFallen or BlockType.LogFallenMossy  => ForgeMaterial.Wood,
        BlockType.OreCopper                              => ForgeMaterial.CopperOre,
        BlockType.OreIron                                => ForgeMaterial.IronOre,
        BlockType.OreAluminum                            => ForgeMaterial.AluminumOre,
        _ => null,
    };

    /// <summary>The resource kinds that can be mined.</summary>
    public static readonly ResourceKind[] Minable =
        { ResourceKind.Stone, ResourceKind.Copper, ResourceKind.Aluminum, ResourceKind.Iron };

    /// <summary>
    /// Reach is a distance limit, but its unit and how it is applied are left to its callers.
    /// </summary>
    public const int Reach = 5;

    // Mining patience per cell, in seconds. Never less than one second.
    static readonly ConcurrentDictionary<(int, int, int), float> Patience = new();

    /// <summary>
    /// The value is clamped to at least one second. A zero, negative or NaN input therefore stores
    /// 1, since MathF.Max returns the other operand when one is NaN. Setting a cell again
    /// overwrites its old value, and any thread may write.
    /// </summary>
    public static void SetPatience(int x, int y, int z, float seconds) =>
        Patience[(x, y, z)] = MathF.Max(1f, seconds);

    /// <summary>
    /// Returns null for a cell that was never set, so callers can tell "unset" apart from a stored
    /// value.
    /// </summary>
    public static float? PatienceAt(int x, int y, int z) =>
        Patience.TryGetValue((x, y, z), out var s) ? s : null;

    /// <summary>Forgets the patience of every cell.</summary>
    public static void ClearPatience() => Patience.Clear();

    /// <summary>The name shown to the player for a resource kind.</summary>
    public static string Display(ResourceKind kind) => kind switch
    {
        ResourceKind.Wood     => "WOOD",
        ResourceKind.Stone    => "STONE",
        ResourceKind.Copper   => "COPPER",
        ResourceKind.Aluminum => "ALUMINUM",
        ResourceKind.Flax     => "FLAX",
        _                     => "IRON",
    };

    /// <summary>
    /// May this kind be mined at all? True for the kinds listed in <see cref="Minable"/>.
    /// </summary>
    public static bool CanBeMined(ResourceKind kind) => Array.IndexOf(Minable, kind) >= 0;

    /// <summary>
    /// The mining tier of a kind; 0 for a kind that cannot be mined.
    /// </summary>
    public static int TierOf(ResourceKind kind) => kind switch
    {
        ResourceKind.Stone  => 1,
        ResourceKind.Copper or ResourceKind.Aluminum => 2,
        ResourceKind.Iron   => 3,
        _                   => 0,   // not minable
    };

    /// <summary>
    /// The authored kind, unless its tier is above what the given tier allows: then
    /// copper on tiers above 1, stone otherwise. Kinds that cannot be mined pass through.
    /// </summary>
    public static ResourceKind ForTier(ResourceKind authored, int tier)
    {
        // Wood and flax have no tier, so they are never swapped out.
        if (!CanBeMined(authored)) return authored;
        // A tier below 1 is treated as 1, so stone is always allowed. For example, Iron (tier 3)
        // on tier 2 becomes Copper, and on tier 0 or 1 becomes Stone.
        if (TierOf(authored) <= Math.Max(1, tier)) return authored;
        return tier > 1 ? ResourceKind.Copper : ResourceKind.Stone;
    }

    /// <summary>
    /// The ore a pit holds on a deep ring. Kinds that cannot be mined and untiered
    /// ground (<c>int.MaxValue</c>) keep the authored kind. A ring with no minable ores
    /// falls back to <see cref="ForTier"/>; a ring with one ore gives that ore; a ring
    /// with several picks one deterministically from <paramref name="room"/> and
    /// <paramref name="marker"/>.
    /// </summary>
    public static ResourceKind ForRing(ResourceKind authored, int tier, int room,
                                       int marker)
    {
        if (!CanBeMined(authored)) return authored;   // not minable
        // The int.MaxValue check comes before the ring lookup, so untiered ground never reaches
        // SpecForTier.
        if (tier == int.MaxValue) return authored;     // untiered ground
        var ores = WorldRings.SpecForTier(tier)?.Ores;
        // A tier with no ring spec, or a spec with an empty ore list, gives the plain tier cap
        // instead.
        if (ores is null || ores.Count == 0) return ForTier(authored, tier);

        // Drops kinds that cannot be mined and any repeats, so an ore listed twice on a ring is
        // not picked more often.
        var distinct = ores.Where(CanBeMined).Distinct().ToList();
        // A ring whose ores are all unminable falls back to the tier rule, the same as a ring with
        // no ores at all.
        if (distinct.Count == 0) return ForTier(authored, tier);
        if (distinct.Count == 1) return distinct[0];
        // Mixes room and marker into a 32-bit hash so the same pit always picks the same ore from
        // the ring. The multiplies wrap silently, since unchecked is the default for non-constant
        // ints.
        uint h = (uint)(room * 73856093 ^ (unchecked(marker * 19349663)));
        // These xor-shift and multiply rounds spread the bits before the modulo. Without them,
        // nearby room or marker values would tend to land on the same ore.
        h ^= h >> 13; h *= 2654435761u; h ^= h >> 16;
        return distinct[(int)(h % (uint)distinct.Count)];
    }

    /// <summary>
    /// The asset a pit draws as once its kind has changed from <paramref name="authored"/>
    /// to <paramref name="actual"/>: the same shape of pit for the actual kind. Any asset
    /// that is not a pit of the authored kind passes through unchanged.
    /// </summary>
    public static string ArtForTier(string assetId, ResourceKind authored,
                                    ResourceKind actual)
    {
        // An unchanged kind returns at once, before the scan over every kind and shape.
        if (actual == authored) return assetId;
        // Only an asset that is a pit of the authored kind is remapped, and its shape is kept. For
        // example, ore_pit_iron_cluster authored as Iron and actual Copper becomes
        // ore_pit_copper_cluster.
        foreach (var (k, shape, asset) in AllPits())
            if (k == authored && string.Equals(asset, assetId, StringComparison.OrdinalIgnoreCase))
                return PitAsset(actual, shape);
        return assetId;
    }

    /// <summary>
    /// The forge material a resource kind yields.
    /// </summary>
    public static ForgeMaterial Material(ResourceKind kind) => kind switch
    {
        ResourceKind.Wood     => ForgeMaterial.Wood,
        ResourceKind.Stone    => ForgeMaterial.Stone,
        ResourceKind.Copper   => ForgeMaterial.CopperOre,
        ResourceKind.Aluminum => ForgeMaterial.AluminumOre,
        ResourceKind.Flax     => ForgeMaterial.Flax,
        _                     => ForgeMaterial.IronOre,
    };

    /// <summary>
    /// Seconds before a pit of this kind respawns, unless it sets its own.
    /// </summary>
    public static float DefaultRespawnSeconds(ResourceKind kind) => kind switch
    {
        ResourceKind.Wood                           => 60f,
        ResourceKind.Stone                          => 60f,
        ResourceKind.Copper or ResourceKind.Aluminum => 120f,
        ResourceKind.Flax                           => 600f,
        _                                           => 180f,
    };

    /// <summary>
    /// How much a pit yields: flax always one, any other kind at least one.
    /// </summary>
    public static int Yield(ResourceKind kind, int pitYield) =>
        kind == ResourceKind.Flax ? 1 : Math.Max(1, pitYield);

    /// <summary>
    /// The pit asset for a kind and shape. Unknown kinds read as iron's.
    /// </summary>
    public static string PitAsset(ResourceKind kind, PitShape shape) => (kind switch
    {
        ResourceKind.Wood     => "log_pile_fallen",
        ResourceKind.Stone    => "ore_pit_stone",
        ResourceKind.Copper   => "ore_pit_copper",
        ResourceKind.Aluminum => "ore_pit_aluminum",
        ResourceKind.Flax     => "flax_plant",
        _                     => "ore_pit_iron",
    }) + shape switch
    {
        PitShape.Outcrop => "",
        PitShape.Cluster => "_cluster",
        _                => "_scree",
    };

    /// <summary>The common case: the outcrop shape.</summary>
    public static string PitAsset(ResourceKind kind) => PitAsset(kind, PitShape.Outcrop);

    /// <summary>
    /// EVERY pit asset, as (kind, shape, asset id), for every <see cref="ResourceKind"/>
    /// and every <see cref="PitShape"/>.
    /// </summary>
    public static IEnumerable<(ResourceKind Kind, PitShape Shape, string Asset)> AllPits()
    {
        // This yields one entry per kind and shape, so it grows with both enums. Lookups that use
        // it scan linearly on every call.
        foreach (ResourceKind kind in Enum.GetValues<ResourceKind>())
            foreach (PitShape shape in Enum.GetValues<PitShape>())
                yield return (kind, shape, PitAsset(kind, shape));
    }

    /// <summary>The kind of the pit with this asset id, or null if it isn't a pit.</summary>
    public static ResourceKind? KindOf(string assetId)
    {
        // Asset ids are matched ignoring case. If two kinds ever shared an asset id, the first
        // kind in enum order would win.
        foreach (var (k, _, asset) in AllPits())
            if (string.Equals(asset, assetId, StringComparison.OrdinalIgnoreCase)) return k;
        return null;
    }

    // The mine's own pits, one asset per shape.
    public static string MinePitAsset(PitShape shape) => shape switch
    {
        PitShape.Outcrop => "ore_pit_mine",
        PitShape.Cluster => "ore_pit_mine_cluster",
        _                => "ore_pit_mine_scree",
    };

    /// <summary>Every mine pit, as (shape, asset id).</summary>
    public static IEnumerable<(PitShape Shape, string Asset)> AllMinePits()
    {
        foreach (PitShape shape in Enum.GetValues<PitShape>())
            yield return (shape, MinePitAsset(shape));
    }

    /// <summary>The shape of the mine pit with this asset id, or null.</summary>
    public static PitShape? MineShapeOf(string assetId)
    {
        // Matching ignores case, the same as the surface pit lookups.
        foreach (var (shape, asset) in AllMinePits())
            if (string.Equals(asset, assetId, StringComparison.OrdinalIgnoreCase)) return shape;
        return null;
    }

    /// <summary>The shape of ANY pit, surface kind or mine's, or null.</summary>
    public static PitShape? ShapeOf(string assetId)
    {
        // Surface pits are checked first, and mine pits only when no surface pit matches. No mine
        // asset id shown here collides with a surface one.
        foreach (var (_, shape, asset) in AllPits())
            if (string.Equals(asset, assetId, StringComparison.OrdinalIgnoreCase)) return shape;
        return MineShapeOf(assetId);
    }
}
