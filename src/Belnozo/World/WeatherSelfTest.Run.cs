/*
 * Runs every weather self-check once, in a fixed order, and returns how many failed. Run first
 * resets the world rings, biome rules and weather rules, clears the biome lookup, and saves the
 * current weather, graphics and combat tunings. It then passes each check's label and body to
 * Check and adds up the counts Check returns. A finally block puts back the saved tunings, resets
 * the rings and rules again, and clears the two sound overrides, whether the checks finish or
 * throw. The total becomes a one-line verdict on the console and is also returned to the caller.
 */
using System;
using Belnozo.Core;
namespace Belnozo.World;

/// <summary>
/// The weather's checks, named for what they test.
/// </summary>
public static partial class WeatherSelfTest
{

    /// <summary>
    /// Takes no arguments and returns the sum of every Check result below. All checks share the
    /// same static rings, rules and tunings. These are reset only before the first check and after
    /// the last, never between two checks. So a check that leaves a static changed can affect the
    /// checks listed after it, and inserting, removing or reordering checks can change what later
    /// ones see.
    /// </summary>
    public static int Run()
    {
        // Running total of what the Check calls return. The verdict below reads as a pass only
        // when this ends at zero. So every Check call must contribute zero for a passing check, or
        // the suite reports failure even when nothing went wrong.
        int failures = 0;

        // Start from the shipped values, so checks that construct tornadoes and clouds
        // are testing the game and not whatever content/*.json happens to hold today.
        WorldRings.Reset();
        // The biome lookup is set to null here and again in the finally block, apart from the
        // Reset call above it. Whatever BiomeAt held before Run is therefore not in force when the
        // first check starts.
        WorldRings.BiomeAt = null;
        BiomeRules.Reset();
        // The tunings are captured only after these resets. So the values the finally block swaps
        // back are what Current held at that moment, not necessarily what it held before Run was
        // called.
        WeatherRules.Reset();
        // These three locals are assigned before the try because the finally block reads them, and
        // C# requires a local to be definitely assigned before a finally can use it. Any check
        // that swaps in its own tuning is undone by the Swap calls below, even if a later check
        // throws.
        var weather = WeatherTuning.Current;
        var graphics = GraphicsTuning.Current;
        var combat = CombatTuning.Current;
        // The try covers only the checks. If a Check call lets an exception out, every check after
        // it is skipped and the verdict line is never printed. The finally block still runs first,
        // restoring tunings and resetting shared state before the exception leaves Run.
        try
        {
            // Each body is handed over as a lambda rather than called here, so Check receives the
            // code together with its label and decides when, and whether, it runs. The label is
            // only the text attached to the body: rewording it changes how the check is named, not
            // what it tests. The ring and severity checks come first, so they see the rings
            // straight from the Reset above.
            failures += Check("severity climbs ring by ring and never falls",
                () => WeatherSelfTest.SeverityNeverFallsGoingOutward());

            failures += Check("past the edge of the world the severity clamps at the last ring's",
                () => WeatherSelfTest.SeverityLadderClampsAtBothEnds());

            // The blizzard and tornado placement checks come before any check in this list that
            // could change the rules. They therefore judge the rule set as the resets above leave
            // it, unless the two ring checks before them altered it.
            failures += Check("a blizzard is offered only where it snows",
                () => WeatherSelfTest.BlizzardFollowsSnowyGround());

            failures += Check("no tornado is ever offered in the mountains",
                () => WeatherSelfTest.TornadoStaysOffMountains());

            failures += Check("the weather file wins over the code",
                () => WeatherSelfTest.Configuration());

            failures += Check("a biome's weather choices round-trip through its file and the rules",
                () => WeatherSelfTest.RuleFile());

            failures += Check("calm weather leaves the world's air byte-identical",
                () => WeatherSelfTest.Overriding());

            failures += Check("a weather overlay resolves the graphics sentinels before it blends, so fog never snaps",
                () => WeatherSelfTest.SettingOnlyTravels());

            failures += Check("every dial the look does not author keeps the graphics value at full strength",
                () => WeatherSelfTest.FullStrengthIsTheStorm());

            failures += Check("the biome's own lightning survives a storm overlay",
                () => WeatherSelfTest.FlashIsTheKeepers());

            failures += Check("a haze that follows the ground follows it from the first frame",
                () => WeatherSelfTest.FogFloorFollowsAtFull());

            failures += Check("(data guard) the authored blizzard sees less far than Rimefall's own air",
                () => WeatherSelfTest.OwnedPartsAreNotTouched());

            failures += Check("the lightning storm's haze is blue and the acid rain's is red, and the ground haze carries the strength",
                () => WeatherSelfTest.NewLooks());

            failures += Check("the clock rolls only what the biome allows",
                () => WeatherSelfTest.SpawnsArePhysical());

            failures += Check("a listed clear is a weight, so a country can be calmed",
                () => WeatherSelfTest.GuaranteedCalm());

            failures += Check("a Gamemaker dial of zero means never, and ten is twice as often",
                () => WeatherSelfTest.DialZero());

            failures += Check("a mild ring never rolls a tornado and the rim may",
                () => WeatherSelfTest.HomeRingIsStorms());

            failures += Check("a summoned condition starts now and the clock cannot end it early",
                () => WeatherSelfTest.SummonHoldsTheSky());

            failures += Check("a summoned tornado refuses mountain ground and nothing else refuses a summon (keeper clause: the Storm stands in)",
                () => WeatherSelfTest.MountainRefusal());

            failures += Check("summoning clear skies ends the weather",
                () => WeatherSelfTest.SummoningClearSkiesClears());

            failures += Check("the weather ramps in and out rather than switching",
                () => WeatherSelfTest.TheBlendsRampRatherThanSwitch());

            failures += Check("a condition demotes where the player may not have it, and keeps its time",
                () => WeatherSelfTest.AConditionDemotesUntilTheStoneIsGot());

            failures += Check("a condition ends at the border of a biome whose list refuses it",
                () => WeatherSelfTest.AConditionEndsAtTheBorder());

            failures += Check("strikes come on a Poisson beat, and far more often in a lightning storm",
                () => WeatherSelfTest.StrikesComeOnAPoissonBeat());

            failures += Check("a bolt reaches from the cloud to the ground with every kink inside its cone",
                () => WeatherSelfTest.ALightningBoltReachesFromTheCloud());

            failures += Check("a lightning storm over a dungeon strikes nothing into it and leaves no thunder waiting for the way out",
                () => WeatherSelfTest.DungeonsTakeNoLightning());

            failures += Check("a funnel over a dungeon takes hold of nobody underground: a player on its axis in a hall with twelve metres of head room is left alone for as long as they are down there - and let go of if they go down held - while the same player under the same ceiling out in the open is taken",
                () => WeatherSelfTest.DungeonsTakeNoTornado());

            failures += Check("no haze window is ever zero-width or non-finite, at any place, depth, condition or view distance",
                () => WeatherSelfTest.NoHazeWindowIsDegenerate());

            failures += Check("the haze is whole where the world stops being drawn, so nothing arrives at the cull edge still wearing its own colour",
                () => WeatherSelfTest.TheHazeIsWholeWhereTheWorldStopsBeingDrawn());

            // From here some checks construct a new WeatherChecks inside their lambda. The object
            // exists only if Check invokes the body, and a fresh one is made for each check, so no
            // instance field carries over between checks. Only the static state shared with every
            // other check does.
            failures += Check("under a dungeon roof there is no fog: no haze at any distance, at any view distance, and no fog banks",
                () => new WeatherChecks().ScatteringLocalisesFog());

            failures += Check("a preview is handed the same fog uniforms the world is, and every one of them says no fog",
                () => new WeatherChecks().PreviewsClearTheFog());

            failures += Check("the shader preprocessor keeps #version first and puts the defines directly after it",
                () => new WeatherChecks().DefinesFollowTheVersion());

            failures += Check("the fog law is spliced into every program that reads it, exactly once, and an unknown include throws at startup",
                () => new WeatherChecks().FogLawIsSplicedOnce());

            failures += Check("thunder arrives after the flash, later the further the strike, and is placed only for its pan",
                () => new WeatherChecks().ThunderArrivesAtTheSpeedOfSound());

            failures += Check("the funnel turns away from mountain ground and lifts when it is boxed in",
                () => new WeatherChecks().FunnelTurnsAtMountains());

            failures += Check("the funnel turns back at the leash",
                () => new WeatherChecks().LeashHoldsWithoutSeek());

            failures += Check("the funnel stands from the ground to the top of the world and above",
                () => new WeatherChecks().FunnelWidensUpward());

            failures += Check("the orbiting blocks keep to the funnel's wall and turn the way it turns",
                () => new WeatherChecks().DebrisOrbitsWithTheFunnel());

            // These are static methods of WeatherSelfTest again. Their results are added to the
            // total exactly like those of the instance-based checks above.
            failures += Check("a bite takes only what a tornado may take",
                () => WeatherSelfTest.BiteSparesFeatures());

            failures += Check("every block flying round the funnel is a block it actually took",
                () => WeatherSelfTest.LedgerNamesOnlyWhatItTook());

            failures += Check("a bite stays inside one chunk column and one vertical chunk",
                () => WeatherSelfTest.BiteStaysInOneChunk());

            failures += Check("a bite is one batched write, and none while every worker is busy",
                () => WeatherSelfTest.BiteWaitsForAWorkerSlot());

            failures += Check("torn ground heals to exactly what it was and leaves no trace in the overrides",
                () => WeatherSelfTest.HealRestoresAndForgets());

            failures += Check("a wall built into the hole is left alone by the heal, and its override survives the save",
                () => WeatherSelfTest.HealSparesAWall());

            // Same pattern with Checks: one new instance per lambda invocation, so each of these
            // checks starts with fresh instance fields but inherits whatever statics earlier
            // checks left behind.
            failures += Check("an unloaded hole is forgotten, not written - unless the chunk landed in the gap",
                () => new Checks().UnloadedColumnIsHealedWhenItLoads());

            failures += Check("a full ledger stops tearing rather than healing early",
                () => new Checks().FullLedgerRefusesNewCells());

            failures += Check("a save written under a tornado carries no hole and no ghost",
                () => new Checks().CleanSaveDropsTheScars());

            failures += Check("the tornado throws the player and the ground charges for the fall",
                () => new Checks().ThrowCostsTheFallAndSteeringReturns());

            failures += Check("(data guard) the shipped ladder kills from its top through the shipped plate and spares at its foot",
                () => new Checks().TopCarryKillsThroughArmourAndFootIsSurvivable());

            failures += Check("the launch never reaches above the top of the world",
                () => new Checks().GrabCarryStaysUnderTheLid());

            failures += Check("a low roof refuses the grab, a high one shortens it, and so does a balloon",
                () => new Checks().GrabRowsRefuseForTheirReasons());

            failures += Check("a driver is ejected without the LAND FIRST refusal and the car stays where it was",
                () => new Checks().EjectLeavesCarAndRideFieldsClear());

            failures += Check("climbing in a machine is not a fall, and stepping out of one still is",
                () => new Checks().RiddenFlightIsFreeButSteppingOutIsNot());

            failures += Check("a thrown player who lands in deep water pays nothing",
                () => new Checks().DeepWaterForgivesTheFall());

            failures += Check("a dying leap does not charge the fall twice, and neither does a teleport",
                () => WeatherSelfTest.TestFallingKills());

            failures += Check("acid rain sears only the unroofed, and does it quietly",
                () => WeatherSelfTest.TestAcidBurn());

            failures += Check("the hiss is rate-limited",
                () => WeatherSelfTest.TestSirenCooldown());

            failures += Check("an open sky is checked to the top of the world, glass is a roof, and an unloaded column is shelter",
                () => WeatherSelfTest.TestSkyCover());

            failures += Check("the one roof question covers the cell a reader stands in as well as the sky above it, and stops where the drops start",
                () => WeatherSelfTest.TestRoofed());

            failures += Check("a canopy is a lid to everything but the rain: it still shades a burn and it still stops the older walk",
                () => WeatherSelfTest.ACanopyIsALidToEverythingButTheRain());

            failures += Check("a canopy is never a building, and a wall and not a roof is what closes one",
                () => WeatherSelfTest.TestInsideAWalledBuilding());

            failures += Check("no drop falls inside a roofed room, and none is kept off by a tree",
                () => WeatherSelfTest.TestDropsIndoors());

            failures += Check("the rain is muffled indoors, and a canopy leaves it at full volume",
                () => WeatherSelfTest.TestRainBedVolume());

            failures += Check("the keeper reads the rain at the ears, not at the boots",
                () => WeatherSelfTest.TestParapet());

            failures += Check("a room is a room however high its ceiling, and the drops read that ceiling too",
                () => WeatherSelfTest.ARoofIsWhatMakesARoom());

            failures += Check("how much of the rain round a head reaches it is a grade, and its rungs are in the order an ear would put them",
                () => WeatherSelfTest.ARoofIsOfferedWhenTheWhereaboutsWeighHalfItsWeight());

            failures += Check("a roof with no walls under it is not a room, and a wall is what closes one",
                () => WeatherSelfTest.ARoofWithNoWallsUnderItIsNotARoom());

            failures += Check("a wall shields a head, a crate at its elbow does not, and every direction round it shields alike",
                () => WeatherSelfTest.AWallShieldsAHead());

            failures += Check("a grove of bare pillars is worth exactly what the rule's own sentence says, and a shoulder-high crate is not a six-metre pillar",
                () => WeatherSelfTest.AGroveOfPillarsIsWorthWhatTheSentenceSays());

            failures += Check("walking under a roof of lattice the rain wobbles by the tile over your own head and no more",
                () => WeatherSelfTest.UnderALattePatternTheFullRainWobbles());

            failures += Check("a walled yard with no roof is the outdoors, and a lid over the head is what closes a room",
                () => WeatherSelfTest.AWalledYardIsOutdoorsAndARoofIsNot());

            // Same pattern with ShelterChecks: a fresh instance each time its body runs, summed
            // into the same total.
            failures += Check("how loud rain heard over the top of a wall is can be measured back out of the world, and it is two thirds",
                () => new ShelterChecks().ShareMatchesShipped());

            failures += Check("rain a metre from the ears with nothing whatever in the way of it is heard in full, so no board a head hears under can seal it in",
                () => new ShelterChecks().StallIsHeardOpen());

            failures += Check("every cell of every shipped dungeon room is fully inside, and the walk reaches the places that are not buildings",
                () => new ShelterChecks().DungeonRoomsAreInside());

            failures += Check("nothing in the grade is a gate: no voxel of travel through the shipped buildings moves it faster than the ear follows",
                () => new ShelterChecks().WalkingHasNoCliffs());

            failures += Check("a stride onto a block moves the grade no further than the world round the head moved: there is no gate anywhere in it",
                () => new ShelterChecks().StridesAreNoGates());

            failures += Check("a jump cannot lag and may not lie: no head rise through the shipped buildings lands on shelter the rain is not keeping off it",
                () => new ShelterChecks().JumpsFindNoMoreWorld());

            failures += Check("nearer rain is louder, and the disc's own table says so",
                () => new ShelterChecks().NearerRainWeighsMore());

            failures += Check("a hole in a roof costs a room the columns it opens and no more, wherever it is put",
                () => new ShelterChecks().RoofHolesAreHeard());

            failures += Check("no roof laid out as lace can read as shut",
                () => new ShelterChecks().LaceRoofIsMostlyOpen());

            failures += Check("every column of the disc is read for itself: nothing is taken for rain on the strength of a neighbour",
                () => new ShelterChecks().GuessHoldsInEveryScene());

            failures += Check("the grade counts exactly the columns the curtain keeps dry",
                () => WeatherSelfTest.CurtainAgreesWithGrade());

            failures += Check("a column passes on exactly what stands in it: a shadow never spreads, and stone blocks whether or not it is looked at",
                () => WeatherSelfTest.ColumnsPassOnWhatStandsInThem());

            failures += Check("asking how sheltered a head is stays cheap enough to ask twice a second",
                () => WeatherSelfTest.GradeStaysInBudget());

            failures += Check("the rain fades as a player crosses a threshold rather than snapping onto them",
                () => WeatherSelfTest.RainBedFollowsShelter());

            failures += Check("the launch arithmetic is the body's own physics",
                () => WeatherSelfTest.TornadoFallCostMatchesBody());

            failures += Check("blocky clouds sit on the grid, keep under the world's lid, thicken with the weather, drift smoothly, keep their shading overhead and clear when told",
                () => new Checks().Lattice());

            failures += Check("the cloud deck reaches its own radius however near the land stops",
                () => new Checks().Reach());

            failures += Check("the deck fades into the haze at its own edge, not at the land's",
                () => new Checks().SnapLag());

            // These two checks belong together. The second check's label refers to this one as
            // "the formula check above" and explains that it drives the box generator, while this
            // one samples the fade formula. Moving either away, or deleting one, leaves the
            // other's label describing a neighbour that is no longer there.
            failures += Check("6 KM WORK, PART 1 (the fade formula's own smoke test - see the sibling check below for what actually exercises the generated deck): FadeFarVoxels sits strictly inside ReachVoxels with real room to fade in, and CloudField.FogWeight reaches exactly 1 at every far-lands ladder stop past the deck's own reach",
                () => new Checks().HazeShell());
            failures += Check("6 KM WORK, PART 2 (reviewer-found gap: the formula check above cannot fail by construction, since it only ever samples distances already past ReachVoxels - this one drives the REAL box generator instead): at full coverage, every box CloudField.Boxes actually emits sits within its own advertised ReachVoxels, and every one of them whose real distance already clears FadeFarVoxels reads FogWeight 1 too",
                () => new Checks().FarField());

            // This check and the next form a pair. This label names the default set in code, and
            // the next names the cloudRadiusMetres value in content/weather.json. A change to the
            // cloud radius in either place is matched by one of the two labels, so keep both
            // whenever one of those values moves.
            failures += Check("WP10, Amendment 1's own C12: the SHIPPED C# DEFAULT (2,700 m; content/weather.json may still hold an older hand-tuned value - see WeatherConfig's own field initialiser) fades over land by 96 chunks, and its fine window is not squeezed below 300 m's worth of ring rounding",
                () => new Checks().Defaults());

            failures += Check("C12 against the LIVE file, not just the shipped default: content/weather.json's own cloudRadiusMetres fades over land by 96 chunks",
                () => new Checks().AuthoredFar());

            failures += Check("the clouds near the camera keep their size and shape however far the deck reaches",
                () => new Checks().ReachScaling());

            failures += Check("the deck's rings tile: under a solid lid the boxes cover the whole square exactly once",
                () => new Checks().LidCoverage());

            failures += Check("every cloud box is drawn inside the camera's far plane, and nothing this side of the land is moved",
                () => new Checks().Fold());

            failures += Check("the deck's mesh stays inside the room the renderer keeps for it",
                () => new Checks().Capacity());

            failures += Check("the deck's edge is always inside the haze, whatever the dials ask for",
                () => new Checks().FarShip());

            failures += Check("asking for a wider deck never gives a narrower one, at every dial there is",
                () => WeatherSelfTest.ReachSeam());

            failures += Check("wherever the snap can stand the deck's rim, the haze is already total there, at every dial there is",
                () => WeatherSelfTest.FadeHoldsBehindTheRim());

            failures += Check("a cover fills the share of the sky it names",
                () => WeatherSelfTest.CoverMeansSkyUnderAGrid());

            failures += Check("no sky the weather can show closes into a lid: there is cloud and there are gaps at every cover the game reaches",
                () => WeatherSelfTest.CoverHoldsEverywhere());

            failures += Check("a heavy sky is layered and blocky: its clouds stand on several bottoms and not one box is a slab across the deck",
                () => WeatherSelfTest.TheDeckIsAFieldOfGoodClouds());

            failures += Check("the deck stands over the player however far the wind has carried it",
                () => WeatherSelfTest.DeckFollowsTheEye());

            failures += Check("the night sky lights the share of stars the tuning file asks for, and none by day, under cloud or below the horizon",
                () => WeatherSelfTest.TheStarDialBitesAndStays());

            failures += Check("stars come in magnitudes and hold still: a few bright, most faint, and one star to a cell",
                () => WeatherSelfTest.StarMagnitudesGrowToward1());

            failures += Check("(data guard) the cloud deck clears every lowland summit",
                () => WeatherSelfTest.TheDeckClearsTheWorldAbove());

            failures += Check("the precipitation lattice is deterministic in cell and time",
                () => WeatherSelfTest.PrecipIsHashed());

            failures += Check("every sound the weather asks for is in the bank",
                () => WeatherSelfTest.TheRequestedSoundsAreNamed());

            failures += Check("the weather keeps one clock: nothing moves behind a screen",
                () => WeatherSelfTest.TheScreenRecomposesTheFunnel());

            failures += Check("a fresh keeper states its own clear sky rather than the last world's storm",
                () => WeatherSelfTest.TheStaticsBelongToTheWorld());

            failures += Check("a tornado tears for its whole life, not its first twenty seconds",
                () => WeatherSelfTest.TheFunnelTearsWithinItsBudget());

            failures += Check("the beds follow the weather and never fight each other",
                () => WeatherSelfTest.RunWeatherBedsSelfTest());

            failures += Check("a look changed under a live ramp fades across rather than snapping",
                () => WeatherSelfTest.RunTornadoDemoteWindSelfTest());

            failures += Check("the funnel lifts the player, carries them no higher than it promised, and throws them",
                () => WeatherSelfTest.RunTornadoReliefSelfTest());

            failures += Check("a lift stopped by something overhead lets go at once rather than grinding",
                () => WeatherSelfTest.RunTornadoCarryStopSelfTest());

            failures += Check("a funnel that has hold of a player lets go when they die",
                () => WeatherSelfTest.RunTornadoDeadPlayerSelfTest());

            failures += Check("a summoned funnel stands for as long as the summon it was given",
                () => WeatherSelfTest.RunTornadoHoldSelfTest());

            failures += Check("a ledger coming due all at once heals at most sixty-four cells a frame",
                () => WeatherSelfTest.RunTornadoHealingLedgerSelfTest());

            failures += Check("a twist summoned while the sky is still clearing keeps the ground it takes",
                () => WeatherSelfTest.RunClearWhileDrainingSelfTest());

            failures += Check("a ledger with nothing due costs nothing to keep",
                () => WeatherSelfTest.WhatAWeatherClaimedThePlayerHasNotCancelled());

            failures += Check("nothing the weather does reaches a player under a dungeon roof",
                () => WeatherSelfTest.TheStormsFlashDoesNotReachAPlayerUnderARoofOrTheirAir());

            failures += Check("the rain stops at a roof, and a budget spent leaves it falling",
                () => WeatherSelfTest.PrecipitationStopsAtTheRoofOfTheCellBelowIt());

            failures += Check("the ground haze's ground is read nearest first, a row for a metre walked, and never shows ground the eye has left",
                () => WeatherSelfTest.TheGroundIsMeasuredASlotInTheBudgetEveryFrameAndCompleteWithinAWindowOfIt());

            failures += Check("the ground haze has no edge: up a wall, across the ground, over a cliff and out to its rim it changes smoothly",
                () => WeatherSelfTest.TheHazeDoesNotEndInABox());

            failures += Check("the ground haze stays out of a sealed room, a preview and a dungeon, and a lamp glows through it at the ruling's half",
                () => WeatherSelfTest.TheFloorAgreesBetweenTheCalculatorAndItsMirror());

            failures += Check("the world's shader lays the ground haze on through the law, before the far fog, and the law's guards are the mirror's",
                () => WeatherSelfTest.TheFloorHasNoCopyOfTheArchitectureToDriftFromAndRidesTheLightTheArrayAlreadyCarries());

            failures += Check("no condition can flash: every quantity that reaches the eye crosses at the safe rate - on a ramp, on a clear pressed mid-ramp, and on a condition summoned over a running one - and no ramp reverses",
                () => WeatherSelfTest.EveryConditionHoldsOneLevelOnceItHasStrengthenedInsideEachEyesVarianceAndNeverFallsWhileStrengthening());

            failures += Check("however often the sky strikes, the screen brightens no more than the safe gap allows",
                () => WeatherSelfTest.ACloudThatKeepsStrikingDoesNotFlashTheScreenFasterThanTheInvariantSays());

            failures += Check("no number in the weather file can loosen a flash limit: an unsafe dial comes back clamped",
                () => WeatherSelfTest.TheFlashClampResistsTheWeatherFile());

            failures += Check("the fog's drift is still exact after six hours, so a long session does not quantise the field",
                () => WeatherSelfTest.TheFogDriftIsExactSixHoursIn());

            failures += Check("a world opened out of a lightning storm starts with nothing brightened and its flash gate already open",
                () => WeatherSelfTest.ATakenWorldDoesNotInheritFlashState());

            failures += Check("the fog's drift cap is derived from the finest octave the shader actually draws",
                () => WeatherSelfTest.TheFineDriftCapIsDerivedFromTheFinestOctave());

            failures += Check("a biome line crossing under the player slides the air across rather than stepping it",
                () => WeatherSelfTest.ABiomeCrossingOnOneBoardingBlendsTheAir());
        }
        finally
        {
            // Puts back the three tunings captured before the try, so any Swap a check made is
            // undone even when a check threw. The rings and rules below are reset, not restored.
            // Whatever they held before Run is not brought back, and callers after Run find them
            // in their reset state.
            WeatherTuning.Swap(weather);
            GraphicsTuning.Swap(graphics);
            CombatTuning.Swap(combat);
            // Cleared apart from Reset, as at the start, so no biome lookup a check installed is
            // still in force after Run returns.
            WorldRings.Reset();
            WorldRings.BiomeAt = null;
            BiomeRules.Reset();
            WeatherRules.Reset();
            // The two sound overrides are cleared only here, not before the checks. Any override a
            // check installs therefore ends with the run. An override that was set before Run was
            // called is also cleared rather than put back.
            Audio.Sfx.Override = null;
            Audio.Sfx.LoopOverride = null;
        }

        // Example: with failures at 0 this yields "All weather checks passed."; with 3 it yields
        // "3 weather check(s) FAILED.". Writing the plural as "(s)" lets one format string cover
        // every count, including 1.
        string verdict = failures == 0 ? "All weather checks passed." : $"{failures} weather check(s) FAILED.";
        // The verdict is printed before the return, so it appears even when the caller ignores the
        // returned count.
        System.Console.WriteLine(verdict);
        // The failure count is returned, not thrown, so the caller decides what a nonzero result
        // means. The shared state has already been restored or reset by the finally block by the
        // time this line runs.
        return failures;
    }
}
