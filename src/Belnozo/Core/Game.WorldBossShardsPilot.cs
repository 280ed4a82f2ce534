/*
 * Turns each world boss fight event into sound, particles, screen shake and captions. It also
 * breaks the beaten boss into flying shards and animates them, chooses and starts the fight music,
 * and drives an optional scripted pilot through wrapped keyboard and mouse devices. The
 * WorldBossRun passed in is the shared state: its Shake, caption fields, sound cooldown timers,
 * Shards list and song flag are written here and read elsewhere. The pilot only works if
 * WrapForTheWorldBossPilot ran first, because TickWorldBossPilot does nothing until _pilotKeys and
 * _pilotMouse are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Core.StoryBot;
using Belnozo.Core.WorldBoss;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Handles one event. Kinds not listed have no effect, since the switch has no default. Most
    /// cases raise Shake with MathF.Max, so a weak event never lowers a stronger shake already
    /// running. The big moments assign Shake directly.
    /// </summary>
    private void HearAndSee(WorldBossRun run, FightEvent e)
    {
        WorldBossFight fight = run.Fight;
        switch (e.Kind)
        {
            case FightEventKind.Roar:
                // The last argument rises with Strength: 0.62 at strength 0, and 0.74 at strength
                // 2.
                HearFight("boss_roar", e.At, 1.6f, 0.62f + 0.06f * e.Strength);
                HearFight("brute_roar", e.At, 1.2f, 0.5f);
                // At strength 2 this asks for 0.7, but only wins if the current shake is smaller.
                run.Shake = MathF.Max(run.Shake, 0.35f * e.Strength);
                break;

            case FightEventKind.Gather:
                HearFightVaried("rock_rip", e.At, 1.2f, 0.08f);
                _entities.Puff(e.At, 14, Stone, 4f, -0.3f, 0.15f, false);
                break;

            case FightEventKind.Throw:
                HearFightVaried("rock_throw", e.At, 1.1f, 0.08f);
                break;

            case FightEventKind.BeamCharge:
                HearFight("beam_charge", e.At, 1.4f, 1f);
                _entities.Puff(e.At, 12, Violet, 3f, -0.5f, 0.1f, false);
                break;

            case FightEventKind.BeamFire:
                HearFight("beam_fire", e.At, 1.6f, 1f);
                break;

            case FightEventKind.Tractor:
                HearFight("beam_fire", e.At, 1.2f, 0.8f);
                Caption(run, "IT WILL NOT LET YOU GO", "");
                break;

            case FightEventKind.FlyerOut:
                // The last argument is randomised between 1.0 and 1.15 per flyer.
                HearFight("shard_screech", e.At, 1.1f, 1f + Random.Shared.NextSingle() * 0.15f);
                break;

            case FightEventKind.FlyerDie:
            {
                // Camera distance is halved to get metres, the same conversion the Howl log uses.
                // Puff size and spread grow with distance but have floors. At 50 m, size is 0.4
                // and spread stays at 6. At 200 m, size is 1.6 and spread is 12.
                float metres = Vector3.Distance(_camera.Position, e.At) / 2f;
                float size = MathF.Max(0.2f, metres * 0.008f);
                float spread = MathF.Max(6f, metres * 0.06f);
                HearFar("mob_die", e.At, 1f, 1.5f);
                HearFar("round_strike", e.At, 0.9f, 0.7f);
                _entities.Puff(e.At, 10, new Vector3(0.16f, 0.13f, 0.2f), spread, 0.9f, size * 0.6f, false);
                _entities.Puff(e.At, 10, new Vector3(0.85f, 0.5f, 1f), spread * 1.3f, 0.1f, size * 0.7f, false);
                _entities.Puff(e.At, 8, Spark, spread * 1.6f, 0.3f, size * 0.5f, false);
                // Records a bursting flyer impact with a fresh random seed in the run's Impacts
                // list.
                run.Impacts.Add(new WorldBossImpact
                {
                    At = e.At,
                    Kind = ImpactKind.Flyer,
                    Seed = Random.Shared.Next(),
                    Burst = true,
                });
                break;
            }

            case FightEventKind.Bolt:
                HearFight("bow_release", e.At, 0.7f, 1.6f);
                break;

            case FightEventKind.PlaneHit:
                // Strength 8 or more counts as a heavy hit. Below that, only a scorch sound plays,
                // throttled by ScorchSoundIn.
                if (e.Strength >= 8f)
                {
                    // HitSoundIn throttles sounds: a sound plays only once the timer is at or
                    // below zero, and the timer is then set to 0.12. Hits in between still puff.
                    if (run.HitSoundIn <= 0f)
                    {
                        run.HitSoundIn = 0.12f;
                        // The second argument is 1 + strength/80, capped at 1.7. Strength 40 gives
                        // 1.5, and 56 or more hits the cap. At 40 or more, an extra hard-hit sound
                        // plays.
                        Sfx.PlayVaried("plane_hit", MathF.Min(1.7f, 1f + e.Strength / 80f), 0.07f);
                        if (e.Strength >= 40f)
                            Sfx.PlayVaried("hit_hard", 0.9f, 0.08f);
                    }
                    _entities.Puff(e.At, 10, new Vector3(0.55f, 0.42f, 0.28f), 6f, 1f, 0.14f, false);
                }
                else if (run.ScorchSoundIn <= 0f)
                {
                    run.ScorchSoundIn = 0.3f;
                    Sfx.PlayVaried("plane_scorch", 1f, 0.1f);
                }
                // Runs for both heavy and light hits. Shake is strength/80, capped at 0.6, so
                // strength 24 gives 0.3.
                run.Shake = MathF.Max(run.Shake, MathF.Min(0.6f, e.Strength / 80f));
                _entities.Puff(e.At, 6, new Vector3(0.5f, 0.42f, 0.3f), 4f, 0.5f, 0.08f, false);
                break;

            case FightEventKind.PlaneBroken:
            {
                Sfx.PlayVaried("slam_boom", 1.4f, 0.08f);
                Sfx.PlayVaried("smash_thud", 1.2f, 0.08f);
                _entities.Puff(e.At, 40, new Vector3(1f, 0.55f, 0.15f), 9f, 0.3f, 0.14f, false);
                _entities.Puff(e.At, 30, new Vector3(0.12f), 6f, -0.2f, 0.2f, false);
                run.Shake = 1f;
                // A strength of 2 or more means the gunship hit the ground. That adds the larger
                // blast, keeps 30% of the horizontal velocity and replaces the vertical velocity
                // with V(10f). A lower strength is just a loss.
                bool crashed = e.Strength >= 2f;
                if (crashed)
                {
                    Sfx.PlayVaried("thunder_crack", 1.5f, 0.06f);
                    Sfx.Play("slam_boom", 1.7f, 0.7f);
                    _entities.Puff(e.At, 70, new Vector3(1f, 0.6f, 0.15f), 14f, 0.5f, 0.6f, false);
                    _entities.Puff(e.At, 40, new Vector3(1f, 0.85f, 0.4f), 9f, 0.2f, 0.4f, false);
                    _entities.Puff(e.At, 50, new Vector3(0.1f), 7f, 0.9f, 1.1f, false);
                    run.PlaneVelocity = new Vector3(run.PlaneVelocity.X * 0.3f, V(10f), run.PlaneVelocity.Z * 0.3f);
                    Console.WriteLine($"World boss: the gunship flew into the ground at ({e.At.X:F0}, {e.At.Y:F0}, {e.At.Z:F0}) - it explodes.");
                }
                BreakTheGunship(run);
                Caption(run, crashed ? "THE GUNSHIP CRASHED" : "THE GUNSHIP IS LOST", "");
                break;
            }

            case FightEventKind.PlaneSank:
                Sfx.PlayVaried("boat_splash", 1.6f, 0.05f);
                Sfx.Play("smash_thud", 1.2f, 0.6f);
                _entities.Puff(e.At, 60, new Vector3(0.85f, 0.92f, 1f), 10f, 1.2f, 0.4f, false);
                _entities.Puff(e.At, 30, new Vector3(0.6f, 0.75f, 0.9f), 6f, 0.8f, 0.25f, true);
                run.Shake = 0.7f;
                SinkTheGunship(run);
                Caption(run, "THE GUNSHIP WENT DOWN", "");
                Console.WriteLine($"World boss: the gunship flew into the water at ({e.At.X:F0}, {e.At.Y:F0}, {e.At.Z:F0}) - it sinks.");
                break;

            case FightEventKind.GunFire:
                run.MuzzleFlash = 0.05f;
                // Index 1 picks the right gun. Any other index plays the left gun.
                Sfx.PlayAt(e.Index == 1 ? "gatling_right" : "gatling_left", e.At, 1.2f, 0.97f + Random.Shared.NextSingle() * 0.06f);
                break;

            case FightEventKind.Overheat:
                Sfx.PlayVaried("acid_hiss", 0.8f, 0.08f);
                Told("GUNS OVERHEATED");
                break;

            case FightEventKind.WeakHit:
                Strike(run, e.At, ImpactKind.Face);
                if (run.PingSoundIn <= 0f)
                {
                    run.PingSoundIn = 0.07f;
                    HearFar("face_strike", e.At, 1.1f, 0.95f + Random.Shared.NextSingle() * 0.1f);
                }
                break;

            case FightEventKind.FlyerHit:
                Strike(run, e.At, ImpactKind.Flyer);
                if (run.PingSoundIn <= 0f)
                {
                    run.PingSoundIn = 0.07f;
                    HearFar("round_strike", e.At, 0.9f, 1.35f);
                }
                break;

            case FightEventKind.WeakBroken:
            {
                HearFight("earth_split", e.At, 1.5f, 1.2f);
                HearFight("thunder_crack", e.At, 1.1f, 1.3f);
                _entities.Puff(e.At, 40, Violet, 10f, 0.4f, 0.16f, false);
                _entities.Puff(e.At, 30, Pale, 8f, 0.4f, 0.1f, false);
                run.Shake = 0.7f;
                // Counts the weak points still unbroken after this one. When none are left, no
                // caption is shown here.
                int left = fight.WeakPoints.Count(w => !w.Broken);
                if (left > 0)
                    Caption(run, "A FACE IS BROKEN", left == 1 ? "ONE LEFT" : $"{left} LEFT");
                break;
            }

            case FightEventKind.BodyPing:
                Strike(run, e.At, ImpactKind.Hide);
                if (run.PingSoundIn <= 0f)
                {
                    run.PingSoundIn = 0.07f;
                    HearFar("round_strike", e.At, 0.8f, 0.9f + Random.Shared.NextSingle() * 0.2f);
                }
                break;

            case FightEventKind.GrabLatch:
                HearFight("beam_fire", e.At, 1.8f, 0.7f);
                Caption(run, "IT HAS THE GUNSHIP", "");
                break;

            case FightEventKind.GrabThrow:
                Sfx.PlayVaried("boat_gust", 1.4f, 0.08f);
                HearFight("boss_roar", fight.Heart, 1.6f, 0.55f);
                break;

            case FightEventKind.Crash:
                Sfx.PlayVaried("slam_boom", 1.6f, 0.08f);
                Sfx.PlayVaried("smash_thud", 1.4f, 0.08f);
                Sfx.PlayVaried("earth_crack", 1f, 0.08f);
                CrashTheGunship(run);
                break;

            case FightEventKind.Slam:
                HearFight("slam_boom", e.At, 1.5f, 0.85f);
                HearFight("smash_thud", e.At, 1.2f, 0.8f);
                HearFight("ring_roll", e.At, 1.3f, 0.95f + Random.Shared.NextSingle() * 0.1f);
                _entities.Puff(e.At, 30, Stone, 7f, 0.7f, 0.14f, true);
                run.Shake = 0.6f;
                break;

            case FightEventKind.StoneFalls:
                // Falling stones can arrive in bursts, so the whistle is limited to one per 0.12 s
                // of WhistleIn.
                if (run.WhistleIn <= 0f)
                {
                    run.WhistleIn = 0.12f;
                    HearFight("stone_whistle", e.At, 0.9f, 0.9f + Random.Shared.NextSingle() * 0.2f);
                }
                break;

            case FightEventKind.Drop:
                HearFightVaried("smash_thud", e.At, 1f, 0.08f);
                _entities.Puff(e.At, 16, Stone, 5f, 0.8f, 0.12f, true);
                run.Shake = MathF.Max(run.Shake, 0.25f);
                break;

            case FightEventKind.Impact:
                // Strength scales both the sound argument and the particle count. Strength 1 gives
                // 0.6 and 10 particles, and strength 0.5 gives 0.3 and 6 particles.
                HearFightVaried("rock_rip", e.At, 0.6f * e.Strength, 0.08f);
                _entities.Puff(e.At, (int)(8f * e.Strength) + 2, Stone, 4f, 0.6f, 0.1f, false);
                break;

            case FightEventKind.Crack:
                HearFight("earth_crack", e.At, 1.3f, 0.9f);
                // The crack sound plays every time. The rumble plays at most once per 0.8 s of
                // RumbleIn.
                if (run.RumbleIn <= 0f)
                {
                    run.RumbleIn = 0.8f;
                    HearFight("ground_rumble", e.At, 1.3f, 0.9f + Random.Shared.NextSingle() * 0.15f);
                }
                break;

            case FightEventKind.Erupt:
                HearFight("earth_split", e.At, 1.2f, 1f);
                run.Shake = MathF.Max(run.Shake, 0.4f);
                break;

            case FightEventKind.PullStart:
                HearFight("beam_fire", e.At, 1.4f, 0.75f);
                Caption(run, "WALK AWAY FROM IT", "");
                break;

            case FightEventKind.Spit:
                HearFight("boss_spit", e.At, 1.4f, 0.95f + Random.Shared.NextSingle() * 0.1f);
                _entities.Puff(e.At, 14, Violet, 5f, 0.2f, 0.5f, false);
                break;

            case FightEventKind.HoundLand:
                // In an ally run, the hound landing is only heard and seen. Otherwise LandAHound
                // handles it.
                if (run.Ally)
                {
                    HearFight("hound_land", e.At, 1.3f, 1f);
                    _entities.Puff(e.At, 18, Stone, 4f, 0.6f, 0.14f, true);
                }
                else
                {
                    LandAHound(run, e.At);
                }
                break;

            case FightEventKind.Howl:
                // Logs the distance from the player to the heart, halved into metres.
                Console.WriteLine($"World boss: it howls - the gunship {Vector3.Distance(_player.Position, fight.Heart) / 2f:F0} m from its heart is blown back.");
                HearFar("boss_roar", e.At, 1.8f, 0.62f);
                Sfx.PlayVaried("boat_gust", 1.4f, 0.08f);
                Sfx.PlayVaried("slam_boom", 0.9f, 0.08f);
                run.Shake = MathF.Max(run.Shake, 0.9f);
                StallTheGunship(run);
                break;

            case FightEventKind.PillarsRise:
                HearFar("earth_split", e.At, 1.2f, 0.7f);
                Caption(run, "THE PILLARS RISE", "CLIMB TO THE ORB - STRIKE IT AT ITS FACE WITH E");
                break;

            case FightEventKind.PillarRise:
                // Each pillar index raises the last argument by 0.04, so pillar 3 gets 0.92.
                HearFar("rock_rip", e.At, 0.9f, 0.8f + 0.04f * e.Index);
                _entities.Puff(e.At, 14, Stone, 3f, 0.4f, 0.16f, true);
                break;

            case FightEventKind.OrbReady:
                HearFar("beam_charge", e.At, 1.1f, 1.5f);
                _entities.Puff(e.At, 16, new Vector3(1f, 0.6f, 0.2f), 3f, -0.2f, 0.12f, false);
                break;

            case FightEventKind.OrbStruck:
                Console.WriteLine($"World boss: the orb struck at ({e.At.X:F0}, {e.At.Y:F0}, {e.At.Z:F0}), the captain at ({_player.Position.X:F0}, {_player.Position.Y:F0}, {_player.Position.Z:F0}).");
                Sfx.PlayVaried("smash_thud", 1.2f, 0.08f);
                Sfx.PlayVaried("boat_gust", 1.1f, 0.08f);
                _entities.Puff(e.At, 20, new Vector3(1f, 0.7f, 0.3f), 6f, 0.2f, 0.14f, false);
                run.Shake = MathF.Max(run.Shake, 0.3f);
                break;

            case FightEventKind.OrbBurst:
                Console.WriteLine("World boss: the orb burst on its face - it falls.");
                HearFar("slam_boom", e.At, 1.8f, 0.8f);
                HearFar("thunder_crack", e.At, 1.4f, 1f);
                HearFar("earth_split", e.At, 1.2f, 1.2f);
                _entities.Puff(e.At, 60, new Vector3(1f, 0.6f, 0.15f), 22f, 0.1f, 0.9f, false);
                _entities.Puff(e.At, 40, new Vector3(0.95f, 0.85f, 0.5f), 14f, 0f, 0.6f, false);
                _entities.Puff(e.At, 30, new Vector3(0.2f, 0.18f, 0.2f), 9f, -0.2f, 1.4f, false);
                _entities.Puff(e.At, 24, Violet, 16f, 0f, 0.7f, false);
                run.Shake = 1f;
                run.OrbFlash = 0.6f;
                break;

            case FightEventKind.PillarsSink:
                HearFar("earth_crack", e.At, 1.1f, 0.75f);
                break;

            case FightEventKind.Fell:
                if (!run.Ally)
                {
                    // Passes more than the player's current health, with the flag set, so the
                    // captain falls. Ally runs skip this.
                    _player.Sear(_player.Health + 1f, true);
                    Caption(run, "FALLEN", "");
                }
                break;

            case FightEventKind.Collapse:
                HearFight("slam_boom", e.At, 1.7f, 0.7f);
                HearFight("earth_split", e.At, 1.3f, 0.8f);
                _entities.Puff(e.At, 50, Stone, 9f, 0.6f, 0.16f, true);
                run.Shake = 1f;
                break;

            case FightEventKind.Stunned:
                Sfx.PlayVaried("hit_hard", 1f, 0.08f);
                Caption(run, "IT IS DOWN", "STRIKE ITS FACE - SWORD OR MUSKET");
                break;

            case FightEventKind.Rise:
                HearFight("boss_roar", e.At, 1.5f, 0.6f);
                _entities.Puff(e.At, 30, Violet, 8f, 0.3f, 0.12f, true);
                run.Shake = 0.6f;
                break;

            case FightEventKind.Shudder:
                HearFight("boss_roar", e.At, 1.8f, 0.45f);
                Caption(run, "IT BREAKS", "");
                run.Shake = 0.8f;
                break;

            case FightEventKind.Shatter:
                HearFight("thunder_crack", e.At, 1.6f, 0.8f);
                HearFight("slam_boom", e.At, 1.7f, 0.6f);
                HearFight("earth_split", e.At, 1.5f, 0.7f);
                Shatter(run);
                run.Shake = 1f;
                // CaptionFor must be set after Caption, which resets it to 3.5. Swapping these two
                // lines would make the victory caption vanish after 3.5 s.
                Caption(run, run.Design.Name.ToUpperInvariant() + " IS BEATEN", "PRESS E TO GO HOME");
                run.CaptionFor = 1000f;
                // The score is stopped only if this run started it and it loops. SongOn is then
                // cleared so this is not repeated.
                if (run.SongOn && _music.ScoreLoops)
                {
                    _music.StopScore(4f);
                    run.SongOn = false;
                }
                Sfx.Play("quest_complete", 1f, 1f);
                break;
        }
    }

    /// <summary>
    /// Spawns shards from a sample of the design's cells. Random(77) is a fixed seed, so a given
    /// design always shatters the same way.
    /// </summary>
    private void Shatter(WorldBossRun run)
    {
        WorldBossFight fight = run.Fight;
        BossPose pose = fight.Pose;
        var random = new Random(77);
        int detail = fight.Frame.Detail;
        // The keep chance shrinks with the cube of Detail, while shard Size grows with Detail, so
        // the shard count stays comparable. Detail 1 keeps about 35% of cells, and detail 2 keeps
        // about 4.4%.
        double keep = 0.35 / (detail * detail * detail);
        foreach (MobCellData cell in run.Design.Cells)
        {
            if (random.NextDouble() > keep)
                continue;

            // Maps the cell's grid coordinates through the frame into local space, then through
            // the pose into world space.
            Vector3 at = pose.World(fight.Frame.LocalOf(cell.X, cell.Y, cell.S));
            Vector3 outward = at - fight.Heart;
            // A cell sitting on the heart would give a zero vector that cannot be normalised, so
            // it is sent straight up instead.
            outward = outward.LengthSquared() > 0.0001f ? Vector3.Normalize(outward) : Vector3.UnitY;
            // Outward speed is 6 to 20 and the extra lift is 0 to 8, both through fight.Scaled.
            // Life is 4 to 8 s.
            run.Shards.Add(new WorldBossShard
            {
                Position = at,
                Velocity = outward * fight.Scaled(6f + random.NextSingle() * 14f)
                           + new Vector3(0f, fight.Scaled(random.NextSingle() * 8f), 0f),
                Colour = Blocks.Palette[(byte)MobDesign.BlockOf(cell.Material)],
                Size = pose.Scale * detail * (0.8f + random.NextSingle() * 0.8f),
                Life = 4f + random.NextSingle() * 4f,
                Spin = random.NextSingle() * MathF.Tau,
            });
        }
        _entities.Puff(fight.Heart, 80, Violet, 16f, 0.2f, 0.25f, false);
        _entities.Puff(fight.Heart, 60, Pale, 14f, 0.2f, 0.18f, false);
    }

    /// <summary>
    /// Walks the list backwards so that RemoveAt does not shift elements that have not been visited
    /// yet. Each updated shard is stored back at its index.
    /// </summary>
    private static void TickShards(WorldBossRun run, float dt)
    {
        float gravity = V(12f);
        for (int i = run.Shards.Count - 1; i >= 0; i--)
        {
            WorldBossShard shard = run.Shards[i];
            shard.Age += dt;
            shard.Velocity.Y -= gravity * dt;
            // Drag multiplies velocity by 1 - 0.3·dt, floored at 0, so an extremely long frame
            // stops the shard instead of reversing it. At dt 0.016 the factor is 0.9952.
            shard.Velocity *= MathF.Max(0f, 1f - dt * 0.3f);
            shard.Position += shard.Velocity * dt;
            shard.Spin += dt * 3f;
            // A shard is removed once its age passes its own 4 to 8 s life.
            if (shard.Age > shard.Life)
                run.Shards.RemoveAt(i);
            else
                run.Shards[i] = shard;
        }
    }

    /// <summary>
    /// Replaces any caption currently showing and shows the new one for 3.5 s.
    /// </summary>
    private static void Caption(WorldBossRun run, string title, string sub)
    {
        run.Caption = title;
        run.CaptionSub = sub;
        run.CaptionFor = 3.5f;
    }

    private void StartTheSong(WorldBossRun run)
    {
        // Leaves an already active score alone rather than starting a second one over it.
        if (_music.ScoreActive)
            return;

        var library = new MusicLibrary(Paths.Music);
        List<string> songs = FightSongs(run.Fight.Card.Music, Paths.Music, library);
        if (songs.Count == 0)
            return;

        // SongOn records whether playback actually started. The Shatter event relies on it to
        // decide whether to stop the score.
        run.SongOn = _music.PlayScores(songs, 1.5f, WorldBossSongGain);
        if (run.SongOn)
        {
            // The log says "round and round" when several songs cycle, and "looped" for a single
            // song.
            Console.WriteLine($"Music: {string.Join(" then ", songs.Select(Path.GetFileNameWithoutExtension))}, {(songs.Count > 1 ? "round and round" : "looped")} for the world boss's fight.");
        }
    }

    /// <summary>
    /// A non-empty card song is used alone. Otherwise the WorldBossSongs list is tried. Songs that
    /// FindSong cannot resolve are dropped.
    /// </summary>
    internal static List<string> FightSongs(string cardSong, string musicRoot, MusicLibrary library)
    {
        List<string> songs = (cardSong.Length > 0 ? new[] { cardSong } : WorldBossSongs)
            .Select(song => FindSong(song, musicRoot, library))
            .OfType<string>()
            .ToList();
        // Only when nothing resolved is the single WorldBossSong tried. The result can still be
        // empty, and StartTheSong then plays nothing.
        if (songs.Count == 0)
        {
            string? fallback = FindSong(WorldBossSong, musicRoot, library);
            if (fallback != null)
                songs.Add(fallback);
        }
        return songs;
    }

    /// <summary>
    /// When no pilot is configured, the real devices are returned untouched. Otherwise the bot
    /// wrappers are kept in fields, for TickWorldBossPilot to drive, and returned in place of the
    /// originals.
    /// </summary>
    private (IKeyboard, IMouse) WrapForTheWorldBossPilot(IKeyboard keyboard, IMouse mouse)
    {
        if (WorldBossPilot == null)
            return (keyboard, mouse);

        _pilotKeys = new BotKeyboard(keyboard);
        _pilotMouse = new BotMouse(mouse);
        return (_pilotKeys, _pilotMouse);
    }

    private void TickWorldBossPilot(float dt)
    {
        if (WorldBossPilot == null || _pilotKeys is not { } keys || _pilotMouse is not { } mouse)
            return;

        // The keyboard is ticked every frame before any other pilot logic, even when no run is
        // under way.
        keys.Tick();
        // The island invitation is answered even before the fight has begun.
        if (WorldBossPilot.Contains("ally", StringComparison.Ordinal) && _online is { } online)
            AnswerTheIslandsInvitation(online, dt);

        WorldBossRun? run = _worldBoss;
        // With no fight in progress, all held inputs are released and the clock and stun timer are
        // reset, so nothing stays pressed between fights.
        if (run == null || !run.Arrived)
        {
            keys.ReleaseAll();
            mouse.ReleaseAll();
            _pilotClock = 0f;
            _pilotStunFor = 0f;
            return;
        }

        _pilotClock += dt;
        _pilotLogIn -= dt;
        // A status line is written every 5 s while the fight runs.
        if (_pilotLogIn <= 0f)
        {
            _pilotLogIn = 5f;
            Console.WriteLine(PilotLine(run));
        }

        // The ally role takes precedence and returns. The captain branch runs only when this run
        // is not an ally run.
        if (run.Ally && WorldBossPilot.Contains("ally", StringComparison.Ordinal))
        {
            PilotTheAlly(run, dt, keys, mouse);
            return;
        }
        if (!run.Ally && WorldBossPilot.Contains("captain", StringComparison.Ordinal))
            PilotTheCaptainsEnd(run, dt, keys);
    }

    /// <summary>
    /// _pilotHomeIn is -1 while disarmed and is reset to -1 on any frame without a shattered
    /// victory. The first qualifying frame arms 4 s and returns. When the countdown passes zero, E
    /// is tapped once. _pilotWentHome blocks repeats and is never cleared here.
    /// </summary>
    private void PilotTheCaptainsEnd(WorldBossRun run, float dt, BotKeyboard keys)
    {
        if (run.Fight.Stage != FightStage.Victory || !run.Fight.Shattered)
        {
            _pilotHomeIn = -1f;
            return;
        }
        if (_pilotWentHome)
            return;

        if (_pilotHomeIn < 0f)
        {
            _pilotHomeIn = 4f;
            Console.WriteLine("PILOT captain: the boss is beaten - E to go home in 4 s.");
            return;
        }

        _pilotHomeIn -= dt;
        if (_pilotHomeIn > 0f)
            return;

        _pilotWentHome = true;
        keys.Tap(Key.E, 1);
        Console.WriteLine("PILOT captain: E pressed - home.");
    }

    /// <summary>
    /// Projects a world point into clip space and reports it as screen percentages, with y flipped
    /// so 0% is the top. Clip W at or below zero means the point is behind the camera. For example,
    /// an NDC of (0, 1) gives "(50%, 0%)", and values outside 0 to 100 are off screen.
    /// </summary>
    private string OnScreen(Vector3 world)
    {
        Vector4 clip = Vector4.Transform(new Vector4(world, 1f), _camera.ViewProjection);
        if (clip.W <= 0f)
            return "behind";

        float x = (clip.X / clip.W * 0.5f + 0.5f) * 100f;
        float y = (0.5f - clip.Y / clip.W * 0.5f) * 100f;
        // The invariant culture keeps the log format the same under any locale.
        return string.Create(CultureInfo.InvariantCulture, $"({x:F0}%, {y:F0}%)");
    }
}
