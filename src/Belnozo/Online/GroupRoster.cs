using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>one member's name and level for the client's group roster. HP rides <see cref="GroupPulse"/>.</summary>
public readonly record struct GroupMemberInfo(int NetId, string Name, int Level);

/// <summary>the group's membership, on change.</summary>
public struct GroupRoster
{
    public List<GroupMemberInfo> Members;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GroupMsg.Roster);
        // the count goes out as a single byte.
        w.Put((byte)Members.Count);
        foreach (GroupMemberInfo m in Members)
        {
            w.Put(m.NetId);
            w.Put(m.Name ?? "");
            w.Put(m.Level);
        }
    }

    /// <summary>at most a group's five members, whatever the count states.</summary>
    public static GroupRoster Read(NetDataReader r)
    {
        // a stated count over five still yields at most five members, so a large count never sizes
        // the list.
        int n = System.Math.Min((int)r.GetByte(), GroupRules.MaxMembers);
        List<GroupMemberInfo> members = new(n);
        for (int i = 0; i < n; i++)
            members.Add(new GroupMemberInfo(r.GetInt(), r.GetString(GroupMsg.MaxName), r.GetInt()));
        return new GroupRoster { Members = members };
    }
}
