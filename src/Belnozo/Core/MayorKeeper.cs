/*
 * Lets a player act as mayor of one settlement at a time. MayorFacts carries the player, the
 * ledger, the world and the host's optional hooks, and MayorOffice turns each request into calls
 * on the request, tax, seat and collect helpers. Judge, Commit and BuyTier first pass Door, which
 * checks for a story town before it checks mayorship. Judge and Commit then need an exact site
 * with a base layout, while BuyTier needs only the site. A successful commit or tier purchase
 * fires the Saved hook, and commits also stamp a per-town time that feeds the cooldown only while
 * Cooldown is on.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The required members must be set at construction. When a nullable hook is left out, the office
/// uses the ledger's clock, gives no reputation, shows an empty mayor name and skips the save
/// callback.
/// </summary>
public sealed class MayorFacts
{
    public required Player                    Player { get; set; }
    public required MayorKeeper               Keeper { get; init; }
    public required TerrainGenerator          World { get; init; }
    public required Func<int, int, bool>      IsMayor { get; init; }
    public required Func<int, int, bool>      IsStoryTown { get; init; }
    /// <summary>
    /// Defaults to int.MaxValue. The value goes unchanged to MayorRequests.StepOf, to BuyTier and
    /// to the view's TierSteps.
    /// </summary>
    public int                                TierSteps { get; init; } = int.MaxValue;
    public Func<int, int, bool>?              Owners { get; init; }
    public Action<int, int, string, int>?     Award { get; init; }
    /// <summary>
    /// Gates only what LastCommit hands to the request helpers; commits are stamped in _lastCommit
    /// whether or not it is on.
    /// </summary>
    public bool                               Cooldown { get; init; }
    public Func<int, int, string>?            MayorName { get; init; }
    /// <summary>
    /// When set, this replaces Keeper.Now as the clock for every timestamp the office takes.
    /// </summary>
    public Func<long>?                        Now { get; init; }
    public Action?                            Saved { get; init; }
}

public sealed class MayorOffice : IMayorHost
{
    public MayorOffice(MayorFacts facts)
    {
        _facts = facts;
        _lastCommit = [];
    }

    public MayorFacts Facts => _facts;

    public const string NoVillage = "THIS VILLAGE CANNOT BE CHANGED";

    // Solo, the wall clock.  The host replaces it with the world's so the server and every client agree.
    private long Now() => (_facts.Now ?? _facts.Keeper.Now)();

    public SettlementSite? SiteOf(int siteX, int siteZ)
    {
        // Settlements are found by cell, so a nearby coordinate can find a cell's site, but the
        // equality test rejects all but the site's own X and Z. For example, asking for (101, 40)
        // can find the site at (100, 40) and still return null.
        var site = _facts.World.Settlements.In(FeaturePlanner.CellOf(siteX), FeaturePlanner.CellOf(siteZ));
        return site is { } s && s.X == siteX && s.Z == siteZ ? s : null;
    }

    /// <summary>
    /// No site means a rate of 0, and SettleBefore and Collect pass that 0 on.
    /// </summary>
    public int RateOf(int siteX, int siteZ) => SiteOf(siteX, siteZ) is { } site ? MayorTaxes.RateAt(site) : 0;

    /// Before a layout edit changes the rate, everything already holding is settled at the old rate.
    private void SettleBefore(int siteX, int siteZ, long now) =>
        MayorSeats.Settle(_facts.Keeper, siteX, siteZ, now, RateOf(siteX, siteZ));

    /// The village's reputation goes up wherever the host keeps it; solo it is simply not counted.
    private MayorRequests.AwardReputation? AwardFor(string village) =>
        _facts.Award is { } award ? (x, z, points) => award(x, z, village, points) : null;

    public MayorSiteView ViewOf(int siteX, int siteZ)
    {
        var site = SiteOf(siteX, siteZ);
        var editable = site is { } s ? SettlementLayouts.BaseLayoutOf(s) : null;
        var planned = site is { } p ? SettlementLayouts.LayoutOf(p) : null;

        var story = _facts.IsStoryTown(siteX, siteZ);
        // A story town is never treated as mayored, even if IsMayor says yes, so the refusal and
        // holding below follow the story rule.
        var mayor = !story && _facts.IsMayor(siteX, siteZ);

        var ledger    = _facts.Keeper;
        var proposed  = ledger.Town(siteX, siteZ);
        // True only when the ledger holds an edit for this town and that edit no longer matches
        // the current base layout. It is reported as Suspended.
        var unchanged = proposed?.Edit is { } edit && editable is not null && !edit.Matches(editable);

        // Order matters here: story town first, then a missing site or base layout, then
        // non-mayor. A null refusal means editing is open.
        var refusal = story
            ? "THIS TOWN KEEPS ITS OWN MAYOR"
            : site is null || editable is null ? NoVillage
            : !mayor ? "ONLY THE MAYOR CAN DO THAT"
            : null;

        var tier  = MayorRequests.StepOf(siteX, siteZ, _facts.TierSteps);
        var band  = VillageTiers.Of(siteX, siteZ);
        var now   = Now();

        var rate = site is { } realSite ? MayorTaxes.RateAt(realSite) : 0;
        // Only a mayor's holding is read, so anyone else sees an empty chest and a full levy day.
        var holding = mayor ? ledger.Holding(siteX, siteZ) : null;

        // The cast gives the empty collection expression the same list type as the other branch.
        var offered = site is not { } here || planned is null
            ? (IReadOnlyList<OfferedBuilding>)[]
            : VillageCatalogue.Offered(here, band, planned);

        return new MayorSiteView(
            SiteX: siteX, SiteZ: siteZ, Village: site?.Name ?? "",
            IsMayor: mayor, StoryTown: story, Refusal: refusal,
            MayorName: _facts.MayorName?.Invoke(siteX, siteZ) ?? "",
            RegionTier: tier.Region, EffectiveTier: band,
            NextTier: tier.Open ? tier.Next : 0,
            NextTierCost:  tier.Open ? tier.Price : 0,
            NextTierReputation: tier.Open ? tier.Reputation : 0,
            TierLine: tier.Why, TierSteps: _facts.TierSteps,
            Purse: _facts.Player.Coins, Revision: proposed?.Revision ?? 0,
            Suspended: unchanged,
            BaseLayout: editable, EffectiveLayout: planned, Offered: offered,
            ChestNow: holding is { } h ? MayorTaxes.Accrued(h, rate, now) : 0,
            NextLevyIn:  holding is { } hh ? MayorTaxes.NextLevyIn(hh, now) : MayorBook.Current.LevyDaySeconds,
            Rate: rate, Cap: MayorBook.Current.ChestCap,
            Buildings: VillageBuildings.Count(planned, band));
    }

    public MayorResult Judge(int siteX, int siteZ, VillageEdit proposed)
    {
        var refused = Door(siteX, siteZ);
        if (refused is not null) { return refused; }
        if (SiteOf(siteX, siteZ) is not { } site || SettlementLayouts.BaseLayoutOf(site) is not { } editable)
            { return MayorResult.No(NoVillage, MayorOutcome.Refused); }

        // Preview gets the live Now method and the town's stored revision, whereas Commit checks
        // against the caller's baseRevision.
        var revision = _facts.Keeper.Town(siteX, siteZ)?.Revision ?? 0;
        return MayorResult.Of(MayorRequests.Preview(_facts.Player, _facts.Keeper, site, editable, proposed,
            revision, _facts.IsMayor(siteX, siteZ), _facts.IsStoryTown(siteX, siteZ), _facts.World,
            _facts.Owners, Now, LastCommit(siteX, siteZ), Trial(siteX, siteZ)));
    }

    public MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision)
    {
        var refused = Door(siteX, siteZ);
        if (refused is not null) { return refused; }
        if (SiteOf(siteX, siteZ) is not { } site || SettlementLayouts.BaseLayoutOf(site) is not { } editable)
            { return MayorResult.No(NoVillage, MayorOutcome.Refused); }

        // The clock is read once and passed on as a constant lambda, so settling, pricing and the
        // cooldown stamp below all share one instant.
        var now = Now();
        var verdict = MayorRequests.Commit(_facts.Player, _facts.Keeper, site, editable, proposed, baseRevision,
            _facts.IsMayor(siteX, siteZ), _facts.IsStoryTown(siteX, siteZ), _facts.World,
            _facts.Owners, () => now, SettleBefore,
            LastCommit(siteX, siteZ), AwardFor(site.Name), Trial(siteX, siteZ));

        // Only a done verdict stamps the town and fires Saved; a refused commit leaves the
        // cooldown as it was.
        if (verdict.Done)
        {
            _lastCommit[(siteX, siteZ)] = now;
            _facts.Saved?.Invoke();
        }
        return MayorResult.Of(verdict);
    }

    public MayorResult BuyTier(int siteX, int siteZ, int baseRevision)
    {
        var refused = Door(siteX, siteZ);
        if (refused is not null) { return refused; }
        if (SiteOf(siteX, siteZ) is not { } site) { return MayorResult.No(NoVillage, MayorOutcome.Refused); }
        // Like Commit, this freezes the clock for settling, but it never stamps the cooldown.
        var now = Now();

        var verdict = MayorRequests.BuyTier(_facts.Player, _facts.Keeper, siteX, siteZ, baseRevision,
            _facts.IsMayor(siteX, siteZ), _facts.IsStoryTown(siteX, siteZ),
            () => now, SettleBefore, _facts.TierSteps, AwardFor(site.Name));
        if (verdict.Done) { _facts.Saved?.Invoke(); }
        return MayorResult.Of(verdict);
    }

    public MayorResult Collect(int siteX, int siteZ)
    {
        var story = _facts.IsStoryTown(siteX, siteZ);
        var mayor = !story && _facts.IsMayor(siteX, siteZ);

        // Collect skips Door and passes the mayor and story flags instead, so the refusal wording
        // comes from MayorCollect.
        var collected = MayorCollect.Collect(_facts.Player, _facts.Keeper, siteX, siteZ, mayor, story, Now(), RateOf(siteX, siteZ));
        var saved = collected.Done;
        if (saved) { _facts.Saved?.Invoke(); }
        // Outcomes are recovered by comparing line text, so these literals must match
        // MayorCollect's wording exactly. Any other line falls back to Refused.
        var outcome = saved ? MayorOutcome.Done
                    : collected.Line == "THIS TOWN KEEPS ITS OWN MAYOR"  ? MayorOutcome.StoryTown
                    : collected.Line == "ONLY THE MAYOR HOLDS THE KEY" ? MayorOutcome.NotMayor
                    : collected.Line == "THE COFFER IS EMPTY"          ? MayorOutcome.Nothing
                    : collected.Line == "NOT NOW - THE FIGHT IS ON"    ? MayorOutcome.NotNow
                    : MayorOutcome.Refused;
        return new MayorResult(saved, collected.Line, Earned: collected.Paid,
            Revision: _facts.Keeper.Town(siteX, siteZ)?.Revision ?? 0, Outcome: outcome);
    }

    private MayorResult? Door(int siteX, int siteZ)
    {
        // The story check runs first, so a story town reports StoryTown even to a player IsMayor
        // accepts.
        if (_facts.IsStoryTown(siteX, siteZ)) { return MayorResult.No("THIS TOWN KEEPS ITS OWN MAYOR", MayorOutcome.StoryTown); }
        if (!_facts.IsMayor(siteX, siteZ))    { return MayorResult.No("ONLY THE MAYOR CAN DO THAT", MayorOutcome.NotMayor); }
        return null;
    }

    /// Zero until something has been saved for this town, or while cooldown is switched off.
    private long LastCommit(int siteX, int siteZ) =>
        _facts.Cooldown ? _lastCommit.GetValueOrDefault((siteX, siteZ), 0) : 0;

    /// <summary>
    /// Unlike LastCommit, this returns the stored stamp whether or not Cooldown is on; 0 means no
    /// commit is recorded.
    /// </summary>
    public long   LastCommitAt(int siteX, int siteZ)           => _lastCommit.GetValueOrDefault((siteX, siteZ), 0);

    public void   RestoreLastCommit(int siteX, int siteZ, long at)
    {
        // Zero or negative clears the entry, which matches the 0 a lookup returns for a town never
        // committed.
        if (at <= 0) { _lastCommit.Remove((siteX, siteZ)); return; }
        _lastCommit[(siteX, siteZ)] = at;
    }

    /// The sums a commit is priced and measured by, run against the world on offer.
    private Func<VillageEdit, VillageSwap> Trial(int siteX, int siteZ) =>
        edit => _facts.World.Features.PlanTrial(siteX, siteZ, edit);

    private readonly MayorFacts _facts;
    /// <summary>
    /// Keyed by site X and Z and held only in this instance, so it stays empty until a commit or
    /// RestoreLastCommit fills it.
    /// </summary>
    private readonly Dictionary<(int, int), long> _lastCommit;
}
