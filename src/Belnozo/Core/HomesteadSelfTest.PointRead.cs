using Belnozo.World.Features;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>Whether a point read of the planner finds any feature at the column.</summary>
    private static bool Inside(FeaturePlanner planner, int x, int z) => planner.At(x, z).Count > 0;
}
