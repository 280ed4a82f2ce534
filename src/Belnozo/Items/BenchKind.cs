namespace Belnozo.Items;

/// <summary>
/// Every worked bench. Benches are saved and sent as numbers, so a new one is appended: the
/// altar stays last.
/// </summary>
public enum BenchKind
{
    Armour,
    Weapon,
    Carpenter,
    Vehicle,
    Office,
    Oven,
    Mill,
    SmallMill,
    Drafting,
    Furnace,
    Altar,
}
