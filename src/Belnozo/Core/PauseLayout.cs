namespace Belnozo.Core;

/// <summary>
/// The pause menu as laid out: its rows, whether it offers leaving the server or a portal, and the
/// panel's height and the top of the interface.
/// </summary>
internal sealed record PauseLayout(
    IReadOnlyList<PauseRowKind> Rows, bool LeaveServer, bool Portal, float PanelHeight, float InterfaceTop);
