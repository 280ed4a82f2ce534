using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The whole loop: walk, mine, place, save, dream.</summary>
public sealed partial class Game : IDisposable
{
    /// <summary>Passes the click to the official window while it is up; otherwise a click on its pill opens it.</summary>
    private bool OfficialPress(Vector2 ui)
    {
        int uiW = Math.Max(1, (int)(_window.FramebufferSize.X / UiScaleFor(_window.FramebufferSize)));
        // While the window is open, every click goes to it and is reported handled, wherever it
        // lands.
        if (_officialWindow is { IsOpen: true })
        {
            _widgets.Click(ui);
            _officialHeld = true;
            return true;
        }

        // The pill shows only at the Gamemaker's bench; the portal lays it out in its own row.
        if (!AtGamemakerBench || OfficialWindow.PillAt(uiW, _screen == Screen.Portal) is not { } pill) return false;
        // The edges are inclusive, so a click on the pill's border counts.
        if (ui.X < pill.X || ui.Y < pill.Y || ui.X > pill.X + pill.W || ui.Y > pill.Y + pill.H) return false;

        OfficialUi.Open(OfficialJournal.Shared);
        _officialHeld = true;
        return true;
    }

    /// <summary>Releases the widget the official window holds; false when it holds none.</summary>
    private bool OfficialRelease()
    {
        if (!_officialHeld) return false;
        _officialHeld = false;
        return true;
    }

    /// <summary>Carries a keystroke to the open official window; false when none is open.</summary>
    private bool OfficialKey(Key key) =>
        _officialWindow is { IsOpen: true } && OfficialUi.OnKeyDown(key, OfficialJournal.Shared);

    private bool OfficialCharacter(char c) =>
        _officialWindow is { IsOpen: true } && OfficialUi.OnCharacter(c, OfficialJournal.Shared);

    /// <summary>Saves and restarts the game with the same command line, so a newly found library is loaded.</summary>
    private void RestartForLibrary()
    {
        // Without a process path there is nothing to start, so the game keeps running unchanged.
        string? exe = Environment.ProcessPath;
        if (exe is null) return;
        GuardedUnsaved(() =>
        {
            // The journal is saved before the new process starts, so the restarted game reads the
            // current state.
            OfficialJournal.Shared?.SaveState();
            var start = new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            // The restarted game gets the same arguments we were started with.
            foreach (string arg in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(arg);
            // The new game is started first; only then does this window close.
            try { System.Diagnostics.Process.Start(start); }
            catch (System.ComponentModel.Win32Exception) { return; }   // the start failed: stay running
            // Reached only after the start succeeded. A failed start returns above and leaves this
            // window open.
            _window.Close();
        });
    }

    // ------------------------------ online ------------------------------

    /// <summary>True while an online session exists.</summary>
    private bool Online => _online != null;

    /// <summary>Opens the online session for a signed-in player. A ticket the handoff still holds is used for
    /// this play; otherwise the accounts object asks for a fresh one.</summary>
    private void BeginOnline(OnlineSignIn signIn, OnlineHandoff? handoff = null)
    {
        var existing = _online;
        // A live session is kept as is. Only a failed or closed one is replaced, and it is
        // disposed first.
        if (existing is not null && existing.Now is not (OnlineSession.Phase.Failed or OnlineSession.Phase.Closed))
        {
            // A session is already running.
            return;
        }
        _online?.Dispose();

        // The handoff's accounts object is reused when there is one.
        var accounts = handoff?.Accounts
            ?? new OnlineAccounts(null, null, null);
        _online = new OnlineSession(signIn, _remotes,
            token =>
            {
                // A ticket held by the handoff is taken once. Any later ticket request goes to the
                // accounts object.
                var held = handoff?.TakeTicket();
                return held is { } resolved
                    ? Task.FromResult((resolved.Status, resolved.Ticket, resolved.Error))
                    : accounts.TicketAsync(token);
            });
        _online.Connect();
        // Resets the per-session state, so nothing from an earlier session carries into this one.
        _onlineStarted = false;
        _onlineLanding = null;
        _onlinePersonalIn = 30f;
        _onlineDayLength = null;
        _onlineNote = "";
        _handOver.Release();
        _pause.Online = true;
        _map.HidesGamemaker = true;
        _player.FlyMode = false;
        OnlineShopOn();
        HookOnlineStory();
        ResetOnlineDungeons();
    }

    /// <summary>Asks the shared game to set the spawn at a bed the player slept in.</summary>
    private void OnlineSlept(string kind)
    {
        if (!Online || kind != "bed" || !OnlineInPlay || _online is not { } session) return;
        uint seq = session.SendSlept();
        // A sequence of 0 means nothing was sent, and a 0 must never enter the pending set.
        if (seq == 0) return;   // nothing was sent: nothing to wait for
        // Caps the pending set. Answers that never come are dropped in bulk instead of growing the
        // set without bound.
        if (_sleepPending.Count > 4096) _sleepPending.Clear();
        _sleepPending.Add(seq);
    }

    /// <summary>Asks the shared game to spend one attribute point. The point is spent only at the answer.</summary>
    private void OnlineSpend(Attribute which)
    {
        if (!Online || !OnlineInPlay || _online is not { } session) return;
        uint seq = session.SendSpend(which);
        if (seq == 0) return;
        // Same cap as the sleep set, but smaller.
        if (_spendPending.Count > 256) _spendPending.Clear();
        _spendPending.Add(seq);
    }

    /// <summary>Asks the shared game to apply a training lesson; the answer is shown in the dialogue.</summary>
    private bool OnlineLesson(Villager person, TrainingOffer offer)
    {
        if (!Online) return false;
        // Online but not yet in play, the lesson is swallowed: returning true keeps the local path
        // from applying it offline.
        if (!OnlineInPlay || _online is not { } session) return true;
        var order = new BenchOrder { Work = BenchWork.Lesson, DesignId = offer.Id, Who = OnlineShopLink.Ref(person) };
        // Only the latest lesson's sequence is remembered. An answer to an earlier one is reported
        // as an ordinary bench line.
        _lessonSeq = session.SendBench(order);
        return true;
    }

    /// <summary>Sends a bench order when online. An order too large to send is reported locally.</summary>
    private bool OnlineBenchOrder(BenchOrder order)
    {
        if (!Online) return false;
        if (!OnlineInPlay || _online is not { } session) return true;
        if (order.Overfull) { Told("TOO LARGE TO MAKE ONLINE"); return true; }
        uint seq = session.SendBench(order);
        if (seq == 0) return true;
        if (order.Work == BenchWork.Salvage) _salvageSeq = seq;
        return true;
    }

    private void TickOnlineBenches(OnlineSession session)
    {
        while (session.SpendAnswers.TryDequeue(out var sp))
        {
            // Drops answers to asks we did not send or already cleared. A Done result stays
            // silent.
            if (!_spendPending.Remove(sp.Seq)) continue;
            if (sp.Outcome != ItemOutcome.Done) Told(sp.Line.Length > 0 ? sp.Line : BenchRequests.Words(sp.Outcome));
        }
        // Spawn answers are drained either way; only our own asks are reported.
        while (session.SpawnAnswers.TryDequeue(out var set))
        {
            // The story bot sees every spawn answer, not only ours.
            if (_bot is not null) StoryBotHeardSpawn(set);
            if (!_sleepPending.Remove(set.Seq)) continue;
            if (set.Outcome != ItemOutcome.Done) Told(set.Line.Length > 0 ? set.Line : BenchRequests.Words(set.Outcome));
        }
        while (session.BenchResults.TryDequeue(out var r))
        {
            string line = BenchRequests.Words(r.Outcome, r.Line);
            if (r.Outcome == ItemOutcome.Done && r.Xp > 0)
                _entities.AddText(_player.Position + new Vector3(0f, Player.Height + 1.4f, 0f), $"+{r.Xp} XP", XpInk, 2.5f);
            // A sequence of 0 never matches, so a result with no sequence cannot be taken for the
            // lesson's.
            if (r.Seq != 0 && r.Seq == _lessonSeq)
            {
                _lessonSeq = 0;
                if (_screen == Screen.Dialogue) _dialogue.Said(line, r.Outcome == ItemOutcome.Done);
                else if (line.Length > 0) Told(line);
            }
            else
            {
                // A salvage result is shown both in the salvage screen and as a told line.
                if (r.Seq == _salvageSeq && line.Length > 0) _salvage.Said(line);
                if (line.Length > 0) Told(line);
            }
        }
    }

    private OnlineSession.CorrectionPlacer CorrectionPlacer =>
        _correctionPlacer ??= new OnlineSession.CorrectionPlacer(PlaceCorrection);

    /// <summary>
    /// Moves the player by <paramref name="wanted"/> with the owed correction. While riding or flying the move is
    /// applied as it is.
    /// </summary>
    private Vector3 PlaceCorrection(Vector3 wanted, Vector3 owed, bool force)
    {
        // Riding or flying skips the block-aware move. The wanted step is applied whole and the
        // owed correction is ignored.
        if (_vehicles.Riding is not null || _player.FlyMode)
        {
            _player.Position += wanted;
            return wanted;
        }
        return CorrectionMove.Place(_player, _world, wanted, owed, force);
    }

    /// <summary>Settles where the captain is felt while not riding.</summary>
    private Vector3 CorrectedSpot(Vector3 feet) =>
        _vehicles.Riding is null ? CorrectionMove.SpotFor(_player, _world, feet) : feet;

    /// <summary>
    /// Stands the captain back on clear ground when the other game's truth left the body inside blocks.
    /// </summary>
    private void RescueEmbeddedCaptain(float dt)
    {
        // The wait counts down even on frames where the rescue is skipped.
        if (_rescueWait > 0) _rescueWait -= dt;
        if (!Online || !OnlineInPlay || !_player.IsAlive || _player.FlyMode || InStoryPhase || InWorldBossFight) return;
        if (_vehicles.Riding is not null || _rescueWait > 0) return;
        switch (CorrectionMove.Rescue(_player, _world))
        {
            case CorrectionMove.Rescued.Moved:
                Console.WriteLine($"Online: the captain was inside blocks at {_player.Position:F1} and is stood on clear ground.");
                break;
            case CorrectionMove.Rescued.NoClearGround:
                // When no clear ground was found, the rescue waits a second before searching again
                // instead of searching every frame.
                _rescueWait = 1f;   // try again a second later
                break;
        }
    }

    // ------------------------------ private homes ------------------------------

    /// <summary>The name of the key that invites to, accepts and leaves a design.</summary>
    public static string HomeDesignKeyName => Key.C.ToString().ToUpperInvariant();

    /// <summary>Sets the homes up for the session: online the designs come from the server and no blocks are
    /// written back.</summary>
    private void BeginOnlineHomes()
    {
        // Online, the homes never write blocks into the world, since the designs come from the
        // server.
        _homes.WritesBlocks = !Online;
        _personalHomes = Online ? new PersonalHomes(_world) : null;
        _design = new DesignState();
        // Negative infinity stands for no state heard yet. Any invitation in the default state is
        // ignored anyway, because HasInvitation is checked first.
        _designHeardAt = double.NegativeInfinity;
        _designInviteTold = "";
    }

    /// <summary>Applies the server's design views and invitation states.</summary>
    private void TickOnlineDesign(OnlineSession session)
    {
        while (session.DesignViews.TryDequeue(out var view)) ApplyDesignView(view);
        while (session.DesignStates.TryDequeue(out var state))
        {
            _design = state;
            _designHeardAt = session.ClockNow;
            // The inviter is reset to empty when no invitation stands, so a second invitation from
            // the same player rings again.
            if (state.HasInvitation && _designInviteTold != state.From)
            {
                // A bell, once per inviter.
                _designInviteTold = state.From;
                Sfx.Play("level_up", 0.5f);
            }
            else if (!state.HasInvitation) _designInviteTold = "";
        }
    }

    /// <summary>Shows a design from the server; a leaving view restores the local homes.</summary>
    private void ApplyDesignView(DesignView view)
    {
        if (view.Show) _homes.ViewDesign(view.X, view.Z, view.Host, view.Furniture.Select(f => f.ToSaved()));
        else _homes.EndView();
        // Runs after both showing and ending a view, so the personal homes match what is shown.
        SyncPersonalHomes();
    }

    /// <summary>Prop slots as drawn: a design being shown adds its furniture.</summary>
    private List<(string Model, Vector3 Base, bool Flip, int Staff)> DrawnProps()
    {
        var props = VisibleProps();
        // Inside a dungeon the viewed design's props are not drawn.
        if (_homes.Viewing is null || _dungeons.Inside is not null) return props;
        _drawnPropsBuffer.Clear();
        _drawnPropsBuffer.AddRange(props);
        _drawnPropsBuffer.AddRange(_homes.ViewedProps());
        return _drawnPropsBuffer;
    }

    /// <summary>Seconds of invitation left, counted from the clock the design arrived on.</summary>
    private double DesignInvitationLeft(OnlineSession session)
    {
        if (!_design.HasInvitation) return 0;
        // The countdown runs on the session clock. For example, 20 seconds offered and 5 elapsed
        // leaves 15, and it may go below zero.
        return _design.Seconds - (session.ClockNow - _designHeardAt);
    }

    /// <summary>'C' answers the design state: accepts an invitation, leaves a shown design, or invites.
    /// Ignored while chat is open or the key is the voice key.</summary>
    private bool AnswerDesignKey(Key key)
    {
        if (key != Key.C) return false;
        var session = _online;
        if (session is null || !OnlineInPlay || _screen != Screen.None || ChatOpen || VoiceKeyIs(key)) return false;
        // The order matters: accepting an invitation comes before leaving a view, and leaving
        // comes before inviting.
        if (DesignInvitationLeft(session) > 0) { session.SendDesign(DesignAskKind.Accept); return true; }
        if (_design.Viewing || _design.Guests.Count > 0) { session.SendDesign(DesignAskKind.Leave); return true; }
        if (_design.Prompts.Count > 0) { session.SendDesign(DesignAskKind.Invite, _design.Prompts[0]); return true; }
        return false;
    }

    /// <summary>Esc declines a standing invitation. True when one stood.</summary>
    private bool DeclineDesignInvitation()
    {
        var session = _online;
        if (session is null || !OnlineInPlay || _screen != Screen.None || DesignInvitationLeft(session) <= 0) return false;
        session.SendDesign(DesignAskKind.Decline);
        // Clears the invitation at once, so the prompt disappears before the server's next state
        // arrives.
        _design.HasInvitation = false;
        return true;
    }

    internal static string? DesignPromptLine(in DesignState state, double secondsLeft)
    {
        var key = "[" + HomeDesignKeyName + "]";
        // The line shown follows the same order as the key: invitation, then viewing, then guests,
        // then invite prompt.
        if (state.HasInvitation && secondsLeft > 0)
            return $"{state.From.ToUpperInvariant()} INVITES YOU TO THEIR DESIGN - {key} ACCEPT";
        if (state.Viewing)
            return $"VIEWING {state.Host.ToUpperInvariant()}'S DESIGN - {key} BACK TO MINE";
        if (state.Guests.Count > 0)
            return $"{state.Guests[0].ToUpperInvariant()} IS VIEWING YOUR DESIGN - {key} STOP SHOWING";
        if (state.Prompts.Count > 0)
            return $"{key} INVITE {state.Prompts[0].ToUpperInvariant()} TO YOUR DESIGN";
        return null;
    }

    private void DrawDesignPrompt(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay || _screen != Screen.None || _online is not { } session) return;
        double left = DesignInvitationLeft(session);
        string? line = DesignPromptLine(_design, left);
        if (line is null) return;
        const int Scale = 2;
        float width = BitmapFont.Measure(line, Scale);
        float x = uiWidth * 0.5f - width * 0.5f;
        float y = uiHeight * 0.5f + 78f;
        bool invited = _design.HasInvitation && left > 0;
        _ui.Rect(x - 10f, y - 6f, width + 20f, BitmapFont.GlyphHeight * Scale + 12f, new Vector4(0.05f, 0.06f, 0.09f, 0.88f));
        _ui.RectOutline(x - 10f, y - 6f, width + 20f, BitmapFont.GlyphHeight * Scale + 12f, 1f, invited ? Widgets.Accent : Widgets.Border);
        _ui.Text(x, y, Scale, invited ? Widgets.Accent : Widgets.White, line);
        // The bar sits 2 pixels under the text box, which pads 6 pixels below the text. Hence 2 +
        // 12 beneath the glyph height.
        float barY = y + BitmapFont.GlyphHeight * Scale + 2f + 12f;
        if (invited)
        {
            _widgets.Bar(x - 10f, barY - 6f, width + 20f, 4f,
                (float)Math.Clamp(left / DesignMsg.InviteSeconds, 0f, 1f), Widgets.Accent);
            _ui.Text(uiWidth * 0.5f - BitmapFont.Measure("ESCAPE DECLINES") * 0.5f, barY + 2f, 1,
                Widgets.Dim, "ESCAPE DECLINES");
        }
        else if (_design.Sent.Count > 0 && !_design.Viewing && _design.Guests.Count == 0)
        {
            var sent = $"INVITATION SENT TO {_design.Sent[0].ToUpperInvariant()}";
            _ui.Text(uiWidth * 0.5f - BitmapFont.Measure(sent) * 0.5f, barY, 1, Widgets.Dim, sent);
        }
    }

    /// <summary>The remote players to draw; none on the menu vista or while the story plays alone.</summary>
    private IReadOnlyCollection<RemotePlayer>? RemotesDrawn => (!_menuVista && !_storyAlone) ? _remotes.All : null;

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
        if (_online is not { } session || !OnlineInPlay || _screen != Screen.None || ChatOpen || VoiceKeyIs(key)) return false;
        if (DungeonPlateUp) return false;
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
