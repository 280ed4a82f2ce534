using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// A machine in the world: a car, a boat or a plane.
///
/// The simulation keeps its place, facing and speed; a boat additionally rides
/// the swell, heels to the wind, lays a wake and swings its lanterns, and a
/// plane climbs, dives and stalls.
/// </summary>
public sealed class Vehicle
{
    /// <summary>Which kind of machine this is: boats and planes take their own drives.</summary>
    public required VehicleKind Kind { get; init; }

    public string OwnerName = "";

    /// <summary>Whether a gust adds to a boat's headway while it sails ahead.</summary>
    public bool GustPushes = true;

    int id;
    public required int Id { get => id; init => id = value; }

    /// <summary>The blueprint it was built from: seat, vent, hull and lanterns are read off it.</summary>
    public required VehicleBlueprint Machine { get; init; }

    public bool Scenery { get; set; }

    public bool FarSeen { get; set; }

    public Vector3 Position;

    /// <summary>Radians about up: the way the engine is pointing, so the way you drive.</summary>
    public float Facing;

    /// <summary>Radians the wheels have turned, wrapped to one turn.</summary>
    public float Roll;

    /// <summary>
    /// Radians of lean to the side: a plane coming round, or a boat heeling
    /// and rolling on the swell. The nose's dip is <see cref="Pitch"/>.
    /// </summary>
    public float Bank;

    /// <summary>The bank the driver asks for on top of the turn's own, while flying.</summary>
    public float BankTrim;

    const float MaxBank = 0.3f;
    const float BankFollow = 4.2f;
    float _previousFacing;

    /// <summary>The engine's spinning part, radians; it only turns while ridden.</summary>
    public float Whirl;

    /// <summary>How hard it is being driven, <c>0</c> to <c>1</c>.</summary>
    public float Throttle;

    /// <summary>Whether a hand is on it.</summary>
    public bool Ridden;

    /// <summary>Whether the hull is on water.</summary>
    public bool Afloat;

    /// <summary>Whether the hull has run onto the ground.</summary>
    public bool Aground;

    public bool Remote;

    public bool Locked;

    public long OwnerId;

    public int NetId;

    public bool Burning;

    /// <summary>Speed through the air, metres a second.</summary>
    public float Airspeed;

    /// <summary>Radians of nose up.</summary>
    public float Pitch;

    public const float PitchLimit = 0.9f;
    public const float StallSpeedMetres = 13f;
    public const float TakeoffSpeedMetres = 15f;
    public const float ClimbSpeedMetres = 19f;
    public const float RecoverSpeedMetres = 17f;
    public const float MaxSpeedMetres = 38f;

    public const float BoatTopSpeedMetres = 19f;
    public const float BoatAsternMetres = 2.5f;
    public const float BoatCruiseAccel = 2.6f;
    public const float BoatPressAccel = 0.8f;
    public const float BoatEaseBack = 1.2f;
    public const float BoatBrake = 4f;
    public const float BoatAsternAccel = 1.5f;
    public const float BoatCoast = 0.8f;
    public const float BoatCoastPerMetre = 0.08f;
    public const float BoatSkidRate = 4.5f;
    public const float BoatGustPush = 1.4f;
    public const float BoatTurnFollow = 2.4f;

    public const float LanternDamping = 0.06f;
    public const float LanternMaxSwing = 0.9f;
    public const float LanternBounce = 0.35f;
    public const float KnockHeard = 0.2f;

    public string SoundHandle => $"vehicle:{Id}";

    public string SailHandle => $"vehicle:{Id}:sail";

    public bool Settled { get; set; }

    public readonly MachineEffects Effects = new();

    /// <summary>How much of the sea's swell the hull rides, 0 to 1.</summary>
    public float SwellShare = 1f;

    public struct WakeRipple
    {
        public Vector3 At;
        public float Heading;
        public float Speed;
        public float Age;
        public float Life;
        public int Seed;
    }

    public struct WindStreak
    {
        public Vector3 At;
        public Vector3 Velocity;
        public float Length;
        public float Age;
        public float Life;
    }

    /// <summary>How far a boat must run before it lays another ripple.</summary>
    public static readonly float WakeSpacing = WorldScale.ToVoxels(0.45f);

    /// <summary>Speed through the water, metres a second; negative astern.</summary>
    public float Headway;

    /// <summary>How far the sail is swung out to the side.</summary>
    public float SailSwing;

    /// <summary>How full the sail is.</summary>
    public float SailFill;

    /// <summary>How much the sail flutters.</summary>
    public float SailFlutter;

    /// <summary>The running phase of the sail's flutter, radians.</summary>
    public float SailPhase;

    /// <summary>Radians: which way the wind blows across the deck, eased.</summary>
    public float Vane;

    /// <summary>The seconds since the current gust began.</summary>
    float _gustAge;

    /// <summary>How long the live gust runs, seconds; zero while there is none.</summary>
    float _gustLength;

    /// <summary>Seconds until the next gust may begin.</summary>
    float _gustIn = 4f;

    /// <summary>The dice the gusts roll with: seeded by the id, so a fleet gusts apart.</summary>
    Random? _dice;

    /// <summary>
    /// +1 or -1: the side the wind sits on, flipped only once it clearly comes
    /// onto the other.
    /// </summary>
    float _leeward = 1f;

    /// <summary>How far to lee the hull is over, radians.</summary>
    public float Heel;

    /// <summary>How far up the hull is drawn from its position, following the swell.</summary>
    public float DrawLift;

    /// <summary>How far the hull rides the swell: 0 out of the water, 1 afloat, eased between.</summary>
    float _wet;

    /// <summary>How long a wake ripple lives, seconds.</summary>
    public const float WakeSeconds = 2.8f;

    /// <summary>Distance run since the last ripple.</summary>
    float _wakeRun;

    /// <summary>Laid so far, to seed each ripple.</summary>
    int _wakeLaid;

    /// <summary>Angle and rate for each lantern: across the beam, then fore and aft.</summary>
    float[] _swing = [];
    float _swingFacing;
    float _swingHeadway;
    bool _swingPrimed;
    float _creakQuiet;
    float _knockQuiet;

    /// <summary>Whether the sail points too close into the wind to fill.</summary>
    public bool Luffing { get; private set; }

    /// <summary>How much of a gust is blowing, 0..1, rising over a moment and dropping at the end.</summary>
    public float Gust { get; private set; }

    /// <summary>Whether a gust began this tick.</summary>
    public bool GustBegan { get; private set; }

    public bool Stalled { get; private set; }

    public bool Airborne { get; private set; }

    public bool LanternCreaked { get; private set; }

    public float CreakStrength { get; private set; }

    public bool LanternKnocked { get; private set; }

    public float KnockStrength { get; private set; }

    /// <summary>The wake ripples behind it, newest last, laid by distance run.</summary>
    public readonly List<WakeRipple> Wake = [];

    /// <summary>The streaks of wind blown past a boat during a gust.</summary>
    public readonly List<WindStreak> Streaks = [];

    public float ClimbRateMetres => MathF.Sin(Pitch) * Airspeed;

    public float GroundSpeedMetres => MathF.Cos(Pitch) * Airspeed;

    public Vector3 DrawnPosition => Position + new Vector3(0f, DrawLift, 0f);

    public SailPose SailPose => new(SailSwing, SailFill, _leeward, SailFlutter, SailPhase, Vane);

    /// <summary>Takes on what a peer reported for a vehicle it drives.</summary>
    public void ApplyRemote(Vector3 position, float facing, float pitch, float speed, float throttle, bool ridden, bool afloat, bool aground, bool airborne, bool stalled, bool burning)
    {
        Position = position;
        Facing = facing;
        Throttle = throttle;
        Ridden = ridden;
        Burning = burning;
        if (Kind == VehicleKind.Boat)
        {
            Headway = speed;
            Afloat = afloat;
            Aground = aground;
            return;
        }
        if (Kind == VehicleKind.Plane)
        {
            Airspeed = MathF.Max(0f, speed);
            Pitch = pitch;
            Airborne = airborne;
            Stalled = stalled;
        }
    }

    /// <summary>One step of a plane's speed and pitch.</summary>
    public void Fly(float dt, bool throttle, bool brake, bool onGround, float wantedPitch, bool holding)
    {
        // Idling without a brake still gives a little thrust; braking can make it negative.
        float thrust = (throttle ? 11f : 0.8f) - (brake ? 9f : 0f);
        // Letting go of both throttle and hold cuts thrust entirely.
        if (!holding && !throttle) thrust = 0f;
        // Drag grows with the square of speed: at 20 m/s it is 0.055*400/10 = 2.2.
        float drag = 0.055f * Airspeed * Airspeed / 10f;
        if (onGround && !throttle) drag += 6f;
        // Nose up bleeds speed and nose down gains it, 13 per radian-sine.
        float slope = -MathF.Sin(Pitch) * 13f;
        Airspeed = Math.Clamp(Airspeed + (thrust - drag + slope) * dt, 0f, MaxSpeedMetres);
        Airborne = !onGround;

        if (onGround)
        {
            // Nose down on the ground drags it to a halt.
            if (Pitch < -0.05f) Airspeed *= MathF.Max(0f, 1f - dt * 4f);
            // Below takeoff speed on the ground the nose eases level and no stall is ever
            // reported.
            if (Airspeed < TakeoffSpeedMetres)
            {
                Stalled = false;
                Pitch += (0f - Pitch) * MathF.Min(1f, dt * 4f);
                return;
            }
        }

        // Hysteresis: once stalled it must reach 17 m/s to recover, though it stalls only below
        // 13.
        Stalled = Airspeed < (Stalled ? RecoverSpeedMetres : StallSpeedMetres);
        float wanted = Math.Clamp(wantedPitch, -PitchLimit, PitchLimit);
        if (Stalled) wanted = MathF.Min(wanted, 0f);

        // Below stall speed the nose drops of its own accord.
        float lift = Math.Clamp(Airspeed / StallSpeedMetres, 0f, 1f);
        float authority = lift * lift * lift;
        // Authority is speed/stall cubed: at half stall speed it is 0.125, so the nose is mostly
        // pulled toward -0.85.
        float target = wanted * authority + -0.85f * (1f - authority);
        float follow = 1.2f + 2.6f * authority;
        Pitch += (target - Pitch) * MathF.Min(1f, dt * follow);
    }

    public Vector3 SeatWorld(VehicleRig rig) =>
        rig.WorldPoint(new Vector3((float)Machine.SeatX, (float)Machine.SeatY, (float)Machine.SeatZ), DrawnPosition, Facing, Pitch, Bank);

    public Vector3 VentWorld(VehicleRig rig) =>
        rig.WorldPoint(new Vector3((float)Machine.VentX, (float)Machine.VentY, (float)Machine.VentZ), DrawnPosition, Facing, Pitch, Bank);

    /// <summary>Turns the wheels by the distance run, and the engine while ridden.</summary>
    public void Advance(float dt, float travelled, float wheelRadius)
    {
        if (wheelRadius > 0.001f) Roll += travelled / wheelRadius;
        UpdateBank(dt);
        float spin = Ridden ? 6f + 34f * Throttle : 0f;
        Whirl += spin * dt;
        // Wrapped to keep the angles small so float precision does not drift over long runs.
        Roll = MathF.IEEERemainder(Roll, MathF.Tau);
        Whirl = MathF.IEEERemainder(Whirl, MathF.Tau);
    }

    void UpdateBank(float dt)
    {
        if (dt <= 0f) return;
        // The facing change is wrapped so crossing ±π does not read as a full-turn spin.
        float turnRate = MathF.IEEERemainder(Facing - _previousFacing, MathF.Tau) / dt;
        // Recorded before the boat return, so a boat's previous facing stays current too.
        _previousFacing = Facing;
        float target = 0f;

        // A boat's bank is the sea's and the wind's, set in Rock.
        if (Kind == VehicleKind.Boat) return;

        if (Machine.Flies && Ridden && Airborne)
        {
            float grip = Math.Clamp(Airspeed / StallSpeedMetres, 0f, 1.2f);
            target = Math.Clamp(turnRate * MaxBank + BankTrim, -MaxBank, MaxBank) * grip;
        }
        // Exponential follow, independent of frame rate.
        Bank += (target - Bank) * (1f - MathF.Exp(-BankFollow * dt));
    }

    /// <summary>One step of a boat's headway.</summary>
    public void Sail(float dt, bool ahead, bool astern, bool press, float cruiseMetres)
    {
        float cruise = Math.Clamp(cruiseMetres, 1f, BoatTopSpeedMetres);
        if (Afloat)
        {
            // Holding press aims for top speed; otherwise the cruise, clamped to 1..top.
            float wanted = ahead ? (press ? BoatTopSpeedMetres : cruise) : astern ? -BoatAsternMetres : 0f;
            if (wanted > Headway)
            {
                // Coming up from astern: braking when driving ahead, else coasting, which is
                // stronger the faster it goes astern.
                float rise = Headway < 0f
                    ? (ahead ? BoatBrake : BoatCoast + BoatCoastPerMetre * -Headway)
                    : Headway < cruise ? BoatCruiseAccel : BoatPressAccel;
                Headway = MathF.Min(wanted, Headway + rise * dt);
            }
            else if (wanted < Headway)
            {
                // Slowing from ahead: brake if astern is held, ease back if still ahead but above
                // the wanted speed, else coast.
                float fall = Headway > 0f
                    ? (astern ? BoatBrake : ahead ? BoatEaseBack : BoatCoast + BoatCoastPerMetre * Headway)
                    : BoatAsternAccel;
                Headway = MathF.Max(wanted, Headway - fall * dt);
            }
            if (GustPushes && Gust > 0f && ahead && Headway > 0f)
                Headway += BoatGustPush * Gust * dt;
        }
        else if (Aground)
        {
            // On the ground the speed decays exponentially and snaps to zero below 0.05 so it does
            // not creep forever.
            Headway *= MathF.Exp(-BoatSkidRate * dt);
            if (MathF.Abs(Headway) < 0.05f) Headway = 0f;
        }
        Headway = Math.Clamp(Headway, -BoatAsternMetres, BoatTopSpeedMetres);
        // Throttle here is a readout of speed, not an input.
        Throttle = Math.Clamp(MathF.Abs(Headway) / BoatTopSpeedMetres, 0f, 1f);
    }

    /// <summary>Sets the sail and the heel to the wind the boat feels.</summary>
    public void Trim(float dt, Vector2 wind, bool sailing = false)
    {
        if (dt <= 0f) return;
        if (_dice == null)
        {
            // Seeded from the id so each boat gusts on its own schedule, yet repeatably.
            _dice = new Random(Id * 7919 + 17);
            _gustIn = 5f + (float)_dice.NextDouble() * 7f;
        }

        Vector2 forward = new(MathF.Cos(Facing), MathF.Sin(Facing));
        Vector2 side = new(-MathF.Sin(Facing), MathF.Cos(Facing));
        // Apparent wind: the boat's own motion through the air, scaled by 0.08, is taken off the
        // true wind.
        Vector2 apparent = wind - forward * (Headway * 0.08f);
        float along = Vector2.Dot(apparent, forward);
        float across = Vector2.Dot(apparent, side);
        float strength = apparent.Length();
        // Angle off the wind, 0 when sailing straight into it; with almost no wind it is taken as
        // a beam reach.
        float offWind = strength > 0.05f ? MathF.Acos(Math.Clamp(-along / strength, -1f, 1f)) : MathF.PI / 2f;

        // The ±0.35 dead band keeps the sail from flipping sides while the wind is near dead ahead
        // or astern.
        if (across > 0.35f) _leeward = 1f;
        else if (across < -0.35f) _leeward = -1f;

        Luffing = !sailing && strength > 0.3f && offWind < 0.55f;
        // A sail below 0.52 radians off the wind does not swing out; with sailing set it always
        // swings at least 0.12.
        float swingOut = Math.Clamp((offWind - 0.52f) * 0.62f, sailing ? 0.12f : 0f, 1.4f);
        float swing = Luffing ? MathF.Sin(SailPhase * 0.35f) * 0.08f : _leeward * swingOut;

        UpdateGust(dt, strength);

        float push = Math.Clamp(strength / 7f, 0.2f, 1.25f);
        float fill = Luffing ? 0.1f : Math.Clamp(push, sailing ? 0.7f : 0.3f, 1.2f) + Gust * 0.45f;
        float flutter = Luffing ? 1.7f : 0.25f + 0.35f * (1.2f - MathF.Min(fill, 1.2f)) + 0.9f * Gust;
        SailSwing += (swing - SailSwing) * (1f - MathF.Exp(-1.8f * dt));
        SailFill += (fill - SailFill) * (1f - MathF.Exp(-3.2f * dt));
        SailFlutter += (flutter - SailFlutter) * (1f - MathF.Exp(-4f * dt));
        // The phase wraps at 40π so the 0.35 and 1.7 multiples used on it stay smooth across the
        // wrap.
        SailPhase = MathF.IEEERemainder(SailPhase + dt * (6.5f + 7f * Gust + (Luffing ? 6f : 0f)), 125.66371f);

        if (strength > 0.1f)
        {
            float vaneTarget = MathF.Atan2(across, -along) + MathF.Sin(SailPhase * 1.7f) * 0.12f;
            // The angle difference is wrapped so the vane eases the short way round.
            Vane += MathF.IEEERemainder(vaneTarget - Vane, MathF.Tau) * (1f - MathF.Exp(-6f * dt));
        }

        // Heel is capped at 0.26 radians and lies to lee.
        float heel = Luffing ? 0f : _leeward * Math.Clamp(SailFill * push * 0.11f + Gust * 0.09f, 0f, 0.26f);
        if (Aground) heel = 0f;
        Heel += (heel - Heel) * (1f - MathF.Exp(-2.2f * dt));
    }

    void UpdateGust(float dt, float strength)
    {
        GustBegan = false;
        if (_gustLength > 0f)
        {
            _gustAge += dt;
            float through = _gustAge / _gustLength;
            // Gust shape: ramps up over the first 15%, holds until 45%, then falls to zero over
            // the remaining 55%.
            Gust = through < 0.15f ? through / 0.15f
                : through < 0.45f ? 1f
                : MathF.Max(0f, 1f - (through - 0.45f) / 0.55f);
            if (_gustAge >= _gustLength)
            {
                _gustLength = 0f;
                Gust = 0f;
            }
            return;
        }

        _gustIn -= dt;
        if (_gustIn > 0f) return;

        // Stronger wind gusts more often.
        float windy = Math.Clamp(strength / 10f, 0f, 1f);
        // Only reached once Trim has created the dice, so it is never null here.
        _gustLength = 2.2f + (float)_dice!.NextDouble() * 1.4f;
        _gustAge = 0f;
        // In calm air the next gust is 7 to 16 s away; in wind of 10 or more, 4 to 9 s.
        _gustIn = 7f - 3f * windy + (float)_dice.NextDouble() * (9f - 4f * windy);
        GustBegan = true;
    }

    /// <summary>Lifts, pitches and rolls a boat on the swell.</summary>
    public void Rock(float dt, float time)
    {
        if (Kind != VehicleKind.Boat) return;

        BoatHull hull = BoatHull.Of(Machine);
        int span = VehicleBodies.Span(Machine).Item1;
        float voxel = 0.25f;
        // Wetness only eases while afloat or aground; in the air it holds its last value.
        if (Afloat || Aground)
            _wet += ((Afloat ? 1f : 0f) - _wet) * (1f - MathF.Exp(-5f * dt));

        float x = Position.X, z = Position.Z;
        float y = Position.Y;
        // Bow and stern positions in metres along the hull, measured from its centre.
        float bow = (hull.BowX + 1 - span / 2) * voxel;
        float stern = (hull.SternX - span / 2) * voxel;
        float halfBeam = MathF.Max(0.5f, hull.HalfBeam * voxel);

        float middle = SwellAt(0f, 0f);
        // The position's Y cancels out, leaving the swell at the middle less 0.2 and the waterline
        // depth.
        float lift = y - 0.2f + middle - hull.Waterline * voxel - y;
        DrawLift = lift * _wet;

        // Pitch follows the slope of the sea between bow and stern, damped to 85%; the run is at
        // least 1 so a short hull does not tip sharply.
        float pitch = MathF.Atan2(SwellAt(bow, 0f) - SwellAt(stern, 0f), MathF.Max(1f, bow - stern)) * 0.85f;
        float roll = MathF.Atan2(SwellAt(0f, -halfBeam) - SwellAt(0f, halfBeam), halfBeam * 2f) * 0.85f;
        float most = WaterSwell.Storm > 0f ? 0.36f : 0.2f;
        Pitch = Math.Clamp(pitch, -most, most) * _wet;
        // Heel is added in full while the swell roll fades with wetness.
        Bank = Heel + Math.Clamp(roll, -most, most) * _wet;

        // The sea's height at a point given in the boat's own frame.
        float SwellAt(float at, float side)
        {
            float sx = x + MathF.Cos(Facing) * at - MathF.Sin(Facing) * side;
            float sz = z + MathF.Sin(Facing) * at + MathF.Cos(Facing) * side;
            return (WaterSwell.Wave(sx, sz, time) * 0.2f + WaterSwell.StormLift(sx, sz, time)) * SwellShare;
        }
    }

    /// <summary>Brings sail and hull straight to where they would have eased to.</summary>
    public void Settle(float time, Vector2 wind)
    {
        _wet = Afloat ? 1f : 0f;
        // 90 steps of 1/30 s is three seconds of easing, enough for the sail to settle before it
        // is drawn.
        for (int i = 0; i < 90; i++)
            Trim(1f / 30f, wind);
        Rock(1f / 60f, time);
    }

    /// <summary>Ages the wake and lays a new ripple at the stern every so many metres.</summary>
    public void Churn(float dt, float travelled)
    {
        // Walked backwards so RemoveAt does not skip entries.
        for (int i = Wake.Count - 1; i >= 0; i--)
        {
            WakeRipple ripple = Wake[i];
            ripple.Age += dt;
            if (ripple.Age >= ripple.Life) Wake.RemoveAt(i);
            else Wake[i] = ripple;
        }

        // Too slow or off the water: the run resets, so a restart does not lay a ripple at once.
        if (Kind != VehicleKind.Boat || !Afloat || MathF.Abs(Headway) < 0.6f)
        {
            _wakeRun = 0f;
            return;
        }

        _wakeRun += travelled;
        if (_wakeRun < WakeSpacing) return;
        // The remainder is kept so the spacing holds across ticks; a run over twice the spacing
        // still lays only one ripple.
        _wakeRun %= WakeSpacing;

        BoatHull hull = BoatHull.Of(Machine);
        int span = VehicleBodies.Span(Machine).Item1;
        float voxel = 0.25f;

        // Laid behind the end that trails: the stern going ahead, the bow astern.
        float behind = Headway >= 0f ? (hull.SternX - span / 2) * voxel : (hull.BowX + 1 - span / 2) * voxel;
        Wake.Add(new WakeRipple
        {
            At = Position + new Vector3(MathF.Cos(Facing) * behind, 0f, MathF.Sin(Facing) * behind),
            Heading = Headway >= 0f ? Facing : Facing + MathF.PI,
            Speed = MathF.Abs(Headway),
            Life = WakeSeconds,
            Seed = _wakeLaid++,
        });
        // Capped at 96 ripples, dropping the oldest.
        if (Wake.Count > 96) Wake.RemoveAt(0);
    }

    public LanternPose LanternPoseAt(int index)
    {
        // Each lantern takes four floats: side angle, side rate, fore angle, fore rate.
        if (index * 4 + 2 >= _swing.Length) return default;
        return new LanternPose(_swing[index * 4], _swing[index * 4 + 2]);
    }

    public LanternPose[] LanternPoses()
    {
        var poses = new LanternPose[Machine.Lanterns.Count];
        for (int i = 0; i < poses.Length; i++)
            poses[i] = LanternPoseAt(i);
        return poses;
    }

    /// <summary>
    /// Swings each lantern as a pendulum after the hull's lean, its turning and
    /// its speeding up, and reports a creak or a knock against its stops.
    /// </summary>
    public void Swing(float dt, float time, float wind)
    {
        LanternCreaked = false;
        LanternKnocked = false;
        int count = Machine.Lanterns.Count;
        // A change in lantern count resizes the state and primes it again.
        if (_swing.Length != count * 4)
        {
            _swing = new float[count * 4];
            _swingPrimed = false;
        }
        if (count == 0 || dt <= 0f) return;

        // On the first tick turn and surge are taken as zero, so there is no spurious kick from
        // stale state.
        float turn = _swingPrimed ? MathF.IEEERemainder(Facing - _swingFacing, MathF.Tau) / dt : 0f;
        float surge = _swingPrimed ? (Headway - _swingHeadway) / dt : 0f;
        _swingFacing = Facing;
        _swingHeadway = Headway;
        turn = Math.Clamp(turn, -3f, 3f);
        float surgeAccel = Math.Clamp(surge, -15f, 15f);
        // Centripetal lean: speed times turn rate over g.
        float sideLean = MathF.Atan(Math.Clamp(Headway * turn, -15f, 15f) / 9.81f);
        float foreLean = MathF.Atan(surgeAccel / 9.81f);
        float sea = Afloat ? Math.Clamp(0.15f + MathF.Abs(Headway) / 12f + wind / 12f, 0f, 1.2f) : 0f;
        float voxel = 0.125f;

        _creakQuiet = MathF.Max(0f, _creakQuiet - dt);
        _knockQuiet = MathF.Max(0f, _knockQuiet - dt);

        IReadOnlyList<ShipLantern.Stops> stops = BoatHull.Of(Machine).LanternStops;
        for (int h = 0; h < count; h++)
        {
            VehicleLanternData lantern = Machine.Lanterns[h];
            ShipLantern.Stops stop = h < stops.Count ? stops[h] : ShipLantern.Stops.Free;
            float length = MathF.Max(0.1f, ShipLantern.Drop(lantern) * voxel);
            // Pendulum rate sqrt(g/L): a 1 m drop swings at about 3.13 rad/s.
            float rate = MathF.Sqrt(9.81f / length);
            float phase = h * 1.7f;
            float sway = 0.035f * sea;
            float sideRest = Bank - sideLean + sway * (MathF.Sin(time * rate * 0.55f + phase) + 0.6f * MathF.Sin(time * rate * 1.45f + phase * 2.3f));
            float foreRest = -Pitch - foreLean + sway * 0.7f * MathF.Sin(time * rate * 0.62f + phase * 1.3f);
            int at = h * 4;

            if (!_swingPrimed)
            {
                _swing[at] = Math.Clamp(sideRest, stop.SideLow, stop.SideHigh);
                _swing[at + 2] = Math.Clamp(foreRest, stop.ForeLow, stop.ForeHigh);
                _swing[at + 1] = 0f;
                _swing[at + 3] = 0f;
            }
            else
            {
                float rateBefore = _swing[at + 1];
                float knock = 0f;
                bool stopped = false;
                // Sub-stepped at up to 120 Hz so a stiff short pendulum stays stable at low frame
                // rates.
                int steps = Math.Max(1, (int)MathF.Ceiling(dt * 120f));
                float step = dt / steps;
                for (int s = 0; s < steps; s++)
                {
                    ref float side = ref _swing[at];
                    ref float sideRate = ref _swing[at + 1];
                    ref float fore = ref _swing[at + 2];
                    ref float foreRate = ref _swing[at + 3];
                    sideRate += (-rate * rate * (side - sideRest) - 0.12f * rate * sideRate) * step;
                    foreRate += (-rate * rate * (fore - foreRest) - 0.12f * rate * foreRate) * step;
                    side += sideRate * step;
                    fore += foreRate * step;
                    stopped |= Stop(ref side, ref sideRate, stop.SideLow, stop.SideHigh, ref knock);
                    stopped |= Stop(ref fore, ref foreRate, stop.ForeLow, stop.ForeHigh, ref knock);
                }

                // If the integration still blows up, the lantern snaps back to rest.
                if (!float.IsFinite(_swing[at]) || !float.IsFinite(_swing[at + 2]))
                {
                    _swing[at] = sideRest;
                    _swing[at + 1] = 0f;
                    _swing[at + 2] = foreRest;
                    _swing[at + 3] = 0f;
                }

                // The knock is scaled by length, so the same angular rate on a longer drop hits
                // harder.
                float blow = knock * length;
                if (blow > KnockHeard && _knockQuiet <= 0f)
                {
                    LanternKnocked = true;
                    KnockStrength = MathF.Min(1f, blow / 1.2f);
                    _knockQuiet = 0.15f;
                }

                // A creak where the swing turns back well away from rest.
                float away = MathF.Abs(_swing[at] - sideRest);
                // A sign change in the side rate marks the turn back, and a bounce off a stop is
                // not counted.
                if (MathF.Sign(rateBefore) != MathF.Sign(_swing[at + 1]) && !stopped && away > 0.12f && _creakQuiet <= 0f)
                {
                    LanternCreaked = true;
                    CreakStrength = MathF.Min(1f, away / 0.4f);
                    _creakQuiet = 0.5f;
                }
            }
        }
        _swingPrimed = true;
    }

    /// <summary>
    /// Holds a swing within its stops, bouncing it back off one; a stop at the
    /// full swing only halts it. Whether it bounced.
    /// </summary>
    static bool Stop(ref float angle, ref float rate, float low, float high, ref float knock)
    {
        if (angle > high)
        {
            angle = high;
            if (rate <= 0f) return false;
            // A stop at or beyond 0.9, the full swing, absorbs the motion without a knock.
            if (high >= 0.899f)
            {
                rate = 0f;
                return false;
            }
            knock = MathF.Max(knock, rate);
            // Rebounds with 35% of the incoming rate.
            rate = -rate * LanternBounce;
            return true;
        }
        if (angle < low)
        {
            angle = low;
            if (rate >= 0f) return false;
            if (low <= -0.899f)
            {
                rate = 0f;
                return false;
            }
            knock = MathF.Max(knock, -rate);
            rate = -rate * LanternBounce;
            return true;
        }
        return false;
    }

    /// <summary>Sets every lantern swinging, alternate ones to opposite sides.</summary>
    public void JoltLanterns(float strength)
    {
        for (int i = 0; i + 3 < _swing.Length; i += 4)
        {
            _swing[i + 3] += strength * 2.2f;
            _swing[i + 1] += strength * 0.8f * (i / 4 % 2 == 0 ? 1f : -1f);
        }
    }

    /// <summary>Moves the wind streaks on, and blows new ones past a boat while a gust lasts.</summary>
    public void Blow(float dt, Vector2 wind)
    {
        for (int i = Streaks.Count - 1; i >= 0; i--)
        {
            WindStreak streak = Streaks[i];
            streak.Age += dt;
            if (streak.Age >= streak.Life)
            {
                Streaks.RemoveAt(i);
            }
            else
            {
                streak.At += streak.Velocity * dt;
                Streaks[i] = streak;
            }
        }

        if (Kind != VehicleKind.Boat || Gust < 0.2f || Streaks.Count >= 40) return;
        // Blow can run before Trim, so the dice are made here with the same seed.
        _dice ??= new Random(Id * 7919 + 17);

        Vector2 downwind = wind.LengthSquared() > 0.01f
            ? Vector2.Normalize(wind)
            : new Vector2(-MathF.Cos(Facing), -MathF.Sin(Facing));
        Vector3 along = new(downwind.X, 0f, downwind.Y);
        Vector3 across = new(-downwind.Y, 0f, downwind.X);

        // At full gust 14 streaks a second are expected; the whole part of due is laid and the
        // fraction by chance.
        float due = 14f * Gust * dt;
        while (due > 0f)
        {
            // Past 1 the roll always passes; under 1 it lays a streak with probability due.
            if ((float)_dice.NextDouble() > due) break;
            due--;
            float speed = 9f + 6f * Gust;
            Streaks.Add(new WindStreak
            {
                At = Position
                    + across * WorldScale.ToVoxels(((float)_dice.NextDouble() - 0.5f) * 14f)
                    - along * WorldScale.ToVoxels(4f + (float)_dice.NextDouble() * 6f)
                    + Vector3.UnitY * WorldScale.ToVoxels(0.6f + (float)_dice.NextDouble() * 5f),
                Velocity = along * WorldScale.ToVoxels(speed),
                Length = WorldScale.ToVoxels(1.2f + (float)_dice.NextDouble() * 1.4f),
                Life = 0.6f + (float)_dice.NextDouble() * 0.5f,
            });
        }
    }
}

/// <summary>Everything a vehicle needs to be put back where it was.</summary>
public sealed class SavedVehicle
{
    public int Id { get; set; }
    public string Kind { get; set; } = "Car";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Facing { get; set; }

    public string Design { get; set; } = "";
}

public sealed class VehicleFleet
{
    public int NextId = 1;
    public readonly List<Vehicle> Vehicles = [];
}
