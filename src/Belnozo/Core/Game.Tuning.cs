using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The game's fixed numbers, colours and names: the shares, spans and distances the
/// pieces of the game measure against, and the switches the harnesses set from outside.</summary>
public sealed partial class Game
{
    // --- shares and spans used all through the game (seconds, metres, or a share of one) ---
    internal const float IsleJumpSnap = 1.5f;
    internal const float GravesLookAside = 0.9f;
    internal const float GravesLookDown = -0.35f;
    internal const float WorldBossNameUnder = 0.3f;
    internal const float HowlNoseUp = 0.4f;
    internal const float GrabBegins = 0.45f;
    internal const float DazeMuffleShare = 0.85f;
    internal const float SharkDiveShare = 0.6f;
    internal const float SkippedSettleSeconds = 16f;
    internal const float NapDark = 0.92f;
    internal const float HowlSpinSeconds = 0.75f;
    internal const float HowlSpinRate = 6f;
    internal const float IntroFunnelBoost = 2.5f;
    internal const float RunnersLead = 3.5f;
    internal const float ScourMetres = 24f;
    internal const float WordPixelMetres = 18f;
    internal const float SceneSeconds = 22f;
    internal const float ChestClearMetres = 1.1f;
    internal const float WorldBossSongGain = 1.2f;
    internal const float WorldBossMoonShare = 0.32f;
    internal const float WorldBossRideBoom = 3f;
    internal const float OpeningSpeedMetres = 6f;
    internal const float NoseSwingMost = 0.35f;
    internal const float NoseSwingRate = 0.9f;
    internal const float DraftingSearchBlocks = 96f;
    internal const float ThrowFromMetres = 28f;
    internal const float OutrunWidth = 640f;
    internal const float LetterboxShare = 0.12f;
    internal const float CastReleaseSeconds = 0.4f;
    internal const float SongSecondsFallback = 150f;
    internal const float LookPerPixel = 0.0025f;
    internal const float AutosaveEverySeconds = 300f;
    internal const float EditShadowMetres = 160f;
    internal const float FarmFolkMetres = 60f;
    internal const float ForcedAheadMetres = 4f;
    internal const float WordAheadMetres = 30f;
    internal const float VillageRoadSearchMetres = 300f;
    internal const float IntoVillageSearchMetres = 40f;
    internal const float LaunchReach = 12f;
    internal const float FootageStep = 3.2f;
    internal const float HardcoreCost = 0.4f;

    /// <summary>The sea the opening sails on: the generator's sea, its water standing just under
    /// the top of its block.</summary>
    internal const float IntroBrim = TerrainGenerator.Sea + 0.9f;

    internal const int UndergroundFramesToGate = 8;
    internal const int TitleDetailChunks = 12;
    internal const int TitleViewChunks = 24;
    internal const int YardBehind = 30;
    internal const int YardHalf = 64;
    internal const int YardAhead = 40;
    internal const int RecordFps = 30;
    internal const int FootageFps = 30;
    internal const int WindowedWidth = 1600;
    internal const int WindowedHeight = 900;
    internal const int ArrivalPlanReach = 256;
    internal const int OnlineEditsPerFrame = 64;
    internal const int CompanionNetId = int.MaxValue - 1;

    internal const double VehicleAskGap = 1.5;
    internal const double StuckAfterSeconds = 600;
    internal const double LaunchFrameMs = 16.0;
    internal const long ChestGlowEveryMs = 1000;
    internal const long ChestPromptEveryMs = 500;

    // --- colours ---
    private static readonly Vector3 Stone = new(0.55f, 0.52f, 0.48f);
    private static readonly Vector3 Violet = new(0.62f, 0.36f, 0.95f);
    private static readonly Vector3 Spark = new(1f, 0.82f, 0.42f);
    private static readonly Vector3 Pale = new(0.86f, 0.88f, 0.92f);
    private static readonly Vector3 SkyColor = new(0.62f, 0.74f, 0.92f);

    /// <summary>The studio's sun, the same as the item pictures are lit by.</summary>
    private static readonly Vector3 SunDirection = Vector3.Normalize(new Vector3(-0.42f, 0.78f, 0.62f));
    private static readonly Vector4 XpInk = new(0.55f, 0.85f, 1f, 1f);
    private static readonly Vector4 LineInk = new(0.92f, 0.92f, 0.88f, 0.8f);
    private static readonly Vector4 TheirLineInk = new(0.75f, 0.85f, 1f, 0.7f);
    private static readonly Vector4 RingInk = new(0.85f, 0.95f, 1f, 1f);
    private static readonly Vector4 ShadowInk = new(0.04f, 0.06f, 0.1f, 0.45f);
    private static readonly Vector4 BobberWhite = new(0.96f, 0.96f, 0.94f, 1f);
    private static readonly Vector4 BobberRed = new(0.86f, 0.16f, 0.12f, 1f);
    private static readonly Vector4 PathCore = new(1f, 0.86f, 0.45f, 0.85f);
    private static readonly Vector4 PathGlow = new(1f, 0.78f, 0.3f, 0.3f);
    private static readonly Vector4 MarkerCore = new(0.5f, 0.9f, 1f, 0.85f);
    private static readonly Vector4 MarkerGlow = new(0.35f, 0.75f, 1f, 0.3f);
    private static readonly Vector4 LandingMark = new(1f, 0.82f, 0.4f, 0.5f);
    private static readonly Vector4 TracerHead = new(1f, 0.92f, 0.6f, 0.95f);
    private static readonly Vector4 TracerTail = new(1f, 0.6f, 0.2f, 0f);
    private static readonly Vector4 BeamOuter = new(0.55f, 0.3f, 1f, 0.35f);
    private static readonly Vector4 BeamCore = new(0.9f, 0.8f, 1f, 0.9f);
    private static readonly Vector4 WarnViolet = new(0.7f, 0.3f, 1f, 0.5f);

    // --- places in a prop's own frame (RangePoint turns them with the prop) ---
    internal static readonly Vector3 RangeFlameRoot = new(1.15f, 1f, 0.9f);
    internal static readonly Vector3 RangeGlowAt = new(1.15f, 1.2f, 1.1f);
    internal static readonly Vector3 RangePaneLow = new(1.05f, 0.25f, 0.8f);
    internal static readonly Vector3 RangePaneHigh = new(1.35f, 0.45f, 0.8f);
    internal static readonly Vector3 RangeSteamAt = new(-0.45f, 3.8f, 0.7f);
    private static readonly Vector3 FurnaceFlameRoot = new(0.5f, 0.45f, 0.9f);
    private static readonly Vector3 FurnaceGlowAt = new(0.5f, 0.6f, 1.1f);
    private static readonly Vector3 FurnaceChimneyAt = new(0.5f, 2.6f, 0.5f);
    private static readonly Vector3 WrenBench = new(0f, 1f, -1.2f);
    private static readonly Vector3 DriverSeat = new(0.4f, 0.9f, 0.3f);

    /// <summary>The eight ways out from a camera's eye that must be air for a lens to stand there.</summary>
    private static readonly Vector3[] LensRoom =
    [
        new(1f, 0f, 0f), new(-1f, 0f, 0f), new(0f, 0f, 1f), new(0f, 0f, -1f),
        new(0.7071f, 0f, 0.7071f), new(-0.7071f, 0f, 0.7071f), new(0.7071f, 0f, -0.7071f), new(-0.7071f, 0f, -0.7071f),
    ];

    /// <summary>No one to keep the camera clear of.</summary>
    private static readonly IReadOnlyList<(Vector3 Middle, float Height)> NoBodies = [];

    // --- names ---
    private const string RangeAsset = "cooking_range";
    private const string FurnaceAsset = "smelting_furnace";
    private const string MillStretcher = "flax_stretcher_small";
    private const string FarmStretcher = "flax_stretcher";
    private const string OvenLoop = "oven_cook";
    private const string FurnaceLoop = "furnace_smelt";
    private const string MillLoop = "mill_creak";
    private const string EngineLoop = "engine";
    private const string IntroWindHandle = "intro_wind";
    private const string GetUpClip = "intro-getup";
    private const string TumbleClip = "collapse";
    private const string IsleWords = "WHERE THE SKY CAME DOWN";
    private const string WorldBossPlace = "THE BROKEN ISLE";
    private const string WorldBossSong = "world_boss";
    private static readonly string[] WorldBossSongs = ["world_boss", "world_boss_2"];
    private static readonly string[] ChompCombos = ["eat_1", "eat_2", "eat_3"];

    /// <summary>The frames a world boss shot run keeps, by its clock.</summary>
    private static readonly (float, string)[] WorldBossShotTimes =
        [(2f, "01_arrive"), (6f, "02_sky"), (12f, "03_fight"), (20f, "04_close"), (30f, "05_late")];

    /// <summary>The layouts a drafter's office may take, tried in turn.</summary>
    private static readonly string[] OfficeLayouts = ["drafters_office", "office"];

    /// <summary>The mayor's desk reads no layouts of its own from disk.</summary>
    private const string MayorDeskNoFolder = "";

    /// <summary>The blocks a bot may stand under and still count as out in the open.</summary>
    private static readonly HashSet<BlockType> BotNotRoof = [BlockType.LeavesOak, BlockType.LeavesPine, BlockType.LeavesJungle, BlockType.LeavesSavanna, BlockType.LeavesCanopy];

    /// <summary>The build this is, as the window's title shows it.</summary>
    private static readonly string BuildStamp =
        typeof(Game).Assembly.GetName().Version?.ToString(3) ?? "dev";

    /// <summary>The clips a cast and its fight can play (<see cref="FishingRules.RodClips"/>).</summary>
    internal static string[] RodClips => FishingRules.RodClips;

    /// <summary>The rod's pose is let go of once the fishing no longer holds the angler.</summary>
    internal static void LetGoOfTheRod(Player player, bool stillFishing)
    {
        if (!stillFishing) FishingRules.LetGoOfTheRod(player);
    }

    // --- switches the harnesses set from outside ---
    private static readonly string HomesPilot = Environment.GetEnvironmentVariable("BW_HOMES_PILOT") ?? "";
    private static readonly string StoragePilot = Environment.GetEnvironmentVariable("BW_STORAGE_PILOT") ?? "";
    private static readonly string? WorldBossPilot = Environment.GetEnvironmentVariable("BW_WORLDBOSS_PILOT");
    private static readonly string? StorageShots = Environment.GetEnvironmentVariable("BW_STORAGE_SHOTS");
    private static readonly string? StorageSignals = Environment.GetEnvironmentVariable("BW_STORAGE_SIGNALS");
    private static readonly string? TrailerShots = Environment.GetEnvironmentVariable("BW_TRAILER_SHOTS");
    private static readonly string? TrailerAsked = Environment.GetEnvironmentVariable("BW_TRAILER");
    private static readonly string? TrailerStop = Environment.GetEnvironmentVariable("BW_TRAILER_STOP");
    private static readonly string? FootageFolder = Environment.GetEnvironmentVariable("BW_FOOTAGE");
    private static readonly bool FootagePlain = Environment.GetEnvironmentVariable("BW_FOOTAGE_PLAIN") == "1";
    private static readonly bool OnlineTrace = Environment.GetEnvironmentVariable("BW_ONLINE_TRACE") == "1";
    private static readonly bool WorldBossAutoFire = Environment.GetEnvironmentVariable("BW_WORLDBOSS_AUTOFIRE") == "1";
    private static readonly bool BotDieInFights = Environment.GetEnvironmentVariable("BW_STORYBOT_DIE") == "1";
    private static readonly bool RecordForScenery = Environment.GetEnvironmentVariable("BW_RECORD_SCENERY") == "1";

    /// <summary>Seconds of film to take on its own once the world is up (BW_RECORD_FOR), 0 for none.</summary>
    private static readonly float RecordFor =
        float.TryParse(Environment.GetEnvironmentVariable("BW_RECORD_FOR"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var seconds) && seconds > 0f ? seconds : 0f;

    /// <summary>The switch's memory kept in the graphics settings, and the game's capture put back
    /// after the window has changed.</summary>
    private sealed class GameSurroundings(Game game) : FullscreenSwitch.ISurroundings
    {
        public void RememberSetting(bool fullscreen) => GraphicsTuning.SaveFullscreen(Paths.ContentRoot, fullscreen);

        public void ReassertMouseCapture() => game.SetMouseCaptured(game._mouseCaptured);
    }

    /// <summary>The aim a swing, a shot or a throw is made with: the camera's, as the game holds it.</summary>
    private sealed partial class GameAim : ICombatAim
    {
        private readonly Game azsc;

        public GameAim(Game game) => azsc = game;

        /// <summary>The flat way the fight is aimed along, set each time the aim is asked for.</summary>
        public Vector3 Flat { get; set; }

        public Vector3 FlatForward => Flat;

        public Vector3 Crosshair => azsc._camera.Position + azsc._camera.Forward * WorldScale.ToVoxels(40f);

        public Vector3? Muzzle(Player player) => azsc._scene?.RangedMuzzleWorld(player);

        public Vector3? SpearCentre(Player player) => azsc._scene?.SpearCentreWorld(player);

        public void Kick(float pitch) => azsc._camera.Pitch += pitch;
    }

    /// <summary>The ground a camp is laid on, asked whether a spot is built on or wet.</summary>
    private sealed partial class esv
    {
        public PoiFeature site = null!;
        public Game bbgo = null!;
    }
}
