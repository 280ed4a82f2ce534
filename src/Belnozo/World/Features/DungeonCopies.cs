/*
 * Builds one dungeon feature from a library blueprint, with room choices seeded from the door
 * position so the same door gives the same layout; on any failure it returns null with the reason
 * in why.
 */
using Belnozo.Items;

namespace Belnozo.World.Features;

public static class DungeonCopies
{
    /// <summary>
    /// Setting the low bit keeps the seed odd and never zero; door (2, 4) gives 66, then 67.
    /// </summary>
    public static ulong LayoutSeed(int doorX, int doorZ) => ((ulong)(doorX * 31 + doorZ)) | 1UL;

    public static DungeonFeature? Build(string dungeonId, int siteX, int siteZ, int groundY, int doorX, int doorZ,
        int ringX, int ringZ, bool instance, out string why)
    {
        why = "";
        var blueprint = DungeonLibrary.Dungeons.Find(dungeonId);
        if (blueprint is null) { why = "NO SUCH DUNGEON"; return null; }
        var random = new StructureRandom(LayoutSeed(doorX, doorZ));
        var layout = DungeonLayout.Assemble(blueprint, r => DungeonPlacementSource.Resolve(r, random));
        if (layout.Problems.Count > 0 || layout.Rooms.Count == 0) { why = "THE DUNGEON WILL NOT ASSEMBLE"; return null; }
        var fitting = DungeonFeature.WhyItWillNotFit(layout);
        if (fitting is not null) { why = fitting; return null; }
        return new DungeonFeature(blueprint, layout, siteX, siteZ, groundY, instance, reachable: true, ringX, ringZ);
    }
}
