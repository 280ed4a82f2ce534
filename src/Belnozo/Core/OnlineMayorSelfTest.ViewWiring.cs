using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Self-tests for the online mayor: the host's seat answers what the server's Desk word says, the purse, the ladder and the chest are read off the
/// server's table and the server's tier table, and the view is the mirror's and never the newest word's.
/// </summary>
public static partial class OnlineMayorSelfTest
{
    #region A view is the mirror's - including a stranger's (decisions R43)

    /// <summary>
    /// The view, the seat, the desk's answer, the tier ladder, the mirrored edit and the chest, each as the server tells it.
    /// </summary>
    private static int ViewChecks()
    {
        int fails = 0;
        fails += Check("THE VIEW IS THE MIRROR'S, AND NOTHING IS ASKED FOR IT: a stranger sees the village as drawn - the layouts the world hands out, the catalogue's rows, " +
                       "the region's tier and the one rung above it at the book's price - with the purse the player's coin and no seat; the server's Desk word makes the viewer the mayor " +
                       "(and only that: the boards' flag is not read); a town that keeps its own mayor, a well that is no village and a stranger are each refused in the rules' own words", () =>
        {
            using var t = new OnlineTown();
            t.Player.GiveCoins(4321);
            int purse = t.Player.Coins;
            MayorSiteView strangerView = t.Host.ViewOf(t.X, t.Z);
            int region = WorldRings.TierAt(t.X, t.Z);
            MayorRequests.TierStep step = MayorRequests.StepOf(t.X, t.Z, 1);
            bool drawn = strangerView.Village == t.Site.Name && strangerView.BaseLayout is not null && strangerView.EffectiveLayout is not null &&
                         strangerView.Offered.Count > 0 && strangerView.Revision == 0 && !strangerView.Suspended &&
                         strangerView.RegionTier == region && strangerView.EffectiveTier == VillageTiers.Of(t.X, t.Z) && strangerView.TierSteps == 1 &&
                         strangerView.Purse == purse;
            // The ladder has two branches. When a rung is open, the view must price it from the
            // book at the region's tier and carry no line. When it is closed, the next tier is 0
            // and the line is the step's own reason.
            bool ladder = step.Open
                ? strangerView.NextTier == step.Next && strangerView.NextTierCost == MayorBook.Current.TierCost(region) &&
                  strangerView.NextTierReputation == MayorBook.Current.RepForTier(region) && strangerView.TierLine is null
                : strangerView.NextTier == 0 && strangerView.TierLine == step.Why;
            // Before any Desk word arrives, a stranger gets the plain refusal and an empty mayor
            // name. Here the town was made without a mayor.
            bool refused = !strangerView.IsMayor && strangerView.Refusal == "ONLY THE MAYOR CAN DO THAT" && !strangerView.StoryTown && strangerView.MayorName == "";

            // The server's Desk word on a village this viewer keeps names the viewer the town's mayor - that is the whole word; the boards' name plays no part.
            t.Server.Desk(ServerClock, t.Seat(0, ServerClock, 150));
            t.Frame();
            MayorSiteView mayorView = t.Host.ViewOf(t.X, t.Z);
            bool seated = mayorView is not null && mayorView.IsMayor && mayorView.Refusal is null && !mayorView.StoryTown && mayorView.MayorName == "TESTER" &&
                          t.Host.HoldsTheSeat(t.X, t.Z);
            t.Player.GiveCoins(100);
            // The purse is the player's live coin, read again on every view, not a value captured
            // at seating.
            bool purseEvery = t.Host.ViewOf(t.X, t.Z).Purse == purse + 100;

            // A village that keeps its own mayor is read as such.
            t.Story = true;
            MayorSiteView story = t.Host.ViewOf(t.X, t.Z);
            bool own = story is not null && story.StoryTown && !story.IsMayor && story.Refusal == "THIS TOWN KEEPS ITS OWN MAYOR" && !t.Host.HoldsTheSeat(t.X, t.Z);
            t.Story = false;

            // A well that is no village cannot be changed.
            MayorSiteView well = t.Host.ViewOf(t.X + 1, t.Z);
            bool well0 = well is not null && !well.IsMayor && well.BaseLayout is null && well.Refusal == "THIS VILLAGE CANNOT BE CHANGED";

            return (drawn && ladder && refused && seated && purseEvery && own && well0) || Say(
                $"    drawn {drawn}, ladder {ladder} (next {strangerView.NextTier} for {strangerView.NextTierCost}, '{strangerView.TierLine}'), refused {refused}, seated {seated}, purse {purseEvery}, story {own}, no village {well0}");
        });

        // THE PUBLIC BOOK'S NAME IS NO SEAT: a town book naming the viewer as the town's mayor seats nobody; only the Desk word's own seat does.
        fails += Check("THE PUBLIC BOOK'S NAME IS NO SEAT (the fixer's F6): a town book that names the viewer as the town's mayor - their very name - while the " +
                       "server's Desk word lists no seat of theirs, or before any Desk word has come, gives no desk: not the mayor, ONLY THE MAYOR CAN DO THAT, " +
                       "no chest; only the Desk word's seat makes the viewer the mayor", () =>
        {
            using var t = new OnlineTown();
            // The book names TESTER, the viewer's own name, as mayor. Even so, DeskKnown stays
            // false and no seat is granted: a name in the public book is never a seat.
            t.Server.Book(true, t.Entry(true, "TESTER", 1));
            t.Frame();
            MayorSiteView named = t.Host.ViewOf(t.X, t.Z);
            bool naming = !t.Client.Told.DeskKnown && named is not null && !named.IsMayor && named.Refusal == "ONLY THE MAYOR CAN DO THAT" &&
                          !t.Host.HoldsTheSeat(t.X, t.Z) && named.MayorName == "TESTER";
            t.Server.Desk(ServerClock);
            t.Frame();
            MayorSiteView desk = t.Host.ViewOf(t.X, t.Z);
            // A Desk word with no seats is an explicit "not yours". The chest must read 0 and the
            // prompt must fall back to the stranger's wording.
            bool notHeld = desk is not null && !desk.IsMayor && desk.ChestNow == 0 && desk.Refusal == "ONLY THE MAYOR CAN DO THAT" &&
                           !t.Host.HoldsTheSeat(t.X, t.Z) && MayorChestPrompt.For(desk) == "THE MAYOR'S CHEST";

            // The word's own seat is the whole test.
            t.Server.Desk(ServerClock, t.Seat(300, ServerClock, 150));
            t.Frame();
            MayorSiteView held = t.Host.ViewOf(t.X, t.Z);
            bool sure = held is not null && held.IsMayor && held.Refusal is null && t.Host.HoldsTheSeat(t.X, t.Z);

            return (naming && notHeld && sure) || Say(
                $"    before any Desk word {naming} (mayor {named.IsMayor}), named but no seat {notHeld} (mayor {desk.IsMayor}, '{desk.Refusal}'), the Desk word's seat {sure}");
        });

        // THE SERVER'S ANSWER TO THE DESK PRESS DECIDES: a refusal is told in the server's words and never opens the desk, and a Done opens it over the
        // host's view only while the player still stands at that desk.
        fails += Check("THE SERVER'S ANSWER TO THE DESK PRESS DECIDES, AND NO DESK OPENS WHERE THE PLAYER IS NOT (decisions R43; the fixer's F6, F7): a refused View - not " +
                       "the mayor, not there, too fast, not now - is told in the server's words and never opens the desk even over a mirror that still lists the seat; a " +
                       "Done opens it over the host's view only while the player still stands at that desk and nothing else holds the screen (the view not even asked " +
                       "otherwise); a seat that flipped while the answer came is refused in the view's words; and the game acts on exactly that, with the press's own " +
                       "reach asked again (source pins)", () =>
        {
            using var t = new OnlineTown();
            // The seat is given a last levy of 0, far in the past, so only the seat itself matters
            // here, not the chest.
            t.Server.Desk(ServerClock, t.Seat(0, 0, 150));
            t.Frame();

            // Every no is told in the server's words: nothing is adopted, nothing opens.
            int asked = 0;
            // Next counts how many times a view is fetched. That count lets the check below prove
            // that a Done arriving where the player no longer stands never asks for a view.
            MayorSiteView Next()
            {
                asked++;
                return t.Host.ViewOf(t.X, t.Z);
            }
            bool refusedNever = true;
            foreach (var outcome in new[] { MayorWireOutcome.NotMayor, MayorWireOutcome.NotThere, MayorWireOutcome.TooFast, MayorWireOutcome.NotNow })
            {
                // Every refused outcome must pass the server's line through unchanged and carry no
                // view, even though the mirror still lists the seat.
                MayorDeskAnswer.Answer r = MayorDeskAnswer.Of(outcome, true, true, Next);
                refusedNever &= r.Act == MayorDeskAnswer.Acts.Refuse && r.Line == MayorWire.LineOf(outcome) && r.View is null;
            }

            // A Done opens over the host's own view - the same object the screen reads.
            MayorDeskAnswer.Answer open = MayorDeskAnswer.Of(MayorWireOutcome.Done, true, true, Next);
            bool opens = open.Act == MayorDeskAnswer.Acts.Open && open.View is { IsMayor: true, Refusal: null };

            // NO DESK OPENS WHERE THE PLAYER IS NOT: a walk away while the answer was out, or a screen already up, opens nothing and asks no view.
            int viewsSeen = asked;
            // The second argument says whether the player still stands at the desk, and the third
            // whether the screen is free. Either one being false must yield Let, with no view
            // fetched.
            MayorDeskAnswer.Answer gone = MayorDeskAnswer.Of(MayorWireOutcome.Done, false, true, Next);
            MayorDeskAnswer.Answer lost = MayorDeskAnswer.Of(MayorWireOutcome.Done, true, false, Next);
            bool notThere = gone.Act == MayorDeskAnswer.Acts.Nothing && lost.Act == MayorDeskAnswer.Acts.Nothing && asked == viewsSeen;

            // A seat that flipped while the answer came is refused in the view's words: the Desk word now names the player desk-less.
            t.Server.Desk(ServerClock);
            t.Frame();
            MayorDeskAnswer.Answer flipped = MayorDeskAnswer.Of(MayorWireOutcome.Done, true, true, Next);
            bool refused = flipped.Act == MayorDeskAnswer.Acts.Refuse && flipped.Line == "ONLY THE MAYOR CAN DO THAT";

            // THE GAME ACTS ON EXACTLY THAT: the answer lands in the desk press's own method and its own reach is asked there before any desk is built;
            // a refusal is told and opens nothing; an open builds the desk over the host's view.
            bool wired = true;
            // With no source tree available, the wiring parts pass by default, so these checks
            // cover only runs made from a checkout.
            string? root = SourceRoot();
            if (root is not null)
            {
                // These are ordered source fragments. The desk press must re-check its pending ask
                // and reach before building the desk, and a refusal must return before any open.
                // Reordering these steps in the game's code breaks this check.
                wired = InOrder(Bare(Source(root, ["Core", "GameMayorDesk.cs"])), [
                    "private void OpenTheDeskOnTheAnswer(int x, int z, MayorResult result)",
                    "if (_deskAsked is not { } asked || asked.X != x || asked.Z != z) return;",
                    "bool there = NearMayorDesk() is { } desk && SiteUnder(desk) is { } under && under.X == x && under.Z == z;",
                    "var answer = MayorDeskAnswer.Of(result, there, _screen == Screen.None && site is not null, () => host?.ViewOf(x, z));",
                    "if (answer.Act == MayorDeskAnswer.Acts.Refuse)", "DeskSaysNo(answer.Line!);", "return;",
                    "if (answer.Act != MayorDeskAnswer.Acts.Open || host is null || site is not { } village || answer.View is not { } view) return;",
                    "if (FightRefuses()) return;",                              // a fight cannot open either - the entry gate's own word, asked at the answer too
                    "_mayorForge.OpenForMayor(host, view, SeededStation(view, village))",
                    "OpenScreen(Screen.Mayor);"]);
            }

            return (refusedNever && opens && notThere && refused && wired) || Say(
                $"    refused {refusedNever}, opens {opens}, nothing where the player is not {notThere} (views asked {asked - viewsSeen}), flipped {refused} ('{flipped.Line}'), the game's code {wired}");
        });

        // THE TIER LADDER IS THE ONLINE ONE, FROM THE SERVER'S TABLE: the purse, the ladder and the rung are read straight off the server's tier table.
        fails += Check("THE TIER LADDER IS THE ONLINE ONE, FROM THE SERVER'S TABLE: with nothing bought the village can climb ONE rung past its region at the region's price; " +
                       "once the server's tier table says it was bought the village trades at that tier, the next rung is none and the line says it is the most it can be; the " +
                       "same word again changes nothing; and a tier of nought, which is the server's way to say it was never bought, takes it back", () =>
        {
            using var t = new OnlineTown();
            int region = WorldRings.TierAt(t.X, t.Z);
            MayorSiteView before = t.Host.ViewOf(t.X, t.Z);
            // The server bought the ladder's next rung for this village, and the mirror rides the next bulk word.
            t.Server.Tiers(true, new TierEntry { SiteX = t.X, SiteZ = t.Z, Tier = (byte)(region + 1), Revision = 2 });
            // Until keeps pumping frames while the predicate is false. It returns false if the
            // mirror never stores the new tier, so a missed adoption fails the check instead of
            // hanging.
            bool adopted = t.Until(() => t.Mirror.StoredTier(t.X, t.Z) == region + 1);
            MayorSiteView after = t.Host.ViewOf(t.X, t.Z);
            bool rung = adopted && after.EffectiveTier == region + 1 && after.RegionTier == region && after.NextTier == 0 &&
                        after.TierLine == "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE" && after.Revision == 2 &&
                        before.EffectiveTier == region && before.NextTier == region + 1;

            // A word naming a revision the book already has changes nothing.
            t.Server.Tiers(false, new TierEntry { SiteX = t.X, SiteZ = t.Z, Tier = (byte)(region + 1), Revision = 2 });
            t.Frame();
            bool sameWord = t.Host.ViewOf(t.X, t.Z).EffectiveTier == region + 1;

            // A tier of nought is the server's word that the village is unbought, and the view's rung answers to it.
            t.Server.Tiers(false, new TierEntry { SiteX = t.X, SiteZ = t.Z, Tier = 0, Revision = 3 });
            bool undone = t.Until(() => t.Mirror.StoredTier(t.X, t.Z) == 0) && t.Host.ViewOf(t.X, t.Z).EffectiveTier == region;

            return (rung && sameWord && undone) || Say(
                $"    bought {rung} (adopted {adopted}, tier {after.EffectiveTier}, next {after.NextTier}, '{after.TierLine}', revision {after.Revision}), stays {sameWord}, undone {undone}");
        });

        // THE VIEW WEARS THE MIRRORED EDIT, ITS REVISION AND ITS SUSPENSION: the view is the mirror's whole.
        fails += Check("THE VIEW WEARS THE MIRRORED EDIT, ITS REVISION AND ITS SUSPENSION: the effective layout is the village the world stands for the edit the " +
                       "server told (the church gone), the base layout is the drawn one, the revision is the mirror's - never the newest word's before the mirror " +
                       "has it - and an edit made against a layout the Gamemaker has since redrawn is SUSPENDED (the effective layout is the base)", () =>
        {
            using var t = new OnlineTown();
            bool drawn = t.Host.ViewOf(t.X, t.Z).EffectiveLayout!.Buildings.Any(b => b.Structure == "church");
            VillageEdit church = t.ChurchDown();
            t.Server.Edit(church, 4, true);
            bool adopted = t.Until(() => t.Revision == 4);
            MayorSiteView edited = t.Host.ViewOf(t.X, t.Z);
            bool comes = drawn && adopted && !edited.EffectiveLayout!.Buildings.Any(b => b.Structure == "church") &&
                         edited.BaseLayout!.Buildings.Any(b => b.Structure == "church") && edited.Revision == 4 && !edited.Suspended;

            // The revision FOLLOWS THE MIRROR: the town book's word (revision 9) has landed, yet the view keeps the revision of the edit the
            // mirror was shaped by until THAT word has been adopted - and the very next frame that adoption is.
            t.Server.Book(false, t.Entry(false, "TESTER", 1, 9));
            // Taking the words without a frame lets the book's revision arrive before the mirror
            // adopts it. The view must still report the mirror's revision 4, which proves the
            // revision is read from the mirror and not from the newest word.
            t.Client.TakeWords(t.Session);               // the book's word first, as a bulk word may be
            bool kept = t.Host.ViewOf(t.X, t.Z).Revision == 4;
            // One frame is enough for the adoption. If a second frame were needed, the check for
            // revision 9 just below would fail.
            t.Frame();                                   // the adoption's one processing
            bool followed = t.Host.ViewOf(t.X, t.Z).Revision == 9;

            // AN EDIT MADE AGAINST A LAYOUT THE GAMEMAKER HAS SINCE REDRAWN is SUSPENDED: the view keeps the base layout.
            VillageEdit stale = t.ChurchDown();
            // This fingerprint is chosen only so it cannot match the drawn layout's. The edit then
            // counts as made against a redrawn base and must be suspended, which keeps the church
            // standing.
            stale.BaseFingerprint = new string('f', 16);
            t.Server.Edit(stale, 10, false);
            bool stops = t.Until(() => t.Revision == 10) && t.Host.ViewOf(t.X, t.Z) is { Suspended: true, EffectiveLayout: { } layout } && layout.Buildings.Any(b => b.Structure == "church");

            return (comes && kept && followed && stops) || Say(
                $"    church gone {comes}, the book's revision not yet the view's {kept}, then {followed}, suspended {stops}");
        });

        // THE CHEST IS COUNTED ON THE SERVER'S DAY: the Desk word's chest, levy edge and rate, and the SERVER's clock.
        fails += Check("THE CHEST IS COUNTED ON THE SERVER'S DAY: the Desk word's chest, last levy and rate with the SERVER's clock give the coin banked now and the " +
                       "time to the next levy - three days owed pay three days, and as this machine's time moves on the chest fills on schedule - whatever this " +
                       "machine's own clock says, and up to the cap; the prompt's words are the shared ones", () =>
        {
            using var t = new OnlineTown();
            // This moves only this machine's wall clock. Every chest figure below must come from
            // the server's clock in the Desk word, so any change here has to leave them untouched.
            t.Utc = 12_345;                              // this machine's clock has nothing to do with it
            // Bought at the levy's own instant, at 200 a day: three days owed.
            t.Server.Desk(ServerClock, t.Seat(100, 1_899_733_600, 200));
            t.Frame();
            MayorSiteView two = t.Host.ViewOf(t.X, t.Z);
            // Server clock 1_900_000_000 minus the seat's last levy 1_899_733_600 is 266,400 s:
            // three whole days at 200 a day give 600, plus the seat's own 100 makes 700. The part
            // day is 6,400 s, so the next levy is 86,400 - 6,400 = 79,200 s away.
            bool owed = two.ChestNow == 700 && two.NextLevyIn == 79_200 && two.Rate == 200 && two.Cap == MayorBook.Current.ChestCap;
            string prompt = MayorChestPrompt.For(two);
            bool steers = prompt == "MAYOR'S CHEST - 700 COIN  E TO COLLECT";

            // THE SERVER'S DAY, MOVING FORWARD: as this machine's time moves on past the next levy the chest fills 200 on schedule.
            t.Millis += 79_200_000L;
            MayorSiteView moved = t.Host.ViewOf(t.X, t.Z);
            bool forward = moved.ChestNow == 900 && moved.NextLevyIn == 86_400;

            // The chest fills only up to the cap.
            t.Server.Desk(1_900_000_100, t.Seat(1_900, 1_899_136_000, 550));     // 550 a day, bought a fortnight ago with nothing sent since: 14 days owed
            t.Frame();
            bool full = t.Host.ViewOf(t.X, t.Z).ChestNow == MayorBook.Current.ChestCap;

            // An empty chest tells the time to the next levy.
            t.Server.Desk(ServerClock, t.Seat(0, 1_899_992_800, 150));          // the levy in 79,200 s
            t.Frame();
            bool soon = MayorChestPrompt.For(t.Host.ViewOf(t.X, t.Z)) == "MAYOR'S CHEST - EMPTY - TAXES IN 22 H";

            // A STRANGER IS TOLD AND PAYS NOTHING - and the story town is told as its own.
            t.Server.Desk(ServerClock);
            t.Frame();
            bool stranger = MayorChestPrompt.For(t.Host.ViewOf(t.X, t.Z)) == "THE MAYOR'S CHEST" && t.Host.ViewOf(t.X, t.Z).ChestNow == 0;
            t.Server.Desk(ServerClock, t.Seat(700, ServerClock, 150));
            t.Story = true;
            t.Frame();
            bool storyTown = MayorChestPrompt.For(t.Host.ViewOf(t.X, t.Z)) == "THIS TOWN KEEPS ITS OWN MAYOR";

            return (owed && steers && forward && full && soon && stranger && storyTown) || Say(
                $"    banked {owed} ({two.ChestNow}, next in {two.NextLevyIn}), prompt {steers} '{prompt}', moved {forward} ({moved.ChestNow}), capped {full}, empty {soon}, stranger {stranger}, story {storyTown}");
        });

        return fails;
    }

    #endregion

    /// <summary>The game's wiring of the online mayor, pinned in its source.</summary>
    private static int WiringChecks()
    {
        int fails = 0;
        fails += Check("THE GAME TAKES THE SERVER'S WORDS IN THE ORDER THE WIRE GIVES THEM (source pins; a Game cannot be built without a window): the session is polled and then the mayors' words are taken, every frame, whatever the world is doing; the world's tick of them comes after the captain's Teleported is taken (the server sets a body down before it tells a village's change) and beside the towns'; a load's book is on the mirror between the character's restore and the planning task; every world reads the prices and then takes the server's over them; the boat intro's real world has the book put on it; and leaving the session forgets all of it", () =>
        {
            string? root = SourceRoot();
            if (root is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            string session = Bare(Source(root, ["Core", "GameOnlineSession.cs"]));
            string game = Bare(Source(root, ["Core", "Game.cs"]));
            string intro = Bare(Source(root, ["Core", "Intro", "GameIntro.cs"]));
            // The poll must come before the mayors' words are taken, so that a frame's words come
            // from that frame's poll.
            bool polled = InOrder(session, ["session.Poll(dt);", "TakeTheMayorWords(session);", "if (!_onlineStarted)"]);
            bool notices = InOrder(session, ["string text = notice.Text.ToUpperInvariant();", "NoteServerNotice(text);"]);
            // The Teleported word must be taken before the towns and mayors tick. The server
            // places the body before telling of a village change, so a change must not be applied
            // against the old position.
            bool teleported = InOrder(session, ["if (session.TakeTeleport() is { } moved)", "TickOnlineTowns(session);", "TickOnlineMayors(session);"]);
            bool forgotten = InOrder(session, ["private void ForgetTheOnlineSession()", "World.VillageTiers.Clear();", "ForgetTheOnlineMayors();"]);
            bool shaping = InOrder(game, ["_mayors.RestoreFrom(saved.VillageTowns, saved.MayorHoldings);", "AdoptTheToldMayors();", "var villageTowns = _mayors.Towns;", "_arrivalPlanning = Task.Run("]);
            // The local rules load first and the server's rules are adopted over them. The keeper
            // is authoritative only offline.
            bool rules = InOrder(game, ["MayorBook.Adopt(MayorBook.Load(Paths.TownNeeds));", "AdoptTheToldMayorRules();", "_mayors = new MayorKeeper { Authoritative = !Online };"]);
            bool introWorld = InOrder(intro, ["BeginWorld(s.Seed, save: null, standing: (s.RealWorld!, s.RealLod!));", "AdoptTheToldMayors();", "FinishWorld(save: null, savePath: null, site.Rest, planAhead: true, starter: false);"]);
            return (polled && notices && teleported && forgotten && shaping && rules && introWorld) || Say(
                $"    polled {polled}, notices {notices}, teleported-then-mayors {teleported}, forgotten {forgotten}, shaping {shaping}, rules {rules}, the intro's world {introWorld}");
        });

        fails += Check("THE ONLINE HOST IS THE GAME'S ONE DOOR ONLINE (source pins): Game.MayorHost is non-null online - the single-player host where there is one, the wire's where there is not - built where the office is built, over the mirror, the player, the world's villages, the one story-town predicate and the session's wire; the spawner's question is the public book's, never the story's town; the engine plans an online change through OnlineVillageSwaps and offline through VillageWorks as ever; the desk's prompt asks the host for the seat and its press asks the server and opens on the answer; the chest's press is the shared one", () =>
        {
            string? root = SourceRoot();
            if (root is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            string office = Bare(Source(root, ["Core", "GameMayorOffice.cs"]));
            string mayors = Bare(Source(root, ["Core", "GameOnlineMayors.cs"]));
            string people = Bare(Source(root, ["Core", "GameVillagePeople.cs"]));
            string edits = Bare(Source(root, ["Core", "GameVillageEdits.cs"]));
            string desk = Bare(Source(root, ["Core", "GameMayorDesk.cs"]));

            // Offline, the single-player host wins. Online, the wire's host is the only one, which
            // is why _mayorHost is forced to null when Online.
            bool host = office.Contains("internal IMayorHost? MayorHost => _mayorHost ?? (IMayorHost?)_mayorHostOnline;", StringComparison.Ordinal) &&
                        InOrder(office, ["_mayorHost = Online ? null : new MayorHostSp(", "BeginOnlineMayorHost();", "ForgetTheChestPrompt();"]);
            bool built = mayors.Contains("_mayorClient.Begin(_player, _mayors, _world.Generator, IsStoryTown, new SessionMayorWire(_online!)", StringComparison.Ordinal) &&
                         mayors.Contains("host.Answered += OnMayorHostAnswered;", StringComparison.Ordinal) &&
                         mayors.Contains("if (!Online) return;", StringComparison.Ordinal) &&
                         mayors.Contains("_mayorClient.Tick(TellTheSeat, adopt: !InStoryPhase && _dungeons?.Inside is null);", StringComparison.Ordinal);
            // Online, the spawner's mayor question comes from the told assistant and is never true
            // for a story town. The boards' MayorOf is used only offline.
            bool mayored = people.Contains("if (!Online) _villagerSpawner.Mayored = _boards.MayorOf;", StringComparison.Ordinal) &&
                           people.Contains("if (Online) _villagerSpawner.Mayored = (x, z) => _mayorTold.AssistantAt(x, z) && !IsStoryTown(x, z);", StringComparison.Ordinal);
            bool engine = edits.Contains("(Online ? _villageSwaps.Prepare(_world.Generator, x, z, edit) : VillageWorks.Prepare(_world.Generator, x, z, edit))", StringComparison.Ordinal) &&
                          InOrder(edits, ["VillageWorks.Prepare(_world.Generator, x, z, edit)", "if (!Online && VillageWorks.InsideAny(_player.Position, changing))", "var done = VillageWorks.Commit(_world, swap, doors: _npcDoorLedger);"]);
            bool pressAndPrompt = InOrder(desk, ["if (MayorHost is not { } host) return DeskSaysNo(MayorDeskWords.NoOffice);", "if (host is MayorHostOnline online) return AskToOpenTheDesk(online, site);", "var view = host.ViewOf(site.X, site.Z);"]) &&
                                  InOrder(desk, ["if (Online) return MayorDeskWords.Prompt(story, !story && OnlineSeatHeld(site.X, site.Z));", "return MayorDeskWords.Prompt(story, !story && _boards.MayorOf(site.X, site.Z));"]) &&
                                  InOrder(desk, ["private void OpenTheDeskOnTheAnswer(int x, int z, MayorResult result)", "if (_deskAsked is not { } asked || asked.X != x || asked.Z != z) return;", "var answer = MayorDeskAnswer.Of(result, there,", "if (FightRefuses()) return;", "OpenScreen(Screen.Mayor);"]);
            bool seats = InOrder(mayors, ["private void TellTheSeat(bool gained, int x, int z)", "string line = OnlineMayorNotices.Seat(gained, village);", "if (!_mayorNotices.ToldRecently(line))", "Told(line);", "_chat.Notice(line);", "if (gained) _boards.RaiseMayorSeated(x, z, village);", "if (_screen == Screen.Mayor) _mayorForge.HostChanged();"]);
            bool noted = mayors.Contains("private void NoteServerNotice(string text) => _mayorNotices.Note(text);", StringComparison.Ordinal);
            bool ticked = InOrder(mayors, ["private void TickOnlineMayors(OnlineSession session)", "if (!OnlineInPlay) return;", "_mayorClient.Tick(TellTheSeat", "if (_screen == Screen.Mayor) _mayorForge.RefreshPurse(_player.Coins);"]);
            bool collected = InOrder(mayors, ["private void TellTheCollect(MayorResult result)", "Told(result.Line);", "Audio.Sfx.Play(result.Ok ? MayorChestPress.PaidSound : MayorChestPress.RefusedSound, 0.8f);", "ForgetTheChestPrompt();"]);
            // Exactly two MayorCall cases are expected in the game's file: the desk View answer
            // and the chest collect. Any other call must be handled by the desk screen.
            bool share = Regex.Matches(mayors, @"case MayorCall\.").Count == 2 &&
                         mayors.Contains("OpenTheDeskOnTheAnswer(x, z, result);", StringComparison.Ordinal) &&
                         mayors.Contains("TellTheCollect(result);", StringComparison.Ordinal);
            return (host && built && mayored && engine && pressAndPrompt && share && seats && noted && ticked && collected) || Say(
                $"    host {host}, built {built}, mayored {mayored}, engine {engine}, the desk's press and prompt {pressAndPrompt}, the game's share of the answers {share}, seats {seats}, noted {noted}, ticked {ticked}, collected {collected}");
        });

        fails += Check("THE DESK'S SCREEN LISTENS TO THE HOST AND NEVER TO THE KEEPER (source pins): it subscribes to the host's answers when the desk opens and lets go when it shuts - once, whichever way it leaves; CONFIRM, UPGRADE and DISCARD are held while a commit or a tier is out; a commit and a tier are each sent from ONE place and a waiting answer is the desk's own line in a plain tone; the REMOVE question looks through Peek, never Judge", () =>
        {
            string? root = SourceRoot();
            if (root is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            string forge = Bare(Source(root, ["Core", "SettlementForgeMayor.cs"]));
            string draw = Bare(Source(root, ["Core", "SettlementForgeMayorDraw.cs"]));
            string tier = Bare(Source(root, ["Core", "SettlementForgeMayorTier.cs"]));
            string all = forge + draw + tier;

            // The open path calls ListenNoMore before subscribing, so reopening never
            // double-subscribes. Close also unsubscribes, so each exit lets go exactly once.
            bool listens = forge.Contains("host.Answered += HostAnswered;", StringComparison.Ordinal) &&
                           forge.Contains("host.Answered -= HostAnswered;", StringComparison.Ordinal) &&
                           InOrder(forge, ["public void CloseDesk()", "ListenNoMore();", "_desk = null;"]) &&
                           InOrder(forge, ["public bool OpenForMayor(", "ListenNoMore();", "host.Answered += HostAnswered;"]);
            bool held = forge.Contains("_desk is { Locked: false, Dirty: true, Busy: false, Asking: MayorAsk.None, Judged.Ok: true }", StringComparison.Ordinal) &&
                        forge.Contains("if (d.Locked || d.Busy || d.View.NextTier <= 0) return;", StringComparison.Ordinal) &&
                        forge.Contains("if (d.Locked || d.Busy) return;", StringComparison.Ordinal) &&
                        tier.Contains("!d.Locked && !d.Busy && d.Asking == MayorAsk.None", StringComparison.Ordinal) &&
                        draw.Contains("!d.Locked && !d.Busy && d.Asking == MayorAsk.None", StringComparison.Ordinal);
            // Each host call must appear exactly once across the three desk files. This keeps one
            // send path per action, with its lock checks.
            bool onePlace = Regex.Matches(all, @"Host\.Commit\(").Count == 1 &&
                            Regex.Matches(all, @"Host\.BuyTier\(").Count == 1 &&
                            Regex.Matches(all, @"Host\.Judge\(").Count == 1 &&
                            Regex.Matches(all, @"Host\.Peek\(").Count == 1;
            bool plain = forge.Contains("if (d.Judged is { Waiting: true } asking) return (asking.Line, MayorTone.Info);", StringComparison.Ordinal) &&
                         forge.Contains("if (result.Waiting)", StringComparison.Ordinal);
            bool answers = forge.Contains("case MayorCall.Judge:", StringComparison.Ordinal) &&
                           forge.Contains("case MayorCall.Commit:", StringComparison.Ordinal) &&
                           forge.Contains("case MayorCall.BuyTier:", StringComparison.Ordinal) &&
                           !forge.Contains("case MayorCall.View:", StringComparison.Ordinal);
            return (listens && held && onePlace && plain && answers) || Say(
                $"    listens {listens}, held {held}, one place each {onePlace}, plain {plain}, answers {answers}");
        });

        return fails;
    }

    /// <summary>The UTC calendar day (yyyy-MM-dd) of a unix moment.</summary>
    internal static string CivicsDay(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
