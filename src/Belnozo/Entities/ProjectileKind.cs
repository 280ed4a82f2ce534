namespace Belnozo.Entities;

/// <summary>What a <see cref="Projectile"/> is.</summary>
public enum ProjectileKind
{
    Arrow,
    Bullet,
    Boulder,
    Spear,
}
