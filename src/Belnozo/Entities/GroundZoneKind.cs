namespace Belnozo.Entities;

/// <summary>What a <see cref="GroundZone"/> on the floor is: a warning ring, a venom pool, a puddle, or something falling.</summary>
public enum GroundZoneKind
{
    Warning,
    Venom,
    Puddle,
    Falling,
}
