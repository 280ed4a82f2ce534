using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>How far out, in planning cells, a road spawn is looked for.</summary>
    private const int RoadSpawnCells = 4;

    /// <summary>
    /// The point on a road nearest the world's heart, searched square by square outward: a place
    /// to stand a new arrival where the roads will take them on. Null where no road runs within
    /// <see cref="RoadSpawnCells"/> cells.
    /// </summary>
    public (int X, int Z)? FindRoadSpawn()
    {
        var found = new List<WorldFeature>();
        for (int ring = 0; ring <= RoadSpawnCells; ring++)
        {
            int reach = (ring + 1) * FeaturePlanner.CellSize;
            found.Clear();
            Features.Collect(new RectI(-reach, -reach, reach - 1, reach - 1), found);
            (int X, int Z)? best = null;
            float bestDistance = float.MaxValue;
            foreach (var road in found.OfType<RoadFeature>())
                foreach (Vector2 point in road.Centreline)
                {
                    float distance = point.Length();
                    if (distance >= bestDistance) continue;
                    int x = (int)MathF.Floor(point.X), z = (int)MathF.Floor(point.Y);
                    if (WaterSurface(x, z) != -1) continue;
                    bestDistance = distance;
                    best = (x, z);
                }
            if (best != null) return best;
        }
        return null;
    }
}
