/*
 * Runs four checks on boxes that ask a question and adds their results, with EditPopupGame's, into
 * one int. The first drives the land screen's and the claim popup's handlers straight, with a
 * local flag that their Asking hooks read on every call. The second drives a QuestionGuard alone
 * and logs which of its delegates fire. The third routes a drafting table's input through a
 * QuestionGame's Guard. The fourth reads Game.cs and GameQuestions.cs as text and pins the guard's
 * calls and their order. Each guarded step is paired with a FLOOR step, which proves the same call
 * acts when nothing asks.
 */
using Belnozo.World;
using Silk.NET.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>Boxes that ask a question, against everything under them: the
    /// land screen's edit and its claim popup asked through the screen's own
    /// hook, the question guard on its own, the unsaved changes prompt over the
    /// drafting table through the game's guard, and Game.cs asking the guard
    /// first at each of its raw entry points.</summary>
    private static int EditPopupGuard()
    {
        // Each step that fails returns Say's result with a message. A FLOOR message marks a
        // baseline that did not act, so a guarded result next to it would prove nothing.
        return EditCheck("THE LAND SCREEN HOLDS THE RULE FOR ITSELF TOO (PU, defence in depth): with a box asking, every arm the game routes to the edit - move, press, the release of a press begun before the box, right press, wheel, R, W, the arrows, Ctrl-Z and Escape - does nothing when it is called straight (no piece put down or lifted, no tool event, no ghost, no view turn, no DONE, no hold armed at the press point), and with nothing asking the very same calls act; the claim popup the same", () => WithParityAssets(() =>
        {
            // Two cells of the rig are aimed at. The first takes a piece while nothing asks; the
            // second is the target of every guarded call.
            var rig = NewEditRig(3);
            var room = OpenEditRoom(4, 0, null, rig);
            var screen = room.Screen;
            // A piece is chosen first, so that a plain click on the land lays a piece and the
            // piece count can show whether a click got through.
            screen.ChooseForChecks("pp_chair");
            var (oneX, oneZ) = room.World(rig.Cells[0]);
            var (twoX, twoZ) = room.World(rig.Cells[1]);
            // At turns a world position into a screen point. The third argument is 0 for these
            // aims and 0.5f for the right press further down.
            var aimedAtOne = room.At(oneX, oneZ, 0);
            var aimedAtTwo = room.At(twoX, twoZ, 0);
            var editView = screen.EditViewForChecks;
            // asked feeds the land screen's hook and boxed feeds the claim popup's. The lambdas
            // read them on each call, so flipping one between two calls changes what the next
            // handler sees without reopening anything.
            var asked = false;
            var boxed = false;
            screen.Asking = () => asked;
            /* Pair first (unasked): a real click puts a piece down. */
            room.Click(oneX, oneZ);
            // The baseline must be exactly one piece. Every later count on this screen is judged
            // against it.
            if (screen.WorkForChecks.Props.Count != 1)
                return Say($"    FLOOR: with nothing asking a click put {screen.WorkForChecks.Props.Count} piece(s) down");
            // These are taken after the first click and before any box. Each guarded step below
            // must leave them as they are.
            var tools = screen.ToolPointersForChecks;
            var undos = screen.UndoDepthForChecks;
            var zoom = editView.Zoom;
            var yaw = editView.Yaw;
            var centre = editView.Centre;
            // A move and a frame with nothing asking, so the press that follows lands on live
            // hover state at the second cell.
            screen.OnPointerMove(aimedAtTwo);
            room.Frame(aimedAtTwo);
            /* Press that will outlive the box: let it land unasked, then ask. */
            screen.OnPointerDown(aimedAtTwo);
            // The press must be taken and hand the tool exactly one event. From here on, tools + 1
            // is the expected event count while the box is up.
            if (!screen.PressedForChecks || screen.ToolPointersForChecks != tools + 1)
                return Say("    FLOOR: a press on the land was not taken by the edit");
            // The box goes up between the press and its release. The release must then drop the
            // press: there is still one piece, no press stands, and the tool gets no second event.
            asked = true;
            screen.OnPointerUp(aimedAtTwo);
            if (screen.WorkForChecks.Props.Count != 1 || screen.PressedForChecks || screen.ToolPointersForChecks != tools + 1)
                return Say("    the release of a press begun before the box put a piece down or left the press live");
            // A move under the box must leave no hover ghost to follow the pointer.
            screen.OnPointerMove(aimedAtTwo);
            if (screen.HoverForChecks != null)
                return Say("    a move under a box set a ghost");
            /* Press and hold: no hold may be armed at the press point. */
            screen.OnPointerDown(aimedAtTwo);
            // Progress is read over a 6 by 6 rectangle centred on the press point, from X - 3 and
            // Y - 3. Any value other than 0 means a hold began counting at a press the box should
            // have taken. GmHold.PointerUp is called at once, before the result is judged.
            var held = GmHold.Progress("pu-probe", aimedAtTwo.X - 3, aimedAtTwo.Y - 3, 6, 6, () => { });
            GmHold.PointerUp();
            if (held != 0)
                return Say("    a press under a box left a hold-to-confirm armed at its point");
            // This closes the guarded press so that the checks below start with no press in hand.
            screen.OnPointerUp(aimedAtTwo);
            /* Right press, wheel, then every key the edit answers to. */
            screen.OnPointerRightDown(room.At(oneX, oneZ, 0.5f));
            screen.OnScroll(3);
            // These keys are sent with both flags false. Z follows with the first flag set, and
            // the check title names it as Ctrl-Z.
            foreach (var key in new[] { Key.R, Key.W, Key.Left, Key.Escape })
                screen.OnKeyDown(key, false, false);
            screen.OnKeyDown(Key.Z, true, false);
            // A frame runs before the reads, so anything the calls queued for the frame shows up
            // in the counts below.
            room.Frame(aimedAtTwo);
            if (screen.WorkForChecks.Props.Count != 1 || screen.UndoDepthForChecks != undos)
                return Say($"    the edit put a piece down or lifted one under a box ({screen.WorkForChecks.Props.Count} on the land, {screen.UndoDepthForChecks} gestures)");
            if (screen.ToolPointersForChecks != tools + 1 || screen.PressedForChecks || screen.HoverForChecks != null)
                return Say("    the armed tool was handed an event, a press stands or a ghost follows the pointer under a box");
            // Arranges and Closes count the room's settle and close callbacks. Escape under a box
            // must leave both at zero.
            if (room.Arranges != 0 || room.Closes != 0)
                return Say($"    Escape settled the edit under a box ({room.Arranges} settlements, {room.Closes} closes)");
            // Zoom, yaw and centre are compared with the values taken before the box.
            // RotationForChecks must still be 0, since R was the only turn sent.
            if (editView.Zoom != zoom || editView.Yaw != yaw || editView.Centre != centre
                || screen.RotationForChecks != 0)
                return Say("    a key or the wheel moved the view or turned the piece under a box");
            /* Floor (unguarded again): with nothing asking, the same calls
               lay a piece, hand the tool an event, turn the piece and zoom. */
            asked = false;
            // The same kinds of call, made with nothing asking. The click at the second cell makes
            // two pieces, one R turns the piece to 1, and the wheel must change the zoom.
            room.Click(twoX, twoZ);
            screen.OnKeyDown(Key.R, false, false);
            screen.OnScroll(3);
            if (screen.WorkForChecks.Props.Count != 2 || screen.ToolPointersForChecks <= tools + 1
                || screen.RotationForChecks != 1 || editView.Zoom == zoom)
                return Say($"    FLOOR: with nothing asking the same calls put {screen.WorkForChecks.Props.Count - 1} piece(s) down, {screen.ToolPointersForChecks - tools - 1} events to the tool, turn {screen.RotationForChecks}, zoom {zoom} -> {editView.Zoom}");
            // Escape with nothing asking must settle and close exactly once each. This shows the
            // zero counts under the box came from the guard, not from a dead Escape.
            screen.OnKeyDown(Key.Escape, false, false);
            if (room.Arranges != 1 || room.Closes != 1)
                return Say($"    FLOOR: Escape with nothing asking settled {room.Arranges} times and closed {room.Closes}");

            /* The claim popup, held by the same rule. */
            var popup = OpenPopup(null, 3);
            var claim = popup.Screen;
            popup.Frame(null);
            var square = claim.SquareForChecks;
            var span = popup.Host.Rules.Span;
            // This aims at the centre of the claimed square: a point span / 2 along X and along Z
            // from its minimum corner. For example, MinX 10 with span 8 gives X 14.
            var overSquare = claim.ScreenOfForChecks(square.MinX + span / 2f, square.MinZ + span / 2f);
            var awayFromTheHandle = claim.ScreenOfForChecks(popup.Host.Feet.X, popup.Host.Feet.Z + 170);
            if (claim.SquareHoldsForChecks(awayFromTheHandle.X, awayFromTheHandle.Y))
                return Say("    FLOOR: the open ground is on the square");
            // The flag is set before the hook is attached, so the popup's very first event already
            // sees a box.
            boxed = true;
            claim.Asking = () => boxed;
            claim.OnPointerMove(overSquare);
            claim.OnPointerDown(overSquare);
            if (claim.DraggingForChecks)
                return Say("    the claim popup took a press under a box");
            // A 90 pixel move and a release follow under the box. Nothing may finish from a press
            // that was never taken.
            claim.OnPointerMove(overSquare + new Vector2(90, 0));
            claim.OnPointerUp(overSquare + new Vector2(90, 0));
            /* Keys, and the wheel. */
            claim.OnKeyDown(Key.D, false, true);
            // A frame runs before the zoom is read, so the wheel's effect is measured from a
            // settled view.
            popup.Frame(overSquare);
            var claimZoom = claim.ViewForChecks.Zoom;
            claim.OnScroll(3);
            if (claim.ViewForChecks.Zoom != claimZoom)
                return Say("    the wheel zoomed the claim popup under a box");
            /* Floor (unguarded): with nothing asking, the wheel zooms the popup. */
            boxed = false;
            popup.Frame(overSquare);
            claim.OnScroll(3);
            if (claim.ViewForChecks.Zoom == claimZoom)
                return Say("    FLOOR: with nothing asking the wheel did not zoom the claim popup");
            // The zoom is put back to its earlier value. overSquare was mapped at that zoom and is
            // reused below, and would miss the square at another zoom.
            claim.ViewForChecks.Zoomed(claimZoom);
            /* A press the popup took does not move the square once a box is up. */
            boxed = true;
            popup.Frame(null);
            boxed = false;
            claim.OnPointerDown(awayFromTheHandle);
            if (!claim.DraggingForChecks)
                return Say("    FLOOR: a press on open ground was not taken by the popup");
            // The box goes up between that press and its release. The square must stay where it
            // was and the drag must not survive the release.
            boxed = true;
            claim.OnPointerUp(awayFromTheHandle);
            popup.Frame(null);
            if (claim.SquareForChecks != square || claim.DraggingForChecks)
                return Say($"    the claim popup moved the square {square} -> {claim.SquareForChecks} (or left a press live) under a box");
            /* Floor: a drag of the square, off a box. */
            boxed = false;
            popup.Frame(null);
            claim.OnPointerMove(overSquare);
            claim.OnPointerDown(overSquare);
            // Two 30 pixel steps with nothing asking. floated keeps the square's position part way
            // through the drag.
            claim.OnPointerMove(overSquare + new Vector2(30, 0));
            claim.OnPointerMove(overSquare + new Vector2(60, 0));
            var floated = claim.SquareForChecks;
            if (floated == square || !claim.DraggingForChecks)
                return Say("    FLOOR: a drag of the square in flight neither moved it nor stood");
            /* A box raised under a drag in flight neither carries the square
               on nor lets the drag end on the release. */
            boxed = true;
            claim.OnPointerMove(overSquare + new Vector2(150, 0));
            claim.OnPointerUp(overSquare + new Vector2(150, 0));
            if (claim.SquareForChecks != floated || claim.DraggingForChecks)
                return Say("    a drag in flight went on moving the square under a box, or left a press live");
            /* Floor: the same drag, off a box. */
            boxed = false;
            popup.Frame(null);
            // The square is read again, because it moved in the earlier drag. grip is mapped from
            // its new corner so the press lands on it.
            var again = claim.SquareForChecks;
            var grip = claim.ScreenOfForChecks(again.MinX + span / 2f, again.MinZ + span / 2f);
            claim.OnPointerMove(grip);
            claim.OnPointerDown(grip);
            claim.OnPointerMove(grip + new Vector2(30, 0));
            claim.OnPointerMove(grip + new Vector2(90, 0));
            claim.OnPointerUp(grip + new Vector2(90, 0));
            // The check passes only if this unguarded 90 pixel drag moves the square.
            return claim.SquareForChecks != again || Say("    FLOOR: with nothing asking the same drag moved nothing");
        }))
        + EditCheck("THE QUESTION GUARD IS TRANSPARENT WITH NO BOX AND TAKES EVERYTHING WITH ONE (PU): with nothing up every call answers false and calls nothing; with a box up a press (the left one answers), a move (lit, and the screen let go), the wheel, every key and every character are the box's and Escape is its STAY alone; the release of a press a box took is the box's even after it closed, each button on its own; the release of a press the screen took goes to the screen unless the screen lets go of it", () =>
        {
            // up is the box the guard tests. lets is the answer of the interrupt delegate, which
            // says whether the screen lets go of a press it owns.
            var up = false;
            var lets = false;
            var log = new List<string>();
            // drain returns the delegates logged so far and clears the log, so each step is judged
            // only on its own calls.
            string drain()
            {
                var said = string.Join(",", log);
                log.Clear();
                return said;
            }
            // The delegates log "pointer", "answer" with the X of the point, "wheel" with its
            // amount, "decline", and "interrupt" (which returns lets). The log strings below
            // depend on which delegate writes which entry.
            var guard = new QuestionGuard(() => up, at => log.Add("pointer"), at => log.Add($"answer {at.X}"), w => log.Add($"wheel {w}"), () => log.Add("decline"), () => { log.Add("interrupt"); return lets; });
            /* Floor, transparent: nothing is taken, and nothing is called back. */
            if (guard.Press(MouseButton.Left, new Vector2(5, 5)) | guard.Press(MouseButton.Right, Vector2.Zero) | guard.Release(MouseButton.Left) | guard.Release(MouseButton.Right) | guard.Move(Vector2.One) | guard.Wheel(2) | guard.KeyDown(Key.Escape) | guard.KeyDown(Key.R) | guard.Typed() | guard.Up || drain().Length != 0)
                return Say("    with nothing up the guard took an event or called a delegate");
            /* Guarded: every entry point is taken and the box is told.
               Escape is the declining one. */
            up = true;
            // The left press under a box interrupts first and then answers at the press point. The
            // string pins that order and that the answer's X is 7.
            if (!guard.Press(MouseButton.Left, new Vector2(7, 0)) || drain() != "interrupt,answer 7")
                return Say("    the left press: " + drain());
            // Right and middle presses are still taken, but only interrupt: neither answers.
            if (!guard.Press(MouseButton.Right, new Vector2(8, 0)) || drain() != "interrupt")
                return Say("    the right press: " + drain());
            if (!guard.Press(MouseButton.Middle, new Vector2(9, 0)) || drain() != "interrupt")
                return Say("    the middle press: " + drain());
            // A move lights the box through pointer and then interrupts the screen, in that order.
            if (!guard.Move(new Vector2(3, 3)) || drain() != "pointer,interrupt")
                return Say("    the move: " + drain());
            // The wheel goes only to the box's wheel delegate. The screen gets no interrupt.
            if (!guard.Wheel(3) || drain() != "wheel 3")
                return Say("    the wheel: " + drain());
            // Escape calls decline and nothing else. Other keys are taken silently, and the drain
            // must come back empty.
            if (!guard.KeyDown(Key.Escape) || drain() != "decline")
                return Say("    Escape: " + drain());
            if (!guard.KeyDown(Key.R) || !guard.KeyDown(Key.Number2) || !guard.KeyDown(Key.Enter) || drain().Length != 0)
                return Say("    another key than Escape declined the box or reached the screen");
            if (!guard.Typed())
                return Say("    a typed character was not taken");
            /* The release of a press the box took is the box's. */
            if (!guard.Release(MouseButton.Left) || !guard.Release(MouseButton.Right))
                return Say("    the release of a press the box took reached the screen while the box stood");
            /* The box closed: the release of the press it took is still the
               box's, and a release with no press and no box is not taken. */
            guard.Press(MouseButton.Left, Vector2.Zero);
            // A left press is taken while the box is up, then the box closes and the log is
            // cleared. Its release must still be the guard's.
            up = false;
            log.Clear();
            if (!guard.Release(MouseButton.Left))
                return Say("    the release of a press the box took was passed to the screen once the box had closed");
            if (guard.Release(MouseButton.Left) || guard.Release(MouseButton.Right))
                return Say("    a release with no press and no box was taken");
            /* Each button apart: only the one that was pressed is taken back. */
            up = true;
            // Only the right button is pressed under a box. The left release must not take the
            // right button's press.
            guard.Press(MouseButton.Right, Vector2.Zero);
            up = false;
            if (guard.Release(MouseButton.Left))
                return Say("    the left release took the right press");
            if (!guard.Release(MouseButton.Right))
                return Say("    the release of the right press the box took was passed to the screen");
            /* The screen's: a press begun before the box has its release go to
               the screen, after the box is told. */
            up = false;
            // This press starts with no box, so it belongs to the screen. The box goes up before
            // the release. With lets false, the release must return false (it goes on to the
            // screen) after exactly one interrupt.
            guard.Press(MouseButton.Left, Vector2.Zero);
            up = true;
            log.Clear();
            lets = false;
            if (guard.Release(MouseButton.Left) || drain() != "interrupt")
                return Say("    the release of the screen's press, with a box over it and a screen that finishes its gestures, did not reach the screen");
            /* The same release goes to nothing when the screen lets go of its
               gestures. */
            up = false;
            // Same sequence with lets true: the screen lets go, so the guard keeps the release.
            // The interrupt must still be logged.
            guard.Press(MouseButton.Left, Vector2.Zero);
            up = true;
            lets = true;
            log.Clear();
            return guard.Release(MouseButton.Left) && drain() == "interrupt" || Say("    a screen that lets go of its gestures was handed the release");
        })
        + EditCheck("THE UNSAVED CHANGES PROMPT OVER THE DRAFTING TABLE IS ANSWERED, AND THE PENCIL LAYS NOTHING UNDER IT (PU, the Gamemaker's own symptom - and, since review F1, through the GAME'S OWN guard on a game that was never started): a plan part-drawn, LEAVE pressed (Game.Guarded) - the REAL SAVE / DISCARD / STAY prompt over the table - a press and a release on DISCARD answer it once, lay no block, and leave nothing uncovered to be clicked; a right-click takes no block away; the wheel does not zoom; a number key, Escape (STAY, not the table's own step back) and a typed letter do nothing to the plan", () =>
        {
            // The rig is disposed in the finally block on every exit, including the early returns
            // through Say.
            var rig = new TableRig(true);
            try
            {
                rig.Forge.OpenedAtTable();
                rig.Forge.NewPlanForChecks();
                // A frame with the pointer away from the table settles it before design is read.
                // design is the object whose BlockCount every later step compares.
                rig.Frame(TableRig.Away);
                var design = rig.Forge.DesignForChecks;
                /* The table's guard is the real Game's. */
                var real = new QuestionGame(rig.Draw, new HomesteadScreen(rig.Draw));
                real.Show("BuildingForge");
                real.Set("_buildingForge", rig.Forge);
                // moves counts runs of the waiting move. Guarded is later handed leave, so DISCARD
                // going on to that move shows up as moves rising to 1.
                var moves = 0;
                Action leave = () => moves++;
                var prompt = new PendingMovePrompt { rig = rig, game = real, leave = leave };
                // The prompt is drawn at 1920 by 1080, and its three buttons count into the prompt
                // object. ButtonsDrawn yields each label's position, and DISCARD's is then the
                // press point for the whole check.
                void drawPrompt() => ForgeChrome.DrawUnsavedPrompt(rig.Draw, 1920, 1080, "a plan is part-drawn", () => prompt.saves++, () => prompt.discards++, () => prompt.stays++);
                if (!ButtonsDrawn(drawPrompt).TryGetValue("DISCARD", out var discardAt))
                    return Say("    FLOOR: the prompt drew no DISCARD");
                /* The table's real hands, over the real guard. */
                var hands = new Hands(real.Guard, rig.Draw)
                {
                    OnDown = rig.Forge.PressForChecks, OnUp = rig.Forge.ReleaseForChecks,
                    OnRightDown = rig.Forge.OnPointerRightDown, OnRightUp = rig.Forge.OnPointerRightUp,
                    OnOver = rig.Forge.OnPointerMove, OnWheel = rig.Forge.OnScroll,
                    OnKey = (key, shift) => rig.Forge.OnKeyDown(key, shift), OnType = rig.Forge.OnCharacter
                };
                // A material is chosen so that an unguarded click on the drawing lays a block that
                // the count can see.
                rig.Forge.MaterialForChecks("FLOOR");
                /* Floor, unguarded: with no prompt up the click lays the block. */
                prompt.Frame(discardAt);
                hands.Press(discardAt, MouseButton.Left);
                hands.Release(discardAt, MouseButton.Left);
                prompt.Frame(discardAt);
                var block = design.BlockCount;
                if (block != 1 || !rig.Forge.HasUnsavedForChecks)
                    return Say($"    FLOOR: with no prompt up a click at the DISCARD point laid {block} block(s)");
                // Guarded is called through Call with leave as the waiting move. real.Up must turn
                // true, or nothing below is guarded.
                real.Call("Guarded", new object[] { leave });
                if (!real.Up)
                    return Say("    FLOOR: LEAVE with a plan part-drawn did not put the prompt up");
                /* The click on DISCARD answers the prompt once, goes on to the
                   waiting move, and lays nothing under it. */
                prompt.Frame(discardAt);
                hands.Move(discardAt);
                prompt.Frame(discardAt);
                var failures = new List<string>();
                hands.Press(discardAt, MouseButton.Left);
                prompt.Frame(discardAt);
                hands.Release(discardAt, MouseButton.Left);
                prompt.Frame(discardAt);
                // All four outcomes are gathered before returning, so a single run reports every
                // way the click went wrong.
                if (prompt.discards != 1) failures.Add($"the press on DISCARD answered it {prompt.discards} times ({prompt.saves} SAVE, {prompt.stays} STAY)");
                if (moves != 1) failures.Add($"DISCARD did not go on to the move that was waiting ({moves} times)");
                if (design.BlockCount != block) failures.Add($"the press that was aimed at DISCARD laid {design.BlockCount - block} block(s) under it");
                if (prompt.probe != 0) failures.Add($"the release went on to click {prompt.probe} thing(s) the prompt had covered");
                if (failures.Count != 0) return Say("    " + string.Join("; ", failures));
                /* A fresh prompt: a right-click takes no block away, and the
                   wheel does not zoom the drawing. */
                real.Call("Guarded", new object[] { leave });
                prompt.Frame(discardAt);
                // The screen point of a fixed world position is recorded before the wheel. If it
                // is unchanged afterwards, the drawing neither zoomed nor panned.
                var outside = rig.Forge.ScreenForChecks(new Vector3(24, 0, 24));
                hands.Press(discardAt, MouseButton.Right);
                hands.Release(discardAt, MouseButton.Right);
                hands.Turn(4);
                prompt.Frame(discardAt);
                if (design.BlockCount != block) return Say("    a right-click on the prompt took the block under it away");
                if (rig.Forge.ScreenForChecks(new Vector3(24, 0, 24)) != outside)
                    return Say("    the wheel over the prompt zoomed or moved the drawing");
                /* And nothing reaches the plan through the keys. */
                var tool = rig.Forge.ToolNameForChecks; var back = rig.Back; var left = rig.Left;
                var closed = rig.Closed; var moving = moves;
                hands.KeyDown(Key.Number3, false);
                hands.KeyDown(Key.R, false);
                // Z goes with the second flag set, which the OnKey mapping passes on as shift.
                hands.KeyDown(Key.Z, true);
                if (rig.Forge.ToolNameForChecks != tool || design.BlockCount != block)
                    return Say("    a key reached the table under the prompt");
                /* A naming field open under the prompt: the letter goes into
                   neither the field nor the table. */
                rig.Forge.StartNamingForChecks();
                var name = rig.Forge.NameForChecks;
                hands.Type('Q');
                if (rig.Forge.NameForChecks != name)
                    return Say("    a letter typed over the prompt went into the plan's name");
                // Escape must close the prompt as STAY: _pendingMove becomes null and moves does
                // not rise. The table must not step back, leave or close.
                hands.KeyDown(Key.Escape, false);
                if (real.Up || real.Get<Action>("_pendingMove") != null || moves != moving
                    || rig.Back != back || rig.Left != left || rig.Closed != closed)
                    return Say($"    Escape: the prompt {(real.Up ? "still up" : "closed")}, the waiting move {(moves != moving ? "ran" : "stood")}, the table stepped back {rig.Back - back} / left {rig.Left - left} / closed {rig.Closed - closed} (Escape is STAY: the game drops the move)");
                /* And the drawing answers again once the prompt has closed. */
                rig.Click(new Vector3(10.5f, 0f, 10.5f));
                return design.BlockCount == block + 1 || Say($"    after the prompt closed a click on the drawing laid {design.BlockCount - block} block(s) (want 1)");
            }
            finally { rig.Dispose(); }
        })
        + EditCheck("GAME.CS ASKS THE QUESTION GUARD FIRST AT ITS SIX RAW ENTRY POINTS (PU, source pins on code, comments stripped): the press before any screen's arm or the world's swing; the release before the table's right release, the map's and the land's; the move before the Portal's and every screen's; the wheel before every screen's; the key after the report, amount and salvage boxes and before any screen's; the typed character before any screen's - the guard's test is the draw's own, every box the game's one list (ModalOpen) names is a box to it, and every popup the game draws with the mouse free over a screen is one it knows", () =>
        {
            // Both files are read as text. Between slices each handler from its own signature to
            // the next known one, so a pin can match only inside that handler.
            var game = CodeOf("Core", "Game.cs");
            var rules = CodeOf("Core", "GameQuestions.cs");

            /* The press: before any screen's arm of the switch. */
            var down = Between(game, "private void OnMouseDown(", "private void TryAttack()");
            // Pins reports its paired message when a line is missing, and Ordered does the same
            // when the first text does not come before the second.
            if (!Pins(down, ("if (Question.Press(button, ToUiSpace(mouse.Position))) return;", "OnMouseDown does not ask the guard")))
                return false;
            // The first case arm of the switch must sit after the guard call. The loop below then
            // checks named arms one by one.
            if (down.IndexOf("case Screen.", StringComparison.Ordinal) < down.IndexOf("Question.Press(", StringComparison.Ordinal))
                return Say("    a screen's arm of OnMouseDown comes before the guard");
            foreach (var guarded in new[] { "case Screen.BuildingForge:", "_buildingForge.OnPointerDown(", "_homestead.OnPointerDown(",
                                            "_inventory.OnPointerDown(", "_player.AttackPressed();", "_armourForge.OnPointerRightDown(",
                                            "_homestead.OnPointerRightDown(", "_widgets.Click(ToUiSpace(mouse.Position)," })
                if (!Ordered(down, "Question.Press(", guarded, "the press reaches a screen or the world before the guard"))
                    return false;

            /* The release: before the tables', the map's and the land's. */
            var up = Between(game, "private void OnMouseUp(", "private void OnMouseDown(");
            // HoldBlock(false) must come before the guard's release. Letting go of the button then
            // ends the block even when a box takes the release.
            if (!Pins(up, ("if (Question.Release(button)) return;", "OnMouseUp does not ask the guard"), ("_player?.HoldBlock(false);", "letting go no longer drops the guard"))
                || !Ordered(up, "_player?.HoldBlock(false);", "Question.Release(", "the guard is dropped only after the box has been asked"))
                return false;
            foreach (var guarded in new[] { "_map.OnPointerRightUp(", "_buildingForge.OnPointerRightUp(", "_portal.OnRelease(",
                                            "_buildingForge.OnPointerUp(", "_homestead.OnPointerUp(", "_forge.OnPointerUp(" })
                if (!Ordered(up, "Question.Release(", guarded, "the release reaches a screen before the guard"))
                    return false;

            /* The move: before the Portal screen and before the camera's look. */
            var move = Between(game, "private void OnMouseMove(", "private void OnScroll(");
            if (!Pins(move, ("if (Question.Move(ToUiSpace(position))) return;", "OnMouseMove does not ask the guard")))
                return false;
            foreach (var guarded in new[] { "_portal.OnMouseMove(", "_buildingForge.OnPointerMove(ui);", "_homestead.OnPointerMove(ui);",
                                            "_map.OnPointerMove(ui);", "_camera.Yaw +=" })
                if (!Ordered(move, "Question.Move(", guarded, "the move reaches a screen or the camera before the guard"))
                    return false;

            /* The wheel: before any screen's and the hotbar's. */
            var scroll = Between(game, "private void OnScroll(", "private int NextHotbarSlot(");
            if (!Pins(scroll, ("if (Question.Wheel(wheel.Y)) return;", "OnScroll does not ask the guard")))
                return false;
            foreach (var guarded in new[] { "_map.OnScroll(", "_buildingForge.OnScroll(", "_homestead.OnScroll(", "_trade.OnScroll(", "UseHotbarSlot(" })
                if (!Ordered(scroll, "Question.Wheel(", guarded, "the wheel reaches a screen or the hotbar before the guard"))
                    return false;

            /* The keys: the boxes that have their own keys, then the guard,
               then the arms and the pause menu's Escape. */
            var keys = Between(game, "private void OnKeyDown(IKeyboard keyboard, Key key, int _)", "private void OnKeyChar(");
            if (!Pins(keys, ("if (Question.KeyDown(key)) return;", "OnKeyDown does not ask the guard")))
                return false;
            // The report, amount and salvage boxes handle their own keys ahead of the guard. Here
            // the order runs the other way from the screens: each box must come before
            // Question.KeyDown.
            foreach (var box in new[] { "if (_report.IsOpen)", "if (_amount.IsOpen)", "if (_salvage.IsOpen)" })
                if (!Ordered(keys, box, "Question.KeyDown(", "the guard comes before a box that has its own keys"))
                    return false;
            foreach (var guarded in new[] { "_portal.OnKeyDown(key);", "_buildingForge.OnKeyDown(key,",
                                            "_homestead.OnKeyDown(key,", "_poiForge.OnKeyDown(key,", "case Key.Escape:" })
                if (!Ordered(keys, "Question.KeyDown(", guarded, "a key reaches a screen or the pause menu before the guard"))
                    return false;

            var chars = Between(game, "private void OnKeyChar(", "private Vector2 ToUiSpace(");
            if (!Pins(chars, ("if (Question.Typed()) return;", "OnKeyChar does not ask the guard")))
                return false;
            foreach (var guarded in new[] { "_buildingForge.OnCharacter(c)", "_homestead.OnCharacter(c)", "_settlementForge.OnCharacter(c)" })
                if (!Ordered(chars, "Question.Typed()", guarded, "a character reaches a screen before the guard"))
                    return false;

            /* The draw and the guard's test ask the same question: the forge's
               two prompts are boxes, every box ModalOpen names is among them,
               and every popup drawn with the mouse free over a screen is known. */
            var tabs = Between(game, "ForgeChrome.DrawTabs(_widgets, uiWidth, openTab", "_report.Draw(uiWidth, uiHeight);");
            // The tab bar's draw condition is pinned on the whole file. The two prompt conditions
            // are pinned inside the tab slice, where they are drawn.
            if (!Pins(game, ("if (_screen != Screen.Portal && TabOf(_screen) is { } openTab)", "the draw of the forge's tab bar and prompts changed its condition"))
                || !Pins(tabs,
                       ("if (_pendingMove is not null && CurrentTab is { } guarded)", "the UNSAVED CHANGES prompt is drawn under another condition"),
                       ("if (_scrapMove is not null)", "the MATERIAL ON THE BENCH prompt is drawn under another condition")))
                return false;
            // The slice runs only to the first semicolon, which takes in just the body of the
            // ForgePromptUp expression. Each pinned test mirrors one of the draw conditions above.
            if (!Pins(Between(rules, "private bool ForgePromptUp =>", ";"),
                      ("_screen != Screen.Portal", "the guard's forge test lets the Portal in"),
                      ("TabOf(_screen) is not null", "the guard's forge test ignores the tab bar"),
                      ("_pendingMove is not null && CurrentTab is not null", "the guard's unsaved-prompt test is not the draw's"),
                      ("_scrapMove is not null", "the guard's scrap-prompt test is not the draw's")))
                return false;
            var question = Between(rules, "private bool QuestionUp =>", ";");
            if (!Pins(question, ("ForgePromptUp", "the forge's prompts are not boxes"),
                                ("_report is { IsOpen: true }", "the report is not a box"),
                                ("_amount.IsOpen", "the amount box is not a box"),
                                ("_salvage.IsOpen", "the salvage box is not a box"),
                                ("OnlineOfferUp", "the online offers over a screen are not boxes")))
                return false;
            // Whitespace is collapsed so a multi-line ModalOpen reads as one line. Its terms are
            // then split on ||. For example, "private bool ModalOpen => ChatOpen ||
            // _amount.IsOpen" leaves two terms, fewer than four, and fails as FLOOR.
            const string lead = "private bool ModalOpen =>";
            var modal = Regex.Replace(Between(game, lead, ";"), "\\s+", " ");
            if (!modal.StartsWith(lead, StringComparison.Ordinal))
                return Say("    FLOOR: Game.cs has no ModalOpen to hold the guard's list against");
            var boxes = modal.Substring(lead.Length).Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (boxes.Length < 4 || !boxes.Contains("ChatOpen"))
                return Say("    FLOOR: ModalOpen reads \"" + modal + "\"");
            // Every term except ChatOpen must appear word for word in the QuestionUp slice.
            foreach (var box in boxes)
                if (box != "ChatOpen" && !question.Contains(box, StringComparison.Ordinal))
                    return Say("    ModalOpen names " + box + " and the question guard does not (add it to QuestionUp: a box that asks a question has the pointer and the keys)");
            // Every Game*.cs file in Core is read with comments stripped. The regex takes the
            // identifier before .Draw( whose arguments reach mouseFree: _screen != Screen.None
            // before any semicolon. The sorted set drops repeats and orders the names for the
            // message.
            var popups = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var file in Directory.EnumerateFiles(Path.Combine(SourceRoot(), "Core"), "Game*.cs"))
                foreach (Match over in Regex.Matches(StripComments(File.ReadAllText(file)), "(\\w+)\\.Draw\\([^;]*?mouseFree: _screen != Screen\\.None"))
                    popups.Add(over.Groups[1].Value);
            // The set must equal these three names exactly. Any extra name or any missing one
            // fails.
            if (!popups.SetEquals(new[] { "GroupInvitePopup", "QuestInvitePopup", "DungeonPromptCard" }))
                return Say("    the popups the game draws with the mouse free over a screen are " + string.Join(", ", popups) + ": one the question guard does not know takes the clicks of the screen under it (add it to GameQuestions.OnlineOfferUp, to check 9 and to this list)");

            /* The pointer is taken from the screen for the frame a box is up,
               and given back for the box itself. */
            var body = Between(game, "_widgets.BeginFrame(_widgets.Mouse);", "_report.Draw(uiWidth, uiHeight);");
            // The whitespace-collapsed copy serves the orderings that span several statements. The
            // plain body serves the single-line pins.
            var bodyText = Regex.Replace(body, "\\s+", " ");
            // The pointer is kept, taken away when a box is up, the screen is drawn, and then the
            // pointer is given back before the amount box draws. Likewise, the tab bar draws while
            // the pointer is taken, and the pointer comes back before the unsaved prompt draws.
            if (!Pins(body,
                    ("var uiPointer = _widgets.Mouse;", "the pointer is not kept before the screen is drawn"),
                    ("bool boxed = QuestionUp;", "the draw does not ask whether a box is up"),
                    ("if (boxed) _widgets.SetMouse(QuestionGuard.NoPointer);", "the screen is drawn with the pointer under a box"),
                    ("_widgets.SetMouse(uiPointer);", "the box is not given the pointer back"))
                || !Ordered(body, "if (boxed) _widgets.SetMouse(QuestionGuard.NoPointer);", "switch (_screen)", "the screen is drawn before the pointer is taken from it")
                || !Ordered(body, "switch (_screen)", "_widgets.SetMouse(uiPointer);", "the pointer is given back before the screen is drawn")
                || !Ordered(body, "_widgets.SetMouse(uiPointer);", "_amount.Draw(uiWidth, uiHeight);", "the amount box is drawn before it has the pointer back")
                || !Ordered(bodyText, "if (boxed) _widgets.SetMouse(QuestionGuard.NoPointer); ForgeChrome.DrawTabs(", "ForgeChrome.DrawUnsavedPrompt(", "the bar is drawn with the pointer under a prompt")
                || !Ordered(bodyText, "ForgeChrome.DrawTabs(_widgets, uiWidth, openTab, BenchTitle(_screen), PickTab); _widgets.SetMouse(uiPointer);", "ForgeChrome.DrawUnsavedPrompt(", "the prompt is drawn before it has the pointer back"))
                return false;
            /* And the land screen is told when a box asks, and made to let go. */
            return Pins(rules,
                ("_homestead.Asking = () => QuestionUp;", "the land screen is not told when a box asks"),
                ("interrupt: LetGoOfTheLand", "the guard cannot make the land let go of a drag"),
                ("_homestead.CancelPointer();", "the land is not made to cancel its drag"),
                ("answer: at => _widgets.Click(at)", "a press on a box does not click its widgets"));
        })
        + EditPopupGame();
    }
}
