/*
 * Holds a flat record of counts, timings, extremes and percentile figures as public mutable fields
 * with no locking. The class does no work on them itself beyond FallsPerKm, so each value is
 * whatever other code last assigned. A new instance starts with every number at zero, except the
 * fields given other starting values below.
 */
using System.Collections.Generic;

namespace Belnozo.World.Rivers;

public sealed class NetworkStats
{
    public double WanderMs;
    public int WanderCoursesBent, WanderRegions, WanderLobes;
    public int WanderLobesBlocked, WanderLobesShrunk, WanderLobesFlipped;
    public int WanderPassesUsed, WanderWindowsLeft, WanderRedone, WanderConflictsLeft;
    public double WanderLengthAdded;
    public double WanderAmplitudeMean, WanderAmplitudeMax;

    public int WanderRefusedKeepOut, WanderRefusedSea;
    public int WanderRefusedLake, WanderRefusedNeighbour, WanderRefusedClimb;

    public int WanderBedsRead;
    /// <summary>
    /// The field is readonly but the list is not, so records are added to this one instance;
    /// LakeBedsRefused and YieldLevels behave the same way.
    /// </summary>
    public readonly List<BedRecord> Beds = new();

    public double WanderShiftMax;
    /// <summary>
    /// Starts at -1 rather than the default zero, so an untouched record doesn't read as 0.
    /// ChannelShiftChannel, StraitMetDeepestCourse and LongestRunCourse start the same way.
    /// </summary>
    public int WanderShiftCourse = -1;
    public float WanderShiftX, WanderShiftZ;

    public double ChannelShiftMax;
    public int ChannelShiftChannel = -1;
    public float ChannelShiftX, ChannelShiftZ;

    public int ChannelsRead, ChannelsStraight, StraitsBent, BedsBent;
    public int ChannelLobes, ChannelLobesBlocked;
    public int ChannelWindowsLeft;
    public int ChannelRefusedBank, ChannelRefusedClimb, ChannelRefusedRiver;
    public int ChannelRefusedChannel, ChannelRefusedKeepOut, ChannelRefusedShift;
    public int ChannelRedone, ChannelConflictsLeft;
    public double ChannelLengthAdded;
    public double ChannelMs;

    public double SmoothMs, ProfileMs, FallMs, SegmentMs, LakeMs, GridMs, TotalMs;
    public long ProfileHeightCalls, FaceHeightCalls, LakeHeightCalls;

    public long LakeCoarseCalls = 0;
    public long LakeRefineCalls = 0;
    public long LakeBlocks = 0;
    public long LakeBlocksRefined = 0;

    public long LakeCellsCoarseWouldMiss = 0;

    public int LakeCoarseMaxError = 0;

    public long LakeCellsOrphaned = 0;

    public long LakeCellsTakenByTheOutlet = 0;

    public long LakeShoreReads = 0;
    public long LakeShoreCellsTakenIn = 0;
    public long LakeShoreLeakEdges = 0;
    public long LakeShoreLeakOutlet = 0;
    public long LakeShoreLeakHangMask = 0, LakeShoreLeakHangOutlet = 0;

    public int LakeOutletsLeavingUnderTheWater = 0;

    public int LakeOutletFallsOverTheCap = 0;
    public int LakesLoweredToTheirLand = 0;
    public int LakeLowerings = 0;

    public int LakeLoweredMost = 0;

    /// <summary>
    /// Starts at int.MaxValue so that the first level fed to a running minimum replaces it. A value
    /// still at int.MaxValue means no level was stored.
    /// </summary>
    public int LowestLakeLevel = int.MaxValue;

    public readonly Dictionary<int, int> YieldLevels = new();

    public int StraitsMet;
    public int StraitsMetPastTheCap;
    public int StraitMetDeepestPastTheCap;
    public double StraitMs;
    public float StraitMetDeepestX, StraitMetDeepestZ;
    public float StraitMetDeepestWas, StraitMetDeepestNow, StraitMetDeepestGround, StraitMetDeepestDcap;
    public int StraitMetDeepestCourse = -1;

    public int CellsOccupied, CellItemsP50, CellItemsP99, CellItemsMax;
    public int TallestFall, FallsRecapped;
    public int Segments, Falls, Lakes, ShoreEdges;
    public long WetCells, LakeWindowCells;
    public double DrawnLengthVoxels;
    public double LatticeLengthVoxels, SlotLengthVoxels;
    public int FallCandidates;
    public int FallsAtAFace;
    public int RapidsSmoothSlope, RapidsFromTheCap;
    public int FallsThinnedByDensity;
    public int FallsMerged, FallsTooShort;
    public int FallsTooTall;
    public int LipsTooClose;
    public int DensityBreaches;
    public int FallsWithNoFace;
    public double LongestLatticeStraightRun, LongestAnyBearingStraightRun, LongestStraitStraightRun;
    public float LongestRunX, LongestRunZ;
    public int LongestRunCourse = -1;
    public int MeanderedPoints, SmoothedPoints;
    public double MeanderMeanOffset, MeanderMaxOffset;
    public int LongLatticeEdges;
    public double LongestLatticeEdge;
    public int WaterAboveLandOverOne, WaterAboveLandOverThree, RaiseFillP50, RaiseFillP90, IncisionRestored;
    public int Junctions;
    public int HangingJoins, HangingJoinsGraded, HangingFalls;
    public int SeparationHalved, StillInsideSeparation;
    public int JunctionsStraightenedAway, JunctionsPushedDown;
    public int JunctionsMet, JunctionsMetPastTheCap, JunctionMetDeepestPastTheCap;
    public int MeetsStoppedAtHeldWater;

    public int LakeBedsAlreadyThere, InletSegments;
    public readonly List<LakeBedRefused> LakeBedsRefused = new();
    public double InletDrawnVoxels;
    public double GorgeLengthVoxels;
    public double IncisionP50, IncisionP90, IncisionMax;

    public int WidthMedian, WidthP90, WidthMax;
    public double MonotoneBreaks;
    public double WaterAboveLand;
    public int LakesBelowTheSeaPlane, LakesBelowThePlaneDrawn, LakesWithNoWetCell;
    public int LakeUnchosenSillsCut, LakeSillsChecked;
    public int RaisedBasins, RaiseMax;
    public long RetainedBytes;

    public int VillageSites, VillageSitesConsidered;

    public int BendsPlaced;
    public int BendStep0, BendStep1, BendStep2, BendStep3, BendStep4;
    public int BendForcedInfeasible;
    public int BendMouthEndings, BendLakeInflowEndings, BendLagoonMouthEndings;
    public int BendLagoonPassBySkipped, BendJunctionSimplified, BendStartTrims;
    public int BendEndingsPastForeignWater;
    public double BendArcLengthP50, BendArcLengthP90, BendArcLengthMax;
    public double BendCutP50, BendCutP90, BendCutMax;
    public int BendCutsOver18, BendCutsOver24, BendCutsOver30;
    public double BendMs;
    public int ClearancePointsMoved;
    public double ClearanceMovedP50, ClearanceMovedMax;
    public int LakesTouchingAVillage;
    public int LakesLoweredForAVillage, LakesBreachedForAVillage;
    public double LakeLowerP50, LakeLowerP90, LakeLowerMax;
    public int CapBFired, CapBDeepestCut;

    /// <summary>
    /// Returns 0 for a zero or negative distance instead of dividing. Otherwise the int Falls is
    /// divided as a double, e.g. 7 falls over 2.5 km gives 2.8.
    /// </summary>
    public double FallsPerKm(double km) => km <= 0 ? 0 : Falls / km;
}
