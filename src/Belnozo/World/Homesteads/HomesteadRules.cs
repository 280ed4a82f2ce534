using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Belnozo.World.Homesteads;

/// <summary>World knobs that decide how far a homestead reaches and what a claim
/// may hold. Sizes are in BLOCKS (the unit the player builds in); Span is
/// Blocks × VoxelsPerBlock. <see cref="Clamped"/> holds every range.</summary>
public sealed record HomesteadRules
{
    /// <summary>
    /// Every coin price and several plan budgets are clamped to at most this value in Clamped.
    /// </summary>
    public const int MaxCoin = 10_000_000;
    public const int MaxLength = 1_000_000;
    public const int MaxCount = 1_000_000;

    /// <summary>
    /// Setters store values without checking them. The documented ranges only hold on the result of
    /// Clamped.
    /// </summary>
    private int _voxelsPerBlock        = 1;
    private int _squareBlocks          = 200;
    private int _villageMargin         = 100;
    private int _poiMargin             = 100;
    private int _roadMargin            = 75;
    private int _bridgeMargin          = 75;
    private int _tunnelMargin          = 75;
    private int _travelMargin          = 75;
    private int _storyMargin           = 100;
    private int _unknownMargin         = 100;
    private int _instanceMargin        = 0;
    private int _edgeMargin            = 64;
    /// <summary>
    /// Clamped falls back to this same value when the stored half width is NaN or infinite.
    /// </summary>
    private double _roadHalfWidth      = Features.RoadFeature.HalfWidth;
    private VillageBorderMode _villageBorder = VillageBorderMode.Preserve;
    /// <summary>
    /// Shares are fractions from 0 to 1. Clamped restores the default when a share is not finite.
    /// </summary>
    private double _minDryShare        = 0.6;
    private double _maxUnstandableShare = 0.25;
    private int _sampleStride          = 8;
    private int _snap                  = 8;
    private int _claimReach            = 160;
    private int _patchExtent           = 400;
    private int _patchQuadBudget       = 32_768;
    private int _deskSearch            = 40;
    private int _deskReserve           = 3;
    private int _secondHomesteadGap    = 1_000;
    private int _onlinePlayerGap       = 400;
    private int _onlineMaxSpan         = 2_000;
    private int _onlineMaxHomesteads   = 4;
    /// <summary>
    /// At 0 the default sits inside the allowed 0..3650 days.
    /// </summary>
    private int _onlineLapseDays       = 0;
    private bool _onlineOpen           = false;
    private int _spMaxSquares          = 400;
    private int _obstructPad           = 8;
    private int _obstacleClear         = 3;
    private int _isleCeiling           = 4;
    private int _spawnFence            = 8;
    private int _stationFromDesk       = 24;
    private int _stationBuildingClear  = 8;
    private int _stationRoadClear      = 2;
    private int _deedPriceDefault      = 5_000;
    private int _balloonHire           = 2_500;
    private int _wallStonePer10Blocks  = 50;
    private int _maxSownCrops          = 2_048;
    private int _homesteadXp           = 500;
    private int _contentTell           = 4_096;
    private int _contentForget         = 5_120;
    private double _tellEvery          = 2.0;
    private double _claimCooldown      = 5.0;
    private double _claimTimeout       = 5.0;
    private int _onlineMaxSquares      = 100;
    private int _maxBuildingsPerSquare = 24;
    private int _maxBuildings          = 256;
    private int _maxPropsPerSquare     = 300;
    private int _maxProps              = 3_000;
    private int _maxWallCells          = 8_000;
    private int _maxWallGates          = 16;
    private int _maxRuns               = 4_096;
    private int _maxRecordBytes        = 262_144;
    private int _maxPackedBytes        = 65_536;
    private int _maxUnpackedBytes      = 262_144;
    private int _maxDraftedPlans       = 24;
    private int _planGridX             = 48;
    private int _planGridZ             = 48;
    private int _planGridY             = 64;
    private int _maxPlanBlocks         = 12_000;
    private int _maxPlanQuarterCells   = 20_000;
    private int _maxPlanDoors          = 8;
    private int _maxPlanBoxes          = 6_000;
    private int _deedStack             = 20;

    /// <summary>World scale: voxels per block (a <see cref="int"/>; never
    /// fractional, so a block is a whole number of voxels).</summary>
    public int VoxelsPerBlock
    {
        // Span and every …Voxels value multiply by this, so changing it rescales all derived
        // distances.
        get => _voxelsPerBlock;
        set => _voxelsPerBlock = value;
    }

    /// <summary>A claim square's side, in blocks (default 200).</summary>
    public int SquareBlocks
    {
        // Clamped may raise this value until Span fits both SampleStride and Snap.
        get => _squareBlocks;
        set => _squareBlocks = value;
    }

    /// <summary>Keep-clear distances, in blocks; clamped 0..1000000.</summary>
    public int VillageMargin
    {
        get => _villageMargin;
        set => _villageMargin = value;
    }

    public int PoiMargin
    {
        get => _poiMargin;
        set => _poiMargin = value;
    }

    public int RoadMargin
    {
        get => _roadMargin;
        set => _roadMargin = value;
    }

    public int BridgeMargin
    {
        get => _bridgeMargin;
        set => _bridgeMargin = value;
    }

    public int TunnelMargin
    {
        get => _tunnelMargin;
        set => _tunnelMargin = value;
    }

    public int TravelMargin
    {
        get => _travelMargin;
        set => _travelMargin = value;
    }

    public int StoryMargin
    {
        get => _storyMargin;
        set => _storyMargin = value;
    }

    public int UnknownMargin
    {
        get => _unknownMargin;
        set => _unknownMargin = value;
    }

    public int InstanceMargin
    {
        get => _instanceMargin;
        set => _instanceMargin = value;
    }

    public int EdgeMargin
    {
        get => _edgeMargin;
        set => _edgeMargin = value;
    }

    /// <summary>Half the road's width, in blocks; clamped 0..64.</summary>
    public double RoadHalfWidth
    {
        // This value is not a whole number, so the widest-margin sum rounds it up to whole units.
        get => _roadHalfWidth;
        set => _roadHalfWidth = value;
    }

    /// <summary>How a village's own borders are treated inside a claim (default
    /// Preserve).</summary>
    public VillageBorderMode VillageBorder
    {
        // Clamped turns an undefined enum value, such as a stray number from JSON, back into
        // Preserve.
        get => _villageBorder;
        set => _villageBorder = value;
    }

    /// <summary>The share of a claim's footprint that must be dry (default 0.60).</summary>
    public double MinDryShare
    {
        get => _minDryShare;
        set => _minDryShare = value;
    }

    /// <summary>The share of a claim's footprint that may be unstandable (default 0.25).</summary>
    public double MaxUnstandableShare
    {
        get => _maxUnstandableShare;
        set => _maxUnstandableShare = value;
    }

    /// <summary>The claim sampler's stride in voxels (default 8); the span is kept
    /// a whole multiple of it.</summary>
    public int SampleStride
    {
        // A stride of 0 is raised to 1 by Clamped. SamplesPerSide also guards against 0 on its
        // own.
        get => _sampleStride;
        set => _sampleStride = value;
    }

    /// <summary>The anchor rung, in voxels (default 8); the span is kept a whole
    /// multiple of it.</summary>
    public int Snap
    {
        get => _snap;
        set => _snap = value;
    }

    /// <summary>How far the claim square's centre may sit from the clicked
    /// point, in voxels (default 160).</summary>
    public int ClaimReach
    {
        get => _claimReach;
        set => _claimReach = value;
    }

    /// <summary>The survey patch's half-span in coarse cells (default 400).</summary>
    public int PatchExtent
    {
        get => _patchExtent;
        set => _patchExtent = value;
    }

    /// <summary>The patch's coarse-quad budget (1,024..131,072 quads).</summary>
    public int PatchQuadBudget
    {
        // Clamped keeps this within 1,024..131,072.
        get => _patchQuadBudget;
        set => _patchQuadBudget = value;
    }

    /// <summary>Candidate search radius, in squares (default 40).</summary>
    public int DeskSearch
    {
        get => _deskSearch;
        set => _deskSearch = value;
    }

    /// <summary>Cells reserved around the Desk (default 3).</summary>
    public int DeskReserve
    {
        get => _deskReserve;
        set => _deskReserve = value;
    }

    public int SecondHomesteadGap
    {
        get => _secondHomesteadGap;
        set => _secondHomesteadGap = value;
    }

    public int OnlinePlayerGap
    {
        get => _onlinePlayerGap;
        set => _onlinePlayerGap = value;
    }

    public int OnlineMaxSpan
    {
        get => _onlineMaxSpan;
        set => _onlineMaxSpan = value;
    }

    /// <summary>Default 4; clamped 1..64.</summary>
    public int OnlineMaxHomesteads
    {
        get => _onlineMaxHomesteads;
        set => _onlineMaxHomesteads = value;
    }

    /// <summary>Owner absence, in days; clamped 0..3650.</summary>
    public int OnlineLapseDays
    {
        get => _onlineLapseDays;
        set => _onlineLapseDays = value;
    }

    public bool OnlineOpen
    {
        get => _onlineOpen;
        set => _onlineOpen = value;
    }

    public int SpMaxSquares
    {
        get => _spMaxSquares;
        set => _spMaxSquares = value;
    }

    public int ObstructPad
    {
        get => _obstructPad;
        set => _obstructPad = value;
    }

    public int ObstacleClear
    {
        get => _obstacleClear;
        set => _obstacleClear = value;
    }

    public int IsleCeiling
    {
        get => _isleCeiling;
        set => _isleCeiling = value;
    }

    public int SpawnFence
    {
        get => _spawnFence;
        set => _spawnFence = value;
    }

    public int StationFromDesk
    {
        get => _stationFromDesk;
        set => _stationFromDesk = value;
    }

    public int StationBuildingClear
    {
        get => _stationBuildingClear;
        set => _stationBuildingClear = value;
    }

    public int StationRoadClear
    {
        get => _stationRoadClear;
        set => _stationRoadClear = value;
    }

    /// <summary>The default price of a Deed; clamped 1..MaxCoin.</summary>
    public int DeedPriceDefault
    {
        get => _deedPriceDefault;
        set => _deedPriceDefault = value;
    }

    /// <summary>What one balloon trip costs; clamped 0..MaxCoin.</summary>
    public int BalloonHire
    {
        get => _balloonHire;
        set => _balloonHire = value;
    }

    /// <summary>Wall stones per ten blocks of wall; clamped 0..10000.</summary>
    public int WallStonePer10Blocks
    {
        get => _wallStonePer10Blocks;
        set => _wallStonePer10Blocks = value;
    }

    /// <summary>The sown-crop cap. Clamped 0..100000.</summary>
    public int MaxSownCrops
    {
        get => _maxSownCrops;
        set => _maxSownCrops = value;
    }

    /// <summary>The homestead experience award. Clamped 0..100000.</summary>
    public int HomesteadXp
    {
        get => _homesteadXp;
        set => _homesteadXp = value;
    }

    /// <summary>Record-content caps (default 4096 tell / 5120 forget), clamped
    /// 256..65536; forget is never below tell.</summary>
    public int ContentTell
    {
        // Clamped raises ContentForget to at least this value.
        get => _contentTell;
        set => _contentTell = value;
    }

    public int ContentForget
    {
        // After Clamped this is never below ContentTell.
        get => _contentForget;
        set => _contentForget = value;
    }

    /// <summary>Seconds between a wanderer's judgments (default 2.0). Clamped 0.1..60s.</summary>
    public double TellEvery
    {
        // The 0.1 s floor keeps judgments from running every frame. A non-finite value falls back
        // to 2.0.
        get => _tellEvery;
        set => _tellEvery = value;
    }

    /// <summary>Cooldown after a claim request. Clamped 0..600s; default 5s.</summary>
    public double ClaimCooldown
    {
        // Zero is allowed and means no cooldown. A non-finite value falls back to 5.
        get => _claimCooldown;
        set => _claimCooldown = value;
    }

    /// <summary>How long one claim request may take. Clamped 0.5..120s, default 5s.</summary>
    public double ClaimTimeout
    {
        // The floor is 0.5 s, so a request always gets some time. A non-finite value falls back to
        // 5.
        get => _claimTimeout;
        set => _claimTimeout = value;
    }

    /// <summary>The online square cap (default 100). Clamped 1..4096.</summary>
    public int OnlineMaxSquares
    {
        get => _onlineMaxSquares;
        set => _onlineMaxSquares = value;
    }

    /// <summary>Buildings per square; clamped 0..1000.</summary>
    public int MaxBuildingsPerSquare
    {
        get => _maxBuildingsPerSquare;
        set => _maxBuildingsPerSquare = value;
    }

    /// <summary>Buildings in all; clamped 0..100000.</summary>
    public int MaxBuildings
    {
        get => _maxBuildings;
        set => _maxBuildings = value;
    }

    public int MaxPropsPerSquare
    {
        get => _maxPropsPerSquare;
        set => _maxPropsPerSquare = value;
    }

    public int MaxProps
    {
        get => _maxProps;
        set => _maxProps = value;
    }

    public int MaxWallCells
    {
        get => _maxWallCells;
        set => _maxWallCells = value;
    }

    public int MaxWallGates
    {
        get => _maxWallGates;
        set => _maxWallGates = value;
    }

    public int MaxRuns
    {
        get => _maxRuns;
        set => _maxRuns = value;
    }

    /// <summary>Per-record size bounds, in bytes.</summary>
    public int MaxRecordBytes
    {
        // Record and packed sizes are capped at 16 MiB. Unpacked size may reach 64 MiB.
        get => _maxRecordBytes;
        set => _maxRecordBytes = value;
    }

    public int MaxPackedBytes
    {
        get => _maxPackedBytes;
        set => _maxPackedBytes = value;
    }

    public int MaxUnpackedBytes
    {
        get => _maxUnpackedBytes;
        set => _maxUnpackedBytes = value;
    }

    /// <summary>How many drafted plans a home's record may carry. 0..1000.</summary>
    public int MaxDraftedPlans
    {
        get => _maxDraftedPlans;
        set => _maxDraftedPlans = value;
    }

    /// <summary>The room every plan is shaped to, in whole blocks (1..256 each).</summary>
    public int PlanGridX
    {
        get => _planGridX;
        set => _planGridX = value;
    }

    public int PlanGridZ
    {
        get => _planGridZ;
        set => _planGridZ = value;
    }

    public int PlanGridY
    {
        get => _planGridY;
        set => _planGridY = value;
    }

    /// <summary>The block budget of a plan (0..MaxCoin).</summary>
    public int MaxPlanBlocks
    {
        get => _maxPlanBlocks;
        set => _maxPlanBlocks = value;
    }

    /// <summary>The quarter-block budget of a plan (0..MaxCoin).</summary>
    public int MaxPlanQuarterCells
    {
        get => _maxPlanQuarterCells;
        set => _maxPlanQuarterCells = value;
    }

    /// <summary>Doors a plan may carry. 0..1000.</summary>
    public int MaxPlanDoors
    {
        get => _maxPlanDoors;
        set => _maxPlanDoors = value;
    }

    /// <summary>Boxes a plan may carry. 0..MaxCoin.</summary>
    public int MaxPlanBoxes
    {
        get => _maxPlanBoxes;
        set => _maxPlanBoxes = value;
    }

    /// <summary>How many deeds may be owed at once (1..99).</summary>
    public int DeedStack
    {
        // The floor is 1, so at least one deed can always be owed.
        get => _deedStack;
        set => _deedStack = value;
    }

    /// <summary>Blocks to voxels at this ruleset's scale (overflow-checked).</summary>
    public int V(int blocks) => checked(blocks * VoxelsPerBlock);

    /// <summary>The square's side in voxels.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Span => V(SquareBlocks);

    /// <summary>
    /// Derived distances are marked JsonIgnore, so they are recomputed from the block values and
    /// never read back from saved rules.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int VillageMarginVoxels => V(VillageMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int PoiMarginVoxels => V(PoiMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int RoadMarginVoxels => V(RoadMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int BridgeMarginVoxels => V(BridgeMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int TunnelMarginVoxels => V(TunnelMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int TravelMarginVoxels => V(TravelMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int StoryMarginVoxels => V(StoryMargin);

    [System.Text.Json.Serialization.JsonIgnore]
    public int UnknownMarginVoxels => V(UnknownMargin);

    /// <summary>The second-square gap in VOXELS.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int SecondHomesteadGapVoxels => V(SecondHomesteadGap);

    /// <summary>The online players' mutual gap in VOXELS.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int OnlinePlayerGapVoxels => V(OnlinePlayerGap);

    /// <summary>The online square side cap in VOXELS.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int OnlineMaxSpanVoxels => V(OnlineMaxSpan);

    /// <summary>How far a claim centre may sit from the clicked point, in
    /// voxels: the configured reach, plus 71% of the square's side, the widest
    /// margin, and 30 more.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ClaimWindow => ClaimReach + 71 * Span / 100 + WidestMarginVoxels + 30;

    /// <summary>
    /// A non-finite RoadHalfWidth adds nothing, and a finite one is rounded up after being held to
    /// 0..64. This happens here as well as in Clamped, so unclamped rules still give a bounded road
    /// term.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int WidestMarginVoxels =>
        new[] { VillageMarginVoxels, PoiMarginVoxels, StoryMarginVoxels, UnknownMarginVoxels,
                RoadMarginVoxels + (double.IsFinite(RoadHalfWidth)
                    ? (int)Math.Ceiling(Math.Clamp(RoadHalfWidth, 0.0, 64.0)) : 0),
                BridgeMarginVoxels, TunnelMarginVoxels, TravelMarginVoxels,
                InstanceMargin }.Max();

    /// <summary>
    /// Max(1, …) avoids division by zero on rules that have not yet been clamped. At defaults, 200
    /// / 8 gives 25 samples per side. After Clamped the division is exact.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int SamplesPerSide => Span / Math.Max(1, SampleStride);

    /// <summary>The fine patch's extent: the reach plus half the span, rounded up
    /// to a multiple of 8.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int PatchFineExtent => (ClaimReach + Span / 2 + 7) / 8 * 8;

    /// <summary>Wall stones per voxel of wall.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double WallStonePerCell =>
        WallStonePer10Blocks / (10.0 * Math.Max(1, VoxelsPerBlock));

    /// <summary>
    /// Each access builds a new instance, so changing the result never affects later defaults.
    /// </summary>
    public static HomesteadRules Default => new();

    /// <summary>A copy of these rules.</summary>
    public HomesteadRules Copy() => this with { };

    /// <summary>Whether another snapshot holds the same rules.</summary>
    public bool SameAs(HomesteadRules other)
    {
        // Record equality compares every field by value. Two rule sets that differ in any setting,
        // including the unclamped ones, are therefore not the same.
        return Equals(other);
    }

    /// <summary>The single place the ranges live: every value is brought into
    /// its range.</summary>
    public HomesteadRules Clamped()
    {
        // The with-expression starts from a copy, so this instance is left unchanged. Callers must
        // use the returned rules.
        var rules = this with
        {
            VoxelsPerBlock = Math.Clamp(VoxelsPerBlock, 1, 4),
            SquareBlocks = Math.Clamp(SquareBlocks, 8, 2_000),
            VillageMargin = Length(VillageMargin),
            PoiMargin = Length(PoiMargin),
            RoadMargin = Length(RoadMargin),
            BridgeMargin = Length(BridgeMargin),
            TunnelMargin = Length(TunnelMargin),
            TravelMargin = Length(TravelMargin),
            StoryMargin = Length(StoryMargin),
            UnknownMargin = Length(UnknownMargin),
            InstanceMargin = Length(InstanceMargin),
            EdgeMargin = Length(EdgeMargin),
            RoadHalfWidth = double.IsFinite(RoadHalfWidth)
                ? Math.Clamp(RoadHalfWidth, 0, 64) : Features.RoadFeature.HalfWidth,
            VillageBorder = Enum.IsDefined(VillageBorder) ? VillageBorder : VillageBorderMode.Preserve,
            MinDryShare = Share(MinDryShare, 0.6),
            MaxUnstandableShare = Share(MaxUnstandableShare, 0.25),
            SampleStride = Math.Clamp(SampleStride, 1, 64),
            Snap = Math.Clamp(Snap, 1, 64),
            ClaimReach = Math.Clamp(ClaimReach, 0, 4_096),
            PatchExtent = Math.Clamp(PatchExtent, 64, 4_096),
            PatchQuadBudget = Math.Clamp(PatchQuadBudget, 1_024, 131_072),
            DeskSearch = Math.Clamp(DeskSearch, 0, 256),
            DeskReserve = Math.Clamp(DeskReserve, 0, 32),
            SecondHomesteadGap = Length(SecondHomesteadGap),
            OnlinePlayerGap = Length(OnlinePlayerGap),
            OnlineMaxSpan = Length(OnlineMaxSpan),
            OnlineMaxHomesteads = Math.Clamp(OnlineMaxHomesteads, 1, 64),
            OnlineLapseDays = Math.Clamp(OnlineLapseDays, 0, 3_650),
            SpMaxSquares = Math.Clamp(SpMaxSquares, 1, 4_096),
            ObstructPad = Math.Clamp(ObstructPad, 0, 64),
            ObstacleClear = Math.Clamp(ObstacleClear, 0, 64),
            IsleCeiling = Math.Clamp(IsleCeiling, 0, 64),
            SpawnFence = Math.Clamp(SpawnFence, 0, 256),
            StationFromDesk = Math.Clamp(StationFromDesk, 0, 512),
            StationBuildingClear = Math.Clamp(StationBuildingClear, 0, 64),
            StationRoadClear = Math.Clamp(StationRoadClear, 0, 64),
            DeedPriceDefault = Math.Clamp(DeedPriceDefault, 1, MaxCoin),
            BalloonHire = Math.Clamp(BalloonHire, 0, MaxCoin),
            WallStonePer10Blocks = Math.Clamp(WallStonePer10Blocks, 0, 10_000),
            MaxSownCrops = Math.Clamp(MaxSownCrops, 0, 100_000),
            HomesteadXp = Math.Clamp(HomesteadXp, 0, 100_000),
            ContentTell = Math.Clamp(ContentTell, 256, 65_536),
            ContentForget = Math.Clamp(ContentForget, 256, 65_536),
            TellEvery = Seconds(TellEvery, 2.0, 0.1, 60),
            ClaimCooldown = Seconds(ClaimCooldown, 5, 0, 10 * 60),
            ClaimTimeout = Seconds(ClaimTimeout, 5, 0.5, 2 * 60),
            OnlineMaxSquares = Math.Clamp(OnlineMaxSquares, 1, 4_096),
            MaxBuildingsPerSquare = Math.Clamp(MaxBuildingsPerSquare, 0, 1_000),
            MaxBuildings = Math.Clamp(MaxBuildings, 0, 100_000),
            MaxPropsPerSquare = Math.Clamp(MaxPropsPerSquare, 0, 100_000),
            MaxProps = Math.Clamp(MaxProps, 0, 1_000_000),
            MaxWallCells = Math.Clamp(MaxWallCells, 0, 1_000_000),
            MaxWallGates = Math.Clamp(MaxWallGates, 0, 1_000),
            MaxRuns = Math.Clamp(MaxRuns, 1, 1_000_000),
            MaxRecordBytes = Math.Clamp(MaxRecordBytes, 1_024, 16 * 1_048_576),
            MaxPackedBytes = Math.Clamp(MaxPackedBytes, 1_024, 16 * 1_048_576),
            MaxUnpackedBytes = Math.Clamp(MaxUnpackedBytes, 1_024, 64 * 1_048_576),
            MaxDraftedPlans = Math.Clamp(MaxDraftedPlans, 0, 1_000),
            PlanGridX = Math.Clamp(PlanGridX, 1, 256),
            PlanGridZ = Math.Clamp(PlanGridZ, 1, 256),
            PlanGridY = Math.Clamp(PlanGridY, 1, 256),
            MaxPlanBlocks = Math.Clamp(MaxPlanBlocks, 0, MaxCoin),
            MaxPlanQuarterCells = Math.Clamp(MaxPlanQuarterCells, 0, MaxCoin),
            MaxPlanDoors = Math.Clamp(MaxPlanDoors, 0, 1_000),
            MaxPlanBoxes = Math.Clamp(MaxPlanBoxes, 0, MaxCoin),
            DeedStack = Math.Clamp(DeedStack, 1, 99)
        };
        // This has to run after both values are clamped into 256..65536. Otherwise a clamp could
        // push tell back above forget.
        if (rules.ContentForget < rules.ContentTell)
            rules = rules with { ContentForget = rules.ContentTell };
        // The square grows until Span = SquareBlocks x VoxelsPerBlock is a whole number
        // of sampler cells (Span % SampleStride == 0) and of anchor rungs (Span % Snap == 0),
        // at most 4096 steps.
        int vpb = rules.VoxelsPerBlock, blocks = rules.SquareBlocks;
        // The loop always ends with a fit well before its cap. Blocks rises by one per step, so
        // Span reaches a multiple of lcm(Snap, SampleStride) within that many steps. Both values
        // are clamped to 1..64, so the lcm is at most 64 × 63 = 4032. Example: 201 blocks at 1
        // voxel per block with Snap 8 and stride 8 grows to 208. The products are taken as long so
        // the test itself cannot overflow.
        for (int i = 0; i < 4096 && (((long)blocks * vpb) % rules.Snap != 0
            || ((long)blocks * vpb) % rules.SampleStride != 0); i++, blocks++) { }
        // This grown size can exceed the 2,000-block clamp above, because the clamp is applied
        // before the grid fit.
        return rules with { SquareBlocks = blocks };
    }

    /// <summary>
    /// This is the shared range for every margin and gap in blocks. It matches MaxLength.
    /// </summary>
    private static int Length(int value) => Math.Clamp(value, 0, 1_000_000);
    private static double Share(double value, double fallback)
    {
        // Math.Clamp passes NaN through unchanged, so non-finite input is replaced by the fallback
        // before clamping.
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : fallback;
    }

    private static double Seconds(double value, double fallback, double min, double max)
    {
        // This is the same NaN and infinity handling as Share. The fallback is returned as given,
        // without clamping it to min..max.
        return double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }
}
