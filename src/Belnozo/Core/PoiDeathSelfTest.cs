using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// A death at a point of interest is not a reset: the raiders a player killed before falling stay
/// dead when the camp wakes after the respawn, where walking away and coming back stands the camp
/// up afresh; in a party a fallen player's body holds the camp awake for two minutes at most, and
/// when it lapses the camp goes down as it stood.
/// </summary>
public static class PoiDeathSelfTest
{
    public static int Run()
    {
        int failures = 0;
        failures += Check("A DEATH IS NOT A RESET: two of a pack killed, the player falls and is stood up again, and the camp wakes with those two still dead and the rest as they were - the standing used once", ADeathIsNotAReset);
        failures += Check("A LEAVE IS: two of a pack killed, the player walks past the sleep range and back, and the packs that come back on re-entry stand whole again", ALeaveIs);
        failures += Check("A FALLEN BODY HOLDS THE CAMP TWO MINUTES AT MOST: with the living far off the camp stays up for the body under two minutes, goes down once they have run, and wakes again as it stood", TheBodyHolds);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// A camp of two raider packs (4 and 3) that come back on re-entry and a flock of two lambs,
    /// in a library of its own in a temporary folder, with the keeper and the entities over it.
    /// </summary>
    private sealed class Camp : IDisposable
    {
        public const int SiteX = 3000;
        public const int SiteZ = 3000;

        public readonly string Dir;
        public readonly EntityManager Entities;
        public readonly PoiKeeper Keeper;
        public readonly PoiFeature Feature;
        public readonly List<Player> Players = new();

        public Camp()
        {
            Dir = Path.Combine(Path.GetTempPath(), "belnozo-poideath-" + Guid.NewGuid().ToString("N"));
            var world = new VoxelWorld(null, 6);
            var items = new ItemDatabase(Path.Combine(Dir, "items"), true);
            items.Load();
            var mobs = new MobDatabase(Path.Combine(Dir, "mobs"));
            mobs.Load();
            mobs.Save(new MobBlueprint { Id = "probe_raider", Name = "Raider", IsNpc = true, Hostile = true, HealthPoints = 40f, DamagePoints = 6f });
            mobs.Save(new MobBlueprint { Id = "probe_lamb", Name = "Lamb", Aggressive = false, HealthPoints = 10f });
            var blueprint = new PoiBlueprint
            {
                Id = "probe_camp",
                Name = "Probe Camp",
                Tier = 5,
                Spawners =
                [
                    new PoiSpawner { X = 10, Z = 10, Mob = "probe_raider", Count = 4, Respawn = "onReEntry" },
                    new PoiSpawner { X = -12, Z = 6, Mob = "probe_raider", Count = 3, Respawn = "onReEntry" },
                    new PoiSpawner { X = 4, Z = -14, Mob = "probe_lamb", Count = 2 },
                ],
            };
            var terrain = new TerrainGenerator(12);
            Feature = new PoiFeature(blueprint, SiteX, SiteZ, terrain.NaturalHeight(SiteX, SiteZ), terrain);
            Entities = new EntityManager(world, items, 3, mobs) { SuppressWildSpawns = true };
            Keeper = new PoiKeeper(world, Entities, items, mobs, 1) { FeatureSource = _ => [Feature] };
        }

        public Player Join(float metres, bool alive = true)
        {
            var player = new Player();
            Players.Add(player);
            Place(player, metres);
            if (!alive) player.SetHealthFromServer(0f);
            return player;
        }

        public void Place(Player player, float metres)
            => player.TeleportTo(new Vector3(SiteX + WorldScale.ToVoxels(metres), Feature.GroundY + 2f, SiteZ));

        public List<(int Pack, Mob Mob)> Live => Keeper.LiveForChecks(Feature);

        public int Count(int pack) => Live.Count(p => p.Pack == pack);

        /// <summary>Kills <paramref name="how"/> many of the first pack, as a player's blows would.</summary>
        public void Kill(int how, Player by)
        {
            foreach (var (_, mob) in Live.Where(p => p.Pack == 0).Take(how).ToList())
                mob.ApplyDamage(1e6f, Vector3.Zero, by);
        }

        public string Counts => $"{Count(0)}, {Count(1)} raiders and {Count(2)} lambs";

        public void Dispose()
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }

    private static bool ADeathIsNotAReset()
    {
        using var camp = new Camp();
        var player = camp.Join(20f);
        camp.Keeper.Update(1f / 30f, player);
        if (camp.Count(0) != 4 || camp.Count(1) != 3 || camp.Count(2) != 2) return Say($"    the camp woke to {camp.Counts}, not 4, 3 and 2");
        camp.Kill(2, player);
        camp.Keeper.Update(1f / 30f, player);
        // The player falls and is stood up again: what stood is kept, the creatures go.
        player.SetHealthFromServer(0f);
        camp.Keeper.OnPlayerRespawn();
        camp.Entities.ClearMobs();
        player.Respawn(player.Position);
        camp.Keeper.Update(1f / 30f, player);
        if (camp.Count(0) != 2 || camp.Count(1) != 3 || camp.Count(2) != 2)
            return Say($"    after the death the camp woke to {camp.Counts}, not 2, 3 and 2 - the death reset it");
        // The standing is spent on that wake: a leave and a return now stands the camp afresh.
        camp.Place(player, 400f);
        camp.Keeper.Update(1f / 30f, player);
        camp.Place(player, 20f);
        camp.Keeper.Update(1f / 30f, player);
        return camp.Count(0) == 4 || Say($"    the standing was used again: a later leave and return woke {camp.Counts}");
    }

    private static bool ALeaveIs()
    {
        using var camp = new Camp();
        var player = camp.Join(20f);
        camp.Keeper.Update(1f / 30f, player);
        camp.Kill(2, player);
        camp.Keeper.Update(1f / 30f, player);
        if (camp.Count(0) != 2) return Say($"    two killed left {camp.Count(0)} of the first pack");
        camp.Place(player, 400f);
        camp.Keeper.Update(1f / 30f, player);
        if (camp.Keeper.Standing(camp.Feature) != -1) return Say("    the camp stayed up with the player past its sleep range");
        camp.Place(player, 20f);
        camp.Keeper.Update(1f / 30f, player);
        return camp.Count(0) == 4 && camp.Count(1) == 3 || Say($"    after a leave the camp woke to {camp.Counts}, not 4 and 3");
    }

    private static bool TheBodyHolds()
    {
        using var camp = new Camp();
        var living = camp.Join(20f);
        var fallen = camp.Join(10f);
        camp.Keeper.UpdateMany(1f / 30f, camp.Players);
        if (camp.Count(0) != 4) return Say($"    the camp woke to {camp.Counts}");
        camp.Kill(2, living);
        fallen.SetHealthFromServer(0f);
        camp.Keeper.UpdateMany(1f / 30f, camp.Players);
        camp.Place(living, 400f);
        camp.Keeper.UpdateMany(1f / 30f, camp.Players);
        camp.Keeper.UpdateMany(115f, camp.Players);
        if (camp.Keeper.Standing(camp.Feature) == -1) return Say("    the camp went down with the body lying in it under two minutes");
        camp.Keeper.UpdateMany(10f, camp.Players);
        if (camp.Keeper.Standing(camp.Feature) != -1) return Say("    the body held the camp past two minutes");
        camp.Place(living, 20f);
        camp.Keeper.UpdateMany(1f / 30f, camp.Players);
        return camp.Count(0) == 2 && camp.Count(1) == 3 || Say($"    after the hold lapsed the camp woke to {camp.Counts}, not 2 and 3 as it stood");
    }
}
