/*
 * Self-checks for homestead placement: where a player is set down at a drafting table, how a
 * table's turn is read from a prop list, how public roads, bridges, tunnels and railways become
 * keep-out strokes, and how the land ground switches from the landform's surface to shaped ground.
 * Each check builds its own small world, rig or feature set, runs the code under test, and returns
 * true when every case holds; otherwise it returns what Say gives for the first failing message.
 * Checks that add feature layers to a world clear them in a finally block, so later checks never
 * see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>Where a player is set down at a drafting table: the nearest
    /// place the body fits on the line they came by, at the table's board over
    /// a step up or down, and where they stood when the body fits nowhere.</summary>
    private static bool CheckBenchStance()
    {
        BenchStaging staging = BenchStaging.Of(BenchKind.Drafting);
        // The table's half extents come from this asset, so a missing asset ends the check at once
        // instead of measuring against nothing.
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(Benches.AssetOf(BenchKind.Drafting));
        if (asset == null)
        {
            return Say("    the table's asset is not in the library");
        }
        (float halfX, float halfZ) = BuildingDesign.FurnitureHalfExtent(asset, 0);
        // The centre is set half a table in from column 20, 20, so the table's near edges run
        // along x = 20 and z = 20 and its far edges at 20 + 2 * half extent.
        Vector3 centre = new Vector3(20f + halfX, StanceFloor, 20f + halfZ);
        var bench = new BenchStaging.BenchPlace(centre, 0, halfX, halfZ);
        // The same checker, holding the table's centre, judges every stance produced below.
        var check = new TableStanceCheck { centre = centre };
        StanceWorld walled = StanceFlatWorld();
        StanceTable(walled, asset, 0, 20, 20);
        // A stone wall across z = 18, two blocks short of the table's near z edge, spanning x 0 to
        // 47 and heights 50 to 61, so no body fits on the table's front side.
        for (int x = 0; x < 48; x++)
        {
            for (int y = 50; y < 62; y++)
            {
                walled.Set(x, y, 18, BlockType.Stone);
            }
        }
        // Two approaches along the axes: 4.5 blocks out along +Z (behind) and 4.5 blocks out along
        // +X (the end), both at the table's floor.
        foreach ((string how, Vector3 offset) in new[]
        {
            ("from behind it", new Vector3(0f, 0f, 4.5f)),
            ("from its end", new Vector3(4.5f, 0f, 0f)),
        })
        {
            string label = "with the table's front walled in, pressed " + how;
            Vector3 pressedFrom = centre + offset;
            // If the starting point itself were blocked, any stance would pass trivially, so the
            // check refuses to go on.
            if (!StanceFits(walled, pressedFrom))
            {
                return Say("    " + label + ": the place pressed from is not one a body fits - this check proves nothing");
            }
            BenchStaging.Stance stance = staging.StanceAt(bench, pressedFrom, f => StanceFits(walled, f), p => StanceAir(walled, p));
            if (!check.StanceHolds(walled, stance, StanceFloor, label, out string problem))
            {
                return Say(problem);
            }
            // The approach direction as a unit vector, for example (0, 0, 1) when pressed from
            // behind.
            Vector3 along = Vector3.Normalize(offset);
            // The scan for the true nearest fit starts at the horizontal distance where
            // TradeJobs.BenchStance would put the player, with height flattened out.
            float oldDistance = Vector3.Distance(
                TradeJobs.BenchStance(centre, pressedFrom).Item1 with { Y = 0f }, centre with { Y = 0f });
            float nearest = float.NaN;
            // Steps outward along the approach line in 0.01-block increments, at most 300 steps,
            // which is 3 blocks past the old distance. The first distance where the body fits is
            // taken; NaN remains if none fits.
            for (int i = 0; i < 300; i++)
            {
                float distance = oldDistance + i * 0.01f;
                if (StanceFits(walled, centre + along * distance))
                {
                    nearest = distance;
                    break;
                }
            }
            float setDown = Vector3.Distance(stance.Stand with { Y = 0f }, centre with { Y = 0f });
            Vector3 direction = Vector3.Normalize(new Vector3(stance.Stand.X - centre.X, 0f, stance.Stand.Z - centre.Z));
            // The stance passes only if it lies on the approach line (direction within 0.001) and
            // sits between nearest - 0.011 and nearest + 0.261. The 0.011 allows for the 0.01 scan
            // step. For example, nearest 1.20 accepts set-down distances from 1.189 to 1.461.
            if (float.IsNaN(nearest) || Vector3.Distance(direction, along) > 0.001f
                || setDown < nearest - 0.011f || setDown > nearest + 0.25f + 0.011f)
            {
                return Say($"    {label}, the player is set down {setDown:0.00} blocks from the table's middle on the line they came by: not the nearest place the body fits ({nearest:0.00}, from the old stance's {oldDistance:0.00})");
            }
        }
        // Each pass builds a fresh world with the ground in front of the table one block lower or
        // higher, so the two cases cannot leak into each other.
        foreach (int rise in new[] { -1, 1 })
        {
            StanceWorld stepped = StanceFlatWorld();
            StanceTable(stepped, asset, 0, 20, 20);
            for (int x = 0; x < 48; x++)
            {
                for (int z = 0; z < 20; z++)
                {
                    // For z 0 to 19, the side in front of the table's near edge, the lower case
                    // clears y = 49 and lays stone at y = 48. The higher case lays stone at y =
                    // 50. The player's footing is then StanceFloor + rise.
                    if (rise < 0)
                    {
                        stepped.Set(x, 49, z, BlockType.Air);
                        stepped.Set(x, 48, z, BlockType.Stone);
                    }
                    else
                    {
                        stepped.Set(x, 50, z, BlockType.Stone);
                    }
                }
            }
            float ground = StanceFloor + rise;
            string label = "with the ground in front of the table a step " + (rise < 0 ? "lower" : "higher");
            // The player presses in 4 blocks straight in front of the table's centre, standing on
            // the changed ground.
            Vector3 pressedFrom = new Vector3(centre.X, ground, centre.Z - 4f);
            if (!StanceFits(stepped, pressedFrom))
            {
                return Say("    " + label + ": the place pressed from is not one a body fits - this check proves nothing");
            }
            BenchStaging.Stance stance = staging.StanceAt(bench, pressedFrom, f => StanceFits(stepped, f), p => StanceAir(stepped, p));
            if (!check.StanceHolds(stepped, stance, ground, label, out string problem))
            {
                return Say(problem);
            }
            float nearest = float.NaN;
            // Scans from half the player's width off the front edge, 0.01 blocks at a time for up
            // to 2 blocks, for the first spot in front of the centre where the body fits on that
            // ground.
            for (int i = 0; i < 200; i++)
            {
                float gap = Player.Width / 2f + i * 0.01f;
                if (StanceFits(stepped, new Vector3(centre.X, ground, centre.Z - halfZ - gap)))
                {
                    nearest = gap;
                    break;
                }
            }
            // A positive value means the stand point lies in front of the table's front edge at z
            // = centre.Z - halfZ.
            float offFront = centre.Z - halfZ - stance.Stand.Z;
            // The stand must stay on the table's centre line (x within 0.01) and lie between
            // nearest - 0.011 and nearest + 0.061, because MathF.Min(0.05f, 0.1f) is 0.05. For
            // example, nearest 0.40 accepts 0.389 to 0.461.
            if (float.IsNaN(nearest) || MathF.Abs(stance.Stand.X - centre.X) > 0.01f
                || offFront < nearest - 0.011f || offFront > nearest + MathF.Min(0.05f, 0.1f) + 0.011f)
            {
                return Say($"    {label}, the player stands {offFront:0.00} blocks off the table's front edge: not at its board (the nearest place the body fits on that ground is {nearest:0.00})");
            }
        }
        // A diagonal spot 3 blocks out on both X and Z; its facing is taken from
        // TradeJobs.BenchStance for comparison.
        Vector3 stood = centre + new Vector3(3f, 0f, 3f);
        float facing = TradeJobs.BenchStance(centre, stood).Item2;
        // Both stances use a fit test that rejects every spot. The first treats every probe as air
        // and the second treats none as air, so only the camera's placement should differ between
        // them.
        BenchStaging.Stance airBehind = staging.StanceAt(bench, stood, _ => false, _ => true);
        BenchStaging.Stance boxedIn = staging.StanceAt(bench, stood, _ => false, _ => false);
        // With nowhere to fit, the player must stay exactly where they stood, compared per axis
        // through Rounded.
        if (Rounded(airBehind.Stand.X) != Rounded(stood.X) || Rounded(airBehind.Stand.Y) != Rounded(stood.Y)
            || Rounded(airBehind.Stand.Z) != Rounded(stood.Z))
        {
            return Say($"    where the body fits nowhere, the player is set down at ({airBehind.Stand.X:0.00}, {airBehind.Stand.Y:0.00}, {airBehind.Stand.Z:0.00}), not where they stood ({stood.X:0.00}, {stood.Y:0.00}, {stood.Z:0.00})");
        }
        if (Rounded(airBehind.Facing) != Rounded(facing))
        {
            return Say($"    where the body fits nowhere, the player is turned to {airBehind.Facing:0.00}, not to the table ({facing:0.00})");
        }
        // With air behind, the view must be the facing turned by pi, straight behind the player,
        // to within 0.001 as measured by StanceTurn.
        if (MathF.Abs(StanceTurn(airBehind.View, airBehind.Facing + MathF.PI)) > 0.001f)
        {
            return Say($"    where the body fits nowhere and there is air behind them, the camera hangs at {airBehind.View:0.00}, not straight behind the player ({airBehind.Facing + MathF.PI:0.00})");
        }
        // Boxed in on every side, the view must equal the facing itself, to within 0.001.
        return !(MathF.Abs(StanceTurn(boxedIn.View, boxedIn.Facing)) > 0.001f)
            || Say($"    boxed in on every side, the camera hangs at {boxedIn.View:0.00}, not the old way over the bench ({boxedIn.Facing:0.00})");
    }

    /// <summary>A table's turn is read from the prop standing exactly at the
    /// bench's middle; a missing table or an empty list is turn 0.</summary>
    private static bool CheckTableTurn()
    {
        string table = Benches.AssetOf(BenchKind.Drafting);
        Vector3 middle = new Vector3(105.5f, 140f, 77.5f);
        Vector3 aside = new Vector3(105.5f, 140f, 83.5f);
        // Each of the four turns is tried. The decoys carry (turn + 1), (turn + 2) and (turn + 3)
        // mod 4, so they never share the expected turn, and a wrong pick always shows up.
        for (int turn = 0; turn < 4; turn++)
        {
            // Only the upper-cased table name at the exact middle carries the expected turn. A rug
            // and a lamp share that middle, and a correctly named table stands 6 blocks aside. So
            // the lookup must match on both position and table name, without regard to case.
            int found = BenchStaging.TurnAt(new List<(string, Vector3, bool, int)>
            {
                ("rug_big", middle, false, (turn + 1) % 4),
                (table, aside, false, (turn + 2) % 4),
                (table.ToUpperInvariant(), middle, false, turn),
                ("lamp_floor", middle, false, (turn + 3) % 4),
            }, middle, table);
            if (found != turn)
            {
                return Say($"    a table turned {turn} is found turned {found}: the prop list is not read for the table standing exactly at the bench's middle");
            }
        }
        // The only table present is the one aside; with nothing at the middle, the turn must fall
        // back to 0.
        if (BenchStaging.TurnAt(new List<(string, Vector3, bool, int)>
        {
            ("rug_big", middle, false, 3),
            (table, aside, false, 2),
        }, middle, table) != 0)
        {
            return Say("    a table that is not in the list is not turn 0");
        }
        return BenchStaging.TurnAt(Array.Empty<(string, Vector3, bool, int)>(), middle, table) == 0
            || Say("    an empty list is not turn 0");
    }

    private static bool AnyColumn(int x, int z) => true;

    /// <summary>Public roads, bridges, tunnels and railways become keep-out
    /// strokes: a chair 7 blocks off one is refused, 8 off is allowed, both
    /// for the strokes alone and through the placement door.</summary>
    private static bool CheckPublicStrokes()
    {
        HomesteadRules rules = ClaimBook;
        Vector2[] roadLine = Vertical(4150d, -2100, -1700, 40);
        var area = new RectI(3000, -3000, 5000, -1000);
        // The road and sameRoad share line, heights and area, yet one road stroke is expected. The
        // road marked with a Homestead adds none.
        var road = new RoadFeature(roadLine, FlatHeights(roadLine.Length), area, BlockType.Gravel, 1, 92);
        var sameRoad = new RoadFeature(roadLine, FlatHeights(roadLine.Length), area, BlockType.Gravel, 1, 92);
        var ownRoad = new RoadFeature(Vertical(4090d, -2100, -1700, 40), FlatHeights(11), area, BlockType.Gravel, 1, 92) { Homestead = "hs_fixture" };
        var shortBridge = new BridgeFeature(new[] { new Vector2(4060f, -1950f), new Vector2(4060f, -1920f) }, 100);
        var longBridge = new BridgeFeature(new[] { new Vector2(4120f, -2100f), new Vector2(4120f, -1700f) }, 100);
        var bore = new TunnelBore(new[] { new Vector2(4100f, -2100f), new Vector2(4100f, -1700f) }, new[] { 149f, 149f });
        // The tunnel features are two halves of one bore, split at z = -1900, and must yield one
        // tunnel stroke.
        var tunnelSouth = new TunnelFeature(bore, new RectI(3000, -3000, 5000, -1900));
        var tunnelNorth = new TunnelFeature(bore, new RectI(3000, -1899, 5000, -1000));
        var railway = new StrokeRailFeature(new RectI(4020, -2100, 4040, -1700), new[] { new Vector2(4030f, -2100f), new Vector2(4030f, -1700f) }, "A RAILWAY");
        var rail = new RailFeature(new RectI(4170, -2100, 4190, -1700), 120);
        var stray = new StrayFeature(new RectI(4040, -1990, 4050, -1980));
        var ownRail = new RailFeature(new RectI(4080, -1990, 4090, -1980), 120) { Homestead = "hs_fixture" };
        WorldFeature[] features = { road, sameRoad, ownRoad, shortBridge, longBridge, tunnelSouth, tunnelNorth, railway, rail, stray, ownRail };
        var strokes = HomesteadPlacement.PublicStrokesOf(features, rules);
        var held = new KeepOutStrokes { strokes = strokes };
        // The expected tallies are 1 road, 2 bridges (short and long), 1 tunnel and 1 travel
        // stroke from the four rail-like features: 5 in all, each shaped as a stroke.
        if (held.CountOf(OffenderKind.Road) != 1 || held.CountOf(OffenderKind.Bridge) != 2
            || held.CountOf(OffenderKind.Tunnel) != 1 || held.CountOf(OffenderKind.Travel) != 1
            || strokes.Count != 5 || strokes.Any(k => k.Shape.Type != KeepOutKind.Stroke))
        {
            return Say($"    the strokes: roads {held.CountOf(OffenderKind.Road)}, bridges {held.CountOf(OffenderKind.Bridge)}, tunnels {held.CountOf(OffenderKind.Tunnel)}, travel {held.CountOf(OffenderKind.Travel)} of {strokes.Count} (want 1, 2, 1, 1 of 5, every one a stroke)");
        }
        // For every stroke, a chair 7 blocks off must be refused with exactly this message, naming
        // the stroke's label and the pad. A chair 8 blocks off must get null, meaning it is
        // allowed.
        foreach (IWildKeepOut stroke in strokes)
        {
            if (ChairRefusal(stroke, 7) != $"TOO NEAR {stroke.Label} - 7 BLOCKS, NEEDS {rules.ObstructPad}")
            {
                return Say($"    a chair 7 off {stroke.Label} ({stroke.Kind}): '{ChairRefusal(stroke, 7)}'");
            }
            string? refusal = ChairRefusal(stroke, 8);
            if (refusal != null)
            {
                return Say($"    a chair 8 off {stroke.Label} ({stroke.Kind}) was refused: '{refusal}'");
            }
        }
        HomesteadRecord record = EditRec(new[] { new Lattice(0, 0), new Lattice(1, 0) });
        RectI squares = HomesteadPlacement.Bounds(record, rules);
        RectI window = HomesteadPlacement.StrokeWindow(record, rules);
        // The stroke window must reach at least ObstructPad beyond the homestead's squares on all
        // four sides; otherwise a stroke just outside could be missed.
        if (window.MinX > squares.MinX - rules.ObstructPad || window.MaxX < squares.MaxX + rules.ObstructPad
            || window.MinZ > squares.MinZ - rules.ObstructPad || window.MaxZ < squares.MaxZ + rules.ObstructPad)
        {
            return Say($"    the window {window} does not reach {rules.ObstructPad} past the squares {squares}");
        }
        TerrainGenerator world = EngineWorld();
        EditRig rig = NewEditRig(2, 0, 0, world, 0);
        // Two free cells are needed; the first is used for the chair.
        if (rig.Cells.Count < 2)
        {
            return Say("    FLOOR: the rig has no free cells");
        }
        (int cellX, int cellZ) = rig.Cells[0];
        // Converts the chair's cell into world block coordinates using the homestead's founder
        // offset.
        int footX = rig.Record.FounderX + cellX;
        int footZ = rig.Record.FounderZ + cellZ;
        // This bridge is only a ruler: it is built to read HalfWidth for a width of 100 and is
        // never added to the world.
        var measure = new BridgeFeature(new[] { new Vector2(0f, footZ - 200), new Vector2(0f, footZ + 200) }, 100);
        // The chair's block spans footX to footX + 1, so the bridge's near edge sits 7 blocks from
        // it. For example, footX 500 with a HalfWidth of 2 puts the centre at 510 and the near
        // edge at 508, 7 past 501.
        int bridgeX = footX + 1 + 7 + measure.HalfWidth;
        // The predicates IsFootRoad and IsBridge recognise the laid features by these coordinates.
        held.footX = footX;
        held.bridgeX = bridgeX;
        var bridge = new BridgeFeature(new[] { new Vector2(bridgeX, footZ - 200), new Vector2(bridgeX, footZ + 200) }, 100);
        Vector2[] laidLine = Vertical(footX + 40, footZ - 200, footZ + 200, 40);
        var laidRoad = new RoadFeature(laidLine, FlatHeights(laidLine.Length),
            new RectI(footX - 400, footZ - 400, footX + 400, footZ + 400), BlockType.Gravel, 1, 92);
        // The laid road sits 40 blocks to the side of the chair and the bridge 7 off; the layer is
        // cleared in the finally block below.
        world.Features.SetLayer("e1_review_strokes", [bridge, laidRoad]);
        try
        {
            // Strokes are gathered from the live world inside the rig's own stroke window, so this
            // proves the window reaches both laid features.
            IReadOnlyList<IWildKeepOut> laid = HomesteadPlacement.PublicStrokes(
                world, HomesteadPlacement.StrokeWindow(rig.Record, rig.Host.Rules), rig.Host.Rules);
            bool foundRoad = laid.Any(held.IsFootRoad);
            bool foundBridge = laid.Any(held.IsBridge);
            if (!foundRoad || !foundBridge)
            {
                return Say($"    PublicStrokes over the planner found the laid road: {foundRoad}, the laid bridge: {foundBridge} (of {laid.Count} strokes)");
            }
            HomesteadPlan plan = rig.Plan();
            plan.Props.Add(Prop("pp_chair", cellX, cellZ, 0, false));
            HomesteadOffice.ArrangeResult arranged = rig.Arrange(plan, null, new HomesteadOffice.PlacementExtras { Strokes = laid });
            // At the placement door, the 7-block chair must fail with the bridge message, and the
            // rig's chair count must still read 2 afterwards.
            if (arranged.Ok || arranged.Line != $"TOO NEAR A BRIDGE - 7 BLOCKS, NEEDS {rules.ObstructPad}"
                || rig.Count("pp_chair") != 2)
            {
                return Say($"    a chair 7 off the laid bridge at the door: ok {arranged.Ok}, '{arranged.Line}'");
            }
            HomesteadPlan farther = rig.Plan();
            // One cell lower on x moves the chair a block away from the bridge, to 8 off, which
            // must be allowed.
            farther.Props.Add(Prop("pp_chair", cellX - 1, cellZ, 0, false));
            return rig.Arrange(farther, null, new HomesteadOffice.PlacementExtras { Strokes = laid }).Ok
                || Say("    a chair 8 off the laid bridge was refused at the door");
        }
        finally
        {
            world.Features.SetLayer("e1_review_strokes", Array.Empty<WorldFeature>());
        }
    }

    private static IReadOnlyList<IWildKeepOut> NoStrokes(HomesteadRecord record) => Array.Empty<IWildKeepOut>();

    private static bool NoCheck() => true;

    /// <summary>The land ground reads the landform's surface until an exact
    /// window is set, then the shaped ground inside it; setting the window and
    /// forgetting the ground both move its version.</summary>
    private static bool CheckLandGround()
    {
        EditRig rig = NewEditRig(0, 0, 0, null, 0);
        var world = rig.World;
        HomesteadRecord record = rig.Record;
        int x = record.FounderX + 100;
        int z = record.FounderZ + 100;
        // Raises a 5 by 5 square around the test column by 5 blocks, well inside the homestead's
        // reach but 100 blocks off the founder.
        world.Features.SetLayer("re-raise", [new RaiseFeature(new RectI(x - 2, z - 2, x + 2, z + 2), 5)]);
        try
        {
            // NaturalHeight ignores the raise and GetHeight includes it; unless they differ by
            // exactly 5, the rest would prove nothing.
            int bare = world.NaturalHeight(x, z);
            int raised = world.GetHeight(x, z);
            if (raised != bare + 5)
            {
                return Say($"    FLOOR: the raised ground is {raised}, the bare land {bare}");
            }
            var ground = new LandGround(world);
            int version = ground.Version;
            // Before any window is set, Top at a fractional point inside the column must give the
            // bare landform's surface, and the ground must not report Exact.
            if (ground.Top(x + 0.4f, z + 0.9f) != SurfaceAt(world, x, z, bare) || ground.Exact)
            {
                return Say($"    before the survey the column is {ground.Top(x, z)}, the landform's surface is {SurfaceAt(world, x, z, bare)}");
            }
            // A 17 by 17 window centred on the raised column; the version must move and Exact must
            // turn true.
            ground.UseExactIn(new RectI(x - 8, z - 8, x + 8, z + 8));
            if (ground.Version == version || !ground.Exact)
            {
                return Say("    setting the exact window did not move the version");
            }
            if (ground.Column(x, z) != SurfaceAt(world, x, z, raised))
            {
                return Say($"    inside the window the column is {ground.Column(x, z)}, the shaped surface is {SurfaceAt(world, x, z, raised)} (the bare land {SurfaceAt(world, x, z, bare)}): a cheap height outlived the exact ground");
            }
            // The column next door also lies in the raised square, so it too must read the shaped
            // height.
            if (ground.Column(x + 1, z) != SurfaceAt(world, x + 1, z, world.GetHeight(x + 1, z)))
            {
                return Say("    a column beside the raised one is not the shaped ground");
            }
            // Eighty blocks out lies outside the window, where the landform's natural surface
            // still applies.
            int outsideX = x + 80;
            if (ground.Column(outsideX, z) != SurfaceAt(world, outsideX, z, world.NaturalHeight(outsideX, z)))
            {
                return Say("    outside the window the column is not the landform's");
            }
            // The raised column is asked for again after other columns, so an answer that differs
            // on the second read fails here.
            if (ground.Column(x, z) != SurfaceAt(world, x, z, raised))
            {
                return Say("    the same column asked again, after others were asked, is another height");
            }
            int before = ground.Version;
            ground.Forget();
            if (ground.Version == before)
            {
                return Say("    forgetting the ground did not move the version");
            }
            // A ground built from a function is exact from the start. Column (3, 4) gives 7 + 3 =
            // 10, and Top at (3.9, 4.1) must give the same 10 for that column.
            var own = new LandGround((cx, cz) => 7f + cx);
            return own.Column(3, 4) == 10f && own.Top(3.9f, 4.1f) == 10f && own.Exact
                || Say("    a ground of a check's own is not its function");
        }
        finally
        {
            // Removes the raise so other checks on this world see the bare land.
            world.Features.SetLayer("re-raise", Array.Empty<WorldFeature>());
        }
    }
}
