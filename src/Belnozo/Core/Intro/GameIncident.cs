using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The game's side of IT WAS AN AMBUSH!: marking the incident, the bodies, the report
/// walked to town, and the mayor's word that hands on to A FULL SET OF GEAR.</summary>
public sealed partial class Game
{
    /// <summary>
    /// Marks the incident once every quest before it is finished and none is active, keeps the HUD and map markers,
    /// and ticks the current stage.
    /// </summary>
    private void TickIncident(float dt)
    {
        // The incident is only marked between quests, never while another one is active.
        if (_incident == null && Quests.AllBeforeFinished(_quests, Quests.ItWasAnAmbushId)
            && !_quests.Finished(Quests.ItWasAnAmbushId) && _quests.Active == null)
        {
            _incident = new IncidentRun(IncidentStage.Marked);
        }

        // HUD tracking marker: a point above the wagon while the bodies are still to be seen to.
        _hud.QuestMarkAt = _incident is { Stage: IncidentStage.Marked } && !StoryScenePlaying
                           && _journey is { Stage: JourneyStage.Done, Wagon: { } wagon }
            ? wagon.Position + Vector3.UnitY * V(1.9f)
            : null;
        // The goal is cleared in every other stage, and also when no town was found.
        _map.QuestGoal = _incident is { Stage: IncidentStage.Report, Towns.Count: > 0 } report
            ? (report.Towns[0].X, report.Towns[0].Z, "REPORT THE ATTACK")
            : null;

        var run = _incident;
        if (run == null) return;
        run.Clock += dt;
        // The music is quietened while the report is under way, and the mayor's menu counts too.
        if (run.Stage == IncidentStage.Report) QuietTheMusic(run, MayorMenuOpen(run));

        // Limited to the stages between Bodies and Done, so dying while it is only marked, or
        // after it is over, leaves the run as it is.
        if (!_player.IsAlive && run.Stage >= IncidentStage.Bodies && run.Stage < IncidentStage.Done)
        {
            // Falling is the one thing this scene cannot survive, so the run is abandoned rather than left mid-way.
            AbandonTheIncident(run);
            return;
        }
        switch (run.Stage)
        {
            case IncidentStage.Bodies: TickTheBodies(run, dt); break;
            case IncidentStage.Report: TickTheReport(run); break;
            case IncidentStage.Mayor: TickTheMayor(run, dt); break;
            case IncidentStage.Briefing: TickTheBriefing(run, dt); break;
            case IncidentStage.March: TickTheMarch(run, dt); break;
            case IncidentStage.Arrive: TickTheArrival(run, dt); break;
            case IncidentStage.Rush: TickTheRush(run, dt); break;
            case IncidentStage.Question: TickTheQuestion(run, dt); break;
            case IncidentStage.Done: TickTheVigil(run, dt); break;
        }
        TickTheSmoke(run, dt);
    }

    /// <summary>
    /// Starts IT WAS AN AMBUSH!: the scene's score plays, the towns and the smoke are found, the captain is set back,
    /// and the bodies' cutscene opens. A held group start calls this again later.
    /// </summary>
    private void BeginTheIncident(IncidentRun run, JourneyRun journey, AmbushRun ambush)
    {
        // When a group start holds this call, it is replayed later with the same arguments and
        // nothing runs now.
        if (GroupStartHeld(Quests.ItWasAnAmbush, () => BeginTheIncident(run, journey, ambush))) return;
        // If the quest does not start, nothing of the scene is set up.
        if (!_quests.Start(Quests.ItWasAnAmbush, true)) return;
        string sceneTrack = Path.Combine(Paths.Music, "story/Painful Treck.mp3");
        // A missing track is skipped quietly, and the scene runs without its score.
        if (File.Exists(sceneTrack)) _music.PlayScore(sceneTrack, TimeSpan.Zero, 1.2f, 1.3f, false);
        _music.Hushed = false;
        // The towns are found before the smoke is set, since the summary below reads Towns[0].
        FindTheTowns(run, ambush.Stop);
        SetTheSceneSmoke(run, ambush);
        SetTheCaptainBack(journey, ambush);
        // The cutscene opens before the stage is entered and the beat is aimed, so both have it to
        // work with.
        OpenCutscene("bodies");
        run.Enter(IncidentStage.Bodies);
        RaiseTheSmoke(run);
        AimTheBodiesBeat(run, journey, ambush);
        Console.WriteLine("Quest: IT WAS AN AMBUSH! - the bodies, then the smoke over " + (run.Towns.Count > 0 ? run.Towns[0].Name : "nowhere") + ".");
    }

    private void GiveTheReport(IncidentRun run)
    {
        // Whether the scene ended on the bodies with her alive is read before the stage is changed
        // below.
        bool walkBegins = run.Stage == IncidentStage.Bodies && _player.IsAlive;
        _storyFacing = null;
        run.WalkTo = run.Via = run.StareAt = null;
        run.Running = false;
        // Plumes are cleared as the report begins, whatever the rise had placed.
        _entities.ClearPlumes();
        // Hand over the report quest if it's next.
        if (_quests.Next?.Id == DawnIncident) _quests.Give();
        run.Enter(IncidentStage.Report);
        // Having seen it through alive, she respawns here from now on.
        if (walkBegins) SetSpawn(_player.Position, "wagon", announce: true);
        _quests.Target = ReportTarget(run);
        Console.WriteLine($"Quest: report the incident in town - " + string.Join(", ", run.Towns.Select(t => t.Name)) + ".");
    }

    private void EndTheIncident(IncidentRun run, Cutscene cut)
    {
        cut.Talk = null; cut.Close();
        _storyFacing = null; run.StareAt = null;
        QuietTheMusic(run, false);
        // Closing, the music and the quest state come first; the vigil and the gear hand-over
        // follow.
        _quests.Complete("report_the_incident", false); _quests.Finish();
        run.Enter(IncidentStage.Done);
        Console.WriteLine("Quest: the second body - NO, only one. IT WAS AN AMBUSH! is over.");
        BeginTheVigil(run);
        // When the hand-over is held for the group, the gear begins through the callback, not
        // directly.
        if (GroupHandOverHeld(Quests.AFullSetOfGear, () => BeginTheGear((run.Town ?? _journey?.Ambush?.Reported)!)))
            return;
        BeginTheGear((run.Town ?? _journey?.Ambush?.Reported)!);
    }
}
