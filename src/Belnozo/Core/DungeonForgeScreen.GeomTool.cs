/*
 * Names the geometry tools, as an enum private to the forge screen.
 */
namespace Belnozo.Core;

public sealed partial class DungeonForgeScreen : IForgeTab
{
    private enum GeomTool
    {
        /// <summary>
        /// First member, so a fresh GeomTool defaults to Build.
        /// </summary>
        Build,
        Carve,
        Marker,
        Furnish,
        Chest,
        Shape,
        Lever,
        Exit,
        Trap,
        Bridge,
        Slab,
    }
}
