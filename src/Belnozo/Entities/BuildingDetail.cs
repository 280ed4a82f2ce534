using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Per-QUARTER detail of authored buildings, expressed in the buildings' own
/// finer grid of four quarters per block.
///
/// <para>
/// In the shared sim because both the solo and the host treat a building
/// the same way, so the two sides agree about <i>which cell</i>.
/// </para>
/// <para>
/// A quarter cell belongs to exactly one building, which is what
/// <see cref="Split"/> relies on.
/// </para>
/// </summary>
public sealed class BuildingDetail
{
    private VoxelWorld _world;

    /// <summary>The quarters-per-block standard.</summary>
    public const int Quarter = 4;

    /// <summary>
    /// Features are collected from a square 160 blocks out on each side of the position.
    /// </summary>
    private const int Reach = 160;
    private readonly List<WorldFeature> _scratch;
    private List<StructureFeature> _near;
    private Vector3 _builtAt;
    private int _plannedVersion;

    public BuildingDetail(VoxelWorld world)
    {
        _world = world;
        _scratch = new List<WorldFeature>();
        _near = new List<StructureFeature>();
        // Starting the position at the float maximum, together with version -1, makes the first
        // call always rebuild.
        _builtAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
        _plannedVersion = -1;
    }

    /// <summary>
    /// The authored structures near <paramref name="position"/> that carry
    /// quarter cells.
    ///
    /// Rebuilt only when the plan changed or the position moved 24 blocks or
    /// more from where the list was last built.
    /// </summary>
    public IReadOnlyList<StructureFeature> Near(Vector3 position)
    {
        float dx = position.X - _builtAt.X, dz = position.Z - _builtAt.Z;
        int version = _world.Generator.Features.Version;
        // The cached list is reused while the position stays within 24 blocks horizontally and the
        // feature plan is unchanged. Height is ignored.
        if (dx * dx + dz * dz < 24f * 24f && version == _plannedVersion) return _near;

        _builtAt = position;
        _plannedVersion = version;
        // A new list is built and then swapped in, so a list returned earlier is never changed
        // afterwards.
        var next = new List<StructureFeature>();
        int cx = (int)position.X, cz = (int)position.Z;
        _world.Generator.Features.Collect(new RectI(cx - Reach, cz - Reach, cx + Reach, cz + Reach), _scratch);
        foreach (StructureFeature s in _scratch.OfType<StructureFeature>())
        {
            if (s.Prefab is not AuthoredPrefab a) continue;
            StructureCells cells = StructureCells.Of(a.Definition);
            // Buildings with no quarter cells are left out, so every building in the list has fine
            // detail.
            if (cells.Quarters.Count == 0) continue;
            next.Add(s);
        }
        _near = next;
        return _near;
    }

    /// <summary>Floor division, for the quarter -> block direction.</summary>
    public static int FloorDiv(int a, int b)
    {
        // Plain integer division rounds toward zero, so negatives are rounded down by hand. For
        // example, FloorDiv(-1, 4) is -1 and FloorDiv(-4, 4) is -1, while -1 / 4 would give 0.
        return a >= 0 ? a / b : -((-a + b - 1) / b);
    }

    /// <summary>
    /// The world quarter-cell of an authored position in a placed building -
    /// the PLACEMENT convention lifted to the finer grid: local quarters
    /// rotate by the same r = Rotation&amp;3 turns as a whole-block cell,
    /// then quarter 0 in height sits one block above the building's ground.
    /// </summary>
    public static (int X, int Y, int Z) WorldQuarterCell(int originX, int originZ, int groundY,
        int sizeX, int sizeZ, int rotation, int qx, int qy, int qz)
    {
        (int x, int z) = (rotation & 3) switch
        {
            1 => (Quarter * sizeZ - 1 - qz, qx),
            2 => (Quarter * sizeX - 1 - qx, Quarter * sizeZ - 1 - qz),
            3 => (qz, Quarter * sizeX - 1 - qx),
            _ => (qx, qz),
        };
        // Example: with origin (10, 20), ground 5, rotation 0 and a local quarter (3, 0, 2), the
        // result is (43, 24, 82). Rotations 1 and 3 swap the width and depth spans.
        return (originX * Quarter + x, (groundY + 1) * Quarter + qy, originZ * Quarter + z);
    }

    public static (int X, int Y, int Z) WorldQuarterCell(StructureFeature building,
        int qx, int qy, int qz)
    {
        return WorldQuarterCell(building.OriginX, building.OriginZ, building.GroundY,
            building.Prefab.SizeX, building.Prefab.SizeZ, building.Rotation, qx, qy, qz);
    }

    /// <summary>
    /// One building's quarter cells: the body in <paramref name="body"/>,
    /// and each <b>door</b>'s own cells in their own table.
    /// </summary>
    public static void Split(StructureFeature building,
        out Dictionary<(int X, int Y, int Z), BlockType> body,
        out List<(StructureDoor Door, Dictionary<(int X, int Y, int Z), BlockType> Cells)> doors)
    {
        body = new Dictionary<(int X, int Y, int Z), BlockType>();
        doors = new List<(StructureDoor Door, Dictionary<(int X, int Y, int Z), BlockType> Cells)>();

        if (building.Prefab is not AuthoredPrefab a) return;
        StructureDefinition def = a.Definition;
        StructureCells cells = StructureCells.Of(def);
        if (cells.Quarters.Count == 0) return;

        BuildStyle style = a.Style;
        List<Dictionary<(int X, int Y, int Z), BlockType>> byDoor =
            def.Doors.Select(_ => new Dictionary<(int X, int Y, int Z), BlockType>()).ToList();

        foreach (var ((qqx, qqy, qqz), material) in cells.Quarters)
        {
            // The rotor's own cells are not part of the body or any door.
            StructureRotor turn = def.Rotor;
            // Cells inside the rotor are skipped before anything else, so they end up in neither
            // table.
            if (turn is not null && turn.ContainsQuarter(qqx, qqy, qqz)) continue;

            var (wx, wy, wz) = WorldQuarterCell(building, qqx, qqy, qqz);
            BlockType block = AuthoredPrefab.ResolveMaterial(material, style);

            // Quarters are never negative here, so plain division gives the block that holds them.
            // The divisor must stay equal to Quarter.
            int bx = qqx / 4, by = qqy / 4, bz = qqz / 4;
            // The first door that holds the block takes the cell. The door test runs in local
            // block coordinates, before rotation.
            int entry = def.Doors.FindIndex(d => d.Contains(bx, by, bz));
            // Each world cell lands in exactly one table, so together the body and the doors cover
            // the building with no overlap.
            if (entry >= 0) byDoor[entry][(wx, wy, wz)] = block;
            else body[(wx, wy, wz)] = block;
        }

        // Doors with no quarter cells are left out, but the rest keep their definition order.
        for (int i = 0; i < def.Doors.Count; i++)
            if (byDoor[i].Count > 0) doors.Add((def.Doors[i], byDoor[i]));
    }
}
