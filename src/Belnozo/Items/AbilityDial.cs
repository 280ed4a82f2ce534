namespace Belnozo.Items;

/// <summary>
/// The tuning dials a special attack exposes to the forge and the boss card. Flags, so one
/// attack's set is read with a single mask test.
/// </summary>
[Flags]
public enum AbilityDial
{
    None = 0,
    Damage = 1,
    Cooldown = 2,
    Duration = 4,
    Speed = 8,
    Radius = 16,
}
