using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Core.StoryBot;

using static BotSteer;

/// <summary>
/// What the harness decided to do this frame. KeyboardOnly merges this with the
/// human's real keys; Head copies it into movement, the mouse, and the actions a
/// click would have taken - only while the keyboard player is away from a screen,
/// which is the "own keyboard when present" behaviour.
/// </summary>
internal sealed class BotWant {
    public bool Forward, Back, Left, Right, Sprint, Jump, Crouch, Lmb, Rmb, Escape;
    public Vector2 Look;
    /// <summary>Aim somewhere exact (the wood, a foe) instead of a fixed-speed flick.</summary>
    public bool Aiming;
    public float AimYaw, AimPitch;
    /// <summary>Steer by yaw alone (path-following) with held keys: pitch and mouse stay the human's.</summary>
    public bool Moving;
    public float MoveYaw;

    public void AimAt(float yawError, float pitchError) {
        Aiming = true;
        // Only yaw is wrapped. Pitch error is used as given, so callers pass it already in range.
        AimYaw = Wrap(yawError);
        AimPitch = pitchError;
    }

    public void Move(float headingError) {
        Moving = true;
        MoveYaw = Wrap(headingError);
    }
    /// <summary>Keys read as presses for one frame - menu buttons, the craft key.</summary>
    public readonly List<Silk.NET.Input.Key> Taps = new();
    /// <summary>Keys held for several frames - a drag's grip, say, across the pauses it takes to reach the piece.</summary>
    public readonly HashSet<Silk.NET.Input.Key> Holds = new();

    public void Clear() {
        // Every flag and list goes back to its resting value, so a frame that sets nothing leaves
        // the player idle and the human's input alone.
        Forward = Back = Left = Right = Sprint = Jump = Crouch = Lmb = Rmb = Escape = false;
        Look = Vector2.Zero;
        Aiming = Moving = false;
        // Zero errors with Aiming and Moving false, so a cleared want steers nowhere.
        AimYaw = AimPitch = MoveYaw = 0f;
        Taps.Clear();
        Holds.Clear();
    }
}

/// <summary>Everything the harness knows between frames. One per run.</summary>
internal sealed class BotBrain {
    // -------- configuration / run state --------
    public readonly BotLedger Ledger = new();
    /// <summary>
    /// One want object is reused frame after frame. Whatever builds a frame's intent must start
    /// from Clear or it inherits the last frame's keys.
    /// </summary>
    public readonly BotWant Want = new();
    public readonly BotHuman Human =
        new(BotHuman.SeedFromEnvironment());
    /// <summary>
    /// Plain run settings. Until names the quest that ends a run, and Limit is in the same seconds
    /// as Clock.
    /// </summary>
    public bool Full;
    public string Until = "back_on_your_feet";
    public double Limit = 1800;
    public bool Started;
    public double Clock;
    /// <summary>When play actually began on this save (-1 until the title passes).
    /// Quest times run from here: a quest can only begin in this session's play,
    /// so anything started before it belongs to some earlier sitting on the same character.</summary>
    public double PlayStart = -1;
    /// <summary>When each quest was first seen active this session. Used to tell
    /// "no arrow yet" from "no arrow, ever": an objective that has no place in the
    /// world - the daisy is picked by buying flax - would otherwise hunt forever.</summary>
    public readonly Dictionary<string, double> QuestBegan = new();

    // -------- how we end --------
    public string EndQuest = "";
    /// <summary>
    /// -1 means no end scene has been asked for. The other end fields follow the run's shutdown
    /// once Ending is set.
    /// </summary>
    public double EndAfterScene = -1;
    public bool Ending;
    public double EndAt;
    public bool EndDone;
    public bool EndWaitedForScene;
    public bool Finished;
    public double EndSince;
    public double LastProgressAt;

    public void Progress(double at) {
        LastProgressAt = at;
    }

    // -------- observation memory --------
    // The storyteller can say nothing about health, and the status row says
    // names that mean nothing. The harness keeps the before-picture players keep mentally.
    public float LastHealth = -1;
    /// <summary>
    /// Bag snapshots use the item id -&gt; count shape that BotBag.Of returns, so they can go
    /// straight into BotBag.Compare.
    /// </summary>
    public Dictionary<string, int> LastBag = new();
    public int LastLevel = -1, LastExperience = -1;
    /// <summary>
    /// -1 marks "not yet observed" for this and the other Last* values, so the first reading is
    /// taken as a baseline rather than a change.
    /// </summary>
    public long SceneTotalExperience = -1;
    public double SceneEndedAt = -1;
    public readonly Dictionary<string, int> SceneLoot = new();
    public int LastCoins = -1;
    public string LastScene = "";
    public string LastSignature = "";
    public Vector3 LastPos;
    public bool HasLastPos;
    public double SignatureSince;
    public Vector3 SignaturePos;
    /// <summary>
    /// Path nodes that failed are remembered for the whole run. Nothing here clears them.
    /// </summary>
    public readonly HashSet<(int X, int Y, int Z)> BadNodes = new();
    public int GlobalStalls;
    public double ExpectedJumpUntil;
    public double IntroSkyAt;
    public int GatherNotThere;
    /// <summary>
    /// Timestamps start at -100 so a "has enough time passed since" check already passes on the
    /// first frames of a run.
    /// </summary>
    public double WoodSearchAt = -100;
    public float WanderTurn;
    public double LastJumpLogAt = -100;
    public double LastDeathAt = -100;
    public double LastHitLogAt = -100;
    /// <summary>Kit already called for, one entry per situation. Cleared on every log-in.</summary>
    public readonly HashSet<string> DeathKitSaid = new();
    public string DeathWhere = "";
    public string DeathFight = "";
    public double DeathAliveAt = -1;
    /// <summary>
    /// Null until a bag is captured at a death. DeathCompared keeps the comparison from running
    /// more than once.
    /// </summary>
    public Dictionary<string, int>? DeathBag;
    public bool DeathCompared;
    public (int X, int Y, int Z)? WoodNode;
    public float RecentDrop;
    public readonly HashSet<string> BlowPathsSaid = new();
    /// <summary>
    /// Reference equality: two drops with equal contents are still told apart, and a drop is
    /// skipped only as that one object.
    /// </summary>
    public readonly HashSet<DroppedItem> BadDrops = new(ReferenceEqualityComparer.Instance);
    public readonly BotSteer.StallWatch Stall = new();
    /// <summary>
    /// NaN never compares equal, so the first position checked against these always counts as new,
    /// and the plan or dump gets logged.
    /// </summary>
    public Vector3 PlanLoggedFor = new(float.NaN), DumpedFor = new(float.NaN);
    /// <summary>
    /// NaN while there is no far goal, for the same reason.
    /// </summary>
    public Vector3 FarGoal = new(float.NaN);
    /// <summary>A cross-region plan being computed for FarGoal: with the full world's maps held, the
    /// search can run for thirty seconds, and doing that on the frame loop hangs the player in their
    /// bed while the world loads. The plan is a background task; the loop polls it and keeps guiding
    /// on the last plan until the new one arrives.</summary>
    public BotFarWalk.Route? Far;
    /// <summary>
    /// Index into Far's waypoints. It only has meaning for the Route currently held in Far.
    /// </summary>
    public int FarProgress;
    /// <summary>
    /// Only read once IsCompleted, so the frame loop never blocks waiting for it. FarTaskGoal
    /// records which goal it was started for.
    /// </summary>
    public Task<BotFarWalk.Route>? FarTask;
    public Vector3 FarTaskGoal;
    public double FarTaskAt = -100;
    public List<Vector3>? Route;
    public int RouteIndex;
    public Vector3 RouteGoal;
    public int StairStep;
    public int StairLogged;
    /// <summary>
    /// -1 means no tread of the current flight reached yet.
    /// </summary>
    public int StairReached = -1;
    /// <summary>Stair kind of the flight being followed: a descent approaches a tread from above and
    /// stands on it, so arriving needs the same high/low test the walker uses - not an arm's length.</summary>
    public bool StairDown;
    /// <summary>Held only while a stairway node is the next waypoint: the node sits in mid-air at
    /// the lower tread's centre, a whole storey above the bottom we start the climb on (the
    /// walker's ~2-block reach test rejects the whole staircase from there), and the predicate's
    /// own altitude window is what keeps this from converting flat approaches into Space-spam.</summary>
    public bool StairActive;
    /// <summary>Which building's door the plan was made for.</summary>
    public Vector3? EntryFor;
    /// <summary>The doorway the bot found and is going through.</summary>
    public (Vector3 Side, Vector3 Through)? EntryDoor;
    public float? EntryRing;
    public int EntryLogged;
    public int EntryLegKind;
    public double EntryOrbitSince;
    public double EntryOffUntil;
    public double EntryFlipsSince;
    public Vector3? EntryOff;
    public bool InEntry;
    public int EntryFlips;
    public double EntryTryAt;
    public double EntryScanAt = -100;
    /// <summary>
    /// The shared door memory lives for the whole run, unlike the per-building Entry* fields above.
    /// </summary>
    public readonly BotDoorMemory Doors = new();
    public Vector3? DoorSkipGoal;
    public bool PlanComplete;
    public string LastPlanHow = "";
    public DroppedItem? LootDrop;
    public double LootSince;
    public int EntryTries;
    public double SpendTriedAt = -100;
    public int TravelPassed;
    public int SpendLastUnspent = -1;
    public bool SpendOn;
    public int SpendUnchanged;
    public int SpendRounds;
    public double JumpUntil;
    /// <summary>
    /// Per-item failure counts, which let a piece that keeps failing to go on be given up on.
    /// </summary>
    public readonly Dictionary<string, int> WearFailed = new();
    public readonly HashSet<string> WearSaid = new();
    public bool WearOn;
    public int WearStep, WearTries;
    /// <summary>
    /// -1 until the armour value is read before a wear attempt. A change against it is how a try is
    /// judged.
    /// </summary>
    public float WearArmourBefore = -1;
    public string WearTrying = "";
    public double WearTriedAt = -100;
    /// <summary>
    /// True at start so the gear is checked on the first chance.
    /// </summary>
    public bool GearCheckNow = true;
    public double GearSaidAt = -100;
    public int WeaponCell;
    public double WeaponTapAt = -100;
    public double WeaponResultAt = -1;
    public double StillAt;
    public int StillMaps;
    /// <summary>
    /// Far-off sentinel positions: the first real position is always treated as having moved.
    /// </summary>
    public Vector3 StillPos = new(1e9f, 0, 1e9f);
    public double WalkSince, WalkDebugAt;
    /// <summary>
    /// Same far sentinel, so the first walk goal always counts as new.
    /// </summary>
    public Vector3 WalkGoal = new(1e9f, 0, 1e9f);
    public double DumpFeetAt = -100;
    public readonly HashSet<string> ScreensLogged = new();
    public readonly HashSet<Silk.NET.Input.Key> HeldExtra = new();
    public double StrafeUntil;
    public double DetourUntil;
    public float DetourYaw;
    public bool StallCounted;
    public int Replans;
    /// <summary>
    /// -1 so the first flax progress read is always a change.
    /// </summary>
    public int FlaxProgressSeen = -1;
    public string? ScreenWas;
    public int MillPlantPulls;
    public bool WildFlaxMode;
    public double FlaxProgressAt;
    public float HelmDebt;
    public float IntroHealth;
    public int EatPhase;
    public float MealHealth;
    public string MealItem = "";
    public double EatAt;
    public double EatDoneAt = -100;
    public (int X, int Y, int Z) MillPlant;
    public double MillPlantSince;
    public readonly BotSweep Sweep = new();
    public Mob? SwingFoe;
    public double SwingSince;
    public double CloseInUntil;
    public float SwingFoeHealth;
    /// <summary>
    /// These three records are tied to one foe and should be reset together when SwingFoe changes.
    /// </summary>
    public double DrawTapAt = -100;
    public int DrawPresses;
    public int PressRetries;
    public int SwingRefusals;
    public double LmbOffUntil = -100;
    public readonly BotPressTimer Press = new();
    public readonly BotTapTrain Tap = new();
    public readonly BotGrudges<Mob> Grudges = new();
    /// <summary>
    /// Every hurt with its time, its loss and the mob that struck. Nothing here trims it.
    /// </summary>
    public readonly List<(double At, float Loss, Mob Blow)> HurtEvents = new();
    public readonly BotUnreachable<Mob> Unreachable = new();
    public double ScreenLeftLoggedAt = -100;
    public readonly BotSpawnRun Spawn = new();
    public readonly BotWatchdog Watchdog = new();
    public bool StockOn;
    public int StockTries;
    public double StockTriedAt = -100;
    public bool ArrangeOn;
    public int ArrangeFrom, ArrangeTries;
    public double ArrangeTriedAt = -100;
    public int BlowsLanded;
    public int SwingBlowsBefore;
    public double SwingJudgeAt;
    public int SwingN;
    public bool SwingWas;
    /// <summary>
    /// -1 means the condition is not currently going on.
    /// </summary>
    public double ApartSince = -1, ApartLoggedAt = -100, PointBlankSince = -1;
    public double RunSince, RunPosAt;
    public double RunUntil = -100, FightLastAt = -100, CorneredUntil;
    public readonly Dictionary<string, int> FightDeathCount = new();
    public readonly Dictionary<string, int> KilledBy = new();
    public string LastAttacker = "", FightNow = "";
    public Vector3? FleeFrom;
    public double FightSince = -1, BackOffUntil;
    public double BackOffLoggedAt = -100, HitTakenAt = -100, SwingLoggedAt = -100, BlowLandedAt = -100;
    public string SwingSaid = "";
    public Vector3 RunPos;
    public bool TurnHasLast;
    public float TurnLastYaw, TurnMax;
    public int TurnFrames, TurnFast;
    public int TurnReversals, TurnSign;
    public double TurnSeconds, TurnRateSum, TurnSignAt;
    public double QuestEventAt;
    public double RouteAt = -100;
    public int StrafeSign = 1;
    public double WalkStalledSince = -1;
    public double InteractAt = -100, TalkAt = -100;
    public float TalkBlockedFor;
    public double ScreenSince = -1, ClickAt = -100;
    public int ClickStep;
    public readonly List<(string label, Vector2 at)> Buttons = new();
    /// <summary>
    /// The previous frame's buttons, kept to tell a screen whose layout has changed.
    /// </summary>
    public List<(string label, Vector2 at)> LastButtons = new();
    public string SkipWhy = "";
    public double SkipSaidAt = -100;
    public string LastDoing = "", LoggedDoing = "";
    public double DoingSince, DoingLogAt = -100;
    public int DragStep;
    public Vector2 DragFrom, DragTo;
    public double DragAt = -100;
    public MoveLesson CarryLesson;
    public double CarryUntil;
    public double LessonSince = -1;
}
