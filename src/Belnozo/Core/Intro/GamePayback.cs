using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The game's side of PAYBACK: the run begun, reset and brought back, the watch's huddle
/// and its ask, the camp's walls kept, and each stage's tick.</summary>
public sealed partial class Game
{
    /// <summary>No payback yet: its cast is dismissed and its state cleared.</summary>
    private void ResetPayback()
    {
        if (_payback != null)
            foreach (var mob in _payback.Cast.ToArray()) _entities?.Dismiss(mob);
        _payback = null;
        _paybackWalls = null;
        WearTheWalls();
        _campFired = false;
    }

    /// <summary>
    /// Rebuilds the payback from the quests, keeping the captain's kit from the run being replaced.
    /// </summary>
    private void RestorePayback()
    {
        // The kit is read before the reset clears the run, so it survives into the restored
        // payback.
        var kit = _payback?.Kit;
        ResetPayback();
        // RaidTown() is evaluated only after the reset has run.
        _payback = Intro.Payback.Restore(_quests, _player, kit, RaidTown());
    }

    /// <summary>The camp's walls, kept every frame of PAYBACK: built from the camp's site once the
    /// fight is the stage, the gate shut behind the captain, strays set back inside, and worn by
    /// the world for as long as the keeper answers them.</summary>
    private void TickPaybackWalls(PaybackRun run, float dt)
    {
        var site = PaybackWalls.Up(run.Stage, _player.IsAlive && !run.Died) ? CampSite(run) : null;
        var laid = run.Wall.Keep(dt, run.Stage, _player.IsAlive && !run.Died, site, _player,
            _dungeons.Inside is null && !_player.FlyMode, _world, _entities.Mobs,
            () => (site is null ? [] : _pois.PacksOf(site)).Concat(run.Cast).Distinct().ToList(),
            run.Arena, at => new Vector3(at.X, SurfaceTopAt(at.X, at.Z, at.Y + 1f), at.Z));
        _paybackWalls = laid;
        WearTheWalls();
    }

    // THE TICK

    /// <summary>PAYBACK's frame: its clocks, and the stage's own tick.</summary>
    private void TickPayback(float dt)
    {
        // The raid won in this sitting: PAYBACK waits for its turn.
        if (_payback is null && Payback.RestoredStage(_quests) == PaybackStage.Waiting)
            _payback = new PaybackRun(PaybackStage.Waiting) { Town = RaidTown() };
        if (_payback is not { } run) return;
        run.Tick(dt);
        TickPaybackWalls(run, dt);
        switch (run.Stage)
        {
            case PaybackStage.Waiting:
                TickPaybackWaiting(run);
                break;
            case PaybackStage.Huddle:
                TickPaybackHuddle(run, dt);
                break;
            case PaybackStage.Talk:
                TickPaybackTalk(run, dt);
                break;
            case PaybackStage.Away:
                TickPaybackAway(run, dt);
                break;
            case PaybackStage.Briefing:
                TickPaybackBriefing(run, dt);
                break;
            case PaybackStage.Camp:
                TickPaybackCamp(run, dt);
                break;
            case PaybackStage.Entrance:
                TickPaybackEntrance(run, dt);
                break;
            case PaybackStage.Boss:
                TickPaybackBoss(run, dt);
                break;
            case PaybackStage.Aftermath:
                TickPaybackAftermath(run, dt);
                break;
            case PaybackStage.Leaving:
                // The ending's talk is over once its cutscene is gone.
                if (_cutscene is null) FinishPayback(run);
                break;
            case PaybackStage.Homeward:
                TickPaybackHomeward(run, dt);
                break;
        }
    }

    /// <summary>PAYBACK's turn come - every quest before it done and nothing else on - the watch
    /// gathers in a huddle out from the mayor's door, once the mayor is drawn.</summary>
    private void TickPaybackWaiting(PaybackRun run)
    {
        if (!Quests.AllBeforeFinished(_quests, Quests.PaybackId) || _quests.Finished(Quests.PaybackId)
            || _quests.Active is not null || _questCards.Card is not null || StoryScenePlaying) return;
        run.Town ??= RaidTown();
        if (TheMayorOf(run.Town) is not { } mayor) return;
        var outward = new Vector3(MathF.Cos(mayor.Facing), 0f, MathF.Sin(mayor.Facing));
        run.HallDoor = (mayor.Feet, mayor.Feet + outward * V(1f));
        run.Huddle = Payback.HuddleMiddle(mayor.Feet, outward);
        var places = Payback.HuddlePlaces(run.Huddle, outward);
        for (int i = 0; i < places.Count && i < Payback.Designs.Length; i++)
        {
            var (spot, facing) = places[i];
            spot.Y = SurfaceTopAt(spot.X, spot.Z, mayor.Feet.Y + 2f);
            if (SpawnStoryPerson(Payback.Designs[i], spot, facing, Payback.GuardHealthTimes) is not { } guard) continue;
            guard.Scripted = true;
            run.Guards.Add(guard);
            run.Posts[guard] = spot;
        }
        if (run.Guards.Count == 0) return;
        run.Enter(PaybackStage.Huddle);
        Console.WriteLine($"Quest: the watch huddles out from the mayor's door in {run.Town?.Name ?? "the town"} - {run.Guards.Count} of them.");
    }

    /// <summary>The huddle holds: each of the watch on his spot, turned in to the others, until the
    /// captain comes to the sergeant.</summary>
    private void TickPaybackHuddle(PaybackRun run, float dt)
    {
        foreach (var guard in run.Guards.Where(g => g.IsAlive))
        {
            guard.Halt();
            guard.SprintBlend = 0f;
            // The captain near enough to be heard turns the watch to him.
            var look = WolfPack.FlatMetres(guard.Feet, _player.Position) <= Payback.TalkStandMetres
                ? _player.Position : run.Huddle;
            guard.TurnToward(look, dt, 4f);
        }
    }

    /// <summary>The watch asks the captain in: their lines, ending on the sergeant's question.
    /// I'M IN sends the party to the camp; NOT YET leaves them in the huddle to ask again.</summary>
    private void TickPaybackTalk(PaybackRun run, float dt)
    {
        if (_cutscene is not { Name: "payback_talk", Closing: false, Talk: { } talk } cutscene)
        {
            // The talk was cut short: the watch is still in its huddle.
            run.Enter(PaybackStage.Huddle);
            return;
        }
        float unanswered = run.Unanswered;
        Incident.MoveOnUnanswered(ref unanswered, talk, dt);
        run.Unanswered = unanswered;
        if (!talk.Over) return;
        run.Chosen = talk.Chosen;
        cutscene.Close();
        _storyFacing = null;
        if (run.Chosen != 0)
        {
            run.Declined = true;
            run.Enter(PaybackStage.Huddle);
            Console.WriteLine("Quest: PAYBACK - not yet; the watch stays in its huddle.");
            return;
        }
        AwayToTheCamp(run);
    }

    /// <summary>E by the sergeant at the huddle: the watch asks the captain to come with them.</summary>
    private (string Label, Action Use)? PaybackUse()
    {
        if (_payback is not { Stage: PaybackStage.Huddle } run || !_player.IsAlive) return null;
        var sergeant = run.Guards.FirstOrDefault(g => g.IsAlive);
        if (sergeant is null || WolfPack.FlatMetres(sergeant.Feet, _player.Position) > Payback.TalkMetres) return null;
        return (Payback.TalkPrompt, () => BeginThePaybackTalk(run, sergeant));
    }

    /// <summary>The watch's ask, filmed on the sergeant: the whole of it the first time, the shorter
    /// one once the captain has said no; its question ends it.</summary>
    private void BeginThePaybackTalk(PaybackRun run, Mob sergeant)
    {
        run.Speaker = sergeant;
        var lines = run.Declined ? Payback.AskAgainLines(_player.Level) : Payback.AskLines(_player.Level);
        var bodies = run.Guards.Where(g => g.IsAlive && !ReferenceEquals(g, sergeant))
            .Select(g => (g.Feet, g.Height)).Append((_player.Position, Player.Height)).ToList();
        sergeant.Facing = MathF.Atan2(_player.Position.Z - sergeant.Feet.Z, _player.Position.X - sergeant.Feet.X);
        var cutscene = OpenCutscene("payback_talk");
        cutscene.Talk = GuardsTalk(run, lines);
        cutscene.Pose = TalkShotOn(sergeant.Feet, EyeOf(sergeant), sergeant.Facing, sergeant.Height, bodies);
        cutscene.Subject = EyeOf(sergeant);
        var toHim = WrenScene.Flat(sergeant.Feet - _player.Position);
        if (toHim.LengthSquared() > 0.0001f) _storyFacing = MathF.Atan2(toHim.Z, toHim.X);
        run.Unanswered = 0f;
        run.Enter(PaybackStage.Talk);
        Console.WriteLine($"Quest: PAYBACK - the watch asks the captain in{(run.Declined ? " again" : "")}.");
    }

    /// <summary>I'M IN: PAYBACK begins, and the party goes under the black to the camp. A held
    /// group start comes back here once the party has answered.</summary>
    private void AwayToTheCamp(PaybackRun run)
    {
        if (GroupStartHeld(Quests.Payback, () => AwayToTheCamp(run))) return;
        if (!_quests.IsOn(Quests.PaybackId) && !_quests.Start(Quests.Payback)) return;
        // The camp the story laid for the town; laid now when the save came without one.
        if (_storyCamp is null && _storyTown is { } town) _storyCamp = StoryCamp.Keep(_world.Generator, town, Array.Empty<SavedStorySite>());
        if (_storyCamp is { } camp) run.Camp ??= (camp.X, camp.Z);
        run.Enter(PaybackStage.Away);
        Console.WriteLine("Quest: PAYBACK - the captain is in; away to the camp.");
    }
}
