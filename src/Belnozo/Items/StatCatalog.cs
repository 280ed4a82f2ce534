namespace Belnozo.Items;

// one row per stat kind: its name, range, default, unit and which gear shows it.
// Min/Max also clamp every value a StatBlock holds.
public readonly record struct StatMeta(
    StatKind Kind,
    string Display,
    float Min,
    float Max,
    float Default,
    string Suffix,   // unit printed after the value; "" prints a bare number
    bool ForWeapons,
    bool ForArmour,
    int Decimals = 2); // 0 for whole-number kinds like Durability, 2 for the rest

/// <summary>
/// The Meta row at each index must carry the StatKind of that index, because MetaFor looks rows up
/// by enum value and never checks Kind.
/// </summary>
public static class StatCatalog
{
    // indexed by StatKind; order here is the display order
    public static readonly StatMeta[] Meta =
    [
        new(StatKind.Damage,          "Damage",      0f, 500f,  10f, "",   true,  false, 0),
        new(StatKind.AttackSpeed,     "Attack Speed", 0.2f, 4.5f, 1f, "/s", true,  false),
        new(StatKind.Reach,           "Reach",       0.5f, 8f,   2.5f, "m", true,  false),
        new(StatKind.Weight,          "Weight",      0.1f, 120f,  3f, "kg", true,  true),
        new(StatKind.CritChance,      "Crit Chance", 0f,  1f,   0.05f, "%", true,  false),
        new(StatKind.CritMultiplier,  "Crit Damage", 1f,  6f,    1.5f, "x", true,  false),
        new(StatKind.StaggerPower,    "Stagger",     0f,  100f,  10f, "",  true,  false, 0),
        new(StatKind.Armour,          "Armour",      0f, 1000f,   5f, "",  false, true,  0),
        new(StatKind.MaxHealthBonus,  "Max Health",  0f, 1000f,   0f, "",  true,  true, 0),
        new(StatKind.MaxStaminaBonus, "Max Stamina", 0f, 1000f,   0f, "",  true,  true, 0),
        new(StatKind.MoveSpeedBonus,  "Move Speed",  -0.5f, 0.5f, 0f, "%", true,  true),
        new(StatKind.Durability,      "Durability",  0f, 1000f,  0f, "",   true,  false, 0),
        new(StatKind.Velocity,        "Velocity",    5f, 120f,   30f, "m/s", false, false, 0),
        new(StatKind.Block,           "Block",       0f, 0.95f,   0f, "%", false, false),
    ];

    /// <summary>
    /// A StatKind outside the table throws IndexOutOfRangeException.
    /// </summary>
    public static StatMeta MetaFor(StatKind kind) => Meta[(int)kind];
    /// <summary>
    /// Sets the length of every StatBlock's array, so adding a kind here widens all blocks.
    /// </summary>
    public static int Count => Meta.Length;
}
