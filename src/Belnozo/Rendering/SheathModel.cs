using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// What a model in its sheath needs to know about itself: where its pivot is and how tall
/// the filled part of it comes out.
/// </summary>
public readonly record struct SheathModel(Vector3 Pivot, float Unit, Vector3 Low, Vector3 High)
{
    public static SheathModel Of(VoxelModel model, float itemScale) => Of(model.Frame, itemScale);

    public static SheathModel Of(ItemFrame frame, float itemScale) =>
        new(frame.LocalPivot, frame.Scale * itemScale, frame.FilledLow, frame.FilledHigh);

    /// <summary>The height of the filled part, in scaled units.</summary>
    public float Length => (High.Y - Low.Y) * Unit;
}
