/*
 * Checks the sky island planning in TerrainGenerator. Run builds a generator from the fixed seed
 * and surveys every cell from -Cells to Cells on both axes, collecting the islands it finds. It
 * then runs six checks over that list, each through Check, and returns how many failed. Most
 * checks also fail when there was nothing to measure, such as no islands, no solid column or no
 * refused cell, so an empty survey cannot pass by default. Check prints one pass or FAIL line per
 * check and counts an exception as a failure.
 */
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The floating island checks: each island is planned inside its own cell with the sizes the rules
/// give, hangs clear of every column of ground under it, and is planned again the same from the
/// same seed; a cell the chance and region gates turn down never holds one.
/// </summary>
public static class FloatingIslandSelfTest
{
    /// <summary>
    /// A fixed seed makes every run survey the same islands.
    /// </summary>
    private const int Seed = 4242;

    // The survey: cells round the world's heart.
    private const int Cells = 6;

    // Columns of an island walked every this many voxels.
    private const int ColumnStep = 16;

    public static int Run()
    {
        var generator = TerrainGenerator.Unplanned(Seed);
        var islands = new List<(int CellX, int CellZ, SkyIsle Isle)>();
        // With Cells at 6 the loops run -6 to 6, a 13 by 13 survey of 169 cells.
        for (int j = -Cells; j <= Cells; j++)
            for (int i = -Cells; i <= Cells; i++)
                if (generator.Isles.In(i, j) is { } isle)
                    islands.Add((i, j, isle));

        int bad = 0;
        bad += Check("the survey finds islands, each centred in its own cell with a radius of 300 to 380 and a body 40 to 56 thick", () => Shapes(islands));
        bad += Check("each keel is the highest ground under it plus the slack and a whole number of lift steps, over ground no higher than the cap", () => Keels(islands));
        bad += Check("every column of every island floats above the ground under it, and the generator reads the island's own top", () => Floats(generator, islands));
        bad += Check("a cell the chance and region gates turn down holds no island", () => GatesHold(generator));
        bad += Check("the islands reaching into an area are the ones whose circle crosses it", () => NearFinds(generator, islands));
        bad += Check("the same seed plans the same islands", () => SameSeed(islands));
        return bad;
    }

    private static bool Shapes(List<(int CellX, int CellZ, SkyIsle Isle)> islands)
    {
        if (islands.Count == 0)
        {
            Console.WriteLine($"    no island hangs in the {2 * Cells + 1} by {2 * Cells + 1} cells round the heart, so nothing was measured");
            return false;
        }
        foreach (var (cx, cz, isle) in islands)
        {
            // The centre's offset inside its own cell: for cell -1 the cell starts at -CellSize,
            // so a centre there must lie from -CellSize to -1.
            int inX = isle.CentreX - cx * SkyIsles.CellSize, inZ = isle.CentreZ - cz * SkyIsles.CellSize;
            bool centred = inX >= 0 && inX < SkyIsles.CellSize && inZ >= 0 && inZ < SkyIsles.CellSize;
            // Radius and thickness must each fall in a half-open range: the minimum is allowed,
            // minimum plus range is not.
            if (!centred
                || isle.R < SkyIsles.MinRadius || isle.R >= SkyIsles.MinRadius + SkyIsles.RadiusRange
                || isle.Thick < SkyIsles.MinThick || isle.Thick >= SkyIsles.MinThick + SkyIsles.ThickRange)
            {
                Console.WriteLine($"    cell ({cx},{cz}) holds {isle}");
                return false;
            }
        }
        return true;
    }

    private static bool Keels(List<(int CellX, int CellZ, SkyIsle Isle)> islands)
    {
        foreach (var (cx, cz, isle) in islands)
        {
            // Whatever lies above the highest ground plus the slack is the lift. It must be zero
            // or more, a whole number of LiftStep, and fewer than LiftSteps steps: exactly three
            // steps passes, three and a half fails.
            int lift = isle.Keel - isle.HillMax - SkyIsles.KeelSlack;
            if (isle.HillMax > SkyIsles.HillCap || lift < 0 || lift % SkyIsles.LiftStep != 0
                || lift / SkyIsles.LiftStep >= SkyIsles.LiftSteps)
            {
                Console.WriteLine($"    cell ({cx},{cz}) hangs its keel at {isle.Keel} over ground at most {isle.HillMax}");
                return false;
            }
        }
        // An empty survey fails here too rather than passing with nothing checked.
        return islands.Count > 0;
    }

    private static bool Floats(TerrainGenerator generator, List<(int CellX, int CellZ, SkyIsle Isle)> islands)
    {
        int columns = 0;
        foreach (var (_, _, isle) in islands)
        {
            // Walks the island's bounding square every ColumnStep voxels; corners outside the
            // island give no span and are skipped.
            for (int z = isle.CentreZ - isle.R; z <= isle.CentreZ + isle.R; z += ColumnStep)
            {
                for (int x = isle.CentreX - isle.R; x <= isle.CentreX + isle.R; x += ColumnStep)
                {
                    if (!generator.Isles.Span(x, z, out int top, out int bottom)) continue;
                    columns++;
                    int ground = generator.NaturalHeight(x, z);
                    // The bottom must sit strictly above the ground, so resting on it also fails.
                    if (bottom <= ground)
                    {
                        Console.WriteLine($"    the island over ({x},{z}) reaches down to {bottom}, into ground at {ground}");
                        return false;
                    }
                    // The generator's own read of the island top must match the span's top at the
                    // same column.
                    if (generator.IsleTop(x, z) != top)
                    {
                        Console.WriteLine($"    at ({x},{z}) the island's top is {top} but the generator reads {generator.IsleTop(x, z)}");
                        return false;
                    }
                }
            }
        }
        if (columns > 0) return true;
        Console.WriteLine("    no column of any island was solid, so nothing was measured");
        return false;
    }

    private static bool GatesHold(TerrainGenerator generator)
    {
        int turnedDown = 0;
        for (int j = -Cells; j <= Cells; j++)
        {
            for (int i = -Cells; i <= Cells; i++)
            {
                // Cells the gates would allow are skipped; only refused cells are checked, and
                // both In and Exists must report nothing for them.
                if (generator.Isles.CouldHang(i, j)) continue;
                turnedDown++;
                if (generator.Isles.In(i, j) != null || generator.Isles.Exists(i, j))
                {
                    Console.WriteLine($"    cell ({i},{j}) fails the chance and region gates yet holds an island");
                    return false;
                }
            }
        }
        // At least one refused cell is needed, or the check has proven nothing.
        if (turnedDown > 0) return true;
        Console.WriteLine("    no cell of the survey was turned down by the gates, so nothing was measured");
        return false;
    }

    private static bool NearFinds(TerrainGenerator generator, List<(int CellX, int CellZ, SkyIsle Isle)> islands)
    {
        if (islands.Count == 0) return false;
        var isle = islands[0].Isle;
        var found = new List<SkyIsle>();
        // A small area round the island's centre must find it; one a cell beyond its rim must not.
        generator.Isles.Near(new RectI(isle.CentreX - 4, isle.CentreZ - 4, isle.CentreX + 4, isle.CentreZ + 4), found);
        if (!found.Contains(isle))
        {
            Console.WriteLine($"    an area on the centre of {isle} does not find it");
            return false;
        }
        // The second area starts eight voxels past the eastern rim on the centre row and is eight
        // wide.
        int beyond = isle.CentreX + isle.R + 8;
        generator.Isles.Near(new RectI(beyond, isle.CentreZ - 4, beyond + 8, isle.CentreZ + 4), found);
        if (!found.Contains(isle)) return true;
        Console.WriteLine($"    an area past the rim of {isle} finds it");
        return false;
    }

    private static bool SameSeed(List<(int CellX, int CellZ, SkyIsle Isle)> islands)
    {
        // A second generator from the same seed must plan each surveyed cell's island again the
        // same.
        var again = TerrainGenerator.Unplanned(Seed);
        foreach (var (cx, cz, isle) in islands)
        {
            if (again.Isles.In(cx, cz) != isle)
            {
                Console.WriteLine($"    cell ({cx},{cz}) holds {isle} the first time and {again.Isles.In(cx, cz)} the second");
                return false;
            }
        }
        return islands.Count > 0;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        // Prints one line per check, pass or FAIL, followed by its name.
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
