using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Online.Voice;
using Belnozo.Rendering;
using Belnozo.Rendering.Upscale;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using Silk.NET.Maths;
using System.Diagnostics;
using System.Numerics;
using FightStage = Belnozo.Core.WorldBoss.FightStage;


// The frame's upscale handoff, the village swaps (ApplyVillageChange is the shared place a mayor's
// change lands) and the village people they move, the voice chat wiring, the void watch, and the
// boss songs.

namespace Belnozo.Core;

public sealed partial class Game
{
    // The steady view-projection of this frame and of the last one shown; after a reset both are the same.
    private void BindMotionUniforms(ShaderProgram program)
    {
        var current = _camera.ViewProjectionSceneSteady;
        program.SetMatrix("uViewProjCurrent", current);
        program.SetMatrix("uViewProjPrevious", _upscaleReset ? current : _previousSteady);
        program.SetFloat("uObjectMotion", 0f);   // the world is all camera motion
    }

    // Post-effects into the upscaler's input, the motion vectors, the upscale, then the final resolve
    // out of the upscaler's output at window size.
    private void FinishUpscaleFrame(GraphicsConfig graphics, in FogFrame fog, Vector2D<int> window)
    {
        // Both are taken as non-null; the upscale path runs only once the upscaler and the post
        // chain exist.
        var upscaler = _upscaler!;
        var post = _post!;

        // The world is drawn as camera motion only, so object motion is switched off before the
        // motion vectors are written.
        _scene.ObjectMotion = false;

        _gpuTimer?.Begin(GpuPass.PostResolve);
        var scene = ResolvePost(graphics, fog, new PostProcess.ResolveStage(upscaler.InputFramebuffer, upscaler.RenderWidth, upscaler.RenderHeight, 0, false, true));

        var view = _camera.ViewProjectionScene;
        var current = _camera.ViewProjectionSceneSteady;
        // On a reset, previous equals current, so every motion vector comes out zero and the
        // upscaler builds no history from a stale frame.
        var previous = _upscaleReset ? current : _previousSteady;
        Matrix4x4.Invert(view, out var toWorld);
        upscaler.WriteMotion(post, new Upscaler.MotionMatrices(toWorld, current, previous), _camera.UseReversedZ);

        // The projection must match the depth convention the motion pass was told about, or the
        // upscaler reads depth the wrong way round.
        var projection = _camera.UseReversedZ
                             ? _camera.ProjectionReversed
                             : _camera.Projection;
        var forward = _camera.Forward;
        var side = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        // Up is rebuilt as side × forward, so the three axes handed over are at right angles to
        // each other.
        var camera = new Upscaler.Camera(
            projection, current, previous,
            _camera.Position, Vector3.Cross(side, forward), side, forward, _camera.NearPlane, _camera.FarPlane,
            _camera.FovDegrees * (MathF.PI / 180f), _camera.AspectRatio, _camera.UseReversedZ);
        var upscaled = upscaler.Evaluate(_upscaleMode, camera, _jitterPixels, _upscaleReset);
        // Only a failed upscaler sends the settings page to its upscaler row; a frame that merely
        // wasn't upscaled doesn't.
        if (!upscaled && upscaler.Failed) ShowUpscalerOn(_settingsPage);

        // Without an upscaled image, the render-size input is resolved to the window instead, so
        // the frame still shows.
        var source = upscaled
                         ? upscaler.OutputTexture
                         : upscaler.InputTexture;
        var blurredDof = upscaled && graphics.DepthOfFieldEnabled;
        // Depth of field reads the upscaler's blur source only when there was an upscaled output
        // to blur.
        if (blurredDof) source = upscaler.OutputForBlur();

        post.Resolve(_camera.NearPlane, _camera.FarPlane, graphics, scene, new PostProcess.ResolveStage(0, window.X, window.Y, source, blurredDof, false));

        // These three are reset only after the frame has used them: the next frame's previous is
        // this frame's steady matrix, the reset lasts exactly one frame, and the jitter is
        // cleared.
        _previousSteady = current;
        _upscaleReset = false;
        _camera.Jitter = Vector2.Zero;
    }

    // Drops the previous session's hearers, then hears every village change: the ground swap first,
    // then the keepers that forget what they had cached near it.
    private void BeginVillageEdits()
    {
        // Handlers from an earlier session are unhooked first, so a second session doesn't hear
        // each change twice.
        foreach (var hearer in _villageHearers)
        {
            VillageChanges.Changed -= hearer;
        }
        _villageHearers.Clear();
        _villageRetells.Clear();
        void Hear(System.Action<int, int> hearer) { _villageHearers.Add(hearer); VillageChanges.Changed += hearer; }
        // Registered first so the ground swap runs before the keepers forget what they had cached
        // near it.
        Hear(ApplyVillageChange);
        Hear((_, _) => _homes.ForgetNearby());
        Hear((_, _) => _boards.ForgetNearby());
        Hear((_, _) => _villageProps.Forget());
        Hear((_, _) => _windmills.ForgetNearby());
        Hear((x, z) => _travel.ForgetStation(x, z, _vehicles, _villagers));
    }

    internal static int InstallVillageEdits(VoxelWorld world, IReadOnlyList<VillageTownRecord> towns)
    {
        return VillageWorks.Install(world.Generator, towns);
    }

    // A village's edit landed: the ground swaps in place, the player and the bodies in the changing
    // buildings are set down outside first, and the far terrain over the area is redrawn.
    private void ApplyVillageChange(int x, int z)
    {
        const float ReTellFor = 3f;
        // Changes that arrive before the world has started are ignored.
        if (!_worldStarted) return;

        var finding = _mayors.Town(x, z);
        var edit = finding?.Edit;

        // Online, the swap is prepared through the session's own swap store rather than straight
        // from the generator.
        var swap = Online
                       ? _villageSwaps.Prepare(_world.Generator, x, z, edit)
                       : VillageWorks.Prepare(_world.Generator, x, z, edit);

        if (swap is null)
        {
            Console.WriteLine($"Villages: the village at {x}, {z} {(edit is null ? "stands as it was drawn" : "wears its mayor's edit")}; no ground to make again.");
            return;
        }

        var changing = VillageWorks.Changing(swap);

        // Out of the buildings, first, the player.
        if (!Online && VillageWorks.InsideAny(_player.Position, changing))
        {
            _vehicles.Eject(_player, false);
            var spot = VillageWorks.SetDownSpot(_world, _player.Position, Player.Width, Player.Height, changing);
            // With no clear spot, the player is left where they are and the failure is logged.
            if (spot is { } dry) _player.TeleportTo(dry);
            else Console.WriteLine($"Villages: nowhere clear to set the player down outside the changing buildings at {x}, {z}.");
        }
        // Bodies are set down before the commit, while the old buildings still stand around them.
        if (!Online) SetDownTheBodiesIn(x, z, changing);

        var done = VillageWorks.Commit(_world, swap, doors: _npcDoorLedger);

        if (done.Area is { } area)
        {
            _lodField?.InvalidateArea(area);
            // The area is drawn again right away, then kept on the retell list for ReTellFor (3)
            // seconds so the far terrain is redrawn again while its columns rebuild.
            _villageRetells.Add(area, ReTellFor);
        }
        Console.WriteLine($"Villages: the village at {x}, {z} swapped in place - {swap.Gone.Count} buildings gone, {swap.Came.Count} come, {swap.Moved.Count} moved; {done.Columns} columns of ground made again, {done.Forgotten} block edits forgotten.");
    }

    // The far terrain over a swapped area is redrawn again while its retell runs.
    private void TickVillageEdits(float dt)
    {
        _villageRetells.Tick(dt, again => _lodField?.InvalidateArea(again));
    }

    internal bool VillageGroundMade(int x, int z)
    {
        // Ground isn't counted as made while any regeneration is still pending.
        if (_world.RegeneratePending > 0) return false;

        var centre = new Vector3(x + 0.5f, _world.Generator.GetHeight(x, z), z + 0.5f);
        // Every column within 4 of the village centre must be ready; a ready share below 1 counts
        // as not made.
        return _world.ColumnsReadyAround(centre, 4) >= 1f;
    }

    private void InitVoice()
    {
        _voice = new VoiceChat(VoiceSettings.Load(null), new RemotePlayersRoster(_remotes), null, null, true);
        _stage.VoiceVolume = AudioTuning.Current.VoiceVolume;
        ApplyVoiceDial();
        _audio.AddInput(_voice.Mixer);
    }

    private void ApplyVoiceDial()
    {
        // Master and voice volumes are set again on every tick, so a change to either is picked up
        // without another call.
        _voice.Mixer.Master = AudioTuning.Current.MasterVolume;
        _voice.Mixer.Dial = AudioTuning.Current.VoiceVolume;
    }

    // The settings page's voice rows act on the spot and save at once.
    private void WireVoiceSettings()
    {
        var settings = _voice.Settings;
        _settingsPage.Voice = settings;

        _settingsPage.VoiceVolumeRequested += volume =>
        {
            AudioTuning.SaveVoiceVolume(Paths.ContentRoot, volume);
            _stage.VoiceVolume = volume;
            ApplyVoiceDial();
        };

        // Steps from the microphone in use to its neighbour in the list; before the first is the default.
        _settingsPage.MicrophoneStepped += step =>
        {
            var names = _settingsPage.Microphones;
            // -1 stands for the default microphone. The last name that starts with the saved one
            // wins, and an empty saved name matches none.
            var at = -1;
            for (var i = 0; i < names.Count; i++)
            {
                if (names[i].StartsWith(settings.Microphone, StringComparison.OrdinalIgnoreCase) && settings.Microphone.Length > 0) at = i;
            }

            // The step is held between the default and the last name. For example, from the
            // default a step of +1 picks the first microphone, and from the first a step of -1
            // goes back to the default; with no microphones the result is always the default.
            var next = Math.Clamp(at + step, -1, names.Count - 1);
            settings.Microphone = next < 0 ? "" : names[next];
            settings.Save();
        };

        // Off, then push to talk, then open mic, then off again.
        _settingsPage.VoiceModeStepped += () =>
        {
            // Each press advances the cycle off → push to talk → open mic → off, and every state
            // is saved at once.
            if (!settings.Enabled)
            {
                settings.Enabled = true;
                settings.OpenMic = false;
            }
            else if (!settings.OpenMic)
            {
                settings.OpenMic = true;
            }
            else
            {
                settings.Enabled = false;
                settings.OpenMic = false;
            }

            settings.Save();
        };

        _settingsPage.VoiceSensitivityRequested += sensitivity =>
        {
            settings.Sensitivity = sensitivity;
            settings.Save();
        };

        _settingsPage.TalkKeyRebindRequested += () => _settingsPage.AwaitingTalkKey = true;
    }

    // The page's other rows act on the spot and save at once too: the world takes the view
    // distance, the renderer reads its switches from the graphics settings every frame, F11's
    // switch takes fullscreen, and the sound stage, nature and the music take their dials.
    private void WireGameSettings()
    {
        _settingsPage.ViewDistanceRequested += step =>
        {
            var chunks = ViewDistance.ClampForMachine(step > 0 ? ViewDistance.Next(_viewChunks) : ViewDistance.Prev(_viewChunks),
                _reversedDepthCapable);
            GraphicsTuning.SaveViewDistance(Paths.ContentRoot, chunks);
            // The title's own scenes keep their radii; a world opens on the saved distance.
            if (_worldStarted && !_menuVista) ApplyViewDistance(chunks);
            else _viewChunks = chunks;
        };
        _settingsPage.UpscalerRequested += StepUpscaler;
        _settingsPage.VolumetricFogToggled += () =>
            GraphicsTuning.SaveVolumetricFog(Paths.ContentRoot, !GraphicsTuning.Current.VolumetricFogEnabled);
        _settingsPage.DepthOfFieldToggled += () =>
            GraphicsTuning.SaveDepthOfField(Paths.ContentRoot, !GraphicsTuning.Current.DepthOfFieldEnabled);
        _settingsPage.AmbientOcclusionToggled += () =>
            GraphicsTuning.SaveAmbientOcclusion(Paths.ContentRoot, !GraphicsTuning.Current.AmbientOcclusionEnabled);
        _settingsPage.HdWaterToggled += () =>
            GraphicsTuning.SaveHdWater(Paths.ContentRoot, !GraphicsTuning.Current.HdWater);
        _settingsPage.WaterRaytracingToggled += () =>
            GraphicsTuning.SaveWaterRaytracing(Paths.ContentRoot, !GraphicsTuning.Current.WaterRaytracedReflections);
        _settingsPage.SunMoonRaysToggled += () =>
            GraphicsTuning.SaveSunMoonRays(Paths.ContentRoot, !GraphicsTuning.Current.SunMoonRaysEnabled);
        _settingsPage.FloraSettingToggled += setting =>
        {
            var now = GraphicsTuning.Current;
            var on = setting switch
            {
                FloraSetting.Grass => now.HdGrass,
                FloraSetting.Flowers => now.HdFlowers,
                FloraSetting.Ferns => now.HdFerns,
                FloraSetting.Mushrooms => now.HdMushrooms,
                FloraSetting.Reeds => now.HdReeds,
                FloraSetting.Bushes => now.HdBushes,
                FloraSetting.GroundClutter => now.HdGroundClutter,
                _ => now.FlowersSway,
            };
            GraphicsTuning.SaveFlora(Paths.ContentRoot, setting, !on);
        };
        _settingsPage.FullscreenToggled += ToggleFullscreen;

        _settingsPage.MusicVolumeRequested += volume => { AudioTuning.SaveMusicVolume(Paths.ContentRoot, volume); TakeSoundDials(); };
        _settingsPage.NatureVolumeRequested += volume => { AudioTuning.SaveNatureVolume(Paths.ContentRoot, volume); TakeSoundDials(); };
        _settingsPage.BabbleVolumeRequested += volume => { AudioTuning.SaveBabbleVolume(Paths.ContentRoot, volume); TakeSoundDials(); };
        _settingsPage.GruntVolumeRequested += volume => { AudioTuning.SaveGruntVolume(Paths.ContentRoot, volume); TakeSoundDials(); };
        _settingsPage.SfxVolumeRequested += volume => { AudioTuning.SaveSfxVolume(Paths.ContentRoot, volume); TakeSoundDials(); };
        // The music plays at its saved dial from the start, as the page shows it.
        TakeSoundDials();
    }

    // The saved dials, taken by what plays under each.
    private void TakeSoundDials()
    {
        var dials = AudioTuning.Current;
        _stage.SetDials(dials);
        _nature.Volume = dials.MasterVolume * dials.NatureVolume;
        _music.Volume = dials.MasterVolume * dials.MusicVolume;
    }

    // While the page waits for a talk key: Escape cancels, a refused key is swallowed, any other is bound.
    private bool TakeTalkKey(Key key)
    {
        if (!_settingsPage.AwaitingTalkKey) return false;
        // Escape ends the wait, and since Escape is also refused it is swallowed rather than
        // bound.
        if (key == Key.Escape) _settingsPage.AwaitingTalkKey = false;
        // A refused key keeps the page waiting, so the next key press is tried.
        if (TalkKeyRefused(key)) return true;

        _settingsPage.AwaitingTalkKey = false;
        _voice.Settings.TalkKey = key.ToString();
        _voice.Settings.Save();
        return true;
    }

    // Keys the game already uses can't be the talk key.
    internal static bool TalkKeyRefused(Key key)
    {
        return key is Key.Unknown or Key.Escape
            // moving and jumping
            or Key.W or Key.A or Key.S or Key.D or Key.Space
            // modifiers
            or Key.ShiftLeft or Key.ControlLeft or Key.AltLeft or Key.ShiftRight or Key.ControlRight or Key.AltRight
            // letters bound to actions
            or Key.B or Key.C or Key.E or Key.F or Key.G or Key.H or Key.J or Key.K or Key.L or Key.M
            or Key.O or Key.Q or Key.R or Key.T
            // menu navigation
            or Key.Enter or Key.Tab or Key.Right or Key.Left or Key.Down or Key.Up or Key.KeypadEnter
            or >= Key.F1 and <= Key.F25
            or >= Key.Number1 and <= Key.Number6
            or >= Key.Keypad1 and <= Key.Keypad6;
    }

    // The talk key as bound in the voice settings, re-parsed when the saved name changes; V by default.
    private Key TalkKey
    {
        get
        {
            if (_talkKeyName != _voice.Settings.TalkKey)
            {
                _talkKeyName = _voice.Settings.TalkKey;
                // A name that doesn't parse falls back to V, and it is parsed only once per saved
                // name.
                _talkKey = Enum.TryParse<Key>(_talkKeyName, true, out var parsed) ? parsed : Key.V;
            }

            return _talkKey;
        }
    }

    private bool VoiceKeyIs(Key key)
    {
        return _online is not null && _voice.Settings is { Enabled: true, OpenMic: false } && key == TalkKey;
    }

    private void TickVoice(float dt)
    {
        var joined = _online is { Now: OnlineSession.Phase.Joined } && _worldStarted;
        _voice.SetOnline(joined);

        var onSoundTab = _settingsPage.Showing && _settingsPage.Tab == SettingsTab.Sound;
        // Push to talk holds only while joined, with no screen open, no typing and no key being
        // bound.
        var talking = joined && _screen == Screen.None && !TypingNow && !_settingsPage.AwaitingTalkKey
                      && _voice.Settings is { Enabled: true, OpenMic: false } && _keyboard.IsKeyPressed(TalkKey);
        _voice.SetTalkKey(talking);
        // The microphone test runs only on the Sound tab and only in open-mic mode.
        _voice.TestMicrophone = onSoundTab && _voice.Settings is { Enabled: true, OpenMic: true };

        if (_online is { } online) online.Voices = _voice;
        ApplyVoiceDial();
        _voice.Tick(_player.Position, _camera.Yaw);

        foreach (var remote in _remotes.All)
        {
            remote.Speaking = _voice.IsSpeaking(remote.NetId);
        }

        _hud.VoiceMark = !joined ? VoiceMark.None
                         : _voice.Transmitting ? VoiceMark.Transmitting
                         : _voice.MicrophoneFailure is not null && _voice.Settings.Enabled ? VoiceMark.MicrophoneFailed
                         : VoiceMark.None;

        if (_settingsPage.Showing)
        {
            // -100 dB stands for silence while the microphone isn't live.
            _settingsPage.MicLevelDb = _voice.MicrophoneLive ? _voice.LevelDb : -100f;
            _settingsPage.MicrophoneProblem = _voice.MicrophoneFailure;

            // The microphone list is read again every two seconds while the page is up.
            var now = (double) Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            // Listing devices is rate-limited to once every two seconds.
            if (now - _microphonesListedAt > 2d)
            {
                _microphonesListedAt = now;
                _settingsPage.Microphones = VoiceChat.Microphones();
            }
        }
    }

    // Solo play with the far lands on: a fall past the scour line is a death, and the last safe stand
    // is remembered while the player stands on the ground, not riding and not swimming.
    private void WatchTheVoid(float dt)
    {
        if (Online || !_world.Generator.FarlandsOn) return;

        var feet = _player.Position;
        if (VoidRules.Fallen(feet, _world.Generator))
        {
            // In god mode the fall is ignored, and the safe stand isn't updated on that tick.
            if (Player.GodMode) return;

            _diedInTheVoid = true;
            Told("YOU FELL INTO THE VOID");
            var lastLand = _lastSafeStand is { } last ? $"{last.X:F0},{last.Y:F0},{last.Z:F0}" : "nowhere";
            Console.WriteLine($"Void: fell past y {ScourMetres:F0} at {feet.X:F0},{feet.Y:F0},{feet.Z:F0}; the last land was {lastLand}.");
            _player.TheVoidTakes();
            return;
        }

        if (!_player.OnGround || _player.Riding || _player.IsSwimming) return;

        // The safe stand is checked at most once every HowlNoseUp seconds while standing, not on
        // every tick.
        _safeStandClock -= dt;
        if (_safeStandClock > 0f) return;

        _safeStandClock = HowlNoseUp;
        // The stand is replaced only when the spot passes IsSafeStand, so the last good one is
        // kept otherwise.
        if (VoidRules.IsSafeStand(_world, feet, 3)) _lastSafeStand = feet;
    }

    // A boss in a fight within reach gets its song; the song ends when the boss or the player goes down
    // or the fight is left.
    private void TickWorldBossSong()
    {
        if (_bossSongFor is { } sung)
        {
            // The song ends only beyond 70 m, while it starts only within 45 m, so walking near
            // the edge doesn't start and stop it over and over.
            if (!sung.IsAlive || !_entities.Mobs.Contains(sung) || !_player.IsAlive
                || WolfPack.FlatMetres(sung.Feet, _player.Position) > 70f)
            {
                EndTheBossSong(!sung.IsAlive ? "he is down" : !_player.IsAlive ? "the captain is down" : "the fight is left");
            }

            return;
        }

        // The boss song never starts over a score that is already playing.
        if (_music.ScoreActive) return;

        foreach (var (_, card, boss) in _pois.BossesUp)
        {
            if (card.Music.Length == 0 || !boss.IsAlive) continue;
            // Only a living boss with a track, in an active fight state and within 45 m on the
            // flat, starts its song.
            if (boss.State is not (MobState.Idle or MobState.Seeking or MobState.Striking)
                || WolfPack.FlatMetres(boss.Feet, _player.Position) > 45f) continue;

            StartTheBossSong(boss, card);
            return;
        }
    }

    private bool StartTheBossSong(Mob boss, PoiBoss card)
    {
        // A call for the boss already sung reports true; any other boss is refused while a song or
        // score plays.
        if (_bossSongFor is not null || _music.ScoreActive) return ReferenceEquals(_bossSongFor, boss);

        _bossMusic ??= new MusicLibrary(Paths.Music);
        var track = _bossMusic.Resolve(card.Music);
        if (track is null) return false;

        if (!_music.PlayScore(track, TimeSpan.Zero, HowlNoseUp, 1.4f, true)) return false;
        // The boss is marked as sung only once playback has actually started.
        _bossSongFor = boss;

        Console.WriteLine("Music: " + _pois.BossName(card) + "'s song, looped until his fight is over.");
        return true;
    }

    private void EndTheBossSong(string why, float fade = 3f)
    {
        if (_bossSongFor is null) return;
        // Cleared before the score is stopped, so a second call does nothing.
        _bossSongFor = null;

        // Only a looping score is stopped; a score that plays once runs out on its own.
        if (_music.ScoreLoops) _music.StopScore(fade);

        _music.ForgetTheFight();
        Console.WriteLine("Music: the boss's song fades - " + why + ".");
    }

    // The world boss faces the player while its fight is in its closing stages, unless the player is aiming.
    private bool WorldBossTurnsToTheWay
    {
        get
        {
            var run = _worldBoss;
            return run is { Arrived: true, Fight.Stage: FightStage.Toward or FightStage.Striking } && !_player.IsAiming;
        }
    }

    private Vector3 CaptainChest => _player.Position + new Vector3(0f, Player.Height * 0.6f, 0f);

    // The block for one pillar cell: a CrystalBloom cap on the highest pillar, Sandstone on the others,
    // and below the cap Cobble with Stone where a hash of the cell picks it, so every machine draws the
    // same pillar.
    private static BlockType PillarBlock(int x, int y, int z, bool top, bool highest)
    {
        if (top)
        {
            return highest
                ? BlockType.CrystalBloom
                : BlockType.Sandstone;
        }

        return ((CellHash(x, y, z) & 7) != 0)
            ? BlockType.Cobble
            : BlockType.Stone;
    }

    // A hash of a cell that comes out the same on every machine and every run.
    private static int CellHash(int x, int y, int z)
    {
        unchecked
        {
            var h = (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
            h ^= h >> 13;
            h *= 0x5bd1e995;
            return h ^ (h >> 15);
        }
    }
}
