using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>The ONE thumbnail the whole game shows a thing by.
///
/// An icon change is one place. <see cref="ItemIcon"/> does the render; the thumbnail is that
/// image.</summary>
public static class ItemThumbnail
{
    /// The alpha a thing the player cannot yet use or make is drawn with, so they all fade the
    /// same amount.
    public const float FadedAlpha = 0.42f;

    /// Draw <paramref name="item"/>, faded when asked.
    public static void Draw(UiRenderer ui, float x, float y, float size, ItemDefinition item,
        bool faded = false)
    {
        // Full opacity unless faded, so every faded thing shares one alpha.
        ItemIcon.Draw(ui, x, y, size, item, faded ? FadedAlpha : 1f);
    }

    /// By blueprint kind, drawn as its emblem. False when the library does not carry the emblem's
    /// item.
    public static bool DrawKind(UiRenderer ui, float x, float y, float size, JournalArt art,
        BlueprintKind kind, bool faded = false)
    {
        // Returns false without drawing anything, so the caller decides the fallback.
        var item = art.Of(kind);
        if (item is null) return false;
        Draw(ui, x, y, size, item, faded);
        return true;
    }

    /// A weapons badge - a sword with a shield tucked under it. False when the library carries
    /// neither, so the caller can fall back.
    public static bool DrawWeaponsEmblem(UiRenderer ui, float x, float y, float size, JournalArt art)
    {
        var sword = art.Of(JournalArt.Emblem.Sword);
        var shield = art.Of(JournalArt.Emblem.Shield);
        // Draws whichever of the two exists; false only when both are missing.
        if (sword is null && shield is null) return false;

        // The shield sits under the sword's pommel (down-right) and smaller.
        if (sword is not null) Draw(ui, x - size * 0.04f, y - size * 0.02f, size * 0.98f, sword);
        if (shield is not null) Draw(ui, x + size * 0.34f, y + size * 0.30f, size * 0.70f, shield);
        return true;
    }

}
