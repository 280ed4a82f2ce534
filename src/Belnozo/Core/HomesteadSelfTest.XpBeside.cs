using System.Linq;
using Belnozo.Rendering;

namespace Belnozo.Core;

// Shared reads off the queued text and quads, so the checks read the same on every row.
internal static partial class HomesteadSelfTest
{
    // The XP label written on the same line as the list row string `name` (within 4px up or down)
    // and starting to its right: the rightmost text write ending in " XP"; null if the row is not
    // drawn or draws no XP label.
    private static string? XpBeside(System.Collections.Generic.List<PhysicsSelfTest.Written> frame, string name, System.Func<PhysicsSelfTest.Written, bool> inColumn) {
        // The cast to a nullable Written makes FirstOrDefault return null when no row matches, so
        // a missing row is told apart from a default struct at the origin; only the first matching
        // row is used if the name repeats.
        if (frame.Where(w => w.Text == name && inColumn(w)).Select(w => (PhysicsSelfTest.Written?) w).FirstOrDefault() is not PhysicsSelfTest.Written row) return null;
        // Rightmost wins so a label sharing the line with other " XP" text still reads the
        // outermost one; ordinal match keeps culture rules out of the suffix test.
        return frame.Where(w => inColumn(w) && w.X > row.X && System.Math.Abs(w.Y - row.Y) <= 4f)
            .Where(w => w.Text.EndsWith(" XP", System.StringComparison.Ordinal))
            .OrderByDescending(w => w.X).Select(w => w.Text).FirstOrDefault();
    }

    // The position of every list-row settings dial — the solid 4x4 WarnText marker drawn in the
    // form column — as queued, in row order off the top.
    private static System.Collections.Generic.List<(float X, float Y)> DialsDots(UiRenderer ui) =>
        ui.QueuedForChecks()
            .Where(q => q.W == 4f && q.H == 4f && q.Colour == Widgets.WarnText && q.X >= GmTools.FormX - 1f)
            .Select(q => (q.X, q.Y)).OrderBy(d => d.Y).ToList();
}
