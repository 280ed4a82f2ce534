/*
 * Holds fixed numeric settings shared by the river code, grouped by name prefix, plus one
 * stateless easing helper. Several values are defined from others (FreshWaterFloor, SlotIncision,
 * BedFloor), so changing the base value moves them too. Being const, every value is copied into
 * compiled callers, so those callers must be rebuilt after an edit.
 */
using System;

namespace Belnozo.World.Rivers;

public static class RiverConstants
{
    public const int NetworkVersion = 24;
    public const int Apron = 6000;
    public const int NodeCap = 2_200_000;
    public const int CoreCap = 94_848;
    public const int FineSpacing = 64;
    public const int CoarseSpacing = 128;
    public const int SeaLevel = 92;
    /// <summary>
    /// At VoxelsPerSquareKm's 4,000,000 this threshold is exactly one square kilometre;
    /// LakeMaxAreaVoxels below works out to eight.
    /// </summary>
    public const long OceanMinAreaVoxels = 4_000_000;
    public const float DrownCut = 0.5f;
    public const float DesertCut = 0.5f;
    public const int CoastalLagoonReach = 1024;
    public const float InletStraightness = 1.50f;
    public const int MaxStraitVoxels = 1024;
    /// <summary>
    /// Tied to SeaLevel, so it is 92 now and follows any change to SeaLevel.
    /// </summary>
    public const int FreshWaterFloor = SeaLevel;
    public const float LongCourseVoxels = 512f;
    public const float RainMaskLo = 0.1f, RainMaskHi = 0.5f;
    public const float RainHighLo = 126f, RainHighHi = 156f;
    public const float DesertHeatLo = 0.2f, DesertHeatHi = 0.3f;
    /// <summary>
    /// Unlike the other Lo/Hi pairs, Lo here is the larger value (-0.02 is above -0.12). Smoothstep
    /// accepts edges in that order and then rises as its input falls.
    /// </summary>
    public const float DesertDryLo = -0.02f, DesertDryHi = -0.12f;
    public const int DepressionDepth = 2;
    public const long VoxelsPerSquareKm = 4_000_000;
    public const long LakeMaxAreaVoxels = 32_000_000;
    public const int LakeCapStep = 6;
    public const int MouthBand = 96;
    public const float MouthStraightness = 1.25f;
    public const float MouthAngleDegrees = 35f;
    public const int MouthMergeVoxels = 48;
    public const int MouthCandidates = 3;
    public const float MouthLengthWeight = 256f;
    public const int WMax = 21;
    public const int CourseSeparation = 28;
    public const float BypassRadiusStep = 56f;
    public const float BypassTriggerMargin = 36f;
    public const float BypassSampleVoxels = 8f;
    public const float LeveeAllowance = 3f;
    public const float BypassMonotoneCutoff = 18f;
    public const float BypassMonotonePenalty = 200f;
    public const float BypassCutFreeAllowance = 12f;
    public const float BypassDownstreamTailVoxels = 256f;
    public const int BypassMaxStep = 4;

    public const int LakeLowerStep = 6;
    /// <summary>
    /// Three steps of LakeLowerStep (3 × 6 = 18).
    /// </summary>
    public const int LakeLowerMax = 18;
    public const int LakeMinDepth = 6;

    public const int VillageFreeboard = 2;
    public const int SitingVersion = 1;

    public const int ChaikinPasses = 2;
    public const float MeanderAmplitudeAsDesigned = 12f;

    public const float MeanderMetres = 220f;

    public const int MeanderOctaves = 2;

    public const float MeanderFade = 48f;

    public const float WanderWindow = 250f;
    public const float WanderCorridor = 4.5f;
    public const float WanderStep = 8f;
    public const float WanderLobeMin = 140f;
    public const float WanderLobeMax = 300f;
    public const float WanderPieceMin = 70f;
    public const float WanderShortRadius = 60f;
    public const float WanderAmplitudeFraction = 0.05f;
    public const float WanderAmplitudeMin = 14f, WanderAmplitudeMax = 32f;
    public const float WanderMinRadius = 110f;
    public const float WanderPinFreeze = 32f, WanderPinRamp = 64f;
    public const float WanderSeparation = 36f;
    public const float WanderSeparationHeld = 32f;
    public const float WanderHeldSlack = 4f;
    public const int WanderRise = 8;
    public const int WanderPasses = 6;
    public const float WanderGrowth = 1.35f;
    public const float WanderSample = 12f;
    public const int WanderRounds = 4;
    public const int WanderWindowsAllowed = 4;
    public const float WanderPublishedCorridor = 3.5f;

    public const float ChannelBankMargin = 8f;
    public const float ChannelOuterReach = 24f;
    public const int ChannelRise = 2;
    public const float ChannelStraitSeparation = 90f;
    public const float ChannelBedSeparation = 48f;
    public const float ChannelSeparation = 36f;
    public const float ChannelRiverTail = 256f;
    public const float ChannelRunTarget = 200f;
    public const int ChannelPlacesAllowed = 3;
    public const float ChannelPlaceLongest = 384f;
    public const float ChannelGapBridge = 48f;
    public const float ChannelShiftShare = 0.15f;
    public const float ChannelShiftCap = 40f;

    public const float SegmentVoxels = 16f;
    public const float WidthBase = 3f, WidthScale = 2.5f, WidthMin = 3f, WidthMax = 14f;
    public const float DepthBase = 2f, DepthScale = 1.5f, DepthMin = 3f, DepthMax = 8f;
    public const float EstuaryVoxels = 64f, EstuaryWiden = 1.5f;
    public const float ProfileSample = 4f;
    public const int FallCandidateDrop = 4;
    public const float FallCandidateRun = 8f;
    public const int FaceOneColumn = 4, FaceTwoColumns = 5, FaceSearchVoxels = 8;
    public const float MergeWindow = 128f;
    public const int FallMax = 18;
    /// <summary>
    /// One more than FallMax, so 19 while FallMax is 18.
    /// </summary>
    public const int SlotIncision = FallMax + 1;
    public const float RapidsFallPerVoxel = 0.5f;
    public const float RemainderFallPerVoxel = 0.25f;
    public const float FallDensityWindow = 2000f;
    public const int FallsPerWindow = 2;
    public const float FallSpacing = 128f;
    public const float GradeReach = 32f;
    public const float GradeSlope = 0.125f;

    public const int HangGradeLow = 4;
    public const int HangGradeHigh = 8;

    public const float HangGradeReach = 64f;

    public const int MeetStep = 1;

    public const float MeetReach = 1.5f;

    public const int LakeCellVoxels = 4;

    /// <summary>
    /// Four times LakeCellVoxels (16 against 4).
    /// </summary>
    public const int LakeCoarseVoxels = 16;

    public const int LakeRefineBand = 4;
    public const int LakeMaskDilation = 1;

    public const int LakeRimDamRaise = 3;
    public const int BankReach = 48;
    public const int WornBank = 20;
    public const int LakeTread = 1;
    public const int LakeLowerTries = 8;
    public const int GridCell = 128;
    public const int FallNearVoxels = 128;
    /// <summary>
    /// Six below SeaLevel, so 86.
    /// </summary>
    public const int BedFloor = SeaLevel - 6;
    public const int MouthBedPastShore = 24;
    public const int MouthStraightReach = 128;
    public const int MouthShoreRise = 4;
    public const int MouthSearchVoxels = 2048;
    /// <summary>
    /// The L suffix makes these byte totals long. 16 MiB is 16,777,216 bytes, and
    /// RetainedTotalCap's 129 MiB is 135,266,304.
    /// </summary>
    public const long NetworkRetainedCap = 16L * 1024 * 1024;
    public const int CacheEntries = 4;
    public const long RetainedTotalCap = 129L * 1024 * 1024;
    public const long DrainageRetainedCap = 16L * 1024 * 1024;

    /// <summary>
    /// Maps x to a 0..1 position between the edges, clamps it, and eases it with the cubic 3t² −
    /// 2t³, so the slope is zero at both ends. For example, (0, 10, 2.5) gives t 0.25 and a result
    /// of 0.15625. Descending edges also work: (-0.02, -0.12, -0.07) gives t 0.5 and a result of
    /// 0.5.
    /// </summary>
    public static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
