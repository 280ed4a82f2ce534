using Belnozo.Online;

namespace Belnozo.Core;

// The Gamemaker online: the Portal is the live screen, and only for the one the server has told so.
public sealed partial class Game
{
    /// <summary>Whether the server has told this player they are the Gamemaker, in a build with the tools, on a
    /// live connection.</summary>
    private bool OnlineGamemaker => Edition.GamemakerTools && _online is { IsGamemaker: true, Now: OnlineSession.Phase.Joined };

    /// <summary>The portal goes live with the session, or offline without one.</summary>
    private void OpenedPortal()
    {
        if (_online is { } session) _portal.GoLive(session);
        else _portal.GoOffline();
    }
}
