/*
 * Drives a real Player frame by frame through the press-and-hold charge on a flat stone floor,
 * checking the events it fires, the stamina it spends and the style each swing set maps to.
 * Standing builds the fixture and lets it settle onto the ground. Hold calls TickCharge once per
 * 1/60 s step with the button held or released and drains TakeChargeEvent after each step, so a
 * check reads every event fired over a span as one list. Seconds, strike delay and cost come from
 * ChargeDial, which reads the current tuning and falls back on a fresh CombatConfig's values. Run
 * adds up the four checks' failures and prints a summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The press-and-hold charge: held on the ground with a weapon it begins, fills to ready at its
/// style's seconds, and let go it releases (paying its stamina) and strikes a moment later; let go
/// early it is dropped for nothing, a bar that cannot pay refuses it, and every swing set charges
/// its own style's move.
/// </summary>
public static class ChargeSelfTest
{
    /// <summary>
    /// One frame at 60 per second. Hold steps in these, and the checks bracket each deadline by
    /// whole frames.
    /// </summary>
    private const float Tick = 1f / 60f;

    /// <summary>
    /// Returns the number of failed checks, zero when all pass.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        failed += Check("C1 held with a sword on the ground the charge Begins, is Ready at its style's ChargeSeconds and not before, and let go it Releases (paying ChargeStamina) and Strikes ChargeStrikeSeconds later, each event the Sword style's", HeldAndLetGo);
        failed += Check("C2 let go before it is ready the charge is dropped: no Ready, no Release, no Strike and no stamina spent", LetGoEarly);
        failed += Check("C3 a bar that cannot pay is refused at the full charge: no Ready, TakeChargeRefused once, and the stamina kept", CannotPay);
        failed += Check("C4 every set charges its own style (a pair as its blade does), its move is the charge table's, the empty hand never charges, and a short dial array falls back to the code's value", StylesAndDials);
        Console.WriteLine(failed == 0 ? "All charged attack checks passed." : $"{failed} charged attack check(s) FAILED.");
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
    /// Always returns false, so a check can write "return cond || Fail(...)" and print its reason
    /// only when cond is false.
    /// </summary>
    private static bool Fail(string why)
    {
        Console.WriteLine($"    {why}");
        return false;
    }

    /// <summary>
    /// Stone fills every block below height 64 and air everything above, all of it loaded, so y =
    /// 64 is the floor's top face.
    /// </summary>
    private sealed class FlatGround : IVoxelSource
    {
        public const float Top = 64f;
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A player standing on flat ground with a fresh stock weapon (or nothing) in the hand.</summary>
    private static Player Standing(Archetype? archetype)
    {
        // The player starts in the middle of column (0, 0), level with the floor's top face.
        var player = new Player { Position = new Vector3(0.5f, FlatGround.Top, 0.5f) };
        if (archetype is { } held)
        {
            var weapon = ItemDefinition.NewWeapon(held);
            player.Inventory.Place(Inventory.ReserveIndex(0), weapon);
            player.EquipFromInventory(weapon);
        }
        var ground = new FlatGround();
        // Up to 30 frames of updates with no input let the player settle until it reports
        // OnGround. The loop can end after 30 frames without that, which is why HeldAndLetGo tests
        // OnGround itself.
        for (var i = 0; i < 30 && !player.OnGround; i++) player.Update(ground, Tick, Vector3.Zero);
        return player;
    }

    private static List<ChargeEvent> Drain(Player player)
    {
        // Takes events until TakeChargeEvent returns null, which leaves the player's queue empty
        // so no event is counted twice.
        var events = new List<ChargeEvent>();
        while (player.TakeChargeEvent() is { } fired) events.Add(fired);
        return events;
    }

    /// <summary>Holds (or lets go of) the button for <paramref name="seconds"/>, gathering what fired.</summary>
    private static List<ChargeEvent> Hold(Player player, bool held, float seconds)
    {
        var events = new List<ChargeEvent>();
        // The 0.0001 margin keeps float drift from adding a frame: Hold for 3 * Tick runs exactly
        // three ticks, at t = 0, Tick and 2 * Tick.
        for (var t = 0f; t < seconds - 0.0001f; t += Tick)
        {
            player.TickCharge(Tick, held);
            events.AddRange(Drain(player));
        }
        return events;
    }

    private static string Kinds(IEnumerable<ChargeEvent> events) => string.Join(", ", events.Select(e => e.Kind));

    private static bool HeldAndLetGo()
    {
        var tuning = CombatTuning.Current;
        var player = Standing(Archetype.Sword);
        if (!player.OnGround) return Fail("the fixture never stood on the ground");
        var style = ChargeStyle.Sword;
        // ChargeDial picks the style's entry from the tuned array and falls back to the fresh
        // CombatConfig's value when the array lacks it, as StylesAndDials checks.
        var seconds = Player.ChargeDial(tuning.ChargeSeconds, new CombatConfig().ChargeSeconds, style);
        var strikeIn = Player.ChargeDial(tuning.ChargeStrikeSeconds, new CombatConfig().ChargeStrikeSeconds, style);
        var cost = Player.ChargeDial(tuning.ChargeStamina, new CombatConfig().ChargeStamina, style);

        // Two frames short of the full charge only Begin may fire. The next three frames span the
        // deadline and must fire exactly Ready, so Ready lands between two frames before
        // ChargeSeconds and one frame after it.
        var early = Hold(player, true, seconds - 2 * Tick);
        if (Kinds(early) != "Begin") return Fail($"two frames short of the full charge the events were [{Kinds(early)}], not [Begin]");
        var ready = Hold(player, true, 3 * Tick);
        if (Kinds(ready) != "Ready") return Fail($"at the full charge the events were [{Kinds(ready)}], not [Ready]");
        // Half a second more of holding must fire nothing, so Ready fires only once.
        if (Hold(player, true, 0.5f).Count != 0) return Fail("holding on past ready fired again");
        var before = player.Stamina;
        // Stamina is read just before the single frame of release, and the drop must equal the
        // style's cost within 1e-3.
        var release = Hold(player, false, Tick);
        if (Kinds(release) != "Release") return Fail($"letting go fired [{Kinds(release)}], not [Release]");
        if (MathF.Abs(before - player.Stamina - cost) > 1e-3f) return Fail($"the release cost {before - player.Stamina:0.0} stamina, not the style's {cost:0.0}");
        // Nothing may fire in the frames up to two short of the strike delay. The four frames
        // after that span the deadline and must fire exactly Strike.
        var waiting = Hold(player, false, strikeIn - 2 * Tick);
        if (waiting.Count != 0) return Fail($"[{Kinds(waiting)}] fired before the strike was due");
        var strike = Hold(player, false, 4 * Tick);
        if (Kinds(strike) != "Strike") return Fail($"the strike's moment fired [{Kinds(strike)}], not [Strike]");
        var all = early.Concat(ready).Concat(release).Concat(strike).ToList();
        // Every event must carry the Sword style and the Sword1H set of the held stock sword.
        if (all.Any(e => e.Style != style || e.Set != SwingSet.Sword1H)) return Fail("an event did not carry the sword's style and set");
        // Level must read exactly 0 on Begin and exactly 1 on Ready.
        if (all.First(e => e.Kind == ChargeEventKind.Begin).Level != 0f || all.First(e => e.Kind == ChargeEventKind.Ready).Level != 1f) return Fail("the Begin is not at level 0 or the Ready at level 1");
        // A further second of waiting must fire nothing, so the charge ends with its strike.
        return Hold(player, false, 1f).Count == 0 || Fail("the charge fired again after its strike");
    }

    private static bool LetGoEarly()
    {
        var player = Standing(Archetype.Sword);
        var seconds = Player.ChargeDial(CombatTuning.Current.ChargeSeconds, new CombatConfig().ChargeSeconds, ChargeStyle.Sword);
        var before = player.Stamina;
        // Holds for three quarters of the charge time and then releases for 1.5 seconds. Neither
        // span may fire Ready, a release or a strike, and stamina must stay exactly the same.
        var held = Hold(player, true, seconds * 0.75f);
        var after = Hold(player, false, 1.5f);
        if (held.Any(e => e.Kind == ChargeEventKind.Ready)) return Fail("the charge was ready at three quarters of its seconds");
        if (after.Count != 0) return Fail($"letting go early fired [{Kinds(after)}]");
        if (player.Stamina != before) return Fail($"letting go early spent {before - player.Stamina:0.0} stamina");
        // And the next hold starts from nothing, not from where the dropped one stopped.
        var again = Hold(player, true, seconds * 0.75f);
        return again.All(e => e.Kind != ChargeEventKind.Ready) || Fail("a second hold picked up the dropped charge's time");
    }

    private static bool CannotPay()
    {
        var player = Standing(Archetype.Sword);
        var style = ChargeStyle.Sword;
        var seconds = Player.ChargeDial(CombatTuning.Current.ChargeSeconds, new CombatConfig().ChargeSeconds, style);
        var cost = Player.ChargeDial(CombatTuning.Current.ChargeStamina, new CombatConfig().ChargeStamina, style);
        // Leaves the bar at half the style's cost: spending Stamina - cost / 2 from a bar of 100
        // with a cost of 30 leaves 15. This needs a bar larger than half the cost.
        player.SpendStamina(player.Stamina - cost * 0.5f);
        var kept = player.Stamina;
        // Holding four frames past the charge time gives the refusal room to happen.
        var events = Hold(player, true, seconds + 4 * Tick);
        if (events.Any(e => e.Kind == ChargeEventKind.Ready)) return Fail($"a bar of {kept:0.0} made ready a charge costing {cost:0.0}");
        // TakeChargeRefused must report the refusal once and then clear it, so the second call
        // returns false.
        if (!player.TakeChargeRefused()) return Fail("the refusal was not told");
        if (player.TakeChargeRefused()) return Fail("the refusal was told twice");
        events = Hold(player, false, 1f);
        if (events.Count != 0) return Fail($"letting go of a refused charge fired [{Kinds(events)}]");
        // A refused charge spends nothing, neither while held nor on letting go.
        return player.Stamina == kept || Fail($"a refused charge spent {kept - player.Stamina:0.0} stamina");
    }

    private static bool StylesAndDials()
    {
        var bad = new List<string>();
        // A pair charges as its single blade: DualDaggers as Dagger and DualAxes as ShortAxe. A
        // set missing from this map is itself reported as a failure, so a new SwingSet needs an
        // entry here.
        var want = new Dictionary<SwingSet, ChargeStyle>
        {
            [SwingSet.Dagger] = ChargeStyle.Dagger, [SwingSet.DualDaggers] = ChargeStyle.Dagger,
            [SwingSet.Axe1H] = ChargeStyle.ShortAxe, [SwingSet.DualAxes] = ChargeStyle.ShortAxe,
            [SwingSet.Sword1H] = ChargeStyle.Sword, [SwingSet.Spear] = ChargeStyle.Spear,
            [SwingSet.Axe2H] = ChargeStyle.Axe, [SwingSet.Sword2H] = ChargeStyle.LongSword,
            [SwingSet.Pickaxe] = ChargeStyle.Pickaxe,
        };
        foreach (var set in Enum.GetValues<SwingSet>())
        {
            if (!want.TryGetValue(set, out var style)) { bad.Add($"{set} has no charge the suite knows"); continue; }
            if (Player.ChargeStyleOf(set) != style) bad.Add($"{set} charges {Player.ChargeStyleOf(set)}, not {style}");
            // Checks each set's move through BlowName with ChargeBlowOf's index, the same lookup
            // BlowTableSelfTest checks for wrapping.
            if (SwingContact.BlowName(set, SwingContact.ChargeBlowOf(style)) != SwingContact.ChargeName(style)) bad.Add($"{set}'s charge blow is not the {style} move");
        }
        // The spear's stock weapon charges the spear's move through the real hold.
        var spear = Standing(Archetype.Spear);
        var seconds = Player.ChargeDial(CombatTuning.Current.ChargeSeconds, new CombatConfig().ChargeSeconds, ChargeStyle.Spear);
        // The first Ready within two frames after the spear's charge time must carry the Spear
        // style; no Ready at all, or another style, fails.
        if (Hold(spear, true, seconds + 2 * Tick).FirstOrDefault(e => e.Kind == ChargeEventKind.Ready) is not { Style: ChargeStyle.Spear })
            bad.Add("a spear held to its full charge made no Spear Ready");
        var bare = Standing(null);
        // With nothing equipped, two seconds of holding must fire no event at all.
        if (Hold(bare, true, 2f).Count != 0) bad.Add("the empty hand charged");

        // Seven code defaults against a loaded array of only two entries.
        var defaults = new[] { 1f, 2f, 3f, 4f, 5f, 6f, 7f };
        // ShortAxe is expected to read 8, the loaded array's second entry, and Pickaxe, which lies
        // past both loaded entries, the code's 7.
        if (Player.ChargeDial([9f, 8f], defaults, ChargeStyle.ShortAxe) != 8f) bad.Add("a loaded dial was not read");
        if (Player.ChargeDial([9f, 8f], defaults, ChargeStyle.Pickaxe) != 7f) bad.Add("a dial missing from a short file did not fall back to the code's value");
        foreach (var line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    }
}
