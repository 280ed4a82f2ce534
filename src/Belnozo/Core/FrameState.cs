namespace Belnozo.Core;

/// <summary>How a party frame shows a member: close by, far off, dead, or in another place. A
/// member settled within reach is shown as one close by.</summary>
public enum FrameState
{
    Near,
    Far,
    Dead,
    Elsewhere,
    Settled = Near,
}
