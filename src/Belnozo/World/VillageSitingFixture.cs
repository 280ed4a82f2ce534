/*
 * Builds five settlement layouts in code and wraps them in a siting context, so village siting can
 * run without layout files. Layouts turns radii and end points into cell lists through Ring and
 * Line. Context fingerprints that same list. WithEmptyLibrary runs a caller's work while the
 * structure library points at a new empty folder, and puts the shared static path back in a
 * finally block.
 */
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// Synthetic siting layouts for the village sites report, with roads, walls, wall gates,
/// cliffs and a balloon station.
/// </summary>
public static class VillageSitingFixture
{
    public static List<SettlementLayout> Layouts()
    {
        // The two wall gates at (118, 0) and (-118, 0) fall exactly on wall cells 0 and 6 of
        // Ring(118, 12), whose cells sit 30 degrees apart.
        var small = new SettlementLayout
        {
            Id = "siting-small", Name = "siting-small", Chance = 85,
            Buildings =
            [
                new() { Structure = "town_hall", X = 60, Z = 30, Rotation = 0 },
                new() { Structure = "siting-cottage", X = -40, Z = 20, Rotation = 1 },
                new() { Structure = "siting-cottage", X = 20, Z = -70, Rotation = 2 }
            ],
            Roads = Line(0, 0, 150, 0, 10),
            Walls = Ring(118, 12),
            WallGates = [new() { X = 118, Z = 0 }, new() { X = -118, Z = 0 }],
            Cliffs = Ring(140, 36),
            BalloonStation = new() { X = 20, Z = -130 }
        };
        // The clone comes from Copy and then gets its own Id and Name, so its sites can be told
        // apart from small's.
        SettlementLayout smallClone = small.Copy();
        smallClone.Id = smallClone.Name = "siting-small-clone";
        var large = new SettlementLayout
        {
            Id = "siting-large", Name = "siting-large", Chance = 5,
            Buildings =
            [
                new() { Structure = "town_hall", X = 127, Z = 0, Rotation = 0 },
                new() { Structure = "siting-cottage", X = 0, Z = 100, Rotation = 0 },
                new() { Structure = "siting-cottage", X = -90, Z = 40, Rotation = 3 },
                new() { Structure = "siting-cottage", X = 30, Z = -105, Rotation = 1 }
            ],
            Walls = Ring(160, 24),
            Cliffs = Ring(170, 48)
        };
        // Chance is 0 here, while the other layouts use 85 or 5.
        var unchosen = new SettlementLayout
        {
            Id = "siting-off", Name = "siting-off", Chance = 0,
            Buildings = [new() { Structure = "town_hall", X = -150, Z = -90, Rotation = 0 }],
            Walls = Ring(300, 20)
        };
        // This is the only layout with no town_hall building.
        var noHall = new SettlementLayout
        {
            Id = "siting-no-hall", Name = "siting-no-hall", Chance = 5,
            Buildings = [new() { Structure = "siting-cottage", X = 50, Z = 50, Rotation = 0 }],
            Roads = Line(0, 0, 0, 175, 12)
        };
        return [small, smallClone, large, unchosen, noHall];
    }

    /// <summary>A <see cref="SitingContext"/> over <see cref="Layouts"/>, fingerprinted with <see cref="VillageTable.LayoutFingerprintOf"/>.</summary>
    public static SitingContext Context()
    {
        List<SettlementLayout> layouts = Layouts();
        return new SitingContext(layouts, VillageTable.LayoutFingerprintOf(layouts));
    }

    /// <summary>
    /// Runs <paramref name="body"/> with the structure library pointed at an empty temporary
    /// folder. The previous override is restored and the library reset on the way out, and
    /// the folder is deleted.
    /// </summary>
    public static T WithEmptyLibrary<T>(Func<T> body)
    {
        // A fresh Guid in the folder name keeps separate runs from sharing or deleting each
        // other's folder.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_empty_structures_" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        string saved = Core.Paths.StructuresOverride;
        try
        {
            Core.Paths.StructuresOverride = dir;
            StructureLibrary.Reset();
            return body();
        }
        finally
        {
            Core.Paths.StructuresOverride = saved;
            StructureLibrary.Reset();
            // An IOException on delete is ignored, so cleanup cannot replace the body's result or
            // exception.
            try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
        }
    }

    static List<SettlementLayoutCell> Ring(int radius, int cells)
        => Enumerable.Range(0, cells).Select(i =>
        {
            // Cells are evenly spaced by angle and rounded to whole units; for radius 118 with 12
            // cells, cell 3 is (0, 118).
            float a = i * (MathF.PI * 2 / cells);
            return new SettlementLayoutCell { X = (int)MathF.Round(radius * MathF.Cos(a)), Z = (int)MathF.Round(radius * MathF.Sin(a)) };
        }).ToList();

    static List<SettlementLayoutCell> Line(int x0, int z0, int x1, int z1, int step)
    {
        var cells = new List<SettlementLayoutCell>();
        // Steps are counted along the longer axis; Line(0, 0, 150, 0, 10) gives 15 steps, so 16
        // cells at X = 0, 10, ..., 150.
        int steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(z1 - z0)) / step;
        // Integer division truncates, and the last cell lands on the end point; Line(0, 0, 0, 175,
        // 12) has 14 steps, giving Z = 0, 12, 25, ..., 175. Max(1, steps) avoids a divide by zero
        // when the ends are closer than one step, which leaves a single cell at the start.
        for (int i = 0; i <= steps; i++)
            cells.Add(new() { X = x0 + (x1 - x0) * i / Math.Max(1, steps), Z = z0 + (z1 - z0) * i / Math.Max(1, steps) });
        return cells;
    }
}
