
namespace Belnozo.Items;

/// <summary>
/// What a trader asks for a weapon or armour piece, governed by the material it is made of
/// and scaled by how much power it carries for that material.
/// </summary>
public static class ItemPricing
{
    private const float Floor = 80f;
    private const float Ceiling = 800f;
    private static int Step(ForgeMaterial material) => material switch
    {
        ForgeMaterial.Copper or ForgeMaterial.Brass => 1,
        ForgeMaterial.Iron => 2,
        ForgeMaterial.Steel => 3,
        _ => 0,
    };
    /// <summary>The trader's asking price, or null for an item a stall does not carry.</summary>
    public static int? Ladder(ItemDefinition item)
    {
        if (item.Category != ItemCategory.Weapon && item.Category != ItemCategory.Armour) return null;
        var material = RingGear.MaterialOf(item);
        if (material == null) return null;
        // Steps 0 to 3 climb geometrically from 80 to 800: step 1 is about 172, step 2 about 371,
        // step 3 is 800. Unlisted materials sit at step 0, which is 80.
        float materialPrice = Floor * MathF.Pow(Ceiling / Floor, Step(material.Value) / 3f);
        float stiffness = ForgeMaterials.Get(material.Value).DamagePerBlock;
        float power = item.Stat(StatKind.Damage) + item.Stat(StatKind.Armour) * 1.5f;
        // sqrt(40) * 0.7 ≈ 4.43 times the material's damage per block. The floor of 1 keeps the
        // division finite when that value is zero or tiny.
        float reference = MathF.Max(1f, stiffness * MathF.Sqrt(40f) * 0.7f);
        float difficulty = Math.Clamp(power / reference, 0.5f, 1.6f);
        // Difficulty 0.5 to 1.6 maps linearly onto a factor of 0.8 to 1.2. A difficulty of 1 gives
        // about 0.98, which is about 785 for a step-3 material.
        float factor = 0.8f + (difficulty - 0.5f) / 1.1f * 0.4f;
        // The asking price is never below 1 coin.
        return Math.Max(1, (int)MathF.Round(materialPrice * factor));
    }
}
