using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The village spawn fence: no wild creature is born on a column a feature stands on, and a
/// village's shaped ground is such a column all the way out to its rim, bearing by bearing. The
/// checks read the fence through <see cref="VoxelWorld.FeatureAt"/>, the same call the wild births
/// ask, on the villages of a planned world.
/// </summary>
public static class VillageSpawnFenceSelfTest
{
    private const int Seed = 4242;

    // The survey: village cells round the world's heart.
    private const int Cells = 3;

    private const int Bearings = 32;

    // Fenced ground well past the rim on every bearing would mean the fence is the whole map.
    private const float WellPast = 120f;

    public static int Run()
    {
        return WorldSelfTest.WithPlannerVillages(Checks);
    }

    private static int Checks()
    {
        var generator = new TerrainGenerator(Seed);
        generator.PrepareRivers().Wait();
        var world = new VoxelWorld(null, generator);
        var villages = new List<SettlementSite>();
        for (int cz = -Cells; cz <= Cells; cz++)
            for (int cx = -Cells; cx <= Cells; cx++)
                if (generator.Settlements.In(cx, cz) is { } site)
                    villages.Add(site);

        int bad = 0;
        bad += Check("the survey finds villages, and each one's own ground reads as that village", () => Found(generator, villages));
        bad += Check("every column inside a village's rim is fenced, bearing by bearing, from the well out to the rim", () => InsideFenced(world, villages));
        bad += Check("the fence follows the rim and stops: on some bearing of every village the ground well past the rim is open to the wild", () => PastRimOpen(world, villages));
        return bad;
    }

    private static bool Found(TerrainGenerator generator, List<SettlementSite> villages)
    {
        if (villages.Count == 0)
        {
            Console.WriteLine($"    no village in the {2 * Cells + 1} by {2 * Cells + 1} cells round the heart, so nothing was measured");
            return false;
        }
        foreach (var site in villages)
        {
            if (generator.Settlements.SiteAt(site.X + site.Radius / 2, site.Z) is not { } at || at.X != site.X || at.Z != site.Z)
            {
                Console.WriteLine($"    half way out from {site.Name}'s well the ground does not read as {site.Name}");
                return false;
            }
        }
        return true;
    }

    private static bool InsideFenced(VoxelWorld world, List<SettlementSite> villages)
    {
        foreach (var site in villages)
        {
            for (int b = 0; b < Bearings; b++)
            {
                float angle = b * MathF.Tau / Bearings;
                float dx = MathF.Cos(angle), dz = MathF.Sin(angle);
                float rim = VillageGroundFeature.RimToward(in site, dx, dz);
                for (float share = 0f; share < 0.95f; share += 0.1f)
                {
                    int x = site.X + (int)MathF.Round(dx * rim * share), z = site.Z + (int)MathF.Round(dz * rim * share);
                    if (!world.FeatureAt(x, z))
                    {
                        Console.WriteLine($"    ({x},{z}), {share * 100:0}% of the way to {site.Name}'s rim at {rim:0} on bearing {b}, is open to wild births");
                        return false;
                    }
                }
            }
        }
        return villages.Count > 0;
    }

    private static bool PastRimOpen(VoxelWorld world, List<SettlementSite> villages)
    {
        foreach (var site in villages)
        {
            bool open = false;
            for (int b = 0; b < Bearings && !open; b++)
            {
                float angle = b * MathF.Tau / Bearings;
                float dx = MathF.Cos(angle), dz = MathF.Sin(angle);
                float past = VillageGroundFeature.CliffFootToward(in site, dx, dz) + EntityFence + WellPast;
                int x = site.X + (int)MathF.Round(dx * past), z = site.Z + (int)MathF.Round(dz * past);
                open = !world.FeatureAt(x, z);
            }
            if (!open)
            {
                Console.WriteLine($"    every bearing round {site.Name} is fenced {WellPast:0} past its cliff foot");
                return false;
            }
        }
        return villages.Count > 0;
    }

    // The wild births' own margin round a fence.
    private static float EntityFence => Belnozo.Entities.EntityManager.SpawnFenceMargin;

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
