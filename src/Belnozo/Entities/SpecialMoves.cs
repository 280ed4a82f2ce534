using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// The combat moves of creatures and brawlers. A move is one animation clip: the clip's
/// Duration is the move's, and the leap's flight is timed between two of its named frames.
/// Reach scales with the caster (melee range isn't a fixed metre but the body's own).
/// </summary>
public static class SpecialMoves
{
    /// <summary>The suffix of a creature's own cut of a special, proportioned to the mob.</summary>
    public const string CreatureSuffix = "-mob";

    /// <summary>The suffix of a brawler's own cut of a special, played on the player skeleton.</summary>
    public const string BrawlerSuffix = "-brawl";

    /// <summary>Whether a mob can perform a combat move: one it has been taught (in
    /// <c>Mob.Abilities</c>) or its creature's natural attack.</summary>
    public static bool Has(Mob mob, MobSpecialAttack attack)
        => mob.Abilities.Contains(attack.ToString()) || mob.Kind.SpecialAttacks.Contains(attack);

    /// <summary>Whether this mob carries any special — an ability or its own natural attack.</summary>
    public static bool HasAnyAbility(Mob mob) => mob.Abilities.Count > 0 || mob.Kind.SpecialAttacks.Count > 0;

    /// <summary>The special a move clip carries, or null for the rest.</summary>
    public static MobSpecialAttack? AttackFor(MoveKind move) => move switch
    {
        MoveKind.Leap => MobSpecialAttack.Leap,
        MoveKind.Whirlwind => MobSpecialAttack.Whirlwind,
        MoveKind.Chains => MobSpecialAttack.Chains,
        MoveKind.BoulderHeave => MobSpecialAttack.BoulderHeave,
        MoveKind.GroundSlam => MobSpecialAttack.GroundSlam,
        MoveKind.Fissure => MobSpecialAttack.Fissure,
        MoveKind.SummonKin => MobSpecialAttack.SummonKin,
        MoveKind.Shackle => MobSpecialAttack.Shackle,
        MoveKind.Charge => MobSpecialAttack.Charge,
        MoveKind.VenomSpit => MobSpecialAttack.VenomSpit,
        MoveKind.Enrage => MobSpecialAttack.Enrage,
        MoveKind.Regenerate => MobSpecialAttack.Regenerate,
        MoveKind.Burrow => MobSpecialAttack.Burrow,
        MoveKind.Shriek => MobSpecialAttack.Shriek,
        MoveKind.TailSwipe => MobSpecialAttack.TailSwipe,
        MoveKind.VenomFall => MobSpecialAttack.VenomFall,
        MoveKind.TailWhack => MobSpecialAttack.TailWhack,
        _ => null
    };

    /// <summary>An ability's clip name — the special's own name, lower-cased.</summary>
    public static string IdFor(MobSpecialAttack attack) => attack.ToString().ToLowerInvariant();

    /// <summary>
    /// An ability's **reach band** — the distances a caster may perform it at — as one
    /// answer for every consumer asking it: the player's range check, the AI's band
    /// positioning, and the combat resolver.
    /// </summary>
    /// <param name="radiusMetres">A tier's metre radius where the ability has one (the shriek,
    /// the shackle, the tail swipe) — null and the default speaks.</param>
    public static Reach ReachOf(MobSpecialAttack attack, float melee, float height,
        CombatConfig tuning, float? radiusMetres = null)
    {
        // Metres → voxels in the caller's own units — the caster's melee reach already stands on
        // the scaled world, so each body is coded in metres and converted once.
        float M(float m) => WorldScale.ToVoxels(m);
        // The floor never drops below the caster's melee reach, so a ranged special is not chosen
        // while melee would land. With melee 3 and M(4) = 2, the floor stays 3.
        float Beyond(float metres) => MathF.Max(melee, M(metres)); // arcane reads clear of melee
        return attack switch
        {
            MobSpecialAttack.Fissure => new Reach(Beyond(0f), tuning.FissureBlocks),
            MobSpecialAttack.Shackle => new Reach(Beyond(0f), M(radiusMetres ?? tuning.ShackleRadiusMetres)),
            MobSpecialAttack.Chains => new Reach(Beyond(5f), M(12)),
            MobSpecialAttack.Leap => new Reach(Beyond(4f), M(14)),
            MobSpecialAttack.Charge => new Reach(Beyond(6f), M(16)),
            MobSpecialAttack.BoulderHeave => new Reach(Beyond(5f), M(24)),
            MobSpecialAttack.VenomSpit => new Reach(Beyond(5f), M(18)),
            MobSpecialAttack.Burrow => new Reach(Beyond(8f), float.MaxValue),
            MobSpecialAttack.Regenerate => new Reach(Beyond(9f), float.MaxValue),
            MobSpecialAttack.GroundSlam => new Reach(0f, MathF.Max(M(7), height)),
            MobSpecialAttack.Whirlwind => new Reach(0f, MathF.Max(M(3), height)),
            MobSpecialAttack.Shriek => new Reach(0, M(radiusMetres ?? tuning.ShriekRadiusMetres)),
            MobSpecialAttack.SummonKin => new Reach(0, M(20)),
            MobSpecialAttack.TailSwipe => new Reach(0, M(radiusMetres ?? 10)),
            MobSpecialAttack.VenomFall => new Reach(0f, float.MaxValue),
            MobSpecialAttack.TailWhack => new Reach(0f, M(7.5f)),
            _ => new Reach(0f, float.MaxValue)
        };
    }

    /// <summary>Whether the target stands in the ability's reach band — the distance between
    /// its feet and the caster's, tested against the band (see <see cref="ReachOf"/>).</summary>
    public static bool InReach(MobSpecialAttack attack, float distance, float melee, float height,
        CombatConfig tuning, float? radiusMetres = null)
    {
        // Half-open band: a target exactly at Min counts as in reach, one exactly at Max does not.
        // Burrow, Regenerate and VenomFall use float.MaxValue as Max, so any finite distance past
        // the floor passes.
        var r = ReachOf(attack, melee, height, tuning, radiusMetres);
        return distance >= r.Min && distance < r.Max;
    }

    /// <summary>Whether an ability's band keeps a floor above zero — one performed with the
    /// bodies apart. Routed through <see cref="ReachOf"/> like every other reach fact.</summary>
    public static bool Reaches(MobSpecialAttack attack, float melee, float height, CombatConfig tuning)
        => ReachOf(attack, melee, height, tuning).Min > 0f;

    /// <summary>
    /// The specials that close the range: the closers (the charge, the leap, the burrow) and
    /// the seizers (the chains, the shackle). The rest stand and cast.
    /// </summary>
    public static bool Retrieves(MobSpecialAttack attack) => attack switch
    {
        MobSpecialAttack.Charge or MobSpecialAttack.Leap or MobSpecialAttack.Burrow
            or MobSpecialAttack.Chains or MobSpecialAttack.Shackle => true,
        _ => false
    };

    /// <summary>Whether the ability slows its targets — the shriek and the shackle.</summary>
    public static bool Slows(MobSpecialAttack attack) => attack is MobSpecialAttack.Shriek or MobSpecialAttack.Shackle;

    /// <summary>Whether the ability tends the caster's own side — summoning kin or regenerating.</summary>
    public static bool Tends(MobSpecialAttack attack) => attack is MobSpecialAttack.SummonKin or MobSpecialAttack.Regenerate;

    /// <summary>An ability's base clip, by its name (see <see cref="IdFor"/>).</summary>
    public static AnimationClip? ClipFor(MobSpecialAttack attack) => AnimationLibrary.TryGet(IdFor(attack));

    /// <summary>The clip a creature performs an attack with: a brawler's own <c>{attack}-brawl</c>
    /// cut where one is authored, else the creature's <c>{attack}-mob</c> cut, else the base cut.</summary>
    public static AnimationClip? CreatureClipFor(MobSpecialAttack attack, bool brawler = false)
    {
        // A brawler plays its OWN clip where one is authored; everything else falls back to the
        // mob's own cut, then to the base cut.
        if (brawler && AnimationLibrary.TryGet(IdFor(attack) + BrawlerSuffix) is { } bl) return bl;
        // The creature cut takes precedence over the base clip; a brawler with no brawl cut falls
        // through to this same chain.
        return AnimationLibrary.TryGet(IdFor(attack) + CreatureSuffix) ?? ClipFor(attack);
    }

    /// <summary>Whether an animation **name** is a creature's or a brawler's own cut — one ending
    /// in <c>-mob</c> or <c>-brawl</c> — as distinct from a base clip.</summary>
    public static bool IsCreatureCut(string id) => id.EndsWith(CreatureSuffix, StringComparison.Ordinal)
        || id.EndsWith(BrawlerSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Starts a move if its clip is authored, and sets the mob's ability cooldown and attack
    /// delay from the clip's length.
    /// </summary>
    public static bool TryStart(Mob mob, MobSpecialAttack attack, object? target)
    {
        // The ONE resolver every command of a mob walks (`CreatureClipFor`)
        var clip = CreatureClipFor(attack, mob.Brawls);
        // No authored clip means no move: the cooldown and attack delay are left as they were.
        if (clip is null)
            return false;
        // The clip starts before the cooldown is set, so a move that fails to find a clip never
        // costs its cooldown.
        mob.Animation.Start(clip, target);
        // The cooldown: the clip's own length plus the tuned cooldown, or the default one.
        var cd = attack is not (MobSpecialAttack.VenomFall or MobSpecialAttack.TailWhack)
            && mob.TuningFor(attack) is { Cooldown: > 0 } tuning
            ? tuning.Cooldown
            : CombatTuning.Current.SpecialMoveCooldownSeconds;
        // The cooldown counts from the move's start, so it spans the whole clip plus the rest
        // time. A 1.2 s clip with a 3 s cooldown gives 4.2 s.
        mob.AbilityCooldown = clip.Duration + cd;
        // Ordinary attacks wait 0.4 s past the clip's end, so a melee hit does not land during or
        // right at the end of the special.
        mob.DelayAttack(clip.Duration + 0.4f);
        return true;
    }

    /// <summary>The leap's air time — the authored duration between the clip's own `takeoff`
    /// and `slam` frames, in seconds; a missing moment plays a fixed flight instead of none.</summary>
    public static float AirTime(AnimationClip clip)
    {
        var launch = clip.Moment("takeoff");
        var arrive = clip.Moment("slam");
        // Moments are fractions of the clip, so they are scaled by Duration. Takeoff 0.2 and slam
        // 0.6 on a 1.5 s clip give 0.6 s; a slam at or before takeoff floors at 0.05 s.
        return launch is { } l && arrive is { } a
            ? MathF.Max(0.05f, (a - l) * clip.Duration)
            : 0.5f; // no moments authored: a fixed flight rather than none
    }

    /// <summary>The regenerate's runoff: the seconds its clip plays on after the `mend` window
    /// closes; 0 with no clip or no window.</summary>
    public static float RegenerateRunoff =>
        ClipFor(MobSpecialAttack.Regenerate) is { } clip && clip.Window("mend") is { Until: { } until }
            ? MathF.Max(0f, 1f - until) * clip.Duration
            : 0f;

    /// <summary>
    /// The share of a regenerate cast's ticks, at <paramref name="hz"/> a second, that fall
    /// inside its clip's `mend` window - the ticks that heal - read the way the clock reads the
    /// window (fractions of the clip, both ends in).
    /// </summary>
    public static float RegenerateChannel(float hz)
    {
        if (ClipFor(MobSpecialAttack.Regenerate) is not { } clip || clip.Window("mend") is not { Until: { } until } window)
            return 0f;
        int ticks = Math.Max(1, (int)MathF.Round(clip.Duration * hz));
        int mending = 0;
        for (int i = 0; i < ticks; i++)
        {
            float progress = (float)i / ticks;
            if (progress >= window.T && progress <= until) mending++;
        }
        return (float)mending / ticks;
    }

    /// <summary>
    /// The leap's takeoff for either body: toward the target where one is given, else in the
    /// FACING direction; a caster with an ability tier takes the tier's reach instead.
    /// </summary>
    public static void Takeoff(in AnimCaster caster, Vector3? targetPosition)
    {
        // The leap takes its timing from the clip already playing on the caster's clock; with no
        // clip there is nothing to time it by, so no leap.
        if (caster.Clock.Clip is not { } clip)
            return; // never a leap without its authored body
        int tier = EntityManager.TierOf(in caster);
        // A caster with an ability tier takes the tiered path entirely and skips the fixed 6 m
        // facing leap below.
        if (tier > 0) { TieredTakeoff(in caster, clip, targetPosition, tier); return; }
        var destination = targetPosition
            ?? caster.Feet + new Vector3(MathF.Cos(caster.Facing), 0, MathF.Sin(caster.Facing)) * WorldScale.ToVoxels(6f);
        caster.LeapToward(destination, AirTime(clip));
    }

    private static void TieredTakeoff(in AnimCaster caster, AnimationClip clip, Vector3? targetPosition, int tier)
    {
        var tuning = AbilityTiers.At(AbilityTiers.Leap, tier);
        // metres → the voxel-distance scale
        float metres = WorldScale.ToVoxels(tuning.RangeMetres);
        var facing = new Vector3(MathF.Cos(caster.Facing), 0, MathF.Sin(caster.Facing));
        var target = targetPosition ?? caster.Feet + facing * metres;
        // the cap keeps the landing on the lane it was aimed on, clamping only the
        // horizontal distance to the tier's reach
        var toward = target - caster.Feet;
        // Height is dropped so the clamp limits horizontal distance only; the landing keeps the
        // target's own Y.
        toward.Y = 0;
        // Only a landing beyond the tier's reach is clamped. The second test keeps the normalising
        // division away from a zero-length vector.
        if (toward.Length() > metres && toward.Length() > 1e-4f)
            target = new Vector3(
                caster.Feet.X + toward.X / toward.Length() * metres, target.Y,
                caster.Feet.Z + toward.Z / toward.Length() * metres);
        // Air time stays the clip's, so a longer tier only flies faster. With 20 voxels over 0.5 s
        // the speed is 40, unless three sprints is more.
        float airTime = AirTime(clip);
        // The tier's reach costs horizontal speed, never time: the longer tiers fly the
        // distance in the same seconds, at metres/airTime (no slower than three sprints).
        caster.LeapToward(target, airTime, MathF.Max(Player.SprintSpeedVoxels * 3f, metres / airTime));
    }

    /// <summary>
    /// A whirlwind "turn" lands once per full revolution, and every landing strikes once.
    /// Shared by the player and the mobs.
    /// </summary>
    public static bool WhirlwindTurn(AnimationClock clock, float spinRadians)
    {
        // Whole revolutions completed so far. Spin 13 rad over a 2π turn gives floor(2.07) = 2; a
        // negative spin floors below zero, to -1 for -0.5 rad.
        int turn = (int)MathF.Floor(spinRadians / (MathF.PI * 2));
        // A negative LastTurn means no turn has been seen yet. The first call only records the
        // current turn, so a spin that starts partway round does not strike at once.
        if (clock.LastTurn < 0) { clock.LastTurn = turn; return false; }
        // Only a turn count above the last one strikes, so repeated ticks inside one revolution,
        // or a spin running backwards, give no extra hits.
        if (turn <= clock.LastTurn) return false;
        clock.LastTurn = turn;
        return true;
    }

    /// <summary>An ability's **reach band** — the distances a caster may perform it
    /// (see <see cref="ReachOf"/>).</summary>
    public readonly record struct Reach(float Min, float Max);

    /// <summary>
    /// The chains' pull each tick: toward the caster at the speed that stops the target its
    /// bound distance out by the time the move ends, capped at the charge speed.
    /// </summary>
    public static Vector3? ChainPull(Vector3 casterFeet, Vector3 targetFeet, float secondsLeft, float stopAt)
    {
        var toward = casterFeet - targetFeet;
        toward.Y = 0;
        float distance = toward.Length(), remaining = distance - stopAt;
        // Null once the target is at or inside its stop distance, or sits on the caster's column.
        // The second test keeps the division by distance below away from zero.
        if (remaining <= 0 || distance < 1e-4f) return null;
        // Speed is the remaining gap spread over the time left, with time floored at 0.05 s so the
        // final ticks do not divide by near zero. Example: 6 voxels left with 0.5 s to go gives 12
        // per second, unless the 18 m/s cap is lower.
        float speed = MathF.Min(remaining / MathF.Max(0.05f, secondsLeft), WorldScale.ToVoxels(18f));
        // the charge speed is authored in metres/s on the scaled world
        return toward / distance * speed;
    }
}
