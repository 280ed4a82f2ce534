using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Online;

/// <summary>
/// The numbers the chat layer holds to: one place, so the host's trust
/// checks and a client's counter speak the same limits.
/// </summary>
public static class ChatRules
{
    /// <summary>
    /// The longest line a player may *say*: the local box's bound, and the
    /// host's cut on anything that box ever sends.
    /// </summary>
    public const int MaxLength = 160;

    /// <summary>
    /// The longest body the dialogue window keeps and draws. Wider than the
    /// say bound, so a saved thread reads back whole.
    /// </summary>
    public const int MaxRead = 400;

    /// <summary>
    /// How near a speaker a LOCAL line shows, measured from the speaker's
    /// own position.
    /// </summary>
    public const float SayRangeMetres = 60f;
    /// <summary>
    /// Derived on each read from the metre bound, so a change to the world scale carries through.
    /// </summary>
    public static float SayRangeVoxels => WorldScale.ToVoxels(SayRangeMetres);

    /// <summary>
    /// Word traffic, whisper excepted: at most this many LINES in any
    /// RateSeconds window, one budget across the public channels so
    /// cycling channels buys no bypass.
    /// </summary>
    public const int RateLines = 5;
    /// <summary>
    /// With the values 5 and 5, the budget averages one line per second, but a burst of five is
    /// allowed.
    /// </summary>
    public const int RateSeconds = 5;

    /// <summary>How long a session's host keeps a thread's file.</summary>
    public const int LogDays = 7;

    /// <summary>The most rows a session's channel files hold among them.</summary>
    public const int LogMaxRows = 200000;

    /// <summary>How long a line stays in its own bubble.</summary>
    public const float BubbleSeconds = 6f;

    /// <summary>How long a bubble holds before its fade.</summary>
    public const float FadeAfterSeconds = 12f;

    /// <summary>The display face's alphabet: the characters the display font draws.</summary>
    public const string Alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .,:;-+=_/*#%!?'()[]<>";

    /// <summary>The ALLCAPS tag a line's channel shows.</summary>
    public static string Name(ChatChannel channel) => channel switch
    {
        ChatChannel.World => "WORLD",
        ChatChannel.Say => "SAY",
        ChatChannel.Group => "GROUP",
        _ => "WHISPER",
    };
}
