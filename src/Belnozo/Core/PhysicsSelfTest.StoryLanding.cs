using System;
using System.Collections.Generic;
using Belnozo.Animation;
using Belnozo.Entities;
using Silk.NET.OpenGL;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The headless correctness suite: what can be proven in code is proven here rather than by eye in the game.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A <see cref="Cue.Daze"/> must move the captain it reaches, and not one that is not for them.
    /// The test feeds it a captain it is for, a bystander, and a forged cue past the cap.
    /// </summary>
    private static bool DazeCueCoversItsPlayer()
    {
        // The captain the cue is for, and the machinery that delivers it.
        var player = new Player();
        var world = new VoxelWorld(null, 3);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_dazeview_" + Guid.NewGuid()), true);
        var view = new EntityManager(world, items, 2, null);

        var reel = Cue.Daze(1.75f);
        view.ShowCue(reel, player);
        // The 1.7 to 1.8 window leaves room for float rounding around the requested 1.75 seconds
        // without letting the value be rescaled or replaced.
        if (!player.IsDazed || player.DazedFor < 1.7f || player.DazedFor > 1.8f)
        {
            System.Console.WriteLine($"    a Daze cue left the captain dazed {player.IsDazed} for {player.DazedFor}");
            return false;
        }

        // Not for this captain is no reel at all, whatever the cue carries.
        var bystander = new Player();
        var mark = Cue.Daze(3f);
        // Clearing the flags makes the cue not addressed to anyone, so the bystander must stay
        // undazed even though the cue asks for three seconds.
        mark.Flags = 0;
        view.ShowCue(mark, bystander);
        if (bystander.IsDazed)
        {
            System.Console.WriteLine("    a cue that is not for this body dazed it");
            return false;
        }

        // And whatever a forged cue asks, the daze never runs past its own cap.
        var ceiling = new Player();
        // A nine-thousand-second request must be clamped; the check allows a small margin over ten
        // seconds for float rounding.
        view.ShowCue(Cue.Daze(9000f), ceiling);
        if (ceiling.DazedFor > 10.01f)
        {
            System.Console.WriteLine($"    a forged daze of nine thousand seconds left {ceiling.DazedFor}");
            return false;
        }

        // DazePlayer is the one place the authoritative tick goes through, and it tells the player
        // it dazes. The say is counted through the Cued hook.
        var said = new List<(Cue Cue, Player Only)>();
        var sim = new VoxelWorld(null, 3);
        var simItems = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_dazetell_" + Guid.NewGuid()), true);
        var manager = new EntityManager(sim, simItems, 2, null);
        manager.Cued += (cue, only, _) => said.Add((cue, only));

        var subject = new Player();
        manager.DazePlayer(subject, 2f);
        // Exactly one cue must be raised, of kind Daze and addressed to the dazed player alone; a
        // second say or a broadcast fails the test.
        return subject.IsDazed && said.Count == 1 && said[0].Cue.Kind == CueKind.Daze && ReferenceEquals(said[0].Only, subject)
            || SkillSay($"    DazePlayer said {said.Count} cue(s), dazed {subject.IsDazed}");
    }

    /// <summary>
    /// A spinning spell must come out of the pose as a player who is spinning, so the body on every
    /// other player's screen turns with it. The turns in the pose must be the ones the clip carries.
    /// </summary>
    private static bool SpinTravelsInThePose()
    {
        var spin = AnimationLibrary.Ids.Select(AnimationLibrary.TryGet)
            .FirstOrDefault(c => c is { Move: MoveKind.Whirlwind } && !SpecialMoves.IsCreatureCut(c.Id));
        if (spin is null)
            return SkillSay("    no whirlwind in the library");

        var body = new Player();
        // Above ground a captain carries no underground flag; under it, the flag is set.
        if ((PoseBuilders.PoseOf(body, 1).Flags & PoseFlags.Underground) != 0)
            return SkillSay("    a player above ground posed as underground");
        body.GoUnderground(5f);
        if ((PoseBuilders.PoseOf(body, 1).Flags & PoseFlags.Underground) == 0)
            return SkillSay("    a player under the ground did not pose as underground");

        // Cast with five turns, and the pose carries the same five turns.
        var clip = WhirlwindClips.ForTurns(spin, 5);
        body.Animation.Start(clip);

        var pose = PoseBuilders.PoseOf(body, 2);
        if ((pose.Flags & PoseFlags.Spinning) == 0)
        {
            System.Console.WriteLine($"    the pose carries flags {pose.Flags}, turns {pose.SpinTurns} for a five-turn spin");
            return false;
        }
        // Both checks are needed: agreeing with the clip alone would pass if the clip lost its
        // turn count, and agreeing with five alone would pass if the clip stored it some other
        // way.
        if (pose.SpinTurns != WhirlwindClips.TurnsOf(clip) || pose.SpinTurns != 5)
        {
            System.Console.WriteLine($"    the pose carries flags {pose.Flags}, turns {pose.SpinTurns} for a five-turn spin");
            return false;
        }

        // Late in the spin the client turns the body most of the way through its five turns, and
        // further than a pose without the spin.
        var late = pose; late.ClipTime = clip.Duration * 0.95f;
        float everyTurn = OnlineSession.StateOf(late, Array.Empty<ItemDefinition>()).Anim.SpinRadians;
        // The same pose with the spin flag and turn count removed gives the baseline, so the spin
        // must add rotation beyond what the shipped clip alone would turn.
        var still = late; still.Flags &= ~PoseFlags.Spinning; still.SpinTurns = 0;
        float noTurn = OnlineSession.StateOf(still, Array.Empty<ItemDefinition>()).Anim.SpinRadians;
        if (everyTurn < 27.646017f || everyTurn <= noTurn)
        {
            System.Console.WriteLine($"    late in the spin the client turns the body {everyTurn / MathF.Tau:0.0} turns (the shipped clip's {noTurn / MathF.Tau:0.0})");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The client says whether a skill has changed at all, so knowledge does not have to travel with
    /// the pose to be seen. Teaching moves it, and a teaching that changes nothing does not.
    /// </summary>
    private static bool SkillRevisionCountsEdits()
    {
        var body = new Player();
        int start = body.AbilityRevision;
        body.TeachAbility("fissure", 2);
        if (body.AbilityRevision <= start) return SkillSay("    a lesson did not move the revision");

        start = body.AbilityRevision;
        // Repeating the same level, and then teaching a lower one, must both leave the revision
        // alone; only a real change may move it.
        body.TeachAbility("fissure", 2);
        body.TeachAbility("fissure", 1);                      // already knows it
        if (body.AbilityRevision != start) return SkillSay("    a lesson that changed nothing moved the revision");

        body.TeachAbility("fissure", 4);                      // a raise
        if (body.AbilityRevision <= start) return SkillSay("    a raise did not move the revision");

        start = body.AbilityRevision;
        // A restore counts as an edit even when it brings back the level already held.
        body.RestoreAbilities(new List<string> { "fissure" }, "", "", new Dictionary<string, int> { ["fissure"] = 4 });
        if (body.AbilityRevision <= start) return SkillSay("    a restore did not move the revision");

        start = body.AbilityRevision;
        body.ForgetAbilities();
        return body.AbilityRevision > start || SkillSay("    forgetting did not move the revision");
    }

    /// <summary>
    /// The objective card reports what its quest tells it to, and each step of the shipwreck comes
    /// back from a save the way it was left.
    /// </summary>
    private static bool ObjectiveCardReportsTheQuest()
    {
        var keeper = new QuestKeeper();
        var cards = new QuestCards();
        keeper.Started += cards.QuestStarted;
        keeper.ObjectiveGiven += cards.ObjectiveGiven;
        keeper.ObjectiveDone += cards.ObjectiveDone;
        keeper.Ended += cards.QuestEnded;

        keeper.Start(Quests.Shipwrecked);
        // A step met out of order, and the card still says it was done.
        keeper.Complete("loot_the_chest", holdNext: true);
        keeper.Give();

        // The pack is advanced until its step is done.
        while (keeper.Objective?.Id == "kill_the_pack")
            keeper.Advance("kill_the_pack", holdNext: true);
        keeper.Give();

        keeper.Complete("defeat_the_skeleton", holdNext: true);
        // After the skeleton the next step waits in Next and nothing is active until Give is
        // called; the restore checks below depend on that gap.
        if (keeper.Next?.Id != "eat_something" || keeper.Objective != null)
            return StorySay("    EAT SOME FOOD is not held back after the skeleton");
        var returned = Belnozo.Core.Intro.MealLesson.Restored(keeper);
        if (returned is null || returned.Stage != Belnozo.Core.Intro.MealStage.Waiting)
            return StorySay("    a save here does not bring the food lesson back waiting");
        // A save taken while the meal is pending must not restore the girl, so she cannot appear
        // before her own step.
        if (WrenRestored(keeper) is not null)
            return StorySay("    the girl came back before the meal");

        // And with the lesson given, a save brings the bite back rather than waiting on it to be given.
        keeper.Give();
        returned = Belnozo.Core.Intro.MealLesson.Restored(keeper);
        if (returned is null || returned.Stage != Belnozo.Core.Intro.MealStage.Eat)
            return StorySay("    a save with EAT SOME FOOD on does not bring back the bite");
        keeper.Complete("eat_something", holdNext: true);

        if (keeper.Next?.Id != "pair_the_shield")
            return StorySay("    COMBINE YOUR SHIELD WITH YOUR SWORD is not held back after the meal");
        var shield = Belnozo.Core.Intro.ShieldLesson.Restored(keeper);
        if (shield is null || shield.Stage != ShieldStage.Waiting)
            return StorySay("    a save after the bite does not bring the shield lesson back waiting");
        if (WrenRestored(keeper) is not null)
            return StorySay("    the girl came back before the shield lesson was done");
        keeper.Give();
        shield = ShieldLesson.Restored(keeper);
        // Even once given, the shield lesson restores as Waiting because an open bag is never
        // saved.
        if (shield is null || shield.Stage != ShieldStage.Waiting)
            return StorySay("    a save with the shield lesson given does not bring it back waiting (a bag is never saved open)");
        keeper.Complete("pair_the_shield", holdNext: true);

        if (keeper.Next?.Id != "follow_wren")
            return StorySay("    FOLLOW WREN is not held back for her cutscene");
        if (ShieldLesson.Restored(keeper) is not null)
            return StorySay("    the shield lesson came back after it was done");

        // The story's last step: her cutscene before the walk, then the walk.
        var returnedWren = WrenRestored(keeper);
        // Before Give the girl's stage restores as Due, her cutscene; after Give it restores as
        // Lead, the walk.
        if (returnedWren != WrenStage.Due)
            return StorySay("    a save before her words does not bring her cutscene back");
        keeper.Give();
        returnedWren = WrenRestored(keeper);
        if (returnedWren != WrenStage.Lead)
            return StorySay("    a save on the walk does not bring the walk back");
        keeper.Complete("follow_wren");

        keeper.Finish();
        // The card is updated for 1.6 seconds before it is read, to reach the completion card
        // after the quest's other cards.
        cards.Update(1.6f);
        if (cards.CardWord != "QUEST COMPLETE" || cards.Card != Quests.Shipwrecked.Title)
            return StorySay($"    the card says {cards.CardWord} over {cards.Card}");

        // And a restart finds the shipwreck finished with the girl home.
        var captured = new List<SavedQuest>();
        keeper.CaptureTo(captured);
        var restarted = new QuestKeeper();
        restarted.RestoreFrom(captured);
        // A restart must show the quest both finished and inactive, with the girl at home; any one
        // of these missing fails.
        if (restarted.Finished("shipwrecked") && restarted.Active is null && WrenRestored(restarted) == WrenStage.Done)
            return true;
        return StorySay("    the finished quest did not come back finished, with her at home");
    }

    /// <summary>
    /// The landing's edge holds only while a quest is standing somewhere that wants the captain on
    /// the beach, and lets go once the walk with the girl is on.
    /// </summary>
    private static bool LandingLetsGo()
    {
        var keeper = new QuestKeeper();
        // With no quest running, the hold must be off even when a wreck is on the beach.
        if (Game.LandingHoldsFor(keeper, true))
            return StorySay("    it held with no quest on");
        keeper.Start(Quests.Shipwrecked);
        if (Game.LandingHoldsFor(keeper, false))
            return StorySay("    it held with no wreck on the beach");
        // Every step before the walk with the girl must hold the landing, both while the step is
        // on and while the next one is held back between Advance and Give.
        var upTo = Quests.Shipwrecked.Objectives.TakeWhile(objective => objective.Id != "follow_wren");
        foreach (var objective in upTo)
        {
            if (!Game.LandingHoldsFor(keeper, true))
                return StorySay($"    it let go on {objective.Id}");
            while (keeper.Objective?.Id == objective.Id)
                keeper.Advance(objective.Id, holdNext: true);
            if (!Game.LandingHoldsFor(keeper, true))
                return StorySay($"    it let go with the step after {objective.Id} held back");
            keeper.Give();
        }
        // The walk itself must release the landing, and this also checks that the loop left the
        // keeper on that step.
        if (keeper.Objective?.Id != "follow_wren" || Game.LandingHoldsFor(keeper, true))
            return StorySay("    it still held with FOLLOW WREN on");
        keeper.Complete("follow_wren");
        keeper.Finish();
        if (Game.LandingHoldsFor(keeper, true))
            return StorySay("    it held after the quest");
        return true;
    }

    /// <summary>
    /// The landing holds only captains it captured: one inside the ring is left alone, one past the
    /// edge is put back exactly on the ring with the outward push taken off and the push along the
    /// edge kept, and one coming back in from out past the edge is let go.
    /// </summary>
    private static bool LandingHoldsOnlyCapturedPlayers()
    {
        var player = new Player();
        var middle = new Vector3(100f, 70f, 100f);
        float radius = WorldScale.ToVoxels(40f);
        player.Position = middle + new Vector3(radius - 3f, 0f, 0f);
        player.Yank(new Vector3(4f, 0f, 2f));
        // Inside the ring HoldInside must return false and leave the position exactly as it was.
        if (player.HoldInside(middle, radius) || player.Position != middle + new Vector3(radius - 3f, 0f, 0f))
            return StorySay("    a captain inside the ring was moved");

        // 0.4 voxels out is just past the edge, well inside the slack, so this player must be
        // held.
        player.Position = middle + new Vector3(radius + 0.4f, 0f, 0f);
        player.Yank(new Vector3(4f, 0f, 2f));
        // On the ring, not back inside it.
        if (!player.HoldInside(middle, radius))
            return StorySay("    a captain past the edge was not held");
        float from = Vector2.Distance(new Vector2(player.Position.X, player.Position.Z), new Vector2(middle.X, middle.Z));
        if (MathF.Abs(from - radius) > 0.001f)
            return StorySay($"    set back {from:F3} from the middle, not on the edge at {radius:F3}");
        // The yank was (4, 0, 2) at a point on the +X axis, so X is the outward part and must be
        // gone, while Z runs along the edge and must stay at 2.
        if (player.Velocity.X > 0.0001f)
            return StorySay($"    the outward push was left on ({player.Velocity.X:F3})");
        if (MathF.Abs(player.Velocity.Z - 2f) >= 0.0001f)
            return StorySay($"    the push along the edge was lost ({player.Velocity.Z:F3})");

        // Only a captain carried out from inside, and not past the slack, is held.
        float slack = WorldScale.ToVoxels(12f);
        // The hold applies only to a player carried out from inside and still within the slack;
        // returning from outside, being inside, or being beyond the slack each release them.
        if (!Game.EdgeHolds(radius + 1f, radius, slack, wasInside: true))
            return StorySay("    a captain carried just past the edge from inside was let go");
        if (Game.EdgeHolds(radius + 1f, radius, slack, wasInside: false))
            return StorySay("    a captain coming back in from out past the edge was set back onto it");
        if (Game.EdgeHolds(radius - 1f, radius, slack, wasInside: true) || Game.EdgeHolds(radius + slack + 1f, radius, slack, wasInside: true))
            return StorySay("    the edge held a captain inside it, or one out past its slack");

        // The remaining checks read the game's own source text and match exact lines, so
        // reformatting those lines breaks this test even if the behaviour stays the same.
        string source = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameLanding.cs"));
        string pause = File.ReadAllText(Path.Combine(StorySource(), "Core", "PauseMenu.cs"));
        string game = File.ReadAllText(Path.Combine(StorySource(), "Core", "Game.cs"));
        // And the landing remembers who was inside it.
        if (!source.Contains("bool holds = EdgeHolds(distance, radius, WorldScale.ToVoxels(LandingSlackMetres), _landingInside);", StringComparison.Ordinal)
            || !source.Contains("_landingInside = distance <= radius || holds;", StringComparison.Ordinal))
            return StorySay("    the edge does not remember who was inside it");
        // And the pause menu does not move the captain out of a landing that holds them.
        return pause.Contains("enabled: !StoryHolds && !LandingHolds);", StringComparison.Ordinal)
            && game.Contains("_pause.LandingHolds = LandingHolds;", StringComparison.Ordinal)
            || StorySay("    the pause menu still teleports the captain out of the landing");
    }

    /// <summary>
    /// While the pack holds the beach the story holds its captain, and only over the beats in which
    /// a wolf can usefully hit one. Held means the input is taken, bar raising a guard.
    /// </summary>
    private static bool PackHoldsTheCaptain()
    {
        // Every pack stage is checked against this list in both directions, so adding a stage to
        // the enum forces a decision here.
        PackStage[] held = { PackStage.Approach, PackStage.Gather, PackStage.Leap, PackStage.Landing,
            PackStage.Recoil, PackStage.Close, PackStage.Regather };
        foreach (var stage in Enum.GetValues<PackStage>())
            if (WolfPack.HoldsThePlayer(stage) != held.Contains(stage))
                return StorySay($"    the pack's {stage} {(held.Contains(stage) ? "lets the captain go" : "holds the captain")}");

        SkeletonStage[] skeletonHeld = { SkeletonStage.Approach, SkeletonStage.Leap, SkeletonStage.Slam };
        foreach (var stage in Enum.GetValues<SkeletonStage>())
            if (SkeletonFight.HoldsThePlayer(stage) != skeletonHeld.Contains(stage))
                return StorySay($"    the skeleton's {stage} is wrong");

        // And the gates that take the input, read off the source.
        string source = File.ReadAllText(Path.Combine(StorySource(), "Core", "Game.cs"));
        string story = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameStory.cs"));
        // While held, movement is taken along with the other reasons input is blocked.
        if (!source.Contains("bool handsOff = reporting || screenUp || _player.StunnedFor > 0f || StoryScenePlaying || StoryHoldsThePlayer;", StringComparison.Ordinal))
            return StorySay("    the held captain's feet are not taken");
        // Right click still raises a guard while held, except during a scene or a held lesson.
        if (!source.Contains("if (button == MouseButton.Right && StoryHoldsThePlayer && !StoryScenePlaying && !LessonHeld) _player.HoldBlock(true);", StringComparison.Ordinal))
            return StorySay("    the held captain cannot raise their guard");
        // And the same of their looking around and their keys.
        return story.Contains("private bool StoryHoldsControls => StoryScenePlaying || LessonHeld || StoryHoldsThePlayer;", StringComparison.Ordinal)
            || StorySay("    the held captain's keys, buttons and view are not taken");
    }

    /// <summary>
    /// The landing sends away a near hunter, but not a creature that only runs, not the story's own
    /// wolf and not one far off.
    /// </summary>
    private static bool LandingLeavesOnlyWhatWouldFindIt()
    {
        var rng = new Random(3);
        var anchor = new Vector3(0f, 60f, 0f);
        var beside = anchor + new Vector3(WorldScale.ToVoxels(20f), 0f, 0f);
        var far = anchor + new Vector3(WorldScale.ToVoxels(120f), 0f, 0f);
        var wolf = new Mob(MobKind.Wolf, beside, 1, rng);
        var boar = new Mob(MobKind.Boar, beside, 1, rng);
        var sheep = new Mob(MobKind.Sheep, beside, 1, rng);
        var stag = new Mob(MobKind.Stag, beside, 1, rng);
        // Built in the same place and of the same kind as the first wolf; only its presence in the
        // cast should spare it.
        var ownWolf = new Mob(MobKind.Wolf, beside, 1, rng);   // the story's own hound
        var farWolf = new Mob(MobKind.Wolf, far, 1, rng);
        Mob[] cast = { ownWolf };

        if (!Game.LandingSweeps(wolf, cast, anchor) || !Game.LandingSweeps(boar, cast, anchor))
            return StorySay("    a hunter near the captain was left");
        if (Game.LandingSweeps(sheep, cast, anchor) || Game.LandingSweeps(stag, cast, anchor))
            return StorySay("    a creature that only runs was sent away");
        if (Game.LandingSweeps(ownWolf, cast, anchor))
            return StorySay("    the story's own wolf was sent away");
        if (Game.LandingSweeps(farWolf, cast, anchor))
            return StorySay("    a wolf far off was sent away");

        // Line endings are normalised so the multi-line match below does not depend on how the
        // file was checked out.
        string source = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameShore.cs")).Replace("\r\n", "\n");
        // The order matters: the sweep timer is reset, the landing is swept, and then wild spawns
        // are suppressed, all in one sequence.
        return source.Contains("_landingClearIn = 0f;\n        SweepTheLanding();\n        _entities.SuppressWildSpawns = true;", StringComparison.Ordinal)
            && source.Contains("KeepTheLandingClear(dt);", StringComparison.Ordinal)
            || StorySay("    the landing is not swept as the captain gets the beach, or kept clear after");
    }

    /// <summary>
    /// The farm's calm starts with the wood for the oven and holds until the wagon drives off: it
    /// stops wild spawns, sweeps the hunters and hushes the camps, and is kept every frame, last.
    /// </summary>
    private static bool FarmCalmHoldsToTheRoad()
    {
        // The calm must begin at the wood-gathering step, checked by id so that reordering the
        // quest's objectives is caught.
        if (Game.FarmCalmFromStep < 0 || Quests.Shipwrecked.Objectives[Game.FarmCalmFromStep].Id != "gather_wood")
            return StorySay("    the farm's calm does not begin at the wood for the oven");

        string sourceRoot = StorySource();
        string calm = File.ReadAllText(Path.Combine(sourceRoot, "Core", "Intro", "GameFarmCalm.cs")).Replace("\r\n", "\n");
        string shore = File.ReadAllText(Path.Combine(sourceRoot, "Core", "Intro", "GameShore.cs")).Replace("\r\n", "\n");
        string story = File.ReadAllText(Path.Combine(sourceRoot, "Core", "Intro", "GameStory.cs")).Replace("\r\n", "\n");
        int commitment = shore.IndexOf("KeepTheLandingClear(dt);", StringComparison.Ordinal);
        int calmed = shore.IndexOf("KeepTheFarmCalm(dt);", StringComparison.Ordinal);
        // The farm calm must come after the landing keep in the frame, so its spawn and sweep
        // settings are applied last; a missing landing call gives -1 and passes this order check.
        if (calmed < 0 || calmed < commitment)
            return StorySay("    the farm's calm is not kept every frame, last");
        bool wired =
            calm.Contains("StoryCalm.FarmTutorial(_quests, wagonDrivenOff: _journey is { Stage: >= JourneyStage.Drive });", StringComparison.Ordinal) &&
            calm.Contains("_entities.SuppressWildSpawns = true;", StringComparison.Ordinal) &&
            calm.Contains("if (LandingSweeps(mob, cast, _player.Position)) _entities.Dismiss(mob);", StringComparison.Ordinal) &&
            story.Contains("|| FarmHushesTheLand;", StringComparison.Ordinal);
        return wired || StorySay("    the farm's calm does not hold to the road, stop the spawns, sweep the hunters, or hush the camps");
    }

    /// <summary>
    /// Every beat that covers the shipwreck hides the pieces and the chest behind it, by the one
    /// rule the drawing and the chest both read.
    /// </summary>
    private static bool EveryBeatHidesTheWreck()
    {
        // The wolf pack's beats and the skeleton's that hide it.
        PackStage[] hidden = { PackStage.BlockLesson, PackStage.Landing, PackStage.Recoil,
            PackStage.Close, PackStage.Regather, PackStage.AttackLesson };
        foreach (var stage in Enum.GetValues<PackStage>())
            if (WolfPack.HidesTheWreck(stage) != hidden.Contains(stage))
                return StorySay($"    the pack's {stage} {(hidden.Contains(stage) ? "shows" : "hides")} the wreck");

        // These lists differ from the hold lists: the wreck is hidden from the lessons onward,
        // which is not the same as when input is held.
        SkeletonStage[] hiddenForSkeleton = { SkeletonStage.DodgeLesson, SkeletonStage.Slam };
        foreach (var stage in Enum.GetValues<SkeletonStage>())
            if (SkeletonFight.HidesTheWreck(stage) != hiddenForSkeleton.Contains(stage))
                return StorySay($"    the skeleton's {stage} {(hiddenForSkeleton.Contains(stage) ? "shows" : "hides")} the wreck");

        string story = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameStory.cs")).Replace("\r\n", "\n");
        string intro = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameIntroDraw.cs")).Replace("\r\n", "\n");
        string source = File.ReadAllText(Path.Combine(StorySource(), "Core", "Game.cs")).Replace("\r\n", "\n");
        // The drawing and the chest both read WreckHidden, so one rule covers both; the lines
        // below confirm each reader uses it.
        if (!story.Contains(
            "private bool WreckHidden => LessonHeld\n" +
            "        || _pack is { } pack && WolfPack.HidesTheWreck(pack.Stage)\n" +
            "        || _skeleton is { } run && SkeletonFight.HidesTheWreck(run.Stage);", StringComparison.Ordinal))
            return StorySay("    the wreck is not hidden by the lessons and what they lead into");
        return intro.Contains("if (wreck is not null && !WreckHidden)", StringComparison.Ordinal)
            && source.Contains("if (!WreckHidden && WreckChestProp() is { } chest)", StringComparison.Ordinal)
            || StorySay("    the boat's pieces or the chest are not hidden by the one rule");
    }
}
