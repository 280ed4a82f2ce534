using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Online;

/// <summary>
/// What this client knows about its group, kept from the messages that
/// describe it.
///
/// One place the receive loop can hand <see cref="Receive"/> to without knowing
/// what any <see cref="Msg"/> means.
/// </summary>
public sealed class RemoteGroup
{
    /// <summary>How many notes wait before the oldest is dropped.</summary>
    public const int NoteQueueMax = 100;

    private readonly List<Member> _members = new();
    private readonly Queue<GroupNote> _notes = new();

    public IReadOnlyList<Member> Members => _members;

    /// <summary>True with five members — the seat the party window greys out.</summary>
    public bool Full => _members.Count >= 5;

    /// <summary>The member who submits moves: the first.</summary>
    public int LeaderNetId => _members.Count > 0 ? _members[0].NetId : -1;

    // ── nearby invite ────────────────────────────────────────────────────────────

    /// <summary>An open invite, and when it closes.</summary>
    public readonly record struct OpenInvite(string From, int FromNetId, double ExpiresAt);

    /// <summary>Nothing outside the window — kept expired until <see cref="InviteAt"/> asks.</summary>
    public OpenInvite? Invite { get; private set; }

    /// <summary>Invites refused because their sender is blocked, capped at eight.</summary>
    private int _blockedInvites;

    /// <summary>The open invite at <paramref name="now"/>. The caller supplies the clock.</summary>
    public OpenInvite? InviteAt(double now) =>
        Invite is { } i && now < i.ExpiresAt ? i : null;

    /// <summary>The client supplies "is this name blocked". Set where the blocklist lives.
    /// Re-checked when the filter arrives too, so blocking after the invite landed still
    /// closes it.</summary>
    public Func<string, bool>? IsBlocked
    {
        get => _isBlocked;
        set
        {
            _isBlocked = value;
            // Setting the filter checks the invite already held, so a block added afterwards
            // closes it.
            if (Invite is { } i && value is not null && value(i.From)) Refuse();
        }
    }

    private Func<string, bool>? _isBlocked;

    private void Refuse()
    {
        Invite = null;
        // The count stops at eight; further refusals still close the invite but add nothing.
        _blockedInvites = Math.Min(_blockedInvites + 1, 8);
        Version++;
    }

    /// <summary>Ticks up on every change to what the UI shows. The screen caches behind
    /// it and rebuilds only when this moves.</summary>
    public int Version { get; private set; }

    /// <summary>True if <paramref name="msg"/> is for <see cref="Receive"/>.</summary>
    public static bool Handles(Msg msg) => GroupMsg.ForClient(msg);

    /// <summary>True if this client is in a group at all.</summary>
    public bool InGroup => _members.Count > 0;

    /// <summary>True if <paramref name="selfNetId"/> leads the group.</summary>
    public bool IsLeader(int selfNetId) => _members.Count > 0 && _members[0].NetId == selfNetId;

    /// <summary>True when <paramref name="netId"/> is in the group.</summary>
    public bool Has(int netId) => _members.Any(m => m.NetId == netId);

    /// <summary>A group forms at two, not one: a lone player is not in one.</summary>
    public bool Formed => _members.Count > 1;

    /// <summary>The member entry for <paramref name="netId"/>, or <c>null</c>.</summary>
    public Member? Find(int netId) => _members.FirstOrDefault(m => m.NetId == netId);
    public Member? Find(string name) => _members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    public sealed class Member
    {
        public int NetId;
        public string Name = "";
        public int Level;

        // ── the pulse ────────────────────────────────────────────────────────────

        public float Health;
        public float MaxHealth;

        /// <summary>Where the last pulse put this member.</summary>
        public Vector3 Position;

        public GroupFlags Flags;

        /// <summary>False until the first pulse names this member.</summary>
        public bool HasPulse;
        public double PulseAt;

        public bool Dead => (Flags & GroupFlags.Dead) != 0;
        public bool OtherPhase => (Flags & GroupFlags.OtherPhase) != 0;

        /// <summary>0..1, for the bar width — not a number string.</summary>
        public float Fraction =>
            HasPulse && MaxHealth > 0 && !Dead ? Math.Clamp(Health / MaxHealth, 0f, 1f) : 0f;
    }

    /// <summary>
    /// Take one message, if it is this side's business; others are ignored.
    /// </summary>
    public void Receive(Msg msg, LiteNetLib.Utils.NetDataReader r, double now)
    {
        switch (msg)
        {
            case Msg.GroupRoster:
                TakeRoster(GroupRoster.Read(r));
                return;

            case Msg.GroupPulse:
                TakePulse(GroupPulse.Read(r), now);
                return;

            case Msg.GroupInvite:
                GroupInvite invite = GroupInvite.Read(r);
                // Only open invites are filtered; a closing message always goes through.
                if (invite.Open && IsBlocked?.Invoke(invite.From) == true) { Refuse(); return; }
                Invite = invite.Open
                    ? new OpenInvite(invite.From, invite.FromNetId, now + Math.Clamp(invite.Seconds, 0f, 600f))
                    : null;   // over, refused, or gone — all three close
                Version++;
                return;

            case Msg.Friends:
                _friends = FriendList.Read(r).Friends;
                Version++;
                return;

            case Msg.PlayerList:
                _players = PlayerList.Read(r).Players;
                // The caller's clock is stored, not wall time, so staleness is judged against the
                // same clock.
                PlayersAt = now;
                Version++;
                return;

            case Msg.GroupNote:
                _notes.Enqueue(GroupNote.Read(r));
                while (_notes.Count > NoteQueueMax) _notes.Dequeue();  // a runaway server loses the oldest, not the tab
                return;
        }
    }

    private void TakeRoster(GroupRoster roster)
    {
        // Existing Member objects are carried over by NetId so pulse data survives a roster
        // change; members missing from the new roster are dropped.
        Dictionary<int, Member> kept = _members.ToDictionary(m => m.NetId);
        _members.Clear();

        foreach (GroupMemberInfo m in roster.Members)
        {
            // A newcomer starts with HasPulse false, so its bar reads 0 until a pulse names it.
            if (!kept.TryGetValue(m.NetId, out Member? member)) member = new Member { NetId = m.NetId };
            member.Name = m.Name;
            member.Level = m.Level;
            // health and flags not here — they come with the pulse
            _members.Add(member);
        }

        Version++;
    }

    private void TakePulse(GroupPulse pulse, double now)
    {
        foreach (GroupVital v in pulse.Members)
        {
            Member? m = Find(v.NetId);
            // Vitals for ids not in the roster are skipped; a pulse cannot add members.
            if (m is null) continue;   // reordering is safe: it is keyed NetId, not seat

            m.Level = v.Level;
            // Non-finite or negative health becomes 0, so Fraction never divides by NaN or gives a
            // negative width.
            m.Health = float.IsFinite(v.Health) ? Math.Max(0f, v.Health) : 0f;
            m.MaxHealth = float.IsFinite(v.MaxHealth) ? Math.Max(0f, v.MaxHealth) : 0f;
            m.Flags = v.Flags;
            m.Position = v.Position;
            m.HasPulse = true;
            m.PulseAt = now;
        }

        // Version moves even when every vital was skipped.
        Version++;
    }

    public bool TakeNote(out GroupNote note) => _notes.TryDequeue(out note);

    /// <summary>One invite was refused because its sender is blocked. The UI says why.</summary>
    public bool TakeBlockedInvite()
    {
        if (_blockedInvites == 0) return false;
        // Each call reports one refusal, so the UI can explain each one once.
        _blockedInvites--;
        return true;
    }

    internal int NotesWaiting => _notes.Count;   // tests read

    public void Clear()
    {
        _members.Clear();
        _notes.Clear();
        _friends = new List<FriendInfo>();
        _players = new List<PlayerEntry>();
        Invite = null;
        _blockedInvites = 0;
        // Directory time goes back to -∞, the same as never read.
        PlayersAt = double.NegativeInfinity;
        Version++;
    }

    // ── the player directory and your friends ───────────────────────────────────

    private List<FriendInfo> _friends = new();
    public IReadOnlyList<FriendInfo> Friends => _friends;

    private List<PlayerEntry> _players = new();
    public IReadOnlyList<PlayerEntry> Players => _players;

    /// <summary>When the directory was last read. <c>-∞</c> until one has been. Not wall
    /// time: the caller supplies the clock.</summary>
    public double PlayersAt { get; private set; } = double.NegativeInfinity;

    /// <summary>True if <paramref name="name"/> is on the friends list.</summary>
    public bool IsFriend(string name) =>
        _friends.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
}
