using System;

namespace Belnozo.Online;

/// <summary>Dungeon site keys: the `dungeon:` prefix followed by
/// `<dungeon-id>@<site-x>,<site-z>`, at most 96 characters long.</summary>
public static class DungeonKeys
{
	public const string Prefix = "dungeon:";
	public const int MaxLength = 96;

	/// <summary>The key for `dungeonId` placed at (`siteX`, `siteZ`) -
	/// `dungeon:<dungeon-id>@<site-x>,<site-z>`.</summary>
	public static string SiteKey(string dungeonId, int siteX, int siteZ) =>
		$"{Prefix}{dungeonId}@{siteX},{siteZ}";

	/// <summary>True iff `key` has the `dungeon:` prefix.</summary>
	public static bool IsDungeonKey(string key) => key.StartsWith(Prefix, StringComparison.Ordinal);

	/// <summary>Splits a `dungeon:<dungeon-id>@<site-x>,<site-z>` key. False
	/// on anything shaped differently, including a bare `dungeon:` with
	/// nothing after it.</summary>
	public static bool TryParse(string key, out string dungeonId, out int x, out int z)
	{
		dungeonId = "";
		x = z = 0;
		// Over-long keys are rejected before any splitting is done.
		if (key.Length > MaxLength || key.Length == 0 || !IsDungeonKey(key)) return false;
		// The last '@' is used, so a dungeon id may itself contain '@'.
		int at = key.LastIndexOf('@');
		// An '@' directly after the prefix would leave an empty id.
		if (at <= Prefix.Length) return false;
		string[] coords = key[(at + 1)..].Split(',');
		// For example, "dungeon:crypt@-3,12" gives the id "crypt", x = -3 and z = 12. Any part
		// other than exactly two integers is refused.
		if (coords.Length != 2 || !int.TryParse(coords[0], out x) || !int.TryParse(coords[1], out z)) return false;
		dungeonId = key[Prefix.Length..at];
		return dungeonId.Length > 0;
	}
}
