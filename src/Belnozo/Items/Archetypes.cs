using System.Numerics;

namespace Belnozo.Items;

/// <summary>A code-side move: the forge chooses one per weapon.</summary>
public static class Archetypes
{
  public static string DisplayName(Archetype archetype) => archetype.ToString();

  public static bool IsRanged(Archetype archetype) => archetype is Archetype.Bow or Archetype.Musket;

  /// <summary>True when the move's strike begins at a tracked point rather than at the body
  /// itself: a bow's string, a musket's muzzle, a spear's point. The sword, axe, greatsword
  /// and dagger connect where they are swung.</summary>
  public static bool HasReleasePoint(Archetype archetype) => IsRanged(archetype) || archetype == Archetype.Spear;

  /// <summary>True when the move accepts an aim direction.</summary>
  public static bool CanAim(Archetype archetype) => HasReleasePoint(archetype);

  /// <summary>
  /// A spear has a release point but no ammo.
  /// </summary>
  public static AmmoKind AmmoFor(Archetype archetype) => archetype switch
  {
    Archetype.Bow => AmmoKind.Arrow,
    Archetype.Musket => AmmoKind.Bullet,
    _ => AmmoKind.None
  };
}

/// <summary>Display names for the equip slots (the enum's own words are already clean English).</summary>
public static class EquipSlots
{
  /// <summary>
  /// The mount label carries its key hint after two spaces.
  /// </summary>
  public static string DisplayName(this EquipSlot slot) => slot switch
  {
    EquipSlot.Feet => "Boots",
    EquipSlot.Mount => "Mount  (B)",
    _ => slot.ToString()
  };
}

public static class Rarities
{
  /// <summary>The name colour: white for common, up through legendary gold.</summary>
  public static Vector4 Colour(this Rarity rarity) => rarity switch
  {
    Rarity.Uncommon => new Vector4(0.45f, 0.85f, 0.40f, 1f),
    Rarity.Rare => new Vector4(0.35f, 0.60f, 0.95f, 1f),
    Rarity.Epic => new Vector4(0.72f, 0.45f, 0.95f, 1f),
    Rarity.Legendary => new Vector4(0.98f, 0.68f, 0.22f, 1f),
    _ => new Vector4(0.88f, 0.88f, 0.88f, 1f),
  };

  /// <summary>How much rarer tiers hit harder, for the generator and the tuner.</summary>
  public static float PowerScale(Rarity rarity) => rarity switch
  {
    Rarity.Uncommon => 1.25f,
    Rarity.Rare => 1.6f,
    Rarity.Epic => 2.1f,
    Rarity.Legendary => 2.8f,
    _ => 1f,
  };
}
