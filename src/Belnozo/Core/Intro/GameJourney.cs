/*
 * Drives the journey stages kept on the shared _journey run: Wren's far-lands talk moves it from
 * Awake to Talk, and the bed's E action moves it from Sleep to Night. StoryUse picks the single E
 * action offered each time it is asked, in a fixed priority: raid help-up, then the payback ask,
 * then the journey's bed or wagon, then IncidentUse. Each step that opens a cutscene stores its
 * camera pose on the run before entering the next stage.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The game's side of the journey with Wren: her talk of the far lands, E on the story's
/// own things, and the night in the big bed.</summary>
public sealed partial class Game
{
    /// <summary>WREN's far-lands line: the quest opens on it (World-3A).</summary>
    private void BeginFarLandsTalk(Villager wren)
    {
        if (_journey is not { Stage: JourneyStage.Awake } run) return;
        // While a group start is held, this same call is handed back as a callback, so the quest
        // and talk begin only once the party has answered.
        if (GroupStartHeld(Quests.BackOnYourFeet, () => BeginFarLandsTalk(wren))) return;

        _quests.Start(Quests.BackOnYourFeet, true);
        // Item2 of the computed shots is the one used; it is kept on the run as well as posed on
        // the cutscene.
        var at = WrenScene.Shots(_player.Position, wren.Feet, wren.Feet,
            (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked).Item2;
        run.Shot = at;
        var cut = OpenCutscene("far lands");
        cut.Talk = new StoryTalk(Journey.FarLandsLines, Gender.Female,
            DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"),
            DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
        cut.Pose = at;
        cut.Subject = wren.Eye;
        run.Enter(JourneyStage.Talk);
        Console.WriteLine("Quest: BACK ON YOUR FEET - Wren's talk of the far lands.");
    }

    private (string Label, Action Use)? StoryUse()
    {
        // The raid and payback actions are checked before the journey, so they are offered even
        // when no journey run exists.
        if (!StoryScenePlaying && _vehicles.Riding == null && RaidUse() is { } raid) return raid;
        if (!StoryScenePlaying && _vehicles.Riding == null && PaybackUse() is { } booth) return booth;
        var run = _journey;
        if (run == null || !_player.IsAlive || _vehicles.Riding != null || StoryScenePlaying) return null;
        if (run.Stage == JourneyStage.Sleep)
        {
            // The bed is reachable within 2.4 m across the ground and under 1.2 m of height,
            // converted to voxels.
            if (_quests.Objective?.Id == "sleep_in_the_big_bed"
                && BigBed() is { } bed && WolfPack.FlatMetres(bed.Block, _player.Position) <= 2.4f
                && MathF.Abs(bed.Block.Y - _player.Position.Y) < WorldScale.ToVoxels(1.2f))
                return ("SLEEP  E", () => ExplainBedsThen(() => BeginNight(run, bed)));
        }
        if (run.Stage == JourneyStage.Board && _quests.Objective?.Id == "board_the_wagon" && run.Wagon is { } wagon
            && WolfPack.FlatMetres(wagon.Position, _player.Position) <= 3.2f)
            return ("GET IN THE WAGON  E", () => BoardTheWagon(run));
        return IncidentUse(run);
    }

    private void BeginNight(JourneyRun run, (Vector3 Block, int MetaBits) bed)
    {
        _quests.Complete("sleep_in_the_big_bed", true);
        run.BedSide = BesideTheBed(bed);
        LayInTheBed(run, false);
        SetSpawn(run.BedSide, "wren", announce: true);
        var cut = OpenCutscene("night");
        run.Bedroom = BedroomShot(run);
        cut.Pose = run.Bedroom;
        cut.Subject = _bedAt.Item1;
        run.MorningLaid = false;
        run.Enter(JourneyStage.Night);
        Console.WriteLine("Quest: the captain sleeps - the night passes.");
    }
}
