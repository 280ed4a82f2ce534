/*
 * Adds two self-checks to the homestead self-test's edit popup tally, run on a game that was never
 * started. The first check drives forge prompts, amount, salvage and report boxes through a
 * QuestionGame. It checks that the question guard is up exactly when a box is drawn, that Escape
 * closes the topmost first, how the pointer and wheel are routed, the land screen's Asking hook,
 * and whether a held drag is dropped. The second check puts three online offers over the land edit
 * and over each screen. It checks presses, keys and the wheel under them, and that the guard
 * follows the drawn panel. Each check builds one room, screen and game and threads them through
 * every step, so later steps rely on the state earlier ones leave; each body ends with Say and a
 * message at the first step that fails.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.Input;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The two EditCheck results are added onto 0; what each one contributes is up to EditCheck.
    /// </summary>
    private static int EditPopupGame() =>
        0
        + EditCheck("THE GAME'S OWN QUESTION GUARD IS UP EXACTLY WHEN A BOX IS DRAWN AND ANSWERS THE WAY THE GAME SAYS (PU review F1, driven on a game that was never started - the guard is Game.Question itself, not a copy): the forge's two prompts under the draw's own test - never over the Portal, never over a screen with no tab bar, never for a bench that is not there - and the amount, salvage and report boxes; Escape closes the topmost first; a press clicks the box's own widgets, a move gives it the pointer, the wheel steps the amount box; the land screen is told what asks and lets go of a drag only when it is the screen up; the pointer taken from the screen under a box is far off every canvas",
            () => WithParityAssets(() =>
            {
                // The table rig is disposed when the check body ends; its Forge is the bench the
                // forge prompts need.
                using var rig = new TableRig(craftingOpen: false);
                var edit = NewEditRig(2);
                var room = OpenEditRoom(4, rig: edit);
                var screen = room.Screen;
                // The game is built over the same widgets and edit screen the later steps press
                // on, so the guard it makes is the one whose routing is checked.
                var game = new QuestionGame(room.Widgets, screen);
                var amounts = new AmountButtons { room = room, game = game };
                var player = new Player();
                // Only whether a waiting move is null matters to the guard, so an empty action
                // stands in for every waiting move.
                Action noop = () => { };
                // Inventory first, so the floor test runs on a screen with a tab bar and no prompt
                // waiting.
                game.Show("Inventory");
                // The floor: with nothing asking, the guard has no box.
                if (game.Up) return Say("    FLOOR: a game with nothing asking has a box up");
                // The draw's tests, one by one: first the unsaved prompt.
                game.Set("_pendingMove", noop);
                // The bench is set too because a waiting move with no bench is not a box, as the
                // step after the loop checks.
                game.Set("_buildingForge", rig.Forge);
                // Of the five screens only the forge bench shows the unsaved prompt; the Portal, a
                // screen with no tab bar, the inventory and the homestead must all leave the guard
                // down.
                foreach (var (s, up) in new[] { ("BuildingForge", true), ("Portal", false),
                    ("None", false), ("Inventory", false),
                    ("Homestead", false) })
                {
                    game.Show(s);
                    if (game.Up != up) return Say($"    a move waiting at {s}: the guard is {(game.Up ? "up" : "down")} (the draw shows the unsaved prompt {(up ? "there" : "nowhere")})");
                }
                game.Show("BuildingForge");
                game.Set("_buildingForge", null);
                if (game.Up) return Say("    a move waiting on a bench that is not there counts as a box (the draw would show no prompt)");
                // Then the scrap prompt.
                game.Set("_pendingMove", null);
                // The scrap prompt gets the same table without the homestead screen; only the
                // forge bench may raise the guard.
                game.Set("_scrapMove", noop);
                foreach (var (s, up) in new[] { ("BuildingForge", true), ("Portal", false),
                    ("None", false), ("Inventory", false) })
                {
                    game.Show(s);
                    if (game.Up != up) return Say($"    a scrap move waiting at {s}: the guard is {(game.Up ? "up" : "down")} (the draw shows the scrap prompt {(up ? "there" : "nowhere")})");
                }
                game.Set("_scrapMove", null);
                game.Show("Inventory");
                // Each box is opened, read and closed before the next one, so each reading says
                // whether that box alone counts as up.
                game.Amount.Open("PU", 10, _ => { }, "TAKE");
                bool amount = game.Up; game.Amount.Close();
                game.Salvage.Open(player); bool salvage = game.Up; game.Salvage.Close();
                game.Report.Open(Vector3.Zero, Vector3.UnitZ); bool report = game.Up; game.Report.Close();
                // All three must count, and with all of them shut the guard must be down again.
                if (!amount || !salvage || !report || game.Up)
                    return Say($"    the amount box {(amount ? "is" : "is NOT")}, the salvage box {(salvage ? "is" : "is NOT")} and the report {(report ? "is" : "is NOT")} a box to the guard (with all of them shut it is {(game.Up ? "up" : "down")})");

                // Escape closes the topmost first.
                var guard = game.Guard;
                // Both forge prompts wait at once on a real bench; the scrap prompt is the
                // topmost, so one Escape must clear _scrapMove and leave _pendingMove.
                game.Show("BuildingForge");
                game.Set("_buildingForge", rig.Forge);
                game.Set("_pendingMove", noop);
                game.Set("_scrapMove", noop);
                guard.KeyDown(Key.Escape);
                if (game.Get<Action?>("_scrapMove") != null || game.Get<Action?>("_pendingMove") == null)
                    return Say("    Escape over both forge prompts did not close the scrap prompt alone, the topmost");
                guard.KeyDown(Key.Escape);
                // The second Escape must drop the waiting move itself, and with no prompt left the
                // guard falls.
                if (game.Get<Action?>("_pendingMove") != null || game.Up) return Say("    Escape over the unsaved prompt did not drop the move it waits on (STAY)");
                game.Show("Inventory");
                game.Amount.Open("PU", 10, _ => { }, "TAKE");
                // Salvage is opened after the amount box so it is on top and the first Escape must
                // close it alone.
                game.Salvage.Open(player);
                guard.KeyDown(Key.Escape);
                if (game.Salvage.IsOpen || !game.Amount.IsOpen) return Say("    Escape over the salvage and amount boxes did not close the salvage box alone");
                guard.KeyDown(Key.Escape);
                if (game.Amount.IsOpen || game.Up) return Say("    Escape did not close the amount box");

                // The pointer routes to the widgets the box owns.
                game.Amount.Open("PU", 10, _ => { }, "TAKE");
                // Buttons draws the amount box and returns its widgets as label-to-point pairs; an
                // amount of 10 should draw TAKE 10 and a HALF button.
                var global = amounts.Buttons(Vector2.Zero);
                if (TakeButton(global) != "TAKE 10" || !global.ContainsKey("HALF"))
                    return Say("    FLOOR: the amount box drew " + TakeButton(global));
                // A wheel step of -1 over the box lowers the amount by one: 10 becomes 9.
                guard.Wheel(-1f);
                global = amounts.Buttons(Vector2.Zero);
                if (TakeButton(global) != "TAKE 9") return Say("    the wheel over the amount box: it reads " + TakeButton(global) + " (want TAKE 9)");
                // The press lands on the HALF widget's own point; from 9 the check wants TAKE 5.
                guard.Press(MouseButton.Left, global["HALF"]);
                var after = TakeButton(amounts.Buttons(Vector2.Zero));
                if (after != "TAKE 5") return Say("    a press on HALF did not click the box's own widgets: it reads " + after + " (want TAKE 5)");
                // Release answers true when the guard keeps the release for itself, so a release
                // after a press the box took must not reach the screen.
                if (!guard.Release(MouseButton.Left)) return Say("    the release of a press the box took was handed to the screen");
                var far = new Vector2(123f, 45f);
                guard.Move(far);
                // The box's widgets must hold the exact moved point, not a changed one.
                if (room.Widgets.Mouse != far) return Say("    a move over a box did not give the box the pointer");

                // The land screen is told what asks.
                game.Amount.Close();
                // Asking is a callback the land screen holds; it is read with the box shut, open
                // and shut again, and must follow the guard each time.
                var asking = screen.Asking;
                if (asking == null) return Say("    the guard was made and the land screen was not told what asks");
                bool quiet = asking();
                game.Amount.Open("PU", 4, _ => { }, "TAKE");
                bool ask = asking();
                game.Amount.Close();
                if (quiet || !ask || asking()) return Say($"    the land screen's Asking is not the game's QuestionUp ({quiet} / {ask} / {asking()})");

                // A drag held under a box lets go only when the land screen is the one up.
                screen.ChooseForChecks("pp_chair");
                // The first edit cell is turned into world coordinates and then into a screen
                // point at height 0, so the press lands on the land.
                var (cellX, cellZ) = room.World(edit.Cells[0]);
                var on = room.At(cellX, cellZ, 0f);
                // When the homestead screen is up, opening a box and moving the pointer must make
                // the land let go of its press and the guard swallow the release; over the
                // inventory the land keeps its press and the release is handed on.
                foreach (var (onScreen, gotIt) in new[] { ("Homestead", true), ("Inventory", false) })
                {
                    game.Show(onScreen);
                    // Each pass resets the box and the pointer and draws a frame before pressing,
                    // so PressedForChecks starts true from this press alone.
                    game.Amount.Close();
                    screen.CancelPointer();
                    room.Frame(on, 0.016f);
                    screen.OnPointerMove(on);
                    screen.OnPointerDown(on);
                    if (!screen.PressedForChecks) return Say("    FLOOR: a press on the land was not taken by the edit");
                    // The same press goes through the guard too, so the guard sees the button held
                    // before the box opens.
                    guard.Press(MouseButton.Left, on);
                    game.Amount.Open("PU", 4, _ => { }, "TAKE");
                    guard.Move(on + new Vector2(40f, 0f));
                    if (screen.PressedForChecks == gotIt)
                        return Say($"    a box over {onScreen}: the land {(screen.PressedForChecks ? "kept" : "let go of")} its press (want it {(gotIt ? "let go of" : "kept")})");
                    if (guard.Release(MouseButton.Left) != gotIt)
                        return Say($"    a box over {onScreen}: the release of the screen's press was {(gotIt ? "handed on" : "swallowed")} (want it {(gotIt ? "swallowed" : "handed on")})");
                }
                game.Amount.Close();
                screen.CancelPointer();
                // NoPointer, the pointer the screen under a box is given, must lie at -1000 or
                // further out on both axes.
                return QuestionGuard.NoPointer.X <= -1000f && QuestionGuard.NoPointer.Y <= -1000f
                    || Say($"    the pointer taken from the screen under a box is {QuestionGuard.NoPointer}, not far off every canvas (it would light a control of the corner)");
            }))
        + EditCheck("AN ONLINE INVITATION OVER A SCREEN IS A BOX TOO, UP EXACTLY WHEN THE GAME DRAWS ITS PANEL (PU review F2, the game's own draws of the group invitation, the invitation to a quest and the dungeon prompt, on a game that was never started): over the land edit a press on its button answers it once and puts no piece down, Escape is swallowed (it is not the edit's DONE, and not a decline), and when it is answered the tool is as it was; and over a screen the guard is up exactly when the panel is drawn - not for the card on the world (Y and N answer it), not once it has run out, not outside the world in play, not with no session",
            () => WithParityAssets(() =>
            {
                // A fresh rig and room; the DrawButtons helper draws a named panel from the game
                // and returns its labelled button points.
                var edit = NewEditRig(3);
                var room = OpenEditRoom(4, rig: edit);
                var screen = room.Screen;
                var game = new QuestionGame(room.Widgets, screen);
                var guard = game.Guard;
                var drawn = new DrawButtons { room = room, game = game };

                // Over the land edit: a press at the button of each drawn panel is answered once and puts no piece down,
                // and Escape reaches none of the edit's keys under the offer and does not answer it.
                var panels = new (string Name, string Draw, string Label)[] { ("the group invitation", "DrawGroupInvite", "JOIN"),
                    ("the invitation to a quest", "DrawQuestInvite", "JOIN"),
                    ("the dungeon prompt", "DrawDungeonCards", "JOIN") };
                for (int n = 0; n < panels.Length; n++)
                {
                    var (name, draw, label) = panels[n];
                    var answers = new List<byte[]>();
                    // n picks which offer the session carries, and answers collects the bytes sent
                    // when it is answered; the session is disposed at the end of each pass.
                    using var session = QuestionSession(n, seconds: 60, answers);
                    game.Show("Homestead");
                    game.GoOnline(session, started: true);
                    screen.ChooseForChecks("pp_chair");
                    // The panel's JOIN point is taken with the session live, before the camera is
                    // moved under it.
                    if (!drawn.Buttons(draw, null).TryGetValue(label, out var button)) return Say($"    FLOOR: {name} drew no {label} over the land edit");
                    // Settle the camera until the button's point lies on the second cell of the land.
                    var view = screen.EditViewForChecks; var patch = screen.EditPatchForChecks;
                    var (cellX, cellZ) = room.World(edit.Cells[1]);
                    // Six passes move the view centre by the gap between where the button point
                    // lands on the land and the centre of the second cell. For example, if the
                    // point lands at x 3.2 and the cell centre is at 5.5, the centre moves by 2.3.
                    for (int settle = 0; settle < 6; settle++)
                    {
                        room.Frame(null, 0.016f);
                        if (!view.Unproject(button, patch.HeightAt, out var sx, out var sz)) return Say($"    FLOOR: the {label} point is not on the land");
                        var x = view.Centre.X + (cellX + 0.5f - sx);
                        var z = view.Centre.Z + (cellZ + 0.5f - sz);
                        view.SetCentre(new Vector3(x, patch.HeightAt(x, z) * 1.5f, z));
                    }
                    room.Frame(null, 0.016f);
                    // The land hands route keys, the wheel and presses through the guard to the
                    // edit screen.
                    var hands = LandHands(room, guard);
                    var clicker = new Clicker { draw = draw, hands = hands };

                    // With no offer up a press at that point puts the control's piece down.
                    game.GoOnline(null, started: true);
                    drawn.Click(button, ref clicker);
                    if (screen.WorkForChecks.Props.Count != 1) return Say($"    FLOOR: with no offer up a press at the {label} point put {screen.WorkForChecks.Props.Count} piece(s) down (the point is not a free cell of the land)");
                    screen.OnKeyDown(Key.Z, true, false);
                    if (screen.WorkForChecks.Props.Count != 0) return Say("    FLOOR: Ctrl-Z did not take the control's piece back");

                    // The offer is put back up and its panel drawn again; the undo depth and zoom
                    // are kept as the marks the offer must leave untouched.
                    game.GoOnline(session, started: true);
                    drawn.Buttons(draw, button);
                    var depth = screen.UndoDepthForChecks;
                    var zoom = screen.EditViewForChecks.Zoom;

                    // R would rotate the piece, the wheel would zoom, and Escape would settle or
                    // close the edit; under the offer none may reach the land and none may answer
                    // it.
                    hands.KeyDown(Key.R, false);
                    hands.Turn(3f);             // the wheel, which the edit zooms with
                    hands.KeyDown(Key.Escape, false);
                    if (room.Arranges != 0 || room.Closes != 0) return Say($"    {name}: Escape settled the edit under the offer ({room.Arranges} settlements, {room.Closes} closes)");
                    if (answers.Count != 0 || !game.Up)
                        return Say($"    {name}: Escape answered the offer ({answers.Count} answers, the guard {(game.Up ? "up" : "down")}) - an invitation is not to be lost to a stray key");
                    if (screen.RotationForChecks != 0 || screen.EditViewForChecks.Zoom != zoom) return Say($"    {name}: a key or the wheel reached the land under the offer");

                    // One press on JOIN must send exactly one answer, put no piece down, leave the
                    // undo depth as it was, and leave no press standing on the land.
                    drawn.Click(button, ref clicker);
                    var found = new List<string>();
                    if (answers.Count != 1)
                        found.Add($"the press on {label} answered it {answers.Count} times");
                    if (screen.WorkForChecks.Props.Count != 0 || screen.UndoDepthForChecks != depth)
                        found.Add($"the press that was aimed at {label} put {screen.WorkForChecks.Props.Count} piece(s) down under it");
                    if (screen.PressedForChecks) found.Add("a press was left standing on the land");
                    if (found.Count != 0) return Say($"    {name}: " + string.Join("; ", found));
                    // Once the offer is over the guard must fall, or every later press on the land
                    // would be swallowed.
                    QuestionOfferOver(session, n);
                    if (game.Up)
                        return Say($"    {name}: answered, and the guard is still up (every press of the land would be swallowed for nothing)");
                    drawn.Click(button, ref clicker); // and over again, with no box: the control puts its piece down again
                    // The tool must still be the piece tool, so the offer left the edit as it was.
                    if (screen.WorkForChecks.Props.Count != 1 || screen.ToolForChecks != EditTool.Prop)
                        return Say($"    {name}: after the offer was over a press put {screen.WorkForChecks.Props.Count} piece(s) down (want 1), tool {screen.ToolForChecks}");
                    // The piece is taken back so the next panel starts from an empty land.
                    screen.OnKeyDown(Key.Z, true, false);
                }
                // Over each screen the guard is up exactly when the game draws the panel.
                for (int n = 0; n < panels.Length; n++)
                {
                    var (name, draw, label) = panels[n];
                    // Each panel is tried over three screens.
                    foreach (var onScreen in new[] { "Inventory", "Homestead", "BuildingForge" })
                    {
                        game.Show(onScreen);
                        using var open = QuestionSession(n, seconds: 60, null);
                        using var ended = QuestionSession(n, seconds: 0, null);
                        // Four states per screen: an open offer, one with 0 seconds that has run
                        // out, an open one while the world is not in play, and no session; only
                        // the first should draw the panel.
                        foreach (var (state, live, inPlay, seen) in new[] { ("open", open, true, true), ("run out", ended, true, false), ("open, the world not in play", open, false, false), ("with no session", (OnlineSession?)null, true, false) })
                        {
                            game.GoOnline(live, inPlay);
                            var drew = drawn.Buttons(draw, null).ContainsKey(label);
                            var asked = game.Up;
                            if (drew != seen) return Say($"    FLOOR: {name} ({state}) over {onScreen}: the panel was {(drew ? "drawn" : "not drawn")} (want {(seen ? "drawn" : "not drawn")})");
                            // The guard must be up exactly when the panel was drawn, in every
                            // state.
                            if (asked != drew) return Say($"    {name} ({state}) over {onScreen}: the panel is {(drew ? "drawn" : "not drawn")} and the guard {(asked ? "is up" : "is not up")} - a box that is up and not drawn swallows every input for nothing, and one that is drawn and not up is the Gamemaker's symptom");
                        }
                    }
                    // and not over the card on the world, which answers Y and N - a box up there would steal them
                    game.Show("None");
                    // The session in this block is disposed before the next panel is tried.
                    using (var live = QuestionSession(n, seconds: 60, null))
                    {
                        game.GoOnline(live, started: true);
                        if (drawn.Buttons(draw, null).ContainsKey(label)) return Say($"    FLOOR: {name} on the world (nothing up) drew its panel and not a card");
                        if (game.Up) return Say($"    {name} on the world (nothing up) is a card that takes no click, and the guard is up for it - every press, key and swing of the world would be swallowed");
                    }
                }
                // Every panel passed over the land edit, each screen and the world.
                return true;
            }));
}
