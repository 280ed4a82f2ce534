using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Online;
using IInputKeyboard = Silk.NET.Input.IKeyboard;
using Key = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// The machines' own turn, once a frame: answers taken first, then the machines
    /// the server says of synced onto this game's, the designs they need asked for,
    /// and the others' machines heard and turned.
    /// </summary>
    private void TickOnlineVehicles(OnlineSession session, float dt)
    {
        RemoteVehicles remote = session.Machines;
        // Answers are drained before the sync, so a mount or eject lands before this frame's
        // machines are synced.
        while (remote.Answers.TryDequeue(out VehicleAnswer answer))
        {
            TakeVehicleAnswer(answer);
        }
        // The sync calls back for each machine that appears or goes, and those callbacks handle
        // the smoke, the sounds and putting a rider off.
        remote.Sync(_vehicles, session.ClockNow, dt,
            (machine, appeared) => MachineAppeared(machine, appeared),
            (machine, reason) => MachineGone(machine, reason));
        // The designs the remote machines need are asked of the server.
        while (remote.DesignAsks.TryDequeue(out string? design))
        {
            // Each design ask queued by the sync goes out this same frame.
            session.AskDesign(design);
        }
        // The other players' machines are heard.
        _vehicles.SoundOthers();
        // The turning and the burning for the machines whose keeper is not this game.
        TickOtherMachines(dt);
        // The mount in the equipment slot is in use while its machine is out in the
        // world.
        string? held = _player.Equipment.Get(EquipSlot.Mount)?.Vehicle is { Length: > 0 } name
            ? VehicleDatabase.Resolve(name)?.Id
            : null;
        // The mount counts as in use only when a remote, unlocked machine has its resolved Id. The
        // Id is compared without regard to case.
        _player.MountInUse = held is not null
            && _vehicles.All.Any(v => v.Remote && !v.Locked
                && string.Equals(v.Machine.Id, held, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The turning and the burning for the ridden machines that are another
    /// player's, within 70 m of the camera.
    /// </summary>
    private void TickOtherMachines(float dt)
    {
        // The 70 m cap is turned into voxels and compared squared, which spares a square root per
        // machine.
        float cap = WorldScale.ToVoxels(70f);
        foreach (Vehicle machine in _vehicles.All)
        {
            // The machine this game rides is skipped, as are machines that are not ridden or are
            // farther than the cap.
            if (!machine.Remote || !machine.Ridden || machine == _vehicles.Riding
                || Vector3.DistanceSquared(machine.Position, _camera.Position) > cap * cap)
            {
                continue;
            }
            // The grounded argument is the negation of Airborne.
            PutMachineEffectsInTheAir(machine, dt, !machine.Airborne, machine.Burning, machine.Position);
        }
    }

    /// <summary>
    /// The boat or plane this game's keeper is on, reconciled once a frame online:
    /// the speed and the pitch corrections the server says of the ride are added to
    /// the machine's own. Offline the keeper's own flying is the ride.
    /// </summary>
    private void TakeOnlineRideCorrection(Vehicle aboard, float dt)
    {
        if (_online is not { } session
            || aboard.Kind is not (VehicleKind.Boat or VehicleKind.Plane))
        {
            return;
        }

        var (scaledSpeed, scaledPitch) = session.ReconcileRide(dt);
        // When both corrections are zero the machine is left untouched, so no clamp is applied on
        // a quiet frame.
        if (scaledSpeed == 0f && scaledPitch == 0f)
        {
            return;
        }
        if (aboard.Kind == VehicleKind.Boat)
        {
            // A boat takes only the speed, with no clamp. The pitch correction is not used for it.
            aboard.Headway += scaledSpeed;
            return;
        }
        // A plane's airspeed is held between 0 and 38. Its pitch is held from -0.9 up to
        // GravesLookAside.
        aboard.Airspeed = Math.Clamp(aboard.Airspeed + scaledSpeed, 0f, 38f);
        aboard.Pitch = Math.Clamp(aboard.Pitch + scaledPitch, -0.9f, GravesLookAside);
    }

    /// <summary>
    /// Recorded, after this frame's flying is settled: the speed and the pitch the
    /// boat or plane has now. Offline there is nobody to say it to.
    /// </summary>
    private void RecordOnlineRide()
    {
        if (_online is not { } session
            || _vehicles.Riding is not { Kind: VehicleKind.Boat or VehicleKind.Plane } ride)
        {
            return;
        }
        // A boat reports its headway with a pitch of 0. A plane reports its airspeed and pitch.
        session.RecordRide(
            ride.Kind == VehicleKind.Boat ? ride.Headway : ride.Airspeed,
            ride.Kind == VehicleKind.Plane ? ride.Pitch : 0f);
    }

    /// <summary>Either ALT key.</summary>
    private bool AltIsDown() => _keyboard.IsKeyPressed(Key.AltLeft) || _keyboard.IsKeyPressed(Key.AltRight);

    /// <summary>A fresh machine that came into being: the summoning smoke, a splash for a boat, and its start sound.</summary>
    private void MachineAppeared(Vehicle machine, VehicleAppeared appeared)
    {
        // Only a fresh machine gets the smoke and the sounds. One that comes into view already out
        // appears silently.
        if ((appeared.Flags & VehicleFlags.Fresh) == 0)
        {
            return;
        }
        _entities.SpawnSummonBurst(machine.Position, WorldScale.ToVoxels(2.2f));
        if (machine.Kind == VehicleKind.Boat)
        {
            _entities.SpawnSplash(machine.Position, 0.8f);
            Sfx.PlayVariedAt("boat_splash", machine.Position, 0.7f, 0.06f);
        }
        Sfx.PlayVariedAt(machine.Machine.StartSound, machine.Position, HowlSpinSeconds, 0.05f);
    }

    /// <summary>How one machine stops being there for this game: the rider is put off it, and a put-away machine leaves in smoke with its stop sound.</summary>
    private void MachineGone(Vehicle machine, VehicleGoneReason reason)
    {
        if (_vehicles.Riding == machine)
        {
            // The rider is put off before the ride memory is forgotten, for any reason the machine
            // went.
            _vehicles.Eject(_player, announce: false);
            _online?.ForgetRide();
        }
        // Only a machine put away leaves in smoke. Other reasons remove it without effects.
        if (reason != VehicleGoneReason.PutAway)
        {
            return;
        }
        _entities.SpawnSummonBurst(machine.Position, WorldScale.ToVoxels(1.6f));
        Sfx.PlayVariedAt(machine.Machine.StopSound, machine.Position, 0.6f, 0.05f);
    }

    /// <summary>One answer from the server to a vehicle ask: a granted mount boards the machine, a dismount or an eject puts the keeper off, and the server's line is told.</summary>
    private void TakeVehicleAnswer(VehicleAnswer answer)
    {
        switch (answer.Kind)
        {
            // The board happens only when the machine is known, nothing is ridden, and Mount
            // succeeds. Otherwise the case does nothing and only the server's line is told.
            case VehicleAnswerKind.Mounted
                when _vehicles.FindNet(answer.NetId) is { } machine
                    && _vehicles.Riding is null
                    && _vehicles.Mount(_player, machine, _world):
                _online?.ForgetRide();
                Sfx.PlayVariedAt(machine.Machine.StartSound, machine.Position, 1f, 0.03f);
                // The boat's camera holds the heading the board found, a short blend
                // carrying the view back.
                if (machine.Kind == VehicleKind.Boat)
                {
                    _facingYaw = machine.Facing;
                    _freeLookReturning = true;
                }
                break;
            // Both kinds put a rider off. Only a dismount plays the stop sound; an eject is
            // silent.
            case VehicleAnswerKind.Dismounted:
            case VehicleAnswerKind.Ejected:
                if (_vehicles.Riding is not { } aboard) break;
                _vehicles.Eject(_player, announce: false);
                _online?.ForgetRide();
                if (answer.Kind == VehicleAnswerKind.Dismounted)
                {
                    Sfx.PlayVariedAt(aboard.Machine.StopSound, aboard.Position, GravesLookAside, 0.03f);
                }
                break;
        }
        // The line is told for every answer kind, including one that did nothing.
        if (answer.Line.Length > 0)
        {
            Told(answer.Line);
        }
    }

    /// <summary>The interact key online: ask to get off the machine while riding one (only on the ground), or ask to mount the one within reach.</summary>
    private bool OnlineVehicleInteract()
    {
        if (_online is not { } session)
        {
            return false;
        }
        if (_vehicles.Riding is { } aboard)
        {
            // A rider in the air is told to land and no ask is sent. True is still returned, so
            // the key is used up.
            if (!_player.OnGround)
            {
                Told("LAND FIRST");
                return true;
            }
            AskTheServer(session, VehicleAsk.Dismount, 0);
            return true;
        }
        Vehicle? machine = _vehicles.Reachable(_player.Position);
        // A machine with no net Id (zero or less) cannot be asked for. False lets the key fall to
        // its other uses.
        if (machine is not { NetId: > 0 })
        {
            return false;
        }
        AskTheServer(session, VehicleAsk.Mount, machine.NetId);
        return true;
    }

    /// <summary>
    /// One ask to the server: a repeat is sent only once <see cref="VehicleAskGap"/>
    /// has run out, so a key held down asks once.
    /// </summary>
    private void AskTheServer(OnlineSession session, VehicleAsk kind, int netId)
    {
        // One timer is shared by every ask kind, so a summon soon after a mount ask is dropped
        // too.
        if (session.ClockNow - _vehicleAskedAt < VehicleAskGap)
        {
            return;
        }
        _vehicleAskedAt = session.ClockNow;
        session.AskVehicle(kind, netId);
    }

    /// <summary>
    /// The summon key online: ask the server for the mount in the mount slot, or say
    /// there is none.
    /// </summary>
    private void OnlineSummonMount()
    {
        if (_online is not { } session)
        {
            return;
        }
        ItemDefinition? mount = _player.Equipment.Get(EquipSlot.Mount);
        if (mount is null || mount.Vehicle.Length == 0)
        {
            Told("NOTHING IN THE MOUNT SLOT");
            return;
        }
        AskTheServer(session, VehicleAsk.Summon, 0);
    }

    /// <summary>The ride keys noted each frame, to go out with the input stream.</summary>
    private void NoteRideKeys(bool ahead, bool astern, bool freeLook)
    {
        _rideAhead = ahead;
        _rideAstern = astern;
        _rideFreeLook = freeLook;
    }

    /// <summary>The input flags of the ride's own keys, while the keeper is on one.</summary>
    private InputFlags RideFlags()
    {
        // Keys noted while not riding give no flags, so stale ride keys never go out on foot.
        if (_vehicles.Riding is null)
        {
            return InputFlags.None;
        }
        InputFlags flags = InputFlags.None;
        if (_rideAhead)
        {
            flags |= InputFlags.Ahead;
        }
        if (_rideAstern)
        {
            flags |= InputFlags.Astern;
        }
        if (_rideFreeLook)
        {
            flags |= InputFlags.FreeLook;
        }
        return flags;
    }

    /// <summary>Every visible remote player riding a machine is seated at its perch, leaning and pitching with it in the ride pose of its kind.</summary>
    private void SeatRemoteRiders()
    {
        foreach (RemotePlayer remote in _remotes.All)
        {
            // A remote player riding nothing (vehicle 0) or not visible keeps its own state.
            if (remote.RidingVehicle == 0 || !remote.Visible)
            {
                continue;
            }
            // A rider whose machine this game does not know is left where the remote state put it.
            if (_vehicles.FindNet(remote.RidingVehicle) is not { } aboard)
            {
                continue;
            }
            Vector3 heart = VehicleKeeper.PerchOf(aboard, VehicleKeeper.DefaultRiderScale);
            var state = remote.State;
            state.Position = heart;
            state.Lean = aboard.Bank;
            state.RidePitch = aboard.Pitch;
            state.Ride = VehicleBodies.RidePoseFor(aboard.Kind);
            // The state is copied out, so only this write back makes the seat, lean and pose
            // stick.
            remote.State = state;
        }
    }
}
