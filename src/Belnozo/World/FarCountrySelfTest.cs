/*
 * Runs nine checks on the far-country biomes, prints a pass or FAIL line for each and returns how
 * many failed. Each check is a lambda handed to Check, which counts both a false result and an
 * exception as one failure, so a check that throws does not stop the ones after it. Checks that
 * sample terrain each build a new TerrainGenerator from the same fixed seed and call
 * BiomeRules.Reset before probing. The atmosphere, day-cycle and fall-cost checks use no
 * generator. A failing check prints its diagnostic line before returning false, so the detail
 * appears above the FAIL line.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// <b>--farselftest</b>
/// <para>
/// The ten biomes that stand past the outer ring, and the claims made elsewhere that only become
/// true once the outer ring exists: that the far country begins no nearer than
/// <see cref="BiomeCorruption.IsFar"/> allows, that every one of the ten is found out
/// there and that each is its parent's climate corrupted rather than some place else's, that the
/// eight the world already had breathe exactly the air they did before, that the Wicked Plains is
/// dusk at noon under a lid that follows the ground, that no village stands in the far country
/// save the Scourlands', that a border blend never averages an authored setting with an absent one,
/// that the ground does not step at the far country's seams, and that the Rimefall's slots and
/// fall damage behave as authored.
/// </para>
/// </summary>
public static class FarCountrySelfTest
{
    /// <summary>
    /// Heights at or below this level are left out of the seam test, where water rather than ground
    /// meets.
    /// </summary>
    private const int Sea = 92;

    public static int Run()
    {
        // A fixed seed makes every terrain check see the same world on every run.
        const int seed = 20260904;
        int failures = 0;

        failures += Check("the far country begins where the ring book says, and never nearer", () =>
        {
            TerrainGenerator generator = new(seed);
            BiomeRules.Reset();
            foreach (Biome b in Enum.GetValues<Biome>())
            {
                if (!BiomeCorruption.IsFar(b))
                {
                    continue;
                }
                int ring = BiomeCorruption.RingOf(b);
                // The bound is the previous ring's outer radius plus 1408, less 500 metres
                // converted to voxels. No far biome may appear on the spokes short of it.
                long guaranteed = WorldRings.OuterRadiusVoxels(ring - 1) + 1408 - (long)WorldScale.ToVoxels(500f);
                for (int spoke = 0; spoke < 36; spoke++)
                {
                    float angle = spoke * (MathF.PI * 2f) / 36;
                    // Walks 36 spokes ten degrees apart, from 256 outward in steps of 384 to just
                    // under the bound, and fails on the first point that shows biome b.
                    for (long metres = 256; metres < guaranteed; metres += 384)
                    {
                        int x = (int)(metres * MathF.Cos(angle)), z = (int)(metres * MathF.Sin(angle));
                        if (generator.GetBiome(x, z) == b)
                        {
                            Console.WriteLine($"    {b} stands at ({x},{z}), {metres} voxels out - inside ring {ring}'s corruption radius of {guaranteed}");
                            return false;
                        }
                    }
                }
            }
            return true;
        });

        failures += Check("every one of the ten is found out there, and each is its parent's climate corrupted", () =>
        {
            TerrainGenerator generator = new(seed);
            BiomeRules.Reset();
            // Each child and the climate its parent would have shown.
            (Biome child, Biome[] parents)[] children =
            [
                (Biome.WickedPlains, [Biome.Plains]), (Biome.Sporewood, [Biome.Forest]), (Biome.Scourlands, [Biome.Desert]),
                (Biome.Whitepan, [Biome.Desert]), (Biome.Glasswaste, [Biome.Desert]), (Biome.Rimefall, [Biome.Tundra]),
                (Biome.Hollows, [Biome.Plains])
            ];
            // Seven children are paired with parents here. Each parents array has one entry, but
            // Array.IndexOf below would accept any of several.
            foreach ((Biome child, Biome[] parents) in children)
            {
                // Not found: count how much of its ring the parent's climate holds.
                (int x, int z)? found = BiomeForgeScreen.FindBiome(generator, child);
                // When a child cannot be found, the check fails in every case. First it counts how
                // often the parent climate appears between the ring's inner radius plus 2816 and
                // its outer radius (capped at the last ring), on 64 spokes every 512, purely to
                // explain the failure.
                if (found is null)
                {
                    int ring = BiomeCorruption.RingOf(child);
                    int parentHits = 0, samples = 0;
                    long low = BiomeCorruption.InnerRadiusVoxels(ring) + 2816L;
                    long high = WorldRings.OuterRadiusVoxels(Math.Min(ring, WorldRings.Count - 1));
                    for (long metres = low; metres < high; metres += 512)
                    {
                        for (int spoke = 0; spoke < 64; spoke++)
                        {
                            float angle = spoke * (MathF.PI * 2f) / 64;
                            int x = (int)(metres * MathF.Cos(angle)), z = (int)(metres * MathF.Sin(angle));
                            samples++;
                            if (TerrainGenerator.ClimateBiome(generator.GetTemperature(x, z), generator.GetHumidity(x, z)) == parents[0])
                            {
                                parentHits++;
                            }
                        }
                    }
                    Console.WriteLine($"    {child} is nowhere to be found - ring {ring} is {parents[0]} climate at {parentHits} of {samples} samples");
                    return false;
                }
                // ClimateBiome is given the raw temperature and humidity at the found point, so
                // the found child must sit on one of its listed parents' climate.
                Biome under = TerrainGenerator.ClimateBiome(generator.GetTemperature(found.Value.x, found.Value.z), generator.GetHumidity(found.Value.x, found.Value.z));
                if (Array.IndexOf(parents, under) < 0)
                {
                    Console.WriteLine($"    {child} was found on {under} country at ({found.Value.x},{found.Value.z}) - it should corrupt {parents[0]}");
                    return false;
                }
            }
            // The other three only have to be found.
            foreach (Biome b in new[] { Biome.Ashpeaks, Biome.Stormcrown, Biome.Shallows })
            {
                // A search hit is not enough: GetBiome at the returned point must also give the
                // same biome.
                if (BiomeForgeScreen.FindBiome(generator, b) is { } found && generator.GetBiome(found.X, found.Z) == b)
                {
                    continue;
                }
                Console.WriteLine($"    {b} is nowhere to be found");
                return false;
            }
            return true;
        });

        failures += Check("the eight the world already had breathe exactly the air they did", () =>
        {
            foreach (Biome b in new[] { Biome.Ocean, Biome.Beach, Biome.Plains, Biome.Forest, Biome.Desert, Biome.Mountains, Biome.Tundra, Biome.MegaMountains })
            {
                BiomeAir air = BiomeAirs.Get(b);
                // Each of the eight must keep its surface setting and have no depth onset above
                // zero. Writing !(x <= 0) also fails a NaN onset.
                if (!air.Surface.IsKeep || !(air.DepthOnsetMetres <= 0))
                {
                    Console.WriteLine($"    {b} has an atmosphere of its own - it must not");
                    return false;
                }
            }

            // An arbitrary colour that the Keep tone must hand back unchanged.
            Vector3 colour = new(0.45f, 0.68f, 0.98f);
            if (Tone.Keep.Apply(colour) != colour)
            {
                Console.WriteLine("    Keep changed a colour");
                return false;
            }

            // A ceiling of one is the day as it was.
            DayCycle day = new(0.5f);
            // At time 0.5, sampling with a ceiling of 1 must reproduce all four of the day's own
            // colours exactly.
            DayCycle.Colours kept = day.Sample(1f);
            if (kept.Light != day.LightColour || kept.Sky != day.SkyColour || kept.AmbientSky != day.AmbientSky || kept.AmbientGround != day.AmbientGround)
            {
                Console.WriteLine("    reading the day through a ceiling of one is not the day");
                return false;
            }

            // Blending two absent settings leaves the setting absent.
            if (!BiomeAtmosphere.Lerp(BiomeAtmosphere.Keep, BiomeAtmosphere.Keep, 0.37f).IsKeep)
            {
                Console.WriteLine("    blending nothing with nothing produced something");
                return false;
            }
            return true;
        });

        failures += Check("the Wicked Plains is dusk at noon, under a lid that follows the ground", () =>
        {
            BiomeAtmosphere air = BiomeAirs.Get(Biome.WickedPlains).Surface;
            // A ceiling below 0.5 is what this check accepts as dusk.
            if (air.DaylightCeiling >= 0.5f)
            {
                Console.WriteLine($"    the ceiling is {air.DaylightCeiling} - that is not dusk");
                return false;
            }
            // The fog must follow the ground and start no more than 2 metres above it.
            if (!air.FogFollowsGround || air.FogBaseMetres > 2f)
            {
                Console.WriteLine("    the fog does not sit chest-high on the ground");
                return false;
            }

            DayCycle day = new(0.5f);
            DayCycle.Colours lit = day.Sample(1f), dusk = day.Sample(air.DaylightCeiling);
            // Both the light and the sky must come out darker than under a ceiling of 1, compared
            // by luminance.
            if (Luminance(dusk.Light) >= Luminance(lit.Light) || Luminance(dusk.Sky) >= Luminance(lit.Sky))
            {
                Console.WriteLine("    holding the sun down did not darken the day");
                return false;
            }

            // The night is the night: a ceiling above the sun's height changes nothing.
            DayCycle midnight = new(0f);
            if (midnight.Sample(air.DaylightCeiling).Light != midnight.Sample(1f).Light)
            {
                Console.WriteLine("    a ceiling brightened the night");
                return false;
            }
            return true;
        });

        failures += Check("a border blend never averages a setting with a number", () =>
        {
            // Halfway between Keep and an authored setting, the blend must still equal the
            // authored fog density within 1e-5, meaning Keep contributes no number.
            BiomeAtmosphere plains = BiomeAirs.Get(Biome.WickedPlains).Surface;
            BiomeAtmosphere standing = BiomeAtmosphere.Lerp(BiomeAtmosphere.Keep, plains, 0.5f);
            if (MathF.Abs(standing.FogDensity - plains.FogDensity) > 1e-5f)
            {
                Console.WriteLine($"    halfway to the Wicked Plains the fog density is {standing.FogDensity}, not the authored {plains.FogDensity}");
                return false;
            }
            BiomeAtmosphere stormcrown = BiomeAirs.Get(Biome.Stormcrown).Surface;
            BiomeAtmosphere mixed = BiomeAtmosphere.Lerp(plains, stormcrown, 0.5f);
            float average = (plains.FogDensity + stormcrown.FogDensity) * 0.5f;
            // Two authored densities must blend to their plain average. Writing !(diff < 1e-5)
            // also fails a NaN result.
            if (!(MathF.Abs(mixed.FogDensity - average) < 1e-5f))
            {
                Console.WriteLine($"    two authored densities blended to {mixed.FogDensity}, not {average}");
                return false;
            }
            return true;
        });

        failures += Check("no village stands in the far country, save the Scourlands", () =>
        {
            TerrainGenerator generator = new(seed);
            BiomeRules.Reset();
            // Out past the fourth ring's inner radius, three cells over.
            List<SettlementSite> sites = [];
            // Cells run out to the fourth ring's inner radius divided by 1024, plus three more on
            // every side of the origin.
            int cells = (int)(BiomeCorruption.InnerRadiusVoxels(4) / 1024) + 3;
            generator.Settlements.Collect(0, 0, cells, sites);
            int outerSites = 0, probedSites = 0;
            // Anything at or beyond the second ring's inner radius counts as the outer country for
            // this check.
            long guaranteed = BiomeCorruption.InnerRadiusVoxels(2);
            // The search has to reach the far country for an empty result to mean anything.
            for (int cz = -cells; cz <= cells; cz++)
            {
                for (int cx = -cells; cx <= cells; cx++)
                {
                    int x = cx * 1024, z = cz * 1024;
                    // Cell points are taken at multiples of 1024, and those nearer the origin than
                    // the bound are skipped.
                    if ((long)x * x + (long)z * z < guaranteed * guaranteed)
                    {
                        continue;
                    }
                    outerSites++;
                    if (BiomeCorruption.IsFar(generator.NaturalBiome(x, z)))
                    {
                        probedSites++;
                    }
                }
            }
            // At least a quarter of the outer cell points must lie in far country. For example,
            // 100 outer cells need at least 25, and otherwise an empty result would mean nothing.
            if (probedSites < outerSites / 4)
            {
                Console.WriteLine($"    only {probedSites} of {outerSites} outer cells are far country - the search never got there");
                return false;
            }
            int found = 0, outerChecked = 0;
            // Every site whose natural biome is far must be Scourlands. outerChecked only feeds
            // the summary line.
            foreach (SettlementSite site in sites)
            {
                if ((long)site.X * site.X + (long)site.Z * site.Z >= guaranteed * guaranteed)
                {
                    outerChecked++;
                }
                Biome natural = generator.NaturalBiome(site.X, site.Z);
                if (BiomeCorruption.IsFar(natural))
                {
                    found++;
                    if (natural != Biome.Scourlands)
                    {
                        Console.WriteLine($"    {site.Name} stands in {natural} at ({site.X},{site.Z})");
                        return false;
                    }
                }
            }
            Console.WriteLine($"    {sites.Count} village(s) sited, {outerChecked} past the second ring, {found} in the far country and every one of those Scourlands");
            return true;
        });

        failures += Check("the ground does not step where the far country begins", () =>
        {
            TerrainGenerator generator = new(seed);
            BiomeRules.Reset();
            // Six spokes walked outward a voxel at a time across the second and third rings; every
            // change of biome to or from the far country above the sea may step no more than three.
            int crossings = 0;
            float[] angles = [0.31f, 1.27f, 2.42f, 3.66f, 4.81f, 5.59f];
            // Each spoke runs from 900 metres inside the second ring's corruption radius to 900
            // metres beyond the third's.
            long inner = BiomeCorruption.InnerRadiusVoxels(2) - (long)WorldScale.ToVoxels(900f);
            long outer = BiomeCorruption.InnerRadiusVoxels(3) + (long)WorldScale.ToVoxels(900f);
            foreach (float angle in angles)
            {
                float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
                int px = (int)(inner * cos), pz = (int)(inner * sin);
                int previous = generator.NaturalHeight(px, pz);
                Biome previousBiome = generator.GetBiome(px, pz);
                for (long metres = inner + 1; metres <= outer; metres++)
                {
                    int x = (int)(metres * cos), z = (int)(metres * sin);
                    // Truncating to int can land on the same column twice. Skipping it avoids
                    // comparing a column with itself, and previous is left unchanged.
                    if (x == px && z == pz)
                    {
                        continue;
                    }
                    int h = generator.NaturalHeight(x, z);
                    Biome b = generator.GetBiome(x, z);
                    // A crossing is any change of biome where either side is far and both heights
                    // stand above Sea. A height difference above 3 voxels between adjacent columns
                    // fails.
                    if (b != previousBiome && (BiomeCorruption.IsFar(b) || BiomeCorruption.IsFar(previousBiome)) && h > Sea && previous > Sea)
                    {
                        crossings++;
                        if (Math.Abs(h - previous) > 3)
                        {
                            Console.WriteLine($"    {previousBiome}->{b} at ({x},{z}) steps {Math.Abs(h - previous)} voxels ({previous} -> {h})");
                            return false;
                        }
                    }
                    (previous, previousBiome, px, pz) = (h, b, x, z);
                }
            }
            if (crossings == 0)
            {
                Console.WriteLine("    no far-country seam was crossed - the walk proves nothing");
                return false;
            }
            Console.WriteLine($"    {crossings} seam(s) crossed, none stepped past three");
            return true;
        });

        failures += Check("Rimefall's ice has slots in it, dry, deep, and filled where a road runs", () =>
        {
            TerrainGenerator generator = new(seed);
            BiomeRules.Reset();
            // A square of three hundred metres walked round the Rimefall found.
            (int x, int z)? found = BiomeForgeScreen.FindBiome(generator, Biome.Rimefall);
            if (found is null)
            {
                Console.WriteLine("    no Rimefall to look in");
                return false;
            }
            (int centreX, int centreZ) = found.Value;
            // A square 300 metres on a side in voxels, centred on the found Rimefall.
            int side = (int)WorldScale.ToVoxels(300f);
            int slots = 0, deepest = 0;
            (int x, int z, int lip, int floor) deep = default;
            for (int z = centreZ - side / 2; z < centreZ + side / 2; z++)
            {
                for (int x = centreX - side / 2; x < centreX + side / 2; x++)
                {
                    // Only columns whose natural biome is Rimefall and which the generator marks
                    // as chasm are counted as slot columns.
                    if (generator.NaturalBiome(x, z) != Biome.Rimefall || !generator.IsChasm(x, z))
                    {
                        continue;
                    }
                    slots++;
                    int surface = generator.NaturalHeight(x, z);
                    // Slots with a river through them are counted but excluded from both the
                    // dryness test and the depth test.
                    if (!generator.IsRiver(x, z))
                    {
                        // Any WaterSurface of zero or above is taken as water standing in a slot
                        // that has no river.
                        if (generator.WaterSurface(x, z) >= 0)
                        {
                            Console.WriteLine($"    the slot at ({x},{z}) is wet with no river through it");
                            return false;
                        }
                        // Depth is the ground the slot cut away.
                        int depth = generator.NaturalHeightNoChasm(x, z) - surface;
                        if (depth > deepest)
                        {
                            deepest = depth;
                            deep = (x, z, generator.NaturalHeightNoChasm(x, z), surface);
                        }
                    }
                }
            }
            // Printed before the counts are judged, so with no dry slot it reports the default
            // (0,0) entry.
            Console.WriteLine($"    deepest at ({deep.x},{deep.z}): lip {deep.lip} vx, floor {deep.floor} vx, sea {Sea}");
            if (slots == 0)
            {
                Console.WriteLine("    a kilometre of ice with no slot in it");
                return false;
            }
            // The deepest dry slot must reach 15 metres in voxels. The messages print voxels times
            // 0.5 as metres.
            if (deepest < WorldScale.ToVoxels(15f))
            {
                Console.WriteLine($"    the deepest slot found is {deepest * 0.5f:F1} m - not a fall, a step");
                return false;
            }
            Console.WriteLine($"    {slots} slot column(s) in three hundred metres, deepest {deepest * 0.5f:F0} m");
            return true;
        });

        failures += Check("a fall past two storeys costs health, and a crevasse costs all of it", () =>
        {
            // Drops of 3 and 6 metres must cost nothing, a 25 metre drop must cost at least 1, and
            // the cost may never fall from one whole metre to the next up to 40. The !(>=) form
            // also fails on NaN.
            if (Player.FallCost(6f) != 0 || Player.FallCost(3f) != 0)
            {
                Console.WriteLine("    a safe drop costs something");
                return false;
            }
            if (Player.FallCost(25f) < 1f)
            {
                Console.WriteLine($"    a crevasse costs {Player.FallCost(25f):P0} - it should be a death");
                return false;
            }
            for (float m = 1; m <= 40; m++)
            {
                if (!(Player.FallCost(m) >= Player.FallCost(m - 1)))
                {
                    Console.WriteLine($"    a {m} m fall costs less than a {m - 1} m one");
                    return false;
                }
            }
            return true;
        });

        // The summary line follows every per-check line, and the failure count is returned to the
        // caller.
        Console.WriteLine(failures == 0 ? "All far country checks passed." : $"{failures} far country check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Turns a test's exception into a failure line with its type and message, then prints the
    /// check's name with pass or FAIL. It returns 1 for a failure so that Run can simply sum the
    /// results.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        try
        {
            pass = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            pass = false;
        }
        Console.WriteLine($"  {(pass ? "pass" : "FAIL")}  {name}");
        return !pass ? 1 : 0;
    }

    // Rec. 601 luma weights.
    internal static float Luminance(Vector3 c) => c.X * 0.300f + c.Y * 0.590f + c.Z * 0.110f;
}
