namespace Belnozo.Core;

/// <summary>Why a press would start no blow now (Player.SwingBlockedBy); None when it would.</summary>
public enum SwingBlock
{
    None,
    InABlow,
    HoldConsumed,
    UnderASmash,
    AirPressWaiting,
    RangedWeapon,
    MealInHand,
    Eating,
    Guarding,
    Senseless,
    Dodging,
    UnderAMove,
}
