using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core
{
    public sealed partial class Game : IDisposable
    {
        // ------------------------------------------------ LEATHER STONE: THE FLIGHT

        /// <summary>
        /// The camera shot of the balloon coming down: from the captain's side, at each eye lift and
        /// lateral offset, taking the first setting where the camera is free and the line to the envelope
        /// is clear. With nothing clear, the shot is taken from a fixed back-off behind the envelope.
        /// </summary>
        private CameraPose BalloonShot(Vector3 envelope)
        {
            var err = WrenScene.Flat(envelope - _player.Position);
            // A zero flat offset would make the side vector zero, and every candidate would
            // collapse onto one spot, so any fixed axis stands in.
            if (err.LengthSquared() < 0.0001f) err = Vector3.UnitX;
            // A quarter turn of err in the ground plane, so the lateral offsets swing the camera
            // to the captain's left and right.
            var side = new Vector3(-err.Z, 0f, err.X);

            // The eye lifts run in the outer loop, so the lowest lift that has any clear lateral
            // wins before a higher one is tried.
            foreach (var eye in Intro.LeatherStone.BalloonEyeLifts)
            {
                // Near offsets come before far ones and each side is tried in turn, so the shot
                // stays as close behind the captain as it can.
                foreach (var lateral in new[] { 0.8f, -0.8f, 2.5f, -2.5f })
                {
                    // The candidate sits 3 m back from the captain away from the envelope, shifted
                    // sideways, and raised 2.2 m plus the eye lift.
                    var candidate = _player.Position - err * V(3.0f) + side * V(lateral) + Vector3.UnitY * V(2.2f + eye);
                    if (!CameraFree(candidate, NoBodies)) continue;
                    // The subject clearance lets the line stop short of the envelope itself, so
                    // the envelope's own blocks don't count as blocking the view of it.
                    if (!WolfPack.ClearLine(candidate, envelope, IsCameraBlocked,
                            spareVoxels: V(WorldBossNameUnder))) continue;
                    Console.WriteLine($"Story: the balloon from the captain's side, {WolfPack.FlatMetres(candidate, envelope):F0} m off it, {eye:F0} m up.");
                    return CameraPose.Looking(candidate, envelope,
                        Intro.LeatherStone.BalloonFov(WolfPack.FlatMetres(candidate, envelope)));
                }
            }

            // Nothing cleared: back off from the envelope by half the flight, capped.
            var flown = WolfPack.FlatMetres(_player.Position, envelope);
            // The back-off is half the flat distance flown, capped by SceneSeconds. With 40 m
            // flown the back-off is 20 m unless that cap is lower. err still points from the
            // captain to the envelope, so this steps back toward the captain's side.
            var backedOff = envelope - err * V(System.MathF.Min(flown * 0.5f, SceneSeconds)) + Vector3.UnitY * V(4f);
            Console.WriteLine("Story: the balloon from out by it - nothing clear from the captain's side.");
            return CameraPose.Looking(backedOff, envelope,
                Intro.LeatherStone.BalloonFov(WolfPack.FlatMetres(backedOff, envelope)));
        }

        /// <summary>
        /// True while the fly-back objective is live and the given spot is the town the flight goes to.
        /// </summary>
        private bool LeatherFlightFree(int x, int z)
        {
            // The town only matters while this one objective is live; any other objective, or none
            // at all, frees nothing.
            if (_quests.Objective?.Id != "fly_back_to_the_mayor") return false;
            var snag = _leather?.Town;
            // Both coordinates must match. With no run, or a run that has no town, the answer is
            // false.
            return snag.HasValue && snag.Value.x == x && snag.Value.z == z;
        }

        /// <summary>
        /// With the fly-back objective live and the destination town known, puts the fast-travel lesson
        /// on the map and marks it taught.
        /// </summary>
        private void TeachTheFlight()
        {
            if (_quests.Objective?.Id != "fly_back_to_the_mayor"
                || _leather?.Town is not { } snag) return;
            _map.Lesson = ("FAST TRAVEL", Intro.LeatherStone.TravelLines(snag.Item3));
            _leather.TravelTaught = true;
            Console.WriteLine($"Quest: the map open for passage - the lesson on flying, {snag.Item3} the mayor's.");
        }

        /// <summary>The flying lesson card goes down once the map closes.</summary>
        private void PutAwayTheTravelLesson(Intro.LeatherStoneRun run)
        {
            // The card stays up for as long as the map screen is open. It is only cleared after
            // the map has closed.
            if (!run.TravelTaught || _screen == Screen.Map) return;
            run.TravelTaught = false;
            _map.Lesson = null;
        }

        /// <summary>Shows the GAME DEMO COMPLETE card once no other card or cutscene has the screen, and
        /// clears the pending flag once that card is no longer announced.</summary>
        private void TickTheDemo(Intro.LeatherStoneRun run)
        {
            if (!run.DemoDue) return;
            // Once the card has been shown, the pending flag waits for the announcement to finish,
            // so the card is never announced twice.
            if (run.DemoShown)
            {
                if (_questCards.Announced == null) run.DemoDue = false;
                return;
            }
            // Another card or a cutscene would fight this card for the screen, so the check
            // repeats on later ticks until both are gone.
            if (_questCards.Card != null || _cutscene != null) return; // it waits the one screen's turn
            run.DemoShown = true;
            _questCards.Announce("GAME DEMO COMPLETE", Intro.LeatherStone.DemoLines, 7f);
            Console.WriteLine("Quest: GAME DEMO COMPLETE.");
        }

        // ------------------------------------------------------------ THE FREEZE

        /// <summary>True while a lesson holds the game frozen.</summary>
        private bool LessonHeld => _hold != null;

        private void HoldForLesson(MoveLesson lesson, Vector3 subject, Action carryOn)
        {
            // The yaw and pitch that would put the crosshair on the subject are worked out now.
            // The hold keeps them beside the camera's current yaw and pitch.
            var yawPitch = WolfPack.CrosshairOn(CameraPivot, subject, _camera.BoomLength, _camera.ShoulderOffset, 4f);
            _hold = new LessonHold(lesson, (_camera.Yaw, _camera.Pitch), yawPitch, carryOn);
            _lessonCard.Show(lesson, true);
            // Lesson holds and the food lesson's bag hold both play this sound.
            global::Belnozo.Audio.Sfx.Play("lesson_freeze", DazeMuffleShare, 1f);
        }

        /// <summary>Counts the hold down; once it has been up long enough, the lesson's answer - its mouse
        /// button or all of its keys held - carries on.</summary>
        private void TickLessonHold(float dt)
        {
            var hold = _hold;
            if (hold == null) return;
            hold.HeldFor += dt;
            _lessonCard.Update(dt);
            // The 0.7 s floor means a key or button already held when the lesson appears can't
            // answer it at once.
            if (hold.HeldFor >= 0.7f && Answered(hold.Lesson)) CarryOn();
        }

        private bool Answered(MoveLesson lesson)
        {
            switch (lesson.Button)
            {
                // Mouse buttons count only while the mouse is captured, so a click that merely
                // focuses the window never answers.
                case LessonButton.Left: return _mouseCaptured && _mouse.IsButtonPressed(MouseButton.Left);
                case LessonButton.Right: return _mouseCaptured && _mouse.IsButtonPressed(MouseButton.Right);
                // A keyboard lesson with no keys, or a null key list, can never be answered by
                // keys.
                default: return lesson.Keys is { Count: > 0 } keys && keys.All(KeyHeld);
            }
        }

        /// <summary>Whether the key a lesson card names is held down.</summary>
        private bool KeyHeld(string name) => (name switch
        {
            "CTRL" => _keyboard.IsKeyPressed(Key.ControlLeft),
            "SHIFT" => _keyboard.IsKeyPressed(Key.ShiftLeft),
            "SPACE" => _keyboard.IsKeyPressed(Key.Space),
            _ when name.Length == 1 && Enum.TryParse<Key>(name, true, out var key) => _keyboard.IsKeyPressed(key),
            _ => false,
        });

        /// <summary>A mouse press that answers the held lesson, once the hold has been up long enough.</summary>
        private void LessonPress(Silk.NET.Input.MouseButton button)
        {
            // This uses the same 0.7 s floor as TickLessonHold, so a press and a held button are
            // gated alike.
            if (_hold is not { } hold || hold.HeldFor < 0.7f) return;
            // Keyboard lessons are never answered by a mouse press.
            var answer = hold.Lesson.Button switch
            {
                LessonButton.Left => button == Silk.NET.Input.MouseButton.Left,
                LessonButton.Right => button == Silk.NET.Input.MouseButton.Right,
                _ => false,
            };
            if (answer) CarryOn();
        }

        /// <summary>Releases the hold, keeps the camera's yaw as the facing, and runs what the lesson was
        /// holding back.</summary>
        private void CarryOn()
        {
            var hold = _hold;
            if (hold == null) return;
            // The hold is cleared before the callback runs, so a callback that starts a new hold
            // isn't wiped out afterward.
            _hold = null;
            _lessonCard.Clear();
            // The player's facing follows wherever the camera was left during the hold.
            _facingYaw = _camera.Yaw;
            hold.CarryOn();
        }

        /// <summary>
        /// This drops the hold without running its carry-on action.
        /// </summary>
        private void ClearLessonHold()
        {
            _hold = null;
            _lessonCard.Clear();
        }

        // ------------------------------------------------------- THE FOOD LESSON

        /// <summary>
        /// True while the meal or shield lesson waits in its bag stage with the inventory open.
        /// </summary>
        private bool BagLessonHolds =>
            (_meal?.Stage == MealStage.Bag || _shield?.Stage == ShieldStage.Bag) && _screen == Screen.Inventory;

        /// <summary>
        /// True while the eat-something objective is live.
        /// </summary>
        private bool MealTaught => _quests.Objective?.Id == "eat_something";

        // --------------------------------------------- THE FOOD LESSON: BAG & BITE

        /// <summary>
        /// Queues the food lesson once the skeleton is down.
        /// </summary>
        private void QueueMeal()
        {
            // A meal already queued, or one at a later stage, is never restarted.
            if (_meal != null) return;
            _meal = new MealRun(MealStage.Due);
            Console.WriteLine("Quest: the skeleton is down - the food lesson is next.");
        }

        /// <summary>New world: no meal queued.</summary>
        private void ResetMeal() => _meal = null;

        /// <summary>
        /// Rebuilds the food lesson's state from the quests of a restored save.
        /// </summary>
        private void RestoreMeal() => _meal = MealLesson.Restored(_quests);

        /// <summary>Advances the food lesson by its stage.</summary>
        private void TickMeal(float dt)
        {
            var run = _meal;
            if (run == null) return;
            run.Clock += dt;
            switch (run.Stage)
            {
                // The lesson waits at least 3.2 s after it was queued and only starts when the
                // story and screen are free. Until then it stays Due and is checked again each
                // tick.
                case MealStage.Due when run.Clock >= 3.2f && FreeForTheStory() && !LessonHeld:
                    // In combat the lesson is put off, but only until SkippedSettleSeconds has
                    // passed on the clock; after that it starts anyway.
                    if (_entities.PlayerInCombat && run.Clock < SkippedSettleSeconds) return;
                    BeginMealLesson(run);
                    break;
                // The bag is reopened only while the player is alive, so death never forces the
                // inventory open.
                case MealStage.Bag when _screen == Screen.None && _player.IsAlive:
                    // The bag was shut while the drag is still awaited: open it again.
                    OpenBagForTheMeal();
                    break;
                case MealStage.Eat:
                    ShowEatCard(run, dt);
                    break;
            }
        }

        /// <summary>
        /// The lesson begins: with food already on the bar, or none in the bag to drag, it goes straight
        /// to the bite; otherwise the bag opens and is held until a meal is dragged onto the bar.
        /// </summary>
        private void BeginMealLesson(MealRun run)
        {
            // This runs first, so the edible checks below see any meal that was just given. A
            // given meal that finds no room may end up at the player's feet instead.
            EnsureAMeal();
            var foodIndex = MealLesson.FoodOnTheBar(_player);
            if (foodIndex >= 0)
            {
                StartTheBite(run);
                Console.WriteLine("Quest: the food lesson - a meal is already on the bar; straight to the bite.");
            }
            else if (!_player.Inventory.Items.Any(MealLesson.Edible))
            {
                StartTheBite(run);
                Console.WriteLine("Quest: the food lesson - no meal in the bag to drag (no room for one: it is at the captain's feet); on to the bite.");
            }
            else
            {
                run.Enter(MealStage.Bag);
                OpenBagForTheMeal();
                global::Belnozo.Audio.Sfx.Play("lesson_freeze", DazeMuffleShare, 1f);
                Console.WriteLine("Quest: the food lesson - the bag is open, and held, until a meal is on the bar.");
            }
        }

        private void OpenBagForTheMeal()
        {
            OpenScreen(Screen.Inventory);
            _lessonCard.Show(MealLesson.Pack, false);
            _inventory.BeginFoodLesson(_lessonCard);
        }

        /// <summary>
        /// Makes sure the player has something edible to learn with: with nothing edible in the bag or in
        /// hand, one of the wreck chest's foods is given (or, failing that, any edible item).
        /// </summary>
        private void EnsureAMeal()
        {
            if (_player.Inventory.Items.Any(MealLesson.Edible) || MealLesson.Edible(_player.Wielded)) return;
            // The wreck chest's foods are tried in order, and the first item found wins. Any
            // edible item is used only when none of those exist.
            var food = WreckChest.FoodIds.Select(_items.Find).FirstOrDefault(f => f != null)
                       ?? _items.All.FirstOrDefault(MealLesson.Edible);
            // With no edible item defined at all, nothing is given and the lesson goes on without
            // one.
            if (food == null) return;
            var key = food.Clone();
            // Exactly one is given, whatever the count on the found item.
            key.Count = 1;
            _player.GiveOrDrop(key);
        }

        /// <summary>
        /// While the bag is open waiting for the drag: once food has sat on the bar long enough, the bag
        /// closes and the bite begins.
        /// </summary>
        private void TickBagLesson(float dt)
        {
            var run = _meal;
            if (run is not { Stage: MealStage.Bag }) return;
            _lessonCard.Update(dt);
            // Food taken off the bar resets the timer, so the 0.55 s must run without a break.
            if (MealLesson.FoodOnTheBar(_player) < 0)
            {
                run.Landed = 0f;
                return;
            }
            run.Landed += dt;
            // The short settle lets a drag finish before the bag shuts underneath it.
            if (run.Landed < 0.55f) return;
            _inventory.EndFoodLesson();
            CloseScreen();
            StartTheBite(run);
            Console.WriteLine($"Quest: a meal on the bar's square {MealLesson.FoodOnTheBar(_player) + 1} - the bag shut, the bite to come.");
        }

        /// <summary>The bite begins: "Eat something" is given if it is the next quest, and its card goes
        /// up.</summary>
        private void StartTheBite(MealRun run)
        {
            run.Enter(MealStage.Eat);
            // The quest is given only when it is next in line, so a restored or already given
            // quest isn't given again.
            if (_quests.Next?.Id == "eat_something") _quests.Give();
            ShowEatCard(run, 0f);
        }

        /// <summary>Shows the bite's card for where the food is, replacing it only when its line or carry
        /// changes.</summary>
        private void ShowEatCard(MealRun run, float dt)
        {
            var barAt = MealLesson.FoodOnTheBar(_player);
            var wanted = MealLesson.EatCardFor(barAt, barAt >= 0 && MealLesson.Edible(_player.Wielded));
            // The card is replaced only when its line or carry changes. Re-showing it every tick
            // would restart its animation.
            if (run.Card is not { } shown || shown.Line != wanted.Line || shown.Carry != wanted.Carry)
            {
                run.Card = wanted;
                _lessonCard.Show(wanted, false);
            }
            _lessonCard.Update(dt);
        }

        /// <summary>The food bar's cell while the bite waits on it, or -1 with no food on the bar or the
        /// food already in hand.</summary>
        private int MealBarCell()
        {
            var run = _meal;
            if (run is not { Stage: MealStage.Eat }) return -1;
            var at = MealLesson.FoodOnTheBar(_player);
            // Once the food is wielded, no bar cell is pointed at, because the next step is the
            // bite and not the selection.
            return at >= 0 && !MealLesson.Edible(_player.Wielded) ? at : -1;
        }

        /// <summary>
        /// The bite completes "Eat something" once; the lesson ends and the shield lesson is queued.
        /// </summary>
        private void AteForTheStory()
        {
            // Complete returns false when the quest isn't open or is already done, so later bites
            // change nothing.
            if (!_quests.Complete("eat_something", holdNext: true)) return;
            _meal?.Enter(MealStage.Done);
            _lessonCard.Clear();
            _inventory.EndFoodLesson();
            QueueShield();
        }

        // ------------------------------------------------ THE OLD MILL: THE SETTLERS

        /// <summary>No settlers met yet: the fresh world's floor.</summary>
        private void ResetMillBeat()
        {
            _millBeatSeen = false;
            _millBeat = null;
        }

        private void RestoreMillBeat(SaveData save)
        {
            // A restored save never resumes a beat halfway; it keeps only whether the beat was
            // ever seen.
            _millBeatSeen = save.MillBeatSeen;
            _millBeat = null;
        }

        /// <summary>Saves whether the settlers have been met.</summary>
        private void CaptureMillBeat(SaveData data) => data.MillBeatSeen = _millBeatSeen;

        /// <summary>
        /// Starts the settlers' beat for a cleared feature when the beat plays for it.
        /// </summary>
        private void BeginTheMillBeat(Belnozo.World.Features.PoiFeature feature)
        {
            // A beat already running blocks a second one, as the last argument passed to Plays
            // shows.
            if (!MillBeat.Plays(feature.Blueprint.Id, _millBeatSeen, Online, _millBeat != null)) return;
            _millBeat = new MillBeatRun(feature);
            Console.WriteLine($"Story: {feature.Blueprint.Name} cleared - the settlers come to thank the captain in 2 s.");
        }

        /// <summary>
        /// Advances the old mill beat: abandoned when online or with the player dead; otherwise it waits,
        /// brings the settlers, plays their thanks, opens the map and ends when the map closes.
        /// </summary>
        private void TickMillBeat(float dt)
        {
            var run = _millBeat;
            if (run == null) return;
            // A beat cut off here tidies up its cutscene, crowd and map goal through
            // AbandonTheMillBeat.
            if (Online || !_player.IsAlive)
            {
                AbandonTheMillBeat(run);
                return;
            }
            switch (run.Stage)
            {
                case MillBeatStage.Waiting:
                    run.Clock += dt;
                    // The 2 s wait matches the log message in BeginTheMillBeat. After that the
                    // beat waits as long as it takes for the scene to come free.
                    if (run.Clock >= 2f && MillSceneIsFree())
                    {
                        BeginTheSettlers(run);
                        // Return rather than break, so the next stage first runs on the following
                        // tick.
                        return;
                    }
                    break;
                case MillBeatStage.Coming:
                    TickTheSettlersComing(run, dt);
                    break;
                case MillBeatStage.Thanks:
                    TickTheSettlersTalk(run, dt);
                    break;
                case MillBeatStage.LessonSaid:
                    OpenTheMillMap(run);
                    break;
                case MillBeatStage.Held:
                    if (_screen != Screen.Map) EndTheMillBeat(run);
                    break;
            }
        }

        /// <summary>No screen, modal, cutscene, lesson or vehicle in the way of the scene.</summary>
        private bool MillSceneIsFree() =>
            _screen == Screen.None && !ModalOpen && _cutscene == null && !LessonHeld && _vehicles.Riding == null;

        /// <summary>
        /// The nearest three settlers are gathered to the captain and the cutscene opens on the nearest;
        /// with nobody left, the beat goes straight on to the map.
        /// </summary>
        private void BeginTheSettlers(MillBeatRun run)
        {
            // Only the three nearest, by flat distance, come over. The nearest of them greets the
            // captain.
            var greeters = _pois.PeopleOf(run.Feature)
                .OrderBy(p => WolfPack.FlatMetres(p.Mob.Feet, _player.Position))
                .Take(3).ToList();
            // With nobody left, no cutscene opens and the beat moves on to the map.
            if (greeters.Count == 0)
            {
                Console.WriteLine($"Story: nobody of {run.Feature.Blueprint.Name} stands to thank the captain - on to the map.");
                run.Stage = MillBeatStage.LessonSaid;
                return;
            }
            run.Crowd.AddRange(greeters);
            run.Greeter = greeters[0].Mob;
            run.GreeterIndex = greeters[0].Index;
            run.Clock = 0f;
            run.Unanswered = 0f;
            var walking = _pois.Gather(run.Feature,
                [.. greeters.Select(p => p.Mob)], _player.Position, 11f, IntroFunnelBoost);
            var cue = OpenCutscene("mill_taken");
            cue.Subject = run.Greeter.Position;
            cue.Pose = SettlersComingShot(run);
            FaceTheGreeter(run);
            run.Stage = MillBeatStage.Coming;
            Console.WriteLine($"Story: {walking} settler(s) of {run.Feature.Blueprint.Name} come in to the captain.");
        }

        /// <summary>Turns the story facing toward the greeter.</summary>
        private void FaceTheGreeter(MillBeatRun run)
        {
            var greeter = run.Greeter;
            if (greeter == null) return;
            var toGreeter = greeter.Feet - _player.Position;
            // Under 0.1 m of flat separation, Atan2 would give an unstable angle, so the last
            // facing is kept.
            if (toGreeter.X * toGreeter.X + toGreeter.Z * toGreeter.Z > 0.01f)
                _storyFacing = MathF.Atan2(toGreeter.Z, toGreeter.X);
        }

        /// <summary>
        /// The shot of the settlers coming: on the greeter, from past the captain, backing off with the
        /// gap between them.
        /// </summary>
        private CameraPose SettlersComingShot(MillBeatRun run)
        {
            var greeter = run.Greeter;
            var subject = greeter.Feet + Vector3.UnitY * (greeter.Height * DazeMuffleShare);
            var apart = WolfPack.FlatMetres(_player.Position, greeter.Feet);
            // The camera stands at least 6 m off, and 4.5 m beyond the gap between the two. At 3 m
            // apart that gives 7.5 m, and at 1 m it stays at 6 m.
            return StoryShot(subject, _player.Position, MathF.Max(6f, apart + 4.5f), 0.8f,
                fov: 55f, behind: false);
        }

        /// <summary>While the settlers come: the shot follows the greeter, and once he has arrived his
        /// words of thanks open with the rest of the crowd framed behind him.</summary>
        private void TickTheSettlersComing(MillBeatRun run, float dt)
        {
            // A different cutscene, a dead greeter, or one gone from the world ends the beat
            // cleanly rather than leaving it stuck.
            if (_cutscene is not { Name: "mill_taken" } cue ||
                run.Greeter is not { } greeter || !greeter.IsAlive ||
                !_entities.Mobs.Contains(greeter))
            {
                AbandonTheMillBeat(run);
                return;
            }
            run.Clock += dt;
            cue.Pose = SettlersComingShot(run);
            cue.Subject = greeter.Position;
            FaceTheGreeter(run);
            // Arrived takes both the distance and the elapsed time into account, so a greeter who
            // can't reach the captain doesn't keep the beat waiting forever.
            if (!MillBeat.Arrived(WolfPack.FlatMetres(_player.Position, greeter.Feet), run.Clock)) return;
            var look = PoiKeeper.LookOf(run.Feature, run.GreeterIndex);
            var who = $"SETTLER{run.GreeterIndex}";
            var there = run.Feature.Blueprint.Name;
            cue.Talk = new StoryTalk(MillBeat.ThanksLines, look.gender,
                DialogueScreen.VoiceOf(who, there), DialogueScreen.PersonOf(who, there));
            var subject = greeter.Feet;
            var head = greeter.Feet + Vector3.UnitY * (greeter.Height * GravesLookAside);
            var standing = greeter.Facing;
            var heightOfMine = greeter.Height;
            cue.Pose = TalkShotOn(subject, head, standing, heightOfMine,
                [.. run.Crowd.Where(c => c.Mob != greeter && c.Mob.IsAlive)
                    .Select(c => (c.Mob.Feet, c.Mob.Height))]);
            // The beat counts as seen once the thanks begin, so a later abandon won't replay it.
            _millBeatSeen = true;
            run.Unanswered = 0f;
            run.Stage = MillBeatStage.Thanks;
            Console.WriteLine($"Story: the settler of {there} thanks the captain for clearing them out.");
        }

        /// <summary>
        /// The words end: the cue closes, the settlers disperse, and the map opens on a later frame.
        /// </summary>
        private void TickTheSettlersTalk(MillBeatRun run, float dt)
        {
            // The cue is allowed to lose its talk only while it is closing. Any other missing talk
            // ends the beat.
            if (_cutscene is not { Name: "mill_taken" } cue || (cue.Talk == null && !cue.Closing))
            {
                AbandonTheMillBeat(run);
                return;
            }
            if (cue.Talk is { } talk)
            {
                var unanswered = run.Unanswered;
                // The unanswered timer goes through a local copy, because a property can't be
                // passed by ref.
                Intro.Incident.MoveOnUnanswered(ref unanswered, talk, dt);
                run.Unanswered = unanswered;
                FaceTheGreeter(run);
            }
            if (cue.Talk is not { Over: true }) return;
            cue.Close();
            _storyFacing = null;
            _pois.Disperse(run.Feature);
            // The map only opens on a later tick, once the closing cue has let go of the screen.
            run.Stage = MillBeatStage.LessonSaid;
            Console.WriteLine("Story: the settlers' thanks said - the map next.");
        }

        /// <summary>
        /// Opens the map on the old mill - set as the goal only where no goal is set yet - with the
        /// cleared-places lesson.
        /// </summary>
        private void OpenTheMillMap(MillBeatRun run)
        {
            // Any screen, modal or cutscene still up puts the map off, and this stage retries each
            // tick.
            if (_cutscene != null || _screen != Screen.None || ModalOpen) return;
            OpenScreen(Screen.Map);
            // A goal the player already had is left alone, and SetGoal records that this beat set
            // none.
            if (!_map.QuestGoal.HasValue)
            {
                _map.QuestGoal = (run.Feature.SiteX, run.Feature.SiteZ, "THE OLD MILL");
                run.SetGoal = true;
            }
            _map.Lesson = ("CLEARED PLACES", MillBeat.LessonLines);
            run.Stage = MillBeatStage.Held;
            Console.WriteLine("Story: the map open on the old mill - what clearing a place does.");
        }

        /// <summary>The map has closed: the lesson comes down, the goal this beat set is cleared, and the
        /// beat ends.</summary>
        private void EndTheMillBeat(MillBeatRun run)
        {
            _map.Lesson = null;
            ClearTheMillGoal(run);
            _millBeat = null;
            Console.WriteLine("Story: the old mill's taking back is over - the controls are the captain's.");
        }

        private void ClearTheMillGoal(MillBeatRun run)
        {
            // The goal is cleared only when this beat set it and it still points at the mill, so a
            // goal the player set since is kept.
            if (run.SetGoal && _map.QuestGoal is var g &&
                g.HasValue && g.Value.X == run.Feature.SiteX && g.Value.Z == run.Feature.SiteZ)
                _map.QuestGoal = null;
            run.SetGoal = false;
        }

        /// <summary>A beat cut short: everything it put down is taken back up.</summary>
        private void AbandonTheMillBeat(MillBeatRun run)
        {
            if (_cutscene is { Name: "mill_taken" } cue) cue.Close();
            _storyFacing = null;
            _pois.Disperse(run.Feature);
            // The lesson card only exists from the Reading stage on.
            if (run.Stage == MillBeatStage.Held) _map.Lesson = null;
            ClearTheMillGoal(run);
            _millBeat = null;
            Console.WriteLine($"Story: the old mill's taking back is cut short at {run.Stage}.");
        }

        // ------------------------------------------------------- YOUR KIT, YOUR PAYBACK

        /// <summary>
        /// Whether the payback hides the chests of this feature: the known camp, or - with no camp known
        /// and nothing searched yet - the bandits' hold.
        /// </summary>
        private bool PaybackHidesTheChests(Belnozo.World.Features.PoiFeature feature)
        {
            // The camp's chests are hidden only at stages where ChestsHidden returns true.
            if (_payback is not { } p || !Intro.Payback.ChestsHidden(p.Stage)) return false;
            return p.Camp is { } camp
                ? feature.SiteX == camp.X && feature.SiteZ == camp.Z
                : !p.Searched && string.Equals(feature.Blueprint.Id, "poi_blackstake_hold",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True while the payback is at a stage that holds the bandit camp.
        /// </summary>
        private bool PaybackHoldsTheCamp => _payback is { Stage: PaybackStage.Lead or PaybackStage.Briefing or PaybackStage.Promised or PaybackStage.Plunder or PaybackStage.Caged or PaybackStage.Interview };

        /// <summary>
        /// True for the known camp while the payback is at its briefing.
        /// </summary>
        private bool PaybackWakesTheCamp(Belnozo.World.Features.PoiFeature feature) =>
            _payback is { Stage: PaybackStage.Briefing, Camp: { } camp }
            && feature.SiteX == camp.Item1 && feature.SiteZ == camp.Item2;

        /// <summary>
        /// True for the known camp until the payback reaches it: its bandits wait for the captain
        /// rather than waking to whoever passes first.
        /// </summary>
        private bool PaybackWaitsForItsCamp(Belnozo.World.Features.PoiFeature feature) =>
            _payback is { Camp: { } camp } run && run.Stage < PaybackStage.Briefing
            && feature.SiteX == camp.Item1 && feature.SiteZ == camp.Item2;

        /// <summary>
        /// The ring the camp's fight keeps the captain in, from the camp's fight to its aftermath;
        /// none otherwise.
        /// </summary>
        private (Vector3 At, float Radius)? PaybackArena =>
            _payback is { Arena: var (x, z, radius) } run && HoldsTheCampFight(run.Stage)
                ? (new Vector3(x, _player.Position.Y, z), radius)
                : null;

        /// <summary>The camp's fight runs for Camp and the four stages after it.</summary>
        private static bool HoldsTheCampFight(PaybackStage stage) => stage >= PaybackStage.Camp && stage <= PaybackStage.Camp + 4;

        /// <summary>
        /// The living mobs kept by the places while the payback is at its first stages; none otherwise.
        /// </summary>
        private IEnumerable<Mob> PaybackCampCast()
        {
            if (_payback is not { Stage: PaybackStage.Lead or PaybackStage.Briefing }) return Array.Empty<Mob>();
            // This is evaluated lazily, so the query reflects the mobs at the time it is
            // enumerated.
            return _entities.Mobs.Where(m => m.IsAlive && _pois.Keeps(m));
        }

        /// <summary>
        /// True while the payback is at a stage that takes over the player's death.
        /// </summary>
        private bool PaybackTakesTheDeath => _payback is { Stage: PaybackStage.Camp or PaybackStage.Promised or PaybackStage.Plunder };
    }
}
