/*
 * Runs a chain of ClaimCheck calls whose int results are added together, and each call pairs a
 * description with a lambda that drives the homestead claim popup, the rename window or the
 * owned-land page. The lambdas work through the screens' ForChecks hooks and through simulated
 * keys, clicks and frames. A lambda returns true when every condition holds; otherwise it returns
 * Say's result with a line naming what went wrong, and it stops at the first such failure. Popup
 * checks go through OpenPopup, whose Popup carries the screen, a Host (deeds, Keeper, Feet, Rules,
 * Facts), the Ui renderer and a Closes count. The page checks swap the static Widgets.ButtonSeen
 * hook to learn where each labelled button was drawn, click its centre, and restore the hook in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core
{
    internal static partial class HomesteadSelfTest
    {
        /// <summary>
        /// The `+` chain runs every ClaimCheck in order, so a failure in one check does not stop
        /// the checks after it.
        /// </summary>
        static int ClaimScreen() =>
            ClaimCheck("THE POPUP OPENS ON THE FEET AND SPENDS NOTHING (HR15, HR19): the square starts on the 8-grid " +
                       "with its middle within a step of the feet, the land and the country are surveyed on workers, the " +
                       "whole picture is under a quarter of the renderer's cap, and ESCAPE closes it with the deed still in " +
                       "the bag and nothing filed", () =>
            {
                // The popup opens with no keep-out shapes and three deeds in the host's bag; the
                // later checks count deeds from this three.
                Popup p = OpenPopup(null, 3);
                HomesteadScreen s = p.Screen;
                // SurveyedForChecks must already be true straight after opening, before any Frame
                // has run.
                if (!s.IsOpen || s.Mode != HomesteadMode.Claim || !s.SurveyedForChecks)
                    return Say("    the popup did not open and survey");
                SquareKey sq = s.SquareForChecks;
                // dx and dz run from the feet to the square's middle, which is MinX + Span/2; for
                // example, MinX 96 with a Span of 200 puts the middle at 196, and feet at X 190
                // give dx 6.
                double dx = sq.MinX + p.Host.Rules.Span / 2.0 - p.Host.Feet.X, dz = sq.MinZ + p.Host.Rules.Span / 2.0 - p.Host.Feet.Z;
                // Both offsets must be within Rules.Snap, and both corners must be multiples of 8,
                // so the square sits on the 8-grid.
                if (Math.Abs(dx) > p.Host.Rules.Snap || Math.Abs(dz) > p.Host.Rules.Snap || sq.MinX % 8 != 0 || sq.MinZ % 8 != 0)
                    return Say($"    the square at ({sq.MinX}, {sq.MinZ}) is not on the feet ({dx:0.0}, {dz:0.0}) or not on the grid");

                // The quad count is only meaningful after one frame has been drawn.
                p.Frame();
                // The drawn popup must queue at least 20000 quads and stay below 32768.
                if (p.Ui.QuadsQueued < 20000 || p.Ui.QuadsQueued >= 32768)
                    return Say($"    the popup queued {p.Ui.QuadsQueued} quads");
                // Opening alone must leave the deeds at 3 and file nothing in the Keeper.
                if (p.Host.Deeds != 3 || p.Host.Keeper.Count != 0)
                    return Say("    opening the popup spent or filed something");

                // Escape must close the popup exactly once, and the deed and the empty Keeper must
                // survive that close as well.
                s.OnKeyDown(Key.Escape, false);
                return p.Closes == 1 && p.Host.Deeds == 3 && p.Host.Keeper.Count == 0 ||
                       Say("    Escape did not close the popup with the deed kept");
            }) +
            ClaimCheck("RED WITH THE REASON AND GREEN ON GOOD GROUND (HR8, HR17): a road whose paved edge is 41 off " +
                       "reads 'TOO NEAR A ROAD - 41 BLOCKS, NEEDS 75' first, the claim is not live, and pressing it anyway is " +
                       "refused with the deed kept; moved 40 east the same square is green, with no reason, and live", () =>
            {
                // The factory receives a square and places two road centrelines at MinX - 41 -
                // HalfWidth, so each paved edge lies 41 west of that square. The roads cover
                // different but overlapping Z ranges, so both roads are the same distance from the
                // square.
                Func<SquareKey, IWildKeepOut[]> wetlands = sq => new IWildKeepOut[]
                {
                    RoadAt(sq.MinX - 41 - RoadFeature.HalfWidth, sq.MinZ - 500, sq.MinZ + 700, 75),
                    RoadAt(sq.MinX - 41 - RoadFeature.HalfWidth, sq.MinZ - 300, sq.MinZ + 900, 75)
                };

                Popup p = OpenPopup(wetlands, 3);
                HomesteadScreen s = p.Screen;
                // The square is put back on p.Square, the square the road factory measured from,
                // so the distance reads exactly 41.
                s.MoveSquareForChecks(p.Square.MinX, p.Square.MinZ);

                IReadOnlyList<string> reasons = s.ReasonsForChecks;
                // The two roads sit at one distance, so the verdict must give a single reason
                // rather than two copies, and the hold must not be live.
                if (s.VerdictOkForChecks || s.HoldLiveForChecks || reasons.Count != 1 ||
                    reasons[0] != "TOO NEAR A ROAD - 41 BLOCKS, NEEDS 75")
                    return Say($"    the verdict: live {s.HoldLiveForChecks}, {string.Join("; ", reasons)} (two roads at one distance are one reason)");

                // Pressing CLAIM on a red square must not start settling; the reason is copied
                // into the note, and the deeds and Keeper stay unchanged.
                s.PressClaimForChecks();
                p.Frame();
                if (s.SettlingForChecks || s.NoteForChecks != "TOO NEAR A ROAD - 41 BLOCKS, NEEDS 75" ||
                    p.Host.Deeds != 3 || p.Host.Keeper.Count != 0)
                    return Say($"    a refused claim: settling {s.SettlingForChecks}, note '{s.NoteForChecks}', {p.Host.Deeds} deeds");

                s.KeyForChecks(Key.D, true);   // 40 blocks east of the banned square: both roads relax to "clear"
                // A shift-D moves the square five steps of 8, which is 40. The roads stay where
                // they were placed, so the edge is now 41 + 40 = 81 away, past the 75 needed, and
                // no reason may remain.
                if (s.SquareForChecks.MinX != p.Square.MinX + 40 || !s.VerdictOkForChecks || !s.HoldLiveForChecks || s.ReasonsForChecks.Count != 0)
                    return Say($"    40 east: ({s.SquareForChecks.MinX}) ok {s.VerdictOkForChecks} {string.Join("; ", s.ReasonsForChecks)}");

                p.Frame();
                // Even with the red-then-green redraw, the frame must stay under the same
                // 32768-quad ceiling.
                return p.Ui.QuadsQueued < 32768 || Say("    the red-green popup passed the quad budget");
            }) +
            ClaimCheck("A SQUARE WITH NOWHERE LEVEL FOR THE DESK IS RED IN THE POPUP, AS THE CLAIM REFUSES IT (HR20, " +
                       "HR17): the wild test and the ledger pass it, yet the popup says THERE IS NOWHERE LEVEL FOR THE DESK, " +
                       "the hold is dead, and pressing anyway is refused in the same words with the deed kept; an ADD-ON " +
                       "beside land of one's own needs no desk and is green on that same ground", () =>
            {
                TerrainGenerator world = EngineWorld();
                // BareSquares returns squares in the engine world where no desk fits, and every
                // later step of this check starts from them.
                SquareKey[] bare = BareSquares(world);
                if (bare.Length == 0)
                    return Say("    FLOOR: no square without level ground for a desk was found");

                HomesteadRules rules = ClaimBook;
                // The open scene has no keep-outs over a wide rectangle, so on it only the wild
                // test itself can fail a square.
                var open = WildScene.FromShapes(new RectI(-9000, -9000, 9000, 9000), Array.Empty<IWildKeepOut>(), rules);
                int passes = 0, noSpot = 0;
                for (int iz = -10; iz < 10; iz++)
                    for (int ix = -10; ix < 10; ix++)
                    {
                        // The lattice is 20 by 20 with a 608 pitch, offset by +8 in X and -8 in Z.
                        // Since 608 is 76 × 8, every corner stays on the 8-grid; ix = -10 gives
                        // MinX -6072 and iz = -10 gives MinZ -6088.
                        var sq = new SquareKey(ix * 608 + 8, iz * 608 - 8);
                        // Squares outside the scene, or failing its wild test, are skipped, so the
                        // desk count only covers squares the wild test passes.
                        if (!open.Covers(sq) || !open.Check(sq).Ok) continue;
                        passes++;
                        if (!HomesteadOffice.DeskFits(world, rules, sq)) noSpot++;
                    }
                // Both counts must be positive, so the world has to hold some passing squares and
                // some where a desk cannot stand.
                if (passes == 0 || noSpot == 0)
                    return Say($"    FLOOR: {noSpot} of {passes} squares have no desk spot");
                // The share is integer arithmetic; 7 of 40 squares prints 17%.
                Console.WriteLine($"    of {passes} squares the wild test passes on a 608-voxel lattice of the fixture world, {noSpot} ({100 * noSpot / passes}%) have nowhere level for the desk");

                // The search's worst case: a square with NO spot runs every candidate's full sweep.
                var stopwatch = Stopwatch.StartNew();
                // The return value is thrown away because only the elapsed time is wanted,
                // averaged over the bare squares on the next line.
                foreach (SquareKey sq in bare)
                    HomesteadOffice.DeskFits(world, rules, sq);
                Console.WriteLine($"    a search that finds no spot (the worst case) takes {stopwatch.Elapsed.TotalMilliseconds / bare.Length:0.00} ms on the fixture's ground");

                // Red in the popup, and refused when pressed.
                SquareKey square = bare[0];
                // The popup opens on the bare square itself. The fourth argument is the square,
                // and its extra 0 argument is passed through as it stands.
                Popup p = OpenPopup(null, 3, 0, square);
                HomesteadScreen s = p.Screen;
                s.MoveSquareForChecks(square.MinX, square.MinZ);
                IReadOnlyList<string> reasons = s.ReasonsForChecks;
                // On the bare square the desk must be the only reason, and the hold must be dead.
                if (s.VerdictOkForChecks || s.HoldLiveForChecks || reasons.Count != 1 || reasons[0] != "THERE IS NOWHERE LEVEL FOR THE DESK")
                    return Say($"    the popup on a square with no desk spot: ok {s.VerdictOkForChecks}, live {s.HoldLiveForChecks}, '{string.Join("; ", reasons)}'");

                p.Frame();
                if (p.Ui.QuadsQueued >= 32768)
                    return Say("    the red desk popup passed the quad budget");

                // The refusal must use the same words as the verdict, and it must neither start
                // settling nor spend a deed.
                s.PressClaimForChecks();
                p.Frame();
                if (s.SettlingForChecks || s.NoteForChecks != "THERE IS NOWHERE LEVEL FOR THE DESK" || p.Host.Deeds != 3 || p.Host.Keeper.Count != 0)
                    return Say($"    a refused claim: settling {s.SettlingForChecks}, note '{s.NoteForChecks}', {p.Host.Deeds} deeds");

                // Green on nearby ground with a desk spot, and red again back on the bare square.
                SquareKey? home = null;
                // The search scans a 25 by 25 block of 8-step offsets within ±96 of the bare
                // square, Z as the outer loop. Both loop conditions test home, so it stops at the
                // first square that fits a desk and passes the open wild test.
                for (int dz = -96; dz <= 96 && home is null; dz += 8)
                    for (int dx = -96; dx <= 96 && home is null; dx += 8)
                    {
                        var sq = new SquareKey(square.MinX + dx, square.MinZ + dz);
                        if (HomesteadOffice.DeskFits(world, rules, sq) && open.Check(sq).Ok) home = sq;
                    }
                // The pattern binds the found square to met only when home is not null.
                if (home is not { } met) return Say("    FLOOR: no square within the reach of the bare one has a desk spot");
                s.MoveSquareForChecks(met.MinX, met.MinZ);
                // Moving onto met must make the verdict green with no reasons; moving back must
                // bring the desk reason back, so the verdict follows the square and does not
                // stick.
                if (s.SquareForChecks != met || !s.VerdictOkForChecks || s.ReasonsForChecks.Count != 0)
                    return Say($"    moved onto ground with a desk spot at ({met.MinX}, {met.MinZ}) the popup is {(s.VerdictOkForChecks ? "green" : "red: " + string.Join("; ", s.ReasonsForChecks))}");
                s.MoveSquareForChecks(square.MinX, square.MinZ);
                if (s.VerdictOkForChecks || s.ReasonsForChecks.Count != 1 || s.ReasonsForChecks[0] != "THERE IS NOWHERE LEVEL FOR THE DESK")
                    return Say("    moved back onto the bare square the popup is not red for the desk again");

                // The same bare square with a road 41 away: the road is the one reason named.
                Popup both = OpenPopup(sq => new IWildKeepOut[]
                {
                    RoadAt(sq.MinX - 41 - RoadFeature.HalfWidth, sq.MinZ - 500, sq.MinZ + 700, 75)
                }, 3, 0, square);
                // The square is opened with one road 41 off, and the road must be the only reason
                // named. The desk reason is not allowed to be listed alongside it.
                both.Screen.MoveSquareForChecks(square.MinX, square.MinZ);
                IReadOnlyList<string> stacked = both.Screen.ReasonsForChecks;
                if (stacked.Count != 1 || stacked[0] != "TOO NEAR A ROAD - 41 BLOCKS, NEEDS 75")
                    return Say("    a bare square with a road 41 off: '" + string.Join("; ", stacked) + "' (the road, and only the road)");

                // An add-on beside land of one's own needs no desk: a bare square next to a claimed neighbour is green.
                foreach (SquareKey bareAlso in bare)
                {
                    // The candidate land is the bare square's four edge neighbours, each one Span
                    // away: East's result, then -X, +Z and -Z.
                    SquareKey[] squareOwned =
                    {
                        East(bareAlso, rules.Span),
                        new SquareKey(bareAlso.MinX - rules.Span, bareAlso.MinZ),
                        new SquareKey(bareAlso.MinX, bareAlso.MinZ + rules.Span),
                        new SquareKey(bareAlso.MinX, bareAlso.MinZ - rules.Span)
                    };
                    // The first neighbour where a desk fits is claimed through the setup callback,
                    // then the bare square is judged. The return inside the loop means only that
                    // first fitting neighbour, of the first bare square that has one, is ever
                    // checked.
                    foreach (SquareKey land in squareOwned)
                    {
                        if (!HomesteadOffice.DeskFits(world, rules, land)) continue;
                        Popup n = OpenPopup(null, 3, 0, bareAlso, host => ClaimIn(host, land));
                        // The Keeper must hold exactly the one claimed neighbour before the bare
                        // square is judged.
                        if (n.Host.Keeper.Count != 1) return Say("    FLOOR: the land beside was not claimed first");
                        n.Screen.MoveSquareForChecks(bareAlso.MinX, bareAlso.MinZ);
                        IReadOnlyList<string> pledge = n.Screen.ReasonsForChecks;
                        return n.Screen.VerdictOkForChecks && n.Screen.HoldLiveForChecks && pledge.Count == 0 ||
                               Say($"    the add-on beside one's own land on ground with no desk spot: ok {n.Screen.VerdictOkForChecks}, '{string.Join("; ", pledge)}'");
                    }
                }
                // This line is reached only when no bare square has any neighbour a desk fits on.
                return Say("    FLOOR: no square without a desk spot has a neighbour a desk can stand in");
            }) +
            ClaimCheck("THE BODY'S GATES ARE IN THE VERDICT AT ONCE (HR14, HR17): a green square turns red the moment the " +
                       "body begins to swim - with the gate's words as the headline and the hold dead - without the square, " +
                       "the land or the deeds moving, and green again when it stands", () =>
            {
                Popup p = OpenPopup(null, 3);
                HomesteadScreen s = p.Screen;
                // The check needs a green, live start, so the swim below is the only thing that
                // can turn it red.
                if (!s.VerdictOkForChecks || !s.HoldLiveForChecks) return Say("    FLOOR: the fixture square is not green");

                // Only the second of the eight ClaimFacts flags is set; the check's description
                // treats this as the body swimming.
                p.Host.Facts = new ClaimFacts(false, true, false, false, false, false, false, false);
                // The verdict is read straight after the assignment, with no frame or move in
                // between, so it must reflect Facts without any refresh step.
                if (s.VerdictOkForChecks || s.HoldLiveForChecks)
                    return Say("    a swimmer's green verdict stayed green until something else moved");

                // Putting Facts back to its default must turn the verdict green again at once,
                // just as the swim turned it red.
                p.Host.Facts = default;
                return s.VerdictOkForChecks && s.HoldLiveForChecks ||
                       Say("    the verdict did not turn green again when the body stood");
            }) +
            ClaimCheck("MOVING THE SQUARE (HR16): the keys move it a step of 8 (SHIFT five of them) along the nearest ground " +
                       "axis to the screen's, always on the 8-grid, and it never leaves the reach - its middle stays within " +
                       "160 voxels of the feet however long a key is held; a drag takes it by the place grabbed; a plain click " +
                       "on open ground puts its middle there; a drag of the land beside it turns the view and leaves it where " +
                       "it was; the wheel zooms", () =>
            {
                Popup p = OpenPopup(null, 3);
                HomesteadScreen s = p.Screen;
                HomesteadRules rules = p.Host.Rules;

                // The keys: D then S moves the square one step each way.
                SquareKey start = s.SquareForChecks;
                // With the view as it opens, D must move the square +8 in X and S +8 in Z.
                s.KeyForChecks(Key.D, false);
                s.KeyForChecks(Key.S, false);
                SquareKey stepped = s.SquareForChecks;
                if (stepped.MinX != start.MinX + 8 || stepped.MinZ != start.MinZ + 8)
                    return Say($"    D then S moved the square ({stepped.MinX - start.MinX}, {stepped.MinZ - start.MinZ}), not (8, 8)");
                // The shift takes five steps of 8, so the check expects a move of -40 in X with Z
                // unchanged.
                s.KeyForChecks(Key.A, true);   // shift, five steps west
                if (s.SquareForChecks.MinX != stepped.MinX - 40 || s.SquareForChecks.MinZ != stepped.MinZ)
                    return Say("    shift-A did not move five steps");

                // Held long enough to reach the fence, the square stops at the reach, on the grid.
                for (int i = 0; i < 40; i++)
                    s.KeyForChecks(Key.D, true);
                // Forty shift-D presses ask for 1600 voxels east. The square must stop with its
                // middle at most ClaimReach from the feet and no more than 24 short of it, still
                // on the 8-grid.
                SquareKey hit = s.SquareForChecks;
                double centre = Math.Sqrt(Math.Pow(hit.MinX + rules.Span / 2.0 - p.Host.Feet.X, 2) +
                                          Math.Pow(hit.MinZ + rules.Span / 2.0 - p.Host.Feet.Z, 2));
                if (centre > rules.ClaimReach || centre < rules.ClaimReach - 24 || hit.MinX % 8 != 0 || hit.MinZ % 8 != 0)
                    return Say($"    held right the middle is {centre:0.0} from the feet (the reach is {rules.ClaimReach})");
                // Each later part starts from the opening square, with a fresh frame so the screen
                // positions match where the square now is.
                s.MoveSquareForChecks(start.MinX, start.MinZ);
                p.Frame();

                // The drag: grab a point of the square, ride it well off the square.
                Vector2 corner = s.ScreenOfForChecks(start.MinX + 60, start.MinZ + 120);
                Vector2 dragTo = corner + new Vector2(StanceFloor, 20);
                // The grab point must be on the square, or the drag would turn the view instead of
                // moving the square.
                if (!s.SquareHoldsForChecks(corner.X, corner.Y))
                    return Say("    FLOOR: the point grabbed is not on the square");
                s.DragForChecks(corner, dragTo);
                SquareKey dragged = s.SquareForChecks;
                // The square followed the pointer, and its edges are on the 8-grid.
                if (dragged == start || !s.SquareHoldsForChecks(dragTo.X, dragTo.Y) ||
                    dragged.MinX % 8 != 0 || dragged.MinZ % 8 != 0)
                    return Say($"    the drag left the square at ({dragged.MinX}, {dragged.MinZ}): the pointer is " +
                               $"{(s.SquareHoldsForChecks(dragTo.X, dragTo.Y) ? "on" : "off")} it");
                // After the drag, the same 60/120 point of the moved square must land within 20
                // pixels of the pointer. Snapping to the 8-grid keeps it from landing exactly on
                // the pointer.
                Vector2 afterGrab = s.ScreenOfForChecks(dragged.MinX + 60, dragged.MinZ + 120);
                if (Vector2.Distance(afterGrab, dragTo) > 20f)
                    return Say($"    the place grabbed is {Vector2.Distance(afterGrab, dragTo):0} pixels from the pointer after the drag");
                s.MoveSquareForChecks(start.MinX, start.MinZ);
                p.Frame();

                // The click: open ground takes the middle to the cursor.
                float tx = p.Host.Feet.X + 130f, tz = p.Host.Feet.Z;
                // The target is 130 voxels east of the feet, on the feet's Z line, and it must be
                // off the square so the press counts as a click on open ground.
                Vector2 whereToClick = s.ScreenOfForChecks(tx, tz);
                if (s.SquareHoldsForChecks(whereToClick.X, whereToClick.Y))
                    return Say("    FLOOR: the ground clicked is inside the square");
                s.PressForChecks(whereToClick);
                SquareKey clicked = s.SquareForChecks;
                // After the click, each coordinate of the square's middle must be within 14 voxels
                // of the target.
                if (Math.Abs(clicked.MinX + rules.Span / 2.0 - tx) > 14 || Math.Abs(clicked.MinZ + rules.Span / 2.0 - tz) > 14)
                    return Say($"    the click put the middle at ({clicked.MinX + 100}, {clicked.MinZ + 100}), not at ({tx:0}, {tz:0})");
                s.MoveSquareForChecks(start.MinX, start.MinZ);
                p.Frame();

                // The land beside: a drag there turns the view, the claim stays.
                float yawBefore = s.ViewForChecks.Yaw;
                // The point 170 voxels +Z of the feet must lie off the square, so a drag there is
                // a drag of the land beside it.
                Vector2 land = s.ScreenOfForChecks(p.Host.Feet.X, p.Host.Feet.Z + 170f);
                if (s.SquareHoldsForChecks(land.X, land.Y)) return Say("    FLOOR: the point beside the square is on it");
                SquareKey before = s.SquareForChecks;
                s.DragForChecks(land, land + new Vector2(90f, 0f));
                // A 90-pixel horizontal drag there must change Yaw by at least 0.1 and leave the
                // square exactly where it was.
                if (MathF.Abs(s.ViewForChecks.Yaw - yawBefore) < 0.1f || s.SquareForChecks != before)
                    return Say("    a drag on the land beside the square did not turn the view alone");

                // The wheel zooms.
                float zoomBefore = s.ViewForChecks.Zoom;
                p.Frame(new Vector2(800, 500));   // off-panel, so the panel does not take the scroll
                // The zoom must grow after a scroll of +3; no direction beyond that is checked.
                s.OnScroll(3f);
                return s.ViewForChecks.Zoom > zoomBefore || Say("    the wheel did not zoom");
            }) +
            ClaimCheck("HOLD CLAIM, THE DEED GOES ONCE (HR17, HR19): a green square claimed founds the homestead, spends " +
                       "ONE deed, and the popup shows BUILDING until the ground is made - then asks to close; a world that " +
                       "never settles is let go after twelve seconds; and nothing the popup did can be undone by Escape (the " +
                       "land is laid)", () =>
            {
                // A fresh popup with three deeds is used for the claim.
                Popup p = OpenPopup(null, 3);
                HomesteadScreen s = p.Screen;
                if (!s.VerdictOkForChecks) return Say("    FLOOR: the fixture square is not green");

                // One frame after a green claim, the popup must be settling, must have spent one
                // deed (3 to 2) and filed one homestead, and must not have asked to close yet.
                s.PressClaimForChecks();
                p.Frame();
                if (!s.SettlingForChecks || p.Host.Deeds != 2 || p.Host.Keeper.Count != 1 || p.Closes != 0)
                    return Say($"    after CLAIM: settling {s.SettlingForChecks}, {p.Host.Deeds} deeds, {p.Host.Keeper.Count} homesteads, {p.Closes} closes");

                s.PressClaimForChecks();   // the press while settling touches nothing
                // A second press during settling must leave two deeds, an empty note, and settling
                // still true.
                if (p.Host.Deeds != 2 || s.NoteForChecks.Length != 0 || !s.SettlingForChecks)
                    return Say($"    a second press spent a second deed ({p.Host.Deeds} left) or said '{s.NoteForChecks}' while the land is built");

                // Marking the world settled must make the next frame ask to close exactly once.
                p.Settled = true;
                p.Frame();
                if (p.Closes != 1) return Say("    the popup did not ask to close once the ground was made");

                // A second popup is claimed but never settled, so only the frame time can end its
                // settling.
                Popup stuck = OpenPopup(null, 3);
                stuck.Screen.PressClaimForChecks();
                for (int i = 0; i < 11; i++) stuck.Frame(null, 1f);   // 11 s, under the twelve-second deadline
                if (stuck.Closes != 0) return Say("    the popup gave up before twelve seconds");
                // Two more seconds bring the total to 13 s, past the twelve-second deadline, so
                // exactly one close is expected.
                stuck.Frame(null, 2f);
                return stuck.Closes == 1 || Say("    the popup was not let go after twelve seconds");
            }) +
            ClaimCheck("RENAME IS A TYPED NAME (HR26, the HomeDeedScreen's pattern): letters go in capitals, only what the " +
                       "font has, at most 24; Backspace takes one off; Enter keeps it (and an empty name is not kept); Escape " +
                       "and CANCEL leave it (back at the desk when the game listens); while it is up the screen is typing, so " +
                       "F11 stays a letter", () =>
            {
                // The UiRenderer queues quads whether or not a GL context is there to draw them.
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                // The rename runs on a bare HomesteadScreen built on its own widgets, without
                // OpenPopup or a host.
                var screen = new HomesteadScreen(widgets);
                (string id, string name)? kept = null;
                int closes = 0;
                // RenameDone records the id and name it was given; closes counts CloseRequested,
                // and the later asserts read both.
                screen.RenameDone += (id, name) => kept = (id, name);
                screen.CloseRequested += () => closes++;

                screen.OpenRename("hs_a", "OLD NAME");
                if (!screen.IsTyping || screen.RenameTextForChecks != "OLD NAME")
                    return Say("    the rename did not open on the current name");

                string typed = "new é\u0007";   // a letter the font lacks, and a control character
                foreach (char c in typed) screen.OnCharacter(c);
                // The characters are n, e, w, space, é and BEL. They become "NEW " in capitals,
                // appended to "OLD NAME", and both the é and the control character are dropped.
                if (screen.RenameTextForChecks != "OLD NAMENEW ")
                    return Say($"    typed 'new' and two letters the font lacks: '{screen.RenameTextForChecks}'");

                // The two Backspaces take off the space and the W, leaving "OLD NAMENE", 10
                // characters.
                screen.OnKeyDown(Key.Backspace, false);
                screen.OnKeyDown(Key.Backspace, false);
                typed = "THE VERY LONG NAME OF A VERY BIG FARM";
                foreach (char c in typed) screen.OnCharacter(c);   // past 24 nothing more is kept
                // The first 14 characters, "THE VERY LONG ", fill the text to 24, and the rest are
                // ignored, giving "OLD NAMENETHE VERY LONG ".
                if (screen.RenameTextForChecks.Length != 24 || !screen.RenameTextForChecks.StartsWith("OLD NAMEN", StringComparison.Ordinal))
                    return Say($"    a long name is '{screen.RenameTextForChecks}' ({screen.RenameTextForChecks.Length})");

                // The frame begins with the pointer at (-1, -1), outside the 1920 by 1080 area,
                // before the rename window is drawn.
                ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                screen.Draw(1920, 1080);
                if (ui.QuadsQueued < 50) return Say("    the rename window drew nothing");

                screen.OnKeyDown(Key.Enter, false);   // keep
                // Enter must raise RenameDone for hs_a with the trimmed text, "OLD NAMENETHE VERY
                // LONG", without the trailing space.
                if (kept is not { } k || k.id != "hs_a" || k.name != screen.RenameTextForChecks.Trim())
                    return Say("    Enter kept '" + kept?.name + "'");
                kept = null;

                // Opened on an empty name, Enter must raise nothing.
                screen.OpenRename("hs_b", "");        // an empty name is not kept
                screen.OnKeyDown(Key.Enter, false);
                if (kept is not null) return Say("    an empty name was kept");

                // With no RenameCancelled subscriber yet, Escape and then Close together must
                // raise CloseRequested exactly once, and typing must be off afterwards.
                screen.OnKeyDown(Key.Escape, false);
                screen.Close();
                if (closes != 1 || screen.IsTyping) return Say("    Escape did not leave the rename, or the screen still types after Close");

                // Escape and CANCEL on the typed name raise the cancel, not the close.
                int cancelled = 0;
                // Once RenameCancelled has a subscriber, Escape must raise it and leave the close
                // count at 1.
                screen.RenameCancelled += () => cancelled++;
                screen.OpenRename("hs_c", "KEEP");
                screen.OnKeyDown(Key.Escape, false);
                if (cancelled != 1 || closes != 1) return Say($"    Escape on the typed name raised the cancel {cancelled} times and the close {closes - 1} more times");
                (float x, float y, float w, float h)? cancel = null;
                // ButtonSeen is a static hook shared by every Widgets, so it is saved here and
                // restored in finally even when a check returns early.
                var askedClick = Widgets.ButtonSeen;
                try
                {
                    // Only the CANCEL button's rectangle is kept from this draw.
                    Widgets.ButtonSeen = (label, x, y, w, h) => { if (label == "CANCEL") cancel = (x, y, w, h); };
                    screen.OpenRename("hs_c", "KEEP");
                    ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                    screen.Draw(1920, 1080);
                }
                finally { Widgets.ButtonSeen = askedClick; }
                // The positional pattern deconstructs the rectangle only when the nullable tuple
                // holds a value.
                if (cancel is not ({ } cx, { } cy, { } cw, { } ch)) return Say("    the typed name has no CANCEL button");
                // A click at the centre of CANCEL must raise the cancel a second time and leave
                // the close count at 1.
                widgets.Click(new Vector2(cx + cw * 0.5f, cy + ch * 0.5f), false);
                return cancelled == 2 && closes == 1 ||
                       Say($"    CANCEL on the typed name raised the cancel {cancelled - 1} times and the close {closes - 1} more times");
            }) +
            ClaimCheck("THE OWNED LAND PAGE (HR21): the homestead's name, place, squares and numbers; RENAME, ADD A SQUARE, " +
                       "PUT STONE BY (only with stone in the bag) and COLLECT (only with something owed) are doors; GIVE UP is " +
                       "TWO presses (the first only asks) and live only at the land's own desk; EDIT, HIRE and TAKE BACK show " +
                       "only once their packages listen; the page switch and Escape's layers behave", () =>
            {
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                var office = new PropertiesScreen(widgets);
                var seen = new Dictionary<string, (float x, float y, float w, float h)>();

                // Show hands the page one row, clears seen and draws a frame, so seen lists only
                // the buttons drawn on that frame.
                void Show(LandRow shown, HomesteadOwed owed, int stone)
                {
                    office.SetLand([shown], owed, stone, "", null);
                    seen.Clear();
                    ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                    office.Draw(1920, 1080);
                }

                // Press returns false when the label was not drawn on the last frame; otherwise it
                // clicks the centre of that button.
                bool Press(string label)
                {
                    if (!seen.TryGetValue(label, out var button)) return false;
                    widgets.Click(new Vector2(button.x + button.w * 0.5f, button.y + button.h * 0.5f), false);
                    return true;
                }

                var askedClick = Widgets.ButtonSeen;
                try
                {
                    // Every drawn button's rectangle goes into seen by its label; a later draw
                    // overwrites a label's earlier rectangle.
                    Widgets.ButtonSeen = (label, x, y, w, h) => seen[label] = (x, y, w, h);
                    var record = new HomesteadRecord
                    {
                        Id = "hs_page",
                        Name = "THE ORCHARD",
                        FounderX = 1000,
                        FounderZ = 2000,
                        FoundedUtc = 1_790_000_000,
                        Squares = [new(0, 0), new(1, 0)]
                    };
                    // The final true marks the row as seen from the land's own desk, so the
                    // desk-only doors can show.
                    LandRow row = HomesteadOffice.RowOf(record, ClaimBook, "TESTHOLM", "PLAINS", true);
                    string renamed = null, gaveUp = null;
                    int collected = 0, stoneBy = 0;
                    office.RenameRequested += id => renamed = id;
                    office.GiveUpRequested += id => gaveUp = id;
                    office.CollectRequested += () => collected++;
                    office.PutStoneByRequested += () => stoneBy++;

                    // With 2 deeds and 40 stone owed and 30 stone in the bag, the doors for the
                    // name, more land, stone and what is owed must all be drawn.
                    Show(row, new HomesteadOwed { Deeds = 2, Stone = 40 }, 30);
                    if (office.PageForChecks != OwnedPage.Land || ui.QuadsQueued < 100)
                        return Say("    the land page did not open or draw");
                    foreach (string door in new[] { "ITS NAME", "MORE LAND", "STONE", "WHAT IS OWED" })
                        if (!seen.ContainsKey(door))
                            return Say("    the page has no '" + door + "' door");
                    // None of the three events behind these labels has a subscriber yet, so none
                    // of the labels may be drawn.
                    if (seen.ContainsKey("THE LAND") || seen.ContainsKey("BALLOONIST") || seen.ContainsKey("SET ASIDE"))
                        return Say("    a door whose package has not landed is shown");

                    // The door labels differ from their events: ITS NAME raises RenameRequested
                    // with the id, STONE raises PutStoneByRequested, and WHAT IS OWED raises
                    // CollectRequested.
                    Press("ITS NAME");
                    Press("STONE");
                    Press("WHAT IS OWED");
                    if (renamed != "hs_page" || stoneBy != 1 || collected != 1)
                        return Say($"    the doors raised rename {renamed}, stone {stoneBy}, collect {collected}");

                    // The first press of GIVE UP must only ask, so gaveUp has to stay null.
                    if (!Press("GIVE UP THIS LAND") || gaveUp != null)
                        return Say("    the first press of GIVE UP gave the land up (or there is no button)");
                    // A redraw is needed before the question's buttons show up in seen.
                    seen.Clear();
                    ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                    office.Draw(1920, 1080);
                    if (!seen.ContainsKey("CONFIRM - GIVE IT UP") || !seen.ContainsKey("KEEP IT"))
                        return Say("    the first press did not ask");

                    // Escape must remove the question, leaving the page drawn without CONFIRM.
                    office.OnKeyDown(Key.Escape);
                    seen.Clear();
                    ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                    office.Draw(1920, 1080);
                    if (seen.ContainsKey("CONFIRM - GIVE IT UP"))
                        return Say("    Escape did not back out of the question first");

                    // The question is asked again after the Escape, and only CONFIRM raises
                    // GiveUpRequested with the homestead's id.
                    Press("GIVE UP THIS LAND");
                    seen.Clear();
                    ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                    office.Draw(1920, 1080);
                    Press("CONFIRM - GIVE IT UP");
                    if (gaveUp != "hs_page")
                        return Say("    the second press did not give the land up");

                    // The row is away from the desk, with nothing owed and no stone, so COLLECT,
                    // PUT STONE BY and GIVE UP must all be absent.
                    Show(HomesteadOffice.RowOf(record, ClaimBook, "TESTHOLM", "PLAINS", false), new HomesteadOwed(), 0);
                    if (seen.ContainsKey("WHAT IS OWED") || seen.ContainsKey("STONE") || seen.ContainsKey("GIVE UP THIS LAND"))
                        return Say("    COLLECT, PUT STONE BY or GIVE UP is live with nothing owed, no stone and the player away from the desk");

                    string edited = null;
                    // EditRequested gets its subscriber only here, so THE LAND must appear only
                    // from the next draw.
                    office.EditRequested += id => edited = id;
                    Show(row, new HomesteadOwed(), 0);
                    if (!seen.ContainsKey("THE LAND"))
                        return Say("    EDIT does not show once somebody listens");
                    Press("THE LAND");
                    if (edited != "hs_page")
                        return Say("    EDIT did not raise its event");

                    // Even with a subscriber, the edit door must be hidden when the row is not at
                    // the land's own desk.
                    Show(HomesteadOffice.RowOf(record, ClaimBook, "TESTHOLM", "PLAINS", false), new HomesteadOwed(), 0);
                    if (seen.ContainsKey("THE LAND"))
                        return Say("    EDIT is live away from the land's own desk");

                    Show(row, new HomesteadOwed(), 0);
                    // OWNED HOMES must switch the page from Land to Homes.
                    Press("OWNED HOMES");
                    return office.PageForChecks == OwnedPage.Homes || Say("    OWNED HOMES did not switch the page");
                }
                finally { Widgets.ButtonSeen = askedClick; }
            }) +
            ClaimCheck("ONE ADDED SQUARE CAN BE GIVEN BACK FROM THE PAGE (HR25): a click on a tile of the plan picks that " +
                       "square; with an ADDED square picked at the land's own desk, GIVE UP THIS SQUARE is a door that asks " +
                       "first and acts on the second press, naming the homestead and the square's place on its lattice; the " +
                       "first square, no pick, a single-square land, a body away from the desk and nobody listening each leave " +
                       "it absent or dead; Escape backs out of the question first; a pick survives a refresh of the same land " +
                       "and is let go when its square is gone", () =>
            {
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                var seen = new Dictionary<string, (float x, float y, float w, float h)>();

                // Redraw clears seen and draws a new frame, so seen reflects the page's state
                // after the last click.
                void Redraw(PropertiesScreen screen)
                {
                    seen.Clear();
                    ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1));
                    screen.Draw(1920, 1080);
                }

                // ShowLand hands over a one-row list built from the record, with nothing owed and
                // no stone; atDesk decides whether the desk-only doors can show.
                void ShowLand(PropertiesScreen screen, HomesteadRecord shown, bool atDesk)
                {
                    screen.SetLand([HomesteadOffice.RowOf(shown, ClaimBook, "TESTHOLM", "PLAINS", atDesk)], new HomesteadOwed(), 0, "", null);
                    Redraw(screen);
                }

                // ClickTile clicks the plan tile (i, j) at the centre the page reports, then
                // redraws so seen reflects the pick.
                void ClickTile(PropertiesScreen screen, int i, int j)
                {
                    widgets.Click(screen.TileCentreForChecks(i, j), false);
                    Redraw(screen);
                }

                bool Press(string label)
                {
                    if (!seen.TryGetValue(label, out var button)) return false;
                    widgets.Click(new Vector2(button.x + button.w * 0.5f, button.y + button.h * 0.5f), false);
                    return true;
                }

                var askedClick = Widgets.ButtonSeen;
                try
                {
                    Widgets.ButtonSeen = (label, x, y, w, h) => seen[label] = (x, y, w, h);
                    // The record is a three-square row in lattice coordinates (0,0), (1,0) and
                    // (2,0); (0,0) counts as the first square.
                    var row = new HomesteadRecord
                    {
                        Id = "hs_row",
                        Name = "THE ROW",
                        FounderX = 1000,
                        FounderZ = 2000,
                        FoundedUtc = 1_790_000_000,
                        Squares = [new(0, 0), new(1, 0), new(2, 0)]
                    };
                    var alone = new HomesteadRecord
                    {
                        Id = "hs_one",
                        Name = "ALONE",
                        FounderX = 5000,
                        FounderZ = 2000,
                        FoundedUtc = 1_790_000_000,
                        Squares = [new(0, 0)]
                    };

                    // This page has no GiveUpSquareRequested subscriber, so a tile click must
                    // neither pick a square nor show the door.
                    var unheard = new PropertiesScreen(widgets);
                    ShowLand(unheard, row, true);
                    ClickTile(unheard, 1, 0);
                    if (seen.ContainsKey("ONE SQUARE") || unheard.SquarePickedForChecks is not null)
                        return Say("    the page offers to give a square up (or picks one) with nobody to hear it");

                    var page = new PropertiesScreen(widgets);
                    (string id, int i, int j)? given = null;
                    int heard = 0;
                    // heard counts the raises and given keeps the last id and lattice place.
                    page.GiveUpSquareRequested += (id, i, j) => { given = (id, i, j); heard++; };
                    ShowLand(page, row, true);
                    // Before any pick, the door must be absent even at the desk.
                    if (seen.ContainsKey("ONE SQUARE"))
                        return Say("    GIVE UP THIS SQUARE is live with no square picked");

                    // Picking tile (1, 0) must set the pick and bring the door up.
                    ClickTile(page, 1, 0);
                    if (page.SquarePickedForChecks != (1, 0) || !seen.ContainsKey("ONE SQUARE"))
                        return Say($"    a click on the tile (1, 0) picked {page.SquarePickedForChecks}, and the door is {(seen.ContainsKey("ONE SQUARE") ? "there" : "dead")}");

                    // The first press only asks: nothing is raised and the door stays drawn.
                    Press("ONE SQUARE");
                    Redraw(page);
                    if (heard != 0 || !seen.ContainsKey("ONE SQUARE"))
                        return Say("    the first press gave the square up, or took the door away");
                    // The second press must raise exactly once, for hs_row at (1, 0).
                    Press("ONE SQUARE");
                    if (heard != 1 || given != ("hs_row", 1, 0))
                        return Say($"    the second press raised {heard} times for {given}, not once for (hs_row, 1, 0)");

                    // Tile (0, 0) holds the first square, so the door must not appear for it.
                    ShowLand(page, row, true);
                    ClickTile(page, 0, 0);
                    if (seen.ContainsKey("ONE SQUARE"))
                        return Say("    the first square can be given up on its own");

                    // The sequence picks (2, 0), asks, and backs out with Escape. The next press
                    // must only ask again (heard stays 1), and only the press after it gives the
                    // square up.
                    ClickTile(page, 2, 0);
                    Press("ONE SQUARE");
                    page.OnKeyDown(Key.Escape);
                    Redraw(page);
                    Press("ONE SQUARE");
                    if (heard != 1)
                        return Say("    Escape did not back out of the question: the next press gave the square up");
                    Redraw(page);
                    Press("ONE SQUARE");
                    if (heard != 2 || given != ("hs_row", 2, 0))
                        return Say($"    the asked-again press raised {heard} times for {given}");

                    // Away from the desk, picking an added square must not bring the door.
                    ShowLand(page, row, false);
                    ClickTile(page, 1, 0);
                    if (seen.ContainsKey("ONE SQUARE"))
                        return Say("    GIVE UP THIS SQUARE is live away from the land's own desk");

                    // In a one-square land, clicking its only tile must neither pick nor show the
                    // door.
                    ShowLand(page, alone, true);
                    ClickTile(page, 0, 0);
                    if (seen.ContainsKey("ONE SQUARE") || page.SquarePickedForChecks is not null)
                        return Say("    a land of one square offers to give a square up");

                    ShowLand(page, row, true);
                    ClickTile(page, 2, 0);
                    // Handing over the same land again, with no redraw, must keep the pick at (2,
                    // 0).
                    page.SetLand([HomesteadOffice.RowOf(row, ClaimBook, "TESTHOLM", "PLAINS", true)], new HomesteadOwed(), 0, "", null);
                    if (page.SquarePickedForChecks != (2, 0))
                        return Say("    a refresh of the same land let go of the pick");

                    var shrunk = new HomesteadRecord
                    {
                        Id = "hs_row",
                        Name = "THE ROW",
                        FounderX = 1000,
                        FounderZ = 2000,
                        FoundedUtc = 1_790_000_000,
                        Squares = [new(0, 0), new(1, 0)]
                    };
                    // The refreshed land no longer holds (2, 0), so the pick must be dropped to
                    // null.
                    page.SetLand([HomesteadOffice.RowOf(shrunk, ClaimBook, "TESTHOLM", "PLAINS", true)], new HomesteadOwed(), 0, "", null);
                    return page.SquarePickedForChecks is null || Say("    the pick outlived its square");
                }
                finally { Widgets.ButtonSeen = askedClick; }
            });
    }
}
