namespace Belnozo.Animation;

/// <summary>
/// What a clip event does: plays a sound, throws a puff of dust, marks the ground, floats a
/// line of text, fires one of the move's mechanics, or switches the move's telegraph on or off.
/// </summary>
public enum EventKind
{
    Sound,
    Puff,
    Decal,
    Text,
    Mechanic,
    TelegraphOn,
    TelegraphOff,
}
