/*
 * Runs the lighting self-checks for building designs, dungeon rooms and chunks, and returns how
 * many of them failed. Each check is a named lambda given to Check, and its result is added to a
 * running failure count. First it loads the asset design library and points the static
 * BuildingDesign.ResolveAsset at it. A finally block puts the earlier resolver back even if a
 * check throws. Every check builds its own probe designs, rooms or chunks, sharing only that
 * loaded library. After printing a summary, it adds the results of two further suites and returns
 * the combined count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Each failing check writes its own indented reason to the console before returning false, so
    /// the count returned here is the only result a caller gets.
    /// </summary>
    public static int RunLightingChecks()
    {
        var failures = 0;

        // One loaded library serves every check below: direct lookups through assets.Find, and
        // indirect ones through the resolver swapped in next.
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        // Kept so the finally block can restore it, because ResolveAsset is static and the swap
        // would otherwise outlive this run.
        var previous = BuildingDesign.ResolveAsset;
        // From here on, every BuildingDesign, and the shipped-room check that calls ResolveAsset
        // directly, looks up furniture ids in this library.
        BuildingDesign.ResolveAsset = assets.Find;
        try
        {
            // Each of the three lamp ids the pass can stand must exist and hold at least one cell
            // whose block has Emission above zero. The first id that is missing or unlit fails the
            // check at once.
            failures += Check("the lamps the lighting pass reaches for are in the library, and lit", () =>
            {
                foreach (var id in new[] { "wall_lantern_bracket", "hanging_lantern", "floor_lantern" })
                {
                    var asset = assets.Find(id);
                    if (asset is null) { Console.WriteLine($"    the lighting pass reaches for '{id}', which is not in the library"); return false; }
                    if (!asset.Cells.Any(c => Blocks.Emission(c.Block) > 0)) { Console.WriteLine($"    '{id}' has nothing burning in it"); return false; }
                }
                // The loop has already returned false if this id were missing, so Find yields an
                // asset here. The bracket must also report a positive MountCells.
                return assets.Find("wall_lantern_bracket")!.MountCells > 0;
            });

            // IsLight must accept Lantern and refuse the five other emitting blocks. Then a real
            // pass over a room must take only the lantern and leave the lava floor alone.
            failures += Check("the pass takes the floating cubes and leaves everything else that burns", () =>
            {
                if (!Relighting.IsLight(BlockType.Lantern)) { Console.WriteLine("    the pass no longer takes the floating light block it exists for"); return false; }
                foreach (var kept in new[] { BlockType.Lava, BlockType.Ember, BlockType.Flame, BlockType.Glow, BlockType.CrystalBloom })
                    if (Relighting.IsLight(kept)) { Console.WriteLine($"    the pass would replace {kept}, which was put there on purpose"); return false; }

                // A floor laid in lava is not a cell that needs a lamp hung on it.
                var room = new DungeonRoomBlueprint { Id = "lava_probe", Name = "Lava Probe", InteriorX = 8, InteriorY = 6, InteriorZ = 8 };
                // Eight lava cells along X from 0 to 7 at Y = -1, Z = 4, plus one Lantern at
                // (0,3,1). The pass should remove exactly that one cell.
                for (var x = 0; x < 8; x++)
                    room.Cells.Add(new AssetCellData { X = x, Y = -1, Z = 4, Block = BlockType.Lava });
                room.Cells.Add(new AssetCellData { X = 0, Y = 3, Z = 1, Block = BlockType.Lantern });
                var report = Relighting.Apply(room);
                // Removed must be 1 and all eight lava cells must remain. Either a lava cell taken
                // or the lantern left behind fails here.
                if (report.Removed != 1 || room.Cells.Count(c => c.Block == BlockType.Lava) != 8)
                { Console.WriteLine($"    the pass reported {report} and left {room.Cells.Count(c => c.Block == BlockType.Lava)} of 8 lava cells"); return false; }
                return true;
            });

            // The dark panel must emit in the live sense only, with neither EmitLit nor EmitSoft.
            // The two line blocks are pinned to emission 13 and 8, so a change to either level
            // fails this check.
            failures += Check("the grid's three blocks: a dark panel that casts nothing and two neon lines that light themselves, never a prop's lamp", () =>
            {
                var dark = Blocks.Def(BlockType.GridPanel);
                return dark.EmitLive && !dark.EmitLit && !dark.EmitSoft && Blocks.Emission(BlockType.GridLine) == 13 && Blocks.Emission(BlockType.GridLineDim) == 8;
            });

            failures += Check("a floating light block becomes a lamp, and the room stays lit", () =>
            {
                // A Lantern extra floats at (14,3,14) in a seven-high cottage.
                var design = Cottage(7);
                design.Extras.Add(new BuildingExtraCell { X = 14, Y = 3, Z = 14, Block = BlockType.Lantern });
                // If publishing dropped the lantern, the pass would find nothing to replace. So
                // the check fails here rather than passing on an empty case.
                if (!Published(design).Values.Any(b => b == BlockType.Lantern)) { Console.WriteLine("    the carried light block did not publish - this check proves nothing"); return false; }

                // Removed and Replaced must both be exactly 1. No light block may remain in
                // Extras, and one of the three lamp asset ids must now be in Furniture.
                var report = Relighting.Apply(design, false);
                if (report.Removed != 1 || report.Replaced != 1) { Console.WriteLine($"    the pass reported {report}"); return false; }
                if (design.Extras.Any(c => Relighting.IsLight(c.Block))) { Console.WriteLine("    the floating light block is still there"); return false; }
                if (!design.Furniture.Any(f => f.AssetId is "wall_lantern_bracket" or "hanging_lantern" or "floor_lantern"))
                { Console.WriteLine("    nothing was stood where the light block was"); return false; }

                var cells = Published(design);
                // The room counts as lit only if some published cell is Glow. A lamp whose light
                // got lost fails here, even though the furniture step above passed.
                if (!cells.Values.Any(b => b == BlockType.Glow))
                {
                    // Diagnostic only: an editor copy is asked where each piece's glow should
                    // land. Each position is printed with the block already published there
                    // ("over") or as "free".
                    var design2 = new BuildingDesign(design);
                    var glows = design2.Furniture.SelectMany(design2.FurnitureGlow);
                    var picture = string.Join(" ", glows.Select(g => cells.TryGetValue(g, out var over) ? $"{g.x},{g.y},{g.z}(over {over})" : $"{g.x},{g.y},{g.z}(free)"));
                    var f = design.Furniture.FirstOrDefault();
                    Console.WriteLine($"    the lamp publishes no light at all - the room went dark. stood {f?.AssetId} at {f?.X},{f?.Z}; its fire wants {picture}");
                    return false;
                }
                return true;
            });

            failures += Check("a lamp's light never takes a piece of the building with it", () =>
            {
                // Counts the solid blocks in a design's published cells, so two designs can be
                // compared by how much of the building survives.
                int Solid(BuildingBlueprint d) => Published(d).Values.Count(Blocks.IsSolid);

                // Baseline is the plain cottage. The relit copy with a lantern at (10,3,14) must
                // publish at least as many solid blocks.
                var before = Solid(Cottage(7));

                var extra = Cottage(7);
                extra.Extras.Add(new BuildingExtraCell { X = 10, Y = 3, Z = 14, Block = BlockType.Lantern });
                Relighting.Apply(extra, false);
                var afterAdd = Solid(extra);
                if (afterAdd < before) { Console.WriteLine($"    the building went from {before} solid blocks to {afterAdd} - the lamp ate part of it"); return false; }

                // Self-test of the comparison itself: a published solid cell is overwritten with
                // Glow, and the solid count must drop. Only then can the check above tell a hole
                // from a wall.
                var holed = Published(Cottage(7));
                var aWall = holed.Keys.FirstOrDefault(pos => Blocks.IsSolid(holed[pos]));
                // FirstOrDefault yields the default position when no published cell is solid.
                if (aWall == default) { Console.WriteLine("    the probe building has no solid blocks at all"); return false; }
                holed[aWall] = BlockType.Glow;
                if (holed.Values.Count(Blocks.IsSolid) >= before) { Console.WriteLine("    overwriting a wall with Glow did not reduce the solid count, so this check cannot tell a hole from a wall"); return false; }
                return true;
            });

            failures += Check("a wall lamp never cuts a window in the wall it hangs on", () =>
            {
                // Baseline solid count is taken before any lamp is placed, from the same cottage
                // the editor wraps.
                var design = Cottage(7);
                var solidBefore = Published(design).Values.Count(Blocks.IsSolid);

                var editor = new BuildingDesign(design);
                // The first wall cell's X and Z become the bracket's square.
                var anyWall = editor.WallCells.Select(w => w.Key).FirstOrDefault();
                if (anyWall == default) { Console.WriteLine("    the probe cottage has no walls"); return false; }

                // The fourth and fifth arguments are passed as 0 and false. The reason for refusal
                // comes back in error and is printed.
                if (!editor.PlaceFurniture("wall_lantern_bracket", anyWall.X, anyWall.Z, 0, false, out var error))
                { Console.WriteLine("    a wall lamp would not hang on a wall at all: " + error); return false; }

                // Published from the editor, not from design, so the newly placed bracket is part
                // of what gets counted.
                var cells = BuildingExport.PublishedCells(editor);
                var solidAfter = cells.Values.Count(Blocks.IsSolid);
                // Fewer solid blocks after hanging means the lamp's output replaced wall. The
                // difference printed is the number of holes.
                if (solidAfter < solidBefore) { Console.WriteLine($"    hanging one lamp took the building from {solidBefore} solid blocks to {solidAfter} - it cut {solidBefore - solidAfter} hole(s) in the wall"); return false; }

                // Any derived block (IsDerived) published at any wall position fails the check,
                // even if the solid count held.
                foreach (var (pos, _) in editor.WallCells)
                    if (cells.TryGetValue(pos, out var block) && Blocks.IsDerived(block))
                    { Console.WriteLine($"    {block} is standing in the wall at {pos}"); return false; }
                return true;
            });

            failures += Check("a relit building is left with two lamps, not twenty", () =>
            {
                var design = Cottage(7);
                // Light blocks run along X = FlaxBlockSize, Y = 3, from Z = FlaxBlockSize up to 22
                // in steps of two. The checks below expect six of them to be removed.
                for (var z = FlaxBlockSize; z <= 22; z += 2)
                    design.Extras.Add(new BuildingExtraCell { X = FlaxBlockSize, Y = 3, Z = z, Block = BlockType.Lantern });
                var report = Relighting.Apply(design);

                // All six must be removed, yet at most two lamps may stand, and at least one must.
                var stood = design.Furniture.Count(f => f.AssetId is "wall_lantern_bracket" or "hanging_lantern" or "floor_lantern");
                if (stood > 2)
                { Console.WriteLine($"    six light blocks became {stood} lamps, not 2"); return false; }
                if (report.Removed != 6 || stood == 0) { Console.WriteLine($"    the pass reported {report} and left {stood} lamp(s)"); return false; }
                return true;
            });

            failures += Check("a lantern that hangs from the ceiling hangs from THIS room's ceiling", () =>
            {
                // The hanging lantern must say HangsFromCeiling. high is its height in cells: the
                // top cell's Y plus one.
                var lantern = assets.Find("hanging_lantern");
                if (lantern is null) { Console.WriteLine("    the hanging lantern is not in the library"); return false; }
                if (!lantern.HangsFromCeiling) { Console.WriteLine("    the hanging lantern no longer says it hangs from the ceiling"); return false; }
                var high = lantern.Cells.Max(c => c.Y) + 1;

                // A room of n courses is n * 4 cells tall. The lantern's top (mount + high) must
                // not pass that, nor sit more than one cell under it. Example: 6 courses gives a
                // roof of 24, so a 3-cell lantern must mount at 20 or 21.
                foreach (var courses in new[] { 6, FlaxBlockSize })
                {
                    var mount = Room(courses).MountFor(lantern, false);
                    var roof = courses * 4;
                    if (mount + high > roof) { Console.WriteLine($"    in a {courses}-course room it hangs through the ceiling ({mount + high} cells of {roof})"); return false; }
                    if (roof - (mount + high) > 1) { Console.WriteLine($"    in a {courses}-course room it floats {roof - (mount + high)} cells below the ceiling"); return false; }
                }

                // A wall bracket in the FlaxBlockSize room must mount at its own MountCells, not
                // be lifted to the ceiling. This part is skipped if the bracket is absent.
                var bracket = assets.Find("wall_lantern_bracket");
                if (bracket is not null && Room(FlaxBlockSize).MountFor(bracket, false) != bracket.MountCells)
                { Console.WriteLine("    a wall bracket was lifted to the ceiling too"); return false; }
                return true;
            });

            failures += Check("a bare fire becomes a forge in a smithy and a fireplace in a house", () =>
            {
                // Both designs go through House and the same pass. The smithy differs only by a
                // weapon bench at (20,20), and that alone must turn its fire into forge_firepot
                // rather than fireplace_stone.
                var house = Cottage(7);
                House(house);
                Relighting.Apply(house, false);
                if (!house.Furniture.Any(f => f.AssetId == "fireplace_stone"))
                { Console.WriteLine($"    a house's fire became [{Light(house)}], not a fireplace"); return false; }

                var smithy = Cottage(7);
                smithy.Furniture.Add(new BuildingFurnitureItem { AssetId = "bench_weapon", X = 20, Z = 20 });
                House(smithy);
                Relighting.Apply(smithy, false);
                if (!smithy.Furniture.Any(f => f.AssetId == "forge_firepot"))
                { Console.WriteLine($"    a smithy's fire became [{Light(smithy)}], not a forge"); return false; }
                // Afterwards neither design may keep a cell that IsHearth in Interior or Extras.
                return !house.Interior.Concat(house.Extras).Any(c => Relighting.IsHearth(c.Block)) && !smithy.Interior.Concat(smithy.Extras).Any(c => Relighting.IsHearth(c.Block));
            });

            failures += Check("nothing that draws pictures of the world ever paints an invisible block", () =>
            {
                // Air, Clip and Glow must not count as drawn.
                BlockType[] unseen = { BlockType.Air, BlockType.Clip, BlockType.Glow };
                foreach (var block in unseen)
                    if (Blocks.Draws(block)) { Console.WriteLine($"    {block} counts as drawn, and it is not"); return false; }

                // Stone, Plank and Lantern must count as drawn. Otherwise the check above would
                // also pass if Draws returned false for everything.
                BlockType[] drawn = { BlockType.Stone, BlockType.Plank, BlockType.Lantern };
                foreach (var block in drawn)
                    if (!Blocks.Draws(block)) { Console.WriteLine($"    {block} counts as invisible, so this proves nothing"); return false; }
                return true;
            });

            failures += Check("a lamp lit after the world was made still lights the room", () =>
            {
                // Stone covers y = 0 across a 32 by 32 square of columns, and the chunk is marked
                // generated before any light exists. A chunk that starts with emitters fails as a
                // probe.
                var chunk = new Chunk(new ChunkPos(0, 0, 0));
                for (var z = 0; z < 32; z++)
                    for (var x = 0; x < 32; x++)
                        chunk.Raw[Chunk.Index(x, 0, z)] = BlockType.Stone;
                chunk.MarkGenerated();
                if (chunk.Emitters.Count != 0) { Console.WriteLine("    the probe chunk was already lit, so this proves nothing"); return false; }

                // Glow is written straight into Raw after generation. RefreshColumn for that
                // column is what must add its index to Emitters.
                chunk.Raw[Chunk.Index(4, 6, 4)] = BlockType.Glow;
                chunk.RefreshColumn(4, 4);
                if (!chunk.Emitters.Contains(Chunk.Index(4, 6, 4)))
                { Console.WriteLine($"    the lamp is in the world and not in the chunk's {chunk.Emitters.Count} light(s) - the room stays dark"); return false; }

                // Clearing the cell and refreshing the same column must empty Emitters again.
                chunk.Raw[Chunk.Index(4, 6, 4)] = BlockType.Air;
                chunk.RefreshColumn(4, 4);
                if (chunk.Emitters.Count != 0) { Console.WriteLine("    the lamp was removed and its light stayed behind"); return false; }

                // The stone at y = 0 must still be the column's top opaque block. So neither the
                // Glow nor the Air written at y = 6 was taken as opaque.
                return chunk.TopOpaque(4, 4) == 0;
            });

            failures += Check("re-importing a building keeps its furniture and bakes nothing derived", () =>
            {
                // This check fails silently when Lantern is no longer a light, since the round
                // trip below would then test the wrong blocks.
                if (!Relighting.IsLight(BlockType.Lantern))
                    return false;

                // A plank building on a 10..25 foundation with walls seven high and a
                // floor_lantern at (14,14). It gives the published structure a lamp to derive
                // cells from.
                var design = new BuildingDesign();
                design.PaintFoundationRect(10, 10, 25, 25, true);
                design.SetGroundWallHeight(7);
                design.ConfirmFoundation(BuildingMaterial.Plank);
                if (!design.PlaceFurniture("floor_lantern", 14, 14, 0, false, out var placeError))
                { Console.WriteLine("    could not stand a lamp to import: " + placeError); return false; }

                // The structure must carry both GLOW and CLIP ops. Without them the import below
                // would have no derived cells to drop, and the check would prove nothing.
                var structure = BuildingExport.ToStructure(design, "reimport_probe");
                if (!structure.Ops.Any(o => o.Material == "GLOW") || !structure.Ops.Any(o => o.Material == "CLIP"))
                { Console.WriteLine("    the published building carries no GLOW or CLIP at all"); return false; }

                var back = VillageBuildingImport.Convert(structure, BuildStyle.ForBiome(Biome.Plains), "reimport_probe", "Reimport Probe");
                if (back is null) { Console.WriteLine("    the published building would not import back at all"); return false; }

                // Any Glow or Clip cell in the imported Interior or Extras fails. The distinct
                // kinds found are printed.
                var leaked = back.Interior.Concat(back.Extras).Where(c => c.Block is BlockType.Glow or BlockType.Clip).ToList();
                if (leaked.Count > 0)
                { Console.WriteLine($"    the import baked {leaked.Count} derived cell(s) ({string.Join(", ", leaked.Select(c => c.Block).Distinct())}) into the design"); return false; }
                return true;
            });

            failures += Check("a lamp is furniture, so the forge can pick it up and throw it away", () =>
            {
                var design = Cottage(7);
                // The same floating lantern as the earlier check, relit into furniture before an
                // editor opens it.
                design.Extras.Add(new BuildingExtraCell { X = 14, Y = 3, Z = 14, Block = BlockType.Lantern });
                Relighting.Apply(design, false);

                var editor = new BuildingDesign(design);
                // A piece dropped on opening shows up as DroppedFurniture, with its reason.
                if (editor.DroppedFurniture > 0) { Console.WriteLine("    the lamp will not even open: " + editor.DroppedFurnitureReason); return false; }
                var lamp = editor.Furniture.FirstOrDefault();
                if (lamp is null) { Console.WriteLine("    the forge sees no lamp"); return false; }
                // RemoveFurniture must report success and leave the editor with no furniture at
                // all.
                return editor.RemoveFurniture(lamp) && editor.Furniture.Count == 0;
            });

            failures += Check("running the pass twice changes nothing the second time", () =>
            {
                var design = Cottage(7);
                design.Extras.Add(new BuildingExtraCell { X = 14, Y = 3, Z = 14, Block = BlockType.Lantern });
                // A first pass that hung nothing would make an unchanged second pass meaningless,
                // so that case fails.
                if (Relighting.Apply(design).Hung == 0) { Console.WriteLine("    the first pass hung nothing, so a second changing nothing proves nothing"); return false; }
                var hung = design.Furniture.Count;

                var again = Relighting.Apply(design);
                // The second pass must report Changed false and leave the furniture count exactly
                // as the first pass did.
                if (again.Changed || design.Furniture.Count != hung)
                { Console.WriteLine($"    the second pass reported {again} and left {design.Furniture.Count} pieces where the first left {hung}"); return false; }
                return true;
            });

            failures += Check("a ruin is left dark, and keeps the one light it still has", () =>
            {
                var design = Cottage(7);
                // An abandoned cottage with one floating lantern must gain no hung lamps, yet
                // still have that lantern replaced.
                design.WallCondition = BuildingCondition.Abandoned;
                design.Extras.Add(new BuildingExtraCell { X = 14, Y = 3, Z = 14, Block = BlockType.Lantern });
                var report = Relighting.Apply(design);
                if (report.Hung != 0) { Console.WriteLine($"    {report.Hung} lamp(s) were hung round a ruin"); return false; }
                if (report.Replaced != 1) { Console.WriteLine("    the ruin's own light was not turned into a lamp"); return false; }

                // Control case: an intact cottage with no lantern at all must get Hung above zero.
                // That shows the zero above comes from the Abandoned condition.
                if (Relighting.Apply(Cottage(7)).Hung == 0) { Console.WriteLine("    an intact building gained no wall lamps either"); return false; }
                return true;
            });

            failures += Check("a lamp standing in a dungeon room lights the room it stands in", () =>
            {
                // PropGlow for a floor lantern at (5,5) in an 8-course room must yield marks, and
                // each mark must lie within one square of (5,5) in X and Z.
                var marks = DungeonFeature.PropGlow(new BuildingFurnitureItem { AssetId = "floor_lantern", X = 5, Z = 5 }, 8).ToList();
                if (marks.Count == 0) { Console.WriteLine("    a floor lantern in a dungeon lights nothing"); return false; }
                if (marks.Any(m => Math.Abs(m.X - 5) > 1 || Math.Abs(m.Z - 5) > 1))
                { Console.WriteLine("    the light landed at " + string.Join(", ", marks.Select(m => $"{m.X},{m.Y},{m.Z}")) + ", not on the square the lamp stands on"); return false; }

                // The first library asset that has cells but no emitting block must light nothing
                // through PropGlow. This part is skipped if the library has no such asset.
                var buried = assets.All.FirstOrDefault(a => !a.Cells.Any(c => Blocks.Emission(c.Block) > 0) && a.Cells.Count > 0);
                if (buried is not null)
                {
                    var none = DungeonFeature.PropGlow(new BuildingFurnitureItem { AssetId = buried.Id, X = 5, Z = 5 }, 8).ToList();
                    if (none.Count > 0) { Console.WriteLine($"    '{buried.Id}', which has no fire in it, lit {none.Count} block(s)"); return false; }
                }
                return true;
            });

            failures += Check("a lantern hanging in a dungeon room hangs from THAT room's ceiling", () =>
            {
                var lantern = assets.Find("hanging_lantern");
                if (lantern is null) { Console.WriteLine("    the hanging lantern is not in the library"); return false; }
                // Height in cells, as in the building check: top cell's Y plus one.
                var high = lantern.Cells.Max(c => c.Y) + 1;

                // 4 cells a course: a 6-course room is 24 cells under the sky, a 14-course one 56.
                var mounted = new Dictionary<int, int>();
                // For each height, MountIn must put the lantern's top within the room's cells and
                // at most one cell under the ceiling.
                foreach (var courses in new[] { 6, 14 })
                {
                    var mount = DungeonFeature.MountIn(lantern, courses);
                    if (mount + high > courses * 4) { Console.WriteLine($"    in a {courses}-course room it hangs {mount + high - courses * 4} cell(s) THROUGH the ceiling"); return false; }
                    if (courses * 4 - (mount + high) > 1) { Console.WriteLine($"    in a {courses}-course room it floats {courses * 4 - (mount + high)} cells below the ceiling"); return false; }

                    // PropGlow's highest mark is compared against courses, not cells. It must lie
                    // in 0 to courses - 1, and it is kept per height for the comparison below.
                    var marks = DungeonFeature.PropGlow(new BuildingFurnitureItem { AssetId = lantern.Id, X = 5, Z = 5 }, courses).ToList();
                    if (marks.Count == 0) { Console.WriteLine($"    a hanging lantern in a {courses}-course room lights nothing"); return false; }

                    var top = marks.Max(m => m.Y);
                    if (top < 0 || top >= courses) { Console.WriteLine($"    in a {courses}-course room its light lands at {top}, outside the room altogether"); return false; }
                    mounted[courses] = top;
                }

                // The light must land on a higher course in the 14-course room than in the
                // 6-course one. Otherwise it is not following the ceiling.
                if (mounted[14] <= mounted[6])
                { Console.WriteLine($"    the fire lands at course {mounted[6]} in a 6-course room and {mounted[14]} in a 14-course one - it is not hanging from either ceiling"); return false; }
                // Printed on success too, so the run log shows which courses the fire reached.
                Console.WriteLine($"    the fire hangs at course {mounted[6]} of 6 and {mounted[14]} of 14");

                // The drawn lantern must be lifted above zero in the tall room, while a wall
                // bracket keeps its MountCells and gets no lift.
                if (DungeonFeature.DrawLift(lantern, 14) <= 0f) { Console.WriteLine("    the drawn lantern is not lifted at all in a tall room"); return false; }
                var wall = assets.Find("wall_lantern_bracket");
                if (wall is not null && (DungeonFeature.MountIn(wall, 14) != wall.MountCells || DungeonFeature.DrawLift(wall, 14) != 0f))
                { Console.WriteLine("    a wall bracket was lifted to the ceiling too"); return false; }

                return true;
            });

            failures += Check("every lamp in every shipped room is inside the room it lights", () =>
            {
                // Reads the shipped dungeon rooms. An empty set fails rather than passing
                // vacuously.
                var db = new DungeonRoomDatabase(Paths.DungeonRooms);
                db.Load();
                if (db.All.Count == 0) { Console.WriteLine("    no dungeon rooms found at " + Paths.DungeonRooms); return false; }

                // Cells per course, the same factor of four used by the ceiling checks above.
                const int columnHeight = 4;
                int burning = 0, hung = 0;
                foreach (var room in db.All)
                {
                    foreach (var piece in room.Furniture)
                    {
                        // Pieces whose id does not resolve, or whose asset has no emitting cell,
                        // are skipped and not counted as lamps.
                        var asset = BuildingDesign.ResolveAsset(piece.AssetId);
                        if (asset is null || !asset.Cells.Any(c => Blocks.Emission(c.Block) > 0)) continue;
                        burning++;

                        var mount = DungeonFeature.MountIn(asset, room.InteriorY);
                        var tall = asset.Cells.Max(c => c.Y) + 1;
                        // Every lamp must fit under InteriorY * 4 cells and stand inside the
                        // room's X and Z bounds. Only ceiling-hung ones must also sit within one
                        // cell of the ceiling.
                        if (mount + tall > room.InteriorY * columnHeight)
                        { Console.WriteLine($"    {room.Id}: {piece.AssetId} at {piece.X},{piece.Z} stands {mount + tall - room.InteriorY * columnHeight} cell(s) through a {room.InteriorY}-course ceiling"); return false; }
                        if (piece.X < 0 || piece.X >= room.InteriorX || piece.Z < 0 || piece.Z >= room.InteriorZ)
                        { Console.WriteLine($"    {room.Id}: {piece.AssetId} stands at {piece.X},{piece.Z}, outside a {room.InteriorX}x{room.InteriorZ} room"); return false; }

                        if (!asset.HangsFromCeiling) continue;
                        hung++;
                        if (room.InteriorY * columnHeight - (mount + tall) > 1)
                        { Console.WriteLine($"    {room.Id}: {piece.AssetId} floats {room.InteriorY * columnHeight - (mount + tall)} cells under a {room.InteriorY}-course ceiling"); return false; }
                    }
                }

                Console.WriteLine($"    {burning} lamp(s) across {db.All.Count} room(s), {hung} of them hung");
                // The shipped rooms must contain at least one lamp and at least one hung lamp.
                // Otherwise the loop above checked nothing.
                if (burning > 0 && hung > 0) return true;
                Console.WriteLine("    the shipped rooms carry no lamps, so this read nothing");
                return false;
            });

            failures += Check("a dungeon room's floating lights become lamps on the same squares", () =>
            {
                // Two floating lanterns in an 8-course room: one at X = 0 and one at (6,6). Both
                // must be removed and replaced, each on its own square.
                var room = new DungeonRoomBlueprint { Id = "lighting_probe", Name = "Lighting Probe", InteriorX = FlaxBlockSize, InteriorY = 8, InteriorZ = FlaxBlockSize };
                room.Cells.Add(new AssetCellData { X = 0, Y = 4, Z = 5, Block = BlockType.Lantern }); // on the low wall
                room.Cells.Add(new AssetCellData { X = 6, Y = 5, Z = 6, Block = BlockType.Lantern }); // out in the room, no wall

                var report = Relighting.Apply(room);
                if (report.Removed != 2 || report.Replaced != 2) { Console.WriteLine($"    the pass reported {report}"); return false; }
                if (room.Cells.Any(c => Relighting.IsLight(c.Block))) { Console.WriteLine("    a floating light block is still in the room"); return false; }

                // Matched by square: the X = 0 lantern must become a wall_lantern_bracket at
                // (0,5), the other a hanging_lantern at (6,6).
                var atWall = room.Furniture.FirstOrDefault(f => f.X == 0 && f.Z == 5);
                if (atWall?.AssetId != "wall_lantern_bracket") { Console.WriteLine("    the wall light did not become a wall lamp"); return false; }
                var hang = room.Furniture.FirstOrDefault(f => f.X == 6 && f.Z == 6);
                if (hang?.AssetId != "hanging_lantern") { Console.WriteLine("    the light out in the room did not become a hanging one"); return false; }
                // atWall is non-null here, since a null piece fails the AssetId comparison above.
                // The bracket must face Rotation 3.
                return atWall.Rotation == 3;
            });

            failures += Check("a dungeon room taller than a chunk is dark under its own roof, however its floor falls against the chunks", () =>
            {
                var tried = new List<string>();
                int totalOpen = 0, totalLit = 0, probed = 0;

                // Five interior heights, each built as a single 24 by 24 room. Each puts the
                // room's floor at a different offset within its 32-block layer.
                foreach (var tall in new[] { GroundY, 50, 64, 70, 76 })
                {
                    var room = new DungeonRoomBlueprint { Id = "lt_tall", Name = "Tall Probe", Type = "fight", InteriorX = 24, InteriorY = tall, InteriorZ = 24 };
                    var dungeon = new DungeonBlueprint { Id = "lt_tall_dungeon", Name = "Tall Probe", Rooms = [new DungeonRoomRef { Ref = room.Id }] };

                    // The resolver hands back the probe room for any ref, so the layout holds just
                    // that room.
                    var layout = DungeonLayout.Assemble(dungeon, _ => room);
                    var feature = new DungeonFeature(dungeon, layout, 3000, 3000, 120, false, false);
                    var roomAt = layout.Rooms[0];
                    // World origin of the room: the feature's origin plus the room's offset in the
                    // layout.
                    var wx = feature.WorldX + roomAt.X; var fy = feature.FloorY + roomAt.Y; var wz = feature.WorldZ + roomAt.Z;

                    var roofed = new Dictionary<ChunkPos, Chunk>();
                    var bare = new Dictionary<ChunkPos, Chunk>();
                    // One lightCheck serves both counts below. They differ only in the
                    // substrateRoofed flag.
                    var lightCheck = new DungeonLightCheck { room = room, roofed = roofed, bare = bare, feature = feature, x0 = wx, y0 = fy, z0 = wz };
                    // Builds a fresh cna with this room's height for every call and passes it by
                    // ref to CountSkyLit.
                    int LitIn(bool substrateRoofed)
                    {
                        var a = new cna { tall = tall };
                        return lightCheck.CountSkyLit(substrateRoofed, ref a);
                    }

                    // With no roof recorded, the sky should reach into the room, which shows the
                    // probe can see daylight. With the roof recorded, no cell should be daylit.
                    var litOpenTop = LitIn(substrateRoofed: false);
                    var litRoofed = LitIn(substrateRoofed: true);

                    totalOpen += litOpenTop;
                    totalLit += litRoofed;
                    if (litOpenTop > 0) probed++;

                    // Floor offset within its layer, normalised to 0..31 for negative heights as
                    // well. Example: fy = -5 gives -5 % 32 = -5, then (-5 + 32) % 32 = 27.
                    var floor = fy % 32 < 0 ? ((fy % 32) + 32) % 32 : fy % 32;
                    tried.Add($"{tall} tall, floor {floor} into its layer: {litRoofed} cells daylit ({litOpenTop} with no roof recorded)");
                }

                foreach (var line in tried) Console.WriteLine("    " + line);
                // At least three of the five heights must let light in when unroofed. Otherwise a
                // zero roofed total would prove nothing.
                if (probed < 3) { Console.WriteLine($"    FLOOR: only {probed} of these heights let the sky in with no roof recorded - they prove nothing"); return false; }
                return totalLit == 0;
            });
        }
        finally { BuildingDesign.ResolveAsset = previous; }

        // This summary covers only the checks above. The two suites that follow are added after it
        // is printed.
        Console.WriteLine(failures == 0 ? "All lighting checks passed." : $"{failures} lighting check(s) FAILED.");
        Console.WriteLine();
        // Their results are added to the same count, so the value returned covers all three parts.
        failures += LightingSelfTest.Run();
        Console.WriteLine();
        failures += SkyLightSelfTest.Run();
        return failures;
    }
}
