using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Core.Intro;

namespace Belnozo.Core
{
    /// <summary>The footage capture's runtime: the display's own picture to the encoder's pipe, and the teaching scene for each ability it records.</summary>
    public sealed partial class Game
    {
        /// <summary>
        /// Runs once per rendered frame. It only reads the picture when an update has happened
        /// since the last read, so the encoder gets one frame per update and never gets the same
        /// frame twice in a row.
        /// </summary>
        private void CaptureFootageFrame()
        {
            // The encoder could not start and the recording is cut short - the window leaves at once.
            if (_fClosing) { _fClosing = false; _window.Close(); return; }
            // A frame is written only while recording or pausing. Other stages, and any frame
            // without a fresh update, are skipped.
            if (!FootageOn || (_fStage != FootageStage.Run && _fStage != FootageStage.Lead) || !_fUpdated) return;
            // This flag is cleared before the read. A read that fails still counts as used, so the
            // same update is never retried.
            _fUpdated = false;
            var framebuffer = _window.FramebufferSize;
            int w = framebuffer.X, h = framebuffer.Y;
            // A minimised window can report a zero-sized framebuffer. Reading it would give an
            // empty buffer and confuse the raw stream's fixed frame size.
            if (w <= 0 || h <= 0) return;
            try
            {
                // The encoder starts lazily on the first real frame, so the size it is told
                // matches the framebuffer at that moment. If the window is resized later, the rows
                // no longer match the declared size.
                if (_fEncoder == null && !StartEncoder(w, h)) return;
                // The rows arrive bottom-up - the encoder's vflip turns them.
                var rows = new byte[w * h * 3];
                // With an alignment of 1, rows are packed with no padding. That makes the buffer
                // exactly w*h*3 bytes, which is what rgb24 at the declared size expects. The
                // default alignment of 4 would pad any width whose w*3 is not a multiple of 4.
                _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
                _gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Rgb, PixelType.UnsignedByte, new Span<byte>(rows));
                // The default pack alignment is restored so other pixel reads are not affected.
                _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
                // Every frame must be exactly w*h*3 bytes. A short write would misalign every
                // frame after it in the raw stream.
                _fPipe!.Write(rows, 0, rows.Length);
                _fFrames++;
            }
            catch (Exception ex)
            {
                // A failed write is logged and the capture goes on. No stage change happens here.
                Console.WriteLine("FOOTAGE: a frame could not be written: " + ex.Message);
            }
        }
        /// <summary>Starts ffmpeg reading raw RGB frames from standard input and writing _fPath - quick, one video stream.</summary>
        private bool StartEncoder(int width, int height)
        {
            // A non-empty BW_FFMPEG overrides the executable. An empty value falls back to
            // "ffmpeg" on the PATH.
            string exe = Environment.GetEnvironmentVariable("BW_FFMPEG") is { Length: > 0 } given ? given : "ffmpeg";
            var startInfo = new ProcessStartInfo(exe)
            {
                RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // The recording is told plainly that it is BT.709, so players do not guess its colours.
            string[] arguments =
            {
                "-y", "-hide_banner", "-loglevel", "error",
                "-f", "rawvideo", "-pix_fmt", "rgb24", "-s", $"{width}x{height}", "-framerate", FootageFps.ToString(CultureInfo.InvariantCulture), "-i", "-",
                // Flip to top-down and convert to BT.709 in the limited range players expect.
                "-vf", "vflip,scale=out_color_matrix=bt709:out_range=tv,format=yuv420p",
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p",
                "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv",
                _fPath,
            };
            // ArgumentList quotes each entry separately, so a path with spaces in _fPath reaches
            // ffmpeg as one argument.
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            try
            {
                // Process.Start throws when the executable is not found. That case is handled by
                // the catch below, not by the null check.
                _fEncoder = Process.Start(startInfo);
                if (_fEncoder == null) return false;
                // Frames are written to the raw stream rather than the text writer, so no encoding
                // touches the bytes.
                _fPipe = _fEncoder.StandardInput.BaseStream;
                // Stderr is drained asynchronously. Without this, a full stderr pipe could block
                // ffmpeg, and with it the writes to stdin.
                _fEncoder.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Console.WriteLine("ffmpeg: " + e.Data); };
                _fEncoder.BeginErrorReadLine();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FOOTAGE: ffmpeg could not start ({exe}): " + ex.Message);
                // A failed start ends the capture and sets _fClosing. The window is closed on the
                // next frame by the check at the top of CaptureFootageFrame.
                Advance(FootageStage.Done);
                _fClosing = true;
                return false;
            }
        }

        /// <summary>Closes the pipe and lets ffmpeg finish the file.</summary>
        private void EndEncoder()
        {
            // Nothing to finish if the encoder never started.
            if (_fEncoder == null) return;
            try
            {
                _fPipe?.Flush();
                // Closing stdin is what signals end of input, so ffmpeg can write the file's
                // trailer.
                _fPipe?.Close();
                // Waits up to 60 seconds for ffmpeg to finish. If it is still running after that,
                // the process object is disposed anyway.
                _fEncoder.WaitForExit(60000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("FOOTAGE: the encoder did not close cleanly: " + ex.Message);
            }
            // Cleanup runs even when closing failed, so a later capture starts from a fresh
            // encoder.
            _fEncoder.Dispose();
            _fEncoder = null;
            _fPipe = null;
        }

        // ---- the footage capture's scenes: one ability at a time ----

        /// <summary>A foe spawned a number of metres ahead and to the side, held and kept passive as asked.</summary>
        private Mob Foe(float aheadMetres, float sideMetres, bool ordinary = true, bool quiet = true)
        {
            // The spot is kept with the mob so a held foe can be returned to where it was spawned.
            Vector3 spot = YardAt(aheadMetres, sideMetres);
            var mob = _entities.SpawnAt(MobKind.Skeleton, spot, 1, false);
            // With a health floor of 1, hits still show knockback and damage but the foe stays in
            // the shot.
            mob.HealthFloor = 1f;                                 // knocked back and hurt, never killed
            mob.AbilityCooldown = 1000f;                          // one cast, not a flurry
            if (ordinary) _fHeld.Add((mob, spot));
            if (quiet) _fPassive.Add(mob);
            return mob;
        }
        /// <summary>A foe a number of metres out at the given bearing.</summary>
        private Mob FoeAt(float bearingDegrees, float metres, bool ordinary = true, bool quiet = true)
        {
            // Degrees are turned into radians. Zero degrees is straight ahead and 90 is fully to
            // the side. For example, 90° at 4 m gives about (0, 4).
            float l = bearingDegrees * MathF.PI / 180f;
            return Foe(MathF.Cos(l) * metres, MathF.Sin(l) * metres, ordinary, quiet);
        }
        /// <summary>Forgets the held foes.</summary>
        private void LetGo()
        {
            // Only the held list is cleared. Foes marked passive stay passive.
            _fHeld.Clear();
        }

        /// <summary>Casts an ability by id; a refused cast is logged.</summary>
        private bool Cast(string id)
        {
            // A refused cast returns false and is logged. The scene timing carries on regardless.
            bool ok = _entities.TryCast(_player, id);
            if (!ok) Console.WriteLine($"FOOTAGE: the cast of {id} was refused.");
            return ok;
        }

        /// <summary>Each ability's scene: its camera, what is cast, and when.</summary>
        private FootageScene BuildFootageScene(string ability, int tier)
        {
            var scene = new FootageScene();
            // Ability names are matched case-insensitively. An unknown name falls to the default
            // case, a 3-second scene with no action.
            string id = ability.ToLowerInvariant();
            switch (id)
            {
                case "shriek":
                {
                    var row = AbilityTiers.At(AbilityTiers.Shout, tier);
                    // The scene lasts as long as the stun at this tier plus a fixed 3.8 s. For
                    // example, a 2 s stun gives 5.8 s.
                    scene.Seconds = 3.8f + row.StunSeconds;
                    scene.Stage = () =>
                    {
                        FootageMoveTo(new Vector2(0, 0), 0.3f);
                        if (FootageAt(2.0f))
                            for (int i = 0; i < AbilityTiers.WarbandCap - 1; i++) Foe(ForcedAheadMetres, -0.85f + i * 0.55f);
                        if (FootageAt(3.2f)) Cast("shriek");
                        // The scene is finished only after 4 s have passed and the shriek's entry
                        // is no longer alive.
                        if (!EntryAlive("shriek") && FootagePast(4f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "fissure":
                {
                    int cracks = AbilityTiers.FissureCracks(tier).Count;
                    scene.Seconds = HowlSpinRate;
                    scene.Stage = () =>
                    {
                        FootageMoveTo(new Vector2(0, 0), -0.3f);
                        if (FootageAt(0.95f)) Cast("fissure");
                        // Each extra crack adds 0.3 s of wait. For example, 3 cracks wait
                        // FissureSeconds + 0.6 s.
                        if (FootagePast(CombatTuning.Current.FissureSeconds + (cracks - 1) * 0.3f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "groundslam":
                {
                    var row = AbilityTiers.At(AbilityTiers.GroundSlam, tier);
                    // Each ring adds 0.22 s to a base of 6 s. For example, 5 rings gives 7.1 s.
                    scene.Seconds = 6f + row.Rings * 0.22f;
                    scene.Stage = () =>
                    {
                        FootageMoveTo(new Vector2(0, 0), -0.3f);
                        if (FootageAt(1.8f)) Cast("groundslam");
                        if (FootagePast(GroundSlamRingDuration(row.Rings) + 1f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "leap":
                {
                    var row = AbilityTiers.At(AbilityTiers.Leap, tier);
                    float distance = row.RangeMetres * DazeMuffleShare;
                    // A tier with a re-leap needs the longer 7 s scene. The second cast is
                    // scheduled at 3.4 s below.
                    scene.Seconds = row.ReLeapSeconds > 0f ? 7f : 4.6f;
                    scene.Fov = 62f; scene.Pitch = -0.32f; scene.YawOffset = GrabBegins;
                    scene.Stage = () =>
                    {
                        if (FootageAt(0f)) Foe(distance, 0f);
                        if (FootageAt(1.0f)) Cast("leap");
                        if (FootagePast(row.ReLeapSeconds > 0f ? 5.9f : 3.4f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    if (row.ReLeapSeconds > 0f) scene.Beats.Add((3.4f, () => Cast(id)));
                    break;
                }
                case "boulderheave":
                {
                    var row = AbilityTiers.At(AbilityTiers.Boulder, tier);
                    // The foe is placed no farther than 8.5 m, however long the range is at this
                    // tier.
                    float distance = MathF.Min(row.RangeMetres * HowlSpinSeconds, 8.5f);
                    scene.Pin = true;
                    scene.Seconds = 4.4f + row.StunSeconds;
                    scene.BoomMetres = 5f; scene.Pitch = -0.2f; scene.Fov = 62f;
                    scene.Stage = () =>
                    {
                        FootageMoveTo(new Vector2(0, 0), 0.25f);
                        if (FootageAt(0f)) Foe(distance, 0f);
                        if (FootageAt(0.8f)) Cast("boulderheave");
                        if (FootagePast(3.2f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "summonkin":
                {
                    scene.Seconds = 8f; scene.Pin = true; scene.Fov = 60f;
                    scene.Stage = () =>
                    {
                        if (FootageAt(2.2f)) Cast("summonkin");
                        if (FootagePast(Townsfolk.WomanArmHangSeconds + 3f)) AbilityDone();
                    };
                    FootageFraming(1f, true);
                    break;
                }
                case "shackle":
                {
                    scene.Seconds = 8.5f; scene.Pin = true;
                    scene.Stage = () =>
                    {
                        if (FootageAt(2.4f)) Cast("shackle");
                        if (FootagePast(4.5f)) AbilityDone();
                    };
                    FootageFraming(0.8f, false);
                    break;
                }
                case "whirlwind":
                {
                    var row = AbilityTiers.At(AbilityTiers.Whirlwind, tier);
                    float moveSeconds = row.Turns * 0.55f;
                    scene.Seconds = 1f + moveSeconds + WorldBossSongGain;
                    scene.Stage = () =>
                    {
                        if (FootageAt(1.08f)) Cast("whirlwind");
                        // While a forward direction is set, the player is pushed along it every
                        // tick. That makes the whirlwind travel on camera.
                        if (_fFootFwd is { } step) _player.Velocity = step * FootageStep;
                    };
                    FootageFraming(0.8f, true);
                    if (row.MoveShare > 0f)
                    {
                        scene.Beats.Add((GravesLookAside, () => _fFootFwd = Normalised(FootageForward())));
                        // The push is stopped and velocity cleared, so the player does not keep
                        // sliding after the spin.
                        scene.Beats.Add((0.8f + moveSeconds + HowlNoseUp, () => { _fFootFwd = null; _player.Velocity = Vector3.Zero; }));
                    }
                    break;
                }
                case "chains":
                {
                    var row = AbilityTiers.At(AbilityTiers.Chains, tier);
                    // The foe sits at 80% of the reach, capped at 15 m.
                    float reach = MathF.Min(row.ReachMetres * 0.8f, 15f);
                    scene.Pin = true;
                    scene.Seconds = 3.7f + row.StunSeconds;
                    scene.BoomMetres = 7f; scene.Pitch = GravesLookDown; scene.Fov = 54f;
                    scene.Stage = () =>
                    {
                        if (FootageAt(0f)) Foe(reach, 0f);
                        FootageMoveTo(new Vector2(0, 0), 0.3f);
                        if (FootageAt(1.4f)) Cast("chains");
                        if (FootagePast(3.0f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "charge":
                {
                    var row = AbilityTiers.At(AbilityTiers.Charge, tier);
                    // The time is cast time plus the run at 28 m/s plus settling plus the end
                    // stun. For example, 14 m with a 1 s stun gives 1 + 0.5 + 1.8 + 1 = 4.3 s.
                    scene.Seconds = 1f + row.Metres / 28f + 1.8f + row.EndStunSeconds;
                    scene.YawOffset = 0.6f; scene.BoomMetres = 7f;
                    scene.Stage = () =>
                    {
                        // The player is placed just above the ground at x=25, facing 0, so every
                        // tier's charge starts from the same spot.
                        if (FootageAt(0f)) { _player.Position = new Vector3(25f, _world.GroundHeight(25, 0) + 0.06f, 0f); _player.Facing = 0f; _player.Velocity = Vector3.Zero; }
                        if (FootageAt(1f)) Cast("charge");
                        if (FootagePast(1f + row.Metres / 28f + 1.8f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "venomspit":
                {
                    var row = AbilityTiers.At(AbilityTiers.Venom, tier);
                    scene.Seconds = 5.5f; scene.Pin = true; scene.BoomMetres = HowlSpinRate; scene.Pitch = GravesLookDown; scene.Fov = 58f;
                    scene.Stage = () =>
                    {
                        if (FootageAt(0f)) Foe(row.ReachMetres * 0.58f, 0f);
                        if (FootageAt(3.6f)) Cast("venomspit");
                        if (FootagePast(5.4f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                case "enrage":
                {
                    scene.Seconds = 7.5f; scene.Pin = true;
                    scene.Stage = () =>
                    {
                        if (FootageAt(2.3f)) Cast("enrage");
                        if (FootagePast(6.4f)) AbilityDone();
                    };
                    FootageFraming(0.8f, false);
                    scene.Beats.Add((2.2f, () =>
                    {
                        // The witness counters are reset before the shriek, so the enrage is
                        // recorded from a clean count.
                        _fSaveWitness = false; _fSavedWitness = 0;
                        _entities.CastShriek(_player);
                    }));
                    break;
                }
                case "regenerate":
                {
                    var row = AbilityTiers.At(AbilityTiers.Regenerate, tier);
                    scene.Seconds = 7.5f + row.LingerSeconds; scene.KeepVitals = false; scene.ShowVitals = true;
                    scene.BoomMetres = 5f; scene.Pitch = -0.2f;
                    scene.Stage = () =>
                    {
                        if (FootageAt(3.0f)) Cast("regenerate");
                        if (FootagePast(7.5f)) AbilityDone();
                    };
                    // Velocity and fall distance are cleared every tick, so the regeneration on
                    // screen is not mixed with fall damage.
                    scene.Each = dt => { _player.Velocity = Vector3.Zero; _player.FallDistance = 0f; };
                    FootageFraming(0.8f, true);
                    if (row.Creep)
                    {
                        // Health is lowered before a creep tier's second cast, so the healing over
                        // time can be seen.
                        scene.Beats.Add((1.2f, () => _player.SetHealthFromServer(_player.Health * HardcoreCost)));
                        scene.Beats.Add((4.2f, () => Cast(id)));
                    }
                    break;
                }
                case "burrow":
                {
                    var row = AbilityTiers.At(AbilityTiers.Burrow, tier);
                    float distance = row.RangeMetres * 0.8f;
                    // This duration must match the finish test below. The unseen time plus 0.6 s
                    // replaces the fixed 1.8 s when the tier has one.
                    scene.Seconds = 1f + (row.UnseenSeconds > 0f ? row.UnseenSeconds + 0.6f : 1.8f) + 2.4f;
                    scene.BoomMetres = 7f; scene.Pitch = GravesLookDown; scene.Fov = 58f;
                    scene.Stage = () =>
                    {
                        if (FootageAt(0f)) Foe(distance, 0f);
                        if (FootageAt(1f)) Cast("burrow");
                        if (FootagePast(1f + (row.UnseenSeconds > 0f ? row.UnseenSeconds + 0.6f : 1.8f) + 2.4f)) AbilityDone();
                    };
                    FootageFraming(0.8f, true);
                    break;
                }
                default:
                {
                    scene.Seconds = 3f;
                    break;
                }
            }
            return scene;
        }

        // ---- the scene's own clock: staged at nought, then stepped on every filmed frame ----

        /// <summary>The scene's time: nought while it is staged, the clip's clock once it films.</summary>
        private float FootageTime => _fStage is FootageStage.Lead or FootageStage.Run ? _fClock : 0f;

        /// <summary>Runs the scene's stage once: at its staging (time nought) and on each frame it
        /// films, until the ability is done. Each second of the scene falls on exactly one step.</summary>
        private void StepFootageScene(FootageScene scene)
        {
            if (_fStage == FootageStage.Run) return;
            scene.Stage();
            _fSceneSeen = FootageTime;
        }

        /// <summary>True on the one step in which the scene's time reaches <paramref name="at"/>.</summary>
        private bool FootageAt(float at) => _fSceneSeen < at && at <= FootageTime;

        /// <summary>True on every step from <paramref name="at"/> seconds of the scene on.</summary>
        private bool FootagePast(float at) => FootageTime >= at;

        /// <summary>The ability has done what the scene shows; the stage stops and the clip runs out
        /// to its length on the same clock.</summary>
        private void AbilityDone()
        {
            if (_fStage == FootageStage.Lead) _fStage = FootageStage.Run;
        }

        /// <summary>Whether the captain's cast of that ability is still playing.</summary>
        private bool EntryAlive(string id) => _player.Animation.IsPlaying && _player.Animation.Is(id);

        /// <summary>Walks the captain to a spot of the yard (metres ahead, metres aside) and turns him
        /// from the yard's heading by <paramref name="turn"/> radians; he stands once there.</summary>
        private void FootageMoveTo(Vector2 spot, float turn)
        {
            Vector3 to = YardAt(spot.X, spot.Y) - _player.Position;
            to.Y = 0f;
            _player.Facing = _fYaw + turn;
            _player.Velocity = to.Length() > WorldScale.ToVoxels(0.1f)
                ? Vector3.Normalize(to) * FootageStep + new Vector3(0f, _player.Velocity.Y, 0f)
                : new Vector3(0f, _player.Velocity.Y, 0f);
        }

        /// <summary>How the camera frames the clip: the shoulder the boom sits out on, in metres,
        /// or straight behind the captain.</summary>
        private void FootageFraming(float shoulderMetres, bool overShoulder)
        {
            _camera.ShoulderOffset = overShoulder ? WorldScale.ToVoxels(shoulderMetres) : 0f;
        }

        /// <summary>Seconds from a slam to its last ring's spikes going down.</summary>
        private static float GroundSlamRingDuration(int rings)
        {
            CombatConfig tuning = CombatTuning.Current;
            return Math.Max(0, rings - 1) * tuning.GroundSlamRingSeconds + tuning.GroundSlamSpikeSeconds;
        }

        /// <summary>The yard's heading, along which the scene's foes stand.</summary>
        private Vector3 FootageForward() => new(MathF.Cos(_fYaw), 0f, MathF.Sin(_fYaw));

        /// <summary>The direction of <paramref name="v"/>, or none for a zero vector.</summary>
        private static Vector3? Normalised(Vector3 v) => v.LengthSquared() > 1e-6f ? Vector3.Normalize(v) : null;
    }
}
