/*
 * Builds the on-foot pose of the character rig and the attitude of the held weapon. The base gait
 * sets the leg stride, foot lift, sidestep spread, body bob and counter-swinging arms. The first
 * matching case then takes over, in this order: a spear plan, musket reload, eating, aiming, a
 * melee blow, then carry adjustments for a held item. ArmFromWorld turns a blow's world-space arm
 * direction into shoulder angles. FloorGuardFor packs the item's length, corner sets and smash
 * floors into a FloorGuard, and BladeAttitude applies those as successive pitch clamps before
 * blending in any replacing overlay.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed partial class CharacterRig : IDisposable
{
    /// <summary>
    /// Rotates the blow's world arm direction into the blow's own frame, using the transposed
    /// rotation as its inverse, and splits it into tilt and yaw with ArmAngles. bodySpin is the
    /// blow yaw minus twist and turn, and it serves as the reference the returned yaw is kept near.
    /// </summary>
    internal static (float armSide, float armYaw) ArmFromWorld(in BlowPose b)
    {
        var frame = SwingContact.FrameRotation(in b);
        var toLocal = Matrix4x4.Transpose(frame);
        var target = Vector3.Transform(SwingContact.ArmDirection(b.A, b.Yw), toLocal);
        var bodySpin = b.Yw - b.Twist - b.Turn;

        var (arm, yaw) = ArmAngles(target);
        // When the tilt lies within ArmPole of either end of its 0..π range, yaw is poorly
        // defined. In that case yaw is pinned to bodySpin and the tilt is recomputed from the
        // target rotated by bodySpin.
        if (arm < ArmPole || arm > (float)Math.PI - ArmPole)
            return (MathF.Atan2(target.X * MathF.Cos(bodySpin) - target.Z * MathF.Sin(bodySpin), -target.Y), bodySpin);

        // The code treats the tilt with its yaw and the negated tilt with the yaw turned half a
        // turn as two choices. IEEERemainder wraps each yaw offset from bodySpin into [-π, π].
        var direct = MathF.IEEERemainder(yaw - bodySpin, MathF.Tau);
        var flipped = MathF.IEEERemainder(yaw + MathF.PI - bodySpin, MathF.Tau);
        // Picks the choice whose yaw lies nearer bodySpin. For example, with bodySpin 0 and yaw
        // 3.0, direct is 3.0 and flipped is 3.0+π minus 2π, about -0.14, so the result is (-arm,
        // -0.14).
        return Math.Abs(direct) <= Math.Abs(flipped) ? (arm, bodySpin + direct) : (-arm, bodySpin + flipped);
    }

    /// <summary>
    /// The drawn item's length from its pivot to its far end, net of the grip offset.
    /// </summary>
    public static float DrawnLength(ItemFrame item, float itemScale, HeldStyle style)
        => (item.FilledHigh.Y - item.LocalPivot.Y) * item.Scale * itemScale - GripOffset(style, item, itemScale);

    /// <summary>
    /// The floor clamp for the held item's drawn line, or none when the item has no length past its grip.
    /// </summary>
    private static FloorGuard FloorGuardFor(
        in CharacterState player, BlowPose? fighting, ItemFrame item, float itemScale, float scoot, in Matrix4x4 root, float grow)
    {
        // Reach past the pivot in item units times the scales, less the grip scoot, converted by
        // grow/2 as the metre factor used throughout this method.
        var length = ((item.FilledHigh.Y - item.LocalPivot.Y) * item.Scale * itemScale - scoot) * grow / 2f;
        // Written as a negated test so a NaN length also returns no guard.
        if (!(length > 0))
            return default;
        // Transforming the origin by root yields root's translation, so this is the attachment
        // point's height in metres.
        var attachedY = Vector3.Transform(Vector3.Zero, root).Y * grow / 2f;

        var floor = CombatTuning.Current;
        var solid = CarrySolidFor(in player, item, itemScale, scoot, grow);
        // With no blow, a guard exists only if CarrySolidFor gives a hull. That guard holds only
        // the carry hull, with no head, edge or smash corners and a NaN solid floor. Its carry
        // weight is one minus the sink fade, so the clamp fades out as the body sinks.
        if (fighting is not { } blow)
            return solid == null
                ? default
                : new FloorGuard(attachedY, length, floor.FloorClearanceMetres, null, null, 0f, 0f, 0f, solid, floor.FloorClearanceMetres, float.NaN, 1f - SinkFadeOf(in player), null);

        var player0 = Settled(player);
        var cue = player0.Cue;
        // Head corners are left out from the moment a smash leaves None or starts biting, and the
        // smash hull takes over.
        var smashing = cue.Smash != SmashPhase.None || SwingContact.SmashBiteWeight(in cue) > 0;
        (float headward, float lateral)[]? headCorners = null;
        // Head corners depend on the blow's roll. Each corner's width becomes headward distance
        // past the grip and its height becomes lateral offset, both in metres.
        if (item.HasHead && !smashing)
        {
            var unit = item.Scale * itemScale;
            var toMetres = grow / 2f;
            headCorners = (from c in item.HeadCorners(blow.Roll) select ((c.Width * unit - scoot) * toMetres, c.Height * unit * toMetres)).ToArray();
        }

        // Edge corners count only while no smash has gone past forming and none is biting.
        var quiet = (cue.Smash is SmashPhase.None or SmashPhase.Gather) && !(SwingContact.SmashBiteWeight(in cue) > 0);
        (float headward, float lateral)[]? edgeCorners = null;
        // Requires a headless item, so head and edge corners are never both set.
        if (!item.HasHead && quiet && item.Solid != null)
        {
            var unit = item.Scale * itemScale;
            var toMetres = grow / 2f;
            edgeCorners = (from c in item.EdgeCorners(blow.Roll) select ((c.Width * unit - scoot) * toMetres, c.Height * unit * toMetres)).ToArray();
        }

        var player1 = Settled(player);
        var cue1 = player1.Cue;
        // The seek floor reads the settled cue, while bite and solid floor read the raw cue.
        var seekFloor = SwingContact.GuardFloorMetres(in cue1, floor);
        var bite = SwingContact.SmashBiteWeight(in cue);
        var solidFloor = SwingContact.SmashSolidFloor(in cue, floor);
        (float headward, float lateral)[]? smashHull = null;
        // A NaN solid floor means none, so the hull is built only while biting or while a solid
        // floor exists.
        if (bite > 0f || !float.IsNaN(solidFloor))
        {
            var smashBody = item.Hull;
            if (smashBody != null)
            {
                var unit = item.Scale * itemScale;
                var toMetres = grow / 2f;
                smashHull = (from c in smashBody select ((c.Width * unit - scoot) * toMetres, c.Height * unit * toMetres)).ToArray();
            }
        }
        // An active smash uses its own set, otherwise the last smash's set is used. The pitch of
        // that set's keys becomes the seek target.
        var hold = cue.Smash != SmashPhase.None ? cue.Set : cue.Last.Set;
        var keys = SwingContact.SmashKeys(hold);
        // The bite depth is passed as -|SmashBiteMetres|, so it stays at or below zero whatever
        // sign the tuning value has.
        return new FloorGuard(attachedY, length, seekFloor, headCorners, smashHull, bite,
            -MathF.Abs(floor.SmashBiteMetres), keys.I.Pitch, null, 0f,
            solidFloor, 1f, edgeCorners);
    }

    /// <summary>The sink fade's level off the player's animation overlay (zero while the overlay is inactive).</summary>
    internal static float SinkFadeOf(in CharacterState player)
    {
        // An inactive overlay contributes no fade at all.
        if (!player.Anim.Active)
            return 0f;
        // Maps a sink of 0.45 to 0.5 metres onto 0..1. For example, a sink of 0.475 feeds 0.5 into
        // Smooth01, and the result is scaled by the overlay weight clamped to 0..1.
        var t = CharacterRig.Smooth01((player.Anim.SinkMetres - 0.45f) / (0.5f - 0.45f));
        return t * Math.Clamp(player.Anim.Weight, 0f, 1f);
    }

    /// <summary>
    /// The carried item's hull in metres for the floor clamp, or null where the body is flipped, rolled,
    /// not standing, riding, or guarding without a shield.
    /// </summary>
    private static (float headward, float lateral)[]? CarrySolidFor(in CharacterState player, ItemFrame item, float itemScale, float scoot, float grow)
    {
        var hull = item.Hull;
        if (hull == null)
            return null;
        // Any flip, roll, non-standing repose or ride drops the carry hull.
        if (player.Anim.FlipRadians != 0f || player.Anim.RollRadians != 0f
            || player.Repose != Repose.Standing || player.Ride != RidePose.None)
            return null;
        var settled0 = Settled(player);
        // The guard check reads the settled state, while the shield check reads the live player.
        if (settled0.BlockGuard > 0f && !ShieldState(in player))
            return null;
        var unit = item.Scale * itemScale;
        var toMetres = grow / 2f;
        // Same corner-to-metre conversion as the head, edge and smash corners in FloorGuardFor.
        return (from c in hull select ((c.Width * unit - scoot) * toMetres, c.Height * unit * toMetres)).ToArray();
    }

    /// <summary>
    /// Has two result shapes. With a blow, it returns a full attitude matrix and zero angles.
    /// Without one, it returns roll, pitch and yaw angles and a null matrix.
    /// </summary>
    private static BladeAttitudeOf BladeAttitude(in CharacterState player, in CharacterRig.Pose pose, BlowPose? fighting, float restPitch, in FloorGuard guard,
        float? twoHandCarry = null, bool left = false)
    {
        if (fighting is { } blow)
        {
            // The fight already set the world pitch; an overlay's weapon angle rotates it about
            // the sideways axis, which is the same as setting the arm's vertical tilt.
            if (!left && player.Anim is { WeaponAngle: { } authored } anim)
                blow = blow with { Pitch = blow.Pitch + (authored - MathF.PI / 2f - blow.Pitch) * anim.Weight };
            // Floor clamp on the blow's pitch; missing head or edge corners are passed as empty
            // arrays.
            if (guard.LengthMetres > 0f)
                blow = blow with
                {
                    Pitch = SwingContact.FloorGuardBlowPitch(guard.HandMetres, guard.LengthMetres,
                        guard.Head ?? Array.Empty<(float, float)>(), guard.Edge ?? Array.Empty<(float, float)>(),
                        blow.Pitch, guard.FloorMetres),
                };
            // Seek first, then the solid floor: the later clamp keeps whatever floor the earlier one leaves.
            if (guard.Seek > 0f && guard.Hull is { } seekHull)
                blow = blow with { Pitch = float.Lerp(blow.Pitch, SwingContact.SeekPitchFrom(guard.HandMetres,
                    seekHull, guard.SeekPitch, guard.SeekFloorMetres), Math.Clamp(guard.Seek, 0f, 1f)) };
            // The solid floor clamp runs last, so its result stands.
            if (!float.IsNaN(guard.SolidFloorMetres) && guard.Hull is { } floorHull)
                blow = blow with { Pitch = SwingContact.FloorSolidPitch(guard.HandMetres, floorHull, blow.Pitch, guard.SolidFloorMetres) };
            // Multiplying the blade's world rotation by the inverse blow frame leaves the blade's
            // attitude relative to that frame.
            var attitude = SwingContact.BladeWorld(in blow) * Matrix4x4.Transpose(SwingContact.FrameRotation(in blow));
            // A replacing overlay's blade pose is blended over the blow's pose by the overlay
            // weight.
            if (player.Anim is { Replaces: true } blend && blend.Weight > 0f)
            {
                var weight = Math.Clamp(blend.Weight, 0f, 1f);
                var full = player with { Anim = player.Anim with { Weight = 1f } };
                // Recurses at full overlay weight with no blow and a default guard, so the call
                // ends in the non-blow branch and returns plain angles.
                var over = BladeAttitude(full, PoseOverlay.Apply(pose, full.Anim), null, restPitch, default, twoHandCarry, left);
                // The frame correction fades from fully applied at weight zero to the identity at
                // weight one. At weight 0.25, the angles move a quarter of the way to the overlay
                // and three quarters of the correction stays.
                var tint = Quaternion.Slerp(Quaternion.Identity,
                    Quaternion.CreateFromRotationMatrix(Matrix4x4.Transpose(SwingContact.FrameRotation(in blow))), 1f - weight);
                attitude = Matrix4x4.CreateRotationY(float.Lerp(blow.Roll, over.Roll, weight))
                         * Matrix4x4.CreateRotationZ(float.Lerp(blow.Pitch, over.PitchZ, weight))
                         * Matrix4x4.CreateRotationY(float.Lerp(blow.Yw + blow.WeaponYaw, over.Yaw, weight))
                         * Matrix4x4.CreateFromQuaternion(tint);
            }
            // The angle fields are zero because the matrix carries the whole attitude.
            return new BladeAttitudeOf(0f, 0f, 0f, attitude);
        }

        float? guard_ = null;
        var rollAngle = 0f;
        var yaw = 0f;

        // Holding the ready stance in front.
        if (!left && player.BlockGuard > 0f && !player.IsSwinging && !ShieldState(in player))
        {
            // The ready stance replaces the arm angle outright and adds a roll and a quarter-turn
            // yaw.
            guard_ = GuardPitch;
            rollAngle = -1.22f;
            yaw = MathF.PI / 2f;
        }

        // A two-handed carry replaces the grip angle and rest pitch of the weapon hand.
        var armAngle = left
            ? pose.ArmLeft + GripAngle + restPitch
            : guard_ ?? (twoHandCarry is { } carry ? pose.ArmRight + carry : pose.ArmRight + GripAngle + restPitch);
        // An overlay's authored weapon angle pulls the hold toward its own by the overlay's weight.
        if (!left && player.Anim is { WeaponAngle: { } ownerPlayed } playedAnim)
            armAngle += (ownerPlayed - MathF.PI / 2f - armAngle) * playedAnim.Weight;
        // Carry clamp for the non-blow path: a weight of one or more snaps to the clamped angle, a
        // lower weight interpolates, and zero leaves the angle unchanged.
        if (guard.Carry is { } carryCurve)
        {
            var solidAngle = SwingContact.FloorSolidPitch(guard.HandMetres, carryCurve, armAngle, guard.CarryFloorMetres);
            armAngle = guard.CarryWeight >= 1f ? solidAngle : float.Lerp(armAngle, solidAngle, Math.Clamp(guard.CarryWeight, 0f, 1f));
        }

        // Roll is applied only in the ready stance; otherwise the blade rolls by zero.
        return new BladeAttitudeOf(guard_ == null ? 0f : rollAngle, armAngle, (left ? pose.ArmYawLeft : pose.ArmYaw) + yaw, Blow: null);
    }

    /// <summary>
    /// Signed leg angle for the current walk phase, scaled by sprint-blended amplitude and walk
    /// intensity.
    /// </summary>
    private static float StrideOf(in CharacterState player)
    {
        // Sprinting swings the legs further than jogging, so a run reads as a run rather than a walk taken quicker.
        var amplitude = float.Lerp(StrideAmplitude, SprintStrideAmplitude, player.SprintBlend);
        var absSidestep = MathF.Abs(player.Sidestep);
        // Strafing sideways shortens the forward stride.
        var planted = MathF.Sqrt(MathF.Max(0f, 1f - absSidestep * absSidestep));
        return MathF.Sin(player.WalkPhase) * amplitude * player.WalkIntensity * planted;
    }

    /// <summary>
    /// Computes the base gait first; each special case below returns early, so the earlier checks
    /// take priority over later ones.
    /// </summary>
    private static Pose PoseOnFoot(CharacterState player, bool holdingItem, BlowPose? fighting)
    {
        var absSidestep = MathF.Abs(player.Sidestep);
        var legLeft = StrideOf(in player);
        var legRight = -legLeft;
        var swing = MathF.Sin(player.WalkPhase);
        var lift = FootLift * player.WalkIntensity * (0.45f + GuardAngle * player.SprintBlend);
        // Each foot lifts only on its own half of the cycle. Squaring eases the lift, so at swing
        // 0.5 the left foot rises by a quarter of the full lift.
        var footLeft = swing > 0f ? lift * swing * swing : 0f;
        var footRight = swing < 0f ? lift * swing * swing : 0f;
        float side = MathF.Sign(player.Sidestep);
        var straddle = SidestepAmplitude * player.WalkIntensity * absSidestep;
        var toRight = player.Sidestep > 0f;
        // Spread follows the sidestep sign. The foot trailing the step direction is scaled by
        // SidestepTrail, and no sidestep gives a sign of zero and no spread.
        var spreadLeft = swing > 0f ? side * straddle * (toRight ? SidestepTrail : 1f) * swing * swing : 0f;
        var spreadRight = swing < 0f ? side * straddle * (toRight ? 1f : SidestepTrail) * swing * swing : 0f;
        var bob = float.Lerp(WalkBob, SprintBob, player.SprintBlend);
        // Taking the absolute value of the swing dips the body twice per stride cycle.
        var bodyBob = -MathF.Abs(swing) * bob * player.WalkIntensity;
        // Arms counter-swing the legs.
        var armLeft = -legLeft * ArmSwingRatio;
        var armRight = -legRight * ArmSwingRatio;
        var armYaw = 0f;
        var armYawLeft = 0f;

        if (SpearPlanOf(in player) is { } spear)
        {
            // The lunge blends from the rest pose toward the spear's arm targets by Ease and its
            // legs by Lunge. AimedIn then combines rest and lunged.
            var rest = AtRestPose(in player, holdingItem);
            var lunged = new Pose(
                float.Lerp(legLeft, 0.4f, spear.Lunge), float.Lerp(legRight, -0.25f, spear.Lunge),
                float.Lerp(rest.ArmLeft, spear.LeftSwing, spear.Ease), float.Lerp(rest.ArmRight, spear.Swing, spear.Ease),
                float.Lerp(rest.ArmYaw, 0f, spear.Ease), 0f, bodyBob,
                MathF.Max(footLeft, spear.Hop * WorldScale.ToVoxels(DrainedGuard)), footRight,
                float.Lerp(rest.ArmYawLeft, spear.LeftYaw, spear.Ease), 0f, spreadLeft, spreadRight,
                spear.Twist, spear.Bend, 0f, 0f, WorldScale.ToVoxels(spear.ShiftMetres), 0f);
            return AimedIn(in player, in rest, in lunged);
        }

        // Reload poses apply only to muskets; other held items fall through.
        if (player.ReloadProgress > 0f && player.Held == Archetype.Musket)
        {
            var reload = ShootingPose.Reload(player.IsPistol, player.ReloadProgress);
            return new Pose(legLeft, legRight,
                float.Lerp(armLeft, reload.ArmLeft, reload.Weight), float.Lerp(armRight, reload.ArmRight, reload.Weight),
                reload.ArmYawRight, 0f, bodyBob, footLeft, footRight, reload.ArmYawLeft, 0f, spreadLeft, spreadRight,
                0f, 0f, 0f, 0f, 0f, 0f);
        }

        if (player.EatProgress > 0f)
        {
            var eat = EatWeight(player.EatProgress);
            // Points the right arm from the right shoulder toward the mouth, blended in by the
            // eating weight.
            var (mouthArm, mouthYaw) = ArmAngles(ModelLibrary.Mouth - ModelLibrary.ShoulderRight);
            armRight = float.Lerp(armRight, mouthArm, eat);
            armYaw = float.Lerp(armYaw, mouthYaw, eat);
            return new Pose(legLeft, legRight, armLeft, armRight, armYaw, 0f, bodyBob, footLeft, footRight, armYawLeft, 0f,
                spreadLeft, spreadRight, 0f, 0f, 0f, 0f, 0f, 0f);
        }

        // If Aim returns no pose, control falls through to the blow and carry cases.
        if (player.IsAiming && player.Held is { } held
            && ShootingPose.Aim(held, player.IsPistol, player.AimPitch, player.FireRecoil) is { } aim)
        {
            armRight = aim.ArmRight;
            armYaw = aim.ArmYawRight;
            if (aim.ArmLeft is { } aimLeft)
                armLeft = aimLeft;
            if (aim.ArmYawLeft is { } aimYawLeft)
                armYawLeft = aimYawLeft;
            // A second pistol aims with the free hand, mirrored.
            var offHand = player.DualWield && player.IsPistol && !aim.ArmLeft.HasValue;
            if (offHand && ShootingPose.Aim(held, true, player.AimPitch, player.OffRecoil) is { } off)
            {
                armLeft = off.ArmRight;
                armYawLeft = -off.ArmYawRight;
            }
            // Torso yaw is dropped when a second pistol aims, so both arms keep their own aim.
            return new Pose(legLeft, legRight, armLeft, armRight, armYaw, offHand ? 0f : aim.TorsoYaw, bodyBob, footLeft, footRight,
                armYawLeft, aim.BodyPitch, spreadLeft, spreadRight, 0f, 0f, 0f, 0f, 0f, 0f);
        }

        if (fighting is { } blow)
        {
            var (bladeArm, bladeYaw) = ArmFromWorld(in blow);
            // In-air smashes use the blow's dip; otherwise the body drop is derived from the blow.
            // Either way the drop is converted to voxels and lowers the bob.
            var drop = SmashInTheAir(in player) ? blow.DipMetres : SwingContact.BodyDropMetres(in blow);
            var freeArm = armLeft + blow.FreeArm;
            var freeYaw = armYawLeft + blow.FreeYaw;
            // Off blends the free arm toward a second blade's arm angles, from 0 for none to 1 for
            // fully on it.
            if (blow.Off > 0f)
            {
                var offBlade = SwingContact.OffBlade(in blow);
                var (offArm, offYaw) = ArmFromWorld(in offBlade);
                freeArm = float.Lerp(freeArm, offArm, blow.Off);
                freeYaw = float.Lerp(freeYaw, offYaw, blow.Off);
            }
            // LegsReplace makes the stance angles replace the stride rather than add to it.
            return new Pose(
                blow.LegsReplace ? blow.StanceLeft : legLeft + blow.StanceLeft,
                blow.LegsReplace ? blow.StanceRight : legRight + blow.StanceRight,
                freeArm, bladeArm, bladeYaw, 0f, bodyBob - WorldScale.ToVoxels(drop), footLeft, footRight, freeYaw, 0f,
                spreadLeft, spreadRight, blow.Twist, blow.Bend, blow.Side, blow.Turn, WorldScale.ToVoxels(blow.ShiftMetres), blow.Grip);
        }

        if (holdingItem && player.Held == Archetype.Musket)
        {
            // Pistols keep the swinging arms unchanged; long muskets take a two-hand hold that
            // keeps 15% of the swing plus the chest bulge.
            if (!player.IsPistol)
            {
                var chest = player.ChestBulge * 0.7f;
                armRight = GuardAngle + chest + armRight * 0.15f;
                armLeft = 1.25f + chest + armLeft * 0.15f;
                armYaw = 0.5f;
                armYawLeft = -1.15f;
            }
        }
        else if (holdingItem && TwoHanded(in player))
        {
            armRight = CombatTuning.Current.TwoHandCarryArm;
            armYaw = CombatTuning.Current.TwoHandCarryYaw;
        }
        else if (holdingItem)
        {
            // A one-handed carry holds near the guard angle and keeps 35% of the swing.
            armRight = GuardAngle + armRight * 0.35f;
        }

        return new Pose(legLeft, legRight, armLeft, armRight, armYaw, 0f, bodyBob, footLeft, footRight, armYawLeft, 0f,
            spreadLeft, spreadRight, 0f, 0f, 0f, 0f, 0f, 0f);
    }

    public void Draw(ShaderProgram shader, Player player, bool holdingItem)
        => Draw(shader, CharacterState.Of(player), player.Equipment, holdingItem);

    /// <summary>The weapon held in both hands, if the drawn or resting hold is a two-handed one.</summary>
    private static (ItemFrame, float, HeldStyle)? TwoHandWeapon(in CharacterState player, Equipment equipment, WeaponInHand? inHand)
    {
        // A weapon in hand takes precedence. Otherwise the main hand must be a melee weapon, and
        // its resting style decides.
        if (inHand is { } hand)
        {
            var style = Reconciled(in player, hand.Style);
            return IsTwoHand(style) ? (hand.Frame, hand.ItemScale, style) : null;
        }
        var main = equipment.MainHand;
        if (main == null || main.Category != ItemCategory.Weapon)
            return null;
        if (Archetypes.IsRanged(main.Archetype))
            return null;
        var restStyle = Reconciled(in player, RestStyleFor(main));
        return IsTwoHand(restStyle) ? (ItemFrames.Of(main), RangedHold.ItemScaleFor(main), restStyle) : null;
    }

    /// <summary>
    /// Where the free hand takes hold of a two-handed weapon, and how far its arm swings onto it; none when the
    /// pose has no grip or the weapon is one-handed.
    /// </summary>
    internal SupportHand? SupportHandOf(CharacterState player, Pose pose, Equipment equipment, bool holdingItem, WeaponInHand? inHand)
    {
        // The negated grip test also rejects a NaN grip.
        if (!(pose.Grip > 0f) || !holdingItem || player.Stowed || !HandsFree(in player))
            return null;
        if (TwoHandWeapon(in player, equipment, inHand) is not { } weapon)
            return null;
        var (frame, itemScale, style) = weapon;

        var tuning = CombatTuning.Current;
        var hold = MeleeHold(frame, player, pose, holdingItem, itemScale, style);
        var unit = frame.Scale * itemScale;
        // The off hand sits at least DrainedGuard, in voxels, along the grip, and along is the gap
        // between the two hands, never negative.
        var offHandScoot = MathF.Max(WorldScale.ToVoxels(DrainedGuard), hold.Scoot - WorldScale.ToVoxels(tuning.TwoHandOffHandMetres));
        var along = MathF.Max(0f, hold.Scoot - offHandScoot);
        if (SpearGrip(in player))
        {
            // A spear's free hand slides up the shaft with the grip, and back as the blow slides.
            var shaft = (frame.FilledHigh.Y - frame.FilledLow.Y) * unit - hold.Scoot;
            var spread = MathF.Min(WorldScale.ToVoxels(tuning.SpearOffHandMetres), SidestepTrail * MathF.Max(0f, shaft));
            var grip = Math.Clamp(pose.Grip, 0f, 1f);
            var slide = Math.Clamp(FightingPose(in player, holdingItem) is { } blow ? blow.Slide : 0f, 0f, 1f);
            along = hold.Scoot + spread * grip * grip * (1f - slide);
        }

        // Dividing along by unit turns it back into item units before the hold transform, then the
        // seated offset places the handle in rig space.
        var handle = Vector3.Transform(new Vector3(frame.LocalPivot.X, frame.LocalPivot.Y + along / unit, frame.LocalPivot.Z), hold.Local) + hold.Seated;
        var (reachArm, reachYaw) = ArmAngles(handle - ShoulderPoint(ModelLibrary.ShoulderLeft, GapArmLeft));
        var reached = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, reachArm, reachYaw) + GapArmLeft;
        // Half the distance between the handle and where the arm actually ends.
        var gap = (handle - reached).Length() / 2f;
        // The hand lets go once the handle is further than the arm can reach.
        var reachable = 1f - Smooth01((gap - tuning.TwoHandGripLetGoMetres) / 0.3f);
        var weight = Math.Clamp(pose.Grip, 0f, 1f) * reachable;
        var armLeft = float.Lerp(pose.ArmLeft, reachArm, weight);
        var armYawLeft = float.Lerp(pose.ArmYawLeft, reachYaw, weight);
        var hand = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, armLeft, armYawLeft) + GapArmLeft;
        // The hand is shifted the rest of the way toward the handle by the same weight, so at full
        // weight it lands on the handle.
        var shift = GapArmLeft + (handle - hand) * weight;
        return new SupportHand(handle, gap, reachable, weight, armLeft, armYawLeft, shift, hand + (handle - hand) * weight);
    }

    public RigMatrices Matrices(CharacterState player, Equipment equipment, bool holdingItem, WeaponInHand? inHand = null, WeaponInHand? offInHand = null)
        => Matrices(player, PoseFor(player, holdingItem), equipment, holdingItem, inHand, offInHand);
}
