namespace Belnozo.Core;

/// <summary>How a party frame shows a member: close by, far off, dead, in another place, or settled at home.</summary>
public enum FrameState
{
    Near,
    Far,
    Dead,
    Elsewhere,
    Settled,
}
