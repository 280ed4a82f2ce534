/*
 * Renders one frame of a trading screen while the player is flagged as in a fight, writes it to an
 * image file and prints a summary line. Run resets WorldRings and picks a builder from the
 * lowercased mode name. Each builder makes a UiRenderer with its Widgets, a screen and a Player,
 * sets the player's FightProbe and opens the screen. It then begins a frame, draws it and hands
 * the renderer to UiShot.Write. Builders return 0 after writing and 1 when setup finds nothing to
 * show; an unknown mode prints usage and returns 1.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// One frame of the trading screens in a fight: a buyer at the counter, a lesson bought, a
/// home bought at its deed and sold at its office, each with the voice in a fight changed.
/// </summary>
internal static class FightCommerceShot
{
    /// <summary>
    /// These values set both the frame size passed to every Begin and Draw call and the size of the
    /// written image.
    /// </summary>
    private const int Width = 1920, Height = 1080;

    /// <summary>
    /// Returns the process exit code; matching is case-insensitive, so "Deed" runs Deed.
    /// WorldRings.Reset runs first for every mode, including the usage path.
    /// </summary>
    public static int Run(string what, string path)
    {
        WorldRings.Reset();
        switch (what.ToLowerInvariant())
        {
            case "counter-free": return Counter(false, false, path);
            case "counter-fight": return Counter(true, false, path);
            case "counter-shut": return Counter(false, true, path);
            case "lesson": return Lesson(path);
            case "deed": return Deed(path);
            case "office": return Office(path);
            default:
                Console.WriteLine("Belnozo --fightshot counter-free|counter-fight|counter-shut|lesson|deed|office [file]");
                return 1;
        }
    }

    /// <summary>
    /// A folder with lessons to sell: pick the first line and return where its money went.
    /// </summary>
    private static int Lesson(string path)
    {
        NpcTypeDatabase types = new(Paths.NpcTypes);
        // Loads from disk only when the folder holds json files; if Find misses, the shipped list
        // is searched for the same id, ignoring case.
        if (Directory.EnumerateFiles(Paths.NpcTypes, "*.json").Any()) types.Load();
        NpcTypeBlueprint? trainer = types.Find("blacksmith")
            ?? NpcTypeDatabase.Shipped().FirstOrDefault(t => string.Equals(t.Id, "blacksmith", StringComparison.OrdinalIgnoreCase));
        if (trainer == null) { Console.WriteLine("No blacksmith."); return 1; }

        UiRenderer ui = new(); Widgets widgets = new(ui);
        // Spending the whole purse before GiveCoins makes the purse exactly 2000, whatever a new
        // Player starts with.
        Player player = new(); player.TrySpend(player.Coins); player.GiveCoins(2000);
        // The probe returns true, so every later check in this run sees a fight in progress.
        player.FightProbe = () => true;
        DialogueScreen box = new(widgets) { RingOf = _ => 1 };
        void Frame()
        {
            ui.Begin(Width, Height);
            // The pointer is passed as (-1,-1), outside the 1920x1080 frame.
            widgets.BeginFrame(new System.Numerics.Vector2(-1f));
            box.Draw(Width, Height);
        }

        Villager smithy = new(trainer, trainer.Id, "Wren Ashdown", "Testholm", (0, 0),
            System.Numerics.Vector3.Zero, 0f, "", Items.Gender.Male, null);
        box.Open(smithy, player);
        // DrawnForChecks is read only after a Draw, and each later lookup follows a fresh Frame.
        Frame();
        // Open the folder, then press the first line there.
        (DialogueScreen.Choice? header, float y) = box.DrawnForChecks
            .FirstOrDefault(r => r.Item1.Label == "INQUIRE ABOUT FORGE TRAINING");
        // The click lands at x 145, one pixel below the row's y. A missing header or a click that
        // Widgets rejects ends the run with 1.
        if (header == null || !widgets.Click(new System.Numerics.Vector2(145f, y + 1f)))
        { Console.WriteLine("The blacksmith offers no forge training here."); return 1; }
        box.SayItAll();
        Frame();
        (DialogueScreen.Choice? line, float y2) = box.DrawnForChecks
            .FirstOrDefault(r => !r.Item1.Faded && r.Item1.Price.Length > 0 && r.Item1.Price != "KNOWN");
        if (line == null || !widgets.Click(new System.Numerics.Vector2(145f, y2 + 1f)))
        { Console.WriteLine("No lesson line to press."); return 1; }
        box.SayItAll();
        Frame();
        UiShot.Write(ui, Width, Height, path);
        // The printed purse shows whether the 2000 coins changed.
        Console.WriteLine($"Wrote {path}: pressed '{line.Label}' in a fight; the purse is {player.Coins}.");
        return 0;
    }

    /// <summary>
    /// A deed bought in a fight: refused in words, with the voice in a fight changed.
    /// </summary>
    private static int Deed(string path)
    {
        // Deed and Office build the same house from StreetHomes[0] with the same fixed arguments.
        HomeSignFeature house = new(SettlementSource.StreetHomes[0], 100, 200, 104, 200, 40, 1, 0, 0, true);
        UiRenderer ui = new(); Widgets widgets = new(ui);
        HomeDeedScreen box = new(widgets);
        HomeKeeper keeper = new(new VoxelWorld(null!, 4242));
        Player player = new(); player.GiveCoins(5000);
        player.FightProbe = () => true;
        // The card opens with the price and the purse before the purchase is tried, so it shows
        // the 5000 coins held going in.
        box.Open(house, keeper.PriceOf(house), false, player.Coins, false, "");
        bool bought = keeper.Buy(player, house);
        // The refusal note is set whatever Buy returned; the printed bought flag shows the actual
        // outcome.
        box.Say("NOT NOW - THE FIGHT IS ON");
        ui.Begin(Width, Height);
        widgets.BeginFrame(new System.Numerics.Vector2(-1f));
        box.Draw(Width, Height);
        UiShot.Write(ui, Width, Height, path);
        Console.WriteLine($"Wrote {path}: bought {bought}, the card says '{box.NoteForChecks}', the purse is {player.Coins}.");
        return 0;
    }

    /// <summary>
    /// Selling the deeds, in a fight: refused at every office.
    /// </summary>
    private static int Office(string path)
    {
        HomeSignFeature house = new(SettlementSource.StreetHomes[0], 100, 200, 104, 200, 40, 1, 0, 0, true);
        UiRenderer ui = new(); Widgets widgets = new(ui);
        PropertiesScreen box = new(widgets);
        HomeKeeper keeper = new(new VoxelWorld(null!, 4242));
        Player player = new();
        player.GiveCoins(5000);
        // This purchase runs before FightProbe is set, outside a fight. Deeds.First() below throws
        // if it leaves no deed.
        keeper.Buy(player, house);
        // Each deed is paired with fixed town and biome labels.
        box.Open(keeper.Deeds.Select(d => (d, "Testholm", "Plains")), player.Coins);
        player.FightProbe = () => true;
        bool sold = keeper.Sell(player, keeper.Deeds.First());
        box.Say("NOT NOW - THE FIGHT IS ON");
        ui.Begin(Width, Height);
        widgets.BeginFrame(new System.Numerics.Vector2(-1f));
        box.Draw(Width, Height);
        UiShot.Write(ui, Width, Height, path);
        // Deeds.Any() reports whether Sell removed the deed.
        Console.WriteLine($"Wrote {path}: sold {sold}, the office says '{box.NoteForChecks}', the deed is {(keeper.Deeds.Any() ? "kept" : "gone")}.");
        return 0;
    }

    /// <summary>
    /// The fight flag sets what FightProbe returns. The shut flag swaps in ShutCounter and skips
    /// the basket, so only one frame is drawn.
    /// </summary>
    private static int Counter(bool fight, bool shut, string path)
    {
        ItemDatabase items = new(Paths.Items, true);
        items.Load();
        NpcTypeBlueprint? merchantType = NpcTypeDatabase.Shipped()
            .FirstOrDefault(t => t.Merchant.Kind is MerchantKind.Weapons or MerchantKind.Anything);
        if (merchantType == null) { Console.WriteLine("No merchant among the shipped people."); return 1; }
        Villager merchant = new(merchantType, merchantType.Id, "Wynn Ashdown", "Testholm",
            (0, 0), System.Numerics.Vector3.Zero, 0f, "", Items.Gender.Male, null);
        UiRenderer ui = new(); Widgets widgets = new(ui);
        TradeScreen screen = new(widgets, items);
        Player player = new();
        player.TrySpend(player.Coins); player.GiveCoins(480);
        // Adds clones of the first four weapons by ordinal id that are not stackable and have no
        // Pair.
        foreach (ItemDefinition item in items.All.Where(i => i.Category == ItemCategory.Weapon && !i.Stackable && i.Pair == null)
            .OrderBy(i => i.Id, StringComparer.Ordinal).Take(4))
            player.Inventory.TryAdd(item.Clone());
        player.FightProbe = () => fight;
        // The link is assigned before Open so the screen opens against it.
        if (shut) screen.Link = new ShutCounter();
        screen.Open(merchant);
        if (!shut)
        {
            // The basket holds the first inventory item with count 1 and a single (0,1) entry. A
            // frame is drawn before ConfirmForChecks.
            screen.FillForChecks(player.Inventory.Items.Take(1).Select(i => (i, 1)),
                new SingleItemList<System.ValueTuple<int, int>>((0, 1)));
            Frame();
            screen.ConfirmForChecks(player);
        }
        // This last frame follows the confirm, so the drawn image carries the resulting note.
        Frame();
        UiShot.Write(ui, Width, Height, path);
        Console.WriteLine($"Wrote {path}: the counter says '{screen.NoteForChecks}'.");
        return 0;

        void Frame()
        {
            ui.Begin(Width, Height);
            widgets.BeginFrame(new System.Numerics.Vector2(-1f));
            screen.Draw(Width, Height, player);
        }
    }

    /// <summary>
    /// A counter that will not take baskets - here so the shot shows what the player reads when
    /// the merchant is busy or cut off, without a host pausing to prove it.
    /// </summary>
    private sealed class ShutCounter : IShopLink
    {
        /// <summary>
        /// No goods and no counts; the explanation is the fight line and Retry is false.
        /// </summary>
        private readonly ServedCounter _counter = new()
        { Goods = Array.Empty<ItemDefinition>(),
          Left = Array.Empty<short>(), Explain = "NOT NOW - THE FIGHT IS ON", Retry = false };

        /// <summary>
        /// Returns the same instance for every merchant.
        /// </summary>
        public ServedCounter CounterOf(Villager merchant) => _counter;
        public void Ask(Villager merchant) { }
        /// <summary>
        /// Every basket is refused.
        /// </summary>
        public bool SendBasket(Villager merchant, System.Collections.Generic.List<Belnozo.Online.TradeSell> sells,
            System.Collections.Generic.List<Belnozo.Online.TradeBuy> buys) => false;
    }
}
