using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The earthworks checks: how hard a place of the wilds is (its blueprint's tier against the ring it
/// stands in) and how far a village's shaped ground reaches (the rim its cliffs and buildings push
/// out). Also the E3 fixture library other suites build their wild worlds from, and the way to stand
/// a library in for the shipped one while checks run.
/// </summary>
public static class EarthworksSelfTest
{
    // Far enough past the first rings that the walk outward meets a harder one.
    private const int TierWalkStep = 512;
    private const int TierWalkSteps = 200;

    /// <summary>
    /// The E3 fixture library: a plain camp of one cottage, and one harder place of the same shape.
    /// A fresh list each call, so a caller may add its own places to it.
    /// </summary>
    internal static List<PoiBlueprint> E3Library()
    {
        var camp = new PoiBlueprint { Id = "e3_fixture_camp", Name = "E3 fixture camp", Tier = 1, Chance = 100, Purpose = PoiPurpose.Resources };
        camp.Buildings.Add(new PoiBuilding { Structure = "cottage_small", X = 0, Z = 0, Rotation = 0 });
        var hold = new PoiBlueprint { Id = "e3_fixture_hold", Name = "E3 fixture hold", Tier = 4, Chance = 100, Purpose = PoiPurpose.Resources };
        hold.Buildings.Add(new PoiBuilding { Structure = "cottage_small", X = 0, Z = 0, Rotation = 0 });
        return [camp, hold];
    }

    /// <summary>
    /// Runs <paramref name="checks"/> with <paramref name="library"/> saved to a temporary folder and
    /// standing in for the shipped catalogue, and puts the shipped one back afterwards, even when a
    /// check throws.
    /// </summary>
    internal static T WithPoiLibrary<T>(List<PoiBlueprint> library, Func<PoiDatabase, T> checks)
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_pois_" + Guid.NewGuid());
        var db = new PoiDatabase(dir);
        foreach (PoiBlueprint poi in library) db.Save(poi);
        db.Load();
        PoiPlacementSource.UseOverride(db);
        try
        {
            return checks(db);
        }
        finally
        {
            // Null drops the override, so the next world reads the shipped catalogue again.
            PoiPlacementSource.UseOverride(null!);
            try { Directory.Delete(dir, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>A place is never easier than its blueprint asks, nor than the ring it stands in.</summary>
    public static int RunPoiTierChecks()
    {
        int bad = 0;
        List<PoiBlueprint> library = E3Library();
        PoiBlueprint camp = library.First(p => p.Id == "e3_fixture_camp");
        PoiBlueprint hold = library.First(p => p.Id == "e3_fixture_hold");
        TerrainGenerator terrain = TerrainGenerator.Unplanned(4242);
        int ground = terrain.SeaLevel + 8;

        bad += Check("a tier-1 camp at the world's middle takes the ring's own tier there", () =>
        {
            var poi = new PoiFeature(camp, 0, 0, ground, terrain);
            int ring = WorldRings.TierAt(0, 0);
            if (poi.Tier == ring) return true;
            Console.WriteLine($"    the camp reads tier {poi.Tier} where the ring is tier {ring}");
            return false;
        });

        bad += Check("a tier-4 hold in the first ring keeps its blueprint's tier", () =>
        {
            var poi = new PoiFeature(hold, 0, 0, ground, terrain);
            int want = Math.Max(hold.Tier, WorldRings.TierAt(0, 0));
            if (poi.Tier == want && poi.Tier >= hold.Tier) return true;
            Console.WriteLine($"    the hold reads tier {poi.Tier}, not {want}");
            return false;
        });

        bad += Check("walked out into a harder ring, the same tier-1 camp grows to that ring's tier", () =>
        {
            int home = WorldRings.TierAt(0, 0);
            for (int i = 1; i <= TierWalkSteps; i++)
            {
                int x = i * TierWalkStep;
                int ring = WorldRings.TierAt(x, 0);
                if (ring <= home) continue;
                var poi = new PoiFeature(camp, x, 0, ground, terrain);
                if (poi.Tier == ring) return true;
                Console.WriteLine($"    at x {x} the ring is tier {ring} but the camp reads tier {poi.Tier}");
                return false;
            }
            Console.WriteLine($"    no ring harder than tier {home} within {TierWalkStep * TierWalkSteps} east of the middle, so nothing was measured");
            return false;
        });
        return bad;
    }

    /// <summary>A village's shaped ground reaches as far as its cliffs and buildings, and no less than its radius.</summary>
    public static int RunVillageRimChecks()
    {
        return WorldSelfTest.WithPlannerVillages(VillageRimChecks);
    }

    private static int VillageRimChecks()
    {
        int bad = 0;
        var site = new SettlementSite(1000, 1000, 100, 40, "Rimtest", Biome.Plains, 0f);

        bad += Check("with no layout the rim is the site's radius all the way round", () =>
        {
            float[] rim = VillageGroundFeature.BuildRim(in site, null!);
            float worst = rim.Max(r => MathF.Abs(r - site.Radius));
            if (worst < 0.001f) return true;
            Console.WriteLine($"    a bin of the bare rim is {worst:0.000} off the radius {site.Radius}");
            return false;
        });

        bad += Check("a cliff drawn 90 east pushes the rim out east and leaves the west at the radius", () =>
        {
            var layout = new SettlementLayout();
            layout.Cliffs.Add(new SettlementLayoutCell { X = 90, Z = 0 });
            float[] rim = VillageGroundFeature.BuildRim(in site, layout);
            float east = VillageGroundFeature.RimAt(rim, 90f, 0f);
            float west = VillageGroundFeature.RimAt(rim, -90f, 0f);
            if (east > site.Radius + 10f && MathF.Abs(west - site.Radius) < 0.001f) return true;
            Console.WriteLine($"    the rim reads {east:0.0} east and {west:0.0} west round a radius of {site.Radius}");
            return false;
        });

        bad += Check("a building 60 north is kept inside the rim with room to spare", () =>
        {
            var layout = new SettlementLayout();
            layout.Buildings.Add(new SettlementLayoutBuilding { Structure = "cottage_small", X = 0, Z = 60 });
            float[] rim = VillageGroundFeature.BuildRim(in site, layout);
            float north = VillageGroundFeature.RimAt(rim, 0f, 60f);
            if (north > 60f) return true;
            Console.WriteLine($"    the rim reads {north:0.0} toward a building 60 out");
            return false;
        });

        bad += Check("the farthest the ground is shaped reaches past the radius", () =>
        {
            VillageGroundFeature.ForgetRims();
            float most = VillageGroundFeature.MaxRim(in site);
            if (most > site.Radius) return true;
            Console.WriteLine($"    the widest rim is {most:0.0}, inside the radius {site.Radius}");
            return false;
        });
        return bad;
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
