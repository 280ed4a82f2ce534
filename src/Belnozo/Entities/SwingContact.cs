using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// One blow of a set's table: its name, the shape the body draws it in, its share of the swing's
/// seconds, damage and knock before the chain spreads them, which blade of a pair lands it, and
/// where over the blow's progress the wind peaks and the blade lands.
/// </summary>
/// <param name="Step">How far the lowered feet step in: a spin pivots on a short step.</param>
public readonly record struct BlowDef(
    string Name,
    SwingStyle Style,
    float Tempo,
    float Damage,
    float Knock,
    BladeStrikes Strikes,
    float Wind,
    float Impact,
    bool Spins = false,
    float Step = 1f);

/// <summary>
/// The blows of every swing set, in chain order: the opener first and the finisher last.
/// </summary>
public static partial class SwingContact
{
    private const float SpinStep = 0.35f;

    private static readonly BlowDef[] Sword1H =
    {
        new("Cross Cut", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Back Cut", SwingStyle.SweepRight, 0.9f, 0.9f, 1f, BladeStrikes.Right, 0.28f, 0.48f),
        new("Level Slash", SwingStyle.SweepLeft, 1f, 1f, 1.2f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Lunge", SwingStyle.Stab, 1.2f, 1.3f, 1.6f, BladeStrikes.Right, 0.35f, 0.55f),
    };

    private static readonly BlowDef[] Sword2H =
    {
        new("Great Cleave", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Mulinello", SwingStyle.SweepRight, 0.9f, 0.9f, 1.1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Whirl", SwingStyle.SweepLeft, 1.25f, 1.3f, 1.6f, BladeStrikes.Right, 0.4f, 0.6f, true, SpinStep),
    };

    private static readonly BlowDef[] Axe1H =
    {
        new("Forehand Chop", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.32f, 0.52f),
        new("Hook", SwingStyle.SweepRight, 0.9f, 0.9f, 1.1f, BladeStrikes.Right, 0.3f, 0.5f),
        new("Split", SwingStyle.Overhead, 1.2f, 1.3f, 1.5f, BladeStrikes.Right, 0.38f, 0.58f),
    };

    private static readonly BlowDef[] Axe2H =
    {
        new("Reap", SwingStyle.SweepLeft, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Reverse Cleave", SwingStyle.SweepRight, 0.95f, 0.95f, 1.1f, BladeStrikes.Right, 0.33f, 0.53f),
        new("Millstone", SwingStyle.SweepLeft, 1.3f, 1.35f, 1.7f, BladeStrikes.Right, 0.4f, 0.6f, true, SpinStep),
    };

    // The dagger's tempo and damage are dials of their own (CombatConfig.DaggerTempo and
    // DaggerDamage); the table's are the fallback.
    private static readonly BlowDef[] Dagger =
    {
        new("Jab", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.25f, 0.42f),
        new("Cross Jab", SwingStyle.Stab, 0.8f, 0.85f, 0.9f, BladeStrikes.Right, 0.24f, 0.4f),
        new("Gut Stab", SwingStyle.Stab, 0.9f, 0.9f, 1f, BladeStrikes.Right, 0.26f, 0.44f),
        new("Lunge", SwingStyle.Stab, 1.3f, 1.25f, 1.4f, BladeStrikes.Right, 0.35f, 0.55f),
    };

    private static readonly BlowDef[] Spear =
    {
        new("Quick Jab", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.28f, 0.45f),
        new("Second Jab", SwingStyle.Stab, 0.9f, 0.95f, 1f, BladeStrikes.Right, 0.27f, 0.44f),
        new("Impaling Lunge", SwingStyle.Stab, 1.25f, 1.3f, 1.6f, BladeStrikes.Right, 0.38f, 0.58f),
    };

    private static readonly BlowDef[] Pickaxe =
    {
        new("Pick Strike", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.35f, 0.55f),
        new("Side Hook", SwingStyle.SweepRight, 0.95f, 0.9f, 1.1f, BladeStrikes.Right, 0.32f, 0.52f),
        new("Rockfall", SwingStyle.Overhead, 1.2f, 1.25f, 1.4f, BladeStrikes.Right, 0.4f, 0.6f),
    };

    private static readonly BlowDef[] DualDaggers =
    {
        new("Quick Jab", SwingStyle.Stab, 1f, 1f, 1f, BladeStrikes.Right, 0.25f, 0.42f),
        new("Off Jab", SwingStyle.Stab, 0.8f, 0.85f, 0.9f, BladeStrikes.Left, 0.24f, 0.4f),
        new("Gut Stab", SwingStyle.Stab, 0.9f, 0.9f, 1f, BladeStrikes.Right, 0.26f, 0.44f),
        new("Spinning Stab", SwingStyle.Stab, 1.3f, 1.25f, 1.4f, BladeStrikes.Both, 0.38f, 0.58f, true, SpinStep),
    };

    private static readonly BlowDef[] DualAxes =
    {
        new("Forehand Chop", SwingStyle.Overhead, 1f, 1f, 1f, BladeStrikes.Right, 0.32f, 0.52f),
        new("Off Chop", SwingStyle.Overhead, 0.85f, 0.85f, 1f, BladeStrikes.Left, 0.3f, 0.5f),
        new("Quick Hack", SwingStyle.SweepRight, 0.85f, 0.9f, 1f, BladeStrikes.Right, 0.28f, 0.48f),
        new("Twin Split", SwingStyle.Overhead, 1.3f, 1.3f, 1.5f, BladeStrikes.Both, 0.4f, 0.6f),
    };

    /// <summary>The blows of <paramref name="set"/>. An unknown set throws rather than hand back
    /// another set's blows.</summary>
    public static BlowDef[] Table(SwingSet set) => set switch
    {
        SwingSet.Sword1H => Sword1H,
        SwingSet.Sword2H => Sword2H,
        SwingSet.Dagger => Dagger,
        SwingSet.Axe1H => Axe1H,
        SwingSet.Axe2H => Axe2H,
        SwingSet.Spear => Spear,
        SwingSet.Pickaxe => Pickaxe,
        SwingSet.DualDaggers => DualDaggers,
        SwingSet.DualAxes => DualAxes,
        _ => throw new ArgumentOutOfRangeException(nameof(set), set, "no such swing set"),
    };

    /// <summary>How many blows the set's table holds; the last is its finisher.</summary>
    public static int BlowCount(SwingSet set) => Table(set).Length;

    /// <summary>The blow's name ("Cross Cut"), its index wrapped onto the table.</summary>
    public static string BlowName(SwingSet set, int blow) => Def(set, blow).Name;

    /// <summary>Where over the blow's progress the wind-up peaks.</summary>
    public static float WindFraction(SwingSet set, int blow) => Def(set, blow).Wind;

    /// <summary>Where over the blow's progress the blade lands.</summary>
    public static float ImpactFraction(SwingSet set, int blow) => Def(set, blow).Impact;

    private static BlowDef Def(SwingSet set, int blow)
    {
        var table = Table(set);
        return table[((blow % table.Length) + table.Length) % table.Length];
    }
}
