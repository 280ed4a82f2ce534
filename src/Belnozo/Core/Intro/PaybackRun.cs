using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.Entities;
using Belnozo.Items;
using static Belnozo.Audio.Babble;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>
/// The payback run's state: the escort, the camp, the boss, the fires, the voices and the
/// walk, carried between loop ticks. One run per host.
/// </summary>
public sealed class PaybackRun
{
    public PaybackRun(PaybackStage stage) => Stage = stage;

    /// <summary>What the scene is doing now.</summary>
    public PaybackStage Stage { get; private set; }

    /// <summary>Seconds in the current stage.</summary>
    public float InStage { get; private set; }

    /// <summary>Seconds in the current beat - reset by <see cref="NextBeat"/>.</summary>
    public float InBeat { get; private set; }

    /// <summary>The beat the run is on.</summary>
    public int Beat { get; private set; }

    /// <summary>Moves to the following beat and restarts the beat's clock.</summary>
    public void NextBeat() { Beat++; InBeat = 0f; }

    /// <summary>Enters <paramref name="stage"/> with zero clocks, back at its first beat.</summary>
    public void Enter(PaybackStage stage)
    {
        Stage = stage;
        // Both clocks and the beat restart, even when re-entering the same stage.
        InStage = InBeat = 0f;
        Beat = 0;
    }

    /// <summary>Advances the stage's clock and the beat's.</summary>
    public void Tick(float dt)
    {
        InStage += dt;
        InBeat += dt;
    }

    public (int X, int Z, string Name)? Town { get; set; }

    public (Vector3 Door, Vector3 Feet)? HallDoor { get; set; }

    public float NextHallLook { get; set; }

    public PoiFeature? CampFeature { get; set; }

    /// <summary>The measured camp arena - (X, Z, Radius).</summary>
    public (float X, float Z, float Radius)? Arena { get; set; }

    public PaybackWallKeeper Wall { get; } = new();

    public List<Mob> Guards { get; } = new();

    public Dictionary<Mob, Vector3> Posts { get; } = new();

    public Vector3 Huddle { get; set; }

    public (int X, int Z)? Camp { get; set; }

    public Task<(int X, int Z)?>? Search { get; set; }

    public bool Searched { get; set; }

    public Vector3? Hide { get; set; }

    /// <summary>
    /// Defaults to a unit vector so the direction is usable before a camp is found.
    /// </summary>
    public Vector3 ToCamp { get; set; } = Vector3.UnitZ;

    public Vector3? Road { get; set; }

    public bool RocksLaid { get; set; }

    public Mob? Boss { get; set; }

    public Vector3? WalkOutTo { get; set; }

    public PoiBoss? BossCard { get; set; }

    public bool BossShown { get; set; }

    public Vector3? Muster { get; set; }

    /// <summary>
    /// -1 means nothing chosen yet.
    /// </summary>
    public int Chosen { get; set; } = -1;

    public float Unanswered { get; set; }

    public bool Declined { get; set; }

    public HashSet<Mob> Down { get; } = new();

    public Dictionary<Mob, float> Rising { get; } = new();

    public Dictionary<Mob, float> Rest { get; } = new();

    public bool Died { get; set; }

    public bool CampQuiet { get; set; }

    public bool CampPaid { get; set; }

    public bool RewardPaid { get; set; }

    public bool GunslingerFallen { get; set; }

    public List<Vector3> Fires { get; } = new();

    public bool Ablaze { get; set; }

    public float SmokeIn { get; set; }

    public Vector3? LeaveTo { get; set; }

    public Vector3 LeaveAcross { get; set; }

    public bool WildHeld { get; set; }

    public float SweepIn { get; set; }

    /// <summary>Who speaks now.</summary>
    public Mob? Speaker { get; set; }

    /// <summary>The most recent body to have spoken.</summary>
    public Mob? LastSpeaker { get; set; }

    /// <summary>Current syllables, and where in them the loop's clock is.</summary>
    public List<Note> Notes { get; set; } = new();

    public int NoteAt { get; set; }

    public float LineClock { get; set; }

    public float LineSeconds { get; set; }

    public float Voice { get; set; } = 1.0f;

    public float Quiet { get; set; } = 2.0f;

    /// <summary>
    /// -1 means no line spoken yet.
    /// </summary>
    public int LastLine { get; set; } = -1;

    public float Walked { get; set; }

    public Vector3? Home { get; set; }

    public bool PastTheGate { get; set; }

    public Vector3 ProgressFrom { get; set; }

    public float ProgressClock { get; set; }

    public float Sidestep { get; set; }

    /// <summary>
    /// Starts at 1. The value 1 is the initial side.
    /// </summary>
    public int SidestepSide { get; set; } = 1;

    public CaptainsKit? Kit { get; set; }

    public int Duelists { get; set; }

    /// <summary>The guards, and the boss when there is one.</summary>
    public IEnumerable<Mob> Cast => Boss is not { } boss ? Guards : Guards.Append(boss);

    public int LinesSung { get; set; }

    public int Blows { get; set; }
}
