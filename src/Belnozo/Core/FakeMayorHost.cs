/*
 * A fake IMayorHost that keeps one MayorSiteView in memory and answers the desk's judge, commit
 * and tier-purchase calls against it. Judge only prices an edit through Honest and never changes
 * View. Commit and BuyTier reject a base revision that differs from View.Revision; on success they
 * replace View with a copy whose purse is lower and whose revision is one higher, rebuilt through
 * Retold. Call counters, last arguments and the three hooks let a check read what the desk sent or
 * force an answer. Of builds the starting view from a base layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The desk's way of writing a village down, without a network behind it.
/// Honest about what the build budget allows, what only the Gamemaker may
/// change and what a wrong revision means; and it keeps what it was handed,
/// so a check can ask for exactly what the desk sent.
/// </summary>
internal sealed class FakeMayorHost : IMayorHost
{
    /// <summary>
    /// Each counter goes up on every call, before any hook or check runs, so rejected calls are
    /// counted too.
    /// </summary>
    public int Judges, Commits, Tiers, Views;
    public VillageEdit LastJudged, LastCommitted;
    /// <summary>
    /// These stay at -1 until the matching call is first made.
    /// </summary>
    public int LastCommitRevision = -1, LastTierRevision = -1;
    /// <summary>
    /// Every judged edit is added here in call order; committed edits are not.
    /// </summary>
    public readonly List<VillageEdit> Plans = new();
    /// <summary>
    /// A hook that returns null lets the normal answer through, for judges via the ?? below and for
    /// commits and tiers via their explicit null checks.
    /// </summary>
    public Func<VillageEdit, MayorResult> JudgeHook;
    public Func<VillageEdit, int, MayorResult> CommitHook;
    public Func<int, MayorResult> TierHook;

    public FakeMayorHost(MayorSiteView view) => View = view;

    public MayorSiteView View { get; set; }

    /// <summary>
    /// The site coordinates are ignored; every call returns the current View.
    /// </summary>
    public MayorSiteView ViewOf(int siteX, int siteZ) { Views++; return View; }

    public MayorResult Judge(int siteX, int siteZ, VillageEdit proposed)
    {
        Judges++;
        LastJudged = proposed;
        Plans.Add(proposed);
        return JudgeHook?.Invoke(proposed) ?? Honest(proposed);
    }

    public MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision)
    {
        Commits++;
        LastCommitted = proposed;
        LastCommitRevision = baseRevision;
        if (CommitHook != null)
        {
            var forced = CommitHook(proposed, baseRevision);
            if (forced != null) return forced;
        }
        // The hook runs before this check, so a forced result can accept any revision. With
        // View.Revision 3, a commit based on 2 comes back Stale.
        if (baseRevision != View.Revision)
            return MayorResult.No("THE VILLAGE CHANGED - REOPEN THE DESK", MayorOutcome.Stale);

        var result = Honest(proposed);
        if (!result.Ok) return result;

        // The edit is applied to the base layout, not the effective one, just as Honest applies
        // it.
        var effective = proposed.Apply(View.BaseLayout);
        View = Retold(View with
        {
            Purse = View.Purse - result.Spent,
            Revision = View.Revision + 1
        }, effective);
        var line = result.Spent > 0
            ? $"THE VILLAGE IS CHANGED - {MayorTaxes.Money(result.Spent)} COINS"
            : "THE VILLAGE IS CHANGED";
        if (result.Reputation > 0) line += $" - +{MayorTaxes.Money(result.Reputation)} REPUTATION";
        // The revision reported is the one View now holds after the successful commit.
        return result with { Line = line, Revision = View.Revision };
    }

    public MayorResult BuyTier(int siteX, int siteZ, int baseRevision)
    {
        Tiers++;
        LastTierRevision = baseRevision;
        if (TierHook != null)
        {
            var forced = TierHook(baseRevision);
            if (forced != null) return forced;
        }
        if (baseRevision != View.Revision)
            return MayorResult.No("THE VILLAGE CHANGED - REOPEN THE DESK", MayorOutcome.Stale);
        var current = View;
        // A NextTier of zero or below means no further tier is on offer.
        if (current.NextTier <= 0)
            return MayorResult.No(current.TierLine ?? "ALREADY THE HIGHEST TIER", MayorOutcome.Max);
        if (current.Purse < current.NextTierCost)
            return MayorResult.No($"YOU NEED {MayorTaxes.Money(current.NextTierCost)} COINS", MayorOutcome.Short);
        var tier = current.NextTier;
        var cost = current.NextTierCost;
        var rep = current.NextTierReputation;
        int steps = current.TierSteps;
        var onward = VillageTiers.Next(tier);
        // The purchase caps the village when it uses the last step or when there is no tier after
        // the one just bought. For example, steps 1 leaves TierSteps 0, NextTier 0 and the
        // one-beyond line.
        bool capped = steps <= 1 || onward <= 0;
        // The layout is unchanged, but Retold reads the new EffectiveTier from this copy, so the
        // offer, building count and rate follow the new tier.
        View = Retold(current with
        {
            Purse = current.Purse - cost,
            Revision = current.Revision + 1,
            EffectiveTier = tier,
            TierSteps = steps - 1,
            NextTier = capped ? 0 : onward,
            NextTierCost = capped ? 0 : MayorBook.Current.TierCost(tier),
            NextTierReputation = capped ? 0 : MayorBook.Current.RepForTier(tier),
            TierLine = capped
                ? (steps <= 1
                    ? "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE"
                    : "ALREADY THE HIGHEST TIER")
                : null
        }, current.EffectiveLayout);
        return new MayorResult(true,
            $"THE VILLAGE IS NOW TIER {tier} - +{rep} REPUTATION",
            cost, 0, rep, View.Revision, MayorOutcome.Done);
    }

    /// <summary>
    /// Collecting always fails with Unchanged.
    /// </summary>
    public MayorResult Collect(int siteX, int siteZ)
        => MayorResult.No("THE CHEST IS NOT THE DESK'S", MayorOutcome.Unchanged);

    private MayorResult Honest(VillageEdit proposed)
    {
        var current = View;
        var result = proposed.Apply(current.BaseLayout);
        // An edit that leaves the layout as it already stands is refused before the suspension
        // check, so on a suspended village it still reports that there is nothing to change.
        if (VillageEdit.Fingerprint(result) == VillageEdit.Fingerprint(current.EffectiveLayout))
            return MayorResult.No("NOTHING TO CHANGE", MayorOutcome.Unchanged);
        if (current.Suspended)
            return MayorResult.No(
                "THIS VILLAGE WAS REDRAWN BY THE GAMEMAKER - CHANGES SUSPENDED",
                MayorOutcome.Suspended);
        // The cost is priced from the current effective layout to the proposed one.
        int cost = VillageCatalogue.Cost(current.EffectiveLayout, result);
        if (cost > current.Purse)
            return MayorResult.No($"YOU NEED {MayorTaxes.Money(cost)} COINS", MayorOutcome.Short);

        // Reputation is paid per added structure: two homes and a stall give 10 + 10 + 20 = 40.
        int rep = 0;
        foreach (var added in VillageCatalogue.AddedTo(current.EffectiveLayout, result))
            rep += VillageCatalogue.Classify(added.Structure) switch
            {
                VillageClass.Home => 10,
                VillageClass.Special => 15,
                VillageClass.Stall => 20,
                _ => 0
            };
        var line = cost > 0
            ? $"THE CHANGE COSTS {MayorTaxes.Money(cost)} COINS"
            : "THE CHANGE COSTS NOTHING";
        // The revision given is the one a commit would produce; View itself is not changed here.
        return new MayorResult(true,
            rep > 0 ? $"{line} - +{rep} REPUTATION" : line,
            cost, 0, rep, current.Revision + 1, MayorOutcome.Done);
    }

    /// <summary>A view for a layout this desk wrote itself.</summary>
    private static MayorSiteView Retold(MayorSiteView v, SettlementLayout layout)
    {
        var effective = layout.Copy();
        return v with
        {
            EffectiveLayout = effective,
            Offered = VillageCatalogue.Offered(new SettlementSite(), v.EffectiveTier, effective),
            Buildings = VillageBuildings.Count(effective, v.EffectiveTier),
            Rate = MayorBook.Current.RateFor(v.EffectiveTier,
                VillageBuildings.Count(effective, v.EffectiveTier))
        };
    }

    /// <summary>A view a test can be built around without a world behind it.</summary>
    public static FakeMayorHost Of(SettlementLayout baseLayout, int purse = 20_000,
        int regionTier = 1, int tierSteps = int.MaxValue,
        string village = "Far Morwood", bool suspended = false)
    {
        var effective = baseLayout.Copy();
        int onward = VillageTiers.Next(regionTier);
        // land is the highest tier reachable: the lower of the next tier and the ceiling that
        // tierSteps allows.
        int land = Math.Min(onward, VillageTiers.Ceiling(regionTier, tierSteps));
        bool canBuy = land > regionTier
            && regionTier >= 1 && regionTier <= 4;
        // When no tier can be bought, the next tier, its cost and its reputation are zero. The
        // tier line then says the village is at the highest tier if the region is at
        // VillageTiers.Highest, and otherwise gives the one-beyond line.
        return new FakeMayorHost(new MayorSiteView(4000, 4000,
            village, true, false, null, "YOU",
            regionTier, regionTier,
            canBuy ? land : 0,
            canBuy ? MayorBook.Current.TierCost(regionTier) : 0,
            canBuy ? MayorBook.Current.RepForTier(regionTier) : 0,
            canBuy ? null : (regionTier >= VillageTiers.Highest
                ? "ALREADY THE HIGHEST TIER"
                : "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE"),
            tierSteps,
            purse, 3, suspended, baseLayout, effective,
            VillageCatalogue.Offered(new SettlementSite(), regionTier, effective), 0, 86_400,
            MayorBook.Current.RateFor(regionTier,
                VillageBuildings.Count(effective, regionTier)), MayorBook.Current.ChestCap,
            VillageBuildings.Count(effective, regionTier)));
    }
}
