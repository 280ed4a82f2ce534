/*
 * Translates between the rule's MayorOutcome and the MayorWireOutcome carried in replies, in both
 * directions, and casts between MayorCall and MayorAskKind through their shared numeric codes.
 * FromRule is used when MayorReply.Of builds a reply from a result, and ToRule when
 * MayorReply.ToResult turns a reply back into a result. LineOf supplies the words the desk shows
 * when a reply carries no line of its own. Several outcomes fold into one, so a round trip does
 * not always return its starting value.
 */
using Belnozo.Core;

namespace Belnozo.Online;

/// Two spellings of one meaning: the rule's own outcomes, and what a player far away reads off
/// the wire.
public static class MayorWire
{
    /// <summary>
    /// Short becomes Purse and TooSoon becomes Cooldown. Waiting has no wire form, so it goes out
    /// as Refused, and so does any value not listed.
    /// </summary>
    public static MayorWireOutcome FromRule(MayorOutcome outcome) => outcome switch
    {
        MayorOutcome.Waiting => MayorWireOutcome.Refused,
        MayorOutcome.Done => MayorWireOutcome.Done,
        MayorOutcome.Refused => MayorWireOutcome.Refused,
        MayorOutcome.Stale => MayorWireOutcome.Stale,
        MayorOutcome.NotNow => MayorWireOutcome.NotNow,
        MayorOutcome.NotMayor => MayorWireOutcome.NotMayor,
        MayorOutcome.StoryTown => MayorWireOutcome.StoryTown,
        MayorOutcome.Short => MayorWireOutcome.Purse,
        MayorOutcome.Max => MayorWireOutcome.Max,
        MayorOutcome.Unchanged => MayorWireOutcome.Unchanged,
        MayorOutcome.TooSoon => MayorWireOutcome.Cooldown,
        MayorOutcome.Suspended => MayorWireOutcome.Suspended,
        _ => MayorWireOutcome.Refused
    };

    /// <summary>
    /// Refused and the wire-only outcomes NotThere, TooFast and Unreadable all come back as
    /// MayorOutcome.Refused. A rule's Waiting that is sent out and read back therefore arrives as
    /// Refused.
    /// </summary>
    public static MayorOutcome ToRule(MayorWireOutcome outcome) => outcome switch
    {
        MayorWireOutcome.Done => MayorOutcome.Done,
        MayorWireOutcome.Stale => MayorOutcome.Stale,
        MayorWireOutcome.NotNow => MayorOutcome.NotNow,
        MayorWireOutcome.NotMayor => MayorOutcome.NotMayor,
        MayorWireOutcome.StoryTown => MayorOutcome.StoryTown,
        MayorWireOutcome.Purse => MayorOutcome.Short,
        MayorWireOutcome.Max => MayorOutcome.Max,
        MayorWireOutcome.Unchanged => MayorOutcome.Unchanged,
        MayorWireOutcome.Cooldown => MayorOutcome.TooSoon,
        MayorWireOutcome.Suspended => MayorOutcome.Suspended,
        _ => MayorOutcome.Refused
    };

    /// The rule's call and the protocol's ask share their codes, so each is the other's cast.
    public static MayorCall CallOf(MayorAskKind kind) => (MayorCall)kind;
    /// <summary>
    /// An enum cast keeps the numeric value without checking that it is defined in the target type.
    /// The two enums must keep matching codes member for member.
    /// </summary>
    public static MayorAskKind AskOf(MayorCall call) => (MayorAskKind)call;

    /// The plain words for an outcome when the rule spoke no line of its own.
    public static string LineOf(MayorWireOutcome outcome) => outcome switch
    {
        MayorWireOutcome.Done => "DONE",
        MayorWireOutcome.Refused => "THAT CANNOT BE DONE",
        MayorWireOutcome.Stale => "THE VILLAGE CHANGED - REOPEN THE DESK",
        MayorWireOutcome.NotNow => "NOT NOW",
        MayorWireOutcome.NotMayor => "ONLY THE MAYOR CAN DO THAT",
        MayorWireOutcome.StoryTown => "THIS TOWN KEEPS ITS OWN MAYOR",
        MayorWireOutcome.Purse => "YOU DO NOT HAVE THE COINS",
        MayorWireOutcome.Max => "ALREADY THE HIGHEST TIER",
        MayorWireOutcome.Unchanged => "NOTHING TO CHANGE",
        MayorWireOutcome.Cooldown => "WAIT A MOMENT BEFORE CHANGING IT AGAIN",
        MayorWireOutcome.Suspended => "THIS VILLAGE WAS REDRAWN BY THE GAMEMAKER - CHANGES SUSPENDED",
        MayorWireOutcome.NotThere => "THE MAYOR'S DESK CANNOT BE REACHED HERE",
        MayorWireOutcome.TooFast => "SLOW DOWN",
        MayorWireOutcome.Unreadable => "THAT PLAN COULD NOT BE READ",
        _ => "THAT CANNOT BE DONE"
    };
}
