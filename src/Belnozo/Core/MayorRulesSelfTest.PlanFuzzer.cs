#nullable enable
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class MayorRulesSelfTest
{
    private sealed partial class PlanFuzzer
    {
        /// <summary>
        /// Applies exactly one corruption per call, so a plan that fails the rules can be traced to
        /// the single change made here. The plan is edited in place, not copied.
        /// </summary>
        internal void Mutate(VillageEdit plan)
        {
            // The modulus must match the case count: cases 0 to 12 plus the default make fourteen,
            // so a new case needs this divisor raised.
            switch (Next() % 14u)
            {
                case 0:
                    // A null list is treated as empty, so adding a building still works after case
                    // 7 has cleared the list.
                    plan.Added = [.. plan.Added ?? [], Building()];
                    return;
                case 1:
                    plan.Removed = [.. plan.Removed ?? [], Building()];
                    return;
                case 2:
                    plan.SiteX = Pick([3, int.MaxValue, -1]);
                    return;
                case 3:
                    plan.BaseId = Pick([0, 1]) == 0 ? "other" : new string('b', 300);
                    return;
                case 4:
                    plan.BaseFingerprint = "bad";
                    return;
                case 5:
                    plan.Revision = Pick([-1, int.MaxValue]);
                    return;
                case 6:
                    plan.Removed = null;
                    return;
                case 7:
                    plan.Added = null;
                    return;
                case 8:
                    // The null-forgiving operator is there on purpose, to put a null entry into
                    // the list.
                    plan.Added = [.. plan.Added ?? [], null!];
                    return;
                case 9:
                    plan.Roads = Enumerable.Range(0, 1 + (int)(Next() % 3u))
                        .Select(_ => new RoadRun(Pick(coords), Pick(coords), Pick([0, 1, 5, 513, 514, -1, int.MaxValue])))
                        .ToList();
                    return;
                case 10:
                    plan.Balloon = C(Pick(coords), Pick(coords));
                    return;
                case 11:
                    // Cases 11 to 13 only act when the first added building is present and not
                    // null. Otherwise the plan stays unchanged for this call.
                    if (plan.Added is [{ } turned, ..]) turned.Rotation = Pick(turns);
                    return;
                case 12:
                    if (plan.Added is [{ } moved, ..]) moved.X = Pick(coords);
                    return;
                default:
                    if (plan.Added is [{ } renamed, ..]) renamed.Structure = names[Next() % names.Length];
                    return;
            }
        }
    }

    private sealed partial class PlanFuzzer(ulong seed)
    {
        /// <summary>Coordinates a corruption picks from: in reach, at its edges and past them.</summary>
        private readonly int[] coords = [0, 12, -75, 256, 257, -257, int.MaxValue, int.MinValue];

        /// <summary>Turns a corruption picks from: the four quarter turns and some that are none.</summary>
        private readonly int[] turns = [0, 1, 3, 4, -1, int.MaxValue];

        /// <summary>Names a corruption picks from: sold, not sold, not in the library, empty.</summary>
        private readonly string[] names = ["cottage_small", "church", "town_hall", "lamp_post", "no_such_building", ""];

        private ulong _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

        /// <summary>The next draw of the fuzzer's own xorshift stream, so a seed replays its plans.</summary>
        private uint Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 7;
            _state ^= _state << 17;
            return (uint)(_state >> 32);
        }

        private int Pick(int[] from) => from[Next() % (uint)from.Length];

        /// <summary>A building of any name, anywhere, at any turn.</summary>
        private SettlementLayoutBuilding Building()
            => new() { Structure = names[Next() % names.Length], X = Pick(coords), Z = Pick(coords), Rotation = Pick(turns) };
    }
}
