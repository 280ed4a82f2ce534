using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
namespace Belnozo.Rendering;
/// <summary>
/// What another player carries that opens out over its whole animation and so cannot
/// be one carried model over the hand. Every held form these items can take, a whole
/// item, half of a pair, a shield, is a piece here, and <see cref="Pieces"/> is the
/// one place the rule is written down.
/// </summary>
internal static class RemoteHold
{
	/// <summary>One held model and its transform, already in model space.</summary>
	internal readonly record struct Piece(VoxelModel Model, ItemDefinition Item, Matrix4x4 Transform);
	/// <summary>Whether this state carries something in hand.</summary>
	internal static bool Holding(in CharacterState state, Equipment outfit) {
		// A shield in the main hand is drawn by Pieces at its mount, not as a held item, so it
		// does not count as holding.
		ItemDefinition held = outfit.MainHand;
		return held is not null && !state.Stowed && !Shields.IsShield(held);
	}
	/// <summary>
	/// The held pieces outside the body, in the order they are added. A tool that
	/// draws on a use opens out on the same path a bow does, so it is listed here and
	/// nowhere is its shape decided twice.
	/// </summary>
	internal static void Pieces(CharacterRig rig, in CharacterState state, Equipment outfit,
			Func<ItemDefinition, VoxelModel> modelOf, VoxelModel? arrow, List<Piece> into) {
		ItemDefinition held = outfit.MainHand;
		if (held is null) {
			return;
		}
		// Computed once up front because every sheathed piece and every shield mount is pushed
		// back by the same armour depth.
		float behind = SheathHold.ArmourBehind(outfit, Player.Height);
		// Sheathed: both halves are worn, the main hand at the scabbard and the off
		// hand at the one behind it, so neither half is held.
		if (state.Stowed) {
			if (Shields.IsShield(held)) {
				AddShield(rig, state, held, behind, modelOf, into);
				return;
			}
			// For a pair the main-hand half is what sits at the scabbard, not the pair item
			// itself.
			ItemDefinition main = DualPairs.Drawn(held);
			VoxelModel? sheathed = modelOf(main);
			if (sheathed is null) {
				return;
			}
			into.Add(new Piece(sheathed, main,
				rig.SheathedItemTransform(sheathed, state, RangedHold.ItemScaleFor(main),
					state.Sheath, Sheaths.TopRaised(main.Archetype, state.Sheath),
					behind, Sheaths.Turned(main.Archetype, state.Sheath))));
			// A shield carried with the item takes the off-hand slot, so no left half is added
			// after it.
			ItemDefinition carried = Shields.ShieldOf(held);
			if (carried is not null) {
				AddShield(rig, state, carried, behind, modelOf, into);
				return;
			}
			if (held.Pair is { } pair) {
				ItemDefinition half = pair.Left;
				VoxelModel? one = modelOf(half);
				if (one is not null) {
					into.Add(new Piece(one, half,
						rig.OffSheathedItemTransform(one, state, RangedHold.ItemScaleFor(half),
							state.Sheath, Sheaths.TopRaised(half.Archetype, state.Sheath),
							behind, Sheaths.Turned(half.Archetype, state.Sheath))));
				}
			}
			// Stowed items never fall through to the held paths below.
			return;
		}
		if (Shields.IsShield(held)) {
			AddShield(rig, state, held, behind, modelOf, into);
			return;
		}
		// A pole rests pitched while no swing is under way.
		if (Tackle.IsPole(held) && modelOf(held) is VoxelModel pole) {
			// Only the rest pose is pitched by 1.2 radians about the pivot; during a swing the
			// swing angle alone sets the pose.
			Matrix4x4 resting = state.Anim.WeaponAngle is null
				? Matrix4x4.CreateRotationZ(1.2f, VoxelModel.Pivot)
				: Matrix4x4.Identity;
			into.Add(new Piece(pole, held, resting * rig.HeldItemTransform(pole, state, true, 1f, CharacterRig.HeldStyle.Standard)));
			return;
		}
		// A deed rests the same way a pole does.
		if (LandDeeds.Is(held) && modelOf(held) is VoxelModel deed) {
			Matrix4x4 resting = state.Anim.WeaponAngle is null
				? Matrix4x4.CreateRotationZ(1.2f, VoxelModel.Pivot)
				: Matrix4x4.Identity;
			into.Add(new Piece(deed, held, resting * rig.HeldItemTransform(deed, state, true, 1f, CharacterRig.HeldStyle.Standard)));
			return;
		}
		ItemDefinition drawn = DualPairs.Drawn(held);
		VoxelModel? mainModel = modelOf(drawn);
		// With no model for the drawn item nothing is added, not even a shield or off-hand half.
		if (mainModel is null) {
			return;
		}
		// The main hand, scaled and styled as this item is carried.
		float scale = RangedHold.ItemScaleFor(drawn);
		CharacterRig.HeldStyle style = SceneRenderer.CarryStyleFor(
			drawn, state.IsAiming, state.ReloadProgress > 0f, state.ThrowProgress > 0f);
		into.Add(new Piece(mainModel, drawn,
			rig.HeldItemTransform(mainModel, state, true, scale, style)));
		// A nocked arrow rests along the bow until it is loosed.
		if (style == CharacterRig.HeldStyle.BowAim && state.FireRecoil <= 0.35f
			&& arrow is not null) {
			// The arrow is shown only while recoil is at or below 0.35, so it disappears early in
			// the loosing motion.
			into.Add(new Piece(arrow, drawn,
				rig.HeldItemTransform(arrow, state, true, 1f, CharacterRig.HeldStyle.ArrowNocked)));
		}
		// An item with a shield shows that shield in place of an off-hand half.
		ItemDefinition carried2 = Shields.ShieldOf(held);
		// Checked before the pair, so an item with both shows the shield and never the left half.
		if (carried2 is not null) {
			AddShield(rig, state, carried2, behind, modelOf, into);
			return;
		}
		if (held.Pair is { } pair2) {
			ItemDefinition half2 = pair2.Left;
			VoxelModel? off = modelOf(half2);
			if (off is not null) {
				into.Add(new Piece(off, half2,
					rig.OffHandItemTransform(off, state, RangedHold.ItemScaleFor(half2),
						CharacterRig.PairRestStyle(state))));
			}
		}
	}
	/// <summary>A shield at its mount behind the arm.</summary>
	private static void AddShield(CharacterRig rig, in CharacterState state, ItemDefinition shield, float behind,
			Func<ItemDefinition, VoxelModel?> modelOf, List<Piece> into) {
		// An item with no model adds no piece instead of failing.
		if (modelOf(shield) is VoxelModel face) {
			into.Add(new Piece(face, shield, rig.ShieldItemTransform(face.Frame, state, behind)));
		}
	}
}
