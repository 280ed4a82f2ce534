/*
 * Stands in for the mayor host on a local OnlineSession. It takes over the session's
 * outgoing-message hook, logs every message in Wire, and decodes those tagged 30 as mayor
 * requests, joining chunked plan text before it records them. Checks then pick requests out by
 * kind and answer through Say, which feeds written bytes into the session as if they had come from
 * the host. Replies copy seq, kind and site from the request they answer.
 */
using System.Buffers.Binary;
using System.Text;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>The host's side of the mayor wire, kept on the machine. Every
/// request sent is kept whole on the list, plans reassembled, so a check
/// reads what the client meant rather than counting bytes.</summary>
internal sealed class FakeMayorServer
{
    public readonly OnlineSession Session;

    /// <summary>Raw inbound messages, one tag byte then the body.</summary>
    public readonly List<byte[]> Wire = new();

    public readonly List<MayorRequest> Asks = new();

    public readonly Dictionary<uint, VillageEdit> Plans = new();

    private readonly MayorChunkAssembler<AskKey> _assembler = new();

    public FakeMayorServer(OnlineSession session)
    {
        Session = session;
        // This is an assignment, not a subscription, so only the last server built on a session
        // hears what the client sends.
        session.SentForChecks = Heard;
    }

    private void Heard(byte[] message)
    {
        Wire.Add(message);
        NetDataReader reader = new(message);
        // Messages with any other tag stay in Wire but are not decoded.
        if (reader.GetByte() != 30)
            return;
        MayorRequest request = MayorRequest.Read(reader);
        VillageEdit plan = null;
        if (request.HasPlan)
        {
            // Until the last chunk of a plan arrives, the method returns before recording
            // anything, so Asks gets one entry per whole request.
            if (_assembler.Offer(AskKey.Of(request), request.ChunkIndex,
                request.ChunkCount, request.Data, out byte[] text)
                != ChunkState.Complete)
                return;
            // If parsing fails, plan stays null and the request is still recorded, just as a
            // request without a plan is.
            VillageEdit.TryParse(Encoding.UTF8.GetString(text), out plan,
                out _);
        }
        Asks.Add(request);
        // The indexer lets a repeated seq overwrite the earlier plan, while Asks keeps both
        // requests.
        Plans[request.Seq] = plan;
    }

    public IEnumerable<MayorRequest> Of(MayorAskKind kind) =>
        Asks.Where(a => a.Kind == kind);

    /// <summary>Send anything the host might say, under its real tag.</summary>
    public void Say(Action<NetDataWriter> write)
    {
        NetDataWriter writer = new();
        write(writer);
        Session.ReceiveForChecks(new NetDataReader(writer));
    }

    public void Reply(in MayorRequest ask,
        MayorWireOutcome outcome = MayorWireOutcome.Done, string line = "",
        int coin = 0, int reputation = 0, int revision = 0)
    {
        MayorReply reply = new()
        {
            Seq = ask.Seq, Kind = ask.Kind, SiteX = ask.SiteX, SiteZ = ask.SiteZ,
            Outcome = outcome, Line = line, CoinDelta = coin,
            Reputation = reputation, Revision = revision
        };
        Say(reply.Write);
    }

    /// <summary>Answer with a seq nobody is waiting for.</summary>
    public void Stray(uint seq, MayorAskKind kind, int x, int z,
        MayorWireOutcome outcome = MayorWireOutcome.Done, int revision = 0)
    {
        MayorReply reply = new() { Seq = seq, Kind = kind, SiteX = x, SiteZ = z,
            Outcome = outcome, Revision = revision };
        Say(reply.Write);
    }

    public void Book(bool replace, params TownBookEntry[] entries) =>
        Say(new TownBookIs { Replace = replace, Entries = entries.ToList() }.Write);

    public void Tiers(bool replace, params TierEntry[] entries) =>
        Say(new TierBookIs { Replace = replace, Entries = entries.ToList() }.Write);

    public void Rules(MayorBook book) => Say(MayorRulesIs.Of(book).Write);

    /// <summary>
    /// Cap and day length are read from MayorBook.Current when this is called, so a check that
    /// changes the book must do so before calling Desk.
    /// </summary>
    public void Desk(long serverNow, params DeskSeat[] seats) =>
        Say(new MayorDeskIs
        {
            ServerNow = serverNow, Cap = MayorBook.Current.ChestCap,
            DayLength = MayorBook.Current.LevyDaySeconds,
            Seats = seats.ToList()
        }.Write);

    public void Edit(VillageEdit edit, int revision, bool replace = false)
    {
        // Each chunk goes out in its own Say, in the order Of yields them.
        foreach (VillageEditChunk chunk in VillageEditChunk.Of(edit, revision,
            replace ? MayorEditFlags.Replace : MayorEditFlags.None))
            Say(chunk.Write);
    }

    public void EditRemoved(int x, int z, int revision) =>
        Say(VillageEditChunk.Removal(x, z, revision).Write);

    public void EditsEmpty() => Say(VillageEditChunk.Empty().Write);
}
