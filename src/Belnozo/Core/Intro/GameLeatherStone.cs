/*
 * Runs the quest as a per-frame state machine held in the _leather run object. TickLeatherStone
 * creates the run when the quest is on or due, advances any running "leather" cutscene, and then
 * dispatches on the current objective id to a tick that sets the quest target, the HUD quest giver
 * and the map goal. Dialogue goes through LeatherOffer, which picks the line the player may say to
 * a villager, and LeatherChosen, which acts on that exact string and opens a cutscene via
 * SayTheLeatherLines. TickTheLeatherTalk watches that cutscene, and when it ends it teaches gear
 * and completes objectives. The run, _quests, _hud.QuestGiver, _map.QuestGoal and _storyFacing are
 * shared by all of these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    // The LEATHER AND STONE quest: the mayor offers it, the town's armorer teaches
    // leather, a weaponsmith in another town teaches stone, and a balloon takes the
    // player back to the mayor to tell him.
    public sealed partial class Game : IDisposable
    {
        /// <summary>
        /// Rebuilds the run from quest state alone, so Offered, Talk, Smith and the other transient
        /// fields return to defaults. An offered but unstarted quest is recreated later by
        /// TickLeatherStone once LeatherStoneDue holds.
        /// </summary>
        private void RestoreLeatherStone()
        {
            _leather = null;
            if (_quests.IsOn("leather_and_stone"))
                _leather = new LeatherStoneRun { Town = RaidTown() };
        }

        /// <summary>
        /// The offer is due only when every earlier quest is finished, this one is not, no other
        /// quest is active, no raid is running, no quest card is shown or announced, and no story
        /// scene plays. If this goes false while only offered and idle, the run is dropped.
        /// </summary>
        private bool LeatherStoneDue =>
            Quests.AllBeforeFinished(_quests, "leather_and_stone")
            && !_quests.Finished("leather_and_stone")
            && _quests.Active is null
            && (_raid is null || _raid.Stage == RaidStage.Done)
            && _questCards.Card is null
            && _questCards.Announced is null
            && !StoryScenePlaying;

        private void BeginLeatherAndStone()
        {
            // When the group hand-over holds the start, it is handed BeginLeatherAndStoneNow as
            // the continuation and nothing starts here. Otherwise the quest starts at once.
            if (GroupHandOverHeld(Quests.LeatherAndStone, BeginLeatherAndStoneNow))
                return;
            BeginLeatherAndStoneNow();
        }

        private void BeginLeatherAndStoneNow()
        {
            // The run is created only after Start succeeds; a failed start leaves everything
            // unchanged.
            if (!_quests.Start(Quests.LeatherAndStone, false))
                return;
            _leather = new LeatherStoneRun { Town = RaidTown() };
            // Item3 of the raid-town tuple is the name, with "the town" used when RaidTown gives
            // null.
            string town = RaidTown()?.Item3 ?? "the town";
            Console.WriteLine("Quest: LEATHER AND STONE - the armorer of " + town + ", then a weaponsmith in another town.");
        }

        private void TickLeatherStone(float dt)
        {
            // Lazy creation: if the quest is on, a plain run is made; if it is only due, an
            // Offered run is made; otherwise there is nothing to tick this frame.
            if (_leather is null)
            {
                if (_quests.IsOn("leather_and_stone"))
                    _leather = new LeatherStoneRun { Town = RaidTown() };
                else if (LeatherStoneDue)
                    _leather = new LeatherStoneRun { Town = RaidTown(), Offered = true };
                else
                    return;
            }

            LeatherStoneRun run = _leather;
            // The town may be null at creation, so it is looked up again every frame until found.
            run.Town ??= RaidTown();
            // The talk is ticked before the objective dispatch. A cutscene ending this frame
            // therefore completes its objectives, resets Talk to None, and the new objective is
            // handled in the same frame.
            TickTheLeatherTalk(run, dt);
            PutAwayTheTravelLesson(run);
            TickTheDemo(run);

            if (run.Offered)
            {
                // Offered stage: the run is dropped when the offer stops being due and no talk is
                // running, for example when a raid begins.
                if (run.Talk == LeatherTalk.None && !LeatherStoneDue)
                {
                    _leather = null;
                    return;
                }
                Villager? mayor = TheMayorOf(run.Town);
                if (mayor is not null && !StoryScenePlaying)
                    _hud.QuestGiver ??= mayor;
                if (run.Town is { } town)
                    _map.QuestGoal ??= (town.Item1, town.Item2, "TELL THE MAYOR");
                return;
            }

            // Once the quest is off, for example finished, the run survives only while a talk, the
            // demo or the travel lesson is still pending.
            if (!_quests.IsOn("leather_and_stone"))
            {
                if (run.Talk == LeatherTalk.None && !run.DemoDue && !run.TravelTaught)
                    _leather = null;
                return;
            }
            // Objective ticks pause during any talk, so targets and completions cannot race the
            // cutscene's own completions.
            if (run.Talk != LeatherTalk.None)
                return;

            switch (_quests.Objective?.Id)
            {
                case "learn_to_wear_leather":
                    TickTheLeatherLesson(run);
                    break;
                case "find_a_weaponsmith":
                    TickTheSearch(run);
                    break;
                case "learn_to_wield_stone":
                    TickTheStoneLesson(run);
                    break;
                case "fly_back_to_the_mayor":
                    TickTheWayHome(run);
                    break;
                case "tell_the_mayor":
                    TickTheTelling(run);
                    break;
            }
        }

        private void TickTheLeatherLesson(LeatherStoneRun run)
        {
            // A player who already knows tier-1 wear skips the armorer entirely.
            if (GearTier.Knows(_player, GearUse.Wear, 1))
            {
                _quests.Complete("learn_to_wear_leather", false);
                Console.WriteLine("Quest: " + GearTier.Display(GearUse.Wear, 1) + " known already - on to a weaponsmith.");
                return;
            }
            KeepTheLeatherArmorer(run);
            Villager? armorer = run.Armorer;
            // When no armorer is found, the target falls back to the town middle.
            _quests.Target = armorer is null ? TownMiddle(run.Town) : armorer.Feet;
            if (armorer is not null && !StoryScenePlaying)
                _hud.QuestGiver ??= armorer;
            if (run.Town is { } town)
                _map.QuestGoal = (town.Item1, town.Item2, "SEE THE ARMORER");
        }

        private void KeepTheLeatherArmorer(LeatherStoneRun run)
        {
            if (run.Town is not { } town)
                return;
            // A cached armorer is kept only while still in _villagers; otherwise the list is
            // scanned again.
            if (run.Armorer is not null && _villagers.Contains(run.Armorer))
                return;
            run.Armorer = _villagers.FirstOrDefault(v => Gear.ArmorerOf(v, town));
            // An armorer is stood up only when some villager belongs to the town's site, that is,
            // when the town is populated.
            if (run.Armorer is null && _villagers.Any(v => v.Site.Item1 == town.Item1 && v.Site.Item2 == town.Item2))
                run.Armorer = StandTheArmorer(town);
        }

        private void TickTheSearch(LeatherStoneRun run)
        {
            // The search has no target: the player must reach another town on their own.
            _quests.Target = null;
            // Already knowing tier-1 wield ends the search; the stone lesson then sees wield as
            // known and moves on.
            if (GearTier.Knows(_player, GearUse.Wield, 1))
            {
                _quests.Complete("find_a_weaponsmith", false);
                return;
            }
            if (SmithHere(run) is not { } found)
                return;
            run.SmithTown = found.Town;
            run.Smith = found.Smith;
            _quests.Complete("find_a_weaponsmith", false);
            Console.WriteLine($"Quest: a weaponsmith in {found.Town.Item3} - {found.Smith.Name}.");
        }

        private ((int, int, string) Town, Villager Smith)? SmithHere(LeatherStoneRun run)
        {
            // The player must stand on a site other than home. With home at (10, 20), a site with
            // X 10 and Z 20 yields null.
            if (SiteUnder(_player.Position) is not { } site)
                return null;
            if (run.Town is { } home && home.Item1 == site.X && home.Item2 == site.Z)
                return null;
            (int, int, string) town = (site.X, site.Z, site.Name);
            Villager? smith = _villagers.FirstOrDefault(v => LeatherStone.SmithOf(v, town));
            if (smith is null)
                return null;
            return (town, smith);
        }

        private void TickTheStoneLesson(LeatherStoneRun run)
        {
            // With wield already known, the lesson waits until no screen, cutscene or modal is
            // open. Then, if a smith within 12 flat metres has a balloon near, the balloon-only
            // lines play and their end completes the objective; otherwise it completes right here.
            if (GearTier.Knows(_player, GearUse.Wield, 1))
            {
                if (_screen != Screen.None || _cutscene is not null || ModalOpen)
                    return;
                Villager? near = _villagers
                    .Where(v => LeatherStone.SmithOf(v, null) && WolfPack.FlatMetres(v.Feet, _player.Position) <= 12f)
                    .MinBy(v => WolfPack.FlatMetres(v.Feet, _player.Position));
                if (near is not null && TheBalloonNear(near.Feet).HasValue)
                {
                    SayTheSmithsLines(run, near, LeatherStone.BalloonLines(SmithName(near), run.Town?.Item3 ?? "TOWN"), false);
                    return;
                }
                _quests.Complete("learn_to_wield_stone", false);
                Console.WriteLine("Quest: " + GearTier.Display(GearUse.Wield, 1) + " known - back to the mayor.");
                return;
            }

            // The smith town is chosen once and kept: the smith's town under the player if there
            // is one, else the nearest known town that is not home.
            run.SmithTown ??= SmithHere(run) is { } found ? found.Town : NearestKnownTown(run.Town);

            // The smith is resolved again whenever the cached one has left _villagers.
            if (run.Smith is null || !_villagers.Contains(run.Smith))
                run.Smith = run.SmithTown is { } smithTown
                    ? _villagers.FirstOrDefault(v => LeatherStone.SmithOf(v, smithTown))
                    : null;

            Villager? smith = run.Smith;
            _quests.Target = smith is null ? TownMiddle(run.SmithTown) : smith.Feet;
            if (smith is not null && !StoryScenePlaying)
                _hud.QuestGiver ??= smith;
            if (run.SmithTown is { } goal)
                _map.QuestGoal = (goal.Item1, goal.Item2, "SEE THE WEAPONSMITH");
        }

        private (int, int, string)? NearestKnownTown((int, int, string)? @not)
        {
            Vector2 here = new Vector2(_player.Position.X, _player.Position.Z);
            SavedTravelPoint? nearest = _travel.KnownTowns
                .Where(p => !@not.HasValue || p.X != @not.Value.Item1 || p.Z != @not.Value.Item2)
                .OrderBy(p => Vector2.DistanceSquared(new Vector2(p.X, p.Z), here))
                .FirstOrDefault();
            if (nearest is null)
                return null;
            return (nearest.X, nearest.Z, nearest.Name);
        }

        private void TickTheWayHome(LeatherStoneRun run)
        {
            // Coming within 120 flat metres of the home town's middle completes the flight.
            if (TownMiddle(run.Town) is { } middle && WolfPack.FlatMetres(middle, _player.Position) <= 120f)
            {
                _quests.Complete("fly_back_to_the_mayor", false);
                Console.WriteLine("Quest: back in " + run.Town?.Item3 + " - to the mayor.");
                return;
            }
            // The target is the nearest village pilot, and it is null when there is none.
            Villager? pilot = TravelKeeper.NearestVillagePilot(_villagers, v => WolfPack.FlatMetres(v.Feet, _player.Position));
            _quests.Target = pilot?.Feet;
            if (pilot is not null && !StoryScenePlaying)
                _hud.QuestGiver ??= pilot;
            if (run.Town is { } town)
                _map.QuestGoal = (town.Item1, town.Item2, "FLY BACK TO THE MAYOR");
        }

        private void TickTheTelling(LeatherStoneRun run)
        {
            Villager? mayor = TheMayorOf(run.Town);
            _quests.Target = mayor is not null ? mayor.Feet : TownMiddle(run.Town);
            if (mayor is not null && !StoryScenePlaying)
                _hud.QuestGiver ??= mayor;
            if (run.Town is { } town)
                _map.QuestGoal = (town.Item1, town.Item2, "TELL THE MAYOR");
        }

        /// <summary>
        /// Returns the exact line the player may say, or null for none. LeatherChosen matches these
        /// strings literally, so the text in both methods must stay identical.
        /// </summary>
        private string? LeatherOffer(Villager person)
        {
            LeatherStoneRun? run = _leather;
            if (run is null || run.Talk != LeatherTalk.None)
                return null;
            if (run.Offered)
            {
                if (!LeatherStone.MayorOf(person, run.Town) || !LeatherStoneDue)
                    return null;
                return "IS THERE ANYTHING ELSE I SHOULD KNOW?";
            }

            // A smith of the home town never counts as the weaponsmith to find.
            bool fromHome = run.Town is { } town && person.Site.Item1 == town.Item1 && person.Site.Item2 == town.Item2;
            switch (_quests.Objective?.Id)
            {
                case "learn_to_wear_leather":
                    return Gear.ArmorerOf(person, run.Town) ? "THE MAYOR SAYS YOU CAN SHOW ME HOW TO WEAR LEATHER." : null;
                case "find_a_weaponsmith":
                case "learn_to_wield_stone":
                    // Any smith outside home qualifies during both the search and the lesson, so
                    // the player may pick a town other than run.SmithTown.
                    if (!LeatherStone.SmithOf(person, null) || fromHome)
                        return null;
                    return LeatherStone.SmithLine(run.Town?.Item3 ?? "TOWN");
                case "tell_the_mayor":
                    return LeatherStone.MayorOf(person, run.Town) ? "I'VE LEARNT TO WEAR LEATHER AND WIELD STONE." : null;
                default:
                    return null;
            }
        }

        private void LeatherChosen(Villager person)
        {
            // The offer is recomputed here, so the choice is checked against current state before
            // acting.
            string? offer = LeatherOffer(person);
            LeatherStoneRun? run = _leather;
            if (offer is null || run is null)
                return;

            if (offer == "IS THERE ANYTHING ELSE I SHOULD KNOW?")
            {
                // A held group start is given this same choice as a callback to replay.
                if (GroupStartHeld(Quests.LeatherAndStone, () => LeatherChosen(person)))
                    return;
                // Offered is cleared only after Start succeeds; a failure leaves the offer
                // standing.
                if (!_quests.Start(Quests.LeatherAndStone, true))
                    return;
                run.Offered = false;
                // An Asking talk ends in _quests.Give inside TickTheLeatherTalk.
                SayTheLeatherLines(run, LeatherTalk.Asking, person, LeatherStone.AfterTheMapLines(MayorName(person)), RaidTalkShot(person));
                Console.WriteLine("Quest: LEATHER AND STONE - asked of the mayor " + person.Name + ".");
                return;
            }
            if (offer == "THE MAYOR SAYS YOU CAN SHOW ME HOW TO WEAR LEATHER.")
            {
                // Records the armorer actually spoken to, so later lookups keep this villager.
                run.Armorer = person;
                SayTheLeatherLines(run, LeatherTalk.Armorer, person, LeatherStone.ArmorerLines(ArmorerName(person)), ArmorerShot(person));
                Console.WriteLine("Quest: the armorer " + person.Name + " shows the captain leather.");
                return;
            }
            if (offer == "I'VE LEARNT TO WEAR LEATHER AND WIELD STONE.")
            {
                SayTheLeatherLines(run, LeatherTalk.Mayor, person, LeatherStone.ReturnLines(MayorName(person)), RaidTalkShot(person));
                return;
            }

            // Only the smith offer reaches this point. Its town comes from the person's site, with
            // Village as the name; the search completes and teaching lines play with teaches set
            // to true.
            run.SmithTown = (person.Site.Item1, person.Site.Item2, person.Village);
            run.Smith = person;
            _quests.Complete("find_a_weaponsmith", false);
            SayTheSmithsLines(run, person, LeatherStone.SmithLines(SmithName(person), run.Town?.Item3 ?? "TOWN"), true);
        }

        private void SayTheLeatherLines(LeatherStoneRun run, LeatherTalk talk, Villager person, IReadOnlyList<StoryLine> lines, CameraPose shot)
        {
            // Each new talk resets the unanswered timer and the balloon camera switch.
            run.Talk = talk;
            run.Unanswered = 0f;
            run.OnTheBalloon = false;
            Cutscene scene = OpenCutscene("leather");
            scene.Talk = new StoryTalk(lines, person.Gender,
                DialogueScreen.VoiceOf(person.Name, person.Village),
                DialogueScreen.PersonOf(person.Name, person.Village));
            scene.Pose = shot;
            scene.Subject = person.Eye;
            Vector3 toward = person.Feet - _player.Position;
            // Facing is skipped when the person is within 0.1 m horizontally (0.01 squared), where
            // the angle would be meaningless.
            if (toward.X * toward.X + toward.Z * toward.Z > 0.01f)
                _storyFacing = MathF.Atan2(toward.Z, toward.X);
        }

        private void SayTheSmithsLines(LeatherStoneRun run, Villager smith, IReadOnlyList<StoryLine> lines, bool teaches)
        {
            SayTheLeatherLines(run, LeatherTalk.Smith, smith, lines, ArmorerShot(smith));
            run.Teaches = teaches;
            run.BalloonFrom = teaches ? 4 : 0;
            // This may be null, in which case the camera stays on the smith for the whole talk.
            run.Balloon = TheBalloonNear(smith.Feet);
            Console.WriteLine($"Quest: the weaponsmith {smith.Name} - {(teaches ? "stone, then the balloon" : "the balloon")}{(run.Balloon.HasValue ? "" : " (no balloon near)")}.");
        }

        private void TickTheLeatherTalk(LeatherStoneRun run, float dt)
        {
            if (run.Talk == LeatherTalk.None)
                return;

            Cutscene? scene = _cutscene;
            // If the leather cutscene has closed or been replaced, the talk is abandoned without
            // any completions, and facing is released.
            if (scene is null || scene.Name != "leather" || scene.Talk is not { } talk)
            {
                run.Talk = LeatherTalk.None;
                run.OnTheBalloon = false;
                _storyFacing = null;
                return;
            }

            float unanswered = run.Unanswered;
            // The timer is read into a local, advanced by MoveOnUnanswered, and written back.
            Incident.MoveOnUnanswered(ref unanswered, talk, dt);
            run.Unanswered = unanswered;

            if (run.Talk == LeatherTalk.Smith)
            {
                // Teaching mid-talk at index 3 makes the skill known before the lines end; the end
                // branch checks again, so it is not taught twice.
                if (run.Teaches && talk.At >= 3 && !GearTier.Knows(_player, GearUse.Wield, 1))
                    Teach(GearUse.Wield);
                // OnTheBalloon makes the camera switch happen only once per talk.
                if (!run.OnTheBalloon && talk.At >= run.BalloonFrom && run.Balloon is { } balloon)
                {
                    run.OnTheBalloon = true;
                    scene.Pose = BalloonShot(balloon);
                    scene.Subject = balloon;
                }
            }

            if (!talk.Over)
                return;

            // The talk is cleared before Close, and the finished talk's kind is then acted on
            // below.
            scene.Talk = null;
            scene.Close();
            _storyFacing = null;
            switch (run.Talk)
            {
                case LeatherTalk.Asking:
                    _quests.Give();
                    break;
                case LeatherTalk.Armorer:
                    if (!GearTier.Knows(_player, GearUse.Wear, 1))
                        Teach(GearUse.Wear);
                    _quests.Complete("learn_to_wear_leather", false);
                    break;
                case LeatherTalk.Smith:
                    if (!GearTier.Knows(_player, GearUse.Wield, 1))
                        Teach(GearUse.Wield);
                    _quests.Complete("find_a_weaponsmith", false);
                    // Both objectives are completed because a smith talk can start from either the
                    // search or the lesson.
                    _quests.Complete("learn_to_wield_stone", false);
                    Console.WriteLine("Quest: stone learnt - take a balloon back to " + run.Town?.Item3 + ".");
                    break;
                case LeatherTalk.Mayor:
                    _quests.Complete("tell_the_mayor", false);
                    _quests.Finish();
                    // DemoDue keeps the run alive after the quest is finished, as checked in
                    // TickLeatherStone.
                    run.DemoDue = true;
                    Console.WriteLine("Quest: LEATHER AND STONE is over - the demo's end.");
                    break;
            }
            run.Talk = LeatherTalk.None;
            run.OnTheBalloon = false;
        }

        private void Teach(GearUse use)
        {
            _player.Learn(GearTier.LearnId(use, 1));
            Audio.Sfx.Play("pickup", 0.7f, 1f);
            Console.WriteLine("Quest: learnt to " + GearTier.Display(use, 1) + ".");
        }

        /// <summary>
        /// An empty name gives "THE WEAPONSMITH"; a name "bo" gives "BO, WEAPONSMITH".
        /// </summary>
        private static string SmithName(Villager smith)
        {
            string name = smith.Name;
            if (string.IsNullOrEmpty(name))
                return "THE WEAPONSMITH";
            return name.ToUpperInvariant() + ", WEAPONSMITH";
        }

        private Vector3? TheBalloonNear(Vector3 near)
        {
            Vehicle? nearest = null;
            // Starting best at DraftingSearchBlocks ignores any balloon at or beyond that
            // distance.
            float best = DraftingSearchBlocks;
            foreach (Vehicle vehicle in _vehicles.All)
            {
                // Only scenery balloons that are not homestead balloons are candidates.
                if (vehicle.Kind != VehicleKind.Balloon || !vehicle.Scenery || TravelKeeper.IsHomesteadBalloon(vehicle))
                    continue;
                float metres = WolfPack.FlatMetres(vehicle.Position, near);
                if (metres < best)
                {
                    best = metres;
                    nearest = vehicle;
                }
            }
            if (nearest is null)
                return null;
            // The camera subject is a point V(5.1f) above the nearest balloon's position.
            return nearest.Position + Vector3.UnitY * V(5.1f);
        }
    }
}
