/*
 * Runs five landform checks that compare a terraced and a legacy generator of the same seed, and
 * lists which seeds lay a lake over one column. Most checks walk the square grid from Survey and
 * read both landforms at each point. Each check returns a pass flag; Check prints pass, FAIL or
 * ERROR and turns it into 0 or 1, and Run adds them up. The checks that count columns fail when
 * they meet fewer than MinColumns, so an empty survey cannot pass.
 */
namespace Belnozo.World;

/// <summary>
/// The landform checks: the terraced landform steps the land into treads and risers and leaves the
/// sea alone, the legacy landform is the same ground without the steps, and the world's heart is
/// always held up out of the water. Also the <c>--lakeseeds</c> tool, which lists the seeds whose
/// drainage lays a lake over one column.
/// </summary>
public static class LandformSelfTest
{
    /// <summary>
    /// Only HeartIsLand walks all four seeds; the other checks build their generators from Seeds[0]
    /// alone.
    /// </summary>
    private static readonly int[] Seeds = { 4242, 1, 77, 90210 };

    // The survey: a square of columns round the world's heart.
    private const int Half = 6144;
    /// <summary>
    /// Both ends of -6144..6144 are included, so at this step a side has 12288 / 48 + 1 = 257
    /// points, 66049 columns in all.
    /// </summary>
    private const int Step = 48;

    // Fewest land and sea columns the survey must meet, or it measured nothing.
    private const int MinColumns = 40;

    // How many seeds --lakeseeds tries.
    private const int LakeSeedCount = 32;

    /// <summary>
    /// Every check runs even after one fails, and the result is the number of failed checks, 0 when
    /// all pass.
    /// </summary>
    public static int Run()
    {
        int bad = 0;
        bad += Check("a legacy world's landform is the terraced world's legacy height, column for column", LegacyIsLegacyHeight);
        bad += Check("the legacy landform has no ramps; the terraced one has risers on its land", RampsOnlyOnTerraces);
        bad += Check("the terraces step only the land: under the sea both landforms lie the same", SeaLeftAlone);
        bad += Check("the terraced land holds more level steps between neighbours than the legacy land", TreadsAreLevel);
        bad += Check("on every seed and either landform the world's heart stands above the water", HeartIsLand);
        return bad;
    }

    /// <summary>
    /// Prints, for the first seeds, whether their rivers lay a lake over column
    /// (<paramref name="x"/>, <paramref name="z"/>) and at what level; with <paramref name="read"/>
    /// each seed's bare landform there is printed too.
    /// </summary>
    public static void PrintLakeSeeds(int x, int z, bool read)
    {
        Console.WriteLine($"Seeds with a lake over ({x},{z}), of the first {LakeSeedCount}:");
        int found = 0;
        // The seeds run from 1 to 32 inclusive, and each one builds a fresh generator.
        for (int seed = 1; seed <= LakeSeedCount; seed++)
        {
            var generator = TerrainGenerator.Unplanned(seed);
            // The call blocks until the rivers are prepared, and only then is LakeLevel read.
            generator.PrepareRivers().Wait();
            // A negative level means no lake; any level of zero or above counts as found.
            int level = generator.LakeLevel(x, z);
            if (read)
            {
                var sample = generator.LandformAt(x, z);
                Console.WriteLine($"  seed {seed,6}: landform {sample.Height} ({sample.Class}), natural {generator.NaturalHeight(x, z)}, " +
                                  (level >= 0 ? $"lake at {level}" : "no lake"));
            }
            else if (level >= 0)
            {
                Console.WriteLine($"  seed {seed,6}: lake at {level}");
            }
            if (level >= 0) found++;
        }
        Console.WriteLine($"{found} of {LakeSeedCount} seeds lay a lake there.");
    }

    private static IEnumerable<(int X, int Z)> Survey()
    {
        // Rows run along z in the outer loop and along x in the inner loop, so a check's first
        // mismatch is the one met first in that order.
        for (int z = -Half; z <= Half; z += Step)
            for (int x = -Half; x <= Half; x += Step)
                yield return (x, z);
    }

    private static bool LegacyIsLegacyHeight()
    {
        var terraced = new TerrainGenerator(Seeds[0], LandformKind.Terraced);
        var legacy = new TerrainGenerator(Seeds[0], LandformKind.Legacy);
        var rings = WorldRings.Snapshot;
        foreach (var (x, z) in Survey())
        {
            int a = legacy.LandformHeight(x, z, rings);
            // Both generators read under the same rings snapshot; the first mismatch is printed
            // and ends the check.
            int b = terraced.LegacyLandformHeight(x, z, rings);
            if (a != b)
            {
                Console.WriteLine($"    at ({x},{z}) the legacy world stands at {a}, the terraced world's legacy height at {b}");
                return false;
            }
        }
        return true;
    }

    private static bool RampsOnlyOnTerraces()
    {
        var terraced = new TerrainGenerator(Seeds[0], LandformKind.Terraced);
        var legacy = new TerrainGenerator(Seeds[0], LandformKind.Legacy);
        int ramps = 0, land = 0;
        foreach (var (x, z) in Survey())
        {
            var flat = legacy.LandformAt(x, z);
            // A single nonzero ramp anywhere on the legacy landform fails the check at once.
            if (flat.Ramp != 0f)
            {
                Console.WriteLine($"    the legacy landform reads a ramp of {flat.Ramp:0.00} at ({x},{z})");
                return false;
            }
            var stepped = terraced.LandformAt(x, z);
            if (stepped.Class != LandformClass.Land) continue;
            land++;
            if (stepped.Ramp > 0f) ramps++;
        }
        // Some terraced land columns must stand on a riser, but not all of them: no ramps at all,
        // or ramps equal to land, fails.
        if (land >= MinColumns && ramps > 0 && ramps < land) return true;
        Console.WriteLine($"    of {land} terraced land columns {ramps} stand on a riser");
        return false;
    }

    private static bool SeaLeftAlone()
    {
        var terraced = new TerrainGenerator(Seeds[0], LandformKind.Terraced);
        var legacy = new TerrainGenerator(Seeds[0], LandformKind.Legacy);
        int sea = 0;
        foreach (var (x, z) in Survey())
        {
            var a = legacy.LandformAt(x, z);
            // Only open sea counts, that is columns more than 4 below sea level; with a sea level
            // of 64, a height of 59 is measured and 60 is skipped.
            if (a.Class != LandformClass.Sea || a.Height >= legacy.SeaLevel - 4) continue;
            sea++;
            var b = terraced.LandformAt(x, z);
            if (a.Height != b.Height)
            {
                Console.WriteLine($"    the sea ground at ({x},{z}) lies at {a.Height} on the legacy landform and {b.Height} on the terraced");
                return false;
            }
        }
        if (sea >= MinColumns) return true;
        Console.WriteLine($"    the survey met only {sea} open-sea columns, so nothing was measured");
        return false;
    }

    private static bool TreadsAreLevel()
    {
        var terraced = new TerrainGenerator(Seeds[0], LandformKind.Terraced);
        var legacy = new TerrainGenerator(Seeds[0], LandformKind.Legacy);
        int levelT = 0, levelL = 0, land = 0;
        foreach (var (x, z) in Survey())
        {
            // The terraced landform decides which columns are land, and both landforms are then
            // compared on those same columns.
            if (terraced.LandformAt(x, z).Class != LandformClass.Land) continue;
            land++;
            // A pair counts as level when a column and the column 3 east of it have equal heights;
            // the terraced count must be strictly greater than the legacy count.
            if (terraced.LandformHeight(x, z) == terraced.LandformHeight(x + 3, z)) levelT++;
            if (legacy.LandformHeight(x, z) == legacy.LandformHeight(x + 3, z)) levelL++;
        }
        if (land >= MinColumns && levelT > levelL) return true;
        Console.WriteLine($"    of {land} land columns {levelT} are level with the column 3 east on the terraced landform, {levelL} on the legacy");
        return false;
    }

    private static bool HeartIsLand()
    {
        foreach (int seed in Seeds)
        {
            foreach (var kind in new[] { LandformKind.Terraced, LandformKind.Legacy })
            {
                var generator = new TerrainGenerator(seed, kind);
                var sample = generator.LandformAt(0, 0);
                // A sea class fails, and so does a height at or below sea level; a single failing
                // seed and landform fails the whole check.
                if (sample.Class == LandformClass.Sea || sample.Height <= generator.SeaLevel)
                {
                    Console.WriteLine($"    seed {seed} ({kind}) has its heart at {sample.Height}, under the water at {generator.SeaLevel}");
                    return false;
                }
            }
        }
        return true;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // A throwing check is printed with its exception and counted as failed, so the checks
        // after it still run.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
