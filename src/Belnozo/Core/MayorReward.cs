using System;
using System.Collections.Generic;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    /// <summary>What a settlement assessment pays out.</summary>
    /// <param name="Homes">Homes gained over the baseline.</param>
    /// <param name="Specials">Specials gained over the baseline.</param>
    /// <param name="Stalls">Stalls gained over the baseline.</param>
    /// <param name="Points">The body of the assessment: every gain, weighted.</param>
    /// <param name="HighWater">The new per-kind highs (pay the record once).</param>
    public readonly record struct MayorReward(int Homes, int Specials, int Stalls,
        int Points, TownHighWater HighWater);

    /// <summary>
    /// The Mayor pays for the GAIN, per-kind, with a high-water mark: a town
    /// only ever gains what it didn't have its highest all things considered.
    /// This is what makes "build a lot, then remove a lot and rebuild" not
    /// print points — rubble back over the baseline is the baseline, and the
    /// baseline was already paid. Removal itself never scores negative.
    /// </summary>
    public static class MayorRewards
    {
        /// <summary>The reward after assessing, against the last record.</summary>
        public static MayorReward For(MayorBook book, SettlementLayout baseLayout,
            SettlementLayout after, TownHighWater highWater)
        {
            // A null highWater means no record yet, so the record starts at the baseline layout's
            // counts. The copy keeps the caller's record from being touched.
            var high = highWater?.Copy() ?? CountsOf(baseLayout);
            var now = CountsOf(after);

            // Gains over the RECORD, per kind — not over last time's count.
            // First assessment: the record is the baseline, so a town that
            // grew past it pays for growth past what it ever had.
            int homes = Math.Max(0, now.Homes - high.Homes);
            // Each kind is floored at zero on its own. For example, losing 5 stalls while gaining
            // 2 specials still pays the 2 specials.
            int specials = Math.Max(0, now.Specials - high.Specials);
            int stalls = Math.Max(0, now.Stalls - high.Stalls);

            // The new record keeps the highest of everything — a row of homes
            // rebuilt doesn't wait for the stalls to come back first.
            var hi = new TownHighWater
            {
                Homes = Math.Max(high.Homes, now.Homes),
                Specials = Math.Max(high.Specials, now.Specials),
                Stalls = Math.Max(high.Stalls, now.Stalls),
            };

            // Long maths, clamped: a tower load of homes is still a positive
            // integer and not an overflow wrapping round to alarm-clock scale.
            long points = (long)homes * book.RepFor(MayorKind.Home)
                        + (long)specials * book.RepFor(MayorKind.Special)
                        + (long)stalls * book.RepFor(MayorKind.Stall);
            // Only the upper bound needs a clamp. Each gain is zero or more, so the sum is
            // negative only if a RepFor weight is negative. Example: 3,000,000 homes at weight
            // 1,000 is 3e9 as a long, which is returned as int.MaxValue.
            return new MayorReward(homes, specials, stalls,
                (int)Math.Min(int.MaxValue, points), hi);
        }

        /// <summary>Homes/specials/stalls a layout holds right now.</summary>
        public static TownHighWater CountsOf(SettlementLayout layout)
        {
            var c = new TownHighWater();
            // A null layout or null Buildings list counts as an empty town, with all counts zero.
            foreach (var plot in layout?.Buildings ?? new List<SettlementLayoutBuilding>())
            {
                // Null plots are skipped instead of throwing.
                if (plot == null) continue;
                // Any class other than Home, Special or Stall adds to no count.
                switch (VillageCatalogue.Classify(plot.Structure))
                {
                    case VillageClass.Home: c.Homes++; break;
                    case VillageClass.Special: c.Specials++; break;
                    case VillageClass.Stall: c.Stalls++; break;
                }
            }
            return c;
        }
    }
}
