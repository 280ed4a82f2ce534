using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Belnozo.Rendering;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest {
	private static int DialsMarks() {
		int failures = 0;
		failures += Check("A DIAL MOVED AND NOT YET SAVED WEARS THE AMBER DOT ON ITS OWN ROW " +
			"(the bench's rule: an unsaved change says which row it is on): a stepper, a choice " +
			"and the online switch each, no row of the group shown wears one it has not earned, a " +
			"page over the defaults wears none, a dial pressed back to where it was loses its dot, " +
			"and SAVE and REVERT take every dot away "
			+ "(a dial saved off its default stays 'set' but is no longer 'moved')",
			() => {
				using DialsRig rig = new(null, true, false, null);
				var dots = new DotsCheck { rig = rig };
				rig.OpenPage();
				HomesteadDial village = HomesteadDials.Find("VillageMargin")!;
				HomesteadDial border = HomesteadDials.Find("VillageBorder")!;
				HomesteadDial online = HomesteadDials.Find("OnlineOpen")!;
				HomesteadDial road = HomesteadDials.Find("RoadMargin")!;

				rig.PickGroup(village.Group);
				string wrong;
				// The first check is on the untouched defaults: no row may wear a dot before
				// anything is pressed.
				if ((wrong = dots.DotsAgree()) != "") return Say("    over the defaults: " + wrong);

				rig.Press(village, 1);
				if ((wrong = dots.DotsAgree(village)) != "") return Say("    a stepper moved: " + wrong);

				rig.Press(border, 1);
				if ((wrong = dots.DotsAgree(village, border)) != "") return Say("    a stepper and a choice moved: " + wrong);

				// two groups each with a choice moved: only the page behind the click wears
				// its own dots - the other group's are on another page entirely
				rig.PickGroup(online.Group);
				rig.Press(online, 1);
				if ((wrong = dots.DotsAgree(online)) != "") return Say("    the online switch moved: " + wrong);
				// Coming back to the margins page must show the margins' dots, and not the online
				// switch's.
				rig.PickGroup(village.Group);
				if ((wrong = dots.DotsAgree(village, border)) != "")
					return Say("    back on the margins, after another group's switch was moved: " + wrong);

				// putting a dial's own value back takes its dot away
				rig.Press(village, -1);
				// With the village stepper pressed back, only the border choice still differs from
				// the baseline.
				if ((wrong = dots.DotsAgree(border)) != "") return Say("    the stepper pressed back to where it was: " + wrong);

				if (!rig.Save()) return Say("    FLOOR: SAVE could not be pressed with a choice and a switch unsaved");
				if ((wrong = dots.DotsAgree()) != "") return Say("    after SAVE: " + wrong);
				// After SAVE the dots are gone, but the dials stay off their defaults, so the
				// group list must still count them as set.
				if (!rig.Frame(1920, 1080).Any(w => dots.IsSetInLibrary(w)))
					return Say("    FLOOR: after SAVE the dials stand off their defaults and the group list counts none set");

				// the new baseline: a dial moved off it again wears its dot once more
				rig.Press(road, 1);
				// SAVE moved the baseline, so a new press is measured against the saved values and
				// not the code defaults.
				if ((wrong = dots.DotsAgree(road)) != "") return Say("    a stepper moved after SAVE: " + wrong);

				if (!rig.Revert()) return Say("    FLOOR: REVERT could not be pressed with a stepper unsaved");
				// This is true only if no dots remain; otherwise Say reports the stray rows.
				return (wrong = dots.DotsAgree()) == "" || Say("    after REVERT: " + wrong);
			});
		return failures;
	}

	// THE BENCH'S PAINTING: every group's page, then a page with dials moved and not
	// yet saved, the page with the unit moved, and the PLAY XP page at two widths
	private static void DialsShots(string folder) {
		// The folder is created if it is missing, so the screenshots can be written on a clean
		// run.
		Directory.CreateDirectory(folder);
		using DialsRig rig = new(null, true, false, null);
		rig.OpenPage();
		for (int g = 0; g < HomesteadDials.Groups.Count; g++) {
			rig.PickGroup(g);
			rig.Frame(1920, 1080);
			UiShot.Write(rig.Ui, 1920, 1080, Path.Combine(folder,
				$"dials-{g}-{HomesteadDials.Groups[g].Name.ToLowerInvariant().Replace(' ', '-')}.png"));
		}

		// THE BENCH'S RULE worn: two steppers and a choice moved off their defaults and
		// not saved, so their rows wear the dot; then the unit moved on the first page
		rig.PickGroup(1);
		rig.Press(HomesteadDials.Find("VillageMargin")!, 1);
		rig.Press(HomesteadDials.Find("RoadMargin")!, -1);
		rig.Press(HomesteadDials.Find("VillageBorder")!, 1);
		rig.Frame(1920, 1080);
		UiShot.Write(rig.Ui, 1920, 1080, Path.Combine(folder, "dials-1-moved.png"));
		rig.PickGroup(0);
		rig.Press(HomesteadDials.Find("VoxelsPerBlock")!, 1);
		rig.Frame(1920, 1080);
		UiShot.Write(rig.Ui, 1920, 1080, Path.Combine(folder, "dials-0-unit.png"));

		// THE REST OF THE STAGE: PLAY XP clicked in the strip, painted at the usual
		// width and a wide one
		rig.Click("PLAY XP", rig.InStrip);
		rig.Frame(1920, 1080);
		UiShot.Write(rig.Ui, 1920, 1080, Path.Combine(folder, "playxp.png"));
		// The same PLAY XP page is painted again at 2560 wide to catch layout that only breaks on
		// a wide screen.
		rig.Frame(2560, 1080);
		UiShot.Write(rig.Ui, 2560, 1080, Path.Combine(folder, "playxp-wide.png"));
		Console.WriteLine("    (the page painted into " + folder + ")");
	}

	// A bound, in the book's own terms and its own whole ground: stretching to whichever end
	// yields the larger number or the smaller one (integers and real numbers alike)
	private static object DialsBound(HomesteadDial dial, bool high) {
		// The copy made by "with { }" is what reflection writes into, so the shared default is
		// never changed by probing a bound.
		var probe = HomesteadRules.Default with { };
		// An int dial is pushed to int.MinValue or int.MaxValue and a double one to plus or minus
		// 1e9; the book's clamp then yields its own floor or ceiling. Any other type keeps its
		// current value, so its bound is just the clamped default.
		object extreme = dial.Property.PropertyType == typeof(int)
			? (high ? int.MaxValue : int.MinValue)
			: dial.Property.PropertyType == typeof(double)
				? (high ? 1e9 : -1e9)
				: dial.Get(probe);
		dial.Property.SetValue(probe, extreme);
		return dial.Get(probe.Clamped());
	}

	private static int DialsPresses() {
		int failures = 0;

		// ONE PRESS IS ONE STEP AND ITS OTHER CONTROL UNDOES IT, at the code default, in both
		// directions - except where the default already stands on a book's floor, which a
		// press can only raise
		failures += Check("A PRESS IS ONE STEP AND ITS OPPOSITE UNDOES IT: from the code default " +
			"every dial rises on a plus and falls on a minus (unless the default already stands on " +
			"the book's floor), and the other control puts the dial back exactly - the defaults sit " +
			"on every dial's own grid of steps",
			() => {
				HomesteadRules def = HomesteadRules.Default;
				foreach (HomesteadDial dial in HomesteadDials.All) {
					object before = dial.Get(def);
					HomesteadRules up = dial.Press(def, 1);
					HomesteadRules down = dial.Press(def, -1);
					// Corner and every-nth dials do not move by single steps, so only the plus and
					// its undo are held against them; the floor checks are skipped.
					bool free = dial.Unit is not (DialUnit.Corner or DialUnit.EveryNth);
					// A plus that moves nothing would let every check after it pass without
					// testing anything, so it counts as a failure of the bench itself.
					if (Equals(dial.Get(up), before))
						return Say($"    FLOOR: a plus on {dial.Name} at its default {dial.Words(def)} moved nothing, "
							+ "which proves nothing about it");
					if (!Equals(dial.Get(dial.Press(up, -1)), before))
						return Say($"    {dial.Name}: a plus then a minus is {dial.Get(dial.Press(up, -1))}, not the default {before}");
					// A default that already stands on the book's floor cannot fall, so the minus
					// checks below ask for no movement there rather than for a step down.
					bool floor = Equals(before, DialsBound(dial, false));
					if (free && !floor && Equals(dial.Get(down), before))
						return Say($"    a minus on {dial.Name} at {dial.Words(def)} moved nothing, "
							+ $"though the book's floor is {DialsBound(dial, false)}");
					if (free && floor && !Equals(dial.Get(down), before))
						return Say($"    a minus on {dial.Name} at the book's floor moved it to {dial.Get(down)}");
					// The undo is only checked when the minus really moved; at the floor there is
					// nothing to undo.
					if (!Equals(dial.Get(down), before) && !Equals(dial.Get(dial.Press(down, 1)), before))
						return Say($"    {dial.Name}: a minus then a plus is {dial.Get(dial.Press(down, 1))}, not the default {before}");
				}
				return true;
			});

		// EVERY DIAL WALKS TO THE BOOK'S ENDS: each dial that is not a corner or every-nth
		// row is pressed up and down until a press moves it no more, at most 150,000 presses,
		// and where it stops must be what the book makes of an enormous or a negative value;
		// the ends of the likeliest dials are PINNED besides as plain numbers
		failures += Check("EVERY DIAL WALKS TO THE BOOK'S CEILING AND FLOOR AND NO FARTHER: " +
			"pressed up it comes to the number the book itself brings an enormous value to, pressed " +
			"down to the one it brings a negative to, never passing either, never a draft the book " +
			"would change - at most 150,000 presses (the corner margin's, a million voxels in " +
			"eights); and because that oracle is the book itself, the ends of the dials the Gamemaker " +
			"is likeliest to push (the unit, a square, the margins and gaps, the prices, a stack, the shares, " +
			"the snap and sample step, a road's half-width) are also PINNED here as numbers",
			() => {
				int longest = 0;
				foreach (HomesteadDial dial in HomesteadDials.All.Where(x => x.Unit is not (DialUnit.Corner or DialUnit.EveryNth))) {
					foreach (bool high in new[] { true, false }) {
						HomesteadRules r = HomesteadRules.Default;
						object limit = DialsBound(dial, high);
						int presses = 0;
						// The cap of 150,000 is the longest walk expected (a corner margin of a
						// million voxels in steps of eight); a dial still moving past it counts as
						// a failure, not a hang.
						while (presses < 150000) {
							HomesteadRules next = dial.Press(r, high ? 1 : -1);
							// Every press has to leave a draft that Clamped() would leave
							// unchanged, so the page never shows a value that SAVE would then
							// rewrite.
							if (!next.SameAs(next.Clamped()))
								return Say($"    a press on {dial.Name} left a draft the book would change: {dial.Words(next)}");
							if (Equals(dial.Get(next), dial.Get(r)))
								break; // the draft did not move: the book's own end
							r = next; presses++;
						}
						if (presses >= 150000)
							return Say($"    {dial.Name} never stopped rising (or falling) in 150,000 presses");
						if (!Equals(dial.Get(r), limit))
							return Say($"    {dial.Name} walked {(high ? "up" : "down")} to {dial.Get(r)}; the book's {(high ? "ceiling" : "floor")} is {limit}");
						longest = Math.Max(longest, presses);
					}
				}
				Console.WriteLine($"    the longest walk is {longest} presses");
				// A longest walk of zero means no dial moved at all, so the walk would have proved
				// nothing.
				if (longest <= 0) return false;

				// per dial, pinned: the key, the floor and the ceiling, as plain numbers,
				// each checked against the two ends the book lets through
				foreach ((string key, object low, object high) in new (string, object, object)[] {
					("VoxelsPerBlock", 1, 4), ("SquareBlocks", 8, 2000), ("VillageMargin", 0, 1000000),
					("PoiMargin", 0, 1000000), ("RoadMargin", 0, 1000000), ("BridgeMargin", 0, 1000000),
					("TunnelMargin", 0, 1000000), ("SecondHomesteadGap", 0, 1000000),
					("OnlinePlayerGap", 0, 1000000), ("OnlineMaxSpan", 0, 1000000),
					("DeedPriceDefault", 1, 10000000), ("BalloonHire", 0, 10000000), ("DeedStack", 1, 99),
					("WallStonePer10Blocks", 0, 10000), ("SpMaxSquares", 1, 4096), ("OnlineMaxSquares", 1, 4096),
					("MinDryShare", 0.0, 1.0), ("MaxUnstandableShare", 0.0, 1.0),
					("RoadHalfWidth", 0.0, 64.0), ("Snap", 1, 64), ("SampleStride", 1, 64),
				}) {
					HomesteadDial? d = HomesteadDials.Find(key);
					// A pinned key with no row fails here instead of throwing a null reference
					// further down.
					if (d == null)
						return Say("    the pinned dial " + key + " has no row on the page (check 1 names the rows that are missing)");
					object floor = DialsBound(d, false), ceiling = DialsBound(d, true);
					if (!Equals(floor, low) || !Equals(ceiling, high))
						return Say($"    the book holds {key} between {floor} and {ceiling}; "
							+ $"its pinned ends are {low} and {high} (a ceiling taken out of the book, or moved, is red here)");
				}
				return true;
			});

		// THE SQUARE'S SIDE: with the snap, the sample step and the unit set every way, a
		// press lands on the nearest side above or below that is whole in snaps and samples
		failures += Check("THE SQUARE'S SIDE MOVES BY THE LEAST THAT STILL FITS: with the corner " +
			"snap, the sample step and the unit set every way, a press up or down lands on the " +
			"nearest side strictly above or below that is a whole number of snaps and of samples, " +
			"and the book changes nothing about it",
			() => {
				HomesteadDial square = HomesteadDials.Find("SquareBlocks")!;
				int checks = 0;
				foreach (int snap in new[] { 1, 2, 4, 8, 16, 32 })
				foreach (int stride in new[] { 1, 4, 8, 16, 64 })
				foreach (int unit in new[] { 1, 2, 3, 4 }) {
					HomesteadRules basis = (HomesteadRules.Default with {
						Snap = snap, SampleStride = stride, VoxelsPerBlock = unit,
					}).Clamped();
					for (int blocks = 8; blocks <= 400; blocks += 7) {
						// Each side is clamped first, so the press starts from a draft the book
						// would keep even when that side does not fit the snap.
						HomesteadRules r = (basis with { SquareBlocks = blocks }).Clamped();
						HomesteadRules up = square.Press(r, 1);
						// The expected side is found by brute force: it is the first whole number
						// above the current side that WorksOut accepts for this snap, sample step
						// and unit.
						int next = r.SquareBlocks + 1;
						while (!WorksOut(next, snap, stride, unit)) next++;
						if (up.SquareBlocks != next)
							return Say($"    at {r.SquareBlocks} blocks (snap {snap}, sample {stride}, {unit} a block) a plus gives {up.SquareBlocks}, not {next}");
						HomesteadRules down = square.Press(r, -1);
						int below = r.SquareBlocks - 1;
						while (below > 0 && !WorksOut(below, snap, stride, unit)) below--;
						if (below >= 8 && down.SquareBlocks != below)
							return Say($"    at {r.SquareBlocks} blocks (snap {snap}, sample {stride}, {unit} a block) a minus gives {down.SquareBlocks}, not {below}");
						if (!WorksOut(up.SquareBlocks, snap, stride, unit)
							|| !WorksOut(down.SquareBlocks, snap, stride, unit))
							return Say($"    a press left a square of {up.SquareBlocks} / {down.SquareBlocks} blocks "
								+ "that is not a whole number of snaps and samples");
						checks++;
					}
				}
				Console.WriteLine($"    {checks} sides pressed both ways");
				// The grid gives 6 snaps, 5 strides, 4 units and 56 sides, 6,720 in all, so fewer
				// than 1,000 would mean the loops were cut short.
				return checks > 1000;
			});

		// ALWAYS TELLING BEFORE YOU DO: telling a distance further than it is forgotten at
		// pulls the forgetting distance up with it (never the other way round), and a corner
		// snap raises a square's side only as far as is whole in it
		failures += Check("THE FOLLOW-ON IS SHOWN, NEVER HIDDEN: raising the telling distance " +
			"past the forgetting one pulls the forgetting one up with it (never forgotten before " +
			"told), the forgetting one cannot be pressed below the telling one, and a bigger corner " +
			"snap moves the square's side to the next that fits - the draft is always what SAVE " +
			"would write",
			() => {
				HomesteadDial tell = HomesteadDials.Find("ContentTell")!;
				HomesteadDial forget = HomesteadDials.Find("ContentForget")!;
				HomesteadRules r = HomesteadRules.Default;
				// Six presses have to carry the telling distance past the default forgetting
				// distance; otherwise the pull-up rule is never tested.
				for (int i = 0; i < 6; i++) r = tell.Press(r, 1);
				if (r.ContentTell <= HomesteadRules.Default.ContentForget)
					return Say($"    FLOOR: six presses took the telling distance to {r.ContentTell}, not past 5,120");
				if (r.ContentForget < r.ContentTell)
					return Say($"    forgetting ({r.ContentForget}) comes before telling ({r.ContentTell})");
				HomesteadRules lowered = forget.Press(r, -1);
				// Pressing minus on the forgetting distance while it sits on the telling distance
				// has to leave it where it is.
				if (lowered.ContentForget != r.ContentForget)
					return Say($"    the forgetting distance was pressed below the telling one: {lowered.ContentForget}");
				HomesteadRules snaped = HomesteadDials.Find("Snap")!.Press(HomesteadRules.Default, 1);
				// From the defaults, one plus on the snap is expected to give a snap of 16 and a
				// square of 208 blocks, and the span must stay a whole number of snaps.
				return (snaped.Snap == 16 && snaped.SquareBlocks == 208 && snaped.Span % snaped.Snap == 0)
					|| Say($"    a snap of {snaped.Snap} left the square at {snaped.SquareBlocks} blocks");
			});

		// A RANDOM HAND: six thousand presses at random dials from the defaults, each
		// leaving a draft the book keeps as it is, with words for every dial
		failures += Check("A RANDOM HAND CANNOT BREAK THE BOOK: six thousand presses at random " +
			"dials, either way, from the defaults, leave a draft the book would not change on every " +
			"one - and the page's words for it never throw",
			() => {
				// A fixed seed makes the six thousand presses the same on every run, so a failure
				// can be repeated.
				Random random = new(7500);
				HomesteadRules r = HomesteadRules.Default;
				for (int i = 0; i < 6000; i++) {
					HomesteadDial dial = HomesteadDials.All[random.Next(HomesteadDials.All.Count)];
					r = dial.Press(r, random.Next(2) == 0 ? -1 : 1);
					if (!r.SameAs(r.Clamped()))
						return Say($"    after press {i} on {dial.Name} the draft is not one the book would keep");
					// An empty reading counts as a failure, just as a throw does.
					if (dial.Words(r).Length == 0 || dial.Short(r).Length == 0)
						return Say($"    {dial.Name} has no words at {dial.Get(r)}");
				}
				return true;
			});

		// THE STEPPER'S BOX: every turnable dial's short reading fits five characters at the
		// default and at both ends, and the long readings say the number whole with its unit
		failures += Check("THE STEPPER'S BOX NEVER LIES: at the default, the floor and the ceiling every " +
			"number fits the five characters of the box (a long one shortened to 123K or 1.5M, bytes " +
			"shown in kilobytes), and the reading says it whole - 10,000,000 coin, 16,384 KB - with " +
			"the unit it means (two voxels a block says what a length comes to in voxels), and one of " +
			"anything is said in the singular - a number held as a real one too: 1 SECOND, 1 VOXEL",
			() => {
				foreach (HomesteadDial d in HomesteadDials.All.Where(x => x.Unit is not (DialUnit.Corner or DialUnit.EveryNth))) {
					foreach (HomesteadRules rules in new[] {
						HomesteadRules.Default, Walked(d, false), Walked(d, true),
					}) if (d.Short(rules).Length > 5)
						return Say($"    {d.Name}'s box would read '{d.Short(rules)}' ({d.Short(rules).Length} characters; the box holds five)");
				}
				HomesteadDial price = HomesteadDials.Find("DeedPriceDefault")!;
				HomesteadRules p9 = Walked(price, true);
				if (price.Short(p9) != "10M" || !price.Words(p9).Contains("10,000,000", StringComparison.Ordinal))
					return Say($"    the dearest deed reads '{price.Short(p9)}' and says '{price.Words(p9)}'");
				HomesteadDial rec = HomesteadDials.Find("MaxRecordBytes")!;
				if (rec.Short(HomesteadRules.Default) != "256"
					|| !rec.Words(HomesteadRules.Default).Contains("262,144 BYTES", StringComparison.Ordinal)
					|| !rec.Words(HomesteadRules.Default).EndsWith("256 KB", StringComparison.Ordinal))
					return Say($"    the record reads '{rec.Short(HomesteadRules.Default)}' and says '{rec.Words(HomesteadRules.Default)}'");
				HomesteadDial village = HomesteadDials.Find("VillageMargin")!;
				HomesteadRules unit2 = HomesteadRules.Default with { VoxelsPerBlock = 2 };
				if (village.Words(HomesteadRules.Default) != "100 BLOCKS"
					|| village.Words(unit2) != "100 BLOCKS = 200 VOXELS")
					return Say($"    a village margin says '{village.Words(HomesteadRules.Default)}' and, at two voxels a block, '{village.Words(unit2)}'");
				HomesteadDial lapse = HomesteadDials.Find("OnlineLapseDays")!;
				if (lapse.Words(HomesteadRules.Default) != "NEVER"
					|| lapse.Short(HomesteadRules.Default) != "NEVER"
					|| lapse.Words(HomesteadRules.Default with { OnlineLapseDays = 1 }) != "1 DAY")
					return Say("    a lapse of nought is not NEVER, or one is not '1 DAY'");
				// the picture budget reads as a share of the interface's own limit
				HomesteadDial budget = HomesteadDials.Find("PatchQuadBudget")!;
				if (!budget.Words(HomesteadRules.Default).Contains("25% OF THE INTERFACE'S 131,072", StringComparison.Ordinal))
					return Say("    the picture budget says '" + budget.Words(HomesteadRules.Default) + "'");
				HomesteadDial cooldown = HomesteadDials.Find("ClaimCooldown")!;
				HomesteadDial width = HomesteadDials.Find("RoadHalfWidth")!;
				string[] asks = new[] {
					cooldown.Words(HomesteadRules.Default with { ClaimCooldown = 1 }),
					cooldown.Words(HomesteadRules.Default with { ClaimCooldown = 2 }),
					cooldown.Words(HomesteadRules.Default with { ClaimCooldown = 0.5 }),
					width.Words(HomesteadRules.Default with { RoadHalfWidth = 1 }),
					width.Words(HomesteadRules.Default with { RoadHalfWidth = 1.5 }),
				};
				if (!((ReadOnlySpan<string>)asks).SequenceEqual(
					["1 SECOND", "2 SECONDS", "0.5 SECONDS", "1 VOXEL", "1.5 VOXELS"]))
					return Say($"    a real number's unit reads [{string.Join(" | ", asks)}], "
						+ $"not 1 SECOND | 2 SECONDS | 0.5 SECONDS | 1 VOXEL | 1.5 VOXELS");

				// ONE OF ANYTHING IS SAID IN THE SINGULAR, a real number's one too, except
				// where the dial is shown as a percent
				foreach (HomesteadDial d in HomesteadDials.All.Where(x => x.Unit is not (DialUnit.Percent or DialUnit.Corner or DialUnit.EveryNth))) {
					// The value one is written as 1.0 for a double property, so Equals compares
					// like with like.
					object low = d.Property.PropertyType == typeof(double) ? (object)1.0 : 1;
					HomesteadRules probe = HomesteadRules.Default with { };
					d.Property.SetValue(probe, low);
					probe = probe.Clamped();
					string words = d.Words(probe);
					// The check applies only where the clamp left the dial at one; where one falls
					// outside the book, the dial reads some other number and is not tested.
					if (Equals(d.Get(probe), low) && Regex.IsMatch(words, "^1 [A-Z]+S( |$)"))
						return Say($"    {d.Name} stands at one and reads '{words}'");
				}
				return true;
			});
		return failures;
	}

	// A dial pressed from the defaults up or down until a press moves it no more,
	// at most 150,000 presses
	private static HomesteadRules Walked(HomesteadDial dial, bool high) {
		HomesteadRules r = HomesteadRules.Default;
		for (int i = 0; i < 150000; i++) {
			HomesteadRules next = dial.Press(r, high ? 1 : -1);
			// The walk stops at the first press that changes nothing, which is the book's end in
			// that direction.
			if (Equals(dial.Get(next), dial.Get(r))) break;
			r = next;
		}
		return r;
	}
}
