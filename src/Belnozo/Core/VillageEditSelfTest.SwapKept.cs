using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public static partial class VillageEditSelfTest
{
    /// <summary>
    /// Holds one rectangle and answers whether an (X, Z) pair falls inside it.
    /// </summary>
    private sealed class OriginScope
    {
        /// <summary>
        /// The rectangle both tests run against; there is no constructor, so it must be set before
        /// either test is called.
        /// </summary>
        public RectI origin;

        /// <summary>
        /// Hands the pair's X and Z straight to the rectangle's Contains, reading the pair as a
        /// column position.
        /// </summary>
        internal bool ContainsColumn((int X, int Z) h) => origin.Contains(h.X, h.Z);

        /// <summary>
        /// Applies the same rectangle test as ContainsColumn, with the pair read as a cell.
        /// </summary>
        internal bool ContainsCell((int X, int Z) h) => origin.Contains(h.X, h.Z);
    }

    private sealed partial class Checks
    {
        /// <summary>
        /// A village swap, kept at real size. One wide cottage of the founding
        /// layout is taken down: the player's block in its lot is forgotten, a
        /// body in the footprint is set down clear of it, and the chunks beside
        /// the swap stay as they were. Then a small cottage is put up where a
        /// body stands on its coming wall, which is set down outside it. After
        /// each swap the chunks are what the generator makes for the village
        /// now, and taking the edit away brings the village back as it was drawn.
        /// </summary>
        internal bool SwapIsKept()
        {
            // Stands up a village from seed 4242 at index 0; a null result means no village was
            // found, and the check ends with that reason given through Say.
            VillageEditHarness.Standing? standing = VillageEditHarness.Stand(4242, Pinned, 0, null);
            if (standing is null)
            {
                return Say("    no village");
            }

            // The founding layout is the reference: the removal is built against it, and the last
            // step brings the village back to it.
            SettlementSite site = SiteOf(standing);
            SettlementLayout baseLayout = SettlementLayouts.BaseLayoutOf(site);
            // Takes the first building whose structure is "cottage_wide"; First throws if the
            // founding layout has none.
            SettlementLayoutBuilding gone = baseLayout.Buildings.First(IsWideCottage);

            using VoxelWorld world = new VoxelWorld((GL)null!, standing.Generator, 3);

            List<WorldFeature> plan = PlanOf(standing);
            // Links the layout entry to its placed feature by finding the structure whose Line
            // string is among the lines LinesOf gives for the building being taken down.
            StructureFeature cottage = plan.OfType<StructureFeature>().First(s => LinesOf(plan, site, gone).Contains(Line(s)));
            RectI footprint = cottage.Footprint;
            // The streaming point for every Pump below: over the footprint's centre column, four
            // blocks above the cottage's ground.
            Vector3 eye = new Vector3(footprint.CentreX + 0.5f, cottage.GroundY + 4f, footprint.CentreZ + 0.5f);
            // Widens the footprint by 112 to give the area that every snapshot covers, so that
            // chunks beside the swap are compared as well as those under it.
            RectI around = footprint.Expanded(112);
            // Collects features over a square reaching 200 blocks each way from the site into a
            // list that is dropped, so the only effect kept is whatever Collect leaves in the
            // planner.
            standing.Generator.Features.Collect(new RectI(site.X - 200, site.Z - 200, site.X + 200, site.Z + 200), new List<WorldFeature>());
            // Pump streams chunks in around the eye and reports false when the ground never
            // arrives.
            if (!Pump(world, eye))
            {
                return Say("    the ground round the cottage never came in");
            }

            // The wall position and its block type are remembered so that, after the removal, the
            // check can tell that this wall is gone.
            if (WallOf(world, cottage) is not { } wall)
            {
                return Say("    no wall of the cottage was found in the streamed world");
            }

            BlockType wallBlock = world.GetBlock(wall.Item1, wall.Item2, wall.Item3);
            int middleX = footprint.CentreX;
            int middleZ = footprint.CentreZ;
            // Looks for the ground top in the middle column, starting at two above the cottage's
            // ground, to find the height the body stands at.
            if (StoryFooting.GroundTop(world, middleX, middleZ, cottage.GroundY + 2) is not { } floor)
            {
                return Say("    no floor under the cottage's middle");
            }

            // The body stands on the floor at the footprint's centre, so it must be inside the
            // area the swap changes.
            Vector3 body = new Vector3(middleX + 0.5f, floor, middleZ + 0.5f);
            // The player's block goes two in from the footprint's low corner and three above
            // ground, inside the lot, so the commit should forget its override.
            int placedX = footprint.MinX + 2;
            int placedZ = footprint.MinZ + 2;
            int placedY = cottage.GroundY + 3;
            world.SetBlock(placedX, placedY, placedZ, BlockType.Plank);
            if (!world.OverrideAt(placedX, placedY, placedZ).HasValue)
            {
                return Say("    the player's block was not recorded");
            }

            // Snapshot keys block arrays by chunk position (a chunk is 32 blocks across), and it
            // is taken before any edit so the undo can be compared with it.
            var before = Snapshot(world, around, cottage.GroundY);
            VillageEdit edit = VillageEdit.Against(baseLayout, site.X, site.Z, 0);
            // Removes a fresh Building made with the same structure, position and rotation as the
            // founding cottage.
            edit.Removed = new List<SettlementLayoutBuilding> { Building(gone.Structure, gone.X, gone.Z, gone.Rotation) };
            // The removal must be exactly one building gone and none come; anything else means the
            // edit did not reach the cottage alone.
            VillageSwap? removal = VillageWorks.Prepare(standing.Generator, site.X, site.Z, edit);
            if (removal == null || removal.Gone.Count != 1 || removal.Came.Count != 0)
            {
                return Say("    taking the cottage down is not a swap of one building gone");
            }

            // Changing gives the rectangles the swap rebuilds; InsideAny tests a body's position
            // against all of them.
            IReadOnlyList<RectI> changing = VillageWorks.Changing(removal);
            if (!VillageWorks.InsideAny(body, changing))
            {
                return Say("    the body is not in the changing footprint");
            }

            // Both probes sit on the footprint's centre row east of it. With MaxX 100 the doorstep
            // is at x 106.5, which must be inside the re-graded ground, and wellClear is at x
            // 113.5, which must be outside.
            Vector3 doorstep = new Vector3(footprint.MaxX + 1 + 5 + 0.5f, floor, footprint.CentreZ + 0.5f);
            Vector3 wellClear = new Vector3(footprint.MaxX + 1 + 10 + 2 + 0.5f, floor, footprint.CentreZ + 0.5f);
            if (!VillageWorks.InsideAny(doorstep, changing))
            {
                return Say("    a body on the doorstep of the building taken down, inside the ground its doorstep re-grades, is not set down");
            }

            if (VillageWorks.InsideAny(wellClear, changing))
            {
                return Say("    a body well clear of the building taken down is set down");
            }

            // SetDownSpot looks for a place for a body of player size outside the changing
            // rectangles; the spot is then checked to be outside them and clear.
            if (VillageWorks.SetDownSpot(world, body, Player.Width, Player.Height, changing) is not { } spot)
            {
                return Say("    nowhere to set the body down");
            }

            if (VillageWorks.InsideAny(spot, changing) || !StoryFooting.StandsClear(world, spot, Player.Width, Player.Height))
            {
                return Say($"    the body is set down at {spot}, inside the footprint or not clear");
            }

            // Commit applies the removal. Done reports how many overrides it forgot, how many
            // columns it asked to be remade, and the area of those columns.
            VillageWorks.Done removed = VillageWorks.Commit(world, removal, null, null);
            // At least one override must be forgotten, and the plank's override in particular must
            // be gone.
            if (removed.Forgotten < 1 || world.OverrideAt(placedX, placedY, placedZ).HasValue)
            {
                return Say("    the player's block in the footprint was not forgotten");
            }

            if (removed.Columns < 1 || !removed.Area.HasValue)
            {
                return Say("    no ground was asked to be made again");
            }

            // The commit asks for ground to be made again, so the world is pumped before anything
            // is read back.
            if (!Pump(world, eye))
            {
                return Say("    the ground never came back in after the cottage came down");
            }

            // The wall counts as still standing only if its block is solid and of the same type as
            // before; a solid block of another type passes.
            if (Blocks.IsSolid(world.GetBlock(wall.Item1, wall.Item2, wall.Item3)) && world.GetBlock(wall.Item1, wall.Item2, wall.Item3) == wallBlock)
            {
                return Say("    the cottage's wall still stands");
            }

            // Three above ground at the middle column lies inside the old cottage's walls, so it
            // must now be open.
            if (Blocks.IsSolid(world.GetBlock(middleX, cottage.GroundY + 3, middleZ)))
            {
                return Say("    the lot is not open where the cottage was");
            }

            var afterRemoval = Snapshot(world, around, cottage.GroundY);
            // Fresh returns the first snapshotted chunk that differs from what the generator now
            // makes, or null when every chunk matches.
            if (Fresh(standing.Generator, afterRemoval) is { } staleAfterRemoval)
            {
                return Say($"    the chunk {staleAfterRemoval} is not what the generator makes for the village now");
            }

            int same = 0;
            int changed = 0;
            // Compares chunks beside the swap: any chunk missing from either snapshot is skipped,
            // and so is any chunk near a swap area.
            foreach (var (pos, blocks) in before)
            {
                if (!afterRemoval.TryGetValue(pos, out var now))
                {
                    continue;
                }

                // Chunk position (3, -2) covers x 96 to 127 and z -64 to -33.
                RectI column = new RectI(pos.X * 32, pos.Z * 32, pos.X * 32 + 32 - 1, pos.Z * 32 + 32 - 1);
                // Growing each swap area by 32 leaves a one-chunk margin, so chunks whose edges
                // were re-graded do not count as changed.
                if (removal.Areas.Any(a => a.Expanded(32).Overlaps(column)))
                {
                    continue;
                }

                if (blocks.AsSpan().SequenceEqual(now))
                {
                    same++;
                }
                else
                {
                    changed++;
                }
            }

            // At least 20 chunks must be compared and found equal, and none may differ.
            if (same < 20 || changed != 0)
            {
                return Say($"    the columns beside the swap: {same} the same, {changed} changed");
            }

            // The copy keeps the removal, so the small cottage is added on top of the empty lot.
            VillageEdit addition = edit.Copy();
            VillageSwap? trial = null;
            // Pulls the old offset toward the site's centre until the trial yields exactly one new
            // building: for an offset of (40, -20), a scale of 0.85 gives (34, -17). If no scale
            // works, trial keeps the last attempt and the check below fails.
            foreach (float scale in new[] { 1f, 0.85f, 0.7f, 0.55f, 0.4f })
            {
                addition.Added = new List<SettlementLayoutBuilding>
                {
                    Building("cottage_small", (int)MathF.Round(gone.X * scale), (int)MathF.Round(gone.Z * scale), 1)
                };
                trial = standing.Generator.Features.PlanTrial(site.X, site.Z, addition);
                if (trial?.Came is { Count: 1 })
                {
                    break;
                }
            }

            if (trial == null || trial.Came.Count != 1)
            {
                return Say("    putting a cottage up is not a swap of one building come");
            }

            RectI trialFootprint = trial.Came[0];
            // The new cottage is the "cottage_small" feature in the trial's plan whose footprint
            // equals the one rectangle that came.
            StructureFeature newCottage = trial.Standing.OfType<StructureFeature>().First(s => s.Name == "cottage_small" && s.Footprint == trialFootprint);
            // WallColumnOf gives the x and z of a column where the new cottage has a wall at body
            // height.
            if (WallColumnOf(newCottage) is not { } wallColumn)
            {
                return Say("    the new cottage has no wall at body height");
            }

            if (StoryFooting.GroundTop(world, wallColumn.Item1, wallColumn.Item2, newCottage.GroundY + 1) is not { } wallGround)
            {
                return Say("    no ground where the new cottage's wall will stand");
            }

            Vector3 onWall = new Vector3(wallColumn.Item1 + 0.5f, wallGround, wallColumn.Item2 + 0.5f);
            // The body must stand clear on the wall's column before the build; otherwise the
            // embedded check after the commit would prove nothing.
            if (!StoryFooting.StandsClear(world, onWall, Player.Width, Player.Height))
            {
                return Say("    the body is not clear where the new wall will stand");
            }

            // A second player block, one in from the new footprint's low corner, must be forgotten
            // by this commit too.
            int newX = trialFootprint.MinX + 1;
            int newZ = trialFootprint.MinZ + 1;
            int newY = newCottage.GroundY + 3;
            world.SetBlock(newX, newY, newZ, BlockType.Plank);
            VillageSwap? putUp = VillageWorks.Prepare(standing.Generator, site.X, site.Z, addition);
            if (putUp == null || putUp.Came.Count != 1)
            {
                return Say("    putting the cottage up is not a swap");
            }

            IReadOnlyList<RectI> changingUp = VillageWorks.Changing(putUp);
            if (!VillageWorks.InsideAny(onWall, changingUp))
            {
                return Say("    the body on the wall is not in the changing footprint");
            }

            // The set-down must find a spot, and that spot must lie outside every rectangle this
            // swap changes.
            if (VillageWorks.SetDownSpot(world, onWall, Player.Width, Player.Height, changingUp) is not { } setDown || VillageWorks.InsideAny(setDown, changingUp))
            {
                return Say("    the body cannot be set down outside the new cottage");
            }

            VillageWorks.Done putUpDone = VillageWorks.Commit(world, putUp, null, null);
            if (putUpDone.Forgotten < 1 || world.OverrideAt(newX, newY, newZ).HasValue)
            {
                return Say("    the player's block in the new footprint was not forgotten");
            }

            if (!Pump(world, eye))
            {
                return Say("    the ground never came in after the cottage went up");
            }

            // Once the new wall is built, the body's old place must no longer stand clear, which
            // shows the set-down was needed.
            if (StoryFooting.StandsClear(world, onWall, Player.Width, Player.Height))
            {
                return Say("    FLOOR: the body is not embedded in the new wall, so the set-down proved nothing");
            }

            if (!StoryFooting.StandsClear(world, setDown, Player.Width, Player.Height))
            {
                return Say("    the body set down is embedded");
            }

            var afterPutUp = Snapshot(world, around, cottage.GroundY);
            if (Fresh(standing.Generator, afterPutUp) is { } staleAfterPutUp)
            {
                return Say($"    the chunk {staleAfterPutUp} is not what the generator makes for the village now");
            }

            // Counts solid blocks over five layers above the new cottage's ground, from two to six
            // up. A 7 by 7 footprint gives 245 cells, and at least 50 must be solid.
            int solid = 0;
            RectI cameArea = putUp.Came[0];
            for (int z = cameArea.MinZ; z <= cameArea.MaxZ; z++)
            {
                for (int x = cameArea.MinX; x <= cameArea.MaxX; x++)
                {
                    for (int y = newCottage.GroundY + 2; y <= newCottage.GroundY + 6; y++)
                    {
                        if (Blocks.IsSolid(world.GetBlock(x, y, z)))
                        {
                            solid++;
                        }
                    }
                }
            }

            if (solid < 50)
            {
                return Say($"    only {solid} solid blocks stand where the new cottage was put up");
            }

            // A null edit prepares the swap back to the layout as drawn.
            VillageSwap? undo = VillageWorks.Prepare(standing.Generator, site.X, site.Z, null);
            if (undo == null)
            {
                return Say("    taking the edit away is not a swap");
            }

            // The Done result is not read here; the chunk comparison below is the test.
            VillageWorks.Commit(world, undo, null, null);
            if (!Pump(world, eye))
            {
                return Say("    the ground never came back in after the edit was taken away");
            }

            var afterUndo = Snapshot(world, around, cottage.GroundY);
            // compared counts chunks present in both snapshots; differing counts changed chunks,
            // except the chunk that held the first player block.
            int differing = 0;
            int compared = 0;
            foreach (var (pos, blocks) in before)
            {
                if (!afterUndo.TryGetValue(pos, out var now))
                {
                    continue;
                }

                compared++;
                if (blocks.AsSpan().SequenceEqual(now))
                {
                    continue;
                }

                // A chunk is excused only when placedX and placedZ both fall inside its 32-block
                // span: with placedX 70, chunk X 2, covering 64 to 95, is excused.
                if (pos.X * 32 > placedX || placedX >= (pos.X + 1) * 32 || pos.Z * 32 > placedZ || placedZ >= (pos.Z + 1) * 32)
                {
                    differing++;
                }
            }

            // && binds tighter than ||, so the check passes when more than 30 chunks were compared
            // and none differ; otherwise Say's result is returned.
            return compared > 30 && differing == 0 || Say($"    {differing} of {compared} chunks of the village are not as they were drawn after the edit was taken away");
        }

        internal bool IsWideCottage(SettlementLayoutBuilding b) => b.Structure == "cottage_wide";

        /// <summary>
        /// A village in a ring without a wright gets its garage only once a
        /// tier with one is bought for it: the planned village then holds the
        /// garage and moves no neighbour, the swap adds just the garage, and
        /// with the bought tiers cleared the village is the ring's again.
        /// </summary>
        internal bool MayorTiersCommitments()
        {
            // The finally clears the installed tiers on every exit, early returns and exceptions
            // included, so no other check sees a bought tier.
            try
            {
                IReadOnlyList<int> ladder = VillageTiers.Ladder;
                // FirstOrDefault and LastOrDefault yield 0 when no tier qualifies, so a 0 for
                // either value is read as not found.
                int bare = ladder.FirstOrDefault(tier => !RingGear.WrightAppears(tier));
                int bought = ladder.LastOrDefault(tier => RingGear.WrightAppears(tier));
                if (bare == 0 || bought == 0)
                {
                    return Say("    FLOOR: the ring book has no tier without a wright, or none with (" + string.Join(",", ladder) + ")");
                }

                VillageEditHarness.Standing? standing = null;
                // Tries seeds in turn, with indexes 0 to 2 for each, until a village lies in a
                // ring of the bare tier; after a find, the inner condition stops any further Stand
                // calls.
                foreach (int seed in new[] { 4242, 20260821, 29694, 1, 2, 3, 5, 7 })
                {
                    for (int index = 0; index < 3 && standing is null; index++)
                    {
                        VillageEditHarness.Standing? candidate = VillageEditHarness.Stand(seed, "village-layout-1-2", index, null);
                        if (candidate is not null && WorldRings.TierAt(candidate.Site.X, candidate.Site.Z) == bare)
                        {
                            standing = candidate;
                        }
                    }
                }

                if (standing is null)
                {
                    return Say($"    FLOOR: no village in a tier-{bare} ring was found to plant the garage in");
                }

                SettlementSite site = SiteOf(standing);
                // The layout must hold a garage even though the ring keeps it out of the plan, or
                // the purchase would have nothing to bring in.
                if (!SettlementLayouts.LayoutOf(site).Buildings.Any(b => b.Structure == "engineers_garage"))
                {
                    return Say("    the layout has no garage");
                }

                List<WorldFeature> before = PlanOf(standing);
                if (before.OfType<StructureFeature>().Any(s => s.Name == "engineers_garage"))
                {
                    return Say($"    the garage stands in a ring (tier {bare}) that has no wright");
                }

                // Collects at the single point of the site so that the village's cell is planned
                // before the tier changes.
                standing.Generator.Features.Collect(new RectI(site.X, site.Z, site.X, site.Z), new List<WorldFeature>());
                if (!standing.Generator.Features.IsPlanned(FeaturePlanner.CellOf(site.X), FeaturePlanner.CellOf(site.Z)))
                {
                    return Say("    the village's cell is not planned");
                }

                // Installs a tier map that gives only this site the bought tier.
                VillageTiers.Install(new Dictionary<(int, int), int> { [(site.X, site.Z)] = bought });
                if (VillageTiers.Of(site.X, site.Z) != bought)
                {
                    return Say("    the tier bought is not the village's");
                }

                List<WorldFeature> after = PlanOf(standing);
                if (after.OfType<StructureFeature>().Count(s => s.Name == "engineers_garage") != 1)
                {
                    return Say("    the garage is not planned in a village whose mayor raised its tier");
                }

                List<string> beforeLines = Lines(before);
                List<string> afterLines = Lines(after);
                List<string> added = afterLines.Except(beforeLines).ToList();
                // Exactly one new line, naming the garage, and every old line still present means
                // that no neighbour was moved or replaced.
                if (added.Count != 1 || !added[0].StartsWith("engineers_garage@", StringComparison.Ordinal) || !beforeLines.All(afterLines.Contains))
                {
                    return Say("    the garage moved a neighbour: " + string.Join(" ; ", added) + " / " + string.Join(" ; ", beforeLines.Except(afterLines)));
                }

                // The replacement must be exactly one building come, with none gone and none
                // moved.
                VillageSwap? swap = standing.Generator.Features.PlanReplacement(site.X, site.Z);
                if (swap == null || swap.Came.Count != 1 || swap.Gone.Count != 0 || swap.Moved.Count != 0)
                {
                    return Say($"    the swap for a tier bought is {swap?.Came.Count} came, {swap?.Gone.Count} gone, {swap?.Moved.Count} moved");
                }

                if (!standing.Generator.Features.ReplaceVillage(swap).HasValue)
                {
                    return Say("    the swap for a tier bought was not committed");
                }

                // Collects over the 200-block square after the commit to check that the garage is
                // now in the planned world.
                List<WorldFeature> planted = new List<WorldFeature>();
                standing.Generator.Features.Collect(new RectI(site.X - 200, site.Z - 200, site.X + 200, site.Z + 200), planted);
                if (!planted.OfType<StructureFeature>().Any(s => s.Name == "engineers_garage"))
                {
                    return Say("    the garage is not in the planned world after the swap");
                }

                // With nothing bought, the tier must fall back to the ring's bare tier and the
                // plan must drop the garage.
                VillageTiers.Clear();
                if (VillageTiers.Of(site.X, site.Z) != bare || PlanOf(standing).OfType<StructureFeature>().Any(s => s.Name == "engineers_garage"))
                {
                    return Say("    with nothing bought the village is not the ring's");
                }

                return true;
            }
            finally
            {
                VillageTiers.Clear();
            }
        }
    }

    private sealed partial class SettlementScope
    {
        /// <summary>
        /// The site that envelope tests are made against; cell offsets are relative to its X and Z.
        /// </summary>
        public SettlementSite plain;

        /// <summary>
        /// The founding layout, used to tell roads that were already drawn from new ones.
        /// </summary>
        public SettlementLayout baseLayout;

        /// <summary>
        /// The current layout, whose roads IsNotRoad checks.
        /// </summary>
        public SettlementLayout layout;

        public List<SettlementLayoutCell> cells;

        /// <summary>
        /// Builds the building's footprint from the site, the building and its structure found in
        /// the library, then asks the envelope whether it admits that footprint.
        /// </summary>
        internal bool AdmitsBuilding(SettlementLayoutBuilding b) => VillageEnvelope.AdmitsBuilding(plain, VillageEnvelope.FootprintOf(plain, b, StructureLibrary.Find(b.Structure)));

        /// <summary>
        /// Converts the cell's offset to world coordinates by adding the site's X and Z before the
        /// envelope test.
        /// </summary>
        internal bool AdmitsStreet(SettlementLayoutCell c) => VillageEnvelope.AdmitsStreet(plain, plain.X + c.X, plain.Z + c.Z);

        /// <summary>
        /// A cell counts as a base road when a founding road has the same X and Z offset.
        /// </summary>
        internal bool IsBaseRoad(SettlementLayoutCell c) => baseLayout.Roads.Any(r => r.X == c.X && r.Z == c.Z);

        /// <summary>
        /// A street outside the envelope that the founding layout did not already have.
        /// </summary>
        internal bool IsNewOutsideStreet(SettlementLayoutCell c) => !AdmitsStreet(c) && !IsBaseRoad(c);

        internal bool IsOutsideStreet(SettlementLayoutCell c) => !AdmitsStreet(c);

        internal bool IsNotRoad(SettlementLayoutCell c) => !layout.Roads.Any(r => r.X == c.X && r.Z == c.Z);
    }
}
