using System.Globalization;

namespace Belnozo.World;

public static partial class TerrainCheckReport
{
    /// <summary>
    /// The terraces' risers: over the square of 4096 voxels round the heart of each seed, read
    /// every 16 voxels, the columns mid-riser (ramp 0.5 or more) and among them those that stand a
    /// wall (a step of 3 or more to a neighbour one voxel off) where the riser should be a slope
    /// a walker climbs. The legacy landform has no terraces, so it has nothing to read.
    /// </summary>
    private static void RampWalls(ProbeOptions options, List<Gate> gates)
    {
        if (options.Landform != ProbeLandform.Terraced)
        {
            Console.WriteLine("RAMPWALLS: the legacy landform has no terraces - nothing to read");
            gates.Add(new Gate("L7 ramp columns walled", "-", "-", null, "<=2% (Terraced)", null));
            return;
        }
        long risers = 0, walled = 0;
        foreach (int seed in new[] { 1721463370, 1, 4242 })
        {
            ProbeTerrain probe = ProbeTerrain.Create(seed, options);
            long seedRisers = 0, seedWalled = 0;
            int worst = 0;
            (int X, int Z) worstAt = (0, 0);
            for (int z = -4096; z <= 4096; z += 16)
                for (int x = -4096; x <= 4096; x += 16)
                {
                    if (probe.Ramp(x, z) is not { } ramp || ramp < 0.5f) continue;
                    int h = probe.LandformHeight(x, z);
                    if (h < probe.Generator.SeaLevel) continue;
                    seedRisers++;
                    int step = Math.Max(
                        Math.Max(Math.Abs(probe.LandformHeight(x + 1, z) - h), Math.Abs(probe.LandformHeight(x - 1, z) - h)),
                        Math.Max(Math.Abs(probe.LandformHeight(x, z + 1) - h), Math.Abs(probe.LandformHeight(x, z - 1) - h)));
                    if (step < 3) continue;
                    seedWalled++;
                    if (step > worst) { worst = step; worstAt = (x, z); }
                }
            risers += seedRisers;
            walled += seedWalled;
            Console.WriteLine($"RAMPWALLS seed {seed}: {seedRisers} riser columns, {seedWalled} walled" +
                (seedWalled > 0 ? $", the worst a step of {worst} at ({worstAt.X},{worstAt.Z})" : ""));
        }
        double share = risers == 0 ? 0 : 100.0 * walled / risers;
        gates.Add(new Gate("L7 ramp columns walled", $"{walled}/{risers} ({share.ToString("0.0", CultureInfo.InvariantCulture)}%)", "-", null,
            "<=2%", risers > 0 && share <= 2.0));
    }
}
