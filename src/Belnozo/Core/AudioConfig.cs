using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>
/// The everyday audio volumes, as authored in <c>audio.json</c> next to each world's
/// other settings. An install with no file reads the defaults below. The Sounds
/// frame's sliders run 0 to 10 and these are fractions, so the conversion is one
/// division by ten.
/// </summary>
public sealed class AudioConfig
{
    public float MasterVolume { get; set; } = 1.0f;
    public float MusicVolume { get; set; } = 0.55f;
    public float SfxVolume { get; set; } = 0.9f;
    public float FootstepVolume { get; set; } = 0.28f;
    public float UiVolume { get; set; } = 0.6f;

    /// <summary>
    /// The wind and water the landscape is always breathing under itself. The frame
    /// still runs 0 to 10, so this stays a fraction like the other dials.
    /// </summary>
    public float NatureVolume { get; set; } = 0.8f;
    public float BabbleVolume { get; set; } = 0.9f;
    public float GruntVolume { get; set; } = 0.9f;
    public float VoiceVolume { get; set; } = 1.0f;

}

/// <summary>
/// The process's answers to <c>audio.json</c> for the world it is serving: one
/// <c>Current</c> object, and a <c>Load</c> that reparses from disk.
/// </summary>
public static class AudioTuning
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>The one object every read on this side of the process shares.</summary>
    public static AudioConfig Current { get; private set; } = new AudioConfig();

    /// <summary>Writes a default <c>audio.json</c> the first time a world runs under
    /// this code, then takes what is on disk at the moment of the call.</summary>
    public static void Load(string contentRoot)
    {
        // The same path FileIn gives.
        var path = Path.Combine(contentRoot, "audio.json");
        try
        {
            // A first run writes the defaults out, so the file exists for later edits.
            if (!File.Exists(path))
                File.WriteAllText(path, JsonSerializer.Serialize(new AudioConfig(), Json));
            // A file holding JSON null reads as the defaults. A missing key keeps its default from
            // the initializer.
            Current = JsonSerializer.Deserialize<AudioConfig>(File.ReadAllText(path), Json) ?? new AudioConfig();
        }
        catch (Exception e)
        {
            Console.WriteLine("audio.json failed to load, using defaults: " + e.Message);
            // Any read or parse failure falls back to defaults, so a bad file never stops the
            // load.
            Current = new AudioConfig();
        }
    }

    /// <summary>The world file the dials are written to.</summary>
    public static string FileIn(string contentRoot) => Path.Combine(contentRoot, "audio.json");

    /// <summary>The scratch the write goes through before its <c>File.Replace</c>.</summary>
    public static string WritingFileIn(string contentRoot) => FileIn(contentRoot) + ".writing";

    /// <summary>Writes a new music volume without touching any other dial, then takes it.</summary>
    public static void SaveMusicVolume(string contentRoot, float volume)
    {
        // The slider value is clamped to a fraction in 0..1 and takes effect in memory before the
        // write, so the dial changes even if saving fails.
        volume = Math.Clamp(volume, 0f, 1f);
        Current.MusicVolume = volume;
        SaveDial(contentRoot, "musicVolume", volume, "the music volume");
    }

    /// <summary>Writes a new nature (landscape) volume without touching any other
    /// dial, then takes it — <see cref="SaveMusicVolume"/>'s shape, one per dial.</summary>
    public static void SaveNatureVolume(string contentRoot, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        Current.NatureVolume = volume;
        SaveDial(contentRoot, "natureVolume", volume, "the nature volume");
    }

    /// <summary>Writes a new babble volume, <see cref="SaveNatureVolume"/>'s shape.</summary>
    public static void SaveBabbleVolume(string contentRoot, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        Current.BabbleVolume = volume;
        SaveDial(contentRoot, "babbleVolume", volume, "the babble volume");
    }

    /// <summary>Writes a new combat-grunt volume, <see cref="SaveNatureVolume"/>'s shape.</summary>
    public static void SaveGruntVolume(string contentRoot, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        Current.GruntVolume = volume;
        SaveDial(contentRoot, "gruntVolume", volume, "the combat grunts' volume");
    }

    /// <summary>Writes a new player-voice volume, <see cref="SaveNatureVolume"/>'s shape.</summary>
    public static void SaveVoiceVolume(string contentRoot, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        Current.VoiceVolume = volume;
        SaveDial(contentRoot, "voiceVolume", volume, "the voice volume");
    }

    /// <summary>Writes a new effects volume, <see cref="SaveNatureVolume"/>'s shape.</summary>
    public static void SaveSfxVolume(string contentRoot, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        Current.SfxVolume = volume;
        SaveDial(contentRoot, "sfxVolume", volume, "the effects volume");
    }

    /// <summary>
    /// Only the named key changes; other keys in the file, including ones AudioConfig lacks, are
    /// kept as they are.
    /// </summary>
    private static void SaveDial(string contentRoot, string key, float volume, string what)
    {
        var path = FileIn(contentRoot);
        var writing = WritingFileIn(contentRoot);
        try
        {
            JsonNode? root = null;
            if (File.Exists(path))
                root = JsonNode.Parse(File.ReadAllText(path));
            // A missing file, or one holding JSON null, starts from the default dials, so the new
            // file is complete.
            root ??= JsonSerializer.SerializeToNode(new AudioConfig(), Json);
            root![key] = volume;
            // The full text goes to the scratch file first, so the real file is never left half
            // written.
            File.WriteAllText(writing, root.ToJsonString(Json));
            // Write to a scratch file, then swap it over the old one.
            if (File.Exists(path))
                File.Replace(writing, path, null);
            else
                File.Move(writing, path);
        }
        catch (Exception e)
        {
            Console.WriteLine("audio.json could not be written, " + what + " will not be remembered: " + e.Message);
            // The scratch file is cleared so a later save starts fresh; a failure to delete it is
            // ignored.
            try { if (File.Exists(writing)) File.Delete(writing); } catch (Exception) { }
        }
    }

    /// <summary>Installs the given dials as current, and hands back the previous ones.</summary>
    public static AudioConfig Swap(AudioConfig config)
    {
        // Callers can restore the returned dials later by swapping them back.
        var prev = Current;
        Current = config;
        return prev;
    }

}

/// <summary>
/// The rule under which a save refuses to write: before the world has started, during
/// the intro, while dead, in a dungeon, in a world boss fight, or while a screen is up
/// unless the game is quitting.
/// </summary>
internal static class AutosaveRules
{
    public static bool Refuses(
        bool worldStarted, bool intro, bool alive, Func<bool> inADungeon, bool worldBossFight, bool screenUp, bool quitting)
        => !worldStarted || intro || !alive || inADungeon() || worldBossFight || (screenUp && !quitting);
}
