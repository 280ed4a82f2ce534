using System;
using System.Numerics;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private CombatHands CombatHandsNow(bool handsOff)
    {
        WireDeedDialogue();

        return new CombatHands(
            Free: _mouseCaptured && !handsOff,
            Left: _mouse.IsButtonPressed(Silk.NET.Input.MouseButton.Left),
            Right: _mouse.IsButtonPressed(Silk.NET.Input.MouseButton.Right),
            Gunner: WorldBossGunner,
            Pole: PoleInHand || DeedInHand,
            StoryHolds: StoryHoldsControls);
    }

    /// <summary>
    /// The aim the fight reads back: along the captain's own facing when the world boss turns him
    /// to the way, otherwise along the camera's flat forward.
    /// </summary>
    private ICombatAim CombatAimNow(Vector3 flatForward)
    {
        // One aim object is reused and only its direction is updated each call.
        var aim = _combatAim ??= new GameAim(this);

        aim.Flat = WorldBossTurnsToTheWay
            ? new Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing))
            : flatForward;
        return aim;
    }
}
