/*
 * Runs two air-smash self-tests and holds two helpers the other checks use. Each test builds
 * throwaway Yard rigs, drives the player frame by frame, and returns false through Say at the
 * first broken expectation. A2Flight records per-frame Seen samples of a smash from 6 m, checks
 * each phase's timing, speed and sounds, then compares fall damage from 12 m with and without a
 * smash. A2Endings cuts a smash short in a chosen phase and checks that it stops at once. Walk
 * turns landings into Footfall rows, StoodAt places a fresh player at a given z, and Pace builds
 * the run labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>
    /// Checks the smash for each weapon set. Sfx.Override stays pointed at the recorder until the
    /// finally block, so the sound counts below only come from these rigs.
    /// </summary>
    private static bool A2Flight()
    {
        CombatConfig tuning = CombatTuning.Current;
        float metresPerVoxel = 0.5f;
        var recorder = new Recorder();
        // Both sound settings are saved here so the finally block can restore them, even when a
        // check returns early.
        ISoundSink previous = Sfx.Override;
        float? previousLead = Sfx.LeadOverride;
        try
        {
            foreach ((string name, SwingSet set) in FourWeapons)
            {
                // The swing set is installed before the Yard is built, so the rig's weapon uses
                // it.
                SwingSets.BothHands(set);
                ItemDefinition weapon = Weapon(name);
                using var yard = new Yard(weapon, null, 6f);
                Vector3 sideways = new(1, 0, 0);
                // Two frames of sideways wish get the body moving before recording, so the gather
                // has speed to keep.
                yard.Step(Frame60, sideways, false, false);
                yard.Step(Frame60, sideways, false, false);
                Horizontal(yard.Player.Velocity);

                Sfx.Override = recorder;
                // The same sideways wish is fed on every recorded frame. That is the held key the
                // steering check relies on.
                var trip = Record(yard, new Script(0, int.MaxValue, -1, 140, false), _ => sideways);
                List<Seen> gather = trip.Where(s => s.Phase == SmashPhase.Gather).ToList();
                List<Seen> dive = trip.Where(s => s.Phase == SmashPhase.Dive).ToList();
                // If no frame reaches Impact, FirstOrDefault returns a default sample, so the
                // phase test below also catches a smash with no impact.
                Seen impact = trip.FirstOrDefault(s => s.Phase == SmashPhase.Impact);
                if (gather.Count == 0 || dive.Count == 0 || impact.Phase != SmashPhase.Impact)
                    return Say($"FLOOR: {name}: the smash did not run its phases ({gather.Count} gather frames, {dive.Count} dive frames)");

                float minutes = tuning.AirSmashGatherSeconds;
                // The gather's frame count must match the tuning's gather seconds within 1.5
                // frames. With 1/60 s frames and 0.12 s, that allows |n/60 − 0.12| ≤ 0.025, so 6,
                // 7 or 8 frames pass.
                if (MathF.Abs(gather.Count * Frame60 - minutes) > 1.5f * Frame60)
                    return Say($"{name}: the gather lasted {gather.Count * Frame60:0.000} s, the dial says {minutes:0.000} s");
                // The height must drop across the gather. The body keeps falling and does not
                // hang.
                if (gather[^1].Y >= gather[0].Y)
                    return Say($"{name}: the body held its height through the gather - the jump's arc carries on through it (no hang)");
                // Vy must fall strictly on every gather frame. Downward speed grows each frame
                // because gravity keeps acting.
                for (int i = 1; i < gather.Count; i++)
                    if (gather[i].Vy >= gather[i - 1].Vy)
                        return Say($"{name}: the fall did not quicken from gather frame {i - 1} to {i} ({gather[i - 1].Vy * metresPerVoxel:0.00} -> {gather[i].Vy * metresPerVoxel:0.00} m/s) - gravity runs on through the gather");

                // The sample at index gather[0].Frame − 1 is the last frame before the gather.
                // This assumes trip is indexed by frame number.
                float wasMoving = trip[gather[0].Frame - 1].Sideways;
                float kept = gather[0].Sideways;
                // The comparison below is only meaningful when all the speed is kept, so any lower
                // tuning fails as a FLOOR message.
                if (tuning.AirSmashAirKeep < 0.999f)
                    return Say($"FLOOR: airSmashAirKeep is {tuning.AirSmashAirKeep:0.00} - the check holds the shipped ruling, all of it kept");
                // The tolerance grows with speed. At 6 voxels/s it is 6 × SeekFloatMetres + 0.05
                // around the expected value.
                if (!Near(kept, wasMoving * tuning.AirSmashAirKeep, SeekFloatMetres * wasMoving + 0.05f))
                    return Say($"{name}: the sideways speed is {kept * metresPerVoxel:0.00} m/s in the gather, the body carried {wasMoving * metresPerVoxel:0.00} into it and the dial keeps {tuning.AirSmashAirKeep:0.00}");

                // Every airborne gather or dive frame must hold the kept speed within 2% plus
                // 0.05. For a kept speed of 8, that allows 0.21.
                if (trip.Where(s => (s.Phase is SmashPhase.Gather or SmashPhase.Dive) && !s.OnGround)
                        .Any(s => MathF.Abs(s.Sideways - kept) > 0.02f * kept + 0.05f))
                    return Say($"{name}: the sideways speed changed in the air under a held key - the steering stood aside");

                // Vy is negative while falling, and ×0.5 turns voxels into metres. Min takes the
                // slowest airborne dive frame, so Vy = −44 gives 22 m/s.
                float plunge = dive.Where(s => !s.OnGround).Min(s => -s.Vy * metresPerVoxel);
                if (plunge < tuning.AirSmashPlungeMetresPerSecond - 0.05f)
                    return Say($"{name}: the plunge fell at {plunge:0.0} m/s on one frame, the least is {tuning.AirSmashPlungeMetresPerSecond:0} m/s");
                if (dive.Count < 8) return Say($"FLOOR: {name}: a plunge of {dive.Count} frames is too short to measure");

                // Exactly one impact must be latched over the whole run.
                if (yard.Impacts != 1) return Say($"{name}: {yard.Impacts} impacts were latched");
                if (!impact.OnGround) return Say($"{name}: the impact frame is not the first on the ground");
                // Before the impact, no sample may be grounded while a smash phase is active.
                if (trip.TakeWhile(s => s.Phase != SmashPhase.Impact).Any(s => s.OnGround && s.Phase != SmashPhase.None))
                    return Say($"{name}: the body stood on the ground before the impact");
                // The latched impact height must match where the player ended, within 0.001.
                if (!Near(yard.LastImpact!.Value.Feet.Y, yard.Player.Position.Y, 0.001f))
                    return Say($"{name}: the impact is not where the feet came down");
                // This fails only when the player is still smashing but the cue shows no smash.
                if (yard.Player.Cue.Smash == SmashPhase.None && yard.Player.Smash != SmashPhase.None)
                    return Say($"{name}: the cue lost the smash");
                // Progress may not go backwards. 0.0001 of slack absorbs float noise, and the last
                // dive frame must reach 0.5.
                for (int i = 1; i < dive.Count; i++)
                    if (dive[i].Progress + 0.0001f < dive[i - 1].Progress)
                        return Say($"{name}: the dive's one number went back from {dive[i - 1].Progress:0.000} to {dive[i].Progress:0.000}");
                if (dive[^1].Progress < 0.5f)
                    return Say($"{name}: the dive never got past its blend (progress {dive[^1].Progress:0.000})");

                int hard = recorder.Played.Count(s => s == "hit_hard");
                if (hard != 1) return Say($"{name}: the impact played hit_hard {hard} times - once");
                int lands = recorder.Played.Count(s => s == "land");
                // A second rig with the same weapon and height runs a Script whose first argument
                // is −1, not 0. Its land count is the baseline the smash must match.
                using var plain = new Yard(weapon, null, 6f);
                // The smash run's land count was already taken, so clearing here leaves only the
                // plain drop's sounds.
                recorder.Played.Clear();
                Record(plain, new Script(-1, int.MaxValue, -1, 80, false));
                int plainLands = recorder.Played.Count(s => s == "land");
                if (lands != plainLands)
                    return Say($"{name}: the same drop played `land` {plainLands} times without the smash and {lands} with it - the smash adds none (and stops none)");
                if (yard.Player.Animation.Is("land"))
                    return Say($"{name}: the land hunch started under the smash");
                recorder.Played.Clear();
            }
        }
        finally
        {
            // Restoring here keeps the recorder from leaking into later tests, whatever path left
            // the loop.
            Sfx.Override = previous;
            Sfx.LeadOverride = previousLead;
        }

        // Three of the sets are checked for fall damage, each with one smash run and one plain run
        // from 12 m.
        foreach ((string name, _) in new[] { FourWeapons[0], FourWeapons[1], FourWeapons[4] })
        {
            float takenWithSmash;
            using (var yard = new Yard(Weapon(name), world: null, startHeightMetres: 12f))
            {
                float before = yard.Player.Health;
                Play(yard, new Script(0, int.MaxValue, -1, 160, false));
                if (!yard.FirstFrame.ContainsKey(SmashPhase.Gather) || yard.Impacts != 1)
                    return Say($"FLOOR: {name}: the 12 m smash did not run");
                // Damage is measured as health before minus health after the run.
                takenWithSmash = before - yard.Player.Health;
            }
            float takenWithout;
            using (var yard = new Yard(Weapon(name), world: null, startHeightMetres: 12f))
            {
                float before = yard.Player.Health;
                Play(yard, new Script(-1, int.MaxValue, -1, 160, false));
                takenWithout = before - yard.Player.Health;
            }
            // A drop that costs 1 health or less gives no meaningful comparison, so it fails as a
            // FLOOR message.
            if (takenWithout <= 1f)
                return Say($"FLOOR: {name}: the 12 m drop cost {takenWithout:0.0} health - nothing to compare");
            if (!Near(takenWithSmash, takenWithout, 0.001f))
                return Say($"{name}: a 12 m drop cost {takenWithout:0.00} health and {takenWithSmash:0.00} with a smash on the way down - fall damage is exactly as without it");
        }

        Console.WriteLine("    four sets from a 6 m drop with the keys held: a gather of 0.12 s falling on with all the sideways speed, a plunge at 20+ m/s that keeps it, ONE impact on the landing frame, hit_hard once and `land` as often as the same drop without the smash; a 12 m drop costs the same health with and without it");
        return true;
    }

    /// <summary>
    /// Each entry in ends interrupts a smash in one phase. The loop then checks that the smash
    /// clears on the next frame, lands no impact and charges no stamina again. Two single runs
    /// follow: a landing that kills, and whether gravity and steering come back after the weapon is
    /// put down mid-gather.
    /// </summary>
    private static bool A2Endings()
    {
        ItemDefinition weapon = Weapon("stone_shortsword");
        float metresPerVoxel = 0.5f;
        (string Name, SmashPhase At, Action<Yard> Act)[] ends =
        {
            ("a throw (Hurl) in the dive", SmashPhase.Dive,
                y => y.Player.Hurl(new Vector3(6, 4, 0))),
            ("a taught dodge in the gather", SmashPhase.Gather,
                y => y.Player.TryDodge(Vector3.Zero, 0f, true)),
            ("a taught dodge in the dive", SmashPhase.Dive,
                y => y.Player.TryDodge(Vector3.Zero, 0f, true)),
            ("a stun in the dive", SmashPhase.Dive,
                y => y.Player.StunForTest(5f)),
            ("flight switched on in the gather", SmashPhase.Gather,
                y => y.Player.FlyMode = true),
            ("the weapon put down in the gather", SmashPhase.Gather,
                y => y.Player.UnequipToInventory(EquipSlot.MainHand)),
            ("the weapon put down in the dive", SmashPhase.Dive,
                y => y.Player.UnequipToInventory(EquipSlot.MainHand)),
            ("a death in the dive", SmashPhase.Dive,
                y => y.Player.ApplyDamage(1000, Vector3.Zero, null)),
            ("a teleport in the gather", SmashPhase.Gather,
                y => y.Player.TeleportTo(y.Player.Position + new Vector3(4, 3, 0))),
            ("a respawn in the gather", SmashPhase.Gather,
                y => y.Player.Respawn(y.Player.Position + new Vector3(4, 3, 0))),
        };
        foreach ((string name, SmashPhase at, Action<Yard> act) in ends)
        {
            using var yard = new Yard(weapon, startHeightMetres: 8f);
            bool done = false;
            float stamina = 0;
            for (int frame = 0; frame < 160; frame++)
            {
                if (frame == 0) yard.Press();
                // Each action fires only once. Dive actions also wait until progress passes 0.1,
                // so they hit a dive that is already under way.
                if (!done && yard.Player.Smash == at && (at != SmashPhase.Dive || yard.Player.SmashProgress > 0.1f))
                {
                    done = true;
                    stamina = yard.Player.Stamina;
                    act(yard);
                }
                // The key is held for the first 100 of 160 frames, long enough to reach either
                // phase.
                yard.Frame(Frame60, held: frame < 100);
                // Because this runs after the frame that follows the action, one frame is all the
                // smash gets to clear.
                if (done && yard.Player.Smash != SmashPhase.None)
                    return Say($"{name}: the smash was still {yard.Player.Smash} a frame after it");
            }
            if (!done) return Say($"FLOOR: {name}: the smash never reached {at}");
            if (yard.Impacts != 0) return Say($"{name}: the smash landed an impact after it ended");
            // Up to 13 points of stamina may drain after the action. A larger drop counts as a
            // second charge.
            if (yard.Player.Stamina < stamina - 13f)
                return Say($"{name}: the bar fell from {stamina:0.0} to {yard.Player.Stamina:0.0} after it ended - the smash's price was spent at the start and is not charged again");
        }

        using (var yard = new Yard(weapon, startHeightMetres: 30f))
        {
            // AirSmashCount is a static counter, so comparing before and after also catches
            // impacts resolved outside this Yard.
            int before = EntityManager.AirSmashCount;
            Play(yard, new Script(0, int.MaxValue, -1, 200, false));
            if (!yard.FirstFrame.ContainsKey(SmashPhase.Gather))
                return Say("FLOOR: the 30 m smash never began");
            if (yard.Player.IsAlive) return Say("FLOOR: a 30 m drop did not kill");
            if (yard.Impacts != 0 || EntityManager.AirSmashCount != before)
                return Say("a landing that killed resolved an impact");
            if (yard.Player.Smash != SmashPhase.None) return Say("a dead body still shows a smash");
        }

        using (var yard = new Yard(weapon, startHeightMetres: 8f))
        {
            yard.Press();
            for (int i = 0; i < 60 && yard.Player.Smash != SmashPhase.Gather; i++)
                yard.Frame(Frame60,
                    held: true);
            if (yard.Player.Smash != SmashPhase.Gather) return Say("FLOOR: the gather was never reached");
            // The weapon is removed mid-gather. Six frames with a forward wish then show whether
            // normal falling and steering resume.
            yard.Player.UnequipToInventory(EquipSlot.MainHand);
            for (int i = 0; i < 6; i++)
                yard.Frame(Frame60,
                    held: true, wish: new Vector3(0, 0, 1));
            // After six frames of gravity, the body must fall faster than 2 m/s, converted to
            // voxels.
            if (yard.Player.Velocity.Y > -WorldScale.ToVoxels(2f))
                return Say($"gravity was not handed back: the vertical speed is {yard.Player.Velocity.Y * metresPerVoxel:0.0} m/s");
            if (Horizontal(yard.Player.Velocity) < WorldScale.ToVoxels(1f))
                return Say("the steering was not handed back: held keys build no sideways speed in the air");
        }

        Console.WriteLine(
            $"    {ends.Length} endings (a throw, two taught dodges, a stun, flight, the weapon put down twice, a death, a teleport, a respawn), a landing that killed and the hand-back of gravity and steering: none lands an impact");
        return true;
    }

    /// <summary>
    /// Drives a Yard for a number of frames and logs one Footfall per air-to-ground transition. It
    /// returns the footfalls, the total land sounds, and how many times the land hunch began.
    /// </summary>
    private static (List<Footfall> Steps, int Hard, int Lands) Walk(
        Yard yard,
        Recorder recorder,
        Vector3 wish,
        bool sprint,
        int frames,
        float dt = Frame60,
        Action<Yard, int, bool>? during = null,
        Func<int, bool>? jumpAt = null)
    {
        var steps = new List<Footfall>();
        int lands = 0;
        float flightSeconds = 0f;
        float flightFallen = 0f;
        var player = yard.Player;
        // coming holds the previous frame's OnGround, so a landing is the frame where it turns
        // true after being false.
        bool coming = player.OnGround;
        recorder.Played.Clear();
        for (int frame = 0; frame < frames; frame++)
        {
            // The callback's third argument is true when the previous frame ended in the air.
            if (during != null) during(yard, frame, !coming);
            int sounds = recorder.Played.Count(s => s == "land");
            bool hunched = player.Animation.Is("land");
            float healthBefore = player.Health;
            yard.Frame(dt, jump: jumpAt != null && jumpAt(frame), wish: wish, sprint: sprint);
            // Sounds are counted before Tick, so a land sound played during Tick shows in the
            // returned total but in no footfall.
            int played = recorder.Played.Count(s => s == "land") - sounds;
            // Only the frame where the hunch starts is counted, not every frame it lasts.
            bool hunching = player.Animation.Is("land") && !hunched;
            if (hunching) lands++;
            yard.Tick(dt);
            if (!player.OnGround)
            {
                flightSeconds += dt;
                // Each airborne frame overwrites this, so a landing sees the vertical speed from
                // its last frame in the air.
                flightFallen = player.Velocity.Y;
            }
            else if (!coming)
            {
                // Half the last downward speed plus 30 × dt. For example, Vy = −20 at dt = 1/60
                // gives 10 + 0.5 = 10.5.
                float stepped = -flightFallen * 0.5f + 30f * dt;
                steps.Add(new Footfall(player.Position.X, player.Position.Z, flightSeconds, stepped,
                    healthBefore - player.Health, played, hunching));
                // flightFallen is not reset here, but every flight overwrites it before its
                // landing reads it.
                flightSeconds = 0f;
            }
            coming = player.OnGround;
        }
        return (steps, recorder.Played.Count(s => s == "land"), lands);
    }

    private static Yard StoodAt(ItemDefinition? weapon, IVoxelSource? world, float z, bool enraged = false)
    {
        var yard = new Yard(weapon, world);
        // z = 200 keeps the Yard's own start. Any other z teleports the player to (200, 64, z) and
        // steps 10 frames afterwards.
        if (z != 200f)
        {
            yard.Player.TeleportTo(new Vector3(200f, 64f, z));
            for (int i = 0; i < 10; i++)
                yard.Step(Frame60);
        }
        if (enraged) yard.Player.AddStatus(StatusKind.Enraged, 1f, 60f);
        return yard;
    }

    /// <summary>
    /// The fps suffix appears only when dt exceeds 1.5 frames. dt = 1/30 gives "walked at 30 fps",
    /// while frame-rate runs stay bare.
    /// </summary>
    private static string Pace(bool sprint, bool enraged = false, float dt = Frame60) =>
        (sprint ? enraged ? "sprinted enraged" : "sprinted" : "walked") +
        (dt > 1.5f * Frame60 ? $" at {1f / dt:0} fps" : "");
}
