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
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using Belnozo.Rendering.Upscale;

namespace Belnozo.Core;

public sealed partial class Game
{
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

    /// <summary>
    /// One frame of a world boss fight joined as an ally: wait to be stood on the
    /// isle, then wait for the ground and the captain's first telling, then mirror
    /// the captain's fight.
    /// </summary>
    private void TickWorldBossAlly(WorldBossRun run, float dt)
    {
        var fight = run.Fight;
        var arena = run.Arena;
        _entities.SuppressWildSpawns = true;
        run.AllyFor += dt;
        run.CaptionFor = MathF.Max(0f, run.CaptionFor - dt);
        run.Shake = MathF.Max(0f, run.Shake - dt * 1.8f);
        run.OrbFlash = MathF.Max(0f, run.OrbFlash - dt);
        // While waiting, only the wait check runs. Every return path leaves the fight untouched
        // until the player stands on the isle.
        if (run.AllyStage == AllyStage.Waiting)
        {
            switch (WorldBossOnline.WaitingToBeStood(_player.Position, arena, run.AllyFor))
            {
                case WorldBossOnline.AllyWait.OnTheIsland:
                    run.AllyStage = AllyStage.OnIsle;
                    // The timers are reset so the arrival timeout starts when the player reaches
                    // the isle, and the screen begins fully black.
                    run.AllyFor = 0f;
                    run.Arriving = 0f;
                    run.Black = 1f;
                    return;
                case WorldBossOnline.AllyWait.GiveUp:
                    EndWorldBossAlly(run, tellServer: true, told: "THE SERVER DID NOT STAND YOU ON THE ISLAND");
                    return;
            }
            return;
        }
        if (!run.Arrived)
        {
            run.Arriving += dt;
            TakeTheCaptainsTelling(run);
            // Both the arena middle and the player's own column must be loaded; either one missing
            // counts as ground not yet there.
            bool loaded = _world.IsLoaded((int)arena.Middle.X, arena.DeckTop, (int)arena.Middle.Z)
                && _world.IsLoaded(
                    (int)_player.Position.X, (int)_player.Position.Y, (int)_player.Position.Z);
            if (WorldBossOnline.AllyMayShow(loaded, run.TellsHeard, run.Arriving))
            {
                run.Arrived = true;
                StartTheSong(run);
                // Says what the wait paid for - if the ground was not all in place.
                Console.WriteLine(
                    $"World boss: on the island with {run.Captain} after "
                    + $"{run.Arriving:F1} s{(loaded ? "" : " (the ground not all there)")}.");
            }
            // Mirroring waits until arrival, so no events are played over unloaded ground.
            return;
        }
        // Come up out of the blackness.
        run.Black = MathF.Max(0f, run.Black - dt / 1.4f);
        NameTheFight(run);
        TakeTheCaptainsTelling(run);
        fight.MirrorTick(dt);
        // The isle placed again after it was lost.
        if (run.SeenStage == FightStage.IsleLost && fight.Stage == FightStage.Isle)
        {
            Caption(run, "AGAIN", IsleWords);
        }
        // Recorded after the comparison, so "AGAIN" is shown once, on the frame the stage
        // switches.
        run.SeenStage = fight.Stage;
        foreach (var ev in fight.Events)
        {
            HearAndSee(run, ev);
        }
        HumTheBeams(run);
        run.WhistleIn = MathF.Max(0f, run.WhistleIn - dt);
        run.RumbleIn = MathF.Max(0f, run.RumbleIn - dt);
        // Events are cleared only after they are heard and seen, so each event plays exactly once.
        fight.ClearEvents();
        KeepThePillars(run, true);
        TickShards(run, dt);
    }

    /// <summary>
    /// Read the newest telling the captain has sent and apply it to this machine's fight.
    /// </summary>
    private void TakeTheCaptainsTelling(WorldBossRun run)
    {
        var session = _online;
        if (session == null)
        {
            return;
        }
        var arriving = WorldBossOnline.NewTelling(session.BossFramesHeard, ref run.TellsHeard, session.BossFrameLatest, run.Ticket);
        if (arriving != null)
        {
            run.Fight.ApplyState(arriving);
        }
    }

    /// <summary>
    /// The server's word that an ally fight is over: its lines go to the chat, and
    /// the fight ends here without being answered with another end.
    /// </summary>
    private void HearAllyEnd(BossAllyEnd end)
    {
        var run = _worldBoss;
        // Only this fight's own ticket counts: a leftover of a fight already gone
        // changes nothing.
        if (run == null || !run.Ally || run.Ticket != end.Ticket)
        {
            return;
        }
        foreach (var line in end.Lines)
        {
            _chat.Notice(line);
        }
        var said = string.Join("   ", end.Lines);
        // The won text falls back to the bare line when the server sent no reward lines.
        var told = end.Reason switch
        {
            BossAllyEnding.Won => said.Length > 0
                ? run.Design.Name.ToUpperInvariant() + " IS BEATEN - THE FIGHT PAYS " + said
                : run.Design.Name.ToUpperInvariant() + " IS BEATEN",
            BossAllyEnding.CaptainGone => run.Captain + " LEFT THE FIGHT",
            BossAllyEnding.Left => "YOU LEFT THE FIGHT",
            _ => "THE FIGHT IS OVER FOR YOU",
        };
        EndWorldBossAlly(run, tellServer: false, told: told);
    }

    /// <summary>
    /// Ends an ally fight: the isle taken away, the flight, the field of view and the
    /// time of day set back as they stood. <paramref name="tellServer"/> is off when
    /// the server already ended it.
    /// </summary>
    private void EndWorldBossAlly(WorldBossRun run, bool tellServer, string told)
    {
        // A stale or repeated end for a run that has already been replaced does nothing.
        if (_worldBoss != run)
        {
            return;
        }
        // Cleared before any other work, so a second call during teardown returns early.
        _worldBoss = null;
        if (tellServer)
        {
            var session = _online;
            if (session != null)
            {
                // An ally still waiting has not joined, so it declines readiness instead of
                // reporting a departure.
                if (run.AllyStage == AllyStage.Waiting)
                {
                    session.SendBossAllyReady(run.Ticket, false);
                }
                else
                {
                    session.SendBossReport(run.Ticket, BossReportKind.Left);
                }
            }
        }
        KeepThePillars(run, false);
        // The isle blocks are set to air first, then their overrides are dropped.
        _world.SetBlocks(run.Isle.Select(p => (p.Item1, p.Item2, p.Item3, BlockType.Air)));
        foreach (var p in run.Isle)
        {
            _world.ForgetOverride(p.Item1, p.Item2, p.Item3);
        }
        // Unlock-all is switched off only if the run turned it on; an unlock the player had before
        // stays on.
        if (!run.UnlockedWas && _player.UnlockedAll)
        {
            _player.ToggleUnlockAll();
        }
        _camera.FovDegrees = 70f;
        _day.SetTime(run.TimeWas);
        // Wild spawns come back only when nothing else is holding them off.
        if (!StoryHushesTheLand && _dungeons.Inside == null)
        {
            _entities.SuppressWildSpawns = false;
        }
        // A looping fight song is stopped with the fight.
        if (run.SongOn && _music.ScoreLoops)
        {
            _music.StopScore(2.5f);
        }
        // A later visit is new.
        _music.ForgetTheFight();
        Told(told);
        Console.WriteLine($"World boss: {run.Captain}'s fight left - {told.ToLowerInvariant()}.");
    }
}
