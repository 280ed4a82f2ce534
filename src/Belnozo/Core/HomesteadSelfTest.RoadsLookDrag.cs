using System.Collections.Immutable;
using System.Numerics;
using Belnozo.World;
using Belnozo.World.Homesteads;
namespace Belnozo.Core;

/// <summary>Homestead thread self-test.</summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>The top-left cell of the <paramref name="width"/> x <paramref name="depth"/>
    /// footprint whose every cell is ground the palette could stand on, picked so its centre lies
    /// nearest the <paramref name="fromX"/>/<paramref name="fromZ"/> goal (the desk by default).
    /// When <paramref name="clear"/>, the footprint keeps off the homestead's edges and a margin
    /// around the desk.</summary>
    private static (int X, int Z) RoadsDryRect(EditRig rig, int width, int depth,
        int fromX = int.MinValue, int fromZ = int.MinValue,
        int? atX = null, bool clear = false)
    {
        var standable = HomesteadPlacement.StandableOn(rig.World);
        var rec = rig.Record;
        // Summed-area table over the 200 x 200 homestead grid, padded by one row and column so the
        // sums need no bounds checks; each entry counts the unstandable cells above and left of
        // it.
        var sums = new int[201, 201];
        for (var z = 0; z < 200; z++)
            for (var x = 0; x < 200; x++)
                sums[z + 1, x + 1] = sums[z, x + 1] + sums[z + 1, x] - sums[z, x]
                    + (standable(rec.FounderX + x, rec.FounderZ + z) ? 0 : 1);
        // Counts unstandable cells in the footprint at (x0, z0) using four lookups; for example, a
        // 3 x 2 footprint reads sums at rows z0 and z0+2 and columns x0 and x0+3.
        int Wet(int x0, int z0) =>
            sums[z0 + depth, x0 + width] - sums[z0, x0 + width]
            - sums[z0 + depth, x0] + sums[z0, x0];
        var goalX = fromX == int.MinValue ? rec.Desk.X : fromX;
        var goalZ = fromZ == int.MinValue ? rec.Desk.Z : fromZ;
        (int X, int Z)? best = null;
        var bestDistance = long.MaxValue;
        // The scan steps by two on both axes. A given atX pins the column, because the 200 step
        // leaves the loop after one pass.
        for (var z0 = 0; z0 + depth <= 200; z0 += 2)
            for (var x0 = atX ?? 0; x0 + width <= 200; x0 += atX.HasValue ? 200 : 2)
            {
                if (Wet(x0, z0) > 0) continue;
                // Keeps 10 cells off every edge and keeps at least 12 cells between the footprint
                // and the desk's 7 x 7 box around Desk.X and Desk.Z.
                if (clear && (x0 < 10 || z0 < 10 || x0 + width > 190 || z0 + depth > 190
                    || (x0 - 12 <= rec.Desk.X + 3 && x0 + width + 12 >= rec.Desk.X - 3
                        && z0 - 12 <= rec.Desk.Z + 3 && z0 + depth + 12 >= rec.Desk.Z - 3)))
                    continue;
                var dx = x0 + width / 2 - goalX;
                var dz = z0 + depth / 2 - goalZ;
                // Squared distance is computed in long so the products cannot overflow; ties keep
                // the footprint found first.
                var d = (long)dx * dx + (long)dz * dz;
                if (d >= bestDistance) continue;
                best = (x0, z0);
                bestDistance = d;
            }
        return best ?? throw new InvalidOperationException(
            $"no dry {width} x {depth} stretch in the rig's homestead");
    }

    /// <summary>Centre the edit view over a homestead cell.</summary>
    private static void RoadsLook(EditRoom room, int x, int z)
    {
        var gx = room.Rig.Record.FounderX + x;
        var gz = room.Rig.Record.FounderZ + z;
        // The height is the ground height scaled by 1.5, which centres the view a little above the
        // cell.
        room.Screen.EditViewForChecks.SetCentre(new Vector3(gx, room.Screen.GroundForChecks(gx, gz) * 1.5f, gz));
        room.Frame(dt: 0.016f);
    }

    /// <summary>A road drag: press on the first cell, move through each joint after, and
    /// release on the last.</summary>
    private static void RoadsDrag(EditRoom room, params (int X, int Z)[] cells)
    {
        var screen = room.Screen;
        screen.OnPointerMove(room.At(cells[0].X, cells[0].Z));
        // The move comes before the press so the press lands on a hovered cell.
        screen.OnPointerDown(room.At(cells[0].X, cells[0].Z));
        room.Frame(dt: 0.016f);
        for (var i = 1; i < cells.Length; i++)
        {
            screen.OnPointerMove(room.At(cells[i].X, cells[i].Z));
            room.Frame(dt: 0.016f);
        }
        screen.OnPointerUp(room.At(cells[^1].X, cells[^1].Z));
        room.Frame(dt: 0.016f);
    }

    /// <summary>The stroke's runs re-expressed relative to the founder, in canonical form.</summary>
    private static List<CellRun> RoadsRel(EditRoom room, params (int X, int Z)[] strokeCells)
    {
        var runs = new List<CellRun>();
        for (var i = 1; i < strokeCells.Length; i++)
            runs.AddRange(HomesteadRoads.Stroke(strokeCells[i - 1], strokeCells[i],
                room.Screen.RoadBrushForChecks));
        // A single cell still gives a stroke, drawn from the cell to itself.
        if (strokeCells.Length == 1)
            runs.AddRange(HomesteadRoads.Stroke(strokeCells[0], strokeCells[0], room.Screen.RoadBrushForChecks));
        // Runs store Z, X0 and Len; the founder offset is subtracted so the result compares in
        // homestead coordinates.
        return HomesteadRoads.Canonical(runs.Select(r => new CellRun(
            r.Z - room.Rig.Record.FounderZ, r.X0 - room.Rig.Record.FounderX, r.Len)));
    }
}
