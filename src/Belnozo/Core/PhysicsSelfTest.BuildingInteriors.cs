/*
 * Runs a chain of named self-checks over building interiors, furniture placement, published
 * structures, fast travel and house buying, and adds each Check result into the returned count.
 * The first group points BuildingDesign.ResolveAsset at an in-memory library of four hand-built
 * blueprints, so placement rules are tested on known shapes. It puts the previous resolver back in
 * a finally before any later check runs. Two checks in that group delete a library entry to stand
 * for a missing asset and restore it in their own finally. Later checks load real data from the
 * Paths folders, and several fail on too small a population rather than pass on nothing.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The result is the running total of every Check return value, accumulated in fail. Each check
    /// lambda returns true to pass, and most print an indented reason to the console just before
    /// returning false.
    /// </summary>
    public static int RunBuildingInteriorChecks()
    {
        // Sets MountCells on the blueprint it is given and returns that same object, so it can tag
        // a piece inside the dictionary initializer below.
        AssetBlueprint Mounted(AssetBlueprint piece, int cells)
        {
            piece.MountCells = cells;
            return piece;
        }

        int fail = 0;
        // The resolver is saved so the finally further down can restore it; every check after that
        // finally loads real data and must not see the test library.
        var previousResolver = BuildingDesign.ResolveAsset;
        // Shapes are cell offsets: the chair is two blocks stacked in y, and the bench is three
        // cells in a row along x.
        var library = new Dictionary<string, AssetBlueprint>
        {
            ["chair"] = BlueprintOf("chair", new[] { (0, 0, 0), (0, 1, 0) }),
            ["bench"] = BlueprintOf("bench", new[] { (0, 0, 0), (1, 0, 0), (2, 0, 0) }),
            // Six blocks: taller than a storey has room for.
            ["pillar"] = BlueprintOf("pillar", new[] { (0, 0, 0), (0, 1, 0), (0, 2, 0),
                (0, 3, 0), (0, 4, 0), (0, 5, 0) }),
            // A fitting meant for a wall: it needs the wall beside it, not a floor under it.
            ["bracket"] = Mounted(BlueprintOf("bracket", new[] { (0, 0, 0) }), 11),
        };

        // GetValueOrDefault hands back null for an unknown id, which is how the orphan checks
        // below make a saved placement name an asset that no longer exists.
        BuildingDesign.ResolveAsset = id => library.GetValueOrDefault(id);
        try
        {
            // The four calls run in order on one design: a valid cell, a wall cell, the cell the
            // first chair already holds, and then two bench spots.
            fail += Check("furniture stands on open interior floor and nowhere else", () =>
            {
                var design = Design(false);
                if (!design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _))
                    return false;

                // The wall itself and an occupied cell are refused by name,
                // not silently accepted into the blueprint.
                if (design.PlaceFurniture("chair", 10, FlaxBlockSize, 0, false, out string wall)
                    || !wall.Contains("IS WALL"))
                    return false;
                // Same cell and same chair as the first call, so the only difference is that the
                // cell is now occupied.
                if (design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out string taken)
                    || !taken.Contains("ALREADY STANDS"))
                    return false;

                // The bench runs three cells along x. From x 23 it reaches further than from x 20,
                // so the first call must be refused and the second accepted, which pins down where
                // usable floor ends.
                return !design.PlaceFurniture("bench", 23, FlaxBlockSize, 0, false, out _)
                    && design.PlaceFurniture("bench", 20, FlaxBlockSize, 0, false, out _);
            });

            fail += Check("an open stall takes fittings on its rim, a walled room only takes what hangs", () =>
            {
                // A walled ring cell refuses a chair by name.
                var walled = Design(false);
                // A plain floor piece on a ring cell of a walled design must fail, and its message
                // must contain IS WALL.
                if (walled.PlaceFurniture("chair", 10, FlaxBlockSize, 0, false, out string onWall)
                    || !onWall.Contains("IS WALL"))
                {
                    Console.WriteLine($"    a walled ring cell accepted a chair, or said \"{onWall}\"");
                    return false;
                }

                // A wall-mounted fitting needs NO floor, only the wall it hangs on.
                if (!walled.PlaceFurniture("bracket", 10, FlaxBlockSize, 0, false, out string onPost))
                {
                    Console.WriteLine($"    a wall-mounted piece was refused its own wall: {onPost}");
                    return false;
                }

                // With every wall taken away, the rim is open floor.
                var open = new BuildingDesign();
                // Paints a rectangle of foundation from 10,10 to 25,25 and confirms it, producing
                // walls that the loop below then strips.
                open.PaintFoundationRect(10, 10, 25, 25, true);
                open.ConfirmFoundation(BuildingMaterial.Plank);
                // ToList snapshots the wall keys first, because RemoveWall changes WallCells while
                // the loop would otherwise still be reading it.
                foreach (var (x, y, z) in open.WallCells.Select(w => w.Key).ToList())
                    open.RemoveWall(x, y, z);
                // The same x 10 cell that refused a chair in the walled design must now accept
                // one.
                if (!open.PlaceFurniture("chair", 10, FlaxBlockSize, 0, false, out string unwalled))
                {
                    Console.WriteLine($"    an open stall refused a fitting on its own unwalled rim: {unwalled}");
                    return false;
                }
                return true;
            });

            fail += Check("a piece taller than the storey is refused by name", () =>
            {
                // Six blocks of pillar has no room under the storey's ceiling.
                // The name is the whole point: a grid refusal with no reason
                // is the game looking broken.
                var design = Design(false);
                // The out message is only read after a refusal, so a successful placement fails
                // the check before Contains is reached.
                return !design.PlaceFurniture("pillar", FlaxBlockSize, FlaxBlockSize, 0, false, out var named)
                    && named.Contains("TOO TALL");
            });

            fail += Check("rotation turns the footprint, not just the label", () =>
            {
                // A 3x1 bench fits unrotated; rotated at the same spot it is
                // refused, and rotated further in it fits again.
                var design = Design(false);
                // Unrotated, the bench at 22,24 runs along x and fits. The next design is fresh so
                // this bench does not occupy the cells being tested.
                if (!design.PlaceFurniture("bench", 22, 24, 0, false, out _)) return false;

                design = Design(false);
                // With rotation 1 the same bench runs along z instead. From z 24 it no longer
                // fits, while from z 20 it does, so the footprint itself turned.
                return !design.PlaceFurniture("bench", 22, 24, 1, false, out _)
                    && design.PlaceFurniture("bench", 22, 20, 1, false, out _);
            });

            fail += Check("a placed piece claims its own floor and no more", () =>
            {
                // A 3x1 bench claims exactly its own cells - not the walls,
                // not the floor beside it.
                var design = Design(false);
                if (!design.PlaceFurniture("bench", FlaxBlockSize, FlaxBlockSize, 0, false, out _)) return false;
                // Every clip cell of every placed piece is reduced to its x,z column and
                // deduplicated, so stacked clip blocks count as one floor cell.
                var claimed = design.Furniture.SelectMany(design.FurnitureClip)
                    .Select(c => (c.x, c.z)).Distinct().ToList();
                if (claimed.Count == 0)
                {
                    Console.WriteLine("    the bench claimed no floor");
                    return false;
                }
                // A three-cell bench may claim up to six columns before the check calls it too
                // much, which leaves slack above the exact three.
                if (claimed.Count > 6)
                {
                    Console.WriteLine($"    a 3x1 bench claimed {claimed.Count} floor cells");
                    return false;
                }
                // Any claimed column outside the box from FlaxBlockSize to WallRise in x and up to
                // 13 in z counts as floor taken away from where the bench stands.
                if (claimed.Any(c => c.x < FlaxBlockSize || c.x > WallRise || c.z < FlaxBlockSize || c.z > 13))
                {
                    Console.WriteLine("    the bench claimed floor away from where it was placed");
                    return false;
                }

                // CanPlaceFurniture is a dry run. A chair at 18,18 must still fit, showing the
                // bench did not reserve the rest of the room.
                if (!design.CanPlaceFurniture("chair", 18, 18, 0, false, out var why))
                {
                    Console.WriteLine($"    a second piece would not fit: {why}");
                    return false;
                }
                return true;
            });

            fail += Check("a placed piece is invisible in the grid and still stops you", () =>
            {
                var design = Design(false);
                if (!design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _)) return false;

                var voxels = new Dictionary<(int x, int y, int z), BlockType>();
                // Build reports every voxel through the callback; storing by coordinate means a
                // later write at the same cell replaces an earlier one.
                design.Build((x, y, z, block) => voxels[(x, y, z)] = block, true);

                var clip = voxels.Where(v => v.Value == BlockType.Clip).ToList();
                if (clip.Count == 0)
                {
                    Console.WriteLine("    the chair stamped no collision at all");
                    return false;
                }
                // Clip must be solid so it blocks movement, yet not opaque, so the floor under a
                // piece is still drawn.
                if (!Blocks.IsSolid(BlockType.Clip))
                {
                    Console.WriteLine("    clip is not solid, so nothing is obstructed");
                    return false;
                }
                if (Blocks.IsOpaque(BlockType.Clip))
                {
                    Console.WriteLine("    clip is opaque, so furniture will cull the floor under it");
                    return false;
                }
                // The chair is one cell wide and two blocks tall, so up to four clip blocks are
                // tolerated.
                if (clip.Count > 4)
                {
                    Console.WriteLine($"    a 1x2 chair claimed {clip.Count} blocks of collision");
                    return false;
                }
                // Any clip below y 1 would sit in the foundation layer instead of on top of it.
                if (clip.Any(c => c.Key.y < 1))
                {
                    Console.WriteLine("    collision was stamped into the foundation");
                    return false;
                }
                return true;
            });

            fail += Check("a placement is drawn on its own storey, not built into the walls", () =>
            {
                // Design(true) is used wherever a piece goes upstairs; the second chair here
                // passes true for the upper floor.
                var design = Design(true);
                if (!design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _)) return false;
                if (!design.PlaceFurniture("chair", 14, 14, 0, true, out _)) return false;

                var voxels = new Dictionary<(int x, int y, int z), BlockType>();
                design.Build((x, y, z, block) => voxels[(x, y, z)] = block, true);

                // Drawn, not built: the chair leaves only CLIP behind.
                var downstairs = voxels.GetValueOrDefault((FlaxBlockSize, 1, FlaxBlockSize));
                if (downstairs != BlockType.Clip && downstairs != BlockType.Air)
                {
                    Console.WriteLine($"    the chair stamped {voxels[(FlaxBlockSize, 1, FlaxBlockSize)]} into the building");
                    return false;
                }

                // And the two storeys resolve onto their own floors.
                var structure = design.ToBlueprint("t", "Test");
                // BaseYFor gives the y a piece stands on for each storey. Ground must be exactly
                // 1, and upstairs must be more than yDown + 1, clear of a two-high ground chair.
                int yDown = BuildingFurniture.BaseYFor(structure, false);
                int yUp = BuildingFurniture.BaseYFor(structure, true);
                if (yDown != 1)
                {
                    Console.WriteLine($"    a ground-floor piece stands at {yDown}, not 1");
                    return false;
                }
                if (yUp <= yDown + 1)
                {
                    Console.WriteLine($"    an upstairs piece stands at {yUp}, on top of the downstairs one");
                    return false;
                }
                return true;
            });

            fail += Check("every piece a building places is a piece that exists", () =>
            {
                // The whole content question: a building can name a fitting
                // that was never drawn, and nothing would say so.
                var assets = new AssetDatabase(Paths.AssetDesigns);
                assets.Load();
                var buildings = new BuildingDatabase(Paths.Buildings);
                buildings.Load();
                if (buildings.All.Count == 0)
                {
                    Console.WriteLine($"    no buildings found at {Paths.Buildings}");
                    return false;
                }

                // The map is sorted and ignores case, so each missing asset id is reported once in
                // a fixed order together with every building that names it.
                var orphaned = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var blueprint in buildings.All)
                    foreach (var item in blueprint.Furniture)
                        if (assets.Find(item.AssetId) == null)
                        {
                            // The list is created on the first miss for an id, and a building id
                            // is added only once even if it places the missing piece several
                            // times.
                            if (!orphaned.TryGetValue(item.AssetId, out var in_)) orphaned[item.AssetId] = in_ = new();
                            if (!in_.Contains(blueprint.Id)) in_.Add(blueprint.Id);
                        }

                foreach (var (id, where) in orphaned)
                    Console.WriteLine($"    {id} is placed in {string.Join(", ", where)} and is not in the asset library");

                Console.WriteLine(orphaned.Count == 0
                    ? $"    every piece in {buildings.All.Count} building(s) answers to a drawing"
                    : $"    {orphaned.Count} placement(s) name nothing - the buildings stand, the pieces do not appear");

                // This check would pass trivially if no building carried furniture,
                // so confirm there were some to read.
                if (buildings.All.Sum(b => b.Furniture.Count) > 0)
                    return true;
                Console.WriteLine("    no furniture is placed in any building, so this read nothing");
                return false;
            });

            fail += Check("placements survive the blueprint round trip; orphans drop out", () =>
            {
                var design = Design(true);
                // These return values are not tested here, but the count of 3 below fails if any
                // of the three placements was refused.
                design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _);
                design.PlaceFurniture("bench", WallRise, WallRise, 1, true, out _);
                design.PlaceFurniture("chair", 20, 20, 0, false, out _);

                var structure = design.ToBlueprint("t", "Test");
                if (structure.Furniture.Count != 3) return false;

                var restored = new BuildingDesign(structure);
                // Rebuilding a design from the blueprint must keep all three placements and the
                // upper flag and rotation of the bench.
                if (restored.Furniture.Count != 3) return false;
                if (!restored.Furniture.Any(f => f?.AssetId == "bench" && f.Upper && f.Rotation == 1)) return false;

                // The library forgets the bench: the rest survive. A building
                // naming a fitting that has no drawing degrades by losing the
                // fitting, not by failing to open.
                library.Remove("bench");
                try
                {
                    var orphaned = new BuildingDesign(structure);
                    return orphaned.Furniture.Count == 2;
                }
                finally { library["bench"] = BlueprintOf("bench", new[] { (0, 0, 0), (1, 0, 0), (2, 0, 0) }); }
            });

            fail += Check("a published structure carries placements, not furniture blocks", () =>
            {
                var bare = Design(false);
                var furnished = Design(false);
                if (!furnished.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _))
                {
                    Console.WriteLine("    the chair would not place at all");
                    return false;
                }

                // Compares op counts with and without a chair: the furnished structure must have
                // more ops, and those extra ops must all be CLIP.
                var ops = BuildingExport.ToStructure(bare, "bare test").Ops.Count;
                var fittedStructure = BuildingExport.ToStructure(furnished, "furnished test");
                var fitted = fittedStructure.Ops.Count;
                if (fitted <= ops)
                {
                    Console.WriteLine("    the chair added no collision to the structure");
                    return false;
                }

                // The chair adds only CLIP: the visible ops are identical.
                int visible = BuildingExport.ToStructure(furnished, "furnished test").Ops.Where(o => o.Material != "CLIP").Count();
                int visibleBare = BuildingExport.ToStructure(bare, "bare test").Ops.Count(o => o.Material != "CLIP");
                if (visible != visibleBare)
                {
                    Console.WriteLine($"    furnishing added {visible - visibleBare} VISIBLE block(s)");
                    return false;
                }

                // The chair must still travel as exactly one placement record in the blueprint.
                return furnished.ToBlueprint("t", "Test").Furniture.Count == 1;
            });

            fail += Check("tearing a floor down takes its furniture with it", () =>
            {
                var design = Design(true);
                design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _);
                design.PlaceFurniture("chair", 14, 14, 0, true, out _);

                // Removing the upper floor must take the upstairs chair and leave only the ground
                // one, whose Upper flag is false.
                design.RemoveUpperFloor();
                if (design.Furniture.Count != 1 || design.Furniture[0].Upper) return false;

                // And with the lower floor.
                design.ReopenFoundation();
                return design.Furniture.Count == 0;
            });

            fail += Check("the stair refuses to stand through furniture, on either floor", () =>
            {
                var design = Design(true);
                if (!design.PlaceFurniture("chair", 14, FlaxBlockSize, 0, false, out _)) return false;
                // Each case builds the furniture first and then asks StairFits for a stair
                // starting at FlaxBlockSize,FlaxBlockSize with direction 0; every answer must be
                // no.
                if (design.StairFits(FlaxBlockSize, FlaxBlockSize, 0)) return false;

                // A piece on the landing itself is refused too.
                design = Design(true);
                // As this check sets it up, the landing is StairSteps cells along x from the
                // stair's start.
                int landing = FlaxBlockSize + design.StairSteps;
                if (!design.PlaceFurniture("chair", landing, FlaxBlockSize, 0, true, out _)) return false;
                if (design.StairFits(FlaxBlockSize, FlaxBlockSize, 0)) return false;

                // Upstairs too: a piece on the upper deck over the run stops it.
                design = Design(true);
                if (!design.PlaceFurniture("chair", 14, FlaxBlockSize, 0, true, out _)) return false;
                if (design.StairFits(FlaxBlockSize, FlaxBlockSize, 0)) return false;

                // Control case: an empty two-storey design must accept the stair, so the refusals
                // above come from the furniture.
                return Design(true).StairFits(FlaxBlockSize, FlaxBlockSize, 0);
            });

            fail += Check("the stair landing stays clear of upstairs furniture", () =>
            {
                // The other direction of the conflict: a piece may not be shelved
                // over the landing either, since the air above it is what lets you
                // walk off onto the upper deck.
                var design = Design(true);
                // This is the reverse order: stair first, then the upper-floor cell at its top
                // must be neither interior floor nor placeable.
                if (!design.PlaceStair(FlaxBlockSize, FlaxBlockSize, 0)) return false;
                int top = FlaxBlockSize + design.StairSteps;
                return !design.InteriorFloorCell(top, FlaxBlockSize, true)
                    && !design.PlaceFurniture("chair", top, FlaxBlockSize, 0, true, out _);
            });

            fail += Check("the grid tells the truth about the villager's cell", () =>
            {
                // A piece on the spawn would put the NPC inside a collider at load.
                // The grid must refuse the spawn cell and AGREE that the cell
                // beside it is free.
                var design = Design(false);
                // The spawn cell must drop out of InteriorFloorCell while the neighbour at 17,18
                // stays in, so the refusal is for that one cell.
                if (!design.PlaceNpcSpawn(18, 18)) return false;
                return !design.InteriorFloorCell(18, 18, false)
                    && design.InteriorFloorCell(17, 18, false);
            });

            fail += Check("removing a carried feature frees its column for furniture", () =>
            {
                // A solid extra block takes its column out of use until it is removed.
                var design = Design(false);
                // A cobble extra at GroundWallBottom takes column 13,13 out of use until
                // RemoveExtra clears the same coordinate.
                design.ImportExtra(13, BuildingDesign.GroundWallBottom, 13, BlockType.Cobble);
                if (design.InteriorFloorCell(13, 13, false)) return false;

                design.RemoveExtra(13, BuildingDesign.GroundWallBottom, 13);
                return design.InteriorFloorCell(13, 13, false)
                    && design.PlaceFurniture("chair", 13, 13, 0, false, out _);
            });

            fail += Check("what a building carries overhead blocks only what reaches it", () =>
            {
                // A rafter above the chair's height leaves the floor in use;
                // a beam at the chair's own height is in the way.
                var overhead = BuildingDesign.GroundWallBottom + 5 - 1;
                var design = Design(false);
                design.ImportExtra(14, overhead, 14, BlockType.Plank);
                if (!design.InteriorFloorCell(14, 14, false))
                {
                    Console.WriteLine("    a rafter overhead took the floor under it out of use");
                    return false;
                }
                if (!design.PlaceFurniture("chair", 14, 14, 0, false, out var under))
                {
                    Console.WriteLine($"    a chair was refused under a rafter: {under}");
                    return false;
                }

                design = Design(false);
                // For the beam the floor cell must still count as interior, so the refusal comes
                // from height, and the message must contain IN THE WAY.
                design.ImportExtra(14, BuildingDesign.GroundWallBottom + 1, 14, BlockType.Plank);
                if (!design.InteriorFloorCell(14, 14, false))
                {
                    Console.WriteLine("    the floor under the beam was called blocked, so this proves nothing");
                    return false;
                }
                if (design.PlaceFurniture("chair", 14, 14, 0, false, out var inWay)
                    || !inWay.Contains("IN THE WAY"))
                {
                    Console.WriteLine($"    a chair stood through a beam at its own height, or said \"{inWay}\"");
                    return false;
                }
                return true;
            });

            fail += Check("a load that drops furniture says how much it dropped", () =>
            {
                var design = Design(false);
                // Two chairs are saved into a blueprint before chair is deleted from the library.
                design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _);
                design.PlaceFurniture("chair", 20, 20, 0, false, out _);
                var structure = design.ToBlueprint("t", "Test");

                // "chair" was edited out of the library after this was saved.
                library.Remove("chair");
                try
                {
                    var restored = new BuildingDesign(structure);
                    // Both placements must be dropped and counted in DroppedFurniture rather than
                    // failing the load.
                    return restored.DroppedFurniture == 2 && restored.Furniture.Count == 0;
                }
                finally { library["chair"] = BlueprintOf("chair", new[] { (0, 0, 0), (0, 1, 0) }); }
            });

            fail += Check("the villager and the wardrobe refuse to share a cell", () =>
            {
                var design = Design(false);
                if (!design.PlaceNpcSpawn(18, 18)) return false;

                // A chair on the spawn cell must fail with a message naming NPC; the next two
                // steps test the opposite order, piece first and spawn second.
                if (design.PlaceFurniture("chair", 18, 18, 0, false, out var onNpc)
                    || !onNpc.Contains("NPC"))
                    return false;

                // ...and filling a cell first refuses the spawn there in turn.
                if (!design.PlaceFurniture("chair", FlaxBlockSize, FlaxBlockSize, 0, false, out _)) return false;
                return !design.PlaceNpcSpawn(FlaxBlockSize, FlaxBlockSize);
            });
        }
        finally
        {
            // Runs even if a check throws, so the global resolver never stays pointed at the test
            // library.
            BuildingDesign.ResolveAsset = previousResolver;
        }

        fail += Check("no two designs claim the same building", () =>
        {
            var database = new BuildingDatabase(Paths.Buildings);
            database.Load();

            var claimed = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var blueprint in database.All)
            {
                // Designs with no Source publish to no building and cannot collide.
                if (blueprint.Source is null or "") continue;
                if (!claimed.TryGetValue(blueprint.Source, out var by))
                    claimed[blueprint.Source] = by = new List<string>();
                by.Add(blueprint.Id);
            }

            bool collided = false;
            // Keys are sorted by ordinal only to make the output stable. Every collision is
            // printed before the single false at the end.
            foreach (var (building, by) in claimed.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (by.Count < 2) continue;
                Console.WriteLine($"    {by.Count} designs claim '{building}': " +
                                  $"{string.Join(", ", by)} - only the last one by filename is ever drawn");
                collided = true;
            }
            if (collided) return false;

            // Fewer than 20 distinct claimed buildings is treated as too small a population to
            // prove anything.
            if (claimed.Count < 20)
            {
                Console.WriteLine($"    only {claimed.Count} design(s) claim a building - proves nothing");
                return false;
            }
            return true;
        });

        fail += Check("a design's floor lands on the floor of the structure it publishes to", () =>
        {
            // The structure stamps its floor from its own ops, the design
            // from its foundation. This compares the two FLOORS - the corner
            // of the set of cells a block stands on.
            var database = new BuildingDatabase(Paths.Buildings);
            database.Load();

            int compared = 0;
            var unverified = new List<string>();
            foreach (var blueprint in database.All)
            {
                if (blueprint.Source is null or "") continue;

                // What a free-form design floors: its FLOOR cells. What a
                // cell-wall house floors: its foundation footprint.
                var floor = blueprint.IsFreeForm
                    ? FreeBuilding.Open(blueprint).BlockCells
                        .Where(kv => kv.Value == "FLOOR")
                        .Select(kv => (kv.Key.x, kv.Key.z)).ToList()
                    : blueprint.Foundation.Select(c => (c.X, c.Z)).ToList();
                if (floor.Count == 0) continue;

                var definition = StructureLibrary.Find(blueprint.Source);
                if (definition == null) continue;

                // The FLOOR match ignores case here, while the design-side filter above compares
                // FLOOR exactly.
                var ops = definition.Ops.Where(o =>
                    string.Equals(o.Material, "FLOOR", StringComparison.OrdinalIgnoreCase)).ToList();
                if (ops.Count == 0)
                {
                    // The structure has no floor to land on - it is not
                    // wrong, it is unread, and it must not count as verified.
                    unverified.Add(blueprint.Source);
                    continue;
                }

                var (offX, offZ) = BuildingExport.PublishOffset(blueprint);
                // Arrival is the design's floor corner minus the publish offset. With floor min x
                // 12 and offset x 10, arrivalX is 2, and it must equal the structure's smallest
                // floor x.
                int arrivalX = floor.Min(p => p.Item1) - offX;
                int arrivalZ = floor.Min(p => p.Item2) - offZ;
                // A box may list either corner first, so the smaller of X0 and X1 (and of Z0 and
                // Z1) is its low edge.
                int floorX = ops.Min(o => Math.Min(o.X0, o.X1));
                int floorZ = ops.Min(o => Math.Min(o.Z0, o.Z1));

                if (blueprint.IsFreeForm)
                {
                    // A free-form structure's floor is the corner of its
                    // replayed FLOOR cells, not of its ops' boxes.
                    var cells = StructureCells.Replay(definition.Ops, false);
                    var floorCells = cells.Where(kv =>
                        string.Equals(kv.Value, "FLOOR", StringComparison.OrdinalIgnoreCase))
                        .Select(kv => kv.Key).ToList();
                    if (floorCells.Count == 0) { unverified.Add(blueprint.Source); continue; }
                    floorX = floorCells.Min(c => c.Item1);
                    floorZ = floorCells.Min(c => c.Item3);
                }

                if (arrivalX != floorX || arrivalZ != floorZ)
                {
                    Console.WriteLine($"    {blueprint.Source}: the design's own floor corrects to " +
                                      $"({arrivalX},{arrivalZ}), but the structure stamps its floor from " +
                                      $"({floorX},{floorZ}) - furniture in this building stands off by the difference");
                    return false;
                }
                compared++;
            }
            // Unverified structures do not count toward the 20; they are listed by name in the
            // pass message.
            if (compared < 20)
            {
                Console.WriteLine($"    only {compared} building(s) could be compared - proves nothing");
                return false;
            }
            // A structure with no floor op is not a building that FAILED to
            // line up - it is a building this check never saw, so it is named.
            Console.WriteLine($"    {compared} design(s) line up with the structure they publish to" +
                              (unverified.Count == 0 ? "" :
                                  $"; {unverified.Count} NOT READ for want of a FLOOR op to measure against: " +
                                  string.Join(", ", unverified.Order(StringComparer.Ordinal))));
            return true;
        });

        fail += Check("fast travel is earned by arriving, and survives the save", () =>
        {
            // Uses a fixed terrain seed, and an NPC type database at a new GUID-named temp path,
            // so runs do not share a folder.
            var terrain = new TerrainGenerator(771);
            var types = new NpcTypeDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "belnozo_npc_" + Guid.NewGuid()));
            var keeper = new TravelKeeper(terrain, types);

            var found = new List<SettlementSite>();
            // Calls Collect with a step that grows from 1 to 29 and stops at the first step that
            // finds any settlement.
            for (int step = 1; step < 30 && found.Count == 0; step++)
                terrain.Settlements.Collect(0, 0, step, found);
            if (found.Count == 0)
            {
                Console.WriteLine("    no village to travel to");
                return false;
            }
            var site = found[0];

            var vehicleTypes = new VehicleDatabase(Paths.Vehicles);
            vehicleTypes.Load();
            var vehicles = new VehicleKeeper(vehicleTypes);
            var villagers = new List<Villager>();

            // Standing in the wilds knows nothing.
            keeper.Update(new Vector3(site.X + 4000f, 70f, site.Z + 4000f), vehicles, villagers);
            if (keeper.Knows(site.X, site.Z))
            {
                Console.WriteLine("    a village was unlocked from four kilometres away");
                return false;
            }

            // Arriving does, and the station balloon is placed.
            keeper.Update(new Vector3(site.X, 70f, site.Z), vehicles, villagers);
            if (!keeper.Knows(site.X, site.Z))
            {
                Console.WriteLine("    standing in a village did not unlock it");
                return false;
            }

            // Records the balloon count after the first arrival so the repeat arrival below can be
            // compared against it.
            int after_arrive = vehicles.All.Count;
            // A second pass must not place it a second time, or every village
            // grows a queue of balloons.
            keeper.Update(new Vector3(site.X, 70f, site.Z), vehicles, villagers);
            if (vehicles.All.Count != after_arrive)
            {
                Console.WriteLine($"    the station rebuilt itself: {after_arrive} balloons became {vehicles.All.Count}");
                return false;
            }
            if (after_arrive == 0)
            {
                Console.WriteLine("    no balloon was placed");
                return false;
            }

            // The balloon is scenery, not transport.
            var balloon = vehicles.All[0];
            if (!balloon.Scenery)
            {
                Console.WriteLine("    the station balloon is not scenery");
                return false;
            }
            // Reachable must return null at the balloon's own position, so the player cannot board
            // it.
            if (vehicles.Reachable(balloon.Position) != null)
            {
                Console.WriteLine("    the station balloon could be climbed into");
                return false;
            }

            // And it is not written into the save: it is rebuilt on every arrival.
            var saved = new List<SavedVehicle>();
            vehicles.CaptureTo(saved);
            var cold = new VehicleKeeper(vehicleTypes);
            // Balloons are scenery and must not be written into the save: a keeper restored from
            // the capture holds none.
            cold.RestoreFrom(saved);
            if (cold.All.Count != 0)
            {
                Console.WriteLine($"{"    "}{cold.All.Count} station balloons were written into the save");
                return false;
            }

            // After a load, arriving rebuilds exactly one station, with its balloonist.
            var fresh = new TravelKeeper(terrain, types);
            var restored = new List<Villager>();
            fresh.Update(new Vector3(site.X, 70f, site.Z), cold, restored);
            if (cold.All.Count != 1)
            {
                Console.WriteLine($"    a loaded game has {cold.All.Count} balloons at one station");
                return false;
            }
            if (cold.Reachable(cold.All[0].Position) != null)
            {
                Console.WriteLine("    after a load the station balloon could be flown away");
                return false;
            }
            if (!restored.Any(TravelKeeper.IsPilot))
            {
                Console.WriteLine("    the station has a balloon and no balloonist");
                return false;
            }

            // The station must stand off to the SIDE of the approach, not on the road.
            var off = TravelKeeper.StationAt(terrain, site);
            var (fx, fz) = SettlementSource.FirstApproach(terrain.Settlements, site);
            var toX = off.X - site.X;
            var toZ = off.Z - site.Z;
            // The absolute 2D cross product of the station offset with the approach direction,
            // which equals the distance from the road line if that direction has unit length. For
            // direction (1,0) and offset (3,10) it is 10, so the check passes.
            float sideways = MathF.Abs(toX * -fz + toZ * fx);
            if (sideways < 8f)
            {
                Console.WriteLine($"    the balloon stands {sideways:0.#} voxels from the road - that is on it");
                return false;
            }

            // The fare is real.
            var purse0 = new Player { Position = Vector3.Zero };
            while (purse0.Coins > 0) purse0.TrySpend(1);
            if (keeper.Pay(purse0))
            {
                Console.WriteLine("    a pauper was flown for free");
                return false;
            }

            var purse = new Player { Position = Vector3.Zero };
            while (purse.Coins > 0) purse.TrySpend(1);
            // From zero, 20 coins are given and one fare must leave 10, so the fare is 10.
            purse.GiveCoins(20);
            if (!keeper.Pay(purse))
            {
                Console.WriteLine("    a paying passenger was refused");
                return false;
            }
            if (purse.Coins != 10)
            {
                Console.WriteLine($"    the fare took {20 - purse.Coins}, not {10}");
                return false;
            }

            var savedPoints = new List<SavedTravelPoint>();
            // The captured travel points are restored into a fresh keeper, which must then know
            // the site.
            keeper.CaptureTo(savedPoints);
            var reloaded = new TravelKeeper(terrain, types);
            reloaded.RestoreFrom(savedPoints);
            if (!reloaded.Knows(site.X, site.Z))
            {
                Console.WriteLine("    the travel network did not survive the save");
                return false;
            }
            return true;
        });

        fail += Check("a house is bought once, with coins, and stays bought", () =>
        {
            var world = new VoxelWorld(null, 4242);
            var keeper = new HomeKeeper(world);
            var home = SettlementSource.StreetHomes[0];
            // A home missing from StructureLibrary gets price 0 and fails here, before any
            // purchase is tried.
            int price = StructureLibrary.Find(home)?.Price ?? 0;
            if (price <= 0)
            {
                Console.WriteLine("    " + home + " carries no price");
                return false;
            }

            var sign = new HomeSignFeature(home, 100, 200, 104, 200, GroundY, 1, 0, 0, true);
            var buyer = new Player { Position = Vector3.Zero };
            // The buyer holds twice the price, so after one purchase coins remain. The second Buy
            // then fails because the house is owned, not because money ran out.
            buyer.GiveCoins(price * 2);
            int before = buyer.Coins;
            if (keeper.Owns(100, 200))
            {
                Console.WriteLine("    owned before buying");
                return false;
            }
            if (!keeper.Buy(buyer, sign))
            {
                Console.WriteLine("    could not buy an affordable house");
                return false;
            }
            if (buyer.Coins != before - price)
            {
                Console.WriteLine($"    paid {before - buyer.Coins}, not {price}");
                return false;
            }
            if (!keeper.Owns(100, 200))
            {
                Console.WriteLine("    bought it and does not own it");
                return false;
            }

            // Buying it again neither succeeds nor costs anything.
            int afterFirst = buyer.Coins;
            if (keeper.Buy(buyer, sign))
            {
                Console.WriteLine("    bought the same house twice");
                return false;
            }
            if (buyer.Coins != afterFirst)
            {
                Console.WriteLine("    charged for a house already owned");
                return false;
            }

            var pauper = new Player { Position = Vector3.Zero };
            var farSign = new HomeSignFeature(home, 300, 400, 304, 400, GroundY, 1, 0, 0, true);
            // A separate keeper, sign and zero-coin buyer test the refusal for lack of coins, with
            // no earlier ownership involved.
            var poorKeeper = new HomeKeeper(world);
            while (pauper.Coins > 0) pauper.TrySpend(1);
            if (poorKeeper.Buy(pauper, farSign))
            {
                Console.WriteLine("    a pauper bought a house");
                return false;
            }
            if (pauper.Coins != 0)
            {
                Console.WriteLine("    a refused purchase still moved coins");
                return false;
            }

            var saved = new List<SavedHome>();
            // The deed is captured and restored into a new HomeKeeper over the same world, which
            // must still report 100,200 as owned.
            keeper.CaptureTo(saved, null);
            var restored = new HomeKeeper(world);
            restored.RestoreFrom(saved, null);
            if (!restored.Owns(100, 200))
            {
                Console.WriteLine("    the deed did not survive the save");
                return false;
            }
            return true;
        });

        fail += Check("a placed piece is drawn over its own footprint, not beside it", () =>
        {
            // A prop renders its mesh CENTRED on its position, so the position
            // must be the centre of the piece's footprint.
            var assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            // Picks the first asset in the real library that has any cells.
            var piece = assets.All.FirstOrDefault(a => a.Cells.Count > 0);
            if (piece is null)
            {
                Console.WriteLine("    no assets to place");
                return false;
            }

            var keeper = new HomeKeeper(new VoxelWorld(null, 909));
            var site = SettlementSource.StreetHomes[0];
            keeper.RestoreFrom(new[]
            {
                new SavedHome { X = GroundY, Z = 60, Home = site, Rotation = 0, GroundY = 64,
                                Furniture = new List<SavedFurniture>
                                {
                                    new SavedFurniture { Asset = piece.Id, X = 3, Z = 5, Rotation = 0, Upper = false },
                                } },
            }, null);

            var footprint = BuildingDesign.FurnitureCells(piece, 0);
            // Half the footprint's extent after dividing by 4. With a largest x cell of 7 this
            // gives 8 * 0.5 / 4 = 1.0, so the piece should be drawn at cx + 1.0.
            float mx = (footprint.Max(c => c.X) + 1) * 0.5f / 4f;
            float mz = (footprint.Max(c => c.Z) + 1) * 0.5f / 4f;

            var drawn = keeper.Props().FirstOrDefault();
            if (drawn.Asset != piece.Id)
            {
                Console.WriteLine("    the piece is not drawn");
                return false;
            }

            // Its footprint's CENTRE is where it must be drawn.
            const int cx = 43;
            const int cz = 65;
            // Each axis must match cx + mx and cz + mz within 0.001.
            if (MathF.Abs(drawn.At.X - (cx + mx)) > 0.001f ||
                MathF.Abs(drawn.At.Z - (cz + mz)) > 0.001f)
            {
                Console.WriteLine($"    drawn at {drawn.At.X:0.###},{drawn.At.Z:0.###} " +
                                  $"but its footprint is centred on {cx + mx:0.###},{cz + mz:0.###}");
                return false;
            }

            // And that point is inside the footprint, so walking straight at
            // the object walks into what it draws.
            int fcx = (int)MathF.Floor(drawn.At.X);
            int fcz = (int)MathF.Floor(drawn.At.Z);
            // Width in whole cells is the largest x divided by 4, plus 1. With 7 that is 2, so
            // with cx 43 the centre 44.0 floors to 44, inside 43..44.
            int w = footprint.Max(c => c.X) / 4 + 1, d = footprint.Max(c => c.Z) / 4 + 1;
            if (fcx < cx || fcx >= cx + w || fcz < cz || fcz >= cz + d)
            {
                Console.WriteLine($"    centre {fcx},{fcz} falls outside the footprint {cx}..{cx + w - 1} x {cz}..{cz + d - 1}");
                return false;
            }

            if (MathF.Abs(drawn.At.Y - 66f) > 0.001f)
            {
                Console.WriteLine($"    standing at y {drawn.At.Y}, not {66}");
                return false;
            }
            return true;
        });

        fail += Check("a home's price survives the trip out to the world", () =>
        {
            var database = new BuildingDatabase(Paths.Buildings);
            database.Load();
            var streetHomes = SettlementSource.StreetHomes
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            int priced = 0;
            foreach (var blueprint in database.All)
            {
                if (blueprint.Source is null or "") continue;

                // A village home with no price would be a home nobody can buy.
                if (streetHomes.Contains(blueprint.Source) && blueprint.Price <= 0)
                {
                    Console.WriteLine($"    {blueprint.Id} is a village home with no price");
                    return false;
                }
                if (blueprint.Price <= 0) continue;
                priced++;

                // ...and the published structure carries the number in the file.
                int published = blueprint.IsFreeForm
                    ? BuildingExport.ToStructure(FreeBuilding.Open(blueprint), blueprint.Source).Price
                    : BuildingExport.ToStructure(new BuildingDesign(blueprint), blueprint.Source).Price;
                if (published != blueprint.Price)
                {
                    Console.WriteLine($"    {blueprint.Id} costs {blueprint.Price} but publishes {published}");
                    return false;
                }
            }

            // Passing requires at least one priced design to have been compared.
            if (priced == 0) { Console.WriteLine("    no priced homes found"); return false; }
            return true;
        });

        fail += Check("no building has furniture left standing in its rooms", () =>
        {
            var database = new BuildingDatabase(Paths.Buildings);
            database.Load();

            int stranded = 0;
            int asked = 0;
            int special = 0;
            foreach (var blueprint in database.All)
            {
                if (blueprint.IsFreeForm)
                {
                    // Special structures are counted and skipped; their count appears in the pass
                    // message.
                    if (!string.IsNullOrEmpty(blueprint.Source) && StructureLibrary.IsSpecial(blueprint.Source))
                    {
                        special++;
                    }
                    else if (blueprint.Furniture.Count != 0)
                    {
                        // Re-place every piece into the emptied building: each
                        // must still be able to stand where it was saved.
                        var building = FreeBuilding.Open(blueprint);
                        // The pieces are copied before KeepFurniture empties the building, so each
                        // can be re-asked against the empty building.
                        var pieces = building.Furniture.Select(f => f.Copy()).ToList();
                        building.KeepFurniture(Array.Empty<BuildingFurnitureItem>());
                        asked++;
                        foreach (var item in pieces)
                        {
                            if (!building.CanPlaceFurniture(item.AssetId, item.X, item.Z, item.Rotation, item.Upper, out var why))
                            {
                                Console.WriteLine($"    {blueprint.Id}: its {item.AssetId} at {item.X},{item.Z}" +
                                                  $"{(item.Upper ? " upstairs" : "")} could not stand there - {why}");
                                stranded++;
                                // Stops at the first piece that cannot stand, so each building
                                // adds at most one to stranded.
                                break;
                            }
                        }
                    }
                }
                else if (blueprint.Roof != BuildingRoofStyle.None)
                {
                    if (!string.IsNullOrEmpty(blueprint.Source) && StructureLibrary.IsSpecial(blueprint.Source))
                    {
                        special++;
                    }
                    else
                    {
                        // A grid building's rooms hold no blocks but lights.
                        var plan = blueprint.Foundation.Select(c => (c.X, c.Z)).ToHashSet();
                        var spanned = new DesignPlan { plan = plan };
                        asked++;
                        foreach (var cell in blueprint.Interior)
                        {
                            if (cell.Y < 1 || cell.Y > blueprint.WallHeight) continue;
                            bool light = cell.Block is BlockType.Lantern or BlockType.Lantern or BlockType.Lantern;
                            if (!light && Spanned(cell.X, cell.Z, ref spanned))
                            {
                                Console.WriteLine($"    {blueprint.Id} still has {cell.Block} at {cell.X},{cell.Y},{cell.Z}");
                                stranded++;
                                break;
                            }
                        }
                    }
                }
            }

            // Fewer than 20 designs asked is treated as too small a population, whatever stranded
            // is.
            if (asked < 20)
            {
                Console.WriteLine($"    only {asked} publishable design(s) in the population - proves nothing");
                return false;
            }
            if (stranded == 0)
                Console.WriteLine($"    {asked} publishable design(s) have empty rooms" +
                                  $"; {special} unpublishable mirror(s) of authored buildings not asked");
            // Passes only when no asked design left a piece or block stranded.
            return stranded == 0;
        });

        // Returns the sum of every Check call above, including those made while the test resolver
        // was in place.
        return fail;
    }
}
