using Belnozo.Audio;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Resolves a dungeon's playlist into concrete track names — once, and then
/// caches it.
/// </summary>
public static class DungeonMusic
{
    private static MusicLibrary? _library;
    private static string _cachedKey = "";
    private static IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? _cached;
    private static string _libraryRoot = "";

    /// <summary>
    /// The library for a music folder — built once, and built again only when
    /// the folder changes.
    /// </summary>
    public static MusicLibrary Library(string musicRoot)
    {
        // Only a changed folder rebuilds the library, so every playlist shares one library per
        // root.
        if (_library is not null && _libraryRoot == musicRoot)
        {
            return _library;
        }

        _library = new MusicLibrary(musicRoot);
        _libraryRoot = musicRoot;
        return _library;
    }

    /// <summary>
    /// Drops the library and the cached playlist.
    /// </summary>
    public static void Forget()
    {
        // The library root is left as is; with the library null, the next call builds afresh
        // anyway.
        _library = null;
        _cachedKey = "";
        _cached = null;
    }

    /// <summary>
    /// The playlist as the music system reads it — cached against the print
    /// and the playlist, so the library is walked once, not every frame.
    /// </summary>
    public static IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? Resolve(
        DungeonBlueprint print, string musicRoot)
    {
        DungeonPlaylist playlist = print.Playlist;
        // An empty playlist skips both the cache and the library, and yields null.
        if (playlist.Count == 0)
        {
            return null;
        }

        string key = Key(print.Id, playlist);
        // A hit returns even a cached null, so a playlist naming no reachable track is not
        // searched again.
        if (_cachedKey == key)
        {
            return _cached;
        }

        MusicLibrary library = Library(musicRoot);
        Dictionary<MusicCategory, IReadOnlyList<string>> resolved = new();

        void Add(MusicCategory category, List<string> names)
        {
            if (names.Count == 0)
            {
                return;
            }

            List<string> reached = library.ResolveAll(names);
            if (reached.Count > 0)
            {
                resolved[category] = reached;
            }
        }

        Add(MusicCategory.Dungeon, playlist.Dungeon);
        Add(MusicCategory.Combat, playlist.Combat);
        Add(MusicCategory.Boss, playlist.Boss);

        _cachedKey = key;
        // Null rather than an empty map when no mood reached any track.
        _cached = resolved.Count > 0 ? resolved : null;
        return _cached;
    }

    private static string Key(string id, DungeonPlaylist playlist)
    {
        return string.Join("\u0001", id, string.Join("\u0002", playlist.Dungeon),
            string.Join("\u0002", playlist.Combat), string.Join("\u0002", playlist.Boss));
    }
}
