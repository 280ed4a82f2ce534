using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The air smash's drawing fixtures: a weapon as the rig draws it, a body standing in a smash cue,
/// and the pose the rig reads off a state.
/// </summary>
public static partial class AirSmashSelfTest
{
    private static CharacterRig? _rig;

    /// <summary>A weapon as the rig draws it: the rig, the equipment it is held in, the item, its hold and its swing set.</summary>
    private sealed record Kit(CharacterRig Rig, Equipment Equipment, ItemDefinition Weapon,
        CharacterRig.WeaponInHand InHand, SwingSet Set);

    /// <summary>The things a hand-off past a recovery's commit can be: a held press, a tap, a guard, a sheathe, a jump and a dodge.</summary>
    private enum HandOffAction
    {
        Press,
        Tap,
        Guard,
        Sheathe,
        Jump,
        Dodge,
    }

    /// <summary>The kit a weapon is drawn with: in the hand at its rest style, on the one shared rig.</summary>
    private static Kit KitOf(ItemDefinition weapon)
    {
        // The rig is built once and shared, because building it is costly and it keeps no
        // weapon of its own.
        _rig ??= RigGolden.NewRig();
        var equipment = new Equipment();
        equipment.Equip(weapon);
        var frame = HeadlessModels.Weapon(weapon).Frame;
        var inHand = new CharacterRig.WeaponInHand(frame, RangedHold.ItemScaleFor(weapon),
            CharacterRig.RestStyleFor(weapon), false, 0f, false, null);
        return new Kit(_rig, equipment, weapon, inHand, SwingSets.Of(weapon));
    }

    /// <summary>The kit's rig drawn in a state, the weapon in the hand.</summary>
    private static CharacterRig.RigMatrices Draw(Kit kit, CharacterState state) =>
        kit.Rig.Matrices(state, kit.Equipment, true, kit.InHand);

    /// <summary>A smash cue of the window at a phase and its progress, after <paramref name="entry"/> (a dive cut short) where one is given.</summary>
    private static SwingCue SmashCue(SwingSet set, SmashPhase phase, float progress, BlowEntry entry = default) =>
        new(true, set, 0, entry, entry == default ? 0f : 1f, default, 0f, 0f, phase, progress, 0f,
            phase is SmashPhase.Gather or SmashPhase.Dive, 0f, SwingSets.ChainLength(set, CombatTuning.Current));

    /// <summary>The kit on its feet at the origin facing <see cref="RigFacing"/>, in a cue, walking and guarding as given.</summary>
    private static CharacterState Standing(Kit kit, SwingCue cue, float walk, float guard) =>
        new CharacterState(Vector3.Zero, RigFacing, 0f, 0.9f, walk, false, 0f, SwingStyle.Stab,
            0f, false, kit.Weapon.Archetype, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, guard,
            default, 0f, 0f, Sheaths.SlotFor(kit.Weapon), false, 0f, 1f, false, 0f,
            Repose.Standing, 0f, cue, false, default, SwingSets.Dual(kit.Set), 1f, false);

    /// <summary>The pose the rig draws a state's weapon arm in: the blow or smash it is in, else its carry.</summary>
    private static BlowPose PoseOf(CharacterState state) =>
        CharacterRig.FightingPose(in state, true) ?? CharacterRig.RestPose(in state, true);
}
