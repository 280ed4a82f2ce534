using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Every place the game puts an item's numbers in front of the player, each as the plain lines it
/// draws: the surfaces that describe an item, the ones that describe what a player carries on the
/// body, and the forge benches' readout of a design. A rule about what every surface must say is
/// read over these lists, so a surface that says less than the others is named.
/// </summary>
internal static class ItemSurfaces
{
    /// <summary>A surface that describes one item: where it stands and the lines it draws for it.</summary>
    internal sealed record Surface(string Where, Func<ItemDefinition, List<string>> Lines)
    {
        public List<string> Describe(ItemDefinition item) => Lines(item);
    }

    /// <summary>A surface that describes what a player carries: where it stands and its lines.</summary>
    internal sealed record BodySurface(string Where, Func<Player, List<string>> Lines)
    {
        public List<string> Describe(Player player) => Lines(player);
    }

    /// <summary>A bench's readout of the design on it: where it stands and its lines.</summary>
    internal sealed record DesignSurface(string Where, Func<ForgeDesign, List<string>> Lines)
    {
        public List<string> Describe(ForgeDesign design) => Lines(design);
    }

    /// <summary>The hover card, the bag's description, the merchant's card and the salvage bench's piece.</summary>
    public static IReadOnlyList<Surface> All { get; } = new[]
    {
        new Surface("the item card", item => ItemCard.Lines(item).Select(line => line.Text).ToList()),
        new Surface("the bag's description", InventoryScreen.Describe),
        new Surface("the merchant's card", TradeScreen.CardLines),
        new Surface("the salvage bench", SalvageScreen.PieceLines),
    };

    /// <summary>The character panel beside the bag and the levels screen's fight panel.</summary>
    public static IReadOnlyList<BodySurface> OnTheBody { get; } = new[]
    {
        new BodySurface("the character panel", InventoryScreen.CharacterLines),
        new BodySurface("the fight panel", LevelsScreen.FightLines),
    };

    /// <summary>The weapon forge's readout.</summary>
    public static IReadOnlyList<DesignSurface> Benches { get; } = new[]
    {
        new DesignSurface("the forge's readout", ForgeScreen.ReadoutLines),
    };
}
