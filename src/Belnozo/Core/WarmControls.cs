using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>Warm menu buttons in the book's shape.</summary>
internal static class WarmControls {
    /// <summary>A raised book button: a title colour square, the embossed label,
    /// the hover glow. The single call for a button the player presses.</summary>
    public static void Button(Widgets w, float x, float y, float width, float height, string label,
        Icon? icon, Action action, bool enabled = true, bool gold = false, bool danger = false, Vector4? ink = null, bool report = true) {
        // A disabled button never shows hover and, below, never registers its action.
        bool hot = enabled && w.Hovered(x, y, width, height);
        if (gold && enabled) CharacterTheme.GoldButton(w.Ui, x, y, width, height, hot);
        else CharacterTheme.Raised(w.Ui, x, y, width, height, hot ? CharacterTheme.SelectedFill : CharacterTheme.Panel);

        // Danger colour beats ink and gold; a disabled danger label fades rather than going to the
        // disabled colour.
        Vector4 content = danger
            ? (enabled ? Widgets.DangerText : Widgets.Fade(Widgets.DangerText, .7f))
            : enabled ? ink ?? (gold ? CharacterTheme.GoldInk : CharacterTheme.Text) : CharacterTheme.Future;
        float iconSpace = icon == null ? 0 : 20;
        // The label is scaled between 1 and 2 to fit inside 8 blocks of padding each side and the
        // icon's room.
        var (scale, text) = Widgets.Fit(label, width - 16 - iconSpace, scale: 2, floor: 1);
        // Icon and text are centred together as one block, not the text alone.
        float contentX = x + (width - (iconSpace + BitmapFont.Measure(text, scale))) / 2;
        if (icon is { } glyph) Icons.Draw(w.Ui, glyph, contentX, y + (height - 12) / 2, 12, content);
        w.Label(contentX + iconSpace, JournalKit.Mid(y, height, scale), scale, text, content);
        // Disabled buttons are drawn but neither reported nor clickable.
        if (!enabled) return;
        if (report) Widgets.ButtonSeen?.Invoke(label, x, y, width, height);
        w.Hot(x, y, width, height, action);
    }

    /// <summary>A square meant to be clicked. It reads as a thing at rest, tints
    /// on the hover and sits aglow when it is on.</summary>
    public static void Well(UiRenderer ui, float x, float y, float width, float height, bool selected, bool hover, Rarity? rarity = null) {
        CharacterTheme.Recess(ui, x, y, width, height, selected ? CharacterTheme.SelectedFill : CharacterTheme.PanelDeep);
        // Common items get no outline, so only rarer ones stand out.
        if (rarity is { } r && r != Rarity.Common) ui.RectOutline(x + 3, y + 3, width - 6, height - 6, 1, Widgets.Fade(Rarities.Colour(r), .85f));
        // Hover tint is skipped when selected so the selected fill keeps its look.
        if (hover && !selected) ui.Rect(x, y, width, height, CharacterTheme.Hover);
        if (selected) ui.RectOutline(x, y, width, height, 2, CharacterTheme.Gold);
    }

    /// <summary>The player's coin, anchored to the right of a bar he is reading.</summary>
    /// <returns>The left edge, so the caller knows how much the title may take.</returns>
    public static float Purse(Widgets w, float right, float bandTop, float bandHeight, bool compact, long coins) {
        string count = coins.ToString("N0");
        int scale = compact ? 2 : 3;
        float badge = compact ? 16 : 24;
        float height = compact ? 32 : 44;
        // Width is built left to right: padding, coin, gap, count, padding, label, padding; the
        // left edge follows from the right anchor.
        float width = 10 + badge + 8 + BitmapFont.Measure(count, scale) + 10 + BitmapFont.Measure("YOURS", 1) + 10;
        float x = right - width;
        float y = bandTop + (bandHeight - height) / 2;
        CharacterTheme.Recess(w.Ui, x, y, width, height, CharacterTheme.PanelDeep);
        Icons.Draw(w.Ui, Icon.Coin, x + 10, y + (height - badge) / 2, badge, CharacterTheme.Gold);
        w.Label(x + 10 + badge + 8, JournalKit.Mid(y, height, scale), scale, count, CharacterTheme.Gold);
        w.Label(x + width - 10 - BitmapFont.Measure("YOURS", 1), JournalKit.Mid(y, height, 1), 1, "YOURS", CharacterTheme.Muted);
        return x;
    }
}
