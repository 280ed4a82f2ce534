namespace Belnozo.World;

/// <summary>
/// The sea ground checks: the floor under the sea lies below the water, shelves from a shallow
/// shore down to the deep, and an open-sea world is drowned to the even floor it was asked for.
/// </summary>
public static class SeaGroundSelfTest
{
    private const int Seed = 4242;

    // The survey: a square of columns wide enough to cross a coast from the held-up heart.
    private const int Half = 12288;
    private const int Step = 96;

    // The shelf runs from 4 under at the shore line to 60 under far out, give or take the detail.
    private const int DeepestUnder = 64;

    // Fewest sea columns the survey must meet, or it measured nothing.
    private const int MinSea = 50;

    public static int Run()
    {
        int bad = 0;
        bad += Check("every sea column of the survey lies under the water and no deeper than the shelf's deep", SeaFloorUnderWater);
        bad += Check("the open sea is drowned to the floor it was asked for, and never above the water", OpenSeaFloor);
        bad += Check("a generated chunk of the open sea is solid at the floor and water from there to the surface", OpenSeaChunk);
        bad += Check("the same seed gives the same sea ground", SameSeedSameGround);
        return bad;
    }

    private static bool SeaFloorUnderWater()
    {
        var generator = TerrainGenerator.Unplanned(Seed);
        int sea = generator.SeaLevel;
        int count = 0;
        for (int z = -Half; z <= Half; z += Step)
        {
            for (int x = -Half; x <= Half; x += Step)
            {
                var sample = generator.LandformAt(x, z);
                if (sample.Class != LandformClass.Sea) continue;
                count++;
                if (sample.Height > sea || sample.Height < sea - DeepestUnder)
                {
                    Console.WriteLine($"    the sea ground at ({x},{z}) stands at {sample.Height}, where the water is at {sea}");
                    return false;
                }
            }
        }
        if (count >= MinSea) return true;
        Console.WriteLine($"    the survey met only {count} sea columns, so nothing was measured");
        return false;
    }

    private static bool OpenSeaFloor()
    {
        var shallow = TerrainGenerator.OpenSea(Seed, 60);
        foreach (var (x, z) in new[] { (0, 0), (517, -2203), (-9000, 4000) })
        {
            int h = shallow.NaturalHeight(x, z);
            if (h != 60 || shallow.LandformAt(x, z).Class != LandformClass.Sea)
            {
                Console.WriteLine($"    asked for a floor at 60, the open sea reads {h} at ({x},{z})");
                return false;
            }
        }
        // A floor asked for above the water is held one under it.
        var high = TerrainGenerator.OpenSea(Seed, shallow.SeaLevel + 20);
        int top = high.NaturalHeight(0, 0);
        if (top < high.SeaLevel) return true;
        Console.WriteLine($"    asked for a floor above the water, the open sea's floor stands at {top} over water at {high.SeaLevel}");
        return false;
    }

    private static bool OpenSeaChunk()
    {
        var generator = TerrainGenerator.OpenSea(Seed, 60);
        int sea = generator.SeaLevel;
        int size = WorldConstants.ChunkSize;
        for (int cy = 0; cy * size <= sea; cy++)
        {
            var chunk = new Chunk(new ChunkPos(0, cy, 0));
            generator.Generate(chunk);
            for (int y = 0; y < size; y++)
            {
                int wy = cy * size + y;
                BlockType block = chunk.Get(5, y, 5);
                // The floor's top layers are ground; deeper down caves may run.
                bool wantSolid = wy > 56 && wy <= 60;
                bool wantWater = wy > 60 && wy <= sea;
                if (wantSolid && (block == BlockType.Air || block == BlockType.Water))
                {
                    Console.WriteLine($"    at height {wy}, at or under the floor, the open sea holds {block}");
                    return false;
                }
                if (wantWater && block != BlockType.Water)
                {
                    Console.WriteLine($"    at height {wy}, between the floor and the surface at {sea}, the open sea holds {block}");
                    return false;
                }
            }
        }
        return true;
    }

    private static bool SameSeedSameGround()
    {
        var a = TerrainGenerator.Unplanned(Seed);
        var b = TerrainGenerator.Unplanned(Seed);
        for (int x = -Half; x <= Half; x += Step * 8)
        {
            if (a.LandformHeight(x, -x / 2) != b.LandformHeight(x, -x / 2))
            {
                Console.WriteLine($"    two worlds of seed {Seed} differ at ({x},{-x / 2})");
                return false;
            }
        }
        return true;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
