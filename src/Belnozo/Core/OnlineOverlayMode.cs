namespace Belnozo.Core;

/// <summary>What the online overlay shows over the game or the title.</summary>
public enum OnlineOverlayMode
{
    None,
    Connecting,
    Joining,
    FailedAtTitle,
    FailedInGame,
}
