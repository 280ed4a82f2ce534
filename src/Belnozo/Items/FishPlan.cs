namespace Belnozo.Items;

/// <summary>A catch's body plan: how it is drawn, held and landed.</summary>
public enum FishPlan
{
    Fish,
    Eel,
    Crab,
    Snail,
    Clam,
    Lobster,
    Star,
    Shark,
    Octopus,
    Whale,
    TinyCrab,
    SmallCrab,
    Squid,
    Steak,
    Giant,
    FlatFish,
}
