using Belnozo.Items;

namespace Belnozo.Core;

/// What an appraisal board has learned since the counter last spun.
///
/// <para>Until the turntable turns, the answer to "what do they want?" is
/// the answer they gave the last time somebody asked -- and
/// <see cref="HeardAt"/> dates that.</para>
public sealed class ServedCounter
{
    /// The goods on the floor, largest first.
    public required IReadOnlyList<ItemDefinition> Goods { get; init; }

    /// Rotations left before the turntable surfaces each of them, or
    /// negative when no forecast stands.
    public required short[] Left { get; init; }

    /// World seconds. <see cref="Left"/> counts down from this moment.
    public double HeardAt { get; init; }

    /// True while the board is waiting on a retry.
    public bool Retry { get; init; }

    /// A player-facing summary for <see cref="Retry"/> views. Empty when
    /// the badge stands for something else.
    public string Explain { get; init; } = "";

    /// The countdown for <paramref name="index"/>'s good. Null when that
    /// good has not come up, or when there is no forecast.
    public int? LeftAt(int index)
    {
        // An index past the array or a negative count both read as no countdown, so callers never
        // index out of range.
        if (index < 0 || index >= Left.Length || Left[index] < 0)
        {
            return null;
        }
        return Left[index];
    }

    /// <see cref="RotatesIn"/> as the time actually left, set against the
    /// clock the renderer reads. Null when no forecast stands. Clamped at
    /// zero.
    public float? RotatesInNow =>
        RotatesIn < 0f ? null : MathF.Max(0f, RotatesIn - (float)(Now() - HeardAt));

    /// Seconds until the counter surfaces the good at <see cref="Left"/> zero;
    /// negative when no forecast stands.
    public float RotatesIn { get; init; } = -1f;

    /// World seconds, for [RotatesIn]. Reads zero in rigs that have no
    /// session clock.
    public Func<double> Now { get; init; } = () => 0d;
}
