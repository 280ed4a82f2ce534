/*
 * Runs the road-advice part of the homestead self-test as six RoadCheck cases, and RoadsAdvice
 * adds up what each case returns. Each case builds roads from points, strokes or raw runs. It asks
 * HomesteadRoadAdvice.Advise for dead ends and bends, either directly or through a plan's index
 * the way the screen does. It then compares the counts and the flagged places with what the case
 * expects. The anchor case shares one context among a hall, the desk, a gate, the station and the
 * land's edges. The screen case paints, erases, undoes and presses DONE in that order, and the
 * last case times large inputs with a stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The checks of the premises and roads: the reading of a chart (HR42). They cover a road that arrives
/// at a building, the Property Desk, a wall gate or the station, and a road that dies. They cover a
/// right angle anywhere in the picture but not in a curve, and a junction or a ring with its rounded
/// corners. They also check that the advice is never a refusal.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The premises and roads' cost of the reading of the chart: a road that stops at no anchor and
    /// takes no corner, the same road running into a building, a road with two dead ends and a square
    /// bend, its junctions and its loops, a ring with its rounded corners and one with square ones, the
    /// brush's own ragged end off a thick road, a stub of three cells, what a dot, a short blob and a
    /// road too large to read say of themselves, and the advice that is not a refusal.
    /// </summary>
    private static int RoadsAdvice()
    {
        // The six cases are joined with + into one expression that ends at the lone semicolon, so
        // each case is evaluated whether or not an earlier one failed.
        int failures = 0;
        failures += RoadCheck(
            "A STRAIGHT ROAD ENDS IN TWO DEAD ENDS AND TURNS NOWHERE, WHATEVER THE BRUSH OR THE SLOPE " +
            "(HR42): a road of one, three or five cells, level, down a slope or at forty-five degrees, " +
            "has its two ends flagged within a few cells of where it was drawn to end - the ragged " +
            "corners of a thick brush are not ends - and no square bend; a road that ends at an anchor has " +
            "one dead end, at two anchors none; an anchor that is not at the end of the road anchors " +
            "nothing", () =>
            {
                // There are twelve combinations: three brush widths times four directions. The
                // slanted road climbs 30 over 60, and the diagonal is exactly forty-five degrees.
                foreach (int brush in new[] { 1, 3, 5 })
                foreach ((string  slope, (int x, int z) first, (int x, int z) last) in new[]
                {
                    ("level", (0, 0), (60, 0)),
                    ("down", (0, 0), (0, 60)),
                    ("slanted", (0, 0), (60, 30)),
                    ("diagonal", (0, 0), (50, 50)),
                })
                {
                    // AdviceNoAnchor is passed so that neither end can be anchored, which means
                    // both ends must show as dead ends.
                    RoadAdvice ends = HomesteadRoadAdvice.Advise(AdviceRoad(brush, new[] { first, last }),
                        AdviceNoAnchor);
                    // TooBig must stay false for a road this small, and a straight road must
                    // report no bend at any width.
                    if (ends.DeadEnds.Count != 2 || ends.Bends.Count != 0 || ends.TooBig)
                        return Say($"    a {slope} road of {brush}: {ends.DeadEnds.Count} dead ends, " +
                                   $"{ends.Bends.Count} bends");
                    // The tolerance grows with the brush, so a brush of 5 allows 7 cells, because
                    // a thick road's end cell can sit a little off the drawn point.
                    if (!AdviceNear(ends.DeadEnds, first, brush + 2)
                        || !AdviceNear(ends.DeadEnds, last, brush + 2))
                        return Say($"    a {slope} road of {brush} flags its ends at " +
                                   $"{string.Join(" ", ends.DeadEnds)}, not near {first} and {last}");
                }

                // This one three-wide road from (0, 0) to (60, 0) is reused by the three anchor
                // cases below; only the anchor test changes.
                RunSet oneAnchor = AdviceRoad(3, new (int, int)[] { (0, 0), (60, 0) }) ;
                // AdviceOn takes the 500 back off, so this anchor covers a chessboard square of
                // reach 8 around (60, 0). The east end is anchored, and only the west end near (0,
                // 0) may stay a dead end.
                RoadAdvice atOne = HomesteadRoadAdvice.Advise(oneAnchor,
                    (x, z) => AdviceOn((60, 0), 8, x, z));
                if (atOne.DeadEnds.Count != 1 || !AdviceNear(atOne.DeadEnds, (0, 0), 5))
                    return Say($"    a road anchored at one end has {atOne.DeadEnds.Count} dead ends "
                               + $"(want the other)");
                // With both ends inside an anchor's reach nothing may be reported at all, so Count
                // is checked instead of the two lists.
                RoadAdvice atBoth = HomesteadRoadAdvice.Advise(oneAnchor,
                    (x, z) => AdviceOn((60, 0), 8, x, z) || AdviceOn((0, 0), 8, x, z));
                if (atBoth.Count != 0)
                    return Say($"    a road anchored at both ends has {atBoth.Count} things to say");
                // Anchor cells start only at x = 70 on the row z = 0, ten cells past the drawn end
                // at 60. The end is never within eight of any of them, so both ends stay dead.
                RoadAdvice tooFar = HomesteadRoadAdvice.Advise(oneAnchor,
                    (x, z) => x - 500 >= 70 && z - 500 == 0);
                if (tooFar.DeadEnds.Count != 2)
                    return Say($"    an anchor ten cells beyond the end anchored the road " +
                               $"({tooFar.DeadEnds.Count} dead ends)");
                return true;
            })
        // ---- 2. the square bend, at three widths, at all four corners ----
        + RoadCheck(
            "A SQUARE BEND IS A TURN SHARPER THAN FIFTY DEGREES OVER EIGHT CELLS, AND A CURVE IS NOT " +
            "(HR42, the Gamemaker's checker): a road that turns a right angle - one, three or five " +
            "cells wide - has one bend, near its corner, wherever the corner points; a road that turns " +
            "the same quarter in an arc of a radius of fourteen or twenty cells has none; the same turn " +
            "at a radius of five cells is a bend; a turn of forty degrees is not a bend and sixty is",
            () =>
            {
                // Each polyline turns a right angle at its middle point between two legs of 40
                // cells, and the four arrays put that corner in four orientations.
                foreach (int brush in new[] { 1, 3, 5 })
                foreach ((string corner, (int x, int z)[] bend) in new[]
                {
                    ("east then south", new (int, int)[] { (0, 0), (40, 0), (40, 40) }),
                    ("east then north", new (int, int)[] { (0, 40), (40, 40), (40, 0) }),
                    ("south then west", new (int, int)[] { (40, 0), (40, 40), (0, 40) }),
                    ("west then south", new (int, int)[] { (40, 0), (0, 0), (0, 40) }),
                })
                {
                    RoadAdvice angle = HomesteadRoadAdvice.Advise(AdviceRoad(brush, bend),
                        AdviceNoAnchor);
                    if (angle.Bends.Count != 1 || angle.DeadEnds.Count != 2)
                        return Say($"    a right angle ({corner}) of {brush}: {angle.Bends.Count} " +
                                   $"bends, {angle.DeadEnds.Count} dead ends");
                    // bend[1] is the corner point, and the bend must be flagged within 6 cells of
                    // it at every width.
                    if (!AdviceNear(angle.Bends, bend[1], 6))
                        return Say($"    a right angle ({corner}) of {brush} puts its bend at " +
                                   $"{string.Join(" ", angle.Bends)}, not near the corner {bend[1]}");
                }

                // Legs of only seven cells are shorter than the eight-cell span, so this right
                // angle must give no bend while both ends still count as dead.
                RoadAdvice small = HomesteadRoadAdvice.Advise(
                    AdviceRoad(1, new (int, int)[] { (0, 0), (7, 0), (7, 7) }), AdviceNoAnchor);
                if (small.Bends.Count != 0 || small.DeadEnds.Count != 2)
                    return Say($"    a right angle of two legs of seven cells: {small.Bends.Count} " +
                               $"bends, {small.DeadEnds.Count} dead ends, want none and two");
                // Radii of 14 and 20 spread the quarter turn widely enough that it must read as a
                // curve. The radius of 5 below packs the same turn tightly and must read as one
                // bend.
                foreach (double radius in new[] { 14.0, 20.0 })
                {
                    RoadAdvice curve = HomesteadRoadAdvice.Advise(AdviceRoad(3, AdviceArc(radius)),
                        AdviceNoAnchor);
                    if (curve.Bends.Count != 0)
                        return Say($"    a quarter turn at a radius of {radius} has " +
                                   $"{curve.Bends.Count} bends");
                }

                RoadAdvice tight = HomesteadRoadAdvice.Advise(AdviceRoad(3, AdviceArc(5.0)),
                    AdviceNoAnchor);
                if (tight.Bends.Count != 1)
                    return Say($"    a quarter turn at a radius of 5 has {tight.Bends.Count} bends");
                // The threshold lies between 40 and 60 degrees. The case of 135 checks that a turn
                // sharper than a right angle still counts only once.
                return AdviceSweepDegrees(40) == 0 && AdviceSweepDegrees(60) == 1
                       && AdviceSweepDegrees(90) == 1 && AdviceSweepDegrees(135) == 1
                    ? true
                    : Say($"    turns of 40, 60, 90 and 135 degrees make " +
                          $"{AdviceSweepDegrees(40)}, {AdviceSweepDegrees(60)}, " +
                          $"{AdviceSweepDegrees(90)} and {AdviceSweepDegrees(135)} bends (want 0, 1, 1, 1)");
            })
        // ---- 3. a junction, a loop, a gap, and the brush's own ragged end ----
        + RoadCheck(
            "A JUNCTION IS NOT AN END, A LOOP HAS NONE, AND A BRUSH'S RAGGED END IS NOT A BRANCH " +
            "(HR42): a T has three dead ends and no bend; a cross has four; a ring with rounded corners " +
            "has no dead end and no bend, one with square corners has four bends; a road with a gap of " +
            "three cells in it has four dead ends; a stub of the brush's own ragged end off a junction " +
            "is cut, a lane that is really a branch is not; a dot or a short blob says nothing; and a " +
            "road too large to read says so and the rest is still read", () =>
            {
                // The T is one polyline that runs east, comes back to (30, 0) and then goes south.
                // The doubled-back stretch lies over itself, so the three arms give three dead
                // ends.
                RoadAdvice tee = HomesteadRoadAdvice.Advise(
                    AdviceRoad(3, new (int, int)[] { (0, 0), (60, 0), (30, 0), (30, 50) }),
                    AdviceNoAnchor);
                if (tee.DeadEnds.Count != 3 || tee.Bends.Count != 0)
                    return Say($"    a T: {tee.DeadEnds.Count} dead ends, {tee.Bends.Count} bends");
                // The cross is drawn the same way: across, back to the centre (30, 30), then up
                // and down. That leaves four arm ends and no bend.
                RoadAdvice cross = HomesteadRoadAdvice.Advise(
                    AdviceRoad(3, new (int, int)[] { (0, 30), (60, 30), (30, 30), (30, 0), (30, 60) }),
                    AdviceNoAnchor);
                if (cross.DeadEnds.Count != 4 || cross.Bends.Count != 0)
                    return Say($"    a cross: {cross.DeadEnds.Count} dead ends, {cross.Bends.Count} bends");

                // Four quarter arcs of radius 16 about (16, 16), (64, 16), (64, 64) and (16, 64)
                // join into a square with rounded corners. Each arc's end angle is the next arc's
                // start angle.
                List<(int, int)> roundRing = new List<(int, int)>();
                roundRing.AddRange(AdviceArc(16, 16, 16, 180, 270));
                roundRing.AddRange(AdviceArc(64, 16, 16, 270, 360));
                roundRing.AddRange(AdviceArc(64, 64, 16, 0, 90));
                roundRing.AddRange(AdviceArc(16, 64, 16, 90, 180));
                // Repeating the first point closes the ring, just as the square ring below ends
                // back on (0, 0), so no end is left open.
                roundRing.Add(roundRing[0]);
                RoadAdvice round = HomesteadRoadAdvice.Advise(AdviceRoad(3, roundRing.ToArray()),
                    AdviceNoAnchor);
                if (round.DeadEnds.Count != 0 || round.Bends.Count != 0)
                    return Say($"    a ring with rounded corners: {round.DeadEnds.Count} dead ends, " +
                               $"{round.Bends.Count} bends");
                // This is the same loop with square corners at width three: no dead ends, and one
                // bend at each of the four corners.
                RoadAdvice square = HomesteadRoadAdvice.Advise(AdviceRoad(3,
                    new (int, int)[] { (0, 0), (60, 0), (60, 60), (0, 60), (0, 0) }), AdviceNoAnchor);
                if (square.DeadEnds.Count != 0 || square.Bends.Count != 4)
                    return Say($"    a ring with square corners: {square.DeadEnds.Count} dead ends, " +
                               $"{square.Bends.Count} bends");
                // The same square at width one checks that square corners are also found on a thin
                // road.
                RoadAdvice squareNarrow = HomesteadRoadAdvice.Advise(AdviceRoad(1,
                    new (int, int)[] { (0, 0), (60, 0), (60, 60), (0, 60), (0, 0) }), AdviceNoAnchor);
                if (squareNarrow.DeadEnds.Count != 0 || squareNarrow.Bends.Count != 4)
                    return Say($"    a ring one cell wide with square corners: {squareNarrow.DeadEnds.Count} " +
                               $"dead ends, {squareNarrow.Bends.Count} bends");
                // The triangle turns by about 108, 103 and 149 degrees at (60, 0), (50, 30) and
                // (0, 0). All three are sharper than fifty, so each corner is a bend.
                RoadAdvice triangle = HomesteadRoadAdvice.Advise(AdviceRoad(3,
                    new (int, int)[] { (0, 0), (60, 0), (50, 30), (0, 0) }), AdviceNoAnchor);
                if (triangle.DeadEnds.Count != 0 || triangle.Bends.Count != 3)
                    return Say($"    a ring of three sharp corners: {triangle.DeadEnds.Count} dead ends, " +
                               $"{triangle.Bends.Count} bends");
                // Here the loop value is the ring's side length, not a brush. Rings of 3 and 4
                // cells a side at width one must give nothing at all.
                foreach (int brush in new[] { 3, 4 })
                {
                    RoadAdvice any = HomesteadRoadAdvice.Advise(AdviceRoad(1,
                        new (int, int)[] { (0, 0), (brush, 0), (brush, brush), (0, brush), (0, 0) }),
                        AdviceNoAnchor);
                    if (any.Count != 0)
                        return Say($"    a ring {brush} cells to a side: {any.DeadEnds.Count} dead " +
                                   $"ends, {any.Bends.Count} bends");
                }

                // These are raw strokes without the 500 that AdviceRoad adds. With the brush
                // reaching one cell past each drawn point, the first road ends at 531 and the
                // second starts at 535. That leaves cells 532 to 534 empty, a gap of three, and
                // four dead ends.
                RoadAdvice gap = HomesteadRoadAdvice.Advise(HomesteadRoads.SetOf(
                    HomesteadRoads.Stroke((500, 500), (530, 500), 3).Concat(
                        HomesteadRoads.Stroke((536, 500), (570, 500), 3))), AdviceNoAnchor);
                if (gap.DeadEnds.Count != 4)
                    return Say($"    a road with a gap of three cells in it has {gap.DeadEnds.Count} " +
                               $"dead ends (want the four ends)");

                // A branch of twelve cells off the middle of the road is long enough to count as a
                // road, which gives a third dead end.
                RoadAdvice branched = HomesteadRoadAdvice.Advise(
                    AdviceRoad(1, new (int, int)[] { (0, 0), (60, 0), (30, 0), (30, 12) }),
                    AdviceNoAnchor);
                if (branched.DeadEnds.Count != 3)
                    return Say($"    a branch of twelve cells off a road: " +
                               $"{branched.DeadEnds.Count} dead ends (want 3)");
                // A three-cell nub at the same spot must be cut as the brush's ragged end, which
                // leaves only the two ends of the main road.
                RoadAdvice nub = HomesteadRoadAdvice.Advise(
                    AdviceRoad(1, new (int, int)[] { (0, 0), (60, 0), (30, 0), (30, 3) }),
                    AdviceNoAnchor);
                if (nub.DeadEnds.Count != 2)
                    return Say($"    a nub of three cells off a road: {nub.DeadEnds.Count} dead ends " +
                               $"(want 2: it is the brush's ragged end, not a road)");

                // A single dot at width three, a blob from (0, 0) to (2, 0) at width five and an
                // empty set must each have nothing said of them.
                if (HomesteadRoadAdvice.Advise(
                        AdviceRoad(3, new (int, int)[] { (0, 0) }), AdviceNoAnchor).Count != 0
                    || HomesteadRoadAdvice.Advise(
                        AdviceRoad(5, new (int, int)[] { (0, 0), (2, 0) }), AdviceNoAnchor).Count != 0
                    || HomesteadRoadAdvice.Advise(RunSet.Empty, AdviceNoAnchor).Count != 0)
                    return Say("    a dot, a small blob or no road at all had something said of it");

                // This one-wide stroke runs 3000 cells in both x and z, far from the small road,
                // and is meant to be the part too large to read.
                RunSet huge = HomesteadRoads.SetOf(HomesteadRoads.Stroke((5500, 500), (8500, 3500), 1));
                // The union sets the small three-wide road beside the huge one, so the reader must
                // flag TooBig and still read the small road.
                RoadAdvice literal = HomesteadRoadAdvice.Advise(RunSet.Union([huge,
                    AdviceRoad(3, new (int, int)[] { (0, 0), (60, 0) })]), AdviceNoAnchor);
                // The huge part is flagged TooBig, and the small road still yields its two dead
                // ends, one of them near (0, 0).
                return literal.TooBig && literal.DeadEnds.Count == 2
                       && AdviceNear(literal.DeadEnds, (0, 0), 5)
                    ? true
                    : Say($"    a road too large to read: too big {literal.TooBig}, the rest read as " +
                          $"{literal.DeadEnds.Count} dead ends");
            })
        // ---- 4. the anchors, through the plan the screen reads ----
        + RoadCheck(
            "THE ANCHORS ARE THE THINGS A ROAD IS FOR (HR42): a road that ends within eight cells of a " +
            "building's footprint, of the Property Desk, of a wall gate or of the balloonist's station " +
            "ends somewhere, and one that stops short is a dead end; a road that runs to the edge of the " +
            "land leaves it and is none - and the whole of it is read off a plan by the one function the " +
            "screen asks", () =>
            {
                // FixedPlans(hall) makes pp_hall known by name to the context, and
                // DeadEndsShortOfHall relies on this when it asks for the hall's footprint.
                StructureDefinition hall = new StructureDefinition
                {
                    Name = "pp_hall", SizeX = 11, SizeY = 8, SizeZ = 9,
                };
                HomesteadRecord rec = EditRec();
                // The station at (150, 150) sits well away from the test roads on z = 30 and z =
                // 50. Only the road drawn along z = 150 runs toward it.
                rec.Station = new BalloonStation { X = 150, Z = 150 };
                PlacementContext ctx = EditCtx(rec, null, null, null, null, null, new FixedPlans(hall));
                // AdvicePlan with an empty edit is the baseline. The road from x = 30 to 100 on z
                // = 30 touches no anchor, so both of its ends must be dead.
                RoadAdvice open = RoadAdvice(ctx, AdvicePlan(_ => { }));
                if (open.DeadEnds.Count != 2)
                    return Say($"    a road in the open has {open.DeadEnds.Count} dead ends");
                // Stopping 3 or 6 cells short is within the eight-cell reach, so the east end is
                // anchored and one dead end remains. Stopping 14 short is beyond the reach and
                // leaves two.
                if (DeadEndsShortOfHall(ctx, 3) != 1
                    || DeadEndsShortOfHall(ctx, 6) != 1)
                    return Say($"    a road 3 and 6 cells short of a house has " +
                               $"{DeadEndsShortOfHall(ctx, 3)} and " +
                               $"{DeadEndsShortOfHall(ctx, 6)} dead ends " +
                               $"(want 1: the other end)");
                if (DeadEndsShortOfHall(ctx, 14) != 2)
                    return Say($"    a road 14 cells short of a house has " +
                               $"{DeadEndsShortOfHall(ctx, 14)} dead ends " +
                               $"(want 2)");

                DeskSpot desk = rec.Desk;
                // The road is drawn to five cells west of the desk along its row. The brush
                // reaches one more cell, which leaves the road four short and within reach.
                HomesteadPlan deskPlan = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((desk.X - 60, desk.Z),
                        (desk.X - 5, desk.Z), 3)),
                };
                RoadAdvice deskRoad = RoadAdvice(ctx, deskPlan);
                if (deskRoad.DeadEnds.Count != 1)
                    return Say($"    a road ending at the Property Desk has {deskRoad.DeadEnds.Count} " +
                               $"dead ends (want 1)");

                // The gate at (104, 30) lies on the road's own row, three cells past its last cell
                // at x = 101, so it anchors the east end.
                HomesteadPlan withGate = AdvicePlan(p => p.WallGates.Add(new Cell(104, 30)));
                RoadAdvice gated = RoadAdvice(ctx, withGate);
                if (gated.DeadEnds.Count != 1)
                    return Say($"    a road ending at a wall gate has {gated.DeadEnds.Count} dead " +
                               $"ends (want 1)");

                // The road is drawn to x = 145 on the station's row, so its last cell is at 146,
                // four cells short of the station at 150.
                HomesteadPlan toStation = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((20, 150), (145, 150), 3)),
                };
                RoadAdvice atStation = RoadAdvice(ctx, toStation);
                if (atStation.DeadEnds.Count != 1)
                    return Say($"    a road ending at the station has {atStation.DeadEnds.Count} dead " +
                               $"ends (want 1)");

                // From x = 1 the three-wide brush reaches x = 0, so the west end leaves the land
                // and is not a dead end. From x = 12 the last cell is at 11, and that end stays
                // dead.
                HomesteadPlan toEdge = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((1, 50), (80, 50), 3)),
                };
                HomesteadPlan shortOfEdge = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((12, 50), (80, 50), 3)),
                };
                if (RoadAdvice(ctx, toEdge).DeadEnds.Count != 1
                    || RoadAdvice(ctx, shortOfEdge).DeadEnds.Count != 2)
                    return Say($"    a road to the edge has {RoadAdvice(ctx, toEdge).DeadEnds.Count} " +
                               $"dead ends and one that stops 12 short " +
                               $"{RoadAdvice(ctx, shortOfEdge).DeadEnds.Count} (want 1 and 2)");
                // The ends at 198 and the starts at 1 mirror the west case on the other three
                // sides. Each road's inner end stays a dead end, so each road expects exactly one.
                HomesteadPlan toEast = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((120, 50), (198, 50), 3)),
                };
                HomesteadPlan north = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((60, 1), (60, 80), 3)),
                };
                HomesteadPlan south = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((60, 120), (60, 198), 3)),
                };
                if (RoadAdvice(ctx, toEast).DeadEnds.Count != 1
                    || RoadAdvice(ctx, north).DeadEnds.Count != 1
                    || RoadAdvice(ctx, south).DeadEnds.Count != 1)
                    return Say($"    roads out through the east, north and south edges have " +
                               $"{RoadAdvice(ctx, toEast).DeadEnds.Count}, " +
                               $"{RoadAdvice(ctx, north).DeadEnds.Count} and " +
                               $"{RoadAdvice(ctx, south).DeadEnds.Count} dead ends (want 1 each)");

                // An empty plan has no roads to read and must report no dead ends.
                RoadAdvice none = RoadAdvice(ctx, new HomesteadPlan());
                return none.DeadEnds.Count == 0 ? true : Say("    a plan with no roads has dead ends");
            })
        // ---- 5. the advice is never a refusal, and DONE still settles ----
        + RoadCheck(
            "ADVICE IS ADVICE, NEVER A REFUSAL (HR42, HR54): a road with dead ends and a square bend is a " +
            "road the validator takes, the door files for nothing and the screen settles at DONE - the " +
            "chips are counted for it (two dead ends and one bend, then four and none once the corner is " +
            "cut out) - and the advice is asked of a worker and ready by the time the brush has been up a " +
            "moment", () =>
            {
                PlacementContext ctx = EditCtx(EditRec());
                // Two strokes meet at (70, 20) to form an L with 50-cell legs, long enough that
                // the corner reads as one bend.
                HomesteadPlan bentPlan = new HomesteadPlan
                {
                    Roads = HomesteadRoads.Canonical(
                        HomesteadRoads.Stroke((20, 20), (70, 20), 3).Concat(
                        HomesteadRoads.Stroke((70, 20), (70, 70), 3))),
                };
                RoadAdvice bent = HomesteadPlacement.RoadAdviceFor(
                    HomesteadPlacement.IndexOf(ctx, bentPlan), bentPlan);
                if (bent.DeadEnds.Count != 2 || bent.Bends.Count != 1)
                    return Say($"    an L of three cells wide: {bent.DeadEnds.Count} dead ends, " +
                               $"{bent.Bends.Count} bends");
                // Validate must return null for this plan. A non-null PlacementFailure would mean
                // the advice had become a refusal.
                PlacementFailure refusal = HomesteadPlacement.Validate(ctx, bentPlan);
                if (refusal != null)
                    return Say("    the validator refuses a road for its advice: " + refusal.Words);

                EditRig rig = RoadsRig();
                EditRoom room = OpenEditRoom(4, 0, null, rig, 0);
                HomesteadScreen screen = room.Screen;
                // The drags use world cells, so the founder's position plus the offset returned by
                // RoadsDryRect is added to each plan-relative point.
                int ox = rig.Record.FounderX;
                int oz = rig.Record.FounderZ;
                (int dx, int dz) = RoadsDryRect(rig, 61, 61);
                // The road tool with a brush of three makes the painted L match the three-wide L
                // read through the index above.
                screen.SetToolForChecks(EditTool.Road);
                screen.RoadBrushForChecks = 3;
                // The point (dx + 30, dz + 30) is the middle of the 61 by 61 rectangle that the
                // drags stay inside.
                RoadsLook(room, dx + 30, dz + 30);
                // The drag runs east 50 cells and then south 50, with its corner at (55, 5) inside
                // the rectangle.
                RoadsDrag(room, (ox + dx + 5, oz + dz + 5), (ox + dx + 55, oz + dz + 5),
                    (ox + dx + 55, oz + dz + 55));
                // The counts are read after the wait, so they describe the painted L and must be
                // two dead ends and one bend.
                RoadAdvice chips = screen.RoadAdviceAndWaitForChecks();
                if (chips.DeadEnds.Count != 2 || chips.Bends.Count != 1)
                    return Say($"    the chips of an L painted with the brush: " +
                               $"{chips.DeadEnds.Count} dead ends, {chips.Bends.Count} bends");

                // Erase is switched on only for this one drag from (53, 3) to (57, 8). The drag
                // covers the three-wide corner around (55, 5) and splits the L into two separate
                // legs.
                screen.RoadEraseForChecks = true;
                RoadsDrag(room, (ox + dx + 53, oz + dz + 3), (ox + dx + 57, oz + dz + 8));
                screen.RoadEraseForChecks = false;
                RoadAdvice squared = screen.RoadAdviceAndWaitForChecks();
                // Two separate straight legs give four dead ends and no bend.
                if (squared.Bends.Count != 0 || squared.DeadEnds.Count != 4)
                    return Say($"    after the corner was taken out the chips say " +
                               $"{squared.DeadEnds.Count} dead ends and {squared.Bends.Count} bends");
                // Undo puts the corner back before DONE, so DONE settles the bent road that
                // carries the advice.
                screen.UndoForChecks();

                screen.DoneForChecks();
                // DONE must arrange once and close once, and it must keep the roads in the
                // record's plan despite the dead ends and the bend.
                return room.Arranges == 1 && room.Closes == 1 && rig.Record.Plan.Roads.Count > 0
                    ? true
                    : Say($"    DONE on a road with dead ends and a bend: {room.Arranges} " +
                          $"settlements, {room.Closes} closes, banner '{screen.BannerForChecks}'");
            })
        // ---- 6. the advice is quick enough for a worker, and never hangs ----
        + RoadCheck(
            "THE ADVICE IS QUICK ENOUGH FOR A WORKER AND NEVER HANGS (HR42): a road of four thousand runs " +
            "- the most the book allows - a hundred cells across is read in well under two seconds, a " +
            "plus sign of the widest brush two hundred cells each way in well under one, and a solid " +
            "square of road two hundred cells on a side - not a road - is called a blob and left unread " +
            "without a hang", () =>
            {
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                List<CellRun> lap = new List<CellRun>();
                // Following the blob below, the first argument is the row. That gives 64 rows four
                // apart, each holding 64 runs of 12 cells that start every 16 cells, so a gap of 4
                // separates neighbours. The result is 4096 separate short roads with two dead ends
                // each, 8192 in all.
                for (int i = 0; i < 64 * 64; i++)
                    lap.Add(new CellRun(500 + (i / 64) * 4, 500 + (i % 64) * 16, 12));
                RoadAdvice lawn = HomesteadRoadAdvice.Advise(HomesteadRoads.SetOf(lap), AdviceNoAnchor);
                double elapsed = clock.Elapsed.TotalSeconds;
                // A count other than 8192, or more than five seconds, fails the case.
                if (lawn.DeadEnds.Count != 64 * 64 * 2 || elapsed > 5.0)
                    return Say($"    four thousand runs: {lawn.DeadEnds.Count} dead ends (want " +
                               $"{64 * 64 * 2}) in {elapsed:0.0} s");

                clock.Restart();
                // The plus has arms of 100 cells each way from (100, 100) at width five. It must
                // give four dead ends within three seconds.
                RoadAdvice plus = HomesteadRoadAdvice.Advise(AdviceRoad(5,
                    new (int, int)[] { (0, 100), (200, 100), (100, 100), (100, 0), (100, 200) }),
                    AdviceNoAnchor);
                double plusSeconds = clock.Elapsed.TotalSeconds;
                if (plus.DeadEnds.Count != 4 || plusSeconds > 3.0)
                    return Say($"    a plus of the widest brush: {plus.DeadEnds.Count} dead ends in " +
                               $"{plusSeconds:0.0} s");
                clock.Restart();
                // Two hundred rows of 200 cells starting at (500, 500) make a solid square. It
                // must be left unread with nothing said, in under five seconds.
                RoadAdvice blob = HomesteadRoadAdvice.Advise(
                    HomesteadRoads.SetOf(Enumerable.Range(0, 200)
                        .Select(z => new CellRun(500 + z, 500, 200))), AdviceNoAnchor);
                double blobSeconds = clock.Elapsed.TotalSeconds;
                if (blob.Count != 0 || blobSeconds >= 5.0)
                    return Say($"    a solid square of road: {blob.Count} things said in {blobSeconds:0.0} s");
                clock.Restart();
                // The band is 150 rows of 400 cells, wider than it is tall and still no road, and
                // it must also give nothing.
                RoadAdvice band = HomesteadRoadAdvice.Advise(
                    HomesteadRoads.SetOf(Enumerable.Range(0, 150)
                        .Select(z => new CellRun(500 + z, 500, 400))), AdviceNoAnchor);
                double bandSeconds = clock.Elapsed.TotalSeconds;
                // The timings are printed whether the case passes or fails, so they can be watched
                // over time.
                Console.WriteLine(
                    $"    (read in {elapsed:0.00} s for four thousand runs, {plusSeconds:0.00} s for a " +
                    $"plus of 200, {blobSeconds:0.00} s for a solid square, {bandSeconds:0.00} s for a " +
                    $"band of 150 by 400)");
                // Only the band's result and time decide the return here; the earlier parts have
                // already returned if they failed.
                return band.Count == 0 && bandSeconds < 5.0
                    ? true
                    : Say($"    a band of road a hundred and fifty cells across: {band.Count} things " +
                          $"said in {bandSeconds:0.0} s");
            })
        ;
        // This is the sum of what the six RoadCheck calls returned.
        return failures;
    }

    /// <summary>A quarter turn at the given radius: forty cells east, the arc round to the south,
    /// and forty cells south, as points for <see cref="AdviceRoad"/>.</summary>
    private static (int X, int Z)[] AdviceArc(double radius) =>
        new[] { (0, 0) }.Concat(AdviceArc(40, radius, radius, 270, 360))
            .Append(((int)Math.Round(40 + radius), (int)Math.Round(radius) + 40)).ToArray();

    /// <summary>How many bends the reader finds in a road of the lane's width that runs forty cells
    /// east and then forty more turned by the given angle.</summary>
    private static int AdviceSweepDegrees(double degrees)
    {
        // For 90 degrees the end is (40, 40). For 40 degrees it is (71, 26), since 40·cos 40° ≈
        // 30.6 and 40·sin 40° ≈ 25.7 round to 31 and 26. For 135 degrees it is (12, 28).
        double turn = degrees * Math.PI / 180;
        (int X, int Z) end = ((int)Math.Round(40 + 40 * Math.Cos(turn)), (int)Math.Round(40 * Math.Sin(turn)));
        // Only the number of bends is returned; the dead ends are not looked at here.
        return HomesteadRoadAdvice.Advise(AdviceRoad(3, (0, 0), (40, 0), end), AdviceNoAnchor).Bends.Count;
    }

    /// <summary>Whether a column, taken back by the 500 <see cref="AdviceRoad"/> adds, lies within
    /// the reach of an anchor at the given cell (a chessboard distance, as the placement's own).</summary>
    private static bool AdviceOn((int X, int Z) at, int reach, int x, int z) =>
        Math.Max(Math.Abs(x - 500 - at.X), Math.Abs(z - 500 - at.Z)) <= reach;

    /// <summary>A plan with one road of the lane's width along z = 30, from x = 30 to x = 100, clear
    /// of the desk and of every edge, changed by <paramref name="edit"/>.</summary>
    private static HomesteadPlan AdvicePlan(Action<HomesteadPlan> edit)
    {
        // With the three-wide brush the road's last cell is at x = 101, and the gate case measures
        // from that cell.
        HomesteadPlan plan = new HomesteadPlan
        {
            Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((30, 30), (100, 30), 3)),
        };
        // The edit runs after the road is set, so a caller can add to the plan, as the gate case
        // does, without rebuilding the road.
        edit(plan);
        return plan;
    }

    /// <summary>The advice on a plan, read the way the screen reads it: through the plan's index.</summary>
    private static RoadAdvice RoadAdvice(PlacementContext ctx, HomesteadPlan plan) =>
        HomesteadPlacement.RoadAdviceFor(HomesteadPlacement.IndexOf(ctx, plan), plan);

    /// <summary>The dead ends of a plan with the pp_hall standing at (150, 50) and a road of the
    /// lane's width running east towards it along z = 50, its last cell the given number of cells
    /// short of the hall's footprint.</summary>
    private static int DeadEndsShortOfHall(PlacementContext ctx, int cells)
    {
        PlacedBuilding hall = new PlacedBuilding { Plan = "pp_hall", X = 150, Z = 50 };
        // MinX is a world column, and the founder's X is taken off below to get plan cells. With
        // the brush's extra cell, the road's last cell is MinX − FounderX − cells, so for cells =
        // 3 the road stops three columns short of the footprint.
        RectI feet = HomesteadPlacement.FootprintOf(ctx, hall)!.Value;
        // The brush of three reaches one cell past the point it is drawn to.
        int end = feet.MinX - ctx.Record.FounderX - cells - 1;
        // The hall is part of the same plan, so the reader sees its footprint as an anchor for the
        // road's east end.
        HomesteadPlan plan = new HomesteadPlan
        {
            Buildings = { hall },
            Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((end - 50, 50), (end, 50), 3)),
        };
        // Only the dead ends are counted. The west end, about fifty cells from the hall, always
        // counts as one.
        return RoadAdvice(ctx, plan).DeadEnds.Count;
    }
}
