using System.Collections.Generic;
using Belnozo.World.Features;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>Everything the planner has across an area, in a list of its own.</summary>
    private static List<WorldFeature> CollectAll(FeaturePlanner planner, RectI area)
    {
        var found = new List<WorldFeature>();
        planner.Collect(area, found);
        return found;
    }
}
