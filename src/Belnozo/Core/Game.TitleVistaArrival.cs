/*
 * Runs the title screen's live background and the arrival that replaces it with a played world.
 * StartVista blocks until the title world is ready and shows its first showable scene.
 * TickTitleShow then prepares and stages the next scene on a second world and LOD field, and swaps
 * them in behind a full-screen fade. VistaCamera flies the camera around each scene's subject.
 * BeginArrival and TickArrival drive the loading plate through its stages, ending the title show
 * only once the plate has closed, and the bench methods stand the player at a work bench and
 * return them afterwards.
 */
using System.Numerics;
using Silk.NET.Input;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Lod;

namespace Belnozo.Core;

/// <summary>
/// Owns the whole game: the window's GL context, the voxel world, the
/// player, the camera and the live menus. The title screen's background
/// is a slow orbit around a live world.
/// </summary>
public sealed partial class Game : IDisposable
{
    private void HearInput()
    {
        // Each handler is passed through Guarded before it is attached, so the events fire the
        // wrapped delegates rather than the bare methods.
        _keyboard.KeyDown += this.Guarded<IKeyboard, Key, int>(OnKeyDown);
        _keyboard.KeyChar += this.Guarded<IKeyboard, char>(OnKeyChar);
        _mouse.MouseMove += this.Guarded<IMouse, Vector2>(OnMouseMove);
        _mouse.Scroll += this.Guarded<IMouse, ScrollWheel>(OnScroll);
        _mouse.MouseDown += this.Guarded<IMouse, MouseButton>(OnMouseDown);
        _mouse.MouseUp += this.Guarded<IMouse, MouseButton>(OnMouseUp);
    }

    private bool NotingMaker => _screen == Screen.MainMenu && !Splashing && _note > 0f;

    /// <summary>
    /// The menu counts as splashing while the splash timer runs, or while the vista is up but not
    /// yet settled.
    /// </summary>
    private bool Splashing => _screen == Screen.MainMenu && (_splash > 0f || _menuVista && !_vistaSettled);

    private bool VistaBuilt => TitleShow.Standing(_world, _lodField, _camera.Position);

    /// <summary>Waits for the title world, then stands the first showable scene of it.</summary>
    private void StartVista()
    {
        // The title world may already have been started, in which case that task is reused; the
        // field is cleared once its result is taken.
        var pending = _titleWorld ??= TitleWorld.Start();
        BootWait(() => pending.IsCompleted, LaunchProgress.Plan[9].Item2);
        var title = pending.GetAwaiter().GetResult();
        _titleWorld = null;
        int index = 0;
        while (!title.Scenes[index].Showable) index++;
        var scene = title.Scenes[index];
        Console.WriteLine($"Title world: {scene.Name} on seed {scene.Seed}, ready in {scene.PreparedMs:F0} ms.");
        _title = title;
        _titleScene = index;
        // This must run before FinishWorld, because TitlePlayerAt reads the _vista that it sets.
        ShowTitleScene(scene.Subject);
        BeginWorld(scene.Seed, null, scene.Generator);
        FinishWorld(null, null, TitlePlayerAt(_vista), false, true);
        StandTitleCreatures(scene);
        TitleRadii(_world, scene.ViewChunks);
        ApplyTitleSceneTime(scene);
        // Scene time only accumulates in TickTitleShow once the vista has settled, so the first
        // scene's clock starts later.
        _vistaSettled = false;
        _vistaHeld = 0f;
        _menuVista = true;
    }

    private void ShowTitleScene(VistaSubject subject)
    {
        _vista = subject;
        _vistaShot = 0;
        _vistaNext = _vistaShot;
        _vistaHold = SceneSeconds;
        // A mix of 1 means the first shot is fully reached, so the camera holds on shot 0 for
        // SceneSeconds before easing to the next.
        _vistaMix = 1f;
        _vistaAngle = 0f;
        // A zero floor makes VistaCamera snap straight to the probed ground on the next frame
        // instead of easing up from zero.
        _vistaFloor = 0f;
        _sceneShown = 0f;
    }

    private static Vector3 TitlePlayerAt(VistaSubject subject) =>
        new(subject.Focus.X + 0.5f, subject.Focus.Y + WorldScale.ToVoxels(2f), subject.Focus.Z + 0.5f);

    private void TitleRadii(VoxelWorld world, int? viewChunks = null)
    {
        world.RenderRadius = TitleDetailChunks;
        // Only the view radius goes through the machine clamp; the detail radius is always
        // TitleDetailChunks.
        world.ViewRadius = ViewDistance.ClampForMachine(viewChunks ?? TitleViewChunks, _reversedDepthCapable);
    }

    /// <summary>
    /// Prepares and stages the next title scene behind the current one, and
    /// fades across to it once the current one has been shown long enough.
    /// </summary>
    private void TickTitleShow(float dt)
    {
        var title = _title;
        if (title is null) return;

        // The current scene's shown time pauses while a splash, maker note or fade is on screen,
        // so none of these eat into its turn.
        if (_vistaSettled && !Splashing && !NotingMaker && _titleFading == 0)
            _sceneShown += dt;

        // At most one scene is staged at a time. An unprepared next scene is prepared on a
        // long-running task, reusing any task already in flight, and a prepared showable one is
        // staged.
        if (_standby is null && _vistaSettled && NextTitleScene(title) is { } next)
        {
            if (!next.IsPrepared)
                _preparing ??= Task.Factory.StartNew<bool>(next.Prepare, TaskCreationOptions.LongRunning);
            else if (next.Showable)
                _standby = StageTitleScene(next);
        }

        var preparing = _preparing;
        // A finished task is always cleared, so a faulted preparation is logged but does not block
        // later preparation.
        if (preparing is { IsCompleted: true })
        {
            _preparing = null;
            if (preparing.IsFaulted)
                Console.WriteLine("A title scene could not be prepared: " + preparing.Exception?.GetBaseException().Message);
        }

        var standby = _standby;
        if (standby is not null)
        {
            standby.Update(_standbyLodRenderer, _elapsed, GraphicsTuning.Current.LodCrossfadeSeconds, GraphicsTuning.Current.LodUploadBytesPerFrame, dt);
            // _titleFading is a three-state machine: 0 idle, 1 darkening toward the swap, and -1
            // clearing after it.
            if (_titleFading == 0 && TitleShow.ShouldChange(_sceneShown, standby.Loaded, standby.Seconds))
                _titleFading = 1;
        }

        if (_titleFading > 0)
        {
            // Each direction of the fade takes GravesLookAside seconds.
            _titleFade = MathF.Min(1f, _titleFade + dt / GravesLookAside);
            if (_titleFade >= 1f)
            {
                // The swap happens under a fully opaque plate, so the world change is never seen.
                SwapTitleScene();
                _titleFading = -1;
            }
        }
        else if (_titleFading < 0)
        {
            _titleFade = MathF.Max(0f, _titleFade - dt / GravesLookAside);
            if (_titleFade <= 0f) _titleFading = 0;
        }
    }

    private TitleScene? NextTitleScene(TitleWorld title)
    {
        // Steps start at 1 and stop before Count, so the current scene is never chosen. With 3
        // scenes and current index 2, it checks index 0, then 1. With a single scene it returns
        // null.
        for (int step = 1; step < title.Scenes.Count; step++)
        {
            var scene = title.Scenes[(_titleScene + step) % title.Scenes.Count];
            // Unprepared scenes are returned so they can be prepared. Prepared scenes that are not
            // showable are passed over.
            if (!scene.IsPrepared || scene.Showable) return scene;
        }
        return null;
    }

    private TitleStage StageTitleScene(TitleScene scene)
    {
        // The standby LOD renderer is created once and kept; SwapTitleScene trades it with the
        // live one.
        _standbyLodRenderer ??= new LodRenderer(_gl, Path.Combine(Paths.Shaders, "voxel.vert"), Path.Combine(Paths.Shaders, "voxel.frag"));
        var world = new VoxelWorld(_gl, scene.Generator, TitleDetailChunks)
        {
            MaxPendingJobs = Math.Max(2, Environment.ProcessorCount / 2)
        };
        TitleRadii(world, scene.ViewChunks);
        var source = new LodSource(scene.Generator, 4096);
        // A tuning value of zero or less passes null as the thread count.
        int? lodThreads = GraphicsTuning.Current.LodThreads <= 0 ? null : GraphicsTuning.Current.LodThreads;
        var lod = new LodField(source, lodThreads);
        return new TitleStage(scene, world, lod);
    }

    private void SwapTitleScene()
    {
        var staged = _standby!;
        _standby = null;
        var oldLod = _lodField;
        if (oldLod is not null)
        {
            _lodField = null!;
            // The old LOD field is disposed on the thread pool, and the field is nulled first, so
            // the main thread neither waits nor keeps using it.
            Task.Run(oldLod.Dispose);
        }
        (_lodRenderer, _standbyLodRenderer) = (_standbyLodRenderer!, _lodRenderer);
        BeginWorld(staged.Scene.Seed, null, null, staged);
        TitleRadii(_world, staged.Scene.ViewChunks);
        // The shown world gets up to all but two cores of pending jobs, with a floor of 4 (8 cores
        // gives 6).
        _world.MaxPendingJobs = Math.Max(4, Environment.ProcessorCount - 2);
        ShowTitleScene(staged.Scene.Subject);
        ApplyTitleSceneTime(staged.Scene);
        _player.Position = TitlePlayerAt(_vista);
        // The staged scene's index becomes the current one, so NextTitleScene searches onward from
        // it.
        _titleScene = _title!.Scenes.ToList().IndexOf(staged.Scene);
        StandTitleCreatures(staged.Scene);
        string loaded = staged.LoadedSeconds is { } seconds
            ? $"fully loaded {seconds:F1} s after staging"
            : $"NOT fully loaded, shown at the cap after {staged.Seconds:F1} s";
        Console.WriteLine($"Title scene: {staged.Scene.Name} on seed {staged.Scene.Seed}, {loaded} (prepared in {staged.Scene.PreparedMs:F0} ms, view {_world.ViewRadius} chunks).");
    }

    private void StandTitleCreatures(TitleScene scene)
    {
        var spot = scene.Spot;
        // Creatures are placed only when the scene's spot asks for them and the scene has a
        // generator; otherwise any reference is dropped.
        _titleCreatures = spot is { Creatures: true } && scene.Generator is { } generator
            ? TitleCreatures.Stand(spot, generator, _entities, _pois, TitleCreatures.StartSeconds)
            : null;
    }

    private void RemoveTitleCreatures()
    {
        _titleCreatures?.Remove();
        _titleCreatures = null;
    }

    private void ApplyTitleSceneTime(TitleScene scene)
    {
        // The day clock is changed only when ClockFor yields a time. _titleClockBefore is passed
        // by reference so ClockFor can keep state between calls.
        if (TitleShow.ClockFor(scene.TimeOfDay, _day.TimeOfDay, ref _titleClockBefore) is { } clock)
            _day.SetTime(clock);
    }

    private void EndTitleShow()
    {
        RemoveTitleCreatures();
        var standby = _standby;
        if (standby is not null)
        {
            // The staged world is disposed here on the calling thread, while its LOD field goes to
            // the thread pool, as in SwapTitleScene.
            standby.World.Dispose();
            Task.Run(standby.Lod.Dispose);
            _standby = null;
        }
        _standbyLodRenderer?.Dispose();
        _standbyLodRenderer = null;
        _title?.Abandon();
        // Any preparation task is dropped without being awaited.
        _preparing = null;
        _title = null;
        _titleFade = 0f;
        _titleFading = 0;
    }

    private void DrawTitleFade(int uiWidth, int uiHeight)
    {
        if (_menuVista && _titleFade > 0f)
            _widgets.Ui.Rect(0f, 0f, uiWidth, uiHeight, MainMenu.PlateWith(_titleFade));
    }

    public static int TitleDetailChunksForTests => TitleDetailChunks;

    public static int TitleViewChunksForTests => TitleViewChunks;

    public string VistaSceneName
    {
        get
        {
            var vista = _vista;
            if (vista is null) return "";
            // The name follows whichever shot dominates the blend: the outgoing shot below a mix
            // of 0.5, the incoming one from there on.
            return (_vistaMix < 0.5f ? vista.Shots[_vistaShot] : vista.Shots[_vistaNext]).Name;
        }
    }

    /// <summary>
    /// The title camera: a truck along a fixed line for a trucking first shot,
    /// otherwise a slow sweep around the subject that eases from shot to shot
    /// and keeps above the ground it passes over.
    /// </summary>
    private void VistaCamera(float dt)
    {
        var vista = _vista;
        if (vista is null || vista.Shots.Count == 0) return;

        var first = vista.Shots[0];
        // A trucking first shot takes over the whole camera and returns early, so shot cycling
        // never runs for such a scene.
        if (first.Trucks && first.FixedEyeY is { } truckY)
        {
            float bearing = first.Bearing;
            var start = new Vector3(vista.Anchor.X + MathF.Cos(bearing) * first.StandOff, truckY, vista.Anchor.Z + MathF.Sin(bearing) * first.StandOff);
            float travelled = Math.Clamp(_sceneShown, 0f, first.TruckSeconds);
            // The eye travels TruckStart plus TruckSpeed times the shown seconds along the
            // bearing. Time is clamped to TruckSeconds, so the eye stops at the end of the run.
            _camera.Position = TitleShow.TruckEye(start, bearing, first.TruckStart + first.TruckSpeed * travelled);
            (_camera.Yaw, _camera.Pitch) = VistaFraming.Aim(start, vista.Anchor, first.FrameX, first.FrameY, _camera.FovDegrees, _camera.AspectRatio);
            return;
        }

        if (vista.Shots.Count > 1)
        {
            if (_vistaMix >= 1f)
            {
                // Each shot holds for SceneSeconds, then the next begins with a mix of 0, wrapping
                // back to shot 0 after the last.
                _vistaHold -= dt;
                if (_vistaHold <= 0f)
                {
                    _vistaShot = _vistaNext;
                    _vistaNext = (_vistaNext + 1) % vista.Shots.Count;
                    _vistaMix = 0f;
                }
            }
            else
            {
                // A blend between shots takes 6 seconds, and the hold timer resets when it
                // completes.
                _vistaMix = MathF.Min(1f, _vistaMix + dt / 6f);
                if (_vistaMix >= 1f) _vistaHold = SceneSeconds;
            }
        }

        var from = vista.Shots[_vistaShot];
        var to = vista.Shots[_vistaNext];
        // Smoothstep eases the blend. A mix of 0.25 gives 0.0625 × 2.5 = 0.156, and 0.5 gives 0.5.
        float t = _vistaMix * _vistaMix * (3f - 2f * _vistaMix);
        float standOff = float.Lerp(from.StandOff, to.StandOff, t);
        float lift = float.Lerp(from.EyeLift, to.EyeLift, t);
        float frameX = float.Lerp(from.FrameX, to.FrameX, t);
        float frameY = float.Lerp(from.FrameY, to.FrameY, t);
        float sweep = float.Lerp(from.SweepRadians, to.SweepRadians, t);
        float sweepSeconds = MathF.Max(1f, float.Lerp(from.SweepSeconds, to.SweepSeconds, t));
        // The bearing turns the short way. From 3.0 to -3.0 the raw difference of -6.0 wraps to
        // about +0.28 radians.
        float bearingNow = from.Bearing + Wrapped(to.Bearing - from.Bearing) * t;
        _vistaAngle = (_vistaAngle + dt * MathF.Tau / sweepSeconds) % MathF.Tau;
        // _vistaAngle completes a turn every sweepSeconds, and its sine swings the eye up to sweep
        // radians either side of the bearing.
        float around = bearingNow + sweep * MathF.Sin(_vistaAngle);
        float eyeX = vista.Anchor.X + MathF.Cos(around) * standOff;
        float eyeZ = vista.Anchor.Z + MathF.Sin(around) * standOff;

        float ground = 92f;
        // Five heights are probed at angular steps of 8 / standOff radians, about 8 units of arc
        // apart, centred on the eye. The highest one, but no lower than 92, becomes the target
        // ground.
        float step = 8f / MathF.Max(1f, standOff);
        for (int i = 0; i < 5; i++)
        {
            float probe = around + (i - 2) * step;
            ground = MathF.Max(ground, _world.Generator.GetHeight(
                (int)(vista.Anchor.X + MathF.Cos(probe) * standOff),
                (int)(vista.Anchor.Z + MathF.Sin(probe) * standOff)));
        }
        // The floor eases toward the target at rate ChestClearMetres instead of jumping, except on
        // the first frame, when it is still zero.
        _vistaFloor = _vistaFloor <= 0f ? ground : float.Lerp(_vistaFloor, ground, 1f - MathF.Exp(-dt * ChestClearMetres));

        // A fixed eye height is used only when both shots have one. Otherwise the eye rides the
        // eased floor plus the blended lift.
        float eyeY = from.FixedEyeY is { } fromY && to.FixedEyeY is { } toY
            ? float.Lerp(fromY, toY, t)
            : _vistaFloor + lift;
        _camera.Position = new Vector3(eyeX, eyeY, eyeZ);
        (_camera.Yaw, _camera.Pitch) = VistaFraming.Aim(_camera.Position, vista.Anchor, frameX, frameY, _camera.FovDegrees, _camera.AspectRatio);
    }

    /// <summary>Looks past the working player at the bench from the stance angle.</summary>
    private void JobCamera(float dt)
    {
        // The chest point is 0.62 of the player's height above their feet.
        Vector3 chest = _player.Position + new Vector3(0f, Player.Height * 0.62f, 0f);
        float angle = _jobAngle;
        float distance = WorldScale.ToVoxels(3.2f);
        float eyeX = chest.X + MathF.Cos(angle) * distance;
        float eyeZ = chest.Z + MathF.Sin(angle) * distance;
        _camera.Position = new Vector3(eyeX, chest.Y + WorldScale.ToVoxels(0.55f), eyeZ);
        // The camera aims at a point WorldBossNameUnder of the way from the chest to a spot raised
        // above the bench.
        Vector3 look = Vector3.Lerp(chest, _jobBenchAt + new Vector3(0f, WorldScale.ToVoxels(GravesLookAside), 0f), WorldBossNameUnder) - _camera.Position;
        _camera.Yaw = MathF.Atan2(look.Z, look.X);
        // Pitch is measured against the horizontal length of the look vector, and yaw comes from
        // its X and Z.
        _camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
    }

    /// <summary>Stands the player at the employer's nearest bench of the job's kind.</summary>
    private void StandAtBench(Villager person)
    {
        // The pre-job position is recorded so LeaveBench can return the player there.
        _jobReturn = _player.Position;
        string asset = Benches.AssetOf(TradeJobs.BenchOf(_jobTrade));
        // If no matching bench is found near the employer, the stance is worked out from the
        // employer's own feet.
        Vector3 benchAt = person.Feet;
        float nearest = float.MaxValue;
        foreach (var (name, at, _, _) in _buildingFurniture.Near(person.Feet, null, null))
        {
            if (!string.Equals(name, asset, StringComparison.OrdinalIgnoreCase)) continue;
            // Squared distances are enough to find the nearest bench, and asset names are compared
            // ignoring case.
            float distance = Vector3.DistanceSquared(at, person.Feet);
            if (distance < nearest)
            {
                nearest = distance;
                benchAt = at;
            }
        }
        var (stance, facing) = TradeJobs.BenchStance(benchAt, _player.Position);
        _player.TeleportTo(stance);
        _player.Facing = facing;
        _jobBenchAt = benchAt;
        _jobAngle = facing;
    }

    private bool AtOwnBench =>
        BenchSession.Active
        && _screen is Screen.BuildingForge or Screen.ArmourForge or Screen.Vehicles or Screen.AssetForge;

    private void StandAtOwnBench(BenchKind bench)
    {
        var staging = BenchStaging.Of(bench);
        // Each early return happens before any state is touched, so an unstaged, unreachable or
        // different bench leaves the player where they stand.
        if (staging is null) return;
        if (_benches.Reachable(_player.Position) is not { } reachable) return;
        var (kind, at) = reachable;
        if (kind != bench) return;

        _jobReturn = _player.Position;
        var (stance, facing, angle) = StanceAtBench(staging, bench, at);
        _player.TeleportTo(stance);
        _player.Facing = facing;
        _jobBenchAt = at;
        _jobAngle = angle;
        _ownStaging = staging;
        _player.HeldTool = staging.Tool;
        BenchArm.Ready(_player.Animation, staging.ReadyClip);
    }

    private void OwnBenchStrike()
    {
        if (AtOwnBench && _ownStaging is { } staging)
            BenchArm.Strike(_player.Animation, staging.StrikeClip);
    }

    private void LeaveBench()
    {
        // The player is teleported back only if a return point was recorded; the tool, arm pose
        // and job fields are cleared either way.
        if (_jobReturn is { } back) _player.TeleportTo(back);
        _player.HeldTool = null;
        BenchArm.Rest(_player.Animation);
        _jobReturn = null;
        _jobEmployer = null;
        _ownStaging = null;
    }

    private static float Wrapped(float radians)
    {
        while (radians > MathF.PI) radians -= MathF.Tau;
        while (radians < -MathF.PI) radians += MathF.Tau;
        return radians;
    }

    /// <summary>
    /// Open the loading plate. This returns at once: nothing of the world is
    /// built until the plate has closed.
    /// </summary>
    /// <param name="save">Null for a fresh start.</param>
    private void BeginArrival(int seed, SaveData? save, string? savePath)
    {
        // A second call while an arrival is already running is ignored.
        if (_arrival is not null) return;
        _arrivalSeed = seed;
        _arrivalSave = save;
        _arrivalSavePath = savePath;
        _arrivalSpawn = null;
        _arrivalPlanning = null;
        // The fight kit is rewound only when loading a save.
        _arrivalKit = save is null ? null : FightPoints.Rewind(save);
        _arrival = save is null ? Arrival.IntoNewWorld(_loadingTimes) : Arrival.BackTo(save.Name, _loadingTimes);
        _screen = Screen.Loading;
    }

    /// <summary>
    /// The curtain's own inputs. Nothing generates until it has closed; the
    /// plate lifts once the columns around the player are ready.
    /// </summary>
    private void TickArrival(Arrival arrival, float dt)
    {
        // Each stage advances only when its condition holds. Otherwise the switch falls through,
        // and the same stage is tried again on the next tick while arrival.Tick still runs.
        switch (arrival.Now)
        {
            case Arrival.Stage.Closing when arrival.Closed:
                // The title show ends only once the curtain has fully closed, so its teardown and
                // the new world's start happen out of sight.
                _menuVista = false;
                EndTitleShow();
                BeginWorld(_arrivalSeed, _arrivalSave, null);
                arrival.Reach(Arrival.Stage.Shaping);
                break;

            case Arrival.Stage.Shaping when _world.CanGenerate:
            {
                var world = _world;
                var saved = _arrivalSave;
                if (saved is not null)
                {
                    // Mayors are restored first, because the planning task below reads their
                    // towns.
                    _mayors.RestoreFrom(saved.VillageTowns, saved.MayorHoldings);
                    AdoptTheToldMayors();
                    var villageTowns = _mayors.Towns;
                    RestoreHomesteads(saved);
                    PlaceTrailerArrival(world, saved);
                    // Position, sites and town are copied into locals before the task starts, so
                    // the worker does not read the save's live collections.
                    int x = (int)MathF.Floor(saved.Player.X), z = (int)MathF.Floor(saved.Player.Z);
                    var sites = saved.StorySites.ToList();
                    var town = saved.StoryTown;
                    // If the save has no story town but reported an ambush with a name, a town is
                    // built at the reported spot.
                    if (town is null && saved.Ambush is { ReportedName.Length: > 0 } ambush)
                        town = new SavedStoryTown { X = ambush.ReportedX, Z = ambush.ReportedZ, Name = ambush.ReportedName };
                    // The story places are worked out on another thread; Placing
                    // asks whether they are ready.
                    _arrivalPlanning = Task.Run(() =>
                    {
                        InstallVillageEdits(world, villageTowns);
                        _arrivalFarm = RelayStory(world, sites);
                        _arrivalTown = KeepTheStoryTown(world, _arrivalFarm, town);
                        _arrivalMills = LayTheMills(world, _arrivalTown, sites);
                        PlanRound(world, x, z);
                        // Alone the camp may be chosen round the town; online only a saved site is kept.
                        (_arrivalCamp, _arrivalCampLaid) = LayTheStoryCamp(world, _arrivalTown, sites, saved.Quests, _online == null);
                        InstallHomesteads(world);
                    });
                }
                else
                {
                    _arrivalSpawn = Task.Run(() => FindSpawn(world));
                }
                arrival.Reach(Arrival.Stage.Placing);
                break;
            }

            case Arrival.Stage.Placing:
            {
                var save = _arrivalSave;
                if (save is not null)
                {
                    var planning = _arrivalPlanning;
                    // Placing waits until the planning task has finished.
                    if (planning is null || !planning.IsCompleted) break;
                    planning.GetAwaiter().GetResult();                      // surfaces anything the work threw, here, on the main thread
                    _arrivalPlanning = null;
                    _storyFarm = _arrivalFarm;
                    _arrivalFarm = null;
                    _storyTown = _arrivalTown;
                    _arrivalTown = null;
                    _storyMills = _arrivalMills;
                    _arrivalMills = null;
                    // The planning results move into the story fields, and the staging copies are
                    // cleared.
                    _storySites = save.StorySites.ToList();
                    // The story camp and its laid flag are taken from _arrivalCamp and
                    // _arrivalCampLaid, which the Shaping stage's planning set.
                    _storyCamp = _arrivalCamp;
                    _campLaid = _arrivalCampLaid;
                    _arrivalCamp = null;
                    FinishWorld(save, _arrivalSavePath, default, planAhead: true);
                }
                else
                {
                    var spawn = _arrivalSpawn;
                    if (spawn is null || !spawn.IsCompleted) break;
                    // A new world waits for the spawn search, then finishes at the found spot.
                    FinishWorld(null, null, spawn.GetAwaiter().GetResult(), true, true);
                    _arrivalSpawn = null;
                }
                arrival.Reach(Arrival.Stage.Streaming);
                break;
            }

            case Arrival.Stage.Streaming:
                // Only columns within 6 chunks of the player, or the render radius if that is
                // smaller, must be ready before the plate may lift.
                arrival.Streamed = _world.ColumnsReadyAround(_player.Position, Math.Min(6, _world.RenderRadius));
                if (arrival.MayLift)
                {
                    arrival.Reach(Arrival.Stage.Lifting);
                    // Play input resumes and the mouse is captured as lifting begins, while the
                    // plate is still fading.
                    _screen = Screen.None;
                    SetMouseCaptured(true);
                }
                break;
        }

        arrival.Tick(dt);
        // Arrival state is cleared only after the plate has fully lifted.
        if (arrival.Lifted)
        {
            Console.WriteLine($"Arrival: the plate is off, {arrival.Seconds:F1} s after the press.");
            _arrival = null;
            _arrivalSave = null;
        }
    }

    /// <summary>A third person camera behind the arriving player.</summary>
    private void FollowArrivingPlayer()
    {
        // The follow target is 0.78 of the player's height above the visual feet.
        Vector3 eye = _player.VisualFeet + new Vector3(0f, Player.Height * 0.78f, 0f);
        _camera.FollowThirdPerson(eye, IsCameraBlocked, _aimZoom);
    }

    /// <summary>True once the world has started and the arrival lets the ground answer.</summary>
    private bool WorldAnswers => _worldStarted && Arrival.GroundAnswers(_arrival);
}
