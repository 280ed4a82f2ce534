using System;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Animation;

/// <summary>
/// Lays a clip's overlay on a character's pose. A replace clip pulls each channel it writes
/// towards its own value by the clip's weight; an add clip puts its value, weighted, on top of
/// what the body already does. Channels the clip does not write are left alone, and an inactive
/// overlay leaves the pose exactly as it was.
/// </summary>
public static class PoseOverlay
{
    public static CharacterRig.Pose Apply(CharacterRig.Pose pose, AnimationOverlay overlay)
    {
        if (!overlay.Active)
        {
            return pose;
        }
        ChannelValues v = overlay.Values.ForHumanoid();
        float w = overlay.Weight;
        bool replace = overlay.Blend == BlendMode.Replace;

        float Mix(Channel c, float under, float scale = 1f) =>
            !v.Written(c) ? under
            : replace ? under + (v[c] * scale - under) * w
            : under + v[c] * scale * w;

        return pose with
        {
            LegLeft = Mix(Channel.LegLeft, pose.LegLeft),
            LegRight = Mix(Channel.LegRight, pose.LegRight),
            ArmLeft = Mix(Channel.ArmLeft, pose.ArmLeft),
            ArmRight = Mix(Channel.ArmRight, pose.ArmRight),
            ArmYaw = Mix(Channel.ArmYaw, pose.ArmYaw),
            ArmYawLeft = Mix(Channel.ArmYawLeft, pose.ArmYawLeft),
            TorsoYaw = Mix(Channel.TorsoYaw, pose.TorsoYaw),
            LiftLeft = Mix(Channel.LiftLeft, pose.LiftLeft),
            LiftRight = Mix(Channel.LiftRight, pose.LiftRight),
            // The bob is written in metres and the pose lifts in voxels.
            Bob = Mix(Channel.Bob, pose.Bob, WorldScale.VoxelsPerMetre),
            BodyPitch = Mix(Channel.Pitch, pose.BodyPitch),
        };
    }

    /// <summary>How far a creature's clip lifts its body, in voxels, at the clip's weight.</summary>
    public static float BobVoxels(in CreatureOverlay look, float weight) =>
        look.HasBob ? WorldScale.ToVoxels(look.BobMetres * weight) : 0f;
}
