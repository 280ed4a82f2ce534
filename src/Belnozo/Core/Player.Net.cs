using Belnozo.Items;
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
        // A number that is no number changes nothing.
        if (!float.IsFinite(health)) return;
        Health = Math.Clamp(health, 0f, MaxHealth);
        if (!IsAlive) Die();
    }

    /// <summary>The server's vitals: the bars, the level and the purse.</summary>
    public void ApplyServerVitals(in Vitals vitals)
    {
        int was = Level;
        Level = Math.Clamp(vitals.Level, 1, Math.Max(1, MaxLevel));
        Experience = Math.Max(0, vitals.Experience);
        Coins = Math.Max(0, vitals.Coins);
        // A level gained is shown as one gained here.
        if (Level > was) LevelledUp?.Invoke();
        // A number that is no number changes nothing.
        if (float.IsFinite(vitals.Health)) Health = Math.Clamp(vitals.Health, 0f, MaxHealth);
        // The bar is predicted here: it is taken from the server only when it has really drifted.
        if (float.IsFinite(vitals.Stamina) && MathF.Abs(vitals.Stamina - Stamina) > StaminaDrift)
            Stamina = Math.Clamp(vitals.Stamina, 0f, MaxStamina);
        // The held weapon's rounds follow the server DOWN only: a reading from before the last
        // shot never puts one back.
        if (vitals.Ammo is > 0 and <= (byte)AmmoKind.Bait && vitals.Rounds >= 0)
        {
            int over = Inventory.AmmoCount((AmmoKind)vitals.Ammo) - vitals.Rounds;
            foreach (var stack in Inventory.AmmoOf((AmmoKind)vitals.Ammo).ToList())
            {
                if (over <= 0) break;
                over -= Inventory.TakeFrom(stack, Math.Min(over, stack.Count));
            }
        }
        MusketLoaded = vitals.Loaded;
        if (!IsAlive) Die();
    }

    /// <summary>How far the predicted bar may stand from the server's before the server's is taken.</summary>
    const float StaminaDrift = 5f;

    /// <summary>The server's hurt cue: the captain of the manager the cues arrive on took a blow.</summary>
    public void FeelBlowFromServer(HurtKind kind)
    {
        // Every blow starts the mend over, as the rules' own does; one the guard stopped whole shows no red.
        TimeSinceCombat = 0f;
        if (kind is HurtKind.Perfect or HurtKind.PerfectStunned) return;
        _damageFlash = BlowFlash;
    }

    /// <summary>A stun the server laid on.</summary>
    public void StunFromServer(float seconds)
    {
        // No stun (a plain hurt), or a number that is none, lays nothing on; ten seconds at the most.
        if (!(seconds > 0f)) return;
        Stun(MathF.Min(seconds, 10f));
    }

    /// <summary>A daze the server laid on.</summary>
    public void DazeFromServer(float seconds) => ApplyDaze(seconds);
}
