namespace Belnozo.Core;

/// <summary>
/// Which update notes a world has read. The notes come newest first; those not yet seen are
/// <see cref="Pending"/>, in the same order. What was seen rides the save as a list of versions.
/// </summary>
public sealed class UpdateNoteKeeper
{
    readonly List<UpdateNote> _notes = new();
    readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    readonly List<UpdateNote> _pending = new();

    /// <summary>Every note, newest first.</summary>
    public IReadOnlyList<UpdateNote> Notes => _notes;

    /// <summary>The notes not seen yet, newest first.</summary>
    public IReadOnlyList<UpdateNote> Pending => _pending;

    /// <summary>Takes the notes to keep track of; what was seen is left as it was.</summary>
    public void Use(IEnumerable<UpdateNote> notes)
    {
        _notes.Clear();
        _notes.AddRange(notes);
        Refresh();
    }

    /// <summary>A new world: every note counts as seen.</summary>
    public void Fresh()
    {
        _seen.Clear();
        foreach (UpdateNote note in _notes)
        {
            _seen.Add(note.Version);
        }
        Refresh();
    }

    /// <summary>What a save says was seen; a save with no record has seen nothing.</summary>
    public void RestoreFrom(IEnumerable<string>? seen)
    {
        _seen.Clear();
        if (seen != null)
        {
            _seen.UnionWith(seen);
        }
        Refresh();
    }

    /// <summary>Writes the versions seen into a save's list.</summary>
    public void CaptureTo(List<string> seen)
    {
        seen.Clear();
        seen.AddRange(_seen.OrderBy(v => v, StringComparer.Ordinal));
    }

    public bool HasSeen(string version) => _seen.Contains(version);

    public void MarkSeen(UpdateNote note)
    {
        _seen.Add(note.Version);
        Refresh();
    }

    /// <summary>
    /// The versions a host offers to show: each one this copy has a note for is put back up,
    /// unseen. A version with no note is passed over.
    /// </summary>
    public void Offer(IEnumerable<string> versions)
    {
        foreach (string version in versions)
        {
            _seen.Remove(version);
        }
        Refresh();
    }

    void Refresh()
    {
        _pending.Clear();
        _pending.AddRange(_notes.Where(n => !_seen.Contains(n.Version)));
    }
}
