/*
 * Holds the state and the geometry for reporting the road attack to a mayor and marching back with
 * him. IncidentRun extends StoryRun with a stage and a beat counter, both timed against Clock. It
 * also holds the towns, the party of mayor and two guards, camera and smoke positions, and an
 * unanswered-line timer. Incident supplies the music and distance constants, the mayor's dialogue,
 * smoke easing and sizing, and tests for camera shots. It also places the party in formation and
 * around a point, and it moves dialogue lines on when the player has no reply. Distances are given
 * in metres and turned into world units through WorldScale.ToVoxels before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core.Intro;

/// <summary>
/// One run of reporting the attack on the road to a town's mayor, and the march back out with him.
/// </summary>
public sealed class IncidentRun : StoryRun
{
    public IncidentRun(IncidentStage stage)
    {
        Stage = stage;
    }

    public IncidentStage Stage { get; private set; }

    /// <summary>
    /// Switching stage restarts the base run, clears the tracked eye point and resets the beat
    /// count. Any timing read through InBeat then starts afresh from the new stage.
    /// </summary>
    public void Enter(IncidentStage stage)
    {
        Stage = stage;
        Restart();
        TrackEye = null;
        Beat = 0;
        BeatAt = 0;
    }

    public int Beat { get; set; }

    public float BeatAt { get; set; }

    /// <summary>
    /// Stamping BeatAt with the current Clock is what makes InBeat measure the seconds since this
    /// beat began.
    /// </summary>
    public void NextBeat()
    {
        Beat++;
        BeatAt = Clock;
    }

    public float InBeat => Clock - BeatAt;

    public List<(int X, int Z, string Name)> Towns { get; } = new();

    public Dictionary<(int, int), int> Radii { get; } = new();

    public int Shoulder { get; set; } = 1;

    public Vector3? TrackEye { get; set; }

    public float RiseAside { get; set; } = 0.9f;

    public Vector3? SmokeAt { get; set; }

    public float PuffIn { get; set; }

    public bool SmokeRisen { get; set; }

    public Vector3? SceneSmokeAt { get; set; }

    public bool SceneSmokeRisen { get; set; }

    public float SceneSmokeScale { get; set; } = 0.4f;

    public CameraPose Shot { get; set; }

    public Vector3? WalkTo { get; set; }

    public Vector3? Via { get; set; }

    public bool MusicQuiet { get; set; }

    public int ShotLine { get; set; } = -1;

    public float? ShotFloor { get; set; }

    public Vector3? StareAt { get; set; }

    public bool Running { get; set; }

    public Villager? Reported { get; set; }

    public (int X, int Z, string Name)? Town { get; set; }

    public Mob? Mayor { get; set; }

    public Mob? GuardA { get; set; }

    public Mob? GuardB { get; set; }

    public Vector3 Square { get; set; }

    public Vector3 Approach { get; set; }

    public Vector3 Heading { get; set; }

    public float Unanswered { get; set; }

    public Dictionary<Mob, Vector3> Bound { get; } = new();

    public VigilRun? Vigil { get; set; }

    /// <summary>
    /// Slots that are still null are dropped, so the party can have anywhere from zero to three
    /// members.
    /// </summary>
    public IEnumerable<Mob> Party => new[] { Mayor, GuardA, GuardB }.OfType<Mob>();
}

/// <summary>
/// Reporting the attack: the mayor's lines, the smoke over the town, and where the party and the camera stand.
/// </summary>
public static class Incident
{
    public const string Song = "story/Painful Treck.mp3";
    public const float SongGain = 1.3f;
    public const string Jingle = "story/Questionable Jingle - A Person Thought To Be Dead Is Missing.mp3";
    public const float JingleGain = 1.3f;
    public const float MusicFadeSeconds = 1.5f;
    public const int TownsToReport = 3;
    public const string GuardDesign = "town_guard";
    public const string GuardDesign2 = "town_guard_2";
    public const string MayorType = "mayor";
    public const string WagonPrompt = "SEE TO THE BODIES  E";
    public const string ReportLine = "I NEED TO REPORT AN ATTACK ON THE ROAD.";
    public const string MapAsk = "REPORT THE ATTACK";
    public const float StandOffMetres = 1.9f;
    public const float StartBackMetres = 6f;
    public const float RoundBramMetres = 1.9f;
    public const float CameraStillMetres = 0.6f;
    public const float CameraDriftMetresPerSecond = 0.8f;
    public const float PointFrontLean = 0.55f;
    public const float SolemnWalkMetresPerSecond = 1.6f;
    public const float InsideBackMetres = 0.35f;
    public const float InsideAsideMetres = 0f;
    public const float InsideUpMetres = 1.2f;
    public const float WrenShownAfter = 0.45f;
    public const float WrenLookHigher = 1.6f;
    public const float StareSeconds = 5.2f;
    public const float SmokeSeconds = 8f;
    public const float SmokeRiseMetres = 48f;
    public const float SmokeBackMetres = 12f;
    public const float WalkSecondsAtMost = 8f;
    public const float ShoulderBackMetres = 3f;
    public const float ShoulderAsideMetres = 1.9f;
    public const float ShoulderUpMetres = 2.7f;
    public const float ShoulderClearMetres = 0.65f;
    public const float FaceHeight = 0.88f;
    public const float FrameMargin = 0.88f;
    public const float ChestBelowFaceMetres = 0.65f;
    public const float ChestWeight = 0.5f;
    public const float BodyRadiusMetres = 0.5f;
    public const float PuffSeconds = 0.13f;
    public const float PlumeLift = 7f;
    public const float RiseMetresPerSecond = 2.8f;
    public const float DriftMetresPerSecond = 1.1f;
    public const float PuffMetres = 8f;
    public const float Grow = 0.12f;
    public const float Life = 30f;
    public const int Chimneys = 3;
    public const float ChimneySpreadMetres = 9f;
    public const float PuffSpreadMetres = 6f;
    public const float SceneSmokeMetres = 85f;
    public const float SceneSmokeUnderCrownsMetres = 8f;
    public const float SceneSmokeHaze = 0.75f;
    public const float SceneSmokeHorizon = 0.85f;
    public const float SceneSmokeNearestMetres = 60f;
    public const float SceneSmokeScale = 0.4f;
    public const float SceneSmokeTownInSight = 0.25f;
    public const int LaughLine = 3;
    public const float AskAgainMetres = 1.9f;
    public const float AskAgainWalkSeconds = 5f;
    public const float AskGuardsBackMetres = 1.8f;
    public const float AskGuardsApartMetres = 2.4f;
    public const float WalkShotBackMetres = 3.4f;
    public const float TalkShotBackMetres = 1.7f;
    public const float LaughShotMetres = 3.8f;
    public const float LaughTurnRate = 16f;
    public const float SilenceSeconds = 1.6f;
    public const float MarchSeconds = 7f;
    public const float FadeSeconds = 0.8f;
    public const float MarchClearMetres = 16f;
    public const float RainSeconds = 300f;
    public const float ApproachMetres = 20f;
    public const float PartyWalkMetresPerSecond = 2.2f;
    public const float LeadMetres = 3f;
    public const float PointShortMetres = 6f;
    public const float RealizeSeconds = 1.8f;
    public const float EmptyWagonSeconds = 2.2f;
    public const float RushMetresPerSecond = 4.5f;
    public const string PointClip = "point";
    public const float GoneSeconds = 3.2f;
    public const float GatherSeconds = 2.2f;
    public const float GatherMetres = 2.3f;
    public const float GuardsBehindMetres = 3f;
    public const float GuardsAsideMetres = 1.7f;
    public const float CaptainBehindMetres = 1.5f;
    public const float CaptainAsideMetres = 3.8f;
    public const float SpacingMetres = 2f;
    public const float WaitShortenedSeconds = 1f;
    public const float MinLineWaitSeconds = 0.6f;

    /// <summary>
    /// Offsets are ordered outward in plus/minus pairs, starting straight on at 0, so earlier
    /// entries stay closer to the base direction.
    /// </summary>
    public static readonly float[] ShotTurns = { 0f, 0.3f, -0.3f, 0.6f, -0.6f, 0.9f, -0.9f, 1.25f, -1.25f };
    public static readonly float[] ShotReaches = { 1f, 0.8f, 1.3f, 0.6f, 1.65f };
    public static readonly float[] ShotLifts = { 0f, 1.5f, 3.5f };
    /// <summary>
    /// The second half repeats the same small offsets around PI, which covers the opposite side
    /// after the near side.
    /// </summary>
    public static readonly float[] SideTurns = { 0f, 0.3f, -0.3f, 0.6f, -0.6f, MathF.PI, MathF.PI + 0.3f, MathF.PI - 0.3f, MathF.PI + 0.6f, MathF.PI - 0.6f };
    public static readonly Vector3 SmokeColour = new(0.28f, 0.27f, 0.27f);
    public static readonly StoryLine[] PointLines = { new StoryLine("GUARD", "THERE - BY THE MOTORCAR. A MAN, DOWN.", "") };
    public static readonly float[] LaughTurns = { 0.9f, -0.9f, 1.05f, -1.05f, 0.75f, -0.75f, 1.2f, -1.2f };
    public static readonly float[] PastTheEdgeMetres = { 6f, 12f, 18f, 26f };

    /// <summary>
    /// Converts metres to world units. Every placement below passes through this, so literals such
    /// as V(1.8f) are also metres.
    /// </summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>How far up the smoke has risen, eased from 0 to 1.</summary>
    public static float SmokeRise(float seconds)
    {
        // A smoothstep over 6.5 seconds: it starts and ends with zero speed and is clamped outside
        // that range. At 3.25 s, t = 0.5 and the result is 0.5 × (3 − 1) = 0.5; from 6.5 s on, the
        // result stays at 1.
        float t = Math.Clamp(seconds / 6.5f, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Returns the perpendicular distance from a point standOff along the axis to the straight line
    /// from the origin to a point (standOff + back) along and aside across. With back 3, aside 1.9
    /// and standOff 1.9, this is 3.61 / √(4.9² + 1.9²) ≈ 0.69.
    /// </summary>
    public static float ShoulderClearance(float back, float aside, float standOff) =>
        aside * standOff / MathF.Sqrt((standOff + back) * (standOff + back) + aside * aside);

    /// <summary>
    /// Works on the ground plane only, ignoring height. A near-zero offset or facing counts as in
    /// front. The dot &gt; −0.2 test accepts offsets up to about 101.5° from the facing, which is
    /// slightly behind the side.
    /// </summary>
    public static bool InFrontOf(Vector3 offset, Vector3 facing)
    {
        var flatOffset = new Vector2(offset.X, offset.Z);
        var flatFacing = new Vector2(facing.X, facing.Z);
        if (flatOffset.LengthSquared() < 1e-6f || flatFacing.LengthSquared() < 1e-6f)
            return true;
        return Vector2.Dot(Vector2.Normalize(flatOffset), Vector2.Normalize(flatFacing)) > -0.2f;
    }

    /// <summary>
    /// Being seen dominates the score. Reach is a multiple, so ln makes 0.8 and 1.25 cost the same.
    /// Lift is weighted by SceneSmokeScale (0.4). Example: seen 1, turn 0.3, reach 0.8 and lift 1.5
    /// give 10 − 0.6 − 0.33 − 0.6 ≈ 8.47.
    /// </summary>
    public static float ShotScore(float seen, float turn, float reach, float lift) =>
        seen * 10f - MathF.Abs(turn) * 2f - MathF.Abs(MathF.Log(reach)) * 1.5f - lift * SceneSmokeScale;

    /// <summary>
    /// Tests whether the sight line from from to to passes through a standing body. The body is
    /// treated as an upright cylinder at feet, with a radius of 0.5 m and a height of tall.
    /// </summary>
    public static bool BodyInTheWay(Vector3 from, Vector3 to, Vector3 feet, float tall)
    {
        Vector3 ray = to - from;
        var flatRay = new Vector2(ray.X, ray.Z);
        var fromFeet = new Vector2(from.X - feet.X, from.Z - feet.Z);
        float lengthSquared = flatRay.LengthSquared();
        if (lengthSquared < 1e-6f)
            return false;
        // Finds the fraction along the flat ray that is closest to the feet, where 0 is from and 1
        // is to.
        float along = -Vector2.Dot(fromFeet, flatRay) / lengthSquared;
        // Closest points within 2% of either end are ignored, so a body standing right at the
        // camera or at the target does not count as blocking.
        if (along <= 0.02f || along >= 0.98f)
            return false;
        // fromFeet + flatRay × along is the vector from the feet to that closest point. A body
        // farther than 0.5 m from the line is clear.
        if ((fromFeet + flatRay * along).Length() > V(0.5f))
            return false;
        // Takes the height of the ray at the closest point. It blocks only if that height lies
        // between the feet and the top of the body.
        float height = from.Y + ray.Y * along;
        return height > feet.Y && height < feet.Y + tall;
    }

    public static Vector3 ChimneyOffset(int chimney)
    {
        if (chimney <= 0)
            return Vector3.Zero;
        // Chimney 0 is the centre. Others start at 0.7 rad and step by half a turn, 9 m out, so
        // chimney 1 sits at 0.7 rad and chimney 2 on the opposite side at 0.7 + π.
        float angle = (chimney - 1) * MathF.Tau / 2f + 0.7f;
        return new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * V(9f);
    }

    /// <summary>
    /// Grows linearly with distance and is clamped to [0.4, 1]. At 85 m or nearer it is 0.4, at 170
    /// m it is 0.8, and from 212.5 m on it is 1.
    /// </summary>
    public static float SceneSmokeScaleAt(float metres) =>
        Math.Clamp(SceneSmokeScale * metres / SceneSmokeMetres, SceneSmokeScale, 1f);

    /// <summary>
    /// The fraction gone ramps from clearToMetres to goneAtMetres. If that range is empty or
    /// inverted, it becomes a step at clearToMetres. The result runs from 0.25 to 1: with edge 30,
    /// clear 20 and gone-at 40, gone is 0.5 and the result is 0.625.
    /// </summary>
    public static float SceneSmokeShrink(float edgeMetres, float clearToMetres, float goneAtMetres)
    {
        float gone = goneAtMetres > clearToMetres
            ? Math.Clamp((edgeMetres - clearToMetres) / (goneAtMetres - clearToMetres), 0f, 1f)
            : edgeMetres < clearToMetres ? 0f : 1f;
        return SceneSmokeTownInSight + SceneSmokeHaze * gone;
    }

    public static float PlumeHeightMetres => 84f;

    /// <summary>
    /// Starts at 8 m wide and grows by 12% of that per unit of age. At age 10 the width is 8 × 2.2
    /// = 17.6 m.
    /// </summary>
    public static float PuffWidthMetres(float age) => 8f * (1f + Grow * age);

    public static StoryLine[] MayorLines(string mayor) => new[]
    {
        new StoryLine(mayor, "I DON'T KNOW YOUR FACE. YOU'RE NOT FROM AROUND HERE - WHERE ARE YOU FROM?", "THE SEA. MY BOAT WAS WRECKED ON THE COAST - BUT THAT'S NOT WHY I'M HERE."),
        new StoryLine(mayor, "THEN WHY ARE YOU HERE?", "WE WERE ATTACKED ON THE ROAD OUT OF TOWN. BANDITS, OUT OF THE GRASS. A FARMER IS DEAD."),
        new StoryLine(mayor, "BANDITS, THIS CLOSE TO TOWN? I'LL GATHER A RESPONSE PARTY. COME WITH ME - YOU'LL SHOW US THE PLACE.", ""),
    };

    public static StoryLine[] BriefingLines(string mayor) => new[]
    {
        new StoryLine(mayor, "YOU TWO - WITH ME. BANDITS ON THE ROAD OUT OF TOWN, AND A FARMER DOWN. KEEP YOUR EYES ON THE GRASS.", ""),
    };

    public static StoryLine[] QuestionLines(string mayor) => new[]
    {
        new StoryLine(mayor, "YOU MENTIONED A SECOND BODY?", ""),
    };

    public static StoryLine[] AskedAgainLines(string mayor) => new[]
    {
        new StoryLine(mayor, "I ASKED YOU SOMETHING. YOU MENTIONED A SECOND BODY?", "NO. THERE WAS ONLY ONE."),
        new StoryLine(mayor, "OKAY. I APPRECIATE YOU REPORTING THIS - AND SLAYING THE BANDITS THAT AMBUSHED YOU. DO YOU NORMALLY KILL HORDES OF MEN?", ""),
        new StoryLine(mayor, "WELL, WE COULD ALWAYS USE A GOOD FIGHTER LIKE YOU AROUND. IF YOU'RE INTERESTED, WE'D LIKE YOU TO STAY AND HELP US WITH THE BANDIT PROBLEM.", "I'M TRYING TO GET TO THE FAR LANDS - NOT SETTLE DOWN."),
        new StoryLine(mayor, "HAHA! THE FAR LANDS! BOYS, DID YOU HEAR THAT? HE THINKS HE'S GOING TO THE FAR LANDS!", ""),
        new StoryLine(mayor, "THERE ARE NO FAR LANDS, FRIEND. THEY'RE A FAIRY TALE - STORIES TOLD TO LURE YOUNG TRAVELLERS OUT HERE TO SETTLE THE REGION. EVERY ONE WHO CAME LOOKING FOR THEM IS STILL HERE, FARMING.", ""),
        new StoryLine(mayor, "TELL YOU WHAT - YOU'RE GOING TO NEED A FULL SET OF GEAR IF YOU'RE EVER GOING TO GET ANYWHERE OUTSIDE THIS AREA.", ""),
        new StoryLine(mayor, "HEAD BACK TO TOWN AND TALK TO OUR ARMORER - HE'LL GET YOU SET UP RIGHT. AND MAYBE YOU CAN PAY US BACK WITH SOME MORE OF THOSE FIGHTING SKILLS OF YOURS.", ""),
    };

    /// <summary>Where guard <paramref name="i"/> stands behind the mayor, as seen from the captain.</summary>
    public static Vector3 BehindTheMayor(Vector3 captain, Vector3 mayor, int i)
    {
        // Side is the back direction turned a quarter turn in the ground plane. The two guards are
        // therefore placed left and right of the line from the captain through the mayor.
        Vector3 back = WrenScene.Flat(mayor - captain);
        var side = new Vector3(-back.Z, 0f, back.X);
        // The guards stand 1.8 m beyond the mayor, away from the captain. Guard 0 is half of 2.4
        // m, or 1.2 m, to one side, and any other index is 1.2 m to the other side.
        return mayor + back * V(1.8f) + side * V((i == 0 ? 0.5f : -0.5f) * AskGuardsApartMetres);
    }

    public static float LeadWalkMetres => 11f;

    public static (Vector3, Vector3, Vector3, Vector3) Arriving(Vector3 front, Vector3 heading)
    {
        // Keeps the lead and guard slots of Formation but replaces the fourth slot with a point 3
        // m ahead along the heading.
        var (lead, guardA, guardB, _) = Formation(front, heading);
        return (lead, guardA, guardB, front + heading * V(3f));
    }

    public static (Vector3, Vector3, Vector3, Vector3) Formation(Vector3 front, Vector3 heading)
    {
        // Slots are the lead at front, then two guards 3 m back and 1.7 m to each side, then a
        // fourth slot 1.5 m back and 3.8 m to one side. Side is assumed to be at right angles to
        // heading in the ground plane.
        var side = new Vector3(-heading.Z, 0f, heading.X);
        return (
            front,
            front - heading * V(3f) + side * V(1.7f),
            front - heading * V(3f) - side * V(1.7f),
            front - heading * V(1.5f) + side * V(3.8f));
    }

    public static void MoveOnUnanswered(IncidentRun run, StoryTalk talk, float dt)
    {
        // A property cannot be passed by ref, so the timer is copied out, advanced and then
        // written back.
        float unanswered = run.Unanswered;
        MoveOnUnanswered(ref unanswered, talk, dt);
        run.Unanswered = unanswered;
    }

    /// <summary>Moves a line the player has no reply to on by itself once it has been read - questions wait a little longer.</summary>
    public static void MoveOnUnanswered(ref float unanswered, StoryTalk talk, float dt)
    {
        StoryLine? line = talk.Line;
        // The timer resets whenever there is no line, the line has a reply to choose, or text is
        // still typing. Only a fully shown line with no reply counts down.
        if (line is null || line.Reply.Length > 0 || talk.Typing)
        {
            unanswered = 0f;
            return;
        }
        unanswered += dt;
        // A line ending in '?' waits an extra 1.6 s. For example, if ReadingSeconds gives 3 s, a
        // statement waits 2 s and a question waits 3.6 s.
        if (unanswered < LineWaitSeconds(line.Text) + (line.Text.EndsWith('?') ? 1.6f : 0f))
            return;
        unanswered = 0f;
        talk.Next();
    }

    /// <summary>
    /// One second is taken off the reading time, with a floor of 0.6 s. A reading time of 1.2 s
    /// therefore still waits 0.6 s rather than 0.2 s.
    /// </summary>
    public static float LineWaitSeconds(string text) =>
        MathF.Max(MinLineWaitSeconds, Ambush.ReadingSeconds(text) - WaitShortenedSeconds);

    /// <summary>
    /// A villager is a mayor only with the mayor type and a Site that equals the X and Z of one of
    /// the listed towns.
    /// </summary>
    public static bool MayorOf(Villager person, IEnumerable<(int X, int Z, string Name)> towns) =>
        person.TypeId == MayorType
        && towns.Any(t => t.X == person.Site.Item1 && t.Z == person.Site.Item2);

    public static Vector3 Round(Vector3 middle, Vector3 from, int index, int of, float metres)
    {
        // Angles are measured from the direction of from around middle and stepped by (index + 1)
        // / (of + 1) of a turn. The of points are spread evenly and none falls on the from side:
        // with of = 2, they land at +120° and +240°.
        float angle = MathF.Atan2(from.Z - middle.Z, from.X - middle.X) + (index + 1) * MathF.Tau / (of + 1);
        return middle + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * V(metres);
    }
}
