using System.Collections.ObjectModel;

namespace Belnozo.World;

/// <summary>
/// Which tier a village site stands at. By default a site stands at the tier of the ring
/// its centre is in (<see cref="WorldRings.TierAt"/>). A published source — a per-tile
/// lookup (<see cref="Use(Func{int, int, int}?)"/>) or a per-site table
/// (<see cref="Install"/>) — may ask for a deeper tier; the site is then raised to the
/// highest rung of the ladder at or below the stored tier, never below its ring.
/// <c>Clear()</c> removes the source again.
/// </summary>
public static class VillageTiers
{
    /// <summary>Passed as a step count, means no limit on the steps.</summary>
    public const int Unlimited = 2147483647;

    private sealed class Source
    {
        private readonly Func<int, int, int>? _lookup;
        private readonly Dictionary<long, int>? _table;

        public Source(Func<int, int, int>? lookup, Dictionary<long, int>? table)
        {
            _lookup = lookup;
            _table = table;
        }

        /// <summary>
        /// A table takes priority over a lookup. With neither, or a lookup returning 0 or less, the
        /// site has no stored tier.
        /// </summary>
        public int At(int x, int z) => _table is null
            ? _lookup?.Invoke(x, z) ?? 0
            : _table.GetValueOrDefault((long)x << 32 | (uint)z);
    }

    // null means unset entirely: every cluster stands in its own ring.
    // Read and written with Volatile, since readers may run on other threads.
    private static Source? _source;
    private static Rungs? _rungs;
    private static int _version;

    /// <summary>
    /// Bumped by every <see cref="Use(Func{int, int, int}?)"/>, <see cref="Install"/>,
    /// <see cref="Clear"/> and <see cref="Touch"/>. Whatever caches a site's tier watches this.
    /// </summary>
    public static int Version => Volatile.Read(in _version);

    /// <summary>
    /// The rung a village site stands on: its ring's tier, or, where the source stores a
    /// deeper tier, the highest ladder rung at or below that stored tier — never less than
    /// the ring's tier.
    /// </summary>
    public static int Of(int siteX, int siteZ)
    {
        int ring = WorldRings.TierAt(siteX, siteZ);
        Source? source = Volatile.Read(in _source);
        if (source is null) return ring;

        int stored = source.At(siteX, siteZ);
        // OnTheLadder can land below the ring, or return 0, so Max keeps the ring as the floor.
        // With rungs 1, 3, 5 and ring 3: stored 4 gives 3, stored 6 gives 5.
        return stored > ring ? Math.Max(ring, OnTheLadder(stored)) : ring;
    }

    /// <summary>
    /// The tier at a tile: that of the settlement site covering it where there is one,
    /// the tile's ring tier everywhere else.
    /// </summary>
    public static int At(Features.SettlementSites sites, int worldX, int worldZ) =>
        sites.SiteAt(worldX, worldZ) is { } site ? Of(site.X, site.Z) : WorldRings.TierAt(worldX, worldZ);

    /// <summary>
    /// The rungs on the current rings, ascending: the distinct tiers of the enabled bands.
    /// </summary>
    public static IReadOnlyList<int> Ladder => Climb().View;

    /// <summary>The top rung of the ladder.</summary>
    public static int Highest
    {
        get
        {
            int[] tiers = Climb().Tiers;
            return tiers[tiers.Length - 1];
        }
    }

    /// <summary>The rung above <paramref name="tier"/>; 0 past the top.</summary>
    public static int Next(int tier)
    {
        // Tiers are ascending, so the first rung above tier is the nearest one.
        foreach (int rung in Climb().Tiers)
            if (rung > tier) return rung;
        return 0;
    }

    /// <summary>
    /// The deepest tier reachable from <paramref name="ringTier"/> in at most
    /// <paramref name="maxStepsBeyondRegion"/> rungs. With <see cref="Unlimited"/> it is
    /// the top rung, but never less than <paramref name="ringTier"/>.
    /// </summary>
    public static int Ceiling(int ringTier, int maxStepsBeyondRegion)
    {
        // This skips a loop of up to int.MaxValue iterations. Max is needed because ringTier may
        // sit above the top rung.
        if (maxStepsBeyondRegion == Unlimited) return Math.Max(ringTier, Highest);

        int ceiling = ringTier;
        // A step count of zero or less leaves the ceiling at ringTier. With rungs 1, 3, 5,
        // ringTier 1 and 1 step, the ceiling is 3.
        for (int i = 0; i < maxStepsBeyondRegion; i++)
        {
            int next = Next(ceiling);
            // Next returns 0 past the top, so climbing stops at the highest rung.
            if (next <= 0) break;
            ceiling = next;
        }
        return ceiling;
    }

    /// <summary>
    /// Publishes a per-tile lookup of stored tiers; 0 or less means none. <c>null</c>
    /// clears the source.
    /// </summary>
    public static void Use(Func<int, int, int>? stored)
    {
        // A null lookup means no source, not a lookup that always returns 0.
        if (stored is null)
        {
            Clear();
            return;
        }
        Publish(new Source(stored, null));
    }

    /// <summary>
    /// <see cref="Use(Func{int, int, int}?)"/>, with each positive stored tier clamped to
    /// <see cref="Ceiling"/> of the tile's own ring tier — at most
    /// <paramref name="maxStepsBeyondRegion"/> rungs beyond it.
    /// </summary>
    public static void Use(Func<int, int, int>? stored, int maxStepsBeyondRegion)
    {
        if (stored is null || maxStepsBeyondRegion == Unlimited)
        {
            Use(stored);
            return;
        }

        Use((int x, int z) =>
        {
            int tier = stored(x, z);
            // Values of 0 or less mean none and pass through unclamped.
            if (tier <= 0) return tier;
            // The ceiling is computed per call, so it follows the ladder current at read time.
            return Math.Min(tier, Ceiling(WorldRings.TierAt(x, z), maxStepsBeyondRegion));
        });
    }

    /// <summary>
    /// Publishes a complete table, <c>(siteX, siteZ) -&gt; tier</c>; entries with a tier
    /// of 0 or less are dropped.
    /// </summary>
    public static void Install(IReadOnlyDictionary<(int X, int Z), int> table)
    {
        var clusters = new Dictionary<long, int>(table.Count);
        foreach (var ((x, z), tier) in table)
        {
            // Packing must match Source.At exactly. The uint cast keeps a negative z from
            // sign-extending over x's high 32 bits, so every distinct (x, z) gets its own key. The
            // table is copied, so later edits to the caller's dictionary have no effect.
            if (tier > 0) clusters[(long)x << 32 | (uint)z] = tier;
        }
        Publish(new Source(null, clusters));
    }

    /// <summary>No stored tier anywhere: every cluster stands where its ring puts it.</summary>
    public static void Clear() => Publish(null);

    /// <summary>
    /// Bumps <see cref="Version"/> without changing the source, for when stored tiers
    /// changed behind it.
    /// </summary>
    public static void Touch() => Interlocked.Increment(ref _version);

    private static void Publish(Source? source)
    {
        // The source is written before the version is bumped, so a cache that sees the new version
        // also reads the new source.
        Volatile.Write(ref _source, source);
        // Interlocked.Increment wraps at int.MaxValue. Caches should compare for equality, not
        // order.
        Interlocked.Increment(ref _version);
    }

    /// <summary>The highest rung at or below <paramref name="tier"/>; 0 if none.</summary>
    private static int OnTheLadder(int tier)
    {
        int[] rungs = Climb().Tiers;
        // Searching down from the top finds the highest rung not above tier.
        for (int i = rungs.Length - 1; i >= 0; i--)
            if (rungs[i] <= tier) return rungs[i];
        return 0;
    }

    /// <summary>
    /// The ladder for the current ring snapshot, rebuilt only when the snapshot changes.
    /// </summary>
    private static Rungs Climb()
    {
        RingsSnapshot rings = WorldRings.Snapshot;
        Rungs? current = Volatile.Read(in _rungs);
        // The ladder is keyed on the snapshot instance, not its contents. Racing threads may each
        // rebuild; the results are equal and the last write wins.
        if (current is not null && ReferenceEquals(current.Rings, rings)) return current;

        int[] tiers = rings.Bands
            .Where(b => b.Enabled)
            .Select(b => b.Tier)
            .Distinct()
            .Order()
            .ToArray();
        // No enabled band: fall back to tiers 1 to 5.
        if (tiers.Length == 0) tiers = [1, 2, 3, 4, 5];

        Rungs built = new(rings, tiers);
        Volatile.Write(ref _rungs, built);
        return built;
    }

    private sealed class Rungs
    {
        public readonly RingsSnapshot Rings;
        public readonly int[] Tiers;
        public readonly IReadOnlyList<int> View;

        public Rungs(RingsSnapshot rings, int[] tiers)
        {
            Rings = rings;
            Tiers = tiers;
            View = new ReadOnlyCollection<int>(tiers);
        }
    }
}
