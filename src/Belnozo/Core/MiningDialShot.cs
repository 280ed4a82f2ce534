using System;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// <c>--mining-dial-shot [out.png]</c>.<para/>
///
/// Renders four mining dials at different stages of breaking a block, plus a
/// crop's dial beside them for likeness. Each dial gets a caption. The image is
/// written to the given path, or to <c>mining_dials.png</c> by default.<para/>
///
/// The widget's inputs are the same <see cref="MiningReading"/> values
/// <c>BlockBreaker</c> reads off the block.
/// </summary>
internal static class MiningDialShot
{
    public static int Run(string[] args)
    {
        // args[0] is the flag itself, so the output path is the second argument.
        string path = args.Length > 1 ? args[1] : "mining_dials.png";

        UiRenderer ui = new UiRenderer();
        Hud hud = new Hud(ui);
        ui.Begin(1240, 180);

        System.ValueTuple<string, MiningReading?, CropReading?>[] cards =
        {
            ("FIRST STRIKE", MiningReading.Of("STONE", 0.0f, 2f), null),
            ("A QUARTER", MiningReading.Of("COPPER", 1f, 4f), null),
            ("MOST OF THE WAY", MiningReading.Of("IRON", 4.5f, 6f), null),
            ("DONE", MiningReading.Of("COPPER", 4f, 4f), null),
            ("A CROP, FOR LIKENESS", null, new CropReading(CropKind.Corn, 750f, 1800f, null, 0f, true)),
        };

        for (int i = 0; i < cards.Length; i++)
        {
            // Cards sit 248 apart starting at 124, so five centres (124 to 1116) fill the
            // 1240-wide canvas evenly.
            float cx = 124f + i * 248f, cy = 90f;
            // Both readings are reassigned on every pass, so one card's reading never carries into
            // the next.
            hud.MiningUnderway = cards[i].Item2;
            hud.CropUnderCrosshair = cards[i].Item3;
            // Dial positions are given at twice the caption coordinates; card 0 puts its dial at
            // (248, 284).
            hud.DrawCropDial((int)(cx * 2f), (int)((cy + 52f) * 2f));
            hud.DrawMiningDial((int)(cx * 2f), (int)((cy + 52f) * 2f));
            string label = cards[i].Item1;
            // Subtracting half the measured width centres the caption on cx.
            ui.TextShadowed(cx - BitmapFont.Measure(label, 1) * 0.5f, cy + 56f, 1, Widgets.Dim, label);
        }

        UiShot.Write(ui, 1240, 180, path, null);
        Console.WriteLine($"Wrote {path}: four mining dials and a crop's dial beside them.");
        return 0;
    }
}
