/*
 * Runs the self-checks for props placed in village layouts and in points of interest, each as a
 * lambda that prints a diagnostic and returns false on the first mismatch. The checks cover a
 * layout's copy and save round trip, placing, lifting and undoing props in the settlement forge,
 * drawing shipped villages within the plane budget, and generated villages carrying props into
 * world features that ban trees. The last two checks light lamps and braziers. Checks that need a
 * fixture library point Paths.SettlementsOverride at a fresh temp directory and call
 * SettlementLayouts.Reset around the write, then restore both in finally so later checks see the
 * shipped library again.
 */
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Sums what Check returns for each check into one count. Every check builds its own fixtures,
    /// so a failure in one does not stop or alter the ones after it.
    /// </summary>
    public static int RunVillagePropChecks()
    {
        // Accumulates the value returned by each Check call; it is the method's result.
        int fails = 0;
        fails += Check("a village's props survive a copy and a save, every field", () =>
        {
            // A Guid in the name gives each run its own directory, so a leftover from an earlier
            // run cannot be read back as this run's save.
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_vprops_" + Guid.NewGuid());
            try
            {
                // The two props differ in every field and include negative coordinates, so a
                // dropped sign, a swapped coordinate or a lost rotation changes the key.
                var layout = new SettlementLayout { Id = "dressed", Name = "Dressed", Chance = 100 };
                layout.Gates.Add(new SettlementLayoutCell { X = 0, Z = 90 });
                layout.Props.Add(new SettlementLayoutProp { AssetId = "hay_cart", X = 12, Z = -7, Rotation = 3 });
                layout.Props.Add(new SettlementLayoutProp { AssetId = "storage_barrel", X = -4, Z = 20, Rotation = 1 });
                // The key is taken from the untouched layout before copying, so both the copy and
                // the reread file are measured against the same expected string.
                string wanted = PropsKey(layout);

                SettlementLayout copy = layout.Copy();
                if (PropsKey(copy) != wanted)
                {
                    Console.WriteLine($"    the copy holds [{PropsKey(copy)}], the layout [{wanted}]");
                    return false;
                }
                // Equal keys are not enough: the copy must own a new list and new prop objects, or
                // editing the copy would move the layout's props. Only the first element's
                // identity is tested.
                if (ReferenceEquals(copy.Props, layout.Props) || ReferenceEquals(copy.Props[0], layout.Props[0]))
                {
                    Console.WriteLine("    the copy shares the layout's props - an abandoned edit would move the stored ones");
                    return false;
                }

                // The first database writes into the empty temp directory. A second instance then
                // loads from disk, so the prop values come from the file and not from an object
                // kept in memory.
                var database = new SettlementLayoutDatabase(directory);
                database.Load();
                database.Save(layout);
                var reread = new SettlementLayoutDatabase(directory);
                reread.Load();
                // A null here means the save left no layout with this Id on disk.
                SettlementLayout? stored = reread.All.FirstOrDefault(l => l.Id == "dressed");

                if (stored is null || PropsKey(stored) != wanted)
                {
                    Console.WriteLine($"    saved [{wanted}], read back [{(stored is null ? "nothing" : PropsKey(stored))}]");
                    return false;
                }
                return true;
            }
            finally { try { Directory.Delete(directory, true); } catch { /* nothing written */ } }
        });

        fails += Check("the settlement forge sets a prop down where it is clicked, turned by R, and right click lifts it back onto the cursor", () =>
        {
            // A bare layout with only a gate, so the prop list starts empty and every count below
            // comes from the clicks.
            var bench = new EditorBench(new SettlementLayout
            {
                Name = "Props",
                Gates = { new SettlementLayoutCell { X = 0, Z = 120 } },
            });
            try
            {
                // One R press before the click is expected to give rotation 1. X and Z may be off
                // by one to allow for the screen click landing on a neighbouring cell.
                bench.Forge.CarryPropForChecks("storage_barrel");
                bench.Key(Silk.NET.Input.Key.R);
                bench.Click(30, 10);

                var props = bench.Forge.LayoutForChecks.Props;
                if (props.Count != 1 || props[0].AssetId != "storage_barrel"
                    || Math.Abs(props[0].X - 30) > 1 || Math.Abs(props[0].Z - 10) > 1
                    || props[0].Rotation != 1)
                {
                    Console.WriteLine("    clicked a barrel turned once at (30,10): the layout holds ["
                        + string.Join(";", props.Select(p => $"{p.AssetId},{p.X},{p.Z},{p.Rotation}")) + "]");
                    return false;
                }

                // A second prop goes down.
                bench.Click(-20, 30);
                // No second carry call precedes this click, so the test requires the piece to stay
                // on the cursor after it is set down.
                if (bench.Forge.LayoutForChecks.Props.Count != 2)
                {
                    Console.WriteLine($"    the second click set nothing down");
                    return false;
                }

                // Escape lets go of the piece outright.
                bench.Key(Silk.NET.Input.Key.Escape);
                // After Escape nothing may be held, which is why the right click below must be
                // what puts the barrel back on the cursor.
                if (bench.Forge.HeldPropForChecks is not null)
                {
                    Console.WriteLine("    Escape left the piece on the cursor");
                    return false;
                }

                // Right click lifts the barrel back onto the cursor.
                bench.RightClick(30, 10);
                // The right click at the first barrel's spot must remove that one prop (2 down to
                // 1) and hold its asset id again.
                if (bench.Forge.LayoutForChecks.Props.Count != 1 || bench.Forge.HeldPropForChecks != "storage_barrel")
                {
                    Console.WriteLine($"    right click by the first barrel: {bench.Forge.LayoutForChecks.Props.Count} left, carrying {bench.Forge.HeldPropForChecks ?? "nothing"}");
                    return false;
                }

                // And CTRL-Z puts the lifted barrel back.
                bench.Undo();
                // Undo must reverse the lift, bringing the count back from 1 to 2.
                if (bench.Forge.LayoutForChecks.Props.Count != 2)
                {
                    Console.WriteLine($"    CTRL-Z did not put the lifted barrel back");
                    return false;
                }
                return true;
            }
            finally { bench.Dispose(); }
        });

        fails += Check("the settlement forge draws every prop of every shipped village as its model, not a box, inside the plane's budget", () =>
        {
            // Reads the shipped library rather than a temp fixture. If no layout has props, the
            // check fails instead of passing with nothing drawn.
            var library = new SettlementLayoutDatabase(Paths.Settlements);
            library.Load();
            var withProps = library.All.Where(l => l.Props.Count > 0).ToList();
            if (withProps.Count == 0)
            {
                Console.WriteLine("    no shipped village has props to draw");
                return false;
            }
            foreach (SettlementLayout template in withProps)
            {
                // Each template is copied, so anything the editor does to its layout cannot reach
                // the loaded library object.
                var bench = new EditorBench(template.Copy());
                try
                {
                    // A single frame is drawn, and the LastFrame counters read below describe that
                    // frame.
                    bench.Frame();
                    SettlementForgeScreen forge = bench.Forge;
                    // One prop drawn as a box, or more plane quads than PlaneBudget, fails the
                    // village. The massed building count is printed only as context.
                    if (forge.PropsBoxedLastFrame > 0 || forge.PlaneQuadsLastFrame > SettlementForgeScreen.PlaneBudget)
                    {
                        Console.WriteLine($"    {template.Name}: {forge.PropsBoxedLastFrame} of {template.Props.Count} props boxed, {forge.MassedLastFrame} buildings massed, plane {forge.PlaneQuadsLastFrame} of {SettlementForgeScreen.PlaneBudget}");
                        return false;
                    }
                }
                finally { bench.Dispose(); }
            }
            return true;
        });

        // Passed as a method group because it needs no fixture or cleanup of its own.
        fails += Check("a prop's merged surface covers exactly the faces a face-per-cell drawing would, in every colour and turn", TurnedAssetSurfacesMatchCells);

        fails += Check("a village drawn with props carries them into the world, and no wild tree grows up through one", () =>
        {
            string overrides = Path.Combine(Path.GetTempPath(), "belnozo_vprops_world_" + Guid.NewGuid());
            Directory.CreateDirectory(overrides);
            // Kept so finally can put back whatever override was set before this check, including
            // null.
            string? previous = Paths.SettlementsOverride;
            try
            {
                // The fixture is written into its own override, so the shipped library cannot replace it.
                Paths.SettlementsOverride = overrides;
                // Reset runs after the override is set and again after the save, so the generator
                // below builds its layouts from the override with the saved village in it.
                SettlementLayouts.Reset();
                var database = new SettlementLayoutDatabase(overrides);
                database.Load();
                var village = new SettlementLayout { Id = "dressed", Name = "Dressed", Chance = 100 };
                village.Gates.Add(new SettlementLayoutCell { X = 0, Z = -50 });
                village.Buildings.Add(new SettlementLayoutBuilding { Structure = ChestTestStructure, X = 40, Z = 0 });
                village.Props.Add(new SettlementLayoutProp { AssetId = "hay_cart", X = 20, Z = -30, Rotation = 2 });
                village.Props.Add(new SettlementLayoutProp { AssetId = "storage_barrel", X = -25, Z = 18, Rotation = 0 });
                database.Save(village);
                SettlementLayouts.Reset();

                var generator = new TerrainGenerator(4242);
                // Null means no settlement was found near the origin with the value 6 passed as
                // the search limit, and the rest of the check has nothing to inspect.
                SettlementSite? placed = generator.Settlements.Nearest(0, 0, 6);
                if (placed is null)
                {
                    Console.WriteLine("    the world planted no village");
                    return false;
                }
                var features = new List<WorldFeature>();
                // A 320-block square centred on the placement, collected into a list that may also
                // hold other kinds of feature.
                generator.Features.Collect(new RectI(placed.Value.X - 160, placed.Value.Z - 160, placed.Value.X + 160, placed.Value.Z + 160), features);
                // Picks the prop feature whose bounds cover the hay cart's world cell, so another
                // village's props could not be matched.
                VillagePropFeature? dressing = features.OfType<VillagePropFeature>().FirstOrDefault(f => f.Bounds.Contains(placed.Value.X + 20, placed.Value.Z - 30));
                if (dressing is null)
                {
                    Console.WriteLine($"    {placed.Value.Name} was drawn with 2 props and carries no prop feature");
                    return false;
                }
                // The feature holds exactly the layout's props, where the layout put them beside the placement.
                var want = new[] { ("hay_cart", placed.Value.X + 20, placed.Value.Z - 30, 2), ("storage_barrel", placed.Value.X - 25, placed.Value.Z + 18, 0) };
                var got = dressing.Props.Select(p => (p.AssetId, p.X, p.Z, p.Rotation)).ToArray();
                if (!want.SequenceEqual(got))
                {
                    Console.WriteLine($"    wanted [{string.Join(";", want)}] in the world, the feature holds [{string.Join(";", got)}]");
                    return false;
                }

                // The cart's own column bans any tree from growing up through it - a column one further out does not.
                var shaping = new ColumnShape { Height = 100 };
                // Two cells east of the cart's anchor (rotation 2) must ban trees and three must
                // not, which pins the edge of the cart's footprint in that turn.
                dressing.ShapeColumn(placed.Value.X + 20 + 2, placed.Value.Z - 30, ref shaping);
                var beside = new ColumnShape { Height = 100 };
                dressing.ShapeColumn(placed.Value.X + 20 + 2 + 1, placed.Value.Z - 30, ref beside);
                if (!shaping.TreesBanned || beside.TreesBanned)
                {
                    Console.WriteLine($"    trees banned beside the cart: {shaping.TreesBanned} (want true), one further out: {beside.TreesBanned} (want false)");
                    return false;
                }
                // Goes through the generator's own column shaping, so it fails if the feature's
                // ban does not reach actual tree planting.
                if (generator.ShapedColumn(placed.Value.X + 20, placed.Value.Z - 30).PlantTree)
                {
                    Console.WriteLine("    the world plants a tree in the cart's column");
                    return false;
                }
                Console.WriteLine($"    {placed.Value.Name} carries its 2 props at their world cells");
                return true;
            }
            finally
            {
                // Restored in finally, so a thrown exception cannot leave later checks reading the
                // fixture library.
                Paths.SettlementsOverride = previous;
                SettlementLayouts.Reset();
                try { Directory.Delete(overrides, true); } catch { /* nothing written */ }
            }
        });

        fails += Check("a street lamp a village stands lights the street from its own flame, and nothing else it stands lights anything", () =>
        {
            // Resolved before any files are written, so a missing asset fails without touching the
            // settlement paths.
            AssetBlueprint? post = BuildingDesign.ResolveAsset("stall_lamp_post");
            if (post is null)
            {
                Console.WriteLine("    the stall lamp post is not in the library");
                return false;
            }

            string overrides = Path.Combine(Path.GetTempPath(), "belnozo_vprops_lamps_" + Guid.NewGuid());
            Directory.CreateDirectory(overrides);
            string? previous = Paths.SettlementsOverride;
            try
            {
                // A village with two lamps, one turned, and a barrel that lights nothing.
                Paths.SettlementsOverride = overrides;
                SettlementLayouts.Reset();
                var database = new SettlementLayoutDatabase(overrides);
                database.Load();
                var village = new SettlementLayout { Id = "lit", Name = "Lit", Chance = 100 };
                village.Gates.Add(new SettlementLayoutCell { X = 0, Z = -50 });
                village.Buildings.Add(new SettlementLayoutBuilding { Structure = ChestTestStructure, X = 40, Z = 0 });
                // The two lamps stand 50 and 55 blocks apart, so the ±1 windows used below to
                // match flames to lamps cannot overlap and no flame is counted twice.
                village.Props.Add(new SettlementLayoutProp { AssetId = "stall_lamp_post", X = 20, Z = -30 });
                village.Props.Add(new SettlementLayoutProp { AssetId = "stall_lamp_post", X = -30, Z = 25, Rotation = 1 });
                village.Props.Add(new SettlementLayoutProp { AssetId = "storage_barrel", X = -25, Z = 18, Rotation = 0 });
                database.Save(village);
                SettlementLayouts.Reset();

                var generator = new TerrainGenerator(4242);
                SettlementSite? placed = generator.Settlements.Nearest(0, 0, 6);
                if (placed is null)
                {
                    Console.WriteLine("    the world planted no village");
                    return false;
                }
                var features = new List<WorldFeature>();
                generator.Features.Collect(new RectI(placed.Value.X - 160, placed.Value.Z - 160, placed.Value.X + 160, placed.Value.Z + 160), features);
                VillagePropFeature? dressing = features.OfType<VillagePropFeature>().FirstOrDefault(f => f.Bounds.Contains(placed.Value.X + 20, placed.Value.Z - 30));
                if (dressing is null)
                {
                    Console.WriteLine($"    {placed.Value.Name} carries no prop feature");
                    return false;
                }

                // The heights over the lamp's foot at which its model holds glowing cells.
                int minY = post.Cells.Min(c => c.Y);
                // Converts each emitting model cell into a height over the lamp's foot: lift from
                // the model's lowest cell plus MountCells, integer-divided by 4. With MountCells
                // 3, a glowing cell 9 above the lowest gives (9 + 3) / 4 = 3.
                HashSet<int> drawn = post.Cells
                    .Where(c => Blocks.Emission(c.Block) > 0)
                    .Select(c => (c.Y - minY + post.MountCells) / 4)
                    .ToHashSet();
                // Every flame cell the village feature reports, for both lamps and the barrel
                // together.
                IReadOnlyList<(int X, int Y, int Z)> flames = dressing.Flames();
                int adopted = 0;
                foreach ((int x, int z) in new[] { (placed.Value.X + 20, placed.Value.Z - 30), (placed.Value.X - 30, placed.Value.Z + 25) })
                {
                    int foot = generator.GetHeight(x, z) + 1;   // the block a prop's base stands on

                    // Flames within one block of a lamp's anchor in X and Z are credited to it.
                    // The running total is later compared with all flames, so a stray flame shows
                    // up as a shortfall.
                    List<(int X, int Y, int Z)> hexes = flames.Where(f => Math.Abs(f.X - x) <= 1 && Math.Abs(f.Z - z) <= 1).ToList();
                    adopted += hexes.Count;
                    if (hexes.Count == 0) { Console.WriteLine($"    the lamp at {x},{z} lights nothing"); return false; }
                    // A flame whose height over the foot is not one of the model's glowing heights
                    // is burning where the model shows no fire.
                    List<(int X, int Y, int Z)> floating = hexes.Where(f => !drawn.Contains(f.Y - foot)).ToList();
                    if (floating.Count > 0)
                    {
                        Console.WriteLine($"    the lamp at {x},{z} burns {floating[0].Y - foot} block(s) over its foot; its fire is drawn at [{string.Join(",", drawn)}]");
                        return false;
                    }

                    // Generated where it stands, every flame cell is Glow.
                    foreach ((int cellX, int cellY, int cellZ) in hexes)
                    {
                        // FloorDiv keeps negative coordinates in the right 32-block chunk, so x =
                        // -1 lands in chunk -1. The cell is then read at its offset from the chunk
                        // origin.
                        var cellChunk = new Chunk(new ChunkPos(VoxelWorld.FloorDiv(cellX, 32), VoxelWorld.FloorDiv(cellY, 32), VoxelWorld.FloorDiv(cellZ, 32)));
                        generator.Generate(cellChunk);
                        BlockType found = cellChunk.Get(cellX - cellChunk.OriginX, cellY - cellChunk.OriginY, cellZ - cellChunk.OriginZ);
                        if (found != BlockType.Glow)
                        {
                            Console.WriteLine($"    the lamp at {x},{z} should burn at {cellX},{cellY},{cellZ} and the world holds {found} there");
                            return false;
                        }
                    }
                }

                // Every flame cell belongs to one of the lamps.
                if (adopted != flames.Count)
                {
                    Console.WriteLine($"    {flames.Count - adopted} fire cell(s) burn away from either lamp: "
                        + string.Join("; ", flames.Select(f => $"{f.X},{f.Y},{f.Z}")));
                    return false;
                }

                // Stamped into solid stone, a lamp's fire replaces no solid block.
                (int flameX, int flameY, int flameZ) = flames[0];
                var chunk = new Chunk(new ChunkPos(VoxelWorld.FloorDiv(flameX, 32), VoxelWorld.FloorDiv(flameY, 32), VoxelWorld.FloorDiv(flameZ, 32)));
                // A chunk filled entirely with stone: any block other than Stone after the stamp
                // means a flame overwrote solid ground.
                Array.Fill(chunk.Raw, BlockType.Stone);
                dressing.Stamp(chunk);
                if (chunk.Raw.Any(b => b != BlockType.Stone))
                {
                    Console.WriteLine("    a lamp's fire took the place of a solid block");
                    return false;
                }
                Console.WriteLine($"    {placed.Value.Name}: 2 lamps light {flames.Count} cell(s) at their flames, the barrel none");
                return true;
            }
            finally
            {
                Paths.SettlementsOverride = previous;
                SettlementLayouts.Reset();
                try { Directory.Delete(overrides, true); } catch { /* nothing written */ }
            }
        });

        fails += Check("a brazier a point of interest stands lights the place from its flame, over the plinth it stands on", () =>
        {
            AssetBlueprint? post = BuildingDesign.ResolveAsset("stall_lamp_post");
            if (post is null)
            {
                Console.WriteLine("    the stall lamp post is not in the library");
                return false;
            }
            // Two stone blocks stacked at the site's origin form the plinth. The lamp is placed on
            // the same X and Z so it has to stand on top of them.
            var template = new PoiBlueprint { Name = "Lit Camp" };
            template.Blocks.Add(new AssetCellData { X = 0, Y = 0, Z = 0, Block = BlockType.Stone });
            template.Blocks.Add(new AssetCellData { X = 0, Y = 1, Z = 0, Block = BlockType.Stone });
            template.Props.Add(new PoiProp { AssetId = "stall_lamp_post", X = 0, Z = 0 });
            template.Props.Add(new PoiProp { AssetId = "brazier_iron", X = 8, Z = 4, Rotation = 2 });
            template.Props.Add(new PoiProp { AssetId = "storage_barrel", X = -8, Z = -4 });

            var generator = new TerrainGenerator(12);
            // Placed at the natural height of (3000, 3000) so the site sits on the generated
            // terrain of seed 12.
            var site = new PoiFeature(template, 3000, 3000, generator.NaturalHeight(3000, 3000), generator);
            IReadOnlyList<(int X, int Y, int Z)> flames = site.Flames();
            List<DungeonFeature.DungeonProp> props = site.Props();
            int minY = post.Cells.Min(c => c.Y);
            HashSet<int> drawn = post.Cells
                .Where(c => Blocks.Emission(c.Block) > 0)
                .Select(c => (c.Y - minY + post.MountCells) / 4)
                .ToHashSet();
            // The lamp's base height comes from the site's own prop list, so the flame heights are
            // measured over where the site put the lamp.
            float lampBase = props.First(p => p.AssetId == "stall_lamp_post").Y;

            // The lamp's own flame cells burn at the heights its model glows over its foot.
            List<(int X, int Y, int Z)> lampHex = flames.Where(f => Math.Abs(f.X - 3000) <= 1 && Math.Abs(f.Z - 3000) <= 1).ToList();
            // The base is truncated to int before subtracting, matching the whole-block heights in
            // drawn.
            if (lampHex.Count == 0 || lampHex.Any(f => !drawn.Contains(f.Y - (int)lampBase)))
            {
                Console.WriteLine($"    the lamp on the plinth (foot {lampBase}) burns at [{string.Join("; ", lampHex.Select(f => $"{f.X},{f.Y},{f.Z}"))}], its fire drawn at [{string.Join(",", drawn)}] over its foot");
                return false;
            }
            // The foot must be at least three above GroundY. With GroundY 64 a lamp at 66 fails as
            // not standing on the plinth.
            if (lampBase < site.GroundY + 3)
            {
                Console.WriteLine($"    the lamp stands at {lampBase}, not on top of the plinth ({site.GroundY + 3})");
                return false;
            }
            // The brazier's anchor is the site origin plus its (8, 4) offset. Its flames must sit
            // within one block of it.
            List<(int X, int Y, int Z)> brazierHex = flames.Where(f => Math.Abs(f.X - 3008) <= 1 && Math.Abs(f.Z - 3004) <= 1).ToList();
            if (brazierHex.Count == 0) { Console.WriteLine("    the brazier lights nothing"); return false; }
            // Lamp and brazier flames must add up to all flames, so the barrel contributes none.
            if (lampHex.Count + brazierHex.Count != flames.Count)
            {
                Console.WriteLine($"    {flames.Count - lampHex.Count - brazierHex.Count} fire cell(s) burn away from the lamp and the brazier");
                return false;
            }

            // Stamped, every flame cell is Glow.
            foreach ((int x, int y, int z) in lampHex.Concat(brazierHex))
            {
                // A fresh, ungenerated chunk is built for each flame, so only the site's stamp can
                // put Glow in that cell.
                var chunk = new Chunk(new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32)));
                site.Stamp(chunk);
                if (chunk.Get(x - chunk.OriginX, y - chunk.OriginY, z - chunk.OriginZ) != BlockType.Glow)
                {
                    Console.WriteLine($"    stamped, the fire at {x},{y},{z} is not Glow");
                    return false;
                }
            }
            Console.WriteLine($"    the lamp burns {lampHex.Count} cell(s) over its plinth, the brazier {brazierHex.Count}");
            return true;
        });

        // The total of all Check results for the village and point-of-interest prop checks.
        return fails;
    }

}
