namespace Belnozo.Core;

/// <summary>
/// One thing said or heard, and the way out.
/// </summary>
/// <remarks>
/// A choice is made when the line carries both a reply and another thing said.
/// </remarks>
public sealed record StoryLine(string Speaker, string Text, string Reply = "")
{
    /// <summary>The other thing the speaker said in this page.</summary>
    public string Other { get; init; } = "";

    /// <summary>A tag shown with what the player said back.</summary>
    public string ReplyTag { get; init; } = "";
    /// <summary>
    /// Null leaves the tag without a colour of its own.
    /// </summary>
    public System.Numerics.Vector4? ReplyTagColour { get; init; }

    /// <summary>Small type under what the player said. Here, so a line may carry it.</summary>
    public string Note { get; init; } = "";

    /// <summary>
    /// Both must be non-empty; a line with only a reply or only another saying is not a choice.
    /// </summary>
    public bool Choosing => Other.Length > 0 && Reply.Length > 0;
}
