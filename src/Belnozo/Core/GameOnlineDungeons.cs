using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using System.IO.Compression;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

// The dungeons online: the server's copies, joined, entered and left through the session.
public sealed partial class Game
{
    private void ResetOnlineDungeons()
    {
        if (_dungeons.Mirror) _dungeons.LeaveMirror();
        _copy = null;
        _copyInside = false;
        _copyHeads = 0;
        _plateOn = false;
        _plateAlpha = 0;
        _dungeonLids.Clear();
        _dungeonPromptTold = 0;
        _dungeonPressedAt = double.NegativeInfinity;
    }

    /// <summary>True while the together-only plate is up or fading.</summary>
    private bool DungeonPlateUp => _plateOn || _plateAlpha > 0.02f;

    /// <summary>
    /// The stair key, online: blocked while the plate is up, otherwise handed to the shared game, which decides.
    /// Presses are sent at most every third of a second.
    /// </summary>
    private bool OnlineDungeonPress()
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        // While the plate is up, the key is swallowed only when in or entering a dungeon.
        // Otherwise it falls through to the ordinary handlers.
        if (DungeonPlateUp) return _dungeons.Inside is not null || _copy is not null;
        if (_dungeons.Inside is { } entered)
        {
            // One step, one exchange; repeats of the key add nothing but wire load.
            if (_dungeons.Prompt(_player) is null) return false;
            // Presses closer together than 0.33 seconds are still swallowed but not sent. Entering
            // and using share this timer.
            if (session.ClockNow - _dungeonPressedAt >= 0.33)
            {
                _dungeonPressedAt = session.ClockNow;
                session.SendDungeon(DungeonAsk.Use, 0, 0, 0);
            }
            return true;
        }
        // Near an entrance the server is asked to let us in.
        if (_dungeons.EntranceNear(_player.Position) is not { } ours) return false;
        // Shares the 0.33-second timer with the in-dungeon branch above.
        if (session.ClockNow - _dungeonPressedAt >= 0.33)
        {
            _dungeonPressedAt = session.ClockNow;
            session.SendDungeon(DungeonAsk.Enter, 0, ours.SiteX, ours.SiteZ);
        }
        return true;
    }

    /// <summary>The prompt as the player sees it: their own, or another group's door to join.</summary>
    private string? DungeonPrompt()
    {
        if (Online && _dungeons.Inside is null && _online is { } session)
        {
            var door = _dungeons.EntranceNear(_player.Position);
            if (door is not null && session.Dungeons.ForDoor(door.SiteX, door.SiteZ) is { } offer)
                return $"JOIN {offer.From.ToUpperInvariant()}'S {door.Blueprint.Name.ToUpperInvariant()}  E";
        }
        return _dungeons.Prompt(_player);
    }

    /// <summary>
    /// Y and N while an offer stands: Y joins, any other key declines the prompt or hides the standing line.
    /// </summary>
    private bool AnswerDungeonKey(Key key)
    {
        if (_online is not { } session || !OnlineInPlay || _screen != Screen.None || ChatOpen || VoiceKeyIs(key) || DungeonPlateUp) return false;
        double now = session.ClockNow;
        // An offer prompt outranks the standing line. Any key other than Y declines it.
        if (session.Dungeons.PromptAt(now) is { } offer)
        {
            if (key == Key.Y) JoinDungeon(offer);
            else DeclineDungeon(offer);
            return true;
        }
        if (StandingLineShown(session, now) is { } standing)
        {
            // On the standing line, a key other than Y only hides it and sends no decline to the
            // server.
            if (key == Key.Y) JoinDungeon(standing);
            else session.Dungeons.Hide(standing.Instance);
            return true;
        }
        return false;
    }

    /// <summary>The standing line's offer while nothing outranks it; null when it would not show.</summary>
    private DungeonOffer? StandingLineShown(OnlineSession session, double now)
    {
        // The standing line yields to being in a dungeon or building a copy, and to pending group
        // or party invitations.
        if (_dungeons.Inside is not null || _copy is not null
            || session.Group.InviteAt(now) is not null || session.Party.InviteAt(now) is not null) return null;
        return session.Dungeons.StandingAt(now);
    }

    private void JoinDungeon(DungeonOffer offer)
    {
        if (_online is not { } session) return;
        session.SendDungeon(DungeonAsk.Join, offer.Instance, 0, 0);
        // The offer is marked answered, so the prompt for it does not come back.
        session.Dungeons.Answered(offer.Instance);
        // Joining also hides the standing line for the same instance.
        session.Dungeons.Hide(offer.Instance);
    }

    private void DeclineDungeon(DungeonOffer offer)
    {
        if (_online is not { } session) return;
        session.SendDungeon(DungeonAsk.Decline, offer.Instance, 0, 0);
        session.Dungeons.Answered(offer.Instance);
    }

    /// <summary>Joins a dungeon chosen from the social tab's list.</summary>
    private void JoinDungeonFromTab(int instance)
    {
        if (_online is not { } session || !OnlineInPlay || DungeonPlateUp) return;
        DungeonOffer? offer = null;
        foreach (var candidate in session.Dungeons.Joinable())
            if (candidate.Instance == instance) { offer = candidate; break; }
        if (offer is not { } joining) return;
        JoinDungeon(joining);
        if (_screen == Screen.Social) CloseScreen();
    }

    /// <summary>Draws the offer card, or the standing line while playing and no plate is up.</summary>
    private void DrawDungeonCards(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay || _online is not { } session) return;
        double now = session.ClockNow;
        if (session.Dungeons.PromptAt(now) is { } offer)
        {
            double left = session.Dungeons.SecondsLeft(offer, now);
            DungeonPromptCard.Draw(_widgets, uiWidth, uiHeight, offer, left, offer.Seconds, mouseFree: _screen != Screen.None,
                () => JoinDungeon(offer), () => DeclineDungeon(offer));
            return;
        }
        if (_screen == Screen.None && !DungeonPlateUp && StandingLineShown(session, now) is { } standing)
            DungeonPromptCard.Standing(_widgets, uiWidth, standing);
    }

    /// <summary>Draws the together-only plate over the scene.</summary>
    private void DrawDungeonPlate(int uiWidth, int uiHeight)
    {
        if (!Online || !DungeonPlateUp) return;
        // With no session the age reads 0, so the plate draws as if just raised.
        double age = _online?.ClockNow is { } now ? now - _plateSince : 0;
        DungeonPlate.Draw(_widgets, uiWidth, uiHeight, _copyName.Length > 0 ? _copyName : "THE DUNGEON",
            _plateAlpha, age, leaving: _plateLeaving);
    }

    /// <summary>Applies the shared dungeon states and events, the prompt, and the plate's fade.</summary>
    private void TickOnlineDungeons(OnlineSession session, float dt)
    {
        if (!OnlineInPlay) { _plateAlpha = 0f; return; }
        RemoteDungeons dungeons = session.Dungeons;
        while (dungeons.TakeState(out var state)) ApplyDungeonState(session, state);
        while (dungeons.TakeEvent(out var e)) ApplyDungeonEvent(e);

        // Lids the server reported opened are opened in the mirrored chamber too.
        if (_dungeons.Mirror && _dungeons.Inside is { } inside
            && _dungeonLids.TryGetValue(DungeonKeys.SiteKey(inside.Blueprint.Id, inside.SiteX, inside.SiteZ), out var shared))
            _dungeons.MirrorOpened(shared);

        double now = session.ClockNow;
        if (dungeons.PromptAt(now) is { } question)
        {
            // Sounds the bell and prints the line once per instance. The tracker resets to 0 once
            // no prompt stands, so a later offer from the same instance rings again.
            if (_dungeonPromptTold != question.Instance)
            {
                _dungeonPromptTold = question.Instance;
                Sfx.Play("level_up", 0.5f);
                Told($"{question.From.ToUpperInvariant()} WENT INTO {question.Dungeon.ToUpperInvariant()} - Y JOINS - N SAYS NOT NOW");
            }
        }
        else _dungeonPromptTold = 0;

        if (_plateOn)
        {
            bool ground = GroundUnderCaptain();
            // Records only the first frame the ground was seen loaded. A later loss of ground
            // resets it below, so the 0.6 seconds must run without a break.
            if (ground && double.IsNegativeInfinity(_plateGroundAt)) _plateGroundAt = now;
            if (!ground) _plateGroundAt = double.NegativeInfinity;
            bool settled = _copyInside || _plateLeaving;
            // A settled plate (inside the copy, or back out) drops once the ground has stayed
            // loaded for 0.6 seconds, or after 30 seconds in any case. An unsettled one, still
            // waiting for the server to put us inside, holds for up to 90 seconds.
            if ((settled && (!double.IsNegativeInfinity(_plateGroundAt) && now - _plateGroundAt >= 0.6
                || now - _plateSince > 30))
                || (!settled && now - _plateSince > 90))
                _plateOn = false;
        }
        float target = _plateOn ? 1f : 0f;
        // Eases the plate's opacity toward its target each frame: fast fade-in at rate 6 per
        // second, slow fade-out at 1.8. At 60 fps a fade-in step covers 10% of the remaining gap.
        // The Min keeps a long frame from overshooting past the target.
        _plateAlpha += (target - _plateAlpha) * Math.Min(1f, dt * (_plateOn ? 6f : 1.8f));
        // Snaps a nearly faded plate to zero, so DungeonPlateUp (which tests above 0.02) turns
        // false and the stair and answer keys work again.
        if (!_plateOn && _plateAlpha < 0.02f) _plateAlpha = 0f;
    }

    /// <summary>True when the captain's block and the one 32 blocks below it are both loaded.</summary>
    private bool GroundUnderCaptain()
    {
        int dx = (int)MathF.Floor(_player.Position.X), dy = (int)MathF.Floor(_player.Position.Y), dz = (int)MathF.Floor(_player.Position.Z);
        // Needs both the captain's block and the one 32 below loaded, so the body has real ground
        // under it before the plate lifts and does not fall into unloaded space.
        return _world.IsLoaded(dx, dy, dz) && _world.IsLoaded(dx, dy - 32, dz);
    }

    private void ApplyDungeonState(OnlineSession session, DungeonState state)
    {
        switch (state.Kind)
        {
            case StateKind.Prepare:
                BeginDescent(session, state);
                break;
            case StateKind.Inside:
                // An Inside state for a copy we never prepared, or for a different instance,
                // builds the copy here, so a missed Prepare still lands us in the right chamber.
                if (_copy is null || _copyId != state.Instance) BeginDescent(session, state);
                if (_copy is { } entered)
                {
                    _dungeons.EnterMirror(entered);
                    _copyInside = true;
                    _copyHeads = state.Members;
                    // The plate goes up again on entry without resetting _plateSince, so its
                    // 30-second cap counts from the start of the descent.
                    _plateOn = true;                     // the plate stays up until the ground under us is loaded
                    _plateGroundAt = double.NegativeInfinity;
                    _plateLeaving = false;
                }
                break;
            case StateKind.Left:
                if (state.Why.Length > 0) Told(state.Why);
                LeaveCopy(session, leaving: true);
                break;
            case StateKind.Failed:
                if (state.Why.Length > 0) Told(state.Why);
                LeaveCopy(session, leaving: false);
                // A failed dungeon drops the plate straight away. A normal leave instead raises it
                // over the world we return to.
                _plateOn = false;
                break;
        }
    }

    private void BeginDescent(OnlineSession session, DungeonState state)
    {
        // Any copy already laid is removed first, so only one dungeon copy sits in the world's
        // features at a time.
        LeaveCopy(session, leaving: false);
        string? refusal;
        var copy = DungeonCopies.Build(state.DungeonId, state.SiteX, state.SiteZ, state.GroundY, state.DoorX, state.DoorZ,
            state.RingX, state.RingZ, state.Started, out refusal);
        // When the copy cannot be built, the plate stays down and _copy stays null. A later Inside
        // state then tries the build again.
        if (copy is null) { Told("THIS GAME CANNOT BUILD THAT DUNGEON: " + refusal); return; }
        // The copy is overlaid on the generator's features so the chamber's blocks come from the
        // same blueprint the server uses.
        _world.Generator.Features.Overlay([copy]);
        PlanAheadOf(state.SiteX, state.SiteZ);
        _copy = copy;
        _copyId = state.Instance;
        _copyName = state.Name;
        _copyInside = false;
        _copyHeads = state.Members;
        _plateOn = true;
        _plateSince = session.ClockNow;
        _plateGroundAt = double.NegativeInfinity;
        _plateLeaving = false;
    }

    private void LeaveCopy(OnlineSession session, bool leaving)
    {
        if (_dungeons.Mirror) _dungeons.LeaveMirror();
        if (_copy is { } copy)
        {
            // The copy's feature is removed first, then the overrides, worked pits and lids inside it.
            _world.Generator.Features.Unlay(f => ReferenceEquals(f, copy));
            // Blocks dug inside the copy are forgotten, so they are not saved into the world file
            // and do not scar the real site.
            _world.ForgetOverridesIn(copy.Bounds);       // keeps the copy's digging off the file
            _resources.ForgetWorkedPitsIn(copy.Bounds.MinX, copy.Bounds.MinZ, copy.Bounds.MaxX, copy.Bounds.MaxZ);
            // The opened-lid record for the site is dropped, so a new run of the same dungeon
            // starts with its lids closed.
            _dungeonLids.Remove(DungeonKeys.SiteKey(copy.Blueprint.Id, copy.SiteX, copy.SiteZ));
        }
        _copy = null;
        _copyInside = false;
        _copyHeads = 0;
        if (leaving)
        {
            _plateOn = true;                             // leaving shows the plate on the world we returned to
            _plateLeaving = true;
            _plateSince = session.ClockNow;
            _plateGroundAt = double.NegativeInfinity;
        }
    }

    private void ApplyDungeonEvent(DungeonEvent e)
    {
        switch (e.Kind)
        {
            case EventKind.Announce:
                _entities.AddText(_player.Position + new Vector3(0f, Player.Height + 0.6f, 0f), e.Text, new Vector4(1f, 0.36f, 0.42f, 1f));
                break;
            case EventKind.Card:
                _titleCard.Show(e.Text);
                break;
            case EventKind.Fight:
                _dungeons.RemoteBossActive = e.Value != 0;
                break;
            case EventKind.Heads:
                _copyHeads = e.Value;
                break;
            case EventKind.Lever:
                _dungeons.MirrorDoorOpened(e.Value);
                break;
        }
    }

    /// <summary>Records the lid indices the server reported opened for a dungeon chamber. False when the key is
    /// not a dungeon's, so the ordinary lid path takes it.</summary>
    private bool OpenDungeonLids(string site, int[] indices)
    {
        if (!DungeonKeys.IsDungeonKey(site)) return false;
        // The set is created the first time a site is seen. Indices already present are ignored
        // because it is a set.
        if (!_dungeonLids.TryGetValue(site, out var known)) _dungeonLids[site] = known = new HashSet<int>();
        foreach (int index in indices) known.Add(index);
        return true;
    }

    /// <summary>The storage key of the mirrored chamber the captain is in, if any.</summary>
    private string? DungeonSiteKeyNow()
    {
        if (_dungeons.Inside is not { } dungeon || !_dungeons.Mirror) return null;
        return DungeonKeys.SiteKey(dungeon.Blueprint.Id, dungeon.SiteX, dungeon.SiteZ);
    }
}
