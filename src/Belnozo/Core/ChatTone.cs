namespace Belnozo.Core;

/// <summary>What kind of line the chat box shows, which sets its colour.</summary>
public enum ChatTone
{
    Notice,
    Say,
    Group,
    Whisper,
    World,
    Question,
    Refusal,
}
