/*
 * Checks that two one-handed micro blades swing as a pair: which set a pairing picks, the names
 * and landing blades in each pair table, how the one-handed chain dial shortens the pair's chain,
 * that a strike reaches the very blade that was joined, and that a real player walks the same
 * chain. Run passes each check through Check, which turns a pass, a failure or a throw into 0 or 1
 * for summing. Each check gathers its faults in a list for Report. The hand-written Tables hold
 * the expected blows apart from the game's own tables, so a drift in either shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The pairs' blows: two micro blades of one family swing the pair's set (the daggers' or the
/// axes'), for a player's joined pair and a creature's two hands alike; each blow of the pair's
/// table names the blade that lands it - the right, the left, or both on the finisher - and a
/// strike is made with that very half; the chain is the one-handed dial's, so four blows land five
/// strikes.
/// </summary>
public static class DualBlowSelfTest
{
    /// <summary>
    /// Each pair set's blows in chain order, with the blade that lands each one: right, left,
    /// right, then both, so the finisher at index 3 is the only two-strike blow.
    /// </summary>
    private static readonly (SwingSet Set, (string Name, BladeStrikes Strikes)[] Blows)[] Tables =
    [
        (SwingSet.DualDaggers, [("Quick Jab", BladeStrikes.Right), ("Off Jab", BladeStrikes.Left), ("Gut Stab", BladeStrikes.Right), ("Spinning Stab", BladeStrikes.Both)]),
        (SwingSet.DualAxes, [("Forehand Chop", BladeStrikes.Right), ("Off Chop", BladeStrikes.Left), ("Quick Hack", BladeStrikes.Right), ("Twin Split", BladeStrikes.Both)]),
    ];

    /// <summary>
    /// Returns the number of failed checks, so 0 means all passed; the checks run in order, and one
    /// failing or throwing never stops the rest.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        failed += Check("B1 the pair's set: two micro swords swing DualDaggers, two micro axes (or a mallet with a hatchet) DualAxes, for a joined pair and for a creature's two hands; a dagger with a hatchet, or a dagger with a full sword, swings the main hand's set", ThePairsSet);
        failed += Check("B2 the tables: Quick Jab, Off Jab, Gut Stab, Spinning Stab and Forehand Chop, Off Chop, Quick Hack, Twin Split - the right, the left, the right, then both blades - and a both-blade blow counts two strikes", TheTables);
        failed += Check("B3 the chain is the one-handed dial's: the shipped four blows land five strikes, and at a dial of 3 the pair walks opener, off blow, finisher", TheChain);
        failed += Check("B4 a strike is made with that very half: Blade(pair, Right) is the right blade and Blade(pair, Left) the left, the same objects that were joined; a lone blade has no left, and Both is no single blade", TheStrikingBlade);
        failed += Check("B5 the player's real chain with a pair of micro swords walks the pair's chain, each blow of the DualDaggers set", ThePlayersChain);
        Console.WriteLine(failed == 0 ? "All dual blow checks passed." : $"{failed} dual blow check(s) FAILED.");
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

    /// <summary>
    /// Prints at most 24 faults plus a count of the rest, and passes only on an empty list, so a
    /// check's verdict is simply whether anything was added.
    /// </summary>
    private static bool Report(List<string> bad)
    {
        foreach (var line in bad.Take(24)) Console.WriteLine("    " + line);
        if (bad.Count > 24) Console.WriteLine($"    ... and {bad.Count - 24} more");
        return bad.Count == 0;
    }

    /// <summary>
    /// A dagger here is an iron micro sword and a hatchet an iron micro axe, the same wording the
    /// check titles use.
    /// </summary>
    private static ItemDefinition Dagger() => MicroBladeFixture.Sword(ForgeMaterial.Iron);
    private static ItemDefinition Hatchet() => MicroBladeFixture.Axe(ForgeMaterial.Iron);

    /// <summary>
    /// Names the blow at each chain position and joins them with commas, so two walks compare as
    /// one string; for DualDaggers at a dial of 3 it reads "Quick Jab, Off Jab, Spinning Stab".
    /// </summary>
    private static string Chain(SwingSet set, CombatConfig tuning)
        => string.Join(", ", Enumerable.Range(0, SwingSets.ChainLength(set, tuning)).Select(p => SwingContact.BlowName(set, SwingSets.BlowAt(set, p, tuning))));

    private static bool ThePairsSet()
    {
        var bad = new List<string>();
        void Is(string what, SwingSet got, SwingSet wanted) { if (got != wanted) bad.Add($"{what} swings {got}, not {wanted}"); }
        Is("a joined pair of micro swords", SwingSets.Of(DualPairs.Make(Dagger(), Dagger())), SwingSet.DualDaggers);
        Is("a joined pair of micro axes", SwingSets.Of(DualPairs.Make(Hatchet(), Hatchet())), SwingSet.DualAxes);
        var mallet = MicroBladeFixture.Hammer(ForgeMaterial.Iron);
        // CanPair is asked first, so a refused mallet and hatchet is reported as such and the Make
        // after it is skipped.
        if (!DualPairs.CanPair(mallet, Hatchet())) bad.Add("a mallet does not pair with a hatchet");
        else Is("a joined mallet and hatchet", SwingSets.Of(DualPairs.Make(mallet, Hatchet())), SwingSet.DualAxes);
        // The two-argument Of stands for a creature's two hands, with nothing joined: like kinds
        // give the pair's set, and a mixed dagger and hatchet gives whatever the dagger alone
        // swings.
        Is("a creature's two micro swords", SwingSets.Of(Dagger(), Dagger()), SwingSet.DualDaggers);
        Is("a creature's two micro axes", SwingSets.Of(Hatchet(), Hatchet()), SwingSet.DualAxes);
        Is("a creature's dagger and hatchet", SwingSets.Of(Dagger(), Hatchet()), SwingSets.Of(Dagger()));
        var sword = MicroBladeFixture.Sword(8, ForgeMaterial.Iron);
        // With a full blade, only the main hand counts: a dagger leading gives Dagger, and an
        // 8-row sword leading gives the sword's own set.
        Is("a creature's dagger with an 8-row blade in the off hand", SwingSets.Of(Dagger(), sword), SwingSet.Dagger);
        Is("a creature's 8-row blade with a dagger in the off hand", SwingSets.Of(sword, Dagger()), SwingSets.Of(sword));
        if (DualPairs.CanPair(Dagger(), Hatchet())) bad.Add("a dagger pairs with a hatchet");
        // Both pair sets must report Dual and must not report BothHands, since each hand holds a
        // blade of its own.
        foreach (var set in new[] { SwingSet.DualDaggers, SwingSet.DualAxes })
            if (!SwingSets.Dual(set) || SwingSets.BothHands(set)) bad.Add($"{set} is not a pair, or is held as one weapon in both hands");
        return Report(bad);
    }

    private static bool TheTables()
    {
        var bad = new List<string>();
        foreach (var (set, blows) in Tables)
        {
            var table = SwingContact.Table(set);
            // A length mismatch skips the blow loop for that set, which would otherwise index past
            // the shorter table.
            if (table.Length != blows.Length) { bad.Add($"{set} has {table.Length} blows, not {blows.Length}"); continue; }
            for (var blow = 0; blow < blows.Length; blow++)
            {
                if (table[blow].Name != blows[blow].Name) bad.Add($"{set}.{blow + 1} is {table[blow].Name}, not {blows[blow].Name}");
                if (SwingSets.StrikesOf(set, blow) != blows[blow].Strikes) bad.Add($"{set}.{blow + 1} {table[blow].Name} is landed by {SwingSets.StrikesOf(set, blow)}, not {blows[blow].Strikes}");
                // A Both blow lands with each blade, so it counts 2 strikes; Right or Left counts
                // 1.
                var count = blows[blow].Strikes == BladeStrikes.Both ? 2 : 1;
                if (SwingSets.StrikeCount(set, blow) != count) bad.Add($"{set}.{blow + 1} {table[blow].Name} counts {SwingSets.StrikeCount(set, blow)} strikes, not {count}");
            }
        }
        return Report(bad);
    }

    private static bool TheChain()
    {
        var bad = new List<string>();
        var tuning = CombatTuning.Current;
        foreach (var (set, blows) in Tables)
        {
            // The expected length is the dial clamped to between 2 and the table's four blows: a
            // dial of 1 gives 2, a dial of 4 gives 4, and a dial of 9 still gives 4.
            if (SwingSets.ChainLength(set, tuning) != Math.Clamp(tuning.ComboBlowsOneHand, 2, blows.Length))
                bad.Add($"{set}'s chain is {SwingSets.ChainLength(set, tuning)} blows, not the one-handed dial's {tuning.ComboBlowsOneHand}");
            var four = DaggerSetSelfTest.With(c => c.ComboBlowsOneHand = 4);
            // Sums the strikes over four positions: right 1 + left 1 + right 1 + both 2 = 5.
            var strikes = Enumerable.Range(0, 4).Sum(p => SwingSets.StrikeCount(set, SwingSets.BlowAt(set, p, four)));
            if (strikes != 5) bad.Add($"{set}'s chain of four lands {strikes} strikes, not 5");
            var three = Chain(set, DaggerSetSelfTest.With(c => c.ComboBlowsOneHand = 3));
            // At three the chain drops the third blow, index 2, and keeps the opener, the off blow
            // and the finisher at index 3.
            var want = $"{blows[0].Name}, {blows[1].Name}, {blows[3].Name}";
            if (three != want) bad.Add($"{set} at a dial of 3 walks [{three}], not [{want}]");
        }
        return Report(bad);
    }

    private static bool TheStrikingBlade()
    {
        var bad = new List<string>();
        var (right, left) = (Dagger(), Dagger());
        var pair = DualPairs.Make(right, left);
        if (!ReferenceEquals(DualPairs.Blade(pair, BladeStrikes.Right), right)) bad.Add("the right strike is not made with the right blade that was joined");
        if (!ReferenceEquals(DualPairs.Blade(pair, BladeStrikes.Left), left)) bad.Add("the left strike is not made with the left blade that was joined");
        var (r, l) = DualPairs.Halves(pair);
        if (!ReferenceEquals(r, right) || !ReferenceEquals(l, left)) bad.Add("the pair's halves are not the blades that were joined");
        var lone = Dagger();
        if (!ReferenceEquals(DualPairs.Blade(lone, BladeStrikes.Right), lone)) bad.Add("a lone blade's right strike is not made with itself");
        if (DualPairs.Blade(lone, BladeStrikes.Left) is not null) bad.Add("a lone blade has a left blade");
        // Both names two blades, so Blade must throw ArgumentOutOfRangeException; a return adds a
        // fault, and any other exception leaves this method and is counted by Check.
        try { DualPairs.Blade(pair, BladeStrikes.Both); bad.Add("Both handed back a single blade"); }
        catch (ArgumentOutOfRangeException) { }
        return Report(bad);
    }

    private static bool ThePlayersChain()
    {
        var bad = new List<string>();
        var player = new Player { Position = new Vector3(0f, 101f, 0f) };
        var pair = DualPairs.Make(Dagger(), Dagger());
        // The pair goes into reserve slot 0 first so that EquipFromInventory can take it from the
        // inventory; if it never reaches the main hand, the walk below means nothing, so the check
        // returns early.
        player.Inventory.Place(Inventory.ReserveIndex(0), pair);
        player.EquipFromInventory(pair);
        if (!ReferenceEquals(player.Equipment.MainHand, pair)) return Report(["the pair could not be taken in hand"]);
        var walked = new List<string>();
        var length = SwingSets.ChainLength(SwingSet.DualDaggers, CombatTuning.Current);
        for (var position = 0; position < length; position++)
        {
            // TryAttack starts each blow; a blow that does not begin ends the walk, since the
            // later positions cannot be reached.
            if (!player.TryAttack()) { bad.Add($"blow {position + 1} did not begin"); break; }
            if (player.SwingSet != SwingSet.DualDaggers) bad.Add($"blow {position + 1} swings {player.SwingSet}");
            walked.Add(SwingContact.BlowName(player.SwingSet, player.SwingBlow));
            // Ticks at 60 steps a second until the swing ends, capped at 3 s so a swing that never
            // finishes cannot hang the run; the next TryAttack then starts the following blow.
            for (var t = 0f; player.IsSwinging && t < 3f; t += 1f / 60f) player.TickTimers(1f / 60f);
        }
        var want = Chain(SwingSet.DualDaggers, CombatTuning.Current);
        if (string.Join(", ", walked) != want) bad.Add($"the player walked [{string.Join(", ", walked)}], not [{want}]");
        return Report(bad);
    }
}
