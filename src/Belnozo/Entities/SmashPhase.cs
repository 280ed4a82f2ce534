namespace Belnozo.Entities;

/// <summary>Where an air smash is: not smashing, gathering in the air, diving, striking the ground, or
/// getting up. Sent as a byte.</summary>
public enum SmashPhase : byte
{
    None,
    Gather,
    Dive,
    Impact,
    Recover,
}
