namespace Belnozo.Entities;

/// <summary>What became of a thrown spear: it left the hand, it stuck, or it is gone.</summary>
public enum SpearEvent
{
    Thrown,
    Planted,
    Gone,
}
