/*
 * Runs self-checks that a question box open over the homestead editor or the claim popup takes
 * every pointer, wheel and key event, so nothing reaches the land's screen underneath while it is
 * up. Each check wires a Hands object to the screen's handlers through the AskBox's guard, and
 * points screen.Asking at the box's Up flag. It then drives input and compares plan, tool, view
 * and counters before and after. PlanPrint snapshots the plan for those comparisons, and
 * ButtonsDrawn records where labelled buttons were drawn. QuestionSession and QuestionOfferOver
 * build an online session holding an open invite or offer, and later withdraw it, by encoding
 * messages and feeding them to the session's receivers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Serialises the edit record with the working plan in place of its own, so two prints compare
    /// equal only when nothing in the plan under edit has changed, saved or not.
    /// </summary>
    private static string PlanPrint(HomesteadScreen screen)
    {
        // The plan is set on the record returned by Copy rather than on the screen's record
        // itself.
        HomesteadRecord record = screen.EditRecordForChecks.Copy();
        record.Plan = screen.WorkForChecks.Copy();
        return record.ToJson();
    }

    /// <summary>The hands for an edit room: each pointer and key event goes to the land's screen, past the guard.</summary>
    private static Hands LandHands(EditRoom room, QuestionGuard guard)
    {
        HomesteadScreen screen = room.Screen;
        // No handler is set for a right-button release, and every key reaches OnKeyDown with false
        // as its third argument.
        return new Hands(guard, room.Widgets)
        {
            OnDown = screen.OnPointerDown,
            OnUp = screen.OnPointerUp,
            OnRightDown = screen.OnPointerRightDown,
            OnOver = screen.OnPointerMove,
            OnWheel = screen.OnScroll,
            OnKey = (key, ctrl) => screen.OnKeyDown(key, ctrl, false),
            OnType = screen.OnCharacter,
        };
    }

    /// <summary>
    /// Adds up what the three EditCheck calls and EditPopupGuard return into bad.
    /// </summary>
    private static int EditPopup()
    {
        var bad = 0;
        bad += EditCheck("A BOX THAT ASKS A QUESTION OVER THE LAND HAS THE POINTER AND THE KEYS (PU): with its DISCARD over a free cell, a press and a release on DISCARD answer it once and put no piece down; a right-click lifts nothing; the wheel does not zoom the land; R, Ctrl-Z, W and Escape do nothing to it (Escape is the box's STAY); no ghost follows the pointer; and when the box closes the tool, the piece in hand and its turn stand as they were and the next click puts the piece down",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(4);
                var room = OpenEditRoom(4, 0, null, rig);
                HomesteadScreen screen = room.Screen;
                var figure = screen.WorkForChecks;
                // Arms the chair piece, so an unguarded left click on a free cell puts a chair
                // down.
                screen.ChooseForChecks("pp_chair");
                (int gx, int gz) = room.World(rig.Cells[0]);
                (int dx, int dz) = room.World(rig.Cells[1]);
                Vector2 hold = room.At(gx, gz); // the piece's own cell
                // DISCARD sits over a second, free cell, so a press aimed at it would place a
                // piece there if it leaked past the box.
                var box = new AskBox { Discard = room.At(dx, dz) };
                bool BoxUp() => box.Up;
                void Frame(Vector2? pointer) => room.Frame(pointer);
                // Every event from hands passes the box's guard first and reaches the screen only
                // when the guard lets it through.
                Hands hands = LandHands(room, box.GuardFor(room.Widgets, screen));
                // Asking reads box.Up on every call, so setting box.Up later opens or closes the
                // box without rewiring anything.
                screen.Asking = BoxUp;

                // A. NO BOX, THE FLOOR: a press and a release put a piece down
                Frame(hold);
                hands.Move(hold); // a release needs a drag, so the pointer is somewhere first
                Frame(hold);
                hands.Press(hold, MouseButton.Left);
                hands.Release(hold, MouseButton.Left);
                Frame(hold);
                // The floor must hold first: exactly one piece and no answer to the box, so the
                // later zero-change results show the box at work rather than a dead click.
                if (figure.Props.Count != 1 || box.Discards != 0)
                    return Say($"    FLOOR: with no box up a click put {figure.Props.Count} piece(s) down");

                // B. THE BOX UP: a move, a press, a release and the right-click all do nothing
                box.Up = true;
                // A frame with no pointer, so any hover left afterwards comes only from the move
                // under the box.
                Frame(null);
                hands.Move(box.Discard);
                Frame(null);
                if (screen.HoverForChecks != null || screen.HintReasonForChecks != null)
                    return Say("    a ghost or a lit cell follows the pointer under the box");
                // Snapshots the tool's event count, the undo depth and the view before the press,
                // so any change after it can be blamed on input that leaked.
                int pointers = screen.ToolPointersForChecks;
                int undos = screen.UndoDepthForChecks;
                PatchView sight = screen.EditViewForChecks;
                float e0 = sight.Zoom, y0 = sight.Yaw;
                System.Numerics.Vector3 c0 = sight.Centre;
                hands.Press(box.Discard, MouseButton.Left);
                hands.Release(box.Discard, MouseButton.Left);
                Frame(null);
                // The press and the release together must answer the box exactly once.
                if (box.Discards != 1) return Say($"    the press on DISCARD answered it {box.Discards} times");
                if (figure.Props.Count != 1 || screen.UndoDepthForChecks != undos)
                    return Say($"    the press that was aimed at DISCARD changed the plan: {figure.Props.Count} piece(s) on the land, {screen.UndoDepthForChecks} gestures");
                if (screen.ToolPointersForChecks != pointers || screen.PressedForChecks)
                    return Say("    the armed tool was handed the press or the release");

                // The right-click lands on the cell of the chair placed in A, so a leak would lift
                // a real piece.
                hands.Press(room.At(gx, gz, 0.5f), MouseButton.Right);
                hands.Release(room.At(gx, gz, 0.5f), MouseButton.Right);
                Frame(null);
                if (figure.Props.Count != 1) return Say("    a right-click over the box lifted the piece under it");

                hands.Turn(3f);
                // The box must record all 3 wheel units while the land's zoom stays where it was.
                if (box.Wheeled != 3f || sight.Zoom != e0)
                    return Say($"    the wheel: the box got {box.Wheeled}, the land's zoom went {e0} -> {sight.Zoom}");
                // R turns the piece in hand, Ctrl-Z undoes and the arrow keys pan the view:
                // the keyboard belongs to the box above the land too
                hands.KeyDown(Key.R);
                // Ctrl-Z would take back the chair from A, so the piece count and undo depth both
                // guard against it.
                hands.KeyDown(Key.Z, ctrl: true);
                hands.KeyDown(Key.W);
                hands.KeyDown(Key.Left);
                Frame(null);
                if (screen.RotationForChecks != 0 || figure.Props.Count != 1 || screen.UndoDepthForChecks != undos
                    || sight.Centre != c0 || sight.Yaw != y0)
                    return Say("    a key reached the land under the box (R turned the piece, Ctrl-Z undid, or the view moved)");

                // C. ESCAPE IS THE BOX'S STAY: declined, and DONE does not run under the box
                box.CloseOnAnswer = true;
                // With CloseOnAnswer set, Escape must count as one decline and close the box,
                // while the room's Arranges and Closes stay at 0.
                hands.KeyDown(Key.Escape);
                if (box.Declined != 1 || box.Up || room.Arranges != 0 || room.Closes != 0)
                    return Say($"    Escape: the box declined {box.Declined} times, {room.Arranges} settlements, {room.Closes} closes (DONE must not run under a box)");
                // The pointer now rests over the old DISCARD point with the box closed, which is
                // where the next click must land on the land.
                Frame(box.Discard);
                // Closing the box must leave the prop tool, the chair and a rotation of 0 as they
                // were.
                if (screen.ToolForChecks != EditTool.Prop || screen.ChosenForChecks != "pp_chair" || screen.RotationForChecks != 0)
                    return Say("    when the box closed the tool, the piece in hand or its turn had changed");
                hands.Move(box.Discard);
                Frame(box.Discard);
                hands.Press(box.Discard, MouseButton.Left);
                hands.Release(box.Discard, MouseButton.Left);
                Frame(box.Discard);
                // Two pieces with Discards still at 1 means the click after closing went to the
                // land and not to the box.
                return figure.Props.Count == 2 && box.Discards == 1
                    || Say($"    after the box closed a click put {figure.Props.Count - 1} more piece(s) down (want 1)");
            })) +
        EditCheck("EVERY TOOL ON THE RAIL IS HELD STILL BY A BOX, AND A DRAG THAT BEGAN BEFORE IT IS CANCELLED CLEANLY (PU): for each tool the rail lists - a press on the land, a move with the button down, the box comes up, the pointer moves and lets go - the tool is handed nothing after the box came, no brush stays down, no box of a field is half-dragged, the plan does not change once the box is up, and a fresh gesture after the box closes reaches the tool again",
            () => WithParityAssets(() =>
            {
                // The rail comes from a throwaway room, and each tool then gets a fresh rig and
                // room, so no state carries from one tool to the next.
                int seen = 0;
                IReadOnlyList<EditTool> rail = OpenEditRoom().Screen.RailForChecks;
                foreach (EditTool tool in rail)
                {
                    var rig = NewEditRig(2);
                    var room = OpenEditRoom(rig: rig);
                    HomesteadScreen screen = room.Screen;
                    // A tool missing from the fresh room is skipped, which leaves seen short of
                    // rail.Count and fails the check at its end.
                    if (!screen.RailForChecks.Contains(tool)) continue;
                    screen.SetToolForChecks(tool);
                    if (tool == EditTool.Prop) screen.ChooseForChecks("pp_chair");
                    (int gx, int gz) = room.World(rig.Cells[0]);
                    (int cold, int cnew) = room.World(rig.Cells[1]);
                    // hold and fresh are the two cells the drag runs between.
                    Vector2 hold = room.At(gx, gz), fresh = room.At(cold, cnew);
                    // DISCARD starts on hold and moves to fresh once the box is up, so the pointer
                    // is already on it then.
                    var box = new AskBox { Discard = hold, CloseOnAnswer = true };
                    bool BoxUp() => box.Up;
                    void Frame(Vector2? pointer) => room.Frame(pointer);
                    Hands hands = LandHands(room, box.GuardFor(room.Widgets, screen));
                    screen.Asking = BoxUp;

                    // THE DRAG THAT BEGAN FIRST: the tool is handed the press and the move
                    Frame(hold);
                    hands.Move(hold);
                    Frame(hold);
                    hands.Press(hold, MouseButton.Left);
                    hands.Move(fresh);
                    Frame(fresh);
                    // The press and the move must both have been handed to the tool, and it must
                    // report a press down, before the box comes up.
                    int pointers = screen.ToolPointersForChecks;
                    if (pointers == 0 || !screen.PressedForChecks)
                        return Say($"    FLOOR: {tool}: a press on the land was handed to the tool {pointers} times, pressed {screen.PressedForChecks}");

                    // THE BOX COMES UP UNDER THE BUTTON, and then the pointer moves and lets go
                    box.Up = true;
                    // Moving DISCARD under the held pointer makes the later press at fresh an
                    // answer to the box.
                    box.Discard = fresh;
                    Frame(fresh);
                    // One frame with the box up must cancel the live drag, without waiting for the
                    // release.
                    if (screen.PressedForChecks)
                        return Say($"    {tool}: a box that opened over a drag left it live (a brush down or a view turn begun)");
                    if (screen.HoverForChecks != null) return Say($"    {tool}: a ghost stands under the box");
                    // The plan is printed before the rest of the drag, so a release that finishes
                    // the gesture under the box shows as a different print.
                    string before = PlanPrint(screen);
                    hands.Move(hold);
                    Frame(hold);
                    hands.Move(fresh);     // the view turning or the brush still following the cursor under the box
                    hands.Release(fresh, MouseButton.Left);
                    Frame(fresh);
                    // The tool's event count must not move at all between the box opening and the
                    // release.
                    if (screen.ToolPointersForChecks != pointers)
                        return Say($"    {tool}: the tool was handed {screen.ToolPointersForChecks - pointers} pointer event(s) under the box");
                    if (PlanPrint(screen) != before)
                        return Say($"    {tool}: the release finished the drag under the box - the plan changed once the box was up");
                    if (screen.PressedForChecks) return Say($"    {tool}: a press was still down after the release");

                    // DISCARD IS ITS OWN BUTTON: answered, the tool stays armed, and a fresh gesture reaches it again
                    hands.Press(fresh, MouseButton.Left);
                    hands.Release(fresh, MouseButton.Left);
                    Frame(fresh);
                    // Exactly one answer of any kind must arrive, and CloseOnAnswer means the box
                    // must then be down.
                    if (box.Up || box.Stays + box.Discards + box.Saves != 1)
                        return Say($"    {tool}: the box was not answered by its own button ({box.Up}, {box.Stays + box.Discards + box.Saves} answers)");
                    if (screen.ToolForChecks != tool) return Say($"    {tool}: the box changed the armed tool to {screen.ToolForChecks}");
                    // The count after the box closed, so the fresh gesture below must raise it by
                    // at least one.
                    int later = screen.ToolPointersForChecks;
                    hands.Move(hold);
                    Frame(hold);
                    hands.Press(hold, MouseButton.Left);
                    hands.Release(hold, MouseButton.Left);
                    Frame(hold);
                    if (screen.ToolPointersForChecks <= later) return Say($"    {tool}: after the box closed the tool is deaf");
                    if (screen.PressedForChecks) return Say($"    {tool}: after the box closed a gesture left a press down");
                    seen++;
                }
                // At least five tools must have passed and none may have been skipped; a rail of 6
                // with one tool skipped gives seen 5 and fails.
                return seen >= 5 && seen == rail.Count
                    || Say($"    FLOOR: {seen} of the {rail.Count} tools on the rail were held to it (the rail lists {string.Join(", ", rail)})");
            })) +
        EditCheck("THE CLAIM POPUP IS HELD STILL BY A BOX TOO (PU): a press on the square under a box takes no square and turns no view, a drag that began before the box is cancelled where it stood, the wheel is the box's, and when the box closes the same drag moves the square again",
            () =>
            {
                // The popup check drives the square-claim view instead of an edit room, with no
                // keys or right button wired.
                var popup = OpenPopup();
                HomesteadScreen screen = popup.Screen;
                // span puts the square's screen point at its middle.
                float span = popup.Host.Rules.Span;
                var box = new AskBox { CloseOnAnswer = true };
                bool BoxUp() => box.Up;
                void Settle() => popup.Frame();
                // Recomputed on each call because the square moves; with MinX 100 and a span of 8
                // the point is taken at x 104, the square's middle.
                Vector2 SquarePoint() => screen.ScreenOfForChecks(screen.SquareForChecks.MinX + span / 2f, screen.SquareForChecks.MinZ + span / 2f);
                var hands = new Hands(box.GuardFor(popup.Widgets, screen), popup.Widgets)
                {
                    OnDown = screen.OnPointerDown, OnUp = screen.OnPointerUp,
                    OnOver = screen.OnPointerMove, OnWheel = screen.OnScroll,
                };
                screen.Asking = BoxUp;
                SquareKey sq0 = screen.SquareForChecks;

                // FLOOR: with no box up a drag of the square moves it
                box.Discard = SquarePoint();
                // Hover, press, then moves 30 and 90 pixels to the right and a release there make
                // one full drag.
                hands.Move(box.Discard);
                hands.Press(box.Discard, MouseButton.Left);
                hands.Move(box.Discard + new Vector2(30f, 0f));
                hands.Move(box.Discard + new Vector2(90f, 0f));
                hands.Release(box.Discard + new Vector2(90f, 0f), MouseButton.Left);
                SquareKey sq1 = screen.SquareForChecks;
                if (sq1 == sq0) return Say("    FLOOR: with no box up a drag of the square moved nothing");

                // THE BOX UP, OVER A FRESH PRESS: nothing is taken, the square stays, and exactly one DISCARD runs
                box.Discard = SquarePoint();
                // A fresh DISCARD point on the square's middle, so a leaked press would take the
                // square.
                box.Up = true;
                Settle();
                hands.Move(box.Discard);
                hands.Press(box.Discard, MouseButton.Left);
                // The press alone must answer the box once and must not start a drag of the
                // square.
                if (box.Discards != 1 || screen.DraggingForChecks)
                    return Say($"    the press on DISCARD answered it {box.Discards} times, and the square was {(screen.DraggingForChecks ? "taken" : "left")} under it");
                hands.Move(box.Discard + new Vector2(120f, 40f));
                hands.Release(box.Discard + new Vector2(120f, 40f), MouseButton.Left);
                Settle();
                if (screen.SquareForChecks != sq1)
                    return Say($"    a press and a drag aimed at the box moved the square {sq1} -> {screen.SquareForChecks}");

                // A DRAG BEGUN BEFORE THE BOX OPENS IS CANCELLED WHERE IT STOOD
                box.Discard = SquarePoint();
                // The box is down again here, so this press starts a real drag; the moves carry
                // the square before the box opens.
                hands.Press(box.Discard, MouseButton.Left);
                hands.Move(box.Discard + new Vector2(30f, 0f));
                hands.Move(box.Discard + new Vector2(60f, 0f));  // the drag in flight
                Settle();
                SquareKey sq2 = screen.SquareForChecks;
                // The drag must already have moved the square and still be live, or the cancel
                // below proves nothing.
                if (sq2 == sq1 || !screen.DraggingForChecks) return Say("    FLOOR: the drag in flight neither moved the square nor stood");
                box.Up = true;
                Settle(); // the held frame: the box is up but the button has not been released
                if (screen.DraggingForChecks) return Say("    a box that opened over a drag of the square left it live");

                // THE REST OF THE DRAG AND THE WHEEL go to the box: the square stays and the view's zoom holds
                float zoom0 = screen.ViewForChecks.Zoom;
                // The wheel turns while the button is still held from the cancelled drag.
                hands.Turn(3f);
                hands.Move(box.Discard + new Vector2(200f, 0f));
                hands.Release(box.Discard + new Vector2(200f, 0f), MouseButton.Left);
                Settle();
                // The square must stay where the cancelled drag left it, at sq2, not follow the
                // 200-pixel move.
                if (screen.SquareForChecks != sq2) return Say("    the rest of a drag went on moving the square under the box");
                if (box.Wheeled != 3f || screen.ViewForChecks.Zoom != zoom0)
                    return Say($"    the wheel: the box got {box.Wheeled}, the view's zoom went {zoom0} -> {screen.ViewForChecks.Zoom}");

                // THE BOX'S OWN BUTTON answers it, and after it closes a drag of the square moves it again
                hands.Press(box.Discard, MouseButton.Left);
                hands.Release(box.Discard, MouseButton.Left);
                Settle();
                // Two DISCARDs in all: one from the fresh press above and one from this press.
                if (box.Up || box.Discards != 2)
                    return Say($"    the box was not answered by its own button ({box.Up}, {box.Discards} DISCARDs)");
                SquareKey sq3 = screen.SquareForChecks;
                // The square's middle is taken again, since it now stands at sq3 rather than where
                // DISCARD was.
                Vector2 away = SquarePoint();
                hands.Move(away);
                hands.Press(away, MouseButton.Left);
                hands.Move(away + new Vector2(30f, 0f));
                hands.Move(away + new Vector2(90f, 0f));
                hands.Release(away + new Vector2(90f, 0f), MouseButton.Left);
                return screen.SquareForChecks != sq3 || Say("    after the box closed a drag of the square moved nothing");
            }) +
        EditPopupGuard();
        return bad;
    }

    /// <summary>
    /// Chains a hook onto Widgets.ButtonSeen while draw runs, storing each label's centre; a button
    /// at x 10, y 20, sized 100 by 30 is stored at (60, 35).
    /// </summary>
    private static Dictionary<string, Vector2> ButtonsDrawn(Action draw)
    {
        var seen = new Dictionary<string, Vector2>();
        Action<string, float, float, float, float> old = Widgets.ButtonSeen;
        Widgets.ButtonSeen = (label, x, y, w, h) =>
        {
            // A label drawn twice keeps the centre from its last draw.
            seen[label] = new Vector2(x + w * 0.5f, y + h * 0.5f);
            // Any earlier hook is still called, so nested recorders keep working.
            old?.Invoke(label, x, y, w, h);
        };
        try
        {
            draw();
        }
        finally
        {
            // The earlier hook is put back in finally, even if draw throws.
            Widgets.ButtonSeen = old;
        }
        return seen;
    }

    /// <summary>
    /// Writes a message and reads it back as a receiver would: the first byte is taken as the Msg,
    /// so write must put the message byte first, and the reader is returned past it.
    /// </summary>
    private static (Msg, NetDataReader) QuestionWire(Action<NetDataWriter> write)
    {
        var writer = new NetDataWriter();
        write(writer);
        var reader = new NetDataReader(writer.CopyData());
        return ((Msg)reader.GetByte(), reader);
    }

    /// <summary>
    /// Builds a joined session holding one open question: kind 0 a group invite, 1 a party quest
    /// invite, anything else a dungeon popup offer, each lasting seconds.
    /// </summary>
    private static OnlineSession QuestionSession(int kind, float seconds, List<byte[]> sent = null)
    {
        // A local sign-in, with no connection needed for the checks.
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers(), null);
        session.JoinForChecks();
        // When a list is given, every byte array the session sends is appended to it.
        if (sent != null)
            session.SentForChecks = sent.Add;
        // The clock is read once, so the offer is received at the same moment the session reports.
        double now = session.ClockNow;
        switch (kind)
        {
            case 0:
            {
                var invite = new GroupInvite { Open = true, From = "ASHFELL-9", FromNetId = 2, Seconds = seconds };
                (Msg msg, NetDataReader reader) = QuestionWire(invite.Write);
                session.Group.Receive(msg, reader, now);
                break;
            }
            case 1:
            {
                var invited = new GqInvited
                {
                    Open = true, Host = "WREN_2", HostNetId = 3, Quest = "payback", Title = "PAYBACK",
                    Seconds = seconds, Credit = "YOUR NEXT QUEST", Clamp = "",
                };
                (Msg msg, NetDataReader reader) = QuestionWire(invited.Write);
                session.Party.Receive(msg, reader, now);
                break;
            }
            default:
            {
                var offer = new DungeonOffer
                {
                    Kind = OfferKind.Popup, Instance = 9, Dungeon = "SUNKEN VAULT", From = "ASHFELL-9",
                    Seconds = seconds, AtDoor = true, DoorX = 231, DoorZ = 526, Inside = 1,
                };
                (Msg msg, NetDataReader reader) = QuestionWire(offer.Write);
                session.Dungeons.Receive(msg, reader, now);
                break;
            }
        }
        return session;
    }

    /// <summary>
    /// Sends the closing message for kind 0 or 1, an invite with Open false; any other kind is left
    /// as it is.
    /// </summary>
    private static void QuestionOfferOver(OnlineSession session, int kind)
    {
        if (kind == 0)
        {
            var invite = new GroupInvite { Open = false, From = "", FromNetId = -1, Seconds = 0f };
            (Msg msg, NetDataReader reader) = QuestionWire(invite.Write);
            session.Group.Receive(msg, reader, session.ClockNow);
            return;
        }
        if (kind == 1)
        {
            var invited = new GqInvited { Open = false, Host = "WREN_2", Quest = "payback", Title = "PAYBACK", Credit = "", Clamp = "" };
            (Msg msg, NetDataReader reader) = QuestionWire(invited.Write);
            session.Party.Receive(msg, reader, session.ClockNow);
        }
    }
}
