namespace Belnozo.Core;

/// <summary>What one applied step did, so a run that ends early can be undone:
/// when <see cref="Replaced"/> is set, <see cref="Aside"/> holds what <see cref="Target"/> was
/// before the step; otherwise the step put something new at <see cref="Target"/>.</summary>
internal sealed record JournalEntry(bool Replaced, string Target, string Aside);

/// <summary>The record a half-finished apply leaves behind, so the run can be undone.
///
/// Every line is flushed to disk when it is written.</summary>
internal sealed class ApplyJournal : IDisposable
{
    public const string FileName = "journal.txt";
    public const string DoneLine = "done";

    public const string StuckName = "journal-stuck.txt";

    public string Path { get; }
    public List<JournalEntry> Entries { get; } = [];
    private FileStream? _file;

    public ApplyJournal(string path)
    {
        Path = path;
        // Created over any journal left by an earlier run.
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // A buffer size of 1 with write-through means each line reaches the disk before the
            // step it records goes ahead. Mode Create truncates an older journal.
            _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1,
                FileOptions.WriteThrough);
            // The header's fourth space-separated word is the process id that Read parses back.
            Write($"journal 1 pid {Environment.ProcessId}");
        }
        catch { _file = null; } // without it the run still works, it just cannot undo if cut off
    }

    public void Add(JournalEntry entry)
    {
        Entries.Add(entry);
        // Tab-separated so paths with spaces stay one field; a path holding a tab would give more
        // than three fields and be dropped by Read.
        Write($"{(entry.Replaced ? "move" : "new")}\t{entry.Target}\t{entry.Aside}");
    }

    public void Done() => Write(DoneLine);

    private void Write(string line)
    {
        if (_file == null) return;
        try
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            _file.Write(bytes);
            // Flushed per line so an interrupted run leaves every finished step on disk.
            _file.Flush(flushToDisk: true);
        }
        catch { _file = null; } // a full disk does not stop the run itself
    }

    /// <summary>Closes the file, clearing it away too if asked.</summary>
    public void Close(bool clear)
    {
        _file?.Dispose();
        _file = null;
        if (!clear) return;
        try { File.Delete(Path); } catch { }
    }

    public void Dispose() => Close(clear: false);

    /// <summary>Reads a journal back: its owner's process id, every completed step in the order the
    /// run did them, and whether the run had been marked done. Anything the reader cannot
    /// understand is ignored.</summary>
    public static (int Pid, List<JournalEntry> Entries, bool Done) Read(string path)
    {
        int pid = 0;
        var entries = new List<JournalEntry>();
        bool done = false;
        // Entries stay in written order; undoing a run means walking them backwards.
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.StartsWith("journal ", StringComparison.Ordinal))
            {
                var part = line.Split(' ');
                // A missing or unparsable id leaves pid at 0.
                if (part.Length >= 4) int.TryParse(part[3], out pid);
                continue;
            }
            if (line == DoneLine) { done = true; continue; }
            var f = line.Split('\t');
            if (f.Length == 3 && (f[0] == "move" || f[0] == "new"))
                entries.Add(new JournalEntry(f[0] == "move", f[1], f[2]));
        }
        return (pid, entries, done);
    }

    /// <summary>Reverses one completed step, leaving the tree as it was before the run got there.
    /// Throws if it cannot.</summary>
    public static void Undo(JournalEntry entry, UpdateRetry retry)
    {
        // Undo is safe to repeat: the aside is moved back only while it still exists, and Delete
        // ignores a missing target.
        if (entry.Replaced)
        {
            // Nothing was set aside, so there is nothing to put back.
            if (!UpdateFiles.Exists(entry.Aside)) return;
            UpdateFiles.Delete(entry.Target, retry);
            UpdateFiles.Move(entry.Aside, entry.Target, retry);
        }
        else UpdateFiles.Delete(entry.Target, retry);
    }
}
