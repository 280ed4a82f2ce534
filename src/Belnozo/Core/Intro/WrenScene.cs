using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core.Intro;

/// <summary>State of Wren's introduction while it runs: her arrival, the read and the walk home.</summary>
public sealed class WrenRun : StoryRun
{
    /// <summary>
    /// Best starts at the largest float so the first distance measured always replaces it.
    /// </summary>
    public WrenRun(WrenStage stage) { Stage = stage; Best = float.MaxValue; }

    public WrenStage Stage { get; private set; }
    public Mob? Girl { get; set; }
    public StoryTalk? Talk { get; set; }
    /// <summary>Where she stops.</summary>
    public Vector3 Stop { get; set; }
    /// <summary>Where she came over the hill from.</summary>
    public Vector3 From { get; set; }
    /// <summary>The wide pose.</summary>
    public CameraPose Wide { get; set; }
    /// <summary>The two-shot pose.</summary>
    public CameraPose TwoShot { get; set; }
    /// <summary>The way home. <see cref="Waypoint"/> is her place in it.</summary>
    public List<Vector3> Path { get; } = new();
    public int Waypoint { get; set; }
    /// <summary>She stopped to wait for you.</summary>
    public bool Waiting { get; set; }
    public float Stuck { get; set; }
    public float Best { get; set; }
    public float SceneClock { get; set; }
    public float? TwoShotAt { get; set; }
    public float Retry { get; set; }

    /// <summary>Moves to a new stage and resets the per-stage state.</summary>
    public void Enter(WrenStage stage)
    {
        Stage = stage;
        Waiting = false;
        Stuck = 0;
        Best = float.MaxValue;
        // Stage changes reset the waiting flag, the stuck timer and the best distance so a new
        // stage never inherits progress from the previous one.
        Restart();
    }
}

/// <summary>Wren's introduction: the farm girl comes running up to you, speaks her lines,
/// and then leads you home to her farm.</summary>
public static class WrenScene
{
    public const string DesignId = "wren";
    public const string FatherDesignId = "wren_father";
    public const string Name = "WREN", FatherName = "BRAM";
    public const string Home = "BRAMBLE HILL";

    public const float DueSeconds = 3.2f;
    public const float ComeFromMetres = 30f;
    public const float StopMetres = 2.4f;
    public const float RunMetresPerSecond = 5.4f;
    public const float WalkMetresPerSecond = 4.3f;
    public const float LeadSprint = 0.3f;
    public const float ComingLatestSeconds = 11f;
    public const float WideSeconds = 3.2f;
    public const float TwoShotWithinMetres = 6f;
    public const float NodSeconds = 1f, StepSeconds = 0.55f;
    public const float WaitBehindMetres = 13f;
    public const float ResumeMetres = 6f, HurryMetres = 3f, StuckSeconds = 4f;
    public const float ArriveMetres = 8f, FetchHomeMetres = 8f;
    public const float StandOut = 10.5f, StandAside = 2f;
    public const float BarGrowSeconds = 0.35f;

    public const string ThisWay = "THIS WAY!";
    public const string FatherSays = "HMPH. SO THE SEA SPAT YOU OUT, DID IT? WIPE YOUR BOOTS.";

    public static readonly StoryLine Hail = new("A GIRL", "HEY! HEY - ARE YOU ALL RIGHT?", "");

    public static readonly StoryLine[] Lines =
    {
        new("A GIRL",
            "YOU'RE ALIVE! I SAW IT ALL FROM OUR FARM UP THE HILL - THE STORM FLUNG YOU "
          + "RIGHT OUT OF THE AIR AND ONTO THE BEACH!", "I THINK I'M IN ONE PIECE..."),
        new("WREN",
            "AND THEN THOSE WOLVES, AND THAT SKELETON! I'M WREN. I BET YOU'RE TIRED, HURT "
          + "AND HUNGRY - COME AND SHELTER WITH US. WE HAVE A WARM HEARTH AND A SPARE BED.",
            "THAT SOUNDS WONDERFUL."),
        new("WREN",
            "THEN FOLLOW ME - IT'S NOT FAR. AND DON'T MIND MY FATHER. HIS BARK IS WORSE "
          + "THAN HIS BITE.", "[ NOD ]"),
    };

    /// <summary>What she and her father say at the farm.</summary>
    public static readonly string[] WrenAtHome =
    {
        "FATHER GRUMBLES, BUT HE SET A PLACE FOR YOU AT THE TABLE BEFORE I EVEN ASKED.",
        "THE WINDMILL IS MY FAVOURITE PLACE. YOU CAN SEE ALL THE WAY TO THE SEA FROM THE GALLERY.",
    };
    public static readonly string[] FatherAtHome =
    {
        "THE WHEAT DOESN'T CUT ITSELF. MAKE YOURSELF USEFUL OR MAKE YOURSELF SCARCE.",
        "WREN SAYS YOU FOUGHT OFF A WHOLE PACK. HMPH. WE'LL SEE.",
    };

    /// <summary>How far back along the path she is: from her, up to <paramref name="next"/>,
    /// round to the captain's nearest point on it, and on to the end.</summary>
    public static float BehindHer(IReadOnlyList<Vector3> path, int next, Vector3 girl, Vector3 captain)
    {
        // Past the last waypoint there is no path left to measure, so the gap falls back to the
        // flat distance between her and the captain.
        if (next >= path.Count) return WolfPack.FlatMetres(girl, captain);

        // The path is rebuilt in the ground plane, starting from her own position, so height
        // differences along the road never count.
        var pts = new List<Vector2> { new(girl.X, girl.Z) };
        for (int i = next; i < path.Count; i++) pts.Add(new Vector2(path[i].X, path[i].Z));
        float total = 0;
        for (int i = 0; i + 1 < pts.Count; i++) total += Vector2.Distance(pts[i], pts[i + 1]);

        var at = new Vector2(captain.X, captain.Z);
        float best = float.MaxValue, walkedAt = total, walked = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[i + 1];
            float seg = Vector2.Distance(a, b);
            // The captain is projected onto each segment and clamped to its ends; a segment
            // shorter than 1e-4 counts as a single point so the division by seg squared cannot
            // blow up.
            float t = seg > 1e-4f ? Math.Clamp(Vector2.Dot(at - a, b - a) / (seg * seg), 0, 1) : 0;
            float d = Vector2.Distance(at, a + (b - a) * t);
            // walkedAt is the length from the captain's nearest point to the end of the path, plus
            // the captain's sideways distance from it, so standing off the road counts as being
            // further behind.
            if (d < best) { best = d; walkedAt = total - walked - seg * t + d; }
            walked += seg;
        }
        // Halved difference from the total: a captain at the end of a 20 m path, on the road,
        // gives (0 - 20) * 0.5 = -10; one standing beside her gives about 0.
        return (walkedAt - total) * 0.5f;
    }

    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>Two poses: the wide one looking toward where she comes from, and the two-shot
    /// from the side. Each falls back to a pose behind the player when no clear line is found.</summary>
    public static (CameraPose wide, CameraPose twoShot) Shots(Vector3 player, Vector3 from, Vector3 stop,
        Func<float, float, float, float> groundTop, Func<Vector3, bool> opaque)
    {
        var toward = Flat(from - player);
        var side = new Vector3(-toward.Z, 0, toward.X);
        var eyeP = player + Vector3.UnitY * V(1.5f);

        CameraPose? face = null;
        // Off-centre positions are tried before the straight-behind one; the first with a clear
        // line to the player's eye wins.
        foreach (float offset in new[] { -1.5f, 1.5f, 0f })
        {
            var e = player - toward * V(4.2f) + side * V(offset);
            // The eye sits StopMetres above the higher of the player and the ground under it, so
            // the wide shot never starts underground on rising terrain.
            e.Y = MathF.Max(player.Y, groundTop(e.X, e.Z, player.Y)) + V(StopMetres);
            if (!WolfPack.ClearLine(e, eyeP, opaque, V(0.8f))) continue;
            face = CameraPose.Looking(e, from + Vector3.UnitY * V(1.2f), 52);
            break;
        }

        var mid = (player + stop) * 0.5f + Vector3.UnitY * V(1.1f);
        CameraPose? through = null;
        foreach (float side_ in new[] { -1f, 1f })
        {
            var e = mid + side * (side_ * V(5.2f)) - toward * V(0.6f);
            // The two-shot eye stays at least 0.2 above the midpoint and 1.4 above the ground
            // there, whichever is higher.
            e.Y = MathF.Max(mid.Y + V(0.2f), groundTop(e.X, e.Z, player.Y) + V(1.4f));
            if (!WolfPack.ClearLine(e, mid, opaque, V(0.6f))) continue;
            through = CameraPose.Looking(e, mid, 48);
            break;
        }

        // One fallback eye serves both shots when no clear line is found, aimed at where she comes
        // from or at the midpoint.
        var fallback = player - toward * V(4f) + Vector3.UnitY * V(2.6f);
        return (
            face ?? CameraPose.Looking(fallback, from, 55),
            through ?? CameraPose.Looking(fallback, mid, 55));
    }

    /// <summary>The wide pose, easing forward and turning to the girl, until the two-shot is due.</summary>
    public static CameraPose ScenePose(WrenRun run, float sceneSeconds, Vector3? girl)
    {
        // Once the two-shot time is set and reached, the cut is final; the wide pose is not
        // blended back in.
        if (run.TwoShotAt is { } at && sceneSeconds >= at) return run.TwoShot;
        var wide = run.Wide;
        // The wide eye eases 0.9 m forward over WideSeconds, then stops advancing as the ease
        // settles.
        var eye = wide.Eye + wide.Forward * (V(0.9f) * IntroShots.Ease(sceneSeconds / WideSeconds));
        if (girl is not { } w) { wide.Eye = eye; return wide; }
        return CameraPose.Looking(eye, w + Vector3.UnitY * V(0.25f), wide.Fov);
    }

    public static Vector3 Flat(Vector3 v)
    {
        v.Y = 0;
        // A direction with no horizontal length, such as straight up, maps to +X instead of
        // normalizing a zero vector.
        return v.LengthSquared() > 1e-6f ? Vector3.Normalize(v) : Vector3.UnitX;
    }

    /// <summary>The road home: the farm's way from its point nearest <paramref name="from"/>,
    /// ending before the door. Without a farm, a single point inland.</summary>
    public static List<Vector3> WayHome(StoryFarm? farm, Vector3 from, Vector3 inland)
    {
        // Without a farm the route is one point 60 m inland from the start.
        if (farm == null) return new() { from + Flat(inland) * V(60) };

        var walk = farm.Way();
        var door = farm.BeforeTheDoor(StandOut, StandAside);
        int start = 0;
        float best = float.MaxValue;
        // The road is entered at its point nearest her start, compared on the ground plane only;
        // the earlier points are dropped.
        for (int i = 0; i < walk.Count; i++)
        {
            float d = Vector2.Distance(new Vector2(walk[i].X, walk[i].Z), new Vector2(from.X, from.Z));
            if (d < best) { best = d; start = i; }
        }
        // The stopping point before the door is always the last waypoint.
        return new List<Vector3>(walk.Skip(start)) { door };
    }
}
