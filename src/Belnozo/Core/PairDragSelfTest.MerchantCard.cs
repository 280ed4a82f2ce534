using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PairDragSelfTest
{
	// What the merchant's card says of the paired blades.
	// The pair's damage is the MEAN of its own fixtures, and must not be shown as the
	// damage of one blade. Each blade shows its OWN numbers, and the pace the pair swings
	// at is BOTH.
	private static bool B12MerchantCard()
	{
		static string Damage(ItemDefinition item) =>
			ItemFacts.Format(StatKind.Damage, item.Stat(StatKind.Damage));

		var problems = new List<string>();
		// Wood and iron, so the two blades' and the pair's damage are three different numbers:
		// a check that read either blade's damage as the pair's has to be able to tell them apart.
		var wood = Dagger("right", "Wooden Dagger", ForgeMaterial.Wood);
		var iron = Dagger("left", "Iron Dagger", ForgeMaterial.Iron);
		// Only the iron blade carries poison, so the card must credit it to LEFT and no other
		// side.
		iron.Effects.Add(new EffectInstance { Handler = "poison", Params = { ["dps"] = 5f, ["duration"] = 12f } });
		var pair = DualPairs.Make(wood, iron);
		// Formatted strings are compared, not raw stats, so two damages that round to the same
		// text count as equal here.
		string woodDamage = Damage(wood), ironDamage = Damage(iron), pairDamage = Damage(pair);
		if (woodDamage == ironDamage || pairDamage == woodDamage || pairDamage == ironDamage)
			problems.Add($"the fixtures' damage ({woodDamage}, {ironDamage}, mean {pairDamage}) cannot tell the blades and their mean apart - the check's premise is wrong");
		var card = TradeScreen.CardContents(pair, 1, 1, false, 1);
		var rows = card.Rows;
		string shown = string.Join(" | ", rows.Select(r => r.Label + " " + r.Value));

		// What the pair is goes where a plain blade says it, and it says both names.
		if (!rows.Contains(("KIND", "DUAL DAGGERS")))
			problems.Add("the merchant's card of a pair does not say KIND DUAL DAGGERS: " + shown);
		string pace = ItemFacts.Format(StatKind.AttackSpeed, pair.Stat(StatKind.AttackSpeed));
		// Only the key is matched loosely, so the pace row can be worded freely as long as it says
		// BOTH; the value must equal the pair's own formatted attack speed.
		if (!rows.Any(r => r.Label.Contains("BOTH") && r.Value == pace))
			problems.Add("the merchant's card of a pair does not say the pace both blades swing at (" + pace + "): " + shown);

		var rightRow = rows.FirstOrDefault(r => r.Label.StartsWith("RIGHT") && r.Label.Contains("WOODEN DAGGER"));
		var leftRow = rows.FirstOrDefault(r => r.Label.StartsWith("LEFT") && r.Label.Contains("IRON DAGGER"));
		// FirstOrDefault on a list of tuples yields a default tuple when nothing matches, so a
		// null Key means the blade's row is absent.
		if (rightRow.Label == null) problems.Add("the merchant's card does not name the RIGHT blade: " + shown);
		else if (rightRow.Value != "DAMAGE " + woodDamage) problems.Add($"the merchant's card gives the right blade '{rightRow.Value}', not its own DAMAGE {woodDamage}");
		if (leftRow.Label == null) problems.Add("the merchant's card does not name the LEFT blade: " + shown);
		else if (leftRow.Value != "DAMAGE " + ironDamage) problems.Add($"the merchant's card gives the left blade '{leftRow.Value}', not its own DAMAGE {ironDamage}");
		// The pair's averaged fixture damage must not appear as a row of its own.
		if (rows.Any(r => r.Label == "DAMAGE")) problems.Add("the merchant's card shows the pair's averaged DAMAGE " + pairDamage + " as if one blade dealt it: " + shown);

		// The pair's rows must not push IN BASKET or YOU HAVE off the card.
		if (!rows.Any(r => r.Label == "IN BASKET")) problems.Add("the pair's rows push IN BASKET off the card: " + shown);
		if (!rows.Any(r => r.Label == "YOU HAVE")) problems.Add("the pair's rows push YOU HAVE off the card: " + shown);

		// Each line still fits the card: key + gap + value.
		float width = 254f;
		// The 12 px is the gap between key and value; a row fails when both texts plus that gap
		// exceed the 254 px card.
		foreach (var (key, value) in rows)
			if (BitmapFont.Measure(key) + BitmapFont.Measure(value) + 12f > width)
				problems.Add($"the row '{key}' / '{value}' is wider than the card ({width:0} px)");

		// The rider: each blade's own poison is on the card as that blade's.
		string poison = ItemFacts.Special(iron).FirstOrDefault() ?? "";
		// An empty or missing first special line would make the Contains test below pass on any
		// LEFT text, so it is reported as a broken fixture instead.
		if (poison.Length == 0) problems.Add("the fixture's poison says nothing - the check's premise is wrong");
		else if (!card.Special.Any(s => s.Text.StartsWith("LEFT") && s.Text.Contains(poison)))
			problems.Add($"the merchant's card does not say the LEFT blade {poison}: [{string.Join(" | ", card.Special.Select(s => s.Text))}]");

		// The ordinary item's card is untouched: its DAMAGE row, and no pair rows of its own.
		var plainRows = TradeScreen.CardContents(wood, 1, 0, false, 1).Rows;
		if (!plainRows.Contains(("DAMAGE", woodDamage)))
			problems.Add("a plain dagger's merchant card lost its DAMAGE row");
		if (plainRows.Any(r => r.Label.StartsWith("RIGHT") || r.Label.StartsWith("LEFT") || r.Label.Contains("BOTH")))
			problems.Add("a plain dagger's merchant card grew a pair's rows");
		// Every failure is collected rather than stopping at the first, so one run names all
		// broken rows.
		return Report(problems);
	}
}
