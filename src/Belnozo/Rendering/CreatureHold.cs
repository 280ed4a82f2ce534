using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// How a printed creature stands, walks and holds what it carries: the pose of each limb at its
/// joint, the trunk's turn and bow, and where a held item sits in the hand - one law for the game's
/// draw, the sheets and the checks. Model space is the print's chunk volume: X runs forward (the
/// canvas's slices), Y up, Z across; a limb swings forward about Z and turns about Y, as
/// <see cref="SwingContact.ArmDirection"/> reads an arm.
/// </summary>
public static class CreatureHold
{
    // How far a limb swings each way at a full stride, in radians.
    private const float LegReach = 0.55f;
    private const float ArmReach = 0.45f;

    // How far a brawler's finisher swings its fists up, over the head.
    private const float FistsOverhead = 2.6f;

    // The carry: how far forward an arm holding something rests.
    private const float CarryArm = 0.3f;

    // The rest pose's blade pitch before the tuning's rest pitch is added.
    private const float RestPitchBase = -0.85f;

    /// <summary>The body's measure: its height in the world and in model units, the scale between, and the pivot it is drawn about.</summary>
    public readonly record struct Metrics(float WorldHeight, int UnitsTall, float Scale, Vector3 Pivot);

    /// <summary>
    /// A weapon drawn as a model in a creature's hand: the model's height, pivot and unit scale, the
    /// scale it is held at, where along it a shot leaves, and the size the creature holds it at.
    /// </summary>
    public readonly record struct DrawnWeapon(float WorldHeight, Vector3 Pivot, float UnitScale, float Scale, float ReleaseUnits, float SizeFor);

    /// <summary>One limb's pose: its forward swing, its turn, and how far a floating limb is carried off its joint.</summary>
    public readonly record struct LimbPose(float Swing, float Yaw, Vector3 FloatBy);

    /// <summary>What the arms do when no blow is thrown: the carry, how far an aim is in, the stride, and the arm's angle at the aim.</summary>
    public readonly record struct Stance(bool Carrying, float Aim, float Stride, float AimArm = MathF.PI * 0.5f);

    /// <summary>
    /// One creature's frame: its heading and size, the walk, what it aims, throws, swings and
    /// reloads, the clip folded over it, what it holds, its swing's cue and the body's turn.
    /// </summary>
    public record struct ShooterState(
        float Facing, float Scale, float WalkPhase, float WalkIntensity,
        bool Aiming, Archetype? Held, bool Pistol, float AimPitch, float FireRecoil, float ThrowProgress,
        CreatureOverlay Clip, float ClipWeight, bool ClipReplaces,
        bool Swinging, float SwingProgress, SwingStyle SwingStyle,
        Archetype? OffHand, float ReloadProgress,
        DrawnWeapon? Weapon = null, float SwingTurn = 0f, SwingCue Cue = default, float AimBlend = 1f,
        int Fists = 0, float AllFours = 0f)
    {
        /// <summary>The scale the body is drawn at.</summary>
        public readonly float VisualScale => Scale;
    }

    // ------------------------------------------------------------------ the print

    /// <summary>The centre of a canvas cell in model units: the slice runs forward, the column across.</summary>
    public static Vector3 CellCentre(int x, int y, int s) => new(s + 0.5f, y + 0.5f, x + 0.5f);

    /// <summary>The body's measure off its print: its height in the world, the rows its cells reach, and the pivot of its chunk volume.</summary>
    public static Metrics MeasureBody(MobBlueprint print)
    {
        var (cx, _, cz) = MobDesign.ModelChunks(print.Detail);
        int tall = print.Cells.Count == 0 ? 1 : Math.Max(1, print.Cells.Max(c => c.Y) + 1);
        float height = WorldScale.ToVoxels(print.HeightMetres);
        return new Metrics(height, tall, height / tall, new Vector3(cx * Chunk.Size / 2f, 0f, cz * Chunk.Size / 2f));
    }

    /// <summary>How large a creature holds a weapon: growing with its height against a person's, but slower (an ogre's gun stays a gun), within bounds - about three times a person's at the most.</summary>
    public static float WeaponSizeFor(MobBlueprint print) => WeaponSizeFor(print.HeightMetres);

    public static float WeaponSizeFor(float heightMetres) => Math.Clamp(MathF.Sqrt(heightMetres / MobKind.PersonHeightMetres), 0.5f, 2.9f);

    /// <summary>How high a floating limb hangs: its lowest point above the feet, in model units; nothing for a limb that is joined on.</summary>
    public static float HangOf(IReadOnlyList<MobPart> parts, int index)
    {
        var part = parts[index];
        if (part.Cells.Count == 0 || !MobParts.Floats(parts, index)) return 0f;
        return MathF.Max(1f, part.Cells.Min(c => c.Y));
    }

    /// <summary>Where the hips meet: the middle of the legs' joints, or none without legs.</summary>
    public static Vector3? HipOf(IEnumerable<Vector3> legJoints)
    {
        var joints = legJoints.ToList();
        if (joints.Count == 0) return null;
        var sum = Vector3.Zero;
        foreach (var joint in joints) sum += joint;
        return sum / joints.Count;
    }

    /// <summary>The shoulder of the arm that holds the weapon.</summary>
    public static Vector3 JointOf(in MobGrip grip) => CellCentre(grip.ArmPivotX, grip.ArmPivotY, grip.HandS);

    /// <summary>The hand cell that holds the weapon.</summary>
    public static Vector3 HandOf(in MobGrip grip) => CellCentre(grip.HandX, grip.HandY, grip.HandS);

    /// <summary>Which side the weapon hand is on: +1 or -1 across the canvas's middle.</summary>
    public static float WeaponSide(in MobGrip grip) => grip.HandX >= 32 ? 1f : -1f;

    // ------------------------------------------------------------------ the walk

    /// <summary>
    /// A limb's swing on the walk: legs one way, arms the other, odd orders half a cycle behind the
    /// even, <paramref name="lag"/> cycles later still and <paramref name="reach"/> radians at a full stride.
    /// </summary>
    public static float WalkSwing(MobPartKind kind, int order, float phase, float stride, float lag = 0f, float? reach = null)
    {
        float offset = (order % 2 == 0 ? 0f : MathF.PI) + (kind == MobPartKind.Arm ? MathF.PI : 0f) + lag * MathF.Tau;
        float amplitude = reach ?? (kind == MobPartKind.Arm ? ArmReach : LegReach);
        return MathF.Sin(phase + offset) * amplitude * stride;
    }

    /// <summary>How much of a stride the limbs take: the walk. An aim holds the arms, never the legs.</summary>
    public static float StrideOf(in ShooterState state) => Math.Clamp(state.WalkIntensity, 0f, 1f);

    /// <summary>The weapon arm's swing and turn at the aim: the player's own shooting pose, or straight ahead where it has none.</summary>
    public static (float Swing, float Yaw) AimArmOf(in ShooterState state, float side)
    {
        if (state.Held is { } held && ShootingPose.Aim(held, state.Pistol, state.AimPitch, state.FireRecoil) is { } aim)
            return (aim.ArmRight, side * aim.ArmYawRight);
        return (MathF.PI * 0.5f + state.AimPitch - state.FireRecoil * 0.3f, 0f);
    }

    /// <summary>How far a four-footed walker is down on its hands: the walk's share, none while it swings or aims, less what a clip takes.</summary>
    public static float AllFoursShare(bool allFours, float walkIntensity, bool blowing, bool aiming, float replaced)
    {
        if (!allFours || blowing || aiming) return 0f;
        return Math.Clamp(walkIntensity, 0f, 1f) * (1f - Math.Clamp(replaced, 0f, 1f));
    }

    /// <summary>What the arms do away from a blow.</summary>
    public static Stance StanceOf(in ShooterState state) =>
        new(state.Held is not null, state.Aiming ? Math.Clamp(state.AimBlend, 0f, 1f) : 0f, StrideOf(in state), AimArmOf(in state, 1f).Swing);

    /// <summary>An arm's swing in a stance: the walk, and for the weapon arm the carry, raised toward the aim.</summary>
    public static float ArmAngle(in Stance stance, bool weaponArm, float walk)
    {
        if (!weaponArm) return walk;
        float carry = stance.Carrying ? CarryArm + walk : walk;
        return float.Lerp(carry, stance.AimArm, stance.Aim);
    }

    /// <summary>How much of the arms a clip that replaces the pose takes.</summary>
    public static float ArmTaken(in ShooterState state) =>
        state.ClipReplaces && (state.Clip.HasArms || state.Clip.HasArmsBoth) ? Math.Clamp(state.ClipWeight, 0f, 1f) : 0f;

    // ------------------------------------------------------------------ blows

    /// <summary>
    /// The weapon arm's pose away from a blow, as a blow pose: the arm on its walk, the blade at the
    /// tuning's rest pitch (an axe's steeper), its own pitch riding the walk.
    /// </summary>
    private static BlowPose RestOf(in ShooterState state, float walk)
    {
        var config = CombatTuning.Current;
        float rest = config.RestWeaponPitchDegrees
            + (state.Held is { } held && CharacterRig.RestStyleFor(held) == CharacterRig.HeldStyle.AxeRest ? config.AxeRestPitchDegrees : 0f);
        return new BlowPose(walk, 0f, walk + RestPitchBase + rest * (MathF.PI / 180f),
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, false, 0f, 0f, 0f);
    }

    /// <summary>
    /// The pose of the blow the creature is throwing, sampled from its cue over its rest and folded
    /// as a creature's blows are; null while it swings nothing.
    /// </summary>
    public static BlowPose? FightingOf(in ShooterState state, float walk, bool oneHand)
    {
        if (!state.Swinging || state.Held is null) return null;
        var tuning = CombatTuning.Current;
        var rest = RestOf(in state, walk);
        var cue = state.Cue;
        var body = new BodyContext(StrideOf(in state), cue.Aloft, false, cue.Air);
        var pose = SwingContact.Sample(cue.Set, cue.Blow, state.SwingProgress, in rest, 0f, tuning, in body, cue.ChainLength);
        return oneHand ? SwingContact.Folded(in pose) : pose;
    }

    /// <summary>The weapon arm's pose for the frame: the blow while one is thrown, the rest otherwise.</summary>
    public static BlowPose BlowOf(in ShooterState state, float walk, CharacterRig.HeldStyle style, bool offHand)
    {
        if (!offHand && FightingOf(in state, walk, !CharacterRig.IsTwoHand(style)) is { } fighting)
        {
            // A clip that replaces the arm takes the blow's line with it, by its weight.
            float taken = ArmTaken(in state);
            return taken > 0f ? SwingContact.Blend(in fighting, RestOf(in state, walk), taken) : fighting;
        }
        return RestOf(in state, walk);
    }

    /// <summary>
    /// How far the body turns with the blow: the folded blow's own turn, given back by the weight of
    /// a clip that replaces the pose.
    /// </summary>
    public static float SwingTurnOf(in ShooterState state, in MobGrip grip)
    {
        float walk = WalkSwing(MobPartKind.Arm, grip.ArmOrder, state.WalkPhase, StrideOf(in state));
        if (FightingOf(in state, walk, true) is not { } pose) return 0f;
        float taken = state.ClipReplaces ? Math.Clamp(state.ClipWeight, 0f, 1f) : 0f;
        return pose.Turn * (1f - taken);
    }

    /// <summary>The heading the body is drawn on: the facing less the turn the blow has already put in it.</summary>
    public static float DrawnFacing(in ShooterState state) => state.Facing - state.SwingTurn;

    // ------------------------------------------------------------------ the trunk

    /// <summary>The trunk's own turn and bow beyond its heading: a blow's twist and bend, a four-footed walker's lean, or a clip's pitch.</summary>
    public static (float Yaw, float Pitch) TrunkTurn(in ShooterState state, MobGrip? grip, AllFoursGait? fours = null)
    {
        if (grip is { } held && state.Fists == 0)
        {
            float walk = WalkSwing(MobPartKind.Arm, held.ArmOrder, state.WalkPhase, StrideOf(in state));
            if (FightingOf(in state, walk, true) is { } pose)
            {
                float kept = 1f - ArmTaken(in state);
                return (pose.Twist * kept, -pose.Bend * kept);
            }
        }
        // At the aim the trunk turns and bows into the shot as the player's does.
        if (state.Aiming && grip is { } aimer && state.Held is { } aimed
            && ShootingPose.Aim(aimed, state.Pistol, state.AimPitch, state.FireRecoil) is { } aim
            && (aim.TorsoYaw != 0f || aim.BodyPitch != 0f))
            return (WeaponSide(in aimer) * aim.TorsoYaw, aim.BodyPitch);
        if (fours is not null && state.AllFours > 0f) return (0f, fours.PitchAt(state.AllFours));
        var overlay = state.Clip;
        if (overlay.HasPitch && state.ClipWeight > 0f) return (0f, overlay.Pitch * state.ClipWeight);
        return (0f, 0f);
    }

    /// <summary>Where the trunk bows about: a four-footed walker's hips while it is down, else the hips, else none (the feet).</summary>
    public static Vector3? BowAbout(in ShooterState state, Vector3? hip, AllFoursGait? fours) =>
        fours is not null && state.AllFours > 0f ? fours.Hip : hip;

    /// <summary>
    /// The trunk's matrix: taken to its pivot, bowed and turned about <paramref name="bowAbout"/>
    /// (the feet when none), scaled, and turned to its heading.
    /// </summary>
    public static Matrix4x4 TrunkMatrix(Vector3 pivot, Vector3? bowAbout, float yaw, float pitch, float scale, float facing = 0f)
    {
        var around = bowAbout is { } b ? b - pivot : Vector3.Zero;
        return Matrix4x4.CreateTranslation(-pivot)
            * Matrix4x4.CreateTranslation(-around)
            * Matrix4x4.CreateRotationZ(pitch)
            * Matrix4x4.CreateRotationY(yaw)
            * Matrix4x4.CreateTranslation(around)
            * Matrix4x4.CreateScale(scale)
            * Matrix4x4.CreateRotationY(-facing);
    }

    // ------------------------------------------------------------------ the limbs

    /// <summary>
    /// One limb's pose: a leg on its walk; the weapon arm in its blow, its aim, its throw or its
    /// carry; a fist in its punch; any other arm on its walk - each taken toward a clip's keys by the
    /// clip's weight, and a floating limb bobbed by its hang.
    /// </summary>
    public static LimbPose PoseLimb(MobPartKind kind, int order, MobGrip? grip, in ShooterState state,
        MobGrip? other = null, Metrics? body = null, bool offHand = false, float hang = 0f)
    {
        float stride = StrideOf(in state);
        float walk = WalkSwing(kind, order, state.WalkPhase, stride);
        float swing = walk, yaw = 0f, punch = 0f, slam = 0f;
        var overlay = state.Clip;
        float fold = Math.Clamp(state.ClipWeight, 0f, 1f);
        if (kind == MobPartKind.Leg)
        {
            if (overlay.HasLegs) swing = Fold(swing, overlay.Legs * (order % 2 == 0 ? 1f : -1f), fold, state.ClipReplaces);
        }
        else if (kind == MobPartKind.Arm)
        {
            bool weaponArm = grip is { } g && g.ArmOrder == order && state.Held is not null;
            bool offArm = other is { } o && o.ArmOrder == order && state.OffHand is not null;
            if (weaponArm)
            {
                if (state.Aiming)
                {
                    // The player's own aim, its turn given up to a clip that takes the arm.
                    (swing, yaw) = AimArmOf(in state, WeaponSide(grip!.Value));
                    yaw *= 1f - ArmTaken(in state);
                }
                else if (state.ThrowProgress > 0f)
                {
                    swing = float.Lerp(MathF.PI * 0.9f, MathF.PI * 0.35f, Math.Clamp(state.ThrowProgress, 0f, 1f));
                }
                else if (state.ReloadProgress > 0f)
                {
                    // The player's own reload, taken over the walk by its weight.
                    var reload = ShootingPose.Reload(state.Pistol, state.ReloadProgress);
                    swing = float.Lerp(walk, reload.ArmRight, reload.Weight);
                    yaw = WeaponSide(grip!.Value) * reload.ArmYawRight;
                }
                else
                {
                    var pose = BlowOf(in state, walk, CharacterRig.HeldStyle.Standard, false);
                    swing = pose.A;
                    yaw = pose.Yw - state.SwingTurn;
                }
            }
            else if (state.ReloadProgress > 0f && state.Held is not null && other is { } loader && loader.ArmOrder == order)
            {
                // The other hand works the reload as the player's does.
                var reload = ShootingPose.Reload(state.Pistol, state.ReloadProgress);
                swing = float.Lerp(walk, reload.ArmLeft, reload.Weight);
                yaw = (grip is { } held ? WeaponSide(in held) : -WeaponSide(in loader)) * reload.ArmYawLeft;
            }
            else if (offArm || offHand)
            {
                swing = CarryArm + walk * 0.5f;
            }
            else if (state.Fists > 0 && state.Swinging)
            {
                var set = state.Cue.Set;
                int blow = state.Cue.Blow;
                float progress = Math.Clamp(state.SwingProgress, 0f, 1f);
                float wind = MathF.Max(0.001f, SwingContact.WindFraction(set, blow));
                float impact = MathF.Max(wind + 0.001f, SwingContact.ImpactFraction(set, blow));
                if (state.Cue.ChainLength > 1 && blow == SwingContact.BlowCount(set) - 1)
                {
                    // The finisher: both fists swung up over the head by the wind-up, then brought
                    // straight down onto the ground by the impact.
                    swing = progress <= wind ? float.Lerp(walk, FistsOverhead, progress / wind)
                        : progress <= impact ? float.Lerp(FistsOverhead, 0f, (progress - wind) / (impact - wind)) : 0f;
                    slam = progress <= wind ? 0f : progress <= impact ? (progress - wind) / (impact - wind) : 1f;
                }
                else if ((order % 2) == (blow % 2))
                {
                    // Fists take turns: the arm whose turn it is punches out in front, fully out at the impact, and back.
                    punch = progress <= impact ? progress / impact : 1f - (progress - impact) / (1f - impact);
                    swing = float.Lerp(walk, MathF.PI * 0.5f, punch);
                }
                else swing = walk * 0.5f;
            }
            if (overlay.HasArms) swing = Fold(swing, overlay.Arms * (order % 2 == 0 ? 1f : -1f), fold, state.ClipReplaces);
            if (overlay.HasArmsBoth) swing = Fold(swing, overlay.ArmsBoth, fold, state.ClipReplaces);
        }
        // A floating limb bobs below its joint as the body walks, half a cycle off the walk.
        var floatBy = hang > 0f
            ? new Vector3(0f, -hang * 0.08f * stride * (1f - MathF.Cos(state.WalkPhase + order * MathF.PI)), 0f)
            : Vector3.Zero;
        // A floating fist's punch carries it out in front by half the body's height; the finisher's slam sets it on the ground.
        if (hang > 0f && body is { } built) floatBy.X += punch * 0.5f * built.WorldHeight * state.VisualScale;
        if (hang > 0f) floatBy.Y -= slam * hang;
        if (hang > 0f && overlay.HasFistOut) floatBy.X += overlay.FistOut * fold * hang;
        // A clip's drop lowers a floating fist by its hang, and by the bob's depth, to the ground; an attached arm stays on its shoulder.
        if (hang > 0f && overlay.HasArmDrop) floatBy.Y -= overlay.ArmDrop * fold * (hang + PoseOverlay.BobVoxels(in overlay, 1f));
        return new LimbPose(swing, yaw, floatBy);
    }

    // A clip's key taken over a pose: in place of it by the weight when the clip replaces, on top of it when it adds.
    private static float Fold(float pose, float key, float weight, bool replaces) =>
        replaces ? float.Lerp(pose, key, weight) : pose + key * weight;

    /// <summary>A limb's matrix from its swing, turn and float: turned at its joint, then carried by the body.</summary>
    public static Matrix4x4 LimbMatrix(Vector3 joint, float swing, float facing, in Metrics body, float scale, Vector3 floatBy, float yaw) =>
        Matrix4x4.CreateTranslation(-joint)
        * Matrix4x4.CreateRotationZ(swing)
        * Matrix4x4.CreateRotationY(yaw)
        * Matrix4x4.CreateTranslation(joint)
        * TrunkMatrix(body.Pivot, null, 0f, 0f, scale, facing)
        * Matrix4x4.CreateTranslation(floatBy);

    /// <summary>
    /// The whole pose of one limb as the game draws it: posed at its joint, and for an arm carried by
    /// the trunk's turn and bow; a four-footed walker's arms reach for the ground as it leans.
    /// </summary>
    public static Matrix4x4 LimbMatrixFor(Vector3 joint, MobPartKind kind, int order, MobGrip? grip, in ShooterState state,
        in Metrics body, float scale, MobGrip? offGrip = null, float hang = 0f, Vector3? bowAbout = null, AllFoursGait? fours = null)
    {
        var pose = PoseLimb(kind, order, grip, in state, offGrip, body, false, hang);
        float swing = pose.Swing;
        if (kind == MobPartKind.Arm && fours is not null && state.AllFours > 0f && fours.ArmOf(order) is { } arm)
            swing = fours.ArmSwingAt(in arm, state.WalkPhase, StrideOf(in state), state.AllFours);
        float facing = DrawnFacing(in state);
        var limb = Matrix4x4.CreateTranslation(-joint)
            * Matrix4x4.CreateRotationZ(swing)
            * Matrix4x4.CreateRotationY(pose.Yaw)
            * Matrix4x4.CreateTranslation(joint);
        if (kind == MobPartKind.Leg)
            return limb * TrunkMatrix(body.Pivot, null, 0f, 0f, scale, facing) * Matrix4x4.CreateTranslation(pose.FloatBy);
        // The weapon arm in a blow or at the aim is the table's or the aim's own direction on the turned body: the trunk's twist and bow do not carry it.
        bool blowArm = grip is { } g && g.ArmOrder == order && state.Held is not null && (state.Swinging && state.Fists == 0 || state.Aiming);
        var (trunkYaw, trunkPitch) = blowArm ? (0f, 0f) : TrunkTurn(in state, grip, fours);
        return limb * TrunkMatrix(body.Pivot, bowAbout, trunkYaw, trunkPitch, scale, facing) * Matrix4x4.CreateTranslation(pose.FloatBy);
    }

    /// <summary>A point on a limb carried by its swing and turn, relative to the feet, before the heading.</summary>
    public static Vector3 PointOnLimb(Vector3 point, Vector3 joint, float swing, in Metrics body, float scale, float yaw) =>
        Vector3.Transform(point, LimbMatrix(joint, swing, 0f, in body, scale, Vector3.Zero, yaw));

    /// <summary>Where the weapon hand is, relative to the feet and before the heading.</summary>
    public static Vector3 WeaponHand(in MobGrip grip, in ShooterState state, in Metrics body, bool offHand = false, bool atRest = false)
    {
        var still = atRest ? state with { Swinging = false, Aiming = false, ThrowProgress = 0f } : state;
        var pose = PoseLimb(MobPartKind.Arm, grip.ArmOrder, offHand ? null : grip, in still, offHand ? grip : null, body, offHand);
        return PointOnLimb(HandOf(in grip), JointOf(in grip), pose.Swing, in body, body.Scale * state.VisualScale, pose.Yaw) + pose.FloatBy;
    }

    // ------------------------------------------------------------------ what the hand holds

    /// <summary>
    /// Where an item held in a grip's hand is drawn: the item's pivot scaled, slid down by the grip
    /// so the hand holds the handle, turned to the blade's attitude (the aim's line, the throw's, or
    /// the blow's) and the body's heading, and set in the posed hand.
    /// </summary>
    public static Matrix4x4 HeldItemTransform(in MobGrip grip, in ShooterState state, in Metrics body, CharacterRig.HeldStyle style,
        float worldHeight, float itemScale, Vector3 localPivot, float unitScale, in MobGrip? off = null, float filledTop = 0f, bool offHand = false)
    {
        // A designed creature has no second hand to grip a two-hander with: it holds every weapon one-handed.
        style = CharacterRig.OneHanded(style);
        float scale = body.Scale * state.VisualScale;
        var arm = LimbMatrixFor(JointOf(in grip), MobPartKind.Arm, grip.ArmOrder, offHand ? null : grip, in state, in body, scale,
            offHand ? grip : off);
        var hand = Vector3.Transform(HandOf(in grip), arm);
        float walk = WalkSwing(MobPartKind.Arm, grip.ArmOrder, state.WalkPhase, StrideOf(in state));
        // A weapon in the plain ranged hold is held at its pivot, its shot leaving its full length from the fist; anything else slid down by its grip.
        float handle = style == CharacterRig.HeldStyle.Ranged ? 0f : CharacterRig.GripOffset(style, worldHeight, itemScale);
        var blow = BlowOf(in state, walk, style, offHand);
        // The player's own floor guard, for the weapon's real length (to its filled top) from the creature's own hand.
        if (filledTop > 0f)
        {
            float length = ((filledTop - localPivot.Y) * unitScale * itemScale - handle) / WorldScale.VoxelsPerMetre;
            float floor = SwingContact.GuardFloorMetres(state.Cue, CombatTuning.Current);
            blow = blow with { Pitch = SwingContact.FloorGuardPitch(hand.Y / WorldScale.VoxelsPerMetre, length, blow.Pitch, floor) };
        }
        Matrix4x4 attitude = style switch
        {
            CharacterRig.HeldStyle.BowAim or CharacterRig.HeldStyle.ArrowNocked or CharacterRig.HeldStyle.MusketAim
                or CharacterRig.HeldStyle.PistolAim or CharacterRig.HeldStyle.SpearAim or CharacterRig.HeldStyle.Ranged
                => Matrix4x4.CreateRotationZ(-MathF.PI * 0.5f + state.AimPitch),
            CharacterRig.HeldStyle.MusketReload or CharacterRig.HeldStyle.PistolReload or CharacterRig.HeldStyle.ReloadingRanged
                => Matrix4x4.CreateRotationZ(-MathF.PI * 0.25f),
            _ when state.ThrowProgress > 0f => Matrix4x4.CreateRotationZ(-MathF.PI * 0.5f),
            _ => SwingContact.BladeWorld(blow),
        };
        return Matrix4x4.CreateTranslation(-localPivot)
            * Matrix4x4.CreateScale(unitScale * itemScale)
            * Matrix4x4.CreateTranslation(0f, -handle, 0f)
            * attitude
            * Matrix4x4.CreateRotationY(-state.Facing)
            * Matrix4x4.CreateTranslation(hand);
    }

    /// <summary>
    /// Where a shot leaves the held item in the world: the point at <paramref name="releaseUnits"/>
    /// up the item's pivot column (or where it leaves, when given), carried by the held transform
    /// from the feet.
    /// </summary>
    public static Vector3 MuzzleWorld(in MobGrip grip, in ShooterState state, in Metrics body, CharacterRig.HeldStyle style,
        float releaseUnits, float worldHeight, float itemScale, Vector3 localPivot, float unitScale, Vector3 feet,
        in MobGrip? off = null, float? leavesAtUnits = null)
    {
        var held = HeldItemTransform(in grip, in state, in body, style, worldHeight, itemScale, localPivot, unitScale, in off);
        var point = new Vector3(localPivot.X, leavesAtUnits ?? releaseUnits, localPivot.Z);
        return feet + Vector3.Transform(point, held);
    }
}
