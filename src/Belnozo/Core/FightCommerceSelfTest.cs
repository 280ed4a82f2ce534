/*
 * Checks that a running fight blocks every way of buying, selling, paying or learning for coin,
 * and prints each result to the console. Run calls Check once per scenario. Each scenario either
 * returns true or prints its reason through Say and returns false, and Check turns that into a
 * pass or FAIL line and a count of one. The behavioural scenarios give a player a FightProbe
 * lambda that reads a local flag, act once with the flag on and once with it off, and compare
 * purse, bag, shelf and spoken words. The last two scenarios read the source tree: Guards,
 * Unguarded, Pins and Ordered search text near known hooks, and a scan counts every TrySpend and
 * GiveCoins call against a fixed list.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// THE FIGHT HOLDS THE COMMERCE (fight-commerce). While a story fight, a vigil or
/// a world boss's fight is on, the player cannot be traded at, cannot sit a
/// learning bench, cannot pay a fare, cannot buy or sell or name a home. The
/// screens refuse the click and say NOT NOW with the reason after it; the bench
/// request refuses the same and no coin moves. The pure gates are checked here,
/// the game's screens are exercised, and the game's source is read for its guarded
/// doors and every place that spends or pays coin.
/// </summary>
public static class FightCommerceSelfTest
{
    /// <summary>
    /// Answers the trade screen with one counter the test chose, whatever merchant is asked, so the
    /// screen scenario controls exactly what Explain text the screen is given.
    /// </summary>
    private sealed class FixedCounter : IShopLink
    {
        /// <summary>
        /// Built once in the constructor and handed out unchanged by every CounterOf call.
        /// </summary>
        private readonly ServedCounter _counter;
        public FixedCounter(string explain)
        {
            // Empty Goods and Left arrays give a counter with nothing on its shelf, so the only
            // thing that tells the two screen cases apart is the Explain text.
            _counter = new ServedCounter { Goods = Array.Empty<ItemDefinition>(), Left = Array.Empty<short>(), Explain = explain, Retry = false };
        }

        public ServedCounter CounterOf(Villager merchant) => _counter;
        /// <summary>
        /// Asking does nothing: the answer is already fixed, so nothing is ever waiting to arrive.
        /// </summary>
        public void Ask(Villager merchant) { }

        // The test answers through its own counter (CounterOf), never through a
        // basket.
        public bool SendBasket(Villager merchant, List<TradeSell> sells, List<TradeBuy> buys) => false;
    }

    /// <summary>
    /// Runs every scenario in order and returns how many failed, zero when all pass; a scenario
    /// that throws counts as one failure and the later scenarios still run.
    /// </summary>
    public static int Run()
    {
        // Resolved once up front; only the two source-reading scenarios use it, so a missing tree
        // fails those two and leaves the behavioural ones to pass or fail on their own.
        var root = SourceRoot();
        int failures = 0;

        failures += Check("THE QUESTION AND THE WORDS: a player nothing holds is not held; Player.FightHolds is the probe's answer at the moment it is asked (a fight that begins holds the very next press, one that ends lets go); the refusal is \"NOT NOW - THE FIGHT IS ON\", the bag's NOT NOW with the reason after it", () =>
        {
            // A fresh player has no probe, and the first check pins that a missing probe means the
            // player is not held.
            var player = new Player();
            if (player.FightHolds) return Say("    a player with no probe is held by a fight");
            bool on = false;
            // The lambda captures the local on, so flipping on after this line changes what
            // FightHolds reports; a value copied when the probe was set would fail the third and
            // fourth checks.
            player.FightProbe = () => on;
            if (player.FightHolds) return Say("    the probe said no and the player is held");
            on = true;
            if (!player.FightHolds) return Say("    the probe said yes and the player is not held (the answer must be asked for at the moment of use)");
            on = false;
            if (player.FightHolds) return Say("    the fight is over and the player is still held");
            return true;
        });

        failures += Check("EVERY SCRIPTED FIGHT HOLDS: the road's ambush (and the drive to it), the raid, PAYBACK's camp, entrance and chief (and its talk, briefing and walks), the vigil at the wreck (and the wreck's scenes), a world boss's fight - the captain's, and an ally's (an ally plays the captain's fight on the shared world's phase) - hold the player; a free stretch of the story, a story finished and a body underground do not", () =>
        {
            // Each case carries a name for the message, the story facts, and the flag Holds takes
            // as its second argument; the ally's case has empty facts and sets only that flag,
            // showing the flag holds by itself.
            var holds = new (string Name, StoryFacts Facts, bool Parallel)[]
            {
                ("the ambush", new StoryFacts { Journey = JourneyStage.Fight }, false),
                ("the drive to the ambush", new StoryFacts { Journey = JourneyStage.Drive }, false),
                ("the song after the ambush", new StoryFacts { Aftermath = true }, false),
                ("the raid", new StoryFacts { RaidHolds = true }, false),
                ("PAYBACK's camp", new StoryFacts { Payback = PaybackStage.Camp }, false),
                ("PAYBACK's chief's entrance", new StoryFacts { Payback = PaybackStage.Entrance }, false),
                ("PAYBACK's chief", new StoryFacts { Payback = PaybackStage.Boss }, false),
                ("PAYBACK's briefing", new StoryFacts { Payback = PaybackStage.Briefing }, false),
                ("the vigil", new StoryFacts { Vigil = true }, false),
                ("the wreck's briefing", new StoryFacts { Incident = IncidentStage.Briefing }, false),
                ("a world boss's fight (the captain's)", new StoryFacts { WorldBoss = true }, false),
                ("a world boss's fight (an ally's)", new StoryFacts { }, true),
            };
            // Stops at the first case that does not hold and names it; the remaining cases are not
            // tried.
            foreach (var case_ in holds)
                if (!FightCommerce.Holds(case_.Facts, case_.Parallel)) return Say($"    {case_.Name} does not hold the player");
            // The free stretches of the story, and every story done.
            var free = new (string Name, StoryFacts Facts)[]
            {
                ("a story doing nothing", new StoryFacts()),
                ("BACK ON YOUR FEET done", new StoryFacts { Journey = JourneyStage.Done }),
                ("PAYBACK done", new StoryFacts { Payback = PaybackStage.Done }),
                ("PAYBACK's walk home", new StoryFacts { Payback = PaybackStage.Homeward }),
                ("a free stretch (the flax, the wood)", new StoryFacts { FreeStretch = true }),
                ("underground, whatever the story says", new StoryFacts { Away = true, Payback = PaybackStage.Camp }),
            };
            // Every free case passes false for the flag, so only the facts decide. The underground
            // case also sets PaybackStage.Camp, which holds on its own in the list above, so it
            // shows Away overrides a holding stage.
            foreach (var case_ in free)
                if (FightCommerce.Holds(case_.Facts, false)) return Say($"    {case_.Name} holds the player");
            return true;
        });

        failures += Check("A COUNTER: with a fight on, TradeScreen.Buy refuses (FightIsOn) before the shelf is asked or the purse touched, and TradeScreen.Sell takes nothing and pays nothing; the very same purchase and the very same sale go through when no fight is on", () =>
        {
            // A folder under the build output with a fresh GUID name keeps this scenario's item
            // database apart from the others and from earlier runs; the finally block removes it,
            // and a failed delete is swallowed so it cannot replace the scenario's own result.
            var dir = Path.Combine(AppContext.BaseDirectory, "fight-commerce-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Builds the item database, the merchant's counters and a merchant with a
                // four-item stock; see Counter.
                var (db, counters, villager) = Counter(dir);
                var player = new Player();
                player.GiveCoins(1000);
                // The purse is read back instead of being assumed to be 1000, so a player who
                // starts with some coin does not break the sums below.
                int start = player.Coins;
                bool fight = true;
                player.FightProbe = () => fight;
                // A null count becomes -1, so a missing slot and an empty one both fall under the
                // check below 1; with nothing on slot 0 the scenario could not show an unmoved
                // shelf, so it fails early.
                var left = counters.Left(villager, 0);
                int stockedLeft = left ?? -1;
                if (stockedLeft < 1) return Say($"    the probe shelf holds {stockedLeft}");
                // A clone of the second chair goes into the bag so there is something to sell; the
                // same reference is later checked with Contains to tell kept from sold.
                var chosen = db.Find("fc_chair_1")!.Clone();
                player.Inventory.TryAdd(chosen);
                // In a fight Buy must answer FightIsOn and hand back no item; bought and price are
                // reused by the second, unheld purchase.
                var refused = TradeScreen.Buy(player, counters, villager, 0, out var bought, out int price);
                if (refused != TradeScreen.Purchase.FightIsOn || bought != null) return Say($"    a purchase in a fight came out {refused}");
                left = counters.Left(villager, 0);
                // Purse and shelf must both be exactly as they were, so the refusal has to come
                // before any coin or stock moves.
                if (player.Coins != start || left != stockedLeft) return Say($"    a purchase in a fight moved the purse ({player.Coins}) or the shelf ({counters.Left(villager, 0)} of {stockedLeft})");
                // Sell returns how many it took; 0, an unchanged purse and the chair still in the
                // bag together mean nothing moved.
                int sold = TradeScreen.Sell(player, chosen, 1);
                if (sold != 0 || player.Coins != start || !player.Inventory.Contains(chosen)) return Say($"    a sale in a fight sold {sold}, the purse is {player.Coins}, the heirloom {(player.Inventory.Contains(chosen) ? "kept" : "gone")}");
                fight = false;
                // With the flag off the same call on slot 0 must buy: the purse drops by exactly
                // the reported price and the shelf by one. For example, with start 1000 and a
                // price of 41 the purse must read 959 and a shelf of 4 must read 3.
                var wanted = TradeScreen.Buy(player, counters, villager, 0, out bought, out price);
                if (wanted != TradeScreen.Purchase.Bought || bought == null || player.Coins != start - price || counters.Left(villager, 0) != stockedLeft - 1)
                    return Say($"    with no fight the same purchase came out {wanted}, the purse is {player.Coins} (wanted {start - price}), the shelf {counters.Left(villager, 0)}");
                // The buyback is read before selling, while the chair is still held, so the
                // expected purse is start - price + back; with start 1000, price 41 and back 20
                // that is 979.
                int back = TradeScreen.BuybackOf(chosen);
                sold = TradeScreen.Sell(player, chosen, 1);
                if (sold != 1 || player.Coins != start - price + back || player.Inventory.Contains(chosen))
                    return Say($"    with no fight the same sale sold {sold} and the purse is {player.Coins}");
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });

        // Drives the screen's own basket path through SettleForChecks, not the static Buy and
        // Sell, so the screen's note and basket state are checked as well as the purse.
        failures += Check("A BASKET ON THE SCREEN: SETTLE UP in a fight settles nothing - no sale, no purchase, the basket let go and the counter saying the words; with no fight the same basket is settled and the counter says what was bought", () =>
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "fight-commerce-" + Guid.NewGuid().ToString("N"));
            try
            {
                var (db, _, villager) = Counter(dir);
                // A real TradeScreen drawing through a fresh UiRenderer, built on the same
                // database as the chair it is asked to settle.
                var screen = new TradeScreen(new Rendering.Widgets(new UiRenderer()), db);
                var player = new Player();
                player.GiveCoins(1000);
                int start = player.Coins;
                bool fight = true;
                player.FightProbe = () => fight;
                var chair = db.Find("fc_chair_1")!.Clone();
                player.Inventory.TryAdd(chair);
                screen.Open(villager);
                // Settles a basket of one chair sold and one item from slot 0 bought; in a fight
                // the purse and bag must stay as they were, the basket must be emptied and the
                // note must carry the refusal.
                screen.SettleForChecks(player, [(chair, 1)], [(0, 1)]);
                if (player.Coins != start || !player.Inventory.Contains(chair) || screen.SellingForChecks.Count != 0)
                    return Say($"    SETTLE UP in a fight moved the purse ({player.Coins}) or the bag, or kept the basket");
                if (screen.NoteForChecks != "NOT NOW - THE FIGHT IS ON")
                    return Say($"    the counter says '{screen.NoteForChecks}' in a fight");
                fight = false;
                // The basket is passed again because the refused settle emptied it; now the note
                // reports one bought and one sold, and the chair has left the bag.
                screen.SettleForChecks(player, [(chair, 1)], [(0, 1)]);
                if (screen.NoteForChecks != "BOUGHT 1, SOLD 1." || player.Inventory.Contains(chair))
                    return Say($"    with no fight the same basket says '{screen.NoteForChecks}' and the heirloom is {(player.Inventory.Contains(chair) ? "kept" : "gone")}");
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });

        failures += Check("A HOME: with a fight on, HomeKeeper.Buy makes no deed and asks nothing of the purse, and HomeKeeper.Sell keeps the deed and pays nothing - both say the words; the same house is bought and sold when no fight is on", () =>
        {
            var keeper = new HomeKeeper(new VoxelWorld(null, 4242));
            string file = SettlementSource.StreetHomes[0];
            // The first street home's price comes from the structure library; with no price
            // neither purchase nor sale could move the purse, so the scenario fails rather than
            // passing without having tested anything.
            int price = StructureLibrary.Find(file)?.Price ?? 0;
            if (price <= 0) return Say($"    {file} carries no price");
            // The sign's first two numbers, 100 and 200, are the same pair Owns is asked about
            // throughout the scenario.
            var sign = new HomeSignFeature(file, 100, 200, 104, 200, 40, 1, 0, 0, true);
            var player = new Player { Position = Vector3.Zero };
            // Three times the price leaves room for the purchase with coin to spare, so a refusal
            // can only come from the fight and not from a short purse.
            player.GiveCoins(price * 3);
            int start = player.Coins;
            bool fight = true;
            player.FightProbe = () => fight;
            string said = "";
            // Announce keeps only the last line heard in said.
            keeper.Announce += line => said = line;
            if (keeper.Buy(player, sign) || keeper.Owns(100, 200) || player.Coins != start || said != "NOT NOW - THE FIGHT IS ON")
                return Say($"    a house bought in a fight: owned {keeper.Owns(100, 200)}, purse {player.Coins} of {start}, said '{said}'");
            fight = false;
            if (!keeper.Buy(player, sign) || !keeper.Owns(100, 200) || player.Coins != start - price)
                return Say($"    with no fight the same house was not bought ({player.Coins} of {start - price})");
            // DeedFor gives the deed the keeper made for this sign; Sell is handed the deed, not
            // the sign.
            var deed = keeper.DeedFor(sign)!;
            // The purse after the purchase is the baseline for the sale; said is cleared next so
            // the refused purchase's words cannot count for the refused sale.
            int bought = player.Coins;
            fight = true;
            said = "";
            if (keeper.Sell(player, deed) || !keeper.Owns(100, 200) || player.Coins != bought || said != "NOT NOW - THE FIGHT IS ON")
                return Say($"    a house sold in a fight: owned {keeper.Owns(100, 200)}, purse {player.Coins} of {bought}, said '{said}'");
            fight = false;
            // The sale's payout is not pinned to a sum; the check only needs the plot no longer
            // owned and the purse larger than before.
            if (!keeper.Sell(player, deed) || keeper.Owns(100, 200) || player.Coins <= bought)
                return Say("    with no fight the same house was not sold");
            return true;
        });

        failures += Check("A LESSON: with a fight on, Trainings.Teach refuses (FightIsOn) before anything is asked of the purse, the character learns nothing, and the person says the words - as the bench request the server runs answers NOT NOW with them; the same lesson is taught when no fight is on", () =>
        {
            // Picks the axe lesson from the full list by the id Trainings.For gives; First throws
            // if none matches, and Check reports that as a failure.
            var offer = Trainings.All.First(o => o.Id == Trainings.For(ForgeWeaponKind.Axe));
            var player = new Player();
            player.GiveCoins(2000);
            int start = player.Coins;
            bool fight = true;
            player.FightProbe = () => fight;
            // The same 1 goes to every Teach call here and below, so the only thing that changes
            // between refusal and success is the flag.
            var refused = Trainings.Teach(player, offer, 1);
            if (refused != Lesson.FightIsOn || player.Coins != start || player.KnowsTraining(offer.Id))
                return Say($"    a lesson in a fight came out {refused}, purse {player.Coins} of {start}, learnt {player.KnowsTraining(offer.Id)}");
            // LessonSays turns the FightIsOn outcome into the line the person speaks.
            if (BenchRequests.LessonSays(refused, offer, player) != "NOT NOW - THE FIGHT IS ON")
                return Say("    the person does not say the words");
            // The bench request path must give the same refusal as an outcome and a line, with
            // purse and learning still untouched after both refusals.
            var made = BenchRequests.Teach(player, offer.Id, "blacksmith", 1);
            if (made.Outcome != ItemOutcome.NotNow || made.Line != "NOT NOW - THE FIGHT IS ON" || player.Coins != start || player.KnowsTraining(offer.Id))
                return Say($"    the bench request in a fight came out {made.Outcome} '{made.Line}', purse {player.Coins} of {start}");
            fight = false;
            var taught = Trainings.Teach(player, offer, 1);
            // With the flag off the lesson is taught and costs exactly offer.Price; with 2000 in
            // hand and a price of 150 the purse must read 1850.
            if (taught != Lesson.Taught || !player.KnowsTraining(offer.Id) || player.Coins != start - offer.Price)
                return Say($"    with no fight the same lesson came out {taught}, purse {player.Coins}");
            return true;
        });

        failures += Check("A FARE: with a fight on, TravelKeeper.Pay refuses - the purse is not asked, the balloonist says the words; the same fare is paid when no fight is on", () =>
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "fight-commerce-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The keeper is built from a terrain generator seeded 771 and an NPC type database
                // in this scenario's own temporary folder.
                var voyage = new TravelKeeper(new TerrainGenerator(771), new NpcTypeDatabase(dir));
                var player = new Player();
                // Thirty coins cover one fare; the paid case below expects exactly ten to leave
                // the purse, so 30 becomes 20.
                player.GiveCoins(30);
                int start = player.Coins;
                bool fight = true;
                player.FightProbe = () => fight;
                string said = "";
                voyage.Announce += line => said = line;
                if (voyage.Pay(player) || player.Coins != start || said != "NOT NOW - THE FIGHT IS ON")
                    return Say($"    a fare paid in a fight: purse {player.Coins} of {start}, said '{said}'");
                fight = false;
                if (!voyage.Pay(player) || player.Coins != start - 10)
                    return Say($"    with no fight the same fare was not paid ({player.Coins} of {start - 10})");
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });

        failures += Check("THE SCREENS SAY IT: the words are on the screen a player is looking at, not floating over a head behind it - a counter the server shut says them as its headline (and not 'THE COUNTER IS BARE'; a counter that really is bare still says that), the deed card says them in its standing chip until it is opened again, the properties tab in its hint line until it is opened again", () =>
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "fight-commerce-" + Guid.NewGuid().ToString("N"));
            try
            {
                var ui = new UiRenderer();
                var widgets = new Rendering.Widgets(ui);
                var (db, _, villager) = Counter(dir);
                // Draws one frame at 1920 by 1080 and returns every text the renderer took, joined
                // with ' | ', so a single Contains test covers the whole screen.
                string Screen(Action draw)
                {
                    ui.Begin(1920, 1080);
                    // The pointer at (-1, -1) is off the screen, so no widget is drawn as hovered.
                    widgets.BeginFrame(new Vector2(-1, -1));
                    draw();
                    return string.Join(" | ", PhysicsSelfTest.ReadBack(ui).Select(w => w.Text));
                }
                // The merchant's counter the server shut: the words are its headline.
                var player = new Player();
                // A counter whose Explain is the refusal must show it and must not fall back to
                // the bare-counter headline.
                var screen = new TradeScreen(widgets, db) { Link = new FixedCounter("NOT NOW - THE FIGHT IS ON") };
                screen.Open(villager);
                string said = Screen(() => screen.Draw(1920, 1080, player));
                if (!said.Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal) || said.Contains("THE COUNTER IS BARE", StringComparison.Ordinal))
                    return Say("    a counter shut by a fight does not say so: " + said);
                // The converse case: any other Explain still reads THE COUNTER IS BARE and never
                // the refusal.
                var bare = new TradeScreen(widgets, db) { Link = new FixedCounter("THEY KEEP NO COUNTER") };
                bare.Open(villager);
                said = Screen(() => bare.Draw(1920, 1080, player));
                if (!said.Contains("THE COUNTER IS BARE", StringComparison.Ordinal) || said.Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal))
                    return Say("    a bare counter is told as shut by a fight: " + said);
                // The deed card: the words stand in its chip until the screen is
                // opened again.
                var sign = new HomeSignFeature(SettlementSource.StreetHomes[0], 100, 200, 104, 200, 40, 1, 0, 0, true);
                var card = new HomeDeedScreen(widgets);
                // Opened for a plot that is not owned, priced 1250 with 5000 coins in hand;
                // nothing has refused yet, so the words must be absent.
                card.Open(sign, 1250, owned: false, coins: 5000);
                if (Screen(() => card.Draw(1920, 1080)).Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal))
                    return Say("    the deed card says the words before a fight refused anything");
                // Say is how the card is told of a refusal; both the drawn chip and NoteForChecks
                // must carry the words afterwards.
                card.Say("NOT NOW - THE FIGHT IS ON");
                if (!Screen(() => card.Draw(1920, 1080)).Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal) || card.NoteForChecks != "NOT NOW - THE FIGHT IS ON")
                    return Say("    the deed card does not say the words it was told to");
                // Opening the card again must clear the note.
                card.Open(sign, 1250, owned: false, coins: 5000);
                if (Screen(() => card.Draw(1920, 1080)).Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal))
                    return Say("    the deed card still says the words when it is opened again");
                // The properties tab: its hint line shows the words until the tab is
                // opened again.
                var keeper = new HomeKeeper(new VoxelWorld(null, 4242));
                var owner = new Player();
                owner.GiveCoins(5000);
                // The owner has no probe, so the purchase goes through and the properties tab has
                // one deed to list.
                keeper.Buy(owner, sign);
                var office = new PropertiesScreen(widgets);
                // Each deed is paired with a place name and a region name for display, and the tab
                // is given the owner's purse.
                office.Open(keeper.Deeds.Select(d => (d, "Testholm", "Plains")), owner.Coins);
                if (Screen(() => office.Draw(1920, 1080)).Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal))
                    return Say("    the properties tab says the words before a fight refused anything");
                office.Say("NOT NOW - THE FIGHT IS ON");
                if (!Screen(() => office.Draw(1920, 1080)).Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal))
                    return Say("    the properties tab does not say the words it was told to");
                office.Open(keeper.Deeds.Select(d => (d, "Testholm", "Plains")), owner.Coins);
                if (Screen(() => office.Draw(1920, 1080)).Contains("NOT NOW - THE FIGHT IS ON", StringComparison.Ordinal))
                    return Say("    the properties tab still says the words when it is opened again");
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });

        failures += Check("THE GAME'S DOORS: what no pure rule can guard is guarded where it is pressed - the counter (from a conversation and from T), the properties tab's SELL, the deed card's PURCHASE, MANAGE and name, the home forge's DONE, and a lesson pressed in a conversation; SET RESPAWN is no commerce and is not guarded; a fight begun behind a counter or the home forge shuts it; the player is given the question with every world", () =>
        {
            // Every read goes through Source, so files saved with CRLF still match the hooks,
            // which carry no carriage returns.
            string game = Source(root, "Core", "Game.cs");
            string dialogue = Source(root, "Core", "DialogueScreen.cs");
            string fights = Source(root, "Core", "GameFightCommerce.cs");
            string onlineItems = Source(root, "Core", "GameOnlineItems.cs");
            // Guards searches the hook's line and the ten after it for the guard; a guard placed
            // further down or a renamed hook fails with the given reason.
            if (!Guards(game, "_dialogue.TradeRequested += merchant =>", "if (FightRefuses()) return;", "a counter opens from a conversation in a fight"))
                return false;
            // With lines set to 1 the guard must sit on the hook's line or the one right after it.
            if (!Guards(game, "&& tradeWith.Trades", "!FightRefuses()", "T opens the counter in a fight", lines: 1))
                return false;
            if (!Guards(game, "_properties.SellRequested += deed =>", "if (FightRefusesInTheOffice()) return;", "a house is sold from the properties tab in a fight"))
                return false;
            if (!Guards(game, "_deed.ManageRequested += sign =>", "if (FightRefusesOnTheCard()) return;", "the home forge opens in a fight"))
                return false;
            if (!Guards(game, "_homeForge.Finished += (deed, arranged) =>", "if (FightRefuses()) { CloseScreen(); return; }", "the home forge's DONE furnishes in a fight"))
                return false;
            if (!Guards(game, "_deed.PurchaseRequested += sign =>", "if (FightRefusesOnTheCard()) return;", "a house is bought from its card in a fight"))
                return false;
            if (!Guards(game, "_deed.RenameRequested += name =>", "if (FightRefusesOnTheCard(reopen: sign)) return;", "a house is named in a fight"))
                return false;
            // SET RESPAWN is the house's own book, no coin: guarding it would be a bug.
            if (!Unguarded(game, "_deed.RespawnRequested += sign =>", "FightRefuses", "SET RESPAWN is not commerce and is guarded", lines: 8))
                return false;
            // The pinned texts include their leading spaces, so the TickFightCommerce call must
            // sit at exactly that indentation to match.
            if (!Pins(game,
                ("_player.FightProbe = () => ScriptedFightOn;", "the player is not given the question with the world"),
                ("            TickFightCommerce();", "a fight begun behind a counter does not shut it")))
                return false;
            // These pins fix the game's answer as the story facts plus whether a world boss is
            // set, the three screens counted as shops, and the close and the words used when a
            // fight starts while one of them is open.
            if (!Pins(fights,
                ("private bool ScriptedFightOn => FightCommerce.Holds(StoryFactsNow(), _worldBoss is not null);", "the game's question is not the story's scene or a world boss's fight"),
                ("private static bool IsAShop(Screen screen) => screen is Screen.Trade or Screen.HomeForge or Screen.Homestead;", "the shops are not the counter, the home forge and the land screen"),
                ("if (!IsAShop(_screen) || !ScriptedFightOn) return;", "a shop is shut with no fight on, or not shut in one"),
                ("CloseScreen();", "a shop is not closed"),
                ("        _deed.Say(FightCommerce.Words);", "the deed card does not say the words on itself"),
                ("        _properties.Say(FightCommerce.Words);", "the properties tab does not say the words on itself")))
                return false;
            // Learn must read FightHolds within six lines of its own signature.
            if (!Guards(dialogue, "private void Learn(Villager villager, TrainingOffer offer)", "if (player.FightHolds)", "a lesson is pressed in a fight", lines: 6))
                return false;
            // Ordered compares first occurrences, so the fight check has to come before the first
            // call that asks the server.
            if (!Ordered(dialogue, "if (player.FightHolds)", "AskTheServer?.Invoke(villager, offer)",
                "the server is asked for a lesson before the fight is"))
                return false;
            // Online, a counter refused as not now shows the server's explanation when there is
            // one and plain NOT NOW otherwise.
            if (!Pins(onlineItems,
                ("CounterOutcome.NotNow => heard.Explain.Length > 0 ? heard.Explain : \"NOT NOW\"", "a counter shut by a fight does not say so")))
                return false;
            return true;
        });

        failures += Check("EVERY COIN DOOR IS KNOWN: each place in the tree that spends coin (TrySpend) or pays it out (GiveCoins) is listed - the four rules that sell are gated and ask Player.FightHolds, the rest are named as no commerce (a reward, a refund, a grave, the Gamemaker's grant, a craftsman's wages) - and a new one, or a new call in an old one, fails here until it is gated or named", () =>
        {
            // Each key is a path under src with forward slashes; the tuple is the exact TrySpend
            // count, the exact GiveCoins count, the least number of .FightHolds reads, and the
            // reason quoted in messages.
            var allowed = new Dictionary<string, (int Spends, int Pays, int FightChecks, string Why)>
            {
                ["Belnozo/Core/TradeScreen.cs"] = (1, 1, 3, "GATED: Buy, Sell and the basket's settling"),
                ["Belnozo/Entities/HomeKeeper.cs"] = (1, 1, 2, "GATED: Buy and Sell"),
                ["Belnozo/Items/Training.cs"] = (1, 0, 1, "GATED: Teach"),
                ["Belnozo/Items/LandDeeds.cs"] = (1, 0, 1, "GATED: Buy - a land deed (HOMESTEADS HR68), bought off a mayor's dialogue line by the game and by the server alike"),
                ["Belnozo/Core/HomesteadOffice.Hire.cs"] = (1, 1, 1, "GATED: Hire - a balloonist hired at the Property Desk for the book's BalloonHire (HOMESTEADS HR57), by the game and by the server alike; the one GiveCoins is the hire taken back (a write that failed)"),
                ["Belnozo/Entities/TravelKeeper.cs"] = (1, 0, 1, "GATED: Pay"),
                ["Belnozo/Items/Storage.cs"] = (1, 0, 1, "GATED: Vault.TryBuyRow - a row of the banks vault (storage-system-spec), bought by the game and by the server alike"),
                ["Belnozo/Items/StorageRules.cs"] = (1, 1, 2, "GATED: BuyRow and BuyChest - the tellers row and the carpenters chest, by the game and by the server alike; the one GiveCoins gives the price back when the bag took nothing"),
                ["Belnozo/Core/StorageShot.cs"] = (1, 1, 0, "a screenshot tool (--storageshot)"),
                ["Belnozo/Core/MayorRequests.cs"] = (1, 1, 1, "GATED: the mayor's desk - Commit and BuyTier ask Player.FightHolds in their gate before a purse is looked at; the one GiveCoins gives a coin back when the keeper refuses a record it said it would keep"),
                ["Belnozo.Server/ServerHomes.cs"] = (0, 1, 0, "the refund of a house the claim refused, inside the gated Buy"),
                ["Belnozo.Server/ServerTravel.cs"] = (0, 1, 0, "the fare returned to a flight called off, inside the gated Pay"),
                ["Belnozo/Core/Player.cs"] = (1, 2, 0, "the purse itself"),
                ["Belnozo/Core/BagRequests.cs"] = (1, 0, 0, "coin poured out onto the ground (the drop-dupe rule's)"),
                ["Belnozo/Core/Game.cs"] = (1, 1, 0, "the coin dropped from the bag, and the craftsman's wages"),
                ["Belnozo/Entities/GraveRules.cs"] = (1, 1, 0, "the grave: its rules, shared by the game and the server"),
                ["Belnozo/Core/Intro/GameIntro.cs"] = (1, 0, 0, "a new game's empty purse"),
                ["Belnozo/Core/DialogueShot.cs"] = (1, 1, 0, "a screenshot tool"),
                ["Belnozo/Core/FightCommerceShot.cs"] = (2, 4, 0, "a screenshot tool"),
                ["Belnozo/Core/TradeShot.cs"] = (1, 1, 0, "a screenshot tool (the merchant's counter, --tradeshot)"),
                ["Belnozo/Core/GameAreaClearing.cs"] = (0, 1, 0, "a cleared area's reward"),
                ["Belnozo/Core/Intro/GameShore.cs"] = (0, 1, 0, "a quest's reward"),
                ["Belnozo/Core/UpdateNotes.cs"] = (0, 1, 0, "the update gift"),
                ["Belnozo/Entities/AchievementKeeper.cs"] = (0, 1, 0, "an achievement's reward"),
                ["Belnozo/Entities/EntityManager.cs"] = (0, 1, 0, "a coin picked up off the ground"),
                ["Belnozo/Entities/TownBoardKeeper.cs"] = (0, 1, 0, "a job handed in: wages for a work order"),
                ["Belnozo/Core/MayorCollect.cs"] = (0, 1, 1, "GATED: Collect - the mayor's taxes paid out of the chest, refused in a fight"),
                ["Belnozo.Server/AdminActions.cs"] = (0, 1, 0, "the Gamemaker's grant"),
                ["Belnozo.Server/GameHost.Admin.cs"] = (0, 2, 0, "the Gamemaker's grant"),
                ["Belnozo.Server/Characters.cs"] = (1, 0, 0, "a new character's empty purse"),
                ["Belnozo.Server/ServerJobs.cs"] = (0, 1, 0, "a craftsman's shift pay: wages"),
                ["Belnozo.Server/ServerMayoralty.cs"] = (1, 1, 1, "GATED: the mayor's desk online - Answer asks Session.FightHolds (and the dead, and the scene) before the office is asked; the one TrySpend and GiveCoins put a purse back when a change could not be written down"),
                ["Belnozo.Server/ServerMayoralty.Seats.cs"] = (1, 1, 0, "the coin a mayor is owed for a seat they lost, paid at once or at their next sign-in (a term's wages, no sale); the TrySpend takes it back if the write that goes with it fails"),
                ["Belnozo.Server/ServerPois.cs"] = (0, 1, 0, "a camp's reward"),
                ["Belnozo.Server/ServerStory.cs"] = (0, 1, 0, "a quest's reward"),
                ["Belnozo.Server/ServerWorldBoss.cs"] = (0, 1, 0, "a fight's reward"),
                ["Belnozo.Server/ServerWorldBoss.Group.cs"] = (0, 1, 0, "a fight's reward"),
            };
            // root is src/Belnozo, so this walks all of src. That is why the keys begin
            // "Belnozo/" or "Belnozo.Server/" and always use forward slashes, which the
            // Replace on the next lines ensures on Windows too.
            string root2 = Path.GetDirectoryName(root)!;
            // Holds only files that spend or pay at least once.
            var found = new Dictionary<string, (int Spends, int Pays, int FightChecks)>();
            foreach (string file in Directory.EnumerateFiles(root2, "*.cs", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(root2, file).Replace('\\', '/');
                // Build output under obj, any path naming SelfTest (this file included) and
                // anything under Staging are left out of the count.
                if (rel.Contains("/obj/", StringComparison.Ordinal) || rel.Contains("SelfTest", StringComparison.Ordinal) || rel.Contains("/Staging", StringComparison.Ordinal)) continue;
                // Line comments are removed first, so a call that is only mentioned in a //
                // comment is not counted.
                string text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), @"//[^\n]*", "");
                // The \b keeps longer names that end in TrySpend from matching, and the ( keeps
                // bare mentions of the word from matching.
                int spends = System.Text.RegularExpressions.Regex.Matches(text, @"\bTrySpend\(").Count;
                int pays = System.Text.RegularExpressions.Regex.Matches(text, @"\bGiveCoins\(").Count;
                if (spends + pays == 0) continue;
                // The fight count matches .FightHolds on any receiver, player or session; a file
                // that spends or pays but never asks is stored with zero.
                found[rel] = (spends, pays, System.Text.RegularExpressions.Regex.Matches(text, @"\.FightHolds\b").Count);
            }
            // Sorted ordinally, so the first failure reported is the same on every machine.
            foreach (var (rel, counts) in found.OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                // A file that is not listed fails at once; for example, a new file with one
                // GiveCoins would be found as (0, 1, 0) and stop here.
                if (!allowed.TryGetValue(rel, out var expect)) return Say($"    {rel} spends or pays coin ({counts.Spends} TrySpend, {counts.Pays} GiveCoins) and is not on the list: gate it with Player.FightHolds / Session.FightHolds, or name it here as no commerce");
                // Counts must match exactly, so a call removed fails as surely as one added: a
                // file listed as (1, 1) and found as (1, 2) fails.
                if (counts.Spends != expect.Spends || counts.Pays != expect.Pays) return Say($"    {rel} spends or pays coin in a different number of places ({counts.Spends} TrySpend, {counts.Pays} GiveCoins; listed {expect.Spends}, {expect.Pays} - {expect.Why}): a new door for coin - gate it or name it");
                // Fight reads are a floor: more reads than listed pass, fewer fail.
                if (counts.FightChecks < expect.FightChecks) return Say($"    {rel} asks the fight question {counts.FightChecks} times, not the {expect.FightChecks} its coin doors need ({expect.Why})");
            }
            // The reverse pass: a listed file that is no longer found spending or paying fails,
            // which keeps dead entries off the list; a deleted file ends up here too.
            foreach (var (rel, expect) in allowed)
                if (!found.ContainsKey(rel)) return Say($"    {rel} is on the list of coin doors and spends and pays none any more ({expect.Why}): take it off");
            return true;
        });

        return failures;
    }

    /// <summary>
    /// Makes an item database in dir with four asset chairs and a furnishings merchant whose stock
    /// of four has Rotates off, and returns the database, counters built on it, and the merchant.
    /// </summary>
    private static (ItemDatabase Db, MerchantCounters Counters, Villager Merchant) Counter(string dir)
    {
        // Loaded first, then the four chairs are saved into it.
        var db = new ItemDatabase(dir);
        db.Load();
        // Ids run fc_chair_0 to fc_chair_3 and prices 40 to 43 as i goes from 0 to 3; the
        // scenarios use fc_chair_1, priced 41.
        for (int i = 0; i < 4; i++)
            db.Save(new ItemDefinition { Id = $"fc_chair_{i}", Name = $"Chair {i}", Category = ItemCategory.Asset, Price = 40 + i });
        var blueprint = new NpcTypeBlueprint
        {
            Id = "fc_" + MerchantKind.Assets, Name = "furnishings seller",
            Merchant = new MerchantSpec { Kind = MerchantKind.Assets, StockSize = 4, Rotates = false }
        };
        // The merchant stands at (100, 200) and takes the blueprint's id as its type.
        var merchant = new Villager(blueprint, blueprint.Id, "Wynn", "Testing", (100, 200), Vector3.Zero, 0f);
        return (db, new MerchantCounters(db), merchant);
    }

    /// <summary>The first text must stand in the file before the second.</summary>
    private static bool Ordered(string source, string first, string second, string why)
    {
        // Both positions are first occurrences, found with ordinal comparison.
        int place = source.IndexOf(first, StringComparison.Ordinal);
        int other = source.IndexOf(second, StringComparison.Ordinal);
        // && binds tighter than ||, so Say runs only when a text is missing or the order is wrong,
        // and its false becomes the result.
        return place >= 0 && other >= 0 && place < other || Say($"    {why} ({first} before {second})");
    }

    /// <summary>
    /// Takes the text from the first occurrence of hook to the end of the line that is lines lines
    /// after it, and succeeds when guard appears anywhere in that span. A missing hook fails with
    /// its own message.
    /// </summary>
    private static bool Guards(string source, string hook, string guard, string why, int lines = 10)
    {
        int place = source.IndexOf(hook, StringComparison.Ordinal);
        if (place < 0) return Say("    the door is gone: " + hook);
        int from = place, newlines = 0, end;
        // When no newline is left, IndexOf gives -1, from becomes the length and the loop ends, so
        // a hook near the end only reads what remains.
        while (newlines <= lines && from < source.Length)
        {
            int next = source.IndexOf('\n', from);
            end = next < 0 ? source.Length : next + 1;
            from = end;
            newlines++;
        }
        return source[place..from].Contains(guard, StringComparison.Ordinal) || Say($"    {why} ({hook} ... {guard})");
    }

    /// <summary>
    /// The lines from a door's hook on (as many as Guards reads) must not contain
    /// the word.
    /// </summary>
    private static bool Unguarded(string source, string hook, string word, string why, int lines)
    {
        // Finds the same span as Guards, with the opposite test applied to it.
        int place = source.IndexOf(hook, StringComparison.Ordinal);
        if (place < 0) return Say("    the door is gone: " + hook);
        int from = place, newlines = 0, end;
        while (newlines <= lines && from < source.Length)
        {
            int next = source.IndexOf('\n', from);
            end = next < 0 ? source.Length : next + 1;
            from = end;
            newlines++;
        }
        // Succeeds only when word appears nowhere in the span; a missing hook fails rather than
        // passing quietly.
        return !source[place..from].Contains(word, StringComparison.Ordinal) || Say($"    {why} ({hook} ... {word})");
    }

    private static string SourceRoot()
    {
        // Walks up from the build output to the folder holding Belnozo.slnx. If none is found
        // it falls back to the working directory, and the reads of source files then throw. Check
        // reports that as a failure.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // The result is src/Belnozo under the solution folder, or ./src/Belnozo under the working
        // directory when no solution file was found.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>One file of the game's source, with no carriage return left to break a quoted hook (a file saved with CRLF never matches a quoted string).</summary>
    private static string Source(string root, params string[] parts) => File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

    /// <summary>Check the file carries every text it is pinned to hold.</summary>
    private static bool Pins(string source, params (string Needs, string Why)[] pins)
    {
        // Stops at the first missing text and prints its reason; later pins are not checked.
        foreach (var (Needs, Why) in pins)
            if (!source.Contains(Needs, StringComparison.Ordinal))
                return Say($"    {Why} ({Needs})");
        return true;
    }

    /// <summary>
    /// Returning false lets callers write return Say(...) or test || Say(...) and fail with a
    /// printed reason in one step.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Returns 1 for a failure and 0 for a pass so Run can add up the results.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        // An exception from the scenario prints its type and message and counts as a failure, so
        // one broken scenario does not stop the run.
        try { passed = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); passed = false; }
        // The reason lines a scenario prints through Say come before this summary line, because
        // the scenario has already run.
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }
}
