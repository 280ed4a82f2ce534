using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>The fishing over the picture: the rings on the water, everyone's lines, the fish under
/// the lure, the fight's bar and the catch's caption.</summary>
public sealed partial class Game
{
    private void DrawFishing(int width, int height)
    {
        Matrix4x4 vp = _camera.ViewProjection;
        DrawRings(vp, width, height);
        DrawRemoteAnglers(vp, width, height);
        if (_line is { } line)
        {
            // The fish swims just under the surface the lure rides.
            if (line.Shadow is { } fish) DrawShadow(fish, line.Spot.Top - 0.15f, vp, width, height);
            if (line.Out) DrawLineAndBobber(line, vp, width, height);
            if (line.Now == FishingLine.Stage.Fighting) DrawFight(line, width, height);
        }
        if (_catch is { } scene) DrawCatchCaption(scene, width, height);
    }
}
