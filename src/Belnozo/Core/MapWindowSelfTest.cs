/*
 * Exercises the map window on one country built by MapShot.Scene, shared by every check and opened
 * afresh in a mode for each. Opened draws the names pass once so the stops have screen positions.
 * It then turns the first surveyed village into world coordinates and the screen point of its
 * stop. Clicks, drags and right clicks are fed straight to the map's pointer handlers, and the
 * results are read from the TravelPicked event, Picking and PlayerMarker. The goods filter is
 * checked on its own as a static rule.
 */
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The map window, on the map shots' country (<see cref="MapShot.Scene"/>: a pitch with villages
/// and places round them, drawn by the screen's own names pass): a stop is flown to with a click
/// when the purse pays the fare and never when it does not, a drag pans and picks nothing, a right
/// click marks a village and a second takes the mark away, and the goods filter's rule.
/// </summary>
public static class MapWindowSelfTest
{
    public const string Section = "Map window";

    private const int Width = 1920, Height = 1080;

    public static int Run()
    {
        // Built once, since every check but the filter needs the same country.
        var scene = MapShot.Scene.Build();
        // Without a country none of the map checks can run. That is reported as one failure, and
        // the checks are skipped.
        if (scene == null)
        {
            Console.WriteLine("  FAIL  FLOOR: no country with villages and places to show was found round the origin");
            return 1;
        }
        var failures = 0;
        // Each lambda hands the shared scene to its check so it fits Check's parameterless
        // signature.
        failures += Check("A STOP IS FLOWN TO WITH A CLICK WHEN THE PURSE PAYS: a click on a stop's mark flies there (the stop's place and name) and puts the stops away; with a purse short of the fare the click flies nowhere and the map keeps picking", () => Fly(scene));
        failures += Check("A DRAG PANS AND PICKS NOTHING: pressed on a stop, moved past the drag and let go, the map flies nowhere and is still picking", () => Drag(scene));
        failures += Check("A RIGHT CLICK MARKS THE VILLAGE UNDER IT: the mark stands on that village, and a second right click there takes it away", () => Mark(scene));
        failures += Check("THE GOODS FILTER: with nothing filtered every place shows, found or not; with a filter only a found place yielding one of its goods shows", Filter);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // An exception fails only that check, with its type and message printed before the FAIL
        // line.
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>The map opened in a mode and its names drawn once, so the marks stand where the
    /// player sees them; with the first village in world coordinates and where its stop is drawn.</summary>
    private static (MapScreen Map, (int X, int Z, string Name) Town, Vector2? At) Opened(MapShot.Scene scene, string mode)
    {
        var (map, camera, widgets, renderer) = scene.Open(Width, Height, mode);
        renderer.Begin(Width, Height);
        // The frame starts with the pointer at (-1, -1), off the 1920×1080 canvas.
        widgets.BeginFrame(new Vector2(-1f, -1f));
        map.DrawNames(Width, Height, camera);
        var survey = scene.Survey;
        var (vx, vz, _, name) = survey.Villages[0];
        // The survey holds villages by grid cell. World position is origin plus cell times stride,
        // so with origin 100, cell 3 and stride 16 the village stands at 148.
        var town = (survey.OriginX + vx * survey.Stride, survey.OriginZ + vz * survey.Stride, name);
        // Null when that village's stop was not drawn on this canvas. Each check then fails with
        // its own message.
        return (map, town, map.PickCentreForChecks(town.Item1, town.Item2));
    }

    private static bool Fly(MapShot.Scene scene)
    {
        var (map, town, at) = Opened(scene, "picking");
        if (at is not { } mark) return Say($"    the stop at {town.X},{town.Z} is not drawn");
        var picked = new List<(int X, int Z, string Name)>();
        map.TravelPicked += (x, z, name) => picked.Add((x, z, name));
        // A click is a press and a release at one point, with no move between them.
        map.OnPointerDown(mark);
        map.OnPointerUp(mark);
        if (picked.Count != 1 || picked[0] != town) return Say($"    the click flew to {string.Join(", ", picked)}, not {town}");
        if (map.Picking) return Say("    the map is still picking after the flight");

        var (poor, _, poorAt) = Opened(scene, "pickingpoor");
        var flown = 0;
        poor.TravelPicked += (_, _, _) => flown++;
        // Assumes the stop is drawn in the poor mode as it was in the picking mode. A null here
        // throws, and Check turns that into a failure.
        poor.OnPointerDown(poorAt!.Value);
        poor.OnPointerUp(poorAt.Value);
        if (flown != 0 || !poor.Picking) return Say($"    a purse short of the fare flew {flown} time(s), picking {poor.Picking}");
        return true;
    }

    private static bool Drag(MapShot.Scene scene)
    {
        var (map, town, at) = Opened(scene, "picking");
        if (at is not { } mark) return Say($"    the stop at {town.X},{town.Z} is not drawn");
        var flown = 0;
        map.TravelPicked += (_, _, _) => flown++;
        map.OnPointerDown(mark);
        // The release comes back onto the mark, so only the 40 px move in between can tell the map
        // this was a drag.
        map.OnPointerMove(mark + new Vector2(40f, 0f));
        map.OnPointerUp(mark);
        if (flown != 0 || !map.Picking) return Say($"    a drag flew {flown} time(s), picking {map.Picking}");
        return true;
    }

    private static bool Mark(MapShot.Scene scene)
    {
        var (map, town, at) = Opened(scene, "picking");
        if (at is not { } mark) return Say($"    the village at {town.X},{town.Z} is not drawn");
        // Cleared first so the first right click sets a mark rather than toggling off one left by
        // the scene.
        map.PlayerMarker = null;
        map.OnPointerRightDown(mark);
        map.OnPointerRightUp(mark);
        if (map.PlayerMarker != (town.X, town.Z)) return Say($"    the mark stands at {map.PlayerMarker}, not {town.X},{town.Z}");
        map.OnPointerRightDown(mark);
        map.OnPointerRightUp(mark);
        if (map.PlayerMarker != null) return Say($"    the second right click left the mark at {map.PlayerMarker}");
        return true;
    }

    private static bool Filter()
    {
        var none = new HashSet<MapGood>();
        var iron = new HashSet<MapGood> { MapGood.Iron };
        // The arguments are the filter, whether the place was found, and its goods. An empty
        // filter passes a place never found with no goods, as well as a found place yielding wood.
        if (!MapScreen.PassesFilter(none, false, []) || !MapScreen.PassesFilter(none, true, [MapGood.Wood]))
            return Say("    with nothing filtered a place is hidden");
        if (!MapScreen.PassesFilter(iron, true, [MapGood.Wood, MapGood.Iron])) return Say("    a found place yielding iron is hidden by the iron filter");
        // The filter hides a place never found, even one yielding iron.
        if (MapScreen.PassesFilter(iron, false, [MapGood.Iron])) return Say("    a place never found shows under the iron filter");
        if (MapScreen.PassesFilter(iron, true, [MapGood.Wood])) return Say("    a found place yielding no iron shows under the iron filter");
        return true;
    }
}
