using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Belnozo.Core.Intro;

/// intro.json: the tune, the words over it, the shots laid across it, and the handful of
/// numbers the run reaches for. Every shot length is written in seconds.
public sealed class IntroConfig
{
    // The point in the song, in seconds, that the cutscene is fitted to.
    public const float SongFitSeconds = 111.652f;

    public string? Song { get; set; } = "story/Intro.mp3";

    public List<string>? Lines { get; set; } = [];

    /// Where the captions come on, against the song.
    public List<float>? LineSeconds { get; set; } = [];
    public float CardSeconds { get; set; } = 10f;
    public List<float>? OpeningShotSeconds { get; set; } = [4f, 4f, 4f, 4f, 4f];
    public float MinigameSeconds { get; set; } = 57.652f;
    public float SongVolume { get; set; } = 1f;
    public float EffectsVolume { get; set; } = 0.5f;

    public List<float>? TitleShotSeconds { get; set; } = [3f, 3f, 3f, 3f];
    public List<float>? LandingShotSeconds { get; set; } = [3f, 3f, 3f, 3f];

    public float NightHour { get; set; } = 0f;

    public float CourseHalfWidthMetres { get; set; } = 10f;
    public float ThrottleShare { get; set; } = 0.25f;
    public float ThrottleMetresPerSecondSquared { get; set; } = 4f;
    public float ShipHealth { get; set; } = 1f;
    public float SteerMetresPerSecondSquared { get; set; } = 6f;
    public float SteerDamping { get; set; } = 2f;
    public float WindMetresPerSecondSquared { get; set; } = 8f;
    public float WindRampMetres { get; set; } = 6f;
    public float WreckDamage { get; set; } = 0.5f;
    public float FlotsamDamage { get; set; } = 0.15f;
    public float SharkDamage { get; set; } = 0.3f;
    public float LightningDamage { get; set; } = 0.35f;
    public float CrashGraceSeconds { get; set; } = 1f;
    public float DeathHoldSeconds { get; set; } = 1.5f;
    public float DeathFadeSeconds { get; set; } = 1.5f;
    public float RestartFadeSeconds { get; set; } = 1f;
    public float SkipHoldSeconds { get; set; } = 1f;
}

public static class IntroTuning
{
    /// <summary>
    /// Never-ignore writes every field, so the file created from the defaults lists every setting
    /// for editing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    public static IntroConfig Current { get; private set; } = new();

    public static string FileIn(string contentRoot) => Path.Combine(contentRoot, "intro.json");

    public static void Load(string contentRoot)
    {
        string file = FileIn(contentRoot);
        try
        {
            // A missing file is written out with the defaults, so there is one to edit.
            if (!File.Exists(file))
                File.WriteAllText(file, JsonSerializer.Serialize(new IntroConfig(), Json));
            // Literal "null" in the file deserializes to null, and the defaults are used instead.
            Current = Sane(JsonSerializer.Deserialize<IntroConfig>(File.ReadAllText(file), Json) ?? new IntroConfig());
        }
        catch (Exception e)
        {
            // Any failure, such as unreadable or malformed JSON or a write error, falls back to
            // the defaults without passing them through Sane.
            Console.WriteLine("intro.json failed to load, using defaults: " + e.Message);
            Current = new IntroConfig();
        }
    }

    /// Try an edited tuning, returning the one it replaced.
    internal static IntroConfig Swap(IntroConfig config)
    {
        IntroConfig before = Current;
        Current = Sane(config);
        return before;
    }

    /// Clamps a hand-edited tuning into range and fills what is missing from the defaults.
    /// The shot lists always keep the defaults' count; a missing or too short length takes
    /// the default.
    internal static IntroConfig Sane(IntroConfig c)
    {
            // This relies on the parameterless IntroConfig providing non-null shot lists and line
        // data.
        IntroConfig d = new();
        c.OpeningShotSeconds = Fit(c.OpeningShotSeconds, d.OpeningShotSeconds);
        c.TitleShotSeconds = Fit(c.TitleShotSeconds, d.TitleShotSeconds);
        c.LandingShotSeconds = Fit(c.LandingShotSeconds, d.LandingShotSeconds);
        c.MinigameSeconds = Math.Clamp(c.MinigameSeconds, 5f, 600f);
        c.SongVolume = Math.Clamp(c.SongVolume, 0f, 4f);
        c.ThrottleShare = Math.Clamp(c.ThrottleShare, 0f, 0.5f);
        c.ThrottleMetresPerSecondSquared = Math.Clamp(c.ThrottleMetresPerSecondSquared, 0.5f, 50f);
        c.ShipHealth = Math.Clamp(c.ShipHealth, 0.25f, 10f);
        c.EffectsVolume = Math.Clamp(c.EffectsVolume, 0f, 1f);
        // The card is at least 1 s long. With less than that, the line fade-out window would begin
        // before time zero.
        c.CardSeconds = Math.Max(1f, c.CardSeconds);
        // Only null lists take the defaults. An empty list is kept, and LineAlpha then returns 0
        // for every index.
        c.Lines ??= d.Lines;
        c.LineSeconds ??= d.LineSeconds;
        c.Song = string.IsNullOrWhiteSpace(c.Song) ? d.Song : c.Song;
        return c;
    }

    /// <summary>
    /// The output always has the defaults' count. Extra entries are dropped. A missing entry, or
    /// one of 0.1 s or less, takes the default, so no shot can be too short to dip into.
    /// </summary>
    private static List<float> Fit(List<float>? given, List<float> defaults) =>
        [.. Enumerable.Range(0, defaults.Count)
            .Select(i => given != null && i < given.Count && given[i] > 0.1f ? given[i] : defaults[i])];
}
