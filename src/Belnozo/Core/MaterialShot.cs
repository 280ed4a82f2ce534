/*
 * Renders one image that shows each listed forge material twice: in a forge output slot and in a
 * bag cell, with its name in capitals above. Run takes the output path from the second argument,
 * opens a frame, fills a dark background, and gives each material an equal-width column. It then
 * hands the drawn frame to UiShot.Write.
 */
using System;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Writes an image of every <see cref="ForgeMaterial"/> as the bag draws it,
/// and as it shows in the forge's output slot.
/// </summary>
internal static class MaterialShot
{
    public static int Run(string[] args)
    {
        // args[0] is never read; with fewer than two arguments the file is materials.png.
        string output = args.Length > 1 ? args[1] : "materials.png";

        ForgeMaterial[] types =
        {
            ForgeMaterial.Wood,      ForgeMaterial.Stone,
            ForgeMaterial.CopperOre, ForgeMaterial.AluminumOre, ForgeMaterial.IronOre,
            ForgeMaterial.Copper,    ForgeMaterial.Aluminum,    ForgeMaterial.Iron,
            ForgeMaterial.Brass,     ForgeMaterial.Steel,       ForgeMaterial.Skysteel,
            ForgeMaterial.Flax,      ForgeMaterial.LinenCream,  ForgeMaterial.Leather,
        };

        const int width = 1750;
        const int height = 560;

        UiRenderer ui = new();
        Widgets widgets = new(ui);
        ui.Begin(width, height);
        widgets.BeginFrame(new Vector2(-1f));

        // The background is drawn first so every later rectangle lands on top of it.
        ui.Rect(0f, 0f, width, height, new Vector4(0.09f, 0.11f, 0.14f, 1f));

        // With 14 materials, each column is 1750 / 14 = 125 pixels wide, and column 2 is centred
        // at 312.5.
        float column = width / (float)types.Length;
        for (int index = 0; index < types.Length; index++)
        {
            ItemDefinition item = ItemDefinition.NewMaterial(types[index]);
            float centreX = (index * column) + (column * 0.5f);

            // The forge's output slot.
            float edge = 76f;
            ui.Rect(centreX - (edge * 0.5f), 40f, edge, edge, Widgets.PanelLight);
            ui.RectOutline(centreX - (edge * 0.5f), 40f, edge, edge, 1f, Widgets.Border);
            ItemIcon.Draw(ui, centreX - (edge * 0.5f) + 8f, 48f, edge - 16f, item);

            // The bag's cell.
            float cell = column - 24f;
            // The cell is 125 - 24 = 101 pixels, leaving a 12-pixel gap on each side; the icon is
            // inset a further 12 pixels, so it is 77 pixels wide.
            ui.Rect(index * column + 12f, 150f, cell, cell, Widgets.PanelLight);
            ItemIcon.Draw(ui, index * column + 24f, 162f, cell - 24f, item);

            widgets.LabelCentred(centreX, 20f, 1, item.Name.ToUpperInvariant(), Widgets.White);
        }

        UiShot.Write(ui, width, height, output);
        Console.WriteLine($"Wrote {output}: {types.Length} materials, as the bag draws them.");
        return 0;
    }
}
