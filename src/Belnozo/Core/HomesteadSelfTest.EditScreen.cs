/*
 * Drives the homestead edit screen through its own input entry points and its ...ForChecks hooks,
 * and checks what comes out. Each check builds a rig and an edit room, then sends clicks, keys,
 * drags, scrolls and ticks. It compares the working plan, the undo depth, the banner and hint
 * text, the shelf, the bag counts and the record's JSON and revision with what the rules require.
 * A failure returns the bool that Say gives for its message. Most checks run inside
 * WithParityAssets; the shelf check instead swaps BuildingDesign.ResolveAsset for its own library
 * and restores it in a finally. The rail check also reads the screen's source files under
 * SourceRoot()'s Core folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// THE EDITOR, checked THROUGH THE SCREEN: the keyboard and the mouse go into
/// the screen, the pieces go into its working plan, the camera turns, the land
/// is sampled and the settlement goes through the office.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Sums the int that each EditCheck call returns; the leading 0 lets every check line start the
    /// same way, with a plus.
    /// </summary>
    private static int EditScreen() => 0
        + EditCheck("THE EDIT OPENS ON A COPY AND SPENDS NOTHING UNTIL DONE (HR34, HR36): the land is sampled and surveyed on workers; the working plan is a COPY of the record's; pieces put down and lifted change the copy and nothing else - the bag, the purse, the record and its revision stand as they were - and closing the screen any other way (a death, a scripted fight, DISCARD - a wound does not close it, check 39) leaves them so", () => WithParityAssets(() =>
        {
            var room = OpenEditRoom(0, 0, null, null, 4);
            var screen = room.Screen;
            var rig = room.Rig;
            // The record is snapshotted as JSON so that any change before DONE shows up as a
            // string mismatch, whichever field it touched.
            string recordSnap = rig.Record.ToJson();
            if (!screen.IsOpen || screen.Mode != HomesteadMode.Edit || !screen.EditLiveForChecks || !screen.EditSurveyedForChecks)
                return Say("    the edit did not open and survey");
            // The working plan must be a different object from the keeper's plan; if the screen
            // edited the keeper's plan in place, pieces would reach the record without a
            // settlement.
            if (screen.EditPatchForChecks == null || ReferenceEquals(screen.WorkForChecks, rig.Host.Keeper.Get(rig.Id).Plan))
                return Say("    no land, or the working plan is not a copy");
            screen.ChooseForChecks("pp_crate");
            // Each click on a free cell is one gesture, so three clicks must give three pieces and
            // an undo depth of three.
            for (int i = 0; i < 3; i++) room.ClickRel(rig.Cells[i]);
            if (screen.WorkForChecks.Props.Count != 3 || screen.UndoDepthForChecks != 3)
                return Say($"    three clicks put {screen.WorkForChecks.Props.Count} pieces down ({screen.UndoDepthForChecks} gestures)");
            // Nothing may be paid or owed yet: the bag still holds 4 crates, the JSON matches the
            // snapshot and the keeper's Owed set is empty.
            if (rig.Count("pp_crate") != 4 || rig.Record.ToJson() != recordSnap || !rig.Host.Keeper.Owed.IsEmpty)
                return Say("    putting pieces down changed the bag, the purse or the record before DONE");
            // THE UNDO IS A LIFT (HR35 as amended): a right-click on a piece
            // on the land lifts it back off.
            room.Frame();
            // World turns the rig cell into world coordinates, and At gives the screen point over
            // that spot at a height of 0.5, so the right-click lands on the second crate.
            var (lowX, lowZ) = room.World(rig.Cells[1]);
            screen.OnPointerRightDown(room.At(lowX, lowZ, 0.5f));
            room.Frame();
            // Three pieces minus the one lifted leaves two.
            if (screen.WorkForChecks.Props.Count != 2)
                return Say($"    a right-click on a piece left {screen.WorkForChecks.Props.Count} on the land");
            // DISCARD must close the screen exactly once, with no settlement, and leave the record
            // and the bag as they were.
            screen.DiscardForChecks();
            if (room.Closes != 1 || room.Arranges != 0 || rig.Record.ToJson() != recordSnap || rig.Count("pp_crate") != 4)
                return Say($"    DISCARD: {room.Closes} closes, {room.Arranges} settlements, the land or the bag moved");
            // Close after a discard must still leave the edit not live.
            screen.Close();
            if (screen.EditLiveForChecks) return Say("    Close() left the edit live");
            // A fresh room on the same rig copies the record's plan again; since nothing was
            // settled, the copy must hold no pieces.
            var room2 = OpenEditRoom(4, rig: rig);
            // The && binds tighter than the ||, so Say runs only when either condition fails.
            return room2.Screen.WorkForChecks.Props.Count == 0 && rig.Count("pp_crate") == 4 || Say("    a reopened edit kept the discarded pieces");
        }))
        + EditCheck("THE RAIL LISTS THE TOOLS WHOSE PACKAGES HAVE LANDED AND HIDES THE REST (HR35, section 4): PIECES is always there, first; the other seven tools - BUILDING, ROAD, FARM PLOT, WALL, WALL GATE, CLEAR TREES, STATION - each have five hooks (Available, Draw, Panel, Pointer, Ghost) declared as partial voids; the rail lists exactly the tools whose package has given its Available hook a body (read from the screen's own files, so it holds as the packages land), in the order of HR35, and a tool a check stands is listed in its place while every other stays hidden", () => WithParityAssets(() =>
        {
            var room = OpenEditRoom(4);
            var screen = room.Screen;
            // The files of the screen AS WRITTEN: partials declared with a body
            // are the hooks a package of the series has landed. PIECES is the
            // route's own and is always there.
            string src = Read("Core", "HomesteadScreen.Edit.cs");
            // Reads every other HomesteadScreen partial file, skipping the Edit file whose
            // declarations are pinned below, and normalises CRLF to LF.
            var others = Directory.EnumerateFiles(Path.Combine(SourceRoot(), "Core"), "HomesteadScreen*.cs")
                .Where(f => !f.EndsWith("HomesteadScreen.Edit.cs", StringComparison.Ordinal))
                .Select(f => File.ReadAllText(f).Replace("\r\n", "\n")).ToList();
            // A tool counts as landed when it is Prop, or when some other file has its Available
            // hook followed by => or { (the doubled brace is a literal { in the interpolated
            // pattern). A bare declaration ending in ; does not match. For example, a file holding
            // "partial void WallAvailable(ref bool available) {" makes Wall landed. The order
            // follows the EditTool declaration.
            var landed = Enum.GetValues<EditTool>().Where(tool =>
                tool == EditTool.Prop
                || others.Exists(text => Regex.IsMatch(text,
                    $@"partial void {tool}Available\(ref bool available\)\s*(=>|\{{)"))).ToList();
            // The station's own gate is the record's station, so the rail is
            // THAT list with the station's hook met.
            landed = landed.Where(tool => tool != EditTool.Station || screen.EditRecordForChecks.Station != null).ToList();
            // The rail must match the landed list item by item, so a right set in the wrong order
            // also fails.
            if (!screen.RailForChecks.SequenceEqual(landed))
                return Say("    the rail lists " + string.Join(", ", screen.RailForChecks)
                    + "; the tools whose package gave Available a body are " + string.Join(", ", landed));
            // Every hook the partial declaration promises is pinned, then the
            // rail is asked to list the tools a check stands.
            foreach (string tool in new[] { "Building", "Road", "Plot", "Wall", "WallGate", "ClearTrees", "Station" })
            {
                // Each pair is an exact text that must appear in the Edit file and the message to
                // use if it does not; when Pins reports false, the check returns false.
                if (!Pins(src,
                        ($"partial void {tool}Available(ref bool available);", $"{tool}'s Available hook is not declared"),
                        ($"partial void {tool}Draw();", $"{tool}'s Draw hook is not declared"),
                        ($"partial void {tool}Panel(EditPanel panel);", $"{tool}'s Panel hook is not declared"),
                        ($"partial void {tool}Pointer(in EditPointer pointer, ref bool handled);", $"{tool}'s Pointer hook is not declared"),
                        ($"partial void {tool}Ghost();", $"{tool}'s Ghost hook is not declared"))) return false;
            }
            // These three tools are stood as if their packages had landed, which shows where each
            // would sit in the rail.
            var shipping = new[] { EditTool.Wall, EditTool.Building, EditTool.Station };
            screen.ForcedToolsForChecks = new HashSet<EditTool>(shipping);
            room.Frame();
            var withEverythingLanded = screen.RailForChecks;
            // The forced set is cleared before the comparison, so a failing check does not leave
            // it set for later checks.
            screen.ForcedToolsForChecks = null;
            // A forced tool is expected even where the record gate dropped it from landed. For
            // example, a record with no station still expects Station here, in enum order.
            var expected = Enum.GetValues<EditTool>().Where(tool => landed.Contains(tool) || shipping.Contains(tool)).ToList();
            return withEverythingLanded.SequenceEqual(expected) || Say(
                $"    with {string.Join(", ", shipping)} stood the rail lists " + string.Join(", ", withEverythingLanded)
                + " - want " + string.Join(", ", expected) + " in order");
        }))
        + EditCheck("PUTTING A PIECE DOWN, LIFTING IT, TURNING IT AND UNDOING (HR35): a click puts the piece in hand on the very cell the pointer is over (the screen point of a cell's middle comes back as that cell); R turns the next one; a right-click on a piece lifts it into the hand to put down again; Ctrl-Z takes the last gesture back INTO the same plan object; the undo is 32 deep and no deeper", () => WithParityAssets(() =>
        {
            var rig = NewEditRig(0, 0, 0, null, 40);
            var room = OpenEditRoom(4, rig: rig);
            var screen = room.Screen;
            // The plan is captured once, so later steps can show that undo changes this same
            // object rather than swapping in a new one.
            var plan = screen.WorkForChecks;
            screen.ChooseForChecks("pp_crate");
            // THE CELL UNDER THE POINTER (HR3): the screen point of a cell's
            // middle comes back as that cell, and the hover reads as it.
            room.Hover(rig.Cells[0]);
            var (x0, z0) = room.World(rig.Cells[0]);
            // The hover is compared with the cell's world coordinates: the screen point of the
            // cell's middle must map back to the same cell.
            if (screen.HoverForChecks != (x0, z0))
                return Say($"    the pointer over cell ({x0}, {z0}) reads as {screen.HoverForChecks}");
            room.ClickRel(rig.Cells[0]);
            // The first piece must sit on cell 0, unturned (Rotation 0).
            if (plan.Props.Count != 1 || plan.Props[0].X != rig.Cells[0].X || plan.Props[0].Z != rig.Cells[0].Z || plan.Props[0].Rotation != 0)
                return Say($"    the first piece: {plan.Props.Count} on the land, at ({plan.Props.FirstOrDefault()?.X}, {plan.Props.FirstOrDefault()?.Z})");
            // R turns the hand once, so the next piece gets Rotation 1 while the one already down
            // stays at 0.
            screen.KeyForChecksEdit(Key.R);
            room.ClickRel(rig.Cells[1]);
            if (plan.Props.Count != 2 || plan.Props[1].Rotation != 1) return Say("    R did not turn the next piece");
            // THE LIFT (HR35 as amended): a right-click on the first piece
            // puts it back in hand, unturned, with the pieces tool chosen.
            room.Frame();
            // Right-clicking the first, unturned piece must lift it into the hand with rotation 0,
            // which shows the hand takes the lifted piece's own turn and not the last R.
            screen.OnPointerRightDown(room.At(x0, z0, 0.5f));
            room.Frame();
            if (plan.Props.Count != 1 || screen.ChosenForChecks != "pp_crate" || screen.RotationForChecks != 0 || screen.ToolForChecks != EditTool.Prop)
                return Say($"    a right-click: {plan.Props.Count} left, chosen '{screen.ChosenForChecks}', turn {screen.RotationForChecks}");
            // Ctrl-Z while the piece is in hand takes the LIFT back, into the
            // same plan object.
            screen.KeyForChecksEdit(Key.Z, ctrl: true);
            // The gestures so far are place, place and lift; undoing the lift restores two pieces
            // in the same plan object.
            if (!ReferenceEquals(plan, screen.WorkForChecks) || plan.Props.Count != 2) return Say("    Ctrl-Z did not put the lifted piece back into the live plan");
            // THE UNDO TO THE START: every gesture, in order, then nothing more.
            screen.KeyForChecksEdit(Key.Z, ctrl: true);
            screen.KeyForChecksEdit(Key.Z, ctrl: true);
            if (plan.Props.Count != 0 || screen.UndoDepthForChecks != 0)
                return Say($"    undoing to the start leaves {plan.Props.Count} pieces and {screen.UndoDepthForChecks} gestures");
            // An undo on an empty stack must change nothing.
            screen.KeyForChecksEdit(Key.Z, ctrl: true);
            if (plan.Props.Count != 0) return Say("    undoing past the start changed something");
            // THE DEPTH (HR35): thirty-two gestures and not another - it is
            // the CAP that stops it and not the land running out.
            int placed = 0;
            // Clicks on up to 40 cells; because the plan's count must equal placed at the end,
            // each click has to have put a piece down.
            for (int i = 0; i < 40 && i < rig.Cells.Count; i++)
            {
                room.ClickRel(rig.Cells[i]);
                placed++;
            }
            // Fewer than 36 clicks could leave the depth at or under 32 because the land ran out,
            // not because of the cap.
            if (placed < 36) return Say($"    FLOOR: only {placed} cells on the rig's land");
            // With 40 clicks, all 40 pieces stay on the land, but only the latest 32 gestures can
            // be undone.
            return screen.UndoDepthForChecks == 32 && plan.Props.Count == placed
                ? true
                : Say($"    after {placed} gestures the undo is {screen.UndoDepthForChecks} deep over {plan.Props.Count} pieces (want 32)");
        }))
        + EditCheck("A GHOST IS RED WITH ITS REASON, AND A CLICK ON IT PUTS NOTHING DOWN (HR37): over the desk's reserve the hint says THE PROPERTY DESK STANDS THERE and a click leaves the plan as it was with the words on the banner; over good ground the ghost is clean; a drag that turns the view puts nothing down either", () => WithParityAssets(() =>
        {
            var rig = NewEditRig(3);
            var room = OpenEditRoom(4, rig: rig);
            var screen = room.Screen;
            screen.ChooseForChecks("pp_chair");
            var desk = rig.Record.Desk;
            // The cell one step east of the desk lies in the desk's reserve, so a piece placed
            // there shows red with the desk's reason.
            room.Hover((desk.X + 1, desk.Z));
            room.Frame();
            if (screen.HintReasonForChecks != "THE PROPERTY DESK STANDS THERE")
                return Say($"    over the desk the hint says '{screen.HintReasonForChecks}'");
            // A refused click must leave the plan empty and repeat the hint's reason on the
            // banner.
            room.ClickRel((desk.X + 1, desk.Z));
            if (screen.WorkForChecks.Props.Count != 0 || screen.BannerForChecks != "THE PROPERTY DESK STANDS THERE")
                return Say($"    a click on the desk's reserve: {screen.WorkForChecks.Props.Count} pieces, banner '{screen.BannerForChecks}'");
            room.Hover(rig.Cells[0]);
            room.Frame();
            // Over good ground the hint reason must be null, not an empty string.
            if (screen.HintReasonForChecks != null) return Say($"    over good ground the ghost says '{screen.HintReasonForChecks}'");
            // THE DESK IS NOT LIFTED (HR37): a right-click on it says it stays.
            var (deskX, deskZ) = room.World((desk.X, desk.Z));
            screen.OnPointerRightDown(room.At(deskX, deskZ, 0.5f));
            room.Frame();
            if (screen.BannerForChecks != "THE PROPERTY DESK STAYS WHERE IT STANDS" || screen.WorkForChecks.Props.Count != 0)
                return Say($"    a right-click on the desk: banner '{screen.BannerForChecks}', {screen.WorkForChecks.Props.Count} pieces");
            // A DRAG TURNS THE VIEW AND PUTS NOTHING DOWN: the release after a
            // drag is never a click.
            var view = screen.EditViewForChecks;
            // The yaw before the drag is kept, to show that the drag turned the view.
            var prior = view.Yaw;
            var (tx0, tz0) = room.World(rig.Cells[0]);
            var start = room.At(tx0, tz0, 0f);
            var tip = start + new Vector2(80, 10);
            // The drag runs move, down, two moves totalling (80, 10) pixels, and up at the tip.
            // The release is over a free cell, so only the drag rule keeps it from placing a
            // piece.
            screen.OnPointerMove(start);
            screen.OnPointerDown(start);
            screen.OnPointerMove(start + new Vector2(40, 5));
            screen.OnPointerMove(tip);
            screen.OnPointerUp(tip);
            room.Frame();
            // The yaw must change by more than 0.3, and no piece may be put down.
            if (screen.WorkForChecks.Props.Count != 0 || Math.Abs(view.Yaw - prior) <= 0.3)
                return Say($"    a drag put down {screen.WorkForChecks.Props.Count} pieces or did not turn the view");
            // OVER A ROAD the ghost says why, and a click puts nothing down.
            var (roadX, roadZ) = room.World(rig.Cells[0]);
            // The road runs north to south through the middle of cell 0's column (x + 0.5), 300
            // units each way, at the road's half width. The 75, the offender kind and the label
            // are passed as they stand.
            IWildKeepOut road = new WildKeepOut(
                KeepOutShape.Stroke([new Vector2(roadX + 0.5f, roadZ - 300f), new Vector2(roadX + 0.5f, roadZ + 300f)], RoadFeature.HalfWidth),
                75, OffenderKind.Road, "A ROAD");
            // A second room on the same rig, whose strokes callback returns this road for any
            // input.
            var room2 = OpenEditRoom(4, strokes: _ => [road], rig: rig);
            room2.Screen.ChooseForChecks("pp_chair");
            room2.Hover(rig.Cells[0]);
            room2.Frame();
            string roadHint = room2.Screen.HintReasonForChecks;
            // Only the prefix is pinned, so the hint may carry more words after TOO NEAR A ROAD.
            if (roadHint == null || !roadHint.StartsWith("TOO NEAR A ROAD", StringComparison.Ordinal))
                return Say($"    over a road the ghost says '{room2.Screen.HintReasonForChecks}'");
            room2.ClickRel(rig.Cells[0]);
            return room2.Screen.WorkForChecks.Props.Count == 0 ? true : Say("    a click on a road put a piece down");
        }))
        + EditCheck("DONE SETTLES THE EDIT ONCE, AND ESCAPE IS DONE (HR36): two pieces put down and Escape pressed - one settlement through the office, the screen asks to close, the record holds both pieces at the next revision and the bag has paid for them; a second Escape settles nothing more", () => WithParityAssets(() =>
        {
            var rig = NewEditRig(4);
            var room = OpenEditRoom(4, rig: rig);
            var screen = room.Screen;
            // The revision is kept so the settlement can be shown to raise it by exactly one.
            int revision = rig.Record.Revision;
            screen.ChooseForChecks("pp_chair");
            room.ClickRel(rig.Cells[0]);
            room.ClickRel(rig.Cells[1]);
            // ESCAPE IS DONE (HR36's own words).
            screen.OnKeyDown(Key.Escape, false, false);
            if (room.Arranges != 1 || room.Closes != 1 || rig.Record.Plan.Props.Count != 2
                || rig.Record.Revision != revision + 1 || rig.Count("pp_chair") != 2)
                return Say($"    Escape: {room.Arranges} settlements, {room.Closes} closes, {rig.Record.Plan.Props.Count} on the land, revision {rig.Record.Revision}, {rig.Count("pp_chair")} in the bag");
            // A SECOND DONE settles nothing more.
            screen.OnKeyDown(Key.Escape, false, false);
            // Both a second Escape and a direct DONE after closing must add no settlement, no
            // close and no charge.
            screen.DoneForChecks();
            return room.Arranges == 1 && room.Closes == 1 && rig.Count("pp_chair") == 2
                ? true
                : Say($"    a second DONE settled again: {room.Arranges} settlements, {room.Closes} closes, {rig.Count("pp_chair")} in the bag");
        }))
        + EditCheck("A REFUSED DONE KEEPS THE SCREEN AND SAYS WHY (HR36): a land that changed behind the screen's back - YOUR LAND CHANGED - OPEN IT AGAIN - and a piece the land refuses (the screen's own copy made wrong behind its back) each leave the screen open with the words on the banner, the bag as it was, and for a piece the one that failed is marked; taking the bad piece away lets the same screen settle", () => WithParityAssets(() =>
        {
            // STALE: the screen's revision behind the keeper's.
            var rig = NewEditRig(4);
            var room = OpenEditRoom(4, rig: rig);
            var screen = room.Screen;
            screen.ChooseForChecks("pp_chair");
            room.ClickRel(rig.Cells[0]);
            // The record's revision is bumped and written back through the keeper, so the screen's
            // copy is now one revision behind.
            var moved = rig.Record;
            moved.Revision++;
            rig.Host.Keeper.Upsert(moved);
            screen.DoneForChecks();
            // A stale DONE must not close, must keep the edit live and must charge nothing: the
            // bag stays at 4 chairs.
            if (room.Closes != 0 || screen.BannerForChecks != "YOUR LAND CHANGED - OPEN IT AGAIN" || !screen.EditLiveForChecks || rig.Count("pp_chair") != 4)
                return Say($"    a stale DONE: {room.Closes} closes, banner '{screen.BannerForChecks}', {rig.Count("pp_chair")} in the bag");
            // THE BANNER EXPIRES (HR36).
            screen.TickForChecks(7.0f);
            // After a 7-second tick the banner must be empty; it is read with .Length, so it must
            // be an empty string, not null.
            if (screen.BannerForChecks.Length != 0) return Say($"    the banner stood on after seven seconds: '{screen.BannerForChecks}'");
            // This screen is closed before a second room opens on the same rig.
            screen.Close();
            // ONE PIECE THE LAND REFUSES: the screen's own copy made wrong
            // behind its back - a piece dropped onto the desk - so the
            // settlement is refused.
            var room2 = OpenEditRoom(4, rig: rig);
            var plan2 = room2.Screen.WorkForChecks;
            // Both pieces are added straight into the working copy, which skips the click checks:
            // index 0 is on good ground and index 1 is on the desk.
            plan2.Props.Add(Prop("pp_chair", rig.Cells[0].X, rig.Cells[0].Z, 0, false));
            plan2.Props.Add(Prop("pp_chair", rig.Record.Desk.X, rig.Record.Desk.Z, 0, false));
            room2.Screen.DoneForChecks();
            // The refusal must mark the piece at index 1 of the props, the one on the desk, and
            // leave the bag untouched.
            if (room2.Closes != 0 || room2.Screen.BannerForChecks != "THE PROPERTY DESK STANDS THERE"
                || room2.Screen.FailedForChecks is not (PieceKind.Prop, 1) || rig.Count("pp_chair") != 4)
                return Say($"    a refused piece: {room2.Closes} closes, banner '{room2.Screen.BannerForChecks}', marked {room2.Screen.FailedForChecks}");
            // THE MARK EXPIRES TOO (HR36).
            room2.Screen.TickForChecks(7.0f);
            if (room2.Screen.FailedForChecks != null || room2.Screen.BannerForChecks.Length != 0)
                return Say("    the red mark or the banner stood past its time");
            // TAKING THE BAD PIECE AWAY LETS THE SAME SCREEN SETTLE.
            plan2.Props.RemoveAt(1);
            room2.Screen.DoneForChecks();
            return room2.Closes == 1 && rig.Record.Plan.Props.Count == 1 && rig.Count("pp_chair") == 3
                ? true
                : Say($"    the same screen could not settle once the bad piece was gone: {room2.Closes} closes, {rig.Record.Plan.Props.Count} on the land");
        }))
        + EditCheck("THE SHELF IS THE BAG MINUS WHAT A FURNISHING MAY NOT BE (HR39): a bag of chairs, a bench, a chest, an ore node, a special, a meat's drawing and the Property Desk lists the chairs and the bench only, with how many are left to put down; the count goes down as they are put down, a piece with none left leaves the shelf and comes back when it is lifted; the category strip narrows the list", () =>
        {
            // One cell stands up as the shape a chest, a node and a drawing have.
            var one = new[] { new AssetCellData { X = 0, Y = 0, Z = 0, Block = BlockType.Plank } };
            // Starts from ParityMap and adds a chest that has OpenCells, a node that has
            // SpentCells, and a plain map.
            var library = new Dictionary<string, AssetBlueprint>(ParityMap)
            {
                ["chest_x"] = new() { Id = "chest_x", Name = "A CHEST", Cells = [.. one], OpenCells = [.. one] },
                ["node_x"] = new() { Id = "node_x", Name = "A NODE", Cells = [.. one], SpentCells = [.. one] },
                ["wall_map"] = new() { Id = "wall_map", Name = "A MAP", Cells = [.. one] },
            };
            library["meat_beef"] = new AssetBlueprint
            {
                Id = "meat_beef",
                Name = "BEEF",
                Cells = [new AssetCellData { X = 0, Y = 0, Z = 0, Block = BlockType.AwningRed }],
            };
            library[Benches.AssetOf(BenchKind.Office)] = new AssetBlueprint { Id = Benches.AssetOf(BenchKind.Office), Name = "DESK", Cells = [.. one] };
            // The resolver is swapped so that BuildingDesign sees this library; the finally below
            // puts the old hook back even when a check returns early.
            var ResolveAssetHook = BuildingDesign.ResolveAsset;
            BuildingDesign.ResolveAsset = id => library.GetValueOrDefault(id);
            try
            {
                var rig = NewEditRig();
                // Each asset goes into the player's bag under its library name, with the count
                // shown: three chairs and one of each other asset.
                foreach (var (assetId, count) in new[] { ("pp_chair", 3), ("pp_bench", 1), ("chest_x", 1), ("node_x", 1), ("wall_map", 1), ("meat_beef", 1), (Benches.AssetOf(BenchKind.Office), 1) })
                {
                    var item = ItemDefinition.NewAsset(assetId, library[assetId].Name);
                    item.Count = count;
                    rig.Host.Player.Inventory.TryAdd(item);
                }
                var room = OpenEditRoom(4, rig: rig);
                var screen = room.Screen;
                // The shelf lists the chairs and the bench, with the bag's own
                // counts; the chest, the node, the special, the drawing and the
                // desk are not pieces.
                var shelf = screen.ShelfForChecks;
                // The ids are sorted before comparing, so only the set of listed ids matters, not
                // the shelf's order.
                if (!shelf.Select(e => e.Id).OrderBy(i => i).SequenceEqual(["pp_bench", "pp_chair"]))
                    return Say($"    the shelf lists {string.Join(", ", shelf.Select(e => e.Id))}");
                if (shelf.First(e => e.Id == "pp_chair").Left != 3)
                    return Say("    three chairs in the bag are not three left");
                screen.ChooseForChecks("pp_chair");
                room.ClickRel(rig.Cells[0]);
                room.ClickRel(rig.Cells[1]);
                // Three chairs minus two put down leaves one.
                if (screen.ShelfForChecks.First(e => e.Id == "pp_chair").Left != 1) return Say("    two put down is not one left");
                // A chair with none left is not on the shelf at all, and a
                // click with none left puts nothing down.
                room.ClickRel(rig.Cells[2]);
                if (screen.ShelfForChecks.Any(e => e.Id == "pp_chair")) return Say("    a chair with none left is still on the shelf");
                // The fourth click has no chair to put down: the plan stays at 3 pieces and the
                // banner says why.
                room.ClickRel(rig.Cells[3]);
                if (screen.WorkForChecks.Props.Count != 3 || !screen.BannerForChecks.Contains("NONE OF THAT PIECE", StringComparison.Ordinal))
                    return Say($"    a click with none left: {screen.WorkForChecks.Props.Count} pieces, banner '{screen.BannerForChecks}'");
                // Lifting index 2, the third chair, returns it to the shelf with one left.
                screen.LiftForChecks(2); // the chair back into hand, and onto the shelf again
                if (screen.ShelfForChecks.First(e => e.Id == "pp_chair").Left != 1) return Say("    a lifted chair did not come back to the shelf");
                // THE CATEGORY STRIP NARROWS THE LIST: under each filter the
                // shelf lists exactly the bag's pieces of that category, and
                // the first three categories hold some and none of them.
                var bag = new[] { "pp_bench", "pp_chair" };
                bool someListed = false, noneListed = false;
                // Each pass moves the filter on before reading it, so the first three filters
                // after the opening one are tested, in turn.
                for (int f = 0; f < 3; f++)
                {
                    screen.CycleShelfFilterForChecks();
                    var filter = screen.ShelfFilterForChecks;
                    // The expected list for a filter is the bag's pieces whose AssetCatalogue
                    // category equals that filter, sorted like the listed ids.
                    var forCategory = bag.Where(id => AssetCatalogue.CategoryOf(library[id]) == filter).OrderBy(i => i).ToList();
                    var listed = screen.ShelfForChecks.Select(e => e.Id).OrderBy(i => i).ToList();
                    if (!listed.SequenceEqual(forCategory))
                        return Say($"    under {filter} the shelf lists [{string.Join(", ", listed)}], want [{string.Join(", ", forCategory)}]");
                    if (forCategory.Count == 0) noneListed = true;
                    else someListed = true;
                }
                // Unless some filter shows pieces and another shows none, the loop would not prove
                // that the strip narrows anything.
                if (!someListed || !noneListed)
                    return Say("    FLOOR: the strip's first three categories did not hold some of the bag's pieces and none of them");
                // THE PIECES ON THE LAND COUNT AS PUT DOWN: one chair in the bag
                // and two on the land is one left; lifting both is three.
                var rig2 = NewEditRig();
                // Three chairs go into the bag, and two are arranged onto the land at offsets (4,
                // 0) and (5, 0), leaving one in the bag.
                rig2.Give("pp_chair", 3);
                var plan2 = rig2.Plan();
                plan2.Props.Add(ChairAt(rig2, 4, 0));
                plan2.Props.Add(ChairAt(rig2, 5, 0));
                if (!rig2.Arrange(plan2).Ok || rig2.Count("pp_chair") != 1)
                    return Say("    FLOOR: two of three chairs were not put down");
                var later = OpenEditRoom(4, rig: rig2).Screen;
                int ChairsLeft() => later.ShelfForChecks.FirstOrDefault(e => e.Id == "pp_chair").Left;
                // The count left is the bag's chairs only: one in the bag plus none lifted is 1.
                if (ChairsLeft() != 1)
                    return Say($"    one chair in the bag and two on the land: {ChairsLeft()} left to put down (want 1)");
                // Index 0 is lifted twice because the check expects both chairs off the land,
                // which makes the remaining chair first after the first lift.
                later.LiftForChecks(0);
                later.LiftForChecks(0);
                // One in the bag plus two lifted is 3; undoing one lift brings it back to 2.
                if (ChairsLeft() != 3)
                    return Say($"    two chairs lifted off the land are {ChairsLeft()} to put down, not three");
                later.UndoForChecks();
                return ChairsLeft() == 2 || Say($"    one lift taken back leaves {ChairsLeft()} to put down (want 2)");
            }
            finally
            {
                // Restores the resolver the check found, so later checks resolve assets as before.
                BuildingDesign.ResolveAsset = ResolveAssetHook;
            }
        })
        + EditCheck("THE PICTURE STAYS WITHIN THE QUAD BUDGET WITH A CROWDED LAND (HR15, HR79): twelve hundred pieces on the land and the view pulled all the way out draw a bounded number of facets - past the detail budget a piece is a box - and the whole frame is well under the renderer's cap, with the land's own patch under its quarter", () => WithParityAssets(() =>
        {
            var rig = NewEditRig();
            var room = OpenEditRoom(4, rig: rig);
            var screen = room.Screen;
            var desk = rig.Record.Desk;
            // Adds 30 rows by 40 columns, 1200 pieces three units apart, straight into the plan.
            // Every third column (j = 0, 3, …, 39, which is 14 columns) is tables, giving 420
            // tables and 780 chairs.
            for (int i = 0; i < 30; i++) for (int j = 0; j < 40; j++)
                screen.WorkForChecks.Props.Add(Prop(j % 3 == 0 ? "pp_table" : "pp_chair", desk.X - 60 + j * 3, desk.Z + 8 + i * 3, 0, false));
            // Pulls the view all the way out, so the whole crowd is on screen at once.
            screen.EditViewForChecks.Zoomed(0.45f);
            room.Frame();
            int queued = room.Ui.QuadsQueued;
            // The facet count must fall between 14000 and 20000. The floor shows the detail budget
            // was reached; the ceiling shows that pieces past it are drawn as boxes.
            if (screen.EditFacetsForChecks < 14000) return Say($"    FLOOR: the crowd drew only {screen.EditFacetsForChecks} facets - the detail budget was not reached");
            if (screen.EditFacetsForChecks > 20000) return Say($"    the crowd drew {screen.EditFacetsForChecks} facets: past the detail budget a piece is a box, a few faces, not its model");
            // 78643 is 60% of the 131072-quad cap named in the message, rounded down.
            if (queued >= 78643)
                return Say($"    the crowded frame queued {queued} quads of 131072");
            // 32768 is a quarter of 131072, the patch's share of that cap.
            if (screen.EditQuadsForChecks >= 32768)
                return Say($"    the land's own patch is {screen.EditQuadsForChecks} quads");
            // Nothing slanted may be drawn outside the land's viewport; 4f is passed to
            // PolygonsOutside as given.
            int outside = PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, 4f);
            if (outside > 0) return Say($"    pulled all the way out, {outside} slanted faces or lines were drawn outside the land's window");
            // The same containment is checked zoomed in, where pieces are large enough to spill
            // over the columns beside the land.
            screen.EditViewForChecks.Zoomed(3.2f);
            room.Frame();
            return PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, 4f) == 0 ? true
                : Say("    zoomed in, faces or lines were drawn over the columns beside the land");
        }))
        + EditCheck("THE VIEW PANS OVER THE WHOLE HOMESTEAD AND THE LAND IS SAMPLED AGAIN ROUND IT (HR34): WASD moves the view (Shift farther), kept within the squares and a margin; once the view is a good way off the patch's middle a new patch is sampled round it (latest wins) and the old stands until it lands; the wheel zooms the land and not the shelf", () => WithParityAssets(() =>
        {
            var rig = NewEditRig();
            var room = OpenEditRoom(4, rig: rig);
            var screen = room.Screen;
            var rules = rig.Host.Rules;
            int before = room.PatchSamples;
            var patch = screen.EditPatchForChecks;
            var view = screen.EditViewForChecks;
            float x0 = view.Centre.X, z0 = view.Centre.Z;
            double yaw = view.Yaw, zoom = view.Zoom;
            // Two Shift-D presses must move the view centre at least 120 voxels, measured as a
            // straight-line distance.
            screen.KeyForChecksEdit(Key.D, shift: true);
            screen.KeyForChecksEdit(Key.D, shift: true);
            double slid = Math.Sqrt(Math.Pow(view.Centre.X - x0, 2) + Math.Pow(view.Centre.Z - z0, 2));
            if (slid < 120) return Say($"    two Shift-D moved the view only {slid:0} voxels");
            // ...kept within the squares and a margin.
            var bounds = HomesteadPlacement.Bounds(rig.Record, rules).Expanded(rules.V(60));
            if (view.Centre.X < bounds.MinX - 1 || view.Centre.X > bounds.MaxX + 2) return Say("    the view left the homestead and its margin");
            room.Frame();
            // The land is sampled on workers, so this loop draws frames every 10 ms until the
            // patch object changes or 20 seconds pass.
            for (var deadline = DateTime.UtcNow.AddSeconds(20); ReferenceEquals(screen.EditPatchForChecks, patch) && DateTime.UtcNow < deadline;)
            {
                room.Frame();
                Thread.Sleep(10);
            }
            // A new patch object and a higher sample count are both required, so an old patch
            // reassigned would not pass.
            if (ReferenceEquals(screen.EditPatchForChecks, patch) || room.PatchSamples <= before)
                return Say($"    the land was not sampled again round a view {Math.Abs(view.Centre.X - patch.CentreX):0} voxels off the patch's middle");
            var next = screen.EditPatchForChecks;
            // The new patch's middle must lie within 16 voxels of the view centre on each axis.
            if (Math.Abs(next.CentreX - view.Centre.X) > 16f || Math.Abs(next.CentreZ - view.Centre.Z) > 16f)
                return Say("    the new patch is not centred on the view");
            // THE WHEEL OVER THE LAND ZOOMS IT.
            double priorZoom = view.Zoom;
            // The pointer is placed at the viewport's middle, taking the tuple as x, y, width,
            // height, so the wheel lands over the land and not over the shelf.
            room.Frame(new(view.Viewport.Item1 + view.Viewport.Item3 * 0.5f, view.Viewport.Item2 + view.Viewport.Item4 * 0.5f));
            screen.OnScroll(1f);
            if (view.Zoom <= priorZoom) return Say("    the wheel over the land did not zoom it");
            // TO THE DESK (HR34): the view aims at the desk.
            var desk = rig.Record.Desk;
            // The desk is stored relative to the founder point, so the expected centre is FounderX
            // + desk.X and FounderZ + desk.Z.
            TapUnder(room, "EditToDesk");
            if (Math.Abs(view.Centre.X - (rig.Record.FounderX + desk.X)) > 1f || Math.Abs(view.Centre.Z - (rig.Record.FounderZ + desk.Z)) > 1f)
                return Say($"    TO THE DESK left the view at ({view.Centre.X:0}, {view.Centre.Z:0})");
            // RESET VIEW puts back the screen's own yaw and zoom.
            view.Turn(2.2f, 0.9f);
            view.Zoomed(0.45f);
            TapUnder(room, "EditReset");
            return Math.Abs(view.Yaw - yaw) < 1e-3 && Math.Abs(view.Zoom - zoom) < 1e-3 ? true
                : Say($"    RESET VIEW left yaw {view.Yaw:0.00} (was {yaw:0.00}), zoom {view.Zoom:0.00} (was {zoom:0.00})");
        }));

    /// <summary>A tap on the view button of the edit's rail named: RESET VIEW stands in its first
    /// slot, TO THE DESK in its second.</summary>
    private static void TapUnder(EditRoom room, string button) => PressAt(room, RailSlotPoint(button switch
    {
        "EditReset" => 0,
        "EditToDesk" => 1,
        _ => throw new ArgumentException($"the rail has no view button {button}", nameof(button)),
    }));
}
