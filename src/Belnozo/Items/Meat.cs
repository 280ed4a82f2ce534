using Belnozo.Entities;

namespace Belnozo.Items;

/// <summary>
/// What a killed creature is worth as meat: the mob's own body decides, and a slime is not food
/// at all.
/// </summary>
public static class Meat
{
    private static readonly string[] Oozes = { "sumpslime", "mire_ooze", "cap_ooze" };

    public static MeatCut? CutFrom(MobBlueprint print)
    {
        // NPCs, world bosses and bodies without cells never yield meat.
        if (print.IsNpc || print.IsWorldBoss || print.Cells.Count == 0) return null;
        if (Array.Exists(Oozes, id => string.Equals(id, print.Id, StringComparison.OrdinalIgnoreCase))) return null;

        // The body's own material decides, not a flag we would have to keep in step. The most
        // used material decides.
        var counts = new Dictionary<MobMaterial, int>();
        foreach (var cell in print.Cells)
        {
            counts.TryGetValue(cell.Material, out var seen);
            counts[cell.Material] = seen + 1;
        }
        // Ties between materials go to the lowest enum value, so the same body always gives the
        // same answer whatever the cell order.
        var leading = counts.OrderByDescending(e => e.Value).ThenBy(e => (int)e.Key).First().Key;
        if (!IsFlesh(leading)) return null;

        return Larder.CutFor(print.HeightMetres);
    }

    /// <summary>Whether a creature yields meat at all.</summary>
    public static bool Yields(MobBlueprint print) => CutFrom(print) != null;

    /// <summary>Whether a species is flesh.</summary>
    public static bool IsFlesh(MobSpecies species) => species is
        MobSpecies.Wolf or MobSpecies.Brute or MobSpecies.Sheep or
        MobSpecies.Boar or MobSpecies.Stag or MobSpecies.Vulture or
        MobSpecies.Yeti;

    /// <summary>Whether a material is an animal's: its flesh, or a coat the creature palette paints (fur, dark fur, hide).</summary>
    private static bool IsFlesh(MobMaterial material) =>
        material is MobMaterial.Leather or MobMaterial.Flesh or MobMaterial.Fur or MobMaterial.FurDark or MobMaterial.Hide;
}
