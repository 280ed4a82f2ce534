/*
 * Runs four self-tests of the drafting office and its bench: where the drafter stands, whether E
 * reaches the table before the drafter, the drafting hand poses, and how the player is stood at a
 * bench. Each test stages its own world or reads Game source text, reports the first failure
 * through Say and stops, and prints a one-line summary when it passes. The first two tests stage
 * the office through StageTheOffice. The first and third ask BenchStaging.StanceAt for a stance,
 * passing it StanceFits and StanceAir as its body and air tests. The last test only matches exact
 * code snippets with Pins and does not run the game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // ---- the drafter is not within reach of what he is made to draw on ------

    /// <summary>The drafter stands where the design puts him, on open floor inside the office, clear of every place the player is stood at the table, and with room ahead of him on his way to the front door.</summary>
    private static bool DrafterFreeOfTheTable()
    {
        // StageTheOffice returns null and puts the reason in why when the office cannot be staged.
        var stage = StageTheOffice(out var why);
        if (stage is null) return Say("    " + why);

        // The design is reopened as a FreeBuilding so that bounds, spawn and floor checks all use
        // design cell coordinates.
        var stage2 = FreeBuilding.Open(stage.Design);
        var bounds = stage2.Bounds();
        if (bounds is not { } box) return Say("    the office is empty");
        var spawn = stage2.NpcSpawn;
        if (spawn is not { } spot) return Say("    the drafter has no spot to stand on");
        // The publish offset maps design cells to structure cells. For example, spot (12, 9) with
        // offset (2, 1) must be stored on the office as (10, 8), or saving the design would move
        // the drafter.
        var (offX, offZ) = BuildingExport.PublishOffset(stage.Design);
        if (stage.Office.NpcSpawnX != spot.X - offX || stage.Office.NpcSpawnZ != spot.Z - offZ)
            return Say($"    the structure puts the drafter at ({stage.Office.NpcSpawnX}, {stage.Office.NpcSpawnZ}) and the design at ({spot.X}, {spot.Z}) (offset {offX}, {offZ}): a SAVE in the forge would move him");
        if (!stage2.OpenFloor(spot.X, spot.Z))
            return Say($"    the drafter's spot ({spot.X}, {spot.Z}) is not open floor");
        if (stage2.FurnitureCovers(spot.X, spot.Z))
            return Say("    the drafter stands inside a piece of furniture");
        // The comparison is strict, so a spot on the bounding box's edge rows counts as outside.
        if (spot.X <= box.X0 || spot.X >= box.X1 || spot.Z <= box.Z0 || spot.Z >= box.Z1)
            return Say("    the drafter stands outside the walls");

        // The drafter on the ground he does stand on, his body in it (the player's own test).
        var drafter = new Vector3(stage.OriginX + spot.X - offX + 0.5f, stage.Floor, stage.OriginZ + spot.Z - offZ + 0.5f);
        if (!StanceFits(stage.World, drafter))
            return Say("    the drafter's body does not fit where he is stood");
        // Y is zeroed on both points, so this is a distance on the floor plane only.
        var toTable = Vector3.Distance(drafter with { Y = 0f }, stage.Centre with { Y = 0f });

        // The player's table only: no drafter among the stands.
        var staging = BenchStaging.Of(BenchKind.Drafting);
        var place = new BenchStaging.BenchPlace(stage.Centre, stage.Table.Rotation, stage.HalfX, stage.HalfZ);
        var stands = new List<Vector3>();
        // Samples 72 approach points, one every 5 degrees, on a 4-block circle round the table's
        // centre. Each point where a body fits adds two flattened stands: the staging's stance and
        // TradeJobs.BenchStance's.
        for (var step = 0; step < 360; step += 5)
        {
            var bearing = step * MathF.PI / 180f;
            var at = new Vector3(
                stage.Centre.X + MathF.Cos(bearing) * 4f,
                stage.Floor,
                stage.Centre.Z + MathF.Sin(bearing) * 4f);
            if (!StanceFits(stage.World, at)) continue;
            stands.Add(staging.StanceAt(place, at, f => StanceFits(stage.World, f), p => StanceAir(stage.World, p)).Stand with { Y = 0f });
            stands.Add(TradeJobs.BenchStance(stage.Centre, at).Item1 with { Y = 0f });
        }
        // With no stands, Min would have nothing to work on and the clearance would mean nothing,
        // so the test stops here.
        if (stands.Count == 0)
            return Say("    no one can be stood at the table in the office: this check proves nothing");

        // Returns the horizontal distance from the given point to the nearest collected stand.
        float MaxDistToStand(Vector3 from) => stands.Min(s => Vector3.Distance(@from with { Y = 0f }, s));

        var reach = MaxDistToStand(drafter);
        var roomReach = 0f;
        // Scans only interior cells, skipping the box's edge rows. roomReach becomes the largest
        // nearest-stand distance any open, uncovered cell that fits a body can reach.
        for (int x = box.X0 + 1; x < box.X1; x++)
            for (int z = box.Z0 + 1; z < box.Z1; z++)
            {
                if (!stage2.OpenFloor(x, z) || stage2.FurnitureCovers(x, z)) continue;
                var here = new Vector3(stage.OriginX + x - offX + 0.5f, stage.Floor, stage.OriginZ + z - offZ + 0.5f);
                if (StanceFits(stage.World, here)) roomReach = MathF.Max(roomReach, MaxDistToStand(here));
            }
        // What is asked of him is what the room can give him: 5 blocks, or three quarters of the room's best when that is less.
        if (HomesteadSelfTest.DrafterClearNeeded(20f) != 5f || MathF.Abs(HomesteadSelfTest.DrafterClearNeeded(6f) - 4.5f) > 1e-4f || HomesteadSelfTest.DrafterClearNeeded(0f) != 0f)
            return Say("    the clearance asked of the drafter is not 5 blocks, or three quarters of what the room can give when that is less");
        var needed = HomesteadSelfTest.DrafterClearNeeded(roomReach);
        // reach is the drafter's distance to his nearest stand, and it must reach the room-scaled
        // requirement.
        if (reach < needed)
            return Say($"    the drafter stands {reach:0.0} blocks clear of the table's reach and of every place the player is stood at it ({toTable:0.0} from the table's middle): less than {needed:0.0} - 5, or three quarters of the {roomReach:0.0} the room can give");

        // Not a wall for him to look at, nor anything set down in the room, on his way to the front door.
        var door = FreeBuilding.FrontOf(stage.Office.Doors, d => d.Face);
        if (door is null) return Say("    the office has no front door");
        // Draws a vector in structure cells from the drafter to the door, aiming at X1 and the
        // integer middle of Z0 and Z1. For example, Z0 = 4 and Z1 = 7 give 5.
        var faceX = door.X1 - (spot.X - offX);
        var faceZ = (door.Z0 + door.Z1) / 2 - (spot.Z - offZ);
        // A zero vector would make Normalize return NaN, so a drafter standing on the door cell is
        // turned along +X.
        if (faceX == 0 && faceZ == 0) faceX = 1;
        var facing = Vector2.Normalize(new Vector2(faceX, faceZ));
        var gap = MathF.Sqrt(faceX * faceX + faceZ * faceZ);
        if (gap < 3f) return Say($"    the drafter stands {gap:0.0} blocks from the door: in its way");
        // Probes whole blocks ahead, up to 4 and stopping at least one block short of the door. A
        // gap of 3.6 probes steps 1 and 2, and a gap of 10 probes steps 1 to 4.
        for (int step = 1; step <= System.Math.Min(4, (int)MathF.Floor(gap) - 1); step++)
        {
            var ahead = new Vector3(drafter.X + facing.X * step, stage.Floor, drafter.Z + facing.Y * step);
            if (!StanceFits(stage.World, ahead))
                return Say($"    the drafter looks at a wall or a piece of furniture {step} block(s) ahead of him, at ({ahead.X - stage.OriginX:0.0}, {ahead.Z - stage.OriginZ:0.0})");
        }
        var nearest = stands.Min(s => Vector3.Distance(drafter with { Y = 0f }, s));
        // Subtracts the 4.5-block table reach from the distance to the middle to report how far he
        // stands beyond it.
        Console.WriteLine($"    the drafter: ({spot.X}, {spot.Z}), {toTable:0.0} blocks from the table's middle ({toTable - 4.5f:0.0} beyond its reach), at least {nearest:0.0} from any place the player is stood at it; {reach:0.0} clear, the room's best is {roomReach:0.0}");
        return true;
    }

    // ---- what the player touches first: the table, not the man standing at it -----

    /// <summary>E speaks to a villager under the crosshair before it turns to a bench, so the drafter has to be out of the talk ray from every place in reach of the table.</summary>
    private static bool TaskingDoesNotGoToTheCrowd()
    {
        var stage = StageTheOffice(out var why);
        if (stage is null) return Say("    " + why);

        var spawn = FreeBuilding.Open(stage.Design).NpcSpawn;
        if (spawn is not { } spot) return Say("    the drafter has no spot to stand on");
        var (offX, offZ) = BuildingExport.PublishOffset(stage.Design);
        var standsAt = new Vector3(stage.OriginX + spot.X - offX + 0.5f, stage.Floor, stage.OriginZ + spot.Z - offZ + 0.5f);
        // The drafter is placed at the same world point the first test computes, with its spawn
        // cell centred and the publish offset removed.
        var drafter = new Villager(NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Id == "drafter"), "drafter", "Drafter", "Testholm", (0, 0), standsAt, 0f, "", Gender.Male, null);

        // Reads Game.cs as text and takes the talk reach from its constant's literal. The
        // invariant culture makes the decimal point parse the same under any locale.
        var data = Read("Core", "Game.cs");
        var code = TableCode(data);
        var talk = Regex.Match(code, @"private const float TalkReach = (?<n>[0-9.]+)f;");
        if (!talk.Success) return Say("    Game.TalkReach could not be read");
        var reach = float.Parse(talk.Groups["n"].Value, CultureInfo.InvariantCulture);
        // The ray's start height is the factor in DoorEye, times Player.Height.
        var eye = Regex.Match(code, @"private Vector3 DoorEye => _player\.Position \+ new Vector3\(0f, Player\.Height \* (?<k>[0-9.]+)f, 0f\);");
        if (!eye.Success) return Say("    Game.DoorEye could not be read");
        var eyeHeight = float.Parse(eye.Groups["k"].Value, CultureInfo.InvariantCulture);
        // In the E case, the sighted-villager branch must come before the bench call, and the
        // bench call must sit in an empty else-if.
        var key = Between(code, "case Key.E:", "case Key.H:");
        var sighting = key.IndexOf("if (_sightedVillager is { } talkTo)", StringComparison.Ordinal);
        var bench = key.IndexOf("_benches.Interact(", StringComparison.Ordinal);
        if (key.Length == 0 || sighting < 0 || bench < 0 || bench < sighting || !key.Contains("else if (_benches.Interact(_player)) { }", StringComparison.Ordinal))
            return Say("    E no longer answers a villager under the crosshair before a bench (the E arm of Game's key chain: if (_sightedVillager is { } talkTo) first, else if (_benches.Interact(_player)) { } after it)");

        var tested = 0;
        var eyeHeights = new[] { 1f, 2f, 3f, 4f };
        var playerHeights = new[] { -1f, 0f, 1f };
        // A 19 by 19 grid of half-block steps, cut down to the disc of radius 4.5 round the
        // table's centre, where a body fits.
        for (var ox = -4.5f; ox <= 4.5f; ox += 0.5f)
            for (var oz = -4.5f; oz <= 4.5f; oz += 0.5f)
            {
                if (ox * ox + oz * oz > 4.5f * 4.5f) continue;
                var feet = new Vector3(stage.Centre.X + ox, stage.Floor, stage.Centre.Z + oz);
                if (!StanceFits(stage.World, feet)) continue;
                var head = feet + new Vector3(0f, Player.Height * eyeHeight, 0f); // Game.DoorEye, what the ray starts from
                // Each stand aims at 36 targets: 4 heights times a 3 by 3 pattern. The -1, 0 and 1
                // multipliers of the half extents give the footprint's corners, edge middles and
                // centre.
                foreach (var wall in eyeHeights)
                    foreach (var dx in playerHeights)
                        foreach (var dz in playerHeights)
                        {
                            var toBench = stage.Centre + new Vector3(dx * stage.HalfX, wall, dz * stage.HalfZ) - head;
                            // A target at the eye itself has no direction to normalise and is
                            // skipped.
                            if (toBench.LengthSquared() < 0.01f) continue;
                            toBench = Vector3.Normalize(toBench);
                            // tested counts every ray before it is cast.
                            if (tested++ >= 0 && drafter.Sighted(head, toBench, reach, out _))
                                return Say($"    standing at ({feet.X:0.0}, {feet.Z:0.0}) and looking at the table at {wall} blocks up, the talk ray finds the drafter: E would open his dialogue and not the table");
                        }
            }
        // Below 500 rays the sweep covered too little floor. For example, 13 stands make 468 rays
        // and fail, while 14 make 504 and pass.
        if (tested < 500) return Say($"    only {tested} rays were cast: the sweep found no floor to stand on");

        // The check has to be able to find a man, or a number means nothing.
        var there = new Vector3(standsAt.X + 3f, stage.Floor, standsAt.Z);
        var topOfHim = standsAt + new Vector3(0f, Player.Height * 0.6f, 0f);
        var looker = there + new Vector3(0f, Player.Height * eyeHeight, 0f);
        if (!drafter.Sighted(looker, Vector3.Normalize(topOfHim - looker), reach, out _))
            return Say("    the talk ray does not find the drafter even looked at from three blocks: the check proves nothing");
        Console.WriteLine($"    {tested} rays from every place in reach of the table: none finds the drafter");
        return true;
    }

    /// <summary>Through the ready pose and the stroke the hand stays at the height of the table's rim and within a hand's reach of it, and the stroke sweeps across the board.</summary>
    private static bool TheDraftingPosesWork()
    {
        var staging = BenchStaging.Of(BenchKind.Drafting);
        var asset = BuildingDesign.ResolveAsset(Benches.AssetOf(BenchKind.Drafting));
        if (asset is null) return Say("    the table's asset is not in the library");

        // The rim is the middle height among the columns of the table's front row.
        var cells = BuildingDesign.FurnitureCells(asset, 0);
        var frontRow = cells.Min(c => c.Z);
        // Takes the top cell's Y for each front-row column and sorts them, so index Count / 2 is
        // the median (the upper middle for an even count).
        var rim = cells.Where(c => c.Z == frontRow).GroupBy(c => c.X).Select(column => column.Max(c => c.Y)).OrderBy(y => y).ToList();
        // Converts the median's top face, at Y + 1, to metres by halving and dividing by 4. For
        // example, cell 5 gives 6 × 0.5 / 4 = 0.75 m. The allowed hand band runs from 0.65 m below
        // that up to it.
        var board = (rim[rim.Count / 2] + 1) * 0.5f / 4f;
        var lowest = board - 0.65f;
        var highest = board;

        var worst = (low: float.MaxValue, high: float.MinValue);
        var world = StanceFlatWorld();
        StanceTable(world, asset, 0, 20, 20);
        var (halfX, halfZ) = BuildingDesign.FurnitureHalfExtent(asset, 0);
        var at = new Vector3(20f + halfX, StanceFloor, 20f + halfZ);
        // The table is set at (20, 20) on a flat world, and the stance is asked for from 4 blocks
        // on the -Z side.
        var stance = staging.StanceAt(new BenchStaging.BenchPlace(at, 0, halfX, halfZ), at + new Vector3(0f, 0f, -4f), f => StanceFits(world, f), p => StanceAir(world, p));
        // Halves the Z distance from the stand to the table's near edge. For example, edge at 21
        // and stand at 20 give 0.5, the rim's distance ahead in the hand's units.
        var rimAhead = (at.Z - halfZ - stance.Stand.Z) * 0.5f;
        foreach (var clip in new[] { "draft-ready", "draft" })
        {
            // One side view per clip: 13 frames for the stroke and 5 for the ready pose.
            var result = PoseSheet.Make(new SheetOptions { Weapon = "none", Clip = clip, Frames = clip == "draft" ? 13 : 5, Views = new[] { "side" }, Px = 0.25f });
            if (result.Frames.Count == 0) return Say("    the pose sheet drew no frame of " + clip);
            // The ready pose is judged only by its final frame. The stroke is judged from progress
            // 0.2 on, which leaves out its lead-in.
            var stroke = clip == "draft-ready" ? result.Frames.TakeLast(1).ToList() : result.Frames.Where(f => f.Progress >= 0.2f).ToList();
            var across = (low: float.MaxValue, high: float.MinValue);
            foreach (var frame in stroke)
            {
                var hand = frame.HandMetres;
                across.low = MathF.Min(across.low, hand.Z);
                across.high = MathF.Max(across.high, hand.Z);
                worst.low = MathF.Min(worst.low, hand.Y);
                worst.high = MathF.Max(worst.high, hand.Y);
                if (hand.Y < lowest || hand.Y > highest)
                    return Say($"    in {clip} at {frame.Progress:0.00} the hand is {hand.Y:0.00} m up: not at the board (between a pencil's lean under the table's rim and the rim, {lowest:0.00} to {highest:0.00} m: the rim is {board:0.00} m up)");
                // Hand X must be within 0.35 of the rim's distance ahead, for every judged frame.
                if (MathF.Abs(rimAhead - hand.X) > 0.35f)
                    return Say($"    in {clip} at {frame.Progress:0.00} the hand is {hand.X:0.00} m ahead of the player and the rim is {rimAhead:0.00} m: more than a hand's reach ({0.35f} m) from the board");
            }
            // Across its judged frames, the stroke's hand Z must cover at least 0.15.
            if (clip == "draft" && across.high - across.low < 0.15f)
                return Say($"    the stroke sweeps the hand only {across.high - across.low:0.00} m across the board: it draws a dab, not a line");
        }
        Console.WriteLine($"    the table's rim is {board:0.00} m up and {rimAhead:0.00} m ahead of the stand; through the ready pose and the stroke the hand is {worst.low:0.00} to {worst.high:0.00} m up");
        return true;
    }

    // ---- the bench camera: an interaction, not the grid's 80-degree survey ---

    /// <summary>Standing at one's own bench asks the staging for the stance and sets the player and the camera by it, and the stance is handed the world's own tests.</summary>
    private static bool StandingAtTheBenchIsStaged()
    {
        var data = Read("Core", "Game.cs");
        // The slice runs from StandAtOwnBench's signature to the next block-laying summary. An
        // empty result means either marker was not found.
        var code = TableCode(Between(data, "private void StandAtOwnBench(Items.BenchKind bench)", "/// <summary>A block laid"));
        if (code.Length == 0)
            return Say("    FLOOR: StandAtOwnBench could not be found in Game.cs, which proves nothing about it");
        // Each pair is an exact snippet the code must contain and the message reported when it is
        // missing. When a pin fails, Pins's result is returned as false.
        if (!Pins(code,
                ("var (stand, bearing, view) = StanceAtBench(staging, bench, near.At);", "the stance is not asked of the staging"),
                ("_player.TeleportTo(stand);", "the player is not set down at the stance's stand"),
                ("_player.Facing = bearing;", "the player is not turned to the stance's facing"),
                ("_jobAngle = view;", "the camera is not hung on the stance's view (the bench camera would hang over the table again)")))
            return false;
        // The old call, which stood the player from his own position, must no longer appear.
        if (code.Contains("BenchStance(near.At, _player.Position)", System.StringComparison.Ordinal))
            return Say("    StandAtOwnBench still stands every bench the old way");

        // The stance helper must pass the player's collision, a solid block under the feet, the
        // camera-block test, the asset's rotated half extents and the prop list's turn.
        return Pins(TableCode(Read("Core", "GameBenchStance.cs")),
            ("staging.StanceAt(new BenchStaging.BenchPlace(at, rotation, halfX, halfZ), _player.Position, BodyFitsAt, point => !IsCameraBlocked(point))", "the stance is not handed the world's own tests of the body and the camera"),
            ("!_player.CollidesAt(_world, feet)", "the body's fit is not the player's own collision"),
            ("Blocks.IsSolid(_world.GetBlock((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y - 0.05f), (int)MathF.Floor(feet.Z)))", "the stand is not required to be on a solid block"),
            ("BuildingDesign.FurnitureHalfExtent(asset, rotation)", "the table's footprint is not the asset's own, turned as it was set down"),
            ("BenchStaging.TurnAt(VisibleProps(), at, assetId)", "the table's turn is not read from the prop list the bench keeper reads (BenchStaging.TurnAt)"));
    }
}
