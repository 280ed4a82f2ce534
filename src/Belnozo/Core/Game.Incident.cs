using System;
using System.IO;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game
{

    private void ResetIncident()
    {
        _incident = null;
        // The HUD can be null here, so only the run is cleared then.
        if (_hud != null) _hud.QuestMarkAt = null;
    }

    /// <summary>
    /// After a continue. Nothing of the scene survives a save, so the run is rebuilt at the stage the quest log says
    /// the player has got to.
    /// </summary>
    private void RestoreIncident()
    {
        // Order matters: finished beats on, and the marked stage only comes back when the previous
        // quest is done and nothing else is active.
        _incident = _quests.Finished(Quests.ItWasAnAmbushId)
            ? new IncidentRun(IncidentStage.Done)
            : _quests.IsOn(Quests.ItWasAnAmbushId)
                ? new IncidentRun(IncidentStage.Report)
                : _quests.Finished(Quests.BackOnYourFeetId) && _quests.Active == null
                    ? new IncidentRun(IncidentStage.Marked)
                    : null;
    }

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
    /// The row that starts the incident - offered while it is only marked, the journey is over and the ambushed
    /// wagon is within reach. Null otherwise.
    /// </summary>
    private (string, Action)? IncidentUse(JourneyRun? journey)
    {
        if (_incident is not { Stage: IncidentStage.Marked } run
            || journey is not { Stage: JourneyStage.Done, Wagon: { } wagon, Ambush: { } ambush })
        {
            return null;
        }
        // A default stop means the ambush never got a position. The 3.2 m is measured on the flat
        // from the wagon.
        if (ambush.Stop == default || WolfPack.FlatMetres(wagon.Position, _player.Position) > 3.2f) return null;
        return ("SEE TO THE BODIES  E", () => BeginTheIncident(run, journey, ambush));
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
}
