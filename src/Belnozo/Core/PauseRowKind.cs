namespace Belnozo.Core;

/// <summary>What one row of the pause menu does.</summary>
public enum PauseRowKind
{
    Abandon,
    Inventory,
    LeaveFight,
    Portal,
    Report,
    Resume,
    Save,
    Settings,
    Social,
    Teleport,
    Unstuck,
}
