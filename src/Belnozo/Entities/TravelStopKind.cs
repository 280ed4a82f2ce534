namespace Belnozo.Entities;

/// <summary>What a fast-travel stop is. Village and Town name the same kind of stop (a settlement's
/// board), so a save written before the kind existed reads back as either; Homestead is a station on
/// a player's land.</summary>
public enum TravelStopKind
{
    Village,
    Town = Village,
    Homestead,
}
