namespace Belnozo.Core;

/// <summary>One move taught on a lesson card: its name, the button it starts with, and the lines shown beneath.</summary>
public sealed record MoveLesson(string Title, LessonButton Button, string Line, string Carry, IReadOnlyList<string>? Keys = null);
