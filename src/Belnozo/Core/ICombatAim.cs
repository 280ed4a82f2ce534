using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// What the fighting needs from whoever is aiming the player: the game's camera, or a check's
/// fixed look. <see cref="PlayerCombat"/> asks it where the shot leaves from and goes to.
/// </summary>
public interface ICombatAim
{
    /// <summary>The horizontal facing a swing or a charge is struck along.</summary>
    Vector3 FlatForward { get; }

    /// <summary>The point the crosshair is on.</summary>
    Vector3 Crosshair { get; }

    /// <summary>Where a round leaves the held gun, or null to fire from the eye.</summary>
    Vector3? Muzzle(Player player);

    /// <summary>The middle of the spear as drawn in the hand, or null when none is drawn.</summary>
    Vector3? SpearCentre(Player player);

    /// <summary>Kicks the view up by <paramref name="pitch"/> after a shot.</summary>
    void Kick(float pitch);

    /// <summary>Eats the wielded <paramref name="meal"/> in place of a swing.</summary>
    void Eat(Player player, ItemDefinition meal);
}
