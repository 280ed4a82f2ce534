using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>a friend, whether online, and the friend's level.</summary>
public readonly record struct FriendInfo(string Name, bool Online, int Level);

/// <summary>a player's friend list and each's online state.</summary>
public struct FriendList
{
    public List<FriendInfo> Friends;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)GroupMsg.Friends);
        // the count travels as a ushort, because friend lists can pass a byte's 255.
        w.Put((ushort)Friends.Count);
        foreach (FriendInfo f in Friends)
        {
            w.Put(f.Name ?? "");
            w.Put(f.Online);
            w.Put(f.Level);
        }
    }

    /// <summary>at most eight entries past the friends cap, whatever the count states.</summary>
    public static FriendList Read(NetDataReader r)
    {
        // the cap is FriendsMax + 8, that is 58, which bounds the list whatever the ushort states.
        var n = System.Math.Min((int)r.GetUShort(), GroupRules.FriendsMax + 8);
        List<FriendInfo> friends = new(n);
        for (int i = 0; i < n; i++)
            friends.Add(new FriendInfo(r.GetString(GroupMsg.MaxName), r.GetBool(), r.GetInt()));
        return new FriendList { Friends = friends };
    }
}
