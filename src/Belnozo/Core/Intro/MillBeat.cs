using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

// What morning gives after the old mill is taken: the settlers come back to the mill, and one
// comes to you - "Thanks for clearing them out" and whatever weapons and armour you've got to
// spare. And the lesson is said there, once: a place you clear is a place people then move into
// and hold while they can - only to be lost to the mobs again.
public sealed class MillBeatRun
{
    public MillBeatRun(PoiFeature feature) => Feature = feature;

    public PoiFeature Feature { get; }

    public MillBeatStage Stage { get; set; }

    public float Clock { get; set; }

    public float Unanswered { get; set; }

    public Mob? Greeter { get; set; }

    public int GreeterIndex { get; set; }

    public List<(int Index, Mob Mob)> Crowd { get; } = new();

    public bool SetGoal { get; set; }
}

public enum MillBeatStage
{
    Waiting,

    Coming,

    Thanks,

    LessonSaid,

    Held,
}

/// <summary>The scene "mill_taken".</summary>
public static class MillBeat
{
    public const string SceneName = "mill_taken";

    public const float WaitSeconds = 2f;

    public const float StageMetres = 11f;

    public const float StandMetres = 2.6f;

    public const float ArriveMetres = 3.6f;

    public const float ComeMostSeconds = 20f;

    /// <summary>
    /// At most three settlers walk back with the greeter.
    /// </summary>
    public const int CrowdMost = 3;

    public const string Speaker = "SETTLER";

    public const string MapAsk = "THE OLD MILL";

    public const string LessonTitle = "CLEARED PLACES";

    public const int LessonLineMost = 52;

    /// <summary>
    /// The scene plays only offline, only once, and never while another run is going. The POI id is
    /// matched ordinally.
    /// </summary>
    public static bool Plays(string poiId, bool seen, bool online, bool running) =>
        !online && !seen && !running && string.Equals(poiId, "story_old_mill", System.StringComparison.Ordinal);

    /// <summary>Arrival or the cap - the faster of the two ends the wait.</summary>
    public static bool Arrived(float apartMetres, float comeSeconds) =>
        apartMetres <= ArriveMetres || comeSeconds >= ComeMostSeconds;

    public static readonly StoryLine[] ThanksLines =
    {
        new(Speaker, "THANKS FOR CLEARING THEM OUT. WE'LL TAKE IT FROM HERE.", ""),
        new(Speaker, "IF YOU HAVE ANY WEAPONS OR ARMOR TO SPARE IT WOULD HELP US HOLD OFF ANY FURTHER ATTACKS.", ""),
    };

    public static readonly string[] LessonLines =
    {
        "PEOPLE MOVE INTO A PLACE YOU CLEAR.",
        "THEY HOLD IT, FRIENDLY - BUT ONLY FOR SO LONG.",
        "THE MOBS RETURN IN TIME; THE PEOPLE FIGHT THEM.",
        "GIVE THEM WEAPONS AND ARMOR TO HELP THEM HOLD.",
        "IF THEY ALL FALL, THE PLACE IS THE MOBS' AGAIN.",
    };
}
