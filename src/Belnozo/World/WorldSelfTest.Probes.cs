using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The locals the village checks' split pieces share, and the column readings those pieces take:
/// each starts from the fixtures' land and lets one feature shape it.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>A house stood on the fixtures' land: the probe structure, its plot and a real
    /// cottage.</summary>
    private struct HouseProbe
    {
        public StructureFeature feature;
        public RectI plot;
        public StructureFeature house;
    }

    /// <summary>The tally of a walk round every building's walls in the villages of one world.</summary>
    private struct LandAudit
    {
        public TerrainGenerator generator;
        public int columns;
        public int stepped;
        public int doorsteps;
        public int deferred;
        public List<string> wrong;
    }

    /// <summary>The village an audit is in.</summary>
    private struct SiteScope
    {
        public SettlementSite site;
    }

    /// <summary>The building an audit is at.</summary>
    private struct BuildingScope
    {
        public StructureFeature building;
    }

    /// <summary>A square and, once laid, the village ground round it.</summary>
    private struct PlazaProbe
    {
        public PlazaFeature plaza;
        public VillageGroundFeature groundFeature;
    }

    /// <summary>The fixtures' open land: grass at <see cref="MinTorchlight"/>.</summary>
    private static ColumnShape Land() => new() { Height = MinTorchlight, Surface = BlockType.GrassPlains };

    /// <summary>The land <paramref name="gap"/> columns out from the probe structure's east wall,
    /// as the structure shapes it; 0 is the wall's own column.</summary>
    private static ColumnShape OutFromWall(int gap, ref HouseProbe probe)
    {
        var column = Land();
        probe.feature.ShapeColumn(probe.plot.MaxX + gap, probe.plot.CentreZ, ref column);
        return column;
    }

    /// <summary>The height the cottage leaves a column of the land at.</summary>
    private static int HouseHeightAt(int x, int z, ref HouseProbe probe)
    {
        var column = Land();
        probe.house.ShapeColumn(x, z, ref column);
        return column.Height;
    }

    /// <summary>The ground out in front of the cottage's door, where its step blends into the land.</summary>
    private static int DoorwayGroundAt(int x, int z, ref HouseProbe probe) => HouseHeightAt(x, z, ref probe);

    /// <summary>
    /// One column at a building's walls, read as the world shapes it. A doorstep column must stand at
    /// the threshold, or have been taken by a feature shaped before the building; any other column
    /// is counted as stepped when it meets the wall off the floor, and the building may not have
    /// moved it.
    /// </summary>
    private static void AuditColumn(int x, int z, bool onDoorstep, ref LandAudit audit, ref SiteScope siteScope,
        ref BuildingScope buildingScope)
    {
        var building = buildingScope.building;
        if (building.Footprint.Contains(x, z) && !onDoorstep) return;
        audit.columns++;
        var world = audit.generator.ShapedColumn(x, z);
        if (onDoorstep)
        {
            if (world.Height == building.ThresholdY)
            {
                audit.doorsteps++;
                return;
            }
            // What the building alone makes of open land there: if that is the threshold, the
            // column went to something shaped first.
            var alone = Land();
            building.ShapeColumn(x, z, ref alone);
            if (alone.Height == building.ThresholdY && world.Claimed)
                audit.deferred++;
            else
                audit.wrong.Add($"{siteScope.site.Name}: {building.Name}'s doorstep at ({x},{z}) stands at {world.Height}, threshold {building.ThresholdY}");
            return;
        }
        if (world.Height != building.GroundY) audit.stepped++;
        // The building itself may not regrade the land past its walls: shaping the column as the
        // world left it must leave its height alone.
        var again = world;
        again.Claimed = false;
        building.ShapeColumn(x, z, ref again);
        if (again.Height != world.Height)
            audit.wrong.Add($"{siteScope.site.Name}: {building.Name} moves the land at ({x},{z}) from {world.Height} to {again.Height}");
    }

    /// <summary>The land's surface beside a building, or null where the building itself stands.</summary>
    private static int? SurfaceBeside(int x, int z, StructureFeature building, ref LandAudit audit)
        => building.StandsOn(x, z) ? null : audit.generator.ShapedColumn(x, z).Height;

    /// <summary>The height the square leaves the land at, <paramref name="dx"/> out from its centre.</summary>
    private static int PlazaHeightAt(int dx, ref PlazaProbe probe)
    {
        var column = Land();
        probe.plaza.ShapeColumn(probe.plaza.Site.X + dx, probe.plaza.Site.Z, ref column);
        return column.Height;
    }

    /// <summary>The height the village ground leaves the land at, <paramref name="dx"/> out from the
    /// village's centre.</summary>
    private static int GroundHeightAt(int dx, ref PlazaProbe probe)
    {
        var column = Land();
        probe.groundFeature.ShapeColumn(probe.plaza.Site.X + dx, probe.plaza.Site.Z, ref column);
        return column.Height;
    }
}
