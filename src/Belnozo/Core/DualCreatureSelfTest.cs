using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Creatures with a blade in each hand: a creature holding two micro blades of one family in its
/// main and off hands swings the pair's chain - Quick Jab, Off Jab, Spinning Stab for two daggers,
/// Forehand Chop, Off Chop, Twin Split for two hatchets (or a hatchet and a mallet) - and its cue
/// carries the pair's set; a mixed pair, a micro blade beside an empty hand, or two full swords
/// swing the main hand's own chain.
/// </summary>
public static class DualCreatureSelfTest
{
    private const float Tick = 1f / 60f;

    public static int Run()
    {
        var failed = 0;
        failed += Check("K1 a creature with two micro swords swings DualDaggers - Quick Jab, Off Jab, Spinning Stab - and its cue carries the pair's set and its run", TwoDaggers);
        failed += Check("K2 a creature with two micro axes, or a hatchet and a mallet, swings DualAxes - Forehand Chop, Off Chop, Twin Split", TwoHatchets);
        failed += Check("K3 no pair, no pair's chain: a dagger with a hatchet and a dagger beside an empty hand swing the dagger's Jab, Cross Jab, Lunge; two stock swords swing the main hand's set", NoPair);
        Console.WriteLine(failed == 0 ? "All dual creature checks passed." : $"{failed} dual creature check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // A check that throws counts as one failure and the run goes on to the next.
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    private static bool Fail(string why)
    {
        Console.WriteLine($"    {why}");
        return false;
    }

    /// <summary>A skeleton holding <paramref name="weapon"/> in its main hand and <paramref name="offHand"/> in the other.</summary>
    private static Mob Armed(ItemDefinition? weapon, ItemDefinition? offHand)
    {
        var mob = new Mob(MobKind.Skeleton, new Vector3(200.5f, 64f, 200.5f), 1, new Random(1));
        if (weapon != null)
        {
            mob.Outfit = new Equipment();
            mob.Outfit.Equip(weapon);
        }
        mob.OffHand = offHand;
        return mob;
    }

    /// <summary>
    /// The creature's run of three blows, each begun and swung to its landing through the blow the
    /// story drives: the set and blow each one began in, and its cue.
    /// </summary>
    private static List<(SwingSet Set, int Blow, SwingCue Cue)> RunOf(Mob mob)
    {
        var run = new List<(SwingSet, int, SwingCue)>();
        for (var blow = 0; blow < 3; blow++)
        {
            mob.BeginScriptedSwing();
            run.Add((mob.SwingSet, mob.SwingBlow, mob.BlowCue));
            for (var t = 0f; t < 10f && !mob.SwingScripted(Tick); t += Tick) { }
        }
        return run;
    }

    private static string Names(IEnumerable<(SwingSet Set, int Blow, SwingCue Cue)> run)
        => string.Join(", ", run.Select(r => SwingContact.BlowName(r.Set, r.Blow)));

    private static bool Walks(string what, Mob mob, SwingSet set, string names)
    {
        var run = RunOf(mob);
        if (run.Any(r => r.Set != set)) return Fail($"{what} swings {string.Join(", ", run.Select(r => r.Set).Distinct())}, not {set}");
        if (Names(run) != names) return Fail($"{what} walks [{Names(run)}], not [{names}]");
        if (run.Any(r => r.Cue.Set != set || r.Cue.Blow != r.Blow)) return Fail($"{what}'s cue does not carry the blow it swings");
        return true;
    }

    private static bool Under(Func<bool> body)
    {
        // The run is the three-blow breather's whatever the shipped dial says; put back after.
        var tuning = DaggerSetSelfTest.With(c => c.MobBlowsBeforeBreather = 3);
        var previous = CombatTuning.Swap(tuning);
        try { return body(); }
        finally { CombatTuning.Swap(previous); }
    }

    private static bool TwoDaggers() => Under(() =>
    {
        var mob = Armed(MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Copper));
        if (!Walks("a creature with two micro swords", mob, SwingSet.DualDaggers, "Quick Jab, Off Jab, Spinning Stab")) return false;
        var length = Mob.RunLength(SwingSet.DualDaggers, CombatTuning.Current);
        return Armed(MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Iron)) is var again
            && RunOf(again) is var run && run.All(r => r.Cue.ChainLength == length)
            || Fail($"the pair's cue does not carry the run of {length}");
    });

    private static bool TwoHatchets() => Under(() =>
        Walks("a creature with two micro axes", Armed(MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Copper)), SwingSet.DualAxes, "Forehand Chop, Off Chop, Twin Split")
        && Walks("a creature with a hatchet and a mallet", Armed(MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Hammer(ForgeMaterial.Iron)), SwingSet.DualAxes, "Forehand Chop, Off Chop, Twin Split"));

    private static bool NoPair() => Under(() =>
    {
        var stock = SwingSets.Of(ItemDefinition.NewWeapon(Archetype.Sword));
        var run = Mob.RunLength(stock, CombatTuning.Current);
        var stockNames = string.Join(", ", Enumerable.Range(0, 3).Select(p => SwingContact.BlowName(stock, SwingSets.BlowAt(stock, p, run))));
        return Walks("a creature with a dagger and a hatchet", Armed(MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Iron)), SwingSet.Dagger, "Jab, Cross Jab, Lunge")
            && Walks("a creature with a dagger and an empty hand", Armed(MicroBladeFixture.Sword(ForgeMaterial.Iron), null), SwingSet.Dagger, "Jab, Cross Jab, Lunge")
            && Walks("a creature with two stock swords", Armed(ItemDefinition.NewWeapon(Archetype.Sword), ItemDefinition.NewWeapon(Archetype.Sword)), stock, stockNames);
    });
}
