using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// A view of the land the homestead editor works through: the flat patch's orbit
/// (<see cref="PatchView"/>) or the real world's camera (<see cref="WorldLandView"/>). It is centred
/// on a point, turned and zoomed, and maps between the land and the screen inside its viewport.
/// </summary>
internal interface ILandView
{
    /// <summary>The world point the view is centred on, in terrain units.</summary>
    Vector3 Focus { get; }

    float Yaw { get; }

    float Pitch { get; }

    float Zoom { get; }

    (float X, float Y, float W, float H) Viewport { get; }

    /// <summary>Bumps on every change to what the view shows.</summary>
    int Version { get; }

    /// <summary>The ground directions that face up and right on screen.</summary>
    Vector2 Forward { get; }

    Vector2 Right { get; }

    void CentreOn(float x, float z, float height);

    void Frame((float X, float Y, float W, float H) viewport);

    void Turn(float yaw, float pitch);

    void Zoomed(float zoom);

    Vector2 Project(float x, float height, float z);

    bool Unproject(Vector2 screen, Func<float, float, float> heightAt, out float x, out float z);

    bool Holds(Vector2 p);

    bool Clip(ref Vector2 a, ref Vector2 b);

    List<Vector2> ClipPolygon(IReadOnlyList<Vector2> polygon);
}
