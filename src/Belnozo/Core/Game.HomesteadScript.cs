/*
 * Drives a homestead from start to finish as a scripted run. It stocks the player, finds and
 * claims the nearest valid square, and lays a plan onto it. It then opens the edit view and works
 * every tool through pointer events it makes up itself, taking named pictures and frame reports
 * along the way. Each yielded float is a pause handed back to whatever steps the enumerator. The
 * run shares _hsId, _hsMeasure, _hsKept and _hsDone with the rest of Game, and _hsDone is set on
 * every path that ends it. FlatLifted re-reads the record through a ref, so later steps see the
 * latest revision.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Linq;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    public sealed partial class Game : IDisposable
    {
        /// <summary>
        /// Steps between two yields run without a break. Every early stop sets _hsDone before yield
        /// break, so the stepper can tell the run has ended whether it failed or finished.
        /// </summary>
        private IEnumerator<float> HsScript()
        {
            HsSay("the world is up");
            yield return 8f;

            // The book is read once here and the same instance is handed to the census, the scene
            // build and the claim window, so all three judge the land by one set of rules.
            var book = HomesteadBook.Current;
            // ToggleUnlockAll flips the flag rather than setting it, so it is called only when the
            // flag is off; otherwise a player who was already unlocked would be locked.
            if (!_player.UnlockedAll)
                _player.ToggleUnlockAll();
            // The count of 3 is set on the clone, so the change lands on this copy and not on
            // whatever Mint returned.
            var deeds = LandDeeds.Mint().Clone();
            deeds.Count = 3;
            _player.Inventory.TryAdd(deeds);
            // This list is read again in the furniture loop further down, which picks entries by
            // index modulo its length.
            string[] assetIds =
            {
                "chair_plain", "chair_carved", "stool_low", "table_small", "table_long",
                "bench_backed", "bookshelf_low", "candle_stand", "statue_small", "rug_woven", "bed_single",
                "crate_stack", "table_lamp"
            };
            // Ids with no blueprint in the database are skipped, so only assets that can be built
            // reach the inventory, at six of each.
            foreach (var assetId in assetIds)
            {
                var blueprint = _assetDatabase.Find(assetId);
                if (blueprint == null) continue;
                var item = ItemDefinition.NewAsset(assetId, blueprint.Name, 0);
                item.Count = 6;
                _player.Inventory.TryAdd(item);
            }

            // The same single-source list goes to both NearestValid and WildScene.Build, so the
            // search and the scene agree on what stands in the wild.
            IReadOnlyList<IWildSource> wild = [new HomesteadStory(_storyCamp, null)];
            // The search starts from the player's position cut down to whole blocks and reaches
            // out by TitleDetailChunks. It yields a point (wildX, wildZ) and the square wildRect,
            // and finding nothing ends the run.
            if (!WildCensus.NearestValid(_world.Generator, book,
                    (int)_player.Position.X, (int)_player.Position.Z,
                    TitleDetailChunks, out var wildX, out var wildZ, out var wildRect, out _, wild))
            {
                HsSay("NO VALID SQUARE NEAR THE PLAYER");
                _hsDone = true;
                yield break;
            }
            HsSay($"the nearest valid square's corner is ({wildRect.MinX}, {wildRect.MinZ})");
            _player.GiveMaterial(ForgeMaterial.Stone, 700);
            // Adding 0.5 puts the player on the middle of the block, and the ground height plus 1
            // keeps them above the surface. The extra 4.5 on Z stands them a little off the found
            // point.
            _player.TeleportTo(new Vector3(wildX + 0.5f, _world.Generator.GetHeight(wildX, wildZ) + 1f, wildZ + 4.5f));
            yield return 3f;

            // The scene covers a window around the found point and is built before the claim,
            // because ClaimNow checks the square against it.
            var scene = WildScene.Build(_world.Generator, WildScene.WindowAround(wildX, wildZ, book),
                wild, book);
            var claimed = ClaimNow(wildRect, scene);
            if (!claimed.Ok)
            {
                HsSay("THE CLAIM WAS REFUSED: " + claimed.Line);
                _hsDone = true;
                yield break;
            }
            // Only the id is kept, and every later read goes through _homesteads.Get(_hsId),
            // because edits replace the record with a new revision.
            _hsId = claimed.Record.Id;
            var founded = _homesteads.Get(_hsId);
            // The desk in world blocks is the founder origin plus the desk offset; for example,
            // founder (100, 40) with desk (3, -2) gives (103, 38).
            var deskX = founded.FounderX + founded.Desk.X;
            var deskZ = founded.FounderZ + founded.Desk.Z;
            HsSay($"founded {founded.Name}: the desk at ({deskX}, {deskZ})");

            // This waits, polling every 0.5, until the laying queue is empty and the ground wait
            // has cleared, so the arranging below starts on finished land.
            while (_homesteadLaying.Count > 0 || _homesteadGroundWait)
                yield return 0.5f;
            yield return 4f;

            _player.TeleportTo(new Vector3(deskX + 0.5f, _world.Generator.GetHeight(deskX, deskZ) + 1f, deskZ + IsleJumpSnap));
            yield return 1f;
            // The plan is built once and then shrunk in place by Drop each time a piece is
            // refused.
            var plan = HomesteadShotPlan(founded, deskX, deskZ);
            // The seed value keeps placed assigned for the compiler after the loop, and it gives
            // the report a line to print.
            var placed = HomesteadOffice.ArrangeResult.Refused("not tried");
            // At most 40 tries are made. A refusal that names a piece drops that piece and tries
            // again, while a refusal with no Failure ends the loop, since there is nothing to
            // drop.
            for (var drops = 0; drops < 40; drops++)
            {
                // The record is read again on each try so that ArrangeNow gets the current
                // Revision and not one from an earlier try.
                founded = _homesteads.Get(_hsId);
                placed = ArrangeNow(_hsId, founded.Revision, plan);
                if (placed.Ok)
                    break;
                var refusal = placed.Failure;
                if (refusal == null)
                    break;
                HsSay($"arrange refused ({placed.Line}) at {refusal.Kind} {refusal.Index}: that piece is left out");
                Drop(plan, refusal);
            }
            HsSay($"arranged: {placed.Ok} - {placed.Line}; {plan.Props.Count} pieces, {plan.Buildings.Count} houses, {plan.Roads.Count} road runs, {plan.Plots.Count} field runs, {plan.Walls.Count} wall runs");
            while (_homesteadLaying.Count > 0 || _homesteadGroundWait)
                yield return 0.5f;
            yield return 6f;

            _player.TeleportTo(new Vector3(deskX + 0.5f, _world.Generator.GetHeight(deskX, deskZ) + 1f, deskZ + IsleJumpSnap));
            yield return 3f;

            // Frames are measured only while _hsMeasure is true, so this gives six seconds of
            // baseline before any edit is open.
            _hsMeasure = true;
            yield return 6f;
            _hsMeasure = false;
            HsReportFrames("BASELINE - the player at the desk, no edit open");

            _player.TeleportTo(new Vector3(deskX + 0.5f, _world.Generator.GetHeight(deskX, deskZ) + 1f, deskZ + IsleJumpSnap));
            // This waits at most 60 polls of 0.5 for any fight to end before the edit is opened.
            for (var i = 0; i < 60 && (ScriptedFightOn || _player.FightHolds); i++)
                yield return 0.5f;
            yield return 1f;
            OpenHomesteadEdit(_hsId);
            // This polls at most 400 times at 0.25 for the survey to finish; if it never finishes,
            // the line below reports NOT ready.
            for (var i = 0; i < 400 && !_homestead.EditSurveyedForChecks; i++)
                yield return 0.25f;
            HsSay($"the edit is {(_homestead.EditSurveyedForChecks ? "ready" : "NOT ready")}; real view {_homestead.RealCamera != null}");
            var realCamera = _homestead.RealCamera;
            if (realCamera == null)
            {
                HsSay("THE EDIT IS NOT IN THE REAL WORLD");
                _hsDone = true;
                yield break;
            }
            // With Smooth off, camera calls land at once; it is switched on only for the orbiting
            // span below.
            realCamera.Smooth = false;
            yield return 7f;

            realCamera.CentreOn(deskX + 0.5f, deskZ + 0.5f, FlatLifted(ref founded));
            realCamera.PerspectiveView();
            realCamera.Zoomed(1.7f);
            _homestead.SetToolForChecks(EditTool.Prop);
            _homestead.ChooseForChecks("chair_carved");
            yield return 2f;

            _hsMeasure = true;
            // The loop runs RecordFps steps, with the count cut to a whole number. The angle grows
            // 0.21 rad per step on a 15-block circle around the desk centre; for example, i = 0
            // gives (deskX + 15.5, deskZ + 0.5).
            for (var i = 0; i < (int)RecordFps; i++)
            {
                var angle = i * 0.21f;
                var roam = _homestead.ScreenOfEditForChecks(deskX + 0.5f + MathF.Cos(angle) * 15f, deskZ + 0.5f + MathF.Sin(angle) * 15f, 0f);
                // The same screen point goes to the widgets and to the edit handler, so both hold
                // one pointer position.
                _widgets.SetMouse(roam);
                _homestead.OnPointerMove(roam);
                yield return 0.1f;
            }
            _hsMeasure = false;
            HsReportFrames("EDIT, camera still - a chair's ghost swept round the land");
            realCamera.Smooth = true;
            yield return 1f;

            _hsMeasure = true;
            for (var i = 0; i < (int)RecordFps; i++)
            {
                // Yaw grows by 0.06 each step, and the second argument swings between 0.7 and 1.2
                // as the sine goes from 0 to 1.
                realCamera.Turn(realCamera.Yaw + 0.06f, MathF.Min(1.3f, 0.7f + 0.5f * MathF.Abs(MathF.Sin(i * 0.07f))));
                // Zoom swings between 1.2 and 2.0 with a slower sine than the turn.
                realCamera.Zoomed(1.2f + 0.8f * MathF.Abs(MathF.Sin(i * 0.05f)));
                yield return 0.1f;
            }
            _hsMeasure = false;
            HsReportFrames("EDIT, the camera orbiting and zooming smoothly");
            realCamera.Smooth = false;
            yield return 1f;

            _hsMeasure = true;
            // FlatLifted refreshes founded, and the piece count further down reads founded.Plan.
            realCamera.CentreOn(deskX + 0.5f, deskZ + 0.5f, FlatLifted(ref founded));
            realCamera.TopView();
            realCamera.Zoomed(0.95f);
            yield return IsleJumpSnap;
            HsPick("01-top-view");
            yield return 0.8f;

            realCamera.PerspectiveView();
            realCamera.Zoomed(1.7f);
            yield return IsleJumpSnap;
            HsPick("02-perspective");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Prop);
            _homestead.ChooseForChecks("chair_carved");
            (int X, int Z)[] chairSpots = { (7, 5), (9, 6), (-9, 6), (8, -8), (-8, -8), (12, 2), (-12, 3) };
            for (var spot = 0; spot < chairSpots.Length; spot++)
            {
                var (osX, osZ) = chairSpots[spot];
                var xz = _homestead.ScreenOfEditForChecks(deskX + osX + 0.5f, deskZ + osZ + 0.5f, 0f);
                _widgets.SetMouse(xz);
                _homestead.OnPointerMove(xz);
                yield return HowlNoseUp;
                if (_homestead.GhostReasonForChecks == null)
                {
                    HsSay($"the chair's ghost is green at ({osX}, {osZ})");
                    break;
                }
            }
            chairSpots = null;
            yield return 1f;
            HsPick("03-chair-ghost-green");
            yield return 0.8f;

            (int DX, int DZ)[] furnitureSpots =
            {
                (-9, -6), (-9, -2), (-9, 2), (-5, -8), (-1, -9), (3, -8), (8, -5),
                (9, 0), (7, 5), (-4, 8), (1, 9), (-8, 7)
            };
            // There are 12 spots and 13 asset ids, so index i maps straight to assetIds[i]; ids
            // with no blueprint are skipped. A move, a pause, then down and up together place each
            // piece.
            for (var i = 0; i < furnitureSpots.Length; i++)
            {
                var assetId = assetIds[i % assetIds.Length];
                if (_assetDatabase.Find(assetId) == null)
                    continue;
                _homestead.ChooseForChecks(assetId);
                var spot = _homestead.ScreenOfEditForChecks(deskX + furnitureSpots[i].DX + 0.5f, deskZ + furnitureSpots[i].DZ + 0.5f, 0f);
                _widgets.SetMouse(spot);
                _homestead.OnPointerMove(spot);
                yield return 0.25f;
                _homestead.OnPointerDown(spot);
                _homestead.OnPointerUp(spot);
                yield return 0.25f;
            }
            // New pieces are counted as the working plan's props minus those in founded.Plan; for
            // example, 30 against 21 reports 9.
            HsSay($"put down {_homestead.WorkForChecks.Props.Count - founded.Plan.Props.Count} new pieces by the pointer");

            _homestead.ChooseForChecks("table_long");
            // The long table is aimed at the desk itself. A null reason prints "green?", while a
            // reason string means the ghost was refused.
            var offA = _homestead.ScreenOfEditForChecks(deskX + 0.5f, deskZ + 0.5f, 0f);
            _widgets.SetMouse(offA);
            _homestead.OnPointerMove(offA);
            yield return 1f;
            HsSay("the table's ghost on the desk: " + (_homestead.GhostReasonForChecks ?? "green?"));
            HsPick("04-chair-ghost-red");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Building);
            // An empty id skips every house step below, down to the road tool.
            var planId = _homestead.PlansForChecks.FirstOrDefault().Id ?? "";
            HsSay("the plans held: " + string.Join(", ", _homestead.PlansForChecks.Select(p => p.Id)));
            if (planId.Length > 0)
            {
                _homestead.ChoosePlanForChecks(planId);
                (int DX, int DZ)[] houseSpots = { (-26, -24), (-30, 10), (26, -26), (28, 18), (-14, -34), (14, 34) };
                // As with the chair, the spots are tried until a house ghost comes up with no
                // reason, and the picture is taken either way.
                for (var i = 0; i < houseSpots.Length; i++)
                {
                    var (osX, osZ) = houseSpots[i];
                    var xz = _homestead.ScreenOfEditForChecks(deskX + osX + 0.5f, deskZ + osZ + 0.5f, 0f);
                    _widgets.SetMouse(xz);
                    _homestead.OnPointerMove(xz);
                    yield return 1.2f;
                    if (_homestead.HouseGhostReasonForChecks == null)
                    {
                        HsSay($"the house's ghost is green at ({osX}, {osZ})");
                        break;
                    }
                }
                yield return IsleJumpSnap;
                HsPick("05-house-ghost-green");
                yield return 0.8f;

                var offHouse = _homestead.ScreenOfEditForChecks(deskX + 0.5f, deskZ + RunnersLead, 0f);
                _widgets.SetMouse(offHouse);
                _homestead.OnPointerMove(offHouse);
                yield return IsleJumpSnap;
                HsSay("the house on the desk: " + (_homestead.HouseGhostReasonForChecks ?? "green?"));
                HsPick("06-house-ghost-red");
                yield return 0.8f;
            }

            _homestead.SetToolForChecks(EditTool.Road);
            // The road is pressed at (-20.5, 20.5) from the desk and dragged in 14 steps. X grows
            // by 38·t and Z bends by sin(3.1·t)·7; for example, t = 0.5 gives about (-1.5, 13.5).
            var path = _homestead.ScreenOfEditForChecks(deskX - 20.5f, deskZ + 20.5f, 0f);
            _widgets.SetMouse(path);
            _homestead.OnPointerMove(path);
            _homestead.OnPointerDown(path);
            for (var i = 1; i <= 14; i++)
            {
                var t = i / 14f;
                var bend = _homestead.ScreenOfEditForChecks(deskX - 20.5f + t * 38f, deskZ + 20.5f - MathF.Sin(t * 3.1f) * 7f, 0f);
                _widgets.SetMouse(bend);
                _homestead.OnPointerMove(bend);
                yield return 0.08f;
            }
            // The release is at (17.5, 20.5), where X ends at t = 1 and the bend has fallen back
            // to about zero.
            _homestead.OnPointerUp(_homestead.ScreenOfEditForChecks(deskX + 17.5f, deskZ + 20.5f, 0f));
            yield return 1.2f;
            HsPick("07-road-painted");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Plot);
            var box = _homestead.ScreenOfEditForChecks(deskX + 14.5f, deskZ - 28.5f, 0f);
            // Both corners are projected once. The drag then moves in a straight line between them
            // on the screen, not on the ground.
            var boxTo = _homestead.ScreenOfEditForChecks(deskX + 38.5f, deskZ - 10.5f, 0f);
            _widgets.SetMouse(box);
            _homestead.OnPointerMove(box);
            _homestead.OnPointerDown(box);
            yield return 0.2f;
            for (var i = 1; i <= 8; i++)
            {
                var drag = Vector2.Lerp(box, boxTo, i / 8f);
                _widgets.SetMouse(drag);
                _homestead.OnPointerMove(drag);
                yield return 0.08f;
            }
            yield return 0.6f;
            // One picture is taken mid-drag, before the release, and one after it, to show the
            // field both before and after tilling.
            HsPick("08-field-dragging");
            yield return 0.6f;
            _homestead.OnPointerUp(boxTo);
            yield return 1.2f;
            HsPick("09-field-tilled");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Wall);
            (int DX, int DZ)[] wallDrag = { (-30, -30), (-30, YardBehind), (YardBehind, YardBehind) };
            // Each corner is hovered, then pressed and released at the same point. The pointer
            // then moves to a fourth corner without a click before picture 10 is taken.
            for (var i = 0; i < wallDrag.Length; i++)
            {
                var (osX, osZ) = wallDrag[i];
                var xz = _homestead.ScreenOfEditForChecks(deskX + osX + 0.5f, deskZ + osZ + 0.5f, 0f);
                _widgets.SetMouse(xz);
                _homestead.OnPointerMove(xz);
                yield return 0.2f;
                _homestead.OnPointerDown(xz);
                _homestead.OnPointerUp(xz);
                yield return HowlNoseUp;
            }
            var wallEnd = _homestead.ScreenOfEditForChecks(deskX + 30.5f, deskZ - 30.5f, 0f);
            _widgets.SetMouse(wallEnd);
            _homestead.OnPointerMove(wallEnd);
            yield return 1.2f;
            HsPick("10-wall");
            yield return 0.8f;

            // The trees brush is only hovered, never pressed, so the picture shows its outline.
            _homestead.SetToolForChecks(EditTool.ClearTrees);
            var glade = _homestead.ScreenOfEditForChecks(deskX - OpeningSpeedMetres, deskZ - OpeningSpeedMetres, 0f);
            _widgets.SetMouse(glade);
            _homestead.OnPointerMove(glade);
            yield return 1.2f;
            HsPick("11-trees-brush");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Prop);
            _homestead.ChooseForChecks("bench_backed");
            realCamera.PerspectiveView();
            realCamera.Zoomed(4.2f);
            // The close view centres on the block at desk + 5, one block above its ground height.
            realCamera.CentreOn(deskX + 5.5f, deskZ + 5.5f, _world.Generator.GetHeight(deskX + 5, deskZ + 5) + 1f);
            var nextTo = _homestead.ScreenOfEditForChecks(deskX + 5.5f, deskZ + 8.5f, 0f);
            _widgets.SetMouse(nextTo);
            _homestead.OnPointerMove(nextTo);
            yield return IsleJumpSnap;
            HsPick("12-close-in");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Building);
            realCamera.PerspectiveView();
            realCamera.Zoomed(1.7f);
            realCamera.CentreOn(deskX + 0.5f, deskZ + 0.5f, FlatLifted(ref founded));
            yield return 1f;
            HsPick("13-laid-before-lift");
            yield return 0.8f;
            // The last argument of 6 lifts the projected point off the ground onto the house's
            // body before the right-click.
            var onBuilding = _homestead.ScreenOfEditForChecks(deskX + 24.5f, deskZ + 14.5f, 6f);
            _widgets.SetMouse(onBuilding);
            _homestead.OnPointerMove(onBuilding);
            yield return WorldBossNameUnder;
            _homestead.OnPointerRightDown(onBuilding);
            HsSay($"right-click on the laid house: {_homestead.WorkForChecks.Buildings.Count} houses left in the plan");
            yield return 1.2f;
            HsPick("14-house-lifted");
            yield return 0.8f;

            _homestead.SetToolForChecks(EditTool.Road);
            // Erase mode is on only for this drag and is switched off right after the release, so
            // later road use paints again.
            _homestead.RoadEraseForChecks = true;
            realCamera.PerspectiveView();
            realCamera.Zoomed(2.2f);
            realCamera.CentreOn(deskX + 10.5f, deskZ + 8.5f, FlatLifted(ref founded));
            yield return 1f;
            var lift = _homestead.ScreenOfEditForChecks(deskX + 4.5f, deskZ + HowlSpinRate, 0f);
            _widgets.SetMouse(lift);
            _homestead.OnPointerMove(lift);
            _homestead.OnPointerDown(lift);
            for (var i = 1; i <= 10; i++)
            {
                // Each step moves 1.2 blocks along X, so ten steps go from 4.5 to 16.5, which
                // matches the release point.
                var crossing = _homestead.ScreenOfEditForChecks(deskX + 4.5f + i * 1.2f, deskZ + HowlSpinRate, 0f);
                _widgets.SetMouse(crossing);
                _homestead.OnPointerMove(crossing);
                yield return 0.08f;
            }
            _homestead.OnPointerUp(_homestead.ScreenOfEditForChecks(deskX + 16.5f, deskZ + HowlSpinRate, 0f));
            _homestead.RoadEraseForChecks = false;
            yield return 1.2f;
            HsPick("15-road-taken-up");
            yield return 0.8f;

            // The corner view sits ScourMetres in from the maximum corner of the homestead's
            // current bounds.
            var plannedBox = HomesteadPlacement.Bounds(_homesteads.Get(_hsId), HomesteadBook.Current);
            var corridorX = plannedBox.MaxX - ScourMetres;
            var corridorZ = plannedBox.MaxZ - ScourMetres;
            _homestead.SetToolForChecks(EditTool.Prop);
            realCamera.PerspectiveView();
            realCamera.Zoomed(1.4f);
            realCamera.CentreOn(corridorX, corridorZ, _world.Generator.GetHeight((int)corridorX, (int)corridorZ) + 1f);
            yield return 7f;
            HsPick("16-far-corner");
            yield return 0.8f;

            realCamera.TopView();
            realCamera.Zoomed(0.25f);
            realCamera.CentreOn(deskX + 0.5f, deskZ + 0.5f, FlatLifted(ref founded));
            yield return 8f;
            HsPick("20-zoomed-out");
            yield return 0.8f;

            // This report covers everything since measuring was switched on before the top view.
            HsReportFrames("in the edit (the camera turned, zoomed, moved to the far corner; pieces, houses, roads, fields, walls drawn)");
            _homestead.SetToolForChecks(EditTool.Prop);
            realCamera.PerspectiveView();
            realCamera.Zoomed(IsleJumpSnap);
            realCamera.CentreOn(deskX + 0.5f, deskZ + 0.5f, FlatLifted(ref founded));
            // Moving the pointer to (-1, -1) puts it outside the screen so no ghost shows in the
            // picture.
            _widgets.SetMouse(new Vector2(-1, -1));
            _homestead.OnPointerMove(new Vector2(-1, -1));
            yield return 3f;
            HsPick("17-before-done");
            yield return 0.8f;

            // After Done, this polls at most 120 times at 0.5 while the screen stays open and the
            // edit is still live.
            _homestead.DoneForChecks();
            HsSay($"DONE pressed with {_homestead.WorkForChecks.Props.Count} pieces, {_homestead.WorkForChecks.Buildings.Count} houses, {_homestead.WorkForChecks.Roads.Count} road runs, {_homestead.WorkForChecks.Plots.Count} field runs, {_homestead.WorkForChecks.Walls.Count} wall runs: banner '{_homestead.BannerForChecks}'");
            for (var i = 0; i < 120 && _homestead.IsOpen && _homestead.EditLiveForChecks; i++)
                yield return 0.5f;
            HsSay("after DONE the land screen is " + (_homestead.IsOpen ? $"STILL OPEN - {_homestead.BannerForChecks}" : "closed"));

            // Only when the screen closed are the leave checks and the reopen tried. Both branches
            // end by discarding, so the run leaves no edit open.
            if (!_homestead.IsOpen)
            {
                yield return 6f;
                HsSay($"left the edit: camera pitch {_camera.Pitch:F2}, depth of field {GraphicsTuning.Current.DepthOfFieldEnabled}, the world pass {(_scene.HomesteadEdit == null ? "is the player's" : "STILL HAS THE EDIT")}");
                HsPick("18-after-leaving");
                yield return 0.8f;
                _player.TeleportTo(new Vector3(deskX + 0.5f, _world.Generator.GetHeight(deskX, deskZ) + 1f, deskZ + IsleJumpSnap));
                for (var i = 0; i < 60 && (ScriptedFightOn || _player.FightHolds); i++)
                    yield return 0.5f;
                yield return 1f;
                OpenHomesteadEdit(_hsId);
                for (var i = 0; i < 400 && !_homestead.EditSurveyedForChecks; i++)
                    yield return 0.25f;
                var eye = _homestead.RealCamera;
                if (eye != null)
                {
                    // Smooth is switched off again on the reopened camera so the view lands before
                    // picture 19.
                    eye.Smooth = false;
                    eye.PerspectiveView();
                    eye.Zoomed(IsleJumpSnap);
                    eye.CentreOn(deskX + 0.5f, deskZ + 0.5f, FlatLifted(ref founded));
                    _widgets.SetMouse(new Vector2(-1, -1));
                    yield return 8f;
                    HsPick("19-after-done-reopened");
                    yield return 0.8f;
                    _homestead.DiscardForChecks();
                    yield return 1f;
                }
            }
            else
            {
                _homestead.DiscardForChecks();
                yield return 1f;
            }

            // The exit code is 1 when fewer than 14 pictures were kept and 0 otherwise; for
            // example, 13 kept gives 1.
            HomeShotExit = _hsKept < 14 ? 1 : 0;
            HsSay($"the script ran to its end with {_hsKept} pictures");
            _hsDone = true;
        }

        /// <summary>The flattened ground at the homestead's desk for the camera to centre on, read
        /// afresh: the record too, as the edits may have moved it on.</summary>
        private float FlatLifted(ref HomesteadRecord? founded)
        {
            // A null from Get keeps the record passed in, so the caller's reference is replaced
            // only by a newer one.
            founded = _homesteads.Get(_hsId) ?? founded;
            // With no record at all, the player's height is used as the centre height.
            if (founded is null) return _player.Position.Y;
            // This is the middle of the desk block: the founder origin plus the desk offset, plus
            // 0.5 on each axis.
            float x = founded.FounderX + founded.Desk.X + 0.5f, z = founded.FounderZ + founded.Desk.Z + 0.5f;
            // The player's height is passed as the last argument to SurfaceTopAt, next to the
            // desk's centre.
            return SurfaceTopAt(x, z, _player.Position.Y);
        }
    }
}
