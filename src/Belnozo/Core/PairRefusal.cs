namespace Belnozo.Core;

/// <summary>Why two blades were not joined into a pair, or None when they were.</summary>
public enum PairRefusal
{
    None,
    NotAPair,
    HandsBusy,
    BladesMoved,
    NotPlaced,
    NoRoom,
}
