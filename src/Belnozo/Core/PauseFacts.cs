namespace Belnozo.Core;

/// <summary>
/// What the pause menu needs to know about the current session to decide which rows it offers.
/// </summary>
internal readonly record struct PauseFacts(
    bool Tools, bool Online, bool GamemakerOnline, bool Abandon, bool LeavesFight);
