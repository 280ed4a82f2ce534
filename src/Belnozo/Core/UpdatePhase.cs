namespace Belnozo.Core;

/// <summary>Where the game's update stands, as the menu's banner shows it. Idle is nothing to say.</summary>
public enum UpdatePhase
{
    Idle,
    Offered,
    Checking,
    Downloading,
    Unpacking,
    Restarting,
    Updated,
    Failed,
}
