using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// One blow of a set's table: its name, the shape the body draws it in, its share of the swing's
/// seconds, damage and knock before the chain spreads them, which blade of a pair lands it, and
/// where over the blow's progress the wind peaks and the blade lands.
/// </summary>
/// <param name="Step">How far the lowered feet step in: a spin pivots on a short step.</param>
/// <param name="Open">Where over the blow's progress its contact window opens; unset, halfway from
/// the wind to the impact.</param>
/// <param name="Close">Where the window closes and the follow-through is reached; unset, a fixed
/// stretch past the impact.</param>
/// <param name="Drive">How far the body is carried forward at the follow-through, in metres; unset,
/// the shape's own.</param>
/// <param name="Coiled">Whether the blow starts from its own drawn-back S key rather than halfway
/// between the guard and its wind.</param>
/// <param name="Aside">How far round to the right of the facing the blade comes down, in radians, to
/// its impact; the follow-through comes back across the front. A pair's chop lands on its own side.</param>
public readonly record struct BlowDef(
    string Name,
    SwingStyle Style,
    float Tempo,
    float Damage,
    float Knock,
    BladeStrikes Strikes,
    float Wind,
    float Impact,
    bool Spins = false,
    float Step = 1f,
    float Open = float.NaN,
    float Close = float.NaN,
    float Drive = float.NaN,
    bool Coiled = false,
    float Aside = 0f)
{
    /// <summary>The wind-up key: where the blade is drawn back to.</summary>
    public BlowKey W => SwingContact.KeysOf(in this).W;

    /// <summary>The impact key: where the blade lands.</summary>
    public BlowKey I => SwingContact.KeysOf(in this).I;

    /// <summary>The follow-through key, held to the blow's end.</summary>
    public BlowKey F => SwingContact.KeysOf(in this).F;

    /// <summary>Whether the blow carries an S key of its own.</summary>
    public bool HasAuthoredS => Coiled;

    /// <summary>The S key the blow starts from: its own, or the one worked out from its W.</summary>
    public BlowKey PrintedS => SwingContact.KeysOf(in this).S;
}

/// <summary>
/// The blows of every swing set, in chain order: the opener first and the finisher last.
/// </summary>
public static partial class SwingContact
{
    private const float SpinStep = 0.35f;

    // The dagger's quick blows step in at a little over half; its Lunge steps in full.
    private const float QuickStep = 0.55f;

    // How far a lunge carries the body out at its follow-through, in metres.
    private const float LungeDrive = 0.245f;

    // How far to its own side a pair's single chop comes down, in radians.
    private const float PairChopAside = 1.2f;

    private static readonly BlowDef[] Sword1H =
    {
        new("Cross Cut", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Back Cut", SwingStyle.SweepRight, 0.9f, 0.9f, 1f, BladeStrikes.Right, 0.28f, 0.48f),
        new("Level Slash", SwingStyle.SweepLeft, 1f, 1f, 1.2f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Lunge", SwingStyle.Stab, 1.2f, 1.3f, 1.6f, BladeStrikes.Right, 0.35f, 0.55f, Drive: LungeDrive, Coiled: true),
    };

    private static readonly BlowDef[] Sword2H =
    {
        new("Great Cleave", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Mulinello", SwingStyle.SweepRight, 0.9f, 0.9f, 1.1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Whirl", SwingStyle.SweepLeft, 1.25f, 1.3f, 1.6f, BladeStrikes.Right, 0.4f, 0.6f, true, SpinStep),
    };

    private static readonly BlowDef[] Axe1H =
    {
        new("Forehand Chop", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.32f, 0.52f),
        new("Hook", SwingStyle.SweepRight, 0.9f, 0.9f, 1.1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Quick Hack", SwingStyle.SweepLeft, 0.85f, 0.9f, 1f, BladeStrikes.Right, 0.28f, 0.48f),
        new("Split", SwingStyle.Overhead, 1.2f, 1.3f, 1.5f, BladeStrikes.Right, 0.38f, 0.58f),
    };

    private static readonly BlowDef[] Axe2H =
    {
        new("Reap", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Reverse Cleave", SwingStyle.SweepRight, 0.95f, 0.95f, 1.1f, BladeStrikes.Right, 0.33f, 0.53f),
        new("Millstone", SwingStyle.SweepLeft, 1.3f, 1.35f, 1.7f, BladeStrikes.Right, 0.4f, 0.6f, true, SpinStep),
    };

    // The dagger's tempo and damage are dials of their own (CombatConfig.DaggerTempo and
    // DaggerDamage); the table's are the fallback.
    private static readonly BlowDef[] Dagger =
    {
        new("Jab", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.25f, 0.42f, false, QuickStep, 0.36f, 0.64f),
        new("Cross Jab", SwingStyle.Stab, 0.8f, 0.85f, 0.9f, BladeStrikes.Right, 0.24f, 0.4f, false, QuickStep, 0.3f, 0.62f),
        new("Gut Stab", SwingStyle.Stab, 0.9f, 0.9f, 1f, BladeStrikes.Right, 0.26f, 0.44f, false, QuickStep, 0.38f, 0.68f),
        new("Lunge", SwingStyle.Stab, 1.3f, 1.25f, 1.4f, BladeStrikes.Right, 0.35f, 0.55f, false, 1f, 0.44f, 0.84f, LungeDrive, true),
    };

    private static readonly BlowDef[] Spear =
    {
        new("Quick Jab", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.28f, 0.45f),
        new("Second Jab", SwingStyle.Stab, 0.9f, 0.95f, 1f, BladeStrikes.Right, 0.27f, 0.44f),
        new("Driving Thrust", SwingStyle.Stab, 1.1f, 1.1f, 1.2f, BladeStrikes.Right, 0.32f, 0.5f),
        new("Impaling Lunge", SwingStyle.Stab, 1.25f, 1.3f, 1.6f, BladeStrikes.Right, 0.38f, 0.58f),
    };

    private static readonly BlowDef[] Pickaxe =
    {
        new("Pick Strike", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Side Hook", SwingStyle.SweepLeft, 0.95f, 0.9f, 1.1f, BladeStrikes.Right, 0.32f, 0.52f),
        new("Rockfall", SwingStyle.Overhead, 1.2f, 1.25f, 1.4f, BladeStrikes.Right, 0.4f, 0.6f),
    };

    // A pair's finisher lands with both blades, so its damage share is the mean of the middle
    // blows': four blows strike five times and a pair of like blades deals 5/4 of one a second.
    private static readonly BlowDef[] DualDaggers =
    {
        new("Quick Jab", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.25f, 0.42f),
        new("Off Jab", SwingStyle.Stab, 0.8f, 0.85f, 0.9f, BladeStrikes.Left, 0.24f, 0.4f),
        new("Gut Stab", SwingStyle.Stab, 0.9f, 0.9f, 1f, BladeStrikes.Right, 0.26f, 0.44f),
        new("Spinning Stab", SwingStyle.Stab, 1.3f, 0.875f, 1.4f, BladeStrikes.Both, 0.38f, 0.58f, true, SpinStep),
    };

    private static readonly BlowDef[] DualAxes =
    {
        new("Forehand Chop", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.32f, 0.52f, Aside: PairChopAside),
        new("Off Chop", SwingStyle.Overhead, 0.85f, 0.85f, 1f, BladeStrikes.Left, 0.3f, 0.5f, Aside: PairChopAside),
        new("Quick Hack", SwingStyle.SweepRight, 0.85f, 0.9f, 1f, BladeStrikes.Right, 0.28f, 0.48f),
        new("Twin Split", SwingStyle.Overhead, 1.3f, 0.875f, 1.5f, BladeStrikes.Both, 0.4f, 0.6f),
    };

    /// <summary>The first blow index that stands for a charged move rather than a blow of the set's
    /// table; each style's is this plus its place, so every one fits the wire's byte.</summary>
    private const int ChargeBase = 200;

    // Each style's charged move, in ChargeStyle order.
    private static readonly BlowDef[] Charges =
    {
        new("Flurry", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.3f, 0.45f),
        new("Hook and Chop", SwingStyle.SweepRight, 1f, 1f, 1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Crescent Wave", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Lancer's Charge", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Cleaver", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.4f, 0.6f),
        new("Skyrend", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.42f, 0.62f),
        new("Rockbreaker", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.4f, 0.6f),
    };

    /// <summary>The blow index a charged move of <paramref name="style"/> is carried as.</summary>
    public static int ChargeBlowOf(ChargeStyle style) => ChargeBase + ChargeTableIndex(style);

    /// <summary>Whether <paramref name="blow"/> is a charged move rather than a blow of a set.</summary>
    public static bool IsChargeBlow(int blow) => blow >= ChargeBase && blow < ChargeBase + Charges.Length;

    /// <summary>The style whose charged move <paramref name="blow"/> is.</summary>
    public static ChargeStyle ChargeStyleOf(int blow) => IsChargeBlow(blow)
        ? (ChargeStyle)(blow - ChargeBase)
        : throw new ArgumentOutOfRangeException(nameof(blow), blow, "not a charged move");

    /// <summary>The charged move of <paramref name="style"/>.</summary>
    public static BlowDef ChargeTable(ChargeStyle style) => Charges[ChargeTableIndex(style)];

    /// <summary>The charged move's name ("Rockbreaker").</summary>
    public static string ChargeName(ChargeStyle style) => ChargeTable(style).Name;

    /// <summary>Where over the charged move's progress its wind-up peaks.</summary>
    public static float ChargeWind(ChargeStyle style) => ChargeTable(style).Wind;

    /// <summary>
    /// Where over the charged move's progress it strikes: the dagger's flurry three times, the hook
    /// and chop twice, every other move once, at its impact.
    /// </summary>
    public static float[] StrikeMoments(ChargeStyle style)
    {
        var move = ChargeTable(style);
        return style switch
        {
            ChargeStyle.Dagger => new[] { move.Impact, move.Impact + 0.15f, move.Impact + 0.3f },
            ChargeStyle.ShortAxe => new[] { move.Impact, move.Impact + 0.25f },
            _ => new[] { move.Impact },
        };
    }

    private static int ChargeTableIndex(ChargeStyle style) => (uint)style < (uint)Charges.Length
        ? (int)style
        : throw new ArgumentOutOfRangeException(nameof(style), style, "no such charge style");

    /// <summary>The blows of <paramref name="set"/>. An unknown set throws rather than hand back
    /// another set's blows.</summary>
    public static BlowDef[] Table(SwingSet set) => set switch
    {
        SwingSet.Sword1H => Sword1H,
        SwingSet.Sword2H => Sword2H,
        SwingSet.Dagger => Dagger,
        SwingSet.Axe1H => Axe1H,
        SwingSet.Axe2H => Axe2H,
        SwingSet.Spear => Spear,
        SwingSet.Pickaxe => Pickaxe,
        SwingSet.DualDaggers => DualDaggers,
        SwingSet.DualAxes => DualAxes,
        _ => throw new ArgumentOutOfRangeException(nameof(set), set, "no such swing set"),
    };

    /// <summary>How many blows the set's table holds; the last is its finisher.</summary>
    public static int BlowCount(SwingSet set) => Table(set).Length;

    /// <summary>The blow's name ("Cross Cut"), its index wrapped onto the table.</summary>
    public static string BlowName(SwingSet set, int blow) => Def(set, blow).Name;

    /// <summary>Where over the blow's progress the wind-up peaks.</summary>
    public static float WindFraction(SwingSet set, int blow) => Def(set, blow).Wind;

    /// <summary>Where over the blow's progress the blade lands.</summary>
    public static float ImpactFraction(SwingSet set, int blow) => Def(set, blow).Impact;

    /// <summary>Smoothstep on a clamped input: no jump at either end.</summary>
    public static float Ease(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// The signed angle on the ground from <paramref name="forward"/> to <paramref name="offset"/>,
    /// in -pi..pi, turning the way a facing turns (cos and sin on X and Z).
    /// </summary>
    public static float LateralAngle(Vector3 forward, Vector3 offset)
    {
        float angle = MathF.Atan2(offset.Z, offset.X) - MathF.Atan2(forward.Z, forward.X);
        return MathF.IEEERemainder(angle, MathF.Tau);
    }

    /// <summary>
    /// The margin a shot is forgiven by past a body's edge: the full 0.35 for a body no wider than
    /// a person, tapering to nothing at 0.75 m, so wide creatures keep their true width.
    /// </summary>
    public static float ForgivenessFor(float width)
    {
        const float Full = 0.35f;
        float person = WorldScale.ToVoxels(0.6f), wide = WorldScale.ToVoxels(0.75f);
        if (width <= person) return Full;
        if (width >= wide) return 0f;
        return Full * (wide - width) / (wide - person);
    }

    /// <summary>Half a body's width with its shot margin added.</summary>
    public static float ForgivingHalfWidth(float width) => width * 0.5f + ForgivenessFor(width);

    /// <summary>
    /// Whether the segment from <paramref name="from"/> to <paramref name="to"/>, taken out to
    /// <paramref name="reach"/> of its length, crosses the box from <paramref name="min"/> to
    /// <paramref name="max"/>.
    /// </summary>
    public static bool SegmentHitsBox(Vector3 from, Vector3 to, Vector3 min, Vector3 max, float reach)
    {
        var along = to - from;
        float enter = 0f, leave = reach;
        for (int axis = 0; axis < 3; axis++)
        {
            float start = from[axis], step = along[axis];
            if (MathF.Abs(step) < 1e-8f)
            {
                if (start < min[axis] || start > max[axis]) return false;
                continue;
            }
            float a = (min[axis] - start) / step, b = (max[axis] - start) / step;
            if (a > b) (a, b) = (b, a);
            enter = MathF.Max(enter, a);
            leave = MathF.Min(leave, b);
            if (enter > leave) return false;
        }
        return true;
    }

    /// <summary>A blow of the set's table, its index wrapped onto it, or the charged move a charge
    /// blow stands for.</summary>
    internal static BlowDef Def(SwingSet set, int blow)
    {
        var table = Table(set);
        if (IsChargeBlow(blow)) return Charges[blow - ChargeBase];
        return table[((blow % table.Length) + table.Length) % table.Length];
    }

    /// <summary>
    /// Whether a body <paramref name="distance"/> off, at <paramref name="lateral"/> from the facing
    /// and <paramref name="halfContactAngle"/> wide, is touched by a blade that turned from
    /// <paramref name="yawFrom"/> to <paramref name="yawTo"/>: inside the reach, past the contact's
    /// depth gate, and inside the arc widened by the contact's half arc and the body's width.
    /// </summary>
    public static bool Touches(in BlowContact contact, float yawFrom, float yawTo, float depth, float distance,
        float reach, float lateral, float halfContactAngle, CombatConfig tuning)
    {
        if (distance > reach) return false;
        // The gate is the arm's angle: a thrust counts once driven out past it, a chop once come down under it.
        if (contact.Gate is { } gate && (contact.Kind == ContactKind.Strike ? depth > gate : depth < gate)) return false;
        // A yaw to the left is a lateral angle to the right's opposite: the blade's yaw is the lateral negated.
        float target = -lateral;
        float widen = MathF.Max(0f, contact.HalfArc) + MathF.Max(0f, halfContactAngle);
        float low = MathF.Min(yawFrom, yawTo) - widen;
        float span = MathF.Abs(yawTo - yawFrom) + 2f * widen;
        if (span >= MathF.Tau) return true;
        float past = (target - low) % MathF.Tau;
        if (past < 0f) past += MathF.Tau;
        return past <= span;
    }
}
