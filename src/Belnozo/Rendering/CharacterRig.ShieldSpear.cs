using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

public sealed partial class CharacterRig : IDisposable
{
    /// <summary>
    /// Where the off hand's item sits. In a pair it takes the off hand's own hold on the shared
    /// weapon; otherwise it is placed with the one-handed hold's seating, falling back to the
    /// resting grip angle when no ranged hold applies.
    /// </summary>
    internal Matrix4x4 OffHandItemTransform(
        ItemFrame item,
        CharacterState player,
        Pose pose,
        float itemScale,
        HeldStyle style
    )
    {
        var frame = FrameOf(in player, in pose);
        Matrix4x4 Seat(Vector3 at) => frame.Place(Matrix4x4.CreateTranslation(at), true, pose.Bob);
        var grow =
            GrowOf(in player) is var g && g != 1f ? Matrix4x4.CreateScale(g) : Matrix4x4.Identity;

        // A pair holds one weapon between the two of them, and the off hand takes its own hold on it.
        if (PairState(in player) && !player.Stowed)
        {
            // In a pair the grip point is already worked out by the melee hold, so it is seated at
            // that point rather than at the hand.
            var held = OffMeleeHold(item, player, pose, itemScale);
            // The growth scale goes last, so it scales the finished world placement about the
            // origin rather than the item about its own pivot.
            return held.Local * Seat(held.Seated) * grow;
        }

        var hand = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, pose.ArmLeft, pose.ArmYawLeft)
            + GapArmLeft;
        // A pistol mid-reload in the off hand is placed as if at rest, so the reload never moves
        // the off-hand item; every other style is first narrowed to its one-handed form.
        var seen = style == HeldStyle.PistolReload ? HeldStyle.PistolRest : OneHanded(style);

        // No redistribution here: a single off-hand item keeps its own hold whatever it is. The
        // spare hand is the main hand and its own item's business, never this one's grip.
        if (
            RangedHold.Transform(
                    seen,
                    item.CentreAndScale(itemScale),
                    item.WorldHeight,
                    itemScale,
                    hand,
                    hand,
                    player.AimPitch,
                    player.OffRecoil,
                    player.ChestBulge,
                    Seat,
                    0f
                ) is { } ranged
        )
            return ranged * grow;

        // The rest pitch is tuned in degrees and turned into radians here, because the Z rotation
        // below takes radians and adds it to the arm swing and grip angle.
        var heft = CombatTuning.Current.RestWeaponPitchDegrees * (MathF.PI / 180f);
        return item.CentreAndScale(itemScale)
            * Matrix4x4.CreateTranslation(0f, -GripOffset(seen, item.WorldHeight, itemScale), 0f)
            * Matrix4x4.CreateRotationZ(pose.ArmLeft + GripAngle + heft)
            * Matrix4x4.CreateRotationY(pose.ArmYawLeft)
            * Seat(hand)
            * grow;
    }

    /// <summary>
    /// The hand pulled back towards the shoulder by the given depth, never past the shoulder itself,
    /// giving the seat point the grip is pressed to. Returns the hand unchanged when there is no depth
    /// to seat it at, or when the hand sits on the shoulder.
    /// </summary>
    public static Vector3 SeatInHand(Vector3 hand, Vector3 shoulder, float depth)
    {
        var to = hand - shoulder;
        var full = to.Length();
        // Below this length the direction to/full cannot be trusted, and dividing by a zero length
        // would give NaN.
        if (full < GuardRaiseFloor || depth <= 0f)
            return hand;

        // The pull is capped at the hand-to-shoulder distance. For example, with the hand 3 from
        // the shoulder and a depth of 5, the seat lands on the shoulder and never goes past it.
        return hand - to / full * MathF.Min(depth, full);
    }

    /// <summary>
    /// Share of the carry height a swing keeps: full when idle, falling to 0 over the first fifth,
    /// 0 through the mid-swing where the shaft has to drop, and rising back to full over the last
    /// fifth as the swing winds back up to carry height.
    /// </summary>
    public static float CarryWeight(bool swinging, float swingProgress)
    {
        if (!swinging)
            return 1f;

        // Progress is clamped first, so values outside 0..1 read as the ends of the swing: full
        // carry before it starts and after it ends.
        var t = Math.Clamp(swingProgress, 0f, 1f);
        // This falls linearly over the first fifth. For example, t = 0.1 keeps 1 - 0.1/0.2 = 0.5
        // of the carry height.
        if (t < 0.2f)
            return 1f - t / 0.2f;
        // This rises linearly over the last fifth. For example, t = 0.9 gives 0.5, and the cap
        // keeps it at 1 or below.
        if (t > 0.8f)
            return MathF.Min(1f, (t - 0.8f) / 0.2f);

        return 0f;
    }

    /// <summary>
    /// How much of the carry height a swing keeps, aware of smashes: while a smash's lead-in runs
    /// out, the share eases from the smash's own progress up to full; while a smash gathers or
    /// recovers, the share follows that phase. Everything else keeps the plain swing curve.
    /// </summary>
    internal static float CarryWeightOf(in CharacterState state)
    {
        var cue = state.Cue;
        if (
            cue.Smash == SmashPhase.None
            && cue.Last.Kind == EntryKind.Smash
            && cue.LeadSeconds > 0f
            && cue.LeadAge < cue.LeadSeconds
            && CanFight(in state)
        )
        {
            // The share is taken from where the last smash stopped. Progress 0.35 or less gives 0
            // after smoothing, and 1 gives full carry, matching the Recover curve below.
            var carry = Smooth01((cue.Last.Progress - 0.35f) / 0.65f);

            // The lead age is clamped at zero so a negative age cannot push the ease below its
            // start. The ease reaches full carry as the age nears the lead time.
            return float.Lerp(carry, 1f, Smooth01(MathF.Max(0f, cue.LeadAge) / cue.LeadSeconds));
        }

        // A replacing animation leaves the smash phases out, and the plain swing curve below is
        // used instead.
        if (cue.Smash != SmashPhase.None && !state.Anim.Replaces && CanFight(in state))
        {
            var t = Math.Clamp(cue.SmashProgress, 0f, 1f);
            return cue.Smash switch
            {
                SmashPhase.Gather => 1f - Smooth01(t),
                SmashPhase.Recover => Smooth01((t - 0.35f) / 0.65f),
                _ => 0f,
            };
        }

        // This is reached when no smash applies, including when the character cannot fight.
        return CarryWeight(state.IsSwinging, state.SwingProgress);
    }

    /// <summary>
    /// The forward nudge an axe gets while carried at rest; every other style in hand returns the
    /// zero vector.
    /// </summary>
    public static Vector3 CarryNudge(HeldStyle style) =>
        style == HeldStyle.AxeRest
            ? new Vector3(WorldScale.ToVoxels(CombatTuning.Current.AxeCarryForwardMetres), 0f, 0f)
            : Vector3.Zero;

    /// <summary>
    /// The item's placement while it is sheathed on the back: seated in its slot by
    /// <see cref="SheathHold.Local"/> and carried by the trunk.
    /// </summary>
    public Matrix4x4 SheathedItemTransform(
        VoxelModel item,
        CharacterState player,
        float itemScale,
        SheathSlot slot,
        bool topRaised,
        float armourBehind,
        bool turned
    ) =>
        SheathedItemTransform(
            item.Frame,
            player,
            itemScale,
            slot,
            topRaised,
            armourBehind,
            turned
        );

    /// <summary>Frame-level on-back placement, seated to the kind's own footprint through <see cref="SheathHold.Local"/>.</summary>
    public Matrix4x4 SheathedItemTransform(
        ItemFrame item,
        CharacterState player,
        float itemScale,
        SheathSlot slot,
        bool topRaised,
        float armourBehind,
        bool turned
    ) =>
        SheathedItemTransform(
            item,
            player,
            PoseFor(player, false),
            itemScale,
            slot,
            topRaised,
            armourBehind,
            turned
        );

    internal Matrix4x4 SheathedItemTransform(
        ItemFrame item,
        CharacterState player,
        Pose pose,
        float itemScale,
        SheathSlot slot,
        bool topRaised,
        float armourBehind,
        bool turned
    )
    {
        var hip = HipHeight;
        return SheathHold.Local(
                slot,
                topRaised,
                SheathModel.Of(item, itemScale),
                _body.WorldHeight,
                armourBehind,
                turned
            ) * TrunkTransform(player, pose, hip);
    }

    /// <summary>
    /// The off-hand item's sheath: the same slots mirrored through the body's own left-right plane
    /// (<see cref="SheathHold.Mirrored"/>).
    /// </summary>
    public Matrix4x4 OffSheathedItemTransform(
        VoxelModel item,
        CharacterState player,
        float itemScale,
        SheathSlot slot,
        bool topRaised,
        float armourBehind,
        bool turned
    ) =>
        OffSheathedItemTransform(
            item.Frame,
            player,
            itemScale,
            slot,
            topRaised,
            armourBehind,
            turned
        );

    public Matrix4x4 OffSheathedItemTransform(
        ItemFrame item,
        CharacterState player,
        float itemScale,
        SheathSlot slot,
        bool topRaised,
        float armourBehind,
        bool turned
    ) =>
        OffSheathedItemTransform(
            item,
            player,
            PoseFor(player, false),
            itemScale,
            slot,
            topRaised,
            armourBehind,
            turned
        );

    internal Matrix4x4 OffSheathedItemTransform(
        ItemFrame item,
        CharacterState player,
        Pose pose,
        float itemScale,
        SheathSlot slot,
        bool topRaised,
        float armourBehind,
        bool turned
    )
    {
        var sheath = SheathModel.Of(item, itemScale);
        var local = SheathHold.Mirrored(
            SheathHold.Local(
                slot,
                topRaised,
                sheath,
                _body.WorldHeight,
                armourBehind,
                turned
            ),
            sheath,
            _body.WorldHeight
        );
        var hip = HipHeight;
        return local * TrunkTransform(player, pose, hip);
    }

    /// <summary>
    /// The model-space to world placement of the upper body as it is right now. Sheathed items and
    /// the shield on the back ride it, so they follow the body's bend, bob and lean.
    /// </summary>
    public static Matrix4x4 TrunkTransform(
        CharacterState player,
        Pose pose,
        float hipHeight
    )
    {
        var frame = FrameOf(in player, in pose, hipHeight);
        var upper = Matrix4x4.CreateRotationZ(pose.BodyPitch)
            * Matrix4x4.CreateRotationY(pose.TorsoYaw);
        // The bob is added after the frame places the trunk, so the bob is a plain world lift and
        // is not tilted by the lean or the facing.
        return frame.Place(in upper, true) * Matrix4x4.CreateTranslation(0f, pose.Bob, 0f);
    }

    public void Dispose()
    {
        _body.Dispose();
        _bodyRedEyes?.Dispose();
        _hair?.Dispose();
        _legLeft.Dispose();
        _legRight.Dispose();
        _armLeft.Dispose();
        _armRight.Dispose();
        _armour?.Dispose();
    }

    internal static bool ShieldState(in CharacterState state) =>
        state.Shield && !state.HandOther;

    internal static bool ShieldHeld(in CharacterState state, bool holdingItem) =>
        ShieldState(in state) && !state.Stowed;

    internal static float ShieldRaiseOf(in CharacterState settled) =>
        settled.BlockGuard > 0f
            ? GuardRaiseOf(settled.Cue)
            : 0f;

    /// <summary>
    /// The off arm's pose while its shield is held: carried at the side at rest, swung up to the
    /// guard as <see cref="ShieldRaiseOf"/> comes on, sagging by the part of the guard not yet taken.
    /// </summary>
    private static Pose ShieldArm(Pose pose, in CharacterState settled)
    {
        // At rest the carried arm keeps only 35% of the animated swing, so the shield stays near
        // the side while walking.
        var carriedX = 0.3f + pose.ArmLeft * 0.35f;
        var carriedZ = 0.12f + pose.ArmYawLeft * 0.35f;
        var raise = ShieldRaiseOf(in settled);
        if (raise <= 0f)
            return pose with
            {
                ArmLeft = carriedX,
                ArmYawLeft = carriedZ,
            };

        // The part of the guard not yet taken sags the raised arm from 1.25 by up to GuardSag. For
        // example, a guard of 0.5 lowers it by half of GuardSag.
        var unguarded = 1f - Math.Clamp(settled.BlockGuard, 0f, 1f);
        return pose with
        {
            ArmLeft = float.Lerp(carriedX, 1.25f - unguarded * GuardSag, raise),
            ArmYawLeft = float.Lerp(carriedZ, ShieldGuardYaw, raise),
        };
    }

    // Anchors in the shield's own grid: half a unit beside the pivot, at the middle of its grip rows.
    internal static Vector3 ShieldAnchor(ItemFrame frame) =>
        new(frame.LocalPivot.X + 0.5f, ForgeShieldGripCentre, 11.5f);

    internal static Vector3 ShieldBackAnchor(ItemFrame frame) =>
        new(
            frame.LocalPivot.X + 0.5f,
            ForgeShieldGripCentre,
            ForgeShieldBackFace
        );

    // A span's middle, read off the grips' own reporting rather than hand-counted.
    static float GripCentreOf((int Low, int High) rows) => (rows.Low + rows.High + 1) * 0.5f;

    /// <summary>
    /// The shield's placement: on the off arm while drawn, across the back while stowed, and
    /// blended between the two while it moves from one to the other.
    /// </summary>
    public Matrix4x4 ShieldItemTransform(
        ItemFrame shield,
        CharacterState player,
        float armourBehind
    ) =>
        ShieldItemTransform(
            shield,
            player,
            PoseFor(player, !player.Stowed),
            ShieldScale,
            armourBehind
        );

    internal Matrix4x4 ShieldItemTransform(
        ItemFrame shield,
        CharacterState player,
        Pose pose,
        float scale,
        float armourBehind
    )
    {
        // The ends return the finished placement directly, skipping the decompose and rebuild.
        var share = ShieldStowedShare(in player);
        if (share <= 0f)
            return ShieldOnArm(shield, player, pose, scale);

        if (share >= 1f)
            return ShieldOnBack(shield, player, pose, scale, armourBehind);

        // Mid-transfer: blend the two finished placements, turning by slerp and sliding the
        // position, so neither end is rebuilt here.
        var on = ShieldOnArm(shield, player, pose, scale);
        var back = ShieldOnBack(shield, player, pose, scale, armourBehind);
        // Only the arm end's scale is kept. Both ends use the same shield and scale, but a growth
        // factor applied only on the arm side also carries through here.
        Matrix4x4.Decompose(on, out var onScale, out var onRot, out var onPos);
        Matrix4x4.Decompose(back, out var backScale, out var backRot, out var backPos);
        // Smoothing the share eases the shield in and out of both ends instead of moving it at a
        // constant rate.
        var u = Smooth01(share);
        return Matrix4x4.CreateScale(onScale)
            * Matrix4x4.CreateFromQuaternion(Quaternion.Slerp(onRot, backRot, u))
            * Matrix4x4.CreateTranslation(Vector3.Lerp(onPos, backPos, u));
    }

    /// <summary>
    /// How far the shield has gone from the arm towards the back: a stowed shield comes back by
    /// half its sheath reach, a drawn one goes half way with the reach, and otherwise it follows
    /// the draw glide.
    /// </summary>
    internal static float ShieldStowedShare(in CharacterState player)
    {
        // While the sheath reach runs, the share stays in 0..0.5 when drawn and 0.5..1 when
        // stowed, so the two halves meet at 0.5 without a jump.
        var reach = Math.Clamp(player.SheathReach, 0f, 1f);
        if (player.Stowed)
            return 1f - reach * 0.5f;

        // The draw glide is used only when there is no sheath reach.
        return reach > 0f ? reach * 0.5f : Math.Clamp(player.Cue.DrawGlide, 0f, 1f);
    }

    Matrix4x4 ShieldOnArm(
        ItemFrame shield,
        CharacterState player,
        Pose pose,
        float scale
    )
    {
        var settled = Settled(player);
        var raise = ShieldRaiseOf(in settled);
        var hand = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, pose.ArmLeft, pose.ArmYawLeft)
            + GapArmLeft;
        var shoulder = ShoulderPoint(ModelLibrary.ShoulderLeft, GapArmLeft);

        // At rest the shield is flipped a half turn and follows the arm's swing and yaw. Raised,
        // it takes a fixed quarter turn with a small tilt, independent of the arm.
        var restRotation = Quaternion.CreateFromRotationMatrix(
            Matrix4x4.CreateRotationY(MathF.PI)
            * Matrix4x4.CreateRotationZ(pose.ArmLeft)
            * Matrix4x4.CreateRotationY(pose.ArmYawLeft)
        );
        var raisedRotation = Quaternion.CreateFromRotationMatrix(
            Matrix4x4.CreateRotationY(MathF.PI / 2f) * Matrix4x4.CreateRotationZ(0.12f)
        );
        var rotation =
            raise <= 0f ? restRotation
            : raise >= 1f ? raisedRotation
            : Quaternion.Slerp(restRotation, raisedRotation, raise);

        // The seat depth follows the raise: from the carry depth at rest to the guard depth raised.
        var heldHand = SeatInHand(
            hand,
            shoulder,
            WorldScale.ToVoxels(float.Lerp(ShieldCarrySeatMetres, ShieldGuardSeatMetres, raise))
        );
        // The anchor is moved to the origin first, so the scale and rotation pivot about the grip
        // rather than the grid corner.
        var local =
            Matrix4x4.CreateTranslation(-ShieldAnchor(shield))
            * Matrix4x4.CreateScale(shield.Scale * scale)
            * Matrix4x4.CreateFromQuaternion(rotation);

        var grow = GrowOf(player);
        var scaling = grow != 1f ? Matrix4x4.CreateScale(grow) : Matrix4x4.Identity;
        var frame = FrameOf(player, pose);

        return local * frame.Place(Matrix4x4.CreateTranslation(heldHand), true, new float?(pose.Bob)) * scaling;
    }

    /// <summary>
    /// The shield hung across the back: its back anchor set against the back plane, less any armour
    /// behind, at the carry height on the body's midline, turned a quarter about the vertical. It
    /// ignores the arm pose entirely but rides the trunk, so it follows the body as it bends.
    /// </summary>
    Matrix4x4 ShieldOnBack(
        ItemFrame shield,
        CharacterState player,
        Pose pose,
        float scale,
        float armourBehind
    )
    {
        var body = _body.WorldHeight;
        var midline = MidlineOf(body);

        var fix = new Vector3(
            SheathHold.BackPlane(body) - armourBehind,
            WorldScale.ToVoxels(ShieldBackCentreMetres),
            midline
        );

        // The back anchor is centred before the quarter turn, so the back face lies on the back
        // plane. Armour behind the body pushes the shield out by that depth.
        return Matrix4x4.CreateTranslation(-ShieldBackAnchor(shield))
            * Matrix4x4.CreateScale(shield.Scale * scale)
            * Matrix4x4.CreateRotationY(-MathF.PI / 2f)
            * Matrix4x4.CreateTranslation(fix)
            * TrunkTransform(player, pose, HipHeight);
    }

    private static float StandingScale => Player.Height / ModelLibrary.PlayerUnits;

    /// <summary>
    /// The spear's throw or aim, worked out at standing scale: the hand's reach off the shoulder,
    /// carried into the bent waist's own frame, plus the swing, twist, shift, lunge and hop that go
    /// with it. None when the player is neither throwing nor aiming a spear.
    /// </summary>
    internal static SpearPlan? SpearPlanOf(in CharacterState player)
    {
        // The plan exists during a throw with any held item, or while aiming only with a spear.
        if (player.ThrowProgress <= 0f && (!player.IsAiming || player.Held.GetValueOrDefault() != Archetype.Spear))
            return null;

        var stance = ShootingPose.Spear(player.ThrowProgress, player.AimPitch);
        var scale = StandingScale;
        var shoulder = (ModelLibrary.ShoulderRight - DesignPivot) * scale + GapArmRight;
        var reach = WristOffset(0f, 0f).Length() * scale;
        var hip = (ModelLibrary.HipLeft.Y - DesignPivot.Y) * scale;
        var ease = stance.Ease;
        var twist = stance.WaistTwist * ease;
        var bend = stance.WaistBend * ease;
        var still = ShootingPose.SpearStill(player.WalkIntensity);
        // The hand is placed at full arm reach from the shoulder along the stance's hand
        // direction, before the waist is applied.
        var hand = shoulder + stance.Hand * reach;
        if (twist != 0f || bend != 0f)
        {
            var bent = new Pose(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, twist, bend, 0f, 0f, 0f, 0f);
            var waist = WaistOf(in bent, hip);
            if (stance.BodyCarry > 0f)
                hand = Vector3.Lerp(shoulder, Vector3.Transform(shoulder, waist), stance.BodyCarry) + stance.Hand * reach;

            // The hand is brought back into the unbent frame so the arm swing is solved in the
            // waist's own frame. A waist that cannot be inverted leaves the hand as it is.
            if (Matrix4x4.Invert(waist, out var unbend))
                hand = Vector3.Transform(hand, unbend);
        }

        var fromShoulder = hand - shoulder;
        return new SpearPlan(
            ShootingPose.SpearArmSwing(fromShoulder),
            stance.FreeSwing,
            stance.FreeYaw,
            twist,
            bend,
            stance.ShiftMetres * ease * still,
            ease,
            fromShoulder,
            stance.Lunge * ease * still,
            stance.Hop * still
        );
    }

    /// <summary>
    /// How far the spear plan moves the main hand off where the swung arm alone would put it,
    /// scaled to this rig and weighted by the aim-in.
    /// </summary>
    private Vector3 SpearReach(in CharacterState player, in Pose pose)
    {
        if (SpearPlanOf(in player) is not { } plan)
            return Vector3.Zero;

        // The plan is worked at standing scale, so it is rescaled to this rig before the wrist
        // offset is taken away.
        var hand = plan.HandFromShoulder * (Scale / StandingScale);
        var wrist = WristOffset(plan.Swing, 0f) * Scale;
        return (hand - wrist) * plan.Ease * AimInOf(in player);
    }

    internal static float AimInOf(in CharacterState state) =>
        ShootingPose.AimInWeight(state.AimBlend);

    /// <summary>The same state with no aim and no throw under way.</summary>
    internal static CharacterState AtRest(in CharacterState state)
    {
        var rest = state;
        rest.IsAiming = false;
        rest.ThrowProgress = 0f;
        // AimBlend is set to 1, not 0, so the rest state counts as fully settled rather than
        // mid-blend.
        rest.AimBlend = 1f;
        return rest;
    }

    /// <summary>
    /// Blends two poses part by part; the turning parts take the short way round.
    /// </summary>
    internal static Pose BlendPoses(in Pose from, in Pose to, float t)
    {
        // IEEERemainder wraps the difference into -π..π. For example, a turn from 350° to 10° goes
        // 20° forward, not 340° back.
        float Turned(float a, float b) => a + MathF.IEEERemainder(b - a, MathF.Tau) * t;
        float Straight(float a, float b) => float.Lerp(a, b, t);

        return new Pose(
            Straight(from.LegLeft, to.LegLeft),
            Straight(from.LegRight, to.LegRight),
            Straight(from.ArmLeft, to.ArmLeft),
            Straight(from.ArmRight, to.ArmRight),
            Straight(from.ArmYaw, to.ArmYaw),
            Turned(from.TorsoYaw, to.TorsoYaw),
            Straight(from.Bob, to.Bob),
            Straight(from.LiftLeft, to.LiftLeft),
            Straight(from.LiftRight, to.LiftRight),
            Straight(from.ArmYawLeft, to.ArmYawLeft),
            Straight(from.BodyPitch, to.BodyPitch),
            Straight(from.LegSideLeft, to.LegSideLeft),
            Straight(from.LegSideRight, to.LegSideRight),
            Turned(from.WaistTwist, to.WaistTwist),
            Straight(from.WaistBend, to.WaistBend),
            Straight(from.WaistSide, to.WaistSide),
            Turned(from.Turn, to.Turn),
            Straight(from.Shift, to.Shift),
            Straight(from.Grip, to.Grip)
        );
    }

    /// <summary>
    /// The pose the player would have at rest: on foot, eased towards the empty-handed pose while
    /// the item is being drawn, with the arms taken from the swim while swimming.
    /// </summary>
    private static Pose AtRestPose(in CharacterState player, bool holdingItem)
    {
        var rest = AtRest(in player);
        var pose = PoseOnFoot(rest, holdingItem, FightingPose(in rest, holdingItem));
        if (holdingItem)
        {
            // A positive draw glide eases the holding pose towards the empty-handed pose, clamped
            // to 0..1.
            var glide = rest.Cue.DrawGlide;
            if (glide > 0f)
            {
                var bare = PoseOnFoot(rest, false, null);
                pose = BlendPoses(in pose, in bare, Math.Clamp(glide, 0f, 1f));
            }
        }

        // While swimming, only the arms come from the swim; the legs and body keep the on-foot
        // pose.
        if (rest.Swim.Blend > 0f)
        {
            var swum = SwimOver(pose, in rest);
            pose = pose with
            {
                ArmLeft = swum.ArmLeft,
                ArmRight = swum.ArmRight,
                ArmYaw = swum.ArmYaw,
                ArmYawLeft = swum.ArmYawLeft,
            };
        }

        return pose;
    }

    private static Pose AimedIn(in CharacterState player, in Pose home, in Pose aimed)
    {
        var weight = AimInOf(in player);
        if (weight >= 1f)
            return aimed;

        return weight <= 0f ? home : BlendPoses(in home, in aimed, weight);
    }

    /// <summary>
    /// The support hand at rest while a spear is still being aimed in; none otherwise.
    /// </summary>
    private SupportHand? AimInSupport(
        in CharacterState player,
        Equipment equipment,
        bool holdingItem,
        WeaponInHand? inHand
    )
    {
        // This is used only part way through a spear aim-in. Once fully aimed it gives null, so no
        // resting support hand is blended in.
        if (!player.IsAiming || player.Held.GetValueOrDefault() != Archetype.Spear || AimInOf(in player) >= 1f)
            return null;

        var rest = AtRest(in player);
        return SupportHandOf(rest, PoseFor(rest, holdingItem), equipment, holdingItem, inHand);
    }

    /// <summary>Where the fist closes on the item, in the item's own units.</summary>
    private Vector3 FistPointOf(
        ItemFrame item,
        CharacterState state,
        Pose pose,
        bool holdingItem,
        float itemScale,
        HeldStyle style
    )
    {
        // The aimed spear is gripped a third of the way from the pivot to its top filled row.
        // Other styles take the melee hold's scoot, turned back into item units.
        var up = style == HeldStyle.SpearAim
            ? (item.FilledHigh.Y - item.LocalPivot.Y) * 0.33f
            : MeleeHold(item, state, pose, holdingItem, itemScale, style).Scoot / (item.Scale * itemScale);
        return new Vector3(item.LocalPivot.X, item.LocalPivot.Y + up, item.LocalPivot.Z);
    }

    /// <summary>The main hand's position in world space.</summary>
    private Vector3 HandWorld(in CharacterState player, in Pose pose)
    {
        var hand = PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight, pose.ArmRight, pose.ArmYaw)
            + GapArmRight
            + EatReach(player, pose)
            + SpearReach(in player, in pose);
        var frame = FrameOf(in player, in pose);
        var world = frame.Place(Matrix4x4.CreateTranslation(hand), true, pose.Bob).Translation;
        var grow = GrowOf(in player);
        // Growth scales the world position about the origin, the same way the placements above
        // apply it last.
        return grow != 1f ? world * grow : world;
    }

    private RangedHold.HeldSpear HeldSpearAt(
        ItemFrame item,
        CharacterState state,
        Pose pose,
        bool holdingItem,
        float itemScale,
        HeldStyle style
    ) =>
        new(
            HeldItemTransform(item, state, pose, holdingItem, itemScale, style),
            FistPointOf(item, state, pose, holdingItem, itemScale, style),
            HandWorld(in state, in pose)
        );

    /// <summary>The spear's placement part way between its resting hold and its aimed one.</summary>
    private Matrix4x4 SpearAimBlend(
        ItemFrame item,
        CharacterState player,
        Pose pose,
        bool holdingItem,
        float itemScale
    )
    {
        var (rest, restStyle, aimed) = AimInEnds(in player);
        var from = HeldSpearAt(item, rest, PoseFor(rest, holdingItem), holdingItem, itemScale, restStyle);
        var to = HeldSpearAt(item, aimed, PoseFor(aimed, holdingItem), holdingItem, itemScale, HeldStyle.SpearAim);
        return RangedHold.BlendSpearAim(in from, in to, AimInOf(in player), HandWorld(in player, in pose), player.Facing);
    }

    /// <summary>
    /// The two ends of an aim-in: the state at rest with its resting style, and the fully aimed state.
    /// </summary>
    private static (CharacterState Resting, HeldStyle RestStyle, CharacterState Aimed) AimInEnds(in CharacterState player)
    {
        var rest = AtRest(in player);
        var restStyle = Reconciled(
            in rest,
            player.Held is { } held ? RestStyleFor(held, player.Sheath) : default
        );
        // The aimed end is the live state with the blend forced to 1, so only the aim-in weight
        // differs between the two ends.
        var aimed = player;
        aimed.AimBlend = 1f;
        return (rest, restStyle, aimed);
    }

    internal Vector3 AimInGrip(ItemFrame item, CharacterState player, bool holdingItem, float itemScale)
    {
        var (rest, restStyle, aimed) = AimInEnds(in player);
        var from = FistPointOf(item, rest, PoseFor(rest, holdingItem), holdingItem, itemScale, restStyle);
        var to = FistPointOf(item, aimed, PoseFor(aimed, holdingItem), holdingItem, itemScale, HeldStyle.SpearAim);
        return Vector3.Lerp(from, to, AimInOf(in player));
    }

    /// <summary>The main shoulder and the arm's reach at standing scale.</summary>
    internal static (Vector3 Shoulder, float Reach) SpearGeometry()
    {
        var scale = StandingScale;
        return (
            (ModelLibrary.ShoulderRight - DesignPivot) * scale + GapArmRight,
            WristOffset(0f, 0f).Length() * scale
        );
    }

    /// <summary>The aimed spear's flight centre in world space.</summary>
    internal Vector3 SpearCentre(ItemFrame item, CharacterState player, float itemScale)
    {
        var held = HeldItemTransform(item, player, true, itemScale, HeldStyle.SpearAim);
        return Vector3.Transform(
            new Vector3(
                item.LocalPivot.X,
                RangedHold.FlightCentreUnits(item.WorldHeight / item.Scale),
                item.LocalPivot.Z
            ),
            held
        );
    }

    private RangedHold.SpearHold SpearHoldOf(
        ItemFrame item,
        float itemScale,
        in CharacterState player,
        in Pose pose
    )
    {
        var unbend = Matrix4x4.Identity;
        if (!WaistStill(in pose))
        {
            var waist = WaistOf(in pose, HipHeight);
            // The translation is cleared first, because the transpose inverts only a pure
            // rotation. The transpose then undoes the waist turn.
            waist.Translation = Vector3.Zero;
            unbend = Matrix4x4.Transpose(waist);
        }

        return new RangedHold.SpearHold(
            item.FilledHigh.Y - item.LocalPivot.Y,
            item.Scale * itemScale,
            player.Facing,
            unbend
        );
    }

    static readonly float FootLift = WorldScale.ToVoxels(0.16f);
    static readonly float WalkBob = WorldScale.ToVoxels(0.045f);
    static readonly float SprintBob = WorldScale.ToVoxels(0.085f);
    static readonly float LimbGap = WorldScale.ToVoxels(0.055f);
    static readonly Vector3 GapArmLeft = new(0f, 0f, -LimbGap);
    static readonly Vector3 GapArmRight = new(0f, 0f, LimbGap);
    static readonly Vector3 GapLegLeft = new(0f, 0f, -LimbGap * 0.55f);
    static readonly Vector3 GapLegRight = new(0f, 0f, LimbGap * 0.55f);
    public static readonly float[] Bites = [0.25f, 0.75f];
    public static readonly float SwimPivot = Player.Height * 0.5f;

    // The middle of the shield's grip rows, read off its forge design.
    static readonly float ForgeShieldGripCentre = GripCentreOf(
        ForgeDesign.ShieldGripRows(ForgeDesign.GridOf(ForgeWeaponKind.Shield).Item2)
    );

    /// <summary>
    /// A body's placement frame: the upper and lower pose frames, then the turn, the shift along X,
    /// the lean and the facing that every part shares.
    /// </summary>
    public readonly struct BodyFrame
    {
        internal BodyFrame(
            Matrix4x4 upper,
            Matrix4x4 lower,
            float turn,
            float shift,
            float lean,
            float facing
        )
        {
            Upper = upper;
            Lower = lower;
            Turn = turn;
            Shift = shift;
            Lean = lean;
            Facing = facing;
        }

        /// <summary>The upper body's pose frame.</summary>
        public Matrix4x4 Upper { get; }

        /// <summary>The lower body's pose frame.</summary>
        public Matrix4x4 Lower { get; }

        /// <summary>The turn about the vertical, in radians.</summary>
        public float Turn { get; }

        /// <summary>The shift along X.</summary>
        public float Shift { get; }

        /// <summary>The lean, in radians.</summary>
        public float Lean { get; }

        /// <summary>The facing angle, in radians.</summary>
        public float Facing { get; }

        /// <summary>The shared frame without either part's own pose frame.</summary>
        public Matrix4x4 Tail
        {
            get
            {
                // Tail builds the same chain as Place, but the matrices are prepended, since it
                // starts from the outermost step.
                var h = Matrix4x4.CreateRotationX(Lean) * Matrix4x4.CreateRotationY(-Facing);
                if (Shift != 0f)
                    h = Matrix4x4.CreateTranslation(Shift, 0f, 0f) * h;

                if (Turn != 0f)
                    h = Matrix4x4.CreateRotationY(Turn) * h;
                return h;
            }
        }

        internal Matrix4x4 Place(in Matrix4x4 local, bool upper, float? bob = null)
        {
            // The order is the part's own pose, then the bob, turn, shift, lean and finally the
            // facing, matching Tail. Changing the order moves parts off the body.
            var r = local * (upper ? Upper : Lower);
            if (bob is { } raise)
                r = r * Matrix4x4.CreateTranslation(0f, raise, 0f);

            if (Turn != 0f)
                r = r * Matrix4x4.CreateRotationY(Turn);

            if (Shift != 0f)
                r = r * Matrix4x4.CreateTranslation(Shift, 0f, 0f);

            return r * Matrix4x4.CreateRotationX(Lean) * Matrix4x4.CreateRotationY(-Facing);
        }
    }
}
