/*
 * Defines the storage messages exchanged over LiteNetLib: a storage-window request, its result,
 * one container's contents, the chest roster and the storage settings. Each Write puts its message
 * id byte first and its fields after it. The matching Read starts after that byte, so the id must
 * already be consumed, and the field order in Write and Read must stay identical. Readers check
 * strings and counts against the StMsg limits and throw InvalidDataException on excess, while
 * writers cut text, clamp numbers, or throw when a list is too long.
 */
using System.IO;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Core;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// Storage: the chests built in the world, and what is in each one. The roster is every
/// chest, with where it is; a grid is one container's contents; the asks are the storage
/// window's clicks, which the server answers with a result. The dials are the settings the
/// storage runs under, and the server sends them: a width, a depth, the price of a row and
/// how that price grows, a chest's price and size, the longest label, and both lists of styles.
/// </summary>
public static class StMsg
{
	/// <summary>
	/// Storage owns message ids 50 through 59, and Handles accepts that whole range, although only
	/// 50 to 54 are named here.
	/// </summary>
	public const byte First = 50;
	public const byte Last = 59;
	public const Msg Ask = (Msg)First;
	public const Msg Result = (Msg)(First + 1);
	public const Msg Grid = (Msg)(First + 2);
	public const Msg Chests = (Msg)(First + 3);
	public const Msg Dials = (Msg)(First + 4);
	public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

	public const int MaxId = 40;
	public const int MaxLine = 96;
	public const int MaxName = 48;
	public const int MaxStyle = 64;
	public const int MaxThing = 96;
	public const int MaxEntries = 32;
	public const int MaxChests = 64;
	public const int MaxRemoved = 256;
	/// <summary>The most a grid's packed items may take.</summary>
	public const int MaxPacked = 1024 * 1024;
	public const int MaxList = 64;

	/// <summary>
	/// Throws rather than trims when the string exceeds max, so one overlong field rejects the
	/// whole message.
	/// </summary>
	public static string Text(NetDataReader r, int max)
	{
		string text = r.GetString();
		if (text.Length > max)
		{
			throw new InvalidDataException($"A string of {text.Length} characters (at most {max}).");
		}
		return text;
	}

	/// <summary>The messages the server sends a client: results, grids, rosters and dials.</summary>
	public static bool ForClient(Msg msg) => msg is >= Result and <= Dials;

	/// <summary>
	/// The writing-side counterpart of Text: null or empty gives "", and longer text is cut to max
	/// with trailing spaces removed, so it fits the reader's limit.
	/// </summary>
	public static string Cut(string line, int max)
	{
		if (string.IsNullOrEmpty(line))
		{
			return "";
		}
		return line.Length <= max ? line : line[..max].TrimEnd();
	}
}

public struct StAsk
{
	public uint Seq;
	public StAskKind Kind;
	public MerchantRef Who;
	/// <summary>The chest the ask is about; empty names none.</summary>
	public string Chest;
	public short Square;
	public short Slot;
	public string Id;
	/// <summary>How many, for a move.</summary>
	public int Count;
	/// <summary>A name, where the kind takes one.</summary>
	public string Text;

	public StAsk()
	{
		Seq = 0;
		Kind = StAskKind.None;
		Count = 0;
		Who = new MerchantRef();
		Chest = "";
		Square = -1;
		Slot = -1;
		Id = "";
		Text = "";
	}

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)StMsg.Ask);
		w.Put(Seq);
		w.Put((byte)Kind);
		Who.Write(w);
		w.Put(Chest ?? "");
		w.Put(Square);
		w.Put(Slot);
		w.Put(Id ?? "");
		w.Put(Count);
		w.Put(Text ?? "");
	}

	public static StAsk Read(NetDataReader r)
	{
		// Read caps Chest at 40, Id at 96 and Text at 64 characters; Write does not cut these
		// fields, so longer values make Read throw.
		var ask = new StAsk
		{
			Seq = r.GetUInt(),
			Kind = (StAskKind)r.GetByte(),
			Who = MerchantRef.Read(r),
			Chest = StMsg.Text(r, StMsg.MaxId),
			Square = r.GetShort(),
			Slot = r.GetShort(),
			Id = StMsg.Text(r, StMsg.MaxThing),
			Count = r.GetInt(),
			Text = StMsg.Text(r, StMsg.MaxStyle)
		};
		// Kind is checked only after every field has been read, so a rejected ask has still
		// consumed its whole message. Accepted kinds are 1 through 11.
		if ((byte)ask.Kind is < 1 or > 11)
		{
			throw new InvalidDataException($"No such ask: {(byte)ask.Kind}.");
		}
		return ask;
	}
}

public struct StResult
{
	public uint Seq;
	public StAskKind Kind;
	public StOutcome Outcome;
	public string Line;
	public bool Bought;
	public int Rows;

	public StResult()
	{
		Seq = 0;
		Kind = StAskKind.None;
		Outcome = StOutcome.Done;
		Bought = false;
		Rows = 0;
		Line = "";
	}

	public readonly void Write(NetDataWriter w)
	{
		w.Put((byte)StMsg.Result);
		w.Put(Seq);
		w.Put((byte)Kind);
		w.Put((byte)Outcome);
		// Line is cut to MaxLine and Rows clamped to zero or more here, the same limits Read
		// applies.
		w.Put(StMsg.Cut(Line, StMsg.MaxLine));
		w.Put(Bought);
		w.Put(Math.Max(0, Rows));
	}

	public static StResult Read(NetDataReader r) => new()
	{
		Seq = r.GetUInt(),
		Kind = (StAskKind)r.GetByte(),
		Outcome = (StOutcome)r.GetByte(),
		Line = r.GetString(StMsg.MaxLine),
		Bought = r.GetBool(),
		Rows = Math.Max(0, r.GetInt())
	};
}

public sealed class StGrid
{
	public StTarget Target;
	public string Chest = "";
	/// <summary>
	/// A null Item marks a slot that is named in the message but holds nothing.
	/// </summary>
	public List<(int Slot, ItemDefinition Item)> Entries = new();
	public bool Reset;
	public int Rows;
	public int Capacity;

	public void Write(NetDataWriter w)
	{
		// The cap of 32 also keeps the entry count within the single byte written below.
		if (Entries.Count > StMsg.MaxEntries)
		{
			throw new InvalidDataException($"A Grid message names at most {StMsg.MaxEntries} slots.");
		}
		w.Put((byte)StMsg.Grid);
		w.Put((byte)Target);
		w.Put(Chest ?? "");
		w.Put(Reset);
		w.Put(Math.Max(0, Rows));
		w.Put(Math.Max(0, Capacity));
		w.Put((byte)Entries.Count);
		// Each slot is written with a flag saying whether it holds an item. The items themselves
		// follow in one packed JSON blob, in entry order, and the blob is empty when no slot holds
		// one.
		foreach ((var slot, var item) in Entries)
		{
			w.Put(slot);
			w.Put(item is not null);
		}
		List<ItemDefinition> held = Entries.Where(e => e.Item is not null).Select(e => e.Item!).ToList();
		NetVectors.PutBlob(w, held.Count == 0 ? Array.Empty<byte>() : NetProtocol.PackFast(SaveSystem.ItemsToJson(held)));
	}

	public static StGrid Read(NetDataReader r)
	{
		var grid = new StGrid
		{
			Target = (StTarget)r.GetByte(),
			Chest = StMsg.Text(r, StMsg.MaxId),
			Reset = r.GetBool(),
			Rows = Math.Max(0, r.GetInt()),
			Capacity = Math.Max(0, r.GetInt())
		};
		// Chest is the highest container value accepted.
		if ((byte)grid.Target > (byte)StTarget.Chest)
		{
			throw new InvalidDataException($"No such container: {(byte)grid.Target}.");
		}
		int length = r.GetByte();
		if (length > StMsg.MaxEntries)
		{
			throw new InvalidDataException($"A Grid message names at most {StMsg.MaxEntries} slots.");
		}
		var flags = new List<(int, bool)>(length);
		for (int i = 0; i < length; i++)
		{
			flags.Add((r.GetInt(), r.GetBool()));
		}
		byte[] blob = NetVectors.GetBlob(r, StMsg.MaxPacked);
		List<ItemDefinition> items = blob.Length == 0 ? new List<ItemDefinition>()
			: SaveSystem.ItemsFromJson(NetProtocol.Unpack(blob));
		// Items are paired with the flagged slots in order. For example, flags (0,true),
		// (1,false), (2,true) with two items give slot 0 the first item, slot 1 null and slot 2
		// the second; if the counts differ, Read throws.
		if (items.Count != flags.Count(e => e.Item2))
		{
			throw new InvalidDataException("A Grid message's things do not match its slots.");
		}
		int at = 0;
		foreach ((int slot, bool taken) in flags)
		{
			grid.Entries.Add((slot, taken ? items[at++] : null));
		}
		return grid;
	}
}

public sealed class StChestInfo
{
	public string Id = "";
	public string Asset = "";
	public StWhere Where;
	public Vector3 At;
	public string Label = "";
	public string Icon = "";
	public int Used;
	public int Capacity;

	public void Write(NetDataWriter w)
	{
		w.Put(Id ?? "");
		w.Put(Asset ?? "");
		w.Put((byte)Where);
		NetVectors.PutVector(w, At);
		w.Put(Label ?? "");
		w.Put(Icon ?? "");
		w.Put(Used);
		w.Put(Capacity);
	}

	/// <summary>
	/// Used and Capacity are clamped to zero or more. Id, Asset, Label and Icon throw past 40, 64,
	/// 48 and 48 characters.
	/// </summary>
	public static StChestInfo Read(NetDataReader r) => new()
	{
		Id = StMsg.Text(r, StMsg.MaxId),
		Asset = StMsg.Text(r, StMsg.MaxStyle),
		Where = (StWhere)r.GetByte(),
		At = NetVectors.GetVector(r),
		Label = StMsg.Text(r, StMsg.MaxName),
		Icon = StMsg.Text(r, StMsg.MaxName),
		Used = Math.Max(0, r.GetInt()),
		Capacity = Math.Max(0, r.GetInt())
	};
}

public sealed class StChests
{
	public List<StChestInfo> Upserts = new();
	public List<string> Removed = new();
	public bool Reset;

	public void Write(NetDataWriter w)
	{
		if (Upserts.Count > StMsg.MaxChests)
		{
			throw new InvalidDataException($"A roster message names at most {StMsg.MaxChests} chests.");
		}
		if (Removed.Count > StMsg.MaxRemoved)
		{
			throw new InvalidDataException($"A roster message removes at most {StMsg.MaxRemoved} chests.");
		}
		w.Put((byte)StMsg.Chests);
		w.Put(Reset);
		// Upserts are counted in a byte, since their cap is 64. Removals are counted in a ushort,
		// because their cap of 256 would not fit in a byte.
		w.Put((byte)Upserts.Count);
		foreach (StChestInfo chest in Upserts)
		{
			chest.Write(w);
		}
		w.Put((ushort)Removed.Count);
		foreach (string square in Removed)
		{
			w.Put(square ?? "");
		}
	}

	public static StChests Read(NetDataReader r)
	{
		var chests = new StChests { Reset = r.GetBool() };
		int upserts = r.GetByte();
		if (upserts > StMsg.MaxChests)
		{
			throw new InvalidDataException($"A roster message names at most {StMsg.MaxChests} chests.");
		}
		for (int i = 0; i < upserts; i++)
		{
			chests.Upserts.Add(StChestInfo.Read(r));
		}
		int removed = r.GetUShort();
		if (removed > StMsg.MaxRemoved)
		{
			throw new InvalidDataException($"A roster message removes at most {StMsg.MaxRemoved} chests.");
		}
		for (int i = 0; i < removed; i++)
		{
			chests.Removed.Add(StMsg.Text(r, StMsg.MaxId));
		}
		return chests;
	}
}

/// <summary>The dials the storage runs under, as the server sends them.</summary>
public sealed class StDialsTold
{
	public StorageDials Dials = new();

	/// <summary>
	/// Fields go out in the order Read takes them back. Changing either side alone would misread
	/// every field after the change.
	/// </summary>
	public void Write(NetDataWriter w)
	{
		StorageDials d = Dials;
		w.Put((byte)StMsg.Dials);
		w.Put(d.RowWidth);
		w.Put(d.MaxRows);
		w.Put(d.FirstRowPrice);
		w.Put(d.RowGrowth);
		w.Put(d.ChestPrice);
		w.Put(d.ChestSlots);
		w.Put(d.LabelLength);
		PutList(w, d.ChestStyles);
		PutList(w, d.ChestIcons);
	}

	public static StDialsTold Read(NetDataReader r) => new()
	{
		Dials = new StorageDials
		{
			RowWidth = r.GetInt(),
			MaxRows = r.GetInt(),
			FirstRowPrice = r.GetInt(),
			RowGrowth = r.GetDouble(),
			ChestPrice = r.GetInt(),
			ChestSlots = r.GetInt(),
			LabelLength = r.GetInt(),
			ChestStyles = GetList(r),
			ChestIcons = GetList(r)
		}
	};

	/// <summary>
	/// Sends at most MaxList ids and drops the rest without error, so the byte count never exceeds
	/// what GetList accepts.
	/// </summary>
	private static void PutList(NetDataWriter w, List<string> list)
	{
		List<string> kept = list.Take(StMsg.MaxList).ToList();
		w.Put((byte)kept.Count);
		foreach (string id in kept)
		{
			w.Put(id ?? "");
		}
	}

	/// <summary>
	/// Each id is limited to MaxStyle characters, and a count over MaxList throws.
	/// </summary>
	private static List<string> GetList(NetDataReader r)
	{
		int count = r.GetByte();
		if (count > StMsg.MaxList)
		{
			throw new InvalidDataException($"A list of dials holds at most {StMsg.MaxList}.");
		}
		var list = new List<string>(count);
		for (int i = 0; i < count; i++)
		{
			list.Add(StMsg.Text(r, StMsg.MaxStyle));
		}
		return list;
	}
}
