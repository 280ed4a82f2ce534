using System;

namespace Belnozo.World.Features;

/// <summary>
/// The one place the thread-safe lazy-caching idiom is spelled out, so no copy of it ends up
/// with <see cref="System.Threading.LazyThreadSafetyMode.None"/> by accident.
/// </summary>
internal static class Memo
{
    // ExecutionAndPublication: one thread builds, readers block on that result rather than
    // racing a second build.
    public static Lazy<T> Once<T>(Func<T> work)
        => new(work, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
}
