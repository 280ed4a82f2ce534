using Belnozo.Entities;
using System.Numerics;

namespace Belnozo.Core.Intro;
/// <summary>
/// Settable properties with defaults so it can be written and read by System.Text.Json.
/// </summary>
public sealed class SavedAmbush
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Facing { get; set; }
    public float WagonX { get; set; }
    public float WagonY { get; set; }
    public float WagonZ { get; set; }
    public float WagonFacing { get; set; }
    /// <summary>Whether Bram is down, and where.</summary>
    public bool FatherDown { get; set; }
    public float FatherX { get; set; }
    public float FatherY { get; set; }
    public float FatherZ { get; set; }
    public bool WrenTaken { get; set; }
    /// <summary>The last reported position and its settlement, so a reload resumes from it.</summary>
    public int ReportedX { get; set; }
    public int ReportedZ { get; set; }
    /// <summary>
    /// Empty rather than null by default.
    /// </summary>
    public string ReportedName { get; set; } = "";
}
public sealed class AmbushRun
{
    /// <summary>Rounds of bandits sent out so far.</summary>
    public int Squads { get; set; }
    public float FatherShootIn { get; set; } = 1.5f;
    /// <summary>Bram's shots so far, of <see cref="Ambush.FatherBlows"/>.</summary>
    public int FatherBlows { get; set; }
    public Vector3 StartAt { get; set; }
    public CaptainsKit? Kit { get; set; }
    public DriveBeat Beat { get; set; }
    public float BeatAt { get; set; }
    public float Speed { get; set; }
    public Mob? Rifleman { get; set; }
    public int Arrivals { get; set; }
    /// <summary>
    /// Negative infinity lets the first arrival through ArrivalDue at once.
    /// </summary>
    public float LastArrivalAt { get; set; } = float.NegativeInfinity;
    public List<Mob?> Runners { get; } = [];
    public bool OpeningPending { get; set; }
    public List<Mob?> Bandits { get; } = [];
    public float FightClock { get; set; }
    public Vector3 Stop { get; set; }
    public float StopFacing { get; set; }
    public Vector3 WagonAt { get; set; }
    public float WagonFacing { get; set; }
    public bool FatherDown { get; set; }
    public Vector3 FatherAt { get; set; }
    public bool WrenTaken { get; set; }
    /// <summary>The last reported (West, North) position and its settlement's name.</summary>
    public (int West, int North, string Name)? Reported { get; set; }
    public int Deaths { get; set; }
    public Vehicle? LooseWheel { get; set; }
    public float AftermathQuiet { get; set; }
    public bool SongPlaysOut { get; set; }
    public bool HelmDropped { get; set; }
    /// <summary>
    /// -1 until the fight's song position is set.
    /// </summary>
    public float FightSongStart { get; set; } = -1f;
    public List<Mob?> Squad { get; } = [];
    /// <summary>
    /// Negative infinity so the spacing test never holds back a squad.
    /// </summary>
    public float SquadAt { get; set; } = float.NegativeInfinity;
    public Dictionary<Mob, float> SquadRest { get; } = [];
    /// <summary>
    /// Negative values here and on Dying, Reviving and ShooterAim mean the timer is not running,
    /// which Blackout relies on for Dying and Reviving.
    /// </summary>
    public float SquadReleaseIn { get; set; } = -1;
    public float Dying { get; set; } = -1;
    public float Reviving { get; set; } = -1;
    /// <summary>How fast the song's seconds count for this round.</summary>
    public float TimeScale { get; set; } = 1;
    public List<Mob?> Fled { get; } = [];
    public float FledSeconds { get; set; }
    public Mob? Shooter { get; set; }
    public float ShooterAim { get; set; } = -1;
    public bool ShooterSent { get; set; }
    public bool SquadStruck { get; set; }
    public bool Scored { get; set; }
    /// <summary>The song's own length; 0 when unknown.</summary>
    public float SongLength { get; set; }
    public Vector3 Muzzle { get; set; }
    public Vector3 HeadAt { get; set; }
    /// <summary>Whether the player came over the side of the cab this round.</summary>
    public bool Jumped { get; set; }
    public CameraPose? RiseShot { get; set; }
    public Vector3? EmergeEye { get; set; }
    public string? Village { get; set; }
}
