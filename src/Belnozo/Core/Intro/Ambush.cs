using Belnozo.Entities;
using Belnozo.World;
using System.Numerics;

namespace Belnozo.Core.Intro;
public static class Ambush
{
    /// <summary>The ambush song.</summary>
    public const string Song = "story/The Bullet Strikes.mp3";
    /// <summary>
    /// Gain for the ambush song; above 1 makes it louder than the unscaled level.
    /// </summary>
    public const float SongGain = 1.6f;
    // Beats on the wagon, seconds from when the cab heads out.
    public const float TalkAAt = 3.2f;
    public const float FeetAt = 13.9f;
    public const float TalkBAt = 16.3f;
    public const float RiseAt = 29.4f;
    public const float ShotAt = 33.4f;
    /// <summary>
    /// A quarter second after the shot; from here BeatAt reports the fight.
    /// </summary>
    public const float HitAt = 33.65f;
    public const float AimFrom = 2.3f;
    public const float SlowSeconds = 1.5f;
    public const float SlowScale = 0.28f;
    public const float EaseBackSeconds = 0.5f;
    public const float SkidSeconds = 1.5f;
    public const float FatherSeconds = 1.9f;
    public const float JumpSeconds = 1.3f;
    public const float EmergeSeconds = 3.2f;
    public const float EmergeWalkMetresPerSecond = 2.4f;
    public const float EmergeStopMetres = 3.5f;
    public const float HideMetres = 9;
    public const string CrouchClip = "grass-crouch";
    public const string RiseClip = "grass-rise";
    public const float RoadCardSeconds = 1.6f;
    public const float RoadFadeSeconds = 1;
    public const float CruiseMetresPerSecond = 3.8f;
    public const float PullAwaySeconds = 3;
    public const float ArenaMetres = 26;
    public const float ArenaSlackMetres = 10;
    public const float WaveNearMetres = 18;
    public const float WaveFarMetres = 23;
    public const float ArrivalClearMetres = 10;
    /// <summary>When each of Wren's lines comes up, in song seconds.</summary>
    public static readonly float[] WrenLineAt = [TalkAAt, 9.2f, TalkBAt, 23.3f];
    public static readonly StoryLine[] WrenOnTheRoad =
    [
        new("WREN", "I HOPE I MEET SOMEONE IN TOWN ONE DAY. SOMEONE KIND, WHO LAUGHS EASY AND WORKS HARD.", ""),
        new("WREN", "FATHER SAYS NOBODY IN TOWN IS GOOD ENOUGH FOR ME. HE SAYS IT EVERY TIME WE GO - THEN BUYS ME A RIBBON.", ""),
        new("WREN", "WE'D RAISE A FAMILY, AND ONE DAY OUR CHILDREN WOULD TAKE OVER FATHER'S FARM. HE'D PRETEND TO HATE IT.", ""),
        new("WREN", "AND YOU - WHEN YOU FIND YOUR FAR LANDS, COME BACK AND TELL US ABOUT THEM. PROMISE ME.", ""),
    ];
    public static readonly StoryLine[] FatherShouts = [new("BRAM", "BANDITS!", "")];
    /// <summary>How long a line stays up: a second, plus a second for every
    /// seventeen characters.</summary>
    public static float ReadingSeconds(string text) => text.Length / 17f + 1;
    /// <summary>Which of Wren's lines is up at a given song time.</summary>
    public static int WrenLineFor(float seconds)
    {
        // Before the second line's time, and at any negative time, the first line is the one
        // returned.
        int line = 0;
        for (var i = 1; i < WrenLineAt.Length; i++)
            if (seconds >= WrenLineAt[i]) line = i;
        return line;
    }
    /// <summary>Which beat the drive is in at a given song time. Before the talk
    /// starts the cab pulls out; after Hit the fight is running.</summary>
    public static DriveBeat BeatAt(float seconds) => seconds switch
    {
        < TalkAAt => DriveBeat.Pullout,
        < FeetAt => DriveBeat.TalkA,
        < TalkBAt => DriveBeat.Feet,
        < RiseAt => DriveBeat.TalkB,
        < ShotAt => DriveBeat.Rise,
        < HitAt => DriveBeat.Shot,
        _ => DriveBeat.Hit,
    };
    /// <summary>The cab does not reach cruising speed the instant the beat starts: it
    /// eases away over the first three seconds. Speed at a song time, out of a cruise -
    /// a smooth ramp.</summary>
    public static float SpeedAt(float seconds, float cruise)
    {
        // Smoothstep over three seconds: at 1.5 s t is 0.5 and the speed is half the cruise; from
        // 3 s on it is the full cruise.
        float t = Math.Clamp(seconds / 3f, 0, 1);
        return cruise * t * t * (3 - 2 * t);
    }
    /// <summary>How far the cab travels up to the shot, at a given cruise.</summary>
    public static float DistanceToShot(float cruise) => cruise * 32.15f;
    public const string GruntDesign = "settler";
    public const string BruteDesign = "blacksmith_2";
    public const string BossDesign = "bandit";
    public const string RifleItem = "steel_jaeger_rifle";
    /// <summary>How many bandits may be on the field at once.</summary>
    public const int FieldSize = 6;
    /// <summary>
    /// One hour, in seconds.
    /// </summary>
    public const float RageHoldSeconds = 60 * 60;
    public const float ArrivalSeconds = 1.2f;
    /// <summary>The size of the opening company.</summary>
    public const int OpeningSize = 4;
    public const string HelmItem = "bandit_helm";
    public const float AftermathQuietSeconds = 20;
    /// <summary>Over once the song has played out, less this much.</summary>
    public const float SongEndSlackSeconds = 1;
    public const float FleeMetresPerSecond = 5.2f;
    public const float FleeGoneMetres = 30;
    public const float FleeGoneSeconds = 9;
    public const float FatherShootSeconds = 2.6f;
    public const float FatherReachMetres = 30;
    public const float FatherDamage = 7;
    public const float FatherHits = 0.6f;
    public const float SquadAt = 0.52f;
    public const float FatherLatest = 0.7f;
    public const float FatherDownBefore = 15;
    public const int SquadSize = 3;
    /// <summary>How many squads are sent in all.</summary>
    public const int MostSquads = 3;
    public const float SquadNearMetres = 13;
    public const float SquadFarMetres = 17;
    public const float SquadRunMetresPerSecond = 5.2f;
    public const float SquadReachMetres = 1.4f;
    public const float SquadRestSeconds = 0.5f;
    public const int FatherBlows = 3;
    public const float SquadAgainSeconds = 6;
    public const float SquadReleaseSeconds = 1.1f;
    public const float ShooterNearMetres = 13;
    public const float ShooterFarMetres = 16;
    public const float ShooterAimSeconds = 1.8f;
    /// <summary>How close the captain must be to Bram to count as guarding him.</summary>
    public const float GuardMetres = 4.5f;
    /// <summary>Target health and damage for a design.</summary>
    public static (float Health, float Damage) Measure(string design) => design switch
    {
        BruteDesign => (18, 1),
        BossDesign => (24, 1),
        _ => (12, 0),
    };
    /// <summary>How far to scale a design's health and damage down to its target.</summary>
    public static (float, float, float) ScalesFor(string design, float designHealth, float designDamage)
    {
        var (health, damage) = Measure(design);
        // Scales are capped at 1, so designs are only ever weakened. The divisor floors stop a
        // division by zero: a design with 0 damage scales by damage / 0.1.
        return (MathF.Min(1, health / MathF.Max(1, designHealth)),
            MathF.Min(1, damage / MathF.Max(0.1f, designDamage)), 1);
    }
    /// <summary>Is the squad worth another post? The first always is; another once
    /// none of the last stands, the cap is not reached and enough time has passed.</summary>
    public static bool SquadDue(int squads, int standing, float now, float lastAt)
        => squads == 0 || (standing == 0 && squads < MostSquads && now - lastAt >= SquadAgainSeconds);
    /// <summary>Whether the captain is in a company's way: struck by the squad, or
    /// close to Bram while some of the squad still stands.</summary>
    public static bool Guarding(bool struckTheSquad, float captainToFatherMetres, int squadStanding)
        => struckTheSquad || (squadStanding > 0 && captainToFatherMetres <= GuardMetres);
    /// <summary>Bearing on flat ground from captain toward Bram; 0 when on top of him.</summary>
    public static float SquadBearing(Vector3 father, Vector3 captain)
    {
        var d = new Vector2(father.X - captain.X, father.Z - captain.Z);
        // Within 0.01 voxels on the flat the direction is unstable, so 0 is returned.
        return d.LengthSquared() > 1e-4f ? MathF.Atan2(d.Y, d.X) : 0;
    }
    /// <summary>The blackout's strength - 0 clear, 1 jet black. While dying it holds
    /// clear, then fades to black; while reviving it fades back out.</summary>
    public static float Blackout(float dying, float reviving, IntroConfig dials)
    {
        // Dying takes priority over reviving; a negative value means that phase is not running.
        if (dying >= 0)
            return Math.Clamp((dying - dials.DeathHoldSeconds)
                              / MathF.Max(0.01f, dials.DeathFadeSeconds), 0, 1);
        if (reviving >= 0)
            return 1 - Math.Clamp(reviving / MathF.Max(0.01f, dials.RestartFadeSeconds), 0, 1);
        return 0;
    }

    /// <summary>The restart is due once the hold and the fade have both run.</summary>
    public static bool RestartDue(float dying, IntroConfig dials)
        => dying >= dials.DeathHoldSeconds + dials.DeathFadeSeconds;
    /// <summary>Spots for a wave around a middle, on loaded ground that is not wet.
    /// Bearings either side of the given one are tried in turn; the wave stands in a
    /// line across the bearing. Null if no bearing is usable.</summary>
    public static List<Vector3>? WavePlaces(Vector3 middle, float bearing, int count,
        Func<float, float, float, float> groundTop, Func<float, float, bool> wet,
        Func<float, float, bool> loaded, Random random, float nearMetres = WaveNearMetres,
        float farMetres = WaveFarMetres)
    {
        // Tries alternate sides around the bearing and go wider: 0, -0.52, +1.04, -1.56 radians,
        // and so on up to twelve tries.
        for (var tries = 0; tries < 12; tries++)
        {
            float angle = bearing + tries * SquadAt * (tries % 2 == 0 ? 1 : -1);
            float distance = V(nearMetres
                + (float)random.NextDouble() * (farMetres - nearMetres));
            var centre = middle + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * distance;
            // Only the centre is checked for loaded ground; the spots beside it are not.
            if (!loaded(centre.X, centre.Z) || wet(centre.X, centre.Z)) continue;
            var spots = new List<Vector3>();
            var across = new Vector3(-MathF.Sin(angle), 0, MathF.Cos(angle));
            for (var i = 0; i < count; i++)
            {
                // Spots are 2.2 metres apart and centred on the line; every second spot stands 1.5
                // metres further out. Example: count 3 gives offsets -2.2, 0, 2.2.
                var spot = centre + across * V((i - (count - 1) * 0.5f) * 2.2f)
                    + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * V(i % 2 * 1.5f);
                // A wet spot moves to the centre, so several spots may stand in the same place.
                if (wet(spot.X, spot.Z)) spot = centre;
                // Height comes from the ground; middle.Y is passed on as its third argument.
                spot.Y = groundTop(spot.X, spot.Z, middle.Y);
                spots.Add(spot);
            }
            return spots;
        }
        return null;
    }
    private static float V(float metres) => WorldScale.ToVoxels(metres);
    /// <summary>Every fourth arrival is a brute, the rest are grunts.</summary>
    public static string ArrivalDesign(int arrival)
        => arrival % 4 == 3 ? BruteDesign : GruntDesign;

    /// <summary>Which arrivals are riflemen, by arrival number - never one that is a brute.</summary>
    public static bool ArrivalRifle(int arrival)
        => arrival % 5 == 2 && ArrivalDesign(arrival) != BruteDesign;
    /// <summary>Another arrival comes when the field has room and the last one is far
    /// enough back.</summary>
    public static bool ArrivalDue(int onTheField, float now, float lastArrivalAt)
        => onTheField < FieldSize && now - lastArrivalAt >= ArrivalSeconds;
    /// <summary>The round is survived by staying up until the song has played out.</summary>
    public static bool Survived(float songSeconds, float songLength)
        => songLength > 0 && songSeconds >= songLength - SongEndSlackSeconds;
    /// <summary>The meter: how much of the song the player stayed up through; a win
    /// counts as all of it.</summary>
    public static float Meter(float songSeconds, float songLength, bool won)
        => won ? 1 : (songLength > 0 ? Math.Clamp(songSeconds / songLength, 0, 1) : 0);
}
