using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Open the edit room on a settled, built home. Returns the room, placed,
    /// uncovered and sitting on the estate with the house in view.
    /// </summary>
    private static EditRoom OpenHouseRoom(EditRig rig, IPlanResolver plans = null,
        Func<HomesteadRecord, IReadOnlyList<IWildKeepOut>> strokes = null,
        EditRoom again = null)
    {
        // Reuse the renderer and widgets across openings: a second UiRenderer
        // would leak another GL buffer and texture through no fault but the
        // harness's, and the ordinary game keeps one for its whole life.
        var ui = again?.Ui ?? new UiRenderer();
        // Widgets sit on the same renderer, so a reused room keeps one set of GL resources.
        var widgets = again?.Widgets ?? new Widgets(ui);
        var room = new EditRoom
        {
            Screen = again?.Screen ?? new HomesteadScreen(widgets),
            Ui = ui,
            Widgets = widgets,
            Rig = rig,
        };
        if (again == null) room.Screen.CloseRequested += () => room.Closes++;
        else room.Screen.CloseRequested += () => room.Closes++;
        // Computed once so Extras and Arrange share the same value for the whole session.
        var extras = RigExtras(rig, plans);
        room.Screen.OpenEdit(new EditSession
        {
            Host = rig.Host,
            Id = rig.Id,
            Arrange = (revision, plan) =>
            {
                room.Arranges++;
                return HomesteadOffice.Arrange(rig.Host, rig.Id, revision, plan, extras);
            },
            Extras = extras,
            BuildStrokes = strokes ?? (_ => Array.Empty<IWildKeepOut>()),
            Settled = () => true,
            SamplePatch = (cx, cz) =>
            {
                room.PatchSamples++;
                return TerrainPatch.Sample(rig.World, cx, cz, rig.Host.Rules);
            },
        });
        // The deferred work settles first, and only then does this first
        // repaint run, so the room opens — and the camera homes on the
        // house — in its true seat rather than on a placeholder spot.
        room.Screen.EditSurveyAndWaitForChecks();
        room.Frame();
        return room;
    }

    /// <summary>
    /// Frame the whole estate, the way a drag outside the house is made: the
    /// zoom at rest. The house check then reads above it, and a tap there
    /// lands on the house itself.
    /// </summary>
    private static void WholeLand(EditRoom room)
    {
        // A zoom of 1 is the resting zoom, so the whole estate fits in view.
        room.Screen.EditViewForChecks.Zoomed(1f);
        // Repaint so the new zoom is in effect before a check projects through the view.
        room.Frame();
    }

    /// <summary>
    /// Where a house stands in the edit room, so the harness can tap it.
    /// </summary>
    private static Vector2 OnTheHouse(EditRoom room, int index, string plan)
    {
        // The index must be valid in Buildings, and the same index picks the base height below, so
        // both describe the one house.
        var b = room.Screen.WorkForChecks.Buildings[index];
        var @base = room.Screen.HouseBaseForChecks(index);
        // The +0.5 moves from a block's corner to its centre, and half the plan's height lifts the
        // point to mid-house: a plan with SizeY 6 on a base of 10 aims at height 13, so a tap
        // lands on the walls.
        return room.Screen.EditViewForChecks.Project(
            room.Rig.Record.FounderX + b.X + 0.5f, @base + StructureLibrary.Find(plan).SizeY * 0.5f,
            room.Rig.Record.FounderZ + b.Z + 0.5f);
    }
}
