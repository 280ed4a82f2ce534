using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>While the boss is open to hits, keep an invisible stand-in mob at its strike point and pass the damage
    /// dealt to it on to the boss; clear it once there's nothing to hit.</summary>
    private void KeepTheStandIn(WorldBossRun run)
    {
        WorldBossFight fight = run.Fight;
        if (!fight.StunOpen) { DropTheStandIn(run); return; }
        Mob? stand = run.StandIn;
        if (stand == null || !stand.IsAlive || !_entities.Mobs.Contains(stand)) // gone: put another up
        {
            stand = SpawnTheStandIn(run);
            if (stand == null) return;
        }
        stand.PlaceFeet(fight.StrikePoint); // the round has to land on the strike point
        // The damage is measured against the health remembered last frame, so each hit is counted
        // once.
        float dealt = run.StandInHealth - stand.Health; // the damage that connected this frame
        // The damage is healed straight back, and together with the health floor this keeps the
        // mob alive.
        if (dealt > 0f) { fight.DamageBoss(dealt); stand.Heal(dealt); } // healed back up so it never dies as a mob
        run.StandInHealth = stand.Health;
    }

    /// <summary>Put the hit point up at the strike point: an invisible, pinned, scripted mob with the boss's name and a
    /// single cell.</summary>
    private Mob? SpawnTheStandIn(WorldBossRun run)
    {
        var blueprint = new MobBlueprint
        {
            Id = "", Name = run.Design.Name, HealthPoints = 1_000_000f, DamagePoints = 0f, // never dies - the fight does
            HeightMetres = run.Fight.StandInHeightMetres, AggroRangeMetres = 2f, ExperienceReward = 0, DropChance = 0f,
            Cells = [new MobCellData { X = 32, Y = 0, S = TitleDetailChunks, Material = MobMaterial.HairBlack }],
            Feet = [new MobMarkData { X = 32, Y = 0, S = TitleDetailChunks }]
        };
        MobKind kind = MobKind.FromBlueprint(blueprint);
        Mob stand = _entities.SpawnAt(kind, run.Fight.StrikePoint, 1, true);
        stand.Scripted = true; stand.Pinned = true; stand.Unseen = true; stand.HealthFloor = 1f;
        stand.StreamUnseen = run.Online;
        run.StandIn = stand;
        run.StandInHealth = stand.Health;
        return stand;
    }

    // ---- the hounds: mobs on the deck, and the fight answering them
    /// <summary>How many of the countdown's mobs are still up on the deck - gone ones noticed and dropped.</summary>
    private int HoundsUp(WorldBossRun run)
    {
        // A hound that fell below the deck floor counts as gone, as a dead or despawned one does.
        run.Hounds.RemoveAll(h => !h.IsAlive || !_entities.Mobs.Contains(h) || h.Position.Y < run.Arena.Floor - V(SkippedSettleSeconds));
        return run.Hounds.Count;
    }

    /// <summary>One hound landing on the deck: the sound, the dust and a shake, and on the island a mob of the fight's hound design.</summary>
    private void LandAHound(WorldBossRun run, Vector3 at)
    {
        HearFight("hound_land", at, 1.3f, 0.92f + Random.Shared.NextSingle() * 0.16f);
        _entities.Puff(at, 18, Stone, 4f, 0.6f, 0.14f, true);
        _entities.Puff(at, UndergroundFramesToGate, Violet, 3f, HowlNoseUp, SharkDiveShare, false);
        run.Shake = MathF.Max(run.Shake, 0.15f);
        // Landings still show and sound in other stages; only the island stage adds a mob.
        if (run.Fight.Stage != FightStage.Isle) return; // hounds only join on the island
        MobBlueprint? blueprint = _mobDatabase.Find(run.Fight.Card.HoundDesign);
        if (blueprint is not { IsWorldBoss: false, Cells.Count: > 0 }) return; // no design painted
        Mob hound = _entities.SpawnAt(MobKind.FromBlueprint(blueprint), at + new Vector3(0f, 0.2f, 0f), 1, true);
        _entities.ApplyDesign(hound, blueprint);
        hound.Kept = true;
        hound.Alert(); // they know what they're here for
        run.Hounds.Add(hound);
        Console.WriteLine($"World boss: a {blueprint.Name} lands on the deck - {run.Hounds.Count} up, {hound.MaxHealth:F0} health, a bite of {hound.Damage:F0}.");
    }

    /// <summary>The hounds off the deck - the fight over, run left or won, the list empty for next time.</summary>
    private void CallOffTheHounds(WorldBossRun run)
    {
        foreach (Mob hound in run.Hounds)
            if (_entities.Mobs.Contains(hound)) _entities.Dismiss(hound);
        run.Hounds.Clear();
    }

    // ---- the weapons humming - one voice per beam still up
    /// <summary>A sound for the fight, quieter with distance.</summary>
    private void HearFight(string name, Vector3 at, float volume, float pitch)
    {
        float falloff = Vector3.Distance(_camera.Position, at) / 2f;
        // The volume falls with distance but never below the clamp's lower bound, so far hits stay
        // faintly audible.
        Sfx.Play(name, volume * Math.Clamp(1f - falloff / VillageRoadSearchMetres, GrabBegins, 1f), pitch);
    }

    private void HearFightVaried(string name, Vector3 at, float volume, float spread = 0.08f) =>
        HearFight(name, at, volume, 1f + (Random.Shared.NextSingle() * 2f - 1f) * spread);

    /// <summary>Every burning beam hums in its own looping voice, quieter with distance and fading with the beam;
    /// rays, bars and pulls hum lower.</summary>
    private void HumTheBeams(WorldBossRun run)
    {
        Vector3 here = _camera.Position;
        int now = 0;
        foreach (WorldBossFight.Beam beam in run.Fight.Beams)
        {
            if (!beam.Burning || beam.Alpha <= 0.05f) continue;
            Vector3 nearest = beam.Kind == WorldBossFight.BeamKind.Bar ? NearestOn(here, beam.BarA, beam.BarB) : NearestOn(here, beam.From, beam.To);
            float falloff = Vector3.Distance(here, nearest) / 2f;
            float volume = ChestClearMetres * Math.Clamp(1f - falloff / 300f, WorldBossNameUnder, 1f) * MathF.Min(1f, beam.Alpha);
            float pitch = beam.Kind is WorldBossFight.BeamKind.Tractor or WorldBossFight.BeamKind.Bar or WorldBossFight.BeamKind.Pull ? 0.72f : 1f;
            // The loop keys are numbered by the order of burning beams this frame, so one voice
            // per slot gets reused rather than one per beam.
            Sfx.Loop("world_boss_beam_" + now++, "beam_hum", here, volume, pitch);
        }
    }

    private static Vector3 NearestOn(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 along = b - a;
        // A degenerate segment, where both ends coincide, gives its start point; otherwise the
        // projection is clamped onto the segment.
        float t = along.LengthSquared() > 1e-6f ? Math.Clamp(Vector3.Dot(p - a, along) / along.LengthSquared(), 0f, 1f) : 0f;
        return a + along * t;
    }

}
