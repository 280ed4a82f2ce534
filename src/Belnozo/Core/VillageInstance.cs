using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// START INSTANCE for a village layout: a village on fresh ground away from the player is built
/// from a copy of the layout, pinned under a key of its own, and the player is stood on its
/// square looking at the well.
/// </summary>
public static class VillageInstance
{
    /// <summary>How many places are tried before the ground is given up on.</summary>
    public const int Tries = 48;

    /// <summary>How far from the village's own place its pin reaches, in voxels.</summary>
    const int PinWithin = 40;

    /// <summary>The village planted: its site wearing the pin, the pin's key, and where and which
    /// way the player is stood to see it.</summary>
    public sealed record Planted(SettlementSite Site, string Key, Vector3 Stand, float Yaw);

    /// <summary>
    /// Plants a copy of <paramref name="layout"/> on the first unpinned village nearest a try, past the last
    /// ring nowhere, whose cell and the eight round it are not planned yet. Each try moves a cell
    /// further east of <paramref name="near"/>; <paramref name="tries"/> carries across presses,
    /// so a second press finds other ground. Null when no try found any.
    /// </summary>
    public static Planted? Plant(TerrainGenerator generator, Vector3 near, SettlementLayout layout, ref int tries)
    {
        for (int attempt = 0; attempt < Tries; attempt++)
        {
            tries++;
            // North of the player, off the rows the dungeon and place instances take.
            int x = (int)near.X + 1600 + tries * 1100;
            int z = (int)near.Z - 550;
            if (generator.Settlements.Nearest(x, z) is not { } site) continue;
            if (site.Layout != null || WorldRings.Beyond(site.X, site.Z)) continue;
            int cellX = FeaturePlanner.CellOf(site.X), cellZ = FeaturePlanner.CellOf(site.Z);
            bool planned = false;
            for (int dz = -1; dz <= 1 && !planned; dz++)
                for (int dx = -1; dx <= 1 && !planned; dx++)
                    planned = generator.Features.IsPlanned(cellX + dx, cellZ + dz);
            if (planned) continue;

            // The instance keeps a copy of its own, so the editor's layout can change under it.
            string key = $"instance:{layout.Id}:{tries}";
            SettlementLayouts.RegisterPinned(key, layout.Copy());
            generator.Settlements.PinLayout(site.X, site.Z, PinWithin, key);
            // Asked again, so the site handed back is the one wearing the pin.
            var pinned = generator.Settlements.Nearest(site.X, site.Z, 6) ?? site;
            var (stand, yaw) = VillageSearch.StandFor(generator, pinned);
            Console.WriteLine($"Instance: {pinned.Name} at ({pinned.X}, {pinned.Z}) is built from '{layout.Name}'.");
            return new Planted(pinned, key, stand, yaw);
        }
        return null;
    }
}
