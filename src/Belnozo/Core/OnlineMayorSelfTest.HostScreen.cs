namespace Belnozo.Core;

public static partial class OnlineMayorSelfTest
{
    /// <summary>What the host's word does to a village: an edit waits for its words, its reply follows it, a second waits for the first, a
    /// removal restores the village, a stale plan is dropped, and the desk asks across the wire.</summary>
    static int HostChecks()
    {
        var host = new OnlineChecks();
        return Check("a host's reply for a commit is not reported before the village edit it refers to has been applied", host.EditWaitsForWords)
               + Check("the reply follows the edit it answers", host.ReplyFollowsEdit)
               + Check("while the first edit's swap is held on its checks, a second edit for the same town queues behind it",
                   host.SecondEditWaitsForFirst)
               + Check("an edit the host removed while its swap was held is let go, and the village stands as drawn with the church",
                   host.RemovedEditRestoresVillage)
               + Check("a plan made against one version of the village is refused once another commit has moved the version on",
                   host.StalePlanIsDropped)
               + Check("desk requests go to the host as Judge and Commit asks, and the desk follows the replies", host.DeskAsksAcrossWire);
    }

    /// <summary>What the client's screens of the mayor show from the server's word: adoption, the tier book, the mirror, the tiers and
    /// the seats.</summary>
    static int ScreenChecks() =>
        Check("a client adopts the town the server tells it of", ClientAdopts)
        + Check("a tier word changes the stored tier and raises one change, heard once", ClientTierBook)
        + Check("the client's mirror wears the village as the server's book has it", ClientMirror)
        + Check("the tiers the server tells are the tiers the client shows", ClientTiers)
        + Check("the first desk sets the baseline, and a seat gained or lost after it is told once", ClientSeats);

    /// <summary>The mayor's assistant follows the public book (the check itself stands with the host's).</summary>
    static bool AssistantSelfTest() => new OnlineChecks().AssistantFollowsBook();

    private sealed partial class MayorAskProbe
    {
        public OnlineTown t;
        public int asked;
    }
}
