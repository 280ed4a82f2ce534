using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// What a player has done at one PoI.
/// </summary>
public sealed class SavedPoi
{
	/// <summary>
	/// Tile the PoI's entrance stands on.
	/// </summary>
	public int X { get; set; }

	/// <summary>
	/// Second coordinate of <see cref="X"/>.
	/// </summary>
	public int Z { get; set; }

	/// <summary>
	/// Whether the site is held.
	/// </summary>
	public bool Held { get; set; }

	/// <summary>
	/// True once <see cref="Standing"/> is the state that settled.
	/// </summary>
	public bool Settled { get; set; }

	/// <summary>
	/// How long the scene has been held, in seconds.
	/// </summary>
	public float HeldSeconds { get; set; }

	/// <summary>
	/// How many times the scene has been rolled.
	/// </summary>
	public int Rolls { get; set; }

	/// <summary>
	/// Whether the trader stands at the site.
	/// </summary>
	public bool Trader { get; set; }

	/// <summary>
	/// Whether the camp around the trader is under siege.
	/// </summary>
	public bool Besieged { get; set; }

	/// <summary>
	/// What remained of the camp's attackers after a player struck this siege, as
	/// counts. Null while this siege has not been struck.
	/// </summary>
	public List<int>? SiegeLeft { get; set; }

	/// <summary>
	/// What the scene had become the last time someone was in it.
	/// </summary>
	public SavedStanding? Standing { get; set; }

	/// <summary>
	/// The PoI's id.
	/// </summary>
	public string Poi { get; set; } = "";

	/// <summary>
	/// Which chests they have opened, by index.
	/// </summary>
	public List<int> OpenedChests { get; set; } = new();

	/// <summary>
	/// Which packs are cleared.
	/// </summary>
	public List<int> ClearedPacks { get; set; } = new();

	/// <summary>
	/// Which bosses they have killed.
	/// </summary>
	public List<int> KilledBosses { get; set; } = new();

	/// <summary>
	/// The people at this PoI.
	/// </summary>
	public List<int> People { get; set; } = new();

	/// <summary>
	/// What the dead at this PoI had on them, per body, in slot order.
	/// </summary>
	public Dictionary<int, List<string>> Gear { get; set; } = new();

	/// <summary>
	/// Who felled each body in <see cref="Gear"/>, by account.
	/// </summary>
	public Dictionary<int, Dictionary<int, long>> GearGivers { get; set; } = new();
}

/// <summary>
/// One stander's saved place and health.
/// </summary>
public sealed class SavedStander
{
	/// <summary>
	/// Position in the roll.
	/// </summary>
	public int Index { get; set; }

	/// <summary>
	/// Last position, metres.
	/// </summary>
	public float X { get; set; }

	/// <summary>
	/// Second coordinate of <see cref="X"/>.
	/// </summary>
	public float Y { get; set; }

	/// <summary>
	/// Third coordinate of <see cref="X"/>.
	/// </summary>
	public float Z { get; set; }

	/// <summary>
	/// Radians.
	/// </summary>
	public float Facing { get; set; }

	/// <summary>
	/// 0 slain, 1 whole: a fraction of the max.
	/// </summary>
	public float Health { get; set; } = 1f;

	/// <summary>
	/// Copy the standing record.
	/// </summary>
	public SavedStander Clone() => new()
	{
		Index = Index, X = X, Y = Y, Z = Z, Facing = Facing, Health = Health,
	};
}

/// <summary>
/// The saved state of a PoI, applied on top of the re-roll so a visit looks the way it was
/// left.
/// </summary>
public sealed class SavedStanding
{
	/// <summary>
	/// Packs as they were left.
	/// </summary>
	public List<SavedStander> Packs { get; set; } = new();

	/// <summary>
	/// Bosses same.
	/// </summary>
	public List<SavedStander> Bosses { get; set; } = new();

	/// <summary>
	/// Roll indices that are still owed a drop.
	/// </summary>
	public List<int> Owed { get; set; } = new();

	/// <summary>
	/// Indices downed.
	/// </summary>
	public List<int> Downed { get; set; } = new();

	/// <summary>
	/// Indices a player has struck.
	/// </summary>
	public List<int> Hostile { get; set; } = new();

	/// <summary>
	/// Body slots felled.
	/// </summary>
	public List<int> Felled { get; set; } = new();

	/// <summary>
	/// Deep copy of the standing.
	/// </summary>
	public SavedStanding Clone() => new()
	{
		Packs = Packs.Select(s => s.Clone()).ToList(),
		Bosses = Bosses.Select(s => s.Clone()).ToList(),
		Owed = Owed.ToList(),
		Downed = Downed.ToList(),
		Hostile = Hostile.ToList(),
		Felled = Felled.ToList(),
	};
}

/// <summary>
/// The mechanism of chests on PoIs: keys, seeding, opening.
/// </summary>
public static class PoiChests
{
	/// <summary>
	/// Prefix of a PoI entrance site key, read back by <see cref="TryParseSiteKey"/>.
	/// </summary>
	public const string SitePrefix = "poi:";

	/// <summary>
	/// The longest key <see cref="TryParseSiteKey"/> accepts.
	/// </summary>
	public const int MaxKeyLength = 96;

	/// <summary>
	/// The site key for a PoI.
	/// </summary>
	public static string SiteKey(PoiFeature feature)
		=> $"{SitePrefix}{feature.Blueprint.Id}@{feature.SiteX},{feature.SiteZ}";

	/// <summary>
	/// The chest-individual key for one chest.
	/// </summary>
	public static string ChestKey(string siteKey, int index) => $"{siteKey}#{index}";

	/// <summary>
	/// Splits a site key into the PoI id and the site coordinates.
	/// </summary>
	public static bool TryParseSiteKey(string key, out string poiId, out int x, out int z)
	{
		poiId = "";
		x = z = 0;
		// Length is checked before anything else, so oversized input is rejected with no parsing.
		if (key.Length > MaxKeyLength || key.Length == 0 || !key.StartsWith(SitePrefix, StringComparison.Ordinal))
			return false;
		// The last '@' splits the key, so the id may itself contain '@'; it must be at least one
		// character past the prefix.
		var at = key.LastIndexOf('@');
		if (at <= SitePrefix.Length) return false;
		var parts = key[(at + 1)..].Split(',');
		if (parts.Length != 2
			|| !int.TryParse(parts[0], out x) || !int.TryParse(parts[1], out z))
			return false;
		// The id is everything between the prefix and the last '@'.
		poiId = key[SitePrefix.Length..at];
		return poiId.Length > 0;
	}

	/// <summary>
	/// Splits a chest key into its site key and index.
	/// </summary>
	public static bool TryParseChestKey(string key, out string siteKey, out int index)
	{
		siteKey = "";
		index = -1;
		var hash = key.LastIndexOf('#');
		// The last '#' splits the key, so a '#' in the site part is kept; a negative or missing
		// index fails.
		if (hash <= 0 || !int.TryParse(key.AsSpan(hash + 1), out index) || index < 0)
			return false;
		siteKey = key[..hash];
		// A chest key is valid only if its site part parses too.
		return TryParseSiteKey(siteKey, out _, out _, out _);
	}

	/// <summary>
	/// The number a site re-rolls to: world, epoch, account, key.
	/// </summary>
	/// <remarks>
	/// FNV-1a, not string.GetHashCode, which .NET seeds per process.
	/// </remarks>
	public static int Seed(int worldSeed, int epoch, long account, string chestKey)
	{
		// Every input goes into the text, so a new epoch or account gives a different roll for the
		// same chest.
		var text = $"{worldSeed}|{epoch}|{account}|{chestKey}";
		var hash = 14695981039346656037UL;
		foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
		{
			hash ^= b;
			hash *= 1099511628211UL;
		}
		// The 64-bit hash is folded to 32 bits by XORing its halves so high bits still count.
		return (int)(hash ^ (hash >> 32));
	}

	/// <summary>
	/// Rolls the gear out of the chest at <paramref name="index"/> of the PoI.
	/// </summary>
	/// <remarks>
	/// The tier is the PoI's own.
	/// </remarks>
	public static List<ItemDefinition> Roll(PoiFeature feature, int index, ItemDatabase items, int seed)
		=> LootTable.Roll(feature.Blueprint.Chests[index].Loot, items,
			feature.Tier, new Random(seed));

	/// <summary>
	/// Whether a chest's whole roll lands in a bag as it stands: room in slots, or
	/// stack space in a stack of the same item.
	/// </summary>
	/// <remarks>
	/// Works on a copy of the slots without disturbing the bag.
	/// </remarks>
	public static bool Fits(Inventory bag, IReadOnlyList<ItemDefinition> loot)
	{
		// The bag is assumed to have 30 slots; only those are copied.
		const int n = 30;
		var item = new string[n];
		var count = new int[n];
		var max = new int[n];
		var stackable = new bool[n];
		for (var i = 0; i < n; i++)
		{
			var stack = bag.At(i);
			if (stack == null) continue;
			item[i] = stack.Id;
			count[i] = stack.Count;
			max[i] = stack.MaxStack;
			stackable[i] = stack.Stackable;
		}
		foreach (var def in loot)
		{
			if (Coins.Is(def.Id)) continue; // coinage is wallet, and fits by definition
			// Non-stackables take one slot each whatever their count; a stackable count under 1 is
			// treated as 1.
			var left = def.Stackable ? Math.Max(1, def.Count) : 1;
			if (def.Stackable)
			{
				for (var i = 0; i < n && left > 0; i++)
				{
					// First tops up matching stacks with room left, in slot order.
					if (item[i] != null && stackable[i] && item[i] == def.Id && count[i] < max[i])
					{
						var add = Math.Min(left, max[i] - count[i]);
						count[i] += add;
						left -= add;
					}
				}
				if (left <= 0) continue;
			}
			// The remainder opens the first free slot whole, whatever the item's max stack.
			var empty = Array.FindIndex(item, (string? r) => r == null);
			if (empty < 0) return false;
			item[empty] = def.Id;
			count[empty] = left;
			max[empty] = def.MaxStack;
			stackable[empty] = def.Stackable;
		}
		return true;
	}

	/// <summary>
	/// Puts the rolled loot in the player's hand.
	/// </summary>
	/// <remarks>
	/// Returns how many items were dropped for want of room.
	/// </remarks>
	public static int Give(Player player, IReadOnlyList<ItemDefinition> loot)
	{
		var dropped = 0;
		foreach (var def in loot)
			dropped += player.GiveOrDrop(def).Dropped;
		return dropped;
	}

	/// <summary>
	/// Formats the loot as "+ NAME" lines for the HUD.
	/// </summary>
	public static List<string> Lines(IReadOnlyList<ItemDefinition> loot)
	{
		var order = new List<string>();
		var total = new Dictionary<string, int>();
		var coins = 0;
		foreach (var def in loot)
		{
			// Coins are counted as their total, not as "+ GOLD COIN".
			var add = def.Stackable || Coins.Is(def.Id) ? Math.Max(1, def.Count) : 1;
			if (Coins.Is(def.Id))
			{
				coins += add;
				continue;
			}
			var name = def.Name.ToUpperInvariant();
			// Lines keep first-seen order, and items whose names match ignoring case merge into
			// one total.
			if (!total.TryAdd(name, add)) total[name] += add;
			else order.Add(name);
		}
		var lines = order.Select(name =>
			total[name] == 1 ? "+ " + name : $"+ {total[name]} {name}").ToList();
		if (coins > 0) lines.Add($"+ {coins} COINS");
		return lines;
	}
}
