namespace Belnozo.Core;

/// <summary>
/// Interpret a host's answer to "my hall". A host that declines answers plainly, because declining
/// is an answer and not an error. One that cannot answer, or who has gone by the time the answer
/// lands, does nothing.
/// </summary>
public static class MayorDeskAnswer
{
    /// <summary>What the desk should do with a host's answer to "my hall".</summary>
    public enum Acts { Nothing, Refuse, Open }

    public readonly record struct Answer(Acts Act, string? Line, MayorSiteView? View);

    public static Answer Of(MayorResult result, bool stillThere, bool free, Func<MayorSiteView?> view)
    {
        // A declining host is answered plainly, whatever became of the desk in the meantime.
        if (!result.Ok) return new Answer(Acts.Refuse, result.Line, null);
        // The view is asked for only once the desk is still there and free, so a gone desk never
        // builds one.
        if (stillThere && free && view() is { } site)
            return site.Refusal is { } why
                ? new Answer(Acts.Refuse, why, site)
                : new Answer(Acts.Open, null, site);
        return new Answer(Acts.Nothing, null, null);
    }

    /// <summary>The same, for an answer read straight off the wire.</summary>
    public static Answer Of(Belnozo.Online.MayorWireOutcome outcome, bool stillThere, bool free, Func<MayorSiteView?> view)
        => Of(new Belnozo.Online.MayorReply { Outcome = outcome }.ToResult(), stillThere, free, view);
}
