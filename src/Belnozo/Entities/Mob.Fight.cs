using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// What the fight keeps on a creature beside its blows: its shots, its special moves' clocks, its
/// leaps and the gunslinger's tricks. The <see cref="EntityManager"/> reads and sets these; the
/// creature counts them down and answers what is ready.
/// </summary>
public sealed partial class Mob
{
    // ── Shots ───────────────────────────────────────────────────────────

    /// <summary>The way it shoots: its kind's, unless a story hands it other arms.</summary>
    public RangedStyle Shoots { get; set; }
    public bool Aiming { get; set; }

    /// <summary>Whether the aim is drawn: aiming, or a throw on its way.</summary>
    public bool AimShown => Aiming || ThrowProgress > 0f;
    public float AimPitch { get; set; }

    /// <summary>Held in its aim: the fight leaves its aim and line as they stand.</summary>
    public bool FreezeAim { get; set; }
    public float AimBlend { get; set; }
    public float FireRecoil { get; set; }
    public float OffFireRecoil { get; set; }
    public float ThrowProgress { get; set; }
    public float ReloadProgress { get; set; }
    public float RangedCooldown { get; set; }
    public bool MusketSpent { get; set; }
    public bool OffHandFires { get; set; }
    public bool ShotLined { get; set; }
    public string ShotRefused { get; set; } = "";
    public int ShotsFired { get; set; }
    public int ShotsPerLoad { get; set; } = 1;
    public bool SpearReleaseDue { get; set; }
    public bool SpearReleasePending { get; set; }

    /// <summary>Added to each shot's damage.</summary>
    public float ShotDamageAdjust { get; set; }

    // ── Special moves ───────────────────────────────────────────────────

    public float AbilityCooldown { get; set; }
    public float ChargeTime { get; set; }
    public Vector3 ChargeDirection { get; set; }
    public Vector3? ChargeFissureFrom { get; set; }
    public bool ChargeStruck { get; set; }
    public float SlamTime { get; set; }
    /// <summary>Whether it fights with its fists: floating fists, and nothing in its hand.</summary>
    public bool Brawls => Kind.Fists > 0 && Outfit?.MainHand is null;
    public bool Enraged { get; set; }

    /// <summary>Bound so that it may neither charge nor leap.</summary>
    public bool NoChargeOrLeap { get; set; }

    /// <summary>A move to begin again at once, with no cooldown.</summary>
    public MobSpecialAttack? MoveToRestart { get; set; }

    /// <summary>The move it last began.</summary>
    public MobSpecialAttack? LastMove { get; private set; }

    private readonly Dictionary<MobSpecialAttack, float> _castAt = new();

    /// <summary>Records a move begun: the last move and when it was. The cooldown that follows it is the start's (SpecialMoves.TryStart).</summary>
    public void NoteCast(MobSpecialAttack attack)
    {
        LastMove = attack;
        _castAt[attack] = ++_casts;
        if (attack == MobSpecialAttack.Chains && SlamsAfterChains) ChainPullSeen = true;
    }

    private int _casts;

    /// <summary>How many moves it has begun.</summary>
    public int Casts => _casts;

    /// <summary>When a move was last begun, as its cast number; below zero for never.</summary>
    public float LastCastOf(MobSpecialAttack attack) => _castAt.TryGetValue(attack, out float at) ? at : -1f;

    // ── The gunslinger ──────────────────────────────────────────────────

    /// <summary>How far it keeps from whoever it fights; 0 for a creature that closes.</summary>
    public float KeepsAwayMetres { get; set; }
    public bool SlapsInReach { get; set; }
    public int FlipsBackAfterHits { get; set; }
    public bool SlamsAfterChains { get; set; }
    public string LeapWhy { get; set; } = "";
    public Vector3? LeapTo { get; set; }
    public bool LeapHomeDue { get; set; }
    public bool SuperLeapDue { get; set; }
    public bool SuperLeapLanded { get; set; }
    public bool SuperLeaping { get; private set; }
    public bool ChainPullSeen { get; set; }

    private const float SuperLeapRestSeconds = 10f;
    private const float EscapeShriekRestSeconds = 12f;
    private float _superLeapReadyAt;
    private float _escapeShriekReadyAt;
    private int _bladeHits;
    private float _leapFor;
    private bool _superLeapHomeward;

    public bool SuperLeapReady => _clock >= _superLeapReadyAt;
    public bool EscapeShriekReady => _clock >= _escapeShriekReadyAt;

    /// <summary>Asks the manager for a super leap on its next look.</summary>
    public void RequestSuperLeap() => SuperLeapDue = true;

    public void NoteEscapeShriek() => _escapeShriekReadyAt = _clock + EscapeShriekRestSeconds;

    /// <summary>A blade landed on it; after so many it flips back out of reach.</summary>
    public void NoteBladeHit()
    {
        if (FlipsBackAfterHits <= 0 || !IsAlive) return;
        if (++_bladeHits < FlipsBackAfterHits) return;
        _bladeHits = 0;
        RequestSuperLeap();
    }

    /// <summary>Leaps to <paramref name="target"/>, landing there after <paramref name="airTime"/> seconds.</summary>
    public void LeapToward(Vector3 target, float airTime = 0.8f)
    {
        if (!IsAlive || Pinned) return;
        airTime = MathF.Max(0.1f, airTime);
        var gap = target - Feet;
        float rise = gap.Y - 0.5f * Gravity * airTime * airTime;
        _body.Velocity = new Vector3(gap.X / airTime, rise / airTime, gap.Z / airTime);
        if (gap.X * gap.X + gap.Z * gap.Z > 1e-4f) Facing = MathF.Atan2(gap.Z, gap.X);
        _leapFor = airTime;
        _route = null;
    }

    /// <summary>A leap far over walls to <paramref name="spot"/>: home, or out to a ring round the fight.</summary>
    public void SuperLeap(Vector3 spot, float airSeconds = 1.6f, bool homeward = false)
    {
        if (!IsAlive) return;
        // The leap ends a blow still drawn on the spot; the AI's recovery is kept for after.
        if (IsBlowing) CutDrawnBlow(CombatTuning.Current.SwingCutLeadSeconds);
        LeapToward(spot, airSeconds);
        SuperLeaping = true;
        _superLeapHomeward = homeward;
        _superLeapReadyAt = _clock + airSeconds + SuperLeapRestSeconds;
    }

    /// <summary>Lands a leap: the leap's hold on its momentum ends once it is down.</summary>
    private void TendLeap(float dt)
    {
        if (_leapFor <= 0f) return;
        _leapFor -= dt;
        if (_leapFor > 0f && !(OnGround && _body.Velocity.Y <= 0f)) return;
        if (!OnGround) { _leapFor = MathF.Max(_leapFor, dt); return; }
        _leapFor = 0f;
        _body.Velocity = _body.Velocity with { X = 0f, Z = 0f };
        if (SuperLeaping)
        {
            SuperLeaping = false;
            SuperLeapLanded = true;
            if (_superLeapHomeward) _home = Feet;
        }
    }

    /// <summary>A keep-away creature outside its walls asks to leap home.</summary>
    private void TendHome()
    {
        if (HomeBox is not { } box || KeepsAwayMetres <= 0f || SuperLeaping || !OnGround) return;
        bool inside = Feet.X >= box.X && Feet.X <= box.Z && Feet.Z >= box.Y && Feet.Z <= box.W;
        if (!inside) LeapHomeDue = true;
    }

    // ── The crowd ───────────────────────────────────────────────────────

    /// <summary>The push away from its pack, so a pack spreads round its quarry.</summary>
    public Vector3 Separation { get; set; }

    /// <summary>A held person strides as the captain does, so the two walk alike in a scene.</summary>
    public bool StridesAsTheCaptain => Scripted && Kind.IsNpc;
}
