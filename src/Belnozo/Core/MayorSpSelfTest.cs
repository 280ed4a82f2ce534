/*
 * Runs headless checks on the single-player mayor seat and returns how many failed, summing every
 * group's count. Run empties the shared static tables and points vehicle lookup at a freshly
 * loaded database. It then runs the groups that stand their own villages or read source files, and
 * only after those stands one SpTown over seed 4242's all-buildings layout. That town goes first
 * to the host checks and then to the seat checks, which build on its coin, revisions, clock and
 * saved text in that order. SpTown wires a keeper, boards, spawner and MayorHostSp as the game
 * does, counting saves and world notices so snapshots before and after each request can be
 * compared.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Belnozo.Core.MayorIntegrationSelfTest;

namespace Belnozo.Core;

/// <summary>
/// Checks on the single-player game's own seat of the mayor: the host's view, Judge, Commit,
/// BuyTier and Collect over a real village, the chest's words and press, save and load, the
/// population set down where a village changes, the town hall's pieces, and the source wiring.
/// </summary>
public static class MayorSpSelfTest
{
    /// <summary>
    /// One day in seconds, 24 × 3,600 = 86,400. Clock, LastLevy and the chest's levies all count in
    /// these seconds, so seat + 3 * Day is exactly three levies after the seat.
    /// </summary>
    private const long Day = 86400L;

    /// <summary>
    /// Adds up failures from every group. A village that cannot be stood counts as one failure and
    /// ends the run early, because the host and seat checks need it.
    /// </summary>
    public static int Run()
    {
        var r = 0;
        // Each run starts and ends with the shared tables empty.
        WorldRings.Reset();
        VillageTiers.Clear();
        MayorBook.Reset();
        // The real resolver is kept so the finally block can put it back; until then every vehicle
        // name resolves against this run's database.
        var realResolve = VehicleDatabase.Resolve;
        var machines = new VehicleDatabase(Paths.Vehicles);
        machines.Load();
        // A name is first looked up as it stands; failing that, it is parsed as a VehicleKind
        // ignoring case and that kind's machine is used; anything else resolves to null.
        VehicleDatabase.Resolve = name =>
            machines.Find(name) ?? (Enum.TryParse<VehicleKind>(name, true, out var kind) ? machines.ForKind(kind) : null);
        // Declared outside the try so the finally can dispose whichever town was stood, and skip
        // disposing when standing failed and it stayed null.
        SpTown town = null;
        try
        {
            // These groups stand their own villages or only read files, so they run before the
            // shared town exists and cannot disturb its state.
            r += WiringChecks();
            r += HallChecks();
            r += ReachChecks();
            r += WordsChecks();
            r += PopulationChecks();
            r += MergeChecks();
            // Stood with the defaults: planned, seated, with a holding begun at Clock and 200,000
            // coins in the purse.
            town = SpTown.Stand(out var problem);
            if (town is null)
            {
                Console.WriteLine("  FAIL  the single-player village could not be stood: " + problem); r++;
                return r;
            }
            // Host checks come before seat checks because SeatChecks saves exactly what HostChecks
            // built up: the home swapped in, the tier bought and the chest's clock.
            r += HostChecks(town);
            r += SeatChecks(town);
        }
        finally
        {
            // Disposing unhooks the town's hearers from the static change event; the resolver is
            // then restored before the tables are emptied.
            town?.Dispose();
            VehicleDatabase.Resolve = realResolve;
            VillageTiers.Clear();
            WorldRings.Reset();
            MayorBook.Reset();
        }
        return r;
    }

    /// <summary>
    /// Runs against the shared town in order and leaves it changed: a home swapped in, a tier
    /// bought, a chest collected and the clock moved on. Each check after the first reads that
    /// state, and purse0, tierCost and collected sit outside the lambda so the closing ledger can
    /// add them up.
    /// </summary>
    private static int HostChecks(SpTown t)
    {
        var r = 0;
        var host = t.Host;
        var purse0 = 0;
        var tierCost = 0;
        var collected = 0;

        // Each failing branch returns through Say with the values actually seen, so a failure
        // prints what went wrong rather than only that something did.
        r += Check("THE HOST, END TO END, THE COIN EXACT AND THE GAME SAVED ONCE AFTER EVERY REQUEST THAT WAS DONE (S1a items 1, 7; decisions R20, R26): through MayorHostSp a seated mayor's view, a Judge that changes nothing and saves nothing, a Commit that takes exactly the home's 2,000 and saves once, a stale Commit and a stale BuyTier that take nothing and save nothing, a BuyTier that takes exactly the book's price for the tier it climbs from and saves once, and - three days and an hour on - a chest whose prompt shows exactly the coin banked (computed live, never stored), a Collect that pays exactly that to the purse, zeroes the chest and saves once, and a second Collect that pays nothing and saves nothing", () =>
        {
            // The town was seated at stand time with LastLevy equal to Clock, so this first view
            // must show the player as mayor under the holder name YOU, with no refusal and no
            // story town.
            var seated = host.ViewOf(t.X, t.Z);
            if (!seated.IsMayor || seated.StoryTown || seated.Refusal is not null
                || seated.MayorName != "YOU")
            {
                return Say($"    the seated mayor's view: mayor {seated.IsMayor}, story {seated.StoryTown}, refusal '{seated.Refusal}', holder '{seated.MayorName}'");
            }
            // The host was built with tierSteps int.MaxValue, and the view must report that back;
            // the next rung and its cost must come from VillageTiers.Next and the book's TierCost
            // for the current effective tier.
            if (seated.TierSteps != int.MaxValue || seated.NextTier != VillageTiers.Next(seated.EffectiveTier)
                || seated.NextTierCost != MayorBook.Current.TierCost(seated.EffectiveTier))
            {
                return Say($"    the view's next rung: {seated.NextTier} for {seated.NextTierCost}, steps {seated.TierSteps}");
            }
            // LastLevy equals Clock, so all 86,400 seconds to the first levy remain and the prompt
            // reads 24 hours.
            if (MayorChestPrompt.For(seated) != "MAYOR'S CHEST - EMPTY - TAXES IN 24 H")
            {
                return Say("    a chest a day from its first levy reads '" + MayorChestPrompt.For(seated) + "'");
            }
            // A building to take down on its own, trying the ones that are not homes first.
            SettlementLayoutBuilding taken = null;
            // Homes sort last (key 1 against 0), and OrderBy is stable, so within each group the
            // layout's own order is kept. The first building whose removal Judge accepts at no
            // cost becomes the one taken down.
            foreach (var b in t.Effective.Buildings.OrderBy(x =>
                VillageCatalogue.Classify(x.Structure) == VillageClass.Home ? 1 : 0))
            {
                // Buildings whose class is not for sale are skipped before any Judge is asked.
                if (!VillageCatalogue.IsForSale(VillageCatalogue.Classify(b.Structure))) continue;
                // PlanFor copies the effective layout, applies the removal and proposes the
                // difference against the base layout.
                var catalogue = t.PlanFor(l => l.Buildings.RemoveAll(x => VillageEdit.SameBuilding(x, b)));
                var buggy = host.Judge(t.X, t.Z, catalogue);
                // The removal must be accepted and must cost nothing, so the only spending in the
                // commit below is the home.
                if (buggy is { Ok: true, Spent: 0 }) { taken = b; break; }
            }
            // FLOOR marks a check that cannot set up its premise rather than one whose rule
            // failed.
            if (taken is null) return Say("    FLOOR: no building of the village can be taken down on its own");
            // The home that replaces it: a cottage on clear ground under the replanned village.
            var home = t.FindSpot("cottage_small",
                l => l.Buildings.RemoveAll(x => VillageEdit.SameBuilding(x, taken)), (taken.X, taken.Z));
            if (home is null) return Say("    FLOOR: no spot for a cottage_small in the village without its " + taken.Structure);
            // The committed plan is the removal and the new home together, so the host prices
            // exactly one home bought.
            var good = t.PlanFor(l =>
            {
                l.Buildings.RemoveAll(x => VillageEdit.SameBuilding(x, taken));
                l.Buildings.Add(home);
            });
            // The purse before any spending, the first term of the ledger checked at the end of
            // this check.
            purse0 = t.Player.Coins;
            // Snapshot folds coins, the store, holdings, standing, the mayor flag, notices, saves
            // and the engine's edit into one string, so any change at all shows as inequality.
            var before = t.Snapshot();
            // A Judge of one new home must quote exactly the book's home price and home
            // reputation.
            var judged = host.Judge(t.X, t.Z, good);
            if (!judged.Ok || judged.Spent != MayorBook.Current.HomePrice || judged.Reputation != MayorBook.Current.RepHome)
            {
                return Say($"    judged: {judged.Outcome} '{judged.Line}' {judged.Spent} coin, +{judged.Reputation}");
            }
            // Saves counts calls to the host's save callback, so it must still be 0 after a Judge.
            if (t.Snapshot() != before || t.Saves != 0) return Say("    a Judge changed something or saved the game");
            // A Commit built on the revision behind the village is refused as stale, and the
            // purse is unmoved.
            var stale = host.Commit(t.X, t.Z, good, 7);
            if (stale.Ok || stale.Outcome != MayorOutcome.Stale || t.Snapshot() != before || t.Saves != 0)
            {
                return Say($"    a stale Commit: {stale.Outcome} '{stale.Line}', {t.Saves} saves");
            }
            // Base revision 0 matches the store, so this Commit goes through and the record's
            // revision becomes 1.
            var committed = host.Commit(t.X, t.Z, good, 0);
            if (!committed.Ok || committed.Spent != MayorBook.Current.HomePrice || committed.Revision != 1)
            {
                return Say($"    committed: {committed.Outcome} '{committed.Line}' {committed.Spent} coin, revision {committed.Revision}");
            }
            // The purse must fall by exactly the home's price: the removal in the same plan cost
            // nothing.
            if (t.Player.Coins != purse0 - MayorBook.Current.HomePrice)
            {
                return Say($"    the purse went from {purse0} to {t.Player.Coins} for a home at {MayorBook.Current.HomePrice}");
            }
            // Told counts TownChanged events: one commit must raise exactly one and call the save
            // callback exactly once.
            if (t.Saves != 1 || t.Told != 1) return Say($"    after the commit: {t.Saves} saves, the world told {t.Told} times");
            // Stands reads the engine's planned buildings, so the home must be in the generated
            // world, not only in the stored record.
            if (!t.Stands(home)) return Say("    the engine does not stand the home the plan put up");
            // A stale BuyTier is refused before a coin is counted; the real climb takes the
            // book's price for the tier it climbs from, raises the tier once and saves once.
            var refused = host.BuyTier(t.X, t.Z, 0);
            if (refused is not { Ok: false, Outcome: MayorOutcome.Stale } || t.Saves != 1)
            {
                return Say("    a stale BuyTier was not refused as stale, or saved the game");
            }
            // The tier is read before buying because the price is the book's cost for the tier
            // being climbed from: climbing from tier 1 charges TierCost(1) and leaves the village
            // at tier 2.
            var fromTier = VillageTiers.Of(t.X, t.Z);
            var coin = t.Player.Coins;
            var climb = host.BuyTier(t.X, t.Z, t.Revision);
            tierCost = MayorBook.Current.TierCost(fromTier);
            if (!climb.Ok || climb.Spent != tierCost || t.Player.Coins != coin - tierCost
                || VillageTiers.Of(t.X, t.Z) != fromTier + 1)
            {
                return Say($"    the tier {fromTier} to {fromTier + 1}: {climb.Outcome} '{climb.Line}' {climb.Spent} coin, the purse {coin} -> {t.Player.Coins}");
            }
            // Two saves so far: one for the commit, one for the tier.
            if (t.Saves != 2) return Say($"    after the tier: {t.Saves} saves");
            // Three days and an hour on: the chest reads the coin the passing days banked -
            // computed live, capped - and one press empties it to the purse and saves once.
            var seat = t.Keeper.Holding(t.X, t.Z).LastLevy;
            // Three whole levies have fallen due, and 3,600 seconds of the fourth day have already
            // run.
            t.Clock = seat + 3 * Day + 3600L;
            var full = host.ViewOf(t.X, t.Z);
            // Three levies at the view's daily rate, but never more than the book's cap: for
            // example a rate of 500 under a cap of 1,000 banks 1,000, not 1,500.
            var banked = Math.Min(MayorBook.Current.ChestCap, 3 * full.Rate);
            if (full.Rate <= 0 || full.ChestNow != banked)
            {
                return Say($"    three days at {full.Rate} read {full.ChestNow} in the chest, not {banked}");
            }
            // The prompt must print the same sum through MayorTaxes.Money, so the wording and the
            // number format are checked together.
            if (MayorChestPrompt.For(full) != "MAYOR'S CHEST - " + MayorTaxes.Money(banked) + " COIN  E TO COLLECT")
            {
                return Say("    the prompt reads '" + MayorChestPrompt.For(full) + "'");
            }
            // The stored Chest is still 0 and no save happened, so ChestNow was computed from the
            // clock for the view alone.
            if (t.Keeper.Holding(t.X, t.Z).Chest != 0 || t.Saves != 2)
            {
                return Say("    asking the view stored the sum or saved the game");
            }
            var coins = t.Player.Coins;
            // Collect must pay the sum computed from the clock, not the stored 0.
            var pressed = host.Collect(t.X, t.Z);
            if (!pressed.Ok || pressed.Earned != banked || pressed.Line != MayorCollect.Paid(banked))
            {
                return Say($"    the press: {pressed.Outcome} '{pressed.Line}' {pressed.Earned} coin (want {banked})");
            }
            if (t.Player.Coins != coins + banked || t.Saves != 3)
            {
                return Say($"    the purse went {coins} -> {t.Player.Coins} (want +{banked}), {t.Saves} saves");
            }
            var holding = t.Keeper.Holding(t.X, t.Z);
            // The levy clock moves on by whole days only: LastLevy lands on seat + 3 days, keeping
            // the extra hour toward the next levy instead of resetting to Clock.
            if (holding.Chest != 0 || holding.LastLevy != seat + 3 * Day)
            {
                return Say($"    the chest holds {holding.Chest} with its clock {holding.LastLevy - seat} on from the seat (want 0 and {3 * Day})");
            }
            // With 3,600 seconds of the next day gone, 86,400 − 3,600 = 82,800 remain, exactly 23
            // hours.
            if (MayorChestPrompt.For(host.ViewOf(t.X, t.Z)) != "MAYOR'S CHEST - EMPTY - TAXES IN 23 H")
            {
                return Say("    the emptied chest reads '" + MayorChestPrompt.For(host.ViewOf(t.X, t.Z)) + "'");
            }
            // The chest is empty now; a second press must be refused as Unchanged with the
            // empty-coffer line, paying nothing and saving nothing.
            var second = host.Collect(t.X, t.Z);
            if (second.Ok || second.Outcome != MayorOutcome.Unchanged || second.Line != "THE COFFER IS EMPTY"
                || t.Player.Coins != coins + banked || t.Saves != 3)
            {
                return Say($"    a second press: {second.Outcome} '{second.Line}', the purse {t.Player.Coins}, {t.Saves} saves");
            }
            // A story town: the Commit is refused and nothing is saved.
            t.Story = true;
            try
            {
                // The revision is current, so the only reason left to refuse is the story town.
                var refusedStory = host.Commit(t.X, t.Z, good, t.Revision);
                if (refusedStory.Ok || refusedStory.Outcome != MayorOutcome.StoryTown || t.Saves != 3)
                {
                    return Say($"    the story town's Commit: {refusedStory.Outcome} '{refusedStory.Line}', {t.Saves} saves");
                }
            }
            finally { t.Story = false; }
            // Ledger: the starting purse, minus the home's price, minus the tier's price, plus
            // what the chest paid, must equal the purse now.
            collected = banked;
            var ledger = purse0 - MayorBook.Current.HomePrice - tierCost + collected;
            Console.WriteLine($"    purse {purse0} -> {t.Player.Coins}: -{MayorBook.Current.HomePrice} for the home, -{tierCost} for tier {fromTier + 1}, +{collected} from the chest; saved {t.Saves} times");
            if (t.Player.Coins != ledger) return Say($"    the purse is {t.Player.Coins}, the ledger says {ledger}");
            return true;
        });

        r += Check("JUDGE (AND THE VIEW) NEVER MUTATES (S1a item 7; IMayorHost.Judge): with the chest full of days owed, a plan judged - the one that would be done, one refused for taking the hall, one in a town that keeps its own mayor, one by somebody who is not the mayor - and every view asked leave the purse, the store (towns, seats, revisions), the mayor's standing and flag, the engine's village, what the world was told and what was saved EXACTLY as they were", () =>
        {
            // Two more days pass, so levies are owed: a Judge or a view that settled them would
            // move LastLevy or the stored chest and break the snapshot.
            t.Clock += 2 * Day;
            // The cottage committed in the check before is the building removed in the plan judged
            // here.
            var taken = t.Effective.Buildings.First(b => b.Structure == "cottage_small");
            var good = t.PlanFor(l => l.Buildings.RemoveAll(x => VillageEdit.SameBuilding(x, taken)));
            var hall = t.PlanFor(l => l.Buildings.RemoveAll(x => x.Structure == "town_hall"));
            // The board state is held so one case can drop the mayor flag directly and restore it
            // afterwards.
            var board = t.Boards.StateOf(t.X, t.Z, t.Site.Name);
            (string Name, Action Setup, Action Restore, Func<MayorResult> Ask, bool Ok)[] cases =
            {
                ("a plan to be done", () => { }, () => { }, () => host.Judge(t.X, t.Z, good), true),
                ("a plan that takes the hall", () => { }, () => { }, () => host.Judge(t.X, t.Z, hall), false),
                ("a town that keeps its own mayor", () => t.Story = true, () => t.Story = false,
                    () => host.Judge(t.X, t.Z, good), false),
                ("somebody who is not the mayor", () => board.Mayor = false, () => board.Mayor = true,
                    () => host.Judge(t.X, t.Z, good), false),
            };
            // Each case's setup runs before its snapshot and its restore runs in finally, so a
            // failed case cannot leave the town a story town or without its mayor for the next.
            foreach (var (name, setup, restore, ask, ok) in cases)
            {
                setup();
                try
                {
                    var before = t.Snapshot();
                    var result = ask();
                    // A view and its prompt are asked as well, so a view that banked the owed
                    // levies would also break the snapshot.
                    MayorChestPrompt.For(host.ViewOf(t.X, t.Z));
                    if (result.Ok != ok) return Say($"    {name}: judged {result.Outcome} '{result.Line}'");
                    if (t.Snapshot() != before) return Say("    judging " + name + " changed something (or asking its view did)");
                }
                finally { restore(); }
            }
            // Clock is now more than a day past LastLevy; had any call here collected or settled
            // the levies, LastLevy would have moved to within a day of Clock.
            if (t.Keeper.Holding(t.X, t.Z).LastLevy >= t.Clock - Day)
            {
                return Say("    the chest's clock was moved on by a Judge or a view");
            }
            return true;
        });

        r += Check("THE CHEST'S PROMPT FOLLOWS THE HOST FOR EVERY STATE (S1a item 5; decisions R26): over the real host a seated mayor's chest reads the coin waiting, EMPTY with the hours to the next levy, a stranger's THE MAYOR'S CHEST (no sum), the story town's THIS TOWN KEEPS ITS OWN MAYOR - even of a stale chain - and the press at the story town's chest says the same, paying nothing", () =>
        {
            // The current holding supplies SeatedAt, so every rewritten holding keeps the same
            // seat time.
            var seat = t.Keeper.Holding(t.X, t.Z);
            var board = t.Boards.StateOf(t.X, t.Z, t.Site.Name);
            string Reads() => MayorChestPrompt.For(host.ViewOf(t.X, t.Z));
            // Replaces the holding outright with a chosen chest and levy clock, leaving everything
            // else in the store alone.
            void Hold(int chest, long lastLevy) => t.Keeper.SetHolding(new MayorHolding
            {
                X = t.X, Z = t.Z, Chest = chest, LastLevy = lastLevy, SeatedAt = seat.SeatedAt,
            });
            // LastLevy 100 seconds back means no new levy is due, so the view shows exactly the
            // 1,250 stored.
            Hold(1250, t.Clock - 100L);
            if (Reads() != "MAYOR'S CHEST - 1,250 COIN  E TO COLLECT") return Say("    1,250 waiting reads '" + Reads() + "'");
            // 70,800 seconds since the levy leaves 86,400 − 70,800 = 15,600 seconds, 4 hours 20
            // minutes, which rounds up to 5 H.
            Hold(0, t.Clock - 70800L);
            if (Reads() != "MAYOR'S CHEST - EMPTY - TAXES IN 5 H")
            {
                return Say("    nothing waiting, 4 hours 20 minutes to go, reads '" + Reads() + "'");
            }
            Hold(1250, t.Clock - 100L);
            // The player is not mayor on the board while the holding still has coin; the prompt
            // must name the chest and give no sum.
            board.Mayor = false;
            try
            {
                if (Reads() != "THE MAYOR'S CHEST") return Say("    a stranger reads '" + Reads() + "'");
            }
            finally { board.Mayor = true; }
            t.Story = true;
            try
            {
                if (Reads() != "THIS TOWN KEEPS ITS OWN MAYOR") return Say("    the story town reads '" + Reads() + "'");
                // In a story town the podium and the chest must say the same refusal words.
                if (t.Boards.PodiumPrompt(t.X, t.Z) != "THIS TOWN KEEPS ITS OWN MAYOR"
                    || t.Boards.PodiumPrompt(t.X, t.Z) != MayorChestPrompt.For(host.ViewOf(t.X, t.Z)))
                {
                    return Say("    the story town's podium reads '" + t.Boards.PodiumPrompt(t.X, t.Z) + "'");
                }
                var coins = t.Player.Coins;
                var pressed = host.Collect(t.X, t.Z);
                // The refused press must leave the purse as it was and the 1,250 still in the
                // chest.
                if (pressed.Ok || pressed.Line != "THIS TOWN KEEPS ITS OWN MAYOR" || pressed.Outcome != MayorOutcome.StoryTown
                    || t.Player.Coins != coins || t.Keeper.Holding(t.X, t.Z)?.Chest != 1250)
                {
                    // The format +#;-#;0 prints the purse's change with its sign, or 0 when it did
                    // not move.
                    return Say($"    a press in the story town: {pressed.Outcome} '{pressed.Line}', the purse {t.Player.Coins - coins:+#;-#;0}, the chest {t.Keeper.Holding(t.X, t.Z)?.Chest}");
                }
            }
            finally { t.Story = false; }
            // Back out of the story town, the podium names the village in capitals.
            if (t.Boards.PodiumPrompt(t.X, t.Z) != "YOU ARE MAYOR OF " + t.Site.Name.ToUpperInvariant())
            {
                return Say("    the mayor's podium reads '" + t.Boards.PodiumPrompt(t.X, t.Z) + "'");
            }
            // The chest reads its coin again, so the story-town state left nothing behind.
            return Reads() == "MAYOR'S CHEST - 1,250 COIN  E TO COLLECT"
                || Say("    after the story town the chest reads '" + Reads() + "'");
        });

        r += Check("EVERY DOOR REFUSES A SCRIPTED FIGHT, AND THE FIGHT-COMMERCE WORDS ARE THE RULE'S (S1a item 7; Core.FightCommerce): in a scripted fight the host's Judge, Commit, BuyTier and Collect each refuse in the fight's own words - nothing is spent, paid or saved - and the chest's press takes nothing out of the chest", () =>
        {
            // Any home serves: the plan only has to be one a mayor could otherwise commit.
            var gone = t.Effective.Buildings.FirstOrDefault(b =>
                VillageCatalogue.Classify(b.Structure) == VillageClass.Home);
            if (gone is null) return Say("    FLOOR: the village has no home to put in a plan");
            var plan = t.PlanFor(l => l.Buildings.RemoveAll(b => VillageEdit.SameBuilding(b, gone)));
            // With FightProbe answering true the player is in a scripted fight; the finally clears
            // it even if a check fails.
            t.Player.FightProbe = () => true;
            try
            {
                var before = t.Snapshot();
                var chest = t.Keeper.Holding(t.X, t.Z).Chest;
                // The array is built before the loop runs, so all four doors are called first and
                // their results checked after; the one snapshot then covers every door together.
                foreach (var (name, result) in new[]
                {
                    ("Judge", host.Judge(t.X, t.Z, plan)),
                    ("Commit", host.Commit(t.X, t.Z, plan, t.Revision)),
                    ("BuyTier", host.BuyTier(t.X, t.Z, t.Revision)),
                    ("Collect", host.Collect(t.X, t.Z)),
                })
                {
                    // Each door must refuse with NotNow and the fight's own line, with nothing
                    // spent and nothing earned.
                    if (result.Ok || result.Outcome != MayorOutcome.NotNow || result.Line != "NOT NOW - THE FIGHT IS ON"
                        || result.Spent != 0 || result.Earned != 0)
                    {
                        return Say($"    {name} in a fight: {result.Outcome} '{result.Line}'");
                    }
                }
                // The chest's stored coin is compared as well as the snapshot, since a refused
                // Collect must not empty it.
                return t.Snapshot() == before && t.Keeper.Holding(t.X, t.Z).Chest == chest
                    || Say("    a refused door in a fight changed something");
            }
            finally { t.Player.FightProbe = null; }
        });

        // The chest's press asks the host once and is the chest's: coin waiting is paid with
        // the coins' sound; each refusal is taken too with its words and the refusal's sound;
        // with no host or no village the press is not the chest's at all.
        r += Check("THE PRESS AT THE CHEST ASKS THE HOST ONCE AND IS THE CHEST'S, PAID OR REFUSED (the S1a review, S1A-RV-02; decisions R26): through MayorChestPress over the real host, a press with coin waiting pays exactly that once and says so with the coins' sound; an empty chest, a stranger, a town that keeps its own mayor and a fight are each told in the rule's own words with the refusal's sound - and every one of those presses is TAKEN (the E chain stops at the chest); each press asks the host to collect exactly once; with no host (online until O1) or no village the press is not the chest's and nothing is asked", () =>
        {
            // The holding whose SeatedAt every case's chest keeps.
            var seat = t.Keeper.Holding(t.X, t.Z);
            var board = t.Boards.StateOf(t.X, t.Z, t.Site.Name);
            // CountingHost forwards every call to the real host and counts Collect, so the test
            // sees how often a press asked.
            var counter = new CountingHost(t.Host);
            (int X, int Z) spot = (t.X, t.Z);
            // Each case starts from a fresh holding whose levy is 100 seconds back, so the chest
            // holds exactly the given coin and nothing more falls due.
            void Hold(int chest)
            {
                t.Keeper.SetHolding(new MayorHolding
                {
                    X = t.X, Z = t.Z, Chest = chest,
                    LastLevy = t.Clock - 100L, SeatedAt = seat.SeatedAt,
                });
            }
            (string Name, Action Setup, Action Restore, int Chest, string Line, bool Paid)[] cases =
            {
                ("coin waiting", () => { }, () => { }, 1250, MayorCollect.Paid(1250), true),
                ("an empty chest", () => { }, () => { }, 0, "THE COFFER IS EMPTY", false),
                ("a stranger", () => board.Mayor = false, () => board.Mayor = true,
                    1250, "ONLY THE MAYOR HOLDS THE KEY", false),
                ("a town that keeps its own mayor", () => t.Story = true, () => t.Story = false,
                    1250, "THIS TOWN KEEPS ITS OWN MAYOR", false),
                ("a fight", () => t.Player.FightProbe = () => true, () => t.Player.FightProbe = null,
                    1250, "NOT NOW - THE FIGHT IS ON", false),
            };
            // Hold runs before setup so the chest is in place whatever the case changes; restore
            // runs in finally.
            foreach (var (name, setup, restore, takes, line, paid) in cases)
            {
                Hold(takes);
                setup();
                try
                {
                    var coins = t.Player.Coins;
                    var saves = t.Saves;
                    var asked = counter.Collects;
                    var press = MayorChestPress.At(counter, spot);
                    // A press that is not taken would let the E key fall through to the next
                    // handler in the chain, so refusals must be taken too.
                    if (!press.Taken)
                    {
                        return Say($"    {name}: the press was not the chest's - it would fall through to the chain behind");
                    }
                    // The counter's difference before and after must be exactly 1: the press asks
                    // the host once.
                    if (counter.Collects - asked != 1)
                    {
                        return Say($"    {name}: the press asked the host to collect {counter.Collects - asked} times");
                    }
                    if (press.Line != line) return Say($"    {name}: the press said '{press.Line}', not '{line}'");
                    // Only a paid press sounds coins; every refusal sounds ui_deny.
                    if (press.Sound != (paid ? "coins" : "ui_deny"))
                    {
                        return Say($"    {name}: the press sounded '{press.Sound}'");
                    }
                    var paidCoins = t.Player.Coins - coins;
                    var holdingChest = t.Keeper.Holding(t.X, t.Z)?.Chest ?? -1;
                    // Paid: the purse rises by the chest's coin, the holding empties and one save
                    // is made. Refused: purse, chest and saves are unchanged. A missing holding
                    // reads as −1 and fails both ways.
                    if (paid ? paidCoins != takes || holdingChest != 0 || t.Saves != saves + 1
                        : paidCoins != 0 || holdingChest != takes || t.Saves != saves)
                    {
                        return Say($"    {name}: the purse {paidCoins:+#;-#;0}, the chest left {holdingChest}, {t.Saves - saves} saves");
                    }
                }
                finally { restore(); }
            }
            var saved = counter.Collects;
            // With a null host or a null village the press must equal its default value, not
            // taken, and the counter must not move.
            var noHost = MayorChestPress.At(null, spot);
            var offHall = MayorChestPress.At(counter, null);
            if (noHost != default || offHall != default || counter.Collects != saved)
            {
                return Say($"    with no host: {noHost}; with no village: {offHall}; the host asked {counter.Collects - saved} times");
            }
            // Prints the paid line and both sounds so a run's log shows what the presses said.
            Console.WriteLine($"    5 presses taken, each asking the host once; paid {MayorCollect.Paid(1250)} with '{"coins"}', refused with '{"ui_deny"}'");
            return true;
        });
        return r;
    }

    /// <summary>Save and load over the single-player host: the edit, the tier, the holding,
    /// the high-water marks and the reputation come back; the mayor NPC's predicate follows
    /// the board's chain of office; a seat won before taxes begins its clock on load.</summary>
    private static int SeatChecks(SpTown t)
    {
        // Results live outside the lambdas: the first check fills saved with the save file's text,
        // and the two after it load from that text or fail as FLOOR when it is empty.
        var r = 0;
        VillageTownRecord record = null;
        MayorHolding holding = null;
        var standing = 0;
        var chestNow = 0;
        var rate = 0;
        var tier = 0;
        var effective = "";
        var buildings = "";
        var prompt = "";
        var saved = "";

        r += Check("SAVE THEN LOAD KEEPS THE EDIT, THE TIER, THE HOLDING, THE HIGH-WATER MARKS AND THE REPUTATION (S1a items 6, 7; decisions R25, R53): a world with a home put up, a tier bought, coin in the chest and the mayor's points written through SaveSystem and read back into a SECOND world laid as the game lays a load (the store restored, the edits laid before the country is planned, the boards restored, the seats given their first sight) stands the very same village (the engine's plan building for building), trades at the very same tier, holds the very same chest on the very same clock, says the very same words over it - and a change after the load carries on from the revision, with the high-water mark remembered: a home taken down and put back pays NO reputation", () =>
        {
            var current = t.Keeper.Holding(t.X, t.Z);
            // Chest 777 with a levy 5,000 seconds back: no levy is due, so the view reads exactly
            // 777 and the round trip can be compared number for number.
            t.Keeper.SetHolding(new MayorHolding
            {
                X = t.X, Z = t.Z, Chest = 777, LastLevy = t.Clock - 5000L, SeatedAt = current.SeatedAt,
            });
            // Copies are taken so later changes to the live store cannot alter what the loaded
            // world is compared against.
            record = t.Keeper.Town(t.X, t.Z).Copy();
            holding = t.Keeper.Holding(t.X, t.Z).Copy();
            standing = t.Boards.ReputationAt(t.X, t.Z);
            tier = VillageTiers.Of(t.X, t.Z);
            // The layout as JSON and the engine's building list are the two forms in which the
            // loaded village must match the live one.
            effective = JsonSerializer.Serialize(t.Effective);
            buildings = VillageEditHarness.Buildings(t.Generator, t.Site, VillageEditHarness.GroundOf(t.Generator, t.Site));
            var view = t.Host.ViewOf(t.X, t.Z);
            chestNow = view.ChestNow;
            rate = view.Rate;
            prompt = MayorChestPrompt.For(view);
            // The world being saved must hold an edit, a bought tier, a high-water mark, positive
            // standing and the 777; without them the round trip would prove nothing.
            if (record.Edit is null || record.Tier <= 0 || record.HighWater is null || standing <= 0 || chestNow != 777)
            {
                return Say($"    FLOOR: the world to be saved holds edit {record.Edit is not null}, tier {record.Tier}, mark {record.HighWater is not null}, standing {standing}, chest {chestNow}");
            }
            var data = new SaveData();
            // Boards, jobs, played seconds, town records and holdings go into a SaveData the way
            // the game captures them.
            t.Boards.CaptureTo(data.TownBoards, data.TownJobs, out var played);
            data.PlayedSeconds = played;
            t.Keeper.CaptureTo(data.VillageTowns, data.MayorHoldings);
            // A real round trip through the store: the file's bytes, parsed back. The name
            // carries a fresh guid, so two games in one process never share a path.
            var path = Path.Combine(Path.GetTempPath(), "belnozo-mayor-sp-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Written through SaveSystem, then read back as text; the finally deletes the file
                // and any .tmp sibling even when writing throws.
                SaveSystem.Write(data, path);
                saved = File.ReadAllText(path);
            }
            finally { File.Delete(path); File.Delete(path + ".tmp"); }
            // The same text in saved is what the next two checks load.
            var loaded = SaveSystem.FromJson(saved);

            // The second world is stood unseated and unplanned, so the load can lay its edits
            // before the country is planned, as the game does.
            using var again = SpTown.Stand(out var problem, seat: false, plan: false);
            if (again is null) return Say($"    FLOOR: no second world: {problem}");
            again.Clock = t.Clock;
            // Before anything is restored the spawner must not see a mayor.
            if (again.Spawner.Mayored(again.X, again.Z))
            {
                return Say("    FLOOR: a world not yet loaded has a mayor");
            }
            // The store is restored first so Install has the town records; it must lay exactly one
            // edit into the generator.
            again.Keeper.RestoreFrom(loaded.VillageTowns, loaded.MayorHoldings);
            if (VillageWorks.Install(again.Generator, again.Keeper.Towns) != 1)
            {
                return Say("    the load laid no edit into the village");
            }
            // Planning now builds the village with the edit already laid.
            again.Plan();
            // Boards after planning, then the store again, matching the game's load order of
            // boards before store.
            again.Boards.RestoreFrom(loaded.TownBoards, loaded.TownJobs, loaded.PlayedSeconds);
            again.Keeper.RestoreFrom(loaded.VillageTowns, loaded.MayorHoldings);
            // Every seat already has its saved holding, so FirstSight must report (0, 0, 0).
            var first = MayorSeats.FirstSight(again.Boards, again.Keeper, again.Clock);
            if (first != (0, 0, 0))
            {
                return Say($"    a saved seat with its holding was given a first sight: {first}");
            }
            var town = again.Keeper.Town(again.X, again.Z);
            // Tier, revision, the edit's JSON and each high-water count must come back equal to
            // the copy taken before saving.
            if (town is null || town.Tier != record.Tier || town.Revision != record.Revision
                || town.Edit?.ToJson() != record.Edit.ToJson() || town.HighWater?.Homes != record.HighWater.Homes
                || town.HighWater?.Specials != record.HighWater.Specials || town.HighWater?.Stalls != record.HighWater.Stalls)
            {
                return Say($"    the town came back as tier {town?.Tier}, revision {town?.Revision}, mark {town?.HighWater?.Homes}/{town?.HighWater?.Specials}/{town?.HighWater?.Stalls} (saved {record.Tier}, {record.Revision}, {record.HighWater.Homes}/{record.HighWater.Specials}/{record.HighWater.Stalls})");
            }
            var came = again.Keeper.Holding(again.X, again.Z);
            // Chest, levy clock and seat time must equal the copied holding's.
            if (came is null || came.Chest != holding.Chest || came.LastLevy != holding.LastLevy
                || came.SeatedAt != holding.SeatedAt)
            {
                return Say($"    the holding came back as {came?.Chest} / {came?.LastLevy} / {came?.SeatedAt} (saved {holding.Chest} / {holding.LastLevy} / {holding.SeatedAt})");
            }
            // The standing must come back and the board must again name the player mayor.
            if (again.Boards.ReputationAt(again.X, again.Z) != standing || !again.Boards.MayorOf(again.X, again.Z))
            {
                return Say($"    the standing came back {again.Boards.ReputationAt(again.X, again.Z)} (saved {standing}), mayor {again.Boards.MayorOf(again.X, again.Z)}");
            }
            if (VillageTiers.Of(again.X, again.Z) != tier)
            {
                return Say($"    the village trades at {VillageTiers.Of(again.X, again.Z)}, not the saved {tier}");
            }
            // The serialized effective layout must match the saved one character for character.
            if (JsonSerializer.Serialize(again.Effective) != effective)
            {
                return Say("    the effective layout the world hands out is not the one that was saved");
            }
            // The engine's plan of the loaded village, building by building, must match the live
            // village's list.
            if (VillageEditHarness.Buildings(again.Generator, again.Site,
                    VillageEditHarness.GroundOf(again.Generator, again.Site)) != buildings)
            {
                return Say("    the engine's plan of the loaded village is not the live village's (a building differs in kind, place, turn, floor or seed)");
            }
            // The loaded view must read the same chest, daily rate and prompt text as before the
            // save.
            var seen = again.Host.ViewOf(again.X, again.Z);
            if (seen.ChestNow != chestNow || seen.Rate != rate || MayorChestPrompt.For(seen) != prompt)
            {
                return Say($"    the loaded chest reads '{MayorChestPrompt.For(seen)}' at {seen.Rate} a day (saved '{prompt}' at {rate})");
            }
            // The world continues: a change over the loaded store builds on the saved
            // revision; a home taken down and put back pays no reputation again.
            var home = town.Edit.Added.First(b => b.Structure == "cottage_small");
            var revisionBefore = town.Revision;
            var repBefore = again.Boards.ReputationAt(again.X, again.Z);
            // Taking the home down costs nothing and earns nothing, and moves the revision one
            // past the loaded one.
            var torn = again.Host.Commit(again.X, again.Z,
                again.PlanFor(l => l.Buildings.RemoveAll(b => VillageEdit.SameBuilding(b, home))),
                revisionBefore);
            if (!torn.Ok || torn.Spent != 0 || torn.Reputation != 0 || torn.Revision != revisionBefore + 1)
            {
                return Say($"    taking the home down after the load: {torn.Outcome} '{torn.Line}' {torn.Spent} coin +{torn.Reputation}, revision {torn.Revision}");
            }
            // Putting it back costs the home's price, but the high-water mark already counts it:
            // reputation 0, revision two past the loaded one.
            var restored = again.Host.Commit(again.X, again.Z,
                again.PlanFor(l => l.Buildings.Add(home)), revisionBefore + 1);
            if (!restored.Ok || restored.Spent != MayorBook.Current.HomePrice || restored.Reputation != 0
                || restored.Revision != revisionBefore + 2)
            {
                return Say($"    putting it back after the load: {restored.Outcome} '{restored.Line}' {restored.Spent} coin +{restored.Reputation}, revision {restored.Revision} (the mark was forgotten if it paid)");
            }
            Console.WriteLine($"    saved and loaded: tier {tier}, revision {revisionBefore}, {chestNow} in the chest, standing {standing}; a home taken down and put back after the load cost {restored.Spent} and paid +{restored.Reputation}");
            // The board's standing must be unchanged across both commits.
            return again.Boards.ReputationAt(again.X, again.Z) == repBefore
                || Say("    the standing moved for a home that was already counted");
        });

        // The mayor NPC's predicate follows the board's chain of office through a load and a
        // re-stand, and is never a player's in a town that keeps its own mayor.
        r += Check("THE MAYOR NPC'S PREDICATE FOLLOWS THE PODIUM'S CHAIN OF OFFICE THROUGH A LOAD AND A RE-STAND (S1a item 6; V1's Mayored): a village's spawner reads TownBoardKeeper.MayorOf - not yet a mayor's before the load, a mayor's after it, still a mayor's when the village is forgotten and stood again, not a mayor's when the chain is given up, and in a town that keeps its own mayor never one's: the stale chain is taken back once and does not come back with the town", () =>
        {
            // This check depends on the saved text from the first seat check.
            if (saved.Length == 0) return Say("    FLOOR: no saved game from the check before");
            var loaded = SaveSystem.FromJson(saved);
            // Stood unseated, so nobody holds the chain until the board is restored from the save.
            using var again = SpTown.Stand(out var problem, seat: false);
            if (again is null) return Say("    FLOOR: no world: " + problem);
            again.Clock = t.Clock;
            // The point Populate works around: the site's origin column, centred, one block above
            // its ground.
            var at = new Vector3(again.X + 0.5f, again.Site.GroundY + 1f, again.Z + 0.5f);
            if (again.Spawner.Mayored(again.X, again.Z))
            {
                return Say("    a village with nobody in the chair has a mayor's predicate");
            }
            // Boards, then the store, then the seats' first sight, in the game's load order.
            again.Boards.RestoreFrom(loaded.TownBoards, loaded.TownJobs, loaded.PlayedSeconds);
            again.Keeper.RestoreFrom(loaded.VillageTowns, loaded.MayorHoldings);
            MayorSeats.FirstSight(again.Boards, again.Keeper, again.Clock);
            // The spawner's predicate was set to Boards.MayorOf in Build, so the two answers must
            // agree.
            if (!again.Spawner.Mayored(again.X, again.Z)
                || again.Spawner.Mayored(again.X, again.Z) != again.Boards.MayorOf(again.X, again.Z))
            {
                return Say("    after the load the predicate is not the board's chain of office");
            }
            // Populate, Forget, Populate stands the village's people again from nothing, as a
            // re-stand does.
            again.Spawner.Populate(at, again.Villagers, null);
            again.Spawner.Forget(again.X, again.Z, again.Villagers);
            again.Spawner.Populate(at, again.Villagers, null);
            if (!again.Spawner.Mayored(again.X, again.Z)) return Say("    after a re-stand the predicate lost the seat");
            var state = again.Boards.StateOf(again.X, again.Z, again.Site.Name);
            // Dropping and restoring the board's flag must flip the predicate at once both ways,
            // so the spawner keeps no answer of its own.
            state.Mayor = false;
            if (again.Spawner.Mayored(again.X, again.Z)) return Say("    a chain given up still reads as a mayor's");
            state.Mayor = true;
            if (!again.Spawner.Mayored(again.X, again.Z)) return Say("    a chain taken again does not read as a mayor's");
            // The check expects that asking in a story town takes the chain and the holding back,
            // so turning Story off afterwards brings neither back.
            again.Story = true;
            if (again.Spawner.Mayored(again.X, again.Z))
            {
                return Say("    a town that keeps its own mayor reads a player as its mayor");
            }
            again.Story = false;
            if (again.Spawner.Mayored(again.X, again.Z) || again.Keeper.Holding(again.X, again.Z) is not null)
            {
                return Say("    the chain of office or the chest the story town took back came back with the town");
            }
            return true;
        });

        // A save whose chain of office was won before taxes existed: the holding's clock begins
        // at the first moment the new code sees the seat, and the chest is empty.
        r += Check("A SEAT WON BEFORE TAXES EXISTED IS GIVEN ITS CLOCK ON LOAD, AND NO WINDFALL (S1a item 6; decisions R25): a save whose board holds the chain of office and whose store holds no holding at all - a game from before the taxes - begins the holding at the first moment the new code sees it, with an empty chest; the first view reads EMPTY - TAXES IN 24 H and a press pays nothing, whatever the age of the seat", () =>
        {
            // This check also depends on the saved text from the first seat check.
            if (saved.Length == 0) return Say("    FLOOR: no saved game from the check before");
            var loaded = SaveSystem.FromJson(saved);
            using var again = SpTown.Stand(out var problem, seat: false);
            if (again is null) return Say("    FLOOR: no world: " + problem);
            again.Clock = t.Clock + 40L * Day; // forty days after the seat in the first world
            again.Boards.RestoreFrom(loaded.TownBoards, loaded.TownJobs, loaded.PlayedSeconds);
            again.Keeper.RestoreFrom(loaded.VillageTowns, Array.Empty<MayorHolding>()); // the old save
            if (again.Keeper.Holding(again.X, again.Z) is not null) return Say("    FLOOR: the old save came with a holding");
            // The board holds the chain but the store holds no holding; FirstSight must begin
            // exactly one holding (third count 1) with its first count 0.
            var seats = MayorSeats.FirstSight(again.Boards, again.Keeper, again.Clock);
            if (seats.Item3 != 1 || seats.Item1 != 0) return Say($"    the first sight: {seats}");
            var holding = again.Keeper.Holding(again.X, again.Z);
            // The new holding starts empty, with its levy clock starting now however old the seat,
            // so forty days of back taxes never appear.
            if (holding is null || holding.Chest != 0 || holding.LastLevy != again.Clock)
            {
                return Say($"    the holding began as chest {holding?.Chest}, clock {holding?.LastLevy} (now {again.Clock})");
            }
            var view = again.Host.ViewOf(again.X, again.Z);
            // LastLevy equals Clock, so a full 24 hours remain to the first levy.
            if (view.ChestNow != 0 || MayorChestPrompt.For(view) != "MAYOR'S CHEST - EMPTY - TAXES IN 24 H")
            {
                return Say($"    a forty-day-old seat reads '{MayorChestPrompt.For(view)}' ({view.ChestNow} coin)");
            }
            var coins = again.Player.Coins;
            var pressed = again.Host.Collect(again.X, again.Z);
            // The press must be refused with the empty-coffer line and the purse unchanged.
            return !pressed.Ok && pressed.Line == "THE COFFER IS EMPTY" && again.Player.Coins == coins
                ? true : Say($"    a press at a legacy chest: {pressed.Outcome} '{pressed.Line}', the purse {again.Player.Coins - coins:+#;-#;0}");
        });
        return r;
    }

    /// <summary>A mayor's view with the given chest and clock over the same fixed village:
    /// the words below turn on the chest.</summary>
    private static MayorSiteView View(bool mayor, bool story = false, int chest = 0, long nextLevy = Day) =>
        new(0, 0, "Testholm", mayor, story, null, mayor ? "YOU" : "", 1, 1, 2, 10000, 25, null,
            int.MaxValue, 0, 0, false, null, null, Array.Empty<OfferedBuilding>(), chest, nextLevy, 100, 2000, 10);

    /// <summary>
    /// Checks the chest's wording over hand-built views, and again under foreign cultures; no
    /// village is stood.
    /// </summary>
    private static int WordsChecks()
    {
        var r = 0;
        r += Check("THE CHEST'S WORDS, EXACTLY, FOR EVERY STATE (decisions R26): the mayor with coin waiting reads MAYOR'S CHEST - 1,250 COIN  E TO COLLECT (COIN in the singular whatever the sum, two spaces before the E, thousands set off with a comma); the mayor with nothing yet reads MAYOR'S CHEST - EMPTY - TAXES IN 5 H (the hours to the next levy rounded up, never nought); anybody else reads THE MAYOR'S CHEST and is told no sum; a town that keeps its own mayor reads THIS TOWN KEEPS ITS OWN MAYOR even of a stale chain of office - all capitals", () =>
        {
            // Hour cases: 15,600 s is 4.33 h and 18,000 s exactly 5 h, both read 5; 18,001 s tips
            // to 6; 3,599, 1, 0 and −50 seconds all read 1, so hours round up with a floor of one.
            var cases = new[]
            {
                (View(mayor: true, chest: 1250), "MAYOR'S CHEST - 1,250 COIN  E TO COLLECT"),
                (View(mayor: true, chest: 1), "MAYOR'S CHEST - 1 COIN  E TO COLLECT"),
                (View(mayor: true, chest: 2000), "MAYOR'S CHEST - 2,000 COIN  E TO COLLECT"),
                (View(mayor: true, chest: 150), "MAYOR'S CHEST - 150 COIN  E TO COLLECT"),
                (View(mayor: true, nextLevy: 15600), "MAYOR'S CHEST - EMPTY - TAXES IN 5 H"),
                (View(mayor: true, nextLevy: 18000), "MAYOR'S CHEST - EMPTY - TAXES IN 5 H"),
                (View(mayor: true, nextLevy: 18001), "MAYOR'S CHEST - EMPTY - TAXES IN 6 H"),
                (View(mayor: true, nextLevy: 3599), "MAYOR'S CHEST - EMPTY - TAXES IN 1 H"),
                (View(mayor: true, nextLevy: 1), "MAYOR'S CHEST - EMPTY - TAXES IN 1 H"),
                (View(mayor: true, nextLevy: 0), "MAYOR'S CHEST - EMPTY - TAXES IN 1 H"),
                (View(mayor: true, nextLevy: 24L * 3600), "MAYOR'S CHEST - EMPTY - TAXES IN 24 H"),
                (View(mayor: true, nextLevy: -50), "MAYOR'S CHEST - EMPTY - TAXES IN 1 H"),
                (View(mayor: false, chest: 1250), "THE MAYOR'S CHEST"),
                (View(mayor: false), "THE MAYOR'S CHEST"),
                (View(mayor: true, chest: 1250, story: true), "THIS TOWN KEEPS ITS OWN MAYOR"),
                (View(mayor: false, chest: 0, story: true), "THIS TOWN KEEPS ITS OWN MAYOR"),
            };
            // Every sentence must match exactly and be entirely upper case.
            foreach (var (view, expected) in cases)
            {
                var words = MayorChestPrompt.For(view);
                if (words != expected) return Say($"    mayor {view.IsMayor}, story {view.StoryTown}, chest {view.ChestNow}, next levy {view.NextLevyIn}: '{words}', not '{expected}'");
                if (words != words.ToUpperInvariant()) return Say($"    '{words}' is not all capitals");
            }
            return true;
        });
        r += Check("THE CHEST'S NUMBERS ARE THE INVARIANT CULTURE'S (decisions R26: N0 is culture-sensitive and fr-FR draws a blank): the same sentences under fr-FR, de-DE and ar-SA as under the invariant culture", () =>
        {
            // The process culture is saved here and restored in finally whatever fails.
            var realCulture = CultureInfo.CurrentCulture;
            try
            {
                var themselves = 0;
                // Cultures the machine lacks throw CultureNotFoundException and are skipped.
                foreach (var tag in new[] { "fr-FR", "de-DE", "ar-SA", "hi-IN" })
                {
                    CultureInfo theirs;
                    try { theirs = CultureInfo.GetCultureInfo(tag); } catch (CultureNotFoundException) { continue; }
                    // themselves counts cultures that really format 1,250 or 15 differently from
                    // the invariant culture; only those can catch a culture-sensitive formatter.
                    if (1250.ToString("N0", theirs) != "1,250" || 15.ToString(theirs) != "15") themselves++;
                    // With that culture current, every line must still use invariant digits and
                    // comma separators.
                    CultureInfo.CurrentCulture = theirs;
                    var waiting = MayorChestPrompt.For(View(mayor: true, chest: 1250));
                    var empty = MayorChestPrompt.For(View(mayor: true, nextLevy: 15600));
                    var paid = MayorCollect.Paid(1250);
                    var cost = MayorTaxes.Money(2000);
                    if (waiting != "MAYOR'S CHEST - 1,250 COIN  E TO COLLECT" || empty != "MAYOR'S CHEST - EMPTY - TAXES IN 5 H"
                        || paid != "+1,250 COINS" || cost != "2,000")
                    {
                        return Say($"    under {tag}: '{waiting}' / '{empty}' / '{paid}' / '{cost}'");
                    }
                }
                // Cultures that already write a thousand the invariant way cannot tell the
                // check apart.
                if (themselves == 0) Console.WriteLine("    (this machine's cultures all write 1,250 the invariant way: nothing to tell the check apart by)");
                return true;
            }
            finally { CultureInfo.CurrentCulture = realCulture; }
        });
        return r;
    }

    /// <summary>The population in a changing footprint: whatever stands inside what a swap
    /// takes down - or on its doorstep - is set down on clear ground outside; with nowhere to
    /// go a creature is taken out of the world and a machine is left. Villagers keep their
    /// facing or are let go of; graves and drops are set down or left where they lie.</summary>
    private static int PopulationChecks()
    {
        // Checks the rule that moves bodies out of a changing footprint, over flat test ground and
        // a real swap's rectangles.
        var r = 0;
        r += Check("THE POPULATION IN A CHANGING FOOTPRINT (S1a item 3; the E1 and V1 hand-offs): a creature, a villager and a parked machine standing inside the footprint a swap takes down - or on its doorstep, the ground the swap re-grades - are set down on clear ground OUTSIDE every changing footprint, standing clear; one well clear of the building is not touched; with nowhere to set a creature down it is taken out of the world, and a machine (the player's) is left where it stands, never thrown away; the real swap's footprints are the ones asked", () =>
        {
            // A village stood on seed 4242 with the all-buildings layout; the handed site and its
            // base layout supply a home to take down.
            var floor = VillageEditHarness.Stand(4242, "large--all-buildings", 0, null);
            if (floor is null) return Say("    FLOOR: no village");
            var site = floor.Generator.Settlements.Handed(floor.Site);
            var layout = SettlementLayouts.BaseLayoutOf(site);
            // Collecting features over 220 blocks each way plans the village, so Prepare has
            // buildings to swap.
            floor.Generator.Features.Collect(new RectI(site.X - 220, site.Z - 220, site.X + 220, site.Z + 220),
                new List<WorldFeature>());
            var home = layout.Buildings.FirstOrDefault(b =>
                VillageCatalogue.Classify(b.Structure) == VillageClass.Home);
            if (home is null) return Say("    FLOOR: the layout has no home to take down");
            // An edit at revision 0 against the base layout that removes just that home; only its
            // structure, position and turn are copied.
            var edit = VillageEdit.Against(layout, site.X, site.Z, 0);
            edit.Removed = new List<SettlementLayoutBuilding> { new()
            {
                Structure = home.Structure, X = home.X, Z = home.Z, Rotation = home.Rotation,
            } };
            // The swap must have exactly one building gone; Changing then gives the rectangles the
            // set-down must clear.
            var swap = VillageWorks.Prepare(floor.Generator, site.X, site.Z, edit);
            if (swap is null || swap.Gone.Count != 1) return Say("    FLOOR: taking the home down is not a swap of one building gone");
            var changing = VillageWorks.Changing(swap);
            var gone = swap.Gone[0];
            const int ground = 100; // the ground's top is Y 100; bodies stand at Y 101
            var standOn = ground + 1f;
            // Three spots: the gone building's centre; MaxX + 6, which the swap still counts as
            // changing ground; and MaxX + 15, which it does not.
            var inside = new Vector3(gone.CentreX + 0.5f, standOn, gone.CentreZ + 0.5f);
            var doorstep = new Vector3(gone.MaxX + 1 + 5 + 0.5f, standOn, gone.CentreZ + 0.5f);
            var wellClear = new Vector3(gone.MaxX + 1 + 10 + 4 + 0.5f, standOn, gone.CentreZ + 0.5f);
            if (!VillageWorks.InsideAny(inside, changing) || !VillageWorks.InsideAny(doorstep, changing)
                || VillageWorks.InsideAny(wellClear, changing))
            {
                return Say("    FLOOR: the three spots are not inside, on the doorstep and clear");
            }
            var set = new Dictionary<string, Vector3>();
            var removed = 0;
            // Each body reports where it was set down into set under its label; only removable
            // bodies get a remove action, which counts into removed.
            VillageBodies.Body Body(string label, string kind, Vector3 at, float width, float height, bool removable) =>
                new(kind, at, width, height, spot => set[label] = spot,
                    removable ? new Action(() => removed++) : null);
            // The machine is 3 by 3 and has no remove action, so it can only be moved or left.
            var bodies = new[]
            {
                Body("mob inside", "mob", inside, 1.2f, 1.8f, true),
                Body("villager on the doorstep", "villager", doorstep, Villager.Width, Villager.Height, true),
                Body("machine inside", "vehicle", new Vector3(inside.X + 2f, standOn, inside.Z), 3f, 3f, false),
                Body("mob well clear", "mob", wellClear, 1.2f, 1.8f, true),
            };
            var flat = new FlatGround(ground, loaded: true);
            // On loaded flat ground, the three bodies in changing ground are all set down and the
            // one well clear is not touched.
            var result = VillageBodies.SetDownIn(flat, changing, bodies);
            if (result.Inside != 3 || result.SetDown != 3 || result.Removed != 0 || result.Left != 0)
            {
                return Say($"    {result.Inside} inside, {result.SetDown} set down, {result.Removed} removed, {result.Left} left (want 3, 3, 0, 0)");
            }
            if (set.Count != 3 || set.ContainsKey("mob well clear"))
            {
                return Say($"    {set.Count} bodies were put somewhere: [{string.Join(", ", set.Keys)}]");
            }
            // Each new spot must lie outside every changing rectangle and stand clear for a body 1
            // wide and 1.8 high.
            foreach (var (label, spot) in set)
            {
                if (VillageWorks.InsideAny(spot, changing)) return Say($"    the {label} was set down at {spot}, still in the changing ground");
                if (!StoryFooting.StandsClear(flat, spot, 1f, 1.8f)) return Say($"    the {label} was set down at {spot}, not clear");
            }
            // With nowhere to go, a creature is taken out of the world and a machine is left.
            set.Clear();
            // Unloaded ground leaves the search nowhere: the two removable bodies are removed and
            // the machine is left, so removed counts 2.
            var none = VillageBodies.SetDownIn(new FlatGround(ground, loaded: false), changing, new[]
            {
                Body("mob inside", "mob", inside, 1.2f, 1.8f, true),
                Body("villager on the doorstep", "villager", doorstep, Villager.Width, Villager.Height, true),
                Body("machine inside", "vehicle", new Vector3(inside.X + 2f, standOn, inside.Z), 3f, 3f, false),
            });
            if (none.Inside != 3 || none.SetDown != 0 || none.Removed != 2 || none.Left != 1 || removed != 2 || set.Count != 0)
            {
                return Say($"    with nowhere to go: {none.Inside} inside, {none.SetDown} set down, {none.Removed} removed, {none.Left} left; {removed} taken out (want 3, 0, 2, 1)");
            }
            // Nothing inside: nothing to set down, nothing said; a set-down has its words.
            var nobody = VillageBodies.SetDownIn(flat, changing, new VillageBodies.Body[]
            {
                Body("mob well clear", "mob", wellClear, 1.2f, 1.8f, true),
            });
            // Nobody is true when nothing stood in the way and then Say gives no line; a real
            // set-down gives a non-empty line.
            return nobody.Nobody && VillageBodies.Say(nobody, site.X, site.Z) is null
                && VillageBodies.Say(result, site.X, site.Z) is { Length: > 0 }
                ? true : Say("    the log line for nobody in the way / for a set-down");
        });
        r += Check("THE GAME'S PEOPLE, GRAVES AND DROPS ARE HANDED TO THE RULE IN ITS OWN SHAPES (the S1a review, S1A-RV-02 and S1A-RV-03): a villager in the changing ground is set down facing as it was - or, with nowhere to go, taken OUT OF THE LIST the world draws and let go of, once; a grave (the captain's things) and a thing lying on the ground are set down outside the changing ground - the grave with its turn, its coin and its reach, the drop riding as high over its new ground as over its old - and with nowhere to go are LEFT where they are, never taken out of the world; whatever stands clear of the change is not touched", () =>
        {
            // x 0..23 is the change; the ground's top is Y 100, bodies stand at Y 101.
            var changing = new List<RectI> { new(0, 0, 23, 23) };
            // A spot counts as outside when it lies in no changing rectangle.
            bool Outside(Vector3 at) => !VillageWorks.InsideAny(at, changing);
            var insideSpot = new Vector3(11.5f, 101f, 11.5f);
            var outsideSpot = new Vector3(60.5f, 101f, 11.5f);
            var floor = new FlatGround(100, loaded: true);
            var nowhere = new FlatGround(100, loaded: false);

            // One villager inside the change facing 1.25 and one well outside it facing 0.
            var inside = new Villager(null, "bystander", "Ada", "Testham", (0, 0),
                insideSpot, 1.25f, "", Gender.Male, null);
            var outside = new Villager(null, "bystander", "Bram", "Testham", (0, 0),
                outsideSpot, 0f, "", Gender.Male, null);
            var people = new List<Villager> { inside, outside };
            var heard = new List<Villager>();
            // OfVillagers wraps the list; its second argument is called for each villager let go
            // of, recorded in heard.
            var set = VillageBodies.SetDownIn(floor, changing, VillageBodies.OfVillagers(people, heard.Add));
            // Result(1, 1, 0, 0): one inside, one set down, none removed, none left; the list
            // keeps both and nobody is let go of.
            if (set != new VillageBodies.Result(1, 1, 0, 0) || people.Count != 2 || heard.Count != 0)
            {
                return Say($"    the people with ground to go to: {set}, {people.Count} in the list, {heard.Count} let go of");
            }
            // The moved villager must be outside and clear with its facing unchanged, and the one
            // outside must not have moved.
            if (!Outside(inside.Feet) || !StoryFooting.StandsClear(floor, inside.Feet, Villager.Width, Villager.Height)
                || inside.Facing != 1.25f || outside.Feet != outsideSpot)
            {
                return Say($"    Ada set down at {inside.Feet} facing {inside.Facing}; Bram at {outside.Feet}");
            }
            // With nowhere to go the villager is taken out of the list and let go of once.
            var restore = inside.Feet;
            // Put back inside with the same facing, so the nowhere case starts from the same
            // place.
            inside.Place(insideSpot, 1.25f);
            var nowheres = VillageBodies.SetDownIn(nowhere, changing, VillageBodies.OfVillagers(people, heard.Add));
            // Result(1, 0, 1, 0): the villager is removed from the list the world draws, leaving
            // only the one outside, and let go of exactly once.
            if (nowheres != new VillageBodies.Result(1, 0, 1, 0) || people.Count != 1 || people[0] != outside
                || heard.Count != 1 || heard[0] != inside)
            {
                return Say($"    the people with nowhere to go: {nowheres}; the list holds [{string.Join(", ", people.Select(p => p.Name))}], let go of [{string.Join(", ", heard.Select(p => p.Name))}] (want [Bram] and [Ada])");
            }
            // Graves: with ground to go to a grave is set down with its turn, coin and reach;
            // with nowhere to go it stays.
            var captain = new GraveKeeper();
            // The grave inside is dug with turn 3 and 40 coin; the far one lies outside the
            // change.
            var inGround = captain.Dig(insideSpot, 3, new List<GraveItem>(), 40, 0);
            var farGrave = captain.Dig(outsideSpot, 0, new List<GraveItem>(), 5, 0);
            var everywhere = VillageBodies.SetDownIn(floor, changing, VillageBodies.OfGraves(captain.All));
            if (everywhere != new VillageBodies.Result(1, 1, 0, 0) || captain.All.Count != 2
                || farGrave.Position != outsideSpot)
            {
                return Say($"    the graves with ground to go to: {everywhere}, {captain.All.Count} graves, the far one at {farGrave.Position}");
            }
            // The moved grave must keep Y 101, its turn and its coin, and InReach at its new
            // position must find that very grave object.
            if (!Outside(inGround.Position) || MathF.Abs(inGround.Y - 101f) > 0.001f
                || inGround.Turn != 3 || inGround.Coins != 40
                || !ReferenceEquals(captain.InReach(inGround.Position), inGround))
            {
                return Say($"    the grave was set down at {inGround.Position}, turned {inGround.Turn}, holding {inGround.Coins} coin");
            }
            var restored = inGround.Position;
            // Moved back inside; with nowhere to go the result must be Result(1, 0, 0, 1): left,
            // never removed, with both graves still listed.
            inGround.X = insideSpot.X;
            inGround.Y = insideSpot.Y;
            inGround.Z = insideSpot.Z;
            var nowheregoes = VillageBodies.SetDownIn(nowhere, changing, VillageBodies.OfGraves(captain.All));
            if (nowheregoes != new VillageBodies.Result(1, 0, 0, 1) || captain.All.Count != 2
                || inGround.Position != insideSpot)
            {
                return Say($"    the grave with nowhere to go: {nowheregoes}, {captain.All.Count} graves, at {inGround.Position}");
            }
            // Things lying on the ground ride as high over their new ground as over their old;
            // with nowhere to go they stay where they lie.
            var clear = insideSpot + new Vector3(0, 0.4f, 0);
            var drops = new[]
            {
                new DroppedItem { Item = new ItemDefinition(), Position = clear },
                new DroppedItem { Item = new ItemDefinition(), Position = outsideSpot + new Vector3(0, 0.4f, 0) },
            };
            var lying = VillageBodies.SetDownIn(floor, changing, VillageBodies.OfDrops(floor, drops));
            // On its new ground it must float at 101.4, the same 0.4 over its ground, and the drop
            // outside must not move.
            if (lying != new VillageBodies.Result(1, 1, 0, 0)
                || !Outside(drops[0].Position) || MathF.Abs(drops[0].Position.Y - 101.4f) > 0.001f
                || drops[1].Position != outsideSpot + new Vector3(0, 0.4f, 0))
            {
                return Say($"    the drops with ground to go to: {lying}, set down at {drops[0].Position}, the clear one at {drops[1].Position}");
            }
            var restoredDrop = drops[0].Position;
            drops[0].Position = clear;
            // OfDrops reads ground from the same unloaded source, and the drop must be left
            // exactly where it was.
            var nodrop = VillageBodies.SetDownIn(nowhere, changing, VillageBodies.OfDrops(nowhere, new[] { drops[0] }));
            if (nodrop != new VillageBodies.Result(1, 0, 0, 1) || drops[0].Position != clear)
            {
                return Say($"    the drop with nowhere to go: {nodrop}, at {drops[0].Position}");
            }
            Console.WriteLine($"    with ground: Ada set down at {restore.X:0.0},{restore.Z:0.0}, the grave at {restored.X:0.0},{restored.Z:0.0}, the drop at {restoredDrop.X:0.0},{restoredDrop.Y:0.0},{restoredDrop.Z:0.0}; with none: Ada let go of, the grave and the drop left where they lay");
            return true;
        });
        return r;
    }

    /// <summary>The seat's merge wiring: the prompt chain and the E chain put the chest after
    /// the podium and the desk, in one order in both chains, read from Game.cs; the desk's
    /// screen stands on the single-player host; the assistant stands at the hall under a seat.</summary>
    private static int MergeChecks()
    {
        // Checks the merged chains' order in Game.cs, the desk's host wiring and headless drive,
        // and the hall's assistant.
        var r = 0;
        r += Check("THE DESK AND THE CHEST, MERGED, SIT IN ONE ORDER IN BOTH CHAINS (the S1 merge; decisions R26, R27): the prompt chain reads PodiumPrompt, MayorDeskPrompt, MayorsChestPrompt, WallMapPrompt and the E chain StandForMayor, MayorDeskPress, CollectTheMayorsChest, ReadWallMap - each the very next entry, each named once, at the same steps in both - so the HUD never offers one piece while the key presses another; and the desk in reach and the chest in reach are the one shared MayorPieceReach (arm's length IN SIGHT), neither with a distance of its own", () =>
        {
            // SourceRoot gives null when no source tree is found; the check then passes with a
            // skip line.
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var game = Source(dir, "Core", "Game.cs");
            // The prompt chain is the text between these two fixed fragments; the end is searched
            // from the start so an earlier copy is not matched.
            var start = game.IndexOf("StoryUse()?.Prompt ?? _sightedVillager?.Prompt", StringComparison.Ordinal);
            var end = game.IndexOf("?? _wildFlax?.Prompt(_player),", start < 0 ? 0 : start, StringComparison.Ordinal);
            if (start < 0 || end < start) return Say("    the HUD's prompt chain was not found in Game.cs");
            // Each ?? followed by a name and ( yields one entry, in source order.
            var chain = Regex.Matches(game.Substring(start, end - start), @"\?\?\s*([A-Za-z_][\w.?]*)\(")
                .Select(m => m.Groups[1].Value).ToList();
            // The E chain runs from the benches' interact line to the H key's case.
            var mayorStart = game.IndexOf("else if (_benches.Interact(_player)) { }", StringComparison.Ordinal);
            var mayorEnd = game.IndexOf("case Key.H:", mayorStart < 0 ? 0 : mayorStart, StringComparison.Ordinal);
            if (mayorStart < 0 || mayorEnd < mayorStart) return Say("    the E chain was not found in Game.cs");
            // Each else if (...) followed by { } or a letter yields its condition, cut to the
            // first identifier: else if (StandForMayor()) { } gives StandForMayor.
            var keys = Regex.Matches(game.Substring(mayorStart, mayorEnd - mayorStart),
                    @"else if \(([^\n]*?)\) (?:\{ \}|[A-Za-z])")
                .Select(m => Regex.Match(m.Groups[1].Value, @"[A-Za-z_][\w.]*").Value).ToList();
            string[] names = ["PodiumPrompt", "MayorDeskPrompt", "MayorsChestPrompt", "WallMapPrompt"];
            string[] keyOrder = ["StandForMayor", "MayorDeskPress", "CollectTheMayorsChest", "ReadWallMap"];
            // OneRun gives the zero-based start of the four names in a row, each appearing once;
            // the message prints positions one-based.
            if (OneRun(chain, names) is not { } promptAt)
            {
                return Say($"    the prompt chain does not read {string.Join(", ", names)} in a row, each once [{string.Join(", ", chain)}]");
            }
            if (OneRun(keys, keyOrder) is not { } keyAt)
            {
                return Say($"    the E chain does not read {string.Join(", ", keyOrder)} in a row, each once [{string.Join(", ", keys)}]");
            }
            Console.WriteLine($"    the prompt chain's entries {promptAt + 1}-{promptAt + 4} and the E chain's {keyAt + 1}-{keyAt + 4}: podium, desk, chest, wall map");
            // The desk in reach and the chest in reach over the one shared rule.
            foreach (var (file, decl) in new[]
            {
                ("GameMayorDesk.cs", "private Vector3? NearMayorDesk()"),
                ("GameMayorChest.cs", "private Vector3? NearMayorsChest()"),
            })
            {
                // Comments are stripped first, so commented code cannot satisfy the check; the
                // body runs from the declaration to the first closing brace at four-space indent.
                var bare = Bare(Source(dir, "Core", file));
                var s = bare.IndexOf(decl, StringComparison.Ordinal);
                var e = s < 0 ? -1 : bare.IndexOf("\n    }", s, StringComparison.Ordinal);
                if (s < 0 || e < 0) return Say($"    {file} has no {decl}");
                var body = bare[s..e];
                // Both pieces must measure reach from the player's feet through MayorPieceReach
                // alone.
                if (!body.Contains("var feet = _player.Position;", StringComparison.Ordinal)
                    || !body.Contains("if (!MayorPieceReach.Reaches(_world, feet, assetId, at)) continue;",
                        StringComparison.Ordinal))
                {
                    return Say($"    {file}: the piece in reach is not MayorPieceReach's from the player's feet");
                }
                // A call to BenchKeeper.Reach or an expression like dx * would be a distance of
                // the method's own.
                if (body.Contains("BenchKeeper.Reach", StringComparison.Ordinal)
                    || Regex.IsMatch(body, @"\bd[xyz]\s*\*"))
                {
                    return Say($"    {file}: the piece in reach measures a distance of its own");
                }
            }
            return true;
        });

        // The desk's screen stands on the host the single-player game owns: the source says
        // so, and driven headless over a real MayorHostSp, CONFIRM and the held UPGRADE are
        // the host's, and the chest on the same host then pays the day's tax.
        r += Check("THE DESK'S SCREEN STANDS ON THE SINGLE-PLAYER HOST (the S1 merge; decisions R41-R43): E at the desk opens Screen.Mayor over Game.MayorHost - the MayorHostSp the game builds (none online), the very host the chest's prompt, press and glow ask - and nothing else in the game builds an office, a host or a desk over anything else; driven headless over a real MayorHostSp, the desk's CONFIRM and its held UPGRADE are the host's: a home costs the book's price once, the town's revision counts up, the game is saved once for each request done (by the host's save), the reputation lands on the podium's board, the plane reloads to the village the world stands, and the chest on the same host then pays the day's tax", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var desk = Bare(Source(dir, "Core", "GameMayorDesk.cs"));
            var chest = Bare(Source(dir, "Core", "GameMayorChest.cs"));
            var office = Bare(Source(dir, "Core", "GameMayorOffice.cs"));
            // Each line must appear verbatim in the comment-stripped text of its file.
            foreach (var (file, text, line) in new[]
            {
                ("GameMayorOffice.cs", office, "internal IMayorHost? MayorHost => _mayorHost ?? (IMayorHost?)_mayorHostOnline;"),
                ("GameMayorOffice.cs", office, "_mayorHost = Online ? null : new MayorHostSp("),
                ("GameMayorDesk.cs", desk, "if (MayorHost is not { } host) return DeskSaysNo(MayorDeskWords.NoOffice);"),
                ("GameMayorDesk.cs", desk, "var view = host.ViewOf(site.X, site.Z);"),
                ("GameMayorDesk.cs", desk, "if (!_mayorForge.OpenForMayor(host, view, SeededStation(view, site))) return DeskSaysNo(MayorDeskWords.NoVillageHere);"),
                ("GameMayorChest.cs", chest, "if (MayorHost is not { } host || NearMayorsChest() is not { } chest) return null;"),
                ("GameMayorChest.cs", chest, "var press = MayorChestPress.At(MayorHost, VillageOfProp(chest));"),
                ("GameMayorChest.cs", chest, "if (MayorHost is not { } host || _dungeons?.Inside is not null) return dungeonSpots;"),
            })
            {
                if (!text.Contains(line, StringComparison.Ordinal))
                    return Say($"    {file} no longer says: {line}");
            }
            // Nothing else in the game builds an office, a host or a desk over anything else.
            var games = Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).Contains("SelfTest", StringComparison.Ordinal)
                    && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                    && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
                .Where(f => Path.GetFileName(f) is not "MayorDeskFixture.cs" and not "MayorDeskShot.cs")
                .Select(f => (Name: Path.GetFileName(f),
                    Code: Bare(File.ReadAllText(f).Replace("\r\n", "\n")))).ToList();
            // Each pattern must appear in exactly one file, and that file must be the one named
            // beside it.
            foreach (var (needle, home) in new[]
            {
                (@"\bnew MayorOffice\(", "MayorHostSp.cs"),
                (@"\bnew MayorHostSp\(", "GameMayorOffice.cs"),
                (@"\.OpenForMayor\(", "GameMayorDesk.cs"),
                (@"\bIMayorHost\?\s+MayorHost\b", "GameMayorOffice.cs"),
            })
            {
                var said = games.Where(f => Regex.IsMatch(f.Code, needle)).Select(f => f.Name).ToList();
                if (said.Count != 1 || said[0] != home)
                    return Say($"    {needle} is said in [{string.Join(", ", said)}], not in {home} alone");
            }
            // A fresh seated town, separate from the shared one, so this check spends from its own
            // purse and counts its own saves.
            using var town = SpTown.Stand(out var problem);
            if (town is null) return Say("    FLOOR: the single-player village could not be stood: " + problem);
            var host = town.Host;
            var through = host.ViewOf(town.X, town.Z);
            if (through.Refusal is not null || through.EffectiveLayout is null || !through.IsMayor)
            {
                return Say("    the host refuses its seated mayor the desk: '" + through.Refusal + "'");
            }
            // DeskBench drives the desk screen headless at 1,920 by 1,080 over the host and its
            // view.
            using var screen = new DeskBench(host, through, 1920, 1080, null);
            var book = MayorBook.Current;
            var purse0 = town.Player.Coins;
            var saved0 = town.Saves;
            var rep0 = town.Boards.ReputationAt(town.X, town.Z);
            var tier0 = VillageTiers.Of(town.X, town.Z);

            // The spots in the frame the shipped rules accept a cottage on.
            var open = new List<(int X, int Z)>();
            // Frame lays the plane out first, so Visible can tell which plane points the screen
            // shows.
            screen.Frame();
            // Every sixth point from −130 to 130 each way that is on screen and accepted by CanAdd
            // for a cottage at turn 0.
            for (var x = -130; x <= 130; x += 6)
            {
                for (var z = -130; z <= 130; z += 6)
                {
                    if (screen.Visible(x, z) && VillagePlacement.CanAdd(
                            town.Site, town.Effective, town.Base, tier0, "cottage_small", x, z, 0, town.Generator, null) is null)
                    {
                        open.Add((x, z));
                    }
                }
            }
            if (open.Count == 0) return Say("    FLOOR: the shipped rules accept no spot for a home in the frame");
            var listed = screen.State.Plan.Buildings.Count;
            (int X, int Z)? spot = null;
            // The open spots nearest (70, 70) first, at most 24: each time the cottage row is
            // picked and the point clicked; if the plan gains a building the host let it stand,
            // otherwise Escape drops the pick before the next try.
            foreach (var candidate in open.OrderBy(c => (c.X - 70) * (c.X - 70) + (c.Z - 70) * (c.Z - 70)).Take(24))
            {
                screen.PickRow("cottage_small");
                screen.ClickPlane(candidate.X, candidate.Z);
                if (screen.State.Plan.Buildings.Count > listed) { spot = candidate; break; }
                screen.Key(Key.Escape, false);
            }
            if (spot is null) return Say("    the host's Judge let no home stand on any spot the rules accept");
            var judged = screen.State.Judged;
            if (judged is null || !judged.Ok || judged.Spent != book.HomePrice || judged.Reputation != book.RepHome)
            {
                return Say($"    the host judged the home: '{screen.State.Judged?.Line}' {screen.State.Judged?.Spent} coin, +{screen.State.Judged?.Reputation}");
            }
            // Judging through the screen must spend, save and file nothing: the store still has no
            // town record.
            if (town.Player.Coins != purse0 || town.Saves != saved0 || town.Keeper.Town(town.X, town.Z) is not null)
            {
                return Say("    the desk's Judge through the host spent, saved or filed something");
            }

            // Confirm asks the host to commit the plan just judged.
            screen.Press("confirm");
            // CONFIRM filed the host's edit: the first revision, the home's price, one save,
            // the podium's points, the plane reloaded, and the engine stands the home.
            var filed = town.Keeper.Town(town.X, town.Z);
            if (filed is null || filed.Revision != 1 || filed.Edit is null)
            {
                return Say("    CONFIRM filed no village through the host");
            }
            if (town.Player.Coins != purse0 - book.HomePrice)
            {
                return Say($"    the purse went {purse0} -> {town.Player.Coins} for a home at {book.HomePrice}");
            }
            if (town.Saves != saved0 + 1)
            {
                return Say($"    the host saved {town.Saves - saved0} times for one CONFIRM");
            }
            if (town.Boards.ReputationAt(town.X, town.Z) != rep0 + book.RepHome)
            {
                return Say($"    the podium's board holds {town.Boards.ReputationAt(town.X, town.Z) - rep0} more points, not {book.RepHome}");
            }
            var state = screen.State;
            // After the commit the desk must have reloaded: not dirty, at revision 1, showing the
            // purse the player now has.
            if (state.Dirty || state.View.Revision != 1 || state.View.Purse != town.Player.Coins)
            {
                return Say($"    the desk does not stand on the host's village: revision {state.View.Revision}, purse {state.View.Purse}, dirty {state.Dirty}");
            }
            // Fingerprints compare the desk's plan with the world's effective layout.
            if (VillageEdit.Fingerprint(state.Plan) != VillageEdit.Fingerprint(town.Effective))
            {
                return Say("    the plane the desk reloaded is not the village the world now stands");
            }
            // The list pattern demands exactly one added building, a cottage, and binds it for the
            // Stands check.
            if (town.Keeper.Town(town.X, town.Z).Edit.Added is not [{ Structure: "cottage_small" } filedHome]
                || !town.Stands(filedHome))
            {
                return Say("    the edit the host filed is not the one home the desk bought, or the engine does not stand it");
            }
            // The held UPGRADE climbs the same host's village under the book's price, counts
            // the revision up, lands on the podium's board and saves once.
            var tierFrom = VillageTiers.Of(town.X, town.Z);
            var coin = town.Player.Coins;
            var boards = town.Boards.ReputationAt(town.X, town.Z);
            // The tier tab is opened and UPGRADE held; the check expects the climb to go through
            // the host, moving the revision from 1 to 2.
            screen.Press("tab_tier");
            screen.Hold("upgrade", true);
            if (VillageTiers.Of(town.X, town.Z) != tierFrom + 1
                || town.Keeper.Town(town.X, town.Z) is not { Revision: 2 })
            {
                return Say($"    the held UPGRADE did not climb the village through the host: tier {VillageTiers.Of(town.X, town.Z)}, revision {town.Keeper.Town(town.X, town.Z)?.Revision}");
            }
            // The climb costs the book's price for the tier climbed from and makes the second
            // save.
            if (town.Player.Coins != coin - book.TierCost(tierFrom) || town.Saves != saved0 + 2)
            {
                return Say($"    the climb cost {coin - town.Player.Coins} (want {book.TierCost(tierFrom)}) and saved {town.Saves - saved0 - 1} times");
            }
            if (town.Boards.ReputationAt(town.X, town.Z) != boards + book.RepForTier(tierFrom))
            {
                return Say($"    the climb earned {town.Boards.ReputationAt(town.X, town.Z) - boards}, not {book.RepForTier(tierFrom)}");
            }

            // The same host's chest: a day on, the levy comes in and the press pays it into
            // the purse, saved once.
            town.Clock = town.Keeper.Holding(town.X, town.Z).LastLevy + Day;
            var levied = host.ViewOf(town.X, town.Z);
            if (levied.Rate <= 0 || levied.ChestNow != Math.Min(book.ChestCap, levied.Rate))
            {
                return Say($"    a day on, the chest reads {levied.ChestNow} at a rate of {levied.Rate}");
            }
            var purseBefore = town.Player.Coins;
            var press = MayorChestPress.At(host, (town.X, town.Z));
            // The press must be taken, sound coins, pay exactly the levied sum and make the third
            // save.
            if (!press.Taken || press.Sound != "coins" || town.Player.Coins != purseBefore + levied.ChestNow
                || town.Saves != saved0 + 3)
            {
                return Say($"    the chest's press on the desk's host: '{press.Line}', the purse +{town.Player.Coins - purseBefore} (want +{levied.ChestNow}), {town.Saves - saved0} saves");
            }
            Console.WriteLine($"    over MayorHostSp: a home at {spot.Value.X},{spot.Value.Z} -{book.HomePrice} +{book.RepHome}, tier {tierFrom} to {tierFrom + 1} -{book.TierCost(tierFrom)} +{book.RepForTier(tierFrom)}, the chest +{levied.ChestNow}; saved {town.Saves - saved0} times");
            return true;
        });

        // The hall under a player's seat stands the spawner's choice for a held seat, through
        // a tier and a load; a story town takes the chain back and the mayor returns in place.
        r += Check("THE MAYOR'S ASSISTANT STANDS IN THE SINGLE-PLAYER GAME'S OWN FLOW (the prep merge of mayor-assistant; decisions R38, amended 2026-10-14): a podium won through the seat's event stands at the town hall whoever the spawner's rule stands under a held seat (the shipped content: the mayor's ASSISTANT) and never the mayor; a tier bought through MayorHostSp re-stands the village (the engine, then the people) under the seat - the assistant again, the mayor not back; a save and a load in the game's own order stand him again under the same name; and a town that keeps its own mayor takes the chain back and the street follows on the next Populate - the mayor in his place in the list, at the same feet and facing, under the mayor's name", () =>
        {
            // These outlive the first town: its using block disposes it before the second world is
            // stood.
            string saved, heldType, heldName, ownType, ownName;
            using (var town = SpTown.Stand(out var problem))
            {
                if (town is null) return Say("    FLOOR: the single-player village could not be stood: " + problem);
                if (!town.Boards.MayorOf(town.X, town.Z)) return Say("    FLOOR: the podium's seat is not held");
                var at = new Vector3(town.X + 0.5f, town.Site.GroundY + 1f, town.Z + 0.5f);
                // A separate spawner over the same content tells, without touching the town, whom
                // the rule stands at the hall with a seat (true) and without one (false).
                var rule = new VillagerSpawner(town.Generator, MayorIntegrationSelfTest.Library,
                    MayorIntegrationSelfTest.Mobs, MayorIntegrationSelfTest.Types);
                var underSeat = HallPeople(rule.For(town.Site, true).ToList(), town.X, town.Z);
                var withoutSeat = HallPeople(rule.For(town.Site, false).ToList(), town.X, town.Z);
                if (underSeat.Count != 1 || withoutSeat.Count != 1)
                {
                    return Say($"    FLOOR: the rule stands {Listed(underSeat)} at the hall under a seat and {Listed(withoutSeat)} without one");
                }
                heldType = underSeat[0].TypeId;
                heldName = underSeat[0].Name;
                ownType = withoutSeat[0].TypeId;
                ownName = withoutSeat[0].Name;
                // Content that stands other types is printed, not failed; the checks below compare
                // against whatever the rule chose.
                if (heldType != "mayor_assistant" || ownType != "mayor")
                {
                    Console.WriteLine($"    (printed, not held) the Gamemaker's content stands {heldType} under a player's seat and {ownType} without one");
                }
                // With the seat held, the hall must show the rule's choice for a held seat.
                town.Spawner.Populate(at, town.Villagers, null);
                var hall = HallPeople(town.Villagers, town.X, town.Z);
                if (hall.Count != 1 || hall[0].TypeId != heldType || hall[0].Name != heldName)
                {
                    return Say($"    a village whose podium the player won stands {Listed(hall)} at the hall, not [{heldType} '{heldName}']");
                }
                // Buying a tier raises TownChanged; the people hearer then forgets the village, so
                // the hall stays empty until Populate runs again.
                var climbed = town.Host.BuyTier(town.X, town.Z, town.Revision);
                if (!climbed.Ok) return Say($"    FLOOR: the tier was not bought: {climbed.Outcome} '{climbed.Line}'");
                if (HallPeople(town.Villagers, town.X, town.Z).Count != 0)
                {
                    return Say("    the tier did not forget the village's people (nobody was stood again)");
                }
                town.Spawner.Populate(at, town.Villagers, null);
                hall = HallPeople(town.Villagers, town.X, town.Z);
                if (hall.Count != 1 || hall[0].TypeId != heldType || hall[0].Name != heldName)
                {
                    return Say($"    stood again after the tier, the hall has {Listed(hall)}, not [{heldType} '{heldName}']");
                }
                var data = new SaveData();
                town.Boards.CaptureTo(data.TownBoards, data.TownJobs, out var played);
                data.PlayedSeconds = played;
                town.Keeper.CaptureTo(data.VillageTowns, data.MayorHoldings);
                // ToJson keeps the save in memory; no file is written.
                saved = SaveSystem.ToJson(data);
            }
            var loaded = SaveSystem.FromJson(saved);
            if (loaded is null) return Say("    FLOOR: the save did not read back");
            // Loaded in the game's order: store, install, plan, boards, store again, first sight.
            using var again = SpTown.Stand(out var reason, seat: false, plan: false);
            if (again is null) return Say("    FLOOR: no second world: " + reason);
            var door = new Vector3(again.X + 0.5f, again.Site.GroundY + 1f, again.Z + 0.5f);
            again.Keeper.RestoreFrom(loaded.VillageTowns, loaded.MayorHoldings);
            VillageWorks.Install(again.Generator, again.Keeper.Towns);
            again.Plan();
            again.Boards.RestoreFrom(loaded.TownBoards, loaded.TownJobs, loaded.PlayedSeconds);
            again.Keeper.RestoreFrom(loaded.VillageTowns, loaded.MayorHoldings);
            MayorSeats.FirstSight(again.Boards, again.Keeper, again.Clock);
            again.Spawner.Populate(door, again.Villagers, null);
            var back = HallPeople(again.Villagers, again.X, again.Z);
            if (back.Count != 1 || back[0].TypeId != heldType || back[0].Name != heldName)
            {
                return Say($"    after the load the hall has {Listed(back)}, not [{heldType} '{heldName}']");
            }
            // The assistant's list index, feet and facing, which the story town's mayor must take
            // over.
            var assistant = back[0];
            var place = again.Villagers.IndexOf(assistant);
            var feet = assistant.Feet;
            var facing = assistant.Facing;
            // In a story town the next Populate must put the unseated rule's person in that same
            // slot, at the same feet and facing.
            again.Story = true;
            again.Spawner.Populate(door, again.Villagers, null);
            var story = HallPeople(again.Villagers, again.X, again.Z);
            if (story.Count != 1 || story[0].TypeId != ownType || story[0].Name != ownName)
            {
                return Say($"    a town that keeps its own mayor stands {Listed(story)} at the hall, not [{ownType} '{ownName}']");
            }
            if (again.Villagers.IndexOf(story[0]) != place || story[0].Feet != feet || story[0].Facing != facing)
            {
                return Say($"    the mayor came back at place {again.Villagers.IndexOf(story[0])} (was {place}), feet {story[0].Feet} facing {story[0].Facing} (was {feet}, {facing}) - not in the assistant's place");
            }
            // Turning Story off and populating again must still stand the mayor: the chain taken
            // back stays taken.
            again.Story = false;
            again.Spawner.Populate(door, again.Villagers, null);
            var after = HallPeople(again.Villagers, again.X, again.Z);
            if (after.Count != 1 || after[0].TypeId != ownType)
            {
                return Say("    the chain the story town took back came back with the town: the hall has " + Listed(after));
            }
            Console.WriteLine($"    the hall under the seat: {heldType} '{heldName}' (won, re-stood after a tier, after a load); the story town took the chain back: {ownType} '{ownName}' in his place");
            return true;
        });
        return r;
    }

    /// <summary>
    /// Checks over two real villages that the chest and desk are reached from the floor in front of
    /// them and never from outside the hall's walls; ResolveAsset points at the loaded asset
    /// designs until the finally restores it.
    /// </summary>
    private static int ReachChecks() =>
        Check("THE MAYOR'S CHEST AND DESK ARE REACHED FROM INSIDE THE HALL, NEVER THROUGH ITS WALLS (the S1a review, S1A-RV-01; decisions R26-R28): in the real town hall of real villages (the pinned all-buildings layout and the world's own draw), generated as the world generates it, every spot a body stands clear on OUTSIDE the hall within arm's length of the chest or the desk - spots arm's length alone reached through the wall - is refused by MayorPieceReach, while the two rows of open floor in front of each piece reach it (the piece's own collision does not hide it)", () =>
        {
            var assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            var designs = new BuildingDatabase(Paths.Buildings);
            designs.Load();
            var realResolve = BuildingDesign.ResolveAsset;
            BuildingDesign.ResolveAsset = assets.Find;
            try
            {
                var design = designs.Find("village-town-hall");
                if (design is null) return Say("    FLOOR: no design village-town-hall");
                // PublishOffset gives the shift between design and published coordinates, used
                // below to map a design column into the world.
                var (offsetX, offsetZ) = BuildingExport.PublishOffset(design);
                // Exactly two pieces are expected, the chest and the desk.
                var pieces = design.Furniture.Where(f => MayorsChest.Is(f.AssetId) || MayorsDesk.Is(f.AssetId)).ToList();
                if (pieces.Count != 2) return Say($"    FLOOR: the hall's design holds {pieces.Count} of the mayor's pieces, not two");
                var outsideSpots = 0;
                var halls = 0;
                // The same seed twice: once with the pinned all-buildings layout and once with the
                // world's own draw, a null layout.
                foreach (var (seed, layout) in new (int, string)[] { (4242, "large--all-buildings"), (4242, null) })
                {
                    var stood = VillageEditHarness.Stand(seed, layout, 0, null);
                    if (stood is null) return Say($"    FLOOR: no village on seed {seed}");
                    var site = stood.Generator.Settlements.Handed(stood.Site);
                    var features = new List<WorldFeature>();
                    stood.Generator.Features.Collect(new RectI(site.X - 220, site.Z - 220, site.X + 220, site.Z + 220), features);
                    // The hall is the town_hall structure nearest the site's centre; the squared
                    // distance is computed in long so large coordinates cannot overflow.
                    var hall = features.OfType<StructureFeature>()
                        .Where(f => string.Equals(f.Name, "town_hall", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => (long)(f.OriginX - site.X) * (f.OriginX - site.X) + (long)(f.OriginZ - site.Z) * (f.OriginZ - site.Z))
                        .FirstOrDefault();
                    if (hall is null) return Say($"    FLOOR: no town hall in {site.Name} (seed {seed}, {layout ?? "the draw"})");
                    halls++;
                    var world = new BystanderSelfTest.Generated(stood.Generator);
                    // The hall's footprint, inclusive at both ends: OriginX through OriginX +
                    // WorldSizeX − 1.
                    var walls = new RectI(hall.OriginX, hall.OriginZ, hall.OriginX + hall.WorldSizeX - 1, hall.OriginZ + hall.WorldSizeZ - 1);
                    foreach (var item in pieces)
                    {
                        var asset = BuildingDesign.ResolveAsset(item.AssetId);
                        // PieceAt's first item is the piece's position in the world.
                        var at = BuildingFurniture.PieceAt(hall, design, item, asset, offsetX, offsetZ).Item1;
                        var name = MayorsChest.Is(item.AssetId) ? "the chest" : "the desk";
                        var outside = 0;
                        var inside = 0;
                        var insideReach = 0;
                        var px = (int)MathF.Floor(at.X);
                        var pz = (int)MathF.Floor(at.Z);
                        // A 13 by 13 square of columns centred on the piece.
                        for (var x = px - 6; x <= px + 6; x++)
                        {
                            for (var z = pz - 6; z <= pz + 6; z++)
                            {
                                // Columns without ground within 3 of the piece's height are
                                // skipped.
                                if (StoryFooting.GroundTop(world, x, z, at.Y) is not { } top || MathF.Abs(top - at.Y) > 3f) continue;
                                var spot = new Vector3(x + 0.5f, top, z + 0.5f);
                                // Only spots where a player stands clear and within 4.5 of the
                                // piece count, since 4.5² = 20.25: the spots arm's length alone
                                // would reach.
                                if (!StoryFooting.StandsClear(world, spot, Player.Width, Player.Height)
                                    || Vector3.DistanceSquared(spot, at) > 20.25f) continue;
                                var reaches = MayorPieceReach.Reaches(world, spot, item.AssetId, at, 0f);
                                // Any spot outside the footprint that reaches fails at once; spots
                                // inside are only counted.
                                if (!walls.Contains(x, z))
                                {
                                    outside++;
                                    if (reaches)
                                    {
                                        return Say($"    {name} in {site.Name} ({layout ?? "the draw"}) at {at.X:0.0},{at.Y:0.0},{at.Z:0.0} is reached from OUTSIDE the hall at {spot.X:0.0},{spot.Y:0.0},{spot.Z:0.0}, {Vector3.Distance(spot, at):0.00} away");
                                    }
                                    continue;
                                }
                                inside++;
                                if (reaches) insideReach++;
                            }
                        }
                        outsideSpots += outside;
                        // The two rows of floor in front of the piece: its front is the side
                        // its first cell row faces.
                        var cells = BuildingDesign.FurnitureCells(asset, item.Rotation);
                        // The front is the side of the asset's lowest-Z cells: after rotation, the
                        // front cells' average offset minus the back cells' points forward, and
                        // the larger axis wins, ties going to X; front averaging x 4 and back x 0
                        // gives (1, 0).
                        var frontZ = asset.Cells.Min(c => c.Z);
                        var backZ = asset.Cells.Max(c => c.Z);
                        var front = cells.Where((_, i) => asset.Cells[i].Z == frontZ).ToList();
                        var back = cells.Where((_, i) => asset.Cells[i].Z == backZ).ToList();
                        var dx = front.Average(c => c.Item1) - back.Average(c => c.Item1);
                        var dz = front.Average(c => c.Item3) - back.Average(c => c.Item3);
                        var face = Math.Abs(dx) >= Math.Abs(dz) ? (Math.Sign(dx), 0) : (0, Math.Sign(dz));
                        // Cell offsets divide by 4 into column offsets, so cells 0 to 3 lie in the
                        // piece's own column.
                        var columns = cells.Select(c => (item.X + c.Item1 / 4, item.Z + c.Item3 / 4)).ToHashSet();
                        var ahead = new HashSet<(int, int)>();
                        // The two columns straight ahead of each covered column, skipping columns
                        // the piece itself covers.
                        foreach (var (cx, cz) in columns)
                        {
                            for (var step = 1; step <= 2; step++)
                            {
                                if (!columns.Contains((cx + face.Item1 * step, cz + face.Item2 * step)))
                                    ahead.Add((cx + face.Item1 * step, cz + face.Item2 * step));
                            }
                        }
                        var standing = 0;
                        var reached = 0;
                        foreach (var (fx, fz) in ahead)
                        {
                            // The column's centre is shifted by the publish offset and turned into
                            // world coordinates by the hall's rotation.
                            var (wx, wz) = hall.ToWorldPoint(fx - offsetX + 0.5f, fz - offsetZ + 0.5f);
                            var bx = (int)MathF.Floor(wx);
                            var bz = (int)MathF.Floor(wz);
                            // Every front column must have floor within 1 of the piece's height;
                            // missing floor fails the check rather than being skipped.
                            if (StoryFooting.GroundTop(world, bx, bz, at.Y) is not { } floorTop || MathF.Abs(floorTop - at.Y) > 1f)
                            {
                                return Say($"    {name} in {site.Name}: no floor in front of it at {bx},{bz}");
                            }
                            var spot = new Vector3(bx + 0.5f, floorTop, bz + 0.5f);
                            // Blocked spots are skipped; every clear one must reach the piece.
                            if (!StoryFooting.StandsClear(world, spot, Player.Width, Player.Height)) continue;
                            standing++;
                            if (!MayorPieceReach.Reaches(world, spot, item.AssetId, at, 0f))
                            {
                                return Say($"    {name} in {site.Name} ({layout ?? "the draw"}) is NOT reached from the floor in front of it at {spot.X:0.0},{spot.Y:0.0},{spot.Z:0.0}, {Vector3.Distance(spot, at):0.00} away");
                            }
                            reached++;
                        }
                        // Fewer than two clear spots in front means the piece was not really
                        // measured.
                        if (standing < 2) return Say($"    FLOOR: {name} in {site.Name}: {standing} standing spots in front of it");
                        Console.WriteLine($"    {name} in {site.Name} ({layout ?? "the draw"}, hall turned {hall.Rotation}): {outside} spots outside the hall within arm's length, every one refused; {insideReach} of {inside} inside reach it; {reached} of {standing} in front of it");
                    }
                }
                // If no spot outside any hall came within arm's length, the refusal was never
                // exercised and the check fails as FLOOR.
                return outsideSpots > 0
                    || Say($"    FLOOR: no spot outside {halls} halls within arm's length of the chest or the desk - the check measures nothing");
            }
            finally { BuildingDesign.ResolveAsset = realResolve; }
        });

    /// <summary>The source text without its line comments.</summary>
    private static string Bare(string text) => Regex.Replace(text, @"//[^\n]*", "");

    /// <summary>
    /// Pins the game's wiring of host, chains, glow, population, seat, coin doors and pilot by the
    /// exact text of its files; each check stops at the first missing line and skips when no source
    /// tree exists.
    /// </summary>
    private static int WiringChecks()
    {
        var r = 0;
        r += Check("THE SINGLE-PLAYER HOST IS THE GAME'S AND OWNS NO RULE (S1a item 1; docs/mayor-sp-host.md): the game builds MayorHostSp over its own player, store, world, podium seat, story-town predicate, deeds, reputation receiver, mode cap and autosave - and online there is none; the host spends and pays nothing itself and forwards every IMayorHost member to the shared office; the autosave it is handed is the game's Autosave with manual: true, which asks AutosaveRules (a screen up does not count: the desk IS a screen)", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var office = Source(dir, "Core", "GameMayorOffice.cs");
            // The host's file is read without comments, so a commented-out line cannot pass.
            var host = Bare(Source(dir, "Core", "MayorHostSp.cs"));
            var autosave = Source(dir, "Core", "GameAutosave.cs");
            foreach (var line in new[]
            {
                "private MayorHostSp? _mayorHost;",
                "internal IMayorHost? MayorHost => _mayorHost ?? (IMayorHost?)_mayorHostOnline;",
                "_mayorHost = Online ? null : new MayorHostSp(",
                "_player, _mayors, _world.Generator,",
                "isMayor: _boards.MayorOf,",
                "isStoryTown: IsStoryTown,",
                "owns: _homes.Owns,",
                "award: _boards.OnMayorWork,",
                "save: () => Autosave(\"THE MAYOR'S DESK\", manual: true),",
                "tierSteps: MayorTierSteps);",
            })
            {
                if (!office.Contains(line, StringComparison.Ordinal)) return Say("    GameMayorOffice.cs no longer says: " + line);
            }
            // The host may not call TrySpend or GiveCoins; coin moves only through the shared
            // office.
            if (Regex.IsMatch(host, @"\bTrySpend\(|\bGiveCoins\(")) return Say("    MayorHostSp moves coin itself");
            foreach (var line in new[]
            {
                "public MayorSiteView ViewOf(int siteX, int siteZ) => _office.ViewOf(siteX, siteZ);",
                "public MayorResult Judge(int siteX, int siteZ, VillageEdit proposed) => _office.Judge(siteX, siteZ, proposed);",
                "public MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision) => _office.Commit(siteX, siteZ, proposed, baseRevision);",
                "public MayorResult BuyTier(int siteX, int siteZ, int baseRevision) => _office.BuyTier(siteX, siteZ, baseRevision);",
                "public MayorResult Collect(int siteX, int siteZ) => _office.Collect(siteX, siteZ);",
                "Saved = save,",
                "IsStoryTown = isStoryTown,",
                "IsMayor = isMayor,",
                "Award = award,",
            })
            {
                if (!host.Contains(line, StringComparison.Ordinal)) return Say("    MayorHostSp.cs no longer says: " + line);
            }
            // The Autosave declaration, then the AutosaveRules test, then the capture must come in
            // that order; a missing piece gives −1 and fails.
            var start = autosave.IndexOf("private bool Autosave(string? why", StringComparison.Ordinal);
            var asks = autosave.IndexOf("if (AutosaveRules.Refuses(_worldStarted,", start < 0 ? 0 : start, StringComparison.Ordinal);
            var writes = autosave.IndexOf("var data = CaptureCurrentGame(", start < 0 ? 0 : start, StringComparison.Ordinal);
            return start >= 0 && asks > start && writes > asks
                || Say("    Game.Autosave does not ask AutosaveRules before it writes");
        });

        r += Check("THE E AND PROMPT CHAINS PLACE THE CHEST AFTER THE PODIUM AND THE DESK, IN ONE ORDER (S1a item 5; decisions R26, R27): the prompt chain reads podium, (the desk), chest and the E chain StandForMayor, (the desk), CollectTheMayorsChest - the chest immediately after the podium, or after the one entry the mayor's desk makes between them - each named once, so the HUD never offers one thing and the key does another", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var game = Source(dir, "Core", "Game.cs");
            var start = game.IndexOf("StoryUse()?.Prompt ?? _sightedVillager?.Prompt", StringComparison.Ordinal);
            var end = game.IndexOf("?? _wildFlax?.Prompt(_player),", start < 0 ? 0 : start, StringComparison.Ordinal);
            if (start < 0 || end < start) return Say("    the HUD's prompt chain was not found in Game.cs");
            var chain = Regex.Matches(game.Substring(start, end - start), @"\?\?\s*([A-Za-z_][\w.?]*)\(")
                .Select(m => m.Groups[1].Value).ToList();
            // ChestAfterPodium gives null when the chest follows the podium directly or after one
            // entry whose name contains Desk, otherwise what is wrong.
            if (ChestAfterPodium(chain, "PodiumPrompt", "MayorsChestPrompt", "Desk") is { } promptWrong)
            {
                return Say($"    the prompt chain {promptWrong} [{string.Join(", ", chain)}]");
            }
            var keyStart = game.IndexOf("else if (_benches.Interact(_player)) { }", StringComparison.Ordinal);
            var keyEnd = game.IndexOf("case Key.H:", keyStart < 0 ? 0 : keyStart, StringComparison.Ordinal);
            if (keyStart < 0 || keyEnd < keyStart) return Say("    the E chain was not found in Game.cs");
            var keys = Regex.Matches(game.Substring(keyStart, keyEnd - keyStart), @"else if \(([^\n]*?)\) (?:\{ \}|[A-Za-z])")
                .Select(m => m.Groups[1].Value)
                .Select(p => Regex.Match(p, @"[A-Za-z_][\w.]*").Value).ToList();
            if (ChestAfterPodium(keys, "StandForMayor", "CollectTheMayorsChest", "Desk") is { } keyWrong)
            {
                return Say($"    the E chain {keyWrong} [{string.Join(", ", keys)}]");
            }
            // The gap between podium and chest must be equal in both chains, 2 in each when the
            // desk sits between, so the HUD and the key line up entry for entry.
            var promptGap = chain.IndexOf("MayorsChestPrompt") - chain.IndexOf("PodiumPrompt");
            var keyGap = keys.IndexOf("CollectTheMayorsChest") - keys.IndexOf("StandForMayor");
            return promptGap == keyGap
                || Say($"    {promptGap - 1} entries between the podium and the chest in the prompt chain, {keyGap - 1} in the E chain");
        });

        r += Check("THE MAYOR'S CHEST GLOWS WITH THE LOOT GLOW ONLY FOR ITS MAYOR, WITH COIN WAITING, ON THE SURFACE (S1a item 5, the optional glow): the game hands the renderer the dungeon's loot spots through WithTheMayorsChestGlow, which leaves the dungeon's own alone inside one, adds only a chest whose host view says the asker is the mayor, the town is not the story's and coin is waiting, asks the host at most once a second a chest, and lets the cache go with a press and a new world", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var game = Source(dir, "Core", "Game.cs");
            var chest = Bare(Source(dir, "Core", "GameMayorChest.cs"));
            if (!game.Contains("_scene.LootSpots = WithTheMayorsChestGlow(_dungeons.LootSpots);", StringComparison.Ordinal))
            {
                return Say("    the renderer is not handed the dungeon's spots through the chest's glow");
            }
            foreach (var line in new[]
            {
                "if (MayorHost is not { } host || _dungeons?.Inside is not null) return dungeonSpots;",
                "host.ViewOf(village.X, village.Z) is { IsMayor: true, StoryTown: false, ChestNow: > 0 }",
                "now - known.At >= ChestGlowEveryMs",
                "return _chestGlow.Count == 0 ? dungeonSpots : _chestGlow;",
                "_chestWaiting.Clear();",
            })
            {
                if (!chest.Contains(line, StringComparison.Ordinal)) return Say("    GameMayorChest.cs no longer says: " + line);
            }
            // The forget method must be declared before the press line and called after it, so the
            // cached prompt and glow are dropped once a press is made.
            var forget = chest.IndexOf("private void ForgetTheChestPrompt()", StringComparison.Ordinal);
            var press = chest.IndexOf("var press = MayorChestPress.At(MayorHost, VillageOfProp(chest));", StringComparison.Ordinal);
            var after = chest.IndexOf("ForgetTheChestPrompt();", press < 0 ? 0 : press, StringComparison.Ordinal);
            return forget >= 0 && press > forget && after > press
                || Say("    a press at the chest does not let the prompt and the glow go");
        });

        r += Check("THE POPULATION IS SET DOWN WHERE THE GAME CHANGES A VILLAGE (S1a item 3; the E1 and V1 hand-offs; the S1a review, S1A-RV-03): ApplyVillageChange sets the creatures, villagers, parked machines, graves and drops down AFTER the captain and BEFORE the swap is committed (single player only: online the server owns every body); the game's bodies are its mobs (dismissed with nowhere to go), its villagers, graves and drops in the rule's own shapes (VillageBodies.OfVillagers / OfGraves / OfDrops) and its machines - a ridden or scenery machine is the captain's or the world's, and a machine is never thrown away - handed to the one rule (VillageBodies)", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var edits = Source(dir, "Core", "GameVillageEdits.cs");
            var bodies = Bare(Source(dir, "Core", "GameVillageBodies.cs"));
            var rule = Bare(Source(dir, "Core", "VillageBodies.cs"));
            // These four must appear in order: prepare the swap, check the captain, set bodies
            // down offline, commit.
            var prepare = edits.IndexOf("VillageWorks.Prepare(_world.Generator, x, z, edit)", StringComparison.Ordinal);
            var captain = edits.IndexOf("VillageWorks.InsideAny(_player.Position, changing)", StringComparison.Ordinal);
            var setDown = edits.IndexOf("if (!Online) SetDownTheBodiesIn(x, z, changing);", StringComparison.Ordinal);
            var commit = edits.IndexOf("var done = VillageWorks.Commit(_world, swap, doors: _npcDoorLedger);", StringComparison.Ordinal);
            if (prepare < 0 || captain < prepare || setDown < captain || commit < setDown)
            {
                return Say("    the bodies are not set down after the captain and before the swap is committed, offline only");
            }
            foreach (var line in new[]
            {
                "foreach (var mob in _entities.Mobs)",
                "() => _entities.Dismiss(m)",
                "bodies.AddRange(VillageBodies.OfVillagers(_villagers, v => LetGoOf([v])));",
                "bodies.AddRange(VillageBodies.OfGraves(_graves.All));",
                "bodies.AddRange(VillageBodies.OfDrops(_world, _entities.Drops));",
                "foreach (var machine in _vehicles.All)",
                "if (machine.Ridden || machine.Scenery) continue;",
                "VillageBodies.SetDownIn(_world, changing, bodies)",
            })
            {
                if (!bodies.Contains(line, StringComparison.Ordinal)) return Say("    GameVillageBodies.cs no longer says: " + line);
            }
            // The machine body runs from its constructor to the first ");" after it, and that text
            // must not contain Remove.
            var machine = bodies.IndexOf("new VillageBodies.Body(\"vehicle\"", StringComparison.Ordinal);
            var machineEnd = machine < 0 ? -1 : bodies.IndexOf(");", machine, StringComparison.Ordinal);
            if (machineEnd < 0 || bodies[machine..machineEnd].Contains("Remove", StringComparison.Ordinal))
            {
                return Say("    a machine is handed to the rule with a way to be thrown away");
            }
            // Neither the game's half nor the rule may call TrySpend or GiveCoins.
            if (Regex.IsMatch(bodies + rule, @"\bTrySpend\(|\bGiveCoins\(")) return Say("    the population's rule moves coin");
            // The rule must find spots with VillageWorks.SetDownSpot, the same search the captain
            // uses.
            return rule.Contains("VillageWorks.SetDownSpot(world, body.Feet, body.Width, body.Height, changing)", StringComparison.Ordinal)
                || Say("    the rule does not use the captain's own set-down search");
        });

        r += Check("THE SEAT'S WIRING IS ONE PREDICATE, LOADED IN ORDER, AND THE CHIPS ARE UNCHANGED (S1a item 6; the T1 hand-off): the mayor NPC's predicate is the board's MayorOf in single player; the boards' NoElectionAt, the host's story-town and the chest's all are Game.IsStoryTown, whose first answer is the story record's (a report made in another town is the story's town at once, whatever the memo holds); a load restores the boards, then the store, then the quests, and THEN gives each seat its first sight; the achievement's mayor flag and the map's YOU ARE MAYOR HERE chip still read the board", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var game = Source(dir, "Core", "Game.cs");
            var people = Source(dir, "Core", "GameVillagePeople.cs");
            var seat = Source(dir, "Core", "GameMayorSeat.cs");
            var report = Source(dir, "Entities", "VillageReport.cs");
            var map = Source(dir, "Core", "MapScreen.cs");
            if (!people.Contains("if (!Online) _villagerSpawner.Mayored = _boards.MayorOf;", StringComparison.Ordinal))
            {
                return Say("    the mayor NPC's predicate is not the board's MayorOf");
            }
            // Each landmark is searched from the one before, so the four must appear in load
            // order; a missing one gives −1 and fails.
            var boards = game.IndexOf("_boards.RestoreFrom(save.TownBoards, save.TownJobs, save.PlayedSeconds);", StringComparison.Ordinal);
            var store = game.IndexOf("_mayors.RestoreFrom(save.VillageTowns, save.MayorHoldings);", boards < 0 ? 0 : boards, StringComparison.Ordinal);
            var quests = game.IndexOf("RestoreQuests(save);", store < 0 ? 0 : store, StringComparison.Ordinal);
            var sight = game.IndexOf("FirstSightOfTheMayors();", quests < 0 ? 0 : quests, StringComparison.Ordinal);
            if (boards < 0 || store < boards || quests < store || sight < quests)
            {
                return Say("    a load does not restore the boards, the store and the quests before the seats' first sight");
            }
            // Inside IsStoryTown the story record's reserved test must come before the memo of the
            // reported town is refreshed.
            var predicate = seat.IndexOf("internal bool IsStoryTown(int x, int z)", StringComparison.Ordinal);
            var reserved = seat.IndexOf("if (StoryTown.IsReserved(_storyTown, x, z)) return true;", predicate < 0 ? 0 : predicate, StringComparison.Ordinal);
            var memo = seat.IndexOf("_reportedMemo = ReportedTown();", reserved < 0 ? 0 : reserved, StringComparison.Ordinal);
            if (predicate < 0 || reserved < predicate || memo < reserved)
            {
                return Say("    IsStoryTown does not ask the story record before the memo of the reported town");
            }
            if (!seat.Contains("_boards.NoElectionAt = IsStoryTown;", StringComparison.Ordinal))
            {
                return Say("    the boards' no-election predicate is not IsStoryTown");
            }
            // Every Core file except self-tests, stripped of comments, is scanned for assignments
            // to NoElectionAt; exactly one is allowed.
            var setters = Directory.EnumerateFiles(Path.Combine(dir, "Core"), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith("SelfTest.cs", StringComparison.Ordinal)
                    && !Path.GetFileName(f).Contains("SelfTest", StringComparison.Ordinal))
                .Sum(f => Regex.Matches(Bare(File.ReadAllText(f)), @"NoElectionAt\s*=").Count);
            if (setters != 1) return Say($"    {setters} places set the boards' no-election predicate, not one");
            if (!game.Contains("_achievements.Watch(_player, RideForTheJournal, _homes.Deeds.Any(), _boards.Boards.Any(b => b.Mayor),", StringComparison.Ordinal))
            {
                return Say("    the achievement's mayor flag is not the board's");
            }
            if (!report.Contains("boards.MayorOf(village.X, village.Z),", StringComparison.Ordinal))
            {
                return Say("    the village card's mayor flag is not the board's MayorOf");
            }
            return map.Contains("\"YOU ARE MAYOR HERE\"", StringComparison.Ordinal)
                || Say("    the map's chip no longer says YOU ARE MAYOR HERE");
        });

        r += Check("THE FIGHT-COMMERCE COIN-DOOR LIST IS THE SAME AS BEFORE (docs/mayor-baseline.txt): this package's files move no coin - the host, the chest's words and press, the population's rule and the game's half of it carry no TrySpend or GiveCoins, so the whole-tree scan (Fight commerce) lists exactly the doors it listed; a press at the chest reaches the purse only through MayorCollect, the one door that asks FightHolds", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            // None of these files may name TrySpend or GiveCoins in code.
            foreach (var file in new[]
            {
                "MayorHostSp.cs", "MayorChestPrompt.cs", "MayorChestPress.cs", "MayorPieceReach.cs",
                "GameMayorChest.cs", "VillageBodies.cs", "GameVillageBodies.cs",
            })
            {
                if (Regex.IsMatch(Bare(Source(dir, "Core", file)), @"\bTrySpend\(|\bGiveCoins\("))
                {
                    return Say("    " + file + " is a coin door of its own");
                }
            }
            var game = Bare(Source(dir, "Core", "GameMayorChest.cs"));
            var press = Bare(Source(dir, "Core", "MayorChestPress.cs"));
            var collect = Bare(Source(dir, "Core", "MayorCollect.cs"));
            var office = Bare(Source(dir, "Core", "MayorOffice.cs"));
            // The game's chest must go through MayorChestPress and call no Collect of its own.
            if (!game.Contains("MayorChestPress.At(MayorHost, VillageOfProp(chest))", StringComparison.Ordinal)
                || Regex.IsMatch(game, @"\.Collect\("))
            {
                return Say("    the press at the chest does not go through MayorChestPress alone");
            }
            if (!press.Contains("host.Collect(site.X, site.Z)", StringComparison.Ordinal))
            {
                return Say("    the press at the chest does not ask the host to collect");
            }
            if (!office.Contains("MayorCollect.Collect(", StringComparison.Ordinal))
            {
                return Say("    the host's collect is not MayorCollect's");
            }
            // MayorCollect must hold exactly one GiveCoins call and mention FightHolds at least
            // once.
            return Regex.Matches(collect, @"\bGiveCoins\(").Count == 1 && Regex.Matches(collect, @"\.FightHolds\b").Count >= 1
                || Say("    MayorCollect is no longer the one coin door that asks FightHolds");
        });

        r += Check("THE GAME'S HALF OF THE CHEST TELLS WHAT THE SHARED RULES ANSWER (the S1a review, S1A-RV-01 and S1A-RV-02): the chest in reach is the one MayorPieceReach reaches (arm's length AND in sight - no distance of the game's own); the press is MayorChestPress.At, asked ONCE, over the host and the chest's village; its line is told, its sound played and the words let go only when it answered, and the E chain is handed exactly press.Taken - so a refused press is the chest's as a paid one is, and no second ask of the host can sit in the game's half", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            var chest = Bare(Source(dir, "Core", "GameMayorChest.cs"));
            // Cuts a method from its signature to the first closing brace at four-space indent;
            // null when either end is missing.
            string MethodOf(string signature)
            {
                var start = chest.IndexOf(signature, StringComparison.Ordinal);
                var end = start < 0 ? -1 : chest.IndexOf("\n    }", start, StringComparison.Ordinal);
                return start >= 0 && end >= 0 ? chest[start..end] : null;
            }
            var near = MethodOf("private Vector3? NearMayorsChest()");
            if (near is null) return Say("    GameMayorChest.cs has no NearMayorsChest");
            if (!near.Contains("if (!MayorPieceReach.Reaches(_world, feet, assetId, at)) continue;", StringComparison.Ordinal)
                || near.Contains("BenchKeeper.Reach", StringComparison.Ordinal)
                || Regex.IsMatch(near, @"\bd[xyz]\s*\*"))
            {
                return Say("    the chest in reach is not MayorPieceReach's alone");
            }
            var collect = MethodOf("private bool CollectTheMayorsChest()");
            if (collect is null) return Say("    GameMayorChest.cs has no CollectTheMayorsChest");
            var from = 0;
            // from moves past each match, so the lines must appear in this order, not merely
            // somewhere.
            foreach (var line in new[]
            {
                "if (NearMayorsChest() is not { } chest) return false;",
                "var press = MayorChestPress.At(MayorHost, VillageOfProp(chest));",
                "if (press is { Line: { } line, Sound: { } sound })",
                "Told(line);",
                "Audio.Sfx.Play(sound, 0.8f);",
                "ForgetTheChestPrompt();",
                "return press.Taken;",
            })
            {
                var at = collect.IndexOf(line, from, StringComparison.Ordinal);
                if (at < 0) return Say("    CollectTheMayorsChest no longer says, in order: " + line);
                from = at + line.Length;
            }
            // Exactly two returns and one call into MayorChestPress.At, with no direct Collect and
            // no Told or Sfx.Play given a literal of its own.
            var returns = Regex.Matches(collect, @"\breturn\b").Count;
            var asks = Regex.Matches(collect, @"MayorChestPress\.At\(").Count;
            return returns == 2 && asks == 1 && !Regex.IsMatch(collect, @"\.Collect\(|\bTold\(\s*[\$""]|Sfx\.Play\(\s*""")
                || Say($"    CollectTheMayorsChest returns {returns} times, asks the press {asks} times, or says or sounds something of its own");
        });

        r += Check("THE MAYOR'S HALL TEST PILOT (the harness's hands, tools/mayor/run-play.ps1, docs/mayor-play-test.md) is INERT without BW_MAYOR_PILOT - the devices are the game's own, its frame returns at once, a frame is kept only when asked for (BW_MAYOR_SHOTS) - and it presses what a hand presses (E, Escape, the pointer at the desk's own controls): it never calls the host's, the chest's or the desk's rules to move coin or the village", () =>
        {
            var dir = SourceRoot();
            if (dir is null) { Console.WriteLine("  skip  no source tree to read"); return true; }
            // The pilot's code with comments stripped, and Game.cs as it stands.
            var code = Bare(Source(dir, "Core", "GameMayorPilot.cs"));
            var game = Source(dir, "Core", "Game.cs");
            // Asked for from the environment only: the devices wrapped only with it, the frame
            // returning at once without it, and a frame kept only on request.
            var envelope =
                code.Contains("Environment.GetEnvironmentVariable(\"BW_MAYOR_PILOT\")", StringComparison.Ordinal)
                && code.Contains("Environment.GetEnvironmentVariable(\"BW_MAYOR_SHOTS\")", StringComparison.Ordinal);
            var wrapping =
                code.Contains("if (MayorPilot.Length == 0) return (keyboard, mouse);", StringComparison.Ordinal)
                && game.Contains("if (MayorPilotOn) (_keyboard, _mouse) = WrapForTheMayorPilot(_keyboard, _mouse);", StringComparison.Ordinal);
            var driving =
                code.Contains("if (MayorPilot.Length == 0 || _mayorKeys is not { } keys) return;", StringComparison.Ordinal)
                && game.Contains("TickMayorPilot(dt);", StringComparison.Ordinal);
            var shotting =
                code.Contains("if (MayorShots is not { } folder) return;", StringComparison.Ordinal)
                && game.Contains("CaptureMayorPilotShot();", StringComparison.Ordinal);
            // What it drives is what a hand presses, never a call into the host or the rules.
            var drives =
                code.Contains("_mayorKeys.Tap(Key.E", StringComparison.Ordinal)
                && code.Contains("mouse.Press(MouseButton.Left);", StringComparison.Ordinal);
            // True when the pilot names none of the host's requests or coin methods, never assigns
            // Coins, and calls neither the press nor the game's press handlers nor anything named
            // Send.
            var touches = !Regex.IsMatch(code,
                @"\.(Collect|Commit|BuyTier|Judge)\(|TrySpend\(|GiveCoins\(|\.Coins\s*[-+]?=[^=]|MayorChestPress\.At\(|CollectTheMayorsChest\(|MayorDeskPress\(|\.Send");
            // When BW_MAYOR_PILOT is unset in this process, Game.MayorPilotOn must be false.
            var inert = Environment.GetEnvironmentVariable("BW_MAYOR_PILOT") is { Length: > 0 } || !Game.MayorPilotOn;
            return envelope && wrapping && driving && shotting && drives && touches && inert
                || Say($"    asked from the environment {envelope}, devices wrapped only with it {wrapping}, frame returns at once {driving}, a frame kept only on request {shotting}, taps and presses {drives}, no call into the host or the rules {touches}, inert here {inert}");
        });
        return r;
    }

    /// <summary>
    /// Reads the town hall's design and the published town_hall structure to check where the desk
    /// and chest stand; ResolveAsset points at the asset database until the finally restores it.
    /// </summary>
    private static int HallChecks() =>
        Check("THE TOWN HALL'S DESIGN HOLDS THE MAYOR'S DESK AND THE MAYOR'S CHEST (S1a item 4; decisions R28; CLAUDE.md: a building and its forge design match): each stands once on the ground floor, on open floor, at least ten voxels from the podium (5, 15), from the board (30.5, 37) and from each other and more than BenchKeeper.Reach apart; flush with a wall at its back and its FRONT turned into the room, the ground in front of it open; clear of every doorway and out of its lane; and the published structure carries each one's collision - so every hall (planned, in a layout, the story's, the title's: one structure, town_hall) has them", () =>
        {
            var assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            var designs = new BuildingDatabase(Paths.Buildings);
            designs.Load();
            var realResolve = BuildingDesign.ResolveAsset;
            BuildingDesign.ResolveAsset = assets.Find;
            try
            {
                var design = designs.Find("village-town-hall");
                if (design is null) return Say("    FLOOR: no design village-town-hall");
                // The design must publish to town_hall, so one check covers every hall that uses
                // that structure.
                if (!string.Equals(design.Source, "town_hall", StringComparison.OrdinalIgnoreCase))
                {
                    return Say("    the hall's design publishes to '" + design.Source + "', not the hall structure");
                }
                var building = FreeBuilding.Open(design);
                // FloorColumns(false) gives the ground floor's open columns; fewer than 100 counts
                // as a floor too small to judge.
                var open = building.FloorColumns(false).ToHashSet();
                if (open.Count < 100) return Say($"    FLOOR: the hall's ground floor has {open.Count} open columns");
                // The single ground-floor podium's centre is the first reference for distances
                // below.
                var podium = design.Furniture.Where(f => Podium.Is(f.AssetId) && !f.Upper).ToList();
                if (podium.Count != 1) return Say($"    FLOOR: the hall has {podium.Count} podiums on its ground floor");
                (float X, float Z) PodiumAt() => Centre(podium[0]);
                var placed = new List<(string Name, BuildingFurnitureItem Item, (float X, float Z) Middle)>();
                foreach (var (name, isPiece) in new (string, Func<string, bool>)[] { ("the desk", MayorsDesk.Is), ("the chest", MayorsChest.Is) })
                {
                    var found = design.Furniture.Where(f => isPiece(f.AssetId)).ToList();
                    if (found.Count != 1) return Say($"    the hall's design holds {found.Count} of {name}, not one");
                    if (found[0].Upper) return Say("    " + name + " stands on the upper floor");
                    var item = found[0];
                    var columns = Columns(item);
                    // Every column the piece covers must be open floor.
                    if (!columns.All(open.Contains)) return Say($"    {name} at {item.X},{item.Z} stands off the open floor");
                    // Its front is the side its first cell row faces.
                    var asset = BuildingDesign.ResolveAsset(item.AssetId);
                    var cells = BuildingDesign.FurnitureCells(asset, item.Rotation);
                    var frontZ = asset.Cells.Min(c => c.Z);
                    var backZ = asset.Cells.Max(c => c.Z);
                    var front = cells.Where((_, i) => asset.Cells[i].Z == frontZ).ToList();
                    var back = cells.Where((_, i) => asset.Cells[i].Z == backZ).ToList();
                    var dx = front.Average(c => c.Item1) - back.Average(c => c.Item1);
                    var dz = front.Average(c => c.Item3) - back.Average(c => c.Item3);
                    var face = Math.Abs(dx) >= Math.Abs(dz) ? (Math.Sign(dx), 0) : (0, Math.Sign(dz));
                    // Behind is one step back from each covered column, ahead one step forward,
                    // both leaving out the piece's own columns; behind must be non-empty with
                    // nothing open, and ahead non-empty and all open.
                    var behind = columns.Select(c => (c.X - face.Item1, c.Z - face.Item2)).Where(c => !columns.Contains(c)).ToList();
                    var ahead = columns.Select(c => (c.X + face.Item1, c.Z + face.Item2)).Where(c => !columns.Contains(c)).ToList();
                    if (behind.Count == 0 || behind.Any(open.Contains))
                    {
                        return Say($"    {name} at {item.X},{item.Z} turned {item.Rotation} is not flush with a wall at its back (facing {face})");
                    }
                    if (ahead.Count == 0 || !ahead.All(open.Contains))
                    {
                        return Say($"    {name} at {item.X},{item.Z} turned {item.Rotation} does not face open floor (facing {face})");
                    }
                    foreach (var door in building.Doors)
                    {
                        var acrossX = door.Face is "+X" or "-X";
                        foreach (var (cx, cz) in columns)
                        {
                            // gap is the larger of the X and Z distances to the door's rectangle:
                            // a door spanning X 10 to 12 and a column at X 14 within its Z span
                            // gives 2, which fails as under 3.
                            var gap = Math.Max(Math.Max(door.X0 - cx, cx - door.X1), Math.Max(door.Z0 - cz, cz - door.Z1));
                            if (gap < 3) return Say($"    {name} stands within {gap} of the doorway at {door.X0},{door.Z0}");
                            // The lane is the strip the door opens onto: for a +X or −X door any
                            // column within its Z span, otherwise any within its X span.
                            if (acrossX ? cz >= door.Z0 && cz <= door.Z1 : cx >= door.X0 && cx <= door.X1)
                            {
                                return Say("    " + name + " stands in the doorway's lane");
                            }
                        }
                    }
                    placed.Add((name, item, Centre(item)));
                }
                foreach (var (name, _, middle) in placed)
                {
                    // Each piece must be at least 10 from the podium's centre and from the board
                    // at (30.5, 37).
                    if (Apart(middle, PodiumAt()) < 10f) return Say($"    {name} is {Apart(middle, PodiumAt()):0.0} from the podium");
                    if (Apart(middle, (30.5f, 37f)) < 10f) return Say($"    {name} is {Apart(middle, (30.5f, 37f)):0.0} from the board");
                }
                var apart = Apart(placed[0].Middle, placed[1].Middle);
                if (apart < 10f || apart <= 4.5f) return Say($"    the desk and the chest are {apart:0.0} apart");
                Console.WriteLine($"    desk {placed[0].Item.X},{placed[0].Item.Z} turned {placed[0].Item.Rotation}, chest {placed[1].Item.X},{placed[1].Item.Z} turned {placed[1].Item.Rotation}: {apart:0.0} apart; the podium is {Apart(placed[0].Middle, PodiumAt()):0.0} and {Apart(placed[1].Middle, PodiumAt()):0.0} from them");
                // The published structure must carry a CLIP op over every column of each piece.
                var published = StructureLibrary.Find("town_hall");
                if (published is null) return Say("    FLOOR: no town_hall structure");
                foreach (var (name, item, _) in placed)
                {
                    foreach (var (cx, cz) in Columns(item))
                    {
                        if (!published.Ops.Any(op => op.Material == "CLIP" && cx >= op.X0 && cx <= op.X1 && cz >= op.Z0 && cz <= op.Z1))
                        {
                            return Say($"    the published hall has no collision at {cx},{cz} for {name}");
                        }
                    }
                }
                return true;
            }
            finally { BuildingDesign.ResolveAsset = realResolve; }
        });

    /// <summary>Where the run starts in the chain, if each name stands there once and in a row.</summary>
    private static int? OneRun(List<string> chain, string[] run)
    {
        // Null unless every name of the run appears exactly once in the chain.
        if (run.Any(name => chain.Count(x => x == name) != 1)) return null;
        // The others must then follow the first in order: chain [A, P, D, C, W] with run [P, D, C,
        // W] gives 1, while [P, D, X, C, W] gives null.
        var at = chain.IndexOf(run[0]);
        for (var i = 1; i < run.Length; i++)
        {
            if (at + i >= chain.Count || chain[at + i] != run[i]) return null;
        }
        return at;
    }

    /// <summary>The mayor and the assistant of the village at x, z.</summary>
    private static List<Villager> HallPeople(List<Villager> people, int x, int z) =>
        people.Where(v => v.Site == (x, z) && v.TypeId is "mayor" or "mayor_assistant").ToList();

    /// <summary>
    /// Formats the hall's people as [type 'name', ...] for failure messages.
    /// </summary>
    private static string Listed(List<Villager> hall) =>
        "[" + string.Join(", ", hall.Select(v => v.TypeId + " '" + v.Name + "'")) + "]";

    /// <summary>What is wrong with the chest's place after the podium, or null.</summary>
    private static string ChestAfterPodium(List<string> chain, string first, string chest, string allowed)
    {
        var at = chain.IndexOf(first);
        var chestAt = chain.IndexOf(chest);
        if (at < 0 || chestAt < 0) return "has no " + (at < 0 ? first : chest);
        // The podium and the chest must each be named exactly once.
        if (chain.Count(x => x == chest) != 1 || chain.Count(x => x == first) != 1) return "names the podium or the chest twice";
        if (chestAt <= at) return "puts the chest before the podium";
        // The entries strictly between the two: with the podium at 2 and the chest at 4 that is
        // the one at 3, which must contain the allowed word; two or more entries, or one without
        // it, is an error.
        var between = chain.Skip(at + 1).Take(chestAt - at - 1).ToList();
        if (between.Count > 1 || between.Any(b => !b.Contains(allowed, StringComparison.OrdinalIgnoreCase)))
        {
            return "has " + string.Join(", ", between) + " between the podium and the chest";
        }
        return null;
    }

    /// <summary>
    /// Straight-line distance in the XZ plane.
    /// </summary>
    private static float Apart((float X, float Z) a, (float X, float Z) b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>The design's columns a piece of furniture stands on.</summary>
    private static HashSet<(int X, int Z)> Columns(BuildingFurnitureItem item) =>
        BuildingDesign.FurnitureCells(BuildingDesign.ResolveAsset(item.AssetId), item.Rotation)
            .Select(c => (item.X + c.Item1 / 4, item.Z + c.Item3 / 4)).ToHashSet();

    /// <summary>
    /// The piece's centre is its anchor column plus its half extent for its rotation.
    /// </summary>
    private static (float X, float Z) Centre(BuildingFurnitureItem item)
    {
        var (halfX, halfZ) = BuildingDesign.FurnitureHalfExtent(BuildingDesign.ResolveAsset(item.AssetId), item.Rotation);
        return (item.X + halfX, item.Z + halfZ);
    }

    /// <summary>A single-player village with its store, boards, spawner and MayorHostSp,
    /// the clock and the saves counted.</summary>
    internal sealed class SpTown : IDisposable
    {
        public VillageEditHarness.Standing Stood;
        public VoxelWorld World;
        public TerrainGenerator Generator;
        public int X;
        public int Z;
        public MayorKeeper Keeper;
        public TownBoardKeeper Boards;
        public VillagerSpawner Spawner;
        public MayorHostSp Host;
        /// <summary>
        /// Read by the host's and the boards' story-town predicates.
        /// </summary>
        public bool Story;
        /// <summary>
        /// Incremented by the host's save callback, once per request that saves.
        /// </summary>
        public int Saves;
        /// <summary>
        /// Incremented on every TownChanged the keeper raises.
        /// </summary>
        public int Told;
        public VillageSwap LastSwap;
        public readonly Player Player = new();
        public readonly List<Villager> Villagers = new();
        /// <summary>
        /// The clock the keeper and host read; levies and the chest's hours are measured from it.
        /// </summary>
        public long Clock = 1900000000L;
        /// <summary>
        /// Left empty, so the host's owns predicate answers false.
        /// </summary>
        public readonly HashSet<(int, int)> Deeds = new();
        /// <summary>
        /// One entry per hearer call, engine then people, each tagged with the features version.
        /// </summary>
        public readonly List<string> Heard = new();
        public readonly List<(int, int)> Awards = new();
        /// <summary>
        /// Kept so Dispose can unsubscribe them from the static change event.
        /// </summary>
        private readonly List<Action<int, int>> _hearers = new();
        /// <summary>
        /// The directory the boards helper used, deleted on Dispose.
        /// </summary>
        private string _needs = "";

        /// <summary>
        /// Private, so every town comes from Stand with its wiring built.
        /// </summary>
        private SpTown() { }

        /// <summary>
        /// Stands seed 4242's village, builds the wiring, plans and seats it unless told not to,
        /// then gives 200,000 coins; null with the reason in problem when it fails.
        /// </summary>
        public static SpTown Stand(out string problem, int skip = 0, bool seat = true, bool plan = true)
        {
            problem = null;
            var stood = VillageEditHarness.Stand(4242, "large--all-buildings", skip, null);
            if (stood is null)
            {
                problem = "no village near the origin of the seed";
                return null;
            }
            var town = new SpTown { Stood = stood, Generator = stood.Generator, X = stood.Site.X, Z = stood.Site.Z };
            town.Build();
            if (plan) town.Plan();
            if (seat)
            {
                town.Seat();
                var holding = town.Keeper.Holding(town.X, town.Z);
                // Seating must begin a holding with an empty chest and LastLevy equal to Clock;
                // otherwise the town is disposed and null returned.
                if (holding is null || holding.Chest != 0 || holding.LastLevy != town.Clock)
                {
                    problem = "the seat's holding was not begun";
                    town.Dispose();
                    return null;
                }
            }
            town.Player.GiveCoins(200000);
            return town;
        }

        public void Plan()
        {
            // Collecting features over 220 blocks each way of the site makes the generator plan
            // the village.
            Generator.Features.Collect(new RectI(X - 220, Z - 220, X + 220, Z + 220), new List<WorldFeature>());
        }

        public void Build()
        {
            World = new VoxelWorld(null, Generator, 3);
            // Now reads Clock, so levies follow the test's clock rather than the machine's.
            Keeper = new MayorKeeper { Authoritative = true, Now = () => Clock };
            // Handlers run in order: count the notice, touch the tier cache, then raise
            // VillageChanges, which runs the hearers registered below.
            Keeper.TownChanged += (_, _) => Told++;
            Keeper.TownChanged += (_, _) => VillageTiers.Touch();
            Keeper.TownChanged += (x, z) => VillageChanges.Raise(x, z);
            VillageTiers.Use(Keeper.StoredTier, int.MaxValue);
            Keeper.Restored += VillageTiers.Touch;
            Boards = MayorIntegrationSelfTest.Boards(World, out _needs);
            // No election is held while the town is a story town.
            Boards.NoElectionAt = (_, _) => Story;
            // A seated mayor gets a holding begun at Clock; a vacated seat loses its holding.
            Boards.MayorSeated += (x, z, village) => MayorSeats.Seat(Keeper, x, z, village, Clock, Story);
            Boards.MayorVacated += (x, z, _) => Keeper.RemoveHolding(x, z);
            // The spawner's mayor predicate is the board's MayorOf, as in the game offline.
            Spawner = new VillagerSpawner(Generator, MayorIntegrationSelfTest.Library, MayorIntegrationSelfTest.Mobs,
                MayorIntegrationSelfTest.Types) { Mayored = Boards.MayorOf };
            // In order: player, keeper, generator, mayor predicate, story predicate, owns, award,
            // save counter, tier steps and the clock.
            Host = new MayorHostSp(Player, Keeper, Generator, Boards.MayorOf, (_, _) => Story,
                (x, z) => Deeds.Contains((x, z)), Boards.OnMayorWork, () => Saves++, int.MaxValue, () => Clock);
            // The world hears a changed village as the game does: the engine, then the people.
            Hear((x, z) =>
            {
                Heard.Add($"engine v{Generator.Features.Version}");
                // Prepares a swap for the town's stored edit; null means nothing to change.
                var swap = VillageWorks.Prepare(Generator, x, z, Keeper.Town(x, z)?.Edit);
                if (swap is null) return;
                LastSwap = swap;
                VillageWorks.Commit(World, swap, null, null);
            });
            Hear((x, z) =>
            {
                Heard.Add($"people v{Generator.Features.Version}");
                // Forgetting drops the village's people, so the next Populate stands them again.
                Spawner.Forget(x, z, Villagers);
            });
        }

        public void Seat()
        {
            // Sets the flag, then raises the seated event, which begins the holding through
            // MayorSeats.Seat.
            Boards.StateOf(X, Z, Site.Name).Mayor = true;
            Boards.RaiseMayorSeated(X, Z, Site.Name);
        }

        private void Hear(Action<int, int> hearer)
        {
            _hearers.Add(hearer);
            VillageChanges.Changed += hearer;
        }

        public SettlementSite Site => Generator.Settlements.Handed(Stood.Site);

        public SettlementLayout Base => SettlementLayouts.BaseLayoutOf(Site);

        public SettlementLayout Effective => SettlementLayouts.LayoutOf(Site);

        /// <summary>
        /// 0 when the town has no record yet, the revision a first Commit must claim.
        /// </summary>
        public int Revision => Keeper.Town(X, Z)?.Revision ?? 0;

        /// <summary>
        /// Proposed against the base layout with 0; the revision a Commit claims is passed to
        /// Commit separately.
        /// </summary>
        public VillageEdit PlanFor(Action<SettlementLayout> change)
        {
            var layout = Effective.Copy();
            change(layout);
            return MayorRequests.Propose(Base, layout, X, Z, 0, null);
        }

        /// <summary>The nearest spot the rules accept the design on and the host's Judge lets
        /// stand, after the change; null after 60 refusals.</summary>
        public SettlementLayoutBuilding FindSpot(string design, Action<SettlementLayout> change, (int X, int Z) near)
        {
            var layout = Effective.Copy();
            change(layout);
            var tier = VillageTiers.Of(X, Z);
            var spots = new List<(int X, int Z, int Turn)>();
            // −140 to 136 in steps of 6 is 47 positions each way, with 4 turns: 8,836 candidates,
            // tried nearest first.
            for (var x = -140; x <= 140; x += 6)
            {
                for (var z = -140; z <= 140; z += 6)
                {
                    for (var turn = 0; turn < 4; turn++) spots.Add((x, z, turn));
                }
            }
            var refused = 0;
            foreach (var (x, z, turn) in spots.OrderBy(s => (s.X - near.X) * (s.X - near.X) + (s.Z - near.Z) * (s.Z - near.Z)))
            {
                // Spots CanAdd refuses are skipped without counting; only Judge refusals count,
                // and the 61st ends the search.
                if (VillagePlacement.CanAdd(Site, layout, Base, tier, design, x, z, turn, Generator, null) is not null) continue;
                var building = new SettlementLayoutBuilding { Structure = design, X = x, Z = z, Rotation = turn };
                if (Host.Judge(X, Z, PlanFor(l =>
                    {
                        change(l);
                        l.Buildings.Add(building);
                    })).Ok)
                {
                    return building;
                }
                if (++refused > 60) break;
            }
            return null;
        }

        public bool Stands(SettlementLayoutBuilding b)
        {
            var structure = StructureLibrary.Find(b.Structure);
            if (structure is null) return false;
            // The anchor the engine gives the structure at that spot and turn; the line sought is
            // structure@ox,oz rN, with Rotation & 3 keeping the turn within 0 to 3.
            var (ox, oz, _, _) = StructureFeature.Anchor(X + b.X, Z + b.Z, structure.SizeX, structure.SizeZ, b.Rotation);
            var ground = VillageEditHarness.GroundOf(Generator, Site);
            return VillageEditHarness.Buildings(Generator, Site, ground).Split('\n')
                .Any(line => line.StartsWith($"{b.Structure}@{ox},{oz} r{b.Rotation & 3} ", StringComparison.Ordinal));
        }

        /// <summary>Everything a request may change, as one string.</summary>
        public string Snapshot()
        {
            // Each record's tier, revision, edit JSON and high-water counts.
            var towns = string.Join(";", Keeper.Towns.Select(r =>
                $"{r.X},{r.Z}:{r.Tier}:{r.Revision}:{r.Edit?.ToJson()}:{r.HighWater?.Homes}/{r.HighWater?.Specials}/{r.HighWater?.Stalls}"));
            var holdings = string.Join(";", Keeper.Holdings.Select(h => $"{h.X},{h.Z}:{h.Chest}:{h.LastLevy}:{h.SeatedAt}"));
            var mayor = Boards.Boards.Any(b => b.X == X && b.Z == Z && b.Mayor);
            // Joined with |, so a change in any one field changes the string.
            return $"{Player.Coins}|{towns}|{holdings}|{Boards.ReputationAt(X, Z)}|{mayor}|{Told}|{Heard.Count}|{Saves}|{Generator.Features.Version}|{Generator.Settlements.EditOf(X, Z)?.ToJson()}";
        }

        public void Dispose()
        {
            // VillageChanges is static: without this, a disposed town's hearers would keep
            // preparing swaps on later towns' changes.
            foreach (var hearer in _hearers) VillageChanges.Changed -= hearer;
            _hearers.Clear();
            World?.Dispose();
            // Removes the boards helper's directory if it was made.
            if (Directory.Exists(_needs)) Directory.Delete(_needs, true);
        }
    }

    /// <summary>A host that counts the collects it forwards.</summary>
    private sealed class CountingHost : IMayorHost
    {
        private readonly IMayorHost _inner;
        /// <summary>
        /// Counts every Collect forwarded, read by the press check before and after each press.
        /// </summary>
        public int Collects;

        public CountingHost(IMayorHost inner) => _inner = inner;

        public MayorSiteView ViewOf(int siteX, int siteZ) => _inner.ViewOf(siteX, siteZ);

        public MayorResult Judge(int siteX, int siteZ, VillageEdit proposed) => _inner.Judge(siteX, siteZ, proposed);

        public MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision) =>
            _inner.Commit(siteX, siteZ, proposed, baseRevision);

        public MayorResult BuyTier(int siteX, int siteZ, int baseRevision) => _inner.BuyTier(siteX, siteZ, baseRevision);

        public MayorResult Collect(int siteX, int siteZ)
        {
            // Counted before forwarding, so an inner call that throws is still counted.
            Collects++;
            return _inner.Collect(siteX, siteZ);
        }
    }

    /// <summary>Stone up to the top, air above; loaded or not everywhere.</summary>
    private sealed class FlatGround : IVoxelSource
    {
        private readonly int _top;
        private readonly bool _loaded;

        public FlatGround(int top, bool loaded)
        {
            _top = top;
            _loaded = loaded;
        }

        /// <summary>
        /// Stone at and below the top, air above: with top 100 a body stands at Y 101.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy > _top ? BlockType.Air : BlockType.Stone;

        /// <summary>
        /// Loaded is the same everywhere; the checks pass false to leave the set-down search no
        /// ground to use.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => _loaded;
    }
}
