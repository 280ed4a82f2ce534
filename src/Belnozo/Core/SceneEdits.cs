using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// A change set for block edits. It keeps the before-image of every block an edit
/// touched that was loaded at the time, so that Undo can put those blocks back.
/// </summary>
public sealed class SceneEdits
{
    private readonly Func<int, int, int, bool> _loaded;
    private readonly Func<int, int, int, BlockType> _read;
    private readonly Action<IEnumerable<(int X, int Y, int Z, BlockType T)>> _write;

    private readonly Dictionary<(int, int, int), BlockType> _before = new();

    public int Count => _before.Count;
    public int Restored { get; private set; }
    public bool Noting { get; private set; }

    public SceneEdits(Func<int, int, int, bool> loaded, Func<int, int, int, BlockType> read,
                      Action<IEnumerable<(int X, int Y, int Z, BlockType T)>> write)
    {
        _loaded = loaded;
        _read = read;
        _write = write;
    }

    /// <summary>
    /// Begin discards any set still open without restoring it, and resets Restored.
    /// </summary>
    public void Begin() { _before.Clear(); Restored = 0; Noting = true; }

    /// <summary>Note a block before ANY placement or removal — the first write wins, so a
    /// build stroke that lays five blocks restores back to what was there before the
    /// stroke, not to the state between two of the five.</summary>
    public void Note(int x, int y, int z, BlockType now)
    {
        if (!Noting) return;
        // Only the first note of a block is kept, so a later edit cannot overwrite its
        // before-image. Blocks not loaded at note time are never recorded and so are never
        // restored.
        if (_before.ContainsKey((x, y, z)) || !_loaded(x, y, z)) return;
        _before[(x, y, z)] = _read(x, y, z);
    }

    /// <summary>Drops every noted block that lies where <paramref name="where"/> holds, so
    /// Undo leaves those blocks alone. Returns how many were dropped.</summary>
    public int Forget(Func<int, int, int, bool> where)
    {
        // The keys are copied to a list first, because removing from the dictionary while
        // enumerating its Keys would throw.
        var keys = _before.Keys.Where(c => where(c.Item1, c.Item2, c.Item3)).ToList();
        foreach (var k in keys) _before.Remove(k);
        return keys.Count;
    }

    /// <summary>Puts back every noted block that is still loaded and no longer holds its
    /// noted value, then clears the set. Returns how many were restored.</summary>
    public int End()
    {
        // Noting turns off before restoring, so any Note call made while blocks are written back
        // is ignored.
        Noting = false;
        // For example, with 5 noted blocks, where 1 is unloaded and 1 already holds its noted
        // value, 3 are restored. ToList materializes the list before the set is cleared.
        var live = _before.Where(c => _loaded(c.Key.Item1, c.Key.Item2, c.Key.Item3)
                                      && _read(c.Key.Item1, c.Key.Item2, c.Key.Item3) != c.Value)
                          .Select(c => (c.Key.Item1, c.Key.Item2, c.Key.Item3, c.Value))
                          .ToList();
        // The write callback is never called with an empty batch.
        if (live.Count > 0) _write(live);
        _before.Clear();
        Restored = live.Count;
        return live.Count;
    }
}
