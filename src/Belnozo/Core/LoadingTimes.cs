using System.Text.Json;

namespace Belnozo.Core;

/// <summary>
/// What each loading stage usually takes on this machine, learned from the waits
/// themselves and kept beside the save.
///
/// A bar drawn against a guessed length comes out wrong about as often as it comes
/// out right -- too slow reads as the game hanging, too fast reads as lying -- so
/// each wait ships with a default length here, and what a finished wait actually
/// took folds back in as the next expectation.
/// </summary>
public sealed class LoadingTimes
{
    /// <summary>
    /// Written into the directory handed to Load, beside the save.
    /// </summary>
    public const string FileName = "loading-times.json";

    /// <summary>The launch: content before the first frame, then the title world.</summary>
    public const string LaunchContent = "launch.content";
    /// <summary>
    /// The title world after a plain launch; the seeded one below has its own, longer expectation.
    /// </summary>
    public const string LaunchWorld = "launch.world";

    public const string LaunchSeededWorld = "launch.seeded-world";

    /// <summary>
    /// A settlement arrival: relighting the rivers, laying the spawn, unpacking what
    /// was carried, the first stretch of streaming.
    /// </summary>
    public const string ArrivalRivers = "arrival.rivers";
    public const string ArrivalSpawn = "arrival.spawn";
    public const string ArrivalUnpack = "arrival.unpack";
    public const string ArrivalStream = "arrival.stream";

    /// <summary>The bounds a stored or recorded length is kept within, in seconds.</summary>
    const float Shortest = 0.05f;
    /// <summary>
    /// A stored length outside 0.05 to 120 seconds is dropped on load, and a recorded one is
    /// clamped into it.
    /// </summary>
    const float Longest = 120f;

    readonly string? _path;
    /// <summary>
    /// Keys compare ordinally, so a wait's name must match its constant exactly, case included.
    /// </summary>
    readonly Dictionary<string, float> _seconds = new(StringComparer.Ordinal);

    /// <summary>
    /// A null path marks times kept only in memory; Save checks it.
    /// </summary>
    LoadingTimes(string? path) => _path = path;

    /// <summary>Times kept only in memory, for waits that have nowhere to write.</summary>
    public static LoadingTimes InMemory() => new(path: null);

    public static LoadingTimes Load(string directory)
    {
        // The file's absence or any failure while reading leaves this empty, so every wait falls
        // back to its default.
        var times = new LoadingTimes(Path.Combine(directory, FileName));
        try
        {
            if (!File.Exists(times._path)) return times;
            // A file holding only JSON null deserializes to null, caught below.
            var stored = JsonSerializer.Deserialize<Dictionary<string, float>>(File.ReadAllText(times._path));
            if (stored is null) return times;
            // Only entries that are finite and in range are kept; the rest fall back to their
            // defaults while the good ones survive.
            foreach (var (wait, seconds) in stored)
                if (float.IsFinite(seconds) && seconds is >= Shortest and <= Longest)
                    times._seconds[wait] = seconds;
        }
        catch (Exception)
        {
            // A worn file only un-learns the waits: the bar falls back to its shipped defaults.
        }
        return times;
    }

    /// <summary>
    /// The length a wait is believed to take -- what was last learned, and failing
    /// that what shipped. A wait with no default of its own is given one second.
    /// </summary>
    public float Expect(string wait) =>
        _seconds.TryGetValue(wait, out var last) ? last
        : Defaults.TryGetValue(wait, out var blessed) ? blessed
        : 1f;

    /// <summary>Fold a finished wait's own length back in: average it equally with what was learned before.</summary>
    public void Record(string wait, float seconds)
    {
        // NaN or infinity would poison the running average for good, so it is never folded in.
        if (!float.IsFinite(seconds)) return;
        seconds = Math.Clamp(seconds, Shortest, Longest);
        // Each new wait carries half the weight: 4 s learned then 8 s recorded gives 6 s, so old
        // lengths fade rather than stick.
        _seconds[wait] = _seconds.TryGetValue(wait, out var last) ? (last + seconds) * 0.5f : seconds;
    }

    /// <summary>
    /// Write the learned lengths to the file. Times kept only in memory write nothing.
    /// </summary>
    public void Save()
    {
        // Times built with InMemory have no file to write.
        if (_path == null) return;
        try
        {
            // Writes the whole file over each time; only learned waits are kept, so a default
            // never gets written out.
            File.WriteAllText(_path, JsonSerializer.Serialize(_seconds, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // A save that cannot be written only costs the next launch what was learned.
        }
    }

    /// <summary>
    /// Shipped defaults for every wait. A wait added later should be given one here
    /// rather than being left to fall back to one second.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, float> Defaults = new Dictionary<string, float>
    {
        [LaunchContent] = 3.0f,
        [LaunchWorld] = 1.0f,
        [LaunchSeededWorld] = 10.0f,
        [ArrivalRivers] = 8.0f,
        [ArrivalSpawn] = 6.0f,
        [ArrivalUnpack] = 5.0f,
        [ArrivalStream] = 2.0f,
    };
}
