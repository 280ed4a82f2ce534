/*
 * Self-checks for the balloon station and its pilots, in the partial HomesteadSelfTest class:
 * BalloonScreen and BalloonStory each pass named checks to BalloonCheck and add up what it
 * returns. The screen checks hire a balloonist through HomesteadOffice, open an edit room on the
 * rig and drive the STATION tool with clicks, raw pointer events and check hooks. They then
 * compare the filed record, its revision, the count of StationMoved events and the banner text;
 * one of these checks works on MapScreen's flight list alone. The story check stands a yard and
 * asks TravelKeeper to tell homestead pilots and balloons from a town's. The helpers at the end
 * read source text and find a second spot on the rig that the office accepts for the station.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;
using Chunk = Belnozo.World.Chunk;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The STATION tool: it is on the rail only once the land has a
    /// balloonist, and last then; a click on the land moves the
    /// station through the office - filed with the revision counted,
    /// nothing spent, the game told once - and the screen takes the
    /// new record; a spot the rules refuse puts its words on the
    /// banner and moves nothing; PUT IT BACK returns it to the first
    /// spot; the ghost's word for a spot is the office's. The map
    /// keeps the land's stops apart from the villages, and a drag
    /// moves nothing.
    /// </summary>
    private static int BalloonScreen()
    {
        // Each BalloonCheck call adds its result here, and the sum of all three checks is returned
        // at the end.
        int failures = 0;
        failures += BalloonCheck("THE STATION TOOL IS ON THE RAIL ONLY AFTER A HIRE, AND A CLICK MOVES THE STATION THROUGH THE OFFICE (HR35, HR57): " +
            "a land with no balloonist lists no STATION tool; once one is hired it is the last tool on the rail; a click on the land puts the station there - " +
            "through the office, filed with the revision counted, nothing spent, the screen taking the new revision so a DONE that follows is not stale, the game told once; " +
            "a spot the rules refuse puts its words on the banner and moves nothing; PUT IT BACK returns it to the first spot; the ghost's reason is the office's",
            () => WithParityAssets(() =>
            {
                // One rig serves both rooms below, so the hire and the moves all land on the same
                // record.
                var rig = NewEditRig(2, 0);
                var host = rig.Host;
                // The hire price is read from the rules rather than fixed, so the purse below
                // leaves exactly 11 coins whatever the price is.
                int cost = host.Rules.BalloonHire;
                var room = OpenEditRoom(4, 0, rig: rig);
                // This room is opened before any hire, so the STATION tool must be missing from
                // its rail.
                if (room.Screen.RailForChecks.Contains(EditTool.Station))
                {
                    return Say("    the STATION tool is on the rail before a balloonist is hired");
                }
                // The facet count of the screen without a station is the baseline; after the hire
                // it must grow by at least 12 to show that the station is drawn.
                int facetsBefore = room.Screen.EditFacetsForChecks;
                // The room without a station is closed before the room with one is opened on the
                // same rig.
                room.Screen.Close();

                // The purse gets the hire price plus 11, so after the hire any coin spent on a
                // move shows as a balance below 11.
                PurseOf(host, cost + 11);
                // Failures marked FLOOR mean the setup did not hold, not that the behaviour under
                // test is wrong.
                if (!HomesteadOffice.Hire(host, rig.Id).Ok)
                {
                    return Say("    FLOOR: the hire did not go through");
                }
                // The spot the hire gave is kept for PUT IT BACK and so that AnotherSpot avoids
                // it.
                BalloonStation? first = rig.Record.Station;

                var home = OpenEditRoom(4, 0, rig: rig);
                var screen = home.Screen;
                var rail = screen.RailForChecks;
                // The tool must be on the rail, it must be the last tool, and the first tool must
                // still be Prop.
                if (!rail.Contains(EditTool.Station) || rail[rail.Count - 1] != EditTool.Station || rail[0] != EditTool.Prop)
                {
                    return Say("    the rail after a hire: " + string.Join(", ", rail));
                }
                if (screen.EditFacetsForChecks < facetsBefore + 12)
                {
                    return Say($"    the station is not drawn: {screen.EditFacetsForChecks} facets against {facetsBefore} without one");
                }

                // The handler counts every StationMoved event and keeps the last record it
                // carried, so the checks can require exactly one event per filed move.
                int moves = 0;
                HomesteadRecord? heard = null;
                screen.StationMoved += rec => { moves++; heard = rec; };
                screen.SetToolForChecks(EditTool.Station);
                // AnotherSpot returns cell coordinates on the land, and the click below adds the
                // founder origin to turn them into world coordinates.
                var target = AnotherSpot(rig, first);
                if (target is null)
                {
                    return Say("    FLOOR: no other spot for the station on the rig's land");
                }
                int revBefore = rig.Record.Revision;
                home.Click(rig.Record.FounderX + target.X, rig.Record.FounderZ + target.Z);
                var moved = rig.Record.Station;
                // The move passes only with one event, a record one revision on, and the station
                // at the target; for example, revision 3 before the click must come back as 4.
                if (moves != 1 || heard == null || heard.Revision != revBefore + 1 || moved.X != target.X || moved.Z != target.Z)
                {
                    return Say($"    a click: {moves} moves, the station at {moved.X}, {moved.Z} (want {target.X}, {target.Z}), revision {rig.Record.Revision} (was {revBefore}), banner '{screen.BannerForChecks}'");
                }
                // The purse held 11 coins after the hire, so any other balance means the move cost
                // something.
                if (host.Player.Coins != 11)
                {
                    return Say($"    moving the station cost {11 - host.Player.Coins} coins");
                }
                var shown = screen.EditRecordForChecks.Station;
                // The screen's base revision must equal the filed revision, or a DONE that follows
                // would be sent against an older revision.
                if (shown == null || shown.X != target.X || screen.BaseRevisionForChecks != rig.Record.Revision)
                {
                    return Say("    the screen did not take the filed record and its revision");
                }

                // TOO NEAR: a spot 4 voxels off the desk.
                var desk = rig.Record;
                // The desk's world position is its offset plus the founder origin, and the refused
                // spot is 4 voxels from it along x.
                int tooNearX = desk.FounderX + desk.Desk.X;
                int tooNearZ = desk.FounderZ + desk.Desk.Z;
                // A refusal must return false, leave the move count at 1 and put the office's TOO
                // NEAR text on the banner.
                bool movedOnRefusal = screen.MoveStationForChecks(tooNearX + 4, tooNearZ, 0);
                if (movedOnRefusal || moves != 1 || !screen.BannerForChecks.StartsWith("TOO NEAR THE PROPERTY DESK", StringComparison.Ordinal))
                {
                    return Say($"    a spot 4 from the desk: {moves} moves, banner '{screen.BannerForChecks}'");
                }

                // The ghost's word for a spot is the office's word.
                var spot = rig.Cells.First(c =>
                    Math.Sqrt(Math.Pow(c.X - desk.Desk.X, 2) + Math.Pow(c.Z - desk.Desk.Z, 2)) >= 26
                    && (Math.Abs(c.X - first!.X) > 8 || Math.Abs(c.Z - first.Z) > 8));
                // The chosen cell is at least 26 from the desk, measured in a straight line, and
                // more than 8 off the first spot on at least one axis. First throws when no cell
                // qualifies. World converts the cell to the click position.
                var (atX, atZ) = home.World(spot);
                // A chair is placed on that cell so the ghost has an occupied spot to judge.
                screen.ChooseForChecks("pp_chair");
                home.Click(atX, atZ);
                if (screen.WorkForChecks.Props.Count != 1)
                {
                    return Say("    FLOOR: the chair was not put down");
                }
                // The ghost is asked about the exact spot where the chair stands, so its reason
                // must be the piece-on-station refusal.
                string ghost = screen.StationReasonForChecks(atX, atZ);
                if (ghost != "A PIECE STANDS ON THE BALLOON STATION")
                {
                    return Say($"    the ghost's reason at a chair: '{ghost}'");
                }
                // The office is asked directly with the screen's unsaved work plan and the desk
                // check marked as done. It must refuse with the same words the ghost gave, which
                // shows that both read the same rule.
                var outcome = HomesteadOffice.MoveStation(
                    host, rig.Id, rig.Record.Revision,
                    new BalloonStation { X = spot.X, Z = spot.Z }, screen.WorkForChecks,
                    new HomesteadOffice.PlacementExtras { DeskChecked = true });
                if (outcome.Ok || outcome.Line != ghost)
                {
                    return Say($"    the office's word at the chair: '{outcome.Line}', the ghost's: '{ghost}'");
                }

                // PUT IT BACK: the first spot, filed again.
                screen.SetToolForChecks(EditTool.Station);
                // Sending the station back to the first spot is a filed move too, so the event
                // count goes to 2 and the record returns to the hired coordinates.
                screen.StationToTheFirstSpotForChecks();
                if (moves != 2 || rig.Record.Station.X != first!.X || rig.Record.Station.Z != first.Z)
                {
                    return Say($"    PUT IT BACK: {moves} moves, the station at {rig.Record.Station?.X}, {rig.Record.Station?.Z} (want {first.X}, {first.Z})");
                }

                // DONE: one settlement, one close, the chair in the
                // plan and the station where it was put back.
                screen.DoneForChecks();
                // DONE must settle once and close once, keep the chair in the filed plan, and
                // leave the station where PUT IT BACK put it.
                if (home.Arranges != 1 || home.Closes != 1 || rig.Record.Plan.Props.Count != 1 || rig.Record.Station.X != first.X)
                {
                    return Say($"    DONE: {home.Arranges} settlements, {home.Closes} closes, banner '{screen.BannerForChecks}'");
                }
                return true;
            }));

        // This check builds its own MapScreen with no rig, so it looks only at how the flight list
        // splits destinations between the land and the villages.
        failures += BalloonCheck("THE MAP'S FLIGHT LIST SEPARATES THE LAND'S STOPS FROM THE VILLAGES (HR57): a destination that is one of the owner's stops is the land's - drawn at its basket, never taken for the village marker beside it, picked by the same rule - and one the world does not list as a stop stays a village; a stop that is not a destination is not offered",
            () =>
            {
                var screen = new MapScreen(new Widgets(new UiRenderer()));
                // Each stop is a world x and z, the line shown on the map, and the land's name.
                // OTHERHOLM is not among the destinations below, so it must not be offered.
                screen.HomesteadStops = () => new[]
                {
                    (500, 600, "SAVEHOLM (YOUR LAND)", "SAVEHOLM"),
                    (900, 900, "OTHERHOLM (YOUR LAND)", "OTHERHOLM"),
                };
                // Only the destination at 500, 600 matches a stop, so the list must hold exactly
                // one land stop and its Home must be SAVEHOLM.
                screen.OpenForTravel(new[] { (1000, 2000, "THORNFIELD"), (500, 600, "SAVEHOLM (YOUR LAND)"), (3000, 4000, "ALDER") },
                    10, 100, stopAt: (500, 600));
                var stops = screen.LandStopsForChecks;
                if (stops.Count != 1 || stops[0].X != 500 || stops[0].Z != 600 || stops[0].Home != "SAVEHOLM")
                {
                    return Say("    the land's stops: " + string.Join(" | ", stops.Select(s => s.Line)));
                }
                // The screen is reopened with the land's basket at 60, 70, to test how a point
                // near it is matched.
                screen.HomesteadStops = () => new[] { (60, 70, "SAVEHOLM (YOUR LAND)", "SAVEHOLM") };
                screen.OpenForTravel(new[] { (1000, 2000, "THORNFIELD"), (60, 70, "SAVEHOLM (YOUR LAND)") }, 10, 100);
                // At 62, 72, two voxels off the basket on each axis, no village may be found,
                // because the destination there belongs to the land.
                if (screen.NearestVillageForChecks(62, 72) != null)
                {
                    return Say("    a village marker beside the land's basket was matched to the land's stop");
                }
                // A point two voxels off THORNFIELD must still find that village, which shows that
                // the land's rule above did not hide real villages.
                if (screen.NearestVillageForChecks(1002, 2002)?.Name != "THORNFIELD")
                {
                    return Say("    the village marker was not matched to its destination");
                }
                // With no stop source at all, the same destination at 60, 70 must be treated as a
                // village, and no land stops are listed.
                screen.HomesteadStops = null;
                screen.OpenForTravel(new[] { (60, 70, "SAVEHOLM (YOUR LAND)") }, 10, 100);
                if (screen.LandStopsForChecks.Count != 0 || screen.NearestVillageForChecks(60, 70) == null)
                {
                    return Say("    a destination was a land's stop with no stops given");
                }
                return true;
            });

        // This check feeds both the screen's general input arms and the tool's own pointer arm,
        // and requires that only a plain Up moves the station.
        failures += BalloonCheck("A DRAG TURNS THE VIEW AND MOVES NOTHING (HR35, HR57; review B1, X1): on the STATION tool a press " +
            "that is dragged past the slop - the player turning the view - is not a click: through the screen's own input arms the " +
            "station stays where it stands, no revision is counted and nobody is told; and the tool's own pointer arm takes an Up " +
            "that was not dragged and refuses one that was",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig();
                // The purse is exactly the hire price, because this check tests movement and not
                // money.
                PurseOf(rig.Host, rig.Host.Rules.BalloonHire);
                if (!HomesteadOffice.Hire(rig.Host, rig.Id).Ok)
                {
                    return Say("    FLOOR: the hire did not go through");
                }
                BalloonStation? first = rig.Record.Station;
                var home = OpenEditRoom(4, 0, rig: rig);
                var screen = home.Screen;
                int moves = 0;
                screen.StationMoved += _ => moves++;
                screen.SetToolForChecks(EditTool.Station);
                var target = AnotherSpot(rig, first);
                if (target is null)
                {
                    return Say("    FLOOR: no other spot for the station on the rig's land");
                }
                // The target's world position is used both for the press and for the direct
                // pointer calls.
                int wx = rig.Record.FounderX + target.X, wz = rig.Record.FounderZ + target.Z;
                int revBefore = rig.Record.Revision;

                // A press that moved past the slop is no click.
                var press = home.At(wx, wz);
                // The release point is 40 units to the right of the press, which the check's own
                // description counts as a drag past the slop.
                var away = press + new Vector2(40, 0);
                // The pointer moves onto the press point before going down, so the Down lands on
                // the target spot and not on an earlier position.
                screen.OnPointerMove(press);
                screen.OnPointerDown(press);
                screen.OnPointerMove(away);
                screen.OnPointerUp(away);
                // One frame runs before the checks, so any reaction the screen has to the Up is in
                // place when the counts are read.
                home.Frame();
                // A drag must not fire the event, count a revision or move the station from the
                // first spot.
                if (moves != 0 || rig.Record.Revision != revBefore || rig.Record.Station.X != first!.X || rig.Record.Station.Z != first.Z)
                {
                    return Say($"    a drag: {moves} moves, the station at {rig.Record.Station?.X}, {rig.Record.Station?.Z} (was {first.X}, {first.Z}), revision {rig.Record.Revision} (was {revBefore})");
                }

                // The tool's own arm: an Up that was not dragged is
                // the click, one that was is not.
                screen.StationPointerForChecks(EditPointerKind.Up, wx, wz, true);
                // The Up above is flagged as dragged, so it must leave the station, the revision
                // and the count as they were.
                if (moves != 0 || rig.Record.Revision != revBefore || rig.Record.Station.X != first.X)
                {
                    return Say("    an Up that was dragged moved the station: the tool takes a drag for a click");
                }
                // Down and Move that are not dragged still do nothing; only an Up files a move.
                screen.StationPointerForChecks(EditPointerKind.Down, wx, wz, false);
                screen.StationPointerForChecks(EditPointerKind.Move, wx, wz, false);
                if (moves != 0 || rig.Record.Revision != revBefore)
                {
                    return Say("    a Down or a Move moved the station: only a click's Up does");
                }
                screen.StationPointerForChecks(EditPointerKind.Up, wx, wz, false);
                // A plain Up must move the station once, count one revision and put it on the
                // target. When the condition holds, Say is not evaluated; otherwise its message is
                // printed and its result is returned.
                return moves == 1 && rig.Record.Revision == revBefore + 1 && rig.Record.Station.X == target.X && rig.Record.Station.Z == target.Z
                    || Say($"    a plain Up: {moves} moves, the station at {rig.Record.Station?.X}, {rig.Record.Station?.Z} (want {target.X}, {target.Z})");
            }));
        return failures;
    }

    /// <summary>The distance between two points across the ground, height ignored, kept in float.</summary>
    private static float FlatApart(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>
    /// FLY HOME STILL PICKS A TOWN'S PILOT, NEVER A LAND'S: with a
    /// homestead's balloonist ten voxels from the captain and a
    /// town's three hundred away, the nearest pilot the story reads
    /// is the town's, and with only the homestead's about there is
    /// none to read. A homestead's pilot is still a pilot, but never
    /// a village pilot; a homestead's balloon is never a town's.
    /// </summary>
    private static int BalloonStory()
    {
        // Every check's result is added here and returned.
        int f = 0;
        f += BalloonCheck("FLY HOME STILL PICKS A TOWN'S PILOT (HR57, the story filter): with a homestead's balloonist ten voxels " +
            "from the captain and a town's three hundred away, the nearest pilot the story reads is the TOWN's; with only a homestead's " +
            "about there is none to read; a homestead's pilot is still a pilot (the dialogue offers passage) but never a village pilot, and a homestead's balloon is never a town's",
            () => WithParityAssets(() =>
            {
                // Seed 4 fixes the yard that is generated; its Cell gives the base coordinates the
                // distances below start from.
                var yard = NewYard(seed: 4);
                var (baseX, baseZ) = yard.Cell;
                // The captain stands 10 voxels east of the base. FlatApart ignores the height of
                // 100, so only x and z count.
                var captain = new Vector3(baseX + 10, 100f, baseZ);
                // Updating from the yard's near point must stand exactly one pilot, the
                // homestead's balloonist.
                yard.Update(yard.Near);
                if (yard.Pilots.Count != 1)
                {
                    return Say("    FLOOR: the homestead's pilot was not stood");
                }
                var homestead = yard.Pilots[0];
                // A town's balloonist three hundred away, with the
                // yard's other villagers after the two pilots.
                var village = new Villager(null, "balloonist", "Thornfield Balloonist", "Thornfield",
                    (baseX + 300, baseZ), new Vector3(baseX + 300.5f, 70, baseZ + 0.5f), MathF.PI, "balloonist");
                // The homestead's pilot comes first and the town's second, followed by the yard's
                // other villagers. The reference filter keeps the homestead pilot from appearing
                // twice.
                var all = new List<Villager> { homestead, village };
                all.AddRange(yard.Villagers.Where(v => !ReferenceEquals(v, homestead)));
                // The town's feet are about 290.5 voxels from the captain (300.5 minus 10 along x,
                // 0.5 along z), so the homestead's pilot should be nearer.
                if (FlatApart(homestead.Feet, captain) > FlatApart(village.Feet, captain))
                {
                    return Say("    FLOOR: the homestead's pilot is not the nearer");
                }
                // The nearest village pilot must skip the nearer homestead pilot and return the
                // town's, even though that one is farther.
                var nearest = TravelKeeper.NearestVillagePilot(all, v => FlatApart(v.Feet, captain));
                if (nearest != village)
                {
                    return Say("    the nearest pilot the story reads is " + (nearest?.Name ?? "nobody") + ", want the town's");
                }
                // A list holding only the homestead's pilot must give null.
                if (TravelKeeper.NearestVillagePilot(new[] { homestead }, v => FlatApart(v.Feet, captain)) != null)
                {
                    return Say("    a homestead's pilot alone was taken for the way home");
                }
                // An empty list must also give null, whatever the distance function returns.
                if (TravelKeeper.NearestVillagePilot(Array.Empty<Villager>(), v => 0f) != null)
                {
                    return Say("    nobody is somebody");
                }
                // A homestead's pilot is still a pilot, but never a
                // village pilot.
                if (!TravelKeeper.IsPilot(homestead) || !TravelKeeper.IsPilot(village))
                {
                    return Say("    a balloonist is not a pilot");
                }
                // The homestead test must hold only for the homestead's pilot, and the village
                // test below only for the town's, even though both are pilots.
                if (!TravelKeeper.IsHomesteadPilot(homestead) || TravelKeeper.IsHomesteadPilot(village))
                {
                    return Say("    the pilots are not told apart");
                }
                if (TravelKeeper.IsVillagePilot(homestead) || !TravelKeeper.IsVillagePilot(village))
                {
                    return Say("    the town's pilot is not the only village pilot");
                }
                // Single throws unless the yard holds exactly one balloon, which is the
                // homestead's.
                var homeBalloon = yard.Balloons.Single();
                // A second balloon is placed at the town pilot's spot 300 away. Place may return
                // null, which the check below counts as a failure.
                var villageBalloon = yard.Vehicles.Place(VehicleKind.Balloon, new Vector3(baseX + 300, 70, baseZ), 0f, true);
                return TravelKeeper.IsHomesteadBalloon(homeBalloon) && villageBalloon != null && !TravelKeeper.IsHomesteadBalloon(villageBalloon)
                    || Say("    the balloons are not told apart");
            }));
        return f;
    }

    /// <summary>
    /// Removes every run from two slashes to the end of its line but keeps the newline, so the line
    /// layout stays the same; block comments are left in place.
    /// </summary>
    private static string CodeOnly(string source) => System.Text.RegularExpressions.Regex.Replace(source, "//[^\\n]*", "");

    /// <summary>
    /// The file is read from the Belnozo.Server folder next to the source root's parent. CRLF is
    /// turned into LF so that needles containing newlines match whatever line endings the file has.
    /// </summary>
    private static string ServerSource(string file) => File.ReadAllText(Path.GetFullPath(Path.Combine(SourceRoot(), "..", "Belnozo.Server", file))).Replace("\r\n", "\n");

    /// <summary>Occurrences of a text, counted without overlap.</summary>
    private static int Occurrences(string text, string needle)
    {
        // Each search starts after the end of the last match, so matches never overlap; for
        // example, "aa" is counted twice in "aaaa", not three times.
        int n = 0;
        for (int i = text.IndexOf(needle, StringComparison.Ordinal); i >= 0; i = text.IndexOf(needle, i + needle.Length, StringComparison.Ordinal))
        {
            n++;
        }
        return n;
    }

    /// <summary>The code of the first method or block led by a marker, brace to brace, through strings (verbatim, interpolated or not) and character literals.</summary>
    private static string MethodBody(string code, string marker)
    {
        // Only the first occurrence of the marker is used, and if the marker is missing the result
        // is empty.
        int at = code.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0)
        {
            return "";
        }
        // The block starts at the first brace after the marker, so the marker may be a signature
        // that has parameters between it and the brace.
        int open = code.IndexOf('{', at + marker.Length);
        if (open < 0)
        {
            return "";
        }
        // Depth starts at 0 and the loop begins on the opening brace, which raises it to 1 at
        // once.
        int depth = 0;
        for (int i = open; i < code.Length; i++)
        {
            char c = code[i];
            if (c == '"')
            {
                // A string is verbatim when its quote follows @, $@ or @$. Only regular strings
                // use backslash escapes, and only verbatim strings double the quote.
                bool verbatim = i > 0 && code[i - 1] == '@' || (i > 1 && code[i - 1] == '$' && code[i - 2] == '@') || (i > 1 && code[i - 1] == '@' && code[i - 2] == '$');
                i++;
                while (i < code.Length)
                {
                    // A backslash skips the escaped character too, so \" does not end a regular
                    // string.
                    if (code[i] == '\\' && !verbatim)
                    {
                        i += 2;
                        continue;
                    }
                    if (code[i] == '"')
                    {
                        // In a verbatim string a doubled quote stands for one quote and does not
                        // end the string.
                        if (verbatim && i + 1 < code.Length && code[i + 1] == '"')
                        {
                            i += 2;
                            continue;
                        }
                        // This break stops at the closing quote, and the outer loop's step then
                        // moves past it.
                        break;
                    }
                    i++;
                }
            }
            else if (c == '\'')
            {
                // A character literal is skipped to its closing quote, and a backslash skips the
                // next character, so '\'' and '{' do not change the depth.
                i++;
                while (i < code.Length && code[i] != '\'')
                {
                    if (code[i] == '\\')
                    {
                        i++;
                    }
                    i++;
                }
            }
            else if (c == '{')
            {
                depth++;
            }
            else if (c == '}' && --depth == 0)
            {
                // The slice runs from the marker through the matching closing brace, so it
                // includes the marker and its signature.
                return code[at..(i + 1)];
            }
        }
        // If the braces never balance, the result is empty, the same as when the marker is not
        // found.
        return "";
    }

    /// <summary>A station spot on the rig's land the office takes, other than <paramref name="first"/>: the free cell
    /// nearest the desk that is more than eight off the first and that CheckStation passes; null when there is none.</summary>
    private static BalloonStation? AnotherSpot(EditRig rig, BalloonStation? first)
    {
        // The index is built from the office's placement for this host and record, with null as
        // the third argument, against the filed plan.
        var record = rig.Record;
        var index = HomesteadPlacement.IndexOf(HomesteadOffice.PlacementFor(rig.Host, record, null), record.Plan);
        // Cells are tried in the order rig.Cells gives them, and the first one accepted is
        // returned.
        foreach (var (x, z) in rig.Cells)
        {
            // A cell within 8 of the first spot on both axes is skipped, so the spot returned is
            // more than 8 off on at least one axis.
            if (first != null && Math.Abs(x - first.X) <= 8 && Math.Abs(z - first.Z) <= 8)
                continue;
            // CheckStation returns null when it accepts a spot. The new spot takes the first
            // spot's rotation, or 0 when there is no first spot.
            if (HomesteadPlacement.CheckStation(index, record.Plan, x, z) == null)
                return new BalloonStation { X = x, Z = z, Rotation = first?.Rotation ?? 0 };
        }
        // Null tells the callers to fail with a FLOOR message.
        return null;
    }
}
