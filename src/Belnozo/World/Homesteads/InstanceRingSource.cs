/*
 * Adds a rectangular keep-out, carrying the rules' instance margin, for each ring site whose
 * protected square overlaps the asked window; Print records the three inputs that fix every site.
 */
using System.Globalization;

namespace Belnozo.World.Homesteads;

/// <summary>The instances' keep-out: each site's protected square, in whatever window is asked about.</summary>
public sealed class InstanceRingSource(int worldSeed, bool hasEdge, int edgeRadiusVoxels) : IWildSource
{
    public void Contribute(WildContext context, List<IWildKeepOut> into)
    {
        // Sites are recomputed on each call, so identical inputs always yield identical squares.
        foreach (var (x, z) in InstanceRing.Sites(worldSeed, hasEdge, edgeRadiusVoxels))
        {
            var ground = InstanceRing.Ground(x, z);
            if (ground.Overlaps(context.Window))
                into.Add(new WildKeepOut(KeepOutShape.Rect(ground),
                    context.Rules.InstanceMargin, OffenderKind.Instance, "THE DUNGEON COPIES"));
        }
    }

    /// <summary>
    /// Invariant culture keeps the seed's digits and minus sign the same on any machine locale.
    /// </summary>
    public string Print => string.Create(CultureInfo.InvariantCulture,
        $"instances:{worldSeed}:{(hasEdge ? 1 : 0)}:{edgeRadiusVoxels}");
}
