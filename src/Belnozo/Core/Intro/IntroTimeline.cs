using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Core.Intro;

/// Where the cutscene is, given where the music is. Everything here is a function of one
/// number — the song's position — so the pictures and the words cannot drift apart, and
/// being late is free: there is no clock to be behind.
public sealed class IntroTimeline
{
    /// <summary>
    /// The order of these arrays must match the order of the per-shot lengths in the config, index
    /// for index.
    /// </summary>
    private static readonly IntroShot[] OpeningShots =
    [
        IntroShot.EyeOfTheStorm, IntroShot.Broadside, IntroShot.Helm, IntroShot.BowOn,
        IntroShot.IntoPosition,
    ];

    private static readonly IntroShot[] TitleShots =
        [IntroShot.Funnel, IntroShot.TheWord, IntroShot.Grabbed, IntroShot.IntoTheSky];

    private static readonly IntroShot[] LandingShots =
        [IntroShot.Thrown, IntroShot.Impact, IntroShot.Plains, IntroShot.GetUp];

    public IntroTimeline(IntroConfig config) => Config = config;

    public IntroConfig Config { get; }

    public float CardEnds => Config.CardSeconds;

    public float OpeningEnds => Config.CardSeconds + Config.OpeningShotSeconds.Sum();

    public float TitleLength => Config.TitleShotSeconds.Sum();

    public float LandingLength => Config.LandingShotSeconds.Sum();

    public float SecondCutsceneLength => TitleLength + LandingLength;

    /// Song seconds at which the player takes control.
    public float ControlAt => OpeningEnds + Config.MinigameSeconds + SecondCutsceneLength;

    /// The minigame length that makes the cutscene end at `songSeconds`.
    public float MinigameForSongEnd(float songSeconds) => songSeconds - OpeningEnds - SecondCutsceneLength;

    /// Where the song's position puts the picture: the part, the shot, and how far through it.
    /// Past the opening shots this is the run.
    public IntroMoment BeforeRun(float songSeconds)
    {
        if (songSeconds < Config.CardSeconds)
            return new IntroMoment(IntroPart.Card, IntroShot.None, songSeconds, Config.CardSeconds);
        IntroMoment? opening = Walk(IntroPart.Opening, OpeningShots, Config.OpeningShotSeconds,
            songSeconds - Config.CardSeconds);
        // Once past the opening, the Run moment carries zero seconds. The run keeps its own time.
        return opening ?? new IntroMoment(IntroPart.Run, IntroShot.None, 0f, Config.MinigameSeconds);
    }

    /// Seconds measured from when the minigame ends.
    public IntroMoment AfterRun(float afterSeconds)
    {
        IntroMoment? title = Walk(IntroPart.Title, TitleShots, Config.TitleShotSeconds, afterSeconds);
        if (title != null) return title.Value;
        IntroMoment? landing = Walk(IntroPart.Landing, LandingShots,
            Config.LandingShotSeconds, afterSeconds - TitleLength);
        // Done has zero length, so Through reads it as 1.
        return landing ?? new IntroMoment(IntroPart.Done, IntroShot.None, 0f, 0f);
    }

    /// Whether the run is within a dip's length of its end.
    public bool Closing(float runSeconds) => runSeconds >= Config.MinigameSeconds - IntroShots.DipSeconds;

    /// What comes after the shot the camera is in. The opening ends with none after its last
    /// shot; the title shots run on into the landing shots, and the last of those has none.
    public static IntroShot Next(IntroShot shot)
    {
        int opening = Array.IndexOf(OpeningShots, shot);
        if (opening >= 0) return opening + 1 < OpeningShots.Length ? OpeningShots[opening + 1] : IntroShot.None;

        // Title and landing form one chain, so IntoTheSky is followed by Thrown and a dip can
        // close across the part boundary.
        IntroShot[] all = [.. TitleShots, .. LandingShots];
        int at = Array.IndexOf(all, shot);
        return at < 0 || at + 1 >= all.Length ? IntroShot.None : all[at + 1];
    }

    /// The `afterSeconds` value where a shot begins; for a shot in neither list, the length
    /// of both parts together.
    public float AfterRunStartOf(IntroShot shot)
    {
        float at = 0f;
        for (int i = 0; i < TitleShots.Length; i++)
        {
            if (TitleShots[i] == shot) return at;
            at += Config.TitleShotSeconds[i];
        }
        for (int i = 0; i < LandingShots.Length; i++)
        {
            if (LandingShots[i] == shot) return at;
            at += Config.LandingShotSeconds[i];
        }
        return at;
    }

    /// How the card's lines fade in, and when and how fast they fade out.
    public const float LineFadeSeconds = 0.5f;
    public const float LinesOutBefore = 1.4f;
    public const float LinesOutSeconds = 0.9f;

    /// Alpha for line `index` at this song position: up over its own half second, down as
    /// the picture takes the screen.
    public float LineAlpha(int index, float songSeconds)
    {
        if (index < 0 || index >= Config.LineSeconds.Count) return 0f;
        float up = Math.Clamp((songSeconds - Config.LineSeconds[index]) / LineFadeSeconds, 0f, 1f);
        // All lines fade together, starting 1.4 s before the card ends and reaching zero 0.5 s
        // before it ends. With a 10 s card, alpha is 1 until 8.6 s and 0 from 9.5 s.
        float down = Math.Clamp((Config.CardSeconds - LinesOutBefore + LinesOutSeconds - songSeconds)
            / LinesOutSeconds, 0f, 1f);
        return MathF.Min(up, down);
    }

    /// 0..1 across a line's settling beat after it comes on.
    public float LineSettle(int index, float songSeconds)
    {
        if (index < 0 || index >= Config.LineSeconds.Count) return 1f;
        // This settles over 0.18 s after the line's start time.
        return Math.Clamp((songSeconds - Config.LineSeconds[index]) / 0.18f, 0f, 1f);
    }

    private static IntroMoment? Walk(IntroPart part, IntroShot[] shots, List<float> lengths, float seconds)
    {
        // A negative time means the part has not begun yet.
        if (seconds < 0f) return null;
        float at = 0f;
        for (int i = 0; i < shots.Length; i++)
        {
            float length = lengths[i];
            // With lengths 2 and 3, time 2.0 falls in shot 2 at 0 s. Each start is inclusive and
            // each end is exclusive.
            if (seconds < at + length)
                return new IntroMoment(part, shots[i], seconds - at, length);
            at += length;
        }
        // A null result means the time is past every shot.
        return null;
    }
}
