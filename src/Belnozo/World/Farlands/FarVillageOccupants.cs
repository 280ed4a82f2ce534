using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>The island occupant oracle with villages: a village cell forces its island, is
/// centred on the village and is shaped by the village's hull; every other cell is answered by
/// the inner occupants.</summary>
internal sealed class FarVillageOccupants : IIslandOccupants
{
    private readonly IIslandOccupants _inner;
    private readonly Func<int, int, SettlementSite?> _villageAt;
    private readonly FarFault _fault;

    public FarVillageOccupants(IIslandOccupants inner, Func<int, int, SettlementSite?> villageAt,
        FarFault fault = FarFault.None)
    { _inner = inner; _villageAt = villageAt; _fault = fault; }

    /// <summary>
    /// A village cell forces its island even when the inner occupants would not.
    /// </summary>
    public bool Forces(int cellX, int cellZ)
        => _villageAt(cellX, cellZ) is not null || _inner.Forces(cellX, cellZ);

    public (int, int)? CentreOf(int cellX, int cellZ)
    {
        SettlementSite? v = _villageAt(cellX, cellZ);
        // Only the centre moves to the village; a cell without a village keeps the inner
        // occupants' centre.
        return v is not { } s ? _inner.CentreOf(cellX, cellZ) : (s.X, s.Z);
    }

    public IslandSpec Occupy(IslandBody body, int cellX, int cellZ, int centreX, int centreZ,
        float t, out IslandOccupant occupant)
    {
        SettlementSite? v = _villageAt(cellX, cellZ);
        if (v is { } s)
        {
            occupant = IslandOccupant.Village;
            // The village spec ignores the body, centre and t passed in, so a village island's
            // shape depends only on the site and the fault.
            return FarVillageHull.Spec(s, _fault);
        }
        return _inner.Occupy(body, cellX, cellZ, centreX, centreZ, t, out occupant);
    }

    // Places are always the inner occupants'.
    public PoiBlueprint PlaceOf(int cellX, int cellZ, int centreX, int centreZ, float t)
        => _inner.PlaceOf(cellX, cellZ, centreX, centreZ, t);
}
