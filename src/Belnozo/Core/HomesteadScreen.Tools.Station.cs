/*
 * Draws, explains and moves the homestead's balloon station while the edit screen is live.
 * StationDraw renders the placed balloon and its pad lamps. StationPanel lists the placement rules
 * from the host's rules and shows a form with the desk distance, world position, facing and a
 * reset action. A pointer release on land moves the station at once. StationGhost previews the
 * hovered cell and caches why it is refused until the cell, facing, plan version or context
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Audio;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

internal sealed partial class HomesteadScreen
{
    #region Balloon station

    /// <summary>The station is there from the first survey: there is no paying for it.</summary>
    partial void StationAvailable(ref bool available)
        => available = EditLive && _editRecord.Station != null;

    /// <summary>The balloon on its pad, with the pad's lamps.</summary>
    partial void StationDraw()
    {
        if (!EditLive || _editRecord.Station is not { } station)
            return;
        // The station's X and Z are relative to the founder origin, and 0.5 centres the balloon in
        // its cell; with FounderX 100 and station X 3, x is 103.5.
        float x = FounderX + station.X + 0.5f, z = FounderZ + station.Z + 0.5f;
        if (!OnScreen(x, z))
            return;
        DrawBalloon(x, z, 1f, null);
        // The lamps take the cell corner, without the 0.5.
        DrawPadLamps(FounderX + station.X, FounderZ + station.Z, null);
    }

    partial void StationPanel(EditPanel panel)
    {
        HomesteadRules rules = _edit.Host.Rules;
        BalloonStation? station = _editRecord.Station;
        float x = panel.LibX;
        GmTools.Heading(_w, x, GmTools.HeadY, 420,
            "BALLOON STATION", station == null ? "NONE" : "HIRED", null, null);
        GmTools.ListGround(_w, x, GmTools.ListY, 420, GmTools.ListH);
        string[] words =
        [
            "YOUR BALLOONIST FLIES YOU HOME FROM ANY TOWN YOU HAVE BEEN TO.",
            "ANYONE WHO STANDS AT HIS BASKET MAY FLY AWAY FROM IT; ONLY YOU MAY FLY HOME TO IT.",
            "",
            "THE STATION NEEDS LEVEL, DRY GROUND:",
            $"* {rules.StationFromDesk} FROM THE PROPERTY DESK",
            $"* {rules.StationBuildingClear} FROM BUILDINGS AND WALLS",
            $"* {rules.StationRoadClear} FROM ROADS, AND OFF YOUR FIELDS AND PIECES",
            "",
            "CLICK THE LAND TO MOVE IT THERE. MOVING IT IS FREE.",
            "IT IS MOVED AT ONCE, NOT AT DONE: UNDO AND DISCARD DO NOT MOVE IT BACK."
        ];
        float ty = GmTools.ListY + 12f;
        foreach (string line in words)
        {
            // An empty entry becomes an 8-unit gap, not a label.
            if (line.Length == 0) { ty += 8f; continue; }
            // Each line wraps at 65 characters, and each piece takes a 14-unit row.
            foreach (string part in Wrap(line, 65))
            { _w.Label(x + 14f, ty, 1, part, Rendering.Widgets.Dim); ty += 14f; }
        }

        float fx = panel.FormX, fw = panel.FormW - 10f;
        float fy = GmTools.Group(_w, fx, panel.Row, fw, "THE STATION");
        if (station != null)
        {
            // The distance is measured in record coordinates and truncated to whole blocks; an
            // offset of 3 and 4 gives 5. The double casts keep the squares from overflowing int.
            int ox = station.X - _editRecord.Desk.X, oz = station.Z - _editRecord.Desk.Z;
            fy = GmTools.ReadOnly(_w, fx, fy, fw, "FROM THE DESK", ((int)Math.Sqrt((double)ox * ox + (double)oz * oz)).ToString(), "BLOCKS");
            fy = GmTools.ReadOnly(_w, fx, fy, fw, "STANDS AT", $"{FounderX + station.X}, {FounderZ + station.Z}", "");
        }
        // Masking with 3 keeps facing in 0..3; adding 3 steps back, so 0 becomes 3, and adding 1
        // steps forward, so 3 becomes 0.
        fy = GmTools.Choice(_w, fx, fy, fw, "FACING", FacingWords(_rotation),
            () => _rotation = (_rotation + 3) & 3, () => _rotation = (_rotation + 1) & 3, "", false, false, true);
        fy = GmTools.Action(_w, fx, fy, fw, "FIRST SPOT", "PUT IT BACK", StationToTheFirstSpot, true);
        _w.Label(fx + 12f, fy + 6f, 1, "CLICK THE LAND TO MOVE THE STATION.", Rendering.Widgets.Dim);
        _w.Label(fx + 12f, fy + 20f, 1, "IT FLIES NOBODY UNTIL IT STANDS ON LEVEL GROUND.", Rendering.Widgets.Dim);
        // This leaves room for the two hint labels under the last control.
        panel.Row = fy + 40f;
    }

    partial void StationPointer(in EditPointer pointer, ref bool handled)
    {
        // Only a release on land that was not a drag moves the station. handled is left unchanged.
        if (pointer.Kind != EditPointerKind.Up || !pointer.OnLand || pointer.Dragged)
            return;
        MoveStationTo(pointer.X, pointer.Z, _rotation & 3);
    }

    /// <summary>A tried place shows itself: the balloon where it would stand and why it could not.</summary>
    partial void StationGhost()
    {
        if (!EditLive || _hover is not (int gx, int gz))
            return;
        (int X, int Z, int R, int V, double C) key = (gx, gz, _rotation & 3, _planVersion, _ctxMade);
        if (_stationGhostFor == null || _stationGhostFor.Value != key)
        { _stationReason = StationReasonFor(gx, gz); _stationGhostFor = key; }
        // The cached reason is copied to _reason on every hover frame, whether or not it was
        // recomputed.
        _reason = _stationReason;
        float x = gx + 0.5f, z = gz + 0.5f;
        // A null reason means the spot is allowed: the balloon is untinted and the edge green.
        // Otherwise it is red at 0.75 alpha and the edge uses the danger colour.
        Vector4? tint = _stationReason == null ? null : GhostRed with { W = 0.75f };
        DrawBalloon(x, z, 0.6f, tint);
        DrawPadLamps(gx, gz, tint);
        RectI pad = HomesteadPlacement.StationPad(gx, gz);
        // Adding 1 to the pad's maximum puts the edge on the far side of the last cell.
        EditEdge(pad.MinX, pad.MinZ, pad.MaxX + 1, pad.MaxZ + 1, 2f, _stationReason == null ? GhostGreen : Rendering.Widgets.DangerText);
    }
    #endregion
}
