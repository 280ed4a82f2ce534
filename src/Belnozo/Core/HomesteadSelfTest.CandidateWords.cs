/*
 * Test helpers that run the building-placement check for a candidate and test whether a rectangle
 * lies inside one fixed square.
 */
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Finds the plan's index within the context first, then returns the placement check's string
    /// for that candidate.
    /// </summary>
    private static string CandidateWords(PlacementContext context, HomesteadPlan plan, PlacedBuilding candidate) =>
        HomesteadPlacement.CheckBuildingCandidate(
            HomesteadPlacement.IndexOf(context, plan),
            plan,
            candidate);

    /// <summary>
    /// All four bounds are inclusive, so a rect with MaxX 4199 passes and one with MaxX 4200 fails.
    /// </summary>
    private static bool InSquare(RectI rect) =>
        rect.MinX >= 4000 && rect.MinZ >= -2000 && rect.MaxX <= 4199 && rect.MaxZ <= -1801;
}
