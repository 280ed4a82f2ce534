using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for held weapons, swings and mob shooting.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>Half the height of the hand cell, posed through its limb at the blow's frame.</summary>
    private static float mzp(SwingStyle blow, float t, ref BladeFixture a)
    {
        var frame = SwordShooter(blow, t);
        var hand = CreatureHold.LimbMatrixFor(a.joint, MobPartKind.Arm, a.grip.ArmOrder, a.grip, frame, a.body, a.body.Scale);
        return Vector3.Transform(a.handCell, hand).Y / 2f;
    }

    /// <summary>Where a weapon model's pivot, a point its units above the pivot, and a point along
    /// its axis end up when it is posed the way a character holds it, turned by the back view.</summary>
    private static (Vector3 At, Vector3 Above, Vector3 Along) BladeAt(SwingStyle blow, float t, ref BladeFixture a)
    {
        const float back = 0.8f;
        var frame = SwordShooter(blow, t);
        var held = CreatureHold.HeldItemTransform(in a.grip, in frame, in a.body, a.style,
            RangedHold.ModelHeightVoxels, a.scale, VoxelModel.Pivot, a.unitScale, null, a.units);
        // Both poses pass through the same back-view turn of 0.8 rad; the angle checks depend on
        // the two being seen from one view.
        var spun = Matrix4x4.CreateRotationY(back);
        Vector3 Carry(Vector3 point) => Vector3.Transform(Vector3.Transform(point, held), spun);

        var pivot = VoxelModel.Pivot;
        // The three points give the pivot, a point the model's units straight above it for the
        // blade's length axis, and a point 8 units along X for its flat, so the caller can compare
        // both directions against the table's spine and flat.
        return (Carry(pivot), Carry(new Vector3(pivot.X, a.units, pivot.Z)), Carry(pivot with { X = pivot.X + 8f }));
    }

    /// <summary>The blade's spine and flat directions as the swing table draws the blow at t,
    /// guarded against the floor.</summary>
    private static (Vector3 Spine, Vector3 Flat) CutAt(SwingStyle blow, float t, ref BladeFixture a)
    {
        var cue = SwingContact.LegacyCue(Archetype.Sword, SheathSlot.None, blow);
        var set = cue.Set;
        var index = cue.Blow;
        float strike = t;
        BlowPose rest = default;
        var sample = SwingContact.Sample(set, index, strike, rest,
            0f, CombatTuning.Current, new BodyContext(1f, false, false), 0);
        // The guard takes half the hand cell's posed height at the same blow and t, so the table's
        // blade is floored against the same frame the held model uses.
        var guarded = CreatureBlowSelfTest.Guarded(sample, PhysicsSelfTest.mzp(blow, t, ref a), a.lengthMetres, CombatTuning.Current.FloorClearanceMetres);
        // Counts how often the floor guard changed the pitch, so a run can show whether the guard,
        // rather than the table, shaped the poses it compared.
        if (guarded.Pitch != sample.Pitch) a.guardEngaged++;
        var world = SwingContact.BladeWorld(guarded);
        return (Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, world)),
                Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, world)));
    }

    /// <summary>The angle between two directions, in radians, with the dot product clamped so
    /// rounding never leaves Acos's domain.</summary>
    internal static float AngleBetween(Vector3 a, Vector3 b)
        => MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(a), Vector3.Normalize(b)), -1f, 1f));

    /// <summary>Whether the held blade lines up with the swing table's along both sweeps and the
    /// stab, recording the worst spine and flat angles seen.</summary>
    private static bool BladesFollowTheTable(string whose, ref BladeFixture a)
    {
        foreach (var step in new[] { SwingStyle.SweepLeft, SwingStyle.SweepRight, SwingStyle.Stab })
        {
            // Samples only the back half of each blow, from 0.5 to 1.0, where contact happens;
            // earlier wind-up frames are never compared.
            foreach (float t in new[] { 0.50f, 0.58f, 0.66f, 0.74f, 0.82f, 0.90f, 1.00f })
            {
                var (fist, guard, tip) = BladeAt(step, t, ref a);
                var (soldOn, span) = CutAt(step, t, ref a);
                float aboutCell = PhysicsSelfTest.AngleBetween(guard - fist, soldOn);
                float aboutEdge = PhysicsSelfTest.AngleBetween(tip - fist, span);

                a.worstSpine = MathF.Max(a.worstSpine, aboutCell);
                a.worstFlat = MathF.Max(a.worstFlat, aboutEdge);
                a.compared++;

                // A tolerance of 0.03 rad, about 1.7 degrees, on either axis fails the check at
                // the first offending pose, so the worst-angle fields hold the largest values seen
                // up to and including that pose, not over the whole sweep.
                if (aboutCell > 0.03f || aboutEdge > 0.03f)
                {
                    Console.WriteLine($"    {whose}'s {step} at {t:0.##}: its blade is {aboutCell:0.###} rad off " +
                        $"the table's along its length and its flat is {aboutEdge:0.###} rad off - the blade the " +
                        $"player draws is not the one the creature does");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>The greatest distance between any two of the points.</summary>
    internal static float Travel(List<Vector3> at)
    {
        var worst = 0f;
        for (int a = 0; a < at.Count; a++)
        for (int b = a + 1; b < at.Count; b++)
            worst = MathF.Max(worst, Vector3.Distance(at[a], at[b]));
        return worst;
    }

    /// <summary>Where the hand cell lands through its limb at a frame.</summary>
    private static Vector3 DrawnHand(CreatureHold.ShooterState frame, ref DrawnHandFixture a)
        => Vector3.Transform(a.handCell, CreatureHold.LimbMatrixFor(a.joint, MobPartKind.Arm, a.grip.ArmOrder, a.grip, frame, a.body, a.scale));

    internal static (int Lo, int Hi)? PaintedRows(Archetype archetype)
    {
        var sprite = new Chunk(default);
        ModelLibrary.Weapon(archetype)(sprite);
        int lo = int.MaxValue;
        int hi = int.MinValue;

        // Scans a fixed 32 by 32 by 32 grid, so filled cells outside it are never counted.
        for (int y = 0; y < 32; y++)
            for (int z = 0; z < 32; z++)
                for (int x = 0; x < 32; x++)
                    if (sprite.Get(x, y, z) != 0)
                    {
                        lo = Math.Min(lo, y);
                        hi = Math.Max(hi, y);
                    }

        // A sprite with no filled cell leaves lo above hi, which is returned as null rather than a
        // bogus range.
        return hi >= lo ? (lo, hi) : null;
    }

    /// <summary>The right arm's raise in the musket's aim pose at a recoil.</summary>
    internal static float ArmPitchAtRecoil(float recoil)
        => ShootingPose.Aim(Archetype.Musket, false, 0f, recoil).Value.ArmRight;

    /// <summary>How far the gun's muzzle sits from the fist, checked against the barrel's release
    /// length; -1 when the two disagree.</summary>
    private static float MuzzleReach(ItemDefinition gun, out float release, ref MuzzleRig a)
    {
        release = RangedHold.ReleaseUnits(gun);
        float onBlock = RangedHold.ItemScaleFor(gun) * a.size;

        var muzzle = CreatureHold.MuzzleWorld(in a.grip, in a.frame, in a.body,
            CharacterRig.HeldStyle.Ranged, release, RangedHold.ModelHeightVoxels, onBlock,
            VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(gun), a.feet);
        // The expected reach is the release length in model units times the unit scale times the
        // on-block size; a muzzle more than 0.01 voxels off that means the barrel and the shot
        // point disagree.
        float expect = release * RangedHold.ModelUnitScaleOf(gun) * onBlock;
        float reach = Vector3.Distance(muzzle, a.handWorld);
        if (MathF.Abs(reach - expect) > 0.01f)
        {
            Console.WriteLine($"    the shot leaves {reach:0.###} voxels from the fist; this barrel is {expect:0.###} long");
            return -1f;
        }

        return reach;
    }

    /// <summary>Where the musket's muzzle is, in the world, with its holder facing a given way and
    /// aiming at a given pitch.</summary>
    private static Vector3 MuzzleAt(float facing, float pitch, ref TurnRig a)
        => CreatureHold.MuzzleWorld(in a.grip,
            PhysicsSelfTest.ShooterFrame(Archetype.Musket, aiming: true, facing: facing, aimPitch: pitch, fireRecoil: 0f),
            a.body, CharacterRig.HeldStyle.Ranged, a.release, RangedHold.ModelHeightVoxels,
            a.itemScale, VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(a.gun), a.feet);

    /// <summary>The angle an aimed weapon's axis makes in the back view, and its length there.</summary>
    private static float AimedPitch(ItemDefinition weapon, CharacterRig.HeldStyle style, bool pistol, float pitch, out float span, ref AimRig a)
    {
        float unitScale = RangedHold.ModelUnitScaleOf(weapon);
        float onBlock = RangedHold.ItemScaleFor(weapon) * a.size;
        // Height is in model units: the fixed voxel height divided by the unit scale, so a weapon
        // with unit scale 2 and a model height of 32 voxels yields a top point 16 units above the
        // pivot.
        float height = RangedHold.ModelHeightVoxels / unitScale;
        var which = PhysicsSelfTest.ShooterFrame(weapon.Archetype, aiming: true, facing: 0.7f, aimPitch: pitch, fireRecoil: 0f, pistol: pistol);
        var held = CreatureHold.HeldItemTransform(in a.grip, in which, in a.body, style,
            RangedHold.ModelHeightVoxels, onBlock, VoxelModel.Pivot, unitScale, null, 0f);
        var axis = Vector3.Transform(VoxelModel.Pivot, held);

        // Only the pivot-to-top vector is turned by the back view, as a direction, so the result's
        // length is the axis length and Atan2 gives its angle in that view's X-Y plane.
        var direction = Vector3.TransformNormal(Vector3.Transform(new Vector3(VoxelModel.Pivot.X, height, VoxelModel.Pivot.Z), held) - axis, a.back);
        span = direction.Length();
        return MathF.Atan2(direction.Y, direction.X);
    }

    private static Vector3 ReleaseAt(float fireRecoil, ref BowRig a)
    {
        var which = PhysicsSelfTest.ShooterFrame(Archetype.Bow, aiming: true, facing: 0.4f, aimPitch: 0f, fireRecoil: fireRecoil);
        return CreatureHold.MuzzleWorld(in a.grip, which, a.body, CharacterRig.HeldStyle.Bow,
            RangedHold.ReleaseUnits(a.bow), a.height, a.itemScale, VoxelModel.Pivot, a.unitScale, a.feet);
    }

    /// <summary>The bow hand in world space, at the same facing and recoil.</summary>
    private static Vector3 DrawHandAt(float fireRecoil, ref BowRig a)
    {
        var which = PhysicsSelfTest.ShooterFrame(Archetype.Bow, aiming: true, facing: 0.4f, aimPitch: 0f, fireRecoil: fireRecoil);
        return PhysicsSelfTest.IntoWorld(CreatureHold.WeaponHand(in a.grip, which, a.body), 0.4f, a.feet);
    }

    /// <summary>Where a carried weapon's pivot and top sit while its holder walks, turned to the
    /// holder's facing, and where the gripping hand is.</summary>
    private static (Vector3 Bottom, Vector3 Tip, Vector3 Hand) nae(Archetype archetype, float walkPhase, ref cqk a)
    {
        var gun = ItemDefinition.NewWeapon(archetype);
        float unitScale = RangedHold.ModelUnitScaleOf(gun);
        float onBlock = RangedHold.ItemScaleFor(gun) * a.swingerSize;
        float height = RangedHold.ModelHeightVoxels / unitScale;
        var which = PhysicsSelfTest.ShooterFrame(archetype, aiming: false, facing: 1.3f, aimPitch: 0f, fireRecoil: 0f, walkPhase: walkPhase, walkIntensity: 1f);
        var held = CreatureHold.HeldItemTransform(in a.swingerGrip, in which, in a.swingerBody,
            SceneRenderer.CarryStyleFor(gun, false, false), RangedHold.ModelHeightVoxels, onBlock, VoxelModel.Pivot, unitScale, null, 0f);
        // The turn uses the same 1.3 rad facing as the frame, putting pivot and tip into the
        // holder's facing, while the hand comes back from WeaponHand without that turn.
        var turn = Matrix4x4.CreateRotationY(1.3f);
        return (Vector3.Transform(Vector3.Transform(VoxelModel.Pivot, held), turn),
                Vector3.Transform(Vector3.Transform(new Vector3(VoxelModel.Pivot.X, height, VoxelModel.Pivot.Z), held), turn),
                CreatureHold.WeaponHand(in a.swingerGrip, which, a.swingerBody));
    }

    /// <summary>How far off vertical the carried weapon's axis tilts at a walk phase.</summary>
    private static float naf(Archetype archetype, float walkPhase, ref cqk a)
    {
        var (bottom, tip, _) = PhysicsSelfTest.nae(archetype, walkPhase, ref a);
        // Clamping the Y of the normalised axis keeps rounding from pushing Acos outside its
        // domain; 0 means the weapon stands upright.
        return MathF.Acos(Math.Clamp(Vector3.Normalize(tip - bottom).Y, -1f, 1f));
    }

    /// <summary>Where a drawn gun's muzzle is, in the world, for a creature frame.</summary>
    private static Vector3 nag(in SceneRenderer.CreatureFrame frame, ref cqm a)
        => CreatureHold.MuzzleWorld(in a.grip, frame.State, a.body, CharacterRig.HeldStyle.Ranged,
            RangedHold.ReleaseUnits(a.gun), RangedHold.ModelHeightVoxels,
            RangedHold.ItemScaleFor(a.gun) * CreatureHold.WeaponSizeFor(a.print), VoxelModel.Pivot,
            RangedHold.ModelUnitScaleOf(a.gun), frame.Position);

    /// <summary>Whether a musket-armed mob fires within 240 ticks, giving the muzzle the renderer
    /// places and where the shot began.</summary>
    private static bool nah(MobBlueprint print, out Vector3 muzzle, out Vector3 started, ref cqn a)
    {
        muzzle = started = Vector3.Zero;
        // Overrides the blueprint so the mob carries a musket, fires at up to 30 m and notices the
        // player at 40 m; the mob starts 14 m away, inside both.
        print.RangedWeapon = "musket";
        print.RangedRangeMetres = 30f;
        print.AggroRangeMetres = 40f;
        print.RangedInterval = 1f;

        var manager = new EntityManager(a.world, a.items, 9);
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        var kind = MobKind.FromBlueprint(print);
        var shooter = new Mob(kind, new Vector3(14f, 120f, 0f), 1, new Random(3));
        manager.ApplyDesign(shooter, print);
        manager.AddMobForChecks(shooter);
        EntityManager.SetStateForChecks(shooter, MobState.Chase);

        var body = CreatureHold.MeasureBody(print);
        var grip = MobArms.WeaponGrip(print);
        Vector3 renderedMuzzle = Vector3.Zero;
        // The locator records the last muzzle it computed so the check can compare the renderer's
        // muzzle against where the first projectile actually starts.
        manager.MuzzleLocator = m =>
        {
            var weapon = m.Outfit?.MainHand;
            // Returns null when the mob has no main-hand weapon or the blueprint gives no weapon
            // grip, so no muzzle is reported for it.
            if (weapon == null || !grip.HasValue) return null;
            var frame = new CreatureHold.ShooterState(
                Facing: m.Facing, Scale: m.VisualScale, WalkPhase: m.WalkPhase,
                WalkIntensity: m.WalkIntensity, Aiming: m.Aiming,
                Held: weapon.Archetype, Pistol: false,
                AimPitch: m.AimPitch, FireRecoil: m.FireRecoil, ThrowProgress: m.ThrowProgress,
                Clip: default, ClipWeight: 0f, ClipReplaces: false, Swinging: false, SwingProgress: 0f,
                SwingStyle: default, OffHand: null, ReloadProgress: m.ReloadProgress);
            renderedMuzzle = CreatureHold.MuzzleWorld(
                grip.Value, in frame, in body,
                SceneRenderer.CarryStyleFor(weapon, m.Aiming, false),
                RangedHold.ReleaseUnits(weapon), RangedHold.ModelHeightVoxels,
                RangedHold.ItemScaleFor(weapon) * CreatureHold.WeaponSizeFor(print),
                VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(weapon),
                m.Feet);
            return renderedMuzzle;
        };

        Projectile? first = null;
        // Runs at most 240 ticks of 1/60 s, four seconds, and stops at the first projectile this
        // shooter owns.
        for (int i = 0; i < 240 && first == null; i++)
        {
            manager.Update(1f / 60f, player);
            first = manager.Projectiles.FirstOrDefault(p => p.Shooter == shooter);
        }

        // A mob that never fires leaves both outputs at zero and reports false.
        if (first == null) return false;

        muzzle = renderedMuzzle;
        started = first.Position;
        return true;
    }

    /// <summary>The weapon size of a 1.8 m hanging-arm creature.</summary>
    internal static float PersonWeaponScale()
        => CreatureHold.WeaponSizeFor(HangingArmCreature(1.8f));

    /// <summary>How far an aimed musket's muzzle sits from the gripping hand of a hanging-arm
    /// creature of the given height.</summary>
    internal static float BarrelReach(float heightMetres)
    {
        var mobby = HangingArmCreature(heightMetres);
        var body = CreatureHold.MeasureBody(mobby);
        var grip = MobArms.WeaponGrip(mobby)!.Value;
        var weapon = ItemDefinition.NewWeapon(Archetype.Musket);
        var onBlock = RangedHold.ItemScaleFor(weapon) * CreatureHold.WeaponSizeFor(mobby);

        var frame = PhysicsSelfTest.ShooterFrame(Archetype.Musket, aiming: true, facing: 0.7f);
        var feet = new Vector3(5f, 60f, -3f);
        var at = CreatureHold.MuzzleWorld(
            in grip, in frame, in body, SceneRenderer.CarryStyleFor(weapon, true, false),
            RangedHold.ReleaseUnits(weapon), RangedHold.ModelHeightVoxels, onBlock,
            VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(weapon), feet);
        // The hand is moved into the world with the same 0.7 facing and feet as the muzzle, so the
        // distance compares both in one frame.
        var hand = PhysicsSelfTest.IntoWorld(CreatureHold.WeaponHand(in grip, in frame, in body), 0.7f, feet);

        return Vector3.Distance(at, hand);
    }

    /// <summary>Whether a cell holds that point.</summary>
    internal static bool nak(Vector3 at, int x, int y, int z)
        => x == (int)MathF.Floor(at.X) && y == (int)MathF.Floor(at.Y) && z == (int)MathF.Floor(at.Z);

    private static void Report(string what, bool right, ref StandOffState a)
    {
        // One wrong result leaves the overall flag false for good, while every line is still
        // logged with its verdict.
        a.ok &= right;
        a.lines.Add(what + (right ? "" : " - WRONG"));
    }

    /// <summary>The horizontal distance from a mob's feet to a point.</summary>
    internal static float GapTo(Mob mob, Vector3 feet)
        => Vector2.Distance(new Vector2(mob.Feet.X, mob.Feet.Z), new Vector2(feet.X, feet.Z));

    /// <summary>How far a chasing mob closes on the player over 360 ticks, and whether it ever
    /// winds up a shot.</summary>
    private static (float Closed, bool Fired) CloseIn(Archetype weapon, bool lined, [Optional, DefaultParameterValue(false)] bool reloading, ref StandOffState a)
    {
        var kind = MobKind.FromBlueprint(new MobBlueprint
        {
            Id = "probe", Name = "Probe", IsNpc = true, Hostile = true, Aggressive = true,
            DamagePoints = 5f, AggroRangeMetres = 40f,
        });
        var mob = new Mob(kind, new Vector3(10.5f, 65f, 0.5f), 1, new Random(5));
        var gear = new Equipment();
        gear.Equip(ItemDefinition.NewWeapon(weapon));
        mob.Outfit = gear;
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        // Distance is measured on the ground plane only, so height changes while chasing don't
        // count as closing in.
        float began = PhysicsSelfTest.GapTo(mob, player.Position);
        bool fired = false;
        for (int i = 0; i < 360; i++)
        {
            // These are reapplied every tick so the mob's own update cannot clear the line-of-fire
            // flag or finish the reload during the run.
            mob.ShotLined = lined;
            if (reloading) mob.ReloadProgress = 0.5f; // a musket reloading
            // Healing to full each tick keeps the player alive so the whole 360 ticks, six
            // seconds, are simulated.
            player.Heal(player.MaxHealth);
            mob.Update(a.ground, 1f / 60f, player, true);
            // Firing is taken as entering Windup on any tick, not as a projectile being spawned.
            fired |= mob.State == MobState.Windup;
        }
        return (began - PhysicsSelfTest.GapTo(mob, player.Position), fired);
    }

    private static void nao(string what, bool right, ref cqv a)
    {
        // Same rule as the other recorder: a failure sticks, and each line is kept.
        a.ok &= right;
        a.lines.Add(what + (right ? "" : " - WRONG"));
    }

    /// <summary>A still musket frame at a swing progress, with the probe's gun drawn.</summary>
    private static CreatureHold.ShooterState nap(float progress, [Optional, DefaultParameterValue(false)] bool pistol, ref cqv a)
        => new(0f, 1f, 0f, 0f, false, Archetype.Musket, pistol, 0f, 0f, 0f,
            default, 0f, false, false, 0f, SwingStyle.Stab, null,
            progress, a.gun, 0f, default, 1f, 0, 0f);

    // The locals each split check hands to its pieces above, one struct a check.

    /// <summary>The held-blade check's creature, its sword as drawn, and the worst angles seen.</summary>
    internal struct BladeFixture
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public Vector3 joint;
        public Vector3 handCell;
        public float scale;
        public float unitScale;
        public float units;
        public float lengthMetres;
        public CharacterRig.HeldStyle style;
        public float guardEngaged;
        public int compared;
        public float worstSpine;
        public float worstFlat;
    }

    /// <summary>The clip-fade check's creature and its hand cell.</summary>
    internal struct DrawnHandFixture
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public Vector3 joint;
        public Vector3 handCell;
        public float scale;
    }

    /// <summary>The barrel-length check's creature, its aimed frame and fist in the world.</summary>
    internal struct MuzzleRig
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public Vector3 feet;
        public CreatureHold.ShooterState frame;
        public Vector3 handWorld;
        public float size;
    }

    /// <summary>The turning-muzzle check's creature and gun.</summary>
    internal struct TurnRig
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public Vector3 feet;
        public ItemDefinition gun;
        public float itemScale;
        public float release;
    }

    /// <summary>The aim-follow check's creature and back view.</summary>
    internal struct AimRig
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public Matrix4x4 back;
        public float size;
    }

    /// <summary>The bow-middle check's creature and bow.</summary>
    internal struct BowRig
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public ItemDefinition bow;
        public Vector3 feet;
        public float height;
        public float itemScale;
        public float unitScale;
    }

    /// <summary>The stand-off check's ground and its running verdict.</summary>
    internal struct StandOffState
    {
        public IVoxelSource ground;
        public List<string> lines;
        public bool ok;
    }

    /// <summary>The carried-weapon check's swinger.</summary>
    internal struct cqk
    {
        public CreatureHold.Metrics swingerBody;
        public MobGrip swingerGrip;
        public float swingerSize;
    }

    /// <summary>The drawn-gun check's creature and gun.</summary>
    internal struct cqm
    {
        public CreatureHold.Metrics body;
        public MobGrip grip;
        public ItemDefinition gun;
        public MobBlueprint print;
    }

    /// <summary>The muzzle-fire check's library and ground.</summary>
    internal struct cqn
    {
        public ItemDatabase items;
        public VoxelWorld world;
    }

    /// <summary>The still-musket check's gun as drawn and its running verdict.</summary>
    internal struct cqv
    {
        public CreatureHold.DrawnWeapon gun;
        public List<string> lines;
        public bool ok;
    }
}
