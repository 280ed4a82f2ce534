using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// Checks of the placed-house edit's own behaviour, a line per check.
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Each check returns 1 or 0 through EditCheck, so the sum is the count of checks run here; a
    /// check fails by returning Say's message and passes by returning true.
    /// </summary>
    private static int EditWorldPieces() => 0
        + EditCheck("A WORLD SINK TAKES THE PIECES WHOLE AND ANY OTHER VIEW IS DRAWN AS IT WAS (package RE): a box handed to the scene is five shaded faces (never the underside) with the right-click it was given and nothing at all when it is only an outline; a prop, a house and a facing mark arrive as a prop, a house and a mark and make no facet; a house the world already has laid is not drawn again (a wash on it is a curtain); the same calls into a view that makes facets make facets - so the POI bench and the claim popup, which draw through facets, are not changed by it", () =>
        {
            // Only a drawing that really passed through the calls is held to account, so ask for one.
            return WithParityAssets(() =>
            {
                // A box into a scene: five faces, shaded, the right-click where it was given.
                var scene = new LandScene();
                var clicks = 0;
                PoiPieces.AddBox(scene, 10, 5, 20, 3, 4, 2, new Vector4(0.5f, 0.5f, 0.5f, 1), () => clicks++);
                if (scene.Quads.Count != 5) return Say($"    a box is {scene.Quads.Count} faces, not the five that can be seen");
                // The box starts at y 5, so a face with all four corners at 5 is the underside,
                // which a viewer above never sees.
                if (scene.Quads.Any(q => q.A.Y == 5 && q.B.Y == 5 && q.C.Y == 5 && q.D.Y == 5))
                    return Say("    the underside of a box was handed over");
                var tops = scene.Quads.Max(q => q.Fill.X);
                var sides = scene.Quads.Min(q => q.Fill.X);
                // The top face keeps the full 0.5 of the given fill and the sides must be darker
                // by more than 0.05, so a shading that is too faint fails.
                if (MathF.Abs(tops - 0.5f) > 1e-4f || !(sides < tops - 0.05f))
                    return Say($"    the faces are not shaded: top {tops}, side {sides}");
                // The ray starts at (11, 20, 21) inside the box's x 10..13 and z 20..22 and points
                // straight down; the second ray at x 30 lies outside it.
                if (scene.PickRight(new Vector3(11, 20, 21), new Vector3(0, -1, 0)) is { } hit)
                    hit.Item2();
                else return Say("    a ray down onto the box met nothing");
                if (clicks != 1) return Say("    the box's right-click was not kept");
                if (scene.PickRight(new Vector3(30, 20, 21), new Vector3(0, -1, 0)).HasValue)
                    return Say("    a ray beside the box hit it");

                // An outline-only box has no face to put in the scene.
                scene.Clear();
                PoiPieces.AddBox(scene, 0, 0, 0, 1, 1, 1, new Vector4(1, 1, 1, 1), null, outlineOnly: true);
                if (scene.Quads.Count != 0) return Say("    an outline-only box made faces");

                // The three that keep their own list.
                PoiPieces.AddPropModel(scene, "pp_chair", 10.5f, 7, 20.5f, 3, 1, null, new Vector4(0.9f, 0.3f, 0.3f, 0.7f));
                // The prop's tint is not null here because a tint was given; the mark check below
                // depends on each house, massing or not, adding one mark.
                if (scene.Props.Count != 1 || scene.Props[0] is not { } prop
                    || prop.Asset != "pp_chair" || prop.BaseY != 7 || prop.Rotation != 3 || prop.Tint is null)
                    return Say("    a prop did not arrive as a prop");
                var cottage = StructureLibrary.Find("cottage_small");
                var ghosts = new PoiPieces.GhostCache();
                var tint = new Vector4(0.9f, 0.3f, 0.3f, 0.6f);
                PoiPieces.AddBuilding(scene, ghosts, cottage, "cottage_small", null, 40, 40,
                    1, null, ghostFloors: true, 12, 0);
                PoiPieces.AddMassing(scene, cottage, 80, 80, 0, tint, null, 12);
                if (scene.Houses.Count != 2 || scene.Houses[0].Massing || !scene.Houses[1].Massing
                    || scene.Houses[1].Tint is null || scene.Houses[0].BaseY != 12 || scene.Houses[0].Rotation != 1)
                    return Say("    houses arrived as " + string.Join(", ", scene.Houses.Select(
                        h => $"{h.Key} massing {h.Massing} turn {h.Rotation} at {h.BaseY}")));
                // Each of the two houses brought its own facing mark.
                if (scene.Decals.Count != 2) return Say($"    the two houses' facing marks are {scene.Decals.Count}");

                // A house the world already has laid is not drawn again; a wash on it is drawn as the faces of a curtain.
                var laidHomes = new LandScene { Laid = (_, cx, cz, turn) => cx == 40 && cz == 40 && turn == 1 };
                PoiPieces.AddBuilding(laidHomes, ghosts, cottage, "cottage_small", null, 40, 40,
                    1, null, ghostFloors: true, 12, 0);
                PoiPieces.AddBuilding(laidHomes, ghosts, cottage, "cottage_small", null, 60, 60,
                    1, null, ghostFloors: true, 12, 0);
                if (laidHomes.Houses.Count != 1 || laidHomes.Houses[0].CentreX != 60 || laidHomes.Quads.Count != 0)
                    return Say($"    a laid house was drawn again: {laidHomes.Houses.Count} houses, {laidHomes.Quads.Count} faces");
                PoiPieces.AddMassing(laidHomes, cottage, 40, 40, 1, tint, null, 12);
                // A wash over a laid house is drawn as five bright faces below half opacity
                // instead of a house, so the laid model shows through it.
                if (laidHomes.Houses.Count != 1 || laidHomes.Quads.Count != 5
                    || laidHomes.Quads.Any(q => q.Fill.X < 0.8f || q.Fill.W > 0.5f))
                    return Say($"    a laid house with a wash on it is {laidHomes.Houses.Count} houses and {laidHomes.Quads.Count} faces, not the curtain of five");

                // The sink is what the calls mean there: a view that lets them through makes facets and a view that
                // does not makes none, and the neighbouring writers draw through facets either way.
                var through = new LandScene();
                // CountingSink forwards into through and counts any facets made, so a count above
                // zero means the sink calls fell back to facets.
                var gone = new CountingSink(through);
                var seen = new FacetCollector();
                foreach (PoiPieces.IView view in new PoiPieces.IView[] { gone, seen })
                {
                    PoiPieces.AddBox(view, 10, 5, 20, 3, 4, 2, new Vector4(0.5f, 0.5f, 0.5f, 1), null);
                    PoiPieces.AddPropModel(view, "pp_chair", 10.5f, 7, 20.5f, 0, 1, null, null);
                    PoiPieces.AddBuilding(view, ghosts, cottage, "cottage_small", null, 40, 40,
                        0, null, ghostFloors: true, 12, 0);
                    PoiPieces.AddMassing(view, cottage, 80, 80, 0, tint, null, 12);
                }
                if (gone.Facets != 0 || through.Quads.Count != 5 || through.Props.Count != 1
                    || through.Houses.Count != 2 || through.Decals.Count != 2)
                    return Say($"    through a sink: {gone.Facets} facets, {through.Quads.Count} faces, {through.Props.Count} props, {through.Houses.Count} houses, {through.Decals.Count} marks");
                // The popup and the bench draw through facets: the same writers make the same sheet as they did directly.
                return seen.Facets.Count > 100 && seen.Facets.Any(f => f.Outline)
                    ? true : Say($"    through a view that makes facets the same calls made only {seen.Facets.Count}: the facet door was changed");
            });
        })
        + EditCheck("THE WORLD'S LISTS ARE THE EDIT'S TO TRIM AND WIDEN (package RE): of the props the world pass is about to draw the laid ones the working plan has lifted are left out (the edit draws them again as the plan has them) and the village's, the furniture's and the desk stay; the props near the camera's focus are added once and never doubled; of the buildings' quarter detail a lifted house wears none and the near ones are added - and a list asked twice is the same list, not a longer one", () =>
        {
            // The chair is laid and hidden by the plan, the table and the desk stay, and the bench is near the focus.
            var chairLaid = ("pp_chair", new Vector3(100.5f, 60, 200.5f), false, 0);
            var tableStays = ("pp_table", new Vector3(104.5f, 60, 200.5f), false, 1);
            var deskLaid = ("desk", new Vector3(110.5f, 60, 210.5f), false, 0);
            var benchNear = ("pp_bench", new Vector3(120.5f, 61, 220.5f), false, 2);
            var frame = new LandWorldFrame
            {
                Scene = new LandScene(),
                HiddenProps = new HashSet<(string, int, int)> { ("pp_chair", 100, 200) },
                PropsNearFocus = () => new[] { benchNear },
            };
            var set = new List<(string, Vector3, bool, int)>();
            var seen = new HashSet<(string, int, int, int)>();
            // The merge runs twice on the same list and seen set so that a second frame's call
            // shows it adds nothing already there.
            for (var pass = 0; pass < 2; pass++)
            {
                frame.MergeProps(new[] { chairLaid, tableStays, deskLaid }, set, seen);
                if (!set.SequenceEqual(new[] { tableStays, deskLaid, benchNear }))
                    return Say($"    round {pass}: the world's props are [{string.Join(", ", set.Select(p => p.Item1))}], want the table, the desk and the bench near the focus - the laid chair out, nothing doubled");
            }
            // No list of the world's own: what is left is the near props less the hidden.
            frame.MergeProps(null, set, seen);
            // The chair, table and desk are absent now, because the set keeps what earlier rounds put in
            // only as far as MergeProps rebuilds it; the expected list is the bench alone,
            // so the call rebuilds the list by its own rules.
            if (!set.SequenceEqual(new[] { benchNear }))
                return Say("    with no list of the world's own the props are not just the near ones less the hidden");

            // The buildings: the one the plan has lifted is left out, the others stay, and a near house missing from the list is added once.
            var style = BuildStyle.ForBiome(Biome.Plains);
            var flat = new RealFlatLand(60);
            var cottage = StructureLibrary.Find("cottage_small");
            var wide = StructureLibrary.Find("cottage_wide");
            StructureFeature Built(StructureDefinition definition, int x, int z, int turn)
                => new StructureFeature(new AuthoredPrefab(definition, style), flat, x, z, 60, turn, (ulong)(x * 31 + z) | 1ul);
            var lifted = Built(cottage, 300, 300, 1);
            var stands = Built(wide, 340, 300, 0);
            var near = Built(cottage, 380, 300, 2);
            // plainOnes stands on the same name and place as the lifted house but at turn 0, so it
            // shows that hiding matches the turn too.
            var plainOnes = Built(cottage, 300, 300, 0);
            var detail = new LandWorldFrame
            {
                Scene = new LandScene(),
                HiddenBuildings = [(lifted.Name, lifted.OriginX, lifted.OriginZ, 1)],
                DetailNearFocus = () => new[] { near },
            };
            var detailSet = new List<StructureFeature>();
            var detailSeen = new HashSet<StructureFeature>();
            for (var pass = 0; pass < 2; pass++)
            {
                detail.MergeDetail(new[] { lifted, stands, plainOnes }, detailSet, detailSeen);
                if (!detailSet.SequenceEqual(new[] { stands, plainOnes, near }))
                    return Say($"    round {pass}: the detail is [{string.Join(", ", detailSet.Select(b => $"{b.Name}@{b.OriginX} turn {b.Rotation}"))}], want the wide cottage, the other turn and the near one - the lifted house out, nothing doubled");
            }
            // This also checks IsHiddenBuilding directly, apart from MergeDetail, so both agree on
            // the name, place and turn.
            return detail.IsHiddenBuilding(lifted) && !detail.IsHiddenBuilding(stands) && !detail.IsHiddenBuilding(plainOnes)
                ? true : Say("    a house is hidden by its name and place alone, not its turn too");
        })
        + EditCheck("A GHOST HOUSE IS TURNED AS THE PLANNER TURNS A BUILDING (package RE): every quarter cell of a footprint, at every turn, lands in the model's canvas where the planner's own BuildingDetail.WorldQuarterCell puts it in the world; and a house baked from the shipped plans - blocks as four quarter cells to the block and the quarter detail as itself - fills the turned canvas exactly as the first turn's turned by hand: the same box, quarter-turned about the footprint", () =>
        {
            // The mapping alone, against the planner, on footprints of every parity and a rectangle.
            foreach (var (sizeX, sizeZ) in new[] { (9, 6), (5, 7), (3, 3) })
                for (var turn = 0; turn < 4; turn++)
                    for (var cx = 0; cx < sizeX * 4; cx++)
                        for (var cz = 0; cz < sizeZ * 4; cz++)
                        {
                            // The planner is asked at origin (0, 0) with facing -1, so its answer
                            // is the bare quarter-cell offset and can be compared with the
                            // renderer's canvas position directly.
                            var (gx, gz) = SceneRenderer.TurnedQuarter(turn, sizeX, sizeZ, cx, cz);
                            var (px, _, pz) = BuildingDetail.WorldQuarterCell(0, 0, -1, sizeX, sizeZ, turn, cx, 0, cz);
                            if (gx != px || gz != pz)
                                return Say($"    a {sizeX} x {sizeZ} footprint turned {turn}: quarter ({cx}, {cz}) is baked at ({gx}, {gz}), the planner puts it at ({px}, {pz})");
                        }

            // The whole model, baked at all four turns, fills the first turn's canvas quarter-turned about the footprint.
            var style = BuildStyle.ForBiome(Biome.Plains);
            foreach (var name in new[] { "cottage_small", "cottage_wide" })
            {
                var definition = StructureLibrary.Find(name);
                var sizeX = definition.SizeX;
                var sizeZ = definition.SizeZ;
                var turned = new VoxelModel.Baked[4];
                for (var turn = 0; turn < 4; turn++)
                    turned[turn] = SceneRenderer.BakeHouse(definition, style,
                        new AuthoredPrefab(definition, style), turn);
                // A bake that is empty or has no opaque vertices would meet the bounds test with
                // default bounds, so emptiness is checked first.
                if (turned.Any(b => !b.Any || b.Meshes.Sum(m => m.OpaqueVertices.Length) == 0))
                    return Say($"    a baked {name} is empty");
                // All four turns are compared against turn 0 only, so a fault that turns every
                // bake the same way would still pass; the mapping loop above catches that case
                // against the planner.
                var (low, high) = (turned[0].Low, turned[0].High);
                // Turn t is the first turn quarter-turned about the footprint: its canvas spans the first's on
                // the swapped axes.
                var expected = new (float, float, float, float)[]
                {
                    (low.X, high.X, low.Z, high.Z),
                    (4 * sizeZ - high.Z, 4 * sizeZ - low.Z, low.X, high.X),
                    (4 * sizeX - high.X, 4 * sizeX - low.X, 4 * sizeZ - high.Z, 4 * sizeZ - low.Z),
                    (low.Z, high.Z, 4 * sizeX - high.X, 4 * sizeX - low.X),
                };
                for (var turn = 0; turn < 4; turn++)
                {
                    var box = (turned[turn].Low.X, turned[turn].High.X, turned[turn].Low.Z, turned[turn].High.Z);
                    // Turning is about the vertical axis only, so the y bounds must match turn 0's
                    // exactly.
                    if (box != expected[turn] || turned[turn].Low.Y != low.Y || turned[turn].High.Y != high.Y)
                        return Say($"    {name} baked turned {turn} fills x {box.Item1}..{box.Item2}, z {box.Item3}..{box.Item4}; the first turn, turned by hand, fills x {expected[turn].Item1}..{expected[turn].Item2}, z {expected[turn].Item3}..{expected[turn].Item4}");
                }
            }
            return true;
        })
        + EditCheck("A WALL IS STAMPED AS THE PLANNER STAMPS IT AND BAKED WHOLE (package RE): one wall feature built the way the planner builds it - its own middle, the natural ground, the gates hung - is stamped into scratch chunks and every block at or above the natural ground is kept: nothing the land hides, the curtain as high as the kit says and a gatehouse over it, and over a step in the land the pieces past the step are the very pieces of the level wall two voxels up while those before it are untouched; the model is baked from exactly those blocks, one voxel to a unit, its canvas starting at the corner of the box they fill", () =>
        {
            var style = BuildStyle.ForBiome(Biome.Plains);
            var flat = new RealFlatLand(60);
            Func<int, int, int> level = (_, _) => 60;
            // a step in the land, two up from x 132 on
            Func<int, int, int> stepped = (x, _) => x >= 132 ? 62 : 60;
            // a wall 48 cells long with one gate
            var cells = Enumerable.Range(100, 48)
                .Select(x => (x, 500)).ToList();
            var gates = new List<(int, int)> { (108, 500) };
            var kit = new VillageWallFeature(124, 480,
                level, style, cells, gates, false, flat, false);
            var blocks = SceneRenderer.WallBlocks(kit, cells, level);
            var steppedBlocks = SceneRenderer.WallBlocks(
                new VillageWallFeature(124, 480, stepped, style, cells, gates, false, flat, false),
                cells, stepped);

            // the curtain on the land at its height: nothing buried, and a gatehouse over the gate
            if (blocks.Count < 600)
                return Say($"    a wall of {cells.Count} cells with a gate is only {blocks.Count} blocks");
            // The stepped wall is held to its own ground at each column, 60 before x 132 and 62
            // from it on, so a block between 60 and 62 past the step counts as buried footing.
            if (blocks.Keys.Any(k => k.Item2 < 60) || steppedBlocks.Keys.Any(k => k.Item2 < stepped(k.Item1, k.Item3)))
                return Say("    the wall keeps footing that the land hides");
            if (blocks.Keys.Max(k => k.Item2) < 60 + 10 + 1)
                return Say($"    the wall tops out at {blocks.Keys.Max(k => k.Item2)}, under the kit's height of 11 on ground at 60");
            // the gatehouse rises over the curtain around the gate
            var overGate = blocks.Keys.Where(k => Math.Abs(k.Item1 - 108) <= 3).Max(k => k.Item2);
            if (overGate < 64 + 8 + 1)
                return Say($"    the gatehouse tops out at {overGate}: it does not rise over the curtain");

            // over the step: the pieces before it are the level wall's, unchanged at their own height;
            // those past it are the level wall's pieces two voxels up
            var before = blocks.Where(p => p.Key.Item1 < 132 && p.Key.Item2 >= 65).ToList();
            if (before.Count < 100 || before.Count != steppedBlocks.Count(p => p.Key.Item1 < 132 && p.Key.Item2 >= 65)
                || before.Any(p => !steppedBlocks.TryGetValue(p.Key, out var t) || t != p.Value))
                return Say("    the pieces before the step in the land are not the level wall's");
            var shifted = blocks.Where(p => p.Key.Item1 >= 132 && p.Key.Item2 >= 65).ToList();
            // The stepped side is counted from 67, two above the level wall's 65, so both counts
            // cover the same pieces once one of them is lifted by the step.
            if (shifted.Count < 50 || shifted.Count != steppedBlocks.Count(p => p.Key.Item1 >= 132 && p.Key.Item2 >= 67)
                || shifted.Any(p => !steppedBlocks.TryGetValue((p.Key.Item1, p.Key.Item2 + 2, p.Key.Item3), out var t) || t != p.Value))
                return Say("    the pieces past the step in the land are not the level wall's pieces two voxels up");

            // the model: its blocks at one unit, its canvas the corner of the box they fill, turns already in them
            var baked = SceneRenderer.BakeWall(cells, gates, 124, 480, stepped, flat, style);
            if (baked is null || !baked.Baked.Any || baked.Baked.Meshes.Sum(m => m.OpaqueVertices.Length) == 0
                || baked.Blocks != steppedBlocks.Count)
                return Say("    the baked wall is not the stone the planner stamps");
            var low = new System.Numerics.Vector3(steppedBlocks.Keys.Min(k => k.Item1), steppedBlocks.Keys.Min(k => k.Item2), steppedBlocks.Keys.Min(k => k.Item3));
            var high = new System.Numerics.Vector3(steppedBlocks.Keys.Max(k => k.Item1), steppedBlocks.Keys.Max(k => k.Item2), steppedBlocks.Keys.Max(k => k.Item3));
            // Tall is counted inclusively: blocks spanning y 60 to 75 make a wall 16 tall.
            if (baked.Origin != low || baked.Tall != (int)high.Y - (int)low.Y + 1)
                return Say($"    the model's canvas starts at {baked.Origin}, the blocks' corner is ({low.X}, {low.Y}, {low.Z})");
            // The model's box is one past the top block on each axis, because a block at
            // coordinate n fills n to n+1; blocks from x 100 to 147 fill 48 units.
            var fill = high - low + new System.Numerics.Vector3(1, 1, 1);
            if (baked.Baked.Low != System.Numerics.Vector3.Zero || baked.Baked.High != fill)
                return Say($"    the model fills {baked.Baked.Low}..{baked.Baked.High}, the blocks fill the box of {fill.X} x {fill.Y} x {fill.Z}");
            // An empty wall must bake to null and not throw, because Min and Max over no blocks
            // would throw on an empty sequence.
            return SceneRenderer.BakeWall(Array.Empty<(int, int)>(), Array.Empty<(int, int)>(), 0, 0, stepped, flat, style) is null
                ? true : Say("    a wall of no cells was baked into something");
        })
        + EditCheck("THE STAND-IN BOXES GIVE WAY TO A WALL'S MODEL (package RE): the wall tool's boxes are a range of the scene's faces; until the world pass says the baked model stands every face is drawn, and once it does only that wall's boxes are left out - every other face, before it, between and after, is drawn, and the scene's own list is not changed by the asking", () =>
        {
            var scene = new LandScene();
            var fill = new Vector4(0.5f, 0.5f, 0.5f, 1f);
            var next = 0;
            // Faces are laid one unit wide along x from next, so each face's A.X tells which one
            // it is; a wall owns exactly the run of faces laid with it.
            void Box(int count) => AddFaces(count, scene, ref next, fill);
            SceneWall Wall(string piece, int count) => AddWallOf(piece, count, scene, ref next, fill);
            Box(2);
            var first = Wall("one", 5);
            Box(1);
            var second = Wall("two", 4);
            Box(2);
            // With nothing standing FacesToDraw must hand back the scene's own list, not a copy.
            if (scene.Quads.Count != 14 || !ReferenceEquals(scene.FacesToDraw(), scene.Quads))
                return Say("    with no model standing the faces drawn are not the scene's own");
            first.Standing = true;
            var left = scene.FacesToDraw();
            // The first wall owns the faces at x 2 to 6; standing, those five go and all before
            // and after stay in order.
            if (left.Count != 9 || left.Any(q => q.A.X >= 2 && q.A.X < 7)
                || !left.Select(q => q.A.X).SequenceEqual([0f, 1f, 7, 8, 9, 10, 11, 12, 13]))
                return Say($"    with the first wall standing the faces drawn are {left.Count}: [{string.Join(", ", left.Select(q => q.A.X))}]");
            second.Standing = true;
            if (!scene.FacesToDraw().Select(q => q.A.X).SequenceEqual([0f, 1, 7, 12, 13]))
                return Say("    with both walls standing the faces drawn are not the loose ones");
            first.Standing = false;
            // Turning a wall off again must bring its faces back in their old places, showing the
            // scene's list was never changed.
            if (!scene.FacesToDraw().Select(q => q.A.X).SequenceEqual([0f, 1, 2, 3, 4, 5, 6, 7, 12, 13]))
                return Say("    a wall that stopped standing did not have its boxes back");
            scene.Clear();
            return scene.Walls.Count == 0 && scene.FacesToDraw().Count == 0
                ? true : Say("    a new frame's list kept walls or faces");
        });
}
