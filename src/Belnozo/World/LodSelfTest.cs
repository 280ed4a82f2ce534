/*
 * Runs five checks of the far-country tile code with no GPU, printing each result and returning
 * how many failed, so 0 means all passed. One seeded generator, with its rivers prepared first, is
 * shared by the four checks that need terrain. GroundCells tests LodTileBuilder.GroundCell on its
 * own with a fixed column. QuickTileMatchesWorld samples quick tiles against GetHeight. The three
 * cache checks each make a fresh LodSource, so their build and cache counters start from zero.
 * Every check goes through Check, which turns a pass, a false or an exception into 0 or 1.
 */
using Belnozo.World.Features;
using Belnozo.World.Lod;

namespace Belnozo.World;

/// <summary>
/// The far country tile checks, with no GPU: a tile's column is drawn cell by cell as surface,
/// filler, stone, water and air; a tile's ground stands where the world's own columns stand, at
/// every stride; the tile cache builds each tile once, keeps to its budget and lets an edit evict
/// exactly the tiles it touches.
/// </summary>
public static class LodSelfTest
{
    private const int Seed = 4242;

    public static int Run()
    {
        var generator = TerrainGenerator.Unplanned(Seed);
        // The river preparation is waited on here, before any check runs, so every check sees the
        // same generator with its rivers ready.
        generator.PrepareRivers().Wait();
        int bad = 0;
        bad += Check("a column's cells read surface on top, filler under it, stone below, water to the water cell, air over it and nothing under a plate's floor", GroundCells);
        bad += Check("a quick tile's top cells are the world's own heights, at strides 1, 2 and 4", () => QuickTileMatchesWorld(generator));
        bad += Check("the tile cache builds a tile once and hands the same tile back", () => CacheBuildsOnce(generator));
        bad += Check("the tile cache keeps to its budget", () => CacheKeepsBudget(generator));
        bad += Check("an edit evicts the tiles under it and leaves the others", () => ForgetEvictsTouched(generator));
        return bad;
    }

    private static bool GroundCells()
    {
        const int top = 10, water = 13, depth = 2;
        // Worked through the table: with the top at 10 and a depth of 2, cells 10 and 9 lie within
        // the top layer. Cell 10 reads the surface unless it is submerged, when it reads the
        // filler, and cell 9 reads the filler. Cell 8 is the first stone. Cells 11 to 13 lie above
        // the ground up to the water cell and read water, and 14 reads air. With a floor of 5,
        // cell 4 reads air and cell 5 reads stone.
        var (surface, filler) = (BlockType.GrassPlains, BlockType.Dirt);
        (int Y, bool Submerged, int Bottom, BlockType Want)[] cases =
        {
            (10, false, 0, BlockType.GrassPlains),
            (10, true, 0, BlockType.Dirt),
            (9, false, 0, BlockType.Dirt),
            (8, false, 0, BlockType.Stone),
            (12, false, 0, BlockType.Water),
            (13, false, 0, BlockType.Water),
            (14, false, 0, BlockType.Air),
            (4, false, 5, BlockType.Air),
            (5, false, 5, BlockType.Stone),
        };
        foreach (var c in cases)
        {
            // The arguments go in this order: cell, top, water cell, floor, submerged flag,
            // surface block, filler block, depth.
            BlockType got = LodTileBuilder.GroundCell(c.Y, top, water, c.Bottom, c.Submerged, surface, filler, depth);
            if (got != c.Want)
            {
                Console.WriteLine($"    cell {c.Y} of a column topped at {top}, water to {water}, floor {c.Bottom}{(c.Submerged ? ", submerged" : "")} reads {got}, not {c.Want}");
                // The check stops at the first wrong cell, so only one mismatch is ever printed.
                return false;
            }
        }
        return true;
    }

    private static bool QuickTileMatchesWorld(TerrainGenerator generator)
    {
        foreach (int stride in new[] { 1, 2, 4 })
        {
            // The origin is the same for every stride, so at stride s the tile covers Core*s world
            // columns from (256,-512).
            int originX = 256, originZ = -512;
            LodTile tile = LodTileBuilder.BuildQuick(generator, stride, originX, originZ, null);
            // Every third row and column is sampled rather than every cell.
            for (int row = 0; row < LodTileData.Core; row += 3)
            {
                for (int col = 0; col < LodTileData.Core; col += 3)
                {
                    // Each tile cell is compared at the middle of its stride block. For example,
                    // at stride 4 and col 3, wx = 256 + 12 + 2 = 270.
                    int wx = originX + col * stride + stride / 2, wz = originZ + row * stride + stride / 2;
                    // The expected top cell is the world height divided by the stride, using
                    // integer division. At stride 4 a height of 67 gives cell 16.
                    int want = generator.GetHeight(wx, wz) / stride;
                    if (tile.TopCellAt(col, row) != want)
                    {
                        Console.WriteLine($"    at stride {stride} the tile's cell ({col},{row}) tops at {tile.TopCellAt(col, row)}, where the column ({wx},{wz}) stands at cell {want}");
                        return false;
                    }
                }
            }
        }
        return true;
    }

    private static bool CacheBuildsOnce(TerrainGenerator generator)
    {
        var source = new LodSource(generator);
        // Two identical requests are made. The check passes only if both give the same instance,
        // with one real build and one cached tile.
        LodTile first = source.GetOrBuild(8, 0, 0);
        LodTile again = source.GetOrBuild(8, 0, 0);
        if (ReferenceEquals(first, again) && source.DebugRealBuildCount == 1 && source.CachedTileCount == 1) return true;
        Console.WriteLine($"    two asks for one tile built {source.DebugRealBuildCount} tiles and cached {source.CachedTileCount}");
        return false;
    }

    private static bool CacheKeepsBudget(TerrainGenerator generator)
    {
        var source = new LodSource(generator, tileBudget: 2);
        // Four separate requests are made 256 columns apart along x at stride 8, against a budget
        // of two tiles.
        for (int i = 0; i < 4; i++) source.GetOrBuild(8, i * 256, 0);
        // All four must have been real builds, while no more than two may remain cached.
        if (source.CachedTileCount <= 2 && source.DebugRealBuildCount == 4) return true;
        Console.WriteLine($"    a budget of 2 holds {source.CachedTileCount} tiles after {source.DebugRealBuildCount} builds");
        return false;
    }

    private static bool ForgetEvictsTouched(TerrainGenerator generator)
    {
        var source = new LodSource(generator);
        source.GetOrBuild(8, 0, 0);
        // A second tile is built far from the edit, at (2048,2048).
        source.GetOrBuild(8, 2048, 2048);
        // An edit inside the first tile's footprint.
        int evicted = source.Forget(new RectI(10, 10, 12, 12));
        if (evicted != 1 || source.CachedTileCount != 1)
        {
            Console.WriteLine($"    an edit in one tile evicted {evicted} and left {source.CachedTileCount}");
            return false;
        }
        // The evicted tile is built again, the other still served from the cache.
        source.GetOrBuild(8, 0, 0);
        source.GetOrBuild(8, 2048, 2048);
        // Three builds are expected: the two first builds and one rebuild of the evicted tile. The
        // far tile must not have been rebuilt.
        if (source.DebugRealBuildCount == 3) return true;
        Console.WriteLine($"    after the edit the two tiles took {source.DebugRealBuildCount} builds in all, not 3");
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        // A pass adds 0 to Run's count and a failure adds 1.
        return pass ? 0 : 1;
    }
}
