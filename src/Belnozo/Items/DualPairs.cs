namespace Belnozo.Items;

using System.Diagnostics.CodeAnalysis;
using Belnozo.Core;
using Belnozo.World;

/// <summary>
/// What an <see cref="ItemDefinition.Pair"/> holds: the two blades, whole.
///
/// A class in the middle of <see cref="ItemDefinition"/> and its halves, so a
/// pair holds whole definitions rather than copies of a field of theirs.
/// </summary>
public sealed class DualPair
{
	/// <summary>
	/// The right half. Never null.
	/// </summary>
	public ItemDefinition Right { get; set; } = new();

	/// <summary>
	/// The left half. Never null.
	/// </summary>
	public ItemDefinition Left { get; set; } = new();

	/// <summary>
	/// Both halves are cloned as well, so a cloned pair never shares a blade with the one it came
	/// from.
	/// </summary>
	public DualPair Clone() => new() { Right = Right.Clone(), Left = Left.Clone() };
}

/// <summary>
/// Two short blades carried as one item.
///
/// They are one item when they are together, and two blades the rest of the time:
/// <see cref="Make"/> joins them and <see cref="Halves"/> gives the same two back.
/// </summary>
public static class DualPairs
{
	/// <summary>
	/// What counts as a dagger, as a fraction of a sword's blade.
	///
	/// What the game runs is CombatTuning.Current, so the server and the client
	/// read the same number.
	/// </summary>
	public static float DaggerBladeFraction => CombatTuning.Current.DaggerBladeFraction;

	/// <summary>
	/// What counts as a hatchet, as a fraction of an axe's length.
	/// </summary>
	public static float HatchetLengthFraction => CombatTuning.Current.HatchetLengthFraction;

	public static float MicroLine(BladeFamily family) => family switch
	{
		BladeFamily.Sword => DaggerBladeFraction,
		BladeFamily.Axe   => HatchetLengthFraction,
		_ => 0f,
	};

	/// <summary>
	/// Twice the micro line: with a dagger fraction of 0.3, blades under 0.6 of a sword count as
	/// near.
	/// </summary>
	public static float NearMicroLine(BladeFamily family) => MicroLine(family) * 2;

	/// <summary>
	/// Which family a blade is short enough to count as a micro blade of, measured
	/// against one fraction for both families.
	/// </summary>
	public static BladeFamily MicroFamily(ItemDefinition item, float fraction) => MicroFamily(item, fraction, fraction);

	/// <summary>One line per family: a dagger is measured by its blade and a hatchet by its length end-to-end.</summary>
	public static BladeFamily MicroFamily(ItemDefinition item, float swordFraction, float axeFraction)
	{
		// A pair is never measured as a blade, which is what keeps a pair from becoming a half of
		// another.
		if (item is null || item.Category != ItemCategory.Weapon || item.Pair is not null)
			return BladeFamily.None;
		var family = FamilyOf(item.Archetype);
		if (family == BladeFamily.None) return BladeFamily.None;
		// A dagger counts as a micro sword without being measured at all.
		if (item.Archetype == Archetype.Dagger) return BladeFamily.Sword;
		// Swords are measured by their blade and axes by their whole length, each against its own
		// fraction.
		var measure = family == BladeFamily.Sword ? Sheaths.BladeFraction(item) : Sheaths.LengthFraction(item);
		return IsUnder(measure, family == BladeFamily.Sword ? swordFraction : axeFraction) ? family : BladeFamily.None;
	}

	/// <summary>
	/// Strictly under, and a measure of zero or less answers nothing rather than "under".
	/// </summary>
	public static bool IsUnder(float measure, float fraction) => measure > 0 && measure < fraction;

	public static BladeFamily FamilyOf(Archetype archetype) => archetype switch
	{
		Archetype.Sword or Archetype.Dagger or Archetype.Greatsword => BladeFamily.Sword,
		Archetype.Axe or Archetype.Hammer => BladeFamily.Axe,
		_ => BladeFamily.None,
	};

	public static BladeFamily MicroFamily(ItemDefinition item) => MicroFamily(item, DaggerBladeFraction, HatchetLengthFraction);

	/// <summary>
	/// The one question every surface asks before joining two items, so none of them
	/// can enable something another refuses. A shield join, or two pairable weapons of
	/// the same family, in either order.
	/// </summary>
	public static bool CanPair(ItemDefinition target, ItemDefinition dragged)
	{
		// An item can't pair with itself, so dragging a blade onto its own slot is refused here
		// before Make would throw.
		if (target is null || dragged is null || ReferenceEquals(target, dragged)) return false;
		// The shield test runs first because a shield join doesn't need two micro blades.
		if (Shields.CanJoin(target, dragged)) return true;
		if (!Pairable(target) || !Pairable(dragged)) return false;
		// Both halves must be micro blades of the same family: a dagger and a hatchet never pair.
		return MicroFamily(target) == MicroFamily(dragged);
	}

	/// <summary>True for a pair that is two blades rather than a blade and a shield.</summary>
	public static bool IsBladePair([NotNullWhen(true)] ItemDefinition? item) => item?.Pair is not null && !Shields.Carries(item);

	/// <summary>
	/// The pair two items join into. A shield join puts its halves in the order
	/// <see cref="Shields.Ordered"/> gives; everything else is made as given.
	/// </summary>
	public static ItemDefinition Join(ItemDefinition target, ItemDefinition dragged)
	{
		if (Shields.CanJoin(target, dragged))
		{
			// A shield join puts its halves in the order Shields.Ordered gives, whichever of the
			// two was dragged.
			var (right, left) = Shields.Ordered(target, dragged);
			return Make(right, left);
		}
		return Make(target, dragged);
	}

	/// <summary>
	/// What may become a half of a pair at all: not already a pair, not a quest item,
	/// not stackable, and a micro blade of some family.
	/// </summary>
	public static bool Pairable([NotNullWhen(true)] ItemDefinition? blade)
		=> blade is not null
		&& blade.Pair is null
		&& !blade.Quest
		&& !blade.Stackable
		&& MicroFamily(blade) != BladeFamily.None;

	/// <summary>The name a micro blade of a family goes by, so the same thing is said everywhere.</summary>
	public static string? MicroName(BladeFamily family, Archetype archetype) => family switch
	{
		BladeFamily.Sword => "DAGGER",
		BladeFamily.Axe => archetype == Archetype.Hammer ? "MALLET" : "HATCHET",
		_ => null,
	};

	/// <summary>
	/// Builds a pair from two different weapons, neither of them already a pair.
	/// </summary>
	public static ItemDefinition Make(ItemDefinition right, ItemDefinition left)
	{
		ArgumentNullException.ThrowIfNull(right);
		ArgumentNullException.ThrowIfNull(left);
		// Checked before anything else so a pair never holds the same definition twice.
		if (ReferenceEquals(right, left)) throw new ArgumentException("a pair is two blades, not one blade twice", nameof(left));
		if (right.Pair is not null || left.Pair is not null) throw new ArgumentException("a pair is never a half of another pair", nameof(left));
		if (right.Category != ItemCategory.Weapon || left.Category != ItemCategory.Weapon)
			throw new ArgumentException("only weapons pair", nameof(left));
		// The halves are held as given, not copied, so Halves returns these same instances.
		var pair = new ItemDefinition { Pair = new DualPair { Right = right, Left = left } };
		Derive(pair);
		return pair;
	}

	/// <summary>
	/// Recomputes everything <see cref="Make"/> prebakes, from the halves.
	/// </summary>
	public static void Derive(ItemDefinition pair)
	{
		if (pair.Pair is not {} d) throw new ArgumentException("not a pair", nameof(pair));
		var (right, left) = (d.Right, d.Left);
		pair.Id          = IdOf(right, left);
		// Two blades of the same name give "Name Pair"; different names give "Right and Left".
		pair.Name        = string.Equals(right.Name, left.Name, StringComparison.Ordinal)
			? right.Name + " Pair"
			: right.Name + " and " + left.Name;
		pair.Category    = ItemCategory.Weapon;
		pair.Slot        = EquipSlot.MainHand;
		// The pair takes the right half's archetype and colours, since the right is the drawn
		// blade.
		pair.Archetype   = right.Archetype;
		// The rarer half sets the rarity, so pairing never lowers it.
		pair.Rarity      = (Rarity)Math.Max((int)right.Rarity, (int)left.Rarity);
		pair.Unique      = right.Unique || left.Unique;
		// A pair is never a quest item nor a stack.
		pair.Quest       = false;
		pair.MaxStack    = 1;
		pair.Count       = 1;
		// A pair is made, never bought, and carries no ammunition of its own.
		pair.Price       = 0;
		pair.StackPrice  = 0;
		pair.Ammo        = AmmoKind.None;
		pair.Vehicle     = "";
		// A pair takes no art of its own: it shows its two blades, one in each hand.
		pair.Asset = "";
		pair.Material    = "";
		pair.Visual      = new ItemVisual
		{
			Primary   = right.Visual.Primary,
			Secondary = right.Visual.Secondary,
			Accent    = right.Visual.Accent,
		};
		pair.Effects     = new();
		pair.Forge       = null;
		pair.ArmourForge = null;
		pair.Food        = null;
		pair.PinnedStats = new();
		// Resolve runs last, after every field it may read has been set from the halves.
		pair.Resolve();
	}

	/// <summary>
	/// Settles a pair's written attributes from its halves.
	///
	/// A blade and a shield take the right half's stats, with the weights added.
	/// Two blades average their damage, crits and stagger, swing at the harmonic
	/// mean of their speeds, reach as far as the shorter and weigh both together.
	/// Flooring the speed keeps a blade of speed zero from dividing by zero.
	/// </summary>
	public static void DeriveStats(ItemDefinition pair)
	{
		if (pair.Pair is not {} d) return;
		var (right, left) = (d.Right, d.Left);
		if (Shields.Carries(pair))
		{
			var gifted = new StatBlock();
			foreach (var kind in PairStats)
				gifted[kind] = kind == StatKind.Weight ? right.Stat(kind) + left.Stat(kind) : right.Stat(kind);
			pair.Stats.Clear();
			foreach (var kind in PairStats) pair.Stats[kind.ToString()] = gifted[kind];
			return;
		}
		// Speeds are floored at 0.2, so a speed of zero can't divide by zero. Speeds 1 and 2 give
		// 2 / (1 + 0.5) ≈ 1.33, lower than their plain mean of 1.5.
		var cap     = MathF.Max(0.2f, right.Stat(StatKind.AttackSpeed));
		var left0   = MathF.Max(0.2f, left.Stat(StatKind.AttackSpeed));
		var derived = new StatBlock
		{
			[StatKind.Damage]         = (right.Stat(StatKind.Damage) + left.Stat(StatKind.Damage)) * 0.5f,
			// Harmonic: the pair swings at the mean of two rates.
			[StatKind.AttackSpeed]    = 2f / (1f / cap + 1f / left0),
			[StatKind.Reach]          = MathF.Min(right.Stat(StatKind.Reach), left.Stat(StatKind.Reach)),
			// A pair is the weight of its blades.
			[StatKind.Weight]         = right.Stat(StatKind.Weight) + left.Stat(StatKind.Weight),
			[StatKind.CritChance]     = (right.Stat(StatKind.CritChance) + left.Stat(StatKind.CritChance)) * 0.5f,
			[StatKind.CritMultiplier] = (right.Stat(StatKind.CritMultiplier) + left.Stat(StatKind.CritMultiplier)) * 0.5f,
			[StatKind.StaggerPower]   = (right.Stat(StatKind.StaggerPower) + left.Stat(StatKind.StaggerPower)) * 0.5f,
		};
		// Stats are cleared first so no stat outside PairStats is left over from before.
		pair.Stats.Clear();
		foreach (var kind in PairStats) pair.Stats[kind.ToString()] = derived[kind];
	}

	private static readonly StatKind[] PairStats =
	{
		StatKind.Damage, StatKind.AttackSpeed, StatKind.Reach, StatKind.Weight,
		StatKind.CritChance, StatKind.CritMultiplier, StatKind.StaggerPower,
	};

	/// <summary>
	/// Brings each half that is a copy of <paramref name="authored"/> up to its
	/// current definition, and returns how many halves followed.
	/// </summary>
	public static int FollowAuthored(ItemDefinition pair, ItemDefinition authored)
	{
		if (pair.Pair is not {} d) return 0;
		int followed = 0;
		foreach (var half in new[] { d.Right, d.Left })
			if (half.IsCopyOf(authored))
			{
				half.FollowAuthored(authored);
				followed++;
			}
		// The pair is resolved again only when a half changed, so its stats follow the updated
		// halves.
		if (followed > 0) pair.Resolve();
		return followed;
	}

	/// <summary>
	/// The reverse of <see cref="Make"/> — which is the whole reason the pair
	/// remembers its halves at all: split puts the same two blades back, not two
	/// re-canonicalized blades that merely happen to look right.
	/// </summary>
	public static (ItemDefinition Right, ItemDefinition Left) Halves(ItemDefinition pair)
	{
		if (pair.Pair is not {} d) throw new ArgumentException("not a pair", nameof(pair));
		return (d.Right, d.Left);
	}

	/// <summary>
	/// The blade a strike is made with: the drawn blade for the right, the left half
	/// of a blade pair for the left, and null where there is no left blade.
	/// </summary>
	public static ItemDefinition Blade(ItemDefinition item, BladeStrikes which) => which switch
	{
		BladeStrikes.Right => Drawn(item),
		BladeStrikes.Left => IsBladePair(item) ? item.Pair!.Left : null!,
		// Both is two swings and has no single Blade
		_ => throw new ArgumentOutOfRangeException(nameof(which), which, "a blade is Right or Left; Both is two of them"),
	};

	/// <summary>
	/// The blade an item is drawn and checked against: its right half where it is a
	/// pair, itself otherwise, and null where the item is null.
	/// </summary>
	[return: NotNullIfNotNull(nameof(item))]
	public static ItemDefinition? Drawn(ItemDefinition? item) => item?.Pair?.Right ?? item;

	/// <summary>
	/// The pair's id: "pair_", the right id and the left id, lowercased, with anything
	/// but letters, digits, '-' and '_' turned into '_'.
	/// </summary>
	private static string IdOf(ItemDefinition right, ItemDefinition left)
		=> new string(($"pair_{right.Id}_{left.Id}").ToLowerInvariant()
			.Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' || c is '-' or '_' ? c : '_').ToArray());
}
