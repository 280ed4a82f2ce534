namespace Belnozo.Core;

/// <summary>What <see cref="GroupHandOver.Judge"/> tells the caller to do with a group quest's
/// start: keep waiting for the party, begin alone, or show the party popup.</summary>
public enum HandOverVerdict
{
    Wait,
    BeginAlone,
    ShowPopup,
}
