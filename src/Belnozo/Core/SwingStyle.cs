namespace Belnozo.Core;

/// <summary>
/// The shape of a swing as the body draws it. Sent in two bits (Online/RemoteCombat.cs), so there
/// are four and no more; a body that is not swinging carries Stab.
/// </summary>
public enum SwingStyle
{
    Stab,
    SweepLeft,
    SweepRight,
    Overhead,
}
