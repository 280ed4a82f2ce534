/*
 * Builds a staged dungeon over a fresh voxel world: mob and item libraries rooted in a temp folder
 * named by the tag, an entity manager with wild spawns held off, a dungeon keeper over them, and a
 * new player. StagedDungeon returns the same staging without the world.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>One staged dungeon, with wild encounters held off.</summary>
    static (DungeonKeeper keeper, Player target, EntityManager mgr) StagedDungeon(string tag)
    {
        var (keeper, target, mgr, _) = StagedDungeonWorld(tag);
        return (keeper, target, mgr);
    }

    static (DungeonKeeper keeper, Player target, EntityManager mgr, VoxelWorld world) StagedDungeonWorld(string tag)
    {
        // The tag alone names the folder, so two stagings with the same tag load the same mob and
        // item files.
        string mobDir = Path.Combine(Path.GetTempPath(), tag);
        var mobs = new MobDatabase(mobDir);
        mobs.Load();
        var world = new VoxelWorld(null, 6);
        var items = new ItemDatabase(Path.Combine(mobDir, "items"), seedDerived: true);
        items.Load();
        var mgr = new EntityManager(world, items, 2, mobs) { SuppressWildSpawns = true };
        var keeper = new DungeonKeeper(world, mgr, items, mobs, 2);
        var target = new Player();
        return (keeper, target, mgr, world);
    }
}
