/*
 * Runs self-checks of the homestead edit screen's building tool and adds each check's result into
 * one failure count. Most checks build an edit rig, open the house room over it, and drive the
 * screen through its ForChecks hooks: choosing plans, hovering, clicking, pressing R or Ctrl-Z,
 * and pressing DONE. After each step the check compares the screen, its live work plan, the rig's
 * record, the bag and the keeper against what should hold, and returns Say with a message at the
 * first mismatch. The checks cover the plan shelf and its filter strip, the ghost's verdicts,
 * placing, lifting and undoing houses, settlement through DONE, a failed road survey, the draw
 * budget of a crowded land, a player-drawn plan's round trip, a fresh session per edit, and
 * thumbnail drawing. PlacementReason asks the placement rules directly, so a spot can be judged
 * without moving the pointer.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Returns the sum of what BuildingsCheck gives back for nine checks, run one after another in
    /// the order written; each check builds its own rig and room, so no state carries from one
    /// check to the next.
    /// </summary>
    private static int BuildingsScreen()
    {
        // Running total; each BuildingsCheck result is added here and the sum is returned at the
        // end.
        int failures = 0;
        // The check's title is the text handed to BuildingsCheck; the lambda returns true on
        // success or the result of Say on the first mismatch.
        failures += BuildingsCheck("THE BUILDING TOOL IS ON THE RAIL AND LISTS THE PLANS THE PLAYER HOLDS " +
                                   "(HR35, HR50): after PIECES, BUILDINGS is on the rail; its shelf lists the " +
                                   "drafter's plans the player has bought in the drafter's order and then their " +
                                   "own drawings by name - never a plan they have not; the strip cycles ALL / " +
                                   "SHIPPED / DRAWN; UNLOCK ALL lists every plan of the drafter's shelf; the " +
                                   "tool draws its library and form without a fault", () =>
        {
            // The body runs inside WithParityAssets, as does every check here except the portrait
            // check at the end.
            return WithParityAssets(() =>
            {
                // The player knows two shipped plans and keeps a drawing
                // of their own.
                var rig = NewEditRig();
                // Player.Learn takes ids with a plan_ prefix, while the shelf and catalogue name
                // the structure itself, such as cottage_small.
                rig.Host.Player.Learn("plan_farm_windmill");
                rig.Host.Player.Learn("plan_cottage_small");
                // The kept drawing goes into the keeper directly rather than through a shelf on
                // disk, so it counts as a plan the player holds from the start.
                rig.Host.Keeper.AddPlan(KeptPlan("MY HOUSE"));

                var room = OpenHouseRoom(rig);
                var screen = room.Screen;
                // The rail must have at least two tools, must start with the props tool, and must
                // hold the building tool somewhere after it.
                if (screen.RailForChecks.Count < 2 || screen.RailForChecks[0] != EditTool.Prop ||
                    !screen.RailForChecks.Contains(EditTool.Building))
                {
                    return Say($"    the rail is {string.Join(", ", screen.RailForChecks)} - " +
                               "BUILDINGS is not on it after PIECES");
                }

                // One frame runs after the tool is switched, and the shelf is read only after that
                // frame.
                screen.SetToolForChecks(EditTool.Building);
                room.Frame();
                var listed = screen.PlansForChecks;
                // The expected list follows the catalogue's order, not the order the plans were
                // learnt: windmill was learnt first, but if the catalogue lists cottage_small
                // earlier, the shelf must read cottage_small, farm_windmill, then the drawing
                // flagged as drawn.
                var expected = Items.HomesteadPlans.Catalogue
                    .Where(listing => listing.Structure is "cottage_small" or "farm_windmill")
                    .Select(listing => (listing.Structure, drawn: false))
                    .Append((KeptPlan("MY HOUSE").Id, drawn: true)).ToArray();
                // SequenceEqual compares order as well as content, so a shelf holding the right
                // plans in the wrong order also fails, as does one whose drawn flags are swapped.
                if (!listed.Select(p => (p.Id, p.Drafted)).SequenceEqual(expected))
                {
                    return Say($"    the shelf lists {string.Join(", ",
                        listed.Select(p => p.Id + (p.Drafted ? " (drawn)" : "")))}; the plans held are " +
                        $"{string.Join(", ", expected.Select(w => w.Item1))}");
                }
                // Index 2 is the drawing, because the sequence check above has already fixed three
                // entries with the drawing last.
                if (listed[2].Name != "MY HOUSE")
                    return Say("    a drawn plan is not listed under the name the player gave it");

                // The strip cycles ALL / SHIPPED / DRAWN.
                screen.CyclePlanFilterForChecks();
                // From ALL, the first cycle must reach SHIPPED, which shows only the two bought
                // plans and not the drawing.
                if (screen.PlanFilterForChecks != "SHIPPED" || screen.PlansShownForChecks.Count != 2)
                    return Say($"    SHIPPED shows {screen.PlansShownForChecks.Count}");
                screen.CyclePlanFilterForChecks();
                // DRAWN must show exactly one id, the kept drawing's, with no shipped plan mixed
                // in.
                if (screen.PlanFilterForChecks != "DRAWN" ||
                    !screen.PlansShownForChecks.SequenceEqual(new[] { KeptPlan("MY HOUSE").Id }))
                {
                    return Say("    DRAWN does not show the player's own drawing alone");
                }
                screen.CyclePlanFilterForChecks();
                // A third cycle comes back round to ALL, so the strip has exactly three states;
                // ALL again shows the two shipped plans plus the drawing.
                if (screen.PlanFilterForChecks != "ALL" || screen.PlansShownForChecks.Count != 3)
                    return Say("    the strip does not come round to ALL");

                // UNLOCK ALL lists the drafter's whole shelf.
                rig.Host.Player.ToggleUnlockAll();
                // The frame after the toggle is what rebuilds the listing; the count of undrafted
                // entries must then equal the length of PlanNames.
                room.Frame(dt: 0.7f);
                if (screen.PlansForChecks.Count(p => !p.Drafted) != PlanNames.Length)
                    return Say($"    UNLOCK ALL lists {screen.PlansForChecks.Count(p => !p.Drafted)} of the " +
                               $"drafter's plans, not all {PlanNames.Length}");
                // The toggle is turned back so the drawing steps below see only the plans the
                // player really holds.
                rig.Host.Player.ToggleUnlockAll();

                // The tool draws the vertical library and the plan's form
                // without a fault.
                screen.ChoosePlanForChecks("cottage_small");
                // WholeLand sets the view over the whole land, so the land-relative spot handed to
                // Hover falls on screen.
                WholeLand(room);
                // HouseSpots yields land-relative spots where a cottage fits; only the first
                // spot's X and Z are used to place the pointer.
                room.Hover(HouseSpots(rig, "cottage_small", 1, 0, 4).Select(s => (s.X, s.Z)).First());
                // The || short-circuits: more than 100 queued quads returns true, and anything
                // fewer falls through to Say.
                return room.Ui.QuadsQueued > 100 || Say("    the tool drew almost nothing");
            });
        });

        // Checks the ghost's verdicts and the placing, turning, lifting and undoing of houses, all
        // without the record or bag moving before DONE.
        failures += BuildingsCheck("THE GHOST IS THE REAL HOUSE ON THE LAND, GREEN OR RED WITH ITS REASON; A " +
                                   "CLICK PUTS IT DOWN; R TURNS IT; A RIGHT-CLICK LIFTS IT; CTRL-Z TAKES IT " +
                                   "BACK INTO THE SAME PLAN (HR35, HR37, HR38): a spot that may stand reads no " +
                                   "reason and a click files one house of the plan in hand at the cell under the " +
                                   "pointer - one gesture, one snapshot, the bag and the record unchanged until " +
                                   "DONE; over the desk's reserve the ghost says THE PROPERTY DESK STANDS THERE " +
                                   "and a click puts nothing and shows it on the banner; across the edge it says " +
                                   "IT MUST STAND ON YOUR LAND; the next house is turned as R left it; a " +
                                   "right-click on the roof lifts the house into the hand turned as it stood; a " +
                                   "house is free", () =>
        {
            return WithParityAssets(() =>
            {
                // The rig is built with an argument of 2 here; its meaning rests on NewEditRig.
                var rig = NewEditRig(2);
                rig.Host.Player.Learn("plan_cottage_small");

                var reserved = new List<RectI>();
                // Both spot searches share one reserved list, and the second asks for index 1
                // where the first asks for 0, so the two cottages below get separate spots.
                var free = HouseSpots(rig, "cottage_small", 1, 0, 4, reserved);
                var next = HouseSpots(rig, "cottage_small", 1, 1, 4, reserved);
                // NearTheDesk returns null when it finds no spot by the desk, and the guard below
                // treats that as a setup failure.
                var desk = NearTheDesk(rig, "cottage_small");
                // Messages starting with FLOOR report that the rig could not supply what the check
                // needs, not a fault in the screen under test.
                if (free.Count < 1 || next.Count < 1 || desk is null)
                    return Say("    FLOOR: the rig's land has no room for the check's cottages");

                var room = OpenHouseRoom(rig);
                var screen = room.Screen;
                var work = screen.WorkForChecks;
                // The record's JSON and the chair count are taken before any edit; both are
                // compared again after the click and at the end, to prove that placing houses
                // settles nothing.
                var recordBefore = rig.Record.ToJson();
                var chairsBefore = rig.Count("pp_chair");

                // The land is free to look over; a plan is chosen by
                // name, as the rail's buttons choose it.
                WholeLand(room);
                // Choosing a plan by name must also switch the tool to buildings, just as the
                // rail's buttons do.
                screen.ChoosePlanForChecks("cottage_small");
                if (screen.ToolForChecks != EditTool.Building)
                    return Say("    choosing a plan did not arm the building tool");

                // A spot that may stand reads no reason.
                room.Hover((free[0].X, free[0].Z));
                // room.World turns the land-relative spot into the world cell the screen should
                // report under the pointer.
                var b = room.World((free[0].X, free[0].Z));
                if (screen.HoverForChecks != (b.x, b.z))
                    return Say($"    the pointer over ({b.x}, {b.z}) reads as {screen.HoverForChecks}");
                // Both the ghost's own reason and the hint must be empty; either one set would
                // show the spot as refused.
                if (screen.HouseGhostReasonForChecks is not null || screen.HintReasonForChecks is not null)
                    return Say("    a cottage that may stand is refused: " + screen.HouseGhostReasonForChecks);

                // Over the desk's reserve the ghost says so.
                room.Hover(desk.Value);
                // The same words must reach both the ghost and the hint line.
                if (screen.HouseGhostReasonForChecks != "THE PROPERTY DESK STANDS THERE" ||
                    screen.HintReasonForChecks != "THE PROPERTY DESK STANDS THERE")
                {
                    return Say("    over the desk the ghost says '" + screen.HouseGhostReasonForChecks + "'");
                }

                // A click over the desk puts nothing down and shows why
                // on the banner.
                room.ClickRel(desk.Value);
                // A refused click must leave three things untouched: no house is added, the banner
                // carries the reason, and no gesture is recorded, so the undo depth stays at 0.
                if (work.Buildings.Count != 0 || screen.BannerForChecks != "THE PROPERTY DESK STANDS THERE" ||
                    screen.UndoDepthForChecks != 0)
                {
                    return Say($"    a click over the desk: {work.Buildings.Count} houses, " +
                               $"banner '{screen.BannerForChecks}', {screen.UndoDepthForChecks} gestures");
                }

                // Zoomed out, a cell beyond the land's edge is refused.
                screen.EditViewForChecks.Zoomed(0.45f);
                room.Frame();
                room.Hover((-6, free[0].Z));
                // Hover coordinates are world cells: with FounderX at 100, the cell at land x -6
                // must read as 94.
                if (screen.HoverForChecks?.Item1 != rig.Record.FounderX - 6)
                    return Say($"    FLOOR: the pointer over the cell beyond the land reads {screen.HoverForChecks}");
                if (screen.HouseGhostReasonForChecks != "IT MUST STAND ON YOUR LAND")
                    return Say("    across the edge the ghost says '" + screen.HouseGhostReasonForChecks + "'");

                // A click puts the house there and settles nothing - one
                // snapshot.
                WholeLand(room);
                room.ClickRel((free[0].X, free[0].Z));
                // The pattern binds the first building as placed; the house must carry the chosen
                // plan, turn 0 and the clicked land-relative spot.
                if (work.Buildings.Count != 1 || work.Buildings[0] is not { } placed ||
                    placed.Plan != "cottage_small" || placed.Rotation != 0 ||
                    (placed.X, placed.Z) != (free[0].X, free[0].Z))
                {
                    return Say($"    a click put down {work.Buildings.Count} houses " +
                               $"({work.Buildings.FirstOrDefault()?.X}, {work.Buildings.FirstOrDefault()?.Z}) " +
                               $"- want one at ({free[0].X}, {free[0].Z})");
                }
                // One click is exactly one gesture on the undo stack.
                if (screen.UndoDepthForChecks != 1)
                    return Say($"    the click was {screen.UndoDepthForChecks} gestures");
                // The record, the chair count and the keeper's owed list must all still match
                // their values from before the edit.
                if (rig.Record.ToJson() != recordBefore || rig.Count("pp_chair") != chairsBefore ||
                    !rig.Host.Keeper.Owed.IsEmpty)
                {
                    return Say("    putting a house down changed the land, the bag or the purse before DONE");
                }

                // A house costs nothing (HR38).
                var bill = HomesteadOffice.BillFor(rig.Host, rig.Record.Plan, work);
                if (bill is null || !bill.IsFree)
                    return Say("    a house is not free");

                // R turns the next house, as the rail's buttons do.
                screen.KeyForChecksEdit(Key.R, false, false);
                if (screen.RotationForChecks != 1)
                    return Say("    R did not turn the next house");
                room.ClickRel((next[0].X, next[0].Z));
                // The turn set by R applies to the next house put down, so the second house must
                // carry turn 1.
                if (work.Buildings.Count != 2 || work.Buildings[1].Rotation != 1)
                    return Say("    the second house was not put down turned as R left it");
                room.Frame();

                // A right-click on the first house's roof lifts it back
                // into the hand, turned as it stood (HR38).
                screen.OnPointerRightDown(OnTheHouse(room, 0, "cottage_small"));
                room.Frame();
                // After the lift, one house remains, cottage_small is in hand, the turn is 0 and
                // the building tool is still armed.
                if (work.Buildings.Count != 1 || screen.PlanChosenForChecks != "cottage_small" ||
                    screen.RotationForChecks != 0 || screen.ToolForChecks != EditTool.Building)
                {
                    return Say($"    a right-click on the roof: {work.Buildings.Count} houses left, " +
                               $"in hand '{screen.PlanChosenForChecks}', turn {screen.RotationForChecks}");
                }
                // The house left behind must be the turned second one, which proves the house
                // under the pointer was lifted and not the last one placed.
                if (work.Buildings[0].Rotation != 1)
                    return Say("    the wrong house was lifted");

                // And it is one gesture: Ctrl-Z puts it back into the same
                // plan (HR37).
                screen.KeyForChecksEdit(Key.Z, true, false);
                // ReferenceEquals confirms that the undo restored the house into the same work
                // object the screen already held, rather than swapping in a new one.
                if (!ReferenceEquals(work, screen.WorkForChecks) || work.Buildings.Count != 2)
                    return Say("    Ctrl-Z did not put the lifted house back into the live plan");

                // Even after placing, lifting and undoing, the filed record must match the JSON
                // taken at the start.
                return rig.Record.ToJson() == recordBefore
                    ? true
                    : Say("    the record moved before DONE");
            });
        });

        // Checks that the ghost's verdict is worked out again after R or Ctrl-Z, with the pointer
        // left where it was.
        failures += BuildingsCheck("THE GHOST'S VERDICT FOLLOWS THE TURN AND THE UNDO WITHOUT THE POINTER " +
                                   "MOVING (HR35; review E2, MINOR-5): the ghost is asked of the placement only " +
                                   "when something it depends on changes, and R turning the house in hand and " +
                                   "Ctrl-Z taking a gesture back are two such things - the very next frame shows " +
                                   "the verdict of the new state, though the pointer has not moved a hair: a " +
                                   "house that stands turned one way and not the other flips with R, and a spot " +
                                   "a house on the land made red is green again once it is taken back", () =>
        {
            return WithParityAssets(() =>
            {
                // R turning the house in hand and Ctrl-Z taking the last
                // gesture back both leave the pointer where it is: the next
                // frame must show the verdict of the new state. Both ways
                // round: a house that stands unturned is refused only by
                // being turned, and a spot a house on the land made red is
                // green again once the house is taken back.
                var rig = NewEditRig();
                rig.Host.Player.Learn("plan_cottage_small");
                var room = OpenHouseRoom(rig);
                var screen = room.Screen;
                WholeLand(room);
                // The plan is chosen before the search so that PlacementReason judges cottages
                // against the screen's live index and work.
                screen.ChoosePlanForChecks("cottage_small");

                // A spot by the edge where the cottage stands unturned and
                // does not turned - found, not assumed.
                (int X, int Z)? spot = null;
                // The search scans land x from 6 to 14 and z from 24 to 176 in steps of 2, and
                // stops at the first spot where the unturned cottage stands and the turned one
                // does not; the spot is null check ends both loops.
                for (int x = 6; x <= 14 && spot is null; x++)
                    for (int z = 24; z <= 176 && spot is null; z += 2)
                    {
                        if (PlacementReason(screen, House("cottage_small", x, z)) is null &&
                            PlacementReason(screen, House("cottage_small", x, z, 1)) is not null)
                            spot = (x, z);
                    }
                // Without such a spot the check cannot test the flip, so it reports a setup
                // failure instead.
                if (spot is not { } away)
                    return Say($"    FLOOR: no spot by the edge where the cottage stands unturned and not turned");

                screen.EditViewForChecks.Zoomed(0.45f);
                room.Frame();
                room.Hover(away);
                // The pointer must read the world cell of the found spot; otherwise the verdicts
                // below would be about some other cell.
                if (screen.HoverForChecks != room.World(away))
                    return Say($"    FLOOR: the pointer over ({away.X}, {away.Z}) of the land reads as " +
                               $"{screen.HoverForChecks}");
                // Before any turn, the ghost over this spot must be green at turn 0.
                if (screen.RotationForChecks != 0 || screen.HouseGhostReasonForChecks is not null)
                    return Say("    FLOOR: the unturned cottage at the edge is refused: " +
                               screen.HouseGhostReasonForChecks);

                // One turn, and the very next frame says so.
                screen.KeyForChecksEdit(Key.R, false, false);
                room.Frame();
                if (screen.RotationForChecks != 1 ||
                    screen.HouseGhostReasonForChecks != "IT MUST STAND ON YOUR LAND")
                {
                    // The failure message prints both placement verdicts and both coordinate
                    // readings, so a stale verdict can be told apart from a wrong spot.
                    return Say($"    after R the ghost over the same spot says " +
                               $"'{screen.HouseGhostReasonForChecks}' (turn {screen.RotationForChecks}) - it " +
                               $"kept the verdict of the unturned house [the pointer reads " +
                               $"{screen.HoverForChecks}, the spot is ({rig.Record.FounderX + away.X}, " +
                               $"{rig.Record.FounderZ + away.Z}); the placement says turned " +
                               $"'{PlacementReason(screen, House("cottage_small", away.X, away.Z, 1))}' and unturned " +
                               $"'{PlacementReason(screen, House("cottage_small", away.X, away.Z))}']");
                }

                // And turned all the way round, the refusal is gone the
                // same way it came (review E2, MINOR-5).
                for (int draw = 0; draw < 3; draw++)
                    screen.KeyForChecksEdit(Key.R, false, false);
                room.Frame();
                if (screen.RotationForChecks != 0 || screen.HouseGhostReasonForChecks is not null)
                {
                    return Say($"    turned all the way round the ghost over the same spot says " +
                               $"'{screen.HouseGhostReasonForChecks}' (turn {screen.RotationForChecks})");
                }

                // A spot beside the first cottage where a cottage stands
                // alone: red once the first is put down, green again once
                // it is taken back.
                var first = HouseSpots(rig, "cottage_small", 1, 0, 4)[0];
                (int X, int Z)? beside = null;
                // The offsets are tried in order, and only the first offset that reads no reason
                // is kept.
                foreach (var (dx, dz) in new[] { (6, 0), (-6, 0), (0, 6), (0, -6), (8, 3), (-8, 3), (4, 4) })
                    if (beside is null && PlacementReason(screen, House("cottage_small", first.X + dx, first.Z + dz)) is null)
                        beside = (first.X + dx, first.Z + dz);
                if (beside is not { } clear)
                    return Say($"    FLOOR: no spot beside the first cottage that stands alone");

                room.ClickRel((first.X, first.Z));
                // The list pattern matches only a work plan holding exactly one building, and that
                // building must sit at the spot clicked.
                if (screen.WorkForChecks.Buildings is not [{ } only] || only.X != first.X || only.Z != first.Z)
                    return Say("    FLOOR: the first cottage was not put down where the pointer was");
                room.Hover(clear);
                if (screen.HoverForChecks != room.World(clear))
                    return Say($"    FLOOR: the pointer over ({clear.X}, {clear.Z}) of the land reads as " +
                               $"{screen.HoverForChecks}");
                // With the first cottage down, the spot beside it must now be refused.
                if (screen.HouseGhostReasonForChecks is null)
                    return Say("    FLOOR: a cottage on the first cottage's reserve is not refused");

                // Ctrl-Z removes the first cottage; the frame after it must show the spot green
                // again, with no pointer movement in between.
                screen.KeyForChecksEdit(Key.Z, true, false);
                room.Frame();
                return screen.WorkForChecks.Buildings.Count == 0
                       && screen.HouseGhostReasonForChecks is null
                    ? true
                    : Say($"    after Ctrl-Z ({screen.WorkForChecks.Buildings.Count} houses left) the " +
                          $"ghost over the same spot says '{screen.HouseGhostReasonForChecks}' - it " +
                          $"kept the verdict of the plan before");
            });
        });

        // Checks that DONE settles the houses once, and that a DONE refused on its second attempt
        // keeps the screen up and names the house that failed.
        failures += BuildingsCheck("DONE SETTLES THE HOUSES ONCE; A REFUSED DONE KEEPS THE SCREEN AND WASHES THE " +
                                   "HOUSE RED (HR36, HR37): two cottages put down and DONE is one settlement " +
                                   "through the office - the record names both, the revision counts once, the " +
                                   "screen is asked to close, the bag is as it was; a grave that lay down beside " +
                                   "a third cottage while the screen was up refuses DONE with SOMETHING LIES " +
                                   "HERE, nothing is filed, the screen stays and the banner and the failed piece " +
                                   "say which house", () =>
        {
            return WithParityAssets(() =>
            {
                var rig = NewEditRig(1);
                rig.Host.Player.Learn("plan_cottage_small");
                var reserved = new List<RectI>();
                var free = HouseSpots(rig, "cottage_small", 3, 0, 4, reserved);
                if (free.Count < 3)
                    return Say("    FLOOR: no room for three cottages");

                var room = OpenHouseRoom(rig);
                var screen = room.Screen;
                // The revision and chair count are taken before any edit; DONE must raise the
                // revision by exactly one and leave the chairs as they were.
                var revision = rig.Record.Revision;
                var chairs = rig.Count("pp_chair");
                WholeLand(room);
                screen.ChoosePlanForChecks("cottage_small");
                room.ClickRel((free[0].X, free[0].Z));
                room.ClickRel((free[1].X, free[1].Z));
                if (screen.WorkForChecks.Buildings.Count != 2)
                    return Say("    FLOOR: two cottages were not put down");

                screen.DoneForChecks();
                // Arranges counts settlements and Closes counts close requests on this room; both
                // must be exactly 1 after a single DONE.
                if (room.Arranges != 1 || room.Closes != 1 ||
                    rig.Record.Plan.Buildings.Count != 2 || rig.Record.Revision != revision + 1)
                {
                    return Say($"    DONE: {room.Arranges} settlements, {room.Closes} closes, " +
                               $"{rig.Record.Plan.Buildings.Count} houses filed, revision " +
                               $"{rig.Record.Revision} of {revision + 1}");
                }
                if (rig.Count("pp_chair") != chairs || !rig.Host.Keeper.Owed.IsEmpty)
                    return Say("    the houses took something from the bag");

                // Reopened, a grave that lay down beside a third cottage
                // refuses DONE: nothing filed, the screen up, the banner
                // and the failed piece naming the house.
                var reopened = OpenHouseRoom(rig);
                var rescreen = reopened.Screen;
                WholeLand(reopened);
                rescreen.ChoosePlanForChecks("cottage_small");
                reopened.ClickRel((free[2].X, free[2].Z));
                // Two filed cottages plus one click makes three.
                if (rescreen.WorkForChecks.Buildings.Count != 3)
                    return Say("    FLOOR: the third cottage was not put down in the reopened edit");
                var footprint = StructureLibrary.Find("cottage_small")!;
                // Anchor takes the world cell (founder offset plus land spot), the footprint size
                // and turn 0, and gives back the placed corner and an extent.
                var (placedX, placedZ, atRotation, extent) = Belnozo.World.Features.StructureFeature.Anchor(
                    rig.Record.FounderX + free[2].X, rig.Record.FounderZ + free[2].Z,
                    footprint.SizeX, footprint.SizeZ, 0);
                // The grave goes two cells west of the anchor's x and halfway along the extent in
                // z, using integer division; for an extent of 9 that is 4 cells in.
                rig.Host.Obstacles.Add(new Obstacle(placedX - 2, placedZ + extent / 2, ObstacleKind.Grave));
                rescreen.DoneForChecks();
                // The refused DONE still counts one settlement attempt on the reopened room, but
                // no close, and the filed plan keeps its two houses.
                if (reopened.Arranges != 1 || reopened.Closes != 0 ||
                    rig.Record.Plan.Buildings.Count != 2)
                {
                    return Say($"    a refused DONE: {reopened.Arranges} settlements, {reopened.Closes} " +
                               $"closes, {rig.Record.Plan.Buildings.Count} houses filed");
                }
                // The failed piece (Building, 2) points at index 2 in the work plan, which is the
                // third cottage.
                if (rescreen.BannerForChecks != "SOMETHING LIES HERE - A GRAVE" ||
                    rescreen.FailedForChecks != (PieceKind.Building, 2))
                {
                    return Say($"    the refusal: banner '{rescreen.BannerForChecks}', " +
                               $"failed {rescreen.FailedForChecks}");
                }
                reopened.Frame();
                // After a further frame the edit must still be live.
                return rescreen.EditLiveForChecks ? true : Say("    a refused DONE closed the edit");
            });
        });

        // Checks that a failed road survey blocks every house and says so, rather than reading as
        // a land with no roads.
        failures += BuildingsCheck("A LAND WHOSE ROADS COULD NOT BE SURVEYED PUTS NO HOUSE DOWN (HR37 fails " +
                                   "closed): the ghost is red with the survey's words wherever the pointer is, a " +
                                   "click puts nothing down and says so - no survey is not 'no roads'", () =>
        {
            return WithParityAssets(() =>
            {
                var rig = NewEditRig();
                rig.Host.Player.Learn("plan_cottage_small");
                var spots = HouseSpots(rig, "cottage_small", 1, 0, 4);
                if (spots.Count < 1)
                    return Say("    FLOOR: no room for a cottage");

                // The third argument takes the survey's place; by throwing, it makes the screen
                // open with the survey marked failed.
                var room = OpenHouseRoom(rig, null,
                    _ => throw new InvalidOperationException("the survey failed"));
                var screen = room.Screen;
                if (!screen.SurveyFailedForChecks)
                    return Say("    FLOOR: the survey did not fail");

                WholeLand(room);
                screen.ChoosePlanForChecks("cottage_small");
                room.Hover((spots[0].X, spots[0].Z));
                // The survey's words must show on the ghost over a spot that would otherwise
                // stand.
                if (screen.HouseGhostReasonForChecks !=
                    "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN")
                    return Say("    the ghost on an unsurveyed land says '" +
                               screen.HouseGhostReasonForChecks + "'");
                room.ClickRel((spots[0].X, spots[0].Z));
                // The click must put nothing down, and the banner must carry the same survey
                // words.
                return screen.WorkForChecks.Buildings.Count == 0
                    && screen.BannerForChecks ==
                       "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN"
                    ? true
                    : Say("    a house was put down on an unsurveyed land");
            });
        });

        // Checks that a crowd of thirty houses stays within the facet and quad budgets and draws
        // nothing slanted outside the land's window.
        failures += BuildingsCheck("THE PICTURE STAYS WITHIN THE QUAD BUDGET WITH A CROWD OF HOUSES " +
                                   "(HR15, HR79): thirty cottages on the land and the view pulled all the way out " +
                                   "draw a bounded number of facets - the detail budget lasts for as many as it " +
                                   "lasts for, the rest are boxes - the whole frame is well under the renderer's " +
                                   "cap, nothing slanted is drawn outside the land's window, zoomed in or out; a " +
                                   "house off the canvas costs nothing", () =>
        {
            return WithParityAssets(() =>
            {
                var room = OpenHouseRoom(NewEditRig());
                var screen = room.Screen;
                // Thirty cottages are added to the work directly in 5 rows of 6, at x = 24 +
                // 27·column and z = 24 + 30·row, turned (column + row) & 3; for column 2, row 3
                // that is x 78, z 114, turn 1.
                for (int row = 0; row < 5; row++)
                {
                    for (int column = 0; column < 6; column++)
                    {
                        screen.WorkForChecks.Buildings.Add(House("cottage_small", 24 + column * 27,
                            24 + row * 30, (column + row) & 3));
                    }
                }

                screen.EditViewForChecks.Zoomed(0.45f);
                // Two frames run, and the counts are read only after the second.
                room.Frame();
                room.Frame();
                var quads = room.Ui.QuadsQueued;
                var crowded = screen.EditFacetsForChecks;
                // The cost is the facet count of one cottage drawn whole; below 200 means no house
                // was drawn in detail, so the budget test below would prove nothing.
                var cost = screen.HouseCostForChecks("cottage_small");
                if (cost < 200)
                    return Say($"    FLOOR: a cottage drawn whole costs {cost} facets - no house was drawn in detail");
                // The crowd must spend at least four houses' worth of facets, showing that the
                // detail budget was actually used.
                if (crowded < 4 * cost)
                    return Say($"    FLOOR: the crowd drew only {crowded} facets with a cottage at {cost} - " +
                               "the detail budget was not spent");
                // The ceiling allows a 14000-facet budget, one whole house that crosses it, and up
                // to 60 facets for each of thirty boxes; with a cost of 300 the limit is 16100.
                if (crowded > 14000 + cost + 30 * 60)
                {
                    return Say($"    the crowd drew {crowded} facets: past the detail budget a house is a box " +
                               $"(the budget 14,000 + one house {cost} + thirty boxes)");
                }
                // 78643 is sixty percent of the 131072 named in the message, rounded down.
                if (quads >= 78643)
                    return Say($"    the crowded frame queued {quads} quads of 131072");
                // PolygonsOutside counts slanted faces or lines that fall more than 4 units
                // outside the viewport; any count above zero fails.
                var pulled = PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, slack: 4f);
                if (pulled > 0)
                {
                    return Say($"    pulled all the way out, {pulled} slanted faces or lines were drawn " +
                               "outside the land's window");
                }

                // At zoom 3.2 most of the land is off canvas; the frame must still keep inside the
                // window, and must draw fewer facets than the whole-land frame, since off-canvas
                // houses cost nothing.
                screen.EditViewForChecks.Zoomed(3.2f);
                room.Frame();
                var beside = PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, slack: 4f);
                if (beside > 0)
                {
                    return Say($"    zoomed in, {beside} faces or lines were drawn over the columns " +
                               "beside the land");
                }
                return screen.EditFacetsForChecks < crowded
                    ? true
                    : Say($"    zoomed in the frame drew {screen.EditFacetsForChecks} facets, no fewer than " +
                          $"the {crowded} of the whole land");
            });
        });

        // HR50, HR76: a drawn plan on the player's shelf is a plan the tool
        // offers and the land takes - kept on the shelf, brought into the
        // keeper by the resolver's refresh and placed like a shipped house.
        failures += BuildingsCheck("A DRAWN HOUSE IS PLACED THROUGH THE TOOL AND STANDS " +
                                   "(HR50, HR76): the player's own drawing, kept on the shelf, is brought into " +
                                   "the keeper by the tool's listing (the resolver's refresh) and offered; " +
                                   "chosen and put down it is filed by DONE with a snapshot, deleted from the " +
                                   "shelf it is still planned, and a house of the shipped cottage and the drawn " +
                                   "one stand side by side as the two different things they are", () =>
        {
            // WithShelf supplies a folder that backs a plan shelf on disk for this check only.
            return WithParityAssets(() => WithShelf(folder =>
            {
                var rig = NewEditRig();
                rig.Host.Player.Learn("plan_cottage_small");
                var shelf = new PlanShelf(folder);
                // Save returns the stored plan, or null with the reason in why; a null throws,
                // because the check cannot go on without the drawing.
                var drawn = shelf.Save(TableCottage(), "MY HOUSE", null, out var why)
                            ?? throw new InvalidOperationException(why);
                // The keeper looks up plan ids on the shelf through PlanSource.
                rig.Host.Keeper.PlanSource = id => shelf.Find(id);
                // The resolver's refresh syncs the keeper with everything on the shelf; the check
                // below expects listing the plans to bring the drawing into the keeper.
                var resolver = new HomesteadPlanResolver(rig.Host.Player, 0L,
                    () => rig.Host.Keeper.Snapshot.Plans,
                    keel: null,
                    refresh: () => HomesteadPlanSync.Sync(rig.Host.Keeper, shelf.All));

                var spots = new List<RectI>();
                var free = HouseSpots(rig, "cottage_small", 1, 0, 4, spots);
                if (free.Count < 1)
                    return Say("    FLOOR: no room");
                // This guard proves that the keeper learns the drawing from the listing and not
                // from the rig's setup.
                if (rig.Host.Keeper.Snapshot.Plan(drawn.Id) is not null)
                    return Say("    FLOOR: the keeper held the plan before the tool listed it");

                var room = OpenHouseRoom(rig, resolver);
                var screen = room.Screen;
                screen.SetToolForChecks(EditTool.Building);
                room.Frame();
                // The drawing must appear under its own id, flagged as drafted and named as saved.
                if (!screen.PlansForChecks.Any(p => p.Id == drawn.Id && p.Drafted && p.Name == "MY HOUSE"))
                    return Say("    the tool does not list the player's drawing");
                if (rig.Host.Keeper.Snapshot.Plan(drawn.Id) is null)
                    return Say("    listing the plans did not bring the drawing into the keeper");

                WholeLand(room);
                screen.ChoosePlanForChecks(drawn.Id);
                room.Hover((free[0].X, free[0].Z));
                // The drawing is tried on the spot found for a cottage and must read no reason
                // there.
                if (screen.HouseGhostReasonForChecks is not null)
                {
                    return Say("    the drawn house is refused where a cottage may stand: " +
                               screen.HouseGhostReasonForChecks);
                }
                room.ClickRel((free[0].X, free[0].Z));
                screen.DoneForChecks();
                // DONE must close the room once and file a single house carrying the drawing's id.
                if (room.Closes != 1 || rig.Record.Plan.Buildings.Count != 1 ||
                    rig.Record.Plan.Buildings[0].Plan != drawn.Id)
                {
                    return Say($"    DONE: {room.Closes} closes, {rig.Record.Plan.Buildings.Count} houses " +
                               $"({rig.Record.Plan.Buildings.FirstOrDefault()?.Plan})");
                }

                // With the drawing deleted from the shelf, the filed house
                // is still planned from the keeper's snapshot.
                shelf.Delete(drawn.Id);
                shelf.Load();
                HomesteadPlanSync.Sync(rig.Host.Keeper, shelf.All);
                // The new resolver has no keel and no refresh, so it can resolve the house only
                // from the keeper's snapshot of plans.
                var survivor = new HomesteadPlanResolver(rig.Host.Player, 0L,
                    () => rig.Host.Keeper.Snapshot.Plans, null, null);
                // HomesteadPlanner.Plan must still yield a structure feature named by the
                // drawing's id.
                return HomesteadPlanner.Plan(rig.Record, rig.World, survivor, false)
                           .OfType<StructureFeature>().Any(f => f.Name == drawn.Id)
                    ? true
                    : Say("    with the draft deleted the house is not planned");
            }));
        });

        // Checks that the tool's session state is not carried from one edit into the next.
        failures += BuildingsCheck("A NEW EDIT STARTS CLEAN (the tool's own session): the plan in hand, the " +
                                   "filter and the floors learnt on one edit are gone when the screen is opened " +
                                   "for another", () =>
        {
            return WithParityAssets(() =>
            {
                var rig = NewEditRig();
                rig.Host.Player.Learn("plan_cottage_small");
                var first = OpenHouseRoom(rig);
                first.Screen.ChoosePlanForChecks("cottage_small");
                // One cycle moves the filter from ALL to SHIPPED, so a carried-over strip state
                // would show in the second room.
                first.Screen.CyclePlanFilterForChecks();
                first.Frame();
                if (first.Screen.PlanChosenForChecks != "cottage_small")
                    return Say("    FLOOR: the plan was not chosen");

                // The second room is opened with the first passed as its fourth argument.
                var second = OpenHouseRoom(rig, null, null, first);
                second.Screen.SetToolForChecks(EditTool.Building);
                second.Frame();
                // An empty plan id means nothing is in hand; the filter must be back at ALL.
                return second.Screen.PlanChosenForChecks.Length == 0 &&
                       second.Screen.PlanFilterForChecks == "ALL"
                    ? true
                    : Say($"    a second edit starts with '{second.Screen.PlanChosenForChecks}' in hand " +
                          $"and the strip at {second.Screen.PlanFilterForChecks}");
            });
        });

        // Checks thumbnail drawing from a plan definition that is not in the library, against a
        // library name and against a structure with no blocks.
        failures += BuildingsCheck("A PLAN'S PORTRAIT IS DRAWN FROM A DEFINITION THE LIBRARY DOES NOT HOLD (the " +
                                   "definition overload of StructureThumbnail): a drafted plan's portrait is " +
                                   "drawn, the same key is cached, a library name still draws, a structure with " +
                                   "nothing to see draws nothing", () =>
        {
            var plan = KeptPlan("PORTRAIT");
            // Definition turns the kept plan into a structure definition, or gives null with the
            // reason in why; a null throws.
            var definition = PlayerPlans.Definition(plan, out var why)
                             ?? throw new InvalidOperationException(why);
            // Reset runs first, so the first draw below starts from the thumbnail's reset state
            // and the second can be compared with it.
            StructureThumbnail.Reset();
            // Each call uses a new renderer, so each count covers one draw alone.
            static int DrawnBy(Action<Widgets> draw)
            {
                var ui = new UiRenderer();
                // Beginning the frame zeroes the quad count, so only the thumbnail's own quads
                // are counted.
                ui.Begin(256, 144);
                draw(new Widgets(ui));
                return ui.QuadsQueued;
            }

            int drawn = DrawnBy(w => StructureThumbnail.Draw(w, definition, plan.Name, 40, 40, 60));
            // The same definition and name are drawn again; the check requires the same quad count
            // as the first draw.
            int cached = DrawnBy(w => StructureThumbnail.Draw(w, definition, plan.Name, 40, 40, 60));
            int library = DrawnBy(w => StructureThumbnail.Draw(w, "cottage_small", 40, 40, 60));
            // HouseDef builds a 3 by 3 by 3 definition; the check expects it to draw zero quads.
            int empty = DrawnBy(w => StructureThumbnail.Draw(w, HouseDef("empty", 3, 3, 3), "empty_house", 40, 40, 60));
            // The drafted portrait and the library portrait must each draw at least 20 quads.
            if (drawn < 20)
                return Say($"    a drafted plan's portrait drew {drawn} quads");
            if (cached != drawn)
                return Say($"    the cached portrait drew {cached} quads the second time, {drawn} the first");
            if (library < 20)
                return Say($"    a library structure's portrait drew {library} quads");
            return empty == 0 ? true : Say($"    a structure with no blocks drew {empty} quads");
        });

        // The sum of all nine check results.
        return failures;
    }

    /// <summary>
    /// The door's words for one more house on the screen's work as it stands now, or null where
    /// it may stand - what the ghost would say over it, without moving the pointer.
    /// </summary>
    private static string? PlacementReason(HomesteadScreen screen, PlacedBuilding house) =>
        HomesteadPlacement.CheckBuildingCandidate(screen.IndexForChecks, screen.WorkForChecks, house);
}
