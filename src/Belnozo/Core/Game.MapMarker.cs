using System.Numerics;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// Puts a pin at a horizontal place, on the map as well, or takes it away when given
    /// nothing. The pin's age starts again.
    /// </summary>
    private void SetMapMarker((int X, int Z)? at)
    {
        _mapMarker = at;
        _mapMarkerAge = 0f;
        // The map's own marker is kept in step with the pin.
        _map.PlayerMarker = at;
    }

    private void ResetMapMarker() => SetMapMarker(null);

    /// <summary>Puts back the pin a save holds, or none.</summary>
    private void RestoreMapMarker(SaveData save)
    {
        SavedMapMarker? at = save.MapMarker;
        SetMapMarker(at is null ? null : (at.X, at.Z));
    }

    private void CaptureMapMarker(SaveData data)
    {
        var put = _mapMarker;
        // No pin saves null, so a restore takes the pin away.
        data.MapMarker = put is { } at ? new SavedMapMarker { X = at.X, Z = at.Z } : null;
    }

    /// <summary>Where the marker stands out in the world — the column top under its cell's centre.</summary>
    private Vector3? MapMarkerGoal
    {
        get
        {
            var at = _mapMarker;
            if (at is null)
                return null;
            // Adding 0.5 aims at the middle of the cell, not its corner.
            float x = at.Value.X + 0.5f, z = at.Value.Z + 0.5f;
            return new Vector3(x, GroundTopAt(x, z), z);
        }
    }

    /// <summary>Ages the pin, and takes it away once the living player has reached it.</summary>
    private void TickMapMarker(float dt)
    {
        var at = _mapMarker;
        if (at is null)
            return;
        _mapMarkerAge += dt;
        // Only the horizontal distance to the cell's middle counts; height is ignored.
        var to = new Vector2(at.Value.X + 0.5f - _player.Position.X, at.Value.Z + 0.5f - _player.Position.Z);
        // The length is halved before the test against 2.5, so the pin is reached within 5 units;
        // a dead player never reaches it.
        if (_player.IsAlive && to.Length() * 0.5f <= 2.5f)
        {
            SetMapMarker(null);
            Told("MARKER REACHED");
        }
    }

    /// <summary>
    /// The marker chevrons that lead from the player toward the pin, fading in as the pin ages,
    /// and a ring around the pin once it is near. None while dead, in a dungeon or during a
    /// story scene.
    /// </summary>
    private void QueueMarkerPath()
    {
        var goal = MapMarkerGoal;
        if (goal is not { } end || !_player.IsAlive || _dungeons.Inside != null || StoryScenePlaying)
            return;
        // The chevrons fade in over 0.8 seconds of the pin's age; at 0.4 s they are half strength,
        // and at age zero nothing is drawn.
        float strength = Math.Clamp(_mapMarkerAge / 0.8f, 0f, 1f);
        if (strength <= 0f)
            return;
        GuidePath.Marks(_player.Position, end, _elapsed, strength, PathGround(_player.Position, end),
            _markerMarks);
        foreach (GuidePath.Mark mark in _markerMarks)
        {
            // The wide glow arms are queued first, then the narrower core over them.
            var (close, far) = GuidePath.Arms(mark, 1.9f);
            GroundQuad(close, MarkerGlow, mark.Alpha);
            GroundQuad(far, MarkerGlow, mark.Alpha);
            var (closeCore, farCore) = GuidePath.Arms(mark, 1f);
            GroundQuad(closeCore, MarkerCore, mark.Alpha);
            GroundQuad(farCore, MarkerCore, mark.Alpha);
        }

        var span = new Vector2(end.X - _player.Position.X, end.Z - _player.Position.Z);
        // The ring shows only within the voxel length of 64 world units.
        if (span.Length() <= Belnozo.World.WorldScale.ToVoxels(64f))
        {
            QueueGoalRing(end, strength, MarkerCore, MarkerGlow);
        }
    }
}
