using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using static Belnozo.Core.MayorRequests;

namespace Belnozo.Core;

/// <summary>
/// Checks of the rules <see cref="MayorRequests"/> enforces and charges against, on a small hamlet
/// and a terrain that can be flat, broken, or a riverbed, each exchange running against a real
/// <see cref="MayorKeeper"/> and the player's wallet.
/// </summary>
public static partial class MayorRulesSelfTest
{
    /// <summary>Whether the hamlet's roads hold up with <paramref name="cross"/> and then
    /// <paramref name="more"/> laid as its runs.</summary>
    private static string RoadsOkWith(RoadRun[] more, SettlementLayout hamlet, List<RoadRun> cross)
        => VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), hamlet, [.. cross, .. more], hamlet.Buildings);

    /// <summary>Clear the roads in the column from x 86 to 114 and z -1 to 1, then lay a three-wide
    /// road along z 24 to 26 over that column and two three-wide roads from z -1 up to it at its
    /// ends.</summary>
    internal static void LayRigRoads(SettlementLayout l)
    {
        // Old road cells in the column are removed first, so the new runs replace them rather than
        // stack on them.
        l.Roads.RemoveAll(c => c.X >= 86 && c.X <= 114 && c.Z >= -1 && c.Z <= 1);
        // Range(86, 29) yields x 86 to 114 inclusive, matching the cleared column. Three rows at z
        // 24, 25 and 26 make the crossing road three wide.
        l.Roads.AddRange(Enumerable.Range(86, 29).SelectMany(x => new[] { C(x, 24), C(x, 25), C(x, 26) }));
        // Range(-1, 25) yields z -1 to 23, so both side roads stop one short of z 24 and join the
        // crossing road there. Columns 86–88 and 112–114 sit at its two ends.
        l.Roads.AddRange(Enumerable.Range(-1, 25).SelectMany(z => new[] { C(86, z), C(87, z), C(88, z), C(112, z), C(113, z), C(114, z) }));
    }

    /// <summary>Hamlet with a cart lying at <paramref name="px"/>,<paramref name="pz"/>, then the
    /// structure added at <paramref name="x"/>,<paramref name="z"/>.</summary>
    internal static string WithCart(int px, int pz, string structure = "cottage_small", int x = -75, int z = -80)
    {
        SettlementLayout l = Hamlet();
        // This replaces any props the hamlet had, so the cart is the only prop when the structure
        // is added.
        l.Props = [new SettlementLayoutProp { AssetId = "cart", X = px, Z = pz }];
        return Add(l, structure, x, z);
    }

    private static List<RoadRun> RunsFrom(int stop, SettlementLayout hamlet)
    {
        // This keeps cells whose square-ring distance from the origin is at least stop. For
        // example, (3, -7) has distance max(3, 7) = 7.
        return VillageEdit.RunsOf(from c in hamlet.Roads where Math.Max(Math.Abs(c.X), Math.Abs(c.Z)) >= stop select c);
    }

    /// <summary>
    /// The review's fixture: the hamlet, the rectangles a case deeds (in world columns), the
    /// hamlet's roads as runs, and every deed corner asked about.
    /// </summary>
    private sealed class Fix
    {
        public SettlementLayout hamlet = Hamlet();
        public (RectI Footprint, RectI Room, RectI? Doorstep) wide, baseWide, tall, cottage;
        public List<RoadRun> cross = [];
        public List<(int, int)> asked = [];

        /// <summary>The hamlet's own cottage put back where the base drew it, into <paramref name="layout"/>.</summary>
        public string? From(SettlementLayout layout, SettlementLayout? baseLayout = null, Func<int, int, bool>? owners = null)
            => Add(layout, "cottage_small", 60, 20, 0, 1, null, owners, null, baseLayout ?? hamlet);

        /// <summary>Somebody owns the wide cottage: the deed is asked by its footprint's origin corner.</summary>
        public bool OwnsWide(int x, int z) => x == wide.Footprint.MinX && z == wide.Footprint.MinZ;

        /// <summary>Somebody owns the wide cottage the base drew.</summary>
        public bool OwnsBaseWide(int x, int z) => x == baseWide.Footprint.MinX && z == baseWide.Footprint.MinZ;

        /// <summary>The tall house and the cottage are deeded; every corner asked is recorded.</summary>
        public bool Deeded(int x, int z)
        {
            asked.Add((x, z));
            return x == tall.Footprint.MinX && z == tall.Footprint.MinZ
                || x == cottage.Footprint.MinX && z == cottage.Footprint.MinZ;
        }

        /// <summary>The hamlet's roads with <paramref name="more"/> drawn after them.</summary>
        public string Roads(RoadRun[] more) => RoadsOkWith(more, hamlet, cross);

        /// <summary>The balloon moved to (-100, -40) over a hamlet with one farm plot at the point given.</summary>
        public static string Stations(int px, int pz) => PlotBalloonReason(SiteAt(0, 0), px, pz);
    }

    /// <summary>The runs of <paramref name="cross"/> followed by <paramref name="more"/>.</summary>
    private static List<RoadRun> CrossingWith(RoadRun[] more, List<RoadRun> cross)
        => [.. cross, .. more];

    /// <summary>One player, one hamlet and one keeper on flat ground at level 100: the ring and book
    /// statics are reset, the tier lookup answers from the keeper, and disposal clears them again.
    /// Every settlement before a change and every town change is recorded.</summary>
    private sealed class Rig : IDisposable
    {
        public readonly SettlementSite Site;
        public Func<int, int, bool> Owners;
        public readonly SettleBeforeChange Hook;
        public readonly Player Player = new();
        /// <summary>
        /// The keeper is authoritative, so commits are judged here rather than deferred.
        /// </summary>
        public readonly MayorKeeper Keeper = new() { Authoritative = true };
        public SettlementLayout Base = Hamlet();
        public ITerrainSampler Terrain = new Flat();
        /// <summary>
        /// The clock is fixed, so settled times are predictable. Tests move it by assigning Now,
        /// which the keeper and commits read through a closure.
        /// </summary>
        public long Now = 1_800_000_000L;
        public readonly List<(int X, int Z, long At, int Revision, int Tier)> Settled = [];
        public readonly List<(int X, int Z)> Told = [];

        public Rig(int coins, int siteX = 0, int siteZ = 0)
        {
            // The ring and book statics are shared across tests, so they are reset before the site
            // is built. Dispose resets them again so nothing leaks into the next rig.
            WorldRings.Reset();
            MayorBook.Reset();
            Site = SiteAt(siteX, siteZ, Radius);
            Purse(coins);
            // The hook records the revision and tier as they stand when the settlement fires,
            // before the change lands. A town not yet served records revision zero.
            Hook = (x, z, now) => Settled.Add((x, z, now, Keeper.Town(x, z)?.Revision ?? 0, Keeper.StoredTier(x, z)));
            Keeper.TownChanged += (x, z) => Told.Add((x, z));
            Keeper.Now = () => Now;
            // The global tier lookup is pointed at this keeper for the rig's lifetime. Dispose
            // clears it, so rigs must not overlap.
            VillageTiers.Use(Keeper.StoredTier);
        }

        /// <summary>Set the wallet to exactly the coins asked for, spending anything carried over
        /// first so no test's balance depends on what ran before it.</summary>
        public void Purse(int coins)
        {
            // Spending the whole balance first means the wallet ends at exactly the coins given,
            // whatever an earlier test left in it.
            Player.TrySpend(Player.Coins);
            Player.GiveCoins(coins);
        }

        /// <summary>The town's current revision, or zero before it has been served.</summary>
        public int Revision => Keeper.Town(Site.X, Site.Z)?.Revision ?? 0;

        /// <summary>The town's standing edit applied to the base, or a copy of the base when nobody
        /// has changed it yet.</summary>
        public SettlementLayout Standing => Keeper.Town(Site.X, Site.Z)?.Edit is { } edit ? edit.Apply(Base) : Base.Copy();

        /// <summary>A request built by changing the plan standing for this site, proposed against the
        /// base.</summary>
        public VillageEdit Plan(Action<SettlementLayout> change)
        {
            // Standing is always a fresh layout, either applied from the edit or copied, so the
            // change never mutates Base.
            SettlementLayout l = Standing;
            change(l);
            return Propose(Base, l, Site.X, Site.Z);
        }

        /// <summary>Commit a plan to the keeper against the base at the current revision unless
        /// another is given, with the rig's clock, hook and ground; callers swap whichever they are
        /// testing.</summary>
        public MayorVerdict Commit(VillageEdit plan, bool mayor = true, bool story = false, int? revision = null, long lastCommit = 0, MayorKeeper keeper = null, Player player = null, AwardReputation award = null)
            => MayorRequests.Commit(player ?? Player, keeper ?? Keeper, Site, Base, plan, revision ?? Revision, mayor, story, Terrain, Owners, () => Now, Hook, lastCommit, award: award);

        /// <summary>
        /// Steps defaults to int.MaxValue unless a test passes a smaller count. The revision falls
        /// back to the current one, as in Commit.
        /// </summary>
        public MayorVerdict Tier(bool mayor = true, bool story = false, int? revision = null, MayorKeeper keeper = null, Player player = null, int steps = int.MaxValue, AwardReputation award = null)
            => MayorRequests.BuyTier(player ?? Player, keeper ?? Keeper, Site.X, Site.Z, revision ?? Revision, mayor, story, () => Now, Hook, steps, award);

        /// <summary>
        /// A climb as a host asks it: online and not unlimited, the cap handed in binds; single
        /// player, or no cap given, climbs the whole ladder.
        /// </summary>
        public MayorVerdict Tier(bool online, bool unlimited, int? cap = null)
            => Tier(steps: online && !unlimited && cap is { } steps ? steps : int.MaxValue);

        /// <summary>The mutable state after a test, condensed for the failure report.</summary>
        public string Snapshot()
            => $"{Player.Coins} | {Json(Keeper.Towns)} | {Json(Keeper.Holdings)} | told {Told.Count} | settled {Settled.Count}";

        public void Dispose()
        {
            VillageTiers.Clear();
            MayorBook.Reset();
            WorldRings.Reset();
        }
    }

    /// <summary>Flat ground at a chosen level and water level, answering no question but those two.</summary>
    private sealed class Flat(int height = 100, int sea = 0) : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => height;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => sea;
    }

    /// <summary>Ground whose height measurement fails.</summary>
    private sealed class Broken : ITerrainSampler
    {
        /// <summary>
        /// Throwing here lets tests drive the path where measuring the ground fails.
        /// </summary>
        public int NaturalHeight(int wx, int wz) => throw new InvalidOperationException("the land is gone");
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => 0;
    }

    /// <summary>Flat ground at level 100 that a chosen cell answers as a riverbed.</summary>
    private sealed class Streams(Func<int, int, bool> river) : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => 100;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => river(wx, wz);
        public int SeaLevel => 0;
    }
}
