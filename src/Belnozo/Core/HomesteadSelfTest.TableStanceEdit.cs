/*
 * Self-checks for the drafting table bench and for how the game wires it up. The stance checks
 * build small test worlds, place the table at each quarter turn and ask BenchStaging for a stance
 * from several approach points. They measure that stance against a nearest-fit distance worked out
 * here, against TradeJobs.BenchStance for job benches, and against open or walled air for the
 * camera. The wiring checks read Game.cs and the forge sources as text, pinning exact lines and
 * their order, and call ShutsOnDeath through reflection. Each group sums Check results into a
 * failure count, and RunEdit adds up the edit groups and reports checks skipped by the BW_HS_ONLY
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The drafting table's stance, its camera, the drafter and the pencil hand.</summary>
    private static int TableStanceChecks() => 0
            + Check("the drafting table stands the player AT ITS FRONT, " +
                "on the floor, clear of its board (QV): from every side and " +
                "at every quarter turn it is set down with, the stand is one " +
                "place - on the bench's own floor, the body clear of the " +
                "table's collision and still on the floor after the body's " +
                "own falls, at the NEAREST place the body fits to the front " +
                "edge (worked out here, not asked of the code), looking at " +
                "the board with the lamp behind it - and the old stance, on " +
                "a table that size, stood the player ON it, up in the air",
                () => HomesteadSelfTest.TableStandsAtItsFront())
            + Check("the three job benches are stood at EXACTLY as before " +
                "(QV): their stance is TradeJobs.BenchStance to the bit - the " +
                "stand, the facing and the camera on the line of sight - and " +
                "the world is never asked",
                () => HomesteadSelfTest.BenchStanceEqualsLaw())
            + Check("the table's camera hangs BEHIND the player in clear " +
                "air (QV): in the office it is straight behind them, over " +
                "the shoulder, with the board in front of the lens - never " +
                "beyond the table, where the board hid the player - and " +
                "walled in it turns to a side that is open, never to the " +
                "table's side; and the boom is JobCamera's own",
                () => HomesteadSelfTest.TableStanceCamera())
            + Check("the drafter stands where he is out of the way (QV): " +
                "in the office, on open floor inside the walls, at least 5 " +
                "blocks clear of the table's reach (4.5 from its middle) and " +
                "of every place the player is stood at it - or three " +
                "quarters of what a smaller room can give - clear of every " +
                "piece, looking across open floor at the door - and the " +
                "structure and its forge design say the same spot",
                () => HomesteadSelfTest.DrafterFreeOfTheTable())
            + Check("E at the table is never answered by the drafter (QV): " +
                "from everywhere in reach of the table (4.5 blocks of its " +
                "middle, on the floor), looking at any part of it, the talk " +
                "ray - a villager under the crosshair wins E before any bench " +
                "- never finds him; and it does find him when he is looked at",
                () => HomesteadSelfTest.TaskingDoesNotGoToTheCrowd())
            + Check("the pencil hand is AT THE BOARD (QV): through the real " +
                "rig and the real clips, at the table's front the right hand " +
                "is a hand's reach from the rim and between a pencil's lean " +
                "under the table's rim and the rim itself (the rim's height " +
                "read from the table's own cells) - at the ready pose and at " +
                "every moment of a stroke - and it crosses the board, left to " +
                "right, over its width",
                () => HomesteadSelfTest.TheDraftingPosesWork())
            + Check("the game stands the player where the staging says " +
                "(QV, by the text): StandAtOwnBench asks the staging for the " +
                "stance - the stand, the facing and the camera's view - and " +
                "hangs the camera on the VIEW, the world answers 'does the " +
                "body fit' and 'has the camera air' as the body and the " +
                "camera do, and the pinned lines of the old stance are still " +
                "the ones that run for a job bench",
                () => HomesteadSelfTest.StandingAtTheBenchIsStaged())
            + Check("the table's stance holds where the ground is not the " +
                "office's (QV review): a front walled in is stood at from the " +
                "side the player came from, pushed out until the body fits; a " +
                "front a step down or a step up is stood at ON that ground; a " +
                "body that fits nowhere stays where it stood - each clear of " +
                "the table, on its ground after the body's own falls, looking " +
                "at the table, with the camera behind it in clear air",
                () => HomesteadSelfTest.CheckBenchStance())
            + Check("the game finds the table's turn in the prop list (QV " +
                "review): the prop of the table's asset that stands exactly at " +
                "the bench's middle gives its quarter turns, whatever else is " +
                "listed - another piece at the same spot, the same asset " +
                "elsewhere, the id spelled in capitals - and a table that is " +
                "not listed is turn 0",
                () => HomesteadSelfTest.CheckTableTurn());

    /// <summary>The drafting table's stance from every side and at every quarter turn: one stand,
    /// at the nearest place the body fits off the front edge, where the old stance stood the body
    /// inside the table.</summary>
    private static bool TableStandsAtItsFront()
    {
        // The table's staging and its furniture asset; without the asset there is nothing to
        // place, so the check fails at once.
        BenchStaging staging = BenchStaging.Of(BenchKind.Drafting);
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(Benches.AssetOf(BenchKind.Drafting));
        if (asset == null) return Say("    the table's asset is not in the library");
        // Set once the old BenchStance puts the body somewhere it does not fit; the final line
        // needs this, so the check tells the new stance from the old.
        bool oldOnIt = false;
        for (int turn = 0; turn < 4; turn++)
        {
            (float halfX, float halfZ) = BuildingDesign.FurnitureHalfExtent(asset, turn);
            // The centre is offset by the half extents so the table's corner sits at block (20,
            // 20), where StanceTable builds it; halfX 1.5 gives a centre X of 21.5.
            var centre = new System.Numerics.Vector3(20f + halfX, StanceFloor, 20f + halfZ);
            var bench = new BenchStaging.BenchPlace(centre, turn, halfX, halfZ);
            var check = new TableStanceCheck { centre = centre };
            StanceWorld world = StanceFlatWorld();
            StanceTable(world, asset, turn, 20, 20);
            // FrontOf gives the table's front as a unit direction (cos, sin) for this turn.
            var (cos, sin) = BenchStaging.FrontOf(turn);
            // Projects the box's half extents onto the front direction to get the distance from
            // the middle to the front edge; a front of (1, 0) gives halfX, and (0, 1) gives halfZ.
            float halfDepth = MathF.Abs(cos) * halfX + MathF.Abs(sin) * halfZ;
            // The nearest place off the front edge the body fits, walked out here in 0.01 steps.
            float nearest = float.NaN;
            // Tries gaps from half the player's width up to 2.99 blocks beyond it, stopping at the
            // first that fits; if none fits, nearest stays NaN and every side below fails.
            for (int i = 0; i < 300 && float.IsNaN(nearest); i++)
            {
                float gap = Player.Width / 2f + i * 0.01f;
                if (StanceFits(world, centre + new System.Numerics.Vector3(cos, 0f, sin) * (halfDepth + gap))) nearest = gap;
            }
            // The stand found from the first side; every other side must give the same point.
            System.Numerics.Vector3? first = null;
            // Four approach points, 4.5 blocks from the middle along +X, -X, +Z and -Z.
            foreach (var side in new[] { (0f, -4.5f), (4.5f, 0f), (0f, 4.5f), (-4.5f, 0f) })
            {
                string label = $"at turn {turn}, pressed from ({side.Item1}, {side.Item2})";
                var from = centre + new System.Numerics.Vector3(side.Item1, 0f, side.Item2);
                // The staging answers "does the body fit" and "is this point air" through
                // callbacks into this test world, so nothing outside the test world is read.
                BenchStaging.Stance stance = staging.StanceAt(bench, from, f => StanceFits(world, f), p => StanceAir(world, p));
                // The per-stance conditions (floor, clearance, facing, camera) are left to
                // TableStanceCheck, and its message is reported as it stands.
                if (!check.StanceHolds(world, stance, StanceFloor, label, out string problem)) return Say(problem);
                first ??= stance.Stand;
                // Stands further than 0.001 blocks apart count as different places.
                if (System.Numerics.Vector3.Distance(first.Value, stance.Stand) > 0.001f)
                    return Say($"    {label}, the player is stood at ({stance.Stand.X:0.00}, {stance.Stand.Z:0.00}), not the one place ({first.Value.X:0.00}, {first.Value.Z:0.00})");
                // Projects the stand's offset from the middle onto the front direction and
                // subtracts halfDepth, which gives the distance past the front edge.
                float offFront = (stance.Stand.X - centre.X) * cos + (stance.Stand.Z - centre.Z) * sin - halfDepth;
                // Accepts from 0.011 short of the walked-out nearest gap to 0.061 beyond it; with
                // a nearest of 0.30 that is 0.289 to 0.361. A NaN nearest always fails.
                if (float.IsNaN(nearest) || offFront < nearest - 0.011f || offFront > nearest + 0.05f + 0.011f)
                    return Say($"    {label}, the player stands {offFront:0.00} blocks off the front edge, not at the nearest place the body fits ({nearest:0.00})");
                // The old stance, asked from the same approach point, is tested for fit in the
                // same world.
                oldOnIt |= !StanceFits(world, TradeJobs.BenchStance(centre, from).Item1);
            }
        }
        // If the old stance fit from every side and turn, this check could not tell the two apart,
        // so it fails.
        return oldOnIt || Say("    the old stance fits the body beside the table from every side - this check proves nothing about the new one");
    }

    /// <summary>The job benches keep TradeJobs.BenchStance to the bit, and never ask the world.</summary>
    private static bool BenchStanceEqualsLaw()
    {
        // Counts the benches actually compared, so that an empty run is caught at the end.
        int benches = 0;
        // An arbitrary bench middle on half-block centres, with no world behind it.
        var at = new System.Numerics.Vector3(30.5f, StanceFloor, 40.5f);
        foreach (var kind in Enum.GetValues<BenchKind>())
        {
            // Only kinds with a trade are job benches; every other kind is passed over.
            if (TradeJobs.TradeOf(kind) == null) continue;
            benches++;
            BenchStaging staging = BenchStaging.Of(kind);
            // Two approach points on different sides, so the facing is tested in more than one
            // direction.
            foreach (var from in new[] { at + new System.Numerics.Vector3(3f, 0f, 1f), at + new System.Numerics.Vector3(-2f, 0f, -4f) })
            {
                bool asked = false;
                // Both callbacks set the flag, and the assignment's value true is what they
                // return; any call into the world therefore marks the bench as having asked.
                var stance = staging.StanceAt(new BenchStaging.BenchPlace(at, 1, 1f, 0.5f), from,
                    _ => asked = true, _ => asked = true);
                var (stand, facing) = TradeJobs.BenchStance(at, from);
                if (asked) return Say($"    the {kind} bench asks the world where to stand");
                // Exact equality, with no tolerance, on the stand, the facing and the view; for a
                // job bench the view must equal the facing.
                if (stance.Stand != stand || stance.Facing != facing || stance.View != facing)
                    return Say($"    the {kind} bench stands the player at ({stance.Stand.X:0.00}, {stance.Stand.Z:0.00}) facing {stance.Facing:0.00}, view {stance.View:0.00}, not BenchStance's ({stand.X:0.00}, {stand.Z:0.00}) facing {facing:0.00}");
            }
        }
        // With no traded bench the loop compared nothing, so the check fails rather than pass
        // empty.
        return benches > 0 || Say("    FLOOR: no job bench has a trade - this check proves nothing");
    }

    /// <summary>The table's camera: straight behind the player in the open, turned to an open side
    /// when walled in behind, never to the table's side; the eye a boom's length back.</summary>
    private static bool TableStanceCamera()
    {
        // Built the same way as the stance check, but only at turn 0.
        BenchStaging staging = BenchStaging.Of(BenchKind.Drafting);
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(Benches.AssetOf(BenchKind.Drafting));
        if (asset == null) return Say("    the table's asset is not in the library");
        (float halfX, float halfZ) = BuildingDesign.FurnitureHalfExtent(asset, 0);
        var centre = new System.Numerics.Vector3(20f + halfX, StanceFloor, 20f + halfZ);
        var bench = new BenchStaging.BenchPlace(centre, 0, halfX, halfZ);
        // Approached from 4.5 blocks on the -Z side of the middle.
        var from = centre + new System.Numerics.Vector3(0f, 0f, -4.5f);
        StanceWorld open = StanceFlatWorld();
        StanceTable(open, asset, 0, 20, 20);
        var stance = staging.StanceAt(bench, from, f => StanceFits(open, f), p => StanceAir(open, p));
        // The camera's eye worked out from the stand and the view angle; it is used below for the
        // boom length and for the walled case.
        var eye = BenchStaging.EyeFor(stance.Stand, stance.View);
        // StanceTurn of the view against the facing plus a half turn must be within 0.001, which
        // means the view points straight back.
        if (MathF.Abs(StanceTurn(stance.View, stance.Facing + MathF.PI)) > 0.001f)
            return Say($"    in the open the camera hangs at {stance.View:0.00}, not straight behind the player ({stance.Facing + MathF.PI:0.00})");
        // Behind the player is away from the table: the eye is farther from the table's middle than the stand.
        if (MathF.Abs(System.Numerics.Vector2.Distance(new(eye.X, eye.Z), new(stance.Stand.X, stance.Stand.Z)) - BenchStaging.BoomVoxels) > 0.01f
            || System.Numerics.Vector2.Distance(new(eye.X, eye.Z), new(centre.X, centre.Z)) <= System.Numerics.Vector2.Distance(new(stance.Stand.X, stance.Stand.Z), new(centre.X, centre.Z)))
            return Say("    the camera's eye is not a boom's length behind the player, away from the table");
        // A wall straight behind the stand, one block back, across the whole room.
        StanceWorld walled = StanceFlatWorld();
        StanceTable(walled, asset, 0, 20, 20);
        // The wall sits in the Z row two cells below the cell that holds the stand.
        int wallZ = (int)MathF.Floor(stance.Stand.Z) - 2;
        // Only the three columns whose X is within one of the stand's cell are filled, twelve
        // layers high from y 50, so the wall is a narrow slab behind the stand.
        for (int x = 0; x < 48; x++)
        for (int y = 50; y < 62; y++)
        for (int dx = -1; dx <= 1; dx++)
            if ((int)MathF.Floor(stance.Stand.X) + dx == x) walled.Set(x, y, wallZ, BlockType.Stone);
        // The same bench and approach point, now answered by the walled world.
        var turned = staging.StanceAt(bench, from, f => StanceFits(walled, f), p => StanceAir(walled, p));
        // The eye worked out from the new view must be in air.
        if (!StanceAir(walled, BenchStaging.EyeFor(turned.Stand, turned.View)))
            return Say("    walled in behind, the camera's eye is inside a wall");
        // Never to the table's side: the view is more than a quarter turn from the facing.
        return MathF.Cos(turned.View - turned.Facing) < 0.001f
            || Say($"    walled in behind, the camera turns to {turned.View:0.00}, toward the table's side (facing {turned.Facing:0.00})");
    }

    /// <summary>
    /// The table's wiring in the game, checked mostly as source text: each Check adds one failure
    /// to the returned count.
    /// </summary>
    private static int TableWiring() => 0
            + Check("the table opens (HR48, HR80): EVERY bench is ready, the " +
                "table included; OpenBench's Drafting case opens the building " +
                "forge in its player mode and never the Portal's way in; " +
                "online it is shut with the deed's own line while land is not " +
                "open - asked before the lesson's gate and before any session, " +
                "so a refusal leaves no ledger - and single player is never shut",
                () =>
                {
                    // Every BenchKind must report Ready, the drafting table included.
                    foreach (var kind in Enum.GetValues<BenchKind>())
                        if (!Benches.Ready(kind)) return Say($"    the {kind} bench is not ready - COMING SOON must be gone for the table");
                    // ShutOnline is tried in all four combinations of its two flags; only the
                    // first flag true with the second false may refuse, and it must refuse with
                    // this exact line.
                    if (PlayerPlans.ShutOnline(true, false) != "LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET")
                        return Say("    online, with land shut, the table does not say the deed's line");
                    if (PlayerPlans.ShutOnline(true, true) != null)
                        return Say("    online, with land open, the table is shut");
                    if (PlayerPlans.ShutOnline(false, false) != null
                        || PlayerPlans.ShutOnline(false, true) != null)
                        return Say("    single player's table is shut");
                    // Between cuts Game.cs from OpenBench's signature to the default arm; an empty
                    // cut means a marker was not found, and the check fails rather than pass
                    // empty.
                    var open = Between(Read("Core", "Game.cs"),
                        "private void OpenBench(Items.BenchKind bench)",
                        "default:\n                OpenScreen(Screen.Forge);");
                    if (open.Length == 0)
                        return Say("    FLOOR: OpenBench could not be found in Game.cs, which proves nothing about it");
                    // Pins needs each snippet verbatim, newlines and indentation included, so
                    // reformatting these lines fails the check as surely as removing them.
                    if (!Pins(open,
                        ("if (bench == Items.BenchKind.Drafting\n            && Items.PlayerPlans.ShutOnline(Online, Belnozo.World.Homesteads.HomesteadBook.Current.OnlineOpen) is { } shut)",
                            "OpenBench does not ask the table's online rule for the table"),
                        ("Told(shut);\n            return;",
                            "the table's refusal is not told, or it does not END the bench (review m1): the lesson's gate would speak over it, and a player who holds the lesson would be let in"),
                        ("case Items.BenchKind.Drafting:",
                            "OpenBench has no arm for the drafting table (it would be the WEAPON FORGE)"),
                        ("_buildingForge.OpenedAtTable();",
                            "the table's arm does not open the forge as a player's"),
                        ("OpenScreen(Screen.BuildingForge);",
                            "the table's arm does not open the building forge")))
                        return false;
                    // The next three Ordered calls chain the steps: online rule, then lesson gate,
                    // then session, then standing at the bench.
                    if (!Ordered(open,
                        "Items.PlayerPlans.ShutOnline(",
                        "Items.Trainings.BenchOpen(bench, _player)",
                        "the online rule is asked after the lesson's gate"))
                        return false;
                    if (!Ordered(open,
                        "Items.Trainings.BenchOpen(bench, _player)",
                        "Items.BenchSession.Open(bench, _player);",
                        "the session is opened before the gate"))
                        return false;
                    if (!Ordered(open,
                        "Items.BenchSession.Open(bench, _player);",
                        "StandAtOwnBench(bench);",
                        "the player is stood at the bench before the session is open"))
                        return false;
                    // TableArm cuts the Drafting case out of the OpenBench text.
                    var table = TableArm(open, BenchKind.Drafting);
                    if (table.Length == 0)
                        return Say("    FLOOR: the drafting table's arm could not be cut out of OpenBench, which proves nothing about it");
                    // The && binds first, so the arm passes only when neither Portal route appears
                    // in it; otherwise Say's result is the failing answer.
                    return !table.Contains("OpenedFromPortal", StringComparison.Ordinal) && !table.Contains("SyncFromWorld", StringComparison.Ordinal)
                        || Say("    the table's arm takes the Gamemaker's way into the building forge");
                })
            + Check("the player is staged at the table like at any bench of " +
                "their own (HR48): the pencil is the held tool and draft-ready " +
                "the pose, a stroke is the draft clip from the table's " +
                "staging - not the job's trade - and leaving puts the pencil " +
                "down and clears the staging",
                () =>
                {
                    var src = Read("Core", "Game.cs");
                    // AtOwnBench is an expression-bodied property, so its text runs to the first
                    // semicolon.
                    var at = Between(src, "private bool AtOwnBench =>", ";");
                    if (!at.Contains("Screen.BuildingForge", StringComparison.Ordinal)
                        || !at.Contains("Items.BenchSession.Active", StringComparison.Ordinal))
                        return Say("    AtOwnBench does not name the building forge under a session: the camera would not turn to the table");
                    // StandAtOwnBench's body ends where the next summary comment, on a laid block,
                    // begins.
                    var stancing = Between(src, "private void StandAtOwnBench(Items.BenchKind bench)",
                        "/// <summary>A block laid");
                    if (stancing.Length == 0)
                        return Say("    FLOOR: StandAtOwnBench could not be found in Game.cs, which proves nothing about it");
                    if (!Pins(stancing,
                            ("if (BenchStaging.Of(bench) is not { } staging) return;",
                                "the staging is not asked of the bench"),
                            ("_ownStaging = staging;",
                                "the staging is not remembered"),
                            ("_player.HeldTool = staging.Tool;",
                                "the staged tool is not put in the hand"),
                            ("BenchArm.Ready(_player.Animation, staging.ReadyClip);",
                                "the staged ready pose is not played")))
                        return false;
                    // A negative pin: the old trade lookup must be gone, since the drafting table
                    // has no trade to find.
                    if (stancing.Contains("TradeJobs.TradeOf(bench) is not { } trade", StringComparison.Ordinal))
                        return Say("    StandAtOwnBench still asks the hiring enum: the table is no trade's");
                    // The stroke handler must take its clip from the remembered staging.
                    var struck = Between(src, "private void OwnBenchStrike()",
                        "/// <summary>Puts the player back");
                    if (!Pins(struck,
                            ("if (AtOwnBench && _ownStaging is { } staging) BenchArm.Strike(_player.Animation, staging.StrikeClip);",
                                "a stroke is not played from the bench's own staging")))
                        return false;
                    // Leaving must undo all three things standing set up: the tool, the pose and
                    // the staging.
                    var leaving = Between(src, "private void LeaveBench()",
                        "/// <summary>An angle folded");
                    if (!Pins(leaving,
                            ("_player.HeldTool = null;", "leaving does not put the tool down"),
                            ("BenchArm.Rest(_player.Animation);", "leaving does not free the arm"),
                            ("_ownStaging = null;", "leaving does not clear the staging (the next bench would inherit the pencil)")))
                        return false;
                    // All four forges' Struck events must reach OwnBenchStrike; the building
                    // forge's line is the one that makes the table draw.
                    return Pins(src,
                        ("_forge.Struck += OwnBenchStrike;", "the weapon forge's strokes are not wired"),
                        ("_armourForge.Struck += OwnBenchStrike;", "the armour forge's strokes are not wired"),
                        ("_assetForge.Struck += OwnBenchStrike;", "the carpenter's strokes are not wired"),
                        ("_buildingForge.Struck += OwnBenchStrike;", "the table's strokes are not wired to the pencil"));
                })
            + Check("the table leaves like any bench (HR48): BACK is " +
                "LeaveForge -> CloseScreen -> LeaveBench and never the " +
                "Portal; the forge's only way out is Close(); a tab strip " +
                "under a session closes the screen; and a DEATH shuts the " +
                "table - the land screen's pinned line is still there",
                () =>
                {
                    var src = Read("Core", "Game.cs");
                    // These lines are pinned in Game.cs: the two ways out of the building forge,
                    // the tab strip under a session, and ShutsOnDeath with the unsaved-work
                    // prompt.
                    if (!Pins(src,
                            ("_buildingForge.LeaveRequested += LeaveForge;",
                                "the table's way out is not LeaveForge"),
                            ("_buildingForge.CloseRequested += () => Guarded(() => OpenScreen(Screen.Portal));",
                                "the Gamemaker's way out changed"),
                            ("if (Items.BenchSession.Active) CloseScreen();\n        else EnterTab(tab);",
                                "a tab under a session no longer just closes the screen (EnterTab would import the world's buildings)"),
                            ("            or Screen.Homestead;", "ShutsOnDeath lost the land screen's pinned line"),
                            ("(screen == Screen.BuildingForge && Items.BenchSession.Active)",
                                "ShutsOnDeath does not name the table"),
                            ("Screen.BuildingForge => Items.BenchSession.Active ? \"a plan is part-drawn\" : \"a building is part-built\"",
                                "the unsaved-work prompt does not say a PLAN is part-drawn at a drafting table")))
                        return false;
                    // The three forge sources are read through TableCode before they are searched.
                    var handler = TableCode(Read("Core", "BuildingForgeTable.cs"));
                    var forge = TableCode(Read("Core", "BuildingForgeScreen.cs"));
                    var tools = TableCode(Read("Core", "BuildingForgeTools.cs"));
                    // Close() is the fork: in player mode it raises LeaveRequested, otherwise
                    // CloseRequested.
                    if (!Pins(handler,
                            ("if (PlayerMode) LeaveRequested?.Invoke();\n        else CloseRequested?.Invoke();",
                                "Close() does not send a player out through LeaveRequested")))
                        return false;
                    // Splitting on the call and subtracting one counts its uses; both the screen
                    // and the tools must have none, so only Close() raises CloseRequested.
                    if (forge.Split("CloseRequested?.Invoke()").Length - 1 != 0
                        || tools.Split("CloseRequested?.Invoke()").Length - 1 != 0)
                        return Say("    a line in the forge's screen still invokes CloseRequested directly: a player would be dropped into the Portal");
                    // ShutsOnDeath is private and static, so it is found by reflection; if it is
                    // renamed the check throws instead of passing.
                    var shuts = typeof(Game).GetMethod("ShutsOnDeath",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        ?? throw new InvalidOperationException("Game.ShutsOnDeath is gone");
                    // The private nested Screen enum, needed to build the first argument.
                    var kinds = typeof(Game).GetNestedType("Screen",
                            System.Reflection.BindingFlags.NonPublic)
                        ?? throw new InvalidOperationException("Game.Screen is gone");
                    // Calls ShutsOnDeath with the named screen and the three further arguments
                    // fixed as shown.
                    bool Shuts(string kind)
                        => (bool)shuts.Invoke(null, [Enum.Parse(kinds, kind), true,
                            false, Array.Empty<string>()])!;
                    // With no session open, the building forge stands for the Gamemaker's and must
                    // not shut on a death.
                    BenchSession.Close();
                    if (Shuts("BuildingForge"))
                        return Say("    the Gamemaker's building forge shuts on a death: half-drawn work is left as it was");
                    if (!Shuts("Homestead"))
                        return Say("    the land screen no longer shuts on a death");
                    // A session is opened on a fresh Player so the same screen counts as the
                    // table; the finally closes it so later checks do not inherit it.
                    BenchSession.Open(BenchKind.Drafting, new Player());
                    try { return Shuts("BuildingForge") || Say("    a death does not shut the building forge at a drafting table"); }
                    finally { BenchSession.Close(); }
                })
            + Check("the plan's name has the keyboard when it is being typed " +
                "(HR48): the typed character and the F-key guard both route to " +
                "the building forge, and the forge says it is typing only as a " +
                "player naming a plan",
                () => Pins(Read("Core", "Game.cs"),
                        ("if (_screen == Screen.BuildingForge) { _buildingForge.OnCharacter(c); return; }",
                            "OnKeyChar does not route the typed character to the table"),
                        ("|| (_screen == Screen.BuildingForge && _buildingForge.IsTyping)",
                            "TypingNow does not count a plan's name being typed (F11 would eat letters)"))
                    && Pins(Read("Core", "BuildingForgeTable.cs"),
                        ("public bool IsTyping => PlayerMode && _naming && _design is not null;",
                            "the forge says it is typing outside a player's naming of a plan")))
            + Check("the bench header (HR46, HR48): a drafting table's header " +
                "carries no bill - every bench but the office, the oven, the " +
                "mills and the table makes things from the bag's materials - " +
                "and says what the table is for",
                () =>
                {
                    // The kinds whose header carries a bill, by ForgeChrome's own answer.
                    var makes = Enum.GetValues<BenchKind>()
                        .Where(ForgeChrome.MakesFromMaterials).ToList();
                    // Exactly these four kinds make things from the bag's materials.
                    var expected = new[]
                    {
                        BenchKind.Armour, BenchKind.Weapon, BenchKind.Carpenter, BenchKind.Vehicle
                    };
                    // Both sides are sorted by numeric value, so the order of the enum does not
                    // matter, only the set.
                    if (!makes.OrderBy(k => (int)k).SequenceEqual(expected.OrderBy(k => (int)k)))
                        return Say("    the benches with a bill are " + string.Join(", ", makes)
                            + ", not " + string.Join(", ", expected));
                    // The five named kinds are each asked again directly, so a failure names the
                    // kind.
                    foreach (var kind in new[]
                    {
                        BenchKind.Office, BenchKind.Oven, BenchKind.Mill,
                        BenchKind.SmallMill, BenchKind.Drafting
                    })
                        if (ForgeChrome.MakesFromMaterials(kind))
                            return Say($"    the {kind} bench's header carries a bill");
                    // The header must call the shared MakesFromMaterials and keep the table's line
                    // verbatim.
                    return Pins(Read("Core", "ForgeChrome.cs"),
                        ("bool makes = MakesFromMaterials(bench);", "the header does not ask the one answer"),
                        (": bench == Items.BenchKind.Drafting ? \"A PLAN COSTS NOTHING TO DRAW - KEEP IT HERE, AND PLACE IT ON YOUR LAND\"",
                            "the table's header line is gone"));
                })
            + Check("every bench has an arm of its own in OpenBench (HR46, " +
                "review m2): a kind appended to BenchKind with no `case` there " +
                "opens the WEAPON FORGE - the silent default that put the " +
                "cooking range on the oven's screen - so every kind but the " +
                "weapon bench has its label, and the weapon bench is the " +
                "default arm that opens its forge",
                () =>
                {
                    // The same cut of OpenBench as in the opening check; the default arm is where
                    // it ends.
                    var src = Read("Core", "Game.cs");
                    var open = Between(src, "private void OpenBench(Items.BenchKind bench)",
                        "default:\n                OpenScreen(Screen.Forge);");
                    if (open.Length == 0)
                        return Say("    FLOOR: OpenBench could not be found in Game.cs, which proves nothing about it");
                    var covered = 0;
                    foreach (var kind in Enum.GetValues<BenchKind>())
                    {
                        // The weapon bench is reached through the default arm, so it needs no case
                        // of its own.
                        if (kind == BenchKind.Weapon) continue;
                        // An empty cut for a kind means it has no case and would fall through to
                        // the weapon forge.
                        if (TableArm(open, kind).Length == 0)
                            return Say($"    OpenBench has no arm for the {kind} bench: a player at one would be " +
                                $"handed the WEAPON FORGE (add its `case Items.BenchKind.{kind}:`)");
                        covered++;
                    }
                    // Any gap has already returned above, so this fails only when the enum does
                    // not hold exactly one Weapon entry to skip.
                    if (covered != Enum.GetValues<BenchKind>().Length - 1)
                        return Say($"    {covered} benches have an arm, not every kind but the weapon bench");
                    // The default arm itself must still open the weapon forge.
                    return Pins(src,
                        ("default:\n                OpenScreen(Screen.Forge);",
                            "the default arm no longer opens the weapon forge, which is the weapon bench's way in"));
                });

    /// <summary>
    /// Runs the eleven edit groups and returns their summed failures.
    /// </summary>
    internal static int RunEdit()
    {
        var failed = 0 + EditParity() + EditPlacement() + EditOffice() + EditScreen() + EditWiring()
            + EditReview() + EditPopup() + EditWorld() + EditWorldScreen() + EditWorldWiring() + EditWorldReviewPieces();
        if (_editSkipped > 0)
        {
            // Names BW_HS_ONLY when it is set and BW_HS_RECORD otherwise, as the variable behind
            // the skipped checks.
            var variable = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BW_HS_ONLY")) ? "BW_HS_RECORD" : "BW_HS_ONLY";
            Console.WriteLine($"  ({variable} is set: {_editSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        }
        // Reset here, so the next run counts its skips from zero.
        _editSkipped = 0;
        return failed;
    }

    /// <summary>
    /// With BW_HS_ONLY set, a check runs only if its name contains one of the '|'-separated parts,
    /// ignoring case; "drafter|pencil" runs any check naming either. An empty part, as from a
    /// trailing '|', matches every name.
    /// </summary>
    private static int EditCheck(string name, Func<bool> test)
    {
        var only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        if (!string.IsNullOrEmpty(only)
            && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
        {
            // A skipped check counts as no failure and is only tallied for the note RunEdit
            // prints.
            _editSkipped++;
            return 0;
        }
        return Check(name, test);
    }

    /// <summary>
    /// Swaps the global asset lookup for ParityOf while the body runs; the finally puts the old
    /// lookup back even if the body throws.
    /// </summary>
    private static bool WithParityAssets(Func<bool> body)
    {
        var resolve = BuildingDesign.ResolveAsset;
        BuildingDesign.ResolveAsset = ParityOf;
        try { return body(); }
        finally { BuildingDesign.ResolveAsset = resolve; }
    }

    /// <summary>
    /// Claims a homestead in a test world and lists the open cells where pieces can be put down,
    /// nearest the desk first; it throws if the claim is refused.
    /// </summary>
    private static EditRig NewEditRig(int chairs = 0, int tables = 0, int squareIndex = 0, TerrainGenerator? world = null, int crates = 0)
    {
        // Every parameter after the first three is optional; with no world given, a fresh
        // EngineWorld is built.
        world ??= EngineWorld();
        var host = new ClaimHost(world, 2, null);
        // The square is picked from the DrySquares of a separate fresh EngineWorld, not from the
        // world passed in.
        var square = DrySquares(EngineWorld())[squareIndex];
        var claim = ClaimIn(host, square);
        if (!claim.Ok)
            throw new InvalidOperationException("the rig's homestead was not claimed: " + claim.Line);
        var id = claim.Record.Id;
        // The player is put at the claim's desk before the record is read back.
        AtDesk(host, id);
        var record = host.Keeper.Get(id);
        var standable = HomesteadPlacement.StandableOn(world);
        int deskX = record.Desk.X;
        int deskZ = record.Desk.Z;
        var cells = new List<(int, int)>();
        // Walks a grid of candidate cells every 6 blocks within 42 of the desk.
        for (int dz = -42; dz <= 42; dz += 6)
        {
            for (int dx = -42; dx <= 42; dx += 6)
            {
                // Cells within 12 of the desk on both axes are left out, keeping a clear square
                // around it.
                if (Math.Abs(dx) <= 12 && Math.Abs(dz) <= 12) continue;
                int x = deskX + dx;
                int z = deskZ + dz;
                // Cell coordinates are local to the claim and kept within 6 to 193.
                if (x < 6 || z < 6 || x > 193 || z > 193) continue;
                bool clear = true;
                // A cell counts only if the whole 5 by 5 patch around it is standable, checked at
                // the founder's origin plus the local coordinates.
                for (int oz = -2; oz <= 2 && clear; oz++)
                    for (int ox = -2; ox <= 2 && clear; ox++)
                        clear = standable(record.FounderX + x + ox, record.FounderZ + z + oz);
                if (clear) cells.Add((x, z));
            }
        }
        // Sorted by squared distance from the desk, with ties broken by Z and then X, so the order
        // of cells is fixed from run to run.
        var sorted = cells
            .OrderBy(c => (c.Item1 - deskX) * (c.Item1 - deskX) + (c.Item2 - deskZ) * (c.Item2 - deskZ))
            .ThenBy(c => c.Item2)
            .ThenBy(c => c.Item1)
            .ToList();
        // The list is refilled in place with the sorted cells before it is handed to the rig.
        cells.Clear();
        cells.AddRange(sorted);
        var rig = new EditRig { World = world, Host = host, Id = id, Cells = cells };
        // Each piece asked for is given to the rig under its own prop id, and none is given when
        // the count is zero.
        if (chairs > 0) rig.Give("pp_chair", chairs);
        if (tables > 0) rig.Give("pp_table", tables);
        if (crates > 0) rig.Give("pp_crate", crates);
        return rig;
    }

    /// <summary>
    /// A chair prop at the rig's cell of that index; indexes follow the nearest-first order built
    /// above.
    /// </summary>
    private static PlacedProp ChairAt(EditRig rig, int index, int rotation = 0)
        => Prop("pp_chair", rig.Cells[index].Item1, rig.Cells[index].Item2, rotation, false);
}
