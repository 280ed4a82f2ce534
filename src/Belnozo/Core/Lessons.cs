/*
 * Holds the three lessons as shared fixed instances, with All giving them as Block, Attack, Dodge.
 */
namespace Belnozo.Core;

public static class Lessons
{
    public static readonly MoveLesson Block = new("BLOCK", LessonButton.Right,
        "RAISE YOUR BLADE AND TAKE THE BITE ON IT",
        "HOLD RIGHT MOUSE TO BLOCK");

    public static readonly MoveLesson Attack = new("ATTACK", LessonButton.Left,
        "SWING BACK BEFORE IT CLOSES AGAIN",
        "CLICK LEFT MOUSE TO STRIKE");

    /// <summary>
    /// With Button set to Keys and two keys given, LessonCard draws "S" + "CTRL" and no mouse.
    /// </summary>
    public static readonly MoveLesson Dodge = new("DODGE", LessonButton.Keys,
        "FLIP BACK OUT FROM UNDER THE BLOW",
        "HOLD S AND PRESS CTRL", new[] { "S", "CTRL" });

    /// <summary>Every lesson, in the order shown.</summary>
    public static IReadOnlyList<MoveLesson> All { get; } = new[] { Block, Attack, Dodge };
}
