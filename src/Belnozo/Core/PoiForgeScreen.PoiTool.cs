/*
 * Declares the PoI forge screen's private enum of tool kinds, None through Plots, visible only
 * inside that partial class.
 */
namespace Belnozo.Core;

public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    private enum PoiTool
    {
        None,
        Roads,
        Trees,
        Cliffs,
        Props,
        Chests,
        Spawners,
        Shapes,
        Doors,
        Gates,
        Resources,
        Walls,
        WallGates,
        FoeSpawners,
        Boss,
        Plots,
    }
}
