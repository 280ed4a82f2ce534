using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// Where a put-away weapon rides on the body, and how it travels between the hand and there.
/// Placements are in the body's own frame, in world voxels from the point between the feet:
/// X forward, Y up, Z to the body's right. On the back a blade hangs at a diagonal, its hilt
/// over the right shoulder; at the belt it lies along the outside of the left hip, hilt forward
/// and a little raised, where the resting left hand finds it.
/// </summary>
public static class SheathHold
{
    /// <summary>Seconds of progress either side of the change of owner over which the weapon glides.</summary>
    const float GlideSpan = 0.2f;

    /// <summary>How far a blade on the back leans from upright, in radians.</summary>
    const float BackLean = 0.7f;

    /// <summary>How far the hilt at the belt rises above the point, in radians.</summary>
    const float HipLift = 0.26f;

    /// <summary>The share of the weapon's length, from its held end, at which the belt holds it.</summary>
    const float HipHold = 0.2f;

    /// <summary>The left arm's swing while its hand rests on a hilt at the belt.</summary>
    const float RestingHand = 0.38f;

    /// <summary>The depth of the body's back face: nothing slung there may come forward of it.</summary>
    public static float BackPlane(float bodyHeight)
    {
        float scale = bodyHeight / ModelLibrary.PlayerUnits;
        // The pack on the back is the body's rearmost design row.
        float back = ModelLibrary.DesignVoxelCentre(0, 10, -5).X - ModelLibrary.DesignVoxelUnits * 0.5f;
        return (back - 32f) * scale;
    }

    /// <summary>How far worn chest armour stands off the back: one design voxel when a forged piece is worn.</summary>
    public static float ArmourBehind(Equipment equipment, float bodyHeight) =>
        equipment.Get(EquipSlot.Chest) is { ArmourForge: not null } ? CharacterRig.DesignVoxelSize(bodyHeight) : 0f;

    /// <summary>
    /// The weapon arm's swing and yaw at the top of a reach for the slot: up and back over the
    /// right shoulder for the back, down, forward and across to the left for the belt.
    /// </summary>
    public static (float Front, float Across)? Reach(SheathSlot slot) => slot switch
    {
        SheathSlot.Back => (3.4f, 0f),
        SheathSlot.Hip => (0.6f, 0.7f),
        _ => null,
    };

    /// <summary>
    /// How far a gliding weapon is towards its place on the body, 1 there and 0 in the hand, or
    /// null when it is not gliding. Putting away, it glides over the span before the change of
    /// owner at half way; taking out, over the span after.
    /// </summary>
    public static float? Glide(float progress, bool sheathing)
    {
        if (sheathing)
        {
            return progress >= 0.5f - GlideSpan && progress < 0.5f
                ? CharacterRig.Smooth01((progress - (0.5f - GlideSpan)) / GlideSpan)
                : null;
        }
        return progress >= 0.5f && progress < 0.5f + GlideSpan
            ? 1f - CharacterRig.Smooth01((progress - 0.5f) / GlideSpan)
            : null;
    }

    /// <summary>
    /// The placement a share <paramref name="t"/> of the way from <paramref name="from"/> to
    /// <paramref name="to"/>, moved rigidly: the turn is slerped, the size kept, and
    /// <paramref name="pivot"/> travels in a straight line between its two places.
    /// </summary>
    public static Matrix4x4 Between(Matrix4x4 from, Matrix4x4 to, Vector3 pivot, float t)
    {
        if (t <= 0f)
        {
            return from;
        }
        if (t >= 1f)
        {
            return to;
        }
        Matrix4x4.Decompose(from, out Vector3 scaleA, out Quaternion turnA, out _);
        Matrix4x4.Decompose(to, out Vector3 scaleB, out Quaternion turnB, out _);
        Matrix4x4 linear = Matrix4x4.CreateScale(Vector3.Lerp(scaleA, scaleB, t))
            * Matrix4x4.CreateFromQuaternion(Quaternion.Slerp(turnA, turnB, t));
        Vector3 target = Vector3.Lerp(Vector3.Transform(pivot, from), Vector3.Transform(pivot, to), t);
        return linear * Matrix4x4.CreateTranslation(target - Vector3.Transform(pivot, linear));
    }

    /// <summary>
    /// A drawing or sheathing weapon's placement: the hand's moved rigidly towards the sheath's
    /// about the weapon's butt by <paramref name="glide"/>. Going to or from the back it rides up
    /// over the shoulder on the way.
    /// </summary>
    public static Matrix4x4 Route(Matrix4x4 hand, Matrix4x4 sheathed, Vector3 butt, float glide, SheathSlot slot,
        Matrix4x4 trunk, ItemFrame frame, bool ranged)
    {
        // Off the back, or a bow or a gun on it, the weapon glides straight, about its own middle.
        if (slot != SheathSlot.Back || ranged)
        {
            return Between(hand, sheathed, frame.FilledCentre, glide);
        }
        var placed = Between(hand, sheathed, butt, glide);
        if (glide <= 0f || glide >= 1f)
        {
            return placed;
        }
        // The arc is measured against the weapon's own length.
        float length = (frame.FilledHigh.Y - frame.FilledLow.Y) * frame.Scale;
        float rise = MathF.Sin(MathF.PI * glide) * MathF.Min(WorldScale.ToVoxels(0.2f), length * 0.25f);
        Vector3 up = Vector3.TransformNormal(Vector3.UnitY, trunk);
        up = up.LengthSquared() > 0f ? Vector3.Normalize(up) : Vector3.UnitY;
        return placed * Matrix4x4.CreateTranslation(up * rise);
    }

    /// <summary>
    /// The weapon's placement on the body for its slot. <paramref name="topRaised"/> carries it
    /// with its top end up rather than its hilt; <paramref name="turned"/> gives its drawn face to
    /// the body. Armour behind pushes a slung weapon out by its depth.
    /// </summary>
    public static Matrix4x4 Local(SheathSlot slot, bool topRaised, SheathModel model, float bodyHeight, float armourBehind, bool turned)
    {
        Vector3 centre = (model.Low + model.High) * 0.5f;
        float length = (model.High.Y - model.Low.Y) * model.Unit;
        float depth = (model.High.Z - model.Low.Z) * model.Unit;
        float scale = bodyHeight / ModelLibrary.PlayerUnits;

        if (slot == SheathSlot.Hip)
        {
            // From the held end to the other: back along the hip and a little down.
            Vector3 along = new(-MathF.Cos(HipLift), -MathF.Sin(HipLift), 0f);
            Vector3 face = turned ? Vector3.UnitZ : -Vector3.UnitZ;
            // The belt holds the weapon where the resting left hand lies.
            Vector3 hold = CharacterRig.LeftWristAt(RestingHand, bodyHeight);
            // The model's own +Y runs from its low end to its high end; a raised top holds it by
            // the high end instead.
            Vector3 axis = topRaised ? -along : along;
            Vector3 heldEnd = hold - along * (length * HipHold);
            Vector3 middle = heldEnd + along * (length * 0.5f);
            return Placed(centre, model.Unit, axis, face, middle);
        }

        // The back: a diagonal across it, the held end over the right shoulder.
        Vector3 down = new(0f, -MathF.Cos(BackLean), -MathF.Sin(BackLean));
        Vector3 backFace = turned ? Vector3.UnitX : -Vector3.UnitX;
        Vector3 spine = new(
            BackPlane(bodyHeight) - armourBehind - depth * 0.5f - scale,
            ModelLibrary.DesignVoxelCentre(0, 11, 0).Y * scale,
            0f);
        return Placed(centre, model.Unit, topRaised ? -down : down, backFace, spine);
    }

    /// <summary>
    /// A placement mirrored through the body's left-right plane. The model is mirrored about its
    /// own middle as well, so the two reflections make a true turn and no face is drawn inside out.
    /// </summary>
    public static Matrix4x4 Mirrored(Matrix4x4 local, SheathModel model, float bodyHeight)
    {
        float middle = (model.Low.Z + model.High.Z) * 0.5f;
        var flip = Matrix4x4.CreateScale(1f, 1f, -1f);
        Matrix4x4 ownMirror = Matrix4x4.CreateTranslation(0f, 0f, -middle) * flip * Matrix4x4.CreateTranslation(0f, 0f, middle);
        return ownMirror * local * flip;
    }

    /// <summary>
    /// The model laid with its own +Y along <paramref name="axis"/>, its drawn face (+Z) along
    /// <paramref name="face"/>, scaled by <paramref name="unit"/> and centred on <paramref name="at"/>.
    /// </summary>
    static Matrix4x4 Placed(Vector3 centre, float unit, Vector3 axis, Vector3 face, Vector3 at)
    {
        Vector3 side = Vector3.Cross(axis, face);
        var turn = new Matrix4x4(
            side.X, side.Y, side.Z, 0f,
            axis.X, axis.Y, axis.Z, 0f,
            face.X, face.Y, face.Z, 0f,
            0f, 0f, 0f, 1f);
        return Matrix4x4.CreateTranslation(-centre) * Matrix4x4.CreateScale(unit) * turn * Matrix4x4.CreateTranslation(at);
    }
}
