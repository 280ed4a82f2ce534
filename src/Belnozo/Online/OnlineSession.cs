/*
 * Runs the game's side of an online session over LiteNetLib. It signs in either with the token
 * directly or through a fetched ticket. It moves from Connecting to Waiting on the welcome, and to
 * Joined on the character. Each frame, Poll reads packets and Flush sends input. Receive routes
 * every incoming message by its leading byte to a handler that fills a bounded queue, a
 * latest-value slot or a helper object, which the game then takes from. Local movement is
 * predicted: RecordInput keeps each frame's feet, TakeSnapshot compares the acknowledged frame
 * with the server's feet, and Reconcile works off the difference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// The game's end of an online connection, from knocking with the sign-in
/// ticket to the last packet before signing out.
///
/// <para>
/// Predicted motion is corrected when the frame that moved it is acknowledged
/// and the difference is more than <see cref="Tolerance"/>; the correction is
/// worked off smoothly, or at once when it is <see cref="SnapDistance"/> or more.
/// </para>
/// </summary>
public sealed partial class OnlineSession : INetEventListener, IDisposable, IGamemakerLink
{
    /// <summary>Boss messages held for the game.</summary>
    public const int BossQueueMax = 16;    /// <summary>Chat held between frames.</summary>
    /// <summary>
    /// Past this many waiting chat events, HearChat drops the oldest, so unread chat never holds
    /// more than 400 entries.
    /// </summary>
    public const int ChatQueueMax = 400;    /// <summary>The most combat events that may wait for the game.</summary>
    /// <summary>
    /// Enqueue drops the oldest combat event once this is passed; vitals are not counted, since
    /// they live in a single slot.
    /// </summary>
    public const int CombatQueueMax = 256;    /// <summary>The newest vitals from the server, until taken.</summary>
    private Vitals? _vitals;
    /// <summary>How long a player's own motion must be refused before the correction is forced.</summary>
    public const float BlockedHoldSeconds = 0.5f;    /// <summary>An owing smaller than this is left alone: it is noise, not a wall.</summary>
    public const float BlockedOwedMin = 0.4f;
    /// <summary>
    /// Seconds the placer has kept refusing most of a wanted step while at least BlockedOwedMin is
    /// still owed. Reconcile resets it to zero whenever a step mostly goes through, the owing falls
    /// below that minimum, or a forced step is made.
    /// </summary>
    private float _blockedFor;
    /// <summary>How far behind the newest snapshot a player's avatar is drawn.</summary>
    public const float InterpolationDelay = 0.1f;    /// <summary>How far apart two snapshots show a player to be before the pair is taken as a teleport.</summary>
    /// <summary>
    /// Compared squared in Blend: two poses more than 32 units apart are not interpolated, so the
    /// avatar stays at the earlier pose instead of sliding across the gap.
    /// </summary>
    public const float TeleportJump = 32f;    /// <summary>How far the prediction may differ from the server before it is corrected, smoothly.</summary>
    /// <summary>
    /// An owing of exactly 0.2 or less is dropped to zero in TakeSnapshot, so small disagreements
    /// never start a correction.
    /// </summary>
    public const float Tolerance = 0.2f;    /// <summary>An error this large is applied at once rather than smoothed.</summary>
    public const float SnapDistance = 6f;
    public const float BlendPerSnapshot = 0.35f;    /// <summary>How fast a smoothed correction is worked off, per second.</summary>
    /// <summary>
    /// Used as exponential decay: each step takes 1 − e^(−7·dt) of what is owed. At 60 frames a
    /// second that is about 11%; at 30, about 21%. About 0.1% is left after one second, whatever
    /// the frame rate.
    /// </summary>
    public const float BlendRate = 7f;

    /// <summary>
    /// The character the server sent, held until TakeCharacter hands it over. HearItems discards it
    /// when a settlement shows requests still outstanding.
    /// </summary>
    private SaveData? _character;
    /// <summary>
    /// The latest hours and speed from a Clock message; TakeClock empties it.
    /// </summary>
    private (float Hours, float Speed)? _clock;
    /// <summary>
    /// The place the server last moved the player to; ServerMoved sets it and TakeTeleport empties
    /// it.
    /// </summary>
    private (Vector3 Feet, float Facing)? _teleport;
    private readonly RemotePlayers _remotes;
    private readonly NetManager _net;
    private NetPeer? _peer;
    /// <summary>
    /// Number of the last input frame recorded. It starts at 0, so the first frame is 1 and
    /// RecordRide can use 0 to mean no frame yet.
    /// </summary>
    private uint _seq;
    /// <summary>
    /// Highest frame number any snapshot has acknowledged. It is kept with Math.Max, so an older
    /// snapshot arriving late never moves it back.
    /// </summary>
    private uint _acked;
    /// <summary>
    /// Seconds left before Flush may send the next input bundle.
    /// </summary>
    private float _sendIn;
    /// <summary>
    /// Correction still to be worked off. TakeSnapshot replaces it outright rather than adding to
    /// it, and Reconcile, JumpTo and ServerMoved reduce or clear it.
    /// </summary>
    private Vector3 _owed;
    /// <summary>
    /// Running total of every correction step Reconcile has moved. Only differences between its
    /// values are used, against the copy each PredictedFrame keeps, so it is never reset.
    /// </summary>
    private Vector3 _applied;
    /// <summary>
    /// Session seconds, summed from the dt passed to Poll. It stamps snapshot tracks, boss frames
    /// and pending requests.
    /// </summary>
    private double _clockNow;
    /// <summary>
    /// When set, it is given the sign-in token and yields a status code, a gate pass to knock with
    /// and a fault text; when null, Connect knocks with the token itself.
    /// </summary>
    private readonly Func<string, Task<(int Status, string Gate, string Fault)>>? _fetchTicket;
    /// <summary>
    /// The ticket fetch in flight, if any; Poll picks it up once it completes and then clears it.
    /// </summary>
    private Task<(int Status, string Gate, string Fault)>? _ticket;

    /// <summary>How many attribute spends were sent.</summary>
    public int SpendsSent { get; private set; }

    /// <summary>How many spend answers were read.</summary>
    public int SpendAnswersHeard { get; private set; }

    /// <summary>How many sleeps were sent; how many the game asked for is its own.</summary>
    public int SleepsSent { get; private set; }

    public int SpawnAnswersHeard { get; private set; }
    public int BenchOrdersSent { get; private set; }
    public int BenchResultsHeard { get; private set; }

    /// <summary>
    /// The three answer queues filled by HearBench, each cut back to the newest 256.
    /// </summary>
    public Queue<BenchResult> BenchResults { get; } = new();
    public Queue<AttributeSpent> SpendAnswers { get; } = new();
    public Queue<SpawnSet> SpawnAnswers { get; } = new();

    /// <summary>Stamps a fresh, never-zero label onto an order and sends it.</summary>
    /// <returns>The label: what an answer must echo to be this order's answer.</returns>
    public uint SendBench(BenchOrder order)
    {
        // Unless joined, nothing is sent and 0 comes back. The label comes from Asked, which bench
        // orders share with spends, kitchen, item, trade and storage requests, so a bench order
        // also makes HoldingCharacter hold back the server's character until it is settled.
        if (Now != Phase.Joined) return 0;
        order.Seq = Asked();
        BenchOrdersSent++;
        SendControl(w => order.Write(w));
        return order.Seq;
    }

    /// <summary>Stamps a fresh, never-zero label onto a spend and sends it.</summary>
    /// <returns>The label: what an answer must echo to be this spend's answer; 0 is returned
    /// and nothing is sent when the session is not joined.</returns>
    public uint SendSpend(Belnozo.Core.Attribute which)
    {
        if (Now != Phase.Joined) return 0;
        // The label comes from Asked, so a spend also counts toward HoldingCharacter. The
        // attribute travels as a byte.
        var spend = new AttributeSpend { Seq = Asked(), Attribute = (byte)which };
        SpendsSent++;
        SendControl(w => spend.Write(w));
        return spend.Seq;
    }

    /// <summary>Reports one night's sleeping; the label keeps a repeat recognisable as one.</summary>
    public uint SendSlept()
    {
        if (Now != Phase.Joined) return 0;
        // Sleeps have their own counter rather than Asked, so a sleep report never holds back the
        // character. The first label sent is 1.
        var sleep = new SleepReport { Seq = ++_sleepSeq };
        SleepsSent++;
        SendControl(w => sleep.Write(w));
        return sleep.Seq;
    }
    /// <summary>
    /// Only SendSlept advances this; it is never reset in this class.
    /// </summary>
    private uint _sleepSeq;

    /// <summary>
    /// Each of the three answer kinds is counted, read and queued. Once a queue passes 256 entries,
    /// its oldest are dropped, so an unread queue never grows past 256. Any other message id routed
    /// here is read by nothing and ignored.
    /// </summary>
    private void HearBench(Msg msg, NetDataReader r)
    {
        if (msg == Msg.SpawnAnswer)
        {
            SpawnAnswersHeard++;
            SpawnAnswers.Enqueue(SpawnSet.Read(r));
            while (SpawnAnswers.Count > 256) SpawnAnswers.Dequeue();
        }
        else if (msg == Msg.AttributeSpent)
        {
            SpendAnswersHeard++;
            SpendAnswers.Enqueue(AttributeSpent.Read(r));
            while (SpendAnswers.Count > 256) SpendAnswers.Dequeue();
        }
        else if (msg == Msg.BenchResult)
        {
            BenchResultsHeard++;
            BenchResults.Enqueue(BenchResult.Read(r));
            while (BenchResults.Count > 256) BenchResults.Dequeue();
        }
    }

    /// <summary>The newest stepping, once per server tick; consumed by the game every frame, never queued.</summary>
    public BossFrame? BossFrameLatest { get; private set; }

    /// <summary>When it was heard, on the session clock.</summary>
    public double BossFrameAt { get; private set; }

    /// <summary>
    /// Only frames that read with a value are counted here.
    /// </summary>
    public int BossFramesHeard { get; private set; }
    public int BossReportsSent { get; private set; }
    public int BossAnswersHeard { get; private set; }
    public int BossFramesSent { get; private set; }
    /// <summary>
    /// Counted both when the payload alone exceeds BossFrameRoom in SendBossFrame and when the
    /// whole written packet exceeds the path in SendSequenced. In both cases the frame is dropped,
    /// not sent.
    /// </summary>
    public int BossFramesTooBig { get; private set; }

    /// <summary>
    /// Each of these boss queues keeps at most BossQueueMax entries, dropping the oldest first.
    /// </summary>
    public Queue<BossBegin> BossBegins { get; } = new();
    public Queue<BossAnswer> BossAnswers { get; } = new();
    public Queue<BossAllyBegin> BossAllyBegins { get; } = new();
    public Queue<BossAllyEnd> BossAllyEnds { get; } = new();

    /// <summary>
    /// Ready state is sent reliably and in order with the other control messages; the ticket ties
    /// it to one ally encounter.
    /// </summary>
    public void SendBossAllyReady(uint ticket, bool ready)
    {
        if (Now != Phase.Joined) return;
        SendControl(w => new BossAllyReady { Ticket = ticket, Ready = ready }.Write(w));
    }

    /// <summary>
    /// What one stepping packet may carry: the path's largest single datagram
    /// less seven bytes, and never more than 1000.
    /// </summary>
    public int BossFrameRoom => BossFrameRoomFor(_peer?.GetMaxSinglePacketSize(DeliveryMethod.ReliableSequenced));

    /// <summary>The room for a path of a known measure; 1000 while the path is not known.</summary>
    public static int BossFrameRoomFor(int? packetMax)
    {
        // The seven bytes leave room for the rest of the packet. For example, a path of 1200 gives
        // min(1193, 1000) = 1000; a path of 500 gives 493; a path under 7 clamps to 0, so every
        // frame is refused.
        if (!packetMax.HasValue) return 1000;
        return Math.Clamp(packetMax.Value - 7, 0, 1000);
    }

    /// <summary>
    /// The payload is measured against BossFrameRoom before anything is written. An oversize frame
    /// is counted and dropped, and the caller is not told.
    /// </summary>
    public void SendBossFrame(uint ticket, byte[] data)
    {
        if (Now != Phase.Joined) return;
        if (data.Length > BossFrameRoom) { BossFramesTooBig++; return; }
        BossFramesSent++;
        SendSequenced(w => new BossFrame { Ticket = ticket, Data = data }.Write(w));
    }

    private void SendSequenced(Action<NetDataWriter> write)
    {
        // While the check hook is set, the written bytes are copied to it and nothing is sent.
        // This happens whatever the phase and whether or not a peer exists.
        var checking = SentForChecks;
        if (checking != null)
        {
            _writer.Reset(); write(_writer); checking(_writer.CopyData()); return;
        }
        if (_peer == null || Now is Phase.Failed or Phase.Closed) return;
        _writer.Reset();
        write(_writer);
        // This compares the whole written packet, message id and ticket included, against the
        // reliable-sequenced limit. A frame that passed BossFrameRoom can still be dropped here if
        // the path turns out smaller.
        if (_writer.Length > _peer.GetMaxSinglePacketSize(DeliveryMethod.ReliableSequenced))
        {
            // Never throw inside the game's frame over a path smaller than assumed.
            BossFramesTooBig++;
            return;
        }
        // Channel 1 with ReliableSequenced: a newer boss frame supersedes older ones, the same
        // channel input bundles use unreliably.
        _peer.Send(_writer, 1, DeliveryMethod.ReliableSequenced);
    }

    public void SendBossReport(uint ticket, BossReportKind kind)
    {
        if (Now != Phase.Joined) return;
        BossReportsSent++;
        SendControl(w => new BossReport { Ticket = ticket, Kind = kind }.Write(w));
    }

    /// <summary>
    /// Begin, answer and ally messages are queued, each capped at BossQueueMax. A stepping frame
    /// only replaces BossFrameLatest and is never queued.
    /// </summary>
    private void HearBoss(Msg msg, NetDataReader r) 
    {
        switch (msg)
        {
            case Msg.BossBegin:
                BossBegins.Enqueue(BossBegin.Read(r));
                while (BossBegins.Count > BossQueueMax) BossBegins.Dequeue();
                break;
            case Msg.BossAnswer:
                BossAnswersHeard++;
                BossAnswers.Enqueue(BossAnswer.Read(r));
                while (BossAnswers.Count > BossQueueMax) BossAnswers.Dequeue();
                break;
            case Msg.BossAllyBegin:
                BossAllyBegins.Enqueue(BossAllyBegin.Read(r));
                while (BossAllyBegins.Count > BossQueueMax) BossAllyBegins.Dequeue();
                break;
            case Msg.BossAllyEnd:
                BossAllyEnds.Enqueue(BossAllyEnd.Read(r));
                while (BossAllyEnds.Count > BossQueueMax) BossAllyEnds.Dequeue();
                break;
            case Msg.BossFrame:
                // A read without a value leaves BossFrameLatest, BossFrameAt and the count
                // untouched.
                var f = BossFrame.Read(r);
                if (f.HasValue)
                {
                    BossFrameLatest = f.Value;
                    // Stamped on the session clock, so the game can tell how old the newest step
                    // is.
                    BossFrameAt = _clockNow;
                    BossFramesHeard++;
                }
                break;
        }
    }
    /// <summary>Sends a chat line; a missing target or text is sent empty.</summary>
    public void SendChat(ChatChannel channel, string? target, string text)
    {
        if (Now != Phase.Joined) return;
        // Null target and text become empty strings, so the writer never sees null.
        SendControl(w => new ChatSend { Channel = channel, Target = target ?? "", Text = text ?? "" }.Write(w));
    }

    /// <summary>What has been heard since; emptied by the taking.</summary>
    public List<ChatEvent> TakeChat()
    {
        // When nothing waits, the same shared empty list is handed back each time rather than a
        // new one.
        if (_chat.Count == 0) return Nothing;
        // The events are copied out before clearing, so the list returned is the caller's own.
        var all = new List<ChatEvent>(_chat);
        _chat.Clear();
        return all;
    }

    private readonly Queue<ChatEvent> _chat = new();

    /// <summary>
    /// A ChatLine becomes an event carrying the line; any other id routed here is read as a note.
    /// Past ChatQueueMax, the oldest events are dropped.
    /// </summary>
    private void HearChat(Msg msg, NetDataReader r)
    {
        _chat.Enqueue(msg == Msg.ChatLine
            ? new ChatEvent(ChatLine.Read(r), null) : new ChatEvent(null, ChatNote.Read(r)));
        while (_chat.Count > ChatQueueMax) _chat.Dequeue();
    }

    /// <summary>What the server last said of the player's vitals; taken once.</summary>
    public Vitals? TakeVitals() 
    {
        var now = _vitals;
        _vitals = null;
        return now;
    }

    /// <summary>Tells the server the two chosen skills; "" clears one.</summary>
    public void SendSkills(string f, string q)
    {
        // The message id is written by hand rather than through a message type. A null skill name
        // is sent as an empty string, which the summary says clears that slot.
        if (Now != Phase.Joined) return;
        SendControl(w =>
        {
            w.Put((byte)Msg.CombatSkills);
            w.Put(f ?? "");
            w.Put(q ?? "");
        });
    }

    /// <summary>
    /// Vitals overwrite the single slot, so only the newest survives until TakeVitals. Every other
    /// kind becomes a CombatEvent with exactly one of its five parts set.
    /// </summary>
    private void HearCombat(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case Msg.CombatVitals:
                _vitals = Vitals.Read(r);
                break;
            case Msg.CombatWitness:
                Enqueue(new CombatEvent(MobHit.Read(r), null, null, null, null));
                break;
            case Msg.CombatSaid:
                Enqueue(new CombatEvent(null, Said.Read(r), null, null, null));
                break;
            case Msg.CombatShot:
                Enqueue(new CombatEvent(null, null, Shot.Read(r), null, null));
                break;
            case Msg.CombatSpear:
                Enqueue(new CombatEvent(null, null, null, SpearState.Read(r), null));
                break;
            case Msg.CombatSays:
                var heard = CueMessages.Read(r);
                // A cue list that is null or empty is not queued at all.
                if (heard != null && heard.Count > 0)
                    Enqueue(new CombatEvent(null, null, null, null, heard));
                break;
        }
    }

    /// <summary>
    /// Adds one combat event and drops the oldest past CombatQueueMax (256).
    /// </summary>
    private void Enqueue(CombatEvent heard)
    {
        CombatEvents.Enqueue(heard);
        while (CombatEvents.Count > CombatQueueMax) CombatEvents.Dequeue();
    }

    /// <summary>
    /// Empties the waiting combat events and forgets any vitals not yet taken.
    /// </summary>
    internal void ClearCombat()
    {
        CombatEvents.Clear();
        _vitals = null;
    }

    /// <summary>How the server's corrections of the prediction went over the session.</summary>
    public CorrectionStats Corrections { get; } = new();

    /// <summary>Combat events heard, waiting for the game.</summary>
    public Queue<CombatEvent> CombatEvents { get; } = new();
    /// <summary>
    /// Session time of the last refused-step trace. It starts at negative infinity so the first
    /// refusal is always traced, and later ones at most every 0.25 seconds.
    /// </summary>
    private double _correctionTracedAt = double.NegativeInfinity;
    /// <summary>
    /// Read once when the type is first used, so setting the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly bool TraceCorrections =
        Environment.GetEnvironmentVariable("BW_ONLINE_TRACE") == "1";

    /// <summary>
    /// Takes one step of the correction, placing it with the game's own rule:
    /// a step the worker refuses must not be applied at all.
    /// </summary>
    public Vector3 Reconcile(float dt, CorrectionPlacer place)
    {
        // With nothing owed, the blocked timer is cleared and no step is made.
        if (_owed == Vector3.Zero) { _blockedFor = 0f; return Vector3.Zero; }
        Vector3 wanted;
        var snapped = false;
        // An owing of 6 units or more is taken in a single step and marked snapped.
        if (_owed.Length() >= SnapDistance)
        {
            wanted = _owed;
            snapped = true;
        }
        else
        {
            // For example, owed (1,0,0) with dt = 1/60 gives share ≈ 0.110, so wanted ≈
            // (0.110,0,0). A negative dt is treated as 0, giving share 0 and wanted zero.
            var share = 1f - MathF.Exp(-BlendRate * MathF.Max(0f, dt));
            wanted = _owed * share;
            // Once what would remain is under 0.01 units (squared 1e-4), the whole owing is taken,
            // so the blend ends instead of shrinking forever.
            if ((_owed - wanted).LengthSquared() < 1e-4f) wanted = _owed;
        }
        // After half a second of refused steps, the placer is told to force this step.
        var forced = _blockedFor >= BlockedHoldSeconds;
        var moved = place(wanted, _owed, forced);
        // Only what the placer actually moved is paid off and added to _applied. A refused step
        // stays owed, and later snapshots account for it through _applied.
        _owed -= moved;
        _applied += moved;
        // The step counts as held when the refused part exceeds 0.05 or half of wanted, whichever
        // is larger. For example, wanted 0.11 and moved 0 gives 0.11 > 0.055, so it is held.
        var held = (wanted - moved).Length() > MathF.Max(0.05f, 0.5f * wanted.Length());
        // The timer only runs while steps are held and at least 0.4 is still owed. A forced step
        // or any mostly accepted step starts it again from zero.
        if (forced) _blockedFor = 0f;
        else if (held && _owed.Length() >= BlockedOwedMin) _blockedFor += MathF.Max(0f, dt);
        else _blockedFor = 0f;
        var step = new CorrectionEvent(_clockNow, wanted, moved, _owed, snapped, forced);
        Corrections.NoteStep(step, held);
        // Traces snaps, forced steps and steps of a whole unit or more every time; refusals at
        // most once per 0.25 seconds.
        if (TraceCorrections && (snapped || forced || moved.Length() >= 1f ||
            (held && _clockNow - _correctionTracedAt >= 0.25)))
        {
            _correctionTracedAt = _clockNow;
            Console.WriteLine(
                $"Online correction: {(snapped ? "SNAP " : "")}{(held ? "REFUSED " : "")}{(forced ? "FORCED " : "")}wanted {wanted:F2} did {moved:F2} still owed {_owed:F2} (server's feet {ServerFeet:F1}, scene {(InScene ? SceneName : "none")})");
        }
        return moved;
    }

    /// <summary>
    /// The connection's half of the correction: what the server's feet say
    /// against the prediction <see cref="RecordInput"/> kept locally, owed
    /// down by <see cref="Reconcile(float, CorrectionPlacer)"/>.
    /// </summary>
    private void NoteOwed(Vector3 owed, Vector3 predicted, Vector3 server)
    {
        // The owing is always recorded in the statistics; it is only printed when tracing is on
        // and the owing would be snapped.
        Corrections.NoteOwed(owed);
        if (TraceCorrections && owed.Length() >= SnapDistance)
            Console.WriteLine($"Online correction: the prediction is out by {owed:F2} (predicted {predicted:F1}, the server's {server:F1}).");
    }
    /// <summary>Who is playing, and against which server.</summary>
    public OnlineSignIn SignIn { get; }
    /// <summary>Where the session is.</summary>
    public Phase Now { get; private set; }
    /// <summary>Why the session failed, when it did.</summary>
    public string? Failure { get; private set; }
    /// <summary>The server's answer, once joined.</summary>
    public Welcome? Welcome { get; private set; }
    /// <summary>Why the server refused, when it said.</summary>
    public RefuseReason? Refused { get; private set; }
    /// <summary>The running conversations; the game hands the server what the microphone hears and plays back what it hears.</summary>
    public Voice.VoiceChat? Voices { get; set; }

    /// <summary>The session's own clock, in seconds from the connection attempt.</summary>
    public double ClockNow => _clockNow;

    /// <summary>
    /// Set from each snapshot's health; null until the first snapshot arrives.
    /// </summary>
    public float? ServerHealth { get; private set; }

    public Queue<(NoticeKind Kind, string Text)> Notices { get; } = new();
    public RemoteMobs Creatures { get; } = new();

    private readonly NetDataWriter _writer = new();
    /// <summary>
    /// Input frames the server has not yet acknowledged. They are resent in each bundle until
    /// acknowledged, and kept to the newest 256.
    /// </summary>
    private readonly List<InputFrame> _unacked = new();
    /// <summary>
    /// Per-frame predicted feet with the correction total at that moment. TakeSnapshot matches them
    /// against acknowledged frames; kept to the newest 512.
    /// </summary>
    private readonly Queue<PredictedFrame> _predicted = new();
    /// <summary>
    /// Per other player, up to the eight most recent snapshot poses stamped with session time,
    /// which PoseRemotes interpolates between.
    /// </summary>
    private readonly Dictionary<int, List<(double At, RemotePose Pose)>> _tracks = new();

    /// <summary>
    /// The roster of remote players is cleared at once, so no one from an earlier session is drawn.
    /// </summary>
    public OnlineSession(OnlineSignIn signIn, RemotePlayers remotes,
        Func<string, Task<(int Status, string Gate, string Fault)>>? fetchTicket = null)
    {
        SignIn = signIn;
        _remotes = remotes;
        _fetchTicket = fetchTicket;
        _remotes.Clear();
        // Three channels carry control (0), input and boss frames (1) and voice (2). AutoRecycle
        // returns each packet reader to the pool once the receive callback returns, so no handler
        // may keep a reader.
        _net = new NetManager(this)
        {
            ChannelsCount = 3,
            DisconnectTimeout = 15000,
            UpdateTime = 15,
            AutoRecycle = true,
        };
    }

    /// <summary>Starts the connection: with the sign-in token itself, or with a ticket fetched for it.</summary>
    public void Connect()
    {
        // Without a ticket fetcher, the knock happens at once. Otherwise the fetch only starts
        // here, and Poll knocks when it finishes.
        if (_fetchTicket == null)
        {
            Knock(SignIn.Token);
            return;
        }
        _ticket = _fetchTicket(SignIn.Token);
    }

    private void TakeTicket((int Status, string Gate, string Fault) answer)
    {
        switch (answer.Status)
        {
            // Only a 200 that carries a non-empty gate pass leads to a knock; a 200 without one
            // falls through to failure.
            case 200 when answer.Gate.Length > 0:
                Knock(answer.Gate);
                return;
            // 401 and 403 are mapped to the same refusal reasons and texts the server itself can
            // send on disconnect.
            case 401:
                Refused = RefuseReason.BadToken;
                Fail(RefusalText(RefuseReason.BadToken));
                return;
            case 403:
                Refused = RefuseReason.Banned;
                Fail(RefusalText(RefuseReason.Banned));
                return;
        }
        // Any other status, including the 0 Poll passes for a failed fetch, fails with the fault
        // text or a generic one.
        Fail(answer.Fault.Length > 0 ? answer.Fault : "CANNOT REACH THE SERVER");
    }

    internal string? KnockedWith { get; private set; }

    private void Knock(string pass)
    {
        // For a loopback host, the socket binds only to the loopback addresses on a free port;
        // otherwise it binds to all addresses.
        var started = NetProtocol.IsLoopbackHost(SignIn.Host)
            ? _net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0)
            : _net.Start();
        if (!started)
        {
            Fail("COULD NOT OPEN A NETWORK PORT");
            return;
        }
        // The pass actually used, kept so it can be inspected after the knock.
        KnockedWith = pass;
        // The connection key combines the current release with the pass, so the server can refuse
        // a mismatched release while connecting.
        var key = NetProtocol.ConnectKey(ReleaseInfo.Current.Release, pass);
        _peer = _net.Connect(SignIn.Host, SignIn.UdpPort, key);
        // A null peer means LiteNetLib would not start the attempt, and the session fails at once.
        if (_peer == null) Fail("CANNOT REACH THE SERVER");
    }

    /// <summary>Advances the session clock and reads what has arrived; called each frame.</summary>
    public void Poll(float dt)
    {
        // The clock keeps running after failure or close, so timers based on ClockNow still
        // advance.
        _clockNow += dt;
        if (Now is Phase.Failed or Phase.Closed) return;
        var ticket = _ticket;
        // The ticket is checked before the network is polled, so its knock starts the socket in
        // the same frame.
        if (ticket != null && ticket.IsCompleted)
        {
            _ticket = null;
            // A fetch that threw or was cancelled is treated as status 0 with the unreachable
            // text.
            TakeTicket(ticket.IsCompletedSuccessfully ? ticket.Result : (0, "", "CANNOT REACH THE SERVER"));
            if (Now == Phase.Failed) return;
        }
        // Before a knock has started the manager, there is nothing to poll and no voice is sent.
        if (!_net.IsRunning) return;
        _net.PollEvents();
        SendVoice();
    }

    /// <summary>
    /// The outgoing voice queue is drained every poll. Frames taken while not joined are thrown
    /// away, so they do not pile up and play late.
    /// </summary>
    private void SendVoice()
    {
        var voices = Voices;
        if (voices == null) return;
        var joined = Now == Phase.Joined && _peer != null;
        while (voices.TakeOutgoing(out var seq, out var frame))
        {
            if (!joined) continue;
            _writer.Reset();
            Voice.VoiceWire.WriteFrame(_writer, seq, frame, frame.Length);
            // Voice uses channel 2, Sequenced: late frames are dropped rather than resent.
            _peer!.Send(_writer, 2, DeliveryMethod.Sequenced);
        }
    }

    /// <summary>The character the server kept; taken once.</summary>
    public SaveData? TakeCharacter()
    {
        // While an item request is outstanding or a scene is running, the character stays held. It
        // is handed over once, and the next call returns null.
        if (HoldingCharacter || InScene) return null;
        var now = _character;
        _character = null;
        return now;
    }
    /// <summary>The wall clock last heard from the server, if any.</summary>
    public (float Hours, float Speed)? TakeClock() 
    {
        var now = _clock;
        _clock = null;
        return now;
    }
    /// <summary>Where and the way the server put the player; taken once.</summary>
    public (Vector3 Feet, float Facing)? TakeTeleport() 
    {
        var now = _teleport;
        _teleport = null;
        return now;
    }

    /// <summary>What the singleplayer loop asks of the session each frame, after it has run.</summary>
    public void RecordInput(float dt, Vector3 wish, InputFlags flags, float faceYaw,
        float pitch, Vector3 feetAfter, CombatKeys keys = CombatKeys.None, byte slot = 0)
    {
        // Nothing is recorded until joined, so frame numbers start from 1 at the first joined
        // frame.
        if (Now != Phase.Joined) return;
        var frame = new InputFrame
        { Seq = ++_seq, Dt = dt, Wish = wish, Flags = flags, FaceYaw = faceYaw, Pitch = pitch,
            Keys = keys, Slot = slot };
        // The frame joins the unacknowledged list (kept to the newest 256) and its prediction
        // joins the queue (kept to the newest 512). Older entries fall away, so a long stall
        // without acknowledgements only loses the oldest.
        _unacked.Add(frame);
        // The correction total at this moment is kept alongside the feet, so TakeSnapshot can
        // subtract whatever Reconcile applies after this frame.
        _predicted.Enqueue(new PredictedFrame(frame.Seq, feetAfter, _applied));
        Predicted = feetAfter;
        while (_unacked.Count > 256) _unacked.RemoveAt(0);
        while (_predicted.Count > 512) _predicted.Dequeue();
    }

    /// <summary>Sends what is due; called each frame whether or not anything was recorded.</summary>
    public void Flush(float dt)
    {
        // Personal records packed off-thread are sent on every call, even when no input bundle is
        // due.
        if (Now != Phase.Joined || _peer == null) return;
        SendPacked();
        _sendIn -= dt;
        if (_sendIn > 0f) return;
        // Input bundles go out at most 30 times a second, however fast the game runs; the leftover
        // countdown is not carried over.
        _sendIn = 1f / 30f;
        if (_unacked.Count == 0) return;
        // Only the newest 24 unacknowledged frames go. For example, with 30 waiting, frames 7 to
        // 30 of the list are written.
        var count = Math.Min(_unacked.Count, 24);
        _writer.Reset();
        InputBundle.Write(_writer, _unacked, _unacked.Count - count, count);
        // Unreliable on channel 1: a lost bundle is covered by the next, which repeats every frame
        // still unacknowledged.
        _peer.Send(_writer, 1, DeliveryMethod.Unreliable);
    }

    /// <summary>Where the player has got to in the story.</summary>
    public void SendPhase(StoryPhase phase) => SendControl(w =>
    {
        // Unlike most senders, this has no joined check; SendControl still drops it when there is
        // no peer or the session has ended.
        w.Put((byte)Msg.Phase);
        w.Put((byte)phase);
    });

    /// <summary>What the player looks like; what other players are drawn in.</summary>
    public void SendLook(MobBlueprint look)
    {
        if (look == null) return;
        // The look is serialized with the save system's JSON options, packed, and sent as a blob
        // behind the Look id. A null look is ignored.
        var packed = NetProtocol.Pack(JsonSerializer.Serialize(look, SaveSystem.JsonOptions));
        SendControl(w => { w.Put((byte)Msg.Look); NetVectors.PutBlob(w, packed); });
    }
    /// <summary>What the server keeps of the player; sent only when it has changed.</summary>
    public void SendPersonal(SaveData record)
    {
        // An identical JSON string to the last one sent is skipped. The comparison is on the text,
        // so any change in any kept field sends again.
        var json = PersonalJson(record);
        if (json == _lastPersonal) return;
        _lastPersonal = json;
        // Packing runs on the thread pool. Its result lands in a concurrent queue that Flush or
        // Leave drains on the game's thread.
        Task.Run(() => _packed.Enqueue(NetProtocol.Pack(json)));
    }

    private string? _lastPersonal;

    /// <summary>
    /// Only what the server has not already heard and owns: packing a growing
    /// log or an unlocked map every two seconds is the leak this avoids, not
    /// a saving.
    /// </summary>
    internal static string PersonalJson(SaveData record) => SaveSystem.ToJson(new SaveData {
        Quests = record.Quests, Learned = record.Learned, Explored = record.Explored,
        MapMarker = record.MapMarker, UpdatesSeen = record.UpdatesSeen,
        BedsExplained = record.BedsExplained, WreckChest = record.WreckChest,
        Ambush = record.Ambush});
    /// <summary>
    /// Filled from pool threads by SendPersonal and emptied by SendPacked, hence the concurrent
    /// queue.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _packed = new();

    /// <summary>
    /// Each packed record waiting becomes one Personal control message.
    /// </summary>
    private void SendPacked()
    {
        while (_packed.TryDequeue(out var packed))
            SendControl(w => { w.Put((byte)Msg.Personal); NetVectors.PutBlob(w, packed); });
    }

    /// <summary>
    /// The same check-hook and phase rules as SendSequenced, but nothing here is refused for size.
    /// </summary>
    private void SendControl(Action<NetDataWriter> write)
    {
        var checking = SentForChecks;
        if (checking != null)
        {
            _writer.Reset(); write(_writer); checking(_writer.CopyData()); return;
        }
        if (_peer == null || Now is Phase.Failed or Phase.Closed) return;
        _writer.Reset();
        write(_writer);
        // Channel 0, ReliableOrdered: every control message arrives, in the order sent.
        _peer.Send(_writer, 0, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>One step of the correction, placed wherever it is wanted.</summary>
    public Vector3 Reconcile(float dt) => Reconcile(dt, (wanted, _, _) => wanted);

    public int Snapshots { get; private set; }
    public Vector3 ServerFeet { get; private set; }

    /// <summary>
    /// Reads one snapshot while joined: it drops acknowledged input, works out the new owing from
    /// the acknowledged prediction, and files other players' poses.
    /// </summary>
    internal void TakeSnapshot(Snapshot snap)
    {
        Snapshots++;
        ServerHealth = snap.Health;
        ServerFeet = snap.Feet;
        // Frames up to the highest acknowledgement ever seen are removed from the resend list.
        _acked = Math.Max(_acked, snap.AckSeq);
        _unacked.RemoveAll(f => f.Seq <= _acked);
        PredictedFrame? acked = null;
        // Predictions up to this snapshot's own acknowledgement are discarded, keeping only the
        // exact match. If that frame was already trimmed or cleared, nothing matches and the owing
        // is left alone.
        while (_predicted.Count > 0 && _predicted.Peek().Seq <= snap.AckSeq)
        {
            var p = _predicted.Dequeue();
            if (p.Seq == snap.AckSeq) acked = p;
        }
        // Non-finite server feet and scenes are both skipped, so neither can start a correction.
        if (float.IsFinite(snap.Feet.X) && float.IsFinite(snap.Feet.Y) && float.IsFinite(snap.Feet.Z)
            && acked is { } then && !InScene)
        {
            // For example, frame 10 was predicted at (5,0,0) with (0,0,0) applied, and (0.3,0,0)
            // has been applied since. The server says (5.5,0,0), so owed = 0.5 − 0.3 = 0.2. That
            // is not above Tolerance, so it becomes zero.
            var owed = snap.Feet - then.Feet - (_applied - then.Applied);
            // The owing is replaced, not added to, since each snapshot measures the whole
            // disagreement afresh.
            _owed = owed.Length() > Tolerance ? owed : Vector3.Zero;
            NoteOwed(_owed, then.Feet, snap.Feet);
        }
        foreach (var pose in snap.Others)
        {
            // Poses for players not in the roster are ignored, so a snapshot arriving before
            // PlayerAppeared leaves no track.
            if (_remotes.Get(pose.NetId) == null) continue;
            if (!_tracks.TryGetValue(pose.NetId, out var track))
                _tracks[pose.NetId] = track = new List<(double At, RemotePose Pose)>();
            track.Add((_clockNow, pose));
            // Eight poses cover the interpolation delay at any snapshot rate the delay allows;
            // older poses are dropped first.
            if (track.Count > 8) track.RemoveAt(0);
        }
    }

    /// <summary>
    /// These members let checks drive the session without a network: forcing phases, reading the
    /// owing, feeding raw messages.
    /// </summary>
    internal void JoinForChecks() => Now = Phase.Joined;

    internal void FailForChecks(string reason, RefuseReason? refused = null)
    {
        Refused = refused;
        Fail(reason);
    }

    internal Vector3 OwedForChecks => _owed;

    /// <summary>Where the captain was last predicted to stand: the last frame recorded, or the place it was moved to.</summary>
    public Vector3 Predicted { get; private set; }

    /// <summary>The feet predicted for a frame not yet answered, if it is still kept.</summary>
    public Vector3? KnownFor(uint seq)
    {
        // A linear search through the kept predictions; null once the frame has been acknowledged,
        // trimmed or cleared.
        foreach (var p in _predicted)
            if (p.Seq == seq) return p.Feet;
        return null;
    }

    /// <summary>The game moved the captain outright (a landing, a respawn): what was owed and every
    /// prediction made before the move no longer count.</summary>
    public void JumpTo(Vector3 feet)
    {
        // Predictions are cleared so no later acknowledgement can match a frame from before the
        // move. _applied is left alone because only its differences are used.
        _predicted.Clear();
        _owed = Vector3.Zero;
        Predicted = feet;
    }

    public Vector3 PredictionError => _owed;

    internal void ReceiveForChecks(NetDataReader reader) => Hear(reader);

    internal int TracksForChecks => _tracks.Count;

    internal int PackedForChecks => _packed.Count;

    /// <summary>Poses every other player a little behind the newest snapshot.</summary>
    public void PoseRemotes()
    {
        // Every remote player is drawn 0.1 seconds in the past, so there is usually a later
        // snapshot to interpolate toward.
        var at = _clockNow - InterpolationDelay;
        foreach (var player in _remotes.All)
        {
            // A player without any pose yet stays hidden.
            if (!_tracks.TryGetValue(player.NetId, out var track) || track.Count == 0)
            {
                player.Visible = false;
                continue;
            }
            var (from, to, t) = Bracket(track, at);
            var pose = Blend(from, to, t);
            // Dead, phased or underground players are hidden, but they still get a state and
            // hands.
            player.Visible = (pose.Flags & (PoseFlags.Dead | PoseFlags.Phased | PoseFlags.Underground)) == 0;
            player.State = StateOf(pose, player.Gear);
            player.RidingVehicle = (pose.Flags & PoseFlags.Riding) != 0 ? pose.RideVehicle : 0;
            // Hand state is kept per player across frames and created on first use; PlayerGone
            // removes it.
            if (!_hands.TryGetValue(player.NetId, out var hands))
                _hands[player.NetId] = hands = new RemoteHands();
            var state = player.State;
            hands.Hear(player.Visible, in pose, in state);
        }
    }

    internal RemoteHands? HandsOfForChecks(int netId) => _hands.GetValueOrDefault(netId);

    /// <summary>
    /// Finds the two poses around the time asked for and how far between them it lies.
    /// </summary>
    private static (RemotePose From, RemotePose To, float T) Bracket(List<(double At, RemotePose Pose)> track, double at)
    {
        // Before the oldest pose, that pose is held.
        if (at <= track[0].At) return (track[0].Pose, track[0].Pose, 0f);
        for (var i = 1; i < track.Count; i++)
        {
            if (track[i].At < at) continue;
            var (fromAt, from) = track[i - 1];
            var (toAt, to) = track[i];
            // For example, poses at 1.00 and 1.05 with at = 1.02 give t = 0.4. Equal stamps give t
            // = 1, taking the later pose.
            var t = toAt > fromAt ? (float)((at - fromAt) / (toAt - fromAt)) : 1f;
            return (from, to, Math.Clamp(t, 0f, 1f));
        }
        // Past the newest pose, that pose is held rather than extrapolated.
        return (track[^1].Pose, track[^1].Pose, 0f);
    }

    /// <summary>
    /// Interpolates two poses of one player: positions, angles and gait values are blended, and
    /// everything else is taken from the later pose.
    /// </summary>
    internal static RemotePose Blend(RemotePose a, RemotePose b, float t)
    {
        if (t <= 0f) return a;
        if (t >= 1f) return b;
        // A gap larger than TeleportJump keeps the earlier pose until t reaches 1, then shows the
        // later one.
        if (Vector3.DistanceSquared(a.Position, b.Position) > TeleportJump * TeleportJump) return a;
        // Flags, clip, ride and every unblended field come from the later pose.
        var pose = b;
        pose.Position = Vector3.Lerp(a.Position, b.Position, t);
        pose.Facing = LerpAngle(a.Facing, b.Facing, t);
        pose.Lean = Lerp(a.Lean, b.Lean, t);
        pose.WalkIntensity = Lerp(a.WalkIntensity, b.WalkIntensity, t);
        pose.SprintBlend = Lerp(a.SprintBlend, b.SprintBlend, t);
        pose.Sidestep = Lerp(a.Sidestep, b.Sidestep, t);
        pose.SwimLie = Lerp(a.SwimLie, b.SwimLie, t);
        pose.SwimEffort = Lerp(a.SwimEffort, b.SwimEffort, t);
        pose.WalkPhase = LerpPhase(a.WalkPhase, b.WalkPhase, t);
        pose.SwimStroke = LerpPhase(a.SwimStroke, b.SwimStroke, t);
        // Clip time is only blended within one clip that has moved forward; otherwise the later
        // pose's time stands.
        if (a.Clip == b.Clip && b.ClipTime >= a.ClipTime)
            pose.ClipTime = Lerp(a.ClipTime, b.ClipTime, t);
        // Combat poses are blended only when both poses are fighting; otherwise the later one's
        // combat is kept as is.
        if ((a.Flags & b.Flags & PoseFlags.Fighting) != 0)
            pose.Combat = RemoteCombat.Blend(in a.Combat, in b.Combat, t);
        return pose;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>A cycle phase moves forward only: a step back is taken as it stands.</summary>
    internal static float LerpPhase(float a, float b, float t)
    {
        // For example, a = 6.0 and b = 0.2 give delta −5.8, which is below −π, so a whole turn is
        // added: 0.483. At t = 0.5 the phase is 6.24; at t = 1 it is 6.483, which wraps to 0.2. A
        // small backward delta such as −0.3 returns b.
        var delta = b - a;
        if (delta < -MathF.PI) delta += MathF.Tau;
        else if (delta < 0f) return b;
        var phase = a + delta * t;
        return phase >= MathF.Tau ? phase - MathF.Tau : phase;
    }

    /// <summary>
    /// IEEERemainder gives the shortest signed turn. For example, a = 3.0 and b = −3.0 differ by
    /// −6, which gives about +0.283, so the facing turns forward across π instead of back through
    /// zero.
    /// </summary>
    private static float LerpAngle(float a, float b, float t) =>
        a + MathF.IEEERemainder(b - a, MathF.Tau) * t;

    /// <summary>How another player is drawn, from the pose the server sent and the gear they carry.</summary>
    public static CharacterState StateOf(RemotePose pose, IReadOnlyList<ItemDefinition> gear)
    {
        // Only the main-hand item matters here; with none, there is no archetype, sheath, pistol,
        // blade pair or shield.
        var held = gear.FirstOrDefault(g => g.Slot == EquipSlot.MainHand);
        var clip = pose.Clip.Length > 0 ? AnimationLibrary.TryGet(pose.Clip) : null;
        // A spinning whirlwind is swapped for a version that fits the number of turns.
        if (clip != null && clip.Move == MoveKind.Whirlwind && (pose.Flags & PoseFlags.Spinning) != 0 && pose.SpinTurns > 0)
            clip = WhirlwindClips.ForTurns(clip, pose.SpinTurns);
        // A shield in the main hand gives no weapon archetype.
        Archetype? archetype = held != null && !Shields.IsShield(held) ? held.Archetype : null;
        var overlay = clip != null ? OverlayAt(clip, pose.ClipTime) : default;
        var riding = (pose.Flags & PoseFlags.Riding) != 0;
        var sheath = Sheaths.SlotFor(held);
        var stowed = (pose.Flags & PoseFlags.Stowed) != 0;
        var swim = new SwimPose(pose.SwimLie, pose.SwimStroke, pose.SwimEffort, 0f, 0f, 0f);
        var pistol = Guns.IsPistol(held);
        var bladePair = DualPairs.IsBladePair(held);
        var shield = Shields.CarriedBy(held) != null;
        var state = new CharacterState(pose.Position, pose.Facing, pose.Lean, pose.WalkPhase, pose.WalkIntensity,
            false, 0f, default(SwingStyle), pose.SprintBlend, false, archetype, 0f, 0f, 0f, pistol, 0f, 0f,
            (RidePose)(riding ? pose.RideSeat : 0), riding ? pose.RidePitch : 0f, 0f, overlay, pose.Sidestep, 0f,
            sheath, stowed, 0f, 1f, false, 0f, Repose.Standing, 0f, default(SwingCue), false, swim, bladePair,
            1f, shield);
        // Only fighting poses have their combat state laid over the base state.
        return (pose.Flags & PoseFlags.Fighting) == 0 ? state : pose.Combat.ApplyTo(state);
    }

    /// <summary>A clip's overlay at a time into it, faded in and, unless it holds, out.</summary>
    public static AnimationOverlay OverlayAt(AnimationClip clip, float elapsed)
    {
        // Progress is clamped to 0–1, and a zero duration is treated as 0.0001 so nothing divides
        // by zero.
        var progress = Math.Clamp(elapsed / MathF.Max(0.0001f, clip.Duration), 0f, 1f);
        var weight = 1f;
        if (clip.Fade > 0f)
        {
            var fadeIn = MathF.Min(1f, elapsed / clip.Fade);
            // For example, with duration 1 and fade 0.2, elapsed 0.1 gives a weight of 0.5 fading
            // in and elapsed 0.9 gives 0.5 fading out. A holding clip only fades in.
            weight = clip.Hold ? fadeIn : MathF.Min(fadeIn, MathF.Min(1f, (clip.Duration - elapsed) / clip.Fade));
            weight = Math.Clamp(weight, 0f, 1f);
        }
        return new AnimationOverlay(ClipSampler.Sample(clip, progress), weight, clip.Blend, true, clip.SinkMetres);
    }

    /// <summary>
    /// Packets from every channel go through the same reader.
    /// </summary>
    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod) =>
        Hear(reader);

    /// <summary>
    /// One bad message never escapes into the network loop; it is logged, and it ends the session
    /// only before joining.
    /// </summary>
    private void Hear(NetDataReader reader)
    {
        try
        {
            Receive(reader);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Online: a message could not be read: " + e.Message);
            // Before joining, an unreadable message fails the session; once joined, it is only
            // logged and dropped.
            if (Now is Phase.Connecting or Phase.Waiting)
                Fail("THE SERVER SENT SOMETHING THIS GAME CANNOT READ");
        }
    }

    private void Receive(NetDataReader r)
    {
        // The first byte names the message; everything after it belongs to that message's reader.
        var msg = (Msg)r.GetByte();
        switch (msg)
        {
            // The welcome only moves the session to Waiting; joining waits for the character.
            case Msg.Welcome:
                Welcome = Belnozo.Online.Welcome.Read(r);
                Now = Phase.Waiting;
                Console.WriteLine($"Online: welcomed as {Welcome.Value.Name} (net id {Welcome.Value.NetId}), seed {Welcome.Value.Seed}, "
                    + (Welcome.Value.IsNew ? "a new character." : "returning."));
                return;
            case Msg.Character:
                // The character blob may be up to 2^24 bytes. A payload that is not a save throws,
                // and Hear turns that into failure before joining.
                _character = SaveSystem.FromJson(NetProtocol.Unpack(NetVectors.GetBlob(r, 1 << 24)));
                if (_character == null) throw new InvalidDataException("the character is not a save");
                // The character completes the join only after a welcome; a character heard in
                // another phase is kept, but the phase does not change.
                if (Now == Phase.Waiting && Welcome.HasValue) Now = Phase.Joined;
                return;
            case Msg.PlayerAppeared:
            {
                var seen = PlayerAppeared.Read(r);
                // The player is created if unknown, or refreshed if already known.
                var player = _remotes.GetOrAdd(seen.NetId);
                player.Name = seen.Name;
                player.Level = seen.Level;
                // A look or gear that cannot be read falls back to no look or empty gear, so the
                // player still appears.
                player.Look = Quietly<MobBlueprint?>(() => seen.Look.Length != 0
                    ? JsonSerializer.Deserialize<MobBlueprint>(NetProtocol.Unpack(seen.Look), SaveSystem.JsonOptions)
                    : null, null);
                player.Gear = Quietly(() => seen.Gear.Length == 0 ? new List<ItemDefinition>() : ReadGear(seen.Gear),
                    new List<ItemDefinition>());
                player.Version++;
                // The player stays hidden until PoseRemotes finds a track for them.
                player.Visible = false;
                return;
            }
            case Msg.PlayerGone:
            {
                // The roster entry, snapshot track and hand state all go together, so a returning
                // player starts fresh.
                var netId = r.GetInt();
                _remotes.Remove(netId);
                _tracks.Remove(netId);
                _hands.Remove(netId);
                return;
            }
            case Msg.PlayerInfo:
            {
                var netId = r.GetInt();
                var level = r.GetInt();
                var name = r.GetString();
                var player = _remotes.Get(netId);
                // Information about an unknown player is dropped; it does not create one.
                if (player == null) return;
                player.Level = level;
                player.Name = name;
                return;
            }
            case Msg.Snapshot:
                // Snapshots before joining are read by nothing and ignored.
                if (Now == Phase.Joined) TakeSnapshot(Snapshot.Read(r));
                return;
            case Msg.Clock:
                // Hours are read before speed, in the order of the tuple.
                _clock = (r.GetFloat(), r.GetFloat());
                return;
            case Msg.Notice:
                Notices.Enqueue(((NoticeKind)r.GetByte(), r.GetString()));
                return;
            case Msg.VoiceFrom:
            {
                var (from, seq, frame) = Voice.VoiceWire.ReadFrom(r);
                Voices?.OnVoiceFrom(from, seq, frame.AsSpan());
                return;
            }
            case Msg.Teleported:
            {
                var feet = NetVectors.GetVector(r);
                var facing = r.GetFloat();
                ServerMoved(feet, facing);
                return;
            }
            default:
                // Every other message is offered to each handler in turn, and the first that
                // claims it reads it. Story messages are matched by the byte range 230–239. An id
                // no one claims is ignored.
                if (msg is Msg.ChatLine or Msg.ChatNote) HearChat(msg, r);
                else if (RemoteMobs.Handles(msg)) Creatures.Receive(msg, r, _clockNow);
                else if (RemotePois.Handles(msg)) Places.Receive(msg, r);
                else if (RemoteRelics.Handles(msg)) Relics.Receive(msg, r);
                else if (CombatMsg.Handles(msg)) HearCombat(msg, r);
                else if (RemoteGroup.Handles(msg)) Group.Receive(msg, r, _clockNow);
                else if (RemoteGroupQuest.Handles(msg)) Party.Receive(msg, r, _clockNow);
                else if (RemoteDungeons.Handles(msg)) Dungeons.Receive(msg, r, _clockNow);
                else if (ItemMsg.Handles(msg)) HearItems(msg, r);
                else if (BenchMsg.Handles(msg)) HearBench(msg, r);
                else if (RemoteEdits.Handles(msg)) Edits.Receive(msg, r);
                else if (FishMsg.Handles(msg)) HearFishing(msg, r);
                else if (TownMsg.Handles(msg)) HearTowns(msg, r);
                else if (DesignMsg.Handles(msg) && DesignMsg.ForClient(msg)) HearDesign(msg, r);
                else if (MayorMsg.Handles(msg) && MayorMsg.ForClient(msg)) HearMayors(msg, r);
                else if ((byte)msg >= 230 && (byte)msg <= 239 && StoryMsg.ForClient(msg)) HearStory(msg, r);
                else if (ProgressMsg.Handles(msg) && ProgressMsg.ForClient(msg)) HearProgress(msg, r);
                else if (GmMsg.Handles(msg) && GmMsg.ForClient(msg)) HearGamemaker(msg, r);
                else if (WxMsg.Handles(msg) && WxMsg.ForClient(msg)) HearWeather(msg, r);
                else if (BossMsg.Handles(msg) && BossMsg.ForClient(msg)) HearBoss(msg, r);
                else if (msg == VehMsg.RideState) TakeRideState(VehicleRideState.Read(r));
                else if (RemoteVehicles.Handles(msg)) Machines.Receive(msg, r, _clockNow);
                else if (GraveMsg.Handles(msg) && GraveMsg.ForClient(msg)) HearGraves(msg, r);
                else if (HsMsg.Handles(msg) && HsMsg.ForClient(msg)) HearHomesteads(msg, r);
                else if (StMsg.Handles(msg) && StMsg.ForClient(msg)) HearStorage(msg, r);
                break;
        }
    }

    /// <summary>The server put the player somewhere; what was predicted before no longer counts.</summary>
    internal void ServerMoved(Vector3 feet, float facing)
    {
        // During a scene, server moves are ignored entirely. Otherwise predictions, owing and the
        // ride's correction are all dropped, so nothing from before the move is corrected against
        // the new place.
        if (InScene) return;
        _teleport = (feet, facing);
        _predicted.Clear();
        _owed = Vector3.Zero;
        ForgetRide();
    }

    /// <summary>
    /// Only the listed read failures are swallowed and logged with the fallback returned; any other
    /// exception still reaches Hear.
    /// </summary>
    private static T Quietly<T>(Func<T> read, T otherwise)
    {
        try
        {
            return read();
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or ArgumentException
            or InvalidOperationException or NotSupportedException)
        {
            Console.Error.WriteLine("Online: a player's look or gear could not be read: " + e.Message);
            return otherwise;
        }
    }

    private static List<ItemDefinition> ReadGear(byte[] packed)
    {
        // A JSON null becomes an empty list. Each item is then refreshed and resolved before use.
        var gear = JsonSerializer.Deserialize<List<ItemDefinition>>(NetProtocol.Unpack(packed), SaveSystem.JsonOptions)
            ?? new List<ItemDefinition>();
        foreach (var item in gear)
        {
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
        }
        return gear;
    }

    public void OnPeerConnected(NetPeer peer) =>
        Console.WriteLine($"Online: connected to {SignIn.Host}:{SignIn.UdpPort}.");

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        // Once failed or closed, later disconnects change nothing. This also keeps Dispose's own
        // disconnect from overwriting Closed.
        if (Now is Phase.Failed or Phase.Closed) return;
        string reason;
        switch (info.Reason)
        {
            case DisconnectReason.RemoteConnectionClose:
            case DisconnectReason.ConnectionRejected:
                // A refusal byte in the disconnect data is kept as Refused and turned into its
                // text; without one, the text is generic.
                if (info.AdditionalData.AvailableBytes > 0)
                {
                    var refused = (RefuseReason)info.AdditionalData.GetByte();
                    Refused = refused;
                    reason = RefusalText(refused);
                }
                else reason = "DISCONNECTED FROM THE SERVER";
                break;
            case DisconnectReason.ConnectionFailed:
                reason = "CANNOT REACH THE SERVER";
                break;
            case DisconnectReason.Timeout:
                reason = "THE SERVER STOPPED ANSWERING";
                break;
            case DisconnectReason.DisconnectPeerCalled:
                reason = "LEFT THE ONLINE WORLD";
                break;
            default:
                reason = "DISCONNECTED FROM THE SERVER";
                break;
        }
        Fail(reason);
    }

    public static string RefusalText(RefuseReason reason) => reason switch
    {
        RefuseReason.WrongVersion or RefuseReason.WrongRelease => "UPDATE REQUIRED - PRESS BACK AND UPDATE FROM THE BANNER",
        RefuseReason.BadToken => "SIGN IN AGAIN",
        RefuseReason.Banned => "THIS CHARACTER IS BANNED",
        RefuseReason.Full => "THE SERVER IS FULL",
        RefuseReason.Kicked => "REMOVED BY THE GAMEMAKER",
        RefuseReason.SignedInElsewhere => "SIGNED IN SOMEWHERE ELSE",
        RefuseReason.Restarting => "THE SERVER IS RESTARTING",
        _ => "THE SERVER REFUSED THE CONNECTION",
    };

    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) =>
        Console.Error.WriteLine($"Online: network error {socketError} from {endPoint}.");

    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
    {
    }

    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) => Latency = latency;

    public int Latency { get; private set; }

    /// <summary>
    /// A client never accepts incoming connections.
    /// </summary>
    public void OnConnectionRequest(ConnectionRequest request) => request.Reject();

    public void OnMessageDelivered(NetPeer peer, object userData)
    {
    }

    public void OnNtpResponse(NtpPacket packet)
    {
    }

    public void OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress)
    {
    }

    /// <summary>
    /// Marks the session failed with its reason; nothing here stops the network, which Dispose
    /// does.
    /// </summary>
    private void Fail(string reason)
    {
        Failure = reason;
        Now = Phase.Failed;
        Console.WriteLine("Online: " + reason + ".");
    }

    /// <summary>Sends what the server keeps of the player one last time, waits briefly for it to leave, and closes.</summary>
    public void Leave(SaveData? record)
    {
        // The final record is sent only while joined: pending packs go first, then a fresh one
        // packed right here, so the last record sent is current.
        if (record != null && Now == Phase.Joined && _peer != null)
        {
            SendPacked();
            var packed = NetProtocol.Pack(PersonalJson(record));
            SendControl(w => { w.Put((byte)Msg.Personal); NetVectors.PutBlob(w, packed); });
            _net.TriggerUpdate();
            // The wait is latency plus 60 ms, clamped to 80–330 ms. For example, latency 40 gives
            // 100 ms, 0 gives 80 ms and 500 gives 330 ms. The calling thread blocks, polling every
            // 5 ms.
            var wait = Math.Clamp(Latency + 60, 80, 330);
            var until = DateTime.UtcNow.AddMilliseconds(wait);
            while (DateTime.UtcNow < until)
            {
                _net.PollEvents();
                Thread.Sleep(5);
            }
        }
        Dispose();
    }

    public void Dispose()
    {
        if (TraceCorrections && Corrections.Answers > 0)
            Console.WriteLine($"Online: the server's corrections over this session: {Corrections}.");
        // Closed is set before disconnecting, so the disconnect event polled next is ignored and
        // Failure stays as it was.
        if (Now is not (Phase.Failed or Phase.Closed)) Now = Phase.Closed;
        _peer?.Disconnect();
        // One poll after Disconnect lets the disconnect go out before the manager stops.
        _net.PollEvents();
        _net.Stop();
        // Remote players, creatures, group, gamemaker, party and machines are cleared so nothing
        // from this session lingers with its owner.
        _remotes.Clear();
        Creatures.Clear(null);
        Group.Clear();
        ClearGamemaker();
        Party.Clear();
        Machines.Clear(null);
        ForgetRide();
    }

    private readonly Dictionary<int, RemoteHands> _hands = new();

    public Queue<DesignState> DesignStates { get; } = new();
    public Queue<DesignView> DesignViews { get; } = new();
    public RemoteDungeons Dungeons { get; } = new();
    public RemoteEdits Edits { get; } = new();
    public Queue<FishAnswer> FishAnswers { get; } = new();
    public Queue<KitchenResult> KitchenResults { get; } = new();
    public Queue<FishNext> FishNexts { get; } = new();
    /// <summary>Everyone in this world with a line out, by net id.</summary>
    public Dictionary<int, AnglerLine> Anglers { get; } = new();

    private IReadOnlyList<GmPlayer> _gmPlayers = Array.Empty<GmPlayer>();
    private IReadOnlyList<GmKind> _gmKinds = Array.Empty<GmKind>();
    private readonly Dictionary<ushort, GmResult> _gmResults = new();
    private readonly Queue<ushort> _gmResultOrder = new();
    public RemoteGraves Graves { get; } = new();
    public Queue<GraveResult> GraveResults { get; } = new();
    public RemoteGroupQuest Party { get; } = new();
    public RemoteGroup Group { get; } = new();
    public Queue<HsResult> HomesteadResults { get; } = new();
    public ToldLedger Ledger { get; } = new();
    public Queue<ItemResult> ItemResults { get; } = new();
    public Queue<TradeResult> TradeResults { get; } = new();
    public Dictionary<string, CounterIs> Counters { get; } = new();
    public Queue<MayorReply> MayorReplies { get; } = new();
    public Queue<TownBookIs> TownBookWords { get; } = new();
    public Queue<MayorDeskIs> MayorDesks { get; } = new();
    public Queue<TierBookIs> TierWords { get; } = new();
    public Queue<MayorRulesIs> RuleWords { get; } = new();
    public MayorEditBook MayorEdits { get; } = new();
    public RemotePois Places { get; } = new();
    public Queue<AchievementUnlocked> Unlocks { get; } = new();
    public Queue<NotesPending> NoteOffers { get; } = new();
    public Queue<NotesPaid> NotePayments { get; } = new();
    public RemoteRelics Relics { get; } = new();
    public Queue<StResult> StorageResults { get; } = new();
    public ToldStorage Storage { get; } = new();
    public Queue<StoryAnswer> StoryAnswers { get; } = new();
    public Queue<QuestPaid> QuestPays { get; } = new();
    public Queue<HomeView> HomeViews { get; } = new();
    public Queue<TownState> TownStates { get; } = new();
    public Queue<BoardIs> BoardWords { get; } = new();
    public Queue<PodiumIs> PodiumWords { get; } = new();
    public Queue<TownResult> TownResults { get; } = new();
    public Queue<JobAnswer> JobWords { get; } = new();
    public JobTables TablesNow { get; private set; } = new();
    public RemoteVehicles Machines { get; } = new();
    /// <summary>
    /// Ride speed and pitch per input frame, waiting for the server's ride state; kept to the
    /// newest 512.
    /// </summary>
    private readonly Queue<RodeNumbers> _rode = new();
    public Queue<WxStrike> Bolts { get; } = new();
    public Queue<WxEffect> WeatherEffects { get; } = new();

    // Design

    public const int DesignQueueMax = 64;

    public int DesignAsksSent { get; private set; }
    public int DesignWordsHeard { get; private set; }

    /// <summary>
    /// Returns false and sends nothing unless joined.
    /// </summary>
    public bool SendDesign(DesignAskKind kind, string name = "")
    {
        if (Now != Phase.Joined) return false;
        DesignAsksSent++;
        SendControl(w => new DesignAsk { Kind = kind, Name = name }.Write(w));
        return true;
    }

    /// <summary>
    /// Any design message is counted. State and view are each queued up to DesignQueueMax, dropping
    /// the oldest first.
    /// </summary>
    private void HearDesign(Msg msg, NetDataReader r)
    {
        DesignWordsHeard++;
        switch (msg)
        {
            case DesignMsg.State:
                DesignStates.Enqueue(DesignState.Read(r));
                while (DesignStates.Count > DesignQueueMax) DesignStates.Dequeue();
                break;
            case DesignMsg.View:
                DesignViews.Enqueue(DesignView.Read(r));
                while (DesignViews.Count > DesignQueueMax) DesignViews.Dequeue();
                break;
        }
    }

    internal void ClearDesign()
    {
        DesignStates.Clear();
        DesignViews.Clear();
        DesignAsksSent = DesignWordsHeard = 0;
    }

    // Fishing and kitchens

    public uint CastsSent { get; private set; }
    public int KitchenRequestsSent { get; private set; }
    public int FishAnswersHeard { get; private set; }

    /// <summary>
    /// Casts number themselves from CastsSent, so the first cast is 1 and a cast never holds back
    /// the character.
    /// </summary>
    public uint SendCast(Vector3 target, byte bait)
    {
        if (Now != Phase.Joined) return 0;
        var seq = ++CastsSent;
        SendControl(w => new FishCast { Seq = seq, Bait = bait, Target = target }.Write(w));
        return seq;
    }

    public void SendReport(uint cast, FishReportKind kind, Vector3 lure = default)
    {
        if (Now != Phase.Joined) return;
        SendControl(w => new FishReport { Cast = cast, Kind = kind, Lure = lure }.Write(w));
    }

    /// <summary>
    /// The kitchen label comes from Asked, so it counts toward HoldingCharacter. A null id is sent
    /// as an empty string.
    /// </summary>
    public uint SendKitchen(KitchenKind kind, string place, string id, int amount)
    {
        if (Now != Phase.Joined) return 0;
        var request = new KitchenRequest { Seq = Asked(), Kind = kind, Place = place, Id = id ?? "", Amount = amount };
        KitchenRequestsSent++;
        SendControl(w => request.Write(w));
        return request.Seq;
    }

    private void HearFishing(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case FishMsg.Answer:
                FishAnswersHeard++;
                FishAnswers.Enqueue(FishAnswer.Read(r));
                while (FishAnswers.Count > 256) FishAnswers.Dequeue();
                break;
            case FishMsg.KitchenResult:
                KitchenResults.Enqueue(KitchenResult.Read(r));
                while (KitchenResults.Count > 256) KitchenResults.Dequeue();
                break;
            case FishMsg.Next:
                FishNexts.Enqueue(FishNext.Read(r));
                while (FishNexts.Count > 256) FishNexts.Dequeue();
                break;
            case FishMsg.Angler:
                var line = AnglerLine.Read(r);
                // The latest line per angler replaces any earlier one, keyed by net id.
                Anglers[line.NetId] = line;
                break;
        }
    }

    internal void ClearFishing()
    {
        FishAnswers.Clear();
        KitchenResults.Clear();
        FishNexts.Clear();
        Anglers.Clear();
        CastsSent = 0;
        KitchenRequestsSent = FishAnswersHeard = 0;
    }

    // Graves

    private uint _graveSeq;
    /// <summary>
    /// Read once, from the same variable as TraceCorrections.
    /// </summary>
    private static readonly bool GraveTrace =
        Environment.GetEnvironmentVariable("BW_ONLINE_TRACE") == "1";

    public int GraveLootsSent { get; private set; }
    public int GraveResultsHeard { get; private set; }

    public uint SendGraveLoot(uint id)
    {
        if (Now != Phase.Joined) return 0;
        // Grave loots count from their own sequence, starting at 1.
        var loot = new GraveLoot { Seq = ++_graveSeq, Id = id };
        GraveLootsSent++;
        SendControl(w => loot.Write(w));
        return loot.Seq;
    }

    private void HearGraves(Msg msg, NetDataReader r)
    {
        if (msg == Msg.GraveResult)
        {
            GraveResultsHeard++;
            var result = GraveResult.Read(r);
            GraveResults.Enqueue(result);
            while (GraveResults.Count > 256) GraveResults.Dequeue();
            if (GraveTrace)
                Console.WriteLine($"Online graves: the server answered press {result.Seq} at grave {result.Id}: {result.Outcome} '{result.Line}'.");
            return;
        }
        // Any other grave message updates the book; the count before is only kept for the trace.
        var before = Graves.Count;
        Graves.Receive(msg, r);
        if (GraveTrace)
        {
            var mine = Graves.All.Count(g => g.Mine && !g.MapOnly);
            Console.WriteLine($"Online graves: the book held {before} and holds {Graves.Count} now ({mine} of them stones of this player's own, {Graves.All.Count(g => g.MapOnly)} marks at a dungeon's door).");
        }
    }

    // Groups and friends

    public int SelfNetId => Welcome is { } welcome ? welcome.NetId : -1;

    /// <summary>
    /// Every group and friend command goes through here; a null name is sent as an empty string.
    /// </summary>
    public bool SendGroup(GroupCommandKind kind, string name = "")
    {
        if (Now != Phase.Joined) return false;
        SendControl(w => new GroupCommand { Kind = kind, Name = name ?? "" }.Write(w));
        return true;
    }

    public bool Invite(string name) => SendGroup(GroupCommandKind.Invite, name);
    public bool AcceptInvite() => SendGroup(GroupCommandKind.Accept);
    public bool DeclineInvite() => SendGroup(GroupCommandKind.Decline);
    public bool LeaveGroup() => SendGroup(GroupCommandKind.Leave);
    public bool Kick(string name) => SendGroup(GroupCommandKind.Kick, name);
    public bool Promote(string name) => SendGroup(GroupCommandKind.Promote, name);
    public bool AddFriend(string name) => SendGroup(GroupCommandKind.FriendAdd, name);
    public bool RemoveFriend(string name) => SendGroup(GroupCommandKind.FriendRemove, name);
    public bool ListPlayers() => SendGroup(GroupCommandKind.ListPlayers);

    // Items and trade

    /// <summary>How long the character the server sent is held back while an item request waits.</summary>
    public const double HoldSeconds = 4d;
    public const int ItemQueueMax = 256;
    private double _itemsAskedAt;

    public uint ItemsSent { get; private set; }
    public uint ItemsSettled { get; private set; }
    public int CountersHeard { get; private set; }
    public int ItemRequestsSent { get; private set; }
    public int ItemResultsHeard { get; private set; }

    /// <summary>
    /// Holds while any Asked request is unsettled, but for no more than 4 seconds from the first of
    /// them. For example, a request at clock 10.0 with no settlement holds until 14.0.
    /// </summary>
    public bool HoldingCharacter => ItemsSent > ItemsSettled && _clockNow - _itemsAskedAt < HoldSeconds;

    public uint SendItem(ItemRequest request)
    {
        if (Now != Phase.Joined) return 0;
        request.Seq = Asked();
        ItemRequestsSent++;
        SendControl(w => request.Write(w));
        return request.Seq;
    }

    public void AskCounter(MerchantRef who)
    {
        if (Now != Phase.Joined) return;
        SendControl(w => new CounterAsk { Who = who }.Write(w));
    }

    public uint SendTrade(TradeRequest basket)
    {
        if (Now != Phase.Joined) return 0;
        basket.Seq = Asked();
        SendControl(w => basket.Write(w));
        return basket.Seq;
    }

    /// <summary>
    /// The clock starts only when nothing was outstanding, so a run of requests is timed from its
    /// first. Labels start at 1 and rise with every request of the shared kinds.
    /// </summary>
    private uint Asked()
    {
        if (ItemsSent <= ItemsSettled) _itemsAskedAt = _clockNow;
        return ++ItemsSent;
    }

    private void HearItems(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case ItemMsg.Result:
                ItemResultsHeard++;
                ItemResults.Enqueue(ItemResult.Read(r));
                while (ItemResults.Count > ItemQueueMax) ItemResults.Dequeue();
                break;
            case ItemMsg.Settled:
                var settled = ItemSettled.Read(r).Seq;
                // Settlement never moves backwards and never past what was sent.
                if (settled > ItemsSettled) ItemsSettled = Math.Min(settled, ItemsSent);
                // A character that arrived while requests were still outstanding is thrown away,
                // since it does not yet reflect them.
                if (ItemsSettled < ItemsSent) _character = null;
                break;
            case ItemMsg.Counter:
                var counter = CounterIs.Read(r);
                // One counter is kept per merchant, keyed by its text form; a newer one replaces
                // the older.
                Counters[counter.Who.ToString()] = counter;
                CountersHeard++;
                break;
            case ItemMsg.TradeResult:
                TradeResults.Enqueue(TradeResult.Read(r));
                while (TradeResults.Count > ItemQueueMax) TradeResults.Dequeue();
                break;
        }
    }

    /// <summary>
    /// When set, SendControl and SendSequenced hand it the written bytes instead of sending them.
    /// </summary>
    internal Action<byte[]>? SentForChecks { get; set; }

    internal void ClearItems()
    {
        ItemResults.Clear();
        TradeResults.Clear();
        Counters.Clear();
        ItemsSent = ItemsSettled = 0;
        ItemRequestsSent = ItemResultsHeard = CountersHeard = 0;
    }

    // Mayors

    public const int MayorQueueMax = 1024;
    private uint _mayorSeq;

    public int MayorRequestsSent { get; private set; }
    public int MayorWordsHeard { get; private set; }
    public int MayorWordsDamaged { get; private set; }

    /// <summary>
    /// The next label is only committed after the request list is built. An argument the builder
    /// refuses returns 0 with no counter advanced. Each request in the list carries the same label.
    /// </summary>
    public uint SendMayor(MayorAskKind kind, int siteX, int siteZ, int baseRevision = 0, VillageEdit? plan = null)
    {
        if (Now != Phase.Joined) return 0;
        var seq = _mayorSeq + 1;
        List<MayorRequest> asks;
        try
        {
            asks = MayorRequest.Make(seq, kind, siteX, siteZ, baseRevision, plan);
        }
        catch (ArgumentException)
        {
            return 0;
        }
        _mayorSeq = seq;
        MayorRequestsSent++;
        foreach (var ask in asks)
            SendControl(w => ask.Write(w));
        return seq;
    }

    private void HearMayors(Msg msg, NetDataReader r)
    {
        MayorWordsHeard++;
        // Turned false by any reader that fails; the message is then counted as damaged and
        // dropped.
        var read = true;
        switch (msg)
        {
            case Msg.MayorReply:
                if (MayorReply.TryRead(r, out var reply)) KeepMayor(MayorReplies, reply);
                else read = false;
                break;
            case Msg.TownBook:
                if (TownBookIs.TryRead(r, out var book)) KeepBook(TownBookWords, book, book.Replace, FoldBook);
                else read = false;
                break;
            case Msg.MayorDesk:
                if (MayorDeskIs.TryRead(r, out var desk)) KeepMayor(MayorDesks, desk);
                else read = false;
                break;
            case Msg.TierBook:
                if (TierBookIs.TryRead(r, out var tiers)) KeepBook(TierWords, tiers, tiers.Replace, FoldTiers);
                else read = false;
                break;
            case Msg.MayorRules:
                if (MayorRulesIs.TryRead(r, out var rules)) KeepMayor(RuleWords, rules);
                else read = false;
                break;
            case Msg.VillageEditChunk:
                if (VillageEditChunk.TryRead(r, out var chunk)) MayorEdits.Hear(in chunk);
                else read = false;
                break;
        }
        if (!read)
        {
            MayorWordsDamaged++;
            Console.Error.WriteLine($"Online: a mayor message ({(byte)msg}) could not be read and was let go.");
        }
    }

    /// <summary>
    /// Queues a mayor word and drops the oldest past MayorQueueMax.
    /// </summary>
    private static void KeepMayor<T>(Queue<T> queue, T word)
    {
        queue.Enqueue(word);
        while (queue.Count > MayorQueueMax) queue.Dequeue();
    }

    /// <summary>Keeps a book's words; past the limit they are folded into one.</summary>
    private static void KeepBook<T>(Queue<T> queue, T word, bool replace, Func<IReadOnlyList<T>, T> fold)
    {
        // A replacing word clears the queue first. Past MayorQueueMax, the whole queue is folded
        // into a single word.
        if (replace) queue.Clear();
        queue.Enqueue(word);
        if (queue.Count <= MayorQueueMax) return;
        var folded = fold([.. queue]);
        queue.Clear();
        queue.Enqueue(folded);
    }

    /// <summary>
    /// Keeps one entry per site: the one with the highest revision. For example, site (1,2) at
    /// revision 3, then at 2, then at 3 again gives the last one, moved to the end of the order. An
    /// equal revision replaces; only a strictly higher known revision keeps the old entry.
    /// </summary>
    private static TownBookIs FoldBook(IReadOnlyList<TownBookIs> words)
    {
        var latest = new Dictionary<(int, int), TownBookEntry>();
        var order = new List<(int, int)>();
        foreach (var word in words)
            foreach (var entry in word.Entries ?? new List<TownBookEntry>())
            {
                var site = (entry.SiteX, entry.SiteZ);
                if (latest.TryGetValue(site, out var known) && known.Revision > entry.Revision) continue;
                if (latest.ContainsKey(site)) order.Remove(site);
                latest[site] = entry;
                order.Add(site);
            }
        return new TownBookIs
        {
            Replace = words.Count > 0 && words[0].Replace,
            Entries = order.Select(s => latest[s]).ToList(),
        };
    }

    /// <summary>
    /// Works exactly as FoldBook, for tier entries.
    /// </summary>
    private static TierBookIs FoldTiers(IReadOnlyList<TierBookIs> words)
    {
        var latest = new Dictionary<(int, int), TierEntry>();
        var order = new List<(int, int)>();
        foreach (var word in words)
            foreach (var entry in word.Entries ?? new List<TierEntry>())
            {
                var site = (entry.SiteX, entry.SiteZ);
                if (latest.TryGetValue(site, out var known) && known.Revision > entry.Revision) continue;
                if (latest.ContainsKey(site)) order.Remove(site);
                latest[site] = entry;
                order.Add(site);
            }
        return new TierBookIs
        {
            Replace = words.Count > 0 && words[0].Replace,
            Entries = order.Select(s => latest[s]).ToList(),
        };
    }

    internal void ClearMayors()
    {
        MayorReplies.Clear();
        TownBookWords.Clear();
        MayorDesks.Clear();
        TierWords.Clear();
        RuleWords.Clear();
        MayorEdits.Reset();
        _mayorSeq = 0;
        MayorRequestsSent = MayorWordsHeard = MayorWordsDamaged = 0;
    }

    // Places and settlers

    public bool SendOpenChest(string site, int index)
    {
        if (Now != Phase.Joined) return false;
        // Only one chest open is pending at a time. A new one is refused for 5 seconds after the
        // last, unless the pending mark is cleared first.
        if (Places.Pending.HasValue && ClockNow - Places.PendingSince < 5d) return false;
        Places.Pending = (site, index);
        Places.PendingSince = ClockNow;
        SendControl(w => new OpenChest { Site = site, Index = index }.Write(w));
        return true;
    }

    public bool SendGiveSettler(int netId, int square, string id)
    {
        // A zero net id is refused without sending.
        if (Now != Phase.Joined || netId == 0) return false;
        SendControl(w => new GiveSettler { NetId = netId, Square = (short)square, Id = id }.Write(w));
        return true;
    }

    public bool SendTakeBackSettler(int netId, EquipSlot slot)
    {
        if (Now != Phase.Joined || netId == 0) return false;
        SendControl(w => new TakeBackSettler { NetId = netId, Slot = (byte)slot }.Write(w));
        return true;
    }

    // Progress

    public const int ProgressQueueMax = 64;

    public AchievementState? ServerAchievements { get; private set; }
    public int StatesHeard { get; private set; }
    public int ClaimsSent { get; private set; }
    public int ProgressWordsHeard { get; private set; }

    public void SendNotesClaim(string version)
    {
        // A blank version is not sent.
        if (Now != Phase.Joined || string.IsNullOrWhiteSpace(version)) return;
        ClaimsSent++;
        SendControl(w => new NotesClaim { Version = version }.Write(w));
    }

    private void HearProgress(Msg msg, NetDataReader r)
    {
        ProgressWordsHeard++;
        switch (msg)
        {
            case Msg.AchievementState:
                ServerAchievements = AchievementState.Read(r);
                StatesHeard++;
                break;
            case Msg.AchievementUnlocked:
                Unlocks.Enqueue(AchievementUnlocked.Read(r));
                while (Unlocks.Count > ProgressQueueMax) Unlocks.Dequeue();
                break;
            case Msg.NotesPending:
                NoteOffers.Enqueue(NotesPending.Read(r));
                while (NoteOffers.Count > ProgressQueueMax) NoteOffers.Dequeue();
                break;
            case Msg.NotesPaid:
                NotePayments.Enqueue(NotesPaid.Read(r));
                while (NotePayments.Count > ProgressQueueMax) NotePayments.Dequeue();
                break;
        }
    }

    internal void ClearProgress()
    {
        ServerAchievements = null;
        StatesHeard = 0;
        Unlocks.Clear();
        NoteOffers.Clear();
        NotePayments.Clear();
        ClaimsSent = ProgressWordsHeard = 0;
    }

    // Relics

    public bool SendTakeRelic(string key, Vector3 at)
    {
        if (Now != Phase.Joined || string.IsNullOrEmpty(key)) return false;
        // Like chests, a relic take is refused while an earlier one is under 5 seconds old.
        if (Relics.TakePending is double asked && ClockNow - asked < 5d) return false;
        Relics.TakePending = ClockNow;
        SendControl(w => new TakeRelic { Key = key, X = at.X, Y = at.Y, Z = at.Z }.Write(w));
        return true;
    }

    public bool SendOfferRelic(string ability)
    {
        if (Now != Phase.Joined || string.IsNullOrEmpty(ability)) return false;
        if (Relics.OfferPending is double asked && ClockNow - asked < 5d) return false;
        Relics.OfferPending = ClockNow;
        SendControl(w => new OfferRelic { Ability = ability }.Write(w));
        return true;
    }

    // Storage

    public const int StorageQueueMax = 64;

    public int StorageAsksSent { get; private set; }
    public int StorageWordsHeard { get; private set; }

    /// <summary>
    /// The storage label comes from Asked, so it counts toward HoldingCharacter.
    /// </summary>
    public uint SendStorage(StAsk ask)
    {
        if (Now != Phase.Joined) return 0;
        ask.Seq = Asked();
        StorageAsksSent++;
        SendControl(w => ask.Write(w));
        return ask.Seq;
    }

    private void HearStorage(Msg msg, NetDataReader r)
    {
        // Results are queued up to StorageQueueMax; grid, chest and dial messages update the told
        // storage directly.
        if (msg == StMsg.Result)
        {
            StorageWordsHeard++;
            StorageResults.Enqueue(StResult.Read(r));
            while (StorageResults.Count > StorageQueueMax) StorageResults.Dequeue();
        }
        else if (msg == StMsg.Grid) Storage.Take(StGrid.Read(r));
        else if (msg == StMsg.Chests) Storage.Take(StChests.Read(r));
        else if (msg == StMsg.Dials) Storage.Take(StDialsTold.Read(r));
    }

    // Vehicles

    private uint _vehicleSeq;
    public const float RideSpeedTolerance = 0.3f;
    public const float RidePitchTolerance = 0.04f;
    public const float RideSpeedSnap = 6f;
    public const float RidePitchSnap = 0.5f;
    private float _owedSpeed;
    private float _owedPitch;
    private float _takenSpeed;
    private float _takenPitch;

    public uint AskVehicle(VehicleAsk kind, int netId = 0)
    {
        // No joined check here; SendControl still drops the request when there is no peer or the
        // session has ended.
        var seq = ++_vehicleSeq;
        SendControl(w => new VehicleRequest { Seq = seq, Kind = kind, NetId = netId }.Write(w));
        return seq;
    }

    public void AskDesign(string id) =>
        SendControl(w => new VehicleDesignAsk { Id = id }.Write(w));

    /// <summary>What the ride still owes the server, in speed and pitch.</summary>
    public (float Speed, float Pitch) RideOwed => (_owedSpeed, _owedPitch);

    /// <summary>
    /// The ride is recorded against the last input frame's number, and nothing is recorded before
    /// the first frame.
    /// </summary>
    public void RecordRide(float speed, float pitch)
    {
        if (Now != Phase.Joined || _seq == 0) return;
        _rode.Enqueue(new RodeNumbers(_seq, speed, pitch, _takenSpeed, _takenPitch));
        while (_rode.Count > 512) _rode.Dequeue();
    }

    /// <summary>One step of the ride's correction, smoothed like the feet's.</summary>
    public (float Speed, float Pitch) ReconcileRide(float dt)
    {
        // Speed and pitch are each blended like the feet at BlendRate, but snap on their own
        // limits: 6 for speed and 0.5 for pitch. For example, an owed speed of 1 at dt = 1/60
        // gives a step of about 0.110.
        if (_owedSpeed == 0f && _owedPitch == 0f) return (0f, 0f);
        var share = 1f - MathF.Exp(-BlendRate * MathF.Max(0f, dt));
        var speed = MathF.Abs(_owedSpeed) >= RideSpeedSnap ? _owedSpeed : _owedSpeed * share;
        var pitch = MathF.Abs(_owedPitch) >= RidePitchSnap ? _owedPitch : _owedPitch * share;
        // Remainders under 0.01 in speed or 0.002 in pitch are taken whole, so the blend ends.
        if (MathF.Abs(_owedSpeed - speed) < 0.01f) speed = _owedSpeed;
        if (MathF.Abs(_owedPitch - pitch) < 0.002f) pitch = _owedPitch;
        _owedSpeed -= speed;
        _owedPitch -= pitch;
        _takenSpeed += speed;
        _takenPitch += pitch;
        return (speed, pitch);
    }

    internal void TakeRideState(VehicleRideState said)
    {
        // Non-finite values are ignored, leaving the owing as it was.
        if (Now != Phase.Joined || !float.IsFinite(said.Speed) || !float.IsFinite(said.Pitch)) return;
        RodeNumbers? acked = null;
        while (_rode.Count > 0 && _rode.Peek().Seq <= said.AckSeq)
        {
            var rode = _rode.Dequeue();
            if (rode.Seq == said.AckSeq) acked = rode;
        }
        if (acked is not { } then) return;
        // Works like the feet in TakeSnapshot: the server's value less the value recorded then,
        // less what has been taken since. Small differences within tolerance become zero.
        var speed = said.Speed - then.Speed - (_takenSpeed - then.TakenSpeed);
        var pitch = said.Pitch - then.Pitch - (_takenPitch - then.TakenPitch);
        _owedSpeed = MathF.Abs(speed) > RideSpeedTolerance ? speed : 0f;
        _owedPitch = MathF.Abs(pitch) > RidePitchTolerance ? pitch : 0f;
    }

    /// <summary>
    /// Clears recorded rides, the owing and the running totals; ServerMoved and Dispose both call
    /// it.
    /// </summary>
    public void ForgetRide()
    {
        _rode.Clear();
        _owedSpeed = _owedPitch = _takenSpeed = _takenPitch = 0f;
    }

    // Weather

    private WxState? _sky;
    /// <summary>
    /// These flags make TakeSky and TakeFunnels return each new report only once; SkyNow always
    /// shows the latest sky.
    /// </summary>
    private bool _skyFresh;
    private List<FunnelReport>? _funnels;
    private bool _funnelsFresh;
    private const int WeatherQueueMax = 16;

    public WxState? SkyNow => _sky;
    public int SkyWordsHeard { get; private set; }
    public int FunnelWordsHeard { get; private set; }
    public int BoltsHeard { get; private set; }
    public int EffectsHeard { get; private set; }

    /// <summary>The sky, once each time the server says something new of it.</summary>
    public WxState? TakeSky()
    {
        if (!_skyFresh) return null;
        _skyFresh = false;
        return _sky;
    }

    public IReadOnlyList<FunnelReport>? TakeFunnels()
    {
        if (!_funnelsFresh) return null;
        _funnelsFresh = false;
        return _funnels;
    }

    /// <summary>
    /// Takes back the fresh flags and empties bolts and effects, but keeps the last sky for SkyNow.
    /// </summary>
    public void ForgetSky()
    {
        _skyFresh = false;
        _funnelsFresh = false;
        Bolts.Clear();
        WeatherEffects.Clear();
    }

    private void HearWeather(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case Msg.WxState:
                _sky = WxState.Read(r);
                _skyFresh = true;
                SkyWordsHeard++;
                break;
            case Msg.WxFunnels:
                _funnels = WxFunnels.Read(r).Funnels;
                _funnelsFresh = true;
                FunnelWordsHeard++;
                break;
            case Msg.WxStrike:
                Bolts.Enqueue(WxStrike.Read(r));
                while (Bolts.Count > WeatherQueueMax) Bolts.Dequeue();
                BoltsHeard++;
                break;
            case Msg.WxEffect:
                WeatherEffects.Enqueue(WxEffect.Read(r));
                while (WeatherEffects.Count > WeatherQueueMax) WeatherEffects.Dequeue();
                EffectsHeard++;
                break;
        }
    }

    /// <summary>
    /// The shared empty list TakeChat returns when nothing waits.
    /// </summary>
    private static readonly List<ChatEvent> Nothing = new();

    /// <summary>
    /// The feet predicted after a frame, with the correction total at that moment.
    /// </summary>
    private readonly record struct PredictedFrame(uint Seq, Vector3 Feet, Vector3 Applied);

    /// <summary>
    /// The ride recorded for a frame, with the speed and pitch corrections taken by then.
    /// </summary>
    private readonly record struct RodeNumbers(uint Seq, float Speed, float Pitch, float TakenSpeed, float TakenPitch);

    /// <summary>Places a step of the correction; returns how much of it was taken.</summary>
    public delegate Vector3 CorrectionPlacer(Vector3 wanted, Vector3 owed, bool force);

    /// <summary>
    /// Connecting becomes Waiting on the welcome, and Joined on the character. Failed and Closed
    /// are final: Poll, the senders and disconnect handling stop at either.
    /// </summary>
    public enum Phase
    {
        Connecting,
        Waiting,
        Joined,
        Failed,
        Closed,
    }
}
