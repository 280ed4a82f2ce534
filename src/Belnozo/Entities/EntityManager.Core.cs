using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// What the manager keeps and the frame it runs: the mobs, the shots, the spears, the ground's
/// drops and every short-lived thing a fight leaves about, and the one tick that moves them.
/// </summary>
public sealed partial class EntityManager
{
    private readonly List<Mob> _mobs = new();
    private readonly List<FxParticle> _particles = new();
    private readonly List<DroppedItem> _drops = new();
    private readonly List<Projectile> _projectiles = new();
    private readonly List<ThrownSpear> _spears = new();
    private readonly List<SpikeGhost> _spikeGhosts = new();
    private readonly List<VenomZone> _venomZones = new();
    private readonly List<TerrainScar> _scars = new();
    private readonly List<GroundMark> _marks = new();
    private readonly List<TracerSegment> _tracers = new();
    private readonly List<FloatingText> _texts = new();
    private readonly List<ChainLink> _chains = new();
    private readonly List<PendingRing> _rings = new();
    private readonly List<PendingWail> _wails = new();
    private readonly List<Tether> _tethers = new();
    private readonly List<Puddle> _puddles = new();
    private readonly List<Burrowed> _burrowed = new();
    private readonly List<ChargeHook> _chargeHooks = new();
    private readonly List<AnimEvent> _fired = new();
    private readonly Dictionary<Mob, int> _huntedBy = new();
    private readonly Dictionary<Player, float> _feedbackCool = new();
    private readonly Dictionary<Player, SwingTrack> _tracks = new();
    private readonly List<Player> _calm = new();
    private readonly HashSet<Player> _calmSet = new();
    private readonly HashSet<Mob> _calmSpared = new();
    private readonly HashSet<Player> _stunSaid = new();
    private readonly Player[] _alone = new Player[1];
    private readonly Dictionary<string, MobKind> _namedKinds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<MobSpecies, MobKind> _designedKinds = new();

    // The strike memory of the swing being tracked; swapped in and out per captain by SwapTrack.
    private int _trackedSwingId = -1;
    private HashSet<Mob> _struckRight = new();
    private HashSet<Mob> _struckLeft = new();
    private StruckBlow _trackedStrike = new(1f, 1f, false);

    /// <summary>The most floating words kept at once; the oldest make way.</summary>
    private const int MaxTexts = 96;

    /// <summary>How fast a floating word rises, in metres a second.</summary>
    private const float TextRiseMetres = 0.8f;

    public EntityManager(VoxelWorld world, ItemDatabase items, int seed, MobDatabase? mobs = null)
    {
        _world = world;
        _items = items;
        _random = new Random(seed);
        _mobs_designs = mobs!;
    }

    // ── What callers read ─────────────────────────────────────────────────

    public List<Mob> Mobs => _mobs;
    // The readers sweep what a kit took back before they answer.
    public IReadOnlyList<DroppedItem> Drops { get { SweepPutDown(); return _drops; } }
    public IReadOnlyList<Projectile> Projectiles => _projectiles;
    public IReadOnlyList<ThrownSpear> Spears { get { SweepPutDown(); return _spears; } }
    public IReadOnlyList<FxParticle> Particles => _particles;
    public IReadOnlyList<FloatingText> Texts => _texts;
    public IReadOnlyList<ChainLink> Chains => _chains;
    public IReadOnlyList<GroundMark> Marks => _marks;
    public IReadOnlyList<TracerSegment> Tracers => _tracers;

    /// <summary>No wild creature is born while this is set; placed ones still come.</summary>
    public bool SuppressWildSpawns { get; set; }

    /// <summary>Whether a move's terrain damage is written into the world (and healed later) rather than only shown.</summary>
    public bool TearsTheGround { get; set; } = true;

    /// <summary>The rulings the wild is born under.</summary>
    public WildBalance Balance { get; init; } = WildBalance.Shipped;

    /// <summary>Whether a hostile creature near the player is fighting him this frame.</summary>
    public bool PlayerInCombat { get; private set; }

    /// <summary>The worst time each slice of a party's tick has taken.</summary>
    public PartyProfile Profile { get; } = new();

    /// <summary>Cells a move may not tear up: a puppet's mould, a doorway.</summary>
    public Func<int, int, int, bool>? LockedCell { get; set; }

    /// <summary>Whether a column is fenced off from the wild: owned land and its margin, where no wild creature is born.</summary>
    public Func<int, int, bool>? HomesteadFence { get; set; }

    /// <summary>Where a shooter's muzzle stands, as its drawn body holds the piece; null for no muzzle.</summary>
    public Func<Mob, Vector3?>? MuzzleLocator { get; set; }

    /// <summary>A creature died and was taken off the field.</summary>
    public event Action<Mob>? MobKilled;

    /// <summary>A heavy landing shook the ground: where, and how hard the camera should feel it.</summary>
    public event Action<Vector3, float>? SlamLanded;

    /// <summary>One stretch of a ball's flight, drawn as a fading line.</summary>
    public struct TracerSegment
    {
        public Vector3 From;
        public Vector3 To;
        public float Age;
    }

    // ── The frame ─────────────────────────────────────────────────────────

    /// <summary>
    /// One frame of a world simulated against one player: spawning round him, the mobs, their
    /// moves, the shots and spears, the ground's drops and everything that fades.
    /// </summary>
    public void Update(float dt, Player player)
    {
        if (PuppetsOnly)
        {
            UpdatePuppets(dt, player);
            return;
        }

        SweepPutDown();
        TickTexts(dt);
        _danceIn -= dt;
        _dancing = _danceIn <= 0f;
        if (_dancing) _danceIn = DanceEvery;

        IReadOnlyList<Player> here = PlayersOf(player);
        TickSpawningMany(dt, here);
        TickMobs(dt, player);
        TickAnimations(dt, player);
        TickSmashDust(dt, player);
        TickProjectiles(dt, player);
        TickSpears(dt, player);
        TickDropsMany(dt, here);
        TickParticles(dt);
        TickMarks(dt);
        TickScars(dt);
        TickRings(dt, player);
        TickWails(dt);
        TickTethers(dt, player);
        TickChargeHooks(dt);
        SayWhatTheGuardDid(player);
    }

    /// <summary>
    /// Every mob one step: who it hunts, its moves, its walk and its blow, its shots; then the
    /// fallen are collected and those left behind retired.
    /// </summary>
    private void TickMobs(float dt, Player player)
    {
        CountTheHunted();
        bool inCombat = false;
        float hearing = WorldScale.ToVoxels(40f);
        foreach (Mob mob in _mobs.ToArray())
        {
            // A mob taken off by another's turn this frame is not stepped.
            if (!_mobs.Contains(mob)) continue;
            // Open sky over the world's top is there where a story's walls stand in it, and for a creature a story
            // holds there: nothing under it waits to load.
            bool loaded = mob.Feet.Y >= VoxelWorld.Height && (_world.Walls is not null || mob.Scripted) || _world.IsLoaded((int)MathF.Floor(mob.Feet.X), (int)MathF.Floor(mob.Feet.Y), (int)MathF.Floor(mob.Feet.Z));
            if (mob.IsPuppet || !mob.IsAlive)
            {
                mob.Update(_world, dt, player, loaded);
                continue;
            }

            Player prey = _party != null ? PreyFor(mob) ?? player : player;
            mob.Prey = prey;
            if (!mob.Persistent && Departed(mob, prey))
            {
                Dismiss(mob);
                continue;
            }

            ICombatTarget quarry = Quarry(mob, prey) ?? prey;
            bool preyAlive = prey.IsAlive && !Shields(prey, mob);
            // A calm captain left as the only prey is nobody to hunt: the creature stands down on them.
            if (ReferenceEquals(quarry, prey) && prey.IsAlive && !preyAlive && IsCalm(prey)) quarry = new Unhunted(prey);
            mob.Hunting = quarry is Unhunted ? null : quarry;
            mob.Separation = ComputeSeparation(mob, _mobs);

            // The moves go first: a charge steers the body, and the step below then leaves it be.
            // A scripted creature starts no move of its own, but a charge it was set on runs its course.
            if (!mob.Ally && (!mob.Scripted || mob.ChargeTime > 0f)) DriveAbilities(mob, dt, prey, preyAlive);
            if (mob.Update(_world, dt, quarry, loaded)) LandBlow(mob, prey);
            // Only a creature with something to shoot aims and fires.
            if (!mob.Ally && mob.Shoots != RangedStyle.None && quarry is not Mob { Settles: true }) DriveRanged(mob, dt, prey, preyAlive);
            SpreadTheWord(mob, preyAlive);
            if (mob.Body is not null) ShoveFromBody(mob, prey);
            if (_dancing && mob.StunnedFor > 0f) DanceOver(mob);

            inCombat |= mob.IsAlive && !mob.Ally && !mob.Defends
                && (mob.Hunting is null || ReferenceEquals(mob.Hunting, player))
                && Vector3.Distance(mob.Position, player.Position) < hearing
                && mob.State is MobState.Chase or MobState.Windup or MobState.Recover;
        }
        PlayerInCombat = inCombat;

        // The fallen: paid for where nobody has paid, burst, and taken off the field.
        foreach (Mob mob in _mobs.ToArray())
        {
            if (mob.IsAlive || mob.IsPuppet) continue;
            if (!mob.Reaped && KillerOf(mob, player) is { } killer) OnKilled(mob, killer);
            // A kin that only ran out of time bursts for nobody.
            if (mob.BurstsOnDeath && !mob.Expired) KinBurst(mob, player);
            SpawnDeathBurst(mob);
            Dismiss(mob);
            // A kill that was paid was told when it was paid.
            if (!mob.Reaped) MobKilled?.Invoke(mob);
        }
    }

    /// <summary>A calm captain as a creature's step sees them: where they stand, and nobody to fight.</summary>
    private sealed class Unhunted(Player player) : ICombatTarget
    {
        public Vector3 Position => player.Position;
        public float Health => 0f;
        public float MaxHealth => player.MaxHealth;
        public bool IsAlive => false;
        public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source) { }
        public void Heal(float amount) { }
        public void AddStatus(StatusKind kind, float magnitude, float duration) { }
    }

    /// <summary>A mob's blow lands on whoever it was swinging at, unless the calm or the ground shields them.</summary>
    private void LandBlow(Mob mob, Player prey)
    {
        ICombatTarget victim = mob.Hunting is { IsAlive: true } hunted && !ReferenceEquals(hunted, mob) ? hunted : prey;
        if (!victim.IsAlive || victim is Player shielded && Shields(shielded, mob)) return;
        CombatConfig tuning = CombatTuning.Current;
        Vector3 away = Vector3.Normalize(SafeDirection(mob.Position, victim.Position));
        Vector3 knock = away * (tuning.KnockbackBackBlocks * 0.5f) + new Vector3(0f, tuning.KnockbackUpBlocks, 0f);
        float before = victim.Health;
        victim.ApplyDamage(mob.Damage, knock, mob);
        ShowDamageTaken(victim, victim.Position, before - victim.Health);
    }

    /// <summary>
    /// The push that keeps a pack from standing in one block: away from every living mob
    /// closer than the two bodies are wide, the harder the closer.
    /// </summary>
    public static Vector3 ComputeSeparation(Mob mob, IReadOnlyList<Mob> others)
    {
        Vector3 push = Vector3.Zero;
        int self = -1;
        for (int i = 0; i < others.Count; i++)
        {
            if (ReferenceEquals(others[i], mob)) { self = i; break; }
        }
        for (int i = 0; i < others.Count; i++)
        {
            Mob other = others[i];
            if (ReferenceEquals(other, mob) || !other.IsAlive) continue;
            // Room for both bodies and a little over, so a pack spreads round rather than touching.
            float room = (mob.Kind.Width + other.Kind.Width) * 0.75f;
            var apart = new Vector3(mob.Feet.X - other.Feet.X, 0f, mob.Feet.Z - other.Feet.Z);
            float distance = apart.Length();
            if (distance >= room) continue;
            Vector3 away;
            if (distance > 1e-3f)
            {
                away = apart / distance;
            }
            else
            {
                // Two on the very same spot part along a line their places in the list pick, each
                // the opposite way from the other.
                int low = Math.Min(self, i), high = Math.Max(self, i);
                float angle = low * 2.39996f + high * 0.7f + (self < i ? 0f : MathF.PI);
                away = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            }
            push += away * (2f * (room - distance) / room);
        }
        return push;
    }

    // ── Who is on the field ───────────────────────────────────────────────

    /// <summary>
    /// Puts a mob of <paramref name="kind"/> down at <paramref name="feet"/>; a persistent one
    /// stays when everyone has walked away, a wild one is retired with distance.
    /// </summary>
    public Mob SpawnAt(MobKind kind, Vector3 feet, int tier = 1, bool persistent = false,
        (float Health, float Damage, float Xp)? scales = null)
    {
        var mob = new Mob(kind, feet, tier, _random, scales) { Persistent = persistent };
        Enrol(mob);
        return mob;
    }

    /// <summary>Sends a mob away without a death: no pay, no burst; its moves still pending go with it.</summary>
    public void Dismiss(Mob mob)
    {
        if (!_mobs.Remove(mob)) return;
        _wails.RemoveAll(w => w.Mob == mob);
        _chargeHooks.RemoveAll(h => h.Mob == mob);
        _huntedBy.Remove(mob);
    }

    /// <summary>Clears every mob off the field, and the moves and bonds they left pending.</summary>
    public void ClearMobs()
    {
        while (_tethers.Count > 0) Untether(_tethers.Count - 1, null);
        // The host's puppets are the host's to take off; only this game's own creatures go.
        _mobs.RemoveAll(m => !m.IsPuppet);
        _wails.Clear();
        _venomZones.Clear();
        _chargeHooks.Clear();
        _huntedBy.Clear();
        _calmSpared.Clear();
        _chains.Clear();
        _rings.RemoveAll(r => !r.FromPlayer);
        _projectiles.RemoveAll(p => p.Shooter != null);
    }

    /// <summary>Dresses a mob as its design: the armour it wears, what it holds and what its off hand carries.</summary>
    public void ApplyDesign(Mob mob, MobBlueprint print)
    {
        var outfit = new Equipment();
        MobDatabase.Dress(outfit, print, _items);
        mob.Outfit = outfit;
        mob.OffHand = print.OffHandItemId.Length > 0 ? _items.Find(print.OffHandItemId) : null;
        mob.KinPrint = print;
        // The design's own drop table, where no spawner gave the creature one.
        if (mob.LootTable == null && print.Loot.Count > 0) mob.LootTable = print.Loot.ToList();
    }

    /// <summary>The ring tier of the ground at a column.</summary>
    public int TierFor(int x, int z) => WorldRings.TierAt(x, z);

    // ── Kinds by name ─────────────────────────────────────────────────────

    /// <summary>
    /// The kind an id stands for: its design where the library holds one, else the built-in
    /// species of that name; null for a name neither knows.
    /// </summary>
    public static MobKind? ResolveNamed(MobDatabase? mobs, string id)
    {
        bool plain = Enum.TryParse(id, true, out MobSpecies species) && species != MobSpecies.Designed;
        if (mobs?.Find(id) is { } print)
        {
            // A world boss is fought in its own scene, never stood up by name.
            return print.IsWorldBoss ? null : MobKind.FromBlueprint(print, plain ? species : null);
        }
        foreach (MobKind kind in MobKind.All)
        {
            if (plain && kind.Species == species || string.Equals(kind.Name, id, StringComparison.OrdinalIgnoreCase))
            {
                return kind;
            }
        }
        return null;
    }

    /// <inheritdoc cref="ResolveNamed(MobDatabase?, string)"/>
    public MobKind? ResolveNamed(string id) => ResolveNamed(_mobs_designs, id);

    /// <summary>A built-in kind as the library designs it, or as it was where no design stands for it.</summary>
    internal MobKind Designed(MobKind builtIn) => DesignOf(_mobs_designs, builtIn);

    private static MobKind DesignOf(MobDatabase? mobs, MobKind builtIn)
        => mobs?.ForSpecies(builtIn.Species) is { } print ? MobKind.FromBlueprint(print, builtIn.Species) : builtIn;

    /// <summary>Every kind the wild of a biome is born from, each once.</summary>
    public static IReadOnlyList<MobKind> WildKinds(Biome biome, MobDatabase? mobs)
    {
        var kinds = new List<MobKind>();
        string[] named = BiomeRules.Mobs(biome);
        if (named.Length > 0)
        {
            foreach (string id in named)
            {
                if (ResolveNamed(mobs, id) is { } kind && !kinds.Contains(kind)) kinds.Add(kind);
            }
            return kinds;
        }
        foreach (MobKind builtIn in MobKind.ForBiome(biome))
        {
            MobKind kind = DesignOf(mobs, builtIn);
            if (!kinds.Contains(kind)) kinds.Add(kind);
        }
        return kinds;
    }

    /// <summary>
    /// One try at a wild birth round <paramref name="origin"/>: a spot in the ring past his
    /// sight, on dry open ground nobody else is looking at, and a creature its biome draws
    /// and keeps. Says whether one was born.
    /// </summary>
    private bool TrySpawnNear(Player origin, int near)
    {
        float angle = (float)(_random.NextDouble() * MathF.Tau);
        float distance = SpawnMinRange + (float)_random.NextDouble() * (SpawnMaxRange - SpawnMinRange);
        float x = origin.Position.X + MathF.Cos(angle) * distance;
        float z = origin.Position.Z + MathF.Sin(angle) * distance;
        if (_party != null && InSightOfAnother(x, z)) return false;
        if (_calm.Count > 0 && InCalmReach(x, z)) return false;

        int bx = (int)MathF.Floor(x), bz = (int)MathF.Floor(z);
        if (_world.FeatureAt(bx, bz) || HomesteadFence?.Invoke(bx, bz) == true) return false;
        int natural = _world.Generator.NaturalHeight(bx, bz);
        if (SurfaceUnder(bx, natural + 8, bz, 24) is not int top) return false;
        // Only open air a body stands in, never water or a roof over the ground.
        for (int up = 1; up <= 2; up++)
        {
            BlockType above = _world.GetBlock(bx, top + up, bz);
            if (above != BlockType.Air) return false;
        }

        Biome biome = _world.Generator.GetBiome(bx, bz);
        // A list the Gamemaker wrote for a biome is his: the rulings take neither room nor draws out of it.
        bool his = BiomeRules.Mobs(biome).Length > 0;
        if (near >= (his ? WildCapPerPlayer : Balance.CapIn(biome, WildCapPerPlayer))) return false;
        MobKind? drawn = DrawWild(biome);
        if (drawn is null || !his && !Balance.Keeps(biome, drawn.Species, _random)) return false;
        MobKind kind = Balance.Adjusted(biome, drawn);
        var mob = new Mob(kind, new Vector3(bx + 0.5f, top + 1f, bz + 0.5f), TierFor(bx, bz), _random,
            WorldRings.MobScalesAt(bx, bz)) { Persistent = false };
        Enrol(mob);
        return true;
    }

    /// <summary>One draw from a biome's table: its named creatures where it lists them, else its built-in kinds as designed.</summary>
    private MobKind? DrawWild(Biome biome)
    {
        string[] named = BiomeRules.Mobs(biome);
        if (named.Length > 0)
        {
            string id = named[_random.Next(named.Length)];
            return NamedKind(id);
        }
        MobKind[] table = MobKind.ForBiome(biome);
        return table.Length == 0 ? null : DesignedKind(table[_random.Next(table.Length)]);
    }

    /// <summary>The player hears what his guard met: a stun said once over his head, as it begins.</summary>
    private void SayWhatTheGuardDid(Player player)
    {
        if (!player.JustStunned)
        {
            _stunSaid.Remove(player);
            return;
        }
        if (_stunSaid.Add(player))
        {
            Say(player, player.Position + new Vector3(0f, Player.Height, 0f), "STUNNED", new Vector4(1f, 0.92f, 0.45f, 1f));
        }
    }

    // ── Floating words ────────────────────────────────────────────────────

    /// <summary>A word floats up from a point: a hit's number, a notice over a head; it shows for
    /// <paramref name="seconds"/>.</summary>
    public void AddText(Vector3 at, string text, Vector4 colour, float seconds = 1.5f)
    {
        if (_texts.Count >= MaxTexts) _texts.RemoveAt(0);
        _texts.Add(new FloatingText { Position = at, Text = text, Colour = colour, Seconds = seconds });
    }

    private void TickTexts(float dt)
    {
        float rise = WorldScale.ToVoxels(TextRiseMetres) * dt;
        // Backwards, so RemoveAt does not skip the next word.
        for (int i = _texts.Count - 1; i >= 0; i--)
        {
            FloatingText text = _texts[i];
            text.Age += dt;
            if (text.Age >= text.Seconds)
            {
                _texts.RemoveAt(i);
                continue;
            }
            text.Position += new Vector3(0f, rise, 0f);
        }
    }
}
