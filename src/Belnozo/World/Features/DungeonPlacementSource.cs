/*
 * Plans dungeons at hand-placed positions and maps dungeon room references to room blueprints.
 * Plan keeps only Manual entries inside the cell being planned. It assembles each layout with a
 * random seeded from that position and drops layouts that report problems. Resolve takes one draw
 * from the shared random for each "any" reference that finds candidates, so the order of
 * references changes which rooms are picked.
 */
using Belnozo.Items;

namespace Belnozo.World.Features;

public sealed class DungeonPlacementSource : IFeatureSource
{
    public static readonly List<(int MicroX, int MicroZ, string DungeonId)> Manual = new();
    private readonly ITerrainSampler terrain;

    public DungeonPlacementSource(ITerrainSampler terrain) => this.terrain = terrain;

    public int StreamId => 3335;

    public void Plan(PlanContext context, List<WorldFeature> into)
    {
        foreach (var (microX, microZ, dungeonId) in Manual)
        {
            if (FeaturePlanner.CellOf(microX) != context.CellX || FeaturePlanner.CellOf(microZ) != context.CellZ) continue;
            var blueprint = DungeonLibrary.Dungeons.Find(dungeonId);
            if (blueprint is null) continue;
            var random = new StructureRandom((ulong)(microX * 31 + microZ));
            var layout = DungeonLayout.Assemble(blueprint,
                r => Resolve(r, random));
            if (layout.Problems.Count > 0) continue;
            into.Add(new DungeonFeature(blueprint, layout, microX, microZ, terrain.NaturalHeight(microX, microZ), instance: true, reachable: false));
        }
    }

    public static DungeonRoomBlueprint? Resolve(DungeonRoomRef reference, StructureRandom random)
    {
        var pool = DungeonLibrary.Rooms;
        // A named reference is looked up by id and uses no random draw.
        if (!string.Equals(reference.Ref, "any", StringComparison.OrdinalIgnoreCase))
            return pool.Find(reference.Ref);
        // An empty Type or SizeClass matches every saved room; each candidate gets weight 1.0,
        // keyed by its Id.
        var candidates = RoomCopies.Saved(pool.All)
            .Where(r => (reference.Type.Length == 0 || string.Equals(r.Type, reference.Type, StringComparison.OrdinalIgnoreCase))
                     && (reference.SizeClass.Length == 0 || string.Equals(r.SizeClass, reference.SizeClass, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (candidates.Count == 0) return null;
        return StableChoice.Pick(candidates, r => r.Id, _ => 1.0, StableChoice.SiteKey(random.Next(int.MaxValue), 3), null);
    }
}
