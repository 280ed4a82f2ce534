namespace Belnozo.Audio;

/// <summary>Track layout under the music root: one folder per situation, mp3 or wav.
/// menu holds the ambient the title plays under — it is not an in-game category and
/// stays out of <see cref="AllTracks"/>.</summary>
public sealed class MusicLibrary
{
    public const string MenuFolder = "menu";
    private static readonly string[] SupportedExtensions = [".mp3", ".wav"];

    private readonly Dictionary<MusicCategory, List<string>> _tracks = [];

    public MusicLibrary(string musicRoot)
    {
        // Every enum value gets a list, even an empty one, so the dictionary lookups in HasTracks
        // and TracksFor always find a key.
        foreach (MusicCategory category in Enum.GetValues<MusicCategory>())
            _tracks[category] = TracksIn(Path.Combine(musicRoot, FolderName(category)));

        // The jukebox catalogue — every in-game track, once, by file name.
        List<string> all = [];
        // Group by file name so a track in several category folders appears once; the first copy
        // found wins.
        all.AddRange(_tracks.Values.SelectMany(t => t)
            .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(DisplayName, StringComparer.OrdinalIgnoreCase));
        AllTracks = all;

        MenuTracks = TracksIn(Path.Combine(musicRoot, MenuFolder));
    }

    private static List<string> TracksIn(string folder)
    {
        // Creates a missing folder, so an absent folder yields an empty list instead of throwing.
        Directory.CreateDirectory(folder);
        // Extension match ignores case, so ".MP3" counts; sorting keeps the order stable across
        // runs.
        return Directory.EnumerateFiles(folder)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The menu's ambient candidates.</summary>
    public IReadOnlyList<string> MenuTracks { get; }

    /// <summary>
    /// Any value without its own case, Explore included, maps to "explore".
    /// </summary>
    private static string FolderName(MusicCategory category) => category switch
    {
        MusicCategory.Combat => "combat",
        MusicCategory.Dungeon => "dungeon",
        MusicCategory.Boss => "boss",
        _ => "explore",
    };

    /// <summary>The jukebox catalogue: every in-game track, once.</summary>
    public IReadOnlyList<string> AllTracks { get; }

    public static string DisplayName(string path)
        => Path.GetFileNameWithoutExtension(path);

    /// <summary>Find a track by file name WITH extension ("battle1.wav") or without
    /// ("battle1") — case-insensitively. Tracks are identified by file NAME, so a track
    /// sitting in two category folders is one track everywhere. Null when no such
    /// track exists.</summary>
    public string? Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Exact file name first, then bare name, then the given name with its extension removed,
        // so "battle1.mp3" still finds "battle1.wav".
        return AllTracks.FirstOrDefault(t => string.Equals(Path.GetFileName(t), name, StringComparison.OrdinalIgnoreCase))
            ?? AllTracks.FirstOrDefault(t => string.Equals(DisplayName(t), name, StringComparison.OrdinalIgnoreCase))
            ?? AllTracks.FirstOrDefault(t => string.Equals(DisplayName(t), Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolve a list of names, dropping any that don't resolve.</summary>
    public List<string> ResolveAll(IEnumerable<string> names)
        => names.Select(Resolve).Where(p => p != null).Select(p => p!).ToList();

    public bool HasTracks(MusicCategory category) => _tracks[category].Count > 0;
    public IReadOnlyList<string> TracksFor(MusicCategory category) => _tracks[category];
}
