/*
 * Self-test checks for mob abilities, one private static bool per case: each one builds a small
 * fixture (a world and entity manager with wild spawns off, a player, a mob, or a bare status
 * ledger), drives it at sixty ticks a second, writes indented result lines to the console and
 * returns whether the case held. The fixtures pin positions and refill health every tick so that
 * only the behaviour under test changes what is read. Animation clips are fetched with
 * AnimationLibrary.TryGet, and a missing clip counts as a failure, so the library must be loaded
 * before those checks run, as DialledShackle does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class AbilitySelfTest
{
    /// <summary>
    /// Playing one - the brute's bite. A full-size brute with a sword stands on its spawn point
    /// and a player stands inside its reach of the body but past its reach of the centre, so a
    /// swing can only come from the body rule. Over thirty seconds the mob has to wind up, the
    /// frame it is drawn with has to say SWING with the sword in its fist, and the arm with the
    /// grip on it has to move off its rest.
    /// </summary>
    private static bool Playing()
    {
        var world = new VoxelWorld(null, 4242);
        // A fresh directory named with a new GUID gives each run its own item store, so one run
        // cannot read what another left.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_bite_" + Guid.NewGuid()), true);
        // With wild spawns suppressed, the only mobs present are the ones the check places itself.
        var em = new EntityManager(world, items, seed: 7) { SuppressWildSpawns = true };

        var library = new MobDatabase(Paths.Mobs);
        library.Load();
        var brute = library.Find("brute");
        if (brute is null) { Console.WriteLine("    the shipped brute is not in the library"); return false; }

        // The shipped brute is taken at a size multiplier of two before its kind is built, so
        // reach and body come from the enlarged blueprint.
        var blueprint = new MobStatOverride { SizeMultiplier = 2f }.Apply(brute);
        var kin = MobKind.FromBlueprint(blueprint, MobSpecies.Brute);
        // The grip is required because the arm pose compared later is looked up by its arm order.
        if (MobArms.WeaponGrip(blueprint) is not { } grip)
        { Console.WriteLine("    the shipped brute has no grip - no arm joint with a hand marked on it - so nothing could swing"); return false; }

        var spawn = new Vector3(200f, 512f + 100f, 200f);
        var mob = em.SpawnAt(kin, spawn, 2, true);
        mob.Outfit = new Equipment();
        mob.Outfit.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
        // Every special attack is listed on the mob, so the check is run with the brute's whole
        // kit in place.
        foreach (var special in Enum.GetValues<MobSpecialAttack>()) mob.Abilities.Add(special.ToString());

        float reach = kin.AttackRange * CombatTuning.Current.MobAttackRangeScale;
        var player = new Player { Position = spawn };
        // dy is the vertical gap between the mob's centre and the point the player is targeted by,
        // read while the player still stands on the spawn.
        float dy = mob.Position.Y - ((ICombatTarget)player).Position.Y;
        // Horizontal distance at which a point at that height sits exactly one reach from the
        // centre, clamped to zero when dy exceeds the reach. With reach 5 and dy 3 it is 4; the
        // stand is then (4 + 5) / 2 = 4.5 out, about 5.41 from the centre, past the reach.
        float halfAcross = MathF.Sqrt(MathF.Max(0f, reach * reach - dy * dy));
        // Near enough to the body to be inside its reach, far enough from its centre to be past
        // it - the only distance that shows which rule a swing was made by.
        var stand = spawn + new Vector3((halfAcross + reach) * 0.5f, 0f, 0f);
        player.Position = stand;
        var feet = ((ICombatTarget)player).Position;
        // ReachTo measures to the mob's body rather than its centre; the two checks below guard
        // the fixture itself, not the mob.
        float by = mob.ReachTo(feet);
        float byCentre = Vector3.Distance(mob.Position, feet);
        if (by > reach)
        {
            Console.WriteLine($"    the player stands {by:0.##} voxels from the body, past the {reach:0.##} reach - " +
                              $"the fixture is out of reach by the rule it means to prove");
            return false;
        }
        if (byCentre <= reach)
        {
            Console.WriteLine($"    the player stands {byCentre:0.##} voxels from the centre, inside the {reach:0.##} " +
                              $"reach - the fixture cannot tell the body rule from the centre rule");
            return false;
        }

        int started = 0, swept = 0, armed = 0, armMoved = 0;
        bool wasWinding = false;
        // Thirty seconds at sixty ticks a second.
        const float Dt = 1f / 60f;
        // 1800 ticks at one sixtieth of a second each.
        for (int tick = 0; tick < 1800; tick++)
        {
            // Feet and player are put back and the player refilled before every update, so the
            // distances checked above hold on every tick and the player never dies.
            mob.PlaceFeet(spawn);
            player.Position = stand;
            player.Heal(player.MaxHealth);
            em.Update(Dt, player);

            bool winding = mob.State == MobState.Windup;
            // Only the tick a windup begins is counted, so one long windup is one bite.
            if (winding && !wasWinding) started++;
            wasWinding = winding;

            // Frame and arm are sampled only while the mob is winding up.
            if (!winding) continue;
            // The frame this is judged by is the one the mob is drawn with.
            var frame = SceneRenderer.CreatureFrameOf(mob, default(CreatureOverlay), 0f, null);
            if (frame.State.Swinging) swept++;
            if (frame.State.Held == Archetype.Sword) armed++;

            // The arm with the grip on it, swinging and at its rest.
            float off = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip,
                frame.State, null).Swing;
            float rest = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip,
                frame.State with { Swinging = false }, null).Swing;
            if (Math.Abs(off - rest) > 0.01f) armMoved++;
        }

        // Fewer than three windups in thirty seconds fails the bite outright, before anything
        // about the frames is read.
        if (started < 3)
        {
            Console.WriteLine($"    in thirty seconds a long stride off its skin the brute wound up {started} time(s) - " +
                              $"it is not biting");
            return false;
        }
        if (swept == 0)
        {
            Console.WriteLine($"    the brute wound up {started} times and the frame it is drawn with never said SWING");
            return false;
        }
        if (armed == 0)
        {
            Console.WriteLine($"    the frame it is drawn with never held the sword - the swing would be empty-handed");
            return false;
        }
        if (armMoved == 0)
        {
            Console.WriteLine($"    the frame said SWING and the arm with the grip on it never moved off its rest");
            return false;
        }

        Console.WriteLine($"    {started} bites in thirty seconds from {by:0.##} voxels off the body ({byCentre:0.##} from " +
                          $"the centre, past the {reach:0.##} reach); {swept} frames drawn as a swing, " +
                          $"the sword in the fist, the arm off its rest on {armMoved} of them");
        return true;
    }

    /// <summary>
    /// The dial table: moves that deal damage offer a damage dial, holds do not, moves that leave
    /// something behind say for how long, slows have a speed dial, room sweepers a radius, and
    /// every move but the enrage a cooldown.
    /// </summary>
    private static bool DialTable()
    {
        var faults = new List<string>();
        // Each of these eight moves must offer a damage dial.
        foreach (var move in new[] { MobSpecialAttack.Charge, MobSpecialAttack.BoulderHeave, MobSpecialAttack.VenomSpit,
                     MobSpecialAttack.Leap, MobSpecialAttack.Whirlwind, MobSpecialAttack.GroundSlam,
                     MobSpecialAttack.Fissure, MobSpecialAttack.Shriek })
            if (!Uses(move, AbilityDial.Damage)) faults.Add($"{move} deals damage and has no damage dial");

        // The holds must not offer one.
        foreach (var move in new[] { MobSpecialAttack.Shackle, MobSpecialAttack.Chains })
            if (Uses(move, AbilityDial.Damage)) faults.Add($"{move} is a hold and offers a damage dial");

        foreach (var move in new[] { MobSpecialAttack.Shackle, MobSpecialAttack.Chains, MobSpecialAttack.Shriek,
                     MobSpecialAttack.GroundSlam, MobSpecialAttack.Fissure, MobSpecialAttack.SummonKin })
            if (!Uses(move, AbilityDial.Duration)) faults.Add($"{move} leaves something behind and cannot say for how long");

        foreach (var move in new[] { MobSpecialAttack.Shackle, MobSpecialAttack.Shriek, MobSpecialAttack.Chains })
            if (!Uses(move, AbilityDial.Speed)) faults.Add($"{move} slows and has no speed dial");

        if (!Uses(MobSpecialAttack.Shackle, AbilityDial.Radius) || !Uses(MobSpecialAttack.Shriek, AbilityDial.Radius))
            faults.Add("a move that sweeps the room cannot say how far");

        // Every move in the full list except Enrage needs a cooldown dial.
        foreach (var move in MobSpecialAttacks.All)
            if (move != MobSpecialAttack.Enrage && !Uses(move, AbilityDial.Cooldown))
                faults.Add($"{move} has no cooldown dial");

        // Fails when every move's dial set equals the Shriek's, which would mean the table does
        // not vary by move.
        if (MobSpecialAttacks.All.All(m => MobSpecialAttacks.DialsOf(m) == MobSpecialAttacks.DialsOf(MobSpecialAttack.Shriek)))
            faults.Add("every move offers exactly the same dials");

        // DialsOf returns a set of flags; PopCount counts the set bits of each, and the sum over
        // all moves must reach 20.
        if (MobSpecialAttacks.All.Sum(m => BitOperations.PopCount((uint)MobSpecialAttacks.DialsOf(m))) < 20)
            faults.Add("the table hands out almost no dials at all");

        if (faults.Count > 0)
        {
            // At most six faults are printed, though any fault fails the check.
            foreach (var fault in faults.Take(6)) Console.WriteLine("    " + fault);
            return false;
        }

        Console.WriteLine($"    {MobSpecialAttacks.All.Length} moves: shackle takes {MobSpecialAttacks.DialsOf(MobSpecialAttack.Shackle)}, " +
                          $"boulder heave takes {MobSpecialAttacks.DialsOf(MobSpecialAttack.BoulderHeave)}");
        return true;
    }

    /// <summary>
    /// A shackle dialled out past the move's own radius has to catch a player the undialled one
    /// cannot, and hold for the dialled time at the dialled pace; undialled, it holds for the
    /// tuning's own time at the tuning's own slow.
    /// </summary>
    private static bool DialledShackle()
    {
        var sounds = new SoundBank(Paths.Sfx);
        // Loads the clips, with the sound bank's Has passed in as the test for which sounds exist;
        // the clip checks after this one rely on this load.
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), sounds.Has);
        CombatConfig tuning = CombatTuning.Current;

        // Four metres past the tuning's own shackle radius, in voxels.
        float beyond = WorldScale.ToVoxels(tuning.ShackleRadiusMetres) + WorldScale.ToVoxels(4f);
        // Undialled, a shackle must catch nothing at that distance; otherwise catching there would
        // not show the dialled radius at work.
        if (ShackleTier(null, beyond) != 0f)
        {
            Console.WriteLine($"    the move's own shackle already reaches {beyond:0.#} voxels, so the fixture proves nothing");
            return false;
        }

        float dialled = ShackleTier(new AbilityTuning { Duration = 30f, Speed = 0.7f, Radius = 20f }, beyond);
        if (dialled <= 0f)
        {
            Console.WriteLine("    a shackle dialled out to twenty metres still caught nobody at twelve");
            return false;
        }
        // The tier packs whole seconds in the thousands and the slow in the remainder: 30 s at 0.7
        // reads 30000.7, floored to 30 s, leaving 0.7 taken.
        float heldFor = MathF.Floor(dialled / 1000f);
        float took = dialled - heldFor * 1000f;
        if (MathF.Abs(heldFor - 30f) > 0.01f || MathF.Abs(took - 0.7f) > 0.01f)
        {
            Console.WriteLine($"    dialled to 30 s at 70% it held for {heldFor:0.##} s and took {took:0.##}");
            return false;
        }

        // Half the tuning's radius is inside the undialled reach, so this reading must carry the
        // tuning's own seconds and slow.
        float plain = ShackleTier(null, WorldScale.ToVoxels(tuning.ShackleRadiusMetres) * 0.5f);
        float plainFor = MathF.Floor(plain / 1000f);
        float plainTook = plain - plainFor * 1000f;
        if (MathF.Abs(plainFor - tuning.ShackleSeconds) > 0.01f || MathF.Abs(plainTook - tuning.ShackleSlow) > 0.01f)
        {
            Console.WriteLine($"    undialled it held for {plainFor:0.##} s at {plainTook:0.##} rather than the move's " +
                              $"{tuning.ShackleSeconds:0.##} at {tuning.ShackleSlow:0.##}");
            return false;
        }

        Console.WriteLine($"    dialled: caught at {beyond:0.#} voxels, held {heldFor:0} s, took {took * 100f:0}% of the pace; " +
                          $"undialled: {plainFor:0} s at {plainTook * 100f:0}%");
        return true;
    }

    /// <summary>The shackle and the shriek clips, each case run both ways.</summary>
    private static bool ClipCases()
    {
        ShackleTimingParams probe = default;
        probe.shackle = AnimationLibrary.TryGet("shackle");
        // The shriek is fetched only when the shackle was found; either one missing fails the
        // check.
        if (probe.shackle is not null) probe.shriek = AnimationLibrary.TryGet("shriek");
        if (probe.shackle is null || probe.shriek is null)
        {
            Console.WriteLine("    the shackle or the shriek clip is not in the library");
            return false;
        }

        probe.lines = new List<string>();
        // The non-short-circuit & runs both cases even when the first fails, so every line from
        // both is printed.
        bool ok = Resolve(true, ref probe) & Resolve(false, ref probe);
        foreach (var line in probe.lines) Console.WriteLine("    " + line);
        return ok;
    }

    /// <summary>
    /// A dialled shackle holds a player at half pace with a chain drawn; killing its caster
    /// takes the chain and its slow the next tick, while a separate slow on the player runs on
    /// to its own twelve seconds.
    /// </summary>
    private static bool ChainSlowOnDeath()
    {
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_chainslow_" + Guid.NewGuid()), true);
        var em = new EntityManager(world, items, seed: 7) { SuppressWildSpawns = true };

        var caster = new Mob(MobKind.Wolf, new Vector3(0f, 120f, 0f), 1, new Random(5));
        // The boss tuning under "Shackle" sets the hold to half pace for eight seconds.
        caster.BossTuning["Shackle"] = new AbilityTuning { Damage = 1f, Duration = 8f, Speed = 0.5f };
        em.AddMobForChecks(caster);

        // The player stands four metres from the caster along X.
        var stand = new Vector3(WorldScale.ToVoxels(4f), 120f, 0f);
        var player = new Player { Position = stand };
        var clip = AnimationLibrary.TryGet("shackle");
        if (clip is null)
        {
            Console.WriteLine("    the shackle clip is not in the library");
            return false;
        }

        // A separate slow of 0.2 for 12 s, which on its own leaves the player at 0.8 of walking
        // pace.
        player.AddStatus(StatusKind.Slowed, 0.2f, 12f);
        caster.Animation.Start(clip, player);

        float landed = -1f, killedAt = -1f, holding = -1f;
        int chainsHeld = 0;
        var after = new List<(float T, float Pace, int Chains)>();
        const float Dt = 1f / 60f;
        // 840 ticks is fourteen seconds, running past the 12 s slow.
        for (int tick = 0; tick < 840; tick++)
        {
            float t = tick * Dt;
            em.Update(Dt, player);
            player.TickTimers(Dt);
            // Pace as a fraction of walking speed, so 1 is unslowed.
            float pace = player.PaceNow(false) / Player.WalkSpeedVoxels;
            // Below 0.79 is lower than the 0.8 the separate slow allows, so only the shackle can
            // produce it.
            if (landed < 0f && pace < 0.79f) landed = t;

            if (killedAt >= 0f)
                after.Add((t, pace, em.Chains.Count));
            else if (landed >= 0f && t >= landed + 2f)
            {
                holding = pace;
                chainsHeld = em.Chains.Count;
                // Four times maximum health is dealt so the caster dies on this hit.
                caster.ApplyDamage(caster.MaxHealth * 4f, Vector3.Zero, null);
                killedAt = t;
            }

            // Position and health are reset after the update and timers, ready for the next tick.
            player.Position = stand;
            player.Heal(player.MaxHealth);
        }

        // Holding must read 0.5, the shackle's own pace, not 0.5 combined with the 0.2 slow; a
        // chain must have been drawn and the caster must be dead.
        if (killedAt < 0f || MathF.Abs(holding - 0.5f) > 0.001f || chainsHeld == 0 || caster.IsAlive)
        {
            Console.WriteLine($"    FLOOR: the shackle landed at {landed:0.00} s, holding at {holding:0.00} with {chainsHeld} chain(s) " +
                              "drawn when its caster was killed - nothing was held to let go of");
            return false;
        }

        // Ticks within 0.1 s of the twelve-second mark are skipped, so when the slow ends inside
        // that window it cannot fail the reading.
        var before = after.Where(a => a.T < 11.9f).ToList();
        var later = after.Where(a => a.T > 12.1f).ToList();
        if (before.Count == 0 || later.Count == 0)
        {
            Console.WriteLine($"    FLOOR: the caster died at {killedAt:0.00} s, leaving nothing of the weapon's twelve seconds to read");
            return false;
        }

        // Before twelve seconds the pace must be 0.8 with no chain; after it, full pace.
        var wrong = before.Where(a => MathF.Abs(a.Pace - 0.8f) > 0.001f || a.Chains != 0)
                          .Concat(later.Where(a => MathF.Abs(a.Pace - 1f) > 0.001f))
                          .ToList();
        if (wrong.Count > 0)
        {
            var first = wrong[0];
            Console.WriteLine($"    the caster died at {killedAt:0.00} s; at {first.T:0.00} s the pace read {first.Pace:0.00} with " +
                              $"{first.Chains} chain(s) drawn - the weapon's 0.80 was due until 12 s, then 1.00, and no chain");
            return false;
        }

        Console.WriteLine($"    held at half pace with a chain drawn; the caster killed at {killedAt:0.00} s took the chain and its slow " +
                          "the next tick, and the weapon's fifth ran on to its own 12 s");
        return true;
    }

    /// <summary>
    /// Two burns on one player: the hot one shows on the strip first and the faint one after it,
    /// and together they take twelve health. Forty blows of the same slow keep one entry.
    /// </summary>
    private static bool BurnStacking()
    {
        var player = new Player();
        float start = player.Health;
        if (start < 30f)
        {
            Console.WriteLine($"    FLOOR: a fresh player has {start:0.#} health - too little to read a burn off");
            return false;
        }

        // A 4-per-second burn for 2 s and a 1-per-second burn for 6 s.
        player.AddStatus(StatusKind.Burning, 4f, 2f);
        player.AddStatus(StatusKind.Burning, 1f, 6f);
        var atOne = Array.Empty<(StatusKind, float, float, float)>();
        var atThree = Array.Empty<(StatusKind, float, float, float)>();
        // 420 ticks is seven seconds, past the longer burn's end.
        for (int tick = 0; tick < 420; tick++)
        {
            player.TickTimers(1f / 60f);
            // Tick 60 is one second in, tick 180 three seconds.
            if (tick == 60) atOne = player.Statuses.ToArray();
            if (tick == 180) atThree = player.Statuses.ToArray();
        }

        float taken = start - player.Health;
        // Each snapshot must hold exactly one entry: at 1 s the hot burn with at most about a
        // second left, at 3 s the faint one with 3 s of its 6 left.
        bool strip = atOne is [(StatusKind.Burning, var hotLeft, _, 4f)] && hotLeft < 1.01f
                     && atThree is [(StatusKind.Burning, var faintLeft, _, 1f)] && MathF.Abs(faintLeft - 3f) < 0.05f;
        // Twelve health is two seconds of the hot burn (8) plus the faint burn's remaining four
        // seconds (4).
        if (MathF.Abs(taken - 12f) > 0.1f || !strip)
        {
            Console.WriteLine($"    two burns took {taken:0.##} health (12 due); the strip read " +
                              $"{string.Join(", ", atOne.Select(r => $"{r.Item1} {r.Item4} for {r.Item2:0.00}"))} at 1 s and " +
                              $"{string.Join(", ", atThree.Select(r => $"{r.Item1} {r.Item4} for {r.Item2:0.00}"))} at 3 s");
            return false;
        }

        var ledger = new StatusLedger();
        for (int blow = 0; blow < 40; blow++)
        {
            // Forty identical 0.35 slows, 0.4 s apart, each lasting 3 s, so each lands while
            // earlier ones are still running.
            ledger.Add(StatusKind.Slowed, 0.35f, 3f, null);
            ledger.Tick(0.4f);
        }
        // The ledger must hold one entry whose strongest slow is still 0.35.
        if (ledger.Count != 1 || MathF.Abs(ledger.Strongest(StatusKind.Slowed) - 0.35f) > 0.0001f)
        {
            Console.WriteLine($"    forty blows of the same slow left {ledger.Count} entries at {ledger.Strongest(StatusKind.Slowed):0.00}");
            return false;
        }

        Console.WriteLine($"    a 4/s burn for 2 s over a 1/s burn for 6 s took {taken:0.##} health, the strip showing the hot one " +
                          "and then the faint one; forty blows of one slow keep one entry");
        return true;
    }

    /// <summary>The shriek's wail, read at three settings against the wail's own green.</summary>
    private static bool WailCases()
    {
        var probe = new ShriekCheck();
        probe.shriek = AnimationLibrary.TryGet("shriek");
        if (probe.shriek is null)
        {
            Console.WriteLine("    the shriek clip is not in the library");
            return false;
        }

        // The wail's green is normalised so colours can be compared by direction rather than
        // brightness.
        probe.green = Vector3.Normalize(EntityManager.WailGreen);
        probe.lines = new List<string>();
        // Three settings, all run even if one fails so each writes its lines.
        bool ok = probe.Run(0f, false) & probe.Run(12f, false) & probe.Run(0f, true);
        foreach (var line in probe.lines) Console.WriteLine("    " + line);
        return ok;
    }

    /// <summary>
    /// Folds a particle's position into a running sum.
    /// </summary>
    private static Vector3 SumPositions(Vector3 sum, FxParticle particle) => sum + particle.Position;

    /// <summary>
    /// Tick span to seconds at sixty ticks a second: ticks 10 to 16 give 0.1 s.
    /// </summary>
    private static float TicksToSeconds(int from, int to) => (to - from) * (1f / 60f);

    /// <summary>
    /// A gap counts as off when it lies outside 0.08 ± 0.025, that is below about 0.055 or above
    /// about 0.105.
    /// </summary>
    private static bool GapIsOff(float gap) => MathF.Abs(gap - 0.08f) > 0.025000002f;

    private static string ThreePlaces(float value) => $"{value:0.###}";

    /// <summary>
    /// Largest of the sample's fifth, sixth and seventh values.
    /// </summary>
    private static float Peak((int, float, float, float, float, float, float) sample)
        => MathF.Max(sample.Item5, MathF.Max(sample.Item6, sample.Item7));

    /// <summary>
    /// True when the second sample's second value exceeds the first's.
    /// </summary>
    private static bool Rises(((int, float, float, float, float, float, float) First,
                               (int, float, float, float, float, float, float) Second) pair)
        => pair.Second.Item2 > pair.First.Item2;

    /// <summary>Every skill a shipped boss teaches has to be an ability the skills screen knows.</summary>
    private static bool BossTeachings()
    {
        // Skill names are compared ignoring case.
        var known = SkillsScreen.Abilities().ToHashSet(StringComparer.OrdinalIgnoreCase);
        int teaching = 0;
        foreach (var dungeon in DungeonLibrary.Dungeons.All)
            foreach (var boss in dungeon.Bosses)
            {
                // Bosses with no skill, null or empty, are skipped and not counted.
                if (boss.Teaches is not { Length: > 0 } skill) continue;
                teaching++;
                // The first unknown skill fails the check; later bosses are not examined.
                if (!known.Contains(skill))
                {
                    Console.WriteLine($"    {dungeon.Id}'s boss teaches '{skill}', which is not an ability");
                    return false;
                }
            }

        // Zero teaching bosses still passes.
        Console.WriteLine(teaching == 0
            ? "    no shipped boss teaches anything yet, which is a Gamemaker's choice to make"
            : $"    {teaching} boss(es) teach an ability, every one of them real");
        return true;
    }
}
