namespace Belnozo.Items;

/// <summary>
/// Restates each equip slot's authored armour in the tier metals: brass at tier 2, iron at
/// tier 3, steel at tier 4 and skysteel at tier 5. A slot's basis is its non-unique armour
/// piece with the most forge cells, ties broken by id.
///
/// Only armour. A weapon's metal is read as a multiplier on wounds, and a shield has none.
/// </summary>
public static class ArmourLadder
{
    static readonly EquipSlot[] Slots = { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet };

    /// <summary>
    /// A copy of this piece with its most-used material swapped for <paramref name="metal"/>, and
    /// its armour and weight recomputed. Null when the piece has no forge cells, the metal is not
    /// an armour metal, or the most-used material already is that metal.
    /// </summary>
    public static ItemDefinition Restate(ItemDefinition basis, ForgeMaterial metal)
    {
        ArmourBlueprint source = basis.ArmourForge;
        // A null forge or an empty cell list leaves nothing to restate, so the piece is skipped
        // rather than priced at zero armour.
        if (source == null || source.Cells.Count == 0) return null;
        if (!ForgeMaterials.Get(metal).ForArmour) return null;

        // Work on a clone so the authored basis keeps its own cells; every tier is restated from
        // the same starting point.
        var piece = basis.Clone();
        var forge = piece.ArmourForge!;
        // The material filling the most cells is the one that is swapped.
        var cut = forge.Cells.GroupBy(cell => cell.Material).OrderByDescending(group => group.Count()).First().Key;
        // Swapping a metal for itself would only duplicate the basis under a new id, so that tier
        // is left out.
        if (cut == metal) return null;

        foreach (var cell in forge.Cells)
            if (cell.Material == cut) cell.Material = metal;

        // Armour and weight come from the swapped cells, so they must be recomputed after the
        // loop, not before.
        var design = new ArmourForgeDesign(forge);
        piece.SetStat(StatKind.Armour, design.ComputeArmour());
        piece.SetStat(StatKind.Weight, design.ComputeWeight());

        // The id is the basis id plus the lower-case metal, e.g. "helm_a" restated in Steel
        // becomes "helm_a_steel".
        piece.Id = $"{basis.Id}_{metal.ToString().ToLowerInvariant()}";
        piece.Name = $"{ForgeMaterials.Get(metal).Display} {SlotWord(basis.Slot)}";
        // The restated piece is never unique, even when its name and stats differ from the basis.
        piece.Unique = false;
        return piece;
    }

    /// <summary>Every restated piece.</summary>
    public static IEnumerable<ItemDefinition> Pieces(IEnumerable<ItemDefinition> authored)
    {
        var all = authored.ToList();
        foreach (var slot in Slots)
        {
            // Ties on cell count go to the lowest id under ordinal comparison, so the same
            // authored set always picks the same basis.
            var basis = all
                .Where(i => !i.Unique
                         && i.Category == ItemCategory.Armour && i.Slot == slot
                         && i.ArmourForge is { Cells.Count: > 0 })
                .OrderByDescending(i => i.ArmourForge!.Cells.Count)
                .ThenBy(i => i.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (basis == null) continue;

            // Tier 1 has no metal, so the loop yields at most four pieces per slot.
            for (int tier = 1; tier <= 5; tier++)
            {
                var metal = MetalFor(tier);
                if (metal == null) continue;
                var piece = Restate(basis, metal.Value);
                if (piece != null) yield return piece;
            }
        }
    }

    static ForgeMaterial? MetalFor(int tier) => tier switch
    {
        2 => ForgeMaterial.Brass,
        3 => ForgeMaterial.Iron,
        4 => ForgeMaterial.Steel,
        5 => ForgeMaterial.Skysteel,
        _ => null,
    };

    static string SlotWord(EquipSlot slot) => slot switch
    {
        EquipSlot.Head => "Helm",
        EquipSlot.Chest => "Cuirass",
        EquipSlot.Legs => "Greaves",
        EquipSlot.Feet => "Boots",
        _ => "Guard",
    };
}
