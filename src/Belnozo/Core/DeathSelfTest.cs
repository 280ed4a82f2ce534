/*
 * Runs the death-and-waking checks and returns how many of them failed. Each check is a lambda
 * passed to Check, which catches any exception, prints pass or FAIL and counts 0 or 1. A failing
 * check explains itself through Say, which prints and returns false, so a check can end with `ok
 * || Say(...)`. Some checks drive the live game types: Kitted builds a stocked player, and the
 * checks use GraveKeeper, SaveSystem round trips and a simulated online session in HighestRise.
 * The rest read the game's own source files under the root that SourceRoot finds and require exact
 * snippets through Pins, so any edit to a pinned line, even to its spacing, fails them.
 */
using System.Numerics;

using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks the rules of death and waking. A grave takes everything but the hand
/// and looting it puts each thing back. Graves, the spawn and the first bed's
/// popup survive a save. The tests also check which assets count as beds, the
/// order the captain wakes in, and that a nap online leaves the body where the
/// server holds it. Scripted fights keep the kit, and a character that was
/// saved and loaded keeps its sword in the hand.
/// </summary>
public static class DeathSelfTest
{
    /// <summary>
    /// The checks are joined with + rather than ||, so every check runs even after one fails. The
    /// sum of their 0s and 1s is the number of failures, and 0 means all passed.
    /// </summary>
    public static int Run()
    {
        // If no solution file is found above the binary, the root falls back to src/Belnozo under
        // the working directory, and every Source call then reads relative to that.
        var root = SourceRoot();
        int failures = 0;

        // Joins the root with the path parts and turns CRLF into LF, so the pinned needles,
        // written with "\n", match files saved with either line ending.
        string Source(params string[] parts)
            => File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

        // The kit from Kitted is a wielded sword in reserve cell 0, a bow in reserve cell 1, 7
        // iron ore in square 5, a worn helm and 345 coins.
        failures += Check("a death takes everything but the hand into the grave - bag, bar, what is worn, the purse - and looting it puts each thing back where it was, nothing twice, nothing lost", () =>
        {
            var (player, floorLog) = Kitted(out var sword, out var bow, out var helm, out var ore);
            // Returns the buried things as GraveItems and reports the coins taken through the out
            // parameter.
            var stripped = Game.StripForTheGrave(player, out int buried);

            if (!ReferenceEquals(player.Wielded, sword) || player.Inventory.IndexOf(sword) < 0)
                return Say("    the hand's sword went to the grave");
            // Cells 0 to 29 are scanned as the whole bag and bar; any occupant other than the
            // hand's sword fails the check.
            if (Enumerable.Range(0, 30).Any(i =>
                player.Inventory.At(i) is { } kept && !ReferenceEquals(kept, sword)))
                return Say("    something stayed in the bag or on the bar");
            if (player.Equipment.Get(EquipSlot.Head) is not null)
                return Say("    the helm stayed on");
            if (player.Coins != 0 || buried != 345)
                return Say($"    the purse: kept {player.Coins}, buried {buried}");
            // Exactly three things should be buried, the bow, the ore and the helm, and the sword
            // must not be among them.
            if (stripped.Count != 3 || stripped.Any(i => ReferenceEquals(i.Item, sword)))
                return Say($"    the grave holds {stripped.Count} things");

            var keeper = new GraveKeeper();
            var grave = keeper.Dig(new Vector3(10, 64, 10), turn: 1, stripped, buried, 0);

            if (grave is null || keeper.All.Count != 1) return Say("    no grave was dug");
            // Digging with no items and no coins must yield no grave.
            if (keeper.Dig(Vector3.Zero, 0, new List<GraveItem>(), 0, 0) is not null)
                return Say("    an empty grave was dug");
            // The point (11,64,11) is about 1.4 from the grave at (10,64,10), and (40,64,40) is
            // about 42 away. Only the near one may find the grave, which bounds the reach without
            // pinning its exact radius.
            if (!ReferenceEquals(keeper.InReach(new Vector3(11, 64, 11)), grave)
                || keeper.InReach(new Vector3(40, 64, 40)) is not null)
                return Say("    the grave's reach is wrong");

            // Looting must return each buried thing to the slot it was stripped from: the helm to
            // the head, the bow to its bar cell, the ore to square 5 and the coins to the purse.
            Game.PutBackFromTheGrave(player, grave);

            if (!ReferenceEquals(player.Equipment.Get(EquipSlot.Head), helm))
                return Say("    the helm did not go back on");
            if (!ReferenceEquals(player.Inventory.At(Inventory.ReserveIndex(1)), bow))
                return Say("    the bow did not go back to its bar cell");
            if (!ReferenceEquals(player.Inventory.At(5), ore) || ore.Count != 7)
                return Say("    the ore did not go back to its square");
            if (player.Coins != 345) return Say($"    the purse came back as {player.Coins}");
            // floorLog holds whatever Player.Ground received. With the bag empty apart from the
            // sword, nothing should have spilled.
            if (floorLog.Count != 0) return Say("    something spilled with room in the bag");

            // Occupied cells are counted, plus worn things that are not also in a cell, so the
            // sword, which is both in a cell and in the hand, counts once: sword, bow and ore in
            // cells plus the worn helm make 4.
            int owned = Enumerable.Range(0, 30).Count(i => player.Inventory.At(i) is not null)
                        + player.Equipment.Worn.Count(w => player.Inventory.IndexOf(w.Item2) < 0);
            return owned == 4 || Say($"    {owned} things owned after the loot, 4 wanted");
        }) + Check("a grave looted into a full bag puts the rest at the captain's feet - nothing is destroyed", () =>
        {
            // Same kit and grave as the first check, but the bag is filled before looting so that
            // nothing can go back.
            var (player, floorLog) = Kitted(out _, out _, out _, out _);
            var stripped = Game.StripForTheGrave(player, out int buried);
            var grave = new GraveKeeper().Dig(Vector3.Zero, 0, stripped, buried, 0);

            // Fill every free cell of the bag, and put another helm on.
            for (int i = 0; i < 30; i++)
            {
                // Only free cells are filled, so the sword stays where it is. Each filler gets its
                // own Id.
                if (player.Inventory.At(i) is null)
                {
                    var filler = ItemDefinition.NewWeapon(Archetype.Sword);
                    filler.Id = $"filler_{i}";
                    player.Inventory.Place(i, filler);
                }
            }
            var second = ItemDefinition.NewArmour(EquipSlot.Head);
            second.Id = "other_helm";
            // A second helm now holds the head slot, so the buried helm cannot go back on.
            player.Equipment.Equip(second);
            Game.PutBackFromTheGrave(player, grave);

            // The bow's reserve cell, square 5 and the head are all taken, so each of the three
            // buried things must reach the floor through Player.Ground.
            return floorLog.Count == 3 || Say($"    {floorLog.Count} on the floor, 3 wanted (bow, helm, ore)");
        }) + Check("graves, the spawn and the first bed's popup survive a save - every thing, its square and body slot, and the coin", () =>
        {
            var (player, _) = Kitted(out _, out _, out _, out _);
            var stripped = Game.StripForTheGrave(player, out int buried);
            var keeper = new GraveKeeper();
            // Turn 2 and fractional coordinates check that the turn and the float position survive
            // the round trip. Stripped holds the same three things as in the first check.
            keeper.Dig(new Vector3(3.5f, 70, -9.5f), turn: 2, stripped, buried, 12);

            var save = new SaveData
            {
                Spawn = new SavedSpawn { X = 1, Y = 2, Z = 3, Kind = "wagon" },
                BedsExplained = true,
            };
            // Copies the keeper's graves into the save's list before it is written.
            keeper.CaptureTo(save.Graves);

            // A Guid in "N" form gives each run its own temp file. The finally block deletes it
            // even on an early return or an exception.
            var path = Path.Combine(Path.GetTempPath(), $"belnozo_graves_{Guid.NewGuid():N}.json");
            try
            {
                SaveSystem.Write(save, path);
                var read = SaveSystem.Read(path);
                if (read is null) return Say("    the save did not read back");
                // The property pattern checks only Kind and Z of the spawn, along with the popup
                // flag.
                if (read.Spawn is not { Kind: "wagon", Z: 3 } || !read.BedsExplained)
                    return Say("    the spawn or the popup's answer was lost");

                var restored = new GraveKeeper();
                restored.RestoreFrom(read.Graves);
                // The list pattern requires exactly one grave and binds it for the field checks
                // that follow.
                if (restored.All is not [{ } grave]
                    || grave.Coins != 345 || grave.Turn != 2
                    || grave.Position != new Vector3(3.5f, 70, -9.5f))
                    return Say("    the grave came back wrong");
                // Checks that the worn slot (Head) and the square index (5, holding 7 ore) came
                // back on the grave's items, not just the item count.
                if (grave.Items.Count != 3
                    || !grave.Items.Any(i => i.Worn == EquipSlot.Head)
                    || !grave.Items.Any(i => i.Slot == 5 && i.Item.Count == 7))
                    return Say("    the grave's things came back wrong");
                return true;
            }
            finally { File.Delete(path); }
        }) + Check("a bed is any BEDS asset but the cradle and the straw bedding; the large gravestone is there to draw; the big bed's head is read as the story's turn table has it", () =>
        {
            // Each of these ids must resolve to an asset and pass Game.IsNappingBed.
            foreach (string id in new[] { "bed_double", "bed_single", "bunk_bed", "cottage_bed", "straw_pallet", "daybed" })
                if (!IsNapBed(id)) return Say($"    {id} is not a bed to nap in");
            // The cradle and the straw bedding must be refused as beds, and so must a bench, which
            // is not a bed at all.
            foreach (string id in new[] { "cradle", "straw_bedding", "bench_office" })
                if (IsNapBed(id)) return Say($"    {id} is taken for a bed");
            // The large gravestone must exist with more than 100 cells and reach a height of at
            // least 12 on Y.
            var stone = Belnozo.Items.BuildingDesign.ResolveAsset("gravestone_large");
            if (stone is not { Cells.Count: > 100 }) return Say("    no large gravestone asset");
            if (stone.Cells.Max(c => c.Y) < 12) return Say("    the gravestone is not large");

            // BedShape returns a vector and a span. For bed_double the vector must be -Z when the
            // second argument is 0 and +X when it is 1, each within 0.01.
            var (head, span) = Game.BedShape("bed_double", 0);
            var footRead = Game.BedShape("bed_double", 1).Item1;
            if (Vector3.Distance(head, -Vector3.UnitZ) > 0.01f
                || Vector3.Distance(footRead, Vector3.UnitX) > 0.01f)
                return Say($"    the big bed's head read as {head} / {footRead}");
            // The mattress span must lie strictly between 0.2 and 1.6.
            return span is > 0.2f and < 1.6f || Say($"    the big bed's mattress read at {span} m");
        }) + Check("where the captain wakes: the ambush first, then on the spot (the tutorial and the scripted fights), a dungeon, the one spawn slot (a house or a bed), the story's anchors, Wren's bed, the world - and the grave dug on the first frame alive", () =>
        {
            // Pins the waking order and the death hooks as they are written in Game.cs and
            // GameDeath.cs.
            string game = Source("Core", "Game.cs");
            string death = Source("Core", "GameDeath.cs");

            // The first needle contains a newline followed by a fixed run of spaces, so
            // re-wrapping or re-indenting that Respawn chain fails the check even when its order
            // is unchanged.
            return Pins(game,
                    ("_player.Respawn(AmbushRespawnAnchor() ?? OnTheSpotAnchor() ?? _dungeons.RespawnAnchor() ?? _homes.RespawnAnchor() ?? SpawnAnchor()\n                    ?? QuestRespawnAnchor() ?? WrensBedAnchor() ?? _world.FindSpawn());",
                     "the order of waking is wrong"),
                    ("NoteTheDeath();", "a death is never noted"),
                    ("BuryTheDeath();", "no grave is dug"),
                    ("else if (LootGrave()) { }", "E does not loot a grave"),
                    ("?? GravePrompt()", "the HUD does not offer the grave"),
                    ("else if (NapUse()) { }", "E does not nap"),
                    ("?? NapPrompt()", "the HUD does not offer the nap"),
                    ("_visiblePropsBuffer.AddRange(_graves.Props(_player.Position, GraveDrawRadius));",
                     "graves are not drawn"),
                    ("_map.Graves = GraveMarks();", "graves are not on the map"),
                    ("_spawn = null;", "a house chosen does not let the bed go"),
                    ("if (Napping) handsOff = true;", "a nap does not take the hands"))
                && Pins(death,
                       ("=> (_quests.Active is not null || _quests.Finished(Quests.ShipwreckedId)) && !_quests.Finished(Quests.BackOnYourFeetId);",
                        "the tutorial does not run to the ambush's end"),
                       ("_diedOnTheSpot = InTheTutorial || AmbushTakesTheDeath || RaidTakesTheDeath;",
                        "the scripted fights do not wake on the spot"),
                       ("if (_diedInADungeon) _diedOnTheSpot = false;",
                        "a death in a dungeon in the tutorial wakes on the spot, not in the antechamber"),
                       ("var floor = GraveFloorAt(_diedAt) ?? _diedAt;", "the grave is not dug where the captain died"),
                       ("return (BesideTheGrave(floor, _diedFacing) ?? floor) + Vector3.UnitY * 0.05f;",
                        "on the spot the captain stands in their own grave"),
                       ("_homes.ClearRespawn();", "a bed does not take the house's spawn"),
                       ("_bedNote.Open(\"NAP HERE?\", \"THIS WILL OVERWRITE YOUR HOUSE SPAWN SAVE.\"",
                        "no popup over a house's spawn"),
                       ("\"OKAY, NOW SLEEP\"", "the first bed's popup has no OKAY, NOW SLEEP"));
        }) + Check("a nap ONLINE leaves the body where the server holds it (found by the story bot, run 51: the nap stepped the body to a stand the server was never told of; the server's correction carried it back in a straight line with no collision - through the bed's room's wall - and a body inside a block is popped up onto it, four voxels a frame: 28 voxels up and down at every correction, the view with it); single-player still steps it beside the bed", () =>
        {
            // The rule must hold both ways: true for single-player, false for online.
            if (!Beds.NapMovesTheBody(false) || Beds.NapMovesTheBody(true))
                return Say("    the rule: single-player steps the body beside the bed, online it does not");

            // Runs the same scene in both modes and compares the highest rise of the body.
            float offline = HighestRise(false);
            float online = HighestRise(true);
            Console.WriteLine($"    (a body stepped to the stand rose {offline:F1} voxels over the wall; one left where the server holds it, {online:F1})");
            // If the offline run no longer climbs the wall, the comparison proves nothing, so the
            // check fails instead of passing for no reason.
            if (offline < 12f)
                return Say($"    the stand stepped to ONLINE lifted the body only {offline:F1} voxels: the premise is gone (the check is not testing anything)");
            // Online, the body must stay within half a voxel of the floor's top for the whole run.
            if (online > 0.5f)
                return Say($"    the body left where the server holds it still rose {online:F1} voxels");

            string game = Source("Core", "GameDeath.cs");
            // The guarded teleport must be present. An unguarded TeleportTo at the start of an
            // 8-space-indented line must be absent; the guarded line does not match that needle,
            // because "if (...)" comes before its call.
            return Pins(game, ("if (Beds.NapMovesTheBody(Online)) _player.TeleportTo(stand + Vector3.UnitY * 0.05f);",
                               "the nap does not ask the rule before it moves the body"))
                   && (!game.Contains("\n        _player.TeleportTo(stand + Vector3.UnitY * 0.05f);", StringComparison.Ordinal)
                       || Say("    the nap steps the body to the stand whatever the mode"));
        }) + Check("Wren's big bed asks the first-bed popup before the night, and the night sets the spawn there; the walk from the wagon sets it again with SPAWN UPDATED - never a death later in the incident", () =>
        {
            // Pins the big bed's SLEEP prompt, the night's spawn and the wagon walk's spawn in the
            // intro sources.
            string journey = Source("Core", "Intro", "GameJourney.cs");
            string incident = Source("Core", "Intro", "GameIncident.cs");

            // A SLEEP on the big bed must go through ExplainBedsThen before BeginNight, and the
            // night must set the spawn at the bed's side.
            return Pins(journey,
                    ("return (\"SLEEP  E\", () => ExplainBedsThen(() => BeginNight(run, bed)));",
                     "the big bed's SLEEP skips the popup"),
                    ("SetSpawn(run.BedSide, \"wren\", announce: true);", "the night does not set the spawn at Wren's"))
                && Pins(incident,
                       ("bool walkBegins = run.Stage == IncidentStage.Bodies && _player.IsAlive;",
                        "a death in the incident would move the spawn"),
                       ("if (walkBegins) SetSpawn(_player.Position, \"wagon\", announce: true);",
                        "the walk from the wagon does not set the spawn"));
        });

        // Pins, in three source files, that a death in any scripted fight sets _diedKeepingTheKit
        // and that the grave digging returns early when it is set.
        failures += Check("a death in a scripted fight takes nothing off the captain - the raid's, the road ambush's, PAYBACK's camp and chief, a world boss's: no grave is dug and the fight begins again (the Gamemaker, 2026-10-04; the story bot woke from the ambush without its gear)", () =>
        {
            string game = Source("Core", "GameDeath.cs");
            string payback = Source("Core", "Intro", "GamePayback.cs");
            string ambush = Source("Core", "Intro", "GameAmbush.cs");
            // A world boss death sets both flags at once, so the captain wakes on the spot and
            // keeps the kit.
            return Pins(game,
                        ("_diedKeepingTheKit = RaidTakesTheDeath;", "a death in the raid is not told from any other"),
                        ("if (WorldBossTakesTheDeath) _diedOnTheSpot = _diedKeepingTheKit = true;",
                         "a death in a world boss's fight digs a grave"),
                        ("if (AmbushTakesTheDeath || PaybackTakesTheDeath) _diedKeepingTheKit = true;",
                         "a death in the road's ambush or PAYBACK's fight digs a grave and the captain wakes without their things"),
                        ("if (_diedKeepingTheKit) return;", "a death that keeps the kit still digs the grave"))
                   && Pins(payback,
                        ("private bool PaybackTakesTheDeath => _payback is { Stage: PaybackStage.Camp or PaybackStage.Entrance or PaybackStage.Boss };",
                         "PAYBACK's fight is not told from the rest of its quest"))
                   && Pins(ambush,
                        ("private bool AmbushTakesTheDeath => _journey is { Stage: JourneyStage.Fight, Ambush: { } a } && a.Stop != default;",
                         "the ambush does not take its own deaths"));
        }) + Check("a character that is saved and loaded again has its sword back IN THE HAND when the sword asks a lesson (the equip gate on, as the game's content has it): the bar's cell was selected before the training was restored, the gate refused, and the hand came out empty - so a grave, which takes everything but the hand, took the sword of a character that had signed in again", () =>
        {
            // Swap installs a config with the equip gate on and returns the previous one, which
            // the finally block puts back even if the check throws.
            var saved = CombatTuning.Swap(new CombatConfig { EquipTierGate = true });
            try
            {
                var items = new ItemDatabase(Paths.Items, true);
                items.Load();
                // Is null when the library has no stone_shortsword.
                var sword = items.Find("stone_shortsword")?.Clone();
                // Without a lesson demand, the gate would not refuse the sword and the check would
                // test nothing, so it fails as a broken premise.
                if (sword is null || GearTier.Demands(sword) is not { } demand)
                    return Say("    the premise is gone: the stone shortsword asks no lesson (or is not in the library)");

                var player = new Player();
                player.ClearForLoad();
                // The demand's Item1 names the lesson and Item2 is its top level, so every level
                // from 1 through Item2 is learned. For a demand of level 2, that is LearnId(x,1)
                // and then LearnId(x,2).
                for (int i = 1; i <= demand.Item2; i++) player.Learn(GearTier.LearnId(demand.Item1, i));
                player.Inventory.TryAdd(sword);
                // The sword goes into the bag, then into bar cell 0, and using cell 0 wields it.
                player.Hotbar.Store(0, sword);
                player.UseHotbarSlot(0);
                if (!ReferenceEquals(player.Equipment.MainHand, sword))
                    return Say("    the premise is gone: the trained character does not wield the sword before the save");

                // The round trip goes through JSON text in memory, not a file.
                var save = SaveSystem.FromJson(SaveSystem.ToJson(SaveSystem.Capture(
                    player, 0, 0, 1, 1f, "hand", Array.Empty<(ItemDefinition, Vector3)>())));
                var restored = new Player();
                SaveSystem.Restore(save, restored);

                // In the hand, and held from the bar's selected cell.
                var wielded = restored.Equipment.MainHand;
                // Ids are compared because the loaded sword is a new object from deserialisation.
                // The wielded item must also be the very object in the bar's selected cell.
                bool stillArmed = wielded is not null && wielded.Id == sword.Id
                                  && restored.Wielded is not null && ReferenceEquals(restored.Wielded, restored.Hotbar.Selected);

                // And the lesson itself runs: one that has not been taught on gets no pass.
                var untaught = new Player();
                // This player learns nothing and never wields; after a reload its hand must stay
                // empty, which shows the gate still refuses.
                untaught.ClearForLoad();
                untaught.Inventory.TryAdd(sword.Clone());
                untaught.Hotbar.Store(0, untaught.Inventory.Items.First());
                var savedToo = SaveSystem.Capture(untaught, 0, 0, 1, 1f, "hand2", Array.Empty<(ItemDefinition, Vector3)>());
                var again = new Player();
                SaveSystem.Restore(SaveSystem.FromJson(SaveSystem.ToJson(savedToo)), again);

                int taken;
                // The grave must leave the restored player's sword behind, because it is in the
                // hand.
                var stripped = GraveRules.Strip(restored, out taken);
                // && binds tighter than ||, so Say runs only when any one of the three conditions
                // fails.
                return stillArmed && again.Equipment.MainHand is null
                       && !stripped.Any(b => b.Item.Id == sword.Id)
                    || Say($"    in hand {stillArmed}; the untaught's hand {again.Equipment.MainHand?.Id}; the grave took {string.Join(",", stripped.Select(b => b.Item.Id))}");
            }
            finally { CombatTuning.Swap(saved); }
        });
        // 0 when every check passed.
        return failures;
    }

    /// <summary>
    /// Builds the shared grave kit. Spilled items go to the returned list instead of the world.
    /// </summary>
    private static (Player player, List<ItemDefinition> floorLog) Kitted(
        out ItemDefinition sword, out ItemDefinition bow, out ItemDefinition helm, out ItemDefinition ore)
    {
        var player = new Player { Position = new Vector3(0, 64, 0) };
        var floor = new List<ItemDefinition>();
        // The lambda captures the list, so whatever the player drops later lands in floorLog.
        player.Ground = spilled => floor.Add(spilled);

        sword = ItemDefinition.NewWeapon(Archetype.Sword);
        sword.Id = "grave_sword";
        player.Inventory.Place(Inventory.ReserveIndex(0), sword);
        // Bar cell 0 is selected before the sword is equipped from reserve cell 0.
        player.Hotbar.Select(0);
        player.EquipFromInventory(sword);

        bow = ItemDefinition.NewWeapon(Archetype.Bow);
        bow.Id = "grave_bow";
        player.Inventory.Place(Inventory.ReserveIndex(1), bow);

        ore = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
        ore.Count = 7;
        player.Inventory.Place(5, ore);

        helm = ItemDefinition.NewArmour(EquipSlot.Head);
        helm.Id = "grave_helm";
        player.Equipment.Equip(helm);

        // Gives the difference, so the purse ends at exactly 345 whatever a new Player starts
        // with: 0 gives 345, and 50 would give 295.
        player.GiveCoins(345 - player.Coins);
        return (player, floor);
    }

    /// <summary>
    /// Stops at the first missing needle and reports it. The ordinal search is exact, so case,
    /// spacing and punctuation all count.
    /// </summary>
    private static bool Pins(string text, params (string needle, string message)[] pins)
    {
        foreach (var (needle, message) in pins)
            if (!text.Contains(needle, StringComparison.Ordinal)) return Say($"    {message}: '{needle}' is gone");
        return true;
    }

    /// <summary>
    /// Walks up from the binary's directory to the first folder that holds Belnozo.slnx.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false, so it can close a boolean expression with ||.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine(why); return false; }

    /// <summary>
    /// An exception counts as a failure and is printed with its type and message before the pass or
    /// FAIL line.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); ok = false; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + name);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// An id that resolves to no asset is not a bed.
    /// </summary>
    internal static bool IsNapBed(string id)
    {
        var asset = Belnozo.Items.BuildingDesign.ResolveAsset(id);
        return asset is not null && Game.IsNappingBed(asset);
    }

    /// <summary>
    /// Returns the highest height above WalledFloor.Floor that the body reaches over a simulated
    /// online run in which the server always holds the body at the start, west of the wall.
    /// </summary>
    internal static float HighestRise(bool online)
    {
        var world = new WalledFloor();
        // The session uses a loopback address and is disposed when the method returns.
        using var session = new OnlineSession(
            new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
        session.JoinForChecks();
        // Start is at x -1.5, west of the wall at x 0 to 1; the stand is at x 3.0, east of it.
        var start = new Vector3(-1.5f, WalledFloor.Floor + 1.001f, 0.5f);
        var stand = new Vector3(3.0f, WalledFloor.Floor + 1.001f, 0.5f);

        var player = new Player { Position = start };
        // Twenty frames with no input let the body settle before the nap.
        for (int i = 0; i < 20; i++)
            player.Update(world, 1f / 60f, Vector3.Zero, false, false, false);
        // Offline, the body is moved across the wall to the stand; online, it stays at the start,
        // where the server's snapshots put it.
        if (Belnozo.Core.Beds.NapMovesTheBody(online)) player.TeleportTo(stand + Vector3.UnitY * 0.05f);

        // The peak tracking begins at the position after the optional teleport.
        var floor = player.Position.Y;
        // Every third tick a snapshot acknowledges all inputs so far and holds
        // the body at the start; it arrives three frames later.
        uint tick = 0;
        // Snapshots wait in this queue and are handed to the session three frames after they are
        // made, as though they crossed a network.
        var due = new Queue<(int applyAt, Snapshot snap)>();
        // 180 frames at 1/60 s is three simulated seconds, with a snapshot every third tick, 60 in
        // all.
        const int frames = 180;
        for (int frame = 0; frame < frames; frame++)
        {
            while (due.Count > 0 && due.Peek().applyAt <= frame) session.TakeSnapshot(due.Dequeue().snap);

            // The reconcile offset is added before Update, so the physics step resolves any
            // overlap the correction causes.
            var correction = session.Reconcile(1f / 60f);
            if (correction != Vector3.Zero) player.Position += correction;
            player.Update(world, 1f / 60f, Vector3.Zero, false, false, false);
            tick++;
            // Records the tick's input with the position after the physics step.
            session.RecordInput(1f / 60f, Vector3.Zero, InputFlags.None,
                0f, 0f, player.Position, CombatKeys.None, 0);
            // Each snapshot acknowledges every input so far and reports Feet at the start. A body
            // that was moved to the stand at x 3 is therefore pulled back toward x -1.5, across
            // the wall.
            if (tick % 3 == 0)
                due.Enqueue((frame + 3, new Snapshot
                {
                    Tick = tick, AckSeq = tick, Feet = start, Health = 20f,
                    Others = new List<RemotePose>(),
                }));

            // Keeps the highest Y seen over all frames, not the final one.
            floor = MathF.Max(floor, player.Position.Y);
        }
        // Measured from Floor, so the result includes how high the body stands above that level as
        // well as any climb.
        return floor - WalledFloor.Floor;
    }

    /// <summary>Solid ground below <see cref="Floor"/>, and a wall at x 0 to 1
    /// that rises up to <see cref="WallTop"/>.</summary>
    private sealed class WalledFloor : IVoxelSource
    {
        /// <summary>
        /// Below Floor every block is stone. The wall is stone from Floor up to WallTop, 30 voxels
        /// tall.
        /// </summary>
        public const int Floor = 110;
        public const int WallTop = 140;

        /// <summary>
        /// Z is never read, so the wall covers x 0 and 1 at every z. Above WallTop only air
        /// remains.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
            => wy < Floor || (wy < WallTop && wx is >= 0 and <= 1) ? BlockType.Stone : BlockType.Air;

        /// <summary>
        /// Every position reports as loaded, so the physics never meets unloaded ground.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
