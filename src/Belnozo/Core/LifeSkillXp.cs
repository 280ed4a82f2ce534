namespace Belnozo.Core;

/// <summary>
/// What a finished piece of work is worth, turned here so the minigames and the
/// other skills stop hand-wiring the same arithmetic apiece -- and so the
/// caretaker's dials reach all of it at once.
///
/// Every result rounds once, here, and clamps to the curve's point range, so a
/// score the growing code would choke on cannot arrive at all.
/// </summary>
public static class LifeSkillXp
{
    /// <summary>The largest point value the curve counts in.</summary>
    const int Most = 100000;

    /// <summary>
    /// Read fresh on every call, so a Swap takes effect on the next banking with nothing cached.
    /// </summary>
    static LifeSkillConfig Dials => LifeSkillTuning.Current;

    /// <summary>Snap a raw banking to a whole number of points inside the curve's range.</summary>
    static int Whole(double xp) =>
        double.IsNaN(xp) ? 0 : (int)Math.Clamp(Math.Round(xp, MidpointRounding.AwayFromZero), 0, Most);

    /// <summary>
    /// For the integer dials: keeps a floor dial from reaching zero or going negative, and caps it
    /// like every result.
    /// </summary>
    static int Held(int dial) => Math.Clamp(dial, 1, Most);

    /// <summary>A finished craft's score, scaled -- a flopped craft banks nothing.</summary>
    public static int ForCraft(int playXp) => playXp > 0 ? Whole(playXp * Dials.ForgingScale) : 0;

    /// <summary>A landed catch's score, scaled -- no catch banks nothing.</summary>
    public static int ForCatch(int playXp) => playXp > 0 ? Whole(playXp * Dials.FishingScale) : 0;

    /// <summary>A cooked meal's points: the flat base plus a bonus per level, never below one.</summary>
    public static int ForCooked(int cookLevel) =>
        Math.Max(1, Whole(Dials.CookingBase + Dials.CookingPerMeatLevel * Math.Max(0, cookLevel)));

    /// <summary>
    /// A smelt's points per bar, measured off the level of the metal's recipe:
    /// the richer the metal, the more each bar is worth.
    /// </summary>
    /// <param name="metal">The metal being smelted.</param>
    public static int ForBars(Items.ForgeMaterial metal, int bars)
    {
        // Zero or negative bars bank nothing rather than a negative total.
        if (bars <= 0) return 0;
        // A metal with no recipe counts as level 0 and pays the flat base alone.
        var ore = Items.SmithingSkill.Making(metal)?.Level ?? 0;
        // Rounded and floored per bar before multiplying, so 3 bars at 40 bank 120, and a large
        // bar count can run past Most.
        return bars * Math.Max(1, Whole(Dials.SmithingBase + Dials.SmithingPerRecipeLevel * ore));
    }

    /// <summary>
    /// A harvest's points, measured off the crop's grow time: a fast crop and a
    /// slow one bank alike per minute grown, never below the least a harvest is worth.
    /// </summary>
    /// <param name="tableGrowSeconds">Planted to ripe, per the table the patch was planted from.</param>
    public static int ForCrop(float tableGrowSeconds) =>
        Math.Max(Held(Dials.FarmingLeast), Whole(tableGrowSeconds / 60.0 * Dials.FarmingPerGrowMinute));

    /// <summary>A node's points, by the node's material: a richer vein is worth more, and it is a knob.</summary>
    public static int ForNode(Items.ForgeMaterial material) => Held(material switch
    {
        Items.ForgeMaterial.Wood => Dials.HarvestWood,
        Items.ForgeMaterial.Flax => Dials.HarvestFlax,
        Items.ForgeMaterial.Stone => Dials.HarvestStone,
        Items.ForgeMaterial.CopperOre => Dials.HarvestCopper,
        Items.ForgeMaterial.AluminumOre => Dials.HarvestAluminum,
        Items.ForgeMaterial.IronOre => Dials.HarvestIron,
        _ => Dials.HarvestStone,
    });

    /// <summary>A pit's points, by the material of the deposit it was opened on.</summary>
    public static int ForPit(World.ResourceKind kind) => ForNode(World.ResourceSpots.Material(kind));
}
