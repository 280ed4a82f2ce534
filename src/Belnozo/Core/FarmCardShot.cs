using System;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Draws five crop dials side by side under simulated readings (growing, ripe, and stages
/// toward rotting), followed by the farm tutorial card, and writes the result to a PNG.
/// </summary>
internal static class FarmCardShot
{
    /// <summary>
    /// Renders the sample dials and tutorial card into one image and writes it to the path in
    /// args[1], or farm_cards.png when no second argument is given; always returns 0.
    /// </summary>
    public static int Run(string[] args)
    {
        string outPath = args.Length > 1 ? args[1] : "farm_cards.png";

        var ui = new UiRenderer();
        var hud = new Hud(ui);
        ui.Begin(1240, 440);

        // The rotting rows pass a remaining time as a fraction of this full span, e.g. rot * 0.4f
        // for the 40% dial and rot * 0.08f for the last hours.
        float rot = (float)FarmKeeper.RotAfter.TotalSeconds;
        var rows = new (string Label, CropReading Reading)[]
        {
            ("GROWING", new CropReading(CropKind.Corn, 750f, 1800f, null, 0f, true)),
            ("RIPE, PUBLIC", new CropReading(CropKind.Corn, 0f, 1800f, rot - 60f, rot, true)),
            ("40% OF ITS DAY", new CropReading(CropKind.Corn, 0f, 1800f, rot * 0.4f, rot, true)),
            ("LAST HOURS", new CropReading(CropKind.Corn, 0f, 1800f, rot * 0.08f, rot, true)),
            ("RIPE, HOMESTEAD", new CropReading(CropKind.Corn, 0f, 1800f, null, 0f, true)),
        };

        const float colW = 248f;           // generous, so five card glyphs do not sit on each other
        const float dialTop = 110f;
        for (int i = 0; i < rows.Length; i++)
        {
            float cx = i * colW + colW * 0.5f;

            hud.CropUnderCrosshair = rows[i].Reading;
            // Dial coordinates are doubled while captions are not, e.g. the first column centres
            // its dial at (248, 324) and its caption at x 124.
            hud.DrawCropDial((int)(cx * 2), (int)((dialTop + 52f) * 2));

            string cap = rows[i].Label;
            ui.TextShadowed(cx - BitmapFont.Measure(cap, 1) * 0.5f, dialTop + 56f, 1, Widgets.Dim, cap);
        }
        // Cleared so the dial state from the last sample row does not stay on the HUD.
        hud.CropUnderCrosshair = null;

        hud.DrawTutorialCard(1240, 440, 620, 416, 428, Tutorials.Farm);

        UiShot.Write(ui, 1240, 440, outPath);
        Console.WriteLine($"Wrote {outPath}: five crop dials and the PUBLIC FARM card.");
        return 0;
    }
}
