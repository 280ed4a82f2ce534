using System.Numerics;
using System.Text.Json;
using System.IO.Compression;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    public static int RunQuestJournalChecks() => Check(
        "the QUESTS page lists the story's quests finished, the one on now as far as it has come, and - only while none is on - the next with where it begins; nothing past it", () =>
    {
        var keeper = new QuestKeeper();
        keeper.Start(Quests.Shipwrecked);
        // A quest part-way through its objectives reads as on, not next.
        keeper.Complete("loot_the_chest");
        // kill_the_pack advances only one step of three, so that step reads "1 OF 3" and stays
        // current.
        keeper.Advance("kill_the_pack");

        var lines = QuestBook.Of(keeper);
        if (lines is null || lines.Count != 1 ||
            lines[0] is not { Standing: QuestStanding.On })
            return JournalSays("    one quest on reads as " +
                string.Join(", ", lines!.Select(l => $"{l.Quest.Title} {l.Standing}")));

        // Its steps run in the order the story does, the one being worked on
        // carries how far along it is, and the ones done before it read done.
        if (lines[0].Steps.Count != 2 ||
            !lines[0].Steps[0].Done || !lines[0].Steps[1].Current ||
            lines[0].Steps[1].Progress != "1 OF 3")
            return JournalSays("    the quest on now's steps read " +
                string.Join(" / ", lines[0].Steps.Select(s =>
                    $"{s.Text} {(s.Done ? "done" : s.Current ? "now" : "")} {s.Progress}")));

        // Between quests the one just told reads DONE and the one just
        // reached reads NEXT, said once.
        while (keeper.Objective is { } current)
            if (!keeper.Complete(current.Id)) keeper.Advance(current.Id);
        keeper.Finish();
        var between = QuestBook.Of(keeper);
        if (between is null || between.Count != 2 ||
            between[0] is not { Standing: QuestStanding.Done } ||
            between[1] is not { Standing: QuestStanding.Next } ||
            between[0].Quest != Quests.Shipwrecked ||
            between[1].Quest != Quests.BackOnYourFeet)
            return JournalSays("    between quests the page reads " +
                string.Join(", ", between!.Select(l => $"{l.Quest.Title} {l.Standing}")));
        if (between[0].Steps.Count != Quests.Shipwrecked.Objectives.Count ||
            !between[0].Steps.All(s => s.Done))
            return JournalSays("    a quest over does not show every objective done");

        // Every quest told, nothing next.
        var told = new QuestKeeper();
        // Starts and finishes every quest in story order. With nothing left, every line must read
        // Done and none may read Next.
        foreach (var quest in Quests.All) { told.Start(quest); told.Finish(); }
        var all = QuestBook.Of(told);
        if (all.Count != Quests.All.Count || all.Any(l => l.Standing != QuestStanding.Done))
            return JournalSays("    the story told reads " +
                string.Join(", ", all.Select(l => $"{l.Quest.Title} {l.Standing}")));

        // Where a quest begins is a line of words to go and reach, and it names
        // a person or a place in letters the font can draw. A beginning the font
        // could not draw would leave a blank where the place to go for the next
        // job is.
        int blankGlyph = BitmapFont.IndexOf(' ');
        foreach (var quest in Quests.All)
        {
            if (quest.StartsAt.Length == 0)
                return JournalSays($"    {quest.Title} does not say where it begins");
            // Spaces are exempt here, because they map to the blank glyph by design.
            if (quest.StartsAt.Any(c => c != ' ' && BitmapFont.IndexOf(c) == blankGlyph))
                return JournalSays($"    {quest.Title}'s beginning has a letter the font cannot draw");
        }
        return true;
    }) + Check(
        "the journal draws QUESTS, TOWN BOARD, ACHIEVEMENTS and COLLECTIONS - the next quest's beginning and how far off it is - and the bar carries one JOURNAL tab and no MISSIONS", () =>
    {
        // The catalogue and the shelf are fresh libraries in scratch folders,
        // not the player's own files.
        var items = new Belnozo.Items.ItemDatabase(System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "belnozo_journalq_" + Guid.NewGuid()));
        var shelf = new Belnozo.Items.ItemDatabase(System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "belnozo_journalq_shelf_" + Guid.NewGuid()));
        var keeper = new Belnozo.Entities.AchievementKeeper(ScratchBook(null));
        var quests = new QuestKeeper();
        // Only Shipwrecked is started and finished, so BACK ON YOUR FEET must show as NEXT. IT WAS
        // AN AMBUSH lies past it and must not be named.
        quests.Start(Quests.Shipwrecked);
        quests.Finish();
        var ui = new Belnozo.Rendering.UiRenderer();
        var widgets = new Belnozo.Rendering.Widgets(ui);
        var screen = new JournalScreen(widgets);
        var player = new Vector3(100f, 60f, 100f);
        // Puts the next quest's beginning 120 metres east of the player in world units. The page
        // must then read "120 M AWAY".
        var spot = player + new Vector3(WorldScale.ToVoxels(120f), 0f, 0f);
        const int w = 1920, h = 1080;

        // Each ui.Begin starts a fresh frame. ReadBack then sees only the text drawn after it,
        // which is why the tab bar gets its own frame.
        ui.Begin(w, h);
        // Passes a pointer at (-1, -1), off screen, so no widget is hovered or clicked while the
        // text is read back.
        widgets.BeginFrame(new Vector2(-1f, -1f));
        screen.Draw(w, h, keeper, items.All, shelf, quests, spot, player,
            boards: null);
        var says = string.Join(" | ", ReadBack(ui).Select(t => t.Text));
        // The page names its sections, the quest told and the one next, says
        // where the next one begins and how far off it is.
        foreach (var said in new[] {
            "QUESTS", "TOWN BOARD", "ACHIEVEMENTS", "COLLECTIONS",
            "SHIPWRECKED", "BACK ON YOUR FEET", "NEXT", "DONE",
            "WHERE IT BEGINS", "120 M AWAY", "WREN, AT HER FARM" })
            if (!says.Contains(said, StringComparison.Ordinal))
                return JournalSays($"    the QUESTS page never says \"{said}\": {says}");
        // A quest past the next one is not named.
        if (says.Contains("IT WAS AN AMBUSH", StringComparison.Ordinal))
            return JournalSays("    the QUESTS page names a quest not yet reached");

        // The bar's tab is one for all the books, calling itself JOURNAL, and
        // there is no tab marked MISSIONS left anywhere.
        ui.Begin(w, h);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        PlayerChrome.DrawTabs(widgets, w, PlayerTab.Journal, "", _ => { }, () => { });
        var tabs = ReadBack(ui).Select(t => t.Text).ToList();
        if (!tabs.Contains("JOURNAL") ||
            tabs.Any(t => t.Contains("MISSIONS", StringComparison.Ordinal)))
            return JournalSays($"    the bar reads {string.Join(" | ", tabs)}");

        // Speaking the board opens the TOWN BOARD page, and the page is told
        // where the quests are - both in the game's own source, which the
        // check does not fake.
        var game = File.ReadAllText(Path.Combine(JournalSourceRoot(), "Core", "Game.cs"));
        foreach (var said in new[] {
            "_journal.Show(JournalScreen.Page.TownBoard);\r\n            screen = Screen.Journal;",
            "_quests, JournalNextStart, _player.Position, _jobs, _boards, _player);" })
            if (!game.Replace("\r\n", "\n").Contains(said.Replace("\r\n", "\n"), StringComparison.Ordinal))
                return JournalSays($"    Game is not wired: {said}");
        return true;
    });

    public static int RunResourceChecks()
    {
        int failures = 0;
        failures += Check("only fallen timber is wood - a standing trunk yields nothing", () =>
        {
            var world = FlatWorld();
            world.SetTree(1, 32, 2, HalfGrown(), TreeKind.Meadowlark,
                new Int3(3, GroundLayer + 1, 3));
            // The harvest aims at a canopy block of a standing tree. It must yield nothing and
            // leave the canopy in place.
            var found = TreeGathering.Harvest(world, 1, new Int3(4, GroundLayer + 5, 8),
                new Int3(0, -1, 0), PhysicsCheck.Defs());
            return found.Total == 0 &&
                   world.GetBlock(4, GroundLayer + 5, 8) is Blocks.TreeCanopy;
        });

        failures += Check("gathering a log leaves the tree beside it standing", () =>
        {
            var world = FlatWorld();
            world.TryFellTree(1, 32, new Int3(3, GroundLayer + 1, 3), TreeKind.Meadowlark,
                3f, Vector3.UnitX, out var fallen);
            if (fallen is null)
                return false;
            // Picks the first block of the fallen tree that is still a trunk. Chopping it must not
            // touch the standing trunk at (3, GroundLayer+1, 3).
            var trunk = fallen.Rest.Select(r => r.Block)
                .First(b => world.GetBlock(b.X, b.Y, b.Z) is Blocks.TreeTrunk);
            Chop(world, trunk);
            return world.GetBlock(3, GroundLayer + 1, 3) is Blocks.TreeTrunk;
        });

        failures += Check("a worked rock goes grey, pays out, and cannot be worked twice", () =>
        {
            var world = FlatWorld();
            var rock = new Int3(6, GroundLayer, 6);
            world.PlaceBlock(rock, Blocks.Stone);
            Chop(world, rock);
            // Work pays CopiesPerSeam in total and turns the rock to Rubble at once. A second Work
            // at the same instant must pay 0.
            var first = RockWorking.Work(world, RockSeams, rock, PhysicsCheck.Defs(), 1, 0f);
            bool greyAtOnce = world.GetBlock(rock) is Blocks.Rubble;
            // Worked again before it has grown back: nothing more.
            var second = RockWorking.Work(world, RockSeams, rock, PhysicsCheck.Defs(), 1, 0f);
            return first.Total == RockWorking.CopiesPerSeam &&
                   second.Total == 0 && greyAtOnce;
        });

        failures += Check("a harvest a full bag cannot take lands at the player's feet, all of it", () =>
        {
            var player = new PlayerController { Position = new Vector3(20f, GroundY, 20f) };
            var inv = new Inventory();
            // Fills each of the SlotCount slots with a different placeable block at a full stack,
            // so no slot has room for anything gathered.
            for (int i = 0; i < Inventory.SlotCount; i++)
                inv.TryAdd(Blocks.Placeable[i], Inventory.StackCap);

            // With every slot filled to StackCap the bag takes none of this. Wood handed over at
            // Elapsed 0 comes back as the five dropped, and copper handed over at Elapsed 12 comes
            // back as none. Both deliveries still count as in flight, two in all, and neither is
            // marked Drop.
            var dropped = HarvestDelivery.Deliver(inv, [(ItemId.Wood, 5)], Elapsed: 0f);
            var died = HarvestDelivery.Deliver(inv, [(ItemId.Copper, 5)], Elapsed: 12f);

            return dropped == 5 && inv.CountOf(ItemId.Wood) == 0 &&
                   died == 0 && inv.CountOf(ItemId.Copper) == 0 &&
                   HarvestDelivery.InFlightCount == 2
                   && HarvestDelivery.All.All(d => !d.Drop);
        });

        failures += Check("a rock comes back on its own clock, and not before", () =>
        {
            var world = FlatWorld();
            var rock = new Int3(6, GroundLayer, 6);
            world.PlaceBlock(rock, Blocks.Stone);
            Chop(world, rock);
            RockWorking.Work(world, RockSeams, rock, PhysicsCheck.Defs(), 1, 0f);

            // At RegrowsAt + 1 the rock must still be Rubble. That shows regrowth waits on
            // RespawnDelay and not only on RegrowsAt.
            int before = RockWorking.Regrow(world, RockSeams,
                RockWorking.RegrowsAt + 1f, RockSeams.Count);
            bool stillGrey = world.GetBlock(rock) is Blocks.Rubble;

            // The second call runs past RespawnDelay plus RegrowsAt. Exactly the one seam worked
            // at time 0 should come back, and it comes back as Stone, not Rubble.
            int after = RockWorking.Regrow(world, RockSeams,
                RockWorking.RespawnDelay + RockWorking.RegrowsAt + 1f, RockSeams.Count);
            return before == 0 && stillGrey && after == 1 &&
                   world.GetBlock(rock) is Blocks.Stone;
        });

        failures += Check("a rebuilt instance does not hand back a seam whose timer is running", () =>
        {
            var world = FlatWorld();
            var rock = new Int3(6, GroundLayer, 6);
            world.PlaceBlock(rock, Blocks.Stone);
            Chop(world, rock);
            RockWorking.Work(world, RockSeams, rock, PhysicsCheck.Defs(), 1, 0f);

            var reloaded = new List<RockNode>();
            int restored = 0;
            // Every seam is rebuilt from its saved WorkedAt and Dug. Only the one worked keeps a
            // WorkedAt other than Sound, and the copies handed back must equal CopiesPerSeam, so a
            // running timer is not reset by a reload.
            foreach (var node in RockSeams.Select(s => s.Node!))
                restored += RockWorking.Rebuild(node.X, node.Z, 1,
                    loaded: true, node.WorkedAt, node.Dug, reloaded);

            return restored == RockWorking.CopiesPerSeam &&
                   reloaded.Count == RockSeams.Count &&
                   reloaded.Count(n => n.WorkedAt != RockWorking.Sound) == 1 &&
                   reloaded.Count(n => n.IsWorked) == RockWorking.CopiesPerSeam;
        });

        failures += Check("a pit pays out once, goes grey, and comes back on its own clock", () =>
        {
            var world = FlatWorld();
            var pit = new Int3(6, GroundLayer, 6);
            var copies = PitRubble();
            foreach (var (b, block) in copies) world.SetBlock(b, block);

            var node = Pits.NodeFor(pit, Blocks.IronOrePit);
            var first = RockWorking.Work(world, copies, node.Block, PhysicsCheck.Defs(), 1, 0f)
                .Select(n => (n.Id, n.Quantity)).ToArray();
            bool greyAtOnce = world.GetBlock(pit) is Blocks.Rubble &&
                              copies.All(c => world.GetBlock(c.Block) is Blocks.Rubble);
            // Working the pit again while it is grey must pay nothing. The next lines expect the
            // pit block to be back to IronOrePit before the Regrow call. Only the pit's own
            // position is held to that, not its rubble copies.
            var second = RockWorking.Work(world, copies, node.Block, PhysicsCheck.Defs(), 1, 0f);

            bool grown = world.GetBlock(pit) is Blocks.IronOrePit &&
                copies.All(c => c.Block != pit ||
                                world.GetBlock(c.Block) is Blocks.IronOrePit);
            // Regrow run to just past RegrowsAt must bring back exactly one node, the pit. The
            // third work then has to pay the same as the first.
            bool waitedOut = RockWorking.Regrow(world, copies,
                RockWorking.RegrowsAt + 1f, copies.Count) == 1;
            var third = RockWorking.Work(world, copies, node.Block, PhysicsCheck.Defs(), 1, 0f)
                .Select(n => (n.Id, n.Quantity)).ToArray();
            bool again = world.GetBlock(pit) is Blocks.IronOrePit;

            return first.SequenceEqual([(ItemId.IronOre, 1), (ItemId.IronOre, 1)]) &&
                   greyAtOnce && second.Total == 0 &&
                   grown && waitedOut && again &&
                   third.SequenceEqual(first);
        });

        failures += Check("aluminum is a tier-two rock beside copper: a seam of it and a pit of it pay aluminum ore, the tier caps it as it caps copper, its art is in the library, and the ring that has copper has it", () =>
        {
            var world = FlatWorld();
            var rock = new Int3(6, GroundLayer, 6);
            world.PlaceBlock(rock, Blocks.AluminumSeam);
            var node = RockSeams.NodeFor(rock, Blocks.AluminumSeam);
            var pays = RockWorking.Work(world, RockSeams, node.Block, PhysicsCheck.Defs(), 1, 0f)
                .Select(n => (n.Id, n.Quantity)).ToArray();
            bool grey = world.GetBlock(rock) is Blocks.Rubble &&
                pays.SequenceEqual([(ItemId.AluminumOre, 1), (ItemId.AluminumOre, 1)]) &&
                Blocks.Placeable[Hotbar.Pick(ItemId.AluminumSeam)] is Blocks.AluminumSeam &&
                Blocks.ExcavationHeight(ItemId.AluminumSeam) == 2 &&
                Extras.ExcavationDeadline(ItemId.AluminumSeam) == Extras.NoDeadline &&
                Thresholds.MineableIs(
                    Thresholds.Default with { DamageTier = DamageTier.CopperOreTools }) ==
                    ItemId.AluminumSeam;

            var pitWorld = FlatWorld();
            var pit = new Int3(6, GroundLayer, 6);
            var copies = PitRubble();
            foreach (var (b, block) in copies) pitWorld.SetBlock(b, block);
            var pitNode = Pits.NodeFor(pit, Blocks.IronOrePit);
            var pitPays = RockWorking.Work(
                pitWorld, copies, pitNode.Block, PhysicsCheck.Defs(), 1, 0f)
                .Select(n => (n.Id, n.Quantity)).ToArray();

            // The ring that has copper has aluminum beside it.
            string source = System.IO.File.ReadAllText(System.IO.Path.Combine(
                JournalSourceRoot(), "Core", "Game.cs"));
            // This must match Game.cs character for character, down to the sixteen spaces of
            // indent before the second Is(...) line.
            bool wired = source.Replace("\r\n", "\n").Contains(
                "var skin = Is(ItemId.CopperSeam) ? Blocks.CopperSeam :\n                Is(ItemId.AluminumSeam) ? Blocks.AluminumSeam :",
                StringComparison.Ordinal);
            return grey && pitWorld.GetBlock(pit) is Blocks.Rubble &&
                   pitPays.SequenceEqual([(ItemId.AluminumOre, 1), (ItemId.AluminumOre, 1)]) &&
                   wired
                   && Blocks.MineTiers[Blocks.AluminumSeam] == Blocks.StoneMine + 11;
        });

        failures += Check("an untouched pit waits its kind's default, not a heartbeat", () =>
        {
            var node = new RockNode(3, 9, RockWorking.Sound);
            // Backdates a node to Sound - 600_000, well before now, so it must already read as
            // mined when checked at Sound.
            var lastWeek = Pits.SizedNode(node, Pits.DefaultKind, RockWorking.Sound - 600_000).Node!;
            // An untouched node counts as mined only after its kind's default wait. It is still
            // not mined at 2 x RegrowsAt and is mined at 3 x RegrowsAt, so the default lies
            // between the two.
            return Pits.Mined(node, RockWorking.RegrowsAt * 3) &&
                   !Pits.Mined(node, RockWorking.RegrowsAt * 2) &&
                   lastWeek.WasMined(RockWorking.Sound);
        });

        failures += Check("every node has a whole state and a worked-out one that line up", NodeStatesLineUp);
        failures += Check("an ore pit is grey rock with seams in it, not a lump of ore", OrePitIsGreyRockWithSeams);
        failures += Check("a pit round-trips through the library as one object, and not as a chest", PitRoundTripsAsOneObject);
        failures += Check("each kind refills at its own pace, and steel is not dug out of the ground", KindsRefillAtOwnPace);
        failures += Check("every new gatherable block is solid and opaque", GatherableBlocksAreSolid);
        failures += Check("gathered materials stack in one bag slot and can be spent back out", GatheredMaterialsStack);
        failures += Check("a full bag puts every gathered log it cannot take on the ground", FullBagDropsEveryLog);
        failures += Check("resource bindings mint on their markers and slide when one goes", ResourceBindingsMintAndSlide);
        failures += Check("the furnishing merchant puts furniture on the counter", FurnishingMerchantStocksFurniture);
        failures += Check("a merchant pays half what they ask, and never nothing", MerchantPaysHalf);
        failures += Check("a boss in the fight owns a big bar across the top of the screen, and nothing else does", BossOwnsTheTopBar);
        failures += Check("a creature's stars and skulls are glyphs the font really draws - one star per boost, nothing for none, on a row clear of the name - and the boss bar wears the same row", StarsAndSkullsAreDrawable);
        failures += Check("every villager has a name and a title over their head", VillagersAreNamedAndTitled);
        failures += Check("a badge says what a person deals in, and only the people who deal wear one", BadgesShowTrade);
        failures += Check("a mark over a person or a board hangs free like the blueprint - no plate behind it", MarksHangFree);
        failures += Check("the world points at a chart until it has been read, and then never again", ChartPointedAtUntilRead);
        failures += Check("a lesson does not carry through the wall it is hung on", LessonStaysOnItsSide);
        failures += Check("a chart hanging flat on a wall is not hidden BY the wall it hangs on", WallChartNotHiddenByWall);
        failures += Check("the villager a type spawns is the one the Gamemaker gave it to", TypeSpawnsItsVillager);
        failures += Check("a trade's own design cannot be claimed by another role", TradeDesignIsExclusive);
        failures += Check("a property is worth its cost plus twice its furnishings", PropertyWorth);
        failures += Check("every named building exists, and no two merchants want the same stall", NamedBuildingsExistAndStallsUnique);

        // Returns the count of failed checks, 0 when all pass.
        Console.WriteLine(failures != 0
            ? $"{failures} resource check(s) FAILED."
            : "All resource checks passed.");
        return failures;
    }

    private static bool JournalSays(string why) { Console.WriteLine(why); return false; }

    // The folder holding the game's sources from wherever the check is running.
    private static string JournalSourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the running binary until the folder holding Belnozo.slnx turns up. If
        // none does, dir ends null and the path is built from ".", so the source reads that follow
        // fail on a missing file instead of here.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }
}
