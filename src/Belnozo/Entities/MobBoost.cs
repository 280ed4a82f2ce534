namespace Belnozo.Entities;

/// <summary>The stars a placed creature carries over its kind's defaults, one flag a star.</summary>
[System.Flags]
public enum MobBoost
{
    None = 0,
    Health = 1,
    Damage = 2,
    Speed = 4,
    Size = 8,
    AttackRate = 16,
    Reach = 32,
}
