using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Every nearby placed building's door regions, keyed by world cell.
///
/// <para>
/// Keying by POSITION means a cell either is in a placed building's door or
/// answers null.
/// </para>
/// </summary>
public sealed class BuildingDoorRegistry
{
    private VoxelWorld _world;

    /// <summary>How far around the position features are collected.</summary>
    private const int Reach = 160;

    private readonly List<WorldFeature> _scratch;
    private Dictionary<(int X, int Y, int Z), DoorRegion> _regions;
    private Vector3 _builtAt;
    private int _plannedVersion;

    public BuildingDoorRegistry(VoxelWorld world)
    {
        _world = world;
        _scratch = new List<WorldFeature>();
        _regions = new Dictionary<(int X, int Y, int Z), DoorRegion>();
        _builtAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
        _plannedVersion = -1;
    }

    /// <summary>
    /// (Re)plan the doors near <paramref name="position"/> – only authored
    /// buildings can have one, so only the features the index lists get
    /// visited, never every primitive in the world.
    /// </summary>
    public void Near(Vector3 position)
    {
        // Rebuild on movement OR on a new feature planned in the area.
        float dx = position.X - _builtAt.X, dz = position.Z - _builtAt.Z;
        int planVersion = _world.Generator.Features.Version;
        // The rebuild rule matches BuildingDetail.Near: 24 blocks horizontally, or a new plan
        // version.
        if (dx * dx + dz * dz < 24f * 24f && planVersion == _plannedVersion) return;
        _builtAt = position;
        _plannedVersion = planVersion;

        var next = new Dictionary<(int X, int Y, int Z), DoorRegion>();
        int cx = (int)position.X, cz = (int)position.Z;
        _world.Generator.Features.Collect(new RectI(cx - Reach, cz - Reach, cx + Reach, cz + Reach), _scratch);
        foreach (StructureFeature s in _scratch.OfType<StructureFeature>())
        {
            if (s.Prefab is not AuthoredPrefab a) continue;
            foreach (StructureDoor door in a.Definition.Doors)
            {
                DoorRegion region = StructureDoorRegions.ToRegion(s, door);
                foreach (var (qx, qy, qz) in StructureDoorRegions.LocalCells(door))
                {
                    // The door's local cells go through the building's own placement to reach
                    // world columns, and the height is measured from one block above the ground.
                    var (wx, wz) = s.ToWorldCell(qx, qz);
                    // Where two door regions share a cell, the one written later replaces the
                    // earlier one.
                    next[(wx, s.GroundY + 1 + qy, wz)] = region;
                }
            }
        }
        // The whole map is replaced, so doors of buildings that are now out of reach stop
        // answering.
        _regions = next;
    }

    public DoorRegion RegionAt(int x, int y, int z)
    {
        // A cell that is in no door returns null, not an empty region.
        return _regions.TryGetValue((x, y, z), out DoorRegion doors) ? doors : null;
    }
}
