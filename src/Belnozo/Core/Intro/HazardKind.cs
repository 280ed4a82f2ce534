namespace Belnozo.Core.Intro;

/// <summary>What a hazard on the gauntlet's course is.</summary>
public enum HazardKind
{
    Wreck,
    Shark,
    Bolt,
    Barrel,
    Crate,
    Timber,
    Reef,
    Rapid,
}
