using System;
using System.Numerics;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

// The server's corrections of where the captain stands, placed against the blocks this game has.
public sealed partial class Game
{
    private OnlineSession.CorrectionPlacer CorrectionPlacer =>
        _correctionPlacer ??= new OnlineSession.CorrectionPlacer(PlaceCorrection);

    /// <summary>
    /// Moves the player by <paramref name="wanted"/> with the owed correction. While riding or flying the move is
    /// applied as it is.
    /// </summary>
    private Vector3 PlaceCorrection(Vector3 wanted, Vector3 owed, bool force)
    {
        // Riding or flying skips the block-aware move. The wanted step is applied whole and the
        // owed correction is ignored.
        if (_vehicles.Riding is not null || _player.FlyMode)
        {
            _player.Position += wanted;
            return wanted;
        }
        return CorrectionMove.Place(_player, _world, wanted, owed, force);
    }

    /// <summary>Settles where the captain is felt while not riding.</summary>
    private Vector3 CorrectedSpot(Vector3 feet) =>
        _vehicles.Riding is null ? CorrectionMove.SpotFor(_player, _world, feet) : feet;

    /// <summary>
    /// Stands the captain back on clear ground when the other game's truth left the body inside blocks.
    /// </summary>
    private void RescueEmbeddedCaptain(float dt)
    {
        // The wait counts down even on frames where the rescue is skipped.
        if (_rescueWait > 0) _rescueWait -= dt;
        if (!Online || !OnlineInPlay || !_player.IsAlive || _player.FlyMode || InStoryPhase || InWorldBossFight) return;
        if (_vehicles.Riding is not null || _rescueWait > 0) return;
        switch (CorrectionMove.Rescue(_player, _world))
        {
            case CorrectionMove.Rescued.Moved:
                Console.WriteLine($"Online: the captain was inside blocks at {_player.Position:F1} and is stood on clear ground.");
                break;
            case CorrectionMove.Rescued.NoClearGround:
                // When no clear ground was found, the rescue waits a second before searching again
                // instead of searching every frame.
                _rescueWait = 1f;   // try again a second later
                break;
        }
    }
}
