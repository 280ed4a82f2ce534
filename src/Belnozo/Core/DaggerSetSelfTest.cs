/*
 * Runs six groups of checks on the dagger swing set and prints a pass or FAIL line for each group,
 * then a total, returning how many groups failed. Each group gathers readable problems into a
 * list, which Report prints and turns into a pass when the list is empty. Check catches any
 * exception, so a group that throws counts as one failure and the remaining groups still run.
 * Groups that need other dials build a copy of CombatTuning.Current with With and install it
 * through Under, which puts the previous tuning back afterwards, so each group starts and ends on
 * the shipped dials. Some groups also read source files with their comments stripped, load the
 * shipped item database, or drive real swings in DrawnStruckSelfTest yards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static class DaggerSetSelfTest
{
    /// <summary>
    /// Adds up each group's 0 or 1, so the return value counts failed groups (0 to 6), not
    /// individual problems; a group with thirty problems still adds only 1.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        // Each label is only printed; whether the group passes comes from its delegate alone.
        failed += Check("G1 classification: a sword whose blade is STRICTLY under daggerBladeFraction is a Dagger, Archetype.Dagger is one whatever its length, an axe, a staff and a spear never, ranged first; the dial is live; every switch is exhaustive; SwingSets measures nothing", G1Classification);
        failed += Check("G2 the chain is Jab, Cross Jab, Gut Stab, Lunge - four thrusts, the opener D = M = K = 1, mean D = mean M = 1 at 4, 3 and 2 blows; a creature's run is Jab, Cross Jab, Lunge; the forged dagger's real chain is printed", G2Chain);
        failed += Check("G3 small and quick: twist and turn within 0.32 and 0.28, the stance law steps at x0.55 on the first three blows and in full on the Lunge, the Lunge holds longest, no set has a quicker blow", G3SmallAndQuick);
        failed += Check("G4 the real hit test: a dummy dead ahead is struck once by each blow inside its window, one at 1.2 rad never, one 0.20 m past the reach by the Lunge and not the Jab, and the real chain walks the four blows", G4HitTest);
        failed += Check("G5 the two micro dials: each moves only its own family, both are live in the classification, the pairing and the forge's words, and neither is a constant in code", G5Dials);
        failed += Check("G6 the pose sheet draws the dagger: --weapon micro-sword and micro-axe are the shared fixtures (the sword swinging the dagger set, the axe the one-handed axe's), the combo is Jab, Cross Jab, Gut Stab, Lunge, and --style resolves a name in the held weapon's set first (the micro sword's Lunge is the dagger's, a sword's the sword's)", G6PoseSheet);
        // The summary line is printed in addition to the per-group lines that Check has already
        // written.
        Console.WriteLine(failed == 0 ? "All dagger set checks passed." : $"{failed} dagger set check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// Turns one group into 0 for a pass or 1 for a failure, always printing exactly one line for
    /// it.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // Any exception, including one from a source file that cannot be found or an item database
        // that fails to load, is caught here rather than ending the run.
        try { passed = check(); }
        catch (Exception exception)
        {
            // On a throw, the group's partly filled problem list is never printed; only the
            // exception type and message are shown.
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints at most the first 24 problems, indented, and passes only when the list is empty. For
    /// example, 30 problems print 24 lines followed by "... and 6 more".
    /// </summary>
    private static bool Report(List<string> bad)
    {
        foreach (var line in bad.Take(24)) Console.WriteLine("    " + line);
        if (bad.Count > 24) Console.WriteLine($"    ... and {bad.Count - 24} more");
        return bad.Count == 0;
    }

    /// <summary>
    /// A JSON round trip yields a separate CombatConfig, so the change edits the copy and never
    /// CombatTuning.Current. The copy takes effect only once it is passed to Under or handed
    /// directly to a call that takes a tuning.
    /// </summary>
    internal static CombatConfig With(Action<CombatConfig> change)
    {
        var tuning = System.Text.Json.JsonSerializer.Deserialize<CombatConfig>(
            System.Text.Json.JsonSerializer.Serialize(CombatTuning.Current))!;
        change(tuning);
        return tuning;
    }

    /// <summary>
    /// Copies the current tuning and moves only the two micro dials: the sword's blade fraction and
    /// the axe's length fraction.
    /// </summary>
    internal static CombatConfig WithMicroLines(float sword, float axe) => With(c =>
    {
        c.DaggerBladeFraction = sword;
        c.HatchetLengthFraction = axe;
    });

    /// <summary>
    /// Swap installs the given tuning and hands back the one it replaced. The finally restores that
    /// tuning even when the body throws, so a failing check cannot leave moved dials behind for
    /// later groups. The body must return a value, which is why the dial checks below return 0.
    /// </summary>
    private static T Under<T>(CombatConfig tuning, Func<T> body)
    {
        var previous = CombatTuning.Swap(tuning);
        try { return body(); }
        finally { CombatTuning.Swap(previous); }
    }

    /// <summary>
    /// Formats a blow as the set, a dot, the 1-based blow number and the blow's name. For example,
    /// the dagger's blow index 3 becomes "Dagger.4 Lunge".
    /// </summary>
    private static string Name(SwingSet set, int blow)
        => $"{set}.{blow + 1} {SwingContact.BlowName(set, blow)}";

    private static string Strip(string source)
        => Regex.Replace(Regex.Replace(source.Replace("\r\n", "\n"), @"/\*.*?\*/", "", RegexOptions.Singleline), @"//[^\n]*", "");

    private static string SourceRoot()
    {
        // The source checks read the real files: walk up from the binary to the folder holding
        // Belnozo.slnx, or fall back to a path relative to the working directory.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) return Path.Combine(dir.FullName, "src", "Belnozo");
        return Path.Combine(".", "src", "Belnozo");
    }

    // A drawing typed any archetype.
    private static ItemDefinition Wearing(ItemDefinition item, Archetype archetype)
    {
        // Changes the archetype of the item passed in and returns that same instance. Each caller
        // therefore passes a freshly built fixture, so a retyped drawing never leaks into another
        // check.
        item.Archetype = archetype;
        return item;
    }

    // G1
    private static bool G1Classification()
    {
        // Collects every mismatch; the group passes only if none are found, including those added
        // from inside the dial closures.
        var bad = new List<string>();

        // Records a mismatch only; it never stops the group, so one run reports every wrong
        // classification.
        void Is(string what, SwingSet got, SwingSet wanted) { if (got != wanted) bad.Add($"{what} is {got}, not {wanted}"); }

        // The forged micro sword: a 4-row blade.
        var forged = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // At the shipped dial of 0.20, a 4-row blade is 4 of 22 rows, about 0.18. That is under
        // the line, so the forged micro sword is a Dagger.
        Is("the forged micro sword (a 4-row blade)", SwingSets.Of(forged), SwingSet.Dagger);
        var wooden = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        // The wooden fixture has the same 4-row blade as the iron one, so material alone must not
        // move the classification.
        Is("the Gamemaker's wooden dagger (rows 0-9, a 4-row blade over a 6-row handle)", SwingSets.Of(wooden), SwingSet.Dagger);
        // A 1-row blade (1/22, about 0.05) is a Dagger, while 5 rows (5/22, about 0.23) and 6 rows
        // are over 0.20 and stay Sword1H.
        Is("a sword with a 1-row blade", SwingSets.Of(MicroBladeFixture.Sword(1, ForgeMaterial.Iron)), SwingSet.Dagger);
        Is("a sword with a 5-row blade", SwingSets.Of(MicroBladeFixture.Sword(5, ForgeMaterial.Iron)), SwingSet.Sword1H);
        Is("a sword with a 6-row blade", SwingSets.Of(MicroBladeFixture.Sword(6, ForgeMaterial.Iron)), SwingSet.Sword1H);
        // A sword with no blade rows is Sword1H even though 0/22 is under the dial, so an empty
        // blade never counts as micro.
        Is("a sword with no blade at all (a handle)", SwingSets.Of(MicroBladeFixture.Sword(0, ForgeMaterial.Iron)), SwingSet.Sword1H);

        // The archetype decides: a Dagger is a dagger whatever its length.
        var dagger = ItemDefinition.NewWeapon(Archetype.Dagger);
        // The Dagger archetype gives the Dagger set through every entry point: a drawing, a stock
        // archetype, and the (archetype, slot) overload with either slot.
        Is("the stock Dagger", SwingSets.Of(dagger), SwingSet.Dagger);
        Is("OfStock(Dagger)", SwingSets.OfStock(Archetype.Dagger), SwingSet.Dagger);
        Is("Of(Dagger, Hip)", SwingSets.Of(Archetype.Dagger, SheathSlot.Hip), SwingSet.Dagger);
        Is("Of(Dagger, Back): the archetype comes before the slot", SwingSets.Of(Archetype.Dagger, SheathSlot.Back), SwingSet.Dagger);
        // A 12-row blade is about 0.55 of its grid, far over the dial, but the archetype still
        // decides.
        var longDagger = Wearing(MicroBladeFixture.Sword(12, ForgeMaterial.Iron), Archetype.Dagger);
        Is($"a forged sword typed Dagger with a 12-row blade ({Sheaths.LengthFraction(longDagger):0.000} of its grid)", SwingSets.Of(longDagger), SwingSet.Dagger);
        var backDagger = Wearing(MicroBladeFixture.Sword(16, ForgeMaterial.Iron), Archetype.Dagger);
        // Confirms the 16-row blade really rides the back, so that the next check tests a
        // back-carried dagger and not a hip one.
        if (Sheaths.SlotFor(backDagger) != SheathSlot.Back) bad.Add($"the premise is wrong: a 16-row blade rides {Sheaths.SlotFor(backDagger)}, not the back");
        Is("a forged sword typed Dagger that rides the BACK (a 16-row blade): one hand, still a dagger", SwingSets.Of(backDagger), SwingSet.Dagger);
        // The (archetype, slot) overload has no drawing to measure, so a Sword there stays
        // Sword1H.
        Is("Of(Sword, Hip) - the (archetype, slot) overload sees no drawing", SwingSets.Of(Archetype.Sword, SheathSlot.Hip), SwingSet.Sword1H);

        // The axe byte keeps its shape: a micro axe joins Axe1H, a long one Axe2H.
        Is("a micro axe (4 rows end to end)", SwingSets.Of(MicroBladeFixture.Axe(ForgeMaterial.Iron)), SwingSet.Axe1H);
        // A micro hammer joins the one-handed axe set just as a micro axe does, not the dagger's.
        Is("a micro hammer", SwingSets.Of(MicroBladeFixture.Hammer(ForgeMaterial.Iron)), SwingSet.Axe1H);
        // Length is what separates the axe sets: the long haft goes to Axe2H, while the 12-row
        // haft under a 6-row head stays Axe1H.
        Is("a long-hafted axe (an 18-row haft under a 2-row head)", SwingSets.Of(MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron)), SwingSet.Axe2H);
        Is("a normal axe (a 12-row haft, a 6-row head)", SwingSets.Of(MicroBladeFixture.HaftedAxe(12, 6, ForgeMaterial.Iron)), SwingSet.Axe1H);

        // Staff, spear, bow and musket: never the micro line, however little blade they carry.
        Is("the stock Staff", SwingSets.Of(ItemDefinition.NewWeapon(Archetype.Staff)), SwingSets.OfStock(Archetype.Staff));
        // Neither stock staff nor stock spear may classify as a Dagger, whatever set they do map
        // to.
        if (SwingSets.OfStock(Archetype.Staff) == SwingSet.Dagger || SwingSets.OfStock(Archetype.Spear) == SwingSet.Dagger) bad.Add("a stock staff or spear is a Dagger");
        // A micro blade typed Staff falls to Sword1H and one typed Spear to Spear, so only
        // sword-typed drawings reach the micro line.
        Is("a micro-bladed drawing typed Staff", SwingSets.Of(Wearing(MicroBladeFixture.Sword(ForgeMaterial.Iron), Archetype.Staff)), SwingSet.Sword1H);
        Is("a micro-bladed drawing typed Spear (the archetype decides: the spear set, not a dagger and not a sword)", SwingSets.Of(Wearing(MicroBladeFixture.Sword(ForgeMaterial.Iron), Archetype.Spear)), SwingSet.Spear);
        // The bow and the musket fight in the steel hand's set, whatever their blade or slot.
        Is("the stock Bow", SwingSets.Of(ItemDefinition.NewWeapon(Archetype.Bow)), SwingSet.Sword1H);
        Is("the stock Musket", SwingSets.Of(ItemDefinition.NewWeapon(Archetype.Musket)), SwingSet.Sword1H);
        Is("a micro-bladed drawing typed Bow", SwingSets.Of(Wearing(MicroBladeFixture.Sword(ForgeMaterial.Iron), Archetype.Bow)), SwingSet.Sword1H);
        Is("a micro-bladed drawing typed Musket", SwingSets.Of(Wearing(MicroBladeFixture.Sword(ForgeMaterial.Iron), Archetype.Musket)), SwingSet.Sword1H);
        Is("Of(Bow, Back)", SwingSets.Of(Archetype.Bow, SheathSlot.Back), SwingSet.Sword1H);

        // A meal in hand, and nothing in a hand, fight in the steel hand's slip - the sword's set.
        Is("the bare hand", SwingSets.Of((ItemDefinition?)null), SwingSet.Sword1H);
        var meal = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // Recategorising the micro sword as Food keeps its drawing but takes it out of the weapon
        // classification, so it falls to Sword1H.
        meal.Category = ItemCategory.Food;
        Is("a meal wearing the micro sword's drawing", SwingSets.Of(meal), SwingSet.Sword1H);
        // A null archetype also falls to Sword1H.
        Is("no archetype", SwingSets.OfStock(null), SwingSet.Sword1H);

        // The dagger is a one-handed set with the one-handed sword's air smash.
        var microSword = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // The Dagger set must be neither two-handed nor part of the axe family.
        if (SwingSets.TwoHanded(SwingSet.Dagger) || SwingSets.AxeFamily(SwingSet.Dagger))
            bad.Add("the Dagger set is two-handed or an axe set");
        // A micro sword rides the hip and carries one-handed like a sword.
        if (Sheaths.SlotFor(microSword) != SheathSlot.Hip) bad.Add($"the micro sword rides {Sheaths.SlotFor(microSword)}, not the hip");
        if (CharacterRig.RestStyleFor(microSword) != CharacterRig.RestStyleFor(Archetype.Sword))
            bad.Add($"the micro sword's carry is {CharacterRig.RestStyleFor(microSword)}, the one-handed sword's is {CharacterRig.RestStyleFor(Archetype.Sword)}");
        // The dagger has no air smash of its own; its smash keys must equal Sword1H's.
        if (SwingContact.SmashKeys(SwingSet.Dagger) != SwingContact.SmashKeys(SwingSet.Sword1H))
            bad.Add("the dagger's air smash is not the one-handed sword's");

        // The dials are live, through SwingSets.
        Under(WithMicroLines(0.18181819f, 0.20f), Check20);
        // At 0.25, 5/22 (about 0.23) is under the line and 6/22 (about 0.27) is over. Moving the
        // dial therefore moves the classification.
        Under(WithMicroLines(0.25f, 0.20f), Check25);
        // At 0.15 even the 4-row blade (about 0.18) is over the line, yet the stock Dagger stays a
        // Dagger because its archetype decides.
        Under(WithMicroLines(0.15f, 0.20f), Check15);
        // OfStock follows the dial, and comes back with it.
        var before = SwingSets.OfStock(Archetype.Sword);
        var afterOneTouch = Under(WithMicroLines(0.99f, 0.2f), () => SwingSets.OfStock(Archetype.Sword));
        var restored = SwingSets.OfStock(Archetype.Sword);
        if (afterOneTouch != SwingSet.Dagger) bad.Add($"with the dial at 0.99 the stock sword's set is {afterOneTouch}, not Dagger: OfStock did not follow the dial");
        if (before != restored) bad.Add($"the stock sword's set was {before}, and {restored} once the dial was put back");
        // Nothing is hardcoded per set: an unknown set throws at every lookup the loop asks.
        var unknown = (SwingSet)200;
        foreach (var (what, act) in new (string, Action)[]
        {
            ("SwingContact.Table", () => SwingContact.Table(unknown)),
            ("SwingContact.SmashKeys", () => SwingContact.SmashKeys(unknown)),
            ("SwingSets.ChainLength", () => SwingSets.ChainLength(unknown, CombatTuning.Current)),
            ("SwingSets.Tempo", () => SwingSets.Tempo(unknown, 1, CombatTuning.Current)),
        })
        {
            // Each lookup must throw ArgumentOutOfRangeException. Any other exception type is not
            // caught here; it escapes to Check and fails the whole group.
            try { act(); bad.Add(what + " of an unknown set did not throw: it would hand it another set's blows"); }
            catch (ArgumentOutOfRangeException) { }
        }

        // And SwingSets.cs measures nothing and holds no micro line of its own.
        var swingSets = Strip(File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "SwingSets.cs")));
        if (!swingSets.Contains("DualPairs.MicroFamily(")) bad.Add("SwingSets.cs does not ask DualPairs.MicroFamily what a dagger is");
        // The look-arounds keep the match off digits, letters and dots on either side. "0.2", ".2"
        // and "0.25f" match, but "10.2" does not, because the match can start neither at its "0"
        // (preceded by "1") nor at its dot (preceded by "0").
        if (Regex.IsMatch(swingSets, @"(?<![\w.])0?\.2\d*f?(?![\w.])")) bad.Add("SwingSets.cs carries a 0.2 literal of its own: the micro line is a dial");
        if (swingSets.Contains("BladeFraction(") || swingSets.Contains("LengthFraction(") || swingSets.Contains("SpanFraction("))
            bad.Add("SwingSets.cs measures a weapon itself");

        // Report runs before the local functions below; C# allows local functions to be declared
        // after the return.
        return Report(bad);

        // The dial helpers return 0 only because Under needs a result type; their findings go into
        // the shared list.
        int Check20()
        {
            Is("a 4-row blade at exactly 4/22 (strict)", SwingSets.Of(MicroBladeFixture.Sword(ForgeMaterial.Iron)), SwingSet.Sword1H);
            Is("a 3-row blade at 4/22", SwingSets.Of(MicroBladeFixture.Sword(3, ForgeMaterial.Iron)), SwingSet.Dagger);
            return 0;
        }

        int Check25()
        {
            Is("a 5-row blade at the dial 0.25 (the dial is live)", SwingSets.Of(MicroBladeFixture.Sword(5, ForgeMaterial.Iron)), SwingSet.Dagger);
            Is("a 6-row blade at the dial 0.25", SwingSets.Of(MicroBladeFixture.Sword(6, ForgeMaterial.Iron)), SwingSet.Sword1H);
            return 0;
        }

        int Check15()
        {
            Is("the 4-row blade at the dial 0.15", SwingSets.Of(MicroBladeFixture.Sword(ForgeMaterial.Iron)), SwingSet.Sword1H);
            Is("the stock Dagger at the dial 0.15 (the archetype is what it is)", SwingSets.Of(dagger), SwingSet.Dagger);
            return 0;
        }
    }

    // G2
    private static bool G2Chain()
    {
        // The shipped tuning is used unless a case builds its own copy with With.
        var bad = new List<string>();
        var shipped = CombatTuning.Current;
        var set = SwingSet.Dagger;
        string[] names = { "Jab", "Cross Jab", "Gut Stab", "Lunge" };

        // Four blows on the table, every one a thrust.
        if (SwingContact.BlowCount(set) != 4) bad.Add($"the dagger's table has {SwingContact.BlowCount(set)} blows, not 4");
        // Math.Min keeps the loop inside the names array even if the table's count is wrong; the
        // count check above has already reported that.
        for (var blow = 0; blow < Math.Min(4, SwingContact.BlowCount(set)); blow++)
        {
            if (SwingContact.BlowName(set, blow) != names[blow]) bad.Add($"blow {blow + 1} is {SwingContact.BlowName(set, blow)}, not {names[blow]}");
            if (SwingSets.ContactClass(set, blow) != SwingStyle.Stab) bad.Add($"{Name(set, blow)} is {SwingSets.ContactClass(set, blow)}, not Stab");
            var contact = SwingContact.ContactOf(set, blow, shipped);
            // Each blow must touch as a depth thrust, with a cone exactly as wide as
            // StabContactHalfArc, the one-handed dial, not scaled up or down.
            if (contact.Kind != ContactKind.Depth) bad.Add($"{Name(set, blow)} touches as {contact.Kind}, not a Thrust");
            if (MathF.Abs(contact.HalfArc - shipped.StabContactHalfArc) > 1e-6f)
                bad.Add($"{Name(set, blow)}'s cone is {contact.HalfArc:0.000}, the one-handed dial's is {shipped.StabContactHalfArc:0.000} (x1)");
        }

        // Only the Lunge carries an authored S key.
        var table = SwingContact.Table(set);
        // HasAuthoredS must be true at the last index and false everywhere else, so the flag marks
        // the Lunge alone.
        for (var i = 0; i < table.Length; i++)
            if (table[i].HasAuthoredS != (i == table.Length - 1)) bad.Add($"{Name(set, i)}: HasAuthoredS is {table[i].HasAuthoredS}");

        // The chain walks the set's own table at every length the dial allows.
        if (SwingSets.ChainLength(set, shipped) != 4) bad.Add($"the shipped dagger chain is {SwingSets.ChainLength(set, shipped)} blows, not 4");
        // Each chain length has its own blow order: 3 blows drop the Gut Stab (index 2), and 2
        // keep only the Jab and the Lunge.
        foreach (var (length, order) in new[] { (4, new[] { 0, 1, 2, 3 }), (3, new[] { 0, 1, 3 }), (2, new[] { 0, 3 }) })
        {
            var tuning = With(c => c.ComboBlowsDagger = length);
            if (SwingSets.ChainLength(set, tuning) != length) bad.Add($"comboBlowsDagger {length} gives a chain of {SwingSets.ChainLength(set, tuning)}");
            // Walks two laps, so the wrap is checked too. For example, at length 3, position 4
            // must give order[4 % 3] = order[1], the Cross Jab.
            for (var position = 0; position < length * 2; position++)
            {
                var blow = SwingSets.BlowAt(set, position, tuning);
                if (blow != order[position % length]) bad.Add($"the dagger at {length}: position {position} is blow {blow + 1}, not {order[position % length] + 1}");
            }
            // The means are checked twice: once with the tuning's own tempo and damage arrays, and
            // once with the arrays of a fresh CombatConfig. This way both the file's values and
            // the defaults in code keep the rules.
            foreach (var probe in new[] { tuning, With(c => { c.ComboBlowsDagger = length; c.DaggerTempo = new CombatConfig().DaggerTempo; c.DaggerDamage = new CombatConfig().DaggerDamage; }) })
            {
                float dSum = 0, mSum = 0;
                for (var position = 0; position < length; position++)
                {
                    var d = SwingSets.Tempo(set, position, probe);
                    var m = SwingSets.Damage(set, position, probe);
                    var k = SwingSets.Knock(set, position, probe);
                    // D, M and K are tempo, damage and knock per chain position; any value of zero
                    // or below is reported.
                    if (d <= 0 || m <= 0 || k <= 0) bad.Add($"the dagger at {length}: blow {position + 1} has D {d} M {m} K {k}");
                    // The opener must be exactly 1 on all three, so the first blow of any chain
                    // equals a plain swing.
                    if (position == 0) { if (d != 1 || m != 1 || k != 1) bad.Add($"the dagger at {length}: the opener is D {d} M {m} K {k}, not 1 / 1 / 1"); }
                    dSum += d; mSum += m;
                }
                // The means must stay within 0.005 of 1. At length 2, for example, an opener of 1
                // forces the Lunge's D to lie between 0.99 and 1.01.
                if (MathF.Abs(dSum / length - 1) > 0.005f) bad.Add($"the dagger at {length}: mean D is {dSum / length:0.0000}, not 1");
                if (MathF.Abs(mSum / length - 1) > 0.005f) bad.Add($"the dagger at {length}: mean M is {mSum / length:0.0000}, not 1");
            }
        }
        // ComboBlowsDagger is clamped to the range 2 to 4. Neither dial reaches the other set: the
        // one-handed dial does not shorten the dagger, and the dagger dial does not shorten
        // Sword1H.
        if (SwingSets.ChainLength(set, With(c => c.ComboBlowsDagger = 9)) != 4) bad.Add("comboBlowsDagger 9 is not clamped to 4");
        if (SwingSets.ChainLength(set, With(c => c.ComboBlowsDagger = 0)) != 2) bad.Add("comboBlowsDagger 0 is not clamped to 2");
        if (SwingSets.ChainLength(set, With(c => c.ComboBlowsOneHand = 2)) != 4) bad.Add("comboBlowsOneHand shortens the dagger's chain");
        if (SwingSets.ChainLength(SwingSet.Sword1H, With(c => c.ComboBlowsDagger = 2)) != 4) bad.Add("comboBlowsDagger shortens the one-handed sword's chain");

        // A creature's run: Jab, Cross Jab, Lunge - never the Gut Stab.
        var run = Mob.RunLength(set, shipped);
        var walk = string.Join(", ", Enumerable.Range(0, run).Select(i => SwingContact.BlowName(set, SwingSets.BlowAt(set, Mob.RunPosition(i, run, shipped.MobBlowsBeforeBreather), run))));
        if (run != 3 || walk != "Jab, Cross Jab, Lunge") bad.Add($"a creature's run of the dagger is {run} blows: {walk}, not Jab, Cross Jab, Lunge");
        // Repeats the run check through real fighters, a person and a designed creature, each
        // holding the micro sword and asked for 12 windups.
        foreach (var (who, kind) in new[] { ("a person", CreatureBlowSelfTest.PersonKind(2f)), ("a designed creature", CreatureBlowSelfTest.CreatureKind(1.9f, 2f)) })
        {
            var wind = CreatureBlowSelfTest.Windups(new CreatureBlowSelfTest.Fighter(kind, MicroBladeFixture.Sword(ForgeMaterial.Iron), 1.0f / 60, 0.4f, 1, 64, null), 12, 14400);
            var wound = string.Join(", ", wind.Select(w => SwingContact.BlowName(w.Set, w.Blow)));
            // Twelve windups are four laps of the three-blow run.
            var wanted = string.Join(", ", Enumerable.Repeat("Jab, Cross Jab, Lunge", 4));
            // The count is checked first, so the order and style checks compare only full lists.
            if (wind.Count < 12) bad.Add($"{who} with a micro sword wound up only {wind.Count} of 12 blows");
            else if (wind.Any(w => w.Set != SwingSet.Dagger) || wound != wanted) bad.Add($"{who} with a micro sword walked: {wound}; wanted {wanted}");
            else if (wind.Any(w => w.Style != SwingStyle.Stab)) bad.Add($"{who} with a micro sword: a blow's mirrored style is not Stab");
        }

        // The chain's timing, printed at the shipped dial for the forged micro sword and the stock dagger:
        // the mean D stays within 1.00 - 1.10 and the mean M at 1.
        foreach (var (who, probe) in new[] { ("the forged micro sword", MicroBladeFixture.Sword(ForgeMaterial.Iron)), ("the stock dagger", ItemDefinition.NewWeapon(Archetype.Dagger)) })
        {
            // The opener's real length comes from the weapon's attack speed. Each later span is
            // that length scaled by the blow's tempo and floored at MinBlowSeconds. For instance,
            // with an opener of 0.30 s and a tempo of 0.8, the span is 0.24 s unless the floor is
            // higher, in which case the floor wins.
            var opener = Player.SwingSecondsFor(probe, probe.Stat(StatKind.AttackSpeed));
            var spans = Enumerable.Range(0, 4).Select(i => MathF.Max(shipped.MinBlowSeconds, opener * SwingSets.Tempo(set, i, shipped))).ToArray();
            // Mean D is measured after flooring, so a floor that lifts fast blows can push it over
            // 1.10 even when the tempo array itself averages 1.
            var meanD = spans.Average() / opener;
            var meanM = Enumerable.Range(0, 4).Average(i => SwingSets.Damage(set, i, shipped));
            Console.WriteLine($"    {who}: swing {opener:0.000} s, the chain {string.Join(" / ", spans.Select(s => s.ToString("0.000")))} s ({spans.Sum():0.000} s), mean D {meanD:0.000}, mean M {meanM:0.000}, " +
                $"M per blow {string.Join(" / ", Enumerable.Range(0, 4).Select(i => SwingSets.Damage(set, i, shipped).ToString("0.00")))}");
            if (meanD < 0.999f || meanD > 1.10f) bad.Add($"{who}: the chain's mean D is {meanD:0.000}, outside 1.00 - 1.10");
            if (MathF.Abs(meanM - 1) > 0.001f) bad.Add($"{who}: the chain's mean M is {meanM:0.000}, not 1");
        }

        // Every shipped weapon: the micro test and the classification agree.
        var db = new ItemDatabase(Paths.Items);
        db.Load();
        var daggers = new List<string>();
        foreach (var weapon in db.Weapons)
        {
            var micro = DualPairs.MicroFamily(weapon) == BladeFamily.Sword;
            if (micro != (SwingSets.Of(weapon) == SwingSet.Dagger)) bad.Add($"{weapon.Id}: the micro test says {DualPairs.MicroFamily(weapon)} and the classification {SwingSets.Of(weapon)}");
            if (micro) daggers.Add($"{weapon.Id} (blade {Sheaths.BladeFraction(weapon):0.000} of its zone)");
        }
        // The list is printed for reading; an empty list is not a failure.
        Console.WriteLine("    shipped daggers in content/items: " + (daggers.Count == 0 ? "none" : string.Join("; ", daggers)));

        return Report(bad);
    }

    // G3
    private static bool G3SmallAndQuick()
    {
        var bad = new List<string>();
        var tuning = CombatTuning.Current;
        var set = SwingSet.Dagger;
        var blows = SwingContact.Table(set);

        // Every contact key and every printed S stays inside 0.32 rad of twist and 0.28 rad of turn.
        for (var blow = 0; blow < blows.Length; blow++)
            foreach (var (name, key) in new[] { ("W", blows[blow].W), ("I", blows[blow].I), ("F", blows[blow].F), ("S", blows[blow].PrintedS) })
            {
                // The small tolerance lets a key authored exactly at 0.32 or 0.28 pass despite
                // float rounding.
                if (MathF.Abs(key.Twist) > 0.32f + 1e-6f) bad.Add($"{Name(set, blow)} {name}: twist {key.Twist:0.00} is past {0.32f}");
                if (MathF.Abs(key.Turn) > 0.28f + 1e-6f) bad.Add($"{Name(set, blow)} {name}: turn {key.Turn:0.00} is past {0.28f}");
            }
        // And through the interpolation too, whatever the previous blow left behind.
        for (var blow = 0; blow < blows.Length; blow++)
            foreach (var context in new[] { Standing, Sprinting })
                foreach (var recover in new[] { false, true })
                {
                    // With recover false, each blow is sampled from a default pose as if it opened
                    // the chain.
                    var previous = new BlowPose();
                    if (recover)
                    {
                        // end the previous swing on a follow-through, then stand up again
                        for (var warmup = 0; warmup < 8 + blow; warmup++)
                            previous = SwingContact.Sample(set, SwingSets.BlowAt(set, warmup, tuning), 1f, previous, warmup == 0 ? 0 : 1, tuning, context);
                    }
                    // Samples 241 evenly spaced points from p 0 to p 1 inclusive, at a slightly
                    // looser tolerance than the keys, so blending between keys cannot overshoot
                    // the limits.
                    for (var step = 0; step <= 240; step++)
                    {
                        var p = step / 240f;
                        var pose = SwingContact.Sample(set, blow, p, previous, recover ? 1 : 0, tuning, context);
                        if (MathF.Abs(pose.Twist) > 0.32f + 1e-5f) bad.Add($"{Name(set, blow)} at p {p:0.000}: twist {pose.Twist:0.000} is past {0.32f}");
                        if (MathF.Abs(pose.Turn) > 0.28f + 1e-5f) bad.Add($"{Name(set, blow)} at p {p:0.000}: turn {pose.Turn:0.000} is past {0.28f}");
                    }
                }

        // The stance law at the start of each blow's stance window: the lead leg steps at least 0.45 rad and
        // the trail leg 0.25, x0.55 on the first three blows and in full on the Lunge, or as far as the walked
        // shift asks.
        var hip = SwingContact.HipHeightMetres;
        var steps = 0;
        for (var blow = 0; blow < blows.Length; blow++)
        {
            // The first three blows step at 0.55 of the law and the Lunge steps in full. The Jab's
            // lead leg, for example, must step at least 0.45 × 0.55 = 0.2475 rad and its trail leg
            // at least 0.1375 rad.
            var scale = blow < 3 ? 0.55f : 1f;
            // Item2 of the stance key times is used as the stance window's start, and the pose is
            // sampled there from rest while standing.
            var p = SwingContact.KeyTimes(set, blow, BlowGroup.Stance, tuning).Item2;
            var pose = SwingContact.Sample(set, blow, p, new BlowPose(), 0, tuning, Standing);
            // Converts the body's forward shift into the leg angle it needs, asin(shift / hip
            // height). The ratio is capped at 0.8 so asin always gets a valid argument and the
            // angle stays under about 0.93 rad.
            var walked = MathF.Asin(MathF.Min(0.8f, MathF.Abs(pose.ShiftMetres) / hip));
            // The leg takes whichever is larger: the law's minimum step or the angle the shift
            // already demands.
            var law = MathF.Max(walked, 0.45f * scale);
            var trail = MathF.Max(walked, 0.25f * scale);
            // Counts blows where the step shows because the shift alone would not reach it; fewer
            // than two such blows means the law went unchecked.
            if (walked < 0.45f * scale) steps++;
            if (MathF.Abs(pose.StanceRight - law) > 1e-3f) bad.Add($"{Name(set, blow)}: the lead leg steps {pose.StanceRight:0.0000} rad at p {p:0.000}, the law at x{scale} (against the walked {walked:0.0000}) is {law:0.0000}");
            // The trail leg angle is negative, so StanceLeft plus the trail magnitude must come to
            // zero.
            if (MathF.Abs(pose.StanceLeft + trail) > 1e-3f) bad.Add($"{Name(set, blow)}: the trail leg is {pose.StanceLeft:0.0000} rad at p {p:0.000}, the law at x{scale} (against the walked {walked:0.0000}) is {-trail:0.0000}");
            // On the Jab and the Lunge the shift must stay under the law's step; otherwise the law
            // would be hidden by the walked angle on the blows it is meant to show on.
            var readHere = blow == 0 || blow == 3;
            if (readHere && walked >= 0.45f * scale)
                bad.Add($"{Name(set, blow)}: the walked shift ({walked:0.000}) is past the law's step ({0.45f * scale:0.000}) where it is read: the check would not see the step");
        }
        if (steps < 2) bad.Add("the stance law's step is visible on fewer than two blows");

        // The other sets step in full, a spin at 0.35.
        foreach (var other in new[] { SwingSet.Sword1H, SwingSet.Sword2H, SwingSet.Axe1H, SwingSet.Axe2H })
            for (var blow = 0; blow < SwingContact.BlowCount(other); blow++)
            {
                var off = SwingContact.Table(other)[blow];
                // The comparison is exact: other sets' table steps must be exactly 1, or exactly
                // 0.35 for a spinning blow.
                var want = off.Spins ? 0.35f : 1f;
                if (off.Step != want) bad.Add($"{Name(other, blow)} has a stance step of {off.Step}, not {want}{(off.Spins ? " (a spin's pivot)" : "")}");
            }

        // The Lunge holds longest of the chain.
        var holds = blows.Select(d => d.F.P - d.I.P).ToArray();
        if (holds.Take(3).Any(h => h >= holds[3]))
            bad.Add($"the Lunge's hold ({holds[3]:0.00}) is not the longest of the chain ({string.Join(" / ", holds.Select(h => h.ToString("0.00")))})");

        // Quick: no set has a quicker blow.
        var ownMinimum = Enumerable.Range(0, 4).Min(i => SwingSets.Tempo(set, i, tuning));
        foreach (var other in new[] { SwingSet.Sword1H, SwingSet.Sword2H, SwingSet.Axe1H, SwingSet.Axe2H, SwingSet.Spear })
        {
            var minimum = Enumerable.Range(0, SwingContact.BlowCount(other)).Min(i => SwingSets.Tempo(other, i, tuning));
            if (ownMinimum > minimum + 1e-6f) bad.Add($"the {other}'s quickest blow ({minimum:0.00} x the swing) is quicker than the dagger's ({ownMinimum:0.00})");
        }

        // And each blow's contact window is the table's.
        var windows = new (float, float)[] { (0.36f, 0.64f), (0.30f, 0.62f), (0.38f, 0.68f), (0.44f, 0.84f) };
        for (var blow = 0; blow < 4; blow++)
        {
            var contact = SwingContact.ContactOf(set, blow, tuning);
            if (MathF.Abs(contact.From - windows[blow].Item1) > 1e-6f || MathF.Abs(contact.To - windows[blow].Item2) > 1e-6f)
                bad.Add($"{Name(set, blow)}'s window is {contact.From:0.00}-{contact.To:0.00}, the table says {windows[blow].Item1:0.00}-{windows[blow].Item2:0.00}");
        }
        return Report(bad);
    }

    // G4
    private static Mob AddAt(DrawnStruckSelfTest.Yard yard, float yaw, float radius)
    {
        // Places a dummy at the yard centre's height-independent spot: yaw 0 lies along +X and
        // positive yaw turns toward −Z, at the player's height. The checks below treat yaw near 0
        // as the blow's front.
        var centre = yard.Centre;
        return DrawnStruckSelfTest.AddDummy(yard.Entities, new Vector3(centre.X + MathF.Cos(yaw) * radius, yard.Player.Position.Y, centre.Z - MathF.Sin(yaw) * radius));
    }

    private static bool G4HitTest()
    {
        var bad = new List<string>();
        var tuning = CombatTuning.Current;
        var set = SwingSet.Dagger;
        var forged = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // The yard is disposed when the method ends; every case below clears its mobs first, so no
        // earlier dummy stays standing.
        using var yard = new DrawnStruckSelfTest.Yard(forged);
        // Confirms the premise that the yard's player holds a Dagger-set weapon before anything is
        // measured.
        if (SwingSets.Of(yard.Player.Equipment.MainHand) != SwingSet.Dagger) bad.Add("the fixture's player does not hold a dagger");

        var strikes = new List<string>();
        var overhung = new List<string>();
        for (var blow = 0; blow < SwingContact.BlowCount(set); blow++)
        {
            var id = Name(set, blow);
            var contact = SwingContact.ContactOf(set, blow, tuning);
            // The wind fraction marks the end of the windup; no strike may land at or before it.
            var wind = SwingContact.WindFraction(set, blow);
            // At 60 and at 20 frames a second a dummy dead ahead is struck once, inside the blow's window.
            foreach (var step in new[] { 1f / 60, 1f / 20 })
            {
                yard.Entities.ClearMobs();
                // SwingBuilt swings one blow into the dummies the factory returns and lists each
                // strike as the dummy's position in that array and the p of the hit; the ring
                // checks rely on that position.
                var into = DrawnStruckSelfTest.SwingBuilt(yard, set, blow, step, _ => [DrawnStruckSelfTest.AddAhead(yard, WorldScale.ToVoxels(0.5f))]);
                if (into.Count != 1) bad.Add($"{id}, {step:0.000} a frame: a dummy dead ahead was struck {into.Count} times, not once");
                else
                {
                    var p = into[0].Item2;
                    if (p < contact.From - 1e-4f || p > contact.To + step + 1e-4f) bad.Add($"{id}, {step:0.000} a frame: struck at p {p:0.000}, outside the window {contact.From:0.00}-{contact.To:0.00}");
                    if (p <= wind) bad.Add($"{id}, {step:0.000} a frame: struck at p {p:0.000}, in the windup (the wind apex is {wind:0.00})");
                }
            }

            // A cone, not a sweep: a dummy at 1.2 rad either side is never hit.
            foreach (var yaw in new[] { 1.2f, -1.2f })
            {
                yard.Entities.ClearMobs();
                var away = DrawnStruckSelfTest.SwingBuilt(yard, set, blow, 1f / 60, _ => [AddAt(yard, yaw, WorldScale.ToVoxels(0.9f))]);
                if (away.Count != 0) bad.Add($"{id}: a dummy at {yaw:0.0} rad was struck at p {away[0].Item2:0.000} - the cone is a thrust's, not a sweep's");
            }

            // Across a ring of 24 at 0.9 m: what each blow strikes, and how wide.
            yard.Entities.ClearMobs();
            // Dummies sit at −π + (k + 0.5)·π/12, one every 15°. No dummy sits exactly ahead; the
            // nearest are at ±0.131 rad (k = 11 and 12).
            var ring = DrawnStruckSelfTest.SwingBuilt(yard, set, blow, 1f / 60,
                _ => Enumerable.Range(0, 24).Select(k => AddAt(yard, -MathF.PI + (k + 0.5f) * (2 * MathF.PI) / 24, WorldScale.ToVoxels(0.9f))).ToArray());
            if (ring.Count == 0) bad.Add(id + ": the thrust struck none of a ring of 24 in reach");
            // A dummy may be struck at most once per blow, so repeated strikes show up as
            // duplicate indices.
            if (ring.Select(s => s.Item1).Distinct().Count() != ring.Count) bad.Add(id + ": a dummy of the ring was struck twice by one blow");
            // A third of the ring or more is a sweep, not a cone.
            if (ring.Count > 8)
                bad.Add($"{id}: a thrust's cone struck {ring.Count} of a ring of 24 - a third of the ring and more is a sweep, not a cone");
            foreach (var strike in ring)
            {
                // Rebuilds the dummy's yaw from its index, the same formula used when it was
                // placed.
                var yaw = -MathF.PI + (strike.Item1 + 0.5f) * (2 * MathF.PI) / 24;
                if (MathF.Abs(yaw) > 1f) bad.Add($"{id}: the ring's dummy at {yaw:0.00} rad was struck - outside any cone of the blow");
                if (strike.Item2 <= wind || strike.Item2 < contact.From - 1e-4f) bad.Add($"{id}: a ring dummy was struck at p {strike.Item2:0.000}, before the window ({contact.From:0.00}) and the wind apex ({wind:0.00})");
            }
            strikes.Add($"{SwingContact.BlowName(set, blow)} {ring.Count}");

            // A dummy 0.35 m past the reach is struck by no blow.
            yard.Entities.ClearMobs();
            // Here the factory receives the weapon's reach and places the dummy 0.35 m beyond it;
            // no blow may touch it.
            var overtaken = DrawnStruckSelfTest.SwingBuilt(yard, set, blow, 1f / 60, reach => [DrawnStruckSelfTest.AddAhead(yard, reach + WorldScale.ToVoxels(0.35f))]);
            if (overtaken.Count != 0) bad.Add($"{id}: a dummy 0.35 m beyond the reach was struck at p {overtaken[0].Item2:0.000}");
            // A dummy 0.20 m past the reach: the Lunge's shift carries it out there, the Jab's does not.
            yard.Entities.ClearMobs();
            var near = DrawnStruckSelfTest.SwingBuilt(yard, set, blow, 1f / 60, reach => [DrawnStruckSelfTest.AddAhead(yard, reach + WorldScale.ToVoxels(0.2f))]);
            // At 0.2 m past the reach, the Lunge must strike once and the Jab never. The Cross Jab
            // and Gut Stab are only listed, so either result passes for them.
            if (near.Count > 1) bad.Add($"{id}: the dummy 0.20 m past the reach was struck {near.Count} times");
            if (near.Count == 1) overhung.Add($"{SwingContact.BlowName(set, blow)} (p {near[0].Item2:0.00})");
            if (blow == 3 && near.Count != 1) bad.Add($"the Lunge (shift 0.245 m at its follow-through) did not strike a dummy 0.20 m past the dagger's reach: the origin is not carried out by the shift");
            if (blow == 0 && near.Count != 0) bad.Add($"the Jab (shift at most 0.11 m) struck a dummy 0.20 m past the dagger's reach at p {near[0].Item2:0.000}");
        }

        // Through the live swing itself, and the chain it walks - the real targeting, not the window.
        var practice = new List<string>();
        // A fresh yard, so the chain starts from its first blow. Five real swings must walk all
        // four blows and wrap back to the Jab.
        using (var real = new DrawnStruckSelfTest.Yard(forged))
            for (var sample = 0; sample < 5; sample++)
            {
                real.Entities.ClearMobs();
                var (struck, cue) = DrawnStruckSelfTest.SwingForReal(real, _ => [DrawnStruckSelfTest.AddAhead(real, WorldScale.ToVoxels(0.5f))]);
                var contact = SwingContact.ContactOf(cue.Set, cue.Blow, tuning);
                practice.Add(SwingContact.BlowName(cue.Set, cue.Blow));
                if (cue.Set != SwingSet.Dagger) bad.Add($"the player's swing {sample + 1} is the {cue.Set} set, the dagger's is Dagger");
                if (struck.Count != 1) bad.Add($"{Name(cue.Set, cue.Blow)}: a dummy dead ahead was struck {struck.Count} times by the real swing, not once");
                else if (struck[0].Item2 < contact.From - 1e-4f || struck[0].Item2 > contact.To + 0.1f)
                    bad.Add($"{Name(cue.Set, cue.Blow)}: struck at p {struck[0].Item2:0.000}, outside the window {contact.From:0.00}-{contact.To:0.00}");
            }
        var walked = new[] { "Jab", "Cross Jab", "Gut Stab", "Lunge", "Jab" };
        if (!practice.SequenceEqual(walked)) bad.Add("the real chain walked " + string.Join(" > ", practice) + ", not " + string.Join(" > ", walked));

        Console.WriteLine("    a ring of 24 at 0.9 m, struck per blow: " + string.Join(", ", strikes) + "; a dummy 0.20 m past the reach is struck by: " + (overhung.Count == 0 ? "none" : string.Join(", ", overhung)));
        Console.WriteLine("    the real chain: " + string.Join(" > ", practice));

        // Every shipped micro sword against the stock dagger's Reach, and whether its Lunge strikes a creature
        // 0.8 m past that reach.
        var stockReach = ItemDefinition.NewWeapon(Archetype.Dagger).Stat(StatKind.Reach);
        var shipped = new ItemDatabase(Paths.Items);
        shipped.Load();
        foreach (var weapon in shipped.Weapons.Where(w => DualPairs.MicroFamily(w) == BladeFamily.Sword))
        {
            var reach = weapon.Stat(StatKind.Reach);
            var probe = stockReach + 0.8f;
            using var shippedYard = new DrawnStruckSelfTest.Yard(weapon);
            // The probe distance is converted from metres to voxels, while the printed reach stays
            // in metres.
            var struck = DrawnStruckSelfTest.SwingBuilt(shippedYard, set, SwingContact.BlowCount(set) - 1, 1f / 60, _ => [DrawnStruckSelfTest.AddAhead(shippedYard, WorldScale.ToVoxels(probe))]);
            Console.WriteLine($"    shipped dagger {weapon.Id} ('{weapon.Name}'): Reach {reach:0.0} m against the stock dagger's {stockReach:0.0} m{(reach > stockReach + 0.001f ? " - OVER it: set Reach to the stock dagger's in its file" : "")}; " +
                $"its Lunge {(struck.Count > 0 ? "STRIKES" : "does not strike")} a creature {probe:0.0} m ahead (0.8 m past the stock dagger's reach)");
        }
        return Report(bad);
    }

    // G5
    private static bool G5Dials()
    {
        // Every dial case below records into this list from inside the Under closures.
        var bad = new List<string>();
        // Both dials default to 0.20, and DualPairs reads them live.
        if (MathF.Abs(new CombatConfig().DaggerBladeFraction - 0.2f) > 1e-6f || MathF.Abs(new CombatConfig().HatchetLengthFraction - 0.2f) > 1e-6f)
            bad.Add("the micro dials do not default to 0.20 and 0.20");
        // The comparison is exact, since DualPairs must hand back the very values held in
        // CombatTuning.Current.
        if (MathF.Abs(DualPairs.DaggerBladeFraction - CombatTuning.Current.DaggerBladeFraction) > 0 || MathF.Abs(DualPairs.HatchetLengthFraction - CombatTuning.Current.HatchetLengthFraction) > 0)
            bad.Add("DualPairs does not read the dials live from CombatTuning.Current");

        var wooden = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        var five = MicroBladeFixture.Sword(5, ForgeMaterial.Iron);
        var microAxe = MicroBladeFixture.Axe(ForgeMaterial.Iron);
        var fiveAxe = MicroBladeFixture.Axe(5, ForgeMaterial.Iron);
        var hafted = MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron);

        // With the sword dial at 0.90, a 14-row blade (14/22, about 0.64) is micro, but no axe may
        // change family, in either direction.
        Under(WithMicroLines(0.90f, 0.20f), () =>
        {
            // The sword dial moves swords and nothing else.
            if (DualPairs.MicroFamily(fiveAxe) != BladeFamily.None) bad.Add("daggerBladeFraction 0.90 made a 5-row axe micro: the sword's dial moves an axe");
            if (DualPairs.MicroFamily(hafted) != BladeFamily.None) bad.Add("daggerBladeFraction 0.90 made the long-hafted axe micro");
            if (DualPairs.MicroFamily(microAxe) != BladeFamily.Axe) bad.Add("daggerBladeFraction 0.90 unmade the 4-row axe: the sword's dial moves an axe");
            if (DualPairs.MicroFamily(MicroBladeFixture.Sword(14, ForgeMaterial.Iron)) != BladeFamily.Sword) bad.Add("a 14-row blade is not micro at the dial 0.90 (14/22 = 0.64)");
            if (SwingSets.Of(five) != SwingSet.Dagger) bad.Add("a 5-row blade is not a Dagger at the dial 0.90");
            return 0;
        });
        // With the axe dial at 0.90, the swords keep 0.20: the 5-row blade (about 0.23) is not
        // micro, and the wooden dagger still is.
        Under(WithMicroLines(0.2f, 0.90f), () =>
        {
            // And the axe dial moves axes and nothing else: the sword keeps its 0.20.
            if (DualPairs.MicroFamily(five) != BladeFamily.None) bad.Add("hatchetLengthFraction 0.90 made a 5-row blade micro: the axe's dial moves a sword");
            if (DualPairs.MicroFamily(wooden) != BladeFamily.Sword) bad.Add("hatchetLengthFraction 0.90 unmade the wooden dagger: the axe's dial moves a sword");
            if (SwingSets.Of(five) != SwingSet.Sword1H) bad.Add("a 5-row blade is not a Sword1H at the sword's dial 0.20 and the axe's 0.90");
            if (DualPairs.MicroFamily(fiveAxe) != BladeFamily.Axe) bad.Add("the 5-row axe is not micro at hatchetLengthFraction 0.90");
            // The 18-row axe becomes micro at 0.90, yet it must still classify as Axe2H, so micro
            // status never turns a long axe one-handed.
            if (DualPairs.MicroFamily(hafted) != BladeFamily.Axe) bad.Add("the 18-row axe (0.75) is not micro at hatchetLengthFraction 0.90");
            if (SwingSets.Of(microAxe) != SwingSet.Axe1H || SwingSets.Of(fiveAxe) != SwingSet.Axe1H) bad.Add("a micro axe is not an Axe1H at hatchetLengthFraction 0.90");
            if (SwingSets.Of(hafted) != SwingSet.Axe2H) bad.Add($"the long-hafted axe is {SwingSets.Of(hafted)} at hatchetLengthFraction 0.90, not Axe2H");
            return 0;
        });
        // The axe line is strict too: with the dial set exactly to 4/24, the 4-row axe is not
        // micro, and likewise the 5-row axe at 5/24.
        Under(WithMicroLines(0.2f, 0.16666667f), () => { if (DualPairs.MicroFamily(microAxe) != BladeFamily.None) bad.Add("the 4-row axe is micro at exactly 4/24 (strict)"); return 0; });
        Under(WithMicroLines(0.2f, 0.20833333f), () => { if (DualPairs.MicroFamily(fiveAxe) != BladeFamily.None) bad.Add("the 5-row axe is micro at exactly 5/24 (strict)"); return 0; });
        // At 0.25, the 5-row axe (5/24, about 0.21) falls under the line.
        Under(WithMicroLines(0.2f, 0.25f), () =>
        {
            if (DualPairs.MicroFamily(fiveAxe) != BladeFamily.Axe) bad.Add("the 5-row axe is not micro at hatchetLengthFraction 0.25");
            return 0;
        });

        // Pairing follows the same dials.
        if (DualPairs.CanPair(five, wooden)) bad.Add("a 5-row blade pairs with a dagger at the dial 0.20");
        Under(WithMicroLines(0.25f, 0.20f), () => { if (!DualPairs.CanPair(five, wooden)) bad.Add("a 5-row blade does not pair with a dagger at daggerBladeFraction 0.25"); return 0; });
        if (DualPairs.CanPair(fiveAxe, microAxe)) bad.Add("a 5-row axe pairs with a hatchet at the dial 0.20");
        Under(WithMicroLines(0.2f, 0.25f), () =>
        {
            if (!DualPairs.CanPair(fiveAxe, microAxe)) bad.Add("a 5-row axe does not pair with a hatchet at hatchetLengthFraction 0.25");
            if (DualPairs.CanPair(five, wooden)) bad.Add("a 5-row blade pairs at hatchetLengthFraction 0.25 and daggerBladeFraction 0.20");
            return 0;
        });

        // The forge's readout words the rule and the title at the dials in force.
        var swordDesign = MicroBladeFixture.SwordDesign(5, ForgeMaterial.Iron);
        var axeDesign = MicroBladeFixture.AxeDesign(4, ForgeMaterial.Iron);
        var atThe20 = Readout(swordDesign);
        var axeAt20 = Readout(axeDesign);
        string[] wantSword = { "BLADE - UNDER 20% IS A DAGGER, 4 ROWS OR LESS 5 OF 22", "DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 5" };
        string[] wantAxe = { "WHOLE AXE - UNDER 20% IS A HATCHET, 4 ROWS OR LESS 4 OF 24", "HATCHET - PAIRS FOR DUAL WIELD" };
        if (!atThe20.SequenceEqual(wantSword)) bad.Add($"the 5-row sword at the shipped dials says [{string.Join(" | ", atThe20)}], not [{string.Join(" | ", wantSword)}]");
        if (!axeAt20.SequenceEqual(wantAxe)) bad.Add($"the 4-row axe at the shipped dials says [{string.Join(" | ", axeAt20)}], not [{string.Join(" | ", wantAxe)}]");
        // At 0.25 the sword line becomes 5 rows (5/22, about 0.23, is under and 6/22, about 0.27,
        // is over), so the 5-row design becomes a pairing dagger. At 0.15 the axe line becomes 3
        // rows (3/24 = 0.125 is under and 4/24, about 0.17, is over).
        Under(WithMicroLines(0.25f, 0.15f), () =>
        {
            string[] wanted = { "BLADE - UNDER 25% IS A DAGGER, 5 ROWS OR LESS 5 OF 22", "DAGGER - PAIRS FOR DUAL WIELD" };
            string[] wantedAxe = { "WHOLE AXE - UNDER 15% IS A HATCHET, 3 ROWS OR LESS 4 OF 24", "HATCHET AT 3 ROWS OR LESS END TO END - THIS IS 4" };
            var sword = Readout(swordDesign);
            var axe = Readout(axeDesign);
            if (!sword.SequenceEqual(wanted)) bad.Add($"with daggerBladeFraction 0.25 the sword's readout says [{string.Join(" | ", sword)}], not [{string.Join(" | ", wanted)}]");
            if (!axe.SequenceEqual(wantedAxe)) bad.Add($"with hatchetLengthFraction 0.15 the axe's readout says [{string.Join(" | ", axe)}], not [{string.Join(" | ", wantedAxe)}]");
            // And the forge's own badge, which reads the same two functions.
            if (swordDesign.MicroFamily != BladeFamily.Sword || axeDesign.MicroFamily != BladeFamily.None) bad.Add("the forge's own answer did not follow the moved dials");
            return 0;
        });
        // The dial is the CONFIG's: back at the shipped 0.20 the same designs read as they did above.
        if (!Readout(swordDesign).SequenceEqual(wantSword) || !Readout(axeDesign).SequenceEqual(wantAxe)) bad.Add("the forge's words did not come back when the dials were put back");

        // Neither is a constant hiding in code: both come from the file through CombatTuning.
        var dualPairs = Strip(File.ReadAllText(Path.Combine(SourceRoot(), "Items", "DualPairs.cs")));
        if (!dualPairs.Contains("CombatTuning.Current.DaggerBladeFraction") || !dualPairs.Contains("CombatTuning.Current.HatchetLengthFraction")) bad.Add("DualPairs.cs does not read both dials from CombatTuning.Current");
        // Matches a const or static float of 0.2 or any literal beginning with it, readonly or
        // nullable included, assigned in the stripped DualPairs source.
        if (Regex.IsMatch(dualPairs, @"\b(const|static)\s+(readonly\s+)?float\??\s+\w+\s*=\s*0?\.2\d*f?\s*;")) bad.Add("DualPairs.cs holds a constant 0.2 of its own: the micro line is a dial");
        if (dualPairs.Contains("SwapDialForChecks") || dualPairs.Contains("DaggerFractionDefault")) bad.Add("DualPairs.cs still has the constant's test hook");
        return Report(bad);
    }

    // The lines the forge prints for a design at the CONFIG's dials: the rule verdicts and the title.
    internal static string[] Readout(ForgeDesign design)
    {
        var all = ForgeScreen.ReadoutRows(design);
        return all.Where(r => r.Rule != ForgeScreen.RuleTone.None && r.Label.Contains("UNDER")).Select(r => $"{r.Label} {r.Value} {r.Suffix}".TrimEnd())
            .Concat(all.Where(r => r.Rule == ForgeScreen.RuleTone.None).Select(r => r.Label)).ToArray();
    }

    // G6
    internal static string ComboIds(ItemDefinition? weapon)
        => string.Join(" > ", PoseSheet.ComboOf(weapon).Select(b => $"{b.Set}:{b.Name}"));

    /// <summary>
    /// The two contexts differ only in their first value; G3 samples every blow under both.
    /// </summary>
    private static readonly BodyContext Standing = new(0f, false, false);
    private static readonly BodyContext Sprinting = new(1f, false, false);

    private static bool G6PoseSheet()
    {
        var bad = new List<string>();

        // The combo the sheet draws for each weapon.
        var wanted = "Dagger:Jab > Dagger:Cross Jab > Dagger:Gut Stab > Dagger:Lunge";
        if (ComboIds(MicroBladeFixture.Sword(ForgeMaterial.Iron)) != wanted) bad.Add("the micro sword's combo is " + ComboIds(MicroBladeFixture.Sword(ForgeMaterial.Iron)));
        if (ComboIds(ItemDefinition.NewWeapon(Archetype.Dagger)) != wanted) bad.Add("the stock dagger's combo is " + ComboIds(ItemDefinition.NewWeapon(Archetype.Dagger)));
        // The bare hand's combo is pinned so that the dagger's arrival cannot move it.
        if (ComboIds(null) != "Sword1H:Cross Cut > Sword1H:Back Cut > Sword1H:Level Slash > Sword1H:Lunge") bad.Add("the bare hand's combo moved: " + ComboIds(null));
        if (ComboIds(MicroBladeFixture.Axe(ForgeMaterial.Iron)) != "Axe1H:Forehand Chop > Axe1H:Hook > Axe1H:Quick Hack > Axe1H:Split")
            bad.Add("the micro axe's combo is " + ComboIds(MicroBladeFixture.Axe(ForgeMaterial.Iron)));

        // --style resolves a NAME in the held weapon's set first. The micro sword's Lunge is the dagger's one;
        // a one-handed sword's Lunge is the sword set's; a bare hand falls through to the steel hand's sets.
        var steelSword = CreatureBlowSelfTest.Item("stone_shortsword");
        void Is(string what, string text, ItemDefinition? weapon, SwingSet set, int blow)
        {
            var resolved = PoseSheet.ResolveBlow(text, weapon);
            // A null result or a wrong set or blow is reported, printed as set and 1-based blow,
            // or "nothing".
            if (resolved is not { } got || got.Set != set || got.Blow != blow)
                bad.Add($"--style {text} for {what} resolves {(resolved is { } r ? $"{r.Set}.{r.Blow + 1}" : "nothing")}, not {set}.{blow + 1}");
        }
        Is("the micro sword", "Lunge", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Dagger, 3);
        Is("a one-handed sword", "Lunge", steelSword, SwingSet.Sword1H, 3);
        Is("the bare hand", "Lunge", null, SwingSet.Sword1H, 3);
        Is("the micro sword", "lunge", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Dagger, 3);              // case-insensitive
        Is("the micro sword", "Cross Jab", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Dagger, 1);
        // A name only the dagger has resolves to the dagger even while a one-handed sword is held.
        Is("a one-handed sword", "Cross Jab", steelSword, SwingSet.Dagger, 1);                                        // a name only the dagger has
        Is("the micro sword", "Cross Cut", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Sword1H, 0);         // a name the dagger lacks falls through to the sword's
        // The "Set.number" form is 1-based, so "Dagger.2" is blow index 1.
        Is("the micro sword", "Dagger.2", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Dagger, 1);
        // The same text can resolve to different blows depending on the weapon held: "Stab" gives
        // the Dagger's first blow for the micro sword but Sword1H's fourth for a one-handed sword.
        Is("the micro sword", "Stab", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Dagger, 0);
        Is("the micro sword", "SweepLeft", MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.Dagger, 3);
        Is("a one-handed sword", "Stab", steelSword, SwingSet.Sword1H, 3);

        // And the sheet draws them: four rows, a frame per blow.
        foreach (var (weapon, blows, set) in new[] { ("micro-sword", "Jab > Cross Jab > Gut Stab > Lunge", "Dagger"), ("MICRO-AXE", "Forehand Chop > Hook > Quick Hack > Split", "Axe1H") })
        {
            var result = PoseSheet.Make(new SheetOptions { Weapon = weapon, Combo = true, Frames = 4, Views = ["side"], Px = 0.4f });
            if (result.Rows.Count != 4) bad.Add($"--weapon {weapon}: {result.Rows.Count} rows, not 4");
            if (!result.Header.Any(h => h.Contains("(" + set + "): " + blows))) bad.Add($"--weapon {weapon}: the header does not name the {set} chain {blows}: {string.Join(" | ", result.Header)}");
            if (result.Cells.Count == 0 || result.Frames.Count == 0) bad.Add($"--weapon {weapon}: nothing drawn");
        }
        // With a style set and no combo, the sheet must draw one row, and its header must name
        // "Dagger.4 Lunge", the format produced by Name.
        var styled = PoseSheet.Make(new SheetOptions { Weapon = "micro-sword", Style = "Lunge", Frames = 4, Views = ["side"], Px = 0.4f });
        if (styled.Rows.Count != 1 || !styled.Header.Any(h => h.Contains("Dagger.4 Lunge")))
            bad.Add("--weapon micro-sword --style Lunge does not draw the dagger's Lunge: " + string.Join(" | ", styled.Header));
        return Report(bad);
    }
}
