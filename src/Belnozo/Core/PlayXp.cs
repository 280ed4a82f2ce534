using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The data-driven play-XP rules: what crafted weapons, armour, furniture, fish
/// and homes earn.
/// </summary>
public sealed record PlayXpRules
{
	/// <summary>
	/// Every experience value is clamped to 0..20,000 by Clamped, and block counts to 0..64, or
	/// 0..1,024 for furniture.
	/// </summary>
	public const int MaxExperience = 20_000;
	public const int MaxBlocks = 64;
	public const int MaxFurnitureBlocks = 1_024;

	/// <summary>
	/// A crafted weapon's base worth.
	/// </summary>
	public int WeaponBase { get; set; } = 15;

	/// <summary>
	/// Per resource rung, wood(0) through skysteel(5).
	/// </summary>
	public int WeaponPerRung { get; set; } = 10;

	/// <summary>
	/// The fewest blade blocks a weapon needs to earn anything.
	/// </summary>
	public int WeaponLeastBlade { get; set; } = 4;

	/// <summary>
	/// Armour earns ArmourBase plus ArmourPerRung per rung; at the defaults iron armour earns 25 +
	/// 5 * 3 = 40.
	/// </summary>
	public int ArmourBase { get; set; } = 25;

	public int ArmourPerRung { get; set; } = 5;

	/// <summary>
	/// Armour needs at least this many cells to earn anything.
	/// </summary>
	public int ArmourLeastBlocks { get; set; } = 8;

	public int FurnitureBase { get; set; } = 5;

	/// <summary>
	/// What each resource rung adds to a piece of furniture.
	/// </summary>
	public int FurniturePerRung { get; set; } = 5;

	/// <summary>
	/// The fewest blocks a piece of furniture needs to earn anything.
	/// </summary>
	public int FurnitureLeastBlocks { get; set; } = 32;

	/// <summary>
	/// Fish rows - common, rare and legendary.
	/// </summary>
	public int FishCommon { get; set; } = 25;

	/// <summary>
	/// Tier 1 fish only; higher tiers use FishLegendary.
	/// </summary>
	public int FishRare { get; set; } = 50;

	public int FishLegendary { get; set; } = 75;

	public int House { get; set; } = 500;

	public int Homestead { get; set; } = 500;

	public static PlayXpRules Default => new();

	/// <summary>
	/// The copy is shallow, which holds every value since all members are ints.
	/// </summary>
	public PlayXpRules Copy() => this with { };

	/// <summary>
	/// Record equality compares every property, so any single changed value makes the rules differ.
	/// </summary>
	public bool SameAs(PlayXpRules other) => Equals(other);

	/// <summary>
	/// Clamped returns a new record and leaves this one unchanged, so a caller must keep the
	/// result.
	/// </summary>
	public PlayXpRules Clamped() => this with
	{
		WeaponBase = Xp(WeaponBase),
		WeaponPerRung = Xp(WeaponPerRung),
		WeaponLeastBlade = Math.Clamp(WeaponLeastBlade, 0, MaxBlocks),
		ArmourBase = Xp(ArmourBase),
		ArmourPerRung = Xp(ArmourPerRung),
		ArmourLeastBlocks = Math.Clamp(ArmourLeastBlocks, 0, MaxBlocks),
		FurnitureBase = Xp(FurnitureBase),
		FurniturePerRung = Xp(FurniturePerRung),
		FurnitureLeastBlocks = Math.Clamp(FurnitureLeastBlocks, 0, MaxFurnitureBlocks),
		FishCommon = Xp(FishCommon),
		FishRare = Xp(FishRare),
		FishLegendary = Xp(FishLegendary),
		House = Xp(House),
		Homestead = Xp(Homestead)
	};

	private static int Xp(int value) => Math.Clamp(value, 0, MaxExperience);
}

/// <summary>
/// The resource ladder and the pure XP math.
/// </summary>
public static class PlayXp
{
	/// <summary>
	/// Wood, leather and cloth stand on rung 0.
	/// </summary>
	public static int RungOf(ForgeMaterial material) => material switch
	{
		ForgeMaterial.Brass or ForgeMaterial.Stone => 1,
		ForgeMaterial.Copper or ForgeMaterial.Aluminum => 2,
		ForgeMaterial.Iron => 3,
		ForgeMaterial.Steel => 4,
		ForgeMaterial.Skysteel => 5,
		_ => 0
	};

	/// <summary>
	/// The highest rung among the materials spent, or 0 when none were.
	/// </summary>
	public static int Rung(IEnumerable<ForgeMaterial> spent) => spent.Select(RungOf).DefaultIfEmpty(0).Max();

	/// <summary>
	/// The labels of the rungs, in rung order.
	/// </summary>
	public static readonly string[] RungNames =
	[
		"WOOD, LEATHER, CLOTH",
		"STONE OR BRASS",
		"COPPER",
		"IRON",
		"STEEL",
		"SKYSTEEL"
	];

	/// <summary>
	/// The highest rung RungOf returns, and the last index of RungNames.
	/// </summary>
	public const int TopRung = 5;

	/// <summary>
	/// The rungs that are claimable, worked out from the material catalogue rather
	/// than hand-written.
	/// </summary>
	public static readonly IReadOnlySet<int> WeaponRungs =
		ForgeMaterials.All.Where(m => m.ForWeapons).Select(m => RungOf(m.Material)).ToHashSet();

	/// <summary>
	/// Like WeaponRungs, these come from the catalogue, so only rungs with a material for armour
	/// are listed.
	/// </summary>
	public static readonly IReadOnlySet<int> ArmourRungs =
		ForgeMaterials.All.Where(m => m.ForArmour).Select(m => RungOf(m.Material)).ToHashSet();

	/// <summary>
	/// Block types whose bench cost has no forge material are dropped by OfType.
	/// </summary>
	public static readonly IReadOnlySet<int> FurnitureRungs = Enum.GetValues<BlockType>()
		.Select(BenchCosts.For).OfType<ForgeMaterial>().Select(RungOf).ToHashSet();

	/// <summary>
	/// The cells of a blueprint that are not part of the handle.
	/// </summary>
	public static int BladeBlocks(ForgeBlueprint print) => print.Cells.Count(c => !ForgeDesign.IsHandleOf(print, c.X, c.Y));

	/// <summary>
	/// A weapon earns its base plus a step per rung once its blade is large enough.
	/// </summary>
	public static int ForWeapon(PlayXpRules rules, ForgeBlueprint? print, IEnumerable<ForgeMaterial> spent)
		=> print is not null && BladeBlocks(print) >= rules.WeaponLeastBlade
			? rules.WeaponBase + rules.WeaponPerRung * Rung(spent) : 0;

	/// <summary>
	/// Armour earns its base plus a step per rung once it has enough cells.
	/// </summary>
	public static int ForArmour(PlayXpRules rules, ArmourBlueprint? print, IEnumerable<ForgeMaterial> spent)
		=> print is not null && print.Cells.Count >= rules.ArmourLeastBlocks
			? rules.ArmourBase + rules.ArmourPerRung * Rung(spent) : 0;

	/// <summary>
	/// Furniture earns nothing below FurnitureLeastBlocks; at the defaults, 40 blocks of copper
	/// earn 5 + 5 * 2 = 15.
	/// </summary>
	public static int ForFurniture(PlayXpRules rules, IEnumerable<ForgeMaterial> spent, int blocks)
		=> blocks >= rules.FurnitureLeastBlocks
			? rules.FurnitureBase + rules.FurniturePerRung * Rung(spent) : 0;

	/// <summary>
	/// Brought items pay nothing, at any price.
	/// </summary>
	public static int ForCraft(PlayXpRules rules, ItemDefinition made, IEnumerable<ForgeMaterial> spent,
		bool brought, int blocks = 0)
		=> brought ? 0 : made.Category switch
		{
			ItemCategory.Weapon => ForWeapon(rules, made.Forge, spent),
			ItemCategory.Armour => ForArmour(rules, made.ArmourForge, spent),
			ItemCategory.Asset => ForFurniture(rules, spent, blocks),
			_ => 0
		};

	/// <summary>
	/// Fish prize-XP by tier: common at tier 0 or below, rare at tier 1, legendary
	/// above.
	/// </summary>
	public static int ForFish(PlayXpRules rules, FishSpecies fish) =>
		fish.Tier switch
		{
			<= 0 => rules.FishCommon,
			1 => rules.FishRare,
			_ => rules.FishLegendary
		};

	/// <summary>Product rows, read from the rules.</summary>
	public static int ForHouse(PlayXpRules rules) => rules.House;

	public static int ForHomestead(PlayXpRules rules) => rules.Homestead;

	/// <summary>
	/// A curve written as a start and a step: xp[n] = baseXp + perRung * n.
	/// </summary>
	public static int OnRung(int baseXp, int perRung, int rung) => baseXp + perRung * rung;
}
