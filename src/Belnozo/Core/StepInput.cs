namespace Belnozo.Core;

/// <summary>
/// One fixed step's keys for a body: the move along the camera's forward and right, a jump,
/// the camera's yaw the move is measured from, and a flying machine's climb.
/// </summary>
public struct StepInput
{
    /// <summary>Along the camera's flat forward: 1 ahead, -1 back.</summary>
    public float MoveX;

    /// <summary>Along the camera's right: 1 right, -1 left.</summary>
    public float MoveZ;

    public bool Jump;

    /// <summary>The camera's yaw in radians; 0 looks along +x.</summary>
    public float CameraYaw;

    /// <summary>A flying machine's climb: 1 pulls up, 0 lets the nose alone.</summary>
    public float Ascend;
}
