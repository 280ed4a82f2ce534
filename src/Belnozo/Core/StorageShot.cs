using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// <c>--storageshot bank|bankempty|bankpages|bankfull|shop|shoppoor|chest|chesttyping[@WxH] [file]</c>:
/// opens the storage screen over a filled inventory, for design sign-off. <c>@WxH</c> sizes the render, so the close
/// corners can be checked at a sharp aspect (<c>@1600x1000</c>).
/// </summary>
internal static class StorageShot
{
    public static int Run(string what, string path)
    {
        int width = 1920, height = 1080;
        // The size suffix is applied only when both parts parse, as in "bank@1600x1000" giving
        // 1600 by 1000. A malformed suffix leaves the whole string in what, so the name falls
        // through to the usage message.
        if (what.Split('@') is [var name, var size] && size.Split('x') is [var ws, var hs] &&
            int.TryParse(ws, out int w) && int.TryParse(hs, out int h))
        {
            what = name;
            (width, height) = (w, h);
        }
        int rc = Build(what, width, height, out UiRenderer ui, out _);
        if (rc != 0) { return rc; }
        UiShot.Write(ui, width, height, path);
        Console.WriteLine($"Wrote {path}.");
        return 0;
    }

    /// <summary>
    /// Renders the named mode into <paramref name="uiOut"/>, shared by the headless shot and the smoke check.
    /// <paramref name="make"/> builds the screen from the UI; without it a plain <see cref="StorageScreen"/> is used.
    /// </summary>
    internal static int Build(string what, int width, int height, out UiRenderer uiOut, out StorageScreen screenOut,
        Func<Widgets, StorageScreen>? make = null)
    {
        // Reset first so dial values changed by an earlier build in the same process do not leak
        // into this render.
        StorageDials.Reset();
        AssetDatabase assets = new(Paths.AssetDesigns); assets.Load();
        ItemIcon.Pieces = assets;
        UiRenderer ui = new();
        Widgets w = new(ui);
        StorageScreen screen = make?.Invoke(w) ?? new StorageScreen(w);
        // "shoppoor" gets 40 coins against 4200 for every other mode. The prefix test also matches
        // "shoppoor@..." forms, though Run strips the size before calling here.
        Player player = Fill(what.StartsWith("shoppoor", StringComparison.OrdinalIgnoreCase) ? 40 : 4200);
        switch (what.ToLowerInvariant())
        {
            case "bank" or "bankempty" or "bankpages" or "bankfull":
                Vault vault = new();
                // Unlisted bank modes get 3 rows. With "bankempty" no rows are bought, so nothing
                // is placed in the grid and only the shelved bow appears.
                int rows = what.ToLowerInvariant() == "bankempty" ? 0
                    : what.ToLowerInvariant() == "bankpages" ? 12
                    : what.ToLowerInvariant() == "bankfull" ? Vault.Dials.MaxRows
                    : 3;
                // Rows are bought by a separate, very rich player, so the shown player's balance
                // stays at 4200.
                Player funded = Fill(1_000_000_000);
                for (int i = 0; i < rows; i++) { vault.TryBuyRow(funded); }
                if (rows > 0)
                {
                    vault.Grid.Place(0, ItemDefinition.NewWeapon(Archetype.Spear));
                    vault.Grid.Place(7, ItemDefinition.NewArmour(EquipSlot.Chest));
                }
                vault.Shelve(ItemDefinition.NewWeapon(Archetype.Bow));
                screen.OpenBank(vault, player);
                break;
            case "shop" or "shoppoor": screen.OpenShop(player); break;
            case "chest" or "chesttyping":
                Chest chest = new ChestStore().Create();
                chest.SetLabel("Iron and ore");
                chest.SetIcon("ore");
                chest.Grid.Place(1, ItemDefinition.NewWeapon(Archetype.Sword));
                chest.Grid.Place(5, ItemDefinition.NewArmour(EquipSlot.Legs));
                screen.OpenChest(chest, player);
                if (what.Equals("chesttyping", StringComparison.OrdinalIgnoreCase)) { screen.TypeForChecks("Iron an"); }
                break;
            default:
                Console.WriteLine("Usage: --storageshot bank|bankempty|bankpages|bankfull|shop|shoppoor|chest|chesttyping[@WxH] [file]");
                // Outs must be assigned on every return path, and the caller checks rc before
                // touching them.
                uiOut = null!; screenOut = null!;
                return 1;
        }
        ui.Begin(width, height);
        w.BeginFrame(new(-1, -1));                          // park the pointer off-screen before the mode's first draw
        screen.Draw(width, height);
        uiOut = ui; screenOut = screen;
        return 0;
    }

    /// <summary>A player with <paramref name="coins"/> to their name and a handful of things to look at.</summary>
    static Player Fill(int coins)
    {
        Player player = new();
        // Zero the starting balance first, so the player ends with exactly the requested coins
        // rather than that amount plus whatever a new Player starts with.
        player.TrySpend(player.Coins);
        player.GiveCoins(coins);
        Inventory inv = player.Inventory;
        inv.TryAdd(ItemDefinition.NewWeapon(Archetype.Sword));
        inv.TryAdd(ItemDefinition.NewWeapon(Archetype.Axe));
        inv.TryAdd(ItemDefinition.NewArmour(EquipSlot.Head));
        inv.TryAdd(ItemDefinition.NewAsset("loot_chest_common", "Common Chest", 0));
        return player;
    }
}
