namespace Belnozo.Core.StoryBot;

// What each mob has been struck for, by this driver alone.
//
// A mob is held once the damage we have dealt it passes a fifth of its maximum health. Kept per mob, by
// reference: two mobs struck for a fifth of their own health each are two entries, not one total.
internal sealed class BotGrudges<T> where T : class
{
    // A fifth of a mob's maximum health.
    public const float Share = 1f / 5f;

    // How long a mob stays in the ledger without a blow landing or a health tick reaching it.
    public const double ForgetAfterSeconds = 30;

    /// <summary>
    /// Returns true only on the blow that first carries a mob past the share. Later blows return
    /// false even though they still count.
    /// </summary>
    public bool Hit(T mob, float amount, float maxHealth, double now)
    {
        // Blows that are zero or negative, and mobs without health, create no entry.
        if (amount <= 0 || maxHealth <= 0) return false;
        if (!_by.TryGetValue(mob, out var e)) _by[mob] = e = new() { SeenAt = now };
        e.Damage += amount;
        e.Blows++;
        e.SeenAt = now;
        // The comparison is strict. With a maximum of 20, damage of exactly 4 is not held; 4.1 is.
        if (e.Held || e.Damage <= Share * maxHealth) return false;
        e.Held = true;
        return true;
    }

    /// <summary>
    /// A null mob is never held.
    /// </summary>
    public bool Holds(T mob) => mob is not null && _by.TryGetValue(mob, out var e) && e.Held;

    // What one mob has been struck for, by this driver: the damage and the blows. Zero until something of
    // ours strikes it.
    public (float Damage, int Blows) Of(T mob)
        => _by.TryGetValue(mob, out var e) ? (e.Damage, e.Blows) : (0, 0);

    // A health tick that reaches a mob the ledger holds keeps it from being forgotten.
    public void Seen(T mob, double now)
    {
        if (_by.TryGetValue(mob, out var e)) e.SeenAt = now;
    }

    // The mobs struck past the share.
    public IEnumerable<T> Held
    {
        get { foreach (var (k, v) in _by) if (v.Held) yield return k; }
    }

    public IEnumerable<T> Known => _by.Keys;

    public int Tick(double now, Func<T, bool> alive)
    {
        // The keys are copied to a list first, because a Dictionary cannot be changed while it is
        // enumerated.
        var gone = _by.Where(e => !alive(e.Key) || now - e.Value.SeenAt > ForgetAfterSeconds).Select(e => e.Key).ToList();
        foreach (var k in gone) _by.Remove(k);
        return gone.Count;
    }

    public void Clear() => _by.Clear();

    private sealed class Entry
    {
        public float Damage;
        public int Blows;
        public double SeenAt;
        public bool Held;
    }

    /// <summary>
    /// Reference equality, so two mobs that compare equal by value still keep separate entries.
    /// </summary>
    private readonly Dictionary<T, Entry> _by = new(ReferenceEqualityComparer.Instance);
}

// Whether the rule is true now, kept apart from the loop that asks so the decision is testable without a
// world, a step and a coroutine.
internal static class BotFightRules
{
    // The step asks, the story asks, a scene is up, a ring is up, or we hold a grudge.
    public static bool MustFight(bool stepAsks, bool scriptedFight, bool scene, bool ringUp, bool grudge)
        => stepAsks || scriptedFight || scene || ringUp || grudge;

    // Hurt within the last second and a half, and no lesson holding the world.
    public static bool LeaveTheScreen(double secondsSinceHurt, bool lessonHoldsTheWorld)
        => !lessonHoldsTheWorld && secondsSinceHurt < 1.5;
}
