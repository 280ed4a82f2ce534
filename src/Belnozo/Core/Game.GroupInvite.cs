using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.Items;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ==== Answering a group invitation

    // Y/N on the popup. TRUE only when a popup was actually answered, so a stray
    // N (or the popup lapsing under the key) types a letter. Ignored inside the
    // box: typing Y is never an answer to anything.
    private bool AnswerInviteKey(Key key)
    {
        var session = _online;
        if (session == null || !OnlineInPlay || _screen != Screen.None || ChatOpen || VoiceKeyIs(key)) return false;
        // If the invitation has expired by the time the key lands, this returns false and the key
        // is handled as ordinary input.
        if (session.Group.InviteAt(session.ClockNow) == null) return false;
        // Every key other than Y declines.
        if (key == Key.Y) session.AcceptInvite(); else session.DeclineInvite();
        return true;
    }

    private void DrawGroupInvite(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay) return;
        if (_online is not { } session) return;
        if (session.Group.InviteAt(session.ClockNow) is not { } invite) return;
        GroupInvitePopup.Draw(_widgets, uiWidth, uiHeight, invite.From,
            invite.ExpiresAt - session.ClockNow, mouseFree: _screen != Screen.None,
            () => session.AcceptInvite(), () => session.DeclineInvite(),
            // The popup never takes the keyboard; the keys answer only where they are free.
            socialKey: SocialKeyLive);
    }

    // Y and N are free in the open world - nothing else answers them. Inside a
    // screen they are the screen's own keys (the mouse still answers the popup).
    private bool SocialKeyLive => _screen == Screen.None && !StoryHoldsControls
                                  && !Napping && !FishingHoldsTheAngler;
}
