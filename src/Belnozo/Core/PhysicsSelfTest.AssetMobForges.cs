/*
 * Runs the self-checks for the asset forge and the mob forge, and returns how many failed. Each
 * check is a description plus a lambda or method that returns true on a pass; it is handed to
 * Check, and Check's result is added to a running total. The asset checks build block designs in
 * memory, move, stamp and erase cells, take fingerprints, and round-trip blueprints through an
 * AssetDatabase in a fresh temp folder that a finally block removes. The mob checks are mostly a
 * list of members run in turn. The file also holds helpers that paint small bone creatures for
 * those checks: TwinDesign, ReachDesign and the two ForChecks wrappers.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Runs the eight asset-forge checks in order and returns the sum of what Check returned for
    /// them. Each check builds its own designs and folders, so none relies on another having run.
    /// </summary>
    public static int RunAssetForgeChecks()
    {
        // Running total of Check's results, returned unchanged at the end.
        int failures = 0;

        // The expected cells show how MoveRegion is read: two corners, then an offset. Cells x 4
        // to 6 shifted by +1 on x should land on x 5 to 7.
        failures += Check("a selection moves whole, overlaps itself safely, and refuses the wall", () =>
        {
            // Three different block types along x at y 0, z 4, so the check can tell whether their
            // order survived the move.
            AssetDesign design = new();
            design.Paint(4, 0, 4, BlockType.Plank);
            design.Paint(5, 0, 4, BlockType.DarkPlank);
            design.Paint(6, 0, 4, BlockType.Cobble);

            // One step along, the three cells overlap: the move must be planned from
            // ALL of them before any is written, or the last one erases its own origin.
            if (!design.MoveRegion(4, 0, 4, 6, 0, 4, 1, 0, 0))
            {
                // MoveRegion returned false for a move that stays on the canvas.
                System.Console.WriteLine("    a legal move was refused");
                return false;
            }

            // Cells 5 and 6 are both source and destination, so a count other than 3 means the
            // overlap lost or duplicated a cell.
            if (design.CellCount != 3)
            {
                System.Console.WriteLine($"    3 cells moved and {design.CellCount} arrived");
                return false;
            }

            // A bar, not a heap: the order along the axis survives.
            if (design.At(5, 0, 4) != BlockType.Plank
                || design.At(6, 0, 4) != BlockType.DarkPlank
                || design.At(7, 0, 4) != BlockType.Cobble)
            {
                System.Console.WriteLine("    the bar arrived in the wrong order or the wrong place");
                return false;
            }

            // Nothing moves into x 4, so after a +1 shift it must be empty.
            if (design.Filled(4, 0, 4))
            {
                System.Console.WriteLine("    the bar left a cell behind");
                return false;
            }

            // Into the wall: refused, and nothing may have moved.
            design.Clear();
            // A fresh bar at the canvas origin: an offset of -1 on x would carry the cell at x 0
            // to x -1, off the canvas.
            design.Paint(0, 0, 0, BlockType.Plank);
            design.Paint(1, 0, 0, BlockType.Cobble);

            // The whole move must be refused even though the cell at x 1 alone could have gone to
            // x 0.
            if (design.MoveRegion(0, 0, 0, 1, 0, 0, -1, 0, 0))
            {
                System.Console.WriteLine("    moved off the canvas instead of refusing");
                return false;
            }

            // A refusal is all or nothing: both cells are still at x 0 and x 1 and the count is
            // still 2.
            if (design.CellCount != 2 || !design.Filled(0, 0, 0) || !design.Filled(1, 0, 0))
            {
                System.Console.WriteLine("    a refused move still changed the piece");
                return false;
            }

            // Nothing selected: nothing happens, and nothing reports success.
            if (design.MoveRegion(20, 20, 20, 22, 22, 22, 1, 0, 0))
            {
                // The box from (20,20,20) to (22,22,22) holds no cells, so MoveRegion must return
                // false.
                System.Console.WriteLine("    moving nothing reported success");
                return false;
            }

            return true;
        });

        // A chest is saved as two files, the id's file and a file with "_open" added. It reloads
        // as one entry and is deleted as a pair.
        failures += Check("a chest is one object in the library and a pair of files on disk", () =>
        {
            // A GUID in "N" format gives each run its own folder name, so runs never share files.
            string folder = Path.Combine(Path.GetTempPath(), "bw_chest_" + Guid.NewGuid().ToString("N"));

            try
            {
                // Load runs on a folder that does not exist yet, before anything is saved to it.
                AssetDatabase database = new(folder);
                database.Load();

                // By the 3 x 1 x 3 = 9 count further down, the StampBox arguments read as an
                // origin and then a size. The lid is then 4 x 3 x 4 = 48 cells and the floor 4 x 2
                // x 4 = 32.
                AssetDesign lid = new();
                lid.StampBox(4, 0, 4, 4, 3, 4, BlockType.Plank);
                AssetDesign floor = new();
                floor.StampBox(4, 0, 4, 4, 2, 4, BlockType.Plank);

                // The id "loot_test" sets the file names checked below.
                AssetBlueprint blueprint = lid.ToBlueprint("loot_test", "Test Chest");

                // The open half is built like any other design and kept as its cells.
                blueprint.OpenCells = floor.ToBlueprint("", "").Cells;
                // A single Save call is expected to write both files.
                database.Save(blueprint);

                if (!File.Exists(Path.Combine(folder, "loot_test.json")))
                {
                    // The closed half is stored under the id with ".json".
                    return false;
                }

                if (!File.Exists(Path.Combine(folder, "loot_test_open.json")))
                {
                    // The open half is stored as a second file with "_open" after the id.
                    return false;
                }

                // Reloading from the folder is proof it is really written down,
                // not merely remembered.
                database.Load();

                // One blueprint was saved, so one entry must come back; two would mean the open
                // file loaded as an asset of its own.
                if (database.All.Count != 1)
                {
                    return false;
                }

                AssetBlueprint found = database.All[0];
                // The reloaded entry must report itself as a chest and carry all 32 of the floor's
                // cells as its open half.
                if (!found.IsChest || found.OpenCells == null || found.OpenCells.Count != floor.CellCount)
                {
                    return false;
                }

                // Deleting by the lid's id is expected to remove the "_open" file as well.
                database.Delete("loot_test");

                // Deleting the lid must not strand its floor half on the disk.
                return !File.Exists(Path.Combine(folder, "loot_test_open.json"));
            }
            finally
            {
                // Cleanup errors are swallowed, so a failed delete cannot throw out of Check after
                // the check has already given its result.
                try { Directory.Delete(folder, recursive: true); } catch { }
            }
        });

        // ForgeChrome.Fingerprint must be stable for equal work and must change with cells, block
        // types, the display name and a creature's stats.
        failures += Check("the tab bar's unsaved-work fingerprint notices every kind of edit", () =>
        {
            AssetDesign design = new();
            design.StampBox(4, 0, 4, 3, 1, 3, BlockType.Plank);
            // Baseline: a 3 x 1 x 3 plank box with id "t" and name "Table".
            string before = ForgeChrome.Fingerprint(design.ToBlueprint("t", "Table"));

            // The same work must always give the same fingerprint...
            if (ForgeChrome.Fingerprint(design.ToBlueprint("t", "Table")) != before)
            {
                // Two separate ToBlueprint calls on an unchanged design must give equal strings.
                return false;
            }

            // ...and every way of changing it must be seen, or a tab shows a silent
            // save marker while its work is gone.
            design.Paint(4, 1, 4, BlockType.DarkPlank);
            // The box fills only y 0, so (4,1,4) is a new cell on top of it, and the fingerprint
            // must change.
            if (ForgeChrome.Fingerprint(design.ToBlueprint("t", "Table")) == before)
            {
                return false;
            }

            // The same blocks under the same name match; under another name they
            // are a different design.
            AssetDesign other = new();
            // A second design object built the same way must match, so the fingerprint depends on
            // content and not on which object produced it.
            other.StampBox(4, 0, 4, 3, 1, 3, BlockType.Plank);
            if (ForgeChrome.Fingerprint(other.ToBlueprint("t", "Table")) != before)
            {
                return false;
            }

            // Same cells and id with the name "Stool" must give a different fingerprint.
            if (ForgeChrome.Fingerprint(other.ToBlueprint("t", "Stool")) == before)
            {
                return false;
            }

            AssetDesign recolored = new();
            // Same shape in Cobble instead of Plank must differ too.
            recolored.StampBox(4, 0, 4, 3, 1, 3, BlockType.Cobble);
            if (ForgeChrome.Fingerprint(recolored.ToBlueprint("t", "Table")) == before)
            {
                return false;
            }

            // A creature's sliders are part of the answer too.
            MobDesign creature = new();
            // One fur cell; only HealthPoints changes between the two fingerprints below.
            creature.Paint(30, 0, 16, MobMaterial.Fur);
            MobBlueprint blueprintForMob = new() { HealthPoints = 30f };
            string beforeMob = ForgeChrome.Fingerprint(creature.ToBlueprint("m", blueprintForMob, false));
            blueprintForMob.HealthPoints = 55f;
            // HealthPoints going from 30 to 55 must change the mob fingerprint.
            return ForgeChrome.Fingerprint(creature.ToBlueprint("m", blueprintForMob, false)) != beforeMob;
        });

        // The first cell may go anywhere on the canvas. Each later cell must touch an existing
        // one, along any of the six axes.
        failures += Check("the asset canvas builds outward from a seed, in any direction", () =>
        {
            AssetDesign design = new();

            // On an empty design the first Paint at (10,5,10) must be accepted.
            if (!design.Paint(10, 5, 10, BlockType.Plank))
            {
                return false;
            }

            // No seed, no separate piece: floating in mid-air is refused.
            if (design.Paint(20, 20, 20, BlockType.Plank))
            {
                // (20,20,20) touches nothing already painted, so Paint must return false.
                return false;
            }

            // Every direction builds.
            if (!design.Paint(11, 5, 10, BlockType.Plank)   // +X
                || !design.Paint(10, 6, 10, BlockType.Plank) // +Y
                || !design.Paint(10, 5, 9, BlockType.Plank)  // -Z
                || !design.Paint(9, 5, 10, BlockType.DarkPlank)) // -X
            {
                // Each of these cells touches the seed at (10,5,10) along a different axis.
                return false;
            }

            // Off the canvas is refused.
            if (design.Paint(-1, 0, 0, BlockType.Plank))
            {
                // x -1 is off the canvas, so it is refused whatever it touches.
                return false;
            }

            // Painting over an existing cell recolours it and is harmless.
            if (!design.Paint(10, 5, 10, BlockType.Cobble)
                || design.At(10, 5, 10) != BlockType.Cobble)
            {
                // Painting a filled cell returns true and changes its block type without adding a
                // cell.
                return false;
            }

            // Five cells: the seed and its four neighbours. The recolour added none.
            return design.CellCount == 5;
        });

        // After an erase, only the largest connected group of cells is kept.
        failures += Check("erasing an asset keeps only the largest connected piece", () =>
        {
            AssetDesign design = new();

            // A bar of five. Erasing the second cell from one end leaves a stub of
            // one cell cut off, which must go with it.
            design.Paint(5, 5, 5, BlockType.Plank);
            // Together with the first Paint, the bar runs x 3 to 7 at y 5, z 5.
            design.Paint(4, 5, 5, BlockType.Plank);
            design.Paint(3, 5, 5, BlockType.Plank);
            design.Paint(6, 5, 5, BlockType.Plank);
            design.Paint(7, 5, 5, BlockType.Plank);

            // Erasing x 6 cuts x 7 off from x 3 to 5. The expected result of 2 is the erased cell
            // plus the stranded one, so Erase counts both.
            int removed = design.Erase(6, 5, 5);

            // The three cells left are x 3, 4 and 5, and x 7 is gone.
            return removed == 2 && design.CellCount == 3
                   && design.Filled(3, 5, 5) && !design.Filled(7, 5, 5);
        });

        // Box, cylinder, wedge and dome stamps are accepted whole or refused whole by the touching
        // rule, and each gives its expected shape.
        failures += Check("shape stamps obey the touching rule and land whole", () =>
        {
            AssetDesign design = new();

            // A floor: accepted, and 3 x 1 x 3 = 9 cells.
            if (!design.StampBox(4, 0, 4, 3, 1, 3, BlockType.Plank) || design.CellCount != 9)
            {
                // The first stamp on an empty design needs no seed: 3 x 1 x 3 = 9 cells.
                return false;
            }

            // Mid-air: refused outright.
            if (design.StampBox(20, 0, 20, 2, 2, 2, BlockType.Plank))
            {
                // This box at x and z 20 to 21 touches nothing in the floor at x and z 4 to 6, so
                // the whole stamp is refused.
                return false;
            }

            // A cylinder stands on the floor, 4 tall.
            if (!design.StampCylinder(5, 1, 5, 2, 4, BlockType.DarkPlank) || !design.Filled(5, 3, 5))
            {
                // The cells expected below read as an axis at x 5, z 5 with radius 2, rising 4
                // cells from y 1. Starting at y 1 puts it directly on the floor at y 0.
                return false;
            }

            // And it is round, not a cube: the far corner of its own clip box is air.
            if (!design.Filled(7, 3, 5) || design.Filled(7, 3, 7))
            {
                // (7,3,5) is 2 from the axis and must be filled. (7,3,7) is 2√2 ≈ 2.83 from it,
                // past radius 2, and must be air.
                return false;
            }

            // A wedge is sloped: its higher rows hold fewer cells than its bottom row.
            AssetDesign wedge = new();
            // A fresh design, so the wedge is the first stamp and needs no seed.
            if (!wedge.StampWedge(0, 0, 0, 4, 4, 4, BlockType.Thatch))
            {
                return false;
            }

            // z runs 0 to 7, twice the wedge's 4, so no cell of the slope can fall outside the
            // count.
            int takenBack = Enumerable.Range(0, 8).Count(z => wedge.Filled(1, 0, z));
            int taken = Enumerable.Range(0, 8).Count(z => wedge.Filled(1, 3, z));
            // If the top row held as many cells as the bottom row, the wedge would be a box.
            if (taken >= takenBack)
            {
                return false;
            }

            // A dome: its crown is filled, its rim is filled at the floor and
            // empty higher up.
            AssetDesign dome = new();
            // The cells checked below read as a centre at (8,0,8) with radius 3.
            if (!dome.StampDome(8, 0, 8, 3, BlockType.Glass))
            {
                return false;
            }

            // The crown (8,3,8) is 3 above the centre and the rim (11,0,8) is 3 out at the floor.
            // (11,3,8) is about 4.24 from the centre, outside the dome.
            return dome.Filled(8, 3, 8) && dome.Filled(11, 0, 8) && !dome.Filled(11, 3, 8);
        });

        // The cell count survives FromBlueprint, and the blueprint survives Save, a load by a
        // second database object, FreeId and Delete.
        failures += Check("an asset survives the blueprint round trip and the database", () =>
        {
            AssetDesign design = new();
            // A 4 x 1 x 4 top with a radius-1 cylinder standing on it, so the blueprint holds more
            // than one stamp.
            design.StampBox(2, 0, 2, 4, 1, 4, BlockType.DarkPlank);
            design.StampCylinder(4, 1, 4, 1, 2, BlockType.Plank);

            AssetBlueprint blueprint = design.ToBlueprint("test_table", "Test Table");

            // Same cells out as in.
            if (AssetDesign.FromBlueprint(blueprint).CellCount != design.CellCount)
            {
                // FromBlueprint must rebuild as many cells as the design had.
                return false;
            }

            // And through the library, not merely past it.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_assets_" + Guid.NewGuid());

            try
            {
                // Writes through one database object.
                AssetDatabase database = new(folder);
                database.Load();
                database.Save(blueprint);

                // A second object reads the folder, so what it finds came from disk and not from
                // the first object's memory.
                AssetDatabase reloaded = new(folder);
                reloaded.Load();

                AssetBlueprint? found = reloaded.Find("test_table");
                // Finding the id is not enough; it must also come back with every cell.
                if (found == null || found.Cells.Count != blueprint.Cells.Count)
                {
                    return false;
                }

                // "test_table" is taken, so the free id for the name "Test Table" is expected to
                // be "test_table_2".
                if (reloaded.FreeId("Test Table") != "test_table_2")
                {
                    return false;
                }

                reloaded.Delete("test_table");
                // After Delete, Find must return null.
                return reloaded.Find("test_table") == null;
            }
            finally
            {
                try { Directory.Delete(folder, recursive: true); } catch { }
            }
        });

        // Each palette block must be opaque unless it is Glass or WaterBlock. The palette must
        // also hold at least 20 entries.
        failures += Check("every palette block is opaque solid matter or deliberate light", () =>
        {
            foreach (BlockType block in AssetDesign.Palette)
            {
                // Glass and water are see-through on purpose; everything else must
                // be opaque.
                bool transparentByChoice = block == BlockType.Glass || block == BlockType.WaterBlock;

                // Blocks.IsOpaque decides; any other see-through block fails the check and is
                // named in the output.
                if (!transparentByChoice && !Blocks.IsOpaque(block))
                {
                    System.Console.WriteLine($"    palette block {block} is not opaque");
                    return false;
                }
            }

            // Besides the opacity rule, the palette must not have shrunk below 20 entries.
            return AssetDesign.Palette.Length >= 20;
        });

        return failures;
    }
    /// <summary>
    /// Runs the mob-forge checks in the order listed, adds RunNpcPaintChecks' own total, prints a
    /// one-line summary and returns the total.
    /// </summary>
    public static int RunMobForgeChecks()
    {
        int failures = 0;
        // Each of these objects is created once and used for all of its checks below, so its
        // methods run against the same instance one after another.
        var held = new Checks();
        var npc = new NpcScaling();
        var rooms = new RoomChecks();
        failures += Check("the first block goes anywhere, later blocks must touch", held.PaintOnlyTouching);
        failures += Check("erasing a bridge keeps only the largest piece and sheds its marks", held.EraseDropsFloating);
        failures += Check("feet, hands and joints obey their placement rules and caps", held.MarksNeedPlaces);
        failures += Check("a design needs a foot to save, and ONLY a foot", held.ValidNeedsFeet);
        failures += Check("a design survives the blueprint round trip exactly", held.BlueprintRoundTrip);
        failures += Check("a villager design can be repurposed to another trade", held.RepurposeSurvivesSave);
        failures += Check("the database seeds every built-in species once, with feet", CheckDatabaseSeedsBuiltIns);
        failures += Check("a built-in creature lifts into the canvas with nothing missing", CheckBuiltInLiftsWhole);
        failures += Check("slices run front to back, and lifter and renderer agree", CheckSlicesFrontToBack);
        failures += Check("an old design re-centres itself in the canvas the game now uses", CheckOldDesignRecentres);
        failures += Check("a design saved today NEVER migrates again", CheckNewDesignNeverMigrates);
        failures += Check("a blueprint becomes a kind with clamps, and an NPC never fights", CheckBlueprintBecomesKind);
        failures += Check("a joint really cuts a limb loose, and only that limb", CheckJointCutsOneLimb);
        failures += Check("a joint marked as a run claims exactly what it was dragged across", CheckJointRunClaimsDrag);
        failures += Check("an arm comes away whole: a joint marked on a thick arm is caught, and one just inside takes the arm beside it", CheckArmComesAwayWhole);
        failures += Check("no shipped creature swings an arm with part of it left on the body", ArmsKeepTheirLength);
        failures += Check("a built-in creature spawns from the design the forge edits", WildBruteWearsItsEditedDesign);
        failures += Check("a peaceful creature never starts a fight, and an NPC never can", PeacefulDesignsStayArmed);
        failures += Check("a hostile NPC keeps its teeth, and a peaceful one never grows any", VillagersDisarmedEnemiesNot);
        failures += Check("an enemy's ranged weapon survives the trip into a creature", RangedWeaponsResolve);
        failures += Check("a counter never empties, and a rotating one turns over on the half hour", MerchantCountersSettleAndRotate);
        failures += Check("a furnishings merchant carries one to three of each thing, and every other counter stays deep", FurnishingsShelvesCountStock);
        failures += Check("a furnishings shelf can be bought out: the last one sells, the next is refused, and nothing is charged for it", SoldOutShelfRefusesSale);
        failures += Check("a bought-out shop stays bought out until its clock comes round, and not a second before", CheckShelves);
        failures += Check("a bought-out shop is still bought out after a save and a load, and a new world's is not", CheckShelvesAcrossTheSave);
        failures += Check("a merchant sells what their type says, and never what it forbids", CheckMerchantSelection);
        failures += Check("an NPC type survives the trip to disk, merchant spec and all", CheckNpcTypeDatabase);
        failures += Check("a nameless person is named afresh, and a named one keeps theirs", CheckPeopleKeepTheirNames);
        failures += Check("a design's own drop table reaches the creature, and a spawner's still wins", CheckAMobCanCarryItsOwnDrops);
        failures += Check("a stat overlay resizes a creature without undressing or disarming it", CheckOverridesTouchOnlyWhatTheyName);
        failures += Check("a boss can be armed differently from its own species", CheckABossHoldsTheWeaponHeWasNamedWith);
        failures += Check("the NPC template is a person with all four limbs", npc.NpcTemplateDealsIntoEveryPart);
        failures += Check("an NPC is always the player's height, and a mob can be massive", npc.NpcHeightsDoNotDependOnWhatAMobProperties);
        failures += Check("an NPC's outfit survives the save, every slot of it", npc.NpcBodiesSpawnInTheirOwnShape);
        failures += Check("a worn outfit lands on the body it is worn over, in canvas cells", npc.OutfitPreviewSitsOnTheBody);
        failures += Check("the NPC roster is the game's own people, dressed as they stand", npc.VillagersAreSeededOnceWithTheirOutfits);
        failures += Check("dressing a character clears the slot it replaces", npc.NpcWearsAShapedTemperNotAnUnshapedOne);
        failures += Check("a creature holds a weapon only when a hand is marked ON an arm", npc.WeaponGoesToTheHandOnAnArm);
        failures += Check("a PERSON is armed although they mark no hands, because their skeleton has them", npc.PeopleMayBeArmedWithoutMarks);
        failures += Check("a creature refused a weapon carries nothing and shoots nothing", npc.SpawnedCreaturesAreArmedByTheirMarks);
        failures += Check("a spawner's overlay never disarms a creature the forge armed", npc.SpawnerCopyKeepsTheMarksAndLeavesTheDesignAlone);
        failures += Check("a boss renamed in one dungeon carries that name, and the design it came from keeps its own", npc.NamedBossWearsTheNameNamedOnTheCreatureAlone);
        failures += Check("a second weapon goes in a second arm, or nowhere, and the arm holding it swings with it", CheckSecondWeaponSecondArm);
        failures += Check("a row of dials on the boss card fits inside the card", CheckBossDialsFitCard);
        failures += Check("the health typed on a boss is its health at tier one, and a deeper ring scales it from there", CheckBossHealthTierOne);
        failures += Check("a boss sized up reaches further by the same factor, so a giant is not dodged by one step back", CheckBossReachScales);
        failures += Check("a boss sized up is DRAWN bigger, and the weapon in its fist with it", CheckBossDrawnBigger);
        failures += Check("the bench says so when a boss's size will not land as asked", CheckBenchWarnsBossSize);
        failures += Check("pulling a room out of a dungeon leaves every other room's contents where they were", CheckRemovingRoomKeepsOthers);
        failures += Check("a turned room keeps every block it had, inside the box it turned into, and four turns is no turn at all", rooms.CheckRoomTurn);
        failures += Check("a turn on a room reaches the dungeon it is placed in, and is refused when no door would fit", rooms.CheckTurnedRoomInDungeon);
        failures += Check("a built-in room is never written over a room that is on disk and merely failed to load", rooms.CheckSeedKeepsHalfWrittenFiles);
        failures += Check("a room is written whole or not at all, so a reader never catches half of one", rooms.CheckWholeFileReads);
        failures += Check("the plus offers every saved room a dungeon could use and no dungeon's own copy", rooms.CheckRoomPickerOffer);
        failures += Check("putting a room into the middle of a dungeon leaves every room past it holding exactly what it held", InsertedRoomKeepsEveryListInStep);
        failures += Check("a creature that says it shoots a bow is given a real bow to hold", StockWeaponGoesOnlyToAHand);
        failures += Check("no creature the game ships loses a weapon it already had", ShippedArmedDesignsCanHoldTheirWeapons);
        failures += Check("the bench answers the holding rule about the design in front of it, not the last one", HoldRuleFingerprintTellsDesignsApart);
        // The NPC painting checks report their own count, which is added here.
        failures += RunNpcPaintChecks();

        // Any non-zero total prints the FAILED line with the count.
        string summary = failures != 0
            ? $"{failures} mob forge check(s) FAILED."
            : "All mob forge checks passed.";
        System.Console.WriteLine(summary);
        return failures;
    }

    /// <summary>
    /// Paints a bone torso at x 30 to 33, y 0 to 20, z 16, with one arm on each side at y 16. It
    /// adds a spot either on top of the torso or out at x 26. The foot is fixed; the hand goes
    /// either at the outer arm's end or on the torso.
    /// </summary>
    private static MobDesign TwinDesign(bool hornOnTop, bool handOnArm = true, MobMaterial spot = MobMaterial.Bone)
    {
        MobDesign design = new() { Name = "Twin" };
        for (int y = 0; y <= 20; y++)
            for (int x = 30; x <= 33; x++)
                design.Paint(x, y, 16, MobMaterial.Bone);
        // The right arm starts at x 34, next to the torso's edge at x 33, and ends at OuterHandX.
        for (int x = 34; x <= OuterHandX; x++)
            design.Paint(x, 16, 16, MobMaterial.Bone);

        // A second arm on the other side of the torso, at the same height.
        for (int x = 29; x >= 26; x--)
            design.Paint(x, 16, 16, MobMaterial.Bone);

        // The spot either sits on the torso's top row at y 21 or at x 26, the left arm's tip, at
        // height WallRise.
        if (hornOnTop)
            design.Paint(32, 21, 16, spot);
        else
            design.Paint(26, WallRise, 16, spot);

        // The foot is on the torso's bottom row.
        design.MarkFoot(30, 0, 16);
        // Each arm joint sits on the arm cell next to the torso: x 29 on the left and x 34 on the
        // right.
        design.MarkJoint(MobJointKind.Arm, 29, 16, 16);
        design.MarkJoint(MobJointKind.Arm, 34, 16, 16);

        // (31,18,16) is a torso cell, so with handOnArm false the hand is marked away from both
        // arms.
        if (handOnArm)
            design.MarkHand(OuterHandX, 16, 16);
        else
            design.MarkHand(31, 18, 16);

        return design;
    }

    /// <summary>
    /// A torso with two arms on one side, the hand on the lower one, and a joint
    /// whose run either reaches down to that arm or stops short of it.
    /// </summary>
    private static MobDesign ReachDesign(bool longRun)
    {
        // Same torso as TwinDesign: x 30 to 33, y 0 to 20, z 16.
        MobDesign design = new() { Name = "Reach" };
        for (int y = 0; y <= 20; y++)
        {
            for (int x = 30; x <= 33; x++)
            {
                design.Paint(x, y, 16, MobMaterial.Bone);
            }
        }

        // Two arms, both on the same side of the torso.
        foreach (int loy in new[] { 18, 12 })
        {
            // Arms at y 18 and y 12, each running from x 34 out to OuterHandX.
            for (int x = 34; x <= OuterHandX; x++)
            {
                design.Paint(x, loy, 16, MobMaterial.Bone);
            }
        }

        // The hand is on the lower arm.
        design.MarkFoot(30, 0, 16);
        // The joint starts on the upper arm at (34,18). Its run ends at x 34 and either y 12, on
        // the lower arm, or y 16, between the two arms.
        design.MarkJoint(MobJointKind.Arm, 34, 18, 16, 34, longRun ? 12 : 16);
        // The hand is at the outer end of the lower arm, the one only the long run reaches.
        design.MarkHand(OuterHandX, 12, 16);
        return design;
    }
    /// <summary>
    /// Uses HandedCreature at a fixed 2 metres. Only the choice of hands is left to the caller.
    /// </summary>
    internal static MobBlueprint HandedCreatureForChecks(bool rightHand = true, bool leftHand = false)
    {
        return HandedCreature(rightHand, heightMetres: 2f, leftHand: leftHand);
    }

    /// <summary>
    /// Uses HangingArmCreature at 2 metres.
    /// </summary>
    internal static MobBlueprint HangingArmCreatureForChecks()
    {
        return HangingArmCreature(2f);
    }
    /// <summary>
    /// A trunk with a thick arm three rows deep off its side. A joint marked on the arm, on its
    /// middle row only, catches the arm's whole thickness past it; a joint marked just inside the
    /// arm, on the trunk's edge, takes the whole arm beside it, and the bench finds none of it left
    /// on the body.
    /// </summary>
    private static bool CheckArmComesAwayWhole()
    {
        // By its comments, Fill reads as two x,y corners and a z. The trunk is 4 x 21 cells and
        // the arm x 26 to 29, y 6 to 8, which is 4 x 3 = 12 cells.
        MobDesign Thick()
        {
            MobDesign design = new() { Name = "Thick" };
            design.Fill(30, 0, 33, 20, 16, MobMaterial.Bone);   // the trunk
            design.Fill(26, 6, 29, 8, 16, MobMaterial.Bone);    // the arm, three rows deep
            design.MarkFoot(30, 0, 16);
            return design;
        }
        // Splits the design into parts and returns the x,y cells of the single arm part, or an
        // empty set if there is not exactly one. cutShort is true when ArmsCutDownTheirLength
        // reports any arm.
        System.Collections.Generic.HashSet<(int, int)> Arm(MobDesign design, string id, out bool cutShort)
        {
            MobBlueprint print = design.ToBlueprint(id, new MobBlueprint());
            var parts = MobParts.Split(print);
            cutShort = MobParts.ArmsCutDownTheirLength(parts, print.Detail).Count > 0;
            var arms = parts.Where(p => p.Kind == MobPartKind.Arm).ToList();
            return arms.Count == 1 ? arms[0].Cells.Select(c => (c.X, c.Y)).ToHashSet() : new();
        }

        // (28,7) is on the arm's middle row, two columns out from the trunk.
        MobDesign on = Thick();
        if (!on.MarkJoint(MobJointKind.Arm, 28, 7, 16))
        {
            Console.WriteLine("    a joint marked on the middle row of a thick arm was refused");
            return false;
        }
        var caught = Arm(on, "on_probe", out _);
        // Expected: x 26 and 27 across all three rows y 6 to 8, which is 6 cells. Every column
        // past the joint goes, not only the row it was marked on.
        var past = (from x in Enumerable.Range(26, 2) from y in Enumerable.Range(6, 3) select (x, y)).ToHashSet();
        if (!caught.SetEquals(past))
        {
            Console.WriteLine($"    a joint on the arm's middle row parted off {caught.Count} cells, not the {past.Count} of all three rows past it");
            return false;
        }

        MobDesign inside = Thick();
        // (30,7) is a trunk edge cell beside the arm's middle row.
        if (!inside.MarkJoint(MobJointKind.Arm, 30, 7, 16))
        {
            Console.WriteLine("    a joint marked just inside the arm was refused");
            return false;
        }
        var whole = Arm(inside, "inside_probe", out bool cutShort);
        // The whole arm is x 26 to 29 by y 6 to 8, which is 12 cells.
        var arm = (from x in Enumerable.Range(26, 4) from y in Enumerable.Range(6, 3) select (x, y)).ToHashSet();
        if (!whole.SetEquals(arm))
        {
            Console.WriteLine($"    a joint just inside the arm parted off {whole.Count} cells, not the whole arm's {arm.Count}");
            return false;
        }
        // Even when the whole arm is taken, ArmsCutDownTheirLength must find nothing left on the
        // body.
        if (cutShort)
        {
            Console.WriteLine("    the whole arm came away, and the bench still says part of it stays on the body");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A boss with every special attack on shows every dial row; each dial, its label and its
    /// steppers, is drawn inside the card's width.
    /// </summary>
    private static bool CheckBossDialsFitCard()
    {
        // Draws the boss card's ability rows into a UiRenderer and then reads back what was
        // queued.
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var boss = new DungeonBoss();
        // Every special attack is switched on by name, so every dial row is drawn.
        foreach (MobSpecialAttack attack in MobSpecialAttacks.All)
            boss.Abilities.Add(attack.ToString());

        // The card spans x 40 to 40 + FormRowW. Every queued piece must fit in that range.
        const float Left = 40f;
        float width = GmTools.FormRowW;
        GmTools.Layout(TalkWidth, TalkHeight);
        ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        float at = 60f;
        int rows = 0;
        // Each row takes its top y and returns the y where the next row starts, so drawing starts
        // at 60 and moves down the card.
        foreach (Func<float, float> row in BossCardRows.Abilities(widgets, Left, width, boss))
        {
            at = row(at);
            rows++;
        }
        // One toggle per attack; with all of them on there must be dial rows besides.
        if (rows <= MobSpecialAttacks.All.Length)
        {
            // If rows is no more than the attack count, only the toggles were drawn.
            Console.WriteLine($"    FLOOR: every attack on drew {rows} rows, no dials among them");
            return false;
        }
        // Allows half a unit either side. With Left 40, a piece passes only if its left edge is at
        // least 39.5 and its right edge at most 40 + width + 0.5.
        var outside = ui.QueuedForChecks().Where(q => q.X < Left - 0.5f || q.X + q.W > Left + width + 0.5f).ToList();
        if (outside.Count > 0)
        {
            // Reports the piece that reaches furthest right.
            var worst = outside.MaxBy(q => q.X + q.W);
            Console.WriteLine($"    {outside.Count} piece(s) of the dials stand past the card ({Left:0} to {Left + width:0}), " +
                $"the furthest from {worst.X:0} to {worst.X + worst.W:0} at row {worst.Y:0}");
            return false;
        }
        Console.WriteLine($"    {rows} rows of toggles and dials, all inside the card's {width:0} units");
        return true;
    }

    /// <summary>
    /// A boss three times its species' size is drawn three times as tall, the fist carrying its
    /// weapon stands three times as far out, and the weapon in it is drawn three times the size.
    /// </summary>
    private static bool CheckBossDrawnBigger()
    {
        // A 2 m creature whose weapon grip is read straight away with .Value, so the design must
        // have a grip.
        MobBlueprint design = HangingArmCreature(2f);
        MobGrip grip = MobArms.WeaponGrip(design).Value;
        CreatureHold.Metrics body = CreatureHold.MeasureBody(design);
        ItemDefinition spear = ItemDefinition.NewWeapon(Archetype.Spear);
        // Both mobs get the same position, the same 1 and the same Random seed, so the x3 size
        // overlay on the boss is the only difference.
        var plain = new Mob(MobKind.FromBlueprint(design), Vector3.Zero, 1, new Random(1));
        var boss = new Mob(MobKind.FromBlueprint(new MobStatOverride { SizeMultiplier = 3f }.Apply(design)), Vector3.Zero, 1, new Random(1)) { IsBoss = true };
        // The growth actually measured is the reference the drawn factors must match. A result
        // under 2 for a x3 overlay fails before any drawing is compared.
        float grew = boss.Height / plain.Height;
        if (grew < 2f)
        {
            Console.WriteLine($"    FLOOR: sized x3 the boss only grew x{grew:0.##}");
            return false;
        }
        // The rig is built once from the design at its own height; each frame fits it to the mob.
        CreatureHold.ShooterState Frame(Mob mob) => SceneRenderer.CreatureFrameOf(mob, default(CreatureOverlay), body.WorldHeight, grip).State;
        // Both frames use the same body metrics and grip, so this ratio depends only on how each
        // mob is scaled.
        float drawn = Frame(boss).VisualScale / Frame(plain).VisualScale;
        // Compares the weapon hand's distance from the origin for the boss and the plain mob.
        float fist = CreatureHold.WeaponHand(in grip, Frame(boss), in body).Length() / CreatureHold.WeaponHand(in grip, Frame(plain), in body).Length();
        // Compares the spear's drawn scale on the boss and on the plain mob.
        float weapon = SceneRenderer.CreatureWeaponScale(spear, boss) / SceneRenderer.CreatureWeaponScale(spear, plain);
        foreach (var (what, factor) in new[] { ("the body", drawn), ("the fist", fist), ("the weapon", weapon) })
        {
            // Each factor must be within 1% of grew. With grew at 3, that means between 2.97 and
            // 3.03.
            if (MathF.Abs(factor - grew) > grew * 0.01f)
            {
                Console.WriteLine($"    the boss grew x{grew:0.##} and {what} is drawn x{factor:0.##}");
                return false;
            }
        }
        // On a pass, prints the growth and all three drawn factors.
        Console.WriteLine($"    the boss grew x{grew:0.##}: its body, its fist and the spear in it are drawn x{drawn:0.##}, x{fist:0.##} and x{weapon:0.##}");
        return true;
    }
}
