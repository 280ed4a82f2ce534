using System.Diagnostics;
using System.Numerics;
using System.IO;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Write what the probe measured and close the window. Everything a leg was told to save
    /// by its moment - the lighting comparisons, the white-flash shots - is written first, so
    /// the report that counts how many there are speaks of the frames that were kept.
    /// </summary>
    private void FinishProbe()
    {
        RenderProbeRecorder probe = _probe!;
        // The probe is cleared first, so nothing later in this frame writes to a report that is
        // already being finished.
        _probe = null;
        // Only pause time since the probe began is counted, so pauses from before the start are
        // left out.
        probe.GcPauseTotalMs = GC.GetTotalPauseDuration().TotalMilliseconds - _probePauseStartMs;
        if (_gpuTimer is not null)
        {
            probe.Notes.Add($"GPU passes left untimed (every query still waiting): {_gpuTimer.Skipped}");
        }
        // Every leg except Done needs a shot. Add returns false for a leg that already saved one,
        // so only legs left without a shot get the run's last frame.
        foreach (ProbePhase phase in ((ProbePhase[])Enum.GetValues(typeof(ProbePhase))).Where(p => p != ProbePhase.Done))
        {
            if (_probeShotLegs.Add(phase))
            {
                CaptureProbeShot(phase.ToString().ToLowerInvariant() + "_fallback");
                probe.Notes.Add($"no frame landed in the {phase} leg's shot window; its picture is the run's LAST frame, named _fallback");
            }
        }
        if (_probeFlashesSaved > 0)
        {
            probe.Notes.Add($"white-flash frames found: {_probeFlashesSaved} screenshot(s) saved as {_probeFileStem}_flash<n>.png (capped at 6)");
        }
        (string Txt, string Json)? written = probe.Write(AppContext.BaseDirectory, _probeRunAt);
        if (written is not null)
        {
            Console.WriteLine($"Render probe written: {written.Value.Txt} and {written.Value.Json}");
        }
        _brightnessProbe?.Dispose();
        _brightnessProbe = null;
        _window.Close();
    }

    /// <summary>The asking-point behind what is being asked, built on first need.</summary>
    private QuestionGuard Question =>
        _questionBacking ??= MakeQuestion();

    /// <summary>
    /// The drawn mouse pointer is the mouse pointer, so its asking-point reads the drawing at
    /// once; every other answer names the seam it crossed into.
    /// </summary>
    private QuestionGuard MakeQuestion()
    {
        _homestead.Asking = () => QuestionUp;
        return new QuestionGuard(
            () => QuestionUp,
            at => _widgets.Click(at, false),
            at => _widgets.SetMouse(at),
            delta => { if (_amount.IsOpen) { _amount.Scroll(delta); } },
            DeclineQuestion,
            LetGoOfTheLand);
    }

    /// <summary>Whether someone is being asked something and the land should wait.</summary>
    private bool QuestionUp =>
        ForgePromptUp || _report is { IsOpen: true } || _amount.IsOpen || _salvage.IsOpen ||
        OfficialWindowUp || OnlineOfferUp;

    /// <summary>Whether the forge is waiting on yes or no, and there is a screen to mind.</summary>
    private bool ForgePromptUp =>
        _screen != Screen.Portal && TabOf(_screen) is not null &&
        (_pendingMove is not null && CurrentTab is not null || _scrapMove is not null);

    /// <summary>
    /// No to whatever the forge is asking - the prompt where there is one. The other boxes
    /// ignore it: a report times itself out and the player decides what to do with a splat.
    /// </summary>
    private void DeclineQuestion()
    {
        // The forge prompt goes first. One press clears only one thing: the scrap move, then the
        // pending move, then salvage, then the amount box.
        if (_scrapMove is not null && ForgePromptUp)
        {
            _scrapMove = null;
            return;
        }
        if (_pendingMove is not null && ForgePromptUp)
        {
            _pendingMove = null;
            return;
        }
        if (_salvage.IsOpen)
        {
            _salvage.Close();
            return;
        }
        if (_amount.IsOpen)
        {
            _amount.Close();
        }
    }

    /// <summary>Let go of what the land is holding - yielding, not answering.</summary>
    private bool LetGoOfTheLand()
    {
        // Outside the homestead there is nothing held, and false says so.
        if (_screen != Screen.Homestead)
        {
            return false;
        }
        _homestead.CancelPointer();
        return true;
    }

    /// <summary>A film is running and it is the land, the way the game sees it.</summary>
    private bool RecordingScenery =>
        _recording is not null && _recordingScenery && !_recordingCaptain;

    /// <summary>Where films are saved - the system's own Videos folder, beside the video software.</summary>
    internal static string RecordingFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Belnozo");

    /// <summary>Start a film, or stop the one that is running.</summary>
    private void ToggleRecording(bool scenery, bool captain = false)
    {
        if (_recording is null)
        {
            // A character film is always a scenery film too.
            StartRecording(scenery || captain, captain);
        }
        else
        {
            StopRecording(null);
        }
    }

    /// <summary>
    /// Start the film - of the screen, or of the land alone. Without ffmpeg, or without an
    /// encoder it can use, the screen says what is missing instead of starting.
    /// </summary>
    private void StartRecording(bool scenery, bool captain = false)
    {
        // A film that is already running is never replaced here.
        if (FootageOn)
        {
            return;
        }
        string? ffmpeg = FrameRecorder.FindFfmpeg();
        if (ffmpeg is null)
        {
            NoteRecording("RECORDING NEEDS FFMPEG - PUT FFMPEG.EXE BESIDE THE GAME", "", true, 7f);
            return;
        }
        FrameRecorder.Encoder? encoder = FrameRecorder.ChooseEncoder(ffmpeg);
        if (encoder is null)
        {
            NoteRecording("FFMPEG COULD NOT MAKE A FILM ON THIS MACHINE", "", true, 7f);
            return;
        }
        Vector2D<int> size = _window.FramebufferSize;
        string folder = RecordingFolder;
        try
        {
            Directory.CreateDirectory(folder);
            string which = scenery ? captain ? " character" : " scenery" : "";
            string where = _trailer is null ? "" : $" {_trailer.Id}";
            string name = $"Belnozo{where}{which} {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
            string path = Path.Combine(folder, name + ".mp4");
            // Films with the same name in the same second get "(2)", "(3)" and so on, so no file
            // is overwritten.
            for (int n = 2; File.Exists(path); n++) { path = Path.Combine(folder, $"{name} ({n}).mp4"); }
            // The film takes the game's own sound: what the game mixes is what is heard as
            // it plays, gathered into the picture's length between the frames. A game with
            // no sound device runs on silence and the film says so.
            MixTap? tap = _audio?.Tap;
            FilmSound? filmSound = tap is null ? null : new FilmSound(tap, RecordFps);
            _recording = FrameRecorder.Start(_gl!, size.X, size.Y, RecordFps, path, ffmpeg, encoder, filmSound);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Film: could not start: {ex.Message}");
            NoteRecording("THE RECORDING COULD NOT START", ex.Message, true, 7f);
            return;
        }
        _recordingScenery = scenery;
        // Captain mode only counts in a scenery film.
        _recordingCaptain = scenery && captain;
        if (scenery)
        {
            // The land runs calm, so what is filmed is what will be shown.
            _entities.SetCalm(new[] { _player });
        }
        _recordingSize = (size.X, size.Y);
        // Pacing and late counts start fresh, so a new film does not inherit the last one's clock.
        _recordingDue = 0;
        _recordingFrameAt = 0;
        _recordingLate = 0;
        _recordingLateAt = 0;
        _recordingNoteUntil = 0;
        Console.WriteLine($"Film: recording {(scenery ? captain ? "the captain in the scenery, no HUD" : "the scenery alone" : "the screen")}, {_recording.Width}x{_recording.Height} at {RecordFps} fps with {encoder.Name}, {(_recording.HasSound ? "with the game's sound" : "WITHOUT SOUND (the game has no sound device)")}, into {_recording.Path}");
    }

    /// <summary>
    /// Stop the film and let it finish - encoding and writing the file are off this thread,
    /// so the game goes straight on. A film stopped for a reason says so.
    /// </summary>
    private void StopRecording(string? why)
    {
        FrameRecorder? recording = _recording;
        if (recording is null)
        {
            return;
        }
        // The film is cleared before it is finished, so PaceRecording and capture stop at once.
        // Calm is lifted for every entity.
        _recording = null;
        _entities.SetCalm(Array.Empty<Player>());
        _recordingDue = 0;
        _recordingFrameAt = 0;
        recording.Finish();
        // The film is kept until RecordFrame sees it done and reports how it ended.
        _recordingsSaving.Add(recording);
        string length = FilmLength(recording.Frames, recording.Fps);
        Console.WriteLine($"Film: stopped{(why is null ? "" : " (" + why + ")")} after {recording.Frames} frames ({length}){(_recordingLate > 0 ? $"; {_recordingLate} frame(s) ran long and slowed the game to keep the film smooth" : "")}; {recording.Cost}.");
        NoteRecording(why is null ? "SAVING THE FILM..." : "RECORDING STOPPED: " + why + " - SAVING...", "", why is not null, AutosaveEverySeconds);
    }

    /// <summary>
    /// Hold the film to its pace, so recording plays back in real time whatever the machine
    /// costs. Called before a frame is simulated, so the scene clock and the animation
    /// cycles step the same amount of time every recorded frame and wait instead of
    /// stretching. A frame that overruns its window just takes its turn late - counted -
    /// which stretches that one playback second, and only when the machine genuinely
    /// cannot make the frame rate.
    /// </summary>
    private double PaceRecording(double deltaTime)
    {
        if (_recording is null)
        {
            return deltaTime;
        }
        // The pace is fixed at 60 frames a second. With a stopwatch of 10,000,000 ticks a second,
        // each frame's window is about 166,667 ticks, and the returned step is always 1/60 of a
        // second, whatever time really passed.
        double interval = Stopwatch.Frequency / 60d;
        long now = Stopwatch.GetTimestamp();
        // A frame counts as late only once it is a whole window past its due time. A zero due time
        // marks the first frame of a film; it takes its turn at once and is not counted as late.
        if (_recordingDue == 0 || now > _recordingDue + interval)
        {
            // This frame's turn has gone: take it late rather than bank time to spend on
            // the next few - those are the stretched seconds.
            if (_recordingDue != 0)
            {
                _recordingLate++;
                _recordingLateAt = now;
            }
            // The clock is set to now rather than moved on by one window, so a late frame never
            // leaves a debt that the next frames would rush to pay back.
            _recordingDue = now;
        }
        else
        {
            WaitUntil(_recordingDue);
        }
        // This is the paced moment the frame belongs to, in seconds. TakeRecordingFrame hands it
        // to the recorder in place of the wall clock.
        _recordingFrameAt = _recordingDue / (double)Stopwatch.Frequency;
        _recordingDue += interval;
        return 1.0 / 60;
    }

    /// <summary>
    /// The whole land in one frame - the land and the character on their own. Taken once
    /// the land has been drawn and before anything is drawn over it.
    /// </summary>
    private void RecordSceneryFrame()
    {
        if (_recording is not null && _recordingScenery)
        {
            TakeRecordingFrame();
        }
    }

    /// <summary>
    /// Every frame the film lasts: taken once the picture is complete and before it is
    /// shown, so the film is what was on the screen and the two cannot come apart. It also
    /// watches the films still being saved and says how each one ended.
    /// </summary>
    private void RecordFrame()
    {
        // A timed film starts itself once, when the world is first in view.
        if (RecordFor > 0 && !_recordForTaken && _recording is null && _worldStarted &&
            _screen == Screen.Homestead && _intro is null && _arrival is null &&
            (_trailer is null || _trailerStaged))
        {
            // Timed films are marked taken before starting, so a film that fails to start is not
            // tried again every frame.
            _recordForTaken = true;
            StartRecording(RecordForScenery);
        }
        // A timed film stops itself once its length is reached.
        if (RecordFor > 0 && _recording is { } timed && timed.Frames >= (long)(RecordFor * 60f))
        {
            StopRecording(null);
        }
        if (_recording is not null && !_recordingScenery)
        {
            TakeRecordingFrame();
        }
        // Films still being saved are watched here, where the next frame begins.
        for (int i = _recordingsSaving.Count - 1; i >= 0; i--)
        {
            FrameRecorder recording = _recordingsSaving[i];
            if (!recording.Done)
            {
                continue;
            }
            _recordingsSaving.RemoveAt(i);
            string? problem = recording.Error;
            if (problem is not null)
            {
                Console.WriteLine($"Film: {recording.Path} could not be saved: {problem}");
                NoteRecording("THE FILM COULD NOT BE SAVED", problem, true, 7f);
            }
            else
            {
                Console.WriteLine($"Film: saved {recording.Path} - {recording.FramesWritten} frames, {FilmLength(recording.FramesWritten, recording.Fps)}, {recording.Width}x{recording.Height}; {recording.SoundReport}.");
                NoteRecording($"FILM SAVED TO VIDEOS\\BELNOZO ({FilmLength(recording.FramesWritten, recording.Fps)})",
                              Path.GetFileName(recording.Path), false, 7f);
            }
        }
        DrawRecordingLight();
    }

    /// <summary>
    /// Take the frame that is on screen now. Costs nothing while nobody is filming, so it
    /// can be called every frame.
    /// </summary>
    private void TakeRecordingFrame()
    {
        FrameRecorder? recording = _recording;
        if (recording is null)
        {
            return;
        }
        // The film holds one size from its first frame to its last, so a window that
        // changes size ends the take rather than faking it.
        Vector2D<int> size = _window.FramebufferSize;
        // A size change stops the film before the frame is captured, so no frame of the new size
        // reaches the recorder.
        if (size.X != _recordingSize.Width || size.Y != _recordingSize.Height)
        {
            StopRecording("THE WINDOW CHANGED SIZE");
            return;
        }
        string? problem = recording.Error;
        if (problem is not null)
        {
            StopRecording(problem.ToUpperInvariant());
            return;
        }
        recording.Capture(_recordingFrameAt > 0
            ? _recordingFrameAt
            : Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        // The paced time is used once. A later capture without pacing falls back to the wall
        // clock.
        _recordingFrameAt = 0;
    }

    /// <summary>
    /// Say on screen what a recording did - the line itself, and beneath it only the first
    /// line of the file name or error, cut short where it would run too long.
    /// </summary>
    private void NoteRecording(string line, string file, bool bad, float seconds = 7f)
    {
        // Only the first line is shown, so a multi-line error from the encoder stays one row tall.
        string shown = file.Split('\n', 2)[0].Trim();
        _recordingNote = line;
        // The cut keeps 87 characters and adds "...", so a shown name is never longer than 90.
        _recordingNoteFile = shown.Length > 90 ? shown[..87] + "..." : shown;
        _recordingNoteBad = bad;
        _recordingNoteUntil = Stopwatch.GetTimestamp() + (long)(seconds * Stopwatch.Frequency);
    }

    /// <summary>A film's length, how the clock on a machine would say it.</summary>
    private static string FilmLength(long frames, int fps)
    {
        // fps is floored at 1 so a zero rate cannot divide by zero. For example, 4,500 frames at
        // 60 fps is 75 seconds, shown as "1:15".
        long seconds = frames / Math.Max(1, fps);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// The recorder's readout - a red light and the film's length while one runs, and
    /// otherwise what the last recording did (saved, or why it did not), for a few seconds.
    /// Drawn after the film's frame is taken, so it never shows in the film itself.
    /// </summary>
    private void DrawRecordingLight()
    {
        bool noting = _recordingNoteUntil > Stopwatch.GetTimestamp();
        if (_recording is null && !noting)
        {
            return;
        }
        Vector2D<int> framebuffer = _window.FramebufferSize;
        if (framebuffer.X <= 0 || framebuffer.Y <= 0)
        {
            return;
        }
        float scale = UiScaleFor(framebuffer);
        int virtualWidth = Math.Max(1, (int)(framebuffer.X / scale));
        int virtualHeight = Math.Max(1, (int)(framebuffer.Y / scale));
        _ui.Begin(virtualWidth, virtualHeight);
        FrameRecorder? recording = _recording;
        if (recording is not null)
        {
            // "SLOWED" stays on screen for one second after the last late frame.
            bool slowed = _recordingLateAt != 0 && Stopwatch.GetElapsedTime(_recordingLateAt).TotalSeconds < 1;
            string text = "REC  " +
                          (_recordingScenery ? _recordingCaptain ? "CHARACTER  " : "SCENERY  " : "") +
                          FilmLength(recording.Frames, recording.Fps) + (slowed ? "  SLOWED" : "");
            float width = BitmapFont.Measure(text, 2) + 44;
            float left = virtualWidth - width - 16;
            float top = 16;
            _ui.Rect(left, top, width, 30, Widgets.Fade(Widgets.Panel, 0.8f));
            // The light follows the film's own frames rather than the wall clock. At 60 fps it is
            // lit for 40 frames and dark for 20.
            bool lit = recording.Frames % recording.Fps < recording.Fps * 2 / 3;
            _ui.Rect(left + 12, top + 9, 12, 12, lit ? new Vector4(0.92f, 0.18f, 0.16f, 1f) : new Vector4(0.35f, 0.10f, 0.10f, 1f));
            _ui.Text(left + 32, top + 8, 2, slowed ? Widgets.WarnText : Widgets.White, text);
        }
        else
        {
            float width = BitmapFont.Measure(_recordingNote, 2);
            float pathWidth = _recordingNoteFile.Length > 0 ? BitmapFont.Measure(_recordingNoteFile.ToUpperInvariant(), 2) : 0;
            float panelWidth = MathF.Max(width, pathWidth) + 28;
            float panelHeight = _recordingNoteFile.Length > 0 ? 52 : 30;
            float left = virtualWidth - panelWidth - 16;
            const float top = 16;
            _ui.Rect(left, top, panelWidth, panelHeight, Widgets.Fade(Widgets.Panel, DazeMuffleShare));
            _ui.RectOutline(left, top, panelWidth, panelHeight, 1, _recordingNoteBad ? Widgets.Danger : Widgets.Good);
            _ui.Text(left + 14, top + 8, 2, _recordingNoteBad ? Widgets.DangerText : Widgets.GoodText, _recordingNote);
            if (_recordingNoteFile.Length > 0)
            {
                _ui.Text(left + 14, top + 30, 2, Widgets.Dim, _recordingNoteFile.ToUpperInvariant());
            }
        }
        _ui.End();
    }

    /// <summary>Every film already recording - and every one still being written - is finished and waited for before the window is dropped.</summary>
    private void FinishRecordingsOnExit()
    {
        StopRecording(null);
        foreach (FrameRecorder recording in _recordingsSaving)
        {
            // Each film still saving is given up to a minute before closing goes on without it.
            if (!recording.WaitUntilDone(TimeSpan.FromSeconds(60)))
            {
                Console.WriteLine($"Film: {recording.Path} was still being saved when the game closed.");
                continue;
            }
            string? problem = recording.Error;
            if (problem is not null)
            {
                Console.WriteLine($"Film: {recording.Path} could not be saved: {problem}");
            }
            else
            {
                Console.WriteLine($"Film: saved {recording.Path} - {recording.FramesWritten} frames; {recording.SoundReport}.");
            }
        }
        _recordingsSaving.Clear();
    }

    /// <summary>
    /// Hold the calling thread until the stopwatch reads `target`. The film holds its own
    /// frame rate (see PaceRecording), and the timing has to be real. OS timers are only as
    /// fine as the process resolution, so it sleeps short of the target and busy-waits the tail.
    /// </summary>
    private static void WaitUntil(double target)
    {
        static double ToMilliseconds(double ticks) => ticks * 1000 / Stopwatch.Frequency;
        double ms = ToMilliseconds(target - Stopwatch.GetTimestamp());
        // Below 1.5 ms the whole wait is a spin. Above it, the timer sleeps to about 1 ms short of
        // the target. For example, a 5 ms wait sleeps 4 ms (a due time of -40,000) and spins the
        // rest.
        if (ms > 1.5)
        {
            nint timer = Pacer();
            if (timer != 0)
            {
                // A negative due time is relative to now rather than a point on the wall clock.
                long dueIn = -(long)((ms - 1) * 10000); // relative, in 100ns units
                if (SetWaitableTimer(timer, ref dueIn, 0, 0, 0, false))
                {
                    // The wait is capped at one second, so a timer that never fires cannot hold
                    // the game.
                    WaitForSingleObject(timer, 1000);
                }
            }
        }
        // The spin finishes the wait whether the sleep happened, was skipped or fell short.
        while (Stopwatch.GetTimestamp() < target)
        {
            Thread.SpinWait(32);
        }
    }

    /// <summary>One high-resolution timer for the whole game; 0 where the platform has none.</summary>
    private static nint Pacer()
    {
        // -1 means no attempt has been made yet. Once the timer is made, or found missing, the
        // answer is kept for the rest of the run.
        if (_pacer != -1)
        {
            return _pacer;
        }
        if (!OperatingSystem.IsWindows())
        {
            return _pacer = 0;
        }
        try
        {
            _pacer = CreateWaitableTimerExW(0, null, CreateWaitableTimerHighResolution, TimerAllAccess);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // When the call is not there, 0 is kept, and WaitUntil spins for the whole wait.
            _pacer = 0;
        }
        return _pacer;
    }

    /// <summary>The key a relic at this spot is remembered by, inside a dungeon or out.</summary>
    private string RelicKeyAt(Vector3 at) =>
        Relics.KeyOf(at, _dungeons?.Inside);

    /// <summary>The nearest visible relic within reach of the player, with its key, or null.</summary>
    private (Vector3 At, string Key)? NearRelic()
    {
        Vector3 eye = _player.Position;
        (Vector3 At, string Key)? relic = null;
        // This is a squared distance, so the reach is 4.5. Comparing squares avoids a square root
        // for every prop.
        float nearReach = 20.25f;
        foreach ((string oneName, Vector3 at, _, _) in VisibleProps())
        {
            if (!Relics.Is(oneName))
            {
                continue;
            }
            float dx = at.X - eye.X, dy = at.Y - eye.Y, dz = at.Z - eye.Z;
            float distance = dx * dx + dy * dy + dz * dz;
            // The best distance shrinks as closer relics are found, and with <= a later relic at
            // the same distance takes the place of an earlier one.
            if (distance <= nearReach)
            {
                nearReach = distance; relic = (at, RelicKeyAt(at));
            }
        }
        return relic;
    }

    private string? RelicPrompt()
    {
        if (NearRelic() is null)
        {
            return null;
        }
        return "TAKE THE RELIC  E";
    }

    /// <summary>The relic in reach is ours now. Reports through Told and says whether something happened.</summary>
    private bool TakeRelic()
    {
        (Vector3 At, string Key)? near = NearRelic();
        if (near is null)
        {
            return false;
        }
        (Vector3 At, string Key) = near.Value;
        // Online, the press goes to the server path, and nothing is marked or given here.
        if (Online) { return OnlineRelicPress(At, Key); }
        // The relic is marked taken only after the bag accepts it. A full bag leaves both the
        // world and the record as they were.
        if (!Relics.GiveOne(_player, _items.Find("asset_relic")))
        {
            // Nothing refused silently: the player is told to make room, and the relic
            // stays exactly where it was.
            Told("YOUR BAG IS FULL - MAKE ROOM FOR THE RELIC");
            return true;
        }
        _relics.Mark(Key);
        // The visible props are marked stale so the relic that was taken stops being drawn and
        // offered.
        _visiblePropsFresh = false;
        Told(Relics.TakenLine(AltarRules.RelicsCarried(_player)));
        Sfx.Play("pickup", 0.7f, 1f);
        return true;
    }

    /// <summary>Where screenshots are written - the folder the system itself shows as Pictures, beside every other picture taken there.</summary>
    internal static string ScreenshotFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Belnozo");

    /// <summary>
    /// Asked for now, taken before the next frame - a screenshot of the world should be of
    /// the world, with nothing of the game's own answers in it.
    /// </summary>
    private void RequestScreenshot()
    {
        // A screenshot is only taken on the homestead once the world is running. Anywhere else the
        // request is dropped.
        if (_screen != Screen.Homestead || !_worldStarted)
        {
            return;
        }
        _screenshotPending = true;
    }

    /// <summary>What was on the screen, written out - the picture as the game was showing it.</summary>
    private void TakeScreenshotIfAsked()
    {
        if (!_screenshotPending)
        {
            return;
        }
        _screenshotPending = false;
        try
        {
            Vector2D<int> framebuffer = _window.FramebufferSize;
            int width = framebuffer.X, height = framebuffer.Y;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            byte[] pixels = new byte[width * height * 3];
            // Rows are 3 bytes a pixel, so a width that is not a multiple of 4 would be padded at
            // the default alignment of 4 and overrun the buffer. The default is put back
            // afterwards.
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            _gl.ReadPixels(0, 0, (uint)width, (uint)height, PixelFormat.Rgb, PixelType.UnsignedByte, pixels.AsSpan());
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
            string folder = ScreenshotFolder;
            Directory.CreateDirectory(folder);
            string name = $"Belnozo {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png";
            string path = Path.Combine(folder, name);
            // Copies start at "(2)". The first file keeps the bare name.
            for (int n = 2; File.Exists(path); n++) { path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}).png"); }
            // GL reads rows from the bottom up, and the PNG is written from the top down.
            PngFile.Write(path, width, height, ProbeShot.FlipRows(pixels, width, height));
            // Beside the pictures, the seed they came from and where the camera stood, so
            // the same view can be found again.
            Vector3 eye = _camera.Position;
            // The view is written in invariant culture, so the log reads the same whatever the
            // machine's number format.
            File.AppendAllText(Path.Combine(folder, "screenshots.txt"),
                FormattableString.Invariant($"{Path.GetFileName(path)}  seed {_seed}  eye {eye.X:0.00},{eye.Y:0.00},{eye.Z:0.00}  ") +
                FormattableString.Invariant($"yaw {_camera.Yaw:0.0000}  pitch {_camera.Pitch:0.0000}  hour {_day.TimeOfDay:0.000}  {width}x{height}") + Environment.NewLine);
            Told($"SCREENSHOT SAVED TO PICTURES\\BELNOZO");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Screenshot could not be written: {ex.Message}");
            Told("THE SCREENSHOT COULD NOT BE SAVED");
        }
    }

    /// <summary>
    /// What enemies are about to do to the ground, put where they will do it. Read each
    /// frame from the zones, so getting away is all it takes to see one go; they fold into
    /// the world picture so the quads sit on the land.
    /// </summary>
    private void QueueSerpentZones()
    {
        if (_scene is null || _intro is not null)
        {
            return;
        }
        float reach = WorldScale.ToVoxels(90);
        Vector3 eye = _camera.Position;
        float pulse = 0.5f + 0.5f * MathF.Sin(_elapsed * 9);
        foreach (GroundZone zone in _entities.GroundZones())
        {
            if (Vector3.DistanceSquared(zone.Centre, eye) > reach * reach)
            {
                continue;
            }
            switch (zone.Kind)
            {
                case GroundZoneKind.Warning:
                {
                    // The warning band grows from 0.16 to 0.5 times the alpha factor as the zone's
                    // progress goes from 0 to 1.
                    float rise = 0.16f + 0.34f * zone.Progress;
                    Vector4 band = new(1f, 0.22f, 0.18f, rise * (HowlSpinSeconds + 0.25f * pulse));
                    Vector4 edging = new(1f, GrabBegins, WorldBossNameUnder, HowlSpinSeconds);
                    QueueBand(zone.Centre, zone.Inner, zone.Outer, band, 40);
                    QueueBand(zone.Centre, zone.Inner - WorldScale.ToVoxels(SharkDiveShare), zone.Inner, edging, 40);
                    QueueBand(zone.Centre, zone.Outer, zone.Outer + WorldScale.ToVoxels(SharkDiveShare), edging, 40);
                    break;
                }
                case GroundZoneKind.Venom:
                {
                    Vector4 ember = new(1f, 0.55f, 0.1f, (0.08f + SharkDiveShare * zone.Progress) * (0.8f + 0.2f * pulse));
                    Vector4 fill = new(1f, 0.5f, 0.1f, 0.18f + WorldBossNameUnder * zone.Progress);
                    Vector4 rim = new(1f, 0.72f, 0.25f, 0.8f);
                    QueueBand(zone.Centre, 0, zone.Outer, ember, 28);
                    // The fill never drops below 2% of the radius, so a fresh zone still shows a
                    // spot.
                    QueueBand(zone.Centre, 0, zone.Outer * Math.Clamp(zone.Progress, 0.02f, 1), fill, 28);
                    QueueBand(zone.Centre, zone.Outer - WorldScale.ToVoxels(0.16f), zone.Outer, rim, 28);
                    break;
                }
                default:
                {
                    // This zone fades in over the first 15% of its progress and then stays at full
                    // strength.
                    float rise = Math.Clamp(zone.Progress / 0.15f, 0f, 1f);
                    Vector4 mist = new(WorldBossNameUnder, GravesLookAside, 0.2f, (0.24f + 0.06f * pulse) * rise);
                    Vector4 rim = new(0.55f, 1f, 0.35f, 0.55f * rise);
                    QueueBand(zone.Centre, 0, zone.Outer, mist, 28);
                    QueueBand(zone.Centre, zone.Outer - WorldScale.ToVoxels(0.14f), zone.Outer, rim, 28);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// One ring of a warning, laid on top of the ground in sectors, all in one colour.
    /// </summary>
    private void QueueBand(Vector3 centre, float inner, float outer, Vector4 colour, int sectors)
    {
        Vector3 Point(float angle, float r) => new(centre.X + MathF.Cos(angle) * r,
            SurfaceTopAt(centre.X + MathF.Cos(angle) * r, centre.Z + MathF.Sin(angle) * r, centre.Y) + 0.07f, centre.Z + MathF.Sin(angle) * r);
        // Bands that are empty, inverted or almost invisible add no quads.
        if (_scene is null || outer <= inner || colour.W <= 0.005f)
        {
            return;
        }
        inner = MathF.Max(0, inner);
        // Each sector spans a full turn divided by sectors. With 40 sectors, each covers 9
        // degrees.
        float spin = MathF.PI * 2 / sectors;
        for (int i = 0; i < sectors; i++)
        {
            float a = i * spin, b = (i + 1) * spin;
            _scene.GroundQuads.Add((Point(a, inner), Point(b, inner), Point(b, outer), Point(a, outer), colour, colour, colour, colour));
        }
    }

    /// <summary>
    /// The settler screen is built once; what it asks of the game - giving, taking back and
    /// reading the settler as it stands now - is wired here.
    /// </summary>
    private void InitSettlers()
    {
        _settlerScreen = new SettlerScreen(_widgets);
        _settlerScreen.CloseRequested += CloseScreen;
        _settlerScreen.Give = (settler, item) => GiveToSettler(settler, item);
        _settlerScreen.TakeBack = (settler, slot) => TakeFromSettler(settler, slot);
        _settlerScreen.Current = settler => CurrentSettler(settler);
    }

    /// <summary>The settler in sight, near enough to talk to - null otherwise.</summary>
    private Mob? NearestSightedSettler()
    {
        Mob? best = null;
        float bestDistance = float.MaxValue;
        Vector3 eye = DoorEye;
        Vector3 look = _camera.Forward;
        foreach (Mob m in _entities.Mobs)
        {
            if (!m.Settles || !m.IsAlive)
            {
                continue;
            }
            // The hit box is half the settler's width plus 0.35, measured on X and Z from its
            // feet. Its height runs from the feet up by Height.
            float reach = m.Kind.Width * 0.5f + 0.35f;
            // The look ray is walked in 0.25 steps out to 8. The walk stops early at the best
            // distance found so far, so only a nearer settler can replace it.
            for (float step = 0; step <= 8 && step < bestDistance; step += 0.25f)
            {
                Vector3 p = eye + look * step;
                if (MathF.Abs(p.X - m.Feet.X) <= reach && MathF.Abs(p.Z - m.Feet.Z) <= reach &&
                    p.Y >= m.Feet.Y && p.Y <= m.Feet.Y + m.Height)
                {
                    // The break ends the walk at this settler's first hit, which is its nearest
                    // point along the ray.
                    best = m; bestDistance = step; break;
                }
            }
        }
        return best;
    }

    /// <summary>The settler in a screen as it stands now - online, found again by its id, or null once it is gone.</summary>
    private Mob? CurrentSettler(Mob settler)
    {
        // Offline, and for a settler with no network id, the settler itself is the answer.
        if (!Online || settler.NetId == 0)
        {
            return settler;
        }
        foreach (Mob m in _entities.Mobs)
        {
            // Online, the mob list can be rebuilt, so the settler is found again by id. Null tells
            // the screen it has gone.
            if (m.NetId == settler.NetId && m.Settles)
            {
                return m;
            }
        }
        return null;
    }

    /// <summary>What pressing E at a sighted settler says, or null when there is none.</summary>
    private string? SettlerPrompt() =>
        _sightedSettler is null ? null : "TALK  E";

    /// <summary>Face the settler at us and open the sheet.</summary>
    private void TalkToSettler(Mob settler)
    {
        Vector3 toward = _player.Position - settler.Position;
        // With the player standing right on the settler, Atan2 of a near-zero vector has no useful
        // direction, so the old facing is kept.
        if (toward.X * toward.X + toward.Z * toward.Z > 1e-4f)
        {
            settler.Facing = MathF.Atan2(toward.X, toward.Z);
        }
        _settlerScreen.Open(settler, _player);
        OpenScreen(Screen.Settler);
    }

    /// <summary>The places cleared so far - our own, or the ones the server knows when online.</summary>
    private IReadOnlyCollection<(int Region, int Kind)> ClearedPlaceMarks()
    {
        if (!Online)
        {
            return _pois.HeldSites();
        }
        return OnlineClearedPlaces();
    }

    /// <summary>
    /// Put one of our items in a settler's hands - the settler takes what it can wield and
    /// hands back what was in that hand; false when the settler cannot take it.
    /// </summary>
    private bool GiveToSettler(Mob settler, ItemDefinition item)
    {
        if (Online)
        {
            return OnlineGiveToSettler(settler, item);
        }
        // The item is checked as still in the bag before it is offered to the settler.
        if (!_player.Inventory.Contains(item))
        {
            return false;
        }
        ItemDefinition? givenBack = _pois.Give(settler, item, out bool took);
        if (!took)
        {
            return false;
        }
        // The item leaves the bag only after the settler took it. A refusal changes nothing for
        // either side.
        _player.RelinquishItem(item);
        if (givenBack is not null)
        {
            // What comes back may fall to the ground when the bag has no room.
            _player.GiveOrDrop(givenBack);
        }
        Sfx.Play("pickup", 0.6f, 1f);
        return true;
    }

    /// <summary>Take what the settler is wearing or wielding in that slot - into the bag, else to the ground.</summary>
    private bool TakeFromSettler(Mob settler, EquipSlot slot)
    {
        if (Online)
        {
            return OnlineTakeFromSettler(settler, slot);
        }
        // Taking is refused while the bag is full, even though GiveOrDrop could drop the item.
        if (_player.Inventory.IsFull)
        {
            Told("INVENTORY FULL");
            return false;
        }
        ItemDefinition? taken = _pois.TakeBack(settler, slot);
        if (taken is null)
        {
            return false;
        }
        _player.GiveOrDrop(taken);
        return true;
    }
}
