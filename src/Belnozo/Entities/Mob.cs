using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// A creature in the world: a wolf, a skeleton, a designed monster or a person. It stands on the blocks
/// as a <see cref="VoxelBody"/>, notices whoever it is handed, chases, winds up its blows and recovers
/// from them, bolts when it is skittish, and dies. What it does with its special moves, its shots and
/// its drops is the <see cref="EntityManager"/>'s; the creature keeps the clocks those read.
/// </summary>
public sealed partial class Mob : ICombatTarget
{
    /// <summary>How tall a ledge a creature walks up without a hop, in voxels.</summary>
    public static readonly float StepHeight = WorldScale.ToVoxels(1.05f);

    /// <summary>The tallest ledge a creature's route climbs, with a hop: three voxels, never four.</summary>
    public const float ClimbCeiling = 3.5f;

    /// <summary>Gravity and the fall cap, in voxels, as a person falls.</summary>
    static readonly float Gravity = WorldScale.ToVoxels(-30);
    static readonly float TerminalVelocity = WorldScale.ToVoxels(-60);

    /// <summary>The upward speed of a hop: enough to clear <see cref="ClimbCeiling"/>.</summary>
    public static readonly float HopSpeed = MathF.Sqrt(2f * -Gravity * (ClimbCeiling + 0.3f));

    /// <summary>Told of every blow a creature takes: the creature, the amount and who struck it.</summary>
    public static Action<Mob, float, ICombatTarget?>? BlowSeen { get; set; }

    private readonly VoxelBody _body;
    private readonly Random _random;
    private readonly (float Health, float Damage, float Xp) _ringScales;
    private float _baseMaxHealth;

    public Mob(MobKind kind, Vector3 feet, int tier, Random random, (float Health, float Damage, float Xp)? ringScales = null)
    {
        Kind = kind;
        Tier = Math.Max(1, tier);
        // The creature draws its own dice from the world's once, so its rolls leave the world's alone.
        _random = new Random(random.Next());
        _ringScales = ringScales ?? (1f, 1f, 1f);
        _body = new VoxelBody(kind.Width, kind.Height, StepHeight) { Position = feet };
        _home = feet;
        VisualFeet = feet;
        Facing = (float)(_random.NextDouble() * MathF.Tau);
        VisualFacing = Facing;
        var tuning = CombatTuning.Current;
        _baseMaxHealth = kind.BaseHealth * TierCurve(tuning.MobHealthTierCurve, Tier) * _ringScales.Health;
        Health = MaxHealth;
        // A creature grows with its tier; a person keeps the body their design gives them.
        VisualScale = kind.IsNpc ? 1f : 1f + 0.5f * (1f - 1f / Tier);
        Shoots = kind.Ranged;
        foreach (var attack in kind.SpecialAttacks) Abilities.Add(attack.ToString());
        foreach (var (name, dials) in kind.AbilityTuning) BossTuning[name] = dials;
        // A kind with no drop table leaves the creature without one, for its design or a spawner to give.
        LootTable = kind.Loot.Count > 0 ? new List<LootEntry>(kind.Loot) : null;
        if (kind.Serpent is { } plan) Body = new SerpentBody(plan, kind.StrideMetres);
        // A creature's breather grows with its bulk: the lightest rests shortest.
        float bulk = Math.Clamp((kind.HeightMetres * kind.WidthMetres - 0.5f) / 3f, 0f, 1f);
        BreatherSeconds = tuning.MobBreatherShortest + (tuning.MobBreatherLongest - tuning.MobBreatherShortest) * bulk;
        AttackTimer = kind.AttackInterval * (float)_random.NextDouble();
    }

    // ── What it is ──────────────────────────────────────────────────────

    public MobKind Kind { get; private set; }
    public int Tier { get; }
    public (float Health, float Damage, float Xp) RingScales => _ringScales;

    /// <summary>The id the server knows it by; 0 for a creature of this game alone.</summary>
    public int NetId { get; set; }

    /// <summary>A creature the server owns and this game only draws.</summary>
    public bool IsPuppet { get; set; }
    public bool IsBoss { get; set; }

    /// <summary>A story holds it: the AI does not run, the story moves it.</summary>
    public bool Scripted { get; set; }

    /// <summary>Held where it stands: nothing moves it.</summary>
    public bool Pinned { get; set; }
    /// <summary>Placed to stay when everyone has walked away; a creature is wild (retired with distance) unless made so.</summary>
    public bool Persistent { get; set; }
    public bool Kept { get; set; }
    public bool Unseen { get; set; }
    public bool StreamUnseen { get; set; }

    /// <summary>A guard: it takes no blow of the player's.</summary>
    public bool Defends { get; set; }
    public bool Ally { get; set; }
    public bool Spared { get; set; }
    public bool Summoned { get; set; }
    public Mob? SummonedBy { get; set; }
    public Player? Owner { get; set; }
    public bool Settles { get; set; }

    /// <summary>A hunter needs no sight of its quarry to notice it.</summary>
    public bool Hunts { get; set; }
    public bool Besieges { get; set; }
    public bool Seated { get; set; }
    public bool NoHop { get; set; }
    public bool OnlyWhoIsSent { get; set; }
    public Mob? SentAt { get; set; }
    public bool Taunts { get; set; }
    public bool BurstsOnDeath { get; set; }
    public bool Reaped { get; set; }
    public float LifeSeconds { get; set; } = float.PositiveInfinity;

    /// <summary>A summoned creature whose time ran out, rather than one that fell.</summary>
    public bool Expired { get; private set; }
    public string FolkLook { get; set; } = "";

    /// <summary>What the body wears and holds; a gun or bow put in its hand is what it shoots, a blade shoots nothing.</summary>
    public Equipment? Outfit
    {
        get => _outfit;
        set
        {
            if (_outfit is not null) _outfit.Changed -= ShootWhatIsHeld;
            _outfit = value;
            if (value is not null) value.Changed += ShootWhatIsHeld;
            ShootWhatIsHeld();
        }
    }
    private Equipment? _outfit;

    private void ShootWhatIsHeld() =>
        Shoots = _outfit?.MainHand is { } held && Kind.CanHoldWeapon ? MobKind.RangedOf(held.Archetype) : Kind.Ranged;

    public ItemDefinition? OffHand { get; set; }
    public string HeldItemId => Outfit?.MainHand?.Id ?? "";
    public List<LootEntry>? LootTable { get; set; }
    public MobBlueprint? KinPrint { get; set; }
    public List<string> Abilities { get; } = new();
    public Dictionary<string, AbilityTuning> BossTuning { get; } = new();

    /// <summary>The creator's dials for one of its moves, when it has any.</summary>
    public AbilityTuning? TuningFor(MobSpecialAttack attack)
        => BossTuning.TryGetValue(attack.ToString(), out var dials) ? dials : null;

    public MobPatrol? Patrol { get; set; }
    public float PatrolClock { get; set; }

    /// <summary>The box it keeps to (x0, z0, x1, z1), where it has one.</summary>
    public Vector4? HomeBox { get; set; }

    public Action<string, Vector3, float, float>? Sounded { get; set; }

    /// <summary>A stand-in for a member's creature: a blow of the member's is passed on.</summary>
    public Action<Mob, float, Vector3, Player?>? HostedBlow { get; set; }

    // ── Health ──────────────────────────────────────────────────────────

    public float Health { get; private set; }
    public float MaxHealth => _baseMaxHealth * PartyHealthScale;

    /// <summary>A blow never takes it below this.</summary>
    public float HealthFloor { get; set; }
    public bool IsAlive => Health > 0f;
    public float PartyHealthScale { get; private set; } = 1f;
    public float PartyDamageScale { get; private set; } = 1f;
    public ICombatTarget? LastAttacker { get; private set; }
    public Archetype? StruckWith { get; private set; }
    public float HitFlashStrength { get; private set; }
    public float HitReactTimer { get; private set; }

    public float Damage => Kind.BaseDamage * TierCurve(CombatTuning.Current.MobDamageTierCurve, Tier) * _ringScales.Damage
        * PartyDamageScale;

    public int ExperienceReward => RewardFor(Kind.ExperienceReward, Tier, _ringScales.Xp);

    /// <summary>A tier's share of the curve: entry 0 for tier 1, climbing on by the last step past its end.</summary>
    public static float TierCurve(float[]? curve, int tier)
    {
        if (curve is not { Length: > 0 }) return 1f;
        int at = Math.Max(1, tier) - 1;
        if (at < curve.Length) return curve[at];
        float step = curve.Length > 1 ? curve[^1] - curve[^2] : 0f;
        return curve[^1] + step * (at - curve.Length + 1);
    }

    /// <summary>What a creature of <paramref name="reward"/> is worth at a tier, trimmed by its ring.</summary>
    public static int RewardFor(int reward, int tier, float scale)
        => Math.Max(0, (int)MathF.Round(reward * TierCurve(CombatTuning.Current.MobXpTierCurve, tier) * scale));

    public void SetPartyScale(float health, float damage)
    {
        float share = MaxHealth > 0f ? Health / MaxHealth : 1f;
        PartyHealthScale = health;
        PartyDamageScale = damage;
        Health = MaxHealth * share;
    }

    /// <summary>Sets how much of its health it has left, as a share.</summary>
    public void SetHealthShare(float share) => Health = MaxHealth * Math.Clamp(share, 0f, 1f);

    /// <summary>A new top of health, keeping the share it had.</summary>
    public void RescaleMaxHealth(float maxHealth)
    {
        float share = MaxHealth > 0f ? Health / MaxHealth : 1f;
        _baseMaxHealth = MathF.Max(1f, maxHealth) / PartyHealthScale;
        Health = MaxHealth * share;
    }

    public void ScaleHealthForTest(float scale)
    {
        _baseMaxHealth *= scale;
        Health *= scale;
    }

    public void Heal(float amount)
    {
        if (!IsAlive || amount <= 0f) return;
        Health = MathF.Min(MaxHealth, Health + amount);
    }

    /// <summary>Health as the server tells it; a puppet takes it as it is.</summary>
    public void ApplyNetHealth(float health, float maxHealth)
    {
        if (maxHealth > 0f) _baseMaxHealth = maxHealth / PartyHealthScale;
        Health = MathF.Max(0f, health);
        if (!IsAlive) State = MobState.Dead;
    }

    public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source = null)
    {
        if (!IsAlive || Spared || (Defends && source is Core.Player)) return;
        // One plain creature's blow on another lands for nothing and draws no aggro; a summon, a
        // cleared place's person, a story's defender and a creature sent at its quarry still fight.
        if (source is Mob beast && !ReferenceEquals(beast, this) && !beast.Ally && !beast.Settles && !beast.Defends
            && !Ally && !Settles && !Defends && !ReferenceEquals(beast.SentAt, this)) return;
        if (source is Core.Player striker) amount *= striker.QuestDamageScale;
        // A tier's shackle leaves what it binds open to more of every blow while it holds.
        amount *= 1f + Vulnerable;
        if (IsPuppet)
        {
            // The server owns a puppet's health. A stand-in for a member shows the member's blow at
            // once and passes it on; any other puppet waits to be told.
            if (HostedBlow is null || Ally || source is not Core.Player by || amount <= 0f) return;
            Health = MathF.Max(HealthFloor, Health - amount);
            HitFlashStrength = 1f;
            HostedBlow(this, amount, knockback, by);
            return;
        }
        if (amount > 0f && Body is not null && source is Core.Player) NoteBlowOnSnake(source);
        BlowSeen?.Invoke(this, amount, source);
        if (source != null) LastAttacker = source;
        if (source is Core.Player player)
        {
            StruckWith = player.StrikingWith;
            Hunting = player;
        }
        else if (source is Mob other && !ReferenceEquals(other, this)) Hunting = other;

        if (amount > 0f)
        {
            Health = MathF.Max(MathF.Min(HealthFloor, Health), Health - amount);
            HitFlashStrength = 1f;
            StunFromBlow(amount);
        }
        if (!IsAlive)
        {
            Die();
            return;
        }

        if (knockback != Vector3.Zero && !Pinned && !IsBoss && StunnedFor <= 0f)
        {
            // The blow throws the creature on an arc: up as high as the tuning says, and back as
            // far as the knock is long by the time it comes down.
            float rise = MathF.Sqrt(2f * -Gravity * CombatTuning.Current.KnockbackUpBlocks);
            _body.Velocity += new Vector3(knockback.X, 0f, knockback.Z) * (-Gravity / (2f * rise)) + new Vector3(0f, rise, 0f);
            HitReactTimer = 0.25f;
        }

        // A hit from someone may make the creature flinch, on its own dice, but never the hit
        // straight after a flinch; a hit in a swing's telegraph always stops it, though no more
        // often than the tuning allows. A boss never flinches, nor does anyone for a burn with
        // nobody behind it; the killing blow has returned above.
        var tuning = CombatTuning.Current;
        if (!IsBoss && !Scripted && amount > 0f && source is not null)
        {
            _swingStops.RemoveAll(at => _clock - at >= tuning.MobSwingInterruptWindowSeconds);
            if (State == MobState.Windup && _swingStops.Count < tuning.MobSwingInterruptsMax)
            {
                _swingStops.Add(_clock);
                _hitsSinceFlinch = 0;
                Flinch(tuning.MobFlinchSeconds);
            }
            else if (_hitsSinceFlinch >= tuning.MobFlinchCooldownHits && _random.NextDouble() < tuning.MobFlinchChance)
            {
                _hitsSinceFlinch = 0;
                Flinch(tuning.MobFlinchSeconds);
            }
            else _hitsSinceFlinch++;
        }

        if (Scripted || amount <= 0f) return;
        Alerted = true;
        if (Kind.Temper == MobTemper.Skittish)
        {
            State = MobState.Flee;
            _fleeFor = FleeSeconds;
            // Struck, it bolts: flat out, where one that only saw the player keeps off at a walk.
            _bolting = true;
        }
        else if (State is MobState.Idle or MobState.Wander or MobState.Patrol) State = MobState.Chase;
    }

    /// <summary>Flinches for <paramref name="seconds"/>: the blow it was winding up is cut, and given
    /// back - its interval no longer runs, so the same blow winds up again once the flinch is over. A
    /// move caught in its telegraph stops and is thrown again from the top; one already landing is cut
    /// short.</summary>
    private void Flinch(float seconds)
    {
        FlinchFor = MathF.Max(FlinchFor, seconds);
        if (State == MobState.Windup) AttackTimer = 0f;
        if (Animation.HoldsBody && Animation.Clip is { } move)
        {
            float lands = move.Events.Where(e => e.Kind == EventKind.Mechanic).Select(e => e.T * move.Duration).DefaultIfEmpty(0f).Min();
            MoveToRestart = Animation.Elapsed < lands ? LastMove : null;
            Animation.Stop();
        }
        float recovered = RecoverFraction;
        CutBlow(CombatTuning.Current.SwingCutLeadSeconds);
        WindupProgress = 0f;
        // A recovery is the AI's own: the freeze holds it where it was, and it runs out after.
        if (State == MobState.Recover) RecoverFraction = recovered;
        else State = MobState.Chase;
    }

    /// <summary>A boss that takes its share of health inside the window is stunned, once per cooldown.</summary>
    private void StunFromBlow(float amount)
    {
        if (!IsBoss) return;
        var tuning = CombatTuning.Current;
        float window = StunWindowSeconds ?? tuning.BossStunWindowSeconds;
        _stunTaken.Add((_clock, amount));
        _stunTaken.RemoveAll(t => _clock - t.At > window);
        if (_clock < _stunReadyAt || StunnedFor > 0f) return;
        float taken = 0f;
        foreach (var t in _stunTaken) taken += t.Amount;
        if (taken < MaxHealth * (StunFraction ?? tuning.BossStunFraction)) return;
        _stunTaken.Clear();
        StunnedFor = tuning.BossStunSeconds;
        _stunReadyAt = _clock + tuning.BossStunSeconds + tuning.BossStunCooldownSeconds;
        CutBlow();
        WindupProgress = 0f;
        State = MobState.Chase;
    }

    private void Die()
    {
        Health = 0f;
        State = MobState.Dead;
        CutBlow();
        Aiming = false;
        ChargeTime = 0f;
        SlamTime = 0f;
        FallCasts = 0;
        _route = null;
        if (Kind.Death is { } cry) Sound(cry, 1f, 0.05f);
    }

    public void AddStatus(StatusKind kind, float magnitude, float duration)
    {
        if (!IsAlive || duration <= 0f) return;
        _statuses.RemoveAll(s => s.Kind == kind);
        _statuses.Add(new Status(kind, magnitude, duration));
    }

    /// <summary>A lasting poison, as the footage's foes carry into a scene: one a second for 40 seconds.</summary>
    public void Poison() => AddStatus(StatusKind.Poisoned, 1f, 40f);

    public bool HasStatus(StatusKind kind) => _statuses.Exists(s => s.Kind == kind && s.Left > 0f);

    /// <summary>What a slow leaves of its pace: one less the strongest slow on it.</summary>
    private float SlowShare
    {
        get
        {
            float slow = 0f;
            foreach (var status in _statuses)
                if (status.Kind == StatusKind.Slowed && status.Left > 0f) slow = MathF.Max(slow, status.Magnitude);
            return 1f - Math.Clamp(slow, 0f, 1f);
        }
    }

    /// <summary>How fast it chases now, slowed as it is.</summary>
    public float ChaseSpeedNow => Kind.ChaseSpeed * SlowShare;

    private sealed class Status(StatusKind kind, float magnitude, float left)
    {
        public StatusKind Kind = kind;
        public float Magnitude = magnitude;
        public float Left = left;
    }

    private readonly List<Status> _statuses = new();
    private readonly List<(float At, float Amount)> _stunTaken = new();
    private float _stunReadyAt;
    private int _hitsSinceFlinch = int.MaxValue / 2;

    /// <summary>When a hit last stopped a swing in its telegraph, on the creature's clock.</summary>
    private readonly List<float> _swingStops = new();

    /// <summary>Burns and poisons bite for their magnitude each second, the rest only wear off.</summary>
    private void TickStatuses(float dt)
    {
        for (int i = _statuses.Count - 1; i >= 0; i--)
        {
            var status = _statuses[i];
            float step = MathF.Min(dt, status.Left);
            status.Left -= dt;
            if (status.Kind is StatusKind.Burning or StatusKind.Burn or StatusKind.Poisoned or StatusKind.Bleed && IsAlive)
            {
                Health = MathF.Max(MathF.Min(HealthFloor, Health), Health - status.Magnitude * step);
                if (!IsAlive) Die();
            }
            if (status.Left <= 0f) _statuses.RemoveAt(i);
        }
    }

    // ── Where it is ─────────────────────────────────────────────────────

    public Vector3 Feet => _body.Position;
    public Vector3 Position => _body.Position;
    public Vector3 Velocity => _body.Velocity;
    public bool OnGround => _body.OnGround;

    /// <summary>Where it is drawn: its feet, or a puppet's eased toward what the server last said.</summary>
    public Vector3 VisualFeet { get; private set; }
    public float Height => Kind.Height;
    public float Facing { get; set; }
    public float VisualFacing { get; private set; }

    /// <summary>How much bigger it is drawn for its tier: it grows, but never past a third and a bit.</summary>
    public float VisualScale { get; private set; }

    /// <summary>The body's size against its kind, for a serpent's pieces.</summary>
    public float BodySize => VisualScale * (Kind.Serpent?.Scale ?? 1f);

    /// <summary>A move's clip playing on the body.</summary>
    public AnimationClock Animation { get; } = new();

    public MobState State { get; private set; } = MobState.Idle;

    public float WalkPhase { get; private set; }
    public float WalkIntensity { get; private set; }
    public float SprintBlend { get; set; }
    public float Sidestep { get; private set; }
    public float StanceBlend { get; set; }
    public float WeaponIdleSeconds { get; private set; }

    // ── Clocks the fight reads ──────────────────────────────────────────

    public float FlinchFor { get; private set; }
    public float StunnedFor { get; private set; }
    public float RootedFor { get; private set; }
    /// <summary>The share more every blow takes while a tier's shackle binds it; the binds set and clear it.</summary>
    public float Vulnerable { get; set; }
    public float BreatherFor { get; private set; }

    /// <summary>How long a breather lasts for this creature.</summary>
    public float BreatherSeconds { get; }

    /// <summary>How fast it moves during a breather, against its chase.</summary>
    public float BreatherPace => 1f - CombatTuning.Current.MobBreatherSlow;
    public float EngagedSeconds { get; private set; }
    public float? StunFraction { get; set; }
    public float? StunWindowSeconds { get; set; }

    /// <summary>Whether it has seen a foe since it last stood down.</summary>
    private bool Alerted { get; set; }

    private float AttackTimer { get; set; }
    private float _clock;
    private float _fleeFor;
    private bool _bolting;
    // Seconds since it last looked for a route wider than the near search.
    private float _wideAge = 1f;
    private const float FleeSeconds = 6f;
    private Vector3 _home;
    private Vector3? _wanderTo;
    private float _wanderWait;
    private bool _steered;

    /// <summary>Who it is after: a player, or another creature.</summary>
    public ICombatTarget? Hunting { get; set; }

    /// <summary>Who the fight wishes it after, where the manager picks.</summary>
    public ICombatTarget Prey { get; set; } = null!;

    /// <summary>How far it notices <paramref name="target"/> from: an angler at his line is hard to see.</summary>
    public float NoticeRangeFor(ICombatTarget target)
        => Kind.AggroRange * (target is Core.Player { Fishing: true } ? 0.35f : 1f);

    /// <summary>Whether it sees <paramref name="target"/>: a hunter always does, the rest by a clear line.</summary>
    public bool CanSee(IVoxelSource world, ICombatTarget target)
        => Hunts || ClearSight(world, Feet + new Vector3(0f, Height * 0.8f, 0f), target.Position + new Vector3(0f, Player.Height * 0.8f, 0f));

    /// <summary>
    /// Whether the line between two points passes no block that stops the eye. The cells the line starts
    /// and ends in do not count; glass and leaves let the eye through.
    /// </summary>
    public static bool ClearSight(IVoxelSource world, Vector3 from, Vector3 to)
    {
        var delta = to - from;
        float length = delta.Length();
        if (length < 1e-4f) return true;
        var dir = delta / length;
        int x = (int)MathF.Floor(from.X), y = (int)MathF.Floor(from.Y), z = (int)MathF.Floor(from.Z);
        int endX = (int)MathF.Floor(to.X), endY = (int)MathF.Floor(to.Y), endZ = (int)MathF.Floor(to.Z);
        int stepX = dir.X > 0 ? 1 : -1, stepY = dir.Y > 0 ? 1 : -1, stepZ = dir.Z > 0 ? 1 : -1;
        float tDeltaX = dir.X != 0 ? MathF.Abs(1f / dir.X) : float.PositiveInfinity;
        float tDeltaY = dir.Y != 0 ? MathF.Abs(1f / dir.Y) : float.PositiveInfinity;
        float tDeltaZ = dir.Z != 0 ? MathF.Abs(1f / dir.Z) : float.PositiveInfinity;
        float tMaxX = dir.X != 0 ? ((stepX > 0 ? x + 1 - from.X : from.X - x) * tDeltaX) : float.PositiveInfinity;
        float tMaxY = dir.Y != 0 ? ((stepY > 0 ? y + 1 - from.Y : from.Y - y) * tDeltaY) : float.PositiveInfinity;
        float tMaxZ = dir.Z != 0 ? ((stepZ > 0 ? z + 1 - from.Z : from.Z - z) * tDeltaZ) : float.PositiveInfinity;
        for (int guard = 0; guard < 4096; guard++)
        {
            if (tMaxX < tMaxY && tMaxX < tMaxZ) { if (tMaxX > length) break; x += stepX; tMaxX += tDeltaX; }
            else if (tMaxY < tMaxZ) { if (tMaxY > length) break; y += stepY; tMaxY += tDeltaY; }
            else { if (tMaxZ > length) break; z += stepZ; tMaxZ += tDeltaZ; }
            if (x == endX && y == endY && z == endZ) break;
            var block = world.GetBlock(x, y, z);
            if (Blocks.IsSolid(block) && Blocks.IsOpaque(block)) return false;
        }
        return true;
    }

    /// <summary>How much a block underfoot hurts each second: lava and spikes bite, nothing else does.</summary>
    public static float FloorBite(BlockType block) => block switch
    {
        BlockType.Lava => 40f,
        BlockType.Spikes => 12f,
        _ => 0f,
    };

    /// <summary>The gap from its reach (its box, and a snake's rearing head) to <paramref name="point"/>.</summary>
    public float ReachTo(Vector3 point)
    {
        float half = Kind.Width * 0.5f * VisualScale;
        float top = Height * VisualScale;
        if (Kind.Serpent is not null) top += WorldScale.ToVoxels(SerpentMoves.StrikeUpMetres * BodySize);
        var low = Feet - new Vector3(half, 0f, half);
        var high = Feet + new Vector3(half, top, half);
        return Vector3.Distance(Vector3.Clamp(point, low, high), point);
    }

    /// <summary>Whether its feet are within <paramref name="slackMetres"/> of <paramref name="spot"/>.</summary>
    public bool AtHome(Vector3 spot, float slackMetres)
    {
        var gap = spot - Feet;
        gap.Y = 0f;
        return gap.Length() <= WorldScale.ToVoxels(slackMetres);
    }

    // ── The state machine ──────────────────────────────────────────────

    /// <summary>
    /// One step of the creature against <paramref name="player"/>. True when a blow of its lands this
    /// step; the caller hurts whoever it landed on. <paramref name="loaded"/> false holds it where the
    /// world under it is not there - it neither steers nor falls, though a blow's impulse still carries
    /// it; <paramref name="pin"/> holds it in place while it still fights.
    /// </summary>
    public bool Update(IVoxelSource world, float dt, ICombatTarget player, bool loaded = true, bool pin = false)
    {
        _clock += dt;
        TickClocks(dt);
        // A blow's lead-out runs on while nothing is swung.
        if (!IsBlowing && BlowCue.LeadSeconds > 0f) BlowCue = BlowCue with { LeadAge = BlowCue.LeadAge + dt };
        // A move that takes the body, or a clip that keys the limbs itself, ends a blow still drawn:
        // the body leads out of the cut, and the AI's recovery is kept where it was for after.
        if ((Animation.HoldsBody || Animation.Replaces) && IsBlowing) CutDrawnBlow(CombatTuning.Current.SwingCutLeadSeconds);
        // The body's air as a blow reads it, as the player's: eased over swingAirSeconds, not the bool.
        // A body whose middle is in the water swims: off its feet, it carries the whole air.
        float airOver = CombatTuning.Current.SwingAirSeconds;
        var middle = Feet + new Vector3(0f, Height * VisualScale * 0.5f, 0f);
        _aloft = !OnGround || world.GetBlock((int)MathF.Floor(middle.X), (int)MathF.Floor(middle.Y), (int)MathF.Floor(middle.Z)) == BlockType.Water;
        _air = airOver > 0f ? Math.Clamp(_air + (_aloft ? dt : -dt) / airOver, 0f, 1f) : _aloft ? 1f : 0f;
        BlowCue = BlowCue with { Air = _air, Aloft = _aloft };
        if (!IsAlive)
        {
            State = MobState.Dead;
            if (loaded) Fall(world, dt);
            return false;
        }
        if (IsPuppet)
        {
            EaseVisuals(dt);
            return false;
        }
        bool playerAlive = player.IsAlive;
        if (Body is not null) TendStrikeLift(player, playerAlive, dt);

        bool hit = false;
        bool steered = _steered;
        _steered = false;
        if (Scripted)
        {
            // A story moves it; the creature only serves out a blow the story began, on the blow's
            // own drawn clock: once that has run out, the AI's recovery is left whole for after.
            if (State is MobState.Recover && RecoverDuration > 0f && IsBlowing)
            {
                _drawnRecover = MathF.Min(1f, _drawnRecover + dt / RecoverDuration);
                BlowProgress = RecoverClock(SwingSet, SwingBlow, _drawnRecover);
                if (_drawnRecover >= 1f) CutBlow(RanOutLead);
            }
            if (loaded && !steered && !pin && !Pinned) Fall(world, dt);
            // One no story walks this step is not walking, loaded ground under it or not.
            else if (!steered) WalkIntensity *= MathF.Exp(-10f * dt);
            EaseVisuals(dt);
            return false;
        }

        TendHome();
        var target = Hunting is { IsAlive: true } hunted && !ReferenceEquals(hunted, this) ? hunted : player;
        float distance = Vector3.Distance(Feet, target.Position);
        bool targetAlive = target.IsAlive;
        Vector3 wish = Vector3.Zero;
        float speed = 0f;

        if (StunnedFor > 0f || FlinchFor > 0f || RootedFor > 0f || Seated)
        {
            if (StunnedFor > 0f || FlinchFor > 0f) { WindupProgress = 0f; }
        }
        else switch (State)
        {
            case MobState.Idle:
            case MobState.Wander:
            case MobState.Patrol:
                if (targetAlive && Notices(world, target, distance))
                {
                    Alerted = true;
                    if (Kind.Temper == MobTemper.Skittish)
                    {
                        State = MobState.Flee;
                        _fleeFor = FleeSeconds;
                    }
                    else State = MobState.Chase;
                    break;
                }
                // Out of a fight, nothing of the last one is owed: the venom falls' count and wait go.
                FallCasts = 0;
                FallWait = 0f;
                (wish, speed) = Roam(dt);
                break;
            case MobState.Chase:
            case MobState.Hunt:
            case MobState.Seeking:
            case MobState.Strafe:
            case MobState.Lunge:
                EngagedSeconds += dt;
                if (!targetAlive || Kind.Temper == MobTemper.Peaceful && LastAttacker is null
                    || distance > Kind.AggroRange * 1.6f && !Hunts && !IsBoss)
                {
                    StandDown();
                    break;
                }
                if (Kind.Temper == MobTemper.Skittish && distance < NoticeRangeFor(player))
                {
                    State = MobState.Flee;
                    _fleeFor = FleeSeconds;
                    break;
                }
                float reach = Kind.AttackRange * CombatTuning.Current.MobAttackRangeScale;
                if (ReachTo(target.Position) <= reach && Kind.BaseDamage > 0f)
                {
                    TurnToward(target.Position, dt, 10f);
                    if (AttackTimer <= 0f && BreatherFor <= 0f)
                    {
                        State = MobState.Windup;
                        WindupProgress = 0f;
                        _committed = null;
                        // Blows come an attack interval apart, counted from the windup's start.
                        AttackTimer = Kind.AttackInterval;
                        if (IsBlowing) CutBlow();
                        BeginBlow();
                        // A serpent hisses as it commits to its bite; any other creature gives its voice (a wolf's snarl).
                        if (Body is not null) Sound(Kind.Voice, 0.9f, 0.08f);
                        else Sound(Kind.Voice, 0.85f, 0.1f);
                    }
                    break;
                }
                (wish, speed) = ChaseStep(world, target.Position, dt);
                if (BreatherFor > 0f) speed *= BreatherPace;
                break;
            case MobState.Windup:
            case MobState.Attack:
            case MobState.Striking:
                TurnToward(target.Position, dt, 6f);
                float struckAt = SerpentMoves.StrikeFrom * WindupDuration;
                // A serpent's head is thrown at the strike's share of the windup, and heard there.
                if (Body is not null && WindupProgress < struckAt && WindupProgress + dt >= struckAt) Sound("snake_strike", 0.9f, 0.08f);
                WindupProgress += dt;
                BlowProgress = BlowClock(SwingSet, SwingBlow, WindupProgress / MathF.Max(0.01f, WindupDuration));
                // The blow commits at 0.6 of the windup: whoever is in reach of it then is struck as it lands.
                float slack = CombatTuning.Current.MobHitRangeSlack;
                float commitAt = WindupDuration * 0.6f;
                if (WindupProgress - dt < commitAt && WindupProgress >= commitAt)
                    _committed = targetAlive && ReachTo(target.Position) <= Kind.AttackRange * slack;
                if (WindupProgress < WindupDuration) break;
                // A windup that never passed its commit here is decided as it lands.
                hit = (_committed ?? ReachTo(target.Position) <= Kind.AttackRange * slack) && targetAlive && DelayFor <= 0f;
                _committed = null;
                if (Body is not null) _biteCount++;
                LandBlow();
                break;
            case MobState.Recover:
            case MobState.Cooldown:
            case MobState.Backoff:
            case MobState.Retreating:
                // A move holding the body holds the recovery too: it is served once the move is done.
                if (Animation.HoldsBody) break;
                RecoverFraction = MathF.Min(1f, RecoverFraction + dt / MathF.Max(0.01f, RecoverDuration));
                // The blow is drawn on its own clock, which a story may have run on ahead of the AI's.
                if (IsBlowing)
                {
                    _drawnRecover = MathF.Min(1f, _drawnRecover + dt / MathF.Max(0.01f, RecoverDuration));
                    BlowProgress = RecoverClock(SwingSet, SwingBlow, _drawnRecover);
                    if (_drawnRecover >= 1f)
                    {
                        // The blow runs out; the AI's recovery runs on where it was.
                        CutDrawnBlow(RanOutLead);
                    }
                }
                if (RecoverFraction < 1f) break;
                CutBlow(RanOutLead);
                State = MobState.Chase;
                break;
            case MobState.Flee:
                _fleeFor -= dt;
                if (targetAlive && distance < NoticeRangeFor(player) * 1.5f) _fleeFor = MathF.Max(_fleeFor, 1f);
                if (_fleeFor <= 0f)
                {
                    StandDown();
                    break;
                }
                var away = Feet - target.Position;
                away.Y = 0f;
                if (away.LengthSquared() < 1e-4f) away = new Vector3(MathF.Cos(Facing), 0f, MathF.Sin(Facing));
                wish = Vector3.Normalize(away);
                speed = Kind.Temper == MobTemper.Skittish && !_bolting ? Kind.WalkSpeed : Kind.ChaseSpeed;
                break;
        }

        if (!Pinned && !steered)
        {
            if (pin || !loaded) wish = Vector3.Zero;
            Step(world, wish, speed, dt, loaded);
        }
        EaseVisuals(dt);
        return hit;
    }

    /// <summary>Whether it notices <paramref name="target"/> this step: near enough, and seen.</summary>
    private bool Notices(IVoxelSource world, ICombatTarget target, float distance)
    {
        if (Kind.Temper == MobTemper.Peaceful && LastAttacker is null) return false;
        if (OnlyWhoIsSent && SentAt is not null && !ReferenceEquals(target, SentAt)) return false;
        return distance < NoticeRangeFor(target) && CanSee(world, target);
    }

    /// <summary>Wander about its home, or walk its patrol.</summary>
    private (Vector3 Wish, float Speed) Roam(float dt)
    {
        if (Patrol is { } route)
        {
            State = MobState.Patrol;
            PatrolClock += dt;
            var (at, heading, moving) = route.At(PatrolClock);
            var toward = at - Feet;
            toward.Y = 0f;
            if (toward.Length() > 0.2f) return (Vector3.Normalize(toward), route.Speed);
            if (moving && heading != Vector3.Zero) Facing = MathF.Atan2(heading.Z, heading.X);
            return (Vector3.Zero, 0f);
        }
        if (_wanderTo is { } spot)
        {
            var toward = spot - Feet;
            toward.Y = 0f;
            if (toward.Length() < 0.6f || _body.WalledHorizontally && _random.NextDouble() < 0.05)
            {
                _wanderTo = null;
                _wanderWait = 2f + (float)_random.NextDouble() * 4f;
                State = MobState.Idle;
                return (Vector3.Zero, 0f);
            }
            State = MobState.Wander;
            return (Vector3.Normalize(toward), Kind.WalkSpeed);
        }
        _wanderWait -= dt;
        if (_wanderWait > 0f || Settles) return (Vector3.Zero, 0f);
        float angle = (float)(_random.NextDouble() * MathF.Tau);
        float far = WorldScale.ToVoxels(2f + (float)_random.NextDouble() * 6f);
        _wanderTo = _home + new Vector3(MathF.Cos(angle) * far, 0f, MathF.Sin(angle) * far);
        return (Vector3.Zero, 0f);
    }

    /// <summary>Back to rest: the fight is over, the run of blows and the counts it kept are forgotten.</summary>
    public void StandDown()
    {
        State = MobState.Idle;
        Alerted = false;
        _bolting = false;
        Hunting = null;
        EngagedSeconds = 0f;
        CutBlow();
        _blowsSinceBreath = 0;
        _blows = 0;
        FallCasts = 0;
        FallWait = 0f;
        Aiming = false;
        _route = null;
    }

    /// <summary>Breaks off the fight and runs: it stands down, hunts nobody, and flees.</summary>
    public void BreakAndRun()
    {
        StandDown();
        Hunts = false;
        State = MobState.Flee;
    }

    /// <summary>Wakes it: it is in the fight, as if it had noticed the player.</summary>
    public void Alert()
    {
        if (!IsAlive) return;
        Alerted = true;
        // A shout only sends a skittish creature running.
        if (Kind.Temper == MobTemper.Skittish)
        {
            if (State is not MobState.Flee) _fleeFor = FleeSeconds;
            State = MobState.Flee;
        }
        else if (State is MobState.Idle or MobState.Wander or MobState.Patrol or MobState.Flee) State = MobState.Chase;
    }

    /// <summary>Sets its state outright, for the checks.</summary>
    public void ForceState(MobState state)
    {
        State = state;
        if (state == MobState.Windup)
        {
            WindupProgress = 0f;
            BeginBlowForChecks();
        }
    }

    /// <summary>It may not begin a blow for <paramref name="seconds"/>.</summary>
    public void DelayAttack(float seconds)
    {
        AttackTimer = MathF.Max(AttackTimer, seconds);
        DelayFor = MathF.Max(DelayFor, 0f);
    }

    private float DelayFor { get; set; }

    public void Stagger(float seconds)
    {
        // A boss is never made to flinch.
        if (!IsAlive || seconds <= 0f || IsBoss) return;
        Flinch(seconds);
    }

    public void StunByAbility(float seconds)
    {
        if (!IsAlive || seconds <= 0f) return;
        // A creature is frozen where it stands for the whole of it; a boss is only stunned, for half.
        if (!IsBoss)
        {
            Flinch(seconds);
            return;
        }
        StunnedFor = MathF.Max(StunnedFor, seconds * 0.5f);
        CutBlow();
        WindupProgress = 0f;
        if (State is not (MobState.Flee or MobState.Dead)) State = MobState.Chase;
    }

    public void RootFor(float seconds)
    {
        if (!IsAlive || seconds <= 0f) return;
        RootedFor = MathF.Max(RootedFor, seconds);
        Halt();
    }

    private void TickClocks(float dt)
    {
        HitFlashStrength = MathF.Max(0f, HitFlashStrength - dt / MathF.Max(0.01f, CombatTuning.Current.HitFlashSeconds));
        FlinchFor = MathF.Max(0f, FlinchFor - dt);
        StunnedFor = MathF.Max(0f, StunnedFor - dt);
        RootedFor = MathF.Max(0f, RootedFor - dt);
        HitReactTimer = MathF.Max(0f, HitReactTimer - dt);
        // The breather is taken once the blow's recovery is over, not through it.
        if (State != MobState.Recover) BreatherFor = MathF.Max(0f, BreatherFor - dt);
        AttackTimer = MathF.Max(0f, AttackTimer - dt);
        DelayFor = MathF.Max(0f, DelayFor - dt);
        FallWait = MathF.Max(0f, FallWait - dt);
        TailWhackWait = MathF.Max(0f, TailWhackWait - dt);
        TailFocus = MathF.Max(0f, TailFocus - SerpentMoves.TailFocusDrainPerSecond * dt);
        WeaponIdleSeconds = IsBlowing ? 0f : WeaponIdleSeconds + dt;
        if (Summoned && !float.IsPositiveInfinity(LifeSeconds) && IsAlive)
        {
            LifeSeconds -= dt;
            if (LifeSeconds <= 0f)
            {
                Expired = true;
                Die();
            }
        }
        if (IsAlive) TickStatuses(dt);
    }

    // ── Blows ───────────────────────────────────────────────────────────

    public float WindupProgress { get; private set; }
    public float WindupDuration => MathF.Max(CombatTuning.Current.MinBlowSeconds, Kind.AttackInterval * 0.45f) / (Enraged ? 1.3f : 1f);
    public float RecoverDuration => MathF.Max(0.1f, Kind.AttackInterval * 0.55f);
    public float RecoverFraction { get; private set; }

    // How far the blow's drawn recovery has run: the AI's own recovery, but for a story's, which runs it alone.
    private float _drawnRecover;

    /// <summary>Where the blade is in its blow's table, 0 to 1.</summary>
    public float BlowProgress { get; private set; }

    /// <summary>A blow is on: wound up, or recovering from its landing.</summary>
    public bool IsBlowing { get; private set; }
    public SwingSet SwingSet { get; private set; }
    public int SwingBlow { get; private set; }
    public SwingStyle SwingStyle { get; private set; }
    public SwingCue BlowCue { get; private set; }

    /// <summary>A story's blow is on, begun by <see cref="BeginScriptedSwing"/>.</summary>
    public bool SwingingScripted { get; private set; }

    private int _blows;
    private int _blowsSinceBreath;
    private float _air;
    private bool _aloft;
    private bool? _committed;

    /// <summary>How many blows a creature's run walks before it starts over, for a set: the breather's
    /// count, and at least the opener and the finisher.</summary>
    public static int RunLength(SwingSet set, CombatConfig tuning)
        => Math.Max(Math.Min(2, SwingContact.BlowCount(set)), Math.Max(1, tuning.MobBlowsBeforeBreather));

    /// <summary>Where the <paramref name="blows"/>-th blow falls in a run of <paramref name="run"/> that rests every <paramref name="dial"/>.</summary>
    public static int RunPosition(int blows, int run, int dial)
        => Math.Max(0, blows) % Math.Max(1, Math.Min(run, Math.Max(1, dial)));

    /// <summary>
    /// The blow at <paramref name="position"/> of a walk of <paramref name="run"/> through the chain the
    /// weapon swings in the player's hand: the finisher last, the chain's other blows in turn before it
    /// (a run shorter than the chain drops them from the middle, a longer one repeats them).
    /// </summary>
    public static int RunBlow(SwingSet set, int position, int run, CombatConfig tuning)
    {
        int chain = SwingSets.ChainLength(set, tuning);
        if (position == run - 1 && run > 1) return SwingSets.BlowAt(set, chain - 1, chain);
        return SwingSets.BlowAt(set, position % Math.Max(1, chain - 1), chain);
    }

    /// <summary>
    /// Where the blade is over a windup: at the wind apex at the commit (0.6), at the impact as the
    /// windup ends, moving on evenly between.
    /// </summary>
    public static float BlowClock(SwingSet set, int blow, float windup)
    {
        windup = Math.Clamp(windup, 0f, 1f);
        if (windup <= 0f) return 0f;
        float wind = SwingContact.WindFraction(set, blow);
        float impact = SwingContact.ImpactFraction(set, blow);
        const float commit = 0.6f;
        return windup <= commit ? wind * (windup / commit) : wind + (impact - wind) * ((windup - commit) / (1f - commit));
    }

    /// <summary>Where the blade is over a recovery: from the impact back to the rest.</summary>
    public static float RecoverClock(SwingSet set, int blow, float recover)
    {
        float impact = SwingContact.ImpactFraction(set, blow);
        return impact + (1f - impact) * Math.Clamp(recover, 0f, 1f);
    }

    /// <summary>Begins the next blow of its run with whatever it holds.</summary>
    private void BeginBlow()
    {
        var tuning = CombatTuning.Current;
        var set = SwingSets.Of(Outfit?.MainHand, OffHand);
        // A run of one walks the opener and the finisher by turns: its count runs on past the breather.
        int run = RunLength(set, tuning);
        int blow = RunBlow(set, RunPosition(_blows, run, run), run, tuning);
        SwingSet = set;
        SwingBlow = blow;
        SwingStyle = SwingSets.ContactClass(set, blow);
        IsBlowing = true;
        RecoverFraction = 0f;
        _drawnRecover = 0f;
        BlowProgress = 0f;
        // A blow begun while the last leads out starts from where that one left off, less as the lead-out runs.
        var led = BlowCue;
        var (entry, weight) = led.Last.Kind == EntryKind.Blow && led.LeadAge < led.LeadSeconds
            ? (led.Last, 1f - SwingContact.Ease(led.LeadAge / led.LeadSeconds)) : (default(BlowEntry), 0f);
        BlowCue = new SwingCue(true, set, blow, entry, weight, default, 0f, 0f, default, 0f, 0f, _aloft, ChainLength: run, Air: _air);
    }

    /// <summary>For <see cref="ForceState"/>: a windup wants a blow on.</summary>
    private void BeginBlowForChecks()
    {
        if (!IsBlowing) StartBlowQuietly();
    }

    private void StartBlowQuietly()
    {
        SwingSet = SwingSets.Of(Outfit?.MainHand, OffHand);
        SwingBlow = 0;
        SwingStyle = SwingSets.ContactClass(SwingSet, 0);
        IsBlowing = true;
    }

    /// <summary>The blow landed: it recovers, and after a run it takes a breather.</summary>
    private void LandBlow()
    {
        var tuning = CombatTuning.Current;
        State = MobState.Recover;
        RecoverFraction = 0f;
        _drawnRecover = 0f;
        BlowProgress = RecoverClock(SwingSet, SwingBlow, 0f);
        _blows++;
        _blowsSinceBreath++;
        if (_blowsSinceBreath >= Math.Max(1, tuning.MobBlowsBeforeBreather))
        {
            _blowsSinceBreath = 0;
            BreatherFor = BreatherSeconds;
            if (tuning.MobBlowsBeforeBreather >= 2) _blows = 0;
        }
    }

    /// <summary>The blow is over: nothing is drawn swinging, and the body leads out of where the blow
    /// got to over <paramref name="lead"/> seconds (none: it is simply gone).</summary>
    private void CutBlow(float lead = 0f)
    {
        if (IsBlowing)
            BlowCue = lead > 0f
                ? BlowCue with { Active = false, Last = new BlowEntry(EntryKind.Blow, SwingSet, SwingBlow, BlowProgress, SheathSlot.None), LeadAge = 0f, LeadSeconds = lead }
                : default(SwingCue) with { Air = _air, Aloft = _aloft };
        IsBlowing = false;
        SwingingScripted = false;
        BlowProgress = 0f;
        RecoverFraction = 0f;
        _drawnRecover = 0f;
    }

    /// <summary>Ends the blow drawn, leading out over <paramref name="lead"/>, and keeps the AI's recovery where it was.</summary>
    private void CutDrawnBlow(float lead)
    {
        float recovered = RecoverFraction;
        CutBlow(lead);
        RecoverFraction = recovered;
    }

    /// <summary>How long a blow that ran out leads back to the carry: the two-handed lead for a set struck with both hands.</summary>
    private float RanOutLead => SwingSets.BothHands(SwingSet) ? CombatTuning.Current.SwingLeadSecondsTwoHand : CombatTuning.Current.SwingLeadSecondsOneHand;

    /// <summary>A story's blow: it winds up at once, whatever it was doing.</summary>
    public void BeginScriptedSwing()
    {
        if (!IsAlive) return;
        // A blow begun on one still drawn starts from where that one had got to.
        if (IsBlowing) CutBlow(CombatTuning.Current.SwingCutLeadSeconds);
        State = MobState.Windup;
        WindupProgress = 0f;
        BeginBlow();
        SwingingScripted = true;
    }

    /// <summary>Advances a story's blow; true on the step it lands. It rests in Recover until the story lets it go.</summary>
    public bool SwingScripted(float dt)
    {
        if (!SwingingScripted || State != MobState.Windup) return false;
        WindupProgress += dt;
        BlowProgress = BlowClock(SwingSet, SwingBlow, WindupProgress / MathF.Max(0.01f, WindupDuration));
        if (WindupProgress < WindupDuration) return false;
        State = MobState.Recover;
        RecoverFraction = 0f;
        _drawnRecover = 0f;
        BlowProgress = RecoverClock(SwingSet, SwingBlow, 0f);
        SwingingScripted = false;
        _blows++;
        if (Body is not null) _biteCount++;
        return true;
    }

    // ── Moving ──────────────────────────────────────────────────────────

    private List<Vector3>? _route;
    private float _routeAge;
    private Vector3 _routeGoal;

    public int RouteLength => _route?.Count ?? 0;
    public bool HeldAtEdge { get; private set; }

    /// <summary>Puts its feet down at <paramref name="feet"/>, at rest, off whatever route it was on.</summary>
    public void PlaceFeet(Vector3 feet)
    {
        _body.Position = feet;
        _body.Velocity = Vector3.Zero;
        VisualFeet = feet;
        ClearRoute();
    }

    private void ClearRoute()
    {
        _route = null;
        _routeAge = 0f;
        HeldAtEdge = false;
    }

    /// <summary>One physics step toward the wish: walking, falling, stepping up and hopping.</summary>
    private void Step(IVoxelSource world, Vector3 wish, float speed, float dt, bool loaded = true)
    {
        var v = _body.Velocity;
        if (HitReactTimer > 0f)
        {
            // A knocked creature slides out the blow before it walks again.
            float drag = MathF.Exp(-4f * dt);
            v.X *= drag;
            v.Z *= drag;
        }
        else if (_leapFor > 0f)
        {
            // A leap keeps its momentum until it is down.
        }
        else
        {
            float slow = SlowShare;
            wish = HoldAtEdge(world, wish);
            if (wish != Vector3.Zero) TurnToward(Feet + wish, dt, 8f);
            // A serpent goes where its head points, never sideways.
            if (Kind.Serpent != null && wish != Vector3.Zero) wish = new Vector3(MathF.Cos(Facing), 0f, MathF.Sin(Facing));
            v.X = wish.X * speed * slow;
            v.Z = wish.Z * speed * slow;
        }
        // Where the world under it is not there, it keeps its height: a blow still carries it, but it does not fall.
        v.Y = loaded ? MathF.Max(v.Y + Gravity * dt, TerminalVelocity) : 0f;
        _body.Velocity = v;
        var before = Feet;
        // It steps up a ledge from its feet, not from the top of a hop: a hop clears ClimbCeiling and never four.
        float stepHeight = _body.StepHeight;
        if (!_body.OnGround) _body.StepHeight = 0f;
        _body.Move(world, _body.Velocity * dt);
        _body.StepHeight = stepHeight;
        if (_body.WalledHorizontally && _body.OnGround && wish != Vector3.Zero && !NoHop && _leapFor <= 0f)
            _body.Velocity = _body.Velocity with { Y = HopSpeed };
        TendLeap(dt);
        Stride(before, speed, dt);
        TakeFloorBite(world, dt);
    }

    /// <summary>Falls where it stands.</summary>
    private void Fall(IVoxelSource world, float dt)
    {
        var v = _body.Velocity;
        if (_leapFor <= 0f)
        {
            v.X = 0f;
            v.Z = 0f;
        }
        v.Y = MathF.Max(v.Y + Gravity * dt, TerminalVelocity);
        _body.Velocity = v;
        _body.Move(world, _body.Velocity * dt);
        TendLeap(dt);
        WalkIntensity *= MathF.Exp(-10f * dt);
    }

    /// <summary>A wish that would carry it off a drop too deep, or onto a biting floor, is held at the edge.</summary>
    private Vector3 HoldAtEdge(IVoxelSource world, Vector3 wish)
    {
        HeldAtEdge = false;
        if (wish == Vector3.Zero || !_body.OnGround) return wish;
        var ahead = Feet + wish * (Kind.Width * 0.5f + 0.6f);
        int x = (int)MathF.Floor(ahead.X), z = (int)MathF.Floor(ahead.Z), y = (int)MathF.Floor(Feet.Y);
        for (int down = 1; down <= MobPath.MaxDrop + 1; down++)
        {
            var block = world.GetBlock(x, y - down, z);
            if (block == BlockType.Water || FloorBite(block) > 0f) break;
            if (Blocks.IsSolid(block)) return wish;
        }
        if (Blocks.IsSolid(world.GetBlock(x, y, z))) return wish;
        HeldAtEdge = true;
        return Vector3.Zero;
    }

    private void TakeFloorBite(IVoxelSource world, float dt)
    {
        if (!_body.OnGround) return;
        var under = world.GetBlock((int)MathF.Floor(Feet.X), (int)MathF.Floor(Feet.Y - 0.05f), (int)MathF.Floor(Feet.Z));
        float bite = FloorBite(under);
        if (bite <= 0f) return;
        Health = MathF.Max(MathF.Min(HealthFloor, Health), Health - bite * dt);
        if (!IsAlive) Die();
    }

    /// <summary>Turns the walk wheel by the ground actually covered.</summary>
    private void Stride(Vector3 before, float speed, float dt)
    {
        var travelled = Feet - before;
        travelled.Y = 0f;
        float carried = travelled.Length();
        if (StridesAsTheCaptain)
        {
            // A held person walks to the captain's own gait at the pace it is making.
            float groundSpeed = carried / MathF.Max(dt, 1e-4f);
            WalkPhase += carried * MathF.Tau / (2f * Player.StrideLength(Player.RunBlendAt(groundSpeed)));
            WalkIntensity += (Player.WalkIntensityAt(groundSpeed) - WalkIntensity) * (1f - MathF.Exp(-10f * dt));
            return;
        }
        WalkPhase += carried * MathF.Tau / WorldScale.ToVoxels(Kind.StrideMetres);
        float pace = Math.Clamp(carried / MathF.Max(dt, 1e-4f) / MathF.Max(Kind.WalkSpeed, 0.01f), 0f, 1.5f);
        WalkIntensity += (pace - WalkIntensity) * (1f - MathF.Exp(-10f * dt));
    }

    /// <summary>Walks the route to <paramref name="goal"/>, asking for one when the straight way is blocked.</summary>
    private (Vector3 Wish, float Speed) ChaseStep(IVoxelSource world, Vector3 goal, float dt)
    {
        _routeAge += dt;
        _wideAge += dt;
        var straight = goal - Feet;
        bool above = straight.Y > StepHeight;
        straight.Y = 0f;
        float speed = Kind.ChaseSpeed;
        if ((_body.WalledHorizontally || above || HeldAtEdge) && (_route is null || _routeAge > 1f
            || Vector3.DistanceSquared(goal, _routeGoal) > 4f))
        {
            List<Vector3>? found = MobPath.Find((x, y, z) => world.GetBlock(x, y, z), Feet, goal, Height, Kind.Width);
            // Nothing near: it looks again, wider, rather than leaning on the wall - once a second at most,
            // keeping the way it has between looks.
            if (found is null && _wideAge >= 1f)
            {
                _wideAge = 0f;
                found = MobPath.Find((x, y, z) => world.GetBlock(x, y, z), Feet, goal, Height, Kind.Width, MobPath.WideBudget, MobPath.WideRange);
            }
            else if (found is null) found = _route;
            _route = found;
            _routeAge = 0f;
            _routeGoal = goal;
        }
        if (_route is { Count: > 0 } route)
        {
            var next = route[0] - Feet;
            next.Y = 0f;
            if (next.Length() < 0.5f)
            {
                route.RemoveAt(0);
                if (route.Count == 0) _route = null;
            }
            else return (Vector3.Normalize(next), speed);
        }
        if (straight.LengthSquared() < 1e-4f) return (Vector3.Zero, 0f);
        // It stands off at arm's length rather than walking into whoever it fights.
        if (straight.Length() < Kind.AttackRange * CombatTuning.Current.MobStandoffFraction) return (Vector3.Zero, 0f);
        var wish = Vector3.Normalize(straight) + Separation with { Y = 0f };
        return wish.LengthSquared() > 1e-6f ? (Vector3.Normalize(wish), speed) : (Vector3.Zero, 0f);
    }

    /// <summary>Walks toward <paramref name="target"/> at <paramref name="speed"/> for a story.</summary>
    public void Stalk(IVoxelSource world, Vector3 target, float speed, float dt)
    {
        var toward = target - Feet;
        toward.Y = 0f;
        float distance = toward.Length();
        var wish = distance > 0.05f ? toward / distance : Vector3.Zero;
        // One step may not carry it past the point.
        float pace = MathF.Min(speed, distance / MathF.Max(dt, 1e-4f));
        _steered = true;
        if (Pinned) return;
        Step(world, wish, pace, dt);
    }

    /// <summary>Drives it along <paramref name="direction"/> at <paramref name="speed"/>: a charge.</summary>
    public void Drive(IVoxelSource world, Vector3 direction, float speed)
    {
        const float dt = 1f / 60f;
        var flat = direction with { Y = 0f };
        var wish = flat.LengthSquared() > 1e-6f ? Vector3.Normalize(flat) : Vector3.Zero;
        _steered = true;
        if (Pinned) return;
        var v = _body.Velocity;
        v.X = wish.X * speed;
        v.Z = wish.Z * speed;
        v.Y = MathF.Max(v.Y + Gravity * dt, TerminalVelocity);
        _body.Velocity = v;
        var before = Feet;
        _body.Move(world, _body.Velocity * dt);
        if (wish != Vector3.Zero) Facing = MathF.Atan2(wish.Z, wish.X);
        Stride(before, speed, dt);
    }

    /// <summary>Steps its body for the checks, as the manager would: it falls and slides under what it carries.</summary>
    public void MoveForChecks(IVoxelSource world, float dt)
    {
        if (Pinned || RootedFor > 0f)
        {
            _body.Velocity = _body.Velocity with { X = 0f, Z = 0f };
            RootedFor = MathF.Max(0f, RootedFor - dt);
        }
        var v = _body.Velocity;
        v.Y = MathF.Max(v.Y + Gravity * dt, TerminalVelocity);
        _body.Velocity = v;
        _body.Move(world, _body.Velocity * dt);
    }

    /// <summary>Stops where it stands.</summary>
    public void Halt()
    {
        _body.Velocity = _body.Velocity with { X = 0f, Z = 0f };
        WalkIntensity *= 0.5f;
        _route = null;
    }

    /// <summary>Turns toward a point, at most <paramref name="rate"/> radians a second.</summary>
    public void TurnToward(Vector3 point, float dt = 1f, float rate = 8f)
    {
        var toward = point - Feet;
        if (toward.X * toward.X + toward.Z * toward.Z < 1e-4f) return;
        float want = MathF.Atan2(toward.Z, toward.X);
        float gap = MathF.IEEERemainder(want - Facing, MathF.Tau);
        // A serpent's head turns no faster than its plan's cap.
        float most = (Kind.Serpent is { } plan ? MathF.Min(rate, plan.TurnRate) : rate) * dt;
        Facing = MathF.IEEERemainder(Facing + Math.Clamp(gap, -most, most), MathF.Tau);
    }

    /// <summary>Puts it down at a spot, at rest.</summary>
    public void PlaceAt(Vector3 feet) => PlaceFeet(feet);

    /// <summary>A pull on it across the ground.</summary>
    public void Yank(Vector3 velocityXZ)
    {
        if (Pinned || !IsAlive) return;
        _body.Velocity = new Vector3(velocityXZ.X, _body.Velocity.Y, velocityXZ.Z);
        HitReactTimer = MathF.Max(HitReactTimer, 0.25f);
    }

    /// <summary>Thrown straight up at <paramref name="metresPerSecond"/>.</summary>
    public void ThrowUp(float metresPerSecond)
    {
        if (Pinned || !IsAlive) return;
        _body.Velocity = _body.Velocity with { Y = WorldScale.ToVoxels(metresPerSecond) };
    }

    /// <summary>Flung by a trap.</summary>
    public void Fling(Vector3 velocity)
    {
        if (Pinned || !IsAlive) return;
        _body.Velocity = velocity;
        HitReactTimer = MathF.Max(HitReactTimer, 0.4f);
    }

    private void EaseVisuals(float dt)
    {
        // A creature of this game's own is drawn where and as it faces; only a puppet eases toward the server's.
        if (!IsPuppet) { VisualFeet = Feet; VisualFacing = Facing; }
        else
        {
            VisualFeet = Vector3.Lerp(VisualFeet, Feet, 1f - MathF.Exp(-14f * dt));
            float gap = MathF.IEEERemainder(Facing - VisualFacing, MathF.Tau);
            VisualFacing = MathF.IEEERemainder(VisualFacing + gap * (1f - MathF.Exp(-14f * dt)), MathF.Tau);
        }
        if (Body is { } snake)
            snake.Advance(VisualFeet, Facing, BodySize, WalkPhase, WalkIntensity, SerpentPoseNow(), dt);
    }

    /// <summary>Plays a sound at it, through whoever listens.</summary>
    private void Sound(string name, float volume, float spread) => Sounded?.Invoke(name, Feet, volume, spread);

    // ── The serpent ─────────────────────────────────────────────────────

    /// <summary>The serpent's body, for a creature built as one.</summary>
    public SerpentBody? Body { get; }
    public int FallCasts { get; set; }
    public float FallWait { get; set; }
    public float TailWhackWait { get; set; }
    public float TailFocus { get; set; }

    /// <summary>How high its head is carried to reach a player standing high, in shares of a rise.</summary>
    public float StrikeLift { get; private set; }

    /// <summary>Whether it carries its head raised: in a fight, in a move's clip or travelling; only one lying idle has it down.</summary>
    public bool Rearing => IsAlive && (State != MobState.Idle || Animation.Clip is not null || WalkIntensity > 0.1f);

    private int _biteCount;
    private int _run;

    /// <summary>The head's pose now, from its state, its clip and its lift.</summary>
    public SerpentPose SerpentPoseNow()
    {
        // One lying idle keeps its head on the ground.
        if (!Rearing) return SerpentPose.Flat;
        var clip = Animation.Clip;
        float reachMetres = Kind.AttackRangeMetres * CombatTuning.Current.MobAttackRangeScale;
        var moment = new SerpentMoment(IsAlive, State, WindupProgress / MathF.Max(0.01f, WindupDuration), RecoverFraction, _biteCount,
            clip?.Id ?? "", clip is null ? 0f : Animation.Progress, reachMetres, StrikeLift);
        return SerpentMoves.PoseOf(moment);
    }

    /// <summary>Carries the head up toward a player standing above it, and down again when he is not.</summary>
    private void TendStrikeLift(ICombatTarget player, bool playerAlive, float dt)
    {
        float want = 0f;
        if (playerAlive && State != MobState.Idle)
        {
            float above = player.Position.Y - Feet.Y - Height * BodySize;
            float rise = WorldScale.ToVoxels(SerpentMoves.RaisedRise * BodySize);
            if (above > 0f && Vector3.Distance(player.Position with { Y = 0f }, Feet with { Y = 0f }) < WorldScale.ToVoxels(SerpentMoves.LiftNearMetres) * BodySize)
                want = MathF.Min(above / MathF.Max(0.01f, rise), WorldScale.ToVoxels(SerpentMoves.StrikeUpMetres) / MathF.Max(0.01f, rise));
        }
        float most = SerpentMoves.LiftPerSecond / MathF.Max(0.01f, SerpentMoves.RaisedRise) * dt;
        StrikeLift += Math.Clamp(want - StrikeLift, -most, most);
    }

    /// <summary>A blow near the tail scores toward its whack; any other halves the score.</summary>
    private void NoteBlowOnSnake(ICombatTarget? source)
    {
        if (Body is not { Ready: true } snake || source is null) return;
        if (snake.NearestIsTail(source.Position)
            && Vector3.Distance(source.Position, snake.WhackPivot) <= WorldScale.ToVoxels(SerpentMoves.TailFocusReachMetres) * BodySize)
            TailFocus += 1f;
        else TailFocus *= SerpentMoves.TailFocusSlack;
    }
}
