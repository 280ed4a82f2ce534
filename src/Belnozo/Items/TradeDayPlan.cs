using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

/// <summary>A craftsman's day plan: which pieces of a trade's pool are on offer on a worker's
/// visit. The pool is dealt in a fixed order for the trade and tier, a few pieces a day, and
/// each visit moves on to the next few, so a worker sees the whole pool before any repeats.</summary>
public static class TradeDayPlan {
    /// <summary>How many pieces one day offers.</summary>
    public const int PerDay = 3;

    /// <summary>Indices into <paramref name="pool"/> of the pieces selectable on this visit.</summary>
    public static List<int> Selectable(IReadOnlyList<JobPiece> pool, JobTrade trade, int tier, int visited)
    {
        var day = new List<int>();
        if (pool.Count == 0) return day;
        // The same trade and tier always deal the pool in the same order.
        var order = Enumerable.Range(0, pool.Count).ToArray();
        new Random((int)trade * 7919 + tier).Shuffle(order);
        // A negative visit count starts at the first day rather than wrapping backwards.
        int start = (int)((long)Math.Max(0, visited) * PerDay % pool.Count);
        for (int i = 0; i < Math.Min(PerDay, pool.Count); i++)
            day.Add(order[(start + i) % pool.Count]);
        return day;
    }
}
