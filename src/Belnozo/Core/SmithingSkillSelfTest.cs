/*
 * Runs four checks of the Smithing skill against real Furnace and SmithingSkill code. Each check
 * runs inside Under, which swaps a set of SmithingTuning dials in and always swaps the previous
 * set back in a finally block, so no check sees another's dials. Check turns a false result or a
 * throw into one failure and prints pass or FAIL after any detail lines written by Say. Smelt
 * drives a real furnace in half-second ticks with seeded dice, so a given seed always repeats its
 * result.
 */
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The Smithing skill, under the shipped dials (<see cref="SmithingConfig"/>'s defaults), through
/// a real furnace: which recipes a level smelts, how many batches the furnace holds for it, how long
/// a batch takes and how long a log lasts, and the rich batch. A hostile dial cannot push any of
/// them past the furnace's limits.
/// </summary>
public static class SmithingSkillSelfTest
{
    public const string Section = "Smithing skill";

    /// <summary>
    /// Every check runs even when an earlier one fails; the sum is the number of failed checks, so
    /// 0 means all passed.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += Check("A RECIPE WAITS FOR ITS LEVEL: copper and aluminum smelt from level 0, brass from 5, iron from 15, steel from 30 - the furnace refuses a batch a level below and takes it at the level", Unlocks);
        failures += Check("THE FURNACE HOLDS MORE BATCHES WITH THE LEVEL: two at level 0 (a third is refused), two more at 10, 30, 60 and 90; a dial past the bounds never holds more than 64 nor fewer than one", Queue);
        failures += Check("THE LEVEL HURRIES THE BATCH AND STRETCHES THE LOG: copper takes 10 s at level 0 and 5 s at 99, where a log burns twice as long; a dial past the bounds never cuts past nine tenths nor under a second", TimeAndFuel);
        failures += Check("A RICH BATCH COMES OUT TWICE OVER: at 99 every copper batch lit in a furnace gives 10 bars for 5 s of fire on 2.5 s of fuel; at level 0 it gives 5 and burns 10 s of fuel", RichBatch);
        return failures;
    }

    /// <summary>
    /// Returning false lets a check fail with a reason in one step, as `return Say(...)` or
    /// `condition || Say(...)`.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// A throw is printed as its type and message, then counted exactly like a false result.
    /// </summary>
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

    /// <summary>Runs <paramref name="body"/> under <paramref name="config"/> (the shipped dials
    /// when null) and puts the dials back, so no check changes what another reads.</summary>
    private static bool Under(SmithingConfig? config, Func<bool> body)
    {
        // Swap hands back the dials it replaced, and the finally restores them even when the body
        // throws. Nested Under calls therefore unwind to the shipped dials in order.
        var before = SmithingTuning.Swap(config ?? new SmithingConfig());
        try { return body(); }
        finally { SmithingTuning.Swap(before); }
    }

    /// <summary>
    /// The 0.001 tolerance absorbs float rounding in derived seconds, such as 10 s scaled by a cut
    /// of one half.
    /// </summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < 0.001f;

    private static bool Unlocks() => Under(null, () =>
    {
        foreach (var (recipe, level) in new[]
        {
            (SmithingSkill.CopperIngot, 0), (SmithingSkill.AluminumIngot, 0), (SmithingSkill.Brass, 5),
            (SmithingSkill.IronIngot, 15), (SmithingSkill.Steel, 30),
        })
        {
            if (recipe.Level != level) return Say($"    {recipe.Id} opens at {recipe.Level}, not {level}");
            // Each Put goes to a fresh furnace, so a full queue can never be why a batch is
            // refused. Level-0 recipes skip the check one level below.
            if (level > 0 && new Furnace().Put(recipe, level - 1)) return Say($"    {recipe.Id} was taken at level {level - 1}");
            if (!new Furnace().Put(recipe, level)) return Say($"    {recipe.Id} was refused at level {level}");
        }
        return true;
    });

    private static bool Queue() => Under(null, () =>
    {
        var furnace = new Furnace();
        // At level 0 the queue holds two batches, so the first two Puts must succeed and the third
        // must be refused.
        if (!furnace.Put(SmithingSkill.CopperIngot, 0) || !furnace.Put(SmithingSkill.CopperIngot, 0))
            return Say("    a level-0 furnace refused its first two batches");
        if (furnace.Put(SmithingSkill.CopperIngot, 0)) return Say("    a level-0 furnace took a third batch");
        // Level 9 still holding 2 shows the step lands exactly at 10. Level 99 holding 10 shows no
        // step comes after 90.
        foreach (var (level, holds) in new[] { (9, 2), (10, 4), (30, 6), (60, 8), (90, 10), (99, 10) })
            if (SmithingSkill.QueueSize(level) != holds) return Say($"    level {level} holds {SmithingSkill.QueueSize(level)}, not {holds}");
        // Each dial check nests inside the outer Under. Huge dials must clamp to MostQueue and
        // negative dials to 1 at level 99, and the shipped dials return afterwards.
        return Under(new SmithingConfig { QueueBase = 500, QueueStep = 100 }, () =>
                SmithingSkill.QueueSize(99) == SmithingSkill.MostQueue || Say($"    a huge dial holds {SmithingSkill.QueueSize(99)}"))
            && Under(new SmithingConfig { QueueBase = -5, QueueStep = -5 }, () =>
                SmithingSkill.QueueSize(99) == 1 || Say($"    a negative dial holds {SmithingSkill.QueueSize(99)}"));
    });

    private static bool TimeAndFuel() => Under(null, () =>
    {
        var copper = SmithingSkill.CopperIngot;
        // 10 s at level 0 and 5 s at level 99 means the level's cut reaches one half at 99.
        if (!Near(SmithingSkill.SmeltSeconds(copper, 0), 10f) || !Near(SmithingSkill.SmeltSeconds(copper, 99), 5f))
            return Say($"    copper takes {SmithingSkill.SmeltSeconds(copper, 0)} s at 0, {SmithingSkill.SmeltSeconds(copper, 99)} s at 99");
        if (!Near(SmithingSkill.FuelPerSecond(0), 1f) || !Near(SmithingSkill.FuelPerSecond(99), 0.5f))
            return Say($"    a log burns at {SmithingSkill.FuelPerSecond(0)} at 0, {SmithingSkill.FuelPerSecond(99)} at 99");
        // A cut dial of 5 must clamp to 0.9. A 2 s copper batch at that cut would take 0.2 s, so
        // it must be held up at LeastBatchSeconds. Since `&&` binds tighter than `||`, Say runs if
        // either part fails.
        return Under(new SmithingConfig { SmeltTimeCutAtMax = 5f, CopperIngotSeconds = 2f }, () =>
            Near(SmithingSkill.SmeltTimeCut(99), 0.9f) && SmithingSkill.SmeltSeconds(SmithingSkill.CopperIngot, 99) == SmithingSkill.LeastBatchSeconds
            || Say($"    a dial of 5 cuts {SmithingSkill.SmeltTimeCut(99)}, a 2 s batch takes {SmithingSkill.SmeltSeconds(SmithingSkill.CopperIngot, 99)} s"));
    });

    /// <summary>One copper batch through a furnace with a log in it, at a level: the bars it
    /// made and the fuel seconds it burnt.</summary>
    private static (int Bars, float Burnt) Smelt(int level, int seed)
    {
        // Seeded dice make each seed's rich-batch roll the same on every run. RichBatch uses the
        // same seed for both levels.
        var furnace = new Furnace { Dice = new Random(seed) };
        furnace.AddFuel(1);
        var full = furnace.FuelSeconds;
        furnace.Put(SmithingSkill.CopperIngot, level);
        // The cap of 40 half-second ticks is 20 s, well past the 10 s a level-0 batch takes. The
        // loop stops as soon as the furnace is no longer busy.
        for (int i = 0; i < 40 && furnace.Busy; i++) furnace.Tick(0.5f);
        // The fuel burnt is the fuel seconds held after one log, minus what is left.
        return (furnace.TrayOf(ForgeMaterial.Copper), full - furnace.FuelSeconds);
    }

    private static bool RichBatch() => Under(null, () =>
    {
        // Twenty seeds guard against a lucky roll: at level 99, every seed must double the batch.
        for (int seed = 1; seed <= 20; seed++)
        {
            var (bars, burnt) = Smelt(99, seed);
            // At 99, 5 s of fire at 0.5 fuel per second burns 2.5 s of fuel and gives 10 bars. At
            // 0, 10 s at 1 per second burns 10 s and gives 5 bars.
            if (bars != 10 || !Near(burnt, 2.5f)) return Say($"    at 99 a batch gave {bars} bars and burnt {burnt} s of fuel");
            var (plain, plainBurnt) = Smelt(0, seed);
            if (plain != 5 || !Near(plainBurnt, 10f)) return Say($"    at 0 a batch gave {plain} bars and burnt {plainBurnt} s of fuel");
        }
        return true;
    });
}
