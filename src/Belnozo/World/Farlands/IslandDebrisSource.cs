/*
 * Adds one debris feature to each planning cell that holds a Farlands island whose spec asks for
 * debris. The generator's current fault flags are passed in with it.
 */
using System.Collections.Generic;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

internal sealed class IslandDebrisSource : IFeatureSource
{
    private TerrainGenerator _generator;

    public IslandDebrisSource(TerrainGenerator generator)
    {
        _generator = generator;
    }

    public int StreamId => 0x15D0;

    public void Plan(PlanContext context, List<WorldFeature> into)
    {
        var rec = context.Terrain.FarlandsIslandAt(context.CellX, context.CellZ);
        if (rec == null) return;
        var spec = rec.Spec;
        // A missing spec, or a debris level of zero or less, adds nothing.
        if (spec == null || spec.Debris <= 0) return;
        into.Add(new IslandDebrisFeature(rec, _generator.FarlandsFault));
    }
}
