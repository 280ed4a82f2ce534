/*
 * A LiteNetLib listener on loopback that admits a connection only after its key gives the right
 * protocol version and release, the world has fewer than 64 seats, and Accounts redeems its
 * ticket. Accepted peers wait in _knocked until OnPeerConnected seats them under the next net id.
 * It then sends them a welcome, their saved character and the clock, and makes every seated pair
 * appear to each other. Run polls events, advances the day and retells the clock every 10 seconds.
 * LiteNetLib raises its events inside PollEvents, so the single shared writer is only used on
 * Run's thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.OnlineStandIn;

/// <summary>The UDP side: who is in the world, what they are told of each other, and their chat.</summary>
public sealed class Table : INetEventListener
{
    public const int Max = 64;

    /// <summary>How often, in seconds, the clock is told to everyone in the world.</summary>
    public const float ClockEvery = 10f;

    private sealed class Seat
    {
        public required NetPeer Peer;
        public required Accounts.Account Account;
        public required int NetId;
        public byte[] Look = [];
    }

    private readonly Accounts _accounts;
    private readonly int _seed;
    private readonly NetManager _net;
    private readonly NetDataWriter _writer = new();
    private readonly Dictionary<NetPeer, Accounts.Account> _knocked = new();
    private readonly Dictionary<NetPeer, Seat> _seats = new();
    private readonly GraphicsConfig _days = new();
    private readonly DayCycle _day;
    private readonly int _epoch = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private int _lastNetId;

    public Table(Accounts accounts, int seed)
    {
        _accounts = accounts;
        _seed = seed;
        _day = new DayCycle(_days.StartTimeOfDay);
        _net = new NetManager(this) { ChannelsCount = NetProtocol.Channels, DisconnectTimeout = 15000, UpdateTime = 15, AutoRecycle = true };
    }

    /// <summary>How many players are in the world; read by the status call from another thread.</summary>
    public int Players { get; private set; }

    public bool Start(int port) => _net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);

    /// <summary>Reads what arrives and runs the day, until the process ends.</summary>
    public void Run()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        float toldIn = ClockEvery;
        while (true)
        {
            _net.PollEvents();
            float dt = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            _day.Advance(dt, _days.DayLengthSeconds);
            // The clock is told again now and then, so every player's day stays the world's.
            if ((toldIn -= dt) <= 0f)
            {
                toldIn = ClockEvery;
                foreach (var seat in _seats.Values) Send(seat.Peer, w => NetMessages.WriteClock(w, _day.TimeOfDay, _days.DayLengthSeconds));
            }
            Thread.Sleep(1000 / NetProtocol.TickRate);
        }
    }

    public void OnConnectionRequest(ConnectionRequest request)
    {
        string key;
        try { key = request.Data.GetString(); }
        catch (Exception) { request.Reject([(byte)RefuseReason.BadRequest]); return; }
        if (!NetProtocol.TryReadConnectKey(key, out int version, out int release, out string ticket))
        {
            request.Reject([(byte)RefuseReason.BadRequest]);
            return;
        }
        if (version != NetProtocol.Version) { request.Reject([(byte)RefuseReason.WrongVersion]); return; }
        if (release != ReleaseInfo.Current.Release) { request.Reject([(byte)RefuseReason.WrongRelease]); return; }
        if (_seats.Count >= Max) { request.Reject([(byte)RefuseReason.Full]); return; }
        if (_accounts.Redeem(ticket) is not { } account)
        {
            Console.WriteLine($"Online stand-in: a knock from {request.RemoteEndPoint} with a ticket it never issued, refused.");
            request.Reject([(byte)RefuseReason.BadToken]);
            return;
        }
        _knocked[request.Accept()] = account;
    }

    public void OnPeerConnected(NetPeer peer)
    {
        if (!_knocked.Remove(peer, out var account)) { peer.Disconnect([(byte)RefuseReason.BadToken]); return; }
        var seat = new Seat { Peer = peer, Account = account, NetId = ++_lastNetId };
        bool first = !account.Joined;
        account.Joined = true;
        // A new account gets a fresh captain, saved the way the game saves one.
        account.Kept ??= SaveSystem.Capture(new Player(), 0f, 0f, _seed, 1f, account.Name,
            Array.Empty<(ItemDefinition, Vector3)>());
        var kept = account.Kept;
        Send(peer, w => new Welcome
        {
            NetId = seat.NetId, Name = account.Name, Seed = _seed, Epoch = _epoch,
            TimeOfDay = _day.TimeOfDay, DayLength = _days.DayLengthSeconds, IsNew = first,
            Feet = new Vector3(kept.Player.X, kept.Player.Y, kept.Player.Z), Facing = kept.Player.Facing,
        }.Write(w));
        byte[] character = NetProtocol.Pack(SaveSystem.ToJson(kept));
        Send(peer, w => NetMessages.WriteCharacter(w, character));
        Send(peer, w => NetMessages.WriteClock(w, _day.TimeOfDay, _days.DayLengthSeconds));
        foreach (var other in _seats.Values)
        {
            Send(peer, w => Appeared(other).Write(w));
            Send(other.Peer, w => Appeared(seat).Write(w));
        }
        _seats[peer] = seat;
        Players = _seats.Count;
        Console.WriteLine($"Online stand-in: {account.Name} joined as net id {seat.NetId}{(first ? ", for the first time" : "")}; {Players} in the world.");
    }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        _knocked.Remove(peer);
        if (!_seats.Remove(peer, out var seat)) return;
        Players = _seats.Count;
        foreach (var other in _seats.Values) Send(other.Peer, w => NetMessages.WritePlayerGone(w, seat.NetId));
        Console.WriteLine($"Online stand-in: {seat.Account.Name} left ({info.Reason}); {Players} in the world.");
    }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        if (!_seats.TryGetValue(peer, out var seat) || reader.AvailableBytes == 0) return;
        try
        {
            switch ((Msg)reader.GetByte())
            {
                case Msg.Look:
                    // The look is passed on as it came, packed, to everyone else.
                    seat.Look = NetMessages.ReadLook(reader);
                    foreach (var other in _seats.Values)
                        if (other != seat) Send(other.Peer, w => Appeared(seat).Write(w));
                    break;
                case Msg.Personal:
                    if (SaveSystem.FromJson(NetProtocol.Unpack(NetMessages.ReadPersonal(reader))) is { } personal)
                        KeepPersonal(seat.Account, personal);
                    break;
                case Msg.ChatSend:
                    Chat(seat, ChatSend.Read(reader));
                    break;
                case Msg.GroupCommand when GroupCommand.Read(reader).Kind == GroupCommandKind.ListPlayers:
                    // The stand-in keeps no friends or groups, so the only flag is the asker's own.
                    var players = _seats.Values.Select(s => new PlayerEntry(s.NetId, s.Account.Name, Level(s), s == seat ? PlayerFlags.Self : PlayerFlags.None)).ToList();
                    Send(peer, w => new PlayerList { Players = players }.Write(w));
                    break;
            }
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException or System.Text.Json.JsonException)
        {
            Console.WriteLine($"Online stand-in: a message from {seat.Account.Name} could not be read ({e.Message}).");
        }
    }

    /// <summary>What the game sends of its player's record is kept on the account's character.</summary>
    private static void KeepPersonal(Accounts.Account account, SaveData personal)
    {
        var kept = account.Kept!;
        kept.Quests = personal.Quests;
        kept.Learned = personal.Learned;
        kept.Explored = personal.Explored;
        kept.MapMarker = personal.MapMarker;
        kept.UpdatesSeen = personal.UpdatesSeen;
        kept.BedsExplained = personal.BedsExplained;
        kept.WreckChest = personal.WreckChest;
        kept.Ambush = personal.Ambush;
    }

    /// <summary>A line goes to the channel's listeners, named from the connection it came on.</summary>
    private void Chat(Seat from, ChatSend said)
    {
        string text = said.Text.Trim();
        if (text.Length == 0) return;
        var line = new ChatLine { Channel = said.Channel, FromNetId = from.NetId, From = from.Account.Name, To = "", Text = text };
        switch (said.Channel)
        {
            case ChatChannel.World:
            case ChatChannel.Say:
                // The stand-in keeps no places, so everyone in the world is in earshot.
                foreach (var seat in _seats.Values) Send(seat.Peer, w => line.Write(w));
                break;
            case ChatChannel.Whisper:
                var to = _seats.Values.FirstOrDefault(s => string.Equals(s.Account.Name, said.Target.Trim(), StringComparison.OrdinalIgnoreCase));
                if (to is null) { Note(from, "NO ONE CALLED " + said.Target.ToUpperInvariant() + " IS HERE"); break; }
                line.To = to.Account.Name;
                Send(to.Peer, w => line.Write(w));
                if (to != from) Send(from.Peer, w => line.Write(w));
                break;
            default:
                Note(from, "YOU ARE IN NO GROUP");
                break;
        }
    }

    private void Note(Seat to, string text) =>
        Send(to.Peer, w => new ChatNote { Kind = ChatNoteKind.Refused, Text = text }.Write(w));

    private static PlayerAppeared Appeared(Seat seat) => new()
    {
        NetId = seat.NetId, Name = seat.Account.Name, Level = Level(seat),
        Look = seat.Look, Gear = [],
    };

    private static int Level(Seat seat) => Math.Max(1, seat.Account.Kept?.Player.Level ?? 1);

    private void Send(NetPeer peer, Action<NetDataWriter> write)
    {
        _writer.Reset();
        write(_writer);
        peer.Send(_writer, NetProtocol.ChannelControl, DeliveryMethod.ReliableOrdered);
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) =>
        Console.Error.WriteLine($"Online stand-in: network error {socketError} from {endPoint}.");

    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }

    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    public void OnMessageDelivered(NetPeer peer, object userData) { }

    public void OnNtpResponse(NtpPacket packet) { }

    public void OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress) { }
}
