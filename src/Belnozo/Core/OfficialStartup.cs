namespace Belnozo.Core;

/// <summary>
///     When the library turns on. This is the single one-time startup facade the game's entry points call;
///     a run may also have no library at all, and then <see cref="OffBecause"/> says why.
/// </summary>
public static class OfficialStartup
{
    /// <summary>The environment flags a person may set by hand.</summary>
    public static readonly string[] HumanFlags =
        ["BW_NO_INTRO", "BW_NO_UPDATE_CHECK", "BW_TESTSAVE", "BW_ONLINE_TRACE", "BW_LIBRARY_URL", "BW_LIBRARY_HOME", "BW_LIBRARY_KEY"];

    /// <summary>Why no library, or null when there should be one. Set by <see cref="Begin"/> at the game's startup.</summary>
    public static string? OffBecause { get; internal set; }

    /// <summary>A one-line receipt of the files the startup pull fetched or removed, or null.</summary>
    public static string? StartLine { get; set; }

    /// <summary>Why THIS run is library-free, or null when it should have one.</summary>
    public static string? Refusal() => "NOT IN THIS EDITION";

    /// <summary>
    ///     Starts the library for this RUN - or nothing, when it should not have one - and returns the
    ///     journal. With a key, waits up to <paramref name="patience"/> (15 seconds when not given) for the
    ///     journal to be ready, then pulls once.
    /// </summary>
    public static OfficialJournal? Begin(TimeSpan? patience = null)
    {
        // Refusal runs first; when it gives a reason, no journal is built and Begin returns null.
        OffBecause = Refusal();
        if (OffBecause is not null)
        {
            return null;
        }

        OfficialJournal journal;
        try
        {
            journal = OfficialJournal.ForThisComputer();
            journal.Start(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The reason is kept and shown instead of an unexplained "OFFLINE".
            OffBecause = "IT COULD NOT START: " + ex.Message.ToUpperInvariant();
            return null;
        }

        // Shared is set only for a journal that started, even one with no key.
        OfficialJournal.Shared = journal;
        if (journal.SignIn is null)
        {
            return journal;
        }

        // No key: no pull (every server route needs the key).
        DateTime until = DateTime.UtcNow + (patience ?? TimeSpan.FromSeconds(15));
        while (!journal.Ready && DateTime.UtcNow < until)
        {
            Thread.Sleep(20);
        }

        // A pull runs only when the journal became ready in time and has a revision above zero.
        if (journal.Ready && journal.Rev > 0)
        {
            try
            {
                TimeSpan left = until - DateTime.UtcNow;
                using CancellationTokenSource cancel = new(left.TotalMilliseconds > 500 ? left : TimeSpan.FromMilliseconds(500));
                OfficialPullResult pull = journal.PullAsync(false, cancel.Token).GetAwaiter().GetResult();
                if (pull.Answer.Ok && pull.Fetched + pull.Removed > 0)
                {
                    // Fetched and removed files are counted together: 1 gives "FILE", 3 gives
                    // "FILES". A failed pull or a pull of zero files leaves StartLine unset.
                    StartLine = $"PULLED {pull.Fetched + pull.Removed} FILE{(pull.Fetched + pull.Removed == 1 ? "" : "S")} FROM THE OFFICIAL LIBRARY (REVISION {pull.Rev})";
                }
            }
            catch (OperationCanceledException)
            {
                // The patience ran out before the pull finished.
            }
        }

        return journal;
    }
}
