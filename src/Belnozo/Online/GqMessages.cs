using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public readonly record struct PlayerEntry(int NetId, string Name, int Level, PlayerFlags Flags);

/// <summary>Server → client: the players currently known.</summary>
public struct PlayerList
{
    public List<PlayerEntry> Players;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.PlayerList);
        // The count is cast to ushort. Write does not cap it, so it must stay within what Read
        // accepts.
        w.Put((ushort)Players.Count);
        foreach (var p in Players)
        {
            w.Put(p.NetId);
            w.Put(p.Name ?? "");
            w.Put(p.Level);
            w.Put((byte)p.Flags);
        }
    }

    public static PlayerList Read(NetDataReader r)
    {
        // The count is a ushort on the wire but is capped at 256 when read. This bounds both the
        // list's capacity and the loop.
        int n = Math.Min((int)r.GetUShort(), 256);
        var list = new List<PlayerEntry>(n);
        for (int i = 0; i < n; i++)
            list.Add(new PlayerEntry(r.GetInt(), r.GetString(32), r.GetInt(), (PlayerFlags)r.GetByte()));
        return new PlayerList { Players = list };
    }
}

/// <summary>A short note about the group, with its kind.</summary>
public struct GroupNote
{
    public GroupNoteKind Kind;
    public string Text;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GroupNote);
        w.Put((byte)Kind);
        w.Put(Text ?? "");
    }

    public static GroupNote Read(NetDataReader r) => new()
    {
        Kind = (GroupNoteKind)r.GetByte(),
        Text = r.GetString(120),
    };
}

public static class GqMsg
{
    /// <summary>Asker → server → host.</summary>
    public const Msg Ask = (Msg)197;

    /// <summary>Invitee → server → host.</summary>
    public const Msg Command = (Msg)198;

    /// <summary>Server → invitee.</summary>
    public const Msg Offer = (Msg)199;

    /// <summary>Server → invitee.</summary>
    public const Msg Invited = (Msg)238;

    /// <summary>Server → every member.</summary>
    public const Msg State = (Msg)239;

    /// <summary>Host → server → members, every 40 ms.</summary>
    public const Msg HostPose = (Msg)240;

    /// <summary>Host → server → members.</summary>
    public const Msg HostMobs = (Msg)241;

    /// <summary>Host → server → the member struck.</summary>
    public const Msg HostStrike = (Msg)242;

    /// <summary>Server → members.</summary>
    public const Msg HostBlow = (Msg)243;

    /// <summary>Server → members — who the host can see now.</summary>
    public const Msg HostRoster = (Msg)244;

    /// <summary>Host → server.</summary>
    public const Msg HostWalls = (Msg)249;

    /// <summary>Server → members — the host's calling-in.</summary>
    public const Msg Walls = (Msg)254;

    public const int MaxName = 32;
    public const int MaxQuest = 48;
    public const int MaxText = 160;
    public const int MaxEntries = 8;
    public const int MaxMobs = 48;

    /// <summary>The largest site coordinate, either sign, kept when a walls message is read.</summary>
    public const int MaxSite = 50_000_000;

    /// <summary>
    /// Messages that only the server sends. A message should be in exactly one of ForClient and
    /// ForServer, so a new message must be added to the right one.
    /// </summary>
    public static bool ForClient(Msg msg) => msg is Invited or State
        or HostBlow or HostRoster or Offer or Walls;

    /// <summary>
    /// Messages that a client may send to the server. The host's Pose, Mobs, Strike and Walls all
    /// go through the server first, never straight to the members.
    /// </summary>
    public static bool ForServer(Msg msg) => msg is Ask or Command
        or HostPose or HostMobs or HostStrike or HostWalls;
}

/// <summary>
/// The rules of a group quest, as bounds the server settles against.
/// </summary>
public static class GqRules
{
    public const float StartRadiusMetres = 20f;

    public const float InviteSeconds = 30f;

    public const float OfferHoldSeconds = 180f;

    /// <summary>Join is below leave on purpose, so a member at the edge is not let in and
    /// turned away again within seconds.</summary>
    public const float BubbleJoinMetres = 80f;
    public const float BubbleLeaveMetres = 120f;

    public const float LeashMetres = 300f;
    public const float LeashSeconds = 120f;

    public const float StrikeMeleeMetres = 12f;
    public const float StrikeRangedMetres = 80f;

    public const float StrikeDamageFactor = 5f;

    public const float StrikeGapSeconds = 0.15f;

    /// <summary>Strikes above this rate are refused, so a host cannot be flooded.</summary>
    public const int StrikesPerSecond = 40;

    /// <summary>
    /// Equal to GqMsg.MaxMobs, so every hosted mob fits into one Announce or Poses message.
    /// </summary>
    public const int MaxHostedMobs = 48;

    /// <summary>
    /// 0.04 s matches the 40 ms cadence given for HostPose.
    /// </summary>
    public const float PoseGapSeconds = 0.04f;

    public const float FellGapSeconds = 3f;

    public const double HandOverAnswerSeconds = 3;

    /// <summary>
    /// Which quests may be asked for in a scene.
    /// </summary>
    public static bool MayBeAskedInAScene(string quest) =>
        quest is "a_full_set_of_gear" or "leather_and_stone";
}

/// <summary>One player's request that the host's game show this quest.</summary>
public struct GqAsk
{
    public string Quest;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.Ask);
        w.Put(Quest ?? "");
    }

    public static GqAsk Read(NetDataReader r) => new()
    {
        Quest = r.GetString(GqMsg.MaxQuest),
    };
}

/// <summary>An invitee's answer to the host.</summary>
public struct GqCommand
{
    public GqCommandKind Kind;
    public int NetId;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.Command);
        w.Put((byte)Kind);
        w.Put(NetId);
    }

    public static GqCommand Read(NetDataReader r) => new()
    {
        Kind = (GqCommandKind)r.GetByte(),
        NetId = r.GetInt(),
    };
}

public readonly record struct GqEntry(int NetId, string Name, int Level, GqEntryState State,
    ushort Metres, string Credit);

/// <summary>
/// The host's offer of a group quest, with the players it may go to.
/// </summary>
public struct GqOffer
{
    public bool Open;
    public string Quest;
    public string Title;
    public bool Refused;
    public float RadiusMetres;
    public List<GqEntry> Entries;
    public string Note;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.Offer);
        // Open and Refused are written before the strings, and Read takes them in the same order.
        // The fields are declared in a different order than they are sent.
        w.Put(Open);
        w.Put(Refused);
        w.Put(Quest ?? "");
        w.Put(Title ?? "");
        w.Put(RadiusMetres);
        w.Put(Note ?? "");
        var list = Entries ?? new List<GqEntry>();
        // The count is written as a byte and capped at MaxEntries. A list of 12 sends 8, and the
        // loop below stops at the same 8, so the count always matches the entries that follow.
        w.Put((byte)Math.Min(list.Count, GqMsg.MaxEntries));
        for (int i = 0; i < list.Count && i < GqMsg.MaxEntries; i++)
        {
            var e = list[i];
            w.Put(e.NetId);
            w.Put(e.Name ?? "");
            w.Put(e.Level);
            w.Put((byte)e.State);
            w.Put(e.Metres);
            w.Put(e.Credit ?? "");
        }
    }

    public static GqOffer Read(NetDataReader r)
    {
        var o = new GqOffer
        {
            Open = r.GetBool(),
            Refused = r.GetBool(),
            Quest = r.GetString(GqMsg.MaxQuest),
            Title = r.GetString(GqMsg.MaxQuest),
            RadiusMetres = r.GetFloat(),
            Note = r.GetString(GqMsg.MaxText),
        };
        // The count is capped again on read, so a sender that lies about the count cannot make the
        // reader allocate or loop past MaxEntries.
        int n = Math.Min((int)r.GetByte(), GqMsg.MaxEntries);
        o.Entries = new List<GqEntry>(n);
        for (int i = 0; i < n; i++)
        {
            // The constructor arguments follow the write order: NetId, Name, Level, State, Metres,
            // Credit.
            o.Entries.Add(new GqEntry(
                r.GetInt(),
                r.GetString(GqMsg.MaxName),
                r.GetInt(),
                (GqEntryState)r.GetByte(),
                r.GetUShort(),
                r.GetString(GqMsg.MaxText)));
        }
        return o;
    }
}

/// <summary>Server → one named invitee: would you like to try on my quest?</summary>
public struct GqInvited
{
    public bool Open;
    public string Host;
    public int HostNetId;
    public string Quest;
    public string Title;
    public float Seconds;
    public string Credit;
    public string Clamp;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.Invited);
        w.Put(Open);
        w.Put(Host ?? "");
        w.Put(HostNetId);
        w.Put(Quest ?? "");
        w.Put(Title ?? "");
        w.Put(Seconds);
        w.Put(Credit ?? "");
        w.Put(Clamp ?? "");
    }

    public static GqInvited Read(NetDataReader r) => new()
    {
        Open = r.GetBool(),
        Host = r.GetString(GqMsg.MaxName),
        HostNetId = r.GetInt(),
        Quest = r.GetString(GqMsg.MaxQuest),
        Title = r.GetString(GqMsg.MaxQuest),
        Seconds = r.GetFloat(),
        Credit = r.GetString(GqMsg.MaxText),
        Clamp = r.GetString(GqMsg.MaxText),
    };
}

public readonly record struct GqPerson(int NetId, string Name, bool InScene);

/// <summary>The group's state as one member sees it.</summary>
public struct GqState
{
    public GqRole Role;
    public string Host;
    public int HostNetId;
    public string Quest;
    public string Title;
    public List<GqPerson> Members;

    /// <summary>Whether this player is in the scene.</summary>
    public bool InScene;

    public float HealthCap;
    public float HealthRaw;
    public float DamageScale;
    public float DamageRaw;
    public float DamageHost;
    public string Credit;
    public string Note;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.State);
        w.Put((byte)Role);
        w.Put(Host ?? "");
        w.Put(HostNetId);
        w.Put(Quest ?? "");
        w.Put(Title ?? "");
        w.Put(InScene);
        w.Put(HealthCap);
        w.Put(HealthRaw);
        w.Put(DamageScale);
        w.Put(DamageRaw);
        w.Put(DamageHost);
        w.Put(Credit ?? "");
        w.Put(Note ?? "");
        var list = Members ?? new List<GqPerson>();
        // Members beyond MaxEntries are dropped. The count byte and the loop use the same cap.
        w.Put((byte)Math.Min(list.Count, GqMsg.MaxEntries));
        for (int i = 0; i < list.Count && i < GqMsg.MaxEntries; i++)
        {
            w.Put(list[i].NetId);
            w.Put(list[i].Name ?? "");
            w.Put(list[i].InScene);
        }
    }

    public static GqState Read(NetDataReader r)
    {
        var s = new GqState
        {
            Role = (GqRole)r.GetByte(),
            Host = r.GetString(GqMsg.MaxName),
            HostNetId = r.GetInt(),
            Quest = r.GetString(GqMsg.MaxQuest),
            Title = r.GetString(GqMsg.MaxQuest),
            InScene = r.GetBool(),
            HealthCap = r.GetFloat(),
            HealthRaw = r.GetFloat(),
            DamageScale = r.GetFloat(),
            DamageRaw = r.GetFloat(),
            DamageHost = r.GetFloat(),
            Credit = r.GetString(GqMsg.MaxText),
            Note = r.GetString(GqMsg.MaxText),
        };
        // The cap on read matches the cap on write, so a well-formed message reads all of its
        // members.
        int n = Math.Min((int)r.GetByte(), GqMsg.MaxEntries);
        s.Members = new List<GqPerson>(n);
        for (int i = 0; i < n; i++)
            s.Members.Add(new GqPerson(r.GetInt(), r.GetString(GqMsg.MaxName), r.GetBool()));
        return s;
    }
}

/// <summary>The host's body, with a sequence number.</summary>
public struct GqHostPose
{
    public ushort Seq;
    public RemotePose Pose;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.HostPose);
        w.Put(Seq);
        // The pose follows the sequence number directly, so RemotePose.Read must consume exactly
        // what RemotePose.Write puts.
        Pose.Write(w);
    }

    public static GqHostPose Read(NetDataReader r) => new()
    {
        Seq = r.GetUShort(),
        Pose = RemotePose.Read(r),
    };
}

/// <summary>
/// The host's game speaking for its mobs, one kind of list per message.
/// </summary>
public struct GqHostMobs
{
    public GqMobsKind Kind;
    public List<MobAppeared> Announced;
    public List<MobPose> Poses;
    /// <summary>
    /// Used only when Kind is Gone. For other kinds Read leaves this null.
    /// </summary>
    public List<(int NetId, bool WasNewlyDead)> Gone;
    public Vector3 Feet;
    public float Facing;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.HostMobs);
        w.Put((byte)Kind);
        switch (Kind)
        {
            case GqMobsKind.Fell:
                // This zero fills the count slot that Read always takes after the kind, so Fell
                // keeps the same layout as the list kinds.
                w.Put((byte)0);
                NetVectors.PutVector(w, Feet);
                w.Put(Facing);
                break;
            case GqMobsKind.Announce:
            {
                var list = Announced ?? new List<MobAppeared>();
                // At most MaxMobs (48) per message. The count byte can hold up to 255, so the cap,
                // not the byte, is the limit.
                w.Put((byte)Math.Min(list.Count, GqMsg.MaxMobs));
                for (int i = 0; i < list.Count && i < GqMsg.MaxMobs; i++)
                    list[i].Write(w);
                break;
            }
            case GqMobsKind.Poses:
            {
                var list = Poses ?? new List<MobPose>();
                w.Put((byte)Math.Min(list.Count, GqMsg.MaxMobs));
                for (int i = 0; i < list.Count && i < GqMsg.MaxMobs; i++)
                    list[i].Write(w);
                break;
            }
            case GqMobsKind.Gone:
            {
                var list = Gone ?? new List<(int, bool)>();
                // Each gone entry is written as NetId then WasNewlyDead, the same order Read uses.
                w.Put((byte)Math.Min(list.Count, GqMsg.MaxMobs));
                for (int i = 0; i < list.Count && i < GqMsg.MaxMobs; i++)
                {
                    w.Put(list[i].NetId);
                    w.Put(list[i].WasNewlyDead);
                }
                break;
            }
        }
    }

    public static GqHostMobs Read(NetDataReader r)
    {
        var h = new GqHostMobs { Kind = (GqMobsKind)r.GetByte() };
        // The count byte is read before the switch for every kind. A Fell message carries a count
        // of zero ahead of its feet and facing, so that byte has to be taken before the vector.
        int n = Math.Min((int)r.GetByte(), GqMsg.MaxMobs);
        // A kind that matches no case reads only the count byte and returns with every list null.
        switch (h.Kind)
        {
            case GqMobsKind.Announce:
                h.Announced = new List<MobAppeared>(n);
                for (int i = 0; i < n; i++) { r.GetByte(); h.Announced.Add(MobAppeared.Read(r)); }
                break;
            case GqMobsKind.Poses:
                h.Poses = new List<MobPose>(n);
                for (int i = 0; i < n; i++) h.Poses.Add(MobPose.Read(r));
                break;
            case GqMobsKind.Gone:
                h.Gone = new List<(int, bool)>(n);
                for (int i = 0; i < n; i++) h.Gone.Add((r.GetInt(), r.GetBool()));
                break;
            case GqMobsKind.Fell:
                h.Feet = NetVectors.GetVector(r);
                h.Facing = r.GetFloat();
                break;
        }
        return h;
    }
}

/// <summary>
/// A mob in the host's world striking one member.
/// </summary>
public struct GqHostStrike
{
    public int Mob;
    public int Member;
    public float Amount;
    public Vector3 Knockback;
    public bool Ranged;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.HostStrike);
        w.Put(Mob);
        w.Put(Member);
        w.Put(Amount);
        NetVectors.PutVector(w, Knockback);
        w.Put(Ranged);
    }

    public static GqHostStrike Read(NetDataReader r) => new()
    {
        Mob = r.GetInt(),
        Member = r.GetInt(),
        Amount = r.GetFloat(),
        Knockback = NetVectors.GetVector(r),
        Ranged = r.GetBool(),
    };
}

/// <summary>
/// A blow from a mob to one member, with its amount and knockback.
/// </summary>
public struct GqHostBlow
{
    public int Mob;
    public int Member;
    public float Amount;
    public Vector3 Knockback;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.HostBlow);
        w.Put(Mob);
        w.Put(Member);
        w.Put(Amount);
        NetVectors.PutVector(w, Knockback);
    }

    public static GqHostBlow Read(NetDataReader r) => new()
    {
        Mob = r.GetInt(),
        Member = r.GetInt(),
        Amount = r.GetFloat(),
        Knockback = NetVectors.GetVector(r),
    };
}

/// <summary>A host's own eyes: who its world sees now.</summary>
public struct GqHostRoster
{
    public List<GqPerson> Present;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.HostRoster);
        var list = Present ?? new List<GqPerson>();
        // Only NetId and Name are written. InScene is implied by being on the roster.
        w.Put((byte)Math.Min(list.Count, GqMsg.MaxEntries));
        for (int i = 0; i < list.Count && i < GqMsg.MaxEntries; i++)
        {
            w.Put(list[i].NetId);
            w.Put(list[i].Name ?? "");
        }
    }

    public static GqHostRoster Read(NetDataReader r)
    {
        int n = Math.Min((int)r.GetByte(), GqMsg.MaxEntries);
        var list = new List<GqPerson>(n);
        // InScene is not sent. Every name on the roster is one the host sees, so it is always read
        // as true.
        for (int i = 0; i < n; i++) list.Add(new GqPerson(r.GetInt(), r.GetString(GqMsg.MaxName), true));
        return new GqHostRoster { Present = list };
    }
}

/// <summary>
/// The host's calling-in of its strongholds: the state and the site they stand on.
/// </summary>
public struct GqHostWalls
{
    public GqWallsState State;
    public int SiteX;
    public int SiteZ;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.HostWalls);
        w.Put((byte)State);
        w.Put(SiteX);
        w.Put(SiteZ);
    }

    /// <summary>An unknown state reads as Down, and the site is clamped to <see cref="GqMsg.MaxSite"/>.</summary>
    public static GqHostWalls Read(NetDataReader r)
    {
        byte raw = r.GetByte();
        // Only 0, 1 and 2 are taken as they are. Any other byte becomes Down, so a value outside
        // the known states never reaches the caller as a state.
        var state = raw is 0 or 1 or 2 ? (GqWallsState)raw : GqWallsState.Down;
        return new GqHostWalls
        {
            State = state,
            SiteX = Math.Clamp(r.GetInt(), -GqMsg.MaxSite, GqMsg.MaxSite),
            SiteZ = Math.Clamp(r.GetInt(), -GqMsg.MaxSite, GqMsg.MaxSite),
        };
    }
}

/// <summary>
/// The host's calling-in, announced to its group members.
/// </summary>
public struct GqWalls
{
    public GqWallsState State;
    public int SiteX;
    public int SiteZ;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GqMsg.Walls);
        w.Put((byte)State);
        w.Put(SiteX);
        w.Put(SiteZ);
    }

    /// <summary>Clamped — the same reason as <see cref="GqHostWalls.Read"/>.</summary>
    public static GqWalls Read(NetDataReader r)
    {
        byte raw = r.GetByte();
        // Same state rule as GqHostWalls: any byte other than 0, 1 or 2 reads as Down.
        var state = raw is 0 or 1 or 2 ? (GqWallsState)raw : GqWallsState.Down;
        return new GqWalls
        {
            State = state,
            SiteX = Math.Clamp(r.GetInt(), -GqMsg.MaxSite, GqMsg.MaxSite),
            SiteZ = Math.Clamp(r.GetInt(), -GqMsg.MaxSite, GqMsg.MaxSite),
        };
    }
}
