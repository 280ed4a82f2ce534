namespace Belnozo.Core.Intro;

/// <summary>
/// PAYBACK's stages, in story order. The camp's fight is Camp and the four stages after it, and
/// the arena stands from the camp through the boss, so the order stays.
/// </summary>
public enum PaybackStage
{
    Waiting,
    Huddle,
    Talk,
    Away,
    Briefing,
    Camp,
    Entrance,
    Boss,
    Aftermath,
    Leaving,
    Homeward,
    Done,

    // The raid is over and PAYBACK not yet begun.
    None = Waiting,
    // Freed from the huddle, the talk begins.
    Released = Talk,
    // The lead out to the camp, and the camp's hold: the cage, the interview and the promise.
    Lead = Away,
    Interview = Briefing,
    Caged = Camp,
    Promised = Entrance,
    Plunder = Boss,
    BossDown = Aftermath,
}
