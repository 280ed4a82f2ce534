using System.Diagnostics;

namespace Belnozo.Rendering;

/// <summary>
/// The clock a weapon's effect runs on. A weapon in someone's hand only shows its effect once
/// the wielder has been out of a fight for five seconds, and then from the start; one nobody
/// holds runs on the free clock. Drawing a wielder's weapon happens inside
/// <see cref="Wielded"/>, which sets whose rest the effect reads until it is disposed.
/// </summary>
public static class WeaponRest
{
    /// <summary>Seconds out of a fight before a held weapon's effect runs.</summary>
    const float Calm = 5f;

    static readonly Stopwatch Free = Stopwatch.StartNew();

    [ThreadStatic]
    static Stack<float>? _wielders;

    /// <summary>While alive, weapons drawn are a wielder's with this much rest; disposing gives back the scope around it.</summary>
    public readonly struct Scope : IDisposable
    {
        public void Dispose()
        {
            if (_wielders is { Count: > 0 } wielders)
            {
                wielders.Pop();
            }
        }
    }

    /// <summary>Draws what follows for a wielder who has been out of a fight <paramref name="idleSeconds"/>.</summary>
    public static Scope Wielded(float idleSeconds)
    {
        (_wielders ??= new Stack<float>()).Push(idleSeconds);
        return new Scope();
    }

    /// <summary>
    /// Seconds into the effect: negative while a wielder's rest is under the calm, the rest past
    /// it once it is over, and the free clock for a weapon nobody holds.
    /// </summary>
    public static double For(float? idleSeconds, double freeClock) =>
        idleSeconds is not { } idle ? freeClock
        : idle < Calm ? -1.0
        : idle - Calm;

    /// <summary>Seconds into the effect of a weapon drawn now.</summary>
    public static double Now() =>
        For(_wielders is { Count: > 0 } wielders ? wielders.Peek() : null, Free.Elapsed.TotalSeconds);
}
