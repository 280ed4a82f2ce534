using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// A person in the world: player-sized, solid, walking on the blocks.
/// </summary>
public sealed class Villager
{
    public static readonly float Height = Belnozo.Core.Player.Height, Width = Belnozo.Core.Player.Width;
    /// <summary>
    /// Gravity and the fall cap are in voxels; -30 and -60 are scaled by WorldScale.
    /// </summary>
    static readonly float Gravity = WorldScale.ToVoxels(-30);
    static readonly float TerminalVelocity = WorldScale.ToVoxels(-60);

    readonly VoxelBody _body;

    public string TypeId { get; }
    public NpcTypeBlueprint Type { get; }
    public string Name { get; }

    /// <summary>The name used for trading; <see cref="Name"/> unless one is given.</summary>
    public string CounterName { get; }
    public bool Trades => Type?.Merchant.Trades ?? false;

    /// <summary>His name, and what he does when the type says so ("Ivo, trader").</summary>
    public string Title => Type?.Display is { Length: > 0 } d ? Name + ", " + d : Name;
    public string Village { get; }
    public (int X, int Z) Site { get; }
    public string AvatarKey { get; }
    public bool Designed => AvatarKey.Length > 0;
    public Gender Gender { get; set; }

    /// <summary>Feet, centred on the column.</summary>
    public Vector3 Feet => _body.Position;

    public float Facing { get; private set; }
    public float WalkPhase { get; private set; }
    public float WalkIntensity { get; private set; }
    public float Lean => 0;

    /// <summary>How he is held; only while standing does he fall and turn in <see cref="Update"/>.</summary>
    public Repose Repose { get; set; }

    /// <summary>The seat he is on, when there is one.</summary>
    public Vector3? Seat { get; set; }

    /// <summary>Where he is gathering with others, which a bystander turns to face.</summary>
    public Vector3? Gather { get; set; }

    /// <summary>The group a bystander is with, when there is one — see <see cref="Belnozo.Entities.Bystanders"/>.</summary>
    public Bystanders.Group Chat { get; set; }

    /// <summary>How far a hand gesture has gone; 0 while there is none.</summary>
    public float Gesture { get; set; }

    /// <summary>Whom he is talking with, which a bystander turns to face before <see cref="Gather"/>.</summary>
    public Vector3? TalkingWith { get; set; }

    /// <summary>How far his arm has come on his current swing; 0 while he is not swinging.</summary>
    public float SwingProgress { get; set; }

    /// <summary>Which way the current swing comes down. Only read while <see cref="SwingProgress"/> is above 0.</summary>
    public Belnozo.Core.SwingStyle SwingStyle { get; set; }

    /// <summary>Turn toward a point, unless it is right above or below him.</summary>
    public void Face(Vector3 point)
    {
        var towards = point - _body.Position;
        if (towards.X * towards.X + towards.Z * towards.Z > 1e-2f)
            Facing = MathF.Atan2(towards.Z, towards.X);
    }

    /// <summary>True from a step until he halts or is placed.</summary>
    public bool Walking { get; private set; }

    /// <summary>True for townsfolk.</summary>
    public bool Bystander => TypeId == "townsfolk";

    /// <summary>Whether his type lets him open doors; true when he has no type.</summary>
    public bool OpensDoors => Type?.CanOpenDoors ?? true;

    public Equipment Equipment { get; } = new Equipment();

    public Villager(NpcTypeBlueprint type, string typeId, string name, string village, (int X, int Z) site,
        Vector3 feet, float facing, string avatarKey = "", Gender gender = Gender.Male, string counterName = null)
    {
        Type = type;
        TypeId = typeId;
        Name = name;
        CounterName = counterName ?? name;
        Village = village;
        Site = site;
        Facing = facing;
        AvatarKey = avatarKey;
        Gender = gender;
        // The third argument is scaled like the other world distances, 1.05 before scaling.
        _body = new VoxelBody(Width, Height, WorldScale.ToVoxels(1.05f)) { Position = feet };
    }

    /// <summary>Put them down exactly, at rest.</summary>
    public void Place(Vector3 feet, float facing)
    {
        _body.Position = feet;
        _body.Velocity = Vector3.Zero;
        Facing = facing;
        Walking = false;
    }

    /// <summary>
    /// Walk toward the point: on the ground, against the blocks, hopping when a wall stops him
    /// and the point lies more than half a block above his feet. Returns the distance walked.
    /// </summary>
    public float WalkToward(IVoxelSource world, Vector3 point, float speed, float dt)
    {
        Walking = true;
        Repose = Repose.Standing;
        var before = _body.Position;
        var ahead = point - before;
        ahead.Y = 0;
        var distance = ahead.Length();
        var velocity = _body.Velocity;
        if (distance > 0.05f)
        {
            // Capped so one step may not carry them past the point.
            var toward = ahead / distance;
            // At walk speed 4 and dt 0.05, a point 0.1 away is reached at 2 per second rather than
            // 4, so it is not overshot.
            var walk = MathF.Min(speed, distance / MathF.Max(dt, 1e-4f));
            velocity.X = toward.X * walk;
            velocity.Z = toward.Z * walk;
            Facing = MathF.Atan2(toward.Z, toward.X);
        }
        else { velocity.X = 0; velocity.Z = 0; }
        // The fall is capped at terminal velocity; Max is used because both values are negative.
        velocity.Y = MathF.Max(velocity.Y + Gravity * dt, TerminalVelocity);
        _body.Velocity = velocity;
        _body.Move(world, _body.Velocity * dt);
        // Hops only after the move, and only when blocked sideways on the ground with the target
        // more than half a block higher; a wall at his own level stops him without a hop.
        if (_body.WalledHorizontally && _body.OnGround && point.Y > _body.Position.Y + 0.5f)
            _body.Velocity = _body.Velocity with { Y = Mob.HopSpeed };

        // The distance actually walked is what the stride wheel turns by, so a man held up
        // against a wall stops stepping instead of running on the spot.
        var travelled = _body.Position - before;
        travelled.Y = 0;
        var carried = travelled.Length();
        // A full stride cycle covers 1.7 scaled units: walking 0.85 turns the phase by half a
        // turn.
        WalkPhase = (WalkPhase + carried * MathF.Tau / WorldScale.ToVoxels(1.7f)) % MathF.Tau;
        // Pace is the fraction of the asked speed actually made. Walking 2 out of an asked 4 gives
        // 0.5; being blocked gives 0.
        var pace = Math.Clamp(carried / MathF.Max(dt, 1e-4f) / MathF.Max(speed, 0.01f), 0, 1);
        // Eases toward pace with a rate of 10 per second, so that at 60 frames per second each
        // frame closes about 15% of the gap.
        WalkIntensity += (pace - WalkIntensity) * (1 - MathF.Exp(-10 * dt));
        return carried;
    }

    /// <summary>Stop walking and drop the horizontal speed.</summary>
    public void Halt()
    {
        Walking = false;
        _body.Velocity = _body.Velocity with { X = 0, Z = 0 };
    }

    public void Update(float dt, IVoxelSource world, Vector3 playerPosition)
    {
        // Time since his last swing.
        WeaponIdleSeconds = SwingProgress > 0 ? 0 : WeaponIdleSeconds + dt;
        // With no step this frame, the intensity decays toward zero at the same rate WalkToward
        // eases it.
        if (!Walking) WalkIntensity *= MathF.Exp(-10 * dt);
        // A walker has already fallen in WalkToward this frame; seated or otherwise held men do
        // not fall at all.
        if (Repose != Repose.Standing || Walking) return;
        // Nothing to stand on until the block at his feet is loaded.
        if (!world.IsLoaded((int)MathF.Floor(_body.Position.X), (int)MathF.Floor(_body.Position.Y), (int)MathF.Floor(_body.Position.Z))) return;
        var fall = _body.Velocity;
        fall.Y = MathF.Max(fall.Y + Gravity * dt, TerminalVelocity);
        // Horizontal speed is dropped, so a man who stops walking without Halt does not slide.
        fall.X = 0;
        fall.Z = 0;
        _body.Velocity = fall;
        _body.Move(world, _body.Velocity * dt);

        // Standing still, townsfolk and hall guards face whom they talk with, else where they
        // gather; anyone else faces the player within twelve blocks.
        if (Bystander || TypeId == "hall_guard")
        {
            // A partner comes before the gathering point. With neither, the facing is left as it
            // is.
            if ((TalkingWith ?? Gather) is { } faceTowards)
            {
                var towards = faceTowards - _body.Position;
                if (towards.X * towards.X + towards.Z * towards.Z > 1e-2f)
                    Facing = MathF.Atan2(towards.Z, towards.X);
            }
        }
        else
        {
            var toward = playerPosition - _body.Position;
            toward.Y = 0;
            var distanceSquared = toward.LengthSquared();
            if (distanceSquared > 1e-2f && distanceSquared < 12f * 12f)
                Facing = MathF.Atan2(toward.Z, toward.X);
        }
    }

    /// <summary>Eyes, for whoever is trying to tell whether this man is looking at them.</summary>
    public Vector3 Eye => _body.Position + new Vector3(0, Height * 0.78f, 0);

    /// <summary>Whether this man's bounds lie on a ray from where the player is looking.</summary>
    public bool Sighted(Vector3 eye, Vector3 forward, float reach, out float distance)
    {
        distance = 0;
        // The box is widened by 0.35 on each side so that a ray just past his edge still picks
        // him.
        float half = Width * 0.5f + 0.35f;
        // Sampled every quarter block, so the first hit found is at most 0.25 beyond the true
        // entry; reach below 0 never hits.
        for (float along = 0; along <= reach; along += 0.25f)
        {
            var p = eye + forward * along;
            if (p.X < _body.Position.X - half || p.X > _body.Position.X + half) continue;
            if (p.Z < _body.Position.Z - half || p.Z > _body.Position.Z + half) continue;
            if (p.Y < _body.Position.Y || p.Y > _body.Position.Y + Height) continue;
            distance = along;
            return true;
        }
        return false;
    }

    public string Prompt => Trades ? "TALK  E     TRADE  T" : "TALK  E";

    // Seconds since his last swing; reset by Update while he is swinging.
    public float WeaponIdleSeconds { get; private set; }
}
