using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Self-test for the Pickaxe set, the third weapon of the data-driven carry. Its
/// shape is the axe's: the same Hip / None / Back sheathing rule, the same grip at
/// the bottom row so the head rises off it - and so the same single hand and
/// axe-style rest.
/// <para>
/// What it pins, scene by scene:
/// </para>
/// <para><b>PX1</b> - classification. Only <see cref="Archetype.Pickaxe"/> answers
/// <see cref="SwingSet.Pickaxe"/>, through every overload; the pick is in the
/// Pickaxe charge style, joins <i>no</i> blade family and does <i>not</i> pair, and
/// every switch over the set or the style answers it.</para>
/// <para><b>PX2</b> - the chain. Pick Strike, Side Hook, Rockfall: an overhead
/// strike, a horizontal sweep, an overhead finisher; the opener is 1 / 1 / 1, the
/// means over <c>comboBlowsPickaxe</c> 3 (and over 2) are 1, Rockfall's knock the
/// heaviest, every scale modest (Rockfall under the hand axe's Split - a rock-breaker
/// is the poor weapon), the dial clamped 2..3, a creature's run
/// Pick Strike/Side Hook/Rockfall.</para>
/// <para><b>PX3</b> - the jump and smash is the pick's own: its own keys in the one
/// <see cref="SwingSet.Pickaxe"/> table, one hand on the haft (the free arm swings),
/// the strike point the rule names within 15 cm of where the drawn head is at the
/// held impact, and the head driven into the ground, not over it.</para>
/// <para><b>PX4</b> - the charged attack is ROCKBREAKER: resolved by the style, the
/// style name and the blow index; the eighth entry of every per-style dial, its
/// damage the lowest of the eight; and an older combat.json with seven entries
/// loads with the shipped eighth and is written back with it.</para>
/// <para><b>PX5</b> - the work strike. <see cref="Player.BeginWorkStrike"/> swings
/// the Pick Strike for exactly the seconds asked (never under minBlowSeconds),
/// <see cref="Player.IsWorkStrike"/> holds through it, a creature standing in the
/// arc takes <i>no</i> damage and <i>no</i> stamina is spent, and the attack pressed
/// after it is a blow again and strikes.</para>
/// <para><b>PX6</b> - the posed rig drawing the sample chain clear of the body:
/// wound and at the impact - the Pick Strike's head brought up over the shoulder and
/// driven down LOW in front, the horizontal Side Hook's head across the front from
/// the right to the left at the waist, Rockfall's arm lifted higher, Rockbreaker's
/// left fist down beside the right; the head and the haft never inside the torso or
/// the head, never deep under the floor.</para>
/// <para><b>PX7</b> - the headless pose sheet drawing the pickaxe:
/// <c>--weapon forged-pickaxe</c> and the stock <c>--weapon Pickaxe</c> swing the
/// pickaxe's chain, <c>Pickaxe.1</c>-<c>3</c>, the blows' names and the classes, and
/// Rockbreaker resolve, and the pick is drawn in every state.</para>
/// </summary>
public static class PickaxeSetSelfTest
{
    /// <summary>
    /// World units per metre: rig and sheet positions are divided by this to compare against the
    /// metre thresholds below, so 2 world units read as 1 m.
    /// </summary>
    private const float Metre = 2f;
    /// <summary>
    /// One 60 Hz frame in seconds; durations measured in frames are multiplied by this, so 36
    /// frames read as 0.6 s.
    /// </summary>
    private const float Frame60 = 1f / 60f;

    /// <summary>The rig the tests pose with, made once and shared by every pose.</summary>
    private static CharacterRig _rig;
    /// <summary>
    /// Built lazily on first use so a run that never reaches the pose checks never builds a rig;
    /// every later pose reuses the same instance.
    /// </summary>
    private static CharacterRig Rig => _rig ??= RigGolden.NewRig();

    /// <summary>Run every pickaxe check, print one line each, return the failure count.</summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check("PX1 classification: Archetype.Pickaxe is the Pickaxe set on every " +
                          "overload whatever its length and slot, swung in ONE hand (not " +
                          "two-handed, not both hands, no pair, no axe set), hung from its " +
                          "head like an axe, charged as the Pickaxe style; a pick never pairs; " +
                          "every switch over a set and a style answers it",
            PX1Classification);
        failures += Check("PX2 the chain is Pick Strike, Side Hook, Rockfall - an overhead " +
                          "strike, a sweep, an overhead finisher - the opener D = M = K = 1, " +
                          "mean D = mean M = 1 at 3 and 2 blows, Rockfall's knock the " +
                          "heaviest, every scale modest (Rockfall under the hand axe's Split: " +
                          "a poor weapon), the dial clamped 2..3, a creature's run",
            PX2Chain);
        failures += Check("PX3 the jump and smash is the pick's own: its own keys, one hand on " +
                          "the haft (the free arm swings), the strike point the rule names " +
                          "within 15 cm of the head the rig draws at the held impact, the " +
                          "head at the floor's bite",
            PX3Smash);
        failures += Check("PX4 the charged attack is ROCKBREAKER: resolved by the style, the " +
                          "name and the blow index; the eighth entry of every per-style dial, " +
                          "its damage the lowest of the eight and under the axe's; an older " +
                          "combat.json with seven entries loads the shipped eighth and is " +
                          "written back with it",
            PX4Charge);
        failures += Check("PX5 the work strike: BeginWorkStrike swings the Pick Strike for " +
                          "exactly the seconds asked (never under minBlowSeconds), " +
                          "IsWorkStrike holds through it, a creature standing in the arc takes " +
                          "no damage and no stamina is spent; the attack pressed after it is a " +
                          "blow again and strikes",
            PX5WorkStrike);
        failures += Check("PX6 the poses through the real rig: the Pick Strike brought up over " +
                          "the shoulder and driven down LOW in front with the head leading, " +
                          "the hook across the front at the waist, Rockfall lifted higher, " +
                          "Rockbreaker's left hand by the right; the head and the haft never " +
                          "inside the torso or the head, never under the floor's bite",
            PX6Poses);
        failures += Check("PX7 the pose sheet draws the pickaxe: --weapon forged-pickaxe and " +
                          "the stock Pickaxe swing its chain, Pickaxe.1-3, the blows' names, " +
                          "the classes and Rockbreaker resolve, and every state draws",
            PX7PoseSheet);
        Console.WriteLine(failures == 0
            ? "All pickaxe set checks passed."
            : $"{failures} pickaxe set check(s) FAILED.");
        return failures;
    }

    #region Checks

    /// <summary>Run one check; a thrown exception is a failure, never a dump of the self-test.</summary>
    private static int Check(string what, Func<bool> check)
    {
        // Each check runs behind its own try, so one throwing check counts as a single failure and
        // the remaining checks still run.
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception ex)
        {
            // The stack trace is printed only for a throw; a plain false prints just the one FAIL
            // line below.
            Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>Print each breach, twenty-four at most. True when there were none.</summary>
    private static bool Report(List<string> bad)
    {
        // Caps the printout at 24 lines so a systematic breach, such as every posed frame failing,
        // does not flood the console; the count of the rest still shows.
        foreach (string line in bad.Take(24)) Console.WriteLine("    " + line);
        if (bad.Count > 24) Console.WriteLine($"    ... and {bad.Count - 24} more");
        // The return is driven by the full list, not the printed slice, so a 30-breach list fails
        // even though only 24 lines show.
        return bad.Count == 0;
    }

    /// <summary>
    /// Every blow index, name and table lookup in this file keys on this one set; the messages
    /// build on it through Name.
    /// </summary>
    private static readonly SwingSet Set = SwingSet.Pickaxe;
    /// <summary>
    /// Order matters: index 0 is the opener, 2 the finisher, and PX2 joins this array to compare
    /// against the live table's names.
    /// </summary>
    private static readonly string[] BlowNames = { "Pick Strike", "Side Hook", "Rockfall" };

    /// <summary>A set and blow by name, the tests' and the swing file's.</summary>
    private static string Name(int blow)
        => $"{Set}.{blow + 1} {SwingContact.BlowName(Set, blow)}";

    /// <summary>A CombatConfig through a JSON round trip, mutated, handed back.</summary>
    private static CombatConfig With(Action<CombatConfig> change)
    {
        // A serialize-then-deserialize copy, so the mutation below lands on a fresh object and the
        // live CombatTuning.Current is never touched.
        string json = JsonSerializer.Serialize(CombatTuning.Current);
        var config = JsonSerializer.Deserialize<CombatConfig>(json)!;
        change(config);
        return config;
    }

    /// <summary>A pick whose core column reaches a given top row.</summary>
    private static ItemDefinition Column(int top)
    {
        // Starts from the stock weapon so the archetype is set, then replaces its shape with a
        // hand-built blueprint.
        ItemDefinition item = ItemDefinition.NewWeapon(Archetype.Pickaxe);
        (int width, int height) = ForgeDesign.GridOf(ForgeWeaponKind.Pickaxe);
        var bp = new ForgeBlueprint { Kind = ForgeWeaponKind.Pickaxe, Width = width, Height = height };
        // Fills rows 0..top inclusive in the grip column, so top 6 gives a 7-row haft; the row
        // count in the messages below is top + 1.
        for (int y = 0; y <= top; y++)
            bp.Cells.Add(new ForgeCellData
            {
                X = ForgeDesign.GripColumn(ForgeWeaponKind.Pickaxe, width), Y = y,
                Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood,
            });
        // Resolve runs after the blueprint is attached, so the derived length and slot come from
        // these cells, not from the stock shape.
        item.Forge = bp;
        item.Resolve();
        return item;
    }

    /// <summary>
    /// PX1 - classification. Every switch over the set, the style, the slot and the
    /// archetype; violations are collected, then reported, never as crashes.
    /// </summary>
    private static bool PX1Classification()
    {
        var bad = new List<string>();

        // Both a forged and a stock pick are checked, because SwingSets.Of has separate paths for
        // an item with a blueprint and one without.
        ItemDefinition forged = PickaxeFixture.Pickaxe(ForgeMaterial.Iron);
        ItemDefinition stock = ItemDefinition.NewWeapon(Archetype.Pickaxe);
        if (SwingSets.Of(forged) != Set) bad.Add($"the forged pickaxe swings {SwingSets.Of(forged)}");
        if (SwingSets.Of(stock) != Set || SwingSets.OfStock(Archetype.Pickaxe) != Set)
            bad.Add($"the stock pickaxe swings {SwingSets.Of(stock)} / OfStock {SwingSets.OfStock(Archetype.Pickaxe)}");

        // the (archetype, slot) overload and every slot of the pick.
        foreach (SheathSlot slot in new[] { SheathSlot.None, SheathSlot.Hip, SheathSlot.Back })
            if (SwingSets.Of(Archetype.Pickaxe, slot) != Set)
                bad.Add($"the (archetype, slot) overload says {SwingSets.Of(Archetype.Pickaxe, slot)} for a pickaxe riding {slot}");

        // A creature with a pick in each hand is still the Pickaxe set: there is no
        // pair of picks.
        if (SwingSets.Of(forged, PickaxeFixture.Pickaxe(ForgeMaterial.Stone)) != Set)
            bad.Add("a creature with a pick in each hand does not swing the Pickaxe set");

        // The pick rides both the hip and the back by its length, and hangs from its
        // head like the axe does.
        var slots = new HashSet<SheathSlot>();
        // Lengths are chosen so that at least one lands on the hip and one on the back; the FLOOR
        // check below fails if the spread collapses to one slot.
        foreach (int top in new[] { 6, 12, 15, 19 })
        {
            ItemDefinition pick = Column(top);
            slots.Add(Sheaths.SlotFor(pick));
            if (SwingSets.Of(pick) != Set)
                bad.Add($"a pick of {top + 1} rows (riding {Sheaths.SlotFor(pick)}) swings {SwingSets.Of(pick)}");
            if (CharacterRig.RestStyleFor(pick) != CharacterRig.HeldStyle.AxeRest)
                bad.Add($"a pick of {top + 1} rows (riding {Sheaths.SlotFor(pick)}) is held " +
                        $"{CharacterRig.RestStyleFor(pick)}, not hung from its head");
        }
        // A FLOOR breach means the fixture itself stopped covering both slots, so the per-length
        // checks above no longer test what they claim.
        if (!slots.Contains(SheathSlot.Hip) || !slots.Contains(SheathSlot.Back))
            bad.Add($"FLOOR: the picks ride {string.Join(", ", slots)} - " +
                    "one on the hip and one on the back were owed");

        // The full-sized forged iron pick rides the back, head up.
        if (Sheaths.SlotFor(forged) != SheathSlot.Back)
            bad.Add($"the full-sized forged pick rides {Sheaths.SlotFor(forged)} " +
                    $"({Sheaths.LengthFraction(forged):0.00} of its grid): " +
                    "through the belt its head was in the floor");
        // Only the slot is checked for the forged pick; this line separately pins that the back
        // slot carries the head up.
        if (!Sheaths.TopRaised(Archetype.Pickaxe, SheathSlot.Back))
            bad.Add("a pick on the back is slung head down: its head goes up over the " +
                    "shoulder, as an axe's does");

        // One hand on the haft: the Pickaxe's own set is none of these.
        if (SwingSets.TwoHanded(Set) || SwingSets.BothHands(Set)
            || SwingSets.Dual(Set) || SwingSets.AxeFamily(Set))
            bad.Add("the Pickaxe set is two-handed, both-handed, a pair or an axe set");
        // All three overloads must agree, so a pick never gets a different rest whichever way the
        // caller asks.
        foreach (CharacterRig.HeldStyle style in new[] {
                     CharacterRig.RestStyleFor(Archetype.Pickaxe),
                     CharacterRig.RestStyleFor(Archetype.Pickaxe, SheathSlot.Back),
                     CharacterRig.RestStyleFor(forged) })
            if (style != CharacterRig.HeldStyle.AxeRest) bad.Add($"a pickaxe is held {style}, not hung from its head as an axe is");

        // The rig never holds a pick from the back in two hands.
        var state = new CharacterState(Vector3.Zero, 0, 0, 0, 0, false, 0, SwingStyle.Stab,
            0, false, Archetype.Pickaxe, 0, 0, 0, false, 0, 0, RidePose.None, 0, 0,
            default, 0, 0, SheathSlot.Back, false, 0, 1, false, 0, Repose.Standing, 0,
            default, false, default, false, 1f, false);
        // The positional state carries Archetype.Pickaxe and SheathSlot.Back; every other field is
        // zero, false or default, so only those two fields can drive the two-hand answer.
        if (CharacterRig.TwoHanded(in state)) bad.Add("the rig holds a pick from the back in two hands");

        // The charge: one style for the forged pick, the stock pick and the set.
        if (ChargeStyles.Of(forged) != ChargeStyle.Pickaxe || ChargeStyles.Of(stock) != ChargeStyle.Pickaxe
            || ChargeStyles.Of(Set) != ChargeStyle.Pickaxe)
            bad.Add($"a pickaxe charges as {ChargeStyles.Of(forged)}");

        // Never a pair: no blade family, no smallsword fold, and two picks never pair.
        if (DualPairs.FamilyOf(Archetype.Pickaxe) != BladeFamily.None
            || DualPairs.MicroFamily(forged) != BladeFamily.None)
            bad.Add("a pickaxe is in a blade family");
        // Tested both forged to forged and hand-built to hand-built, so pairing is refused
        // whichever path builds the items.
        if (DualPairs.CanPair(forged, PickaxeFixture.Pickaxe(ForgeMaterial.Stone))
            || DualPairs.CanPair(Column(4), Column(4)))
            bad.Add("two picks pair");

        // Mining knows a pick.
        if (!Mining.IsPickaxe(forged) || !Mining.IsPickaxe(stock))
            bad.Add("Mining does not know the pick for a pickaxe");

        // Exhaustiveness, directly: every switch over the style and the set resolves
        // on the Pickaxe.
        try
        {
            // These calls' results are discarded; they are here only so a missing switch arm
            // throws and is caught below as a breach.
            SwingContact.Table(Set);
            SwingContact.SmashKeys(Set);
            SwingSets.ChainLength(Set, CombatTuning.Current);
            SwingSets.SmashStrikeAhead(Set, forged);
            // Each dial must be strictly above zero; the negated > form also catches NaN, which a
            // plain <= 0 would let through.
            for (int blow = 0; blow < SwingContact.BlowCount(Set); blow++)
                if (!(SwingSets.Tempo(Set, blow, CombatTuning.Current) > 0f)
                    || !(SwingSets.Damage(Set, blow, CombatTuning.Current) > 0f)
                    || !(SwingSets.Knock(Set, blow, CombatTuning.Current) > 0f))
                    bad.Add(Name(blow) + ": a dial is not above nought");
            ChargeStyles.NameOf(ChargeStyle.Pickaxe);
            ChargeStyles.Lunge(ChargeStyle.Pickaxe);
            SwingContact.ChargeTable(ChargeStyle.Pickaxe);
            SwingContact.StrikeMoments(ChargeStyle.Pickaxe);
        }
        catch (Exception ex)
        {
            // A throw here becomes a breach message rather than ending the whole check in Check's
            // catch, so the breaches collected before it still print.
            bad.Add("a switch over the Pickaxe set or style threw " + ex.GetType().Name + ": " + ex.Message);
        }

        // The one count the whole system keys on: one dial entry per charge style.
        if (ChargeStyles.Count != Enum.GetValues<ChargeStyle>().Length)
            bad.Add($"ChargeStyles.Count is {ChargeStyles.Count}, there are {Enum.GetValues<ChargeStyle>().Length} styles");
        // The summary prints only on a clean pass, so a failing run shows just the breaches.
        if (bad.Count == 0)
            Console.WriteLine($"    picks of 7, 13, 16 and 20 rows ride " +
                              $"{string.Join(" and ", slots)}, every one the Pickaxe set in one " +
                              $"hand; the forged pick rides the back, head up");

        // Report prints the breaches and turns an empty list into true.
        return Report(bad);
    }

    /// <summary>
    /// PX2 - the chain. Pick Strike, Side Hook, Rockfall: the opener D = M = K = 1,
    /// the means 1 while comboBlowsPickaxe is 3 and while it is 2, Rockfall's knock
    /// the heaviest, every scale modest, Rockfall under the hand axe's Split (a
    /// rock-breaker is a poor weapon), the dial clamped 2..3, a creature's run
    /// Pick Strike/Side Hook/Rockfall.
    /// </summary>
    private static bool PX2Chain()
    {
        var bad = new List<string>();
        // The live, loaded tuning; the variants built below through With leave it unchanged.
        CombatConfig shipped = CombatTuning.Current;

        // The strike names: the headless sheet's pickaxe blow names are this table.
        string blows = string.Join(", ", Enumerable.Range(0, SwingContact.BlowCount(Set))
            .Select(b => SwingContact.BlowName(Set, b)));
        // Order-sensitive: the same names in another order fail.
        if (blows != string.Join(", ", BlowNames)) bad.Add("the table is " + blows);

        // The shipped dial: three, the traditional combo; and each blow's shape.
        if (SwingSets.ChainLength(Set, shipped) != 3)
            bad.Add($"the shipped chain is {SwingSets.ChainLength(Set, shipped)} blows, not 3");
        var expect = new[]
        {
            (SwingStyle.Overhead, ContactKind.Strike),
            (SwingStyle.SweepLeft, ContactKind.Twist),   // a horizontal swing is a Slash
            (SwingStyle.Overhead, ContactKind.Strike),
        };
        // A standing body with no modifiers, so Sample gives the blow's bare shape.
        var standing = new BodyContext(0f, false, false, null);
        for (int blow = 0; blow < 3; blow++)
        {
            BlowContact contact = SwingContact.ContactOf(Set, blow, shipped);
            if (SwingSets.ContactClass(Set, blow) != expect[blow].Item1 || contact.Kind != expect[blow].Item2)
                bad.Add($"{Name(blow)} is {SwingSets.ContactClass(Set, blow)} / {contact.Kind}, " +
                        $"not {expect[blow].Item1} / {expect[blow].Item2}");
            // The contact window must open strictly after the wind apex; a window that opens at
            // the apex would let the wind-up itself hit.
            if (!(contact.From > SwingContact.WindFraction(Set, blow)))
                bad.Add($"{Name(blow)}: the window opens at {contact.From:0.00}, " +
                        $"before the wind apex {SwingContact.WindFraction(Set, blow):0.00}");
            if (contact.Kind == ContactKind.Strike)
            {
                BlowPose pose = SwingContact.Sample(Set, blow, SwingContact.ImpactFraction(Set, blow),
                    default, 0f, shipped, in standing);
                // For chops the arm angle at impact must have already come down to the overhead
                // contact gate; otherwise the window opens on a pose that cannot land.
                if (!(pose.A <= shipped.OverheadContactAngle))
                    bad.Add($"{Name(blow)}: the arm is at {pose.A:0.00} at the impact, " +
                            $"the chop's gate opens at {shipped.OverheadContactAngle:0.00}");
            }
        }

        // Three blows and two: the mean D and M still 1, the opener 1 / 1 / 1.
        foreach (int length in new[] { 3, 2 })
        {
            // Each length runs against its own copied config, so the two runs cannot leak into
            // each other or into shipped.
            CombatConfig config = With(c => c.ComboBlowsPickaxe = length);
            if (SwingSets.ChainLength(Set, config) != length)
            { bad.Add($"comboBlowsPickaxe {length} makes a chain of {SwingSets.ChainLength(Set, config)}"); continue; }
            if (SwingSets.Tempo(Set, 0, config) != 1f || SwingSets.Damage(Set, 0, config) != 1f
                || SwingSets.Knock(Set, 0, config) != 1f)
                bad.Add($"at {length} the opener is not 1 / 1 / 1");
            float tempo = 0, damage = 0;
            for (int blow = 0; blow < length; blow++)
            { tempo += SwingSets.Tempo(Set, blow, config); damage += SwingSets.Damage(Set, blow, config); }
            // Blows are normalised so the average tempo and damage over the chain are exactly 1;
            // for example 0.9, 1.0 and 1.1 average to 1. The 1e-4 tolerance covers float rounding.
            if (MathF.Abs(tempo / length - 1f) > 1e-4f || MathF.Abs(damage / length - 1f) > 1e-4f)
                bad.Add($"at {length} blows the mean D is {tempo / length:0.0000} and the mean M {damage / length:0.0000}, not 1");
            // The last blow is the heavier finisher.
            int last = SwingSets.BlowAt(Set, length - 1, config);
            // Blow 2 is Rockfall, so a chain of two drops the middle blow, not the finisher.
            if (last != 2) bad.Add($"at {length} the chain does not end on Rockfall (blow {last + 1})");
        }
        // Confirms the two-blow chain's second slot is Rockfall, so two blows run Pick Strike then
        // Rockfall.
        if (SwingSets.BlowAt(Set, 1, With(c => c.ComboBlowsPickaxe = 2)) != 2)
            bad.Add("a chain of two is not the Pick Strike and Rockfall");

        // The clamp 2..3.
        if (SwingSets.ChainLength(Set, With(c => c.ComboBlowsPickaxe = 9)) != 3
            || SwingSets.ChainLength(Set, With(c => c.ComboBlowsPickaxe = 0)) != 2)
            bad.Add("comboBlowsPickaxe is not clamped 2..3");

        // K: Rockfall's knock is the heaviest of the chain.
        if (!(SwingSets.Knock(Set, 2, shipped) > SwingSets.Knock(Set, 1, shipped))
            || !(SwingSets.Knock(Set, 2, shipped) > 1f))
            bad.Add($"Rockfall's knock {SwingSets.Knock(Set, 2, shipped):0.00} is not the heaviest");

        // The scales stay modest: the pick is a poor weapon - under the hand axe's
        // Split, its blows' own scales 1.2 at most.
        for (int blow = 0; blow < 3; blow++)
            if (SwingSets.Damage(Set, blow, shipped) > 1.2f)
                bad.Add($"{Name(blow)} lands {SwingSets.Damage(Set, blow, shipped):0.00} of the " +
                        "weapon's blow - a pick's are modest (1.2 at most)");
        // The hand axe's last blow at its shipped length, used as the Split the pick's finisher
        // must stay below.
        float axeSplit = SwingSets.Damage(SwingSet.Axe1H, SwingSets.ChainLength(SwingSet.Axe1H, shipped) - 1, shipped);
        if (!(SwingSets.Damage(Set, 2, shipped) < axeSplit))
            bad.Add($"Rockfall lands {SwingSets.Damage(Set, 2, shipped):0.00} of a blow, the hand " +
                    $"axe's Split {axeSplit:0.00}: the pick is not the poorer weapon");

        // A creature's run of three is Pick Strike, Side Hook, Rockfall, and it
        // repeats in that order.
        string run = string.Join(", ", Enumerable.Range(0, 6).Select(k => SwingContact
            .BlowName(Set, SwingSets.BlowAt(Set, k, 3))));
        if (run != "Pick Strike, Side Hook, Rockfall, Pick Strike, Side Hook, Rockfall")
            bad.Add("a creature's run of three is " + run);

        if (bad.Count == 0)
            Console.WriteLine($"    D {string.Join(" / ", Enumerable.Range(0, 3).Select(b => SwingSets.Tempo(Set, b, shipped).ToString("0.00")))}, " +
                              $"M {string.Join(" / ", Enumerable.Range(0, 3).Select(b => SwingSets.Damage(Set, b, shipped).ToString("0.00")))}, " +
                              $"K {string.Join(" / ", Enumerable.Range(0, 3).Select(b => SwingSets.Knock(Set, b, shipped).ToString("0.00")))}; " +
                              $"the Split lands {axeSplit:0.00}");
        return Report(bad);
    }

    /// <summary>
    /// PX3 - the jump and smash is the pick's own. Everything is read from
    /// <see cref="SwingContact"/>'s one table; the only hard-coded thing is the
    /// claim that the smash keeps the left hand off the weapon (the free arm swings).
    /// </summary>
    private static bool PX3Smash()
    {
        var bad = new List<string>();
        // Read once, so every phase and the strike point use the same tuning.
        CombatConfig config = CombatTuning.Current;

        // The smash's keys are the pick's own, in the one table - never another set's.
        SwingContact.SmashDef keys = SwingContact.SmashKeys(Set);
        // Both the reference and the value are compared, so a copy of another set's keys fails as
        // surely as sharing the same object.
        foreach (SwingSet other in Enum.GetValues<SwingSet>().Where(s => s != Set))
            if (ReferenceEquals(keys, SwingContact.SmashKeys(other)) || keys == SwingContact.SmashKeys(other))
                bad.Add($"the pick's smash keys are the {other}'s");

        // The gather lifts the pick up over the head and back, the left arm swinging
        // to carry it.
        if (!(keys.G.A > 3f) || !(keys.G.Pitch > 1f))
            bad.Add($"the gather does not lift the pick up over the head and back " +
                    $"(A {keys.G.A:0.00}, pitch {keys.G.Pitch:0.00})");
        // The free arm must swing one way on the gather and the other way at the impact; a zero at
        // either end counts as no swing.
        if (keys.G.FreeArm <= 0f || keys.I.FreeArm >= 0f)
            bad.Add("the free arm does not swing: a pick is smashed in one hand");

        // Every phase builds finite pose numbers and keeps the left hand off the haft.
        var press = new BlowPose(0.5f, 0f, -0.7f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, false,
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        foreach (SmashPhase phase in new[] { SmashPhase.Gather, SmashPhase.Dive, SmashPhase.Impact, SmashPhase.Recover })
        {
            BlowPose pose = SwingContact.SmashPose(Set, phase, 0.6f, press, config);
            // Summing the fields means one NaN or infinity in any of them makes the sum
            // non-finite, so a single test covers all five.
            if (!float.IsFinite(pose.A + pose.Yw + pose.Pitch + pose.Bend + pose.DipMetres))
                bad.Add($"the smash's {phase} has a number that is not a number");
            // Grip is compared exactly with zero; any left-hand weight on the haft breaks the
            // one-hand rule.
            if (pose.Grip != 0f)
                bad.Add($"the smash's {phase} puts the left hand on the haft (grip {pose.Grip}): one hand");
        }

        // The drawn pose's head reaches where the strike point rule says, and its
        // lowest point at the held impact sits between 8 cm under the floor and
        // 5 cm over it.
        FrameReport impact = PoseSheet.Make(new SheetOptions
        {
            Weapon = "forged-pickaxe", State = "smash", Frames = 2, Views = new[] { "side" }, Px = 0.25f,
        }).Frames.FirstOrDefault(f => f.Row.StartsWith("RECOVER", StringComparison.Ordinal) && f.Index == 0);
        // The held impact is the first frame of the RECOVER row; with Frames = 2 there is only one
        // candidate at index 0.
        if (impact == null || !impact.HasWeapon)
            bad.Add("FLOOR: the sheet's smash has no held-impact frame with the pick in it");
        else
        {
            // Strike point = the tuning's ahead distance times the pick's own factor, in metres,
            // compared against the drawn tip's X with a 0.15 m tolerance.
            float metres = config.AirSmashStrikeAheadMetres
                * SwingSets.SmashStrikeAhead(Set, PickaxeFixture.Pickaxe(ForgeMaterial.Iron));
            if (MathF.Abs(metres - impact.TipMetres.X) > 0.15f)
                bad.Add($"the rig draws the pick's head {impact.TipMetres.X:0.00} m ahead " +
                        $"at the held impact, the strike point rule says {metres:0.00} m " +
                        $"(within 0.15 owed)");
            float low = impact.LowestSolidMetres;
            // The open interval −0.08..0.05 m: into the ground by at most 8 cm, never more than 5
            // cm above it.
            if (!(low > -0.08f && low < 0.05f))
                bad.Add($"the head's lowest point is {impact.LowestSolidMetres:0.000} m at the held impact: " +
                        "driven into the ground, at the bite");
            // bad is empty only when every check in PX3 so far passed, so the summary prints only
            // on a clean check.
            if (bad.Count == 0)
                Console.WriteLine($"    the head drawn {impact.TipMetres.X:0.00} m ahead, " +
                                  $"the rule {metres:0.00} m; its lowest point " +
                                  $"{impact.LowestSolidMetres:0.000} m");
        }
        return Report(bad);
    }

    /// <summary>
    /// PX4 - the charged attack is ROCKBREAKER, resolved by the style, the name and
    /// the blow index; the eighth entry of every per-style dial, its damage the
    /// lowest of the eight and under the axe's; and an older combat.json with
    /// seven entries loads the shipped eighth and is written back with it.
    /// </summary>
    private static bool PX4Charge()
    {
        var bad = new List<string>();
        // The loaded file and the code's defaults are compared below; an absent entry in the file
        // should come back as the code's value.
        CombatConfig config = CombatTuning.Current;   // the shipped file
        var shippedConfig = new CombatConfig();       // the code defaults

        // The move: resolved by the style, the style name, the blow index.
        int blow = SwingContact.ChargeBlowOf(ChargeStyle.Pickaxe);
        if (ChargeStyles.NameOf(ChargeStyle.Pickaxe) != "ROCKBREAKER"
            || SwingContact.ChargeName(ChargeStyle.Pickaxe) != "Rockbreaker")
            bad.Add($"the move is {ChargeStyles.NameOf(ChargeStyle.Pickaxe)} / " +
                    SwingContact.ChargeName(ChargeStyle.Pickaxe));
        // The blow index is carried in a byte, so it must be no greater than 255 as well as
        // round-trip to the style.
        if (!SwingContact.IsChargeBlow(blow) || SwingContact.ChargeStyleOf(blow) != ChargeStyle.Pickaxe
            || blow > byte.MaxValue)
            bad.Add($"the charge blow {blow} does not come back as the style " +
                    "(or will not fit the wire's byte)");

        // The data reads as code: the charge blow is Rockbreaker, an overhead
        // strike, struck by the right hand.
        if (SwingContact.BlowName(Set, blow) != "Rockbreaker"
            || SwingSets.ContactClass(Set, blow) != SwingStyle.Overhead)
            bad.Add($"blow {blow} of the set is {SwingContact.BlowName(Set, blow)} " +
                    $"({SwingSets.ContactClass(Set, blow)})");
        if (SwingSets.StrikesOf(Set, blow) != BladeStrikes.Right)
            bad.Add("Rockbreaker strikes with the empty hand");

        // One strike, at the impact.
        float[] moments = SwingContact.StrikeMoments(ChargeStyle.Pickaxe);
        float wind = SwingContact.ChargeWind(ChargeStyle.Pickaxe);
        float impact = SwingContact.ImpactFraction(Set, blow);
        // Exactly one strike moment, equal to the impact fraction within 1e-6, and the wind must
        // finish strictly before it.
        if (moments.Length != 1 || MathF.Abs(moments[0] - impact) > 1e-6f || !(wind < impact))
            bad.Add($"Rockbreaker strikes at {string.Join(", ", moments)}, its impact is {impact:0.00} " +
                    $"after the wind {wind:0.00}: one strike at the impact");

        // The eighth entry of every per-style dial; the damage the lowest of the eight.
        foreach ((string dial, float[] loaded, float[] code) in new[]
        {
            ("chargeSeconds", config.ChargeSeconds, shippedConfig.ChargeSeconds),
            ("chargeStrikeSeconds", config.ChargeStrikeSeconds, shippedConfig.ChargeStrikeSeconds),
            ("chargeStamina", config.ChargeStamina, shippedConfig.ChargeStamina),
            ("chargeDamage", config.ChargeDamage, shippedConfig.ChargeDamage),
            ("chargeKnock", config.ChargeKnock, shippedConfig.ChargeKnock),
        })
        {
            // Both the code defaults and the loaded arrays must have one entry per style; a short
            // loaded array means a file was not padded on load.
            if (code.Length != ChargeStyles.Count)
                bad.Add($"the code's {dial} has {code.Length} entries, there are {ChargeStyles.Count} styles");
            if (loaded.Length != ChargeStyles.Count)
                bad.Add($"the loaded {dial} has {loaded.Length} entries");
            // ChargeDial on an array of the right length should return the code's value whenever
            // the file matches; a mismatch flags a loaded entry that drifted.
            if (Player.ChargeDial(loaded, code, ChargeStyle.Pickaxe) != code[ChargeStyles.Index(ChargeStyle.Pickaxe)])
                bad.Add($"the loaded {dial} reads {Player.ChargeDial(loaded, code, ChargeStyle.Pickaxe)} " +
                        $"for the pickaxe, the code says {code[ChargeStyles.Index(ChargeStyle.Pickaxe)]}");
        }
        float damage = Player.ChargeDial(config.ChargeDamage, shippedConfig.ChargeDamage, ChargeStyle.Pickaxe);
        if (!(damage < Player.ChargeDial(config.ChargeDamage, shippedConfig.ChargeDamage, ChargeStyle.Axe)))
            bad.Add($"Rockbreaker's damage {damage} is not under the axe's Cleaver");
        // Strictly below every other style, so a tie with any of them fails.
        foreach (ChargeStyle other in Enum.GetValues<ChargeStyle>().Where(s => s != ChargeStyle.Pickaxe))
            if (!(damage < Player.ChargeDial(config.ChargeDamage, shippedConfig.ChargeDamage, other)))
                bad.Add($"Rockbreaker's damage {damage} is not under {other}'s");

        var lunge = ChargeStyles.Lunge(ChargeStyle.Pickaxe);
        // Item3 is compared as the lunge speed: it must be above zero but below the axe's.
        if (!(lunge.Item3 > 0f) || !(lunge.Item3 < ChargeStyles.Lunge(ChargeStyle.Axe).Item3))
            bad.Add($"the lunge is {lunge.Item3} m/s - a short step into the blow, under the axe's");
        if (ChargeStyles.Hop(ChargeStyle.Pickaxe).Item3 != 0f)
            bad.Add("Rockbreaker ends with a hop");

        // An older file: a combat.json without an eighth entry loads the shipped
        // style from the code, and is re-written with it.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_pickaxe_px4_" + Guid.NewGuid());
        // Saved before the load below replaces Current; the finally restores it even when a check
        // throws.
        CombatConfig keep = CombatTuning.Current;
        try
        {
            Directory.CreateDirectory(scratch);
            // Comments and trailing commas are allowed because the shipped file may contain them;
            // a strict parse would throw before the test started.
            JsonObject shippedJson = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.ContentRoot, "combat.json")),
                    default, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!
                .AsObject();
            string[] dials = { "chargeSeconds", "chargeStrikeSeconds", "chargeStamina", "chargeDamage", "chargeKnock" };
            var originals = new Dictionary<string, float[]>();
            foreach (string dial in dials)
            {
                JsonArray array = shippedJson[dial]!.AsArray();
                while (array.Count > ChargeStyles.Count - 1) array.RemoveAt(array.Count - 1);
                originals[dial] = array.Select(v => v!.GetValue<float>()).ToArray();
                // A value unlike the shipped one, so a load that replaced the whole array with
                // defaults shows up as a mismatch on entry 0.
                if (dial == "chargeDamage") array[0] = 2.25f;   // a marked value: their own, never defaulted
            }
            File.WriteAllText(Path.Combine(scratch, "combat.json"),
                shippedJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

            // Loading from the scratch folder replaces CombatTuning.Current; the file there is
            // also where the write-back is read from.
            CombatTuning.Load(scratch);
            CombatConfig old = CombatTuning.Current;
            foreach (string dial in dials)
            {
                // Maps the camel-case JSON name to the property by upper-casing only the first
                // letter; chargeDamage becomes ChargeDamage.
                var property = typeof(CombatConfig).GetProperty(char.ToUpperInvariant(dial[0]) + dial[1..])!;
                var loaded = (float[])property.GetValue(old)!;
                var code = (float[])property.GetValue(shippedConfig)!;
                if (loaded.Length != ChargeStyles.Count)
                { bad.Add($"the seven-entry {dial} loaded as {loaded.Length} entries"); continue; }
                // The missing last entry must come from the code's defaults.
                if (loaded[ChargeStyles.Count - 1] != code[ChargeStyles.Count - 1])
                    bad.Add($"the seven-entry {dial} loaded {loaded[ChargeStyles.Count - 1]} for the pickaxe, " +
                            $"the shipped {code[ChargeStyles.Count - 1]}");
                // Every entry the file did have must survive as written, including the marked
                // 2.25.
                for (int i = 0; i < ChargeStyles.Count - 1; i++)
                    if (loaded[i] != (dial == "chargeDamage" && i == 0 ? 2.25f : originals[dial][i]))
                        bad.Add($"the seven-entry {dial}[{i}] loaded {loaded[i]}, the file said " +
                                $"{(dial == "chargeDamage" && i == 0 ? 2.25f : originals[dial][i])}");
            }

            // Reads the file back after the load, so the check below sees whether the load rewrote
            // it with the full length.
            string rewritten = File.ReadAllText(Path.Combine(scratch, "combat.json"));
            using var doc = JsonDocument.Parse(rewritten);
            foreach (string dial in dials)
                if (doc.RootElement.GetProperty(dial).GetArrayLength() != ChargeStyles.Count)
                    bad.Add($"the write-back left {dial} at {doc.RootElement.GetProperty(dial).GetArrayLength()} entries");
        }
        finally { CombatTuning.Swap(keep); try { Directory.Delete(scratch, recursive: true); } catch (IOException) { } }

        if (bad.Count == 0)
            Console.WriteLine($"    ROCKBREAKER, blow {blow}: charge " +
                              $"{Player.ChargeDial(config.ChargeSeconds, shippedConfig.ChargeSeconds, ChargeStyle.Pickaxe):0.00} s, strike " +
                              $"{Player.ChargeDial(config.ChargeStrikeSeconds, shippedConfig.ChargeStrikeSeconds, ChargeStyle.Pickaxe):0.00} s, stamina " +
                              $"{Player.ChargeDial(config.ChargeStamina, shippedConfig.ChargeStamina, ChargeStyle.Pickaxe):0}, " +
                              $"damage x{damage:0.00} (the axe x" +
                              $"{Player.ChargeDial(config.ChargeDamage, shippedConfig.ChargeDamage, ChargeStyle.Axe):0.00}), " +
                              $"knock x{Player.ChargeDial(config.ChargeKnock, shippedConfig.ChargeKnock, ChargeStyle.Pickaxe):0.00}; " +
                              "a seven-entry file loads and is written back with eight");
        return Report(bad);
    }

    /// <summary>One Player holding the pick in the headless world the work strike checks use.</summary>
    private sealed class Yard : IDisposable
    {
        /// <summary>
        /// A unique folder per yard for the item database, deleted in Dispose.
        /// </summary>
        private readonly string _scratch = Path.Combine(Path.GetTempPath(),
            "belnozo_pickaxe_" + Guid.NewGuid());
        private readonly FlatAim _aim = new();
        private readonly ISoundSink _previousSink;

        public Yard(ItemDefinition pick)
        {
            // The previous sink is kept and put back on Dispose, so the yard leaves the global
            // sound override as it found it.
            _previousSink = Sfx.Override;
            Sfx.Override = new Quiet();   // a strike sound travels; silence is one interface
            // Wild spawns are off, so the only creature near the player is the dummy the test
            // places.
            Entities = new EntityManager(new VoxelWorld(null!, seed: 4242),
                new ItemDatabase(_scratch), seed: 7) { SuppressWildSpawns = true };
            Player = new Player { Position = new Vector3(200f, 64f, 200f) };
            Player.Inventory.TryAdd(pick);
            Player.Hotbar.Store(0, pick);
            Player.Hotbar.Select(0);
            Player.Equipment.Equip(pick);
            // Twenty frames let the player land before any timing is measured, so the fall does
            // not eat into the strike's frames.
            for (int i = 0; i < 20; i++)                // let it settle onto the ground
                Player.Update(Flat, Frame60, Vector3.Zero, false, false, false, 0f);
        }

        /// <summary>One 60 Hz frame with the attack input the way the game composes it.</summary>
        public void Frame(bool held = false, bool press = false)
        {
            // A press goes in before the aim and step, in the same order as a frame in the game.
            if (press) PlayerCombat.Press(Player, _aim, false);
            var hands = new CombatHands(true, held, false, false, false, false);
            AimState aim = PlayerCombat.TakeAim(Player, hands, 0f);
            Player.Update(Flat, Frame60, Vector3.Zero, false, false, false, 0f);
            PlayerCombat.Step(Player, Entities, Flat, hands, aim, _aim, Frame60);
        }

        /// <summary>A dummy standing <paramref name="gapMetres"/> ahead of the Player.</summary>
        public Mob Dummy(float gapMetres)
        {
            // Adds half the mob's width to the gap, so the gap is measured to the mob's near face,
            // not its centre.
            float width = MobKind.Skeleton.Width * 0.5f;
            // The gap is in metres and converted to voxels; the offset is along +X, the direction
            // FlatAim faces.
            Vector3 at = Player.Position + new Vector3(WorldScale.ToVoxels(gapMetres) + width, 0, 0);
            var mob = new Mob(MobKind.Skeleton, at with { Y = 64f }, 1, new Random(5),
                ringScales: (400f, 1f, 1f));
            Entities.AddMobForChecks(mob);
            return mob;
        }

        public EntityManager Entities { get; }
        public Player Player { get; }

        public void Dispose()
        {
            Sfx.Override = _previousSink;
            try { if (Directory.Exists(_scratch)) Directory.Delete(_scratch, recursive: true); }
            catch (IOException) { }
        }
    }

    /// <summary>Level ground top at <see cref="Ground.Top"/>, stone below it, air above.</summary>
    private sealed class Ground : IVoxelSource
    {
        public const float Top = 64f;
        /// <summary>
        /// Solid below Top, air from Top up, so the floor surface is at y = 64.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class FlatAim : ICombatAim
    {
        public Vector3 FlatForward => Vector3.UnitX;
        /// <summary>
        /// A point far out along +X at roughly chest height, so the aim runs straight ahead.
        /// </summary>
        public Vector3 Crosshair => new(100000f, 65.6f, 200f);
        public Vector3? Muzzle(Player player) => null;
        public Vector3? SpearCentre(Player player) => null;
        public void Kick(float pitch) { }
        public void Eat(Player player, ItemDefinition meal) { }
    }

    /// <summary>The level ground the yard stands on.</summary>
    private static readonly Ground Flat = new();

    private sealed class Quiet : ISoundSink
    {
        public void Play(string name, float volume = 1, float pitch = 1) { }
        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1) { }
        public int PlayIn(string name, float seconds, float volume = 1, float pitch = 1) => 0;
        public void Cancel(int ticket) { }
    }

    /// <summary>PX5 - the work strike: exactly the seconds asked, the Pick Strike, no hit, no stamina, the blow after it a blow.</summary>
    private static bool PX5WorkStrike()
    {
        var bad = new List<string>();
        CombatConfig config = CombatTuning.Current;
        ItemDefinition pick = PickaxeFixture.Pickaxe(ForgeMaterial.Iron);
        // Crit chance is zeroed so a single hit is not randomly scaled, and the damage checks stay
        // reproducible.
        pick.SetStat(StatKind.CritChance, 0f);   // deterministic
        using var yard = new Yard(pick);
        Player player = yard.Player;
        Mob dummy = yard.Dummy(0.6f);
        float health0 = dummy.Health;
        float stamina0 = player.Stamina;

        // The strike: the Pick Strike, asked for 0.6 s (over minBlowSeconds), flagged,
        // and a swing in every question a work strike does not answer differently.
        if (!player.BeginWorkStrike(0.6f)) return Report(new List<string> { "BeginWorkStrike refused a body standing with a pick in its hand" });
        if (!player.IsWorkStrike || !player.IsSwinging) bad.Add("the work strike is not a work strike, or not a swing");
        if (player.SwingSet != SwingSet.Pickaxe) bad.Add($"the work strike swings the {player.SwingSet} set");
        if (player.SwingBlow != SwingSets.BlowAt(SwingSet.Pickaxe, 0, config)
            || SwingContact.BlowName(SwingSet.Pickaxe, player.SwingBlow) != "Pick Strike")
            bad.Add($"the work strike is blow {player.SwingBlow} ({SwingContact.BlowName(SwingSet.Pickaxe, player.SwingBlow)}), " +
                    "not the opener, the Pick Strike");
        // The 0.6 s ask is above minBlowSeconds, so it must come back unchanged within 1e-5.
        if (MathF.Abs(player.SwingDuration - 0.6f) > 1e-5f)
            bad.Add($"the work strike runs {player.SwingDuration:0.000} s, not the {0.6f} s asked");
        if (player.SwingDamageScale != 0f) bad.Add($"the work strike deals {player.SwingDamageScale} of a blow");

        // Frame by frame, through PlayerCombat.Step: the arc crosses the creature
        // without a hit, no stamina is spent, and the body keeps a drawn pose.
        int frames = 0, drawn = 0;
        float lastT = 0f;
        // The 120-frame cap (two seconds) stops a swing that never ends from hanging the
        // self-test.
        while (player.IsSwinging && frames < 120)
        {
            yard.Frame();
            frames++;
            if (player.IsSwinging)
            {
                if (!player.IsWorkStrike)
                { bad.Add($"frame {frames}: the strike stopped being a work strike while it swung"); break; }
                // Counts frames with a fighting pose; the check below needs at least half of them
                // drawn for the swing to be visible.
                if (CharacterRig.FightingPose(CharacterState.Of(player), true) is not null) drawn++;
                lastT = player.SwingProgress;
            }
        }
        float seconds = frames * Frame60;
        // Frame counting can run up to a couple of frames over or under, so 2.5 frames of slack is
        // allowed on 0.6 s.
        if (MathF.Abs(seconds - 0.6f) > 2.5f * Frame60)
            bad.Add($"the work strike ran {seconds:0.000} s, not {0.6f} s");
        if (dummy.Health < health0) bad.Add($"the creature in the arc took {health0 - dummy.Health:0.0} from a strike at a rock");
        if (player.Stamina < stamina0 - 1e-3f) bad.Add($"the work strike spent {stamina0 - player.Stamina:0.0} stamina");
        if (drawn < frames / 2) bad.Add($"the work strike was drawn in {drawn} of {frames} frames: the swing is not seen");

        // The flag dies with the swing.
        if (player.IsWorkStrike) bad.Add("the work strike outlived its swing");

        // A strike begun the moment the last one ended starts from the pose that
        // one ended on: no snap between strikes at a rock.
        float seam = float.NaN;
        var endPose = CharacterRig.FightingPose(CharacterState.Of(player), true);
        // The second strike starts on the very frame the first ended, with no frames between; the
        // seam is the total absolute difference across seven angles.
        if (endPose is BlowPose end && player.BeginWorkStrike(0.6f)
            && CharacterRig.FightingPose(CharacterState.Of(player), true) is BlowPose startPose)
        {
            seam = MathF.Abs(end.A - startPose.A) + MathF.Abs(end.Yw - startPose.Yw)
                   + MathF.Abs(end.Pitch - startPose.Pitch) + MathF.Abs(end.Roll - startPose.Roll)
                   + MathF.Abs(end.Twist - startPose.Twist) + MathF.Abs(end.Bend - startPose.Bend)
                   + MathF.Abs(end.Turn - startPose.Turn);
            // 0.05 rad summed across all seven angles is allowed before the new strike counts as a
            // snap.
            if (seam > 0.05f)
                bad.Add($"a strike begun the moment the last one ended starts {seam:0.000} rad " +
                        "from the pose that one ended on: the pick snaps between two strikes at a rock");
        }
        else bad.Add("FLOOR: no drawn pose at the end of one strike and the start of the next");
        // Runs the second strike out, with a 60-frame cap, before checking the dummy again.
        for (int f = 0; f < 60 && player.IsSwinging; f++) yard.Frame();
        if (dummy.Health < health0) bad.Add("the second strike at the rock struck the creature");

        // The named floor is a floor: a shorter ask runs at the minimum duration.
        if (player.BeginWorkStrike(0.05f) && MathF.Abs(player.SwingDuration - config.MinBlowSeconds) > 1e-5f)
            bad.Add($"a 0.05 s strike runs {player.SwingDuration:0.000} s, not minBlowSeconds {config.MinBlowSeconds}");
        for (int f = 0; f < 60 && player.IsSwinging; f++) yard.Frame();
        // Ninety idle frames let the recovery after the strikes run out, so the press below starts
        // a fresh swing instead of being swallowed.
        for (int f = 0; f < 90; f++) yard.Frame();              // rest out the recovery a real swing owes

        yard.Frame(held: true, press: true);
        if (!player.IsSwinging) bad.Add("the press after the work strike started no swing");
        if (player.IsWorkStrike) bad.Add("the press after the work strike is a work strike");
        if (!(player.SwingDamageScale > 0f)) bad.Add($"the press after the work strike deals {player.SwingDamageScale} of a blow");
        // Steps until the dummy loses health or 90 frames pass, whichever comes first.
        for (int f = 0; f < 90 && dummy.Health >= health0; f++) yard.Frame();
        if (!(dummy.Health < health0)) bad.Add("the blow after the work strike struck nothing");

        if (bad.Count == 0)
            Console.WriteLine($"    a {0.6f} s strike ran {seconds:0.000} s ({frames} frames, " +
                              $"drawn in {drawn}, the last at {lastT:0.00} of its way), struck nothing and " +
                              $"spent nothing; the next strike began {seam:0.000} rad from where it ended; " +
                              $"the blow pressed after it took {health0 - dummy.Health:0.0}");
        return Report(bad);
    }

    #endregion

    #region The §11 rung's poses

    private sealed record Kit(string Id, ItemDefinition Item, ItemFrame Frame, float Scale,
        CharacterRig.HeldStyle Style, Equipment Equipment, SheathSlot Sheath)
    {
        /// <summary>
        /// The weapon as the rig takes it in hand; the trailing values are fixed flags and offsets.
        /// </summary>
        public CharacterRig.WeaponInHand InHand => new(Frame, Scale, Style, false, 0f, false, null);
        public Archetype Held => Item.Archetype;
    }

    private static Kit KitOf(string id, ItemDefinition item)
    {
        var equipment = new Equipment();
        equipment.Equip(item);
        return new(id, item,
            HeadlessModels.Weapon(item).Frame, RangedHold.ItemScaleFor(item),
            CharacterRig.RestStyleFor(item), equipment, Sheaths.SlotFor(item));
    }

    /// <summary>
    /// A standing body at progress into the cue's blow; the class comes from the cue's own set and
    /// blow so the state and the cue agree.
    /// </summary>
    private static CharacterState StateOf(Kit kit, SwingCue cue, float progress) => new(
        Vector3.Zero, 0f, 0f, 0.9f, 0f, true,
        progress, Belnozo.Entities.SwingSets.ContactClass(cue.Set, cue.Blow), 0f, false,
        kit.Held, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f, default, 0f, 0f, kit.Sheath, false, 0f, 1f, false, 0f,
        Repose.Standing, 0f,
        cue, false, default, false, 1f, false);

    /// <summary>
    /// With a previous blow, the entry records a blow-to-blow chain with blend 1; without one it is
    /// a default entry, as when a swing starts from the carry.
    /// </summary>
    private static SwingCue BlowCue(int blow, int length, int? from = null) => new(true,
        SwingSet.Pickaxe, blow,
        from is { } previous
            ? new BlowEntry(EntryKind.Blow, SwingSet.Pickaxe, previous, 1f, SheathSlot.None, 0f, 0f)
            : default,
        from is null ? 0f : 1f, default,
        0f, 0f, SmashPhase.Gather, 0f, 1f, false, 0f, length, null, null, null);

    private static Vector3 RightHand(CharacterRig.RigMatrices m)
        => Vector3.Transform(ModelLibrary.HandRight, m.ArmRight) + m.Position;

    private static Vector3 LeftHand(CharacterRig.RigMatrices m)
        => Vector3.Transform(ModelLibrary.HandLeft, m.ArmLeft) + m.Position;

    /// <summary>
    /// Model space to world space through the weapon matrix, then shifted by the weapon's origin.
    /// </summary>
    private static Vector3 Point(CharacterRig.RigMatrices m, Vector3 model)
        => Vector3.Transform(model, m.Weapon!.Value) + m.WeaponOrigin;

    /// <summary>The drawn pick in world units: the haft's centreline, the head across, and its two tips.</summary>
    private static List<Vector3> Outline(Kit kit, CharacterRig.RigMatrices m)
    {
        ItemFrame frame = kit.Frame;
        var points = new List<Vector3>();
        // 33 points spaced evenly along the filled height of the haft's centreline.
        for (int i = 0; i <= 32; i++)                  // along the haft's centreline
            points.Add(Point(m, new Vector3(frame.LocalPivot.X,
                float.Lerp(frame.FilledLow.Y, frame.FilledHigh.Y, i / 32f), frame.LocalPivot.Z)));
        // The head is sampled at 90% of the filled height and the tips at 80%, both relative to
        // the filled extent.
        float head = float.Lerp(frame.FilledLow.Y, frame.FilledHigh.Y, 0.9f);     // across the head
        float over = float.Lerp(frame.FilledLow.Y, frame.FilledHigh.Y, 0.8f);     // the tips' height
        for (int i = 0; i <= 12; i++)
            points.Add(Point(m, new Vector3(float.Lerp(frame.FilledLow.X, frame.FilledHigh.X, i / 12f),
                head, frame.LocalPivot.Z)));
        // The tips sit half a unit in from each edge; they are added last so LowPoint can find
        // them at [^1] and [^2].
        points.Add(Point(m, new Vector3(frame.FilledLow.X + 0.5f, over, frame.LocalPivot.Z)));
        points.Add(Point(m, new Vector3(frame.FilledHigh.X - 0.5f, over, frame.LocalPivot.Z)));
        return points;
    }

    /// <summary>The drawn pick's top point on the haft's centreline.</summary>
    private static Vector3 Crown(Kit kit, CharacterRig.RigMatrices m)
        => Point(m, new Vector3(kit.Frame.LocalPivot.X, kit.Frame.FilledHigh.Y, kit.Frame.LocalPivot.Z));

    /// <summary>The drawn pick's deepest point: the lower of the head's two tips.</summary>
    private static Vector3 LowPoint(Kit kit, CharacterRig.RigMatrices m)
    {
        List<Vector3> points = Outline(kit, m);
        // Depends on Outline's order: the last two points are the tips.
        return points[^1].Y < points[^2].Y ? points[^1] : points[^2];
    }

    /// <summary>PX6 - wound and at the impact, through the REAL rig, the sample chain drawn clear of the body.</summary>
    private static bool PX6Poses()
    {
        var bad = new List<string>();
        (Vector3 torsoLow, Vector3 torsoHigh, Vector3 headLow, Vector3 headHigh) = TwoHandSelfTest.BodyBoxes();

        var kits = new[]
        {
            KitOf("forged pick", PickaxeFixture.Pickaxe(ForgeMaterial.Iron)),
            KitOf("stone pick", PickaxeFixture.Pickaxe(ForgeMaterial.Stone)),
            KitOf("stock Pickaxe", RigGolden.StockWeapon(Archetype.Pickaxe)),
        };
        int frames = 0;
        foreach (Kit kit in kits)
            foreach (int chain in new[] { 3, 2 })                 // three blows, then two
                foreach (bool chained in new[] { false, true })
                    for (int blow = 0; blow < chain; blow++)
                    {
                        // The real blow at this chain slot, so a two-blow chain's second slot is
                        // Rockfall, not the Side Hook.
                        int current = SwingSets.BlowAt(Set, blow, chain);
                        // Chaining from the slot before, wrapping around, so slot 0 chains from
                        // the last blow.
                        int? previous = chained ? SwingSets.BlowAt(Set, (blow + chain - 1) % chain, chain) : null;
                        // 41 samples from progress 0 to 1, both ends included.
                        for (int f = 0; f <= 40; f++)
                        {
                            float progress = f / 40f;
                            var m = Rig.Matrices(StateOf(kit, BlowCue(current, chain, previous), progress),
                                kit.Equipment, true, kit.InHand);
                            Frame(kit, m, $"{kit.Id} {Name(current)} of {chain}, {(chained ? "chained" : "from the carry")}, at {progress:0.000}");
                            frames++;
                        }
                    }

        // The charge's release is a pose of its own: the strike of a ROCK BREAKER.
        int rockbreaker = SwingContact.ChargeBlowOf(ChargeStyle.Pickaxe);
        foreach (Kit kit in kits)
            for (int f = 0; f <= 40; f++)
            {
                // Cued as blow index 3 with no previous blow, so the charge always starts from the
                // carry.
                var cue = BlowCue(rockbreaker, 3, null);
                var m = Rig.Matrices(StateOf(kit, cue, f / 40f), kit.Equipment, true, kit.InHand);
                Frame(kit, m, $"{kit.Id} Rockbreaker at {f / 40f:0.000}");
                frames++;
            }

        // Reference points the prose pins to real numbers.
        Kit pick = kits[0];
        // Mid always uses the forged iron pick and a three-blow chain.
        CharacterRig.RigMatrices wound = Mid(0, SwingContact.WindFraction(Set, 0));
        CharacterRig.RigMatrices impact = Mid(0, SwingContact.KeyTimes(Set, 0, BlowGroup.Attitude, CombatTuning.Current).Item2);
        // Crown heights are divided by Metre to give metres, since the floor sits at y = 0.
        float hands = Crown(pick, wound).Y / Metre;
        // Positive when the head sits behind the fist along X, meaning it is back over the
        // shoulder.
        float behind = (RightHand(wound).X - Crown(pick, wound).X) / Metre;
        float inFront = (Crown(pick, impact).X - RightHand(impact).X) / Metre;
        float floor = LowPoint(pick, impact).Y / Metre;
        float ahead = Crown(pick, impact).X / Metre;
        if (hands < 1.3f) bad.Add($"the Pick Strike's wind holds the head {hands:0.00} m up: " +
                                    "brought up over the shoulder it is above the head (1.3 m)");
        if (behind < 0f) bad.Add($"the Pick Strike's wind holds the head {-behind:0.00} m in front " +
                                    "of the fist: wound, it is back over the shoulder");
        if (inFront < 0.4f) bad.Add($"at the Pick Strike's impact the head is {inFront:0.00} m ahead " +
                                    "of the fist: the head leads the hand down in front");
        if (floor > 0.5f || ahead < 0.7f) bad.Add($"at the Pick Strike's impact the head's low point is " +
                                    $"{floor:0.00} m up, {ahead:0.00} m out: a pick strikes LOW in front (a rock at the feet)");

        // The head leads the fist on the way down.
        for (int f = 9; f <= 10; f++)
        {
            CharacterRig.RigMatrices down = Mid(0, float.Lerp(SwingContact.WindFraction(Set, 0),
                SwingContact.ImpactFraction(Set, 0), f / 10f));
            if (Crown(pick, down).X < RightHand(down).X - 0.1f)
            { bad.Add($"the Pick Strike at {float.Lerp(SwingContact.WindFraction(Set, 0), SwingContact.ImpactFraction(Set, 0), f / 10f):0.000}: " +
                      "the head trails the fist on the way down"); break; }
        }

        // The Side Hook, chained from the Pick Strike: the head crosses the front
        // from the right to the left, at the waist, out in front at its impact.
        CharacterRig.RigMatrices hook = Mid(1, SwingContact.WindFraction(Set, 1), from: 0);
        CharacterRig.RigMatrices hookImpact = Mid(1, SwingContact.ImpactFraction(Set, 1), from: 0);
        CharacterRig.RigMatrices hookEnd = Mid(1, SwingContact.KeyTimes(Set, 1, BlowGroup.Blade, CombatTuning.Current).Item3, from: 0);
        float hookHigh = Crown(pick, hookImpact).Y / Metre;     // head height, m up
        // The head must move more than 1.2 world units (0.6 m) towards −Z between wind and end;
        // the Z values are printed divided by Metre.
        if (!(Crown(pick, hook).Z > Crown(pick, hookEnd).Z + 1.2f))     // +Z is the right
            bad.Add($"the Side Hook's head goes from {Crown(pick, hook).Z / Metre:0.00} to " +
                    $"{Crown(pick, hookEnd).Z / Metre:0.00} m across (+Z the right): it does not cross the front from the right to the left");
        if (hookHigh < 0.2f || hookHigh > 1.1f) bad.Add($"the Side Hook's head is {hookHigh:0.00} m up at its impact: a hook at the waist");
        if (!(Crown(pick, hookImpact).X > RightHand(hookImpact).X)) bad.Add("the Side Hook's head is not out in front at its impact");

        // Rockfall, chained from the Side Hook: wound higher than the Pick Strike,
        // and down low in front at its impact.
        CharacterRig.RigMatrices steps = Mid(2, SwingContact.KeyTimes(Set, 2, BlowGroup.Attitude, CombatTuning.Current).Item2, from: 1);
        var standing = new BodyContext(0f, false, false, null);
        BlowPose pose = SwingContact.Sample(Set, 2, SwingContact.WindFraction(Set, 2), default, 0f, CombatTuning.Current, in standing);
        // Pose A at each blow's wind, compared as raw radians, not through the rig.
        float liftHigher = pose.A - SwingContact.Sample(Set, 0, SwingContact.WindFraction(Set, 0), default, 0f, CombatTuning.Current, in standing).A;
        float lower = LowPoint(pick, steps).Y / Metre;
        if (liftHigher < 0.3f) bad.Add($"Rockfall's arm is lifted {liftHigher:0.00} rad higher than the Pick Strike's at its wind: the heavy blow winds as high as the arm goes");
        if (lower > 0.5f) bad.Add($"Rockfall's head is {lower:0.00} m up at its impact: down low in front");

        // Rockbreaker: the left fist comes down beside the right, across its
        // window from the impact on.
        var rockbreakerTimes = SwingContact.KeyTimes(Set, rockbreaker, BlowGroup.Blade, CombatTuning.Current);
        float gap = 0f;
        string fists = "";
        bool together = true;
        for (int f = 0; f <= 6; f++)
        {
            var m = Rig.Matrices(StateOf(pick, BlowCue(rockbreaker, 3, null),
                float.Lerp(rockbreakerTimes.Item2, rockbreakerTimes.Item3, f / 6f)), pick.Equipment, true, pick.InHand);
            Vector3 low = (LeftHand(m) - m.Position) / Metre, high = (RightHand(m) - m.Position) / Metre;
            float call = MathF.Abs(low.Y - high.Y) + MathF.Abs(low.X - high.X);
            // Every sample must pass; a single frame with the fists apart fails the whole window.
            together &= MathF.Abs(low.Y - high.Y) < 0.15f && MathF.Abs(low.X - high.X) < 0.25f && low.X > 0.4f && low.Z > -0.2f;
            // Keeps the widest gap it sees so that a failure prints the worst frame.
            if (call >= gap) { gap = call; fists = $"left {low:0.00}, right {high:0.00}"; }
        }
        if (!together) bad.Add("Rockbreaker's left fist does not come down with the right " +
                               "(within 0.15 m of its height and 0.25 m of its reach, 0.4 m out, " +
                               "turned in past the left side): " + fists);

        // And the whole chain and the charge of the sample picks, through the
        // pose sheet: the drawn pick never goes more than 7 cm into the floor.
        foreach (string weapon in new[] { "forged-pickaxe", "Pickaxe" })
        {
            // Min over only frames that carry the weapon; a run with none would throw and be
            // reported by Check.
            float mined = PoseSheet.Make(new SheetOptions
                { Weapon = weapon, Combo = true, Frames = 13, Views = new[] { "side" }, Px = 0.25f })
                .Frames.Where(f => f.HasWeapon).Min(f => f.LowestSolidMetres);
            if (mined < -0.07f)
                bad.Add($"--weapon {weapon}: the drawn pick goes {-mined:0.000} m into the floor in its combo");

            float coiledMine = PoseSheet.Make(new SheetOptions
                    { Weapon = weapon, Style = "Rockbreaker", Frames = 13, Views = new[] { "side" }, Px = 0.25f })
                .Frames.Where(f => f.HasWeapon).Min(f => f.LowestSolidMetres);
            if (coiledMine < -0.07f)
                bad.Add($"--weapon {weapon}: the drawn pick goes {-coiledMine:0.000} m into the floor in Rockbreaker");
        }

        if (bad.Count == 0)
            Console.WriteLine($"    {frames} frames clear of the body; the Pick Strike's head {hands:0.00} m up and " +
                              $"{behind:0.00} m behind the fist at its wind, {inFront:0.00} m ahead of it and its low " +
                              $"point {floor:0.00} m up, {ahead:0.00} m out at its impact; the hook at {hookHigh:0.00} m; " +
                              $"Rockfall's arm {liftHigher:0.00} rad higher; Rockbreaker's fists together ({fists})");
        return Report(bad);

        // One posed frame: no point of the drawn pick inside the head or the torso.
        void Frame(Kit kit, CharacterRig.RigMatrices m, string where)
        {
            // Maps world points into body space, so the head and torso boxes can be tested along
            // their own axes.
            Matrix4x4.Invert(m.Body, out Matrix4x4 toBody);
            foreach (Vector3 point in Outline(kit, m))
            {
                Vector3 local = Vector3.Transform(point - m.Position, toBody);
                if (TwoHandSelfTest.Inside(local, headLow, headHigh, 0f))
                {
                    bad.Add(where + ": the pick is inside the head");
                    // One breach per frame is enough; the function returns on the first point
                    // inside.
                    return;
                }
                if (TwoHandSelfTest.Inside(local, torsoLow, torsoHigh, 0f))
                {
                    bad.Add(where + ": the pick is inside the torso");
                    return;
                }
            }
        }

        CharacterRig.RigMatrices Mid(int blow, float p, int? from = null)
            => Rig.Matrices(StateOf(pick, BlowCue(blow, 3, from), p), pick.Equipment, true, pick.InHand);
    }

    #endregion

    #region The §12 rung's headless pose sheet

    /// <summary>
    /// The pick's chain as the selector's parenthetical names it:
    /// <c>"Pickaxe:Pick Strike > Pickaxe:Side Hook > Pickaxe:Rockfall"</c>.
    /// </summary>
    internal static string ComboNames(ItemDefinition weapon)
        => string.Join(" > ", PoseSheet.ComboOf(weapon)
            .Select(b => $"{b.Set}:{SwingContact.BlowName(b.Set, b.Blow)}"));

    /// <summary>PX7 - every sheet entry point with <c>--weapon forged-pickaxe</c> and the stock <c>Pickaxe</c>.</summary>
    private static bool PX7PoseSheet()
    {
        var bad = new List<string>();
        ItemDefinition pick = PickaxeFixture.Pickaxe(ForgeMaterial.Iron);

        // The forged and the stock pick swing the pick's chain, and every blow's
        // index, name and class resolves.
        if (ComboNames(pick) != "Pickaxe:Pick Strike > Pickaxe:Side Hook > Pickaxe:Rockfall")
            bad.Add("the forged pick's combo is " + ComboNames(pick));
        if (ComboNames(ItemDefinition.NewWeapon(Archetype.Pickaxe))
            != "Pickaxe:Pick Strike > Pickaxe:Side Hook > Pickaxe:Rockfall")
            bad.Add("the stock pick's combo is " + ComboNames(ItemDefinition.NewWeapon(Archetype.Pickaxe)));
        for (int blow = 0; blow < 3; blow++)
            Resolves($"Pickaxe.{blow + 1}", blow, null);
        Resolves("Pick Strike", 0, null);
        // Spaced, snake-case and class names are all expected to find the same blow.
        Resolves("side_hook", 1, null);                // snake and spaced names, the blow's own spelling
        Resolves("Rockfall", 2, null);
        Resolves("Overhead", 0, null);
        Resolves("SweepLeft", 1, null);
        Resolves("Stab", 2, null);
        Resolves("Rockbreaker", SwingContact.ChargeBlowOf(ChargeStyle.Pickaxe), null);
        // Even when a sword is held, the charge's own name must resolve to the pick's blow.
        Resolves("rockbreaker", SwingContact.ChargeBlowOf(ChargeStyle.Pickaxe), ItemDefinition.NewWeapon(Archetype.Sword));

        // The sheet draws the chain it says.
        foreach (string weapon in new[] { "forged-pickaxe", "Pickaxe", "pickaxe" })
        {
            SheetResult sheet = PoseSheet.Make(new SheetOptions { Weapon = weapon, Combo = true, Frames = 4,
                Views = new[] { "side" }, Px = 0.4f });
            if (sheet.Rows.Count != 3) bad.Add($"--weapon {weapon}: {sheet.Rows.Count} rows, not 3");
            if (!sheet.Header.Any(h => h.Contains("(Pickaxe): Pick Strike > Side Hook > Rockfall")))
                bad.Add($"--weapon {weapon}: the header does not name the chain: " +
                        string.Join(" | ", sheet.Header.Take(3)));
            if (sheet.Cells.Count == 0 || sheet.Frames.Count == 0) bad.Add($"--weapon {weapon}: nothing drawn");
        }

        // And the hand's other poses draw it: every state, a rest, the walk.
        foreach (string state in new[] { "guard", "lead", "smash", "sheathed", "sheathe", "draw", "walk" })
        {
            SheetResult sheet = PoseSheet.Make(new SheetOptions { Weapon = "forged-pickaxe", State = state,
                Frames = 3, Views = new[] { "side" }, Px = 0.3f });
            if (sheet.Frames.Count == 0 || !sheet.Frames.Any(f => f.HasWeapon)) bad.Add($"--state {state}: the pick is not drawn");
        }

        if (bad.Count == 0)
            Console.WriteLine("    Pickaxe:Pick Strike > Pickaxe:Side Hook > Pickaxe:Rockfall; Pickaxe.1-3, the names, the classes " +
                              "and Rockbreaker resolve; guard, lead, smash, sheathed, sheathe, draw and walk " +
                              "draw the pick");
        return Report(bad);

        // Add a violation unless the text resolves to the given blow of the pick.
        void Resolves(string text, int blow, ItemDefinition? held)
        {
            // Without a held item the forged pick is used, so only the sword case passes its own.
            PoseSheet.BlowRef? r = PoseSheet.ResolveBlow(text, held ?? pick);
            if (r is { } found && found.Set == Set && found.Blow == blow) return;
            string resolved = r is { } got ? $"{got.Set}.{got.Blow + 1}" : "nothing";
            bad.Add($"--style {text} resolves {resolved}, not {Set}.{blow + 1}");
        }
    }

    #endregion
}
