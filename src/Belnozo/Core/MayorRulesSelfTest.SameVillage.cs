/*
 * Decides whether two settlement layouts describe the same village, ignoring the order of
 * buildings and roads.
 */
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class MayorRulesSelfTest
{
    private static bool SameVillage(SettlementLayout a, SettlementLayout b)
    {
        // Sorting the keys makes order irrelevant, but repeated identical buildings must appear
        // equally often.
        bool sameBuildings = a.Buildings.Select(x => $"{x.Structure}@{x.X},{x.Z}/{x.Rotation}").Order()
            .SequenceEqual(b.Buildings.Select(x => $"{x.Structure}@{x.X},{x.Z}/{x.Rotation}").Order());
        // Roads compare as sets, so duplicate cells are ignored; two missing balloon stations
        // count as equal.
        return sameBuildings
            && a.Roads.Select(c => (c.X, c.Z)).ToHashSet().SetEquals(b.Roads.Select(c => (c.X, c.Z)))
            && a.BalloonStation?.X == b.BalloonStation?.X
            && a.BalloonStation?.Z == b.BalloonStation?.Z;
    }
}
