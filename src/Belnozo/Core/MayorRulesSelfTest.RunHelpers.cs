using System.Text.Json;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Self tests for the rules the mayor's commands follow. <see cref="Run"/>
/// returns the number of failed checks.
/// </summary>
public static partial class MayorRulesSelfTest
{
    public static int Run()
    {
        return 0
            + RunCatalogue()
            + RunPlacement()
            + RunRoads()
            + RunCommit()
            + RunTiers()
            + RunReview();
    }

    // -------------------------------------------------------------- helpers

    /// <summary>A site of the given radius, at height 100 on the plains.</summary>
    private static SettlementSite SiteAt(int x = 0, int z = 0, int radius = Radius)
    {
        return new SettlementSite(x, z, 100, radius, "Testford", Biome.Plains,
                                  float.PositiveInfinity, null, null, null, 0);
    }

    /// <summary>One building as layout data.</summary>
    private static SettlementLayoutBuilding B(string structure, int x, int z, int turn = 0)
    {
        var building = new SettlementLayoutBuilding();
        building.Structure = structure;
        building.X = x;
        building.Z = z;
        building.Rotation = turn;
        return building;
    }

    /// <summary>One cell of road, as layout data.</summary>
    private static SettlementLayoutCell C(int x, int z)
    {
        var cell = new SettlementLayoutCell();
        cell.X = x;
        cell.Z = z;
        return cell;
    }

    /// <summary>
    /// A small village: two three-wide roads crossing at the origin, three
    /// gates, six buildings and a balloon station.
    /// </summary>
    private static SettlementLayout Hamlet()
    {
        var layout = new SettlementLayout();
        layout.Id = "hamlet";
        layout.Name = "Hamlet";
        layout.Kind = "village";
        layout.Chance = 10;
        layout.Buildings = new List<SettlementLayoutBuilding>
        {
            B("town_hall",                 0, -60, 1),
            B("cottage_small",            60,  20, 0),
            B("house_tall",              -60,  25, 2),
            B("blacksmith",               50, -35, 3),
            B("merchant_stall_weapons",  -45, -30, 1),
            B("lamp_post",                12,  12, 0),
        };
        var roads = new List<SettlementLayoutCell>();
        // Each x from -140 to 140 gives three cells at z of -1, 0 and 1, so this road is three
        // wide and 281 long.
        roads.AddRange(Enumerable.Range(-140, 281).SelectMany(x => new[] { C(x, -1), C(x, 0), C(x, 1) }));
        // The crossing cells where z is -1 to 1 were added by the east-west road, so they are
        // skipped here and no cell is listed twice.
        roads.AddRange(Enumerable.Range(-140, 281).Where(z => z < -1 || z > 1)
                                                  .SelectMany(z => new[] { C(-1, z), C(0, z), C(1, z) }));
        layout.Roads = roads;
        layout.Gates = new List<SettlementLayoutCell> { C(-140, 0), C(140, 0), C(0, 140) };
        layout.BalloonStation = C(-100, 40);
        return layout;
    }

    /// <summary>The footprint, its buffered rectangle and the door pad of one structure placed on a site.</summary>
    private static (RectI Footprint, RectI Room, RectI? Doorstep) Rects(SettlementSite site, string structure,
                                                                  int x, int z, int turn = 0)
    {
        var definition = StructureLibrary.Find(structure);
        // Positions in the layout are offsets from the site centre, so the site's X and Z are
        // added before anchoring.
        var (left, top, width, length) = StructureFeature.Anchor(site.X + x, site.Z + z,
                                                                 definition.SizeX, definition.SizeZ, turn);
        var footprint = RectI.FromSize(left, top, width, length);
        // Only the low two bits of the turn pass to the pad, which keeps it in 0 to 3, so a turn
        // of 5 gives the pad of 1.
        var pad = StructureFeature.DoorPadFor(new AuthoredPrefab(definition, BuildStyle.ForBiome(site.Biome)),
                                              left, top, turn & 3, footprint);
        // The site rectangle is the footprint grown by 2 on each side, so a 5 by 7 footprint gives
        // a 9 by 11 site.
        return (footprint, footprint.Expanded(2), pad);
    }

    /// <summary>Would the real command accept it?</summary>
    private static string? Add(SettlementLayout layout, string structure, int x, int z,
                               int turn = 0, int tier = 1, ITerrainSampler? terrain = null,
                               Func<int, int, bool>? owners = null, SettlementSite? site = null,
                               SettlementLayout? baseLayout = null)
    {
        // With no base layout given, the layout is checked against itself, and a missing terrain
        // is a flat one at height 100, the same as the test site.
        return VillagePlacement.CanAdd(site ?? SiteAt(), layout, baseLayout ?? layout, tier,
                                       structure, x, z, turn, terrain ?? new Flat(100, 0), owners);
    }

    private static bool Is(string? reason, string words) => string.Equals(reason, words, StringComparison.Ordinal);

    private static string Said(string? reason) => reason is null ? "(allowed)" : $"'{reason}'";

    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        // A check that throws is counted as one failure with the exception printed, so the rest of
        // the run still goes on.
        try
        {
            ok = check();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// This returns false so that a check can print why it failed and fail in one expression.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>The project's source folder, found by walking up to the solution file.</summary>
    private static string? SourceRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The search stops at the file system root if no solution file is found, and then the path
        // falls back to the current folder.
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
            directory = directory.Parent;
        var root = Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
        // When no source folder exists, null is returned rather than a path that is not there.
        return Directory.Exists(root) ? root : null;
    }

    /// <summary>The first position along the x axis that lies in the given tier.</summary>
    private static (int X, int Z)? FindTier(int tier)
    {
        // The scan only looks along positive x at z of 0 in steps of 250, so a tier that shows up
        // only in between or only elsewhere gives null.
        for (var x = 0; x <= 400000; x += 250)
            if (WorldRings.TierAt(x, 0) == tier)
                return (x, 0);
        return null;
    }
}
