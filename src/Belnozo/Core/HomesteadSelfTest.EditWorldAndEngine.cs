/*
 * Tests the homestead edit screen when it is opened in the real world view, and provides the
 * engine section's entry point with its shared fixtures. The edit groups each add up the failure
 * counts from EditCheck calls. Each check drives an EditRoom through pointer, key and frame calls,
 * then compares the camera, scene, hint and hidden-prop state against the expected values.
 * EditWorldWiring does not run the game; it reads the game's source text and requires certain
 * lines to be present and in a set order. The terrain generator and the wild-site list are built
 * once, stored in static fields under EngineGate, and shared by every later caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The point just inside a slot of the edit's rail.</summary>
    private static Vector2 RailSlotPoint(int index)
    {
        // The 20-unit offset on both axes moves from the coordinates RailSlot returns to a point
        // inside the slot. For example, a slot at (100, 200) is pressed at (120, 220).
        var (x, y) = GmTools.RailSlot(GmTools.RailX, GmTools.RailY, index);
        return new Vector2(x + 20f, y + 20f);
    }

    /// <summary>A press and release at one point, then a frame.</summary>
    private static void PressAt(EditRoom room, Vector2 at)
    {
        // The move comes before the press so the screen's hover is already on the point. The
        // release happens at the same point, so the screen sees a click with no drag. The frame
        // uses no pointer and a 16 ms step, which lets the screen act on the click.
        room.Screen.OnPointerMove(at);
        room.Screen.OnPointerDown(at);
        room.Screen.OnPointerUp(at);
        room.Frame(null, 16f / 1000f);
    }

    /// <summary>The checks of the edit in the real view (package RE): the pointer, the pieces and the land.</summary>
    private static int EditWorldScreen()
    {
        // Each group returns its own count of failed checks, so the sum is the number of failures
        // across the pointer, pieces and land groups.
        int fails = 0;
        fails += EditWorldPointer();
        fails += EditWorldPieces2();
        fails += EditWorldLand();
        return fails;
    }

    /// <summary>
    /// The pointer and the camera of the real view (package RE): the pointer comes back through the screen's own
    /// rule onto the cell under it, and the rail, the keys and a drag turn, slide and reset the view.
    /// </summary>
    private static int EditWorldPointer() =>
        EditCheck("THE REAL VIEW'S SCREEN POINTS AT THE REAL GROUND, NOT AT A PATCH (package RE): the edit opened in " +
                  "the real view samples no patch and has none; the pointer over a cell is over it - the very cell for " +
                  "every cell the camera can see, within a cell of it for all - the wheel over the land zooms the " +
                  "camera, W moves its centre the way it looks and a drag turns it", () => WithParityAssets(() =>
        {
            var rig = NewEditRig(2);
            var room = OpenRealRoom(rig);
            var screen = room.Screen;
            var view = screen.RealCamera;
            // The check needs both a camera and a scene, and the real view must not touch a patch.
            // Either a patch object or any patch sample fails the check before anything is probed.
            if (view is null || screen.RealScene is null || screen.EditPatchForChecks is not null || room.PatchSamples != 0)
                return Say("    the real view's edit has no camera or no scene, or it sampled a patch");

            // 160 points round the desk - every one the camera can see is over its cell
            var record = rig.Record;
            // The desk's world cell is the founder's origin plus the desk's offset in the record.
            // The probes are scattered around this point.
            int cx = record.FounderX + record.Desk.X, cz = record.FounderZ + record.Desk.Z;
            // A fixed seed makes the 160 probe points the same on every run, so a failure can be
            // repeated.
            var sample = new Random(5);
            // probed counts points the camera holds. holds counts points read within one cell.
            // seen counts cells whose middle the eye can see. exact counts seen cells read as the
            // very cell. wrong keeps only the first mismatch, for the message.
            int probed = 0, holds = 0, seen = 0, exact = 0;
            string wrong = "";
            for (int k = 0; k < 160; k++)
            {
                // Random.Next's upper bound is exclusive, so each offset runs from -30 to 29
                // around the desk.
                int x = cx + sample.Next(-30, 30), z = cz + sample.Next(-30, 30);
                var at = room.At(x, z, 0f);
                // Points the camera cannot hold are skipped without being counted, so only
                // on-screen cells are tested.
                if (!view.Holds(at))
                    continue;
                screen.OnPointerMove(at);
                // Any held point that reads as no cell at all ends the check at once, before the
                // counts are compared.
                if (screen.HoverForChecks is not { } on)
                    return Say($"    a point over the land ({x}, {z}) is over no cell");
                probed++;
                // The tolerance is one cell on each axis. For example, a probe at (10, 20) read as
                // (11, 19) still counts toward holds.
                if (Math.Abs(on.Item1 - x) <= 1 && Math.Abs(on.Item2 - z) <= 1) holds++;
                // Only cells whose middle, at the real ground height, is visible from the eye must
                // be read exactly. Other cells need only fall within one cell.
                if (SeenFrom(view.Eye, new Vector3(x + .5f, RealGround(x, z), z + .5f)))
                {
                    seen++;
                    if (on == (x, z)) exact++;
                    else if (wrong.Length == 0) wrong = $"({x}, {z}) is read as {on}";
                }
            }
            // The minimums (100 probed, 60 seen) keep the check from passing on a handful of
            // samples. Beyond them, every probed point must be within a cell and every seen cell
            // must be exact.
            if (probed < 100 || seen < 60 || holds != probed || exact != seen)
                return Say($"    of {probed} cells the pointer was within a cell of the cell {holds} times, and on the "
                    + $"very cell {exact} of the {seen} the eye sees: {wrong}");

            // the wheel, the W key and a drag
            var middle = new Vector2(view.Viewport.Item1 + view.Viewport.Item3 * .5f, view.Viewport.Item2 + view.Viewport.Item4 * .5f);
            // The viewport tuple is read as x, y, width and height, so this is its centre. A frame
            // there puts the pointer over the land before the wheel is used.
            room.Frame(middle, 16f / 1000f);
            float zoom = view.Zoom;
            // The zoom must rise strictly. Writing the test as !(a > b) also fails if the zoom
            // comes back as NaN.
            screen.OnScroll(2);
            if (!(view.Zoom > zoom)) return Say("    the wheel over the land did not zoom it");
            var was = view.Focus;
            // W must move the focus at least 10 units on the ground plane, in a direction whose
            // cosine with Forward is at least .99 (about 8 degrees). The length test runs first,
            // so Normalize never sees a zero vector.
            screen.KeyForChecksEdit(Silk.NET.Input.Key.W, false, false);
            var moved = new Vector2(view.Focus.X - was.X, view.Focus.Z - was.Z);
            if (moved.Length() < 10 || Vector2.Dot(Vector2.Normalize(moved), view.Forward) < .99f)
                return Say($"    W moved the centre by {moved} - not along the way the view looks ({view.Forward})");
            float yaw = view.Yaw;
            // The drag starts 100 units off the middle on the screen's second axis and moves 120
            // across in two steps.
            Vector2 sky = middle + new Vector2(0, 100);
            screen.OnPointerMove(sky);
            screen.OnPointerDown(sky);
            screen.OnPointerMove(sky + new Vector2(60, 0));
            screen.OnPointerMove(sky + new Vector2(120, 0));
            screen.OnPointerUp(sky + new Vector2(120, 0));
            // A plain drag must turn the view by at least .3 radian and must not leave a prop in
            // the working plan.
            if (MathF.Abs(view.Yaw - yaw) < .3f || screen.WorkForChecks.Props.Count != 0)
                return Say("    a drag did not turn the view, or put something down");
            // Thanks to short-circuiting, Say runs only when panning or turning left a patch or a
            // sample behind.
            return screen.EditPatchForChecks is null && room.PatchSamples == 0
                || Say("    panning and turning the real view sampled a patch");
        }))
        + EditCheck("THE RAIL AND THE KEYS TURN THE REAL VIEW (package RE): TOP VIEW looks straight down and SIDE VIEW " +
                    "across the land, Q and E turn it a third of a radian, T flips the look, Shift and D slide it but " +
                    "never off the homestead and its margin, TO THE DESK puts it back and RESET VIEW opens it again; a " +
                    "drag turns the view and, with Shift held, slides it instead", () => WithParityAssets(() =>
        {
            // The key-state callback given to OpenRealRoom captures this flag. The room sees
            // either Shift key as down only while the flag is set, which is just during the Shift
            // drag further down.
            bool shift = false;
            var rig = NewEditRig(1);
            var room = OpenRealRoom(rig, false,
                key => shift && (key == Silk.NET.Input.Key.ShiftLeft || key == Silk.NET.Input.Key.ShiftRight));
            var screen = room.Screen;
            var view = screen.RealCamera;
            var record = rig.Record;
            var rules = rig.Host.Rules;

            // The rail slots used here are 3 for TOP VIEW, 4 for SIDE VIEW, 1 for TO THE DESK and
            // 0 for RESET VIEW, as the failure messages name them.
            PressAt(room, RailSlotPoint(3));
            if (!view.IsTop) return Say("    TOP VIEW on the rail did not look straight down");
            PressAt(room, RailSlotPoint(4));
            // SIDE VIEW is expected to set pitch .8 and yaw .55, each within 0.0001.
            if (view.IsTop || MathF.Abs(view.Pitch - .8f) > .0001f || MathF.Abs(view.Yaw - .55f) > .0001f)
                return Say("    SIDE VIEW on the rail did not look across the land");

            float yaw = view.Yaw;
            // Q turns by -.3, then two E presses turn by +.6, leaving the view .3 past where it
            // started. From a yaw of .55 that is .25, then .85.
            screen.KeyForChecksEdit(Silk.NET.Input.Key.Q, false, false);
            if (MathF.Abs(view.Yaw - (yaw - .3f)) > .0001f)
                return Say("    Q did not turn the view back a third of a radian");
            screen.KeyForChecksEdit(Silk.NET.Input.Key.E, false, false);
            screen.KeyForChecksEdit(Silk.NET.Input.Key.E, false, false);
            if (MathF.Abs(view.Yaw - (yaw + .3f)) > .0001f)
                return Say("    E did not turn the view on a third of a radian");
            // T toggles the top view, so two presses must give on and then off again.
            screen.KeyForChecksEdit(Silk.NET.Input.Key.T, false, false);
            if (!view.IsTop) return Say("    T did not flip the look to the top");
            screen.KeyForChecksEdit(Silk.NET.Input.Key.T, false, false);
            if (view.IsTop) return Say("    T did not flip the look back");

            // The allowed area is the homestead's placement bounds expanded by rules.V(60). The
            // focus is tested against it after the slide.
            var bounds = HomesteadPlacement.Bounds(record, rules).Expanded(rules.V(60));
            for (int n = 0; n < 14; n++)
                screen.KeyForChecksEdit(Silk.NET.Input.Key.D, false, true);
            var focus = view.Focus;
            int deskX = record.FounderX + record.Desk.X, deskZ = record.FounderZ + record.Desk.Z;
            // The check allows one unit of slack below the minimum and two above the maximum on
            // each axis.
            if (focus.X < bounds.MinX - 1 || focus.X > bounds.MaxX + 2 || focus.Z < bounds.MinZ - 1 || focus.Z > bounds.MaxZ + 2)
                return Say("    the view slid off the homestead and its margin");
            // The slide must also cover at least 40 units from the desk, so a view stuck at the
            // desk cannot pass just by staying inside the bounds.
            if (Vector2.Distance(new Vector2(focus.X, focus.Z), new Vector2(deskX, deskZ)) < 40f)
                return Say("    fourteen Shift-D moved the view only a few voxels");

            // TO THE DESK must bring the focus back within one unit of the desk cell on each axis.
            PressAt(room, RailSlotPoint(1));
            if (MathF.Abs(view.Focus.X - deskX) > 1f || MathF.Abs(view.Focus.Z - deskZ) > 1f)
                return Say($"    TO THE DESK left the view at ({view.Focus.X:0}, {view.Focus.Z:0})");

            var middle = new Vector2(view.Viewport.Item1 + view.Viewport.Item3 * .5f, view.Viewport.Item2 + view.Viewport.Item4 * .5f);
            var start = middle + new Vector2(0, 120);
            yaw = view.Yaw;
            var was = view.Focus;
            // A plain drag must turn the view by at least .3 radian while its focus stays within
            // .5 of where it was.
            Drag(new Vector2(90, 0));
            if (MathF.Abs(view.Yaw - yaw) < .3f || Vector3.Distance(view.Focus, was) > .5f)
                return Say("    a plain drag did not turn the view where it stood");
            yaw = view.Yaw;
            was = view.Focus;
            // With the flag set, the same 90-unit drag must leave the yaw unchanged within 0.0001
            // and move the focus at least one unit. The flag is cleared straight after, so later
            // input sees no Shift.
            shift = true;
            Drag(new Vector2(90, 0));
            shift = false;
            if (MathF.Abs(view.Yaw - yaw) > .0001f || Vector3.Distance(view.Focus, was) < 1f)
                return Say("    a drag with Shift held did not slide the view (or it turned it)");

            // Turning and zooming the camera directly gives RESET VIEW something to undo. The
            // press must then restore yaw .35, pitch .95 and zoom 1.6.
            view.Turn(2.2f, .9f);
            view.Zoomed(.2f);
            PressAt(room, RailSlotPoint(0));
            return MathF.Abs(view.Yaw - .35f) < .0001f && MathF.Abs(view.Pitch - .95f) < .0001f && MathF.Abs(view.Zoom - 1.6f) < .0001f
                || Say($"    RESET VIEW left yaw {view.Yaw:0.00}, tilt {view.Pitch:0.00}, zoom {view.Zoom:0.00}");

            // The local helper shares start, screen and room with the check. The halfway move
            // makes the screen see motion before the release, and the frame lets it act on the
            // drag.
            void Drag(Vector2 by)
            {
                screen.OnPointerMove(start);
                screen.OnPointerDown(start);
                screen.OnPointerMove(start + by * .5f);
                screen.OnPointerMove(start + by);
                screen.OnPointerUp(start + by);
                room.Frame(null, 16f / 1000f);
            }
        }));

    /// <summary>
    /// The pieces in the real view (package RE): chairs and houses are handed to the world whole, drawn by the world
    /// or by the edit and never both, and a right-click's ray lifts the nearest of them.
    /// </summary>
    private static int EditWorldPieces2() =>
        EditCheck("A PIECE IN THE REAL VIEW IS HANDED TO THE WORLD WHOLE (package RE): the laid chairs of the record " +
                  "and the chair in hand are scene props - the very asset, standing on the land's surface at the middle " +
                  "of the cell, in the turn the plan gives it - and no facet is made; the laid ones are left out of the " +
                  "world's own list (the set hidden is the record's, and stays so while the edit is open) and drawn " +
                  "again as the working plan has them; the chair in hand is washed red where it may not stand, with the " +
                  "door's own words, and clean where it may", () => PiecesHanded())
            + EditCheck("A RIGHT-CLICK IS A RAY THAT LIFTS THE NEAREST PIECE (package RE): over a laid chair a right-" +
                        "click lifts that chair (what the facets' hot quads did, with a ray and a box); over bare " +
                        "ground it lifts nothing; the property desk answers THE PROPERTY DESK STAYS WHERE IT STANDS and " +
                        "is not lit as a piece; lifting a laid chair does not bring it back into the world's own list; " +
                        "and of two pieces on one ray the nearer is the one lifted", () => ChecksLiftingAChair())
            + EditCheck("A HOUSE IS DRAWN BY THE WORLD OR BY THE EDIT, NEVER BOTH (package RE): a house the record has " +
                        "laid is in the world's own chunks, so the scene does not draw it again; a house in hand is " +
                        "drawn whole where the pointer is; a laid house the plan has lifted is hidden of its quarter " +
                        "detail and stood round with a red curtain until DONE; taking the lift back takes the curtain down",
                () => ChecksLiftingACottage());

    /// <summary>
    /// What the plan lays on the land is on the land (package RE): roads and fields washed on the real ground, the
    /// shell's hole for the world, the scene's budgets with a crowded land, the online edit and the walls.
    /// </summary>
    private static int EditWorldLand() =>
        EditCheck("WHAT THE PLAN LAYS AND WHAT IT TAKES UP IS WASHED ON THE REAL GROUND (package RE): a road the " +
                  "plan has is a wash of the road's colour over exactly its cells and a field the field's colour, each " +
                  "quad on the surface of the columns under it; a road the record laid that the working plan has taken " +
                  "up is washed red until DONE and the working plan's road is no longer drawn there", () => ChecksRoadWash())
        + EditCheck("THE REAL SHELL LEAVES A HOLE FOR THE WORLD (package RE): the patch is drawn on a dark ground " +
                    "that fills the screen, the real world is not - so in the real view the panels stand round the " +
                    "canvas and nothing the shell queued covers the canvas' middle, the middles of its sides or its " +
                    "lower quarter; the patch's own shell still fills the screen", () => RealShellWarier())
        + EditCheck("THE SCENE STAYS WITHIN ITS BUDGETS WITH A CROWDED LAND (package RE): twelve hundred pieces, a big " +
                    "field and a long wall, looked at from the plain view and pulled all the way out, hand the world " +
                    "pass the pieces the plan stands and no more, no more washes than the batch holds and a bounded " +
                    "number of faces; a frame of it costs the processor a few milliseconds, not a stall", () => CrowdedRealViewWarier())
        + EditCheck("AN ONLINE EDIT IS THE SAME REAL VIEW (package RE): a session that ASKS the server " +
                    "instead of settling - the packaged plan sent, the screen SETTLING... until the word comes - is " +
                    "shown in the world, picks through its ray, puts a chair down and holds the screen up while it " +
                    "waits; the word that comes closes it, with the chair filed and paid for by the office", () => OnlineEditWarier())
        + EditCheck("A WALL IS DRAWN BY THE WORLD OR BY THE EDIT, NEVER BOTH (package RE): a wall the record has laid " +
                    "and the working plan has not changed is the world's own stone - nothing of it in the scene; one the " +
                    "plan changed or added is a wall of the scene, keyed as the planner keys it, with its stand-in boxes " +
                    "a range of the faces and nothing stood yet; put back as it was the world has it again; taken up, " +
                    "the world's stone stands until DONE and the cells are washed red", () => LaidWallWarier());

    /// <summary>
    /// The game's wiring of the edit, pinned as code (package RE): the world pass is handed the edit, the pictures are
    /// of the real game, and the claim popup and the tools are left as they were.
    /// </summary>
    private static int EditWorldWiring() =>
        EditCheck("THE GAME HANDS THE WORLD PASS THE EDIT (package RE, pinned as code): the camera is taken once a " +
                  "frame, ahead of the world's streaming - so the chunks load round what the edit looks at, not round " +
                  "the player; EDIT THIS LAND opens the screen in the real world whichever session it is, online or " +
                  "not; the world pass takes the edit's lists and draws its pieces and its washes; the graphics and " +
                  "the camera's turn are given back the moment the screen is left", () =>
        {
            // The wiring checks read source text through CodeOf. Pins requires each quoted line to
            // appear, and Ordered pairs two lines, here the edit frame ahead of the world update.
            // Any failure returns false at once.
            if (!Ordered(CodeOf(["Core", "GameProbe.cs"]), "HomesteadEditFrame();", "_world.Update(_camera.Position);",
                    "the edit's camera is not taken ahead of the world's streaming"))
                return false;
            string edit = CodeOf(["Core", "GameHomesteads.Edit.cs"]);
            // Pins takes pairs of a literal code line and the message to print when that line is
            // not found.
            if (!Pins(edit,
                [
                    ("var session = Online ? OnlineEditSession(id) : new EditSession", "the online session is not the same call as the single-player one"),
                    ("_homestead.OpenEdit(session, new RealView(", "the game does not open the edit in the real world"),
                    ("land.FovDegrees = _camera.FovDegrees;", "the camera does not keep the game's field of view"),
                    ("land.Aspect = _camera.AspectRatio;", "the camera does not keep the game's aspect"),
                    ("var (eye, yaw, pitch) = land.GameCamera;", "the game's camera is not the screen's"),
                    ("_camera.Position = eye;", "the game's camera does not stand where the screen's does"),
                    ("if (_homestead.RealCamera is { } land) land.Leash = EditLeash();", "the camera is not put on its leash the moment the edit opens"),
                    ("(_world.RenderRadius + 1) * Chunk.Size", "the leash is not the ring of ground the world holds round the player"),
                    ("_scene.HomesteadEdit = _homesteadEditFrame;", "the world pass is not handed the edit"),
                    ("graphics.DepthOfFieldEnabled = false;", "the focus blur is not put off for a land seen from above"),
                    ("GraphicsTuning.Current.DepthOfFieldEnabled = graphics.DepthOfField;", "the focus blur is not given back"),
                    ("GraphicsTuning.Current.ShadowDistanceMetres = graphics.ShadowMetres;", "the shadow distance is not given back"),
                    ("_camera.Yaw = was.Yaw;", "the camera's turn is not given back"),
                    ("_homestead.CloseRequested += GiveBackTheCamera;", "the camera is not given back the moment the screen asks to close"),
                ]))
                return false;
            // The literal pin above finds the line once. This regex counts every copy and needs
            // two: one when the edit opens and one on each frame.
            if (Regex.Matches(edit, @"\bland\.Leash = EditLeash\(\);").Count < 2)
                return Say("    the camera is not put on its leash both when the edit opens and every frame (an eye far from the player lets the player's own chunk go)");
            string scene = CodeOf(["Rendering", "SceneRenderer.cs"]);
            if (!Pins(scene,
                [
                    ("dungeonProps = EditProps(dungeonProps);", "the world pass does not take the edit's props"),
                    ("buildingDetail = EditDetail(buildingDetail);", "the world pass does not take the edit's building detail"),
                    ("if (HomesteadEdit is not null) DrawHomesteadEdit(world, camera, entityCullRadius);", "the world pass does not draw the edit's pieces"),
                    ("if (HomesteadEdit is not null) DrawHomesteadEditFx(camera);", "the effects pass does not draw the edit's faces and washes"),
                ]))
                return false;
            // Ordered pairs the edit's props line with the draw call that follows it, so the
            // edit's list is in dungeonProps before it is drawn.
            if (!Ordered(scene, "dungeonProps = EditProps(dungeonProps);", "if (dungeonProps is { Count: > 0 }) DrawProps(",
                    "the edit's props are taken after the world's are drawn"))
                return false;
            // Rendering must be ordered ahead of capture in Game.cs, so the pilot keeps a rendered
            // frame.
            return Ordered(CodeOf(["Core", "Game.cs"]), "RenderFrame(deltaTime);", "CaptureHomesteadShot();",
                "the pilot's frame is not kept after the frame is rendered");
        })
        + EditCheck("THE PICTURES ARE OF THE REAL GAME (package RE, pinned as code): `--homesteadshot edit` starts " +
                    "the real game and its pilot keeps the frames; the old picture without a window is " +
                    "`edit-patch`; the window is closed from the render path and never from an update; the pilot " +
                    "presses what a hand presses - the screen's pointer arms - and never calls a tool's own rule to " +
                    "make a state", () =>
        {
            // The 'edit' mode must start the real game's picture, and 'edit-patch' must still
            // reach the older Run path.
            if (!Pins(CodeOf(["Core", "HomesteadShot.cs"]),
                [
                    ("what == \"edit\") return HomesteadEditShot.RunReal(args);", "edit is not the real game's picture"),
                    ("what == \"edit-patch\") return HomesteadEditShot.Run(args);", "the old picture is gone"),
                ]))
                return false;
            string shot = CodeOf(["Core", "GameHomesteads.Shot.cs"]);
            // Between cuts the text between two method headers. The window's Close must lie inside
            // CaptureHomesteadShot, and the next test forbids it in TickHomesteadShot.
            if (!Pins(Between(shot, "private void CaptureHomesteadShot()", "private IEnumerable<float> HomesteadShotScript"),
                [("_window.Close();", "the pilot does not close the window")]))
                return false;
            if (Between(shot, "private void TickHomesteadShot()", "private void CaptureHomesteadShot()").Contains("_window.Close", StringComparison.Ordinal))
                return Say("    the pilot closes the window from an update (the audio would be torn down under the rest of it)");
            // Only the pilot's script is scanned. It must press through the screen's pointer calls
            // and must not mention any of the five tool rules listed below.
            string script = Between(shot, "private IEnumerable<float> HomesteadShotScript", "private void HsPick");
            if (!Pins(script,
                [
                    ("_homestead.OnPointerMove(", "the pilot does not move the pointer"),
                    ("_homestead.OnPointerDown(", "the pilot does not press"),
                    ("_homestead.OnPointerRightDown(", "the pilot does not right-click"),
                ]))
                return false;
            foreach (string rule in new[] { "CheckCandidate", "PlaceForChecks", "PlaceBuildingForChecks", "LayWallForChecks", "LiftForChecks" })
            {
                if (script.Contains(rule, StringComparison.Ordinal))
                    return Say("    the pilot calls a tool's own rule (" + rule + ") to make a state");
            }
            return true;
        })
        + EditCheck("THE CLAIM POPUP AND THE PIECES' OLD DOOR ARE LEFT AS THEY WERE (package RE, pinned as code): the " +
                    "CLAIM popup is the patch's - it names neither the real view, nor the scene, nor the RealView " +
                    "option - and the patch is still a land view; the edit's tools draw through PoiPieces' views only, " +
                    "and the real view's switch is the one the screen holds (not a second code path in each tool's " +
                    "rules)", () =>
        {
            // The claim popup's file must not name any of the five real-view types, and it must
            // still name PatchView.
            string claim = CodeOf(["Core", "HomesteadScreen.Claim.cs"]);
            foreach (string name in new[] { "WorldLandView", "LandScene", "RealView", "ILandView", "LandGround" })
            {
                if (claim.Contains(name, StringComparison.Ordinal))
                    return Say("    the claim popup names " + name + ": it was moved off the patch");
            }
            if (!claim.Contains("PatchView", StringComparison.Ordinal))
                return Say("    the claim popup no longer draws through the patch's view");
            if (!Pins(CodeOf(["Core", "TerrainPatch.cs"]),
                [("class PatchView : ILandView", "the patch's view is no longer a land view")]))
                return false;
            // Each of the seven tool files is checked against three renderer-side names, and the
            // first hit fails with both names in the message.
            foreach (string tool in new[] { "Building", "Plot", "Prop", "Road", "Station", "Trees", "Wall" })
            {
                string code = CodeOf(["Core", "HomesteadScreen.Tools." + tool + ".cs"]);
                foreach (string name in new[] { "WorldLandView", "LandWorldFrame", "SceneRenderer" })
                {
                    if (code.Contains(name, StringComparison.Ordinal))
                        return Say($"    the {tool} tool names {name}: it reaches round the screen to the renderer");
                }
            }
            return true;
        });

    /// <summary>The engine section's checks of the settling and the land's tile cache (package RE).</summary>
    internal static int RunEngine()
    {
        // Each engine group returns its own failure count. Skipped checks add nothing to the
        // count.
        int fails = 0;
        fails += EngineLayers();
        fails += EngineStore();
        fails += EnginePlan();
        fails += EngineSwap();
        fails += EngineWorks();
        fails += EngineCaches();
        fails += EngineWiring();
        // A run filtered by BW_HS_ONLY is reported as skipped, not clean. The counter is reset to
        // zero so the next run starts counting from zero.
        if (_engineSkipped > 0)
            Console.WriteLine($"  (BW_HS_ONLY is set: {_engineSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        _engineSkipped = 0;
        return fails;
    }

    /// <summary>
    /// An engine section check, honouring <c>BW_HS_ONLY</c>: when the variable holds <c>|</c>-separated parts only
    /// the checks whose name contains one of them (ignoring case) are run - the rest are counted as skipped; an unset
    /// or empty variable runs all of them and skips none.
    /// </summary>
    private static int EngineCheck(string name, Func<bool> test)
    {
        // The variable is read on each call. For example, BW_HS_ONLY=cache|swap runs only the
        // checks whose name contains "cache" or "swap" in any case.
        string? only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        if (!string.IsNullOrEmpty(only) && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
        {
            // A skipped check returns 0, so it counts as no failure; it is only tallied in
            // _engineSkipped.
            _engineSkipped++;
            return 0;
        }
        return Check(name, test);
    }

    /// <summary>The land's generator, built once per process under the engine gate.</summary>
    private static TerrainGenerator EngineWorld()
    {
        // The lock together with ??= makes the generator get built once even when parallel checks
        // ask for it at the same time. Every caller then shares the same instance.
        lock (EngineGate)
            return _engineWorld ??= FreshEngineWorld();
    }

    private static TerrainGenerator FreshEngineWorld()
    {
        // Biomes and rings are loaded and adopted into BiomeRules and WorldRings before the
        // generator is made, so it is built with them already in place.
        var biomes = new BiomeDatabase(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);
        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);
        // The seed 4242 is the same one BareFeatures gives its planner, so both work over the same
        // land.
        var world = new TerrainGenerator(4242);
        world.PrepareRivers();
        while (!world.RiversReady) Thread.Sleep(20);
        return world;
    }

    /// <summary>
    /// A planner over the same world with only an empty source registered: its Collect is then a property of the
    /// land alone, so two of them can be compared.
    /// </summary>
    private static FeaturePlanner BareFeatures()
    {
        // Each call makes a new planner, so two of them share the world but not any collected
        // state.
        var features = new FeaturePlanner(4242, EngineWorld());
        features.Register(new NoSource());
        return features;
    }

    /// <summary>Do two feature lists name the same instances, in the same order?</summary>
    private static bool SameFeatures(IReadOnlyList<WorldFeature> a, IReadOnlyList<WorldFeature> b)
    {
        // The comparison is by reference, so equal but separate feature objects count as
        // different. Two empty lists count as the same.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>An FNV-1a digest of a chunk's raw cells.</summary>
    private static ulong ChunkDigest(Chunk chunk)
    {
        // These are the 64-bit FNV-1a offset basis and prime. Each byte is XORed in and then
        // multiplied, and the multiply wraps modulo 2^64 under C#'s default unchecked arithmetic.
        ulong h = 14695981039346656037UL;
        // MemoryMarshal.AsBytes reads the cell span in place as bytes, in memory order, without
        // making a copy.
        foreach (byte b in MemoryMarshal.AsBytes(chunk.Raw.AsSpan()))
        {
            h ^= b;
            h *= 1099511628211UL;
        }
        return h;
    }

    /// <summary>
    /// A digest per column of sixteen chunks over the <paramref name="across"/> by <paramref name="across"/>
    /// columns from (<paramref name="x0"/>, <paramref name="z0"/>) up, the columns generated in parallel.
    /// </summary>
    private static ulong[] ColumnDigests(TerrainGenerator g, int x0, int z0, int across)
    {
        // The digests are stored row by row. With across = 4, k = 6 is the column at (x0 + 2, z0 +
        // 1).
        var digests = new ulong[across * across];
        // Each iteration writes only its own slot, so no lock is needed, and the array's order
        // does not depend on how the work is scheduled.
        Parallel.For(0, across * across, k =>
        {
            int x = x0 + k % across, z = z0 + k / across;
            ulong combined = 14695981039346656037UL;
            // A column is sixteen chunks stacked from cy 0 to 15. Each chunk's digest is folded in
            // with one more FNV step, so the order of the chunks changes the result.
            for (int cy = 0; cy < 16; cy++)
            {
                var chunk = new Chunk(new ChunkPos(x, cy, z));
                g.Generate(chunk);
                combined = (combined ^ ChunkDigest(chunk)) * 1099511628211UL;
            }
            digests[k] = combined;
        });
        return digests;
    }

    /// <summary>Every site the place feature makes on the land from -2000 to 2000, built once (package RE).</summary>
    private static List<(WildPoiSite Site, List<WorldFeature> Layout)> WildSites()
    {
        // The cached list is returned as the same instance on every call, so all callers share it.
        lock (EngineGate)
        {
            if (_wildSites is { } sites)
                return sites;
            var world = EngineWorld();
            var big = new RectI(-2000, -2000, 2000, 2000);
            // Warm is given the area expanded by 1024, while Collect reads only the unexpanded
            // one.
            world.Features.Warm(big.Expanded(1024));
            var features = new List<WorldFeature>();
            world.Features.Collect(big, features);
            // A site counts only when two or more features map to it; sites with a single feature
            // are dropped. The sort by X and then by Z makes the list's order the same from
            // run to run, whatever order Collect gives.
            _wildSites = features.Where(f => WildPoiSite.For(f) is not null).GroupBy(f => WildPoiSite.For(f)!).Where(g => g.Skip(1).Any())
                .OrderBy(g => g.Key.X).ThenBy(g => g.Key.Z).Select(g => (g.Key, g.ToList())).ToList();
            return _wildSites;
        }
    }

    /// <summary>
    /// The pieces in the real view: the laid chairs are props of the scene at their cells' middles in their own
    /// turns, made of no facet, and hidden of the world's own list exactly as the record lays them; the chair in
    /// hand is washed red with the door's words where it may not stand and clean where it may.
    /// </summary>
    private static bool PiecesHanded() => WithParityAssets(() =>
    {
        // The prefix FLOOR marks a setup failure rather than a failure of the thing under test.
        // Filing the two chairs through Arrange puts them into the record before the edit opens.
        EditRig rig = NewEditRig(4, 0, 0, null, 0);
        HomesteadPlan plan = rig.Plan();
        plan.Props.Add(ChairAt(rig, 0, 0));
        plan.Props.Add(ChairAt(rig, 1, 1));
        if (!rig.Arrange(plan, null, null).Ok)
            return Say("    FLOOR: the laid chairs were not filed");
        EditRoom room = OpenRealRoom(rig, false, null, false, null, null);
        HomesteadScreen screen = room.Screen;
        HomesteadRecord record = rig.Record;
        if (screen.RealScene is not { } scene)
            return Say("    FLOOR: the edit opened in the real view has no scene");
        // The world hides exactly the record's chairs, and keeps hiding them while the edit is open.
        var laid = record.Plan.Props.Select(p => (p.Asset, record.FounderX + p.X, record.FounderZ + p.Z)).ToHashSet();
        // SetEquals ignores order and duplicates. Each entry pairs an asset with the world cell
        // the record lays it on.
        if (!screen.RealHiddenProps.SetEquals(laid))
            return Say($"    the world's own list hides {screen.RealHiddenProps.Count} pieces, the record lays {laid.Count}");
        // Each laid chair is a prop of the scene: the very asset, at its cell's middle, in its turn.
        foreach (PlacedProp chair in screen.WorkForChecks.Props)
        {
            // A cell's middle is its world corner plus 0.5. The rotation is masked to quarter
            // turns, so a plan rotation of 5 is expected as 1. Positions must match within 0.01.
            float x = record.FounderX + chair.X + 0.5f, z = record.FounderZ + chair.Z + 0.5f;
            if (!scene.Props.Any(p => p.Asset == chair.Asset && MathF.Abs(p.X - x) < 0.01f
                    && MathF.Abs(p.Z - z) < 0.01f && p.Rotation == (chair.Rotation & 3)))
                return Say($"    the laid {chair.Asset} at {chair.X}, {chair.Z} turned {chair.Rotation} is not a prop of the scene at its cell's middle");
        }
        // The real view must not build any facet for the pieces, since they are drawn as scene
        // props instead.
        if (screen.EditFacetsForChecks != 0)
            return Say($"    the real view made {screen.EditFacetsForChecks} facets of the pieces");
        // The same set is compared again after the scene has been inspected, so the hidden set
        // must not drift while the edit stays open.
        if (!screen.RealHiddenProps.SetEquals(laid))
            return Say("    what the world hides changed while the edit was open");

        // The chair in hand: over the desk it is refused in the door's words and washed red; over a free cell, clean.
        screen.SetToolForChecks(EditTool.Prop);
        screen.ChooseForChecks("pp_chair");
        int deskX = record.FounderX + record.Desk.X, deskZ = record.FounderZ + record.Desk.Z;
        // The pointer goes over the desk cell, and a frame lets the screen update both the hint
        // and the held prop before they are read.
        screen.OnPointerMove(room.At(deskX, deskZ));
        room.Frame(null, 0.016f);
        string? refused = screen.HintReasonForChecks;
        SceneProp? heldOnDesk = scene.Props.FirstOrDefault(p => MathF.Abs(p.X - (deskX + 0.5f)) < 0.01f && MathF.Abs(p.Z - (deskZ + 0.5f)) < 0.01f);
        // A tint counts as red when its first channel beats its second by more than 0.3. A missing
        // hint, a missing prop or an untinted prop all fail the check.
        if (refused == null || heldOnDesk?.Tint is not { } red || !(red.X > red.Y + 0.3f))
            return Say($"    the chair in hand over the desk: the hint '{refused}', {(heldOnDesk == null ? "no prop" : "tint " + heldOnDesk.Tint)}");
        (int freeX, int freeZ) = room.World(rig.Cells[2]);
        screen.OnPointerMove(room.At(freeX, freeZ));
        room.Frame(null, 0.016f);
        SceneProp? heldFree = scene.Props.FirstOrDefault(p => MathF.Abs(p.X - (freeX + 0.5f)) < 0.01f && MathF.Abs(p.Z - (freeZ + 0.5f)) < 0.01f);
        // Over the free cell there must be no hint and a held prop must exist. Its tint may be
        // absent, or any colour that is not red by the same 0.3 test.
        return screen.HintReasonForChecks == null && heldFree != null && !(heldFree.Tint is { } tint && tint.X > tint.Y + 0.3f)
            || Say($"    the chair in hand over a free cell: the hint '{screen.HintReasonForChecks}', {(heldFree == null ? "no prop" : "tint " + heldFree.Tint)}");
    });
}
