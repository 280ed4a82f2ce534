/*
 * Self-checks for the client side of online mayor play. Each check builds a disposable OnlineTown
 * rig, has its FakeMayorServer send rules, tier lists, town book entries, village edits or desk
 * seats, and pumps frames. It then reads the results back from the non-authoritative MayorKeeper
 * mirror, the client's Told record, the session and the host's view of the village. Each check
 * returns true only when every flag holds; otherwise it returns whatever Say gives for a line
 * naming each flag, because & binds tighter than ||.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Core;

public static partial class OnlineMayorSelfTest
{
    /// <summary>
    /// Checks that words taken before adoption are only recorded, then that AdoptAll moves them
    /// into the mirror in one change and the next plan drops the church.
    /// </summary>
    public static bool ClientAdopts()
    {
        using var town = new OnlineTown(false);
        int region = WorldRings.TierAt(town.X, town.Z);
        MayorBook rules = MayorBook.Default.Copy();
        rules.HomePrice = 2500;
        town.Server.Rules(rules);
        town.Server.Tiers(true, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = (byte)(region + 1), Revision = 3 }]);
        town.Server.Edit(town.ChurchDown(0), 5, true);
        // At this point the rules already reach the global MayorBook.Current, but the mirror must
        // still have no record for the town and no change may have fired.
        town.Client.TakeWords(town.Session);
        bool held = town.Client.Told.Rules?.HomePrice == 2500 && MayorBook.Current.HomePrice == 2500 && town.Client.Told.Towns.SequenceEqual([(town.X, town.Z)]) && town.Mirror.Town(town.X, town.Z) is null && town.Changes == 0;

        // Clears the mirror with empty lists so that the adopted record can only come from the
        // words held by the client.
        town.Mirror.RestoreFrom(Array.Empty<VillageTownRecord>(), Array.Empty<MayorHolding>());
        bool restored = town.Mirror.Town(town.X, town.Z) is null;
        int adopted = town.Client.AdoptAll(town.Mirror);
        VillageTownRecord? record = town.Mirror.Town(town.X, town.Z);
        // The record must carry revision 5 from the edit and tier region+1 from the tier entry, so
        // one adoption merges both kinds of word for the same site.
        bool adoptedAll = adopted == 1 && town.Changes == 1 && town.ChangedTowns.SequenceEqual([(town.X, town.Z)]) && record is not null && record.Revision == 5 && record.Tier == region + 1 && record.Edit is not null && !town.Mirror.Authoritative;
        // Adopting must drain the queue, leaving no changed towns in Told and nothing waiting in
        // the adopter.
        bool nothingLeft = town.Client.Told.TakeChanged().Count == 0 && town.Client.Adopter.Waiting == 0;

        town.Plan();
        bool edited = !Standing(town.Generator, town.X, town.Z).Any(s => s.Name == "church") && VillageTiers.Of(town.X, town.Z) == region + 1;

        // A second rig built with true, and sent no edit, must still stand the church, so the
        // church's absence above comes from the adopted edit.
        using var control = new OnlineTown(true);
        bool controlStands = Standing(control.Generator, control.X, control.Z).Any(s => s.Name == "church");
        // Runs before the return because the rules above changed the global MayorBook.Current,
        // which would otherwise carry a HomePrice of 2500 into later checks.
        MayorBook.Reset();
        return held & restored & adoptedAll & nothingLeft & edited & controlStands || Say($"    held {held}, restore {restored}, adopted {adoptedAll} (towns {adopted}, changes {town.Changes}), nothing left {nothingLeft}, edited {edited}, the control stands the church {controlStands}");
    }

    /// <summary>
    /// Checks how tier and town book words move the mirror's revision and when a change is raised.
    /// </summary>
    public static bool ClientTierBook()
    {
        using var town = new OnlineTown(true);
        int region = WorldRings.TierAt(town.X, town.Z);
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = (byte)(region + 1), Revision = 2 }]);
        town.Frame();
        bool tier = town.Mirror.StoredTier(town.X, town.Z) == region + 1 && town.Changes == 1 && town.Heard == 1 && town.Client.Swaps.Started == 0 && town.Revision == 2;
        int changes = town.Changes;

        // A book entry with a higher revision but the same tier must raise the revision to 7
        // without a new change or notice.
        town.Server.Book(false, [town.Entry(true, "TESTER", region + 1, 7)]);
        town.Frame();
        bool silent = town.Revision == 7 && town.Changes == changes && town.Heard == 1;

        // Entry 3 is older than 7 and must be ignored, while the entry for unseen site (99, 98)
        // must create a bare record with revision 4, tier 0 and no edit.
        town.Server.Book(false, [town.Entry(false, "TESTER", region + 1, 3)]);
        town.Server.Book(false, [new TownBookEntry { SiteX = 99, SiteZ = 98, Revision = 4 }]);
        town.Frame();
        // AdoptRevision(…, 2) must refuse because 2 is below the stored 7, leaving the revision
        // unchanged.
        bool lowers = town.Revision == 7
            && town.Mirror.Town(99, 98) is { Revision: 4, Tier: 0, Edit: null }
            && town.Changes == changes
            && !town.Mirror.AdoptRevision(town.X, town.Z, 2)
            && town.Revision == 7;

        return tier & silent & lowers || Say($"    tier {tier} (stored {town.Mirror.StoredTier(town.X, town.Z)}, changes {town.Changes}, heard {town.Heard}, started {town.Client.Swaps.Started}), silent {silent} (revision {town.Revision}), never lowers and creates {lowers}");
    }

    /// <summary>
    /// Follows one town's edit through arrival, a damaged chunk, removal, a new edit and an emptied
    /// edit list, then checks how a reply that arrives after End is counted.
    /// </summary>
    public static bool ClientMirror()
    {
        using var town = new OnlineTown(false);
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = 2, Revision = 1 }]);
        town.Server.Book(false, [town.Entry(false, "TESTER", 1, 1)]);
        town.Frame();
        bool arrived = town.Mirror.StoredTier(town.X, town.Z) == 2 && town.Revision == 1;

        // The check expects a replacing tier list (true) to drop the town's tier, since only site
        // (99, 98) is listed.
        town.Server.Tiers(true, [new TierEntry { SiteX = 99, SiteZ = 98, Tier = 2, Revision = 2 }]);
        town.Frame();
        arrived &= town.Mirror.StoredTier(town.X, town.Z) == 0 && town.Mirror.StoredTier(99, 98) == 2;

        town.Server.Edit(town.ChurchDown(0), 3, false);
        bool good = town.Until(() => town.Revision == 3 && town.Mirror.Town(town.X, town.Z)?.Edit is not null);

        // Hand-builds an edit chunk for revision 4 whose blob is not a valid village, to show that
        // a bad payload is counted as damaged and does not replace the revision 3 edit.
        town.Server.Say(w =>
        {
            w.Put((byte)Msg.VillageEditChunk);
            w.Put(town.X);
            w.Put(town.Z);
            w.Put(4);
            w.Put((byte)0);
            w.Put((byte)0);
            w.Put((byte)1);
            NetVectors.PutBlob(w, "this is not a village"u8.ToArray());
        });
        for (int i = 0; i < 5; i++)
        {
            town.Frame();
        }
        // The church must still be missing from the host's layout, so the earlier edit stays in
        // force.
        bool kept = town.Session.MayorEdits.Damaged == 1 && town.Revision == 3 && town.Mirror.Town(town.X, town.Z)?.Edit is not null
            && town.Host.ViewOf(town.X, town.Z).EffectiveLayout.Buildings.All(b => b.Structure != "church");

        town.Server.EditRemoved(town.X, town.Z, 6);
        bool reset = town.Until(() => town.Revision == 6) && town.Mirror.Town(town.X, town.Z)?.Edit is null
            && town.Host.ViewOf(town.X, town.Z).EffectiveLayout.Buildings.Any(b => b.Structure == "church");

        town.Server.Edit(town.StallDown(0), 7, false);
        bool again = town.Until(() => town.Revision == 7 && town.Mirror.Town(town.X, town.Z)?.Edit is not null);

        town.Server.EditsEmpty();
        bool empty = town.Until(() => town.Mirror.Town(town.X, town.Z)?.Edit is null);

        // After End, a stray View reply must be counted in RepliesLost rather than answered.
        town.Client.End();
        town.Server.Stray(1, MayorAskKind.View, town.X, town.Z, MayorWireOutcome.Done, 0);
        town.Client.TakeWords(town.Session);
        bool folded = town.Client.RepliesLost == 1;

        return arrived & good & kept & reset & again & empty & folded || Say($"    diffs {arrived}, good {good}, kept {kept} (damaged {town.Session.MayorEdits.Damaged}), reset {reset}, again {again}, empty {empty}, lost {folded}");
    }

    /// <summary>
    /// Checks that edit revisions order edits per town, that tier and book words ignore older
    /// revisions and fold when queued, and that a replacing tier list resets the ordering.
    /// </summary>
    public static bool ClientTiers()
    {
        using var town = new OnlineTown(false);
        var probe = new HostTierProbe { t = town };
        // Baseline count of merchant stalls, used to tell whether a stall edit took effect.
        int stalls = town.Base.Buildings.Count(b => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal));

        town.Server.Edit(town.ChurchDown(0), 5, false);
        bool arrived = town.Until(() => probe.AtRevision5());
        // Revision 3 is older than the applied revision 5, so after five frames the church must
        // stay gone, the stalls must be unchanged and StaleWords must be 1.
        town.Server.Edit(town.StallDown(0), 3, false);
        for (int i = 0; i < 5; i++)
        {
            town.Frame();
        }
        bool later = arrived && town.Revision == 5 && town.Host.ViewOf(town.X, town.Z).Revision == 5 && !probe.HasChurch() && probe.StallCount() == stalls && town.Client.Told.StaleWords == 1;

        // Both edits are sent before any frame; revision 7 must win over 6, bringing the church
        // back and removing one stall, with the edit book counting one stale edit.
        town.Server.Edit(town.StallDown(0), 7, false);
        town.Server.Edit(town.ChurchDown(0), 6, false);
        bool sameFrame = town.Until(() => probe.AtRevision7()) && probe.HasChurch() && probe.StallCount() == stalls - 1 && town.Session.MayorEdits.Stale == 1;

        int region = WorldRings.TierAt(town.X, town.Z);
        probe.region = region;
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = (byte)(region + 1), Revision = 8 }]);
        town.Server.Book(false, [town.Entry(true, "MIRA", region + 1, 9)]);
        bool told = town.Until(() => probe.AtRevision9WithTier());

        // Tier revision 4 and book revision 2 are below 8 and 9, so MIRA, the raised tier and
        // revision 9 must survive.
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = 0, Revision = 4 }]);
        town.Server.Book(false, [town.Entry(false, "TESTER", 1, 2)]);
        for (int i = 0; i < 5; i++)
        {
            town.Frame();
        }
        bool tiersAndBook = told && town.Mirror.StoredTier(town.X, town.Z) == region + 1 && town.Client.Told.MayorNameAt(town.X, town.Z) == "MIRA" && town.Client.Told.PlayerMayorAt(town.X, town.Z) && town.Revision == 9;

        // Within one batch the higher revisions must win whatever the send order: OSRIC at 20 over
        // 15, and tier region+1 at 21 over 16.
        town.Server.Book(false, [town.Entry(true, "OSRIC", 1, 20)]);
        town.Server.Book(false, [town.Entry(false, "TESTER", 1, 15)]);
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = (byte)(region + 1), Revision = 21 }]);
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = 0, Revision = 16 }]);
        // Adds 1023 entries of each kind for other sites; the session must still hold one queued
        // book word and one queued tier word, so entries are folded rather than queued one by one.
        for (int more = 0; more < 1023; more++)
        {
            town.Server.Book(false, [new TownBookEntry { SiteX = 70000 + more, SiteZ = 9, Revision = 1 }]);
            town.Server.Tiers(false, [new TierEntry { SiteX = 70000 + more, SiteZ = 9, Tier = 0, Revision = 1 }]);
        }
        bool folded = town.Session.TownBookWords.Count == 1 && town.Session.TierWords.Count == 1;
        for (int i = 0; i < 5; i++)
        {
            town.Frame();
        }
        folded &= town.Client.Told.MayorNameAt(town.X, town.Z) == "OSRIC" && town.Mirror.StoredTier(town.X, town.Z) == region + 1 && town.Revision == 21;

        // Edit revision 8 is accepted although the town's revision is 21, and the revision stays
        // 21, so edits are ordered apart from tier and book revisions.
        town.Server.Edit(town.ChurchDown(0), 8, false);
        bool kind = town.Until(() => probe.ChurchGone()) && probe.StallCount() == stalls && town.Revision == 21;

        // A replacing list at revision 1 must be accepted below 21 and unset the tier, and
        // revision 2 must then raise it again.
        town.Server.Tiers(true, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = 0, Revision = 1 }]);
        bool replaced = town.Until(() => probe.TierUnset());
        town.Server.Tiers(false, [new TierEntry { SiteX = town.X, SiteZ = town.Z, Tier = (byte)(region + 1), Revision = 2 }]);
        replaced &= town.Until(() => probe.TierRaised());

        return later & sameFrame & tiersAndBook & folded & kind & replaced || Say($"    a later frame {later} (revision {town.Revision}, stale {town.Client.Told.StaleWords}), the same frame {sameFrame} (edit book stale {town.Session.MayorEdits.Stale}), tiers and book {tiersAndBook}, folded {folded} (book words {town.Session.TownBookWords.Count}), another kind {kind}, replace {replaced}");
    }

    /// <summary>
    /// Checks the gained and lost seat news raised by desk lists, the wording of seat notices and
    /// how long a notice counts as recent.
    /// </summary>
    public static bool ClientSeats()
    {
        using var town = new OnlineTown(false);
        var news = new List<(bool Gained, int X, int Z)>();
        town.Server.Desk(ServerClock, [town.Seat(0, 0, 150, 0)]);
        town.Frame((gained, x, z) => news.Add((gained, x, z)));
        // The first desk sets the baseline, so holding a seat there raises no news.
        bool baseline = news.Count == 0 && town.Host.HoldsTheSeat(town.X, town.Z);

        town.Server.Desk(ServerClock, Array.Empty<DeskSeat>());
        town.Frame((gained, x, z) => news.Add((gained, x, z)));
        bool lost = news.SequenceEqual([(false, town.X, town.Z)]) && !town.Host.HoldsTheSeat(town.X, town.Z);

        news.Clear();
        var east = new DeskSeat { SiteX = 90, SiteZ = 5 };
        var north = new DeskSeat { SiteX = 10, SiteZ = 70 };
        town.Server.Desk(ServerClock, [east, north]);
        town.Frame((gained, x, z) => news.Add((gained, x, z)));
        // The expected order is (10, 70) before (90, 5), not the order the seats were sent in.
        bool gainedBoth = news.SequenceEqual([(true, 10, 70), (true, 90, 5)]);

        news.Clear();
        town.Server.Desk(ServerClock, [east, north]);
        town.Frame((gained, x, z) => news.Add((gained, x, z)));
        // Repeating the same desk must raise no news.
        bool same = news.Count == 0;

        bool words = OnlineMayorNotices.Seat(true, "Far Morwood") == "YOU ARE MAYOR OF FAR MORWOOD" && OnlineMayorNotices.Seat(false, "Far Morwood") == "FAR MORWOOD IS NO LONGER YOURS";

        long ms = 5000;
        var notices = new OnlineMayorNotices(() => ms);
        notices.Note("YOU ARE MAYOR OF FAR MORWOOD");
        bool told = notices.ToldRecently("YOU ARE MAYOR OF FAR MORWOOD") && !notices.ToldRecently("FAR MORWOOD IS NO LONGER YOURS");
        // Moves the clock 10001 ms past the note, after which the notice must no longer count as
        // recent.
        ms += 10001;
        bool aged = !notices.ToldRecently("YOU ARE MAYOR OF FAR MORWOOD");

        return baseline & lost & gainedBoth & same & words & told & aged || Say($"    baseline {baseline}, lost {lost}, gained {gainedBoth} [{string.Join(", ", news)}], same {same}, words {words}, told {told}, aged {aged}");
    }

    /// <summary>
    /// Rig for checks that ask the server something, wiring a session, a fake server, a client and
    /// the host it begins, and gathering every answer the host raises.
    /// </summary>
    private sealed class AskRig : IDisposable
    {
        public readonly OnlineSession Session;
        public readonly FakeMayorServer Server;
        public readonly OnlineMayorClient Client;
        public readonly MayorHostOnline Host;
        public readonly Player Player = new();
        public readonly MayorKeeper Mirror = new() { Authoritative = false };
        public readonly List<(MayorCall Call, int X, int Z, MayorResult Result)> Answers = [];
        /// <summary>
        /// Shared clock read by both the client's book and the host, so a check can move time by
        /// changing this value.
        /// </summary>
        public long Millis = 1_000_000;

        public AskRig(bool joined = true)
        {
            // Unless told otherwise, the session joins so that the rig starts connected.
            Session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers());
            if (joined)
            {
                Session.JoinForChecks();
            }

            Server = new FakeMayorServer(Session);
            Client = new OnlineMayorClient(new OnlineMayorBook(() => Millis));
            // Begins the host with a predicate that always returns false and the name TESTER,
            // sending through the session.
            Host = Client.Begin(Player, Mirror, null, (_, _) => false, new SessionMayorWire(Session), () => "TESTER", () => Millis);
            Host.Answered += (call, x, z, result) => Answers.Add((call, x, z, result));
        }

        /// <summary>
        /// Takes the session's words before ticking, so a tick acts on what arrived in the same
        /// frame.
        /// </summary>
        public void Frame()
        {
            Client.TakeWords(Session);
            Client.Tick(null, true);
        }

        public void Dispose() => Session.Dispose();
    }
}
