using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ==== Answering a quest invitation ===

    // Y/N on the popup. TRUE only when a popup was actually answered, so a stray
    // N (or the popup lapsing under the key) types a letter. Ignored inside the
    // box: typing Y into chat is never an answer to anything.
    private bool AnswerQuestInviteKey(Key key)
    {
        var session = _online;
        // A key bound to voice is left for voice, even when it is Y or N.
        if (session == null || !OnlineInPlay || _screen != Screen.None || ChatOpen || VoiceKeyIs(key)) return false;
        if (session.Party.InviteAt(session.ClockNow) == null) return false;
        // Any key other than Y is sent as a decline; the caller decides which keys reach this
        // method.
        session.PartyCommand(key == Key.Y ? GqCommandKind.Accept : GqCommandKind.Decline);
        return true;
    }

    // The screen shows the quest the party is running, and the offer only while
    // it is for that quest.
    private void DrawQuestParty(int uiWidth, int uiHeight)
    {
        GqOffer? offer = _online?.Party.Offer;
        // An offer for a different quest is hidden, so the screen never shows another quest's
        // entries.
        if (offer is { } held && held.Quest != _partyQuest?.Id) offer = null;
        _questParty.Draw(uiWidth, uiHeight, _partyQuest?.Title ?? "", offer,
            (_online?.ClockNow ?? 0) - _partyAskedAt, _handOver.PopupUp);
    }

    private void DrawQuestInvite(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay) return;
        if (_online is not { } session) return;
        if (session.Party.InviteAt(session.ClockNow) is not { } invite) return;
        QuestInvitePopup.Draw(_widgets, uiWidth, uiHeight, invite,
            session.Party.InviteExpiresAt - session.ClockNow, mouseFree: _screen != Screen.None,
            () => session.PartyCommand(GqCommandKind.Accept),
            () => session.PartyCommand(GqCommandKind.Decline));
    }

    private void DrawQuestPartyCard(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay) return;
        if (_online is not { } session) return;

        // A role of None means no party card is drawn at all.
        if (session.Party.State is not { } state || state.Role == GqRole.None) return;
        QuestPartyCard.Draw(_widgets, state);
    }
}
