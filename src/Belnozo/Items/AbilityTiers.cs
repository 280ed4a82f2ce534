using System.Globalization;

namespace Belnozo.Items;

/// <summary>
/// What each taught ability does at each of its five tiers: one table of five rows per ability,
/// row 0 for tier 1. An ability the player holds at no tier (a creature's, or the old untiered
/// cast) reads none of this.
/// </summary>
public static class AbilityTiers
{
    /// <summary>The highest tier an altar raises an ability to.</summary>
    public const int MaxTier = 5;

    /// <summary>The most kin one summon raises: the top tier's count.</summary>
    public const int WarbandCap = 4;

    public readonly record struct ShoutTier(float RadiusMetres, int Rings, float HalfAngleDegrees, float ShoveBlocks,
        float HurlMetresPerSecond, float LiftMetresPerSecond, float StunSeconds);

    public readonly record struct FissureTier(int ForwardBlocks, int Cracks, float WidthBlocks, float Seconds, float DamageScale);

    public readonly record struct GroundSlamTier(int Rings, float LastRingScale, bool LastRingLaunches, float RootSeconds);

    public readonly record struct LeapTier(float RangeMetres, float SlamRadiusScale, float SlamDamageScale, float StaggerSeconds,
        float ReLeapSeconds);

    public readonly record struct BoulderTier(float RangeMetres, float Size, int Boulders, float SplashMetres, float StunSeconds,
        float DamageScale);

    public readonly record struct KinTier(int Count, float Seconds, float HealthScale, bool Taunt, bool BurstOnDeath);

    public readonly record struct ShackleTier(float RadiusMetres, float Seconds, float Slow, bool NoCharge, float StunSeconds,
        float Vulnerable);

    public readonly record struct WhirlwindTier(int Turns, float ReachScale, float DamageScale, bool Drag, bool Fling, float MoveShare);

    public readonly record struct ChainsTier(float ReachMetres, int Targets, float StunSeconds);

    public readonly record struct ChargeTier(float Metres, float DamageScale, bool Bowl, bool SuperArmour, float EndStunSeconds);

    public readonly record struct VenomTier(int Globs, float ReachMetres, float PoisonSeconds, float PuddleSeconds, float PuddleMetres,
        bool PuddleSlows);

    public readonly record struct EnrageTier(float Seconds, float MoveBonus, float SwingBonus, float DamageBonus, bool NoKnockback,
        bool HealOnKill);

    public readonly record struct RegenerateTier(float PerSecond, float LingerSeconds, bool Creep, bool Cleanse);

    public sealed record BurrowTier(float RangeMetres, float UnseenSeconds, float UntouchableSeconds, bool Launches,
        bool GuaranteedCrit);

    // The shout: wider, further, more rings; a shove at tier 1, a hurl after, and a stun from tier 3.
    public static readonly IReadOnlyList<ShoutTier> Shout = new ShoutTier[]
    {
        new(8f, 1, 60f, 6f, 0f, 0f, 0f),
        new(10f, 1, 75f, 6f, 8f, 4f, 0f),
        new(12f, 2, 90f, 6f, 9f, 4.5f, 1.75f),
        new(14f, 2, 120f, 6f, 10f, 5f, 1.75f),
        new(16f, 3, 125f, 6f, 11f, 5.5f, 3f),
    };

    // The fissure: one crack, then a longer one, side branches, a fan and a star.
    public static readonly IReadOnlyList<FissureTier> Fissure = new FissureTier[]
    {
        new(18, 1, 3f, 6f, 1.5f),
        new(36, 1, 3f, 6f, 1.6f),
        new(40, 3, 3f, 7f, 1.8f),
        new(55, 5, 4f, 8f, 2f),
        new(100, 8, 4f, 9f, 2.2f),
    };

    // The ground slam: four rings, more of them, a heavier last ring, a root, and a launch at the top.
    public static readonly IReadOnlyList<GroundSlamTier> GroundSlam = new GroundSlamTier[]
    {
        new(4, 1f, false, 0f),
        new(5, 1.25f, false, 0f),
        new(5, 1.5f, false, 1f),
        new(6, 1.75f, false, 1.5f),
        new(6, 2f, true, 2f),
    };

    // The leap: further, a wider and harder slam, a stagger from tier 3, a second leap from tier 4.
    public static readonly IReadOnlyList<LeapTier> Leap = new LeapTier[]
    {
        new(10f, 0.75f, 0.75f, 0f, 0f),
        new(12f, 0.85f, 0.85f, 0f, 0f),
        new(14f, 1f, 1f, 0.5f, 0f),
        new(16f, 1f, 1.1f, 0.75f, 3f),
        new(18f, 1.25f, 1.25f, 1f, 4f),
    };

    // The boulder: a small rock, the usual chunk three times over, then a giant; two thrown from
    // tier 4, and a stun at the top.
    public static readonly IReadOnlyList<BoulderTier> Boulder = new BoulderTier[]
    {
        new(12f, 0.6f, 1, 2f, 0f, 1.6f),
        new(20f, 1f, 1, 2.5f, 0f, 1.8f),
        new(22f, 1f, 1, 3.5f, 0f, 2f),
        new(24f, 1f, 2, 4f, 0f, 2.2f),
        new(26f, 2f, 2, 4.5f, 1.5f, 2.5f),
    };

    // The kin: more of them, longer and hardier; they draw the fight from tier 3 and burst at tier 5.
    public static readonly IReadOnlyList<KinTier> Kin = new KinTier[]
    {
        new(1, 20f, 0.3f, false, false),
        new(2, 20f, 0.3f, false, false),
        new(2, 25f, 0.35f, true, false),
        new(3, 25f, 0.4f, true, false),
        new(WarbandCap, 30f, 0.5f, true, true),
    };

    // The shackle: wider, longer and slower; no charge or leap from tier 3, a stun and more damage from tier 4.
    public static readonly IReadOnlyList<ShackleTier> Shackle = new ShackleTier[]
    {
        new(8f, 3f, 0.3f, false, 0f, 0f),
        new(10f, 4f, 0.4f, false, 0f, 0f),
        new(12f, 4f, 0.5f, true, 0f, 0f),
        new(14f, 5f, 0.5f, true, 1f, 0.15f),
        new(16f, 6f, 0.6f, true, 1.5f, 0.25f),
    };

    // The whirlwind: more turns and reach, a drag from tier 3, walking from tier 4, a fling at tier 5.
    public static readonly IReadOnlyList<WhirlwindTier> Whirlwind = new WhirlwindTier[]
    {
        new(3, 1f, 0.6f, false, false, 0f),
        new(3, 1.15f, 0.7f, false, false, 0f),
        new(4, 1.15f, 0.8f, true, false, 0f),
        new(4, 1.3f, 0.9f, true, false, 0.5f),
        new(5, 1.5f, 1f, true, true, 0.6f),
    };

    // The chains: further and more of them; a stun on arrival from tier 3.
    public static readonly IReadOnlyList<ChainsTier> Chains = new ChainsTier[]
    {
        new(10f, 1, 0f),
        new(12f, 2, 0f),
        new(14f, 2, 1f),
        new(16f, 3, 1.5f),
        new(18f, 3, 2f),
    };

    // The charge: tier 1 only runs, tier 2 hits, tier 3 bowls, tier 4 cannot be shoved, tier 5 ends in a shockwave.
    public static readonly IReadOnlyList<ChargeTier> Charge = new ChargeTier[]
    {
        new(8f, 0f, false, false, 0f),
        new(10f, 0.8f, false, false, 0f),
        new(12f, 1f, true, false, 0f),
        new(14f, 1.2f, true, true, 0f),
        new(16f, 1.5f, true, true, 1.5f),
    };

    // The venom: one glob and three seconds of poison, a puddle from tier 2 that slows from tier 3.
    public static readonly IReadOnlyList<VenomTier> Venom = new VenomTier[]
    {
        new(1, 12f, 3f, 0f, 0f, false),
        new(1, 14f, 4f, 4f, 1.5f, false),
        new(2, 16f, 5f, 5f, 2f, true),
        new(3, 18f, 5f, 6f, 2.5f, true),
        new(3, 20f, 6f, 8f, 3f, true),
    };

    // The rage: tier 3 is the shipped rage (CombatConfig.PlayerEnrage*); tier 5 cannot be shoved and heals on a kill.
    public static readonly IReadOnlyList<EnrageTier> Enrage = new EnrageTier[]
    {
        new(10f, 0.15f, 0.15f, 0f, false, false),
        new(12f, 0.2f, 0.2f, 0f, false, false),
        new(15f, 0.25f, 0.25f, 0f, false, false),
        new(18f, 0.25f, 0.3f, 0.1f, false, false),
        new(20f, 0.25f, 0.35f, 0.3f, true, true),
    };

    // The mend: a larger share a second, lingering from tier 3 with a creep, a cleanse from tier 4.
    public static readonly IReadOnlyList<RegenerateTier> Regenerate = new RegenerateTier[]
    {
        new(0.04f, 0f, false, false),
        new(0.05f, 0f, false, false),
        new(0.06f, 2f, true, false),
        new(0.07f, 3f, true, true),
        new(0.08f, 4f, true, true),
    };

    // The burrow: 8 m at tier 1, 14 m from tier 2; a launch on surfacing from tier 3; three seconds under and a sure crit at tier 5.
    public static readonly IReadOnlyList<BurrowTier> Burrow = new BurrowTier[]
    {
        new(8f, 0f, 0f, false, false),
        new(14f, 0f, 0f, false, false),
        new(14f, 0f, 1f, true, false),
        new(16f, 0f, 1.5f, true, false),
        new(18f, 3f, 3f, true, true),
    };

    /// <summary>A tier pulled onto 1..<see cref="MaxTier"/>.</summary>
    public static int Clamp(int tier) => Math.Clamp(tier, 1, MaxTier);

    /// <summary>The row of <paramref name="rows"/> for <paramref name="tier"/>, clamped onto the table.</summary>
    public static T At<T>(IReadOnlyList<T> rows, int tier) => rows[Math.Clamp(tier, 1, rows.Count) - 1];

    /// <summary>
    /// The fissure's cracks at a tier: each a heading in degrees off the facing and a length in
    /// blocks, the one straight ahead first. Tier 3 adds two branches, tier 4 is a fan stopping at
    /// 70 degrees, and tier 5 a star with a spoke every 45 degrees.
    /// </summary>
    public static IReadOnlyList<(float heading, int forward)> FissureCracks(int tier)
    {
        var row = At(Fissure, tier);
        var cracks = new List<(float heading, int forward)> { (0f, row.ForwardBlocks) };
        switch (Clamp(tier))
        {
            case 3:
                cracks.Add((-45f, 32));
                cracks.Add((45f, 32));
                break;
            case 4:
                cracks.Add((-35f, 45));
                cracks.Add((35f, 45));
                cracks.Add((-70f, 35));
                cracks.Add((70f, 35));
                break;
            case 5:
                for (int spoke = 1; spoke < row.Cracks; spoke++)
                    cracks.Add((spoke * 360f / row.Cracks, 60));
                break;
        }
        return cracks;
    }

    /// <summary>The name an ability is shown by: its move's label ("GROUND SLAM"), or the id upper-cased.</summary>
    public static string NameOf(string ability)
    {
        foreach (MobSpecialAttack attack in MobSpecialAttacks.All)
            if (string.Equals(attack.ToString(), ability, StringComparison.OrdinalIgnoreCase))
                return MobSpecialAttacks.Label(attack);
        return ability.ToUpperInvariant();
    }

    /// <summary>
    /// One line of words per tier, said from the table's own numbers; none for an ability with no
    /// table.
    /// </summary>
    public static IReadOnlyList<string> Lines(string ability) => ability.ToLowerInvariant() switch
    {
        "shriek" => Say(Shout, r => $"{N(r.RadiusMetres)} M, {r.Rings} RING{S(r.Rings)}, {N(r.HalfAngleDegrees)} DEGREES" +
            (r.HurlMetresPerSecond > 0f ? ", HURLS" : ", SHOVES") + (r.StunSeconds > 0f ? $", STUNS {N(r.StunSeconds)} S" : "")),
        "fissure" => Say(Fissure, r => $"{r.Cracks} CRACK{S(r.Cracks)}, {r.ForwardBlocks} BLOCKS AHEAD, {N(r.WidthBlocks)} WIDE, OPEN {N(r.Seconds)} S"),
        "groundslam" => Say(GroundSlam, r => $"{r.Rings} RINGS, THE LAST X{N(r.LastRingScale)}" +
            (r.RootSeconds > 0f ? $", ROOTS {N(r.RootSeconds)} S" : "") + (r.LastRingLaunches ? ", THE LAST RING LAUNCHES" : "")),
        "leap" => Say(Leap, r => $"{N(r.RangeMetres)} M, SLAM X{N(r.SlamDamageScale)}" +
            (r.StaggerSeconds > 0f ? $", STAGGERS {N(r.StaggerSeconds)} S" : "") + (r.ReLeapSeconds > 0f ? $", LEAP AGAIN WITHIN {N(r.ReLeapSeconds)} S" : "")),
        "boulderheave" => Say(Boulder, r => $"{N(r.RangeMetres)} M, {r.Boulders} BOULDER{S(r.Boulders)} X{N(r.DamageScale)}, SPLASH {N(r.SplashMetres)} M" +
            (r.StunSeconds > 0f ? $", STUNS {N(r.StunSeconds)} S" : "")),
        "summonkin" => Say(Kin, r => $"{r.Count} KIN FOR {N(r.Seconds)} S AT {N(r.HealthScale * 100f)}% HEALTH" +
            (r.Taunt ? ", DRAWING THE FIGHT" : "") + (r.BurstOnDeath ? ", BURSTING" : "")),
        "shackle" => Say(Shackle, r => $"{N(r.RadiusMetres)} M, {N(r.Seconds)} S, {N(r.Slow * 100f)}% SLOWER" +
            (r.NoCharge ? ", NO CHARGE OR LEAP" : "") + (r.StunSeconds > 0f ? $", STUNS {N(r.StunSeconds)} S, +{N(r.Vulnerable * 100f)}% DAMAGE TAKEN" : "")),
        "whirlwind" => Say(Whirlwind, r => $"{r.Turns} TURNS, X{N(r.DamageScale)} A TURN" +
            (r.Fling ? ", DRAGS THEN FLINGS" : r.Drag ? ", DRAGS IN" : "") + (r.MoveShare > 0f ? $", WALKS AT {N(r.MoveShare * 100f)}%" : "")),
        "chains" => Say(Chains, r => $"{N(r.ReachMetres)} M, {r.Targets} CHAINED" + (r.StunSeconds > 0f ? $", STUNS {N(r.StunSeconds)} S" : "")),
        "charge" => Say(Charge, r => $"{N(r.Metres)} M" + (r.DamageScale > 0f ? $", HITS X{N(r.DamageScale)}" : ", A RUN ONLY") +
            (r.Bowl ? ", BOWLS THEM OVER" : "") + (r.SuperArmour ? ", UNSTOPPABLE" : "") + (r.EndStunSeconds > 0f ? $", A SHOCKWAVE STUNS {N(r.EndStunSeconds)} S" : "")),
        "venomspit" => Say(Venom, r => $"{r.Globs} GLOB{S(r.Globs)} TO {N(r.ReachMetres)} M, {N(r.PoisonSeconds)} S OF POISON" +
            (r.PuddleSeconds > 0f ? $", A {N(r.PuddleMetres)} M PUDDLE FOR {N(r.PuddleSeconds)} S" : "") + (r.PuddleSlows ? " THAT SLOWS" : "")),
        "enrage" => Say(Enrage, r => $"{N(r.Seconds)} S, +{N(r.MoveBonus * 100f)}% PACE, +{N(r.SwingBonus * 100f)}% SWING" +
            (r.DamageBonus > 0f ? $", +{N(r.DamageBonus * 100f)}% DAMAGE" : "") + (r.NoKnockback ? ", UNSHOVABLE" : "") + (r.HealOnKill ? ", HEALS ON A KILL" : "")),
        "regenerate" => Say(Regenerate, r => $"{N(r.PerSecond * 100f)}% HEALTH A SECOND" +
            (r.LingerSeconds > 0f ? $", LINGERS {N(r.LingerSeconds)} S" : "") + (r.Creep ? ", WALK AT HALF PACE" : "") + (r.Cleanse ? ", A CLEANSE" : "")),
        "burrow" => Say(Burrow, r => $"{N(r.RangeMetres)} M" + (r.UnseenSeconds > 0f ? $", {N(r.UnseenSeconds)} S UNDER" : "") +
            (r.UntouchableSeconds > 0f ? $", UNTOUCHABLE {N(r.UntouchableSeconds)} S" : "") + (r.Launches ? ", SURFACING THROWS THEM UP" : "") +
            (r.GuaranteedCrit ? ", THE FIRST BLOW A CRITICAL" : "")),
        _ => Array.Empty<string>(),
    };

    private static string[] Say<T>(IReadOnlyList<T> rows, Func<T, string> line) => rows.Select(line).ToArray();

    private static string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string S(int count) => count == 1 ? "" : "S";
}
