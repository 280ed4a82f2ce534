/*
 * Carries each group member's vitals on the wire. Write puts the pulse tag and a count byte, then
 * for each member its id, level, health, max health, a flags byte and a position through
 * NetVectors. Read parses the same sequence from the count byte onward.
 */
using System.Collections.Generic;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>one member's vitals and position for the pulse.</summary>
public readonly record struct GroupVital(int NetId, int Level, float Health, float MaxHealth, GroupFlags Flags,
    Vector3 Position);

/// <summary>a pulse's roster: each member's id, level, health, flags and position. At most five are read.</summary>
public struct GroupPulse
{
    public List<GroupVital> Members;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GroupMsg.Pulse);
        w.Put((byte)Members.Count);
        foreach (GroupVital m in Members)
        {
            // entries have no separators, so this field order must match Read's exactly.
            w.Put(m.NetId);
            w.Put(m.Level);
            w.Put(m.Health);
            w.Put(m.MaxHealth);
            w.Put((byte)m.Flags);
            NetVectors.PutVector(w, m.Position);
        }
    }

    public static GroupPulse Read(NetDataReader r)
    {
        // the count is held to five: a count of 7 yields five members, and the last two entries
        // stay unread in r.
        int n = System.Math.Min((int)r.GetByte(), GroupRules.MaxMembers);
        List<GroupVital> members = new(n);
        for (int i = 0; i < n; i++)
        {
            int netId = r.GetInt();
            int level = r.GetInt();
            float health = r.GetFloat();
            float maxHealth = r.GetFloat();
            GroupFlags flags = (GroupFlags)r.GetByte();
            Vector3 position = NetVectors.GetVector(r);
            members.Add(new GroupVital(netId, level, health, maxHealth, flags, position));
        }
        return new GroupPulse { Members = members };
    }
}
