using System;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Land for the POI terrace checks: a steady rise eastward and nothing else. It stands at
/// <c>foot</c> on the line x = 0 and climbs <c>slope</c> voxels a column toward +X, the same at
/// every z, so two columns' heights differ by exactly the slope across them; dry plains, no river.
/// </summary>
internal sealed class TerraceSlopeTerrain(int foot, float slope) : ITerrainSampler
{
    public int SeaLevel => TerrainGenerator.Sea;

    public int NaturalHeight(int wx, int wz) => foot + (int)MathF.Floor(wx * slope);

    public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

    public bool IsRiver(int wx, int wz) => false;
}
