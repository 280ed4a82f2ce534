using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public static class StoryMsg
{
	/// <summary>
	/// Bytes 230 to 239 belong to story messages; 230 to 237 are named.
	/// </summary>
	public const byte First = 230;
	public const byte Last = 239;
	public const Msg SceneEnter = (Msg)First;
	public const Msg SceneLeave = (Msg)(First + 1);
	public const Msg QuestReport = (Msg)(First + 2);
	public const Msg ScenePos = (Msg)(First + 3);
	public const Msg Answer = (Msg)(First + 4);
	public const Msg QuestState = (Msg)(First + 5);
	public const Msg QuestPaid = (Msg)(First + 6);
	public const Msg World = (Msg)(First + 7);
	/// <summary>The longest scene code.</summary>
	public const int MaxScene = 24;
	/// <summary>The longest quest id.</summary>
	public const int MaxQuest = 48;
	public const int MaxObjective = 48;
	/// <summary>The longest line a giver speaks.</summary>
	public const int MaxLine = 120;
	/// <summary>How many quests one message may carry.</summary>
	public const int MaxQuests = 32;
	/// <summary>How many lines one giver's answer carries.</summary>
	public const int MaxLines = 12;

	/// <summary>Whether <paramref name="msg"/> is one of <see cref="Answer"/> through
	/// <see cref="World"/>, the story messages a client receives.</summary>
	public static bool ForClient(Msg msg) => msg is >= Answer and <= World;
}

/// <summary>
/// The player entering a scene, and where the player's feet stand.
/// </summary>
public struct SceneEnter
{
	public ushort Seq;
	public string Scene;
	public Vector3 Feet;

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)StoryMsg.SceneEnter);
		// Seq here is a ushort, unlike the uint used by storage asks.
		w.Put(Seq);
		w.Put(Scene ?? "");
		NetVectors.PutVector(w, Feet);
	}

	public static SceneEnter Read(NetDataReader r) => new()
	{
		Seq = r.GetUShort(), Scene = r.GetString(StoryMsg.MaxScene),
		Feet = NetVectors.GetVector(r)
	};
}
