using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Diagnostics;
using Belnozo.Core.Intro;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The story bot, watching: every change it sees comes home as one captain's-log
/// line, and every finding as a ledger item.
/// </summary>
public sealed partial class Game
{
    /// <summary>
    /// Gives up on a fight the captain cannot get through: the ledger takes the fight
    /// and why, with the captain's state and who killed him, and the run ends.
    /// </summary>
    private void BotGiveUp(BotBrain bot, string fight, string why)
    {
        // A second give-up while the run is already ending would overwrite the ledger's stuck
        // fight and note, so it returns first.
        if (bot.Ending) return;
        // Killers are listed most blows first, as "3x name". Only deaths in scripted fights add to
        // this tally.
        string killedBy = bot.KilledBy.Count == 0
            ? "no blow seen"
            : string.Join(", ", bot.KilledBy.OrderByDescending(e => e.Value).Select(e => $"{e.Value}x {e.Key}"));
        string worn = string.Join(" ", _player.Equipment.Worn.Select(w => w.Item2.Id));
        // Meals are counted from the bag's totals, but only for ids that some item in the
        // inventory shows as edible.
        int meals = BotBag.Of(_player)
            .Where(e => _player.Inventory.Items.Any(i => i.Id == e.Key && MealLesson.Edible(i)))
            .Sum(e => e.Value);
        bot.Ledger.StuckIn = fight;
        bot.Ledger.StuckNote = $"{why}; level {_player.Level}, max health {_player.MaxHealth:F0} " +
            $"({_player.Attributes.Health} points in health, {_player.Attributes.Damage} in damage, {_player.Attributes.Unspent} unspent), " +
            $"wielding {_player.Wielded?.Id ?? "nothing"}, wearing {(worn.Length > 0 ? worn : "nothing")}, {meals} meals left; killed by {killedBy}";
        // The ledger is complete before the run is asked to end. BotBeginEnd gets false here,
        // where the intro run's ending is marked as done.
        bot.Ledger.Abandoned = true;
        BotLog("giving up - STUCK in " + fight + ": " + bot.Ledger.StuckNote);
        BotBeginEnd(bot, false);
    }

    private string BotWhere()
    {
        string at = _quests.Objective?.Text ?? (_quests.Next is { } held ? $"({held.Text} held back)" : "no objective");
        return $"{_quests.Active?.Title ?? "no quest"} / {at} / screen {_screen}" +
            (InStoryPhase ? $" / scene {_online?.SceneName}" : "");
    }

    private void BotWatch(BotBrain bot, float dt)
    {
        // Clearing the last position here means the first frame back in play is not measured
        // against a position from before the break, which would log a false jump.
        if (!WorldInPlay || _intro != null)
        {
            bot.HasLastPos = false;
            return;
        }
        // PlayStart below zero means control has not been seen yet, so this block runs once per
        // run.
        if (bot.PlayStart < 0)
        {
            bot.PlayStart = bot.Clock;
            BotLog($"control of the beach - at {_player.Position:F0}");
            // A run that only goes as far as the intro ends a few seconds after
            // the captain has control of the beach.
            if (bot.Until == "intro" && !bot.Ending)
            {
                // These fields are set directly, not through BotBeginEnd. The quest is marked
                // done, and the run closes four seconds on.
                bot.Ending = true;
                bot.EndAt = bot.Clock + 4;
                bot.EndQuest = "BOAT INTRO";
                bot.EndDone = true;
                bot.EndSince = bot.Clock;
            }
        }
        BotWatchScene(bot);
        BotWatchPosition(bot, dt);
        BotWatchBag(bot);
        BotWatchLevel(bot);
        BotWatchHealth(bot);
        BotWatchSpawn(bot);
        BotWatchProgress(bot);
    }

    /// <summary>
    /// Logs each change of level and experience, and a finding when the world
    /// shows less experience than a story scene ended with.
    /// </summary>
    private void BotWatchLevel(BotBrain bot)
    {
        int level = _player.Level, xp = _player.Experience;
        bool inScene = Online && InStoryPhase;
        // Level and experience are compared as one running total, so a level-up that resets the
        // bar does not look like lost experience.
        long total = BotBag.TotalExperience(level, xp);
        if (inScene)
        {
            // While in a scene, the total keeps updating and the end time is cleared. The check
            // below therefore compares against the last total the scene held.
            bot.SceneTotalExperience = total;
            bot.SceneEndedAt = -1;
        }
        else if (bot.SceneTotalExperience >= 0)
        {
            // The first frame out of the scene starts a 10-second window for the world's figures
            // to arrive.
            if (bot.SceneEndedAt < 0) bot.SceneEndedAt = bot.Clock;
            if (total < bot.SceneTotalExperience)
            {
                bot.Ledger.ProgressLost((int)(bot.SceneTotalExperience - total),
                            Math.Max(0, bot.LastLevel - level));
                BotLog($"PROGRESS NOT KEPT: the scene ended holding level {bot.LastLevel}, experience {bot.LastExperience}; " +
                    $"the world now shows level {level}, experience {xp} - {bot.SceneTotalExperience - total} experience" +
                    (bot.LastLevel > level ? $" and {bot.LastLevel - level} level(s)" : "") + " gone (docs/online-levelreset.md)");
                // Reset to -1 so one loss is reported once and not on every frame after.
                bot.SceneTotalExperience = -1;
            }
            else if (bot.Clock - bot.SceneEndedAt > 10) bot.SceneTotalExperience = -1;
        }
        // When nothing changed, this returns before LastLevel and LastExperience are touched, so
        // the scene check above still sees the scene's final figures.
        if (level == bot.LastLevel && xp == bot.LastExperience) return;
        // LastLevel starts below zero, so the first reading is only recorded, not logged as a
        // change.
        if (bot.LastLevel >= 0)
            BotLog($"level {level}, experience {xp}/{_player.ExperienceForNextLevel} " +
                $"({xp - bot.LastExperience:+#;-#;0} on the bar)" + (level > bot.LastLevel ? $" - LEVEL UP from {bot.LastLevel}" : level < bot.LastLevel ? $" - LEVEL DOWN from {bot.LastLevel}" : "")
                + ((Online ? inScene ? " - the scene's own copy" : " - in the world" : "")));
        bot.LastLevel = level;
        bot.LastExperience = xp;
    }

    private void BotWatchScene(BotBrain bot)
    {
        string scene = InStoryPhase ? _online?.SceneName ?? "?" : "";
        if (scene == bot.LastScene) return;
        BotLog(scene.Length > 0
            ? $"scene '{scene}' (a phase of this player's own)"
            : $"scene '{bot.LastScene}' over - the shared world again, at {_player.Position:F0}");
        bot.LastScene = scene;
        // For two seconds after a scene switch, a position jump counts as explained.
        bot.ExpectedJumpUntil = bot.Clock + 2;  // a switch may move the body
    }

    private void BotWatchPosition(BotBrain bot, float dt)
    {
        var pos = _player.Position;

        // A body runs at most so far in a frame and falls at most so fast;
        // anything beyond that is a jump, explained or not.
        if (bot.HasLastPos)
        {
            float dx = pos.X - bot.LastPos.X, dz = pos.Z - bot.LastPos.Z, dy = pos.Y - bot.LastPos.Y;
            float flat = MathF.Sqrt(dx * dx + dz * dz);
            // Frame time is floored at 0.02 s, so a very short frame cannot shrink the allowance
            // below what a 20 ms frame gets. IsleJumpSnap is added on top as slack.
            float ride = BotV(14f) * MathF.Max(dt, 0.02f) + IsleJumpSnap;
            // A drop is a jump only when it is more than 6 units beyond the fall allowance for the
            // frame. Rises are only caught by the flat test.
            if (flat > ride || dy < -BotV(9f) * MathF.Max(dt, 0.02f) - 6)
            {
                // The logged figure is half the world distance: 20 units of travel logs as 10.0 m.
                // The same halving is used for the distance from the server and for fight range.
                float jump = MathF.Sqrt(flat * flat + dy * dy) * 0.5f;
                bool explained = bot.Clock < bot.ExpectedJumpUntil || !_player.IsAlive || bot.Clock - bot.LastDeathAt < 12
                    || _online == null || InStoryPhase;
                // Jumps are logged at most once per half second, except a jump of 8 m or more,
                // which always logs. The ledger below still counts every unexplained jump.
                if (bot.Clock - bot.LastJumpLogAt > 0.5 || jump >= 8)
                {
                    bot.LastJumpLogAt = bot.Clock;
                    BotLog($"POSITION JUMP {jump:F1} m in one frame ({bot.LastPos:F0} -> {pos:F0})" +
                        (explained ? (_online == null ? " - the story's own (single-player: no server to correct anybody)" : InStoryPhase ? " - the scene's own (a body in a scene is held where it was, not moved: the wagon's ride)" : " - at a scene's edge or a death")
                        : " - nothing explains it") + (_online != null ? $"; the server has the captain at {_online.ServerFeet:F0}" : ""));
                }
                if (!explained)
                    bot.Ledger.Correction(jump);
            }
        }

        // Drift is judged only while alive, out of scenes and more than 12 s past a death. A
        // respawn or a scene legitimately puts the body somewhere the server has not caught up to.
        if (_online is { } o && _player.IsAlive && !InStoryPhase && bot.Clock - bot.LastDeathAt > 12)
        {
            float apart = Vector3.Distance(o.ServerFeet, pos) * 0.5f;
            // Coming back within the snap distance resets the timer, so only a continuous 1.5 s
            // apart is reported.
            if (apart < IsleJumpSnap) bot.ApartSince = -1;
            else
            {
                if (bot.ApartSince < 0) bot.ApartSince = bot.Clock;
                else if (bot.Clock - bot.ApartSince > 1.5 && bot.Clock - bot.ApartLoggedAt > 5)
                {
                    bot.ApartLoggedAt = bot.Clock;
                    bot.Ledger.Apart(apart);
                    BotLog($"APART FROM THE SERVER: the captain is {apart:F1} m from where the server holds the body for " +
                        $"{bot.Clock - bot.ApartSince:F1} s now (here {pos:F1}, the server's {o.ServerFeet:F1})");
                }
            }
        }

        bot.LastPos = pos;
        bot.HasLastPos = true;
    }

    private void BotWatchBag(BotBrain bot)
    {
        var bag = BotBag.Of(_player);
        // The union of old and new ids catches items that were gained and items that disappeared
        // completely.
        foreach (string id in bag.Keys.Union(bot.LastBag.Keys))
        {
            int n = bot.LastBag.GetValueOrDefault(id), m = bag.GetValueOrDefault(id);
            if (n == m) continue;
            // Picked up in a story scene once the wreck chest is looted, outside
            // the supper cutscene, and not the linen jacket: scene loot, which the
            // server does not pay.
            bool sceneLoot = m > n && Online && InStoryPhase
                && _wreckChest is { Looted: true }
                && _cutscene?.Name != "supper"
                && id is not ("linen_jacket" or "linen_jacket_bloodied");
            // Gains are added up per id, so StoryBotSawCharacter can tell scene loot apart from
            // real losses.
            if (sceneLoot)
                bot.SceneLoot[id] = bot.SceneLoot.GetValueOrDefault(id) + (m - n);
            // The first bag seen at the start of play is stored quietly, so the whole starting bag
            // is not logged as pickups.
            if (bot.LastBag.Count > 0 || bot.Clock - bot.PlayStart > 1)
                BotLog($"bag {(m > n ? "+" : "-")}{Math.Abs(m - n)} {id} (now {m})" +
                    (Online ? InStoryPhase ? sceneLoot
                            ? " - SCENE LOOT, a story creature's: the server does not pay it"
                            : " - the scene's own copy of the bag"
                        : " - to be confirmed by the server's next character" : ""));
            // Any bag change, gain or loss, counts as progress for the bot.
            bot.Progress(bot.Clock);
            // New gear of these kinds is worth a fresh look at what to carry.
            if (m > n && _player.Inventory.Items.Any(i => i.Id == id &&
                (i.Category == ItemCategory.Food || i.Category == ItemCategory.Armour)))
                bot.GearCheckNow = true;
        }
        bot.LastBag = bag;
    }

    /// <summary>
    /// Checks what the server sent for the fresh character against what is in hand:
    /// experience and levels going backwards, and items held here that the server's
    /// bag does not have, less what was scene loot.
    /// </summary>
    private void StoryBotSawCharacter(SaveData fresh)
    {
        var bot = _bot;
        if (bot == null) return;
        var (lost, laps) = BotBag.ProgressLost(_player.Level, _player.Experience, fresh.Player.Level, fresh.Player.Experience);
        if (lost > 0)
        {
            bot.Ledger.ProgressLost(lost, laps);
            BotLog($"PROGRESS NOT KEPT: this game shows level {_player.Level}, experience {_player.Experience}; " +
                $"the character the server sent is level {fresh.Player.Level}, experience {fresh.Player.Experience} - " +
                $"{lost} experience" + (laps > 0 ? $" and {laps} level(s)" : "") + " gone");
        }
        else if (fresh.Player.Level != _player.Level || fresh.Player.Experience != _player.Experience)
            BotLog($"server character: level {fresh.Player.Level}, experience {fresh.Player.Experience} " +
                $"(this game showed level {_player.Level}, experience {_player.Experience})");
        var have = BotBag.Of(_player);
        var theirs = BotBag.Of(fresh);
        var (missing, more) = BotBag.Compare(have, theirs);
        // Kit across a death is only judged once the captain has been seen alive again after
        // dying.
        if (bot.DeathBag != null && bot.DeathAliveAt >= 0)
            BotKitAcrossDeath(bot, theirs, "the character the server sent");
        if (missing.Count == 0 && more.Count == 0)
        {
            BotLog($"server character: the bag agrees with the one held ({theirs.Count} kinds{(theirs.TryGetValue("coins", out int coins) ? ", " + coins + " coins" : "")})");
            // Bag findings still outstanding are cleared once the server's bag agrees.
            bot.Ledger.BagMissing.Clear();
            return;
        }
        foreach (var (id, (mine, theirsN)) in missing)
        {
            // At most the shortfall is put down to scene loot. For example, holding 5 with the
            // server at 2 and 4 as scene loot gives 3 as scene loot and nothing missing.
            int scene = Math.Min(mine - theirsN, bot.SceneLoot.GetValueOrDefault(id));
            if (scene > 0)
            {
                bot.Ledger.SceneLootLost += scene;
                bot.SceneLoot[id] -= scene;
                BotLog($"SCENE LOOT NOT KEPT: {scene} {id} picked up from a story creature in the scene is not the server's " +
                    $"(held {mine}, the server's bag has {theirsN}) - by design, docs/online-story.md section 5");
            }
            if (mine - theirsN - scene > 0)
            {
                BotLog($"BAG MISSING: held {mine} {id}, the server's bag has {theirsN}{(scene > 0 ? $" ({scene} of the difference is scene loot)" : "")}");
                bot.Ledger.Missing(id);
            }
        }
        // Scene loot is only valid until the next character from the server, so every id is
        // cleared even when nothing was missing.
        bot.SceneLoot.Clear();
        foreach (var (id, (mine, theirsN)) in more)
            BotLog($"server character: the server holds more {id} than held here ({theirsN} against {mine}) - the server's is put on the captain");
    }

    private void BotWatchHealth(BotBrain bot)
    {
        float hp = _player.Health;
        // Hits are drained on every frame, even without a health drop, so old hits are not
        // credited to a later drop.
        float hurt = BotDrainHurt(bot);
        BotWatchGrudges(bot);
        // A drop under 0.5 is ignored as noise. A drop while dead is only counted when health
        // actually reaches zero.
        if (bot.LastHealth >= 0 && hp < bot.LastHealth - 0.5f && (_player.IsAlive || hp <= 0))
            BotHit(bot, bot.LastHealth - hp, hurt);
        // Requiring last health above zero makes the death register once, on the frame health
        // crosses to zero.
        if (bot.LastHealth > 0 && hp <= 0)
        {
            bot.Ledger.Died(_quests.Active?.Title ?? "no quest");
            bot.LastDeathAt = bot.Clock;
            bot.DeathBag = BotBag.Of(_player);
            bot.DeathKitSaid.Clear();
            bot.DeathFight = BotScriptedFight();
            bot.DeathWhere = BotWhere();
            bot.DeathAliveAt = -1;
            bot.DeathCompared = false;
            if (bot.DeathFight.Length > 0) bot.Ledger.FightDeath();
            if (bot.DeathFight.Length > 0)
            {
                bot.FightDeathCount[bot.DeathFight] = bot.FightDeathCount.GetValueOrDefault(bot.DeathFight) + 1;
                bot.FightSince = bot.Clock;
                // The blow that landed last is tallied as the killer, for the
                // give-up line.
                if (bot.LastAttacker.Length > 0) bot.KilledBy[bot.LastAttacker] = bot.KilledBy.GetValueOrDefault(bot.LastAttacker) + 1;
                // The third death in the same fight ends the run.
                if (bot.FightDeathCount[bot.DeathFight] >= 3) BotGiveUp(bot, bot.DeathFight, $"{bot.FightDeathCount[bot.DeathFight]} deaths in it");
            }
            BotNoteDeathSpawn(bot, bot.DeathFight.Length > 0 || InTheTutorial);
            BotLog($"DIED at {_player.Position:F0} - {BotWhere()}" +
                (bot.DeathFight.Length > 0 ? $" - IN A SCRIPTED FIGHT: {bot.DeathFight} (no grave, every item kept)" : "") +
                $"; carrying {BotBagLine(bot.DeathBag)}; the spawn it will wake at: {(bot.Spawn.DiedSpawn is { } d ? $"{d.Item4} <{d.Item1:F0}, {d.Item2:F0}, {d.Item3:F0}>" : "?")}");
        }
        if (bot.DeathBag != null && _player.IsAlive)
        {
            // On the first alive frame the wake spawn is checked. After 1.5 s alive, the bag is
            // compared once. After 400 s the death bag is dropped.
            if (bot.DeathAliveAt < 0) { bot.DeathAliveAt = bot.Clock; BotCheckWake(bot); }
            else if (!bot.DeathCompared && bot.Clock - bot.DeathAliveAt > 1.5)
            {
                bot.DeathCompared = true;
                BotKitAcrossDeath(bot, BotBag.Of(_player), "the captain's own bag");
            }
            else if (bot.Clock - bot.DeathAliveAt > 400) bot.DeathBag = null;
        }
        string fight = BotScriptedFight();
        if (fight != bot.FightNow)
        {
            bot.FightNow = fight;
            bot.FightSince = fight.Length > 0 ? bot.Clock : -1;
        }
        else if (fight.Length > 0 && bot.Clock - Math.Max(bot.FightSince, bot.QuestEventAt) >= StuckAfterSeconds
                 && bot.FightDeathCount.GetValueOrDefault(fight) >= 1)
            // Time in the fight counts from its start or the last quest event,
            // whichever is later.
            BotGiveUp(bot, fight, $"{bot.FightDeathCount[fight]} death(s) and {StuckAfterSeconds / 60:F0} minutes in it with no quest event");
        bot.LastHealth = hp;
    }

    /// <summary>A scripted fight the captain is dying in, or "" between them.</summary>
    private string BotScriptedFight()
        => RaidTakesTheDeath ? "the raid" : AmbushTakesTheDeath ? "the road ambush" : PaybackTakesTheDeath ? "PAYBACK's fight" : WorldBossTakesTheDeath ? "a world boss's fight" : "";

    /// <summary>
    /// Whether the captain just lets his health run out: only when the bot is set
    /// to die in fights, in a scripted fight, before its first death in one.
    /// </summary>
    private bool BotLetsItselfDie()
        => BotDieInFights && (_bot?.Ledger.FightDeaths ?? -1) == 0 && BotScriptedFight().Length > 0;

    private static string BotBagLine(IReadOnlyDictionary<string, int> bag)
        => bag.Count == 0 ? "nothing" : string.Join(", ", bag.OrderBy(e => e.Key).Select(e => $"{e.Value} {e.Key}"));

    /// <summary>
    /// One line the first time a source shows every item the captain died with,
    /// and one finding per item lost across the death.
    /// </summary>
    private void BotKitAcrossDeath(BotBrain bot, IReadOnlyDictionary<string, int> now, string source)
    {
        var death = bot.DeathBag;
        if (death == null) return;
        // Scene loot is not the server's, so it comes off the death bag before
        // the comparison.
        var held = BotBag.WithoutScenic(death, bot.SceneLoot);
        var (gained, lost) = BotBag.Compare(now, held);
        if (lost.Count == 0)
        {
            // When nothing was lost, each source logs once. Losses are logged on every call.
            if (!bot.DeathKitSaid.Add(source)) return;
            BotLog($"KIT ACROSS THE DEATH ({source}): every item kept - {BotBagLine(held)}{(gained.Count > 0 ? $"; {gained.Count} kinds more since" : "")}");
            return;
        }
        bool scripted = bot.DeathFight.Length > 0;
        string place = scripted ? bot.DeathFight : "an ordinary death - a grave takes them, by design";
        foreach (var (id, (mine, theirs)) in lost)
            bot.Ledger.DeathItemChanges.Add($"-{theirs - mine} {id} ({(scripted ? "IN " + bot.DeathFight : "ordinary death")}, {source})");
        BotLog($"{(scripted ? "KIT LOST IN A SCRIPTED FIGHT" : "ITEMS ACROSS A DEATH")} ({place}; {source}): " +
            string.Join("; ", lost.Select(e => $"-{e.Value.Item2 - e.Value.Item1} {e.Key} (had {e.Value.Item2}, {source} has {e.Value.Item1})")));
        if (scripted) bot.Ledger.KitLost(lost.Count);
    }

    /// <summary>Counts a blow being dealt, from a story script or from a creature - read its source for the creature's name.</summary>
    private void BotBlow(Mob victim, float amount, ICombatTarget? source)
    {
        var bot = _bot;
        if (bot == null) return;
        if (source is Player)
        {
            bot.BlowLandedAt = bot.Clock;
            bot.BlowsLanded++;
            if (victim.IsBoss && amount > 0)
                BotLog($"BLOW LANDED on {victim.Kind.Name}: {amount:F1} damage, his health {victim.Health:F0} -> {MathF.Max(victim.HealthFloor, victim.Health - amount):F0} of {victim.MaxHealth:F0}" +
                    (victim.StunnedFor > 0 ? ", he is stunned" : ""));
            return;
        }
        // StackTrace(1) leaves out this method, so the path starts at the caller. Six frames are
        // kept.
        string path = string.Join(" <- ", new StackTrace(1).GetFrames().Take(6).Select(f =>
            f.GetMethod() is { } m ? $"{m.DeclaringType?.Name}.{m.Name}" : "?"));
        if (source is Belnozo.Entities.Mob attacker)
        {
            string ours = BotSideOf(attacker), theirs = BotSideOf(victim);
            // A creature hitting itself, or neutral creatures hitting each other, are not counted
            // as same-side blows.
            bool sameSide = !ReferenceEquals(attacker, victim) && ours == theirs && ours != "neutral";
            bot.Ledger.CreatureBlow(sameSide);
            BotLog($"{(sameSide ? "SAME-SIDE BLOW" : "creature blow")}: {BotMobFlags(attacker)} [{ours}] hurt {BotMobFlags(victim)} [{theirs}] for {amount:F1} (health {victim.Health:F0}/{victim.MaxHealth:F0}); path {path}");
            return;
        }
        // StackTrace(2) skips the direct caller as well, so the ledger groups by the frame one
        // step further out.
        bot.Ledger.UnattributedBlow(string.Join(" <- ", new StackTrace(2).GetFrames().Take(1).Select(f =>
            f.GetMethod() is { } m ? $"{m.DeclaringType?.Name}.{m.Name}" : "?")));
        // Each pairing of creature kind and call path is logged once, and blows under 1 are not
        // logged.
        if (amount >= 1 && bot.BlowPathsSaid.Add(victim.Kind.Name + "|" + path))
            BotLog($"blow with no attacker named: {BotMobFlags(victim)} [{BotSideOf(victim)}] for {amount:F1} (health {victim.Health:F0}/{victim.MaxHealth:F0}); path {path}");
    }

    /// <summary>Which side of the fight a creature is on: the captain's, whoever it strikes, or one whose own mind is what strikes.</summary>
    private static string BotSideOf(Mob mob)
        => mob.Ally || mob.Defends ? "captain's" : mob.Kind.Hostile || mob.Kind.Aggressive && !mob.Kind.IsNpc ? "foe" : "neutral";

    private static string BotMobFlags(Mob mob) =>
        $"{mob.Kind.Name}{(mob.IsPuppet ? " (server's)" : "")}{{" +
        (mob.Kind.Hostile ? "Hostile " : "") + (mob.Kind.Aggressive ? "Aggressive " : "") +
        (mob.Kind.IsNpc ? "Npc " : "") + (mob.Ally ? "Ally " : "") + (mob.Defends ? "Defends " : "") +
        (mob.Kept ? "Kept " : "") + (mob.Scripted ? "Scripted" : "") + "}";

    /// <summary>Whether a block counts as solid for the bot: neither air nor water.</summary>
    private static bool IsSolidForBot(BlockType block) => block != BlockType.Air && block != BlockType.Water;

    /// <summary>
    /// Records a hit the captain takes, with the creature that dealt it, for the
    /// health watch to drain.
    /// </summary>
    private void BotHurt(Player victim, float amount, ICombatTarget? source)
    {
        if (_bot is not { } bot || victim != _player) return;
        bot.HurtEvents.Add((bot.Clock, amount, source as Mob));
        // Bounded, so a long run of hits between looks cannot grow it without end.
        if (bot.HurtEvents.Count > 64) bot.HurtEvents.RemoveAt(0);
    }

    /// <summary>Everything taken since the last look, in blow order; a blow by a creature builds a grudge in the same pass.</summary>
    private float BotDrainHurt(BotBrain bot)
    {
        float total = 0;
        foreach (var (_, amount, attacker) in bot.HurtEvents)
        {
            total += amount;
            if (attacker is { } a) BotGrudge(bot, a, amount);
        }
        bot.HurtEvents.Clear();
        return total;
    }

    private void BotGrudge(BotBrain bot, Mob mob, float dealt)
    {
        // Hit decides when a grudge crosses its line. Only then is the creature turned on and
        // logged.
        if (!bot.Grudges.Hit(mob, dealt, _player.MaxHealth, bot.Clock)) return;
        var (damage, blows) = bot.Grudges.Of(mob);
        bot.Ledger.FoughtBack();
        BotLog($"FIGHT BACK: a {mob.Kind.Name} ({(mob.IsPuppet ? "the server's" : "this game's own")}, {BotFlat(mob.Feet, _player.Position) * 0.5f:F1} m off) has done {damage:F0} damage in {blows} blows - " +
            $"{damage / _player.MaxHealth:P0} of the captain's {_player.MaxHealth:F0} health, past the {0.2f:P0} line: " +
            $"no longer run from, no longer ignored on a walk - turned on, the sword drawn if it is put away, and fought until it dies");
    }

}
