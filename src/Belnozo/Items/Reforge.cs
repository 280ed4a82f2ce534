namespace Belnozo.Items;

/// <summary>Puts every forged weapon of a catalogue back on the numbers its own design gives:
/// each one is reopened in the forge and its design applied again, so a weapon saved under
/// older forge numbers says what the forge says today. Name, id, rarity and the stats the forge
/// does not set are kept (<see cref="ForgeDesign.ApplyTo"/>).</summary>
public static class Reforge
{
    /// <summary>Every weapon whose forged numbers moved: its file, its name, and its headline
    /// number (damage, or block for a shield) before and after. With <c>dryRun</c> nothing is
    /// written; otherwise each moved weapon is saved.</summary>
    public static List<(string File, string Name, float From, float To)> Run(ItemDatabase items, bool dryRun)
    {
        var moved = new List<(string File, string Name, float From, float To)>();
        foreach (var item in items.Weapons.OrderBy(i => i.Id, StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (item.Forge is not { } blueprint) continue;
            var design = new ForgeDesign(blueprint.Kind, blueprint);
            StatKind headline = design.Kind == ForgeWeaponKind.Shield ? StatKind.Block : StatKind.Damage;
            StatKind[] governed = design.Kind == ForgeWeaponKind.Shield
                ? [StatKind.Block, StatKind.Durability, StatKind.Weight]
                : [StatKind.Damage, StatKind.Durability, StatKind.Weight, StatKind.AttackSpeed];
            var before = governed.Select(item.Stat).ToArray();
            float from = item.Stat(headline);
            design.ApplyTo(item);
            // Only a stat the forge sets counts as a move; the blueprint and colour it rewrites too
            // are not numbers a reader checks.
            if (governed.Select(item.Stat).SequenceEqual(before)) continue;
            moved.Add((Path.Combine(items.Directory, item.Id + ".json"), item.Name, from, item.Stat(headline)));
            if (!dryRun) items.Save(item);
        }
        return moved;
    }
}
