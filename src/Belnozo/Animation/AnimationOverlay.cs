using System;

namespace Belnozo.Animation;

/// <summary>
/// One value per channel a clip animates, with which of them it wrote.
/// </summary>
public struct ChannelValues
{
    /// <summary>
    /// Room for 24 channels; every Channel index used with the indexer must stay below 24.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(24)]
    struct Buffer
    {
        private float _first;
    }

    Buffer _values;

    /// <summary>Which channels this clip or overlay actually writes.</summary>
    public uint Has;

    /// <summary>
    /// The value of one channel. Writing a channel also marks it in <see cref="Has"/>.
    /// </summary>
    public float this[Channel c]
    {
        readonly get => _values[(int)c];
        // Even a write of 0 marks the channel, so Written tells "set to zero" apart from "never
        // set".
        set { _values[(int)c] = value; Has |= 1u << (int)c; }
    }

    /// <summary>
    /// Tests bit (int)c of Has, the same bit the indexer's setter sets. Channel values of 32 or
    /// more would not map to a distinct bit.
    /// </summary>
    public readonly bool Written(Channel c) => (Has & (1 << (int)c)) != 0;

    /// <summary>
    /// The values a creature with or without legs and arms can take. A whole-limb value is
    /// preferred; otherwise the stronger of the left and right values is used, a stronger
    /// right one mirrored. Arms together, arm drop and forearm reach apply only to a creature
    /// with arms; bob, pitch, spin and scale apply to any creature.
    /// </summary>
    public readonly CreatureOverlay ForCreature(bool hasLegs, bool hasArms)
    {
        // Every Has flag starts false, so a channel the clip never wrote leaves the creature's own
        // pose alone.
        CreatureOverlay o = default;
        if (hasLegs)
        {
            if (Written(Channel.Legs))
            {
                o.Legs = this[Channel.Legs];
                o.HasLegs = true;
            }
            else if (Written(Channel.LegLeft) || Written(Channel.LegRight))
            {
                // Only one value reaches a whole-limb creature, so the stronger side stands for
                // the pair.
                o.Legs = Stronger(Channel.LegLeft, Channel.LegRight);
                o.HasLegs = true;
            }
        }
        if (hasArms)
        {
            if (Written(Channel.Arms))
            {
                o.Arms = this[Channel.Arms];
                o.HasArms = true;
            }
            else if (Written(Channel.ArmLeft) || Written(Channel.ArmRight))
            {
                o.Arms = Stronger(Channel.ArmLeft, Channel.ArmRight);
                o.HasArms = true;
            }
            if (Written(Channel.ArmsBoth))
            {
                o.ArmsBoth = this[Channel.ArmsBoth];
                o.HasArmsBoth = true;
            }
            if (Written(Channel.ArmDrop))
            {
                o.ArmDrop = this[Channel.ArmDrop];
                o.HasArmDrop = true;
            }
            if (Written(Channel.FistOut))
            {
                o.FistOut = this[Channel.FistOut];
                o.HasFistOut = true;
            }
        }
        if (Written(Channel.Bob))
        {
            o.BobMetres = this[Channel.Bob];
            o.HasBob = true;
        }
        if (Written(Channel.Pitch))
        {
            o.Pitch = this[Channel.Pitch];
            o.HasPitch = true;
        }
        if (Written(Channel.Spin))
        {
            o.Spin = this[Channel.Spin];
            o.HasSpin = true;
        }
        if (Written(Channel.Scale))
        {
            o.Scale = this[Channel.Scale];
            o.HasScale = true;
        }
        return o;
    }

    readonly float Stronger(Channel left, Channel right)
    {
        float a = Written(left) ? this[left] : 0, b = Written(right) ? this[right] : 0;
        // Returns the value of larger magnitude, negating a right-side value so it reads in
        // left-limb terms; on a tie the left wins. An unwritten side counts as 0, so left 0.3 and
        // right -0.5 give 0.5.
        return MathF.Abs(b) > MathF.Abs(a) ? -b : a;
    }

    /// <summary>
    /// The humanoid form of these values: a whole-leg value goes to the left leg and, mirrored,
    /// to the right; a whole-arm value likewise to the arms; arms together raise both arms by
    /// the same amount. Written as fallbacks rather than over what part-level keys wrote.
    /// </summary>
    public readonly ChannelValues ForHumanoid()
    {
        // A copy: writing through v's indexer sets bits in v.Has but leaves this instance's Has
        // unchanged.
        ChannelValues v = this;
        // Only LegLeft is checked, so a clip that writes LegRight alone has it overwritten by the
        // mirrored whole-leg value.
        if (Written(Channel.Legs) && !Written(Channel.LegLeft))
        {
            v[Channel.LegLeft] = this[Channel.Legs];
            v[Channel.LegRight] = -this[Channel.Legs];
        }
        if (Written(Channel.Arms) && !Written(Channel.ArmLeft))
        {
            v[Channel.ArmLeft] = this[Channel.Arms];
            v[Channel.ArmRight] = -this[Channel.Arms];
        }
        // Arms and ArmLeft both take precedence over ArmsBoth, and both arms get the same signed
        // value, unlike the mirroring above.
        if (Written(Channel.ArmsBoth) && !Written(Channel.ArmLeft) && !Written(Channel.Arms))
        {
            v[Channel.ArmLeft] = this[Channel.ArmsBoth];
            v[Channel.ArmRight] = this[Channel.ArmsBoth];
        }
        return v;
    }
}

public readonly record struct AnimationOverlay(
    ChannelValues Values,
    float Weight,
    BlendMode Blend,
    bool Active,
    float SinkMetres = 0)
{
    public bool Replaces => Active && Blend == BlendMode.Replace;

    /// <summary>Spin, for whoever applies it, scaled by the weight.</summary>
    public float SpinRadians => Active && Values.Written(Channel.Spin) ? Values[Channel.Spin] * Weight : 0;

    /// <summary>Flip, folded into one turn and scaled by the weight.</summary>
    public float FlipRadians => Active && Values.Written(Channel.Flip) ? Turned(Values[Channel.Flip]) * Weight : 0;

    /// <summary>Folds an angle into the range above minus pi up to pi.</summary>
    static float Turned(float radians)
    {
        float a = MathF.IEEERemainder(radians, MathF.Tau);
        // IEEERemainder can return exactly -pi; that value is moved to +pi so the result lies in
        // (-pi, pi]. For example, 3pi folds to pi and 1.5pi folds to -0.5pi.
        return a <= -MathF.PI ? a + MathF.Tau : a;
    }

    /// <summary>The roll, folded the same way as Flip and scaled by the weight.</summary>
    public float RollRadians => Active && Values.Written(Channel.Roll) ? Turned(Values[Channel.Roll]) * Weight : 0;

    /// <summary>Weapon angle for whoever reads it, unweighted; null when the clip does not write it.</summary>
    public float? WeaponAngle => Active && Values.Written(Channel.Weapon) ? Values[Channel.Weapon] : null;

    /// <summary>
    /// The multiplier on the creature's natural size: 1 when no scale is written, otherwise the
    /// written scale blended towards 1 by the weight.
    /// </summary>
    public float ScaleMultiplier => Active && Values.Written(Channel.Scale) ? 1f + (Values[Channel.Scale] - 1f) * Weight : 1f;
}
