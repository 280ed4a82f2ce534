namespace Belnozo.Core;

/// <summary>
/// Who is asking for a pace: whether the sprint key is held, and whether the legs carry the
/// body the way it faces (false when it backs away).
/// </summary>
public readonly record struct AnActor(bool Sprinting, bool Facing)
{
    public static AnActor OfPlayer(bool sprinting, bool facing) => new(sprinting, facing);
}
