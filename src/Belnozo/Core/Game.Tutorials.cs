using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The FARM LESSON: a pointing helper on the nearest public soil you can see.
public sealed partial class Game
{
    LiveTutorial? FarmLessonNow()
    {
        if (_farm == null || Online || _tutorials.Done("public_farm")) return null;
        var lesson = Tutorials.Farm;
        var eye = DoorEye;
        // Once shown, the pointer keeps following soil out to four times the lesson radius.
        var soil = NearestPublicSoil(eye, _farmLessonShown ? lesson.Radius * 4 : lesson.Radius);
        if (soil == null) { if (_farmLessonShown) _tutorials.Finish("public_farm"); return null; } // once shown, no soil in reach retires it.
        Vector3 at = new(soil.Value.x + 0.5f, soil.Value.y + 1.25f, soil.Value.z + 0.5f);
        // Soil hidden behind solid blocks shows no pointer but does not retire the lesson.
        if (!EntityManager.Sighted(eye, at, (x, y, z) => Blocks.IsSolid(_world.GetBlock(x, y, z)))) return null;
        _farmLessonShown = true;
        return new LiveTutorial(at, new Vector2(4f, 6.5f), lesson);
    }

    // The nearest public-plot SOIL inside reach: in the closest cell's column, the first solid block from 8 above the
    // eye down to 24 below, if that block is dirt.
    (int x, int y, int z)? NearestPublicSoil(Vector3 eye, float reach)
    {
        (int X, int Z)? column = null;
        float best = reach * reach;
        foreach (FarmPlotFeature plot in _farm!.Plots)
        {
            if (!plot.Public) continue;
            RectI b = plot.Bounds;
            // Distance from the eye to the plot's rectangle, zero inside it; MaxX + 1 takes in the
            // far edge of the last cell.
            float rx = MathF.Max(0f, MathF.Max(b.MinX - eye.X, eye.X - (b.MaxX + 1)));
            float rz = MathF.Max(0f, MathF.Max(b.MinZ - eye.Z, eye.Z - (b.MaxZ + 1)));
            if (rx * rx + rz * rz > best) continue; // the plot cannot hold a closer cell
            foreach ((int x, int z) cell in plot.Cells)
            {
                float dx = cell.x + 0.5f - eye.X, dz = cell.z + 0.5f - eye.Z, d = dx * dx + dz * dz;
                // The reach squared is the starting best, so only cells strictly inside reach
                // count.
                if (d >= best) continue;
                best = d;
                column = cell;
            }
        }
        if (column is not { } col) return null;
        for (int y = (int)eye.Y + 8; y >= (int)eye.Y - 24; y--)
        {
            BlockType type = _world.GetBlock(col.X, y, col.Z);
            if (!Blocks.IsSolid(type)) continue;
            // The first solid block decides: anything but dirt there means no soil, with no search
            // further down.
            return type == BlockType.Dirt ? (col.X, y, col.Z) : null;
        }
        return null;
    }
}
