using Belnozo.World.Features;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    private RoadSource? _roads;

    /// <summary>The roads between the villages.</summary>
    public RoadSource Roads => LazyInitializer.EnsureInitialized(ref _roads, () => new RoadSource(Settlements, VillageGround, Seed));

    partial void RegisterPlanners()
    {
        // Registration order is the planning order and must not change: a village claims its
        // ground before the roads reach it, and wild places and dungeons keep off both.
        Features.Register(new SettlementSource(Settlements, VillageGround, Roads));
        Features.Register(Roads);
        Features.Register(new PoiPlacementSource(Settlements, VillageGround, Roads));
        Features.Register(new DungeonPlacementSource(this));
    }
}
