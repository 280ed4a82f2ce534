namespace Belnozo.World.Features;

/// <summary>A small hand-authored structure dropped into the world. <see cref="Name"/> is its identity.</summary>
public interface IPrefab
{
    /// <summary>
    /// Name is the prefab's identity, so two prefabs with one name count as the same.
    /// </summary>
    string Name { get; }
    int SizeX { get; }
    int SizeY { get; }
    int SizeZ { get; }
    void Build(StructureWriter writer);
}
