using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>A throw-away achievement book: each check gets a fresh folder so neither the
    /// player's real progress nor a previous check's unlocks colour its assertions.</summary>
    static AchievementBook ScratchBook(string? folder = null)
    {
        // A fresh GUID folder per call keeps unlocks from leaking between checks.
        var dir = folder ?? Path.Combine(Path.GetTempPath(), "belnozo_achievements_" + Guid.NewGuid());
        var book = AchievementBook.In(dir);
        book.Load();
        return book;
    }

    /// <summary>A world with no GL and a scratch item database, a headless entity manager
    /// holding no wild spawns — so the achievement's own mob is the only mob at stake — and
    /// a keeper listening to its kills.</summary>
    static (AchievementKeeper keeper, EntityManager entities, VoxelWorld world) AchievementRig()
    {
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_achkill_" + Guid.NewGuid()));
        // With wild spawns suppressed, any MobKilled event must come from a mob the check added
        // itself.
        var entities = new EntityManager(world, items, 7, mobs: null) { SuppressWildSpawns = true };
        var keeper = new AchievementKeeper(ScratchBook());
        entities.MobKilled += keeper.OnMobKilled;
        return (keeper, entities, world);
    }

    /// <summary>Adds a mob to the manager (so the kill path can name it) and damages it down
    /// to its last hit point, so the next blow kills it.</summary>
    static Mob OnLastLegs(EntityManager entities, MobKind kind, Vector3 feet)
    {
        var mob = new Mob(kind, feet, 1, new Random(5));
        entities.AddMobForChecks(mob);
        // Taking Health - 1 leaves exactly one hit point; a mob at 10 health drops to 1, so any
        // later blow of at least one point kills it.
        mob.ApplyDamage(mob.Health - 1f, Vector3.Zero, source: null);
        return mob;
    }

    /// <summary>Swings the held item through its whole cooldown, stepping the fight tick as the
    /// frame would. Only the very first TryAttack matters: a swing still going refuses a
    /// second.</summary>
    static void SwingThrough(EntityManager entities, Player player, Vector3 ahead)
    {
        // A refused attack means a swing is already running, so nothing is stepped and no second
        // blow lands.
        if (!player.TryAttack()) return;
        // The 240-tick cap ends the loop even if IsSwinging never clears; at 1/60 s per tick that
        // allows four seconds of swing.
        for (int i = 0; i < 240 && player.IsSwinging; i++)
        {
            entities.TickPlayerSwing(player, ahead);
            // Player timers advance one fixed 60 Hz frame per fight tick.
            player.TickTimers(1f / 60f);
        }
    }
}
