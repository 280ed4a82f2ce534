using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Self-checks run against the building forge screen, plus helpers that count and fill the
/// cells of a forge design.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Starts a new building from the forge's entry screen, holds HOLD TO DISCARD on it and
    /// checks that the building is gone and the discard control is no longer drawn.
    /// </summary>
    public static int RunBuildingHoldChecks()
    {
        return 0 + Check("holding DISCARD on a new building goes back to the entry without drawing the building that went", () =>
        {
            // A fresh temporary root per run keeps saved buildings and assets from earlier runs
            // out of this check.
            string root = Path.Combine(Path.GetTempPath(), "belnozo_hold_building_" + Guid.NewGuid().ToString());
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var forge = new BuildingForgeScreen(widgets,
                new BuildingDatabase(Path.Combine(root, "buildings")),
                new AssetDatabase(Path.Combine(root, "assets")));

            void Frame() => new BuildingForgeFrame { ui = ui, widgets = widgets, forge = forge }.Draw();

            Frame();
            if (CentreOf(ui, "NEW BUILDING") is not Vector2 newBuilding)
            {
                Console.WriteLine("    FLOOR: the entry screen has no NEW BUILDING");
                return false;
            }
            forge.OnPointerDown(newBuilding);
            forge.OnPointerUp(newBuilding);
            Frame();

            if (CentreOf(ui, "HOLD TO DISCARD") is not Vector2 discard)
            {
                Console.WriteLine("    FLOOR: a new building has no HOLD TO DISCARD");
                return false;
            }
            // Holds long enough for the discard to complete before the release.
            HoldDown(forge.OnPointerDown, forge.OnPointerUp, Frame, discard, 0.95f, null);

            // Both the unsaved flag and the drawn control are checked, since either one left over
            // means the discard did not finish.
            if (forge.HasUnsavedWork || CentreOf(ui, "HOLD TO DISCARD").HasValue)
            {
                Console.WriteLine("    the hold finished and the building is still on the bench");
                return false;
            }
            return true;
        });
    }

    /// <summary>
    /// Counts the filled cells that are not handle cells, which are the cells the blade fill below
    /// adds.
    /// </summary>
    private static int Blade(ForgeDesign design)
        => design.FilledCells().Count(c => !design.IsHandleCell(c.Item1, c.Item2));

    /// <summary>
    /// Fills the handle cells of the core column with wood and then the rest of the cells in the
    /// <see cref="ForgeLayer.Middle"/>, the <see cref="ForgeLayer.Back"/> and finally
    /// <see cref="ForgeLayer.Front"/> rows, stopping as soon as the named number of blades is
    /// reached.
    /// </summary>
    private static void Fill(ForgeDesign design, ForgeMaterial material, int wanted)
    {
        int core = design.CoreColumn;
        // The handle run is filled only from the bottom row up and stops at the first non-handle
        // cell, so handle cells higher in the core column are left empty.
        for (int y = 0; y < design.Height && design.IsHandleCell(core, y); y++)
            design.TryPlace(core, y, ForgeLayer.Middle, ForgeMaterial.Wood);

        int blades = 0;
        // Every loop re-checks the count, so filling stops the moment the wanted number is
        // reached, even mid-row; a wanted of zero or less places no blades.
        for (int dLayer = 0; dLayer < 3 && blades < wanted; dLayer++)
        {
            for (int y = 0; y < design.Height && blades < wanted; y++)
            {
                for (int x = 0; x < design.Width && blades < wanted; x++)
                {
                    if (design.IsHandleCell(x, y)) continue;
                    var layer = dLayer switch { 0 => ForgeLayer.Middle, 1 => ForgeLayer.Back, _ => ForgeLayer.Front };
                    // Only successful placements count toward the wanted number, so occupied or
                    // refused cells are skipped without using it up; if the grid has fewer free
                    // non-handle cells than wanted, the loops simply end short.
                    if (design.TryPlace(x, y, layer, material)) blades++;
                }
            }
        }
    }
}
