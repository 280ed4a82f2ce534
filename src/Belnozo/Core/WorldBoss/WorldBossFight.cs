using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// One instance holds a whole fight. Its Random is seeded in the constructor and drives pillar
/// layouts, move choices, spread, chunk shapes and flyer timings, so two instances built with the
/// same seed and fed the same calls make the same choices. Distances in the fields below are in
/// voxels: V converts metres, and B (further down) first scales tuned metres by the boss's size.
/// </summary>
public sealed class WorldBossFight
{
    /// <summary>
    ///     How close a captain's chest has to be to the orb to strike it.
    /// </summary>
    public static readonly float OrbReach = V(2.6f);

    /// <summary>
    ///     The pickup floats this far above the top of the last pillar.
    /// </summary>
    public static readonly float OrbFloat = V(1.2f);

    /// <summary>
    ///     The orb, in voxels a second.
    /// </summary>
    public static readonly float OrbSpeed = V(42f);

    /// <summary>
    ///     The hull, from its belly to the tip of a wing.
    /// </summary>
    public static readonly float PlaneRadius = V(3.2f);

    /// <summary>
    ///     How fast a rained stone falls.
    /// </summary>
    private static readonly float FallSpeed = V(36f);

    /// <summary>
    /// Sphere radius used when a round's segment is tested against a flyer, both in TickRounds and
    /// when AimPoint looks for something to converge on.
    /// </summary>
    public static readonly float FlyerRadius = V(2.5f);

    /// <summary>
    /// Speed added to a flyer's Knock along the round's direction on each hit; TickFlyers moves the
    /// flyer by Knock and decays it by exp(-4 dt), so it falls to about a third in a quarter
    /// second.
    /// </summary>
    public static readonly float FlyerKnock = V(6f);
    /// <summary>
    /// How far ahead of the plane, along its forward line, a wheeling flyer steers to. A flyer also
    /// needs to be more than 0.6 of this ahead before it may begin a run.
    /// </summary>
    public static readonly float FlyerAhead = V(120f);
    /// <summary>
    /// Sideways offset from the plane's line for the wheeling spot, multiplied by the flyer's Side
    /// of +1 or -1.
    /// </summary>
    public static readonly float FlyerAside = V(4f);

    /// <summary>
    /// Speed while wheeling and while breaking away after a run.
    /// </summary>
    public static readonly float FlyerWheelSpeed = V(90f);

    /// <summary>
    /// Speed of a flyer's run at the plane; it is also part of the lead time when a run begins.
    /// </summary>
    public static readonly float FlyerRunSpeed = V(26f);

    /// <summary>
    /// Muzzle speed of the plane's rounds. Multiplied by RoundLife it gives the longest reach
    /// AimPoint tests along the line of sight.
    /// </summary>
    public static readonly float RoundSpeed = V(650f);

    /// <summary>
    ///     Where rounds converge when nothing in front of them does.
    /// </summary>
    public static readonly float ConvergeAt = V(320f);

    public static readonly float FlyerSpeed = V(30f);

    /// <summary>
    /// Drift is the heart's speed measured in the boss's own frame divided by this, so a Drift
    /// length of 1 means the boss is moving at this speed.
    /// </summary>
    public static readonly float DriftFull = V(30f);

    /// <summary>
    /// The nearest AimPoint will converge, even when something lies closer on the line of sight.
    /// </summary>
    public static readonly float RangeNearest = V(12f);

    /// <summary>
    ///     How much each step of the climb rises over the one before it.
    /// </summary>
    public const int PillarStep = 2;

    /// <summary>
    ///     An ordinary pillar is three across; the top one is four.
    /// </summary>
    public const int PillarSize = 3;

    /// <summary>
    /// The last pillar of a climb uses this size; it carries the orb.
    /// </summary>
    public const int TopPillarSize = 4;

    /// <summary>
    ///     The least and the most distance from one pillar to the next.
    /// </summary>
    public const float PillarSpacingLeast = 5;

    /// <summary>
    /// LayPillars draws a gap of 5 plus a random fraction of the difference between these two, so
    /// gaps fall between 5 and 6 before any pushing out.
    /// </summary>
    public const float PillarSpacingMost = 6;

    /// <summary>
    ///     Turned this way from the one before, to one side or the other.
    /// </summary>
    public const float StepTurnLeast = 0.75f;

    /// <summary>
    /// A bend is drawn as StepTurnLeast plus up to 0.5, so it lands between StepTurnLeast and this
    /// value, in radians away from the arena's forward direction.
    /// </summary>
    public const float StepTurnMost = 1.25f;

    public const float SameWayTurn = 0.6f;

    /// <summary>
    ///     The time to carry what has risen, and the extra that falls behind it.
    /// </summary>
    public const float PillarRiseSeconds = 1;

    /// <summary>
    /// Pillar i waits i times this long before it starts rising, so the climb goes up from the
    /// first step to the top one.
    /// </summary>
    public const float PillarStagger = 0.4f;

    /// <summary>
    ///     How long to take apart what the climb raised.
    /// </summary>
    public const float PillarSinkSeconds = 1.2f;

    /// <summary>
    /// Seconds after the island stage begins before the first climb is laid.
    /// </summary>
    public const float ClimbAtStart = 2.5f;

    /// <summary>
    /// Seconds after the boss has got back up before the next climb is laid.
    /// </summary>
    public const float ClimbAfterRise = 2.5f;

    /// <summary>
    /// Countdown to the next climb; only runs down while there are no pillars and the boss is not
    /// down.
    /// </summary>
    private float _climbIn;

    /// <summary>
    /// The orb's current velocity in flight, eased toward the crown each tick so it curves in
    /// rather than snapping onto the line.
    /// </summary>
    private Vector3 _orbVelocity;

    /// <summary>
    /// Smallest bend in radians allowed between two successive steps of a climb; Turns rejects
    /// straighter runs.
    /// </summary>
    public const float LeastTurn = 0.4f;
    /// <summary>
    /// The boss's placement (position, facing, pitch, roll and scale); Pose.World maps frame-local
    /// points into the world and every station below is found through it.
    /// </summary>
    public BossPose Pose;
    /// <summary>
    /// The health pool the captain works down during stuns; Health adds the weak points' remaining
    /// health to it.
    /// </summary>
    private float _isleHealth;
    /// <summary>
    /// Seeded once in the constructor; also used by the mirror to invent chunk shapes it is not
    /// sent.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// Last chunk id handed out; pre-incremented, so the first chunk gets 1.
    /// </summary>
    private int _chunkIds;
    /// <summary>
    /// Half-angle in radians of the cone in front of the plane a wheeling flyer must be inside
    /// before it runs.
    /// </summary>
    public const float FlyerRunCone = 0.05f;
    /// <summary>
    /// A flyer wheels at least this long before it may run.
    /// </summary>
    public const float FlyerWheelLeast = 1f;
    /// <summary>
    /// After wheeling this long a flyer runs as soon as it is anywhere in front of the plane, cone
    /// or not.
    /// </summary>
    public const float FlyerWheelMost = 7f;
    public const float FlyerRunMost = 6f;
    /// <summary>
    /// Length of the straight break-away after a run before the flyer wheels again, on the other
    /// side.
    /// </summary>
    public const float FlyerBreakSeconds = 0.5f;
    /// <summary>
    /// Turn rate of a running flyer toward the plane, used as a per-second lerp factor on its
    /// heading.
    /// </summary>
    public const float FlyerRunTurn = 0.6f;
    /// <summary>
    /// Lerp rate per second for a wheeling flyer's velocity toward its course.
    /// </summary>
    public const float FlyerWheelTurn = 3.2f;
    /// <summary>
    /// Seconds a round lives before it counts as expired.
    /// </summary>
    public const float RoundLife = 1f;
    /// <summary>
    /// Rounds per second from both guns together; muzzles alternate, so each fires half of them.
    /// </summary>
    public const float FireRate = 24f;
    /// <summary>
    /// Each component of a round's direction is jittered within plus or minus this before
    /// renormalising.
    /// </summary>
    public const float Spread = 0.006f;
    /// <summary>
    /// Rounds whose index before counting is divisible by this are tracers: the 1st, 4th, 7th and
    /// so on.
    /// </summary>
    public const int TracerEvery = 3;
    /// <summary>
    /// Guns fire only at full Spin, reached this many seconds after the trigger is held from rest.
    /// </summary>
    public const float SpinUpSeconds = 0.28f;
    /// <summary>
    /// At 24 rounds a second this adds 0.168 heat per second, so heat climbs from 0 to 1 in about
    /// 143 rounds, just under 6 seconds.
    /// </summary>
    public const float HeatPerRound = 0.007f;
    /// <summary>
    /// Heat lost per second whenever the guns are not firing at full spin, or while they are locked
    /// out.
    /// </summary>
    public const float CoolPerSecond = 0.36f;
    /// <summary>
    /// An overheated gun stays locked until heat falls to this; from 1 that takes 0.7 / 0.36, about
    /// 1.9 seconds.
    /// </summary>
    public const float CoolTo = 0.3f;
    /// <summary>
    /// Hull damage from one flyer bolt.
    /// </summary>
    public const float BoltDamage = 15f;
    /// <summary>
    /// Hull damage when a flyer comes within 4 metres of the plane; the flyer dies in the ram.
    /// </summary>
    public const float RamDamage = 30f;
    /// <summary>
    /// How far the current rear lifts the heads, set from the roar's strength and clamped to 0.4 to
    /// 1.
    /// </summary>
    private float _rearSize;
    /// <summary>
    /// Yaw limit in radians for a head turning to look at its target.
    /// </summary>
    public const float LookYawMost = 0.4f;
    /// <summary>
    /// Pitch limit in radians for a head looking up or down.
    /// </summary>
    public const float LookPitchMost = 0.28f;
    /// <summary>
    /// Lean pitches a head down by up to this while one of its beams is lit.
    /// </summary>
    public const float LeanPitch = 0.14f;
    /// <summary>
    /// Lean pushes a head forward by up to this many frame-detail units.
    /// </summary>
    public const float LeanThrust = 3.5f;
    /// <summary>
    /// A whip's curve value is multiplied by half of this... rather, the head pitch takes half the
    /// whip value directly; WhipSize scales the curve.
    /// </summary>
    public const float WhipPitch = 0.5f;
    /// <summary>
    /// Forward thrust per unit of whip, in frame-detail units.
    /// </summary>
    public const float WhipThrust = 3f;
    /// <summary>
    /// Length of the whip curve in seconds; WhipCurve returns 0 outside it.
    /// </summary>
    public const float WhipSeconds = 1.1f;
    /// <summary>
    /// Pitch up at the top of a rear, multiplied by the rear's size.
    /// </summary>
    public const float RearPitch = 0.38f;
    /// <summary>
    /// A rear draws the heads back by this many frame-detail units at its peak.
    /// </summary>
    public const float RearThrust = 2f;
    /// <summary>
    /// Duration of a rear; when it ends the heads whip at 0.8 of the rear's size.
    /// </summary>
    public const float RearSeconds = 0.9f;
    /// <summary>
    /// Amplitude in radians of each head's idle nod.
    /// </summary>
    public const float IdleBob = 0.08f;
    /// <summary>
    /// Amplitude in radians of each head's idle side-to-side sway.
    /// </summary>
    public const float IdleSway = 0.11f;
    /// <summary>
    /// Amplitude in radians of each head's idle roll.
    /// </summary>
    public const float IdleTilt = 0.06f;
    /// <summary>
    /// Heart position seen on the previous tick, for measuring Drift.
    /// </summary>
    private Vector3 _driftWas;
    /// <summary>
    /// False until the first tick, so the first Drift measurement has something to compare with.
    /// </summary>
    private bool _driftSeen;
    /// <summary>
    /// Seconds since the current island move began; every move and every fall, stun and rise resets
    /// it.
    /// </summary>
    private float _isleClock;
    /// <summary>
    /// Countdown before the next island move while Move is None.
    /// </summary>
    private float _isleGap;
    /// <summary>
    /// Seconds left in which HitPlayer ignores further hits; each landed hit sets it to 0.9.
    /// </summary>
    private float _untouchable;
    /// <summary>
    /// The move drawn last, so a refilled bag does not open with it again.
    /// </summary>
    private IsleMove _lastIsleMove;
    /// <summary>
    /// The captain counts as off the platform once their feet are this many metres below the floor.
    /// </summary>
    public const float OffUnderMetres = 1.6f;
    /// <summary>
    /// The crown's world position when a topple began, lerped toward CrownFallen during the fall.
    /// </summary>
    private Vector3 _fallFrom;
    /// <summary>
    /// Set once the rain's marks are laid, so Rain lays them only once per move.
    /// </summary>
    private bool _rained;
    /// <summary>
    /// A stone is spawned when its mark has this long left, high enough to reach the mark as it
    /// lands.
    /// </summary>
    private const float FallTime = 0.6f;
    /// <summary>
    /// Set once the fissure's cracks are laid.
    /// </summary>
    private bool _cracked;
    /// <summary>
    /// Set once the hounds move has worked out how many hounds to spit.
    /// </summary>
    private bool _spat;
    /// <summary>
    /// Makes the next drawn move hounds if hounds can be sent; set at the start of the island and
    /// after each rise.
    /// </summary>
    private bool _houndsFirst;
    /// <summary>
    /// With no hounds up or in the air for this long since the last spit, hounds jump the queue
    /// again.
    /// </summary>
    public const float HoundsAgainSeconds = 12f;
    /// <summary>
    /// How many hounds this hounds move will spit.
    /// </summary>
    private int _spitTotal;
    /// <summary>
    /// How many of them have been spat so far.
    /// </summary>
    private int _spitDone;
    /// <summary>
    /// How many hounds the caller reports alive on the island, copied in from the IsleFrame each
    /// island tick.
    /// </summary>
    private int _houndsUp;
    /// <summary>
    /// Seconds a spat hound takes to reach its landing spot; the launch velocity is solved for
    /// this.
    /// </summary>
    public const float HoundFlight = 1.3f;
    public const float HoundFallMetres = 30f;
    /// <summary>
    /// Length of the topple in seconds, from the orb's burst until the boss lies stunned.
    /// </summary>
    public const float FallSeconds = 1.4f;
    /// <summary>
    /// Length of getting back up after a stun.
    /// </summary>
    public const float RiseSeconds = 1.3f;
    /// <summary>
    /// Seconds into Victory before the boss shatters. Held chunks also use this as their orbit
    /// speed in radians per second.
    /// </summary>
    public const float ShatterAt = 2.6f;
    /// <summary>
    /// First byte of every state packet; ReadState and PeekPillars refuse a packet whose first byte
    /// differs.
    /// </summary>
    public const byte MirrorVersion = 1;
    /// <summary>
    /// Caps on each list in a packet. WriteState never writes more and ReadState rejects a packet
    /// that claims more, so both sides must agree on them.
    /// </summary>
    public const int MostRings = 12;
    public const int MostMarks = 24;
    public const int MostCracks = 8;
    public const int MostChunks = 40;
    public const int MostBeams = 8;
    public const int MostEvents = 24;
    public const int MostHeads = 8;
    public const int MostWeakPoints = 16;
    public const int MostPillars = 16;
    /// <summary>
    /// The mirror's displayed values when the last packet arrived.
    /// </summary>
    private Blend _blendFrom;
    /// <summary>
    /// The values that packet carries, approached over _blendSpan.
    /// </summary>
    private Blend _blendTo;
    /// <summary>
    /// Bar speed from the last packet, used by the mirror to slide the bar between packets.
    /// </summary>
    private float _barSpeed;
    /// <summary>
    /// Set by BecomeMirror so the first packet snaps into place instead of blending from the
    /// mirror's own start.
    /// </summary>
    private bool _untold;
    /// <summary>
    /// The sky move under way, or None between moves.
    /// </summary>
    private SkyMove _move;
    /// <summary>
    /// Seconds since the current sky move began.
    /// </summary>
    private float _moveClock;
    /// <summary>
    /// Countdown to the next sky move while none is under way.
    /// </summary>
    private float _moveGap;
    /// <summary>
    /// While above zero the boss pitches up 0.18 and flares fully in the sky.
    /// </summary>
    private float _roarFor;
    /// <summary>
    /// The head the current move uses as its mouth.
    /// </summary>
    private int _moveFace;
    /// <summary>
    /// How many held chunks the current volley has thrown, which spaces the throws 0.14 seconds
    /// apart.
    /// </summary>
    private int _thrown;
    /// <summary>
    /// The beam owned by the current move. Other beams fade out; this one is left to the move until
    /// EndMove or EndIsleMove lets it go.
    /// </summary>
    private Beam _beam;
    /// <summary>
    /// Start heading of the sweep's arc, in radians.
    /// </summary>
    private float _sweepFrom;
    /// <summary>
    /// End heading of the sweep's arc.
    /// </summary>
    private float _sweepTo;
    /// <summary>
    /// The sweep's pitch, which follows the plane slowly while the beam burns.
    /// </summary>
    private float _sweepPitch;
    /// <summary>
    /// Time until the next round; it carries fractions of an interval across ticks.
    /// </summary>
    private float _fireIn;
    /// <summary>
    /// Which muzzle the next round leaves from.
    /// </summary>
    private bool _leftNext;
    /// <summary>
    /// The plane's last known position, kept while it is not alive so moves still have something to
    /// aim at.
    /// </summary>
    private Vector3 _lastPlane;
    /// <summary>
    /// The plane's last known velocity, used for leading throws and to start the grab.
    /// </summary>
    private Vector3 _lastPlaneVelocity;
    /// <summary>
    /// The boss's sky position on the floor plane; SkyStation supplies the height.
    /// </summary>
    private Vector3 _skyAt;
    /// <summary>
    /// The boss's sky velocity while it backs away.
    /// </summary>
    private Vector3 _skyVelocity;
    /// <summary>
    /// The howl fires when the plane comes within this many tuned metres of the heart.
    /// </summary>
    public const float HowlMetres = 40f;
    /// <summary>
    /// Starting strength of the howl's shove, fading linearly to nothing over HowlSeconds.
    /// </summary>
    public const float HowlPushMetres = 75f;
    /// <summary>
    /// Length of a howl's shove.
    /// </summary>
    public const float HowlSeconds = 1.2f;
    /// <summary>
    /// Seconds from one howl's start until another may start.
    /// </summary>
    public const float HowlRest = 4f;
    /// <summary>
    /// Seconds of shove left in the current howl.
    /// </summary>
    private float _howlFor;
    /// <summary>
    /// Seconds before another howl may start.
    /// </summary>
    private float _howlRest;
    /// <summary>
    /// Unit direction of the current howl's shove: away from the heart, flattened, then tipped
    /// slightly upward.
    /// </summary>
    private Vector3 _howlAway;
    /// <summary>
    /// Where the plane was when the grab began.
    /// </summary>
    private Vector3 _grabFrom;
    /// <summary>
    /// Where the plane was at the start of the current grab phase, the base each phase lerps from.
    /// </summary>
    private Vector3 _grabHeld;
    /// <summary>
    /// The plane's heading when the grab began, taken from its last velocity.
    /// </summary>
    private float _grabFacingFrom;
    /// <summary>
    /// Grab timeline in seconds of StageClock: the plane coasts until it is latched at 1, is reeled
    /// in until 3.7 with the boss rearing after 3.2, is thrown until it crashes at 5.2, and the
    /// island stage begins at 7.
    /// </summary>
    public const float GrabLatchAt = 1f;
    public const float GrabHeldAt = 3.2f;
    public const float GrabThrowAt = 3.7f;
    public const float GrabCrashAt = 5.2f;
    public const float GrabOverAt = 7f;
    /// <summary>
    /// Tuned metres from the arena's middle, along its forward direction, to where the boss rests
    /// in the sky.
    /// </summary>
    public const float SkyOutMetres = 85f;
    /// <summary>
    /// Tuned metres above the floor at which the sky boss hangs.
    /// </summary>
    public const float SkyUpMetres = 22f;
    /// <summary>
    /// Height of the sky boss's slow bob, above and below SkyUpMetres.
    /// </summary>
    public const float SkyBobMetres = 1.6f;
    /// <summary>
    /// Radius in tuned metres of the loop the sky boss may back around in; SkyLoopStrayMetres more
    /// is allowed before it is clamped.
    /// </summary>
    public const float SkyLoopMetres = 55f;
    public const float SkyLoopStrayMetres = 12f;
    public const float BackShare = 0.85f;
    /// <summary>
    /// The boss backs away at full speed from a plane closer than BackNearMetres and not at all
    /// from one beyond BackFarMetres.
    /// </summary>
    public const float BackNearMetres = 100f;
    public const float BackFarMetres = 160f;
    /// <summary>
    /// The plane's start is pulled in until it lies at this share of the leash distance from the
    /// resting heart.
    /// </summary>
    public const float PlaneStartLeashShare = 0.8f;
    /// <summary>
    /// A weak point's hit sphere has this share of the boss's full size as its radius.
    /// </summary>
    public const float WeakShare = 0.0726f;
    /// <summary>
    /// Cached result of CrownFaceReachUnits; null until first asked.
    /// </summary>
    private float? _faceReach;
    /// <summary>
    /// On the island the boss turns toward the captain by at most this many radians either side of
    /// its station facing.
    /// </summary>
    public const float IsleFollowRadians = 0.35f;
    /// <summary>
    /// Slam and fissure pitch the boss back by their Rear value during the windup, then forward to
    /// their Follow value once it strikes.
    /// </summary>
    public const float SlamRear = 0.28f;
    public const float SlamFollow = -0.2f;
    public const float FissureRear = 0.2f;
    public const float FissureFollow = -0.15f;
    /// <summary>
    /// Height of the island boss's bob in tuned metres.
    /// </summary>
    public const float IsleBobMetres = 1.2f;
    /// <summary>
    /// Amplitude in radians of the island boss's slow roll.
    /// </summary>
    public const float IsleRoll = 0.04f;
    public const float FrameMargin = 0.06f;

    /// <summary>
    /// None with no orb, Waiting on top of the climb, Flying toward the crown once struck.
    /// </summary>
    public OrbState Orb { get; private set; }

    /// <summary>
    ///     Where the pickup is right now.
    /// </summary>
    public Vector3 OrbAt { get; private set; }

    /// <summary>
    ///     Whether the climb is being taken down right now, regardless of how much is left of it.
    /// </summary>
    public bool PillarsSinking { get; private set; }

    /// <summary>
    /// True only once every pillar has finished rising and the climb is not being taken down; an
    /// empty list is never standing.
    /// </summary>
    public bool PillarsStanding => Pillars.Count > 0 && !PillarsSinking && Pillars.All(p => p.Up >= p.Height);

    /// <summary>
    ///     Take it down and decide when the next one goes up.
    /// </summary>
    private void ResetClimb(float after)
    {
        // Drops the climb at once with no sinking, and also removes any orb, waiting or flying.
        Pillars.Clear();
        PillarsSinking = false;
        Orb = OrbState.None;
        _climbIn = after;
    }

    /// <summary>
    /// Runs the climb in one of three modes per tick: sinking an old climb, counting down to lay a
    /// new one, or raising the one laid and working its orb. Each returns before the next mode is
    /// considered.
    /// </summary>
    private void TickClimb(float dt, in IsleFrame isle)
    {
        if (PillarsSinking)
        {
            foreach (var pillar in Pillars)
            {
                // Each pillar sinks at its own height divided by PillarSinkSeconds, so all of them
                // reach the floor together; a height-8 pillar drops about 6.7 per second, a
                // height-2 one about 1.7.
                pillar.Up = MathF.Max(0, pillar.Up - (pillar.Height / PillarSinkSeconds * dt));
            }

            // Only once every pillar is flat is the list emptied, which lets a new climb begin its
            // countdown.
            if (Pillars.All(p => p.Up <= 0))
            {
                Pillars.Clear();
                PillarsSinking = false;
            }

            return;
        }

        if (Pillars.Count == 0)
        {
            // No climb while the boss is down or getting up again.
            if (Stage != FightStage.Isle || Move is IsleMove.Falling or IsleMove.Stunned or IsleMove.Rising)
            {
                return;
            }

            // The countdown only runs while the boss is standing on the island, so it waits out a
            // fall and a stun without losing time.
            _climbIn -= dt;
            if (_climbIn <= 0)
            {
                LayPillars(in isle);
                // One event for the whole climb, at the first pillar's top, with the pillar count
                // as its strength.
                Raise(FightEventKind.PillarsRise, Pillars[0].Top(Arena.Floor), Pillars.Count);
            }

            return;
        }

        // Pillars that have finished rising are skipped; the others either wait out their stagger
        // or rise.
        for (var i = 0; i < Pillars.Count; i++)
        {
            var pillar = Pillars[i];
            if (pillar.Up >= pillar.Height)
            {
                continue;
            }

            // The stagger counts down first; the pillar's own event fires on the tick its wait
            // runs out, at its base centre, with its height as strength and its index.
            if (pillar.Wait > 0)
            {
                pillar.Wait -= dt;
                if (pillar.Wait <= 0)
                {
                    Raise(FightEventKind.PillarRise,
                        new Vector3(pillar.X + (pillar.Size * 0.5f), Arena.Floor, pillar.Z + (pillar.Size * 0.5f)),
                        pillar.Height, i);
                }
            }
            else
            {
                // Rises at height per PillarRiseSeconds, so every pillar takes one second whatever
                // its height; pillar i of a climb is fully up at 0.4 i + 1 seconds.
                pillar.Up = MathF.Min(pillar.Height, pillar.Up + (pillar.Height / PillarRiseSeconds * dt));
            }
        }

        // The last pillar is the top of the climb. The orb hovers OrbFloat above it and bobs 0.25
        // metres up and down at 2.4 radians per second of the fight clock.
        var top = Pillars[^1].Top(Arena.Floor)
                  + new Vector3(0, OrbFloat + (V(0.25f) * MathF.Sin(Clock * 2.4f)), 0);
        switch (Orb)
        {
            case OrbState.None:
                // The orb appears only once the whole climb is standing, and only on a live
                // island.
                if (PillarsStanding && Stage == FightStage.Isle)
                {
                    Orb = OrbState.Waiting;
                    OrbAt = top;
                    Raise(FightEventKind.OrbReady, top);
                }

                break;
            case OrbState.Waiting:
                // A waiting orb rides the bob on top of the climb.
                OrbAt = top;
                break;
            case OrbState.Flying:
                // A flying orb homes on the crown, which moves with the boss.
                var target = Pose.World(CrownLocal);
                var toward = target - OrbAt;
                var left = toward.Length();
                var step = OrbSpeed * dt;
                // Arrival is accepted within one step plus 1.5 metres, so a fast orb cannot
                // overshoot and circle the crown. The return skips the rest of the climb for this
                // tick because Topple has just started the climb sinking.
                if (left <= step + V(1.5f))
                {
                    OrbAt = target;
                    Orb = OrbState.None;
                    Raise(FightEventKind.OrbBurst, target);
                    Topple();
                    return;
                }

                // Velocity is eased toward the straight line at six times dt per tick, capped at
                // 1, so the launch direction bends into the crown rather than turning at once.
                _orbVelocity = Vector3.Lerp(_orbVelocity, toward / left * OrbSpeed,
                    MathF.Min(1, dt * 6));
                OrbAt += _orbVelocity * dt;
                break;
        }
    }

    /// <summary>
    ///     A hit, from the captain's own swing. The only way past the climb.
    /// </summary>
    public bool StrikeOrb(Vector3 chest)
    {
        // Only a waiting orb on a live island can be struck; a flying one ignores further swings.
        if (Stage != FightStage.Isle || Orb != OrbState.Waiting)
        {
            return false;
        }

        // Reach is measured from the captain's chest to the orb's current, bobbing position.
        if (Vector3.Distance(chest, OrbAt) > OrbReach)
        {
            return false;
        }

        var toward = Pose.World(CrownLocal) - OrbAt;
        // If the orb already sits on the crown the direction is undefined, so it launches along
        // the arena's forward direction instead.
        _orbVelocity = (toward.LengthSquared() > 1e-4f ? Vector3.Normalize(toward) : Arena.Toward)
                       * OrbSpeed;
        Orb = OrbState.Flying;
        Raise(FightEventKind.OrbStruck, OrbAt);
        return true;
    }

    /// <summary>
    ///     Whether the strike should land at all.
    /// </summary>
    public bool OrbInReach(Vector3 chest)
        => Stage == FightStage.Isle && Orb == OrbState.Waiting &&
           Vector3.Distance(chest, OrbAt) <= OrbReach;

    /// <summary>
    /// Knocks the boss down: whatever move is running is cut off, the crown's start point is
    /// recorded for the fall, and Falling begins with a fresh clock. The roar strength of 1.2 is
    /// clamped to 1 by HeadsAnswer.
    /// </summary>
    private void Topple()
    {
        BreakOffIsleMove();
        _fallFrom = Pose.World(CrownLocal);
        Move = IsleMove.Falling;
        _isleClock = 0;
        Raise(FightEventKind.Roar, Heart, 1.2f);

        // A boss that falls takes the climb and the orb down with it.
        if (Pillars.Count > 0)
        {
            PillarsSinking = true;
            Raise(FightEventKind.PillarsSink, Pillars[0].Top(Arena.Floor), Pillars.Count);
        }
    }

    /// <summary>
    /// Lays out a new climb. The count is the card's pillars plus the wave, capped at 2 extra, then
    /// clamped to 3..12; a card of 5 in wave 3 gives 7. Up to 60 layouts are tried; one passing
    /// every check is kept, and if none does the last attempt's pillars stay in the list.
    /// </summary>
    private void LayPillars(in IsleFrame isle)
    {
        var count = Math.Clamp(Card.Pillars + Math.Min(Wave, 2), 3, 12);
        // Every corner of every pillar must lie within this flat distance of the arena's middle.
        var reach = Arena.Radius * 0.62f;
        for (var attempt = 0; attempt < 60; attempt++)
        {
            Pillars.Clear();
            // The climb starts on the near side, 0.22 of the radius back from the middle, and up
            // to 0.15 of the radius to either side.
            var start = Arena.OnDeck(-Arena.Radius * 0.22f,
                (float)(_random.NextDouble() - 0.5) * Arena.Radius * 0.3f);
            var centre = new Vector2(start.X, start.Z);
            // Angle of the arena's forward direction on the ground, from +X toward +Z; every
            // step's heading is measured from it.
            var ahead = MathF.Atan2(Arena.Toward.Z, Arena.Toward.X);
            var side = _random.NextDouble() < 0.5 ? 1 : -1;
            // How many steps in a row have kept to the same side.
            var straight = 0;
            // The last step's angle away from forward; a step that keeps its side moves this angle
            // across 1 radian.
            var step = 1f;

            var chosen = true;
            for (var i = 0; i < count && chosen; i++)
            {
                var size = i == count - 1 ? TopPillarSize : PillarSize;

                // Builds a pillar centred on a ground point, flooring its corner to whole cells.
                // Heights go 2, 4, 6 and so on, and the wait is the index times PillarStagger.
                Pillar At(Vector2 middle) => new()
                {
                    X = (int)MathF.Floor(middle.X - (size * 0.5f)),
                    Z = (int)MathF.Floor(middle.Y - (size * 0.5f)),
                    Size = size,
                    Height = PillarStep * (i + 1),
                    Wait = i * PillarStagger
                };

                var p = At(centre);
                if (i > 0)
                {
                    // The same way, at most twice in a row, or a bend to a side.
                    var turn = straight >= 2 || _random.NextDouble() < 0.7;
                    if (turn)
                    {
                        side = -side;
                        straight = 1;
                    }
                    else
                    {
                        straight++;
                    }

                    // A flip draws a fresh angle of 0.75 to 1.25 radians. Keeping the side swings
                    // the angle across 1 radian by 0.6 to 0.7: a last angle of 0.9 becomes 1.5 to
                    // 1.6, one of 1.1 becomes 0.4 to 0.5.
                    var turned = turn
                        ? StepTurnLeast + ((float)_random.NextDouble() * 0.5f)
                        : step < 1f
                            ? step + 0.6f + ((float)_random.NextDouble() * 0.1f)
                            : step - 0.6f - ((float)_random.NextDouble() * 0.1f);
                    step = turned;
                    var toward = new Vector2(MathF.Cos(ahead + (side * turned)),
                        MathF.Sin(ahead + (side * turned)));
                    // The gap to the next step's centre before any pushing, between 5 and 6.
                    var from = 5f + ((float)_random.NextDouble()
                        * (PillarSpacingMost - PillarSpacingLeast));

                    // Pushed out until it is clear of the one before it.
                    var pushed = 0f;
                    // Pushes the new pillar out in half steps until it keeps a gap of 1 from the
                    // one before, trying 0, 0.5, 1 and 1.5 extra and taking the last of those even
                    // if it is still too close.
                    while (true)
                    {
                        p = At(centre + (toward * (from + pushed)));
                        if (Apart(Pillars[^1], p, 1) || pushed >= 1.5f)
                        {
                            centre += toward * (from + pushed);
                            break;
                        }

                        pushed += 0.5f;
                    }
                }

                // The step is accepted only if its corners are on the deck, it keeps a gap of 2
                // from every earlier pillar except the one just before, a gap of 1 from that one,
                // and it bends at least LeastTurn from the last leg.
                chosen = OnTheDeck(p, reach)
                         && Pillars.Take(Math.Max(0, Pillars.Count - 1)).All(o => Apart(o, p, 2))
                         && (Pillars.Count == 0 || Apart(Pillars[^1], p, 1))
                         && (Pillars.Count < 2 || Turns(Pillars[^2], Pillars[^1], p));
                // The pillar is added even when rejected; the loop condition then ends this
                // attempt and the outer loop clears the list for the next.
                Pillars.Add(p);
            }

            if (chosen)
            {
                return;
            }
        }
    }

    /// <summary>
    ///     One climb, raised at once, for the card tile and the check.
    /// </summary>
    internal void LayPillarsForCheck()
    {
        // Lays a climb and raises it at once, with no waiting; it passes an empty IsleFrame.
        LayPillars(IsleFrame.None);
        foreach (var pillar in Pillars)
        {
            pillar.Up = pillar.Height;
            pillar.Wait = 0;
        }
    }

    /// <summary>
    /// Tests the pillar's four corners, at offsets 0 and Size on each axis, against the allowed
    /// distance from the arena's middle.
    /// </summary>
    private bool OnTheDeck(Pillar p, float keep)
    {
        for (var x = 0; x <= p.Size; x += p.Size)
        {
            for (var z = 0; z <= p.Size; z += p.Size)
            {
                if (WorldBossMath.Flat(new Vector3(p.X + x, 0, p.Z + z), Arena.Middle) > keep)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Compares the direction of the leg a to b with the leg b to c through pillar centres. A
    /// straight line gives a dot of 1, above cos(0.4) of about 0.92, and fails; a right angle gives
    /// 0 and passes.
    /// </summary>
    public static bool Turns(Pillar a, Pillar b, Pillar c)
    {
        Vector2 Middle(Pillar p) => new(p.X + (p.Size * 0.5f), p.Z + (p.Size * 0.5f));
        var ending = Vector2.Normalize(Middle(b) - Middle(a));
        var heading = Vector2.Normalize(Middle(c) - Middle(b));
        return Vector2.Dot(ending, heading) <= MathF.Cos(LeastTurn);
    }

    /// <summary>
    /// Two squares are apart when, on either axis, one ends at least gap cells before the other
    /// begins. A pillar at X 0 of size 3 with gap 1 needs the other to start at X 4 or later, or to
    /// end by X -4 on the other side.
    /// </summary>
    public static bool Apart(Pillar a, Pillar b, int gap)
        => a.X + a.Size + gap <= b.X || b.X + b.Size + gap <= a.X ||
           a.Z + a.Size + gap <= b.Z || b.Z + b.Size + gap <= a.Z;

    /// The ground, raised wherever a pillar has risen up through it.
    public float GroundAt(float x, float z)
    {
        // Cells inside a pillar run from X up to but not including X + Size. Up is floored so a
        // rising pillar lifts the ground in whole cells, and where pillars overlap the highest
        // wins.
        var ground = Arena.Floor;
        foreach (var p in Pillars)
        {
            if (x >= p.X && x < p.X + p.Size && z >= p.Z && z < p.Z + p.Size)
            {
                ground = MathF.Max(ground, Arena.Floor + MathF.Floor(p.Up));
            }
        }

        return ground;
    }

    public WorldBossCard Card { get; }
    public MobBlueprint Design { get; }
    public MobBlueprint Minion { get; }
    public WorldBossFrame Frame { get; }
    public WorldBossArena Arena { get; }
    public FightStage Stage { get; private set; }
    public float StageClock { get; private set; }
    public float Clock { get; private set; }
    /// <summary>
    /// The card's health is the whole fight's: half of it on the weak points and half in the island
    /// pool when the boss has weak points.
    /// </summary>
    public float MaxHealth => Card.Health;
    /// <summary>
    /// In the sky the weak points hold their share and the island pool the rest; on the island the
    /// weak points are zeroed, so this is the pool alone.
    /// </summary>
    public float Health => _isleHealth + WeakPoints.Sum(w => w.Health);
    public int RoundsFired { get; private set; }
    public int RoundsOnWeak { get; private set; }
    public int RoundsOnBody { get; private set; }
    public int RoundsOnFlyer { get; private set; }
    public int RoundsExpired { get; private set; }

    /// <summary>
    /// Share of resolved rounds that struck a weak point or a flyer. Body hits count against it,
    /// and rounds still flying are not counted until they hit or expire.
    /// </summary>
    public float HitRate
    {
        get
        {
            var total = RoundsOnWeak + RoundsOnBody + RoundsOnFlyer + RoundsExpired;
            return total != 0 ? (float)(RoundsOnWeak + RoundsOnFlyer) / total : 0f;
        }
    }

    /// <summary>
    /// Hull lost to each source over the fight, each entry capped at the hull that remained, so
    /// they add up to the hull actually lost.
    /// </summary>
    public float HullToBeams { get; private set; }
    public float HullToThrown { get; private set; }
    public float HullToBolts { get; private set; }
    public float HullToRams { get; private set; }

    /// <summary>
    /// Resets only the round tallies; the hull-by-source totals keep running.
    /// </summary>
    public void ResetRoundCounters()
    {
        RoundsFired = RoundsOnWeak = RoundsOnBody = RoundsOnFlyer = RoundsExpired = 0;
    }

    public float Hull { get; private set; }
    public float HullMax => Card.PlaneHull;
    /// <summary>
    /// From 0 cold to 1, where the guns lock out.
    /// </summary>
    public float Heat { get; private set; }
    public bool Overheated { get; private set; }

    /// <summary>The doors over the gun bays: they swing open while the guns are locked, and shut again once the guns have cooled.</summary>
    public GunDoors Doors { get; } = new();

    /// <summary>How far open the gun-bay doors stand, from 0 shut to 1 wide; they swing at one rate either way.</summary>
    public sealed class GunDoors
    {
        /// <summary>
        /// Time for the doors to swing from fully shut to fully open, or back.
        /// </summary>
        public const float SwingSeconds = 0.4f;

        public float Progress { get; private set; }

        public bool Closed => Progress <= 0f;

        /// <summary>Swings the doors toward open or shut for <paramref name="dt"/> seconds.</summary>
        internal void Swing(float dt, bool open) =>
            Progress = Math.Clamp(Progress + ((open ? dt : -dt) / SwingSeconds), 0f, 1f);
    }
    /// <summary>
    /// Barrel spin from 0 at rest to 1 at full speed; rounds only leave at 1.
    /// </summary>
    public float Spin { get; private set; }
    /// <summary>
    /// Barrel rotation in radians, advancing 38 radians per second at full spin.
    /// </summary>
    public float BarrelAngle { get; private set; }
    /// <summary>
    /// Hull lost this tick; cleared at the start of every Tick.
    /// </summary>
    public float HullLost { get; private set; }
    /// <summary>
    /// The tractor's pull on the plane this tick, or null when the plane is not being pulled.
    /// </summary>
    public Vector3? Drag { get; private set; }
    /// <summary>
    /// Heading the tractor turns the plane toward, from the plane to the heart.
    /// </summary>
    public float? DragHeading { get; private set; }
    /// <summary>
    /// The howl's shove on the plane this tick.
    /// </summary>
    public Vector3 Shove { get; private set; }
    /// <summary>
    /// Share of the captain's health to take this tick, already scaled for party size; zero when
    /// nothing landed.
    /// </summary>
    public float PlayerHit { get; private set; }
    /// <summary>
    /// Launch velocity for the captain this tick, from a hit or a shove ring.
    /// </summary>
    public Vector3 PlayerThrow { get; private set; }
    /// <summary>
    /// Horizontal pull on the captain this tick, from the pull beam.
    /// </summary>
    public Vector3 PlayerDrag { get; private set; }
    /// <summary>
    /// Events pile up across ticks until the caller calls ClearEvents; Tick does not clear them.
    /// </summary>
    public IReadOnlyList<FightEvent> Events => _events;

    public void ClearEvents() => _events.Clear();

    /// <summary>
    /// Every event goes through here, so heads react to the same moments the caller is told of.
    /// </summary>
    private void Raise(FightEventKind kind, Vector3 at, float strength = 1f, int index = -1)
    {
        _events.Add(new FightEvent(kind, at, strength, index));
        HeadsAnswer(kind, at, strength);
    }

    /// <summary>
    /// Converts real metres to voxels; the B helper below first scales tuned metres by the boss's
    /// size.
    /// </summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>
    /// Ordered from the lowest step to the top one; the last entry carries the orb.
    /// </summary>
    public List<Pillar> Pillars { get; } = [];
    /// <summary>
    /// Glow strength of the boss, eased toward a target per stage and move.
    /// </summary>
    public float Flare { get; private set; } = 0.75f;
    public List<WeakPoint> WeakPoints { get; } = [];
    public List<Flyer> Flyers { get; } = [];
    public List<Chunk> Chunks { get; } = [];
    public List<Beam> Beams { get; } = [];
    public List<Round> Rounds { get; } = [];
    private readonly List<FightEvent> _events = [];
    /// <summary>
    /// Per-head motion state and the matrices built from it; TickHeads sizes both to the frame's
    /// weak-point count.
    /// </summary>
    private HeadMotion[] _headMotion = [];
    private Matrix4x4[] _headTurns = [];
    /// <summary>
    /// Seconds since the last rear began; 99 means no rear is running.
    /// </summary>
    private float _rearClock = 99f;
    /// <summary>
    /// How lively the heads are, from 0 still to 1, eased toward 0 while the boss is down or
    /// beaten.
    /// </summary>
    private float _headLife = 1f;
    /// <summary>
    /// Shuffle bag of island moves; moves come off the front until it is empty and refilled.
    /// </summary>
    private readonly List<IsleMove> _bag = [];
    public List<Ring> Rings { get; } = [];
    public List<Mark> Marks { get; } = [];
    public List<Crack> Cracks { get; } = [];
    /// <summary>
    /// Number of players, 1 to 5, which scales damage taken, hit share and hound count.
    /// </summary>
    public int Party { get; private set; } = 1;
    /// <summary>
    /// The rings launched by the current slam, so Slam knows when all of them are done.
    /// </summary>
    private readonly List<Ring> _slamRings = [];
    /// <summary>
    /// Fight clock of the last hound spat; the start value of -999 lets the quiet check pass at
    /// once.
    /// </summary>
    private float _lastSpitAt = -999f;
    private float _blendAlpha = 1f;
    private float _blendSpan = 0.1f;
    private float _sinceTold = 1f;
    /// <summary>
    /// Chunks the mirror has already shown, by id, so a chunk keeps its shape from packet to
    /// packet.
    /// </summary>
    private readonly Dictionary<int, Chunk> _shown = new();
    /// <summary>
    /// Fight clock at which each sky move last began; a move never used counts as at -999.
    /// </summary>
    private readonly Dictionary<SkyMove, float> _lastMove = new();
    /// <summary>
    /// Which way, +1 or -1, the sky boss slides along the edge of its loop when backed into it.
    /// </summary>
    private int _skyWay = 1;
    /// <summary>
    /// Island shots already worked out, keyed by the aspect ratio times 100, rounded.
    /// </summary>
    private readonly Dictionary<int, IslandShot> _shots = new();

    public WorldBossFight(MobBlueprint design, MobBlueprint minion, WorldBossArena arena, int seed = 24301)
    {
        Design = design;
        // A design without a world-boss card fights with a default card.
        Card = design.WorldBoss ?? new WorldBossCard();
        Minion = minion;
        Frame = new WorldBossFrame(design, true);
        Arena = arena;
        _random = new Random(seed);

        // The boss starts turned half a circle from the plane's facing, so the two face each
        // other.
        Pose = new BossPose { Scale = Frame.ScaleFor(Card.SizeMetres), Facing = arena.PlaneFacing + MathF.PI };
        // The fight always begins in the sky.
        BeginSky();
    }

    private void Enter(FightStage stage)
    {
        // Every stage change restarts the stage clock, which timed stages such as the grab and
        // victory read.
        Stage = stage;
        StageClock = 0;
    }

    // -------------------------------------------------------------- stations

    /// <summary>
    ///     A weak point's place in the world, turned with the head it belongs to.
    /// </summary>
    public Vector3 WeakAt(int index)
        => Pose.World(Vector3.Transform(WeakPoints[index].Local, HeadTurn(index)));

    /// <summary>
    ///     Where that weak point's shot comes from: a little in front of it, from the same head.
    /// </summary>
    public Vector3 Mouth(int face)
        => Frame.WeakPoints.Count == 0
            ? Heart
            : Pose.World(Vector3.Transform(Frame.WeakPoints[face] + new Vector3(MouthUnits, 0, 0),
                HeadTurn(face)));

    /// <summary>
    ///     The tower's middle.
    /// </summary>
    public Vector3 Heart => Pose.World(Frame.Middle);

    // -------------------------------------------------------------- the loop

    /// <summary>
    ///     Everything except the plane, which the caller moves, steers, and is hit by.
    /// </summary>
    public void Tick(float dt, in SkyFrame sky, in IsleFrame isle)
    {
        // All per-tick outputs start from nothing, so a value the caller reads is always from this
        // tick.
        HullLost = 0;
        Drag = null;
        DragHeading = null;
        Shove = Vector3.Zero;
        PlayerHit = 0;
        PlayerThrow = Vector3.Zero;
        PlayerDrag = Vector3.Zero;
        Clock += dt;
        StageClock += dt;

        // A weak point's hit flash fades one second per second.
        foreach (var weak in WeakPoints)
        {
            weak.Flash = MathF.Max(0, weak.Flash - dt);
        }

        // Only the current stage's logic runs; the systems below run every tick.
        switch (Stage)
        {
            case FightStage.Sky:
            case FightStage.SkyLost:
                TickSky(dt, in sky);
                break;
            case FightStage.Grab:
                TickGrab(dt);
                break;
            case FightStage.Isle:
            case FightStage.IsleLost:
                TickIsle(dt, in isle);
                break;
            case FightStage.Victory:
                TickVictory(dt);
                break;
        }

        // Heads run after the stage so they answer events raised this tick. Rounds run after
        // chunks and before flyers, so a flyer killed by a round this tick does not act.
        TickHeads(dt, in isle);
        TrackWeakPoints(dt);
        TickChunks(dt, in sky, in isle);
        TickRounds(dt);
        TickFlyers(dt, in sky, in isle);

        // Lists are pruned only here, after every loop, so nothing is removed while a loop is
        // iterating.
        Beams.RemoveAll(b => b.Alpha <= 0 && !b.Burning);
        Chunks.RemoveAll(c => c.Gone);
        Rounds.RemoveAll(r => r.Gone);
        Flyers.RemoveAll(f => f.Dead);
    }

    /// <summary>
    ///     The weak point's velocity, measured from where it was seen last and eased so a single
    ///     jump does not read as a fast head.
    /// </summary>
    private void TrackWeakPoints(float dt)
    {
        // Velocity for each weak point, for anything that needs to lead a moving head.
        for (var i = 0; i < WeakPoints.Count; i++)
        {
            var weak = WeakPoints[i];
            var now = WeakAt(i);
            if (weak.Seen && dt > 0.00001f)
            {
                // The zero-dt guard avoids dividing by nothing on a paused tick.
                var measured = (now - weak.Was) / dt;

                // A respawn or a reset moves a head a long way in a single look, not because it
                // moved that fast.
                if (measured.Length() > V(120f))
                {
                    // Anything faster than 120 metres a second is taken as a jump and counted as
                    // standing still.
                    measured = Vector3.Zero;
                }

                // Eased at ten times dt per tick, so a reading settles within a few ticks.
                weak.Velocity = Vector3.Lerp(weak.Velocity, measured, MathF.Min(1f, dt * 10f));
            }

            weak.Was = now;
            weak.Seen = true;
        }
    }

    /// <summary>
    /// A stone's look: 3 to 6 lumps, each offset up to half the radius either way on each axis.
    /// </summary>
    private Vector3[] LumpShape(float radius)
    {
        var count = 3 + _random.Next(4);
        var shape = new Vector3[count];
        for (var i = 0; i < count; i++)
        {
            shape[i] = new Vector3(
                ((float)_random.NextDouble() - 0.5f) * radius,
                ((float)_random.NextDouble() - 0.5f) * radius,
                ((float)_random.NextDouble() - 0.5f) * radius);
        }

        // The first lump is pinned to the centre so the stone always has a core where it is.
        shape[0] = Vector3.Zero;
        return shape;
    }

    /// <summary>
    /// Makes and registers a chunk. Ids are pre-incremented, so the first is 1, and every chunk
    /// starts with 9 seconds of life unless its move changes that.
    /// </summary>
    private Chunk NewChunk(ChunkKind kind, Vector3 at, float radius, float damage)
    {
        var axis = new Vector3(
            (float)_random.NextDouble() - 0.5f, (float)_random.NextDouble() - 0.5f,
            (float)_random.NextDouble() - 0.5f);
        // Block is Stone 35 percent of the time; the rest splits evenly, about 32.5 percent each
        // for moss stone and basalt.
        var chunk = new Chunk
        {
            Id = ++_chunkIds,
            Kind = kind,
            Position = at,
            Radius = radius,
            Damage = damage,
            Life = 9,
            Axis = axis.LengthSquared() > 1e-4f ? Vector3.Normalize(axis) : Vector3.UnitY,
            Spin = (float)_random.NextDouble() * MathF.PI * 2,
            Block = _random.NextDouble() < 0.35
                ? BlockType.Stone
                : _random.NextDouble() < 0.5
                    ? BlockType.MossStone
                    : BlockType.Basalt,
            Lumps = LumpShape(radius)
        };
        Chunks.Add(chunk);
        return chunk;
    }

    private void TickChunks(float dt, in SkyFrame sky, in IsleFrame isle)
    {
        foreach (var chunk in Chunks)
        {
            if (chunk.Gone)
            {
                continue;
            }

            chunk.Age += dt;
            // Bolts tumble at 9 radians per second, everything else at 3.2.
            chunk.Spin += dt * (chunk.Kind == ChunkKind.Bolt ? 9 : 3.2f);
            switch (chunk.Kind)
            {
                case ChunkKind.Held:
                    // Held chunks circle their head's mouth, at a radius of 5 tuned metres plus
                    // their own and with a vertical wobble at 1.7 times the orbit rate.
                    chunk.Orbit += dt * ShatterAt;
                    // The face is clamped so a stale index cannot read past the frame's weak
                    // points.
                    var spot = Frame.WeakPoints.Count > 0
                        ? Mouth(Math.Clamp(chunk.Face, 0, Frame.WeakPoints.Count - 1))
                        : Heart;
                    var around = B(5) + chunk.Radius;
                    var offset = new Vector3(
                        MathF.Cos(chunk.Orbit) * around,
                        MathF.Sin(chunk.Orbit * 1.7f) * B(1.5f),
                        MathF.Sin(chunk.Orbit) * around);

                    // Held chunks ease toward their orbit spot rather than snapping, so a head's
                    // turn drags them after it.
                    chunk.Position = Vector3.Lerp(chunk.Position, spot + offset, MathF.Min(1f, dt * 6f));
                    break;
                case ChunkKind.Thrown:
                case ChunkKind.Bolt:
                    // The hit test uses the segment travelled this tick, so a fast stone cannot
                    // step over the plane.
                    var from = chunk.Position;
                    chunk.Position += chunk.Velocity * dt;
                    // Stones only hurt a live plane during the sky stage; after that they just fly
                    // on.
                    if (Stage == FightStage.Sky && sky.Alive)
                    {
                        var reach = chunk.Radius + PlaneRadius;
                        if (WorldBossMath.DistanceToSegment(sky.Plane, from, chunk.Position) < reach)
                        {
                            if (chunk.Kind == ChunkKind.Bolt)
                            {
                                // The tallies are capped by the hull left before this hit, so they
                                // total the hull actually lost.
                                HullToBolts += MathF.Min(Hull, chunk.Damage);
                            }
                            else
                            {
                                HullToThrown += MathF.Min(Hull, chunk.Damage);
                            }

                            HurtPlane(chunk.Damage, chunk.Position);
                            chunk.Gone = true;
                            Raise(FightEventKind.Impact, chunk.Position,
                                chunk.Kind == ChunkKind.Bolt ? 0.4f : 1f);
                        }
                    }

                    // Any thrown stone or bolt that hits nothing is removed once its age passes
                    // its life.
                    if (chunk.Age > chunk.Life)
                    {
                        chunk.Gone = true;
                    }

                    break;
                case ChunkKind.Falling:
                    TickFalling(chunk, dt, in isle);
                    break;
                case ChunkKind.Hound:
                    TickHound(chunk, dt);
                    break;
            }
        }
    }

    /// <summary>
    /// Moves each live round and settles what it struck this tick.
    /// </summary>
    private void TickRounds(float dt)
    {
        foreach (var round in Rounds)
        {
            if (round.Gone)
            {
                continue;
            }

            round.Age += dt;
            round.Previous = round.Position;

            // Rounds are fast enough to cross a whole plane between two ticks, so a jump is
            // a segment, and what it crosses first decides it.
            var next = round.Position + round.Velocity * dt;
            // Hit fractions along the segment lie in 0..1, so 2 means nothing has been hit yet.
            var best = 2f;
            var hitFlyer = -1;
            var hitWeakFace = -1;
            // Flyers are tested in every stage.
            for (var i = 0; i < Flyers.Count; i++)
            {
                var flyer = Flyers[i];
                if (!flyer.Dead && WorldBossMath.SegmentHitsSphere(
                        round.Position, next, flyer.Position, FlyerRadius, out var at) && at < best)
                {
                    best = at;
                    hitFlyer = i;
                    hitWeakFace = -1;
                }
            }

            // Weak points only take rounds in the sky stage.
            if (Stage == FightStage.Sky)
            {
                for (var i = 0; i < WeakPoints.Count; i++)
                {
                    if (!WeakPoints[i].Broken && WorldBossMath.SegmentHitsSphere(
                            round.Position, next, WeakAt(i), WeakRadius, out var at) && at < best)
                    {
                        best = at;
                        hitWeakFace = i;
                        hitFlyer = -1;
                    }
                }
            }

            // A hit flyer takes the card's gun damage and is knocked along the round's direction.
            if (hitFlyer >= 0)
            {
                var struck = Vector3.Lerp(round.Position, next, best);
                HurtFlyer(Flyers[hitFlyer], Card.GunDamage, struck,
                    Vector3.Normalize(round.Velocity) * FlyerKnock);

                round.Gone = true;
                RoundsOnFlyer++;
            }
            else if (hitWeakFace >= 0)
            {
                var struck = Vector3.Lerp(round.Position, next, best);
                HurtWeakPoint(hitWeakFace, Card.GunDamage, struck);
                round.Gone = true;
                RoundsOnWeak++;
            }
            else if (Frame.StrikesBody(in Pose, round.Position, next, out _, out var point, _headTurns))
            {
                Raise(FightEventKind.BodyPing, point, 0.5f);
                round.Gone = true;
                RoundsOnBody++;
            }

            // A round that struck something stays where it was this tick.
            if (!round.Gone)
            {
                round.Position = next;
            }

            // Rounds that outlive RoundLife without striking anything are tallied as expired.
            if (!round.Gone && round.Age > RoundLife)
            {
                round.Gone = true;
                RoundsExpired++;
            }
        }
    }

    /// <summary>
    /// Takes health off one weak point, flashing it and reporting the hit; breaking the last one
    /// ends the sky stage.
    /// </summary>
    private void HurtWeakPoint(int index, float amount, Vector3 at)
    {
        var weak = WeakPoints[index];
        if (weak.Broken)
        {
            return;
        }

        // Health never goes below zero, so the Health total never counts overkill.
        weak.Health = MathF.Max(0, weak.Health - amount);
        weak.Flash = 0.12f;
        Raise(FightEventKind.WeakHit, at, amount, index);
        if (weak.Health > 0)
        {
            return;
        }

        weak.Broken = true;
        Raise(FightEventKind.WeakBroken, WeakAt(index), 1, index);
        Raise(FightEventKind.Roar, Heart);
        // The roar makes the sky boss pitch up and flare for 1.2 seconds.
        _roarFor = 1.2f;

        // With every weak point broken the boss grabs the plane.
        if (WeakPoints.All(w => w.Broken))
        {
            BeginGrab();
        }
    }

    /// <summary>
    /// Lowers a flyer's health, flashes it for 0.12 seconds and adds the knock; at zero or below it
    /// is marked dead and pruned at the end of Tick.
    /// </summary>
    private void HurtFlyer(Flyer flyer, float amount, Vector3 at, Vector3 knock)
    {
        flyer.Health -= amount;
        flyer.Flash = 0.12f;
        flyer.Knock += knock;
        Raise(FightEventKind.FlyerHit, at, amount);
        if (flyer.Health <= 0)
        {
            flyer.Dead = true;
            Raise(FightEventKind.FlyerDie, flyer.Position);
        }
    }

    private void TickFlyers(float dt, in SkyFrame sky, in IsleFrame isle)
    {
        foreach (var flyer in Flyers)
        {
            if (flyer.Dead)
            {
                continue;
            }

            flyer.Flash = MathF.Max(0, flyer.Flash - dt);
            flyer.Phase += dt * 11;
            flyer.StateClock += dt;
            // Knock is worked off as displacement, decaying by exp(-4 dt) per tick.
            flyer.Position += flyer.Knock * dt;
            flyer.Knock *= MathF.Exp(-4 * dt);
            // Flyers only live in the sky stages.
            if (Stage is FightStage.Sky or FightStage.SkyLost)
            {
                FlySky(flyer, dt, in sky);
            }
            else
            {
                // Once the boss has no plane to answer to they die off.
                flyer.Dead = true;
                Raise(FightEventKind.FlyerDie, flyer.Position, 0.6f);
            }
        }
    }

    /// <summary>
    /// Eases a flyer's velocity toward a straight course at the given speed at a rate of turn times
    /// dt, then moves it. Within a hundredth of a unit of the target it neither turns nor moves.
    /// </summary>
    private static void Steer(Flyer flyer, Vector3 toward, float speed, float turn, float dt)
    {
        var wanted = toward - flyer.Position;
        if (wanted.LengthSquared() < 1e-4f)
        {
            return;
        }

        var course = Vector3.Normalize(wanted) * speed;
        flyer.Velocity = Vector3.Lerp(flyer.Velocity, course, MathF.Min(1, dt * turn));
        flyer.Position += flyer.Velocity * dt;
    }

    /// <summary>
    ///     Which way a runner is pointing: yaw round the vertical, pitch over it.
    /// </summary>
    public static (float Yaw, float Pitch) Attitude(Flyer flyer)
    {
        // Yaw is measured in the ground plane from +X toward +Z. The horizontal speed is floored
        // at 0.01 so pitch stays defined; flying straight up reads as close to a quarter turn.
        var v = flyer.Velocity;
        var flat = MathF.Sqrt((v.X * v.X) + (v.Z * v.Z));
        return (MathF.Atan2(v.Z, v.X), MathF.Atan2(v.Y, MathF.Max(0.01f, flat)));
    }

    /// <summary>
    ///     A tracer's half width at a distance, and its length at a speed.
    /// </summary>
    public static float TracerHalfWidth(float distance) => MathF.Max(V(0.2f), distance * 0.0034f);

    /// <summary>
    /// A tracer streaks as far as it travels in 0.04 seconds, but never shorter than 6 metres.
    /// </summary>
    public static float TracerLength(float speed) => MathF.Max(V(6f), speed * 0.04f);

    // -------------------------------------------------------------- heads

    public IReadOnlyList<Matrix4x4> HeadTurns => _headTurns;

    /// <summary>
    /// The unsigned cast sends negative indices to the identity as well as ones past the end.
    /// </summary>
    public Matrix4x4 HeadTurn(int index)
        => (uint)index >= (uint)_headTurns.Length ? Matrix4x4.Identity : _headTurns[index];

    /// <summary>
    /// Lean of one head from 0 to 1, or 0 for an index with no head.
    /// </summary>
    public float HeadLean(int index)
        => (uint)index >= (uint)_headMotion.Length ? 0f : _headMotion[index].Lean;

    /// <summary>
    /// The boss's own motion in its frame, as a share of DriftFull, for swaying the heads.
    /// </summary>
    public Vector3 Drift { get; private set; }

    /// <summary>
    /// Clock for the sway, which runs faster as Drift grows.
    /// </summary>
    public float SwayClock { get; private set; }

    /// <summary>
    /// Shape of one whip over WhipSeconds: a dip to -0.4 over 0.16 seconds, a quick rise to 1 by
    /// 0.3 seconds, then a swing that rings at 13 radians per second and decays by exp(-4.5) per
    /// second. The pieces meet, at -0.4 at 0.16 and at 1 at 0.3.
    /// </summary>
    public static float WhipCurve(float t)
    {
        if (t < 0 || t >= WhipSeconds)
        {
            return 0;
        }

        if (t < 0.16f)
        {
            return -0.4f * MathF.Sin(MathF.PI * 0.5f * t / 0.16f);
        }

        if (t < 0.3f)
        {
            var rise = (t - 0.16f) / 0.14f;
            return -0.4f + (1.4f * (1f - ((1f - rise) * (1f - rise))));
        }

        var after = t - 0.16f - 0.14f;
        return MathF.Exp(-after * 4.5f) * MathF.Cos(after * 13f);
    }

    /// <summary>
    /// Turns world vectors into the boss's frame by undoing its facing, roll and pitch, so head aim
    /// and drift are worked out relative to the body.
    /// </summary>
    private Matrix4x4 Unturn
        => Matrix4x4.CreateRotationY(Pose.Facing) * Matrix4x4.CreateRotationX(-Pose.Roll) *
           Matrix4x4.CreateRotationZ(-Pose.Pitch);

    /// <summary>
    /// Builds each head's turn matrix from its look target, beam lean, any whip or rear, and idle
    /// motion.
    /// </summary>
    private void TickHeads(float dt, in IsleFrame isle)
    {
        var heart = Heart;
        if (_driftSeen && dt > 1e-5f)
        {
            // Heart velocity over the last tick; a jump faster than 150 metres a second is ignored
            // as a teleport.
            var moved = (heart - _driftWas) / dt;
            if (moved.Length() > V(150f))
            {
                moved = Vector3.Zero;
            }

            // Drift is eased at 2.5 times dt per tick, so it lags the boss's real motion.
            Drift = Vector3.Lerp(Drift, Vector3.TransformNormal(moved, Unturn) / DriftFull, MathF.Min(1f, dt * 2.5f));
        }

        _driftWas = heart;
        _driftSeen = true;
        // The sway clock runs up to 2.2 times as fast when the boss moves quickly, since Drift's
        // effect is capped at 1.5.
        SwayClock += dt * (1f + (0.8f * MathF.Min(1.5f, Drift.Length())));

        var count = Frame.WeakPoints.Count;
        // Head arrays are rebuilt whenever the weak-point count differs, which includes the first
        // tick.
        if (_headMotion.Length != count)
        {
            _headMotion = Enumerable.Range(0, count).Select(_ => new HeadMotion()).ToArray();
            _headTurns = Enumerable.Repeat(Matrix4x4.Identity, count).ToArray();
        }

        // Heads go still in victory and while the boss is falling, stunned or rising on the
        // island.
        var still = Stage == FightStage.Victory ||
                    (Stage is FightStage.Isle or FightStage.IsleLost &&
                     Move is IsleMove.Falling or IsleMove.Stunned or IsleMove.Rising);
        // Life drains at 4 per second when still and returns at 1.5, so heads die down quickly but
        // wake slowly.
        _headLife += ((still ? 0f : 1f) - _headLife) * MathF.Min(1f, dt * (still ? 4f : 1.5f));

        var rearWas = _rearClock;
        _rearClock += dt;
        // The tick a rear ends, every head whips at 0.8 of the rear's size.
        if (rearWas < RearSeconds && _rearClock >= RearSeconds)
        {
            WhipHeads(_rearSize * 0.8f);
        }

        // A rear follows half a sine over RearSeconds, peaking at its size midway.
        var rear = _rearClock < RearSeconds ? MathF.Sin(MathF.PI * _rearClock / RearSeconds) * _rearSize : 0f;

        // Heads look at the plane in the sky and the grab, at the captain's chest height on a live
        // island, and at nothing otherwise.
        Vector3? target = null;
        if (Stage is FightStage.Sky or FightStage.SkyLost or FightStage.Grab)
        {
            target = _lastPlane;
        }
        else if (Stage is FightStage.Isle or FightStage.IsleLost && isle.Alive)
        {
            target = isle.Feet + new Vector3(0, V(1f), 0);
        }

        var unturn = Unturn;
        for (var face = 0; face < count; face++)
        {
            // A face without a pivot is skipped and keeps the matrix it had.
            if (Frame.HeadPivots.Count <= face || Frame.HeadPivots[face] is not { } pivot)
            {
                continue;
            }

            var motion = _headMotion[face];
            var lean = 0f;
            var look = target;
            // A head leans fully while its beam burns and by 0.55 while it charges. Sweep, tractor
            // and pull beams also turn it to look down the beam.
            foreach (var beam in Beams)
            {
                if (beam.Face != face || beam.Alpha <= 0.05f)
                {
                    continue;
                }

                lean = MathF.Max(lean, beam.Burning ? 1f : 0.55f);
                if (beam.Kind is BeamKind.Sweep or BeamKind.Tractor or BeamKind.Pull)
                {
                    look = beam.To;
                }
            }

            if (still)
            {
                lean = 0;
            }

            // Lean rises at four times dt per tick and falls at two, so a head snaps forward and
            // recovers slowly.
            motion.Lean += (lean - motion.Lean) * MathF.Min(1f, dt * (lean > motion.Lean ? 4f : 2f));
            motion.WhipClock += dt;

            var yaw = 0f;
            var pitch = 0f;
            // Yaw uses the negated Z because a positive turn about Y carries +X toward -Z, and the
            // head's forward is +X.
            if (look is { } at && !still)
            {
                var to = Vector3.TransformNormal(at - Pose.World(Frame.WeakPoints[face]), unturn);
                var flat = MathF.Sqrt((to.X * to.X) + (to.Z * to.Z));
                yaw = Math.Clamp(MathF.Atan2(-to.Z, to.X), -LookYawMost, LookYawMost);
                pitch = Math.Clamp(MathF.Atan2(to.Y, MathF.Max(0.001f, flat)), -LookPitchMost, LookPitchMost);
            }

            // Look angles ease at 2.2 times dt per tick, so heads track smoothly.
            motion.LookYaw += (yaw - motion.LookYaw) * MathF.Min(1f, dt * 2.2f);
            motion.LookPitch += (pitch - motion.LookPitch) * MathF.Min(1f, dt * 2.2f);

            var whip = WhipCurve(motion.WhipClock) * motion.WhipSize;
            // Each head's idle motion is offset by 2.1 radians so the heads do not move in step.
            var phase = face * 2.1f;
            var life = _headLife;
            var turnYaw = motion.LookYaw + (IdleSway * MathF.Sin((Clock * 0.9f) + phase) * life);
            var turnPitch = motion.LookPitch + (IdleBob * MathF.Sin((Clock * 1.3f) + (phase * 1.3f)) * life)
                            - (motion.Lean * LeanPitch) - (whip * 0.5f) + (rear * RearPitch * life);
            var roll = (IdleTilt * MathF.Sin((Clock * 1.1f) + (phase * 0.7f)) * life)
                       + (whip * 0.12f * (face % 2 == 0 ? 1f : -1f));
            // Forward push from lean and whip less the pull-back of a rear, scaled to frame units
            // by Frame.Detail.
            var thrust = ((motion.Lean * LeanThrust) + (whip * WhipThrust) - (rear * RearThrust * life)) * Frame.Detail;

            // Roll, then pitch, then yaw; the head's forward is +X carried through the same turn.
            var turn = Matrix4x4.CreateRotationX(roll) * Matrix4x4.CreateRotationZ(turnPitch) *
                       Matrix4x4.CreateRotationY(turnYaw);
            var forward = Vector3.TransformNormal(Vector3.UnitX, turn);
            // The head turns about its own pivot and is then pushed along its new forward by the
            // thrust.
            _headTurns[face] = Matrix4x4.CreateTranslation(-pivot) * turn *
                               Matrix4x4.CreateTranslation(pivot + (forward * thrust));
        }
    }

    /// <summary>
    /// Finds the head with a pivot whose weak point is nearest a world point, or -1 if no head has
    /// a pivot.
    /// </summary>
    private int NearestHead(Vector3 at)
    {
        var nearest = -1;
        var best = float.MaxValue;
        foreach (var face in Frame.Faces)
        {
            if (face >= Frame.HeadPivots.Count || !Frame.HeadPivots[face].HasValue)
            {
                continue;
            }

            var distance = Vector3.DistanceSquared(WeakAt(face), at);
            if (distance < best)
            {
                best = distance;
                nearest = face;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Starts a whip on one head. An index of -1 from NearestHead is ignored, as are whips while
    /// the heads are mostly still.
    /// </summary>
    private void WhipHead(int face, float size)
    {
        if ((uint)face >= (uint)_headMotion.Length || _headLife < 0.3f)
        {
            return;
        }

        var motion = _headMotion[face];
        // A second whip within 0.3 seconds of the last keeps the larger size instead of shrinking
        // it.
        motion.WhipSize = motion.WhipClock < 0.3f ? MathF.Max(motion.WhipSize, size) : size;
        motion.WhipClock = 0;
    }

    private void WhipHeads(float size)
    {
        foreach (var face in Frame.Faces)
        {
            WhipHead(face, size);
        }
    }

    /// <summary>
    /// Maps events to head motion: throws, spits, releases and beams whip the nearest head, howls,
    /// throws of the plane and slams whip them all, and a roar starts a rear sized by its strength.
    /// </summary>
    private void HeadsAnswer(FightEventKind kind, Vector3 at, float strength)
    {
        switch (kind)
        {
            case FightEventKind.Throw:
                WhipHead(NearestHead(at), 1f);
                break;
            case FightEventKind.FlyerOut:
                WhipHead(NearestHead(at), 0.8f);
                break;
            case FightEventKind.Spit:
                WhipHead(NearestHead(at), 1f);
                break;
            case FightEventKind.Gather:
                WhipHead(NearestHead(at), 0.35f);
                break;
            case FightEventKind.BeamFire:
                WhipHead(NearestHead(at), 0.45f);
                break;
            case FightEventKind.Howl:
                WhipHeads(1.2f);
                break;
            case FightEventKind.GrabThrow:
                WhipHeads(1f);
                break;
            case FightEventKind.Slam:
                WhipHeads(0.6f);
                break;
            case FightEventKind.Roar:
                if (_headLife >= 0.3f)
                {
                    _rearClock = 0;
                    _rearSize = Math.Clamp(strength, 0.4f, 1f);
                }

                break;
        }
    }

    // -------------------------------------------------------------- the island

    public IsleMove Move { get; private set; }

    /// <summary>
    /// Number of times the boss has got back up after a stun; moves grow faster and bigger with it.
    /// </summary>
    public int Wave { get; private set; }

    /// <summary>
    /// Damage only lands while this holds.
    /// </summary>
    public bool StunOpen => Stage == FightStage.Isle && Move == IsleMove.Stunned;

    /// <summary>
    /// Seconds left of the stun, counted from the island clock reset when the boss landed.
    /// </summary>
    public float StunLeft => StunOpen ? MathF.Max(0, Card.StunSeconds - _isleClock) : 0f;

    /// <summary>
    /// Distance of the bar from the arena's middle along its forward direction, or null when no bar
    /// is sweeping.
    /// </summary>
    public float? BarAt { get; private set; }

    /// <summary>
    /// A frame with no crown index uses its middle as the crown.
    /// </summary>
    public Vector3 CrownLocal => Frame.Crown < 0 ? Frame.Middle : Frame.WeakPoints[Frame.Crown];

    /// <summary>
    /// The crown's point on the floor directly below it.
    /// </summary>
    public Vector3 StrikePoint => StrikeAt(Pose.World(CrownLocal));

    private (Vector3 Station, float Facing) IsleStation(float bob)
        => (CrownStation + new Vector3(0, bob, 0), IsleFacing);

    /// <summary>
    /// Sets up the island stage from anything before it, including a restart.
    /// </summary>
    private void BeginIsle()
    {
        Enter(FightStage.Isle);
        // The island pool is reset to half the card's health.
        _isleHealth = MaxHealth * 0.5f;
        // Weak points are all broken and zeroed so Health reads as the island pool alone, and no
        // round can hit them.
        foreach (var weak in WeakPoints)
        {
            weak.Health = 0;
            weak.Broken = true;
        }

        Chunks.Clear();
        Beams.Clear();
        Rounds.Clear();
        Flyers.Clear();
        Rings.Clear();
        Marks.Clear();
        Cracks.Clear();
        BarAt = null;
        Move = IsleMove.None;
        Wave = 0;
        // The first climb comes 2.5 seconds in and the first move 3.2 seconds in.
        ResetClimb(ClimbAtStart);
        _isleGap = 3.2f;
        _isleClock = 0;
        _untouchable = 0;
        _bag.Clear();
        // The first move drawn will be hounds, if the card has any.
        _houndsFirst = true;
        _beam = null;

        var (station, facing) = IsleStation(0);
        Pose.Facing = facing;
        Pose.Pitch = 0;
        Pose.Roll = 0;
        // FootFor places the boss so that its crown sits at the station.
        Pose.Position = WorldBossFrame.FootFor(CrownLocal, station, in Pose);
        Flare = 1;
    }

    public void RestartIsle() => BeginIsle();

    /// <summary>
    /// The captain counts as fallen once their feet drop 1.6 metres below the floor.
    /// </summary>
    public bool OffThePlatform(Vector3 feet) => feet.Y < Arena.Floor - V(OffUnderMetres);

    /// <summary>
    /// Only a live island stage can be lost; the move stops and the bar goes.
    /// </summary>
    public void LoseIsle()
    {
        if (Stage != FightStage.Isle)
        {
            return;
        }

        Enter(FightStage.IsleLost);
        Move = IsleMove.None;
        BarAt = null;
    }

    /// <summary>
    /// Party size is clamped to 1..5.
    /// </summary>
    public void SetParty(int players) => Party = Math.Clamp(players, 1, 5);

    /// <summary>
    /// Party scaling from WorldBossOnline: the first value divides damage done to the boss, the
    /// second multiplies the share of health a hit takes, and the third caps hounds.
    /// </summary>
    private (float, float, int) PartyFight => WorldBossOnline.PartyScale(Party, Card.HoundsAtOnce);

    /// <summary>
    /// Zero when the card allows no hounds at all.
    /// </summary>
    public int HoundsCap => Card.HoundsAtOnce > 0 ? PartyFight.Item3 : 0;

    /// <summary>
    /// Even scaled for a party, a hit never takes more than 90 percent.
    /// </summary>
    public float HitShare => MathF.Min(0.9f, Card.HitShare * PartyFight.Item2);

    /// <summary>
    /// Damage from the captain, which only lands during a stun. It is divided by the party factor
    /// and capped at what is left: 30 damage with a factor of 1.5 takes 20. The amount actually
    /// dealt is returned.
    /// </summary>
    public float DamageBoss(float amount)
    {
        if (!StunOpen || amount <= 0)
        {
            return 0;
        }

        var dealt = MathF.Min(amount / PartyFight.Item1, _isleHealth);
        _isleHealth -= dealt;
        Raise(FightEventKind.WeakHit, StrikePoint + new Vector3(0, B(1.5f), 0), dealt, Frame.Crown);
        // Emptying the pool begins the victory at once.
        if (_isleHealth <= 0)
        {
            BeginVictory();
        }

        return dealt;
    }

    /// <summary>
    /// One island tick: pose first, then hazards, then the fall check, then the climb and the
    /// current move.
    /// </summary>
    private void TickIsle(float dt, in IsleFrame isle)
    {
        _isleClock += dt;
        // The caller owns the hounds once they land; this count keeps the cap honest.
        _houndsUp = isle.HoundsUp;
        _untouchable = MathF.Max(0, _untouchable - dt);
        PoseOnIsle(dt, in isle);

        // Hazards only hurt while the stage is live and the captain is alive, but they keep moving
        // either way.
        var live = Stage == FightStage.Isle && isle.Alive;
        TickRings(dt, in isle, live);
        TickMarks(dt, in isle, live);
        TickCracks(dt, in isle, live);

        // Falling off the deck ends the stage before anything else happens this tick.
        if (live && OffThePlatform(isle.Feet))
        {
            Raise(FightEventKind.Fell, isle.Feet);
            LoseIsle();
            return;
        }

        // The tower holds still once the fight is lost.
        if (Stage == FightStage.IsleLost)
        {
            // With the stage lost the boss stops attacking and its beams go dark and fade at 2 per
            // second.
            BarAt = null;
            foreach (var beam in Beams)
            {
                beam.Burning = false;
                beam.Alpha = MathF.Max(0, beam.Alpha - (dt * 2));
            }

            return;
        }

        // The climb runs before the move so an orb burst this tick can take over with Topple.
        TickClimb(dt, in isle);
        // Beams not owned by the current move fade at 2.5 per second; a burning beam is left
        // alone.
        foreach (var beam in Beams)
        {
            if (!beam.Burning && beam != _beam)
            {
                beam.Alpha = MathF.Max(0, beam.Alpha - (dt * 2.5f));
            }
        }

        // Between moves the gap counts down, then the next move starts and runs from the next
        // tick.
        if (Move == IsleMove.None)
        {
            _isleGap -= dt;
            if (_isleGap <= 0)
            {
                BeginIsleMove(NextIsleMove(), in isle);
            }

            return;
        }

        switch (Move)
        {
            case IsleMove.Slam:
                Slam(in isle);
                break;
            case IsleMove.Bar:
                Bar(dt, in isle, live);
                break;
            case IsleMove.Rain:
                Rain(in isle);
                break;
            case IsleMove.Fissure:
                Fissure(in isle);
                break;
            case IsleMove.Pull:
                Pull(in isle, live);
                break;
            case IsleMove.Hounds:
                Hounds(in isle);
                break;
            case IsleMove.Falling:
                Falling();
                break;
            case IsleMove.Stunned:
                Stunned();
                break;
            case IsleMove.Rising:
                Rising();
                break;
        }
    }

    /// <summary>
    /// Move speed multiplier: 1.25 in wave 0, up by 0.12 per wave, holding at 1.85 from wave 5.
    /// </summary>
    private float Pace => 1.25f + (0.12f * Math.Min(Wave, 5));

    /// <summary>
    /// Draws the next island move. Hounds jump the queue when due; otherwise the bag decides, with
    /// hounds put back or swapped for a slam when the cap is already met.
    /// </summary>
    private IsleMove NextIsleMove()
    {
        // Quiet means no hounds on the ground or in the air and more than 12 seconds since the
        // last spit.
        var quiet = _houndsUp + HoundsFlying == 0 && Clock - _lastSpitAt > HoundsAgainSeconds;
        if (_houndsFirst || quiet)
        {
            // The first-hounds flag is spent even when hounds cannot be sent, so the draw falls
            // back to the bag.
            _houndsFirst = false;
            if (Card.HoundDesign.Length > 0 && HoundsCap > 0 && _houndsUp + HoundsFlying < HoundsCap)
            {
                _lastIsleMove = IsleMove.Hounds;
                return IsleMove.Hounds;
            }
        }

        // An empty bag is refilled with the five attacks, plus hounds when the card has hound
        // designs and a cap, then shuffled with Fisher–Yates.
        if (_bag.Count == 0)
        {
            _bag.AddRange(new[] { IsleMove.Slam, IsleMove.Bar, IsleMove.Rain, IsleMove.Fissure, IsleMove.Pull });
            if (Card.HoundDesign.Length > 0 && HoundsCap > 0)
            {
                _bag.Add(IsleMove.Hounds);
            }

            for (var i = _bag.Count - 1; i > 0; i--)
            {
                var j = _random.Next(i + 1);
                (_bag[i], _bag[j]) = (_bag[j], _bag[i]);
            }

            // A fresh bag never opens with the move just used.
            if (_bag[0] == _lastIsleMove && _bag.Count > 1)
            {
                (_bag[0], _bag[1]) = (_bag[1], _bag[0]);
            }
        }

        // Hounds at the front with the cap reached go to the back of the bag, if anything else is
        // left in it.
        if (_bag[0] == IsleMove.Hounds && _houndsUp + HoundsFlying >= HoundsCap && _bag.Count > 1)
        {
            _bag.RemoveAt(0);
            _bag.Add(IsleMove.Hounds);
        }

        // If hounds are the only move left and the cap is met, a slam is done in their place.
        if (_bag[0] == IsleMove.Hounds && _houndsUp + HoundsFlying >= HoundsCap)
        {
            _bag[0] = IsleMove.Slam;
        }

        var next = _bag[0];
        _bag.RemoveAt(0);
        _lastIsleMove = next;
        return next;
    }

    /// <summary>
    /// Sets up a move and raises its opening events; the per-tick functions in TickIsle carry it
    /// on.
    /// </summary>
    private void BeginIsleMove(IsleMove move, in IsleFrame isle)
    {
        Move = move;
        _isleClock = 0;
        // Island moves fire from the crown's head, or head 0 with no crown.
        _moveFace = Math.Max(0, Frame.Crown);
        switch (move)
        {
            case IsleMove.Slam:
                Raise(FightEventKind.Roar, Heart, 0.5f);
                break;
            case IsleMove.Bar:
            {
                var mouth = Mouth(_moveFace);
                // The bar starts as a dim charging beam across the far edge, just past the radius.
                _beam = new Beam
                {
                    Kind = BeamKind.Bar, Face = _moveFace, From = mouth, Radius = V(0.3f), Alpha = 0.4f
                };
                SetBar(_beam, Arena.Radius + V(1f));
                Beams.Add(_beam);
                BarAt = null;
                Raise(FightEventKind.BeamCharge, mouth);
                break;
            }
            case IsleMove.Rain:
            {
                // Rain puts two stones round each head, half a turn apart.
                IReadOnlyList<int> faces = Frame.Faces.Count > 0 ? Frame.Faces : new[] { _moveFace };
                foreach (var face in faces)
                {
                    for (var k = 0; k < 2; k++)
                    {
                        var held = NewChunk(ChunkKind.Held, Mouth(face), B(1f), 0);
                        held.Face = face;
                        held.Orbit = k * MathF.PI;
                    }
                }

                Raise(FightEventKind.Gather, Mouth(_moveFace));
                break;
            }
            case IsleMove.Fissure:
                Raise(FightEventKind.Roar, Heart, 0.6f);
                break;
            case IsleMove.Pull:
                Raise(FightEventKind.BeamCharge, Mouth(_moveFace));
                break;
            case IsleMove.Hounds:
                Raise(FightEventKind.Roar, Heart, 0.7f);
                // Clears the spit flag so Hounds works out its count on its first live tick.
                _spat = false;
                break;
            case IsleMove.Falling:
                Raise(FightEventKind.Roar, Heart, 1.2f);
                break;
        }
    }

    /// <summary>
    /// Ends a move and sets the gap to the next: 0.9 to 1.4 seconds divided by Pace, never under
    /// 0.35. In wave 0 that is 0.72 to 1.12 seconds.
    /// </summary>
    private void EndIsleMove()
    {
        if (_beam != null)
        {
            _beam.Burning = false;
            _beam = null;
        }

        BarAt = null;
        Move = IsleMove.None;
        _isleGap = MathF.Max(0.35f, (0.9f + ((float)_random.NextDouble() * 0.5f)) / Pace);
    }

    /// <summary>
    /// Cuts off whatever move is running when the boss is toppled: marks and their stones, cracks
    /// and held stones are removed. Slam rings already out keep spreading but are no longer
    /// tracked, and the caller sets Move itself.
    /// </summary>
    private void BreakOffIsleMove()
    {
        if (_beam != null)
        {
            _beam.Burning = false;
            _beam = null;
        }

        BarAt = null;
        _slamRings.Clear();
        foreach (var mark in Marks)
        {
            mark.Landed = true;
            if (mark.Falling != null)
            {
                mark.Falling.Gone = true;
            }
        }

        Marks.Clear();
        _rained = false;
        Cracks.Clear();
        _cracked = false;
        foreach (var held in Chunks.Where(c => c.Kind == ChunkKind.Held))
        {
            held.Gone = true;
        }
    }

    /// <summary>
    /// Hits the captain once, then ignores hits for 0.9 seconds. The throw is away from the source
    /// on the ground and upward; with the source right at the feet it goes against the arena's
    /// forward direction.
    /// </summary>
    private void HitPlayer(Vector3 from, Vector3 feet, float up = 7f, float away = 9f)
    {
        if (_untouchable > 0)
        {
            return;
        }

        _untouchable = 0.9f;
        var push = feet - from;
        push.Y = 0;
        var direction = push.LengthSquared() > 1e-4f ? Vector3.Normalize(push) : -Arena.Toward;
        // Two hits in one tick take the larger share, not both.
        PlayerHit = MathF.Max(PlayerHit, HitShare);
        PlayerThrow = (direction * V(away)) + new Vector3(0, V(up), 0);
        Raise(FightEventKind.PlayerHit, feet, HitShare);
    }

    /// <summary>
    /// Height of the captain's feet above the floor.
    /// </summary>
    private float Over(in IsleFrame isle) => isle.Feet.Y - Arena.Floor;

    /// <summary>
    /// Poses the boss for the island: scripted paths while falling, stunned or rising, and
    /// otherwise a bobbing station, turned toward the captain and pitched by slam or fissure.
    /// </summary>
    private void PoseOnIsle(float dt, in IsleFrame isle)
    {
        // The station bobs 1.2 tuned metres up and down at 0.8 radians per second.
        var (station, facing) = IsleStation(B(IsleBobMetres) * MathF.Sin(Clock * 0.8f));
        switch (Move)
        {
            case IsleMove.Falling:
            {
                // During the fall the boss pitches forward to -0.55, shivers in roll less and less
                // as it goes, and slides its crown from where it was to the fallen spot, while its
                // glow eases toward 0.3.
                var fall = WorldBossMath.Smooth(_isleClock / FallSeconds);
                Pose.Facing = WorldBossMath.TurnToward(Pose.Facing, facing, dt * 2f);
                Pose.Pitch = -0.55f * fall;
                Pose.Roll = 0.06f * MathF.Sin(_isleClock * 9f) * (1f - fall);
                Pose.Position = WorldBossFrame.FootFor(CrownLocal, Vector3.Lerp(_fallFrom, CrownFallen, fall), in Pose);
                Flare += (0.3f - Flare) * MathF.Min(1f, dt * 2f);
                return;
            }
            // Stunned, the boss lies pitched forward with a slight breathing bob and its glow
            // flickers between 0.25 and 0.45.
            case IsleMove.Stunned:
                Pose.Pitch = -0.55f;
                Pose.Roll = 0.02f * MathF.Sin(Clock * 1.7f);
                Pose.Position = WorldBossFrame.FootFor(CrownLocal,
                    CrownFallen + new Vector3(0, B(0.15f) * MathF.Sin(Clock * 2.1f), 0), in Pose);
                Flare = 0.25f + (0.2f * MathF.Max(0, MathF.Sin(Clock * 7f)));
                return;
            // Getting up eases back from -0.55 pitch and overshoots by up to 0.2 midway before
            // settling level.
            case IsleMove.Rising:
            {
                var rise = WorldBossMath.Smooth(_isleClock / RiseSeconds);
                Pose.Pitch = (-0.55f * (1f - rise)) + (0.2f * MathF.Sin(rise * MathF.PI));
                Pose.Roll = 0;
                Pose.Position = WorldBossFrame.FootFor(CrownLocal, Vector3.Lerp(CrownFallen, station, rise), in Pose);
                Flare += (1f - Flare) * MathF.Min(1f, dt * 4f);
                return;
            }
        }

        var pitch = 0f;
        if (Move == IsleMove.Slam)
        {
            // Slam pitches back over the windup, then forward once the rings go out; fissure does
            // the same with its own values over 0.9 seconds.
            pitch = _isleClock < SlamWindup ? SlamRear * WorldBossMath.Smooth(_isleClock / SlamWindup) : SlamFollow;
        }

        if (Move == IsleMove.Fissure)
        {
            pitch = _isleClock < 0.9f ? FissureRear * WorldBossMath.Smooth(_isleClock / 0.9f) : FissureFollow;
        }

        var heading = facing;
        if (isle.Alive)
        {
            var toward = WorldBossMath.Heading(Pose.World(Frame.Middle), isle.Feet);
            // The boss turns toward the captain but never more than 0.35 radians from its station
            // facing.
            heading = facing + Math.Clamp(WorldBossMath.Wrap(toward - facing), -IsleFollowRadians, IsleFollowRadians);
        }

        Pose.Facing = WorldBossMath.TurnToward(Pose.Facing, heading, dt * 0.8f);
        Pose.Pitch += (pitch - Pose.Pitch) * MathF.Min(1f, dt * 5f);
        Pose.Roll = IsleRoll * MathF.Sin(Clock * 0.6f);
        Pose.Position = WorldBossFrame.FootFor(CrownLocal, station, in Pose);

        // The glow is full during bar and pull and otherwise pulses gently around 0.8.
        var flare = Move is IsleMove.Bar or IsleMove.Pull ? 1f : 0.8f + (0.1f * MathF.Sin(Clock * 3f));
        Flare += (flare - Flare) * MathF.Min(1f, dt * 5f);
    }

    /// <summary>
    /// Slam windup is 1 second in wave 0, 0.92 in wave 1, shrinking by 0.08 per wave and never
    /// under 0.6.
    /// </summary>
    private float SlamWindup => MathF.Max(0.6f, 1f - (0.08f * Wave));

    /// <summary>
    /// Sends out two rings, three from wave 1, the first after the windup and the rest 0.75 seconds
    /// apart. Each starts at the far edge and spreads across the deck, and the move ends once all
    /// of them are done.
    /// </summary>
    private void Slam(in IsleFrame isle)
    {
        var rings = Wave >= 1 ? 3 : 2;
        while (_slamRings.Count < rings && _isleClock >= SlamWindup + (_slamRings.Count * 0.75f))
        {
            var centre = Arena.OnDeck(Arena.Radius - V(3f), 0f);
            centre.Y = Arena.Floor;
            var ring = new Ring
            {
                Centre = centre, Radius = V(1.5f), Speed = V(15f) * Pace, Max = (Arena.Radius * 2f) + V(6f)
            };
            Rings.Add(ring);
            _slamRings.Add(ring);
            Raise(FightEventKind.Slam, centre);
        }

        if (_slamRings.Count >= rings && _slamRings.All(r => r.Done))
        {
            _slamRings.Clear();
            EndIsleMove();
        }
    }

    /// <summary>
    /// Grows every ring and checks the captain against the band each ring's edge swept this tick.
    /// </summary>
    private void TickRings(float dt, in IsleFrame isle, bool live)
    {
        foreach (var ring in Rings)
        {
            if (ring.Done)
            {
                continue;
            }

            var was = ring.Radius;
            ring.Age += dt;
            ring.Radius += ring.Speed * dt;
            if (ring.Radius > ring.Max)
            {
                ring.Done = true;
            }

            if (!live)
            {
                continue;
            }

            var distance = WorldBossMath.Flat(isle.Feet, ring.Centre);
            // The captain is on the ring's front when their distance from its centre lies in the
            // band the ring swept this tick, widened by 0.6 metres each side.
            var onFront = distance >= was - V(0.6f) && distance <= ring.Radius + V(0.6f);
            // A shove ring, from getting up, throws the captain back and up if its front reaches
            // them within 14 metres of the centre.
            if (ring.Shove)
            {
                if (onFront && distance < V(14f))
                {
                    PlayerThrow = (-Arena.Toward * V(14f)) + new Vector3(0, V(5f), 0);
                }
            }
            else if (onFront && Over(in isle) < V(0.6f))
            {
                HitPlayer(ring.Centre, isle.Feet);
            }
        }

        // Finished rings linger half a second before removal, unless the current slam still tracks
        // them.
        Rings.RemoveAll(r => r.Done && r.Age > 0.5f && !_slamRings.Contains(r));
    }

    /// <summary>
    /// Sets a bar beam across the deck at a distance along the arena's forward direction: its ends
    /// lie the radius plus 2 metres to either side, 0.55 metres above the floor, and the beam runs
    /// from the head's mouth to the bar's middle.
    /// </summary>
    private void SetBar(Beam beam, float toward)
    {
        var half = Arena.Radius + V(2f);
        var height = Arena.Floor + V(0.55f);
        var end = Arena.OnDeck(toward, -half);
        end.Y = height;
        beam.BarA = end;
        end = Arena.OnDeck(toward, half);
        end.Y = height;
        beam.BarB = end;
        beam.From = Mouth(beam.Face);
        beam.To = (beam.BarA + beam.BarB) * 0.5f;
    }

    /// <summary>
    /// The bar flickers at the far edge for 1.2 seconds, then lights and sweeps toward the near
    /// side at 11 metres a second times Pace, about 13.75 in wave 0, ending 4 metres past the near
    /// edge.
    /// </summary>
    private void Bar(float dt, in IsleFrame isle, bool live)
    {
        if (_beam == null)
        {
            EndIsleMove();
            return;
        }

        var start = Arena.Radius + V(1f);
        var end = -Arena.Radius - V(4f);
        if (_isleClock < 1.2f)
        {
            _beam.Alpha = 0.3f + (0.3f * MathF.Abs(MathF.Sin(_isleClock * 20f)));
            SetBar(_beam, start);
            return;
        }

        if (!_beam.Burning)
        {
            _beam.Burning = true;
            _beam.Radius = V(0.35f);
            _beam.Alpha = 1;
            Raise(FightEventKind.BeamFire, _beam.From);
        }

        var speed = V(11f) * Pace;
        var was = BarAt ?? start;
        var now = was - (speed * dt);
        BarAt = now;
        SetBar(_beam, now);
        if (live)
        {
            // The captain is caught when their position along the arena lies in the stretch the
            // bar swept this tick, widened by half a metre, and their feet are under 0.9 metres
            // up.
            var along = Vector3.Dot(isle.Feet - Arena.Middle, Arena.Toward);
            if (along <= was + V(0.5f) && along >= now - V(0.5f) && Over(in isle) < V(0.9f))
            {
                // The source is set just ahead of the feet along the arena, so the push goes the
                // way the bar is moving.
                HitPlayer(isle.Feet + (Arena.Toward * V(1f)), isle.Feet, 6f, 7f);
            }
        }

        if (now <= end)
        {
            Raise(FightEventKind.BeamEnd, _beam.From);
            EndIsleMove();
        }
    }

    /// <summary>
    /// Rain gathers stones for a second, then hurls them up out of sight, harmless, and lays
    /// warning marks where stones will fall.
    /// </summary>
    private void Rain(in IsleFrame isle)
    {
        if (_isleClock < 1f)
        {
            return;
        }

        if (Marks.Count == 0 && !_rained)
        {
            _rained = true;
            foreach (var held in Chunks.Where(c => c.Kind == ChunkKind.Held))
            {
                held.Kind = ChunkKind.Thrown;
                // The gathered stones are only for show: they fly straight up, do no damage and
                // vanish 1.2 seconds later.
                held.Velocity = new Vector3(0, B(40f), 0) + (Arena.Toward * -B(4f));
                held.Damage = 0;
                held.Life = held.Age + 1.2f;
            }

            Raise(FightEventKind.Throw, Heart);

            // Six marks in wave 0, two more per wave up to 14.
            var count = 6 + (2 * Math.Min(Wave, 4));
            for (var i = 0; i < count; i++)
            {
                Vector3 spot;
                // The first mark lands right on the captain and the next two 2.5 to 4.5 metres
                // from them, while the captain lives.
                if (i < 3 && isle.Alive)
                {
                    var angle = (float)_random.NextDouble() * MathF.PI * 2;
                    var off = i == 0 ? 0f : V(2.5f) + ((float)_random.NextDouble() * V(2f));
                    spot = isle.Feet + new Vector3(MathF.Cos(angle) * off, 0, MathF.Sin(angle) * off);
                }
                else
                {
                    var angle = (float)_random.NextDouble() * MathF.PI * 2;
                    // The rest fall anywhere within 0.88 of the radius; the square root spreads
                    // them evenly over the disc instead of bunching them at the middle.
                    var distance = MathF.Sqrt((float)_random.NextDouble()) * Arena.Radius * 0.88f;
                    spot = Arena.Middle + new Vector3(MathF.Cos(angle) * distance, 0, MathF.Sin(angle) * distance);
                }

                var flat = spot - Arena.Middle;
                flat.Y = 0;
                // Any mark past 0.92 of the radius is pulled in to it.
                if (flat.Length() > Arena.Radius * 0.92f)
                {
                    flat = Vector3.Normalize(flat) * Arena.Radius * 0.92f;
                }

                var x = Arena.Middle.X + flat.X;
                var z = Arena.Middle.Z + flat.Z;
                // Marks land one after another, 0.13 seconds apart, starting 1.6 seconds out, all
                // divided by Pace.
                var left = (1.6f + (i * 0.13f)) / Pace;
                // The mark sits on the ground, including the top of any pillar there.
                Marks.Add(new Mark { At = new Vector3(x, GroundAt(x, z), z), Radius = V(2.6f), Left = left, Total = left });
            }
        }

        // The move ends once every mark has landed.
        if (_rained && Marks.All(m => m.Landed))
        {
            _rained = false;
            Marks.Clear();
            EndIsleMove();
        }
    }

    /// <summary>
    /// Counts each mark down, dropping its stone in the last FallTime seconds and striking the
    /// ground when it reaches zero.
    /// </summary>
    private void TickMarks(float dt, in IsleFrame isle, bool live)
    {
        foreach (var mark in Marks)
        {
            if (mark.Landed)
            {
                continue;
            }

            mark.Age += dt;
            mark.Left -= dt;
            if (mark.Falling == null && mark.Left <= FallTime)
            {
                // The stone starts as high as it will fall before the mark lands, plus a metre, so
                // it is just above the mark at impact and is removed then.
                var stone = NewChunk(ChunkKind.Falling,
                    mark.At + new Vector3(0, (FallSpeed * mark.Left) + V(1f), 0), V(1.3f), 0);
                stone.Velocity = new Vector3(0, -FallSpeed, 0);
                mark.Falling = stone;
                Raise(FightEventKind.StoneFalls, mark.At);
            }

            if (mark.Left > 0)
            {
                continue;
            }

            mark.Landed = true;
            if (mark.Falling != null)
            {
                mark.Falling.Gone = true;
            }

            Raise(FightEventKind.Drop, mark.At);
            var above = isle.Feet.Y - mark.At.Y;
            // A mark hits a captain within its radius whose feet are between a metre below and 3
            // metres above it, so standing high on a pillar escapes a mark on the deck.
            if (live && WorldBossMath.Flat(isle.Feet, mark.At) < mark.Radius && above < V(3f) && above > -V(1f))
            {
                HitPlayer(mark.At, isle.Feet, 6f, 8f);
            }
        }

        // Once the stage is lost, every mark and its stone is removed.
        if (Stage == FightStage.IsleLost)
        {
            foreach (var mark in Marks)
            {
                mark.Landed = true;
                if (mark.Falling != null)
                {
                    mark.Falling.Gone = true;
                }
            }

            Marks.Clear();
        }
    }

    /// <summary>
    /// A falling stone is removed once it is 2 metres below the floor, if its mark has not removed
    /// it first.
    /// </summary>
    private void TickFalling(Chunk chunk, float dt, in IsleFrame isle)
    {
        chunk.Position += chunk.Velocity * dt;
        if (chunk.Position.Y < Arena.Floor - V(2f))
        {
            chunk.Gone = true;
        }
    }

    /// <summary>
    /// After a 0.9 second windup, cracks fan out from the boss's edge toward the captain, or toward
    /// the start point without one. The move ends once they all reach full length.
    /// </summary>
    private void Fissure(in IsleFrame isle)
    {
        if (_isleClock >= 0.9f && Cracks.Count == 0 && !_cracked)
        {
            _cracked = true;
            var from = Arena.OnDeck(Arena.Radius - V(2f), 0f);
            from.Y = Arena.Floor;
            var to = (isle.Alive ? isle.Feet : Arena.PlayerStart) - from;
            to.Y = 0;
            var aim = to.LengthSquared() > 1e-4f
                ? MathF.Atan2(to.Z, to.X)
                : MathF.Atan2(-Arena.Toward.Z, -Arena.Toward.X);
            // Three cracks 0.42 radians apart in wave 0, five from wave 1, closer at 0.32 from
            // wave 2. Five at 0.32 point at -0.64, -0.32, 0, 0.32 and 0.64 radians from the aim.
            var spread = Wave >= 2 ? 0.32f : 0.42f;
            var count = Wave >= 1 ? 5 : 3;
            for (var i = 0; i < count; i++)
            {
                var angle = aim + ((i - ((count - 1) * 0.5f)) * spread);
                Cracks.Add(new Crack
                {
                    From = from,
                    Dir = new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)),
                    Length = (Arena.Radius * 2f) + V(4f),
                    Speed = V(22f) * Pace
                });
            }

            Raise(FightEventKind.Crack, from);
        }

        if (_cracked && Cracks.All(c => c.Done))
        {
            _cracked = false;
            Cracks.Clear();
            EndIsleMove();
        }
    }

    /// <summary>
    /// Each crack glows for 0.7 seconds before it starts, then its front runs out along its line,
    /// striking a captain it passes.
    /// </summary>
    private void TickCracks(float dt, in IsleFrame isle, bool live)
    {
        foreach (var crack in Cracks)
        {
            if (crack.Done)
            {
                continue;
            }

            crack.Age += dt;
            if (crack.Show < 1f)
            {
                crack.Show = MathF.Min(1f, crack.Show + (dt / 0.7f));
                if (crack.Show >= 1f)
                {
                    Raise(FightEventKind.Erupt, crack.From);
                }

                continue;
            }

            var was = crack.Front;
            crack.Front += crack.Speed * dt;
            if (crack.Front >= crack.Length)
            {
                crack.Done = true;
            }

            if (!live)
            {
                continue;
            }

            var rel = isle.Feet - crack.From;
            rel.Y = 0;
            var along = Vector3.Dot(rel, crack.Dir);
            // Cross product of the offset with the unit direction, which is the captain's distance
            // off the crack's line.
            var aside = MathF.Abs((rel.X * crack.Dir.Z) - (rel.Z * crack.Dir.X));
            // Caught when along the crack inside the stretch its front covered this tick, give or
            // take 0.4 metres, within 1.3 metres of its line and with feet under 1.6 metres up.
            if (along >= was - V(0.4f) && along <= crack.Front + V(0.4f) && aside < V(1.3f) && Over(in isle) < V(1.6f))
            {
                HitPlayer(crack.From + (crack.Dir * along), isle.Feet, 9f, 5f);
            }
        }
    }

    /// <summary>
    /// Charges for a second, then holds a beam on the captain and drags them toward the head until
    /// 4.2 seconds.
    /// </summary>
    private void Pull(in IsleFrame isle, bool live)
    {
        var mouth = Mouth(_moveFace);
        if (_isleClock < 1f)
        {
            return;
        }

        if (_beam == null)
        {
            _beam = new Beam
            {
                Kind = BeamKind.Pull, Face = _moveFace, From = mouth, To = isle.Feet, Radius = B(0.8f),
                Alpha = 1, Burning = true
            };
            Beams.Add(_beam);
            Raise(FightEventKind.PullStart, isle.Feet);
        }

        _beam.From = mouth;
        _beam.To = isle.Feet + new Vector3(0, V(1.2f), 0);
        if (live)
        {
            var toward = mouth - isle.Feet;
            toward.Y = 0;
            if (toward.LengthSquared() > 1e-4f)
            {
                // The pull is flat, toward the mouth, at 3.4 metres a second times Pace, with Pace
                // capped at 1.3 for this.
                PlayerDrag = Vector3.Normalize(toward) * V(3.4f) * MathF.Min(Pace, 1.3f);
            }
        }

        if (_isleClock >= 4.2f)
        {
            Raise(FightEventKind.PullEnd, isle.Feet);
            EndIsleMove();
        }
    }

    /// <summary>
    /// After 0.9 seconds the boss spits hounds 0.35 seconds apart, then waits for every one in the
    /// air to land before ending the move.
    /// </summary>
    private void Hounds(in IsleFrame isle)
    {
        if (_isleClock < 0.9f)
        {
            return;
        }

        if (!_spat)
        {
            _spat = true;
            _spitDone = 0;
            // Spits whatever room the cap leaves, but no more than two in wave 0 or three later,
            // and never a negative number.
            _spitTotal = Math.Min(Math.Max(0, HoundsCap - _houndsUp - HoundsFlying), Wave >= 1 ? 3 : 2);
        }

        while (_spitDone < _spitTotal && _isleClock >= 0.9f + (_spitDone * 0.35f))
        {
            SpitHound(_spitDone, in isle);
            _spitDone++;
        }

        if (_spitDone >= _spitTotal && HoundsFlying == 0)
        {
            EndIsleMove();
        }
    }

    /// <summary>
    /// Hounds still in the air, not yet handed to the caller.
    /// </summary>
    private int HoundsFlying => Chunks.Count(c => c.Kind == ChunkKind.Hound && !c.Gone);

    private void SpitHound(int index, in IsleFrame isle)
    {
        // Hounds leave from the heads in turn, starting with the second head in the list.
        var face = Frame.Faces.Count > 0 ? Frame.Faces[(index + 1) % Frame.Faces.Count] : _moveFace;
        var mouth = Mouth(face);
        var landing = HoundLanding(in isle);
        var hound = NewChunk(ChunkKind.Hound, mouth, B(0.9f), 0);
        hound.Face = face;
        hound.Target = landing;
        hound.Block = BlockType.CrystalBloom;
        // Solves the launch for gravity of 30 metres per second squared: the horizontal part
        // covers the distance in HoundFlight seconds and the upward part of half gravity times the
        // flight time is exactly used up by landing, so the hound arrives on time.
        hound.Velocity = ((landing - mouth) / HoundFlight) + new Vector3(0, 0.5f * V(30f) * HoundFlight, 0);
        // A hound that somehow never comes down is dropped after 3.3 seconds anyway.
        hound.Life = 3.3f;
        _lastSpitAt = Clock;
        Raise(FightEventKind.Spit, mouth);
    }

    /// <summary>
    /// Picks a landing spot 0.1 to 0.65 of the radius from the middle, at least 5 metres from the
    /// captain and 1.5 metres clear of any pillar. After 32 failed tries it uses the middle.
    /// </summary>
    private Vector3 HoundLanding(in IsleFrame isle)
    {
        var avoid = isle.Alive ? isle.Feet : Arena.PlayerStart;
        for (var attempt = 0; attempt < 32; attempt++)
        {
            var angle = (float)_random.NextDouble() * MathF.PI * 2;
            var distance = Arena.Radius * (0.1f + (0.55f * (float)_random.NextDouble()));
            var spot = Arena.Middle + new Vector3(MathF.Cos(angle) * distance, 0, MathF.Sin(angle) * distance);
            if (WorldBossMath.Flat(spot, avoid) < V(5f) || NearAPillar(spot.X, spot.Z, V(1.5f)))
            {
                continue;
            }

            spot.Y = Arena.Floor;
            return spot;
        }

        var middle = Arena.Middle;
        middle.Y = Arena.Floor;
        return middle;
    }

    /// <summary>
    /// Whether a point lies over a pillar's footprint grown by a margin on every side.
    /// </summary>
    private bool NearAPillar(float x, float z, float margin)
    {
        foreach (var p in Pillars)
        {
            if (x >= p.X - margin && x < p.X + p.Size + margin && z >= p.Z - margin && z < p.Z + p.Size + margin)
            {
                return true;
            }
        }

        return false;
    }

    private void TickHound(Chunk chunk, float dt)
    {
        // Hounds fall under 30 metres per second squared of gravity.
        chunk.Velocity.Y -= V(30f) * dt;
        chunk.Position += chunk.Velocity * dt;
        // A hound lands once it is coming down within half its radius of the target height, or
        // when its life runs out.
        if ((chunk.Velocity.Y < 0 && chunk.Position.Y <= chunk.Target.Y + (chunk.Radius * 0.5f)) ||
            chunk.Age > chunk.Life)
        {
            chunk.Gone = true;
            Raise(FightEventKind.HoundLand, chunk.Target);
        }
    }

    private void Falling()
    {
        // Re-reads the crown's spot on the first tick of the fall, in case the pose moved after
        // Topple recorded it.
        if (_isleClock < 0.02f)
        {
            _fallFrom = Pose.World(CrownLocal);
        }

        if (_isleClock < FallSeconds)
        {
            return;
        }

        // At the end of the fall the boss thuds down beside the crown's resting place and is
        // stunned; the event carries the stun's length.
        var ground = CrownFallen;
        ground.Y = Arena.Floor;
        Raise(FightEventKind.Thud, ground);
        Move = IsleMove.Stunned;
        _isleClock = 0;
        Raise(FightEventKind.Stunned, StrikePoint, Card.StunSeconds);
    }

    /// <summary>
    /// After the stun the boss gets up and sends out a shove ring from under its crown, 1 metre
    /// wide, growing at 26 metres a second to 18.
    /// </summary>
    private void Stunned()
    {
        if (_isleClock < Card.StunSeconds)
        {
            return;
        }

        Move = IsleMove.Rising;
        _isleClock = 0;
        Raise(FightEventKind.Rise, StrikePoint);
        var centre = StrikePoint;
        centre.Y = Arena.Floor;
        Rings.Add(new Ring { Centre = centre, Radius = V(1f), Speed = V(26f), Max = V(18f), Shove = true });
    }

    /// <summary>
    /// Once up, the wave rises, hounds are due first again, the next move comes in 1.5 seconds and
    /// the next climb in 2.5.
    /// </summary>
    private void Rising()
    {
        if (_isleClock < RiseSeconds)
        {
            return;
        }

        Wave++;
        _houndsFirst = true;
        Move = IsleMove.None;
        _isleGap = 1.5f;
        _climbIn = ClimbAfterRise;
    }

    /// <summary>
    /// Breaks every weak point and goes straight to the grab; only from the sky stage.
    /// </summary>
    public void SkipToGrab()
    {
        if (Stage != FightStage.Sky)
        {
            return;
        }

        foreach (var weak in WeakPoints)
        {
            weak.Health = 0;
            weak.Broken = true;
        }

        BeginGrab();
    }

    public void SkipToIsle() => BeginIsle();

    public void SkipToFall()
    {
        if (Stage != FightStage.Isle)
        {
            return;
        }

        // Topples the boss at once, as if the orb had burst.
        Topple();
    }

    // -------------------------------------------------------------- victory

    public bool Shattered { get; private set; }

    /// <summary>
    /// Ends the fight: every beam stops, every stone goes, and hazards are cleared.
    /// </summary>
    private void BeginVictory()
    {
        Enter(FightStage.Victory);
        Move = IsleMove.None;
        BarAt = null;
        Shattered = false;
        foreach (var beam in Beams)
        {
            beam.Burning = false;
        }

        foreach (var chunk in Chunks)
        {
            chunk.Gone = true;
        }

        Rings.Clear();
        Marks.Clear();
        Cracks.Clear();
        Raise(FightEventKind.Shudder, Heart);
    }

    /// <summary>
    /// The beaten boss shudders in roll, rising over its first second, while its glow flickers and
    /// dies down until the shatter.
    /// </summary>
    private void TickVictory(float dt)
    {
        var t = StageClock;
        Pose.Roll = 0.09f * MathF.Sin(t * 37f) * MathF.Min(1f, t);
        Flare = MathF.Max(0, MathF.Sin(t * 23f)) * (1f - (t / ShatterAt));
        foreach (var beam in Beams)
        {
            beam.Alpha = MathF.Max(0, beam.Alpha - (dt * 3f));
        }

        // The shatter is raised once, ShatterAt seconds in.
        if (!Shattered && t >= ShatterAt)
        {
            Shattered = true;
            Raise(FightEventKind.Shatter, Heart);
        }
    }

    // -------------------------------------------------------------- mirroring

    public bool Mirrored { get; private set; }

    /// <summary>
    ///     The state packet, trimmed step by step until it fits the limit.
    /// </summary>
    public byte[] Tell(IReadOnlyList<FightEvent> events, int limit)
    {
        // Each rung cuts the lists further: full, then only 8 events, then fewer of everything,
        // down to the bare state. The first packet under the limit is sent.
        TellCaps[] ladder =
        [
            TellCaps.Full,
            TellCaps.Full with { Events = 8 },
            new(MostRings, 16, 8, 24, 8, 4),
            new(8, 10, 4, 12, 4, 0),
            new(4, 4, 2, 4, 2, 0),
            new(0, 0, 0, 0, 0, 0)
        ];
        var data = Array.Empty<byte>();
        var writer = new NetDataWriter();
        foreach (var caps in ladder)
        {
            // The writer is reused, so it must be reset before each rung.
            writer.Reset();
            WriteState(writer, events, caps);
            data = writer.CopyData();
            if (data.Length <= limit)
            {
                return data;
            }
        }

        // If even the bare state is over the limit it is sent anyway.
        return data;
    }

    public void WriteState(NetDataWriter w, IReadOnlyList<FightEvent> events)
        => WriteState(w, events, TellCaps.Full);

    /// <summary>
    /// Writes the packet that ReadState and PeekPillars parse; any change to order or types has to
    /// be made to both of them too.
    /// </summary>
    public void WriteState(NetDataWriter w, IReadOnlyList<FightEvent> events, TellCaps caps)
    {
        w.Put(MirrorVersion);
        w.Put((byte)Stage);
        w.Put((byte)Move);
        w.Put((byte)Math.Clamp(Wave, 0, 255));
        // Flags byte: bit 0 shattered, bit 1 pillars sinking, bits 2 and 3 the orb state, bit 4 a
        // bar present.
        w.Put((byte)((Shattered ? 1 : 0) | (PillarsSinking ? 2 : 0) | ((int)Orb << 2) | (BarAt.HasValue ? 16 : 0)));
        w.Put(StageClock);
        w.Put(Clock);
        w.Put(_isleClock);
        w.Put(_isleHealth);
        w.Put(Flare);
        NetVectors.PutVector(w, Pose.Position);
        w.Put(Pose.Facing);
        w.Put(Pose.Pitch);
        w.Put(Pose.Roll);
        NetVectors.PutVector(w, Drift);
        w.Put(SwayClock);
        NetVectors.PutVector(w, OrbAt);
        // With no bar the position is sent as 0 and the speed as 0; the flag tells the reader
        // which.
        w.Put(BarAt.GetValueOrDefault());
        w.Put(BarAt.HasValue ? V(11f) * Pace : 0f);

        var pillars = Math.Min(Pillars.Count, MostPillars);
        w.Put((byte)pillars);
        for (var i = 0; i < pillars; i++)
        {
            var pillar = Pillars[i];
            // Pillar corners go as full ints; size and height are clamped into a byte each.
            w.Put(pillar.X);
            w.Put(pillar.Z);
            w.Put((byte)Math.Clamp(pillar.Size, 0, 255));
            w.Put((byte)Math.Clamp(pillar.Height, 0, 255));
            w.Put(pillar.Up);
        }

        // Each head matrix goes as its first three columns; the last column is rebuilt as 0, 0, 0,
        // 1 on reading.
        var heads = Math.Min(_headTurns.Length, MostHeads);
        w.Put((byte)heads);
        for (var i = 0; i < heads; i++)
        {
            var m = _headTurns[i];
            w.Put(m.M11);
            w.Put(m.M12);
            w.Put(m.M13);
            w.Put(m.M21);
            w.Put(m.M22);
            w.Put(m.M23);
            w.Put(m.M31);
            w.Put(m.M32);
            w.Put(m.M33);
            w.Put(m.M41);
            w.Put(m.M42);
            w.Put(m.M43);
        }

        // Broken weak points as a bitmask; points past the 32nd are not sent.
        var broken = 0u;
        for (var i = 0; i < WeakPoints.Count && i < 32; i++)
        {
            if (WeakPoints[i].Broken)
            {
                broken |= 1u << i;
            }
        }

        w.Put((byte)Math.Min(WeakPoints.Count, MostWeakPoints));
        w.Put(broken);

        // Only live hazards are sent, up to the smaller of the rung's cap and the hard cap.
        var rings = Rings.Where(r => !r.Done).Take(Math.Min(caps.Rings, MostRings)).ToList();
        w.Put((byte)rings.Count);
        foreach (var ring in rings)
        {
            NetVectors.PutVector(w, ring.Centre);
            w.Put(ring.Radius);
            w.Put(ring.Speed);
            w.Put(ring.Max);
            w.Put(ring.Shove);
            w.Put(ring.Age);
        }

        var marks = Marks.Where(m => !m.Landed).Take(Math.Min(caps.Marks, MostMarks)).ToList();
        w.Put((byte)marks.Count);
        foreach (var mark in marks)
        {
            NetVectors.PutVector(w, mark.At);
            w.Put(mark.Radius);
            w.Put(mark.Left);
            w.Put(mark.Total);
        }

        var cracks = Cracks.Where(c => !c.Done).Take(Math.Min(caps.Cracks, MostCracks)).ToList();
        w.Put((byte)cracks.Count);
        foreach (var crack in cracks)
        {
            NetVectors.PutVector(w, crack.From);
            w.Put(crack.Dir.X);
            w.Put(crack.Dir.Z);
            w.Put(crack.Length);
            w.Put(crack.Show);
            w.Put(crack.Front);
            w.Put(crack.Speed);
        }

        var chunks = Chunks.Where(c => !c.Gone).Take(Math.Min(caps.Chunks, MostChunks)).ToList();
        w.Put((byte)chunks.Count);
        foreach (var chunk in chunks)
        {
            // Chunk ids are cut to 16 bits; the reader keeps shapes by this id.
            w.Put((ushort)(chunk.Id & 0xFFFF));
            w.Put((byte)chunk.Kind);
            NetVectors.PutVector(w, chunk.Position);
            NetVectors.PutVector(w, chunk.Velocity);
            w.Put(chunk.Radius);
            w.Put((byte)chunk.Block);
            w.Put(chunk.Spin);
            w.Put((byte)Math.Clamp(chunk.Face, 0, 255));
            w.Put(chunk.Orbit);
        }

        var beams = Beams.Where(b => b.Alpha > 0 || b.Burning).Take(Math.Min(caps.Beams, MostBeams)).ToList();
        w.Put((byte)beams.Count);
        foreach (var beam in beams)
        {
            w.Put((byte)beam.Kind);
            w.Put((byte)Math.Clamp(beam.Face, 0, 255));
            NetVectors.PutVector(w, beam.From);
            NetVectors.PutVector(w, beam.To);
            w.Put(beam.Radius);
            w.Put(beam.Alpha);
            w.Put(beam.Burning);
            NetVectors.PutVector(w, beam.BarA);
            NetVectors.PutVector(w, beam.BarB);
        }

        // Events are sent from the start of the list, so later events are the ones dropped.
        var told = Math.Min(events.Count, Math.Min(caps.Events, MostEvents));
        w.Put((byte)told);
        for (var i = 0; i < told; i++)
        {
            w.Put((byte)events[i].Kind);
            NetVectors.PutVector(w, events[i].At);
            w.Put(events[i].Strength);
            w.Put((short)Math.Clamp(events[i].Index, short.MinValue, short.MaxValue));
        }
    }

    /// <summary>
    /// Rejects NaN and infinities in any value read from a packet.
    /// </summary>
    private static bool Fine(float value) => float.IsFinite(value);

    private static bool Fine(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Parses a packet from WriteState into a fresh IsleState. A wrong version, an undefined enum
    /// value, a non-finite number, a list longer than its cap or any of the caught read exceptions
    /// makes it return null.
    /// </summary>
    public static IsleState ReadState(NetDataReader r)
    {
        try
        {
            if (r.GetByte() != MirrorVersion)
            {
                return null;
            }

            var state = new IsleState
            {
                Stage = (FightStage)r.GetByte(), Move = (IsleMove)r.GetByte(), Wave = r.GetByte()
            };
            if (!Enum.IsDefined(state.Stage) || !Enum.IsDefined(state.Move))
            {
                return null;
            }

            var flags = r.GetByte();
            state.Shattered = (flags & 1) != 0;
            state.PillarsSinking = (flags & 2) != 0;
            // The orb state is taken from bits 2 and 3 and must be a defined value.
            state.Orb = (OrbState)((flags >> 2) & 3);
            state.HasBar = (flags & 16) != 0;
            if (!Enum.IsDefined(state.Orb))
            {
                return null;
            }

            state.StageClock = r.GetFloat();
            state.Clock = r.GetFloat();
            state.IsleClock = r.GetFloat();
            state.IsleHealth = r.GetFloat();
            state.Flare = r.GetFloat();
            state.Pose = new BossPose
            {
                Position = NetVectors.GetVector(r), Facing = r.GetFloat(), Pitch = r.GetFloat(), Roll = r.GetFloat()
            };
            state.Drift = NetVectors.GetVector(r);
            state.SwayClock = r.GetFloat();
            state.OrbAt = NetVectors.GetVector(r);
            state.BarAt = r.GetFloat();
            state.BarSpeed = r.GetFloat();
            if (!Fine(state.StageClock) || !Fine(state.Clock) || !Fine(state.IsleClock) || !Fine(state.IsleHealth) ||
                !Fine(state.Flare) || !Fine(state.Pose.Position) || !Fine(state.Pose.Facing) ||
                !Fine(state.Pose.Pitch) || !Fine(state.Pose.Roll) || !Fine(state.Drift) || !Fine(state.SwayClock) ||
                !Fine(state.OrbAt) || !Fine(state.BarAt) || !Fine(state.BarSpeed))
            {
                return null;
            }

            if (!ReadPillars(r, state.Pillars))
            {
                return null;
            }

            int heads = r.GetByte();
            if (heads > MostHeads)
            {
                return null;
            }

            // Each matrix is rebuilt with its last column fixed at 0, 0, 0, 1.
            state.Heads = new Matrix4x4[heads];
            for (var i = 0; i < heads; i++)
            {
                var m = new Matrix4x4(
                    r.GetFloat(), r.GetFloat(), r.GetFloat(), 0f,
                    r.GetFloat(), r.GetFloat(), r.GetFloat(), 0f,
                    r.GetFloat(), r.GetFloat(), r.GetFloat(), 0f,
                    r.GetFloat(), r.GetFloat(), r.GetFloat(), 1f);
                // A single NaN or infinity in any element makes the sum non-finite, so one test
                // covers all twelve.
                if (!float.IsFinite(m.M11 + m.M12 + m.M13 + m.M21 + m.M22 + m.M23 + m.M31 + m.M32 + m.M33 +
                                    m.M41 + m.M42 + m.M43))
                {
                    return null;
                }

                state.Heads[i] = m;
            }

            // The broken mask is read as sent; ApplyState uses it to mark weak points.
            state.WeakCount = r.GetByte();
            state.BrokenMask = r.GetUInt();
            if (state.WeakCount > MostWeakPoints)
            {
                return null;
            }

            int rings = r.GetByte();
            if (rings > MostRings)
            {
                return null;
            }

            for (var i = 0; i < rings; i++)
            {
                var ring = new Ring
                {
                    Centre = NetVectors.GetVector(r), Radius = r.GetFloat(), Speed = r.GetFloat(),
                    Max = r.GetFloat(), Shove = r.GetBool(), Age = r.GetFloat()
                };
                if (!Fine(ring.Centre) || !Fine(ring.Radius) || !Fine(ring.Speed) || !Fine(ring.Max) || !Fine(ring.Age))
                {
                    return null;
                }

                state.Rings.Add(ring);
            }

            int marks = r.GetByte();
            if (marks > MostMarks)
            {
                return null;
            }

            for (var i = 0; i < marks; i++)
            {
                var mark = new Mark
                {
                    At = NetVectors.GetVector(r), Radius = r.GetFloat(), Left = r.GetFloat(), Total = r.GetFloat()
                };
                if (!Fine(mark.At) || !Fine(mark.Radius) || !Fine(mark.Left) || !Fine(mark.Total))
                {
                    return null;
                }

                state.Marks.Add(mark);
            }

            int cracks = r.GetByte();
            if (cracks > MostCracks)
            {
                return null;
            }

            for (var i = 0; i < cracks; i++)
            {
                var from = NetVectors.GetVector(r);
                var dirX = r.GetFloat();
                var dirZ = r.GetFloat();
                var crack = new Crack
                {
                    From = from, Dir = new Vector3(dirX, 0, dirZ), Length = r.GetFloat(), Show = r.GetFloat(),
                    Front = r.GetFloat(), Speed = r.GetFloat()
                };
                if (!Fine(crack.From) || !Fine(dirX) || !Fine(dirZ) || !Fine(crack.Length) || !Fine(crack.Show) ||
                    !Fine(crack.Front) || !Fine(crack.Speed))
                {
                    return null;
                }

                state.Cracks.Add(crack);
            }

            int chunks = r.GetByte();
            if (chunks > MostChunks)
            {
                return null;
            }

            for (var i = 0; i < chunks; i++)
            {
                var chunk = new Chunk
                {
                    Id = r.GetUShort(), Kind = (ChunkKind)r.GetByte(), Position = NetVectors.GetVector(r),
                    Velocity = NetVectors.GetVector(r), Radius = r.GetFloat(), Block = (BlockType)r.GetByte(),
                    Spin = r.GetFloat(), Face = r.GetByte(), Orbit = r.GetFloat()
                };
                if (!Enum.IsDefined(chunk.Kind) || !Fine(chunk.Position) || !Fine(chunk.Velocity) ||
                    !Fine(chunk.Radius) || !Fine(chunk.Spin) || !Fine(chunk.Orbit))
                {
                    return null;
                }

                // A chunk's radius is clamped to 0.01..4000, since the shape it is drawn with
                // scales with it.
                chunk.Radius = Math.Clamp(chunk.Radius, 0.01f, 4000f);
                state.Chunks.Add(chunk);
            }

            int beams = r.GetByte();
            if (beams > MostBeams)
            {
                return null;
            }

            for (var i = 0; i < beams; i++)
            {
                var beam = new Beam
                {
                    Kind = (BeamKind)r.GetByte(), Face = r.GetByte(), From = NetVectors.GetVector(r),
                    To = NetVectors.GetVector(r), Radius = r.GetFloat(), Alpha = r.GetFloat(), Burning = r.GetBool(),
                    BarA = NetVectors.GetVector(r), BarB = NetVectors.GetVector(r)
                };
                if (!Enum.IsDefined(beam.Kind) || !Fine(beam.From) || !Fine(beam.To) || !Fine(beam.Radius) ||
                    !Fine(beam.Alpha) || !Fine(beam.BarA) || !Fine(beam.BarB))
                {
                    return null;
                }

                state.Beams.Add(beam);
            }

            int events = r.GetByte();
            if (events > MostEvents)
            {
                return null;
            }

            for (var i = 0; i < events; i++)
            {
                var kind = (FightEventKind)r.GetByte();
                var at = NetVectors.GetVector(r);
                var strength = r.GetFloat();
                // The event index was clamped into a short when written.
                int index = r.GetShort();
                if (!Enum.IsDefined(kind) || !Fine(at) || !Fine(strength))
                {
                    return null;
                }

                state.Events.Add(new FightEvent(kind, at, strength, index));
            }

            return state;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or InvalidCastException
                                      or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the pillar list shared by ReadState and PeekPillars, refusing more than MostPillars or
    /// a non-finite height.
    /// </summary>
    private static bool ReadPillars(NetDataReader r, List<Pillar> into)
    {
        int count = r.GetByte();
        if (count > MostPillars)
        {
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            var pillar = new Pillar
            {
                X = r.GetInt(), Z = r.GetInt(), Size = r.GetByte(), Height = r.GetByte(), Up = r.GetFloat()
            };
            if (!Fine(pillar.Up))
            {
                return false;
            }

            into.Add(pillar);
        }

        return true;
    }

    public static bool PeekPillars(NetDataReader r, List<(int, int, int, int)> into)
        => PeekPillars(r, into, out _);

    /// <summary>
    /// Reads only the stage and the pillars from a packet, skipping the header fields in the order
    /// WriteState writes them: three bytes, five floats, a vector, three floats, a vector, a float,
    /// a vector and two floats. It yields corner, size and whole-cell height for each pillar.
    /// </summary>
    public static bool PeekPillars(NetDataReader r, List<(int, int, int, int)> into, out FightStage stage)
    {
        stage = FightStage.Sky;
        try
        {
            if (r.GetByte() != MirrorVersion)
            {
                return false;
            }

            var read = (FightStage)r.GetByte();
            if (!Enum.IsDefined(read))
            {
                return false;
            }

            stage = read;
            r.GetByte();
            r.GetByte();
            r.GetByte();
            for (var i = 0; i < 5; i++)
            {
                r.GetFloat();
            }

            NetVectors.GetVector(r);
            r.GetFloat();
            r.GetFloat();
            r.GetFloat();
            NetVectors.GetVector(r);
            r.GetFloat();
            NetVectors.GetVector(r);
            r.GetFloat();
            r.GetFloat();

            var pillars = new List<Pillar>();
            if (!ReadPillars(r, pillars))
            {
                return false;
            }

            foreach (var pillar in pillars)
            {
                into.Add((pillar.X, pillar.Z, pillar.Size, (int)MathF.Floor(pillar.Up)));
            }

            return true;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns this instance into a display copy that only follows packets; it starts on a live
    /// island with every weak point broken.
    /// </summary>
    public void BecomeMirror()
    {
        Mirrored = true;
        _untold = true;
        Enter(FightStage.Isle);
        Move = IsleMove.None;
        _headTurns = Enumerable.Repeat(Matrix4x4.Identity, Frame.WeakPoints.Count).ToArray();
        foreach (var weak in WeakPoints)
        {
            weak.Broken = true;
            weak.Health = 0;
        }

        // Blending from and to the same state shows no motion until the first packet.
        _blendFrom = _blendTo = Current();
    }

    /// <summary>
    /// A snapshot of the values that blend between packets, with its own copy of the head matrices.
    /// </summary>
    private Blend Current()
        => new() { Pose = Pose, Flare = Flare, Drift = Drift, OrbAt = OrbAt, Heads = _headTurns.ToArray() };

    /// <summary>
    /// Takes a parsed packet. Smooth values blend from what is shown now to the packet over about
    /// the time since the last packet; everything else is set outright.
    /// </summary>
    public void ApplyState(IsleState s)
    {
        // The first packet snaps the pose, glow, drift, orb and heads into place.
        if (_untold)
        {
            _untold = false;
            var first = s.Pose;
            // The packet carries no scale, so the mirror keeps its own.
            first.Scale = Pose.Scale;
            Pose = first;
            Flare = s.Flare;
            Drift = s.Drift;
            OrbAt = s.OrbAt;
            if (s.Heads.Length == _headTurns.Length)
            {
                _headTurns = s.Heads.ToArray();
            }
        }

        _blendFrom = Current();
        var pose = s.Pose;
        pose.Scale = Pose.Scale;
        _blendTo = new Blend
        {
            Pose = pose,
            Flare = s.Flare,
            Drift = s.Drift,
            OrbAt = s.OrbAt,
            Heads = s.Heads.Length == _headTurns.Length ? s.Heads : _headTurns.ToArray()
        };
        // The blend lasts as long as the gap since the last packet, clamped to 0.04..0.4; at 20
        // packets a second it takes 0.05 seconds.
        _blendSpan = Math.Clamp(_sinceTold, 0.04f, 0.4f);
        _blendAlpha = 0;
        _sinceTold = 0;

        Stage = s.Stage;
        Move = s.Move;
        Wave = s.Wave;
        Shattered = s.Shattered;
        PillarsSinking = s.PillarsSinking;
        Orb = s.Orb;
        BarAt = s.HasBar ? s.BarAt : (float?)null;
        _barSpeed = s.BarSpeed;
        StageClock = s.StageClock;
        Clock = s.Clock;
        _isleClock = s.IsleClock;
        _isleHealth = s.IsleHealth;
        SwayClock = s.SwayClock;
        for (var i = 0; i < WeakPoints.Count; i++)
        {
            // Weak points from the 33rd on cannot be in the mask and count as broken.
            WeakPoints[i].Broken = i >= 32 || (s.BrokenMask & (1u << i)) != 0;
        }

        Pillars.Clear();
        foreach (var p in s.Pillars)
        {
            // Pillars are copied into new objects rather than shared with the parsed state.
            Pillars.Add(new Pillar { X = p.X, Z = p.Z, Size = p.Size, Height = p.Height, Up = p.Up });
        }

        Rings.Clear();
        Rings.AddRange(s.Rings);
        Marks.Clear();
        Marks.AddRange(s.Marks);
        Cracks.Clear();
        Cracks.AddRange(s.Cracks);

        // Chunks keep their shape from one packet to the next by their id.
        var told = new HashSet<int>();
        Chunks.Clear();
        foreach (var chunk in s.Chunks)
        {
            told.Add(chunk.Id);
            if (!_shown.TryGetValue(chunk.Id, out var shown))
            {
                // A chunk seen for the first time gets a local tumble axis and lump shape; these
                // are not sent, so clients may draw it differently, but each keeps one look.
                var axis = new Vector3((float)_random.NextDouble() - 0.5f, (float)_random.NextDouble() - 0.5f,
                    (float)_random.NextDouble() - 0.5f);
                shown = new Chunk
                {
                    Id = chunk.Id,
                    Axis = axis.LengthSquared() > 1e-4f ? Vector3.Normalize(axis) : Vector3.UnitY,
                    Lumps = LumpShape(chunk.Radius)
                };
                _shown[chunk.Id] = shown;
            }

            shown.Kind = chunk.Kind;
            shown.Position = chunk.Position;
            shown.Velocity = chunk.Velocity;
            shown.Radius = chunk.Radius;
            shown.Block = chunk.Block;
            shown.Spin = chunk.Spin;
            shown.Face = chunk.Face;
            shown.Orbit = chunk.Orbit;
            shown.Gone = false;
            Chunks.Add(shown);
        }

        // Shapes of chunks missing from this packet are dropped.
        foreach (var id in _shown.Keys.Where(id => !told.Contains(id)).ToList())
        {
            _shown.Remove(id);
        }

        Beams.Clear();
        Beams.AddRange(s.Beams);
        // Packet events join the event list for the caller to read and clear as on the host.
        foreach (var e in s.Events)
        {
            _events.Add(e);
        }
    }

    /// <summary>
    /// Advances the display between packets: clocks run on, blended values approach the last
    /// packet, and hazards, the bar and chunks move on by their own speeds so they do not stop
    /// between packets.
    /// </summary>
    public void MirrorTick(float dt)
    {
        if (!Mirrored || dt <= 0)
        {
            return;
        }

        _sinceTold += dt;
        Clock += dt;
        StageClock += dt;
        _isleClock += dt;
        SwayClock += dt * (1f + (0.8f * MathF.Min(1.5f, Drift.Length())));

        // Blend progress reaches 1 after _blendSpan seconds and then holds.
        _blendAlpha = MathF.Min(1f, _blendAlpha + (dt / _blendSpan));
        var t = _blendAlpha;
        Pose.Position = Vector3.Lerp(_blendFrom.Pose.Position, _blendTo.Pose.Position, t);
        // Facing blends along the shorter way round.
        Pose.Facing = _blendFrom.Pose.Facing + (WorldBossMath.Wrap(_blendTo.Pose.Facing - _blendFrom.Pose.Facing) * t);
        Pose.Pitch = _blendFrom.Pose.Pitch + ((_blendTo.Pose.Pitch - _blendFrom.Pose.Pitch) * t);
        Pose.Roll = _blendFrom.Pose.Roll + ((_blendTo.Pose.Roll - _blendFrom.Pose.Roll) * t);
        Flare = _blendFrom.Flare + ((_blendTo.Flare - _blendFrom.Flare) * t);
        Drift = Vector3.Lerp(_blendFrom.Drift, _blendTo.Drift, t);
        OrbAt = Vector3.Lerp(_blendFrom.OrbAt, _blendTo.OrbAt, t);
        for (var i = 0; i < _headTurns.Length && i < _blendFrom.Heads.Length && i < _blendTo.Heads.Length; i++)
        {
            _headTurns[i] = Matrix4x4.Lerp(_blendFrom.Heads[i], _blendTo.Heads[i], t);
        }

        foreach (var ring in Rings)
        {
            if (ring.Done)
            {
                continue;
            }

            ring.Age += dt;
            ring.Radius += ring.Speed * dt;
            if (ring.Radius > ring.Max)
            {
                ring.Done = true;
            }
        }

        foreach (var mark in Marks)
        {
            if (mark.Landed)
            {
                continue;
            }

            mark.Age += dt;
            mark.Left -= dt;
            // On the mirror a mark just lands; no stone is spawned, since falling stones arrive as
            // chunks in packets.
            if (mark.Left <= 0)
            {
                mark.Landed = true;
            }
        }

        foreach (var crack in Cracks)
        {
            if (crack.Done)
            {
                continue;
            }

            crack.Age += dt;
            if (crack.Show < 1f)
            {
                crack.Show = MathF.Min(1f, crack.Show + (dt / 0.7f));
            }
            else
            {
                crack.Front += crack.Speed * dt;
                if (crack.Front >= crack.Length)
                {
                    crack.Done = true;
                }
            }
        }

        // The bar slides on at the speed the host sent.
        if (BarAt is { } bar && _barSpeed > 0)
        {
            BarAt = bar - (_barSpeed * dt);
        }

        foreach (var chunk in Chunks)
        {
            chunk.Age += dt;
            chunk.Spin += dt * (chunk.Kind == ChunkKind.Bolt ? 9f : 3.2f);
            if (chunk.Kind == ChunkKind.Held)
            {
                chunk.Orbit += dt * ShatterAt;
                if (Frame.WeakPoints.Count > 0)
                {
                    var around = B(5f) + chunk.Radius;
                    var offset = new Vector3(
                        MathF.Cos(chunk.Orbit) * around,
                        MathF.Sin(chunk.Orbit * 1.7f) * B(1.5f),
                        MathF.Sin(chunk.Orbit) * around);
                    // Held chunks are set right on their orbit round the mouth, without the host's
                    // easing.
                    chunk.Position = Mouth(Math.Clamp(chunk.Face, 0, Frame.WeakPoints.Count - 1)) + offset;
                }
            }
            else
            {
                if (chunk.Kind == ChunkKind.Hound)
                {
                    // Hounds fall under the same gravity as on the host.
                    chunk.Velocity.Y -= V(30f) * dt;
                }

                chunk.Position += chunk.Velocity * dt;
            }
        }

        foreach (var beam in Beams)
        {
            // Bar beams follow the extrapolated bar, re-aimed from their head's mouth.
            if (beam.Kind == BeamKind.Bar && BarAt is { } at)
            {
                beam.From = Mouth(Math.Clamp(beam.Face, 0, Math.Max(0, Frame.WeakPoints.Count - 1)));
                SetBar(beam, at);
            }
        }
    }

    // -------------------------------------------------------------- the sky

    public bool Leashed => Stage == FightStage.Sky && _move == SkyMove.Tractor;

    /// <summary>
    /// Name of the current sky move.
    /// </summary>
    public string SkyMoveName => _move.ToString();

    /// <summary>
    /// Sets up the sky stage: full hull, cold guns, every weak point given half the card's health
    /// in equal shares and the island pool the other half. A card of 2000 with four weak points
    /// gives 500 to the island and 250 to each point; with no weak points the pool holds it all.
    /// </summary>
    private void BeginSky()
    {
        Enter(FightStage.Sky);
        Hull = HullMax;
        Heat = 0;
        Overheated = false;
        Spin = 0;
        _fireIn = 0;
        WeakPoints.Clear();
        var count = Frame.WeakPoints.Count;
        var each = count == 0 ? 0f : MaxHealth * 0.5f / count;
        foreach (var local in Frame.WeakPoints)
        {
            WeakPoints.Add(new WeakPoint { Local = local, Health = each, MaxHealth = each });
        }

        _isleHealth = count == 0 ? MaxHealth : MaxHealth * 0.5f;
        Chunks.Clear();
        Beams.Clear();
        Rounds.Clear();
        Flyers.Clear();
        _move = SkyMove.None;
        _moveGap = 3.5f;
        _lastMove.Clear();
        _beam = null;
        _roarFor = 0;
        _howlFor = 0;
        _howlRest = 0;
        Flare = 0.75f;

        // The boss starts at its rest spot, held on the floor plane; SkyStation adds the height.
        var at = RestHeart;
        at.Y = Arena.Floor;
        _skyAt = at;
        _skyVelocity = Vector3.Zero;
        // The side it slides to along the loop's edge starts random.
        _skyWay = _random.NextDouble() < 0.5 ? 1 : -1;
        Pose.Pitch = 0;
        Pose.Roll = 0;
        Pose.Facing = Arena.PlaneFacing + MathF.PI;
        Pose.Position = WorldBossFrame.FootFor(Frame.Middle, SkyStation(), in Pose);
        // Until the plane reports in, it is assumed to be at its start, heading along the arena at
        // 28 metres a second.
        _lastPlane = PlaneStart;
        _lastPlaneVelocity = Arena.Toward * V(28f);
    }

    public void RestartSky() => BeginSky();

    /// <summary>
    /// One sky tick: record the plane, back away, face and pitch toward it, fire the guns, howl,
    /// then run or pick a move.
    /// </summary>
    private void TickSky(float dt, in SkyFrame sky)
    {
        if (sky.Alive)
        {
            _lastPlane = sky.Plane;
            _lastPlaneVelocity = sky.Velocity;
        }

        _roarFor = MathF.Max(0, _roarFor - dt);
        BackAway(dt, in sky);

        var plane = _lastPlane;
        var middle = Pose.World(Frame.Middle);
        var heading = WorldBossMath.Heading(middle, plane);
        var flat = MathF.Max(1f, WorldBossMath.Flat(middle, plane));
        // Pitches toward the plane by at most 0.3 radians, plus 0.18 while roaring; horizontal
        // distance is floored at 1 so the angle stays defined.
        var pitch = Math.Clamp(MathF.Atan2(plane.Y - middle.Y, flat), -0.3f, 0.3f) + (_roarFor > 0 ? 0.18f : 0f);
        // The sky boss turns toward the plane at 0.7 radians per second.
        Pose.Facing = WorldBossMath.TurnToward(Pose.Facing, heading, dt * 0.7f);
        Pose.Pitch += (pitch - Pose.Pitch) * MathF.Min(1f, dt * 1.2f);
        Pose.Roll = 0.05f * MathF.Sin(Clock * 0.5f);
        Pose.Position = WorldBossFrame.FootFor(Frame.Middle, SkyStation(), in Pose);

        var flare = _roarFor > 0 || _move is SkyMove.Sweep or SkyMove.Tractor
            ? 1f
            : 0.72f + (0.08f * MathF.Sin(Clock * 3f));
        Flare += (flare - Flare) * MathF.Min(1f, dt * 5f);

        // The plane's guns only run in the live sky stage with the plane alive; otherwise the
        // barrels spin down.
        if (Stage == FightStage.Sky && sky.Alive)
        {
            Guns(dt, in sky);
        }
        else
        {
            Spin = MathF.Max(0, Spin - (dt / 0.6f));
        }

        if (Stage == FightStage.Sky)
        {
            Howl(dt, in sky);
        }

        // Once the plane is lost the boss ends any move every tick and lets its beams fade, then
        // stops.
        if (Stage == FightStage.SkyLost)
        {
            EndMove();
            foreach (var beam in Beams)
            {
                beam.Alpha = MathF.Max(0, beam.Alpha - (dt * 2f));
            }

            return;
        }

        _moveClock += dt;
        if (_move == SkyMove.None)
        {
            // A plane past the leash is tractored at once, before any other move is considered.
            if (sky.Alive && Vector3.Distance(sky.Plane, Heart) > V(Card.LeashMetres))
            {
                Begin(SkyMove.Tractor);
            }
            else
            {
                _moveGap -= dt;
                if (_moveGap <= 0)
                {
                    PickSkyMove();
                }
            }
        }

        switch (_move)
        {
            case SkyMove.Volley:
                Volley(in sky);
                break;
            case SkyMove.Sweep:
                Sweep(dt, in sky);
                break;
            case SkyMove.Swarm:
                Swarm();
                break;
            case SkyMove.Tractor:
                Tractor(in sky);
                break;
        }

        // Beams the current move no longer owns fade at 2.5 per second.
        foreach (var beam in Beams)
        {
            if (!beam.Burning && beam != _beam)
            {
                beam.Alpha = MathF.Max(0, beam.Alpha - (dt * 2.5f));
            }
        }
    }

    /// <summary>
    /// Share of weak points broken, from 0 to 1; the boss speeds up and aims better as it rises.
    /// </summary>
    private float Anger => WeakPoints.Count != 0 ? (float)WeakPoints.Count(w => w.Broken) / WeakPoints.Count : 0f;

    /// <summary>
    /// Picks the next sky move. Cooldowns shrink with anger to 65 percent: with every point broken
    /// a volley may come every 2.34 seconds. Of the moves off cooldown the one used longest ago
    /// wins; with none ready it tries again in 0.4 seconds.
    /// </summary>
    private void PickSkyMove()
    {
        var haste = 1f - (0.35f * Anger);
        var alive = Flyers.Count(f => !f.Dead);
        var choices = new List<SkyMove>();
        if (Since(SkyMove.Volley) > 3.6f * haste)
        {
            choices.Add(SkyMove.Volley);
        }

        if (Since(SkyMove.Sweep) > 10f * haste)
        {
            choices.Add(SkyMove.Sweep);
        }

        // Swarms need a minion design and room under the card's flyer limit.
        if (Minion != null && Card.MinionsAtOnce > alive && Since(SkyMove.Swarm) > 13f * haste)
        {
            choices.Add(SkyMove.Swarm);
        }

        if (choices.Count == 0)
        {
            _moveGap = 0.4f;
            return;
        }

        Begin(choices.OrderBy(m => _lastMove.GetValueOrDefault(m, -999f)).First());
    }

    /// <summary>
    /// Seconds since a move last began; a move never used reads as about 999 seconds plus the
    /// clock.
    /// </summary>
    private float Since(SkyMove move) => Clock - _lastMove.GetValueOrDefault(move, -999f);

    /// <summary>
    /// Starts a sky move from a random unbroken head and sets up its opening.
    /// </summary>
    private void Begin(SkyMove move)
    {
        _move = move;
        _moveClock = 0;
        _lastMove[move] = Clock;
        _thrown = 0;
        _moveFace = PickFace();
        switch (move)
        {
            case SkyMove.Volley:
            {
                // Three stones plus two per broken weak point, at most eight, spaced evenly round
                // the mouth and carrying the card's debris damage.
                var count = Math.Min(8, 3 + (2 * WeakPoints.Count(w => w.Broken)));
                for (var i = 0; i < count; i++)
                {
                    var held = NewChunk(ChunkKind.Held, Mouth(_moveFace),
                        B(1.2f + ((float)_random.NextDouble() * 0.5f)), Card.DebrisDamage);
                    held.Face = _moveFace;
                    held.Orbit = i * MathF.Tau / count;
                }

                Raise(FightEventKind.Gather, Mouth(_moveFace));
                break;
            }
            case SkyMove.Sweep:
            {
                var mouth = Mouth(_moveFace);
                var heading = WorldBossMath.Heading(mouth, _lastPlane);
                // The sweep covers 1.5 radians centred on the plane's bearing, going left or right
                // at random, pitched at the plane.
                var way = _random.NextDouble() < 0.5 ? 1f : -1f;
                _sweepFrom = heading - (way * 0.75f);
                _sweepTo = heading + (way * 0.75f);
                _sweepPitch = MathF.Atan2(_lastPlane.Y - mouth.Y, MathF.Max(1f, WorldBossMath.Flat(mouth, _lastPlane)));
                _beam = new Beam
                {
                    Kind = BeamKind.Sweep, Face = _moveFace, From = mouth, Radius = B(0.4f), Alpha = 0.45f
                };
                _beam.To = mouth + (Along(_sweepFrom, _sweepPitch) * B(330f));
                Beams.Add(_beam);
                Raise(FightEventKind.BeamCharge, mouth);
                break;
            }
            case SkyMove.Swarm:
                Raise(FightEventKind.Roar, Heart, 0.8f);
                _roarFor = 0.9f;
                break;
            case SkyMove.Tractor:
            {
                // The tractor always fires from the crown, or head 0 without one.
                var face = Math.Max(0, Frame.Crown);
                _beam = new Beam
                {
                    Kind = BeamKind.Tractor, Face = face, From = Mouth(face), To = _lastPlane, Radius = B(1.6f),
                    Alpha = 1, Burning = true
                };
                Beams.Add(_beam);
                Raise(FightEventKind.Tractor, _lastPlane);
                break;
            }
        }
    }

    /// <summary>
    /// Ends a sky move: the beam stops and any stones still held drop harmlessly, falling for 3
    /// seconds before removal. The gap before the next move is either given or 1.1 to 2 seconds,
    /// shortened by up to 30 percent with anger.
    /// </summary>
    private void EndMove(float gap = -1f)
    {
        if (_beam != null)
        {
            _beam.Burning = false;
            _beam = null;
        }

        foreach (var chunk in Chunks)
        {
            if (chunk.Kind == ChunkKind.Held)
            {
                chunk.Kind = ChunkKind.Thrown;
                chunk.Velocity = new Vector3(0, -V(8f), 0);
                chunk.Damage = 0;
                chunk.Life = chunk.Age + 3f;
            }
        }

        _move = SkyMove.None;
        _moveGap = gap >= 0
            ? gap
            : (1.1f + ((float)_random.NextDouble() * 0.9f)) * (1f - (0.3f * Anger));
    }

    /// <summary>
    /// A random unbroken head; when all are broken any head, and with none listed the crown or 0.
    /// </summary>
    private int PickFace()
    {
        var faces = Frame.Faces.Where(f => f < WeakPoints.Count && !WeakPoints[f].Broken).ToList();
        if (faces.Count == 0)
        {
            faces = Frame.Faces.ToList();
        }

        if (faces.Count == 0)
        {
            return Math.Max(0, Frame.Crown);
        }

        return faces[_random.Next(faces.Count)];
    }

    /// <summary>
    /// Unit vector from a heading in the ground plane, measured from +X toward +Z, and a pitch
    /// above it.
    /// </summary>
    private static Vector3 Along(float heading, float pitch)
        => new(MathF.Cos(heading) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Sin(heading) * MathF.Cos(pitch));

    /// <summary>
    /// Throws the held stones one by one after a 1.1 second gather, 0.14 seconds apart, ending once
    /// none are left.
    /// </summary>
    private void Volley(in SkyFrame sky)
    {
        if (_moveClock < 1.1f)
        {
            return;
        }

        var held = Chunks.Where(c => c.Kind == ChunkKind.Held && !c.Gone).ToList();
        if (held.Count == 0)
        {
            EndMove();
            return;
        }

        if (_moveClock - 1.1f < _thrown * 0.14f)
        {
            return;
        }

        var chunk = held[0];
        var speed = B(52f);
        // Leads the plane by the time a stone would take to reach where it is now, at 52 tuned
        // metres a second.
        var time = Vector3.Distance(chunk.Position, _lastPlane) / speed;
        var lead = _lastPlane + (_lastPlaneVelocity * time);
        // The throw lands anywhere in a cube around the lead point up to 4.5 tuned metres out,
        // shrinking to 60 percent of that at full anger.
        var miss = B(4.5f) * (1f - (0.4f * Anger));
        var aim = lead + new Vector3(
            ((float)_random.NextDouble() - 0.5f) * 2f * miss,
            ((float)_random.NextDouble() - 0.5f) * 2f * miss,
            ((float)_random.NextDouble() - 0.5f) * 2f * miss) - chunk.Position;
        chunk.Kind = ChunkKind.Thrown;
        // With a zero aim the stone goes straight ahead of the boss.
        chunk.Velocity = (aim.LengthSquared() > 1e-4f ? Vector3.Normalize(aim) : Pose.Ahead) * speed;
        chunk.Life = chunk.Age + 6f;
        _thrown++;
        Raise(FightEventKind.Throw, chunk.Position);
    }

    /// <summary>
    /// Charges for 1.3 seconds, then burns for 2.4 seconds sweeping its arc, hurting the plane
    /// while it is inside the beam.
    /// </summary>
    private void Sweep(float dt, in SkyFrame sky)
    {
        if (_beam == null)
        {
            EndMove();
            return;
        }

        var mouth = Mouth(_moveFace);
        _beam.From = mouth;
        if (_moveClock < 1.3f)
        {
            _beam.Alpha = 0.25f + (0.25f * MathF.Abs(MathF.Sin(_moveClock * 22f)));
            _beam.To = mouth + (Along(_sweepFrom, _sweepPitch) * B(330f));
            return;
        }

        if (!_beam.Burning)
        {
            _beam.Burning = true;
            _beam.Radius = B(3f);
            _beam.Alpha = 1;
            Raise(FightEventKind.BeamFire, mouth);
        }

        // Sweep progress from 0 to 1 over the 2.4 second burn.
        var t = (_moveClock - 1.3f) / 2.4f;
        if (t >= 1f)
        {
            Raise(FightEventKind.BeamEnd, mouth);
            EndMove();
            return;
        }

        if (sky.Alive)
        {
            var toward = MathF.Atan2(sky.Plane.Y - mouth.Y, MathF.Max(1f, WorldBossMath.Flat(mouth, sky.Plane)));
            // The beam's pitch creeps toward the plane at 0.35 times dt per tick, so climbing or
            // diving can outrun it.
            _sweepPitch += (toward - _sweepPitch) * MathF.Min(1f, dt * 0.35f);
        }

        var heading = _sweepFrom + ((_sweepTo - _sweepFrom) * WorldBossMath.Smooth(t));
        _beam.To = mouth + (Along(heading, _sweepPitch) * B(330f));
        // Damage is per second, taken while the plane's centre is within the beam's radius plus
        // the plane's of the beam's line.
        if (sky.Alive &&
            WorldBossMath.DistanceToSegment(sky.Plane, _beam.From, _beam.To) < _beam.Radius + PlaneRadius)
        {
            HullToBeams += MathF.Min(Hull, Card.BeamDamage * dt);
            HurtPlane(Card.BeamDamage * dt, sky.Plane);
        }
    }

    /// <summary>
    /// After 0.8 seconds releases up to three flyers, limited by the card's flyer cap, from the
    /// heads in turn, then ends at once.
    /// </summary>
    private void Swarm()
    {
        if (_moveClock < 0.8f)
        {
            return;
        }

        var alive = Flyers.Count(f => !f.Dead);
        var count = Math.Min(3, Card.MinionsAtOnce - alive);
        for (var i = 0; i < count; i++)
        {
            var face = Frame.Faces.Count > 0 ? Frame.Faces[i % Frame.Faces.Count] : Math.Max(0, Frame.Crown);
            var from = Frame.WeakPoints.Count > 0 ? Mouth(face) : Heart;
            var velocity = (Pose.Ahead * B(18f)) + new Vector3(
                ((float)_random.NextDouble() - 0.5f) * B(16f), B(4f),
                ((float)_random.NextDouble() - 0.5f) * B(16f));
            SpawnFlyer(from, velocity);
        }

        EndMove();
    }

    internal Flyer SpawnFlyerForCheck(Vector3 at, Vector3 velocity) => SpawnFlyer(at, velocity);

    /// <summary>
    /// A new flyer's health is the minion's, 40 without a minion, and never under 10; its first
    /// bolt is ready 1.5 to 3 seconds in.
    /// </summary>
    private Flyer SpawnFlyer(Vector3 at, Vector3 velocity)
    {
        var health = MathF.Max(10f, Minion?.HealthPoints ?? 40f);
        var flyer = new Flyer
        {
            Position = at,
            Velocity = velocity,
            Health = health,
            MaxHealth = health,
            BoltIn = 1.5f + ((float)_random.NextDouble() * 1.5f),
            Phase = (float)_random.NextDouble() * MathF.PI * 2,
            State = FlyerState.Out,
            Side = _random.NextDouble() < 0.5 ? 1 : -1
        };
        Flyers.Add(flyer);
        Raise(FightEventKind.FlyerOut, at);
        return flyer;
    }

    /// <summary>
    /// Holds the beam on the plane and drags it toward the heart. It lets go when the plane is
    /// lost, comes within 55 percent of the leash, or after 8 seconds, with a 1.2 second gap after.
    /// </summary>
    private void Tractor(in SkyFrame sky)
    {
        if (_beam == null || !sky.Alive)
        {
            Raise(FightEventKind.TractorEnd, _lastPlane);
            EndMove(1.2f);
            return;
        }

        _beam.From = Mouth(_beam.Face);
        _beam.To = sky.Plane;
        var heart = Heart;
        var toward = heart - sky.Plane;
        if (toward.Length() < V(Card.LeashMetres) * 0.55f || _moveClock > 8f)
        {
            Raise(FightEventKind.TractorEnd, sky.Plane);
            EndMove(1.2f);
            return;
        }

        Drag = Vector3.Normalize(toward) * B(26f);
        DragHeading = WorldBossMath.Heading(sky.Plane, heart);
    }

    public Vector3 SkyVelocity => _skyVelocity;

    /// <summary>
    ///     The boss gives ground before a plane that closes on it, kept within its loop.
    /// </summary>
    private void BackAway(float dt, in SkyFrame sky)
    {
        // Everything here works on the ground plane around the centre of the loop.
        var middle = SkyLoopMiddle;
        var outward = _skyAt - middle;
        outward.Y = 0;
        var distance = outward.Length();
        var radial = distance > 0.001f ? outward / distance : Arena.Toward;
        var tangent = new Vector3(-radial.Z, 0, radial.X);
        var loop = B(SkyLoopMetres + SkyLoopStrayMetres);
        var wanted = Vector3.Zero;
        if (Stage == FightStage.Sky && sky.Alive && _move != SkyMove.Tractor)
        {
            var away = _skyAt - sky.Plane;
            away.Y = 0;
            var gap = away.Length();
            var near = B(BackNearMetres);
            var far = B(BackFarMetres);
            // Full backing speed with the plane within BackNearMetres, none past BackFarMetres,
            // smoothed between; at 130 tuned metres, halfway, it backs at half speed.
            var speed = BackSpeed * (1f - WorldBossMath.Smooth(Math.Clamp((gap - near) / (far - near), 0f, 1f)));
            var flee = gap > 0.001f ? away / gap : Arena.Toward;
            wanted = flee * speed;
            // How close to the loop's edge the boss is, from 0 at 24 tuned metres inside the edge
            // to 1 at the edge.
            var edge = WorldBossMath.Smooth(Math.Clamp((distance - (loop - B(24f))) / B(24f), 0f, 1f));
            var outwards = Vector3.Dot(wanted, radial);
            if (outwards > 0)
            {
                // Near the edge the outward part of the retreat is taken off in step with the edge
                // value, so the boss does not press against the boundary.
                wanted -= radial * outwards * edge;
            }

            // The slide direction follows the side the plane approaches from, but only when that
            // side is clear.
            var sideways = Vector3.Dot(flee, tangent);
            if (MathF.Abs(sideways) > 0.25f)
            {
                _skyWay = sideways > 0 ? 1 : -1;
            }

            // Pinned at the edge with little way left to back off, the boss slides round the loop
            // instead.
            if (edge > 0.5f && wanted.Length() < speed * 0.4f)
            {
                wanted = tangent * _skyWay * speed;
            }
        }

        // Velocity eases toward the wanted one at 0.9 times dt per tick, so the boss picks up and
        // sheds speed slowly.
        _skyVelocity = Vector3.Lerp(_skyVelocity, wanted, MathF.Min(1f, dt * 0.9f));
        _skyAt += _skyVelocity * dt;
        var from = _skyAt - middle;
        from.Y = 0;
        var reach = from.Length();
        // Anything past the loop plus its allowed stray is clamped back onto it.
        if (reach > loop)
        {
            _skyAt = middle + (from / reach * loop);
        }
    }

    /// <summary>
    /// Howl progress from 0 at its start to 1 at its end, and 0 when not howling.
    /// </summary>
    public float HowlProgress => _howlFor > 0 ? 1f - (_howlFor / HowlSeconds) : 0f;

    private void Howl(float dt, in SkyFrame sky)
    {
        _howlRest = MathF.Max(0, _howlRest - dt);
        // Howls when the plane is within 40 tuned metres, not being tractored, and the 4 second
        // rest since the last howl's start is over.
        if (_howlFor <= 0 && _howlRest <= 0 && sky.Alive && _move != SkyMove.Tractor &&
            Vector3.Distance(sky.Plane, Heart) < B(HowlMetres))
        {
            _howlFor = HowlSeconds;
            _howlRest = HowlRest;
            var away = sky.Plane - Heart;
            away.Y = 0;
            away = away.LengthSquared() > 1e-4f ? Vector3.Normalize(away) : -Arena.Toward;
            _howlAway = Vector3.Normalize(away + new Vector3(0, 0.2f, 0));
            _roarFor = MathF.Max(_roarFor, HowlSeconds);
            Raise(FightEventKind.Howl, Mouth(Math.Max(0, Frame.Crown)));
        }

        if (_howlFor <= 0)
        {
            return;
        }

        // The shove fades linearly from full strength to nothing over the howl.
        Shove = _howlAway * B(HowlPushMetres) * (_howlFor / HowlSeconds);
        _howlFor = MathF.Max(0, _howlFor - dt);
    }

    /// <summary>
    ///     Where the guns converge: on whatever the line of sight meets first, or at a set range.
    /// </summary>
    public Vector3 AimPoint(Vector3 eye, Vector3 forward, Vector3 from)
    {
        // A zero forward vector falls back to +X.
        forward = forward.LengthSquared() > 1e-6f ? Vector3.Normalize(forward) : Vector3.UnitX;
        // Looks as far as a round can fly in its life.
        var reach = RoundSpeed * RoundLife;
        var end = eye + (forward * reach);
        var nearest = 1f;
        foreach (var flyer in Flyers)
        {
            if (!flyer.Dead && WorldBossMath.SegmentHitsSphere(eye, end, flyer.Position, FlyerRadius, out var at) &&
                at < nearest)
            {
                nearest = at;
            }
        }

        if (Stage == FightStage.Sky)
        {
            for (var i = 0; i < WeakPoints.Count; i++)
            {
                if (!WeakPoints[i].Broken &&
                    WorldBossMath.SegmentHitsSphere(eye, end, WeakAt(i), WeakRadius, out var at) && at < nearest)
                {
                    nearest = at;
                }
            }
        }

        // The body counts when it is closer than anything else found.
        if (Frame.StrikesBody(in Pose, eye, end, out var body, out _, _headTurns) && body < nearest)
        {
            nearest = body;
        }

        // Converges on the nearest thing hit, but no nearer than RangeNearest, or at ConvergeAt
        // when nothing is in line.
        var range = nearest < 1f ? MathF.Max(RangeNearest, nearest * reach) : ConvergeAt;
        return eye + (forward * range);
    }

    /// <summary>
    /// Spins the barrels, manages heat and the bay doors, and fires rounds at FireRate once spun
    /// up.
    /// </summary>
    private void Guns(float dt, in SkyFrame sky)
    {
        var firing = sky.Firing && !Overheated;
        Spin = firing ? MathF.Min(1f, Spin + (dt / SpinUpSeconds)) : MathF.Max(0, Spin - (dt / 0.6f));
        BarrelAngle += dt * Spin * 38f;
        // An overheated gun only cools, and unlocks once heat is down to CoolTo.
        if (Overheated)
        {
            Heat = MathF.Max(0, Heat - (dt * CoolPerSecond));
            if (Heat <= CoolTo)
            {
                Overheated = false;
            }
        }
        else if (!firing || Spin < 1f)
        {
            // Heat only drains while not firing at full spin.
            Heat = MathF.Max(0, Heat - (dt * CoolPerSecond));
        }
        // The doors open while the guns are locked and close again once they are not.
        Doors.Swing(dt, Overheated);

        if (!firing || Spin < 1f)
        {
            // Resetting the timer makes the first round leave on the first tick of the next
            // full-spin burst.
            _fireIn = 0;
            return;
        }

        _fireIn -= dt;
        // The timer carries leftover time across ticks, so the rate holds at any frame rate. At
        // 0.1 second ticks, 2.4 rounds are due each tick: three leave on the first and two on the
        // next.
        while (_fireIn <= 0 && !Overheated)
        {
            _fireIn += 1f / FireRate;
            // Muzzles alternate; the event's index is 0 for the left muzzle and 1 for the right.
            var muzzle = _leftNext ? sky.MuzzleLeft : sky.MuzzleRight;
            _leftNext = !_leftNext;
            var toward = sky.Aim - muzzle;
            var direction = toward.LengthSquared() > 1e-4f ? Vector3.Normalize(toward) : sky.Forward;
            var jitter = new Vector3((float)_random.NextDouble() - 0.5f, (float)_random.NextDouble() - 0.5f,
                (float)_random.NextDouble() - 0.5f);
            // Each component is nudged within the spread, then the direction is renormalised.
            direction = Vector3.Normalize(direction + (jitter * 2f * Spread));
            Rounds.Add(new Round
            {
                Position = muzzle, Previous = muzzle, Velocity = direction * RoundSpeed,
                Tracer = RoundsFired % TracerEvery == 0
            });
            RoundsFired++;
            Raise(FightEventKind.GunFire, muzzle, 1f, _leftNext ? 1 : 0);
            Heat += HeatPerRound;
            // Heat is clamped at 1, the guns lock, and the firing loop stops.
            if (Heat >= 1f)
            {
                Heat = 1f;
                Overheated = true;
                Raise(FightEventKind.Overheat, muzzle);
            }
        }
    }

    /// <summary>
    /// The caller reports the plane hitting the ground or water: all hull left is lost and the sky
    /// stage is lost.
    /// </summary>
    public void GroundThePlane(Vector3 at, bool water)
    {
        if (Stage != FightStage.Sky)
        {
            return;
        }

        HullLost += Hull;
        Hull = 0;
        Raise(water ? FightEventKind.Splash : FightEventKind.PlaneBroken, at, 2f);
        Enter(FightStage.SkyLost);
    }

    /// <summary>
    /// Damages the plane only in the live sky stage; at zero hull the stage is lost.
    /// </summary>
    private void HurtPlane(float amount, Vector3 at)
    {
        if (Stage != FightStage.Sky || amount <= 0)
        {
            return;
        }

        Hull = MathF.Max(0, Hull - amount);
        HullLost += amount;
        Raise(FightEventKind.PlaneHit, at, amount);
        if (Hull > 0)
        {
            return;
        }

        Raise(FightEventKind.PlaneBroken, _lastPlane);
        Enter(FightStage.SkyLost);
    }

    /// <summary>
    /// Flies one flyer in the sky. It coasts out, wheels ahead of the plane, runs at it, breaks
    /// away and wheels again, while rams, bolts and straying are checked for a live plane in the
    /// live stage.
    /// </summary>
    private void FlySky(Flyer flyer, float dt, in SkyFrame sky)
    {
        if (flyer.State == FlyerState.Out)
        {
            // A fresh flyer coasts on its launch speed, losing 1.2 of it per second, for 0.7
            // seconds.
            flyer.Position += flyer.Velocity * dt;
            flyer.Velocity *= MathF.Max(0, 1f - (dt * 1.2f));
            if (flyer.StateClock > 0.7f)
            {
                flyer.State = FlyerState.Wheel;
                flyer.StateClock = 0;
            }

            return;
        }

        var plane = sky.Alive ? sky.Plane : _lastPlane;
        // The plane's forward, its level heading and the sideways direction fall back to the
        // arena's forward direction when the vectors are too short.
        var forward = sky.Forward.LengthSquared() > 1e-4f ? Vector3.Normalize(sky.Forward) : Arena.Toward;
        var level = new Vector3(forward.X, 0, forward.Z);
        level = level.LengthSquared() > 1e-4f ? Vector3.Normalize(level) : Arena.Toward;
        var side = new Vector3(-level.Z, 0, level.X);
        var distance = Vector3.Distance(flyer.Position, plane);

        switch (flyer.State)
        {
            case FlyerState.Wheel:
            {
                var spot = plane + (forward * FlyerAhead) + (side * flyer.Side * FlyerAside);
                Steer(flyer, spot, FlyerWheelSpeed, FlyerWheelTurn, dt);
                var rel = flyer.Position - plane;
                var ahead = Vector3.Dot(rel, forward);
                // In the cone means more than 0.6 of FlyerAhead in front of the plane and within
                // 0.05 radians of its forward line.
                var inCone = ahead > FlyerAhead * 0.6f && ahead > rel.Length() * MathF.Cos(FlyerRunCone);
                if (flyer.StateClock > FlyerWheelLeast &&
                    (inCone || (flyer.StateClock > FlyerWheelMost && ahead > 0)))
                {
                    flyer.State = FlyerState.Run;
                    flyer.StateClock = 0;
                    flyer.RunNearest = float.MaxValue;
                    flyer.BoltIn = MathF.Min(flyer.BoltIn, 0.4f);
                    // The run starts on a lead: the plane's velocity times the time to close the
                    // gap at run speed plus 30 metres a second.
                    var chase = plane + ((sky.Alive ? sky.Velocity : Vector3.Zero) *
                                         (distance / (FlyerRunSpeed + V(30f)))) - flyer.Position;
                    if (chase.LengthSquared() > 1e-4f)
                    {
                        flyer.Velocity = Vector3.Normalize(chase) * FlyerRunSpeed;
                    }
                }

                break;
            }
            case FlyerState.Run:
            {
                var toward = plane - flyer.Position;
                if (toward.LengthSquared() > 1e-4f)
                {
                    // A running flyer bends toward the plane at FlyerRunTurn times dt per tick,
                    // always at run speed.
                    var course = Vector3.Normalize(Vector3.Lerp(Vector3.Normalize(flyer.Velocity),
                        Vector3.Normalize(toward), MathF.Min(1f, dt * FlyerRunTurn)));
                    flyer.Velocity = course * FlyerRunSpeed;
                }

                flyer.Position += flyer.Velocity * dt;
                flyer.RunNearest = MathF.Min(flyer.RunNearest, distance);
                // A run breaks off once the flyer is 6 metres past its closest approach, or after
                // 6 seconds.
                if (distance > flyer.RunNearest + V(6f) || flyer.StateClock > 6f)
                {
                    flyer.State = FlyerState.Break;
                    flyer.StateClock = 0;
                }

                break;
            }
            case FlyerState.Break:
                // Breaking away flies straight on at wheel speed; with no velocity it goes back
                // along the plane's forward line.
                flyer.Velocity = Vector3.Normalize(flyer.Velocity.LengthSquared() > 1e-4f ? flyer.Velocity : -forward)
                                 * FlyerWheelSpeed;
                flyer.Position += flyer.Velocity * dt;
                if (flyer.StateClock > FlyerBreakSeconds)
                {
                    flyer.State = FlyerState.Wheel;
                    flyer.StateClock = 0;
                    flyer.Side = -flyer.Side;
                }

                break;
            default:
                flyer.State = FlyerState.Wheel;
                flyer.StateClock = 0;
                break;
        }

        if (!sky.Alive || Stage != FightStage.Sky)
        {
            return;
        }

        // Coming within 4 metres rams the plane for RamDamage and kills the flyer.
        if (distance < V(4f))
        {
            HullToRams += MathF.Min(Hull, RamDamage);
            HurtPlane(RamDamage, flyer.Position);
            flyer.Dead = true;
            Raise(FightEventKind.FlyerDie, flyer.Position);
            return;
        }

        flyer.BoltIn -= dt;
        // Bolts are only fired mid-run, between 12 and 110 metres out, then every 1.1 to 1.7
        // seconds, led by the plane's velocity.
        if (flyer.BoltIn <= 0 && flyer.State == FlyerState.Run && distance < V(110f) && distance > V(12f))
        {
            flyer.BoltIn = 1.1f + ((float)_random.NextDouble() * 0.6f);
            var boltSpeed = V(48f);
            var target = sky.Plane + (sky.Velocity * (distance / boltSpeed));
            var bolt = NewChunk(ChunkKind.Bolt, flyer.Position, V(0.45f), BoltDamage);
            bolt.Block = BlockType.CrystalBloom;
            bolt.Lumps = [Vector3.Zero];
            bolt.Velocity = Vector3.Normalize(target - flyer.Position) * boltSpeed;
            bolt.Life = 3f;
            Raise(FightEventKind.Bolt, flyer.Position);
        }

        // A flyer more than 400 tuned metres from the heart is dropped.
        if (Vector3.Distance(flyer.Position, Heart) > B(400f))
        {
            flyer.Dead = true;
        }
    }

    // -------------------------------------------------------------- the grab

    public Vector3 GrabPlane { get; private set; }
    public float GrabFacing { get; private set; }
    public float GrabPitch { get; private set; }
    public float GrabBank { get; private set; }
    public bool Crashed { get; private set; }

    /// <summary>
    /// Begins the scripted grab: stones burst, rounds vanish, beams go out, the guns reset, and the
    /// plane's last position and heading become the grab's start.
    /// </summary>
    private void BeginGrab()
    {
        Enter(FightStage.Grab);
        foreach (var chunk in Chunks)
        {
            chunk.Gone = true;
            Raise(FightEventKind.Impact, chunk.Position, 0.3f);
        }

        foreach (var round in Rounds)
        {
            round.Gone = true;
        }

        foreach (var beam in Beams)
        {
            beam.Burning = false;
        }

        _beam = null;
        _move = SkyMove.None;
        Overheated = false;
        Spin = 0;
        _grabFrom = _lastPlane;
        _grabFacingFrom = MathF.Atan2(_lastPlaneVelocity.Z, _lastPlaneVelocity.X);
        GrabPlane = _grabFrom;
        GrabFacing = _grabFacingFrom;
        Crashed = false;
        _roarFor = 2f;
        Flare = 1f;
        Raise(FightEventKind.Roar, Heart, 1.2f);
    }

    /// <summary>
    /// Plays the grab on the stage clock: the boss turns toward the plane and rears, then settles
    /// onto its island station while the plane is latched, reeled in, thrown and crashed, and the
    /// island stage begins at GrabOverAt.
    /// </summary>
    private void TickGrab(float dt)
    {
        var t = StageClock;
        _roarFor = MathF.Max(0, _roarFor - dt);
        Flare += (1f - Flare) * MathF.Min(1f, dt * 4f);
        var middle = Pose.World(Frame.Middle);
        if (t < GrabThrowAt)
        {
            Pose.Facing = WorldBossMath.TurnToward(Pose.Facing, WorldBossMath.Heading(middle, GrabPlane), dt * 2.2f);
            // After GrabHeldAt the boss rears back toward 0.35 pitch over half a second.
            var rear = t > GrabHeldAt ? WorldBossMath.Smooth((t - GrabHeldAt) / 0.5f) * 0.35f : 0f;
            Pose.Pitch += (rear - Pose.Pitch) * MathF.Min(1f, dt * 4f);
            Pose.Position = WorldBossFrame.FootFor(Frame.Middle, SkyStation(), in Pose);
        }
        else
        {
            // After the throw the boss settles into its island station over 3.3 seconds, closing
            // faster as it settles.
            var settle = WorldBossMath.Smooth((t - GrabThrowAt) / 3.3f);
            var (_, facing) = IsleStation(0);
            Pose.Facing = WorldBossMath.TurnToward(Pose.Facing, facing, dt * 1.6f);
            Pose.Pitch += ((FissureFollow * (1f - settle)) - Pose.Pitch) * MathF.Min(1f, dt * 3f);
            var foot = WorldBossFrame.FootFor(CrownLocal, CrownStation, in Pose);
            Pose.Position = Vector3.Lerp(Pose.Position, foot, MathF.Min(1f, dt * (0.6f + (2.5f * settle))));
        }

        // The plane is reeled to a spot 20 tuned metres in front of the crown's mouth and 3 above.
        var hold = Mouth(Math.Max(0, Frame.Crown)) + (Pose.Ahead * B(20f)) + new Vector3(0, B(3f), 0);
        if (t < GrabLatchAt)
        {
            // The plane coasts on, slowing: after the full second it has gone 0.6 of a second's
            // travel.
            GrabPlane = _grabFrom + (_lastPlaneVelocity * t * (1f - (t * 0.4f)));
            GrabFacing = _grabFacingFrom;
            _grabHeld = GrabPlane;
        }
        else if (t < GrabThrowAt)
        {
            // Grab beams are added once, from every head.
            if (Beams.All(b => b.Kind != BeamKind.Grab || !b.Burning))
            {
                IReadOnlyList<int> faces = Frame.Faces.Count > 0 ? Frame.Faces : new[] { Math.Max(0, Frame.Crown) };
                foreach (var face in faces)
                {
                    Beams.Add(new Beam
                    {
                        Kind = BeamKind.Grab, Face = face, From = Mouth(face), To = GrabPlane, Radius = B(1.2f),
                        Alpha = 1, Burning = true
                    });
                }

                Raise(FightEventKind.GrabLatch, GrabPlane);
            }

            // Reeling in takes 2.2 seconds, smoothed, while the plane spins faster and banks and
            // pitches more as it comes.
            var pull = WorldBossMath.Smooth((t - GrabLatchAt) / 2.2f);
            GrabPlane = Vector3.Lerp(_grabHeld, hold, pull);
            GrabFacing += dt * (1.5f + (3f * pull));
            GrabBank = MathF.Sin(t * 5f) * 0.6f * pull;
            GrabPitch = MathF.Sin(t * 3.3f) * 0.3f * pull;
        }
        else if (t < GrabCrashAt)
        {
            if (Beams.Any(b => b.Kind == BeamKind.Grab && b.Burning))
            {
                foreach (var beam in Beams)
                {
                    beam.Burning = false;
                }

                Raise(FightEventKind.GrabThrow, GrabPlane);
                _grabHeld = GrabPlane;
            }

            // The throw goes straight to the crash point across the ground, while its height
            // follows the square of progress plus a hump of up to 10 tuned metres that is gone by
            // the end.
            var fly = (t - GrabThrowAt) / (GrabCrashAt - GrabThrowAt);
            var at = Vector3.Lerp(_grabHeld, Arena.CrashPoint, fly);
            at.Y = float.Lerp(_grabHeld.Y, Arena.CrashPoint.Y, fly * fly) + (B(10f) * MathF.Sin(fly * MathF.PI) * (1f - fly));
            var was = GrabPlane;
            GrabPlane = at;
            var moved = GrabPlane - was;
            if (moved.LengthSquared() > 1e-4f)
            {
                // Heading and pitch follow the direction the plane moved this tick.
                GrabFacing = MathF.Atan2(moved.Z, moved.X);
                GrabPitch = MathF.Atan2(moved.Y, MathF.Max(0.01f, MathF.Sqrt((moved.X * moved.X) + (moved.Z * moved.Z))));
            }

            GrabBank += dt * 7f;
        }
        else if (!Crashed)
        {
            Crashed = true;
            GrabPlane = Arena.CrashPoint;
            Raise(FightEventKind.Crash, Arena.CrashPoint);
        }

        // Grab beams track the plane; once out they fade at 3 per second.
        foreach (var beam in Beams)
        {
            if (beam.Kind != BeamKind.Grab)
            {
                continue;
            }

            beam.From = Mouth(beam.Face);
            beam.To = GrabPlane;
            if (!beam.Burning)
            {
                beam.Alpha = MathF.Max(0, beam.Alpha - (dt * 3f));
            }
        }

        if (t >= GrabOverAt)
        {
            BeginIsle();
        }
    }

    // -------------------------------------------------------------- scale and stations

    public float Big => Card.SizeMetres / 38f;

    /// <summary>
    /// Tuned metres are for a 38 metre boss and scale with its size before becoming voxels; a 76
    /// metre boss doubles them.
    /// </summary>
    private float B(float tunedMetres) => V(tunedMetres * Big);

    public float Scaled(float tunedMetres) => B(tunedMetres);

    /// <summary>
    /// The height of the sky boss's top above the floor in metres, from a design alone. The 23.6 is
    /// SkyUpMetres plus SkyBobMetres, the heart at the top of its bob; the rest is how far the
    /// frame reaches above its middle, in metres.
    /// </summary>
    public static float RiseMetres(MobBlueprint design)
    {
        var card = design.WorldBoss ?? new WorldBossCard();
        var frame = new WorldBossFrame(design, false);
        var big = card.SizeMetres / 38f;
        var above = (frame.Max.Y + 0.5f - frame.Middle.Y) / Math.Max(1, frame.UnitsTall) * card.SizeMetres;
        return (23.6f * big) + above;
    }

    /// <summary>
    /// Sky position with its height: the floor plus the hover height, bobbing at 0.75 radians per
    /// second.
    /// </summary>
    private Vector3 SkyStation()
    {
        var at = _skyAt;
        at.Y = Arena.Floor + B(SkyUpMetres) + (B(SkyBobMetres) * MathF.Sin(Clock * 0.75f));
        return at;
    }

    /// <summary>
    /// Centre of the loop the sky boss backs around, SkyLoopMetres further out from its rest spot.
    /// </summary>
    public Vector3 SkyLoopMiddle
    {
        get
        {
            var at = RestHeart;
            at.Y = Arena.Floor;
            return at + (Arena.Toward * B(SkyLoopMetres));
        }
    }

    public static float BackSpeed => V(32.3f);

    /// <summary>
    /// Where the plane starts: behind the near edge by at least the radius plus 40 metres, 30 tuned
    /// metres up, then pulled in to 80 percent of the leash from the resting heart if it would be
    /// further.
    /// </summary>
    public Vector3 PlaneStart
    {
        get
        {
            var heart = RestHeart;
            var back = MathF.Max(B(235f) - B(SkyOutMetres), Arena.Radius + V(40f));
            var start = Arena.OnDeck(-back, 0f) + new Vector3(0, B(30f), 0);
            var leash = V(Card.LeashMetres) * PlaneStartLeashShare;
            var off = start - heart;
            var length = off.Length();
            // The negated tests also return the raw start when the length is not a number.
            if (!(length > leash) || !(length > 0.001f))
            {
                return start;
            }

            return heart + (off * (leash / length));
        }
    }

    /// <summary>
    /// The boss's resting heart in the sky, out beyond the arena along its forward direction.
    /// </summary>
    public Vector3 RestHeart
    {
        get
        {
            var at = Arena.Middle;
            at.Y = Arena.Floor + B(SkyUpMetres);
            return at + (Arena.Toward * B(SkyOutMetres));
        }
    }

    public float PlaneStartDistance => Vector3.Distance(PlaneStart, RestHeart);

    /// <summary>
    /// The crown's island station: 17 tuned metres past the far edge and 10 up.
    /// </summary>
    public Vector3 CrownStation => Arena.OnDeck(Arena.Radius + B(17f), 0f) + new Vector3(0, B(10f), 0);

    /// <summary>
    /// Where the crown comes to rest when the boss falls: 3 tuned metres inside the far edge and
    /// 2.6 up.
    /// </summary>
    public Vector3 CrownFallen => Arena.OnDeck(Arena.Radius - B(3f), 0f) + new Vector3(0, B(2.6f), 0);

    /// <summary>
    /// The island boss faces back across the arena, against its forward direction.
    /// </summary>
    public float IsleFacing => MathF.Atan2(-Arena.Toward.Z, -Arena.Toward.X);

    /// <summary>
    /// How far in front of a weak point its mouth sits, in frame units.
    /// </summary>
    public float MouthUnits => Frame.UnitsTall * 0.043f;

    /// <summary>
    /// Radius of a weak point's hit sphere: 7.26 percent of the boss's size.
    /// </summary>
    public float WeakRadius => V(Card.SizeMetres) * WeakShare;

    /// <summary>
    ///     How far the lit cells of the crown's face reach from its weak point, in frame units.
    /// </summary>
    public float CrownFaceReachUnits
    {
        // Works out once, then returns the cache.
        get
        {
            if (_faceReach is { } known)
            {
                return known;
            }

            var reach = 0f;
            if (Frame.Crown >= 0)
            {
                // For each glowing cell, finds its nearest weak point; cells closest to the crown
                // and within FaceReachUnits of it set the reach.
                foreach (var cell in Design.Cells)
                {
                    if (!WorldBossRig.Lit(cell.Material))
                    {
                        continue;
                    }

                    var local = Frame.LocalOf(cell.X, cell.Y, cell.S);
                    var nearest = 0;
                    var best = float.MaxValue;
                    for (var i = 0; i < Frame.WeakPoints.Count; i++)
                    {
                        var distance = Vector3.Distance(local, Frame.WeakPoints[i]);
                        if (distance < best)
                        {
                            best = distance;
                            nearest = i;
                        }
                    }

                    if (nearest == Frame.Crown && best <= FaceReachUnits)
                    {
                        reach = MathF.Max(reach, best);
                    }
                }
            }

            // With no such cells the weak point's radius, in frame units, stands in.
            _faceReach = reach > 0 ? reach : WeakRadius / MathF.Max(0.0001f, Pose.Scale);
            return _faceReach.Value;
        }
    }

    public float FaceReachUnits => 14f * Frame.Detail;

    public float StandInHeightMetres
    {
        get
        {
            var face = (CrownFaceReachUnits * Pose.Scale / 2f) + (0.5f * Big);
            var most = 30f;
            return Math.Clamp(MathF.Max(4.5f * Big, face / 0.3f), MathF.Min(4.5f * Big, most), most);
        }
    }

    /// <summary>
    ///     The stations the framing is judged against: where the boss can be, the deck a captain can
    ///     be on, and where the strike lands.
    /// </summary>
    public List<FramePoint> FramePoints()
    {
        var points = new List<FramePoint>();
        var floor = Arena.Floor;
        var low = Frame.Min - new Vector3(0.5f);
        var high = Frame.Max + new Vector3(0.5f);
        // The most forward and most backward pitch of slam and fissure, kept on their sides of
        // level.
        var tilt = MathF.Min(MathF.Min(SlamFollow, FissureFollow), 0);
        var rear = MathF.Max(MathF.Max(SlamRear, FissureRear), 0);
        foreach (var turn in new[] { -IsleFollowRadians, 0f, IsleFollowRadians })
        {
            foreach (var pitch in new[] { tilt, 0f, rear })
            {
                foreach (var bob in new[] { -1f, 1f })
                {
                    foreach (var roll in new[] { -1f, 1f })
                    {
                        var pose = new BossPose
                        {
                            Scale = Pose.Scale, Facing = IsleFacing + turn, Pitch = pitch,
                            Roll = IsleRoll * roll
                        };
                        pose.Position = WorldBossFrame.FootFor(CrownLocal,
                            CrownStation + new Vector3(0, B(IsleBobMetres) * bob, 0), in pose);
                        for (var i = 0; i < 8; i++)
                        {
                            // The index's three bits pick each box corner's low or high side on
                            // each axis.
                            var corner = new Vector3((i & 1) == 0 ? low.X : high.X,
                                (i & 2) == 0 ? low.Y : high.Y, (i & 4) == 0 ? low.Z : high.Z);
                            points.Add(new FramePoint(pose.World(corner),
                                $"boss corner {i} turned {turn:+0.00;-0.00;0}, pitched {pitch:+0.00;-0.00;0}, bobbed {bob:+0;-0}, rolled {roll:+0;-0}",
                                true));
                        }
                    }
                }
            }
        }

        var a = Arena.OnDeck(-Arena.Radius, 0f);
        a.Y = floor;
        points.Add(new FramePoint(a, "near rim", false));
        a = Arena.OnDeck(Arena.Radius, 0f);
        a.Y = floor;
        points.Add(new FramePoint(a, "far rim", false));
        a = Arena.OnDeck(0f, -Arena.Radius);
        a.Y = floor;
        points.Add(new FramePoint(a, "left rim", false));
        a = Arena.OnDeck(0f, Arena.Radius);
        a.Y = floor;
        points.Add(new FramePoint(a, "right rim", false));

        for (var i = 0; i < 24; i++)
        {
            var angle = i * MathF.Tau / 24f;
            var point = Arena.OnDeck(MathF.Cos(angle) * Arena.Radius * 0.98f,
                MathF.Sin(angle) * Arena.Radius * 0.98f);
            point.Y = floor;
            points.Add(new FramePoint(point, $"rim at {i * 15} degrees", false));
        }

        var stand = Arena.PlayerStart;
        stand.Y = floor;
        points.Add(new FramePoint(stand, "the captain's feet", false));
        var head = Arena.PlayerStart;
        head.Y = floor;
        points.Add(new FramePoint(head + new Vector3(0, V(1.8f), 0), "the captain's head", false));

        var hit = StrikeAt(CrownFallen);
        points.Add(new FramePoint(hit, "the strike point", false));
        points.Add(new FramePoint(hit + new Vector3(0, V(StandInHeightMetres), 0), "the stand-in's head", false));
        points.Add(new FramePoint(CrownFallen, "the fallen crown", false));
        return points;
    }

    /// <summary>
    ///     The shot for the island, cut to what the fight uses. Measured once per shape of screen.
    /// </summary>
    public IslandShot Island(float aspect = 16f / 9f)
    {
        // Shots are cached per aspect rounded to hundredths, so 1.777 and 1.778 share one.
        var key = (int)MathF.Round(aspect * 100f);
        if (_shots.TryGetValue(key, out var cut))
        {
            return cut;
        }

        var points = FramePoints();
        var toward = Arena.Toward;
        var across = Arena.Across;
        var turning = MathF.Atan2(toward.Z, toward.X);
        var floor = Arena.Floor;
        var nearest = Arena.PlayerStart;
        nearest.Y = floor;

        // The tightest shot that keeps every point in view, scored by how large the figures read.
        IslandShot? chosen = null;
        var best = -1f;
        IslandShot last = default;
        // Tries every field of view, eye height and distance back from the near edge, with up to
        // seven tilts each.
        foreach (var fov in new[] { 70f, 74f, 78f, 82f, 86f })
        {
            foreach (var level in new[] { 8f, 11f, 15f, 20f, 27f })
            {
                for (var step = 0f; step <= 120f; step += 3f)
                {
                    var eye = Arena.OnDeck(-(Arena.Radius + V(9f + step)), 0f);
                    eye.Y = floor + V(level);

                    var left = float.MaxValue;
                    var right = float.MinValue;
                    var bottom = float.MaxValue;
                    var top = float.MinValue;
                    var behind = false;
                    foreach (var point in points)
                    {
                        var v = point.At - eye;
                        // Each point's bearing and elevation are measured against the arena's
                        // forward and sideways axes from the eye.
                        var depth = Vector3.Dot(v, toward);
                        var side = Vector3.Dot(v, across);

                        // A point at or behind the eye gets no angle at all.
                        if (depth < 1f)
                        {
                            behind = true;
                            break;
                        }

                        var bearing = MathF.Atan2(side, depth);
                        var raised = MathF.Atan2(v.Y, MathF.Sqrt((depth * depth) + (side * side)));
                        left = MathF.Min(left, bearing);
                        right = MathF.Max(right, bearing);
                        bottom = MathF.Min(bottom, raised);
                        top = MathF.Max(top, raised);
                    }

                    if (behind)
                    {
                        continue;
                    }

                    // The shot aims at the middle of the angular spread of the points, level and
                    // side to side.
                    var heading = turning + ((left + right) * 0.5f);
                    var lift = (bottom + top) * 0.5f;

                    // Level first, then a tilt this way and that if that is what it takes to fit.
                    foreach (var turn in new[] { 0f, 0.03f, -0.03f, 0.06f, -0.06f, 0.1f, -0.1f })
                    {
                        var shot = new IslandShot(eye, eye + (new Vector3(
                            MathF.Cos(heading) * MathF.Cos(lift + turn), MathF.Sin(lift + turn),
                            MathF.Sin(heading) * MathF.Cos(lift + turn)) * Vector3.Distance(eye, Arena.Middle)),
                            fov, aspect, true);
                        last = shot;
                        if (!Shows(shot, points))
                        {
                            continue;
                        }

                        // Prefers a close eye and a narrow view, which make the figures read
                        // large, with a 1.2 percent penalty for every metre of height away from
                        // 11.
                        var score = 1 / (Vector3.Distance(eye, nearest) * MathF.Tan(fov * MathF.PI / 360f))
                                    * (1 - (0.012f * MathF.Abs(level - 11f)));
                        if (score > best)
                        {
                            best = score;
                            chosen = shot;
                        }

                        // The first tilt that shows everything is the one scored; further tilts
                        // are not tried.
                        break;
                    }
                }
            }
        }

        // If no shot fits, the last one tried is used and marked as not framed.
        var resolved = chosen ?? (last with { Framed = false });

        _shots[key] = resolved;
        return resolved;
    }

    /// <summary>
    ///     Whether every one of them lands inside the frame, and in front of the eye.
    /// </summary>
    public static bool Shows(IslandShot shot, IReadOnlyList<FramePoint> points)
    {
        var composed = shot.Camera().ViewProjection;
        var bound = 0.94f;
        foreach (var point in points)
        {
            var clip = Vector4.Transform(new Vector4(point.At, 1f), composed);
            if (clip.W <= 0.01f)
            {
                return false;
            }

            if (MathF.Abs(clip.X / clip.W) > bound || MathF.Abs(clip.Y / clip.W) > bound)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The point on the floor directly under a crown position.
    /// </summary>
    private Vector3 StrikeAt(Vector3 crown) => new(crown.X, Arena.Floor, crown.Z);

    // -------------------------------------------------------------- types

    /// <summary>
    ///     One of the pillars the arena is being raised with, and how far up it has managed.
    /// </summary>
    public sealed class Pillar
    {
        /// <summary>
        /// Corner cell of the pillar's footprint on the ground.
        /// </summary>
        public int X;
        public int Z;
        /// <summary>
        /// Footprint width in cells, on both axes.
        /// </summary>
        public int Size;
        /// <summary>
        /// Final height in cells above the floor.
        /// </summary>
        public int Height;
        /// <summary>
        /// Current height, rising from 0 to Height and sinking back to 0.
        /// </summary>
        public float Up;
        /// <summary>
        /// Seconds left before this pillar starts rising.
        /// </summary>
        public float Wait;

        /// <summary>
        /// Centre of the pillar's current top.
        /// </summary>
        public Vector3 Top(float floor) => new(X + (Size * 0.5f), floor + Up, Z + (Size * 0.5f));
    }

    /// <summary>
    ///     One of the boss's weak points, with however much it has left.
    /// </summary>
    public sealed class WeakPoint
    {
        /// <summary>
        /// Position in frame units before its head's turn is applied.
        /// </summary>
        public required Vector3 Local;
        public float Health;
        public float MaxHealth;
        public bool Broken;
        /// <summary>
        /// Seconds of hit flash left.
        /// </summary>
        public float Flash;

        /// <summary>
        /// Last seen world position and the eased velocity measured from it; Seen marks that Was
        /// has been set.
        /// </summary>
        public Vector3 Was;
        public Vector3 Velocity;
        public bool Seen;
    }

    /// <summary>
    ///     One drone, and where it is in its flight. Each carries its own state and its own clock.
    /// </summary>
    public sealed class Flyer
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Health;
        public float MaxHealth;
        public float Flash;
        /// <summary>
        /// Seconds until the next bolt.
        /// </summary>
        public float BoltIn;
        /// <summary>
        /// Wing-beat phase, advancing 11 radians per second.
        /// </summary>
        public float Phase;
        public FlyerState State;
        /// <summary>
        /// Seconds in the current state, reset on each change.
        /// </summary>
        public float StateClock;
        public bool Dead;

        /// <summary>
        ///     How far off its own line of flight whatever struck it sent it, still being worked off.
        /// </summary>
        public Vector3 Knock;

        /// <summary>
        ///     Which side of the plane it wheels on.
        /// </summary>
        public int Side = 1;

        /// <summary>
        ///     How close to the plane this one has been for this run.
        /// </summary>
        public float RunNearest = float.MaxValue;
    }

    /// <summary>
    ///     One piece of stone in the fight: held by a head, thrown, a bolt, falling, or a hound.
    /// </summary>
    public sealed class Chunk
    {
        /// <summary>
        ///     An identity the observer keeps a chunk under from one packet to the next.
        /// </summary>
        public int Id;

        /// <summary>
        /// Stored as a byte in packets.
        /// </summary>
        public ChunkKind Kind;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Radius;
        /// <summary>
        /// Hull damage on hitting the plane; zero for stones that are only for show.
        /// </summary>
        public float Damage;
        public float Age;
        /// <summary>
        /// Age beyond which a thrown stone or bolt is removed, or a hound lands.
        /// </summary>
        public float Life;
        public float Spin;
        public bool Gone;
        /// <summary>
        /// Head the chunk is held by or came from.
        /// </summary>
        public int Face;
        /// <summary>
        /// Angle round its head's mouth while held.
        /// </summary>
        public float Orbit;
        /// <summary>
        /// Landing spot of a hound.
        /// </summary>
        public Vector3 Target;
        public Vector3 Axis = Vector3.UnitY;
        public BlockType Block = BlockType.Basalt;
        /// <summary>
        /// Lump offsets drawn around the centre; a bolt has a single lump.
        /// </summary>
        public Vector3[] Lumps = [];
        public int Mark = -1;
    }

    /// <summary>
    ///     Which kind of beam a head fires.
    /// </summary>
    public enum BeamKind
    {
        /// <summary>
        /// Values are sent as a byte, so their order is part of the packet.
        /// </summary>
        Sweep,
        Tractor,
        Grab,
        Bar,
        Pull
    }

    /// <summary>
    ///     A beam from one of the heads.
    /// </summary>
    public sealed class Beam
    {
        public BeamKind Kind;

        /// <summary>
        ///     Which head fires it, and therefore from where.
        /// </summary>
        public int Face;

        public Vector3 From;
        public Vector3 To;
        public float Radius;
        /// <summary>
        /// Brightness from 0 to 1; a beam not burning at zero is removed.
        /// </summary>
        public float Alpha;
        /// <summary>
        /// Only a burning beam is at full strength; before that it is a dim warning.
        /// </summary>
        public bool Burning;

        /// <summary>
        ///     The bar is a segment across the deck, so its two ends are kept as well.
        /// </summary>
        public Vector3 BarA;

        public Vector3 BarB;
    }

    /// <summary>
    ///     A round from the plane's guns.
    /// </summary>
    public sealed class Round
    {
        public Vector3 Position;
        /// <summary>
        /// Position before this tick's move, for drawing the streak.
        /// </summary>
        public Vector3 Previous;
        public Vector3 Velocity;
        public float Age;
        public bool Gone;
        public bool Tracer;
    }

    /// <summary>
    ///     One head's attitude this frame, eased towards its targets rather than jumping:
    ///     turning to look at something, leaning as it fires, and the whip when bidden.
    /// </summary>
    private sealed class HeadMotion
    {
        public float Lean;
        public float WhipSize;
        /// <summary>
        /// Starts high so no whip plays until one is asked for.
        /// </summary>
        public float WhipClock = 99;
        public float LookYaw;
        public float LookPitch;
    }

    /// <summary>
    /// An expanding ring on the deck: a slam's shock wave, or with Shove set the push from getting
    /// up.
    /// </summary>
    public sealed class Ring
    {
        public Vector3 Centre;
        public float Radius;
        public float Speed;
        /// <summary>
        /// Radius at which the ring is done.
        /// </summary>
        public float Max;
        public bool Shove;
        public bool Done;
        /// <summary>
        /// Seconds since the ring started; finished rings linger half a second by it.
        /// </summary>
        public float Age;
    }

    /// <summary>
    /// A warning where a rained stone will land.
    /// </summary>
    public sealed class Mark
    {
        public Vector3 At;
        public float Radius;
        /// <summary>
        /// Seconds until the stone lands.
        /// </summary>
        public float Left;
        /// <summary>
        /// Seconds the mark had when laid, for showing how close it is.
        /// </summary>
        public float Total;
        public bool Landed;
        public float Age;

        /// <summary>
        ///     The stone falling onto this mark, once it has been dropped.
        /// </summary>
        public Chunk Falling;
    }

    /// <summary>
    /// A crack running along the deck from the boss's edge.
    /// </summary>
    public sealed class Crack
    {
        public Vector3 From;
        /// <summary>
        /// Unit direction on the ground.
        /// </summary>
        public Vector3 Dir;
        public float Length;
        /// <summary>
        /// Warning glow from 0 to 1; the front only moves once it is full.
        /// </summary>
        public float Show;
        /// <summary>
        /// How far the crack has run.
        /// </summary>
        public float Front;
        public float Speed;
        public bool Done;
        public float Age;
    }

    /// <summary>
    ///     The part of a tick the client is shown. Ground height is not carried over – the client
    ///     derives it with <see cref="GroundAt"/> from the pillar list.
    /// </summary>
    public sealed class IsleState
    {
        /// <summary>
        /// Filled by ReadState in the order WriteState writes, then handed to ApplyState.
        /// </summary>
        public FightStage Stage;
        public IsleMove Move;
        public int Wave;
        public bool Shattered;
        public bool PillarsSinking;
        public bool HasBar;
        public OrbState Orb;
        public float StageClock;
        public float Clock;
        public float IsleClock;
        public float IsleHealth;
        public float Flare;
        public float SwayClock;
        /// <summary>
        /// Only meaningful when HasBar is set.
        /// </summary>
        public float BarAt;
        public float BarSpeed;
        public BossPose Pose;
        public Vector3 Drift;
        public Vector3 OrbAt;

        /// <summary>
        ///     How many weak points there are, and which of them are broken.
        /// </summary>
        public int WeakCount;

        public uint BrokenMask;
        public Matrix4x4[] Heads = [];
        public List<Pillar> Pillars = [];
        public List<Ring> Rings = [];
        public List<Mark> Marks = [];
        public List<Crack> Cracks = [];
        public List<Chunk> Chunks = [];
        public List<Beam> Beams = [];
        public List<FightEvent> Events = [];
    }

    public readonly record struct TellCaps(int Rings, int Marks, int Cracks, int Chunks, int Beams,
        int Events)
    {
        /// <summary>
        /// No trimming: every list up to its hard cap.
        /// </summary>
        public static TellCaps Full => new(MostRings, MostMarks, MostCracks, MostChunks, MostBeams, MostEvents);
    }

    /// <summary>
    ///     A camera placement for the island stage, and whether it frames everything.
    /// </summary>
    public readonly record struct IslandShot(Vector3 Eye, Vector3 Look, float Fov, float Aspect,
        bool Framed)
    {
        /// <summary>
        /// The camera pose looking from the eye toward the look point with the shot's field of
        /// view.
        /// </summary>
        public CameraPose Pose => CameraPose.Looking(Eye, Look, Fov);

        public Camera Camera()
        {
            var pose = Pose;
            return new Camera
            {
                Position = Eye, Yaw = pose.Yaw, Pitch = pose.Pitch, FovDegrees = Fov, AspectRatio = Aspect
            };
        }
    }

    /// <summary>
    ///     One point the stage is framed to: where the boss stands, where a captain stands, or
    ///     where the strike lands.
    /// </summary>
    public readonly record struct FramePoint(Vector3 At, string What, bool Boss);

    /// <summary>
    /// One side of the mirror's blend between packets.
    /// </summary>
    private struct Blend
    {
        public BossPose Pose;
        public float Flare;
        public Vector3 Drift;
        public Vector3 OrbAt;
        public Matrix4x4[] Heads;
    }

    public enum ChunkKind
    {
        Held,
        Thrown,
        Bolt,
        Falling,
        Hound
    }

    public enum FlyerState
    {
        Out,
        Wheel,
        Run,
        Break
    }

    /// <summary>
    /// Sent as a byte, so the order of these values is part of the packet format.
    /// </summary>
    public enum IsleMove
    {
        None,
        Slam,
        Bar,
        Rain,
        Fissure,
        Pull,
        Hounds,
        Falling,
        Stunned,
        Rising
    }

    /// <summary>
    /// Packed into two bits of the flags byte, so this can hold no more than four values.
    /// </summary>
    public enum OrbState
    {
        None,
        Waiting,
        Flying
    }

    /// <summary>
    /// Sky moves are not sent in packets.
    /// </summary>
    private enum SkyMove
    {
        None,
        Volley,
        Sweep,
        Swarm,
        Tractor
    }
}
