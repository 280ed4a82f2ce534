using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

// The map's warm chrome: the legend with where the player stands, and the lesson laid over the map.
public sealed partial class MapScreen
{
    /// <summary>
    /// The legend at the top left: where the player is (the ring, its tier and levels), and a line
    /// for each kind of mark with how many of them the map holds.
    /// </summary>
    private void DrawLegend(int width, int height)
    {
        int px = (int)MathF.Floor(_standing.X), pz = (int)MathF.Floor(_standing.Z);
        var rows = new List<(string Name, Vector4 Tint, string Count)>
        {
            ("VILLAGES", CharacterTheme.Gold, (_survey?.Villages.Count ?? 0).ToString()),
            ("YOUR LAND", LandTeal, Homesteads.Count(h => h.Mine).ToString()),
            ("GRAVES", GraveGrey, Graves.Count.ToString()),
        };
        if (Mates.Count > 0) rows.Add(("YOUR GROUP", MateBlue, Mates.Count.ToString()));
        if (ClearedPlaces.Count > 0) rows.Add(("CLEARED", Widgets.GoodText, ClearedPlaces.Count.ToString()));
        const float w = 230f;
        float h = 54f + rows.Count * 18f;
        float x = 16f, y = Math.Max(96f, height - 16f - h);
        Panel(x, y, w, h);
        _w.Label(x + 12f, y + 10f, 1, "WHERE YOU ARE", CharacterTheme.Muted);
        string where = "OPEN COUNTRY";
        if (WorldRings.Count > 0)
        {
            int tier = World.WorldRings.TierAt(px, pz);
            var (lo, hi) = WorldRings.LevelsForTier(tier);
            where = $"{WorldRings.NameOf(WorldRings.RingAt(px, pz)).ToUpperInvariant()} - TIER {tier} ({lo}-{hi})";
        }
        var (scale, line) = Widgets.Fit(where, w - 24f, 1);
        _w.Label(x + 12f, y + 24f, scale, line, _level > 0 ? CharacterTheme.Text : CharacterTheme.Muted);
        float row = y + 46f;
        foreach (var (name, tint, count) in rows)
        {
            _w.Ui.Rect(x + 12f, row + 1f, 6f, 6f, tint);
            _w.Label(x + 24f, row, 1, name, CharacterTheme.Text);
            _w.LabelRight(x + w - 12f, row, 1, count, CharacterTheme.Muted);
            row += 18f;
        }
    }

    /// <summary>The lesson over the map: its title, its lines and GOT IT, which puts it away.</summary>
    private void DrawLesson(int width, int height)
    {
        if (Lesson is not var (title, lines)) return;
        const float w = 460f, buttonW = 140f;
        var wrapped = lines.SelectMany(l => QuestText.Wrap(l, w - 32f, 2)).ToList();
        float h = 24f + 21f + 10f + wrapped.Count * 20f + 14f + Widgets.ButtonHeight + 16f;
        float x = width * 0.5f - w * 0.5f, y = height * 0.5f - h * 0.5f;
        Panel(x, y, w, h);
        _w.LabelCentred(width * 0.5f, y + 24f, 3, title, CharacterTheme.Gold);
        float row = y + 24f + 21f + 10f;
        foreach (string line in wrapped)
        {
            _w.LabelCentred(width * 0.5f, row, 2, line, CharacterTheme.Text);
            row += 20f;
        }
        float bx = width * 0.5f - buttonW * 0.5f, by = row + 14f;
        WarmControls.Button(_w, bx, by, buttonW, Widgets.ButtonHeight, "GOT IT", null, () =>
        {
            Lesson = null;
            LessonDone?.Invoke();
        }, gold: true);
    }
}
