namespace Belnozo.Core;

/// <summary>Which moment of a press-and-hold charge a <see cref="ChargeEvent"/> tells of.</summary>
public enum ChargeEventKind
{
    /// <summary>The press: the charge starts to fill.</summary>
    Begin,
    /// <summary>The charge is full.</summary>
    Ready,
    /// <summary>Let go: the lunge starts.</summary>
    Release,
    /// <summary>The charged blow lands.</summary>
    Strike,
    /// <summary>A hop during the charge.</summary>
    Hop,
}
