/*
 * Runs a suite of self-checks on the free-form building forge and returns how many failed. Run
 * passes each named check as a lambda to Check, which prints pass, FAIL or ERROR and turns the
 * result into 0 or 1, so the running sum is the failure count. The checks load shipped designs
 * from the building database and structure library and compare them with what FreeBuilding,
 * BuildingExport and StructureCells produce. Others probe the forge's rules on a fixture house
 * built by House and Fill, or drive a BuildingForgeScreen through scripted frames and clicks. Walk
 * floods a physics body over a structure, with WalkedStructure as its voxel world, to count
 * reachable standing spots per course.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Numerics;
using Silk.NET.Input;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks of the free-form building forge: shipped designs carried into
/// it, saved back and published unchanged, and the forge's own rules for
/// doors, upper floors, detail and the sale board.
/// </summary>
internal static class FreeBuildingSelfTest
    {
        /// <summary>
        /// Returns the number of checks that returned false or threw; zero means every check
        /// passed. Each check builds its own objects and Check catches exceptions, so one failing
        /// check does not stop the ones after it.
        /// </summary>
        public static int Run()
        {
            // Each Check call adds 1 on failure or error and 0 on pass.
            int failed = 0;

            // Each design not yet in the free-form format is grown into a FreeBuilding with
            // FromLegacy and exported again. Its blocks, size, villager spawn, furniture, publish
            // offset, floor courses and headroom must all match the reference. The first mismatch
            // prints a short diagnostic and fails the whole check immediately.
            failed += Check("every shipped building publishes the same blocks carried into the free-form forge", () =>
            {
                var buildings = new BuildingDatabase(Paths.Buildings);
                buildings.Load();
                int legacyChecked = 0;
                foreach (var print in buildings.All.Where(p => !p.IsFreeForm))
                {
                    // The reference is the structure tree, which is exactly
                    // what the world puts down for that design.
                    string id = print.Source is { Length: > 0 } s ? s : print.Id;
                    var grown = FreeBuilding.FromLegacy(print);
                    var wouldPublish = BuildingExport.ToStructure(grown, id);
                    // For a Source that the library marks special, the reference is the library's
                    // stored structure as found. Otherwise the legacy print is wrapped in a
                    // BuildingDesign and exported, so both sides come out of ToStructure.
                    var reference = print.Source is { Length: > 0 } family
                                 && StructureLibrary.IsSpecial(family)
                                  ? StructureLibrary.Find(family)
                                  : BuildingExport.ToStructure(new BuildingDesign(print), id);
                    var want = StructureBlocksOf(reference);
                    var got = StructureBlocksOf(wouldPublish);
                    // differing holds reference cells that are missing from the export or carry
                    // another material; unexpected holds cells only the export has. Take(3) keeps
                    // the printed diagnostic to the first three of each, and StructureBlocksOf has
                    // already dropped CLIP and GLOW cells from both sides.
                    var differing = want
                                   .Where(c => !got.TryGetValue(c.Key, out string? material)
                                            || material != c.Value)
                                   .Take(3).ToList();
                    var unexpected = got.Where(c => !want.ContainsKey(c.Key)).Take(3).ToList();
                    if (differing.Count > 0 || unexpected.Count > 0)
                    {
                        Console.WriteLine($"    {print.Id}: {want.Count} blocks before, {got.Count} after; " +
                            $"first differences {string.Join(" ", differing.Select(m => $"-{m.Key}={m.Value}"))} {string.Join(" ", unexpected.Select(m => $"+{m.Key}={m.Value}"))}");
                        return false;
                    }
                    // Matching blocks can still sit in a box of a different size, so the three
                    // dimensions are compared separately.
                    if (reference.SizeX != wouldPublish.SizeX
                     || reference.SizeY != wouldPublish.SizeY
                     || reference.SizeZ != wouldPublish.SizeZ)
                    {
                        Console.WriteLine($"    {print.Id}: size {reference.SizeX}x{reference.SizeY}x{reference.SizeZ} became {wouldPublish.SizeX}x{wouldPublish.SizeY}x{wouldPublish.SizeZ}");
                        return false;
                    }
                    if (reference.NpcSpawnX != wouldPublish.NpcSpawnX
                     || reference.NpcSpawnZ != wouldPublish.NpcSpawnZ)
                    {
                        Console.WriteLine($"    {print.Id}: villager moved from {reference.NpcSpawnX},{reference.NpcSpawnZ} " +
                            $"to {wouldPublish.NpcSpawnX},{wouldPublish.NpcSpawnZ}");
                        return false;
                    }
                    // FurnitureDigest sorts its per-item strings, so only the set of asset,
                    // position, rotation and floor has to match, not the list order.
                    if (FurnitureDigest(print.Furniture) != FurnitureDigest(grown.Furniture))
                    {
                        Console.WriteLine($"    {print.Id}: the furniture did not come across as it was");
                        return false;
                    }
                    // The save path in the forge is ToBlueprint: the saved
                    // design must publish at the same offset and keep its
                    // floors on the same courses.
                    var saved = grown.ToBlueprint(print.Id, print.Name);
                    // PublishOffset returns a pair; comparing Item1 and Item2 checks both
                    // horizontal axes.
                    var printOffset = BuildingExport.PublishOffset(print);
                    var savedOffset = BuildingExport.PublishOffset(saved);
                    if (printOffset.Item1 != savedOffset.Item1 || printOffset.Item2 != savedOffset.Item2)
                    {
                        Console.WriteLine($"    {print.Id}: publish offset {BuildingExport.PublishOffset(print)} became {BuildingExport.PublishOffset(saved)}");
                        return false;
                    }
                    // The first pass checks the ground floor and the second the upper floor. The
                    // upper pass is skipped for designs without a second floor. On each pass the
                    // original print, the saved blueprint and the live FreeBuilding must name the
                    // same furniture course.
                    foreach (bool upper in (ReadOnlySpan<bool>)[false, true])
                    {
                        if (upper && !print.HasSecondFloor) continue;
                        if (BuildingFurniture.BaseYFor(print, upper) != BuildingFurniture.BaseYFor(saved, upper)
                         || BuildingFurniture.BaseYFor(saved, upper) != grown.FurnitureBaseY(upper))
                        {
                            Console.WriteLine($"    {print.Id}: the {(upper ? "upper" : "ground")} floor moved from course {BuildingFurniture.BaseYFor(print, upper)} to {BuildingFurniture.BaseYFor(saved, upper)}");
                            return false;
                        }
                    }
                    // A design carried across keeps the headroom it was
                    // given; it does not start following the blocks.
                    if (saved.WallHeight != print.WallHeight
                     || print.HasSecondFloor && saved.UpperWallHeight != print.UpperWallHeight
                     || saved.HeadroomMeasured)
                    {
                        Console.WriteLine($"    {print.Id}: headroom {print.WallHeight}/{print.UpperWallHeight} became {saved.WallHeight}/{saved.UpperWallHeight}{(saved.HeadroomMeasured ? " and follows the blocks" : "")}");
                        return false;
                    }
                    // Counts only designs that passed every comparison above, since any failure
                    // has already returned.
                    legacyChecked++;
                }
                // With fewer than ten legacy designs compared, an empty or near-empty database
                // fails here instead of passing with nothing checked.
                if (legacyChecked < 10)
                {
                    Console.WriteLine($"    only {legacyChecked} designs compared");
                    return false;
                }
                return true;
            });

            // Every design whose Source names a structure found in the library is compared with it
            // through DesignSync.Differences. A non-empty list means saving that design would
            // change the building. Designs without a Source, or whose structure is not found, are
            // skipped and not counted.
            failed += Check("every shipped free-form design saves back to the very building the world builds - a SAVE in the forge never writes over a building", () =>
            {
                var buildings = new BuildingDatabase(Paths.Buildings);
                buildings.Load();
                int compared = 0;
                int changing = 0;
                foreach (var print in buildings.All)
                {
                    // The pattern match binds source only when Source is non-null and non-empty.
                    if (print.Source is not { Length: > 0 } source) continue;
                    var structure = StructureLibrary.Find(source);
                    if (structure == null) continue;
                    compared++;
                    var differences = DesignSync.Differences(print, structure);
                    if (differences.Count != 0)
                    {
                        // Every changing design is printed, not just the first, so one run lists
                        // all of them.
                        changing++;
                        Console.WriteLine($"    {print.Id} -> {source}: {string.Join("; ", differences)}");
                    }
                }
                // Both messages can print in the same run before the combined result is returned.
                if (changing > 0)
                    Console.WriteLine($"    {changing} of {compared} designs would change their building on SAVE - run --sync-designs");
                if (compared < 80)
                    Console.WriteLine($"    only {compared} free-form designs compared");
                // Passes only with no changing design and at least 80 designs compared.
                return changing == 0 && compared >= 80;
            });

            // Two round trips are checked. In the first, the fixture house is saved, reopened with
            // Open and saved again, and both saves must serialize to identical JSON. In the
            // second, a blueprint from the older BuildingDesign path is migrated through Open,
            // must come out free-form, and must then survive another round trip with identical
            // JSON.
            failed += Check("a design saved in the free-form format never migrates again", () =>
            {
                var print = House().ToBlueprint("fx_house", "Fixture House");
                // A fresh ToBlueprint is expected to be marked free-form with Format 2; anything
                // else fails before any comparison.
                if (!print.IsFreeForm || print.Format != 2) return false;
                string first = JsonSerializer.Serialize(print);
                // Comparing serialized JSON catches any field that changes on reopening, including
                // ones the forge never shows.
                string second = JsonSerializer.Serialize(FreeBuilding.Open(print).ToBlueprint("fx_house", "Fixture House"));
                if (first != second)
                {
                    Console.WriteLine("    a second save wrote a different file");
                    return false;
                }
                // The shell is a painted and confirmed foundation in a BuildingDesign, giving a
                // blueprint from the older design path to migrate.
                var shell = new BuildingDesign();
                shell.PaintFoundationRect(2, 2, 9, 8, true);
                shell.ConfirmFoundation(BuildingMaterial.Plaster);
                var migrated = FreeBuilding.Open(shell.ToBlueprint("fx_shell", "Shell")).ToBlueprint("fx_shell", "Shell");
                return migrated.IsFreeForm
                    && JsonSerializer.Serialize(migrated) == JsonSerializer.Serialize(FreeBuilding.Open(migrated).ToBlueprint("fx_shell", "Shell"));
            });

            // Random cells are encoded as boxes with StructureCells.Boxes and replayed. The replay
            // must give back exactly the same cells with the same materials.
            failed += Check("boxes written from cells replay to exactly those cells", () =>
            {
                var cells = new Dictionary<(int x, int y, int z), string>();
                // The fixed seed 7 makes every run draw the same cells.
                var random = new Random(7);
                string[] materials = ["WALL", "FRAME", "ROOF", "DARK_PLANK"];
                // 3000 draws into a 20 by 12 by 20 space repeat some positions, and a repeat
                // overwrites the earlier material, so the map ends with fewer than 3000 mixed
                // cells.
                for (int n = 0; n < 3000; n++)
                    cells[(random.Next(0, 20), random.Next(0, 12), random.Next(0, 20))] = materials[random.Next(materials.Length)];
                // A solid 16 by 10 FLOOR slab at y 14 lies above the random range of y 0 to 11, so
                // no random cell touches it.
                for (int x = 0; x < 16; x++)
                    for (int z = 0; z < 10; z++)
                        cells[(x, 14, z)] = "FLOOR";
                var boxes = StructureCells.Boxes(cells);
                var back = StructureCells.Replay(boxes, false);
                // Equal counts plus every original cell matched means the replay has no extra
                // cells either.
                if (back.Count != cells.Count
                 || cells.Any(c => !back.TryGetValue(c.Key, out string? material) || material != c.Value))
                    return false;
                // The solid slab is expected to be written as one box, not as rows or single
                // cells.
                return boxes.Count(b => b.Material == "FLOOR") == 1;
            });

            // The AuthoredHouse fixture goes into the forge through FromStructure and back out
            // through ToStructure. Full-block cells and quarter-detail cells must match exactly.
            // Size, the single +X door, the door's world position and the villager spawn must also
            // be kept.
            failed += Check("an authored structure comes into the forge and goes back out unchanged", () =>
            {
                var authored = AuthoredHouse();
                var back = BuildingExport.ToStructure(FreeBuilding.FromStructure(authored), authored.Name);
                var before = StructureCells.Of(authored);
                var after = StructureCells.Of(back);
                if (!StructureBlocksEqual(before.Blocks, after.Blocks))
                {
                    Console.WriteLine("    the blocks changed");
                    return false;
                }
                if (!StructureBlocksEqual(before.Quarters, after.Quarters))
                {
                    Console.WriteLine("    the quarter detail changed");
                    return false;
                }
                // By their bounds the fixture's six quarter ops span 8 + 16 + 16 + 16 + 12 + 4 =
                // 72 cells, so this guard passes unless the detail was lost on the way in.
                if (before.Quarters.Count < 40)
                {
                    Console.WriteLine("    the fixture has too little detail to prove anything");
                    return false;
                }
                if (authored.SizeX != back.SizeX || authored.SizeY != back.SizeY || authored.SizeZ != back.SizeZ)
                {
                    Console.WriteLine($"    size {back.SizeX}x{back.SizeY}x{back.SizeZ}");
                    return false;
                }
                // The fixture marks no door itself; its door is the block of DOOR cells on the x 9
                // wall. The exported structure must come back with exactly one door, facing +X.
                if (back.Doors.Count != 1 || back.Doors[0].Face != "+X")
                {
                    Console.WriteLine("    the door did not come across");
                    return false;
                }
                // Both prefabs are placed at the origin with the same preview style, so comparing
                // DoorWorld catches a door that kept its face but moved.
                var doorAfter = StructureFeature.DoorWorld(new AuthoredPrefab(back, BuildingPalette.PreviewStyle), 0, 0, 0);
                var doorBefore = StructureFeature.DoorWorld(new AuthoredPrefab(authored, BuildingPalette.PreviewStyle), 0, 0, 0);
                if (doorAfter != doorBefore)
                {
                    Console.WriteLine($"    the front door moved from {doorBefore} to {doorAfter}");
                    return false;
                }
                return back.NpcSpawnX == authored.NpcSpawnX && back.NpcSpawnZ == authored.NpcSpawnZ;
            });

            // The coordinates line up four quarters to a block. Quarter (37,9,13) falls in block
            // (9,2,3), a wall of House, so it is refused. Quarter (60,2,60) falls in block
            // (15,0,15), the ground course outside the house. Quarters (40,9,13) and (13,9,13)
            // fall in open air, outside at block 10 and inside at block (3,2,3), so both are
            // accepted.
            failed += Check("detail never shares a cell with a block you can see, nor sits in the land", () =>
            {
                var design = House();
                if (design.SetQuarter(37, 9, 13, "ANVIL_IRON")) return false;
                if (design.SetQuarter(60, 2, 60, "PLANK")) return false;
                if (!design.SetQuarter(40, 9, 13, "ANVIL_IRON")) return false;
                if (!design.SetQuarter(13, 9, 13, "BRASS")) return false;
                // Laying a block on (3,2,3) must succeed and must remove the brass quarter already
                // in that block.
                if (!design.SetBlock(3, 2, 3, "STONE")) return false;
                if (design.QuarterAt(13, 9, 13) != null) return false;
                // A CLIP block at (4,2,3) does not block detail: quarter (18,10,14) in that same
                // block must still be accepted.
                design.SetBlock(4, 2, 3, "CLIP");
                if (!design.SetQuarter(18, 10, 14, "BRASS")) return false;
                // The test expects the red flower block at (5,2,3) to be refused, and a DOOR
                // material to be refused as quarter detail.
                return !design.SetBlock(5, 2, 3, "FLOWER_RED") && !design.SetQuarter(17, 9, 13, "DOOR");
            });

            // House has a wall on x 9 from z 0 to z 7. Filling DOOR cells at y 1 to 4, z 3 to 4
            // leaves wall on both sides as jambs. Span z 0 to 7 has no jamb on either side, span z
            // 3 to 7 runs into the corner, and span x 8 to 9 is two blocks deep, so all three must
            // be refused.
            failed += Check("a door needs a jamb on both sides, one block deep, and something to open", () =>
            {
                var design = House();
                Fill(design, 9, 1, 3, 9, 4, 4, "DOOR");
                var good = new StructureDoor { X0 = 9, X1 = 9, Y0 = 1, Y1 = 4, Z0 = 3, Z1 = 4 };
                string? problem = design.DoorProblem(good, null);
                if (problem != null)
                {
                    Console.WriteLine("    refused a good door: " + problem);
                    return false;
                }
                var whole = new StructureDoor { X0 = 9, X1 = 9, Y0 = 1, Y1 = 4, Z0 = 0, Z1 = 7 };
                var corner = new StructureDoor { X0 = 9, X1 = 9, Y0 = 1, Y1 = 4, Z0 = 3, Z1 = 7 };
                if (design.DoorProblem(whole, null) == null || design.DoorProblem(corner, null) == null)
                {
                    Console.WriteLine("    whole: " + design.DoorProblem(whole, null) + " corner: " + design.DoorProblem(corner, null));
                    return false;
                }
                if (design.DoorProblem(new StructureDoor { X0 = 8, X1 = 9, Y0 = 1, Y1 = 4, Z0 = 3, Z1 = 4 }, null) == null)
                {
                    Console.WriteLine("    two deep accepted");
                    return false;
                }
                // Removing the two wall blocks at (0,2,5) and (0,3,5) leaves an opening with
                // nothing in it, which must be refused as a door.
                design.RemoveBlock(0, 2, 5);
                design.RemoveBlock(0, 3, 5);
                if (design.DoorProblem(new StructureDoor { X0 = 0, X1 = 0, Y0 = 2, Y1 = 3, Z0 = 5, Z1 = 5 }, null) == null)
                {
                    Console.WriteLine("    empty accepted");
                    return false;
                }
                // Quarters (1,8,21) and (1,12,21) fall in blocks (0,2,5) and (0,3,5), the emptied
                // opening. A leaf made only of detail must still be refused.
                if (!design.SetQuarter(1, 8, 21, "PLANK") || !design.SetQuarter(1, 12, 21, "PLANK"))
                {
                    Console.WriteLine("    could not lay the detail leaf");
                    return false;
                }
                if (design.DoorProblem(new StructureDoor { X0 = 0, X1 = 0, Y0 = 2, Y1 = 3, Z0 = 5, Z1 = 5 }, null) == null)
                {
                    Console.WriteLine("    a leaf of detail alone accepted");
                    return false;
                }
                // AddDoor takes the door already accepted by DoorProblem and reports its refusal
                // through the out string.
                if (!design.AddDoor(good, out string? refused))
                {
                    Console.WriteLine("    add: " + refused);
                    return false;
                }
                // Once the good door is added, a door overlapping part of its cells must be
                // refused.
                return design.DoorProblem(new StructureDoor { X0 = 9, X1 = 9, Y0 = 3, Y1 = 4, Z0 = 4, Z1 = 4 }, null) != null;
            });

            // House gets a +X front door on the x 9 wall and an interior wall at x 5 with a PLANK
            // opening marked as a door. The front-door rule is also tested on its own with bare
            // door records.
            failed += Check("the front door is the one that opens onto +X; a door between rooms faces nowhere", () =>
            {
                var design = House();
                Fill(design, 9, 1, 3, 9, 4, 4, "DOOR");
                design.AddDoor(new StructureDoor { X0 = 9, X1 = 9, Y0 = 1, Y1 = 4, Z0 = 3, Z1 = 4 }, out _);
                Fill(design, 5, 1, 1, 5, 5, 6, "WALL");
                Fill(design, 5, 1, 3, 5, 4, 3, "PLANK");
                if (!design.AddDoor(new StructureDoor { X0 = 5, X1 = 5, Y0 = 1, Y1 = 4, Z0 = 3, Z1 = 3 }, out string? refused))
                {
                    Console.WriteLine("    " + refused);
                    return false;
                }
                var upstairs = new StructureDoor { Y0 = 6, Face = "+X" };
                var ground = new StructureDoor { Y0 = 1, Face = "+X" };
                var rear = new StructureDoor { Y0 = 0, Face = "-X" };
                // FrontOf must pick the ground +X door over the upstairs one, which has a higher
                // Y0, and ignore the -X door. With only the -X door it must return null.
                if (!ReferenceEquals(FreeBuilding.FrontOf([upstairs, rear, ground], d => d.Face), ground)
                 || FreeBuilding.FrontOf([rear], d => d.Face) != null)
                {
                    Console.WriteLine("    the front door rule picked the wrong door");
                    return false;
                }
                // The interior door gets an empty face, and FrontDoor must be the same object as
                // the +X door.
                return design.FaceOf(design.Doors[0]) == "+X"
                    && design.FaceOf(design.Doors[1]) == ""
                    && ReferenceEquals(design.FrontDoor, design.Doors[0]);
            });

            // House has its second floor slab on course 6 and wall courses from 1 up. A mark on
            // course 1 lies in the wall band and must be refused. A one-row strip on course 6
            // inside the walls is accepted.
            failed += Check("upstairs furniture stands on the course above the second-floor mark", () =>
            {
                var design = House();
                if (design.SetUpperMark(new BuildingFloorMark { Y = 1, X0 = 1, X1 = 8, Z0 = 1, Z1 = 6 }, out _)) return false;
                if (!design.SetUpperMark(new BuildingFloorMark { Y = 6, X0 = 1, X1 = 8, Z0 = 3, Z1 = 3 }, out string? refused))
                {
                    Console.WriteLine("    " + refused);
                    return false;
                }
                // Upstairs furniture stands on the course above the mark, 6 + 1 = 7. Ground
                // headroom is 5, the courses 1 to 5 between the slab and the upper floor.
                if (BuildingFurniture.BaseYFor(design.ToBlueprint("fx", "fx"), true) != 7) return false;
                if (design.FurnitureBaseY(true) != 7 || design.Headroom(false) != 5) return false;
                // The footstool at (3,3) sits on the accepted strip, whose Z range is only 3.
                if (!design.PlaceFurniture("footstool", 3, 3, 0, true, out string? noChair))
                {
                    Console.WriteLine("    no chair upstairs: " + noChair);
                    return false;
                }
                // The snapshot taken before ClearUpperMark must bring back both the mark and the
                // upstairs furniture on Restore.
                var snapshot = design.Take();
                design.ClearUpperMark();
                design.Restore(snapshot);
                if (!design.Furniture.Any(f => f.Upper && f.AssetId == "footstool"))
                {
                    Console.WriteLine("    the upstairs chair did not come back with the mark");
                    return false;
                }
                return design.FindSecondFloor()?.Y == 6;
            });

            // House covers x 0 to 9 and z 0 to 7. (11,0,3) is open ground one block clear of the
            // +X wall and must be accepted. On a porch slab laid at x 10 to 12, the board stands
            // on y 1. Positions inside, floating, in the wall, too far out or facing into the wall
            // must each be refused.
            failed += Check("the FOR SALE board stands on the ground near the building, clear of it, and is saved with it", () =>
            {
                var design = House();
                string? yardProblem = design.SaleSignProblem(11, 0, 3, "+X");
                if (yardProblem != null)
                {
                    Console.WriteLine("    refused the yard: " + yardProblem);
                    return false;
                }
                var porched = House();
                Fill(porched, 10, 0, 0, 12, 0, 7, "FLOOR");
                string? porchProblem = porched.SaleSignProblem(11, 1, 2, "+X");
                if (porchProblem != null)
                {
                    Console.WriteLine("    refused the porch: " + porchProblem);
                    return false;
                }
                if (design.SaleSignProblem(4, 1, 2, "+X") == null)
                {
                    Console.WriteLine("    a board through the upper floor");
                    return false;
                }
                if (design.SaleSignProblem(11, 2, 3, "+X") == null)
                {
                    Console.WriteLine("    a floating board");
                    return false;
                }
                if (design.SaleSignProblem(9, 1, 3, "+X") == null)
                {
                    Console.WriteLine("    a board in the wall");
                    return false;
                }
                if (design.SaleSignProblem(12, 0, 3, "+X") == null)
                {
                    Console.WriteLine("    a board far off");
                    return false;
                }
                if (design.SaleSignProblem(10, 0, 3, "+Z") == null)
                {
                    Console.WriteLine("    a board through the wall");
                    return false;
                }
                if (!design.PlaceSaleSign(11, 0, 3, "+X", out string? refused))
                {
                    Console.WriteLine("    " + refused);
                    return false;
                }
                // Reopening the saved blueprint must keep the board's position and face.
                var kept = FreeBuilding.Open(design.ToBlueprint("s", "s")).SaleSign;
                if (kept == null || kept.X != 11 || kept.Y != 0 || kept.Z != 3 || kept.Face != "+X")
                {
                    Console.WriteLine("    the blueprint lost the board");
                    return false;
                }
                // Published structures use coordinates shifted by PublishOffset, so the board's X
                // and Z must come out as 11 - offsetX and 3 - offsetZ. Y and the face are
                // unchanged.
                var (offsetX, offsetZ) = BuildingExport.PublishOffset(design);
                var structure = BuildingExport.ToStructure(design, "s");
                var published = structure.SaleSign;
                if (published == null || published.X != 11 - offsetX || published.Y != 0
                 || published.Z != 3 - offsetZ || published.Face != "+X")
                {
                    Console.WriteLine("    the structure has the board in the wrong place");
                    return false;
                }
                // Bringing the structure back into the forge must keep the board's published X and
                // Z.
                var returned = FreeBuilding.FromStructure(structure).SaleSign;
                if (returned == null || returned.X != published.X || returned.Z != published.Z)
                {
                    Console.WriteLine("    the structure's board did not come back into the forge");
                    return false;
                }
                // The undo snapshot must include the board, so removing it and restoring brings it
                // back at X 11.
                var snapshot = design.Take();
                design.KeepSaleSign(null);
                design.Restore(snapshot);
                kept = design.SaleSign;
                return kept != null && kept.X == 11;
            });

            // Each shipped structure that marks a board is opened in the forge, and its own board
            // must pass the same SaleSignProblem rules the forge applies.
            failed += Check("every shipped building that marks a FOR SALE board has room for it", () =>
            {
                foreach (var (name, structure) in StructureLibrary.All)
                {
                    var sign = structure.SaleSign;
                    if (sign == null) continue;
                    string? problem = FreeBuilding.FromStructure(structure).SaleSignProblem(sign.X, sign.Y, sign.Z, sign.Face);
                    if (problem != null)
                    {
                        Console.WriteLine("    " + name + ": " + problem);
                        return false;
                    }
                }
                return true;
            });

            failed += Check("the bench lays, drags, takes away, undoes, and marks doors and floors by hand", RunBench);

            // A bench that opens one block and then a row of three must show as many faces as a
            // fresh bench that opens only the row. The row must also differ from the single block,
            // so a count left over from the first building is caught.
            failed += Check("the bench shows the building just opened, not the first one opened", () =>
            {
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                var assets = new AssetDatabase(Paths.AssetDesigns);
                var one = new FreeBuilding();
                one.SetBlock(20, 0, 20, "WALL");
                var three = new FreeBuilding();
                for (int x = 20; x <= 22; x++)
                    three.SetBlock(x, 0, 20, "WALL");
                var bench = NewBench();
                // Reusing bench for the second open is the case under test; rowAlone uses a new
                // bench as the baseline.
                int oneShows = ExposedThroughForge(bench, one.ToBlueprint("one", "One"));
                int rowAfter = ExposedThroughForge(bench, three.ToBlueprint("three", "Three"));
                int rowAlone = ExposedThroughForge(NewBench(), three.ToBlueprint("three", "Three"));
                if (rowAfter != rowAlone || rowAfter == oneShows)
                {
                    Console.WriteLine($"    one block shows {oneShows} faces, the row {rowAfter} after it and {rowAlone} on its own");
                    return false;
                }
                return true;

                // Each bench gets a database in a new temporary folder named with a fresh Guid, so
                // benches never share saved designs.
                BuildingForgeScreen NewBench()
                    => new BuildingForgeScreen(widgets, new BuildingDatabase(Path.Combine(Path.GetTempPath(),
                           "bw_bench_" + Guid.NewGuid().ToString("N"))), assets);

                // One frame, and how many faces the forge shows.
                int ExposedThroughForge(BuildingForgeScreen forge, BuildingBlueprint print)
                {
                    // The mouse is parked at (-1,-1), off the canvas, so the frame draws without
                    // hovering anything before the exposed-face count is read.
                    forge.OpenForChecks(print);
                    ui.Begin(1920, 1080);
                    widgets.BeginFrame(new Vector2(-1, -1));
                    forge.Draw(1920, 1080);
                    return forge.ExposedForChecks;
                }
            });

            // An op whose lower bound exceeds its upper bound on any axis covers no cells. Block
            // ops and quarter ops are both scanned, and the first such op found is printed with
            // its note.
            failed += Check("no shipped structure has an op that runs high-to-low and so draws nothing", () =>
            {
                foreach (var (name, structure) in StructureLibrary.All)
                {
                    var backwards = structure.Ops.Concat(structure.QuarterOps)
                        .FirstOrDefault(op => op.X0 > op.X1 || op.Y0 > op.Y1 || op.Z0 > op.Z1);
                    if (backwards != null)
                    {
                        Console.WriteLine($"    {name}: {backwards.Op} {backwards.X0}-{backwards.X1}, {backwards.Y0}-{backwards.Y1}, {backwards.Z0}-{backwards.Z1} ({backwards.Note})");
                        return false;
                    }
                }
                return true;
            });

            // Every shipped structure with quarter detail and an upper mark is walked from the
            // open ground around it. At least 8 standing spots must be reached on course mark.Y +
            // 1, the course upstairs feet stand on. At least one such building must exist, so the
            // check cannot pass with none walked.
            failed += Check("every shipped building with quarter detail can be walked up to its second floor", () =>
            {
                int walked = 0;
                foreach (var (name, structure) in StructureLibrary.All)
                {
                    if (structure.QuarterOps.Count == 0) continue;
                    var mark = FreeBuilding.FromStructure(structure).UpperMark;
                    if (mark == null) continue;
                    var levels = Walk(structure);
                    // GetValueOrDefault gives 0 when no spot on that course was reached.
                    int upstairs = levels.GetValueOrDefault(mark.Y + 1);
                    if (upstairs < 8)
                    {
                        Console.WriteLine($"    {name}: {upstairs} standing spots reached on the second floor (course {mark.Y + 1}); " +
                            $"levels reached: {string.Join(" ", levels.OrderBy(r => r.Key).Select(r => $"{r.Key}:{r.Value}"))}");
                        return false;
                    }
                    walked++;
                }
                if (walked == 0)
                {
                    Console.WriteLine("    no two-storey building with quarter detail to walk");
                    return false;
                }
                return true;
            });

            return failed;
        }

        /// <summary>
        /// Walks a player from the open ground around a structure to every
        /// spot it can stand on, and counts the spots inside the footprint
        /// by course.
        /// </summary>
        internal static Dictionary<int, int> Walk(StructureDefinition definition, HashSet<(int x, int y, int z)>? reachedCells = null)
        {
            // The structure sits with its base course at world height GroundY, with Pad blocks of
            // open ground on every side. WalkedStructure undoes the same shift when asked for a
            // block.
            const int Pad = 5, GroundY = 96;
            const float Gravity = -0.32666668f, Tick = 0.016666668f;
            // Only full-block cells are walked on; quarter detail is not part of this world.
            var cells = StructureCells.Of(definition).Blocks;
            int sx = definition.SizeX, sz = definition.SizeZ;
            var world = new WalkedStructure(cells, definition.Doors, sx, sz, GroundY, Pad);
            // The body uses the player's width, height and step height, so it climbs and fits
            // through exactly what a player would.
            var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight);
            var seen = new HashSet<(int x, int y, int z)>();
            var queue = new Queue<(int x, int y, int z)>();
            // A spot index x stands the body at world x + 1. For sx = 10 and Pad = 5, spanX is 19,
            // covering indices 0 to 18 and positions 1 to 19.
            int spanX = sx + 2 * Pad - 1, spanZ = sz + 2 * Pad - 1;

            // Every open spot on the ground outside the footprint is a start.
            for (int x = 0; x < spanX; x++)
                for (int z = 0; z < spanZ; z++)
                {
                    // With Pad 5 and sx 10, a spot is outside when x is at most 3 or at least 15.
                    // Only free spots on the first course above the ground are seeded.
                    bool outside = x + 1 < Pad || z + 1 < Pad || x >= Pad + sx || z >= Pad + sz;
                    if (outside && !body.IsColliding(world, new Vector3(x + 1f, GroundY + 1, z + 1f))
                     && seen.Add((x, GroundY + 1, z)))
                        queue.Enqueue((x, GroundY + 1, z));
                }

            (int dx, int dz)[] steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];
            // This is a breadth-first flood. For each reached spot and each of the four
            // directions, the body is reset to the spot, walked one block by physics, then allowed
            // to fall. The landing spot is added only if it is exactly on the next grid spot and
            // on ground.
            while (queue.Count > 0)
            {
                var (x, y, z) = queue.Dequeue();
                foreach (var (dx, dz) in steps)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= spanX || nz >= spanZ) continue;
                    // Resetting position and velocity for every direction keeps one attempt from
                    // carrying momentum into the next.
                    body.Position = new Vector3(x + 1f, y, z + 1f);
                    body.Velocity = Vector3.Zero;
                    float travelled = 0f;
                    // Up to 60 frames are allowed to cover one block. The loop stops once 0.999
                    // has been travelled, or as soon as a wall stops the body dead.
                    for (int frame = 0; frame < 60 && travelled < 0.999f; frame++)
                    {
                        // Strides are 0.075 and the last one is clipped to what remains: 13
                        // strides reach 0.975, and the 14th is 0.025.
                        float stride = MathF.Min(0.075f, 1f - travelled);
                        // Only the Y component of this velocity feeds the displacement below,
                        // adding Gravity to the vertical speed each frame. The horizontal step is
                        // the stride.
                        body.Velocity = new Vector3(dx * 4.5f, body.Velocity.Y + Gravity, dz * 4.5f);
                        Vector3 from = body.Position;
                        body.Move(world, new Vector3(dx * stride, body.Velocity.Y * Tick, dz * stride));
                        // Only progress along the step direction counts toward travelled.
                        float moved = MathF.Abs((body.Position - from).X * dx + (body.Position - from).Z * dz);
                        travelled += moved;
                        if (body.WalledHorizontally && moved < 0.0001f) break;
                    }
                    // After the step the body falls for up to 90 frames until it reports ground,
                    // so walking off a ledge lands on whatever is below.
                    for (int frame = 0; frame < 90 && !body.OnGround; frame++)
                    {
                        body.Velocity = new Vector3(0f, body.Velocity.Y + Gravity, 0f);
                        body.Move(world, new Vector3(0f, body.Velocity.Y * Tick, 0f));
                    }
                    var landed = body.Position;
                    // A body that stopped short, slid sideways or is still airborne lands more
                    // than 0.02 from the target spot, so the step is rejected.
                    if (MathF.Abs(landed.X - (nx + 1f)) > 0.02f || MathF.Abs(landed.Z - (nz + 1f)) > 0.02f || !body.OnGround)
                        continue;
                    // The landing height must be within 0.02 of a whole course and at least 66 to
                    // be recorded as a level.
                    int level = (int)MathF.Round(landed.Y);
                    if (MathF.Abs(landed.Y - level) > 0.02f || level < 66) continue;
                    if (seen.Add((nx, level, nz)))
                        queue.Enqueue((nx, level, nz));
                }
            }

            // Spot x stands at x + 1, so Pad - 1 to Pad + sx - 2 are exactly the footprint's
            // columns Pad to Pad + sx - 1.
            var standing = seen.Where(s => s.x >= Pad - 1 && s.z >= Pad - 1
                                        && s.x < Pad + sx - 1 && s.z < Pad + sz - 1).ToList();
            if (reachedCells != null)
                foreach (var (x, y, z) in standing)
                    reachedCells.Add((x - Pad + 1, y - GroundY, z - Pad + 1));
            // Keys are feet height above the base course. A floor block on course 6 has its top at
            // 7, so its standing spots count under 7.
            return standing.GroupBy(s => s.y - GroundY).ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>
        /// Drives a fresh forge through laying, dragging, removing, undo and redo, and marking a
        /// door, a floor and the sale board with scripted mouse input. Each step checks the live
        /// design right away and returns false with a message at the first wrong result. The
        /// temporary database folder is deleted whether the run passes, fails or throws.
        /// </summary>
        private static bool RunBench()
        {
            // The forge's canvas maps the mouse through the screen each
            // block is actually drawn at, so a scripted click aims at the
            // pixel the live widget reports for the block it wants.
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            string dir = Path.Combine(Path.GetTempPath(), "bw_bench_" + Guid.NewGuid().ToString("N"));
            var bench = new BuildingForgeScreen(widgets, new BuildingDatabase(dir), assets);
            // The bench convention: one real frame renders the forge.
            void Frame(Vector2 mouse)
            {
                ui.Begin(1920, 1080);
                widgets.BeginFrame(mouse);
                bench.Draw(1920, 1080);
            }

            // An off-screen frame first settles the view so ScreenForChecks projects with the
            // current camera. A second frame with the mouse on the aim point lets the widgets see
            // the hover before press and release.
            void Click(Vector3 at)
            {
                Frame(new Vector2(-1, -1));
                Vector2 aim = bench.ScreenForChecks(at);
                Frame(aim);
                bench.PressForChecks(aim);
                bench.ReleaseForChecks(aim);
            }

            // Both ends are projected from the same settled frame. The press comes after a frame
            // at the start point, and the release after a frame at the end point, as a real drag
            // would be drawn.
            void Drag(Vector3 from, Vector3 to)
            {
                Frame(new Vector2(-1, -1));
                Vector2 start = bench.ScreenForChecks(from);
                Vector2 end = bench.ScreenForChecks(to);
                Frame(start);
                bench.PressForChecks(start);
                Frame(end);
                bench.ReleaseForChecks(end);
            }

            try
            {
                // The checks below read design after each input and expect to see the change, so
                // DesignForChecks must be the live design object, not a copy.
                bench.NewForChecks();
                Frame(new Vector2(-1, -1));
                var design = bench.DesignForChecks;
                bench.MaterialForChecks("FLOOR");
                // A click on the ground plane at (20.5, 0, 20.5) must lay the current material in
                // block (20,0,20).
                Click(new Vector3(20.5f, 0f, 20.5f));
                if (design.BlockAt(20, 0, 20) != "FLOOR")
                {
                    Console.WriteLine("    the ground click laid nothing");
                    return false;
                }
                bench.MaterialForChecks("WALL");
                // Dragging along height 1 from x 20.5 to 24.5 must fill blocks x 20 to 24 at (y 1,
                // z 20) with WALL.
                Drag(new Vector3(20.5f, 1f, 20.5f), new Vector3(24.5f, 1f, 20.5f));
                for (int x = 20; x <= 24; x++)
                    if (design.BlockAt(x, 1, 20) != "WALL")
                    {
                        Console.WriteLine($"    the drag missed ({x}, 1, 20)");
                        return false;
                    }
                Frame(new Vector2(-1, -1));
                // The aim is the top face of block (24,1,20), at height 2, so the right-click
                // lands on that block.
                Vector2 onBlock = bench.ScreenForChecks(new Vector3(24.5f, 2f, 20.5f));
                Frame(onBlock);
                bench.RightClickForChecks(onBlock);
                if (design.BlockAt(24, 1, 20) != null)
                {
                    Console.WriteLine("    the right-click did not take it away");
                    return false;
                }
                bench.UndoForChecks();
                if (design.BlockAt(24, 1, 20) != "WALL")
                {
                    Console.WriteLine("    undo did not put it back");
                    return false;
                }
                // A right-click that misses must not take a block, nor
                // forget the redo.
                Vector2 emptySpace = bench.ScreenForChecks(new Vector3(24.5f, 40f, 20.5f));
                Frame(emptySpace);
                bench.RightClickForChecks(emptySpace);
                if (design.BlockAt(24, 1, 20) != "WALL")
                {
                    Console.WriteLine("    a click on the sky took a block");
                    return false;
                }
                // Redo still holding the earlier removal shows the empty click did not clear it.
                bench.RedoForChecks();
                if (design.BlockAt(24, 1, 20) != null)
                {
                    Console.WriteLine("    an empty click forgot the redo");
                    return false;
                }
                // This undo puts the wall at (24,1,20) back before the door part starts.
                bench.UndoForChecks();
                // A door is marked by dragging over its opening; a drag
                // over the whole wall marks nothing.
                for (int z = 10; z <= 14; z++)
                {
                    design.SetBlock(10, 0, z, "FLOOR");
                    for (int y = 1; y <= 5; y++)
                        design.SetBlock(10, y, z, z is 12 or 13 && y <= 4 ? "DOOR" : "WALL");
                }
                bench.ToolForChecks("door");
                // Dragging from (1.5, 12.5) to (4.5, 13.5) over the x 10 face must mark exactly
                // the opening: y 1 to 4, z 12 to 13.
                Drag(new Vector3(10f, 1.5f, 12.5f), new Vector3(10f, 4.5f, 13.5f));
                if (design.Doors.Count != 1)
                {
                    Console.WriteLine("    no door marked: " + bench.StatusForChecks);
                    return false;
                }
                var door = design.Doors[0];
                if (door.X0 != 10 || door.X1 != 10 || door.Y0 != 1 || door.Y1 != 4 || door.Z0 != 12 || door.Z1 != 13)
                {
                    Console.WriteLine($"    the door is {door.X0}-{door.X1}, {door.Y0}-{door.Y1}, {door.Z0}-{door.Z1}");
                    return false;
                }
                // A drag across the whole wall, z 10 to 14, must not add a second door.
                Drag(new Vector3(10f, 1.5f, 10.5f), new Vector3(10f, 4.5f, 14.5f));
                if (design.Doors.Count != 1)
                {
                    Console.WriteLine("    a door the width of the wall was marked");
                    return false;
                }
                // Quarter (39,9,50) lies in block (9,2,12), just in front of the door on its -X
                // side. The click point (9.75, 2.3, 12.6) hits that detail piece rather than the
                // door cells.
                if (!design.SetQuarter(39, 9, 50, "PLANK"))
                {
                    Console.WriteLine("    could not dress the door");
                    return false;
                }
                Frame(new Vector2(-1, -1));
                Vector2 dressed = bench.ScreenForChecks(new Vector3(9.75f, 2.3f, 12.6f));
                Frame(dressed);
                // With the door tool active, a right-click on detail in front of the door must
                // still remove the door mark.
                bench.RightClickForChecks(dressed);
                if (design.Doors.Count != 0)
                {
                    Console.WriteLine("    a right-click on the dressed door left it marked: " + bench.StatusForChecks);
                    return false;
                }
                bench.UndoForChecks();
                if (design.Doors.Count != 1)
                {
                    Console.WriteLine("    undo did not mark the door again");
                    return false;
                }
                // A floor row at y 6 from x 30 to 36 is laid directly. The floor tool is then
                // dragged over its top faces at height 7.
                for (int x = 30; x <= 36; x++)
                    design.SetBlock(x, 6, 30, "FLOOR");
                bench.ToolForChecks("floor");
                Drag(new Vector3(30.5f, 7f, 30.5f), new Vector3(36.5f, 7f, 30.5f));
                var mark = design.UpperMark;
                // The resulting mark must sit on course 6 and span x 30 to 36.
                if (mark == null || mark.Y != 6 || mark.X0 != 30 || mark.X1 != 36)
                {
                    Console.WriteLine("    the floor mark is "
                        + (design.UpperMark is { } shown ? $"{shown.Y} {shown.X0}-{shown.X1}" : "missing"));
                    return false;
                }
                bench.ToolForChecks("sign");
                // With the sign tool, a ground click at (26.5, 0, 24.5) must stand the board on
                // block (26,0,24), facing +X by default.
                Click(new Vector3(26.5f, 0f, 24.5f));
                var sign = design.SaleSign;
                if (sign == null || sign.X != 26 || sign.Y != 0 || sign.Z != 24 || sign.Face != "+X")
                {
                    Console.WriteLine("    the board is "
                        + (design.SaleSign is { } board ? $"{board.X},{board.Y},{board.Z} {board.Face}" : "missing")
                        + ": " + bench.StatusForChecks);
                    return false;
                }
                // R turns the board before the next placement, so the click at (27.5, 0, 16.5)
                // must face +Z.
                bench.OnKeyDown(Key.R, false);
                Click(new Vector3(27.5f, 0f, 16.5f));
                sign = design.SaleSign;
                if (sign == null || sign.X != 27 || sign.Z != 16 || sign.Face != "+Z")
                {
                    Console.WriteLine("    R did not turn the board: " + bench.StatusForChecks);
                    return false;
                }
                Frame(new Vector2(-1, -1));
                Vector2 onSign = bench.ScreenForChecks(new Vector3(27.5f, 0f, 16.5f));
                Frame(onSign);
                // A right-click on the board must take it down, and undo must put it back at z 16.
                bench.RightClickForChecks(onSign);
                if (design.SaleSign != null)
                {
                    Console.WriteLine("    the right-click left the board up");
                    return false;
                }
                bench.UndoForChecks();
                sign = design.SaleSign;
                if (sign == null || sign.Z != 16)
                {
                    Console.WriteLine("    undo did not put the board back");
                    return false;
                }
                return true;
            }
            finally
            {
                // Deleting the temporary folder is best effort; a failure here does not change the
                // result.
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// A ten-by-eight house: a slab, walls up to the roof, and a
        /// second floor at course six.
        /// </summary>
        private static FreeBuilding House()
        {
            // The slab covers x 0 to 9 and z 0 to 7. Walls rise on all four edges for courses 1 to
            // 10, except course 6, which is a full floor across the footprint. The roof is on
            // course 11.
            var design = new FreeBuilding();
            Fill(design, 0, 0, 0, 9, 0, 7, "FLOOR");
            for (int y = 1; y <= 10; y++)
            {
                if (y == 6) { Fill(design, 0, 6, 0, 9, 6, 7, "FLOOR"); continue; }
                Fill(design, 0, y, 0, 9, y, 0, "WALL");
                Fill(design, 0, y, 7, 9, y, 7, "WALL");
                Fill(design, 0, y, 0, 0, y, 7, "WALL");
                Fill(design, 9, y, 0, 9, y, 7, "WALL");
            }
            Fill(design, 0, 11, 0, 9, 11, 7, "ROOF");
            return design;
        }

        /// <summary>Fills the box between two corners with one material.</summary>
        private static void Fill(FreeBuilding design, int x0, int y0, int z0, int x1, int y1, int z1, string material)
        {
            // Both corners are inclusive; a lower corner above the upper one on any axis fills
            // nothing.
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++) design.SetBlock(x, y, z, material);
        }

        private static StructureDefinition AuthoredHouse()
        {
            // A one-storey fixture of floor slab, ring walls to course 5, a roof with a ridge row,
            // a glazed patch on the x 9 wall and DOOR cells on x 9 at z 2 to 3. Its quarter ops
            // add framing members and a lantern capped with iron, giving enough detail for the
            // forge round trip to be meaningful.
            var d = new StructureDefinition
            {
                Name = "fx_authored_house",
                Group = "F — fixture",
                SizeX = 11, SizeY = 8, SizeZ = 8, Storeys = 1,
                NpcSpawnX = 4, NpcSpawnZ = 4,
                Ops = new List<StructureOp>
                {
                    new() { Op = "box",  X0 = 0, X1 = 9, Y0 = 0, Y1 = 0, Z0 = 0, Z1 = 7, Material = "FLOOR" },
                    new() { Op = "ring", X0 = 0, X1 = 9, Y0 = 1, Y1 = 5, Z0 = 0, Z1 = 7, Material = "WALL"  },
                    new() { Op = "box",  X0 = 0, X1 = 9, Y0 = 6, Y1 = 6, Z0 = 0, Z1 = 7, Material = "ROOF"   },
                    new() { Op = "box",  X0 = 0, X1 = 9, Y0 = 7, Y1 = 7, Z0 = 2, Z1 = 5, Material = "ROOF"   },
                    new() { Op = "glaze", X0 = 9, X1 = 9, Y0 = 2, Y1 = 3, Z0 = 5, Z1 = 6 },
                    new() { Op = "box",  X0 = 9, X1 = 9, Y0 = 1, Y1 = 4, Z0 = 2, Z1 = 3, Material = "DOOR" },
                },
                QuarterOps = new List<StructureOp>
                {
                    new() { Op = "box", X0 = 40, X1 = 40, Y0 = 7, Y1 = 7, Z0 = 20, Z1 = 27, Material = "FRAME" },
                    new() { Op = "box", X0 = 40, X1 = 41, Y0 = 16, Y1 = 16, Z0 = 20, Z1 = 27, Material = "FRAME" },
                    new() { Op = "box", X0 = 40, X1 = 40, Y0 = 4, Y1 = 19, Z0 = 7, Z1 = 7, Material = "FRAME" },
                    new() { Op = "box", X0 = 40, X1 = 40, Y0 = 4, Y1 = 19, Z0 = 16, Z1 = 16, Material = "FRAME" },
                    new() { Op = "box", X0 = 17, X1 = 18, Y0 = 20, Y1 = 22, Z0 = 17, Z1 = 18, Material = "LANTERN" },
                    new() { Op = "box", X0 = 17, X1 = 18, Y0 = 23, Y1 = 23, Z0 = 17, Z1 = 18, Material = "ANVIL_IRON" },
                },
            };
            return d;
        }

        /// <summary>
        /// Runs one check and returns 1 when it fails or throws, 0 when it passes. On an exception
        /// it prints the message and the first stack frame that mentions Belnozo, which points at
        /// this program's code rather than library frames.
        /// </summary>
        private static int Check(string name, Func<bool> test)
        {
            bool passed;
            try
            {
                passed = test();
            }
            catch (Exception e)
            {
                Console.WriteLine("  ERROR  " + name + ": " + e.Message);
                string? where = (e.StackTrace ?? "").Split(Environment.NewLine, StringSplitOptions.None)
                                                  .FirstOrDefault(line => line.Contains("Belnozo"))?.Trim();
                if (where != null)
                    Console.WriteLine("         " + where);
                return 1;
            }
            Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
            return passed ? 0 : 1;
        }

        /// <summary>
        /// CLIP and GLOW cells are dropped so block comparisons cover only the remaining materials.
        /// </summary>
        internal static Dictionary<(int x, int y, int z), string> StructureBlocksOf(StructureDefinition d)
            => StructureCells.Of(d).Blocks.Where(c => c.Value is not ("CLIP" or "GLOW"))
                                  .ToDictionary(c => c.Key, c => c.Value);
        /// <summary>
        /// Each item becomes asset, position, rotation and floor joined by commas. Sorting before
        /// joining makes two lists with the same items give the same digest in any order.
        /// </summary>
        internal static string FurnitureDigest(IEnumerable<BuildingFurnitureItem> items)
            => string.Join(";", items.Select(f => $"{f.AssetId},{f.X},{f.Y},{f.Z},{f.Rotation},{f.Upper}").Order());
        /// <summary>
        /// Equal counts plus every entry of a found in b with the same material means the two maps
        /// hold the same cells.
        /// </summary>
        internal static bool StructureBlocksEqual(IReadOnlyDictionary<(int x, int y, int z), string> a,
                                                  IReadOnlyDictionary<(int x, int y, int z), string> b)
            => a.Count == b.Count && a.All(c => b.TryGetValue(c.Key, out string? material) && material == c.Value);

        /// <summary>
        /// A structure standing on stone, as the walker meets it: door
        /// cells and marked doors are open, solid materials block.
        /// </summary>
        private sealed class WalkedStructure : IVoxelSource
        {
            private readonly IReadOnlyDictionary<(int x, int y, int z), string> _cells;
            private readonly List<StructureDoor> _doors;
            private readonly int _sizeX, _sizeZ, _oy, _pad;

            public WalkedStructure(IReadOnlyDictionary<(int x, int y, int z), string> cells,
                                   List<StructureDoor> doors, int sx, int sz, int oy, int pad)
            {
                _cells = cells; _doors = doors; _sizeX = sx; _sizeZ = sz; _oy = oy; _pad = pad;
            }

            /// <summary>
            /// World coordinates are shifted back by the pad and base height. Everything below the
            /// base is stone, and outside the footprint only the base course is stone. Inside, an
            /// empty cell on course 0 counts as stone, DOOR cells and any cell inside a marked door
            /// are air, and other materials are solid or air by BuildingPalette.IsSolid.
            /// </summary>
            public BlockType GetBlock(int wx, int wy, int wz)
            {
                int x = wx - _pad, y = wy - _oy, z = wz - _pad;
                if (y < 0) return BlockType.Stone;
                if (x < 0 || z < 0 || x >= _sizeX || z >= _sizeZ)
                    return y == 0 ? BlockType.Stone : BlockType.Air;
                if (!_cells.TryGetValue((x, y, z), out string? m))
                    return y == 0 ? BlockType.Stone : BlockType.Air;
                if (m == "DOOR" || _doors.Any(d => d.Contains(x, y, z))) return BlockType.Air;
                return BuildingPalette.IsSolid(m) ? BlockType.Stone : BlockType.Air;
            }

            /// <summary>
            /// Every position reports loaded, so the body never treats any part of the walk as
            /// unloaded.
            /// </summary>
            public bool IsLoaded(int wx, int wy, int wz) => true;
        }
    }
