using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// The machines the world holds and the one the player is in. Owns the list of
/// vehicles present, places new ones, picks the one within reach for E, steers it
/// while it is ridden, and settles the player on the seat and back off it.
///
/// <see cref="Announce"/> forwards the can't-start and landing banners to the HUD,
/// and <see cref="Splashed"/> carries a boat's splash to whoever draws it.
/// </summary>
public sealed class VehicleKeeper
{
    public const float SteepestGrade = 0.5f;
    public const float CrawlSpeed = 0.34f;
    public const float WheelsGraceSeconds = 0.3f;

    /// <summary>How near the player has to stand to get onto a machine.</summary>
    public static readonly float MountRange = WorldScale.ToVoxels(3.5f);

    private readonly VehicleDatabase machines;
    private readonly VehicleFleet _fleet;
    private List<Vehicle> _vehicles => _fleet.Vehicles;
    private float _airTime;
    private float _airborne;
    private float _lastDt;
    private float _creakIn = 3f;

    /// <summary>
    /// Every vehicle in the fleet, local and remote alike. Read-only view over the
    /// backing list.
    /// </summary>
    public IReadOnlyList<Vehicle> All => _vehicles;

    public VehicleKeeper(VehicleDatabase machines) : this(machines, new VehicleFleet()) { }

    public VehicleKeeper(VehicleDatabase machines, VehicleFleet fleet)
    {
        this.machines = machines;
        _fleet = fleet;
    }

    /// <summary>The signed-in pilot's id; 0 until it is set.</summary>
    public long PilotId { get; set; }

    /// <summary>Tyre radius in voxels.</summary>
    public static float WheelRadiusVoxels => WorldScale.ToVoxels(0.42f);

    /// <summary>How much the slope under a ground machine holds it back: 1 is not at all.</summary>
    public float ClimbDrag { get; set; } = 1f;

    /// <summary>The HUD's line for one of these — the head's writer stays there.</summary>
    public event System.Action<string>? Announce;

    /// <summary>A boat came down on the water: where, and how hard.</summary>
    public event System.Action<Vector3, float>? Splashed;

    /// <summary>Free to get onto: not locked, and either nobody's or this pilot's own.</summary>
    public bool MayRide(Vehicle vehicle) =>
        !vehicle.Locked && (vehicle.OwnerId == 0 || vehicle.OwnerId == PilotId);

    /// <summary>A free machine of this kind that is here.</summary>
    public Vehicle? Summoned(VehicleKind kind)
    {
        return _vehicles.FirstOrDefault(v => v.Kind == kind && !v.Locked);
    }

    /// <summary>One of this design that is here.</summary>
    public Vehicle? Summoned(string designId)
    {
        return _vehicles.FirstOrDefault(v => string.Equals(v.Machine.Id, designId,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The one of this design that belongs to this owner.</summary>
    public Vehicle? SummonedBy(long ownerId, string designId)
    {
        return _vehicles.FirstOrDefault(v => v.OwnerId == ownerId && string.Equals(v.Machine.Id, designId,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Take a machine out of the world, silencing it first.
    /// </summary>
    public void Remove(Vehicle vehicle)
    {
        Sfx.StopLoop(vehicle.SoundHandle);
        Sfx.StopLoop(vehicle.SailHandle);
        // Riding is cleared before removal, so it never points at a vehicle that has left the
        // fleet.
        if (Riding == vehicle) Riding = null;
        _vehicles.Remove(vehicle);
    }

    public Vehicle? Riding { get; private set; }

    /// <summary>Put down a machine of this kind, if the database knows one.</summary>
    public Vehicle? Place(VehicleKind kind, Vector3 position, float facing, bool scenery = false)
    {
        var machine = machines.ForKind(kind);
        if (machine == null) return null;
        return Place(machine, position, facing, scenery);
    }

    public Vehicle Place(VehicleBlueprint machine, Vector3 position, float facing, bool scenery = false)
    {
        var vehicle = new Vehicle { Kind = machine.Kind, Machine = machine, Id = _fleet.NextId++,
            Position = position, Facing = facing, Scenery = scenery };
        _vehicles.Add(vehicle);
        return vehicle;
    }

    /// <summary>The pilot's own machine, under the id it was claimed with.</summary>
    public Vehicle PlaceOwned(VehicleBlueprint machine, Vector3 position, float facing, int id,
        long ownerId, string ownerName)
    {
        var vehicle = new Vehicle { Kind = machine.Kind, Machine = machine, Id = id, NetId = id,
            Position = position, Facing = facing, OwnerId = ownerId, OwnerName = ownerName,
            GustPushes = false };
        // NextId is pushed past any claimed id, so ids handed out later never collide with it.
        _fleet.NextId = Math.Max(_fleet.NextId, id + 1);
        _vehicles.Add(vehicle);
        return vehicle;
    }

    /// <summary>One that another pilot has out, as the snapshot shows it: locked unless it
    /// is ours, no gust pressing against it, answerable to the network id they gave it.</summary>
    public Vehicle PlaceRemote(VehicleBlueprint machine, Vector3 position, float facing,
        int netId, bool mine, string ownerName)
    {
        var vehicle = new Vehicle { Kind = machine.Kind, Machine = machine, Id = _fleet.NextId++,
            NetId = netId, Position = position, Facing = facing, Remote = true,
            Locked = !mine, OwnerName = ownerName, GustPushes = false };
        _vehicles.Add(vehicle);
        return vehicle;
    }

    /// <summary>
    /// A net id of 0 means there is none, so it never matches a vehicle.
    /// </summary>
    public Vehicle? FindNet(int netId) => netId != 0
        ? _vehicles.FirstOrDefault(v => v.NetId == netId)
        : null;

    /// <summary>
    /// The id the next one will bear.
    /// </summary>
    public int TakeId() => _fleet.NextId++;

    /// <summary>The nearest one close enough to reach, and still free — for looking at,
    /// and for getting into.</summary>
    public Vehicle? Reachable(Vector3 from)
    {
        Vehicle? found = null;
        // The search starts at the squared mount range, so a machine exactly at MountRange still
        // qualifies. A later machine at an equal distance replaces the earlier one.
        float best = MountRange * MountRange;
        foreach (var vehicle in _vehicles)
        {
            if (vehicle.Ridden || vehicle.Scenery || !MayRide(vehicle)) continue;
            var distance = Vector3.DistanceSquared(vehicle.Position, from);
            if (distance > best) continue;
            found = vehicle;
            best = distance;
        }
        return found;
    }

    public string? Prompt(Vector3 playerPosition)
    {
        if (Riding != null) return null;
        var mount = Reachable(playerPosition);
        return mount == null ? null : "RIDE THE " + mount.Machine.Name.ToUpperInvariant() + "  E";
    }

    /// <summary>
    /// E toggles. While riding anything, it steps off; otherwise it gets onto the
    /// nearest vehicle within reach.
    /// </summary>
    public bool Interact(Player player, bool aground = true, IVoxelSource? world = null) =>
        Riding != null ? Dismount(player, aground, world)
            : Reachable(player.Position) is { } mount && Mount(player, mount, world);

    /// <summary>Stand beside the machine when you step off it.</summary>
    public bool Dismount(Player player, bool aground = true, IVoxelSource? world = null)
    {
        var vehicle = Riding;
        if (vehicle == null) return false;
        // Stepping off while airborne only shows the banner. It still returns true, so the key
        // press counts as handled even though the player stays seated.
        if (!aground)
        {
            Announce?.Invoke("LAND FIRST");
            return true;
        }
        vehicle.Ridden = false;
        vehicle.Throttle = 0;
        vehicle.Airspeed = 0;
        vehicle.Pitch = 0;
        vehicle.Headway = 0;
        Unseat(player);
        // Land the step-off just beside wherever the machine is right now.
        var stepOff = vehicle.Position + new Vector3(
            MathF.Cos(vehicle.Facing + MathF.PI / 2) * WorldScale.ToVoxels(1.6f),
            0, MathF.Sin(vehicle.Facing + MathF.PI / 2) * WorldScale.ToVoxels(1.6f));
        // A boat puts the player on the shore beside it when there is one.
        if (vehicle.Kind == VehicleKind.Boat && world != null)
        {
            var (bowX, sternX, halfBeam) = Reach(vehicle.Machine);
            // Shore returns null when there is no land beside the boat, and then the step-off
            // falls back to the point beside it.
            stepOff = BoatWater.Shore(world, vehicle.Position, vehicle.Facing,
                    bowX, -sternX, halfBeam, Player.Height)
                ?? stepOff;
        }
        player.TeleportTo(stepOff);
        Sfx.PlayVariedAt(vehicle.Machine.StopSound, vehicle.Position, 0.9f, 0.03f);
        Sfx.StopLoop(vehicle.SoundHandle);
        Sfx.StopLoop(vehicle.SailHandle);
        Riding = null;
        Announce?.Invoke("LEFT THE " + vehicle.Machine.Name.ToUpperInvariant());
        return true;
    }

    /// <summary>Get onto a machine: a boat puts the player at its helm facing its way,
    /// anything else turns to face the way the player does.</summary>
    public bool Mount(Player player, Vehicle mount, IVoxelSource? world = null)
    {
        // Mounting fails if the player already rides something or the machine is already taken.
        // Callers get false and nothing changes.
        if (Riding != null || mount.Ridden) return false;
        mount.Ridden = true;
        Riding = mount;
        _airTime = 0f;
        if (mount.Kind == VehicleKind.Boat)
        {
            player.TeleportTo(mount.Position);
            player.Facing = mount.Facing;
            player.FacingFollow = 0;
            // If the boat is stranded off the water, tell the player immediately.
            if (world != null && !BoatWater.AfloatUnder(world, mount.Position, Player.Width * 0.5f))
                Announce?.Invoke("AGROUND - A BOAT ONLY SAILS ON WATER");
        }
        else
        {
            mount.Facing = player.Facing;
        }
        Sfx.PlayVariedAt(mount.Machine.StartSound, mount.Position, 1f, 0.03f);
        Announce?.Invoke("RIDING THE " + mount.Machine.Name.ToUpperInvariant());
        return true;
    }

    /// <summary>
    /// Seat the player into a vehicle that already exists in the fleet, as distinct
    /// from Interact/Mount which claim it: points Riding at it and puts the player on it.
    /// </summary>
    public void Seat(Player player, Vehicle vehicle)
    {
        // Seating into a different machine first ejects the player from the current one, silently,
        // so only one vehicle is ever marked as ridden by this keeper.
        if (Riding != null && Riding != vehicle) Eject(player, announce: false);
        vehicle.Ridden = true;
        Riding = vehicle;
        player.TeleportTo(vehicle.Position);
        player.Facing = vehicle.Facing;
        player.FacingFollow = 0;
        player.Riding = true;
        player.RideFloats = vehicle.Kind == VehicleKind.Boat;
    }

    /// <summary>Move a boat's wake along by what it covered this frame.</summary>
    public void Carry(Vehicle boat, float dt, float movedVoxels)
    {
        _lastDt = dt;
        boat.Churn(dt, movedVoxels);
    }

    public static void Knock(Vehicle boat, float lost) => Bump(boat, lost);

    public void Slam(Vehicle boat, float hard) => Splash(boat, hard);

    private static void Unseat(Player player)
    {
        player.RideSpeed = 1f;
        player.RideClimb = 0f;
        player.RideLift = null;
        player.RideCourse = null;
        player.RideFloats = false;
        player.FacingFollow = 18f;
        player.Riding = false;
    }

    /// <summary>How far the hull reaches ahead of and behind its centre, and its half
    /// beam, in voxels.</summary>
    public static (float, float, float) Reach(VehicleBlueprint machine)
    {
        var hull = BoatHull.Of(machine);
        int span = VehicleBodies.Span(machine).Item1;
        const float blockScale = 0.25f;
        // Bow and stern are measured from the middle of the block span, then scaled by a quarter
        // block each. With a span of 8 and BowX 7, the bow reaches (7 + 1 - 4) * 0.25 = 1 voxel
        // ahead; span / 2 is integer division, so an odd span drops the half.
        return ((hull.BowX + 1 - span / 2) * blockScale, (hull.SternX - span / 2) * blockScale,
            hull.HalfBeam * blockScale);
    }

    /// <summary>
    /// Thrown off a moving machine: put the player back on their feet and silence
    /// the engine.
    /// </summary>
    public void Eject(Player player, bool announce = true)
    {
        var vehicle = Riding;
        if (vehicle == null) return;
        vehicle.Ridden = false;
        vehicle.Throttle = 0;
        vehicle.Airspeed = 0;
        vehicle.Pitch = 0;
        vehicle.Headway = 0;
        Unseat(player);
        Sfx.StopLoop(vehicle.SoundHandle);
        Sfx.StopLoop(vehicle.SailHandle);
        Riding = null;
        if (announce) Announce?.Invoke("THROWN FROM THE " + vehicle.Machine.Name.ToUpperInvariant());
    }

    /// <summary>
    /// Drive the machine the player sits in: it follows the player's position and
    /// heading. Called each frame; does nothing while not riding.
    /// <paramref name="wheelRadiusVoxels"/> is the wheels' radius, for carts spinning
    /// them as they roll.
    /// </summary>
    public void Update(float dt, Player player, float wheelRadiusVoxels)
    {
        _lastDt = dt;
        var vehicle = Riding;
        if (vehicle == null) return;

        var before = vehicle.Position;
        vehicle.Position = player.Position;
        vehicle.Facing = player.Facing;
        if (vehicle.Kind is not (VehicleKind.Plane or VehicleKind.Balloon)) vehicle.Pitch = 0;
        var moved = Vector3.Distance(new Vector3(before.X, 0, before.Z),
            new Vector3(vehicle.Position.X, 0, vehicle.Position.Z));
        if (vehicle.Kind == VehicleKind.Boat)
        {
            // Held back by something in the way: the headway falls to what the boat
            // actually made, and a hard enough stop knocks.
            if (dt > 0 && vehicle.Afloat && MathF.Abs(vehicle.Headway) > 1.5f)
            {
                var forward = new Vector2(MathF.Cos(vehicle.Facing), MathF.Sin(vehicle.Facing));
                // The halving sits alongside the division by dt, so "made" is half the forward
                // ground speed. Headway is only cut when even that falls below half the headway,
                // which leaves ordinary drift alone.
                var made = Vector2.Dot(new Vector2(vehicle.Position.X - before.X,
                    vehicle.Position.Z - before.Z), forward) / dt * 0.5f;
                // Only a hard hold-up counts: the achieved speed has to be under half of the
                // headway.
                if (MathF.Abs(made) < MathF.Abs(vehicle.Headway) * 0.5f)
                {
                    var lost = MathF.Abs(vehicle.Headway) - MathF.Abs(made);
                    // If the boat was pushed backwards against its headway, the headway drops to
                    // zero rather than reversing.
                    vehicle.Headway = MathF.Sign(vehicle.Headway) == MathF.Sign(made) ? made : 0;
                    // The knock only sounds once more than 2.5 of headway was lost in one frame.
                    // Smaller catches cut the speed silently.
                    if (lost > 2.5f) Bump(vehicle, lost);
                }
            }
            vehicle.Churn(dt, moved);
        }
        else if (vehicle.Kind == VehicleKind.Plane)
        {
            vehicle.Throttle = Math.Clamp(vehicle.Airspeed / 38f, 0, 1);
        }
        else
        {
            var fullSpeed = MathF.Max(0.001f, Player.WalkSpeedVoxels * vehicle.Machine.SpeedMultiplier);
            var share = dt > 0 ? moved / dt / fullSpeed : 0;
            vehicle.Throttle += (Math.Clamp(share, 0, 1) - vehicle.Throttle) * MathF.Min(1, dt * 3.5f);
        }
        vehicle.Advance(dt, moved, wheelRadiusVoxels);
    }

    /// <summary>1 on level or falling ground, down to <see cref="CrawlSpeed"/> as the
    /// rise ahead reaches <see cref="SteepestGrade"/>.</summary>
    public static float ClimbDragFor(bool mountainous, float rise, float run)
    {
        // Level ground, downhill and a zero or negative run all give no drag, so the division
        // below never sees a zero run.
        if (!mountainous || rise <= 0 || run <= 0) return 1f;
        var grade = rise / run;
        // The drag falls linearly with the grade and bottoms out at 0.34 once the grade reaches
        // 0.5. For example, a rise of 1.5 over a run of 6 is a grade of 0.25, giving 1 - 0.5 *
        // 0.66 = 0.67.
        return Math.Clamp(1 - MathF.Min(1, grade / SteepestGrade) * 0.66f, CrawlSpeed, 1f);
    }

    /// <summary>The climb drag for a ground machine in mountain country, read off the
    /// terrain a few blocks ahead.</summary>
    public static float MountainDragFor(Player player, Vehicle? riding, VoxelWorld world)
    {
        if (riding == null || riding.Machine.Flies) return 1f;
        var position = player.Position;
        int x = (int)position.X;
        int z = (int)position.Z;
        var biome = world.Generator.NaturalBiome(x, z);
        if (biome is not (Biome.Mountains or Biome.MegaMountains)) return 1f;
        int aheadX = (int)(position.X + MathF.Cos(player.Facing) * 6f);
        int aheadZ = (int)(position.Z + MathF.Sin(player.Facing) * 6f);
        // The grade is read between the player's column and the column six blocks along the
        // facing, which matches the run of 6 passed in.
        float rise = world.Generator.GetHeight(aheadX, aheadZ) - world.Generator.GetHeight(x, z);
        return ClimbDragFor(true, rise, 6f);
    }

    /// <summary>Where the rider sits on the machine, in the world.</summary>
    public static Vector3 PerchOf(Vehicle riding, float riderScale)
    {
        var perch = VehicleRig.WorldPointOf(riding.Machine,
            new Vector3((float)riding.Machine.SeatX, (float)riding.Machine.SeatY, (float)riding.Machine.SeatZ),
            riding.DrawnPosition, riding.Facing, riding.Pitch, riding.Bank);
        if (VehicleBodies.RidePoseFor(riding.Kind) == RidePose.Seated)
            perch.Y -= ModelLibrary.HipLeft.Y * riderScale + WorldScale.ToVoxels(0.07f);
        return perch;
    }

    public static float DefaultRiderScale => Player.Height / ModelLibrary.PlayerUnits;

    /// <summary>Pose the player's body for the machine they ride, or clear it.</summary>
    public static void SeatBody(Player player, Vehicle? riding, float riderScale)
    {
        player.Ride = riding == null ? RidePose.None : VehicleBodies.RidePoseFor(riding.Kind);
        player.RidePerch = riding != null ? PerchOf(riding, riderScale) : null;
        player.RideBank = riding != null ? riding.Bank : 0f;
        player.RidePitch = riding != null ? riding.Pitch : 0f;
    }

    /// <summary>Hand the ridden machine's speed and climb to the player; a plane flies
    /// on its own model and lifts off once fast enough or off its wheels.</summary>
    public void Steer(float dt, Player player, bool throttle, bool brake, float lookPitch, bool holding = true)
    {
        var vehicle = Riding;
        if (vehicle == null) return;
        if (vehicle.Kind == VehicleKind.Boat) return;
        var machine = vehicle.Machine;
        if (vehicle.Kind != VehicleKind.Plane)
        {
            player.RideSpeed = machine.SpeedMultiplier * (machine.Flies ? 1f : ClimbDrag);
            player.RideClimb = machine.Flies ? WorldScale.ToVoxels(machine.ClimbMetres) : 0f;
            player.RideLift = null;
            player.Riding = true;
            return;
        }
        _airTime = player.OnGround ? 0f : _airTime + dt;
        // Right after leaving the ground the plane still counts as on its wheels for
        // WheelsGraceSeconds, unless it is already at 15 airspeed. This keeps small bumps from
        // starting flight.
        var onWheels = player.OnGround || _airTime < WheelsGraceSeconds && vehicle.Airspeed < 15f;
        vehicle.Fly(dt, throttle, brake, onWheels, lookPitch, holding);
        player.RideSpeed = MathF.Max(0.05f,
            WorldScale.ToVoxels(vehicle.GroundSpeedMetres) / Player.WalkSpeedVoxels);
        // Lift is handed over as soon as the airspeed reaches 15, even while the wheels still
        // touch.
        var flying = !onWheels || vehicle.Airspeed >= 15f;
        player.RideClimb = 0f;
        player.RideLift = flying ? WorldScale.ToVoxels(vehicle.ClimbRateMetres) : null;
        player.Riding = true;
    }

    /// <summary>Sail the ridden boat: afloat or aground under the player, the hull
    /// stopping on what it strikes, and a splash on coming back down.</summary>
    public void SteerBoat(float dt, Player player, IVoxelSource world, bool ahead, bool astern, bool press)
    {
        var boat = Riding;
        if (boat == null || boat.Kind != VehicleKind.Boat) return;
        var wasAground = boat.Aground;
        boat.Afloat = player.OnGround && BoatWater.AfloatUnder(world, player.Position, Player.Width * 0.5f);
        boat.Aground = player.OnGround && !boat.Afloat;
        if (boat.Aground && !wasAground)
            Announce?.Invoke("AGROUND - A BOAT ONLY SAILS ON WATER");
        var hullSpeed = Player.WalkSpeedVoxels * boat.Machine.SpeedMultiplier * 0.5f;
        boat.Sail(dt, ahead, astern, press, hullSpeed);
        if (boat.Afloat && boat.Headway != 0 && HullStrikes(boat, world, dt))
        {
            var lost = MathF.Abs(boat.Headway);
            boat.Headway = 0;
            boat.Throttle = 0;
            if (lost > 2.5f) Bump(boat, lost);
        }
        player.RideSpeed = 1f;
        player.RideClimb = 0f;
        player.RideLift = null;
        player.RideCourse = WorldScale.ToVoxels(boat.Headway);
        player.RideFloats = true;
        // Aground, the player's facing no longer follows the hull.
        player.FacingFollow = boat.Afloat ? 2.4f : 0f;
        player.Riding = true;
        // The airtime keeps building for as long as the player is off the ground, and it is reset
        // only on landing.
        if (!player.OnGround)
        {
            _airborne += dt;
            return;
        }
        // A splash only happens after more than WheelsGraceSeconds of airtime, and only when the
        // boat comes down afloat. Its strength is the airtime clamped to the range 0.3 to 1.5
        // seconds.
        if (_airborne > WheelsGraceSeconds && boat.Afloat)
            Splash(boat, Math.Clamp(_airborne, WheelsGraceSeconds, 1.5f));
        _airborne = 0f;
    }

    /// <summary>Would the hull run into something solid this frame: the stem, and
    /// either side of it a little way back.</summary>
    public static bool HullStrikes(Vehicle boat, IVoxelSource world, float dt)
    {
        var (bowX, sternX, halfBeam) = Reach(boat.Machine);
        // The probe looks ahead by one frame's travel plus 0.1 voxel of margin, so a slow boat
        // still detects a wall it is touching.
        var travel = WorldScale.ToVoxels(MathF.Abs(boat.Headway)) * dt + 0.1f;
        var probe = boat.Headway >= 0 ? bowX + travel : sternX - travel;
        var forward = new Vector3(MathF.Cos(boat.Facing), 0, MathF.Sin(boat.Facing));
        var side = new Vector3(-forward.Z, 0, forward.X);
        // The two side probes sit half a beam back from the stem toward the hull, whichever way it
        // is moving, and 0.6 of the half beam out to either side.
        var back = boat.Headway >= 0 ? -halfBeam : halfBeam;
        var points = new[]
        {
            boat.Position + forward * probe,
            boat.Position + forward * (probe + back) + side * halfBeam * 0.6f,
            boat.Position + forward * (probe + back) - side * halfBeam * 0.6f,
        };
        foreach (var point in points)
        {
            // The 0.3 lift keeps the probe out of the block the hull floats on, so the water
            // surface or the bed never reads as a strike.
            if (Blocks.IsSolid(world.GetBlock((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y + 0.3f),
                    (int)MathF.Floor(point.Z))))
                return true;
        }
        return false;
    }

    private static void Bump(Vehicle boat, float lost)
    {
        Sfx.PlayVariedAt("boat_bump", boat.Position, Math.Clamp(0.35f + lost / 12f, 0.35f, 1f), 0.08f);
        boat.JoltLanterns(Math.Clamp(lost / 10f, 0.2f, 1f));
    }

    private void Splash(Vehicle boat, float hard)
    {
        Sfx.PlayVariedAt("boat_splash", boat.Position, Math.Clamp(0.4f + hard * 0.4f, 0.4f, 1f), 0.08f);
        boat.JoltLanterns(Math.Clamp(hard * 0.6f, 0.2f, 0.9f));
        Splashed?.Invoke(boat.Position, hard);
    }

    /// <summary>Sails, swell, rocking and lanterns for every boat in the world.</summary>
    public void Animate(float dt, float time, Vector2 wind, IVoxelSource world, bool sailing)
    {
        foreach (var boat in _vehicles)
        {
            if (boat.Kind != VehicleKind.Boat) continue;
            // Any world that is not a VoxelWorld gets full swell.
            boat.SwellShare = world is VoxelWorld voxels ? voxels.SwellShareAt(boat.Position.X, boat.Position.Z) : 1f;
            // A boat nobody is riding has its floating state refreshed here, because SteerBoat
            // only updates the ridden one.
            if (!boat.Ridden)
            {
                boat.Afloat = BoatWater.AfloatUnder(world, boat.Position, Player.Width * 0.5f);
                boat.Aground = !boat.Afloat;
                boat.Churn(dt, 0f);
            }
            // Settle runs only once per boat, the first time it is animated.
            if (!boat.Settled)
            {
                boat.Settle(time, wind);
                boat.Settled = true;
            }
            // Somebody else's boat fills its sail while it makes way; ours while we sail it.
            var filled = boat.Remote && boat != Riding
                ? boat.Ridden && MathF.Abs(boat.Headway) > 0.5f
                : sailing && boat.Ridden;
            boat.Trim(dt, wind, filled);
            boat.Rock(dt, time);
            boat.Swing(dt, time, wind.Length());
            boat.Blow(dt, wind);
        }
    }

    /// <summary>The ridden machine's engine loop; a balloon roars only while climbing.</summary>
    public void Sound(bool ascending = false, bool descending = false)
    {
        var vehicle = Riding;
        if (vehicle == null) return;
        if (vehicle.Kind == VehicleKind.Boat)
        {
            BoatSound(vehicle);
            return;
        }
        var machine = vehicle.Machine;
        var pitch = 1f + vehicle.Throttle * 0.35f;
        var volume = 0.55f + vehicle.Throttle * 0.45f;
        if (vehicle.Kind == VehicleKind.Balloon)
        {
            // Pressing both ascend and descend counts as not descending, so the burner keeps its
            // idle sound.
            if (descending && !ascending)
            {
                Sfx.StopLoop(vehicle.SoundHandle);
                return;
            }
            volume = ascending ? 1f : 0.35f;
            pitch = ascending ? 1.12f : 0.95f;
        }
        Sfx.Loop(vehicle.SoundHandle, machine.LoopSound, vehicle.Position, volume, pitch);
    }

    /// <summary>Engine and sail sounds for the machines other pilots are riding.</summary>
    public void SoundOthers()
    {
        foreach (var other in _vehicles)
        {
            if (!other.Remote || !other.Ridden || other == Riding) continue;
            if (other.Kind == VehicleKind.Boat)
            {
                var at = other.DrawnPosition;
                var way = Math.Clamp(MathF.Abs(other.Headway) / 19f, 0f, 1f);
                if (other.Afloat)
                    Sfx.Loop(other.SoundHandle, other.Machine.LoopSound, at, 0.28f + 0.72f * way, 0.86f + 0.42f * way);
                else
                    Sfx.StopLoop(other.SoundHandle);
                var luff = other.Luffing ? 0.75f
                    : 0.7f * other.Gust + MathF.Max(0f, other.SailFlutter - 0.7f) * 0.25f;
                if (luff > 0.04f)
                    Sfx.Loop(other.SailHandle, "boat_luff", at, Math.Clamp(luff, 0f, 1f), 1f + 0.12f * other.Gust);
                else
                    Sfx.StopLoop(other.SailHandle);
                if (other.GustBegan)
                    Sfx.PlayVariedAt("boat_gust", at, 0.85f, 0.06f);
            }
            else
            {
                var pitch = 1f + other.Throttle * 0.35f;
                var volume = 0.55f + other.Throttle * 0.45f;
                if (other.Kind == VehicleKind.Balloon)
                {
                    volume = other.Burning ? 1f : 0.35f;
                    pitch = other.Burning ? 1.12f : 0.95f;
                }
                Sfx.Loop(other.SoundHandle, other.Machine.LoopSound, other.Position, volume, pitch);
            }
        }
    }

    private void BoatSound(Vehicle boat)
    {
        var at = boat.DrawnPosition;
        // Headway of 19 or more gives full engine volume and pitch.
        var way = Math.Clamp(MathF.Abs(boat.Headway) / 19f, 0f, 1f);
        if (boat.Afloat)
            Sfx.Loop(boat.SoundHandle, boat.Machine.LoopSound, at, 0.28f + 0.72f * way, 0.86f + 0.42f * way);
        else
            Sfx.StopLoop(boat.SoundHandle);
        var luff = boat.Luffing ? 0.75f
            : 0.7f * boat.Gust + MathF.Max(0f, boat.SailFlutter - 0.7f) * 0.25f;
        if (luff > 0.04f)
            Sfx.Loop(boat.SailHandle, "boat_luff", at, Math.Clamp(luff, 0f, 1f), 1f + 0.12f * boat.Gust);
        else
            Sfx.StopLoop(boat.SailHandle);
        if (boat.GustBegan)
            Sfx.PlayVariedAt("boat_gust", at, 0.85f, 0.06f);
        if (boat.LanternCreaked)
            Sfx.PlayVariedAt("lantern_creak", at, 0.16f + 0.32f * boat.CreakStrength, 0.12f);
        if (boat.LanternKnocked)
            Sfx.PlayVariedAt("lantern_knock", at, 0.2f + 0.5f * boat.KnockStrength, 0.1f);
        // Now and then the hull creaks, louder the further it heels.
        _creakIn -= _lastDt;
        if (_creakIn <= 0f)
        {
            _creakIn = 3.5f + Random.Shared.NextSingle() * 6f;
            if (boat.Afloat)
                Sfx.PlayVariedAt("boat_creak", at, 0.28f + 0.5f * MathF.Min(1f, MathF.Abs(boat.Heel) * 5f), 0.1f);
        }
    }

    /// <summary>Silence every machine.</summary>
    public void Hush()
    {
        foreach (var vehicle in _vehicles)
        {
            Sfx.StopLoop(vehicle.SoundHandle);
            Sfx.StopLoop(vehicle.SailHandle);
        }
    }

    /// <summary>Write every placed machine, scenery aside, into the save list.</summary>
    public void CaptureTo(List<SavedVehicle> into)
    {
        // The list is cleared first, so the save holds only the current fleet.
        into.Clear();
        foreach (var vehicle in _vehicles)
        {
            if (vehicle.Scenery) continue;
            into.Add(new SavedVehicle { Id = vehicle.Id, Kind = vehicle.Kind.ToString(), Design = vehicle.Machine.Id,
                X = vehicle.Position.X, Y = vehicle.Position.Y, Z = vehicle.Position.Z, Facing = vehicle.Facing });
        }
    }

    /// <summary>Replace the fleet with a saved one; an unknown kind reads as a car, and a
    /// design this build does not know falls back to the kind's default.</summary>
    public void RestoreFrom(List<SavedVehicle> saved)
    {
        Hush();
        _vehicles.Clear();
        Riding = null;
        // Ids restart at 1 and are then raised past the largest saved id, following the same rule
        // as PlaceOwned.
        _fleet.NextId = 1;
        foreach (var entry in saved)
        {
            if (!Enum.TryParse<VehicleKind>(entry.Kind, true, out var kind))
                kind = VehicleKind.Car;
            // A saved design that can't be resolved falls back to the kind's default. If that is
            // missing too, the entry is dropped.
            var machine = VehicleDatabase.Resolve(entry.Design) ?? machines.ForKind(kind);
            if (machine == null) continue;
            _vehicles.Add(new Vehicle { Kind = kind, Machine = machine, Id = entry.Id,
                Position = new Vector3(entry.X, entry.Y, entry.Z), Facing = entry.Facing });
            _fleet.NextId = Math.Max(_fleet.NextId, entry.Id + 1);
        }
    }
}
