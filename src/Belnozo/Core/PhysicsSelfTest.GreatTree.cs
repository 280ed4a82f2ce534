using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest

{
    private sealed partial class clj
    {
        // Every mob pack, the boss and every interior chest of the great tree must stand where a
        // walk of the tree reaches.
        internal bool EveryBodyCanBeReached()
        {
            // A missing place or a place without a great tree fails the check before any walk is
            // tried.
            if (place == null || GreatBoughWhole(place) is not (var boughSd, var bbx, var bbz))
                return RiseSay("    no tree to walk");

            var reached = new HashSet<(int, int, int)>();
            // The walk fills the reached set with cells as (x, feet level, z) relative to the
            // tree's corner, and returns the feet level for each spot.
            var levels = FreeBuildingSelfTest.Walk(boughSd, reached);
            var missed = new List<string>();
            clm walk = default;
            walk.whole = (boughSd, bbx, bbz);
            walk.reached = reached;
            walk.missed = missed;
            // Packs with no mob and bosses with no boss are skipped, since nothing of theirs is
            // placed.
            foreach (var sp in place.Spawners.Where(s => s.Mob != null))
                mvo($"a {sp.Mob} pack", sp.X, sp.Z, sp.Rise, ref walk);
            foreach (var bs in place.Bosses.Where(b => b.Card != null))
                mvo("the boss", bs.X, bs.Z, bs.Rise, ref walk);
            foreach (var c in place.Chests.Where(c => c.InteriorBuilding != null))
            {
                // The chest's building is found by its index in the place's building list.
                var pb = place.Buildings[c.InteriorBuilding!.Value];
                var f = pb.Furniture.FirstOrDefault(f=>f.X==c.InteriorLocalX&&f.Z==c.InteriorLocalZ);
                // A chest whose local block holds no furniture has no level to stand on and counts
                // as missed.
                if (f == null) { missed.Add($"a {c.Asset} at ({c.InteriorLocalX},{c.InteriorLocalZ}) of building {c.InteriorBuilding!.Value} has no furniture to stand on"); continue; }
                // The level a body stands on over the piece, searched two cells round it.
                int level = (pb.Lift ?? 0) + f.Y + 1, tx = c.X - bbx, tz = c.Z - bbz;
                bool found = false;
                for (int dz = -2; dz <= 2 && !found; dz++)
                for (int dx = -2; dx <= 2 && !found; dx++)
                    found |= reached.Contains((tx + dx, level, tz + dz));
                // The message shows the floor as one below the standing level, so the number is
                // the piece's own course.
                if (!found) missed.Add($"a {c.Asset} at tree cell ({tx},{tz}) on floor {level - 1}: nobody can stand beside it");
            }
            foreach (var m in missed) Console.WriteLine("    " + m);
            // The level table is printed only on failure, sorted by course, so the cause of the
            // misses can be read.
            if (missed.Count > 0)
                Console.WriteLine("    levels reached (feet course: spots): " +
                    string.Join(" ", levels.OrderBy(kv => kv.Value).Select(kv => kv.Value + ": " + kv.Key)));
            return missed.Count == 0;
        }

        // Every piece of furniture rests on a floor, is not inside a wall, and does not overlap
        // another piece on the same floor; every interior chest has exactly its own piece.
        internal bool FurnitureRestsOnFloors()
        {
            if (place == null || GreatBoughWhole(place) is not (var boughPose, var bbx, var bbz))
                return RiseSay("    no tree to read");
            clo floors = default;
            // Floor and wall cells are read from the tree's own blocks, so the furniture is
            // measured against what the walk sees.
            floors.cells = StructureCells.Of(boughPose).Blocks;
            var missed = new List<string>();
            var overlap = new List<(int level, float x1, float x2, float z1, float z2, string what)>();
            int pieces = 0;
            foreach (var b in place.Buildings)
            {
                var d = StructureLibrary.Find(b.Structure);
                // Furniture coordinates are local to the anchored corner of the turned building,
                // not to its placement point.
                var (pnx, pnz, _, _) = StructureFeature.Anchor(b.X, b.Z, d.SizeX, d.SizeZ, b.Rotation);
                int bx = pnx - bbx, bz = pnz - bbz;
                int lift = b.Lift ?? 0;
                foreach (var fi in b.Furniture)
                {
                    pieces++;
                    string who = $"{fi.AssetId} at ({fi.X},{fi.Z}) y {fi.Y} of {b.Structure}";
                    var asset = BuildingDesign.ResolveAsset(fi.AssetId);
                    if (asset == null || asset.Cells.Count == 0)
                    {
                        missed.Add(who + ": no such piece");
                        continue;
                    }
                    // The piece's footprint and height in blocks, from its quarter-block cells,
                    // turned with its rotation.
                    float sx = (asset.Cells.Max(c=>c.X)-asset.Cells.Min(c=>c.X)+1)*.25f;
                    float sz = (asset.Cells.Max(c=>c.Z)-asset.Cells.Min(c=>c.Z)+1)*.25f;
                    // An odd rotation turns the piece a quarter, which swaps width and depth.
                    if ((fi.Rotation & 1) == 1) (sx, sz) = (sz, sx);
                    // A piece is at least one block tall; 5 cells high gives ceil(1.25) = 2
                    // blocks.
                    int tall = Math.Max(1, (int)MathF.Ceiling((asset.Cells.Max(c=>c.Y)+1)*.25f));
                    // The building placed in the tree at its lift, then the piece in it.
                    int walkX = bx + fi.X, levelY = lift + fi.Y, walkZ = bz + fi.Z;
                    // The centred rectangle over the floor cell.
                    float x1 = walkX + .5f - sx/2, x2 = walkX + .5f + sx/2;
                    float z1 = walkZ + .5f - sz/2, z2 = walkZ + .5f + sz/2;
                    float over = 0, inside = 0;
                    // Each block the rectangle touches contributes the area it shares with the
                    // rectangle.
                    for (int cx = (int)MathF.Floor(x1); cx < (int)MathF.Ceiling(x2); cx++)
                    for (int cz = (int)MathF.Floor(z1); cz < (int)MathF.Ceiling(z2); cz++)
                    {
                        float ox = MathF.Min(x2, cx + 1) - MathF.Max(x1, cx), oz = MathF.Min(z2, cz + 1) - MathF.Max(z1, cz);
                        if (ox <= 0 || oz <= 0) continue;
                        float a = ox * oz;
                        // Cells on the piece's own level count as floor under it.
                        if (mvp(cx, levelY, cz, ref floors)) over += a;
                        // Only up to three blocks above are tested for walls, and each floor cell
                        // is counted at most once.
                        for (int h = 1; h <= Math.Min(3, tall); h++)
                            if (mvp(cx, levelY + h, cz, ref floors)) { inside += a; break; }
                    }
                    // Up to 4% of the base may hang over the edge or reach into a wall.
                    float quarter=sx*sz;
                    // A 1.5 by 1.5 piece has a base of 2.25; more than 0.09 of it off the floor
                    // fails.
                    if (1-over/quarter>.04f) missed.Add($"{who}: {100f*(1-over/quarter):0}% of it hangs over the edge of its floor");
                    if (inside/quarter>.04f) missed.Add($"{who}: {100f*inside/quarter:0}% of it is inside a wall");
                    // Against the other furniture on the same floor.
                    foreach (var prev in overlap)
                        if (prev.level == levelY && MathF.Min(x2, prev.x2) - MathF.Max(x1, prev.x1) > .05f
                            && MathF.Min(z2, prev.z2) - MathF.Max(z1, prev.z1) > .05f)
                            missed.Add($"{who}: overlaps {prev.what}");
                    // Pieces from every building share one list, so overlaps across buildings on
                    // the same level are found too.
                    overlap.Add((levelY, x1, x2, z1, z2, who));
                }
            }
            foreach (var c in place.Chests.Where(c => c.InteriorBuilding != null))
            {
                var pb = place.Buildings[c.InteriorBuilding!.Value];
                var f = pb.Furniture.Where(f=>f.X==c.InteriorLocalX&&f.Z==c.InteriorLocalZ).ToList();
                // Exactly one piece must sit on the chest's block, and it must be the chest's own
                // asset.
                if (f.Count != 1 || f[0].AssetId != c.Asset)
                    missed.Add($"a {c.Asset} at ({c.InteriorLocalX},{c.InteriorLocalZ}) of {pb.Structure}: {f.Count} pieces on its block ({string.Join(", ", f.Select(f => f.AssetId))})");
            }
            // Only the first 24 problems are printed; the rest are only counted.
            foreach (var m in missed.Take(24)) Console.WriteLine("    " + m);
            if (missed.Count > 24) Console.WriteLine($"    ... and {missed.Count - 24} more");
            // Fewer than 60 pieces in all also fails, so a tree that lost most of its furniture
            // cannot pass.
            if (pieces < 60 || missed.Count != 0) return RiseSay($"    {pieces} pieces, {missed.Count} wrong");
            return true;
        }

        // The whole tree, through the exact `PoiPieces.AddBuilding` the bench draws it with,
        // measured by what it produces.
        internal bool BenchDrawsWholeTree()
        {
            if (place == null) return RiseSay("    no place");
            var ghost = new PoiPieces.GhostCache();
            // The factor is chosen for all the tree's buildings together against a budget of 16000
            // facets.
            int coarse = PoiPieces.CoarseFactor(ghost, place.Buildings.Select(b => b.Structure), 16000);
            if (coarse < 2 || coarse > 8)
                return RiseSay($"    the bench would draw the tree {coarse} cells to a block: a tree this size cannot be real voxels in the budget, and is never coarser than 8");
            var f = new FacetCounter();
            var per = new List<int>();
            foreach (var b in place.Buildings)
            {
                // Facets added by each building are the difference in the shared counter before
                // and after it.
                int at = f.Count;
                PoiPieces.AddBuilding(f, ghost, b.Structure, b.X, b.Z, b.Rotation, null, lift: b.Lift ?? 0, coarse: coarse);
                per.Add(f.Count - at);
            }
            Console.WriteLine($"    {coarse} cells to a block: {f.Count} facets, per building {string.Join(" ", per)}");
            // Under 300 facets for one building is read as drawn no finer than a box.
            if (per.Any(n => n < 300)) return RiseSay("    a building of the tree is drawn as little more than a box");
            // The limit checked is 20000, above the 16000 budget the factor was chosen for.
            if (f.Count > 20000)
                return RiseSay($"    {f.Count} facets: past the 16000 the bench allows the huge buildings");
            // The tree's top is the highest lift plus structure height among its buildings.
            float top = place.Buildings.Max(b => (b.Lift ?? 0) + StructureLibrary.Find(b.Structure).SizeY);
            // The drawing must reach close to the top of the tree.
            if (f.MaxY < top - 16) return RiseSay($"    the drawing reaches {f.MaxY} of the tree's {top} voxels");
            // And it must span the width of the tree.
            if (f.MinX > -40 || f.MaxX < 40)
                return RiseSay($"    the drawing spans x {f.MinX}..{f.MaxX}: not the whole width of the tree");
            // A cottage is not coarsened at all.
            return PoiPieces.CoarseFactor(new PoiPieces.GhostCache(), new[] { ChestTestStructure },
                16000)==1 || RiseSay("    a cottage is to be drawn in blocks");
        }

        // Each interior chest stands as high over the ground on the bench as it does in the world.
        internal bool ChestsStandAsInWorld()
        {
            if (place == null) return RiseSay("    no place");

            // Level ground at 100 everywhere.
            var terrain = new StepTerrain(1_000_000, 100, 100);
            // The feature is placed at 1000, 1000 on ground at 100, so the world height less 100
            // is the height over the ground.
            var f = new PoiFeature(place, 1000, 1000, 100, terrain)!;
            int chests = 0;
            foreach (var c in place.Chests.Where(c => c.InteriorBuilding != null))
            {
                float height = f.ChestWorld(c).Item2 - 100f;
                float onBench = PoiForgeScreen.InteriorChestBase(place, c);
                // World and bench heights must agree within a thousandth of a block.
                if (Math.Abs(height - onBench) > 1e-3f)
                    return RiseSay($"    a {c.Asset} of building {c.InteriorBuilding} stands {height} over the ground in the world and {onBench} on the bench");
                chests++;
            }

            // Every interior chest of the tree is counted.
            if (chests != 28) return RiseSay($"    {chests} chests checked, not 28");
            return true;
        }
    }
}
