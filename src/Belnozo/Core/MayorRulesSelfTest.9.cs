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
}
