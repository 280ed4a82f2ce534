/*
 * Runs checks on the world boss fight's contracts: losing and restarting the island stage, falling
 * off the deck, and grounding the gunship over land, over water and on the island. It also
 * confirms that the game's own source still holds the exact lines that connect the fight to the
 * game. Each fight check builds a fight, drives it with Tick in 1/60 s steps using made-up frames,
 * then reads Stage, Health, the events list and similar state. Events pile up until ClearEvents is
 * called, so the checks clear them before each step they inspect. A failed condition falls through
 * to Say, and Say's result becomes the check's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
///     Proof that the world boss holds: the fight's contracts.
/// </summary>
public static partial class WorldBossSelfTest
{
    /// <summary>Does the fight end when the captain steps off the deck?</summary>
    private static bool CheckIsleLost(WorldBossArena arena, MobBlueprint boss)
    {
        var fight = AtTheIsle(boss, null, arena);
        if (fight is null) return Say("    never reached the island");
        fight.LoseIsle();
        if (fight.Stage != FightStage.IsleLost) return Say("    not lost");
        // 60 × 5 = 300 ticks of 1/60 s, which is five seconds with the captain standing at the
        // middle. A lost fight must never land a hit in that time.
        for (var i = 0; i < 60 * 5; i++)
        {
            fight.Tick(1f / 60f, SkyFrame.None, new IsleFrame(arena.Middle, true, true, 0));
            if (fight.PlayerHit > 0f) return Say("    a lost fight still hit");
            fight.ClearEvents();
        }

        // After a restart the stage must be Isle again, with no pillars and no orb. Health must
        // sit within 0.5 of half its maximum: with MaxHealth 1000 that means 499.5 to 500.5.
        fight.RestartIsle();
        if (fight.Stage != FightStage.Isle || fight.Pillars.Count != 0 || fight.Orb != WorldBossFight.OrbState.None)
            return Say("    not begun again, the stair down");
        if (MathF.Abs(fight.Health - fight.MaxHealth * 0.5f) > 0.5f) return Say($"    begun again at {fight.Health}");
        // A negative dot product against Toward puts PlayerStart behind the middle, on the half
        // away from the boss.
        return Vector3.Dot(arena.PlayerStart - arena.Middle, arena.Toward) < 0f
            || Say("    the captain starts on the boss's half");
    }

    /// <summary>What does the fight do when the captain walks off the stairs?</summary>
    private static bool CheckFall(WorldBossArena arena, MobBlueprint boss)
    {
        var fight = AtTheIsle(boss, null, arena);
        if (fight is null) return Say("    never reached the island");

        // A step down, or a bounce off a rock just past, is what the stairs are made of.
        foreach (var drop in new[] { 0f, 1f })
        {
            var off = new IsleFrame(arena.Middle - new Vector3(0f, WorldScale.ToVoxels(drop), 0f), true, true, 0);
            fight.Tick(1f / 60f, SkyFrame.None, off);
            var fell = fight.Events.Any(e => e.Kind == FightEventKind.Fell);
            fight.ClearEvents();
            if (fell || fight.Stage != FightStage.Isle) return Say($"    standing {drop} m under the deck's top is a fall");
        }

        // A floor dropped away underneath - a block mined, a stair gone - is one too.
        var gone = new IsleFrame(arena.Middle - new Vector3(0f, WorldScale.ToVoxels(1.7f), 0f), false, true, 0);
        fight.Tick(1f / 60f, SkyFrame.None, gone);
        var fall = fight.Events.Any(e => e.Kind == FightEventKind.Fell);
        // && binds tighter than ||, so the check passes only when both the fall and the lost stage
        // hold.
        return fall && fight.Stage == FightStage.IsleLost || Say("    a step off the deck lost nothing");
    }

    /// <summary>Is the gunship grounded where it ditches?</summary>
    private static bool CheckGround(WorldBossArena arena, MobBlueprint boss)
    {
        const float ditchHeight = 5f;

        // Over land: into the ground, it comes apart - there is no drowning there.
        var land = new WorldBossFight(Sturdy(boss), null, arena, 8);
        // ditchHeight is five metres, converted to voxels, straight above the arena middle.
        var start = arena.Middle + new Vector3(0f, WorldScale.ToVoxels(ditchHeight), 0f);
        // A single tick and a clear before grounding leave only the events that GroundThePlane
        // raises.
        land.Tick(1f / 60f, SkyFrame.None, IsleFrame.None);
        land.ClearEvents();
        land.GroundThePlane(start, false);
        var broken = land.Events.FirstOrDefault(e => e.Kind == FightEventKind.PlaneBroken);
        // Over land the crash must raise PlaneBroken with strength at least 2, end the sky stage
        // as lost and leave the hull at zero or below.
        if (broken.Kind != FightEventKind.PlaneBroken || broken.Strength < 2f)
            return Say("    flown into the ground, it did not come apart at a crash's strength");
        if (land.Stage != FightStage.SkyLost || land.Hull > 0f)
            return Say($"    flown into the ground: {land.Stage}, hull {land.Hull}");

        // Over the water: it goes under, whole - a ditching, not a wreck - and it still counts.
        var dive = new WorldBossFight(Sturdy(boss), null, arena, 9);
        dive.Tick(1f / 60f, SkyFrame.None, IsleFrame.None);
        dive.ClearEvents();
        dive.GroundThePlane(start, true);
        // Over water the plane must sink without breaking, yet the stage still ends as SkyLost.
        if (!dive.Events.Any(e => e.Kind == FightEventKind.PlaneSank)
            || dive.Events.Any(e => e.Kind == FightEventKind.PlaneBroken))
            return Say("    flown into the water, it did not go under (or it blew up)");
        if (dive.Stage != FightStage.SkyLost) return Say($"    flown into the water: {dive.Stage}");

        // On the island it just stops where it is - it has nowhere else to be.
        var stud = AtTheIsle(boss, null, arena);
        if (stud is null) return Say("    never reached the island");
        // Once the fight has reached the island, grounding must leave the stage as Isle and raise
        // no PlaneBroken.
        stud.GroundThePlane(start, false);
        if (stud.Stage != FightStage.Isle || stud.Events.Any(e => e.Kind == FightEventKind.PlaneBroken))
            return Say("    grounding the plane did something on the island");

        // The game, not just the logic: out over the sea it can be flown through, and until
        // the stage talks back it only ever ditched - so pin the glue that screen holds.
        var game = ReadSource(new[] { "Core", "GameWorldBossFight.cs" });
        // These are exact ordinal substring matches, so changing any of these lines in the game
        // file fails the check. Split yields one more piece than there are matches, so two
        // ClearTheSunk calls give three pieces, and 3 − 1 = 2 passes.
        return game.Contains("if (sea || _player.OnGround || _player.Walled) fight.GroundThePlane(centre, water: sea);", StringComparison.Ordinal)
            && game.Contains("case FightEventKind.PlaneSank:", StringComparison.Ordinal)
            && game.Contains("SinkTheGunship(run);", StringComparison.Ordinal)
            && game.Split("ClearTheSunk(run);", StringSplitOptions.None).Length - 1 >= 2
            || Say("    the game does not say when the gunship touches, sink it in water, or clear the sunk one away");
    }

    /// <summary>Is the fight in the game, where it can actually be reached?</summary>
    private static bool CheckWiring()
    {
        var game = ReadSource(new[] { "Core", "Game.cs" });
        var fight = ReadSource(new[] { "Core", "GameWorldBossFight.cs" });
        var death = ReadSource(new[] { "Core", "GameDeath.cs" });
        var save = ReadSource(new[] { "Core", "GameAutosave.cs" });
        var story = ReadSource(new[] { "Core", "Intro", "GameStory.cs" });
        var pause = ReadSource(new[] { "Core", "PauseMenu.cs" });
        // Each entry pairs a verbatim snippet with the source it must appear in and the message
        // given if it is absent. The entries spanning two lines match only when the lines are
        // joined by a bare newline and indented by twelve spaces.
        var wiring = new (string Call, string Source, string Says)[]
        {
            ("_mobForge.FightRequested += print =>", game, "START FIGHT is heard by nothing"),
            ("BeginWorldBossFight(print);", game, "START FIGHT begins nothing"),
            ("TickWorldBossFight(dt);", game, "the fight is never ticked"),
            ("WorldBossCamera((float)deltaTime);", game, "the island's camera is never set"),
            ("if (WorldBossHoldsTheView) return;", game, "the mouse turns the island's camera"),
            ("!IntroHoldsTheClock && !WorldBossHoldsTheClock", game, "the clock runs through the fight"),
            ("if (_screen == Screen.None && WorldBossKey(key)) return;", game, "the gunship can be left with E"),
            ("if (WorldBossTakesTheDeath) _respawnTimer = MathF.Min(_respawnTimer, 3f);", game, "the game's respawn takes a death in the fight"),
            ("AutosaveRules.Refuses(_worldStarted, _intro is not null, _player.IsAlive, () => _dungeons.RefuseSave(_player) is not null, InWorldBossFight, _screen != Screen.None, quitting || manual)", save, "an autosave - or the save on the way out - can be taken in the fight"),
            ("_pause.LeaveFightRequested += () => { EndWorldBossFight(won: false); CloseScreen(); };", game, "the pause menu cannot leave the fight"),
            ("DrawWorldBossHud(uiWidth, uiHeight);", game, "the fight's HUD is never drawn"),
            ("_scene.ExtraFx = DrawWorldBossFx;", game, "the beams are never drawn"),
            ("if (!_player.UnlockedAll) _player.ToggleUnlockAll();", fight, "START FIGHT does not unlock everything"),
            ("PutOnTheFightKit();", fight, "the fight's kit is never put on"),
            ("_world.SetBlocks(blocks);", fight, "the arena is never raised"),
            ("_vehicles.Seat(_player, ship);", fight, "the captain is never put in the gunship"),
            ("foreach (var (x, y, z) in run.Isle) _world.ForgetOverride(x, y, z);", fight, "the arena is left in the world"),
            ("PutBackTheKit(run.Kit);", fight, "the captain's own kit is never given back"),
            ("run.FightKit = Intro.CaptainsKit.Take(_player);", fight, "the fight takes no kit as it begins"),
            ("fight.RestartSky();\n            if (!_player.IsAlive) _player.Respawn(fight.PlaneStart);\n            StandTheKitBack(\"the world boss\", run.FightKit);", fight, "a loss in the air does not put the captain's kit back"),
            ("else _player.TeleportTo(run.Arena.PlayerStart);\n            StandTheKitBack(\"the world boss\", run.FightKit);", fight, "a loss on the island does not put the captain's kit back"),
            ("if (WorldBossTakesTheDeath) _diedOnTheSpot = _diedKeepingTheKit = true;", death, "a death in the fight digs a grave"),
            ("InWorldBossFight, _screen != Screen.None, quitting || manual)", save, "the autosave writes the fight"),
            ("|| WorldBossHushesTheLand || FarmHushesTheLand;", story, "the land is not kept quiet through the fight"),
            ("LEAVE THE WORLD BOSS FIGHT", pause, "no way out of the fight on the pause menu")
        };
        // The loop stops at the first missing snippet, so only one problem is reported per run.
        foreach (var (call, source, says) in wiring)
            if (!source.Contains(call, StringComparison.Ordinal))
                return Say("    " + says);
        return true;
    }

    /// <summary>
    /// Returns the index of the weak point closest to the cell, measured as straight-line distance
    /// over X, Y and S. Only points strictly nearer than reach count, and -1 comes back when none
    /// qualify. Because the comparison is strict, the earlier of two equal points wins: with reach
    /// 10 and distances 12, 6 and 6, the answer is 1.
    /// </summary>
    private static int NearestWeakPoint(MobBlueprint boss, float reach, MobCellData cell)
    {
        var nearest = -1;
        var best = reach;
        for (var i = 0; i < boss.WeakPoints.Count; i++)
        {
            var point = boss.WeakPoints[i];
            var distance = MathF.Sqrt((cell.X - point.X) * (cell.X - point.X) + (cell.Y - point.Y) * (cell.Y - point.Y) +
                                      (cell.S - point.S) * (cell.S - point.S));
            if (distance < best)
            {
                best = distance;
                nearest = i;
            }
        }
        return nearest;
    }

    /// <summary>
    /// The cell counts only if it is at least eight rows above the weak point: a weak point at Y 20
    /// accepts 28 but not 27.
    /// </summary>
    private static bool IsAbove(MobMarkData weak, MobCellData cell) => cell.Y >= weak.Y + 8;

    /// <summary>
    /// Bone counts as beside when it lies within eight rows of the weak point and its S is no more
    /// than twelve below the weak point's S.
    /// </summary>
    private static bool IsBoneBeside(MobMarkData weak, MobCellData cell) =>
        cell.Material == MobMaterial.Bone && Math.Abs(cell.Y - weak.Y) <= 8 && cell.S >= weak.S - 12;

    /// <summary>
    /// Crystal must sit strictly between the weak point's Y and eight rows above it. Its S may be
    /// at most three below the weak point's, and its X within six either way.
    /// </summary>
    private static bool IsCrystalOver(MobMarkData weak, MobCellData cell) =>
        cell.Material == MobMaterial.Crystal && cell.Y > weak.Y && cell.Y < weak.Y + 8 && cell.S >= weak.S - 3 &&
        Math.Abs(cell.X - weak.X) <= 6;

    /// <summary>
    /// Moves along Toward at speed per unit of t while weaving sideways along side with an
    /// amplitude of 25 m in voxels. The weave repeats every 12 units of t: at t = 3 the point is a
    /// full 25 m out, and at t = 6 it is back on the line.
    /// </summary>
    private static Vector3 FlightPoint(WorldBossArena arena, Vector3 start, float speed, Vector3 side, float t) =>
        start + arena.Toward * speed * t + side * WorldScale.ToVoxels(25f) * MathF.Sin(t * MathF.Tau / 12f);

    /// <summary>
    /// The flyer must be a key in both dictionaries, or the indexer throws KeyNotFoundException.
    /// </summary>
    private static float Spread(Dictionary<WorldBossFight.Flyer, float> farthest,
                                Dictionary<WorldBossFight.Flyer, float> nearest, WorldBossFight.Flyer flyer) =>
        farthest[flyer] - nearest[flyer];
}
