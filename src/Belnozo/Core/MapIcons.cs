using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>What draws a screen's icon, in the order a citizen reads it. Content names a real <c>belnozo:block_items</c> entry
/// FIRST (<c>Asset</c>): a craft station a player has seen is drawn as the object itself, so the world reads as the colony it is rather than
/// as a roster of symbols. The pictogram and the word are the graceful fallback when that asset isn't to hand; a letter only holds the last place.</summary>
internal static class MapIcons
{
    /// <summary>
    /// Every field is optional, so default(Mark) holds no asset, glyph or word and draws nothing;
    /// OfLegend returns it for a row with no entry.
    /// </summary>
    internal readonly record struct Mark(string? Asset = null, Icon? Glyph = null, string? Word = null);

    /// <summary>One mark per LEGEND row that stands for a place/thing — and deliberately silent for a region, whose tint already is its look.</summary>
    internal static readonly IReadOnlyDictionary<string, Mark> LegendMarks = new Dictionary<string, Mark>
    {
        ["YOU"] = new Mark(Glyph: Icon.Character),
        ["VILLAGE"] = new Mark(Asset: "banner_stand", Glyph: Icon.Piece),
        ["YOUR HOME"] = new Mark(Asset: "bed_single", Glyph: Icon.Door),
        ["YOUR LAND"] = new Mark(Glyph: Icon.Deed),
        ["SITE"] = new Mark(Asset: "cairn_stone", Glyph: Icon.Cull),
        ["RUMOURED"] = new Mark(Glyph: null, Word: "?"),
    };

    /// <summary>What a settlement's craft stall looks like, keyed by the occupant kind a rolled townsman carries.</summary>
    internal static readonly IReadOnlyDictionary<string, Mark> PeopleMarks = new Dictionary<string, Mark>
    {
        // What the stall SELLS; the vehicle FRAMES are the engineer's.
        ["WEAPONS"] = new Mark(Asset: "post_sword", Glyph: Icon.Weapon),
        ["ARMOUR"] = new Mark(Asset: "armour_stand", Glyph: Icon.Armour),
        ["MUNITIONS"] = new Mark(Asset: "bolt_shelf", Glyph: Icon.Ammunition),
        ["COOKING"] = new Mark(Asset: "bench_food", Glyph: Icon.Cooking),
        ["FURNISHING"] = new Mark(Asset: "chair_plain", Glyph: Icon.Furniture),
        ["VEHICLES"] = new Mark(Glyph: Icon.Vehicle),

        // The TOWN'S shops — one pictogram each, so the hall reads as a hall of crafts and not a list of the same glyph three times.
        ["BLACKSMITH"] = new Mark(Asset: "anvil_block", Glyph: Icon.Forging),  // what the smithy's own anvil draws
        ["ARMORER"] = new Mark(Asset: "bench_armour", Glyph: Icon.Armour),
        ["CARPENTER"] = new Mark(Asset: "bench_carpenter", Glyph: Icon.Furniture),     // what the carpenter's own bench draws
        ["DRAFTER"] = new Mark(Asset: "bench_drafting", Glyph: Icon.Piece),
        ["ENGINEER"] = new Mark(Asset: "bench_vehicle", Glyph: Icon.Vehicle),      // the vehicle frame itself
        ["MAYOR"] = new Mark(Asset: "mayors_desk", Glyph: Icon.Deed),          // a desk IS the post
        ["TELLER"] = new Mark(Asset: "coin_chest", Glyph: Icon.Coin),
    };

    /// <summary>The fallback a PERSON wears whatever their trade — drawn when an occupant kind has no mark of its own.</summary>
    internal static readonly Mark Anyone = new(Glyph: Icon.People);

    /// <summary>The mark for a legend row, or an empty mark when the row has none.</summary>
    internal static Mark OfLegend(string label) => LegendMarks.TryGetValue(label, out Mark mark) ? mark : default;

    /// <summary>The mark for an occupant kind, or <see cref="Anyone"/> when the kind has none.</summary>
    internal static Mark OfPerson(string kind) => PeopleMarks.TryGetValue(kind, out Mark mark) ? mark : Anyone;

    /// <summary>Draws the asset when the mark names one that exists AND bakes, else the mark's pictogram, else its word; reports WHICH one
    /// was drawn, for the trace, or null when nothing was. A <i>missing</i> asset is the common case for a freshly-spawned settlement, so
    /// a probe refusal is expected and silent.</summary>
    internal static string? Draw(UiRenderer ui, float x, float y, float size, Mark mark, System.Numerics.Vector4 ink)
    {
        // The asset goes first, and only a true return from DrawAsset ends the search, so a named
        // asset that fails to draw falls through to the pictogram.
        if (mark.Asset is { } asset && ItemIcon.DrawAsset(ui, x, y, size, asset))
        {
            // The returned tag names which tier was drawn, so a trace can tell an asset hit from a
            // fallback.
            return "asset:" + asset;
        }
        // A glyph with no rectangles would draw nothing, so it is passed over and the word gets
        // its chance.
        if (mark.Glyph is { } glyph && Icons.RectCount(glyph) > 0)
        {
            Icons.Draw(ui, glyph, x, y, size, ink);
            return "glyph:" + glyph;
        }
        if (mark.Word is { Length: > 0 } word)
        {
            // The text scale grows by one step per 9 units of icon size and never drops below 1. A
            // size of 20 gives scale 2, and a size of 8 still gives scale 1.
            int scale = System.Math.Max(1, (int)(size / 9f));
            // This centres the word in the box on both axes, taking 7 * scale as the glyph height.
            // At size 20 with scale 2 the text is 14 high, so it starts 3 below y.
            ui.Text(x + (size - BitmapFont.Measure(word, scale)) * 0.5f, y + (size - 7 * scale) * 0.5f, scale, ink, word);
            return "word:" + word;
        }
        // Null means nothing was drawn: there was no asset, or it failed, the glyph was empty or
        // absent, and the word was null or empty.
        return null;
    }
}
