namespace Belnozo.Rendering;

public sealed partial class CharacterRig
{
    /// <summary>
    /// How the hands hold what they carry: the plain one-handed grip, the two-handed grips, the
    /// resting carries, and the aims and reloads of the ranged weapons.
    /// </summary>
    public enum HeldStyle
    {
        Standard,
        TwoHandSword,
        TwoHandAxe,
        AxeRest,
        SpearAim,
        BowAim,
        BowRest,
        ArrowNocked,
        MusketAim,
        MusketRest,
        MusketReload,
        PistolAim,
        PistolRest,
        PistolReload,
        Spear,
        Bow,
        Ranged,
        ReloadingRanged,
    }
}
