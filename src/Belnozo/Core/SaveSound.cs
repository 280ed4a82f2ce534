using Belnozo.Audio;

namespace Belnozo.Core;

/// <summary>
/// The pair of sounds that say whether a save has happened — and whether it did not.
/// </summary>
/// <remarks>
/// The save itself stays the save's to decide: this only owns what the answer sounds like.
/// </remarks>
public static class SaveSound
{
    /// <summary>The voice of a save that was written to disk.</summary>
    public const string Saved = "save_ok";

    /// <summary>The voice of a save that an error turned into nothing at all.</summary>
    public const string Refused = "save_fail";

    /// <summary>A save went through.</summary>
    public static void Kept() => Sfx.Play(Saved, 0.9f, 1f);

    /// <summary>A save did not: the player's work is still the only copy.</summary>
    public static void NotKept() => Sfx.Play(Refused, 0.9f, 1f);

    /// <summary>
    /// Reports a save's answer — both kinds — and hands the answer on unchanged.
    /// </summary>
    public static bool Report(bool saved)
    {
        // Exactly one of the two sounds plays for every answer.
        if (saved) Kept(); else NotKept();
        // Returning the flag lets the caller wrap its save call in this without changing its
        // result.
        return saved;
    }
}
