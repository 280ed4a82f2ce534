using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The player-to-player house design invitation, codes 20-29.</summary>
/// <remarks>
/// Invitations travel separately from the site so players who never touch a
/// design board pay nothing for them.
/// </remarks>
public static class DesignMsg
{
	public const Msg Ask = (Msg)20;
	public const Msg State = (Msg)21;
	public const Msg View = (Msg)22;
	public const byte First = 20;
	public const byte Last = 29;
	public const int MaxText = 32;	// longest name read
	public const int MaxNames = 16;	// most names one list may carry

	/// <summary>
	/// The whole range 20-29 is claimed, including codes that have no message yet.
	/// </summary>
	public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;
	public static bool ForClient(Msg msg) => msg is State or View;

	/// <summary>How long an unanswered invitation stands.</summary>
	public static double InviteSeconds { get; set; } = 8.0;
	public static double CooldownSeconds { get; set; } = 30.0;
}

public struct DesignAsk
{
	public DesignAskKind Kind;
	public string Name;   // the player asked about

	public DesignAsk()
	{
		Kind = default; Name = "";
	}

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DesignMsg.Ask);
		w.Put((byte)Kind);
		// Read accepts at most DesignMsg.MaxText characters for the name.
		w.Put(Name ?? "", 0);
	}

	public static DesignAsk Read(NetDataReader r) =>
		new() { Kind = (DesignAskKind)r.GetByte(), Name = r.GetString(DesignMsg.MaxText) };
}

/// <summary>Sent on change only (`DesignMsg.State`): three short name lists
/// and a few scalars.</summary>
public struct DesignState
{
	public List<string> Prompts;
	public List<string> Sent;
	public bool HasInvitation;
	public string From;		// the inviter's Name
	public float Seconds;
	public bool Viewing;
	public string Host;
	public int HouseX;
	public int HouseZ;	// whose house `Viewing` is about
	public List<string> Guests;

	public DesignState()
	{
		HasInvitation = false; Seconds = 0; Viewing = false; HouseX = 0; HouseZ = 0;
		Prompts = new(); Sent = new(); From = ""; Host = ""; Guests = new();
	}

	private static void WriteNames(NetDataWriter w, List<string> names)
	{
		names ??= new List<string>();
		// Names past MaxNames are dropped, so the count always fits in one byte.
		int count = Math.Min(names.Count, DesignMsg.MaxNames);
		w.Put((byte)count);
		for (int i = 0; i < count; i++) w.Put(names[i] ?? "", 0);
	}

	private static List<string> ReadNames(NetDataReader r)
	{
		// The reader caps the count too, so a hostile count cannot make it allocate more than
		// MaxNames entries.
		int count = Math.Min((int)r.GetByte(), DesignMsg.MaxNames);
		var names = new List<string>(count);
		for (int i = 0; i < count; i++) names.Add(r.GetString(DesignMsg.MaxText));
		return names;
	}

	/// <summary>
	/// The field order here must match Read exactly. There are no field tags on the wire.
	/// </summary>
	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DesignMsg.State);
		WriteNames(w, Prompts);
		WriteNames(w, Sent);
		w.Put(HasInvitation); w.Put(From ?? "", 0); w.Put(Seconds); w.Put(Viewing);
		w.Put(Host ?? "", 0); w.Put(HouseX); w.Put(HouseZ);
		WriteNames(w, Guests);
	}

	public static DesignState Read(NetDataReader r) => new()
	{
		Prompts = ReadNames(r), Sent = ReadNames(r),
		HasInvitation = r.GetBool(), From = r.GetString(DesignMsg.MaxText),
		Seconds = r.GetFloat(), Viewing = r.GetBool(), Host = r.GetString(DesignMsg.MaxText),
		HouseX = r.GetInt(), HouseZ = r.GetInt(),
		Guests = ReadNames(r),
	};

	/// <summary>
	/// Seconds is not compared, so a ticking countdown on its own does not count as a change. All
	/// three lists must be non-null.
	/// </summary>
	public static bool Same(in DesignState a, in DesignState b) =>
		a.Prompts.SequenceEqual(b.Prompts) && a.Sent.SequenceEqual(b.Sent)
		&& a.HasInvitation == b.HasInvitation && a.From == b.From && a.Viewing == b.Viewing
		&& a.Host == b.Host && a.HouseX == b.HouseX && a.HouseZ == b.HouseZ
		&& a.Guests.SequenceEqual(b.Guests);
}

/// <summary>Sent on change only (`DesignMsg.View`): the house being viewed
/// and its furniture.</summary>
public struct DesignView
{
	public bool Show;	// false: clear the view
	public int X;
	public int Z;
	public string Host;
	public List<FurnitureLine> Furniture;

	public DesignView()
	{
		Show = false; X = 0; Z = 0; Host = ""; Furniture = new();
	}

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)DesignMsg.View);
		w.Put(Show);
		w.Put(X); w.Put(Z);
		w.Put(Host ?? "", 0);
		FurnitureLine.WriteList(w, Furniture);
	}

	public static DesignView Read(NetDataReader r) => new()
	{
		Show = r.GetBool(), X = r.GetInt(), Z = r.GetInt(),
		Host = r.GetString(DesignMsg.MaxText),
		Furniture = FurnitureLine.ReadList(r),
	};
}
