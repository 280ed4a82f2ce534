using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// What a slot says about the item in it — Minecraft's hover card, cut down
/// to one stretch of coloured lines: name, kind, rarity, and then whatever
/// the item is *for*.
/// </summary>
public static class ItemCard
{
	public static readonly Vector4 Fill = new(0.05f, 0.06f, 0.08f, 1f);
	private static readonly Vector4 StatColour = new(0.78f, 0.82f, 0.88f, 1f);
	private static readonly Vector4 SpecialColour = new(0.95f, 0.78f, 0.36f, 1f);
	private static readonly Vector4 MadeOfColour = new(0.62f, 0.78f, 0.68f, 1f);

	/// <summary>The lines a card has, kind first. Two halves read as a pair, not two items.</summary>
	public static List<(string Text, Vector4 Colour)> Lines(ItemDefinition item)
	{
		// A paired item takes its own layout and returns early, so none of the single-item lines
		// below ever appear on a pair's card.
		if (item.Pair is { } pair) return PairLines(item, pair);

		var lines = new List<(string, Vector4)> { (KindOf(item), new Vector4(0.62f, 0.67f, 0.76f, 1f)) };
		// Only items that are a fish species get a rarity line here; every other item shows its
		// rarity only through the name and outline tint.
		if (FishBook.SpeciesOf(item) is not null)
		{
			lines.Add((RarityLabel(item.Rarity), Tint(item.Rarity)));
		}
		// What the item is *for* — turned into the words a player is promised.
		foreach (ItemFact fact in ItemFacts.Stats(item))
		{
			lines.Add(($"{fact.Label} {fact.Value}", StatColour));
		}

		if (Mining.IsPickaxe(item))
		{
			Dictionary<ForgeMaterial, int> head = Mining.HeadOf(item);
			// SpeedOf is a fraction, so 1.25 reads as "MINING SPEED 125%"; the format rounds to a
			// whole percent.
			lines.Add(($"MINING SPEED {Mining.SpeedOf(head) * 100f:0}%", StatColour));
			lines.Add(("EXTRA YIELD " + string.Join("  ",
				Mining.Rocks.Select(rock => $"{ResourceSpots.Display(rock)} +{Mining.BonusBlocks(Mining.YieldPoints(head, rock))}")),
				StatColour));
			lines.Add(("* PRESS E ON A ROCK TO MINE IT", SpecialColour));
		}
		if (Relics.IsItem(item))
		{
			lines.Add(("* OFFER IT AT AN ALTAR: ONE ABILITY UP ONE TIER", SpecialColour));
		}
		foreach (string special in ItemFacts.Special(item))
		{
			lines.Add(($"* {special}", SpecialColour));
		}
		if (Farm.OfSeed(item) is { } seed)
		{
			// The cast truncates, so a 150-second seed reads "GROWS IN 2 MIN" and anything under a
			// minute reads "0 MIN".
			lines.Add(($"GROWS IN {(int)(seed.GrowSeconds / 60f)} MIN", StatColour));
			lines.Add(("* PRESS E ON A FARM PLOT TO SOW IT", SpecialColour));
		}
		else if (Farm.OfCrop(item) is { } crop)
		{
			lines.Add(($"{Farm.BuffEffect(crop.Kind)} FOR {5} MIN", new Vector4(0.62f, 0.85f, 0.55f, 1f)));
			lines.Add(("* EATING REPLACES ANY OTHER BUFF", SpecialColour));
			lines.Add(("* SET IT IN THE SNACK SLOT TO KEEP IT GOING", SpecialColour));
		}
		if (FarmingSkill.CardLine(item) is { } plantLine) lines.Add(("* " + plantLine, SpecialColour));
		if (SmithingSkill.CardLine(item) is { } forgedLine) lines.Add(("* " + forgedLine, SpecialColour));
		if (FishingSkill.CardLine(item) is { } fishedLine) lines.Add(("* " + fishedLine, SpecialColour));
		// A deed says what it buys — on its card, in the ledger and on the altar.
		if (LandDeeds.Is(item))
		{
			// Deed lines are worked out from the current homestead book, so the same deed can read
			// differently as that book changes.
			foreach (string worth in LandDeeds.CardLines(HomesteadBook.Current)) lines.Add(($"* {worth}", SpecialColour));
		}
		if (Materials(item) is { Count: > 0 } made)
		{
			lines.Add((string.Join("  ", made.Select(m => $"{ForgeMaterials.Get(m.Material).Display.ToUpperInvariant()} {m.Count}")), MadeOfColour));
		}
		// A single item shows no count line; the count only appears from two upward.
		if (item.Count > 1) lines.Add(($"x{item.Count}", StatColour));
		// The pair hint comes last, dimmed, after everything the item itself does.
		if (PairHint(item) is { } hint) lines.Add((hint, Widgets.Dim));
		return lines;
	}

	/// <summary>
	/// What dragging this item onto another of its kind does, for the card that is not a
	/// pair. Null for an item that pairs with nothing.
	/// </summary>
	public static string? PairHint(ItemDefinition item)
	{
		if (DualPairs.Pairable(item)) return $"DRAG ONTO ANOTHER {KindOf(item)} TO DUAL WIELD";
		if (Shields.Joinable(item)) return "HOLD TO BLOCK - OR DRAG ONTO A ONE-HANDED SWORD OR AXE";
		return null;
	}

	/// <summary>Both halves of a pair, said once for the pair and once for each hand.</summary>
	private static List<(string Text, Vector4 Colour)> PairLines(ItemDefinition pair, DualPair halves)
	{
		var lines = new List<(string, Vector4)> { (KindOf(pair), new Vector4(0.62f, 0.67f, 0.76f, 1f)) };
		void Hand(string hand, ItemDefinition blade)
		{
			lines.Add(($"{hand}  {blade.Name.ToUpperInvariant()}", Tint(blade.Rarity)));
			foreach (ItemFact fact in ItemFacts.Stats(blade))
			{
				lines.Add(($"  {fact.Label} {fact.Value}", StatColour));
			}
			foreach (string special in ItemFacts.Special(blade))
			{
				lines.Add(($"  * {special}", SpecialColour));
			}
			if (Materials(blade) is { Count: > 0 } made)
			{
				lines.Add(("  " + string.Join("  ", made.Select(m => $"{ForgeMaterials.Get(m.Material).Display.ToUpperInvariant()} {m.Count}")), MadeOfColour));
			}
		}
		// A shield does not swing, so the pair has no swing to say.
		if (!Shields.Carries(pair) && ItemFacts.Speed(pair) is { } speed)
		{
			lines.Add(($"BOTH SWING AT SPEED {speed.Value}", StatColour));
		}

		Hand("RIGHT", halves.Right);
		// When the pair carries a shield, the left half is always labelled SHIELD rather than
		// LEFT.
		Hand(Shields.Carries(pair) ? "SHIELD" : "LEFT", halves.Left);
		lines.Add(("RIGHT-CLICK TO SEPARATE", Widgets.Dim));
		return lines;
	}

	/// <summary>The materials an item is forged from, counted — what it is made of.</summary>
	public static List<(ForgeMaterial Material, int Count)> Materials(ItemDefinition item)
	{
		// A weapon forge with cells wins over an armour forge; an item with neither, or with empty
		// cells, yields an empty list rather than null.
		IEnumerable<ForgeMaterial>? used =
			item.Forge is { Cells.Count: > 0 } forge ? forge.Cells.Select(c => c.Material)
			: item.ArmourForge is { Cells.Count: > 0 } shell ? shell.Cells.Select(c => c.Material)
			: null;
		if (used is null) return new();
		// Most-used material comes first, so "IRON 5  OAK 2" leads with what the item is mostly
		// made of.
		return used.GroupBy(m => m).OrderByDescending(g => g.Count())
			.Select(g => (g.Key, g.Count())).ToList();
	}

	/// <summary>The kind line — what the item is for, in one word the builder would use.</summary>
	public static string KindOf(ItemDefinition item)
	{
		if (item.Pair is { } pair) return KindOfPair(pair);
		return item.Category switch
		{
			ItemCategory.Weapon => DualPairs.MicroName(DualPairs.MicroFamily(item), item.Archetype)
				?? (Guns.IsPistol(item) ? "PISTOL" : Archetypes.DisplayName(item.Archetype).ToUpperInvariant()),
			ItemCategory.Armour => EquipSlots.DisplayName(item.Slot).ToUpperInvariant(),
			ItemCategory.Ammo => item.Ammo.ToString().ToUpperInvariant(),
			ItemCategory.Vehicle => "MACHINE",
			ItemCategory.Asset => "FURNISHING",
			ItemCategory.Material => "RESOURCE",
			ItemCategory.Food => item.Food is { Raw: true } ? "RAW FOOD" : "FOOD",
			// A deed reads as the abstraction it is, not the tool it travels as.
			ItemCategory.Tool when LandDeeds.Is(item) => "LAND DEED",
			ItemCategory.Tool => "FISHING POLE",
			_ => EquipSlots.DisplayName(item.Slot).ToUpperInvariant(),
		};
	}

	/// <summary>
	/// What to call a matched pair in a tooltip. Names the weapon - a shield names
	/// what sits behind it.
	/// </summary>
	private static string KindOfPair(DualPair pair)
	{
		// A shield on the left hand names the pair after the weapon on the right.
		if (Shields.IsShield(pair.Left)) return Shields.KindOfPair(pair.Right);
		// A right blade with no micro family still counts as an axe when its archetype is Blade or
		// Hook; everything else falls to daggers.
		bool axes = DualPairs.MicroFamily(pair.Right) == BladeFamily.Axe
			|| (DualPairs.MicroFamily(pair.Right) == BladeFamily.None
				&& pair.Right.Archetype is Archetype.Axe or Archetype.Pickaxe);
		return axes ? "DUAL AXES" : "DUAL DAGGERS";
	}

	/// <summary>The pixel size a card wants, so it can be placed and measured before it is drawn.</summary>
	public static (float Width, float Height) Size(ItemDefinition item, IReadOnlyList<(string Text, Vector4 Colour)> lines)
	{
		// The name is drawn at scale 2, so it sets the width as often as the longest line does.
		float width = BitmapFont.Measure(item.Name.ToUpperInvariant(), 2);
		foreach ((string text, _) in lines) width = MathF.Max(width, BitmapFont.Measure(text, 1));
		// Height is a 26-pixel header plus 12 per line; width adds 10 of padding on each side,
		// matching the offsets Draw uses.
		return (width + 20, 26 + lines.Count * 12);
	}

	/// <summary>Draw a card with its top-left here, clamped to stay on screen.</summary>
	public static void Draw(UiRenderer ui, ItemDefinition item, float x, float y, int width, int height, (string Text, Vector4 Color)? footer = null)
	{
		List<(string Text, Vector4 Colour)> lines = Lines(item);
		// The footer is added before sizing, so the card grows to fit it.
		if (footer is { }) lines.Add(footer.Value);
		(float cardWidth, float cardHeight) = Size(item, lines);
		// Keeps a 4-pixel margin from every screen edge. If the card is wider than the screen, the
		// upper bound is held at 4 so the card sits at the top-left margin.
		x = Math.Clamp(MathF.Round(x), 4, MathF.Max(4, width - cardWidth - 4));
		y = Math.Clamp(MathF.Round(y), 4, MathF.Max(4, height - cardHeight - 4));

		ui.Rect(x, y, cardWidth, cardHeight, Fill);
		ui.RectOutline(x, y, cardWidth, cardHeight, 1, Tint(item.Rarity));
		ui.Text(x + 10, y + 6, 2, Tint(item.Rarity), item.Name.ToUpperInvariant());
		float line = y + 24;
		foreach ((string text, Vector4 colour) in lines)
		{
			ui.Text(x + 10, line, 1, colour, text);
			line += 12;
		}
	}

	/// <summary>
	/// Where a full card would draw at an anchor — the same clamping <see cref="Draw"/> applies — so a
	/// comparison card can be placed first and both halves measured from the same size.
	/// </summary>
	public static (float X, float Y, float Width, float Height) Place(
		ItemDefinition item, float x, float y, int width, int height, (string Text, Vector4 Color)? footer = null)
	{
		List<(string, Vector4)> lines = Lines(item);
		if (footer is { }) lines.Add(footer.Value);
		(float cardWidth, float cardHeight) = Size(item, lines);
		// This must clamp exactly as Draw does, or a comparison card placed from it drifts from
		// where the real card lands.
		x = Math.Clamp(MathF.Round(x), 4, MathF.Max(4, width - cardWidth - 4));
		y = Math.Clamp(MathF.Round(y), 4, MathF.Max(4, height - cardHeight - 4));
		return (x, y, cardWidth, cardHeight);
	}

	/// <summary>The quality word above the name - Minecraft's rarity line, in colour.</summary>
	public static string RarityLabel(Rarity rarity) => rarity.ToString().ToUpperInvariant();

	/// <summary>Rarity as a colour, for the card's name and outline.</summary>
	public static Vector4 Tint(Rarity rarity) => rarity switch
	{
		Rarity.Legendary => new Vector4(0.95f, 0.72f, 0.25f, 1f),
		Rarity.Epic => new Vector4(0.72f, 0.45f, 0.9f, 1f),
		Rarity.Rare => new Vector4(0.36f, 0.62f, 0.95f, 1f),
		Rarity.Uncommon => new Vector4(0.42f, 0.8f, 0.45f, 1f),
		_ => new Vector4(0.8f, 0.84f, 0.9f, 1f),
	};
}
