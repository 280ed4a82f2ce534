/*
 * Runs the town notice-board self-checks in a fixed order by handing each check's description and
 * method to Check, adding what Check returns to a running tally. The tally is printed as a
 * one-line summary and returned to the caller.
 */
namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The notice-board checks. Returns the number of failures so the host decides the exit code.
    /// </summary>
    public static int RunTownBoardChecks()
    {
        // The tally is the sum of what each Check call returns, so the count reflects checks, not
        // individual assertions.
        int failed = 0;
        // Each line passes a method group, not a call. The method is not invoked on this line;
        // Check receives it as a delegate along with the description.
        failed += Check("the delivered town needs seed once, and survive a round trip", PhysicsSelfTestTownNeedsTags);
        failed += Check("every village town hall has its notice board, drawn on its wall left of its door", PhysicsSelfTestTownBoardStandsBesideItsDoor);
        failed += Check("a board posts the same notices until its own clock turns over", PhysicsSelfTestTownBoardIsDeterministic);
        failed += Check("a need switched off is never posted", PhysicsSelfTestTownBoardExpiresAndDoesNotRecord);
        failed += Check("a cull counts kills, pays coins and standing, and leaves the ledger", PhysicsSelfTestTownNeedCardTurnsOver);
        failed += Check("a wolf the world really spawns counts toward a wolf cull, killed the way the game kills", PhysicsSelfTestTownBoardCountsWorldKills);
        // From here on the delegates are plain method names without the PhysicsSelfTest prefix.
        // Any method group that Check accepts can be listed, and the tally treats them all alike.
        failed += Check("one kill counts once: the mission accepted first fills before the next gets any", FloorKillsGoToTheFirstTakenCull);
        failed += Check("a cull counts the wolves the player killed, not every wolf that died", FloorOnlyThePlayersKillsCount);
        failed += Check("a camp cleared finishes the mission sent to clear it - one mission a clearing, the first taken first", FloorOneClearingFinishesOneCampMission);
        failed += Check("a mission waiting its turn says so, and names the town whose mission is filling first", FloorWaitingMissionNamesWhoseItWaitsOn);
        failed += Check("a contribution takes what the bag can spare, and part payment counts", FloorWoodIsPaidInPart);
        failed += Check("work taken on survives the board restocking under it", FloorRestockKeepsTheJobInHand);
        failed += Check("boards, standing and the work in hand survive a save", FloorBoardStateSurvivesTheSave);
        failed += Check("the four standings fall exactly where the Gamemaker put them", FloorStandingBandsByQuarter);
        failed += Check("a board mission pays exactly the standing the Gamemaker set it", FloorAMissionIsWorthOnePercent);
        failed += Check("a bigger town takes more winning over: a hundred points to a village, two hundred to a town, three hundred to a city", FloorPointsForFullGrowWithTheTown);
        failed += Check("how big a town is, is how many buildings its layout draws", FloorTownSizeCountsDrawnBuildings);
        // Jobs, Benches, TradeArms and Swings are passed the same way as the longer names. In a
        // static partial class each must be a static member, since no instance is created here.
        failed += Check("every job set at a bench is one its own clock could actually finish", Jobs);
        failed += Check("every piece a trade offers is a real item allowed at its tier and lies within its own bounds", EveryOfferIsWorthItsGear);
        failed += Check("a job stands the player in front of the right bench, facing it", Benches);
        failed += Check("the arm rests ready at every bench, and each stroke lands and is heard", TradeArms);
        failed += Check("the arm rests ready and each stroke lands and is heard at every staged bench, their clip names asked of the bench and not the trade", Swings);
        // The ternary prints a fixed pass line at zero. Otherwise the count is interpolated, so a
        // failed of 3 prints "3 town board check(s) FAILED.".
        System.Console.WriteLine(failed == 0 ? "All town board checks passed." : $"{failed} town board check(s) FAILED.");
        // The host uses this count to decide the exit code. A value of zero means every group
        // passed.
        return failed;
    }
}
