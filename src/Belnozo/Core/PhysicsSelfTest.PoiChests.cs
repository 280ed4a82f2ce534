/*
 * Runs the POI chest and spawner self-checks and returns a failure count, printing each failure's
 * reason to the console as it happens. Each check is a lambda handed to Check, and whatever Check
 * returns is summed into failed. Most checks build a PoiBlueprint with one furnished building and
 * call PoiBindings.SyncInteriorChests to turn chest furniture into PoiChest bindings. They then
 * compare each binding's cell, facing, floor or loot against ExpectedPieceCell or a PoiFeature's
 * ChestWorld. The live checks save a blueprint to a temporary PoiDatabase, swap it in with
 * PoiPlacementSource.UseOverride, register a manual placement and let a VoxelWorld plant it, and
 * undo all of that in finally blocks.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>Checks that chests furnished into POI interiors bind to the cell, facing,
    /// floor and loot table they render with, open in a generated world, and that the
    /// spawner weapon row and the loot search list behave on both benches.</summary>
    public static int RunPoiChestChecks()
    {
        // Running total of what each Check call returns. The closing message treats zero as every
        // check passing, and the same total is returned.
        int failed = 0;

        // Without the chest fixture there is nothing to stand these checks on.
        if (!ChestTestFixtureReady())
        {
            // Prints a zero count and returns zero, so a run without the fixture is not counted as
            // failing. Several lambdas below repeat this guard before using the fixture.
            Console.WriteLine("0 POI chest check(s) FAILED (skipped - fixture missing).");
            return 0;
        }

        // Baseline binding: one chest piece at local cell (3,3) must become exactly one PoiChest.
        // That chest must record building index 0 and local cell 3,3, sit on the rendered cell,
        // and start with a table whose first entry is "rolled".
        failed += Check("a chest furnished into a building's interior becomes a real chest", () =>
        {
            var poi = new PoiBlueprint { Name = "Chest Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = GroundY, Z = GroundY, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 3, Z = 3 }],
            };
            poi.Buildings.Add(building);

            // SyncInteriorChests reads the building's Furniture list and rewrites poi.Chests for
            // it. It runs after the building is added to poi.Buildings, whose index (0 here) the
            // binding must record.
            PoiBindings.SyncInteriorChests(poi, building);

            if (poi.Chests.Count != 1)
            {
                Console.WriteLine($"    furnishing one chest produced {poi.Chests.Count} bindings");
                return false;
            }

            // Only this first binding is read; the count check above guarantees index 0 exists.
            var chest = poi.Chests[0];
            if (chest.InteriorBuilding != 0 || chest.InteriorLocalX != 3 || chest.InteriorLocalZ != 3)
            {
                Console.WriteLine("    the binding does not point back at the furniture it came from");
                return false;
            }

            // ExpectedPieceCell computes where a StructureFeature renders this piece for the given
            // structure, origin and rotation. The binding is compared to that rendered cell, not
            // to the raw local coordinates 3,3.
            var (cellX, cellZ) = ExpectedPieceCell(
                ChestTestStructure, building.X, building.Z, building.Rotation,
                building.Furniture[0]);
            // A match on both axes is required; one axis right and the other wrong still fails,
            // which catches a swapped or mirrored transform.
            if (chest.X != cellX || chest.Z != cellZ)
            {
                Console.WriteLine(
                    $"    the chest landed at {chest.X},{chest.Z}, not {cellX},{cellZ} - " +
                    "where a real StructureFeature actually renders the piece");
                return false;
            }

            // A freshly bound chest is seeded with the default table, not left empty.
            if (chest.Loot.Count == 0 || chest.Loot[0].ItemId != "rolled")
            {
                Console.WriteLine("    a freshly bound chest was not seeded a default table");
                return false;
            }
            return true;
        });

        // Same setup with a brazier asset in place of the chest. Sync must add no binding, so
        // being furniture alone never makes a piece a chest.
        failed += Check("ordinary furniture is never bound as a chest", () =>
        {
            var poi = new PoiBlueprint { Name = "Not A Chest Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "brazier_indoor", X = 3, Z = 3 }],
            };
            poi.Buildings.Add(building);

            PoiBindings.SyncInteriorChests(poi, building);

            // Any binding at all fails here, whatever its cell or table.
            if (poi.Chests.Count != 0)
            {
                Console.WriteLine($"    a brazier was bound as a chest ({poi.Chests.Count} binding(s))");
                return false;
            }
            return true;
        });

        // Facing is composed from the building's quarter-turns and the piece's own. A building at
        // Rotation 2 holding a piece at Rotation 1 must give a chest Rotation of 2 + 1 = 3.
        failed += Check("an interior chest's facing composes the building's turn and its own", () =>
        {
            var poi = new PoiBlueprint { Name = "Chest Rotation Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 2,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem
                {
                    AssetId = "loot_chest_common", X = 2, Z = 2, Rotation = 1,
                }],
            };
            poi.Buildings.Add(building);

            PoiBindings.SyncInteriorChests(poi, building);

            // The || short-circuits on a wrong count, and the message's conditional does the same,
            // so Chests[0] is never read from an empty list.
            if (poi.Chests.Count != 1 || poi.Chests[0].Rotation != 3)
            {
                Console.WriteLine(
                    $"    a half-turn building with a quarter-turn chest faces " +
                    $"{(poi.Chests.Count != 1 ? "nothing" : poi.Chests[0].Rotation.ToString())}, not 3");
                return false;
            }
            return true;
        });

        // The reach point is the chest's own floor, not the street beside the building.
        failed += Check("an interior chest's reach point sits on its own floor, above the street", () =>
        {
            var poi = new PoiBlueprint { Name = "Chest Floor Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 20, Z = 20, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 2, Z = 2 }],
            };
            poi.Buildings.Add(building);

            PoiBindings.SyncInteriorChests(poi, building);
            var chest = poi.Chests[0];

            // The feature is planted at site (3000,3000) with the terrain's natural height there
            // as its ground. Building X and Z are offsets from that site, as the street lookup at
            // 3000 + building.X shows.
            var terrain = new TerrainGenerator(FlaxBlockSize);
            var feature = new PoiFeature(poi, 3000, 3000,
                                         terrain.NaturalHeight(3000, 3000), terrain, null);

            float chestY = feature.ChestWorld(chest).Y;
            // One above the terrain height at the building's origin is the street level. An
            // interior chest must stand at least one block above that, on the structure's own
            // floor.
            int streetY = feature.HeightAt(3000 + building.X, 3000 + building.Z) + 1;

            // Example: if HeightAt returns 100, streetY is 101, and a chest Y below 102 fails.
            if (chestY < streetY + 1f)
            {
                Console.WriteLine(
                    $"    an interior chest sits at Y={chestY}, the street at Y={streetY} - " +
                    $"it did not use its own floor");
                return false;
            }
            return true;
        });

        // A chest on a stamped block reads the slab, not the banded ground column.
        failed += Check("a chest standing in a stamped room reads the slab, not the banded ground", () =>
        {
            var terrain = new TerrainGenerator(77);
            // Subtracting 50 gives the feature a ground level well away from the natural surface.
            // A chest that read the terrain column would then land at a clearly different Y from
            // the stamped slab.
            int banded = terrain.NaturalHeight(4000, 4000) - 50;

            var poi = new PoiBlueprint { Name = "Stamped Floor Probe" };
            // A single stone cell at local (5,0,5) is the stamped floor. The chest stands at the
            // same X and Z, so its reach point must come from this cell.
            poi.Blocks.Add(new AssetCellData {
                X = 5, Y = 0, Z = 5, Block = BlockType.Stone,
            });
            poi.Chests.Add(new PoiChest {
                X = 5, Z = 5, Asset = "loot_chest_common", Rotation = 0,
                Loot = [new LootEntry { ItemId = "rolled", Chance = 100 }],
            });

            // The feature's ground is the lowered banded value, not the terrain's natural height
            // at the site.
            var feature = new PoiFeature(poi, 4000, 4000, banded, terrain, null);
            var world = feature.ChestWorld(poi.Chests[0]);

            int slab = banded + 2;       // Y=0 + 1 for the ground + 1 for the base
            // What the chest would read from the ground under it at world (4005,4005), plus one,
            // to compare like with like with the slab.
            int column = feature.HeightAt(4005, 4005) + 1;

            // If the banded ground gives the same number, the check distinguishes nothing.
            if (column == slab)
            {
                Console.WriteLine($"    FLOOR: the banded ground reads {column} too, so the slab proves nothing here");
                return false;
            }

            // The chest must read exactly the slab value. Example: banded 80 gives a required Y of
            // 82, whatever the terrain column says.
            if (world.Y != slab)
            {
                Console.WriteLine(
                    $"    a chest on a stamped floor sits at Y={world.Y}, not on the slab at {slab} " +
                    $"(the banded ground would give {column})");
                return false;
            }

            return true;
        });

        // An outdoor chest inside a building's footprint must read the building's floor,
        // not the column it stands on.
        failed += Check("an outdoor chest inside a building's footprint reads the building's floor", () =>
        {
            if (!ChestTestFixtureReady())
            {
                return true;
            }

            // The plains prefab supplies the footprint size. Anchor turns a building at 0,0 with
            // rotation 0 into its footprint's minimum corner and extent.
            var probe = StructureLibrary.Prefab(
                ChestTestStructure, BuildStyle.ForBiome(Biome.Plains))!;
            var (footMinX, footMinZ, footWidth, footDepth) =
                StructureFeature.Anchor(0, 0, probe.SizeX, probe.SizeZ, 0);

            // The chest stands on the footprint's near edge; the terrain steps halfway there.
            int cz = footMinZ;
            // Past the guard below, footMinZ is at most -10, so footMinZ / 2 falls between the
            // building origin and its near edge. Example: footMinZ -12 puts the chest at world Z
            // 4988 and the step at 4994, between the chest and the building centre at 5000.
            int stepZ = 5_000 + footMinZ / 2;
            // Requires the near edge to be at least 10 cells from the origin, so the half-way step
            // sits at least 5 cells from either side. Example: footMinZ -10 gives a step at 4995,
            // with the chest at 4990 and the centre at 5000.
            if (-footMinZ <= 9)
            {
                Console.WriteLine(
                    $"    {ChestTestStructure} is only {footDepth} deep - too shallow for this " +
                    $"check to put a clean step between its centre and its own near edge");
                return false;
            }

            // The step terrain is built around stepZ, per the comment above, so the chest's own
            // column and the building origin's column stand on different sides of it.
            var terrain = new StepTerrain(stepZ, 0, 1000);

            var poi = new PoiBlueprint { Name = "Building Footprint Floor Probe" };
            poi.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0 });
            // The chest is centred across the footprint's width and placed on its near edge row.
            // That keeps it inside the footprint but across the step from the origin.
            poi.Chests.Add(new PoiChest {
                X = footMinX + footWidth / 2,
                Z = cz,
                Asset = "loot_chest_common", Rotation = 0,
                Loot = [new LootEntry { ItemId = "rolled", Chance = 100 }],
            });

            var feature = new PoiFeature(poi, 5000, 5000, 500, terrain, null);
            float chestY = feature.ChestWorld(poi.Chests[0]).Y;

            // A bare chest at the building's origin 0,0 supplies the reference floor height. The
            // edge chest must match it exactly, as a float compare.
            float buildingY = feature.ChestWorld(new PoiChest { X = 0, Z = 0 }).Y;

            if (chestY != buildingY)
            {
                Console.WriteLine(
                    $"    the chest at the far end of the building's own floor sits at Y={chestY}, " +
                    $"not the building's own Y={buildingY} - it read its own column instead of the slab");
                return false;
            }

            return true;
        });

        // Repeats the placement comparison for all four building rotations at origin (30,30),
        // using an off-centre piece at (3,5). A wrong turn direction then shows up as a cell
        // mismatch.
        failed += Check("an interior chest's world cell matches where it actually renders, turned or not", () =>
        {
            if (!ChestTestFixtureReady())
            {
                return true;
            }

            // Each yaw builds a fresh blueprint, so bindings from an earlier turn cannot leak into
            // the next. The first failing yaw ends the check.
            foreach (int yaw in new[] { 0, 1, 2, 3 })
            {
                var poi = new PoiBlueprint { Name = $"Chest Rotation Probe {yaw}" };
                var building = new PoiBuilding
                {
                    Structure = ChestTestStructure, X = 30, Z = 30, Rotation = yaw,
                    Furnished = true,
                    Furniture = [new BuildingFurnitureItem
                    {
                        AssetId = "loot_chest_common", X = 3, Z = 5,
                    }],
                };
                poi.Buildings.Add(building);

                PoiBindings.SyncInteriorChests(poi, building);
                var chest = poi.Chests[0];

                var (expectedX, expectedZ) = ExpectedPieceCell(
                    ChestTestStructure, building.X, building.Z, yaw,
                    building.Furniture[0]);

                if (chest.X != expectedX || chest.Z != expectedZ)
                {
                    Console.WriteLine(
                        $"    rotation {yaw}: chest bound at {chest.X},{chest.Z}, " +
                        $"not {expectedX},{expectedZ} - where a real StructureFeature actually renders it");
                    return false;
                }
            }
            return true;
        });

        // The first structure whose design publishes at an offset is the one this check
        // stands on; furniture in it must land where the structure really stamps it.
        failed += Check("furniture in a building whose design frame is offset still lands where it was put", () =>
        {
            // Picks the first structure, by sorted file name, that has a plains prefab, resolves
            // to a design, and publishes at a non-zero offset. Sorting keeps the choice the same
            // on every run over the same files.
            string? offending = null;
            BuildingBlueprint? bp = null;
            foreach (string file in Directory.GetFiles(Paths.Structures, "*.json").OrderBy(v => v))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                if (StructureLibrary.Prefab(id, BuildStyle.ForBiome(Biome.Plains)) is null)
                {
                    continue;
                }

                BuildingBlueprint? candidate = BuildingDesign.ResolveDesign(id);
                if (candidate is null)
                {
                    continue;
                }

                // Only a non-zero offset on either axis qualifies; files that fail the prefab or
                // design lookups are skipped before this.
                var (offsetX, offsetZ) = BuildingExport.PublishOffset(candidate);
                if (offsetX != 0 || offsetZ != 0)
                {
                    offending = id;
                    bp = candidate;
                    break;
                }
            }

            // With no qualifying structure the check fails rather than passing with nothing
            // tested, since the offset case is its whole point.
            if (offending is null || bp is null)
            {
                Console.WriteLine("    no building publishes at an offset - this check needs one standing");
                return false;
            }

            // A floor cell just inside the design's own floor corner.
            var (clearMinX, clearMinZ) = DesignFloorMin(bp);
            // The piece sits two cells inside the corner DesignFloorMin returns, so its
            // coordinates are in the design's own frame, not the published one.
            int pieceX = clearMinX + 2;
            int pieceZ = clearMinZ + 2;

            foreach (int yaw in new[] { 0, 1, 2, 3 })
            {
                var poi = new PoiBlueprint { Name = $"Ruin Frame Probe {yaw}" };
                var building = new PoiBuilding
                {
                    Structure = offending, X = 60, Z = 60, Rotation = yaw,
                    Furnished = true,
                    Furniture = [new BuildingFurnitureItem
                    {
                        AssetId = "loot_chest_common", X = pieceX, Z = pieceZ,
                    }],
                };
                poi.Buildings.Add(building);

                PoiBindings.SyncInteriorChests(poi, building);

                // Exactly one binding per yaw is required before its position means anything.
                if (poi.Chests.Count != 1)
                {
                    Console.WriteLine(
                        $"    rotation {yaw}: the setup bound {poi.Chests.Count} chests, not 1");
                    return false;
                }

                // The expected cell comes from the same offset structure id. The comparison
                // therefore includes whatever offset that structure stamps with, at every yaw.
                var (expectedX, expectedZ) = ExpectedPieceCell(
                    offending, building.X, building.Z, yaw, building.Furniture[0]);
                var chest = poi.Chests[0];
                if (chest.X != expectedX || chest.Z != expectedZ)
                {
                    Console.WriteLine(
                        $"    rotation {yaw}: bound at {chest.X},{chest.Z}, not {expectedX},{expectedZ} - " +
                        "measured from the floor the structure really stamps");
                    return false;
                }
            }
            return true;
        });

        // An untouched chest keeps its tuned table across a re-sync.
        failed += Check("re-syncing an untouched chest keeps the table exactly as it was", () =>
        {
            // The first sync binds the (2,2) piece with the default table, which is then replaced
            // by hand. A second piece is added, and the second sync must leave the tuned entry
            // untouched while binding the new piece.
            var poi = new PoiBlueprint { Name = "Chest Resync Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 2, Z = 2 }],
            };
            poi.Buildings.Add(building);
            PoiBindings.SyncInteriorChests(poi, building);

            // Clearing and re-adding leaves a single leather entry, so any trace of the default
            // table after the re-sync is detectable.
            poi.Chests[0].Loot.Clear();
            poi.Chests[0].Loot.Add(new LootEntry { ItemId = "material_leather", Chance = 40, CountMin = 2, CountMax = 4 });

            // Adding a second chest forces the re-sync to do real work instead of finding nothing
            // changed.
            building.Furniture.Add(new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 8, Z = 8 });
            PoiBindings.SyncInteriorChests(poi, building);

            // The binding is found by local cell rather than by index, because the re-sync holds
            // two bindings whose order this check does not fix.
            var kept = poi.Chests.First(c => c.InteriorLocalX == 2 && c.InteriorLocalZ == 2);
            if (kept.Loot.Count != 1 || kept.Loot[0].ItemId != "material_leather")
            {
                Console.WriteLine("    an untouched chest's table was replaced by the default on a re-sync");
                return false;
            }
            return true;
        });

        // Moving a chest's furniture changes its cell, so its binding starts over with the
        // default table.
        failed += Check("moving a chest's own furniture starts its table over, honestly", () =>
        {
            // Moving the only chest piece from (2,2) to (5,6) must leave exactly one binding. It
            // must sit at the new rendered cell and carry the default table instead of the tuned
            // leather entry.
            var poi = new PoiBlueprint { Name = "Chest Moved Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 2, Z = 2 }],
            };
            poi.Buildings.Add(building);
            PoiBindings.SyncInteriorChests(poi, building);

            // The table is tuned away from the default - this is what does not survive.
            poi.Chests[0].Loot.Clear();
            poi.Chests[0].Loot.Add(new LootEntry { ItemId = "material_leather", Chance = 40 });

            // The same furniture object is edited in place, so the next sync sees a local cell
            // that has no binding yet.
            building.Furniture[0].X = 5;
            building.Furniture[0].Z = 6;
            PoiBindings.SyncInteriorChests(poi, building);

            // More than one binding would mean the binding at the old cell was kept alongside the
            // new one.
            if (poi.Chests.Count != 1)
            {
                Console.WriteLine($"    moving one chest left {poi.Chests.Count} chests behind");
                return false;
            }

            var moved = poi.Chests[0];
            var (expectedX, expectedZ) = ExpectedPieceCell(
                ChestTestStructure, building.X, building.Z, building.Rotation, building.Furniture[0]);
            if (moved.X != expectedX || moved.Z != expectedZ)
            {
                Console.WriteLine(
                    $"    the chest did not follow its furniture - landed at {moved.X},{moved.Z}, " +
                    $"not {expectedX},{expectedZ}");
                return false;
            }

            // The table must be the default again, with "rolled" as its only entry, because the
            // binding is keyed on the new cell.
            if (moved.Loot.Count != 1 || moved.Loot[0].ItemId != "rolled")
            {
                Console.WriteLine(
                    "    a moved chest kept the old table instead of starting fresh - if this ever passes " +
                    "with more than one chest moving at once, check it is bound to the RIGHT one before " +
                    "treating it as an improvement");
                return false;
            }
            return true;
        });

        // Bindings follow the furniture's cell, not its index in the list.
        failed += Check("removing an unrelated earlier piece of furniture does not relink a later chest", () =>
        {
            // Two chest pieces at (1,1) and (4,4). The later one gets a tuned iron table, and
            // removing the first piece shifts the (4,4) piece from index 1 to index 0.
            var poi = new PoiBlueprint { Name = "Chest Reorder Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                Furnished = true,
                Furniture =
                [
                    new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 1, Z = 1 },
                    new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 4, Z = 4 },
                ],
            };
            poi.Buildings.Add(building);
            PoiBindings.SyncInteriorChests(poi, building);

            if (poi.Chests.Count != 2)
            {
                Console.WriteLine($"    two chest pieces produced {poi.Chests.Count} bindings");
                return false;
            }

            var later = poi.Chests.First(c => c.InteriorLocalX == 4 && c.InteriorLocalZ == 4);
            later.Loot.Clear();
            later.Loot.Add(new LootEntry { ItemId = "material_iron", Chance = 60 });

            // RemoveAt(0) changes every later index but no cell, which is the distinction this
            // check draws.
            building.Furniture.RemoveAt(0);
            PoiBindings.SyncInteriorChests(poi, building);

            if (poi.Chests.Count != 1)
            {
                Console.WriteLine($"    removing one piece left {poi.Chests.Count} chests, not 1");
                return false;
            }
            var survivor = poi.Chests[0];
            // The survivor must still be the (4,4) binding with its iron entry. That shows
            // bindings are matched by cell, not by list position.
            if (survivor.InteriorLocalX != 4 || survivor.InteriorLocalZ != 4)
            {
                Console.WriteLine("    the surviving chest is bound to the wrong cell after a reorder");
                return false;
            }
            if (survivor.Loot.Count != 1 || survivor.Loot[0].ItemId != "material_iron")
            {
                Console.WriteLine("    the surviving chest lost its table when its neighbour was deleted");
                return false;
            }
            return true;
        });

        failed += Check("a chest whose furniture is gone loses its binding on the next sync", () =>
        {
            // Clearing all furniture and syncing again must drop every binding for the building.
            // The count check on the first sync makes sure there was one to drop.
            var poi = new PoiBlueprint { Name = "Chest Gone Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 2, Z = 2 }],
            };
            poi.Buildings.Add(building);
            PoiBindings.SyncInteriorChests(poi, building);
            if (poi.Chests.Count != 1)
            {
                Console.WriteLine("    the setup itself did not bind a chest - proves nothing");
                return false;
            }

            // Clear removes every piece, so the second sync sees an interior with no chest
            // furniture at all.
            building.Furniture.Clear();
            PoiBindings.SyncInteriorChests(poi, building);

            if (poi.Chests.Count != 0)
            {
                Console.WriteLine($"    an emptied interior still carries {poi.Chests.Count} chest binding(s)");
                return false;
            }
            return true;
        });

        // Removing a chest through the panel also strips the furniture it came from, so the
        // next sync cannot bind it again.
        failed += Check("removing a chest from the panel strips its furniture so it cannot come back", () =>
        {
            // Covers deletion starting from the chest binding rather than from the furniture list.
            var poi = new PoiBlueprint { Name = "Chest Delete Probe" };
            var building = new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                Furnished = true,
                Furniture = [new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 2, Z = 2 }],
            };
            poi.Buildings.Add(building);
            PoiBindings.SyncInteriorChests(poi, building);
            // Returns false without a message if setup binds no chest, since everything after
            // depends on that one binding.
            if (poi.Chests.Count != 1) { return false; }

            // RemoveInteriorChest takes the binding itself. It must remove both the PoiChest and
            // the furniture piece it points at, checked separately just below.
            PoiBindings.RemoveInteriorChest(poi, poi.Chests[0]);

            if (poi.Chests.Count != 0)
            {
                Console.WriteLine("    the panel's X button did not remove the chest");
                return false;
            }
            if (building.Furniture.Count != 0)
            {
                Console.WriteLine("    the chest asset is still standing as furniture after being removed");
                return false;
            }

            // A second sync over the same blueprint: deleted stays deleted.
            PoiBindings.SyncInteriorChests(poi, building);
            // The repeat sync proves the furniture really left the building's list, because a
            // surviving piece would be bound again here.
            if (poi.Chests.Count != 0)
            {
                Console.WriteLine("    the deleted chest came back on the very next sync");
                return false;
            }
            return true;
        });

        failed += Check("removing an outdoor chest does not touch any building", () =>
        {
            var poi = new PoiBlueprint { Name = "Outdoor Chest Probe" };
            // A chest added directly to poi.Chests, in a blueprint with no buildings at all.
            // Removal must still drop it without touching building data.
            poi.Chests.Add(new PoiChest { X = 10, Z = 10 });

            PoiBindings.RemoveInteriorChest(poi, poi.Chests[0]);

            if (poi.Chests.Count != 0)
            {
                Console.WriteLine("    an outdoor chest survived its own removal");
                return false;
            }
            return true;
        });

        // A chest bound into a building, planted in a generated world, is opened through
        // the keeper and its loot comes to rest on its lid.
        failed += Check("a chest furnished into a real, generated building's interior can be opened, and its loot comes up onto its lid", () =>
        {
            if (!ChestTestFixtureReady())
            {
                return true;
            }

            // A one-entry table that is no default, so the drop names this chest's table.
            const string probeLoot = "chest_probe_live";

            // A fresh temp folder per run keeps this check's saved blueprint, items and mobs apart
            // from the game's own data and from other runs.
            var probeDirectory = Path.Combine(
                Path.GetTempPath(), "belnozo-poi-live-" + Guid.NewGuid().ToString("N"));
            // The current placement source is kept so the finally block can put it back after the
            // override.
            var originalPois = PoiPlacementSource.Pois;

            int siteX, siteZ;
            try
            {
                var blueprint = new PoiBlueprint { Id = "poi_chest_live", Name = "Chest Live Probe" };
                var building = new PoiBuilding
                {
                    Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                    Furnished = true,
                    Furniture =
                    [
                        new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 3, Z = 3 },
                    ],
                };
                blueprint.Buildings.Add(building);
                PoiBindings.SyncInteriorChests(blueprint, building);
                if (blueprint.Chests.Count != 1)
                {
                    Console.WriteLine("    the setup itself did not bind a chest - proves nothing");
                    return false;
                }

                // Chance 100 means the drop is expected every time. The check later looks for
                // exactly one drop carrying this id.
                blueprint.Chests[0].Loot = [new LootEntry { ItemId = probeLoot, Chance = 100 }];

                // Saving to a database in the temp folder and passing it to UseOverride is what
                // lets the generator find this blueprint by its id when planting.
                var poisDatabase = new PoiDatabase(probeDirectory);
                poisDatabase.Save(blueprint);
                PoiPlacementSource.UseOverride(poisDatabase);

                {
                    // A fixed seed makes the site search and the planted world come out the same
                    // on each run.
                    var world = new World.VoxelWorld(null!, 20260901);
                    var generator = world.Generator;

                    // Search outward for a flat, dry stretch high enough to stand the probe.
                    siteX = 0;
                    siteZ = 0;
                    bool dry = false;
                    // Searches rings of growing radius: ring r tests r * 8 evenly spaced points on
                    // a circle of radius r * 140. Example: the first ring, radius 8, tests 64
                    // points 1120 units from the origin.
                    for (int radius = 8; radius < GroundY && !dry; radius++)
                    {
                        for (int step = 0; step < radius * 8 && !dry; step++)
                        {
                            double angle = step * 2 * Math.PI / (radius * 8);
                            int centerX = (int)(Math.Cos(angle) * radius * 140);
                            int centerZ = (int)(Math.Sin(angle) * radius * 140);
                            int height = generator.NaturalHeight(centerX, centerZ);
                            // Sites whose natural height is 98 or lower are skipped. Ocean and
                            // mountain biomes are skipped next.
                            if (height <= 98)
                            {
                                continue;
                            }

                            Biome biome = generator.NaturalBiome(centerX, centerZ);
                            if (biome is Biome.Ocean or Biome.Mountains)
                            {
                                continue;
                            }

                            // Every sample on a grid from -24 to +24 around the centre, stepping
                            // by FlaxBlockSize, must lie within 6 of the centre height. The loops
                            // stop at the first sample that does not.
                            bool flatAndDry = true;
                            for (int dz = -24; dz <= 24 && flatAndDry; dz += FlaxBlockSize)
                            {
                                for (int dx = -24; dx <= 24 && flatAndDry; dx += FlaxBlockSize)
                                {
                                    flatAndDry = Math.Abs(
                                        generator.NaturalHeight(centerX + dx, centerZ + dz) - height) <= 6;
                                }
                            }

                            if (!flatAndDry)
                            {
                                continue;
                            }

                            // The first site that passes all three tests is used, and dry ends
                            // both loops.
                            siteX = centerX;
                            siteZ = centerZ;
                            dry = true;
                        }
                    }

                    if (!dry)
                    {
                        Console.WriteLine("    found nowhere flat and dry to stand the probe");
                        return false;
                    }

                    // Manual is shared and locked wherever this code touches it. The entry asks
                    // for poi_chest_live at the chosen site.
                    lock (PoiPlacementSource.Manual)
                    {
                        PoiPlacementSource.Manual.Add(new ValueTuple<int, int, string>(
                            siteX, siteZ, "poi_chest_live"));
                    }

                    var features = new List<WorldFeature>();
                    // Collecting features over a small square around the site is what plants the
                    // manual placement. The probe is then picked out by blueprint id from the
                    // features returned.
                    generator.Features.Collect(
                        new RectI(siteX - 8, siteZ - 8, siteX + 8, siteZ + 8), features);
                    var probeFeature = features
                        .OfType<PoiFeature>()
                        .FirstOrDefault(f => f.Blueprint.Id == "poi_chest_live");
                    if (probeFeature is null)
                    {
                        Console.WriteLine($"    the probe was never planted at ({siteX},{siteZ})");
                        return false;
                    }

                    // A count of one confirms the feature was planted from the saved blueprint,
                    // carrying its binding.
                    if (probeFeature.Blueprint.Chests.Count != 1)
                    {
                        Console.WriteLine(
                            $"    the planted feature carries {probeFeature.Blueprint.Chests.Count} " +
                            "chest(s), not the 1 that was saved - PlanSite is not reading the live blueprint");
                        return false;
                    }

                    // The item database in the temp folder gets a definition under the probe id,
                    // which the drop is matched on below. The mob database also comes from the
                    // temp folder, for the manager and keeper.
                    var itemsDirectory = Path.Combine(probeDirectory, "items");
                    var items = new ItemDatabase(itemsDirectory);
                    items.Load();
                    items.Save(new ItemDefinition
                    {
                        Id = probeLoot, Name = "Probe", Category = ItemCategory.Asset, Price = 10,
                    });
                    var mobs = new MobDatabase(Path.Combine(probeDirectory, "mobs"));
                    mobs.Load();

                    var manager = new EntityManager(world, items, seed: 1, mobs)
                                   {
                                       SuppressWildSpawns = true,
                                   };
                    // The keeper ties the world, the entity manager and both databases together;
                    // Prompt and Interact are then asked about the player.
                    var keeper = new PoiKeeper(world, manager, items, mobs, 1);

                    // The player stands at the chest's own reach point.
                    var chestWorld = probeFeature.ChestWorld(probeFeature.Blueprint.Chests[0]);
                    // Kept as separate floats because the lid test below measures the drop's
                    // offset from these three values.
                    float chestPX = chestWorld.X, chestPY = chestWorld.Y, chestPZ = chestWorld.Z;

                    var player = new Player();
                    player.TeleportTo(new System.Numerics.Vector3(chestPX, chestPY, chestPZ));

                    // The exact prompt string, with two spaces before E, must come back at the
                    // reach point. Any other string means the keeper did not offer this chest.
                    if (keeper.Prompt(player) != "OPEN CHEST  E")
                    {
                        Console.WriteLine(
                            $"    standing at the interior chest's own reach point, the prompt was " +
                            $"'{keeper.Prompt(player)}'");
                        return false;
                    }

                    var buildings = new BuildingDatabase(Paths.Buildings);
                    buildings.Load();
                    var furniture = new BuildingFurniture(world, buildings);
                    // Item3 of each tuple from Near is read as the piece's open flag. Before any
                    // interaction, no piece may have it set.
                    if (furniture.Near(player.Position, keeper.OpenInteriorChestCells(player.Position), null)
                         .Any(prop => prop.Item3))
                    {
                        Console.WriteLine("    the chest reads open before it was ever interacted with");
                        return false;
                    }

                    // Interact must return true before any drop is looked for.
                    if (!keeper.Interact(player))
                    {
                        Console.WriteLine("    the prompt offered OPEN CHEST but E did not open it");
                        return false;
                    }

                    // SingleOrDefault throws rather than picking one if two drops carry the probe
                    // id, so duplicates do not slip through as a pass.
                    var spawned = manager.Drops.SingleOrDefault(d => d.Item.Id == probeLoot);
                    if (spawned is null)
                    {
                        Console.WriteLine(
                            $"    FLOOR: the chest yielded {manager.Drops.Count} drop(s), " +
                            $"none of them its certain probe");
                        return false;
                    }

                    // The lid's size is measured off the chest asset's own cells.
                    var chestAsset = BuildingDesign.ResolveAsset.Invoke("loot_chest_common");
                    // The lid dimensions come from the chest asset's own cells; an asset with no
                    // cells fails the check instead of guessing.
                    if (chestAsset is null || chestAsset.Cells is not { Count: > 0 } chestCells)
                    {
                        Console.WriteLine(
                            "    FLOOR: the chest's art does not resolve, so its lid is a guess");
                        return false;
                    }

                    // Takes the narrower of the asset's X and Z cell spans, scales it by 0.25 and
                    // halves it. The result is the horizontal distance the drop may lie from the
                    // chest. Example: spans of 8 in X and 6 in Z give 6 × 0.25 × 0.5 = 0.75.
                    float lidWidth = Math.Min(chestCells.Max(c => c.X) - chestCells.Min(c => c.X) + 1,
                                              chestCells.Max(c => c.Z) - chestCells.Min(c => c.Z) + 1)
                                     * 0.25f * 0.5f;
                    // The Y span scaled the same way gives the lid's height. Example: cells
                    // spanning 4 in Y give 1.0.
                    float lidHeight = (chestCells.Max(c => c.Y) - chestCells.Min(c => c.Y) + 1)
                                      * 0.25f;

                    // Only horizontal distance is measured here; height is tested on its own
                    // below.
                    float lidReach = MathF.Sqrt((spawned.Position.X - chestPX) * (spawned.Position.X - chestPX)
                                    + (spawned.Position.Z - chestPZ) * (spawned.Position.Z - chestPZ));

                    // The drop must lie within the lid distance horizontally and strictly between
                    // lid height and one unit above it. Example: chestPY 101 with lidHeight 1.0
                    // needs a drop Y above 102 and below 103.
                    if (lidReach > lidWidth || spawned.Position.Y <= chestPY + lidHeight
                        || spawned.Position.Y >= chestPY + lidHeight + 1f)
                    {
                        Console.WriteLine(
                            $"    the camp chest's loot came to rest {lidReach:0.00} out from the chest " +
                            $"(its lid is {lidWidth:0.00} across) and {spawned.Position.Y - chestPY:0.00} over " +
                            $"its floor (the lid is {lidHeight:0.00} up)");
                        return false;
                    }

                    // The opened chest's own furniture piece must be drawn, and drawn open.
                    var openPieces = furniture.Near(player.Position,
                                                     keeper.OpenInteriorChestCells(player.Position), null)
                                               .Where(p => p.Item1 == "loot_chest_common")
                                               .ToList();
                    // Near is asked again after the interaction, with the keeper's open cells for
                    // the same position. The chest's own asset must be among the pieces, and at
                    // least one of them must be flagged open.
                    if (openPieces.Count == 0)
                    {
                        Console.WriteLine(
                            "    the opened chest's own furniture piece is not drawn at all");
                        return false;
                    }
                    if (!openPieces.Any(p => p.Item3))
                    {
                        Console.WriteLine(
                            "    the chest was opened but every drawn piece still reads closed - " +
                            "standing still the whole time, so a cache keyed only on movement " +
                            "would miss this");
                        return false;
                    }

                    return true;
                }
            }
            finally
            {
                // Runs whether the check passes, fails early or throws. It restores the source,
                // empties the whole manual list (not only the entry added here) and deletes the
                // temp folder.
                PoiPlacementSource.UseOverride(originalPois);
                lock (PoiPlacementSource.Manual)
                {
                    PoiPlacementSource.Manual.Clear();
                }

                if (Directory.Exists(probeDirectory))
                {
                    Directory.Delete(probeDirectory, recursive: true);
                }
            }
        });

        // A site planted empty must pick up a chest furnished and saved afterwards.
        failed += Check("furnishing a chest into an ALREADY-STANDING instance still works", () =>
        {
            if (!ChestTestFixtureReady())
            {
                return true;
            }

            // Same temp-folder isolation and saved placement source as the previous check; the
            // finally block undoes both.
            var probeDirectory = Path.Combine(
                Path.GetTempPath(), "belnozo-poi-restand-" + Guid.NewGuid().ToString("N"));
            var originalPois = PoiPlacementSource.Pois;

            int siteX, siteZ;
            try
            {
                // The building starts furnished but with no pieces, so the first planting carries
                // no chest.
                var blueprint = new PoiBlueprint { Id = "poi_chest_restand", Name = "Chest Restand Probe" };

                var building = new PoiBuilding
                {
                    Structure = ChestTestStructure, X = 0, Z = 0, Rotation = 0,
                    Furnished = true,
                    Furniture = [],
                };
                blueprint.Buildings.Add(building);

                var poisDatabase = new PoiDatabase(probeDirectory);
                poisDatabase.Save(blueprint);
                PoiPlacementSource.UseOverride(poisDatabase);

                // A different seed from the previous check gives this run its own world. The flat,
                // dry site search below is the same.
                var world = new World.VoxelWorld(null!, 20260902);
                var generator = world.Generator;

                siteX = 0;
                siteZ = 0;
                bool dry = false;
                for (int radius = 8; radius < GroundY && !dry; radius++)
                {
                    for (int step = 0; step < radius * 8 && !dry; step++)
                    {
                        double angle = step * 2 * Math.PI / (radius * 8);
                        int centerX = (int)(Math.Cos(angle) * radius * 140);
                        int centerZ = (int)(Math.Sin(angle) * radius * 140);
                        int height = generator.NaturalHeight(centerX, centerZ);
                        if (height <= 98)
                        {
                            continue;
                        }

                        var biome = generator.NaturalBiome(centerX, centerZ);
                        if (biome is Biome.Ocean or Biome.Mountains)
                        {
                            continue;
                        }

                        bool flatAndDry = true;
                        for (int dz = -24; dz <= 24 && flatAndDry; dz += FlaxBlockSize)
                        {
                            for (int dx = -24; dx <= 24 && flatAndDry; dx += FlaxBlockSize)
                            {
                                flatAndDry = Math.Abs(
                                    generator.NaturalHeight(centerX + dx, centerZ + dz) - height) <= 6;
                            }
                        }

                        if (!flatAndDry)
                        {
                            continue;
                        }

                        siteX = centerX;
                        siteZ = centerZ;
                        dry = true;
                    }
                }

                if (!dry)
                {
                    Console.WriteLine("    found nowhere flat and dry to stand the probe");
                    return false;
                }

                lock (PoiPlacementSource.Manual)
                {
                    PoiPlacementSource.Manual.Add(new ValueTuple<int, int, string>(
                        siteX, siteZ, "poi_chest_restand"));
                }

                // Plant it once, empty.
                var features = new List<WorldFeature>();
                // The first collection plants the site with the empty blueprint. It is found by
                // site coordinates, which stay fixed while the blueprint changes between the two
                // looks.
                generator.Features.Collect(
                    new RectI(siteX - 8, siteZ - 8, siteX + 8, siteZ + 8), features);
                if (features.OfType<PoiFeature>()
                            .FirstOrDefault(f => f.SiteX == siteX && f.SiteZ == siteZ) is null)
                {
                    Console.WriteLine($"    the probe was never planted at ({siteX},{siteZ})");
                    return false;
                }

                // Now furnish and save it, then look at the same site again.
                building.Furniture.Add(
                    new BuildingFurnitureItem { AssetId = "loot_chest_common", X = 3, Z = 3 });
                // The chest is added to the same building object saved earlier, bound, and saved
                // again to the same database before the second look.
                PoiBindings.SyncInteriorChests(blueprint, building);

                poisDatabase.Save(blueprint);
                var features2 = new List<WorldFeature>();
                generator.Features.Collect(
                    new RectI(siteX - 8, siteZ - 8, siteX + 8, siteZ + 8), features2);
                // The second collection covers the same square and must return a feature at the
                // same site; its blueprint is then inspected.
                if (features2.OfType<PoiFeature>()
                              .FirstOrDefault(f => f.SiteX == siteX && f.SiteZ == siteZ)
                   is not { } adopted)
                {
                    Console.WriteLine("    the site vanished on a second look - proves nothing about " +
                        "the chest");
                    return false;
                }

                // A count of 0 here means the standing instance kept the blueprint it was first
                // planted with.
                if (adopted.Blueprint.Chests.Count != 1)
                {
                    Console.WriteLine(
                        $"    an already-standing instance still carries {adopted.Blueprint.Chests.Count} " +
                        $"chest(s) after the interior was furnished and saved - a site planted once " +
                        $"never sees a later forge edit");
                    return false;
                }

                // No probe item is registered here; the check stops at the prompt and never opens
                // the chest.
                var itemsDirectory = Path.Combine(probeDirectory, "items");
                var items = new ItemDatabase(itemsDirectory);
                items.Load();
                var mobs = new MobDatabase(Path.Combine(probeDirectory, "mobs"));
                mobs.Load();

                var manager = new EntityManager(world, items, seed: 1, mobs)
                               {
                                   SuppressWildSpawns = true,
                               };
                var keeper = new PoiKeeper(world, manager, items, mobs, 1);

                var planted = adopted.ChestWorld(adopted.Blueprint.Chests[0]);

                var player = new Player();
                player.TeleportTo(new System.Numerics.Vector3(planted.X, planted.Y, planted.Z));

                // Only the prompt is checked. Seeing it at the adopted chest's reach point shows
                // the keeper finds a chest added after planting.
                bool opened = keeper.Prompt(player) == "OPEN CHEST  E";
                if (!opened)
                {
                    Console.WriteLine(
                        "    the chest is in the data but the prompt still says " +
                        $"'{keeper.Prompt(player)}'");
                    return false;
                }

                return true;
            }
            finally
            {
                PoiPlacementSource.UseOverride(originalPois);
                lock (PoiPlacementSource.Manual)
                {
                    PoiPlacementSource.Manual.Clear();
                }

                if (Directory.Exists(probeDirectory))
                {
                    Directory.Delete(probeDirectory, recursive: true);
                }
            }
        });

        // A spawner's weapon override arms its creatures in a dungeon and at a POI, and the
        // weapon row walks every weapon and back to the design's own.
        failed += Check("a spawner puts its own weapon in its creatures' hands, in a dungeon and at a POI, and its row walks every weapon back to the design's own", () =>
        {
            // Temp folder for this check's items and mobs, deleted in the finally block.
            var probeDirectory = Path.Combine(
                Path.GetTempPath(), "belnozo-spawnerweapon-" + Guid.NewGuid().ToString("N"));

            try
            {
                var items = new ItemDatabase(Path.Combine(probeDirectory, "items"));
                items.Load();

                // Saving two weapons guarantees the roster has at least two entries, so its first
                // and last positions can be told apart.
                var plantedWeapons = new[]
                {
                    ("probe_axe", "Probe Axe", Archetype.Axe),
                    ("probe_sword", "Probe Sword", Archetype.Sword),
                };
                foreach (var (id, name, archetype) in plantedWeapons)
                {
                    var blade = ItemDefinition.NewWeapon(archetype);
                    blade.Id = id;
                    blade.Name = name;
                    items.Save(blade);
                }

                // The same derivation the rows and the shop run.
                var weapons = CardWeapons.Roster(items);
                // With fewer than two weapons, the design weapon and the override weapon could not
                // be distinguished.
                if (weapons.Count < 2)
                {
                    Console.WriteLine($"    FLOOR: the item library holds {weapons.Count} weapon(s)");
                    return false;
                }

                // The first roster weapon is the mob's designed weapon, and the last is the one
                // the overrides hand out.
                var designWeapon = weapons[0];
                var cardWeapon = weapons[^1];

                var mobs = new MobDatabase(Path.Combine(probeDirectory, "mobs"));
                mobs.Load();
                // One hostile NPC mob designed with designWeapon. Both spawners below use it, so
                // only the override tells their creatures apart.
                mobs.Save(new MobBlueprint
                {
                    Id = "spawner_bandit", Name = "Bandit", IsNpc = true, Hostile = true,
                    HealthPoints = 40, DamagePoints = 6,
                    WeaponItemId = designWeapon.Id,
                });

                var world = new World.VoxelWorld(null!, 6);
                // Collects report lines from both Toggle calls and the row test, printed together
                // before the result is returned.
                List<string> lines = [];

                // The dungeon hall carries two spawners of the same mob - one overridden
                // to the chosen weapon, one as designed.
                var hall = new DungeonRoomBlueprint
                {
                    Id = "room_armed_probe", Name = "Armed", Type = "fight",
                    InteriorX = FlaxBlockSize, InteriorY = 6, InteriorZ = FlaxBlockSize,
                    Markers =
                    [
                        new RoomMarker { Kind = "spawner", X = 3, Y = 1, Z = 3 },
                        new RoomMarker { Kind = "spawner", X = 8, Y = 1, Z = 8 },
                    ],
                };

                // Spawner 0 on marker 0 gets the override, and spawner 1 on marker 1 keeps the
                // design. Each brings 2, so exactly two creatures should carry the card weapon.
                var dungeon = new DungeonBlueprint
                {
                    Id = "d_armed_probe", Name = "Armed Probe",
                    Rooms = [new DungeonRoomRef { Ref = hall.Id }],
                    Spawners =
                    [
                        new DungeonSpawner
                        {
                            Room = 0, Marker = 0, Mob = "spawner_bandit", Count = 2,
                            Override = new MobStatOverride { WeaponItemId = cardWeapon.Id },
                        },
                        new DungeonSpawner
                        {
                            Room = 0, Marker = 1, Mob = "spawner_bandit", Count = 2,
                        },
                    ],
                };

                // A separate manager per setting keeps the dungeon's mobs and the camp's mobs in
                // separate lists for the two Toggle counts.
                var dungeonManager = new EntityManager(world, items, seed: 2, mobs)
                                      {
                                          SuppressWildSpawns = true,
                                      };
                var keeper = new DungeonKeeper(world, dungeonManager, items, mobs, 2);
                var player = new Player();
                // The room resolver returns the hall for its own id and null for anything else, so
                // the layout is built from this one room.
                keeper.Enter(
                    new World.Features.DungeonFeature(
                        dungeon,
                        DungeonLayout.Assemble(dungeon, r => r.Ref == hall.Id ? hall : null),
                        siteX: 9950, siteZ: 9950,
                        groundY: 120,
                        instance: false,
                        reachable: false),
                    player);

                // One frame, so the staggered spawn actually materialises.
                keeper.Update(1f / 60f, player);

                // Toggle, declared at the end of this lambda, counts the creatures holding the
                // card weapon and records a line about them.
                bool dungeonArmed = Toggle("in the dungeon", dungeonManager.Mobs);

                // The POI, same mob, same override shape.
                var campCells = new PoiBlueprint
                {
                    Name = "Armed Camp",
                    Spawners =
                    [
                        new PoiSpawner
                        {
                            X = 10, Z = 10, Mob = "spawner_bandit", Count = 2,
                            Override = new MobStatOverride { WeaponItemId = cardWeapon.Id },
                        },
                        new PoiSpawner { X = 20, Z = 20, Mob = "spawner_bandit", Count = 2 },
                    ],
                };

                var campManager = new EntityManager(world, items, seed: 3, mobs)
                                   {
                                       SuppressWildSpawns = true,
                                   };

                var campGround = new TerrainGenerator(FlaxBlockSize);
                var campKeeper = new PoiKeeper(world, campManager, items, mobs, 1);
                // The camp's feature is handed straight to WakeForChecks rather than planted
                // through generation. The same split of two overridden and two designed is
                // expected.
                campKeeper.WakeForChecks(new PoiFeature(
                    campCells, 3_000, 3_000, campGround.NaturalHeight(3_000, 3_000), campGround,
                    null));

                bool campArmed = Toggle("at the POI", campManager.Mobs);

                // The same row, end to end: every weapon in the roster, back to the
                // design's own.
                var override_ = new MobStatOverride();
                // The mob's saved design, which the label reads for its own weapon when no
                // override is set.
                var design = mobs.Find("spawner_bandit");
                var labels = new List<string?>();
                // Records the label before each step. With two weapons the labels are [null, w0,
                // w1], and the third step wraps back to null, so Count + 1 steps visit each weapon
                // once and return.
                for (int step = 0; step <= weapons.Count; step++)
                {
                    labels.Add(override_.WeaponItemId);
                    CardWeapons.Walk(items, override_, +1);
                }

                // Passes only if the walk starts and ends at null and the recorded ids match the
                // roster in order.
                bool wraps = override_.WeaponItemId is null && labels[0] is null
                             && labels.Skip(1).Select((v, i) => v == weapons[i].Id).All(same => same);

                // From null, a step of -1 must land on the last roster weapon, the reverse of the
                // wrap.
                CardWeapons.Walk(items, override_, -1);
                bool backWalks = override_.WeaponItemId == weapons[^1].Id;

                // A blank override must read "AS DESIGNED - " plus the design weapon's name,
                // upper-cased and cut to at most 8 characters. An id with no matching item must
                // end in "- MISSING".
                var asDesigned = CardWeapons.Label(items, new MobStatOverride(), design);
                var named = CardWeapons.Label(items, new MobStatOverride { WeaponItemId = "no_such_blade" }, design);
                bool reads = asDesigned.StartsWith("AS DESIGNED - ")
                              && asDesigned.Contains(designWeapon.Name.ToUpperInvariant()[..Math.Min(8, designWeapon.Name.Length)])
                              && named.EndsWith("- MISSING");
                lines.Add($"the row: {weapons.Count} weapons and back to the design's own " +
                          $"{(wraps ? "in order" : "OUT OF ORDER")}, a step back lands on " +
                          $"{(backWalks ? "the last" : "SOMETHING ELSE")}; reads '{asDesigned}' and '{named}'");

                foreach (var line in lines)
                {
                    Console.WriteLine("    " + line);
                }

                // All five results must hold. The lines are printed first, so a failure shows
                // every measurement.
                return dungeonArmed && campArmed && wraps && backWalks && reads;

                // A local function that captures lines, cardWeapon and designWeapon; it is
                // callable above its declaration.
                bool Toggle(string where, List<Mob> mobList)
                {
                    int armed = mobList.Count(m => m.HeldItemId == cardWeapon.Id);

                    lines.Add($"{where}: {mobList.Count} mobs, {armed} issued with {cardWeapon.Id}, " +
                              $"{mobList.Count - armed} held {designWeapon.Name}");

                    // Exactly two armed creatures means the overridden pair got the card weapon.
                    // armed < Count also requires at least one creature left without it.
                    return armed == 2 && armed < mobList.Count;
                }
            }
            finally
            {
                if (Directory.Exists(probeDirectory))
                {
                    Directory.Delete(probeDirectory, recursive: true);
                }
            }
        });

        // The loot list narrows to what is typed, on the dungeon bench's loot panel and on
        // the POI bench, and a clicked row lands on the chest's entry.
        failed += Check("a chest's loot list narrows to what is typed, on the dungeon bench and the POI bench alike, and a pick lands on the chest", () =>
        {
            var probeDirectory = Path.Combine(
                Path.GetTempPath(), "belnozo-lootsearch-" + Guid.NewGuid().ToString("N"));

            try
            {
                var items = new ItemDatabase(Path.Combine(probeDirectory, "items"));
                items.Load();

                // Two names share Moonsilver and two share Blade, so a one-word search and a
                // two-word search give different rows.
                var planted = new List<(string Id, string Name)>
                {
                    ("probe_moon_blade", "Moonsilver Blade"),
                    ("probe_moon_mace", "Moonsilver Mace"),
                    ("probe_iron_blade", "Iron Blade"),
                };

                // Filler, so a row that is genuinely the whole list is still checkable.
                for (int f = 0; f < 30; f++)
                {
                    // Thirty filler swords push the list well past the three probes, so an
                    // unnarrowed list is easy to tell from a narrowed one.
                    planted.Add(($"probe_filler_{f:00}", $"Filler Rock {f:00}"));
                }

                foreach (var (id, name) in planted)
                {
                    var rock = ItemDefinition.NewWeapon(Archetype.Sword);
                    rock.Id = id;
                    rock.Name = name;
                    items.Save(rock);
                }

                // One renderer and widget set serve both the panel and the bench, so clicks on
                // either are resolved against the last frame drawn.
                var ui = new Rendering.UiRenderer();
                var widgets = new Rendering.Widgets(ui);
                List<string> lines = [];
                bool ok = true;

                // The panel edits chest, a plain list of entries, in place; the click checks below
                // read that list directly.
                var panel = new LootPanel(widgets, items);
                var chest = new List<LootEntry>();
                // One frame of the open panel at the full screen its clicks are measured against.
                void Settle()
                {
                    // The panel's layout is computed for a 1920×1080 screen, which the click
                    // coordinates below assume.
                    ui.Begin(1920, 1080);
                    widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
                    panel.Draw(1920, 1080);
                }
                // Each finding is kept to be printed at the end; one that does not hold fails the check.
                void Show(string line, bool holds)
                {
                    // Appends " - WRONG" to a finding that does not hold and folds it into ok, so
                    // every finding is still printed.
                    lines.Add(line + (holds ? "" : " - WRONG"));
                    ok &= holds;
                }
                static string Ids(IReadOnlyList<string> shown) => "[" + string.Join(", ", shown) + "]";
                // The rows shown are exactly these, in any order.
                static bool Same(IReadOnlyList<string> shown, params string[] ids) =>
                    shown.Count == ids.Length && ids.All(shown.Contains);
                // Opening the panel and drawing one frame lays out its widgets, so a click can
                // land on them.
                panel.Open(chest, "CHEST HOLDS");
                Settle();

                // Click the panel's search field where the panel lays it down.
                float panelW = MathF.Min(720f, 1840f);
                // At 1920×1080 these give a panel 720 wide and 560 high, and a slot width of (720
                // - 60) / 4 = 165. The click lands at X 600 + 12 + 82.5 = 694.5 and Y 260 + 560 -
                // 46 + 17 = 791.
                float panelH = MathF.Min(560f, 1000f);
                float slotW = (panelW - 60) / 4f;
                widgets.Click(new System.Numerics.Vector2(
                    (1920f - panelW) * 0.5f + 12f + slotW * 0.5f,
                    (1080f - panelH) * 0.5f + panelH - 46f + 17f), false);
                Settle();

                var picker = panel.SearchForChecks;
                // Items with an empty id are not counted, matching what the list is expected to
                // show.
                int total = items.All.Count(i => !string.IsNullOrEmpty(i.Id));
                // Once the field is focused, the unfiltered list must show all of them, and no
                // fewer than the 33 planted here.
                if (!panel.IsTyping || picker.ShownForChecks.Count != total || total < planted.Count)
                {
                    Console.WriteLine(
                        $"    FLOOR: the list is {(panel.IsTyping ? "open" : "SHUT")}, showing " +
                        $"{picker.ShownForChecks.Count} of {total}");
                    return false;
                }

                // The upper-case query must still match the mixed-case names, so matching ignores
                // case.
                foreach (char c in "MOONSILVER")
                {
                    panel.OnCharacter(c);
                }
                Settle();
                Show("dungeon, \"MOONSILVER\": " + Ids(picker.ShownForChecks),
                    Same(picker.ShownForChecks, "probe_moon_blade", "probe_moon_mace"));

                // After " bl" the query has two words, and only a name matching both may remain:
                // the blade, not the mace.
                foreach (char c in " bl")
                {
                    panel.OnCharacter(c);
                }
                Settle();
                Show($"dungeon, \"MOONSILVER BL\", every word: " + Ids(picker.ShownForChecks),
                    Same(picker.ShownForChecks, "probe_moon_blade"));
                // Three Backspaces remove " bl" and return to the one-word query, which must bring
                // the mace back.
                for (int b = 0; b < 3; b++)
                {
                    panel.OnKeyDown(Silk.NET.Input.Key.Backspace);
                }
                Settle();
                Show($"dungeon, three Backspaces back to \"{picker.Query}\": " + Ids(picker.ShownForChecks),
                    Same(picker.ShownForChecks, "probe_moon_blade", "probe_moon_mace"));

                // RowForChecks gives a row's click position for an id, or null. With null no click
                // happens, and the chest test below fails.
                if (picker.RowForChecks("probe_moon_mace") is { } row)
                {
                    widgets.Click(row, false);
                }
                Settle();
                // The click must add exactly one entry, the mace, to the chest and leave the list
                // open for further picks.
                Show("dungeon, the mace clicked: the chest holds [" + string.Join(", ", chest.Select(e => e.ItemId))
                     + "], list " + (panel.IsTyping ? "still open" : "shut"),
                     chest.Count == 1 && chest[0].ItemId == "probe_moon_mace" && panel.IsTyping);

                // The POI bench gets its own databases under the temp folder and shares only the
                // item database with the panel above.
                var bench = new PoiForgeScreen(widgets,
                    new PoiDatabase(Path.Combine(probeDirectory, "pois")),
                    new DungeonDatabase(Path.Combine(probeDirectory, "dungeons")),
                    new MobDatabase(Path.Combine(probeDirectory, "mobs")),
                    items, new AssetDatabase(Path.Combine(probeDirectory, "assets")));
                // Like Settle, but draws the bench so its loot picker is laid out before a click.
                void SettleBench()
                {
                    ui.Begin(1920, 1080);
                    widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
                    bench.Draw(1920, 1080);
                }

                // A rolled entry, opened where it is.
                var moneyEntry = new LootEntry { ItemId = "rolled", Chance = 50 };
                // ChooseLoot opens the picker on an existing entry, and that entry is what a pick
                // rewrites.
                bench.ChooseLoot(moneyEntry);
                SettleBench();
                var pocketPicker = bench.LootPickerForChecks.Item1;

                // The list must take typing and show more rows than total, with "rolled" first,
                // ahead of every item.
                Show($"POI, opened: {(bench.IsTyping ? "takes typing" : "DOES NOT TAKE TYPING")}" +
                     $", {pocketPicker.ShownForChecks.Count} rows, the roll first",
                     bench.IsTyping && pocketPicker.ShownForChecks.Count > total
                     && pocketPicker.ShownForChecks[0] == "rolled");

                // "probe_iron" appears in no item name, so the iron blade can match only by its
                // id.
                foreach (char c in "probe_iron")
                {
                    bench.OnCharacter(c);
                }
                SettleBench();
                Show("POI, \"probe_iron\" by id: " + Ids(pocketPicker.ShownForChecks),
                    Same(pocketPicker.ShownForChecks, "probe_iron_blade"));

                bench.OnKeyDown(Silk.NET.Input.Key.R, false);
                if (pocketPicker.RowForChecks("probe_iron_blade") is { } pocketRow)
                {
                    widgets.Click(pocketRow, false);
                }
                // The click must rewrite the chosen entry's ItemId in place and close the picker.
                // Item2 of LootPickerForChecks must then read null, and typing must stop.
                Show($"POI, the iron blade clicked: the line pays {moneyEntry.ItemId}, list " +
                     $"{(bench.LootPickerForChecks.Item2 is null ? "shut" : "STILL OPEN")}",
                     moneyEntry.ItemId == "probe_iron_blade" && bench.LootPickerForChecks.Item2 is null && !bench.IsTyping);

                foreach (var line in lines)
                {
                    Console.WriteLine("    " + line);
                }

                return ok;
            }
            finally
            {
                // Deletion errors are swallowed, so a failed cleanup never changes the check's
                // result or hides an earlier exception.
                try
                {
                    Directory.Delete(probeDirectory, recursive: true);
                }
                catch
                {
                    // Best effort cleanup of the temp directory.
                }
            }
        });

        // The count is printed as a summary line and returned, so the caller gets the same total.
        Console.WriteLine(failed == 0
            ? "All POI chest checks passed."
            : $"{failed} POI chest check(s) FAILED.");

        return failed;
    }
}
