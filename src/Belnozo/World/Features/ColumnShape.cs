namespace Belnozo.World.Features;

/// <summary>
/// One column of ground as the generator will lay it: the natural answer first, then reshaped
/// by every feature over it (<see cref="WorldFeature.ShapeColumn"/>).
/// </summary>
/// <remarks>
/// A value type passed by <c>ref</c> down the feature list. The default is a column of height 0
/// with nothing claimed and an unset (Air) surface, which <c>TerrainGenerator.Paved</c> reads as
/// a laid floor once the column is claimed.
/// </remarks>
public struct ColumnShape
{
    /// <summary>The top solid block's height.</summary>
    public int Height;

    /// <summary>A feature has levelled or paved this column, so nature leaves it alone.</summary>
    public bool Claimed;

    /// <summary>The top block; Air means "the biome's own".</summary>
    public BlockType Surface;

    /// <summary>What lies on the surface in the cold (snow on tundra), or Air for nothing.</summary>
    public BlockType Mantle;

    /// <summary>The few blocks under the surface; Air means "the biome's own".</summary>
    public BlockType Filler;

    /// <summary>The lowest solid block of a hanging deck, or 0 for ground that runs down to bedrock.</summary>
    public int Floor;

    /// <summary>How far a far-lands plate lifts the column above its natural ground.</summary>
    public int Lift;

    /// <summary>The water surface over the column, or at or below <see cref="Height"/> for none.</summary>
    public int WaterLevel;

    /// <summary>The column lies in a river's channel.</summary>
    public bool River;

    /// <summary>The column lies in a lake's basin.</summary>
    public bool Lake;

    /// <summary>The column is a crevasse cut through the ground.</summary>
    public bool Chasm;

    /// <summary>No tree may grow here.</summary>
    public bool TreesBanned;

    /// <summary>A feature asks for a tree on this column, ban or no ban.</summary>
    public bool PlantTree;

    /// <summary>The ground shows banded rock strata instead of plain stone.</summary>
    public bool Strata;

    /// <summary>Water over this column is free water (a pool on a deck), not sea.</summary>
    public bool FreeWater;

    /// <summary>No karst hole may open under this column.</summary>
    public bool NoKarst;
}
