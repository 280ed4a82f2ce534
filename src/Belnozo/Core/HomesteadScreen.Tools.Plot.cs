namespace Belnozo.Core;

using Belnozo.World.Features;
using Belnozo.World.Homesteads;

/// <summary>The fields tool's door to the rail: the tilled ground on the land.</summary>
internal sealed partial class HomesteadScreen
{
    partial void PlotAvailable(ref bool available) => available = true;

    /// <summary>The fields the plan tills, washed in the ploughed ink at the cell size their size
    /// allows; the row the office refused in red; on the real land what comes down in the removed
    /// ink.</summary>
    partial void PlotDraw()
    {
        if (_real) WashRemoved(_editRecord.Plan.Plots, _work.Plots);
        var ground = PlotNow();
        var ink = PlotFill with { W = _tool == EditTool.Plot ? 0.85f : 0.6f };
        foreach (var rect in ground.Rects)
        {
            var world = PlotWorld(rect, FounderX, FounderZ);
            if (!OnScreen((world.MinX + world.MaxX + 1) * 0.5f, (world.MinZ + world.MaxZ + 1) * 0.5f)
                && (long)(world.MaxX - world.MinX + 1) * (world.MaxZ - world.MinZ + 1) < 256) continue;
            PlotWash(world, ink, ground.Cell);
        }
        if (_failed is { Kind: PieceKind.Plot, Index: >= 0 } f && f.Index < _work.Plots.Count)
        {
            var run = _work.Plots[f.Index];
            PlotWash(new RectI(FounderX + run.X0, FounderZ + run.Z, FounderX + run.X0 + run.Len - 1, FounderZ + run.Z),
                PlotRefusedWash, ground.Cell, 0.1f);
        }
    }

    /// <summary>Whether a box is being dragged over the land.</summary>
    internal bool PlotDraggingForChecks => _plotFrom is not null;
}
