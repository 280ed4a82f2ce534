/*
 * Checks the online mirror of creatures: a real Mob or Player is run on a small voxel floor, a
 * puppet Mob is fed what the real one reports through NetPose passed through Through or
 * ApplyNetHealth, and the two are compared field by field. PoseChecks and BodyClockChecks each add
 * up the results of their Check calls into a count, and failed conditions hand a description to
 * Say. Differs, Puppet, Felt and Stand are helpers for comparing and setting up bodies. Flat and
 * FlatGround are fixed stone floors, and Arena brings up a server-mode VoxelWorld, streams the
 * ground around given spots and finds dry land in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineCreaturesSelfTest
{
    // MOTION ----------------------------------------------------------------------------

    static int PoseChecks()
    {
        // Each Check result is added here, and the total is what the method returns.
        int n = 0;

        n += Check("a puppet given a hunting wolf's pose through the wire draws as the wolf does at "
                 + "every stage of a blow - windup, recovery and lead-out: the same blow, the same "
                 + "progress, the same cue",
            () =>
            {
                // The puppet starts at (500, 64, 500), far from the wolf, so matching feet later
                // can only come from the pose and not from where the puppet began.
                var level = new Flat();
                // The target stands 4 blocks from the wolf on x, close enough for the wolf to
                // close in and swing.
                var wolf = new Mob(MobKind.Wolf, new Vector3(0.5f, 64, 0.5f), 1, new System.Random(3));
                var target = new Player { Position = new Vector3(4.5f, 64, 0.5f) };
                var puppet = new Mob(MobKind.Wolf, new Vector3(500, 64, 500), 1, new System.Random(4)) { IsPuppet = true };
                int frames = 0, bad = 0;
                bool sawWindup = false, sawRecover = false, sawCueLead = false;
                string first = "";

                // frames rises once per pass, so the loop ends after 420 updates; at 1/60 s each
                // that is 7 seconds of the wolf's life.
                for (int i = 0; i < 1200 && frames < 420; i++)
                {
                    wolf.Update(level, 60f / 3600f, target, true);
                    // Healing after each update keeps the target's health topped up, so the fight
                    // can go on for the whole run.
                    target.Heal(1000);

                    // The pose is taken after the wolf's update in the same pass, so both bodies
                    // are compared at the same moment.
                    puppet.ApplyNet(Through(wolf.NetPose()));
                    frames++;
                    sawWindup |= wolf.State == MobState.Windup;
                    sawRecover |= wolf.State == MobState.Recover;
                    var wc = wolf.BlowCue;
                    var pc = puppet.BlowCue;
                    // A lead-out is a cue that is no longer active but whose LeadAge has not yet
                    // reached LeadSeconds.
                    sawCueLead |= !wc.Active && wc.LeadSeconds > 0f && wc.LeadAge < wc.LeadSeconds;

                    // Facing is wrapped with IEEERemainder into about -π..π, so 6.2831 against 0
                    // counts as equal. Windup is compared as a fraction of each body's own
                    // duration, and feet are compared only on x.
                    bool same =
                        puppet.State == wolf.State && puppet.IsBlowing == wolf.IsBlowing
                        && MathF.Abs(puppet.BlowProgress - wolf.BlowProgress) < 0.012f
                        && puppet.SwingStyle == wolf.SwingStyle
                        && pc.Active == wc.Active && pc.Set == wc.Set && pc.Blow == wc.Blow
                        && MathF.Abs(pc.Air.GetValueOrDefault() - wc.Air.GetValueOrDefault()) < 0.02f
                        && pc.Aloft == wc.Aloft && SameLeadOut(wc, pc)
                        && MathF.Abs(puppet.Feet.X - wolf.VisualFeet.X) < 1e-4f
                        && MathF.Abs(MathF.IEEERemainder(puppet.Facing - wolf.Facing, MathF.Tau)) < 1e-3f
                        && MathF.Abs(puppet.WindupProgress / puppet.WindupDuration
                                   - wolf.WindupProgress / wolf.WindupDuration) < 0.005f;
                    if (!same)
                    {
                        bad++;
                        // Only the first mismatching frame is described; later ones only raise the
                        // count.
                        if (first.Length == 0)
                            first = $"frame {i}: state {puppet.State}/{wolf.State}, blowing {puppet.IsBlowing}/"
                                  + $"{wolf.IsBlowing}, progress {puppet.BlowProgress:F3}/{wolf.BlowProgress:F3}, "
                                  + $"cue {pc.Active}/{wc.Active} {pc.Set}/{wc.Set} lead {pc.LeadAge:F2}/{wc.LeadAge:F2}";
                    }
                }

                // The check fails unless windup, recovery and a lead-out were all seen, so a wolf
                // that never swung cannot pass by matching only its idle frames.
                if (!sawWindup || !sawRecover || !sawCueLead)
                    return Say($"    the wolf never swung through all three stages "
                             + $"(windup {sawWindup}, recovery {sawRecover}, lead-out {sawCueLead})");
                return bad == 0 || Say($"    {bad} of {frames} frames drew differently. First: {first}");
            });

        n += Check("a puppet takes the walk (phase, intensity), the health and the hit flash from the "
                 + "pose, and is hit by no blow of this game's: the server alone hurts it",
            () =>
            {
                var level = new Flat();
                // At 60 blocks the target is out of reach, so the skeleton chases and walks
                // without landing a blow.
                var target = new Player { Position = new Vector3(60.5f, 64, 0.5f) };        // too far to reach
                var puppet = new Mob(MobKind.Skeleton, new Vector3(0, 64, 0), 2, new System.Random(9)) { IsPuppet = true };

                var real = new Mob(MobKind.Skeleton, new Vector3(0.5f, 64, 0.5f), 2, new System.Random(3));
                EntityManager.SetStateForChecks(real, MobState.Chase);
                // 90 updates at 1/60 s give 1.5 seconds of chasing, enough for a walk cycle to
                // build up intensity.
                for (int i = 0; i < 90; i++) real.Update(level, 60f / 3600f, target, true);
                real.ApplyDamage(10, Vector3.Zero, target);                                 // a blow that landed on THE CREATURE

                // Health is sent apart from the pose, so the puppet gets it through ApplyNetHealth
                // before the motion is applied.
                puppet.ApplyNetHealth(real.Health, real.MaxHealth);                         // as the poses say its health
                puppet.ApplyNet(Through(real.NetPose()));                                   // and its motion

                float walkGap = MathF.Abs(MathF.IEEERemainder(puppet.WalkPhase - real.WalkPhase, MathF.Tau));
                // Without this guard, a skeleton standing still would let 0 match 0 and the walk
                // comparison would prove nothing.
                if (real.WalkIntensity < 0.1f)
                    return Say($"    the skeleton did not walk (intensity {real.WalkIntensity:F2})");
                if (walkGap > 1e-3f || MathF.Abs(puppet.WalkIntensity - real.WalkIntensity) > 0.01f)
                    return Say($"    walk {puppet.WalkPhase:F3}/{real.WalkPhase:F3}, "
                             + $"{puppet.WalkIntensity:F2}/{real.WalkIntensity:F2}");
                if (puppet.Health != real.Health || puppet.MaxHealth != real.MaxHealth)
                    return Say($"    health {puppet.Health}/{puppet.MaxHealth} vs {real.Health}/{real.MaxHealth}");
                // The flash must also be positive, so a puppet and creature both showing no flash
                // do not pass.
                if (MathF.Abs(puppet.HitFlashStrength - real.HitFlashStrength) > 0.01f
                    || puppet.HitFlashStrength <= 0f)
                    return Say($"    flash {puppet.HitFlashStrength:F2} vs {real.HitFlashStrength:F2}");

                // Hit the puppet exactly as the single-player game would hit the creature: nothing.
                float before = puppet.Health;
                // 1000 is far more than a skeleton's health here, so any damage taken through this
                // path would show as a changed Health or a dead puppet.
                puppet.ApplyDamage(1000, Vector3.Zero, target);
                return puppet.Health == before && puppet.IsAlive
                    || Say("    a blow from this game's own code hurt the puppet");
            });

        n += Check("a puppet plays the clip the server's creature is in, at the time it is at, and stops "
                 + "when the server's does",
            () =>
            {
                // Only a clip longer than 0.5 s is used, so the 40 % tick below leaves it clearly
                // mid-play.
                AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
                var clip = AnimationLibrary.Clips.Values.FirstOrDefault(c => c.Duration > .5f);
                if (clip == null) return Say("    the animation library holds no clip to play");

                var source = new Mob(MobKind.Brute, new Vector3(0.5f, 64, 0.5f), 1, new System.Random(3));
                source.Animation.Start(clip);
                // For a 1.0 s clip this leaves Elapsed at 0.4 s; the puppet must reach the same
                // time from the pose alone.
                source.Animation.Tick(clip.Duration * 0.4f, new List<AnimEvent>());

                var puppet = new Mob(MobKind.Brute, new Vector3(9, 64, 9), 1, new System.Random(4)) { IsPuppet = true };
                puppet.ApplyNet(Through(source.NetPose()));
                bool playing = puppet.Animation.Is(clip.Id)
                            && MathF.Abs(puppet.Animation.Elapsed - source.Animation.Elapsed) < 1e-4f
                            && MathF.Abs(puppet.Animation.Overlay.Weight - source.Animation.Overlay.Weight) < 1e-3f;

                // A second pose sent after the stop must stop the puppet too, not leave it running
                // its last clip.
                source.Animation.Stop();
                puppet.ApplyNet(Through(source.NetPose()));
                return playing && !puppet.Animation.IsPlaying
                    || Say($"    playing {playing} (clip {clip.Id}, "
                         + $"{puppet.Animation.Elapsed:F3} vs {source.Animation.Elapsed:F3}), "
                         + $"after the stop still playing {puppet.Animation.IsPlaying}");
            });

        return n;
    }

    /// <summary>
    /// Returns a description of the first public property of want whose value differs in got, or
    /// null when all agree. Each property is read through want's runtime type, so got should be of
    /// that type. Structs such as Vector3 are skipped, except nullable enums. Floats pass within
    /// eps: 1.000 against 1.015 agrees at the default 0.02, while 1.000 against 1.030 does not.
    /// Anything else must be equal by Equals.
    /// </summary>
    static string Differs(object want, object got, float eps = 0.02f)
    {
        foreach (var p in want.GetType().GetProperties())
        {
            var t = p.PropertyType;
            if ((t.IsValueType && !t.IsPrimitive && !t.IsEnum)
                && !(Nullable.GetUnderlyingType(t)?.IsEnum ?? false)) { continue; }
            var a = p.GetValue(want); var b = p.GetValue(got);
            if (a is float fa && b is float fb)
            {
                if (MathF.Abs(fa - fb) > eps) return $"{p.Name} {fa:F3} vs {fb:F3}";
            }
            else if (!Equals(a, b)) return $"{p.Name} {a} vs {b}";
        }
        return null;
    }

    /// <summary>A puppet dressed the way the server dressed the creature: its outfit and its off
    /// hand put through the wire's encoding, and its health as the server gives it.</summary>
    static Mob Puppet(Mob of, ItemDatabase library)
    {
        // The puppet stands 300 blocks off on x and z with a fixed seed, so what it shows comes
        // from what is copied below.
        var puppet = new Mob(of.Kind, of.Feet + new Vector3(300, 0, 300), of.Tier,
                             new System.Random(77)) { IsPuppet = true };
        if (of.Outfit != null)
        {
            var fresh = new Equipment();
            // Each worn item goes through Encode and then Decode, so the puppet wears what the
            // wire form gives back and not the original item objects.
            foreach (var (slot, item) in of.Outfit.Worn)
                fresh.Equip(MobOutfit.Decode(MobOutfit.Encode(slot, item, library), library));
            puppet.Outfit = fresh;
        }
        // The off-hand item is encoded under EquipSlot.MainHand before decoding.
        if (of.OffHand != null)
            puppet.OffHand = MobOutfit.Decode(MobOutfit.Encode(EquipSlot.MainHand, of.OffHand, library),
                                              library);
        puppet.ApplyNetHealth(of.Health, of.MaxHealth);
        return puppet;
    }

    static int BodyClockChecks()
    {
        int n = 0;

        // ---- the server ages a residual body by the time its frames have not --------------
        n += Check("the server ages a body by the time its frames have not: with no frame the grace "
                 + "after a blow runs out and health mends, a dead body's clocks stand still, and a "
                 + "frame still ages a body as it always did",
            () =>
            {
                var level = new FlatGround();
                var pos = new Vector3(0.5f, 64, 0.5f);
                var waited = new Player { Position = pos };
                waited.Heal(10000);
                // The first blow must hurt, and the second, struck at once, must do nothing
                // because it lands within the grace period.
                float before = Wounded(waited);
                float second = Wounded(waited);
                // TickClocks ages the body with no frame; after 0.5 s a blow must hurt again.
                waited.TickClocks(0.5f);
                float afterFrame = Wounded(waited);
                float before_ = waited.Health;
                // 20 ticks of 0.5 s give 10 seconds without frames, and health must have risen
                // over them.
                for (int i = 0; i < 20; i++)
                    waited.TickClocks(0.5f);
                float mended = waited.Health - before_;

                var buried = new Player { Position = pos };
                buried.Heal(10000);
                buried.AddStatus(StatusKind.Digesting, 20, 30);
                // Health is forced to 0 by reflection while a Digesting status is on, and one
                // second of clocks must not bring the body back to life.
                typeof(Player).GetProperty("Health").SetValue(buried, 0f);
                buried.TickClocks(1f);
                bool corpseHeld = !buried.IsAlive;

                // and a frame still ages a body as it always did
                var framed = new Player { Position = pos };
                framed.Heal(10000);
                Wounded(framed);
                float framedSecond = Wounded(framed);
                // The same grace check is made with a 0.5 s Update frame in place of TickClocks.
                framed.Update(level, 0.5f, Vector3.Zero, false);
                float afterAFrame = Wounded(framed);

                return (before > 0 && second == 0 && afterFrame > 0 && mended > 0 && corpseHeld
                        && framedSecond == 0 && afterAFrame > 0)
                    || Say($"    first blow {before}, again in the grace {second}, after the host's "
                         + $"tick {afterFrame}, mended {mended}, a corpse digesting stayed dead "
                         + $"{corpseHeld}; by frames: in the grace {framedSecond}, after a frame "
                         + $"{afterAFrame}");

                // What one blow costs a body: its own health, before and after.
                static float Wounded(Player p)
                {
                    // Wounded strikes 10 damage with no attacker and returns the health lost, so 0
                    // means the blow did nothing.
                    float before = p.Health;
                    p.ApplyDamage(10f, Vector3.Zero, null);
                    return before - p.Health;
                }
            });

        return n;
    }

    /// <summary>
    /// Looks up the item for the black felt material in the arena's library and throws when there
    /// is none, so callers never get null.
    /// </summary>
    static ItemDefinition Felt(Arena arena)
        => arena.Items.Find(ItemDefinition.MaterialId(ForgeMaterial.FeltBlack))
        ?? throw new InvalidOperationException("the library holds no felt");

    static Player Stand(Vector3 feet)
    {
        // Large healing brings a new player up to its health before use.
        var player = new Player { Position = feet };
        player.Heal(10000);
        return player;
    }

    /// <summary>A plain stone floor: solid below height 64, air from 64 up.</summary>
    sealed class Flat : IVoxelSource
    {
        /// <summary>
        /// Blocks at y 63 and below are stone, so feet at y 64 stand on the top face of the floor;
        /// every block reports as loaded.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy >= 64 ? BlockType.Air : BlockType.Stone;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Open ground: stone up to height 63, air above.</summary>
    sealed class FlatGround : IVoxelSource
    {
        /// <summary>
        /// The same split as Flat, written as "at most 63 is stone".
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
            => wy <= 63 ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A real server-mode surface the checks stand on: a world in server mode, the ground
    /// around a party streamed in, and the library.</summary>
    sealed class Arena : System.IDisposable
    {
        public VoxelWorld World { get; }
        public ItemDatabase Items { get; }

        public Arena(int radiusChunks = 5)
        {
            // The rings are reset and BiomeAt is pointed at this world's generator; Dispose clears
            // both again.
            WorldRings.Reset();
            StreamProbe.LoadLibraries();
            World = new VoxelWorld(null, Seed);
            World.EnterServerMode(radiusChunks);
            WorldRings.BiomeAt = World.Generator.NaturalBiome;

            var grid = Stopwatch.StartNew();
            // Waits, checking every 20 ms, until the world can generate, and gives up with a
            // timeout after 180 seconds.
            while (!World.CanGenerate)
            {
                if (grid.Elapsed.TotalSeconds > 180) throw new TimeoutException("the river network never finished");
                Thread.Sleep(20);
            }

            Items = new ItemDatabase(Paths.Items, true);
            Items.Load();
        }

        /// <summary>Streams the ground around every given spot until loading has settled and each
        /// spot is ready, or the time runs out.</summary>
        public bool Stream(System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> centres,
                           double seconds = 120)
        {
            // Steady counts passes in a row with no pending jobs and an unchanged, positive number
            // of loaded chunks. It needs at least 20 of them, about 200 ms of sleeps, and every
            // centre ready before it returns true.
            var wall = Stopwatch.StartNew();
            int steady = 0, lastLoaded = -1;
            while (wall.Elapsed.TotalSeconds < seconds)
            {
                World.UpdateServer(centres);
                int loaded = World.LoadedChunks;
                // For example, loaded counts of 40, 40, 40 with no jobs give steady 0, 1, 2, and
                // any change in the count sets it back to 0.
                steady = World.PendingJobs == 0 && loaded == lastLoaded && loaded > 0 ? steady + 1 : 0;
                lastLoaded = loaded;
                if (steady >= 20 && centres.All(Ready)) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>Loaded at a spot and 100 blocks out from it each way.</summary>
        bool Ready(System.Numerics.Vector3 c)
        {
            // The casts truncate toward zero, so a spot at x = -0.5 is checked at block 0, not -1.
            int x = (int)c.X, y = (int)c.Y, z = (int)c.Z;
            return World.IsLoaded(x, y, z) && World.IsLoaded(x + 100, y, z)
                && World.IsLoaded(x - 100, y, z) && World.IsLoaded(x, y, z + 100)
                && World.IsLoaded(x, y, z - 100);
        }

        /// <summary>
        /// Returns the spot just above the top of column (x, z), centred in it, or null when the
        /// ground is at 95 or lower, lies in a river or lake, or is breached there.
        /// </summary>
        public Vector3? Land(int x, int z)
        {
            int h = World.Generator.GetHeight(x, z);
            if (h <= 95 || World.Generator.IsRiver(x, z) || World.Generator.IsLake(x, z)
                || World.Generator.Breached(x, z, h)) return null;
            return new Vector3(x + 0.5f, h + 1f, z + 0.5f);
        }

        /// <summary>Some dry land near a spot, searched in rings 16 blocks apart.</summary>
        public Vector3 LandNear(int cx, int cz)
        {
            // Rings grow 16 blocks at a time up to 1984, with 24 points 15° apart on each. At
            // radius 0 all 24 points fall on the centre.
            for (int radius = 0; radius < 2000; radius += 16)
                for (int k = 0; k < 24; k++)
                {
                    double a = k * System.Math.PI * 2 / 24;
                    if (Land(cx + (int)(System.Math.Cos(a) * radius),
                             cz + (int)(System.Math.Sin(a) * radius)) is Vector3 f)
                        return f;
                }
            throw new InvalidOperationException("no land near " + cx + ", " + cz);
        }

        public void Dispose()
        {
            // The world is disposed first, then the shared ring state that the constructor set is
            // cleared.
            World.Dispose();
            WorldRings.Reset();
            WorldRings.BiomeAt = null;
        }
    }
}
