/*
 * Nested helper types for Game. Most are mutable state holders with public fields and almost no
 * logic: nap, ripple, footage scene, intro session, lesson hold, mining run, flyer and world boss
 * run. Two host classes adapt Game to IHomesteadHost by forwarding to its private player, world,
 * homestead keeper, chests and asset database. SpSounds is a sound sink that plays nothing and
 * instead records each sound name against a clock. Fields marked required must be set in an object
 * initializer, and fields without initializers start at zero, false or null.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Belnozo.World.Lod;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private sealed partial class GameAim : ICombatAim
    {
        /// <summary>
        /// The player argument is not used; the meal goes straight to azsc.EatFrom.
        /// </summary>
        public void Eat(Player player, ItemDefinition meal)
        {
            azsc.EatFrom(meal);
        }
    }

    /// <summary>
    /// Bed, Stand and Perch are required, so any new NapRun must set all three in its initializer.
    /// Every other field starts at zero or false, except the two durations LieSeconds and
    /// GetUpSeconds.
    /// </summary>
    private sealed class NapRun
    {
        public required (Vector3, int) Bed;

        public float LieSeconds = 2f;

        public required Vector3 Stand;

        public required Vector3 Perch;

        public float Clock;
        public float Health;

        public bool SpawnSet;

        public float GetUpSeconds = 2.8f;

        public bool GettingUp;
    }

    /// <summary>A ripple still moving through the grass, or across the water.</summary>
    private sealed class Ripple
    {
        /// <summary>
        /// None of the fields has an initializer, so a new ripple has zero Life, Reach and Strength
        /// until they are set.
        /// </summary>
        public Vector3 At;
        public float Age;
        public float Life;
        public float Reach;
        public float Strength;
    }

    private sealed class FootageScene
    {
        public float YawOffset;
        public bool Pin;
        public bool ShowVitals;
        /// <summary>
        /// Each is nullable and must be checked before it is invoked, unlike Stage below.
        /// </summary>
        public Action<float>? Each;
        public float Seconds = 6f;
        public bool KeepVitals = true;
        public float BoomMetres = 6f;
        public float Pitch = -0.26f;
        public float Fov = 70f;
        /// <summary>
        /// Stage defaults to an empty lambda, so it can always be invoked without a null check.
        /// </summary>
        public Action Stage = () => { };
        /// <summary>
        /// Beats has no setter but the list is mutable, so beats are added to it, including through
        /// a collection initializer, rather than replaced. Nothing here sorts them by At.
        /// </summary>
        public List<(float At, Action Act)> Beats { get; } = new();
    }

    /// <summary>
    /// The singleplayer host reports account 0, an empty owner name and ClaimMode.Single. Online
    /// still mirrors game.Online instead of being fixed.
    /// </summary>
    private sealed class HomesteadHost(Game game) : IHomesteadHost
    {
        public bool Online => game.Online;

        public long Account => 0;

        public string OwnerName => "";

        public Player Player => game._player;
        public Vector3 Feet => game._player.Position;

        public float ReachSlack => 0f;

        public HomesteadKeeper Keeper => game._homesteads;

        public TerrainGenerator Generator => game._world.Generator;

        public HomesteadRules Rules => HomesteadBook.Current;

        public ClaimMode Mode => ClaimMode.Single;

        /// <summary>
        /// This is recomputed on every read as whole seconds since the Unix epoch, so two reads can
        /// differ.
        /// </summary>
        public long NowUtc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public ClaimFacts Facts => game.HomesteadFactsNow();

        public IReadOnlyList<Obstacle> ObstaclesIn(RectI rect) => game.ObstaclesIn(rect);

        /// <summary>
        /// The name falls back in three steps: the asset database entry, then
        /// BuildingDesign.ResolveAsset, then the id itself. An id that neither source knows, such
        /// as "x", comes back as "x".
        /// </summary>
        public string AssetName(string assetId) => game._assetDatabase.Find(assetId)?.Name ?? BuildingDesign.ResolveAsset(assetId)?.Name ?? assetId;

        public HomesteadOwed Owed => game._homesteads.Owed;
        public bool SetOwed(HomesteadOwed owed) => game._homesteads.SetOwed(owed);

        public bool NoteHeld(int held) => game._homesteads.NoteHeld(held);

        public ChestStore Chests => game._chests;

        /// <summary>
        /// Lifted chest ids are handed to game.ReleaseChests, tying homestead changes to Game's
        /// chest bookkeeping.
        /// </summary>
        public void ChestsLifted(IReadOnlyList<string> ids) => game.ReleaseChests(ids);
    }

    /// <summary>
    /// Each positional parameter is redeclared as an init property seeded from that parameter, so
    /// `with` expressions and deconstruction work as for any positional record struct.
    /// </summary>
    private readonly record struct Footprint(Vector3 Corner, Vector3 AlongX, float LengthX,
        Vector3 AlongZ, float LengthZ, float Top, Vector3 Middle, float Reach)
    {
        public Vector3 Corner { get; init; } = Corner;
        public Vector3 AlongX { get; init; } = AlongX;
        public float LengthX { get; init; } = LengthX;
        public Vector3 AlongZ { get; init; } = AlongZ;
        public float LengthZ { get; init; } = LengthZ;
        public float Top { get; init; } = Top;
        public Vector3 Middle { get; init; } = Middle;
        public float Reach { get; init; } = Reach;
    }

    private sealed class IntroSession
    {
        /// <summary>
        /// Seed and Timeline are readonly and set only by the constructor. Everything else is
        /// mutable session state.
        /// </summary>
        public readonly int Seed;
        public readonly IntroTimeline Timeline;
        public IntroPart Part;
        public IntroMoment Moment;

        public readonly SongFollower Song = new();

        public readonly SongFollower Run = new();
        public readonly SongFollower After = new();
        public float RunSongStart;
        public bool Scored;
        public Task<TerrainGenerator>? Ocean;
        public bool OceanUp;
        public Vector3 Origin;
        public Vector3 Heading;
        public Vector3 Right;
        public float HeadingYaw;
        public Vehicle? Boat;
        public GauntletCourse Course;
        public Gauntlet Gauntlet;
        public float Along;
        public float Across;
        public float BoatSpeed;
        public float Dying;
        public float Reviving;
        public int Deaths;
        public float Jolt;
        public float Flash;
        public float ChaseAcross;
        public float CloseCall;
        /// <summary>
        /// A HashSet, so noting the same int twice has no effect.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<int> Passed = new();
        public float SpeedKick;
        public bool WindHeard;

        public VoxelWorld? RealWorld;

        public LodField? RealLod;
        public LodRenderer? RealRenderer;
        public Task<LandfallSite>? Landing;
        public LandfallSite? Site;
        public bool SiteFailed;
        public Belnozo.Core.Intro.StoryWorldRecord? Given;
        public IReadOnlyList<Belnozo.World.Homesteads.HomesteadRecord>? ToldHomesteads;
        public StoryFarm? Farm;
        public SavedStoryTown? Town;
        public StoryMillsLaid? Mills;
        public SavedStorySite? Camp;

        /// <summary>
        /// Shortcut to the timeline's config, so it follows whatever Timeline holds.
        /// </summary>
        public IntroConfig Config => Timeline.Config;

        public float RealSeconds;

        public bool Swapped;

        public bool Held;

        public bool Cleared;

        public TitleWord Word;
        public Vector3 Funnel;
        public bool FunnelUp;
        public float FunnelSpin = 1f;
        public bool Gripped;
        public Vector3 GrabFrom;
        public Wreck? Wreck;
        public Vector3? ChestAt;
        public Tumble? Tumble;
        public bool Struck;
        public float SlowMotion = 1f;
        public Vector3 ThrowVelocity;
        public float SkipHeld;

        public bool Skipping;
        public bool MaySkip;

        public float Clear;

        /// <summary>
        /// Starts at Interactive. It holds a GCLatencyMode value and does not change the runtime
        /// setting itself.
        /// </summary>
        public System.Runtime.GCLatencyMode WasLatency = System.Runtime.GCLatencyMode.Interactive;
        public float NextStrike = 2f;

        /// <summary>
        /// The fixed seed is independent of Seed, so this sequence is the same in every session
        /// whatever seed the session was given.
        /// </summary>
        public readonly Random Random = new Random(6782);

        public readonly IntroFrame Frame = new IntroFrame();

        /// <summary>
        /// Starts at -1 cast to IntroShot rather than at the enum's default of zero.
        /// </summary>
        public IntroShot CamShot = (IntroShot)(-1);

        public float BoatSmoothY;
        public bool BoatSmoothSet;

        public IntroSession(int seed, IntroTimeline timeline)
        {
            Seed = seed;
            Timeline = timeline;
            Heading = Vector3.UnitX;
            Right = Vector3.UnitZ;
            // Dying and Reviving start at -1, not zero. WorldBossRun starts Lost and EscapeHeld
            // the same way.
            Dying = -1f;
            Reviving = -1f;
        }
    }

    private sealed class LessonHold
    {
        /// <summary>
        /// Every property except HeldFor is fixed at construction. TurnFrom and TurnTo are (yaw,
        /// pitch) pairs.
        /// </summary>
        public LessonHold(MoveLesson lesson, (float Yaw, float Pitch) from, (float Yaw, float Pitch) to, Action carryOn)
        {
            Lesson = lesson; TurnFrom = from; TurnTo = to; CarryOn = carryOn;
        }

        public MoveLesson Lesson { get; }
        public float HeldFor { get; set; }
        public (float Yaw, float Pitch) TurnFrom { get; }
        public (float Yaw, float Pitch) TurnTo { get; }
        public Action CarryOn { get; }
    }

    /// <summary>
    /// As a readonly record struct it compares by value, so two refusals with the same Why and Kind
    /// are equal.
    /// </summary>
    internal readonly record struct BotRefusal(string Why, BotRefusalKind Kind);

    private sealed class MiningRun(ResourceKind rock, Vector3 at, Vector3 from,
        ItemDefinition pick, Belnozo.Items.Mining.Job job, System.Func<bool> finish)
    {
        public ResourceKind Rock { get; } = rock;
        public Vector3 At { get; } = at;
        public Vector3 From { get; } = from;
        public ItemDefinition Pick { get; } = pick;
        public Belnozo.Items.Mining.Job Job { get; } = job;
        public System.Func<bool> Finish { get; } = finish;
        public float Elapsed;
        public int Swung;
        public int Landed;
        /// <summary>
        /// The strike count is clamped to at least 1, so zero or negative Strikes gives Period
        /// equal to Job.Seconds. For example, 6 seconds with 3 strikes gives a period of 2.
        /// </summary>
        public float Period => Job.Seconds / System.Math.Max(1, Job.Strikes);
    }

    /// <summary>
    /// The online host reports Online as always true, uses ClaimMode.Online and takes the owner
    /// name from the sign-in, or an empty string when _online is null.
    /// </summary>
    private sealed class OnlineHomesteadHost(Game game) : IHomesteadHost
    {
        public bool Online => true;

        public long Account => 0;

        public string OwnerName => game._online?.SignIn.Name ?? "";

        public Player Player => game._player;
        public Vector3 Feet => game._player.Position;

        public float ReachSlack => 0f;

        public HomesteadKeeper Keeper => game._homesteads;

        public TerrainGenerator Generator => game._world.Generator;

        public HomesteadRules Rules => HomesteadBook.Current;

        public ClaimMode Mode => ClaimMode.Online;

        public long NowUtc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public ClaimFacts Facts => game.HomesteadFactsNow();

        public IReadOnlyList<Obstacle> ObstaclesIn(RectI rect) => game.ObstaclesIn(rect);

        public string AssetName(string assetId) => game._assetDatabase.Find(assetId)?.Name ?? BuildingDesign.ResolveAsset(assetId)?.Name ?? assetId;

        public HomesteadOwed Owed => game._homesteads.Owed;
        /// <summary>
        /// Always returns false without touching the keeper, unlike HomesteadHost, which passes the
        /// call to game._homesteads.
        /// </summary>
        public bool SetOwed(HomesteadOwed owed) => false;

        /// <summary>
        /// Always returns false and records nothing.
        /// </summary>
        public bool NoteHeld(int held) => false;
    }

    /// <summary>The sounds of a singleplayer session, caught by NAME and TIME rather than by event: the
    /// game says what it played and when, so a test asks "did the seam falter" not "did the counter tick".</summary>
    private sealed class SpSounds(Action<string> say) : Belnozo.Audio.ISoundSink
    {
        /// <summary>
        /// Each entry is stamped with the current Clock, which this class never advances, so
        /// whoever owns the sink must update it.
        /// </summary>
        public readonly List<(float At, string Name)> Played = [];
        public float Clock;

        /// <summary>
        /// Volume, pitch and position are ignored, and both play calls just record the name.
        /// </summary>
        public void Play(string name, float volume = 1, float pitch = 1) => Note(name);
        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1) => Note(name);

        private void Note(string name)
        {
            // footsteps and the title's ambience are constant and say nothing a test wants to read,
            // so they stay out of the report; everything else lands in the transcript the test reads.
            if (name.Contains("step", StringComparison.OrdinalIgnoreCase)
                || name.Contains("foot", StringComparison.OrdinalIgnoreCase)
                || name.Contains("babble", StringComparison.OrdinalIgnoreCase)) return;
            Played.Add((Clock, name));
            // ui_click is still recorded in Played but is not passed to say.
            if (name != "ui_click") say($"sound '{name}'");
        }

        /// <summary>
        /// mark is an index into Played, usually an earlier Played.Count. With mark 3 and five
        /// entries, only the last two are counted. The name match is exact and case-sensitive.
        /// </summary>
        public int Since(int mark, string name) => Played.Skip(mark).Count(p => p.Name == name);
    }

    private sealed class Flyer
    {
        public required Vehicle Machine;
        /// <summary>
        /// Machine is required but Pilot may be null, so a flyer can exist without a mob aboard.
        /// </summary>
        public Mob? Pilot;

        public float Course;
        public float Speed;
        public float Weave;
        public float Period;
        public float Clock;
        public float Turn;
        /// <summary>
        /// When Orbiting is set, Centre, Radius, Angle and Spin describe a circle. Otherwise
        /// Course, Speed, Weave and Period describe straight travel.
        /// </summary>
        public bool Orbiting;
        public Vector3 Centre;
        public float Radius;
        public float Angle;
        public float Spin;
    }

    private sealed class WorldBossRun
    {
        public required Belnozo.Core.WorldBoss.WorldBossFight Fight;

        public required Belnozo.Items.MobBlueprint Design;
        public required Belnozo.Items.VehicleBlueprint Gunship;

        public required Belnozo.Core.WorldBoss.WorldBossArena Arena;

        public required Vector3 ReturnTo;
        public required float ReturnYaw;
        public required float ReturnPitch;
        public required float TimeWas;

        /// <summary>
        /// Kit, ReturnTo, the two return angles and TimeWas are required, so the run cannot be
        /// built without the state it restores on leaving.
        /// </summary>
        public required KitSnapshot Kit;

        public CaptainsKit? FightKit;

        public required List<(int, int, int)> Isle;
        public Vehicle? Ship;
        public Mob? StandIn;
        public float StandInHealth;

        public System.Numerics.Vector3? Sight;
        public Vector3 PlaneWas;
        public Vector3 PlaneVelocity;
        public bool Arrived;
        public float Arriving;

        public bool Named;

        /// <summary>
        /// Black starts at 1 and Lost and EscapeHeld start at -1, while the other timers start at
        /// zero.
        /// </summary>
        public float Black = 1f;
        public float Lost = -1f;
        public float VictoryFor;
        public float CaptionFor;

        public Wreck? Wreck;
        public bool WantsWreck;

        /// <summary>
        /// Nullable tuple: null means no break position has been recorded.
        /// </summary>
        public (Vector3, float, float, float, Vector3)? BreakAt;

        public Cutscene? Grab;

        public float TellIn;

        public int TellsHeard;

        public float NoseSwing;
        public float NoseOff;
        public float GunsOff;
        public float EscapeHeld = -1f;
        public readonly List<Mob> Hounds = [];
        public readonly List<FightEvent> Gathered = [];
        public float Shake;
        public float HitSoundIn;
        public float PingSoundIn;
        public float ScorchSoundIn;
        public float WhistleIn;
        public float RumbleIn;

        public float MuzzleFlash;

        public float OrbFlash;
        public readonly List<WorldBossShard> Shards = [];

        public bool SongOn;
        public float SmokeIn;

        public float SpinFor;
        public float SpinTo;
        public bool Stalling;
        public float StallFor;
        public Vehicle? Sinking;
        public float SinkingFrom;

        /// <summary>
        /// Caption and CaptionSub start as empty strings, so they can be read without a null check.
        /// </summary>
        public string Caption = "";
        public string CaptionSub = "";
        public readonly List<WorldBossImpact> Impacts = [];

        /// <summary>
        /// Online is derived from Ticket, so a Ticket of 0 makes the run count as offline whatever
        /// the other online flags say.
        /// </summary>
        public bool Online => Ticket != 0;
        public uint Ticket;
        public bool Admitted;
        public bool Launched;
        public float Waited;
        public bool ReportedIsle;
        public bool ReportedWon;
        public bool ReportedLeft;
        /// <summary>
        /// Keyed by integer (x, y, z) cells, so writing to the same cell again replaces its count.
        /// </summary>
        public readonly Dictionary<(int, int, int), int> PillarLaid = [];
        public bool UnlockedWas;
        public bool Ally;

        public AllyStage AllyStage;

        public float AllyFor;

        public string Captain = "";
        /// <summary>
        /// SeenStage starts at FightStage.Isle, not the enum's default value.
        /// </summary>
        public FightStage SeenStage = FightStage.Isle;
    }
}
