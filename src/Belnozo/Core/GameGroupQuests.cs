using System;
using Belnozo.Online;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ==== The learner group quest - the door, the board, the run ====

    // One tick of the party quest, seen from this side. Something may arrive
    // whatever the player is doing - a hand-over is a popup, the run is a screen.
    private void TickGroupQuests(OnlineSession session, float dt)
    {
        // The party and the clock are read once, so every check below this tick sees the same
        // offer and the same moment.
        var party = session.Party;
        double now = session.ClockNow;

        switch (_handOver.Judge(party.Offer, now, OnlineInPlay, _screen != Screen.None))
        {
            case HandOverVerdict.ShowPopup: HandOverShowPopup(); break;
            case HandOverVerdict.BeginAlone: HandOverBeginAlone(); break;
        }
        // Checked after Judge, so a popup that Judge has just raised is closed at once if the
        // party screen is already gone or play has stopped.
        if (_handOver.PopupUp && (_screen != Screen.QuestParty || !OnlineInPlay))
            HandOverBeginAlone(); // the popup must never outlive the screen that owns it

        if (_screen == Screen.QuestParty && _handOver.PopupUp)
        {
            // The offer closed refused or with no one come - then the run is the player's.
            if (party.Offer is { Open: false } held
                && held.Quest == _partyQuest?.Id && (held.Refused || held.Entries.Count == 0)
                && now - _partyAskedAt > 0.5)
                HandOverBeginAlone();
        }
        else if (_screen == Screen.QuestParty)
        {
            // A refused offer means the run begins with the party as it stands, while an empty one
            // sends the player back to the playscreen.
            if (party.Offer is { Open: false } refused && refused.Quest == _partyQuest?.Id && refused.Refused)
                 PartyBegin();
            else if (party.Offer is { Open: false } gone && gone.Quest == _partyQuest?.Id
                     && gone.Entries.Count == 0 && now - _partyAskedAt > 0.5)
                FinishPartyScreen(); // nobody came - back to the playscreen
            else if (!OnlineInPlay) FinishPartyScreen();
        }

        // An invitation to someone else's party - told once per invitation,
        // Y/N answer it (AnswerQuestInviteKey).
        if (party.InviteAt(now) is { } invite)
        {
            // The key joins quest and host, so a new invitation to the same quest from another
            // host is still told.
            if (_questInviteTold != invite.Quest + invite.HostNetId && OnlineInPlay)
            {
                _questInviteTold = invite.Quest + invite.HostNetId;
                Audio.Sfx.Play("level_up", 0.5f, 1f);
                Told($"{invite.Host} ASKS YOU TO HELP WITH {invite.Title} - Y JOINS - N DECLINES");
            }
        }
        else _questInviteTold = null;

        // Called every tick; ShowPartyBalance only touches the player when the values differ from
        // those last applied.
        ShowPartyBalance(party.State);

        if (party.InParty) _partyLastAt = now;

        // ===== The leader's fight: only the hosting leader in the story's scene
        // runs it; anyone else drops the swings gathered for it. ==========
        bool leading = party.Hosting && InStoryPhase && session.InScene;
        // Ticked even when not leading, so the hosted fight sees the drop to false on the same
        // tick.
        _hostedParty.Tick(dt, leading, party.Present, party.Blows);
        // Swings gathered while not leading are dropped here, so they cannot pile up and land all
        // at once when leading starts.
        if (!leading) party.Blows.Clear();
        TickPartyWalls(session, leading);
    }

    // A member's health cap and damage scale, applied to the player only when they change.
    private void ShowPartyBalance(GqState? state)
    {
        // These are the values for no party: a cap of zero means no cap and a scale of 1 leaves
        // damage as it is.
        float cap = 0f, scale = 1f;
        if (state is { Role: GqRole.Member } member)
        {
            cap = member.HealthCap;
            scale = member.DamageScale;
        }
        if (cap == _balancedCap && scale == _balancedScale) return;
        _balancedCap = cap;
        _balancedScale = scale;
        // A cap of zero is sent as null, so the clamp is lifted instead of capping health at zero.
        _player.SetQuestClamp(cap > 0f ? cap : null, scale);
    }

    private void PartyDropOffer() => _online?.PartyCommand(GqCommandKind.Cancel);

    private void PartySceneEdge() => _hostedParty?.Reset();

    // The leader fell: the hosted fight starts again for the party.
    private void TheLeaderFell()
    {
        // Offline, or with no hosted fight, a fallen leader has nothing to restart.
        if (!Online || _hostedParty is not { } hosted) return;
        if (hosted.Fell(_player.Position, _player.Facing))
            Console.WriteLine("Quest: the leader fell - the party's fight starts again for every member in the scene.");
    }
}
