namespace Belnozo.World.Lod;

/// A vertical slice of one LOD tile's mesh - its own vertex pool, light pool, index buffer and
/// per-material groups.
public sealed class LodTileWindowMesh
{
    public uint[] GroundVertices = [];
    public uint[] GroundLight = [];
    public uint[] GroundIndices = [];
    /// <summary>
    /// Each group is an (Offset, Count) range into GroundIndices, one per material.
    /// </summary>
    public (int Offset, int Count)[] GroundGroups = [];

    public uint[] WaterVertices = [];
    public uint[] WaterLight = [];
    public uint[] WaterIndices = [];
    public (int Offset, int Count)[] WaterGroups = [];

    /// <summary>
    /// World Y of the bottom of this window, so the vertex pool can be stored relative to it.
    /// </summary>
    public int OriginY;

    public bool IsEmpty => GroundIndices.Length == 0 && WaterIndices.Length == 0;
}

/// The far ring's geometry for one tile, split into vertical windows.
public sealed class LodTileMesh
{
    public int OriginX;
    public int OriginZ;
    public int MinWorldY;
    public int MaxWorldY;
    public LodTileWindowMesh[] Windows = [];

    /// <summary>
    /// A mesh with no windows counts as empty, as does one whose windows are all empty.
    /// </summary>
    public bool IsEmpty => Windows.Length == 0 || Array.TrueForAll(Windows, w => w.IsEmpty);
}
