using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Diagnostics;
using System.Security.Cryptography;
using Belnozo.Audio;
using Belnozo.Rendering;
using Belnozo.Rendering.Upscale;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Online;
using Silk.NET.Windowing;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Maths;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// One frame of the party's walls - the host's own go up to the server, and the
    /// server's are worn here.
    /// </summary>
    private void TickPartyWalls(OnlineSession session, bool hosting)
    {
        TellThePartyTheWalls(session, hosting);
        WearThePartyWalls(session);
    }

    /// <summary>A host's own walls, sent on every change so the party sees them.</summary>
    private void TellThePartyTheWalls(OnlineSession session, bool hosting)
    {
        var state = WallsState.Down;
        var site = _wallsWord.Site;
        // Only a host with a camp and a standing wall reports Open or Shut; everyone else reports
        // Down.
        if (hosting && _payback is { Camp: { } campCentre, Wall.Standing: not null } host)
        {
            state = host.Wall.GateShut ? WallsState.Shut : WallsState.Open;
            site = campCentre;
        }
        // Due() decides whether anything changed or the resend time has come. The site sent is the
        // one _wallsWord holds after that call.
        if (!_wallsWord.Due(state, site, session.ClockNow))
        {
            return;
        }
        session.SendHostWalls(new GqHostWalls { State = (GqWallsState)state, SiteX = _wallsWord.Site.Item1, SiteZ = _wallsWord.Site.Item2 });
    }

    /// <summary>
    /// The server's walls, worn on this machine's own build of the host's camp.
    /// </summary>
    private void WearThePartyWalls(OnlineSession session)
    {
        StoryWalls? walls = null;
        if (session.Party is { Helping: true, Walls: { State: not GqWallsState.Down } gw })
        {
            var siting = (gw.SiteX, gw.SiteZ);
            // A new site or a missing build triggers a lookup, but at most once a second.
            if (_partyBuilt is null || _partyBuiltSite != siting)
            {
                // Looked up at most once a second: finding the camp walks the
                // site's features.
                if (session.ClockNow - _partyWallsLookedAt >= 1d)
                {
                    _partyWallsLookedAt = session.ClockNow;
                    _partyBuiltSite = siting;
                    _partyBuilt = PaybackWalls.CampAt(_world.Generator.Features, gw.SiteX, gw.SiteZ) is { } campAt
                        ? PaybackWalls.For(campAt) : null;
                }
            }
            // A build for an older site is not worn until the lookup for the new site has run.
            if (_partyBuilt is { } built && _partyBuiltSite == siting)
            {
                built.Walls.GateClosed = gw.State == GqWallsState.Shut;
                walls = built.Walls;
            }
        }
        // The walls are re-applied only when the worn set changes, not on every frame.
        if (_partyWalls == walls)
        {
            return;
        }
        _partyWalls = walls;
        WearTheWalls();
    }

    /// <summary>
    /// Pays <paramref name="xp"/> to the player, with a floating "+N XP" over them.
    /// </summary>
    private void GrantPlayXp(int xp)
    {
        // Zero or negative amounts grant nothing and show no floating text.
        if (xp <= 0)
        {
            return;
        }
        _player.GainExperience(xp);
        _entities.AddText(
            _player.Position + new Vector3(0f, Player.Height + 1.4f, 0f), $"+{xp} XP", XpInk, 2.5f);
    }

    /// <summary>The ` - +N XP` clause of a kill's caption line, or nothing when it gives none.</summary>
    private static string XpSuffix(int xp) => xp <= 0 ? "" : $" - +{xp} XP";

    /// <summary>The render probe's request, or null for an ordinary run.</summary>
    public RenderProbeRequest? Probe { get; init; }

    /// <summary>
    /// The world step, timed separately.
    /// </summary>
    private void UpdateWorld()
    {
        HitchLog.Lap("update before world");
        HomesteadEditFrame();
        var sw = System.Diagnostics.Stopwatch.GetTimestamp();
        _world.Update(_camera.Position);
        HitchLog.Lap("world update");
        // Only the _world.Update call is in this time; HomesteadEditFrame runs before the
        // stopwatch starts.
        _worldMs = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
        _worldMsSum += _worldMs;
        _worldMsFrames++;
    }

    /// <summary>
    /// Pin the probe's graphics options, write the machine report and start the GPU
    /// pass timers.
    /// </summary>
    private void StartMeasuring()
    {
        var request = Probe;
        if (request != null)
        {
            // A probe run has post on or off as one: depth of field and volumetric
            // fog switch together.
            GraphicsTuning.Current.DepthOfFieldEnabled = request.Post;
            GraphicsTuning.Current.VolumetricFogEnabled = request.Post;
            // Ambient occlusion follows the request when it names it, else the post setting.
            GraphicsTuning.Current.AmbientOcclusionEnabled = request.Ao ?? request.Post;
            GraphicsTuning.Current.Upscaler = request.Upscaler;
        }

        GraphicsConfig cfg = GraphicsTuning.Current;
        try
        {
            var window = _window.FramebufferSize;
            _renderFacts = RenderLog.Gather(
                _gl,
                window.X,
                window.Y,
                [
                    ("fullscreen", cfg.Fullscreen.ToString()),
                    ("vsync", (Probe == null).ToString()),
                    ("msaa samples", "4"),
                    ("shadows", $"{cfg.ShadowsEnabled} ({cfg.ShadowResolution})"),
                    ("depth of field", cfg.DepthOfFieldEnabled.ToString()),
                    ("volumetric fog", cfg.VolumetricFogEnabled.ToString()),
                    ("ambient occlusion", cfg.AmbientOcclusionEnabled.ToString()),
                    ("view chunks (default)", TitleDetailChunks.ToString()),
                    ("probeTimers", cfg.ProbeTimers.ToString()),
                    ("render probe", Probe is { } probeFacts
                        ? $"{probeFacts.Chunks} chunks at {probeFacts.SiteName}, post {(probeFacts.Post ? "on" : "off")}, ao {(probeFacts.Ao ?? probeFacts.Post ? "on" : "off")}"
                        : "no"),
                    ("render probe resolution", Probe?.ResolutionLabel ?? "(window default)"),
                    ("render probe threads", Probe?.ThreadCap is { } probeThreads
                        ? probeThreads.ToString()
                        : "(uncapped)"),
                    ("render probe supersample/opaquerepeat/pace", Probe == null
                        ? "(n/a)"
                        : $"{Probe.Supersample}x the pixels / {Probe.OpaqueRepeat} / {(Probe.Paced ? "on" : "off")}"),
                ]);
            RenderLog.Write(AppContext.BaseDirectory, RenderLog.Compose(_renderFacts, DateTime.Now));
        }
        catch (Exception exc)
        {
            Console.WriteLine($"render.log was not written: {exc.Message}");
        }

        try
        {
            // Timers are on for every probe run, or when configured. Creation failure leaves them
            // null and the game runs without them.
            _gpuTimer = GpuTimer.For(
                Probe != null || cfg.ProbeTimers,
                () => new GlQueryBackend(_gl),
                Probe?.Paced ?? false);
        }
        catch (Exception exc)
        {
            Console.WriteLine($"GPU pass timers are off: {exc.Message}");
            _gpuTimer = null;
        }
    }

    /// <summary>Install the flight, size the world queue and write the header.</summary>
    private void StartProbe()
    {
        var req = Probe!;
        ApplyViewDistance(req.Chunks);
        // The camera starts at eye height above the player's feet; ProbeTick subtracts the same
        // offset to place the player.
        _probeStart = _player.Position + new Vector3(0f, RenderProbeScript.EyeVoxels, 0f);
        _camera.Position = _probeStart;
        if (req.ThreadCap is { } cap)
        {
            // Caps the world's job queue, not the process's thread count.
            _world.MaxPendingJobs = cap;
        }

        _probe = new RenderProbeRecorder(req.Chunks, req.SiteName, req.Post, req);
        var probeWindow = _window.FramebufferSize;
        _probe.ActualWidth = probeWindow.X;
        _probe.ActualHeight = probeWindow.Y;
        _probe.Notes.Add($"GPU: {_renderFacts?.Renderer ?? "(unknown)"}, GL {_renderFacts?.Version ?? "(unknown)"}; vsync off");
        _probe.Notes.Add($"seed 4242, start {_probeStart:F0}");
        var scaler = UpscaleMath.Parse(req.Upscaler);
        if (scaler != UpscaleMode.Off)
        {
            // Wait for the upscaler session that is already starting, then take it up.
            var starting = _upscalerStarting;
            if (starting != null)
            {
                // The wait is capped at 20 s. After that, the upscaler is taken up in whatever
                // state it has reached.
                starting.Wait(TimeSpan.FromSeconds(20));
                TakeUpUpscaler();
            }
        }
        // If the upscaler was asked for but is not running, this is said in the notes, so the
        // figures are not read as upscaled ones.
        _probe.Notes.Add(scaler == UpscaleMode.Off ? "dlss off"
            : _upscaler is { Failed: false } u
                ? $"dlss {req.Upscaler}: {u.Description}, drawing {u.RenderSize(scaler, probeWindow.X, probeWindow.Y)} for {probeWindow.X}x{probeWindow.Y}"
                : $"dlss {req.Upscaler} ASKED BUT NOT RUNNING: {_upscalerWhyNot ?? Upscaler.Unavailable} - this is a native run");
        if (req.ThreadCap is { } wanted)
        {
            _probe.Notes.Add($"threads capped to {wanted} (world job pool)" + ProbeGcHeaps.HeapNote(wanted, Environment.GetEnvironmentVariable("DOTNET_GCHeapCount")));
        }
        if (_gpuTimer != null)
        {
            // The handler captures the field, so results arriving after _probe is replaced go to
            // the newer recorder.
            _gpuTimer.ResultArrived += (pass, frame, _, ms) => _probe.GpuResult(pass, frame, ms);
        }
        _probeRunAt = DateTime.Now;
        _probeFileStem = _probe.FileStem(_probeRunAt);
        _probeShotLegs.Clear();
        _probeShotHorizon = false;
        _brightnessProbe = new FrameBrightnessProbe(_gl);
        _probePreviousMeanBrightness = double.NaN;
        _probeFlashesSaved = 0;
        // The clock last, so leg one is not paying for the header's file writes.
        _probeClock.Restart();
    }

    /// <summary>
    /// Reads a small sample of the frame and marks white flashes in its lower half and
    /// in the horizon band, and sky newly showing in the band; a few flash frames are
    /// saved as screenshots.
    /// </summary>
    private void SampleProbeBrightness()
    {
        // Every figure is reset first, so a missing probe or a failed capture leaves NaN and -1 on
        // the record instead of last frame's values.
        _probeMeanBrightnessLowerHalf = double.NaN;
        _probeNearWhiteFractionLowerHalf = double.NaN;
        _probeWhiteFlashThisFrame = false;
        _probeMeanBrightnessHorizonBand = double.NaN;
        _probeNearWhiteFractionHorizonBand = double.NaN;
        _probeHorizonBandFlashThisFrame = false;
        _probeNewSkyPixelsInHorizonBand = -1;
        _probeNewSkyColorPixelsInHorizonBand = -1;
        if (_brightnessProbe is null)
        {
            return;
        }
        var size = _window.FramebufferSize;
        var capture = _brightnessProbe.SampleFrame(size.X, size.Y);
        if (capture == null)
        {
            return;
        }
        _probeMeanBrightnessLowerHalf = FrameBrightnessStats.MeanBrightnessLowerHalf(capture, YardHalf, 36);
        _probeNearWhiteFractionLowerHalf = FrameBrightnessStats.NearWhiteFractionLowerHalf(capture, YardHalf, 36, 235);
        _probeWhiteFlashThisFrame = FrameBrightnessStats.IsWhiteFlash(
            _probePreviousMeanBrightness,
            _probeMeanBrightnessLowerHalf,
            _probeNearWhiteFractionLowerHalf,
            40d,
            0.15);

        _probeMeanBrightnessHorizonBand = FrameBrightnessStats.MeanBrightnessHorizonBand(capture, YardHalf, 36);
        _probeNearWhiteFractionHorizonBand = FrameBrightnessStats.NearWhiteFractionHorizonBand(capture, YardHalf, 36, 235);
        _probeHorizonBandFlashThisFrame = FrameBrightnessStats.IsWhiteFlash(
            _probePreviousMeanBrightnessHorizonBand,
            _probeMeanBrightnessHorizonBand,
            _probeNearWhiteFractionHorizonBand,
            40d,
            0.15);
        var newSky = FrameBrightnessStats.CountSkyAppearedInBand(
            _probePreviousBrightnessSample,
            capture,
            YardHalf,
            36,
            0.4,
            0.6,
            235);
        var (skyR, skyG, skyB) = FrameBrightnessStats.SkyReferenceColor(capture, YardHalf, 36);
        var newSkyColor = FrameBrightnessStats.CountSkyColorAppearedInBand(
            _probePreviousBrightnessSample,
            capture,
            YardHalf,
            36,
            0.4,
            0.6,
            (skyR, skyG, skyB),
            24,
            70);
        // The sky counts need a previous frame; on the first one they stay unknown.
        _probeNewSkyPixelsInHorizonBand = _probePreviousBrightnessSample is null ? -1 : newSky;
        _probeNewSkyColorPixelsInHorizonBand = _probePreviousBrightnessSample is null ? -1 : newSkyColor;
        // Before this line, the flash check compared against last frame's mean. On the first frame
        // that mean is NaN.
        _probePreviousMeanBrightness = _probeMeanBrightnessLowerHalf;
        // Roll the previous references forward only after both flash decisions read them.
        _probePreviousMeanBrightnessHorizonBand = _probeMeanBrightnessHorizonBand;
        // The buffer is allocated once and then copied into, so later frames reuse it; this
        // assumes the capture size does not change during the run.
        _probePreviousBrightnessSample ??= new byte[capture.Length];
        Array.Copy(capture, _probePreviousBrightnessSample, capture.Length);
        // A bounded number of flash frames is kept as screenshots.
        if (_probeWhiteFlashThisFrame && _probeFlashesSaved < 6)
        {
            _probeFlashesSaved++;
            CaptureProbeShot($"flash{_probeFlashesSaved}");
        }
        // The horizon-band flashes keep their own count.
        if (_probeHorizonBandFlashThisFrame && _probeHorizonFlashesSaved < 6)
        {
            _probeHorizonFlashesSaved++;
            CaptureProbeShot($"horizonflash{_probeHorizonFlashesSaved}");
        }
    }

    /// <summary>One update of a probe run: the day, the flight, the air and the stats.</summary>
    private void ProbeUpdate(float dt, double deltaTime)
    {
        if (!_worldStarted)
        {
            // Nothing has been generated yet: the flight waits until the spawn
            // chunks are in.
            return;
        }
        // The day runs once the field has filled, unless it is paused.
        if (_probeFilledAt.HasValue && !GraphicsTuning.Current.PauseDayCycle)
        {
            _day.Advance(dt, GraphicsTuning.Current.DayLengthSeconds);
        }
        ProbeTick();
        SampleAir(dt);
        UpdateStats(deltaTime);
    }

    /// <summary>
    /// Moves the camera along the flight, updates the world, and marks when the wanted
    /// ground has filled - the moment the judged run begins.
    /// </summary>
    private void ProbeTick()
    {
        if (_probe == null)
        {
            return;
        }
        double runSeconds = 0;
        if (_probeFilledAt is { } filledAt)
        {
            // Before the fill, runSeconds stays 0, so the camera holds the flight's opening pose
            // while chunks stream in.
            runSeconds = _probeClock.Elapsed.TotalSeconds - filledAt;
        }

        var pose = RenderProbeScript.At(
            runSeconds,
            _probeStart,
            (x, z) => _world.Generator.GetHeight(x, z));
        _camera.Position = pose.Position;
        _camera.Yaw = pose.Yaw;
        _camera.Pitch = pose.Pitch;
        _player.TeleportTo(pose.Position - new Vector3(0f, RenderProbeScript.EyeVoxels, 0f));
        UpdateWorld();
        if (_probeFilledAt is not { } markedTime)
        {
            var targetChunks = StreamProbe.DiscChunks(_world.RenderRadius);
            double elapsed = _probeClock.Elapsed.TotalSeconds;
            bool ready = _world.ReadyWithin(_world.RenderRadius) >= targetChunks;
            // After 600 s the run starts anyway, so a field that never fills cannot stall the
            // probe forever.
            if (ready || elapsed > 600.0)
            {
                _probeFilledAt = elapsed;
                _probe!.Notes.Add(ready
                    ? $"wanted ground ({targetChunks} chunks) filled in {elapsed:F1} s"
                    : $"wanted ground NOT filled after {600.0:F0} s; the run went ahead anyway");
                if (_world.ViewRadius > _world.RenderRadius)
                {
                    _probe!.Notes.Add("fill gate is the DETAIL ring only - the far country may still be building past it when the legs below begin");
                }
                // The GC pause baseline and counters start here, so pauses during loading are not
                // charged to the judged run.
                _probePauseStartMs = GC.GetTotalPauseDuration().TotalMilliseconds;
                _probeGc = new ProbeGcWatch();
                // Counts generations (and the process's total allocated bytes) from
                // this point.
                _probeGcCounters = new ProbeGcCounters();
                _probeWantedChunks = targetChunks;
                // Seeded with the wanted count; it is resampled every ten frames after that.
                _probeReadyChunks = targetChunks;
            }
        }
    }

    /// <summary>The frame's record, after both the rendering and the presentational queues ran.</summary>
    private void ProbeRecord(double cpuSubmitMs)
    {
        long now = Stopwatch.GetTimestamp();
        double frameMs = _probeLastFrame == 0L
            ? double.NaN
            : Stopwatch.GetElapsedTime(_probeLastFrame, now).TotalMilliseconds;
        long allocatedNow = GC.GetAllocatedBytesForCurrentThread();
        long allocatedThisFrame = _probeLastFrame == 0L
            ? 0L
            : allocatedNow - _probeLastFrameAllocated;

        // Sampled before the early returns, so the previous-frame references stay current even
        // before the field has filled.
        SampleProbeBrightness();

        ProbeFrame? record = null;
        try
        {
            if (_probeFilledAt is not { } filledMeasured)
            {
                return;
            }
            if (_probe is null)
            {
                return;
            }
            double seconds = _probeClock.Elapsed.TotalSeconds - filledMeasured;
            // Only the phase is read from this pose, so the ground height is given as zero rather
            // than sampling the generator a second time.
            var measuredPose = RenderProbeScript.At(seconds, _probeStart, (x, z) => 0);
            var phase = measuredPose.Phase;
            // Finishing goes through the finally block, which still moves the frame timestamp
            // forward.
            if (phase == ProbePhase.Done)
            {
                FinishProbe();
                return;
            }
            // The working set and video memory are sampled only every few frames.
            if (_probeSamples % YardBehind == 0)
            {
                _probeRamMb = Environment.WorkingSet / (1024.0 * 1024.0);
                if (_renderFacts?.Capabilities.NvxMemory == true)
                {
                    try
                    {
                        // The NVX queries (total 0x9048, free 0x9049) report kilobytes; the difference divided by 1024 gives
                        // MB in use.
                        _probeVramMb = (_gl.GetInteger((GLEnum)0x9048)
                                        - _gl.GetInteger((GLEnum)0x9049)) / 1024.0;
                    }
                    catch (Exception)
                    {
                        _probeVramMb = double.NaN;
                    }
                }
            }
            // How much of the wanted field is built, once every ten samples.
            if (_probeSamples % 10 == 5 && _probeWantedChunks > 0)
            {
                _probeReadyChunks = _world.ReadyWithin(_world.RenderRadius);
            }
            // Columns in view that nothing draws, or that two meshes both draw;
            // staggered off the ready count so the two costs do not share a sample.
            _probeNobodyDrawnColumns = double.NaN;
            _probeDoublyDrawnColumns = double.NaN;
            // Only counted when a far ring lies beyond the detail ring; on other frames both
            // counts stay NaN, not zero.
            if (_probeSamples % 10 == 8 && _lodField != null && _world.ViewRadius > _world.RenderRadius)
            {
                var cameraChunk = VoxelWorld.WorldToChunk(_camera.Position);
                var (undrawn, doubled) = _lodField.CountUndrawnColumns(
                    _world, cameraChunk, _world.ViewRadius);
                _probeNobodyDrawnColumns = undrawn;
                _probeDoublyDrawnColumns = doubled;
            }

            // Counted after the modulo checks, so the first recorded frame samples memory because
            // zero modulo anything is zero.
            _probeSamples++;

            record = new ProbeFrame
            {
                Seconds = seconds,
                Phase = phase,
                FrameMs = frameMs,
                CpuWorldMs = _worldMs,
                CpuSubmitMs = cpuSubmitMs,
                SubmitOnlyMs = _probeSubmitOnlyMs,
                FenceWaitMs = _gpuTimer?.FenceWaitMs ?? 0.0,
                Draws = _probeRepeatDraws,
                Triangles = _probeRepeatTriangles,
                Uploads = _world.UploadsLastUpdate,
                UploadMs = _world.UploadMsLastUpdate,
                VramUsedMb = _probeVramMb,
                ProcessRamMb = _probeRamMb,
                MainThreadAllocatedBytes = allocatedThisFrame,
                ReadyChunks = _probeReadyChunks,
                WantedChunks = _probeWantedChunks,
                NobodyDrawnColumns = _probeNobodyDrawnColumns,
                DoublyDrawnColumns = _probeDoublyDrawnColumns,
                MeanBrightnessLowerHalf = _probeMeanBrightnessLowerHalf,
                NearWhiteFractionLowerHalf = _probeNearWhiteFractionLowerHalf,
                WhiteFlash = _probeWhiteFlashThisFrame,
                MeanBrightnessHorizonBand = _probeMeanBrightnessHorizonBand,
                NearWhiteFractionHorizonBand = _probeNearWhiteFractionHorizonBand,
                HorizonBandFlash = _probeHorizonBandFlashThisFrame,
                NewSkyPixelsInHorizonBand = _probeNewSkyPixelsInHorizonBand,
                NewSkyColorPixelsInHorizonBand = _probeNewSkyColorPixelsInHorizonBand,
            };

            if (_probeGc != null && _probeGc.NewPauses(out var pauseMs, out var longestPauseMs))
            {
                record.GcPauseMs = pauseMs;
                _probe.GcPauseMaxMs = Math.Max(_probe.GcPauseMaxMs, longestPauseMs);
            }

            if (_probeGcCounters != null)
            {
                var (deltaGen0, deltaGen1, deltaGen2, totalAllocated) = _probeGcCounters.Delta();
                record.Gen0Collections = deltaGen0;
                record.Gen1Collections = deltaGen1;
                record.Gen2Collections = deltaGen2;
                record.ProcessAllocatedBytes = totalAllocated;
            }

            _probe.Add(record, _gpuTimer?.Frame ?? 0L);
            CaptureProbeShotsIfDue(seconds, phase);
        }
        finally
        {
            // The probe's own cost for this frame goes on the record.
            long measuredOut = Stopwatch.GetTimestamp();
            // The record is null when the frame was skipped or the probe finished, and then no
            // overhead is recorded.
            if (record != null)
            {
                record.ProbeOverheadMs = Stopwatch.GetElapsedTime(now, measuredOut).TotalMilliseconds;
            }
            // The next frame is timed from this moment, so this frame's closing work
            // is not charged to it.
            _probeLastFrame = measuredOut;
            // Measured after this frame's own allocations, so the next frame's
            // delta reads none of them.
            _probeLastFrameAllocated = GC.GetAllocatedBytesForCurrentThread();
        }
    }

    /// <summary>
    /// Takes the flight's screenshots: one of the horizon at the start and one at the
    /// end of each leg.
    /// </summary>
    private void CaptureProbeShotsIfDue(double seconds, ProbePhase phase)
    {
        // The 0.05 s window lets the horizon shot fire on the first recorded frame, and the flag
        // stops it from firing twice.
        if (!_probeShotHorizon && seconds <= 0.05)
        {
            _probeShotHorizon = true;
            CaptureProbeShot("horizon");
        }
        // Keyed on the leg's end.
        var legEnd = phase switch
        {
            ProbePhase.LookAround => 10.0,
            ProbePhase.Walk => 70.0,
            ProbePhase.Flight => 130.0,
            ProbePhase.Hover => RenderProbeScript.TotalSeconds,
            _ => double.NaN,
        };
        // The 0.12 s slack catches the last frame before the pose moves into the next leg. Set.Add
        // returns false on a repeat, so each leg is shot only once.
        if (!double.IsNaN(legEnd) && seconds >= legEnd - 0.12 && _probeShotLegs.Add(phase))
        {
            CaptureProbeShot(phase.ToString().ToLowerInvariant());
        }
    }

    /// <summary>
    /// Reads the back buffer and writes it as a PNG beside this run's log, with the
    /// same file stem.
    /// </summary>
    private void CaptureProbeShot(string label)
    {
        try
        {
            var size = _window.FramebufferSize;
            int width = size.X;
            int height = size.Y;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            // An alignment of 1 keeps RGB rows packed with no padding, which matches the
            // width*height*3 buffer for any width. It is set back to 4 afterwards.
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            // Sized as width*height*3 in int arithmetic. For example, 1920x1080 gives 6,220,800
            // bytes.
            byte[] pixels = new byte[width * height * 3];
            _gl.ReadPixels(0, 0, (uint)width, (uint)height, PixelFormat.Rgb, PixelType.UnsignedByte, new Span<byte>(pixels));
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
            string path = Path.Combine(AppContext.BaseDirectory, $"{_probeFileStem}_{label}.png");
            // GL reads rows from the bottom up, so they are flipped before the PNG is written.
            PngFile.Write(path, width, height, ProbeShot.FlipRows(pixels, width, height));
            Console.WriteLine($"Render probe screenshot written: {path}");
        }
        catch (Exception exc)
        {
            Console.WriteLine($"render probe screenshot '{label}' could not be written: {exc.Message}");
        }
    }
}
