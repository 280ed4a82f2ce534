using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Belnozo.Core;

/// <summary>
/// The game noticing that a newer official release is waiting. The check runs in the background at start; the notice
/// comes up at the main menu, and Enter downloads the release, stages it beside the running one and hands over to the
/// installer, which swaps the folders and reopens the game on the new release.
/// <para>
/// THREADING. The update is handled on worker threads and the game loop only reads the result, through
/// <see cref="Showing"/>, <see cref="Offer"/>, <see cref="Received"/> and <see cref="Reason"/>, and writes the choice,
/// through <see cref="Accept"/>, and the quiet exit, through <see cref="TakeCloseRequest"/>. The shared state is held
/// under the lock below.
/// </para>
/// </summary>
public sealed class GameUpdate
{
    private readonly object _gate = new();
    private UpdatePhase _phase;
    private UpdateManifest? _offer;
    private bool _visible;
    /// <summary>When the box last came up, so Enter cannot be the key that brought it up.</summary>
    private long _shownAt;
    private bool _enterHeld;
    /// <summary>The re-check <see cref="Accept"/> started when a failed notice had nothing in it to download.</summary>
    private bool _rechecking;
    private long _received;
    private string _reason = "";
    /// <summary>Whether a result the installer wrote is waiting to be told to the player. The file is removed once the notice moves on.</summary>
    private bool _resultPending;
    /// <summary>A quiet exit the game asked for, taken once by the loop.</summary>
    private bool _closeRequested;
    /// <summary>The installer process, kept so one that falls over at once can be noticed.</summary>
    private Process? _installer;

    /// <summary>How many times to try running the installer before saying the update did not start.</summary>
    internal const int StartTries = 3;

    /// <summary>How long after the box comes up Enter will not answer it, in milliseconds.</summary>
    public const int KeyGraceMs = 1000;

    private Task _tidy = Task.CompletedTask;
    private Task _launch = Task.CompletedTask;
    private Task _recheck = Task.CompletedTask;
    private CancellationTokenSource? _cancel;
    private Task? _download;
    private bool _started;

    /// <summary>The running release, which is what this build was made from.</summary>
    public ReleaseInfo Mine { get; }

    /// <summary>The test channel the check asks instead of the official site, when one is supplied.</summary>
    public TestChannel? Channel { get; }

    /// <summary>Whether a test channel is in use.</summary>
    public bool TestBuild => Channel != null;

    /// <summary>The official release label, when the running release is one.</summary>
    public int Release => Mine.Release;

    /// <summary>Whether the running install is one that can be updated.</summary>
    public bool Official => Release > 0;

    /// <summary>The label of what is running, for the menu line.</summary>
    public string CurrentLabel => Mine.Label;

    /// <summary>The build number sent with the check and the download.</summary>
    internal int Build { get; set; }

    public UpdatePhase Phase { get { lock (_gate) return _phase; } }

    public UpdateManifest? Offer { get { lock (_gate) return _offer; } }

    /// <summary>Whether the notice is up and taking the key this frame. One read, so a frame never sees one answer from two values.</summary>
    public bool Showing { get { lock (_gate) return _visible && Wants; } }

    public bool Busy { get { lock (_gate) return BusyLocked; } }

    /// <summary>Whether a check started because a failed notice held nothing to download has not answered yet.</summary>
    public bool Rechecking { get { lock (_gate) return _rechecking; } }

    /// <summary>
    /// Written by the download thread through Interlocked, so the 64-bit count is read whole
    /// without the lock.
    /// </summary>
    public long Received => Interlocked.Read(ref _received);

    public string Reason { get { lock (_gate) return _reason; } }

    /// <summary>Holds the lock.</summary>
    private bool BusyLocked => _phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Unpacking or UpdatePhase.Restarting;

    /// <summary>Whether there is anything for the box to say at all. Holds the lock.</summary>
    private bool Wants => Official && (_phase is UpdatePhase.Failed or UpdatePhase.Updated || (_phase != UpdatePhase.Idle && _offer != null));

    /// <summary>Whether the game has asked to close since this was last asked. Taken, so a close is noticed once.</summary>
    public bool TakeCloseRequest() { lock (_gate) { bool asked = _closeRequested; _closeRequested = false; return asked; } }

    /// <summary>The resolved install folder. Test seam: every start path is under it.</summary>
    public string Install { get; internal set; }

    /// <summary>The game's folder the newest official release replaces. Test seam.</summary>
    internal Func<string> ContentRoot { get; set; }

    /// <summary>The handler for the check and the download. Test seam, so tests never reach the network.</summary>
    internal HttpMessageHandler? Handler { get; set; }

    /// <summary>Test seam: runs the installer and reports whether it ran, without opening a window.</summary>
    internal Func<ProcessStartInfo, bool>? StartProcess { get; set; }

    /// <summary>Test seam: whether the process just started has gone on its own, so one that falls over is seen.</summary>
    internal Func<bool>? InstallerGone { get; set; }

    /// <summary>Test seam: how long after starting the installer a crash is still attributed to it.</summary>
    internal TimeSpan InstallerGrace { get; set; }

    /// <summary>Test seam: the wait between the tries at starting the installer.</summary>
    internal TimeSpan StartRetryDelay { get; set; }

    /// <summary>Where the milliseconds that time the key grace come from.</summary>
    internal Func<long> Clock { get; set; }

    /// <summary>Test seam: the free space at the folder the new release will be assembled in. Left null for the real one.</summary>
    internal Func<string, long>? FreeSpace { get; set; }

    /// <summary>Test seam: the wait policy the folder work uses.</summary>
    internal UpdateRetry Retry { get; set; }

    /// <summary>Test seam: the process id the hand-over is started for, so a test does not kill itself.</summary>
    internal int ProcessId { get; set; }

    /// <param name="mine">The running build's release, already read.</param>
    /// <param name="channel">A test channel to ask instead of the official site, or null.</param>
    public GameUpdate(ReleaseInfo mine, TestChannel? channel = null)
    {
        Mine = mine;
        Channel = channel;
        Build = BuildInfo.Build;
        Install = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        ContentRoot = () => Paths.ContentRoot;
        InstallerGrace = TimeSpan.FromSeconds(5);
        StartRetryDelay = TimeSpan.FromSeconds(1);
        Clock = () => Environment.TickCount64;
        Retry = UpdateRetry.Default;
        ProcessId = Environment.ProcessId;
    }

    /// <summary>
    /// Two things happen here, both in the background, and neither is allowed to stop the game: the folder a new
    /// release would be put into is emptied of the last attempt's leftovers, and the check runs after an interrupted
    /// update is put back and the last installer result is read.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            // Start runs its background work once, however many times it is called.
            if (_started) return;
            _started = true;
        }
        string install = Install;
        // The tidy gets its own retry policy of 40 tries and 300 ms, separate from Retry. Its task
        // is kept so the download can wait on it.
        _tidy = Task.Run(() => Tidy(install, new UpdateRetry(40, 300)));
        _launch = Task.Run(async () =>
        {
            try
            {
                if (!Official) return;
                // The recovery runs before the result is read, because putting back an interrupted
                // update decides which release is now installed.
                if (UpdateInstaller.Recover(install, new UpdateRetry(10, 300), null) == UpdateInstaller.Recovery.PutBack)
                    Console.WriteLine("update: an interrupted update was put back");
                ReadResult();
                UpdateCheckResult? found = await CheckAsync().ConfigureAwait(false);
                if (found is UpdateCheckResult.Offered o)
                {
                    SetOffer(o.Manifest);
                    return;
                }
                // A null result (check switched off) or a failed check leaves any pending failure
                // notice on screen.
                if (found is not UpdateCheckResult.UpToDate) return;
                ForgetStaleFailure();
            }
            catch (Exception e) { Console.WriteLine("update: check failed (" + e.Message + ")"); }
        });
    }

    private async Task<UpdateCheckResult?> CheckAsync()
    {
        if (UpdateCheck.SwitchedOff)
        {
            Console.WriteLine("update: check is off (BW_NO_UPDATE_CHECK=1)");
            return null;
        }
        string url = UpdateCheck.ManifestUrl(out bool overridden);
        // An override from UpdateCheck takes priority over the test channel. The channel applies
        // only when nothing was overridden.
        if (!overridden && Channel != null) url = Channel.Manifest;
        return await UpdateCheck.RunAsync(Release, Build, url, overridden, Handler, CancellationToken.None).ConfigureAwait(false);
    }

    internal void SetOffer(UpdateManifest manifest)
    {
        if (!Official) return;
        lock (_gate)
        {
            _offer = manifest;
            // A new offer only moves Idle to Offered. A Failed or Updated notice keeps its phase
            // and gains an offer behind it.
            if (_phase == UpdatePhase.Idle) _phase = UpdatePhase.Offered;
        }
    }

    /// <summary>
    /// Drops a notice that was only ever about a failed attempt, once the check says the game is up to date.
    /// Only when there is nothing here to download, so a real offer is kept.
    /// </summary>
    private void ForgetStaleFailure()
    {
        lock (_gate)
        {
            // Only a failure notice that came from the installer's result file and has no offer
            // behind it is dropped. A Failed phase from this session, or one with an offer, is
            // kept.
            if (_phase != UpdatePhase.Failed || !_resultPending || _offer != null) return;
            ConsumeResultLocked();
            _phase = UpdatePhase.Idle;
        }
    }

    /// <summary>
    /// Reads what an installer run left in the install folder. A success for this release or a failure is held for the
    /// notice; anything else is removed.
    /// </summary>
    internal void ReadResult()
    {
        string path = UpdateInstaller.ResultPath(Install);
        try
        {
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path).Trim();
            lock (_gate)
            {
                // A success is only held when the installed release equals the running one. A
                // stale success for another release is deleted below.
                if (text.StartsWith("installed release ", StringComparison.Ordinal) &&
                    int.TryParse(text["installed release ".Length..], out int installed) && installed == Release)
                {
                    _resultPending = true;
                    _phase = UpdatePhase.Updated;
                    return;
                }
                if (text.StartsWith("failed:", StringComparison.Ordinal))
                {
                    // An empty reason after "failed:" gets a fixed sentence, so the box never
                    // shows a blank cause.
                    _reason = UpdateFiles.Plain(text["failed:".Length..].Trim());
                    if (_reason.Length == 0) _reason = "THE INSTALLER DID NOT SAY WHY.";
                    _resultPending = true;
                    _phase = UpdatePhase.Failed;
                    return;
                }
            }
            // Reached only for text that matched neither form. A held result stays on disk until
            // ConsumeResultLocked removes it.
            File.Delete(path);
        }
        catch (Exception e)
        {
            Console.WriteLine("update: could not read the last result (" + e.Message + ")");
        }
    }

    /// <summary>
    /// Removes what an earlier attempt left in the update folder: staging folders, archives and partial files, and the
    /// old release unless a journal says an install is still in progress.
    /// </summary>
    internal static void Tidy(string install, UpdateRetry retry)
    {
        try
        {
            string folder = UpdateStager.FolderIn(install);
            if (!Directory.Exists(folder)) return;
            // While either journal file exists, "old" may still be needed to put an interrupted
            // install back, so it is kept.
            bool journal = File.Exists(Path.Combine(folder, "journal.txt")) || File.Exists(Path.Combine(folder, "journal-stuck.txt"));
            // The entries are copied to a list first, so deleting them does not change the
            // enumeration under way.
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder).ToList())
            {
                string name = Path.GetFileName(entry);
                bool leftover = (name.Equals("old", StringComparison.OrdinalIgnoreCase) && !journal)
                    || name.StartsWith("staging-", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
                if (!leftover) continue;
                try { UpdateFiles.Delete(entry, retry); }
                catch (Exception e) { Console.WriteLine($"update: could not tidy {name} ({e.Message})"); }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("update: tidy failed (" + e.Message + ")");
        }
    }

    /// <summary>Test seam: lets a test see the tidy finish before asserting on it.</summary>
    internal void WaitForTidy() => _tidy.GetAwaiter().GetResult();

    internal Task TidyTask { get => _tidy; set => _tidy = value; }

    internal void WaitForLaunch() => _launch.GetAwaiter().GetResult();

    internal void WaitForDownload() => _download?.GetAwaiter().GetResult();

    internal void WaitForRecheck() => _recheck.GetAwaiter().GetResult();

    /// <summary>
    /// Presents the notice for this frame. Called with whether the menu is the screen, since the box belongs to the menu.
    /// On the first frame it comes up, the key grace starts there.
    /// </summary>
    public void Present(bool menuUp)
    {
        lock (_gate)
        {
            bool up = menuUp && Wants;
            // The grace clock starts only on the frame the box goes from hidden to shown. It does
            // not restart while the box stays up.
            if (up && !_visible) _shownAt = Clock();
            _visible = up;
        }
    }

    /// <summary>
    /// Whether Enter answered the open notice this frame, consuming the press. A key held down counts once, and not
    /// within <see cref="KeyGraceMs"/> of the box coming up.
    /// </summary>
    public bool EnterPressed()
    {
        lock (_gate)
        {
            // Every call marks the key as held, so holding Enter answers at most once until
            // EnterPolled reports the key released.
            bool fresh = !_enterHeld;
            _enterHeld = true;
            // The grace is measured with Clock, e.g. shown at 10 000 ms means Enter counts from 11
            // 000 ms.
            return fresh && _visible && Wants && Clock() - _shownAt >= KeyGraceMs;
        }
    }

    /// <summary>Whether the key was down when the loop last polled it.</summary>
    public void EnterPolled(bool down)
    {
        lock (_gate) _enterHeld = down;
    }

    /// <summary>
    /// The player's answer to the notice: an offer starts the download, a failure with an offer retries it, a failure
    /// without one checks again, and an installed notice is dismissed. False when the notice is not up.
    /// </summary>
    public bool Accept()
    {
        bool download = false;
        bool recheck = false;
        lock (_gate)
        {
            // The same visibility and content test as EnterPressed, so Accept cannot act on a box
            // the player was not shown.
            if (!_visible || !Wants) return false;
            switch (_phase)
            {
                case UpdatePhase.Offered:
                    download = true;
                    break;
                case UpdatePhase.Failed:
                    if (_offer != null)
                    {
                        ConsumeResultLocked();
                        download = true;
                    }
                    else if (!_rechecking)
                    {
                        _rechecking = true;
                        recheck = true;
                    }
                    break;
                case UpdatePhase.Updated:
                    ConsumeResultLocked();
                    _phase = _offer == null ? UpdatePhase.Idle : UpdatePhase.Offered;
                    // The grace is restarted, because the box may stay up showing the offer behind
                    // the dismissed installed notice. The Enter that dismissed it should not also
                    // start the download.
                    _shownAt = Clock();
                    break;
            }
        }
        // Both begin calls run outside the lock. BeginDownload takes the lock itself, and the
        // re-check's task also takes it.
        if (download) BeginDownload();
        else if (recheck) BeginRecheck();
        return true;
    }

    /// <summary>Cancels a download that is still running.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_phase is not (UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Unpacking)) return;
            _cancel?.Cancel();
        }
    }

    /// <summary>Removes the installer's result once it has been told. Holds the lock.</summary>
    private void ConsumeResultLocked()
    {
        // Clearing the flag first makes a second call a no-op. The delete runs off the lock and
        // off the game thread, and errors are dropped, because a leftover file is read and removed
        // again next start.
        if (!_resultPending) return;
        _resultPending = false;
        string path = UpdateInstaller.ResultPath(Install);
        Task.Run(() =>
        {
            try { File.Delete(path); }
            catch (Exception) { }
        });
    }

    private void BeginRecheck()
    {
        _recheck = Task.Run(async () =>
        {
            UpdateCheckResult? found = null;
            try { found = await CheckAsync().ConfigureAwait(false); }
            catch (Exception e) { Console.WriteLine("update: check failed (" + e.Message + ")"); }
            bool download = false;
            lock (_gate)
            {
                _rechecking = false;
                // An offer found by the re-check starts the download at once, since the player
                // already answered with Enter.
                if (found is UpdateCheckResult.Offered offered)
                {
                    _offer = offered.Manifest;
                    ConsumeResultLocked();
                    download = true;
                }
                else if (found is UpdateCheckResult.UpToDate)
                {
                    ConsumeResultLocked();
                    _phase = UpdatePhase.Idle;
                }
                else
                {
                    // A failed or switched-off check keeps the Failed phase and only changes the
                    // reason shown. _rechecking was cleared above, so Enter can try again.
                    _reason = "COULD NOT REACH THE WEBSITE TO LOOK FOR THE UPDATE. CHECK YOUR CONNECTION AND TRY AGAIN.";
                }
            }
            if (download) BeginDownload();
        });
    }

    private void BeginDownload()
    {
        UpdateManifest manifest;
        CancellationToken token;
        lock (_gate)
        {
            // BusyLocked makes a second Accept, or a re-check that lands during a download, a
            // no-op rather than a second download.
            if (_offer == null || BusyLocked) return;
            // The manifest is copied out under the lock, so an offer replaced later by a re-check
            // does not change the download already under way.
            manifest = _offer;
            _phase = UpdatePhase.Downloading;
            _reason = "";
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            token = _cancel.Token;
            // The count is reset under the lock together with the phase, so the menu never shows
            // the last attempt's bytes against a new Downloading phase.
            Interlocked.Exchange(ref _received, 0L);
        }
        Console.WriteLine($"update: downloading release {manifest.Release}");
        string install = Install;
        _download = Task.Run(async () =>
        {
            // Awaited before the download starts, so the start-up tidy cannot delete staging
            // folders, archives or partial files this attempt is about to write. A tidy that threw
            // is ignored here because it already logged its own failure.
            try { await _tidy.ConfigureAwait(false); }
            catch (Exception) { }
            // The handler is passed with disposeHandler false, so disposing the client leaves an
            // injected handler usable by later checks and downloads.
            using var http = Handler == null ? new HttpClient() : new HttpClient(Handler, false);
            // Timeouts are left to the stager and the cancellation token. The default 100 s client
            // timeout would cut off a large download.
            http.Timeout = Timeout.InfiniteTimeSpan;
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Belnozo", Build.ToString()));
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Release", Release.ToString()));
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            try
            {
                string staging = await UpdateStager.RunAsync(manifest, install, ContentRoot(), http,
                    received => Interlocked.Exchange(ref _received, received), OnStep, token, FreeSpace, Retry).ConfigureAwait(false);
                // The stager can return after the token was cancelled. This stops the hand-over
                // from starting on a download the player already cancelled.
                token.ThrowIfCancellationRequested();
                HandOver(staging, manifest, token);
            }
            catch (OperationCanceledException)
            {
                // On cancel the staged files for this release are removed and the phase goes back
                // to Offered, so the same offer can be accepted again.
                UpdateStager.Clean(install, manifest.Release, Retry);
                SetPhase(UpdatePhase.Offered);
                Console.WriteLine("update: cancelled");
            }
            catch (UpdateException e)
            {
                Fail(e.Message);
            }
            catch (Exception e)
            {
                Fail(UpdateFiles.Plain("THE UPDATE DID NOT FINISH - " + e.Message));
            }
        });
    }

    private void OnStep(UpdateStep step)
    {
        UpdatePhase phase = step switch
        {
            UpdateStep.Verifying => UpdatePhase.Checking,
            UpdateStep.Unpacking => UpdatePhase.Unpacking,
            _ => UpdatePhase.Downloading,
        };
        SetPhase(phase);
    }

    /// <summary>
    /// Starts the installer on the staged release, trying <see cref="StartTries"/> times, and asks the game to close once
    /// it is seen running. A failure cleans the staging folder and says so.
    /// </summary>
    private void HandOver(string staging, UpdateManifest manifest, CancellationToken token)
    {
        lock (_gate)
        {
            // Checked under the lock just before the phase becomes Restarting, so a Cancel that
            // landed after staging finished stops the hand-over. Once the phase is Restarting,
            // Cancel no longer acts, because its phase test leaves Restarting out.
            token.ThrowIfCancellationRequested();
            _phase = UpdatePhase.Restarting;
        }
        ProcessStartInfo info = UpdateHandOver.StartInfo(staging, Install, ProcessId);
        string log = Path.Combine(UpdateStager.FolderIn(Install), "update.log");
        // The log length is taken before the installer runs, so only bytes it writes itself count
        // as a sign of life. A missing or unreadable log counts as 0.
        long logBefore = LengthOf(log);
        Exception? error = null;
        bool started = false;
        for (int i = 1; i <= StartTries && !started; i++)
        {
            try
            {
                Func<ProcessStartInfo, bool>? start = StartProcess;
                started = start != null ? start(info) : StartInstaller(info);
                if (!started) error = new InvalidOperationException("the installer did not start");
            }
            catch (Exception e)
            {
                error = e;
            }
            if (started) break;
            Console.WriteLine($"update: the installer would not start (try {i} of {StartTries}: {error?.Message})");
            if (i < StartTries) Thread.Sleep(StartRetryDelay);
        }
        if (!started)
        {
            UpdateStager.Clean(Install, manifest.Release, Retry);
            // Staging is removed before the failure is shown, so a retry downloads afresh. Without
            // an exception the message falls back to a plain cause.
            Fail(UpdateFiles.Plain("COULD NOT START THE NEW VERSION - " + (error?.Message ?? "the installer did not start")));
            return;
        }
        if (!InstallerAlive(log, logBefore, out string how))
        {
            UpdateStager.Clean(Install, manifest.Release, Retry);
            Fail(UpdateFiles.Plain("THE NEW VERSION STOPPED AS SOON AS IT STARTED" + how + " YOUR GAME IS AS IT WAS. TRY AGAIN."));
            return;
        }
        // The close is only requested after the installer is seen running, so the game never quits
        // into a hand-over that did not take.
        lock (_gate) _closeRequested = true;
        Console.WriteLine($"update: restarting into release {manifest.Release}");
    }

    private bool StartInstaller(ProcessStartInfo info)
    {
        // The handle is kept for InstallerAlive. A test StartProcess leaves it null, which is why
        // InstallerGone exists.
        _installer = Process.Start(info);
        return _installer != null;
    }

    private static long LengthOf(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch (Exception)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Whether the installer is still running: it is taken as alive once its log grows or the grace runs out, and as
    /// gone if it exits first, in which case <paramref name="how"/> carries its exit code.
    /// </summary>
    private bool InstallerAlive(string log, long logBefore, out string how)
    {
        how = "";
        // With no process handle and no test hook there is nothing to watch, so the start is taken
        // as good.
        if (_installer == null && InstallerGone == null) return true;
        Stopwatch watch = Stopwatch.StartNew();
        do
        {
            Func<bool>? gone = InstallerGone;
            // The test hook takes precedence over the real process.
            bool exited = gone != null ? gone() : _installer?.HasExited ?? false;
            if (exited)
            {
                // -1 stands for "no exit code known": the handle is null, or reading ExitCode
                // threw. With -1 the message ends with a plain full stop, and with any code of 0
                // or more it carries the code, e.g. " (EXIT CODE 3).".
                int code = -1;
                try { code = _installer?.ExitCode ?? -1; }
                catch (Exception) { }
                how = code >= 0 ? $" (EXIT CODE {code})." : ".";
                return false;
            }
            // Growth in the log means the installer got far enough to write. A process that exits
            // after this point is no longer blamed on the start.
            if (LengthOf(log) > logBefore) return true;
            Thread.Sleep(50);
        } while (watch.Elapsed < InstallerGrace);
        return true;
    }

    private void SetPhase(UpdatePhase phase)
    {
        lock (_gate) _phase = phase;
        // Runs outside the lock, so a listener can read the state without deadlocking.
        OnPhase?.Invoke(phase);
    }

    /// <summary>Called after each phase the download reports.</summary>
    internal Action<UpdatePhase>? OnPhase { get; set; }

    private void Fail(string reason)
    {
        lock (_gate)
        {
            _reason = reason;
            _phase = UpdatePhase.Failed;
            // A failure restarts the key grace, so an Enter pressed during the download does not
            // retry at once.
            _shownAt = Clock();
        }
        Console.WriteLine("update: failed (" + reason + ")");
    }

    /// <summary>Test seam: puts the notice straight into a given state, already past the key grace.</summary>
    internal void ForShot(UpdatePhase phase, UpdateManifest? offer, long received = 0L, string reason = "")
    {
        lock (_gate)
        {
            _offer = offer;
            _phase = phase;
            _visible = true;
            // Back-dated by KeyGraceMs, so Enter answers at once.
            _shownAt = Clock() - KeyGraceMs;
            _reason = reason;
            _resultPending = false;
        }
        Interlocked.Exchange(ref _received, received);
    }
}
