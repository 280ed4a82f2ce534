using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Lattice = Belnozo.World.Homesteads.Lattice;

namespace Belnozo.Core;

/// <summary>
/// Owned walls: helpers that build fixture homesteads, hash and map the stone a wall
/// stamps, and find cached fixture spots in the generated world.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>A deterministic homestead at the engine spot with its tree clearing emptied; squares replace the grant's when given.</summary>
    private static HomesteadRecord WlHome(int index = 51, params Lattice[] squares)
    {
        var (ox, oz) = EngineSpot();
        var record = HomesteadCost.Synthetic(index, ox, oz, squares: 1, props: 0);
        record.Plan.TreeClear.Clear();
        // An empty squares array keeps the grant's own squares.
        if (squares.Length != 0)
        {
            record.Squares = squares.ToList();
        }

        return record;
    }

    private static List<VillageWallFeature> WlWalls(IEnumerable<WorldFeature> features)
    {
        return features.OfType<VillageWallFeature>().ToList();
    }

    private static (int MinY, int MaxY) WlHeights(TerrainGenerator g, RectI area)
    {
        var lo = int.MaxValue;
        var hi = int.MinValue;
        // Only every 4th column is sampled, so the true extremes can lie between samples; the
        // padding above absorbs that.
        for (var z = area.MinZ; z <= area.MaxZ; z += 4)
        {
            for (var x = area.MinX; x <= area.MaxX; x += 4)
            {
                var h = g.NaturalHeight(x, z);
                lo = Math.Min(lo, h);
                hi = Math.Max(hi, h);
            }
        }

        // The span is padded 12 below and 24 above the sampled range, then clamped to 0..511.
        // Sampled heights 60..80 give 48..104.
        return (Math.Max(0, lo - 12), Math.Min(511, hi + 24));
    }

    /// <summary>A content hash of a wall's stone array over its expanded area.</summary>
    private static ulong WlStampHash(TerrainGenerator g, VillageWallFeature wall)
    {
        // The hash covers a 4-voxel margin around the wall bounds, so stone stamped just outside
        // them still changes the hash.
        var area = wall.Bounds.Expanded(4);
        var (minY, maxY) = WlHeights(g, area);
        return WlHash(WlStamp(wall, area, minY, maxY));
    }

    private static HashSet<(int X, int Z)> WlStampedColumns(TerrainGenerator g, VillageWallFeature wall)
    {
        var area = wall.Bounds.Expanded(4);
        var (minY, maxY) = WlHeights(g, area);
        return WlStoneColumns(WlStamp(wall, area, minY, maxY), area, minY, maxY);
    }

    private static HashSet<(int X, int Z)> WlColumnsOf(IEnumerable<RectI> rects)
    {
        var set = new HashSet<(int X, int Z)>();
        foreach (var rect in rects)
        {
            for (var z = rect.MinZ; z <= rect.MaxZ; z++)
            {
                for (var x = rect.MinX; x <= rect.MaxX; x++)
                {
                    set.Add((x, z));
                }
            }
        }

        return set;
    }

    /// <summary>
    /// A river crossing near the origin: a run of 40 voxels along +X whose ends are dry,
    /// whose middle is wet and which holds 5 to 25 wet cells. Found by widening rings of
    /// candidates, so it is deterministic, and cached once found.
    /// </summary>
    private static (int X, int Z) WlRiverCrossing(TerrainGenerator g)
    {
        bool Wet(int cx, int cz)
        {
            return g.IsRiver(cx, cz) || g.IsLake(cx, cz);
        }

        // The cache is checked and filled under EngineGate, so concurrent callers get the same
        // spot and the search runs once.
        lock (EngineGate)
        {
            if (_wlRiver is not null)
            {
                return _wlRiver.Value;
            }

            // Rings widen until a crossing exists, up to 5,760 voxels from the origin,
            // and the exhaustion is named rather than a bare empty-set throw.
            for (var radius = 1; radius <= 90; radius++)
            {
                for (var k = 0; k < radius * 8; k++)
                {
                    var a = k * Math.PI * 2 / (radius * 8);
                    // Double division then an int cast truncates toward zero, snapping to a
                    // multiple of 4. At radius 1, cos 45° gives 45.25, which rounds to 45, then
                    // 11.25, then 11, so 44; -45 becomes -44, not -48.
                    var cx = (int)(Math.Round(Math.Cos(a) * radius * 64.0) / 4) * 4;
                    var cz = (int)(Math.Round(Math.Sin(a) * radius * 64.0) / 4) * 4;
                    // A cheap three-point check comes before the 41-cell scan: both ends dry and
                    // the midpoint wet.
                    if (Wet(cx, cz) || Wet(cx + 40, cz) || !Wet(cx + 20, cz))
                    {
                        continue;
                    }

                    var cells = 0;
                    var clean = true;
                    for (var dx = 0; dx <= 40; dx++)
                    {
                        if (Wet(cx + dx, cz))
                        {
                            cells++;
                        }

                        // Cells with dx 0 to 4 and 36 to 40 must stay dry, so water may only lie
                        // within dx 5 to 35.
                        if (dx is <= 4 or >= 36 && Wet(cx + dx, cz))
                        {
                            clean = false; // water reaches one of the endpoints
                        }
                    }

                    // 5 to 25 wet cells keeps the crossing narrow enough that both dry margins are
                    // real banks.
                    if (clean && cells is >= 5 and <= 25)
                    {
                        // The assignment fills the cache and returns the same value, so later
                        // calls skip the search.
                        return (_wlRiver = (cx, cz)).Value;
                    }
                }
            }

            throw new System.InvalidOperationException("the fixture world has no river crossing within 5,760 voxels of the origin");
        }
    }

    private static (int X, int Z) WlDesertSpot(TerrainGenerator g)
    {
        // The natural desert biome at a spot and two points further along its diagonal,
        // with no river or lake at the spot itself.
        lock (EngineGate)
        {
            if (_wlDesert is not null)
            {
                return _wlDesert.Value;
            }

            // Rings reach 11,520 voxels from the origin.
            for (var radius = 0; radius <= 120; radius++)
            {
                // Math.Max(1, ...) makes radius 0 test the origin once and keeps the angle
                // division off zero.
                for (var k = 0; k < Math.Max(1, radius * 8); k++)
                {
                    var a = k * Math.PI * 2 / Math.Max(1, radius * 8);
                    // The ring step is 96 voxels here against 64 for rivers, so 120 rings reach
                    // 11,520.
                    var cx = (int)(Math.Round(Math.Cos(a) * radius * 96.0) / 4) * 4;
                    var cz = (int)(Math.Round(Math.Sin(a) * radius * 96.0) / 4) * 4;
                    if (g.NaturalBiome(cx, cz) == Biome.Desert
                        && g.NaturalBiome(cx + 30, cz + 30) == Biome.Desert
                        && g.NaturalBiome(cx + 60, cz + 60) == Biome.Desert
                        && !g.IsRiver(cx, cz)
                        && !g.IsLake(cx, cz))
                    {
                        return (_wlDesert = (cx, cz)).Value;
                    }
                }
            }

            throw new System.InvalidOperationException("the fixture world has no desert within 11,520 voxels of the origin");
        }
    }
}
