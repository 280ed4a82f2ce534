using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class VillageEditSelfTest
{
    private static SettlementLayout Synthetic()
    {
        //  A crossroads of roads, two gates and three buildings, the first a town
        //  hall. Roads reach out to +/-190.
        var layout = new SettlementLayout
        {
            Id = "village-edit-synthetic",
            Name = "Village edit synthetic",
            Buildings = new List<SettlementLayoutBuilding>
            {
                Building("town_hall", 60, 0, 2),
                Building("cottage_small", -40, 30, 1),
                Building("cottage_wide", 30, -50, 3),
            },
            Gates = new List<SettlementLayoutCell> { Cell(-100, 0), Cell(0, 100) },
        };
        for (int c = -190; c <= 190; c++)
        {
            layout.Roads.Add(Cell(c, 0));
            // This skips c == 0 so the crossing cell is added only once.
            if (c != 0) layout.Roads.Add(Cell(0, c));
        }
        return layout;
    }

    private static SettlementLayoutBuilding? EdgeBuilding(SettlementSite site, SettlementLayout layout)
    {
        SettlementLayoutBuilding? edge = null;
        // Starting at the site radius means only buildings reaching past the edge qualify. If none
        // does, the result is null.
        float widest = site.Radius;
        foreach (var placed in layout.Buildings)
        {
            if (placed.Structure == "town_hall" || placed.Structure.StartsWith("farm_", StringComparison.Ordinal)) continue;
            var definition = StructureLibrary.Find(placed.Structure);
            // Buildings whose footprint gets no apron are not candidates.
            if (definition is null || SettlementSource.ApronFor(definition.SizeX, definition.SizeZ) == 0) continue;
            // Reach is the centre's distance plus half the footprint diagonal plus 8. For example,
            // a building at (30, 40) sized 6 by 8 gives 50 + 5 + 8 = 63.
            float reach = MathF.Sqrt((float)placed.X * placed.X + (float)placed.Z * placed.Z)
                          + 0.5f * MathF.Sqrt((float)definition.SizeX * definition.SizeX + (float)definition.SizeZ * definition.SizeZ) + 8f;
            // With a strict comparison, the earlier building keeps the place on a tie.
            if (reach <= widest) continue;
            widest = reach;
            edge = placed;
        }
        return edge;
    }

    private static int RunLiveChecks()
    {
        return Check(
            "A CHANGE TO GROUND THAT EXISTS (decisions R3): in a streamed world a building is taken down and another put up, each with a body standing where it goes or comes and a block edit of the player's inside it - the body is set down outside the changing footprints on ground it stands clear on, the block edits are forgotten, the old building's blocks are gone and the new one's are there, the ground made again is the ground the generator makes, the columns beside it are not touched, and taking the edit away gives the village back voxel for voxel",
            EditsWhatExistsOnItsGround);
    }

    // Updates the world around the eye until no regeneration or jobs are pending
    // and the columns around it are ready, for at most 90 seconds.
    private static bool Pump(VoxelWorld world, Vector3 eye)
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed.TotalSeconds < 90)
        {
            world.Update(eye);
            // Readiness of 1 means every column within 3 around the eye is ready, not just some of
            // them.
            if (world.RegeneratePending == 0 && world.PendingJobs == 0 && world.ColumnsReadyAround(eye, 3) >= 1f)
                return true;
            // The short sleep lets background jobs progress between updates.
            Thread.Sleep(5);
        }
        return false;
    }

    // The first solid block two to four courses above the building's ground, one
    // cell in from either long side of its footprint.
    private static (int X, int Y, int Z)? WallOf(VoxelWorld world, StructureFeature building)
    {
        var area = building.Footprint;
        for (int y = building.GroundY + 2; y <= building.GroundY + 4; y++)
        {
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                // Lower courses are checked first, and for each x the MinZ side is checked before
                // the MaxZ side.
                if (Blocks.IsSolid(world.GetBlock(x, y, area.MinZ + 1))) return (x, y, area.MinZ + 1);
                if (Blocks.IsSolid(world.GetBlock(x, y, area.MaxZ - 1))) return (x, y, area.MaxZ - 1);
            }
        }
        return null;
    }

    // A world column of an authored building's wall: the first of its cells in
    // courses 2 and 3 that is no door, glass or air.
    private static (int X, int Z)? WallColumnOf(StructureFeature building)
    {
        if (building.Prefab is not AuthoredPrefab authored) return null;
        // Sorting by y, then x, then z makes the chosen cell deterministic.
        foreach (var (key, type) in StructureCells.Of(authored.Definition).Blocks.OrderBy(b => b.Key.Item2).ThenBy(b => b.Key.Item1).ThenBy(b => b.Key.Item3))
        {
            var (x, y, z) = key;
            // Item2 of the key is the course, so only courses 2 and 3 are considered.
            if (y is < 2 or > 3) continue;
            if (type is "DOOR" or "GLASS" or "AIR") continue;
            return building.ToWorldCell(x, z);
        }
        return null;
    }

    // The blocks of every fully loaded chunk over an area, from 24 below to 40
    // above the ground; chunks not wholly loaded are left out.
    private static Dictionary<ChunkPos, BlockType[]> Snapshot(VoxelWorld world, RectI area, int groundY)
    {
        var result = new Dictionary<ChunkPos, BlockType[]>();
        // FloorDiv rounds negative coordinates down, and chunk layers below 0 are clamped away.
        // For example, groundY 10 gives FloorDiv(-14, 32) = -1, which is clamped to 0, and highest
        // is FloorDiv(50, 32) = 1.
        int lowest = Math.Max(0, VoxelWorld.FloorDiv(groundY - 24, 32));
        int highest = VoxelWorld.FloorDiv(groundY + 40, 32);
        for (int cz = VoxelWorld.FloorDiv(area.MinZ, 32); cz <= VoxelWorld.FloorDiv(area.MaxZ, 32); cz++)
            for (int cx = VoxelWorld.FloorDiv(area.MinX, 32); cx <= VoxelWorld.FloorDiv(area.MaxX, 32); cx++)
                for (int cy = lowest; cy <= highest; cy++)
                {
                    var pos = new ChunkPos(cx, cy, cz);
                    var blocks = new BlockType[32 * 32 * 32];
                    bool loaded = true;
                    for (int i = 0; i < blocks.Length; i++)
                    {
                        // Index order is x fastest, then z, then y, so i = 1057 gives x 1, z 1, y
                        // 1. Fresh compares these arrays directly with Chunk.Raw, so this order
                        // must match Raw's.
                        int wx = pos.X * 32 + i % 32, wz = pos.Z * 32 + i / 32 % 32, wy = pos.Y * 32 + i / 1024;
                        if (!world.IsLoaded(wx, wy, wz)) { loaded = false; break; }
                        blocks[i] = world.GetBlock(wx, wy, wz);
                    }
                    // A chunk that is only partly loaded is dropped whole, so later comparisons
                    // only ever see complete chunks.
                    if (loaded) result[pos] = blocks;
                }
        return result;
    }

    // The first chunk of the snapshot, by X, then Z, then Y, that the generator
    // does not reproduce voxel for voxel.
    private static ChunkPos? Fresh(TerrainGenerator generator, Dictionary<ChunkPos, BlockType[]> snapshot)
    {
        // Dictionary order is not fixed, so sorting makes the reported chunk the same on every
        // run.
        foreach (var (pos, columns) in snapshot.OrderBy(p => p.Key.X).ThenBy(p => p.Key.Z).ThenBy(p => p.Key.Y))
        {
            var chunk = new Chunk(pos);
            generator.Generate(chunk);
            // The first mismatch wins. Null means every chunk matched, and an empty snapshot also
            // gives null.
            if (!chunk.Raw.AsSpan().SequenceEqual(columns)) return pos;
        }
        return null;
    }
}
