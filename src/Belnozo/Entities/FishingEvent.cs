namespace Belnozo.Entities;

/// <summary>
/// What happened on a fishing line during a step, in the order a catch runs.
/// </summary>
public enum FishingEvent
{
    None,
    Plop,
    FishAppeared,
    Nibble,
    Strike,
    Reel,
    Landed,
    Escaped,
    Spooked,
    Bored,
    ReeledIn,
}
