/*
 * Builds and draws the party panel's rows. Rows turns the group's member records into PartyRow
 * values, skipping this player and choosing each member's state. Draw then asks PartyLayout for
 * one rectangle per row and paints each row with DrawFrame, which uses HealthColour, StateWord,
 * Diamond and VoiceBars. A member who is not Near is drawn with dimmed colours.
 */
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The party, watched from the corner of the screen: one row per other member of the group, with the
/// name, the level and a health bar.
///
/// A row is NEAR, FAR (the member has a pulse and is far from this player), ELSEWHERE (the member is
/// on another phase) or DEAD. A far member still shows their numbers and gets FAR beside the level;
/// elsewhere and dead members show a single word in the bar instead. A member whose numbers have not
/// arrived yet shows "...".
/// </summary>
internal static class PartyFrames
{
    /// The leader's accent colour.
    static readonly System.Numerics.Vector4 Gold = new(0.96f, 0.78f, 0.28f, 1f);

    /// <summary>
    /// Everyone in the group except this player, in the group's own order.
    /// </summary>
    public static List<PartyRow> Rows(
        RemoteGroup group, int selfNetId, Vector3 selfFeet, Func<int, bool> speaking,
        Func<int, Vector3?> livePosition)
    {
        var rows = new List<PartyRow>();
        // An unformed group yields an empty list, and Draw then returns at once without drawing
        // anything.
        if (!group.Formed) return rows;

        foreach (RemoteGroup.Member member in group.Members)
        {
            if (member.NetId == selfNetId) continue;

            // The checks run in order, so Dead wins over ElseWhere. A member with no pulse who is
            // neither dead nor elsewhere stays Near, because there is no position to measure.
            var state = FrameState.Near;
            if (member.Dead) state = FrameState.Dead;
            else if (member.OtherPhase) state = FrameState.Elsewhere;
            else if (member.HasPulse)
            {
                // `member.Position` is the LAST pulse received, so the live position is preferred
                // whenever one is on hand.
                var here = livePosition(member.NetId) ?? member.Position;
                if (GroupRules.IsFar(selfFeet, here)) state = FrameState.Far;
            }

            // The name is upper-cased here, so every later width measurement and fit works on the
            // upper-case text.
            rows.Add(new PartyRow(
                member.NetId,
                member.Name.ToUpperInvariant(),
                member.Level,
                member.Health,
                member.MaxHealth,
                member.HasPulse,
                member.NetId == group.LeaderNetId,
                speaking(member.NetId),
                state));
        }
        return rows;
    }

    /// <summary>
    /// The bar's colour: good above half, warning above a quarter, danger at or below it.
    /// </summary>
    public static Vector4 HealthColour(float fraction) =>
        fraction > 0.5f ? Widgets.GoodText :
        fraction > 0.25f ? Widgets.WarnText :
        Widgets.DangerText;

    /// <summary>The one word that replaces a number when there is not one to show.</summary>
    public static string StateWord(FrameState state) => state switch
    {
        FrameState.Far => "FAR",
        FrameState.Elsewhere => "ELSEWHERE",
        FrameState.Dead => "DEAD",
        _ => ""
    };

    /// <summary>Drawn in real screen pixels.</summary>
    public static void Draw(
        Rendering.UiRenderer ui, int width, int height, IReadOnlyList<PartyRow> rows)
    {
        if (rows.Count == 0) return;
        // The layout is sized from the row count and the screen size in real pixels.
        var layout = PartyLayout.For(width, height, rows.Count);

        // Rows are drawn in list order, and only as many as the layout reports.
        for (int i = 0; i < layout.Rows; i++)
        {
            (float x, float y, float w, float h) = layout.Rect(i);
            DrawFrame(ui, x, y, w, h, rows[i]);
        }
    }

    static void DrawFrame(Rendering.UiRenderer ui, float x, float y, float w, float h, PartyRow row)
    {
        // Every state but Near counts as away. Away rows get a 0.5 fade on the name, stripe and
        // diamond, and a background alpha of 0.8 × 0.8 = 0.64.
        bool away = row.State != FrameState.Near;
        float dim = away ? 0.5f : 1f;
        // Frames 44 pixels or taller get more top padding and a thicker bar. For h = 44 the bar
        // spans y+22 to y+36; for h = 30 it spans y+15 to y+25.
        bool tall = h >= 44;

        ui.Rect(x, y, w, h, new Vector4(0.05f, 0.06f, 0.08f, 0.8f * (away ? 0.8f : 1f)));
        ui.RectOutline(x, y, w, h, 1, Widgets.Fade(Widgets.Border, away ? 0.6f : 1f));
        // A 4-pixel stripe on the left edge, gold for the leader.
        ui.Rect(x, y, 4, h, Widgets.Fade(row.Leader ? Gold : Widgets.Accent, dim));

        float pad = x + 14;
        float top = y + (tall ? 7 : 4);

        // The leader gets a gold diamond.
        if (row.Leader)
        {
            Diamond(ui, pad, top + 1, Widgets.Fade(Gold, dim));
            // The diamond is 8 pixels wide. Moving the text start by 14 leaves a 6-pixel gap
            // before the name.
            pad += 14;
        }

        // The name is fitted into the space left before the level, so a long one does not run into it.
        (int nameScale, string name) = Widgets.Fit(row.Name, w - (pad - x) - 78, 2, 1);
        ui.TextShadowed(pad, top, nameScale, Widgets.Fade(Widgets.White, dim), name);
        float name_width = BitmapFont.Measure(name, nameScale);

        if (row.Speaking)
        {
            // The bottom is set 7 × nameScale below the name's top, so the bars end level with the
            // glyphs. The bar label below centres on the same 7-pixel height at scale 1.
            VoiceBars(ui, pad + name_width + 8, top + 7 * nameScale, 2,
                Widgets.GoodText);
        }

        // The level, right-aligned, so a name of any length cannot collide with it.
        string level = $"LVL {row.Level}";
        ui.Text(x + w - 10 - BitmapFont.Measure(level, 1), top + 2, 1, Widgets.Fade(Widgets.Dim, dim), level);

        float bar_y = y + h - (tall ? 22 : 15);
        float bar_h = tall ? 14 : 10;
        float bar_x = x + 14;
        float bar_w = w - 24;

        ui.Rect(bar_x, bar_y, bar_w, bar_h, new Vector4(0.08f, 0.08f, 0.1f, 0.92f));

        // The health fill, coloured by how much is left.
        if (row.Fraction > 0) ui.Rect(bar_x + 1, bar_y + 1, (bar_w - 2) * row.Fraction, bar_h - 2,
            Widgets.Fade(HealthColour(row.Fraction), away ? 0.55f : 0.95f));

        // Near and Far rows show numbers, or "..." until they arrive; Elsewhere and Dead show
        // their word. Ceiling keeps a sliver of health from reading as zero, so 12.3 of 40 reads
        // "13 / 40".
        string numbers = row.State != FrameState.Near && row.State != FrameState.Far
            ? StateWord(row.State)
            : !row.HasNumbers ? "..." : $"{(int)MathF.Ceiling(row.Health)} / {(int)MathF.Ceiling(row.MaxHealth)}";
        var word_colour = row.State == FrameState.Dead ? Widgets.DangerText : Widgets.White;

        // The dead word keeps its full danger colour; other away text is faded to 0.8.
        ui.TextCentred(bar_x + bar_w * 0.5f, bar_y + (bar_h - 7) * 0.5f, 1,
            Widgets.Fade(word_colour, away && row.State != FrameState.Dead ? 0.8f : 1f), numbers);

        // A far member gets FAR beside the level.
        if (row.State == FrameState.Far)
        {
            string far = "FAR";
            // FAR is placed to the left of the right-aligned level, with an 8-pixel gap between
            // them.
            ui.Text(x + w - 10 - BitmapFont.Measure(far, 1) - BitmapFont.Measure(level, 1) - 8, top + 2, 1,
                Widgets.Fade(Widgets.WarnText, 0.9f), far);
        }
    }

    /// <summary>The leader's mark.</summary>
    static void Diamond(Rendering.UiRenderer ui, float x, float y, Vector4 colour)
    {
        // The five strips, 2, 6, 8, 6 and 2 pixels wide, are centred on x+4 and stacked to make a
        // diamond 8 wide and 10 tall.
        ui.Rect(x + 3, y, 2, 2, colour);
        ui.Rect(x + 1, y + 2, 6, 2, colour);
        ui.Rect(x, y + 4, 8, 2, colour);
        ui.Rect(x + 1, y + 6, 6, 2, colour);
        ui.Rect(x + 3, y + 8, 2, 2, colour);
    }

    /// <summary>Three rising bars over a drop shadow, shown while the member is speaking.</summary>
    static void VoiceBars(Rendering.UiRenderer ui, float x, float bottom, float unit, Vector4 colour)
    {
        var ghost = new Vector4(0, 0, 0, colour.W * 0.7f);
        for (int i = 0; i < 3; i++)
        {
            // With unit 2 the bars are 6, 10 and 14 pixels tall. Each is 2 wide and they start 4
            // apart, all sharing the same bottom.
            float h = unit * (3 + i * 2);
            // The shadow pass is drawn first, offset by one pixel down and right, so the coloured
            // bars cover it.
            ui.Rect(x + i * unit * 2 + 1, bottom - h + 1, unit, h, ghost);
        }
        for (int i = 0; i < 3; i++)
        {
            float h = unit * (3 + i * 2);
            ui.Rect(x + i * unit * 2, bottom - h, unit, h, colour);
        }
    }
}
