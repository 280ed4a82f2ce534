using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>One key of a blow: where over the blow's progress it falls, and the pose there.</summary>
public readonly record struct BlowKey(float P, BlowPose Pose)
{
    public float Twist => Pose.Twist;
    public float Turn => Pose.Turn;
}

/// <summary>
/// The parts of the body a blow moves, each on its own clock: the hips lead the blade, the lean
/// and the free arm follow it, and the feet step in once on the way to the impact.
/// </summary>
public enum BlowGroup
{
    Blade,
    Attitude,
    Waist,
    Bend,
    FreeArm,
    Stance,
}

/// <summary>
/// The pose and contact half: each blow's keys (S, W, I and F), the pose sampled between them, the
/// window and the arc the blade can touch in, the air smash's keys, and the floor the drawn blade
/// is kept out of.
/// </summary>
public static partial class SwingContact
{
    /// <summary>How high the hips stand over the feet, in metres: what a stepped leg is measured against.</summary>
    public const float HipHeightMetres = 0.85f;

    // The stance law: the lead foot steps at least this far, the trail foot this far back, and a
    // walked shift turns into a leg angle no steeper than asin of the cap.
    private const float LeadStep = 0.45f;
    private const float TrailStep = 0.25f;
    private const float WalkedCap = 0.8f;

    // A run plants the step at this share less, all of it at a full run.
    private const float RunningPlant = 0.6f;

    // How long after the impact a blow's follow-through lands when its table gives none.
    private const float FollowSpan = 0.25f;

    // The trail is drawn a little before the window opens and a little after it closes.
    private const float TrailLead = 0.04f;
    private const float TrailTail = 0.06f;

    // How long the recovery holds the impact before it stands up, as a share of its progress.
    internal const float RecoverHold = 0.35f;

    // How many poses a cone's slice is read at, ends included.
    private const int ConeSamples = 9;

    // The walks the floor guards take, in radians a step.
    private const float SeekStep = 0.0017f;
    private const float GuardStep = 0.005f;

    // ---- The keys -----------------------------------------------------------------------------

    private static BlowPose Key(float a, float yw, float pitch, float roll, float twist, float bend, float side,
        float turn, float dip, float shift, float freeArm, float freeYaw)
        => new(a, yw, pitch, roll, twist, bend, side, turn, dip, shift, 0f, 0f, false, freeArm, freeYaw, 0f);

    // Each shape's keys for a right hand, in the world around the facing: A is the arm's swing up
    // from hanging, Yw its turn to the left, Pitch the blade's tilt from upright (minus forward),
    // Roll its edge's turn. S is the start worked out from the guard, W the wind, I the impact and
    // F the follow-through.

    // The thrust: drawn back low at the hip, driven straight out.
    private static readonly (BlowPose S, BlowPose W, BlowPose I, BlowPose F) StabKeys = (
        Key(0.9f, 0.2f, -1.3f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f, 0.1f),
        Key(0.45f, -0.35f, -1.45f, -0.2f, -0.3f, -0.05f, 0f, -0.2f, 0.02f, -0.03f, 0.3f, 0.2f),
        Key(1.5f, 0.05f, -1.57f, 0f, 0.2f, 0.15f, 0f, 0.15f, 0.05f, 0.09f, -0.45f, 0.4f),
        Key(1.55f, 0.05f, -1.57f, 0f, 0.25f, 0.18f, 0f, 0.2f, 0.05f, 0.11f, -0.5f, 0.45f));

    // A lunge's own start: coiled further back than a jab's wind.
    private static readonly BlowPose CoiledStart =
        Key(0.4f, -0.3f, -1.4f, -0.2f, -0.25f, -0.08f, 0f, -0.15f, 0.03f, -0.05f, 0.35f, 0.2f);

    // The cut from over the right shoulder down across the body to the left hip.
    private static readonly (BlowPose S, BlowPose W, BlowPose I, BlowPose F) SweepLeftKeys = (
        Key(1.6f, -0.5f, -0.6f, 0.3f, -0.2f, 0f, 0f, -0.1f, 0f, 0f, 0.1f, 0f),
        Key(2.3f, -0.9f, 0.5f, 0.6f, -0.5f, -0.05f, 0.05f, -0.2f, 0f, -0.02f, 0.3f, 0.1f),
        Key(1.35f, 0.1f, -1.6f, 0.6f, 0.1f, 0.2f, -0.05f, 0.1f, 0.06f, 0.08f, -0.5f, -0.6f),
        Key(0.7f, 1.1f, -2.3f, 0.6f, 0.45f, 0.15f, -0.1f, 0.3f, 0.04f, 0.07f, -0.4f, -0.5f));

    // The same diagonal back up: from the left hip to over the right shoulder, the roll mirrored.
    private static readonly (BlowPose S, BlowPose W, BlowPose I, BlowPose F) SweepRightKeys = (
        Key(1.0f, 0.6f, -1.8f, -0.3f, 0.2f, 0f, 0f, 0.1f, 0f, 0f, -0.1f, 0.1f),
        Key(0.55f, 1.0f, -2.4f, -0.6f, 0.45f, 0.1f, -0.05f, 0.25f, 0.02f, 0.02f, -0.3f, 0.3f),
        Key(1.4f, -0.1f, -1.5f, -0.6f, -0.1f, 0.1f, 0.05f, -0.1f, 0.04f, 0.06f, -0.5f, 0.6f),
        Key(2.2f, -0.9f, 0.4f, -0.6f, -0.45f, 0f, 0.05f, -0.25f, 0.02f, 0.05f, -0.4f, 0.5f));

    // The chop: raised up over the head and back, folded down into the blow.
    private static readonly (BlowPose S, BlowPose W, BlowPose I, BlowPose F) OverheadKeys = (
        Key(1.4f, 0.2f, -0.8f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0.1f),
        Key(2.8f, 0.15f, 1.2f, 0f, -0.2f, -0.15f, 0f, -0.1f, 0f, -0.03f, 0.5f, 0.2f),
        Key(1.25f, 0.05f, -1.8f, 0f, 0.15f, 0.4f, 0f, 0.05f, 0.08f, 0.08f, -0.4f, 0.3f),
        Key(0.8f, 0.05f, -2.4f, 0f, 0.2f, 0.35f, 0f, 0.1f, 0.07f, 0.08f, -0.3f, 0.3f));

    /// <summary>A blow's four keys at their places over its progress.</summary>
    internal static (BlowKey S, BlowKey W, BlowKey I, BlowKey F) KeysOf(in BlowDef def)
    {
        var (start, wind, impact, follow) = ShapeKeysOf(in def);
        // The pair's own blows: a left blow is the right's mirrored, so the left blade (the off blade,
        // mirrored across the body's facing) lands where the right would; a both-blade blow squares
        // the body, so the two blades lie either side of the facing.
        if (def.Strikes == BladeStrikes.Left)
            (start, wind, impact, follow) = (LeftHanded(start), LeftHanded(wind), LeftHanded(impact), LeftHanded(follow));
        else if (def.Strikes == BladeStrikes.Both)
            (start, wind, impact, follow) = (Squared(start), Squared(wind), Squared(impact), Squared(follow));
        return (new BlowKey(0f, start), new BlowKey(def.Wind, wind), new BlowKey(def.Impact, impact),
            new BlowKey(FollowOf(in def), follow));
    }

    // A blow's four poses as its shape draws them for the right hand.
    private static (BlowPose S, BlowPose W, BlowPose I, BlowPose F) ShapeKeysOf(in BlowDef def)
    {
        var shape = def.Style switch
        {
            SwingStyle.Stab => StabKeys,
            SwingStyle.SweepLeft => SweepLeftKeys,
            SwingStyle.SweepRight => SweepRightKeys,
            SwingStyle.Overhead => OverheadKeys,
            _ => throw new ArgumentOutOfRangeException(nameof(def), def.Style, "no such swing style"),
        };
        var start = def.Coiled ? CoiledStart : shape.S;
        var wind = shape.W;
        // A cut winds back to the tuning's arc, on the side it comes from.
        if (def.Style is SwingStyle.SweepLeft or SwingStyle.SweepRight)
            wind = wind with { Yw = MathF.CopySign(CombatTuning.Current.SweepYawArc, wind.Yw) };
        var impact = shape.I;
        var follow = shape.F;
        if (def.Aside != 0f)
        {
            wind = wind with { Yw = wind.Yw - def.Aside };
            impact = impact with { Yw = impact.Yw - def.Aside };
        }
        if (!float.IsNaN(def.Drive))
        {
            // A driven blow carries the body out to its drive at the follow-through, most of it by the impact.
            impact = impact with { ShiftMetres = def.Drive * 0.8f };
            follow = follow with { ShiftMetres = def.Drive };
        }
        return (start, wind, impact, follow);
    }

    // A pose struck with the left hand: the body turned the other way, the feet swapped, and the
    // weapon arm put where the off blade's mirror brings the left blade to the right blade's place,
    // mirrored. Done twice it gives the pose back.
    private static BlowPose LeftHanded(in BlowPose pose)
    {
        float spin = pose.Twist + pose.Turn;
        return pose with
        {
            Yw = pose.Yw - 2f * spin, Twist = -pose.Twist, Turn = -pose.Turn, Side = -pose.Side,
            StanceLeft = pose.StanceRight, StanceRight = pose.StanceLeft,
        };
    }

    // A key struck with both blades: the body square to the facing.
    private static BlowPose Squared(in BlowPose pose) => pose with { Twist = 0f, Turn = 0f };

    // Where the follow-through lands: the window's close, or a fixed stretch past the impact.
    private static float FollowOf(in BlowDef def)
        => float.IsNaN(def.Close) ? MathF.Min(0.95f, def.Impact + FollowSpan) : def.Close;

    // Each group's clock against the blade's: the hips lead, the lean and the free arm follow.
    private static float LeadOf(BlowGroup group) => group switch
    {
        BlowGroup.Waist => -0.06f,
        BlowGroup.Bend => 0.02f,
        BlowGroup.FreeArm => 0.05f,
        _ => 0f,
    };

    /// <summary>
    /// When <paramref name="group"/> of the blow starts moving toward its key, reaches it, and
    /// comes to rest: for the blade its wind, impact and follow-through; for the stance the wind,
    /// the moment the step is planted, and the follow-through.
    /// </summary>
    public static (float From, float Key, float To) KeyTimes(SwingSet set, int blow, BlowGroup group, CombatConfig tuning)
    {
        var def = Def(set, blow);
        float wind = def.Wind, impact = def.Impact, follow = FollowOf(in def);
        if (group == BlowGroup.Stance) return (wind, (wind + impact) * 0.5f, follow);
        float lead = LeadOf(group);
        float from = Math.Clamp(wind + lead, 0.02f, 0.9f);
        float key = Math.Clamp(impact + lead, from + 0.01f, 0.95f);
        float to = Math.Clamp(follow + lead, key + 0.01f, 0.99f);
        return (from, key, to);
    }

    // ---- Sampling -----------------------------------------------------------------------------

    /// <summary>
    /// The pose of <paramref name="blow"/> at <paramref name="progress"/>: each group walked from the
    /// start through its W, I and F keys on its own clock. The start is the blow's S, drawn toward
    /// <paramref name="previous"/> by <paramref name="entry"/>; with no previous pose given, toward
    /// the follow-through of the blow before it in a chain of <paramref name="chainLength"/>. The
    /// feet step by the stance law, the body's context plants them less at a run and not at all off
    /// the ground, and the waist, turn and shift stay inside the tuning's limits.
    /// </summary>
    public static BlowPose Sample(SwingSet set, int blow, float progress, in BlowPose previous, float entry,
        CombatConfig tuning, in BodyContext body = default, int chainLength = 0)
    {
        var def = Def(set, blow);
        // A left blow is walked as the right hand's shape and mirrored whole at the end, so the body
        // and the blade are mirrored on the same clock.
        bool leftHanded = def.Strikes == BladeStrikes.Left;
        var keys = KeysOf(in def);
        if (leftHanded)
        {
            var (s, w, i, f) = ShapeKeysOf(in def);
            keys = (keys.S with { Pose = s }, keys.W with { Pose = w }, keys.I with { Pose = i }, keys.F with { Pose = f });
        }
        float p = Math.Clamp(progress, 0f, 1f);

        var start = keys.S.Pose;
        float chained = Math.Clamp(entry, 0f, 1f);
        BlowPose entered = default;
        if (chained > 0f)
        {
            entered = previous.Equals(default(BlowPose)) ? ChainedFrom(set, blow, tuning, chainLength) : previous;
            // A spin ends a whole turn round, the blade with the body: both face where they faced,
            // so the next blow starts from that facing and not from a turn and more.
            float round = MathF.Tau * MathF.Round(entered.Turn / MathF.Tau);
            entered = entered with { Turn = entered.Turn - round, Yw = entered.Yw - round };
            if (leftHanded) entered = LeftHanded(in entered);
            start = Blend(in start, in entered, chained);
        }

        var blade = Walk(set, blow, BlowGroup.Blade, p, in start, in keys, tuning);
        var attitude = Walk(set, blow, BlowGroup.Attitude, p, in start, in keys, tuning);
        var waist = Walk(set, blow, BlowGroup.Waist, p, in start, in keys, tuning);
        var bend = Walk(set, blow, BlowGroup.Bend, p, in start, in keys, tuning);
        var free = Walk(set, blow, BlowGroup.FreeArm, p, in start, in keys, tuning);

        float yaw = blade.Yw, turn = waist.Turn;
        // Off the ground the body has nothing to turn or shift against: the air's weight takes them away.
        float air = Math.Clamp(body.Air ?? (body.Aloft ? 1f : 0f), 0f, 1f);
        if (def.Spins)
        {
            // A spin turns the whole body once round between its wind and its follow-through, the
            // blade with it.
            yaw += MathF.Tau * Along(set, blow, BlowGroup.Blade, p, tuning);
            turn = Math.Clamp(turn, -tuning.SwingTurnLimit, tuning.SwingTurnLimit) * (1f - air)
                + MathF.Tau * Along(set, blow, BlowGroup.Waist, p, tuning);
        }
        else turn = Math.Clamp(turn, -tuning.SwingTurnLimit, tuning.SwingTurnLimit) * (1f - air);

        float shiftLimit = MathF.Abs(tuning.SwingShiftLimitMetres);
        float shift = Math.Clamp(bend.ShiftMetres * tuning.SwingShiftScale, -shiftLimit, shiftLimit) * (1f - air);
        bool twoHands = SwingSets.BothHands(set);

        var pose = new BlowPose(
            blade.A, yaw, attitude.Pitch, attitude.Roll,
            Math.Clamp(waist.Twist, -tuning.WaistTwistLimit, tuning.WaistTwistLimit),
            Math.Clamp(bend.Bend, -tuning.WaistBendLimit, tuning.WaistBendLimit),
            Math.Clamp(bend.Side, -tuning.WaistSideLimit, tuning.WaistSideLimit),
            turn, bend.DipMetres, shift, 0f, 0f, false,
            twoHands ? 0f : free.FreeArm, twoHands ? 0f : free.FreeYaw, twoHands ? TwoHandGrip(set, blow, p, chained, tuning) : free.Grip,
            blade.WeaponYaw, Off: SwingSets.Dual(set) ? 1f : 0f);

        // The stance law, read against the shift the body has walked by now.
        var (stepFrom, planted, _) = KeyTimes(set, blow, BlowGroup.Stance, tuning);
        float ramp = p >= planted ? 1f : p <= stepFrom ? 0f : Ease((p - stepFrom) / MathF.Max(1e-4f, planted - stepFrom));
        float walked = MathF.Asin(MathF.Min(WalkedCap, MathF.Abs(shift) / HipHeightMetres));
        float lead = MathF.Max(walked, LeadStep * def.Step) * ramp;
        float trail = -MathF.Max(walked, TrailStep * def.Step) * ramp;
        float plant = (1f - RunningPlant * Math.Clamp(body.WalkIntensity, 0f, 1f)) * (1f - air) * (body.Riding ? 0f : 1f);
        bool leadsLeft = def.Style is SwingStyle.SweepLeft or SwingStyle.Overhead;
        // The feet step out of the stance the blow entered from, by the entry's share.
        pose = pose with
        {
            StanceLeft = Mix(entered.StanceLeft * chained, (leadsLeft ? lead : trail) * plant, ramp),
            StanceRight = Mix(entered.StanceRight * chained, (leadsLeft ? trail : lead) * plant, ramp),
        };
        if (body.Riding) pose = pose with { DipMetres = 0f, ShiftMetres = 0f };
        return leftHanded ? LeftHanded(in pose) : pose;
    }

    /// <summary>How far the off hand holds a two-hander's haft: taken over the wind-up of a blow
    /// from the carry, held whole through a chained one.</summary>
    private static float TwoHandGrip(SwingSet set, int blow, float p, float chained, CombatConfig tuning)
    {
        var (wind, _, _) = KeyTimes(set, blow, BlowGroup.Blade, tuning);
        return Mix(Ease(p / MathF.Max(1e-4f, wind)), 1f, chained);
    }

    /// <summary>The follow-through of the blow before <paramref name="blow"/> in its chain: where a chained blow comes from.</summary>
    private static BlowPose ChainedFrom(SwingSet set, int blow, CombatConfig tuning, int chainLength)
    {
        int length = chainLength > 0 ? chainLength : SwingSets.ChainLength(set, tuning);
        int position = Math.Max(0, SwingSets.PositionOf(set, blow, length));
        int before = SwingSets.BlowAt(set, position - 1, length);
        return KeysOf(Def(set, before)).F.Pose;
    }

    // The pose of one group at p, walked from the start through the keys on that group's clock.
    private static BlowPose Walk(SwingSet set, int blow, BlowGroup group, float p, in BlowPose start,
        in (BlowKey S, BlowKey W, BlowKey I, BlowKey F) keys, CombatConfig tuning)
    {
        var (wind, impact, follow) = KeyTimes(set, blow, group, tuning);
        if (p <= wind) return Blend(in start, keys.W.Pose, Ease(p / wind));
        if (p <= impact) return Blend(keys.W.Pose, keys.I.Pose, Ease((p - wind) / (impact - wind)));
        if (p <= follow) return Blend(keys.I.Pose, keys.F.Pose, Ease((p - impact) / (follow - impact)));
        return keys.F.Pose;
    }

    // How far a group has come from its wind to its follow-through, eased.
    private static float Along(SwingSet set, int blow, BlowGroup group, float p, CombatConfig tuning)
    {
        var (wind, _, follow) = KeyTimes(set, blow, group, tuning);
        // A thrust's or a chop's turn is its wind-up: it is whole by the time the window opens.
        if (Def(set, blow).Style is SwingStyle.Stab or SwingStyle.Overhead)
            follow = Math.Clamp(ContactOf(set, blow, tuning).From + LeadOf(group), wind + 0.01f, follow);
        return Ease((p - wind) / (follow - wind));
    }

    // Every number of a toward b by t; written so t = 1 gives b to the bit.
    private static float Mix(float a, float b, float t) => a * (1f - t) + b * t;

    internal static BlowPose Blend(in BlowPose a, in BlowPose b, float t) => new(
        Mix(a.A, b.A, t), Mix(a.Yw, b.Yw, t), Mix(a.Pitch, b.Pitch, t), Mix(a.Roll, b.Roll, t),
        Mix(a.Twist, b.Twist, t), Mix(a.Bend, b.Bend, t), Mix(a.Side, b.Side, t), Mix(a.Turn, b.Turn, t),
        Mix(a.DipMetres, b.DipMetres, t), Mix(a.ShiftMetres, b.ShiftMetres, t),
        Mix(a.StanceLeft, b.StanceLeft, t), Mix(a.StanceRight, b.StanceRight, t),
        t < 0.5f ? a.LegsReplace : b.LegsReplace,
        Mix(a.FreeArm, b.FreeArm, t), Mix(a.FreeYaw, b.FreeYaw, t), Mix(a.Grip, b.Grip, t),
        Mix(a.WeaponYaw, b.WeaponYaw, t),
        Mix(a.OffA, b.OffA, t), Mix(a.OffYw, b.OffYw, t), Mix(a.OffPitch, b.OffPitch, t),
        Mix(a.OffRoll, b.OffRoll, t), Mix(a.OffWeaponYaw, b.OffWeaponYaw, t),
        Mix(a.Off, b.Off, t), Mix(a.Slide, b.Slide, t), Mix(a.Plunge, b.Plunge, t));

    /// <summary>
    /// How much of a cue's blow enters from the blow before it: the cue's entry weight when what it
    /// enters from is a blow, none from a smash, a draw or nothing.
    /// </summary>
    public static float EntryChain(in SwingCue cue)
        => cue.Entry.Kind == EntryKind.Blow ? Math.Clamp(cue.EntryWeight, 0f, 1f) : 0f;

    /// <summary>
    /// Where a cue's blow starts from: the blow it enters from at that blow's progress, the smash it
    /// enters from at its recovery, the other carry for a blow drawn from a sheath slot, else the
    /// carry at rest.
    /// </summary>
    public static BlowPose StartPose(in SwingCue cue, in BlowPose rest, in BlowPose otherRest, CombatConfig tuning, in BodyContext body)
    {
        var entry = cue.Entry;
        return entry.Kind switch
        {
            // Sampled on the ground: the blow it starts takes the air off the turn and the shift once, not twice.
            EntryKind.Blow => Sample(entry.Set, entry.Blow, entry.Progress, in rest, 0f, tuning, body with { Aloft = false, Air = 0f }),
            EntryKind.Smash => SmashPose(entry.Set, SmashPhase.Recover, entry.Progress, default, tuning),
            EntryKind.Slot => otherRest,
            _ => rest,
        };
    }

    /// <summary>
    /// The cue a body swinging in the older way stands for: the set of what it holds where it
    /// carries it, at the first blow of that set drawn in <paramref name="style"/>.
    /// </summary>
    public static SwingCue LegacyCue(Archetype? held, SheathSlot slot, SwingStyle style)
    {
        var set = SwingSets.Of(held, slot);
        int blow = Math.Max(0, Array.FindIndex(Table(set), b => b.Style == style));
        return new SwingCue(true, set, blow, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, 0f, false);
    }

    /// <summary>How far off the ground a cue's body is: its air weight, else whole in the air or none.</summary>
    public static float AirOf(in SwingCue cue) => Math.Clamp(cue.Air ?? (cue.Aloft ? 1f : 0f), 0f, 1f);

    /// <summary>The same pose with its arm folded onto a forward swing and its yaw and the body's turn
    /// onto one turn, so two poses that point the same way read the same.</summary>
    public static BlowPose Folded(in BlowPose pose)
    {
        float a = pose.A, yaw = pose.Yw;
        if (a < 0f)
        {
            a = -a;
            yaw += MathF.PI;
        }
        return pose with { A = a, Yw = MathF.IEEERemainder(yaw, MathF.Tau), Turn = MathF.IEEERemainder(pose.Turn, MathF.Tau) };
    }

    /// <summary>
    /// The other hand's blade: the arm and the blade mirrored across the body's own facing, with
    /// the pose's off amounts added, the body as it is.
    /// </summary>
    public static BlowPose OffBlade(in BlowPose pose)
    {
        float spin = pose.Twist + pose.Turn;
        return pose with
        {
            A = pose.A + pose.OffA * pose.Off,
            Yw = 2f * spin - pose.Yw + pose.OffYw * pose.Off,
            Pitch = pose.Pitch + pose.OffPitch * pose.Off,
            Roll = -pose.Roll + pose.OffRoll * pose.Off,
            WeaponYaw = -pose.WeaponYaw + pose.OffWeaponYaw * pose.Off,
        };
    }

    // ---- The body and the blade in the world --------------------------------------------------

    /// <summary>Which way an arm at swing <paramref name="a"/> and yaw <paramref name="yaw"/> points:
    /// straight down at no swing, forward at a quarter turn, to the left as the yaw grows.</summary>
    public static Vector3 ArmDirection(float a, float yaw)
        => new(MathF.Sin(a) * MathF.Cos(yaw), -MathF.Cos(a), -MathF.Sin(a) * MathF.Sin(yaw));

    /// <summary>The trunk's turn under a blow: the waist's twist, bend and side lean, then the whole body's turn.</summary>
    public static Matrix4x4 FrameRotation(in BlowPose pose)
        => Matrix4x4.CreateRotationY(pose.Twist)
         * Matrix4x4.CreateRotationZ(-pose.Bend)
         * Matrix4x4.CreateRotationX(pose.Side)
         * Matrix4x4.CreateRotationY(pose.Turn);

    /// <summary>The blade's attitude in the world: rolled about its length, tilted by its pitch, and
    /// turned with the arm and the weapon's own yaw.</summary>
    public static Matrix4x4 BladeWorld(in BlowPose pose)
        => Matrix4x4.CreateRotationY(pose.Roll)
         * Matrix4x4.CreateRotationZ(pose.Pitch)
         * Matrix4x4.CreateRotationY(pose.Yw + pose.WeaponYaw);

    /// <summary>How far the hips sink as the feet step apart: the wider leg's angle off the upright.</summary>
    public static float StanceDropMetres(in BlowPose pose)
        => HipHeightMetres * (1f - MathF.Cos(MathF.Max(MathF.Abs(pose.StanceLeft), MathF.Abs(pose.StanceRight))));

    /// <summary>How far a grounded body drops under a blow: its dip and the stance's sink.</summary>
    public static float BodyDropMetres(in BlowPose pose) => pose.DipMetres + StanceDropMetres(in pose);

    // ---- Contact ------------------------------------------------------------------------------

    /// <summary>
    /// Where and how a blow can touch: a sweep across its arc, padded; a thrust's or a chop's narrow
    /// cone about the blade. The window is the table's, or from halfway to the impact to the
    /// follow-through.
    /// </summary>
    public static BlowContact ContactOf(SwingSet set, int blow, CombatConfig tuning)
    {
        var def = Def(set, blow);
        float open = float.IsNaN(def.Open) ? (def.Wind + def.Impact) * 0.5f : def.Open;
        float close = FollowOf(in def);
        return def.Style switch
        {
            SwingStyle.Stab => new BlowContact(ContactKind.Depth, open, close, tuning.StabContactHalfArc, tuning.StabContactAngle),
            SwingStyle.Overhead => new BlowContact(ContactKind.Strike, open, close, tuning.StabContactHalfArc,
                tuning.OverheadContactAngle),
            _ => new BlowContact(ContactKind.Twist, open, close, tuning.SweepContactPadding),
        };
    }

    /// <summary>
    /// The part of the stretch from <paramref name="previous"/> to <paramref name="progress"/> that
    /// falls inside the contact window; false when none of it does.
    /// </summary>
    public static bool WindowSlice(in BlowContact contact, float previous, float progress, out float from, out float to)
    {
        // The stretch runs forward from previous to progress: one that has not yet come up to
        // the window's opening holds none of it.
        from = MathF.Max(previous, contact.From);
        to = MathF.Min(progress, contact.To);
        return from <= to;
    }

    /// <summary>
    /// A cone's slice cut to where the blade is out: a thrust once the arm is driven past the stab
    /// angle, a chop once the arm has come down to the overhead angle. The slice is read at a
    /// run of poses, and the two handed back span the yaws the blade points at while it is out;
    /// false when it is out at none of them.
    /// </summary>
    public static bool ConeStretch(in BlowContact contact, Func<float, BlowPose> blow, float from, float to,
        in BlowPose start, in BlowPose end, CombatConfig tuning, out BlowPose swept, out BlowPose sweptEnd)
    {
        swept = start;
        sweptEnd = end;
        if (contact.Kind == ContactKind.Twist) return true;
        bool found = false;
        float least = 0f, most = 0f;
        var kind = contact.Kind;
        bool Out(in BlowPose pose) => kind == ContactKind.Depth
            ? pose.A >= tuning.StabContactAngle
            : pose.A <= tuning.OverheadContactAngle;
        // Where the arm crosses the gate between two samples: the pose on its out side, found by halving.
        BlowPose Crossing(float inside, float outside)
        {
            var pose = blow(outside);
            for (int step = 0; step < 16; step++)
            {
                float middle = (inside + outside) * 0.5f;
                var there = blow(middle);
                if (Out(there)) { outside = middle; pose = there; }
                else inside = middle;
            }
            return pose;
        }
        float lastP = from;
        bool lastOut = false;
        for (int i = 0; i < ConeSamples; i++)
        {
            float p = i == 0 ? from : i == ConeSamples - 1 ? to : from + (to - from) * i / (ConeSamples - 1);
            var pose = i == 0 ? start : i == ConeSamples - 1 ? end : blow(p);
            bool armOut = Out(pose);
            // The gate crossed between two samples is read where it crosses, not at whichever sample
            // a frame's length happened to put after it.
            if (i > 0 && armOut != lastOut)
            {
                var edge = armOut ? Crossing(lastP, p) : Crossing(p, lastP);
                if (!found)
                {
                    swept = edge;
                    least = most = edge.Yaw;
                    found = true;
                }
                if (!armOut) sweptEnd = edge;
                least = MathF.Min(least, edge.Yaw);
                most = MathF.Max(most, edge.Yaw);
            }
            lastP = p;
            lastOut = armOut;
            if (!armOut) continue;
            if (!found)
            {
                swept = pose;
                least = most = pose.Yaw;
                found = true;
            }
            sweptEnd = pose;
            least = MathF.Min(least, pose.Yaw);
            most = MathF.Max(most, pose.Yaw);
        }
        if (!found) return false;
        swept = swept with { Yw = least - swept.WeaponYaw };
        sweptEnd = sweptEnd with { Yw = most - sweptEnd.WeaponYaw };
        return true;
    }

    /// <summary>
    /// Whether a blow's trail is drawn: through the contact window of a running blow, a little
    /// before and after it, and through a smash's dive and its impact until that is over.
    /// </summary>
    public static bool TrailOpen(in SwingCue cue, float progress)
    {
        switch (cue.Smash)
        {
            case SmashPhase.Dive: return true;
            case SmashPhase.Impact: return cue.SmashProgress < 1f;
            case SmashPhase.Gather or SmashPhase.Recover: return false;
        }
        if (!cue.Active) return false;
        var contact = ContactOf(cue.Set, cue.Blow, CombatTuning.Current);
        return progress >= contact.From - TrailLead && progress <= contact.To + TrailTail;
    }

    // ---- The air smash ------------------------------------------------------------------------

    /// <summary>A set's air smash keys: the gather up in the air, the dive, the impact in the floor,
    /// and the standing up after.</summary>
    public sealed record SmashDef(BlowPose G, BlowPose D, BlowPose I, BlowPose R);

    private static BlowPose SmashKey(float a, float yw, float pitch, float twist, float bend, float dip, float shift,
        float stanceLeft, float stanceRight, float freeArm, float freeYaw, float grip)
        => new(a, yw, pitch, 0f, twist, bend, 0f, 0f, dip, shift, stanceLeft, stanceRight, true, freeArm, freeYaw, grip);

    private static readonly SmashDef OneHandSmash = new(
        SmashKey(2.9f, 0.1f, 1.2f, -0.15f, -0.2f, 0f, 0f, 0.7f, 0.3f, 0.6f, 0.2f, 0f),
        SmashKey(1.6f, 0.05f, -1.9f, 0.1f, 0.3f, 0.05f, 0.05f, 0.4f, -0.1f, -0.3f, 0.3f, 0f),
        SmashKey(1.0f, 0.05f, -2.4f, 0.1f, 0.45f, 0.25f, 0.1f, 0.6f, -0.4f, -0.5f, 0.4f, 0f),
        SmashKey(1.1f, 0.1f, -1.9f, 0.05f, 0.2f, 0.1f, 0.05f, 0.3f, -0.2f, -0.2f, 0.2f, 0f));

    private static readonly SmashDef TwoHandSmash = new(
        SmashKey(3.0f, 0.05f, 1.3f, -0.1f, -0.25f, 0f, 0f, 0.7f, 0.35f, 0f, 0f, 1f),
        SmashKey(1.7f, 0f, -1.9f, 0.05f, 0.3f, 0.05f, 0.05f, 0.45f, -0.1f, 0f, 0f, 1f),
        SmashKey(1.05f, 0f, -2.5f, 0.05f, 0.5f, 0.3f, 0.12f, 0.65f, -0.45f, 0f, 0f, 1f),
        SmashKey(1.15f, 0.05f, -2.0f, 0f, 0.25f, 0.12f, 0.06f, 0.35f, -0.2f, 0f, 0f, 1f));

    private static readonly SmashDef AxeSmash = new(
        SmashKey(2.95f, 0.1f, 1.3f, -0.15f, -0.2f, 0f, 0f, 0.7f, 0.3f, 0.55f, 0.2f, 0f),
        SmashKey(1.6f, 0.05f, -1.8f, 0.1f, 0.3f, 0.05f, 0.05f, 0.4f, -0.1f, -0.3f, 0.3f, 0f),
        SmashKey(1.0f, 0.05f, -2.2f, 0.1f, 0.45f, 0.25f, 0.1f, 0.6f, -0.4f, -0.5f, 0.4f, 0f),
        SmashKey(1.1f, 0.1f, -1.8f, 0.05f, 0.2f, 0.1f, 0.05f, 0.3f, -0.2f, -0.2f, 0.2f, 0f));

    private static readonly SmashDef GreatAxeSmash = new(
        SmashKey(3.05f, 0.05f, 1.4f, -0.1f, -0.25f, 0f, 0f, 0.7f, 0.35f, 0f, 0f, 1f),
        SmashKey(1.7f, 0f, -1.8f, 0.05f, 0.3f, 0.05f, 0.05f, 0.45f, -0.1f, 0f, 0f, 1f),
        SmashKey(1.05f, 0f, -2.3f, 0.05f, 0.5f, 0.3f, 0.12f, 0.65f, -0.45f, 0f, 0f, 1f),
        SmashKey(1.15f, 0.05f, -1.9f, 0f, 0.25f, 0.12f, 0.06f, 0.35f, -0.2f, 0f, 0f, 1f));

    private static readonly SmashDef SpearSmash = new(
        SmashKey(2.7f, 0.1f, 1.0f, -0.1f, -0.2f, 0f, 0f, 0.65f, 0.3f, 0f, 0f, 1f),
        SmashKey(1.5f, 0.05f, -2.2f, 0.05f, 0.3f, 0.05f, 0.05f, 0.4f, -0.1f, 0f, 0f, 1f),
        SmashKey(1.1f, 0.05f, -2.6f, 0.05f, 0.45f, 0.25f, 0.1f, 0.6f, -0.4f, 0f, 0f, 1f),
        SmashKey(1.2f, 0.1f, -2.1f, 0f, 0.2f, 0.1f, 0.05f, 0.3f, -0.2f, 0f, 0f, 1f));

    private static readonly SmashDef PickSmash = new(
        SmashKey(3.1f, 0.1f, 1.4f, -0.2f, -0.25f, 0f, 0f, 0.7f, 0.3f, 0.6f, 0.25f, 0f),
        SmashKey(1.6f, 0.05f, -1.8f, 0.1f, 0.35f, 0.05f, 0.05f, 0.4f, -0.1f, -0.3f, 0.3f, 0f),
        SmashKey(0.95f, 0.05f, -2.3f, 0.1f, 0.5f, 0.38f, 0.25f, 0.6f, -0.4f, -0.5f, 0.4f, 0f),
        SmashKey(1.1f, 0.1f, -1.8f, 0.05f, 0.25f, 0.1f, 0.05f, 0.3f, -0.2f, -0.2f, 0.2f, 0f));

    /// <summary>The air smash keys <paramref name="set"/> smashes with: the dagger and the pair of
    /// daggers the one-handed sword's, the pair of axes the hand axe's. An unknown set throws.</summary>
    public static SmashDef SmashKeys(SwingSet set) => set switch
    {
        SwingSet.Sword1H or SwingSet.Dagger or SwingSet.DualDaggers => OneHandSmash,
        SwingSet.Sword2H => TwoHandSmash,
        SwingSet.Axe1H or SwingSet.DualAxes => AxeSmash,
        SwingSet.Axe2H => GreatAxeSmash,
        SwingSet.Spear => SpearSmash,
        SwingSet.Pickaxe => PickSmash,
        _ => throw new ArgumentOutOfRangeException(nameof(set), set, "no such swing set"),
    };

    /// <summary>
    /// The smash's pose in <paramref name="phase"/> at <paramref name="progress"/>: the gather from
    /// <paramref name="previous"/> (with none, from the set's first blow's start) up to G, the dive
    /// to D, the impact to I, and the recovery holding I before it stands up to R. The waist stays
    /// inside the tuning's limits.
    /// </summary>
    public static BlowPose SmashPose(SwingSet set, SmashPhase phase, float progress, in BlowPose previous, CombatConfig tuning)
    {
        var keys = SmashKeys(set);
        bool none = previous.Equals(default(BlowPose));
        float t = Ease(progress);
        var pose = phase switch
        {
            SmashPhase.Gather => Blend(none ? KeysOf(Def(set, 0)).S.Pose : previous, keys.G, t),
            SmashPhase.Dive => Blend(none ? keys.G : previous, keys.D, t),
            SmashPhase.Impact => Blend(none ? keys.D : previous, keys.I, t),
            SmashPhase.Recover => progress <= RecoverHold
                ? keys.I
                : Blend(keys.I, keys.R, Ease((progress - RecoverHold) / (1f - RecoverHold))),
            _ => keys.R,
        };
        return pose with
        {
            Twist = Math.Clamp(pose.Twist, -tuning.WaistTwistLimit, tuning.WaistTwistLimit),
            Bend = Math.Clamp(pose.Bend, -tuning.WaistBendLimit, tuning.WaistBendLimit),
            Side = Math.Clamp(pose.Side, -tuning.WaistSideLimit, tuning.WaistSideLimit),
        };
    }

    /// <summary>How far the smash's blade bites into the floor: whole at the impact and through the
    /// recovery's hold, easing out as it stands up, none otherwise.</summary>
    public static float SmashBiteWeight(in SwingCue cue) => cue.Smash switch
    {
        SmashPhase.Impact => 1f,
        SmashPhase.Recover => cue.SmashProgress <= RecoverHold
            ? 1f
            : 1f - Ease((cue.SmashProgress - RecoverHold) / (1f - RecoverHold)),
        _ => 0f,
    };

    /// <summary>The floor the drawn blade is kept over: the clearance, let down into the bite as a smash bites.</summary>
    public static float GuardFloorMetres(in SwingCue cue, CombatConfig config)
        => Mix(config.FloorClearanceMetres, -MathF.Abs(config.SmashBiteMetres), SmashBiteWeight(in cue));

    /// <summary>The solid floor a diving smash's blade may not pass before it lands; none (NaN) otherwise.</summary>
    public static float SmashSolidFloor(in SwingCue cue, CombatConfig config)
        => cue.Smash == SmashPhase.Dive ? config.FloorClearanceMetres : float.NaN;

    // ---- The floor guards ---------------------------------------------------------------------

    // The lowest of the corners (headward, lateral) of a blade held at hand height and tilted by pitch.
    private static float Lowest(float hand, ReadOnlySpan<(float, float)> corners, float pitch)
    {
        float c = MathF.Cos(pitch);
        float s = MathF.Sin(pitch);
        float lowest = float.MaxValue;
        foreach ((float x, float height) in corners)
        {
            lowest = MathF.Min(lowest, hand + x * c + height * s);
        }
        return lowest;
    }

    // Which way a pitch turns toward the upright, on the side it leans to.
    private static float TowardUpright(float pitch) => MathF.IEEERemainder(pitch, MathF.Tau) < 0f ? 1f : -1f;

    /// <summary>
    /// The blade's pitch kept clear of the floor by its spine alone: a tip under
    /// <paramref name="floor"/> is raised on its own side until it stands on it; a hand too low for
    /// any pitch to clear leaves the pitch as it is.
    /// </summary>
    public static float FloorGuardPitch(float hand, float length, float pitch, float floor)
    {
        if (!(length > 0f) || hand + length * MathF.Cos(pitch) >= floor) return pitch;
        float reach = (floor - hand) / length;
        if (reach > 1f) return pitch;
        float wrapped = MathF.IEEERemainder(pitch, MathF.Tau);
        float lifted = MathF.Acos(Math.Clamp(reach, -1f, 1f));
        return pitch - wrapped + (wrapped < 0f ? -lifted : lifted);
    }

    /// <summary>The spine's guard, then the head's corners walked up off the floor too, where a pitch can clear them.</summary>
    public static float FloorGuardPitch(float hand, float length, ReadOnlySpan<(float, float)> head, float pitch, float floor)
    {
        float spine = FloorGuardPitch(hand, length, pitch, floor);
        // A corner the spine's guard already stood on the floor (a straight blade's tip) is on it, to a float's rounding.
        if (head.IsEmpty || Lowest(hand, head, spine) >= floor - 1e-5f) return spine;
        float cleared = LiftClear(hand, head, spine, floor);
        return float.IsNaN(cleared) ? spine : cleared;
    }

    /// <summary>
    /// The guard a drawn blow's blade is kept out of the floor by: the spine's (and the head's, when
    /// one is given) and, where the blade's edge corners are given and one of them is still under
    /// the floor, the blade eased up until they all stand on it. A hand too low to lift them leaves
    /// the older guard's answer.
    /// </summary>
    public static float FloorGuardBlowPitch(float hand, float length, ReadOnlySpan<(float, float)> head,
        ReadOnlySpan<(float, float)> edge, float pitch, float floor)
    {
        float guarded = head.IsEmpty ? FloorGuardPitch(hand, length, pitch, floor) : FloorGuardPitch(hand, length, head, pitch, floor);
        if (edge.IsEmpty || Lowest(hand, edge, guarded) >= floor) return guarded;
        float cleared = LiftClear(hand, edge, guarded, floor);
        return float.IsNaN(cleared) ? guarded : cleared;
    }

    // The first pitch on the way from pitch to the upright at which every corner stands on the
    // floor, refined to the crossing; NaN when none does.
    private static float LiftClear(float hand, ReadOnlySpan<(float, float)> corners, float pitch, float floor)
    {
        float step = TowardUpright(pitch);
        float before = pitch;
        for (float walked = GuardStep; walked <= MathF.PI; walked += GuardStep)
        {
            float now = pitch + step * walked;
            if (Lowest(hand, corners, now) >= floor) return Crossing(hand, corners, before, now, floor, 0f);
            before = now;
        }
        return float.NaN;
    }

    // Between a pitch under the floor and one on it, the pitch on it nearest the first.
    private static float Crossing(float hand, ReadOnlySpan<(float, float)> corners, float under, float over, float floor, float lift)
    {
        for (int i = 0; i < 30; i++)
        {
            float mid = (under + over) * 0.5f;
            if (Lowest(hand, corners, mid) - floor - lift >= 0f) over = mid;
            else under = mid;
        }
        return over;
    }

    /// <summary>
    /// The pitch nearest <paramref name="pitch"/> at which every corner of <paramref name="hull"/>
    /// stands on <paramref name="floor"/>, walked either way and the nearer taken; the pitch as it
    /// is when it already stands clear, or when no pitch does.
    /// </summary>
    public static float FloorSolidPitch(float hand, (float headward, float lateral)[] hull, float pitch, float floor)
    {
        if (hull.Length == 0 || Lowest(hand, hull, pitch) >= floor) return pitch;
        float upBefore = pitch, downBefore = pitch;
        for (float walked = GuardStep; walked <= MathF.PI; walked += GuardStep)
        {
            float up = pitch + walked, down = pitch - walked;
            if (Lowest(hand, hull, up) >= floor) return Crossing(hand, hull, upBefore, up, floor, 0f);
            if (Lowest(hand, hull, down) >= floor) return Crossing(hand, hull, downBefore, down, floor, 0f);
            upBefore = up;
            downBefore = down;
        }
        return pitch;
    }

    /// <summary>
    /// The lift a seeking blade settles for over the floor, from how far the lowest point of its
    /// way stands off the floor where the way turns: none when the floor is well inside its reach,
    /// the whole of it when the floor is well out of reach, and a smooth hand-over between.
    /// </summary>
    public static float SeekSoftLift(float turn)
    {
        const float Soft = 0.06f;
        if (turn <= -Soft) return 0f;
        if (turn >= Soft) return turn;
        return (turn + Soft) * (turn + Soft) / (4f * Soft);
    }

    /// <summary>
    /// The pitch a smash's blade seeks the floor at: walking from <paramref name="anchor"/> the way
    /// that lowers its lowest solid point (or raises it, when it is already in the floor), the first
    /// pitch at which that point stands on <paramref name="floor"/>. A way that turns before it
    /// gets there stops at its turn, the lowering way settling for the soft lift over the floor.
    /// The anchor comes back as it is when its lowest point is on the floor already.
    /// </summary>
    public static float SeekPitchFrom(float hand, (float headward, float lateral)[] hull, float anchor, float floor)
    {
        if (hull.Length == 0) return anchor;
        float atAnchor = Lowest(hand, hull, anchor) - floor;
        if (atAnchor == 0f) return anchor;
        bool informed = atAnchor > 0f;
        float ahead = Lowest(hand, hull, anchor + SeekStep) - floor;
        float behind = Lowest(hand, hull, anchor - SeekStep) - floor;
        float step = informed ? (ahead < behind ? 1f : -1f) : ahead > behind ? 1f : -1f;

        float back = atAnchor;
        float turn = float.NaN, turnPitch = anchor;
        for (float d = SeekStep; d < MathF.PI; d += SeekStep)
        {
            float pitch = anchor + step * d;
            float now = Lowest(hand, hull, pitch) - floor;
            if (!informed && now <= 0f != back <= 0f)
                return Crossing(hand, hull, anchor + step * (d - SeekStep), pitch, floor, 0f);
            if (informed ? now > back : now < back)
            {
                turn = back;
                turnPitch = anchor + step * (d - SeekStep);
                break;
            }
            back = now;
        }
        if (float.IsNaN(turn)) return anchor + step * MathF.PI;
        if (!informed) return turnPitch;

        // Lowering: the first pitch up to the turn at which the lowest point stands the soft lift over the floor.
        float lift = SeekSoftLift(turn);
        float previous = anchor;
        for (float d = SeekStep; d <= MathF.Abs(turnPitch - anchor) + SeekStep; d += SeekStep)
        {
            float pitch = anchor + step * d;
            if (Lowest(hand, hull, pitch) - floor - lift <= 0f)
                return Crossing(hand, hull, pitch, previous, floor, lift);
            previous = pitch;
        }
        return turnPitch;
    }
}
