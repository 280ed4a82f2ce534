using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// What nature sound asks of the world round the listener, column by column: the game's terrain
/// answers through <see cref="TerrainNatureWorld"/>, a rendered test scene through its own.
/// </summary>
public interface INatureWorld
{
    /// <summary>Whether the water is known yet; until then the keeper asks nothing else.</summary>
    bool Ready { get; }

    Biome BiomeAt(int wx, int wz);

    /// <summary>The top of a floating isle over the column.</summary>
    int IsleTop(int wx, int wz);

    /// <summary>How far the column lies from running water, infinite where there is none near.</summary>
    float WaterEdge(int wx, int wz);

    bool IsRiver(int wx, int wz);

    bool IsLake(int wx, int wz);

    int WaterSurface(int wx, int wz);

    /// <summary>Whether a waterfall drops within that radius of the column.</summary>
    bool FallWithin(int wx, int wz, float radius);

    /// <summary>The height of the ground the terrain itself laid down.</summary>
    int GroundHeight(int wx, int wz);
}
