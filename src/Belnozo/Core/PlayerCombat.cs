using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The player's combat: aiming, ranged fire, spear throws, the melee swing and
/// eating a meal held in the hand.
/// </summary>
public static class PlayerCombat
{
	/// <summary>
	/// Decides whether the player aims this frame: an aim-capable wielded archetype,
	/// no gunner seat, a free hand and the right button held.
	/// </summary>
	public static AimState TakeAim(Player player, CombatHands hands, float pitch)
	{
		var held = player.Wielded?.Archetype;
		var aiming = held is { } archetype && Archetypes.CanAim(archetype) && !hands.Gunner;
		var draw = aiming && hands.Free && hands.Right;
		player.SetAiming(draw);
		// The aim pitch follows the camera while drawn, throwing or still lowering;
		// otherwise it rests at zero.
		player.AimPitch = draw || player.ThrowTimer > 0 || player.AimShown ? pitch : 0f;
		return new AimState(draw, held);
	}

	/// <summary>
	/// Everything that acts on elapsed time: the air smash, the charge-up and
	/// release, guarding, firing or swinging, and the spear release and melee swing.
	/// </summary>
	public static void Step(
		Player player,
		EntityManager entities,
		IVoxelSource world,
		CombatHands hands,
		AimState aimed,
		ICombatAim aim,
		float dt)
	{
		// The air smash needs the left button with free hands and nothing else holding them: not
		// aiming, no gunner seat and no pole.
		var airSmash = hands.Free && !aimed.Aiming && !hands.Gunner && !hands.Pole
			&& hands.Left;
		player.TickAirSmash(dt, airSmash, world);
		if (player.TakeSmashImpact() is { } landed)
			entities.ResolveAirSmash(player, landed);
		if (player.TakeSmashRefused())
			entities.SmashRefusedFor(player);
		// The charge is ticked after the smash has been resolved, and it is given the same
		// air-smash flag and hand state.
		player.TickCharge(dt, airSmash, hands.Free);
		// Every charge released this frame is resolved along the flattened forward
		// direction.
		while (player.TakeChargeEvent() is { } released)
			entities.ResolveCharge(player, released, aim.FlatForward);
		if (player.TakeChargeRefused())
			entities.ChargeRefusedFor(player);
		// Guarding is held rather than pressed: it follows the right button while the
		// hands are free and nothing else owns them.
		player.KeepGuard(hands.Free && !hands.StoryHolds && !aimed.Aiming && !hands.Gunner && !hands.Pole
			&& hands.Right);

		// A gunner seat owns the buttons, so no throw, shot or swing starts from here while
		// seated.
		if (!hands.Gunner)
		{
			if (hands.Free && hands.Left)
			{
				// Aiming with a spear wielded throws it instead of firing anything.
				if (aimed.Aiming && aimed.Held == Archetype.Spear)
					ThrowSpear(player);
				else if (aimed.Aiming)
					Fire(player, entities, aim);
				else
					Attack(player, aim, hands.Pole);
			}
			else if (hands.Free && player.AttackBuffered && !aimed.Aiming)
			{
				Attack(player, aim, hands.Pole);
			}
		}

		// The spear release and the swing tick run every frame, even in a gunner seat, so a throw
		// or swing already under way still finishes.
		ReleaseSpear(player, entities, world, aim);
		entities.TickPlayerSwing(player, aim.FlatForward);
	}

	/// <summary>
	/// The frame the attack button went down. A held pole ignores the press.
	/// </summary>
	public static void Press(Player player, ICombatAim aim, bool pole)
	{
		// The press is noted before the swing only when no pole is held.
		if (pole) return;
		player.AttackPressed();
		Attack(player, aim, pole);
	}

	/// <summary>
	/// The swing: a wielded meal is eaten, anything else goes through
	/// Player.TryAttack.
	/// </summary>
	public static void Attack(Player player, ICombatAim aim, bool pole)
	{
		// A dead or stunned player does not attack.
		if (!player.IsAlive || player.StunnedFor > 0f)
			return;
		// A held pole owns the hands.
		if (pole)
			return;
		// Eating takes the place of the swing; a wielded item with food never reaches TryAttack.
		if (player.Wielded is { Food: not null } meal)
		{
			aim.Eat(player, meal);
			return;
		}
		player.TryAttack();
	}

	/// <summary>
	/// The round: it leaves from the muzzle, or the eye when there is none, towards
	/// the crosshair, and a shot that goes off kicks the view.
	/// </summary>
	public static void Fire(Player player, EntityManager entities, ICombatAim aim)
	{
		if (!player.IsAlive || !player.IsAiming)
			return;

		// The eye stands at 78% of the player's height above the visual feet.
		var eye = player.VisualFeet + new Vector3(0f, Player.Height * 0.78f, 0f);
		var barrel = aim.Muzzle(player) ?? eye;
		var direction = Vector3.Normalize(aim.Crosshair - barrel);
		// The view kicks only when the call succeeds and reports that a round actually left.
		if (entities.FireRanged(player, barrel, direction, out var fired) && fired)
			aim.Kick(0.027f);
	}

	/// <summary>
	/// Begins the spear throw while aiming, unless one is already under way.
	/// </summary>
	public static void ThrowSpear(Player player)
	{
		if (!player.IsAlive || !player.IsAiming || player.ThrowTimer > 0f)
			return;
		player.BeginSpearThrow();
	}

	/// <summary>
	/// Eats the meal. A refusal other than being too soon is noted as an attempt,
	/// and only an eaten meal consumes one.
	/// </summary>
	public static void EatDefault(Player player, ItemDefinition meal, bool taught = false)
	{
		var answer = player.Eat(meal, taught);
		// A too-soon refusal is not noted, so repeated eating during the wait leaves no attempts
		// behind.
		if (answer != Meal.Eaten && answer != Meal.TooSoon)
			player.NoteEatAttempt();
		if (answer != Meal.Eaten)
			return;
		player.ConsumeOne(meal);
	}

	/// <summary>
	/// The throw, for <see cref="Step"/>: launches the spear once its release is due,
	/// and abandons the throw when the spear is no longer in hand or cannot launch.
	/// </summary>
	public static void ReleaseSpear(
		Player player,
		EntityManager entities,
		IVoxelSource world,
		ICombatAim aim)
	{
		if (!player.SpearReleaseDue) return;
		// The due release is taken before the checks, so a throw that is abandoned is not tried
		// again on the next frame.
		player.TakeSpearRelease();
		// The spear must still be in the main hand at release; swapping it away during the wind-up
		// abandons the throw.
		if (!player.IsAlive || player.Equipment.MainHand?.Archetype != Archetype.Spear)
		{
			player.AbandonSpearThrow();
			return;
		}
		// The launch is planned from the eye towards the crosshair, checked against
		// solid blocks in the world.
		var eye = player.VisualFeet + new Vector3(0f, Player.Height * 0.78f, 0f);
		// The solid test floors each coordinate to find the block, so negative positions fall into
		// the block below rather than towards zero.
		var launch = SpearThrow.Plan(
			eye,
			aim.SpearCentre(player),
			aim.Crosshair,
			point => Blocks.IsSolid(world.GetBlock(
				(int)MathF.Floor(point.X), (int)MathF.Floor(point.Y), (int)MathF.Floor(point.Z))));
		// A launch the entity manager refuses also abandons the throw.
		if (!entities.ThrowSpear(player, launch.Origin, launch.Direction))
			player.AbandonSpearThrow();
	}
}
