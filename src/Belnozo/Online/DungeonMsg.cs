using System;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The dungeon-portal family, codes 250-255.</summary>
/// <remarks>
/// Four messages, direction by role:
/// <list type="bullet">
/// <item>client -> server: `Msg.DungeonCommand` (`DungeonCommand`).</item>
/// <item>server -> client: `Msg.DungeonOffer` (`DungeonOffer`).</item>
/// <item>server -> client: `Msg.DungeonState` (`DungeonState`).</item>
/// <item>server -> client: `Msg.DungeonEvent` (`DungeonEvent`).</item>
/// </list>
/// </remarks>
public static class DungeonMsg
{
	public const Msg Command = Msg.DungeonCommand;
	public const Msg Offer = Msg.DungeonOffer;
	public const Msg State = Msg.DungeonState;
	public const Msg Event = Msg.DungeonEvent;
	public const byte First = 250;
	public const byte Last = 255;
	/// <summary>
	/// This caps every string these messages read, so one datagram cannot force a large allocation.
	/// </summary>
	public const int MaxText = 96;	// longest dungeon id, name or text read

	/// <summary>
	/// DungeonCommand is the only message in this family that goes from client to server.
	/// </summary>
	public static bool ForClient(Msg msg) => msg is Msg.DungeonOffer or Msg.DungeonState or Msg.DungeonEvent;
	public static bool ForServer(Msg msg) => msg == Msg.DungeonCommand;
}

/// <summary>Client -> server: one request. Layout: `Kind` u8; `Instance`
/// i32; `X`/`Z` i32.</summary>
public struct DungeonCommand
{
	public DungeonAsk Kind;
	public int Instance;
	public int X;
	public int Z;

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DungeonMsg.Command);
		w.Put((byte)Kind);
		// Instance, X and Z are sent whatever Kind is, so the layout stays fixed.
		w.Put(Instance);
		w.Put(X);
		w.Put(Z);
	}

	public static DungeonCommand Read(NetDataReader r) => new()
	{
		Kind = (DungeonAsk)r.GetByte(), Instance = r.GetInt(), X = r.GetInt(), Z = r.GetInt(),
	};
}

/// <summary>Server -> client: one offer or answer. Layout: `Kind` u8;
/// `Instance` i32; `Dungeon` string; `From` string; `Seconds` f32; `AtDoor`
/// bool; `DoorX`/`DoorZ` i32; `Inside` u8.</summary>
public struct DungeonOffer
{
	public OfferKind Kind;
	public int Instance;
	public string Dungeon;
	public string From;
	public float Seconds;
	public bool AtDoor;
	public int DoorX;
	public int DoorZ;
	public int Inside;

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DungeonMsg.Offer);
		w.Put((byte)Kind);
		w.Put(Instance);
		w.Put(Dungeon ?? "", 0);
		w.Put(From ?? "", 0);
		w.Put(Seconds);
		w.Put(AtDoor);
		w.Put(DoorX);
		w.Put(DoorZ);
		// Inside goes out as one byte: 300 is sent as 255, and a negative value as 0.
		w.Put((byte)Math.Clamp(Inside, 0, byte.MaxValue));
	}

	/// <summary>
	/// The field order must match Write exactly, as listed in the layout above.
	/// </summary>
	public static DungeonOffer Read(NetDataReader r) => new()
	{
		Kind = (OfferKind)r.GetByte(), Instance = r.GetInt(),
		Dungeon = r.GetString(DungeonMsg.MaxText), From = r.GetString(DungeonMsg.MaxText),
		Seconds = r.GetFloat(), AtDoor = r.GetBool(), DoorX = r.GetInt(), DoorZ = r.GetInt(),
		Inside = r.GetByte(),
	};
}

/// <summary>Server -> client: the embark/exit/return handoff. Layout: `Kind`
/// u8; `Instance` i32; `DungeonId`/`Name` string; `SiteX`/`SiteZ`/
/// `GroundY`/`DoorX`/`DoorZ`/`RingX`/`RingZ` i32; `Started` bool; `Members`
/// u8; `Why` string.</summary>
public struct DungeonState
{
	public StateKind Kind;
	public int Instance;
	public string DungeonId;
	public string Name;
	public int SiteX;
	public int SiteZ;
	public int GroundY;
	public int DoorX;
	public int DoorZ;
	public int RingX;
	public int RingZ;
	public bool Started;
	public int Members;
	public string Why;

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DungeonMsg.State);
		w.Put((byte)Kind);
		w.Put(Instance);
		w.Put(DungeonId ?? "", 0);
		w.Put(Name ?? "", 0);
		w.Put(SiteX); w.Put(SiteZ); w.Put(GroundY);
		w.Put(DoorX); w.Put(DoorZ);
		w.Put(RingX); w.Put(RingZ);
		w.Put(Started);
		// Members is clamped to 0-255 in the same way as Inside.
		w.Put((byte)Math.Clamp(Members, 0, byte.MaxValue));
		w.Put(Why ?? "", 0);
	}

	public static DungeonState Read(NetDataReader r) => new()
	{
		Kind = (StateKind)r.GetByte(), Instance = r.GetInt(),
		DungeonId = r.GetString(DungeonMsg.MaxText), Name = r.GetString(DungeonMsg.MaxText),
		SiteX = r.GetInt(), SiteZ = r.GetInt(), GroundY = r.GetInt(),
		DoorX = r.GetInt(), DoorZ = r.GetInt(),
		RingX = r.GetInt(), RingZ = r.GetInt(),
		Started = r.GetBool(), Members = r.GetByte(),
		Why = r.GetString(DungeonMsg.MaxText),
	};
}

/// <summary>Server -> client: a dungeon event. Layout: `Kind` u8; `Text`
/// string; `Value` i32.</summary>
public struct DungeonEvent
{
	public EventKind Kind;
	public string Text;
	public int Value;

	/// <summary>
	/// Text is sent at full length, but the reader keeps at most DungeonMsg.MaxText characters of
	/// it.
	/// </summary>
	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DungeonMsg.Event);
		w.Put((byte)Kind);
		w.Put(Text ?? "", 0);
		w.Put(Value);
	}

	public static DungeonEvent Read(NetDataReader r) => new()
	{
		Kind = (EventKind)r.GetByte(), Text = r.GetString(DungeonMsg.MaxText), Value = r.GetInt(),
	};
}
