/*
 * Four checks of the spear's swing set first read the SwingSets and SwingContact tables directly,
 * then walk a real Player through its chain. Each check gathers every mismatch in a list instead
 * of stopping at the first. Report prints up to 24 of them and passes only on an empty list. Chain
 * renders a chain as comma-separated blow names for a given CombatConfig. The shipped tuning and
 * dial variants built by DaggerSetSelfTest.With then compare as plain strings. Check counts a
 * false or throwing check as one failure and carries on, and Run returns the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The spear set: a spear is a Spear whatever its slot, held in both hands but not two-handed in
/// the sword's and axe's sense; its table is four thrusts, Quick Jab, Second Jab, Driving Thrust
/// and Impaling Lunge, of which the shipped chain walks Quick Jab, Second Jab and Impaling Lunge
/// (the same run a creature strikes); the chain's spread keeps its mean at 1; its air smash lands
/// furthest ahead of any set; and its charge is the spear's own.
/// </summary>
public static class SpearSetSelfTest
{
    /// <summary>
    /// The spear's full table in order, compared against the real table by joined names.
    /// </summary>
    private static readonly string[] Table = ["Quick Jab", "Second Jab", "Driving Thrust", "Impaling Lunge"];

    public static int Run()
    {
        var failed = 0;
        failed += Check("P1 classification: the stock spear, a spear on the back or the hip and a forged drawing typed Spear are the Spear set; it is held in both hands, is not TwoHanded, not an axe and not a pair, and charges the Spear move", Classification);
        failed += Check("P2 the table is four thrusts - Quick Jab, Second Jab, Driving Thrust, Impaling Lunge - all Stab, all the right hand's; the shipped chain walks Quick Jab, Second Jab, Impaling Lunge, and at a dial of 4 all four", TheTable);
        failed += Check("P3 the spread: the opener's tempo, damage and knock are 1, the mean tempo and damage are 1 at 3 and at 4 blows, and the spear's air smash strikes furthest ahead of every set", TheSpread);
        failed += Check("P4 the player's real chain: a stock spear held down walks the shipped chain, every blow a Stab of the Spear set, the finisher last", ThePlayersChain);
        Console.WriteLine(failed == 0 ? "All spear set checks passed." : $"{failed} spear set check(s) FAILED.");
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

    private static bool Report(List<string> bad)
    {
        // Output is capped at 24 lines. For example, 30 faults print 24 lines and then "... and 6
        // more".
        foreach (var line in bad.Take(24)) Console.WriteLine("    " + line);
        if (bad.Count > 24) Console.WriteLine($"    ... and {bad.Count - 24} more");
        return bad.Count == 0;
    }

    /// <summary>
    /// For each chain position from 0 to ChainLength-1, this looks up the blow index at that
    /// position and names it. A three-blow chain that skips table index 2 therefore reads "Quick
    /// Jab, Second Jab, Impaling Lunge".
    /// </summary>
    private static string Chain(CombatConfig tuning)
        => string.Join(", ", Enumerable.Range(0, SwingSets.ChainLength(SwingSet.Spear, tuning))
            .Select(p => SwingContact.BlowName(SwingSet.Spear, SwingSets.BlowAt(SwingSet.Spear, p, tuning))));

    private static bool Classification()
    {
        var bad = new List<string>();
        // Is records a mismatch instead of returning, so every way of reaching the set is tried in
        // one run.
        void Is(string what, SwingSet got) { if (got != SwingSet.Spear) bad.Add($"{what} is {got}, not Spear"); }
        Is("the stock spear", SwingSets.Of(ItemDefinition.NewWeapon(Archetype.Spear)));
        Is("OfStock(Spear)", SwingSets.OfStock(Archetype.Spear));
        Is("Of(Spear, Back)", SwingSets.Of(Archetype.Spear, SheathSlot.Back));
        Is("Of(Spear, Hip)", SwingSets.Of(Archetype.Spear, SheathSlot.Hip));
        // The drawing starts as an iron sword fixture and only its Archetype changes. Reading
        // Spear from it can therefore come only from that field.
        var drawing = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        drawing.Archetype = Archetype.Spear;
        Is("a forged drawing typed Spear", SwingSets.Of(drawing));
        if (!SwingSets.BothHands(SwingSet.Spear)) bad.Add("the spear is not held in both hands");
        // The spear must report both hands, yet none of TwoHanded, AxeFamily or Dual.
        if (SwingSets.TwoHanded(SwingSet.Spear) || SwingSets.AxeFamily(SwingSet.Spear) || SwingSets.Dual(SwingSet.Spear)) bad.Add("the spear reads as two-handed, an axe or a pair");
        if (Player.ChargeStyleOf(SwingSet.Spear) != ChargeStyle.Spear) bad.Add($"the spear charges {Player.ChargeStyleOf(SwingSet.Spear)}");
        return Report(bad);
    }

    private static bool TheTable()
    {
        var bad = new List<string>();
        var table = SwingContact.Table(SwingSet.Spear);
        var names = string.Join(", ", table.Select(b => b.Name));
        if (names != string.Join(", ", Table)) bad.Add($"the spear's table is [{names}], not [{string.Join(", ", Table)}]");
        // Every blow in the table is checked, not only those the shipped chain reaches. Each must
        // be a Stab struck by the right hand.
        for (var blow = 0; blow < table.Length; blow++)
        {
            if (SwingSets.ContactClass(SwingSet.Spear, blow) != SwingStyle.Stab) bad.Add($"{table[blow].Name} is a {SwingSets.ContactClass(SwingSet.Spear, blow)}, not a thrust");
            if (SwingSets.StrikesOf(SwingSet.Spear, blow) != BladeStrikes.Right) bad.Add($"{table[blow].Name} is struck by {SwingSets.StrikesOf(SwingSet.Spear, blow)}");
        }
        var shipped = Chain(CombatTuning.Current);
        if (shipped != "Quick Jab, Second Jab, Impaling Lunge") bad.Add($"the shipped chain is [{shipped}], not [Quick Jab, Second Jab, Impaling Lunge]");
        // Setting the two-hand combo dial to 4 must lengthen the spear's chain to the whole table,
        // so the spear's chain length reads that dial.
        var four = Chain(DaggerSetSelfTest.With(c => c.ComboBlowsTwoHand = 4));
        if (four != string.Join(", ", Table)) bad.Add($"at a dial of 4 the chain is [{four}]");
        return Report(bad);
    }

    private static bool TheSpread()
    {
        var bad = new List<string>();
        foreach (var blows in new[] { 3, 4 })
        {
            var tuning = DaggerSetSelfTest.With(c => c.ComboBlowsTwoHand = blows);
            var length = SwingSets.ChainLength(SwingSet.Spear, tuning);
            // The chain length is the smaller of the dial and the table size. With four blows in
            // the table, dials of 3 and 4 give 3 and 4.
            if (length != Math.Min(blows, SwingContact.BlowCount(SwingSet.Spear))) bad.Add($"the dial at {blows} gives a chain of {length}");
            // The opener's tempo and damage must equal 1 exactly; knock is allowed a 1e-6
            // tolerance.
            if (SwingSets.Tempo(SwingSet.Spear, 0, tuning) != 1f || SwingSets.Damage(SwingSet.Spear, 0, tuning) != 1f || MathF.Abs(SwingSets.Knock(SwingSet.Spear, 0, tuning) - 1f) > 1e-6f)
                bad.Add($"at {blows} the opener is not 1 across");
            // The means are taken over the positions the chain actually walks. A mean tempo of 1
            // means the chain takes as long as that many blows at the opener's pace.
            var tempo = Enumerable.Range(0, length).Average(p => SwingSets.Tempo(SwingSet.Spear, p, tuning));
            var damage = Enumerable.Range(0, length).Average(p => SwingSets.Damage(SwingSet.Spear, p, tuning));
            if (MathF.Abs(tempo - 1f) > 1e-4f || MathF.Abs(damage - 1f) > 1e-4f) bad.Add($"at {blows} the mean tempo is {tempo:0.0000} and damage {damage:0.0000}");
        }
        var spear = ItemDefinition.NewWeapon(Archetype.Spear);
        // The spear's reach is measured with its stock weapon. Every other set is measured with no
        // weapon, and each must land strictly short of the spear.
        var ahead = SwingSets.SmashStrikeAhead(SwingSet.Spear, spear);
        foreach (var set in Enum.GetValues<SwingSet>().Where(s => s != SwingSet.Spear))
            if (SwingSets.SmashStrikeAhead(set, null) >= ahead) bad.Add($"{set}'s smash lands {SwingSets.SmashStrikeAhead(set, null):0.0}x ahead, as far as the spear's {ahead:0.0}x");
        return Report(bad);
    }

    private static bool ThePlayersChain()
    {
        var bad = new List<string>();
        var player = new Player { Position = new Vector3(0f, 101f, 0f) };
        var spear = ItemDefinition.NewWeapon(Archetype.Spear);
        player.Inventory.Place(Inventory.ReserveIndex(0), spear);
        player.EquipFromInventory(spear);
        var length = SwingSets.ChainLength(SwingSet.Spear, CombatTuning.Current);
        var walked = new List<string>();
        for (var position = 0; position < length; position++)
        {
            // If a blow fails to begin, the later positions cannot be reached, so the walk stops
            // there.
            if (!player.TryAttack()) { bad.Add($"blow {position + 1} did not begin"); break; }
            walked.Add(SwingContact.BlowName(player.SwingSet, player.SwingBlow));
            if (player.SwingSet != SwingSet.Spear) bad.Add($"blow {position + 1} swings the {player.SwingSet} set");
            if (player.SwingStyle != SwingStyle.Stab) bad.Add($"blow {position + 1} is drawn as a {player.SwingStyle}");
            // Only the last position of the chain may report itself as the finisher.
            if (player.SwingIsFinisher != (position == length - 1)) bad.Add($"blow {position + 1} says finisher {player.SwingIsFinisher}");
            // The swing is ticked until it ends, capped at 3 s, so each TryAttack begins the
            // chain's next blow after the previous one is done.
            for (var t = 0f; player.IsSwinging && t < 3f; t += 1f / 60f) player.TickTimers(1f / 60f);
        }
        // The names the player actually walked must match Chain's string for the shipped tuning.
        // This ties the live chain to the table lookups.
        if (string.Join(", ", walked) != Chain(CombatTuning.Current)) bad.Add($"the player walked [{string.Join(", ", walked)}], not the chain [{Chain(CombatTuning.Current)}]");
        return Report(bad);
    }
}
