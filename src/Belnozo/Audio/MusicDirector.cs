namespace Belnozo.Audio;

/// <summary>Decides which musical situation the player is in. Combat is held for a
/// few seconds after the last engagement, so short gaps in a fight don't switch the
/// music away. <see cref="Update"/> takes its inputs, so it holds no player or world
/// reference.</summary>
public sealed class MusicDirector
{
    private readonly float _holdSeconds;
    private float _holdTimer;

    public MusicDirector(float holdSeconds = 4f) => _holdSeconds = holdSeconds;

    public MusicCategory Current { get; private set; }

    public MusicCategory Update(float dt, bool playerInCombat)
        => Update(dt, playerInCombat, inDungeon: false, bossFight: false);

    /// <summary>The full policy: a boss fight wins, then the combat hold, then the
    /// dungeon, otherwise exploring.</summary>
    public MusicCategory Update(float dt, bool playerInCombat, bool inDungeon, bool bossFight)
    {
        // Any engagement refills the hold; otherwise it decays and stops at zero, so a long calm
        // never builds up negative time.
        _holdTimer = playerInCombat ? _holdSeconds : MathF.Max(0f, _holdTimer - dt);
        // Order sets priority: a boss fight overrides combat, and the combat hold overrides the
        // dungeon.
        Current = bossFight ? MusicCategory.Boss
            : _holdTimer > 0f ? MusicCategory.Combat
            : inDungeon ? MusicCategory.Dungeon
            : MusicCategory.Explore;
        return Current;
    }

    /// <summary>Clears the combat hold.</summary>
    public void Forget() => _holdTimer = 0f;
}
