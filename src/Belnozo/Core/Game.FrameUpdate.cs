using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The whole game: builds one world and runs the loop. Handles input and camera,
/// then hands the world to the renderer and the bits of chrome drawn over it.
/// </summary>
public sealed partial class Game : IDisposable
{
    private void OnUpdate(double deltaTime)
    {
        // The frame boundary - what the work since last time cost inside the window
        // (swap and vsync excluded), measured over the whole run rather than caught
        // on one slow frame.
        HitchLog.Lap("swap");
        HitchLog.EndFrame();
        HitchLog.BeginFrame();

        // While filming, time does not follow the wall clock: each frame is one
        // footage frame long whatever the frame actually costs, so the footage
        // plays back at the speed it was walked in.
        if (FootageOn)
        {
            // With FootageFps at 30, every frame advances exactly 1/30 ≈ 0.0333 s of game time,
            // however long it took to render.
            deltaTime = 1.0 / FootageFps;
            _fUpdated = true;
        }

        deltaTime = PaceRecording(deltaTime);
        // Clamping to 0.1 s keeps a long stall from becoming one huge step: a 2 s hitch still
        // advances the simulation by only 0.1 s. UpdateStats is still given the unclamped
        // deltaTime, so the fps it reports follows real time.
        float dt = MathF.Min((float)deltaTime, 0.1f);
        TickOnline(dt);
        TickFootage(dt);

        // How much the daze muffles the sound - none once the player is dead.
        _audio.Muffle = _player.IsAlive ? _player.DazeAmount * DazeMuffleShare : 0f;

        // The story bot's hands and sight, run before the world is asked of them this frame.
        if (_bot != null)
        {
            TickStoryBot(dt);
        }

        // A probe run keeps only its own clock and update; everything else stands still.
        if (Probe != null)
        {
            // A probe run advances _elapsed and then returns, so machines, screens, music and the
            // day all stand still.
            _elapsed += dt;
            ProbeUpdate(dt, deltaTime);
            return;
        }

        // Every machine burns on, at every station and not only the one the
        // game is standing at.
        foreach (Oven stove in _player.Ovens.Values)
            stove.Tick(dt);
        foreach (Mill mill in _player.Mills.Values)
            mill.Tick(dt);
        foreach (Furnace forge in _player.Furnaces.Values)
            forge.Tick(dt);

        // The machines above tick every frame. These three are only run while the world answers.
        if (WorldAnswers) OvenAtWork(dt);
        if (WorldAnswers) FurnaceAtWork(dt);
        if (WorldAnswers) MillsAtWork(dt);

        // Everything carried or worn, decoded ahead of the frame that shows it,
        // and only again once the inventory has changed.
        if (_thumbnails != null && _player.Inventory.Version != _thumbnailPrefetched)
        {
            _thumbnailPrefetched = _player.Inventory.Version;
            _thumbnails.Prefetch(Enumerable.Range(0, YardBehind).Select(_player.Inventory.At));
            _thumbnails.Prefetch(_player.Equipment.Worn.Select(w => w.Item2));
        }

        if (_screen == Screen.Portal)
        {
            _portal.Update(dt);
        }
        else if (_screen == Screen.Forge)
        {
            _forge.Update(dt);
        }
        else if (_screen == Screen.ArmourForge)
        {
            _armourForge.Update(dt);
        }
        else if (_screen == Screen.Inventory)
        {
            _inventory.Update(dt);
            TickBagLesson(dt);
            TickShieldBag(dt);
        }
        else if (_screen == Screen.Dialogue)
        {
            _dialogue.Update(dt);
        }
        else if (_screen == Screen.JobBench)
        {
            _jobBench.Update(dt);
        }
        else if (_screen == Screen.Oven)
        {
            _ovenScreen.Update(dt);
            TickOvenLesson(dt);
        }
        else if (_screen == Screen.Mill)
        {
            _millScreen.Update(dt);
        }
        else if (_screen == Screen.Furnace)
        {
            _furnaceScreen.Update(dt);
        }
        else if (_screen == Screen.Altar)
        {
            _altarScreen.Update(dt);
        }
        else if (_screen == Screen.Character)
        {
            _character.Update(dt);
        }
        else if (_screen == Screen.MainMenu)
        {
            _mainMenu.Update(dt);
            TryLoadTestSave();
            TryLoadTrailer();
        }
        else if (_screen == Screen.BuildingForge)
        {
            _buildingForge.Update(dt);
        }
        else if (_screen == Screen.Settlements)
        {
            _settlementForge.Update(dt);
        }
        else if (_screen == Screen.Mayor)
        {
            _mayorForge.Update(dt);
        }
        else if (_screen == Screen.MobForge)
        {
            _mobForge.Update(dt);
        }
        else if (_screen == Screen.AssetForge)
        {
            _assetForge.Update(dt);
        }
        else if (_screen == Screen.DungeonForge)
        {
            _dungeonForge.Update(dt);
        }
        else if (_screen == Screen.PoiForge)
        {
            _poiForge.Update(dt);
        }
        else if (_screen == Screen.Vehicles)
        {
            _vehicleForge.Update(dt);
        }
        else if (_screen == Screen.Map)
        {
            _map.Update(dt);
        }
        else if (_screen == Screen.Homestead)
        {
            _homestead.Update(dt);
        }

        if (WorldInPlay)
        {
            // While a lesson holds the player, the world does not run at all.
            if (LessonHeld)
            {
                TickLessonHold(dt);
            }
            else
            {
                UpdateGameplay(dt * StoryTimeScale);
            }
            // A lesson hold stops story time at 0 while the cutscene still gets the real dt as its
            // second argument.
            _cutscene?.Update(LessonHeld ? 0f : dt * StoryTimeScale, dt);
            // A cutscene is dropped the frame it reports Gone and is never updated again.
            if (_cutscene is { Gone: true })
            {
                _cutscene = null;
            }
            // A screen that should not stay open over a dead player is closed.
            if (!_player.IsAlive && ShutsOnDeath(_screen))
            {
                CloseScreen();
            }
            // World boss: who pays what, every simulated frame - single player or
            // online, story or wild.
            TickFightCommerce();
            TickMayorDeskFight();
            TickHomesteads(dt);
        }
        if (_mainMenu != null)
        {
            _mainMenu.PresentUpdate(_screen == Screen.MainMenu && !Splashing && !NotingMaker);
            _mainMenu.Updater.EnterPolled(_keyboard.IsKeyPressed(Key.Enter) || _keyboard.IsKeyPressed(Key.KeypadEnter));
            _mainMenu.Online.EnterHeld = _keyboard.IsKeyPressed(Key.Enter) || _keyboard.IsKeyPressed(Key.KeypadEnter);
        }
        TickFlight(dt);
        _elapsed += dt;
        // The air around the player - open sky, sheltered or under water.
        if (WorldAnswers) SampleAir(dt);

        // Priority order: the title playlists before the world starts or on the vista, then the
        // dungeon's own music, then the farm song. Null otherwise.
        _music.UsePlaylists(!_worldStarted || _menuVista
            ? _music.TitlePlaylists
            : _dungeons?.Inside is { } music
                ? DungeonMusic.Resolve(music.Blueprint, Paths.Music)
                : TickFarmSong()
                    ? _music.FarmPlaylists
                    : null);
        _music.StoryLevel = StoryMusicLevel;
        _music.Update(dt, playerInCombat: _worldStarted && (_entities.PlayerInCombat || StoryCallsTheFight),
            inDungeon: _worldStarted && _dungeons?.Inside != null,
            bossFight: _worldStarted && (_dungeons?.BossActive ?? false));
        _stage.Update(dt);

        _stage.SetListener(_camera.Position, _camera.Yaw);
        TickVoice(dt);

        // Before anything draws: one sweep along what you have just come
        // into, rather than one keyhole walk a chunk a frame behind you
        if (_worldStarted)
        {
            _weather.RenewBeds(_camera.Position);
        }

        // The world's own ambience, once the world is being played: what is
        // blowing, the time of day, the weather, and whether the player is
        // inside a dungeon. Silent while the frame is the title vista.
        if (WorldAnswers && !_menuVista && _natureKeeper is { } nature)
        {
            // Being under water counts as fully sheltered, whatever the weather reports.
            float shelter = _player.IsUnderwater ? 1f : _weather.Shelter;
            nature.Update(dt, new NatureMoment(
                _camera.Position, _camera.Yaw,
                _day.TimeOfDay, _day.SunHeight,
                _weather.Current, _weather.Strength, shelter,
                _dungeons?.Inside != null));
        }
        else
        {
            _natureKeeper?.Silence();
        }

        if (Online)
        {
            // Online, the day only advances once the shared world has given a day length. Until
            // then the clock stands still.
            if (_onlineDayLength is { } clock && !IntroHoldsTheClock)
            {
                _day.Advance(dt, clock);
            }
        }
        else if (!GraphicsTuning.Current.PauseDayCycle && !IntroHoldsTheClock && !WorldBossHoldsTheClock && !TrailerHoldsTheClock)
        {
            // The local day runs on the configured day length.
            _day.Advance(dt, GraphicsTuning.Current.DayLengthSeconds);
        }

        // Nothing below this point runs until the world has started.
        if (!_worldStarted)
        {
            return;
        }

        if (_splash > 0f)
        {
            // Clamped at 0, so the countdown never goes negative and later "> 0" checks stay
            // exact.
            _splash = MathF.Max(0f, _splash - dt);
        }

        // The last line of a note is only counted down between splashes, so it
        // never runs out behind the story it is shown over.
        if (_note > 0f && !Splashing)
        {
            _note = MathF.Max(0f, _note - dt);
        }

        // The title card holds as long as the scene keeps settling, up to 12 s;
        // the launch fingerprint waits here too, so it records the settled scene.
        if (_menuVista && !_vistaSettled)
        {
            _vistaHeld += dt;
            // The card is released either when the vista is built or when 12 s have passed,
            // whichever comes first.
            if (VistaBuilt || _vistaHeld >= 12f)
            {
                _vistaSettled = true;
                Console.WriteLine(VistaBuilt
                    ? $"Title scene standing {_vistaHeld:F1} s after the launch."
                    : $"Title scene not standing after {_vistaHeld:F1} s - shown anyway (the card's cap).");
                // The launch fingerprint is written at most once per run, guarded by
                // _fingerprintedLaunch.
                if (_departure == null && GameFingerprint.Asked is { } fingeredLaunch && !_fingerprintedLaunch)
                {
                    // departure == null: a fight would still be laying its zone out
                    _fingerprintedLaunch = true;
                    GameFingerprint.Write(this, fingeredLaunch + ".launch.txt");
                }
            }
        }

        // The build is a preface: the meshes go up beneath a card that says so,
        // and play does not begin until the last of them has.
        if (_arrival is { } arrival)
        {
            TickArrival(arrival, dt);
            // Every arrival stage before Placing ends the frame here. Only the vista and Streaming
            // stages move a camera or the world.
            if (arrival.Now < Arrival.Stage.Placing)
            {
                if (_menuVista)
                {
                    VistaCamera(dt);
                    UpdateWorld();
                }
                else if (arrival.Now == Arrival.Stage.Streaming)
                {
                    FollowArrivingPlayer();
                    UpdateWorld();
                }
                UpdateStats(deltaTime);
                return;
            }
        }

        if (_departure is { } departure)
        {
            TickDeparture(departure, dt);
            // _departure is read again after the tick, because TickDeparture can clear it. A
            // cleared departure falls through to normal play in the same frame.
            if (_departure != null && departure.Now < Departure.Stage.Done)
            {
                if (_menuVista)
                {
                    VistaCamera(dt);
                    UpdateWorld();
                }
                UpdateStats(deltaTime);
                return;
            }
        }

        // The intro, watched like the arrival: the handover camera, then each
        // outcome's camera, then the teaching onto what they learned.
        if (_intro is { } intro)
        {
            TickIntro(intro, dt);
            UpdateStats(deltaTime);
            return;
        }

        // The wreck settles until it is still; once the player is far enough
        // away from it, it is cleared.
        if (_wreckage is { Settled: false } wreckParticles)
        {
            wreckParticles.Step(dt, GroundTopAt, IntroBrim);
        }
        // The wreck is cleared once its first piece is more than 170 world units (converted to
        // voxels) from the player.
        if (_wreckage is { } wreckageNow && wreckageNow.Pieces is { Count: > 0 } wreckageParts &&
            Vector3.Distance(wreckageParts[0].Position, _player.Position) > WorldScale.ToVoxels(170))
        {
            wreckageNow.Dispose();
            _wreckage = null;
        }

        // The title scene standing behind the menus: the camera circles, the
        // world behind it still runs, and the title creatures go about their way.
        if (_menuVista)
        {
            VistaCamera(dt);
            UpdateWorld();
            _titleCreatures?.Tick(_world, dt, _player);
            TickTitleShow(dt);
            UpdateStats(deltaTime);
            return;
        }

        // At the bench the camera is the job's own.
        if (_screen == Screen.JobBench || AtOwnBench)
        {
            JobCamera(dt);
            // A lesson holds the working trade still for exactly as long as its
            // timer holds the body on the key.
            if (LessonHeld) _entities.TickBenchWork(dt, _player);
            UpdateWorld();
            UpdateStats(deltaTime);
            return;
        }

        SettleRide();

        // Riding lifts the camera and pulls it back, so the machine is in
        // frame rather than the deck.
        float aimZoom = 1f;
        // The lift and zoom are reset every frame, so leaving a vehicle returns the camera to zoom
        // 1 with no lift.
        _rideCameraLift = 0f;
        switch (_vehicles.Riding?.Kind)
        {
            case VehicleKind.Plane:
                // Aloft the machine is what you are in; further back and higher
                // still in the world boss fight.
                _rideCameraLift = WorldScale.ToVoxels(2.2f);
                aimZoom = 2f;
                if (InWorldBossFight)
                {
                    _rideCameraLift = WorldScale.ToVoxels(6f);
                    aimZoom = WorldBossRideBoom;
                }
                break;
            case VehicleKind.Balloon:
                // A balloon's basket is a box swinging under a bag: further back
                // than an aeroplane, and higher.
                _rideCameraLift = WorldScale.ToVoxels(5.5f);
                aimZoom = 4f;
                break;
            case VehicleKind.Boat:
                // The deck stands off the water like a boot sole.
                _rideCameraLift = WorldScale.ToVoxels(1.8f);
                aimZoom = WorldBossSongGain;
                break;
        }

        // The story and fishing hooks wrap the follow call: the "before" ones run ahead of it and
        // the "after" ones may override its result. The world boss camera has the last word.
        StoryViewBeforeFollow((float)deltaTime);
        FishingViewBeforeFollow();
        // The focus sits at 0.78 of the player's height above the visual feet, raised further by
        // the ride lift.
        Vector3 cameraFocus = _player.VisualFeet + new Vector3(0f, Player.Height * 0.78f + _rideCameraLift, 0f);
        _camera.FollowThirdPerson(cameraFocus, IsCameraBlocked, _aimZoom, aimZoom);
        StoryViewAfterFollow();
        FishingViewAfterFollow((float)deltaTime);
        WorldBossCamera((float)deltaTime);

        UpdateWorld();
        UpdateStats(deltaTime);
    }
    private void UpdateFreeLook(float dt)
    {
        bool lookingAround = _keyboard.IsKeyPressed(Key.AltLeft) || _keyboard.IsKeyPressed(Key.AltRight);

        // The steering pitch follows the camera unless the player is looking
        // around; after looking around, the camera turns back to the facing yaw.
        if (!lookingAround)
        {
            _steerPitch = _camera.Pitch;
        }

        if (lookingAround)
        {
            _freeLookReturning = true;
            return;
        }

        if (!_freeLookReturning)
        {
            // While the player is not looking around, the facing keeps being refreshed. A return
            // therefore always goes back to the yaw held when Alt was pressed.
            _facingYaw = _camera.Yaw + WorldBossNoseSwing;
            return;
        }

        // IEEERemainder wraps the gap into [-π, π], so the camera turns the short way round. For
        // example, facing 350° with the camera at 10° gives 340°, which wraps to -20°.
        float remaining = MathF.IEEERemainder(_facingYaw - _camera.Yaw, MathF.PI * 2f);
        // At 7 rad/s and 60 fps, each frame turns about 0.117 rad.
        float step = 7f * dt;
        // Snapping once the gap is within one step stops the yaw from overshooting and swinging
        // back and forth around the facing.
        if (MathF.Abs(remaining) <= step)
        {
            _camera.Yaw = _facingYaw;
            _freeLookReturning = false;
            return;
        }

        _camera.Yaw += MathF.Sign(remaining) * step;
    }

    /// <summary>
    /// Where the eye is - the aim point the operate key and the chest beam key on.
    /// Its own point rather than the camera's, so a cutscene that flies the camera
    /// somewhere else does not operate doors and press buttons by it.
    /// </summary>
    private Vector3 DoorEye => _player.Position + new Vector3(0f, Player.Height * 0.78f, 0f);

    /// <summary>
    /// The player's own step when it is afoot: the puff a sprint picks up off the
    /// ground underfoot as dust. Quiet in the water - a body there splashes through
    /// <see cref="OnPlayerKicked"/> instead.
    /// </summary>
    private void OnPlayerStepped(Vector3 feet, float sprint)
    {
        // A body more than 15% submerged makes no dust; its steps are splashes instead.
        if (_player.Submersion > 0.15f)
        {
            return;
        }
        // A sprint at or under GrabBegins, or being airborne, raises no dust.
        if (sprint <= GrabBegins || !_player.OnGround)
        {
            return;
        }
        // Dust strength grows with sprint past GrabBegins. A sprint 0.275 above it gives strength
        // 0.5, and 0.55 above gives 1.
        float strength = (sprint - GrabBegins) / 0.55f;
        _entities.SpawnFootDust(feet, _player.Velocity, strength);
    }

    /// <summary>
    /// The player's kick, at the surface: a splash and its sound where the foot
    /// breaks the water, scaled by the effort and the sprint
    /// (<see cref="Belnozo.Entities.SwimStroke"/>).
    /// </summary>
    private void OnPlayerKicked(bool left, float effort, float sprint)
    {
        if (!_player.WaterSurfaceOpen)
        {
            return;
        }
        CharacterState state = CharacterState.Of(_player);
        Vector3 foot = CharacterRig.FootPoint(in state, left);
        float surface = _player.WaterSurfaceY;
        // Nothing splashes unless the foot is at the surface as SwimStroke judges it.
        if (!SwimStroke.Splashes(foot.Y, surface))
        {
            return;
        }
        float scale = SwimStroke.SplashScale(effort, sprint);
        // The splash is raised 0.02 world units above the surface so it sits on the water rather
        // than inside it.
        Vector3 splashAt = new(foot.X, surface + WorldScale.ToVoxels(0.02f), foot.Z);
        _entities.SpawnKickSplash(splashAt, _player.Velocity, scale);
        Sfx.PlayVariedAt("splash", splashAt,
            AudioTuning.Current.FootstepVolume * MathF.Min(1.4f, WorldBossNameUnder + GrabBegins * scale), SharkDiveShare);
    }

    /// <summary>
    /// Opens or shuts whatever door the <b>eye is resting on</b>.
    /// </summary>
    private void ToggleSightedDoor()
    {
        if (_sightedDoor is not { } sighted)
        {
            return;
        }

        // The body standing in a doorway holds the door shut.
        if (Doors.ShutsOnBody(sighted, _player.Position, Player.Width, Player.Height))
        {
            return;
        }
        // A villager standing in it holds it too.
        if (NpcInDoorway(sighted))
        {
            return;
        }

        if (InStoryPhase)
        {
            ToggleDoorInScene(sighted);
            return;
        }
        // One world for everyone: online, the press goes to the shared world,
        // which opens or shuts the door for every player.
        if (Online)
        {
            OnlineDoorPress(sighted);
            return;
        }

        // The sound is picked from the state before the toggle: an open door plays the closing
        // sound.
        Sfx.PlayVariedAt(sighted.IsOpen ? "door_close" : "door_open", DoorEye, 0.8f, 0.06f);
        Doors.Toggle(_world, sighted);
        NpcDoorsTouched(sighted);

        // In a corridor between rooms, two leaves stand within reach at once -
        // re-aim now the press is answered, so the next press means what it shows
        _sightedDoor = Doors.Sighted(_world, DoorEye, _camera.Forward,
            _world.Overrides.WasDoor, _doorRegistry.RegionAt);
        _sightedVillager = NearestSightedVillager();
        _sightedSettler = NearestSightedSettler();
    }

    /// <summary>The deed of one home's sign - its price, who holds it, and whether it is sold.</summary>
    private void OpenDeed(Belnozo.World.Features.HomeSignFeature sign)
    {
        SavedHome? deed = _homes.DeedFor(sign);
        _deed.Open(sign, _homes.PriceOf(sign), _homes.Owns(sign.HomeX, sign.HomeZ), _player.Coins,
            deed?.Respawn ?? false, deed?.Name ?? "");
        OpenScreen(Screen.HomeDeed);
    }

    /// <summary>
    /// Opens the notice board within the player's reach, if there is one.
    /// </summary>
    private bool OpenReachableTownBoard()
    {
        if (_boards.Reachable(_player.Position) is not { } board) return false;
        OpenTownBoard(board);
        return true;
    }

    /// <summary>Open a notice board the player is at.</summary>
    private void OpenTownBoard(Belnozo.World.Features.TownBoardFeature board)
    {
        // Online, the board's notices are asked of the shared world.
        if (Online)
        {
            OnlineAskBoard(board);
            return;
        }
        _townBoard.Open(_boards, board, _player);
        OpenScreen(Screen.TownBoard);
    }

    /// <summary>
    /// The balloon flight under way: halfway through the player is set down at the
    /// destination, and at the end the arrival is announced.
    /// </summary>
    private void TickFlight(float dt)
    {
        if (_flying is not { } flight)
        {
            return;
        }

        _flightTime += dt;
        // The player is set down halfway through the 3.2 s flight, at 1.6 s, while the card hides
        // the jump. Online, _landed is still set but no teleport happens here.
        if (_flightTime >= 1.6f && !_landed)
        {
            _landed = true;
            if (!Online && _travel.Landing(flight.Item1, flight.Item2) is { } landed)
            {
                _player.TeleportTo(landed);
                // The mobs are cleared along with the teleport, so the old area's mobs do not stay
                // around the new position.
                _entities.ClearMobs(); // the old ground's company does not walk off behind it
            }
        }
        if (_flightTime < 3.2f)
        {
            return;
        }

        // The flight ends at 3.2 s. Clearing _flying and _landed lets the next flight start fresh.
        _flying = null;
        _landed = false;
        Told($"ARRIVED AT {flight.Item3.ToUpperInvariant()}");
        Sfx.Play("balloon_out", 0.8f, 1f);
    }

    /// <summary>The balloon's seat: the destination's name over a progress bar, until the ground is back.</summary>
    private void DrawFlight(int width, int height)
    {
        if (_flying is not { } flight)
        {
            return;
        }

        _widgets.Dimmer(width, height);
        _widgets.LabelCentred(width * 0.5f, height * HowlNoseUp, 4, "BY BALLOON", Widgets.White);
        _widgets.LabelCentred(width * 0.5f, height * 0.47f, 2, $"TO {flight.Item3.ToUpperInvariant()}", Widgets.White);
        float barWidth = MathF.Min(520f, width * 0.5f);
        float barX = (width - barWidth) * 0.5f;
        float barY = height * 0.56f;
        // Progress is clamped to 0..1, so the bar is full from 3.2 s until the flight state is
        // cleared.
        float done = Math.Clamp(_flightTime / 3.2f, 0f, 1f);
        _widgets.Ui.Rect(barX, barY, barWidth, SceneSeconds, new Vector4(0.05f, 0.06f, 0.09f, GravesLookAside));
        _widgets.Ui.Rect(barX + 2f, barY + 2f, (barWidth - 4f) * done, WordPixelMetres, new Vector4(WorldBossMoonShare, 0.66f, 0.92f, 1f));
        _widgets.LabelCentred(width * 0.5f, barY + ThrowFromMetres, 1, _landed ? "COMING IN TO LAND" : "CASTING OFF", Widgets.Dim);
    }

    /// <summary>
    /// The Mount slot calling its beast: the same key that raises it puts it
    /// away again when it is already out.
    /// </summary>
    private void SummonMount()
    {
        if (Online)
        {
            OnlineSummonMount();
            return;
        }
        // The checks short-circuit: an empty slot, a mount with no vehicle id, or an id the
        // database cannot resolve all give the same notice.
        if (_player.Equipment.Get(EquipSlot.Mount) is not { } mount || mount.Vehicle.Length == 0
            || VehicleDatabase.Resolve(mount.Vehicle) is not { } blueprint)
        {
            Told("NOTHING IN THE MOUNT SLOT");
            return;
        }

        // Already out: put it away.
        if (_vehicles.Summoned(blueprint.Id) is { } out_)
        {
            // The position is taken before Remove, so the burst and the sound play where the mount
            // stood.
            Vector3 stoodAt = out_.Position;
            // The rider is dismounted first, so the player is never left riding a removed vehicle.
            if (_vehicles.Riding == out_)
            {
                _vehicles.Interact(_player, aground: true, _world);
            }
            _vehicles.Remove(out_);
            _entities.SpawnSummonBurst(stoodAt, WorldScale.ToVoxels(1.6f));
            Sfx.PlayVariedAt(out_.Machine.StopSound, stoodAt, 0.6f, 0.05f);
            Told($"{out_.Machine.Name.ToUpperInvariant()} PUT AWAY");
            return;
        }

        // Called to heel: a stride ahead - or, for a boat, on the nearest open
        // water within reach.
        Vector3 ahead = _player.Position + (_camera.FlatForward * WorldScale.ToVoxels(4));
        // Floor rather than a cast, so negative coordinates pick the right cell: -0.3 floors to
        // -1, while a cast would give 0. The +0.5 below centres the vehicle in that cell.
        int calledX = (int)MathF.Floor(ahead.X);
        int calledZ = (int)MathF.Floor(ahead.Z);
        Vector3 place = new(calledX + 0.5f, _player.Position.Y, calledZ + 0.5f);
        // A land mount is placed turned half a turn from the camera. A boat keeps the camera's
        // yaw.
        float placedYaw = _camera.Yaw + MathF.PI;
        if (blueprint.Kind == VehicleKind.Boat)
        {
            if (LaunchSpot(ahead) is not { } launch)
            {
                Told("NO OPEN WATER NEAR ENOUGH TO PUT A BOAT IN");
                return;
            }
            place = launch;
            placedYaw = _camera.Yaw;
        }
        _entities.SpawnSummonBurst(place, WorldScale.ToVoxels(2.2f));
        // Place can return null. The burst and the "SUMMONED" notice still show, but only a placed
        // vehicle plays its start sound.
        Vehicle? summoned = _vehicles.Place(blueprint, place, placedYaw, false);
        if (summoned is { Kind: VehicleKind.Boat })
        {
            // Put in rather than dug up - the splash says what the ground did.
            _entities.SpawnSplash(place, 0.8f);
            Sfx.PlayVariedAt("boat_splash", place, 0.7f, 0.06f);
        }
        if (summoned != null)
        {
            Sfx.PlayVariedAt(summoned.Machine.StartSound, place, HowlSpinSeconds, 0.05f);
        }
        Told($"{blueprint.Name.ToUpperInvariant()} SUMMONED");
    }


    /// <summary>Open the salvage workshop for the bench's player, once they have unlocked it.</summary>
    private void OpenSalvage()
    {
        if (Belnozo.Items.BenchSession.Player is not { } ownerPlayer)
        {
            return;
        }
        if (!Salvage.UnlockedFor(ownerPlayer))
        {
            return;
        }
        _salvage.Open(ownerPlayer);
    }

    /// <summary>The bag's equip goes through the bag's own doors; a thing refused the hand, from the bag
    /// or a bar key, is said: on the bag's notice while the bag is open, over the captain while it is shut.</summary>
    private void WireBagEquip()
    {
        _inventory.EquipRequested += item =>
        {
            // The bag's own refusals (a full bag, the mount out) say their words; the hand's are said below.
            var verdict = BagRequests.EquipPressed(_player, item, ReportItem);
            if (!verdict.Done && verdict.Line.Length > 0 && _inventory.Notice?.Line != verdict.Line) _inventory.Say(verdict.Line);
        };
        // UNEQUIP, DROP and the purse go through the same doors; a done one is told the server.
        void Answer(BagRequests.Verdict verdict, ItemRequest request)
        {
            if (verdict.Done) ReportItem(request);
            else if (verdict.Line.Length > 0) _inventory.Say(verdict.Line);
        }
        _inventory.UnequipRequested += slot => Answer(BagRequests.Unequip(_player, slot), BagRequests.UnequipOf(slot));
        _inventory.DropRequested += item =>
        {
            var request = BagRequests.AtSquare(_player, ItemKind.Drop, item);
            Answer(BagRequests.Drop(_player, item, _entities), request);
        };
        _inventory.DropCoinRequested += () => Answer(BagRequests.DropCoins(_player, 1, _entities), BagRequests.DropCoinsOf(1));
        _player.Refused += item =>
        {
            if (_screen == Screen.Inventory) _inventory.Refuse(item, GearTier.Refusal(item));
            else Told($"{InventoryScreen.RefusalTitle(item)} - {GearTier.Refusal(item)}");
        };
    }

    /// <summary>A snack eaten names itself over the player - and the farm buff it gives, if any.</summary>
    private void OnSnackEaten(ItemDefinition eaten)
    {
        Told($"ATE {eaten.Name.ToUpperInvariant()}" +
             (_player.FarmBuff is { } ate ? $" - {Farm.BuffName(ate)} {Farm.BuffEffect(ate)}" : ""));
    }

    /// <summary>
    /// Put a line over the player, unless the same line is already showing. The
    /// story bot and the storage pilot hear it too.
    /// </summary>
    private void Told(string line)
    {
        if (_bot != null)
        {
            BotLog($"the game says: {line}");
        }
        if (StoragePilotOn)
        {
            SpHeard(line);
        }
        // Duplicate notices are dropped by an exact ordinal text match against every text still
        // showing. The bot and storage pilot hear a line even when it is not shown.
        foreach (FloatingText shown in _entities.Texts)
        {
            if (string.Equals(shown.Text, line, StringComparison.Ordinal))
            {
                return;
            }
        }
        _entities.AddText(_player.Position + new Vector3(0f, Player.Height + 0.6f, 0f), line,
            new Vector4(1f, DazeMuffleShare, GrabBegins, 1f));
    }

    /// <summary>An achievement earned: the jingle, and the toast of what it paid for.</summary>
    private void OnAchievementUnlocked(Belnozo.Items.Achievement achievement,
        Belnozo.Items.AchievementReward reward)
    {
        _achievementToasts.Show(achievement, reward);
        Sfx.Play("level_up", 0.8f, 1f);
    }

    /// <summary>A vehicle's wheel radius, in voxels.</summary>
    private static float WheelRadiusVoxels => VehicleKeeper.WheelRadiusVoxels;

    /// <summary>
    /// What the ridden machine leaves behind while it moves - smoke, dust and
    /// spray, ordered up off the machine's own <see cref="Vehicle.Effects"/>.
    /// </summary>
    private void DriveVehicleEffects(float dt)
    {
        if (_vehicles.Riding is not { } ridden)
        {
            return;
        }
        PutMachineEffectsInTheAir(ridden, dt, _player.OnGround, _ascending, _player.Position);
    }

    /// <summary>
    /// One machine's effects for this frame, planned by the machine and carried
    /// out by the entity keeper.
    /// </summary>
    private void PutMachineEffectsInTheAir(Vehicle machine, float dt, bool onGround, bool ascending, Vector3 feet)
    {
        // Every machine but a boat needs its rig from the scene; without one
        // nothing is made.
        VehicleRig? seat = null;
        // A boat plans its effects without a rig. Every other kind needs both a scene and a rig
        // for its machine, or nothing is emitted at all.
        if (machine.Kind != VehicleKind.Boat)
        {
            if (_scene == null)
            {
                return;
            }
            seat = _scene.VehicleRigFor(machine.Machine);
            if (seat == null)
            {
                return;
            }
        }
        // The emission buffer is shared and cleared on every call, so nothing from another machine
        // or frame carries over.
        _machineEmissions.Clear();
        machine.Effects.Plan(machine, onGround, ascending, feet, dt, seat, _machineEmissions);
        foreach (MachineEffects.Emission emission in _machineEmissions)
        {
            switch (emission.What)
            {
                case MachineEffects.What.Smoke:
                    _entities.SpawnSmoke(emission.At, emission.Direction, emission.Strength, emission.Colour, emission.Cubes);
                    break;
                case MachineEffects.What.Dust:
                    _entities.SpawnFootDust(emission.At, emission.Direction, emission.Strength);
                    break;
                case MachineEffects.What.Spray:
                    _entities.SpawnSpray(emission.At, emission.Direction, emission.Strength);
                    break;
            }
        }
    }

    /// <summary>
    /// Where a boat would go: open water near the wanted spot, or, if there is
    /// none within reach, open water near the player.
    /// </summary>
    private Vector3? LaunchSpot(Vector3 wanted)
    {
        // The spot ahead of the player is tried first, then open water around the player, both
        // within LaunchReach. Null means neither had any.
        return BoatWater.LaunchSpot(_world, wanted, _player.Position.Y, LaunchReach)
            ?? BoatWater.LaunchSpot(_world, _player.Position, _player.Position.Y, LaunchReach);
    }

    /// <summary>
    /// The wind a boat's sails pick up: still inside a dungeon, the weather's
    /// breeze everywhere else.
    /// </summary>
    private Vector2 BoatWind()
    {
        if (_dungeons.Inside == null)
        {
            return AmbientLattice.Breeze(_weather.Look.WindMetresPerSecond, _elapsed);
        }
        return Vector2.Zero;
    }

    /// <summary>
    /// A hull hitting the water makes a splash of its own, as hard as it landed.
    /// </summary>
    private void OnBoatSplashed(Vector3 at, float hard)
    {
        _entities.SpawnSplash(at, hard);
    }

    /// <summary>
    /// How lit a boat's lantern is: off while the sun is up, fading in as it
    /// sinks below the horizon.
    /// </summary>
    internal static float BoatLanternNight(float sunHeight)
        => Math.Clamp((0.1f - sunHeight) / 0.25f, 0f, 1f);

    /// <summary>
    /// The boat's own wake - the bow washing along.
    /// </summary>
    private void DriveBoatSpray(Vehicle boat, float dt)
    {
        PutMachineEffectsInTheAir(boat, dt, onGround: true, ascending: false, boat.Position);
    }

    /// <summary>
    /// The villagers' life in town: the one in dialogue faces the player, and
    /// the spawner lives out the day for the rest.
    /// </summary>
    private void TickTownLife(float dt)
    {
        Villager? listeningTo = _screen == Screen.Dialogue ? _dialogue.Speaking : null;
        foreach (Villager villager in _villagers)
        {
            // Every villager is reset each frame. Only the one speaking has a target, so one who
            // stops being spoken to stops facing the player.
            villager.TalkingWith = villager == listeningTo ? _player.Position : null;
        }
        UseNpcDoorPort();
        // The villages within reach of the player are stood, and those left behind let go.
        _villagerSpawner.Populate(_player.Position, _villagers, _world);
        _villagerSpawner.Live(dt, _day.TimeOfDay, _world, _villagers, _entities.Mobs);
    }

    /// <summary>
    /// Every villager group's own conversation, updated at its own pace.
    /// </summary>
    private void TickTownTalk(float dt)
    {
        // The list is rebuilt every frame from the villagers' current chats.
        _talking.Clear();
        foreach (Villager villager in _villagers)
        {
            if (villager.Chat is { } chat)
            {
                _talking.Add(chat);
            }
        }

        bool speakingToPlayer = _screen == Screen.Dialogue;
        foreach (Bystanders.Group chat in _talking)
        {
            // While the player is in a dialogue the groups are told so, so their
            // chatter does not cut in over what is being said to the player.
            chat.Update(dt, _player.Position, _stillHere ??= _villagers.Contains, speakingToPlayer,
                _sing ??= Sfx.PlayAt);
        }
    }

    /// <summary>
    /// The villager the eye is on, or null - sight, not reach.
    /// </summary>
    private Villager? NearestSightedVillager()
    {
        Villager? best = null;
        float bestAlong = float.MaxValue;
        foreach (Villager villager in _villagers)
        {
            // A dweller lying down is not there to talk to.
            if (villager.Repose != Repose.Lying
                && villager.Sighted(DoorEye, _camera.Forward, 8f, out float along) && along < bestAlong)
            {
                best = villager;
                bestAlong = along;
            }
        }
        return best;
    }

    /// <summary>Put the ride's pose, perch, bank and pitch on the rider.</summary>
    private void SettleRide()
    {
        // Not riding gives the default pose, and bank and pitch fall to 0.
        _player.Ride = _vehicles.Riding is { } riding ? VehicleBodies.RidePoseFor(riding.Kind) : default;
        // The scene's perch for the ridden machine, or the story's own where the
        // scene sets none.
        _player.RidePerch = _scene.RiderPerch(_vehicles.Riding) ?? _storyPerch;
        _player.RideBank = _vehicles.Riding?.Bank ?? 0f;
        _player.RidePitch = _vehicles.Riding?.Pitch ?? 0f;
    }

    /// <summary>Solid-block test for keeping the camera out of walls - voxels.</summary>
    private bool IsCameraBlocked(Vector3 point)
    {
        // Floor so that a negative coordinate tests the block it is really in.
        int x = (int)MathF.Floor(point.X);
        int y = (int)MathF.Floor(point.Y);
        int z = (int)MathF.Floor(point.Z);
        return Blocks.IsOpaque(_world.GetBlock(x, y, z));
    }

    private void UpdateStats(double deltaTime)
    {
        _statsTimer += deltaTime;
        _framesSinceStats++;

        // The title is only rebuilt every 0.5 s or more. fps is the frame count over the real time
        // measured: 31 frames in 0.51 s gives about 61.
        if (_statsTimer < 0.5)
        {
            return;
        }

        _fps = _framesSinceStats / _statsTimer;
        _statsTimer = 0.0;
        _framesSinceStats = 0;

        // CPU time spent filling the frame, averaged since the last report.
        double worldMs = _worldMsFrames > 0 ? _worldMsSum / _worldMsFrames : 0.0;
        _worldMsSum = 0.0;
        _worldMsFrames = 0;

        Vector3 position = _player.Position;
        _window.Title = $"Belnozo {BuildStamp}{(_world.Generator.FarlandsOn ? "  |  FARLANDS ON" : "")}  |  {_fps:F0} fps  |  " +
                        $"x{position.X:F0} y{position.Y:F0} z{position.Z:F0}  |  " +
                        $"mobs {_entities.Mobs.Count}  |  chunks {_world.DrawnChunks}/{_world.LoadedChunks}  |  " +
                        $"draws {_world.DrawCalls}  |  tris {_world.Triangles / ChestGlowEveryMs}k  |  " +
                        $"world cpu {worldMs:F1} ms";
    }
}
