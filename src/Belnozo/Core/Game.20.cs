using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Online;
using IInputKeyboard = Silk.NET.Input.IKeyboard;
using Key = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Put this game's quests back where the server has this account: the quests
    /// are restored from the server's state, the cards, the cutscene, the lesson
    /// and the story mobs are cleared, the wreck chest and the story runs are
    /// rebuilt, and the player is told what happened.
    /// </summary>
    private void ResyncStory(QuestState theirs, bool abandoned = false)
    {
        // What this game believes it is on, before the server's take changes any
        // of it - said once, so a reader of the output can see where the double
        // was.
        string mine = _quests.Active is { } active ? $"{active.Id}:{_quests.Step}" : "none";
        // Only the first entry with a step of zero or more is named as the server's quest. When
        // there is none, the default entry has a null Id and the line reads "none".
        QuestStateEntry entry = theirs.Quests.FirstOrDefault(q => q.Step >= 0);
        string server = entry.Id is not null ? $"{entry.Id}:{entry.Step}" : "none";
        Console.WriteLine(abandoned
            ? $"Story: the server abandoned the quest ({mine} -> {server}) - the server's quests are taken."
            : $"Story: this game's quests ({mine}) are not the server's ({server}) - the server's are taken.");
        // The server's state is turned into saved quests against this game's log, and that list is
        // restored. The same list decides below whether an abandon keeps the ambush.
        List<SavedQuest> take = StoryClient.SavedOf(theirs, _quests);
        _quests.RestoreFrom(take);
        // The ambush is kept on an abandon only when the server's answer still
        // holds an entry that keeps it.
        if (abandoned && !QuestAbandon.KeepsTheAmbush(take))
        {
            // The ambush is dropped before RestoreStoryRuns reads it, so the rebuilt runs leave it
            // out.
            _savedAmbush = null;
        }
        Story.Restored();
        // After RestoreFrom: the card fields are what the restore has made of the
        // step it lands on.
        _questCards.Clear();
        // The cards are rebuilt only when the restore leaves a quest active. Otherwise they stay
        // cleared.
        if (_quests.Active is { } restoredStep)
        {
            _questCards.Restore(restoredStep, _quests.Objective);
        }
        _cutscene?.Close();
        _lessonCard.Clear();
        _inventory.EndFoodLesson();
        _storyTimeScale = 1f;
        _hud.QuestMarkAt = null;
        // Mobs and local drops are cleared only while the story phase holds them. Outside it the
        // world's own mobs are left alone.
        if (InStoryPhase)
        {
            _entities.ClearMobs();
            _entities.ClearLocalDrops();
        }
        // The wreck chest's contents are the server's in an online game: a copy
        // that shows it closed where this game had it open takes the local drops
        // away with it.
        if (OnlineWreckChest(new SaveData { WreckChest = _wreckChest?.Save() }) is { } restored)
        {
            // The drops go only when this game had the chest open and the server's copy is closed.
            // Open to open, or closed to anything, keeps them.
            if (_wreckChest is { Opened: true } open && !restored.Opened)
            {
                _entities.ClearLocalDrops();
            }
            // The chest is replaced only when the online lookup gives one back. Otherwise this
            // game's chest stands.
            _wreckChest = restored;
        }
        // The story runs are rebuilt from the ambush as it now stands.
        RestoreStoryRuns(new SaveData { Ambush = _savedAmbush });
        // This runs after the chest is restored, so the marker points at the restored chest's
        // position, not the old one.
        if (_wreckChest is { } wreck
            && _quests.Objective?.Id == "loot_the_chest")
        {
            _quests.Target = wreck.Position;
        }
        // This runs after the restore, so it only starts the beach quest when the server's state
        // left no quest.
        BeginTheBeachQuestIfNone();
        if (abandoned)
        {
            // The title falls back to "THE QUEST" when no quest was noted or none matches the Id.
            Told((Quests.Find(_abandonedQuest ?? "")?.Title ?? "THE QUEST") + " ABANDONED");
            // The noted quest is cleared so a later abandon is not told under this one's name.
            _abandonedQuest = null;
        }
        else
        {
            // A party event less than 15 on the session clock before this means the move is put
            // down to the party, not to the server.
            Told(_online is { } online && online.ClockNow - _partyLastAt < 15
                ? "YOUR QUEST MOVED ON WITH YOUR PARTY"
                : "YOUR QUEST WAS PUT BACK TO WHERE THE SERVER HAD IT");
        }
    }

    /// <summary>
    /// Leave the story scene on this game's side: the scene's edits are put back,
    /// only the puppets stay, the mobs and the local drops go, and the camps'
    /// memory taken when the scene began is restored.
    /// </summary>
    private void LeaveStorySceneLocal()
    {
        // The scene's set put back first: an edit made for this scene's place
        // follows the scene, whatever runs it or its end.
        EndSceneEdits();
        // Puppets-only is set before the clears, so nothing but puppets is kept from here.
        _entities.PuppetsOnly = true;
        _entities.ClearMobs();
        _entities.ClearLocalDrops();
        // The camps' memory the scene drew into is returned to the prior listing.
        if (_sceneCamps is { } prior)
        {
            // The field is cleared before the revert, so a second leave finds nothing and reverts
            // nothing twice.
            _sceneCamps = null;
            _pois.RevertMemory(prior);
        }
    }

    // A door in the scene: put shut or open, heard, and the sights redone.
    private void ToggleDoorInScene(DoorLeaf door)
    {
        // The sound is picked from the state before the toggle: a shut door plays "door_open".
        Sfx.PlayVariedAt(door.IsOpen ? "door_close" : "door_open", DoorEye, 0.8f, 0.06f);
        Doors.Toggle(_world, door);
        // The NPCs that know of this leaf hear of it, so an NPC that paces later
        // does not stand against what is standing now.
        NpcDoorsTouched(door);
        // The sightings are redone after the toggle, so they see the leaf as it now stands.
        _sightedDoor = Doors.Sighted(_world, DoorEye, _camera.Forward,
            _world.Overrides.WasDoor, _doorRegistry.RegionAt);
        _sightedVillager = NearestSightedVillager();
        _sightedSettler = NearestSightedSettler();
    }

    #region the scene edit set

    /// <summary>
    /// Begin noting the world's changes in <see cref="_sceneEdits"/>: the camps'
    /// memory is taken, and from here every block the world sets is noted, so the
    /// scene's end can put each changed block back.
    /// </summary>
    private void BeginSceneEdits()
    {
        // The camps' memory is kept so the scene's end can put it back.
        _sceneCamps = _pois.SnapshotMemory();
        // The edit set is built once and reused by every later scene. Only its noting is begun
        // again.
        _sceneEdits ??= new SceneEdits(
            (x, y, z) => _world.IsLoaded(x, y, z),
            (x, y, z) => _world.GetBlock(x, y, z),
            blocks => _world.SetBlocks(blocks));
        _sceneEdits.Begin();
        // The hook is set after Begin, so every block set from here goes into the fresh set.
        _world.OnBlockSet = _sceneEdits.Note;
        // The scene's ground takes a mark where a real blow lands, like any other
        // ground, so the taking blow shows.
        _entities.TearsTheGround = true;
    }

    /// <summary>
    /// End the noting, and put each changed block back to how it stood when the
    /// scene's set began.
    /// </summary>
    private void EndSceneEdits()
    {
        // Outside a scene the ground takes marks only offline; the marks the scene
        // left are healed.
        _entities.TearsTheGround = !Online;
        // Healing and the ground flag run even when no set is noting. Only the block restore
        // depends on the set.
        _entities.HealScars();
        if (_sceneEdits is not { Noting: true } edits)
        {
            return;
        }
        // The hook comes off before End sets the blocks back, so the restore's own sets are not
        // noted as scene edits.
        _world.OnBlockSet = null;
        int restored = edits.End();
        // Nothing is logged when no block changed.
        if (restored > 0)
        {
            Console.WriteLine($"Story: {restored} block{(restored == 1 ? "" : "s")} the scene changed put back.");
        }
    }
    #endregion

    // An answer the server has given, or refused, to what was said about it: an
    // abandon is handled on its own, an admitted world boss fight is let go, a
    // scene the server ended is ended here too, and a refused scene is given up.
    private void HearStoryAnswer(OnlineSession session, StoryAnswer answer)
    {
        // The bot hears every answer too.
        if (_bot is not null)
        {
            // The bot hears the answer before any branch can return.
            StoryBotHeardAnswer(answer);
        }
        if (answer.About == StoryAnswers.Quest
            && answer.Objective == "abandon")
        {
            // An abandon returns here and never reaches the verdict switch below.
            HearAbandonAnswer(answer);
            return;
        }
        if (answer.About == StoryAnswers.Scene
            && answer.Verdict is StoryVerdict.SceneEntered or StoryVerdict.Accepted)
        {
            // Only entered or accepted scene answers are marked taken. Refusals are handed back to
            // the wait in the switch.
            Story.SceneTaken(answer.Seq);
        }
        switch (answer.Verdict)
        {
            // This case has to come before the general SceneEntered case, or a world boss
            // admission would fall into the plain break.
            case StoryVerdict.SceneEntered
                when answer.Name == "worldboss":
                // The server has let the world boss fight start.
                WorldBossAdmitted();
                break;
            // These verdicts need nothing beyond the taken mark above.
            case StoryVerdict.Accepted or StoryVerdict.SceneEntered or StoryVerdict.SceneLeft or StoryVerdict.SceneChanged:
                break;
            case StoryVerdict.SceneEnded:
                // The session, then the phase, then the fight are ended before the local leave, so
                // the scene's edits are put back with nothing left running.
                session.SceneEndedByServer();
                Story.Phase.Reset();
                // A fight of the server's own ends with it.
                EndTheFightByTheServer();
                LeaveStorySceneLocal();
                // The scene ran shared, so the party's half of the restore is put
                // through here too.
                PartySceneEdge();
                Console.WriteLine($"Story: the server ended the scene '{answer.Name}'.");
                break;
            case StoryVerdict.SceneCorrected:
                Console.WriteLine(
                    $"Story: the scene '{answer.Name}' ended where the server had the captain, not where this game said.");
                break;
            // The filter sends these same verdicts for quest reports on to the default log line
            // instead.
            case StoryVerdict.Unknown or StoryVerdict.SceneNotAllowed or StoryVerdict.SceneTooOften or StoryVerdict.SceneTooFar or StoryVerdict.SceneNotNow
                when answer.About == StoryAnswers.Scene:
                // The refusal is said back to the wait, which gives up on it.
                Story.SceneRefused(answer.Seq);
                Console.WriteLine(
                    $"Story: the server will not have the scene '{answer.Name}' yet: {answer.Verdict}.");
                break;
            default:
                // The objective is added only when it has text.
                Console.WriteLine(
                    $"Story: the server refused {(answer.About == StoryAnswers.Scene ? "scene" : "quest report")} " +
                    $"'{answer.Name}'{(answer.Objective.Length > 0 ? " / " + answer.Objective : "")}: {answer.Verdict}.");
                break;
        }
    }

    /// <summary>Whether the scripted camp holds shut: only in the story phase while the payback holds the camp.</summary>
    private bool StoryRunsTheCamp => InStoryPhase && PaybackHoldsTheCamp;

    #region the weather the server says

    /// <summary>
    /// Turn on the online mirror of the weather: online the weather follows the
    /// server. See <see cref="OnlineWeatherMirror"/>.
    /// </summary>
    private void BeginOnlineWeather()
    {
        // This follows Online, so an offline game leaves the weather its own.
        _weather.FollowsServer = Online;
        _onlineSky.Begin();
    }

    /// <summary>
    /// Whether the sky is in a script's hand this frame: the story phase, the intro
    /// holding the clock, or a mirrored dungeon.
    /// </summary>
    private bool SkyIsScripted => InStoryPhase || IntroHoldsTheClock || _dungeons.Mirror;

    /// <summary>One frame of the mirror, once the world has started and the weather follows the server.</summary>
    private void TickOnlineWeather(OnlineSession session, float dt)
    {
        if (!_worldStarted || !_weather.FollowsServer)
        {
            return;
        }
        // The sky show is built on first use and reused after.
        _onlineSky.Tick(session, _weather, _player.Position, _camera.Position, SkyIsScripted, dt, _skyShow ??= new SkyShow(this));
    }

    #endregion

    #region the world boss

    /// <summary>
    /// Whether the fight running is the world boss fought online.
    /// </summary>
    private bool InOnlineWorldBoss => _worldBoss is { Online: true };

    /// <summary>
    /// One frame of the online world boss: the ally's side first, then the answers
    /// and the begins the server sent, then the wait for the server's admission -
    /// launched once admitted, given up after ten seconds without it.
    /// </summary>
    private void TickOnlineWorldBoss(OnlineSession session, float dt)
    {
        // The ally's side runs first, so an invitation is taken up before this frame's own begins
        // are weighed.
        TickOnlineWorldBossAlly(session);
        while (session.BossAnswers.TryDequeue(out BossAnswer answer))
        {
            HearBossAnswer(answer);
        }
        while (session.BossBegins.TryDequeue(out BossBegin begin))
        {
            TakeUpTheFight(session, begin);
        }
        // Only an online run that has not launched waits here.
        if (_worldBoss is not { Online: true, Launched: false } run)
        {
            return;
        }
        if (run.Admitted)
        {
            LaunchTheFight(run);
            return;
        }
        // The wait adds up frame time. Past 10 seconds, about 600 frames at 60 per second, the
        // fight is given up.
        run.Waited += dt;
        if (run.Waited > 10f)
        {
            AbandonTheFight(session, run, "THE SERVER WOULD NOT START THE FIGHT");
        }
    }

    /// <summary>
    /// One begin from the server: the fight is begun when nothing stands in its way,
    /// otherwise it is declined with the reason, which is also told to the player,
    /// so the server does not wait for a player who never comes.
    /// </summary>
    private void TakeUpTheFight(OnlineSession session, BossBegin begin)
    {
        bool taken = _worldBoss is not null;
        bool inPlay = OnlineInPlay && _worldStarted && _intro is null;
        bool alive = _player.IsAlive;
        bool inScene = InStoryPhase || Story.Phase.Scene is not null;
        bool tooBusy = _cutscene is not null || _nap is not null;
        bool underground = _dungeons.Inside is not null;
        string? why = WorldBossOnline.WhyNot(taken, inPlay, alive, inScene, tooBusy, underground,
            _mobDatabase.Find(begin.Design) is { IsWorldBoss: true, WorldBoss: not null });
        if (why is null)
        {
            // A begin can still fail to leave an online run. That is treated as a refusal with its
            // own reason.
            BeginWorldBossFight(_mobDatabase.Find(begin.Design), begin);
            if (_worldBoss is { Online: true })
            {
                return;
            }
            why = "THE FIGHT COULD NOT BEGIN";
        }
        // Every path that does not return above declines the ticket, so the server is never left
        // waiting.
        session.SendBossReport(begin.Ticket, BossReportKind.Declined);
        Told("THE GAMEMAKER STARTED A FIGHT YOU COULD NOT TAKE UP - " + why);
        Console.WriteLine($"World boss: ticket {begin.Ticket} declined - {why}.");
    }

    /// <summary>The server lets the online fight start.</summary>
    private void WorldBossAdmitted()
    {
        if (_worldBoss is { Online: true } run)
        {
            run.Admitted = true;
        }
    }

    /// <summary>
    /// A fight this game took up but the server did not start: the run is dropped,
    /// the server is told it was left, and the keeper is told why.
    /// </summary>
    private void AbandonTheFight(OnlineSession session, WorldBossRun run, string why)
    {
        _worldBoss = null;
        session.SendBossReport(run.Ticket, BossReportKind.Left);
        Told(why);
        Console.WriteLine($"World boss: ticket {run.Ticket} given up before it began - {why.ToLowerInvariant()}.");
    }

    /// <summary>
    /// The reports the fight's stage has made due - the isle reached and the win -
    /// each sent once. Offline there is nobody to report to.
    /// </summary>
    private void ReportTheFight(WorldBossRun run)
    {
        if (_online is not { } session)
        {
            return;
        }
        // Each due report is marked sent before it goes, so a later frame does not send it again.
        foreach (BossReportKind kind in WorldBossOnline.ReportsDue(
            run.Fight.Stage, run.ReportedIsle, run.ReportedWon))
        {
            if (kind == BossReportKind.IsleReached)
            {
                run.ReportedIsle = true;
            }
            else
            {
                run.ReportedWon = true;
            }
            session.SendBossReport(run.Ticket, kind);
        }
    }

    /// <summary>
    /// A fight that ends without a reported win or leave is reported left, once.
    /// </summary>
    private void ReportTheEnd(WorldBossRun run)
    {
        // A win already sent, or a leave already sent, means nothing more is sent. Offline,
        // nothing is sent at all.
        if (run.ReportedWon || run.ReportedLeft || _online is not { } session)
        {
            return;
        }
        run.ReportedLeft = true;
        session.SendBossReport(run.Ticket, BossReportKind.Left);
    }

    /// <summary>A report the server has answered: a paid win is said with its lines; any other refusal is logged.</summary>
    private void HearBossAnswer(BossAnswer answer)
    {
        if (answer.Verdict == BossVerdict.Paid)
        {
            // The lines are joined with three spaces. With no lines the text is empty and the
            // plain wording is used below.
            string names = string.Join("   ", answer.Lines);
            Console.WriteLine($"World boss: the win is paid - {names}.");
            // The caption changes only for the run this ticket belongs to.
            if (_worldBoss is { } run && run.Ticket == answer.Ticket)
            {
                run.CaptionSub = names.Length > 0 ? names + "   -   PRESS E TO GO HOME" : "PRESS E TO GO HOME";
                // The caption is held for 1000, so it stays until the player goes home.
                run.CaptionFor = 1000f;
            }
            foreach (string line in answer.Lines)
            {
                _chat.Notice(line);
            }
            Told(names.Length > 0 ? "THE FIGHT PAYS " + names : "THE FIGHT IS WON");
            return;
        }
        // An accepted report is quiet. Any other verdict is logged.
        if (answer.Verdict != BossVerdict.Accepted)
        {
            Console.WriteLine($"World boss: the server refused the report of the {answer.About}: {answer.Verdict}.");
        }
    }

    /// <summary>The server ended the online fight: it ends here as not won, its end already reported.</summary>
    private void EndTheFightByTheServer()
    {
        // Reported is true because the server itself ended the fight, so no leave goes back to it.
        if (_worldBoss is { Online: true })
        {
            EndWorldBossFight(won: false, serverEnded: true);
        }
    }
    #endregion

    #region party in the worlds' own fight

    /// <summary>How many keepers the fight is counted for: one, or the host and the party present, capped at five.</summary>
    private int WorldBossPlayers(WorldBossRun run)
    {
        if (!run.Online || run.Ally
            || _online is not { Party.Hosting: true } session)
        {
            return 1;
        }
        // With 2 party members present this is 3. With 6 present it is capped at 5.
        return Math.Min(5, 1 + session.Party.Present.Count);
    }

    /// <summary>
    /// The host's fight's events are gathered for the allies, up to 24 - when the
    /// fight is counted for more keepers than the host; otherwise nothing is
    /// gathered.
    /// </summary>
    private void GatherForTheAllies(WorldBossRun run)
    {
        // A solo count drops whatever was gathered, so nothing stale goes out when allies leave.
        if (WorldBossPlayers(run) <= 1)
        {
            run.Gathered.Clear();
            return;
        }
        foreach (FightEvent e in run.Fight.Events)
        {
            // At most 24 events are held between tells. Later events in the same window are
            // dropped.
            if (run.Gathered.Count >= 24)
            {
                return;
            }
            run.Gathered.Add(e);
        }
    }

    /// <summary>
    /// One tell every tenth of a second, when the host's fight is counted for more
    /// keepers than the host: the frame of the events gathered since the last one.
    /// Nothing goes out outside the fight's running stages.
    /// </summary>
    private void TellTheAllies(WorldBossRun run, float dt)
    {
        if (WorldBossPlayers(run) <= 1 || _online is not { } session)
        {
            // When there is no one to tell, the timer is zeroed so the first tell goes out at once
            // once allies come.
            run.TellIn = 0f;
            run.Gathered.Clear();
            return;
        }
        run.TellIn -= dt;
        if (run.TellIn > 0f)
        {
            return;
        }
        // The timer is set back to 0.1, not added to, so a long frame gives one tell, not a burst.
        run.TellIn = 0.1f;
        FightStage stage = run.Fight.Stage;
        // Outside the running stages the gathered events are dropped unsent.
        if (stage is not (FightStage.Groundwork or FightStage.Fight or FightStage.Peak))
        {
            run.Gathered.Clear();
            return;
        }
        session.SendBossFrame(run.Ticket, run.Fight.Tell(run.Gathered, session.BossFrameRoom));
        run.Gathered.Clear();
    }
    #endregion

    #region another captain's fight

    /// <summary>Another captain's fight is running, with this game as the ally.</summary>
    private bool WorldBossAllyHoldsTheClock => _worldBoss is { Ally: true };

    /// <summary>
    /// The ally waits while it has not yet arrived at the captain's fight.
    /// </summary>
    private bool WorldBossAllyWaits =>
        _worldBoss is { Ally: true, Arrived: false };

    /// <summary>
    /// One frame of the ally's side: invitations taken up, then the ends the
    /// captain's fight sent heard.
    /// </summary>
    private void TickOnlineWorldBossAlly(OnlineSession session)
    {
        while (session.BossAllyBegins.TryDequeue(out BossAllyBegin begin))
        {
            TakeUpTheAllyFight(session, begin);
        }
        while (session.BossAllyEnds.TryDequeue(out BossAllyEnd end))
        {
            HearAllyEnd(end);
        }
    }

    /// <summary>
    /// One invitation, taken up by the same gates as the fight's own begin (riding a
    /// machine also stands in the way): joined when nothing stands in the way,
    /// otherwise declined with the reason, which is also told to the player.
    /// </summary>
    private void TakeUpTheAllyFight(OnlineSession session, BossAllyBegin begin)
    {
        bool taken = _worldBoss is not null;
        bool inPlay = OnlineInPlay && _worldStarted && _intro is null;
        bool alive = _player.IsAlive;
        bool inScene = InStoryPhase || Story.Phase.Scene is not null;
        bool tooBusy = _cutscene is not null || _nap is not null || _vehicles.Riding is not null;
        bool underground = _dungeons.Inside is not null;
        string? why = WorldBossOnline.WhyNot(taken, inPlay, alive, inScene, tooBusy, underground,
            _mobDatabase.Find(begin.Design) is { IsWorldBoss: true, WorldBoss: not null });
        if (why is null && BeginWorldBossAlly(session, _mobDatabase.Find(begin.Design), begin))
        {
            return;
        }
        session.SendBossAllyReady(begin.Ticket, ready: false);
        Told($"YOU COULD NOT JOIN {begin.Captain}'S FIGHT - " + (why ?? "THE FIGHT COULD NOT BEGIN"));
        Console.WriteLine(
            $"World boss: the invitation to {begin.Captain}'s fight (ticket {begin.Ticket}) could not be taken up - {why}.");
    }

    /// <summary>
    /// The fight built for the ally as a mirror of the captain's: the screens
    /// closed, the arena raised where the captain said, the run set up as admitted
    /// and launched, the kit taken, the sky cleared, the wild spawns held off, and
    /// the ready sent back to the captain.
    /// </summary>
    private bool BeginWorldBossAlly(OnlineSession session, MobBlueprint? design, BossAllyBegin begin)
    {
        VehicleBlueprint? wanted = _machines.Find("warbird") ?? _machines.ForKind(VehicleKind.Plane);
        if (wanted is null || design!.WorldBoss is null)
        {
            return false;
        }
        // Screens are closed at most four times, which stops the loop if one will not close.
        for (int pass = 0; pass < 4 && _screen != Screen.None; pass++)
        {
            CloseScreen();
        }
        // The fight's minion blueprint, when the boss's own file names one.
        MobBlueprint? minion = design.WorldBoss.MinionDesign.Length > 0 ? _mobDatabase.Find(design.WorldBoss.MinionDesign) : null;
        if (minion is not null)
        {
            // Both the minion and the boss have their models refreshed.
            _mobModelRefreshes.Add(minion);
        }
        _mobModelRefreshes.Add(design);
        WorldBossArena arena = WorldBossArena.Find(_world.Generator, begin.From,
            design.WorldBoss.SizeMetres, WorldBossFight.RiseMetres(design));
        var fight = new WorldBossFight(design, minion, arena, seed: 1);
        fight.BecomeMirror();
        var run = new WorldBossRun
        {
            Fight = fight,
            Design = design,
            Gunship = wanted,
            Arena = arena,
            ReturnTo = _player.Position,
            ReturnYaw = _camera.Yaw,
            ReturnPitch = _camera.Pitch,
            TimeWas = _day.TimeOfDay,
            Kit = TakeTheKit(),
            Isle = [],
            Ticket = begin.Ticket,
            Ally = true,
            Captain = begin.Captain,
            Admitted = true,
            Launched = true,
            Black = 0f,
        };
        _worldBoss = run;
        // The arena's own blocks, from its stable seed, noted as the run's isle.
        List<(int X, int Y, int Z, BlockType Block)> blocks = [.. arena.Blocks(arena.StableSeed)];
        _world.SetBlocks(blocks);
        run.Isle.AddRange(blocks.Select(b => (b.X, b.Y, b.Z)));
        run.UnlockedWas = _player.UnlockedAll;
        // The old unlock state is kept before the toggle, so the run's end can put it back.
        if (!_player.UnlockedAll)
        {
            _player.ToggleUnlockAll();
        }
        // The time and the clear sky are held through the run.
        _day.SetTime(0.8f);
        _weather.ClearNow(3600f);
        _entities.SuppressWildSpawns = true;
        PlanAheadOf(arena.Middle);
        // Counted in: ready, then the wait for the captain's start.
        run.AllyStage = AllyStage.Waiting;
        run.AllyFor = 0f;
        // Ready goes back to the captain only after the arena, sky and spawns are set.
        session.SendBossAllyReady(run.Ticket, ready: true);
        Console.WriteLine(
            $"World boss: {begin.Captain}'s fight joined (ticket {run.Ticket}) - the arena raised at " +
            $"({arena.Middle.X:F0}, {arena.DeckTop}, {arena.Middle.Z:F0}), {blocks.Count} blocks; Ready said.");
        return true;
    }
    #endregion
}
