/*
 * Holds the gamemaker view the server sends: the grant flag, the player list, the kinds that can
 * be started, and the answers to numbered requests. Each outgoing request goes through Request,
 * which takes the next number from NextGm and returns it to the caller. The caller then polls
 * ResultFor with that number while HearGamemaker files the answers. A request that is not sent
 * returns 0, and no answer is ever looked up under 0. ClearGamemaker empties all of this state.
 */
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public sealed partial class OnlineSession
{
    // Gamemaker

    private ushort _gmSeq;

    public bool IsGamemaker { get; private set; }
    public IReadOnlyList<GmPlayer> Players => _gmPlayers;
    public int PlayersVersion { get; private set; }
    public IReadOnlyList<GmKind> Kinds => _gmKinds;
    /// <summary>
    /// Explicit interface member that gives the link the session clock.
    /// </summary>
    double IGamemakerLink.Now => ClockNow;
    public GmResult? LastGmWord { get; private set; }

    internal void HearGamemaker(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case Msg.GmGrant:
                IsGamemaker = GmGrant.Read(r).Gamemaker;
                break;
            case Msg.GmPlayers:
                _gmPlayers = GmPlayerList.Read(r).Players;
                // Goes up with every list heard, so a reader comparing it to a stored value sees a
                // new list even when its contents match the old one.
                PlayersVersion++;
                break;
            case Msg.GmOptions:
                _gmKinds = GmOptions.Read(r).Kinds;
                break;
            case Msg.GmResult:
                var result = GmResult.Read(r);
                // Sequence 0 is a result nobody asked for; it is kept as the latest word.
                if (result.Seq == 0) LastGmWord = result;
                // Answers are stored by number, and the queue records the order they arrived in.
                // Once more than 64 are held, the earliest arrivals are removed, so a 65th answer
                // evicts the first.
                _gmResults[result.Seq] = result;
                _gmResultOrder.Enqueue(result.Seq);
                while (_gmResultOrder.Count > 64) _gmResults.Remove(_gmResultOrder.Dequeue());
                break;
        }
    }

    public GmResult? ResultFor(ushort seq)
    {
        // Number 0 always gives null here even though such answers are filed; they are read
        // through LastGmWord.
        if (seq == 0 || !_gmResults.TryGetValue(seq, out var result)) return null;
        return result;
    }

    private ushort NextGm()
    {
        // Wraps from 65535 to 1, never to 0, so 0 always means not sent.
        _gmSeq = (ushort)(_gmSeq == ushort.MaxValue ? 1 : _gmSeq + 1);
        return _gmSeq;
    }

    public void AskPlayers()
    {
        if (Now == Phase.Joined)
            SendControl(w => new GmAsk { Kind = GmAskKind.Players }.Write(w));
    }

    public void AskOptions()
    {
        if (Now == Phase.Joined)
            SendControl(w => new GmAsk { Kind = GmAskKind.Options }.Write(w));
    }

    private ushort Request(Action<NetDataWriter, ushort> write)
    {
        // Not being joined returns 0 without advancing the counter, so no number is spent on a
        // request that was never sent.
        if (Now != Phase.Joined) return 0;
        var seq = NextGm();
        // The number is captured by the closure, so the writer always stamps the one returned to
        // the caller.
        SendControl(w => write(w, seq));
        return seq;
    }

    public ushort SendItem(string player, string itemId, int count) => Request((w, seq) =>
        new GmSend { Seq = seq, What = GmSendKind.Item, Player = player, ItemId = itemId, Amount = count }.Write(w));

    /// <summary>
    /// Coins and levels carry an empty ItemId; only the item send fills it.
    /// </summary>
    public ushort SendCoins(string player, int amount) => Request((w, seq) =>
        new GmSend { Seq = seq, What = GmSendKind.Coins, Player = player, ItemId = "", Amount = amount }.Write(w));

    public ushort SendLevels(string player, int levels) => Request((w, seq) =>
        new GmSend { Seq = seq, What = GmSendKind.Levels, Player = player, ItemId = "", Amount = levels }.Write(w));

    public ushort Start(string kind, string id, string player) => Request((w, seq) =>
        new GmStart { Seq = seq, Kind = kind, Id = id, Player = player }.Write(w));

    public ushort Mute(string player, bool mute) => Request((w, seq) =>
        new GmMute { Seq = seq, Player = player, Mute = mute }.Write(w));

    internal void ClearGamemaker()
    {
        // The request counter is not reset here, so numbers keep rising across a clear.
        IsGamemaker = false;
        _gmPlayers = Array.Empty<GmPlayer>();
        _gmKinds = Array.Empty<GmKind>();
        _gmResults.Clear();
        _gmResultOrder.Clear();
        LastGmWord = null;
    }
}
