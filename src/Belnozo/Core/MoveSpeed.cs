namespace Belnozo.Core;

/// <summary>
/// The pace the legs carry a body at. A sprint lifts a walk by the captain's own sprint share,
/// but only going the way the body faces: a body backing away goes at its walk, sprint or not.
/// </summary>
public static class MoveSpeed
{
    /// <summary>The pace for one who walks at <paramref name="walk"/>, scaled by <paramref name="scale"/>.</summary>
    public static float For(AnActor who, float walk, float scale)
    {
        float pace = walk * scale;
        return who.Sprinting && who.Facing ? pace * Player.SprintSpeedVoxels / Player.WalkSpeedVoxels : pace;
    }
}
