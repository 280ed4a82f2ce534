using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game
{

    /// <summary>
    /// Drives the A FULL SET OF GEAR errand each frame. A run is created lazily once the quest is
    /// on, so no step of the errand is handled until the tick after it starts.
    /// </summary>
    private void TickGear(float dt)
    {
        var run = _gear;
        if (run == null)
        {
            if (_quests.IsOn(Quests.AFullSetOfGearId))
            {
                _gear = new GearRun { Town = ReportedTown() };
            }
            return;
        }
        // The town may not have been reported when the run was made, so it keeps being looked up
        // until it is known.
        run.Town ??= ReportedTown();
        // The armorer is kept before the talk and the lesson are ticked, so both see the current
        // villager, or a newly stood one, on this tick.
        KeepTheArmorer(run);
        TickTheArmorersTalk(run, dt);
        TeachTheLevels(run, dt);
        // Once the quest is no longer on, the run is dropped as soon as nothing is left to say or hand out.
        if (!_quests.IsOn(Quests.AFullSetOfGearId))
        {
            // Cards queued in Told are handed out after the talk ends, so the run is held until
            // they are gone.
            if (run.Talk == GearTalk.None && run.Told.Count == 0) _gear = null;
            return;
        }
        // With no armorer found yet, the marker falls back on the town's middle, or on nothing
        // when the town is unknown.
        var armorer = run.Armorer?.Feet ?? TownMiddle(run.Town);
        switch (_quests.Objective?.Id)
        {
            /// <summary>The armorer is the errand's beginning - the map marks his town.</summary>
            case QuestObjectives.GearSeeTheArmorer:
                _quests.Target = armorer;
                if (run.Town is { } arm) _map.QuestGoal = (arm.X, arm.Z, "SEE THE ARMORER");
                break;
            /// <summary>Out to the mill. The visit completes on getting close enough to its centre.</summary>
            case QuestObjectives.GearVisitTheOldMill:
            {
                var old = _storyMills?.Old;
                if (old == null)
                {
                    // Nothing was laid down here, so there is nothing to visit. Straight to the flax.
                    _quests.Complete(QuestObjectives.GearVisitTheOldMill);
                    Console.WriteLine("Quest: this world has no old mill - straight to the flax.");
                    break;
                }
                _quests.Target = old.Centre;
                _map.QuestGoal = (old.Site.X, old.Site.Z, "THE OLD MILL");
                if (Gear.Visited(WolfPack.FlatMetres(_player.Position, old.Centre)))
                {
                    _quests.Complete(QuestObjectives.GearVisitTheOldMill);
                    Console.WriteLine("Quest: the old mill reached - overrun by bandits, its stretcher whole. Its flax to pull.");
                }
                break;
            }
            /// <summary>
            /// The flax already held counts toward the objective, up to the 120 the set asks for.
            /// </summary>
            case QuestObjectives.GearHarvestTheOldMillsFlax:
            {
                _quests.Target = null;
                if (_storyMills?.Old is { } mill) _map.QuestGoal = (mill.Site.X, mill.Site.Z, "THE OLD MILL");
                // Cut back to what is asked for.
                int need = Math.Min(Gear.FlaxHeld(_player.MaterialCount), 120);
                // Checking the objective id on every pass stops the loop as soon as Advance
                // completes the objective, so no further advances spill into the next step.
                while (_quests.Objective?.Id == QuestObjectives.GearHarvestTheOldMillsFlax
                       && _quests.Progress < need)
                {
                    _quests.Advance(QuestObjectives.GearHarvestTheOldMillsFlax);
                }
                break;
            }
            /// <summary>
            /// The stretcher and the felt chest at the mill. The target follows what is still owed: the stretcher,
            /// the chest, or nowhere.
            /// </summary>
            case QuestObjectives.GearGatherLinenAndWool:
            {
                var mills = _storyMills;
                if (mills?.Old is { } sack) _map.QuestGoal = (sack.Site.X, sack.Site.Z, "THE OLD MILL");
                var pieces = mills?.FeltChest;
                bool feltTaken = pieces is { } chestA && _pois.ChestOpened(chestA.Place, chestA.Chest);
                // Material counts decide the step: flax left to stretch points to the stretcher,
                // and felt owed from an unopened chest points to the chest.
                _quests.Target = Gear.WayAtTheMill(_player.MaterialCount, feltTaken) switch
                {
                    Gear.AtTheMill.Stretcher => mills?.Old?.MillPiece(MillStretcher) is { } s ? s.At : null,
                    Gear.AtTheMill.Chest => pieces is { } chest ? chest.At : null,
                    _ => null
                };
                // Completion depends only on the materials held, so cloth got some other way also
                // finishes this step.
                if (Gear.HasItAll(_player.MaterialCount))
                {
                    _quests.Complete(QuestObjectives.GearGatherLinenAndWool);
                    Console.WriteLine("Quest: the linen and the felt all held - back to the armorer.");
                }
                break;
            }
            /// <summary>Back to the armorer to hand the cloth over.</summary>
            case QuestObjectives.GearBringTheCloth:
            {
                bool loaded = Gear.HasItAll(_player.MaterialCount);
                // Without the full cloth the marker is cleared instead of sending the player back
                // empty-handed.
                _quests.Target = loaded ? armorer : null;
                if (loaded && run.Town is { } back)
                    _map.QuestGoal = (back.X, back.Z, "SEE THE ARMORER");
                break;
            }
        }
    }

    /// <summary>
    /// Pulled flax advances the harvest objective, one step for each stalk; any other resource is ignored.
    /// </summary>
    private void GearFlaxPulled(ResourceKind kind, int count)
    {
        if (kind != ResourceKind.Flax) return;
        // Stops once the objective moves on, so a large pull cannot advance later objectives. A
        // count of zero or below does nothing.
        for (int i = 0; i < count && _quests.Objective?.Id == QuestObjectives.GearHarvestTheOldMillsFlax; i++)
        {
            _quests.Advance(QuestObjectives.GearHarvestTheOldMillsFlax);
        }
    }

    private Vector3? TownMiddle((int Col, int Row, string Name)? town)
    {
        if (town == null) return null;
        var site = town.Value;
        // The half-block offsets centre the point on the column, and the extra metre puts it above
        // the ground there.
        return new Vector3(site.Col + 0.5f, _world.Generator.GetHeight(site.Col, site.Row) + 1f, site.Row + 0.5f);
    }

    /// <summary>
    /// The armorer is owned by the run, not found on every tick - looked up again among the town's people when he is
    /// gone. If the town has spawned but got no armorer at all, one is stood there.
    /// </summary>
    private void KeepTheArmorer(GearRun run)
    {
        if (run.Town is not { } town) return;
        // Contains catches an armorer who has despawned or been removed, so a stale reference is
        // never kept.
        if (run.Armorer != null && _villagers.Contains(run.Armorer)) return;
        run.Armorer = _villagers.FirstOrDefault(v => Gear.ArmorerOf(v, town));
        if (run.Armorer != null) return;
        // No villagers at the town means it has not spawned yet. Standing one now would put an
        // armorer there before its own people.
        if (!_villagers.Any(v => v.Site.X == town.X && v.Site.Z == town.Z)) return; // it has not spawned
        run.Armorer = StandTheArmorer(town);
        // Stood records that this armorer was made by the quest and not found among the town's
        // people.
        run.Stood = run.Armorer != null;
    }

    /// <summary>
    /// Stands an armorer in a town that has none - beside its mayor, or at its middle - and dresses her from her model.
    /// </summary>
    private Villager? StandTheArmorer((int Col, int Row, string Name) town)
    {
        var bp = _npcTypes.Find("armorer");
        // Without an armorer blueprint none can be stood. The caller then tries again on the next
        // tick.
        if (bp == null) return null;
        var mayor = _villagers.FirstOrDefault(v => v.TypeId == "mayor" && v.Site.X == town.Col && v.Site.Z == town.Row);
        var at = mayor?.Feet ?? TownMiddle(town) ?? _player.Position;
        // There has to be somewhere to stand - a town builds wherever it finds land, so there need not be anywhere flat.
        var spot = OpenGroundNear(at + new Vector3(V(4f), 0f, V(3f)), ScourMetres) ?? at;
        var facing = WrenScene.Flat(at - spot);
        // A spot that lands on the anchor has no direction to it, so the angle falls back to zero
        // instead of coming from Atan2 of a near-zero vector.
        float angle = facing.LengthSquared() > 0.0001f ? MathF.Atan2(facing.Z, facing.X) : 0f;
        var model = _mobDatabase.ForVillager(bp.Id);
        // Two metres up, so the villager does not spawn inside the ground.
        var made = VillagerSpawner.Stand(bp, model, (town.Col, town.Row), town.Name, spot + Vector3.UnitY * 2f, angle);
        if (model != null) MobDatabase.Dress(made.Equipment, model, _items);
        _villagers.Add(made);
        Console.WriteLine($"Quest: {town.Name} had no armorer - {made.Name} stood by {(mayor == null ? "its middle" : "its mayor")}.");
        return made;
    }

    /// <summary>
    /// The row offered when the armorer is hailed - asking about the set, or bringing the cloth - or null when there
    /// is nothing to say to him now.
    /// </summary>
    private string? GearOffer(Villager person)
    {
        var run = _gear;
        // Only offered while no talk is running and only to this run's armorer, so an open
        // conversation cannot be started twice.
        if (run is not { Talk: GearTalk.None } || !Gear.ArmorerOf(person, run.Town)) return null;
        return _quests.Objective?.Id switch
        {
            QuestObjectives.GearSeeTheArmorer => "THE MAYOR SAYS YOU CAN HELP ME GET A FULL SET OF GEAR?",
            QuestObjectives.GearBringTheCloth => Gear.HasItAll(_player.MaterialCount)
                ? "I HAVE YOUR LINEN AND FELT."
                : null,
            _ => null
        };
    }

    /// <summary>
    /// The armorer was chosen from the hail: his lines open in a cutscene filmed by <see cref="ArmorerShot"/>, and the
    /// player turns to face him. <see cref="TickTheArmorersTalk"/> plays them out.
    /// </summary>
    private void GearChosen(Villager person)
    {
        if (GearOffer(person) is not { } first) return;
        var run = _gear;
        if (run == null) return;
        run.Armorer = person;
        // The branch is picked by comparing the offered text, so this literal has to stay
        // identical to the one in GearOffer.
        run.Talk = first == "THE MAYOR SAYS YOU CAN HELP ME GET A FULL SET OF GEAR?" ? GearTalk.Asked : GearTalk.Returned;
        run.Handed = false;
        run.Unanswered = 0f;
        string name = ArmorerName(person);
        var shot = ArmorerShot(person);
        var cutscene = OpenCutscene("armorer");
        cutscene.Talk = new StoryTalk(run.Talk == GearTalk.Asked ? Gear.AskedLines(name) : Gear.ReturnedLines(name),
            person.Gender, DialogueScreen.VoiceOf(person.Name, person.Village), DialogueScreen.PersonOf(person.Name, person.Village));
        cutscene.Pose = shot;
        cutscene.Subject = person.Eye;
        var toArmorer = person.Feet - _player.Position;
        // The facing is left unchanged when the two stand within 0.1 m on the flat, where the
        // angle would not be reliable.
        if (toArmorer.X * toArmorer.X + toArmorer.Z * toArmorer.Z > 0.01f)
            _storyFacing = MathF.Atan2(toArmorer.Z, toArmorer.X);
        Console.WriteLine($"Quest: the armorer {person.Name} - {(run.Talk == GearTalk.Asked ? "asked for a full set" : "the cloth brought back")}.");
    }

    /// <summary>Films the armorer over the captain's shoulder when such a shot is found, otherwise from the side.</summary>
    private CameraPose ArmorerShot(Villager armorer)
    {
        var me = _player.Position + Vector3.UnitY * (Player.Height * NapDark);
        var clear = new List<(Vector3 at, float half)>
        {
            (_player.Position, Player.Height),
            (armorer.Feet, Villager.Height),
        };
        var side = WrenScene.Flat(_player.Position - armorer.Feet);
        float metres = WolfPack.FlatMetres(_player.Position, armorer.Feet);
        (var trusted, int trustedTurn) = PeopleShotSearch(armorer.Eye, side, metres + ChestClearMetres,
            0.1f, 50f, new[] { armorer.Eye }, clear, side, Gear.ShoulderTurns, Gear.EyeLifts);
        // A turn of zero is taken to mean no over-the-shoulder angle was found, so the side shot
        // is used instead.
        if (trusted is { } ok && trustedTurn > 0)
        {
            Console.WriteLine($"Story: the armorer filmed over the captain's shoulder, {WolfPack.FlatMetres(ok.Eye, armorer.Eye):F1} m off him.");
            return ok;
        }
        var out2 = WrenScene.Flat(armorer.Feet - _player.Position);
        var along = Vector3.Lerp(me, armorer.Eye, 0.5f);
        // A horizontal perpendicular to the line from player to armorer, so the camera sits off to
        // one side of the pair.
        var sideway = new Vector3(-out2.Z, 0f, out2.X);
        return PeopleShot(
            along, sideway, IntroFunnelBoost, 0.1f, 52f, new[] { armorer.Eye, me },
            clear, "the armorer from the side", null, Incident.SideTurns, Gear.EyeLifts);
    }

    private static string ArmorerName(Villager armorer)
        => string.IsNullOrEmpty(armorer.Name) ? "THE ARMORER" : armorer.Name.ToUpperInvariant() + ", ARMORER";

    /// <summary>
    /// Plays the armorer's lines to their end. Asked, the errand goes out to the old mill, a level may be granted and
    /// the LEVELS lesson is queued; returned, the set's wears are taught, the cloth is taken and the quest finishes.
    /// </summary>
    private void TickTheArmorersTalk(GearRun run, float dt)
    {
        if (run.Talk == GearTalk.None) return;
        // Gone - or never there. The errand stands on.
        var cutscene = _cutscene;
        // If the cutscene was closed, replaced or never opened, the talk is dropped without
        // completing anything, and the armorer can be hailed again.
        if (cutscene is not { Name: "armorer", Talk: { } talk })
        {
            run.Talk = GearTalk.None;
            _storyFacing = null;
            return;
        }
        float unanswered = run.Unanswered;
        Incident.MoveOnUnanswered(ref unanswered, talk, dt);
        run.Unanswered = unanswered;
        // The cloth handed over, on the line that says it was taken.
        if (run.Talk == GearTalk.Returned && talk.At >= 1 && !run.Handed)
        {
            run.Handed = true;
            Sfx.Play("pickup", 0.8f);
        }
        if (!talk.Over) return;
        // The talk is detached before closing, so this branch cannot run a second time for the
        // same cutscene.
        cutscene.Talk = null;
        cutscene.Close();
        _storyFacing = null;
        if (run.Talk == GearTalk.Asked)
        {
            _quests.Complete(QuestObjectives.GearSeeTheArmorer);
            _quests.Target = null;
            Console.WriteLine("Quest: out to the old mill - 120 flax in its fields, stretched at its windmill, "
                + "and the 50 felt in the chest in its yard.");
            // A level granted here so the LEVELS lesson has something to teach with; the screen opens once LevelsIn runs out.
            if (Gear.LevelsUp(_player.Level))
            {
                Console.WriteLine("Quest: the captain brought up a level - " + _player.GrantLevel() + ".");
            }
            // 1.8 seconds of waiting, counted only while nothing else is on screen.
            run.LevelsIn = 1.8f;
        }
        else
        {
            // The set is taught before the quest is finished, so the wear cards are in Told before
            // they are handed out.
            HandTheSet(run);
            TakeTheCloth();
            _quests.Complete(QuestObjectives.GearBringTheCloth);
            _quests.Finish();
            // The cards for the wears learnt with the set.
            _questCards.AddRewards(run.Told);
            run.Told.Clear();
            Console.WriteLine("Quest: A FULL SET OF GEAR is over - the first sucker to get their own materials.");
        }
        run.Talk = GearTalk.None;
    }

    /// <summary>
    /// Learns every wear rung up to the one the quest's reward items stand for, queueing a card line for each new one.
    /// </summary>
    private void HandTheSet(GearRun run)
    {
        int rung = Gear.WearRung(_questRewards.RewardFor(Quests.AFullSetOfGear).Items
            .Select(i => _items.Find(i.ItemId)));
        // Every rung from 1 up is checked, so wears skipped earlier are also taught. A rung of
        // zero teaches nothing.
        for (int r = 1; r <= rung; r++)
        {
            if (GearTier.Knows(_player, GearUse.Wear, r)) continue;
            _player.Learn(GearTier.LearnId(GearUse.Wear, r));
            run.Told.Add("LEARNT TO " + GearTier.Display(GearUse.Wear, r));
            Console.WriteLine("Quest: the armorer teaches " + GearTier.Display(GearUse.Wear, r) + " with the set.");
        }
    }

    /// <summary>
    /// The LEVELS lesson: once the wait runs out with nothing else on screen, LEVELS opens with the lesson on it.
    /// Closing the screen clears the lesson.
    /// </summary>
    private void TeachTheLevels(GearRun run, float dt)
    {
        if (run.LevelsIn is { } wait)
        {
            // Held while a cutscene, a card, another screen or a modal is up.
            if (_cutscene != null || _questCards.Card != null || _screen != Screen.None || ModalOpen) return;
            wait -= dt;
            run.LevelsIn = wait;
            if (wait > 0f) return;
            run.LevelsIn = null;
            OpenScreen(Screen.Levels);
            _levels.Lesson = ("LEVEL UP", Gear.LevelsLines(_player.Level, _player.Attributes.Unspent));
            run.LevelsTaught = true;
            Console.WriteLine($"Quest: LEVELS opened and read over - level {_player.Level}, {_player.Attributes.Unspent} points to spend.");
            return;
        }
        // Closing releases the lesson.
        if (run.LevelsTaught && _screen != Screen.Levels)
        {
            run.LevelsTaught = false;
            _levels.Lesson = null;
        }
    }

    /// <summary>Linen 120 and felt 50, spent as the errand is handed over.</summary>
    private void TakeTheCloth()
    {
        // Both spends are tried even if the first fails, and the quest finishes either way. A
        // shortfall is only logged.
        bool linen = _player.TrySpendMaterial(ForgeMaterial.LinenCream, 120);
        bool felt = _player.TrySpendMaterial(ForgeMaterial.FeltBlack, 50);
        Console.WriteLine($"Quest: the armorer takes the cloth{(linen ? "" : " (the linen was short)")}"
            + $"{(felt ? "" : " (the felt was short)")}.");
    }
}
