using Belnozo.Online;

namespace Belnozo.Core;

// Shared by the expedition screen and the group-quest dialog, which show the
// same balance line and re-wrap the same long description to the width on offer.
internal static class QuestText
{
    // Breaks on the width actually on offer.
    public static List<string> Wrap(string text, float width, int scale)
    {
        const int GlyphAdvance = 6; // five-pixel glyph width plus its column gap, times the scale
        var lines = new List<string>();
        // Example: a width of 300 at scale 2 gives 300 / 12 = 25 characters. A narrow or zero
        // width still allows 4, and a scale of 0 would divide by zero.
        int cap = Math.Max(4, (int)(width / (GlyphAdvance * scale)));
        string line = "";
        // Null text gives no lines. Runs of spaces collapse because empty entries are dropped.
        foreach (var w in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string t = line.Length == 0 ? w : line + " " + w;
            if (t.Length <= cap) line = t;
            else
            {
                if (line.Length > 0) lines.Add(line);
                // A single word longer than the cap is cut off at the cap, not carried onto the
                // next line, so the rest of it is lost.
                line = w.Length <= cap ? w : w.Substring(0, cap);
            }
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }

    // How the group's health and damage are evened to the host's while the
    // quest lasts; blank when nothing is changed.
    public static string Balance(GqState s)
    {
        var parts = new List<string>();
        // The health line appears only when a positive cap is lower than the raw value by more
        // than 0.01, so rounding noise does not print "100 TO 100".
        if (s.HealthCap > 0f && s.HealthCap < s.HealthRaw - 0.01f)
            parts.Add($"HEALTH {s.HealthRaw:F0} TO {s.HealthCap:F0}");
        // A scale within 0.0001 of 1 counts as unchanged. A scale above 1 is never reported.
        if (s.DamageScale < 0.9999f)
            parts.Add($"DAMAGE {s.DamageRaw:F0} TO {s.DamageRaw * s.DamageScale:F0}");
        return parts.Count == 0 ? ""
            : "EVENED TO " + s.Host + "'S WHILE THE QUEST LASTS: " + string.Join(", ", parts);
    }
}
