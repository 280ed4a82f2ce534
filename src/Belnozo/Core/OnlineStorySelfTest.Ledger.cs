/*
 * Runs three groups of self-checks for the online story: the server's story ledger, the goods the
 * story hands over and takes, and the blocks a scene writes and later puts back. PlayTheWholeStory
 * drives the game's own keeper through every quest and decodes each report the rig collected, in
 * the order it was sent. LedgerChecks feeds those reports through Feed into a fresh ledger and
 * compares where the two keepers end. It also tests refusals, places, the saved record and the
 * reward book. GoodsChecks exercises StoryGoods on a bare player, and EditsChecks drives
 * SceneEdits over a dictionary world.
 */
using System.IO;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The story over the wire: a report stream the game sent for real, fed through the server's
/// ledger - the story's rewards and what a scene writes likewise.
/// </summary>
public static partial class OnlineStorySelfTest
{
	/// <summary>The game's whole story, played through the game's keeper - the reports it sent, read back.</summary>
	private static List<QuestReport> PlayTheWholeStory(Rig rig)
	{
		// Every call below goes to the rig's keeper, and the reports read back at the end are
		// whatever the rig collected from these calls.
		QuestKeeper game = rig.Keeper;
		// SHIPWRECKED, every objective, in the order the story does it
		game.Start(Quests.Shipwrecked, false);
		// An objective completed with true is always followed by a Give, which releases what the
		// story held back before the next objective.
		game.Complete("loot_the_chest", true);		 game.Give();
		// Three kills finish the pack, and only the third advance passes true, so the single Give
		// after the loop comes once the count is full.
		for (int cut = 0; cut < 3; cut++)
		{
			game.Advance("kill_the_pack", cut == 2);
		}
		game.Give();
		game.Complete("defeat_the_skeleton", true);	 game.Give();
		game.Complete("eat_something", true);			 game.Give();
		game.Complete("pair_the_shield", true);		 game.Give();
		game.Complete("follow_wren", true);			 game.Give();
		// These two complete with false and get no Give of their own, so SHIPWRECKED is finished
		// straight after them.
		game.Complete("gather_wood", false);
		game.Complete("cook_the_meat", false);
		game.Finish();
		// BACK ON YOUR FEET
		game.Start(Quests.BackOnYourFeet, true);
		game.Give();
		// Forty advances, one for each stalk, matching the forty linen that bring_wren_the_linen
		// takes in the goods check.
		for (int cut = 0; cut < 40; cut++)
		{
			game.Advance("harvest_flax", false);
		}
		for (int cut = 0; cut < 40; cut++)
		{
			game.Advance("mill_the_flax", false);
		}
		game.Complete("bring_wren_the_linen", true);	 game.Give();
		game.Complete("sleep_in_the_big_bed", true);	 game.Give();
		game.Complete("board_the_wagon", true);		 game.Give();
		game.Complete("survive_the_ambush", false);
		game.Finish();
		// IT WAS AN AMBUSH
		game.Start(Quests.ItWasAnAmbush, true);
		game.Give();
		game.Complete("report_the_incident", false);
		game.Finish();
		// A FULL SET OF GEAR
		game.Start(Quests.AFullSetOfGear, false);
		game.Complete("see_the_armorer", false);
		game.Complete("visit_the_old_mill", false);
		// A hundred and twenty advances match the hundred and twenty linen the armorer's cloth
		// asks for in the goods check.
		for (int cut = 0; cut < 120; cut++)
		{
			game.Advance("harvest_the_old_mills_flax", false);
		}
		game.Complete("gather_linen_and_wool", false);
		game.Complete("bring_the_armorer_the_cloth", false);
		game.Finish();
		// BANDIT RAID
		game.Start(Quests.BanditRaid, true);
		game.Give();
		game.Complete("survive_the_raid", false);
		game.Finish();
		// LEATHER AND STONE
		game.Start(Quests.LeatherAndStone, true);
		game.Give();
		game.Complete("learn_to_wear_leather", false);
		game.Complete("find_a_weaponsmith", false);
		// The same objective completed a second time is the double complete that the ledger check
		// expects to be accepted, not refused.
		game.Complete("find_a_weaponsmith", false);
		game.Complete("learn_to_wield_stone", false);
		game.Complete("fly_back_to_the_mayor", false);
		game.Complete("tell_the_mayor", false);
		game.Finish();
		// PAYBACK
		game.Start(Quests.Payback, true);
		game.Give();
		game.Complete("clear_the_bandit_camp", true);	game.Give();
		game.Complete("defeat_the_gunslinger", false);
		game.Finish();
		// Each sent message is decoded by index, so the list keeps the order in which the keeper
		// sent its reports.
		return [.. Enumerable.Range(0, rig.Sent.Count).Select(i => QuestReport.Read(rig.Reader(i)))];
	}

	/// <summary>One report, through the ledger - what the wire hands the server per kind.</summary>
	private static StoryVerdict Feed(StoryLedger ledger, QuestReport r, double now, IStoryWorld world, out Quest? paid)
	{
		// The out value is cleared first because only the Finish branch sets it, and every other
		// kind must leave it null.
		paid = null;
		// A kind outside the four known ones is answered Unknown and never reaches the ledger.
		return r.Kind switch
		{
			StoryKind.Start => ledger.Start(r.Quest, r.Held, now, r.Feet, world),
			StoryKind.Step => ledger.Step(r.Quest, r.Objective, r.Index, r.Held, now, r.Feet, world),
			StoryKind.Give => ledger.Give(r.Quest, now),
			StoryKind.Finish => ledger.Finish(r.Quest, now, out paid),
			_ => StoryVerdict.Unknown,
		};
	}

	// ----------------------------------------------------------- the ledger's own tests

	private static int LedgerChecks()
	{
		int cut = 0;
		cut += Check("ledger: an honest game's whole report stream - all six quests of the story and the side quest, held back and released the way the story holds them, forty stalks counted out, a double complete - is accepted by the server's ledger, and ends where the game's own keeper does", () =>
		{
			using var rig = new Rig();
			var reports = PlayTheWholeStory(rig);
			// With MinScale at zero, reports one second apart pass the timing rule, whereas the
			// default ledger below refuses a step a tenth of a second after its start.
			StoryLedger ledger = new(0) { MinScale = 0 };
			// All four places are true, so this check tests only the order and the counting of the
			// stream, not where it happened.
			FixedWorld world = new(true, true, true, true);
			int paidCount = 0;
			// The clock starts at 1 and is incremented before each report, so the first report
			// arrives at time 2 and each later one a second after it.
			double now = 1;
			foreach (QuestReport r in reports)
			{
				StoryVerdict v = Feed(ledger, r, ++now, world, out Quest? p);
				// The first refusal ends the check and names the report's kind, quest, objective,
				// index and verdict.
				if (v != StoryVerdict.Accepted) return Say($"    {r.Kind} {r.Quest} {r.Objective}#{r.Index} was refused: {v}");
				// The ledger hands back the quest a Finish pays for, and the check marks it paid
				// itself and counts it, so each quest must be paid exactly once.
				if (p is not null) { ledger.Keeper.MarkPaid(p.Id); paidCount++; }
			}
			// The story's main quests together with its side quests, and each of them must be
			// finished and paid.
			var all = Quests.All.Concat(Quests.Side).ToList();
			// Both keepers must call every quest finished, and the ledger must call each one paid.
			if (paidCount != all.Count || all.Any(quest => !ledger.Keeper.Finished(quest.Id) || !rig.Keeper.Finished(quest.Id) || !ledger.Keeper.Paid(quest.Id)))
			{
				return Say($"    {paidCount} paid of {all.Count}; the ledger and the game's keeper do not agree on what is over");
			}
			List<SavedQuest> serverQuests = [], gameQuests = [];
			ledger.CaptureTo(serverQuests); rig.Keeper.CaptureTo(gameQuests);
			// The ids are sorted before they are compared, so only the set of saved records must
			// match, not their order. The ledger must also have counted no refusals.
			return (Enumerable.Order(serverQuests.Select(s => s.Id)).SequenceEqual(Enumerable.Order(gameQuests.Select(s => s.Id))) && ledger.Refused == 0)
				|| Say($"    the records differ");
		});
		cut += Check("ledger: a lying stream gets nothing - a step skipped, a quest begun out of the story's order, a start while another is on, a step of a quest not on, a quest over with steps undone, a quest over twice, a step claimed twice, a step too soon", () =>
		{
			// every place is true here: this is the ledger's arithmetic, and the places have
			// their own test
			FixedWorld world = new(true, true, true, true);
			StoryLedger ledger = new(0) { MinScale = 0 };
			// BANDIT RAID is the fifth quest, so it cannot be the first one begun.
			if (ledger.Start("bandit_raid", false, 1, Vector3.Zero, world) != StoryVerdict.NotStartable) return Say("    the fifth quest began first");
			if (ledger.Start("no_such_quest", false, 1, Vector3.Zero, world) != StoryVerdict.Unknown) return Say("    a quest the story does not have began");
			// PAYBACK is a side quest, not to be begun first
			if (ledger.Start("payback", false, 1, Vector3.Zero, world) != StoryVerdict.NotStartable) return Say("    the side quest began before RELENTLESS was over");
			if (ledger.Start("shipwrecked", false, 1, Vector3.Zero, world) != StoryVerdict.Accepted) return Say("    the first quest did not begin");
			// SHIPWRECKED is now on, so no second quest may begin alongside it.
			if (ledger.Start("back_on_your_feet", false, 2, Vector3.Zero, world) != StoryVerdict.NotStartable) return Say("    a quest began while another was on");
			if (ledger.Step("back_on_your_feet", "harvest_flax", 0, false, 3, Vector3.Zero, world) != StoryVerdict.NotOn) return Say("    a step of a quest not on was taken");
			// the quest's order: the second step before the first
			if (ledger.Step("shipwrecked", "kill_the_pack", 1, false, 3, Vector3.Zero, world) != StoryVerdict.OutOfOrder) return Say("    the second step was taken first");
			// the objective's name against its own place
			if (ledger.Step("shipwrecked", "kill_the_pack", 0, false, 3, Vector3.Zero, world) != StoryVerdict.Unknown) return Say("    a step under the wrong name was taken");
			// a quest with its steps undone
			if (ledger.Finish("shipwrecked", 4, out _) != StoryVerdict.OutOfOrder) return Say("    a quest with no step done was over");
			// The steps refused above changed nothing, so the quest is still at step 0 and
			// loot_the_chest is taken here.
			if (ledger.Step("shipwrecked", "loot_the_chest", 0, false, 5, Vector3.Zero, world) != StoryVerdict.Accepted) return Say("    the first step was refused");
			if (ledger.Step("shipwrecked", "loot_the_chest", 0, false, 6, Vector3.Zero, world) != StoryVerdict.Repeated) return Say("    a step was taken twice");
			// The remaining steps are sent at rising times without checking their verdicts, which
			// leaves the quest with every step done.
			for (int index = 1; index < Quests.Shipwrecked.Objectives.Count; index++)
			{
				ledger.Step("shipwrecked", Quests.Shipwrecked.Objectives[index].Id, index, false, 10 + index, Vector3.Zero, world);
			}
			if (ledger.Finish("shipwrecked", 30, out Quest? done) != StoryVerdict.Accepted || done is null) return Say("    the quest with every step done was not over");
			if (ledger.Finish("shipwrecked", 31, out _) != StoryVerdict.Repeated) return Say("    a quest was over twice");
			// A finished quest cannot be started again, just as a second Finish was refused as
			// Repeated.
			if (ledger.Start("shipwrecked", false, 32, Vector3.Zero, world) != StoryVerdict.NotStartable) return Say("    a quest over began again");
			// a step taken too soon: nothing changes, so it comes again
			StoryLedger soon = new(0);
			soon.Start("shipwrecked", false, 100, Vector3.Zero, world);
			// Sent 0.1 seconds after the start at 100, the step is refused as too fast.
			if (soon.Step("shipwrecked", "loot_the_chest", 0, false, 100.1, Vector3.Zero, world) != StoryVerdict.TooFast) return Say("    a chest looted a tenth of a second after the quest began was taken");
			// At 103.5 the same step is accepted, which shows the earlier refusal was counted once
			// in Refused but did not move the quest.
			if (soon.Step("shipwrecked", "loot_the_chest", 0, false, 103.5, Vector3.Zero, world) != StoryVerdict.Accepted || soon.Refused != 1) return Say("    the step after its time was not taken (a refusal must change nothing)");
			return true;
		});
		cut += Check("ledger: a step with a place is done only near it - the chest on the beach, the report in a town - and a step with none, anywhere", () =>
		{
			StoryLedger ledger = new(0) { MinScale = 0 };
			// With the first place flag false, even the start is refused as WrongPlace.
			if (ledger.Start("shipwrecked", false, 1, Vector3.Zero, new FixedWorld(false, true, true, true)) != StoryVerdict.WrongPlace) return Say("    the first quest began away from the beach");
			// This start is on the beach and its verdict is not checked, since the checks below
			// depend on the quest being on.
			ledger.Start("shipwrecked", false, 1, Vector3.Zero, new FixedWorld(true, false, true, true));		// on the beach
			if (ledger.Step("shipwrecked", "loot_the_chest", 0, false, 2, Vector3.Zero, new FixedWorld(false, true, true, true)) != StoryVerdict.WrongPlace) return Say("    the chest was looted away from the beach");
			if (ledger.Step("shipwrecked", "loot_the_chest", 0, false, 3, Vector3.Zero, new FixedWorld(true, false, true, true)) != StoryVerdict.Accepted) return Say("    the chest on the beach was refused");
			// Objectives 1 to 4 are taken at times 4 to 7 with the beach flag true.
			for (int index = 1; index < 5; index++)
			{
				ledger.Step("shipwrecked", Quests.Shipwrecked.Objectives[index].Id, index, false, 3 + index, Vector3.Zero, new FixedWorld(true, false, true, true));
			}
			// Five steps taken means the keeper's step counter stands at 5.
			if (ledger.Keeper.Step != 5) return Say($"    the beach's steps were not all taken (the quest is at step {ledger.Keeper.Step})");
			// Both of the first two flags are false, yet follow_wren is accepted, because the step
			// has no place to be checked against.
			if (ledger.Step("shipwrecked", "follow_wren", 5, false, 10, Vector3.Zero, new FixedWorld(false, false, true, true)) != StoryVerdict.Accepted) return Say("    a step with no place the server can name was refused");
			return true;
		});
		cut += Check("ledger: the record round-trips - what is over, what is on and at which step, what has been paid - and what a record says is over and unpaid is to be paid once", () =>
		{
			FixedWorld world = new(true, true, true, true);
			StoryLedger ledger = new(0) { MinScale = 0 };
			ledger.Start("shipwrecked", false, 1, Vector3.Zero, world);
			for (int index = 0; index < Quests.Shipwrecked.Objectives.Count; index++)
			{
				ledger.Step("shipwrecked", Quests.Shipwrecked.Objectives[index].Id, index, false, 2 + index, Vector3.Zero, world);
			}
			ledger.Finish("shipwrecked", 20, out _);
			// BACK ON YOUR FEET is left on, so the record holds one quest finished and one in
			// progress.
			ledger.Start("back_on_your_feet", true, 21, Vector3.Zero, world);
			List<SavedQuest> saved = [];
			ledger.CaptureTo(saved);
			// A new ledger is rebuilt only from the captured records, at time 100.
			StoryLedger came = new(0);
			came.Restore(saved, 100);
			if (!came.Keeper.Finished("shipwrecked") || !came.Keeper.IsOn("back_on_your_feet")) return Say("    the record did not restore what was over and what was on");
			// SHIPWRECKED was finished but never marked paid, so it must be the single unpaid
			// quest.
			if (came.Unpaid.Count() != 1 || came.Unpaid.First().Id != "shipwrecked") return Say("    an unpaid quest was not found unpaid");
			// paid once is paid: told again, nothing is paid a second time
			came.Keeper.MarkPaid("shipwrecked");
			List<SavedQuest> again = [];
			came.CaptureTo(again);
			StoryLedger firstTime = new(0);
			firstTime.Restore(again, 200);
			// The restore must also keep which quest finished last.
			return !firstTime.Unpaid.Any() && firstTime.Keeper.Paid("shipwrecked") && firstTime.LastFinished == "shipwrecked"
				|| Say("    a paid quest came back unpaid, or the last finished was lost");
		});
		cut += Check("ledger: what the story pays is the game's own rules - the QUEST bench's book (experience, coins, things), the defaults the story paid before it (the armorer's set, the raid's sword and meat)", () =>
		{
			// The folder name gets eight hex characters of a new Guid, so each run reads from a
			// book of its own rather than from earlier settings.
			string dir = Path.Combine(Path.GetTempPath(), "bw-story-rewards-" + Guid.NewGuid().ToString("N")[..8]);
			QuestRewardBook book = QuestRewardBook.In(dir);
			// the default pay is the quest's own - the base experience
			if (book.RewardFor(Quests.Shipwrecked).Experience != 75) return Say("    the default pay is not the base experience");
			// A FULL SET OF GEAR pays the armorer's set, THE RAID a sword and some meat
			if (book.RewardFor(Quests.AFullSetOfGear).Items.Count != Intro.Gear.SetIds.Count()) return Say("    the armorer's set is not the pay of A FULL SET OF GEAR");
			// Two items, the raid's sword and its meat.
			if (book.RewardFor(Quests.BanditRaid).Items.Count != 2) return Say("    the raid does not pay its sword and its meat");
			// and the Gamemaker's word is the pay
			book.Set(Quests.Shipwrecked, new QuestReward { Experience = 90, Coins = 7, Items = [new QuestRewardItem { ItemId = "x", Count = 2 }] });
			QuestReward paid = book.RewardFor(Quests.Shipwrecked);
			return (paid.Experience == 90 && paid.Coins == 7 && paid.Items.Count == 1)
				|| Say("    a pay set by the Gamemaker was not what the book gives");
		});
		return cut;
	}

	// ---------------------------------------------------- what they hand over

	private static ItemDatabase StoryLibrary()
	{
		// The mob database is loaded first because EnsureFood works from it to fill in the
		// library's food.
		MobDatabase mobs = new(Paths.Mobs); mobs.Load();
		ItemDatabase library = new(Paths.Items, true); library.Load(); library.EnsureFood(mobs);
		return library;
	}

	private static int GoodsChecks()
	{
		int cut = 0;
		cut += Check("goods: the chest looted hands over what the chest holds - the meals, the purse, the wooden roundshield (in the bag) and the wooden shortsword INTO THE HAND - to a bare character; the objective Wren releases hands over her raw meat; no other step hands anything over", () =>
		{
			ItemDatabase library = StoryLibrary();
			// Spending every coin after ClearForLoad leaves the purse at zero, so any coins
			// counted afterwards came from the chest.
			Player player = new(); player.ClearForLoad();
			player.TrySpend(player.Coins);
			// Hand gives back the lines told to the player, one for each thing handed over.
			List<string> told = StoryGoods.Hand(player, StoryKind.Step, "loot_the_chest", library, null, true);
			if (player.Coins != 120) return Say($"    the purse holds {player.Coins}, not the chest's 120");
			// The shortsword must end up wielded, not merely in the bag.
			if (player.Wielded?.Id != "forged_sword_3") return Say($"    the hand holds '{player.Wielded?.Id}', not the shortsword");
			// a cooked meal among the things
			if (!player.Inventory.Items.Any(i => i.Food is { Raw: false })) return Say("    no meal came with it");
			// the shield in the bag - not in the hand, not on the bar
			ItemDefinition? shield = player.Inventory.Items.FirstOrDefault(i => i.Id == "wooden_roundshield");
			// The shield counts only if it is in the inventory, is a shield, is not on the hotbar
			// and is not in the main hand.
			if (shield is null || !Shields.IsShield(shield) || player.Hotbar.IndexOf(shield) >= 0 || ReferenceEquals(player.Equipment.MainHand, shield)) return Say("    the roundshield did not come into the bag with it - or it came into the hand or onto the bar");
			if (told.Count != 4) return Say($"    {told.Count} lines told for a chest of four things");
			// The raw meat is counted before Wren's Give so that exactly two more can be expected
			// afterwards.
			int meatBefore = player.Inventory.Items.Where(i => i.Id == Intro.Supper.RawId).Sum(i => i.Count);
			StoryGoods.Hand(player, StoryKind.Give, "gather_wood", library, null, true);
			if (player.Inventory.Items.Where(i => i.Id == Intro.Supper.RawId).Sum(i => i.Count) != meatBefore + 2) return Say("    the raw meat at the door was not handed over");
			// nothing else is handed over from anywhere
			string before = string.Join(",", player.Inventory.Items.Select(i => i.Id + "x" + i.Count)) + "|" + player.Coins;
			// Each pair is a kind and objective with nothing attached, such as a Give for the
			// chest, a Step for the wood, a Start, and a Finish with no objective.
			foreach ((StoryKind at, string objective) in new[]
			{
				(StoryKind.Step, "kill_the_pack"), (StoryKind.Give, "loot_the_chest"),
				(StoryKind.Step, "gather_wood"), (StoryKind.Start, "loot_the_chest"), (StoryKind.Finish, ""),
			})
			{
				StoryGoods.Hand(player, at, objective, library, null, true);
			}
			string after = string.Join(",", player.Inventory.Items.Select(i => i.Id + "x" + i.Count)) + "|" + player.Coins;
			return after == before || Say("    a step that hands nothing over changed the bag");
		});
		cut += Check("goods: the linen and the cloth are taken - only by their steps, only what they ask for, through the game's own door (TrySpendMaterial) - and a bag that has not got them is told apart before the step is taken", () =>
		{
			ForgeMaterial linen = ForgeMaterial.LinenCream;
			var forScene = StoryGoods.Takes(StoryKind.Step, "bring_wren_the_linen");
			// Item1 is the material and Item2 is the count it asks for.
			if (!(forScene.Count == 1 && forScene[0].Item1 == linen && forScene[0].Item2 == 40)) return Say("    the linen is not forty");
			var forGear = StoryGoods.Takes(StoryKind.Step, "bring_the_armorer_the_cloth");
			if (!(forGear.Count == 2 && forGear[0].Item1 == linen && forGear[0].Item2 == 120
				&& forGear[1].Item1 == ForgeMaterial.FeltBlack && forGear[1].Item2 == 50))
			{
				return Say("    the cloth is not a hundred and twenty linen and fifty felt");
			}
			// The Give of the linen objective and an unrelated step must take nothing.
			if (StoryGoods.Takes(StoryKind.Give, "bring_wren_the_linen").Count != 0 || StoryGoods.Takes(StoryKind.Step, "kill_the_pack").Count != 0) return Say("    something else takes");
			// not enough - told apart before the step is taken
			ItemDatabase library = StoryLibrary();
			Player player = new(); player.ClearForLoad();
			if (StoryGoods.Has(player, forScene)) return Say("    an empty bag has forty linen");
			// The linen stock is found through its material id and then cloned into stacks.
			ItemDefinition? stock = library.Find(ItemDefinition.MaterialId(linen));
			if (stock is null) return Say("    no linen in the library");
			// Forty-five linen are split into stacks of at most MaxStack, and at least one each.
			// With a MaxStack of 20, the stacks would be 20, 20 and 5.
			for (int left = 45; left > 0; )
			{
				ItemDefinition s = stock.Clone(); s.Count = Math.Min(left, Math.Max(1, stock.MaxStack));
				left -= s.Count; player.GiveOrDrop(s);
			}
			// Forty-five covers the forty for Wren but not the hundred and twenty linen and fifty
			// felt for the armorer.
			if (!StoryGoods.Has(player, forScene) || StoryGoods.Has(player, forGear)) return Say("    the bag with forty-five linen was misjudged");
			// taken where the story asks
			StoryGoods.Hand(player, StoryKind.Step, "bring_wren_the_linen", library, null, true);
			// Forty taken from forty-five leaves five.
			return player.MaterialCount(linen) == 5 || Say($"    {player.MaterialCount(linen)} linen left of forty-five after forty were handed in");
		});
		return cut;
	}

	// ------------------------------------------------- what a scene writes

	private static int EditsChecks()
	{
		int cut = 0;
		cut += Check("scene edits: the blocks a scene writes are put back when it ends - the first time a cell is written is what it is put back to, a cell in a chunk not made is left, a cell changed back by someone else is not written again, and putting them back is not itself noted", () =>
		{
			// a chunk of the world, and the cells a scene writes onto it
			Dictionary<(int, int, int), BlockType> world = new()
			{
				[(1, 1, 1)] = BlockType.Stone,
				[(2, 1, 1)] = BlockType.Air,
				[(3, 1, 1)] = BlockType.Door,
			};
			// The first delegate given to SceneEdits reports whether a cell exists, and this cell
			// is the one it says does not.
			HashSet<(int, int, int)> gone = [(9, 9, 9)];		// a cell no chunk has - nothing is put there
			List<(int, int, int, BlockType)> written = [];
			// SceneEdits gets three delegates: whether a cell exists, the block now in a cell, and
			// a batch writer that the check also logs into written.
			SceneEdits edits = new(
				(x, y, z) => !gone.Contains((x, y, z)),
				(x, y, z) => world.GetValueOrDefault((x, y, z)),
				cells => { foreach ((int x, int y, int z, BlockType was) in cells) { world[(x, y, z)] = was; written.Add((x, y, z, was)); } });
			// Note runs before the world changes, so SceneEdits can read the block the cell held
			// before the write.
			void Write(int x, int y, int z, BlockType to)
			{
				edits.Note(x, y, z, to);
				if (!gone.Contains((x, y, z))) world[(x, y, z)] = to;
			}
			// written before the scene begins - not noted
			Write(0, 0, 0, BlockType.Stone);
			edits.Begin();
			Write(1, 1, 1, BlockType.Air);		// noted as stone, what it is put back to
			Write(1, 1, 1, BlockType.Stone);	// again - the first write is the one remembered
			Write(2, 1, 1, BlockType.Stone);	// then changed back by someone else - left as it is
			Write(3, 1, 1, BlockType.Air);		// then dug out before the scene ends - put back
			Write(9, 9, 9, BlockType.Stone);	// in a chunk not made - counted, nowhere
			world[(2, 1, 1)] = BlockType.Air;		// someone else's act, after the scene's tally
			int put = edits.End();
			// Traced: (1,1,1) was first noted as stone and is stone again, so it is not rewritten.
			// (2,1,1) was noted as air and is air again, so it is left. (9,9,9) has no chunk. Only
			// (3,1,1), noted as a door and now air, is written back, so one cell is put back and
			// End must leave noting off with no cells held.
			return (world[(1, 1, 1)] == BlockType.Stone && world[(2, 1, 1)] == BlockType.Air && world[(3, 1, 1)] == BlockType.Door
				&& world[(0, 0, 0)] == BlockType.Stone && put == 1 && written.Count == 1
				&& written[0] == (3, 1, 1, BlockType.Door) && !edits.Noting && edits.Count == 0)
				|| Say($"    {put} put back, wrote [{string.Join(",", written)}], door {world[(3, 1, 1)]}, rock {world[(2, 1, 1)]}");
		});
		cut += Check("scene edits: a world with no scene noted nothing - a block written outside a scene is the world's, not put back", () =>
		{
			Dictionary<(int, int, int), BlockType> world = new() { [(1, 1, 1)] = BlockType.Stone };
			// The writer throws if it is ever called, so End must find nothing to put back.
			SceneEdits edits = new((_, _, _) => true, (x, y, z) => world.GetValueOrDefault((x, y, z)),
				cells => throw new InvalidOperationException("nothing was to be written"));
			// Begin is never called, so this Note must record nothing.
			edits.Note(1, 1, 1, BlockType.Air);
			world[(1, 1, 1)] = BlockType.Air;		// the player's, outside any scene
			return (edits.Count == 0 && edits.End() == 0 && world[(1, 1, 1)] == BlockType.Air)
				|| Say("    a block written outside a scene was noted");
		});
		return cut;
	}
}
