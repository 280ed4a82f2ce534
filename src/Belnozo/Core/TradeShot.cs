using System.Numerics;

using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// The appraisal turntable rig.
/// `--trade-shot weapons@1280x800 /tmp/out.png` opens that counter,
/// fills it, and draws the models through the same projection and
/// `CounterPose` the game uses, so the two cannot drift apart.
///
/// `@WxH` defaults to 1920x1080.
internal static class TradeShot
{
    public static int Run(string[] args)
    {
        int width = 1920, height = 1080;
        // Without a scenario token the mode is empty, which draws the weapons counter and names
        // the file after it.
        string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        // The size arrives fused to the scenario token: `weapons@1280x800`.
        if (mode.Split('@') is [var name, var size] && size.Split('x') is [var w, var h] && int.TryParse(w, out int wi) && int.TryParse(h, out int hi))
        {
            // Only a well-formed `name@WxH` is split; a bad size leaves the whole token as the
            // mode and the default 1920x1080 in place.
            mode = name;
            (width, height) = (wi, hi);
        }
        // Only these modes take a third argument as the output path; any other mode reads the path
        // from the second.
        bool buy = mode is "weapons" or "furnish" or "armour" or "wright" or "bag"
            or "scrolled" or "cook" or "soon" or "munitions";
        // A card to hover for the parked-card shots: `--trade-shot
        // weapons hover=feather_cloak`.
        string? hover = args.Skip(1).FirstOrDefault(a => a.StartsWith("hover=", StringComparison.OrdinalIgnoreCase))?[6..];
        // Hover tokens are dropped before the output path is picked, so `hover=` never lands in
        // the path slot.
        args = [.. args.Where(a => !a.StartsWith("hover=", StringComparison.OrdinalIgnoreCase))];
        string output = args.Length > (buy ? 2 : 1) ? args[buy ? 2 : 1] : $"trade_{(buy ? mode : "weapons")}.png";

        ItemDatabase items = new(Paths.Items, true);
        items.Load();
        // Six counters, one shelf apiece: `--trade-shot wright` opens the
        // shelf of vehicles, `furnish` the assets, `armour` the armour.
        MerchantKind kind = mode switch { "armour" => MerchantKind.Armour, "furnish" => MerchantKind.Assets, "wright" => MerchantKind.Vehicles, "cook" => MerchantKind.Food, "munitions" => MerchantKind.Ammo, _ => MerchantKind.Weapons };
        // Each shelf is tended by a merchant of its own kind, falling back
        // to the shipped people and then to any merchant at all.
        NpcTypeDatabase npcs = new(Paths.NpcTypes);
        if (Directory.Exists(Paths.NpcTypes))
        {
            npcs.Load();
        }
        // An unknown kind falls back to any shipped merchant whose kind is set, so the screen
        // still opens with someone behind it.
        NpcTypeBlueprint merchant = npcs.All.FirstOrDefault(t => t.Merchant.Kind == kind)
            ?? NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Merchant.Kind == kind)
            ?? NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Merchant.Kind != default);
        // With no merchant at all there is nothing to open, so the run exits with status 1 and
        // writes no image.
        if (merchant is null)
        {
            Console.WriteLine("No merchant among the shipped people.");
            return 1;
        }
        Villager trader = new(merchant, merchant.Id, kind == MerchantKind.Armour ? "Halde Morrow" : "Oda Brandt", "Ashford",
            (0, 0), Vector3.Zero, 0, "", Gender.Male, null);

        UiRenderer ui = new();
        Widgets widgets = new(ui);
        TradeScreen screen = new(widgets, items);
        Player player = new();
        // Empty the purse and fill it to a known sum, so every shot prices
        // against the same coins.
        player.TrySpend(player.Coins);
        player.GiveCoins(1284);
        string[] stock =
        [
            "stone_longsword", "copper_bladed_sword", "flint_edged_sword",
            "copper_bearded_axe", "stone_felling_axe",
            "flint_spear", "copper_socketed_spear",
            "greenwood_bow", "field_musket", "briarhold_pistol", "copper_targe", "stone_tower_shield",
            "leather_cap", "leather_jerkin", "leather_leggings", "leather_boots",
            "miners_jacket", "farming_sombrero", "linen_jacket", "miners_boots",
            "forged_sword_8", "stone_harpoon", "miners_helm",
            "arrow", "lead_ball",
        ];
        // More goods for the scrolled shot, so the lists run past a screenful.
        if (mode == "scrolled")
        {
            stock = [.. stock, "iron_helm", "iron_cuirass", "iron_greaves", "iron_boots", "steel_kite_shield", "iron_felling_axe"];
        }
        foreach (string id in stock)
        {
            ItemDefinition? definition = items.Find(id);
            // Goods missing from the item data are skipped, so the shot still draws with a shorter
            // stock.
            if (definition is not null)
            {
                ItemDefinition copy = definition.Clone();
                if (copy.Stackable)
                {
                    // Arrows come in 64, every other stackable good in 40.
                    copy.Count = id == "arrow" ? 64 : 40;
                }
                player.Inventory.TryAdd(copy);
            }
        }

        // The screen is drawn once before filling so that the counter's boxes exist to be counted.
        screen.Open(trader);
        ui.Begin(width, height);
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(width, height, player);

        // Prefers the spear as the trade-in; failing that, the first sellable good, and First
        // throws if the bag holds none.
        ItemDefinition chosen = player.Inventory.Items.FirstOrDefault(i => TradeScreen.Sellable(i) && i.Id == "copper_socketed_spear")
            ?? player.Inventory.Items.First(TradeScreen.Sellable);

        // A trade-in from the bag, and as many counter goods handed over as
        // the counter has boxes for.
        int boxed = screen.BoxesForChecks(true).Count;
        (int bag, int ticks)[] handed = boxed >= 5
            ? [(1, 1), (4, 1)]
            : boxed >= 2 ? [(1, 1)]
            : boxed == 1 ? [(0, 1)]
            : [];
        // Bag indices 1 and 4 need at least five boxes, index 1 needs two, and a single box can
        // only hand over index 0.
        screen.FillForChecks([(chosen, 1)], handed);
        // Run the counters on, so the forecast board has something due.
        if (mode == "soon")
        {
            // 1758 seconds of counter time pass before the redraw, so forecasts are due on the
            // board.
            screen.Counters.Tick(1758f);
        }
        // Redrawn so the layout reflects the filled checks and any forecast change.
        ui.Begin(width, height);
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(width, height, player);
        // The counter and the bag scrolled part way down.
        if (mode == "scrolled")
        {
            // Half the counter's scroll range and 0.6 of the bag's, then one more draw to lay the
            // boxes out at those offsets.
            screen.ScrollForChecks(true, screen.WellForChecks(true).Item5 * 0.5f);
            screen.ScrollForChecks(false, screen.WellForChecks(false).Item5 * 0.6f);
            ui.Begin(width, height);
            widgets.BeginFrame(new Vector2(-1, -1));
            screen.Draw(width, height, player);
        }
        IReadOnlyList<(ItemDefinition? definition, float x, float y, float w, float h, float area)> models = screen.BoxesForChecks(mode != "bag");
        (float, float, float, float, float) well = screen.WellForChecks(mode != "bag");
        // The first card wholly inside the well, for the pointer to rest on.
        (ItemDefinition? definition, float x, float y, float w, float h, float area) blade =
            models.Where(b => b.y >= well.Item2 && b.y + b.h <= well.Item2 + well.Item4)
                .Skip(mode == "bag" ? 3 : 0)
                .FirstOrDefault();
        // `--trade-shot STATE@WxH hover=ID`: the same counter with the
        // pointer parked on the named card.
        if (hover is not null)
        {
            // A named hover searches counter and bag alike and overrides the first-card pick; an
            // unmatched name leaves the pointer off-screen.
            blade = screen.BoxesForChecks(true).Concat(screen.BoxesForChecks(false))
                .FirstOrDefault(b => string.Equals(b.Item?.Id, hover, StringComparison.OrdinalIgnoreCase));
        }
        // A pointer at (-1, -1) rests over nothing, so no card shows a hover.
        Vector2 pointer = blade.definition is null
            ? new Vector2(-1f, -1f)
            : new Vector2(blade.x + blade.w * 0.5f, blade.y + blade.h * 0.5f);
        ui.Begin(width, height);
        widgets.BeginFrame(pointer);
        screen.Draw(width, height, player);

        SoftRaster soft = new(width, height);
        // The same paper and rules the game draws under the table.
        Buffer.BlockCopy(UiShot.Paint(ui, width, height), 0, soft.Rgb, 0, soft.Rgb.Length);
        foreach (var view in screen.Views)
        {
            Model(soft, view);
        }

        // The overlay is painted over the models.
        ui.Begin(width, height);
        screen.DrawOverlay(width, height, player);
        // The overlay is painted onto the existing pixels, keeping the models beneath it.
        Buffer.BlockCopy(UiShot.Paint(ui, width, height, soft.Rgb), 0, soft.Rgb, 0, soft.Rgb.Length);
        // A held good's face, drawn over the overlay on its own cleared
        // rectangle.
        if (screen.Still is { } still)
        {
            // The rectangle is cleared to the card fill so the held good is not drawn over
            // whatever lay there.
            soft.Rect((int)still.ClipX, (int)still.ClipY, (int)(still.ClipX + still.ClipW), (int)(still.ClipY + still.ClipH),
                new Vector3(ItemCard.Fill.X, ItemCard.Fill.Y, ItemCard.Fill.Z), true);
            Model(soft, still);
        }
        PngFile.Write(output, width, height, soft.Rgb);

        int boxes = screen.BoxesForChecks(true).Count;
        Console.WriteLine($"Wrote {output}: {boxes} boxes on the counter, {screen.BoxesForChecks(false).Count} in the bag, {screen.Views.Count} models drawn.");
        return 0;
    }

    /// One good, posed and projected the way the counter draws it, clipped
    /// to its panel.
    static void Model(SoftRaster raster, TradeScreen.CounterView view)
    {
        // Clipping to the panel keeps the model inside its card.
        Vector3 Lens(Vector3 g) => new(g.X, -g.Y, -g.Z);
        // Floor and ceiling widen the clip to whole pixels, so no edge of the card is cut short.
        raster.Clip((int)MathF.Floor(view.ClipX), (int)MathF.Floor(view.ClipY),
                    (int)MathF.Ceiling(view.ClipX + view.ClipW), (int)MathF.Ceiling(view.ClipY + view.ClipH));
        // The page's projection -- screen up is world -y.
        Vector3 middle = new(view.X + view.W * 0.5f, -(view.Y + view.H * 0.5f), 0f);

        bool stance = CounterPose.Laid(view.Item);
        // Pose and spacing both come from CounterPose, the same functions
        // the game uses.
        foreach (var (head, headless) in CounterPose.HeadlessBlades(view.Item))
        {
            if (head.Mesh is not { } surface)
            {
                continue;
            }
            // A fresh palette copy per head keeps item colours from leaking into the shared block
            // palette.
            Vector3[] palette = Blocks.Palette.ToArray();
            palette[48] = SceneRenderer.ParseHex(view.Item.Visual.Primary);
            palette[49] = SceneRenderer.ParseHex(view.Item.Visual.Secondary);
            palette[50] = SceneRenderer.ParseHex(view.Item.Visual.Accent);
            raster.Mesh(surface,
                CounterPose.Transform(head, stance, view.Spin, view.PxPerVoxel, view.Middle),
                middle + CounterPose.Apart(headless, view.Spin, view.PxPerVoxel),
                Lens, Vector3.UnitZ, b => palette[b], Vector3.Zero, 0f);
        }
        // Clipping is reset so the next model or rectangle is not confined to this card.
        raster.ClipAll();
    }

}
