using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// The hand-off plate between the world and its dungeon — a fade drawn over
/// the frame while going in or coming back out, so the build behind it never
/// shows.
internal static class DungeonPlate
{
    public static void Draw(Widgets w, int width, int height, string name, float alpha, double seconds,
                            bool leaving)
    {
        // An almost clear plate is skipped, so it neither draws nor holds clicks once faded.
        if (alpha <= 0.01f) return;
        w.Ui.Rect(0, 0, width, height, new(0.01f, 0.01f, 0.02f, Math.Clamp(alpha, 0f, 1f)));
        w.Hot(0, 0, width, height, () => { }); // swallows clicks while the plate is up
        // the words fade in a little ahead of the plate
        float wordAlpha = Math.Clamp(alpha * 1.2f - 0.1f, 0f, 1f);
        var colour = new Vector4(Widgets.Accent.X, Widgets.Accent.Y, Widgets.Accent.Z, wordAlpha);
        var dim = new Vector4(Widgets.Dim.X, Widgets.Dim.Y, Widgets.Dim.Z, wordAlpha);
        w.LabelCentred(width * 0.5f, height * 0.5f - 34f, 3,
            leaving ? "COMING OUT" : "DOWN INTO THE DARK", colour);
        w.LabelCentred(width * 0.5f, height * 0.5f + 8f, 2, name.ToUpperInvariant(), new Vector4(1, 1, 1, wordAlpha));
        // Cycles 0 to 3 trailing dots, moving on every 0.4 seconds.
        int dots = (int)(seconds * 2.5) % 4;
        w.LabelCentred(width * 0.5f, height * 0.5f + 44f, 1,
            "THE GROUND IS BEING MADE" + new string('.', dots), dim);
    }
}
