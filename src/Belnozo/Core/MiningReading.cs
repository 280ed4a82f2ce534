/*
 * Turns mining time into fraction done, clamped to 0..1, and seconds left, never below zero.
 */
namespace Belnozo.Core;

public readonly record struct MiningReading(string Rock, float Done, float SecondsLeft)
{
    public static MiningReading Of(string rock, float elapsed, float seconds)
    {
        // The 0.01 floor avoids dividing by zero: seconds 0 and elapsed 1 give Done 1.
        var done = MathF.Max(0.01f, seconds);
        return new MiningReading(rock, Math.Clamp(elapsed / done, 0f, 1f),
            MathF.Max(0f, seconds - elapsed));
    }
}
