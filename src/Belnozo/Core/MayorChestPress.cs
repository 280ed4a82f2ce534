using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>What the main-thread use of the mayor's chest amounts to, and the tone it sounds
/// in.</summary>
public static class MayorChestPress
{
    /// <summary>The seat's money answering a use of its chest.</summary>
    public const string PaidSound = "coins";

    /// <summary>The host refusing the use.</summary>
    public const string RefusedSound = "ui_deny";

    /// <summary>Silent, for the word still on its way to (or coming back from) another host.</summary>
    public const string AskedSound = "";

    /// <summary>Uses the chest the door is sitting next to, and says how it went.</summary>
    /// <param name="host">Submits a family's coins to its home world.</param>
    /// <param name="village">The firstborn chest's site, absent where there is no village for
    /// the door to name, so no chest.</param>
    public static Press At(IMayorHost host, (int X, int Z)? village)
    {
        // A missing host or village means nothing was taken, so the default press carries no line
        // and no sound for the caller to show or play.
        if (host is null || village is not { } site) return default;

        var result = host.Collect(site.X, site.Z);

        // A waiting result is checked before Ok, so an answer still travelling stays silent
        // instead of sounding refused.
        return result.Waiting
            ? new Press(Taken: true, result.Line, AskedSound)
            : new Press(Taken: true, result.Line, result.Ok ? PaidSound : RefusedSound);
    }

    /// <summary>
    /// Taken says the press was used by the chest, even when the host refused it.
    /// </summary>
    public readonly record struct Press(bool Taken, string Line, string Sound);
}
