using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>a group command from the client, with the name it acts on.</summary>
public struct GroupCommand
{
    public GroupCommandKind Kind;
    public string Name;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GroupMsg.Command);
        w.Put((byte)Kind);
        // a null name goes out as an empty string.
        w.Put(Name ?? "");
    }

    /// <summary>any kind a byte can name.</summary>
    public static GroupCommand Read(NetDataReader r) => new()
    {
        Kind = (GroupCommandKind)r.GetByte(),
        Name = r.GetString(GroupMsg.MaxName),
    };
}
