/*
 * Checks the RiverCurrent word and the currents the river network gives, printing each result and
 * returning how many failed. The two packing checks need no world and run first. A seeded
 * generator then prepares its rivers, and the network it reports is shared by the three remaining
 * checks. A survey list of river columns feeds two of them. If the network is still missing after
 * preparation, those three checks are skipped and counted together as one failure.
 */
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The river current checks: a current packs into the 16-bit word the water shader reads and back,
/// a river column runs along its course at a speed the word can hold, the land far from any river
/// moves only with the swell, and a chunk's cached lookup gives the same words as the network itself.
/// </summary>
public static class RiverCurrentSelfTest
{
    private const int Seed = 4242;

    // The survey for river columns: a square round the world's heart.
    private const int Half = 4096;
    /// <summary>
    /// The survey takes every 8th column from -4096 to 4096 on both axes, which is 1025 by 1025
    /// columns.
    /// </summary>
    private const int Step = 8;

    // Fewest river columns the survey must meet, or it measured nothing.
    private const int MinRiver = 20;

    // A column this far from every river carries none of its flow.
    private const float FarFromRiver = 200f;

    public static int Run()
    {
        int bad = 0;
        bad += Check("a current packs to its word and back within one step of heading, share and pace", PackRoundTrip);
        bad += Check("the still current packs to 0, and 0 unpacks to still", StillIsZero);

        var generator = TerrainGenerator.Unplanned(Seed);
        generator.PrepareRivers().Wait();
        RiverNetwork? network = generator.RiversIfReady();
        if (network is null)
        {
            Console.WriteLine("  FAIL  the river network of seed " + Seed + " was not ready after it was prepared");
            return bad + 1;
        }
        List<(int X, int Z)> river = RiverColumns(generator);
        bad += Check("every river column runs along a unit heading at a speed the word can hold, and some carry the river's share", () => RiverColumnsFlow(network, river));
        bad += Check("a column far from every river carries none of a river's share: all its motion is the swell's", () => FarColumnsSwell(generator, network));
        bad += Check("a chunk's cached lookup gives the network's own words, inside its window and out, twice over", () => SourceMatchesNetwork(network, river));
        return bad;
    }

    private static bool PackRoundTrip()
    {
        // The documented example: heading +Z, all river, speed 1.4.
        var example = new RiverCurrent(0f, 1f, 1f, 1.4f);
        // The expected word is fixed, so any change to the packing layout fails here before the
        // random round trips run.
        if (example.Pack() != 11072u)
        {
            Console.WriteLine($"    heading +Z, river 1, speed 1.4 packs to {example.Pack()}, not 11072");
            return false;
        }
        // The fixed seed 7 makes the 500 random currents the same on every run.
        var rand = new Random(7);
        for (int i = 0; i < 500; i++)
        {
            float angle = (float)(rand.NextDouble() * 2 * Math.PI);
            // Each random current has a unit heading from a random angle, a river share in [0,1)
            // and a speed spread evenly between SpeedBase and SpeedMax.
            var current = new RiverCurrent(MathF.Cos(angle), MathF.Sin(angle), (float)rand.NextDouble(),
                RiverCurrent.SpeedBase + (float)rand.NextDouble() * (RiverCurrent.SpeedMax - RiverCurrent.SpeedBase));
            uint word = current.Pack();
            // A current that packs to 0 is skipped, because 0 unpacks to Still and cannot bring
            // its heading back.
            if (word == 0) continue;
            var back = RiverCurrent.Unpack(word);
            // The angle between the two headings comes from their dot product. The clamp keeps
            // rounding just past ±1 from giving Acos a NaN.
            float turn = MathF.Acos(Math.Clamp(back.DirX * current.DirX + back.DirZ * current.DirZ, -1f, 1f));
            // The tolerances are one full heading step for the turn, half a river level for the
            // share and half a speed step for the speed, each plus 1e-4 for float rounding.
            // Repacking the unpacked current must also give the same word, so the unpack-then-pack
            // cycle is stable.
            if (turn > 2f * MathF.PI / RiverCurrent.HeadingSteps
                || MathF.Abs(back.River - current.River) > 0.5f / RiverCurrent.RiverLevels + 1e-4f
                || MathF.Abs(back.Speed - current.Speed) > 0.5f * RiverCurrent.SpeedStep + 1e-4f
                || back.Pack() != word)
            {
                Console.WriteLine($"    {current} packed to {word} and came back as {back}");
                return false;
            }
        }
        return true;
    }

    private static bool StillIsZero()
    {
        // Requiring 0xFFFF0000 to unpack to Still as well means the bits above the low 16 must
        // play no part in Unpack.
        if (RiverCurrent.Still.Pack() == 0u && RiverCurrent.Unpack(0u) == RiverCurrent.Still
            && RiverCurrent.Unpack(0xFFFF0000u) == RiverCurrent.Still)
            return true;
        Console.WriteLine($"    still packs to {RiverCurrent.Still.Pack()} and 0 unpacks to {RiverCurrent.Unpack(0u)}");
        return false;
    }

    private static List<(int X, int Z)> RiverColumns(TerrainGenerator generator)
    {
        var found = new List<(int X, int Z)>();
        // Rows go by z and columns by x, so the list is ordered row by row from the lowest z.
        for (int z = -Half; z <= Half; z += Step)
            for (int x = -Half; x <= Half; x += Step)
                if (generator.IsRiver(x, z) && !generator.IsLake(x, z))
                    found.Add((x, z));
        return found;
    }

    private static bool RiverColumnsFlow(RiverNetwork network, List<(int X, int Z)> river)
    {
        // A survey with fewer than 20 river columns counts as a failure, not a pass, since it
        // would have measured almost nothing.
        if (river.Count < MinRiver)
        {
            Console.WriteLine($"    the survey met only {river.Count} river columns, so nothing was measured");
            return false;
        }
        int carried = 0;
        foreach (var (x, z) in river)
        {
            var current = RiverCurrent.At(network, x, z);
            float length = MathF.Sqrt(current.DirX * current.DirX + current.DirZ * current.DirZ);
            // The heading's length must be within 0.001 of 1, the speed within [SpeedBase,
            // SpeedMax] and the share within [0,1].
            if (MathF.Abs(length - 1f) > 0.001f || current.Speed < RiverCurrent.SpeedBase || current.Speed > RiverCurrent.SpeedMax
                || current.River < 0f || current.River > 1f)
            {
                Console.WriteLine($"    the river at ({x},{z}) runs {current}: heading {length:0.000} long");
                return false;
            }
            // The check passes only if at least one column carries a share above 0. A network
            // giving every river column a share of 0 fails here.
            if (current.River > 0f) carried++;
        }
        if (carried > 0) return true;
        Console.WriteLine($"    not one of {river.Count} river columns carries any of the river's share");
        return false;
    }

    private static bool FarColumnsSwell(TerrainGenerator generator, RiverNetwork network)
    {
        int far = 0;
        // This survey is coarser, taking every 64th column, which is 129 by 129 columns over the
        // same square.
        for (int z = -Half; z <= Half; z += 64)
        {
            for (int x = -Half; x <= Half; x += 64)
            {
                // Columns within 200 of a river are skipped, and so are lake columns.
                if (generator.RiverDistance(x, z) < FarFromRiver || generator.IsLake(x, z)) continue;
                far++;
                var current = RiverCurrent.At(network, x, z);
                // The share must be exactly 0, not merely small.
                if (current.River != 0f)
                {
                    Console.WriteLine($"    ({x},{z}), {generator.RiverDistance(x, z):0} from the nearest river, runs {current}");
                    return false;
                }
            }
        }
        if (far > 0) return true;
        Console.WriteLine("    no column of the survey lay far from every river, so nothing was measured");
        return false;
    }

    private static bool SourceMatchesNetwork(RiverNetwork network, List<(int X, int Z)> river)
    {
        // An empty survey fails with no message. Run's earlier river-column check has already
        // reported it.
        if (river.Count == 0) return false;
        // The middle entry of the row-by-row list is taken, so it lies near the survey's middle
        // row.
        var (rx, rz) = river[river.Count / 2];
        foreach (int stride in new[] { 1, 4 })
        {
            // The origin is placed 16 cells, or 16*stride columns, before the river column on each
            // axis, so that column is local cell (16,16).
            int originX = rx - 16 * stride, originZ = rz - 16 * stride;
            var source = new RiverCurrentSource(network, originX, originZ, stride);
            // The second pass reads the same cells again, so whatever the source kept from the
            // first pass must give the same words too.
            for (int pass = 0; pass < 2; pass++)
            {
                // Local coordinates run -2, 1, …, 34, so the first row and column of samples lie
                // outside the window's low edge.
                for (int lz = -2; lz < 36; lz += 3)
                {
                    for (int lx = -2; lx < 36; lx += 3)
                    {
                        // The network is asked at the same stride as the source, for the world
                        // column that local (lx,lz) maps to.
                        uint want = RiverCurrent.At(network, originX + lx * stride, originZ + lz * stride, stride).Pack();
                        uint got = source.CurrentAt(lx, lz);
                        if (got != want)
                        {
                            Console.WriteLine($"    at stride {stride}, pass {pass + 1}, local ({lx},{lz}) the source gives {got} where the network gives {want}");
                            return false;
                        }
                    }
                }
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
