namespace Belnozo.Core;

/// <summary>What a move lesson asks the player to press: the left or right mouse button, or keys.</summary>
public enum LessonButton
{
    Left,
    Right,
    Keys,
}
