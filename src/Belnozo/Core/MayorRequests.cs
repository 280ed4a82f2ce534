using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The player requests a mayor can make at the village's desk (DESIGN.md,
// World/Setting.md "The three requests", "Tiers"). Each is checks then one
// act: the checks only READ the records, and the preview runs the same checks
// as the commit. The act then writes one town record through the keeper's
// recording door. A keeper that is not authoritative for this village refuses
// with NotHere.
public static class MayorRequests
{
    // The verdict lines (Setting.md "The three requests" records none, the
    // designer names these).
    public const string KeepsItsOwnMayor = "THIS TOWN KEEPS ITS OWN MAYOR"; // ReverseVillageRules, ReturnsProductiveWork
    public const string OnlyTheMayor = "ONLY THE MAYOR CAN DO THAT"; // WorkersObeyTheirMayor, InspectionHasTeeth, TiersGovernScale;
                                                        // the town hall's outside-the-mayoralty line (World.md "The office")
    public const string NotNowLine = "NOT NOW"; // NoPunishmentWhileDown, StatusesObey, SoldierLifecycleObedience
    public const string NotStood = "THE BUILDERS CANNOT PUT THAT UP THERE"; // CannotPlaceCommand (Setting.md "The builders")
    public const string ShiftsANeighbour = "THAT WOULD SHIFT A NEIGHBOUR'S FLOOR"; // CannotPlaceCommand
    public const string VillageChanged = "THE VILLAGE CHANGED - REOPEN THE DESK"; // CannotPlaceCommand (Setting.md "The plan");
                                                                    // spoken when the request was made against a
                                                                    // stale revision of the town record
    // The proposal was cut against a layout that no longer matches the
    // village's base layout.
    public const string Redrawn = "THE GAMEMAKER REDREW THIS VILLAGE - REOPEN THE DESK";
    public const string NotHere = "THE VILLAGE CANNOT BE CHANGED FROM HERE"; // mirror of the mayoralty
    public const string NotThisVillage = "THAT PLAN IS NOT FOR THIS VILLAGE"; // CannotPlaceCommand
    public const string NothingToChange = "NOTHING TO CHANGE"; // CannotPlaceCommand (Setting.md "The present");
                                                   // any floor change is now enough on its own (INTERFACE 27)
    public const string CannotKeep = "THE VILLAGE CANNOT BE KEPT"; // ReturnsProductiveWork (ADR 0017)
    public const string AtTheTop = "ALREADY THE HIGHEST TIER"; // Tiers, mode A
    public const string OneBeyond = "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE"; // TiersGovernScale (fallback)
    public const string NoPrice = "THIS TIER HAS NO PRICE"; // ReturnsProductiveWork (ADR 0017), Tiers fallback
    // The asker's line when the world has redrawn the village since the record
    // was kept: the proposal is weighed against the saved record first and
    // this is spoken rather than sealing a floor plan over lines the sovereign
    // already drew (INTERFACE 29; Setting.md "The sovereign's lines").
    public const string ChangesSuspended = "THIS VILLAGE WAS REDRAWN BY THE GAMEMAKER - CHANGES SUSPENDED";
    public const string Garbled = "THAT REQUEST IS NOT A VILLAGE I KNOW"; // ReturnsProductiveWork (ADR 0017)
    public const string AskingLine = "ASKING THE TOWN HALL..."; // ThreeRequestsAskedHonestly

    // The mayor's PLAN judged at this desk and now — the shared order for
    // committing (Commit) and for answering a question (Preview). Weighing
    // writes nothing, and the explanation equals the commit because the same
    // function weighs both.
    private static Weighed Weigh(
        Player player, MayorKeeper keeper, SettlementSite site, SettlementLayout baseLayout,
        VillageEdit proposed, int baseRevision,
        bool isMayor, bool storyTown, ITerrainSampler terrain,
        Func<int, int, bool> owners, Func<long> now, long lastCommitAt,
        Func<VillageEdit, VillageSwap> trial)
    {
        if (player is null || keeper is null || baseLayout is null || proposed is null || terrain is null)
            return new Weighed(Refusal: Refuse(Garbled));
        if (Gate(player, keeper, isMayor, storyTown) is { } gate)
            return new Weighed(Refusal: gate);
        now ??= keeper.Now;
        // Staleness against the SAVED record (INTERFACE 29): the keeper's
        // record is what a commit will overwrite, so a proposal cut against an
        // older revision is stale and is answered before any other line.
        var record = keeper.Town(site.X, site.Z);
        // A village with no record counts as revision 0, so the first request must be cut against
        // 0, and it files revision 1.
        var recordedRevision = record?.Revision ?? 0;
        if (baseRevision != recordedRevision)
            return new Weighed(Refusal: new MayorVerdict(MayorOutcome.Stale, VillageChanged, 0, 0, 0));
        // A committed village whose shape the world then changed: the
        // sovereign's line outranks the block's (Setting.md "The sovereign's lines").
        if (record?.Edit is { } recordedBefore && !recordedBefore.Matches(baseLayout))
            return new Weighed(Refusal: new MayorVerdict(MayorOutcome.Suspended, ChangesSuspended, 0, 0, 0));
        // The cooldown since the last commit applies to previews and commits alike.
        long wallNow = now();
        long editCooldown = MayorBook.Current.EditCooldownSeconds;
        // The check needs wallNow >= lastCommitAt, so a clock that runs backwards skips the
        // cooldown rather than waiting. With a cooldown of 60, a commit at 1000 and now at 1045
        // gives "WAIT 15 SECONDS".
        if (lastCommitAt > 0 && wallNow >= lastCommitAt && wallNow - lastCommitAt < editCooldown)
            return new Weighed(Refusal: new MayorVerdict(MayorOutcome.TooSoon,
                $"WAIT {editCooldown - (wallNow - lastCommitAt)} SECONDS BEFORE CHANGING IT AGAIN"));
        // Judgement is one statement per decision (the VillageCatalogue and
        // VillagePlacement doors), checked against where earlier picks left the
        // village, then one shadow trial settles the cell-exact verdicts the
        // door reasons cannot see — a shifted neighbour or a building that
        // does not stand where it was asked for.
        Plan plan;
        try
        {
            var judged = Judge(site, baseLayout, record, proposed, terrain, owners);
            if (judged.Refusal is { } firm)
                return new Weighed(Refusal: firm);
            plan = judged.Plan!;
            if (trial is not null)
                if (Tried(site, plan, trial) is { } shifts)
                    return new Weighed(Refusal: shifts);
        }
        // A throw out of terrain sampling or a placement helper is swallowed,
        // reported, and the desk stays open.
        catch (Exception e)
        {
            Console.Error.WriteLine($"A mayor's plan for ({site.X}, {site.Z}) could not be judged: {e.GetType().Name}: {e.Message}");
            return new Weighed(Refusal: Refuse(Garbled));
        }
        // The record: an empty delta files no edit.
        var filed = new VillageTownRecord
        {
            X = site.X,
            Z = site.Z,
            Tier = record?.Tier ?? 0,
            Edit = plan.Delta.IsEmpty ? null : plan.Delta,
            Revision = (record?.Revision ?? 0) + 1,
            HighWater = plan.Reward.HighWater,
        };
        // A record the keeper would refuse is refused before the coin moves.
        if (!keeper.WouldKeep(filed))
            return new Weighed(Refusal: Refuse(CannotKeep));
        // The coin last of the hard doors (World/Edits.md P8): no coin
        // moves on a judgement the door would have spoken first.
        if (player.Coins < plan.Cost)
            return new Weighed(Refusal: Short(plan.Cost));
        return new Weighed(Refusal: null, Plan: plan, Filed: filed, At: wallNow);
    }

    // The shadow trial: the placed buildings must all stand where the plan
    // put them, and no neighbour may move.
    private static MayorVerdict? Tried(SettlementSite site, Plan plan, Func<VillageEdit, VillageSwap> trial)
    {
        // A plan that only moves roads or the station has no building to check, so it skips the
        // trial entirely.
        if (plan.Added.Count == 0 && plan.Removed.Count == 0)
            return null;
        var swap = trial(plan.Delta);
        // A null swap means the trial gave no verdict, and the plan passes on the door checks
        // alone.
        if (swap is null)
            return null;
        if (swap.Moved.Count > 0)
            return Refuse(ShiftsANeighbour);
        // Each placed building must be found among the features the trial left standing at the
        // anchor the plan implies; any one missing refuses the whole plan.
        var standing = swap.Standing.OfType<StructureFeature>().ToList();
        foreach (var put in plan.Added)
        {
            var definition = StructureLibrary.Find(put.Structure);
            if (definition is null)
                return Refuse(NotStood);
            var (originX, originZ, _, _) = StructureFeature.Anchor(site.X + put.X, site.Z + put.Z,
                definition.SizeX, definition.SizeZ, put.Rotation);
            // Rotation is compared masked to two bits, so a requested rotation of 5 matches a
            // standing rotation of 1.
            if (!standing.Any(s => s.OriginX == originX && s.OriginZ == originZ && s.Rotation == (put.Rotation & 3)
                    && string.Equals(s.Name, put.Structure, StringComparison.OrdinalIgnoreCase)))
                return Refuse(NotStood);
        }
        return null;
    }

    // The judge: the proposal against the village as it stands now (the base
    // layout with the kept edit applied), removals first, then roads and the
    // station, then additions, each checked against where the earlier picks
    // left the village.
    private static Judged Judge(SettlementSite site, SettlementLayout baseLayout, VillageTownRecord? record,
        VillageEdit proposed, ITerrainSampler terrain, Func<int, int, bool> owners)
    {
        if (proposed.SiteX != site.X || proposed.SiteZ != site.Z)
            return Failed(MayorOutcome.Refused, NotThisVillage);
        if (!proposed.Matches(baseLayout))
            return Failed(MayorOutcome.Stale, Redrawn);
        if (proposed.Problem() is { } problem)
            return Failed(MayorOutcome.Refused, "CANNOT BUILD THAT - " + problem);
        var current = record?.Edit is { } kept ? kept.Apply(baseLayout) : baseLayout.Copy();
        var wanted = proposed.Apply(baseLayout);
        var removed = VillageCatalogue.RemovedFrom(current, wanted);
        var added = VillageCatalogue.AddedTo(current, wanted);
        bool roadsChanged = !SameCells(current.Roads, wanted.Roads);
        bool stationChanged = !SameCell(current.BalloonStation, wanted.BalloonStation);
        if (removed.Count == 0 && added.Count == 0 && !roadsChanged && !stationChanged)
            return Failed(MayorOutcome.Unchanged, NothingToChange);
        int tier = VillageTiers.Of(site.X, site.Z);
        var working = current.Copy();
        // Removals go before additions so that a building may be replaced on its own ground.
        // Reversing the loops would refuse an addition over a building the same plan removes.
        foreach (var gone in removed)
        {
            if (VillagePlacement.CanRemove(site, working, gone, owners, false) is { } why)
                return Failed(MayorOutcome.Refused, why);
            // Only the first matching building is dropped, so a duplicate in the village leaves
            // one copy standing.
            int at = working.Buildings.FindIndex(b => VillageEdit.SameBuilding(b, gone));
            if (at >= 0)
                working.Buildings.RemoveAt(at);
        }
        // The roads are rebuilt from the wanted roads held to the village's rim before any
        // addition is weighed, so CanAdd sees the new streets rather than the old ones.
        working.Roads = VillageEnvelope.HoldStreets(site, VillageEnvelope.RimOf(site, baseLayout), wanted.Roads, baseLayout.Roads);
        working.BalloonStation = wanted.BalloonStation is { } station
            ? new SettlementLayoutCell { X = station.X, Z = station.Z }
            : null;
        foreach (var put in added)
        {
            if (VillagePlacement.CanAdd(site, working, baseLayout, tier, put.Structure, put.X, put.Z, put.Rotation, terrain, owners) is { } why)
                return Failed(MayorOutcome.Refused, why);
            working.Buildings.Add(Same(put));
        }
        if (VillagePlacement.KeepsAHome(current, working) is { } homeless)
            return Failed(MayorOutcome.Refused, homeless);
        var runs = VillageEdit.RunsOf((wanted.Roads ?? new List<SettlementLayoutCell>()).Where(c => c is not null));
        if (VillagePlacement.RoadsOk(site, baseLayout, runs, working.Buildings) is { } badRoads)
            return Failed(MayorOutcome.Refused, badRoads);
        if (VillagePlacement.BalloonStands(site, working, baseLayout, terrain) is { } badStation)
            return Failed(MayorOutcome.Refused, badStation);
        int cost = VillageCatalogue.Cost(current, wanted);
        // This revision counts the kept edit's own revision, not the town record's, so a tier
        // raise (which bumps the record but keeps the edit) does not advance it.
        int revision = (record?.Edit?.Revision ?? 0) + 1;
        var delta = Propose(baseLayout, wanted, site.X, site.Z, revision, null);
        if (delta.Problem() is { } deltaProblem)
            return Failed(MayorOutcome.Refused, "CANNOT BUILD THAT - " + deltaProblem);
        var reward = MayorRewards.For(MayorBook.Current, baseLayout, wanted, record?.HighWater);
        bool countChanges = VillageBuildings.Count(current, tier) != VillageBuildings.Count(wanted, tier);
        return new Judged(new Plan(delta, cost, countChanges, reward, added, removed), null);
    }

    private static Judged Failed(MayorOutcome outcome, string line) => new(null, new MayorVerdict(outcome, line));

    // Weighs the plan, brings the village current when the built floor
    // changes, takes the coin and seals the record.
    public static MayorVerdict Commit(
        Player player, MayorKeeper keeper, SettlementSite site, SettlementLayout baseLayout,
        VillageEdit proposed, int baseRevision,
        bool isMayor, bool storyTown, ITerrainSampler terrain,
        Func<int, int, bool> owners, Func<long> now, SettleBeforeChange? settle = null,
        long lastCommitAt = 0, AwardReputation? award = null,
        Func<VillageEdit, VillageSwap>? trial = null)
    {
        var weighed = Weigh(player, keeper, site, baseLayout, proposed, baseRevision,
            isMayor, storyTown, terrain, owners, now, lastCommitAt, trial);
        if (weighed.Refusal is { } firm)
            return firm;
        var plan = weighed.Plan!;
        var filed = weighed.Filed!;
        var at = weighed.At;
        // The village is brought current to THIS wall-time before the changes
        // are written (ADR 0039), but only when the count of built buildings
        // changes; other changes settle at the next ordinary settle.
        if (plan.CountChanges)
            settle?.Invoke(site.X, site.Z, at);
        // The coin last of the hard checks (World/Edits.md P8).
        if (!Pay(player, plan.Cost))
            return Short(plan.Cost);
        return Seal(player, keeper, filed, plan.Cost, plan.Reward.Points, award, plan.Cost > 0 ? "THE VILLAGE IS CHANGED - " + Coins(plan.Cost) + " COINS" : "THE VILLAGE IS CHANGED");
    }

    // What the judge would say about a plan — the same order of doors as Commit,
    // writing nothing and easing no purse: the mayor's "explain this value"
    // question. A change the village cannot keep is said before the amount
    // the player is short.
    public static MayorVerdict Preview(
        Player player, MayorKeeper keeper, SettlementSite site, SettlementLayout baseLayout,
        VillageEdit proposed, int baseRevision,
        bool isMayor, bool storyTown, ITerrainSampler terrain,
        Func<int, int, bool> owners, Func<long> now, long lastCommitAt = 0,
        Func<VillageEdit, VillageSwap>? trial = null)
    {
        var weighed = Weigh(player, keeper, site, baseLayout, proposed, baseRevision,
            isMayor, storyTown, terrain, owners, now, lastCommitAt, trial);
        if (weighed.Refusal is { } firm)
            return firm;
        var plan = weighed.Plan!;
        var reward = plan.Reward.Points;
        var costLine = plan.Cost > 0 ? "THE CHANGE COSTS " + Coins(plan.Cost) + " COINS" : "THE CHANGE COSTS NOTHING";
        return new MayorVerdict(MayorOutcome.Done,
            reward > 0 ? costLine + " - +" + Coins(reward) + " REPUTATION" : costLine,
            plan.Cost, weighed.Filed!.Revision, reward);
    }

    public static VillageEdit Propose(
        SettlementLayout baseLayout, SettlementLayout wanted, int siteX, int siteZ,
        int revision = 0, SettlementLayoutCell? seededStation = null)
    {
        var edit = VillageEdit.Against(baseLayout, siteX, siteZ, revision);
        // A sealing issue's seeded station-block cell is the built default the
        // village arrived with — not the mayor's choice — unless the wanted
        // layout moved it past the seed (then it IS the choice).
        var defaultStation = baseLayout.BalloonStation is null && seededStation is not null
            && SameCell(seededStation, wanted.BalloonStation);
        edit.Removed = VillageCatalogue.RemovedFrom(baseLayout, wanted).Select(Same).ToList();
        edit.Added = VillageCatalogue.AddedTo(baseLayout, wanted).Select(Same).ToList();
        edit.Roads = SameCells(baseLayout.Roads, wanted.Roads) ? null : VillageEdit.RunsOf(wanted.Roads ?? new List<SettlementLayoutCell>());
        // No Balloon is filed when the station is unchanged or removed, so a removed station is
        // carried only by the wanted layout.
        edit.Balloon = SameCell(baseLayout.BalloonStation, wanted.BalloonStation) || wanted.BalloonStation is null || defaultStation
            ? null
            : new SettlementLayoutCell { X = wanted.BalloonStation.X, Z = wanted.BalloonStation.Z };
        return edit;
    }

    private static SettlementLayoutBuilding Same(SettlementLayoutBuilding b) =>
        new() { Structure = b.Structure, X = b.X, Z = b.Z, Rotation = b.Rotation };

    private static bool SameCell(SettlementLayoutCell? a, SettlementLayoutCell? b) =>
        a is null ? b is null : b is not null && a.X == b.X && a.Z == b.Z;

    /// <summary>
    /// Both lists compare as sets of (X, Z) pairs with nulls dropped, so order and duplicate cells
    /// never make roads differ.
    /// </summary>
    private static bool SameCells(List<SettlementLayoutCell>? a, List<SettlementLayoutCell>? b) =>
        (a ?? new List<SettlementLayoutCell>()).Where(c => c is not null)
            .Select(c => (c.X, c.Z)).ToHashSet()
            .SetEquals((b ?? new List<SettlementLayoutCell>()).Where(c => c is not null).Select(c => (c.X, c.Z)));

    // RequestABiggerTownHall: one step, then the record.
    // `maxStepsBeyondRegion` is the readiness rung's reach (Tiers.md): how far
    // a village may stand above the region it lies in.
    public static MayorVerdict BuyTier(Player player, MayorKeeper keeper, int siteX, int siteZ, int baseRevision,
        bool isMayor, bool storyTown, Func<long> now, SettleBeforeChange? settle = null, int maxStepsBeyondRegion = int.MaxValue, AwardReputation? award = null)
    {
        if (player is null || keeper is null)
            return Refuse(Garbled);
        if (Gate(player, keeper, isMayor, storyTown) is { } gate)
            return gate;
        var record = keeper.Town(siteX, siteZ);
        // Staleness-first (INTERFACE 29): a tier bought against a record the
        // world since rewrote would step the new village to its "next" rung
        // and confirm a raise whose prerequisites were never met or whose
        // price was never owed.
        if (baseRevision != (record?.Revision ?? 0))
            return new MayorVerdict(MayorOutcome.Stale, VillageChanged, 0, 0, 0);
        var step = StepOf(siteX, siteZ, maxStepsBeyondRegion);
        if (step.Why is not null)
            return new MayorVerdict(step.Blocked, step.Why, 0, 0, 0);
        var next = step.Next;
        var price = step.Price;
        var reputation = step.Reputation;
        var filed = new VillageTownRecord
        {
            X = siteX,
            Z = siteZ,
            Tier = next,
            Edit = record?.Edit,
            Revision = (record?.Revision ?? 0) + 1,
            HighWater = record?.HighWater, // the raise's step is not a change of the grounds
        };
        if (!keeper.WouldKeep(filed))
            return Refuse(CannotKeep);
        if (player.Coins < price)
            return Short(price);
        // The village is brought current to this wall-time before the tier is
        // sealed, for the same reason as Commit's settle call — the raise is a
        // change of the built village (ADR 0039).
        settle?.Invoke(siteX, siteZ, (now ?? keeper.Now)());
        // The coin last of the hard doors — nothing ahead of it refuses
        // (World/Edits.md P8).
        if (!Pay(player, price))
            return Short(price);
        return Seal(player, keeper, filed, price, reputation, award, $"THE VILLAGE IS NOW TIER {next}");
    }

    // A village may stand above its region a little (Tiers.md); the row above
    // its highest rung is the village's next rung only while that lead stays
    // within the reach the readiness rung measured — past it the rung reads as
    // unreached.
    public static TierStep StepOf(int siteX, int siteZ, int maxStepsBeyondRegion)
    {
        var region = WorldRings.TierAt(siteX, siteZ);
        var ceiling = VillageTiers.Ceiling(region, maxStepsBeyondRegion);
        // The current tier is clamped to the ceiling first, so a village already above its reach
        // reads as sitting at the ceiling.
        var from = Math.Min(VillageTiers.Of(siteX, siteZ), ceiling);
        var next = VillageTiers.Next(from);
        if (next <= 0)
            return new TierStep(region, from, 0, 0, 0, MayorOutcome.Max, AtTheTop);
        // The refusal line follows the reach: 1 gives OneBeyond, 3 gives "ADVANCED 3 TIERS", and 0
        // or less says the village cannot be upgraded.
        if (next > ceiling)
            return new TierStep(region, from, 0, 0, 0, MayorOutcome.Max,
                maxStepsBeyondRegion > 0
                    ? maxStepsBeyondRegion == 1
                        ? OneBeyond
                        : $"ADVANCED {maxStepsBeyondRegion} TIERS BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE"
                    : "THIS VILLAGE CANNOT BE UPGRADED");
        // Prices exist only for steps from tiers 1 to 4; any other starting tier that still has a
        // next rung answers NoPrice.
        if (from < 1 || from > 4)
            return new TierStep(region, from, next, 0, 0, MayorOutcome.Refused, NoPrice);
        return new TierStep(region, from, next,
            MayorBook.Current.TierCost(from), MayorBook.Current.RepForTier(from), MayorOutcome.Done, null);
    }

    // The authorisation gate shared by the requests (Setting.md "Gating" — the
    // player's one door). A story-bound village keeps its own mayor; only the
    // mayor may ask, and only at a keeper authoritative for the village.
    private static MayorVerdict? Gate(Player player, MayorKeeper keeper, bool isMayor, bool storyTown)
    {
        // The order matters, because the first failing check names the verdict. A story town
        // outranks not being mayor, and that outranks a keeper that is not authoritative or a
        // mayor in a fight or down.
        if (storyTown)
            return new MayorVerdict(MayorOutcome.StoryTown, KeepsItsOwnMayor);
        if (!isMayor)
            return new MayorVerdict(MayorOutcome.NotMayor, OnlyTheMayor);
        if (!keeper.Authoritative)
            return Refuse(NotHere);
        // A mayor in a fight or down hears "NOT NOW" rather than a request's
        // verdict (Setting.md "Gating": NOT NOW while busy or down).
        if (player.FightHolds)
            return new MayorVerdict(MayorOutcome.NotNow, "NOT NOW - THE FIGHT IS ON");
        if (!player.IsAlive)
            return new MayorVerdict(MayorOutcome.NotNow, NotNowLine);
        return null;
    }

    private static MayorVerdict Refuse(string line) => new(MayorOutcome.Refused, line);

    private static MayorVerdict Short(int cost) => new(MayorOutcome.Short, "YOU NEED " + Coins(cost) + " COINS");

    // The coin's one place of departure (World/Edits.md P8): nothing is taken
    // for a free change.
    private static bool Pay(Player player, int cost) => cost <= 0 || player.TrySpend(cost);

    private static MayorVerdict Seal(Player player, MayorKeeper keeper, VillageTownRecord filed, int paid, int points,
        AwardReputation? award, string line)
    {
        // Points are only passed on when there is an award delegate, so the verdict never claims
        // reputation that had no door to go through.
        int awarded = points > 0 && award is not null ? points : 0;
        bool firm;
        try
        {
            // The award runs inside SetTown as its callback, so reputation is given only on a
            // record the keeper takes.
            firm = keeper.SetTown(filed, () => Award(award, filed.X, filed.Z, awarded));
        }
        // A throw out of the subscribers does not undo the record: it is
        // reported and the record counts as kept.
        catch (Exception e)
        {
            Console.Error.WriteLine($"A village-changed subscriber failed for ({filed.X}, {filed.Z}): {e.GetType().Name}: {e.Message}");
            // A throw here counts as kept, so the coin is not refunded even though the award
            // callback may not have run.
            firm = true;
        }
        if (!firm)
        {
            // The keeper refused the record: the money goes back and nothing
            // is said changed.
            if (paid > 0)
                player.GiveCoins(paid);
            return Refuse(CannotKeep);
        }
        return new MayorVerdict(MayorOutcome.Done,
            awarded > 0 ? line + " - +" + Coins(awarded) + " REPUTATION" : line, paid, filed.Revision, awarded);
    }

    // The reward (World/Edits.md P10): only points on a landed record, only
    // through the one door, and a throw out of the door is reported — the
    // seal already kept its word.
    private static void Award(AwardReputation? award, int siteX, int siteZ, int points)
    {
        if (points <= 0 || award is null)
            return;
        try { award(siteX, siteZ, points); } // ordinary game points (World/Settlement.md "Rewards")
        catch (Exception e)
        {
            Console.Error.WriteLine($"The mayor's reputation for ({siteX}, {siteZ}) could not be given: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Invariant grouping, for example 12345 gives "12,345" whatever the machine's culture.
    /// </summary>
    private static string Coins(int amount) => amount.ToString("N0", CultureInfo.InvariantCulture);

    private sealed record Weighed(MayorVerdict? Refusal, Plan? Plan = null, VillageTownRecord? Filed = null, long At = 0);

    private sealed record Plan(VillageEdit Delta, int Cost, bool CountChanges, MayorReward Reward,
        IReadOnlyList<SettlementLayoutBuilding> Added, IReadOnlyList<SettlementLayoutBuilding> Removed);

    private sealed record Judged(Plan? Plan, MayorVerdict? Refusal);

    // One tier step: the next rung and its price, or why there is none.
    public readonly record struct TierStep(int Region, int From, int Next, int Price, int Reputation, MayorOutcome Blocked, string? Why)
    {
        /// <summary>
        /// A step with no reason is open; Next, Price and Reputation are meaningful only then.
        /// </summary>
        public bool Open => Why is null;
    }

    public delegate void SettleBeforeChange(int siteX, int siteZ, long now);

    // Reputation gained on this settlement's record (ordinary game points), delivered
    // through the village's one change door (World/Master/Setting.md "Rewards") — nothing else writes standing.
    public delegate void AwardReputation(int siteX, int siteZ, int points);
}
