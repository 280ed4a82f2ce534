/*
 * Runs one library housekeeping subcommand and returns it as a process exit code. It optionally
 * repoints the content root, then opens an OfficialJournal over that root and the library URL and
 * waits for the journal to be ready. After that it hands the journal to one handler and saves the
 * journal's state in the finally block, even if the handler throws. Handlers block on the
 * journal's async calls and return 0 for success, 1 for a library failure or saves left waiting,
 * and 2 for bad usage.
 */
namespace Belnozo.Core;

/// <summary>The official library's housekeeping words:
/// <c>Belnozo --library where|sign-in|sign-out|status|pull|send|outbox|flush</c>.</summary>
public static class OfficialCli
{
    public static int Run(string[] args)
    {
        // args[0] is the switch that led here, so the subcommand is args[1]; a bare "--library"
        // behaves as "where".
        var verb = args.Length > 1 ? args[1] : "where";
        var home = OfficialHome.Url;
        var content = Option(args, "--content");
        // The path is made absolute against the current directory, and it is assigned before
        // Paths.ContentRoot is read for the journal.
        if (content is not null) Paths.ContentRootOverride = Path.GetFullPath(content);
        using var journal = new OfficialJournal(Paths.ContentRoot, home, OfficialHome.SignedIn(home));
        journal.Start(false);
        // The first look at the folder is what the other words act on.
        while (!journal.Ready) System.Threading.Thread.Sleep(20);
        try
        {
            // "sign-in" without a NAME falls through to Usage and returns 2. "send" without --note
            // uses "SENT FROM " plus the machine name as its note.
            return verb switch
            {
                "where" => Where(journal),
                "sign-in" when args.Length > 2 => SignIn(journal, args[2]),
                "sign-out" => SignOut(journal),
                "status" => Status(journal),
                "pull" => Pull(journal, args.Contains("--take-official")),
                "send" => Send(journal, Option(args, "--note") ?? "SENT FROM " + OfficialHome.Machine, Option(args, "--only"), args.Contains("--dry")),
                "outbox" => Outbox(journal),
                "flush" => Flush(journal),
                _ => Usage(),
            };
        }
        finally { journal.SaveState(true); }
    }

    private static string? Option(string[] args, string name)
    {
        // Only the first occurrence of the option counts.
        var i = Array.IndexOf(args, name);
        // The option returns null when the name is absent or is the last argument. Otherwise it
        // takes the next token as is, so ["--note", "--dry"] yields "--dry".
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: Belnozo --library where | sign-in NAME | sign-out | status | pull [--take-official] | send [--note TEXT] [--only PATTERN,...] [--dry] | outbox | flush");
        return 2;
    }

    private static int Where(OfficialJournal journal)
    {
        Console.WriteLine("library:  " + journal.Url);
        Console.WriteLine("content:  " + journal.ContentRoot);
        Console.WriteLine("ledger:   " + OfficialHome.RootFolder(journal.ContentRoot, journal.Url));
        // An empty Name is shown as a key taken from BW_LIBRARY_KEY rather than as a blank.
        Console.WriteLine(journal.SignIn is { } you ? "signed in as " + (you.Name.Length > 0 ? you.Name : "(a key from BW_LIBRARY_KEY)") + " on " + you.Machine : "not signed in on this computer (Belnozo --library sign-in NAME)");
        Console.WriteLine($"waiting:  {journal.Outbox.Count(p => p.Refused is null)} save(s), {journal.Outbox.Count(p => p.Refused is not null)} refused");
        return 0;
    }

    private static int SignIn(OfficialJournal journal, string name)
    {
        var password = Environment.GetEnvironmentVariable("BW_LIBRARY_PASSWORD");
        // The environment variable wins, and an empty value counts as unset, so the user is
        // prompted. An empty typed answer is then refused below.
        if (password is null or "") { Console.Write("password: "); password = Console.ReadLine(); }
        if (password is null or "")
        {
            Console.Error.WriteLine("no password");
            return 2;
        }
        var answer = journal.SignInAsync(name, password).GetAwaiter().GetResult();
        if (!answer.Ok)
        {
            Console.Error.WriteLine("not signed in: " + answer.Error);
            return 1;
        }
        // A successful answer is taken to mean journal.SignIn is now set, hence the null-forgiving
        // access.
        Console.WriteLine($"signed in as {journal.SignIn!.Name} on {journal.SignIn.Machine} - the key is kept in {OfficialHome.Folder}");
        return 0;
    }

    private static int SignOut(OfficialJournal journal)
    {
        journal.SignOutAsync().GetAwaiter().GetResult();
        Console.WriteLine("signed out; this computer's key is revoked in the library");
        return 0;
    }

    private static int Status(OfficialJournal journal)
    {
        var (answer, comparison, _) = journal.CompareAsync().GetAwaiter().GetResult();
        // A null comparison means the library gave no usable answer, and only the answer's error
        // is shown.
        if (comparison is null) { Console.Error.WriteLine("no answer: " + answer.Error); return 1; }
        Console.WriteLine($"library revision {comparison.Rev}; {comparison.Same} file(s) the same here");
        List("newer in the library (pull brings them in)", comparison.Newer);
        List("new in the library", comparison.OnlyThere);
        List("deleted in the library", comparison.GoneThere);
        List("changed here only (send sends them)", comparison.ChangedHere);
        List("only here", comparison.OnlyHere);
        List("changed here AND in the library", comparison.Both);
        List("different, never in step on this computer", comparison.Unknown);
        List("waiting in the outbox", comparison.Waiting);
        return 0;
    }

    private static void List(string what, List<string> paths)
    {
        // Empty categories print nothing. At most 25 paths are printed, so 30 paths give 25 lines
        // plus "... and 5 more".
        if (paths.Count == 0) return;
        Console.WriteLine($"{paths.Count} {what}:");
        foreach (var p in paths.Take(25)) Console.WriteLine("   " + p);
        if (paths.Count > 25) Console.WriteLine($"   ... and {paths.Count - 25} more");
    }

    private static int Pull(OfficialJournal journal, bool takeOfficial)
    {
        var result = journal.PullAsync(takeOfficial).GetAwaiter().GetResult();
        if (!result.Answer.Ok) { Console.Error.WriteLine($"pull stopped: {result.Answer.Error} ({result.Fetched} file(s) in before it)"); return 1; }
        Console.WriteLine($"revision {result.Rev}: {result.Fetched} file(s) in, {result.Removed} taken away");
        // Backup is printed only when the pull replaced local copies and reported where it kept
        // them.
        if (result.Backup is not null) Console.WriteLine("this computer's own copies of what was replaced: " + result.Backup);
        List("left as this computer has them (pull --take-official to take the library's)", result.Kept);
        return 0;
    }

    private static int Send(OfficialJournal journal, string note, string? only, bool dry)
    {
        if (journal.SignIn is null) { Console.Error.WriteLine("not signed in (Belnozo --library sign-in NAME)"); return 1; }
        var (answer, comparison, _) = journal.CompareAsync().GetAwaiter().GetResult();
        if (comparison is null) { Console.Error.WriteLine("no answer: " + answer.Error); return 1; }
        // Only local-side differences are sent. Paths that are newer, new or deleted in the
        // library are left for pull.
        var send = comparison.ChangedHere.Concat(comparison.OnlyHere).Concat(comparison.Both).Concat(comparison.Unknown).ToList();
        if (only is not null and { Length: > 0 })
        {
            var patterns = only.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(p.Replace('\\', '/')).Replace("\\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
            var kept = send.Count;
            send = send.Where(p => patterns.Any(r => r.IsMatch(p))).ToList();
            Console.WriteLine($"{send.Count} of the {kept} differing file(s) match --only; the other {kept - send.Count} stay here, unsent");
        }
        if (send.Count == 0) { Console.WriteLine($"nothing differs from the library (revision {comparison.Rev})"); return 0; }
        // A dry run only lists the paths. A path missing from the content root goes to the library
        // as a delete.
        if (dry) { foreach (var p in send) Console.WriteLine("   would send " + p + (File.Exists(Path.Combine(journal.ContentRoot, p)) ? "" : "  (deleted here: goes as a delete)")); return 0; }
        var queued = journal.Send(send, note);
        Console.WriteLine($"{queued} file(s) going to the library...");
        // Send's exit code is Flush's, so 0 only once the queued saves have gone through.
        return Flush(journal);
    }

    private static int Outbox(OfficialJournal journal)
    {
        var waiting = journal.Outbox;
        Console.WriteLine($"{waiting.Count} save(s) waiting on this computer");
        foreach (var p in waiting) Console.WriteLine($"   {p.At}  {(p.Sha is null ? "DELETE " : "")}{p.Path}  ({p.Where}){(p.Refused is null ? "" : "  REFUSED: " + p.Refused)}");
        return 0;
    }

    private static int Flush(OfficialJournal journal)
    {
        // This waits up to ten minutes. The notices the flush produced are drained and printed
        // afterwards, with "! " marking bad ones.
        var ok = journal.FlushAsync(TimeSpan.FromMinutes(10)).GetAwaiter().GetResult();
        while (journal.TryNotice(out var notice)) Console.WriteLine((notice.Bad ? "! " : "  ") + notice.Text);
        // Refused entries are not counted, so they alone do not stop the command returning 0.
        var waiting = journal.Outbox.Count(p => p.Refused is null);
        Console.WriteLine(ok && waiting == 0 ? $"in step: library revision {journal.Rev}" : $"{waiting} save(s) still waiting on this computer");
        return ok && waiting == 0 ? 0 : 1;
    }
}
