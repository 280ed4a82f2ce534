/*
 * Checks the mayor's build card, commit door and tier door against the real MayorRequests, keeper
 * and player purse. RunCatalogue and RunCommit each return a count of failed checks, while the
 * bool methods return true or print why through Say. Most checks build a Rig, disposed by using,
 * that holds a player with a given purse, a keeper and a site. They compare Snapshot before and
 * after to prove a refusal wrote nothing. SharedDoorIsTheOnlyWayCoinMoves reads MayorRequests.cs
 * itself and asserts where coin may move in its text.
 */
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using static Belnozo.Core.MayorRequests;

namespace Belnozo.Core;

/// <summary>
/// The build card and the shipped layouts it is asked over, the commit door, and the tier door's
/// refusals and ladders: each as one named Check over the real requests, keeper and purse.
/// </summary>
public static partial class MayorRulesSelfTest
{
    private static int RunCatalogue()
    {
        int f = 0;
        f += Check("THE SHIPPED LAYOUTS are the ones the rules were drawn over: each ships with its gates, its buildings and its fingerprint as the table above records them", () =>
        {
            var layouts = new SettlementLayoutDatabase(Paths.Settlements);
            layouts.Load();
            // Each row gives a layout name, a field this check discards, the gate and building
            // counts, and the fingerprint from VillageEdit.Fingerprint.
            foreach (var (name, _, gates, buildings, hash) in ShippedCounts)
            {
                // A layout the folder does not ship is skipped: an empty folder is a supported mode.
                if (layouts.Find(name) is not { } layout) continue;
                string print = VillageEdit.Fingerprint(layout);
                if (layout.Gates.Count != gates || layout.Buildings.Count != buildings || print != hash)
                    return Say($"    {name}: {layout.Gates.Count} gates, {layout.Buildings.Count} buildings, fingerprint {print} - the table says {gates}, {buildings}, {hash}");
            }
            return true;
        });
        f += Check("THE BUILD CARD offers each building once at its class's price: a special or a stall the village has is refused as ONE ALREADY, a home may be bought again, and the garage waits for the wright's tier", () =>
        {
            // Rings and tiers are process-wide, so they are cleared before the card is priced and
            // cleared again in finally for the checks that follow.
            WorldRings.Reset(); VillageTiers.Clear();
            try
            {
                // The card for tier 1 over the Hamlet layout at the default site.
                var rows = VillageCatalogue.Offered(SiteAt(), 1, Hamlet());
                // Every row must be priced by its class alone, whatever the building.
                foreach (var row in rows)
                    if (row.Price != VillageCatalogue.Price(row.Class))
                        return Say($"    {row.Structure} is offered at {row.Price}, its class's price is {VillageCatalogue.Price(row.Class)}");
                // ReasonOf gives the refusal for a structure on the card, or null where it is
                // offered. The hamlet's own blacksmith makes a second one ONE ALREADY.
                if (ReasonOf("blacksmith", rows) != "THE VILLAGE HAS ONE ALREADY")
                    return Say($"    a second blacksmith: {Said(ReasonOf("blacksmith", rows))}");
                if (ReasonOf("church", rows) is { } church)
                    return Say($"    a church the hamlet lacks: '{church}'");
                if (ReasonOf("cottage_small", rows) is { } home)
                    return Say($"    another cottage: '{home}'");
                string? garage = ReasonOf("engineers_garage", rows);
                // WrightTier gives the tier that sells the garage, or null where none does. At
                // tier 1 the reason must name that tier, or else say the country does not sell it.
                string wants = VillageCatalogue.WrightTier() is int tier ? $"NEEDS VILLAGE TIER {tier}" : "NOT SOLD IN THIS COUNTRY";
                return garage == wants || Say($"    a garage at tier 1: {Said(garage)}, not '{wants}'");
            }
            finally { WorldRings.Reset(); VillageTiers.Clear(); }
        });
        return f;
    }

    private static int RunCommit()
    {
        int f = 0;
        f += Check("COMMIT takes the card's price once, files revision 1, tells the keeper's listeners once and settles the village first when the count of buildings changes; the same plan again is STALE and takes nothing", () =>
        {
            using Rig rig = new(50_000);
            int price = VillageCatalogue.Price("cottage_small");
            // Plan applies a change to a layout and turns it into a VillageEdit; here one small
            // cottage is added at (-75, -80).
            VillageEdit plan = rig.Plan(layout => layout.Buildings.Add(B("cottage_small", -75, -80, 0)));
            MayorVerdict done = rig.Commit(plan);
            // The purse starts at 50,000, so a cottage at the card's price P must leave 50,000 - P
            // and report P as paid.
            if (!done.Done || done.Paid != price || rig.Player.Coins != 50_000 - price)
                return Say($"    a cottage: {done.Outcome} '{done.Line}' paid {done.Paid} (the card's {price}), the purse holds {rig.Player.Coins}");
            // The first commit files revision 1. The keeper's listeners are told once, and the
            // village is settled once, because the count of buildings grew.
            if (rig.Revision != 1 || done.Revision != 1 || rig.Told.Count != 1 || rig.Settled.Count != 1)
                return Say($"    revision {rig.Revision}, told {rig.Told.Count}, settled {rig.Settled.Count}");
            string held = rig.Snapshot();
            // The same plan against revision 0, while the keeper stands at 1, must be Stale and
            // leave the snapshot exactly as it was.
            MayorVerdict again = rig.Commit(plan, revision: 0);
            return again.Outcome == MayorOutcome.Stale && again.Line == VillageChanged && rig.Snapshot() == held
                || Say($"    the plan again against revision 0: {again.Outcome} '{again.Line}'");
        });
        f += Check("PREVIEW says what COMMIT would, writing nothing; a plan that changes nothing is NOTHING TO CHANGE and free", () =>
        {
            using Rig rig = new(50_000);
            VillageEdit plan = rig.Plan(layout => layout.Buildings.Add(B("cottage_small", -75, -80, 0)));
            string held = rig.Snapshot();
            // Preview takes the rig's parts and a clock reading the rig's time. It must report the
            // card's price as paid and still leave the snapshot untouched.
            MayorVerdict asked = Preview(rig.Player, rig.Keeper, rig.Site, rig.Base, plan, rig.Revision, true, false, rig.Terrain, rig.Owners, () => rig.Now);
            if (!asked.Done || asked.Paid != VillageCatalogue.Price("cottage_small") || rig.Snapshot() != held)
                return Say($"    the preview: {asked.Outcome} '{asked.Line}' paid {asked.Paid}");
            // An empty change must come back Unchanged with the NothingToChange line, and free.
            MayorVerdict none = rig.Commit(rig.Plan(_ => { }));
            return none.Outcome == MayorOutcome.Unchanged && none.Line == NothingToChange && rig.Snapshot() == held
                || Say($"    an empty plan: {none.Outcome} '{none.Line}'");
        });
        f += Check("A FUZZED PLAN never throws out of the door and never moves coin without filing a record: every answer is either DONE with the purse down by what it paid, or a refusal that left everything as it was", () =>
        {
            using Rig rig = new(1_000_000);
            var fuzz = new PlanFuzzer(7);
            for (int i = 0; i < 300; i++)
            {
                // Each round starts a fresh cottage plan and lets the fuzzer mutate it before
                // committing.
                VillageEdit plan = rig.Plan(layout => layout.Buildings.Add(B("cottage_small", -75, -80, 0)));
                fuzz.Mutate(plan);
                string held = rig.Snapshot();
                int coins = rig.Player.Coins;
                int revision = rig.Revision;
                MayorVerdict v = rig.Commit(plan);
                // A DONE must lower the purse by exactly Paid and raise the revision by one;
                // anything else must leave the snapshot unchanged. With 1,000,000 coins, a DONE
                // that paid 2,000 must leave 998,000.
                if (v.Done ? rig.Player.Coins != coins - v.Paid || rig.Revision != revision + 1 : rig.Snapshot() != held)
                    return Say($"    plan {i}: {v.Outcome} '{v.Line}' paid {v.Paid}; the purse went {coins} to {rig.Player.Coins}, the revision {revision} to {rig.Revision}");
            }
            return true;
        });
        return f;
    }

    private static bool TierIsTheTownsAndAbsolute()
    {
        // FindTier gives a site in the wanted ring; without rings 3 and 5 the check cannot be
        // asked.
        if (FindTier(3) is not { } three || FindTier(5) is not { } five)
            return Say("    FLOOR: the rings have no tier 3 or no tier 5 along the x axis");
        using (Rig rig = new(200_000, three.X, three.Z))
        {
            MayorVerdict v = rig.Tier();
            // From ring 3 the climb to 4 costs 15,000, the rung from tier 3 in the shipped book.
            if (!v.Done || v.Paid != 15_000 || rig.Keeper.StoredTier(three.X, three.Z) != 4)
                return Say($"    ring 3's first climb: {v.Outcome} '{v.Line}' paid {v.Paid}, stored {rig.Keeper.StoredTier(three.X, three.Z)}");
            // Another mayor of the same town, at the same keeper, climbs from the tier the first bought.
            Player other = new();
            other.GiveCoins(17_500);
            // 17,500 is exactly the rung from tier 4, so the other mayor's purse must end at 0 and
            // the stored tier at 5.
            MayorVerdict next = rig.Tier(player: other);
            if (!next.Done || next.Paid != 17_500 || rig.Keeper.StoredTier(three.X, three.Z) != 5 || other.Coins != 0)
                return Say($"    the other mayor's climb: {next.Outcome} '{next.Line}' paid {next.Paid}, stored {rig.Keeper.StoredTier(three.X, three.Z)}");
        }
        using (Rig rig = new(200_000, five.X, five.Z))
        {
            // A ring-5 village has no rung above it, so the climb is Max, nothing is paid and the
            // purse stays full.
            MayorVerdict v = rig.Tier();
            if (v.Outcome != MayorOutcome.Max || v.Paid != 0 || rig.Player.Coins != 200_000)
                return Say($"    a ring-5 village: {v.Outcome} '{v.Line}' paid {v.Paid}");
        }
        using (Rig rig = new(200_000))
        {
            // A stored tier above the ladder reads as its top: MAX, and free.
            rig.Keeper.SetTown(new VillageTownRecord { X = 0, Z = 0, Tier = 9, Revision = 1 });
            MayorVerdict v = rig.Tier();
            // VillageTiers.Of must read 5 for the stored 9, so trade sees the top tier as well.
            if (VillageTiers.Of(0, 0) != 5 || v.Outcome != MayorOutcome.Max || rig.Player.Coins != 200_000)
                return Say($"    a stored tier of 9: trades at {VillageTiers.Of(0, 0)}, {v.Outcome} '{v.Line}'");
        }
        using (Rig rig = new(200_000, three.X, three.Z))
        {
            // A stored tier below the ring's changes nothing: the climb is still from 3.
            rig.Keeper.SetTown(new VillageTownRecord { X = three.X, Z = three.Z, Tier = 1, Revision = 1 });
            // Purse sets the player's coins. 14,999 is one under the 15,000 rung, so the climb
            // must be Short and write nothing.
            rig.Purse(14_999);
            string held = rig.Snapshot();
            MayorVerdict poor = rig.Tier();
            if (poor.Outcome != MayorOutcome.Short || rig.Snapshot() != held)
                return Say($"    one coin short of 15,000: {poor.Outcome} '{poor.Line}'");
            rig.Purse(15_000);
            MayorVerdict v = rig.Tier();
            // With exactly 15,000 the climb pays and stores 4, the rung from ring 3; the stored 1
            // played no part.
            return v.Done && v.Paid == 15_000 && rig.Keeper.StoredTier(three.X, three.Z) == 4
                || Say($"    a stored 1 in ring 3: {v.Outcome} '{v.Line}' paid {v.Paid}, stored {rig.Keeper.StoredTier(three.X, three.Z)}");
        }
    }

    private static bool BuyTierOnALadderWithAGap()
    {
        using Rig rig = new(200_000);
        // A ring book at a path named by a new GUID, so no file from an earlier run is read.
        var rings = new RingDatabase(Path.Combine(Path.GetTempPath(), "belnozo-no-rings-" + Guid.NewGuid().ToString("N") + ".json"));
        // Tiers 1, 2 and 4 stand; the third ring is switched off and the fifth set aside with it.
        rings.Book.Rings[2].Enabled = false;
        rings.Book.Rings[4].Enabled = false;
        // Adopting makes these rings the world's, and VillageTiers.Ladder then reflects them.
        WorldRings.Adopt(rings);
        if (!VillageTiers.Ladder.SequenceEqual([1, 2, 4]))
            return Say($"    FLOOR: the ladder is {string.Join(", ", VillageTiers.Ladder)}");
        // The first climb goes from 1 to 2 for 10,000. The second skips the missing 3 and lands on
        // 4 at 12,500, the price of the rung from tier 2.
        MayorVerdict first = rig.Tier();
        MayorVerdict gap = rig.Tier();
        if (!first.Done || first.Paid != 10_000 || !gap.Done || gap.Paid != 12_500 || gap.Line != "THE VILLAGE IS NOW TIER 4"
            || rig.Keeper.StoredTier(0, 0) != 4)
            return Say($"    1 to 2: '{first.Line}' paid {first.Paid}; 2 on: '{gap.Line}' paid {gap.Paid}, stored {rig.Keeper.StoredTier(0, 0)}");
        // At 4, with no tier above it, a third climb must be Max.
        if (rig.Tier().Outcome != MayorOutcome.Max)
            return Say("    the top of a ladder of 1, 2 and 4 was climbed past");

        // A custom ladder past 5: the climb from 6 has no price.
        rings.Book.Rings[2].Enabled = true;
        rings.Book.Rings[4].Enabled = true;
        // Both rings are switched back on, and the fourth and fifth are renumbered to tiers 6 and
        // 7, giving a ladder past the book's prices.
        rings.Book.Rings[3].Tier = 6;
        rings.Book.Rings[4].Tier = 7;
        WorldRings.Adopt(rings);
        // The town is set at tier 6. The shipped book prices no rung from 6, so the climb to 7
        // must be refused with NoPrice and write nothing.
        rig.Keeper.SetTown(new VillageTownRecord { X = 0, Z = 0, Tier = 6, Revision = rig.Revision + 1 });
        string held = rig.Snapshot();
        MayorVerdict none = rig.Tier();
        return none.Outcome == MayorOutcome.Refused && none.Line == NoPrice && rig.Snapshot() == held
            || Say($"    the climb from 6 to 7: {none.Outcome} '{none.Line}' paid {none.Paid}");
    }

    private static bool BuyTierRefuses()
    {
        using Rig rig = new(200_000);
        string held = rig.Snapshot();
        // Each refusal must carry its own outcome, must not be Done, must leave the snapshot as
        // held, and must keep the stored tier at 0.
        bool Unchanged(MayorVerdict v, MayorOutcome outcome, string what)
            => v.Outcome == outcome && !v.Done && rig.Snapshot() == held && rig.Keeper.StoredTier(0, 0) == 0
               || Say($"    {what}: {v.Outcome} '{v.Line}' paid {v.Paid}");

        if (!Unchanged(rig.Tier(story: true), MayorOutcome.StoryTown, "the story town")) return false;
        if (!Unchanged(rig.Tier(mayor: false), MayorOutcome.NotMayor, "a non-mayor")) return false;
        // A keeper that is not authoritative must refuse to sell a tier.
        var mirror = new MayorKeeper { Authoritative = false };
        if (!Unchanged(rig.Tier(keeper: mirror), MayorOutcome.Refused, "a mirror keeper")) return false;
        // A probe reporting a fight makes the gate answer NotNow. It is cleared afterwards so the
        // checks that follow are not caught by it.
        rig.Player.FightProbe = () => true;
        if (!Unchanged(rig.Tier(), MayorOutcome.NotNow, "a scripted fight")) return false;
        rig.Player.FightProbe = null;
        Player dead = new();
        dead.GiveCoins(200_000);
        // A player at zero health is NotNow as well, even with a full purse.
        dead.SetHealthForTest(0f);
        if (!Unchanged(rig.Tier(player: dead), MayorOutcome.NotNow, "a dead player")) return false;
        // Revision 3 is not the rig's current one, so the climb must be Stale.
        if (!Unchanged(rig.Tier(revision: 3), MayorOutcome.Stale, "a stale revision")) return false;
        // 9,999 is one coin under the 10,000 rung from tier 1. The snapshot is taken again because
        // Purse has just changed it.
        rig.Purse(9_999);
        held = rig.Snapshot();
        if (!Unchanged(rig.Tier(), MayorOutcome.Short, "a purse a coin short")) return false;
        // A null player and a null keeper, forced through with null!, must each be refused rather
        // than throw.
        if (!Unchanged(BuyTier(null!, rig.Keeper, 0, 0, 0, true, false, () => rig.Now, rig.Hook), MayorOutcome.Refused, "a null player")) return false;
        if (!Unchanged(BuyTier(rig.Player, null!, 0, 0, 0, true, false, () => rig.Now, rig.Hook), MayorOutcome.Refused, "a null keeper")) return false;
        // Settled records what rig.Hook is asked, so it must stay empty after every refused climb.
        return rig.Settled.Count == 0 || Say($"    the hook was asked {rig.Settled.Count} times by refused climbs");
    }

    private static bool SharedDoorIsTheOnlyWayCoinMoves()
    {
        // SourceRoot finds the source folder; without it the check fails as a floor.
        if (SourceRoot() is not { } root) return Say("    FLOOR: no source folder");
        string text = File.ReadAllText(Path.Combine(root, "Core", "MayorRequests.cs"));
        // MayorRequests.cs may contain exactly one whole-word TrySpend call and exactly one
        // GiveCoins call.
        if (Regex.Matches(text, @"\bTrySpend\(").Count != 1)
            return Say($"    MayorRequests spends through {Regex.Matches(text, @"\bTrySpend\(").Count} TrySpend calls");
        if (Regex.Matches(text, @"\bGiveCoins\(").Count != 1)
            return Say($"    MayorRequests pays back through {Regex.Matches(text, @"\bGiveCoins\(").Count} GiveCoins calls");
        // The pay-back sits under the keeper's refusal of the record it was asked to keep.
        int refund = text.IndexOf("GiveCoins(", StringComparison.Ordinal);
        // Searching back from the refund, there must be an if (!firm) before it and a SetTown call
        // before that. That places the refund after a record write the keeper refused.
        int refused = text.LastIndexOf("if (!firm)", refund, StringComparison.Ordinal);
        if (refused < 0 || text.LastIndexOf("SetTown(", refused, StringComparison.Ordinal) < 0)
            return Say("    the GiveCoins is not the pay-back for a record the keeper refused");
        // The fight is asked in the shared gate, which every request passes before its purse.
        int gate = text.IndexOf("private static MayorVerdict? Gate(", StringComparison.Ordinal);
        // FightHolds must appear after Gate's declaration, and the text Gate(player must occur at
        // least twice.
        int fight = text.IndexOf(".FightHolds", StringComparison.Ordinal);
        if (gate < 0 || fight < gate || Regex.Matches(text, @"\bGate\(player").Count < 2)
            return Say("    the requests do not ask FightHolds at the shared gate");
        // The request carries no price, cost or tier: the door takes them from the book and the rings.
        if (Regex.IsMatch(typeof(VillageEdit).GetProperties().Select(p => p.Name).Aggregate("", (a, b) => a + " " + b), @"\b(Price|Cost|Tier)\b"))
            return Say("    a village edit carries a price, a cost or a tier");
        if (typeof(MayorRequests).GetMethod(nameof(BuyTier))!.GetParameters().Any(p => p.Name is "price" or "cost" or "tier"))
            return Say("    BuyTier takes a price, a cost or a tier from its caller");
        // Program.cs must call MayorRulesSelfTest.Run() for this section to run at all.
        string program = File.ReadAllText(Path.Combine(root, "Program.cs"));
        if (!program.Contains("MayorRulesSelfTest.Run()", StringComparison.Ordinal))
            return Say("    the heading is not registered in the self-test runner");
        // String hash codes vary from one .NET process to the next, so MayorRequests must not call
        // GetHashCode anywhere in its text.
        return !text.Contains("GetHashCode", StringComparison.Ordinal)
            || Say("    MayorRequests hashes per process");
    }
}
