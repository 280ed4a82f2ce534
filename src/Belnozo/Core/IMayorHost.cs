using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>What the town-hall mayor needs from the session: the claim’s facts and debts, and the verbs
/// the gate runs to actually do a thing once the mayor agrees. Implemented by <see cref="Session"/>;
/// the mechanics stay where the world already changes—
/// <see cref="Belnozo.World.TileWorld.ApplyTileMutations"/> changes the ground,
/// <see cref="Belnozo.Entities.HomesteadKeeper"/> earns and pays, the wallet spends.</summary>
public interface IMayorHost
{
    /// <summary>The mayor&rsquo;s plain numbers for one claim as they stand right now&mdash;leaner when
    /// the caller stands far from the yard, which never changes what may be signed. Missing records
    /// read as free.</summary>
    MayorSiteView ViewOf(int siteX, int siteZ);

    /// <summary>The town hall’s answer to a plan; never changes anything.</summary>
    MayorResult Judge(int siteX, int siteZ, VillageEdit proposed);

    /// <summary>Judge and, on a yes, change the world&mdash;the ground, the owed, the picture&mdash;in one
    /// step; <paramref name="baseRevision"/> is what the sender had seen, so two agreements can never land
    /// on one stale copy. The mayor re-checks the whole list itself when the edit is <i>not</i>
    /// fresh (<see cref="IVillageClient.Commit"/>’s ok&mdash;the list changed while the sender was away),
    /// since a plan last agreed before may not hold now.</summary>
    MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision);

    /// <summary>Spend the town’s copper next to a claim’s parcel, refreshing the cabin’s two-day grant.</summary>
    MayorResult BuyTier(int siteX, int siteZ, int baseRevision);

    /// <summary>Collect a claim’s clean catch</summary>
    MayorResult Collect(int siteX, int siteZ);

    /// <summary>
    /// Whether a plan would be kept—the mayor's objections, or none—without changing the world, the
    /// same answer a Commit would give, for a sender that only wants to show it (a virtual keyboard's
    /// plan list, the patterns it can paint).
    /// </summary>
    MayorResult Peek(int siteX, int siteZ, VillageEdit proposed) => Judge(siteX, siteZ, proposed);

    /// <summary>A remote host’s answer came back—(call, site X, site Z, the answer).</summary>
    event Action<MayorCall, int, int, MayorResult>? Answered { add { } remove { } }
}

/// <summary>The mayor’s answer to a Judge/Commit: refused, or done with the copper, with the cabin’s
/// standing as it stands now (already including a commit’s own effect)&mdash;and, when a Commit
/// found its read out of date, the same plain Line words as the refusal it replaces, so a caller that
/// wants to say what happened says it without another round trip.</summary>
public sealed record MayorResult(bool Ok, string Line, int Spent = 0, int Earned = 0,
    int Reputation = 0, int Revision = 0, MayorOutcome Outcome = MayorOutcome.Refused)
{
    /// <summary>A refusal.</summary>
    public static MayorResult No(string line, MayorOutcome outcome = MayorOutcome.Refused)
        => new(false, line, 0, 0, 0, 0, outcome);

    /// <summary>The town hall’s answer as the session carries it.</summary>
    public static MayorResult Of(MayorVerdict verdict)
        => new(verdict.Done, verdict.Line, verdict.Paid, 0, verdict.Reputation, verdict.Revision,
            verdict.Outcome);

    /// <summary>No answer has come back yet&mdash;the gate was sent, the reply has not landed. Line
    /// still says who is being asked, so a caller that ignores <see cref="Waiting"/> shows something
    /// true, only not fresh.</summary>
    public static MayorResult Asked()
        => new(false, "ASKING THE TOWN HALL...", 0, 0, 0, 0, MayorOutcome.Waiting);

    /// <summary>True while the gate has sent and the reply has not
    /// landed.</summary>
    public bool Waiting => Outcome == MayorOutcome.Waiting;
}
