using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;

namespace Belnozo.Entities;

/// <summary>
/// Whoever is casting an animated move - the player or a mob - as one value, so a move can leap or yank its caster
/// without caring which body it is. <see cref="Feet"/> is captured when the caster is built rather than read off the
/// wrapped <c>Player</c> later.
/// </summary>
public readonly record struct AnimCaster(Vector3 Feet, float Height, float Facing, Player? Player, Mob? Mob, AnimationClock Clock)
{
    /// <summary>
    /// Chest height is taken as 70% of the caster's height above the feet.
    /// </summary>
    public Vector3 Chest => Feet + new Vector3(0f, Height * 0.7f, 0f);
    public bool IsPlayer => Player != null;

    /// <summary>Captures the player's current body.</summary>
    public static AnimCaster Of(Player p) => new(p.Position, Player.Height, p.VisualFacing, p, null, p.Animation);

    /// <summary>
    /// Unlike the player overload, height is read per mob.
    /// </summary>
    public static AnimCaster Of(Mob m) => new(m.Feet, m.Height, m.Facing, null, m, m.Animation);

    public void LeapToward(Vector3 flatTarget, float airTime, float? playerSpeedCapVoxels = null)
    {
        // Mob wins if both are set; the player speed cap never applies to mobs.
        if (Mob != null) Mob.LeapToward(flatTarget, airTime);
        else Player?.LeapToward(flatTarget, airTime, playerSpeedCapVoxels);
    }

    public void Yank(Vector3 velocityXZ)
    {
        // With neither a mob nor a player set this does nothing.
        if (Mob != null) Mob.Yank(velocityXZ);
        else Player?.Yank(velocityXZ);
    }
}
