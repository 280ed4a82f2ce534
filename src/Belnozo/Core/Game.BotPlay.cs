using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Belnozo.Core.Intro;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core
{
    public sealed partial class Game : IDisposable
    {
        /// <summary>
        /// Keeps the grudge list to creatures that are alive, near and still in the world, and
        /// lets the list forget the dead.
        /// </summary>
        private void BotWatchGrudges(BotBrain bot)
        {
            // A dead player drops every grudge, so a new life starts with none.
            if (!_player.IsAlive)
            {
                bot.Grudges.Clear();
                return;
            }
            // Iterated over a copy, since Seen or Tick may change the collection being walked.
            foreach (var mob in bot.Grudges.Known.ToList())
            {
                // A dead creature is not refreshed here; Tick is left to forget it.
                if (!mob.IsAlive) continue;
                if (BotFlat(mob.Feet, _player.Position) > BotV(40f)) continue; // too far off
                if (!_entities!.Mobs.Contains(mob)) continue; // no longer in the world
                bot.Grudges.Seen(mob, bot.Clock);
            }
            bot.Grudges.Tick(bot.Clock, mob => mob.IsAlive);
        }

        /// <returns>The nearest living creature held in a grudge, if one is close enough and not written off as unreachable.</returns>
        private Mob? BotGrudgeFoe(BotBrain bot)
        {
            Mob? best = null;
            // Starts at the same BotV(40) reach used when watching grudges, so a held foe further
            // off is never chosen.
            float bestDist = BotV(40f);
            foreach (var mob in bot.Grudges.Held)
            {
                if (!mob.IsAlive) continue;
                if (bot.Unreachable.Ignored(mob, bot.Clock)) continue;
                float dist = BotFlat(mob.Feet, _player.Position);
                // A tie keeps the creature found first.
                if (dist >= bestDist) continue;
                bestDist = dist;
                best = mob;
            }
            return best;
        }

        private void BotHit(BotBrain bot, float amount, float told = 0f)
        {
            // Online, a loss that arrives as an expected scene ends is the server's health
            // replacing the scene's own, not a hit.
            if (Online && bot.Clock < bot.ExpectedJumpUntil && bot.LastScene.Length == 0 && !InStoryPhase)
            {
                // The rollback is noted on the ledger instead of a hit, so neither HitTakenAt nor
                // the grudges change.
                bot.Ledger.HealthRollback(amount);
                BotLog($"HEALTH ROLLED BACK -{amount:F0} (to {_player.Health:F0}/{_player.MaxHealth:F0}) as the scene ended: the server's health, which a scene does not heal, replaces the scene's own");
                return;
            }
            var pos = _player.Position;
            Mob? nearest = null;
            float nearestDist = float.MaxValue;
            foreach (var mob in _entities!.Mobs)
                if (BotIsFoe(mob))
                {
                    var d = Vector3.Distance(mob.Feet, pos);
                    if (d < nearestDist)
                    {
                        nearestDist = d;
                        nearest = mob;
                    }
                }
            // HitTakenAt is set even when no creature is near, so the screen-leaving and eating
            // rules treat any loss as being pressed.
            bot.Ledger.Hit();
            bot.HitTakenAt = bot.Clock;
            if (nearest != null) bot.LastAttacker = nearest.Kind.Name;
            // The distance is halved before it is checked: a creature 20 voxels from the feet
            // counts as 10 m off, inside the 12 m reach of a blow.
            var bodyGap = nearestDist * 0.5f;
            // Only the part of the loss beyond what the caller was told about feeds a grudge; with
            // told 10 and amount 14, the extra 4 is held against the nearest foe.
            var extra = amount - told;
            // A remainder of half a point or less is not enough to hold a grudge.
            if (extra > 0.5f && nearest != null && bodyGap <= 12f)
            {
                BotGrudge(bot, nearest, extra);
            }
            if (nearest != null && bodyGap <= 12f)
            {
                var at = nearest.Position;
                int hx = (int)MathF.Floor(at.X), hy = (int)MathF.Floor(at.Y), hz = (int)MathF.Floor(at.Z);
                // Both the block at the creature's position and the one above it must be solid for
                // it to count as drawn inside the ground.
                bool buried = IsSolidForBot(_world!.GetBlock(hx, hy, hz)) && IsSolidForBot(_world.GetBlock(hx, hy + 1, hz));
                BotLog($"HIT TAKEN -{amount:F0} (health {_player.Health:F0}/{_player.MaxHealth:F0}) by {nearest.Kind.Name} {bodyGap:F1} m away [it stands {nearest.Feet.X - pos.X:F1}, {nearest.Feet.Y - pos.Y:F1}, {nearest.Feet.Z - pos.Z:F1} voxels from the feet] "
                    + $"({(nearest.IsPuppet ? "the server's creature, drawn" : "this game's own creature")}){(buried ? " - DRAWN INSIDE THE GROUND, hidden from the eye" : "")}");
                if (buried)
                {
                    bot.Ledger.Invisible();
                    BotLog("INVISIBLE ATTACKER: the creature that hit is drawn inside the ground");
                }
            }
            else if (nearest != null && bodyGap <= 70f)
            {
                // Too far for a blow: a shot from a creature further off.
                BotLog($"HIT TAKEN -{amount:F0} (health {_player.Health:F0}/{_player.MaxHealth:F0}) by {nearest.Kind.Name} {bodyGap:F1} m away - a shot, the creature is drawn ({(nearest.IsPuppet ? "the server's" : "this game's own")})");
            }
            else if (_player.IsUnderwater || bot.RecentDrop > BotV(2.5f))
            {
                // Not an attacker at all: drowning or a fall takes health while no creature is near.
                BotLog($"HIT TAKEN -{amount:F0} (health {_player.Health:F0}) from a fall or the water - no creature");
            }
            else
            {
                bot.Ledger.Invisible();
                BotLog($"INVISIBLE ATTACKER: health fell by {amount:F0} (to {_player.Health:F0}) and no hostile creature is drawn within 12 m"
                    + (nearest != null ? $" (the nearest, a {nearest.Kind.Name}, is {bodyGap:F0} m off)" : "")
                    + $"; at {_player.Position:F0}, {BotWhere()}");
            }
        }

        /// <summary>Notes a stall when nothing in the story or the place has changed for a while.</summary>
        /// <remarks>Each stall in a row doubles the wait before the next; three in a row give the run up.</remarks>
        private void BotWatchProgress(BotBrain bot)
        {
            var moved = _player.Position - bot.SignaturePos;
            // The signature joins the screen, every quest and scene stage, the held lesson, quest
            // progress and two material counts; a change in any part, or a level move over BotV(6)
            // from the last noted spot, resets the stall count.
            var sig = $"{_screen}|{_quests.Objective?.Id}|{_quests.Active?.Id}|{_quests.Next?.Id}|{bot.LastScene}|{_pack?.Stage}|{_skeleton?.Stage}|{_meal?.Stage}|{_shield?.Stage}|{_wren?.Stage}|{_supper?.Stage}|{_journey?.Stage}|{_incident?.Stage}|{_gear?.Talk}|{_raid?.Stage}|{_raid?.Beat}|{_leather?.Talk}|{_payback?.Stage}|{_payback?.Beat}|{_cutscene?.Name}|{LessonHeld}|{_quests.Progress}|{_player.MaterialCount(ForgeMaterial.Flax)}|{_player.MaterialCount(ForgeMaterial.LinenCream)}";
            if (sig != bot.LastSignature || new Vector2(moved.X, moved.Z).Length() > BotV(6f))
            {
                bot.LastSignature = sig;
                bot.SignatureSince = bot.Clock;
                bot.SignaturePos = _player.Position;
                bot.GlobalStalls = 0;
                return;
            }
            var gap = bot.Clock - bot.SignatureSince;
            // The allowed quiet time grows with each stall in a row: 90 s before the first, 180 s
            // before the second, 270 s before the third.
            var limit = 90.0 * (bot.GlobalStalls + 1);
            if (gap <= limit) return;
            bot.GlobalStalls++;
            bot.Ledger.Stalled();
            BotLog($"STALLED for {gap:F0} s - nothing in the story or the place has changed: {BotWhere()}; doing '{bot.LastDoing}'; at {_player.Position:F0}, target {_quests.Target?.ToString("F0") ?? "none"}");
            // The count only resets when the signature or place changes, so three stalls with no
            // change between them end the run as abandoned.
            if (bot.GlobalStalls >= 3)
            {
                bot.Ledger.Abandoned = true;
                BotLog("giving up - three stalls in a row");
                BotBeginEnd(bot, done: false);
            }
        }

        /// <summary>Logs the server's answer to a scene or a quest report; a refusal is counted.</summary>
        private void StoryBotHeardAnswer(StoryAnswer answer)
        {
            var bot = _bot;
            if (bot == null) return;
            var about = answer.About == StoryAnswers.Scene ? "scene" : "quest report";
            var named = $"{answer.Name}{(answer.Objective is { Length: > 0 } o ? " / " + answer.Objective : "")}";
            switch (answer.Verdict)
            {
                case StoryVerdict.Accepted:
                case StoryVerdict.SceneLeft:
                case StoryVerdict.SceneCorrected:
                case StoryVerdict.SceneEntered:
                case StoryVerdict.SceneChanged:
                    BotLog($"server answer: {about} '{named}' - {answer.Verdict}"
                        + (answer.Verdict == StoryVerdict.SceneCorrected ? $" (the captain put at {answer.Feet:F0}, this game had {_player.Position:F0})" : ""));
                    break;
                case StoryVerdict.SceneEnded:
                    BotLog($"server answer: the scene '{named}' was ended by the server");
                    break;
                default:
                    // Any verdict not listed above counts as a refusal, including ones added
                    // later.
                    bot.Ledger.Refused();
                    BotLog($"SERVER REFUSED the {about} '{named}': {answer.Verdict}");
                    break;
            }
        }

        /// <summary>Logs the server's answer to a block edit; a gather on a source the server does not hold marks that source as bad.</summary>
        private void StoryBotHeardEdit(EditResult result)
        {
            var bot = _bot;
            if (bot == null) return;
            BotLog($"server answer: {result.Request} at <{result.X}, {result.Y}, {result.Z}> - {result.Outcome}");
            if (result.Request == EditRequest.Gather && result.Outcome == EditOutcome.NotThere)
            {
                // A source the server does not hold: count it, keep it on the list of places that
                // did not hold, and forget it when it is the wood node that was remembered.
                bot.GatherNotThere++;
                bot.BadNodes.Add((result.X, result.Y, result.Z));
                // The remembered wood node is cleared only when all three coordinates match the
                // refused source.
                if (bot.WoodNode is { } node && node.Item1 == result.X && node.Item2 == result.Y && node.Item3 == result.Z)
                    bot.WoodNode = null;
            }
        }

        /// <summary>Taps through the splash, then clicks NEW GAME on the title, or CONTINUE when BW_STORYBOT_CONTINUE is 1.</summary>
        private void BotTitle(BotBrain bot, float dt)
        {
            // Online, joining a server, or on a test save, the title is left alone.
            if (Online || Environment.GetEnvironmentVariable("BW_ONLINE_AUTOJOIN") is { Length: > 0 }) return;
            if (Environment.GetEnvironmentVariable("BW_TESTSAVE") is { Length: > 0 }) return;
            var want = bot.Want;
            if (Splashing || NotingMaker)
            {
                // Splash taps are 0.6 s apart and share TalkAt with other taps.
                if (bot.Clock - bot.TalkAt > 0.6)
                {
                    bot.TalkAt = bot.Clock;
                    want.Taps.Add(Key.Space);
                }
                return;
            }
            // The click waits 1.5 s after the splash and between tries, so buttons are read after
            // the title is drawn.
            if (bot.Clock - bot.ClickAt < 1.5) return; // the title has to have been drawn
            bot.ClickAt = bot.Clock;
            var want_label = Environment.GetEnvironmentVariable("BW_STORYBOT_CONTINUE") == "1" ? "CONTINUE" : "NEW GAME";
            // When the wanted label is not among the buttons, nothing is clicked and the wait
            // starts again.
            foreach (var (label, spot) in bot.LastButtons)
                if (label == want_label)
                {
                    BotLog("title: " + want_label);
                    BotClick(spot);
                    return;
                }
        }

        private void BotIntro(BotBrain bot, float dt)
        {
            var want = bot.Want;
            var session = _intro;
            if (session == null) return;
            // Counts the intro's frames in a full run, and how many of them were drawn in daylight.
            if (bot.Full && session.Part is IntroPart.Chest or IntroPart.Skeleton or IntroPart.Run or IntroPart.Marks)
            {
                bot.Ledger.IntroFrames++;
                if (_day.IsDay) bot.Ledger.IntroDayFrames++;
                if (bot.Clock - bot.IntroSkyAt > 6)
                {
                    bot.IntroSkyAt = bot.Clock;
                    BotLog($"intro sky ({session.Part}): time of day {_day.TimeOfDay:F2}, sun height {_day.SunHeight:F2} - {(_day.IsDay ? "DAY: NO MOON" : "night")}");
                }
            }
            // Outside a full run the intro is skipped as soon as it allows; the frame counting
            // above still happens first.
            if (!bot.Full && session.MaySkip)
            {
                want.Escape = true;
                return;
            }
            if (session.Part == IntroPart.Run && session.Gauntlet is { } gauntlet
                && gauntlet.Course is { } course && session.Dying < 0f)
            {
                want.Back = true;
                // Steer at where the safe line is a little ahead of the boat, with the line's
                // slope there, so the helm is not a step behind the water.
                float lead = MathF.Max(0.6f, gauntlet.Speed * 0.25f);
                float target = course.SafeAcross(gauntlet.Along + lead);
                // The change of the safe line over 2 * IsleJumpSnap around the aim point stands in
                // for the line's slope there.
                float baseAhead = course.SafeAcross(gauntlet.Along + lead + IsleJumpSnap)
                                - course.SafeAcross(gauntlet.Along + lead - IsleJumpSnap);
                float secondDeriv = baseAhead / 3f;
                var accels = Belnozo.Core.StoryBot.BotSteer.Helm(
                    target - gauntlet.Across, secondDeriv * gauntlet.Speed,
                    gauntlet.AcrossSpeed,
                    session.Config.SteerMetresPerSecondSquared, session.Config.SteerDamping);
                // The helm's wish is gathered up and paid out as single key presses either way.
                bot.HelmDebt += accels;
                if (bot.HelmDebt >= 0.5f) { want.Right = true; bot.HelmDebt -= 1f; }
                else if (bot.HelmDebt <= -0.5f) { want.Left = true; bot.HelmDebt += 1f; }
                // A drop of more than half a point since the last frame counts as a crash.
                if (_player.Health < bot.IntroHealth - 0.5f)
                {
                    // The hazard nearest along the course where the health fell.
                    var struck = course.Hazards.Where(h => MathF.Abs(h.Along - gauntlet.Along) < 12f)
                        .OrderBy(h => MathF.Abs(h.Along - gauntlet.Along)).Cast<Hazard?>().FirstOrDefault();
                    BotLog($"intro CRASH: health {bot.IntroHealth:F0} -> {_player.Health:F0} at {gauntlet.Along:F0} m along, {gauntlet.Across:F1} m across "
                           + $"(the line {course.SafeAcross(gauntlet.Along):F1}), speed {gauntlet.Speed:F1}; nearest {struck?.Kind} {struck?.Along:F0}/{struck?.Across:F1} r {struck?.Radius:F1}");
                }
            }
            // Kept every frame, including when not steering, so a crash compares against the frame
            // just before.
            bot.IntroHealth = _player.Health;
        }

        /// <summary>
        /// After the intro: a hurt bot leaves a screen, a screen is otherwise worked, then the
        /// story's holds, eating, gear, the best blade, a fight and the objective in turn.
        /// </summary>
        private void BotPlay(BotBrain bot, float dt)
        {
            var want = bot.Want;
            // A recent fall is remembered for a while, so a hit from it is not taken for an attacker.
            bot.RecentDrop = MathF.Max(0f, bot.RecentDrop - dt * BotV(6f));
            // Only downward moves add to the fall; climbing never subtracts.
            if (bot.HasLastPos && _player.Position.Y < bot.LastPos.Y)
                bot.RecentDrop += bot.LastPos.Y - _player.Position.Y;
            if (!_player.IsAlive)
            {
                BotLetGo();
                return;
            }
            if (_screen != Screen.None
                && BotFightRules.LeaveTheScreen(bot.Clock - bot.HitTakenAt, LessonHeld || BagLessonHolds || _ovenScreen!.LessonOn))
            {
                bot.LastDoing = $"hurt with the {_screen} screen up - out of it";
                if (bot.Clock - bot.ScreenLeftLoggedAt > 3)
                {
                    bot.ScreenLeftLoggedAt = bot.Clock;
                    BotLog($"HURT WITH A SCREEN UP: the {_screen} screen is shut (Escape) - the world does not stand still behind it");
                }
                BotTapEvery(bot, Key.Escape, 0.4);
            }
            else if (_screen != Screen.None) BotScreen(bot, dt);
            else
            {
                bot.ScreenWas = null;
                // The checks run in order and the first that takes the frame stops the rest;
                // eating comes before gear and the fight.
                if (BotStoryHolds(bot, dt)) { }
                else if (BotEatWhenHurt(bot)) { }
                else if (BotWearWhenReady(bot)) { }
                else if (BotSpendWhenReady(bot)) { }
                else if (BotStockWhenReady(bot)) { }
                else if (BotArrangeSwordWhenReady(bot)) { }
                else if (BotSpawnWhenReady(bot, dt)) { }
                else
                {
                    // Hold the best blade on the bar, unless the objective is to eat.
                    var best = BotBestWeaponCell() ?? 0;
                    // The blade is only tapped when the square held now is not food, so a meal in
                    // hand is not swapped away.
                    if (_quests.Objective?.Id != "eat_something" && _player.Hotbar.SelectedIndex != best
                        && _player.Hotbar[best] is { } heldCell
                        && !MealLesson.Edible(heldCell)
                        && bot.Clock - bot.TalkAt > 0.5 && bot.Clock - bot.WeaponTapAt > 0.6)
                    {
                        bot.TalkAt = bot.Clock;
                        // Bar squares 0 to 5 map onto keys 1 to 6 by offset from Key.D1.
                        want.Taps.Add(Key.D1 + best);
                    }
                    if (BotFight(bot, dt)) { }
                    else BotObjective(bot, dt);
                }
            }
        }

        /// <summary>
        /// The fight: a foe the bot holds a grudge against, or a foe close by - nearer still when
        /// no fight of the story's is on - walked up to, aimed at and struck. A foe out of reach
        /// above or below for long enough is written off for a while.
        /// </summary>
        /// <returns>True while a foe takes the frame.</returns>
        private bool BotFight(BotBrain bot, float dt)
        {
            var want = bot.Want;
            string scripted = BotScriptedFight();
            var grudge = BotGrudgeFoe(bot);
            var near = BotHostile(BotV(scripted.Length > 0 || ArenaRing != null ? 40f : 14f));
            bool must = BotFightRules.MustFight(
                FightPoints.InAFight(_quests), scripted.Length > 0,
                StoryHoldsThePlayer, ArenaRing != null, grudge != null);
            var foe = grudge ?? near;
            if (foe is null || !must && near is null || bot.Unreachable.Ignored(foe, bot.Clock))
            {
                if (bot.FightNow.Length > 0) BotLog($"the fight with the {bot.FightNow} is over after {bot.Clock - bot.FightSince:F0} s");
                bot.FightNow = "";
                bot.FightSince = -1;
                bot.SwingFoe = null;
                return false;
            }
            if (!ReferenceEquals(bot.SwingFoe, foe))
            {
                bot.SwingFoe = foe;
                bot.SwingSince = bot.Clock;
                bot.SwingFoeHealth = foe.Health;
                BotLog($"FIGHT: the {foe.Kind.Name} ({BotSideOf(foe)}) {BotFlat(foe.Feet, _player.Position) * 0.5f:F0} m off"
                    + (grudge != null ? " - a grudge" : scripted.Length > 0 ? $" - in {scripted}" : ""));
            }
            if (bot.FightSince < 0) bot.FightSince = bot.Clock;
            bot.FightNow = foe.Kind.Name;
            bot.FightLastAt = bot.Clock;
            bot.LastDoing = $"fighting the {foe.Kind.Name}";

            float flat = BotFlat(foe.Feet, _player.Position);
            float above = foe.Feet.Y - _player.Position.Y;
            // Out of reach up or down: noted, and after a while the foe is left be.
            if (bot.Unreachable.Note(foe, MathF.Abs(above) > BotV(2.5f), flat, bot.Clock))
            {
                BotLog($"the {foe.Kind.Name} is out of reach ({above * 0.5f:F1} m up) - left be for a while");
                return false;
            }
            var chest = foe.Feet + Vector3.UnitY * (foe.Height * 0.5f);
            bool aimed = BotAim(bot, chest, dt);
            float reach = BotV(2f);
            if (flat > reach)
            {
                BotWalk(bot, foe.Feet, reach * 0.8f, dt, toFoe: true);
                return true;
            }
            // Close enough: face it and swing, the button let go now and then so each blow is pressed anew.
            if (aimed && bot.Clock >= bot.LmbOffUntil) want.Lmb = true;
            return true;
        }

        /// <summary>
        /// The objective: what lies at the bot's feet first, then the step's own work - the flax, the
        /// wood, the camp's sweep, the bed up the stair - then whoever has a story line to say, and
        /// last the place the quest names on the map.
        /// </summary>
        private void BotObjective(BotBrain bot, float dt)
        {
            string objective = _quests.Objective?.Id ?? "";
            if (BotNearestDrop(BotV(8f)) is { } drop)
            {
                bot.LastDoing = $"picking up the {drop.Item.Name}";
                if (BotWalk(bot, drop.Position, BotV(0.6f), dt)) bot.BadDrops.Add(drop);
                return;
            }
            if (objective == Quests.HarvestTheOldMillsFlaxId) { BotGatherOldMillFlax(bot, dt); return; }
            if (bot.WildFlaxMode) { BotGatherWildFlax(bot, dt); return; }
            if (bot.WoodNode != null || bot.GatherNotThere > 0 && objective == Quests.GatherClothId) { BotGatherFallenLog(bot, dt); return; }
            if (BotSweepCamp(bot, dt)) return;
            if (objective == "sleep_in_the_big_bed" && BigBed() is { } bed)
            {
                if (BotFarmStairs(bot, bed.Block, objective, dt)) return;
                bot.LastDoing = "to the big bed";
                if (!BotWalk(bot, bed.Block, BotV(2f), dt, BotV(1.2f))) return;
                BotAim(bot, bed.Block + new Vector3(0.5f, 0.5f, 0.5f), dt);
                BotInteract(bot, Key.E, 0.8);
                return;
            }
            if (BotStoryTalker() is { } talker)
            {
                bot.LastDoing = $"to {talker.Name}, who has a line of the story";
                if (!BotWalk(bot, talker.Feet, BotV(2f), dt)) return;
                if (BotAim(bot, talker.Eye, dt)) BotInteract(bot, Key.E, 0.8);
                return;
            }
            if (objective == Quests.FindAWeaponsmithId && BotOtherTown() is { } other)
            {
                bot.LastDoing = $"to {other.Item1}, for a weaponsmith";
                BotWalk(bot, other.Item2, BotV(8f), dt);
                return;
            }
            Vector3? goal = _quests.Target
                ?? (_map.QuestGoal is { } mark ? new Vector3(mark.X + 0.5f, SurfaceTopAt(mark.X + 0.5f, mark.Z + 0.5f, _player.Position.Y), mark.Z + 0.5f) : null);
            if (goal is { } at)
            {
                bot.LastDoing = $"to the objective '{objective}'";
                if (!BotWalk(bot, at, BotV(2f), dt)) return;
                BotAim(bot, at + Vector3.UnitY * BotV(0.5f), dt);
                BotInteract(bot, Key.E, 1.0);
                return;
            }
            bot.LastDoing = objective.Length > 0 ? $"nowhere named for '{objective}' - looking about" : "no objective - looking about";
            bot.WanderTurn += dt * 0.05f;
            var wander = new Vector3(MathF.Cos(bot.WanderTurn), 0, MathF.Sin(bot.WanderTurn));
            BotWalk(bot, _player.Position + wander * BotV(20f), BotV(3f), dt);
        }

        /// <summary>
        /// The story scenes that hold the bot: lessons, Wren's words, cutscenes, the scenes that
        /// hold the player in place, a bed or a fishing line.
        /// </summary>
        /// <returns>True while a scene is holding the bot, which then spends the frame on it.</returns>
        private bool BotStoryHolds(BotBrain bot, float dt)
        {
            var want = bot.Want;
            var hold = _hold;
            if (hold != null)
            {
                bot.LastDoing = $"lesson {hold.Lesson.Title}";
                bot.CarryLesson = hold.Lesson;
                // held on a little longer once the lesson is done
                bot.CarryUntil = bot.Clock + 1.6;
                BotHoldLesson(want, hold.Lesson);
                return true;
            }
            if (bot.CarryLesson is { } carried)
            {
                if (bot.Clock < bot.CarryUntil)
                {
                    bot.LastDoing = $"carrying on the {carried.Title} lesson";
                    BotHoldLesson(want, carried);
                    return true;
                }
                bot.CarryLesson = null;
            }
            if (WrenTalking)
            {
                bot.LastDoing = "Wren's words";
                BotTapEvery(bot, Key.E, 0.7);
                return true;
            }
            if (_cutscene is { } cutscene && cutscene.Listening)
            {
                // a choice takes the first answer; other words are just taken
                bot.LastDoing = $"cutscene '{cutscene.Name}' words";
                // D1 picks the first answer of a choice.
                BotTapEvery(bot, cutscene.Talk is { Choosing: true } ? Key.D1 : Key.E, 0.7);
                return true;
            }
            if (StoryScenePlaying) { bot.LastDoing = "watching a cutscene"; return true; }
            if (StoryHoldsThePlayer) { bot.LastDoing = "held in place, guard up, while the pack comes on"; want.Rmb = true; return true; }
            if (Napping || FishingHoldsTheAngler) { bot.LastDoing = "in a bed or at a line"; return true; }
            return false;
        }

        /// <summary>What a lesson shows the bot to do - a mouse button, or the keys it names.</summary>
        private static void BotHoldLesson(BotWant want, MoveLesson lesson)
        {
            switch (lesson.Button)
            {
                case LessonButton.Left: want.Lmb = true; return;
                case LessonButton.Right: want.Rmb = true; return;
            }
            // A lesson with a mouse button returns above, so its keys are only used when it names
            // no button.
            foreach (var name in lesson.Keys ?? Array.Empty<string>())
                if (BotKeyOf(name) is { } key) want.Holds.Add(key);
        }

        private static Key? BotKeyOf(string name) => name switch
        {
            "CTRL" => Key.ControlLeft,
            "SHIFT" => Key.ShiftLeft,
            "SPACE" => Key.Space,
            _ => name.Length == 1 && Enum.TryParse<Key>(name, true, out var key) ? key : null
        };

        /// <summary>Presses a key now and then rather than every frame.</summary>
        private void BotTapEvery(BotBrain bot, Key key, double seconds)
        {
            // All tapped keys share TalkAt, so a tap of one key also delays the next tap of any
            // other.
            if (bot.Clock - bot.TalkAt < seconds) return;
            bot.TalkAt = bot.Clock;
            bot.Want.Taps.Add(key);
        }

        // ---- spending food up: eating a hurt situation instead of dying in it ----

        /// <summary>Eats the food on the bar when the player is hurt and nothing is in the way, then goes back to the weapon. False when there is nothing to do about the hurt.</summary>
        private bool BotEatWhenHurt(BotBrain bot)
        {
            var want = bot.Want;
            var best = BotBestMealOnTheBar();
            if (bot.EatPhase == 0)
            {
                // Checked only before a meal starts; a meal under way always runs to its end.
                if (BotLetsItselfDie()) return false;
                if (best < 0 || _player.IsDigesting || bot.Clock - bot.EatDoneAt < 2.5 || _quests.Objective?.Id == "eat_something") return false;
                // Food with no healing value is taken as healing 15.
                var heals = _player.Hotbar[best]?.Food?.Heals ?? 15f;
                // Pressed means a hostile is near or a hit came within 6 s; then eating starts at
                // 70% health, otherwise only below the DazeMuffleShare part.
                var pressed = BotHostile(BotV(SkippedSettleSeconds)) != null || bot.Clock - bot.HitTakenAt < 6;
                // Also waits until at least half the food's healing would land: food healing 20
                // waits for a 10-point gap.
                if (_player.Health > _player.MaxHealth * (pressed ? 0.7f : DazeMuffleShare)
                    || _player.MaxHealth - _player.Health < heals * 0.5f) return false;
                bot.EatPhase = 1;
                bot.EatAt = bot.Clock;
                // The square to return to is the best blade, else the held square when it is not
                // food, else the one kept from before.
                bot.WeaponCell = BotBestWeaponCell()
                    ?? (_player.Hotbar.SelectedIndex >= 0 && !MealLesson.Edible(_player.Wielded) ? _player.Hotbar.SelectedIndex : bot.WeaponCell);
                bot.MealHealth = _player.Health;
                bot.MealItem = _player.Hotbar[best]?.Id ?? "?";
                BotLog($"hurt (health {_player.Health:F0}/{_player.MaxHealth:F0}): eating {bot.MealItem} from the bar's square {best + 1}");
            }
            bot.LastDoing = $"eating, hurt";
            switch (bot.EatPhase)
            {
                case 1: // put the food in the hand
                    if (best >= 0 && !MealLesson.Edible(_player.Wielded))
                        BotTapEvery(bot, Key.D1 + best, 0.4);
                    // After 1.5 s the press goes ahead even if the food never reached the hand.
                    if (MealLesson.Edible(_player.Wielded) || bot.Clock - bot.EatAt > 1.5)
                    {
                        bot.EatPhase = 2;
                        bot.EatAt = bot.Clock;
                    }
                    break;
                case 2: // press to eat
                    want.Lmb = true;
                    // Each phase has a time-out, so a meal that never shows digesting still ends
                    // within about 1.3 s.
                    if (_player.IsDigesting && bot.Clock - bot.EatAt > 0.25 || bot.Clock - bot.EatAt > 1.3)
                    {
                        bot.EatPhase = 3;
                        bot.EatAt = bot.Clock;
                    }
                    break;
                default: // the weapon's key again, until the hand no longer holds the food
                    BotTapEvery(bot, Key.D1 + bot.WeaponCell, VehicleAskGap);
                    // The return to the weapon ends once the hand holds no food, or after 0.9 s at
                    // most.
                    if (!MealLesson.Edible(_player.Wielded) && bot.Clock - bot.EatAt > 0.2 || bot.Clock - bot.EatAt > 0.9)
                    {
                        bot.EatPhase = 0;
                        bot.EatDoneAt = bot.Clock;
                        bot.Ledger.Meal();
                        BotLog($"MEAL: {bot.MealItem} - health {bot.MealHealth:F0} -> {_player.Health:F0}/{_player.MaxHealth:F0} (meal {bot.Ledger.Meals}{(Online ? ", the server's eat request" : "")})");
                    }
                    break;
            }
            return true;
        }

        /// <returns>The bar square holding the best blade the player may hold; null when the bar holds none.</returns>
        private int? BotBestWeaponCell()
        {
            int? best = null;
            // Starting below zero means any allowed weapon wins, even one scored zero.
            float bestScore = -1f;
            // Only the six bar squares are searched; a blade in the bag is never chosen.
            for (int i = 0; i < 6; i++)
            {
                var candidate = _player.Hotbar[i];
                if (candidate == null || candidate.Category != ItemCategory.Weapon) continue;
                // only what the player can hold
                if (!GearTier.Allows(_player, candidate)) continue;
                float score = BotGearScore(candidate);
                if (score > bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        /// <summary>Selects the best blade on the bar when the hand holds something else and no meal is under way.</summary>
        /// <returns>True while a selection is being made or waited on.</returns>
        private bool BotHoldTheBestWeapon(BotBrain bot)
        {
            if (bot.EatPhase != 0 || MealLesson.Edible(_player.Wielded)) return false;
            var weapon = BotBestWeaponCell();
            if (weapon is not { } sword || sword == _player.Hotbar.SelectedIndex) return false;
            // Within 0.6 s of the last tap this still reports busy, so no other action takes the
            // frame.
            if (bot.Clock - bot.WeaponTapAt < 0.6) return true; // the last selection has not shown yet
            // One diagnostic line per tap, logged between 0.5 and 1.2 s after it when the blade is
            // still not selected.
            if (bot.WeaponTapAt > 0 && bot.Clock - bot.WeaponTapAt < 1.2
                && bot.Clock - bot.WeaponTapAt > 0.5 && bot.WeaponResultAt != bot.WeaponTapAt)
            {
                bot.WeaponResultAt = bot.WeaponTapAt;
                BotLog($"weapon: after the key the highlight is on square {_player.Hotbar.SelectedIndex + 1}, the hand holds {_player.Wielded?.Id ?? "nothing"}, the main hand worn is {_player.Equipment.MainHand?.Id ?? "nothing"}, the screen is {_screen}, stunned {_player.StunnedFor:F1}, swinging {_player.IsSwinging}");
            }
            bot.WeaponTapAt = bot.Clock;
            bot.Want.Taps.Add(Key.D1 + sword);
            BotLog($"weapon: the best blade is {_player.Hotbar[sword]?.Id} on bar square {sword + 1} ({(_player.Hotbar[sword] is { } d ? BotBlow(d) : "")}), the hand held {_player.Wielded?.Id ?? "nothing"} - selecting it");
            return true;
        }

        /// <summary>
        /// Opens the bag to move the best blade onto the bar's first square, when it is elsewhere,
        /// no screen is up, no foe is close and no meal is under way. A few tries at most.
        /// </summary>
        private bool BotArrangeSwordWhenReady(BotBrain bot)
        {
            if (_screen != Screen.None || bot.Clock - bot.ArrangeTriedAt < 8
                || bot.ArrangeTries >= 4 || !_player.IsAlive) return false;
            // Nothing to do when the bar holds no blade or it is already on the first square.
            if (BotBestWeaponCell() is not { } best || best == 0) return false;
            // not while a fight is close or a meal is under way
            if (BotHostile(BotV(6f)) != null || bot.EatPhase != 0) return false;
            bot.ArrangeTriedAt = bot.Clock;
            bot.ArrangeTries++;
            bot.ArrangeOn = true;
            bot.ArrangeFrom = best;
            bot.Want.Taps.Add(Key.Tab);
            BotLog($"weapon: the best blade ({_player.Hotbar[best]?.Id}) is on bar square {best + 1}, the hand's square is 1 - opening the bag to move it there");
            return true;
        }

        /// <summary>
        /// Drags the best blade from where the bar holds it onto the first square; closes the bag
        /// once the blade is there, or when the bar cannot be found after four seconds.
        /// </summary>
        private void BotArrange(BotBrain bot, double age)
        {
            // Waits 0.8 s for the bag to open and 2.4 s between drags.
            if (age < 0.8 || bot.Clock - bot.DragAt < 2.4) return;
            if (BotBestWeaponCell() is not { } best || best == 0)
            {
                bot.ArrangeOn = false;
                BotLog("weapon: the best blade is on bar square 1 now (" + _player.Hotbar[0]?.Id + ")");
                BotTapEvery(bot, Key.Escape, 0.5);
                return;
            }
            // The drag goes from the blade's square onto square 1; despite their names, to is the
            // source and from the target.
            if (_inventory!.BarCentre(best) is not { } to || _inventory.BarCentre(0) is not { } from)
            {
                if (age > 4) { bot.ArrangeOn = false; BotTapEvery(bot, Key.Escape, 1.0); }
                return;
            }
            bot.DragAt = bot.Clock;
            BotLog($"drag: the blade on bar square {best + 1} to bar square 1");
            BotDrag(to, from);
        }

        /// <returns>
        /// True while a sheathed blade has to be drawn before it swings; presses H now and then
        /// to draw it.
        /// </returns>
        private bool BotDrawTheWeapon(BotBrain bot)
        {
            var wielded = _player.Wielded;
            if (wielded == null || wielded.Category != ItemCategory.Weapon) return false;
            // a blade with no sheath slot is never put away
            if (Belnozo.Items.Sheaths.SlotFor(_player.Equipment.MainHand) == Belnozo.Items.SheathSlot.None) return false;
            if (!_player.Sheathed && !_player.Sheathing) return false;
            // While the sheathing plays out, no key is pressed, but the swing is still held back.
            if (_player.Sheathing) return true;
            if (bot.Clock - bot.DrawTapAt >= 0.8)
            {
                bot.DrawTapAt = bot.Clock;
                bot.DrawPresses++;
                bot.Want.Taps.Add(Key.H);
                BotLog($"DRAW: the {wielded.Id} is put away - H to draw it before the swing (press {bot.DrawPresses})");
            }
            return true;
        }
    }
}
