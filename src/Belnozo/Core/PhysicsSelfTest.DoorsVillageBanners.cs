using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Features;


namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    public static int RunDoorChecks()
    {
        int failures = 0;

        failures += Check("looking at a door finds its whole leaf, not one block", () =>
        {
            var world = new DoorWall();
            var eye = new Vector3(6.5f, 2.5f, 5.5f);
            var dir = new Vector3(1, 0, 0);

            DoorLeaf? leaf = Doors.Sighted(world, eye, dir);
            if (leaf == null || leaf.IsOpen) return false;
            if (leaf.Voxels.Count != 6) return false;   // 2 wide × 3 tall
            return leaf.Voxels.All(v => v.X == 10 && v.Z >= 5 && v.Z <= 6 && v.Y is >= 1 and <= 3)
                   && leaf.Prompt.StartsWith("OPEN");
        });

        failures += Check("a door out of reach or out of view is not offered", () =>
        {
            var world = new DoorWall();
            // Too far away: from x = -20 the wall at x = 10 is 30 blocks along the ray, so nothing
            // may be offered even though the leaf is directly ahead.
            if (Doors.Sighted(world, new Vector3(-20, 2.5f, 5.5f), new Vector3(1, 0, 0)) != null) return false;
            // Facing away from the wall the ray never meets the leaf, which sits only at x = 10.
            if (Doors.Sighted(world, new Vector3(6.5f, 2.5f, 5.5f), new Vector3(-1, 0, 0)) != null) return false;
            // Looking along the wall but off to one side: z = 1.5 is outside the leaf's z span of
            // 5 to 6, so the ray passes beside it.
            if (Doors.Sighted(world, new Vector3(6.5f, 2.5f, 1.5f), new Vector3(1, 0, 0)) != null) return false;
            return true;
        });

        failures += Check("an opened doorway is recognised again so it can be closed", () =>
        {
            var world = new DoorWall();
            var dir = new Vector3(1, 0, 0);
            var eye = new Vector3(6.5f, 2.5f, 5.5f);
            // Open it: the village puts air where the door was.
            foreach (var (x, y, z) in Doors.Sighted(world, eye, dir)!.Voxels)
                world.Replace(x, y, z, BlockType.Air);

            // Without the WasDoor predicate the air cells left by opening are plain air, so the
            // open doorway can only be found again by asking where doors used to be.
            DoorLeaf? leaf = Doors.Sighted(world, eye, dir, world.WasDoor);
            return leaf != null
                && leaf.IsOpen
                && leaf.Prompt.StartsWith("CLOSE")
                && leaf.Voxels.Count == 6;
        });

        failures += Check("an ordinary gap is not mistaken for a door", () =>
        {
            // Air where there was never a door — a gap cleared out of the wall.
            var world = new DoorWall();
            // Looking along +Z from x = 0.5 the ray never reaches the x = 10 wall, so this first
            // probe only has empty space in front of it.
            if (Doors.Sighted(world, new Vector3(0.5f, 2.5f, 5.5f),
                              new Vector3(0, 0, 1), world.WasDoor) != null) return false;
            // Cells at z = 8, y = 4 to 5 are cleared to air but were never door, so WasDoor has to
            // reject them even though they look just like an opened leaf.
            world.Replace(10, 4, 8, BlockType.Air);
            world.Replace(10, 5, 8, BlockType.Air);
            return Doors.Sighted(world, new Vector3(6.5f, 4.5f, 8.5f),
                                 new Vector3(1, 0, 0), world.WasDoor) == null;
        });

        failures += Check("a merchant stall's open front is never offered as a door", () =>
        {
            // Several of the street stalls are three sides and an open front —
            // there is no wall in that face at all. The inside of the empty
            // frame must not pass for a real doorway.
            var style = BuildStyle.ForBiome(Biome.Plains);
            // Every axis direction is tried, because an open stall front can be looked at from any
            // side of the frame.
            var looks = new[] {
                new Vector3(1, 0, 0), new Vector3(-1, 0, 0),
                new Vector3(0, 0, 1), new Vector3(0, 0, -1),
            };

            int checkedStalls = 0;
            foreach (string name in SettlementSource.StreetStalls)
            {
                IPrefab? prefab = StructureLibrary.Prefab(name, style);
                if (prefab == null) continue;
                // The count goes up only for stalls that really built, so the final threshold
                // fails if the stall list or the library stops producing them.
                checkedStalls++;

                // The prefab is placed with a ground offset of 6, which is why the probing eye
                // sits at y = 9.5, roughly head height above that floor.
                var world = new PrefabWorld(prefab, 6);
                // The loop runs a few cells past SizeX and SizeZ so that eyes standing just
                // outside the open front are tested as well as eyes inside.
                for (int x = 0; x <= prefab.SizeX + 4; x++)
                    for (int z = 0; z <= prefab.SizeZ + 4; z++)
                        foreach (var look in looks)
                        {
                            // Head height, at every cell in and around the stall.
                            var eye = new Vector3(x + 0.5f, 9.5f, z + 0.5f);
                            DoorLeaf? leaf = Doors.Sighted(world, eye, look,
                                                           world.WasDoor);
                            if (leaf != null)
                            {
                                Console.WriteLine(
                                    $"    {name}: door offered at ({x},{z}) " +
                                    $"facing {look} — {leaf.Voxels.Count} voxels");
                                return false;
                            }
                        }
            }
            // At least three stalls must have been probed; otherwise a missing stall list would
            // pass without testing anything.
            return checkedStalls >= 3;
        });

        failures += Check("a real house door still opens and shuts after the stall fix", () =>
        {
            // A genuine building with a closed door in it must still have the
            // door found, and once open it must be found again as the same
            // leaf the village placed.
            var style = BuildStyle.ForBiome(Biome.Plains);
            int checkedBuildings = 0;
            foreach (string name in SettlementSource.StreetHomes
                                     .Concat(SettlementSource.CornerBuildings))
            {
                IPrefab? prefab = StructureLibrary.Prefab(name, style);
                if (prefab == null) continue;

                var world = new PrefabWorld(prefab, 6);
                var closed = world.CellsOf(BlockType.Door);
                // A home with no door cells gives nothing to aim at, so it is skipped and left out
                // of the count.
                if (closed.Count == 0) continue;   // not every home has one
                checkedBuildings++;

                var (dx, _, dz) = closed[0];
                // A leaf spanning a single X column lies in a wall running along Z, so the player
                // looks across it along +X; otherwise the look is along +Z.
                var wide = closed.Max(c => c.X) - closed.Min(c => c.X) + 1 == 1
                    ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1);
                // Outside the threshold, looking back in — the way a player
                // arrives, so the recess behind is not what is being counted.
                int doorY = (closed.Min(c => c.Y) + closed.Max(c => c.Y)) / 2;
                // The eye is pulled back two cells along the look direction so it starts in front
                // of the threshold and has to travel through it.
                var eye = new Vector3(dx + 0.5f, doorY + 0.5f, dz + 0.5f)
                          - wide * 2f;

                DoorLeaf? leaf = Doors.Sighted(world, eye, wide,
                                               world.WasDoor);
                if (leaf == null || leaf.IsOpen)
                {
                    Console.WriteLine($"    {name}: closed door not found");
                    return false;
                }
                // The leaf found must match every door cell the building placed, so a partial or
                // over-grown flood of the door shows up here.
                if (leaf.Voxels.Count != closed.Count)
                {
                    Console.WriteLine(
                        $"    {name}: leaf of {leaf.Voxels.Count}, " +
                        $"building placed {closed.Count}");
                    return false;
                }

                // Open it the way the game does, and it must be recognised
                // again as an open leaf of the same size.
                foreach (var (x, y, z) in leaf.Voxels)
                    world.Replace(x, y, z, BlockType.Air);

                // The same eye and direction are reused, so any difference in what is found comes
                // only from the door having been opened.
                DoorLeaf? reopened = Doors.Sighted(world, eye, wide,
                                                   world.WasDoor);
                if (reopened == null || !reopened.IsOpen)
                {
                    Console.WriteLine($"    {name}: opened door cannot be shut again");
                    return false;
                }
                if (reopened.Voxels.Count != leaf.Voxels.Count)
                {
                    Console.WriteLine(
                        $"    {name}: reopened leaf is {reopened.Voxels.Count}, " +
                        $"was {leaf.Voxels.Count}");
                    return false;
                }
            }
            // Requiring four buildings with doors keeps the check from passing when most prefabs
            // fail to load or have no doors.
            return checkedBuildings >= 4;
        });

        failures += Check("an override survives the chunk being regenerated", () =>
        {
            // An opened door must stay open when its chunk is generated afresh.
            var open = new BlockOverrides();
            var fresh = new Chunk(new ChunkPos(0, 0, 0));
            // Raw is written directly to stand for what generation produced, before any overrides
            // are applied.
            fresh.Raw[Chunk.Index(4, 5, 6)] = BlockType.Door;   // terrain put a door
            open.Set(4, 5, 6, BlockType.Air);
            open.ApplyTo(fresh);
            if (fresh.Get(4, 5, 6) != BlockType.Air) return false;

            // ApplyTo is re-run on every load.
            fresh.Raw[Chunk.Index(4, 5, 6)] = BlockType.Door;
            open.ApplyTo(fresh);
            if (fresh.Get(4, 5, 6) != BlockType.Air) return false;

            // And an override outside this chunk leaves its blocks alone.
            fresh.Raw[Chunk.Index(8, 5, 6)] = BlockType.Stone;
            // The override at x = 1000 lies outside chunk (0,0,0), so applying it must leave the
            // stone at (8,5,6) alone.
            open.Set(1000, 5, 6, BlockType.Air);
            open.ApplyTo(fresh);
            return fresh.Get(8, 5, 6) == BlockType.Stone;
        });

        failures += Check("a stall bricked up by the old door bug heals itself on load", () =>
        {
            // A shutter that landed on a stall with no wall in that face left
            // a placed block over open air. Such an override is dropped on
            // load, so a save made while the stall was bricked up still loads
            // clean, while a genuinely opened door stays open.
            var open = new BlockOverrides();

            var fresh = new Chunk(new ChunkPos(0, 0, 0));
            fresh.Raw[Chunk.Index(4, 5, 6)] = BlockType.Door;   // terrain has a door in it
            open.Set(4, 5, 6, BlockType.Air);                   // the door was opened
            // Raw at (9,5,6) was never set, so this Wood override sits over generated air. That is
            // the stray shutter case.
            open.Set(9, 5, 6, BlockType.Wood);                  // a shutter over open air
            open.ApplyTo(fresh);
            if (fresh.Get(4, 5, 6) != BlockType.Air) return false;

            // The stray shutter must not invent a wall that was never there.
            if (fresh.Get(9, 5, 6) != BlockType.Air) return false;

            // And it is dropped, leaving only the open door to save.
            if (open.TryGet(9, 5, 6, out _)) return false;
            // Only the door-opening override at (4,5,6) may be left once the stray shutter
            // override is discarded.
            return open.Count == 1;
        });

        failures += Check("a closed door blocks and an open one does not", () =>
        {
            return Blocks.IsSolid(BlockType.Door) && !Blocks.IsSolid(BlockType.Air);
        });

        failures += Check("an opened door survives the save round trip", () =>
        {
            // The save records the opened door as air over generated blocks.
            string folder = Path.Combine(Path.GetTempPath(),
                                         "belnozo_selftest_doors_" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, "save_1.json");
                SaveSystem.Write(new SaveData
                {
                    Seed = 1234,
                    Name = "Doors",
                    Blocks =
                    {
                        new SavedBlock { X = 10, Y = 2, Z = 5, Block = BlockType.Air },
                        new SavedBlock { X = 10, Y = 3, Z = 5, Block = BlockType.Air },
                    },
                }, path);

                SaveData? read = SaveSystem.Read(path);
                // Both saved cells have to come back, and the Air values have to survive the round
                // trip as real overrides.
                if (read == null || read.Blocks.Count != 2) return false;

                var overrides = new BlockOverrides();
                foreach (var b in read.Blocks)
                    overrides.Set(b.X, b.Y, b.Z, b.Block);

                // And loading them over freshly generated terrain opens the door again.
                var fresh = new Chunk(new ChunkPos(0, 0, 0));
                // Door cells are put into fresh terrain at the saved coordinates, so that applying
                // the loaded overrides shows the door opened again.
                fresh.Raw[Chunk.Index(10, 2, 5)] = BlockType.Door;
                fresh.Raw[Chunk.Index(10, 3, 5)] = BlockType.Door;
                overrides.ApplyTo(fresh);

                return fresh.Get(10, 2, 5) == BlockType.Air
                    && fresh.Get(10, 3, 5) == BlockType.Air;
            }
            finally { Directory.Delete(folder, true); }
        });

        failures += Check("every village home has a for-sale board outside its door", () =>
        {
            // Every home for sale in a village gets a board of its own. Check
            // every village near the spawn, and that each board stands where
            // its home marked it.
            var gen = new TerrainGenerator(20260821);
            int villages = 0, homes = 0, signs = 0, matched = 0;
            // This scans a 7 by 7 grid of 1024-block tiles around the origin; each RectI covers
            // one tile inclusively, from tx*1024 to tx*1024+1023.
            for (int tz = -3; tz <= 3; tz++)
                for (int tx = -3; tx <= 3; tx++)
                {
                    var feats = new System.Collections.Generic.List<WorldFeature>();
                    gen.Features.Collect(
                        new RectI(tx * 1024,
                                  tz * 1024,
                                  tx * 1024 + 1023,
                                  tz * 1024 + 1023),
                        feats);

                    var ground = feats.OfType<VillageGroundFeature>().ToList();
                    // Only for-sale homes whose origin lies inside some village ground are
                    // counted, so structures that stand alone are ignored.
                    var sale = feats.OfType<StructureFeature>()
                        .Where(f => SettlementSource.ForSale(f.Prefab))
                        .Where(f => ground.Any(g => g.Bounds.Contains(f.OriginX, f.OriginZ)))
                        .ToList();
                    // Tiles with no for-sale homes add nothing, and they do not count as villages.
                    if (sale.Count == 0) continue;
                    villages++;
                    homes += sale.Count;

                    var signsHere = feats.OfType<HomeSignFeature>().ToList();
                    signs += signsHere.Count;

                    // Every home in the village has a board of its own.
                    foreach (var home in sale)
                    {
                        if (!signsHere.Any(b => b.HomeX == home.OriginX
                                             && b.HomeZ == home.OriginZ))
                        {
                            Console.WriteLine(
                                $"    a {home.Name} at {home.OriginX},{home.OriginZ} " +
                                $"has no board");
                            return false;
                        }
                    }

                    foreach (var home in sale)
                    {
                        var spot = home.SaleSignWorld();
                        if (spot == null)
                        {
                            // A home that marks no spot for its board is not checked here.
                            continue;
                        }
                        var (x, z, yOffset, facingX, facingZ) = spot.Value;
                        // First cannot throw here, because the loop above already returned false
                        // for any home without a matching board.
                        var sign = signsHere.First(b => b.HomeX == home.OriginX
                                                     && b.HomeZ == home.OriginZ);
                        // The board's ground height is the home's ground plus the marked offset; a
                        // home at GroundY 64 with offset 1 needs a board at 65.
                        if (sign.X != x || sign.Z != z || sign.GroundY != home.GroundY + yOffset
                            || sign.Facing.Item1 != facingX || sign.Facing.Item2 != facingZ)
                        {
                            Console.WriteLine(
                                $"    the {home.Name} at {home.OriginX},{home.OriginZ} " +
                                $"has its board at {sign.X},{sign.GroundY},{sign.Z}, " +
                                $"not where it was marked");
                            return false;
                        }
                        matched++;
                    }
                }

            // If the scan finds no village at all the check fails, so a seed or generator change
            // cannot leave this test silently empty.
            if (villages == 0)
            {
                Console.WriteLine("    no villages with homes found");
                return false;
            }
            Console.WriteLine($"    {villages} village(s), {homes} home(s), {signs} board(s), {matched} where marked");
            return true;
        });

        failures += Check("every authored doorway is big enough to actually walk through", () =>
        {
            // A doorway must be at least as tall and as wide as the player,
            // or he cannot pass through it.
            int minHeight = (int)MathF.Ceiling(Player.Height);   // room above his head
            int minWidth = (int)MathF.Ceiling(Player.Width);     // room beside him
            var style = BuildStyle.ForBiome(Biome.Plains);
            int checkedDoorways = 0;
            foreach (string name in SettlementSource.StreetHomes
                                     .Concat(SettlementSource.CornerBuildings))
            {
                IPrefab? prefab = StructureLibrary.Prefab(name, style);
                if (prefab == null) continue;

                // Pull the prefab's authored voxels out directly — the BlockType.Door
                // cells are wherever the layout's doorway sits. No terrain queries needed.
                var buffer = new Chunk(new ChunkPos(0, 0, 0));
                // The prefab is built at the chunk origin straight into a scratch chunk, with a
                // fixed random seed, so its authored voxels can be read back the same way every
                // run.
                var writer = new StructureWriter(buffer, prefab, 0, 0, 0, 0,
                                                 new StructureRandom(1));
                prefab.Build(writer);

                var doors = new List<(int X, int Y, int Z)>();
                // The whole 32 by 32 by 32 buffer is scanned, which assumes the prefab fits inside
                // one chunk at the origin.
                for (int x = 0; x < 32; x++)
                    for (int y = 0; y < 32; y++)
                        for (int z = 0; z < 32; z++)
                            if (buffer.Get(x, y, z) == BlockType.Door) doors.Add((x, y, z));
                if (doors.Count == 0) continue;   // a street house with no doorway at all
                checkedDoorways++;

                // One authored doorway spans one gap in whichever wall it sits
                // in: a run along X or a run along Z.
                int ySpan = doors.Max(d => d.Y) - doors.Min(d => d.Y) + 1;
                int xSpan = doors.Max(d => d.X) - doors.Min(d => d.X) + 1;
                int zSpan = doors.Max(d => d.Z) - doors.Min(d => d.Z) + 1;
                // The wider of the two horizontal spans is taken as the doorway width, because one
                // span is 1 (the wall's thickness) and the other is the gap.
                int gapWidth = Math.Max(xSpan, zSpan);

                if (ySpan < minHeight || gapWidth < minWidth)
                {
                    Console.WriteLine(
                        $"    {name}: opening {gapWidth} wide x {ySpan} tall, " +
                        $"needs {minWidth} x {minHeight}");
                    return false;
                }
            }
            return checkedDoorways >= 4;
        });

        Console.WriteLine(failures == 0 ? "All door checks passed." : $"{failures} door check(s) FAILED.");
        return failures;
    }

    // ------------------------------------------------------------------
    // Entering a village should say the village's name
    // ------------------------------------------------------------------
    public static int RunVillageBannerChecks()
    {
        int failures = 0;

        failures += Check("anything with something big to say can raise the card, and it fades out like a village's", () =>
        {
            // Big moments other than villages share the same card, which sits
            // off to one side and holds the line long enough to be read.
            var card = new TitleCard();
            card.Show("BOSS FELLED");
            if (card.Text != "BOSS FELLED")
            {
                Console.WriteLine($"    the card reads '{card.Text ?? "nothing"}'");
                return false;
            }

            // It builds up to where it holds, not straight to there.
            card.Update(null, 0.2f);
            // After 0.2 s the card must be strictly between hidden and full, which shows it fades
            // in rather than popping up.
            if (card.Alpha <= 0f || card.Alpha >= 1f)
            {
                Console.WriteLine($"    a fifth of a second in it is at {card.Alpha:0.##}, not part way up");
                return false;
            }

            // And it holds.
            card.Update(null, 1.0f);
            // A small tolerance allows for float rounding once the fade-in has finished.
            if (card.Alpha < 0.999f)
            {
                Console.WriteLine($"    a second and a bit in it is at {card.Alpha:0.##}, not held at full");
                return false;
            }

            // And it lets go on its own.
            card.Update(null, 5f);
            // Five more seconds goes past the hold and the fade-out, so both the text and the
            // alpha must be cleared.
            if (card.Text != null || card.Alpha != 0f)
            {
                Console.WriteLine("    it never went away");
                return false;
            }

            // It shares the one card: a line shown while standing in a
            // village is not replaced by the village's name.
            card.Update("Thornvale", 0.1f);
            card.Show("LEARNED CHAINS");
            card.Update("Thornvale", 0.1f);
            if (card.Text != "LEARNED CHAINS")
            {
                Console.WriteLine($"    standing in a village turned the card back into '{card.Text}'");
                return false;
            }

            // And an empty line is a no-op.
            card.Show("");
            if (card.Text != "LEARNED CHAINS")
            {
                Console.WriteLine("    an empty line blanked the card");
                return false;
            }
            return true;
        });

        failures += Check("entering a village raises the card, and it fades back out", () =>
        {
            var card = new TitleCard();
            card.Update(null, 0.1f);
            if (card.Text != null || card.Alpha != 0f) return false;

            card.Update("Thornvale", 0.1f);
            if (card.Text != "Thornvale") return false;
            // A tenth of a second in, it is part way up, not there.
            if (card.Alpha <= 0f || card.Alpha >= 1f) return false;

            // A second later it is fully there.
            card.Update("Thornvale", 1.0f);
            // Here the hold is checked for exactly 1, which is stricter than the 0.999 tolerance
            // in the check above.
            if (card.Alpha != 1f) return false;

            // And then it lets go again on its own.
            card.Update("Thornvale", 10f);
            return card.Text == null && card.Alpha == 0f;
        });

        failures += Check("standing in a village does not re-raise the card", () =>
        {
            var card = new TitleCard();
            card.Update("Dunthorpe", 0.1f);
            // Staying in the same village for a long time lets the card expire, and it must not
            // start again while the village name is unchanged.
            card.Update("Dunthorpe", 10f);
            if (card.Text != null) return false;

            // Still gone a frame later.
            card.Update("Dunthorpe", 0.1f);
            return card.Text == null;
        });

        failures += Check("leaving and returning announces the village again", () =>
        {
            var card = new TitleCard();
            card.Update("Ferndale", 10f);
            // A null village for half a second marks leaving, and that is what allows the same
            // name to be announced again later.
            card.Update(null, 0.5f);

            // Out amongst the fields, then back in the same village.
            card.Update("Ferndale", 0.1f);
            return card.Text == "Ferndale" && card.Alpha > 0f;
        });

        Console.WriteLine(failures == 0
            ? "All village banner checks passed."
            : $"{failures} village banner check(s) FAILED.");
        return failures;
    }
}
