/*
 * Runs self-checks on lifted and stacked buildings in places. Each check is a lambda handed to
 * Check, and the results are summed into one failure count. Most checks build a PoiBlueprint in
 * memory, stand it as a PoiFeature over a StepTerrain, and compare the heights it reports
 * (StandsAt, BuildingBase, HeightAt, ChestWorld, BossWorld) with numbers worked out from the
 * structure's SizeY. Others save and reload blueprints through a PoiDatabase in a throwaway
 * directory, or plan a stack into a generated VoxelWorld. A failing check prints its reason
 * through LiftSay, which returns false so the check can return in one expression.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks for lifted buildings in places.  A place with no lift must stand
/// exactly as it did before lifts existed.  A lift is saved and read back.
/// Joined pieces stand on one level, and a stacked piece floats a storey up.
/// Whatever stands in a stacked piece takes its lift.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>Runs the lift checks, printing why each failing one failed, and
    /// returns how many failed.</summary>
    public static int RunLiftChecks()
    {
        // Check's results are added up here, and the method returns the total; each lambda returns
        // true to pass.
        int fails = 0;
        // The golden lines are hashed and compared with the stored LiftGoldenHash, so any change
        // to an unlifted place's features, heights or stamps changes the hash.
        fails += Check("a place with no lift is byte for byte what it was before the lift existed: the features, the heights, the stamps",
            () =>
            {
                List<string> golden = LiftGoldenLines();
                string hash = LiftGoldenOf(golden);
                // While no golden is stored, the check prints the hash this build gives and its
                // line count, then fails, so an empty golden can never pass.
                if (LiftGoldenHash.Length == 0)
                {
                    Console.WriteLine($"    LIFT GOLDEN {hash} ({golden.Count} lines)");
                    // An unset variable becomes an empty path, and the length test below then
                    // skips writing the dump.
                    string path = Environment.GetEnvironmentVariable("BW_LIFT_GOLDEN_DUMP") ?? "";
                    if (path.Length > 0) File.WriteAllLines(path, golden);
                    return false;
                }
                if (hash == LiftGoldenHash) return true;
                // On a mismatch both hashes are printed, and the lines can be dumped the same way
                // to find which line moved.
                Console.WriteLine($"    the golden is {LiftGoldenHash}, this build gives {hash} ({golden.Count} lines)");
                string dump = Environment.GetEnvironmentVariable("BW_LIFT_GOLDEN_DUMP") ?? "";
                if (dump.Length > 0) File.WriteAllLines(dump, golden);
                return false;
            });

        fails += Check("a building with no lift writes no lift, and one with a lift writes it and reads it back - saved, turned, and loaded again",
            () =>
            {
                // Each run gets its own temp directory through a fresh Guid, and the finally block
                // below deletes it even when a step returns early or throws.
                string dir = Path.Combine(Path.GetTempPath(), "belnozo_lift_json_" + Guid.NewGuid());
                try
                {
                    // A stacked building's two floors differ in LIFT ONLY:
                    // that pair is what has to survive, beside the flat one.
                    PoiBlueprint plain = new PoiBlueprint { Id = "plain", Name = "Plain" };
                    // The plain building leaves Lift unset (null), while the stacked pair sets 0
                    // and 64; a lift of 0 has to be written, unlike an absent one.
                    plain.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure });
                    PoiBlueprint tall = new PoiBlueprint { Id = "stacked", Name = "Stacked" };
                    tall.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, Lift = 0 });
                    tall.Buildings.Add(new PoiBuilding { Structure = ChestTestStructure, Lift = 64 });
                    PoiDatabase db = new PoiDatabase(dir);
                    db.Save(plain);
                    db.Save(tall);
                    string plainText = File.ReadAllText(Path.Combine(dir, "plain.json"));
                    string tallText = File.ReadAllText(Path.Combine(dir, "stacked.json"));
                    // The whole plain file is searched case-insensitively, so no property name or
                    // value in it may contain those four letters.
                    if (plainText.Contains("lift", StringComparison.OrdinalIgnoreCase))
                        return LiftSay("    a building with no lift wrote one into its file");
                    // Matching the exact text "\"lift\": 0" relies on the serializer writing a
                    // camel-cased property with a colon and one space, as in indented output.
                    if (!tallText.Contains("\"lift\": 0") || !tallText.Contains("\"lift\": 64"))
                        return LiftSay("    a lift of 0 and one of 64 were not both written:\n" + tallText);
                    // A fresh database, so the file is what is READ.
                    PoiDatabase reloaded = new PoiDatabase(dir);
                    // Only a new PoiDatabase that loads from disk proves that the file, not an
                    // in-memory blueprint, carries the lifts.
                    reloaded.Load();
                    if (reloaded.Find("plain").Buildings[0].Lift.HasValue)
                        return LiftSay("    a building with no lift came back with one");
                    // SequenceEqual compares position by position, so the load has to keep the
                    // order of the buildings as well as their lifts.
                    int?[] lifts = reloaded.Find("stacked").Buildings.Select(b => b.Lift).ToArray();
                    if (!lifts.SequenceEqual(new int?[] { 0, 64 }))
                        return LiftSay("    a lift of 0 and one of 64 came back as something else");
                    // Turned, the lifts travel with their buildings like
                    // anything else.
                    int?[] turned = reloaded.Find("stacked").Turned(1).Buildings.Select(b => b.Lift).ToArray();
                    return !turned.SequenceEqual(new int?[] { 0, 64 })
                        ? LiftSay("    turned, the lifts changed")
                        : true;
                }
                finally
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            });

        // Both layouts come from LiftStack, joined and unjoined, over the same land and at the
        // same place origin, so any difference comes from joining alone.
        fails += Check("four JOINED pieces abutting stand on ONE level to the voxel, a stack's top piece a storey above them, where the same four unjoined each take the land under their own middle",
            () =>
            {
                if (!ChestTestFixtureReady()) return false;
                StructureDefinition structure = StructureLibrary.Find(ChestTestStructure);
                // The land is a StepTerrain, so unjoined pieces can meet differing heights; the
                // unjoined run below fails the check if they do not.
                StepTerrain land = new StepTerrain(1000 + structure.SizeZ / 2, 104, 110);

                // Whether every column under the first four pieces stands on
                // the place's level, how many do not, and the last height read.
                (bool level, int off, int seen) FourStandLevel(bool joined)
                {
                    // The place stands at 1000,1000 with ground 100, so every column under a
                    // joined piece must report 101, one above that ground.
                    PoiFeature place = new PoiFeature(LiftStack(structure, joined), 1000, 1000, 100, land);
                    int off = 0;
                    int seen = 0;
                    foreach (PoiBuilding b in place.Blueprint.Buildings.Take(4))
                    {
                        // LiftFootprint gives each building's world rectangle for a place at
                        // 1000,1000, and the loops visit every column inside it, edges included.
                        RectI footprint = LiftFootprint(b, structure, 1000, 1000);
                        for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
                            for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                            {
                                seen = place.StandsAt(x, z);
                                if (seen != 100 + 1) off++;
                            }
                    }
                    // seen holds only the last column read, kept for the failure message.
                    return (off == 0, off, seen);
                }

                (bool alone, int offLevel, int offSeen) = FourStandLevel(true);
                if (!alone)
                    return LiftSay($"    {offLevel} column(s) under four joined pieces are not at the place's height (the last read {offSeen})");

                // If the unjoined pieces also stand level, the step in the land never reached them
                // and the joined result would pass by chance, so the check fails.
                if (FourStandLevel(false).level)
                    return LiftSay("    the same four pieces, unjoined, also stand at one level: the check proves nothing on this land");

                PoiFeature stack = new PoiFeature(LiftStack(structure, true), 1000, 1000, 100, land);
                // The FLOOR of each building, read back.
                List<int> floors = stack.Blueprint.Buildings.Select(b => stack.BuildingBase(b)).ToList();
                if (!floors.Take(4).All(h => h == 100) || floors[4] != 100 + structure.SizeY)
                    return LiftSay($"    the building floors are [{string.Join(", ", floors)}], not four at 100 and one at {100 + structure.SizeY}");

                return true;
            });

        fails += Check("a building lifted clear of the ground levels nothing: the land under a place of one is the land as it lies - and joined, it is flattened",
            () =>
            {
                if (!ChestTestFixtureReady()) return false;
                StructureDefinition structure = StructureLibrary.Find(ChestTestStructure);
                StepTerrain land = new StepTerrain(1000, 100, 108);
                // StandsOn(lift) places one building with the given lift and counts the columns it
                // stands on whose height ShapeColumn changes from the natural land.
                int StandsOn(int lift)
                {
                    int off = 0;
                    // The building as a place stands it: its floor the lift over the place's
                    // ground, and floating when the lift is above it.
                    IPrefab prefab = StructureLibrary.Prefab(ChestTestStructure, BuildStyle.ForBiome(Biome.Plains))!;
                    StructureFeature fillers = new StructureFeature(prefab, land, 1000, 1000,
                        land.NaturalHeight(1000, 1000) + lift - 1, 0, 1UL) { Floating = lift > 0 };
                    RectI footprint = fillers.Footprint;
                    for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
                        for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                        {
                            // Columns the building does not stand on are skipped, so only its own
                            // ground is counted.
                            if (!fillers.StandsOn(x, z)) continue;
                            ColumnShape shape = new ColumnShape { Height = land.NaturalHeight(x, z) };
                            fillers.ShapeColumn(x, z, ref shape);
                            if (shape.Height != land.NaturalHeight(x, z)) off++;
                        }
                    return off;
                }
                // A lift of SizeY must leave every column as it lies. A lift of 0 must move at
                // least one, or the land is too even to tell the two cases apart.
                int floating = StandsOn(structure.SizeY);
                int joined = StandsOn(0);
                if (floating != 0)
                    return LiftSay($"    {floating} column(s) under a floating building were moved off the land");
                return joined > 0
                    ? true
                    : LiftSay("    a joined building did not flatten the land under it either: the check proves nothing on this land");
            });

        fails += Check("planned into a real world, a stack stands its joined pieces at the place's own floor and its top piece a storey up, floating: it shapes no column, has no doorstep, and its blocks start a storey higher",
            () =>
            {
                if (!ChestTestFixtureReady()) return false;
                StructureDefinition structure = StructureLibrary.Find(ChestTestStructure);
                VoxelWorld world = new VoxelWorld(null, 4242);
                Vector3 spawn = world.FindSpawn();
                PoiPlacementSource source = StoryFarmstead.Source(world.Generator);
                if (source == null) return LiftSay("    the world has no place source");

                PoiBlueprint stack = LiftStack(structure, true);
                List<WorldFeature> features = null;
                int gx = 0, gz = 0;
                // Up to 60 sites are tried, stopping at the first that plans. x moves by GroundY
                // per attempt, and z cycles through offsets of 0, 25 and 50.
                for (int attempt = 0; attempt < 60 && features == null; attempt++)
                {
                    gx = (int)spawn.X + GroundY * attempt;
                    gz = (int)spawn.Z + 25 * (attempt % 3);
                    features = source.PlanStory(stack, gx, gz, true);
                }
                if (features == null) return LiftSay("    no site near the spawn would plan the stack");

                // First throws if the plan holds no PoiFeature; the height checks below are all
                // measured from this place's GroundY.
                PoiFeature poi = (PoiFeature)features.First(f => f is PoiFeature);
                List<StructureFeature> buildings = features.OfType<StructureFeature>().ToList();
                // The stack must plan exactly five buildings, one StructureFeature per piece.
                if (buildings.Count != 5) return LiftSay($"    the stack planned {buildings.Count} buildings, not five");
                // Only the buildings over the first piece's footprint.
                RectI footprint = LiftFootprint(stack.Buildings[0], structure, gx, gz);
                // Footprint equality picks out the two buildings stacked on the first piece's
                // rectangle, and Floating then splits them into the lower and upper floor.
                List<StructureFeature> floating = buildings.Where(b => b.Footprint == footprint && b.Floating).ToList();
                List<StructureFeature> grounded = buildings.Where(b => b.Footprint == footprint && !b.Floating).ToList();
                if (floating.Count != 1 || grounded.Count != 1)
                    return LiftSay($"    over the first piece's footprint stand {grounded.Count} grounded and {floating.Count} floating buildings, not one of each");

                // Every non-floating piece must have its platform one below the place, so a place
                // at 70 puts each platform at 69.
                foreach (StructureFeature b in buildings.Where(b => !b.Floating))
                    if (b.GroundY != poi.GroundY - 1)
                        return LiftSay($"    a joined piece's platform is at {b.GroundY}, not {poi.GroundY - 1} (the place stands at {poi.GroundY})");

                StructureFeature top = floating[0];
                // The top piece's platform sits SizeY higher than a joined one's, at the place's
                // GroundY + SizeY - 1.
                if (top.GroundY != poi.GroundY + structure.SizeY - 1)
                    return LiftSay($"    the top piece's platform is at {top.GroundY}, not {poi.GroundY + structure.SizeY - 1}");
                if (top.DoorPad != null) return LiftSay("    a floating piece has a doorstep");

                int shaped = 0;
                // Every column around the top piece, widened by FlaxBlockSize, starts at height
                // 120 with dirt over stone. Any true return, height change, claim or tree ban
                // counts as shaping.
                RectI probe = top.Bounds.Expanded(FlaxBlockSize);
                for (int z = probe.MinZ; z <= probe.MaxZ; z++)
                    for (int x = probe.MinX; x <= probe.MaxX; x++)
                    {
                        ColumnShape col = new ColumnShape { Height = 120, Surface = BlockType.Dirt, Filler = BlockType.Stone };
                        if (top.ShapeColumn(x, z, ref col) || col.Height != 120 || col.Claimed || col.TreesBanned) shaped++;
                    }
                if (shaped > 0)
                    return LiftSay($"    a floating piece shaped {shaped} column(s)");

                (int lowJoined, int highJoined)? joinedDoor = StampedYRange(grounded[0], footprint, grounded[0].GroundY - 2, grounded[0].GroundY + structure.SizeY + 4);
                (int lowTop, int highTop)? topDoor = StampedYRange(top, footprint, top.GroundY - 2, top.GroundY + structure.SizeY + 4);
                if (joinedDoor == null || topDoor == null) return LiftSay("    a piece stamped nothing");
                // The grounded piece's lowest stamped course must be the place's own GroundY, one
                // above its platform.
                if (joinedDoor.Value.lowJoined != poi.GroundY)
                    return LiftSay($"    the grounded piece's first course is at {joinedDoor.Value.lowJoined}, not the place's own {poi.GroundY}");
                // Both the low and the high stamped y of the top piece must be exactly SizeY above
                // the piece under it, so the whole shape is lifted and not stretched.
                return topDoor.Value.lowTop - joinedDoor.Value.lowJoined == structure.SizeY && topDoor.Value.highTop - joinedDoor.Value.highJoined == structure.SizeY
                    ? true
                    : LiftSay($"    the top piece's blocks run {topDoor.Value.lowTop}..{topDoor.Value.highTop} over the piece under it's {joinedDoor.Value.lowJoined}..{joinedDoor.Value.highJoined}: not {structure.SizeY} higher");
            });

        // -- Furniture, doors, packs: what stands on a lifted building ------
        fails += Check("everything that stands in a stacked building takes its lift: the chest in its furniture, the boss out of its door; and what stands on the land under it does not",
            () =>
            {
                if (!ChestTestFixtureReady()) return false;
                StructureDefinition cottage = StructureLibrary.Find(ChestTestStructure);
                BuildingBlueprint design = BuildingDesign.ResolveDesign(ChestTestStructure);
                // Heights are expected to be 100 throughout, which gives fixed numbers below:
                // stand height 101, and the land-height comparisons.
                StepTerrain flat = new StepTerrain(1000000, 100, 100);
                int lift = cottage.SizeY;

                PoiBlueprint p = new PoiBlueprint { Id = "lift_floors", Name = "Lift Floors" };
                BuildingFurnitureItem chest = new BuildingFurnitureItem
                    { AssetId = "loot_chest_common", X = 3, Z = 3, Y = 0 };
                // Buildings 0 and 1 share the origin, and 1 is lifted by SizeY. Building 2 has no
                // lift, and building 3 is lifted alone with nothing under it.
                p.Buildings.Add(new PoiBuilding { Structure = cottage.Name, X = 0, Z = 0,
                    Lift = 0, Furnished = true, Furniture = [chest.Copy()] });
                p.Buildings.Add(new PoiBuilding { Structure = cottage.Name, X = 0, Z = 0,
                    Lift = lift, Furnished = true, Furniture = [chest.Copy()] });
                p.Buildings.Add(new PoiBuilding { Structure = cottage.Name, X = 100, Z = 0 });
                p.Buildings.Add(new PoiBuilding { Structure = cottage.Name, X = 200, Z = 0, Lift = lift });
                // Each of the two stacked floors gets one chest at the same interior spot 3,3, so
                // their heights can only differ by the lift.
                for (int b = 0; b < 2; b++)
                    p.Chests.Add(new PoiChest { X = 3, Z = 3, InteriorBuilding = b, InteriorLocalX = 3, InteriorLocalZ = 3 });
                p.Bosses.Add(new PoiBoss { Building = 0 });
                p.Bosses.Add(new PoiBoss { Building = 1 });

                PoiFeature poi = new PoiFeature(p, 1000, 1000, 100, flat);
                var onGround = poi.ChestWorld(p.Chests[0]);
                var inStack = poi.ChestWorld(p.Chests[1]);
                // A chest on the grounded floor must stand at 101 plus the furniture's own StandY,
                // and the stacked one exactly lift higher.
                float floor = 101 + Entities.BuildingFurniture.StandY(design, chest);
                if (MathF.Abs(onGround.Item2 - floor) > 0.001f)
                    return LiftSay($"    the chest on the ground stands at {onGround.Item2}, not {floor}");
                if (MathF.Abs(inStack.Item2 - onGround.Item2 - lift) > 0.001f)
                    return LiftSay($"    the chest in the stacked piece stands at {inStack.Item2}: {inStack.Item2 - onGround.Item2} over the other, not {lift}");

                // The boss test needs the cottage to have a front door; without one the check
                // fails rather than passing on nothing.
                if (PoiFeature.BuildingDoor(p, 0, 1000, 1000,
                        BuildStyle.ForBiome(Biome.Plains)) == null)
                    return LiftSay("    cottage_small has no front door to bring a boss out of");
                Vector3 outside = poi.BossWorld(p.Bosses[0]);
                Vector3 up = poi.BossWorld(p.Bosses[1]);
                // A boss out of the stacked door must keep the grounded boss's X and Z exactly and
                // stand lift higher.
                if (outside.X != up.X || outside.Z != up.Z || MathF.Abs(up.Y - outside.Y - lift) > 0.001f)
                    return LiftSay($"    a boss out of the stacked piece's door stands at {up}, where out of the grounded one's he stands at {outside}");

                // And what stands on the land does not take a building's lift.
                int x = 1002 + cottage.SizeX / 4, z = 1002;
                if (poi.StandsAt(x, z) != 100 + 1)
                    return LiftSay($"    a column under the stack stands at {poi.StandsAt(x, z)}, not on the piece under it ({100 + 1})");
                // Building 3 floats with nothing beneath it, so a column inside its footprint
                // stands on the land, at HeightAt + 1.
                RectI floatingFootprint = LiftFootprint(p.Buildings[3], cottage, 1000, 1000);
                int x3 = floatingFootprint.MinX + 2, z3 = floatingFootprint.MinZ + 2;
                if (poi.StandsAt(x3, z3) != poi.HeightAt(x3, z3) + 1)
                    return LiftSay($"    a column under a floating piece alone stands at {poi.StandsAt(x3, z3)}, not on the land ({poi.HeightAt(x3, z3) + 1})");
                // A building without a lift keeps taking its base from the land height at
                // 1100,1000.
                if (poi.BuildingBase(p.Buildings[2]) != poi.HeightAt(1100, 1000))
                    return LiftSay("    a building with no lift is no longer reckoned from the land at its middle");

                // Rise adds straight to Y: a pack with Rise 150 must stand 150 above the same pack
                // without one.
                PoiSpawner pack = new PoiSpawner { X = 4, Z = 4, Mob = "wolf", Rise = 150 };
                var bare = poi.SpawnerWorld(
                    new PoiSpawner { X = 4, Z = 4, Mob = "wolf" });
                if (MathF.Abs(poi.SpawnerWorld(pack).Item2 - bare.Item2 - 150f) >= 0.001f)
                    return LiftSay("    a pack with a rise of 150 does not stand 150 up");
                return true;
            });

        // The stepping cycle of the bench's LIFT row is checked in LiftStaircaseCycleIsBounded,
        // passed here as the check itself.
        fails += Check("the POI bench's LIFT row: none, then joined, then a voxel at a time to the most and no further, and back down to none - and what it sets is saved",
            LiftStaircaseCycleIsBounded);

        fails += Check("a pack and a boss may stand past 64 up (the stack's upper floors): a rise to the most is written, read back, and stood",
            () =>
            {
                // A JSON round trip must keep a rise of 256, past 64, without clamping it.
                PoiSpawner through = JsonSerializer.Deserialize<PoiSpawner>(
                    JsonSerializer.Serialize(new PoiSpawner { Rise = 256 }));
                if (through?.Rise != 256)
                    return LiftSay($"    a rise of 256 came back as {through?.Rise}");
                // A flat board: the check is the rise, not the column's.
                PoiBlueprint stack = new PoiBlueprint { Name = "Tall" };
                // The two bosses share X and Z on level land, so the only height difference left
                // is the second one's Rise of 100.
                stack.Bosses.Add(new PoiBoss { X = 2, Z = 2 });
                stack.Bosses.Add(new PoiBoss { X = 2, Z = 2, Rise = 100 });
                PoiFeature world = new PoiFeature(stack, 1000, 1000, 100,
                    new StepTerrain(1000000, 100, 100));
                return MathF.Abs(world.BossWorld(stack.Bosses[1]).Y - world.BossWorld(stack.Bosses[0]).Y - 100f) < 0.001f
                    ? true
                    : LiftSay("    a boss with a rise of 100 does not stand 100 up");
            });
        return fails;
    }

    /// <summary>
    /// Always returns false, so a failing check can print its reason and fail with one return.
    /// </summary>
    private static bool LiftSay(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Lets the checks drive the same lift stepping that PoiForgeScreen uses, without going through
    /// the screen.
    /// </summary>
    private static int? StepLiftForChecks(int? lift, int direction)
        => PoiForgeScreen.StepLift(lift, direction);

    /// <summary>Prints why a raised pack check failed.</summary>
    private static bool RiseSay(string line) { Console.WriteLine(line); return false; }

    /// <summary>The raised pack and boss checks, then the lift checks; returns
    /// how many failed.</summary>
    public static int RunRaisedPackChecks()
        => Check("a pack and a boss on the ground write no rise, so every place drawn before is byte for byte what it was",
              PackWritesNoRise)
        + Check("a pack and a boss stand their rise over where they would stand on the ground",
              RiseLiftsPackAndBossStraightUp)
        + Check("every raised pack and boss of a shipped place stands on a floor of its building, with room to stand",
              RaisedSpawnsHaveGround)
        + RunLiftChecks();
}
