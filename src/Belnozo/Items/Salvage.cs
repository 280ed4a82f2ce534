using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

/// <summary>The breakdown bench: a forged weapon or armour piece is taken apart and its materials come
/// back — per cell of its grid, priced through the bench ledger, capped at what the piece was paid,
/// and divided by the salvage rate. What comes back goes to the player's stock, or is dropped when
/// there is no room.</summary>
public static class Salvage
{
    /// <summary>Whether a forging level reaches the salvage gauge.</summary>
    public static bool UnlockedFor(int forging) => forging >= Belnozo.Core.CombatTuning.Current.SalvageForgingLevel;

    /// <summary>
    /// UnlockedAll opens salvage regardless of forging level.
    /// </summary>
    public static bool UnlockedFor(Belnozo.Core.Player smith) => smith.UnlockedAll || UnlockedFor(smith.Attributes.Forging);

    /// <summary>What taking one down would give back, per material: its cost, and the part of it that
    /// comes back at the salvage rate.</summary>
    public readonly record struct Row(ForgeMaterial Material, int Cost, int Back);

    public static List<Row> Rows(ItemDefinition item, int forging)
    {
        var cells = CellsOf(item);
        if (cells.Count == 0) return new();
        // The divisor is at least 1, so a zero or negative tuning value never divides by zero.
        var per = Math.Max(1, Belnozo.Core.CombatTuning.Current.SalvageBlocksPerBlock);
        return BenchLedger.BillFor(cells, forging).Select(line =>
        {
            // What's there when it's given up: the smith keeps what the piece actually cost, no more.
            var cost = item.Paid != null && item.Paid.TryGetValue(line.Key, out var had) ? Math.Min(line.Value, had) : line.Value;
            // Integer division floors: cost 7 at 3 per block returns 2.
            return new Row(line.Key, cost, cost / per);
        }).OrderByDescending(r => r.Cost).ThenBy(r => r.Material).ToList();
    }

    public static Dictionary<ForgeMaterial, int> Yield(ItemDefinition item, int forging)
        => Rows(item, forging).Where(r => r.Back > 0).ToDictionary(r => r.Material, r => r.Back);

    public static Dictionary<ForgeMaterial, int> Yield(ItemDefinition item, Belnozo.Core.Player smith) => Yield(item, smith.Attributes.Forging);

    /// <summary>Tear a piece down: give it up, then hand its materials to the player.</summary>
    public static (int kept, int dropped) Break(Belnozo.Core.Player player, ItemDefinition item)
    {
        var back = Yield(item, player);
        // Nothing is given up when it would return nothing, such as when every cost is below the
        // per-block rate.
        if (back.Count == 0) return (0, 0);
        // The piece is taken first; if that fails, no materials are handed out.
        if (!player.RelinquishItem(item)) return (0, 0);
        int kept = 0, dropped = 0;
        foreach (var (material, qty) in back)
        {
            var g = player.GiveMaterial(material, qty);
            kept += g.Kept;
            dropped += g.Dropped;
        }
        return (kept, dropped);
    }

    /// <summary>The slot a weapon is wearing, for naming it when it goes.</summary>
    public static EquipSlot? SlotOf(Belnozo.Core.Player player, ItemDefinition item)
    {
        foreach (var (s, worn) in player.Equipment.Worn) if (ReferenceEquals(worn, item)) return s;
        return null;
    }

    public static bool CanSalvage(ItemDefinition item) => !item.Quest && CellsOf(item).Count > 0;

    /// <summary>Material ▸ count: one per grid cell of the weapon's or armour's forge layout.</summary>
    private static Dictionary<ForgeMaterial, int> CellsOf(ItemDefinition item)
    {
        var d = new Dictionary<ForgeMaterial, int>();
        // A weapon grid wins over an armour grid; an item with neither yields no cells and cannot
        // be salvaged.
        if (item.Forge is { } f) foreach (var c in f.Cells) d[c.Material] = d.GetValueOrDefault(c.Material) + 1;
        else if (item.ArmourForge is { } a) foreach (var c in a.Cells) d[c.Material] = d.GetValueOrDefault(c.Material) + 1;
        return d;
    }
}
