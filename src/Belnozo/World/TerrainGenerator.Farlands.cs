using Belnozo.World.Farlands;
using Belnozo.World.Features;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>The far lands' field and height map, built for one ring snapshot.</summary>
    private sealed record FarLayer(RingsSnapshot Rings, FarlandsField Field, FarlandsHeight Height);

    private FarLayer? _far;

    /// <summary>The far lands under the given rings, or null where they are off or the rings have no outer ring.</summary>
    private FarLayer? FarFor(RingsSnapshot rings)
    {
        if (!FarlandsOn) return null;
        var far = Volatile.Read(ref _far);
        if (far != null && ReferenceEquals(far.Rings, rings)) return far;
        var field = FarlandsField.Of(Seed, rings, FarlandsFault);
        if (field == null) return null;
        far = new FarLayer(rings, field, new FarlandsHeight(field, FarlandsFault));
        Volatile.Write(ref _far, far);
        return far;
    }

    /// <summary>The column lies past the far lands' ragged line.</summary>
    public bool InTheFarlands(int wx, int wz) =>
        FarFor(WorldRings.Snapshot) is { } far && far.Field.Locate(wx, wz, out _, out _);

    /// <summary>Where a column sits in the far lands: whether past the line, and how far past it.</summary>
    public FarSite FarlandsAt(int wx, int wz) =>
        FarFor(WorldRings.Snapshot) is { } far && far.Field.Locate(wx, wz, out _, out float t)
            ? new FarSite(true, t)
            : FarSite.None;

    /// <summary>
    /// Past the ring 4/5 line the ground is the far lands' plates: a deck lifted over air, or open
    /// sky where the plate is dead, cut or too thin; past the world's edge, open sky.
    /// </summary>
    partial void ShapeFarColumn(int wx, int wz, RingsSnapshot rings, ref ColumnShape shape)
    {
        if (FarFor(rings) is not { } far || !far.Field.Locate(wx, wz, out float r, out float t)) return;
        FarColumn column;
        if (rings.HasEdge && r > far.Field.View.Outer && (FarlandsFault & FarFault.NoWorldEdge) == 0)
            column = new FarColumn(FarKind.Sky, r, t, shape.Height, -1, 0, 0, -1, true, true, true, -1, -1);
        else
            column = far.Height.At(wx, wz, r, t, new FarNature(shape.Height, shape.WaterLevel, shape.River, shape.Lake));
        if (column.Kind == FarKind.Natural) return;
        shape.River = false;
        shape.Lake = false;
        shape.Chasm = false;
        shape.FreeWater = column.FreeWater;
        shape.Strata = column.Strata;
        shape.NoKarst = column.NoKarst;
        if (column.Solid)
        {
            shape.Height = column.Top;
            shape.Floor = column.Floor;
            shape.Lift = column.Lift;
            shape.WaterLevel = column.Water >= 0 ? column.Water : column.Top;
            return;
        }
        // Open sky: nothing stands here, and nothing may grow.
        shape.Height = -1;
        shape.Floor = 0;
        shape.Lift = 0;
        shape.WaterLevel = -1;
        shape.TreesBanned = true;
        shape.Mantle = BlockType.Air;
    }
}
