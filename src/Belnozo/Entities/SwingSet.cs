namespace Belnozo.Entities;

/// <summary>
/// The chain of blows a held weapon swings (<see cref="SwingSets.Of"/> picks it): each set has its
/// own blows in <see cref="SwingContact"/>. Sent as a byte, so new sets go at the end.
/// </summary>
public enum SwingSet : byte
{
    Sword1H,
    Sword2H,
    Dagger,
    Axe1H,
    Axe2H,
    Spear,
    Pickaxe,
    DualDaggers,
    DualAxes,
}
