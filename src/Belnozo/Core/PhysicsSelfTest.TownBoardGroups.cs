/*
 * Registers the town notice-board self-checks as a fixed sequence of named groups, each a lambda
 * that builds its own TownBoardCheck and returns the && of that instance's boolean sub-checks.
 * Check receives each group's description and lambda, and what it returns is summed into failed.
 * Control runs straight down the method, with every group evaluated once in source order and
 * nothing shared between groups except the running tally. Midway the tally is formatted into a
 * one-line summary and written to the console, and the method ends by returning it.
 */
using System.Numerics;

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
        // Each group builds its own TownBoardCheck inside the lambda, so no state carries from one
        // group into the next and the groups can be reordered.
        failed += Check("the delivered town needs seed once, and survive a round trip",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.ApplyWorldSeedOnlySetsNewBoards() && boardcheck.SeedSurvivesSaveAndIsRemapped(); });
        // The sub-checks are joined with &&, so they stop at the first one that returns false. The
        // rest are not run, and the group adds to the tally only once however many of its parts
        // would fail.
        failed += Check("every village town hall has its notice board, drawn on its wall left of its door",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.TownHallHasItsBoard() && boardcheck.BoardIsMarkedAndOnlyEntersWhatIsReal() && boardcheck.TheHallEntranceIsClearAndAWallStands() && boardcheck.TheEntranceMatchesTheMarkMakerOnEverySideAndIsAlwaysForward(); });
        // Inside a chain the order sets which sub-checks get to run. Here the per-notice sub-check
        // is reached only after the determinism sub-check on the same instance has returned true.
        failed += Check("a board posts the same notices until its own clock turns over",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.BoardPostsTheSameNoticesUntilItsClockTurnsOver() && boardcheck.EveryPostedNoticeStandsAGatheringProgramOnItsFoot(); });
        // All three sub-checks share this one instance, so whatever state the first leaves on it
        // is what the next one starts from. Swapping them inside the chain can change results,
        // even though separate groups cannot affect each other.
        failed += Check("a need switched off is never posted",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.NoticesOffTheListAreNeverPosted() && boardcheck.MostMaterialsAreAskedForUngatheredNeedsOnly() && boardcheck.WhatASkilledJobTakesIsTheBenchsToMake(); });
        // The lambda takes no arguments and returns the bool of its chain, so this group yields
        // true only when all four cull sub-checks return true in turn.
        failed += Check("a cull counts kills, pays coins and standing, and leaves the ledger",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.CullOffersOnlyWhatHuntsThere() && boardcheck.CullOnlyCountsRealKills() && boardcheck.CullPaysOutAndLeavesTheLedger() && boardcheck.CullThatGoesCleanPaysABonus(); });
        // Each sub-check is called by name on the local instance. Renaming a TownBoardCheck method
        // means editing its chain here as well, or the file stops compiling.
        failed += Check("a wolf the world really spawns counts toward a wolf cull, killed the way the game kills",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.WolfCullOfferIsAsFairAsTheWolvesAround() && boardcheck.WolfCullOnlyCountsWolvesTheGameKills() && boardcheck.WolfCullCountsWolvesTheGameKillsAndPaysOut(); });
        // Both sub-checks share boardcheck, so the sneak-kill one runs against whatever the first
        // left on it rather than against a freshly built instance.
        failed += Check("one kill counts once: the mission accepted first fills before the next gets any",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.OneKillCountsOnceAndTheFirstMissionTakenIsIt() && boardcheck.OneSneakKillCompletesOnlyTheFirstOfTwoMissions(); });
        // A group's description and its chain are independent. Nothing in this method ties the
        // wording passed to Check to the sub-checks that actually run.
        failed += Check("a cull counts the wolves the player killed, not every wolf that died",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.TheWolfCullCountsKillsNotDeaths() && boardcheck.BurningAWolfCountsAsAKill(); });
        // To add a sub-check to a group, append it to that group's && chain. To add a new group
        // instead, write another Check line, which adds its own result to the tally.
        failed += Check("a camp cleared finishes the mission sent to clear it - one mission a clearing, the first taken first",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.CleaningACampFinishesTheMissionSentToCleanIt() && boardcheck.ACampsCullIsTakenOnceNotChanged() && boardcheck.TheFirstTakenCullIsTheOneThatGetsSent(); });
        // Each group constructs its TownBoardCheck with target-typed new(). The parameterless
        // constructor therefore runs each time the lambda is invoked, before any of that group's
        // sub-checks.
        failed += Check("a mission waiting its turn says so, and names the town whose mission is filling first",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.AMissionWaitingItsTurnSaysSoAndSaysWhatHasTheClearingTheWaiterWants() && boardcheck.TheyTotalledWhatAScoutClaimedsWithTheDayDead() && boardcheck.TheyDoNotTotalWhatAGuardmansCampMissionClaims(); });
        // Only the two contribution sub-checks use this instance. It becomes unreachable once the
        // lambda returns, because nothing outside the lambda keeps a reference to it.
        failed += Check("a contribution takes what the bag can spare, and part payment counts",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.PartPaymentTakesWhatTheBagHoldsAndCountsItsPermillage() && boardcheck.PartOfAHouseCountsWhatItWasStoodOn(); });
        // This group chains five sub-checks. The restock one comes last, so it runs against an
        // instance the four before it have already used.
        failed += Check("work taken on survives the board restocking under it",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.VillagersCarryOutTheWorkOnTheirBacks() && boardcheck.AKillingOffCountsTowardItsOwnMissionAndNoOthers() && boardcheck.ATakenCalloutCanBeGivenBack() && boardcheck.AMissionStartedCanBeAbandonedAndStartsCountingWhenBegun() && boardcheck.TakenWorkSurvivesItsNoticeTurningOver(); });
        // This is the longest chain. When it fails, the group name does not say which save
        // sub-check returned false, because && short-circuits before the rest run.
        failed += Check("boards, standing and the work in hand survive a save",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.SavedBoardsComeBackFull() && boardcheck.SeedBesideTheskyInTheFieldStillHin() && boardcheck.MissionsAndSquashliverUPostSaveSurviveIntoBothDirections() && boardcheck.AnUnknownTownIdSavesToNothingLikeEverythingElseHere() && boardcheck.OldSaveRecordsStillLoadedWithMissionsEmpty() && boardcheck.DeliveriesCountedAndASeedGivenBackSurviveSaveAndNewGame() && boardcheck.ADeliveredTownWithoutSeedStillLoadsWhatWasPosted() && boardcheck.PlayersHeldIgnoresATownThatIsGone() && boardcheck.NoTownLostComesBackWithAHoldETsaveBlob() && boardcheck.AVillagerCarriesHisWorkItemStackIntoBothDirections() && boardcheck.JobsTakenOnLetTheVillagerWhoWasTakenGoHappy() && boardcheck.LiveAccessorsOnlyEverMoveOnValidIndices() && boardcheck.SetPlayerHeldClampsACorruptAmountBackInto0_100() && boardcheck.PlayersHeldIsReadBackAndEveryFactorSavesAtItsOwnPlace() && boardcheck.MayorOversoulsSurviveSaveAndNewGame() && boardcheck.ReputationSnowsVillageSurvives() && boardcheck.StaffingFortificationSurvivesSaveAndNewGame(); });
        // A new group goes on the same pattern: a fresh TownBoardCheck in its own lambda, with its
        // result added to the failed count.
        failed += Check("the four standings fall exactly where the Gamemaker put them",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.HeldStandingsFallWhereTheGamemakerPutThem() && boardcheck.NoHouseTakesALiberty() && boardcheck.BuildingIsAlwaysOpenAndRightNow() && boardcheck.LayoutsGrowWithTheirTownAndALoadedOldBlobFallsBack() && boardcheck.FounderSurvivesAndAnUnknownTownNeverHasOne() && boardcheck.MigratingVillagersArriveAndAReturningPlayerHasAHome() && boardcheck.CitizensKnowTheirOwnTown() && boardcheck.HolidayIsPapaNeedOnlyAndRetirementKeepsTheirPosition(); });
        // Eleven sub-checks run on one instance. The three founder sub-checks at the end run only
        // when all eight before them have returned true.
        failed += Check("a board mission pays exactly the standing the Gamemaker set it",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.FundingIsPricedInCoinsRoundedToTheWholeOnly() && boardcheck.FundingTakesCoinsThatWereCountedEarlierAndIsOnceADay() && boardcheck.MissionsArePricedAndStandAtZero() && boardcheck.FundingASunsetOrderAddsTheMayorsStandingTheRareTimesADayEachWay() && boardcheck.ARevereedMayorMakesTheWorkNothingBringsARevereTownsStandingDown() && boardcheck.AHouseSentOffStands() && boardcheck.NeedAndJobOffersAreWhatTheVillagersAlreadyDo() && boardcheck.EachTownReadsItsOwnTradings() && boardcheck.TheBoardBendsToTheFounder() && boardcheck.TheBoardBendsToAFoundingCity() && boardcheck.TheBoardBendsToAFoundingTown(); });
        // The figures in the description are only text handed to Check. Nothing in this method
        // compares them with any value.
        failed += Check("a bigger town takes more winning over: a hundred points to a village, two hundred to a town, three hundred to a city",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.ENeedsAProsperityAndTenDwellers() && boardcheck.CITsNeedAProsperityThenANumberOfMinds() && boardcheck.ALoadedOldTownStillNeedsAVillage(); });
        // The layout-matching sub-check runs only after the size sub-check has passed on the same
        // instance.
        failed += Check("how big a town is, is how many buildings its layout draws",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.EverySizeHasItsOwnNumberOfPlaces() && boardcheck.OldestFirstMatchesEverySameSizeLayout(); });
        // However many sub-checks it chains, this group hands Check a single bool, exactly as the
        // single-call groups do.
        failed += Check("a board never asks for a material its own ring has not got",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.TheRingCarriesWhatTheBoardAsks() && boardcheck.ASmithBoardAsksOnlyForWhatTheRingCarries() && boardcheck.EachTownRingCarriesItsOwnCropAsWellAsTheStones(); });
        // The three sub-checks named for house prices run in chain order. The crafting-table one
        // is last and is reached only if both before it return true.
        failed += Check("standing past halfway takes five per cent off a house for every ten",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.UnderHalfAHouseCostsItsFullPriceAndTheFractionIsZero() && boardcheck.TheMissionForemansWayWithTheHouses() && boardcheck.WhatTheTownyBuildsNeedsOnlyWhatItBuildsAtTheCraftingTable(); });
        // Five sub-checks run in the listed order against one instance. Splitting this group means
        // giving the later sub-checks their own instance, and they would then start from a freshly
        // constructed state.
        failed += Check("a stranger cannot stand for mayor, and a revered one cannot lose",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.StandingIsWhatTheEarlyWorkAndWagesEarn() && boardcheck.AVillageHasNoSkipperToElectOrNameAndATownHasIt() && boardcheck.OnlyAndAlwaysTheSkippersStandingKeepsOrLosesTheirPost() && boardcheck.ACitysBlockRemovalBelowHalfNamesADeputy() && boardcheck.OnlyAndAlwaysADepartureExceptTheSkippersOffersAChair(); });
        // The leading letters in these names are part of the method names as called. The chain
        // order here, not the letters, decides the order in which the sub-checks run.
        failed += Check("a town puts nobody on the ballot until it likes them, and votes once a season",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.STheStandingVoteIsEverymanAndTwoOrMore() && boardcheck.BTheBallotNamesTheMayorThenTheShortestWaiting() && boardcheck.CAVoteIsOnceASeasonAndHasBallotsToCast(); });
        // The board-running sub-check comes after the two town sub-checks. It therefore runs only
        // once both have passed on this instance.
        failed += Check("a revered town cannot refuse, and a merely popular one can",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.ARevereTown_AnyoneBUndersignedAndUnwilling() && boardcheck.BAPopularTown_AnyoneBUndersignedAndUnwilling() && boardcheck.ABoardThatsNotFullByItsOwnCountCannotRun(); });
        // The second sub-check is a bare PlayerCraftable call on the same instance, reached only
        // when the first returns true.
        failed += Check("the mayor's podium is in the library, on the Gamemaker's own shelf",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.ItIsASourceHouseAndInTheLibrary() && boardcheck.PlayerCraftable(); });
        // With a single sub-check, the group's result is exactly that method's return value, with
        // no chaining involved.
        failed += Check("every job a shipped trade offers is a need that actually exists",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.EveryOffersTheirPackagesByTheirTrade(); });
        // The last of these six sub-checks runs only after the five before it have all returned
        // true on this instance. Its result is never seen while an earlier one fails.
        failed += Check("a villager hands out their own trade's work, into the same ledger",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.APopularTownsWorkPassesAndAStrangersDoesNot() && boardcheck.ACallOutOffersAMinersOwnDayFromTheMonday() && boardcheck.ASmithOffersWeaponsNotBlocksAndPaysForWhatHeMakes() && boardcheck.AFarmersCallOutAsksForAMowerMakeAndGiveUpTheirCrop() && boardcheck.BuildingHandsOutTheirForemansPackages() && boardcheck.ACapperWithoutAKuronIsTakenOffTheList(); });
        // As in every group, the instance is local to the lambda and is never visible to the
        // groups that follow.
        failed += Check("the work a person offers is the same work all season, and their own",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.WhatAVillagerCalledOutIsTheSameWorkAllSeason() && boardcheck.TroubleFactorOnlyEverMorePrice() && boardcheck.ImmigrantCantTakeThePastWithHim() && boardcheck.ItemNeedAskReadsABudgetsCharactersThenOmitsItCompletely(); });
        // The summary is formatted from failed as it stands on this line. Zero prints the fixed
        // pass line, and a tally of 2 prints "2 town board check(s) FAILED.".
        string suffix = failed == 0 ? "All town board checks passed." : $"{failed} town board check(s) FAILED.";
        System.Console.WriteLine(suffix);
        // Four sub-checks run in the listed order on one instance. The ring-and-bag sub-check is
        // last and runs only when the three before it pass.
        failed += Check("a trade job is judged block for block on the Gamemaker's ladder",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.AFreehandColumnIsJudgedExactlyAsThreed() && boardcheck.AHousesRingCallsOutOnceTheyBuildIt() && boardcheck.NoDelivererAnswersAJobThatFellOffTheBoard() && boardcheck.CheckingARingChecksTheBagTooAndWhatAMongersRingStillMakes(); });
        // The three sub-checks named for what a smith's ring carries are chained in the listed
        // order on one instance.
        failed += Check("a smith only sets jobs its own ring could be asked for",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.TheMonthsWorkKeepsOnlyWhatTheRingCouldCarry() && boardcheck.GetterAndCappersCarryValuablesSparSuppliesAndFruitButNoKit() && boardcheck.KuronMakersCarryKurons(); });
        // The bench-time sub-check follows the makeable-jobs one on the same instance and is
        // skipped when that one returns false.
        failed += Check("every job set at a bench is one its own clock could actually finish",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.EveryOneOfOurTradesJobsIsMakeableBeforeTheMonthTurnsOver() && boardcheck.ABenchsTimeRunsOff120mAndIsFedFromOnePile(); });
        // Like the earlier single-call group, this one returns its one sub-check's result
        // unchanged.
        failed += Check("a job stands the player in front of the right bench, facing it",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.MakingJobsStandThePlayerByTheirBenchFacingIt(); });
        // Four arm sub-checks run against one instance in the listed order, so each later stroke
        // sub-check starts from whatever the earlier ones left on it.
        failed += Check("the arm rests ready at every bench, and each stroke lands and is heard",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.TheArmIsDownWhenNothingIsBeingMade() && boardcheck.AStrokeLandsAtTheRightMoment() && boardcheck.AStrokeIsMarkedOnceNotEveryFramePerpendicular() && boardcheck.ARippingCutDoesNotMarkAStrokePastTheLast(); });
        // The long description is a single literal handed to Check as written. The nine sub-checks
        // run in order on one instance and end with the armourer's part.
        failed += Check("the arm rests ready and each stroke lands and is heard at EVERY staged bench (homestead R2, BenchStaging): the weapon and armour forges' hammer, the carpenter's saw and the drafting table's pencil all satisfy the same rules, their clip names asked of the BENCH and not the trade",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.TheArmIsDownWhenNothingIsBeingMadeAtEverythingTheBoardCallsFor() && boardcheck.AStrokeLandsAtTheRightMomentAtEverythingTheBoardCallsFor() && boardcheck.AStrokeIsHeardAtEverythingTheBoardCallsFor() && boardcheck.AStrokeIsMarkedOnceNotEveryFramePerpendicularAtEverythingTheBoardCallsFor() && boardcheck.ARippingCutDoesNotMarkAStrokePastTheLastAtEverythingTheBoardCallsFor() && boardcheck.AnUnknownBenchRestsWithItsFramesAtRestTrippingNothing() && boardcheck.TheCarpentersSawIsPackedBeforeTheDraftingTablesPaperInBothDirections() && boardcheck.ASmithCarriesItsHeartWhereA_TailoredBlankGoesAndCarpentryAddsNone() && boardcheck.AnArmourersPartGoesToTheForgeNotTheBench(); });
        // The two block sub-checks come last, so they run only after the two placement sub-checks
        // before them have returned true.
        failed += Check("armour and furniture are laid on their forges' own benches, and every job can be built",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.ArmourAndFurnitureAreMadeWhereTheyWereForged() && boardcheck.EveryJobWithNoKitIsJustBuiltNoneArePlaced() && boardcheck.EveryBlockANoKitJobAsksForIsStockedAndBuildsClean() && boardcheck.EveryBlockANoKitJobAsksForIsAMaterialAndWouldRise(); });
        // Some of these twelve names contain underscores, which are part of the method identifiers
        // and must match TownBoardCheck exactly.
        failed += Check("a weapon pattern keeps its middle layer in the middle",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.EveryLayerWeaponCraftKindReadsTheBenchWithoutMiddle() && boardcheck.NamingAWeaponOverwritesItsPatternsColours() && boardcheck.ItemNeedRequestIsTheWeaponKindOnTheBenchWithoutMiddleAndTheBuildingsMetalPieceIsTheFixedQuantity() && boardcheck.LiveNeedsListIsTheInventoryBudgetTimesEightyPercentInTheDocumentedOrder() && boardcheck.QualityTiersEightyToOneHundredAndTheFixedDemandsAreRankMinusSeventyQuantityElevenDemands_NotPackageJsonsQuantityLifted_() && boardcheck.MaterialOnlyNeedRequestIsOneRawItemAndOneMaterialPieceForAnyTier() && boardcheck.ItemJobMaterialNeedsUseTheRingsBenchGrammarAndCountTheirFixedConsumptionPlusTheActualOutput() && boardcheck.OneCandidateTake_SameItem_MayEmptyTheInventoryAndNameTheMaterialPieceFromTheProduct() && boardcheck.BluePropertiesHaveRemovedTheirFallbackMaterialFlowAndFillAreaCallouts() && boardcheck.WeaponMaterialNeedsNameTheMaterialPieceNotTheRawItem() && boardcheck.SmithingOfTheWoodenShafts_AOneBundleItemNeedRequest_WhoseMaterialPieceIsThreeWoodAndWhosePieceQuantityIsItsBuildingsBundle() && boardcheck.OnlyTheSixCraftKindsSnowArtAndClothBagsCarryNone(); });
        // Eight sub-checks on marks and colours run in order on one instance, and the rider
        // sub-check closes the chain.
        failed += Check("every kind of town work wears its own mark and its own colour",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.ArrowsWearTheirTownsColourAndNothingElseDoes() && boardcheck.ColoursSaveAsNamesNotNumbers() && boardcheck.TheMarkHangsOnTheWallASaddleBamesOnEverySaddleOrNoneAtAll() && boardcheck.TheCaravanBoardOffersAsksMatchesOnMaterialEvenWhenARidersCallIsOtherwiseReady() && boardcheck.AWantedKindCallsTheCaravanHomeMarksWhatIsMissingInBothCasesAndBuysWholeAtAScarcity() && boardcheck.ACaravanThatReturnsHandsItsTradeGearBackAtRefundWhatLaunchTookOffAPersonNoOne() && boardcheck.ItStartsWithTheBellLiftedAndWalksToTheHallWithTheBellRungIsItRightOntop() && boardcheck.ARiderCountsOnceAndNoLongerWears_An_Arrow_Pickaxe_OrA_Satchel(); });
        // The impossible-area sub-check runs last, only after both layout sub-checks on this
        // instance return true.
        failed += Check("the notice grid fits its panel and never overlaps itself",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.EveryLayoutFitsAndTheseTwoAreTheOnesItSaved() && boardcheck.SaysTheyCoverAnArea_EveryLayoutDrawsEveryTileOnce() && boardcheck.AnImpossibleAreaReservesNothing(); });
        // The four corner sub-checks run first, then the three on description length and width,
        // all against one instance.
        failed += Check("a notice tile's words stand a margin clear of its button and its bar, and stay on the tile",
            () => { TownBoardCheck boardcheck = new(); return boardcheck.InTheUpperLeftTheShieldSitsAboveTheText() && boardcheck.InTheLowerLeftTheShieldDropsBelow() && boardcheck.InTheUpperRightTheMedalSidesWithTheText() && boardcheck.InTheLowerRightTheMedalDropsBelow() && boardcheck.ByTheLengthOfANeedsDescription() && boardcheck.OnlyTheWidthCountedNoLineCanSitOnTheFurniture() && boardcheck.FortyCharactersWouldOnMaybeTwoLinesButNoLike(); });
        // The host uses this count to decide the exit code. A value of zero means every group
        // passed.
        return failed;
    }
}
