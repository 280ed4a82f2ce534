/*
 * Renders one frame of the game. OnRender wraps RenderFrame with hitch-log laps and GPU frame
 * timing, then runs the capture and recording hooks, honours an updater close request and reports
 * probe timing. RenderFrame has two phases. When WorldAnswers, it draws the 3D world (shadows, sky
 * dome, world geometry with far-country and flora callbacks, clouds, HD water, effects, weather)
 * into an upscale, offscreen or MSAA target chosen for that frame and then resolves it; otherwise
 * it only clears to the sky colour. It then lays out the 2D UI at a scaled size between _ui.Begin
 * and _ui.End, and afterwards draws the model previews that sit over the UI on some screens.
 * _visiblePropsFresh is set false on entry and at every return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable {
    /// <summary>
    /// The build stamp under the Updates heading: the given file's modification time.
    /// Empty when the path is empty or the file cannot be read.
    /// </summary>
    internal static string ReadBuildStamp(string overridePath) {
        // The whole body is guarded, so any exception from the file system becomes an empty string
        // and only blanks the stamp. The format is an abbreviated month, an unpadded day and
        // 24-hour time.
        try {
            // A null path is treated like an empty one, which returns the empty stamp rather than
            // throwing.
            string path = overridePath ?? "";
            if (path.Length == 0) {
                return "";
            }
            return "build " + File.GetLastWriteTime(path).ToString("MMM d HH:mm");
        } catch {
            return "";
        }
    }

    // The running executable's modification time, falling back to this assembly's file.
    private static string ReadBuildStamp() {
        try {
            // Environment.ProcessPath can be null. The assembly's Location is the fallback, and it
            // can itself be empty for single-file hosting, hence the second check.
            string path = Environment.ProcessPath ?? "";
            if (path.Length == 0) {
                path = typeof(Game).Assembly.Location;
            }
            if (path.Length == 0) {
                return "";
            }
            return "build " + File.GetLastWriteTime(path).ToString("MMM d HH:mm");
        } catch {
            return "";
        }
    }

    /// <summary>
    /// The "update" lap closes whatever time has run since the previous lap, so update work is
    /// timed separately from rendering. EndFrame sits in finally, so an exception in RenderFrame
    /// still balances BeginFrame on the GPU timer.
    /// </summary>
    private void OnRender(double deltaTime) {
        HitchLog.Lap("update");
        _gpuTimer?.BeginFrame();
        // Taken before RenderFrame, so the probe's figure covers the render, all capture hooks and
        // RecordFrame, not just the draw calls.
        long submitStart = Stopwatch.GetTimestamp();
        try {
            RenderFrame(deltaTime);
            HitchLog.Lap("ui and the rest of render");
        }
        finally { _gpuTimer?.EndFrame(); }
        // These hooks run after RenderFrame returns, so each sees a frame with both the world and
        // the UI already drawn.
        CaptureFootageFrame();
        CaptureWorldBossShot();
        CaptureGravesShot();
        CaptureMayorPilotShot();
        CaptureHomesteadShot();
        CaptureStoragePilotShot();
        TakeTrailerShotIfAsked();
        RecordFrame();
        // A close request is acted on only while the main menu is up and exists. The window then
        // closes so the installer can take over, as the log line states.
        if (_screen == Screen.MainMenu && _mainMenu != null && _mainMenu.Updater.TakeCloseRequest()) {
            Console.WriteLine("update: closing for the installer");
            _window.Close();
        }
        // _probe is checked rather than Probe, and the elapsed time is measured here, after every
        // hook above has run.
        if (_probe != null) {
            ProbeRecord(Stopwatch.GetElapsedTime(submitStart).TotalMilliseconds);
        }
    }

    /// <summary>
    /// The world section runs only when WorldAnswers; the UI section always runs. When a modal is
    /// open, the method returns right after the UI pass, which skips the 3D previews and the
    /// tooltip.
    /// </summary>
    private void RenderFrame(double deltaTime) {
        _visiblePropsFresh = false;
        // Day colours are sampled against the air's daylight ceiling. The air stages below then
        // reshape each colour before use.
        DayCycle.Colours colours = _day.Sample(_air.DaylightCeiling);
        SceneRenderer scene = _scene;
        if (scene != null) {
            // Boat lantern night is refreshed from the current sun height on every frame that has
            // a scene renderer.
            scene.Night = BoatLanternNight(_day.SunHeight);
        }
        IntroSession intro = _intro;
        if (intro != null) {
            EnsureIntroModels(intro);
        }
        // The gain applies only while the carry's flash is showing. It is then the larger of the
        // flash's gain (only when Flashing) and the weather's gain (only once the world has
        // started), each defaulting to 1. For example, a flash gain of 1.6 and a weather gain of
        // 0.8 give 1.6.
        float gain = _carry.FlashShowing ? MathF.Max(Flashing ? _air.Flash.LightGain : 1f, _worldStarted ? _weather.LightGain : 1f) : 1f;
        // Before the world starts, the sky is the fixed SkyColor and ignores the day colours and
        // the gain. The gain brightens sky and light only; the ambient terms stay unscaled.
        Vector3 sky = _worldStarted ? _air.Sky.Apply(colours.Sky) * gain : SkyColor;
        var light = _air.Light.Apply(colours.Light) * gain;
        var ambientSky = _air.Ambient.Apply(colours.AmbientSky);
        var ambientGround = _air.Ambient.Apply(colours.AmbientGround);
        // Haze is derived from the final sky, so it follows the gain and the pre-start colour too.
        var haze = _air.Haze.Apply(sky);
        Vector2D<int> sceneSize = _window.FramebufferSize;
        bool offscreen = false;
        bool msaa = false;
        Vector2D<int> framebuffer = sceneSize;
        if (WorldAnswers) {
            var graphics = GraphicsTuning.Current;
            // sceneSize may shrink here for upscaling. framebuffer keeps the window's full size
            // for the final output and for any fallback.
            sceneSize = BeginUpscaleFrame(graphics, framebuffer);
            _sceneSize = sceneSize;
            // Zero doubles as "no probe". The submit-only timing at the end of the world section
            // is recorded only when this is non-zero.
            long probeStart = Probe != null ? Stopwatch.GetTimestamp() : 0L;
            HitchLog.Lap("render setup");
            TreadUnderfoot();
            // Flora is prepared with _floraWind from the previous frame. This frame's wind is only
            // stored after the weather frame is computed further down.
            _flora.Prepare(_world, _camera, graphics, _floraWind, _elapsed);
            TreadGuideTrail();
            ScourAroundTheWreck();
            HitchLog.Lap("flora prepare");
            _gpuTimer?.Begin(GpuPass.Shadow);
            RenderShadowPass(graphics);
            HitchLog.Lap("shadow pass");
            // Water captures the clouds before any scene target is bound, under the standard depth
            // state.
            if (graphics.HdWater && _water != null) {
                _depthState?.Standard();
                _water.CaptureClouds(_sky, _camera);
            }
            bool captureOnly = PostProcess.IsCaptureOnly(graphics);
            // If the upscale target cannot be created, upscaling is switched off for this and
            // later frames. The jitter is removed and the size reverts to the full framebuffer, so
            // the non-upscaled branch below still picks a target this same frame.
            if (_upscaling) {
                offscreen = _post.Begin(sceneSize.X, sceneSize.Y);
                if (!offscreen) {
                    _upscaling = false;
                    _camera.Jitter = Vector2.Zero;
                    _sceneSize = sceneSize = framebuffer;
                }
            }
            if (!_upscaling) {
                // Capture-only settings render into MSAA and copy the scene out during the post
                // step. Otherwise an offscreen target is tried only when the settings need one,
                // and MSAA is the fallback when that fails.
                if (captureOnly && _post != null) {
                    msaa = _post.BeginMsaa(sceneSize.X, sceneSize.Y);
                } else {
                    offscreen = PostProcess.NeedsOffscreen(graphics) && _post != null && _post.Begin(sceneSize.X, sceneSize.Y);
                    if (!offscreen && _post != null) {
                        msaa = _post.BeginMsaa(sceneSize.X, sceneSize.Y);
                    }
                }
            }
            // The scene depth state holds through the world passes. It is put back to standard
            // just before the post step.
            _depthState?.Scene();
            _gl.ClearColor(sky.X, sky.Y, sky.Z, 1f);
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            // Object motion is cleared and written only while upscaling; the scene flag is set
            // every frame so it switches off too.
            if (_upscaling) {
                _post.ClearObjectMotion();
            }
            _scene.ObjectMotion = _upscaling;
            // Counts consecutive frames with the camera underground and resets to 0 on the first
            // frame above ground. Far country is hidden once the count reaches
            // UndergroundFramesToGate, or at once inside a dungeon.
            _undergroundFrames = CameraLooksUnderground() ? _undergroundFrames + 1 : 0;
            bool hideFarCountry = _dungeons.Inside != null || _undergroundFrames >= UndergroundFramesToGate;
            // Far country is drawn only if a LOD field exists, it is not hidden, and the view
            // radius reaches past the render radius.
            bool drawFarCountry = _lodField != null && !hideFarCountry && _world.ViewRadius > _world.RenderRadius;
            // Radii are scaled by 32: RenderRadius 8 gives a reach of 256, and ViewRadius 16 gives
            // a horizon of 512 when far country is drawn.
            float renderReach = _world.RenderRadius * 32;
            float horizon = drawFarCountry ? _world.ViewRadius * 32 : renderReach;
            float eyeY = _camera.Position.Y;
            // Fog snaps instead of easing when the horizon has never been placed, or when the eye
            // has moved more than 256 units since the last frame (65536 is 256 squared).
            bool snapFog = !_carry.HorizonPlaced || Vector3.DistanceSquared(_camera.Position, _lastFogEyePos) > 65536f;
            WeatherCarry carry = _carry;
            if (!snapFog) {
                // Easing moves the stored horizon and fog floor toward their targets by this
                // frame's delta under the current weather tuning.
                carry.HorizonVoxels = WeatherSafety.EaseHorizon(_carry.HorizonVoxels, horizon, (float)deltaTime, WeatherTuning.Current);
                carry.AerialEyeVoxels = WeatherSafety.EaseFogFloor(_carry.AerialEyeVoxels, eyeY, (float)deltaTime, WeatherTuning.Current);
            } else {
                carry.HorizonVoxels = horizon;
                carry.AerialEyeVoxels = eyeY;
                carry.HorizonPlaced = true;
            }
            // The edited carry is written back before FogFor reads _carry further down, so the fog
            // uses this frame's horizon and eye height.
            _carry = carry;
            _lastFogEyePos = _camera.Position;
            // The intro may override the weather frame. The dungeon flag is passed so the weather
            // knows it is indoors.
            WeatherFrame weather = IntroWeatherFrame(_weather.Frame(_elapsed, _dungeons.Inside != null));
            _floraWind = weather.WindMetresPerSecond;
            HitchLog.Lap("targets and fog");
            bool hdWater = graphics.HdWater && _water != null;
            // Ray-traced reflections need HD water as well as their own setting.
            bool rayReflections = hdWater && graphics.WaterRaytracedReflections;
            if (hdWater) {
                _water.Prepare(_world, _camera.Position, graphics, rayReflections, BlockLightNow(graphics));
            }
            HitchLog.Lap("water prepare");
            // Fog is built from the eased horizon and eye height, then gains ground haze, intro
            // and daze adjustments in that order. It is published through FogFrame so passes drawn
            // later read the same values.
            var fog = IntroFog(WithGroundHaze(FogFor(_air, graphics, _carry.HorizonVoxels, _carry.AerialEyeVoxels, _dungeons.Inside != null), weather));
            fog = DazeFog(fog);
            FogFrame.Current = fog;
            FogFrame.CurrentColour = haze;
            _gpuTimer?.Begin(GpuPass.SkyCloudsWeather);
            _sky.DrawDome(_camera, sky, haze, _day.SunDirection, _day.SunHeight, _weather.CloudCover);
            HitchLog.Lap("sky dome");
            BindWorldUniforms(_shader, graphics, fog, light, ambientSky, ambientGround, haze);
            GearShine.BindFrame(_shader, sky, haze);
            float placeStart = fog.PlaceStart;
            float placeEnd = fog.PlaceEnd;
            var props = DrawnProps();
            // Inside a dungeon no nearby buildings or home signs are drawn, using empty arrays
            // instead of queries.
            IReadOnlyList<StructureFeature> buildings = _dungeons.Inside != null
                ? Array.Empty<StructureFeature>()
                : _buildingDetail.Near(_player.Position);
            HitchLog.Lap("visible props and detail list");
            IReadOnlyList<HomeSignFeature> homeSigns = _dungeons.Inside != null
                ? Array.Empty<HomeSignFeature>()
                : _homes.Near(_player.Position);
            // Probe counters reset here and accumulate over every opaque repeat below.
            _probeRepeatDraws = 0;
            _probeRepeatTriangles = 0L;
            // The LOD field is updated only when far country is not hidden, but it is swept
            // whenever it exists, including while hidden.
            if (_lodField != null && !hideFarCountry) {
                _lodField.Update(_world.Generator, _world, _camera.Position, _world.RenderRadius, _world.ViewRadius, _elapsed, GraphicsTuning.Current.LodCrossfadeSeconds);
            }
            HitchLog.Lap("far country update");
            if (_lodField != null) {
                _lodRenderer.Sweep(_lodField);
            }
            HitchLog.Lap("far country sweep");
            // drawFar stays null when far country is off. The scope objects carry this frame's
            // lighting, fog and settings into the callbacks.
            Action drawFar = null;
            if (drawFarCountry) {
                var crossfade = GraphicsTuning.Current.LodCrossfadeSeconds;
                var field = _lodField;
                var frame = new FrameScope { game = this, light = light, ambientSky = ambientSky, ambientGround = ambientGround, haze = haze };
                var far = new FarCountryScope { field = field, crossfade = crossfade, pass = new WorldPassScope { graphics = graphics, fog = fog, hdWater = hdWater, frame = frame } };
                drawFar = far.DrawFarCountry;
            }
            // The plants are drawn by this callback, on the flora's own program bound with the
            // world's uniforms, while the voxel shader steps their cards aside.
            Action drawFlora = new WorldPassScope { graphics = graphics, fog = fog, hdWater = hdWater, frame = new FrameScope { game = this, light = light, ambientSky = ambientSky, ambientGround = ambientGround, haze = haze } }.DrawFlora;
            // Detail reaches one radius step short of the render radius and never goes below zero:
            // RenderRadius 8 gives 224, and RenderRadius 0 or 1 gives 0.
            float detailReach = Math.Max(0, _world.RenderRadius - 1) * 32;
            _scene.LootSpots = WithTheMayorsChestGlow(_dungeons.LootSpots);
            _scene.Traps = TrapSceneNow();
            _scene.FarmGhost = FarmGhostNow();
            _scene.FarmBeds = FarmBedsNow();
            // A probe can repeat the opaque world render to measure it; without a probe, it runs
            // once.
            for (int pass = 0, passes = Probe?.OpaqueRepeat ?? 1; pass < passes; pass++) {
                // The player is drawn only when alive and not hidden by the menu vista, a pending
                // screenshot, scenery recording or a story scene played alone. The loose-object
                // callback prefers the intro or wreckage, then the world boss, and is otherwise
                // null. Windmills are passed only outside dungeons.
                _scene.RenderWorld(_world, _camera, _player, _entities, DrawnVillagers,
                    _player.IsAlive && !_menuVista && !_screenshotPending && !RecordingScenery && !_storyAlone,
                    props, _vehicles.All, _vehicles.Riding, _gpuTimer, detailReach, drawFar, buildings, _flora.CardMask,
                    drawFlora, hdWater,
                    _intro != null || _wreckage != null ? new Action(DrawIntroLoose)
                        : _worldBoss != null || _worldBossRig != null ? new Action(DrawWorldBossLoose) : null,
                    _dungeons.Inside == null ? _windmills.Drawn : null, homeSigns, RemotesDrawn);
                // With HD water on, the world's own draw calls and triangles are left out of the
                // sum; far-country counts join only when far country was drawn.
                _probeRepeatDraws += (hdWater ? 0 : _world.DrawCalls) + (drawFarCountry ? _lodRenderer.DrawCalls : 0) + _flora.DrawCalls;
                _probeRepeatTriangles += (hdWater ? 0L : _world.Triangles) + (drawFarCountry ? _lodRenderer.Triangles : 0L) + _flora.Triangles;
            }
            HitchLog.Lap("world translucent");
            _gpuTimer?.Begin(GpuPass.SkyCloudsWeather);
            // Clouds are skipped when EditHidesTheClouds says so for the deck height in voxels.
            if (!EditHidesTheClouds(WorldScale.ToVoxels(_weather.DeckMetres))) {
                _sky.DrawClouds(_camera, _weather.Look, _weather.Strength, WorldScale.ToVoxels(_weather.DeckMetres), light, ambientSky, sky, haze, renderReach, _elapsed);
            }
            HitchLog.Lap("clouds");
            // HD water is drawn after the clouds and before effects, with the chosen target flags
            // so it can work with the current render target.
            if (hdWater) {
                DrawHdWater(graphics, fog, light, ambientSky, ambientGround, sky, haze, weather, offscreen, msaa, drawFarCountry, rayReflections);
            }
            HitchLog.Lap("hd water");
            _gpuTimer?.Begin(GpuPass.Entities);
            QueueGuidePath();
            QueueRangeFires();
            QueueFurnaceFires();
            QueueSerpentZones();
            // A zero delta while paused freezes effect animation. The player is handed over only
            // when no screen is open.
            _scene.RenderFx(Paused ? 0f : (float)deltaTime, _camera, _entities, _world, _elapsed, _screen == Screen.None ? _player : null, _vehicles.All, weather.WindMetresPerSecond, weather.Indoors);
            HitchLog.Lap("fx");
            _gpuTimer?.Begin(GpuPass.SkyCloudsWeather);
            _weatherPass.Draw(_camera, weather, _world, haze, placeStart, placeEnd);
            HitchLog.Lap("weather");
            _depthState?.Standard();
            // The resolve follows the target chosen earlier: upscale finish, offscreen post,
            // capture-only MSAA copied then post-processed, or a plain MSAA resolve. With none,
            // the scene is already in the default framebuffer.
            if (_upscaling) {
                FinishUpscaleFrame(graphics, in fog, framebuffer);
            } else if (offscreen) {
                ResolvePost(graphics, in fog, null);
            } else if (captureOnly && _post != null) {
                _post.CaptureMsaaScene(sceneSize.X, sceneSize.Y, msaa);
                ResolvePost(graphics, in fog, null);
            } else if (msaa) {
                _gpuTimer?.Begin(GpuPass.PostResolve);
                _post.ResolveMsaa(sceneSize.X, sceneSize.Y);
                // After a plain MSAA resolve the depth buffer is cleared, so later drawing starts
                // with empty depth.
                _gl.Clear(ClearBufferMask.DepthBufferBit);
            }
            HitchLog.Lap("post");
            if (probeStart != 0L) {
                _probeSubmitOnlyMs = Stopwatch.GetElapsedTime(probeStart).TotalMilliseconds;
            }
        } else {
            _gl.ClearColor(sky.X, sky.Y, sky.Z, 1f);
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        }
        // The screenshot and scenery frame are taken after the world and before any UI is drawn.
        TakeScreenshotIfAsked();
        RecordSceneryFrame();
        _gpuTimer?.Begin(GpuPass.Ui);
        // Bench models are brought up to date before the UI draws them.
        if (_screen == Screen.Forge) {
            _forge.EnsureModelCurrent(_gl);
        }
        if (_screen == Screen.ArmourForge) {
            _armourForge.EnsureModelCurrent(_gl);
        }
        if (_screen == Screen.Map) {
            _map.EnsureModelCurrent(_gl);
        }
        // Queued mob model refreshes are applied once, NPC rigs separately from designed mobs, and
        // the queue is then emptied.
        if (_mobModelRefreshes.Count > 0 && _scene != null) {
            foreach (MobBlueprint blueprint in _mobModelRefreshes) {
                if (blueprint.IsNpc) {
                    _scene.EnsureNpcRig(blueprint);
                } else {
                    _scene.EnsureDesignedMob(blueprint, true);
                }
            }
            _mobModelRefreshes.Clear();
        }
        if (_screen == Screen.Portal) {
            _portal.EnsureModelCurrent(_gl);
        }
        Vector2D<int> uiFramebuffer = _window.FramebufferSize;
        float uiScale = UiScaleFor(uiFramebuffer);
        // The UI canvas is the framebuffer divided by the UI scale, at least 1 on each side: 2560
        // by 1440 at scale 2 gives 1280 by 720.
        int uiWidth = Math.Max(1, (int)(uiFramebuffer.X / uiScale));
        int uiHeight = Math.Max(1, (int)(uiFramebuffer.Y / uiScale));
        _ui.Begin(uiWidth, uiHeight);
        ItemThumbnails.UiScale = uiScale;
        ForgeChrome.Canvas = new Vector2(uiWidth, uiHeight);
        GmTools.Layout(uiWidth, uiHeight);
        _widgets.BeginFrame(_widgets.Mouse);
        _widgets.Ui.ChromeAlpha = AtOwnBench ? HowlNoseUp : 1f;
        Vector2 mouse = _widgets.Mouse;
        // While a question is up, the widgets see no pointer, so panels behind it do not react.
        // The real mouse is restored after the switch.
        bool questionUp = QuestionUp;
        if (questionUp) {
            _widgets.SetMouse(QuestionGuard.NoPointer);
        }
        switch (_screen) {
            case Screen.Portal:
                _portal.Draw(uiWidth, uiHeight);
                break;
            case Screen.Pause:
                _pause.Situation = PauseSituation();
                _pause.SaveRefusal = InWorldBossFight ? "NO SAVING IN A WORLD BOSS FIGHT" : _dungeons.SaveRefusal;
                _pause.LeavesFight = InWorldBossFight;
                _pause.StoryHolds = StoryHoldsControls;
                _pause.QuestActive = _quests.Active != null && !QuestsAway;
                _pause.IntroOn = _intro != null;
                _pause.LandingHolds = LandingHolds;
                // Shows the seconds left before unstuck is ready, floored at zero.
                _pause.UnstuckWait = MathF.Max(0f, _unstuckReadyAt - _elapsed);
                _pause.GamemakerOnline = OnlineGamemaker;
                _pause.Draw(uiWidth, uiHeight, _player, _seed, uiScale, _viewChunks, ViewDistance.ClampForMachine(384, _reversedDepthCapable));
                break;
            case Screen.Inventory:
                _inventory.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.Levels:
                _levels.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.Forge:
                _forge.Draw(uiWidth, uiHeight);
                break;
            case Screen.ArmourForge:
                _armourForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.BuildingForge:
                _buildingForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.Settlements:
                _settlementForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.Mayor:
                _mayorForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.MobForge:
                _mobForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.AssetForge:
                _assetForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.DungeonForge:
                _dungeonForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.PoiForge:
                _poiForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.Vehicles:
                _vehicleForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.Map:
                _map.Draw(uiWidth, uiHeight, _camera);
                break;
            case Screen.HomeDeed:
                _deed.Draw(uiWidth, uiHeight);
                break;
            case Screen.Jobs:
                _jobs.Draw(uiWidth, uiHeight, _boards, _player);
                break;
            case Screen.Journal:
                _journal.Spin = _elapsed * GravesLookAside;
                _journal.Draw(uiWidth, uiHeight, _achievements, _items.All, _playerItems, _quests, JournalNextStart, _player.Position, _jobs, _boards, _player);
                break;
            case Screen.Skills:
                _skills.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.Social:
                DrawSocial(uiWidth, uiHeight);
                break;
            case Screen.QuestParty:
                DrawQuestParty(uiWidth, uiHeight);
                break;
            case Screen.TownBoard:
                _townBoard.Draw(uiWidth, uiHeight);
                break;
            case Screen.QuestForge:
                _questForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.HomeForge:
                _homeForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.Homestead:
                _homestead.Draw(uiWidth, uiHeight);
                break;
            case Screen.Properties:
                _properties.Draw(uiWidth, uiHeight);
                break;
            case Screen.Oven:
                _ovenScreen.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.Mill:
                _millScreen.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.Furnace:
                _furnaceScreen.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.Altar:
                _altarScreen.Draw(uiWidth, uiHeight);
                break;
            case Screen.BedNote:
                _bedNote.Draw(uiWidth, uiHeight);
                break;
            case Screen.Settler:
                _settlerScreen.Draw(uiWidth, uiHeight);
                break;
            case Screen.Storage:
                _storageScreen.Draw(uiWidth, uiHeight);
                break;
            case Screen.UpdateNotes:
                _notesScreen.Draw(uiWidth, uiHeight);
                break;
            case Screen.BiomeForge:
                _biomeForge.Draw(uiWidth, uiHeight);
                break;
            case Screen.MainMenu:
                DrawTitleFade(uiWidth, uiHeight);
                if (Splashing) {
                    // While _note is positive the splash shows RunnersLead. Otherwise it shows
                    // _splash once the vista has settled, and RunnersLead before that.
                    _mainMenu.DrawSplash(uiWidth, uiHeight, _note > 0f ? RunnersLead : _vistaSettled ? _splash : RunnersLead);
                    break;
                }
                if (NotingMaker) {
                    MakerNote.Draw(_widgets, uiWidth, uiHeight, _note);
                    break;
                }
                _mainMenu.Draw(uiWidth, uiHeight, VistaSceneName, _viewChunks, ViewDistance.ClampForMachine(384, _reversedDepthCapable));
                break;
            case Screen.Loading:
                DrawTitleFade(uiWidth, uiHeight);
                // While loading, the menu is drawn only over the menu vista; otherwise only the
                // title fade shows.
                if (!_menuVista) {
                    break;
                }
                _mainMenu.Draw(uiWidth, uiHeight, VistaSceneName, _viewChunks, ViewDistance.ClampForMachine(384, _reversedDepthCapable));
                break;
            case Screen.Character:
                _character.Draw(uiWidth, uiHeight);
                break;
            case Screen.Dialogue:
                _dialogue.Draw(uiWidth, uiHeight);
                break;
            case Screen.Trade:
                _trade.Draw(uiWidth, uiHeight, _player);
                break;
            case Screen.JobBench:
                _jobBench.Draw(uiWidth, uiHeight);
                break;
            // Nothing is drawn here for the intro; the intro overlay comes after the switch.
            case Screen.Intro:
                break;
            default:
                // The HUD and its prompt are drawn only when no story scene is playing.
                if (!StoryScenePlaying) {
                    string spearPrompt = _entities.SpearInReach(_player.Position) != null ? "RECOVER SPEAR  E" : null;
                    _hud.LessonBarCell = MealBarCell();
                    _hud.LessonClock = _elapsed;
                    _hud.AutosaveNote = AutosaveNoteAlpha();
                    MarkBookPosts();
                    MarkTownBoards();
                    MarkStorageChests();
                    DrawFishing(uiWidth, uiHeight);
                    _hud.HideReticle = FishingHoldsTheAngler;
                    _hud.CropUnderCrosshair = _farm.Hover(DoorEye, _camera.Forward);
                    _hud.MiningUnderway = MiningReadingNow();
                    _hud.SnackShown = _inventory.SnackShown = !Online;
                    // The first non-null prompt wins, so the order is the priority. A mining
                    // prompt, for example, hides a sighted villager's prompt, and when every
                    // source returns null no prompt shows.
                    string prompt = MiningPrompt()
                        ?? StoryUse()?.Item1
                        ?? _sightedVillager?.Prompt
                        ?? SettlerPrompt()
                        ?? StorageChestPrompt()
                        ?? spearPrompt
                        ?? _vehicles.Prompt(_player.Position)
                        ?? DungeonPrompt()
                        ?? WreckChestPrompt()
                        ?? GravePrompt()
                        ?? _sightedDoor?.Prompt
                        ?? FishPrompt()
                        ?? _farm.Prompt(_player, DoorEye, _camera.Forward)
                        ?? _resources.Prompt(DoorEye, _camera.Forward)
                        ?? _benches.Prompt(_player)
                        ?? PodiumPrompt()
                        ?? MayorDeskPrompt()
                        ?? MayorsChestPrompt()
                        ?? WallMapPrompt()
                        ?? BookPostPrompt()
                        ?? RelicPrompt()
                        ?? NapPrompt()
                        ?? _homes.Prompt(_player)
                        ?? _boards.Prompt(_player)
                        ?? _pois?.Prompt(_player)
                        ?? _wildFlax?.Prompt(_player);
                    _hud.Draw(uiWidth, uiHeight, _player, _entities, _camera, _world, _fps, _respawnTimer, _titleCard, prompt,
                        _player.Coins, DrawnVillagers, _vehicles.Riding, _homes.OwnedSignNames(_player.Position), LiveTutorials(),
                        _dungeons.Inside, _dungeons.SaveRefusal, WorldBossPlaceName, RemotesDrawn, Online ? _vehicles.All : null);
                    // Chat, party frames and cards are hidden while footage is on or the HUD is
                    // showing a clean plate.
                    if (!FootageOn && !_hud.CleanPlate) {
                        DrawChat(uiWidth, uiHeight);
                    }
                    if (!FootageOn && !_hud.CleanPlate) {
                        DrawPartyFrames(uiWidth, uiHeight);
                        DrawQuestPartyCard(uiWidth, uiHeight);
                        _achievementToasts.Draw(_ui, uiWidth);
                        // Quest cards drop from 32 to 76 when a save refusal is showing.
                        _questCards.Draw(_ui, uiWidth, uiHeight, _dungeons.SaveRefusal == null ? 32f : 76f, ObjectiveDetail());
                        _lessonCard.Draw(_ui, uiWidth, uiHeight);
                    }
                    DrawTrailerLabel(uiWidth, uiHeight);
                }
                break;
        }
        // Restores the real mouse, which may have been hidden for a question.
        _widgets.SetMouse(mouse);
        _amount.Draw(uiWidth, uiHeight);
        _salvage.Draw(uiWidth, uiHeight);
        // Bench tabs draw on any screen that maps to a tab, except the portal, with the pointer
        // hidden again while a question is up.
        if (_screen != Screen.Portal) {
            ForgeTab? tab = TabOf(_screen);
            if (tab.HasValue) {
                if (questionUp) {
                    _widgets.SetMouse(QuestionGuard.NoPointer);
                }
                ForgeChrome.DrawTabs(_widgets, uiWidth, tab.Value, BenchTitle(_screen), PickTab);
                _widgets.SetMouse(mouse);
                // The unsaved prompt appears only when a move is pending and a current tab exists
                // to save or discard.
                if (_pendingMove != null) {
                    var guarded = CurrentTab;
                    if (guarded != null) {
                        var guard = new GuardScope { guarded = guarded, frame = new FrameScope { game = this } };
                        ForgeChrome.DrawUnsavedPrompt(_widgets, uiWidth, uiHeight, _pendingWhat,
                            guard.SaveAndMove, guard.DiscardAndMove, guard.frame.ClearPendingMove);
                    }
                }
                if (_scrapMove != null) {
                    var scrap = new FrameScope { game = this };
                    ForgeChrome.DrawScrapPrompt(_widgets, uiWidth, uiHeight, BenchSession.ScrapLine(),
                        scrap.RunScrapMove, scrap.ClearScrapMove);
                }
            }
        }
        DrawOfficial(uiWidth, uiHeight, (float)deltaTime);
        _report.Draw(uiWidth, uiHeight);
        DrawFlight(uiWidth, uiHeight);
        DrawIntroOverlay(uiWidth, uiHeight);
        DrawStoryOverlay(uiWidth, uiHeight);
        DrawDeathOverlay(uiWidth, uiHeight);
        if (StoryScenePlaying && _screen == Screen.None) {
            _questCards.DrawCard(_ui, uiWidth, uiHeight);
        }
        _hud.DrawRageWord(uiWidth, uiHeight, _player, _screen == Screen.None);
        DrawAmbushMeter(uiWidth, uiHeight);
        DrawRaidMeter(uiWidth, uiHeight);
        DrawWorldBossHud(uiWidth, uiHeight);
        DrawPaybackMeter(uiWidth, uiHeight);
        if (IsPlayerTab(_screen)) {
            DrawPlayerBar(uiWidth);
        }
        DrawGroupInvite(uiWidth, uiHeight);
        DrawQuestInvite(uiWidth, uiHeight);
        DrawDungeonCards(uiWidth, uiHeight);
        DrawDungeonPlate(uiWidth, uiHeight);
        DrawDesignPrompt(uiWidth, uiHeight);
        // Arrival and departure are read into locals once, so each plate draws from a single
        // consistent object.
        var arrival = _arrival;
        if (arrival != null) {
            LoadingScreen.Draw(_widgets, uiWidth, uiHeight, arrival.Eyebrow, arrival.Name, arrival.Line, arrival.Shown, arrival.PlateAlpha, arrival.Seconds);
        }
        var departure = _departure;
        if (departure != null) {
            LoadingScreen.Draw(_widgets, uiWidth, uiHeight, "LEAVING", "THE SERVER", departure.Line, departure.Shown, departure.PlateAlpha, departure.Seconds);
        }
        DrawOnlineOverlay(uiWidth, uiHeight);
        _ui.End();
        // Thumbnail work is pumped after the UI batch ends.
        _thumbnails?.Pump(6.0);
        // With a modal open, the tooltip is dropped and the 3D previews are skipped. The props
        // flag is reset here because this return bypasses the final reset.
        if (ModalOpen) {
            Widgets.ForgetTip();
            _visiblePropsFresh = false;
            return;
        }
        // Previews are drawn after the UI pass, over it. Screens that add UI on top of a preview
        // open their own Begin and End pair.
        switch (_screen) {
            case Screen.Portal:
                if (_portal.IsOpen && _portal.ShowsPreview) {
                    DrawPortalPreview();
                }
                break;
            case Screen.Forge:
                if (_forge.LiveModel != null) {
                    DrawForgePreview();
                }
                break;
            case Screen.Inventory:
                DrawInventoryAvatar(uiWidth, uiHeight);
                _ui.Begin(uiWidth, uiHeight);
                _inventory.DrawHoverCard();
                _ui.End();
                DrawInventoryHover(uiWidth, uiHeight);
                break;
            case Screen.MainMenu:
                if (!Splashing && !NotingMaker && !_mainMenu.SettingsShowing && !_mainMenu.OnlineShowing) {
                    DrawMenuAvatar(uiWidth, uiHeight);
                }
                break;
            case Screen.Character:
                DrawCharacterScreen(uiWidth, uiHeight);
                break;
            case Screen.MobForge:
                if (_mobForge.PaintingPerson && !_mobForge.PersonCovered) {
                    DrawMobForgePerson(uiWidth, uiHeight);
                }
                break;
            case Screen.Trade:
                DrawTradeBoxes(uiWidth, uiHeight, _trade.Views);
                _ui.Begin(uiWidth, uiHeight);
                _trade.DrawOverlay(uiWidth, uiHeight, _player);
                _ui.End();
                // A still counter view is drawn once more after the overlay so it sits above it.
                if (_trade.Still is TradeScreen.CounterView still) {
                    DrawTradeBoxes(uiWidth, uiHeight, [still]);
                }
                break;
            case Screen.Journal:
                if (!ModalOpen && !OnlineOfferUp) {
                    DrawTradeBoxes(uiWidth, uiHeight, _journal.Views);
                }
                break;
            case Screen.UpdateNotes:
                if (!ModalOpen) {
                    DrawGiftPreview(uiWidth, uiHeight);
                }
                break;
            case Screen.ArmourForge:
                if (_armourForge.LiveModel != null) {
                    DrawArmourForgePreview();
                }
                break;
            case Screen.Map:
                if (_map.Model != null) {
                    DrawMap();
                    _ui.Begin(uiWidth, uiHeight);
                    _map.UiScale = uiScale;
                    _map.DrawNames(uiWidth, uiHeight, _camera);
                    DrawPlayerBar(uiWidth);
                    _ui.End();
                }
                break;
        }
        // The tooltip is drawn last so it covers everything else. When no tip was asked for this
        // frame, it is forgotten.
        if (Widgets.TipAsked) {
            _ui.Begin(uiWidth, uiHeight);
            _widgets.DrawTip(uiWidth, uiHeight);
            _ui.End();
        } else {
            Widgets.ForgetTip();
        }
        _visiblePropsFresh = false;
    }

    /// <summary>
    /// With no active design, null cells and null hair are passed to WearDesign. The scene's player
    /// look is refreshed afterwards, and the menu shows an empty worn name.
    /// </summary>
    private void WearActiveDesign() {
        MobBlueprint design = _wardrobe.Active;
        IEnumerable<(int, int, int, BlockType)> cells = design != null ? MobDatabase.AvatarCells(design) : null;
        MobBlueprint wearer = _wardrobe.Active;
        VillagerBodies.WearDesign(cells, wearer != null ? Hairstyles.WornBy(wearer) : null);
        _scene?.RefreshPlayerLook();
        if (_mainMenu != null) {
            _mainMenu.WornName = _wardrobe.Active?.Name ?? "";
        }
    }

    /// <summary>
    /// The avatar well shrinks when the update banner shows, starting 8 below the banner's bottom.
    /// Nothing is drawn when either side of the well is 1 pixel or less. The rig faces a quarter
    /// turn (π/2) plus the menu's spin.
    /// </summary>
    private void DrawMenuAvatar(int uiWidth, int uiHeight) {
        if (uiWidth <= 0 || uiHeight <= 0) {
            return;
        }
        var well = MainMenu.AvatarWell(uiWidth, uiHeight, _mainMenu.Updater.Showing ? UpdateBanner.BottomOn(uiWidth, uiHeight) + 8f : 0f);
        if (well.Item3 <= 1f || well.Item4 <= 1f) {
            return;
        }
        _shader.Use();
        UsePreviewLighting();
        DrawCard(_scene.PlayerRig, well, MathF.PI / 2f + _mainMenu.AvatarSpin, 0.74f, uiWidth, uiHeight, 0f);
    }
}
