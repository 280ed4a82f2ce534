using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static Belnozo.Audio.Babble;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core.Intro;

/// <summary>
/// The watch wardens standing together on the town wall during the titles:
/// the timings of their chatter, the lines they say, and how far they go
/// to deal with a hostile that comes near their post.
/// </summary>
public static class Vigil
{
    public const float WaitSeconds = 300f;

    /// <summary>How near the listener has to be to hear the chatter.</summary>
    public const float HearMetres = 24f;
    public const float ChatterGain = 0.8f;
    public const float QuietMin = 0.5f;
    public const float QuietMax = 1.8f;
    public const float LullMin = 3.5f;
    public const float LullMax = 7f;
    public const float LullChance = 0.18f;
    public const float LineTail = 0.25f;
    public const float FirstQuiet = 2.5f;
    public const float AfterFightQuiet = 2.5f;

    public static readonly string[] Chatter =
    [
        "DID YOU SEE THE STATE OF THAT WAGON?",
        "SIX OF THEM, AND THE ONE STILL STANDING WAS A STRANGER.",
        "THE FAR LANDS! I HAVEN'T HEARD THAT ONE SINCE I WAS A BOY.",
        "THIS RAIN WON'T LET UP BEFORE DARK.",
        "MY BOOTS ARE SOAKED THROUGH.",
        "WHO'S GOING TO TELL THE PRIEST?",
        "THE BANDITS ARE GETTING BOLDER EVERY MONTH.",
        "AYE.",
        "TRUE ENOUGH.",
        "HMM.",
        "WE SHOULD'VE BROUGHT A CART FOR HIM.",
        "I KNEW HIM. HE SOLD US FLAX EVERY SPRING.",
        "KEEP YOUR EYES ON THE TREES.",
        "WHEN DO WE GET RELIEVED?",
        "NOT BEFORE SUPPER, IF THE MAYOR HAS HIS WAY.",
        "SHE'D HAVE MY HIDE IF SHE KNEW I WAS OUT HERE AGAIN.",
        "WE COULD USE TEN MORE LIKE THAT ONE ON THE WALL.",
        "QUIET. DID YOU HEAR SOMETHING?",
    ];

    /// <summary>Never the same line twice running.</summary>
    public static int NextLine(Random random, int last)
    {
        // With no valid previous line, any line may be chosen.
        if (last < 0 || last >= Chatter.Length)
            return random.Next(Chatter.Length);
        // Draw from one fewer and skip over the last: with last 3, picks 0-2 stay and 3 and up
        // move up one, so last never comes back.
        int pick = random.Next(Chatter.Length - 1);
        return pick < last ? pick : pick + 1;
    }

    public const float DefendMetres = 16f;
    public const float LeashMetres = 26f;
    public const float LevelMetres = 6f;        // the same storey - a hostile atop the wall, not below it
    public const float ChargeMetresPerSecond = 3.2f;
    public const float WalkMetresPerSecond = 1.5f;     // a measured step off the wall
    public const float GuardFloor = 0.4f;       // seconds
    public const float GuardBlow = 6f;          // seconds for one telegraphed blow
    public const float GuardHealthTimes = 10f;
    public const float GuardBlowTimes = 3f;
    public const float HomeMetres = 30f;
    public const float OutOfSightMetres = 60f;
    // the walk is capped by time, not by arrival
    public const float WalkCapSeconds = 240f;
    public const float StuckSeconds = 3f;       // walked this long without a metre of progress
    public const float SidestepMetres = 6f;
    public const float SidestepSeconds = 2.5f;

    /// <summary>
    /// A foe must be a live, hostile, unscripted outsider within reach on flat distance and on the
    /// same storey.
    /// </summary>
    public static bool IsFoe(Mob mob, IReadOnlyCollection<Mob> party, Vector3 near,
                             float metres = DefendMetres)
        => mob.IsAlive && mob.Kind.Aggressive && !mob.Scripted && !mob.Ally
            && !mob.Defends
            && !party.Contains(mob)
            && WolfPack.FlatMetres(mob.Feet, near) <= metres
            && MathF.Abs(mob.Feet.Y - near.Y) <= WorldScale.ToVoxels(LevelMetres);

    /// <summary>True while the vigil's people are on the walk off the wall.</summary>
    public static bool OnTheWalk(VigilRun vigil)
        => vigil.Stage == VigilStage.Leaving
            || (vigil.Stage == VigilStage.Fighting && vigil.AfterTheFight == VigilStage.Leaving);

    /// <summary>How close a hostile has to get to be within the guard's reach.</summary>
    public static float ReachMetres(MobKind guard)
        => guard.AttackRangeMetres + 0.3f;
}

/// <summary>Everything the run remembers while it is running.</summary>
public sealed class VigilRun
{
    public VigilStage Stage { get; set; }
    /// <summary>
    /// The stage to go back to once a fight ends.
    /// </summary>
    public VigilStage AfterTheFight { get; set; }
    public float Clock { get; set; }
    public Vector3 Middle { get; set; }
    public Vector3? Home { get; set; }
    public Mob? Speaker { get; set; }
    public Mob? Listener { get; set; }
    public Mob? LastSpeaker { get; set; }
    public List<Note> Notes { get; set; } = [];
    public float Voice { get; set; } = 1f;       // this line's pitch
    public int LastLine { get; set; } = -1;       // so no line is said twice running
    public int NoteAt { get; set; }
    public float LineClock { get; set; }
    public float LineSeconds { get; set; }
    public float Quiet { get; set; }
    public int Lines { get; set; }
    public int NotesHeard { get; set; }
    public int Blows { get; set; }
    public int Fights { get; set; }
    public float Walked { get; set; }
    public Vector3 ProgressFrom { get; set; }
    public float ProgressClock { get; set; }
    public float Sidestep { get; set; }
    /// <summary>
    /// Starts at 1; the sign gives the side of a sidestep.
    /// </summary>
    public int SidestepSide { get; set; } = 1;
    public Dictionary<Mob, Vector3> Posts { get; } = new();
    public Dictionary<Mob, float> Rest { get; } = new();
    public Dictionary<Mob, float> Blow { get; } = new();
}
