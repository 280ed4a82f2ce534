using System.Diagnostics;
using System.Globalization;

namespace Belnozo.Core;

/// <summary>
/// Puts a downloaded update in place of the installed files.
/// <para>
/// Unpacking a download is <see cref="UpdateStager"/>'s job; putting the files in place is this one's. Every move is
/// retried, because a file can be held for a moment by another program just after it was written, and every move is
/// recorded in a journal so it can be undone.
/// </para>
/// </summary>
public static class UpdateInstaller
{
    // The player's own worlds and reports live beside the game's content and must survive an update that ships a
    // folder with that name.
    private static readonly string[] HomeOnly =
    [
        "saves", "reports",
    ];

    /// <summary>
    /// A name counts as litter if it is hidden (leading dot), a log, or the loading-times file;
    /// such top-level files in the staging folder are never copied over the install.
    /// </summary>
    private static bool IsLitter(string name) =>
        name.StartsWith('.') || name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("loading-times.json", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matching ignores case, and any name containing "-backup-" is also kept out, so a shipped
    /// folder can never replace a player's backup copy.
    /// </summary>
    private static bool PlayersFolder(string name) =>
        HomeOnly.Contains(name, StringComparer.OrdinalIgnoreCase) ||
        name.Contains("-backup-", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Puts the downloaded files in, keeping the old ones until the last file is in.
    /// <para>
    /// Everything leaving the game's folder moves to a backup first, and every move is written down before it
    /// happens. If a file cannot be replaced, what this run moved is put back in reverse order, so the game starts
    /// as it was.
    /// </para>
    /// </summary>
    public static UpdateApplied Apply(
        string staging, string install, string backup, Action<string> log, ApplyOptions? options = null)
    {
        // A caller that passes no options gets the defaults, including the default retry and no
        // kill switch.
        options ??= new ApplyOptions();
        UpdateRetry retry = options.Retry;
        // The journal sits beside the backup folder.
        var journal = new ApplyJournal(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(backup).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!,
            "journal.txt"));
        // Every path out of the try, success or failure, disposes the journal in the finally
        // block.
        try
        {
            // Step is the one place the apply asks whether to stop, before anything for that step has moved.
            void Step(string label, string target, Action place)
            {
                log(label);
                // A throw here lands in the catch before this step has recorded or moved anything,
                // so the journal ends at the previous step.
                options.BeforeStep?.Invoke(label); // may throw - that is the kill switch asking
                var saved = Path.Combine(backup, Path.GetRelativePath(install, target));
                // A target that did not exist is still recorded, so undo knows to remove what the
                // step placed rather than restore a backup.
                bool existed = UpdateFiles.Exists(target);
                // Recorded before anything moves, so a crash in the middle of the move still tells the next
                // start where both copies are.
                journal.Add(new JournalEntry(existed, target, saved));
                // The old copy leaves before the new one arrives, so place() never writes over a
                // live file.
                if (existed) UpdateFiles.Move(target, saved, retry);
                place();
            }
            // An old backup that cannot be cleared stops the apply here, before anything has moved.
            UpdateFiles.Delete(backup, retry);
            Directory.CreateDirectory(backup);
            var content = Path.Combine(install, "content");
            var newContent = Path.Combine(staging, "content");
            if (!Directory.Exists(content))
            {
                // An empty backup path marks a folder this run created, which undo deletes instead
                // of moving anything back.
                journal.Add(new JournalEntry(false, content, "")); // undo removes it again
                Directory.CreateDirectory(content);
            }

            // Each old file goes to the backup first, so every new file arrives somewhere empty.
            foreach (var file in Directory.EnumerateFiles(staging).Select(Path.GetFileName)!.Order(StringComparer.OrdinalIgnoreCase))
            {
                // The null-forgiving operator is used because the name comes from a real
                // enumerated path.
                if (IsLitter(file!)) continue;
                Step("file " + file, Path.Combine(install, file!), () =>
                    UpdateFiles.Copy(Path.Combine(staging, file!), Path.Combine(install, file!), retry));
            }

            // Sorting ignores case, so the order of steps, and therefore of undo, is the same on
            // every run.
            foreach (var folder in Directory.EnumerateDirectories(staging).Select(Path.GetFileName)!.Order(StringComparer.OrdinalIgnoreCase))
            {
                // The content folder is handled entry by entry below, so it is skipped here, as
                // are hidden folders.
                if (folder!.StartsWith('.') || folder.Equals("content", StringComparison.OrdinalIgnoreCase)) continue;
                Step("folder " + folder, Path.Combine(install, folder!), () =>
                    UpdateFiles.Move(Path.Combine(staging, folder!), Path.Combine(install, folder!), retry));
            }
            if (Directory.Exists(newContent))
            {
                foreach (var folder in Directory.EnumerateDirectories(newContent).Select(Path.GetFileName)!.Order(StringComparer.OrdinalIgnoreCase))
                {
                    // A shipped "saves" or "reports" folder, or any backup-named folder, is
                    // skipped so the player's copy stays where it is.
                    if (PlayersFolder(folder!)) continue;
                    Step("content folder " + folder, Path.Combine(content, folder!), () =>
                        UpdateFiles.Move(Path.Combine(newContent, folder!), Path.Combine(content, folder!), retry));
                }
                // A settings file with known keys is merged with the player's copy instead of being overwritten.
                foreach (var name in Directory.EnumerateFiles(newContent, "*.json").Select(Path.GetFileName)!.Order(StringComparer.OrdinalIgnoreCase))
                {
                    var shipped = Path.Combine(newContent, name!);
                    var target = Path.Combine(content, name!);
                    var keys = UpdateSettings.KeysFor(name!);
                    // Files without known keys are copied as shipped; only files that
                    // UpdateSettings knows are merged.
                    if (keys != null)
                    {
                        // The merge reads the player's copy now, before Step moves it to the
                        // backup, since afterwards the target is gone.
                        var merged = MergedText(shipped, target, keys, retry);
                        Step("content file " + name + " (merged)", target, () => UpdateFiles.Retry(() =>
                            File.WriteAllText(target, merged), retry));
                    }
                    else Step("content file " + name, target, () => UpdateFiles.Copy(shipped, target, retry));
                }
            }
            log("applied");
            // The journal is marked done before it is cleared, so a crash between the two is read
            // as finished rather than interrupted.
            journal.Done();
            journal.Close(clear: true);
            return new UpdateApplied(true, "");
        }
        catch (Exception ex)
        {
            // An UpdateException is already worded; anything else keeps the exception's own name.
            string reason = ex is UpdateException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
            // The count is the number of steps recorded, including the one that failed, since each
            // is journalled before it moves.
            log($"FAILED - {reason} - rolling back {journal.Entries.Count} step(s)");
            // A kill switch did this on purpose: the journal is left for the next start to undo.
            if (options.Killed) return new UpdateApplied(false, Describe(ex));
            // Put back, in reverse, what this run had moved.
            int stuck = 0;
            // Undo runs newest first, so a created content folder is removed only after the
            // folders moved into it are gone.
            for (int i = journal.Entries.Count - 1; i >= 0; i--)
            {
                var entry = journal.Entries[i];
                try { ApplyJournal.Undo(entry, retry); }
                catch (Exception undoX)
                {
                    stuck++;
                    log("  could not undo " + entry.Target + ": " + undoX.Message);
                }
            }
            log(stuck == 0
                ? "rolled back"
                : $"ROLLBACK INCOMPLETE - {stuck} step(s) are still in the backup folder {backup}");
            // With any step stuck, the journal stays on disk so a later recovery can try those
            // steps again.
            if (stuck == 0)
            {
                journal.Done();
                journal.Close(clear: true);
            }
            return new UpdateApplied(false, Describe(ex));
        }
        finally { journal.Dispose(); }
    }
    /// <summary>
    /// What to tell the player about a failure, in one line.
    /// <para>
    /// The two causes a player can fix themselves get their own sentence: a full drive, and a folder another
    /// program is holding open.
    /// </para>
    /// </summary>
    internal static string Describe(Exception ex) => ex switch
    {
        UpdateException => ex.Message, // already worded
        IOException { HResult: unchecked((int)0x80070070) } => DiskFull,                     // ERROR_DISK_FULL
        IOException or UnauthorizedAccessException => InUse,
        _ => ex.GetType().Name + ": " + ex.Message,
    };

    /// <summary>
    /// The shipped settings file merged with the player's copy, as the text that goes to disk.
    /// </summary>
    private static string MergedText(string shipped, string player, IReadOnlyList<string> keys, UpdateRetry retry)
    {
        // Stays empty only if every read attempt fails, in which case Retry is expected to throw
        // rather than return.
        var theirsOrGame = "";
        UpdateFiles.Retry(() => theirsOrGame = File.ReadAllText(shipped), retry);
        string? theirs = null;
        try
        {
            if (File.Exists(player)) UpdateFiles.Retry(() => theirs = File.ReadAllText(player), retry);
        }
        catch (Exception) { theirs = null; } // a file that will not read is the same as one that is not there
        // A null player copy means the merge starts from the shipped text alone.
        return UpdateSettings.Merge(theirsOrGame, theirs, keys);
    }


    private const string DiskFull = "THE DRIVE IS FULL. FREE SOME SPACE AND TRY AGAIN.";
    private const string InUse =
        "SOMETHING ELSE IS USING THE GAME FOLDER. CLOSE ANY OTHER COPY OF BELNOZO AND ANY WINDOW SHOWING ITS FILES, THEN TRY AGAIN.";

    /// <summary>
    /// Staging defaults to the folder of the running executable, because the handover starts the
    /// staged copy of the game.
    /// </summary>
    public static int Run(string[] args) => Run(args, Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "",
        info => Process.Start(info) != null, UpdateRetry.Default, TimeSpan.FromSeconds(60));

    internal static int Run(string[] args, string staging, Func<ProcessStartInfo, bool> start, UpdateRetry retry, TimeSpan wait)
    {
        // Argument 0 is the flag, 1 the install folder and 2 the process id; NumberStyles.None
        // rejects signs and spaces, so a negative id returns 2.
        if (args.Length < 3 || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int pid))
            return 2;
        // Trailing separators are trimmed so a path like "C:\Game\" compares and combines the same
        // as "C:\Game".
        var install = args[1].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(install)) return 3;

        // The console window is gone once the game restarts, so everything is also written to a log file.
        string folder = UpdateStager.FolderIn(install), logPath = Path.Combine(folder, "update.log");
        void Log(string line)
        {
            Console.WriteLine(line);
            // Logging never fails the apply; a log file that cannot be written is skipped
            // silently.
            try { Directory.CreateDirectory(folder); File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}"); }
            catch (Exception) { }
        }
        UpdateApplied outcome;
        int release = 0; // what this apply set out to be, so the result can say which release it is about
        try
        {
            staging = staging.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Read before the apply moves staged folders away, since afterwards the staging folder
            // no longer holds the whole update.
            release = UpdateIdentity.Of(staging).Release;
            Log($"apply-update: release {release} from {staging} into {install}, waiting for process {pid}");
            // The comparison ignores case, matching how the install paths are compared elsewhere
            // in this class.
            if (string.Equals(Path.GetFullPath(staging), Path.GetFullPath(install), StringComparison.OrdinalIgnoreCase))
            {
                // Started from the install folder itself: there is nothing staged to put in.
                outcome = new UpdateApplied(false, "the installer was started from the install folder itself");
            }
            else
            {
                // Runs before the release check, so the game has exited even when the update is
                // refused and then relaunched.
                AwaitOldGame(pid, install, wait, Log);
                // A staged update whose files are not the release it was fetched as is refused before anything moves.
                string? refusal = null;
                if (PromisedRelease(staging) is { } promised)
                {
                    refusal = UpdateStager.ReleaseRefusal(staging, promised);
                    if (refusal != null)
                        Log($"the staged update is release {release} but was fetched as release {promised}");
                }
                // Backups go to "old" inside the update folder, so the journal's path is
                // "journal.txt" in that same folder, the one Recover reads.
                outcome = refusal != null
                    ? new UpdateApplied(false, refusal)
                    : Apply(staging, install, Path.Combine(folder, "old"), Log, new ApplyOptions { Retry = retry });
            }
        }
        catch (Exception ex)
        {
            Log("FAILED - " + ex.GetType().Name + ": " + ex.Message);
            outcome = new UpdateApplied(false, Describe(ex));
        }
        // The result names the release it is about, and is written where the next start of the game reads it.
        string result = outcome.Ok ? "installed release " + release : "failed: " + OneLine(outcome.Reason);
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(ResultPath(install), result);
        }
        catch (Exception) { /* the line still goes to the log below */ }
        Log(result);
        try
        {
            // The game is started again whether the apply worked or not, so the player is never
            // left without it running.
            Log(start(RelaunchInfo(install)) ? "started the game again" : "the game would not start again");
        }
        catch (Exception ex) { Log("could not start the game again: " + ex.Message); }
        // Exit codes: 0 installed, 1 failed or refused, 2 bad arguments, 3 install folder missing.
        return outcome.Ok ? 0 : 1;
    }

    /// <summary>The release a staging folder promises by its name, which is all the name means.</summary>
    internal static int? PromisedRelease(string staging)
    {
        // For example, "staging-42" promises release 42; "staging-0", "staging-x" or any other
        // name promises nothing.
        var name = Path.GetFileName(staging.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
        return name.StartsWith("staging-", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(name["staging-".Length..], System.Globalization.NumberStyles.None,
                   CultureInfo.InvariantCulture, out int release) && release > 0
            ? release
            : null;
    }

    /// <summary>
    /// What was found where an interrupted apply had been.
    /// </summary>
    internal enum Recovery { None, PutBack, Stuck }

    /// <summary>
    /// Undoes an apply that was interrupted, as its journal records it.
    /// <para>
    /// A journal that is marked done is simply removed, and one whose owner is still running is left alone. A journal
    /// whose steps could not all be undone is kept as <c>journal-stuck.txt</c>, so the files are not moved a second time.
    /// </para>
    /// </summary>
    internal static Recovery Recover(string install, UpdateRetry retry, Func<int, bool>? isRunning = null)
    {
        string folder = UpdateStager.FolderIn(install);
        string journalPath = Path.Combine(folder, "journal.txt");
        try
        {
            if (!File.Exists(journalPath)) return Recovery.None;
            var (owner, entries, done) = ApplyJournal.Read(journalPath);
            if (done)
            {
                File.Delete(journalPath);
                return Recovery.None;
            }
            // An owner of 0 names no process, so the journal is recovered without asking.
            if (owner != 0)
            {
                Func<int, bool> running = isRunning ?? ProcessRunning;
                if (running(owner)) return Recovery.None;
            }
            int stuck = 0;
            var failures = new List<string>();
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                try { ApplyJournal.Undo(entries[i], retry); }
                catch (Exception undoX)
                {
                    stuck++;
                    failures.Add("  could not undo " + entries[i].Target + ": " + undoX.Message);
                }
            }
            string result = stuck == 0
                ? "failed: THE LAST UPDATE WAS INTERRUPTED. YOUR GAME WAS PUT BACK AS IT WAS, AND YOUR SAVED WORLDS ARE SAFE."
                : "failed: THE LAST UPDATE WAS INTERRUPTED AND PART OF IT COULD NOT BE PUT BACK. YOUR SAVED WORLDS ARE SAFE - IF THE GAME MISBEHAVES, DOWNLOAD IT AGAIN.";
            try
            {
                File.WriteAllText(ResultPath(install), result);
                File.AppendAllText(Path.Combine(folder, "update.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  recovery: an update was interrupted; {entries.Count} step(s), {stuck} could not be undone{Environment.NewLine}" +
                    string.Concat(failures.Select(line => line + Environment.NewLine)));
            }
            catch (Exception) { }
            if (stuck == 0)
            {
                File.Delete(journalPath);
                return Recovery.PutBack;
            }
            // Renamed rather than deleted, so the next start does not undo the same steps again on
            // top of partly restored files.
            File.Move(journalPath, Path.Combine(folder, "journal-stuck.txt"), overwrite: true);
            return Recovery.Stuck;
        }
        catch (Exception ex)
        {
            // Any failure while reading or undoing leaves the journal where it is and reports
            // nothing found.
            Console.WriteLine("update: recovery failed (" + ex.Message + ")");
            return Recovery.None;
        }
    }

    /// <summary>
    /// Whether the process the journal names is still running.
    /// <para>
    /// A process that cannot be asked is treated as gone.
    /// </para>
    /// </summary>
    private static bool ProcessRunning(int pid)
    {
        try
        {
            // The using block releases the process handle whichever way the check returns.
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Where the outcome of the last apply is written for the game to read.
    /// </summary>
    public static string ResultPath(string install) => Path.Combine(UpdateStager.FolderIn(install), "result.txt");

    /// <summary>
    /// The command that starts the installed game again.
    /// </summary>
    public static ProcessStartInfo RelaunchInfo(string install) => new()
    {
        FileName = Path.Combine(install, "Belnozo.exe"),
        WorkingDirectory = install, // the game reads its config and content folder relative to the cwd; pin it rather than inherit ours
        UseShellExecute = false,
    };

    /// <summary>
    /// Collapses text to one line, because the result file holds the result as a single line.
    /// </summary>
    private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// What became of the old game: it exited by itself, or it was closed.
    /// </summary>
    internal enum OldGame { Gone, Closed }

    /// <summary>
    /// Waits for the old game to exit, and closes it once the limit has passed.
    /// <para>
    /// The process is looked up by its id, and only a process running the install folder's executable is waited on;
    /// any other process under that id means the old game is already gone.
    /// </para>
    /// </summary>
    internal static OldGame AwaitOldGame(int pid, string install, TimeSpan limit, Action<string> log)
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        // Also what an environment without processes - a sandboxed test run, say - reports, just by a different name.
        catch (ArgumentException) { return OldGame.Gone; }
        catch (InvalidOperationException) { return OldGame.Gone; }
        catch (System.ComponentModel.Win32Exception) { return OldGame.Gone; }
        using (process)
        {
            // The id may have been reused by another process after the game exited.
            if (!IsTheGame(process, install, out string where))
            {
                log($"process {pid} is not the game ({where}) - the old game is gone");
                return OldGame.Gone;
            }
            // A process that exits within the limit counts as gone, the same as one already gone
            // before the wait.
            try { if (process.WaitForExit(limit)) return OldGame.Gone; }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            { return OldGame.Gone; }
            log($"the old game (process {pid}) is still running after {limit.TotalSeconds:0.#} s - closing it");
            try
            {
                // Closed is returned even when Kill fails; the apply then goes on, and its moves
                // are retried.
                process.Kill();
                // Give it time to let go of the files it had open.
                process.WaitForExit(10_000);
            }
            catch (Exception ex) { log("could not close the old game: " + ex.Message); }
            return OldGame.Closed;
        }
    }
    /// <summary>
    /// Whether the process is the game's executable in the install folder.
    /// </summary>
    private static bool IsTheGame(Process process, string install, out string where)
    {
        where = "unknown";
        try
        {
            string? path = process.MainModule?.FileName;
            // A null path cannot be compared, so the process is treated as not the game.
            if (path == null) return false;
            where = path;
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Path.Combine(install, "Belnozo.exe")),
                StringComparison.OrdinalIgnoreCase);
        }
        // The process has exited, or it cannot be looked at.
        catch (Exception) { return false; }
    }
}
