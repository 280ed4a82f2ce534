using System.Numerics;
using System.Text.Json;
using System.IO.Compression;
using Belnozo.Entities;
using Belnozo.Items;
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
        var cases = new Cases();
        var people = new Checks();
        failures += Check("only fallen timber is wood - a standing trunk yields nothing", ResourceSpotsYieldTheirMaterial);

        failures += Check("gathering a log leaves the tree beside it standing", GatheringTakesTheFallenLog);

        failures += Check("a worked rock goes grey, pays out, and cannot be worked twice", () =>
        {
            var world = new Diggings();
            var keeper = new ResourceKeeper(world);
            var (player, _) = WithGround();
            world.SetBlock(6, 64, 6, BlockType.OreCopper);
            // Working pays the ore and turns the rock to its worked-out grey at once. A second
            // work on the same rock before it has grown back must pay nothing.
            var first = keeper.GatherAt(player, (6, 64, 6));
            bool greyAtOnce = world.GetBlock(6, 64, 6) == BlockType.OreSpent;
            var second = keeper.GatherAt(player, (6, 64, 6));
            return first is { } paid && paid.Material == ForgeMaterial.CopperOre && paid.Landed.Kept > 0 &&
                   player.MaterialCount(ForgeMaterial.CopperOre) == paid.Landed.Kept &&
                   second is null && greyAtOnce;
        });

        failures += Check("a harvest a full bag cannot take lands at the player's feet, all of it", () =>
        {
            var world = new Diggings();
            var keeper = new ResourceKeeper(world);
            var (player, floor) = WithGround();
            // Every square of the bag holds a weapon of its own, so nothing gathered can stack in.
            Ballast(player, 30);
            if (!player.Inventory.IsFull)
            {
                Console.WriteLine("    the bag was not actually full, so this proves nothing");
                return false;
            }
            world.SetBlock(6, 64, 6, BlockType.OreIron);
            var got = keeper.GatherAt(player, (6, 64, 6));
            // The bag takes none of it, and all that was paid is on the ground, none destroyed.
            return got is { } g && g.Landed.Kept == 0 && g.Landed.Dropped > 0 &&
                   player.MaterialCount(ForgeMaterial.IronOre) == 0 &&
                   Everywhere(player, floor, ForgeMaterial.IronOre) == g.Landed.Dropped;
        });

        failures += Check("a rock comes back on its own clock, and not before", () =>
        {
            var world = new Diggings();
            var keeper = new ResourceKeeper(world);
            var (player, _) = WithGround();
            world.SetBlock(6, 64, 6, BlockType.OreCopper);
            keeper.GatherAt(player, (6, 64, 6));

            // Copper waits its kind's default, unless the place was given a patience of its own.
            float clock = keeper.RemainingAt(6, 64, 6) ?? 0f;
            float wanted = ResourceSpots.PatienceAt(6, 64, 6) ?? ResourceSpots.DefaultRespawnSeconds(ResourceKind.Copper);
            // A second short of its clock the rock must still be grey.
            keeper.Update(clock - 1f);
            bool stillGrey = world.GetBlock(6, 64, 6) == BlockType.OreSpent && keeper.IsWorked(6, 64, 6);

            // Past its clock it comes back as the ore it was, not as the grey rock.
            keeper.Update(2f);
            return clock == wanted && stillGrey &&
                   world.GetBlock(6, 64, 6) == BlockType.OreCopper && !keeper.IsWorked(6, 64, 6);
        });

        failures += Check("a rebuilt instance does not hand back a seam whose timer is running", () =>
        {
            var world = new Diggings();
            var keeper = new ResourceKeeper(world);
            var (player, _) = WithGround();
            world.SetBlock(6, 64, 6, BlockType.OreCopper);
            world.SetBlock(9, 64, 6, BlockType.OreCopper);
            keeper.GatherAt(player, (6, 64, 6));
            keeper.Update(30f);

            // The save is written and read into a new keeper over the same ground, as a reload does.
            var saved = new List<SavedResource>();
            keeper.CaptureTo(saved);
            var reloaded = new ResourceKeeper(world);
            reloaded.RestoreFrom(saved.Select(s =>
                new SavedResource { X = s.X, Y = s.Y, Z = s.Z, Block = s.Block, Remaining = s.Remaining }));

            // Only the seam worked keeps a clock, and it keeps the time it had left, so a running
            // timer is not reset by the reload; it cannot be worked again, the sound seam can.
            bool kept = reloaded.WorkedCount == 1 && reloaded.IsWorked(6, 64, 6) &&
                        reloaded.RemainingAt(6, 64, 6) == keeper.RemainingAt(6, 64, 6);
            bool refused = reloaded.GatherAt(player, (6, 64, 6)) is null;
            bool sound = reloaded.GatherAt(player, (9, 64, 6)) is not null;
            return kept && refused && sound;
        });

        failures += Check("a pit pays out once, goes grey, and comes back on its own clock", () =>
        {
            var keeper = new ResourceKeeper(new Diggings());
            var (player, _) = WithGround();
            var pit = new Vector3(6.5f, 64f, 6.5f);
            bool first = keeper.WorkPit(player, ResourceKind.Iron, pit, 30f, 2);
            int paid = player.MaterialCount(ForgeMaterial.IronOre);
            // Working the pit again while it is worked out must pay nothing.
            bool second = keeper.WorkPit(player, ResourceKind.Iron, pit, 30f, 2);
            bool nothingMore = player.MaterialCount(ForgeMaterial.IronOre) == paid;

            // A second short of its clock it is still worked out; past it, it is whole again and
            // the next work pays the same as the first.
            keeper.Update(29f);
            bool waiting = keeper.IsWorked(pit);
            keeper.Update(2f);
            bool back = !keeper.IsWorked(pit);
            bool third = keeper.WorkPit(player, ResourceKind.Iron, pit, 30f, 2);

            return first && paid == ResourceSpots.Yield(ResourceKind.Iron, 2) &&
                   !second && nothingMore && waiting && back && third &&
                   player.MaterialCount(ForgeMaterial.IronOre) == paid * 2;
        });

        failures += Check("aluminum is a tier-two rock beside copper: a seam of it and a pit of it pay aluminum ore, the tier caps it as it caps copper, its art is in the library, and the ring that has copper has it", () =>
        {
            var world = new Diggings();
            var keeper = new ResourceKeeper(world);
            var (player, _) = WithGround();
            world.SetBlock(6, 64, 6, BlockType.OreAluminum);
            var seam = keeper.GatherAt(player, (6, 64, 6));
            bool seamPays = seam is { } ore && ore.Material == ForgeMaterial.AluminumOre &&
                            world.GetBlock(6, 64, 6) == BlockType.OreSpent;

            int before = player.MaterialCount(ForgeMaterial.AluminumOre);
            bool pitPays = keeper.WorkPit(player, ResourceKind.Aluminum, new Vector3(12.5f, 64f, 6.5f), 0f, 2) &&
                           player.MaterialCount(ForgeMaterial.AluminumOre) == before + ResourceSpots.Yield(ResourceKind.Aluminum, 2);

            // The tier treats aluminum as it treats copper: both tier two, both kept off a first
            // ring, both allowed from the second.
            bool tiered = ResourceSpots.TierOf(ResourceKind.Aluminum) == 2 &&
                          ResourceSpots.TierOf(ResourceKind.Aluminum) == ResourceSpots.TierOf(ResourceKind.Copper) &&
                          ResourceSpots.ForTier(ResourceKind.Aluminum, 1) == ResourceSpots.ForTier(ResourceKind.Copper, 1) &&
                          ResourceSpots.ForTier(ResourceKind.Aluminum, 2) == ResourceKind.Aluminum;

            // Its pit is laid in the library with seams of aluminum in it.
            bool art = ResourceSpots.AllPits().Where(p => p.Kind == ResourceKind.Aluminum).All(p =>
                Belnozo.Items.OrePits.Build(p.Kind, p.Shape, p.Asset).Cells.Any(c => c.Block == BlockType.OreAluminum));

            // The mine that has copper in it has aluminum beside it.
            bool beside = ResourceSpots.AllMinePits().All(m =>
            {
                var cells = Belnozo.Items.OrePits.Build(ResourceKind.Copper, m.Shape, m.Asset).Cells;
                return !cells.Any(c => c.Block == BlockType.OreCopper) || cells.Any(c => c.Block == BlockType.OreAluminum);
            });
            return seamPays && pitPays && tiered && art && beside;
        });

        failures += Check("an untouched pit waits its kind's default, not a heartbeat", () =>
        {
            var keeper = new ResourceKeeper(new Diggings());
            var (player, _) = WithGround();
            var pit = new Vector3(3.5f, 64f, 9.5f);
            // A pit that names no wait of its own falls back to its kind's default.
            keeper.WorkPit(player, ResourceKind.Iron, pit, 0f, 1);
            float wait = ResourceSpots.DefaultRespawnSeconds(ResourceKind.Iron);
            keeper.Update(wait - 1f);
            bool notYet = keeper.IsWorked(pit);
            keeper.Update(2f);
            return wait > 1f && notYet && !keeper.IsWorked(pit);
        });
        failures += Check("every node has a whole state and a worked-out one that line up", NodeStatesLineUp);
        failures += Check("an ore pit is grey rock with seams in it, not a lump of ore", OrePitIsGreyRockWithSeams);
        failures += Check("a pit round-trips through the library as one object, and not as a chest", OrePits_AreSeededAsDiggedShapes);
        failures += Check("each kind refills at its own pace, and steel is not dug out of the ground", OrePits_AreDerivedNotStored);
        failures += Check("every new gatherable block is solid and opaque", WorkedOutOre_IsABlock);
        failures += Check("gathered materials stack in one bag slot and can be spent back out", Materials_StackInOneSlot);
        failures += Check("a full bag puts every gathered log it cannot take on the ground", FullBag_DropsMaterialToTheGround);
        failures += Check("resource bindings mint on their markers and slide when one goes", DungeonBindings_SurviveMarkerRemoval);
        failures += Check("the furnishing merchant puts furniture on the counter", FurnishingMerchants_SellPricedAssets);
        failures += Check("a merchant pays half what they ask, and never nothing", Buyback_IsHalfThePrice);
        failures += Check("a boss in the fight owns a big bar across the top of the screen, and nothing else does", BossBar_ShowsForTheNearestHuntingBoss);
        failures += Check("a creature's stars and skulls are glyphs the font really draws - one star per boost, nothing for none, on a row clear of the name - and the boss bar wears the same row", cases.BoostStarsReadOnPlates);
        failures += Check("every villager has a name and a title over their head", cases.VillagerPlatesCarryNameAndTitle);
        failures += Check("a badge says what a person deals in, and only the people who deal wear one", people.NpcBadgesMatchTheirRoles);
        failures += Check("a mark over a person or a board hangs free like the blueprint - no plate behind it", people.IconsAndBadgesDrawCleanly);
        failures += Check("the world points at a chart until it has been read, and then never again", ChartPointedAtUntilRead);
        failures += Check("a lesson does not carry through the wall it is hung on", people.HedgeBlocksSightLine);
        failures += Check("a chart hanging flat on a wall is not hidden BY the wall it hangs on", people.TutorialChartSightTarget);
        failures += Check("the villager a type spawns is the one the Gamemaker gave it to", people.VillagerOverlayWinsOverShippedType);
        failures += Check("a trade's own design cannot be claimed by another role", people.RoleOverlayKeepsTrade);
        failures += Check("a property is worth its cost plus twice its furnishings", people.FurnitureCountsTowardHomeValue);
        failures += Check("every named building exists, and no two merchants want the same stall", people.VillageBuildingsResolveAndAreUnshared);

        // Returns the count of failed checks, 0 when all pass.
        Console.WriteLine(failures != 0
            ? $"{failures} resource check(s) FAILED."
            : "All resource checks passed.");
        return failures;
    }

    /// <summary>
    /// Every pit the roster and the mines lay has a whole state and a worked-out one, both on the
    /// same 32-cell block. A rock's worked-out state stands cell for cell where the whole one did,
    /// with no ore left in it: the seams are spent where they ran.
    /// </summary>
    private static bool NodeStatesLineUp()
    {
        var pits = ResourceSpots.AllPits().Select(p => (p.Kind, p.Shape, p.Asset))
            .Concat(ResourceSpots.AllMinePits().Select(m => (Kind: ResourceKind.Copper, m.Shape, m.Asset)));
        foreach (var (kind, shape, asset) in pits)
        {
            var pit = OrePits.Build(kind, shape, asset);
            if (pit.Cells.Count == 0 || pit.SpentCells is not { Count: > 0 } spent)
            {
                Console.WriteLine($"    {asset} lacks a whole or a worked-out state");
                return false;
            }
            if (pit.Cells.Concat(spent).Any(c => (uint)c.X >= 32u || (uint)c.Z >= 32u))
            {
                Console.WriteLine($"    {asset}'s two states do not stand on the same block");
                return false;
            }
            if (kind is ResourceKind.Wood or ResourceKind.Flax && ResourceSpots.MineShapeOf(asset) is null)
                continue;
            var worked = new HashSet<(int, int, int)>(spent.Select(c => (c.X, c.Y, c.Z)));
            var missing = pit.Cells.FirstOrDefault(c => !worked.Contains((c.X, c.Y, c.Z)));
            if (missing != null)
            {
                Console.WriteLine($"    {asset}'s cell ({missing.X},{missing.Y},{missing.Z}) has no worked-out state");
                return false;
            }
            if (spent.Any(c => ResourceSpots.Yield(c.Block) is not null))
            {
                Console.WriteLine($"    {asset} still holds ore once it is worked out");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// An ore pit is a body of grey rock - stone, cobble, moss and gravel - with seams of its ore
    /// grown over it, and the ore is the lesser part of it.
    /// </summary>
    private static bool OrePitIsGreyRockWithSeams()
    {
        var pits = ResourceSpots.AllPits().Where(p => p.Kind is ResourceKind.Copper or ResourceKind.Aluminum or ResourceKind.Iron)
            .Select(p => (p.Kind, p.Shape, p.Asset))
            .Concat(ResourceSpots.AllMinePits().Select(m => (Kind: ResourceKind.Copper, m.Shape, m.Asset)));
        foreach (var (kind, shape, asset) in pits)
        {
            var cells = OrePits.Build(kind, shape, asset).Cells;
            int ore = cells.Count(c => c.Block is BlockType.OreCopper or BlockType.OreAluminum or BlockType.OreIron);
            int rock = cells.Count(c => c.Block is BlockType.Stone or BlockType.Cobble or BlockType.MossStone or BlockType.Gravel);
            if (ore == 0)
            {
                Console.WriteLine($"    {asset} has no seam of ore in it");
                return false;
            }
            if (ore + rock != cells.Count || ore * 2 >= rock)
            {
                Console.WriteLine($"    {asset} is {ore} ore to {rock} rock of {cells.Count} cells - a lump of ore, not rock with seams");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The hanging chart's lesson is pending until the chart is read, is never pending again once it
    /// has been, and a save carries the reading.
    /// </summary>
    private static bool ChartPointedAtUntilRead()
    {
        var keeper = new TutorialKeeper();
        if (keeper.Pending(WallMap.AssetId)?.Id != Tutorials.WallMapId)
            return JournalSays("    an unread chart is not pointed at");
        // Reading the chart finishes the lesson, once.
        if (!keeper.Finish(Tutorials.WallMapId) || keeper.Finish(Tutorials.WallMapId))
            return JournalSays("    reading the chart did not finish its lesson exactly once");
        if (keeper.Pending(WallMap.AssetId) is not null)
            return JournalSays("    a chart already read is still pointed at");
        var reloaded = new TutorialKeeper();
        reloaded.Load(keeper.Save());
        if (reloaded.Pending(WallMap.AssetId) is not null)
            return JournalSays("    after a reload the chart read before is pointed at again");
        return true;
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
