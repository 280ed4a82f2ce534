using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The captain: a body that walks, swims, jumps and falls through the voxel world; a health
/// and a stamina bar; a bag, a bar and a body of gear; levels, attributes and life skills; and
/// the combat state of a swing, a guard, a dodge, an air smash and a shot.
/// </summary>
public sealed partial class Player : ICombatTarget
{
    // ------------------------------------------------------------------ the body

    /// <summary>A person stands 1.8 m tall and 0.6 m across.</summary>
    public static readonly float Height = WorldScale.ToVoxels(1.8f);
    public static readonly float Width = WorldScale.ToVoxels(0.6f);
    public static readonly float Radius = Width * 0.5f;

    /// <summary>The tallest ledge walked up without a jump, scaled like the villagers' 1.05.</summary>
    public static readonly float StepHeight = WorldScale.ToVoxels(1.05f);

    // Walk top speed is 3.1 m/s and sprint top speed is 4.6 m/s.
    static readonly float WalkSpeed = WorldScale.ToVoxels(3.1f);
    static readonly float SprintSpeed = WorldScale.ToVoxels(4.6f);
    public static float WalkSpeedVoxels => WalkSpeed;
    public static float SprintSpeedVoxels => SprintSpeed;

    // A fall of v² / 60 metres from a launch of v m/s: gravity is 30 m/s².
    static readonly float Gravity = WorldScale.ToVoxels(30f);
    static readonly float TerminalVelocity = WorldScale.ToVoxels(60f);
    static readonly float JumpSpeed = WorldScale.ToVoxels(9.2f);
    static readonly float FlySpeed = WorldScale.ToVoxels(20f);

    /// <summary>How quickly the legs take up the speed asked of them, a second.</summary>
    const float GroundAcceleration = 14f;
    const float AirAcceleration = 3f;

    /// <summary>A full stride cycle covers 1.7 m at a walk and stretches to 2.4 m at a run.</summary>
    static readonly float WalkStride = WorldScale.ToVoxels(1.7f);
    static readonly float RunStride = WorldScale.ToVoxels(2.4f);

    /// <summary>Swimming goes at 45% of the legs' pace.</summary>
    public float SwimSpeedScale { get; set; } = 0.45f;

    /// <summary>How much of the body a swimmer at rest has under the water: the chest rides at the surface.</summary>
    const float FloatShare = 2f / 3f;

    /// <summary>Nobody is ever hurt while this is set (the trailers and the Gamemaker's tools).</summary>
    public static bool GodMode { get; set; }

    /// <summary>Told of every blow the rules land on a captain: who, how much, and from whom.</summary>
    public static Action<Player, float, ICombatTarget?>? HurtSeen { get; set; }

    readonly VoxelBody _body = new(Width, Height, StepHeight);

    /// <summary>Feet, centred on the column.</summary>
    public Vector3 Position
    {
        get => _body.Position;
        set => _body.Position = value;
    }

    public Vector3 Velocity
    {
        get => _body.Velocity;
        set => _body.Velocity = value;
    }

    public bool OnGround => _body.OnGround;

    /// <summary>Whether the last move was stopped sideways by a wall.</summary>
    public bool Walled => _body.WalledHorizontally;

    /// <summary>Yaw in radians; the body looks along (cos, 0, sin).</summary>
    public float Facing { get; set; }

    /// <summary>The facing the body is drawn with: it turns after <see cref="Facing"/> rather than snapping.</summary>
    public float VisualFacing { get; private set; }

    /// <summary>The feet the body is drawn at: a step up is eased rather than popped.</summary>
    public Vector3 VisualFeet => Position - new Vector3(0f, EyeLag, 0f);

    /// <summary>How far the drawn body still trails the real one after a step up.</summary>
    public float EyeLag { get; private set; }

    public float WalkPhase { get; private set; }
    public float WalkIntensity { get; private set; }
    public float SprintBlend { get; private set; }
    public float Lean { get; private set; }

    /// <summary>The pace a cutscene walks the captain at, as a share of their own.</summary>
    public float StoryPace { get; set; } = 1f;

    /// <summary>Ground feel set by the footing: how much grip, how much drag, and how far a step reaches.</summary>
    public float GroundGrip { get; set; } = 1f;
    public float GroundDrag { get; set; } = 1f;
    public float StepReach { get; set; } = 1f;

    /// <summary>What the isle's drive adds to the legs, and how sharply a jump is taken off.</summary>
    public float MoveBoost { get; set; } = 1f;
    public float JumpSnap { get; set; } = 1f;

    public bool FlyMode { get; set; }

    /// <summary>Whether nothing shoves the body: burrowed, a charge's super armour, or a rage that takes no knock.</summary>
    public bool Unmovable => Underground || _superArmour || KnockbackImmune;

    /// <summary>How far the steps go to the side of the view, -1 left to 1 right.</summary>
    public float Sidestep { get; private set; }

    /// <summary>Whether a smash's landing carried the body on in a belly-slide.</summary>
    public bool Sliding { get; private set; }

    /// <summary>The animation the whole body plays: a move's clip, a land hunch, a point. The
    /// entity manager turns its clock and fires its events.</summary>
    public AnimationClock Animation { get; } = new();

    /// <summary>Said on each footfall, with the feet and how much of a sprint it was.</summary>
    public event Action<Vector3, float>? Stepped;

    /// <summary>Said on each kick of a swim stroke: which leg, the effort and the sprint.</summary>
    public event Action<bool, float, float>? Kicked;

    // The height a fall began at, while the body is in the air.
    float? _fallFrom;

    // How long the body has been off the ground, and the floor under it since it walked off a
    // ledge (null when it jumped, was put in the air or the ground fell away more than a step):
    // a walk down steps is not a landing.
    float _airSeconds;
    float? _steppedOffAt;

    /// <summary>How far the last landing fell, in metres.</summary>
    public float FallDistance { get; set; }

    /// <summary>
    /// What a fall of so many metres costs, as a share of the health bar: nothing up to two
    /// storeys, all of it by a crevasse's twenty-four metres.
    /// </summary>
    public static float FallCost(float metres) => Math.Clamp((metres - 6f) / 18f, 0f, float.MaxValue);

    /// <summary>Blocks that ring under a footfall: stone and the grid's panels and lines.</summary>
    public static bool RingsUnderfoot(BlockType block) =>
        block is BlockType.Stone or BlockType.Cobble or BlockType.Granite or BlockType.Basalt or BlockType.MossStone
            or BlockType.GridPanel or BlockType.GridLine or BlockType.GridLineHot or BlockType.GridLineDim;

    /// <summary>How hard the legs work at a ground speed, in voxels a second: 0 still, 1 at a walk and over.</summary>
    public static float WalkIntensityAt(float speed) => Math.Clamp(speed / WalkSpeed, 0f, 1f);

    /// <summary>How far from a walk (0) to a run (1) a ground speed is.</summary>
    public static float RunBlendAt(float speed) => Math.Clamp((speed - WalkSpeed) / (SprintSpeed - WalkSpeed), 0f, 1f);

    /// <summary>The length of one full stride cycle at a run blend.</summary>
    public static float StrideLength(float runBlend) => float.Lerp(WalkStride, RunStride, Math.Clamp(runBlend, 0f, 1f));

    /// <summary>Eases a shooter's stance toward drawn (1) or at rest (0).</summary>
    public static float EaseStance(float stance, bool drawn, float dt) =>
        stance + ((drawn ? 1f : 0f) - stance) * (1f - MathF.Exp(-10f * dt));

    /// <summary>Whether keys held against a facing pull the body backward.</summary>
    public static bool BackingUp(Vector3 wish, float facing)
    {
        var flat = new Vector2(wish.X, wish.Z);
        if (flat.LengthSquared() < 1e-6f) return false;
        return Vector2.Dot(Vector2.Normalize(flat), new Vector2(MathF.Cos(facing), MathF.Sin(facing))) < -0.5f;
    }

    /// <summary>The speed the legs carry the body at, this frame, with every bonus and slow on it.</summary>
    public float PaceNow(bool canSprint)
    {
        float speed = canSprint && _sprinting ? SprintSpeed : WalkSpeed;
        speed *= MoveBoost * (1f + GearPace);
        if (Enraged && !Riding) speed *= 1f + RageMoveBonus;
        // A bond slows the legs by its share.
        float slow = StrongestOf(StatusKind.Slowed);
        if (slow > 0f) speed *= 1f - Math.Clamp(slow, 0f, 1f);
        return speed;
    }

    /// <summary>The fastest the legs may ever carry the body: a sprint at the strongest rage.</summary>
    public float FastestOnFoot => SprintSpeed * MoveBoost * (1f + GearPace) * (1f + MathF.Max(RageMoveBonus, CombatTuning.Current.PlayerEnrageMoveSpeedBonus));

    bool _sprinting;

    /// <summary>What the worn gear adds to the legs (or takes off them), as a share.</summary>
    float GearPace => Equipment.Totals[StatKind.MoveSpeedBonus];

    /// <summary>
    /// One frame of the body: the clocks, the legs, a jump, a dodge, the water and the fall,
    /// then the move through the world.
    /// </summary>
    public void Update(IVoxelSource world, float dt, Vector3 wish, bool jump = false, bool sprintHeld = false,
        bool dodge = false, float? viewYaw = null)
    {
        // A swing overdrawn at the frame's start holds the breath through the frame it ends in.
        _breathHeld = _swingOverdrawn;
        // A dodge that runs out this frame still carries the body through it: the burst hands its speed back.
        bool dodged = _dodging;
        TickTimers(dt);
        // A piece held up off the bar is put away once it is worn or leaves its cell.
        if (HeldArmourPreview is { } shown && !ReferenceEquals(Hotbar.Selected, shown)) HeldArmourPreview = null;
        if (dt <= 0f) return;

        // Nothing to stand on until the block at the feet is loaded.
        if (!world.IsLoaded((int)MathF.Floor(Position.X), (int)MathF.Floor(Position.Y), (int)MathF.Floor(Position.Z)))
            return;

        EyeLag = MathF.Max(0f, EyeLag - EyeLag * MathF.Min(1f, 12f * dt) - 0.001f);
        VisualFacing = Facing;

        if (FlyMode)
        {
            _body.Velocity = wish * FlySpeed + (jump ? new Vector3(0f, FlySpeed, 0f) : Vector3.Zero);
            _body.Move(world, _body.Velocity * dt);
            _fallFrom = null;
            return;
        }

        if (!IsAlive || Sliding)
        {
            wish = Vector3.Zero;
            jump = false;
            dodge = false;
        }

        ReadWater(world);

        var flat = new Vector3(wish.X, 0f, wish.Z);
        if (flat.LengthSquared() > 1f) flat = Vector3.Normalize(flat);
        // A stunned, dazed-down or smashing body does not steer.
        // A whirlwind cast at a tier that walks lets the keys steer the spin, at the tier's share of the pace.
        bool spinWalk = Animation.Clip is { Move: MoveKind.Whirlwind } && SpinMoveShare > 0f;
        bool steers = StunnedFor <= 0f && _smash == SmashPhase.None && !_dodging && (!Animation.HoldsBody || spinWalk);
        bool jumped = false;
        if (!steers) flat = Vector3.Zero;
        bool moving = flat.LengthSquared() > 1e-4f;
        // A step starts the drawn weapon's idle count again.
        if (moving) WeaponIdleSeconds = 0f;
        bool canSprint = sprintHeld && moving && !IsAiming && !Blocking && !IsEating && !BackingUp(flat, Facing);
        _sprinting = canSprint && Stamina > 0f;

        float speed = PaceNow(canSprint);
        // Afloat the body goes as far a stroke whatever the cadence, so Shift's quicker stroke carries it faster.
        if (IsSwimming || SwimsFlat) speed = PaceNow(false) * SwimSpeedScale * SwimStroke.StrokesPerSecond(1f, SwimSprint) / SwimStroke.StrokesSwim;
        else speed *= Entities.SwimStroke.WadePace(WaterDepth, SwimSpeedScale);
        speed *= StoryPace;
        if (spinWalk) speed *= SpinMoveShare;
        if (IsAiming || Blocking) speed *= 0.5f;

        // In deep water the dodge key dives (below), it does not hop.
        if (dodge && !IsSwimming) TryDodge(wish, viewYaw);

        var velocity = _body.Velocity;
        float side = 0f;
        if (viewYaw is { } view && moving)
            side = Vector3.Dot(Vector3.Normalize(flat), new Vector3(-MathF.Sin(view), 0f, MathF.Cos(view)));
        Sidestep += (side - Sidestep) * (1f - MathF.Exp(-10f * dt));
        if (Sliding)
        {
            // The slide drags to a stop at the smash's brake, whatever the keys say.
            var slide = new Vector3(velocity.X, 0f, velocity.Z);
            float slideSpeed = slide.Length();
            float braked = MathF.Max(0f, slideSpeed - WorldScale.ToVoxels(CombatTuning.Current.AirSmashSlideBrake) * dt);
            if (braked <= 0f) Sliding = false;
            slide = slideSpeed > 0f ? slide / slideSpeed * braked : Vector3.Zero;
            velocity.X = slide.X;
            velocity.Z = slide.Z;
        }
        else if (_dodging || dodged)
        {
            velocity.X = _dodgeVelocity.X;
            velocity.Z = _dodgeVelocity.Z;
        }
        else if (Riding)
        {
            velocity = RideVelocity(velocity, flat, PaceNow(false), jump, dt);
        }
        else if (_smash is SmashPhase.Gather or SmashPhase.Dive && !OnGround)
        {
            // In the air the smash carries the sideways speed it kept; the keys stand aside.
        }
        else if (_knockFor > 0f || _hurled)
        {
            // A blow's shove runs its course before the legs take over again; a leap flies its
            // arc undragged, as it was aimed, and so does a throw until it comes down.
            float drag = _leapFor > 0f || _hurled ? 1f : MathF.Exp(-4f * dt);
            velocity.X *= drag;
            velocity.Z *= drag;
        }
        else
        {
            var target = flat * speed;
            float grip = (OnGround || IsSwimming ? GroundAcceleration * GroundGrip : AirAcceleration) / MathF.Max(0.1f, GroundDrag);
            float blend = 1f - MathF.Exp(-grip * dt);
            velocity.X += (target.X - velocity.X) * blend;
            velocity.Z += (target.Z - velocity.Z) * blend;
        }

        // The camera's yaw drives the facing when it is given; otherwise the legs steer it.
        if (RideCourse is not null) { }
        // A swimmer swims head first: under way she faces her course, stopped the camera's way again.
        else if (viewYaw is { } yaw) Facing = (IsSwimming || SwimsFlat) && moving && steers ? MathF.Atan2(flat.Z, flat.X) : yaw;
        else if (moving && steers) Facing = MathF.Atan2(flat.Z, flat.X);

        if (Riding) { }
        else if (IsSwimming)
        {
            // Afloat: the water bears up the share of the body under it, so a swimmer left be
            // rises and rides with FloatShare of herself under. A held jump strokes up to the
            // surface; a held dodge dives.
            float bear = Math.Clamp(Gravity * (Submersion / FloatShare - 1f), -Gravity * 0.1f, Gravity * 0.4f);
            velocity.Y += (jump ? Gravity * 0.4f : dodge ? -Gravity * 0.1f : bear) * dt;
            velocity.Y *= MathF.Exp(-3f * dt);
            _fallFrom = null;
        }
        else
        {
            if (jump && OnGround && steers)
            {
                velocity.Y = JumpSpeed * FarmJumpSpeedMultiplier * JumpSnap;
                _fallFrom = Position.Y;
                jumped = true;
                // The jump's tuck hangs on the body until it comes down, unless a move holds it.
                if ((!Animation.IsPlaying || Animation.Is("land")) && AnimationLibrary.TryGet("jump") is { } tuck)
                    Animation.Start(tuck);
            }
            // A gather the tuning hangs is not pulled down while it lasts.
            // A dive falls at its plunge, set by the smash, not under gravity.
            if (!(_smash == SmashPhase.Gather && CombatTuning.Current.AirSmashGatherHangs) && _smash != SmashPhase.Dive)
                velocity.Y = MathF.Max(velocity.Y - Gravity * dt, -TerminalVelocity);
        }
        _body.Velocity = velocity;

        bool wasGround = _body.OnGround;
        var before = _body.Position;
        float fallSpeed = -_body.Velocity.Y * WorldScale.MetresPerVoxel;
        _body.Move(world, _body.Velocity * dt);
        if (_body.StepRise > 0f) EyeLag += _body.StepRise;
        // A fall is measured from the highest the body rose since it left the ground; a ride is no fall.
        if (Riding) _fallFrom = null;
        else if (!_body.OnGround && !IsSwimming) _fallFrom = MathF.Max(_fallFrom ?? before.Y, Position.Y);
        if (wasGround && !_body.OnGround) _steppedOffAt = jumped ? null : before.Y;
        // Walked off, the watch follows the ground under the body, along X and then Z as the body
        // moves: each drop of it no more than a step keeps the flight a walk down steps.
        if (!_body.OnGround && _steppedOffAt is { } stood)
            _steppedOffAt = FloorStepped(world, stood, new Vector3(Position.X, Position.Y, before.Z)) is { } half ? FloorStepped(world, half, Position) : null;
        if (_body.OnGround) Land(wasGround);
        NoteGroundState(wasGround, fallSpeed);
        if (_body.OnGround) _steppedOffAt = null;
        if (_body.OnGround || IsSwimming) _hurled = false;
        _airSeconds = _body.OnGround ? 0f : _airSeconds + dt;

        // The stride wheel turns by the distance actually walked.
        var travelled = _body.Position - before;
        travelled.Y = 0f;
        float carried = travelled.Length();
        float groundSpeed = carried / dt;
        float runBlend = RunBlendAt(groundSpeed);
        float stride = StrideLength(runBlend);
        float wasPhase = WalkPhase;
        WalkPhase = (WalkPhase + carried * MathF.Tau / stride) % MathF.Tau;
        if (OnGround && !Sliding && carried > 0f && MathF.Floor(wasPhase / MathF.PI) != MathF.Floor(WalkPhase / MathF.PI))
            Stepped?.Invoke(Position, runBlend);
        SendFootsteps(world, wasPhase, dt);
        WalkIntensity += ((Sliding ? 0f : WalkIntensityAt(groundSpeed)) - WalkIntensity) * (1f - MathF.Exp(-10f * dt));
        SprintBlend += ((_sprinting ? 1f : 0f) - SprintBlend) * (1f - MathF.Exp(-6f * dt));
        Lean = Math.Clamp(Vector3.Dot(_body.Velocity - velocity, new Vector3(-MathF.Sin(Facing), 0f, MathF.Cos(Facing))) * 0.02f, -0.3f, 0.3f);
        TickSwim(dt, moving);
        StepStamina(dt, _sprinting && moving);
    }

    // The landing: a fall long enough costs health.
    void Land(bool wasGround)
    {
        if (_fallFrom is not { } from) return;
        _fallFrom = null;
        float metres = MathF.Max(0f, from - Position.Y) * WorldScale.MetresPerVoxel;
        FallDistance = metres;
        float cost = FallCost(metres);
        if (!wasGround && cost > 0f && !FlyMode) Sear(cost * MaxHealth, piercing: true);
    }

    // A real landing thumps and hunches: a body that came down fast enough after longer than the
    // air's grace, and not off a step of a block or two. Water takes it as a splash, and a rider and
    // a dodge's flip have landings of their own; an air smash and a move holding the body thump
    // but do not hunch.
    void NoteGroundState(bool wasGround, float fallSpeed)
    {
        if (wasGround || !OnGround) return;
        // Down again, the jump's tuck lets go.
        if (Animation.Is("jump")) Animation.FadeOut(Animation.Clip!.Fade);
        var tuning = CombatTuning.Current;
        bool stepDown = _steppedOffAt is not null;
        if (_airSeconds <= tuning.SwingAirGraceSeconds || fallSpeed < 3f || stepDown) return;
        if (IsSwimming || WaterDepth > 0f || Riding || _dodging) return;
        Audio.Sfx.PlayVariedAt("land", Position, 0.8f, 0.06f);
        if (!Animation.HoldsBody && _smash == Entities.SmashPhase.None && AnimationLibrary.TryGet("land") is { } land)
            Animation.Start(land);
    }

    // The ground under the body's footprint at a point, when it lies no more than a step of
    // landStepDownBlocks below the floor it had; null when the ground fell away further.
    float? FloorStepped(IVoxelSource world, float floor, Vector3 feet)
    {
        int minX = (int)MathF.Floor(feet.X - Radius), maxX = (int)MathF.Floor(feet.X + Radius);
        int minZ = (int)MathF.Floor(feet.Z - Radius), maxZ = (int)MathF.Floor(feet.Z + Radius);
        for (int y = (int)MathF.Floor(feet.Y + 0.01f); y >= floor - CombatTuning.Current.LandStepDownBlocks - 0.01f; y--)
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    if (Blocks.IsSolid(world.GetBlock(x, y - 1, z))) return y;
        return null;
    }

    /// <summary>Puts the body down at a point at rest: no speed, no fall, nothing lagging behind.</summary>
    public void TeleportTo(Vector3 feet)
    {
        _body.Position = feet;
        _body.Velocity = Vector3.Zero;
        _fallFrom = null;
        EyeLag = 0f;
        _dodging = false;
        _knockFor = 0f;
        _hurled = false;
        // Put down somewhere new, the body is not known to stand until it next moves, and no smash
        // or air press follows it there.
        _body.OnGround = false;
        _steppedOffAt = null;
        _smash = SmashPhase.None;
        _airPress = false;
        // Lifted out of the water, she arrives standing: the lie and the stroke do not follow.
        WaterDepth = 0f;
        WaterSurfaceY = feet.Y;
        IsSwimming = SwimsFlat = false;
        SwimBlend = SwimPhase = SwimEffort = SwimSprint = 0f;
    }

    /// <summary>Whether the body would stand inside anything solid with its feet at a point.</summary>
    public bool CollidesAt(IVoxelSource world, Vector3 feet) => _body.IsColliding(world, feet);

    /// <summary>Pushes the body without climbing, and says how far it went.</summary>
    public Vector3 ShiftBy(IVoxelSource world, Vector3 delta) => _body.Shift(world, delta);

    /// <summary>A steady push, such as a fight's wind, moved through the world.</summary>
    public void Drift(IVoxelSource world, Vector3 delta) => _body.Shift(world, delta);

    /// <summary>Sets the body moving along a velocity at once (a caster's pull).</summary>
    public void Yank(Vector3 velocity)
    {
        if (Unmovable) return;
        _body.Velocity = velocity;
        _knockFor = 0.25f;
    }

    /// <summary>Throws the body along a velocity: it leaves the ground and the legs let it go.</summary>
    public void Hurl(Vector3 velocity)
    {
        if (Unmovable) return;
        _body.Velocity = velocity;
        _knockFor = 0.35f;
        _hurled = true;
        _fallFrom ??= Position.Y;
        _steppedOffAt = null;
    }

    /// <summary>Moves the body to a point at once, keeping how it was moving.</summary>
    public void ShoveTo(Vector3 feet)
    {
        _body.Position = feet;
        EyeLag = 0f;
    }

    /// <summary>Leaps toward a point on a ballistic arc that takes the given time, the flat speed capped.</summary>
    public void LeapToward(Vector3 target, float airTime, float? speedCap = null)
    {
        airTime = MathF.Max(0.05f, airTime);
        var flat = new Vector3(target.X - Position.X, 0f, target.Z - Position.Z) / airTime;
        if (speedCap is { } cap && flat.Length() > cap) flat = Vector3.Normalize(flat) * cap;
        float up = (target.Y - Position.Y) / airTime + 0.5f * Gravity * airTime;
        _body.Velocity = new Vector3(flat.X, up, flat.Z);
        _knockFor = airTime;
        _leapFor = airTime;
        _fallFrom = null;
    }

    /// <summary>Keeps the body inside a circle; true when it had to be brought back in. Set back on the
    /// edge, it loses only the push outward and slides on along the edge.</summary>
    public bool HoldInside(Vector3 middle, float radius)
    {
        var off = new Vector2(Position.X - middle.X, Position.Z - middle.Z);
        if (off.Length() <= radius) return false;
        var outward = Vector2.Normalize(off);
        var back = outward * radius;
        _body.Position = new Vector3(middle.X + back.X, Position.Y, middle.Z + back.Y);
        var flat = new Vector2(_body.Velocity.X, _body.Velocity.Z);
        flat -= outward * MathF.Max(0f, Vector2.Dot(flat, outward));
        _body.Velocity = _body.Velocity with { X = flat.X, Z = flat.Y };
        return true;
    }

    /// <summary>Brings the body back to life at a point, the bars full.</summary>
    public void Respawn(Vector3 feet)
    {
        TeleportTo(feet);
        Health = MaxHealth;
        Stamina = MaxStamina;
        ClearAllStatuses();
        EndSwing();
        _smash = SmashPhase.None;
        _airPress = false;
        StunnedFor = 0f;
        DazedFor = 0f;
        DazeAmount = 0f;
        Animation.Stop();
    }

    // ------------------------------------------------------------------ water

    /// <summary>How far the water's surface lies above the feet, in blocks.</summary>
    public float WaterDepth { get; private set; }

    /// <summary>The height of the water's surface over the feet, or the feet when dry.</summary>
    public float WaterSurfaceY { get; private set; }

    /// <summary>Whether the block above the water is open air.</summary>
    public bool WaterSurfaceOpen { get; private set; }

    /// <summary>How much of the body is under water, 0 dry to 1 head under.</summary>
    public float Submersion => Math.Clamp(WaterDepth / Height, 0f, 1f);

    public bool IsSwimming { get; private set; }
    public bool SwimsFlat { get; private set; }
    public bool IsUnderwater => WaterDepth > Height * 0.9f;

    /// <summary>Seconds of air held; fourteen in full.</summary>
    public float Breath { get; private set; } = 14f;

    public float SwimBlend { get; private set; }
    public float SwimPhase { get; private set; }
    public float SwimEffort { get; private set; }
    public float SwimSprint { get; private set; }
    public SwimPose Swim => new(SwimBlend, SwimPhase, SwimEffort, SwimSprint, MathF.Max(0f, WaterSurfaceY - Position.Y), 0f);

    void ReadWater(IVoxelSource world)
    {
        WaterDepth = SwimStroke.Depth(world, Position, out float surface, out bool open, out float column);
        WaterSurfaceY = surface;
        WaterSurfaceOpen = open;
        SwimsFlat = SwimStroke.LiesFlat(column, WaterDepth, SwimsFlat);
        IsSwimming = column > SwimStroke.DeepBlocks && WaterDepth > Height * 0.55f;
    }

    void TickSwim(float dt, bool moving)
    {
        bool swimming = IsSwimming || SwimsFlat;
        SwimBlend = Math.Clamp(SwimBlend + (swimming ? dt : -dt) / SwimStroke.LieSeconds, 0f, 1f);
        SwimEffort += ((moving ? 1f : 0f) - SwimEffort) * (1f - MathF.Exp(-4f * dt));
        SwimSprint += ((_sprinting ? 1f : 0f) - SwimSprint) * (1f - MathF.Exp(-4f * dt));
        if (swimming)
        {
            int kick = SwimStroke.KickIndex(SwimPhase);
            SwimPhase = (SwimPhase + dt * MathF.Tau * SwimStroke.StrokesPerSecond(SwimEffort, SwimSprint)) % (MathF.Tau * 64f);
            int now = SwimStroke.KickIndex(SwimPhase);
            if (now != kick) Kicked?.Invoke(SwimStroke.KickIsLeft(now), SwimEffort, SwimSprint);
        }
        Breath = IsUnderwater ? MathF.Max(0f, Breath - dt) : MathF.Min(14f, Breath + dt * 4f);
        if (IsUnderwater && Breath <= 0f) Sear(MaxHealth * 0.1f * dt, piercing: true);
    }

    // ------------------------------------------------------------------ health

    public const float BaseMaxHealth = 100f;

    public float Health { get; private set; } = BaseMaxHealth;

    /// <summary>The bar before a quest's cap.</summary>
    public float RawMaxHealth => (BaseMaxHealth + Attributes.Health * CombatTuning.Current.HealthPerPoint
        + Equipment.Totals[StatKind.MaxHealthBonus]) * FarmHealthMultiplier;

    public float MaxHealth => QuestHealthCap is { } cap ? MathF.Min(cap, RawMaxHealth) : RawMaxHealth;

    public bool IsAlive => Health > 0f;

    /// <summary>Seconds since the captain last struck or was struck.</summary>
    public float TimeSinceCombat { get; private set; } = 1000f;

    /// <summary>The red flash of a blow, 0.35 at the blow and gone in as many seconds.</summary>
    public float DamageFlash => _damageFlash;
    float _damageFlash;
    const float BlowFlash = 0.35f;

    /// <summary>A stand-in for a party member: it hears a blow instead of taking it.</summary>
    public sealed class StandIn(Action<float, Vector3, ICombatTarget?, bool> told)
    {
        /// <summary>Tells the member of a blow: how much, its knock, who struck, and whether it struck hard.</summary>
        public void Tell(float amount, Vector3 knockback, ICombatTarget? source, bool criticalHit) =>
            told(amount, knockback, source, criticalHit);
    }

    public StandIn? Stand { get; set; }

    /// <summary>Said after each blow the rules land: what kind of take it was, and whether it had a source and pushed.</summary>
    public event Action<HurtReport>? Hurt;

    // The flinch of the last blow; the shove of a knock runs while it lasts.
    float _hurtFor;
    float _knockFor;
    // The seconds left of a leap's flight, which no drag slows.
    float _leapFor;
    // Thrown and not yet down: the legs have let the body go, and its flight is not dragged.
    bool _hurled;

    /// <summary>
    /// A blow: a guard takes some of it and spends breath, the rest lands as health lost and
    /// a red flash, and the knock shoves the body.
    /// </summary>
    public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source = null,
        bool criticalHit = false, bool playHurtSound = true)
    {
        if (Stand is { } stand)
        {
            // A stand-in hears a blow someone struck; it takes nothing itself.
            if (amount > 0f) stand.Tell(amount, knockback, source, criticalHit);
            return;
        }
        if (!IsAlive || !(amount > 0f) || GodMode || Untouchable || _dodgeUntouchable > 0f) return;
        var tuning = CombatTuning.Current;
        TimeSinceCombat = 0f;
        float mitigated = amount;
        var kind = HurtKind.Hurt;
        // A critical hit - a shot, a bolt from the sky - comes past the guard whole.
        if (Blocking && CanBlock && !criticalHit)
        {
            float preBlock = mitigated;
            bool perfect = BlockHeldFor >= tuning.PerfectBlockEarliestSeconds && BlockHeldFor <= tuning.PerfectBlockLatestSeconds;
            JustBlockedPerfectly = perfect;
            kind = perfect ? HurtKind.Perfect : HurtKind.Blocked;
            float share = perfect ? 1f : Equipment.MainHand is { } held ? Shields.GuardShare(held, tuning) : tuning.BlockMitigation;
            mitigated = preBlock * (1f - Math.Clamp(share, 0f, 1f));
            // ENRAGED: the bar stands full, whatever is being done with it. A guard on an empty
            // bar turns the blow just the same.
            SpendStamina(tuning.BlockStaminaBase + tuning.BlockStaminaPerDamage * preBlock);
            knockback *= 0.3f;
        }
        if (mitigated > 0f) _damageFlash = BlowFlash;
        Health = MathF.Max(0f, Health - mitigated);
        _hurtFor = 0.4f;
        bool felt = !Unmovable && knockback != Vector3.Zero;
        if (felt)
        {
            _body.Velocity += knockback;
            _knockFor = 0.3f;
        }
        // The one presenter a client's hurt cue sounds through: the wound, the guard's clang, the judged block.
        if (playHurtSound) CombatPresent.Hurt(kind);
        if (mitigated > 0f) HurtSeen?.Invoke(this, mitigated, source);
        Hurt?.Invoke(new HurtReport(kind, 0f, source is not null, felt));
        if (!IsAlive) Die();
    }

    /// <summary>Damage that no guard, dodge or grace stops: fire, a fall, the deep.</summary>
    public void Sear(float amount, bool piercing = false, bool firstHand = false)
    {
        if (Stand is not null || !IsAlive || amount <= 0f || GodMode) return;
        if (!piercing && Untouchable) return;
        Health = MathF.Max(0f, Health - amount);
        if (firstHand) Sting(BlowFlash);
        TimeSinceCombat = 0f;
        if (!IsAlive) Die();
    }

    /// <summary>Damage laid on by a poison or a curse, over the time it lasts.</summary>
    public void Inflict(StatusKind kind, float perSecond) => AddStatus(kind, perSecond, 4f);

    /// <summary>A plain blow that the guard may meet or not.</summary>
    public void TakeDamage(float amount, Vector3 knockback, bool onBar = true)
    {
        if (onBar) ApplyDamage(amount, knockback);
        else Sear(amount, firstHand: true);
    }

    /// <summary>A faint red flash that is not a blow (the acid's sting).</summary>
    public void Sting(float flash) => _damageFlash = MathF.Max(_damageFlash, flash);

    void Die()
    {
        Health = 0f;
        EndSwing();
        Blocking = false;
        _dodging = false;
        _smash = SmashPhase.None;
        _airPress = false;
        IsAiming = false;
        _eatLeft = 0f;
    }

    public void Heal(float amount)
    {
        if (!IsAlive || amount <= 0f) return;
        Health = MathF.Min(MaxHealth, Health + amount);
    }

    /// <summary>The mend of a regenerate: a heal over time that lingers after the cast. Asked every
    /// tick of the mend, it tops the one linger back up rather than laying another beside it; its
    /// share a second is of the captain's own health.</summary>
    public void MendLinger(float seconds, float perSecond)
    {
        if (_mendLinger is null || !_statuses.Contains(_mendLinger))
        {
            if (!IsAlive || seconds <= 0f) return;
            _mendLinger = new Affliction { Kind = StatusKind.Digesting };
            _statuses.Add(_mendLinger);
        }
        _mendLinger.Left = _mendLinger.Total = seconds;
        _mendLinger.Strength = MaxHealth * perSecond;
    }

    Affliction? _mendLinger;

    /// <summary>Sets health from outside the rules: tests and the Gamemaker.</summary>
    public void SetHealthForTest(float health) => Health = Math.Clamp(health, 0f, MaxHealth);

    /// <summary>Counts the hurt clocks down alone: the flinch and the red flash.</summary>
    public void TickHurt(float dt)
    {
        _hurtFor = MathF.Max(0f, _hurtFor - dt);
        _damageFlash = MathF.Max(0f, _damageFlash - dt);
    }

    // ------------------------------------------------------------------ stamina

    public const float BaseMaxStamina = 100f;

    public float Stamina { get; private set; } = BaseMaxStamina;

    public float MaxStamina => BaseMaxStamina + Attributes.Stamina * CombatTuning.Current.StaminaPerPoint
        + Equipment.Totals[StatKind.MaxStaminaBonus];

    /// <summary>The one door breath is spent through; a rage spends none.</summary>
    public void SpendStamina(float amount)
    {
        if (amount <= 0f) return;
        if (!Enraged) Stamina = MathF.Max(0f, Stamina - amount);
    }

    /// <summary>A special move's price: refused on a bar that cannot pay it.</summary>
    public bool TrySpendSpecialMoveStamina()
    {
        float cost = 25f * CombatTuning.Current.SpecialMoveStaminaMultiplier;
        if (!Enraged && Stamina < cost) return false;
        SpendStamina(cost);
        return true;
    }

    /// <summary>One step of the breath: a sprint spends it, anything else lets it come back.</summary>
    public void StepStamina(float dt, bool sprinting)
    {
        bool held = _breathHeld;
        _breathHeld = false;
        // ENRAGED: the bar stands full, whatever is being done with it
        if (Enraged) { Stamina = MaxStamina; return; }
        if (sprinting) { SpendStamina(12f * dt); return; }
        if (Blocking || _swingOverdrawn || held) return;
        float regen = 18f * (1f + Attributes.Stamina * 0.02f);
        Stamina = MathF.Min(MaxStamina, Stamina + regen * dt);
    }

    public void SetStaminaForTest(float stamina) => Stamina = Math.Clamp(stamina, 0f, MaxStamina);
    public void DrainStaminaForTest() => Stamina = 0f;
    public void RestoreStamina(float amount) => Stamina = MathF.Min(MaxStamina, Stamina + MathF.Max(0f, amount));

    /// <summary>
    /// Puts a character back as it was written down: level and experience, the bars, the
    /// purse and the attributes. A purse or attributes not given stay as they are.
    /// </summary>
    public void RestoreVitals(int level, int experience, float health, float stamina, int? coins = null, PlayerAttributes? attributes = null)
    {
        if (attributes is not null) Attributes = attributes.Clone();
        Level = Math.Clamp(level, 1, Math.Max(1, MaxLevel));
        Experience = Math.Max(0, experience);
        if (coins is int purse) Coins = Math.Max(0, purse);
        Attributes.SettleFor(Level);
        Health = Math.Clamp(health, 0f, MaxHealth);
        Stamina = Math.Clamp(stamina, 0f, MaxStamina);
    }

    // ------------------------------------------------------------------ statuses

    // Each status stands on its own clock, with the holder that keeps it when there is one.
    sealed class Affliction
    {
        public StatusKind Kind;
        public float Left, Total, Strength;
        public object? Holder;
    }

    readonly List<Affliction> _statuses = [];

    /// <summary>
    /// Lays a status on: a burn, a bond, a rage, a meal going down. A status held by a
    /// holder (a fight) keeps no clock and lasts until the holder lets it go.
    /// </summary>
    public void AddStatus(StatusKind kind, float strength, float duration, object? holder = null)
    {
        if (!IsAlive || duration <= 0f) return;
        _statuses.Add(new Affliction { Kind = kind, Left = duration, Total = duration, Strength = strength, Holder = holder });
    }

    void ICombatTarget.ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source) => ApplyDamage(amount, knockback, source);

    void ICombatTarget.AddStatus(StatusKind kind, float magnitude, float duration) => AddStatus(kind, magnitude, duration);

    /// <summary>Lets go every status a holder laid on.</summary>
    public void ReleaseStatuses(object holder) => _statuses.RemoveAll(s => ReferenceEquals(s.Holder, holder));

    public bool HasStatus(StatusKind kind) => _statuses.Exists(s => s.Kind == kind);

    /// <summary>The statuses standing, the strongest of each kind first: kind, seconds left, seconds in all, strength.</summary>
    public IEnumerable<(StatusKind Kind, float Remaining, float Total, float Slow)> Statuses =>
        _statuses.GroupBy(s => s.Kind)
            .Select(g => g.OrderByDescending(s => s.Strength).First())
            .Select(s => (s.Kind, s.Left, s.Total, s.Strength));

    public IReadOnlyCollection<StatusKind> ActiveStatuses => _statuses.Select(s => s.Kind).Distinct().ToList();

    float StrongestOf(StatusKind kind)
    {
        float best = 0f;
        foreach (var s in _statuses) if (s.Kind == kind) best = MathF.Max(best, s.Strength);
        return best;
    }

    public void ClearAllStatuses()
    {
        _statuses.Clear();
        TieredRage = null;
    }

    /// <summary>Washes off every harm laid on (not a rage or a meal); says how many went.</summary>
    public int CleanseAfflictions() =>
        _statuses.RemoveAll(s => s.Kind is StatusKind.Slowed or StatusKind.Poisoned or StatusKind.Burning
            or StatusKind.Bleed or StatusKind.Burn or StatusKind.Chill);

    public bool IsDigesting => HasStatus(StatusKind.Digesting);
    public bool IsSkeleton => HasStatus(StatusKind.Skeletal);

    // Each status's clock and what it does each second it stands.
    void TickStatuses(float dt)
    {
        // Of each harm only the strongest bites; the weaker ones' clocks run on beneath it.
        var biting = _statuses.GroupBy(s => s.Kind).Select(g => g.MaxBy(s => s.Strength)!).ToHashSet();
        for (int i = _statuses.Count - 1; i >= 0; i--)
        {
            var s = _statuses[i];
            float step = s.Holder is null ? MathF.Min(dt, s.Left) : dt;
            switch (s.Kind)
            {
                case StatusKind.Burning or StatusKind.Poisoned or StatusKind.Bleed or StatusKind.Burn:
                    if (biting.Contains(s)) Sear(s.Strength * step, piercing: true);
                    break;
                case StatusKind.Digesting:
                    Heal(s.Strength * step);
                    break;
            }
            if (s.Holder is not null) continue;
            s.Left -= dt;
            if (s.Left <= 0f) _statuses.RemoveAt(i);
        }
        // The cast's profile ends with the cast's own rage, whatever other rage stands on.
        if (TieredRage is not null && (_tierRage is null || !_statuses.Contains(_tierRage)))
        {
            TieredRage = null;
            _tierRage = null;
        }
    }

    // ------------------------------------------------------------------ rage

    /// <summary>Whether any rage stands on the captain.</summary>
    public bool Enraged => HasStatus(StatusKind.Enraged);

    /// <summary>Whether a holder's rage stands on the captain.</summary>
    public bool EnragedBy(object holder) => _statuses.Exists(s => s.Kind == StatusKind.Enraged && ReferenceEquals(s.Holder, holder));

    /// <summary>The tier of a cast rage; null for a rage laid on by anything else.</summary>
    public AbilityTiers.EnrageTier? TieredRage { get; private set; }

    /// <summary>A cast rage: its own seconds, pace, swing, damage and knock.</summary>
    public void BeginTieredRage(AbilityTiers.EnrageTier row)
    {
        if (!IsAlive || row.Seconds <= 0f) return;
        TieredRage = row;
        AddStatus(StatusKind.Enraged, 1f, row.Seconds);
        _tierRage = _statuses[^1];
    }

    // The status the cast's rage stands on; any other rage standing is a scripted one.
    Affliction? _tierRage;

    /// <summary>Whether a rage laid on without a cast stands: its legacy bonuses are never taken away by a cast.</summary>
    bool ScriptedRage => _statuses.Exists(s => s.Kind == StatusKind.Enraged && !ReferenceEquals(s, _tierRage));

    public float RageMoveBonus => TieredRage is { } row
        ? ScriptedRage ? MathF.Max(row.MoveBonus, CombatTuning.Current.PlayerEnrageMoveSpeedBonus) : row.MoveBonus
        : CombatTuning.Current.PlayerEnrageMoveSpeedBonus;
    public float RageSwingBonus => TieredRage is { } row
        ? ScriptedRage ? MathF.Max(row.SwingBonus, CombatTuning.Current.PlayerEnrageSwingSpeedBonus) : row.SwingBonus
        : CombatTuning.Current.PlayerEnrageSwingSpeedBonus;
    public float RageDamageBonus => Enraged && TieredRage is { } row ? row.DamageBonus : 0f;
    public bool KnockbackImmune => Enraged && TieredRage is { NoKnockback: true };
    public bool HealsOnKill => Enraged && TieredRage is { HealOnKill: true };

    /// <summary>What every blow the captain strikes is scaled by: the spinach's and the rage's share together.</summary>
    public float DamageMultiplier => FarmDamageMultiplier * (1f + RageDamageBonus) * QuestDamageScale;

    /// <summary>A bonus share as a multiplier.</summary>
    public static float DamageBonusOf(float bonus) => 1f + bonus;

    // ------------------------------------------------------------------ grace and stuns

    float _untouchableFor;

    /// <summary>No blow lands while this lasts.</summary>
    public bool Untouchable => _untouchableFor > 0f;

    public void GrantUntouchable(float seconds) => _untouchableFor = MathF.Max(_untouchableFor, seconds);

    float _undergroundFor;

    /// <summary>Burrowed: unseen and untouched until it runs out.</summary>
    public bool Underground => _undergroundFor > 0f;

    public void GoUnderground(float seconds)
    {
        _undergroundFor = MathF.Max(_undergroundFor, seconds);
        GrantUntouchable(seconds);
    }

    /// <summary>Comes up out of the ground at once, shielded no longer.</summary>
    public void Surface()
    {
        if (!Underground) return;
        _undergroundFor = 0f;
        _untouchableFor = 0f;
    }

    /// <summary>The void below the world takes the captain whole.</summary>
    public void TheVoidTakes()
    {
        if (!IsAlive || GodMode) return;
        Health = 0f;
        Die();
    }

    /// <summary>Seconds the captain cannot act.</summary>
    public float StunnedFor { get; private set; }

    public void StunForTest(float seconds) => Stun(seconds);

    void Stun(float seconds)
    {
        if (!IsAlive) return;
        StunnedFor = MathF.Max(StunnedFor, seconds);
        JustStunned = true;
        EndSwing();
        Blocking = false;
    }

    /// <summary>Whether a stun began since the last clocks.</summary>
    public bool JustStunned { get; private set; }

    /// <summary>Whether the last blow met a perfect guard.</summary>
    public bool JustBlockedPerfectly { get; private set; }

    /// <summary>Seconds of a daze left, at most ten.</summary>
    public float DazedFor { get; private set; }
    public bool IsDazed => DazedFor > 0f;

    /// <summary>How strong the daze's fog is now: eased in over <see cref="DazeEaseInSeconds"/> and out over a second once the daze ends.</summary>
    public float DazeAmount { get; private set; }

    const float DazeEaseInSeconds = 0.15f;
    const float DazeEaseOutSeconds = 1f;

    public void ApplyDaze(float seconds)
    {
        // NaN fails the test as well as nought and below.
        if (!IsAlive || !(seconds > 0f)) return;
        DazedFor = Math.Clamp(MathF.Max(DazedFor, seconds), 0f, 10f);
    }

    /// <summary>A venom touched: a poison on its own clock.</summary>
    public void TouchVenom(float seconds)
    {
        VenomLeft = Math.Max(VenomLeft, (int)MathF.Ceiling(seconds));
        AddStatus(StatusKind.Poisoned, 2f, seconds);
    }

    public int VenomLeft { get; private set; }

    // ------------------------------------------------------------------ clocks

    /// <summary>Counts down the clocks a body keeps with or without a frame (the server ages a body
    /// by them): grace, stuns, dazes, cooldowns, the fight's, the statuses, a reload, the mend.</summary>
    public void TickClocks(float dt)
    {
        if (dt <= 0f) return;
        TickHurt(dt);
        _untouchableFor = MathF.Max(0f, _untouchableFor - dt);
        _undergroundFor = MathF.Max(0f, _undergroundFor - dt);
        _dodgeUntouchable = MathF.Max(0f, _dodgeUntouchable - dt);
        _knockFor = MathF.Max(0f, _knockFor - dt);
        _leapFor = MathF.Max(0f, _leapFor - dt);
        StunnedFor = MathF.Max(0f, StunnedFor - dt);
        DazedFor = MathF.Max(0f, DazedFor - dt);
        DazeAmount = DazedFor > 0f ? MathF.Min(1f, DazeAmount + dt / DazeEaseInSeconds) : MathF.Max(0f, DazeAmount - dt / DazeEaseOutSeconds);
        TimeSinceCombat += dt;
        JustStunned = false;
        TickCooldowns(dt);
        TickReLeap(dt);
        TickStatuses(dt);
        TickRanged(dt);
        if (VenomLeft > 0 && !HasStatus(StatusKind.Poisoned)) VenomLeft = 0;
        // Health comes back on its own a while after the fight: the tuning's per cent a second,
        // for the part of the tick past the five seconds.
        if (IsAlive && TimeSinceCombat > 5f && Health < MaxHealth)
            Heal(MaxHealth * (CombatTuning.Current.RegenPercentPerSecond + Attributes.Health * CombatTuning.Current.RegenPercentPerPoint) / 100f * MathF.Min(dt, TimeSinceCombat - 5f));
    }

    /// <summary>Every timer the body keeps, for a frame: the clocks, the swing, the guard, the bars.</summary>
    public void TickTimers(float dt)
    {
        if (dt <= 0f) return;
        TickClocks(dt);
        TickSwing(dt);
        TickGuard(dt);
        TickDodge(dt);
        TickEating(dt);
        TickSheath(dt);
        TickFarmBuff(dt);
    }

    // ------------------------------------------------------------------ levels

    public int Level { get; private set; } = 1;

    /// <summary>Experience into the current level.</summary>
    public int Experience { get; private set; }

    public static int MaxLevel => WorldRings.MaxLevel;

    public bool IsMaxLevel => Level >= MaxLevel;

    /// <summary>The tier of the ring the captain's level belongs to.</summary>
    public int Tier => WorldRings.TierForLevel(Level);

    /// <summary>
    /// The experience a level takes: the base curve 5 + 45 × level, ten times over in the
    /// first ten levels and five times after.
    /// </summary>
    public static int ExperienceForLevel(int level) => (5 + 45 * level) * (level <= 10 ? 10 : 5);

    public int ExperienceForNextLevel => ExperienceForLevel(Level);

    /// <summary>Said on each level gained.</summary>
    public event Action? LevelledUp;

    public void GainExperience(int amount)
    {
        if (amount <= 0) return;
        Experience += amount;
        while (!IsMaxLevel && Experience >= ExperienceForNextLevel)
        {
            Experience -= ExperienceForNextLevel;
            Level++;
            Attributes.SettleFor(Level);
            Health = MaxHealth;
            Stamina = MaxStamina;
            LevelledUp?.Invoke();
        }
        // At the cap the bar stands full rather than empty.
        if (IsMaxLevel) Experience = Math.Min(Experience, ExperienceForNextLevel);
    }

    /// <summary>A level given outright, its experience kept; says what it brought and the experience it took.</summary>
    public string GrantLevel()
    {
        if (IsMaxLevel) return $"LEVEL {Level} IS THE LAST";
        int owed = Math.Max(0, ExperienceForNextLevel - Experience);
        GainExperience(owed);
        return $"LEVEL {Level} - {owed} XP GIVEN";
    }

    /// <summary>
    /// What a kill is worth: the full bounty at the captain's own tier, a quarter less for
    /// each tier between, never under the floor, and never more than a share of a level.
    /// </summary>
    public static int XpFromKill(int reward, int mobTier, int playerTier, int levelSize)
    {
        var tuning = CombatTuning.Current;
        int apart = Math.Abs(mobTier - playerTier);
        float share = MathF.Max(tuning.OutOfTierXpFloor, 1f - 0.25f * apart);
        float earned = reward * share;
        float cap = levelSize * tuning.SingleKillXpFraction;
        return (int)MathF.Round(MathF.Min(earned, cap));
    }

    /// <summary>How much more the fights in a scene may pay; null when there is no allowance.</summary>
    public int? KillXpLeft { get; set; }

    /// <summary>Banks a kill's experience through the allowance; says how much was banked.</summary>
    public int BankKill(int reward, int mobTier)
    {
        int gained = XpFromKill(reward, mobTier, Tier, ExperienceForNextLevel);
        if (KillXpLeft is int left)
        {
            gained = Math.Min(gained, Math.Max(0, left));
            KillXpLeft = left - gained;
        }
        GainExperience(gained);
        return gained;
    }

    // ------------------------------------------------------------------ attributes and skills

    public PlayerAttributes Attributes { get; private set; } = new();

    /// <summary>Said when experience raises a life skill: which skill and its new level.</summary>
    public event Action<Attribute, int>? SkillLevelled;

    /// <summary>The one door experience reaches a life skill through.</summary>
    public bool GainSkillXp(Attribute skill, long xp)
    {
        if (!Attributes.AddXp(skill, xp)) return false;
        SkillLevelled?.Invoke(skill, Attributes.Get(skill));
        return true;
    }

    /// <summary>The attributes' share of damage a second, whatever the weapon.</summary>
    public float AttributeDamagePerSecond => Attributes.Damage * CombatTuning.Current.DamageDpsPerPoint;

    /// <summary>The attributes' share of one blow: the rate a second times the weapon's swing.</summary>
    public float AttributeDamagePerHit(ItemDefinition? weapon) =>
        AttributeDamagePerSecond * SwingSecondsFor(weapon, Equipment.StatsFor(weapon)[StatKind.AttackSpeed]);

    // ------------------------------------------------------------------ the purse

    /// <summary>The purse; a new captain sets out with 120.</summary>
    public int Coins { get; private set; } = 120;

    /// <summary>Takes coin from the purse; refused whole when there is not enough.</summary>
    public bool TrySpend(int amount)
    {
        if (amount < 0 || amount > Coins) return false;
        Coins -= amount;
        return true;
    }

    public void GiveCoins(int amount)
    {
        if (amount <= 0) return;
        Coins = (int)Math.Min(int.MaxValue, (long)Coins + amount);
    }

    /// <summary>Coin that sits in the bag as an item is poured into the purse; says how much.</summary>
    public int BankLooseCoins()
    {
        int banked = 0;
        for (int i = 0; i < Inventory.AddressableSlots; i++)
        {
            if (Inventory.At(i) is not { } item || !Items.Coins.Is(item.Id)) continue;
            banked += Inventory.TakeFrom(item, item.Count);
        }
        GiveCoins(banked);
        return banked;
    }

    /// <summary>Whether a fight stands that closes every coin door.</summary>
    public bool FightHolds => FightProbe?.Invoke() ?? false;

    /// <summary>Asked whether a fight stands; set by the game and the server.</summary>
    public Func<bool>? FightProbe { get; set; }

    // ------------------------------------------------------------------ the bag and the body

    public Inventory Inventory { get; } = new();
    public Equipment Equipment { get; } = new();
    public Hotbar Hotbar { get; }

    /// <summary>Where a thing that does not fit goes: onto the ground at the feet.</summary>
    public Action<ItemDefinition>? Ground { get; set; }

    /// <summary>Things that fit nowhere and found no ground to go down on.</summary>
    public List<ItemDefinition> Stranded { get; } = [];

    /// <summary>Said when a thing is refused the hand.</summary>
    public event Action<ItemDefinition>? Refused;

    public Player()
    {
        Hotbar = new Hotbar(Inventory, Equipment);
        // Gear that comes off takes its share of the bars with it.
        Equipment.Changed += () =>
        {
            Health = MathF.Min(Health, MaxHealth);
            Stamina = MathF.Min(Stamina, MaxStamina);
            // A press kept for the next blow was kept for what the hand held.
            AttackBuffered = false;
        };
    }

    /// <summary>How many came to hand and how many had to go down at the feet.</summary>
    public readonly record struct Granted(int Kept, int Dropped)
    {
        public bool Spilled => Dropped > 0;
        public int Count => Kept + Dropped;
    }

    /// <summary>
    /// The item in the hand: the main hand's, unless it was taken up off the bar and the
    /// highlight has moved on to an empty cell, which shows empty hands while it stays worn.
    /// </summary>
    public ItemDefinition? Wielded => Equipment.MainHand is { } held && Hotbar.Selected is null
        && Hotbar.IndexOf(held) >= 0 ? null : Equipment.MainHand;

    /// <summary>Every place an item is: bag squares, bar cells and body slots.</summary>
    public List<string> HomesOf(ItemDefinition item)
    {
        var homes = new List<string>();
        for (int i = 0; i < Inventory.AddressableSlots; i++)
        {
            if (!ReferenceEquals(Inventory.At(i), item)) continue;
            homes.Add(Inventory.IsReserve(i) ? $"bar cell {i - Inventory.Capacity}" : $"bag square {i + 1}");
        }
        foreach (var (slot, worn) in Equipment.Worn)
            if (ReferenceEquals(worn, item)) homes.Add($"body slot {slot}");
        return homes;
    }

    /// <summary>What the captain carries and wears that passes a test, each once.</summary>
    public List<ItemDefinition> CarriedAndWorn(Func<ItemDefinition, bool> which)
    {
        var seen = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        var found = new List<ItemDefinition>();
        for (int i = 0; i < Inventory.AddressableSlots; i++)
            if (Inventory.At(i) is { } item && seen.Add(item) && which(item)) found.Add(item);
        foreach (var (_, worn) in Equipment.Worn)
            if (worn is not null && seen.Add(worn) && which(worn)) found.Add(worn);
        return found;
    }

    /// <summary>Coin into the purse; the rest into the bag, or down at the feet when it will not go.</summary>
    public Granted GiveOrDrop(ItemDefinition item)
    {
        int count = item.Count;
        // Coin is money, never a slot: it goes into the purse.
        if (Items.Coins.Is(item.Id)) { GiveCoins(count); return new Granted(count, 0); }
        if (Inventory.TryAdd(item)) return new Granted(count, 0);
        // A stack that merged in part has already lost what the bag took.
        int dropped = item.Count;
        PutDownAtFeet(item);
        return new Granted(count - dropped, dropped);
    }

    void PutDownAtFeet(ItemDefinition item)
    {
        if (Ground is { } ground) ground(item);
        else Stranded.Add(item);
    }

    /// <summary>
    /// Equips an item that is not in the bag, straight onto the body. A weapon takes a bar cell
    /// (the highlighted one when it is free) and the highlight; what it displaces goes into the
    /// bag, or down at the feet.
    /// </summary>
    public void EquipDirect(ItemDefinition item)
    {
        // Gear the captain has not learnt is pocketed, never put on the body.
        if (!GearTier.Allows(this, item)) { if (Inventory.IndexOf(item) < 0) GiveOrDrop(item); Refused?.Invoke(item); return; }
        int cell = Hotbar.IndexOf(item);
        if (cell < 0 && Inventory.Contains(item)) Inventory.Remove(item);
        if (cell < 0 && Inventory.SlotOf(item) == EquipSlot.MainHand)
        {
            cell = Hotbar.Selected is null ? Hotbar.SelectedIndex : -1;
            for (int i = 0; cell < 0 && i < Hotbar.Slots; i++) if (Hotbar[i] is null) cell = i;
            if (cell >= 0 && !Inventory.Place(Inventory.ReserveIndex(cell), item)) cell = -1;
        }
        if (cell >= 0) Hotbar.Select(cell);
        var was = Equipment.Equip(item);
        if (was is not null && !ReferenceEquals(was, item) && Inventory.IndexOf(was) < 0) GiveOrDrop(was);
        HeldArmourPreview = null;
    }

    /// <summary>Equips an item from the bag; an item no body slot takes is refused.</summary>
    public bool EquipFromInventory(ItemDefinition item)
    {
        if (!Items.Equipment.CanEquip(item) || !IsAlive || !GearTier.Allows(this, item)) { Refused?.Invoke(item); return false; }
        int at = Inventory.IndexOf(item);
        if (at < 0) return false;
        var slot = Inventory.SlotOf(item);
        var was = Equipment.Get(slot);
        // A weapon held off the bar stays in its bar cell; anything else leaves the bag or the bar.
        bool stays = slot == EquipSlot.MainHand && Inventory.IsReserve(at);
        bool homeless = was is not null && !ReferenceEquals(was, item) && Inventory.IndexOf(was) < 0;
        // What comes off takes the square the new piece leaves, else a free square of the bag -
        // never the bar; with neither, the swap is refused and both stay where they are.
        int room = !homeless ? -1 : !stays && !Inventory.IsReserve(at) ? at : Inventory.FreeBagSlot();
        if (homeless && room < 0) return false;
        if (!stays) Inventory.Remove(item);
        Equipment.Equip(item);
        if (homeless) Inventory.Place(room, was!);
        return true;
    }

    /// <summary>Takes a body slot's item off into the bag; refused when the bag has no room.</summary>
    public bool UnequipToInventory(EquipSlot slot)
    {
        var item = Equipment.Get(slot);
        if (item is null) return false;
        // A bar item is already in its cell: taking it off the hand leaves it there.
        if (Inventory.IndexOf(item) >= 0)
        {
            Equipment.Unequip(slot);
            return true;
        }
        if (Inventory.FreeBagSlot() < 0 && Inventory.IsFull) return false;
        Equipment.Unequip(slot);
        if (!Inventory.TryAdd(item)) PutDownAtFeet(item);
        return true;
    }

    /// <summary>
    /// Gives an item up wholly: off the body and out of every bag square and bar cell. Says
    /// whether the captain held it at all.
    /// </summary>
    public bool RelinquishItem(ItemDefinition item)
    {
        bool held = false;
        foreach (var (slot, worn) in Equipment.Worn.ToList())
            if (ReferenceEquals(worn, item)) { Equipment.Unequip(slot); held = true; }
        while (Inventory.Contains(item)) { Inventory.Remove(item); held = true; }
        if (ReferenceEquals(HeldTool, item)) HeldTool = null;
        // The weapon let go cuts the swing it was striking.
        if (held && ReferenceEquals(SwingWeapon, item)) { EndSwing(); SwingWeapon = null; }
        return held;
    }

    /// <summary>Brings every copy the captain holds, and every pair's copied halves, up to a
    /// re-tuned card; says how many copies followed.</summary>
    public int FollowAuthored(ItemDefinition authored)
    {
        int followed = 0;
        foreach (var item in CarriedAndWorn(i => i.Pair is not null || i.IsCopyOf(authored)))
        {
            int halves = item.Pair is null ? 1 : DualPairs.FollowAuthored(item, authored);
            if (item.Pair is null) item.FollowAuthored(authored);
            if (halves > 0) Equipment.RefreshIfEquipped(item);
            followed += halves;
        }
        return followed;
    }

    /// <summary>Uses one of a stack; the last one gives the item up.</summary>
    public bool ConsumeOne(ItemDefinition item)
    {
        if (item.Count > 1)
        {
            item.Count--;
            return true;
        }
        // The last one leaves an empty stack, so a walk over the stack ends with it.
        if (!RelinquishItem(item)) return false;
        item.Count = 0;
        return true;
    }

    /// <summary>Puts an item in the hand: it takes the highlighted cell when that is empty, else the
    /// first empty one, then is held; with the bar full it is held from the bag.</summary>
    public bool TakeUpInHand(ItemDefinition item)
    {
        if (!IsAlive) return false;
        int cell = Hotbar.IndexOf(item);
        if (cell < 0)
        {
            if (Inventory.IndexOf(item) < 0 && !Inventory.TryAdd(item)) return false;
            bool stored = Hotbar.Selected is null ? Hotbar.Store(Hotbar.SelectedIndex, item) : Hotbar.TryStoreInFirstEmpty(item);
            if (!stored)
            {
                if (IsSwinging || _throwing || !Items.Equipment.CanEquip(item)) return false;
                Equipment.Equip(item);
                return ReferenceEquals(Equipment.MainHand, item);
            }
            cell = Hotbar.IndexOf(item);
        }
        UseHotbarSlot(cell);
        return ReferenceEquals(Equipment.MainHand, item);
    }

    /// <summary>A new character's first blade: into the bag, onto the bar and into the hand.</summary>
    public void TakeStarterWeapon(ItemDefinition blade)
    {
        if (Inventory.IndexOf(blade) < 0 && !Inventory.TryAdd(blade)) return;
        TakeUpInHand(blade);
    }

    /// <summary>
    /// Selects a bar cell and takes up what it holds: a weapon or tool is held, a piece of
    /// armour is held up to be looked at (not worn), a mount is put on. An empty cell shows empty
    /// hands while the weapon stays worn, and a cell of things no body takes changes nothing.
    /// </summary>
    public void UseHotbarSlot(int index)
    {
        if (index is < 0 or >= Hotbar.Slots) return;
        Hotbar.Select(index);
        var item = Hotbar[index];
        if (IsSwinging || _throwing) return;
        HeldArmourPreview = null;
        if (item is null)
        {
            HeldTool = null;
            return;
        }
        if (item.Category == ItemCategory.Armour)
        {
            HeldArmourPreview = item;
            HeldTool = null;
            return;
        }
        if (!Items.Equipment.CanEquip(item)) return;
        if (!GearTier.Allows(this, item))
        {
            // Unlearnt gear is never taken up: the hand lets go of what it held, and says why.
            var let = Equipment.Unequip(Inventory.SlotOf(item));
            if (let is not null && Inventory.IndexOf(let) < 0) GiveOrDrop(let);
            HeldTool = null;
            Refused?.Invoke(item);
            return;
        }
        var was = Equipment.Get(Inventory.SlotOf(item));
        // What the bar's piece displaces needs a square of the bag; a full bag keeps it on.
        int room = was is null || ReferenceEquals(was, item) || Inventory.IndexOf(was) >= 0 ? -1 : Inventory.FreeBagSlot();
        if (was is not null && !ReferenceEquals(was, item) && Inventory.IndexOf(was) < 0 && room < 0) return;
        // A pole or a deed is a tool in the hand.
        HeldTool = HeldTools.Busy(item) ? item : null;
        Equipment.Equip(item);
        if (room >= 0) Inventory.Place(room, was!);
        if (Inventory.SlotOf(item) == EquipSlot.MainHand || item.Food is not null || HeldTool is not null)
        {
            WeaponStowed = false;
            WeaponIdleSeconds = 0f;
        }
    }

    /// <summary>What the captain holds that is not a weapon: a tool on the bar.</summary>
    public ItemDefinition? HeldTool { get; set; }

    /// <summary>An armour piece held up to be looked at before it is worn.</summary>
    public ItemDefinition? HeldArmourPreview { get; set; }

    /// <summary>A forge material's count across the bag and the bar.</summary>
    public int MaterialCount(ForgeMaterial material)
    {
        string id = ItemDefinition.MaterialId(material);
        int count = 0;
        for (int i = 0; i < Inventory.AddressableSlots; i++)
            if (Inventory.At(i) is { } item && item.Id == id) count += item.Count;
        return count;
    }

    /// <summary>Gives so much of a material: into the bag as stacks, the rest at the feet.</summary>
    public Granted GiveMaterial(ForgeMaterial material, int count)
    {
        if (count <= 0) return default;
        int kept = 0, dropped = 0;
        int left = count;
        while (left > 0)
        {
            var stack = ItemDefinition.NewMaterial(material);
            int size = Math.Min(left, stack.MaxStack);
            stack.Count = size;
            left -= size;
            var landed = GiveOrDrop(stack);
            kept += landed.Kept;
            dropped += landed.Dropped;
        }
        return new Granted(kept, dropped);
    }

    /// <summary>Spends so much of a material out of the bag; refused whole when there is not enough.</summary>
    public bool TrySpendMaterial(ForgeMaterial material, int count)
    {
        if (count <= 0) return true;
        if (MaterialCount(material) < count) return false;
        string id = ItemDefinition.MaterialId(material);
        int left = count;
        for (int i = 0; i < Inventory.AddressableSlots && left > 0; i++)
            if (Inventory.At(i) is { } item && item.Id == id) left -= Inventory.TakeFrom(item, left);
        return true;
    }

    // ------------------------------------------------------------------ put down and recalled

    // The spans (After, Through] of things put down that a kit took back, for things and for coin.
    readonly List<(long After, long Through)> _recalled = [];
    readonly List<(long After, long Through)> _recalledCoin = [];

    /// <summary>How many separate spans of things are recalled.</summary>
    public int PutDownSpans => _recalled.Count;

    /// <summary>
    /// Takes back everything put down after a kit's mark: the entity managers sweep those
    /// things up before they tick. A kit with no purse takes back things and never coin.
    /// </summary>
    public void RecallPutDown(long mark, bool withCoin = true, bool purge = false)
    {
        long latest = PutDown.Latest;
        if (latest <= mark) return;
        Join(_recalled, mark, latest);
        if (withCoin) Join(_recalledCoin, mark, latest);
        // A purge also forgets what never reached the ground, so it is not handed back twice.
        if (purge) Stranded.Clear();
        PutDown.NoteRecall();
    }

    static void Join(List<(long After, long Through)> spans, long after, long through)
    {
        for (int i = spans.Count - 1; i >= 0; i--)
        {
            var s = spans[i];
            // Overlapping or touching spans are one.
            if (s.After > through || s.Through < after) continue;
            after = Math.Min(after, s.After);
            through = Math.Max(through, s.Through);
            spans.RemoveAt(i);
        }
        spans.Add((after, through));
        spans.Sort((a, b) => a.After.CompareTo(b.After));
    }

    /// <summary>Whether the thing put down under a number was taken back by a kit.</summary>
    public bool PutDownRecalled(long serial, bool withCoin)
    {
        foreach (var (after, through) in withCoin ? _recalledCoin : _recalled)
            if (serial > after && serial <= through) return true;
        return false;
    }

    // ------------------------------------------------------------------ loading

    /// <summary>Empties the captain for a load: bag, bar, body, stations, skills and state.</summary>
    public void ClearForLoad()
    {
        foreach (var (slot, _) in Equipment.Worn.ToList())
            if (Equipment.Get(slot) is { } worn) RelinquishItem(worn);
        for (int i = 0; i < Inventory.AddressableSlots; i++)
            if (Inventory.At(i) is { } item) RelinquishItem(item);
        Stranded.Clear();
        HeldTool = null;
        HeldArmourPreview = null;
        EndSwing();
        SwingWeapon = null;
        _swingOverdrawn = false;
        Blocking = false;
        _dodging = false;
        _smash = SmashPhase.None;
        _airPress = false;
        IsAiming = false;
        MusketLoaded = false;
        IsReloading = false;
        _eatLeft = 0f;
        ClearAllStatuses();
        ClearOvens();
        ClearMills();
        ClearFurnaces();
        ClearCooldowns();
        Coins = 0;
        Level = 1;
        Experience = 0;
        Attributes = new PlayerAttributes();
        Health = MaxHealth;
        Stamina = MaxStamina;
    }

    // ------------------------------------------------------------------ the swing

    /// <summary>The breath one swing costs.</summary>
    public const float AttackStaminaCost = 12f;

    /// <summary>Counts every swing begun, so a blow is told from the one before.</summary>
    public int SwingId { get; private set; }

    /// <summary>The id of the swing that last ran out on its own.</summary>
    public int RanOutSwingId { get; private set; }

    public bool IsSwinging { get; private set; }

    /// <summary>Seconds into the swing, and how long it lasts all told.</summary>
    public float SwingTimer { get; private set; }
    public float SwingDuration { get; private set; }

    public float SwingProgress => IsSwinging && SwingDuration > 0f ? Math.Clamp(SwingTimer / SwingDuration, 0f, 1f) : 0f;

    /// <summary>The set the swing is struck from, the blow's row in its table, and where the chain stands.</summary>
    public SwingSet SwingSet { get; private set; }
    public int SwingBlow { get; private set; }
    public int SwingChainIndex { get; private set; }
    public bool SwingIsFinisher { get; private set; }
    public SwingStyle SwingStyle { get; private set; }

    /// <summary>The weapon the swing began with.</summary>
    public ItemDefinition? SwingWeapon { get; private set; }

    /// <summary>What the blow's damage and knock are scaled by.</summary>
    public float SwingDamageScale { get; private set; } = 1f;
    public float SwingKnockScale { get; private set; } = 1f;

    /// <summary>Whether the swing began on a bar that could not pay for it.</summary>
    public bool SwingOverdrawn => _swingOverdrawn;
    bool _swingOverdrawn;
    bool _breathHeld;

    /// <summary>A press made while a swing still runs, taken up as it ends.</summary>
    public bool AttackBuffered { get; private set; }

    /// <summary>The weapon a strike of a thrown thing is being struck with.</summary>
    public Archetype? StrikingWith { get; set; }

    /// <summary>Seconds since the weapon was last swung.</summary>
    public float WeaponIdleSeconds { get; private set; }

    /// <summary>Where the chain stands: the next swing's place in it.</summary>
    public int ChainPositionForTest => _chain;
    int _chain;
    float _chainGrace;

    // A work strike: a tool struck at a steady period, not a blow.
    public bool IsWorkStrike { get; private set; }

    // A finisher's hit stop holds the swing still for a moment.
    float _hitStop;

    /// <summary>How long one swing of a weapon takes: a pair takes the mean of its halves, a weapon
    /// with a shield its own.</summary>
    public static float SwingSecondsFor(ItemDefinition? weapon, float attackSpeed)
    {
        if (weapon?.Pair is { } carried && Shields.ShieldOf(weapon) is not null)
            return SwingSecondsFor(carried.Right, carried.Right.Stat(StatKind.AttackSpeed));
        if (weapon?.Pair is not null)
        {
            var (right, left) = DualPairs.Halves(weapon);
            return 0.5f * (SwingSecondsFor(right, right.Stat(StatKind.AttackSpeed))
                + SwingSecondsFor(left, left.Stat(StatKind.AttackSpeed)));
        }
        var tuning = CombatTuning.Current;
        float seconds = 1f / MathF.Max(0.2f, attackSpeed) * tuning.SwingSpeedScale;
        // A pinned pace is the designer's own and is not capped.
        bool pinned = weapon?.IsPinned(StatKind.AttackSpeed) == true;
        return pinned ? seconds : MathF.Min(tuning.MaxSwingDurationSeconds, seconds);
    }

    /// <summary>The frame the attack button went down.</summary>
    public void AttackPressed()
    {
        WeaponIdleSeconds = 0f;
        _pressAge = 0f;
        _pressPaid = 0f;
        // A press under a smash: past the recovery's commit a fresh one hurries it home; any other
        // joins the hold the smash consumed until it is let go.
        if (_smash == SmashPhase.Recover && _smashFor >= CombatTuning.Current.AirSmashRecoverCommitSeconds && !_holdConsumed)
            (RecoveryHurried, _hurryLeft) = (true, MathF.Min(RecoverSeconds - _smashFor, CombatTuning.Current.SwingCutLeadSeconds));
        else if (_smash != SmashPhase.None) _holdConsumed = true;
        // A press in the air waits on its hold: let go it is a blow, held it is the smash. A bar
        // that cannot pay refuses the smash at the press, and the press is a blow.
        else if (!_airPress && !_holdConsumed && SmashArmable)
        {
            if (!Enraged && Stamina < SmashPrice) _smashRefused = true;
            else
            {
                (_airPress, _airHeld, _airPaid, _airSwung) = (true, 0f, 0f, false);
                return;
            }
        }
        // Only a press near the end of a blow is kept for the next, and never one with a meal in the hand.
        if (IsSwinging && SwingDuration - SwingTimer <= CombatTuning.Current.SwingBufferSeconds
            && Wielded is not { Category: ItemCategory.Food }) AttackBuffered = true;
    }

    /// <summary>Why a swing would be refused now, or None when it would go.</summary>
    public SwingBlock SwingBlockedBy() => BlockedBy(true);

    // Why a swing is refused: asked for a press, an air press that would wait on its hold is one.
    SwingBlock BlockedBy(bool press)
    {
        if (!IsAlive || StunnedFor > 0f) return SwingBlock.Senseless;
        if (_dodging) return SwingBlock.Dodging;
        if (_smash != SmashPhase.None) return SwingBlock.UnderASmash;
        if (_holdConsumed) return SwingBlock.HoldConsumed;
        if (_airPress) return SwingBlock.AirPressWaiting;
        if (Blocking) return SwingBlock.Guarding;
        if (IsEating) return SwingBlock.Eating;
        if (_throwing || Sheathing) return SwingBlock.UnderAMove;
        if (IsSwinging) return SwingBlock.InABlow;
        // A bow or a musket fires on the aim, and a meal in the hand is eaten, not swung.
        if (Equipment.MainHand is { Category: ItemCategory.Weapon } held && Archetypes.IsRanged(held.Archetype)) return SwingBlock.RangedWeapon;
        if (Equipment.MainHand is { Category: ItemCategory.Food }) return SwingBlock.MealInHand;
        if (press && SmashArmable && (Enraged || Stamina >= SmashPrice)) return SwingBlock.AirPressWaiting;
        return SwingBlock.None;
    }

    /// <summary>
    /// Begins the next blow of the chain when nothing holds the hands. A swing on a bar that
    /// cannot pay still goes, overdrawn, and keeps the bar from filling while it runs.
    /// </summary>
    public bool TryAttack()
    {
        // A blow puts away a piece held up to be looked at.
        HeldArmourPreview = null;
        if (IsSwinging) return false;
        // A click takes a ranged weapon out, ready to aim, though it swings nothing.
        if (SwingBlockedBy() == SwingBlock.RangedWeapon && WeaponStowed) DrawWeapon();
        if (BlockedBy(false) != SwingBlock.None) return false;
        var tuning = CombatTuning.Current;
        var weapon = Wielded;
        bool drawn = WeaponStowed;
        if (WeaponStowed) DrawWeapon();
        var set = SwingSets.Of(weapon);
        int length = Math.Max(1, SwingSets.ChainLength(set, tuning));
        // A chain runs on through a change of weapon within its set; a new set starts it over.
        if (_chainGrace <= 0f || SwingSet != set) _chain = 0;
        SwingChainIndex = _chain % length;
        _chainLength = length;
        SwingBlow = SwingSets.BlowAt(set, SwingChainIndex, tuning);
        SwingSet = set;
        // The blow starts where the body is: a draw-cut from the weapon's slot, a press in the last
        // blow's lead-out from where that blow left off - whole on its end frame, less as the lead-out
        // runs - else from the carry.
        if (drawn) (_entry, _entryWeight) = (new BlowEntry(EntryKind.Slot, set, 0, 0f, Sheaths.SlotFor(weapon)), 1f);
        else if (_last.Kind == EntryKind.Blow && _leadAge < _leadSeconds) (_entry, _entryWeight) = (_last, 1f - SwingContact.Ease(_leadAge / _leadSeconds));
        else (_entry, _entryWeight) = (default, 0f);
        (_last, _leadAge, _leadSeconds) = (default, 0f, 0f);
        SwingStyle = SwingSets.ContactClass(set, SwingBlow);
        SwingIsFinisher = SwingChainIndex == length - 1 && length > 1;
        SwingWeapon = weapon;
        SwingDamageScale = SwingSets.Damage(set, SwingChainIndex, tuning);
        SwingKnockScale = SwingSets.Knock(set, SwingChainIndex, tuning);
        float pace = SwingSecondsFor(weapon, Equipment.StatsFor(weapon)[StatKind.AttackSpeed]);
        SwingDuration = MathF.Max(tuning.MinBlowSeconds, pace * SwingSets.Tempo(set, SwingChainIndex, tuning));
        if (Enraged) SwingDuration /= 1f + RageSwingBonus;
        _swingOverdrawn = !Enraged && Stamina < AttackStaminaCost;
        float paying = Stamina;
        SpendStamina(AttackStaminaCost);
        // What a fresh press's own blow paid, for a smash it arms at the take-off.
        if (_pressAge <= 0f) _pressPaid = paying - Stamina;
        SwingTimer = 0f;
        IsSwinging = true;
        AttackBuffered = false;
        IsWorkStrike = false;
        SwingId++;
        _chain++;
        // The blow's one whoosh, timed to the blade coming through: the opening of its contact window.
        Belnozo.Audio.Sfx.Cancel(_whooshTicket);
        _whooshTicket = Belnozo.Audio.Sfx.PlayIn("swing", SwingDuration * SwingContact.ContactOf(set, SwingBlow, tuning).From, tuning.SwingWhooshVolume);
        TimeSinceCombat = 0f;
        WeaponIdleSeconds = 0f;
        return true;
    }

    /// <summary>A tool struck at a steady period: it runs like a swing but strikes nothing.</summary>
    public bool BeginWorkStrike(float period)
    {
        if (IsSwinging || !IsAlive || StunnedFor > 0f) return false;
        var tuning = CombatTuning.Current;
        SwingSet = SwingSets.Of(Equipment.MainHand);
        SwingWeapon = Equipment.MainHand;
        // The opener of the tool's set, striking nothing; it starts where the last strike left off.
        SwingChainIndex = 0;
        SwingBlow = SwingSets.BlowAt(SwingSet, 0, tuning);
        SwingStyle = SwingSets.ContactClass(SwingSet, SwingBlow);
        SwingIsFinisher = false;
        SwingDamageScale = 0f;
        SwingKnockScale = 0f;
        if (_last.Kind == EntryKind.Blow && _leadAge < _leadSeconds) (_entry, _entryWeight) = (_last, 1f - SwingContact.Ease(_leadAge / _leadSeconds));
        else (_entry, _entryWeight) = (default, 0f);
        (_last, _leadAge, _leadSeconds) = (default, 0f, 0f);
        SwingDuration = MathF.Max(tuning.MinBlowSeconds, period);
        SwingTimer = 0f;
        IsSwinging = true;
        IsWorkStrike = true;
        SwingId++;
        return true;
    }

    /// <summary>Holds a finisher still for a moment, if it is still the swing that landed.</summary>
    public void HitStop(float seconds, int swingId)
    {
        if (IsSwinging && swingId == SwingId) _hitStop = MathF.Max(_hitStop, seconds);
    }

    /// <summary>Starts the chain over: the next press opens it.</summary>
    public void ResetChain()
    {
        _chain = 0;
        _chainGrace = 0f;
    }

    /// <summary>Ends the swing however it ends: the blow and how far it got are kept, and the body
    /// leads out of it over <paramref name="lead"/> seconds.</summary>
    void EndSwing(float lead = 0f)
    {
        // A blow cut before its blade came through is not heard.
        if (IsSwinging && !IsWorkStrike && SwingProgress < SwingContact.ContactOf(SwingSet, SwingBlow, CombatTuning.Current).From)
            Belnozo.Audio.Sfx.Cancel(_whooshTicket);
        if (IsSwinging) (_last, _leadAge, _leadSeconds) = (new BlowEntry(EntryKind.Blow, SwingSet, SwingBlow, SwingProgress, SheathSlot.None), 0f, lead);
        IsSwinging = false;
        IsWorkStrike = false;
        SwingTimer = 0f;
        _swingOverdrawn = false;
        _hitStop = 0f;
    }

    void TickSwing(float dt)
    {
        // A raised guard is a fight too: the weapon does not rest under it.
        WeaponIdleSeconds = Blocking || _airPress || _smash != SmashPhase.None ? 0f : WeaponIdleSeconds + (IsSwinging ? 0f : dt);
        if (!IsSwinging) _leadAge += dt;
        // The body's air as the swing reads it: eased over swingAirSeconds, not the bool.
        float airOver = CombatTuning.Current.SwingAirSeconds;
        _air = airOver > 0f ? Math.Clamp(_air + (OnGround ? -dt : dt) / airOver, 0f, 1f) : OnGround ? 0f : 1f;
        _chainGrace = MathF.Max(0f, _chainGrace - dt);
        if (!IsSwinging) return;
        if (_hitStop > 0f)
        {
            float held = MathF.Min(_hitStop, dt);
            _hitStop -= held;
            dt -= held;
        }
        SwingTimer += dt;
        if (SwingTimer < SwingDuration) return;
        RanOutSwingId = SwingId;
        EndSwing(SwingSets.BothHands(SwingSet) ? CombatTuning.Current.SwingLeadSecondsTwoHand : CombatTuning.Current.SwingLeadSecondsOneHand);
        _chainGrace = CombatTuning.Current.ComboResetSeconds;
        if (AttackBuffered)
        {
            AttackBuffered = false;
            TryAttack();
        }
    }

    /// <summary>The swing as the rig and the blade read it: the blow, the smash and the guard.</summary>
    public SwingCue Cue => new(
        IsSwinging, SwingSet, SwingBlow, _entry, _entryWeight, _last,
        CueSmash == SmashPhase.None ? _leadAge : 0f, CueSmash == SmashPhase.None ? _leadSeconds : 0f, CueSmash, CueSmashProgress, CueGuardRaise, !OnGround,
        DrawGlide is { } glide ? 1f - SwingContact.Ease(glide) : 0f, _chainLength, _air,
        Blocking ? BlockHeldFor : null, null);

    // What the cue says of the swing: the blow it entered from and how much, the blow it last
    // ended and its lead-out, the chain's length and the eased air.
    BlowEntry _entry, _last;
    float _entryWeight, _leadAge, _leadSeconds, _air;
    int _whooshTicket;
    int _chainLength;

    // A guard that cut a blow is up at once; one raised from rest or in a lead-out eases up.
    bool _guardCut;
    float CueGuardRaise => !Blocking || _guardCut ? 1f
        : MathF.Max(1e-4f, SwingContact.Ease(Math.Clamp(BlockHeldFor / MathF.Max(1e-4f, CombatTuning.Current.GuardRaiseSeconds), 0f, 1f)));

    // ------------------------------------------------------------------ crits

    float _certainCritFor;

    /// <summary>Whether the next blow is sure to land critically.</summary>
    public bool CritIsCertain => _certainCritFor > 0f;

    public void ArmCertainCrit(float seconds) => _certainCritFor = MathF.Max(_certainCritFor, seconds);

    /// <summary>Rolls a blow's critical: a certain one is spent, otherwise the chance decides.</summary>
    public bool RollCrit(Random dice, float chance)
    {
        if (_certainCritFor > 0f)
        {
            _certainCritFor = 0f;
            return true;
        }
        return chance > 0f && dice.NextSingle() < chance;
    }

    // ------------------------------------------------------------------ the guard

    public bool Blocking { get; private set; }

    /// <summary>Seconds the guard has been up; a blow met early in it is met perfectly.</summary>
    public float BlockHeldFor { get; private set; }

    /// <summary>How far the guard is raised, 0 down to 1 up.</summary>
    public float GuardRaise { get; private set; }
    public float GuardDrawn => GuardRaise;

    /// <summary>Whether what is in the hand can guard at all.</summary>
    public bool CanBlock => Equipment.MainHand is { } held
        && held.Category == ItemCategory.Weapon && !Archetypes.IsRanged(held.Archetype) || Shields.CarriedBy(Equipment.MainHand) is not null;

    /// <summary>Raises or lowers the guard; a busy or stunned body cannot raise it.</summary>
    public void HoldBlock(bool held)
    {
        if (held && (!IsAlive || !CanBlock || StunnedFor > 0f || _dodging || _smash != SmashPhase.None || IsEating))
            held = false;
        // A guard raised over a swing cuts it, and keeps the chain; a raised guard lets go of a kept press.
        if (held && IsSwinging)
        {
            EndSwing(CombatTuning.Current.SwingCutLeadSeconds);
            _guardCut = true;
            _chainGrace = CombatTuning.Current.ComboResetSeconds;
        }
        if (held) AttackBuffered = false;
        else _guardCut = false;
        // A guard takes the weapon out first.
        if (held) DrawWeapon();
        if (held && !Blocking) BlockHeldFor = 0f;
        Blocking = held;
    }

    /// <summary>The guard held with the button rather than pressed.</summary>
    public void KeepGuard(bool held)
    {
        // Held, it raises the guard the moment nothing forbids it; the release edge lowers it.
        if (held && !Blocking) HoldBlock(true);
    }

    void TickGuard(float dt)
    {
        var tuning = CombatTuning.Current;
        if (Blocking) BlockHeldFor += dt;
        float rate = Blocking ? 1f / MathF.Max(0.01f, tuning.GuardRaiseSeconds) : -1f / MathF.Max(0.01f, tuning.GuardLowerSeconds);
        GuardRaise = Math.Clamp(GuardRaise + rate * dt, 0f, 1f);
    }

    // ------------------------------------------------------------------ the dodge

    bool _dodging;
    float _dodgeFor;
    float _dodgeUntouchable;
    float _dodgeCooldown;
    Vector3 _dodgeVelocity;

    public bool Dodging => _dodging;
    public float DodgeTimer => _dodgeFor;
    public float DodgeCooldown => _dodgeCooldown;
    public DodgeStyle DodgeStyle { get; private set; }

    /// <summary>Whether a flip may be thrown on a cue right now: on foot, on the ground, free.</summary>
    public bool CanFlipOnCue => IsAlive && OnGround && !Riding && !_dodging && StunnedFor <= 0f;

    /// <summary>The flip the keys ask for against the facing: forward, back, or a roll to a side.</summary>
    public static DodgeStyle DodgeStyleFor(Vector3 wish, float facing)
    {
        var forward = new Vector2(MathF.Cos(facing), MathF.Sin(facing));
        var right = new Vector2(-MathF.Sin(facing), MathF.Cos(facing));
        var keys = new Vector2(wish.X, wish.Z);
        if (keys.LengthSquared() < 1e-6f) return DodgeStyle.Back;
        float ahead = Vector2.Dot(keys, forward), side = Vector2.Dot(keys, right);
        if (ahead > 1e-3f) return DodgeStyle.Front;
        if (MathF.Abs(side) > MathF.Abs(ahead)) return side > 0f ? DodgeStyle.Right : DodgeStyle.Left;
        return DodgeStyle.Back;
    }

    /// <summary>
    /// A burst along the keys (or straight back with none) that breath pays for and that
    /// cannot be hurt at first. A taught dodge is thrown on an empty bar.
    /// </summary>
    public bool TryDodge(Vector3 wish, float? viewYaw = null, bool taught = false, bool held = false, bool facingTaught = false)
    {
        var tuning = CombatTuning.Current;
        // A lesson that keeps the facing is a lesson all the same.
        taught |= facingTaught;
        // A dodge a lesson asks for is thrown in the cooldown and off the ground; the keys wait for both.
        if (!IsAlive || _dodging || (_dodgeCooldown > 0f && !taught) || StunnedFor > 0f || Riding) return false;
        if (!taught && !OnGround && !IsSwimming) return false;
        if (!taught && !Enraged && Stamina < tuning.DodgeStaminaCost) return false;
        float facing = viewYaw ?? Facing;
        var flat = new Vector3(wish.X, 0f, wish.Z);
        Vector3 along = flat.LengthSquared() > 1e-6f
            ? Vector3.Normalize(flat)
            : -new Vector3(MathF.Cos(facing), 0f, MathF.Sin(facing));
        DodgeStyle = DodgeStyleFor(wish, facing);
        if (taught && DodgeStyle == DodgeStyle.Back) DodgeStyle = DodgeStyle.BackFlip;
        if (!facingTaught) Facing = facing;
        SpendStamina(tuning.DodgeStaminaCost);
        EndSwing(tuning.DodgeCutLeadSeconds);
        AttackBuffered = false;
        ResetChain();
        Blocking = false;
        _dodging = true;
        _dodgeFor = 0.38f;
        _dodgeCooldown = held ? 0.6f : 0.5f;
        _dodgeUntouchable = tuning.DodgeInvulnerableSeconds;
        _dodgeVelocity = along * WorldScale.ToVoxels(tuning.DodgeSpeedMetresPerSecond);
        _body.Velocity = new Vector3(_dodgeVelocity.X, WorldScale.ToVoxels(tuning.DodgeHopMetresPerSecond), _dodgeVelocity.Z);
        _fallFrom = null;
        // The body plays the flip or the roll the keys asked for; a taught back flip is the back flip's.
        var clip = DodgeStyle switch { DodgeStyle.Front => "dodge-front", DodgeStyle.Left => "dodge-left", DodgeStyle.Right => "dodge-right", _ => "dodge-back" };
        if (AnimationLibrary.TryGet(clip) is { } flip) Animation.Start(flip);
        return true;
    }

    void TickDodge(float dt)
    {
        // The cooldown runs from the end of the burst, not its start.
        if (!_dodging) { _dodgeCooldown = MathF.Max(0f, _dodgeCooldown - dt); return; }
        _dodgeFor -= dt;
        if (_dodgeFor <= 0f) _dodging = false;
    }

    // ------------------------------------------------------------------ THE AIR SMASH (combat flow)
    //
    // The left button held in the air gathers, dives and strikes the ground; the landing is
    // handed to the entity manager, which deals the blow. Anyone with a weapon can smash.

    SmashPhase _smash = SmashPhase.None;
    float _smashFor;
    SmashImpact? _smashImpact;
    bool _smashRefused;
    float _diveFrom, _diveDepth;

    // The press: seconds since the button last went down and what its own blow paid. An air press
    // waiting on its hold: how long it has been held, what its blow paid and whether it swung. The
    // hold a smash consumed throws nothing until it is let go.
    float _pressAge = float.MaxValue, _pressPaid, _airHeld, _airPaid;
    bool _airPress, _airSwung, _holdConsumed, _wasGrounded = true;

    /// <summary>What a whole smash costs: a two-handed set's a quarter more.</summary>
    float SmashPrice => CombatTuning.Current.AirSmashStaminaCost
        * (SwingSets.BothHands(SwingSets.Of(Equipment.MainHand)) ? 1.25f : 1f);

    /// <summary>Whether a press now would arm a smash: in the air with a melee weapon and free hands.</summary>
    bool SmashArmable => !OnGround && IsAlive && StunnedFor <= 0f && !_dodging && _smash == SmashPhase.None
        && !Blocking && !IsEating && !IsAiming && !_throwing && !Riding && !FlyMode && !IsSwimming && WaterDepth <= 0f
        && HeldTool is null && Equipment.MainHand is { Category: ItemCategory.Weapon } held && !Archetypes.IsRanged(held.Archetype);

    // The cue draws an air press waiting on its hold as the gather's wind-up.
    SmashPhase CueSmash => _smash == SmashPhase.None && _airPress ? SmashPhase.Gather : _smash;
    float CueSmashProgress => _smash == SmashPhase.None && _airPress
        ? CombatTuning.Current.AirSmashWindUpShare * Math.Clamp(_airHeld / MathF.Max(1e-4f, CombatTuning.Current.AirSmashHoldSeconds), 0f, 1f)
        : SmashProgress;

    public SmashPhase Smash => _smash;

    /// <summary>Seconds spent in the smash's current phase.</summary>
    public float SmashSeconds => _smashFor;

    /// <summary>How far the current phase has gone, 0 to 1.</summary>
    public float SmashProgress => _smash switch
    {
        SmashPhase.Gather => CombatTuning.Current.AirSmashWindUpShare + (1f - CombatTuning.Current.AirSmashWindUpShare)
            * Math.Clamp(_smashFor / MathF.Max(0.01f, CombatTuning.Current.AirSmashGatherSeconds), 0f, 1f),
        SmashPhase.Recover => Math.Clamp(_smashFor / MathF.Max(0.01f, RecoverSeconds), 0f, 1f),
        SmashPhase.Impact => 1f,
        SmashPhase.Dive => _diveDepth > 0f ? Math.Clamp((_diveFrom - Position.Y) / _diveDepth, 0f, 1f) : 1f,
        _ => 0f,
    };

    /// <summary>How much of the body's weight is in the air, for the cue.</summary>
    public float AirWeight => _air;

    /// <summary>Whether the getting-up was cut short by a press.</summary>
    public bool RecoveryHurried { get; private set; }

    // The seconds a hurried getting-up has left to run home in.
    float _hurryLeft;

    float RecoverSeconds => CombatTuning.Current.AirSmashRecoverSeconds
        * (SwingSets.BothHands(SwingSets.Of(Equipment.MainHand)) ? CombatTuning.Current.AirSmashTwoHandScale : 1f);

    /// <summary>
    /// One frame of the smash: a held button high enough in the air gathers it, the gather
    /// dives, the dive lands as an impact, and the body gets up.
    /// </summary>
    public void TickAirSmash(float dt, bool held, IVoxelSource world)
    {
        var tuning = CombatTuning.Current;
        // Let go, the hold a smash consumed is over.
        if (!held) _holdConsumed = false;
        Smashing(dt, held, world, tuning);
        _pressAge += dt;
        _wasGrounded = OnGround;
    }

    void Smashing(float dt, bool held, IVoxelSource world, CombatConfig tuning)
    {
        // Thrown, dodging, stunned, dead, flying or with the weapon put down, the body is out of
        // a smash still in the air: it lands nothing.
        if (_smash is SmashPhase.Gather or SmashPhase.Dive && (!IsAlive || StunnedFor > 0f || _dodging || FlyMode
            || _knockFor > 0f || Equipment.MainHand is null))
        {
            _smash = SmashPhase.None;
            _smashFor = 0f;
            return;
        }
        switch (_smash)
        {
            case SmashPhase.None:
                // An air press let go before its hold is a blow, on the release; a landing disarms it.
                if (_airPress && (!held || OnGround || !SmashArmable))
                {
                    bool tap = !held && !OnGround && !_airSwung;
                    _airPress = false;
                    if (tap) TryAttack();
                }
                // A press made on the ground inside the grace, still held as the body leaves it, arms.
                else if (!_airPress && held && !OnGround && _wasGrounded && !_holdConsumed
                    && _pressAge <= tuning.AirSmashPressGraceSeconds + 1e-4f && SmashArmable)
                {
                    if (!Enraged && Stamina < SmashPrice - _pressPaid) _smashRefused = true;
                    else (_airPress, _airHeld, _airPaid, _airSwung) = (true, _pressAge, _pressPaid, true);
                }
                if (!_airPress) break;
                _airHeld += dt;
                // The hold done, the smash waits for the height on the way up.
                if (_airHeld < tuning.AirSmashHoldSeconds - 1e-4f) break;
                if (HeightOverGround(world) < WorldScale.ToVoxels(tuning.AirSmashMinHeightMetres)) break;
                SpendStamina(MathF.Max(0f, SmashPrice - _airPaid));
                _airPress = false;
                _holdConsumed = true;
                EndSwing();
                ResetChain();
                AttackBuffered = false;
                _smash = SmashPhase.Gather;
                _smashFor = 0f;
                // The jump's tuck lets go over the gather.
                if (Animation.Is("jump")) Animation.FadeOut(tuning.AirSmashGatherSeconds);
                // The smash keeps the dial's share of the sideways speed it came in with.
                _body.Velocity = _body.Velocity with { X = _body.Velocity.X * tuning.AirSmashAirKeep, Z = _body.Velocity.Z * tuning.AirSmashAirKeep };
                break;
            case SmashPhase.Gather:
                _smashFor += dt;
                // The gather hangs the body in the air where the tuning hangs it; else the jump's
                // arc runs on under gravity.
                if (tuning.AirSmashGatherHangs) _body.Velocity = _body.Velocity with { Y = 0f };
                if (_smashFor >= tuning.AirSmashGatherSeconds)
                {
                    _smash = SmashPhase.Dive;
                    _smashFor = 0f;
                    // The dive's progress is the share of the way down to the ground it has come.
                    _diveFrom = Position.Y;
                    _diveDepth = HeightOverGround(world);
                    _body.Velocity = _body.Velocity with { Y = -WorldScale.ToVoxels(tuning.AirSmashPlungeMetresPerSecond) };
                }
                break;
            case SmashPhase.Dive:
                _smashFor += dt;
                _body.Velocity = _body.Velocity with { Y = -WorldScale.ToVoxels(tuning.AirSmashPlungeMetresPerSecond) };
                if (OnGround || IsSwimming)
                {
                    // Coming down with speed on, the body slides on past the strike, braked at the
                    // dial; with no brake it stops where it strikes.
                    var carried = new Vector3(_body.Velocity.X, 0f, _body.Velocity.Z);
                    Sliding = !IsSwimming && tuning.AirSmashSlideBrake > 0f && carried.Length() > WorldScale.ToVoxels(1f);
                    if (!Sliding) _body.Velocity = Vector3.Zero;
                    _smash = SmashPhase.Impact;
                    _smashFor = 0f;
                    _fallFrom = null;
                    var forward = new Vector3(MathF.Cos(Facing), 0f, MathF.Sin(Facing));
                    _smashImpact = new SmashImpact(Position, SwingSets.Of(Equipment.MainHand), Equipment.MainHand!, forward);
                }
                break;
            case SmashPhase.Impact:
                _smash = SmashPhase.Recover;
                _smashFor = 0f;
                RecoveryHurried = false;
                break;
            case SmashPhase.Recover:
                // Hurried, the rest of the getting-up runs home in what is left of the hurry.
                if (RecoveryHurried)
                {
                    _smashFor = _hurryLeft > dt ? _smashFor + (RecoverSeconds - _smashFor) * dt / _hurryLeft : RecoverSeconds;
                    _hurryLeft -= dt;
                }
                else _smashFor += dt;
                if (_smashFor >= RecoverSeconds)
                {
                    _smash = SmashPhase.None;
                    _smashFor = 0f;
                    ResetChain();
                }
                break;
        }
    }

    float HeightOverGround(IVoxelSource world)
    {
        int x = (int)MathF.Floor(Position.X), z = (int)MathF.Floor(Position.Z);
        int y = (int)MathF.Floor(Position.Y);
        for (int down = 0; down < 64; down++)
        {
            var block = world.GetBlock(x, y - down, z);
            // Water under the feet is no ground to smash: the height never opens.
            if (block == BlockType.Water) return -1f;
            if (Blocks.IsSolid(block)) return Position.Y - (y - down + 1);
        }
        return 64f;
    }

    /// <summary>The landing, once: handed to whoever deals the blow.</summary>
    public SmashImpact? TakeSmashImpact()
    {
        var impact = _smashImpact;
        _smashImpact = null;
        return impact;
    }

    /// <summary>Whether a smash was asked for on a bar that could not pay, once.</summary>
    public bool TakeSmashRefused()
    {
        bool refused = _smashRefused;
        _smashRefused = false;
        return refused;
    }

    // ------------------------------------------------------------------ the charge

    ChargeStyle? _chargeStyle;
    float _chargeHeld;
    bool _chargeReady, _chargeBegun;
    float _chargeStrikeIn = -1f;
    float _lungeCap = float.MaxValue;
    float _chargeMoved;
    readonly Queue<ChargeEvent> _chargeEvents = new();
    bool _chargeRefused;

    /// <summary>The power of a charge held to a level: a full charge strikes whole.</summary>
    public static float ChargePower(float level) => Math.Clamp(level, 0f, 1f);

    /// <summary>A per-style dial: the loaded value where the file has one, else the code's own.</summary>
    public static float ChargeDial(float[] loaded, float[] defaults, ChargeStyle style)
    {
        int at = (int)style;
        if (loaded is not null && at >= 0 && at < loaded.Length) return loaded[at];
        return defaults is not null && at >= 0 && at < defaults.Length ? defaults[at] : 0f;
    }

    /// <summary>
    /// One frame of a held charge: holding the button on the ground with a weapon draws the
    /// charge, and letting it go once ready releases it; the strike follows a moment later.
    /// </summary>
    public void TickCharge(float dt, bool held, bool free = true)
    {
        var tuning = CombatTuning.Current;
        var defaults = new CombatConfig();
        var weapon = Equipment.MainHand;
        var set = SwingSets.Of(weapon);
        ChargeStyle? style = weapon is null ? null : ChargeStyleOf(set);
        var forward = new Vector3(MathF.Cos(Facing), 0f, MathF.Sin(Facing));

        if (_chargeStrikeIn >= 0f)
        {
            _chargeStrikeIn -= dt;
            if (_chargeStyle is { } moving) StepWithCharge(moving, forward, dt);
            if (_chargeStrikeIn < 0f && _chargeStyle is { } struck)
                _chargeEvents.Enqueue(new ChargeEvent(ChargeEventKind.Strike, struck, set, weapon, 1f, 0, 0, Position, forward));
            return;
        }
        bool able = held && free && style is not null && IsAlive && OnGround && _smash == SmashPhase.None && StunnedFor <= 0f && !Blocking;
        if (able && style is { } now)
        {
            _chargeHeld += dt;
            float seconds = ChargeDial(tuning.ChargeSeconds, defaults.ChargeSeconds, now);
            if (!_chargeBegun && _chargeHeld >= MathF.Min(0.2f, seconds * 0.5f))
            {
                _chargeBegun = true;
                _chargeStyle = now;
                _chargeEvents.Enqueue(new ChargeEvent(ChargeEventKind.Begin, now, set, weapon, 0f, 0, 0, Position, forward));
            }
            if (_chargeBegun && !_chargeReady && _chargeHeld >= seconds)
            {
                float cost = ChargeDial(tuning.ChargeStamina, defaults.ChargeStamina, now);
                if (!Enraged && Stamina < cost)
                {
                    _chargeRefused = true;
                    CancelCharge();
                    return;
                }
                _chargeReady = true;
                _chargeEvents.Enqueue(new ChargeEvent(ChargeEventKind.Ready, now, set, weapon, 1f, 0, 0, Position, forward));
            }
            return;
        }
        if (_chargeReady && _chargeStyle is { } released)
        {
            SpendStamina(ChargeDial(tuning.ChargeStamina, defaults.ChargeStamina, released));
            _chargeEvents.Enqueue(new ChargeEvent(ChargeEventKind.Release, released, set, weapon, 1f, 0, 0, Position, forward));
            _lungeCap = float.MaxValue;
            _chargeMoved = 0f;
            _chargeStrikeIn = ChargeDial(tuning.ChargeStrikeSeconds, defaults.ChargeStrikeSeconds, released);
            _chargeReady = false;
            _chargeBegun = false;
            _chargeHeld = 0f;
            return;
        }
        CancelCharge();
    }

    // The charge each set draws: a pair charges as its own blade does.
    internal static ChargeStyle? ChargeStyleOf(SwingSet set) => set switch
    {
        SwingSet.Dagger or SwingSet.DualDaggers => ChargeStyle.Dagger,
        SwingSet.Axe1H or SwingSet.DualAxes => ChargeStyle.ShortAxe,
        SwingSet.Sword1H => ChargeStyle.Sword,
        SwingSet.Spear => ChargeStyle.Spear,
        SwingSet.Axe2H => ChargeStyle.Axe,
        SwingSet.Sword2H => ChargeStyle.LongSword,
        SwingSet.Pickaxe => ChargeStyle.Pickaxe,
        _ => null,
    };

    /// <summary>
    /// The body's own part in a released charge: the step into the move at its lunge's speed, held
    /// under the cap a body ahead sets, and the lift of a style that leaves the ground.
    /// </summary>
    void StepWithCharge(ChargeStyle style, Vector3 forward, float dt)
    {
        _chargeMoved += dt;
        var lunge = ChargeStyles.Lunge(style);
        if (_chargeMoved > lunge.Start && _chargeMoved <= lunge.Start + lunge.Seconds)
        {
            var push = forward * MathF.Min(WorldScale.ToVoxels(lunge.MetresPerSecond), _lungeCap);
            _body.Velocity = new Vector3(push.X, _body.Velocity.Y, push.Z);
        }
        var hop = ChargeStyles.Hop(style);
        if (hop.MetresPerSecond > 0f && _chargeMoved > hop.Start && _chargeMoved <= hop.Start + hop.Seconds)
            _body.Velocity = new Vector3(_body.Velocity.X, WorldScale.ToVoxels(hop.MetresPerSecond), _body.Velocity.Z);
    }

    void CancelCharge()
    {
        _chargeHeld = 0f;
        _chargeReady = false;
        _chargeBegun = false;
        _chargeStrikeIn = -1f;
    }

    /// <summary>The next charge event the frame made, or null.</summary>
    public ChargeEvent? TakeChargeEvent() => _chargeEvents.Count > 0 ? _chargeEvents.Dequeue() : null;

    public bool TakeChargeRefused()
    {
        bool refused = _chargeRefused;
        _chargeRefused = false;
        return refused;
    }

    /// <summary>Keeps a released charge's lunge short of a body ahead.</summary>
    public void CapChargeLunge(float voxels)
    {
        _lungeCap = MathF.Min(_lungeCap, MathF.Max(0f, voxels));
        var flat = new Vector3(_body.Velocity.X, 0f, _body.Velocity.Z);
        if (flat.Length() > _lungeCap && flat.Length() > 0f)
        {
            flat = Vector3.Normalize(flat) * _lungeCap;
            _body.Velocity = new Vector3(flat.X, _body.Velocity.Y, flat.Z);
        }
    }

    // ------------------------------------------------------------------ the charge run (an ability)

    /// <summary>The tier row of the charge being run.</summary>
    public AbilityTiers.ChargeTier ChargeRow { get; set; }

    public bool IsChargeRunning { get; set; }

    /// <summary>Set when a run ends, and cleared by whoever answers it with a shockwave.</summary>
    public bool ChargeEnded { get; set; }

    public Vector3 ChargeDirection { get; private set; }
    public float ChargeVoxelsPerSecond { get; private set; }
    public float ChargeVoxelsLeft { get; private set; }

    /// <summary>Where the run was last measured from.</summary>
    public Vector3 ChargeFrom { get; set; }

    /// <summary>Slow ticks in a row: three end the run.</summary>
    public int ChargeHeldUp { get; set; }

    /// <summary>Who the run has struck, and who a charge's blow has hit, once each.</summary>
    public HashSet<Mob> ChargeStruck { get; } = [];
    public HashSet<Mob> ChargeHit { get; } = [];

    bool _superArmour;

    /// <summary>A run along a heading for so many metres at a speed; super armour shrugs knocks off.</summary>
    public void BeginChargeRun(Vector3 heading, float metres, float metresPerSecond, bool superArmour)
    {
        var flat = new Vector3(heading.X, 0f, heading.Z);
        ChargeDirection = flat.LengthSquared() > 1e-6f ? Vector3.Normalize(flat) : new Vector3(MathF.Cos(Facing), 0f, MathF.Sin(Facing));
        ChargeVoxelsPerSecond = WorldScale.ToVoxels(metresPerSecond);
        ChargeVoxelsLeft = WorldScale.ToVoxels(metres);
        ChargeFrom = Position;
        ChargeHeldUp = 0;
        ChargeStruck.Clear();
        _superArmour = superArmour;
        IsChargeRunning = true;
        ChargeEnded = false;
        _dodging = true;
        _dodgeFor = ChargeVoxelsLeft / MathF.Max(0.01f, ChargeVoxelsPerSecond);
        _dodgeVelocity = ChargeDirection * ChargeVoxelsPerSecond;
    }

    public void SpendChargeRun(float voxels) => ChargeVoxelsLeft = MathF.Max(0f, ChargeVoxelsLeft - voxels);

    public void EndChargeRun(bool completed)
    {
        if (!IsChargeRunning) return;
        IsChargeRunning = false;
        _superArmour = false;
        _dodging = false;
        _dodgeVelocity = Vector3.Zero;
        ChargeEnded = completed;
    }

    // --- Ranged ---

    /// <summary>Whether the aim is drawn, and how far the camera pitches it.</summary>
    public bool IsAiming { get; private set; }
    public float AimPitch { get; set; }

    /// <summary>Whether the aim still shows, while drawn or easing out.</summary>
    public bool AimShown => IsAiming || AimBlend > 0.01f && Equipment.MainHand?.Archetype is Archetype.Spear;

    /// <summary>The aim's ease in and out, 0 down to 1 drawn.</summary>
    public float AimBlend { get; private set; }

    public float FireCooldown { get; private set; }
    public float FireRecoil { get; private set; }
    public bool IsReloading { get; private set; }
    public float ReloadProgress { get; private set; }
    public bool MusketLoaded { get; private set; }

    /// <summary>The damage the ball in the musket carries.</summary>
    public float LoadedBulletDamage { get; private set; }

    float _reloadFor;
    const float ReloadSeconds = 2f;

    public void SetAiming(bool aiming)
    {
        IsAiming = aiming && IsAlive && Equipment.MainHand is { } held && Archetypes.CanAim(held.Archetype);
        // Taking aim takes the weapon out first.
        if (IsAiming) DrawWeapon();
        // An aim lets go of a kept press.
        if (aiming) AttackBuffered = false;
    }

    /// <summary>Begins loading the musket; says why not, or null when it began.</summary>
    public string? TryBeginReload()
    {
        if (Equipment.MainHand is not { Archetype: Archetype.Musket }) return "NOTHING TO LOAD";
        if (MusketLoaded) return "ALREADY LOADED";
        if (IsReloading) return "ALREADY LOADING";
        var balls = Inventory.AmmoOf(AmmoKind.Bullet).FirstOrDefault();
        if (balls is null) return "NO SHOT";
        DrawWeapon();
        // The ball leaves the bag as the ramrod goes in, so a reload cut short has spent it.
        LoadedBulletDamage = balls.Stat(StatKind.Damage);
        Inventory.TakeFrom(balls, 1);
        IsReloading = true;
        _reloadFor = 0f;
        ReloadProgress = 0f;
        return null;
    }

    public void NoteShotFired()
    {
        FireRecoil = 1f;
        // The wait between shots is the weapon's own pace: one over its attacks a second.
        float pace = Equipment.MainHand?.Stat(StatKind.AttackSpeed) ?? 0f;
        FireCooldown = pace > 0f ? 1f / pace : 0.5f;
        TimeSinceCombat = 0f;
    }

    public void NoteMusketDischarged()
    {
        MusketLoaded = false;
        LoadedBulletDamage = 0f;
    }

    public void UnloadMusket()
    {
        MusketLoaded = false;
        IsReloading = false;
        ReloadProgress = 0f;
        LoadedBulletDamage = 0f;
    }

    // The spear throw: half a second from the draw to the follow-through, the release due once
    // at ShootingPose.SpearReleaseProgress of it.
    bool _throwing;
    float _throwFor;
    const float ThrowWindSeconds = 0.5f;

    /// <summary>Seconds left of the throw; 0 when none is under way.</summary>
    public float ThrowTimer => _throwing ? MathF.Max(0f, ThrowWindSeconds - _throwFor) : 0f;
    public float ThrowProgress => _throwing ? Math.Clamp(_throwFor / ThrowWindSeconds, 0f, 1f) : 0f;
    public bool SpearReleasePending { get; private set; }
    public bool SpearReleaseDue { get; private set; }

    public bool BeginSpearThrow()
    {
        if (_throwing || !IsAlive || !IsAiming || Equipment.MainHand?.Archetype != Archetype.Spear) return false;
        _throwing = true;
        _throwFor = 0f;
        SpearReleasePending = true;
        SpearReleaseDue = false;
        return true;
    }

    public void TakeSpearRelease() => SpearReleaseDue = false;

    public void AbandonSpearThrow()
    {
        _throwing = false;
        SpearReleasePending = false;
        SpearReleaseDue = false;
    }

    /// <summary>The spear left the hand: the release is spent, and a throw with no wind-up
    /// plays its gesture whole.</summary>
    public void NoteSpearThrown()
    {
        SpearReleasePending = false;
        SpearReleaseDue = false;
        if (_throwing) return;
        _throwing = true;
        _throwFor = 0f;
    }

    void TickRanged(float dt)
    {
        FireCooldown = MathF.Max(0f, FireCooldown - dt);
        FireRecoil = MathF.Max(0f, FireRecoil - dt * 3f);
        AimBlend = Math.Clamp(AimBlend + (IsAiming || _throwing ? dt : -dt) * 5f, 0f, 1f);
        if (IsReloading)
        {
            _reloadFor += dt;
            ReloadProgress = Math.Clamp(_reloadFor / ReloadSeconds, 0f, 1f);
            if (_reloadFor >= ReloadSeconds)
            {
                IsReloading = false;
                MusketLoaded = true;
            }
        }
        if (_throwing)
        {
            _throwFor += dt;
            if (SpearReleasePending && Belnozo.Rendering.ShootingPose.SpearReleased(ThrowProgress))
            {
                SpearReleasePending = false;
                SpearReleaseDue = true;
            }
            // A throw run out ends, and a release it never let go of goes with it.
            if (_throwFor >= ThrowWindSeconds) AbandonSpearThrow();
        }
    }

    // ------------------------------------------------------------------ the sheath

    /// <summary>Whether the weapon is on the body: it changes place once, when the hand reaches it;
    /// what has no place on the body (a meal, an empty hand) is never away.</summary>
    public bool WeaponStowed
    {
        get => _stowed && Sheaths.SlotFor(Equipment.MainHand) != SheathSlot.None;
        private set => _stowed = value;
    }
    bool _stowed;

    /// <summary>Whether the weapon is meant to be away: set by the press that puts it away, cleared by one that takes it out.</summary>
    public bool Sheathed { get; private set; }

    /// <summary>Whether the weapon is on its way into or out of the sheath.</summary>
    public bool Sheathing => _sheathFor > 0f;
    float _sheathFor;
    const float SheathSeconds = 0.45f;

    /// <summary>How far the reach has gone, 0 to 1; the weapon changes place at half way.</summary>
    public float SheatheProgress => Sheathing ? 1f - _sheathFor / SheathSeconds : 0f;

    /// <summary>How far the hand has gone toward the sheath: there at half way, back by the end.</summary>
    public float SheathReach => Sheathing ? MathF.Sin(MathF.PI * SheatheProgress) : 0f;

    /// <summary>The draw's glide, while it runs: how far along it is.</summary>
    public float? DrawGlide => _drawGlideFor > 0f ? 1f - _drawGlideFor / MathF.Max(0.01f, CombatTuning.Current.DrawGlideSeconds) : null;
    // The share of the way the drawn weapon still has to go from its place to the fist: 1 on the draw, 0 in the fist.
    public float? DrawGlideShare => DrawGlide is { } glide ? 1f - SwingContact.Ease(glide) : null;
    float _drawGlideFor;

    /// <summary>Puts the weapon away, or draws it; refused while busy.</summary>
    public bool TryToggleSheathe()
    {
        if (!IsAlive || Sheathing || IsSwinging || Blocking || IsAiming || Sheaths.SlotFor(Equipment.MainHand) == SheathSlot.None) return false;
        // The hand reaches for the weapon's place; the weapon goes there, or comes out, when it gets there.
        Sheathed = !WeaponStowed;
        _sheathFor = SheathSeconds;
        if (!Sheathed)
        {
            WeaponIdleSeconds = 0f;
            ResetChain();
        }
        return true;
    }

    public void DrawWeapon()
    {
        if (!WeaponStowed && !Sheathed) return;
        WeaponStowed = false;
        Sheathed = false;
        _sheathFor = 0f;
        // The idle count starts over when the weapon comes out.
        WeaponIdleSeconds = 0f;
        _drawGlideFor = CombatTuning.Current.DrawGlideSeconds;
        // A drawn weapon opens its chain afresh.
        ResetChain();
    }

    void TickSheath(float dt)
    {
        if (Sheathing)
        {
            _sheathFor = MathF.Max(0f, _sheathFor - dt);
            // The weapon changes place once, when the hand reaches it.
            if (!Sheathing || SheatheProgress >= 0.5f) WeaponStowed = Sheathed;
        }
        _drawGlideFor = MathF.Max(0f, _drawGlideFor - dt);
        // A weapon left out with nothing done is put away by itself, with the same reach as H.
        if (!WeaponStowed && WeaponIdleSeconds >= IdleSheathSeconds) TryToggleSheathe();
    }

    /// <summary>How long a drawn weapon waits with nothing done before it is put away.</summary>
    const float IdleSheathSeconds = 15f;
}
