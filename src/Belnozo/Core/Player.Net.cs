using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// The captain online: the server runs the rules, and these put what it says on the body
/// the game draws.
/// </summary>
public sealed partial class Player
{
    /// <summary>The server's health number, put on as it stands: no flash and no mend.</summary>
    public void SetHealthFromServer(float health)
    {
        Health = Math.Clamp(health, 0f, MaxHealth);
        if (!IsAlive) Die();
    }

    /// <summary>The server's vitals: the bars, the level and the purse.</summary>
    public void ApplyServerVitals(in Vitals vitals)
    {
        Level = Math.Clamp(vitals.Level, 1, Math.Max(1, MaxLevel));
        Experience = Math.Max(0, vitals.Experience);
        Coins = Math.Max(0, vitals.Coins);
        Health = Math.Clamp(vitals.Health, 0f, MaxHealth);
        Stamina = Math.Clamp(vitals.Stamina, 0f, MaxStamina);
        MusketLoaded = vitals.Loaded;
        if (!IsAlive) Die();
    }

    /// <summary>The server's hurt cue: the captain of the manager the cues arrive on took a blow.</summary>
    public void FeelBlowFromServer(HurtKind kind)
    {
        // A blow the guard stopped whole shows no red.
        if (kind is HurtKind.Blocked or HurtKind.Perfect or HurtKind.PerfectStunned) return;
        _damageFlash = BlowFlash;
        TimeSinceCombat = 0f;
    }

    /// <summary>A stun the server laid on.</summary>
    public void StunFromServer(float seconds) => Stun(MathF.Min(seconds, 10f));

    /// <summary>A daze the server laid on.</summary>
    public void DazeFromServer(float seconds) => ApplyDaze(seconds);
}
