/*
 * Adds three self-test checks to the partial HomesteadSelfTest class; each one reports its first
 * failure through Say and returns true when every check passes, and a "FLOOR" message means the
 * fixture could not exercise the case at all. The first check reads a square with
 * HomesteadPlacement.TillableIn, compares every column with the generator's standable predicate,
 * and has JudgePlots re-check the runs. The other two commit claim records in sequence through
 * HomesteadWorks into a VoxelWorld and take RoadsGround snapshots between commits. RoadsDiffer on
 * two snapshots gives the chunk columns that changed, and that set must lie inside the columns the
 * commit says it remade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The tool's tilled field over the fixture world's dry square with the most unstandable
    /// columns, checked column by column against the generator and judged again by the office.
    /// The same is then done for twenty dry squares.
    /// </summary>
    /// <returns>Says when the tool and the generator or the office disagree.</returns>
    internal static bool TestTillableSquare()
    {
        var world = EngineWorld();
        // The same predicate picks the square, feeds the placement context and serves as the
        // reference in the column check, so the tool and the check judge standing the same way.
        var standable = HomesteadPlacement.StandableOn(world);
        var rules = ClaimBook;
        int span = rules.Span;
        (SquareKey Square, int Unstandable) wettest = default;
        int fewest = int.MaxValue;
        foreach (var square in DrySquares(world))
        {
            int unstandable = 0;
            // Only every fourth column on each axis is sampled here, so a square whose wet columns
            // all fall between samples counts as fully standable.
            for (int dz = 0; dz < span; dz += 4)
            {
                for (int dx = 0; dx < span; dx += 4)
                {
                    if (!standable(square.MinX + dx, square.MinZ + dz))
                    {
                        unstandable++;
                    }
                }
            }
            if (unstandable > wettest.Unstandable)
            {
                wettest = (square, unstandable);
            }
            fewest = Math.Min(fewest, unstandable);
        }
        Console.WriteLine($"    (of {DrySquares(world).Length} dry squares the driest has {fewest} of {span / 4 * (span / 4)} sampled columns unstandable)");
        // If no sampled column in any dry square is unstandable, the tool would have nothing to
        // leave bare, and the comparison below could not catch a tool that tills everything.
        if (wettest.Unstandable == 0)
        {
            return Say("    FLOOR: none of the fixture world's dry squares holds a wet or unstandable column");
        }
        // The record is founded at the square's minimum corner, with no plots and only lattice
        // square (0, 0). The desk is set to (-60, -60), and the count check below expects no
        // columns under buildings.
        var record = PlotsRecAt(wettest.Square.MinX, wettest.Square.MinZ, [], [new Lattice(0, 0)]);
        record.Desk = new DeskSpot { X = -60, Z = -60 };
        // The index is built from an empty plan, so the square is read as if nothing were placed
        // on it yet.
        var index = HomesteadPlacement.IndexOf(new PlacementContext { Record = record, Rules = rules, Standable = standable }, new HomesteadPlan());
        // The rectangle is inclusive on both ends, so it covers exactly span × span columns.
        var area = new RectI(wettest.Square.MinX, wettest.Square.MinZ, wettest.Square.MinX + span - 1, wettest.Square.MinZ + span - 1);
        var clock = Stopwatch.StartNew();
        // TillableIn gives null for an area too big to read, and this test turns that into an
        // exception instead of a failure message.
        var till = HomesteadPlacement.TillableIn(index, area) ?? throw new InvalidOperationException("a square was too big to read");
        long readMs = clock.ElapsedMilliseconds;
        var tilled = new HashSet<(int, int)>();
        foreach (var run in till.Runs)
        {
            for (int step = 0; step < run.Len; step++)
            {
                // Runs hold coordinates relative to the founder. For example, with FounderX 320,
                // X0 5 and Len 3, the run tills x = 325, 326 and 327 on row FounderZ + Z.
                tilled.Add((record.FounderX + run.X0 + step, record.FounderZ + run.Z));
            }
        }
        int standableCount = 0;
        for (int z = area.MinZ; z <= area.MaxZ; z++)
        {
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                bool canStand = standable(x, z);
                if (canStand)
                {
                    standableCount++;
                }
                // A mismatch in either direction fails: a standable column left bare, or an
                // unstandable column tilled.
                if (canStand != tilled.Contains((x, z)))
                {
                    return Say($"    the column ({x}, {z}) is {(canStand ? "standable" : "not standable")} by the generator and {(tilled.Contains((x, z)) ? "tilled" : "bare")} by the tool");
                }
            }
        }
        // The tool's counts must split the square exactly into tilled and wet columns. For
        // example, with a span of 64 and 4000 standable columns, Tilled must be 4000 and Wet 96,
        // and every other category must be zero.
        if (till.Tilled != standableCount || till.Wet != span * span - standableCount || till.OffTheLand != 0 || till.UnderBuildings != 0 || till.NearStrokes != 0)
        {
            return Say($"    {till.Tilled} tilled and {till.Wet} wet, the generator has {standableCount} standable of {span * span}");
        }
        // The runs are passed through RunSet.FromRuns with zero offsets and handed to the office
        // as plots. JudgePlots reads them against the same index, and any refusal names its words
        // and the run index.
        var plan = new HomesteadPlan { Plots = RunSet.FromRuns(till.Runs, 0, 0).Runs.ToList() };
        clock.Restart();
        var failure = HomesteadPlacement.JudgePlots(index, plan);
        long judgeMs = clock.ElapsedMilliseconds;
        if (failure is not null)
        {
            return Say($"    the office refused the field the tool made of a real square: {failure.Words} (run {failure.Index})");
        }
        Console.WriteLine($"    (a whole square of the fixture world at {record.FounderX}, {record.FounderZ}: {till.Tilled:N0} columns tilled in {plan.Plots.Count} runs, {till.Wet:N0} left bare as wet or unstandable; read in {readMs} ms, judged again by the office in {judgeMs} ms)");
        // These totals add up elapsed milliseconds and tilled columns over the squares taken
        // below, for the summary line only.
        long readAll = 0L;
        long judgeAll = 0L;
        long tilledAll = 0L;
        foreach (var square in DrySquares(world).Take(20))
        {
            // Each square gets its own record and index, because the runs read from a square are
            // relative to that record's founder.
            var squareRecord = PlotsRecAt(square.MinX, square.MinZ, [], [new Lattice(0, 0)]);
            squareRecord.Desk = new DeskSpot { X = -60, Z = -60 };
            var squareIndex = HomesteadPlacement.IndexOf(new PlacementContext { Record = squareRecord, Rules = rules, Standable = standable }, new HomesteadPlan());
            clock.Restart();
            var squareTill = HomesteadPlacement.TillableIn(squareIndex, new RectI(square.MinX, square.MinZ, square.MinX + span - 1, square.MinZ + span - 1)) ?? throw new InvalidOperationException("a square was too big to read");
            readAll += clock.ElapsedMilliseconds;
            var squarePlan = new HomesteadPlan { Plots = RunSet.FromRuns(squareTill.Runs, 0, 0).Runs.ToList() };
            clock.Restart();
            var refused = HomesteadPlacement.JudgePlots(squareIndex, squarePlan);
            judgeAll += clock.ElapsedMilliseconds;
            if (refused is not null)
            {
                return Say($"    the office refused the field the tool made of the real square at {square.MinX}, {square.MinZ}: {refused.Words} (run {refused.Index})");
            }
            tilledAll += squareTill.Tilled;
        }
        // The printed line is PlotCellLimit for these rules, shown next to the totals for
        // comparison only.
        Console.WriteLine($"    (twenty real squares of the fixture world, {tilledAll:N0} columns tilled: read in {readAll} ms, judged again by the office in {judgeAll} ms - the line is {HomesteadPlacement.PlotCellLimit(rules):N0} columns)");
        return true;
    }

    /// <summary>
    /// A road painted on the homestead, a spur added to it and the road taken up again:
    /// each commit must remake every chunk column whose ground changed, the spur far fewer
    /// than the whole road, and taking the road up must give back the ground as it stood.
    /// </summary>
    /// <returns>Says when a commit leaves changed ground unmade or the ground does not come back.</returns>
    internal static bool TestHomesteadWork()
    {
        // The commits below change what RoadsGround reads from this generator, so each snapshot
        // taken after a commit shows that commit's effect.
        var (fx, fz) = EngineSpot();
        var generator = FreshEngineWorld();
        int span = HomesteadBook.Current.Span;
        // The voxel world is disposed when the method returns, on every path.
        using var voxels = new VoxelWorld(null!, generator, 1);
        // The snapshot area reaches 64 columns past the claim on every side, so ground changed
        // outside the border still shows up in the diffs.
        var reach = new RectI(fx - 64, fz - 64, fx + span - 1 + 64, fz + span - 1 + 64);
        var clock = Stopwatch.StartNew();
        var claim = Rec(fx, fz);
        // The bare claim is committed first, so the baseline snapshot already includes the
        // homestead without roads.
        var claimDone = HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, claim, null), null, null, null);
        var standing = RoadsGround(generator, reach, true, 16, 48);
        // The road runs from (4, 100) to (span - 5, 100) relative to the founder, which is the
        // same line rebuilt as roadLine below.
        var road = Rec(fx, fz, (4, 100, span - 5, 100, 3));
        var roadDone = HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, road, null), null, null, null);
        var roadGround = RoadsGround(generator, reach, true, 16, 48);
        var roadChanged = RoadsDiffer(standing, roadGround);
        if (roadChanged.Count == 0)
        {
            return Say("    FLOOR: the road painted changes no chunk column - nothing to prove");
        }
        // ColumnsOf maps the commit's Ground rectangles to chunk columns, with no margin here.
        // Every changed column must be among them.
        if (!roadChanged.IsSubsetOf(ColumnsOf(roadDone.Ground, 0)))
        {
            return Say($"    the road painted changes {roadChanged.Except(ColumnsOf(roadDone.Ground, 0)).Count()} chunk columns its commit does not make again (of {roadChanged.Count})");
        }
        // The spur keeps the same road and adds a segment at x = span - 20 from z = 100 to 110.
        var spur = Rec(fx, fz, (4, 100, span - 5, 100, 3), (span - 20, 100, span - 20, 110, 3));
        var spurDone = HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, spur, null), null, null, null);
        var spurGround = RoadsGround(generator, reach, true, 16, 48);
        // This diff is taken against the road snapshot, not the baseline, so only the spur's
        // changes are counted.
        var spurChanged = RoadsDiffer(roadGround, spurGround);
        if (spurChanged.Count == 0)
        {
            return Say("    FLOOR: the spur changes no chunk column - nothing to prove");
        }
        if (!spurChanged.IsSubsetOf(ColumnsOf(spurDone.Ground, 0)))
        {
            return Say($"    the spur changes {spurChanged.Except(ColumnsOf(spurDone.Ground, 0)).Count()} chunk columns its commit does not make again (of {spurChanged.Count})");
        }
        var roadLine = new RectI(fx + 4, fz + 100, fx + span - 5, fz + 100);
        // This is the chunk-column count of the road line grown by 4, with a margin of 32. The
        // spur must remake fewer than half of it: for a count of 20, at most 9.
        int wholeRoad = ColumnsOf([roadLine.Expanded(4)], 32).Count;
        if (spurDone.Columns >= wholeRoad / 2)
        {
            return Say($"    a spur of ten cells remakes {spurDone.Columns} chunk columns; the whole road's is {wholeRoad}");
        }
        // Committing the bare claim again takes up both the road and the spur.
        var upDone = HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, claim, null), null, null, null);
        var upGround = RoadsGround(generator, reach, true, 16, 48);
        var upChanged = RoadsDiffer(spurGround, upGround);
        if (!upChanged.IsSubsetOf(ColumnsOf(upDone.Ground, 0)))
        {
            return Say($"    taking the road up changes {upChanged.Except(ColumnsOf(upDone.Ground, 0)).Count()} chunk columns its commit does not make again");
        }
        var differ = upGround.Where(p => !p.Value.Equals(standing[p.Key])).Select(p => p.Key).ToList();
        Console.WriteLine($"    (made again, chunk columns: claim {claimDone.Columns}, road {roadDone.Columns} of {roadChanged.Count} changed, spur {spurDone.Columns} of {spurChanged.Count} changed (the whole road would be {wholeRoad}), road up {upDone.Columns}; {clock.Elapsed.TotalSeconds:0.0} s)");
        // The short circuit means differ[0] is read only when at least one column differs.
        return differ.Count == 0 || Say($"    {differ.Count} columns differ from the homestead before the road after it is taken up (first {differ[0]})");
    }

    /// <summary>
    /// A square added right beside a road along the shared edge: the value diff must name
    /// every column the road's shoulder shapes differently and nothing outside the band the
    /// shoulder and its trees reach, a square far from any road must change nothing, and the
    /// commits that add and give up the square must remake only the band's chunk columns.
    /// </summary>
    /// <returns>Says when the diff reads wrong or the ground says otherwise.</returns>
    internal static bool TestHomesteadWorkPreround()
    {
        var (fx, fz) = EngineSpot();
        var generator = FreshEngineWorld();
        int span = HomesteadBook.Current.Span;
        // Both road segments lie at x = span - 3, three columns inside the edge shared with the
        // added square. They stop short of the square's ends in z.
        var beside = Rec(fx, fz, (span - 3, 20, span - 3, 80, 5), (span - 3, 110, span - 3, span - 21, 3));
        var far = Rec(fx, fz, (4, 100, span - 12, 100, 3));
        // The band straddles the shared edge at x = span, running from four columns inside it to
        // five past it, and in z from 12 to span - 14 relative to the founder.
        var band = new RectI(fx + span - 4, fz + 12, fx + span + 5, fz + span - 14);
        var plan = HomesteadPlanner.Plan(beside, generator, ShippedPlans.Instance, false);
        // The value diff compares the plan without the second square with the plan that has it.
        // Changes, Areas, Gone and Came are checked in turn below.
        var swap = FeatureSwap.Diff(plan, HomesteadPlanner.Plan(WithSecondSquare(beside), generator, ShippedPlans.Instance, false));
        if (!swap.Changes || swap.Areas.Count == 0)
        {
            return Say("    FLOOR: a square added beside a road at the shared edge changes no ground in the value diff - the shoulder the road lets into the new square would stay unmade");
        }
        // A rectangle counts as inside the band only when both of its corners are.
        if (swap.Areas.Any(area => !band.Contains(area.MinX, area.MinZ) || !band.Contains(area.MaxX, area.MaxZ)))
        {
            return Say($"    the square added beside the road changes {string.Join(" ", swap.Areas)}, more than the band {band} the shoulder and its trees reach");
        }
        // Ground may change here, but nothing may appear in or drop out of the Gone and Came
        // lists.
        if (swap.Gone.Count + swap.Came.Count != 0)
        {
            return Say("    a square added beside a road moves a solid thing");
        }
        var road = RoadOf(beside, generator);
        var roadWithSquare = RoadOf(WithSecondSquare(beside), generator);
        int shaped = 0;
        int shoulder = 0;
        // This covers every row of the first square and the columns within eight of the shared
        // edge on both sides. Any change in height, surface, filler, claim or tree ban must fall
        // inside a diff area.
        for (int z = fz; z < fz + span; z++)
        {
            for (int x = fx + span - 8; x <= fx + span + 8; x++)
            {
                var before = ShapeAt(road, x, z);
                var after = ShapeAt(roadWithSquare, x, z);
                if (before.Height != after.Height || before.Surface != after.Surface || before.Filler != after.Filler
                    || before.Claimed != after.Claimed || before.TreesBanned != after.TreesBanned)
                {
                    shaped++;
                    // A changed column that bans trees but is not claimed is counted as outer
                    // shoulder.
                    if (after.TreesBanned && !after.Claimed)
                    {
                        shoulder++;
                    }
                    if (!swap.Areas.Any(area => area.Contains(x, z)))
                    {
                        return Say($"    the road shapes the column ({x - fx}, {z - fz}) of the homestead differently once the square is there and the value diff does not say the ground there changes");
                    }
                }
            }
        }
        if (shaped < 150 || shoulder < 100)
        {
            return Say($"    FLOOR: only {shaped} columns are shaped differently once the square is there ({shoulder} of them by the outer shoulder alone) - the two roads do not reach into the new square");
        }
        // SequenceEqual depends on order, so the reverse diff must give the same areas in the same
        // order.
        if (!FeatureSwap.Diff(HomesteadPlanner.Plan(WithSecondSquare(beside), generator, ShippedPlans.Instance, false), plan).Areas.SequenceEqual(swap.Areas))
        {
            return Say("    the square given up changes other ground than the square added did");
        }
        // This road ends at span - 12 along z = 100, well inside the first square. Adding the
        // second square must therefore leave every area untouched.
        var farSwap = FeatureSwap.Diff(HomesteadPlanner.Plan(far, generator, ShippedPlans.Instance, false), HomesteadPlanner.Plan(WithSecondSquare(far), generator, ShippedPlans.Instance, false));
        if (farSwap.Areas.Count != 0)
        {
            return Say($"    a square added far from the road remakes {farSwap.Areas.Count} areas ({farSwap.Areas[0]})");
        }
        using var voxels = new VoxelWorld(null!, generator, 1);
        // The snapshot area spans both squares in x, plus 64 columns on each side.
        var reach = new RectI(fx - 64, fz - 64, fx + 2 * span - 1 + 64, fz + span - 1 + 64);
        // The band's chunk columns are taken with a margin of 32. Both commits below must stay
        // within this set.
        var bandColumns = ColumnsOf([band], 32);
        // The record with the roads is committed alone first, and the baseline snapshot is taken
        // after it.
        HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, beside, null), null, null, null);
        var standing = RoadsGround(generator, reach, true, 16, 48);
        var added = WithSecondSquare(beside);
        var addedDone = HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, added, null), null, null, null);
        var addedGround = RoadsGround(generator, reach, true, 16, 48);
        var addedChanged = RoadsDiffer(standing, addedGround);
        if (addedChanged.Count == 0)
        {
            return Say("    FLOOR: the square added beside the road changes no chunk column - nothing to prove");
        }
        if (!addedChanged.IsSubsetOf(ColumnsOf(addedDone.Ground, 0)))
        {
            return Say($"    the square added beside the road changes {addedChanged.Except(ColumnsOf(addedDone.Ground, 0)).Count()} chunk columns its commit does not make again (of {addedChanged.Count}): the shoulder in the new square is left unmade");
        }
        // The commit may remake nothing beyond the band's chunk columns, even though all changed
        // columns are already covered.
        if (!ColumnsOf(addedDone.Ground, 0).IsSubsetOf(bandColumns))
        {
            return Say($"    the square added beside the road remakes {ColumnsOf(addedDone.Ground, 0).Except(bandColumns).Count()} chunk columns past the band along the seam");
        }
        // Giving up the square is a copy of the added record reduced to lattice square (0, 0),
        // with a Revision one past the added record's.
        var givenUp = added.Copy();
        givenUp.Squares = [new Lattice(0, 0)];
        givenUp.Revision = added.Revision + 1;
        var givenUpDone = HomesteadWorks.Commit(voxels, HomesteadWorks.Prepare(generator, givenUp, null), null, null, null);
        var givenUpGround = RoadsGround(generator, reach, true, 16, 48);
        var givenUpChanged = RoadsDiffer(addedGround, givenUpGround);
        if (givenUpChanged.Count == 0)
        {
            return Say("    FLOOR: the square given up beside the road changes no chunk column - nothing to prove");
        }
        if (!givenUpChanged.IsSubsetOf(ColumnsOf(givenUpDone.Ground, 0)))
        {
            return Say($"    the square given up beside the road changes {givenUpChanged.Except(ColumnsOf(givenUpDone.Ground, 0)).Count()} chunk columns its commit does not make again (of {givenUpChanged.Count}): the shoulder left in the square given up stays on it");
        }
        if (!ColumnsOf(givenUpDone.Ground, 0).IsSubsetOf(bandColumns))
        {
            return Say("    the square given up beside the road remakes ground past the band along the seam");
        }
        // After the square is given up, the ground must match the baseline snapshot taken before
        // it was added.
        var differ = givenUpGround.Where(p => !p.Value.Equals(standing[p.Key])).Select(p => p.Key).ToList();
        Console.WriteLine($"    (made again, chunk columns: square added {addedDone.Columns} of {addedChanged.Count} changed, square given up {givenUpDone.Columns} of {givenUpChanged.Count} changed, the band along the seam {bandColumns.Count}; {shaped} columns shaped differently)");
        return differ.Count == 0 || Say($"    {differ.Count} columns differ from the land as it was before the square came after it is given up (first {differ[0]})");
    }
}
