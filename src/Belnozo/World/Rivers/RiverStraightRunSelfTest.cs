using System.Diagnostics;

namespace Belnozo.World.Rivers;

/// <summary>
/// RN20b in generated chunks: the longest collinear lattice chains of a seed's courses and the
/// published table's straightest runs, each walked through the chunks the world generates; no run
/// of water holds straight for longer than a window.
/// </summary>
internal static class RiverStraightRunSelfTest
{
    /// <summary>The seed the runs are read on.</summary>
    private const int Seed = 4242;

    /// <summary>How many chains, and how many table runs of each kind, are walked.</summary>
    private const int Count = 4;

    /// <summary>The longest a run of water may hold straight, in voxels.</summary>
    private const float Window = 256f;

    /// <summary>Runs the checks; returns how many failed.</summary>
    public static int Run()
    {
        var timer = Stopwatch.StartNew();
        var generator = new TerrainGenerator(Seed);
        var rings = WorldRings.Snapshot;
        var network = generator.RiversFor(rings);
        var reaches = RiverRunProbe.LongestChains(network.Drainage, network, Count, 5);
        Func<int, int, int> landAt = (x, z) => generator.LandformForRivers(x, z, rings).Height;
        reaches.AddRange(RiverRunProbe.TableRuns(network, landAt, Count, Count));
        var results = new RiverRunProbe.Measured[reaches.Count];
        Parallel.For(0, reaches.Count, i => results[i] = RiverRunProbe.MeasureReach(generator, network, reaches[i], 4.0));
        float lattice = results.Length == 0 ? 0f : results.Max(r => r.LongestLattice);
        float any = results.Length == 0 ? 0f : results.Max(r => r.LongestAnyBearing);
        float band = results.Length == 0 ? 0f : results.Max(r => r.LongestBand);
        int samples = results.Sum(r => r.Samples);
        Console.WriteLine($"  seed {Seed}: {reaches.Count} reaches walked in {timer.Elapsed.TotalSeconds:0.0} s, {samples:N0} samples, "
            + $"{results.Sum(r => r.Gaps):N0} with no water within reach, {results.Sum(r => r.Windows)} windows of {Window:0} within 4 of their chord");

        int failures = 0;
        failures += Check($"RN20b the reaches walked are real: {reaches.Count} reaches, {samples} samples", reaches.Count > 0 && samples > 0);
        failures += Check($"RN20b the longest run of water in chunks along a lattice bearing is {lattice:0} voxels, within {Window:0}", lattice <= Window);
        failures += Check($"RN20b the longest run of water in chunks at any bearing is {any:0} voxels, within {Window:0}", any <= Window);
        failures += Check($"RN20b the longest stretch two rulers 2 either side hold is {band:0} voxels, within {Window:0}", band <= Window);
        return failures;
    }

    /// <summary>Prints one check's outcome; 1 when it failed.</summary>
    private static int Check(string name, bool passed)
    {
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }
}
