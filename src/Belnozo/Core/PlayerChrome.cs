using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The chrome around any player screen: the tab strip along the top, the
/// fraktur title beside it and the close box.
/// </summary>
public static class PlayerChrome
{
    public const float BarX = 0;
    public const float BarY = 0;
    /// <summary>
    /// The window title bar, which every screen stacks its modal chrome below.
    /// </summary>
    public const float BarHeight = 40;
    public const float TabWidth = 180;
    private const float CloseSize = 32;
    private const float CloseInset = 2;
    public const float Height = BarHeight;

    private static readonly (PlayerTab Tab, string Label, Icon Glyph)[] Tabs =
    {
        (PlayerTab.Inventory, "BAG", Icon.Bag),
        (PlayerTab.Map, "MAP", Icon.Map),
        (PlayerTab.Levels, "CHARACTER", Icon.Character),
        (PlayerTab.Skills, "SKILLS", Icon.Damage),
        (PlayerTab.Journal, "JOURNAL", Icon.Journal),
    };
    /// <summary>
    /// Reuses the first five entries so both strips keep the same order, with social added last.
    /// </summary>
    private static readonly (PlayerTab Tab, string Label, Icon Glyph)[] TabsWithSocial =
    {
        Tabs[0], Tabs[1], Tabs[2], Tabs[3], Tabs[4],
        (PlayerTab.Social, "SOCIAL", Icon.People),
    };
    /// <summary>
    /// Whether the chrome offers a social tab.
    /// </summary>
    public static bool ShowSocial { get; set; }

    /// <summary>
    /// The combined title bar: tabs on the left, the subtitle on the right,
    /// and the close box.
    /// </summary>
    public static void DrawTabs(Widgets w, int width, PlayerTab active, string subtitle,
        Action<PlayerTab> onPick, Action onClose)
    {

        float inner = width - 4;
        float x = BarX;
        w.Ui.Rect(BarX, BarY, width - BarX, BarHeight,
            CharacterTheme.PanelDeep);
        foreach ((PlayerTab tab, string label, Icon glyph) in (ShowSocial ? TabsWithSocial : Tabs))
        {
            bool selected = tab == active;
            bool hot = w.Hovered(x, BarY, TabWidth, BarHeight);
            // Copied per tab so each click handler picks its own tab, not the loop's last value.
            PlayerTab captured = tab;
            if (selected)
            {
                w.Ui.Rect(x, BarY, TabWidth, BarHeight, CharacterTheme.SelectedFill);
                w.Ui.Rect(x, BarY, TabWidth, 1, CharacterTheme.EdgeLight);
                w.Ui.Rect(x, BarY, 1, BarHeight, CharacterTheme.EdgeLight);
            }
            else if (hot)
            {
                w.Ui.Rect(x, BarY, TabWidth, BarHeight,
                    CharacterTheme.Hover);
            }
            // The selected tab's underline is 3 pixels thick and the others' 1, both drawn on the
            // bar's bottom edge.
            float underline = selected ? 3 : 1;
            w.Ui.Rect(x, BarY + BarHeight - underline, TabWidth, underline,
                selected ? CharacterTheme.Gold
                    : hot ? CharacterTheme.EdgeLight : CharacterTheme.Edge);
            Icons.Draw(w.Ui, glyph, x + 12,
                BarY + 8, 24, selected ? CharacterTheme.Gold
                    : hot ? CharacterTheme.Text : CharacterTheme.Muted);
            w.Label(x + 44, BarY + 13, 2, label,
                selected || hot ? CharacterTheme.Text : CharacterTheme.Muted);
            w.Hot(x, BarY, TabWidth, BarHeight, () => onPick(captured));
            x += TabWidth;
        }

        // The close box sits inside a 2-pixel margin at each end of the bar; with width 800 it
        // starts at 796 - 32 = 764.
        float closeX = inner - CloseSize;
        // The rule only fills the gap between the last tab and the close box, and is skipped when
        // the tabs already reach it.
        if (closeX > x)
            w.Ui.Rect(x, BarY + BarHeight - 1,
                inner - x, 1, CharacterTheme.Edge);
        if (subtitle.Length > 0)
        {
            // Clipped to the gap before it: a long fraktur title must not run
            // under the tab strip on one side or the close box on the other.
            string shown = Widgets.Fit(subtitle.ToUpperInvariant(),
                closeX - 12 - (x + 12), 1).Text;
            // Fit may leave nothing when the gap is too narrow, and then no label is drawn.
            if (shown.Length > 0)
                w.LabelRight(closeX - 12,
                    BarY + 16.5f, 1, shown, CharacterTheme.Muted);
        }
        // The box is centred in the bar, here 4 pixels from the top when the bar is 40 high and
        // the box 32.
        DrawClose(w, closeX, BarY + (BarHeight - CloseSize) / 2, onClose);
    }

    private static void DrawClose(Widgets w, float x, float y, Action onClose)
    {
        bool hot = w.Hovered(x, y, CloseSize, CloseSize);
        CharacterTheme.Raised(w.Ui, x, y, CloseSize, CloseSize,
            hot ? CharacterTheme.SelectedFill : CharacterTheme.Panel,
            2);
        if (hot)
            w.Ui.RectOutline(x, y, CloseSize, CloseSize,
                2, CharacterTheme.Gold);
        Icons.Draw(w.Ui, Icon.Close, x + 10, y + 10, 12,
            hot ? CharacterTheme.Gold : CharacterTheme.Text);
        w.Hot(x, y, CloseSize, CloseSize, onClose);
        w.Tip(x, y, CloseSize, CloseSize,
            new Widgets.TipText("CLOSE", "BACK TO THE GAME.", "ESC"));
    }


    /// <summary>The fraktur title a tab stands under.</summary>
    public static string TitleOf(PlayerTab tab) => tab switch
    {
        PlayerTab.Map => "MAP",
        PlayerTab.Levels => "CHARACTER",
        PlayerTab.Skills => "SKILLS",
        PlayerTab.Jobs => "JOURNAL",
        PlayerTab.Journal => "JOURNAL",
        PlayerTab.Social => "SOCIAL",
        _ => "BAG",
    };
}
