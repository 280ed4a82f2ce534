using System.Numerics;

namespace Belnozo.Items;

/// <summary>Anything a blow, a move or an effect can land on: the player and the mobs.</summary>
public interface ICombatTarget
{
    Vector3 Position { get; }
    float Health { get; }
    float MaxHealth { get; }
    bool IsAlive { get; }
    void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source);
    void Heal(float amount);
    void AddStatus(StatusKind kind, float magnitude, float duration);

    /// <summary>
    /// Lays a status on for <paramref name="holder"/> (a tether), to be let go with
    /// <see cref="ReleaseStatuses"/>. A target that keeps no held statuses lays it on plain.
    /// </summary>
    void AddStatus(StatusKind kind, float magnitude, float duration, object? holder) => AddStatus(kind, magnitude, duration);

    /// <summary>
    /// Lets go every status laid on by <paramref name="holder"/> (a tether, a fight). A target
    /// that keeps no held statuses has nothing to let go.
    /// </summary>
    void ReleaseStatuses(object holder) { }
}
