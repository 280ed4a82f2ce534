using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// Looks for shop proprietors that were not designed by hand.
/// </summary>
/// <remarks>
/// A look is keyed as <c>npc:{design}~{sex}.{skin}.{hair}.{style}.{hat}.{cloth}</c>,
/// six fields after the mark, so every look of a design shares one prefix.
/// </remarks>
public static class MerchantLooks
{
	public const string BaseDesign = "merchant";
	const char Mark = '~';
	const int BrowRow = 19;

	/// <summary>Proprietor with no hand look: a type that keeps a shop (its <see cref="MerchantKind"/> is not None).</summary>
	public static bool Varies(NpcTypeBlueprint type, MobBlueprint? design)
		=> type.Merchant.Kind is not MerchantKind.None
			&& (design == null || design.HairStyle.Trim().Length == 0 && design.PersonName.Trim().Length == 0);

	public static bool IsMens(string styleId) => styleId.StartsWith("hair_m_", StringComparison.OrdinalIgnoreCase);

	public static IReadOnlyList<string> StylesFor(Gender gender)
		=> [.. Hairstyles.All.Select(s => s.Id).Where(id => IsMens(id) == (gender == Gender.Male))];

	static readonly MobMaterial[] Skins = [MobMaterial.SkinLight, MobMaterial.SkinMid, MobMaterial.SkinDeep];

	static readonly ForgeMaterial[] Cloths =
		[ForgeMaterial.WoolBlue, ForgeMaterial.WoolRust, ForgeMaterial.WoolGreen, ForgeMaterial.VelvetCrimson, ForgeMaterial.LeatherTan];

	/// <summary>
	/// Cloth materials counted when finding the main colour of worn armour.
	/// </summary>
	static readonly HashSet<ForgeMaterial> Soft = [
		ForgeMaterial.WoolBlue, ForgeMaterial.WoolRust, ForgeMaterial.WoolGreen, ForgeMaterial.VelvetCrimson,
		ForgeMaterial.LinenCream, ForgeMaterial.FeltBlack, ForgeMaterial.LeatherTan,
		ForgeMaterial.LeatherDark, ForgeMaterial.Leather, ForgeMaterial.Soot,
	];

	/// <summary>Recoloured items, made once per item and colour pair.</summary>
	static readonly Dictionary<(ItemDefinition Print, ForgeMaterial From, ForgeMaterial To), ItemDefinition> Dyed = [];

	/// <summary>
	/// Deterministic look for a site and shop type: the same inputs give the
	/// same look every run.
	/// </summary>
	public static Look For((int X, int Y) site, string typeId)
	{
		// Casting to uint wraps negative coordinates (-1 becomes 4294967295) before they are
		// multiplied, so negative sites still seed distinct values.
		ulong h = Mix(((uint)site.X * 0x9E3779B97F4A7C15UL)
			^ ((uint)site.Y * 0xC2B2AE3D27D4EB4FUL) ^ Fnv(typeId));

		int Pick(int count)
		{
			// Each call advances the shared state, so the order of picks in this method decides
			// every look. Adding, removing or reordering a pick changes the look of every existing
			// site and type.
			h = Mix(h + 0x9E3779B97F4A7C15UL);
			return (int)(h % (ulong)count);
		}

		// Gender is drawn first, and the style pool below depends on it.
		Gender gender = Pick(2) != 0 ? Gender.Male : Gender.Female;
		MobMaterial skin = Skins[Pick(Skins.Length)];
		MobMaterial hair = Hairstyles.Colours[Pick(Hairstyles.Colours.Length)];
		ForgeMaterial cloth = Cloths[Pick(Cloths.Length)];

		IReadOnlyList<string> pool = StylesFor(gender);
		// A man is bald a third of the time, or always when no style is available.
		bool bald = gender == Gender.Male && (pool.Count == 0 || Pick(3) == 0);
		// A woman with an empty pool gets an empty style but is not marked bald.
		string style = bald || pool.Count == 0 ? "" : pool[Pick(pool.Count)];
		return new(gender, skin, hair, style, bald, cloth);
	}

	static ulong Fnv(string text)
	{
		ulong h = 0xCBF29CE484222325UL;
		// Letters are lowered first, so type ids that differ only in case seed the same look.
		foreach (char c in text) { h ^= char.ToLowerInvariant(c); h *= 0x100000001B3UL; }
		return h;
	}

	static ulong Mix(ulong z)
	{
		z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ z >> 27) * 0x94D049BB133111EBUL;
		return z ^ z >> 31;
	}

	public static string KeyOf(string designId, Look look)
		=> "npc:" + designId + Mark + (look.Gender == Gender.Female ? 'f' : 'm') + "."
			+ look.Skin + "." + look.Hair + "." + look.Style + "." + (look.Hat ? "1" : "0") + "." + look.Cloth;

	public static bool TryParse(string key, out string designId, out Look look)
	{
		designId = ""; look = default;
		int sep = key.IndexOf(Mark);
		// Checking the prefix first makes the slice at 4 below land just after "npc:".
		if (!key.StartsWith("npc:", StringComparison.Ordinal) || sep < 0) return false;
		// Fields are split on '.', so a style id containing a dot makes the key unreadable. The
		// design id must not contain the mark, because the first mark found ends it.
		string[] f = key[(sep + 1)..].Split('.');
		if (f.Length != 6 || !Enum.TryParse(f[1], out MobMaterial skin) || !Enum.TryParse(f[2], out MobMaterial hair)
			|| !Enum.TryParse(f[5], out ForgeMaterial cloth)) return false;
		designId = key[4..sep];
		// Any gender field other than "f" reads as male, and only "1" means a hat. The style is
		// taken as it stands and is not checked.
		look = new(f[0] == "f" ? Gender.Female : Gender.Male, skin, hair, f[3], f[4] == "1", cloth);
		return true;
	}

	/// <summary>Prefix shared by every look key of a design; the mark keeps one design from gathering another's.</summary>
	public static string KeysOver(string designId) => "npc:" + designId + Mark;

	/// <summary>
	/// The template repainted for a look: skin cells take the look's skin,
	/// and for a woman so do hair cells above the brow row.
	/// </summary>
	public static MobBlueprint Restyle(MobBlueprint print, Look look)
	{
		var cells = new List<MobCellData>(print.Cells.Count);
		foreach (var c in print.Cells)
		{
			MobMaterial m = c.Material;
			// The woman's hair test comes first, so hair cells above the brow never reach the skin
			// range test.
			if (look.Gender == Gender.Female && Hairstyles.IsHair(m) && c.Y < BrowRow)
				m = look.Skin;
			else if (m is >= MobMaterial.SkinLight and <= MobMaterial.SkinDeep)
				m = look.Skin;
			cells.Add(new MobCellData { X = c.X, Y = c.Y, S = c.S, Material = m });
		}
		return new MobBlueprint
		{
			Id = print.Id, Name = print.Name, IsNpc = true, Cells = cells,
			Gender = look.Gender, HairStyle = look.Style, HairColour = look.Hair.ToString(),
		};
	}

	/// <summary>Worn armour meets the look: hat off when the look has none, and items carrying the main cloth colour are recoloured to the look's.</summary>
	public static void Dress(Equipment equipment, Look look)
	{
		// The hat comes off before the tally, so its cloth never sways the main colour.
		if (!look.Hat) equipment.Unequip(EquipSlot.Head);
		// The list is copied because Equip changes what is worn while the loop below runs.
		var worn = equipment.Worn.Where(w => w.Item2.ArmourForge != null).ToList();
		Dictionary<ForgeMaterial, int> tally = [];
		foreach ((var _, ItemDefinition item) in worn.Where(w => w.Slot != EquipSlot.Head))
			foreach (var c in item.ArmourForge!.Cells)
				if (Soft.Contains(c.Material)) tally[c.Material] = tally.GetValueOrDefault(c.Material) + 1;
		if (tally.Count == 0) return;
		ForgeMaterial main = tally.MaxBy(c => c.Value).Key;
		// Armour already in the look's colour is left as it is.
		if (main == look.Cloth) return;
		foreach ((EquipSlot slot, ItemDefinition item) in worn)
			if (item.ArmourForge!.Cells.Any(c => c.Material == main))
				equipment.Equip(Recoloured(item, main, look.Cloth));
	}

	public static ItemDefinition Recoloured(ItemDefinition item, ForgeMaterial from, ForgeMaterial to)
	{
		// The cache is static and shared, so reads and writes are taken under one lock.
		lock (Dyed) return Dyed.TryGetValue((item, from, to), out var hit) ? hit
			: Dyed[(item, from, to)] = Make(item, from, to);

		static ItemDefinition Make(ItemDefinition item, ForgeMaterial from, ForgeMaterial to)
		{
			var recoloured = item.Clone();
			// A JSON round trip gives cells separate from the cached item's, so dyeing the copy
			// never repaints the original.
			var forge = System.Text.Json.JsonSerializer.Deserialize<ArmourBlueprint>(
				System.Text.Json.JsonSerializer.Serialize(item.ArmourForge)); // a copy
			foreach (var cell in forge!.Cells) if (cell.Material == from) cell.Material = to;
			recoloured.ArmourForge = forge;
			return recoloured;
		}
	}

	public readonly record struct Look(Gender Gender, MobMaterial Skin, MobMaterial Hair, string Style, bool Hat, ForgeMaterial Cloth);
}
