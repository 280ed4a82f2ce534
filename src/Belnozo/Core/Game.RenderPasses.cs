using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private void DrawCard(
        CharacterRig rig,
        (float X, float Y, float Width, float Height) well,
        float facing, float fill, int uiWidth, int uiHeight, float tip)
    {
        // Degenerate wells and an empty UI draw nothing.
        if (well.Width <= 1 || well.Height <= 1 || uiWidth <= 0 || uiHeight <= 0) return;

        var fb = _window.FramebufferSize;
        // The card is UI, so it takes the UI scale.
        var scale = UiScaleFor(fb);
        // Floor the origin and ceiling the size, so the viewport covers every partially touched
        // pixel.
        var viewX = (int)MathF.Floor(well.X * scale);
        var widthPixels = (int)MathF.Ceiling(well.Width * scale);
        var heightPixels = (int)MathF.Ceiling(well.Height * scale);
        // UI Y is measured from the top; the viewport from the bottom.
        var viewY = fb.Y - (int)MathF.Ceiling((well.Y + well.Height) * scale);

        _scene.DrawCharacterCard(rig, viewX, viewY, widthPixels, heightPixels, fb.X, fb.Y, facing, fill, tip);
    }

    // The bench plate's mannequin wears the bench design itself, key on its id
    // so each design keeps its own spin while you tune it.
    private static string BenchRigKey(MobBlueprint design) => "bench:" + design.Id;

    private void DrawCharacterScreen(int uiWidth, int uiHeight)
    {
        if (uiWidth <= 0 || uiHeight <= 0) return;

        var bench = _character.Bench;
        var rig = bench == null
            ? _scene.DefaultLookRig
            : _scene.DesignRig(BenchRigKey(bench), MobDatabase.AvatarCells(bench), Hairstyles.WornBy(bench));

        _shader.Use();
        UsePreviewLighting();
        DrawCard(rig, _character.BenchWell(uiWidth, uiHeight), _character.Facing, 0.86f,
            uiWidth, uiHeight, _character.Tip);

        // Every wardrobe plate shows the design it's worn from.
        foreach (var (design, x, y, width, height) in _character.Tiles(uiWidth, uiHeight))
        {
            // Each wardrobe design has its own key, so plates don't share a rig or spin.
            var wear = _scene.DesignRig("wardrobe:" + design.Id, MobDatabase.AvatarCells(design),
                Hairstyles.WornBy(design));
            DrawCard(wear, (x, y, width, height), CharacterScreen.TileFacing, 0.80f,
                uiWidth, uiHeight, 0f);
        }

        // Its sheets draw over the carousel.
        if (!_character.Asking) return;

        _ui.Begin(uiWidth, uiHeight);
        _character.DrawModal(uiWidth, uiHeight);
        _ui.End();
    }

    private void DrawMobForgePerson(int uiWidth, int uiHeight)
    {
        if (uiWidth <= 0 || uiHeight <= 0) return;

        var rig = _scene.DesignRig("mobbench:person", _mobForge.PersonCells(), _mobForge.PersonHair());
        _shader.Use();
        UsePreviewLighting();
        DrawCard(rig, _mobForge.PersonWell(uiWidth), _mobForge.PersonFacing, 0.86f,
            uiWidth, uiHeight, _mobForge.PersonTip);
    }

    private void DrawPortalPreview()
    {
        var distance = WorldScale.ToVoxels(2.5f);
        var (ndcX, ndcY) = Portal.PreviewNdc;

        _gl.Clear(ClearBufferMask.DepthBufferBit);
        var anchor = BeginPreview(ndcX, ndcY, distance);

        // A boat or a ship IS the preview: straight to the full-size rig on
        // the water, vessel and crew together, turntable and all.
        if (_scene.DrawPreviewVehicle(_portal.Preview, anchor, _portal.PreviewSpin, 0.55f))
            return;

        if (_portal.Preview.Category == ItemCategory.Armour)
        {
            _scene.DrawPreviewArmour(_portal.Preview, anchor,
                _portal.PreviewSpin, 1.05f, _portal.PreviewTilt);
            return;
        }

        // Items with a style model show the model they become; the rest show themselves.
        var styled = _portal.StyleModel;
        if (styled != null)
            _scene.DrawRawModel(styled, anchor,
                _portal.PreviewSpin, 1.05f, -0.35f + _portal.PreviewTilt, null, true);
        else
            _scene.DrawPreviewItem(_portal.Preview, anchor,
                _portal.PreviewSpin, 1.05f, _portal.PreviewTilt);
    }

    // Every box that's showing an item, in ONE studio pass: all boxes share
    // one view and one depth clear.
    private void DrawTradeBoxes(int uiWidth, int uiHeight,
                                 IReadOnlyList<TradeScreen.CounterView> views)
    {
        if (views.Count == 0 || uiWidth <= 0 || uiHeight <= 0)
            return;

        // Every box shares the studio's view AND depth.
        var distance = WorldScale.ToVoxels(SkippedSettleSeconds);
        // World height covered by one UI pixel at that distance: 2·d·tan(fov/2)/uiHeight. With a
        // 90° fov, d = 10 and a UI height of 1000, that is 0.02 voxels per pixel.
        var vertical = 2 * distance *
            MathF.Tan(_camera.FovDegrees * (MathF.PI / 180) * 0.5f) / uiHeight;
        // One depth clear for all boxes: items test depth against each other and against nothing
        // underneath.
        _gl.Clear(ClearBufferMask.DepthBufferBit);
        BeginPreview(0f, 0f, distance);
        var studio = _camera.Studio();

        // Each box is clipped to its own rim.
        var fb = _window.FramebufferSize;
        var scale = UiScaleFor(fb);
        _gl.Enable(EnableCap.ScissorTest);
        foreach (var view in views)
        {
            var x = (int)MathF.Floor(view.ClipX * scale);
            var right = (int)MathF.Ceiling((view.ClipX + view.ClipW) * scale);
            var top = (int)MathF.Floor(view.ClipY * scale);
            var bottom = (int)MathF.Ceiling((view.ClipY + view.ClipH) * scale);
            // Empty rims are skipped before Scissor, where a negative width or height would wrap
            // as uint.
            if (right <= x || bottom <= top) continue;
            // Viewport Y grows upward, the UI's downward: flip against the buffer.
            _gl.Scissor(x, fb.Y - bottom, (uint)(right - x), (uint)(bottom - top));
            // The box centre in NDC: x = 0, w = 100 on a 1000-wide UI gives -0.9.
            var ndcX = (view.X + view.W * 0.5f) / uiWidth * 2f - 1f;
            var ndcY = 1f - (view.Y + view.H * 0.5f) / uiHeight * 2f;
            _scene.DrawCounterItem(view.Item,
                studio.PointAtNdc(ndcX, ndcY, distance),
                view.Spin, view.PxPerVoxel * vertical, view.Middle);
        }
        // Turned off again so later passes aren't clipped to the last box.
        _gl.Disable(EnableCap.ScissorTest);
    }

    private void DrawForgePreview()
    {
        var distance = WorldScale.ToVoxels(2.5f);
        var (ndcX, ndcY) = ForgeScreen.PreviewNdc;

        _gl.Clear(ClearBufferMask.DepthBufferBit);
        var anchor = BeginPreview(ndcX, ndcY, distance);

        _scene.DrawRawModel(_forge.LiveModel, anchor,
            _forge.PreviewSpin, 1.4f, _forge.PreviewTilt, null, false);
    }

    // Draws this frame's shadows into their own depth target — before the world
    // pass that samples it — or turns them off entirely (the config knob, or too
    // low a sun).
    private void RenderShadowPass(GraphicsConfig graphics)
    {
        // Depth state is reset even when shadows are off, so the world pass starts from the
        // standard state either way.
        _depthState?.Standard();

        if (!graphics.ShadowsEnabled || _shadows == null)
        {
            // BindShadowUniforms reads this flag. Clearing it here is what drives the shadow
            // strength to 0.
            _shadowsActive = false;
            return;
        }

        // Below this the sun is on the horizon, where a directional shadow is a
        // long knife-edge that only wastes the pass.
        _shadowsActive = _day.LightHeight > 0.04f;
        if (!_shadowsActive) return;

        // Named metres become voxels at the world's scale.
        var distance = WorldScale.ToVoxels(graphics.ShadowDistanceMetres);
        _shadows.Aim(_player.Position, _day.LightDirection, distance);

        // Begin and End bracket every depth draw. End is given the framebuffer size for the passes
        // that follow.
        _shadows.Begin();
        _shadowShader.Use();
        _shadowShader.SetMatrix("uLightViewProj", _shadows.LightViewProj);
        // The flora cards' cut-out needs its category mask here too.
        _shadowShader.SetMatrix("uModel", Matrix4x4.Identity);
        _shadowShader.SetInt("uFloraCategories", _flora.CardMask);
        _world.RenderDepth(_shadowShader, _shadows.Centre, distance);
        // Cards are timed as foliage; the rest of the casters are timed as the
        // shadow pass, below.
        _gpuTimer?.Begin(GpuPass.Foliage);
        _flora.DrawDepth(_shadows.LightViewProj, _shadows.Centre, distance);

        _gpuTimer?.Begin(GpuPass.Shadow);
        // Bound again so casters draw with the shadow shader, whatever the flora pass left
        // current.
        _shadowShader.Use();
        _scene.RenderCasters(_shadowShader, _player, _entities,
            DrawnVillagers,
            _player.IsAlive && !_menuVista && !_screenshotPending && !RecordingScenery && !_storyAlone,
            RemotesDrawn);

        var fb = _window.FramebufferSize;
        _shadows.End(fb.X, fb.Y);
    }

    // Ground haze: its colour always follows the weather; its band joins the
    // fog only where the haze grid knows the ground under the camera.
    private FogFrame WithGroundHaze(FogFrame fog, WeatherFrame weatherFrame)
    {
        var haze = weatherFrame.GroundHaze;
        // The colour is stored before the early returns, so it follows the weather even when the
        // band stays off.
        _groundHazeColour = new Vector3(haze.X, haze.Y, haze.Z);
        var amount = WeatherAirs.GroundHazeAmount(haze, weatherFrame.Indoors);
        if (amount <= 0f) return fog;

        _weatherPass.PrepareGround(_camera.Position, _world.Generator.NaturalHeight);
        var ground = _weatherPass.Ground;
        // Without known ground under the camera, the band can't be placed, so fog keeps no haze.
        if (!ground.Knows(_camera.Position.X, _camera.Position.Z)) return fog;

        var tuning = WeatherTuning.Current;
        return fog with
        {
            GroundHaze = amount,
            GroundHazeDepth = WorldScale.ToVoxels(tuning.GroundHazeDepthMetres),
            GroundHazeReach = WorldScale.ToVoxels(tuning.GroundHazeReachMetres),
            GroundHazeSpan = 256f,
            GroundHazeRadius = 126f,
            GroundHazeEye = ground.HeightAt(_camera.Position.X, _camera.Position.Z),
        };
    }

    // Atmospherics. Fog is what turns the render distance from a cliff edge
    // into a horizon; near the edge the world lerps into the sky colour.
    // Two surfaces, two distances. The PLANE runs to the horizon; the AERIAL
    // band starts at a fraction of it (see FogLaw.AerialStartFraction).
    internal static FogFrame FogFor(BiomeAtmosphere air, GraphicsConfig graphics,
        float horizonVoxels, float eyeVoxels, bool inDungeon)
    {
        // Dungeons draw with no distance fog at all.
        if (inDungeon) return FogFrame.None;

        // THE band, derived once.
        var (start, end) = FogLaw.PlaceWindow(air, graphics, horizonVoxels);
        // For example, a horizon of 256 voxels gives ringStart 8.
        var ringStart = (int)MathF.Round(horizonVoxels / 32f);
        var seamStart = horizonVoxels * FogLaw.AerialStartFraction(ringStart);
        var seamEnd = horizonVoxels;
        var amp = 4.6f;
        var half = 2f;
        // Blur starts at the focus distance but never nearer than 15% of the horizon, which is
        // 38.4 voxels for a 256-voxel horizon.
        var blurStart = System.MathF.Max(
            WorldScale.ToVoxels(graphics.FocusDistanceMetres + graphics.FocusRangeMetres), 0.15f * horizonVoxels);
        // Kept at least one voxel past blurStart so the blur range stays positive.
        var blurBeyond = System.MathF.Max(blurStart + 1f, FogLaw.AerialHalfDistanceVoxels(
            seamStart, seamEnd, amp, half));
        return new FogFrame(start, end, seamStart, seamEnd, amp, half,
            WorldScale.ToVoxels(120f), 92f, eyeVoxels,
            horizonVoxels, 0.5f, blurStart, blurBeyond, 7f) { GlowReach = 2f };
    }

    // Daze pulls the fog band in toward the eye; it never changes a colour.
    internal static FogFrame DazeFog(FogFrame fog, float amount)
    {
        // Slides a distance inward on a log scale; never pushes it outward.
        static float Slide(float from, float to, float e)
        {
            // A target at or beyond the current distance leaves the distance unchanged, so daze
            // can only pull the fog in.
            if (to >= from) return from;
            // Interpolates in log space, so the band shrinks by ratio, not by voxels. Sliding 256
            // toward 4 at e = 0.5 gives exp((ln 256 + ln 4)/2) = 32, not 130. Max(…, 1) keeps the
            // log away from zero and negative distances.
            return MathF.Exp(float.Lerp(MathF.Log(MathF.Max(from, 1f)), MathF.Log(MathF.Max(to, 1f)), e));
        }

        // Tiny amounts return the frame untouched, so an idle player costs no log or exp work.
        if (amount <= 0.001f) return fog;
        // Clamped so an amount above 1 can't overshoot past the target distance.
        var e = Math.Clamp(amount, 0f, 1f);
        const float dimStart = 4f;
        var dimEnd = SceneSeconds;
        return fog with
        {
            PlaceStart = Slide(fog.PlaceStart, dimStart, e),
            PlaceEnd = Slide(fog.PlaceEnd, dimEnd, e),
        };
    }

    private FogFrame DazeFog(FogFrame fog) =>
        DazeFog(fog, _player.IsAlive ? _player.DazeAmount : 0f);

    internal static float FogDensityFor(BiomeAtmosphere air, GraphicsConfig graphics, bool inDungeon) =>
        inDungeon ? 0f : air.FogDensity >= 0f ? air.FogDensity : graphics.FogDensity;

    private PostProcess.SceneView ResolvePost(GraphicsConfig graphics, in FogFrame fog,
        PostProcess.ResolveStage? stage = null)
    {
        // The return values are ignored. A singular matrix leaves the out matrix unusable.
        Matrix4x4.Invert(_camera.ViewProjectionScene, out var invViewProj);
        var viewProjectionStage = _camera.UseReversedZ ? _camera.ProjectionReversed : _camera.Projection;
        Matrix4x4.Invert(viewProjectionStage, out var invProjection);

        // AO runs only when enabled: it is an extra fullscreen draw on top
        // of every frame's resolve, and a disabled AO costs the frame nothing.
        if (graphics.AmbientOcclusionEnabled)
        {
            _gpuTimer?.Begin(GpuPass.Ao);
            _post.RunAmbientOcclusion(_camera.NearPlane, _camera.FarPlane,
                viewProjectionStage, invProjection);
        }

        var day = _day.Sample(_air.DaylightCeiling);
        // While a flash is showing, the fog's light lifts by the strike's gain.
        var flashing = _carry.FlashShowing;
        // When no rise is showing, the gain is 1. Otherwise the stronger of the biome and weather
        // gains is used. Each side falls back to 1 when its source is idle, so a flash never dims
        // the fog.
        var flash = !flashing ? 1f : MathF.Max(Flashing ? _air.Flash.FogGain : 1f,
            _worldStarted ? _weather.FogGain : 1f);
        var fogLight = _air.FogLight.Apply(_air.Light.Apply(day.Light) +
            _air.Ambient.Apply(day.AmbientSky) * 0.8f) * flash;
        var fogHaze = _air.FogLight.Apply(_air.Ambient.Apply(day.AmbientSky) * GravesLookAside +
            _air.Sky.Apply(day.Sky) * 0.35f) * flash;

        var scene = new PostProcess.SceneView(invViewProj,
            _camera.Position, _day.LightDirection,
            fogLight, fogHaze,
            Drift: (float)_carry.FogDriftCells,
            FogDensity: FogDensityFor(_air, graphics, _dungeons.Inside != null),
            FogCoverage: _air.FogCoverage >= 0f ? _air.FogCoverage : graphics.FogCoverage,
            FogBaseVoxels: _carry.FogFloorVoxels,
            FogFadeVoxels: WorldScale.ToVoxels(_air.FogFadeMetres >= 0f
                ? _air.FogFadeMetres : graphics.FogFadeMetres),
            FogCloudSizeVoxels: WorldScale.ToVoxels(_air.FogCloudSizeMetres >= 0f
                ? _air.FogCloudSizeMetres : graphics.FogCloudSizeMetres),
            FogMaxDistanceVoxels: WorldScale.ToVoxels(_air.FogMaxDistanceMetres >= 0f
                ? _air.FogMaxDistanceMetres : graphics.FogMaxDistanceMetres),
            // The pass blurs against the same two distances the fog frame built.
            BlurFarStartVoxels: fog.BlurStart, BlurFarEndVoxels: fog.BlurEnd,
            BlurFarPixelsAt2160: fog.FarPixels);

        _gpuTimer?.Begin(GpuPass.PostResolve);
        if (graphics.SunMoonRaysEnabled)
        {
            var bodyLight = _air.Light.Apply(day.Light);
            // Rays update the scene's colour only when RaysFor accepts the sun this frame.
            if (RaysFor(graphics, bodyLight, out var rays, out var raysColour))
            {
                _post.RunRays(rays);
                scene = scene with { RaysColour = raysColour };
            }
        }

        if (stage is { } resolveStage) _post.Resolve(_camera.NearPlane, _camera.FarPlane, graphics, scene, resolveStage);
        else _post.Resolve(_camera.NearPlane, _camera.FarPlane, graphics, scene);
        return scene;
    }

    private bool Flashing => _flashUntil > 0f;

    // Eases the sky, fog, and post toward the air at the player's siting.
    private void SampleAir(float dt)
    {
        // A crossing is an EASE, not a switch: every sample carries its own ground.
        int Column(int x, int z) => GroundAir.Column(_world.Generator, x, z);
        BiomeAtmosphere RawSample(int x, int z) => GroundAir.At(X =>
        {
            var (layer, _) = _world.Generator.Siting(X, z);
            return layer;
        }, x, z, Column);

        // Floor rather than a cast, so negative positions round down: -0.5 lands in cell -1, not
        // 0.
        int px = (int)MathF.Floor(_player.Position.X), pz = (int)MathF.Floor(_player.Position.Z);
        var raw = RawSample(px, pz);

        // The blend size: constant in METRES, converted to voxels here — so a
        // bigger world keeps a blend of the same real size.
        int half = Math.Max(1, (int)WorldScale.ToVoxels(raw.BlendMetres));
        // Averages the four neighbours at ±half voxels equally. With the 0.8 lerp below, the raw
        // sample and each neighbour each end up weighted 0.2.
        var sweep = BiomeAtmosphere.Lerp(
            BiomeAtmosphere.Lerp(RawSample(px - half, pz), RawSample(px + half, pz), 0.5f),
            BiomeAtmosphere.Lerp(RawSample(px, pz - half), RawSample(px, pz + half), 0.5f), 0.5f);
        var target = BiomeAtmosphere.Lerp(raw, sweep, 0.8f);

        // A trailer scene that wants clear air keeps it.
        if (_trailer != null && _trailer.ClearAir) target = BiomeAtmosphere.Keep;

        // For example, a view radius of 8 gives a reach of 8·32·0.5 = 128 voxels.
        var reach = _world.ViewRadius * 32 * 0.5f;
        var graphics = GraphicsTuning.Current;
        var resolved = WeatherAirs.Resolve(target, graphics, reach);
        // The first sample snaps to the resolved air. Later samples ease from what was last shown,
        // so there is no fade in from default air.
        _air = _carry.ShownAirPlaced
            ? WeatherSafety.EaseAir(_carry.ShownAir, resolved, dt, WeatherTuning.Current, reach)
            : resolved;
        _carry.ShownAir = _air;
        _carry.ShownAirPlaced = true;
        // Weather is composed after ShownAir is stored, so the eased carry never holds the
        // weather's additions.
        _air = _weather.Compose(_air, graphics, reach);

        // The fog's drift, held still while the day cycle is paused.
        var drift = _air.FogDriftSpeed >= 0f ? _air.FogDriftSpeed : graphics.FogDriftSpeed;
        if (!graphics.PauseDayCycle)
            _carry.FogDriftCells = WeatherSafety.AdvanceFogDrift(_carry.FogDriftCells,
                drift, dt, WeatherTuning.Current);

        // Above the land under the camera when the fog follows the ground,
        // plus the base height on top.
        var baseMetres = _air.FogBaseMetres >= 0f ? _air.FogBaseMetres : graphics.FogBaseMetres;
        var groundY = _air.FogFollowsGround
            ? _world.Generator.NaturalHeight((int)MathF.Floor(_camera.Position.X), (int)MathF.Floor(_camera.Position.Z))
                + WorldScale.ToVoxels(baseMetres)
            : WorldScale.ToVoxels(baseMetres);
        // Same snap-then-ease rule as the air: the first frame places the floor directly.
        _carry.FogFloorVoxels = _carry.FogFloorPlaced
            ? WeatherSafety.EaseFogFloor(_carry.FogFloorVoxels, groundY, dt, WeatherTuning.Current)
            : groundY;
        _carry.FogFloorPlaced = true;

        if (_air.Flash.Any)
        {
            // The remaining flash time counts down only while one is showing. It can go slightly
            // negative, and Flashing reads that as off.
            if (_flashUntil > 0) _flashUntil -= dt;
            _nextFlash -= dt;
            if (_nextFlash <= 0)
            {
                _flashUntil = _air.Flash.DurationSeconds;
                // Exponentially distributed wait with the given mean: -mean·ln(1−u). Since u is in
                // [0,1), 1−u is in (0,1], so the log is never positive and the wait is never
                // negative. For example, mean 10 s and u = 0.5 give 10·ln 2 ≈ 6.9 s. u = 0 gives
                // 0, which fires again on the next frame.
                _nextFlash = -_air.Flash.MeanIntervalSeconds * MathF.Log(1f - Random.Shared.NextSingle());
                if (!Paused) _weather.NoteBiomeFlash();
            }
        }
        else
        {
            // Biomes without flashes clear both timers, so entering a stormy biome fires its first
            // flash at once.
            _flashUntil = 0f;
            _nextFlash = 0f;
        }

        Weather.FlashActive = Flashing || _weather.Striking;
        _carry.SinceFlashShown += dt;
        // SinceFlashShown keeps growing even with no flash, so the next strike after a quiet spell
        // can show straight away.
        if (!Weather.FlashActive) { _carry.FlashShowing = false; return; }

        // The sky may rise only once enough time has passed since its last rise.
        if (!_carry.FlashShowing && WeatherSafety.FlashAllowed(_carry.SinceFlashShown, WeatherTuning.Current))
        {
            _carry.FlashShowing = true;
            _carry.SinceFlashShown = 0f;
        }
    }

    // The studio camera, re-aimed to look straight through an NDC point on the plane
    // `distance` ahead. Home of the shared begin every studio pass uses.
    private Vector3 BeginPreview(float ndcX, float ndcY, float distance)
    {
        var eye = _camera.Studio();
        _shader.Use();
        _shader.SetMatrix("uViewProj", eye.ViewProjection);
        _shader.SetVector3("uCameraPos", eye.Position);
        UsePreviewLighting();
        _shader.SetFloat("uAlpha", 1f);
        return eye.PointAtNdc(ndcX, ndcY, distance);
    }

    // The studio's own lighting, independent of the world's time and weather.
    private void UsePreviewLighting()
    {
        _depthState?.Standard();
        _shader.SetVector3("uSunDir", SunDirection);
        _shader.SetVector3("uLightColour", new Vector3(1.24f, 1.2f, ChestClearMetres));
        _shader.SetVector3("uAmbientSky", new Vector3(0.32f, 0.34f, HowlNoseUp));
        _shader.SetVector3("uAmbientGround", new Vector3(0.2f, 0.18f, 0.16f));
        _shader.SetFloat("uLightWrap", GraphicsTuning.Current.LightWrap);
        // No atmosphere in the studio: the sky-clear colour and no fog.
        _shader.SetVector3("uFogColor", SkyColor);
        FogFrame.None.Apply(_shader);
        // Resets the shared fog state, so anything reading it after a studio draw sees no fog.
        FogFrame.Current = FogFrame.None;
        FogFrame.CurrentColour = SkyColor;
        _shader.SetFloat("uShadowStrength", 0f);
        _shader.SetFloat("uExposure", GraphicsTuning.Current.Exposure);
        _shader.SetFloat("uFilmic", GraphicsTuning.Current.Filmic);
        _shader.SetFloat("uContrast", GraphicsTuning.Current.Contrast);
        _shader.SetFloat("uSaturation", GraphicsTuning.Current.Saturation);
        _shader.SetInt("uWaterBlock", (int)BlockType.Water);
        _shader.SetFloat("uTime", _elapsed);
        // The studio has no interior, no night lamps, and no chimney: the
        // default contract, visibly (nothing lit, nothing glows).
        _shader.SetVector2("uLightOverride", new Vector2(1f, 0f));
        _shader.SetFloat("uFlicker", 1f);
        _shader.SetFloat("uInteriorFloor", 1f);
        _shader.SetVector3("uBlockLightColour", Vector3.Zero);
        GearShine.BindStudio(_shader);
    }

    // A firelight's flicker: a wide slow swell with small fast breaths
    // layered on, about 1.0.
    private static float FirelightFlicker(float t) => 0.94f
        + 0.03f * MathF.Sin(t * 7.3f)
        + 0.02f * MathF.Sin(t * 11.9f + 1.7f)
        + 0.015f * MathF.Sin(t * 23.7f + 4.1f);

    private void BindShadowUniforms(ShaderProgram shader, GraphicsConfig graphics)
    {
        // Both conditions must hold. The flag alone doesn't guarantee a shadow target exists.
        var enabled = _shadowsActive && _shadows != null;
        var strength = graphics.ShadowStrength *
            (_day.IsDay ? 1f : 0.55f) * _air.ShadowScale;
        shader.SetFloat("uShadowStrength", enabled ? strength : 0f);
        if (!enabled) return;
        // Texture unit 1 must match the sampler index set just below.
        _shadows!.BindForReading(TextureUnit.Texture1);
        shader.SetInt("uShadowMap", 1);
        shader.SetMatrix("uLightViewProj", _shadows.LightViewProj);
        // One texel in shadow-map UV; a 2048 map gives about 0.00049.
        shader.SetFloat("uShadowTexel", 1f / _shadows.Resolution);
        shader.SetFloat("uShadowBias", graphics.ShadowBias);
        shader.SetFloat("uShadowFade", _shadows.Radius);
    }

    // The block-light the frame's geometry shines with.
    private Vector3 BlockLightNow(GraphicsConfig graphics) =>
        DungeonKeeper.BlockLightFor(_dungeons, graphics.BlockLightColour);

    private void BindWorldUniforms(ShaderProgram shader, GraphicsConfig graphics,
        FogFrame fog, Vector3 light, Vector3 ambientSky, Vector3 ambientGround,
        Vector3 haze)
    {
        shader.Use();
        shader.SetMatrix("uViewProj", _camera.ViewProjectionScene);
        shader.SetMatrix("uModel", Matrix4x4.Identity);
        BindMotionUniforms(shader);
        shader.SetVector3("uCameraPos", _camera.Position);
        shader.SetVector3("uSunDir", _day.LightDirection);
        shader.SetVector3("uLightColour", light);
        shader.SetVector3("uAmbientSky", ambientSky);
        shader.SetVector3("uAmbientGround", ambientGround);
        shader.SetFloat("uLightWrap", graphics.LightWrap);
        shader.SetVector3("uFogColor", haze);
        shader.SetFloat("uAlpha", 1f);
        shader.SetFloat("uExposure", graphics.Exposure * _air.ExposureScale);
        shader.SetFloat("uFilmic", graphics.Filmic);
        shader.SetFloat("uContrast", graphics.Contrast);
        shader.SetFloat("uSaturation", graphics.Saturation * _air.SaturationScale * _storySaturation);
        shader.SetInt("uWaterBlock", (int)BlockType.Water);
        shader.SetFloat("uTime", _elapsed);
        shader.SetFloat("uStormSwell", WaterSwell.Storm);
        shader.SetVector3("uBlockLightColour", BlockLightNow(graphics));
        shader.SetFloat("uFlicker", FirelightFlicker(_elapsed));
        shader.SetFloat("uInteriorFloor", _air.InteriorFloor >= 0f ? _air.InteriorFloor : graphics.InteriorFloor);
        shader.SetFloatArray("uEmissive", Blocks.EmissiveSpan);
        // A fresh bind is the default contract: no level lights this draw.
        shader.SetVector2("uLightOverride", new Vector2(-1f, -1f));
        _scene?.BindPalette(shader);
        BindShadowUniforms(shader, graphics);
        fog.Apply(shader);
        shader.SetVector3("uGroundHazeColour", _groundHazeColour);
        // Ground-haze heights are read from texture unit 2.
        shader.SetInt("uGroundHazeHeights", 2);
        _weatherPass.BindGround();
    }

    // HD water path: render opaque surfaces first, then apply refraction,
    // volume, subsurface and Fresnel composite before fog/post.
    private void DrawHdWater(GraphicsConfig graphics, FogFrame fog,
        Vector3 light, Vector3 ambientSky, Vector3 ambientGround, Vector3 sky, Vector3 haze,
        WeatherFrame weather, bool offscreen, bool msaa, bool farCountry, bool traced)
    {
        void BindWater(ShaderProgram shader) => BindWorldUniforms(shader, graphics, fog,
                    light, ambientSky, ambientGround, haze);

        _gpuTimer?.Begin(GpuPass.WorldTranslucent);
        // With no water in view and no far country, only the ordinary translucent pass runs. The
        // probe counters still add its draws.
        if (!_world.HasWaterToDraw && !farCountry)
        {
            _shader.Use();
            _world.RenderTranslucent(_shader, _gpuTimer);
            _probeRepeatDraws += _world.DrawCalls;
            _probeRepeatTriangles += _world.Triangles;
            return;
        }

        var size = _sceneSize;
        var useRefraction = _post != null && _post.CaptureForWater(
            size.X, size.Y, offscreen, msaa);
        // Without refraction, the texture handles are 0. Max(1, …) keeps the inverse size finite
        // for a zero-sized scene.
        var frame = new WaterRenderer.Frame(useRefraction,
            useRefraction ? (uint)_post!.WaterColour : 0,
            useRefraction ? (uint)_post!.WaterDepth : 0,
            new Vector2(1f / Math.Max(1, size.X), 1f / Math.Max(1, size.Y)),
            _camera.NearPlane, _camera.FarPlane, _post?.ReversedDepth ?? false,
            _day.SunDirection, _day.SunHeight, sky, haze,
            _weather.CloudCover, weather.WindMetresPerSecond.Length(),
            RainOnWater(weather));

        // Far-country water goes through the same refraction pipeline; without a
        // capture it falls back to the opaque plane.
        if (farCountry && _lodField != null)
        {
            var calls = _lodRenderer.DrawCalls;
            var triangles = _lodRenderer.Triangles;
            _lodRenderer.DrawWater(_lodField, _world, _camera,
                BindWater, _shader, _elapsed,
                GraphicsTuning.Current.LodCrossfadeSeconds,
                hd: true, hdBlended: useRefraction);
            // Only this call's draws are added, taken as the difference of the renderer's running
            // counters.
            _probeRepeatDraws += _lodRenderer.DrawCalls - calls;
            _probeRepeatTriangles += _lodRenderer.Triangles - triangles;
        }

        var water = _water!.ProgramFor(traced);
        BindWater(water);
        // The opaque water plane is drawn only when no refraction capture exists.
        _world.RenderTranslucent(_shader, _gpuTimer, water, drawOpaquePlane: !useRefraction);
        _probeRepeatDraws += _world.DrawCalls;
        _probeRepeatTriangles += _world.Triangles;
    }

    private static float RainOnWater(WeatherFrame weather) =>
        weather.Indoors || weather.Look.Precip != Precip.Rain && weather.Look.Precip != Precip.Acid
            ? 0f
            : weather.Look.PrecipDensity * weather.Strength;

    private bool RaysFor(GraphicsConfig graphics, Vector3 bodyLight,
        out PostProcess.RaysView view, out Vector3 colour)
    {
        view = default;
        colour = Vector3.Zero;

        // No rays in a dungeon or after enough frames underground.
        if (_dungeons.Inside != null || _undergroundFrames >= UndergroundFramesToGate) return false;

        var lightDirection = _day.LightDirection;
        var presence = RaysLaw.Presence(lightDirection, _camera.Forward,
            _worldStarted ? _weather.CloudCover : 0f);
        // A near-zero presence draws no rays, so the pass is skipped.
        if (presence <= 1e-3f) return false;

        if (RaysLaw.ScreenOf(_camera.ViewProjectionScene, _camera.Position, lightDirection) is not { } sun) return false;

        var fb = _window.FramebufferSize;
        // Max(1, …) keeps the aspect ratio finite when the window height is 0.
        view = new PostProcess.RaysView(sun, fb.X / (float)Math.Max(1, fb.Y));
        colour = bodyLight * presence *
            (_day.IsDay ? graphics.SunRaysStrength : graphics.MoonRaysStrength);
        return true;
    }

    // The map's diorama and the player's figure standing on it, lit like the studio.
    private void DrawMap()
    {
        // The depth clear lets the diorama draw over the world already in the buffer.
        _gl.Clear(ClearBufferMask.DepthBufferBit);
        _shader.Use();
        _shader.SetMatrix("uViewProj", _camera.ViewProjection);
        _shader.SetVector3("uCameraPos", _camera.Position);
        // Preview lighting leaves uViewProj alone, so the map keeps the main camera's matrices set
        // above.
        UsePreviewLighting();
        _shader.SetFloat("uAlpha", 1f);

        _scene.DrawMapModel(_map.Model, _map.Anchor(_camera), _map.Transform(_camera));

        // Where the eye meets the plate the figure stands on it, turned by the
        // map's own yaw and standing still.
        if (_map.PlayerOnPlate(_camera) is { } root)
        {
            // Facing is relative to the map's yaw. Motion blends are zeroed so the figure stands
            // still.
            var pose = CharacterState.Of(_player) with
            {
                Position = root,
                Facing = _facingYaw - _map.Yaw,
                WalkIntensity = 0f,
                IsSwinging = false,
                IsAiming = false,
                Lean = 0f,
                SprintBlend = 0f,
                Ride = RidePose.None,
            };
            _scene.DrawMapPlayer(pose, _player.Equipment, !_player.WeaponStowed);
        }
    }
}
