/*
 * Self-tests for the story farm, each returning true on success and otherwise whatever StorySay
 * gives back for its failure message. The checks cover four things: the feature planner
 * withholding wild places near a cleared walk, the farm being laid on seed 4242 and laid again
 * from its save, seed 24 moving a new game's landing off a coast cut off by water, and the shipped
 * farmhouse and windmill blueprints fitting their furniture, stair, chest binding and sombrero.
 * The world checks adopt the biome and ring databases into static holders and wait for rivers
 * before any landfall search, and they build fresh generators rather than sharing one. The nested
 * FarmStair class decides the stair check by walking a player-sized voxel body from cell to cell.
 */
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Belnozo.Core
{
    public static partial class PhysicsSelfTest
    {
        /// <summary>
        /// Runs in three stages: a bare planner with one registered source and a hand-made clear,
        /// then a real farm on seed 4242, then the same farm laid again from its saved site into a
        /// fresh generator of that seed.
        /// </summary>
        internal static bool StoryFarmIsLaidClearOfWildPlaces()
        {
            TerrainGenerator gen = new TerrainGenerator(4242);
            FeaturePlanner p = new FeaturePlanner(4242, gen);
            p.Register(new WildPlaceSource());
            // Clears the walk from (0, 0) to (400, 0) with a reach of 64. The Withheld probes
            // below bracket it: a site at (200, 100) with grounds of 60 comes within 40 of the
            // line and must be withheld, while one at (200, 200) stays 140 away and must stand.
            p.Clear(0, 0, 400, 0, 64f);
            List<WorldFeature> on = new();
            // The window spans the whole walk with 300 to spare on each side, so any Pig, Fox or
            // Rabbit piece collected here means the clear failed.
            p.Collect(new RectI(-300, -300, 700, 300), on);
            if (on.Any(f => f.Name == "Pig" || f.Name == "Fox" || f.Name == "Rabbit"))
                return StorySay("    a wild place on the walk was handed out (" + on.Count(f => f.Name == "Pig" || f.Name == "Fox" || f.Name == "Rabbit") + " pieces)");
            List<WorldFeature> off = new();
            // The window lies far from the walk. The test expects exactly two wild pieces there,
            // which shows that the clear is local and that the source does hand pieces out
            // elsewhere.
            p.Collect(new RectI(2900, -300, 3300, 300), off);
            if (off.Count(f => f.Name == "Pig" || f.Name == "Fox" || f.Name == "Rabbit") != 2)
                return StorySay("    the wild place far off was withheld too (" + off.Count + " pieces)");
            if (!p.Withheld(new WildPoiSite(200, 100, 60)))
                return StorySay("    a place whose grounds reach the walk was let stand");
            if (p.Withheld(new WildPoiSite(200, 200, 60)))
                return StorySay("    a place clear of the walk was withheld");
            // The databases are loaded from disk and adopted before the landfall search; the seed
            // 24 check does the same, so either check can run first.
            var biomes = new Items.BiomeDatabase(Paths.Biomes); biomes.Load();
            World.BiomeRules.Adopt(biomes);
            var rings = new Items.RingDatabase(Paths.Rings); rings.Load();
            World.WorldRings.Adopt(rings);
            // Rivers are prepared off the calling thread, and this loop polls every 20 ms with no
            // time limit until they are ready.
            gen.PrepareRivers();
            while (!gen.RiversReady) Thread.Sleep(20);
            // The seed 24 check below uses the same landing direction.
            Intro.LandfallSite first = Intro.Landfall.Find(gen, new Vector2(-0.936f, -0.352f));
            if (first == null)
                return StorySay("    seed 4242 has no beach");
            StoryFarm farm = StoryFarmstead.Lay(gen, first);
            if (farm == null)
                return StorySay("    no farm was laid");
            // Three clearings are expected: the farm's ground, the beach and the walk between
            // them.
            if (gen.Features.Clearings != 3)
                return StorySay("    the laid farm kept " + gen.Features.Clearings + " clearings, not its ground, the beach and the walk");
            if (!farm.Site.RestX.HasValue || !farm.Site.RestZ.HasValue)
                return StorySay("    the save does not remember the beach");
            if (!gen.Features.Withheld(new WildPoiSite(farm.Site.X, farm.Site.Z, 1)))
                return StorySay("    a wild place on the farm itself was let stand");
            if (!gen.Features.Withheld(new WildPoiSite((int)first.Rest.X, (int)first.Rest.Z, 1)))
                return StorySay("    a wild place on the beach was let stand");
            List<WorldFeature> atTheFarm = new();
            // Collects an 800-by-800 box centred on the farm, in which no wild piece may stand.
            gen.Features.Collect(new RectI(farm.Site.X - 400, farm.Site.Z - 400,
                farm.Site.X + 400, farm.Site.Z + 400), atTheFarm);
            WorldFeature wild = atTheFarm.FirstOrDefault(f => f.Name == "Pig" || f.Name == "Fox" || f.Name == "Rabbit");
            if (wild != null)
                return StorySay("    " + wild.Name + " of a wild place stands in the story's country");
            // Only farm.Site crosses over to the fresh generator, so Relay must rebuild all three
            // clearings from the saved record alone.
            TerrainGenerator fresh = new TerrainGenerator(4242);
            fresh.PrepareRivers();
            while (!fresh.RiversReady) Thread.Sleep(20);
            if (StoryFarmstead.Relay(fresh, farm.Site) == null)
                return StorySay("    the save's farm was not laid again");
            if (fresh.Features.Clearings != 3)
                return StorySay("    laid again from the save, the farm kept " + fresh.Features.Clearings + " clearings");
            return true;
        }

        // Seed 24's first beach is cut off by water: no farm lays there, yet one is found round it,
        // and a new game lands on another shore.
        internal static bool NewGameLeavesTheCutOffCoast()
        {
            // Same adoption as in the first check, done again so this check holds on its own.
            var biomes = new Items.BiomeDatabase(Paths.Biomes); biomes.Load();
            World.BiomeRules.Adopt(biomes);
            var rings = new Items.RingDatabase(Paths.Rings); rings.Load();
            World.WorldRings.Adopt(rings);
            var noGroundLand = new Vector2(-0.936f, -0.352f);
            var noGroundGen = NoGroundWorld();
            Intro.LandfallSite noGroundFirst = Intro.Landfall.Find(noGroundGen, noGroundLand);
            if (noGroundFirst == null)
                return StorySay("    seed 24 has no beach");
            // This null is the test's premise. If seed 24's first beach did take a farm, the rest
            // of the check would prove nothing.
            if (StoryFarmstead.Lay(noGroundGen, noGroundFirst) != null)
                return StorySay("    seed 24's first beach took a farm after all - the check wants a beach cut off by water");
            // LayAnyway is expected to find a farm somewhere round the beach that Lay refused.
            if (StoryFarmstead.LayAnyway(noGroundGen, noGroundFirst) == null)
                return StorySay("    round the first beach the farm was laid nowhere");

            // The title screen's path: LandAndLay redoes the walk for a new game and must leave this beach.
            var gen24b = NoGroundWorld();
            // A second fresh world is used so the walk is redone from scratch. The lambda hands
            // LandAndLay the already-found first landfall.
            var (landed, farmed) = StoryFarmstead.LandAndLay(gen24b, noGroundLand,
                () => noGroundFirst, null);
            if (farmed == null) return StorySay("    no farm was laid for a new game on seed 24");
            var footing = new Vector2(landed.Rest.X, landed.Rest.Z);
            // The straight-line distance is halved before the test, so the landing must move at
            // least 798 raw units. For example, rests 1000 apart count as 500 and pass, while
            // rests 700 apart count as 350 and fail.
            float drawnApart = Vector2.Distance(footing, new Vector2(noGroundFirst.Rest.X, noGroundFirst.Rest.Z)) * 0.5f;
            if (drawnApart < 399f) return StorySay($"    the landing moved {drawnApart:F0} m - still on the coast no walk leaves");
            // WalkCost leaves stranded null when the farm can be reached on foot from the new
            // footing; otherwise it holds the reason.
            string stranded; StoryFarmstead.WalkCost(gen24b, footing,
                new Vector2(farmed.Site.X, farmed.Site.Z), out stranded);
            // Short-circuits: success needs no StorySay call.
            return stranded == null || StorySay("    from the beach it moved to, " + stranded);
        }

        internal static bool FarmhouseStairAndFurnitureStand()
        {
            StructureDefinition barn = StructureLibrary.Find("bramble_farmhouse");
            if (barn == null)
                return StorySay("    no bramble_farmhouse in the library");

            // The wing's stair shaft, y 1-7, must be air, and the upper floor over it whole.
            var cells = StructureCells.Of(barn);
            // A missing key counts as open, just as an AIR entry does. Any other block name
            // anywhere in the 8-by-7-by-2 shaft fails.
            for (int y = 1; y <= 7; y++) for (int x = 6; x <= 13; x++) for (int z = 6; z <= 7; z++)
            {
                if (cells.Blocks.TryGetValue((x, y, z), out string occupant) && occupant != "AIR")
                    return StorySay($"    something of the wing's stair still stands at {x}, {y}, {z} ({occupant})");
            }
            // At y 8 only the presence of an entry is tested, so every cell over the 8-by-2 shaft
            // must have one.
            for (int x = 6; x <= 13; x++) for (int z = 6; z <= 7; z++)
                if (!cells.Blocks.ContainsKey((x, 8, z)))
                    return StorySay($"    the upper floor over the wing has a hole at {x}, {z}");

            var farmBlueprint = PoiPlacementSource.Pois.Find("story_farmstead");
            if (farmBlueprint == null) return StorySay("    the shipped farm is not in the library");
            var farmhouse = farmBlueprint.Buildings.FirstOrDefault(b => b.Structure == "bramble_farmhouse");
            if (farmhouse == null || !farmhouse.Furnished)
                return StorySay("    the farm's farmhouse is not its own furnished house");
            // Fit returns null when no design resolves for the structure. Otherwise it returns one
            // (item, problem) pair per piece, and a null problem means the piece is accepted.
            var fitted = PoiFurnishing.Fit(farmhouse);
            if (fitted == null)
                return StorySay("    no design names the story farmhouse - none of its furniture would ever stand");
            foreach (var (item, problem) in fitted)
                if (problem != null)
                    return StorySay($"    the {item.AssetId} at {item.X}, {item.Z}{(item.Upper ? " upstairs" : "")} would be refused: {problem}");
            // The oven's asset id comes from the bench table rather than being written out, so it
            // follows whatever BenchKind.Oven maps to.
            string oven = Belnozo.Items.Benches.AssetOf(BenchKind.Oven);
            if (!farmhouse.Furniture.Any(f => f.AssetId == oven && !f.Upper))
                return StorySay("    no " + oven + " (the oven) downstairs");
            // A piece counts as a bed by an ordinal substring match on its asset id, and at least
            // two must be upstairs.
            if (farmhouse.Furniture.Count(f => f.Upper && f.AssetId.Contains("bed", StringComparison.Ordinal)) < 2)
                return StorySay("    not two beds upstairs");

            // Two stand-ins the fit must refuse: a chair in the wing's wall and one upstairs over the stairwell.
            var withheld = PoiFurnishing.Fit(new PoiBuilding
            {
                Structure = "bramble_farmhouse",
                Furnished = true,
                Furniture =
                {
                    new BuildingFurnitureItem { AssetId = "oak_chair", X = 3, Z = 5 },
                    new BuildingFurnitureItem { AssetId = "oak_chair", X = 5, Z = FlaxBlockSize, Upper = true },
                },
            });
            // Both pieces must come back with a problem, and they are checked by position in the
            // list, so Fit must report them in furniture order.
            if (withheld == null || withheld.Count != 2 || withheld[0].Item2 == null || withheld[1].Item2 == null)
                return StorySay("    a chair in the wing's wall or over the stairwell was let stand");
            return true;
        }

        internal static bool FarmStairIsClear()
        {
            StructureDefinition barn = StructureLibrary.Find("bramble_farmhouse");
            if (barn == null)
                return StorySay("    no bramble_farmhouse in the library");
            var farmBlueprint = PoiPlacementSource.Pois.Find("story_farmstead");
            if (farmBlueprint == null) return StorySay("    the shipped farm is not in the library");
            var farmhouse = farmBlueprint.Buildings.FirstOrDefault(b => b.Structure == "bramble_farmhouse");
            if (farmhouse == null || !farmhouse.Furnished)
                return StorySay("    the farm's farmhouse is not its own furnished house");
            // The design is needed because ClipOf turns each furniture piece into the cells it
            // blocks within that design.
            var design = BuildingDesign.ResolveDesign("bramble_farmhouse");
            if (design == null) return StorySay("    no design names the story farmhouse");

            // The stair walk first runs on the untouched structure cells, then on two altered
            // copies that it must reject.
            var blocks = StructureCells.Of(barn).Blocks;
            var clip = FarmStair.ClipOf(design, farmhouse.Furniture);
            string why = FarmStair.Why(blocks, clip);
            if (why != null)
                return StorySay("    " + why);
            // The copy adds FLOOR at y 8 over the top tread, and Why must then report a blocked
            // flight.
            var slabbed = new Dictionary<(int, int, int), string>(blocks)
            {
                [(5, 8, 18)] = "FLOOR",
                [(6, 8, 18)] = "FLOOR",
            };
            if (FarmStair.Why(slabbed, clip) == null)
                return StorySay("    a slab over the top tread went unseen");
            // Spreads the shipped furniture and adds one sack pile at (5, 7), near the stair's
            // foot; its clip must make Why fail.
            var sacked = FarmStair.ClipOf(design,
                [.. farmhouse.Furniture, new BuildingFurnitureItem { AssetId = "sack_pile", X = 5, Z = 7 }]);
            return FarmStair.Why(blocks, sacked) != null || StorySay("    a sack pile at the stair's foot went unseen");
        }

        internal static bool WindmillChestHoldsTheSombrero()
        {
            var farmBlueprint = PoiPlacementSource.Pois.Find("story_farmstead");
            if (farmBlueprint == null) return StorySay("    the shipped farm is not in the library");
            // The index is kept as well as the building, because chests bind to a building by its
            // position in Buildings.
            int index = farmBlueprint.Buildings.FindIndex(b => b.Structure == "farm_windmill_great");
            PoiBuilding mill = index >= 0 ? farmBlueprint.Buildings[index] : null;
            if (mill == null || !mill.Furnished)
                return StorySay("    the farm's windmill is not furnished");
            var fitted = PoiFurnishing.Fit(mill);
            if (fitted == null)
                return StorySay("    no design names the great windmill");
            foreach (var (item, problem) in fitted)
                if (problem != null)
                    return StorySay($"    the {item.AssetId} at {item.X}, {item.Z} would be refused: {problem}");
            if (!mill.Furniture.Any(f => f.AssetId == Belnozo.Items.Benches.AssetOf(BenchKind.Mill) && !f.Upper))
                return StorySay("    the flax stretcher is gone from the meal floor");

            // Exactly one chest may name the windmill's index.
            List<PoiChest> bound = farmBlueprint.Chests.Where(c => c.InteriorBuilding == index).ToList();
            if (bound.Count != 1)
                return StorySay($"    {bound.Count} chests bound to the windmill, not one");
            PoiChest chest = bound[0];
            // The binding is matched to a furniture piece by local X and Z. The piece must be
            // upstairs and resolve to an asset that is a chest.
            BuildingFurnitureItem piece = mill.Furniture.FirstOrDefault(f => f.X == chest.InteriorLocalX && f.Z == chest.InteriorLocalZ);
            AssetBlueprint asset = piece != null && piece.Upper ? BuildingDesign.ResolveAsset(piece.AssetId) : null;
            if (asset == null || !asset.IsChest)
                return StorySay("    the chest's binding names no chest upstairs");

            StructureDefinition millStructure = StructureLibrary.Find("farm_windmill_great");
            if (millStructure == null)
                return StorySay("    no great windmill in the library");
            var cells = StructureCells.Of(millStructure);
            // Each furniture cell offset is divided by 4 with C# truncation toward zero, so dx 6
            // gives 1 and dx -3 gives 0. The block at y 13 under every resulting column must be
            // DARK_PLANK.
            foreach (var (dx, _, dz, _) in BuildingDesign.FurnitureCells(asset, piece.Rotation))
            {
                int x = piece.X + dx / 4;
                int z = piece.Z + dz / 4;
                if (!cells.Blocks.TryGetValue((x, 13, z), out string under) || under != "DARK_PLANK")
                    return StorySay($"    the chest at {x}, {z} stands on {under ?? "nothing"}, not the stage's boards");
            }

            // The copy shares the real building list but carries a chest stripped down to its
            // binding and loot. Its X, Z and Rotation are left at their defaults, so
            // SyncInteriorChests must rebuild them to match the shipped chest.
            var synced = new PoiBlueprint
            {
                Buildings = farmBlueprint.Buildings,
                Chests =
                [
                    new PoiChest
                    {
                        InteriorBuilding = index,
                        InteriorLocalX = chest.InteriorLocalX,
                        InteriorLocalZ = chest.InteriorLocalZ,
                        Asset = chest.Asset,
                        Loot = chest.Loot,
                    },
                ],
            };
            PoiBindings.SyncInteriorChests(synced, mill);
            PoiChest moved = synced.Chests.Count == 1 ? synced.Chests[0] : null;
            if (moved == null || moved.X != chest.X || moved.Z != chest.Z || moved.Rotation != chest.Rotation || moved.Asset != chest.Asset)
                return StorySay($"    the binding says {chest.X}, {chest.Z} turn {chest.Rotation}; the piece stands at {synced.Chests.FirstOrDefault()?.X}, {synced.Chests.FirstOrDefault()?.Z} turn {synced.Chests.FirstOrDefault()?.Rotation}");

            // Exactly two loot entries are allowed: twenty coins and one sombrero, each with a
            // chance of exactly 100.
            if (chest.Loot.Count != 2
                || !chest.Loot.Any(l => l != null && l.ItemId == "coin" && l.Chance == 100f && l.CountMin == 20 && l.CountMax == 20)
                || !chest.Loot.Any(l => l != null && l.ItemId == "farming_sombrero" && l.Chance == 100f && l.CountMin == 1 && l.CountMax == 1))
                return StorySay("    the chest does not hold twenty coins and the sombrero, and only those");

            var items = new ItemDatabase(Paths.Items, false);
            items.Load();
            ItemDefinition sombrero = items.Find("farming_sombrero");
            // The item must be armour for the head slot before its forge shape is read; otherwise
            // shape stays null and the check fails.
            ArmourBlueprint shape = sombrero != null && sombrero.Category == ItemCategory.Armour && sombrero.Slot == EquipSlot.Head
                ? sombrero.ArmourForge
                : null;
            if (shape == null || shape.Kind != default)
                return StorySay("    no farming sombrero for the head in the library");
            // The distinct materials of all cells must be exactly these two, no more and no fewer.
            HashSet<ForgeMaterial> materials = shape.Cells.Select(c => c.Material).Distinct().ToHashSet();
            if (!materials.SetEquals([ForgeMaterial.LinenCream, ForgeMaterial.FeltBlack]))
                return StorySay("    the sombrero is made of " + string.Join(", ", materials));
            var forge = new ArmourForgeDesign(shape);
            // Every drawn cell must fall where a forge design built from the same shape allows
            // editing.
            if (!shape.Cells.All(c => forge.IsEditable(c.X, c.Y, c.Z)))
                return StorySay("    some of the sombrero is drawn where the forge cannot draw");
            return true;
        }

        /// <summary>A fresh world of seed 24, whose first beach is cut off by water from any ground a farm could take.</summary>
        private static TerrainGenerator NoGroundWorld() => new TerrainGenerator(24);

        private static partial class FarmStair
        {
            /// <summary>The cells the pieces of a design's furniture block, in the building's own frame.</summary>
            internal static List<(int X, int Y, int Z)> ClipOf(BuildingBlueprint design, IEnumerable<BuildingFurnitureItem> furniture)
                => furniture.SelectMany(item => Belnozo.Entities.BuildingFurniture.ClipFor(design, item)).ToList();

            /// <summary>
            /// Why the game's own body cannot walk the house's flight up from the ground to its upper
            /// floor and down again, with the clip cells solid; null when it can. The upper floor is
            /// the course most FLOOR cells above the ground lie on.
            /// </summary>
            internal static string Why(IReadOnlyDictionary<(int X, int Y, int Z), string> cells, IReadOnlyCollection<(int X, int Y, int Z)> clip)
            {
                // The upper floor is the y above ground holding the most FLOOR cells, and feet
                // stand one course higher. For example, a floor mostly at y 8 gives upper = 9.
                var storey = cells.Where(c => c.Key.Y > 0 && c.Value == "FLOOR").GroupBy(c => c.Key.Y)
                    .OrderByDescending(g => g.Count()).FirstOrDefault();
                if (storey == null) return "the house has no upper floor to climb to";
                int upper = storey.Key + 1;
                var source = new Standing(cells, clip);
                const int Pad = 3;
                // Bounds are the structure's extent padded by 3 on every side, so the walk can
                // start outside the walls and circle the house.
                int minX = cells.Keys.Min(c => c.X) - Pad, maxX = cells.Keys.Max(c => c.X) + Pad;
                int minZ = cells.Keys.Min(c => c.Z) - Pad, maxZ = cells.Keys.Max(c => c.Z) + Pad;
                // The body takes the player's own width, height and step height, so the walk tests
                // what the player can climb.
                var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight);

                // Up: from every open spot on the ground round the house.
                var starts = new List<(int, int, int)>();
                // Starts are cells in a border ring two cells thick inside the padded box where
                // the body fits at feet course 1. The loops stop one short of maxX and maxZ,
                // matching Walk's bounds.
                for (int x = minX; x < maxX; x++)
                    for (int z = minZ; z < maxZ; z++)
                        if ((x <= minX + 1 || z <= minZ + 1 || x >= maxX - 2 || z >= maxZ - 2)
                            && !body.IsColliding(source, new Vector3(x + 1f, 1f, z + 1f)))
                            starts.Add((x, 1, z));
                var up = Walk(source, body, starts, minX, maxX, minZ, maxZ);
                // Spots are (x, feet course, z). Messages report feet course minus one, the course
                // stood on.
                var landing = up.Where(s => s.Item2 == upper).ToList();
                if (landing.Count == 0)
                    return $"nobody walks up to the upper floor on course {upper - 1}: the walk stood only on courses "
                        + string.Join(", ", up.Select(s => s.Item2 - 1).Distinct().OrderBy(y => y));
                // Down: from where the climb came out, back to the ground.
                var down = Walk(source, body, [landing[0]], minX, maxX, minZ, maxZ);
                return down.Any(s => s.Item2 == 1) ? null : "the body that walked up cannot walk the flight down again";
            }

            /// <summary>
            /// Every spot the body reaches from the starts, one cell's stride at a time along X or Z, as
            /// (x, feet course, z); a spot puts the body at (x + 1, course, z + 1).
            /// </summary>
            private static HashSet<(int, int, int)> Walk(IVoxelSource source, VoxelBody body, List<(int, int, int)> starts,
                int minX, int maxX, int minZ, int maxZ)
            {
                // Gravity is added to vertical velocity each frame, and each frame moves by
                // velocity times a tick of one sixtieth of a second.
                const float Gravity = -0.32666668f, Tick = 0.016666668f;
                // A breadth-first search over spots. seen holds every spot reached, starts
                // included, and is the result.
                var seen = new HashSet<(int, int, int)>(starts);
                var queue = new Queue<(int, int, int)>(starts);
                (int dx, int dz)[] steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];
                while (queue.Count > 0)
                {
                    var (x, y, z) = queue.Dequeue();
                    foreach (var (dx, dz) in steps)
                    {
                        int nx = x + dx, nz = z + dz;
                        if (nx < minX || nz < minZ || nx >= maxX || nz >= maxZ) continue;
                        // The one body is shared across all steps, so it is put back on the
                        // current spot with no velocity before each try.
                        body.Position = new Vector3(x + 1f, y, z + 1f);
                        body.Velocity = Vector3.Zero;
                        float travelled = 0f;
                        // Walks toward the neighbour in strides of at most 0.075, about fourteen
                        // frames per cell, until 0.999 is covered. It stops early after 60 frames
                        // or when a wall stops it dead.
                        for (int frame = 0; frame < 60 && travelled < 0.999f; frame++)
                        {
                            float stride = MathF.Min(0.075f, 1f - travelled);
                            body.Velocity = new Vector3(dx * 4.5f, body.Velocity.Y + Gravity, dz * 4.5f);
                            Vector3 from = body.Position;
                            body.Move(source, new Vector3(dx * stride, body.Velocity.Y * Tick, dz * stride));
                            // Only progress along the step's own axis counts toward the stride.
                            float moved = MathF.Abs((body.Position - from).X * dx + (body.Position - from).Z * dz);
                            travelled += moved;
                            if (body.WalledHorizontally && moved < 0.0001f) break;
                        }
                        // Then lets the body fall for up to 90 frames until it is grounded, so
                        // walking off a ledge lands on the course below.
                        for (int frame = 0; frame < 90 && !body.OnGround; frame++)
                        {
                            body.Velocity = new Vector3(0f, body.Velocity.Y + Gravity, 0f);
                            body.Move(source, new Vector3(0f, body.Velocity.Y * Tick, 0f));
                        }
                        var landed = body.Position;
                        // The step counts only if the body ended within 0.02 of the neighbour's
                        // centre and on the ground.
                        if (MathF.Abs(landed.X - (nx + 1f)) > 0.02f || MathF.Abs(landed.Z - (nz + 1f)) > 0.02f || !body.OnGround)
                            continue;
                        int level = (int)MathF.Round(landed.Y);
                        // A body caught between whole courses, on a slab edge or a step, is no spot.
                        if (MathF.Abs(landed.Y - level) > 0.02f || level < 1) continue;
                        // A spot is enqueued once. The same column at a different course is a
                        // different spot, so a stair's lower and upper cells are both kept.
                        if (seen.Add((nx, level, nz)))
                            queue.Enqueue((nx, level, nz));
                    }
                }
                return seen;
            }
        }
    }
}
