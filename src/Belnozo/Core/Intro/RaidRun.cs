using Belnozo.Entities;
using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>Where the camera stands in a way's terms.</summary>
public readonly record struct RaidWay(Vector3 At, Vector3 Out, string Kind);

/// <summary>
/// Everything the raid has deposited in the world that no sim tuple carries (spec 40b). The
/// cast, what dies, and the stack of narrator copy ride this object between frames, so a stage
/// plays identically whether it runs live or is shown with no sim loaded (spec 40b.6.8).
/// </summary>
public sealed class RaidRun
{
    public RaidRun(RaidStage stage)
    {
        Stage = stage;
        // Empty until a stage authors its roads.
        Ways = new List<RaidWay>();
        // Defaults to a unit vector, so the value is a usable direction before any stage sets its
        // own.
        Look  = Vector3.UnitX;
        Guards    = new List<Mob>();
        Bandits   = new List<Mob>();
        Fled      = new List<Mob>();
        // Keys are mobs, so each mob maps to at most one villager. Cast enumerates these keys.
        Townsfolk = new Dictionary<Mob, Villager>();
        // One spot per mob; a second write replaces the first.
        Bound     = new Dictionary<Mob, Vector3>();
        MainSide   = new List<Mob>();
        FirstSide  = new List<Mob>();
        SecondSide = new List<Mob>();
        // 21 seconds into the stage unless a stage overrides it.
        FightSongStart = 21f;
        // Negative infinity means the first arrival never waits: InStage minus this is positive
        // infinity, above any cooldown.
        LastArrivalAt = float.NegativeInfinity;
        // Keyed per mob, so each mob keeps its own rest end.
        Rest   = new Dictionary<Mob, float>();
        // Keyed per mob, so each mob in the crowd steps on its own time and one clock never steps
        // the whole crowd.
        Pace   = new Dictionary<Mob, float>();
        Downed = new Dictionary<Mob, float>();
        // Positive infinity keeps any "clock has reached GuardDueAt" test false until a stage sets
        // a real time.
        GuardDueAt = float.PositiveInfinity;
        // Both start at -1, below the 0 that InStage starts from, so they sit apart from every
        // reading that clock gives while it runs forward.
        Dying = Reviving = -1f;
        // Starts empty; entries build up across methods for the whole run.
        Told = new List<string>();
        Shocked = new HashSet<Mob>();
        KnockedOut = new Dictionary<Mob, float>();
        Rising     = new Dictionary<Mob, float>();
        // Forever below "long ago" from the first moment (spec 74), so no cooldown measured
        // against these clocks is already running when the stage starts.
        LastLeapAt = LastWhirlAt = float.NegativeInfinity;
        Leaping = new HashSet<Mob>();
        Whirling = new HashSet<Mob>();
        // Starts at negative infinity so the first held-range line is not throttled.
        StayToldAt = float.NegativeInfinity;
        // One captor per mob; a later assignment replaces the earlier one.
        FoeOf = new Dictionary<Mob, Mob>();
        MemoryHidden = new List<Mob>();
        // Same unit-vector default as Look, so the pin's yaw has a direction before the strike
        // sets one.
        PinForward = Vector3.UnitX;
        // Unit length on its own; ThrowMetres carries the reach. With the defaults the hurl goes 9
        // metres along +X.
        ThrowWay = Vector3.UnitX;
        ThrowMetres = 9f;
        // +1 puts the throw to the right of ThrowWay, per the sign rule on the property.
        ThrowSide = 1f;
    }

    public RaidStage Stage { get; private set; }
    public float Clock { get; set; }      // whole-run seconds, for bubble timing
    public float InStage { get; private set; }
    /// <summary>
    /// Changes only through Enter and NextBeat, which always zero InBeat with it.
    /// </summary>
    public int Beat { get; private set; }
    public float InBeat { get; set; }

    /// <summary>
    /// Resets the stage and beat but not Clock, so whole-run bubble timing carries on across
    /// stages.
    /// </summary>
    public void Enter(RaidStage stage)
    {
        Stage = stage;
        InStage = 0f;
        Beat = 0;
        InBeat = 0f;
    }

    /// <summary>
    /// Only the beat restarts; InStage keeps counting from the stage's start.
    /// </summary>
    public void NextBeat()
    {
        Beat++;
        InBeat = 0f;
    }

    /// <summary>Advance the run's own clocks. Called once per frame by every view.</summary>
    public void Tick(float dt)
    {
        // All three clocks advance by the same dt, so InBeat never exceeds InStage unless it is
        // set from outside, and InStage never exceeds Clock unless it is set from outside.
        Clock += dt;
        InStage += dt;
        InBeat += dt;
    }

    // ---- sim ground truth ------------------------------------------------

    /// <summary>The town the raid is about, as (chunkX, chunkZ, biomeName). Null without a sim.</summary>
    public (int X, int Z, string Biome)? Town { get; set; }
    /// <summary>Where the mayor stood when the bell rang — the town well.</summary>
    public Vector3 Well { get; set; }
    /// <summary>Midway between well and cart — where the fight happens.</summary>
    public Vector3 Middle { get; set; }
    /// <summary>The mayor's home villager.</summary>
    public Villager? MayorVillager { get; set; }

    /// <summary>Authored roads once a stage has them: midpoint -> one further out around the
    /// foe. Empty for every stage that has not been authored yet.</summary>
    public List<RaidWay> Ways { get; }

    /// <summary>The stage's own line of sight, when it has one: where a held frame actually
    /// points (spec 62).</summary>
    public Vector3 Look { get; set; }

    // ---- cast ------------------------------------------------------------

    public Mob? Mayor { get; set; }             // flees; never fights (thesis §6.2)

    /// <summary>The girl.</summary>
    public Mob? Girl { get; set; }
    public List<Mob> Guards { get; }            // 3
    public List<Mob> Bandits { get; }           // 2-3 after the volts
    public List<Mob> Fled { get; }              // stage 2: guards of the mayor's outrider faction
    public Dictionary<Mob, Villager> Townsfolk { get; }
    /// <summary>Where each person was standing once — so they come back to the same spots,
    /// and the town wakes where it slept.</summary>
    public Dictionary<Mob, Vector3> Bound { get; }
    /// <summary>Every hostile on the town side of the cut.</summary>
    public List<Mob> MainSide { get; }
    /// <summary>Stage 1's second enemy half: guards who fought side-along, arriving after stage 2's first.</summary>
    public List<Mob> FirstSide { get; }
    /// <summary>Stage 2's second side-along band: the hairpin's own raiders, lost when the swing cuts to the interior.</summary>
    public List<Mob> SecondSide { get; }

    // ---- stage 3 (first boss) -------------------------------------------

    public Mob? Leaper { get; set; }       // the boss
    /// <summary>
    /// A named role like the others; it is not listed in Cast.
    /// </summary>
    public Mob? Smashed { get; set; }      // the volts
    public bool Leapt { get; set; }
    /// <summary>True only in the frames where the boss's counted half of the swing actually
    /// lands — not while the prelude winds up.</summary>
    public bool SmashLanded { get; set; }
    public float SmashShake { get; set; }
    public bool Staged { get; set; }      // one-shot world bookkeeping
    public bool RunUpSet { get; set; }    // the run-up stand and its compass line
    public bool Swung { get; set; }       // the mayor, for the glance the vow answers with
    public Vector3 LeapHeading { get; set; }  // the air's own line, once begun

    // ---- view state each stage uses --------------------------------------

    public Vector3? GroundEye { get; set; }
    public Vector3? FacingEye { get; set; }   // stage 2: who she watches as the foe comes in
    public Vector3  GirlEye { get; set; }     // stage 2: what she has in view right now
    public Vector3? ZoomEye { get; set; }
    public CameraPose Shot { get; set; }
    public string? ShotFor { get; set; }     // which triplet the current aimed shot belongs to
    /// <summary>Stage 8: the victory fanfare has put its notes down under the cheers.</summary>
    public bool Scored { get; set; }
    /// <summary>Seconds into the stage for the fight's music, held back until the victory
    /// shot closes so the cheers never sing over their own tune.</summary>
    public float SongClock { get; set; }
    /// <summary>When the fight's song begins (spec 74.5).</summary>
    public float FightSongStart { get; set; }
    /// <summary>Whole-run seconds into the fight (spec 74.5), after the music starts.</summary>
    public float FightClock { get; set; }
    public int Arrivals { get; set; }
    /// <summary>InStage of the last finished arrival, for the cooldown between arrivals
    /// (spec 74.4).</summary>
    public float LastArrivalAt { get; set; }
    /// <summary>A thought owed at the next beat: a shock has just broken and only the main
    /// thread knows which of the three it was.</summary>
    public bool OpeningPending { get; set; }
    public Dictionary<Mob, float> Rest { get; }   // per-mob, when the current chew ends
    /// <summary>When each mob in the current act's marching crowd may take its next step
    /// (spec 74.3): the cause before the effect, not one clock stepping the whole crowd.</summary>
    public Dictionary<Mob, float> Pace { get; }
    public Dictionary<Mob, float> Downed { get; }  // stage 5: who the mayor's staff put down at the gate
    public float GuardDueAt { get; set; }
    public float Dying { get; set; }
    public float Reviving { get; set; }
    /// <summary>
    /// Never reset by Enter, so it carries over from whatever the run already counted.
    /// </summary>
    public int Deaths { get; set; }               // monotone across the stage (thesis §5.7)
    /// <summary>Seconds the mayor has waited since her last thought (spec 74.4) — the
    /// continuity cooldown, so a quiet stretch yields a remark instead of silence a frame too late.</summary>
    public float Unanswered { get; set; }
    public List<string> Told { get; }             // Classify.Once across methods (spec 64/classify)
    public HashSet<Mob> Shocked { get; }           // the three volts already answered for
    public Vector3? HallStand { get; set; }
    public bool Mapped { get; set; }               // stage 1 blockout: the planted two-part hall seen once
    public bool Pointed { get; set; }              // stage 1: who the point answers, night or day
    public Dictionary<Mob, float> KnockedOut { get; }  // stage 3: who lies out on the hall floor, until when
    public Dictionary<Mob, float> Rising { get; }      // stage 3: who is standing back up on the run-up
    public CaptainsKit? Kit { get; set; }
    public float LastLeapAt { get; set; }             // clock of the last block
    public float LastWhirlAt { get; set; }            // clock of the last dodge
    public HashSet<Mob> Leaping { get; }             // who a stolen point cancels (spec 74.6)
    public HashSet<Mob> Whirling { get; }
    public float StayToldAt { get; set; }             // throttle for the held-range narrator line
    /// <summary>
    /// Null-forgiving operators only quiet the compiler; OfType&lt;Mob&gt; drops whichever named
    /// roles are still null. A new array is built on every enumeration, and a mob held in more than
    /// one list appears once per list.
    /// </summary>
    public IEnumerable<Mob> Cast => new[] { Mayor!, Girl!, Pinner!, MemoryWren!, MemoryRifleman! }
        .OfType<Mob>().Concat(Guards).Concat(Bandits).Concat(Fled).Concat(Townsfolk.Keys);

    /// <summary>Each named mob's captor.</summary>
    public Dictionary<Mob, Mob> FoeOf { get; }

    // ---- tail (stages 9-12) ----------------------------------------------

    public Vector3? PinClearing { get; set; }            // the realm chosen in the past (stage 11)
    public PinBeat Pin { get; set; }                     // which emote the key is acting
    public float InPin { get; set; }                     // beat-local clock
    public bool PinSeen { get; set; }                    // the pin has been read aloud once
    public Mob? Pinner { get; set; }                     // the pin's host player (never a rig)
    public Mob? MemoryWren { get; set; }                 // stage 11: the town's doves in the fold
    public Mob? MemoryRifleman { get; set; }             // stage 11 first half
    public List<Mob> MemoryHidden { get; }               // those cast members, off-stage
    public Vector3 PinForward { get; set; }              // the yaw the pin was struck with
    public float PinShake { get; set; }                  // one-shot camera shake on the strike
    public bool PinnerDown { get; set; }
    public Vector3 PinFeet { get; set; }                 // placed-ash track along the grass
    public Vector3 ThrowWay { get; set; }                // the hurl's line and reach
    public float ThrowMetres { get; set; }
    public float ThrowSide { get; set; }                 // +1 right, -1 left of ThrowWay
    public bool Raging { get; set; }
}
