using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Owns the world's mobs and resolves the players' charged attacks
/// against them.
/// </summary>
public sealed partial class EntityManager
{
    /// <summary>How far out a Lungeheart is left standing once the charge's held cut found it.</summary>
    private const float LungeStandOffMetres = 0.9f;

    // --- The Prodder's long hook --------------------------------------
    /// <summary>How long the hook line lasts, start to strike.</summary>
    private const float HookSeconds = 0.32f;

    /// <summary>How close a mob must be dragged before the hook bites instead.</summary>
    private const float HookBringMetres = 1.1f;

    // --- The Great Haft's skyrend -------------------------------------
    /// <summary>The lift's damage, as a share of the Haft's charged damage.</summary>
    private const float SkyrendCutShare = 0.4f;

    /// <summary>The worst of the throw back down, however far the mob climbed.</summary>
    private const float SkyrendSmashMetresPerSecond = 18f;

    internal const float RockbreakerAheadMetres = 1.4f;
    internal const float RockbreakerBurstMetres = 1f;

    private const int MaxMobs = 22;
    private readonly VoxelWorld _world;
    private readonly ItemDatabase _items;
    private readonly Random _random;
    private const int MaxScars = 24;
    private const int MaxMarks = 160;
    internal static int SlamCount;
    internal static int AirSmashCount;
    private float _spawnTimer;
    private float _rangedFeedbackCooldown;
    private readonly MobDatabase _mobs_designs;
    private float _previousProgress;

    private PlayerBlade? _trackedBlade;

    internal const string PlainArrowId = "arrow";
    internal const string LeadBallId = "lead_ball";
    internal const float ShotGapMin = 0.3f;
    internal const float ShotGapMax = 1.05f;
    internal const float ReloadAfterRecoil = 0.05f;
    public const float ArrowBaselineVelocity = 30f;
    public const float BulletVelocity = 80f;
    public const float ArrowFlightBoost = 1.6f;
    public const float SpearThrowVelocity = 26f;
    private int _lastSpearNetId;
    private const float DanceEvery = 0.14f;
    private float _danceIn;
    private bool _dancing;
    private const float FistSpread = 0.47f;
    internal const float BrawlerChargeThrowMetres = 24f;
    internal const float BrawlerChargeLiftMetres = 10f;
    internal const int BrawlerChargeFavour = 3;
    internal const float BrawlerChargePace = 5f;
    internal const float BrawlerFissureHalfWidth = 0.3f;
    internal const float BrawlerFissureStretchMetres = 2f;
    private const float FistCrack = 0.35f;
    internal const int SmashPuffs = 14;
    internal const int SmashPuffsTwoHanded = 18;
    private const float SmashTrailPerSecond = 110f;
    private float _smashTrailDebt;
    private const float SlideDustPerSecond = 70f;
    private float _slideDustDebt;
    internal int SlideDustSpawned;
    private float _bagFullNotice;
    private const float DiscardDelay = 3f;
    public const float ChestReveal = 0.8f;
    public const float FirstUpLead = 0.35f;
    private const float ChestLift = 0.4f;
    private const int GroundSlamRings = 4;
    public const int MaxOnADefender = 2;
    internal const float DefaultChargeSeconds = 0.9f;
    internal const int WailRings = 5;
    internal const float WailEvery = 0.08f;

    internal const float WailSeconds = 0.5f;
    internal const float WailMouthMetres = 0.25f;
    internal const float WailSpread = 0.22f;
    internal const int WailCubes = 40;
    private const float WailCubeMetres = 0.09f;
    private const int MaxTethers = 48;
    internal const int MaxFissurePuffs = 110;

    /// <summary>How fast a carved stair throws its rider up.</summary>
    internal const float SlamLaunchMetresPerSecond = 14f;

    /// <summary>
    /// How far apart - perpendicular to its throw - a boulder's wave pair
    /// rides, from centre to centre. The fringe between them is what it
    /// sweeps up.
    /// </summary>
    internal const float BoulderPairMetres = 2f;

    /// <summary>How big a boulder's fringe is, as a share of the core.</summary>
    internal const float BoulderFringeShare = 0.6f;

    internal const float KinBurstMetres = 3f;
    internal const float KinBurstDamageScale = 3f;

    /// <summary>How wide banzara's wave fans, so it reads as more than one line.</summary>
    internal const float VenomSpreadDegrees = 11f;

    /// <summary>Banzara's poison needle, as a share of his venom blow.</summary>
    internal const float VenomPoisonShare = 0.3f;

    internal const int MaxPuddles = 16;
    internal const float PuddlePulseSeconds = 0.5f;
    internal const float PuddleSlow = 0.4f;
    internal const float RegenerateCreepShare = 0.5f;
    internal const float BurrowLaunchMetres = 3.5f;
    internal const float BurrowLaunchMetresPerSecond = 12f;
    private const float UndergroundMargin = 0.25f;
    private bool _presenting;
    internal const float GunslingerLeapShare = 0.5f;
    internal const float GunslingerLeapMetres = 7f;
    internal const float SuperLeapAirSeconds = 1.25f;
    private IReadOnlyList<Player> _party;
    private int _lastNetId;
    private int _lastDropNetId;
    public const int WildCapPerPlayer = 22;
    private Action<string, Vector3, float, float>? _mobSound;

    /// <summary>
    /// The whole of one tick's spawning, measured - time is the budget the
    /// old counts limited at by accident. Fast machines spawn the same as
    /// before; a slow one takes a tick or two longer over the same wave.
    /// </summary>
    public const double SpawnBudgetMs = 3.0;

    /// <summary>Rotates the order the players are offered spawns from each tick.</summary>
    private int _spawnTurn;

    /// <summary>Mob drops left lying around - each expires on its own clock now, so nothing else reclaims its slot.</summary>
    public const float OwnedDropSeconds = 600f;

    /// <summary>One world's hard cap on SERVER drops - expensive sync, unlike the client's cosmetic ones.</summary>
    public const int MaxServerDrops = 4000;

    /// <summary>Drops the 6000-tick sweep reclaimed once the cap's own removal missed them.</summary>
    private long _sweptRecalls;
    internal const float SwipeThrowMetres = 22f;
    internal const float SwipeLiftMetres = 10f;
    internal const float SwipeTallMetres = 4.5f;
    private const int SwipeEdgePoints = 14;
    private const float SwipePulseSeconds = 0.3f;
    internal int WhacksLanded;
    internal int WhacksCaught;
    private const int MaxVenomZones = 54;
    private float _swipePulse;
    private float _vomitPulse;
    internal const float FountainGravityMetres = 7f;
    private const int FountainCubes = 18;
    private const int MaxSpikeGhosts = 512;

    /// <summary>
    /// How wide banzara's wail ring would grow at maximum growth, over its
    /// normal spread.
    /// </summary>
    internal const float WailWideSpread = 1.1f;

    /// <summary>How long smasharg's ball takes to fly.</summary>
    internal const float ShoutHurlTravelSeconds = 0.25f;

    /// <summary>How far smasharg's whirl reaches.</summary>
    internal const float WhirlFlingBlocks = 8f;

    /// <summary>How close he will stop while his hands are full.</summary>
    internal const float WhirlDragStopMetres = 1.2f;
    internal const float WhirlDragSeconds = 0.3f;

    /// <summary>How fast he runs.</summary>
    internal const float ChargeRunMetresPerSecond = 28f;

    /// <summary>
    /// How close the runner has to be to a held player for the charge to
    /// take them as its mark. Generous - a swing away.
    /// </summary>
    internal const float ChargeReachMetres = 1f;

    /// <summary>How far he hurls a struck player.</summary>
    internal const float ChargeShoveBlocks = 3f;

    /// <summary>A struck player is thrown to land this far past the bowled chest.</summary>
    internal const float ChargeBowlAheadBlocks = 3f;

    /// <summary>
    /// And this far across, so the bowl seat stands clear of the arc too.
    /// </summary>
    internal const float ChargeBowlAsideBlocks = 5f;

    /// <summary>How long a struck player lies before they can stand.</summary>
    internal const float ChargeKnockedDownSeconds = 1.2f;

    /// <summary>How far an empty-handed smasharg stops for his falling wall.</summary>
    internal const float ChargeShockwaveMetres = 6f;

    private static bool ChargeCanStrike(Mob mob) =>
        mob.IsAlive && !mob.Defends && !mob.Spared && !mob.Ally;

    /// <summary>Tells a player their charge was refused.</summary>
    internal void ChargeRefusedFor(Belnozo.Core.Player player)
    {
        Say(player, player.Position + new Vector3(0f, Belnozo.Core.Player.Height, 0f), "TOO TIRED", new Vector4(0.9f, 0.6f, 0.3f, 1f));
    }

    /// <summary>
    /// One step of a player's charge, as what it should do here. The
    /// forward is theirs horizontally.
    /// </summary>
    internal void ResolveCharge(Player player, in ChargeEvent e, Vector3 facing)
    {
        var flat = new Vector3(facing.X, 0f, facing.Z);
        // A facing with almost no horizontal part, looking straight up or down, can't be
        // normalised, so the event's own forward stands in and the strike still has a direction.
        var forward = flat.LengthSquared() > 1.0e-6f ? Vector3.Normalize(flat) : e.Forward;
        switch (e.Kind)
        {
            case ChargeEventKind.Begin:
                ChargeBegins(in e);
                break;
            case ChargeEventKind.Ready:
                ChargeReady(in e);
                break;
            case ChargeEventKind.Release:
                ChargeReleased(player, in e, forward);
                break;
            case ChargeEventKind.Strike:
                ChargeStrikes(player, in e, forward);
                break;
            case ChargeEventKind.Hop:
                ChargeHops(in e);
                break;
        }
    }

    /// <summary>A hop during the charge - a little dust and a quiet swing.</summary>
    private void ChargeHops(in ChargeEvent e)
    {
        PuffAt(e.At + new Vector3(0f, WorldScale.ToVoxels(0.1f), 0f), 8,
            GroundColourUnder(e.At), 2.4f, 0.5f, 0.06f, false);
        FxSoundPitched("swing", e.At, 0.25f * CombatTuning.Current.ChargeVolume, ArrowFlightBoost);
    }

    /// <summary>
    /// A starting pitch for each weapon - what makes a bladed charge
    /// higher than a sledge's bass hum.
    /// </summary>
    private static float ChargePitch(ChargeStyle style)
    {
        return style switch
        {
            ChargeStyle.Dagger => 1.4f,
            ChargeStyle.ShortAxe => 1.2f,
            ChargeStyle.Sword => 1.05f,
            ChargeStyle.Spear => 0.95f,
            ChargeStyle.Pickaxe => 0.9f,
            ChargeStyle.Axe => 0.85f,
            ChargeStyle.LongSword => 0.75f,
            _ => 0.65f,
        };
    }

    /// <summary>The draw - a sound and a little dust at the hands, so the press reads before it lands.</summary>
    private void ChargeBegins(in ChargeEvent e)
    {
        var tuning = CombatTuning.Current;
        if (tuning.ChargeVolume > 0f)
            FxSoundPitched("weapon_draw", e.At, 0.55f * tuning.ChargeVolume, ChargePitch(e.Style));
        PuffAt(e.At + new Vector3(0f, WorldScale.ToVoxels(0.1f), 0f),
            6, GroundColourUnder(e.At), 1.2f, 0.3f, ReloadAfterRecoil, false);
    }

    /// <summary>Charge complete - the one moment the player can tell they held it long enough.</summary>
    private void ChargeReady(in ChargeEvent e)
    {
        var tuning = CombatTuning.Current;
        if (tuning.ChargeVolume > 0f)
            FxSoundPitched("catch_chime", e.At, 0.5f * tuning.ChargeVolume, 1.1f + ChargePitch(e.Style) * 0.25f);
        PuffAt(e.At + new Vector3(0f, Player.Height * 0.55f, 0f), 14,
            new Vector3(1f, 0.92f, 0.55f), 3f, -0.25f, ReloadAfterRecoil, true);
    }

    /// <summary>Let go - caps the lunge short of the nearest mob ahead, then plays the swing.</summary>
    private void ChargeReleased(Player player, in ChargeEvent e, Vector3 forward)
    {
        // The spear's charge is a run through the line, so it alone is never capped short of a
        // mob.
        if (e.Style != ChargeStyle.Spear)
        {
            var ahead = float.MaxValue;
            // Only mobs the charge could strike count, inside an 8 metre cone of half-angle 0.6;
            // with none there, ahead stays at float.MaxValue and the lunge is left alone.
            foreach (var mob in _mobs)
            {
                if (ChargeCanStrike(mob) && InFlatCone(e.At, forward, mob, WorldScale.ToVoxels(8f), 0.6f))
                {
                    ahead = MathF.Min(ahead, DistanceToBox(e.At, mob));
                }
            }
            if (ahead < float.MaxValue)
            {
                // The lunge is capped at half the gap to the nearest body less 0.9, so a mob 4
                // away leaves a cap of 1.1 and the wielder stops short instead of running into it.
                // A close mob can give a negative cap, and what that does is left to the player.
                player.CapChargeLunge(ahead * 0.5f - 0.9f);
            }
        }
        var tuning = CombatTuning.Current;
        // Written as a negated comparison so that a NaN volume also returns here, which a plain
        // "<= 0" would let through. The lunge cap above runs whatever the volume.
        if (!(tuning.ChargeVolume > 0f)) return;

        // The heavy styles swing at full level, the rest a little quieter.
        var heavy = e.Style >= ChargeStyle.Axe;
        var level = heavy ? 1f : 0.8f;
        FxSoundPitched("swing", e.At, 0.8f * level * tuning.ChargeVolume, ChargePitch(e.Style) * 0.9f);
        if (e.Style == ChargeStyle.Spear)
        {
            FxSoundPitched("spear_throw", e.At, 0.7f * tuning.ChargeVolume, 0.9f);
        }
    }

    /// <summary>
    /// Every charged style's numbers, priced from the combat tuning: power,
    /// damage, knock, reach of the held weapon and stagger.
    /// </summary>
    private static ChargeNumbers NumbersOf(Player player, in ChargeEvent e)
    {
        var config = CombatTuning.Current;
        var defaults = new CombatConfig();
        // Power comes from the charge level, and only a level of 1 or more makes the strike a full
        // charge.
        var power = Player.ChargePower(e.Level);
        var damage = Player.ChargeDial(config.ChargeDamage, defaults.ChargeDamage, e.Style)
            * power * Player.DamageBonusOf(config.ChargeDamageBonus);
        // Knock keeps at least 60% whatever the power: at power 0.5 it is 0.6 + 0.2 = 0.8 of the
        // dial.
        var knock = Player.ChargeDial(config.ChargeKnock, defaults.ChargeKnock, e.Style) * (0.6f + 0.4f * power);
        // A paired weapon's reach is read from its right blade, the one that lands the knocked
        // blow.
        var held = e.Weapon?.Pair != null
            ? DualPairs.Blade(e.Weapon, BladeStrikes.Right) : e.Weapon;
        // Reach never drops below 1, so every range derived from it, such as 0.8 of reach for the
        // lance, stays above zero.
        var reach = MathF.Max(1f, player.Equipment.StatsFor(held)[StatKind.Reach]);
        return new ChargeNumbers(power, damage, knock, reach,
            config.ChargeStaggerSeconds, e.Level >= 1f);
    }

    /// <summary>Each style's own strike.</summary>
    private void ChargeStrikes(Player player, in ChargeEvent e, Vector3 forward)
    {
        var stats = NumbersOf(player, in e);
        var origin = e.At;
        switch (e.Style)
        {
            case ChargeStyle.Spear:
                LancersCharge(player, in e, in stats, origin, forward);
                break;
            case ChargeStyle.Dagger:
                Flurry(player, in e, in stats, origin, forward);
                break;
            case ChargeStyle.ShortAxe:
                HookAndChop(player, in e, in stats, origin, forward);
                break;
            case ChargeStyle.Sword:
                CrescentWave(player, in e, in stats, origin, forward);
                break;
            case ChargeStyle.Axe:
                Cleaver(player, in e, in stats, origin, forward);
                break;
            case ChargeStyle.LongSword:
                Skyrend(player, in e, in stats, origin, forward);
                break;
            case ChargeStyle.Pickaxe:
                Rockbreaker(player, in e, in stats, origin, forward);
                break;
            default:
                Earthsplitter(player, in e, in stats, origin, forward);
                break;
        }
    }

    /// <summary>The charged blow - a paired weapon strikes with both blades - then the stagger.</summary>
    private void StrikeCharged(Player player, Mob mob, ItemDefinition? weapon, float damage, float knock, float stagger)
    {
        // Each blade of a pair lands 0.6 of the damage, 1.2 in all when both land. Only the right
        // blade knocks back, so the push is never doubled.
        if (weapon?.Pair != null)
        {
            var right = DualPairs.Blade(weapon, BladeStrikes.Right);
            var left = DualPairs.Blade(weapon, BladeStrikes.Left);
            StrikeMob(player, mob, new StruckBlow(damage * BoulderFringeShare, knock, false), right);
            // The left blade waits for the right to leave the mob alive, so a dead mob is never
            // struck twice.
            if (mob.IsAlive && left != null)
                StrikeMob(player, mob, new StruckBlow(damage * BoulderFringeShare, 0f, false), left);
        }
        else
        {
            StrikeMob(player, mob, new StruckBlow(damage, knock, false), weapon);
        }

        // Stagger is applied only after the damage and only to a survivor; a stagger of 0 means no
        // stagger at all.
        if (mob.IsAlive && stagger > 0f)
        {
            mob.Stagger(stagger);
        }
    }

    /// <summary>
    /// Is the mob in a flat cone the player is facing - measured to the
    /// nearest point of its box.
    /// </summary>
    private static bool InFlatCone(
        Vector3 origin,
        Vector3 forward,
        Mob mob,
        float range,
        float halfAngle,
        float verticalMetres = 0f)
    {
        // The nearest point of the mob's box is used instead of its feet, so a wide mob is caught
        // by its edge.
        var halfWidth = mob.Kind.Width * 0.5f;
        var nearest = Vector3.Clamp(origin, 
            mob.Feet - new Vector3(halfWidth, 0f, halfWidth),
            mob.Feet + new Vector3(halfWidth, mob.Height, halfWidth));

        // With a vertical limit, bodies too far above or below are out.
        if (verticalMetres > 0f)
        {
            if (mob.Feet.Y > origin.Y + WorldScale.ToVoxels(verticalMetres)
                || mob.Feet.Y + mob.Height < origin.Y - WorldScale.ToVoxels(0.5f))
            {
                return false;
            }

            // With a vertical limit set, height has already been judged, so the flat distance
            // alone decides range.
            nearest.Y = origin.Y;
        }

        if (Vector3.Distance(origin, nearest) > range)
        {
            return false;
        }

        var toMob = nearest - origin;
        // An origin inside or touching the box has no meaningful direction, so it always counts as
        // in the cone.
        if (toMob.LengthSquared() < 0.01f)
        {
            return true;
        }

        var toMobFlat = toMob with { Y = 0f };
        // The flat distance is floored at 0.01 so the angular allowance never divides by zero.
        var distance = MathF.Max(0.01f, toMobFlat.Length());
        // The mob's half-width adds an angle allowance, which grows as the mob gets closer, so
        // near wide bodies still count.
        return MathF.Abs(SwingContact.LateralAngle(forward, toMob)) <= halfAngle + SwingAngularHalfWidth(halfWidth, distance);
    }

    /// <summary>
    /// Is the mob somewhere along a straight wave - a reach ahead of the
    /// launch point and a width to each side.
    /// </summary>
    private static bool InFlatLine(
        Vector3 origin,
        Vector3 forward,
        Mob mob,
        float length,
        float halfWidth)
    {
        // The mob's half-width widens the wave at both ends and sides.
        var widthOfMob = mob.Kind.Width * 0.5f;
        var toMob = new Vector3(mob.Feet.X - origin.X, 0f, mob.Feet.Z - origin.Z);
        var along = Vector3.Dot(toMob, forward);
        // A 2D cross product: the mob's sideways distance from the line, which assumes forward is
        // a unit vector.
        var across = MathF.Abs(toMob.X * forward.Z - toMob.Z * forward.X);
        // A line has no upward reach; anything more than 3 metres above or below the launch point
        // is never hit.
        if (MathF.Abs(mob.Feet.Y - origin.Y) > WorldScale.ToVoxels(3f))
        {
            return false;
        }

        // A mob standing up to half its own width behind the start still counts.
        return along >= -widthOfMob && along <= length + widthOfMob
            && across <= halfWidth + widthOfMob;
    }

    /// <summary>A charge's own camera kick.</summary>
    private void ChargeKick(Vector3 at, bool heavy)
    {
        Kick(at, CombatTuning.Current.ChargeShake * (heavy ? 1f : 0.33f));
    }

    /// <summary>The chest line a charge's own cut rides at.</summary>
    private Vector3 Chest(Vector3 feet)
    {
        return feet + new Vector3(0f, Player.Height * BoulderFringeShare, 0f);
    }

    // ------------------------------------------------------------------
    // Take 8: the Great Haft - Lancer's Charge.
    // ------------------------------------------------------------------

    /// <summary>
    /// A thrust every tick: a mob the line passes through takes the blow
    /// once per charge. The last tick lands with a thud and a kick.
    /// </summary>
    private void LancersCharge(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var length = WorldScale.ToVoxels(n.Reach * 0.8f);
        var width = WorldScale.ToVoxels(0.9f * (0.8f + 0.2f * n.Power));
        // The last pulse is the one that thuds and kicks. A pulse count of 0 or less makes every
        // pulse final.
        var final = e.Pulse >= e.Pulses - 1;
        PuffAt(origin - forward * WorldScale.ToVoxels(0.4f)
                + new Vector3(0f, WorldScale.ToVoxels(0.15f), 0f),
            8, GroundColourUnder(origin), 3f, BoulderFringeShare, 0.07f, false);
        if (!PuppetsOnly)
        {
            // The loop runs over a copy because a strike can kill a mob and change the live list.
            foreach (var mob in _mobs.ToArray())
            {
                // ChargeHit keeps each mob to one blow per charge, however many ticks the line
                // passes through it.
                if (ChargeCanStrike(mob) && !player.ChargeHit.Contains(mob)
                    && InFlatLine(origin, forward, mob, length, width))
                {
                    player.ChargeHit.Add(mob);
                    StrikeCharged(player, mob, e.Weapon, n.Damage, n.Knock, n.Stagger * 0.8f);
                }
            }
        }

        if (final)
        {
            FxSound("hit_hard", origin + forward * length * BoulderFringeShare, 0.9f, ReloadAfterRecoil);
            ChargeKick(origin, true);
            PuffAt(origin + forward * length * 0.7f
                    + new Vector3(0f, WorldScale.ToVoxels(0.1f), 0f),
                14, GroundColourUnder(origin), 5f, 0.8f, WailEvery, true);
        }
    }

    // ------------------------------------------------------------------
    // Take 1: the Ember Razor - Mistral Flurry.
    // ------------------------------------------------------------------

    /// <summary>
    /// Fast cuts each tick, each a share of the blow; only the last one
    /// knocks back hard and staggers.
    /// </summary>
    private void Flurry(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var reach = WorldScale.ToVoxels(n.Reach * 0.9f);
        var final = e.Pulse >= e.Pulses - 1;
        // Each cut carries 1/Pulses of the damage, so all the cuts together make one full blow;
        // with 5 pulses each is 0.2. The count is floored at 1 to avoid dividing by zero.
        var share = 1f / Math.Max(1, e.Pulses);
        var at = Chest(origin) + forward * WorldScale.ToVoxels(n.Reach * 0.55f);
        FxSoundPitched("swing", origin, 0.4f * CombatTuning.Current.ChargeVolume, 1.5f + 0.06f * e.Pulse);
        PuffAt(at, final ? 6 : 3, new Vector3(0.95f, 0.95f, 1f), 2.2f, 0.2f, 0.035f, false);
        // Puppets get the sound and dust but never deal damage.
        if (PuppetsOnly)
        {
            return;
        }

        foreach (var mob in _mobs.ToArray())
        {
            if (ChargeCanStrike(mob) && InFlatCone(origin, forward, mob, reach, 0.7f))
            {
                // Only the last cut carries it past the swing's own ceiling.
                StrikeCharged(player, mob, e.Weapon,
                    n.Damage * share, n.Knock * (final ? 1.5f : 0.2f), final ? n.Stagger : 0f);
            }
        }

        if (final)
        {
            ChargeKick(origin, false);
        }
    }

    // ------------------------------------------------------------------
    // Take 3: the Pickaxe's Head - Hook and Chop.
    // ------------------------------------------------------------------

    /// <summary>
    /// The chop strikes everything within reach; past it, the nearest
    /// mob in the hook's cone is caught and dragged to the wielder, where
    /// the cut lands.
    /// </summary>
    private void HookAndChop(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        // The hook runs past the axe's own reach.
        var range = WorldScale.ToVoxels(n.Reach);
        // At full power the hook reaches 1.75 metres past the reach; at power 0 it reaches 1.225
        // past.
        var hookRange = WorldScale.ToVoxels(n.Reach + 1.75f * (0.7f + 0.3f * n.Power));
        var at = Chest(origin) + forward * WorldScale.ToVoxels(0.5f);
        FxSoundPitched("rock_rip", origin, 0.6f * CombatTuning.Current.ChargeVolume, 1.2f);
        Mob? seek = null;
        var seekAhead = float.MaxValue;
        var bit = false;
        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                if (!ChargeCanStrike(mob))
                {
                    continue;
                }

                // The chop's cone is checked first, so a mob in reach is chopped and never also
                // hooked.
                if (InFlatCone(origin, forward, mob, range, 0.96f))
                {
                    StrikeCharged(player, mob, e.Weapon, n.Damage, n.Knock, n.Stagger * 1.3f);
                    bit = true;
                }
                else if (InFlatCone(origin, forward, mob, hookRange, 0.6f))
                {
                    var ahead = DistanceToBox(origin, mob);
                    // Bosses are never dragged; of the rest, only the single nearest mob is
                    // hooked.
                    if (ahead < seekAhead && !mob.IsBoss)
                    {
                        seekAhead = ahead;
                        seek = mob;
                    }
                }
            }

            if (seek != null)
            {
                // The hook keeps the reach in voxels, and its ticks test closeness against 0.6 of
                // it.
                _chargeHooks.Add(new ChargeHook
                {
                    Mob = seek,
                    Player = player,
                    Weapon = e.Weapon,
                    Left = HookSeconds,
                    Damage = n.Damage,
                    Knock = n.Knock,
                    Stagger = n.Stagger * 1.6f,
                    Reach = range,
                });
                var at2 = seek.Position;
                for (var s = 1; s <= 5; s++)
                {
                    // The dust points stop at 5/5.5 of the way, so the last one sits just short of
                    // the mob.
                    PuffAt(Vector3.Lerp(at, at2, s / 5.5f), 2,
                        new Vector3(0.85f, 0.8f, 0.7f), 0.6f, 0.1f, ReloadAfterRecoil, false);
                }
            }
        }

        PuffAt(at, 6, GroundColourUnder(origin), 2.5f, 0.3f, ReloadAfterRecoil, false);
        if (bit || seek != null)
        {
            ChargeKick(origin, false);
        }
    }

    /// <summary>
    /// The hook's own beat between its ticks: pull the caught mob
    /// to the wielder, and land the cut once it is close or the hook
    /// runs out while it is still in reach.
    /// </summary>
    private void TickChargeHooks(float dt)
    {
        // The loop runs backwards so that RemoveAt doesn't skip the next hook.
        for (var i = _chargeHooks.Count - 1; i >= 0; i--)
        {
            var hook = _chargeHooks[i];
            hook.Left -= dt;
            var mob = hook.Mob;
            var player = hook.Player;
            // If either end of the hook dies, the hook is dropped with no strike.
            if (!mob.IsAlive || !player.IsAlive)
            {
                _chargeHooks.RemoveAt(i);
                continue;
            }

            // The mob is pulled to a point 1.1 metres in front of the player's current facing, so
            // turning moves where it ends up.
            var forward = new Vector3(MathF.Cos(player.Facing), 0f, MathF.Sin(player.Facing));
            var at = player.Position + forward * WorldScale.ToVoxels(1.1f);
            var to = new Vector3(at.X - mob.Feet.X, 0f, at.Z - mob.Feet.Z);
            var distance = to.Length();
            // Reach is measured to the mob's body, not its feet.
            var bodyReach = DistanceToBox(player.Position, mob);
            // The hook counts as close once the body is within 0.6 of the reach, or the feet are
            // within half a metre of the pull point.
            var close = bodyReach <= hook.Reach * BoulderFringeShare
                || distance < WorldScale.ToVoxels(0.5f);
            if (close || hook.Left <= 0f)
            {
                _chargeHooks.RemoveAt(i);
                // When time runs out, the cut still lands if the mob is inside the full reach;
                // otherwise it escapes without the blow.
                if (close || DistanceToBox(player.Position, mob) <= hook.Reach)
                {
                    // The knock is halved so a mob pulled up close isn't hurled straight back out.
                    StrikeCharged(player, mob, hook.Weapon, hook.Damage,
                        hook.Knock * 0.5f, hook.Stagger);
                    FxSound("hit_hard", mob.Position, 0.8f, 0.06f);
                    PuffAt(mob.Position, 8,
                        new Vector3(0.9f, 0.85f, 0.75f), 3f, 0.5f, 0.06f, false);
                }

                continue;
            }

            // Faster than either mob class's walk, so a fleeing one is
            // always closed down.
            var speed = WorldScale.ToVoxels(16f) * dt;
            // The step is capped at the remaining distance so the mob never overshoots the pull
            // point.
            var step = Math.Min(distance, speed);
            var next = mob.Feet + to / Math.Max(1e-4f, distance) * step;
            // The block one above the feet is checked, and a blocked step is simply skipped, so
            // walls hold the mob where it is.
            if (!SolidAt((int)MathF.Floor(next.X), (int)MathF.Floor(next.Y + 1f), (int)MathF.Floor(next.Z)))
            {
                mob.PlaceFeet(next);
            }

            // The short stagger is renewed every tick so the mob can't act while it is dragged.
            mob.Stagger(0.2f);
        }
    }

    // ------------------------------------------------------------------
    // Take 4: the Great Sword - Crescent Wave.
    // ------------------------------------------------------------------

    /// <summary>
    /// The crescent's drawn points - three rows of cubes across an arc,
    /// flying forward over the wave's reach.
    /// </summary>
    private void ThrowCrescentCubes(Vector3 from, Vector3 forward, float reach, float width)
    {
        var along = new Vector3(-forward.Z, 0f, forward.X);
        const float life = 0.45f;
        var size = WorldScale.ToVoxels(0.11f);
        var speed = reach / life;
        for (var r = 0; r < 3; r++)
        {
            for (var i = 0; i < 22; i++)
            {
                // Lateral runs from -1 to 1 across the 22 cubes, and the rim bows the middle
                // forward, which is what gives the crescent shape.
                var lateral = i / 21f * 2f - 1f;
                var rim = (1f - lateral * lateral) * width * WailSpread;
                _particles.Add(new FxParticle
                {
                    Position = from + along * (lateral * width * 0.5f) + forward * (rim - r * WorldScale.ToVoxels(0.14f))
                        + new Vector3(0f, (1f - MathF.Abs(lateral)) * WorldScale.ToVoxels(0.12f), 0f),
                    Velocity = forward * speed * (0.9f + 0.1f * (1f - MathF.Abs(lateral))) + along * (lateral * speed * 0.06f),
                    Colour = new Vector3(0.8f, 0.9f, 1f) * ((i + r) % 2 == 0 ? 1f : 0.84f),
                    Size = size * (r == 0 ? 1.2f : 1f),
                    Lifetime = life,
                    GravityScale = 0f,
                });
            }
        }
    }

    private void CrescentWave(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var range = WorldScale.ToVoxels(n.Reach);
        var length = WorldScale.ToVoxels(6f + 2f * n.Power);
        var halfWidth = WorldScale.ToVoxels(1.1f * (0.7f + 0.3f * n.Power));
        var from = Chest(origin) + forward * WorldScale.ToVoxels(ChestReveal);
        FxSoundPitched("shard_screech", origin, 0.3f * CombatTuning.Current.ChargeVolume, 1.4f);
        FxCrescent(from, forward, length, halfWidth * 2f);
        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                if (!ChargeCanStrike(mob))
                {
                    continue;
                }

                var cut = InFlatCone(origin, forward, mob, range, 1.13f);
                // The wave is only tested when the cut missed, so no mob is struck twice by one
                // swing.
                var wave = !cut && InFlatLine(origin, forward, mob, length, halfWidth);
                if (cut || wave)
                {
                    // The wave hits for 0.75 damage and 0.5 knock, less than the cut.
                    StrikeCharged(player, mob, e.Weapon, n.Damage * (cut ? 1f : 0.75f),
                        n.Knock * (cut ? 1f : 0.5f), n.Stagger * 0.6f);
                }
            }
        }

        ChargeKick(origin, false);
    }

    /// <summary>The crescent relayed to every client - its own cube positions can never match across seats.</summary>
    private void FxCrescent(Vector3 from, Vector3 forward, float reach, float width)
    {
        // The cue is shown locally and also told to the other clients, since each seat draws its
        // own cubes.
        var cue = Belnozo.Online.Cue.Crescent(from, forward, reach, width);
        ShowCue(in cue);
        Tell(in cue);
    }

    // ------------------------------------------------------------------
    // Take 6: the Greataxe - Overhead Cleave.
    // ------------------------------------------------------------------

    /// <summary>
    /// The cleave cracks the ground ahead of the wielder: the cut hits
    /// in reach at full strength, the run of the crack for less.
    /// </summary>
    private void Cleaver(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var reach = WorldScale.ToVoxels(n.Reach * 0.95f);
        var run = WorldScale.ToVoxels(5f * (0.7f + 0.3f * n.Power));
        var at = origin + forward * reach * 0.55f;
        var ground = GroundColourUnder(origin);
        FxSound("hit_hard", at, 0.95f, ReloadAfterRecoil);
        FxSoundPitched("smash_thud", at, 0.8f * CombatTuning.Current.ChargeVolume, 1.15f);
        SpawnCrack(at, forward, run, WorldScale.ToVoxels(0.45f), 5f);
        // One dust puff every 1.5 metres along the crack; a run shorter than that gets only the
        // first one.
        for (var s = 0f; s < run; s += WorldScale.ToVoxels(1.5f))
        {
            PuffAt(at + forward * s + new Vector3(0f, WorldScale.ToVoxels(0.1f), 0f), 6,
                ground, 3f, 0.8f, 0.07f, false);
        }

        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                if (!ChargeCanStrike(mob))
                {
                    continue;
                }

                var cut = InFlatCone(origin, forward, mob, reach, 0.87f);
                // The crack's line starts from the cleave point and not the wielder, and it is
                // tested only when the cut missed.
                var cleaved = !cut && InFlatLine(at, forward, mob, run, WorldScale.ToVoxels(1f));
                if (cut || cleaved)
                {
                    StrikeCharged(player, mob, e.Weapon, n.Damage * (cut ? 1f : 0.6f),
                        n.Knock * (cut ? 1f : 0.4f), n.Stagger * (cut ? 1.5f : 0.8f));
                }
            }
        }

        ChargeKick(at, true);
    }

    // ------------------------------------------------------------------
    // Take 7: the Great Haft - Skyrend.
    // ------------------------------------------------------------------

    /// <summary>
    /// The cut and the smash are two ticks apart: the first flings what
    /// it catches up, the second brings it back down.
    /// </summary>
    private void Skyrend(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var range = WorldScale.ToVoxels(n.Reach * 0.95f + 0.6f);
        // Pulse 0 or less cuts upward, and every later pulse smashes down.
        if (e.Pulse <= 0)
        {
            SkyrendCutsUp(player, in e, in n, origin, forward, range);
        }
        else
        {
            SkyrendSmashesDown(player, in e, in n, origin, forward, range);
        }
    }

    /// <summary>
    /// The first stroke strikes whatever it catches and throws it up.
    /// </summary>
    private void SkyrendCutsUp(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward, float range)
    {
        // The lift is 13 at full power and 9.1 at power 0. Only mobs still alive after the cut are
        // thrown.
        var lift = 13f * (0.7f + 0.3f * n.Power);
        var bright = new Vector3(0.8f, 0.88f, 1f);
        FxSoundPitched("rock_throw", origin, 0.7f * CombatTuning.Current.ChargeVolume, 0.85f);
        FxSound("hit_hard", origin + forward * range * 0.5f, 0.8f, ReloadAfterRecoil);
        var along = new Vector3(-forward.Z, 0f, forward.X);
        for (var sideways = -1; sideways <= 1; sideways++)
        {
            PuffAt(origin + forward * range * 0.55f + along * (sideways * range * 0.45f)
                    + new Vector3(0f, WorldScale.ToVoxels(0.2f), 0f),
                10, bright, 4f, -0.3f, 0.07f, false);
        }

        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                if (ChargeCanStrike(mob) && InFlatCone(origin, forward, mob, range, 1.4f))
                {
                    StrikeCharged(player, mob, e.Weapon, n.Damage * SkyrendCutShare, n.Knock * 0.5f, n.Stagger * 1.6f);
                    if (mob.IsAlive)
                    {
                        mob.ThrowUp(lift);
                    }
                }
            }
        }

        ChargeKick(origin, false);
    }
}
