/*
 * Self-tests for forged armour shells and for how village features reshape terrain columns:
 * plazas, streets, footpaths, trees and building yards. Each TestCases method builds a feature or
 * item directly, feeds hand-made ColumnShape values through ShapeColumn, and checks which fields
 * changed. On a failure it prints an indented reason and returns false. The layout tests point
 * Paths.SettlementsOverride at a scratch folder and call SettlementLayouts.Reset before and after,
 * so layouts cached from disk neither leak into a test nor outlive it; their finally blocks
 * restore the saved path and reset again.
 */
using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;
using static System.MathF;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class TestCases
    {
        /// <summary>
        /// Passes only if every ArmourPieceKind value gives a non-empty default leather shell,
        /// every filled cell of that shell is editable, and the forge counts at least one block. It
        /// then checks that a plain chest armour item loads with no forge design at all.
        /// </summary>
        internal bool ArmourShellsAreEditable()
        {
            foreach (var piece in Enum.GetValues<Items.ArmourPieceKind>())
            {
                // An empty blueprint fails at once, before a forge is built from it.
                var blueprint = Items.ArmourForgeDesign.DefaultShell(piece, Items.ForgeMaterial.Leather);
                if (blueprint.Cells.Count == 0) return false;
                var forge = new Items.ArmourForgeDesign(blueprint);
                // The fourth tuple element is discarded; only the coordinates matter for the
                // editability check.
                foreach (var (x, y, z, _) in forge.FilledCells())
                    if (!forge.IsEditable(x, y, z)) return false;
                // A shell whose cells are all present but count to zero blocks would still fail
                // here.
                if (forge.BlockCount() == 0) return false;
            }

            // An old piece saved without the block has none, and still loads.
            var item = Items.ItemDefinition.NewArmour(Items.EquipSlot.Chest);
            return item.ArmourForge == null && item.Category == Items.ItemCategory.Armour;
        }
        /// <summary>
        /// The armour must land within 0.65 to 1.45 times the reference set's value. For example,
        /// with an ArmourPerBlock of 0.1, copperSet is 37 and the accepted band is 24.05 to 53.65.
        /// </summary>
        internal bool HardHatMatchesArmourRate()
        {
            // The smallest worn piece has to come out at the per-block
            // rate of the rest of the worn armour.
            var hat = Items.ArmourForgeDesign.PipHardHat().ToItemDefinition();
            float armour = hat.Stat(Items.StatKind.Armour);
            float weight = hat.Stat(Items.StatKind.Weight);
            // The reference is 370 blocks at copper's per-block armour, taken from the material
            // table rather than hard-coded.
            float copperSet = 370f * Items.ForgeMaterials.Get(Items.ForgeMaterial.Copper).ArmourPerBlock;
            if (armour < copperSet * 0.65f || armour > copperSet * 1.45f)
            {
                Console.WriteLine($"    the hard hat is {armour:F1} armour; a quarter of a copper " +
                                  $"set is {copperSet:F1}, so the per-block rate is out of calibration");
                return false;
            }
            // Weight must lie strictly between 1.5 and 8 and also below the catalog's Weight
            // maximum; First throws if the catalog has no Weight entry.
            return weight > 1.5f && weight < 8f && weight < Items.StatCatalog.Meta.First(m => m.Kind == Items.StatKind.Weight).Max;
        }
        /// <summary>
        /// Checks three cases: a yard column outside any footprint gets repainted, a column inside
        /// a footprint is skipped, and a null footprint list repaints that same spot. An unclaimed
        /// column is also claimed and re-graded.
        /// </summary>
        internal bool PlazaPavesYardsButNotFloors()
        {
            // The third constructor argument, 60, is the site's ground height; the positive
            // infinity and the nulls fill the remaining parameters.
            var site = new SettlementSite(0, 0, 60, 100, "Test", Biome.Tundra, float.PositiveInfinity,
                null, null, null, 0);
            // The footprint spans x 4 to 8 and z 4 to 8, so (11, 0) lies outside it and (6, 6)
            // inside.
            var footprint = new RectI(4, 4, 8, 8);
            var feature = new PlazaFeature(site, 20, BuildStyle.ForBiome(Biome.Tundra),
                new Slope(90, 0), new SingleItemList<RectI>(footprint));

            // A column inside the square that its own yard does not cover:
            // the square gives it its stone.
            var a = new ColumnShape { Height = 42, Claimed = true,
                Surface = BlockType.GrassTundra, Filler = BlockType.Dirt, TreesBanned = true };
            // Only the surface may change here; height, filler, claim and tree ban must come back
            // exactly as they went in.
            feature.ShapeColumn(11, 0, ref a);
            if (a.Surface == BlockType.GrassTundra)
            {
                Console.WriteLine("    the square still leaves a building's yard unpaved");
                return false;
            }
            if (a.Height != 42 || a.Filler != BlockType.Dirt || !a.Claimed || !a.TreesBanned)
            {
                Console.WriteLine($"    the square moved more than the colour: height {a.Height}, " +
                    $"filler {a.Filler}, claimed {a.Claimed}, trees banned {a.TreesBanned}");
                return false;
            }

            // A building footprint is left out of the square's columns
            // entirely, so the stone never appears under its floor.
            var b = new ColumnShape { Height = 42, Claimed = true,
                Surface = BlockType.Plank, Filler = BlockType.Cobble };
            // (6, 6) is inside the footprint, so both the plank surface and the height must
            // survive untouched.
            feature.ShapeColumn(6, 6, ref b);
            if (b.Surface != BlockType.Plank || b.Height != 42)
            {
                Console.WriteLine($"    the square paved a building's floor: {b.Surface} " +
                    $"at height {b.Height}");
                return false;
            }

            // Without the footprint the same column is repainted, so the
            // exclusion above is the footprint's doing.
            var unclaimed = new PlazaFeature(site, 20, BuildStyle.ForBiome(Biome.Tundra),
                new Slope(90, 0), null);
            // This is the same claimed plank column as b, but with no footprint list; if it were
            // not repainted, the footprint test above would pass for the wrong reason.
            var c = new ColumnShape { Height = 42, Claimed = true, Surface = BlockType.Plank };
            unclaimed.ShapeColumn(6, 6, ref c);
            if (c.Surface == BlockType.Plank)
            {
                Console.WriteLine("    a claimed column is never repainted, so the floor exclusion above proves nothing");
                return false;
            }

            // The column starts unclaimed at 99. Passing needs the plaza to claim it and move its
            // height away from 99.
            var outside = new ColumnShape { Height = 99, Surface = BlockType.GrassTundra };
            unclaimed.ShapeColumn(3, 3, ref outside);
            return outside.Claimed && outside.Height != 99;
        }
        /// <summary>
        /// The override points at a fresh temp path that is never created, so the layout loader
        /// finds nothing. Reset before the try forces SettlementLayouts to reload from that empty
        /// place.
        /// </summary>
        internal bool StreetWithoutLayoutsIsPlanned()
        {
            var style = BuildStyle.ForBiome(Biome.Plains);

            // With no layouts on disk a village is planned, not laid out.
            string savedOverride = Paths.SettlementsOverride;
            Paths.SettlementsOverride = Path.Combine(Path.GetTempPath(),
                "belnozo_street_no_layouts_" + Guid.NewGuid());
            SettlementLayouts.Reset();
            try
            {
                return PredatesTheStreetWhenThereIsNoStreetToDraw(style);
            }
            finally
            {
                // Restoring the path and then resetting again makes later code reload layouts from
                // the real location.
                Paths.SettlementsOverride = savedOverride;
                SettlementLayouts.Reset();
            }
        }
        /// <summary>
        /// Checks three cases. A road paints only a column that is both one of its edge points and
        /// inside a drawn area. A column next to an edge point is left alone even inside the drawn
        /// area, and the edge point is left alone when no areas are drawn.
        /// </summary>
        internal bool RoadPaintsOnlyItsDrawnTile()
        {
            var style = BuildStyle.ForBiome(Biome.Plains);
            var site = new SettlementSite(0, 0, 60, 100, "Test", Biome.Plains, float.PositiveInfinity,
                null, null, null, 0);

            // A single edge point at (20,0), inside one drawn area.
            var edgeList = new List<(int X, int Z)> { (20, 0) };
            // The drawn rectangle spans x 18 to 22, so both (20, 0) and the shoulder at (21, 0)
            // lie inside it; only (20, 0) is an edge point.
            var drawn = new List<RectI> { new RectI(18, -4, 22, 4) };

            // The claimed column under the edge is repainted as road, and
            // keeps its height and its claim.
            var tile = new ColumnShape { Height = 61, Claimed = true,
                Surface = BlockType.Cobble };
            // A fresh feature is built for each case, so no state carries over between the three
            // columns.
            new VillageRoadFeature(site, edgeList, style, new LevelGround(60), drawn)
                .ShapeColumn(20, 0, ref tile);
            if (tile.Surface == BlockType.Cobble)
            {
                Console.WriteLine("    the drawn tile is still the building's own paving");
                return false;
            }
            if (tile.Height != 61 || !tile.Claimed)
            {
                Console.WriteLine($"    the tile's height or ownership moved: height {tile.Height}, " +
                                  $"claimed {tile.Claimed}");
                return false;
            }

            // One column past the edge is not the road's to paint, even
            // inside the drawn area.
            var shoulder = new ColumnShape { Height = 61, Claimed = true,
                Surface = BlockType.Cobble };
            new VillageRoadFeature(site, edgeList, style, new LevelGround(60), drawn)
                .ShapeColumn(21, 0, ref shoulder);
            if (shoulder.Surface != BlockType.Cobble)
            {
                Console.WriteLine("    the street repainted its own shoulder, one column past the drawn tile");
                return false;
            }

            // A tile is laid where the layout drew one, and anywhere else
            // it is a village's business.
            var unclaimed = new ColumnShape { Height = 61, Claimed = true, Surface = BlockType.Cobble };
            // The edge list is the same, but the drawn list is empty, so the claimed cobble at the
            // edge point must stay cobble.
            new VillageRoadFeature(site, edgeList, style, new LevelGround(60), Array.Empty<RectI>())
                .ShapeColumn(20, 0, ref unclaimed);
            if (unclaimed.Surface != BlockType.Cobble)
            {
                Console.WriteLine("    the street repainted ground no building claimed");
                return false;
            }
            return true;
        }
        /// <summary>
        /// The tree spot is (10, 4). An unclaimed column there must get PlantTree with its ban
        /// cleared; a claimed column there and an unclaimed column at (11, 4) must not get a tree.
        /// </summary>
        internal bool VillageTreeSkipsClaimedGround()
        {
            var feature = new VillageTreeFeature(
                new SettlementSite(0, 0, 60, 100, "Test", Biome.Plains, float.PositiveInfinity, null, null, null, 0),
                new SingleItemList<(int X, int Z)>((10, 4)));

            // An unclaimed column on the tree's spot: the tree goes in,
            // even where trees were banned.
            var free = new ColumnShape { Height = 60, TreesBanned = true,
                Surface = BlockType.GrassPlains };
            feature.ShapeColumn(10, 4, ref free);
            // A ban left set after planting counts as a failure, as does no planting.
            if (!free.PlantTree || free.TreesBanned)
            {
                Console.WriteLine($"    planted={free.PlantTree}, still banned={free.TreesBanned}");
                return false;
            }

            // The same spot once a building took it: it stays clear.
            var built = new ColumnShape { Height = 60, Claimed = true,
                Surface = BlockType.Plank };
            feature.ShapeColumn(10, 4, ref built);
            if (built.PlantTree)
            {
                Console.WriteLine("    a tree was planted through claimed ground");
                return false;
            }

            // An unclaimed neighbour gets no tree.
            var neighbour = new ColumnShape { Height = 60, Surface = BlockType.GrassPlains };
            feature.ShapeColumn(11, 4, ref neighbour);
            return !neighbour.PlantTree;
        }
        /// <summary>
        /// Builds the chest test prefab on level ground at 60, with a six-column apron and a dirt
        /// platform. It then probes columns along the door's facing line and behind the building,
        /// each starting at height 90 on grass.
        /// </summary>
        internal bool DoorstepBlendsIntoYard()
        {
            var style = BuildStyle.ForBiome(Biome.Plains);
            var prefab = StructureLibrary.Prefab(ChestTestStructure, style);
            if (prefab == null) return false;
            // The 60 passed here is the platform height, which is why the threshold is expected to
            // be 61.
            var feature = new StructureFeature(prefab, new LevelGround(60),
                0, 0, 60, 0, 1)
            { Apron = 6, PlatformSurface = BlockType.Dirt };
            // The door's world position and the direction it faces; three
            // steps out is the doorstep.
            if (feature.DoorWorld() is not (var doorX, var doorZ, var stepX, var stepZ, _))
                return false;
            int doorstepX = doorX + stepX * 3;
            int doorstepZ = doorZ + stepZ * 3;
            var footprint = feature.Footprint;
            // The back probe starts at the footprint centre and goes against the door direction,
            // past half the building's size plus three. For a door facing +Z with WorldSizeZ 10,
            // backZ is CentreZ minus 8.
            int backX = footprint.CentreX - stepX * (feature.WorldSizeX / 2 + 3);
            int backZ = footprint.CentreZ - stepZ * (feature.WorldSizeZ / 2 + 3);

            var doorstep = new ColumnShape { Height = 90, Surface = BlockType.GrassPlains };
            var back = new ColumnShape { Height = 90, Surface = BlockType.GrassPlains };
            feature.ShapeColumn(doorstepX, doorstepZ, ref doorstep);
            feature.ShapeColumn(backX, backZ, ref back);
            // The doorstep must be repainted from grass, while the back column must keep both its
            // grass and its height of 90.
            if (doorstep.Surface == BlockType.GrassPlains)
            {
                Console.WriteLine("    the doorstep was left as bare grass");
                return false;
            }
            if (back.Surface != BlockType.GrassPlains)
            {
                Console.WriteLine($"    the back of the yard was paved as {back.Surface}");
                return false;
            }
            if (back.Height != 90)
            {
                Console.WriteLine($"    the back of the yard was re-graded to {back.Height}");
                return false;
            }

            // The doorstep stands at the threshold, and the columns beyond
            // it ease from there back to the surrounding ground at 90.
            if (doorstep.Height != feature.ThresholdY || feature.ThresholdY != 61)
            {
                Console.WriteLine($"    the doorstep stands at {doorstep.Height}, " +
                    $"threshold {feature.ThresholdY}, platform 60");
                return false;
            }
            var past = new ColumnShape { Height = 90, Surface = BlockType.GrassPlains };
            feature.ShapeColumn(doorX + stepX * 4, doorZ + stepZ * 4, ref past);
            // Four steps out, the height must be strictly between the threshold and 90. Matching
            // either end means no easing took place.
            if (past.Height <= feature.ThresholdY || past.Height >= 90)
            {
                Console.WriteLine($"    the column past the doorstep stands at {past.Height}, " +
                    $"not eased between {feature.ThresholdY} and 90");
                return false;
            }
            // At ten steps the column must be untouched at 90, which bounds how far the doorstep's
            // blend reaches.
            const int Blend = 10;
            var beyond = new ColumnShape { Height = 90, Surface = BlockType.GrassPlains };
            feature.ShapeColumn(doorX + stepX * Blend, doorZ + stepZ * Blend, ref beyond);
            if (beyond.Height != 90)
            {
                Console.WriteLine($"    the yard past the doorstep's blend was re-graded to {beyond.Height}");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sixty edge points run along z = 0 from x 0 to 59. Every one is shaped and its surface
        /// collected, and at least two distinct surfaces are required.
        /// </summary>
        internal bool StreetSurfaceVaries()
        {
            var site = new SettlementSite(0, 0, 60, 100, "Test", Biome.Plains,
                float.PositiveInfinity, null, null, null, 0);
            var style = BuildStyle.ForBiome(Biome.Plains);
            var edges = new List<(int X, int Z)>();
            edges.AddRange(Enumerable.Range(0, 60).Select(x => (x, 0)));

            // The edge list is wrapped in a view over the list instead of being copied into a new
            // one.
            var feature = new VillageRoadFeature(site, new ItemListView<(int X, int Z)>(edges), style,
                new Slope(60, 0), null);
            var surfaces = new HashSet<BlockType>();
            // Along a straight street the surface has to vary at least once.
            for (int x = 0; x < 60; x++)
            {
                var column = new ColumnShape { Height = 60, Surface = BlockType.GrassPlains };
                feature.ShapeColumn(x, 0, ref column);
                surfaces.Add(column.Surface);
            }
            if (surfaces.Count < 2)
            {
                // Single cannot throw here, since sixty columns were added and the count is below
                // two, so it is exactly one.
                Console.WriteLine($"    the whole street is {surfaces.Single()} — no variation at all");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Checks three cases: a claimed column inside a footprint is left alone, a claimed column
        /// outside one keeps its height and claim but is paved, and an unclaimed column is claimed
        /// and levelled to 60.
        /// </summary>
        internal bool PlazaKeepsDrawnBuildings()
        {
            var site = new SettlementSite(0, 0, 60, 100, "Test", Biome.Plains,
                float.PositiveInfinity, null, null, null, 0);
            var style = BuildStyle.ForBiome(Biome.Plains);

            // A claimed column inside a building's footprint is left as the
            // building drew it.
            var footprint = new RectI(4, -1, 8, 3);
            var feature = new PlazaFeature(site, 20, style, new Slope(90, 0),
                new SingleItemList<RectI>(footprint));

            var inside = new ColumnShape { Height = 42, Claimed = true, Surface = BlockType.Plank };
            feature.ShapeColumn(5, 0, ref inside);
            if (inside.Height != 42 || inside.Surface != BlockType.Plank)
            {
                Console.WriteLine($"    the square overwrote a drawn building: height {inside.Height}, " +
                                  $"surface {inside.Surface}");
                return false;
            }

            // A levelled yard the square passes through keeps its height
            // and its claim, and the square paves it.
            const int externallyLevelled = 42;
            var levelled = new ColumnShape { Height = externallyLevelled, Claimed = true,
                Surface = BlockType.GrassPlains };
            // The x coordinate is the shared FlaxBlockSize constant, used here as a column
            // position expected to lie outside the footprint.
            feature.ShapeColumn(FlaxBlockSize, 0, ref levelled);
            if (levelled.Height != externallyLevelled || !levelled.Claimed)
            {
                Console.WriteLine($"    the square re-graded a levelled yard: height {levelled.Height}, " +
                                  $"claimed {levelled.Claimed}");
                return false;
            }
            if (levelled.Surface == BlockType.GrassPlains)
            {
                Console.WriteLine("    the square left a hole in itself where a yard was levelled");
                return false;
            }

            // An unclaimed column is the square's: it claims and levels it.
            var unclaimed = new ColumnShape { Height = 10, Surface = BlockType.GrassPlains };
            feature.ShapeColumn(5, 0, ref unclaimed);
            // The expected height of 60 matches the site's ground height, not the 90 given to the
            // Slope.
            return unclaimed.Claimed && unclaimed.Height == 60;
        }
        /// <summary>
        /// Saves a layout whose only road is a single row of cells at z = 10 from x 4 to 70. It
        /// checks that exactly one exit is reported, at (70, 10), that a highway arriving along +X
        /// is aimed within two blocks of it, and that one arriving along -X stays on the west side.
        /// </summary>
        internal bool StreetEndMeetsHighway()
        {
            // A drawn street's open end is where a highway meets the village.
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo_selftest_roads_"
                + Guid.NewGuid());
            Directory.CreateDirectory(scratch);
            string saved = Paths.SettlementsOverride;
            try
            {
                Paths.SettlementsOverride = scratch;
                SettlementLayouts.Reset();
                // The database is loaded from the empty scratch folder before saving, so the only
                // layout on disk is the one written below.
                var database = new SettlementLayoutDatabase(scratch);
                database.Load();

                // A street drawn along one row from x = 4 to x = 70.
                var drawn = new SettlementLayout { Id = "roads", Name = "Roads", Chance = 100 };
                for (int x = 4; x <= 70; x++)
                    drawn.Roads.Add(new SettlementLayoutCell { X = x, Z = 10 });
                database.Save(drawn);
                // The save only reaches SettlementLayouts after this reset, because the earlier
                // reset cached an empty folder.
                SettlementLayouts.Reset();

                // Its one exit is the east end.
                var exits = drawn.Exits().ToList();
                // The west end at x = 4 must not count as an exit. The failure message uses
                // FirstOrDefault so it still prints when the list is empty.
                if (exits.Count != 1 || exits[0].X != 70 || exits[0].Z != 10)
                {
                    Console.WriteLine($"    the street reported {exits.Count} exits, first at " +
                        $"({exits.FirstOrDefault()?.X},{exits.FirstOrDefault()?.Z})");
                    return false;
                }

                var site = new SettlementSite { X = 0, Z = 0, Radius = 100,
                    GroundY = GroundY, Biome = Biome.Plains, Name = "Test" };
                // This second site is built but not passed to either ApproachFor call below.
                var far = new SettlementSite { X = 900, Z = 0, Radius = 100,
                    GroundY = GroundY, Biome = Biome.Plains, Name = "Far" };

                var source = RoadSource.ApproachFor(site, new Vector2(site.X, site.Z), Vector2.UnitX);
                // The returned vector keeps the world z in its Y component, so it is compared with
                // row 10.
                if (MathF.Abs(source.X - 70) > 2 || MathF.Abs(source.Y - 10) > 2)
                {
                    Console.WriteLine($"    the highway aimed at ({source.X:0.0},{source.Y:0.0}), " +
                        "not the end of the street at (70,10)");
                    return false;
                }

                // A road from the other side is met on that side, not
                // dragged round to the street's end.
                var flip = RoadSource.ApproachFor(site, new Vector2(site.X, site.Z), -Vector2.UnitX);
                // Any x greater than -10 counts as being pulled back toward the street's east end.
                if (flip.X > -10)
                {
                    Console.WriteLine($"    a road from the west was dragged round to ({flip.X:0.0},{flip.Y:0.0})");
                    return false;
                }
                return true;
            }
            finally
            {
                Paths.SettlementsOverride = saved;
                SettlementLayouts.Reset();
                // The scratch folder is deleted recursively after the override is restored, along
                // with any layout files the test saved.
                Directory.Delete(scratch, recursive: true);
            }
        }
        /// <summary>
        /// Saves a layout with sixteen chest test buildings. Up to four generated villages near the
        /// origin must each produce a structure of that name for every building.
        /// </summary>
        internal bool FullLayoutKeepsEveryBuilding()
        {
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo_selftest_full_"
                + Guid.NewGuid());
            Directory.CreateDirectory(scratch);
            string saved = Paths.SettlementsOverride;
            try
            {
                Paths.SettlementsOverride = scratch;
                SettlementLayouts.Reset();

                // A layout with every spot taken: each of its buildings has
                // to be built.
                var database = new SettlementLayoutDatabase(scratch);
                database.Load();
                var layout = new SettlementLayout { Id = "full", Name = "Full", Chance = 100 };
                var anchors = new List<(int X, int Z)>();
                for (int i = 0; i < 8; i++)
                {
                    // Eight angles 45 degrees apart. The int casts truncate toward zero, so at i =
                    // 1 and distance 22 both x and z become 15, from 15.556.
                    double angle = i * (2 * Math.PI / 8);
                    // Two rings of eight, 22 and 52 blocks out.
                    foreach (int distance in new[] { 22, 52 })
                    {
                        int x = (int)(Math.Cos(angle) * distance);
                        int z = (int)(Math.Sin(angle) * distance);
                        layout.Buildings.Add(new SettlementLayoutBuilding
                        {
                            Structure = ChestTestStructure, X = x, Z = z, Rotation = i & 3
                        });
                        anchors.Add((x, z));
                    }
                }
                database.Save(layout);
                SettlementLayouts.Reset();

                // Check up to four villages near the origin and count the
                // buildings each of them placed.
                var generator = new TerrainGenerator(20260821);
                int tested = 0;
                int worstMissing = 0;
                // Settlement cells from -2 to 2 on both axes are scanned row by row, and both
                // loops stop once four sites have been tested.
                for (int cz = -2; cz <= 2 && tested < 4; cz++)
                    for (int cx = -2; cx <= 2 && tested < 4; cx++)
                    {
                        var found = generator.Settlements.In(cx, cz);
                        if (found is not { } site) continue;
                        var features = new List<WorldFeature>();
                        // The features are gathered over the square that bounds the site's radius,
                        // so buildings anywhere in the village are counted.
                        generator.Features.Collect(new RectI(site.X - site.Radius, site.Z - site.Radius,
                            site.X + site.Radius, site.Z + site.Radius), features);
                        var structures = features.OfType<StructureFeature>()
                            .Where(b => b.Name == ChestTestStructure).ToList();
                        tested++;
                        // Only a shortfall counts. A village with more matching structures than
                        // anchors gives a negative value, which Max discards against the starting
                        // zero.
                        worstMissing = Math.Max(worstMissing, anchors.Count - structures.Count);
                    }
                // Finding no village at all fails the test without a message.
                if (tested == 0) return false;
                if (worstMissing > 0)
                {
                    Console.WriteLine($"    a {anchors.Count}-building layout lost up to {worstMissing} of them");
                    return false;
                }
                return true;
            }
            finally
            {
                Paths.SettlementsOverride = saved;
                SettlementLayouts.Reset();
                Directory.Delete(scratch, recursive: true);
            }
        }
        /// <summary>
        /// For the well and the weapons stall, the import must exist, have no derived roof, keep at
        /// least twenty special blocks, and survive conversion back to a structure with the same
        /// footprint size. Any name missing from the library is skipped.
        /// </summary>
        internal bool ImportedBuildingsKeepTheirRoofs()
        {
            var style = BuildStyle.ForBiome(Biome.Plains);
            // A well and a market stall: each imports without a derived roof
            // and keeps its special blocks.
            foreach (var name in new[] { "well", "merchant_stall_weapons" })
            {
                var source = StructureLibrary.Find(name);
                if (source == null) continue;
                var imported = Items.VillageBuildingImport.Convert(source, style, "roof-test", name);
                if (imported == null)
                {
                    Console.WriteLine("    " + name + " would not import at all");
                    return false;
                }
                if (imported.Roof != Items.BuildingRoofStyle.None)
                {
                    Console.WriteLine($"    {name} came back with a derived {imported.Roof} roof");
                    return false;
                }
                if (imported.Extras.Count < 20)
                {
                    Console.WriteLine($"    {name} kept only {imported.Extras.Count} special blocks — its roof is gone");
                    return false;
                }

                // It also has to survive the round back into the village, because
                // that is the trip a clicked building takes.
                var back = Items.BuildingExport.ToStructure(new Items.BuildingDesign(imported), name);
                // The design is wrapped and exported back to a structure, and only SizeX and SizeZ
                // are compared with the source.
                if (back.SizeX != source.SizeX || back.SizeZ != source.SizeZ)
                {
                    Console.WriteLine($"    {name} changed size: {source.SizeX}x{source.SizeZ} " +
                        $"became {back.SizeX}x{back.SizeZ}");
                    return false;
                }
            }

            // The larger buildings come back without a derived roof too.
            foreach (var name in new[] { "church", "town_hall", ChestTestStructure })
            {
                var source = StructureLibrary.Find(name);
                if (source == null) continue;
                var imported = Items.VillageBuildingImport.Convert(source, style, "roof-test", name);
                if (imported is { Roof: not Items.BuildingRoofStyle.None })
                {
                    Console.WriteLine($"    {name} lost its gable — came back as {imported.Roof}");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Each structure is estimated as the sum of its three face areas. A 10 by 6 by 8 building,
        /// for example, counts 80 + 60 + 48 = 188. The total for the civic buildings plus
        /// FlaxBlockSize copies of house_gable, together with the terrain's 4000, must stay within
        /// 131072.
        /// </summary>
        internal bool VillageFitsQuadBudget()
        {
            var style = BuildStyle.ForBiome(Biome.Plains);

            // Estimate the quads of the heaviest set of buildings a village
            // draws at once — the civic buildings plus a ring of houses —
            // and check that they fit under the cap with the terrain's share.
            long structureQuads = 0;
            foreach (var name in new[] { "town_hall", "blacksmith", "armorer", "carpenter",
                "church", "well" }.Concat(Enumerable.Repeat("house_gable", FlaxBlockSize)))
            {
                var structure = StructureLibrary.Find(name);
                if (structure == null) continue;
                // The sizes are widened to long before multiplying, so large structures cannot
                // overflow an int.
                structureQuads += (long)structure.SizeX * structure.SizeZ
                                  + (long)structure.SizeX * structure.SizeY
                                  + (long)structure.SizeZ * structure.SizeY;
            }
            // The village's own terrain adds 4000 quads.
            structureQuads += 4000;
            if (structureQuads > 131072)
            {
                Console.WriteLine($"    a village would want {structureQuads} quads against a cap of {131072}");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Checks four cases in turn: no layouts gives no layout, a lone layout with chance 0 is
        /// still chosen, two layouts at 50 each both appear over 200 sites, and a chance-0 layout
        /// is never picked beside one at 100.
        /// </summary>
        internal bool LayoutChanceIsHonoured()
        {
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo_selftest_chance_"
                + Guid.NewGuid());
            Directory.CreateDirectory(scratch);
            string saved = Paths.SettlementsOverride;
            try
            {
                Paths.SettlementsOverride = scratch;
                SettlementLayouts.Reset();
                // The scratch folder is empty at this point, so any returned layout fails the
                // test.
                if (SettlementLayouts.For(SiteAt(0, 0), Array.Empty<SettlementSite>()) is not null)
                {
                    Console.WriteLine("    with no layouts a village should be planned, not laid out");
                    return false;
                }

                var database = new SettlementLayoutDatabase(scratch);
                database.Load();
                // Chance 0 on the only layout must still be picked; the opt-out applies only when
                // another layout exists.
                var only = new SettlementLayout { Id = "one", Name = "One", Chance = 0 };
                database.Save(only);
                SettlementLayouts.Reset();
                var chosen = SettlementLayouts.For(SiteAt(0, 0), Array.Empty<SettlementSite>());
                if (chosen is null || chosen.Id != "one")
                {
                    Console.WriteLine("    a lone layout should be used by every village");
                    return false;
                }

                // Two layouts, 50/50: over many villages both must appear,
                // and the split must come out roughly even.
                only.Chance = 50;
                database.Save(only);
                database.Save(new SettlementLayout { Id = "two", Name = "Two", Chance = 50 });
                SettlementLayouts.Reset();
                var counts = new Dictionary<string, int>();
                // The sites are spread by (700, 1300) per step, which gives the draw 200 different
                // places.
                for (int i = 0; i < 200; i++)
                {
                    var picked = SettlementLayouts.For(SiteAt(i * 700, i * 1300), Array.Empty<SettlementSite>());
                    if (picked is null) return false;
                    counts[picked.Id] = counts.GetValueOrDefault(picked.Id) + 1;
                }
                // Both ids must be present, and each must have been picked at least GroundY times.
                if (counts.Count != 2 || counts.Values.Any(n => n < GroundY))
                {
                    Console.WriteLine($"    a 50/50 split came out as {string.Join(", ", counts.Select(p => $"{p.Key}:{p.Value}"))}");
                    return false;
                }

                // 0 chance opts a layout out of the choice entirely.
                only.Chance = 100;
                database.Save(only);
                var never = new SettlementLayout { Id = "two", Name = "Two", Chance = 0 };
                database.Save(never);
                // The reset makes the new chances take effect before the 60 draws.
                SettlementLayouts.Reset();
                for (int i = 0; i < 60; i++)
                {
                    var picked = SettlementLayouts.For(SiteAt(i * 900, i * 400), Array.Empty<SettlementSite>());
                    // A null pick is allowed here; only picking "two" fails.
                    if (picked is not null && picked.Id == "two")
                    {
                        Console.WriteLine("    a layout with 0% chance was still built");
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                Paths.SettlementsOverride = saved;
                SettlementLayouts.Reset();
                Directory.Delete(scratch, recursive: true);
            }
        }
    }

    /// <summary>A plain test site on the plains at a world place, for the layout draws.</summary>
    private static SettlementSite SiteAt(int x, int z) =>
        new(x, z, 60, 100, "Test", Biome.Plains, float.PositiveInfinity);

    /// <summary>
    /// With no layout to draw a street from, the village on climbing land is planned: a square and
    /// footpaths in the style's path, and no street. Each footpath runs from its building's floor
    /// to the village's ground and never climbs out of that span with the land.
    /// </summary>
    private static bool PredatesTheStreetWhenThereIsNoStreetToDraw(BuildStyle style)
    {
        // The Slope's second argument is nonzero here, unlike the level ones above, so the land
        // climbs across the village.
        var terrain = new Slope(60, 1);
        var site = new SettlementSite(0, 0, 60, 100, "Test", Biome.Plains, float.PositiveInfinity);
        // The lookup returns the test site only for cell (0, 0), so PlanVillageIn(0, 0) has
        // exactly one site to plan.
        var sites = new SettlementSites(1, terrain, sited: (cx, cz) => cx == 0 && cz == 0 ? site : null);
        var planned = new SettlementSource(sites, terrain).PlanVillageIn(0, 0);
        if (planned == null)
        {
            Console.WriteLine("    no village was planned on the test site");
            return false;
        }
        if (planned.OfType<VillageRoadFeature>().Any())
        {
            Console.WriteLine("    a street was laid with no layout to draw it from");
            return false;
        }
        var paths = planned.OfType<PathFeature>().ToList();
        // Every non-Well building needs its own footpath. Paths and buildings are matched by their
        // index in the planned list.
        var floors = planned.OfType<StructureFeature>().Where(b => b.Name != "Well").ToList();
        if (paths.Count == 0 || paths.Count != floors.Count)
        {
            Console.WriteLine($"    the planned village has {floors.Count} buildings and {paths.Count} footpaths");
            return false;
        }
        for (int i = 0; i < paths.Count; i++)
        {
            var from = floors[i];
            // The allowed band runs between the building's ground and the village's ground, in
            // whichever order those two fall.
            int low = Math.Min(from.GroundY, site.GroundY), high = Math.Max(from.GroundY, site.GroundY);
            // Walk the path's centreline from the building to the square, on land as it lies.
            int steps = Math.Max(Math.Abs(from.Footprint.CentreX - site.X), Math.Abs(from.Footprint.CentreZ - site.Z));
            for (int step = 0; step <= steps; step++)
            {
                float t = steps == 0 ? 1f : step / (float)steps;
                // Rounding uses MathF's default to-even mode, so at step 6 of 12 from (12, -5), z
                // = -2.5 rounds to -2.
                int x = (int)MathF.Round(from.Footprint.CentreX + (site.X - from.Footprint.CentreX) * t);
                int z = (int)MathF.Round(from.Footprint.CentreZ + (site.Z - from.Footprint.CentreZ) * t);
                var column = new ColumnShape { Height = terrain.NaturalHeight(x, z), Surface = BlockType.GrassPlains };
                // Columns where ShapeColumn returns false are skipped, so only columns the path
                // claims are checked for surface and height.
                if (!paths[i].ShapeColumn(x, z, ref column)) continue;
                if (column.Surface != style.Path || column.Height < low || column.Height > high)
                {
                    Console.WriteLine($"    the footpath from {from.Name} stands at {column.Height} in {column.Surface} at ({x}, {z}), " +
                                      $"where the land is {terrain.NaturalHeight(x, z)} and the path runs {low} to {high}");
                    return false;
                }
            }
        }
        return true;
    }
}
