namespace Belnozo.Entities;

/// <summary>
/// Whether a seed can go down where the player is looking, and why not. The keeper reads the
/// verdict as room or none, not a patch of soil, fields full; the aim marker reads the same
/// verdicts as fits, not a patch and fields full - one value under both names.
/// </summary>
public enum Placing
{
    Fits,
    NoRoom,
    NotAPatch,
    ShareFull,
    FieldsFull,
    Room = Fits,
    NotSoil = NotAPatch,
    FleetFull = FieldsFull,
}
