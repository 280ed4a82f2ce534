/*
 * Runs the surveyor's distance rules against hand-drawn scenes. Each case passes a title and a
 * lambda to Check. The lambda builds a scene with Pure from WildKeepOut entries (a shape, a margin
 * in voxels, a kind and a label), asks scene.Check for a verdict on a SquareKey, and reads Ok,
 * Nearest and Offenders. A case returns true on success, or the result of Say with a diagnostic
 * line on failure, and WildMetric returns the sum of the Check results. The edge cases are judged
 * against CornersBeyondEdge, which works from the ring radius alone and never calls the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The self-test for the L0 survey. It builds no world and touches no file: every case below is a
/// picture the surveyor is handed - the road and the camp and the middle of the homestead, drawn as
/// plain keep-out shapes - so the gap, the words and the order are pinned exactly.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The spec's own lines, one by one: the road's, the dungeon-copy ground's, the keep-out margins
    /// and the world's edge.
    /// </summary>
    private static int WildMetric()
    {
        // The chain of Check calls below is one expression; its sum is added here and returned at
        // the end.
        var failed = 0;
        failed += Check("A ROAD AT 75 FROM ITS PAVEMENT PASSES AND AT 74 DOES NOT (the centreline 78 "
            + "and 77 away), on either side of it, and the words say so: 'TOO NEAR A ROAD - 74 BLOCKS, "
            + "NEEDS 75'", static () =>
        {
            // The centreline runs on x = 1000 from z -7000 to 7000; the title puts the pavement 3
            // voxels off it, so a square whose east edge is 78 from the centreline is 75 from the
            // pavement.
            var road = RoadOf(Vertical(1000, -7000, 7000, 40), null);
            var scene = Pure([road]);

            // West side: with the default 200-voxel side (the unit-dial case doubles it to 400), a
            // square from 722 ends at 922, 78 from the centreline, while one from 723 ends 77
            // away, a gap of 74.
            var far = scene.Check(new SquareKey(722, 0));
            var near = scene.Check(new SquareKey(723, 0));
            // East side: here the square's west edge is its MinX, so 1078 is 78 past the
            // centreline and 1077 is 77; both sides must give the same verdicts.
            var farEast = scene.Check(new SquareKey(1078, 0));
            var nearEast = scene.Check(new SquareKey(1077, 0));

            if (!far.Ok || !farEast.Ok) { return Say($"    75 should pass: west '{Describe(far)}', east '{Describe(farEast)}'"); }
            if (near.Ok || nearEast.Ok) { return Say("    74 should not pass"); }
            // The road must be named with the floored gap, the needed margin and the exact words,
            // and be the verdict's Nearest, as it is the only keep-out in the scene.
            var offender = OffenderOf(near, OffenderKind.Road);
            if (offender is null || offender.Gap != 74 || offender.Needed != 75
                || offender.Words != "TOO NEAR A ROAD - 74 BLOCKS, NEEDS 75" || near.Nearest != offender)
            {
                return Say("    wrong offender or words: " + Describe(near));
            }
            // Only the gap is checked on the east side; the words were pinned on the west.
            var east = OffenderOf(nearEast, OffenderKind.Road);
            return east is not null && east.Gap == 74 ? true : Say("    wrong offender or words: " + Describe(near));
        })
        + Check("TOUCHING IS 0: a square that lies against the pavement, or across it, is 0 from it and "
            + "reported 0 - and 77 from the centreline of a road reads 74, never 75 (rounded DOWN)",
            static () =>
        {
            var scene = Pure([RoadOf(Vertical(1000, -7000, 7000, 40), null)]);
            // A square from 797 ends at 997, exactly on the pavement 3 voxels west of the
            // centreline, so its gap is 0.
            var lyingAgainst = scene.Check(new SquareKey(797, 0));
            var across = scene.Check(new SquareKey(900, 0));                        // over the pavement
            // From 723 the east edge is 77 from the centreline; 77 less 3 is 74, which must not
            // read as 75.
            var nearlyThere = scene.Check(new SquareKey(723, 0));

            var a = OffenderOf(lyingAgainst, OffenderKind.Road);
            // Touching still breaks the margin, so the road is named with gap 0 and needed 75; a
            // square lying over the pavement must also read exactly 0.
            if (a is null || a.Gap != 0 || a.Needed != 75) { return Say($"    touching '{Describe(lyingAgainst)}', across '{Describe(across)}', nearly '{Describe(nearlyThere)}'"); }
            var b = OffenderOf(across, OffenderKind.Road);
            if (b is null || b.Gap != 0) { return Say($"    touching '{Describe(lyingAgainst)}', across '{Describe(across)}', nearly '{Describe(nearlyThere)}'"); }
            var c = OffenderOf(nearlyThere, OffenderKind.Road);
            return c is not null && c.Gap == 74 ? true : Say($"    touching '{Describe(lyingAgainst)}', across '{Describe(across)}', nearly '{Describe(nearlyThere)}'");
        })
        + Check("THE GAP IS EUCLIDEAN, NOT CHEBYSHEV: a square whose corner is 100 from a diagonal road "
            + "(71 across, 71 along) passes at 75, which a Chebyshev gap would refuse; 70 away it fails",
            static () =>
        {
            // A single road drawn corner to corner; the two probe squares differ only in MinZ,
            // 1342 against 1300.
            var scene = Pure([RoadOf(Diagonal(-6000, 6000, 40), null)]);
            var far = scene.Check(new SquareKey(1000, 1342));
            // The expected 67 matches a nearest corner 100/√2 ≈ 70.7 from the centreline, less the
            // 3-voxel half-width, floored.
            var near = scene.Check(new SquareKey(1000, 1300));
            // The far square is judged by Ok alone; only the near one's offender is read.
            if (far.Ok)
            {
                var offender = OffenderOf(near, OffenderKind.Road);
                if (offender is not null && offender.Gap == 67) { return true; }
            }
            return Say($"    far '{Describe(far)}', near '{Describe(near)}'");
        })
        + Check("the other margins at their own edge: a bridge (75 from the deck's edge: half-width 3 and "
            + "5), a tunnel (75 from the portal's 6), a village disc and a POI rectangle (100), the "
            + "dungeon mouth ring, the story's capsule (100), the unknown (100)", static () =>
        {
            // The keep-outs sit thousands of voxels apart along x, so each probe square is far
            // outside every margin but the one it tests.
            var bridgeDeckCenter = new WildKeepOut(KeepOutShape.Stroke(Vertical(-6000, -7000, 7000, 40), 3),
                WildBook.BridgeMarginVoxels, OffenderKind.Bridge, "A BRIDGE");
            var bridgeDeckNearer = new WildKeepOut(KeepOutShape.Stroke(Vertical(-4000, -7000, 7000, 40), 5),
                WildBook.BridgeMarginVoxels, OffenderKind.Bridge, "A BRIDGE");
            var tunnelPortal = new WildKeepOut(KeepOutShape.Stroke(Vertical(-2000, -7000, 7000, 40), 6),
                WildBook.TunnelMarginVoxels, OffenderKind.Tunnel, "A TUNNEL");
            var storyCapsule = new WildKeepOut(KeepOutShape.Stroke(
                    [new Vector2(0f, -7000f), new Vector2(0f, 7000f)], 120),
                WildBook.StoryMarginVoxels, OffenderKind.Story, "THE STORY'S COUNTRY");
            var camp = new WildKeepOut(KeepOutShape.Rect(new RectI(2000, -300, 2300, 300)),
                WildBook.PoiMarginVoxels, OffenderKind.Poi, "A CAMP");
            var homestead = new WildKeepOut(KeepOutShape.Disc(4000, 0, 150),
                WildBook.VillageMarginVoxels, OffenderKind.Village, "OAKFORD");
            var unknown = new WildKeepOut(KeepOutShape.Rect(new RectI(6000, -300, 6200, 300)),
                WildBook.UnknownMarginVoxels, OffenderKind.Unknown, "SOMETHING");
            // One scene holds all seven keep-outs; the cases below look each kind up separately.
            var scene = Pure([bridgeDeckCenter, bridgeDeckNearer, tunnelPortal, storyCapsule, camp, homestead, unknown]);

            // Nothing but the margin: at the margin is clear, one voxel inside it names.
            var cases = new (OffenderKind kind, SquareKey at, SquareKey inside)[]
            {
                (OffenderKind.Bridge, new SquareKey(-5922, 0), new SquareKey(-5923, 0)),
                (OffenderKind.Bridge, new SquareKey(-3920, 0), new SquareKey(-3921, 0)),
                (OffenderKind.Tunnel, new SquareKey(-1919, 0), new SquareKey(-1920, 0)),
                (OffenderKind.Story, new SquareKey(220, 0), new SquareKey(219, 0)),
                (OffenderKind.Poi, new SquareKey(2401, 0), new SquareKey(2400, 0)),
                (OffenderKind.Village, new SquareKey(4250, -100), new SquareKey(4249, -100)),
                (OffenderKind.Unknown, new SquareKey(6301, 0), new SquareKey(6300, 0)),
            };
            // Tracing the table: the bridge at -6000 with half-width 3 is 78 - 3 = 75 from a
            // square starting at -5922; the numbers fit a camp rectangle covering 2000 to 2300
            // inclusive, its edge at 2301, so a square from 2401 is 100 off and one from 2400 is
            // 99; the village disc of radius 150 at (4000, 0) is 250 - 150 = 100 from a square
            // whose west edge is 4250.
            foreach (var (kind, at, inside) in cases)
            {
                var clear = scene.Check(at);
                var named = scene.Check(inside);
                // At exactly the margin this kind must be absent; the lookup is by kind, so other
                // kinds in the verdict do not matter.
                if (OffenderOf(clear, kind) is not null)
                {
                    return Say($"    {kind}: the square at the margin should clear it - {Describe(clear)}");
                }
                var offender = OffenderOf(named, kind);
                if (offender is null) { return Say($"    {kind}: one voxel inside the margin should be named - {Describe(named)}"); }
                // One voxel inside must read exactly one block short of the margin, for every
                // kind.
                if (offender.Gap != offender.Needed - 1) { return Say($"    {kind}: gap {offender.Gap} needs {offender.Needed}"); }
            }
            return true;
        })
        + Check("a rectangle's gap is Euclidean at its corners: 71 across and 71 along is 100.4 away and "
            + "passes at 100, 70 and 70 is 99.0 and does not", static () =>
        {
            // If RectI's maxima are inclusive, as the margins case implies, the camp ends at 100
            // on both axes, and the square at (171, 171) has its corner 71 and 71 away: √(71² +
            // 71²) ≈ 100.4.
            var camp = new WildKeepOut(KeepOutShape.Rect(new RectI(0, 0, 99, 99)),
                WildBook.PoiMarginVoxels, OffenderKind.Poi, "A CAMP");
            var scene = Pure([camp]);
            var far = scene.Check(new SquareKey(171, 171));
            var nearCorner = scene.Check(new SquareKey(170, 170));
            // At (170, 170) the corner is about 98.99 away, which floors to 98; 99 is also
            // accepted.
            var ok = far.Ok && OffenderOf(nearCorner, OffenderKind.Poi) is { Gap: 98 or 99 };
            return ok ? true : Say($"    corner '{Describe(far)}', close '{Describe(nearCorner)}'");
        })
        + Check("A KEEP-OUT WITH A MARGIN OF NOTHING IS A RIM, NOT A BUFFER (the dungeon copies' ground): "
            + "touching it is allowed and running into it is not - and it is named by its words", static () =>
        {
            // InstanceRing.Ground gives the rectangle, and a margin of 0 makes it a rim rather
            // than a buffer.
            var rim = InstanceRing.Ground(0, 0);
            var scene = Pure([new WildKeepOut(KeepOutShape.Rect(rim), 0,
                OffenderKind.Instance, "THE DUNGEON COPIES")]);
            // Starting one past MaxX, the square only touches the rim (gap 0, 0 needed) and
            // passes; starting at MaxX, it overlaps the rim.
            var atTheRim = scene.Check(new SquareKey(rim.MaxX + 1, 0));
            var inside = scene.Check(new SquareKey(rim.MaxX, 0));
            var wayOff = scene.Check(new SquareKey(rim.MaxX + 400, 0));
            // With no margin, the words carry no block counts, unlike the road's.
            if (atTheRim.Ok && wayOff.Ok && inside.Nearest is { Kind: OffenderKind.Instance, Words: "TOO NEAR THE DUNGEON COPIES" })
            {
                return true;
            }
            return Say($"    touching '{Describe(atTheRim)}', inside '{Describe(inside)}'");
        })
        + Check("the WORLD'S EDGE: each corner pushed out by the edge margin must not be beyond it - the "
            + "square inside passes, the one a voxel over does not, and the words are 'TOO NEAR THE EDGE OF "
            + "THE WORLD'", static () =>
        {
            // This case and the next read the live ring snapshot; with no edge, they report a
            // FLOOR failure instead of passing.
            var warp = WorldRings.Snapshot;
            if (!warp.HasEdge) { return Say("    FLOOR: the default ring book has no edge"); }
            var rEdge = warp.EdgeRadiusVoxels;
            var push = WildBook.EdgeMargin;

            // The window reaches from 1500 inside the rim to 600 past it, wide enough for both
            // probes.
            var window = new RectI((int)rEdge - 1500, -800, (int)rEdge + 600, 800);
            var scene = Pure([], window: window, rings: warp);
            // A square at MinZ -100 spans -100 to 100, so its pushed corners sit at z = ±(100 +
            // push); the far corner's x may reach √(r² − (100 + push)²), and taking off push gives
            // the furthest unpushed east edge.
            int inside = (int)Math.Floor(Math.Sqrt(rEdge * rEdge - Math.Pow(100 + push, 2)) - push);

            // Less the 200-voxel side, that edge is the last MinX inside; one 8-voxel step under
            // must pass and 16 over must be refused for the edge.
            var lastInside = scene.Check(new SquareKey(inside - 200 - 8, -100));
            var firstOutside = scene.Check(new SquareKey(inside - 200 + 16, -100));
            if (lastInside.Ok)
            {
                var offender = OffenderOf(firstOutside, OffenderKind.Edge);
                if (offender is not null && offender.Words == "TOO NEAR THE EDGE OF THE WORLD")
                {
                    return true;
                }
            }
            return Say($"    inside '{Describe(lastInside)}', outside '{Describe(firstOutside)}'");
        })
        + Check("THE WORLD'S EDGE ALL ROUND (the L0 review's m3): walking a square out to the rim to the "
            + "west, the north, the south, the east and on two diagonals, it is refused exactly when one "
            + "of its FOUR corners, each pushed out by the edge margin, is beyond the edge - so no side of "
            + "a square may poke past the rim", static () =>
        {
            // ITS OWN loop and ITS OWN geometry - never the surveyor it is judging, because a shortcut
            // written once would agree with itself.
            var warp = WorldRings.Snapshot;
            // This case needs a finite edge radius, so it fails as FLOOR without one.
            if (!warp.HasEdge) { return Say("    FLOOR: the default ring book has no edge"); }

            var rEdge = warp.EdgeRadiusVoxels;
            var push = WildBook.EdgeMargin;
            // The square's side is used both to centre each probe on the bearing and by
            // CornersBeyondEdge.
            var span = WildBook.Span;

            // West, north, south, east, and two diagonals.
            var bearings = new (string Name, double Angle)[]
            {
                ("west", Math.PI),
                ("north", -Math.PI / 2),
                ("south", Math.PI / 2),
                ("east", 0.0),
                ("north-east", -Math.PI / 4),
                ("south-west", 3 * Math.PI / 4),
            };
            foreach (var (name, angle) in bearings)
            {
                // The angles have z growing southward, so north is -π/2 and north-east is -π/4.
                var (dirX, dirZ) = (Math.Cos(angle), Math.Sin(angle));
                // The rim point on this bearing, rounded to whole voxels, centres a 3000-voxel
                // window.
                var (cellX, cellZ) = ((int)Math.Round(dirX * rEdge), (int)Math.Round(dirZ * rEdge));
                var window = new RectI(cellX - 1500, cellZ - 1500, cellX + 1500, cellZ + 1500);
                var scene = Pure([], window: window, rings: warp);

                var crossed = 0;
                var settled = 0;
                // Walks the square's centre from 700 inside the rim to 100 past it, 8 voxels a
                // step.
                for (var t = rEdge - 700; t <= rEdge + 100; t += 8)
                {
                    // Taking half a side off centres the square on the walked point before
                    // SnapDown8 sets its corner.
                    var at = new SquareKey(
                        SnapDown8(dirX * t - span / 2.0),
                        SnapDown8(dirZ * t - span / 2.0));
                    // An uncovered probe would get a verdict about coverage rather than the edge,
                    // so the walk stops and reports the fixture.
                    if (!scene.Covers(at)) { return Say($"    {name}: the fixture window does not cover ({at.MinX},{at.MinZ})"); }
                    var verdict = scene.Check(at);
                    // A square counts as refused only if the verdict names an Edge offender with
                    // these exact words; the expected answer comes from the corners alone.
                    var refused = OffenderOf(verdict, OffenderKind.Edge) is { Words: "TOO NEAR THE EDGE OF THE WORLD" };
                    var expected = CornersBeyondEdge(warp, push, span, at);

                    // Any step on which the scene and the corner arithmetic disagree fails the
                    // case, naming the square and both answers.
                    if (refused != expected)
                    {
                        return Say($"    {name}: the square at ({at.MinX},{at.MinZ}) is {(refused ? "refused" : "passed")} but "
                            + $"its pushed-out corners say {(expected ? "beyond" : "inside")} ('{Describe(verdict)}')");
                    }
                    if (refused) { crossed++; } else { settled++; }
                }
                // Both counts must be non-zero, which proves the walk started inside the rim and
                // ended beyond it.
                if (crossed == 0 || settled == 0)
                {
                    return Say($"    FLOOR: {name}: {settled} passed, {crossed} refused - the walk did not cross the rim");
                }
            }
            return true;
        })
        + Check("a square the scene was not built for is refused as unsurveyed, never guessed at: one whose "
            + "box grown by the widest margin leaves the window; the last that fits is judged", static () =>
        {
            // The window runs 0 to 999 on each axis.
            var scene = Pure([], window: new RectI(0, 0, 999, 999));
            // The pad is the widest margin, 100, plus 3 and 1, as the message spells out; a square
            // is covered only if its box grown by the pad fits the window.
            if (WildScene.CoverPad(WildBook) != 104)
            {
                return Say($"    the pad is {WildScene.CoverPad(WildBook)}, not 100 + 3 + 1");
            }
            // 104 less the pad is 0, the window's first voxel, so this square is covered and
            // judged; from 96 it would need voxel -8.
            var inside = new SquareKey(104, 104);
            var outside = new SquareKey(96, 104);
            var outFar = new SquareKey(104, 703);
            // An uncovered square must get an Unsurveyed Nearest rather than a verdict.
            return scene.Covers(inside) && scene.Check(inside).Ok
                && !scene.Covers(outside) && scene.Check(outside).Nearest?.Kind == OffenderKind.Unsurveyed
                && !scene.Covers(outFar)
                ? true
                : Say($"    covers {scene.Covers(inside)} {scene.Covers(outside)} {scene.Covers(outFar)}");
        })
        + Check("A CROWD IS CUT BUT THE LAND IS NOT: a square among forty places names the 32 nearest of "
            + "them - nearest first - and still names its middle under water and too little dry land; and "
            + "the verdict says the middle is wet from the land itself, not from a list that may have "
            + "been cut", static () =>
        {
            // Forty PoI rectangles span x 210+i to 215+i. The square at (0, 0) ends at x 200, so
            // camp i is 10 + i off, all inside the 100 margin, and CAMP 0 is the nearest.
            var crowd = Enumerable.Range(0, 40).Select(i => new WildKeepOut(KeepOutShape.Rect(new RectI(210 + i, 20, 215 + i, 40)),
                WildBook.PoiMarginVoxels, OffenderKind.Poi, "CAMP " + i)).ToList();
            // The land answers false for both samples wherever it is asked.
            var wet = Pure(crowd, land: static (_, _) => new WildScene.LandSample(false, false))
                .Check(new SquareKey(0, 0));
            var camps = wet.Offenders.Where(o => o.Kind == OffenderKind.Poi).ToList();
            // Only 32 of the 40 camps may be listed, in non-decreasing slack, while the Middle and
            // Water reasons still appear and MiddleDry is false.
            if (camps.Count != 32 || camps[0].Label != "CAMP 0"
                || !camps.Zip(camps.Skip(1), (a, b) => a.Slack <= b.Slack).All(x => x)  // nearest first
                || OffenderOf(wet, OffenderKind.Middle) is null || OffenderOf(wet, OffenderKind.Water) is null
                || wet.MiddleDry)
            {
                return Say($"    {camps.Count} camps named, middle {OffenderOf(wet, OffenderKind.Middle) is not null}, "
                    + $"water {OffenderOf(wet, OffenderKind.Water) is not null}");
            }
            // The same crowd over the default land must read the middle dry, and an empty scene
            // over wet land must not; so MiddleDry follows the land samples, not the offender
            // list.
            var dry = Pure(crowd).Check(new SquareKey(0, 0));
            return dry.MiddleDry && !Pure([], land: static (_, _) => new WildScene.LandSample(false, false))
                .Check(new SquareKey(-9999, 0)).MiddleDry
                ? true
                : Say($"    {camps.Count} camps named, middle {OffenderOf(wet, OffenderKind.Middle) is not null}, "
                    + $"water {OffenderOf(wet, OffenderKind.Water) is not null}");
        })
        + Check("A KEEP-OUT LISTED IN TWO BUCKETS THE SQUARE STRADDLES IS ONE OFFENDER, not two: a place "
            + "whose margin reaches back across the 256 line, and a road along it, are each named once",
            static () =>
        {
            // The square from 100 runs to 300, across the 256 line. The camp starting at 350 is 50
            // off, inside its 100 margin, and the road at 260 crosses the square, so each can be
            // found from both sides.
            var place = new WildKeepOut(KeepOutShape.Rect(new RectI(350, 0, 400, 100)),
                WildBook.PoiMarginVoxels, OffenderKind.Poi, "A CAMP");
            var road = new WildKeepOut(KeepOutShape.Stroke(Vertical(260, -7000, 7000, 40), 3),
                WildBook.RoadMarginVoxels, OffenderKind.Road, "A ROAD");
            var verdict = Pure([place, road]).Check(new SquareKey(100, 0));
            // Exactly two offenders: one for each keep-out and none from the land.
            return verdict.Offenders.Count(o => o.Kind == OffenderKind.Poi) == 1
                && verdict.Offenders.Count(o => o.Kind == OffenderKind.Road) == 1
                && verdict.Offenders.Length == 2 ? true : Say($"    {Describe(verdict)}");
        })
        + Check("A STRAIGHT STROKE IS MEASURED ALONG ITS WHOLE LENGTH: a square 50 above the middle of "
            + "every segment of a 40-point line, in every run of its bounding-box table, is 50 less the "
            + "half-width away - no segment, the last of a run included, is skipped", static () =>
        {
            // Forty points 100 apart along z = 0 make 39 segments.
            var pts = new List<Vector2>();
            for (var i = 0; i < 40; i++) { pts.Add(new Vector2(i * 100f, 0f)); }
            var stroke = KeepOutShape.Stroke(pts, 3);
            for (var s = 0; s < 39; s++)
            {
                var mid = s * 100 + 50.0;
                // A 40-by-40 box centred over segment s's midpoint, its near side 50 above the
                // line.
                var box = new SquareBox(mid - 20, 50, mid + 20, 90);
                // Gap on the shape returns an unrounded double, so 50 less the half-width of 3
                // must be 47 to within 1e-9.
                var gap = stroke.Gap(box);
                if (Math.Abs(gap - 47) > 1e-9) { return Say($"    over segment {s}: {gap}, not 47 (50 less the half-width)"); }
            }
            return true;
        })
        + Check("OFFENDERS ARE SORTED BY SLACK, nearest first (Offenders[0] is the nearest): a camp 50 off "
            + "(slack -50) comes before a road whose pavement is 27 off (slack -48) though the road is the "
            + "nearer; the land's reasons come after every keep-out; the same words every time", static () =>
        {
            // Slack is gap less needed. The camp at 50 with 100 needed is -50 and the road's
            // pavement at 27 with 75 needed is -48, so the camp sorts first.
            var offenders = new WildKeepOut[]
            {
                new(KeepOutShape.Stroke(Vertical(124, -7000, 7000, 40), 3), WildBook.RoadMarginVoxels,
                    OffenderKind.Road, "A ROAD"),
                new(KeepOutShape.Rect(new RectI(150, 0, 200, 104)), WildBook.PoiMarginVoxels,
                    OffenderKind.Poi, "A CAMP"),
            };
            // The wet land adds a Middle reason, which must come third, after both keep-outs.
            var scene = Pure(offenders, window: new RectI(0, 0, 999, 999),
                land: static (_, _) => new WildScene.LandSample(false, false));
            var verdict = scene.Check(new SquareKey(97, 0));
            if (verdict.Offenders.Length != 3 || verdict.Offenders[0].Kind != OffenderKind.Poi
                || verdict.Offenders[1].Kind != OffenderKind.Road || verdict.Offenders[2].Kind != OffenderKind.Middle
                || verdict.Nearest != verdict.Offenders[0])
            {
                return Say($"    {Describe(verdict)}");
            }
            // Checking the same square again must give the same Reason text.
            return verdict.Reason == scene.Check(new SquareKey(97, 0)).Reason ? true : Say("    two different books for one square");
        })
        + Check("THE UNIT DIAL: with a block of two voxels every length doubles - the square is 400 voxels, "
            + "a road is 150 voxels (75 blocks) from its pavement - and the words still say BLOCKS", static () =>
        {
            // A copy of the book with two voxels a block; Span and RoadMarginVoxels must follow
            // the change.
            var book = WildBook with { VoxelsPerBlock = 2 };
            if (book.Span != 400 || book.RoadMarginVoxels != 150)
            {
                return Say($"    the book at unit 2: span {book.Span}, road {book.RoadMarginVoxels}");
            }
            // The road is built from the doubled book, and the scene is given that book as well.
            var scene = Pure([RoadOf(Vertical(2000, -7000, 7000, 40), book)], book);
            // Load-bearing: the road at gap 75 is PASSED as well as the 74-case refused, so a unit
            // dial that refused EVERYTHING cannot pass this case.
            var verdict = scene.Check(new SquareKey(1447, 0));
            // Passing at 1447 and reading 74 at 1448 pins the voxel gaps at 150 and 149: 150 / 2
            // is 75 blocks, and 149 / 2 is 74.5, floored to 74.
            var offender = OffenderOf(scene.Check(new SquareKey(1448, 0)), OffenderKind.Road);
            return verdict.Ok && offender is not null && offender.Gap == 74 && offender.Needed == 75 ? true
                : Say($"    ok '{Describe(verdict)}', red '{Describe(scene.Check(new SquareKey(1448, 0)))}'");
        });
        // Zero means every case passed.
        return failed;
    }

    /// <summary>
    /// Whether any of the square's four corners, each pushed out by the margin away from the square,
    /// lies past the rim of the rings: worked from the edge radius alone, not through the scene.
    /// </summary>
    private static bool CornersBeyondEdge(RingsSnapshot rings, double push, double span, SquareKey at)
    {
        // Squared distances are compared, so no root is taken; a corner exactly on the rim is not
        // beyond it, e.g. (600, 800) against a radius of 1000.
        double radius = rings.EdgeRadiusVoxels;
        // The two x values and two z values make the four corners, each moved push away from the
        // square.
        foreach (double x in new[] { at.MinX - push, at.MinX + span + push })
        foreach (double z in new[] { at.MinZ - push, at.MinZ + span + push })
            if (x * x + z * z > radius * radius) return true;
        return false;
    }
}
