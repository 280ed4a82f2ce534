/*
 * Builds a fixed plank room for physics tests and reads back its exported block cells by position.
 */
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Same layout as Room, frozen as a blueprint; courses, default 7, sets the ground wall height.
    /// </summary>
    private static BuildingBlueprint Cottage(int courses = 7)
    {
        var design = new BuildingDesign();
        design.PaintFoundationRect(10, 10, 25, 25, true);
        design.SetGroundWallHeight(courses);
        design.ConfirmFoundation(BuildingMaterial.Plank);
        return design.ToBlueprint("lighting_probe", "Lighting Probe");
    }

    /// <summary>
    /// Returns the still-editable design rather than a blueprint.
    /// </summary>
    private static BuildingDesign Room(int courses)
    {
        var design = new BuildingDesign();
        design.PaintFoundationRect(10, 10, 25, 25, true);
        design.SetGroundWallHeight(courses);
        design.ConfirmFoundation(BuildingMaterial.Plank);
        return design;
    }

    /// <summary>
    /// Rebuilds a design from the blueprint, so the exported cells come from the blueprint's stored
    /// form.
    /// </summary>
    private static Dictionary<(int X, int Y, int Z), BlockType> Published(BuildingBlueprint print)
        => BuildingExport.PublishedCells(new BuildingDesign(print));
}
