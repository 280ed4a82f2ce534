using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The asset manager's one category rule, shared by every picker that searches prints.
/// The rule needs nothing but the print.
/// </summary>
public static class AssetCatalogue
{
    /// <summary>
    /// The index-chip categories, ALL first (every print but food).
    /// </summary>
    public static readonly string[] Categories =
        { "ALL", "CHESTS", "NODES", "SPECIALS", "BENCHES", "SEATING", "TABLES", "BEDS", "STORAGE",
          "LIGHTING", "WORKSHOP", "DECOR", "FOOD", "OTHER" };

    /// <summary>
    /// One keyword rule: the category and its words, tested as substrings of the lowercased
    /// id + name. First match wins.
    /// </summary>
    static readonly (string Category, string[] Keys)[] Rules =
    {
        ("BEDS", new[] { "bed", "bunk", "cradle", "pallet", "daybed" }),
        ("SEATING", new[] { "chair", "stool", "bench", "pew", "settle", "seat", "cushion",
                            "pillow" }),
        ("TABLES", new[] { "table", "desk", "counter", "lectern" }),
        ("LIGHTING", new[] { "lantern", "candle", "candelabra", "torch", "sconce", "brazier",
                             "lamp" }),
        ("WORKSHOP", new[] { "anvil", "bellows", "grindstone", "whetstone", "tool", "sawhorse",
                             "loom", "spinning", "tanning", "churn", "cobbler", "easel", "potting",
                             "nail", "cooking", "spit", "cheese", "scales", "mortar", "dish",
                             "laundry", "wash" }),
        ("STORAGE", new[] { "chest", "cupboard", "wardrobe", "shelf", "bookshelf", "dresser", "crate",
                            "sack", "barrel", "bin", "basket", "scuttle", "rack", "press", "strongbox",
                            "pantry", "sideboard", "stand" }),
        ("DECOR", new[] { "rug", "tapestry", "statue", "bust", "vase", "urn", "flower", "fern",
                          "banner", "mirror", "screen", "font", "altar", "offering", "prayer", "iron",
                          "broom", "bucket", "herb", "firewood", "log", "bread", "display", "game" }),
    };

    /// <summary>
    /// The category of a print: an intrinsic kind first, then the specials, then the keyword
    /// rules, then OTHER.
    /// </summary>
    /// <param name="print">The print to classify.</param>
    /// <returns>The category label, e.g. "BEDS" or "OTHER".</returns>
    public static string CategoryOf(AssetBlueprint print)
    {
        // Food is tested before every other rule, so a meat design never falls into a keyword
        // category and ALL can leave it out.
        if (Larder.IsMeatDesignId(print.Id))
        {
            return "FOOD";
        }
        // Intrinsic kinds come before keywords: a chest print is CHESTS even if its name also says
        // "table".
        if (print.IsChest)
        {
            return "CHESTS";
        }
        if (print.IsOre)
        {
            return "NODES";
        }
        if (WallMap.Is(print.Id))
        {
            return "SPECIALS";
        }
        if (Podium.Is(print.Id))
        {
            return "SPECIALS";
        }
        if (MayorsDesk.Is(print.Id) || MayorsChest.Is(print.Id))
        {
            return "SPECIALS";
        }
        if (print.IsPost)
        {
            return "SPECIALS";
        }
        if (Relics.Is(print.Id))
        {
            return "SPECIALS";
        }
        // Any print with a bench kind is BENCHES here, before the keyword "bench" could send it to
        // SEATING.
        if (Benches.KindOf(print.Id) != null)
        {
            return "BENCHES";
        }

        // Id and name are joined with a space so a keyword cannot match across the seam between
        // them.
        string haystack = (print.Id + " " + print.Name).ToLowerInvariant();
        // Rule order decides clashes, since the first rule with any matching substring wins:
        // "bedside table" is BEDS, not TABLES. Matches are raw substrings, so a short key such as
        // "bin" or "log" hits inside longer words too.
        foreach ((string category, string[] keys) in Rules)
        {
            foreach (string key in keys)
            {
                if (haystack.Contains(key))
                {
                    return category;
                }
            }
        }
        // A print matching no kind and no keyword files under OTHER.
        return "OTHER";
    }

    /// <summary>
    /// Whether a print files under a category; ALL takes everything but FOOD.
    /// </summary>
    /// <param name="print">The print to test.</param>
    /// <param name="category">The category to test against, or ALL.</param>
    /// <returns>True if the print shows under the category.</returns>
    public static bool Matches(AssetBlueprint print, string category) =>
        category == "ALL" ? CategoryOf(print) != "FOOD" : CategoryOf(print) == category;
}
