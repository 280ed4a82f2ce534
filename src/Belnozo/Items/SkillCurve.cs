using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>Reading a skill's level off as numbers and steps: the value at a level, curved over
/// the ninety-nine points of a skill, a ladder of rungs, and the description's step line
/// ("THE NEXT STEP IS 76% AT LEVEL 30.").</summary>
public static class SkillCurve
{
    /// <summary>How far along a ninety-nine point skill a given level stands: 0 at zero points,
    /// 1 at ninety-nine.</summary>
    public static float Progress(int points) => Math.Clamp(points, 0, 99) / 99f;

    /// <summary>A line's value at <paramref name="points"/> between <paramref name="atZero"/> and
    /// <paramref name="atMax"/>, bent by <paramref name="curve"/> when it is a positive finite
    /// exponent other than one.</summary>
    public static float Ramp(int points, float atZero, float atMax, float curve)
    {
        // Progress clamps points to 0..99, so levels above 99 read as 1 and negative levels as 0.
        float bend = Progress(points);
        // A zero, negative, NaN or infinite curve, or exactly one, leaves the line straight; for
        // example curve 2 at 49 points gives (49/99)^2, about 0.245.
        if (curve > 0 && curve != 1 && float.IsFinite(curve)) bend = MathF.Pow(bend, curve);
        // atMax may be below atZero, which makes the line fall as the level rises.
        return atZero + (atMax - atZero) * bend;
    }

    /// <summary>The ladder's value at <paramref name="points"/>: the highest anchor among the
    /// rungs reached, zero below the first.</summary>
    public static float Ladder(int points, int[]? levels, float[]? values)
    {
        // With no ladder given, the value is zero at every level.
        if (levels is null || values is null) return 0f;
        float anchor = 0;
        // Arrays of unequal length are read only up to the shorter one, and rungs need not be
        // sorted; the best reached value wins, and NaN or infinite values are skipped.
        for (int rung = 0; rung < Math.Min(levels.Length, values.Length); rung++)
            if (points >= levels[rung] && float.IsFinite(values[rung]))
                anchor = MathF.Max(anchor, Math.Clamp(values[rung], 0f, 1f));
        return anchor;
    }

    /// <summary>The ladder's rungs with finite values, each value clamped to [0, 1].</summary>
    public static IEnumerable<(int Level, float Effect)> Rungs(int[]? levels, float[]? values)
    {
        // With a null array the sequence is simply empty rather than an error.
        if (levels is null || values is null) yield break;
        for (int rung = 0; rung < Math.Min(levels.Length, values.Length); rung++)
            if (float.IsFinite(values[rung])) yield return (levels[rung], Math.Clamp(values[rung], 0f, 1f));
    }

    /// <summary>The description's next-step line for a ladder skill standing at
    /// <paramref name="level"/>: " THE NEXT STEP IS {percent}% AT LEVEL {rung}." for the next
    /// rung, or " AT LEVEL {rung} IT IS EVERY TIME." when that rung is certain. Empty when
    /// there is no rung above <paramref name="level"/>.</summary>
    public static string NextStep(int[]? levels, float[]? values, int level)
    {
        // Only the lowest rung above the level is used; rungs at or below it never yield a step
        // line, and two rungs at the same level keep their listed order. A value of 0.755 rounds
        // to 76% (MathF.Round rounds halves to even, so 0.125 shows 12%), and invariant formatting
        // keeps the digits culture-free.
        foreach (var rung in Rungs(levels, values).Where(rung => rung.Level > level).OrderBy(rung => rung.Level).Take(1))
            return rung.Effect >= 1
                ? FormattableString.Invariant($" AT LEVEL {rung.Level} IT IS EVERY TIME.")
                : FormattableString.Invariant($" THE NEXT STEP IS {MathF.Round(rung.Effect * 100)}% AT LEVEL {rung.Level}.");
        // The empty result lets the caller append this text without checking it, since every
        // non-empty line starts with its own space.
        return "";
    }

    /// <summary>Listed parts as one phrase: "", "a", "a AND b", "a, b AND c".</summary>
    public static string Say(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " AND " + parts[parts.Count - 1],
    };

    /// <summary>One event's chance rolled once: at a chance of one (or more) every event fires,
    /// at zero or below none.</summary>
    public static bool Roll(float chance, Random random)
        => chance >= 1 || (chance > 0 && random.NextDouble() < chance);
}
