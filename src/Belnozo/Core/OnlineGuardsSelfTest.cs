using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Self test of a village's guards against creatures the server owns. A guard goes after a
/// puppet the server announced and swings at it, but the puppet's health is the server's to
/// take. The guard lets go when the server says the creature died or is gone. The server's
/// guards-only village stands the same guards a game's village does, goes through doors and
/// never walks into ground that has not been made.
///
/// The rig is the drawn-struck self test's yard plus a standing village's own guard, with
/// wolves fed to it as network messages.
/// </summary>
public static class OnlineGuardsSelfTest
{
    private const int Seed = 4242;

    /// <summary>Thirty frames a second.</summary>
    private const float Frame = 1f / 30;

    public static int Run() =>
        Check("a guard goes after the server's wolf (a puppet) and swings at it - and the puppet's health is not the client's to take: the client applies no damage", PuppetIsStruckAtAndKeepsItsHealth)
        + Check("the server says the wolf DIED: the guard lets go of it - no blow is begun after the word - and goes back to the post", GuardLetsGoOfTheDead)
        + Check("the server says the wolf is GONE (out of reach, not dead): the guard lets go of it all the same", GuardLetsGoOfTheGone)
        + Check("a puppet the server said died is dead on this side too (a holder of the puppet reads its health as nought)", DeadPuppetIsDead)
        + Check("after the first wolf is gone the guard goes after the next one (it is not held to the spot of the first)", GuardGoesOnToTheNext)
        + Check("single player: a creature the manager lets go of while it still lives (despawned) is let go of by the guard - not struck at where it stood", GuardLetsGoOfTheDespawned)
        + Check("single player, as ever: a real wolf in the list is gone after, put down in five blows, and the guard goes back to the post", RealWolfFallsInFive)
        + Check("a guard goes after wild, hostile, living, seen creatures and no others: not a peaceful animal, a person, a creature on a side (an ally, a story's guard), or one the world has hidden", WhoIsQuarry)
        + Check("the server's guards (TownLife.GuardsOnly) stand the very guards a game's village does - the same posts, the same facing, in the same order - in every village of the seed that has a hall, and make no townsfolk", GuardsOnlyStandTheSameGuards)
        + Check("two guards on one creature: both go after it and both strike it, a fifth of its health a blow, and no blow lands on it once it has fallen", TwoGuardsOneCreature)
        + Check("the server's guards go through a village's doors as air: a wolf behind a wall with a door in it is gone after and put down (a guard stopped by a shut door would never reach it)", TheGuardsGoThroughDoors)
        + Check("the server's guards never walk into ground that has not been made: a wolf past the edge of the made ground is watched, never reached, and the guard stays on the ground", TheGuardsNeverFall)
        + Check("the server's guards walk a world where ground that has not been made is a wall (a body put into a column the server has not generated would fall through the world) and a door is air; a game's village walks the world as it always did", TheGuardsWorld)
        ;

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // An exception thrown by a check counts as a failure, with its type and message printed,
        // so one bad check does not stop the rest from running.
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        // Each failure adds one to the total that Run returns, so zero means every check passed.
        return ok ? 0 : 1;
    }

    /// <summary>A line of the check's own explanation; always false, so a failed check is 'return Say(...)'.</summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// A guard's target is a puppet the server announced: the guard goes toward it and swings
    /// at it, within its leash, and the puppet's health never moves - damage is the server's.
    /// </summary>
    private static bool PuppetIsStruckAtAndKeepsItsHealth()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        int id = rig.Announce(11, metres: 5f);
        rig.Run(0.5f);
        Mob puppet = rig.Puppet(id);
        if (puppet == null) return Say("    the announced wolf did not become a puppet");
        float health = puppet.Health;

        rig.Run(20f);
        if (rig.Swings < 4)
            return Say($"    the guard swung {rig.Swings} times at the wolf in twenty seconds; it should have been at it ({rig.Furthest:F1} voxels from the post at the furthest)");
        if (rig.Furthest < WorldScale.ToVoxels(2f))
            return Say("    the guard never left the post to go after the wolf");
        if (rig.Furthest > TownLife.GuardLeash + 0.5f)
            return Say($"    the guard went {rig.Furthest:F1} voxels from the post, past the leash ({TownLife.GuardLeash:F1})");
        return puppet.Health == health
            || Say($"    the client took {health - puppet.Health:F1} health off a puppet: damage is the server's, never this game's");
    }

    /// <summary>
    /// When the server says the wolf died, the guard begins no more blows and goes back to
    /// its post.
    /// </summary>
    private static bool GuardLetsGoOfTheDead()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        int id = rig.Announce(12, metres: 5f);
        rig.Run(0.5f);
        if (!rig.RunUntil(() => rig.Swings >= 2, seconds: 15))
            return Say($"    the guard never got to striking at the wolf ({rig.Swings} blows begun)");

        rig.Gone(id, died: true);
        // A quarter second passes before the count is taken, so a blow already under way when the
        // word came is not counted as one begun after it.
        rig.Run(0.25f);
        int atDeath = rig.Swings;
        rig.Run(12f);
        if (rig.Swings != atDeath)
            return Say($"    the guard begun {rig.Swings - atDeath} more blows after the wolf was dead - at the spot it fell on");
        return rig.FromPost() <= 0.5f
            || Say($"    twelve seconds after the wolf's death the guard is {rig.FromPost():F1} voxels from the post");
    }

    /// <summary>
    /// When the server says the wolf is gone (out of reach, not dead), the guard lets go of it
    /// all the same and goes back to its post.
    /// </summary>
    private static bool GuardLetsGoOfTheGone()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        int id = rig.Announce(13, metres: 5f);
        rig.Run(0.5f);
        if (!rig.RunUntil(() => rig.Swings >= 2, seconds: 15))
            return Say($"    the guard never got to striking at the wolf ({rig.Swings} blows begun)");

        rig.Gone(id, died: false);
        rig.Run(0.25f);
        int atGone = rig.Swings;
        rig.Run(12f);
        if (rig.Swings != atGone)
            return Say($"    the guard begun {rig.Swings - atGone} more blows after the wolf left the client's reach");
        return rig.FromPost() <= 0.5f
            || Say($"    twelve seconds after the wolf went the guard is {rig.FromPost():F1} voxels from the post");
    }

    /// <summary>
    /// A puppet the server said died leaves the manager, and whoever still holds it reads it
    /// as dead.
    /// </summary>
    private static bool DeadPuppetIsDead()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        int id = rig.Announce(14, metres: 5f);
        rig.Run(0.5f);
        Mob puppet = rig.Puppet(id);
        if (puppet == null) return Say("    the announced wolf did not become a puppet");

        rig.Gone(id, died: true);
        // One frame at a fifteenth of a second is enough for Sync to drop the puppet the server
        // said died.
        rig.Run(1f / 15);
        if (rig.Puppet(id) != null)
            return Say("    the puppet still stands in the manager after it was told dead");
        return !puppet.IsAlive
            || Say($"    the puppet told dead still reads {puppet.Health:F0} health: whoever holds it (a guard's target) thinks it lives");
    }

    /// <summary>
    /// After the first wolf has died, the guard goes after the next one announced and stands
    /// within reach of it, not on the spot the first fell on.
    /// </summary>
    private static bool GuardGoesOnToTheNext()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        int first = rig.Announce(15, metres: 5f);
        rig.Run(0.5f);
        if (!rig.RunUntil(() => rig.Swings >= 2, seconds: 15))
            return Say($"    the guard never got to striking at the first wolf ({rig.Swings} blows begun)");
        rig.Gone(first, died: true);
        rig.Run(1);

        // Swings is cleared so the second wolf's wait counts only blows struck at it, not blows
        // carried over from the first.
        rig.Swings = 0;
        int second = rig.Announce(16, metres: 5f, side: 6f);  // the next wolf, a little off the line to it
        rig.Run(0.5f);
        if (!rig.RunUntil(() => rig.Swings >= 2, seconds: 15))
            return Say($"    the guard did not go after the second wolf - {rig.Swings} blows in fifteen seconds ({rig.FromPost():F1} voxels from the post)");

        // ... and it stands where THIS wolf is (a swing's reach of it).
        var puppet = rig.Puppet(second);
        // If the puppet is gone the distance is taken as zero, and the reach check passes.
        float at = puppet == null ? 0 : Vector3.Distance(rig.Guard.Feet, puppet.Feet);
        return at <= TownLife.GuardReach + 1.5f || Say($"    the guard is striking, but {at:F1} voxels from the second wolf");
    }

    /// <summary>
    /// Single player: a creature that leaves the list while still alive is let go of. The
    /// guard begins no blows where it stood and goes back to its post; a wolf back in the
    /// list is found again, and a blow running when its wolf leaves the list does not land.
    /// </summary>
    private static bool GuardLetsGoOfTheDespawned()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        var wolf = NewWolf();
        var list = new List<Mob> { wolf };

        bool was = false;
        int runs = 0;
        for (int i = 0; i < 450 && runs < 2; i++)             // the first wolf, found and struck at
        {
            Tick();
            bool now = rig.Guard.SwingProgress > 0;
            // Swings are counted on the rising edge of SwingProgress, from zero to above zero, so
            // one blow lasting many frames counts once.
            if (now && !was) runs++;
            was = now;
        }
        if (runs < 2)
            return Say($"    the guard never struck at the wolf ({runs} blows begun)");

        // The wolf vanishes from the world: the list is empty now.
        list.Clear();
        // Eight frames pass before the count starts, so a blow that was running as the wolf left
        // is not counted as a new one begun at its spot.
        for (int i = 0; i < 8; i++)
            Tick();
        int before = 0;
        for (int i = 0; i < 360; i++)
        {
            Tick();
            bool now = rig.Guard.SwingProgress > 0;
            if (now && !was) before++;
            was = now;
        }
        if (before != 0)
            return Say($"    the guard begun {before} blows at the spot a despawned wolf stood on");
        if (rig.FromPost() > 0.5f)
            return Say($"    the guard is {rig.FromPost():F1} voxels from the post twelve seconds after the wolf left");

        // ... and a wolf back in the list is found all the same: forgetting is not the end.
        var next = NewWolf();
        list.Add(next);
        bool backAt = false;
        for (int i = 0; i < 450 && !backAt; i++)
        {
            Tick();
            float p = rig.Guard.SwingProgress;
            // The window 0.43 to 0.5 catches the blow a frame or so before its middle, with p
            // advancing a frame at a time. Clearing the list on the very next tick then tests
            // whether a blow already running still lands.
            backAt = p >= 0.43f && p < 0.5f;                  // caught MID-blow, when the list lets it go
        }
        if (!backAt)
            return Say("    the guard never got to a blow whose middle was a frame away");
        float health = next.Health;
        list.Clear();                                         // gone while the blow is running
        Tick();
        return next.Health == health
            || Say($"    the blow whose middle came as the wolf left the list landed on it all the same ({health:F0} -> {next.Health:F0})");

        Mob NewWolf() => new Mob(MobKind.Wolf,
            rig.Post + rig.Outward * WorldScale.ToVoxels(5), 1, new Random(3), (400f, 1f, 1f));

        void Tick()
        {
            rig.Life.Update(Frame, 0.5f, rig.World, rig.Live, list);
            foreach (var v in rig.Live) v.Update(Frame, rig.World, new Vector3(1_000_000, 0, 1_000_000));
        }
    }

    /// <summary>
    /// Single player: a real wolf in the list is gone after and put down in five to seven
    /// blows.
    /// </summary>
    private static bool RealWolfFallsInFive()
    {
        using Rig rig = Rig.Make();
        if (rig == null) return Say("    no village with a hall, a well and a guard on this seed");

        var rng = new Random(3);
        var wolf = new Mob(MobKind.Wolf, rig.Post + rig.Outward * WorldScale.ToVoxels(5), 1, rng);
        var list = new List<Mob> { wolf };

        int swings = 0;
        bool was = false;
        for (int i = 0; i < 750 && wolf.IsAlive; i++)         // twenty-five seconds: ample
        {
            // Once the wolf has fallen an empty list is handed in, so a dead mob is never offered
            // again. The loop also ends as soon as IsAlive goes false.
            rig.Life.Update(Frame, 0.5f, rig.World, rig.Live, wolf.IsAlive ? list : new List<Mob>());
            foreach (var v in rig.Live) v.Update(Frame, rig.World, new Vector3(1_000_000, 0, 1_000_000));
            bool now = rig.Guard.SwingProgress > 0;
            if (now && !was) swings++;
            was = now;
        }
        if (wolf.IsAlive)
            return Say($"    the wolf still stands at {wolf.Health:F0}/{wolf.MaxHealth:F0} after twenty-five seconds and {swings} blows");
        // Each blow takes a fifth of the health, which gives five blows. The top of seven allows
        // for a blow or two begun while the last one was landing.
        return swings is >= 5 and <= 7
            || Say($"    the wolf fell in {swings} blows; a guard puts a creature down in five");
    }

    private static bool WhoIsQuarry()
    {
        Mob Wolf()
        {
            var w = new Mob(MobKind.Wolf, new Vector3(0, 64, 0), 1, new Random(1));
            return w;
        }
        if (!TownLife.Quarry(Wolf())) return Say("    a wild wolf is not quarry");

        var dead = Wolf();
        dead.ApplyDamage(10_000f, Vector3.Zero);
        if (TownLife.Quarry(dead)) return Say("    a dead wolf is quarry");

        if (TownLife.Quarry(new Mob(MobKind.Sheep, new Vector3(0, 64, 0), 1, new Random(1))))
            return Say("    a peaceful animal is quarry");
        if (TownLife.Quarry(new Mob(MobKind.Skeleton with { IsNpc = true, Hostile = true }, new Vector3(0, 64, 0), 1, new Random(1))))
            return Say("    a hostile PERSON (a bandit) is quarry: the story's to fight");
        if (TownLife.Quarry(new Mob(MobKind.Wolf, new Vector3(0, 64, 0), 1, new Random(1)) { Ally = true }))
            return Say("    a creature on the player's side is quarry");
        var story = Wolf();
        story.Defends = true;
        if (TownLife.Quarry(story))
            return Say("    a creature that defends for a story is quarry");
        var hidden = Wolf();
        hidden.Unseen = true;
        return !TownLife.Quarry(hidden)
            || Say("    a creature the world has hidden is quarry");
    }

    /// <summary>
    /// The server's guards-only village, handed a village's buildings and no world, stands the
    /// same guards a game's village does - the same posts, the same facing, in the same order -
    /// in every village of the seed that has a hall, and makes no townsfolk, places or beds.
    /// </summary>
    private static bool GuardsOnlyStandTheSameGuards()
    {
        var terrain = new TerrainGenerator(Seed);
        var bystanders = new BystanderSelfTest.Generated(terrain);
        var spawner = new VillagerSpawner(terrain, new ItemDatabase(Path.GetTempPath(), true),
            new MobDatabase(Path.GetTempPath()),
            new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_no_types_" + Guid.NewGuid())));

        int villages = 0;
        for (int cz = -5; cz <= 5; cz++)
            for (int cx = -5; cx <= 5; cx++)
            {
                if (terrain.Settlements.In(cx, cz) is not { } site) continue;
                var buildings = VillagerSpawner.BuildingsIn(terrain, site, true);
                // A village without a hall or any guard post stands no guards.
                if (Bystanders.HallOf(buildings) == null &&
                    !buildings.Any(b => b.GuardPostsWorld().Count > 0)) continue;

                var full = spawner.LifeOf(site);
                // The game's village gets one short update with no mobs, just enough to stand its
                // guards. After that its posts and facings are compared one to one, in order, with
                // the server's.
                full.Update(0.01f, 0.5f, bystanders, new List<Villager>(), null);
                int made = 0;
                // The maker numbers its guards in the order it is called, so the names depend on
                // how many guards the village asks for.
                var only = TownLife.GuardsOnly(site, buildings, _ =>
                    new Villager(Bystanders.Guard, "hall_guard", $"Guard {made++}", site.Name,
                        (site.X, site.Z), Vector3.Zero, 0f));
                only.UpdateGuards(0.01f, bystanders, new List<Villager>(), null);

                var gameSide = full.Guards.Select(g => (full.PostOf(g)!.Value, g.Facing)).ToList();
                var serverSide = only.Guards.Select(g => (only.PostOf(g)!.Value, g.Facing)).ToList();
                villages++;
                if (gameSide.Count != serverSide.Count)
                    return Say($"    {site.Name}: a game stands {gameSide.Count} guards, the server's {serverSide.Count}");
                for (int i = 0; i < gameSide.Count; i++)
                    if (gameSide[i].Value != serverSide[i].Value ||
                        MathF.Abs(gameSide[i].Facing - serverSide[i].Facing) > 1e-4f)
                        return Say($"    {site.Name}: guard {i} stands at {gameSide[i].Value} facing {gameSide[i].Facing:F2} in a game and at {serverSide[i].Value} facing {serverSide[i].Facing:F2} on the server");
                if (only.People.Any() || only.Gatherings.Count > 0 || only.Beds.Count > 0)
                    return Say($"    {site.Name}: the guards-only village made townsfolk, places or beds");
            }
        // At least three villages with a hall must be checked; otherwise a seed with few villages
        // would pass on almost nothing.
        return villages >= 3 || Say($"    only {villages} villages with a hall in the checks' reach");
    }

    /// <summary>
    /// Two posts facing one way, one creature: both guards go after it and strike it, a blow
    /// is a fifth of its health, and no blow lands once it has fallen.
    /// </summary>
    private static bool TwoGuardsOneCreature()
    {
        var building = new FreeBuilding();
        for (int x = 0; x < 5; x++)
            for (int z = 0; z < 5; z++)
                building.SetBlock(x, 0, z, "FLOOR");
        if (!building.PlaceGuard(7, 0, 1, "+X", out var refused))
            return Say($"    the first guard was refused: {refused}");
        if (!building.PlaceGuard(7, 0, 4, "+X", out refused))
            return Say($"    the second guard was refused: {refused}");

        var structure = new StructureFeature(
            new AuthoredPrefab(BuildingExport.ToStructure(building, "two_guards_check"),
                BuildStyle.ForBiome(Biome.Plains)),
            new LevelGround(60), 100, 100, 60, 0, 1);
        var site = new SettlementSite(100, 100, 60, 100, "Testholm", Biome.Plains,
            float.PositiveInfinity, null, null, null, 0);
        int made = 0;
        var life = new TownLife(site, new[] { structure }, Bystanders.Shipped, _ =>
            new Villager(Bystanders.Guard, "hall_guard", $"Guard {made++}", "Testholm",
                (100, 100), Vector3.Zero, 0f));

        var guards = new List<Villager>();
        var floor = new FlatGround(60);
        // Update runs twice before the guards are read, so the posts are stood and the guard list
        // is filled before the count of two is checked.
        life.Update(0.01f, 0.5f, floor, guards, null);
        life.Update(0.01f, 0.5f, floor, guards, null);
        var posts = life.Guards.ToList();
        if (posts.Count != 2) return Say($"    a building with two posts stood {posts.Count} guards");
        // The wolf is put three metres out along +X from the middle of the two posts, which face
        // +X, so both guards have the same distance to cover.
        var middle = (life.PostOf(posts[0])!.Value + life.PostOf(posts[1])!.Value) * 0.5f;

        // A wolf standing still beside the two posts.
        var wolf = new Mob(MobKind.Wolf,
            middle + new Vector3(WorldScale.ToVoxels(3), 0, 0), 1, new Random(3));
        var hits = new List<(Villager guard, float damage, float after)>();
        life.GuardStruck += (guard, mob, damage) => hits.Add((guard, damage, mob.Health));
        for (int i = 0; i < 900; i++)                          // thirty seconds
        {
            life.Update(Frame, 0.5f, floor, guards, new[] { wolf });
            foreach (var v in guards) v.Update(Frame, floor, new Vector3(1_000_000, 0, 1_000_000));
        }

        if (wolf.IsAlive) return Say($"    two guards left the wolf standing at {wolf.Health:F0}/{wolf.MaxHealth:F0}; blows {hits.Count}");
        if (hits.Select(h => h.guard).Distinct().Count() != 2)
            return Say($"    only {hits.Select(h => h.guard).Distinct().Count()} of the two guards struck the wolf ({hits.Count} blows)");
        // Every blow must be exactly MaxHealth times 0.2. For a wolf of 38 that is 7.6, within
        // 0.01.
        if (hits.Any(h => MathF.Abs(h.damage - wolf.MaxHealth * 0.2f) > 0.01f))
            return Say("    a blow took other than a fifth of the wolf's health");
        int total = hits.Count;
        // The first hit that leaves health at or below zero must be the last one. Any later entry
        // is a blow that landed on a fallen wolf.
        int fell = hits.FindIndex(h => h.after <= 0);
        if (fell != hits.Count - 1)
            return Say($"    {hits.Count - 1 - fell} blows landed on the wolf after the one that felled it");
        // Two guards can both start a blow before the fifth lands, so six is allowed. Five blows
        // of 7.6 take exactly 38.
        return total is >= 5 and <= 6 || Say($"    the two guards took {total} blows to bring the wolf down; each takes a fifth, so five or six");
    }

    /// <summary>
    /// The server's view of the world: ground that has not been made is a wall and a door is
    /// air; a game's view reads ground that has not been made as air, as it always did.
    /// </summary>
    private static bool TheGuardsWorld()
    {
        var world = new HalfMade(60, 100);
        // The two views differ only in the last argument, so a difference between them is down to
        // that flag alone.
        var server = new Belnozo.Entities.TownLife.DoorsOpen(world, true, true);
        var game = new Belnozo.Entities.TownLife.DoorsOpen(world, true, false);
        // Column 120 lies past madeUpTo (100), where HalfMade answers air and IsLoaded is false.
        // The server's view must turn that into stone, while the game's view below must keep it as
        // air.
        if (server.GetBlock(120, 70, 0) != BlockType.Stone)
            return Say("    ground that has not been made is open air to the server's guards: one could walk into it and fall");
        if (server.GetBlock(10, 50, 0) != BlockType.Stone) return Say("    made ground is not read as itself");
        if (server.GetBlock(10, 70, 0) != BlockType.Air) return Say("    made air is not read as air");
        // Door blocks sit only at x 50 one above the top, so this is the one spot where
        // DoorsOpen's door-as-air reading is seen apart from the stone or air around it.
        if (server.GetBlock(50, 61, 0) != BlockType.Air) return Say("    a door stops the server's guards (it is air to them, as to a game's village without a desk)");
        return game.GetBlock(120, 70, 0) == BlockType.Air
            || Say("    a game's village walks a world with a wall where ground is not made: it never did");
    }

    /// <summary>
    /// A guards-only village of one building with a single guard post on a level floor; the
    /// maker of a fresh village and the post's feet.
    /// </summary>
    private static (Func<TownLife> Village, Vector3 PostFeet) OnePostVillage()
    {
        var building = new FreeBuilding();
        for (int x = 0; x < 5; x++)
            for (int z = 0; z < 5; z++)
                building.SetBlock(x, 0, z, "FLOOR");
        if (!building.PlaceGuard(7, 0, 2, "+X", out var refused))
            throw new InvalidOperationException($"a guard was refused: {refused}");
        var prefab = BuildingExport.ToStructure(building, "one_guard_check");
        var feature = new StructureFeature(
            new AuthoredPrefab(prefab, BuildStyle.ForBiome(Biome.Plains)),
            new LevelGround(60), 100, 100, 60, 0, 1);
        var site = new SettlementSite(100, 100, 60, 100, "Testholm", Biome.Plains,
            float.PositiveInfinity, null, null, null, 0);
        TownLife Make()
        {
            int made = 0;
            return TownLife.GuardsOnly(site, new[] { feature }, _ =>
                new Villager(Bystanders.Guard, "hall_guard", $"Guard {made++}", "Testholm",
                    (100, 100), Vector3.Zero, 0f));
        }
        var life = Make();
        life.UpdateGuards(0.01f, new FlatGround(60), new List<Villager>(), null);
        return (Make, life.PostOf(life.Guards.Single())!.Value);
    }

    /// <summary>
    /// A wall a block thick with a door in it stands between a one-post village's post and a
    /// wolf beyond it: the guard must go through the door and put the wolf down.
    /// </summary>
    private static bool TheGuardsGoThroughDoors()
    {
        var (village, post) = OnePostVillage();
        // The wall stands three voxels east of the post. The door spans the post's Z, one either
        // side, so the straight line to the wolf passes through the door and nowhere else.
        int wallX = (int)MathF.Floor(post.X) + 3, postZ = (int)MathF.Floor(post.Z);
        var world = new WalledGround(60, wallX, doorFrom: postZ - 1, doorTo: postZ + 1);
        var life = village();
        var guards = new List<Villager>();
        var wolf = new Mob(MobKind.Wolf,
            post + new Vector3(WorldScale.ToVoxels(5), 0, 0), 1, new Random(3));

        for (int i = 0; i < 1200 && wolf.IsAlive; i++)         // forty seconds
        {
            life.UpdateGuards(Frame, world, guards, new[] { wolf });
            foreach (var v in guards) v.Update(Frame, world, new Vector3(1_000_000, 0, 1_000_000));
        }
        return !wolf.IsAlive || Say($"    the wolf behind the wall still stands at {wolf.Health:F0}/{wolf.MaxHealth:F0}: the guard was stopped by a door that is a way through (the guard is at {guards.FirstOrDefault()?.Feet})");
    }

    /// <summary>
    /// A wolf stands past the edge of the made ground: the guard goes toward it but never
    /// walks into the ground that was not made, and never falls below its post.
    /// </summary>
    private static bool TheGuardsNeverFall()
    {
        var (village, post) = OnePostVillage();
        // The wolf stands at x 122.2, past the made edge at 117. The post needs at least six
        // voxels of made ground east of it, so the guard has room to be seen moving (far >= 1)
        // before it reaches the edge.
        if (post.X + 6 > 117) return Say($"    the post ({post.X:F1}) is too near the edge of the made ground ({117}) for the check");
        var world = new HalfMade(60, madeUpTo: 117);
        var life = village();
        var guards = new List<Villager>();
        var wolf = new Mob(MobKind.Wolf, new Vector3(122.2f, post.Y, post.Z), 1, new Random(3));
        float lowest = float.MaxValue, far = 0;
        for (int i = 0; i < 900; i++)
        {
            life.UpdateGuards(Frame, world, guards, new[] { wolf });
            foreach (var v in guards) v.Update(Frame, world, new Vector3(1_000_000, 0, 1_000_000));
            if (guards.Count > 0) { lowest = MathF.Min(lowest, guards[0].Feet.Y); far = MathF.Max(far, guards[0].Feet.X - post.X); }
        }
        if (guards.Count == 0) return Say("    the guard was never stood");
        if (far < 1) return Say($"    the guard never went toward the wolf at all ({far:F1} voxels)");
        // Half a voxel of slack under the post's feet allows for settling on the floor. Anything
        // lower means the guard went down into the column that was never made.
        return lowest >= post.Y - 0.5f
            || Say($"    the guard walked into ground that was not made and fell to {lowest:F1} (the post is at {post.Y:F1}): {far:F1} voxels east of the post at the furthest");
    }

    /// <summary>
    /// A standing village's hall guard on the seed, with the network side played by hand:
    /// wolves are announced, posed and sent away as the server's messages would be.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "belnozo_onlineguards_" + Guid.NewGuid());
        private readonly DrawnStruckSelfTest.Yard _yard = new DrawnStruckSelfTest.Yard(null);
        private readonly Dictionary<int, (Vector3 Feet, float Health)> _told = new Dictionary<int, (Vector3 Feet, float Health)>();
        private readonly ItemDatabase _items;
        private bool _wasSwinging;

        public readonly IVoxelSource World;
        public readonly TownLife Life;
        public readonly Villager Guard;
        public readonly Vector3 Post;
        public readonly Vector3 Outward;
        public readonly RemoteMobs Remote = new RemoteMobs();
        public readonly List<Villager> Live = new List<Villager>();
        public int Swings;
        public float Furthest;
        public double Clock = 1;

        public EntityManager Entities => _yard.Entities;

        private Rig(IVoxelSource world, TownLife life, Villager guard, Vector3 post)
        {
            World = world;
            Life = life;
            Guard = guard;
            Post = post;
            // Outward is the unit vector along the guard's facing in X and Z. Announce places
            // wolves along it, straight out from the post.
            Outward = new Vector3(MathF.Cos(guard.Facing), 0, MathF.Sin(guard.Facing));
            _items = new ItemDatabase(_scratch, true);
            // With PuppetsOnly set, the entity manager holds only the server's puppets. The
            // guard's only quarry is then a wolf fed in as a network message.
            Entities.PuppetsOnly = true;
            Live.Add(guard);
        }

        /// <summary>The first village of the seed with a hall, a well and a standing hall guard; null if none.</summary>
        public static Rig Make()
        {
            var terrain = new TerrainGenerator(Seed);
            var bystanders = new BystanderSelfTest.Generated(terrain);
            var spawner = new VillagerSpawner(terrain, new ItemDatabase(Path.GetTempPath(), true),
                new MobDatabase(Path.GetTempPath()),
                new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_no_types_" + Guid.NewGuid())));

            for (int cz = -7; cz <= 7; cz++)
                for (int cx = -7; cx <= 7; cx++)
                {
                    if (terrain.Settlements.In(cx, cz) is not { } site) continue;
                    var features = new List<WorldFeature>();
                    // Features are gathered at least 160 voxels around the site, so buildings at a
                    // small village's edge still count.
                    int reach = Math.Max(site.Radius, 160);
                    terrain.Features.Collect(new RectI(site.X - reach, site.Z - reach, site.X + reach, site.Z + reach), features);
                    var buildings = features.OfType<StructureFeature>().ToList();
                    // A hall and a well are both required. Villages without them are skipped, and
                    // the next settlement in the 15 by 15 square of chunks is tried.
                    if (Bystanders.HallOf(buildings) == null || !buildings.Any(b => b.Name == "well")) continue;

                    var life = spawner.LifeOf(site);
                    life.Update(0.01f, 0.5f, bystanders, new List<Villager>(), null);
                    var guard = life.HallGuard;
                    if (guard == null || life.PostOf(guard) is not { } post) continue;
                    return new Rig(bystanders, life, guard, post);
                }
            return null;
        }

        private void Feed(Action<NetDataWriter> write)
        {
            var writer = new NetDataWriter();
            write(writer);
            var reader = new NetDataReader(writer);
            // The first byte is the message kind. The reader is handed on positioned just after
            // it, the same as a packet coming off the network.
            Remote.Receive((Msg)reader.GetByte(), reader, Clock);
        }

        /// <summary>Announces a wolf <paramref name="metres"/> out from the post and <paramref name="side"/> to its side.</summary>
        public int Announce(int netId, float metres, float health = 38f, float side = 0f)
        {
            // The side offset uses (-Z, 0, X), Outward turned a quarter to the left. For example,
            // a facing of 0 gives Outward (1,0,0), and side then moves along +Z.
            Vector3 feet = Post + Outward * WorldScale.ToVoxels(metres)
                + new Vector3(-Outward.Z, 0, Outward.X) * WorldScale.ToVoxels(side);
            // What is in _told is re-sent as a pose every frame in Step. Gone removes the entry
            // before the message, so no pose follows a wolf's removal.
            _told[netId] = (feet, health);
            Feed(w =>
            {
                var appeared = new MobAppeared
                {
                    NetId = netId,
                    Design = "",
                    Species = 1,
                    Tier = 1,
                    Name = "Wolf",
                    HeightMetres = MobKind.Wolf.HeightMetres,
                    WidthMetres = MobKind.Wolf.WidthMetres,
                    Health = health,
                    MaxHealth = 38f,
                    Flags = MobFlags.None,
                    Outfit = Array.Empty<MobOutfit.Item>(),
                    Feet = feet,
                    Facing = 0f,
                };
                appeared.Write(w);
            });
            return netId;
        }

        public void Gone(int netId, bool died)
        {
            _told.Remove(netId);
            Feed(w => MobMessages.WriteGone(w, netId, died));
        }

        public Mob Puppet(int netId) => Entities.PuppetOf(netId);

        /// <summary>One frame: every announced wolf's pose, the puppets' sync, the village and its people.</summary>
        public void Step()
        {
            Clock += Frame;
            // Each pose goes out in its own MobPoses message, with a count of one. The puppet's
            // health is re-sent as the announced value, so a change on the client side would show
            // against it.
            foreach (var (netId, (feet, health)) in _told)
            {
                var pose = new MobPose { NetId = netId, Feet = feet, Facing = 0f, Health = health, Clip = "" };
                Feed(w =>
                {
                    w.Put((byte)MobMsg.Snapshot);
                    w.Put(1u);
                    w.Put((ushort)1);
                    pose.Write(w);
                });
            }
            // The order within a frame is poses, then sync into the manager, then the village
            // choosing targets from Entities.Mobs, then the villagers moving. A wolf announced
            // this frame can be chosen in this same frame.
            Remote.Sync(Entities, null, _items, Clock);
            Life.Update(Frame, 0.5f, World, Live, Entities.Mobs);
            foreach (var v in Live) v.Update(Frame, World, new Vector3(1_000_000, 0, 1_000_000));

            bool swinging = Guard.SwingProgress > 0;
            // Blows begun are counted on the rising edge of SwingProgress. Tests reset Swings to
            // zero to count afresh for a new wolf.
            if (swinging && !_wasSwinging) Swings++;
            _wasSwinging = swinging;
            Vector3 d = Guard.Feet - Post;
            // Furthest, like FromPost, is measured flat in X and Z, so the guard's height on
            // uneven ground does not count as distance from the post.
            Furthest = MathF.Max(Furthest, MathF.Sqrt(d.X * d.X + d.Z * d.Z));
        }

        public void Run(float seconds)
        {
            // With a 1/30 second frame, Run(0.5f) is 15 steps. The bound is a float comparison, so
            // a fractional number of seconds rounds up to a whole frame.
            for (int i = 0; i < seconds / Frame; i++)
                Step();
        }

        public bool RunUntil(Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds / Frame; i++)
            {
                Step();
                if (done()) return true;
            }
            return false;
        }

        /// <summary>The guard's flat distance from its post.</summary>
        public float FromPost()
        {
            Vector3 d = Guard.Feet - Post;
            return MathF.Sqrt(d.X * d.X + d.Z * d.Z);
        }

        public void Dispose()
        {
            _yard.Dispose();
            try
            {
                // Deleting the scratch directory is best effort. An IOException, for example when
                // a file is still held, is swallowed so Dispose never throws.
                if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Ground made up to <c>madeUpTo</c> on X (stone up to <c>top</c>, a door at x 50 just above
    /// it); past that nothing is loaded.
    /// </summary>
    private sealed class HalfMade : IVoxelSource
    {
        private readonly int top, madeUpTo;
        public HalfMade(int top, int madeUpTo) { this.top = top; this.madeUpTo = madeUpTo; }
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Past madeUpTo every block reads as air, with nothing below it. A body that walks in
            // here has no floor to land on, which is the fall TheGuardsNeverFall watches for.
            if (wx >= madeUpTo) return BlockType.Air;
            if (wx == 50 && wy == top + 1) return BlockType.Door;
            return wy > top ? BlockType.Air : BlockType.Stone;
        }
        public bool IsLoaded(int wx, int wy, int wz) => wx < madeUpTo;
    }

    /// <summary>
    /// A level floor with a block-thick wall six high at <c>wallX</c>, and a door four high in it
    /// from <c>doorFrom</c> to <c>doorTo</c> on Z.
    /// </summary>
    private sealed class WalledGround : IVoxelSource
    {
        private readonly int top, wallX, doorFrom, doorTo;
        public WalledGround(int top, int wallX, int doorFrom, int doorTo)
        { this.top = top; this.wallX = wallX; this.doorFrom = doorFrom; this.doorTo = doorTo; }
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy <= top) return BlockType.Stone;
            if (wx != wallX || wy > top + 6) return BlockType.Air;
            // Outside the door's Z span, or above four blocks over the floor, the wall is stone up
            // to six high. The door is therefore the only way through, and there is no gap above
            // it.
            if (wz < doorFrom || wz > doorTo || wy > top + 4) return BlockType.Stone;
            return BlockType.Door;
        }
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A level floor everywhere.</summary>
    private sealed class FlatGround : IVoxelSource
    {
        private readonly int top;
        public FlatGround(int top) => this.top = top;
        public BlockType GetBlock(int wx, int wy, int wz) => wy <= top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Natural terrain at one height everywhere, plains, no rivers.</summary>
    private sealed class LevelGround : ITerrainSampler
    {
        private readonly int height;
        public LevelGround(int height) => this.height = height;
        public int NaturalHeight(int wx, int wz) => height;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => 0;
    }
}
