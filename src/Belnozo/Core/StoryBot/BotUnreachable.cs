namespace Belnozo.Core.StoryBot;
/// <summary>Foes the bot has met and found unhittable in the normal way.</summary>
internal sealed class BotUnreachable<T> where T : class
{
    /// <summary>What earns the mark: standing close to a foe, in the air, with the
    /// swing unable to reach it, for this long.</summary>
    public const double AfterSeconds = 8;
    /// <summary>How long a marked foe is left alone.</summary>
    public const double IgnoreSeconds = 75;
    /// <summary>How close, across the ground, counts as standing close.</summary>
    public const float FlatVoxels = 3f;

    /// <summary>
    /// Keyed by reference, so two foes that compare equal are still marked apart.
    /// </summary>
    private readonly Dictionary<T, double> _until = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The one foe being timed; only one is watched at a time, and switching to another starts its
    /// clock over.
    /// </summary>
    private T? _under;
    private double _since;

    /// <summary>Whether this foe is one the bot has given up on for now.</summary>
    public bool Ignored(T foe, double now)
        => _until.TryGetValue(foe, out double until) && now < until;
    /// <summary>How many foes stand marked right now - what the report counts.</summary>
    public int Count(double now) => _until.Count(e => now < e.Value);

    /// <summary>Watches the foe the bot is going for, and gives it up when it stays
    /// out of reach for too long; <c>true</c> when the foe has just been marked.</summary>
    public bool Note(T foe, bool outOfReachVertically, float flatVoxels, double now)
    {
        // Reachable or far across the ground breaks the watch on this foe, and the next
        // out-of-reach stretch starts timing again from zero.
        if (!outOfReachVertically || flatVoxels > FlatVoxels)
        {
            if (ReferenceEquals(_under, foe)) _under = null;
            return false;
        }
        // The first out-of-reach call only starts the clock; it never marks.
        if (!ReferenceEquals(_under, foe)) { _under = foe; _since = now; return false; }
        if (now - _since < AfterSeconds) return false;
        // Marked until now plus 75 seconds; marking again replaces the earlier end time.
        _until[foe] = now + IgnoreSeconds;
        _under = null;
        return true;
    }

    /// <summary>New land, whatever was stuck where it stood before.</summary>
    public void Clear() { _until.Clear(); _under = null; }
}
