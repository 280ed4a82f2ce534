using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Rendering;

public sealed partial class CharacterRig
{
    /// <summary>Smoothstep over 0..1: flat at both ends, 0 below and 1 above; NaN reads as 0.</summary>
    public static float Smooth01(float x)
    {
        if (!(x > 0f))
        {
            return 0f;
        }
        if (x >= 1f)
        {
            return 1f;
        }
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Whether the body can take a fighting pose at all: standing on its own feet, not riding (a
    /// person is drawn on foot as Free), and not holding a ranged weapon, which aims rather than swings.
    /// </summary>
    internal static bool CanFight(in CharacterState state) =>
        state.Repose == Entities.Repose.Standing
        && state.Ride is RidePose.None or RidePose.Free
        && !(state.Held is { } held && Archetypes.IsRanged(held));

    /// <summary>
    /// The pose the hit test samples for the blow the state is throwing, or the smash it is in;
    /// null while nothing is swung. It reads the same cue, body and tuning as the player's blade
    /// (<see cref="EntityManager.PlayerBlade"/>), so the drawn blade is where the hits are.
    /// </summary>
    public static BlowPose? FightingPose(in CharacterState state, bool holdingItem)
    {
        if (!holdingItem || !CanFight(in state))
        {
            return null;
        }
        var tuning = CombatTuning.Current;
        // A smash and a lead-out are the state's own cue's; only a blow may be rebuilt from the older fields.
        var own = state.Cue;
        if (own.Smash != SmashPhase.None && !state.Anim.Replaces)
        {
            return SmashPoseOf(in state, holdingItem, in own, tuning);
        }
        if (!state.IsSwinging)
        {
            return LeadOutPose(in state, holdingItem, in own, tuning);
        }
        var cue = CueOf(in state);
        var body = new BodyContext(state.WalkIntensity, cue.Aloft, false, cue.Air);
        float entry = SwingContact.EntryChain(in cue);
        // A chained blow starts from where the blow it enters from had got to.
        var from = entry > 0f ? SwingContact.StartPose(in cue, default, default, tuning, in body) : default(BlowPose);
        return SwingContact.Sample(cue.Set, cue.Blow, state.SwingProgress, in from, entry, tuning, in body, cue.ChainLength);
    }

    /// <summary>
    /// The smash's pose in its phase: the gather from the blow it cut short (else from the carry),
    /// the impact from where a short dive stopped, and the recovery standing up into the carry or
    /// the guard as the carry's weight comes back.
    /// </summary>
    private static BlowPose SmashPoseOf(in CharacterState state, bool holdingItem, in SwingCue cue, CombatConfig tuning)
    {
        var body = new BodyContext(state.WalkIntensity, cue.Aloft, false, cue.Air);
        var previous = cue.Smash switch
        {
            // The blow the gather cut short, drawn where it had got to from its own start.
            SmashPhase.Gather when cue.Last.Kind == EntryKind.Blow => Aloft(CutPose(in cue, tuning, in body), cue.Aloft),
            SmashPhase.Gather => cue.Entry.Kind == EntryKind.Blow
                ? SwingContact.Sample(cue.Entry.Set, cue.Entry.Blow, cue.Entry.Progress, default, 0f, tuning, in body)
                : RestPose(in state, holdingItem),
            SmashPhase.Impact when cue.Last.Kind != EntryKind.None
                => SwingContact.SmashPose(cue.Set, SmashPhase.Dive, cue.Last.Progress, default, tuning),
            _ => default(BlowPose),
        };
        var pose = SwingContact.SmashPose(cue.Set, cue.Smash, cue.SmashProgress, in previous, tuning);
        return cue.Smash == SmashPhase.Recover ? Recovered(in pose, cue.SmashProgress, in state, holdingItem) : pose;
    }

    /// <summary>The blow the cue last ended, where it got to, sampled from its own start as it was drawn.</summary>
    private static BlowPose CutPose(in SwingCue cue, CombatConfig tuning, in BodyContext smashing)
    {
        // The blow is drawn on the body it was swung with.
        var body = smashing;
        float entry = SwingContact.EntryChain(in cue);
        var start = entry > 0f ? SwingContact.StartPose(in cue, default, default, tuning, in body) : default(BlowPose);
        return SwingContact.Sample(cue.Last.Set, cue.Last.Blow, cue.Last.Progress, in start, entry, tuning, in body, cue.ChainLength);
    }

    /// <summary>In the air a smash drops by its dip alone: the stance's sink of the blow it starts from is taken into the dip.</summary>
    private static BlowPose Aloft(in BlowPose pose, bool aloft) =>
        aloft ? pose with { DipMetres = SwingContact.BodyDropMetres(in pose) } : pose;

    /// <summary>A smash's recovery taken toward the carry by the carry's own weight (see <see cref="CarryWeightOf"/>).</summary>
    private static BlowPose Recovered(in BlowPose pose, float progress, in CharacterState state, bool holdingItem)
    {
        float back = Smooth01((progress - SwingContact.RecoverHold) / (1f - SwingContact.RecoverHold));
        return back > 0f ? SwingContact.Blend(in pose, RestPose(in state, holdingItem), back) : pose;
    }

    /// <summary>
    /// The lead-out of the blow or smash the cue last ended: that blow where it got to, sampled from
    /// its own start as it was drawn, eased into the carry over the lead; null once the lead has run.
    /// </summary>
    private static BlowPose? LeadOutPose(in CharacterState state, bool holdingItem, in SwingCue cue, CombatConfig tuning)
    {
        if (!(cue.LeadSeconds > 0f) || cue.LeadAge >= cue.LeadSeconds)
        {
            return null;
        }
        var last = cue.Last;
        BlowPose from;
        if (last.Kind == EntryKind.Blow)
        {
            var body = new BodyContext(state.WalkIntensity, cue.Aloft, false, cue.Air);
            float entry = SwingContact.EntryChain(in cue);
            var start = entry > 0f ? SwingContact.StartPose(in cue, default, default, tuning, in body) : default(BlowPose);
            from = SwingContact.Sample(last.Set, last.Blow, last.Progress, in start, entry, tuning, in body, cue.ChainLength);
        }
        else if (last.Kind == EntryKind.Smash)
        {
            from = Recovered(SwingContact.SmashPose(last.Set, SmashPhase.Recover, last.Progress, default, tuning), last.Progress, in state, holdingItem);
        }
        else
        {
            return null;
        }
        float age = Math.Clamp(MathF.Max(0f, cue.LeadAge) / cue.LeadSeconds, 0f, 1f);
        var led = SwingContact.Blend(in from, RestPose(in state, holdingItem), SwingContact.Ease(age));
        // A two-hander's guard raised over the lead-out takes the haft from where the lead-out had it.
        return state.BlockGuard > 0f && cue.GuardHeld is not null && TwoHanded(state) && last.Kind == EntryKind.Blow
            ? led with { Grip = GuardGripOf(in state, tuning) }
            : led;
    }

    /// <summary>
    /// A two-hander's grip on the haft under its guard: from what the lead-out of the last blow was
    /// drawing the instant the guard went up (LeadAge less GuardHeld into it; nothing for a guard raised
    /// from rest or after the lead-out) up to the haft over twoHandGuardGripSeconds of the time it is held.
    /// </summary>
    internal static float GuardGripOf(in CharacterState state, CombatConfig tuning)
    {
        var cue = state.Cue;
        float held = cue.GuardHeld ?? 0f;
        float left = 0f;
        if (cue.Last.Kind == EntryKind.Blow && cue.LeadSeconds > 0f && cue.LeadAge - held < cue.LeadSeconds)
        {
            var body = new BodyContext(state.WalkIntensity, cue.Aloft, false, cue.Air);
            float entry = SwingContact.EntryChain(in cue);
            var start = entry > 0f ? SwingContact.StartPose(in cue, default, default, tuning, in body) : default(BlowPose);
            float grip = SwingContact.Sample(cue.Last.Set, cue.Last.Blow, cue.Last.Progress, in start, entry, tuning, in body, cue.ChainLength).Grip;
            float raisedAt = Math.Clamp(MathF.Max(0f, cue.LeadAge - held) / cue.LeadSeconds, 0f, 1f);
            left = Math.Clamp(grip, 0f, 1f) * (1f - SwingContact.Ease(raisedAt));
        }
        return left + (1f - left) * SwingContact.Ease(Math.Clamp(held / MathF.Max(1e-4f, tuning.TwoHandGuardGripSeconds), 0f, 1f));
    }

    /// <summary>
    /// The carry a blow starts from and leads out into, as a blow pose: the body as it stands with
    /// nothing swung (the guard, the reach for a sheath and the two-handed grip in it), its weapon
    /// arm and blade turned into the world so the blow's path draws them where the carry does.
    /// </summary>
    public static BlowPose RestPose(in CharacterState state, bool holdingItem)
    {
        var carry = state with
        {
            IsSwinging = false,
            Cue = state.Cue with { Active = false, Smash = SmashPhase.None, SmashProgress = 0f, Last = default, LeadAge = 0f, LeadSeconds = 0f },
        };
        var pose = PoseFor(carry, holdingItem);
        // A sheath's keys turn the waist over a blow as well; the carry's waist is the one before them.
        var waist = CarryReachOf(carry) > 0f ? PoseFor(carry with { SheathReach = 0f }, holdingItem) : pose;
        var frame = SwingContact.FrameRotation(new BlowPose(0f, 0f, 0f, 0f, waist.WaistTwist, waist.WaistBend, waist.WaistSide, waist.Turn,
            0f, 0f, 0f, 0f, false, 0f, 0f, 0f));
        float spin = waist.WaistTwist + waist.Turn;

        // The arm: its direction in the world, read the way round nearest its own swing.
        var arm = Vector3.TransformNormal(SwingContact.ArmDirection(pose.ArmRight, pose.ArmYaw), frame);
        float a = MathF.Acos(Math.Clamp(-arm.Y, -1f, 1f));
        float yw = MathF.Atan2(-arm.Z, arm.X);
        // Of the readings of one direction (the swing a turn on, or the other way round with the
        // yaw half a turn on) the one nearest the arm's own swing, so a blend into it takes the short way.
        float same = pose.ArmRight + MathF.IEEERemainder(a - pose.ArmRight, MathF.Tau);
        float other = pose.ArmRight + MathF.IEEERemainder(-a - pose.ArmRight, MathF.Tau);
        (a, yw) = MathF.Abs(other - pose.ArmRight) < MathF.Abs(same - pose.ArmRight) ? (other, yw + MathF.PI) : (same, yw);
        yw = pose.ArmYaw + spin + MathF.IEEERemainder(yw - pose.ArmYaw - spin, MathF.Tau);

        // The blade as the carry draws it: the guard's, the two-handed carry's or the rest pitch.
        var config = CombatTuning.Current;
        var style = carry.Held is { } held ? Reconciled(in carry, RestStyleFor(held, carry.Sheath)) : HeldStyle.Standard;
        float roll = 0f, pitch, yaw = pose.ArmYaw;
        if (carry.BlockGuard > 0f && !ShieldState(in carry))
        {
            (roll, pitch, yaw) = (-1.22f, GuardPitch, pose.ArmYaw + MathF.PI / 2f);
        }
        else if (holdingItem && IsTwoHand(style))
        {
            pitch = pose.ArmRight + TwoHandCarryOffset(in carry, config, CarryReachOf(Settled(carry)));
        }
        else
        {
            float rest = config.RestWeaponPitchDegrees + (style == HeldStyle.AxeRest ? config.AxeRestPitchDegrees : 0f);
            pitch = pose.ArmRight + GripAngle + rest * (MathF.PI / 180f);
        }
        var (bladeRoll, bladePitch, bladeYaw) = (roll, pitch, yaw + spin);
        if (MathF.Abs(waist.WaistBend) > 1e-6f || MathF.Abs(waist.WaistSide) > 1e-6f)
        {
            (bladeRoll, bladePitch, bladeYaw) = YzyNear(
                Matrix4x4.CreateRotationY(roll) * Matrix4x4.CreateRotationZ(pitch) * Matrix4x4.CreateRotationY(yaw) * frame,
                roll, pitch, yaw + spin);
        }

        return new BlowPose(
            a, yw, bladePitch, bladeRoll, waist.WaistTwist, waist.WaistBend, waist.WaistSide, waist.Turn,
            0f, pose.Shift * Belnozo.World.WorldScale.MetresPerVoxel, 0f, 0f, false, 0f, 0f, pose.Grip, bladeYaw - yw);
    }

    /// <summary>
    /// A rotation as turns about Y, Z and Y again (roll, pitch, yaw, the way
    /// <see cref="SwingContact.BladeWorld"/> builds it), of its two readings the one nearest the angles given.
    /// </summary>
    private static (float Roll, float Pitch, float Yaw) YzyNear(in Matrix4x4 m, float roll, float pitch, float yaw)
    {
        var up = Vector3.TransformNormal(Vector3.UnitY, m);
        float beta = MathF.Acos(Math.Clamp(up.Y, -1f, 1f));
        float gamma = MathF.Atan2(up.Z, -up.X);
        var left = m * Matrix4x4.CreateRotationY(-gamma) * Matrix4x4.CreateRotationZ(-beta);
        float alpha = MathF.Atan2(-left.M13, left.M11);
        static float Near(float angle, float to) => to + MathF.IEEERemainder(angle - to, MathF.Tau);
        // The same turn read the other way: the pitch negated, the two yaws half a turn on.
        var one = (Near(alpha, roll), Near(beta, pitch), Near(gamma, yaw));
        var other = (Near(alpha + MathF.PI, roll), Near(-beta, pitch), Near(gamma + MathF.PI, yaw));
        float Off((float R, float P, float Y) t) => MathF.Abs(t.R - roll) + MathF.Abs(t.P - pitch) + MathF.Abs(t.Y - yaw);
        return Off(one) <= Off(other) ? one : other;
    }

    /// <summary>Whether the hands share a pair of blades, one in each.</summary>
    internal static bool PairState(in CharacterState player) => player.DualBlades;

    /// <summary>How a pair's off blade rests: an axe leans at the axe's rest, anything else hangs plain.</summary>
    internal static HeldStyle PairRestStyle(in CharacterState player) =>
        player.Held is { } held ? OneHanded(RestStyleFor(held)) : HeldStyle.Standard;

    /// <summary>A pair's swing cue rebuilt from the older swing fields: the pair's set, at the first blow of the style swung.</summary>
    internal static SwingCue LegacyDualCue(in CharacterState state)
    {
        var set = state.Held == Archetype.Axe ? SwingSet.DualAxes : SwingSet.DualDaggers;
        var table = SwingContact.Table(set);
        var style = state.SwingStyle;
        int blow = Math.Max(0, Array.FindIndex(table, b => b.Style == style));
        return new SwingCue(state.IsSwinging, set, blow, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, 0f, false);
    }

    /// <summary>How far the weapon arm has gone to its sheath, eased: 0 at the carry, 1 at the sheath.</summary>
    internal static float CarryReachOf(in CharacterState player) => Smooth01(player.SheathReach);

    /// <summary>The off arm's share of a paired reach: it follows the weapon arm a little behind.</summary>
    internal static float LeftReachOf(float glide) => Smooth01((glide - 0.2f) / 0.8f);

    /// <summary>
    /// What reaching for a sheath does to the waist and the free arm, at full reach and standing:
    /// the twist, bend and side lean, and the free arm's swing. A hip sheath turns the body to the
    /// left hip and bends it over; a back sheath turns it the other way and straightens it. The
    /// stride walks some of it off.
    /// </summary>
    private static (float Twist, float Bend, float Side, float ArmLeft) SheathKeys(SheathSlot slot, float glide, float stride)
    {
        var (twist, bend, side, arm) = slot switch
        {
            SheathSlot.Hip => (0.35f, 0.15f, 0.1f, 0.2f),
            SheathSlot.Back => (-0.2f, -0.12f, 0f, 0f),
            _ => (0f, 0f, 0f, 0f),
        };
        float weight = Math.Clamp(glide, 0f, 1f) * (1f - 0.5f * Math.Clamp(MathF.Abs(stride), 0f, 1f));
        return (twist * weight, bend * weight, side * weight, arm * weight);
    }

    /// <summary>
    /// The carry angle of a two-handed weapon held in both hands, added to the weapon arm: the
    /// configured carry pitch, an axe's steeper, easing away as the arm reaches for the sheath.
    /// </summary>
    private static float TwoHandCarryOffset(in CharacterState player, CombatConfig config, float reach)
    {
        bool axe = player.Held is Archetype.Axe or Archetype.Pickaxe;
        float pitch = axe ? config.TwoHandCarryPitchAxe : config.TwoHandCarryPitch;
        return pitch * (1f - Math.Clamp(reach, 0f, 1f));
    }

    /// <summary>Whether the free hand may take hold of the weapon: no shield, nothing else and no food in it, no second blade.</summary>
    private static bool HandsFree(in CharacterState player) =>
        !ShieldState(in player) && !player.HandOther && !(player.EatProgress > 0f) && !player.DualBlades;

    /// <summary>Whether the body is smashing down from the air.</summary>
    private static bool SmashInTheAir(in CharacterState player) =>
        player.Cue.Smash != SmashPhase.None && player.Cue.Aloft;

    /// <summary>How far a raised guard has come up: the raise the cue carries, whole when it carries none.</summary>
    internal static float GuardRaiseOf(in SwingCue cue) => cue.GuardRaise > 0f ? Math.Clamp(cue.GuardRaise, 0f, 1f) : 1f;
}
