using System.Diagnostics;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Audio.Nature;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Flora;
using Belnozo.World.Homesteads;
using Belnozo.World.Lod;
using Belnozo.World.Rivers;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private readonly Dictionary<(int, int, int), FurnaceEffects> _furnaceEffects = [];
    private readonly Random _furnaceRandom = new(24102026);

    private int _thumbnailPrefetched = -1;

    private readonly TitleCard _titleCard = new();

    private readonly TownNeedDatabase _townNeeds = new(Paths.TownNeeds);
    private readonly AchievementBook _achievementBook = AchievementBook.In(Paths.TownNeeds);
    private readonly QuestRewardBook _questRewards = QuestRewardBook.In(Paths.TownNeeds);
    private readonly AreaClearingBook _areaClearing = AreaClearingBook.In(Paths.TownNeeds);
    private readonly PlayXpBook _playXp = PlayXpBook.In(Paths.TownNeeds);
    private readonly AchievementToasts _achievementToasts = new();
    private readonly VehicleDatabase _machines = new(Paths.Vehicles);
    private readonly ExplorationKeeper _explored = new();
    private readonly PostKeeper _posts = new();
    private readonly RelicKeeper _relics = new();
    private readonly TutorialKeeper _tutorials = new();
    private readonly ItemDatabase _playerItems = new(Paths.PlayerItems, seedDerived: false);
    private readonly List<MobBlueprint> _mobModelRefreshes = [];
    private readonly List<Villager> _villagers = [];
    private readonly DayCycle _day = new(0.35f);
    private List<SavedStorySite> _storySites = new();
    private readonly GameSlot _slot = new(null);

    private readonly Camera _camera = new();

    private BiomeAtmosphere _air = BiomeAtmosphere.Keep;

    private WeatherCarry _carry = WeatherCarry.ForNewWorld(WeatherTuning.Current);
    private readonly Player _player = new();
    private bool _mouseCaptured = true;
    private int _viewChunks = 16;
    private float _vistaMix = 1f;

    private readonly Dictionary<(BlueprintKind Kind, int Site), bool> _postGives = new();
    private readonly List<Belnozo.World.Features.WorldFeature> _underfoot = [];
    private string _pendingWhat = "";
    private readonly List<(string Asset, Vector3 Position, bool Full, int Rng)> _visiblePropsBuffer = [];
    private readonly List<Vector3> _millsTurning = [];
    private float _aimShoulder = Camera.StockAimShoulder;
    private readonly List<MachineEffects.Emission> _machineEmissions = [];
    private readonly HashSet<Bystanders.Group> _talking = [];
    private float _autosaveIn = 600f;
    private float _storyPointIn = -1f;
    private float _autosavedAt = float.NegativeInfinity;
    private readonly ChatBox _chat = new();
    private string _skillsSentF = "";
    private string _skillsSentQ = "";
    private readonly GraveKeeper _graves = new();
    private float _spawnNoteAge = -1f;
    private readonly Random _fishRandom = new();
    private readonly List<Ripple> _ripples = [];
    private List<(string Path, int Archive)> _fClips = new();
    private readonly List<(Mob Animal, Vector3 From)> _fHeld = [];
    private readonly List<Mob> _fPassive = [];
    private string _fPath = "";
    private readonly FreeTracker _free = new();
    private float _gravesPressedAt = -100f;
    private readonly GroupHandOver _handOver = new();
    private float _balancedScale = 1f;
    private double _partyLastAt = double.NegativeInfinity;
    private double _socialAskedAt = double.NegativeInfinity;
    private float _homesTappedAt = -100f;
    private float _homesHeldSince = -1f;
    private float _homesOfferedSince = -1f;
    private string _homesteadShelfPrint = "";
    private readonly Queue<Task<HomesteadWorks.Prepared>> _homesteadLaying = new();
    private readonly TitleCard _landCard = new();
    private readonly Dictionary<string, (RectI Window, IReadOnlyList<IWildKeepOut> Strokes)> _homesteadStrokes =
        new(StringComparer.Ordinal);
    private readonly object _homesteadStrokesGate = new();
    private readonly List<(string Asset, Vector3 Position, bool Full, int Rng)> _editNearProps = [];
    private IReadOnlyList<StructureFeature> _editNearDetail = [];
    private readonly HomesteadRetells _homesteadRetells = new();
    internal int HomeShotExit { get; private set; } = 1;
    private string _hsId = "";
    private readonly List<float> _hsFrameMs = [];
    private readonly List<GuidePath.Mark> _markerMarks = [];
    private readonly Dictionary<Vector3, (bool Open, long At)> _chestWaiting = new();
    private readonly List<(Vector3 Watched, float Until)> _chestGlow = new();
    private float _mayorSeenPiecesAt = -1f;
    private readonly List<string> _mayorVerdict = [];
    private int _mayorBuyBuildingsReopened = -1;
    private int _mayorBuildingsOnOpen = -1;
    private int _mayorTierOnOpen = -1;
    private long _reportedMemoAt = -1;
    private NpcDoorDesk _npcDoorDesk = new();
    private readonly RemotePlayers _remotes = new();
    private readonly HashSet<uint> _sleepPending = [];
    private readonly HashSet<uint> _spendPending = [];
    private DesignState _design = new();
    private double _designHeardAt = double.NegativeInfinity;
    private string _designInviteTold = "";
    private readonly List<(string Asset, Vector3 Position, bool Full, int Rng)> _drawnPropsBuffer = [];
    private string _copyName = "";
    private double _plateGroundAt = double.NegativeInfinity;
    private readonly Dictionary<string, HashSet<int>> _dungeonLids = new();
    private double _dungeonPressedAt = double.NegativeInfinity;
    private int _fishToldIndex = -1;
    private int _fishTimingIndex = -1;
    private int _fishCatchCount = 1;
    private MerchantRef _boardPerson = new();
    private readonly Dictionary<string, List<SavedTownJob>> _personOffers = new();
    private long _homesteadsFedVersion = -1;
    private string _onlineClaimNote = "";
    private readonly OnlineLay _onlineLay = new();
    private readonly OnlineMayorClient _mayorClient = new(null);
    private readonly OnlineMayorNotices _mayorNotices = new(null);
    private string _onlineNote = "";
    private readonly List<(uint Seq, double AskedAt, Action<Belnozo.Online.StResult> Then)> _storageWaiting = [];
    private double _vehicleAskedAt = double.NegativeInfinity;
    private readonly OnlineSky _onlineSky = new();
    private readonly WallsWord _wallsWord = new();
    private double _partyWallsLookedAt = double.NegativeInfinity;

    private readonly Stopwatch _probeClock = new();
    private double _probeVramMb = double.NaN;
    private string _probeFileStem = "";
    private readonly HashSet<ProbePhase> _probeShotLegs = [];
    private double _probePreviousMeanBrightness = double.NaN;

    private double _probeMeanBrightnessLowerHalf = double.NaN;
    private double _probeNearWhiteFractionLowerHalf = double.NaN;
    private double _probePreviousMeanBrightnessHorizonBand = double.NaN;
    private double _probeMeanBrightnessHorizonBand = double.NaN;
    private double _probeNearWhiteFractionHorizonBand = double.NaN;
    private int _probeNewSkyPixelsInHorizonBand = -1;
    private int _probeNewSkyColorPixelsInHorizonBand = -1;
    private double _probeNobodyDrawnColumns = double.NaN;
    private double _probeDoublyDrawnColumns = double.NaN;
    private readonly List<FrameRecorder> _recordingsSaving = [];
    private string _recordingNote = "";
    private string _recordingNoteFile = "";
    private Vault _vault = new();
    private ChestStore _chests = new();
    private readonly Dictionary<(int X, int Z), float> _chestGround = new();
    private float _spReleaseAt = -1f;
    private float _spClickAt = -100f;
    private readonly Dictionary<string, Vector2> _spSeenStorage = new();
    private readonly Dictionary<(int X, int Z), (Vector2 At, bool Small, bool Low)> _spSeenFloor = new();
    private Dictionary<string, Vector2> _spButtons = new();
    private Dictionary<string, Vector2> _spFillButtons = new();
    private readonly List<string> _spToldLines = [];
    private int _trailerIndex = -1;
    private readonly List<(Mob Pigeon, Vector3 From, float At)> _trailerHeld = [];
    private readonly List<Mob> _trailerMobs = [];
    private float _trailerSpawnsWait = -1f;
    private float _trailerShotClock = -1f;
    private readonly List<Flyer> _flyers = [];
    private readonly TrapAmbience _trapAmbience = new();
    private readonly UpdateNoteKeeper _updateNotes = new();
    private bool _upscaleReset = true;
    private string _upscalerWhyNot = "not started";

    private readonly VillageRetells _villageRetells = new();
    private readonly List<Action<int, int>> _villageHearers = [];
    private string _talkKeyName = "";
    private Key _talkKey = Key.V;
    private double _microphonesListedAt = double.NegativeInfinity;
    private float _pilotAnswerIn = -1f;
    private float _pilotHomeIn = -1f;
    private float _orbProbeAt = -1f;
    private readonly Random _ambushRandom = new(20260928);
    private float _arenaToldAt = float.NegativeInfinity;
    private readonly Random _incidentRandom = new(20260930);
    private readonly List<Footprint> _prints = [];
    private float _printsAt = float.NaN;
    private float _landingToldAt = float.NegativeInfinity;
    private readonly LessonCard _lessonCard = new();

    private readonly Random _paybackRandom = new(20261001);

    private readonly Random _raidRandom = new(57);
    private readonly Dictionary<string, float> _raidEyeShares = new();
    private float _storySaturation = 1f;

    private readonly QuestKeeper _quests = new();
    private readonly QuestCards _questCards = new();
    private readonly List<GuidePath.Mark> _guideMarks = [];

    private float _storyTimeScale = 1f;

    private readonly Random _vigilRandom = new(91);
    private readonly Dictionary<(int X, int Y, int Z), float> _steamIn = new();
    private readonly Random _steamRandom = new(28092026);

    /// <summary>The story bot, built only when asked for (<see cref="Belnozo.Core.StoryBot.BotDevices.Enabled"/>).
    /// Null otherwise.</summary>
    private readonly Belnozo.Core.StoryBot.BotBrain? _bot =
        Belnozo.Core.StoryBot.BotDevices.Enabled ? new Belnozo.Core.StoryBot.BotBrain() : null;

    private readonly Belnozo.Core.StoryBot.BotScript _botScript = new();

    public Game(int? seed = null, (int X, int Z)? spawnOverride = null)
    {
        _immediateSeed = seed;
        _spawnOverride = spawnOverride;
        _vehicles = new VehicleKeeper(_machines);
        // What a full bag turns away goes down at the player's feet, in whatever world is current.
        _player.Ground = spilled => _entities.DropLoose(_player, spilled);
    }

    public void Run()
    {
        DrainageCache.MainThreadId = Environment.CurrentManagedThreadId;
        GraphicsTuning.Load(Paths.ContentRoot);
        _fullscreen = new FullscreenSwitch(GraphicsTuning.Current,
            new Vector2D<int>(WindowedWidth, WindowedHeight));
        var launch = _fullscreen.AtLaunch;
        var options = WindowOptions.Default;
        options.Size = launch.Size;
        options.WindowState = launch.State;
        options.WindowBorder = launch.Border;
        if (launch.Position is Vector2D<int> at) options.Position = at;
        options.Title = "Belnozo";
        // Stay invisible until the background world is ready: no desktop flash while it's built.
        options.IsVisible = false;
        var proof = Probe;
        // A probe run with a fixed width or a supersample other than 1 needs an exact framebuffer,
        // so it overrides the launch size, state and border chosen for normal play.
        if (proof is not null && (proof.Width.HasValue || proof.Supersample != 1.0))
        {
            var (width, height) = proof.FramebufferFor(WindowedWidth, WindowedHeight);
            options.Size = new Vector2D<int>(width, height);
            options.WindowState = WindowState.Normal;
            options.WindowBorder = WindowBorder.Fixed;
            options.Position = WindowOptions.Default.Position;
            // Marks the window as sized here, so OnLoad skips the fullscreen launch that would
            // otherwise resize it again.
            _probeSizedWindow = true;
        }

        // A background run only takes the plain windowed size when no probe has already sized the
        // window, so the probe's exact framebuffer wins over it.
        if (BackgroundWindow.On && !_probeSizedWindow)
        {
            options.Size = new Vector2D<int>(WindowedWidth, WindowedHeight);
            options.WindowState = WindowState.Normal;
            options.WindowBorder = WindowBorder.Resizable;
            options.Position = WindowOptions.Default.Position;
            _probeSizedWindow = true;
        }

        // Footage comes last and wins over both probe and background sizing: recordings always get
        // their fixed frame size.
        if (FootageOn)
        {
            options.Size = new Vector2D<int>(FootageSize.Width, FootageSize.Height);
            options.WindowState = WindowState.Normal;
            options.WindowBorder = WindowBorder.Fixed;
            options.Position = WindowOptions.Default.Position;
            _probeSizedWindow = true;
        }

        // VSync stays off under a probe so frame timings measure the work itself rather than
        // waiting on the display.
        options.VSync = Probe is null;
        options.Samples = 4;
        options.API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default,
            new APIVersion(3, 3));

        _window = Window.Create(options);
        _window.Load += OnLoad;
        _window.Update += OnUpdate;
        _window.Render += OnRender;
        // Only framebuffer resizes go through Guarded; the Resize, Move and StateChanged handlers
        // below just report the window's new shape to the fullscreen switch.
        _window.FramebufferResize += Guarded<Vector2D<int>>(OnResize);
        _window.Closing += OnClosing;
        _window.Resize += _ => _fullscreen.Observe(new SilkWindowSurface(_window));
        _window.Move += _ => _fullscreen.Observe(new SilkWindowSurface(_window));
        _window.StateChanged += _ => _fullscreen.Observe(new SilkWindowSurface(_window));
        _window.Run();
    }

    /// <summary>Ask for a view distance in chunks, as the menu's slider does, and apply it,
    /// clamped for this machine (<see cref="ViewDistance.ClampForMachine"/>) and split into the
    /// detail and geometry radii.</summary>
    private void ApplyViewDistance(int chunks)
    {
        // The clamp lands in _viewChunks before the split, so the menu value and the radii handed
        // to the world always agree with what this machine allows.
        _viewChunks = ViewDistance.ClampForMachine(chunks, _reversedDepthCapable);
        var (geometry, detail) = ViewDistance.SplitRadii(_viewChunks, GraphicsTuning.Current.DetailChunks);
        // The smaller detail radius drives ViewRadius and the larger geometry radius drives
        // RenderRadius; swapping them would load detail as far as bare geometry is drawn.
        _world.ViewRadius = detail;
        _world.RenderRadius = geometry;
    }

    // One swing.
    private void TryAttack() => PlayerCombat.Attack(_player, CombatAimNow(default), PoleInHand || DeedInHand);

    private bool CameraLooksUnderground()
    {
        if (!_worldStarted) return false;
        // A sky light above 0.2 means the camera sees open sky, so it counts as outdoors even when
        // below the natural ground line, as in a deep open pit.
        if (_world.SampleLight(_camera.Position).Sky > 0.2f) return false; // open to the sky: daylight
        var column = _world.Generator.NaturalHeight((int)MathF.Floor(_camera.Position.X), (int)MathF.Floor(_camera.Position.Z));
        // Underground only when at least 8 blocks below the generated surface of this column; for
        // a column at height 70 that means a camera Y of 62 or lower. Player-built roofs do not
        // count, because the height comes from the generator.
        return _camera.Position.Y <= column - 8f;
    }

    private void OnLoad()
    {
        _gl = GL.GetApi(_window);
        if (!_probeSizedWindow) _fullscreen.Launch(new SilkWindowSurface(_window));
        _ui = new UiRenderer(_gl, Paths.Shaders);
        _widgets = new Widgets(_ui);
        _loadingTimes = LoadingTimes.Load(AppContext.BaseDirectory);
        _launch = new LaunchProgress(_loadingTimes,
            _immediateSeed is null ? "launch.world" : "launch.seeded-world");

        // _booting stays true for the whole of Boot, including when it throws, and finally clears
        // it on every path.
        _booting = true;
        try
        {
            Boot();
        }
        catch (BootAbandoned)
        {
            // Closing the window mid-boot surfaces as BootAbandoned from PresentLaunch; here it is
            // turned into a clean dispose instead of a crash.
            Dispose();
            return;
        }
        finally
        {
            _booting = false;
        }
    }

    /// <summary>
    /// Everything the rest of the game reads, built in the order the load bar tells of it: the
    /// tunings and the hands first, then the programs, the libraries, the sound, the renderers,
    /// the screens and benches, and last the world - the title's, or the one the seed asked for.
    /// </summary>
    private void Boot()
    {
        Booting(LaunchProgress.Step.WakingUp);
        LifeSkillTuning.Load(Paths.ContentRoot);
        Items.MiningTuning.Load(Paths.ContentRoot);
        CombatTuning.Load(Paths.ContentRoot);
        WeatherTuning.Load(Paths.ContentRoot);
        StorageDials.Load(Paths.ContentRoot);
        FishingTuning.Load(Paths.ContentRoot);
        FarmingTuning.Load(Paths.ContentRoot);
        Items.SmithingTuning.Load(Paths.ContentRoot);
        AudioTuning.Load(Paths.ContentRoot);
        IntroTuning.Load(Paths.ContentRoot);
        Hairstyles.Load(Paths.Hairstyles);
        _carry = WeatherCarry.ForNewWorld(WeatherTuning.Current);
        TakeTheInput();

        Booting(LaunchProgress.Step.Shaders);
        // The render probe's options, render.log and the GPU pass timers; the upscaler starts on its own task.
        StartMeasuring();
        StartUpscaler();
        // Reversed depth needs the clip control of GL 4.5 or its extension; without it the scene
        // keeps the standard range, and the view distance is clamped for that.
        _reversedDepthCapable = _gl.IsExtensionPresent("GL_ARB_clip_control")
            || _gl.GetInteger(GLEnum.MajorVersion) * 10 + _gl.GetInteger(GLEnum.MinorVersion) >= 45;
        _depthState = new DepthState(new SilkDepthGl(_gl), _reversedDepthCapable);
        _camera.UseReversedZ = _reversedDepthCapable;
        _shader = new ShaderProgram(_gl, Path.Combine(Paths.Shaders, "voxel.vert"), Path.Combine(Paths.Shaders, "voxel.frag"));
        _shadowShader = new ShaderProgram(_gl, Path.Combine(Paths.Shaders, "shadow.vert"), Path.Combine(Paths.Shaders, "shadow.frag"));

        Booting(LaunchProgress.Step.Items);
        _machines.Load();
        VehicleDatabase.Resolve = name => name.Length == 0
            ? null
            : _machines.Find(name) ?? (Enum.TryParse(name, ignoreCase: true, out VehicleKind kind) ? _machines.ForKind(kind) : null);
        ItemIcon.Machines = _machines;
        _assetDatabase = new AssetDatabase(Paths.AssetDesigns);
        _assetDatabase.Load();
        ItemIcon.Pieces = _assetDatabase;
        _playerAssets = new AssetDatabase(Paths.PlayerAssets);
        _playerAssets.Load();
        // A piece resolves from the game's library first, then from the player's own drawings.
        BuildingDesign.ResolveAsset = id => _assetDatabase.Find(id) ?? _playerAssets.Find(id);
        _items = new ItemDatabase(Paths.Items, true);
        _items.Load();
        _items.EnsureVehicles();
        _items.EnsureForgeExamples();
        _items.EnsureAssetItems(_assetDatabase);
        _playerItems.Load();
        _mobDatabase = new MobDatabase(Paths.Mobs);
        _mobDatabase.Load();
        _npcTypes = new NpcTypeDatabase(Paths.NpcTypes);
        _npcTypes.Load();
        _buildingDatabase = new BuildingDatabase(Paths.Buildings);
        _buildingDatabase.Load();
        _settlementLayouts = new SettlementLayoutDatabase(Paths.Settlements);
        _townNeeds.Load();
        _areaClearing.Load();

        Booting(LaunchProgress.Step.Sound);
        _audio = new AudioEngine();
        _stage = new SoundStage(new SoundBank(Paths.Sfx));
        _stage.SetDials(AudioTuning.Current);
        _audio.AddInput(_stage);
        Sfx.Attach(_stage);
        _nature = new NatureStage { Volume = AudioTuning.Current.MasterVolume * AudioTuning.Current.NatureVolume };
        _audio.AddInput(_nature);
        _music = new MusicManager(Paths.Music, _audio);
        Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), Sfx.Has);

        Booting(LaunchProgress.Step.Renderers);
        _scene = new SceneRenderer(_gl, _shader) { Machines = _machines, FindDesign = _mobDatabase.Find };
        _scene.ExtraFx = DrawWorldBossFx;
        _sky = new SkyRenderer(_gl, Paths.Shaders);
        _post = new PostProcess(_gl, Paths.Shaders, _reversedDepthCapable);
        _shadows = GraphicsTuning.Current.ShadowsEnabled ? new ShadowMap(_gl, GraphicsTuning.Current.ShadowResolution) : null;
        _water = new WaterRenderer(_gl, Path.Combine(Paths.Shaders, "voxel.vert"), Path.Combine(Paths.Shaders, "voxel.frag"));
        _weatherPass = new WeatherRenderer(_gl, Paths.Shaders);
        _flora = new FloraRenderer(_gl, Paths.Shaders, FloraLibrary.Load(Path.Combine(Paths.ContentRoot, "flora")));
        _lodRenderer = new LodRenderer(_gl, Path.Combine(Paths.Shaders, "voxel.vert"), Path.Combine(Paths.Shaders, "voxel.frag"));
        _hud = new Hud(_ui);
        _thumbnails = new Rendering.ItemThumbnailService(_thumbnailRenderer = new Rendering.ItemThumbnailRenderer(_gl, _shader, _scene) { Depth = _depthState });
        Rendering.ItemThumbnails.Current = _thumbnails;

        Booting(LaunchProgress.Step.Props);
        _benches = new BenchKeeper(() => VisibleProps());
        _wardrobe = new CharacterWardrobe();

        Booting(LaunchProgress.Step.Buildings);
        _buildingForge = new BuildingForgeScreen(_widgets, _buildingDatabase, _assetDatabase);
        _assetForge = new AssetForgeScreen(_widgets, _assetDatabase);
        _settlementForge = new SettlementForgeScreen(_widgets, _settlementLayouts);
        MakeTheMayorDeskScreen();
        var dungeons = new DungeonDatabase(Paths.Dungeons);
        var pois = new PoiDatabase(Paths.Pois);
        _dungeonForge = new DungeonForgeScreen(_widgets, dungeons, new DungeonRoomDatabase(Paths.DungeonRooms), _mobDatabase, _items, _assetDatabase);
        _poiForge = new PoiForgeScreen(_widgets, pois, dungeons, _mobDatabase, _items, _assetDatabase);

        Booting(LaunchProgress.Step.Creatures);
        _mobForge = new MobForgeScreen(_widgets, _mobDatabase, _items, _npcTypes);
        // Every world, the title's too, is made from the shipped biome and ring libraries, the
        // ones the biome forge saves and adopts.
        var biomes = new BiomeDatabase(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);
        WeatherRules.Adopt(biomes);
        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);
        _biomeForge = new BiomeForgeScreen(_widgets, biomes, _mobDatabase, pois, rings, _items, _assetDatabase);
        _vehicleForge = new VehicleForgeScreen(_widgets, _machines);

        Booting(LaunchProgress.Step.Benches);
        BuildTheScreens();

        Booting(LaunchProgress.Step.World);
        if (_immediateSeed is int seed)
        {
            // A seed on the command line goes straight into its world, standing where the spawn
            // override asks or where the world finds a spawn.
            BeginWorld(seed, null);
            FinishWorld(null, null, FindSpawn(_world), true, true);
            // The main loop has not started yet, so the wait streams the ground itself.
            BootWait(() => { _world.Update(_player.Position); return _world.ColumnsReadyAround(_player.Position, Math.Min(6, _world.RenderRadius)) >= 1f; },
                LaunchProgress.Plan[(int)LaunchProgress.Step.World].Line);
            _screen = Screen.None;
            SetMouseCaptured(true);
            if (Probe != null) StartProbe();
        }
        else
        {
            StartVista();
            _mainMenu.Refresh();
            _screen = Screen.MainMenu;
            _splash = MainMenu.SplashSeconds;
            _note = MakerNote.HoldSeconds;
            SetMouseCaptured(false);
        }
        _launch.Finish();
    }

    /// <summary>
    /// One step of play: the captain's keys and buttons turned into a step and a blow, the ride,
    /// the creatures and keepers about him, and the story's and the world's own clocks.
    /// </summary>
    private void UpdateGameplay(float dt)
    {
        bool reporting = _report.IsOpen;
        bool screenUp = _screen != Screen.None || ModalOpen;
        bool handsOff = reporting || screenUp || _player.StunnedFor > 0f || StoryScenePlaying || StoryHoldsThePlayer;
        // A line in the water, or a catch coming in, holds the angler where she stands.
        if (FishingHoldsTheAngler) handsOff = true;
        // A nap holds the captain in the bed: no steps, no swings.
        if (Napping) handsOff = true;
        // An ally waiting under the black to be stood on the island, or a lost connection, has no hands.
        if (WorldBossAllyWaits) handsOff = true;
        if (OnlineLost) handsOff = true;

        // The wish to move lies along the camera's flat ground.
        Vector3 wish = Vector3.Zero;
        if (!handsOff)
        {
            if (_keyboard.IsKeyPressed(Key.W)) wish += _camera.FlatForward;
            if (_keyboard.IsKeyPressed(Key.S)) wish -= _camera.FlatForward;
            if (_keyboard.IsKeyPressed(Key.D)) wish += _camera.Right;
            if (_keyboard.IsKeyPressed(Key.A)) wish -= _camera.Right;
            if (wish.LengthSquared() > 1e-6f) wish = Vector3.Normalize(wish);
        }
        // A story that walks the captain has the last word on where the feet go.
        if (StoryStep() is { } step) wish = step;
        bool jump = !handsOff && _keyboard.IsKeyPressed(Key.Space);
        bool sprint = (!handsOff && _keyboard.IsKeyPressed(Key.ShiftLeft)) || IncidentRuns;
        bool descend = !handsOff && (_keyboard.IsKeyPressed(Key.ControlLeft) || _keyboard.IsKeyPressed(Key.C));

        var hands = CombatHandsNow(handsOff);
        var aimed = PlayerCombat.TakeAim(_player, hands, _camera.Pitch);
        float? faceYaw = WorldBossTurnsToTheWay ? _camera.Yaw : null;
        Vehicle? aboard = _vehicles.Riding;
        if (aboard is not null)
        {
            bool keyAhead = !handsOff && _keyboard.IsKeyPressed(Key.W);
            bool keyAstern = !handsOff && _keyboard.IsKeyPressed(Key.S);
            NoteRideKeys(keyAhead, keyAstern, AltIsDown());
            if (Online) TakeOnlineRideCorrection(aboard, dt);
            _vehicles.SteerBoat(dt, _player, _world, keyAhead, keyAstern, press: sprint);
            // A machine's speed and climb go to the body before its step: Shift opens the throttle, Ctrl brakes.
            _vehicles.Steer(dt, _player, sprint, descend, _camera.Pitch);
        }
        else
        {
            NoteRideKeys(false, false, false);
            if (Online) RescueEmbeddedCaptain(dt);
        }
        ApplyMountainFooting();
        // The body steps, on foot or carrying the machine it rides; the machine follows it below.
        _player.Update(_world, dt, wish, jump, sprint, descend, viewYaw: WorldBossTurnsToTheWay ? faceYaw : null);
        if (aboard is null)
        {
            // The beach's first quest holds the captain to the landing until the tutorial is over (GameLanding).
            KeepToTheLanding();
            KeepToTheArena();
        }
        if (Online) RecordOnlineInput(dt, wish, jump, sprint, descend, faceYaw, hands, aimed);
        if (aboard is not null)
        {
            WorldBossFlies(aboard);
            _vehicles.Update(dt, _player, WheelRadiusVoxels);
            // The story's wagon keeps its rider on the drive (Game.StoryRoad.cs).
            KeepToTheWagon();
            if (Online) RecordOnlineRide();
            DriveVehicleEffects(dt);
        }

        // The blow, the guard, the shot and the throw, and the camera's shoulder for the held weapon.
        PlayerCombat.Step(_player, _entities, _world, hands, aimed, CombatAimNow(_camera.FlatForward), dt);
        var heldArchetype = _player.Wielded?.Archetype;
        _aimShoulder = heldArchetype == Archetype.Spear ? Camera.SpearAimShoulder : Camera.StockAimShoulder;
        _camera.AimShoulder = _aimShoulder;
        float aimZoom = aimed.Aiming ? (heldArchetype == Archetype.Spear ? Camera.SpearAimZoom : 1f) : 0f;
        _aimZoom += (aimZoom - _aimZoom) * MathF.Min(1f, dt * 10f);
        UpdateFreeLook(dt);
        // A screen up holds the captain's facing: a bench's camera does not turn them away from the bench.
        if (_screen != Screen.None || ModalOpen) _facingYaw = _player.Facing;

        // The creatures and the keepers of the world about the captain.
        _entities.Update(dt, _player);
        if (!Online) _dungeons.Update(dt, _player);
        if (!Online || StoryRunsTheCamp) _pois.Update(dt, _player, underground: _dungeons.Inside is not null);
        _resources.Update(dt);
        _farm?.Update(dt, _player.Position);
        if (_dungeons.Inside is null && !StoryHushesTheLand) _wildFlax.Update(_player.Position, dt);
        _travel.Update(_player.Position, _vehicles, _villagers);
        _weather.Update(dt, _player, _vehicles, _dungeons.Inside is not null, _camera.Position);
        TickTownLife(dt);
        TickTownTalk(dt);
        TickVillageEdits(dt);
        TickFurnaceSmoke(dt);
        TickRangeSteam(dt);
        TickTrapSounds();
        TickFishing(dt);
        // What the eye rests on, now the captain and the people about him have moved: the door, the
        // villager and the settler whose prompts the HUD offers and E and T act on. The authored
        // buildings' doors about the captain are planned first, so their leaves answer too.
        _doorRegistry.Near(_player.Position);
        _sightedDoor = Doors.Sighted(_world, DoorEye, _camera.Forward,
            _world.Overrides.WasDoor, _doorRegistry.RegionAt);
        _sightedVillager = NearestSightedVillager();
        _sightedSettler = NearestSightedSettler();

        // The story, the quests and the fights it stages.
        TickQuests(dt);
        TickFreePoint(dt);
        TickMining(dt);
        TickNap(dt);
        TickWorldBossFight(dt);
        TickWorldBossSong();
        TickWorldBossProbe(dt);
        TickTrailer(dt);
        OfferUpdateNotes(dt);
        // What the captain's own state shows earns its achievements: gear learned, a ride, a house, a mayor's seat, the villages.
        _achievements.Watch(_player, RideForTheJournal, _homes.Deeds.Any(), _boards.Boards.Any(b => b.Mayor),
            _boards.Boards.Count(b => b.Visited), _dungeons.Memories);
        TickAutosave(dt);

        // A death: noted as the captain falls, and stood up again once they have lain three seconds -
        // unless a fight that takes its own deaths (the road's ambush, the raid) stands them up itself.
        if (!_player.IsAlive)
        {
            NoteTheDeath();
            _respawnTimer += dt;
            if (WorldBossTakesTheDeath) _respawnTimer = MathF.Min(_respawnTimer, 3f);

            // ONLINE, A DEATH THE SERVER HAS TOO is stood up by the server (its Teleported), not at a bed of this machine's: the respawn waits (GameOnlineSession).
            HoldRespawnForTheServer(dt);
            if (_respawnTimer > 3f && !AmbushTakesTheDeath && !RaidTakesTheDeath)
            {
                _player.Respawn(AmbushRespawnAnchor() ?? OnTheSpotAnchor() ?? _dungeons.RespawnAnchor() ?? _homes.RespawnAnchor() ?? SpawnAnchor()
                    ?? QuestRespawnAnchor() ?? WrensBedAnchor() ?? _world.FindSpawn());
                _respawnTimer = 0f;
            }
        }
        else _respawnTimer = 0f;

        // A death is buried where it fell, on the first frame alive.
        if (_player.IsAlive) BuryTheDeath();

        // The last land stood on, and the void's one rule (GameVoid)
        WatchTheVoid(dt);

        // The harnesses' hands, each inert unless asked for.
        TickGravesPilot(dt);
        TickMayorPilot(dt);
        TickStoragePilot(dt);
        TickHomesPilot(dt);
    }

    /// <summary>The screens the player opens over the world, each told where its presses go.</summary>
    private void BuildTheScreens()
    {
        _dialogue = new DialogueScreen(_widgets);
        _dialogue.CloseRequested += CloseScreen;
        _dialogue.StoryOffer = person => StoryLineFor(person)?.Line;
        _dialogue.StoryStartsQuest = person => StoryLineFor(person)?.Starts == true;
        _dialogue.StoryConfirm = person => StoryLineFor(person)?.Ask;
        _dialogue.StoryChosen += person =>
        {
            // The one table of story lines decides whose line it was.
            if (JourneyOffer(person) is not null) JourneyChosen(person);
            else if (IncidentOffer(person) is not null) IncidentChosen(person);
            else if (GearOffer(person) is not null) GearChosen(person);
            else if (RaidOffer(person) is not null) RaidChosen(person);
            else if (LeatherOffer(person) is not null) LeatherChosen(person);
        };
        _dialogue.CaptainLevel = () => _player.Level;
        _inventory = new InventoryScreen(_widgets);
        _inventory.CloseRequested += CloseScreen;
        _inventory.EatRequested += EatFrom;
        _trade = new TradeScreen(_widgets, _items);
        _trade.CloseRequested += CloseScreen;
        _trade.Measure = item => _scene.MeasureCounterItem(item);
        _map = new MapScreen(_widgets);
        WireVillageTrade();
        _settingsPage = new SettingsPage(_widgets);
        _pause = new PauseMenu(_widgets, _settingsPage);
        _pause.ResumeRequested += CloseScreen;
        _pause.SaveRequested += SaveCurrentGame;
        _pause.InventoryRequested += () => OpenScreen(Screen.Inventory);
        _pause.PortalRequested += () => OpenScreen(Screen.Portal);
        _pause.SocialRequested += OpenSocialFromMenu;
        _pause.LeaveServerRequested += LeaveServer;
        _pause.TeleportRequested += () => { CloseScreen(); TeleportToNearestVillage(); };
        _pause.UnstuckRequested += () => { CloseScreen(); Unstick(); };
        _pause.AbandonRequested += AbandonCurrentQuest;
        _pause.ReportRequested += () => { CloseScreen(); _report.Open(_player.Position, _camera.Forward); SetMouseCaptured(false); };
        _pause.LeaveFightRequested += () =>
        {
            CloseScreen();
            if (_worldBoss is not null) EndWorldBossFight(won: false);
        };
        _pause.QuitRequested += () => GuardedUnsaved(() => _window.Close());
        _mainMenu = new MainMenu(_widgets, _settingsPage);
        _mainMenu.NewGameRequested += () => BeginIntro(Random.Shared.Next());
        _mainMenu.LoadRequested += path =>
        {
            var save = SaveSystem.Read(path);
            BeginArrival(save.Seed, save, path);
        };
        _mainMenu.CharacterRequested += () => OpenScreen(Screen.Character);
        _mainMenu.QuitRequested += () => _window.Close();
        _mainMenu.Online.SignedIn += (signIn, handoff) => BeginOnline(signIn, handoff);
        _mainMenu.Online.SessionDiscarded += ForgetOnline;
        _portal = new Portal(_items, _ui);
        _portal.CloseRequested += CloseScreen;
        _portal.UnlockAll = _player.ToggleUnlockAll;
        _portal.AllUnlocked = () => _player.UnlockedAll;
        _portal.Saved += authored =>
        {
            // Every copy the captain holds follows the card just saved, and so does every one
            // lying on the ground.
            _player.FollowAuthored(authored);
            foreach (var drop in _entities.Drops)
                if (drop.Item.IsCopyOf(authored)) drop.Item.FollowAuthored(authored);
                else if (drop.Item.Pair is not null) DualPairs.FollowAuthored(drop.Item, authored);
        };
        _forge = new ForgeScreen(_widgets, _items);
        _forge.CloseRequested += LeaveForge;
        _forge.SalvageRequested += OpenSalvage;
        _forge.Struck += OwnBenchStrike;
        _forge.ForgeCompleted += (item, reworked) =>
        {
            if (MadeAtBench(item)) return;
            // Away from a bench the design went to the library: a rework in place is followed
            // by the copies the captain holds.
            if (reworked) _player.FollowAuthored(item);
            LeaveForge();
        };
        _armourForge = new ArmourForgeScreen(_widgets, _items);
        _armourForge.CloseRequested += LeaveForge;
        _armourForge.SalvageRequested += OpenSalvage;
        _armourForge.Struck += OwnBenchStrike;
        _armourForge.ForgeCompleted += (item, reworked) =>
        {
            if (MadeAtBench(item)) return;
            if (reworked) _player.FollowAuthored(item);
            LeaveForge();
        };
        _assetForge.CloseRequested += LeaveForge;
        _assetForge.BackRequested += LeaveForge;
        _assetForge.Struck += OwnBenchStrike;
        // The carpenter's CRAFT at a bench, and TAKE at the Gamemaker: the piece goes to the bag,
        // paid for from the bench's ledger when there is one.
        _assetForge.GiveRequested += print =>
        {
            ItemDefinition carried = _items.Find("asset_" + print.Id)?.Clone() ?? ItemDefinition.NewAsset(print.Id, print.Name);
            bool brought = BenchSession.Ledger.Brought;
            var spent = BenchSession.Active ? BenchSession.Ledger.Settle(_player) : null;
            if (BenchSession.Active && spent is null)
            {
                Told("YOU ARE SHORT OF MATERIALS FOR THAT");
                CloseScreen();
                return;
            }
            // Online the host makes the piece; nothing is granted here.
            if (Online && spent is not null)
            {
                OnlineBenchOrder(BenchRequests.AssetOrder(print));
                CloseScreen();
                return;
            }
            if (spent is not null) _achievements.OnCrafted(_player, carried, spent.Select(line => line.Material));
            int xp = spent is null ? 0 : PlayXp.ForCraft(_playXp.Rules, carried, spent.Select(line => line.Material), brought, print.Cells.Count);
            GrantPlayXp(xp);
            _player.GainSkillXp(Attribute.Forging, LifeSkillXp.ForCraft(xp));
            Told(BenchRequests.Stowed(carried.Name, GiveToPlayer(carried), xp));
        };
        // PLACE at the Gamemaker: the saved piece stands where the captain looks, as a village's props stand.
        _assetForge.PlaceRequested += print =>
        {
            Vector3 at = DoorEye;
            for (float along = 0f; along <= WorldScale.ToVoxels(4) && !Blocks.IsSolid(_world.GetBlock((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z))); along += 0.25f)
                at = DoorEye + _camera.Forward * along;
            int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Z);
            _world.Generator.Features.Overlay([new VillagePropFeature([new VillagePropFeature.Placed(print.Id, x, z, 0)], x, z, _world.Generator.GetHeight)]);
            _villageProps.Forget();
            CloseScreen();
        };
        _buildingForge.CloseRequested += LeaveForge;
        _buildingForge.BackRequested += LeaveForge;
        _buildingForge.LeaveRequested += LeaveForge;
        _buildingForge.Struck += OwnBenchStrike;
        _mobForge.CloseRequested += LeaveForge;
        _mobForge.BackRequested += LeaveForge;
        _mobForge.FightRequested += print => BeginWorldBossFight(print);
        _poiForge.CloseRequested += LeaveForge;
        _poiForge.BackRequested += LeaveForge;
        _settlementForge.CloseRequested += LeaveForge;
        WireForgeWaysIn();
        _vehicleForge.CloseRequested += LeaveForge;
        _vehicleForge.BackRequested += LeaveForge;
        // The wright's CRAFT: the machine goes to the bag as the item that calls it, paid for from
        // the bench's ledger.
        _vehicleForge.CraftRequested += design =>
        {
            ItemDefinition made = ItemDefinition.NewVehicle(design);
            var bill = BenchSession.Active ? BenchSession.Ledger.Settle(_player) : null;
            if (BenchSession.Active && bill is null)
            {
                Told("YOU ARE SHORT OF MATERIALS FOR THAT");
                CloseScreen();
                return;
            }
            if (Online && bill is not null)
            {
                OnlineBenchOrder(BenchRequests.MachineOrder(design));
                CloseScreen();
                return;
            }
            if (bill is not null) _achievements.OnCrafted(_player, made, bill.Select(line => line.Material));
            Told(BenchRequests.Stowed(made.Name, GiveToPlayer(made), 0));
        };
        // SPAWN at the Gamemaker: the saved machine stands a stride ahead, ready to be tried.
        _vehicleForge.SpawnRequested += design =>
        {
            Vector3 ahead = _player.Position + _camera.FlatForward * WorldScale.ToVoxels(4);
            _vehicles.Place(design, new Vector3(MathF.Floor(ahead.X) + 0.5f, _player.Position.Y, MathF.Floor(ahead.Z) + 0.5f), _camera.Yaw + MathF.PI, false);
            LeaveForge();
        };
        // A machine saved in place: the world, the hand and the bag draw its new shape.
        _vehicleForge.Rebuilt += design =>
        {
            _scene.ForgetVehicle(design);
            ItemIcon.ForgetVehicle(design);
            _thumbnails?.ForgetVehicle(design);
        };
        _biomeForge.CloseRequested += LeaveForge;
        _questForge = new QuestForgeScreen(_widgets, _townNeeds, _achievementBook, _questRewards, _items)
        {
            XpBook = _playXp,
        };
        _questForge.ClearingBook = _areaClearing;
        _homeForge = new HomeForgeScreen(_widgets, _assetDatabase);
        _homeForge.Finished += (deed, arranged) =>
        {
            if (FightRefuses()) { CloseScreen(); return; }
            // Online the host settles the pieces; offline the keeper lays them and the bag pays.
            if (Online) OnlineFurnished(deed, arranged);
            else { _homeForge.Settle(); _homes.Refurnish(deed, arranged); }
            CloseScreen();
        };
        _ovenScreen = new OvenScreen(_widgets, _items);
        _ovenScreen.CloseRequested += CloseScreen;
        _ovenScreen.Took += OvenTookForTheStory;
        _millScreen = new MillScreen(_widgets, _items);
        _millScreen.CloseRequested += CloseScreen;
        _furnaceScreen = new FurnaceScreen(_widgets, _items);
        _furnaceScreen.CloseRequested += CloseScreen;
        _jobBench = new JobBenchScreen(_widgets);
        _jobBench.Struck += OwnBenchStrike;
        _jobs = new JobsScreen(_widgets);
        _journal = new JournalScreen(_widgets);
        _journal.XpOf = quest => _questRewards.RewardFor(quest).Experience;
        _journal.Measure = item => _scene.MeasureCounterItem(item);
        _character = new CharacterScreen(_widgets, _wardrobe) { GameLibrary = _mobDatabase };
        _character.Saved += WearActiveDesign;
        _levels = new LevelsScreen(_widgets);
        _skills = new SkillsScreen(_widgets);
        _properties = new PropertiesScreen(_widgets);
        _properties.CloseRequested += CloseScreen;
        _properties.SellRequested += deed =>
        {
            if (FightRefusesInTheOffice()) return;
            // Online the host settles the sale and sends the deeds back as they stand.
            if (Online) { OnlineSell(deed); return; }
            if (!_homes.Sell(_player, deed)) return;
            CloseScreen();
            OpenBench(BenchKind.Office);
        };
        _deed = new HomeDeedScreen(_widgets);
        _deed.CloseRequested += CloseScreen;
        _deed.ManageRequested += sign =>
        {
            if (FightRefusesOnTheCard()) return;
            if (_homes.DeedFor(sign) is not { } deed) return;
            CloseScreen();
            _homeForge.Open(deed, _player);
            OpenScreen(Screen.HomeForge);
        };
        _deed.PurchaseRequested += sign =>
        {
            if (FightRefusesOnTheCard()) return;
            // Online the host settles the purchase, and its answer closes the card.
            if (Online) { OnlineHomePurchase(sign); return; }
            if (!_homes.Buy(_player, sign)) return;
            Sfx.Play("coins");
            Sfx.Play("level_up", volume: GravesLookAside);
            CloseScreen();
        };
        _deed.RenameRequested += name =>
        {
            if (_deed.Sign is not { } sign) return;
            if (FightRefusesOnTheCard(reopen: sign)) return;
            if (_homes.DeedFor(sign) is { } deed) _homes.Rename(deed, name);
            OnlineHomeSay(HomeAsk.Rename, sign, name.Trim());
            OpenDeed(sign);
        };
        _deed.RespawnRequested += sign =>
        {
            if (_homes.DeedFor(sign) is not { } deed) return;
            _homes.SetRespawn(deed, sign);
            OnlineHomeSay(HomeAsk.Respawn, sign);
            OpenDeed(sign);
        };
        _townBoard = new TownBoardScreen(_widgets);
        _townBoard.CloseRequested += CloseScreen;
        _amount = new AmountScreen(_widgets);
        _salvage = new SalvageScreen(_widgets);
        _salvage.Told += Told;
        _report = new ReportScreen(_widgets);
        _report.Submitted += FileSpotReport;
        _bedNote = new BedNoteScreen(_widgets);
        _bedNote.CloseRequested += CloseScreen;

        // The parts built on the screens above, each of which wires its own presses.
        InitHomesteads();
        InitStorage();
        InitGroups();
        InitGroupQuests();
        InitAltar();
        InitSettlers();
        InitUpdateNotes();
        InitVoice();
        WireVoiceSettings();
        WireGameSettings();
        WireOnlineItems();
        WireBagEquip();
        WireOnlineFishing();
        WireOwnPlay();
        WireVillageWork();
    }

    /// <summary>The captain's own benches and sheets: E at a bench opens it, LEVELS' + spends a point
    /// by the one rule (and asks the server), and the mirror's figure follows a repainted look.</summary>
    private void WireOwnPlay()
    {
        _benches.OpenRequested += OpenBench;
        _levels.SpendRequested += which =>
        {
            if (!AttributeRequests.Spend(_player, which).Done) return;
            OnlineSpend(which);
        };
        _character.BenchChanged += () => { if (_character.Bench is { } bench) _scene.ForgetDesignRig(BenchRigKey(bench)); };
        // The mirror is opened only from the title, so leaving it goes back to the title.
        _character.CloseRequested += () => OpenScreen(Screen.MainMenu);
    }

    /// <summary>The village's counter and balloon: a bought piece into the bag, the talk's own
    /// SEE WHAT THEY HAVE and ASK FOR PASSAGE, the flight picked on the map, and a story map's GOT IT.</summary>
    private void WireVillageTrade()
    {
        _trade.PurchaseRequested += (item, _) => _player.GiveOrDrop(item);
        _dialogue.TradeRequested += merchant =>
        {
            if (FightRefuses()) return;
            _trade.Open(merchant);
            OpenScreen(Screen.Trade);
        };
        _dialogue.TravelRequested += pilot =>
        {
            OpenScreen(Screen.Map);
            _map.OpenForTravel(_travel.Known.Select(p => (p.X, p.Z, p.Name)), TravelKeeper.Fare, _player.Coins, pilot.Site);
            TeachTheFlight();
        };
        _map.TravelPicked += (x, z, name) =>
        {
            CloseScreen();
            if (Online) { OnlineTravel(x, z, name); return; }
            bool free = LeatherFlightFree(x, z);
            if (!free && !_travel.Pay(_player)) return;
            _flying = (x, z, name);
            _flightTime = 0;
            PlanAheadOf(x, z);
            Sfx.Play("coins", 0.7f);
            Sfx.Play("balloon_ignite", volume: GravesLookAside);
        };
        _map.LessonDone += () =>
        {
            if (_screen == Screen.Map && !_map.Picking) CloseScreen();
        };
    }

    /// <summary>The village's work: the town board's and the journal's chores (the board of the world
    /// at the press), a trainer's lessons, and a craftsman's job at his bench and its wages.</summary>
    private void WireVillageWork()
    {
        void Board(TownAsk ask, SavedTownJob job, Action offline)
        {
            if (Online) OnlineBoardSay(ask, job);
            else offline();
        }
        _townBoard.AcceptRequested += job => Board(TownAsk.Accept, job, () => _boards.Accept(job));
        _townBoard.ContributeRequested += job => Board(TownAsk.Contribute, job, () => _boards.Contribute(_player, job));
        _townBoard.TurnInRequested += job => Board(TownAsk.TurnIn, job, () => _boards.TurnIn(_player, job));
        _townBoard.AbandonRequested += job => Board(TownAsk.Abandon, job, () => _boards.Abandon(job));
        _jobs.AbandonRequested += job => Board(TownAsk.Abandon, job, () => _boards.Abandon(job));

        _dialogue.RingOf = TierOf;
        _dialogue.AskTheServer = OnlineLesson;
        _dialogue.OffersEmployment = person => TradeJobs.Hires(person.TypeId);
        _dialogue.EmploymentOffer = person => TradeJobs.TradeOf(person.TypeId) is JobTrade trade ? TradeJobs.Offer(trade) : "";
        _dialogue.EmploymentRequested += person =>
        {
            if (Online) { OnlineBeginJob(person); return; }
            if (TradeJobs.TradeOf(person.TypeId) is not JobTrade trade) return;
            _jobTrade = trade;
            StandAtBench(person);
            _jobEmployer = person;
            _player.HeldTool = TradeJobs.ToolOf(trade);
            BenchArm.Ready(_player.Animation, trade);
            _jobBench.Open(person.Name, trade, TradeJobs.Pool(_items, _assetDatabase, trade, TierOf(person)), Random.Shared.Next());
            OpenScreen(Screen.JobBench);
        };
        WireOnlineJobBench();
        // Leaving the job (Escape, THAT WILL DO) leaves the bench and, online, tells the server.
        _jobBench.CloseRequested += () => { LeaveBench(); OnlineLeaveJob(); CloseScreen(); };
        _jobBench.Paid += (coins, reputation) =>
        {
            _player.GiveCoins(coins);
            if (_jobEmployer is { } employer) _boards.OnJobDone(employer.Site.X, employer.Site.Z, employer.Village, reputation);
        };
    }

    /// <summary>Where a new world stands its captain: the spawn the command line asked for, or the
    /// one the world finds.</summary>
    private Vector3 FindSpawn(VoxelWorld world) => SpawnPoint(world, _spawnOverride);

    /// <summary>The window's first keyboard and mouse, handed to whichever harness asked for them
    /// (the story bot, the footage run, the pilots) before the game's own handlers hear them.</summary>
    private void TakeTheInput()
    {
        _input = _window.CreateInput();
        _keyboard = _input.Keyboards[0];
        _mouse = _input.Mice[0];
        (_keyboard, _mouse) = Belnozo.Core.StoryBot.BotDevices.Wrap(_keyboard, _mouse);
        if (FootageOn) (_keyboard, _mouse) = WrapForFootage(_keyboard, _mouse);
        if (GravesPilot) (_keyboard, _mouse) = WrapForTheGravesPilot(_keyboard, _mouse);
        if (MayorPilotOn) (_keyboard, _mouse) = WrapForTheMayorPilot(_keyboard, _mouse);
        if (WorldBossPilot is not null) (_keyboard, _mouse) = WrapForTheWorldBossPilot(_keyboard, _mouse);
        if (StoragePilotOn) (_keyboard, _mouse) = WrapForTheStoragePilot(_keyboard, _mouse);
        if (HomesPilotOn) _keyboard = WrapForTheHomesPilot(_keyboard);
        HearInput();
    }

    /// <summary>The window was closed while the game was still booting: the boot stops where it
    /// is, and the game is put away instead of started.</summary>
    private sealed class BootAbandoned : Exception
    {
    }

    /// <summary>A line on the load bar, then a frame to show it.</summary>
    private void Booting(LaunchProgress.Step step)
    {
        Console.WriteLine($"Launch: {step} at {_launch.Seconds:F2} s.");
        _launch.Begin(step);
        PresentLaunch();
    }

    /// <summary>Block until a background job lands, showing the bar still running while it is
    /// waited on (<see cref="LaunchProgress.Waiting"/>).</summary>
    private void BootWait(Func<bool> ready, string line)
    {
        while (!ready())
        {
            var frameStarted = Stopwatch.GetTimestamp();
            _launch.Waiting(line);
            PresentLaunch();
            var spentMilliseconds = Stopwatch.GetElapsedTime(frameStarted).TotalMilliseconds;
            // Caps the waiting loop at one frame per LaunchFrameMs: a frame that took 5 ms against
            // a 16 ms budget sleeps about 11 ms. A frame already over budget does not sleep at
            // all.
            if (spentMilliseconds < LaunchFrameMs) Thread.Sleep((int)(LaunchFrameMs - spentMilliseconds));
        }
    }

    /// <summary>One on-screen frame of the load bar, while the window has a drawable size, then
    /// the pending window events. Raises the window once something has been drawn, and ends the
    /// boot when the window is closing.</summary>
    private void PresentLaunch()
    {
        var fbSize = _window.FramebufferSize;
        // A minimised window has a zero-sized framebuffer; drawing is skipped then, but events are
        // still pumped so a close is still noticed.
        if (fbSize.X > 0 && fbSize.Y > 0)
        {
            DrawLaunch(fbSize);
            // The window is created hidden and raised here only after the first loading frame has
            // been drawn, so it never shows empty.
            if (!_window.IsVisible)
            {
                if (BackgroundWindow.On) BackgroundWindow.Show(_window);
                else _window.IsVisible = true;
                DrawLaunch(fbSize); // frame 1 is already committed; put real content on it too
            }
        }

        _window.DoEvents();
        // Throwing is how a close reaches out of Boot from deep inside any Booting or BootWait
        // call.
        if (_window.IsClosing) throw new BootAbandoned();
    }

    private void DrawLaunch(Vector2D<int> size)
    {
        _gl.Viewport(size);
        var plate = MainMenu.PlateWith(1f);
        _gl.ClearColor(plate.X, plate.Y, plate.Z, 1f);
        _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        float uiScale = UiScaleFor(size);
        // The page is laid out in UI units: a 1920-wide framebuffer at scale 1.5 gives 1280 units.
        // Math.Max keeps both sides at least 1 when the scale exceeds the size.
        int screenW = Math.Max(1, (int)(size.X / uiScale));
        int screenH = Math.Max(1, (int)(size.Y / uiScale));
        _ui.Begin(screenW, screenH);
        LoadingScreen.Draw(_widgets, screenW, screenH, "LOADING", "BELNOZO",
            _launch.Line, _launch.Done, 1f, _launch.Seconds);
        _ui.End();
        _window.GLContext?.SwapBuffers();
    }

    /// <summary>The furnace standing at a place, if one has been built there.</summary>
    private Belnozo.Items.Furnace? FurnaceStandingAt(Vector3 position) =>
        _player.Furnaces.TryGetValue(MillPlace(position), out var furnace) ? furnace : null;

    /// <summary>The furnace's own little effects writer - one per block a furnace stands on,
    /// made the first time it is asked for.</summary>
    private FurnaceEffects EffectsAt(Vector3 position)
    {
        var key = ((int)MathF.Floor(position.X), (int)MathF.Floor(position.Y), (int)MathF.Floor(position.Z));
        // Keyed by the whole block the furnace stands on, so small float differences in the same
        // position still reach the same writer and its state lasts from frame to frame.
        return _furnaceEffects.TryGetValue(key, out var effects) ? effects : _furnaceEffects[key] = new FurnaceEffects();
    }

    /// <summary>Flames, and the glow they warm the ground with, for the lit furnaces near the
    /// camera, queued into <see cref="SceneRenderer.ExtraFlames"/> and the scene's extra glows.</summary>
    private void QueueFurnaceFires()
    {
        // No flames during the intro or before a scene exists; the smoke and sound passes check
        // their own conditions.
        if (_scene is null || _intro is not null) return;
        var camera = _camera.Position;
        // Two sines at different rates make an irregular flicker around DazeMuffleShare, moving by
        // at most 0.15 either way; it scales only the glow's alpha.
        var glow = DazeMuffleShare + (0.15f * MathF.Sin(_elapsed * 8.1f) * MathF.Sin(_elapsed * 3.1f + 0.6f));
        foreach (var (asset, at, _, rng) in VisibleProps())
        {
            if (!string.Equals(asset, FurnaceAsset, StringComparison.OrdinalIgnoreCase)) continue;
            // Flames are culled by distance from the camera, while smoke and sound use distance
            // from the player; both cut off at 40 blocks, compared squared to avoid a square root.
            if (Vector3.DistanceSquared(at, camera) > 40 * 40) continue;
            // A prop with no furnace record, or one that is not burning, gets no flame.
            if (FurnaceStandingAt(at) is not { Burning: true }) continue;
            _scene.ExtraFlames.Add((RangePoint(at, rng, FurnaceFlameRoot), HowlSpinSeconds, 8));
            _scene.ExtraGlows.Add((RangePoint(at, rng, FurnaceGlowAt), 1.2f,
                new Vector4(1.00f, 0.52f, 0.18f, 0.34f * glow)));
        }
    }

    /// <summary>A furnace's chimney makes steam - pale puffs rising from it, as many as this
    /// furnace's own writer asks for this frame (<see cref="FurnaceEffects.Puffs"/>).</summary>
    private void TickFurnaceSmoke(float dt)
    {
        float R() => (float)_furnaceRandom.NextDouble();
        if (_intro is not null) return;
        var player = _player.Position;
        foreach (var (asset, at, _, rng) in VisibleProps())
        {
            if (!string.Equals(asset, FurnaceAsset, StringComparison.OrdinalIgnoreCase)) continue;
            if (Vector3.DistanceSquared(at, player) > 40 * 40) continue; // too far to notice
            var furnace = FurnaceStandingAt(at);
            // Puffs is asked even for an unlit furnace or one with no record (null), so its writer
            // can keep its own state up to date.
            var puffs = EffectsAt(at).Puffs(furnace, dt, _furnaceRandom);
            for (var i = 0; i < puffs; i++)
            {
                var origin = RangePoint(at, rng, FurnaceChimneyAt) + new Vector3(R() - 0.5f, 0, R() - 0.5f) * WorldScale.ToVoxels(0.25f);
                var outward = new Vector3(WorldScale.ToVoxels(0.22f + (R() * SharkDiveShare)),
                    WorldScale.ToVoxels(0.8f + (R() * HowlNoseUp)), WorldScale.ToVoxels(0.05f * (R() - 0.5f)));
                _entities.SpawnPlumePuff(origin, outward, WorldScale.ToVoxels(0.16f + (R() * 0.1f)), 0.55f, WorldBossRideBoom + (R() * 1f),
                    new Vector3(0.34f, 0.33f, 0.32f) * (0.8f + (R() * 0.35f)), 0.0f);
            }
        }
        // Once the writer table grows past YardHalf entries it is wiped whole rather than pruned;
        // writers for furnaces still in view are made again on the next call, losing any state
        // they held.
        if (_furnaceEffects.Count > YardHalf) _furnaceEffects.Clear();
    }

    /// <summary>The light and finish sounds for the furnaces within earshot, each where that
    /// furnace stands, and the smelt work loop at whichever burning one is closest (only one
    /// plays at once).</summary>
    private void FurnaceAtWork(float dt)
    {
        Vector3? nearestBurning = null;
        // The search starts at the 40-block hearing limit, so the work loop only picks a burning
        // furnace inside earshot.
        var nearest = 40f * 40f;
        var origin = _player.Position;
        foreach (var (asset, at, _, _) in VisibleProps())
        {
            if (!string.Equals(asset, FurnaceAsset, StringComparison.OrdinalIgnoreCase)) continue;
            var distanceSquared = Vector3.DistanceSquared(at, origin);
            if (distanceSquared > 40f * 40f) continue;
            var furnace = FurnaceStandingAt(at);
            // Listen is asked for every furnace in earshot, lit or not, so the light and finish
            // cues can fire even on the frame a furnace goes out.
            var heard = EffectsAt(at).Listen(furnace);
            if (heard == FurnaceEffects.Heard.Light)
                Sfx.PlayAt("furnace_light", at + new Vector3(0, 1, 0), 0.8f, 1.0f);
            else if (heard == FurnaceEffects.Heard.Done)
                Sfx.PlayAt("furnace_done", at + new Vector3(0, 1, 0), GravesLookAside, 1.0f);
            // Equal distances keep the later furnace, since only strictly farther ones are
            // skipped.
            if (furnace is not { Burning: true } || distanceSquared > nearest) continue;
            nearest = distanceSquared;
            nearestBurning = at;
        }

        // Only the single nearest burning furnace plays the loop; with none in range it is
        // stopped, so it never keeps playing after the player walks away.
        if (nearestBurning is { } place)
            Sfx.Loop(FurnaceLoop, FurnaceLoop, place + new Vector3(0, 1.2f, 0), 0.6f, 1.0f);
        else
            Sfx.StopLoop(FurnaceLoop);
    }

    /// <summary>The windmills at work within earshot: the places of those turning are kept for
    /// the frame, and the nearest turning one creaks.</summary>
    private void MillsAtWork(float dt)
    {
        _millsTurning.Clear();
        var origin = _player.Position;
        Vector3? nearest = null;
        var best = 40f * 40f;
        foreach (var kind in new[] { BenchKind.Mill, BenchKind.SmallMill })
        {
            if (_benches.Nearest(kind, origin) is not { } at) continue;
            if (!_player.Mills.TryGetValue(MillPlace(at), out var mill) || !mill.Turning) continue;
            _millsTurning.Add(at);
            var distanceSquared = Vector3.DistanceSquared(at, origin);
            if (distanceSquared > best) continue;
            best = distanceSquared;
            nearest = at;
        }
        if (nearest is { } place)
            Sfx.Loop(MillLoop, MillLoop, place + new Vector3(0, 2f, 0), 0.45f, 1.0f);
        else
            Sfx.StopLoop(MillLoop);
    }

    /// <summary>The scale this game draws its screen pages at, for a framebuffer size.</summary>
    private float UiScaleFor(Vector2D<int> framebuffer) => WindowMode.UiScale(framebuffer.X, framebuffer.Y);

    /// <summary>The keys: each goes first to whatever box has its own keys, then past the question
    /// guard to the open screen, and only then to the world.</summary>
    private void OnKeyDown(IKeyboard keyboard, Key key, int _)
    {
        // Until Boot has built the screens, a key (or the mouse) has nowhere to go.
        if (Probe is not null || _booting) return;
        if (OnlineLost) return;

        // Any key ends the maker's card.
        if (NotingMaker) { _note = 0f; return; }
        // A key during the splash skips it, as a click does.
        if (Splashing) { _splash = 0f; _vistaSettled = true; return; }
        bool ctrl = keyboard.IsKeyPressed(Key.ControlLeft) || keyboard.IsKeyPressed(Key.ControlRight);
        bool shift = keyboard.IsKeyPressed(Key.ShiftLeft) || keyboard.IsKeyPressed(Key.ShiftRight);
        if (OfficialKey(key)) return;
        if (ChatKeyDown(key, keyboard)) return;

        // The boxes with their own keys come before the guard.
        if (_report.IsOpen)
        {
            // Its own Escape steps back out of the review first, as its BACK  ESC says.
            _report.OnKeyDown(key);
            if (!_report.IsOpen) SetMouseCaptured(true);   // closed back to the world
            return;
        }
        if (_amount.IsOpen)
        {
            if (key == Key.Escape) _amount.Close();
            return;
        }
        if (_salvage.IsOpen)
        {
            if (key == Key.Escape) _salvage.Close();
            return;
        }
        if (Question.KeyDown(key)) return;

        if (WindowMode.TogglesFullscreen(key, TypingNow)) { ToggleFullscreen(); return; }
        if (TakeTalkKey(key)) return;
        if (TrailerKey(key)) return;
        if (key is Key.Y or Key.N && AnswerInviteKey(key)) return;
        if (key is Key.Y or Key.N && AnswerQuestInviteKey(key)) return;
        if (AnswerDesignKey(key)) return;
        if (AnswerDungeonKey(key)) return;
        if (WorldBossKey(key)) return;
        // F12 takes a screenshot; Ctrl+F12 starts and stops a film, of the scenery alone with Shift.
        if (key == Key.F12 && ctrl) { ToggleRecording(scenery: shift); return; }
        if (key == Key.F12) { RequestScreenshot(); return; }

        // A screen that takes typing has every key.
        switch (_screen)
        {
            case Screen.Portal when _portal.IsOpen:
                _portal.OnKeyDown(key);
                return;
            case Screen.BuildingForge:
                _buildingForge.OnKeyDown(key, ctrl);
                return;
            case Screen.Homestead:
                _homestead.OnKeyDown(key, ctrl, shift);
                return;
            case Screen.PoiForge:
                _poiForge.OnKeyDown(key, ctrl);
                if (key == Key.Escape && !_poiForge.IsTyping) LeaveForge();
                return;
            case Screen.QuestForge when _questForge.IsTyping:
                _questForge.OnKeyDown(key);
                return;
            case Screen.MainMenu when _mainMenu is { OnlineShowing: true } menu:
                menu.OnlineKeyDown(key, shift, ctrl, ctrl && key == Key.V ? ClipboardText(keyboard) : null);
                return;
            case Screen.Storage:
                if (_storageScreen.IsTyping) _storageScreen.OnKeyDown(key);
                else if (key == Key.Escape) CloseScreen();
                return;
            // The benches whose help lines name their own keys (R turns, Ctrl-Z undoes, the arrows
            // shift, Escape backs out a level) have them too.
            case Screen.Settlements:
                _settlementForge.OnKeyDown(key, ctrl);
                return;
            case Screen.Mayor:
                _mayorForge.OnKeyDown(key, ctrl);
                return;
            case Screen.MobForge:
                _mobForge.OnKeyDown(key, ctrl);
                return;
            case Screen.AssetForge:
                _assetForge.OnKeyDown(key, ctrl);
                return;
            case Screen.DungeonForge when key != Key.Escape || _dungeonForge.IsTyping:
                _dungeonForge.OnKeyDown(key, ctrl);
                return;
            case Screen.Vehicles:
                _vehicleForge.OnKeyDown(key, ctrl);
                return;
            case Screen.BiomeForge:
                // Its CLOSE  G.
                if (key == Key.G) LeaveForge();
                else _biomeForge.OnKeyDown(key);
                return;
            case Screen.JobBench:
                _jobBench.OnKeyDown(key);
                return;
            case Screen.Character when key == Key.Escape:
                _character.OnKeyDown(key);
                return;
        }
        if (TypingNow)
        {
            switch (_screen)
            {
                case Screen.Forge: _forge.OnKeyDown(key); return;
                case Screen.ArmourForge: _armourForge.OnKeyDown(key); return;
            }
            return;
        }

        // Enter on the title is the update banner's accept, once the online screen has had its keys.
        if (_screen == Screen.MainMenu && _mainMenu is not null)
        {
            bool enterCounts = key is Key.Enter or Key.KeypadEnter && _mainMenu.Updater.EnterPressed();
            if (enterCounts) _mainMenu.AcceptUpdate();
        }

        // The bag held open for a lesson keeps its tabs shut.
        if (BagLessonHolds && key is Key.Tab or Key.M or Key.L or Key.K or Key.J) return;
        if (_screen == Screen.None && WrenTalking && key is Key.E or Key.Space or Key.Enter or Key.KeypadEnter)
        {
            WrenPress();
            return;
        }
        // A scene's words take the same keys: E or 1/2 pick outright, the arrows move the pick.
        if (_screen == Screen.None && _cutscene is { Listening: true, Talk: { } said })
        {
            if (key is Key.E or Key.Space or Key.Enter or Key.KeypadEnter) { _cutscene.Press(); return; }
            if (key is Key.Number1 or Key.Number2 && said.Choosing) { said.Choose(key - Key.Number1); return; }
            if (key is Key.Up or Key.Down or Key.Left or Key.Right) { said.Shift(key is Key.Up or Key.Left ? -1 : 1); return; }
        }
        if (_screen == Screen.None && FishingKey(key)) return;

        switch (key)
        {
            case Key.Escape:
                if (_screen == Screen.MainMenu)
                {
                    _mainMenu?.BackOut();
                    return;
                }
                if (_screen is Screen.Loading or Screen.Intro) return;
                // On the settings page or a confirm, Escape goes back to the pause menu.
                if (_screen == Screen.Pause && _pause.BackOut()) return;
                if (_screen == Screen.None)
                {
                    if (DeclineDesignInvitation()) break;
                    if (StoryHoldsControls) return;
                    OpenScreen(Screen.Pause);
                    SetMouseCaptured(false);
                    return;
                }
                if (TabOf(_screen).HasValue) LeaveForge();
                else if (!BagLessonHolds) CloseScreen();
                return;
            case Key.Tab:
                // The pause menu's footer: ESC BACK  TAB INVENTORY  O SOCIAL  G PORTAL, as its rows.
                if (_screen != Screen.Pause) TogglePlayerTab(Screen.Inventory);
                else if (!StoryHoldsControls) OpenScreen(Screen.Inventory);
                return;
            case Key.M:
                TogglePlayerTab(Screen.Map);
                return;
            case Key.J:
                TogglePlayerTab(Screen.Journal);
                return;
            case Key.K:
                TogglePlayerTab(Screen.Skills);
                return;
            case Key.L:
                TogglePlayerTab(Screen.Levels);
                return;
            case Key.O:
                if (_screen == Screen.Pause) OpenSocialFromMenu();
                else ToggleSocial();
                return;
            case Key.G when _screen is Screen.None or Screen.Pause && Edition.GamemakerTools && !StoryHoldsControls:
                // A demo leaves the Portal and its key out.
                OpenScreen(Screen.Portal);
                return;
            case Key.F4 when _screen is Screen.None or Screen.Pause && _worldStarted:
                // The pause menu's REPORT THIS SPOT row.
                CloseScreen();
                _report.Open(_player.Position, _camera.Forward);
                SetMouseCaptured(false);
                return;
        }

        // What follows acts in the world, with no screen open and the hands free.
        if (_screen != Screen.None || !_player.IsAlive || StoryHoldsControls) return;
        if (key >= Key.Number1 && key <= Key.Number6)
        {
            _player.UseHotbarSlot(key - Key.Number1);
            return;
        }
        switch (key)
        {
            case Key.E:
                Interact();
                return;
            case Key.R:
                if (PoleInHand) CycleBait();
                else _entities.TryReload(_player);
                return;
            case Key.F:
                // The abilities worn on F and Q.
                _entities.TryCast(_player, _player.SkillF);
                return;
            case Key.Q:
                _entities.TryCast(_player, _player.SkillQ);
                return;
            case Key.H or Key.B:
                // H, and the Mount slot's own  (B).
                SummonMount();
                return;
            case Key.T:
                if (_sightedVillager is { } tradeWith && tradeWith.Trades && !FightRefuses())
                {
                    _trade.Open(tradeWith);
                    OpenScreen(Screen.Trade);
                }
                return;
            case Key.Enter or Key.KeypadEnter:
                if (Online) _chat.Open();
                return;
        }
    }

    /// <summary>E at what the eye is on, in the order the HUD's prompts offer it: a person first, a
    /// chest or a spear, a door, then a bench, the mayor's pieces, a cast from a boat, the ride, what can be
    /// gathered, the flax, a bed, a deed or a board, a place's chest or door, a dungeon's door, and
    /// last a cast with the pole over water.</summary>
    private void Interact()
    {
        // The story's own E comes before any other, as its prompt does.
        if (StoryUse() is { } storyUse)
        {
            storyUse.Use();
        }
        else if (_sightedVillager is { } talkTo)
        {
            _dialogue.Open(talkTo, _player);
            OpenScreen(Screen.Dialogue);
        }
        else if (_sightedSettler is { } settler) TalkToSettler(settler);
        else if (_screen == Screen.None && NearestStorageChest() is { } chest) OpenStorageChest(chest);
        else if (_entities.SpearInReach(_player.Position) is { } spear) _entities.RetrieveSpear(_player, spear);
        else if (OpenWreckChest()) { }
        else if (LootGrave()) { }
        else if (_sightedDoor is not null) ToggleSightedDoor();
        else if (_farm is not null && _farm.Interact(_player, DoorEye, _camera.Forward)) { }
        else if (_benches.Interact(_player)) { }
        else if (StandForMayor()) { }
        else if (MayorDeskPress()) { }
        else if (CollectTheMayorsChest()) { }
        else if (ReadWallMap()) { }
        else if (ReadBookPost()) { }
        else if (TakeRelic()) { }
        else if (_vehicles.Riding is { Kind: Rendering.VehicleKind.Boat } && TryCast()) { }
        else if (Online ? OnlineVehicleInteract() : _vehicles.Interact(_player, aground: _player.OnGround, world: _world)) { }
        else if (Online ? OnlineGatherPress() : _resources.Gather(_player, DoorEye, _camera.Forward)) { }
        else if (Online ? OnlineFlaxPress() : _wildFlax.Interact(_player)) { }
        else if (NapUse()) { }
        else if (_homes.Interact(_player)) { }
        else if (OpenReachableTownBoard()) { }
        else if (!Online && _pois.Interact(_player)) { }
        else if (Online && OnlinePoiPress()) { }
        else if (Online ? OnlineDungeonPress() : _dungeons.Interact(_player)) { }
        else if (TryCast()) { }
    }

    /// <summary>A tab of the player's bar opens from the world or another tab, and closes itself.</summary>
    private void TogglePlayerTab(Screen tab)
    {
        if (_screen == tab) { CloseScreen(); return; }
        if (_screen == Screen.None || IsPlayerTab(_screen)) OpenScreen(tab);
    }

    private void OnKeyChar(IKeyboard keyboard, char c)
    {
        if (Probe is not null || _booting) return;
        // The boxes that take typing come before the guard, as their keys do.
        if (OfficialCharacter(c)) return;
        if (ChatOpen) { _chat.OnCharacter(c); return; }
        if (_report.IsOpen) { _report.OnCharacter(c); return; }
        if (Question.Typed()) return;
        switch (_screen)
        {
            case Screen.BuildingForge: _buildingForge.OnCharacter(c); break;
            case Screen.Homestead: _homestead.OnCharacter(c); break;
            case Screen.Settlements: _settlementForge.OnCharacter(c); break;
            case Screen.Mayor: _mayorForge.OnCharacter(c); break;
            case Screen.Forge: _forge.OnCharacter(c); break;
            case Screen.ArmourForge: _armourForge.OnCharacter(c); break;
            case Screen.MobForge: _mobForge.OnCharacter(c); break;
            case Screen.AssetForge: _assetForge.OnCharacter(c); break;
            case Screen.DungeonForge: _dungeonForge.OnCharacter(c); break;
            case Screen.PoiForge: _poiForge.OnCharacter(c); break;
            case Screen.Portal: _portal.OnCharacter(c); break;
            case Screen.QuestForge: _questForge.OnCharacter(c); break;
            case Screen.Storage: _storageScreen.OnCharacter(c); break;
            case Screen.MainMenu when _mainMenu is not null: _mainMenu.OnlineCharacter(c); break;
        }
    }

    private void OnMouseUp(IMouse mouse, MouseButton button)
    {
        if (Probe is not null || _booting) return;
        // Letting go always drops the guard, even when a box swallows the release.
        _player?.HoldBlock(false);
        if (Question.Release(button)) return;
        if (button == MouseButton.Left && OfficialRelease()) return;
        Vector2 ui = ToUiSpace(mouse.Position);
        if (button == MouseButton.Right)
        {
            if (_screen == Screen.Map) _map.OnPointerRightUp(ui);
            if (_screen == Screen.BuildingForge) _buildingForge.OnPointerRightUp(ui);
            return;
        }
        if (button != MouseButton.Left) return;
        switch (_screen)
        {
            case Screen.Portal: _portal.OnRelease(ui); break;
            case Screen.BuildingForge: _buildingForge.OnPointerUp(ui); break;
            case Screen.Homestead: _homestead.OnPointerUp(ui); break;
            case Screen.Forge: _forge.OnPointerUp(ui); break;
            case Screen.ArmourForge: _armourForge.OnPointerUp(ui); break;
            case Screen.AssetForge: _assetForge.OnPointerUp(ui); break;
            case Screen.BiomeForge: _biomeForge.OnPointerUp(ui); break;
            case Screen.MobForge: _mobForge.OnPointerUp(ui); break;
            case Screen.DungeonForge: _dungeonForge.OnPointerUp(ui); break;
            case Screen.PoiForge: _poiForge.OnPointerUp(ui); break;
            case Screen.Settlements: _settlementForge.OnPointerUp(ui); break;
            case Screen.Mayor: _mayorForge.OnPointerUp(ui); break;
            case Screen.Vehicles: _vehicleForge.OnPointerUp(ui); break;
            case Screen.JobBench: _jobBench.OnPointerUp(ui); break;
            case Screen.Character:
            {
                var framebuffer = _window.FramebufferSize;
                float scale = UiScaleFor(framebuffer);
                _character.OnPointerUp(ui, (int)(framebuffer.X / scale), (int)(framebuffer.Y / scale));
                break;
            }
            case Screen.Inventory: _inventory.OnPointerUp(ui, _player); break;
            case Screen.Oven: _ovenScreen.OnPointerUp(ui, _player); break;
            case Screen.Mill: _millScreen.OnPointerUp(ui, _player); break;
            case Screen.Trade: _trade.OnPointerUp(); break;
            case Screen.Map: _map.OnPointerUp(ui); break;
            case Screen.MainMenu when _mainMenu is not null: _mainMenu.OnlinePointerUp(); break;
        }
    }

    // The stuck lever on the pause screen. Lifts the player to a free spot above whatever they're standing in (or on
    // top of), so someone clipped into their door, into a tree, or under the town can get back to open ground in
    // one click.
    private void Unstick()
    {
        if (Online) { OnlineUnstick(); return; }
        // The cooldown, the story lock and an unstarted world each swallow the click silently.
        // Only a failed search for a spot is reported.
        if (!_worldStarted || _elapsed < _unstuckReadyAt || StoryHoldsControls) return;
        _vehicles.Eject(_player);                     // never strand a machine where the player is about to stand
        // The player is ejected before the search, so the spot is found for the player's own body
        // and not for the machine.
        if (Unstuck.SpotFor(_world, _player.Position, Player.Width, Player.Height) is not { } spot) { _pause.NoteUnstuckFailed(); return; }

        _player.TeleportTo(spot);
        _dungeons.SettleIfLeft(_player);                     // leaving a dungeon this way ends that visit
        // The lift can't be used again for ten seconds of game time.
        _unstuckReadyAt = _elapsed + 10f;                    // no second lift for the same click
        CloseScreen();
        Told("UNSTUCK");
    }

    private SaveData CaptureCurrentGame(string name)
    {
        long? fight = FightMarkForSave();
        SaveData data = SaveSystem.Capture(_player, _camera.Yaw, _camera.Pitch, _seed, UiScaleFor(_window.FramebufferSize), name,
            _entities.DropsToSave(_player, fight).Select(d => (d.Item, d.Position)), _entities.SpearsToSave(_player, fight), _viewChunks);
        // The changed blocks, cleaned of what the dungeons, the weather and the villagers' doors put there for now.
        foreach (var ((x, y, z), block) in _dungeons.CleanForSave(_weather.CleanForSave(NpcDoorsClean(OnlineEdits.Saved(Online, _world.Overrides.All)))))
        {
            data.Blocks.Add(new SavedBlock { X = x, Y = y, Z = z, Block = block });
        }
        _dungeons.CaptureTo(data.Dungeons);
        _pois.CaptureTo(data.Pois);
        _homes.CaptureTo(data.Homes, data.HomesBought);
        data.Vault = _vault.Capture();
        data.Chests = _chests.Capture();
        CaptureDeath(data);
        CaptureMillBeat(data);
        CaptureMapMarker(data);
        _travel.CaptureTo(data.Travel);
        _explored.CaptureTo(data.Explored);
        _posts.CaptureTo(data.Posts);
        _relics.CaptureTo(data.Relics);
        data.Learned = _tutorials.Save();                       // what's been learned, so the tips have a memory
        _resources.CaptureTo(data.Resources);
        _farm.CaptureTo(data.Crops);                            // what's growing in the yard
        _vehicles.CaptureTo(data.Vehicles);                // so a machine stays where it was left
        // Played time comes back through the town boards' capture, so it has to be copied out
        // straight after.
        _boards.CaptureTo(data.TownBoards, data.TownJobs, out double played);  // what's waiting in each town, and how long this character has played
        data.PlayedSeconds = played;
        CaptureHomesteads(data);
        _mayors.CaptureTo(data.VillageTowns, data.MayorHoldings);             // every town's mayor, and the land held of them
        // The merchant clock comes back the same way, as an out value.
        _trade.Counters.CaptureTo(data.Merchants, out float clock);
        data.MerchantClock = clock;
        _achievements.CaptureTo(data.Achievements, data.AchievementCounts, data.BossesFelled);  // every badge kept, and the climb behind the next one
        CaptureQuests(data);                                                  // the work taken on, and where the milestones had got to
        CaptureUpdateNotes(data);                                             // what the update-notes screen has said, never twice
        return data;
    }
}
