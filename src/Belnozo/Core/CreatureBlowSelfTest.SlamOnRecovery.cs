/*
 * Drives one mob through an EntityManager tick by tick until it throws a ground slam on the back
 * of a blow's recovery. The test checks that the slam froze the recovery without changing the AI's
 * state, that the rest of the recovery is served once the clip ends, and that no frame under the
 * clip is drawn as a blow. It also checks that the sampled pose channels show no pop at clip
 * starts and ends. SlamFromTheRecovery packs the fixture's parts into a BlowDriverCase for
 * SlamOnBlowBack, and RotationOf and Apart measure how far a weapon's attitude is from the
 * clip-alone pose. Floor, Pool and Fighter give other checks a fixed voxel world and a
 * one-creature harness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class CreatureBlowSelfTest {
    // Drives a creature (or a person) until a ground slam is thrown on the back of a blow's
    // recovery. Checks that the slam froze the recovery and that the rest of it is served
    // afterwards. Checks that no frame under the slam is drawn as a blow. Checks that the
    // drawn frames show no pop where a slam starts or ends.
    private static bool SlamOnBlowBack(bool asPerson, ref BlowDriverCase a) {
        // summary is the caller's list, so every line added at the end of a passing run lands
        // there.
        var summary = a.summary;
        var tuning = a.tuning;
        string name = asPerson ? "a person (the bandit)" : "a designed creature (the brute at 2x)";
        var kind = asPerson ? PersonKind(2f) : MobKind.FromBlueprint(a.print, MobSpecies.Brute);
        var world = new VoxelWorld(null, 4242);
        const float Dt = 1f / 60f;
        string full = Path.Combine(Path.GetTempPath(), "belnozo_movecut_" + Guid.NewGuid());
        var items = new ItemDatabase(full, true);
        var manager = new EntityManager(world, items, 7) { SuppressWildSpawns = true };
        var foot = new Vector3(200f, 612f, 200f);
        // The walker stands one world unit, converted to voxels, along x from the mob's feet,
        // inside reach.
        var walkerAt = foot + new Vector3(WorldScale.ToVoxels(1f), 0f, 0f);
        var mob = manager.SpawnAt(kind, foot, 2);
        mob.Outfit = new Equipment();
        mob.Outfit.Equip(a.item);
        mob.Abilities.Add("GroundSlam");
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        var walker = new Player();

        // frames holds one five-value sample per tick, and starts and stopSet hold indices into
        // it.
        var frames = new List<float[]>();
        var starts = new List<int>();   // first frame each clip draws
        var stopSet = new List<int>();  // first frame after each clip
        // chains counts clips that began in a blow's recovery, slams counts recoveries seen served
        // out after a clip, body counts clip frames, and pattern counts full-weight frames matched
        // against the clip alone.
        int chains = 0, pattern = 0, body = 0, slams = 0;
        // clip is whether a body-holding clip played on the previous tick, so comparing it with
        // swing finds the tick a clip starts or stops.
        bool clip = false;
        float frozen = -1f;    // the recovery fraction the slam froze
        float owed = -1f;      // the recovery's unserved part once the slam ends
        int servedP = -1;      // recovery ticks served since the slam ended
        BlowEntry cut = default; // the blow the slam cut
        int tick = 0;
        // Runs for at most 5400 ticks (90 s at 60 Hz). Until then it keeps going while fewer than
        // three chains were seen, a clip is playing, a recovery is being served, or fewer than
        // three frames follow the last clip end, so the pop check has frames after each end.
        // Example: a last end at frame 500 keeps the loop going until 503 frames exist.
        while (tick < 90 * 60 && (chains < 3 || clip || servedP >= 0
            || frames.Count < (stopSet.Count > 0 ? stopSet[^1] + 3 : 0))) {
            // Feet and walker are re-placed and the walker healed every tick, so drift or the
            // walker's death cannot end the fight.
            mob.PlaceFeet(foot);
            walker.Position = walkerAt;
            walker.Heal(walker.MaxHealth);
            // These are read before Update so that a clip starting this tick can be matched to the
            // recovery and blow it cut.
            var was = mob.State;
            bool wasBlow = mob.IsBlowing;
            float wasAt = mob.BlowProgress;
            var wasSet = mob.SwingSet;
            int wasBlowIndex = mob.SwingBlow;
            manager.Update(Dt, walker);
            bool swing = mob.Animation.IsPlaying && mob.Animation.HoldsBody;
            string where = $"{name}, move {chains} at {tick * Dt:0.00} s";
            if (swing && !clip) {
                starts.Add(frames.Count);
                // Every clip start is kept for the pop check, but only one whose previous tick was
                // a blow's recovery counts as a chain.
                if (was == MobState.Recover && wasBlow) {
                    chains++;
                    where = $"{name}, move {chains} at {tick * Dt:0.00} s";
                    var cue = mob.BlowCue;
                    if (mob.IsBlowing || cue.Active)
                        return Fail($"{where}: the slam began on the back of the {Named(wasSet, wasBlowIndex)} " +
                            $"and the blow is still being drawn under it");
                    // The cue's last entry must be the cut blow, with its progress no behind where
                    // the recovery had reached (1e-4 slack) and still below 1, so it was not
                    // snapped to the blow's end.
                    if (cue.Last.Kind != EntryKind.Blow || cue.Last.Set != wasSet
                        || cue.Last.Blow != wasBlowIndex
                        || cue.Last.Progress < wasAt - 1e-4f
                        || cue.Last.Progress >= 1f)
                        return Fail($"{where}: the cue does not keep the blow cut where its recovery had reached " +
                            $"(Last {cue.Last.Kind} {cue.Last.Set}.{cue.Last.Blow} at {cue.Last.Progress:0.000}, " +
                            $"the recovery was at {wasAt:0.000})");
                    // the blow's back leads on the shipped tuning
                    if (MathF.Abs(cue.LeadSeconds - tuning.SwingCutLeadSeconds) > 1e-6f
                        || cue.LeadAge > 1e-6f)
                        return Fail($"{where}: the cut leads out over {cue.LeadSeconds:0.000} s from age " +
                            $"{cue.LeadAge:0.0000}, the cut's lead is {tuning.SwingCutLeadSeconds:0.000} s from zero");
                    if (mob.State != MobState.Recover)
                        return Fail($"{where}: the move took the creature out of its recovery " +
                            $"({mob.State}) - the AI's state moved");
                    // frozen at zero or above marks a clip running over a recovery, and cut is
                    // kept for the checks made after the clip.
                    cut = cue.Last;
                    frozen = mob.RecoverFraction;
                }
            }
            if (!swing && clip) {
                stopSet.Add(frames.Count);
                if (frozen >= 0f) {
                    // The recovery fraction must come out of the clip unchanged, to within 1e-5.
                    if (mob.State != MobState.Recover || MathF.Abs(mob.RecoverFraction - frozen) > 1e-5f)
                        return Fail($"{where}: after the slam the creature is {mob.State} at " +
                            $"{mob.RecoverFraction:0.000} of its recovery, where the move froze it at {frozen:0.000}");
                    // Example: frozen 0.4 with a 0.5 s recovery owes 0.3 s. frozen goes back to -1
                    // so a later clip that cut nothing is not checked here.
                    owed = (1f - frozen) * mob.RecoverDuration;
                    servedP = 0;
                    frozen = -1f;
                }
            }
            // clip is updated only after both edge checks, so those checks compare against the
            // previous tick.
            clip = swing;
            // On every non-clip tick while the rest is served, the cue must still hold the cut
            // blow and its lead age must have reached the full lead, so the ended blow is not led
            // out of again.
            if (servedP >= 0 && !swing) {
                var closed = mob.BlowCue;
                if (closed.Last != cut || closed.LeadAge < tuning.SwingCutLeadSeconds)
                    return Fail($"{where}: after the slam the cue's blow is {closed.Last.Kind} " +
                        $"{closed.Last.Set}.{closed.Last.Blow} at {closed.Last.Progress:0.000}, age " +
                        $"{closed.LeadAge:0.000} - the blow the move ended was led out of again");
                // Each tick still in Recover adds one Dt, and the first tick out of it closes the
                // count.
                if (mob.State == MobState.Recover) {
                    servedP++;
                } else {
                    float served_ = servedP * Dt;
                    // The tolerance is two ticks plus 1e-4. For 0.3 s owed at 60 Hz, anything from
                    // 16 to 20 ticks passes.
                    if (MathF.Abs(served_ - owed) > 2f * Dt + 1e-4f)
                        return Fail($"{where}: after the slam the creature served {served_:0.000} s more of its " +
                            $"recovery, {owed:0.000} s of it was owed - the AI's clock moved");
                    slams++;
                    servedP = -1;
                }
            }
            if (swing) body++;
            // For a person, samples come from the rig pose built from the renderer's person state.
            if (asPerson) {
                // a frame under the slam must not be drawn as a blow
                CharacterState pose = SceneRenderer.PersonStateForChecks(mob);
                if (swing && pose.IsSwinging)
                    return Fail($"{where}: a frame under the slam is drawn as a blow (the person's state is " +
                        $"swinging the {Named(mob.SwingSet, mob.SwingBlow)} at {mob.BlowProgress:0.000})");
                CharacterRig.Pose p = CharacterRig.PoseFor(pose, true);
                frames.Add(new[] { p.ArmRight, p.ArmYaw, p.WaistTwist, p.Turn, p.Shift });
            } else {
                // The overlay is read only while active, and the frame is built from the default
                // otherwise.
                CreatureOverlay overlay = mob.Animation.Overlay.Active
                    ? mob.Animation.Overlay.Values.ForCreature(true, true)
                    : default;
                // the creature is posed the way the renderer poses it; the held weapon's
                // forward is read off its transform and normalised
                var frame = SceneRenderer.CreatureFrameOf(mob, overlay, 0f, a.grip);
                var cs = frame.State;
                if (swing && cs.Swinging)
                    return Fail($"{where}: a frame under the slam is drawn as a blow (the creature's frame swings the " +
                        $"{Named(mob.SwingSet, mob.SwingBlow)} at {cs.SwingProgress:0.000})");
                var pose = CreatureHold.PoseLimb(MobPartKind.Head, a.grip.ArmOrder, a.grip, cs);
                var transform = CreatureHold.HeldItemTransform(
                    a.grip, cs, a.body, a.style, a.model.WorldHeight, a.itemScale,
                    a.model.LocalPivot, a.model.Scale, null, a.model.FilledHigh.Y);
                // The item's local up axis is carried through the transform and normalised, so
                // only its direction enters the samples.
                var forward = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, transform));
                // The last three values are what the summary header calls the spine's x y z.
                frames.Add(new[] { pose.Swing, pose.Yaw, forward.X, forward.Y, forward.Z });
                // at the clip's full weight the frame must read exactly what the clip alone
                // draws: the same frame over the state with the blow taken away
                if (swing && cs.ClipReplaces && CreatureHold.ArmTaken(cs) >= 0.999f) {
                    // rest is the same state with the blow stripped: not swinging, a default cue
                    // and no swing turn.
                    var rest = cs with { Swinging = false, Cue = default, SwingTurn = 0f };
                    var restPose = CreatureHold.PoseLimb(MobPartKind.Head, a.grip.ArmOrder,
                        a.grip, rest);
                    var restTransform = CreatureHold.HeldItemTransform(
                        a.grip, rest, a.body, a.style, a.model.WorldHeight, a.itemScale,
                        a.model.LocalPivot, a.model.Scale, null, a.model.FilledHigh.Y);
                    if (MathF.Abs(pose.Swing - restPose.Swing) > 1e-4f
                        || MathF.Abs(pose.Yaw - restPose.Yaw) > 1e-4f)
                        return Fail($"{where}: at the slam's full weight the weapon arm is " +
                            $"{pose.Swing:0.0000}/{pose.Yaw:0.0000}, the clip alone draws " +
                            $"{restPose.Swing:0.0000}/{restPose.Yaw:0.0000} - the blow's line is still on it");
                    // Attitude is compared on the rotations alone, and the offset is compared
                    // separately in voxels.
                    float angleGap = Apart(RotationOf(transform), RotationOf(restTransform));
                    float offsetGap = Vector3.Distance(transform.Translation, restTransform.Translation);
                    if (angleGap > 1e-3f || offsetGap > 1e-3f)
                        return Fail($"{where}: at the slam's full weight the weapon is {angleGap:0.0000} turned " +
                            $"and {offsetGap:0.0000} voxels off what the clip alone draws - the blade keeps the " +
                            $"blow's attitude");
                    pattern++;
                }
            }
            tick++;
        }
        if (chains < 3)
            return Fail($"{name}: the driver threw {chains} slam(s) on the back of a drawn blow in ninety seconds - " +
                $"the fixture never saw the case");
        if (slams < 3)
            return Fail($"{name}: only {slams} recoveries were seen out after a slam");
        // Only the creature branch measures full-weight frames, so only it needs 30 of them.
        if (!asPerson && pattern < 30)
            return Fail($"{name}: only {pattern} frames at the clip's full weight were measured");
        string[] channels = asPerson ? a.personChannels : a.creatureChannels;
        // Each clip start is checked for a pop at its first frame, and each end at the first frame
        // after the clip.
        foreach (int i in starts) {
            string issue = Pops(frames, i, channels, $"{name}, the first frame of a slam");
            if (issue != null) return Fail(issue);
        }
        foreach (int i in stopSet) {
            string issue = Pops(frames, i, channels, $"{name}, the frame after a slam");
            if (issue != null) return Fail(issue);
        }
        summary.Add($"{name}: {chains} slams thrown on the back of a blow, {body} clip frames, none drawn as a blow" +
            $"{(asPerson ? string.Empty : $", {pattern} at full weight drawn as the clip alone")}, " +
            $"no pop at {starts.Count} starts and {stopSet.Count} ends, the rest of each recovery served");
        // the first slam's start, a frame a line, the clip's first frame starred
        summary.Add($"  the first slam's start, a frame a line ({string.Join(", ", channels)}{(asPerson ? string.Empty : " as the spine's x y z")}; * the clip's first frame):");
        // Prints from two frames before the first start to six after it, clamped to the recorded
        // frames. Example: a first start at 120 prints frames 118 to 126.
        for (int i = Math.Max(0, starts[0] - 2); i < Math.Min(frames.Count, starts[0] + 7); i++)
            summary.Add("    " + Line(i));
        return true;

        // Each value is six wide with three decimals, and the first start's line is starred.
        string Line(int i) =>
            (i == starts[0] ? "*" : " ") + string.Join(" ", frames[i].Select(v => $"{v,6:0.000}"));
    }

    // The held item's transform for a state, over a fixture's grip, body and model.
    private static Matrix4x4 HeldTransform(CreatureHold.ShooterState state, in MobGrip grip,
        in CreatureHold.Metrics body, CharacterRig.HeldStyle style, float worldHeight, float itemScale,
        Vector3 localPivot, float modelScale, float filledHighY) {
        // Same argument order and null as the creature branch of SlamOnBlowBack, so a transform
        // built here matches one built there for the same state.
        return CreatureHold.HeldItemTransform(in grip, in state, in body, style, worldHeight, itemScale,
            localPivot, modelScale, null, filledHighY);
    }

    // The rotation alone of a transform: its axes cut to unit length, its offset dropped.
    private static Matrix4x4 RotationOf(Matrix4x4 m) {
        // In System.Numerics the first three rows are the transformed x, y and z axes, and
        // normalising them strips any scale.
        Vector3 x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
        Vector3 y = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23));
        Vector3 z = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));
        // The translation row is zeroed and M44 set to one, leaving a pure rotation matrix.
        return new Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f);
    }

    // How far two rotations are turned apart: the widest angle, in radians, between an axis of one
    // and the same axis of the other.
    private static float Apart(Matrix4x4 a, Matrix4x4 b) {
        float widest = 0f;
        // Both inputs are reduced here, so callers can pass full transforms with scale and offset.
        a = RotationOf(a);
        b = RotationOf(b);
        for (int i = 0; i < 3; i++) {
            var u = i == 0 ? new Vector3(a.M11, a.M12, a.M13) : i == 1 ? new Vector3(a.M21, a.M22, a.M23) : new Vector3(a.M31, a.M32, a.M33);
            var v = i == 0 ? new Vector3(b.M11, b.M12, b.M13) : i == 1 ? new Vector3(b.M21, b.M22, b.M23) : new Vector3(b.M31, b.M32, b.M33);
            // The chord between the two unit axes gives the angle exactly, and stays exact near zero.
            widest = MathF.Max(widest, 2f * MathF.Asin(MathF.Min(1f, Vector3.Distance(u, v) / 2f)));
        }
        return widest;
    }

    /// <summary>The ground slam fixture's parts, shared by its creature and person runs.</summary>
    private struct BlowDriverCase {
        public CombatConfig tuning;
        public MobBlueprint print;
        public MobGrip grip;
        public CreatureHold.Metrics body;
        public ItemDefinition item;
        public ItemFrame model;
        public float itemScale;
        public CharacterRig.HeldStyle style;
        public string[] creatureChannels, personChannels;
        public List<string> summary;
    }

    // The ground slam thrown from the recovery, on a person or on the designed creature.
    private static bool SlamFromTheRecovery(bool asPerson, CombatConfig tuning, MobBlueprint print, MobGrip grip,
        CreatureHold.Metrics body, ItemDefinition item, ItemFrame model, float itemScale, CharacterRig.HeldStyle style,
        string[] creatureChannels, string[] personChannels, List<string> summary) {
        var a = new BlowDriverCase {
            tuning = tuning, print = print, grip = grip, body = body, item = item, model = model,
            itemScale = itemScale, style = style, creatureChannels = creatureChannels,
            personChannels = personChannels, summary = summary,
        };
        return SlamOnBlowBack(asPerson, ref a);
    }

    // The bare state with the clip's arm laid over it at a weight, the clip replacing the blow.
    private static CreatureHold.ShooterState ClipAlone(float weight, CreatureHold.ShooterState bare,
        float clipArm, in MobGrip grip) {
        var state = bare;
        state.Clip = new CreatureOverlay { Arms = clipArm, HasArms = true };
        state.ClipWeight = weight;
        state.ClipReplaces = true;
        // The swing turn is taken last because it is worked out from the clip fields just set.
        state.SwingTurn = CreatureHold.SwingTurnOf(in state, in grip);
        return state;
    }

    // Solid stone below y 64, air above.
    internal sealed class Floor : IVoxelSource {
        public BlockType GetBlock(int wx, int wy, int wz) {
            // Any y from 64 up is air, so a mob standing at y 64 (Fighter's default) is on the top
            // face of the stone.
            if (wy >= 64) return BlockType.Air;
            return BlockType.Stone;
        }

        /// <summary>
        /// Every position reports loaded, so nothing here waits on terrain.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    // One creature standing on a floor, swinging at a walker held in front of it (or away).
    internal sealed class Fighter {
        public readonly Mob Mob;
        public readonly Vector3 Stand;
        public readonly Vector3 Close;
        public readonly float Dt;
        public IVoxelSource World;
        public bool Away;
        public bool Hit;
        public int Ticks;
        public readonly Player Walker = new Player();
        public bool Pin = true;

        public Fighter(MobKind kind, ItemDefinition? weapon, float dt = 1f / 60f, float settle = 0.4f,
            int seed = 1, float standY = 64f, ItemDefinition? offHand = null) {
            Dt = dt;
            World = new Floor();
            Stand = new Vector3(200.5f, standY, 200.5f);
            Close = Stand + new Vector3(WorldScale.ToVoxels(1f), 0f, 0f);
            // The seeded Random makes a Fighter's run repeat for the same seed.
            Mob = new Mob(kind, Stand, 1, new Random(seed));
            if (weapon != null) {
                Mob.Outfit = new Equipment();
                Mob.Outfit.Equip(weapon);
            }
            Mob.OffHand = offHand;
            EntityManager.SetStateForChecks(Mob, MobState.Chase);
            Mob.DelayAttack(settle);
        }

        public bool Tick() {
            // With Pin set, the feet go back to Stand before every update, so the creature swings
            // in place.
            if (Pin) Mob.PlaceFeet(Stand);
            // Away puts the walker nine world units along x. Otherwise it stands at Close, one
            // unit out.
            Walker.Position = Away ? Stand + new Vector3(WorldScale.ToVoxels(9f), 0f, 0f) : Close;
            Walker.Heal(Walker.MaxHealth);
            // Hit holds only this tick's Update result and is overwritten on the next tick.
            Hit = Mob.Update(World, Dt, Walker, true);
            Ticks++;
            return Hit;
        }

        /// <summary>
        /// done is tested after each tick, so it returns true on the first tick it holds and false
        /// after most ticks without it. A most of zero or less runs no ticks.
        /// </summary>
        public bool Until(Func<Fighter, bool> done, int most) {
            for (int i = 0; i < most; i++) {
                Tick();
                if (done(this)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A positional record struct, so two wounds are equal when all five fields match.
    /// </summary>
    internal readonly record struct Wound(SwingSet Set, int Blow, int Run, SwingStyle Style, int Tick);

    private sealed class BlowRecord {
        public SwingSet Set;
        public int Blow;
        public int Run;
        public BlowPose? CommitPose;
        public BlowPose? ImpactPose;
        public BlowPose? EndedPose;
        public BlowPose? LeadStart;
        public bool Landed;
        public int StartTick;
        public int LandTick;
        public int CommitTick;
        public SwingCue EndCue;
        public SwingCue StartCue;
        /// <summary>
        /// The NaN defaults, like LeadAgeAtStart's -1, keep unset values apart from any measured
        /// one.
        /// </summary>
        public float Commit = float.NaN;
        public float Impact = float.NaN;
        public float Ended = float.NaN;
        public readonly List<float> Recover = new List<float>();
        public float LeadAgeAtStart = -1f;
    }

    private sealed class GuardFailed : Exception {
        public GuardFailed(string message) : base(message) {
        }
    }

    // Stone below y 50, water up to y 80, air above.
    private sealed class Pool : IVoxelSource {
        public BlockType GetBlock(int wx, int wy, int wz) {
            // From y 50 to 79 is water, y 80 and up is air, and anything below 50 is stone.
            if (wy >= 50) {
                if (wy >= 80) return BlockType.Air;
                return BlockType.Water;
            }
            return BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
