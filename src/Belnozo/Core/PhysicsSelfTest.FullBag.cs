/*
 * Runs the full-bag and drop-placement self-checks, plus a furnishing rule checker for buildings.
 * RunFullBagChecks builds a fresh player, ground or map for each named check and adds up what
 * Check returns; the closing message treats that total as the number of failures. The bag checks
 * fill a player's bag with Ballast, hand over items or materials, and use Everywhere to count bag
 * and ground together, so nothing granted can vanish. The placement checks feed hand-made terrain
 * into Underfoot.SpotFor. FurnishingTeachingProblems turns furniture into floor footprints and
 * returns one message per misplaced piece.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the summed result of every Check call and prints a one-line summary, so a caller can
    /// treat zero as all passed.
    /// </summary>
    public static int RunFullBagChecks()
    {
        var checks = 0;

        // Guards that an item refused by a full bag is dropped rather than destroyed.
        checks += Check("a full bag keeps nothing and puts the whole item on the ground", () =>
        {
            var (player, dropped) = WithGround();
            Ballast(player, 30);
            // The later asserts only mean something if the bag really is full, so a bag with room
            // fails the check instead of passing it by accident.
            if (!player.Inventory.IsFull)
            {
                Console.WriteLine("    the bag was not actually full, so this proves nothing");
                return false;
            }

            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "spilled_sword";

            var got = player.GiveOrDrop(sword);

            // A whole sword cannot split, so the only correct outcome is 0 kept and 1 dropped.
            if (got.Kept != 0 || got.Dropped != 1)
            {
                Console.WriteLine($"    a full bag kept {got.Kept} and dropped {got.Dropped}, not 0 and 1");
                return false;
            }
            if (player.Inventory.Contains(sword))
            {
                Console.WriteLine("    the full bag took the sword anyway");
                return false;
            }
            // ReferenceEquals requires this exact sword object on the ground, not just any item
            // that compares equal to it.
            if (!dropped.Any(i => ReferenceEquals(i, sword)))
            {
                Console.WriteLine("    the sword never reached the ground - it was destroyed");
                return false;
            }
            return true;
        });

        checks += Check("a bag with room for part of a stack keeps that part and drops the rest", () =>
        {
            var (player, dropped) = WithGround();
            // 29 pieces of ballast leave one free square, and the wood below goes into it.
            Ballast(player, 29);   // one square is left over
            var wood = ItemDefinition.NewMaterial(ForgeMaterial.Wood);
            // The stack in that last square has room for three more, so a grant of ten is expected
            // to keep 3 and drop 7.
            wood.Count = wood.MaxStack - 3;   // room for three, then nowhere
            player.Inventory.TryAdd(wood);

            // Counts taken before and after the grant, across both bag and ground, must differ by
            // exactly the ten granted.
            var stored = Everywhere(player, dropped, ForgeMaterial.Wood);
            var got = player.GiveMaterial(ForgeMaterial.Wood, 10);

            if (got.Kept != 3 || got.Dropped != 7)
            {
                Console.WriteLine($"    ten wood into three squares of room kept {got.Kept} " +
                    $"and dropped {got.Dropped}, not 3 and 7");
                return false;
            }

            var afterwards = Everywhere(player, dropped, ForgeMaterial.Wood);
            // For example, with 20 wood in stored, 30 must be found afterwards; any shortfall is
            // reported as wood that stopped existing.
            if (afterwards != stored + 10)
            {
                Console.WriteLine($"    {stored + 10 - afterwards} wood stopped existing between the bag " +
                    "and the floor");
                return false;
            }
            return true;
        });

        checks += Check("a stack that pours entirely into a part-full one is kept whole, with nothing on the ground", () =>
        {
            // Same 29-piece ballast, but here a 90-wood stack fills the last square, so the grant
            // can only go onto that stack.
            var (player, dropped) = WithGround();
            Ballast(player, 29);
            var wood = ItemDefinition.NewMaterial(ForgeMaterial.Wood);
            wood.Count = 90;
            player.Inventory.TryAdd(wood);

            // The wood takes the last square, so the bag is full. The bag being
            // full is what this check is ABOUT, so pin it rather than assume it.
            if (!player.Inventory.IsFull)
            {
                Console.WriteLine("    the bag had a free square, so the merge was not forced");
                return false;
            }

            // Five more wood fits the stack that is already there, so nothing
            // may land on the floor.
            var got = player.GiveMaterial(ForgeMaterial.Wood, 5);

            // Spilled is checked rather than Dropped, so any spill at all fails the check.
            if (got.Kept != 5 || got.Spilled)
            {
                Console.WriteLine($"    five wood into a stack with room kept {got.Kept} " +
                    $"and dropped {got.Dropped}, not 5 and 0");
                return false;
            }
            // The ground list must stay empty, so a grant that fits may not leave even an empty
            // item on the floor.
            if (dropped.Count != 0)
            {
                Console.WriteLine($"    {dropped.Count} thing(s) landed on the floor for a grant that fitted");
                return false;
            }

            // Five landing in a part-full stack is five added to its count.
            if (player.MaterialCount(ForgeMaterial.Wood) != 95)
            {
                Console.WriteLine($"    the stack ended at {player.MaterialCount(ForgeMaterial.Wood)}, " +
                    "not 95");
                return false;
            }
            return true;
        });

        // Boundary case for the earlier checks: one free square and one unstackable item.
        checks += Check("a bag with exactly one square left takes a single item and drops nothing", () =>
        {
            var (player, dropped) = WithGround();
            Ballast(player, 29);

            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "last_square_sword";
            var got = player.GiveOrDrop(sword);

            if (got.Kept != 1 || got.Spilled)
            {
                Console.WriteLine($"    the last square kept {got.Kept} and dropped {got.Dropped}, not 1 and 0");
                return false;
            }
            if (!player.Inventory.Contains(sword) || dropped.Count != 0)
            {
                Console.WriteLine("    the sword did not go into the one square that was free");
                return false;
            }
            // Ending full proves that the sword took the last square and did not land in spare
            // room.
            if (!player.Inventory.IsFull)
            {
                Console.WriteLine("    the bag still has room, so the square was never the last one");
                return false;
            }
            return true;
        });

        // Sums several grants into an almost-full stack with no free square and demands that every
        // unit can still be found somewhere.
        checks += Check("nothing handed to a player is destroyed, in any state the bag can be in", () =>
        {
            var (player, dropped) = WithGround();
            Ballast(player, 29);

            // Leaves room for four, so the first grant of 2 fits and the later ones overflow the
            // stack.
            var wood = ItemDefinition.NewMaterial(ForgeMaterial.Wood);
            wood.Count = wood.MaxStack - 4;
            player.Inventory.TryAdd(wood);

            // Four different sizes of grant, into a bag with no square free.
            var questPayout = wood.MaxStack - 4;
            // questPayout starts at the wood already placed so it can be compared with
            // Everywhere's total; the grants add 2+40+99+1 = 142, so MaxStack + 138 wood must be
            // found afterwards.
            foreach (var amount in new[] { 2, 40, 99, 1 })
            {
                player.GiveMaterial(ForgeMaterial.Wood, amount);
                questPayout += amount;
            }

            var afterwards = Everywhere(player, dropped, ForgeMaterial.Wood);
            if (afterwards != questPayout)
            {
                Console.WriteLine($"    {questPayout} wood was handed over and {afterwards} can be found - " +
                    $"{questPayout - afterwards} of it ceased to exist");
                return false;
            }
            return true;
        });

        checks += Check("a thing put down at a cliff edge lands on the ground the player is standing on", () =>
        {
            // A plateau at y 65 running from x 0 to 4, with the drop beyond it.
            var map = Terrain((x, y, _) => x <= 4 ? y <= 64 : y <= 4);
            // The player stands in the last plateau column (x 4) on its top surface, right at the
            // edge of the drop.
            var here = new Vector3(4.5f, 65f, 0.5f);
            // Sixty-four different ids are placed from the same spot, and every result must lie
            // above y 64 and below y 67, on the plateau and not at the cliff foot near y 5.
            for (int i = 0; i < 64; i++)
            {
                // The same final argument, 5.76f, is passed in every placement check in this
                // method.
                var spot = Underfoot.SpotFor(map, here, $"cliff_item_{i}", 5.76f);
                if (spot.Y is not (> 64f and < 67f))
                {
                    Console.WriteLine($"    item {i} landed at y {spot.Y:0.0}, off the plateau at y 65");
                    return false;
                }
            }
            return true;
        });

        checks += Check("a thing put down beside a wall never lands inside it", () =>
        {
            // Stood in a doorway: floor at y 64, stone from x=2 on, open at x 2, z 0.
            var map = Terrain((x, y, z) => y <= 64 || (x >= 2 && y <= 70 && !(x == 2 && z == 0)));
            // The player stands inside the one open cell at x 2, z 0, with stone on the +x side
            // and floor below.
            var here = new Vector3(2.5f, 65f, 0.5f);
            for (int i = 0; i < 64; i++)
            {
                var spot = Underfoot.SpotFor(map, here, $"doorway_item_{i}", 5.76f);
                // Flooring each coordinate gives the block cell the item's position falls in, and
                // that cell is looked up in the same map function.
                var cellX = (int)MathF.Floor(spot.X);
                var cellY = (int)MathF.Floor(spot.Y);
                var cellZ = (int)MathF.Floor(spot.Z);
                var cell = Blocks.IsSolid(map(cellX, cellY, cellZ));
                if (cell)
                {
                    Console.WriteLine($"    item {i} landed at {cellX},{cellY},{cellZ}, which is solid stone");
                    return false;
                }
            }
            return true;
        });

        checks += Check("a thing put down with no footing anywhere lands where the player is, not nowhere", () =>
        {
            // Nothing but air within reach.
            var map = Terrain((_, _, _) => false);
            var here = new Vector3(120.5f, 200f, -40.5f);
            var spot = Underfoot.SpotFor(map, here, "midair_item", 5.76f);

            // Both vectors use the player's own Y, so only horizontal drift is measured; the item
            // may still fall or float vertically.
            var drift = Vector3.Distance(
                new Vector3(spot.X, here.Y, spot.Z),
                new Vector3(here.X, here.Y, here.Z));
            // A tolerance of 0.001 allows float rounding only; any real horizontal move fails the
            // check.
            if (drift > 0.001f)
            {
                Console.WriteLine($"    with no floor anywhere the item went to {spot.X:0.0},{spot.Z:0.0}, " +
                    $"not the player's own {here.X:0.0},{here.Z:0.0}");
                return false;
            }
            return true;
        });

        checks += Check("two things put down together do not land in the same square", () =>
        {
            // Flat floor up to y 64, so every neighbouring column offers the same footing and any
            // overlap comes from placement alone.
            var map = Terrain((_, y, _) => y <= 64);
            var here = new Vector3(0.5f, 65f, 0.5f);
            var squares = new HashSet<(int x, int z)>();
            string[] things = { "iron_block", "wood_block", "copper_block", "stone_block", "gold_block" };
            foreach (var thing in things)
            {
                var spot = Underfoot.SpotFor(map, here, thing, 5.76f);
                // Items are keyed by their floored X and Z cell, so two items in one square
                // collapse to one set entry.
                squares.Add(((int)MathF.Floor(spot.X), (int)MathF.Floor(spot.Z)));
            }
            // Fewer squares than items means at least two items shared a square.
            if (squares.Count < things.Length)
            {
                Console.WriteLine($"    {things.Length} things landed in {squares.Count} squares");
                return false;
            }
            return true;
        });

        checks += Check("salvaging into a full bag puts every block on the ground and loses none", () =>
        {
            var (player, dropped) = WithGround();

            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "salvage_probe";
            // Twelve iron cells make the blueprint, so the salvage outcome can be traced in whole
            // blocks.
            sword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            for (int i = 0; i < 12; i++)
                sword.Forge.Cells.Add(new ForgeCellData { X = i, Y = 0, Material = ForgeMaterial.Iron });
            // The sword is equipped, not carried, so the ballast that follows fills the bag
            // without the sword holding a square.
            player.Equipment.Equip(sword);

            // A full bag, so every recovered block has to go to the floor.
            Ballast(player, 30);
            if (!player.Inventory.IsFull)
            {
                Console.WriteLine("    the bag was not full, so the salvage had room to land in");
                return false;
            }

            // Break returns how many blocks went into the bag and how many were dropped.
            var (bagged, dropK) = Salvage.Break(player, sword);

            // Twelve iron at the full-bag half-rate: six back, six worn away.
            if (bagged != 0 || dropK != 6)
            {
                Console.WriteLine($"    12 iron came back as {bagged} bagged and {dropK} dropped, " +
                    "not the 0 and 6 a full bag owes (half)");
                return false;
            }

            // Dropped actually means ON THE FLOOR.
            var onTheFloor = Everywhere(player, dropped, ForgeMaterial.Iron);
            // Confirms the six reported as dropped exist as iron on the ground, not only as a
            // number.
            if (onTheFloor != 6)
            {
                Console.WriteLine($"    {onTheFloor} iron can be found afterwards, not 6 - " +
                    "the bench destroyed the rest");
                return false;
            }
            return true;
        });

        checks += Check("a dungeon chest counts itself looted even when its payout lands on the floor", () =>
        {
            // A unique folder name per run, under the temp directory, for the staged dungeon; the
            // finally block deletes it whether the check passes, fails or throws.
            var home = "belnozo-fullbag-chest-" + Guid.NewGuid().ToString("N");
            try
            {
                var (keeper, player, managed) = StagedDungeon(home);
                var floor = new List<ItemDefinition>();
                // Items the player drops are gathered in this local list instead of a world.
                player.Ground = floor.Add;
                Ballast(player, 30);  // a full bag, so the iron lands on the floor

                // A single room with one chest marker at (5, 1, 5) of its interior.
                var room = new DungeonRoomBlueprint
                {
                    Id = "room_chest_probe",
                    Name = "Vault",
                    Type = "antechamber",
                    InteriorX = 10, InteriorY = 6, InteriorZ = 10,
                    Markers = new List<RoomMarker>
                    {
                        new() { Kind = "chest", X = 5, Y = 1, Z = 5 },
                    },
                };
                // Chest index 0 refers to room 0 and marker 0. Chance 100 with CountMin and
                // CountMax both 4 makes the payout a fixed four iron.
                var blueprint = new DungeonBlueprint
                {
                    Id = "d_chest_probe",
                    Name = "Chest Probe",
                    Rooms = new List<DungeonRoomRef> { new() { Ref = room.Id } },
                    Chests = new List<DungeonChest>
                    {
                        new()
                        {
                            Room = 0, Marker = 0,
                            Loot = new List<LootEntry>
                            {
                                new()
                                {
                                    ItemId = ItemDefinition.MaterialId(ForgeMaterial.Iron),
                                    Chance = 100, CountMin = 4, CountMax = 4,
                                },
                            },
                        },
                    },
                };

                // The room lookup returns the same room for any reference, which is enough for
                // this single-room blueprint.
                var layout = DungeonLayout.Assemble(blueprint, _ => room);
                // Any assembly problem, or a room count other than one, stops the check before the
                // chest is tested.
                if (layout.Problems.Count > 0 || layout.Rooms.Count != 1)
                {
                    Console.WriteLine("    the one-room chest probe would not assemble");
                    return false;
                }

                var feature = new DungeonFeature(blueprint, layout, 12000, 12000, 120, false, false);
                keeper.Enter(feature, player);

                var at = feature.MarkerWorld(0, room.Markers[0]);
                // The +0.5 on X and Z puts the player in the centre of the marker's block and not
                // on its corner.
                player.TeleportTo(new Vector3(at.X + 0.5f, at.Y, at.Z + 0.5f));

                // The prompt is matched exactly, including the two spaces before E.
                if (keeper.Prompt(player) != "OPEN CHEST  E")
                {
                    Console.WriteLine($"    standing on the chest offered '{keeper.Prompt(player)}'");
                    return false;
                }
                if (!keeper.Interact(player))
                {
                    Console.WriteLine("    pressing E on the chest did nothing");
                    return false;
                }

                // The iron could not find room, so it is ON THE FLOOR - and
                // the chest must still read as opened, because the loot dealt
                // out is a question about what was decided, not where it landed.
                if (keeper.Prompt(player) == "OPEN CHEST  E")
                {
                    Console.WriteLine("    the chest still offers to be opened, so it pays for ever");
                    return false;
                }
                if (keeper.Interact(player))
                {
                    Console.WriteLine("    a second press opened the same chest again");
                    return false;
                }
                return true;
            }
            finally
            {
                // Rebuilds the same temp path used for home, so the cleanup only ever touches this
                // run's folder.
                var path = Path.Combine(Path.GetTempPath(), home);
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
        });

        checks += Check("the running game hands the player a ground to drop onto", () =>
        {
            // Structural, because the other checks own Ground themselves and
            // would pass either way.
            var root = SourceTree();
            if (root is null)
            {
                Console.WriteLine("    the source tree is not beside the executable, so this check read nothing");
                return false;
            }
            var game = Path.Combine(root, "Belnozo", "Core", "Game.cs");
            if (!File.Exists(game))
            {
                Console.WriteLine($"    {game} is not there to read");
                return false;
            }

            // Looks for any line of Game.cs assigning to some .Ground, compared byte for byte; the
            // text has to appear literally.
            var wiring = ".Ground = ";
            var found = File.ReadAllLines(game).Any(l => l.Contains(wiring, StringComparison.Ordinal));
            if (!found)
            {
                Console.WriteLine("    Game.cs never gives the player a ground, so a full bag " +
                    "would strand everything it turned away");
                return false;
            }
            return true;
        });

        // Zero means every check passed; any other value is reported as the number that failed.
        Console.WriteLine(checks == 0 ? "All full-bag checks passed." : $"{checks} full-bag check(s) FAILED.");
        return checks;
    }

    /// <summary>
    /// Exactly eleven ids count as lamps; a near-miss id, such as a new variant name, is not
    /// treated as a lamp.
    /// </summary>
    private static bool IsLampPiece(string id) => id is
        "floor_lantern" or "floor_lantern_tall" or "wall_sconce_candle"
        or "wall_lantern_bracket" or "hanging_lantern" or "torch_stand"
        or "sconce_post" or "torch_sconce_post" or "guttering_candle"
        or "table_lamp" or "candle_stand";

    // Every piece of furniture in a place's buildings as a footprint on its
    // floor, and each way one of them stands where it should not.
    internal static List<string> FurnishingTeachingProblems(PoiBlueprint place,
        (StructureDefinition structure, int x, int z) whole,
        (int floor, float cx, float cz, float radius)? arena)
    {
        // The blocks of the whole combined structure, used below to look for nearby wall faces.
        var cells = Belnozo.World.Features.StructureCells.Of(whole.structure).Blocks;

        var bodies = new List<FurnishedPiece>();

        foreach (var piece in place.Buildings)
        {
            // Each building's min corner comes from its anchor point, size and rotation;
            // subtracting the whole structure's origin moves it into the same frame as cells.
            var structure = Belnozo.World.Features.StructureLibrary.Find(piece.Structure);
            var (minX, minZ, _, _) = Belnozo.World.Features.StructureFeature.Anchor(
                piece.X, piece.Z, structure.SizeX, structure.SizeZ, piece.Rotation);
            // A building with no Lift starts at floor 0.
            var floor = piece.Lift ?? 0;
            var ox = minX - whole.x;
            var oz = minZ - whole.z;

            foreach (var f in piece.Furniture)
            {
                var asset = BuildingDesign.ResolveAsset(f.AssetId);
                if (asset is null || asset.Cells.Count == 0) continue;

                // Footprint size in metres from the span of the asset's cells at 0.25 each; cells
                // from X 0 to X 3 give 4 × 0.25 = 1.0.
                var w = (asset.Cells.Max(c => c.X) - asset.Cells.Min(c => c.X) + 1) * 0.25f;
                var d = (asset.Cells.Max(c => c.Z) - asset.Cells.Min(c => c.Z) + 1) * 0.25f;
                // Rotations 1 and 3 are quarter turns, so the width and depth swap.
                if ((f.Rotation & 1) == 1) (w, d) = (d, w);

                var cellX = ox + f.X;
                var cellZ = oz + f.Z;

                // The box is centred on the middle of its cell; a 0.5-wide piece in cell 3 spans
                // 3.25 to 3.75. The rotation is kept as 0 to 3 so it can index FurnitureBack.
                bodies.Add(new FurnishedPiece(
                    floor + f.Y,
                    cellX + .5f - w / 2f, cellX + .5f + w / 2f,
                    cellZ + .5f - d / 2f, cellZ + .5f + d / 2f,
                    f.AssetId, f.Rotation & 3,
                    $"{f.AssetId} at ({f.X},{f.Z}) y {f.Y} of {piece.Structure}"));
            }
        }

        var problems = new List<string>();

        foreach (var it in bodies)
        {
            // For chests, any other piece on the same floor inside the box in front of it is
            // reported, and so is a chest whose back is not near a wall face.
            if (it.Asset.StartsWith("loot_chest", StringComparison.Ordinal))
            {
                var (bx0, bx1, bz0, bz1) = FrontClearance(it);
                var others = bodies.Where(o => o != it && o.Floor == it.Floor &&
                    Overlaps(bx0, bx1, bz0, bz1, o)).ToList();
                if (others.Count > 0)
                    problems.Add($"{it.Name}: " + string.Join(", ", others.Select(o => o.Asset)) +
                        " stand in its clear box");
                if (!NearCellFace(cells, it, false))
                    problems.Add($"{it.Name}: a chest with no wall within three blocks of its back");
            }

            if (IsLampPiece(it.Asset))
            {
                // A lamp may not stand inside another piece on its floor.
                var under = bodies.Where(o => o != it && o.Floor == it.Floor &&
                    !IsLampPiece(o.Asset) && Overlaps(it.X0, it.X1, it.Z0, it.Z1, o))
                    .ToList();
                if (under.Count > 0)
                    problems.Add($"{it.Name}: a lamp standing inside " +
                        string.Join(", ", under.Select(o => o.Asset)));

                // Nor in the clear box of a chest on its floor.
                foreach (var chest in bodies.Where(o => o.Floor == it.Floor
                    && o.Asset.StartsWith("loot_chest", StringComparison.Ordinal)))
                {
                    var (bx0, bx1, bz0, bz1) = FrontClearance(chest);
                    // Each overlap must go deeper than 0.05 on both axes; a lamp whose edge
                    // reaches only 0.05 into the clear box is not reported.
                    if (it.X0 < bx1 - .05f && bx0 < it.X1 - .05f
                        && it.Z0 < bz1 - .05f && bz0 < it.Z1 - .05f)
                        problems.Add($"{it.Name}: a lamp in the clear box of {chest.Name}");
                }
            }

            // A chair beside a table or a desk has to face it: the nearest
            // one within half a metre, measured centre to centre.
            if (it.Asset is "chair_plain" or "oak_chair" or "chair_arm"
                or "chair_carved" or "chair_high_back")
            {
                // The half-metre limit is the gap between the two boxes, zero when they touch or
                // overlap; among the tables that pass it, the one with the smallest sum of X and Z
                // centre offsets is chosen.
                var bite = bodies
                    .Where(o => o.Floor == it.Floor
                        && (o.Asset.Contains("table", StringComparison.Ordinal)
                            || o.Asset.Contains("desk", StringComparison.Ordinal))
                        && MathF.Max(0f,
                            MathF.Max(it.X0 - o.X1, MathF.Max(o.X0 - it.X1,
                            MathF.Max(it.Z0 - o.Z1, o.Z0 - it.Z1)))) <= 0.5f)
                    .OrderBy(o => MathF.Abs((o.X0 + o.X1) / 2f - (it.X0 + it.X1) / 2f)
                        + MathF.Abs((o.Z0 + o.Z1) / 2f - (it.Z0 + it.Z1) / 2f))
                    .Cast<FurnishedPiece?>()
                    .FirstOrDefault();

                if (bite is { } table)
                {
                    var dx = (table.X0 + table.X1) / 2f - (it.X0 + it.X1) / 2f;
                    var dz = (table.Z0 + table.Z1) / 2f - (it.Z0 + it.Z1) / 2f;
                    // The chair's facing is taken as the negated back vector for its rotation. Its
                    // dot product with the offset to the table's centre must be positive: a table
                    // straight ahead gives a positive value, while one exactly to the side gives 0
                    // and is reported.
                    if (-FurnitureBack[it.Rot, 0] * dx + -FurnitureBack[it.Rot, 1] * dz <= 0f)
                        problems.Add($"{it.Name}: a chair turned away from {table.Name}");
                }
            }
        }

        // Runs only when a boss arena is given. A piece on the arena floor whose centre lies
        // within the radius is reported unless it stands near a cell face.
        if (arena is { } shape)
        {
            foreach (var it in bodies.Where(o => OnArenaFloor(o, shape)))
            {
                var dx = (it.X0 + it.X1) / 2f - shape.cx;
                var dz = (it.Z0 + it.Z1) / 2f - shape.cz;
                if (MathF.Sqrt(dx * dx + dz * dz) <= shape.radius && !NearCellFace(cells, it, true))
                    problems.Add($"{it.Name}: on the boss's floor");
            }
        }
        // An empty list means no furnishing rule was broken.
        return problems;
    }
}
