using Silk.NET.OpenGL;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Does the fisherman's hut keep its fisherman on its own floor? A settler stands where their mark falls, so the
/// test is whether the column under the mark is the floor of the hut: within three courses of the floor of the
/// house and nowhere near the roof, for every quarter turn of the house.
/// </summary>
public static class FishermanHutSelfTest
{
    private const string HutId = "poi_fisherman_hut";

    public static int Run()
    {
        int fail = 0;

        fail += Check("the fisherman's hut planned into a world: its resident stands on the hut's own floor - "
            + "within three courses of the floor of the house and nowhere near the roof - and the house is roomy "
            + "(at least 17 x 13 inside)", () =>
        {
            // The GL handle is passed as null, so this test must only plan the world and never
            // render it.
            var world = new VoxelWorld((GL)null!, 4242);
            var home = world.FindSpawn();
            var source = StoryFarmstead.Source(world.Generator);
            if (source == null)
            {
                return Say("    the world has no place source");
            }

            var hut = PoiPlacementSource.Pois.Find(HutId);
            if (hut == null)
            {
                return Say($"    the library has no '{HutId}'");
            }

            // The hut is planned once per quarter turn of the house; each is sited near the spawn - the first site
            // where the library plans it, swept out from the player.
            for (int turn = 0; turn < 4; turn++)
            {
                PoiFeature? plan = null;
                int site = 0;
                // Up to twelve sites are tried, stepping 40 along X and cycling 0, 25, 50 along Z;
                // the first that yields a PoiFeature wins.
                for (int t = 0; t < 12 && plan == null; t++)
                {
                    int siteX = (int)home.X + (40 * t);
                    int siteZ = (int)home.Z + (25 * (t % 3));
                    // Remembered only for the report, so a failure shows which sweep step planned
                    // the hut.
                    site = t;
                    var made = source.PlanStory(hut.Turned(turn), siteX, siteZ, vetted: true);
                    plan = made?.OfType<PoiFeature>().FirstOrDefault();
                }

                if (plan == null)
                {
                    return Say($"    turned {turn}: no site near the spawn would plan the hut");
                }

                var mark = Belnozo.Entities.PoiKeeper.ResidentSpot(plan);
                if (mark == null)
                {
                    return Say($"    turned {turn}: the hut gives its resident no spot");
                }

                var building = plan.Blueprint.Buildings[0];
                var structure = StructureLibrary.Find(building.Structure);
                // An odd rotation swaps the footprint's axes, so a 17 x 13 structure turned once
                // covers 13 along X and 17 along Z.
                bool quarter = building.Rotation % 2 != 0;
                int footprintX = quarter ? structure.SizeZ : structure.SizeX;
                int footprintZ = quarter ? structure.SizeX : structure.SizeZ;

                // The middle of the hut, on its own course: the floor of the house.
                int roomX = plan.SiteX + building.X + (footprintX / 2);
                int roomZ = plan.SiteZ + building.Z + (footprintZ / 2);
                int floor = plan.StandsAt(roomX, roomZ);

                // Floored rather than truncated, so a mark at -0.4 falls on column -1, the column
                // the settler actually stands over.
                int markedX = (int)MathF.Floor(mark.Value.Item1.X);
                int markedZ = (int)MathF.Floor(mark.Value.Item1.Z);
                int stands = plan.StandsAt(markedX, markedZ);
                float feet = mark.Value.Item1.Y;

                Console.WriteLine($"    turned {turn} (rotation {building.Rotation}), site #{site}: the mark at "
                    + $"({markedX}, {markedZ}) stands at {stands} (feet {feet:F1}); the middle of the hut at "
                    + $"({roomX}, {roomZ}) stands at {floor}; the structure {structure.SizeX} x {structure.SizeY} x "
                    + $"{structure.SizeZ}, its villager mark ({structure.NpcSpawnX}, {structure.NpcSpawnZ})");

                // Feet and the column under the mark are checked separately: a mark can sit above
                // the hut's floor column yet carry a height well off it.
                if (feet - floor is > 3f or < -3f)
                {
                    return Say($"    turned {turn}: the resident's feet are {feet - floor:+0.0;-0.0} courses from the "
                        + $"hut's floor: not on it");
                }

                if (stands - floor is > 3 or < -3)
                {
                    return Say($"    turned {turn}: the mark's column stands {stands - floor:+0;-0} courses from the "
                        + "hut's floor");
                }
            }

            // The size check reads the unturned library entry once, after every quarter turn has
            // passed.
            var house = StructureLibrary.Find(hut.Buildings[0].Structure);
            return (house.SizeX >= 17 || Say($"    the hut is only {house.SizeX} long"))
                && (house.SizeZ >= 13 || Say($"    the hut is only {house.SizeZ} wide"));
        });

        return fail;
    }

    /// <summary>
    /// A check that throws counts as a failure and never stops the run; each check adds 0 or 1 to
    /// the total.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        try
        {
            ok = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }

        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so a failing branch can report its reason and fail in one expression.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }
}
