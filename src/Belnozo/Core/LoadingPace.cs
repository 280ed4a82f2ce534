namespace Belnozo.Core;

/// <summary>
/// How long a visible wait runs, held one way for every gap in the game: the
/// world loads, the settlement reloads, both prep passes.
///
/// The length a wait is paced against is <i>expected</i>: its last recorded wait,
/// or the shipped default where there is not one yet. A wait inside it runs ninety
/// per cent of the way and no further. A wait that runs past its expectation slows
/// above the mark -- it crawls toward ninety-eight per cent, still moving, until
/// the task ends.
///
/// Two pure mappings carry it, both tested without a window: how far the bar
/// should have gone for the time waited, and how far it travels this frame to
/// meet that -- never past the mark.
/// </summary>
public static class LoadingPace
{
    /// <summary>
    /// The point on the bar a wait reaches at its expected length: nine tenths.
    /// </summary>
    public const float ByExpected = 0.9f;

    /// <summary>
    /// Never past this while a task still runs -- the rest is drawn when it ends.
    /// </summary>
    public const float Ceiling = 0.98f;

    /// <summary>
    /// At 60 frames a second this closes 10 / 60, a sixth of the gap, each frame.
    /// </summary>
    const float ChaseRate = 10f;    // The share of the gap closed per second, before capping at the whole gap.
    const float MinChasePerSecond = 0.6f;    // And never slower to meet it than 60 per cent a second.

    /// <summary>How full a bar should read after waiting <paramref name="seconds"/> of a task expected to take <paramref name="expected"/>.</summary>
    public static float Waited(float seconds, float expected)
    {
        // The 0.1 floor stops a tiny or zero expectation from dividing by zero.
        expected = MathF.Max(0.1f, expected);
        seconds = MathF.Max(0f, seconds);
        // For a 10 s expectation: 5 s reads 0.45, 10 s reads 0.9, 20 s reads about 0.9 + 0.08 *
        // 0.63 = 0.95, and it never reaches 0.98.
        return seconds <= expected
            ? ByExpected * seconds / expected
            : ByExpected + (Ceiling - ByExpected) * (1 - MathF.Exp(-(seconds - expected) / expected));
    }

    /// <summary>Move a bar from <paramref name="shown"/> toward <paramref name="target"/>, never past it, over <paramref name="dt"/> seconds.</summary>
    public static float Chase(float shown, float target, float dt)
    {
        // Chase never moves a bar back; a falling target leaves it where it is.
        if (target <= shown) return shown;
        // The floor keeps a small gap from being approached forever: it closes at 0.6 a second at
        // least, and Min below stops it landing past the target.
        var step = MathF.Max((target - shown) * MathF.Min(1f, dt * ChaseRate), MinChasePerSecond * dt);
        return MathF.Min(target, shown + step);
    }
}
