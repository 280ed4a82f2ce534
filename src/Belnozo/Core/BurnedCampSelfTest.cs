/*
 * Runs five checks of StoryCamp, prints pass, FAIL or ERROR for each, and returns how many failed.
 * Each check calls StoryCamp (StateOf over saved quest records, then Standing, BurnsUnderTheBlack,
 * PoiOf and Owns) against expectations built here. A check prints its first mismatch and returns
 * false at once. Payback builds the record with Id "payback" that StateOf reads; a record of
 * another quest, even a finished one, leaves the camp Absent.
 */
using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>
/// Checks of Blackstake Hold's burning: which camp a saved world wears (absent, live or burned) read
/// from its payback records, the camp the world shows while a party's scene or the fire runs, when
/// the hold goes up in flames, and which plan stands for each state.
/// </summary>
internal static class BurnedCampSelfTest
{
    /// <summary>
    /// Returns zero when all five pass.
    /// </summary>
    public static int Run()
    {
        int failed = 0;
        failed += Check("a saved world wears no camp without a payback record, the live camp mid-quest, and the burned camp once payback is done", SavedStates);
        failed += Check("a finished payback keeps the camp burned whatever records follow, and a dropped (-3) record counts for nothing", BurnedStaysBurned);
        failed += Check("a party's scene always shows the live camp; the fire turns only a live camp to the burned one", StandingRules);
        failed += Check("the hold burns only as the payback is leaving, with the gunslinger fallen and the quest on", BurnsOnlyThen);
        failed += Check("each state names its own plan, and only the live camp owns a placed site", PlansOfStates);
        return failed;
    }

    /// <summary>
    /// As the cases read it, step -1 marks a finished payback and -3 a dropped one, while positive
    /// steps such as 1, 2 and 3 read as mid-quest.
    /// </summary>
    private static SavedQuest Payback(int step) => new() { Id = "payback", Step = step };

    private static bool SavedStates()
    {
        (SavedQuest[] Records, CampState Want, string What)[] cases =
        {
            (Array.Empty<SavedQuest>(), CampState.Absent, "no records"),
            (new[] { new SavedQuest { Id = "first_quest", Step = -1 } }, CampState.Absent, "only another quest, finished"),
            (new[] { Payback(2) }, CampState.Live, "payback at step 2"),
            (new[] { Payback(-1) }, CampState.Burned, "payback finished"),
        };
        // Returns false at the first case that reads wrong, and the later cases are not tried.
        foreach (var (records, want, what) in cases)
        {
            CampState got = StoryCamp.StateOf(records);
            if (got != want)
            {
                Console.WriteLine($"    {what} reads {got}, not {want}");
                return false;
            }
        }
        return true;
    }

    private static bool BurnedStaysBurned()
    {
        // Records count in order: a finished payback followed by step 3 still reads Burned, but a
        // dropped one followed by step 1 reads Live, so only -1 sticks.
        CampState after = StoryCamp.StateOf(new[] { Payback(-1), Payback(3) });
        CampState dropped = StoryCamp.StateOf(new[] { Payback(-3) });
        CampState droppedThenLive = StoryCamp.StateOf(new[] { Payback(-3), Payback(1) });
        if (after == CampState.Burned && dropped == CampState.Absent && droppedThenLive == CampState.Live) return true;
        Console.WriteLine($"    finished then step 3 reads {after}; a dropped record alone {dropped}; dropped then step 1 {droppedThenLive}");
        return false;
    }

    private static bool StandingRules()
    {
        foreach (CampState own in Enum.GetValues<CampState>())
        {
            foreach (bool burning in new[] { false, true })
            {
                // Passing inAPartysScene as true overrides everything else, so even an Absent or
                // Burned camp must show Live inside a scene.
                CampState inScene = StoryCamp.Standing(own, inAPartysScene: true, burning);
                CampState alone = StoryCamp.Standing(own, inAPartysScene: false, burning);
                // Outside a scene, burning turns Live to Burned, while Absent stays Absent and
                // Burned stays Burned.
                CampState want = burning && own == CampState.Live ? CampState.Burned : own;
                if (inScene != CampState.Live || alone != want)
                {
                    Console.WriteLine($"    own {own}, {(burning ? "burning" : "not burning")}: {inScene} in a party's scene, {alone} alone (not {want})");
                    return false;
                }
            }
        }
        return true;
    }

    private static bool BurnsOnlyThen()
    {
        // Every stage is crossed with the fallen and quest flags, four combinations per stage, and
        // only Leaving with both flags true may burn.
        foreach (PaybackStage stage in Enum.GetValues<PaybackStage>())
        {
            foreach (bool fallen in new[] { false, true })
            {
                foreach (bool on in new[] { false, true })
                {
                    bool burns = StoryCamp.BurnsUnderTheBlack(stage, fallen, on);
                    bool want = stage == PaybackStage.Leaving && fallen && on;
                    if (burns != want)
                    {
                        Console.WriteLine($"    at {stage}, gunslinger {(fallen ? "fallen" : "standing")}, quest {(on ? "on" : "off")}: the hold {(burns ? "burns" : "does not burn")}");
                        return false;
                    }
                }
            }
        }
        return true;
    }

    private static bool PlansOfStates()
    {
        // Absent has no plan, so PoiOf must return null; the message prints "nothing" for it.
        if (StoryCamp.PoiOf(CampState.Live) != StoryCamp.LiveId || StoryCamp.PoiOf(CampState.Burned) != StoryCamp.BurnedId
            || StoryCamp.PoiOf(CampState.Absent) != null)
        {
            Console.WriteLine($"    live plans {StoryCamp.PoiOf(CampState.Live)}, burned {StoryCamp.PoiOf(CampState.Burned)}, absent {StoryCamp.PoiOf(CampState.Absent) ?? "nothing"}");
            return false;
        }
        // LiveId must be owned and BurnedId must not, so the placed site belongs to the live camp
        // alone.
        if (StoryCamp.Owns(StoryCamp.LiveId) && !StoryCamp.Owns(StoryCamp.BurnedId)) return true;
        Console.WriteLine("    the placed site is owned by the wrong camp");
        return false;
    }

    /// <summary>
    /// An exception is printed whole through its ToString, which carries the type, the message and
    /// the stack trace, and is marked ERROR rather than FAIL.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
