using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The death overlay (the nap's darkness and the spawn note), the graves on the map, and the farm's aim and beds.
public sealed partial class Game
{
    void DrawDeathOverlay(int w, int h)
    {
        float night = NapDarkness();
        if (night > 0f) _widgets.Ui.Rect(0, 0, w, h, new Vector4(0, 0, 0.02f, night));
        if (_spawnNoteAge < 0f) return;
        // Fades in, holds, dissolves.
        float a = Math.Clamp(_spawnNoteAge / 0.35f, 0f, 1f) * Math.Clamp((3.2f - _spawnNoteAge) / 0.8f, 0f, 1f);
        // The same text drawn 2 pixels down-right in translucent black gives a shadow under the
        // gold.
        _widgets.Ui.TextCentred(w * 0.5f + 2, h * 0.2f + 2, 4, new Vector4(0f, 0f, 0f, 0.6f * a), "SPAWN UPDATED");
        _widgets.Ui.TextCentred(w * 0.5f, h * 0.2f, 4, new Vector4(1f, 0.84f, 0.42f, a), "SPAWN UPDATED");
    }

    List<(int X, int Z)> GraveMarks() => Online
        ? OnlineGraveMarks()
        : _graves.All.Select(g => ((int)g.X, (int)g.Z)).ToList();

    // The farm's aim: solo, and only while nothing else holds the player.
    FarmAim? FarmGhostNow() => _farm is { } ghost && !Online && _screen == Screen.None && _player.IsAlive
        && !_menuVista && !StoryScenePlaying && !FishingHoldsTheAngler && _vehicles.Riding == null
            ? ghost.Aim(_player, DoorEye, _camera.Forward) : null;

    /// <summary>
    /// Inside a dungeon no farm beds are given.
    /// </summary>
    IReadOnlyList<FarmPlotFeature>? FarmBedsNow() => _farm != null && _dungeons.Inside == null ? _farm.Plots : null;
}
