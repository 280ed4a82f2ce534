using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>
/// One plain creature's blow on another lands for nothing, from whatever source, and draws no
/// aggro - a wolf's on a skeleton, a skeleton's on a boar.
/// </summary>
public static class MobInfightSelfTest
{
    /// <summary>
    /// Runs both checks and returns how many failed, so zero means every check passed.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check("wolves, skeletons and a boar crowded together, with the player a long way off, hunt nobody and hurt nobody: no creature has another wild creature as its quarry, and every one is as whole at the end as at the start",
            WildInfightCannotHappen);
        failures += Check("a blow of one plain creature on another lands for nothing, from whatever source - a wolf's on a skeleton, a skeleton's on a boar - and draws no aggro; and the creatures the rule leaves alone still fight: a summon's blow on a wolf, a wolf's on a cleared place's person, a defender's on a bandit, and one sent at its quarry",
            IsOneWildCreaturesBlowMeaningnless);
        return failures;
    }

    /// <summary>
    /// Wolves, skeletons and a boar stand a few blocks apart with the player far away; for 45
    /// simulated seconds none may hunt another creature or lose health, and afterwards none may
    /// have another creature as its quarry.
    /// </summary>
    private static bool WildInfightCannotHappen()
    {
        // World and entity state with wild spawns suppressed, and Update driven in place.
        var world = new World.VoxelWorld(gl: null, seed: 4242);
        string temp = System.IO.Path.GetTempPath();
        string itemsDir = System.IO.Path.Combine(temp, "belnozo_infight_" + Guid.NewGuid());
        var items = new Items.ItemDatabase(itemsDir, true);
        var entities = new EntityManager(world, items, seed: 7) { SuppressWildSpawns = true };
        var landing = world.FindSpawn();

        // The player a long way off, so only the infight rule stands between the creatures.
        var player = new Player
        {
            Position = landing + new Vector3(World.WorldScale.ToVoxels(60f), 0f, 0f),
        };

        // Wolves, skeletons and a boar in a loose row, close enough together to reach each other.
        var kinds = new MobKind[] { MobKind.Wolf, MobKind.Skeleton, MobKind.Wolf, MobKind.Skeleton, MobKind.Boar, MobKind.Wolf, MobKind.Skeleton };
        var mobs = new List<Mob>();
        for (int i = 0; i < kinds.Length; i++)
        {
            // Creatures sit 1.5 apart along x and alternate 0.8 either side in z, so the row for
            // seven spans 9 along x before the conversion to voxels.
            var at = landing + new Vector3(World.WorldScale.ToVoxels(1.5f * i), 0f,
                World.WorldScale.ToVoxels(i % 2 == 0 ? 0.8f : -0.8f));
            var mob = new Mob(kinds[i], at, tier: 1, new Random(100 + i));
            entities.AddMobForChecks(mob);
            mobs.Add(mob);
        }
        // Health is recorded per creature before any update, since wounds are judged against the
        // start and not the last frame.
        var healthAtStart = mobs.ToDictionary(m => m, m => m.Health);
        string violation = "";
        // Steps at a fixed 1/60 s for 45 simulated seconds, which is 2,700 updates, and stops
        // early at the first violation so the message names its first moment.
        for (float t = 0f; t < 45f && violation.Length == 0; t += 1f / 60f)
        {
            entities.Update(1f / 60f, player);
            foreach (var mob in mobs)
            {
                // No creature's quarry is another plain creature, at any moment.
                if (mob.Hunting is Mob quarry && violation.Length == 0)
                    violation = $"at {t:F1}s a {mob.Kind.Name} hunts a {quarry.Kind.Name} (Defends {quarry.Defends}, Settles {quarry.Settles}, Ally {quarry.Ally}; its own Besieges {mob.Besieges}, Ally {mob.Ally}, Defends {mob.Defends})";
                // The 0.01 margin keeps float noise from counting as a wound, and a dead creature
                // is left out of the health test.
                if (mob.IsAlive && mob.Health < healthAtStart[mob] - 0.01f && violation.Length == 0)
                    violation = $"at {t:F1}s a {mob.Kind.Name} is hurt: {mob.Health:F1} of {healthAtStart[mob]:F1} (last attacker {mob.LastAttacker?.GetType().Name})";
            }
        }
        // Only the first violation is kept; the indent lines it up under the check's own FAIL
        // line.
        if (violation.Length > 0) return Say("    " + violation);

        // And the quarry the world itself picks must be no wild victim either.
        foreach (var mob in mobs)
            if (entities.QuarryForChecks(mob, player) is Mob victim)
                return Say($"    a {mob.Kind.Name}'s quarry is a {victim.Kind.Name}");
        return true;
    }

    /// <summary>
    /// Turns a check into 0 or 1 for the running count; a thrown exception counts as a failure and
    /// its type and message are printed instead of escaping.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        try { ok = check(); }
        catch (Exception ex)
        {
            Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>Names the failure and returns false, for the checks that fail partway.</summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>A local mob at a fixed spot.</summary>
    internal static Mob LocalMob(MobKind kind, int seed, Func<Mob, Mob>? tweak = null)
        => new(kind, new Vector3(0f, 64f, 0f), 1, new Random(seed));

    /// <summary>One blow, and the health it cost.</summary>
    internal static float Strike(Mob striker, Mob victim)
    {
        // Health is read before and after one fixed 12-point blow, so a return of 0 means the blow
        // was made meaningless.
        float before = victim.Health;
        victim.ApplyDamage(12f, Vector3.Zero, striker);
        return before - victim.Health;
    }

    private static bool IsOneWildCreaturesBlowMeaningnless()
    {
        var wolf = LocalMob(MobKind.Wolf, 1);
        var skeleton = LocalMob(MobKind.Skeleton, 2);
        var boar = LocalMob(MobKind.Boar, 3);
        if (Strike(wolf, skeleton) > 0f || skeleton.LastAttacker != null)
            return Say("    a wolf's blow hurt (or angered) a skeleton");
        if (Strike(skeleton, boar) > 0f || boar.LastAttacker != null)
            return Say("    a skeleton's blow hurt (or angered) a boar");
        if (Strike(wolf, LocalMob(MobKind.Wolf, 4)) > 0f)
            return Say("    a wolf's blow hurt another wolf");

        // The rest of the infight still happens: a summon fights, a player's cleared place still
        // hurts what comes for it, and a defender's blow still reaches a bandit.
        if (Strike(new Mob(MobKind.Wolf, Vector3.Zero, 1, new Random(5)) { Ally = true }, LocalMob(MobKind.Wolf, 6)) <= 0f)
            return Say("    a summon's blow no longer hurts a wolf");
        var settled = new Mob(MobKind.Skeleton, Vector3.Zero, 1, new Random(7)) { Settles = true };
        // Settles and Defends each exempt a creature from the rule in both directions, so each is
        // struck by a wild wolf and also strikes one.
        if (Strike(wolf, settled) <= 0f) return Say("    a wolf's blow no longer hurts a cleared place's person");
        if (Strike(settled, LocalMob(MobKind.Wolf, 8)) <= 0f)
            return Say("    a cleared place's person no longer hurts what comes for the place");
        var defender = new Mob(MobKind.Skeleton, Vector3.Zero, 1, new Random(9)) { Defends = true };
        if (Strike(defender, LocalMob(MobKind.Wolf, 10)) <= 0f) return Say("    a story's defender no longer hurts a bandit");
        if (Strike(wolf, defender) <= 0f) return Say("    a creature's blow no longer hurts a story's defender");

        // And a creature a story sent at its quarry still fights it.
        var huntsman = LocalMob(MobKind.Wolf, 11);
        var quarry = LocalMob(MobKind.Skeleton, 12);
        // SentAt lets the huntsman hurt its quarry even though both are otherwise plain wild
        // creatures.
        huntsman.SentAt = quarry;
        // Short-circuits: Say runs, and prints, only when the blow did no damage.
        return Strike(huntsman, quarry) > 0f || Say("    a creature sent at its quarry by a story no longer hurts it");
    }
}
