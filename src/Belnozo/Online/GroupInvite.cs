using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>the invite HUD's state: whether an invite is open, who sent it, and the seconds left.</summary>
public struct GroupInvite
{
    public bool Open;
    public string From;
    public int FromNetId;
    public float Seconds;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GroupMsg.Invite);
        w.Put(Open);
        // a null sender goes out as an empty string; Read cuts it to MaxName.
        w.Put(From ?? "");
        w.Put(FromNetId);
        w.Put(Seconds);
    }

    /// <summary>
    /// the fields come in the writer's order: open, from, id, seconds.
    /// </summary>
    public static GroupInvite Read(NetDataReader r) => new()
    {
        Open = r.GetBool(),
        From = r.GetString(GroupMsg.MaxName),
        FromNetId = r.GetInt(),
        Seconds = r.GetFloat(),
    };
}
