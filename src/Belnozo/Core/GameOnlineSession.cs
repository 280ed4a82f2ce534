/*
 * Runs the online side of the game: land office asks, mayors' seats, relics, the per-frame session
 * tick and opening a session. Asks to the server such as claims and arrangements return at once
 * with a "checking" line. A nonzero sequence number in fields like _onlineClaimSeq or
 * _onlineArrangeSeq marks the ask as pending, and answers are collected on later frames.
 * TickOnline polls the session first, starts the world once the player is joined, then restores
 * fresh character data and runs each sub-tick before flushing. BeginOnline must create and connect
 * a session before any of this does anything.
 */
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The online session's side of the game: the land office, items and trades,
/// the mayors' seats, chests, relics, progress and the per-frame session tick.
/// </summary>
public sealed partial class Game : IDisposable
{
    /// <summary>Asks the server to claim a square; the answer arrives later.</summary>
    private HomesteadOffice.ClaimResult OnlineClaimNow(SquareKey square, WildScene scene)
    {
        OnlineSession? session = _online;
        if (session == null)
        {
            return HomesteadOffice.ClaimResult.Refused(
                "THE LAND OFFICE IS NOT ANSWERING", ClaimKind.FirstHomestead);
        }

        // A nonzero _onlineClaimSeq means an earlier claim is still pending, so only one claim is
        // in flight; a second press just repeats the checking line.
        if (_onlineClaimSeq != 0u)
        {
            return HomesteadOffice.ClaimResult.Refused(
                "THE LAND OFFICE IS CHECKING...", ClaimKind.FirstHomestead);
        }

        uint seq = session.SendHomestead(new HsAsk
        {
            Kind = HsAskKind.Claim,
            MinX = square.MinX,
            MinZ = square.MinZ,
        });
        // SendHomestead returning zero is treated as the ask not having gone out.
        if (seq == 0u)
        {
            return HomesteadOffice.ClaimResult.Refused(
                "THE LAND OFFICE IS NOT ANSWERING", ClaimKind.FirstHomestead);
        }

        // Keep the pending claim's sequence, square and send time on the session clock, and clear
        // any note left from an earlier claim.
        _onlineClaimSeq = seq;
        _onlineClaimSquare = square;
        _onlineClaimAt = session.ClockNow;
        _onlineClaimNote = "";
        // Even a sent claim is reported as refused for now, so nothing is granted locally until
        // the server's answer is taken in a later tick.
        return HomesteadOffice.ClaimResult.Refused(
            "THE LAND OFFICE IS CHECKING...", ClaimKind.FirstHomestead);
    }

    /// <summary>Why an online edit cannot start yet, or null when it can.</summary>
    private string? OnlineEditNotReady(HomesteadRecord record)
    {
        OnlineSession? session = _online;
        if (session == null || session.Now != OnlineSession.Phase.Joined)
        {
            return "THE LAND OFFICE IS NOT ANSWERING";
        }

        // Until the session ledger reports content for this record's id and revision, the edit is
        // held back with a line asking the player to retry.
        if (!session.Ledger.ContentIs(record.Id, record.Revision))
        {
            return "YOUR LAND IS STILL BEING TOLD - TRY AGAIN IN A MOMENT";
        }

        return null;
    }

    /// <summary>An edit session whose arrangements go through the server.</summary>
    private EditSession OnlineEditSession(string id)
    {
        // Placeable reuses this lookup, so a piece missing from the asset database is refused
        // before PlaceableAsset is asked about it.
        Func<string, AssetBlueprint> assetOf = piece => _assetDatabase.Find(piece);
        // Clearing the arrange state here stops a new edit session from picking up a pending
        // sequence, answer or revision left over from an earlier one.
        _onlineArrangeSeq = 0u;
        _onlineArrangeAnswer = null;
        _onlineArrangedRevision = 0;
        return new EditSession
        {
            Host = OnlineHostNow,
            Id = id,
            Ask = (revision, plan) => OnlineArrangeAsk(id, revision, plan),
            Answer = TakeOnlineArrangeAnswer,
            BuildStrokes = StrokesFor,
            Extras = new HomesteadOffice.PlacementExtras
            {
                Plans = ResolverForHomesteads(),
                AssetOf = assetOf,
                Placeable = piece => assetOf(piece) != null
                    && HomesteadPlacement.PlaceableAsset(piece, assetOf),
            },
            Settled = () => _onlineArrangedRevision == 0
                || OnlineLaidUpTo(id, _onlineArrangedRevision),
        };
    }

    /// <summary>Sends an arrangement; null when it went out.</summary>
    private string? OnlineArrangeAsk(string id, int revision, HomesteadPlan plan)
    {
        OnlineSession? session = _online;
        if (session == null || session.Now != OnlineSession.Phase.Joined)
        {
            return "THE LAND OFFICE IS NOT ANSWERING";
        }

        byte[] packed = HsPlans.Pack(plan);
        // Plans that pack to more than 65536 bytes are refused before anything is sent.
        if (packed.Length > 65536)
        {
            return "THIS LAND HOLDS AS MUCH AS IT MAY";
        }

        uint seq = session.SendHomestead(new HsAsk
        {
            Kind = HsAskKind.Arrange,
            Homestead = id,
            BaseRevision = revision,
            Packed = packed,
        });
        if (seq == 0u)
        {
            return "THE LAND OFFICE IS NOT ANSWERING";
        }

        // The answer and arranged revision are cleared so TakeOnlineArrangeAnswer and Settled
        // reflect only this ask.
        _onlineArrangeSeq = seq;
        _onlineArrangeBase = revision;
        _onlineArrangeAt = session.ClockNow;
        _onlineArrangeAnswer = null;
        _onlineArrangedRevision = 0;
        return null;
    }

    /// <summary>Takes the server's answer to the pending arrangement.</summary>
    private void FinishOnlineArrange(HsResult word)
    {
        // Clearing the sequence first stops the 20-second give-up in TakeOnlineArrangeAnswer from
        // firing for an ask that has been answered.
        _onlineArrangeSeq = 0u;
        bool done = word.Outcome == HsOutcome.Done;
        // Moved only when the server says Done and the revision changed. With base 4 and an answer
        // of 5, the arranged revision becomes 5 and Settled waits for it. Done with 4 plays no
        // coins and tells nothing.
        bool moved = done && word.Revision != _onlineArrangeBase;
        if (moved)
        {
            _onlineArrangedRevision = word.Revision;
            Sfx.Play("coins", 0.7f, 1f);
            Told(word.Line);
        }

        // The answer is parked here for TakeOnlineArrangeAnswer to hand out on its next call.
        _onlineArrangeAnswer = new HomesteadOffice.ArrangeResult(
            done, word.Line, null, moved, null, null, null);
    }

    /// <summary>The arrangement answer once, or a refusal when the server went quiet.</summary>
    private HomesteadOffice.ArrangeResult? TakeOnlineArrangeAnswer()
    {
        HomesteadOffice.ArrangeResult? answer = _onlineArrangeAnswer;
        // A parked answer is handed out exactly once and then cleared.
        if (answer is not null)
        {
            _onlineArrangeAnswer = null;
            return answer;
        }

        if (_onlineArrangeSeq != 0u)
        {
            OnlineSession? session = _online;
            // While an ask is pending and more than 20 seconds have passed on the session clock,
            // the wait ends with a refusal. Otherwise null means "still waiting".
            if (session != null && session.ClockNow - _onlineArrangeAt > 20d)
            {
                _onlineArrangeSeq = 0u;
                return HomesteadOffice.ArrangeResult.Refused(
                    "THE LAND OFFICE DID NOT ANSWER", null, null);
            }
        }

        return null;
    }

    /// <summary>
    /// Sends a Collect ask for the villager. With no session it does nothing; a failed send is told
    /// through the dialogue instead.
    /// </summary>
    private void OnlineCollectAt(Villager person)
    {
        OnlineSession? session = _online;
        if (session == null)
        {
            return;
        }

        uint seq = session.SendHomestead(new HsAsk
        {
            Kind = HsAskKind.Collect,
            Who = OnlineShopLink.Ref(person),
        });
        if (seq != 0u)
        {
            // The sequence is kept in _onlineTalkSeq so the reply can be matched to this talk.
            _onlineTalkSeq = seq;
            return;
        }

        _dialogue.Said("THE LAND OFFICE IS NOT ANSWERING", false);
    }

    /// <summary>
    /// General land office ask. i and j travel as MinX and MinZ, and a true outcome only means the
    /// ask was sent, not granted.
    /// </summary>
    private HomesteadOffice.Outcome OnlineLandAsk(
        HsAskKind kind, string homestead = "", string name = "", int i = 0, int j = 0)
    {
        OnlineSession? session = _online;
        if (session == null)
        {
            return new HomesteadOffice.Outcome(
                false, "THE LAND OFFICE IS NOT ANSWERING", null, null);
        }

        var ask = new HsAsk
        {
            Kind = kind,
            Homestead = homestead,
            Name = name,
            BaseRevision = _homesteads.Get(homestead)?.Revision ?? 0,
            MinX = i,
            MinZ = j,
        };
        if (session.SendHomestead(ask) != 0u)
        {
            return new HomesteadOffice.Outcome(
                true, "ASKING THE LAND OFFICE...", null, null);
        }

        return new HomesteadOffice.Outcome(
            false, "THE LAND OFFICE IS NOT ANSWERING", null, null);
    }

    /// <summary>The owner of the nearest desk the player stands at, online only.</summary>
    private string OnlineVisitorOf()
    {
        if (!this.Online)
        {
            return "";
        }

        string visitor = "";
        double best = double.MaxValue;
        // Among every desk the player stands at, the one whose centre is nearest wins by squared
        // distance. The 0.5 puts the point mid-block: founder 10 plus desk 2 with the player at
        // 12.5 gives dx 0.
        foreach (HomesteadRecord record in _homesteads.Snapshot.Records)
        {
            if (!HomesteadOffice.AtOwnDesk(record, _player.Position, 0f))
            {
                continue;
            }

            double dx = record.FounderX + record.Desk.X + 0.5 - _player.Position.X;
            double dz = record.FounderZ + record.Desk.Z + 0.5 - _player.Position.Z;
            double distance = dx * dx + dz * dz;
            if (distance < best)
            {
                best = distance;
                // An unowned nearest desk yields an empty visitor even if an owned desk is also in
                // reach; an owner without a name shows as SOMEBODY.
                visitor = record.Owner == 0L
                    ? ""
                    : record.OwnerName.Length > 0 ? record.OwnerName : "SOMEBODY";
            }
        }

        return visitor;
    }

    /// <summary>
    /// These three properties only forward to the mayor client's parts.
    /// </summary>
    private MayorHostOnline _mayorHostOnline => _mayorClient.Host;

    private OnlineMayorBook _mayorTold => _mayorClient.Told;

    private OnlineVillageSwaps _villageSwaps => _mayorClient.Swaps;

    private void TakeTheMayorWords(OnlineSession session)
    {
        _mayorClient.TakeWords(session);
    }

    private void TickOnlineMayors(OnlineSession session)
    {
        if (!OnlineInPlay)
        {
            return;
        }

        // TellTheSeat is passed as the seat callback; the flag is true only outside the story
        // phase and outside any dungeon.
        _mayorClient.Tick(TellTheSeat, !InStoryPhase && _dungeons?.Inside == null);
        if (_screen == Screen.Mayor)
        {
            // While the mayor screen is open, its purse follows the player's coins every tick.
            _mayorForge.RefreshPurse(_player.Coins);
        }
    }

    private void AdoptTheToldMayors()
    {
        if (!this.Online)
        {
            return;
        }

        // AdoptAll writes the server's mayor book into _mayors and returns how many villages it
        // took, which is only logged.
        int adopted = _mayorClient.AdoptAll(_mayors);
        Console.WriteLine(
            $"Mayors: the server's book is on the mirror - {adopted} villages with a tier or an edit of their own, {_mayorTold.Seats.Count} seats of this player's.");
    }

    private void AdoptTheToldMayorRules()
    {
        if (this.Online && _mayorTold.Rules is { } rules)
        {
            MayorBook.Adopt(rules);
        }
    }

    private void BeginOnlineMayorHost()
    {
        // Any previous host is ended and the asked desk cleared before the online check, so going
        // offline leaves no mayor host running.
        _mayorClient.End();
        _deskAsked = null;
        if (!this.Online)
        {
            return;
        }

        _mayorClient.Begin(
            _player, _mayors, _world.Generator, IsStoryTown,
            new SessionMayorWire(_online),
            () => _online?.SignIn.Name.ToUpperInvariant() ?? "YOU",
            null).Answered += OnMayorHostAnswered;
    }

    private bool OnlineSeatHeld(int x, int z)
    {
        return _mayorHostOnline?.HoldsTheSeat(x, z) ?? false;
    }

    private void OnMayorHostAnswered(MayorCall call, int x, int z, MayorResult result)
    {
        // Only View and Collect answers are acted on; other calls are ignored here.
        switch (call)
        {
        case MayorCall.View:
            OpenTheDeskOnTheAnswer(x, z, result);
            return;
        case MayorCall.Collect:
            TellTheCollect(result);
            return;
        }
    }

    private void TellTheCollect(MayorResult result)
    {
        Told(result.Line);
        Sfx.Play(result.Ok ? "coins" : "ui_deny", 0.8f, 1f);
        ForgetTheChestPrompt();
    }

    /// <summary>Tells the player a mayor's seat was gained or lost.</summary>
    private void TellTheSeat(bool gained, int x, int z)
    {
        // The site's name is used when the host knows the seat's site, otherwise THIS TOWN,
        // upper-cased either way.
        string town = (_mayorHostOnline?.SiteOf(x, z)?.Name ?? "THIS TOWN")
            .ToUpperInvariant();
        string line = OnlineMayorNotices.Seat(gained, town);
        // The line is told, chatted and sounded only when _mayorNotices has not seen it recently.
        // NoteServerNotice feeds that same record from server notices.
        if (!_mayorNotices.ToldRecently(line))
        {
            Told(line);
            _chat.Notice(line);
            if (gained)
            {
                Sfx.Play("level_up", 0.8f, 1f);
            }
        }

        // The board is raised for every gain, even when the line itself was suppressed as a
        // repeat.
        if (gained)
        {
            _boards.RaiseMayorSeated(x, z, town);
        }

        if (_screen == Screen.Mayor)
        {
            _mayorForge.HostChanged();
        }
    }

    private void NoteServerNotice(string text)
    {
        _mayorNotices.Note(text);
    }

    private void ForgetTheOnlineMayors()
    {
        _mayorClient.Forget();
        _mayorNotices.Clear();
        _deskAsked = null;
        // The rules go back to those loaded from the town needs file, replacing any the server
        // told through AdoptTheToldMayorRules.
        MayorBook.Adopt(MayorBook.Load(Paths.TownNeeds));
    }

    /// <summary>
    /// Always reports the press as handled; the take is only sent while online play is running.
    /// </summary>
    private bool OnlineRelicPress(Vector3 at, string key)
    {
        OnlineSession? session = _online;
        if (session != null && OnlineInPlay)
        {
            session.SendTakeRelic(key, at);
        }

        return true;
    }

    private void TickOnlineRelics(OnlineSession session)
    {
        RemoteRelics relics = session.Relics;
        // Drains every queued take. A replace swaps the whole set of taken relics, while other
        // results mark each key on top of what is known.
        while (relics.TakeTaken(out RelicsTaken taken))
        {
            if (taken.Replace)
            {
                _relics.Replace(taken.Keys);
            }
            else
            {
                foreach (string key in taken.Keys)
                {
                    _relics.Mark(key);
                }
            }

            if (taken.Keys.Length != 0 || taken.Replace)
            {
                // Visible props are rebuilt whenever the taken set may have changed.
                _visiblePropsFresh = false;
            }

            if (taken.Outcome == RelicOutcome.Taken)
            {
                Sfx.Play("pickup", 0.7f, 1f);
            }

            // Only results with a non-default outcome and a line are told to the player.
            if (taken.Outcome != default && taken.Line.Length > 0)
            {
                Told(taken.Line);
            }
        }

        while (relics.TakeAnswer(out AltarAnswer answer))
        {
            // Altar answers go to the altar screen when it is open, otherwise they are told as a
            // line.
            if (_screen == Screen.Altar)
            {
                _altarScreen.ShowAnswer(answer.Outcome, answer.Ability, answer.Tier);
            }
            else
            {
                Told(answer.Line);
            }
        }

        // A take or offer still pending after 5 seconds on the session clock is dropped, so a lost
        // reply does not block the next one.
        if (relics.TakePending is { } takeSince && session.ClockNow - takeSince >= 5d)
        {
            relics.TakePending = null;
        }

        if (relics.OfferPending is { } offerSince && session.ClockNow - offerSince >= 5d)
        {
            relics.OfferPending = null;
        }
    }

    private bool OnlineLost =>
        _onlineStarted && _online is { } session
        && session.Now == OnlineSession.Phase.Failed;

    /// <summary>True while the server still says the player is dead.</summary>
    private bool OnlineWaitsForRespawn
    {
        get
        {
            // The hold lasts at most 10 seconds of dead time; after that the game's own respawn
            // goes ahead even if the server has not caught up.
            if (!this.Online || !(_onlineDeadFor < 10f))
            {
                return false;
            }

            // A death only this game knows of (a story's fight) is not shared, and is this game's to answer.
            OnlineSession? session = _online;
            return session != null
                && session.Now == OnlineSession.Phase.Joined
                && session.ServerHealth is { } health
                && health <= 0f;
        }
    }

    private void HoldRespawnForTheServer(float dt)
    {
        if (!OnlineWaitsForRespawn)
        {
            return;
        }

        _onlineDeadFor += dt;
        // While waiting, the respawn timer is kept at no more than 3 seconds, and the dead time
        // grows until the 10-second limit above ends the hold.
        _respawnTimer = MathF.Min(_respawnTimer, 3f);
    }

    /// <summary>
    /// The overlay is not shown while the main menu's online panel is showing.
    /// </summary>
    private bool OnlineOverlayUp =>
        !(_mainMenu?.Online.Showing ?? false)
        && OnlineOverlay.ModeOf(_online?.Now, _onlineStarted) != default;

    /// <summary>The per-frame online tick.</summary>
    private void TickOnline(float dt)
    {
        // Auto-join and the menu's view of the session run even when there is no session yet.
        TickOnlineAutoJoin();
        _mainMenu?.Online.Observe(_online, _onlineStarted, _onlineNote);
        OnlineSession? session = _online;
        if (session == null)
        {
            return;
        }

        // Polling comes first, so every step below sees the newest messages this frame.
        session.Poll(dt);
        TakeTheMayorWords(session);
        // The server's clock is taken only when no story, intro or world boss ally holds the
        // clock; a day length of zero or less clears the online day length.
        if (!InStoryPhase && !IntroHoldsTheClock && !WorldBossAllyHoldsTheClock && session.TakeClock() is { } clock)
        {
            _onlineDayLength = clock.Item2 > 0f ? clock.Item2 : null;
            _day.SetTime(clock.Item1);
        }

        // In the world, notices are told and chatted. Before the world starts, the latest one
        // becomes the menu's note; otherwise it only goes to the console.
        while (session.Notices.TryDequeue(out var notice))
        {
            string line = notice.Item2.ToUpperInvariant();
            NoteServerNotice(line);
            if (WorldInPlay)
            {
                Told(line);
                _chat.Notice(line);
            }
            else if (!_onlineStarted)
            {
                _onlineNote = line;
            }
            else
            {
                Console.WriteLine("Online notice: " + notice.Item2);
            }
        }

        // On failure the mouse is released and nothing else in the tick runs.
        if (session.Now == OnlineSession.Phase.Failed)
        {
            if (_onlineStarted && _mouseCaptured)
            {
                SetMouseCaptured(false);
            }

            return;
        }

        if (!_onlineStarted)
        {
            // TakeCharacter is only reached once joined with a welcome, so the character is not
            // consumed before the world can start with it.
            if (session.Now == OnlineSession.Phase.Joined &&
                session.Welcome is { } welcome &&
                session.TakeCharacter() is { } joined)
            {
                StartOnlineWorld(session, welcome, joined);
            }

            return;
        }

        if (WorldInPlay && _intro == null)
        {
            SaveData? character = session.TakeCharacter();
            if (character != null)
            {
                Vector3 position = _player.Position;
                int selected = _player.Hotbar.SelectedIndex;
                Action restoreChoice = _inventory.HoldChoice(_player);
                Action restoreBasket = _trade.HoldBasket(_player);
                var keepKitchen = HoldKitchenScreens();
                if (_bot != null)
                {
                    StoryBotSawCharacter(character);
                }

                // Skill levels are captured before the restore so each rise fires OnSkillLevelled.
                // Fishing at 3 before and 4 after calls it with 4; drops fire nothing.
                int[] before = LifeSkills.All
                    .Select(skill => _player.Attributes.Get(skill))
                    .ToArray();
                SaveSystem.Restore(character, _player);
                for (int i = 0; i < LifeSkills.All.Length; i++)
                {
                    int level = _player.Attributes.Get(LifeSkills.All[i]);
                    if (level > before[i])
                    {
                        OnSkillLevelled(LifeSkills.All[i], level);
                    }
                }

                _player.Position = position;
                restoreChoice();
                restoreBasket();
                keepKitchen();
                if (selected != _player.Hotbar.SelectedIndex)
                {
                    _player.UseHotbarSlot(selected);
                }
            }

            ShowServerCombat(session);
            SendOnlineSkills(session);
            TickOnlineItems(session);
            TickOnlineBenches(session);
            TickOnlineVehicles(session, dt);
            TickOnlineProgress(session);
            TickOnlineGraves(session);
            if (session.TakeTeleport() is { } moved)
            {
                // A living player is moved. A dead one is taken out of any vehicle, respawned at
                // the spot and has mobs cleared.
                if (_player.IsAlive)
                {
                    _player.TeleportTo(CorrectedSpot(moved.Feet));
                }
                else
                {
                    _vehicles.Eject(_player, false);
                    _player.Respawn(CorrectedSpot(moved.Feet));
                    _entities.ClearMobs();
                }

                _player.Facing = moved.Facing;
                PlanAheadOf(_player.Position);
            }

            session.Reconcile(dt, CorrectionPlacer);
            if (_player.IsAlive)
            {
                // Dead time only resets while alive, so OnlineWaitsForRespawn counts one death's
                // wait.
                _onlineDeadFor = 0f;
            }
        }

        TickOnlineStory(session, dt);
        TickOnlineDungeons(session, dt);
        session.Flush(dt);
        session.PoseRemotes();
        if (WorldInPlay && _intro == null)
        {
            SeatRemoteRiders();
        }

        // Outside the story phase entities are puppets only, and creatures come from the server's
        // list.
        _entities.PuppetsOnly = !InStoryPhase;
        if (!InStoryPhase)
        {
            session.Creatures.Sync(_entities, _mobDatabase, _items, session.ClockNow);
        }

        if (session.ServerHealth is { } health && !InStoryPhase) _player.SetHealthFromServer(health);

        TickOnlinePois(session);
        TickOnlineRelics(session);
        TickOnlineEdits(session);
        TickOnlineFishing(session, dt);
        TickOnlineTowns(session);
        TickOnlineMayors(session);
        TickOnlineWeather(session, dt);
        TickOnlineHomesteads(session);
        TickOnlineStorage(session);
        FloatRemoteSwimmers();
        TraceOnline(dt, session);
        TraceGuards(dt);
        TickChat(session, dt);
        TickGroups(session, dt);
        TickGroupQuests(session, dt);
        // Personal data is sent every 30 seconds of online play; the countdown keeps falling while
        // not in play and sends on the first tick back.
        _onlinePersonalIn -= dt;
        if (_onlinePersonalIn <= 0f && OnlineInPlay)
        {
            _onlinePersonalIn = 30f;
            SendOnlinePersonal();
        }
    }

    /// <summary>Starts the online world once the server has welcomed the player.</summary>
    private void StartOnlineWorld(OnlineSession session, Welcome welcome, SaveData character)
    {
        // Marked started before anything else, so later ticks restore characters instead of
        // calling this again.
        _onlineStarted = true;
        session.SendLook(_wardrobe.Active);
        // New players get the boat intro unless BW_NO_INTRO is "1"; their character waits in
        // _onlineLanding until OnlineLanded applies it.
        if (welcome.IsNew && Environment.GetEnvironmentVariable("BW_NO_INTRO") != "1")
        {
            _onlineLanding = character;
            session.SendPhase(StoryPhase.BoatIntro);
            BeginIntro(welcome.Seed);
            return;
        }

        // A new player who skips the intro is reported as landed at once.
        if (welcome.IsNew)
        {
            session.SendPhase(StoryPhase.Landed);
        }

        StoryWorldRecord? story = session.StoryWorld;
        if (story != null)
        {
            // Story sites and town from the session's story world are copied onto the character
            // before arrival.
            character.StorySites = story.Sites();
            character.StoryTown = story.Town;
        }

        character.Name = "THE ONLINE WORLD";
        BeginArrival(welcome.Seed, character, null);
    }

    private void OnlineLanded()
    {
        OnlineSession? session = _online;
        if (session == null)
        {
            return;
        }

        // The held landing character is restored once at landing, keeping where the intro left the
        // player.
        session.SendPhase(StoryPhase.Landed);
        SaveData? landing = _onlineLanding;
        if (landing != null)
        {
            Vector3 position = _player.Position;
            SaveSystem.Restore(landing, _player);
            _player.Position = position;
            _onlineLanding = null;
        }
    }

    /// <summary>Tells each visible swimming remote how far below the surface it is.</summary>
    private void FloatRemoteSwimmers()
    {
        foreach (RemotePlayer remote in _remotes.All)
        {
            if (!remote.Visible)
            {
                continue;
            }

            CharacterState state = remote.State;
            // Remotes not swimming at all are skipped.
            if (state.Swim.Blend <= 0f)
            {
                continue;
            }

            SwimStroke.Depth(_world, state.Position,
                out float surface, out bool inWater, out _);
            // Depth below the surface is clamped at zero and is zero out of water: a surface at 10
            // with the remote at 8.5 gives 1.5.
            float above = inWater ? MathF.Max(0f, surface - state.Position.Y) : 0f;
            SwimPose swim = state.Swim;
            swim = swim with { SurfaceAbove = above };
            state.Swim = swim;
            // The changed state is assigned back to the remote.
            remote.State = state;
        }
    }

    /// <summary>Opens the online session for a signed-in player. A ticket the handoff still holds is used for
    /// this play; otherwise the accounts object asks for a fresh one.</summary>
    private void BeginOnline(OnlineSignIn signIn, OnlineHandoff? handoff = null)
    {
        var existing = _online;
        // A session that has neither failed nor closed keeps running; otherwise the old one is
        // disposed and replaced.
        if (existing is not null && existing.Now is not (OnlineSession.Phase.Failed or OnlineSession.Phase.Closed))
        {
            // A session is already running.
            return;
        }
        _online?.Dispose();

        // The handoff's accounts object is reused when there is one.
        var accounts = handoff?.Accounts
            ?? new OnlineAccounts(null, null, null);
        // Each ticket request first takes one the handoff still holds, and asks the accounts
        // object only when none is left.
        _online = new OnlineSession(signIn, _remotes,
            token => handoff?.TakeTicket() is { } held ? Task.FromResult((held.Status, held.Ticket, held.Error)) : accounts.TicketAsync(token));
        _online.Connect();
        // Per-session state is reset so nothing from an earlier session carries over, and the
        // personal send waits 30 seconds.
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
}
