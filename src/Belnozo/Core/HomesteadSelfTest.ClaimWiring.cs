/*
 * Checks that the homestead claim is wired up, both by reading the game's own source files and by
 * running claims against a fixed world. Source checks read a file with Read and cut out one
 * member's text with Between. Pins then requires each expected line to be present, and Ordered
 * requires one line to come before another. Live checks make their own ClaimHost over the shared
 * world, claim squares, and inspect what the keeper, planner, save system and map produce. Each
 * check is a lambda given to ClaimCheck with its title, and ClaimCheck's results are summed into
 * the count this method returns.
 */
using Belnozo.Entities;
using Belnozo.World;
using Features = Belnozo.World.Features;
using Homesteads = Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
	/// <summary>
	/// The claim's wiring, end to end: the office's order, the game's door and
	/// gates, giving up and renaming, the owed purse, the save, the map and the
	/// HUD, the experience dial and the achievement, the weather's bite and the
	/// desk's reach - read out of the sources and proven against a fixed world.
	/// </summary>
	private static int ClaimWiring()
	{
		// One world is built here and shared by every live check below; each check makes its own
		// host, so claims filed in one check are not seen by the next.
		TerrainGenerator world = EngineWorld();
		// Each ClaimCheck result is added to this total, which is returned at the end.
		int fails = 0;
		/* --- the office's own order, read out of HomesteadOffice.Claim ---------
		 * The gates, then a deed (the popup and the office each ask it), the
		 * reach, the wild, the ledger, the desk, the planned record the keeper
		 * says no to, and only then the record is taken and the deed spent, one
		 * ConsumeOne in the whole office. */
		fails += ClaimCheck("THE OFFICE'S ORDER (HR19): the gates, then a deed, the reach, the wild test, the ledger on the live store, the record, the keeper's own refusal - and only then the deed, ONCE (one ConsumeOne in the whole office), after the keeper has filed the land", () =>
		{
			string officeSource = Read("Core", "HomesteadOffice.cs");
			// Cutting from Claim's signature to the next member, StampOfNow, keeps the pins and
			// order checks inside Claim's body, so a matching line elsewhere in the office cannot
			// satisfy them.
			string claim = Between(officeSource, "public static ClaimResult Claim(", "private static WorldStamp StampOfNow");
			// Each tuple pairs a line that must appear with the message for when it does not.
			if (!Pins(claim,
				("MayClaimHere(host.Facts)", "the gates are not asked first"),
				("FindDeed(host.Player)", "the deed is not looked for"),
				("scene.Check(square)", "the wild test is not asked"),
				("host.Keeper.LedgerFor(rules)", "the ledger is not the live store's"),
				("host.Keeper.WouldKeep(record) || !host.Keeper.Upsert(record)", "the keeper is not asked before the deed is spent")))
			{
				// A step that is absent cannot be ordered, so the order walk below only runs once
				// every pinned line is found.
				return false;
			}
			// These are the steps in the order Claim must take them: the deed is consumed only
			// after Upsert has filed the record, and NoteHeld comes last.
			string[] orderedSteps =
			[
				"MayClaimHere(host.Facts)",
				"FindDeed(host.Player)",
				"double reach = rules.ClaimReach + host.ReachSlack;",
				"scene.Check(square)",
				"host.Keeper.LedgerFor(rules)",
				"ChooseDesk(host.Generator, rules, square, host.Feet)",
				"host.Keeper.Upsert(record)",
				"host.Player.ConsumeOne(deed);",
				"host.NoteHeld(held)",
			];
			// Comparing each step with the next is enough, because the chain of pairs fixes the
			// whole order: nine steps give eight checks.
			for (int i = 0; i + 1 < orderedSteps.Length; i++)
			{
				if (!Ordered(claim, orderedSteps[i], orderedSteps[i + 1], "the office's order is broken"))
				{
					return false;
				}
			}
			// This counts across the whole office file, not just Claim's slice, so a second
			// ConsumeOne anywhere fails the check. One call splits the text into two pieces, and
			// two pieces minus one gives 1.
			int consumes = officeSource.Split("ConsumeOne(").Length - 1;
			// When the count is wrong, Say's result becomes the check's result, carrying the count
			// in its line.
			return consumes == 1 || Say($"    the office consumes a deed in {consumes} places, not one");
		});
		/* --- the game's door, popup and claim, and the persistence around them --- */
		fails += ClaimCheck("THE GAME'S CLAIM (HR13-HR19, HR74, HR77): a right click with a deed opens the popup only after the gates (NOT HERE) and online is told the land office is shut; CLAIM runs the office and then plans the layer on a worker from a copy, pays the experience ONLY for a founding past the mark, earns PUT DOWN ROOTS for a founding, reveals the fog over the square and is saved once no screen is up; a wound shuts the popup and keeps the deed", () =>
		{
			string popup = Read("Core", "GameHomesteads.Claim.cs");
			// This is the body of OpenClaim, from its signature up to ClaimNow.
			string opened = Between(popup, "partial void OpenClaim()", "private HomesteadOffice.ClaimResult ClaimNow");
			// This is ClaimNow's body, up to HomesteadOfficeOpened.
			string ran = Between(popup, "private HomesteadOffice.ClaimResult ClaimNow", "partial void HomesteadOfficeOpened()");
			// The two Ordered calls require that the gates are asked before the popup gets its
			// session, and that the session exists before the Homestead screen opens.
			if (!Pins(opened,
				("if (Online)", "an online right click is not turned away"),
				("LandDeeds.NotOpenOnline", "the shut office is not said"),
				("HomesteadOffice.MayClaimHere(HomesteadFactsNow()) is { } why", "the popup does not ask the gates"),
				("Told(why);", "the refusal is not told"))
				|| !Ordered(opened, "HomesteadOffice.MayClaimHere(HomesteadFactsNow())", "_homestead.OpenClaim(", "the popup opens before the gates")
				|| !Ordered(opened, "_homestead.OpenClaim(", "OpenScreen(Screen.Homestead);", "the screen is opened before the popup has its session"))
			{
				return false;
			}
			// The Ordered pairs require that a refused result returns before any layer is planned,
			// and that experience is granted only after the office's Claim call.
			if (!Pins(ran,
				("HomesteadOffice.Claim(HomesteadHostNow, scene, square)", "the claim does not run the office"),
				("PrepareHomestead(result.Record!)", "the layer is not planned from the filed record's copy"),
				("if (result.PaysXp) GrantPlayXp(PlayXp.ForHomestead(_playXp.Rules));", "experience is not paid only when the founding passes the mark"),
				("if (result.Founded) _achievements.Earn(Achievements.PutDownRoots, _player);", "PUT DOWN ROOTS is not earned by a founding"),
				("_explored.Reveal(", "the fog is not revealed"),
				("_homesteadSaveDue = true;", "the claim is not saved"))
				|| !Ordered(ran, "if (!result.Ok) return result;", "PrepareHomestead(", "a refused claim plans a layer")
				|| !Ordered(ran, "HomesteadOffice.Claim(HomesteadHostNow, scene, square)", "GrantPlayXp(", "experience is paid before the office has said yes"))
			{
				return false;
			}
			/* HR13: the shut door, and a wound closes the popup and keeps the deed. */
			string homestead = Read("Core", "GameHomesteads.Claim.cs");
			// These pins search the whole file rather than a slice, so each line only has to exist
			// somewhere in it; the last pin looks in GameHomesteads.cs for the per-frame tick.
			return Pins(homestead,
				("_player.Hurt += _ =>", "a wound does not shut the popup"),
				("if (_screen == Screen.Homestead && _homestead.IsOpen) CloseScreen();", "the wound does not close the land screen"),
				("Autosave(\"HOMESTEAD\")", "the land is not saved"),
				("_screen == Screen.None && _homesteadLaying.Count == 0", "the save does not wait for no screen and the laying done"),
				("_landCard.Update(LandLabelAt(_player.Position), dt);", "the YOUR LAND card is not kept"),
				("partial void OpenClaim()", "OpenClaim has no body"),
				("partial void HomesteadOfficeOpened()", "the desk's page is not filled"),
				("partial void OnOwedRequested(Villager person)", "COLLECT has no body"),
				("partial void HomesteadsBuilt()", "the screens are not wired"),
				("partial void HomesteadClosed(Screen screen)", "the close has no body"))
				&& Pins(Read("Core", "GameHomesteads.cs"), ("TickHomesteadClaims(dt);", "the land's frame is not ticked"));
		});
		/* --- HR14: the body's own state, read from the game's own sources --- */
		fails += ClaimCheck("THE GAME'S GATES ARE THE BODY'S OWN STATE (HR14): the facts a claim is refused on are read from the player, each by name and none left at its default - dead from the player's life, swimming, riding, flying from the fly mode, asleep from the nap, underground from the dungeon the player is inside, a story scene or a world boss's fight from the commerce test, and the player's own probe - and the host hands them to the office as its Facts", () =>
		{
			string popup = Read("Core", "GameHomesteads.Claim.cs");
			// The slice ends at the summary comment that follows HomesteadFactsNow, so the pins
			// below only match the named arguments of the ClaimFacts it builds.
			string facts = Between(popup, "private ClaimFacts HomesteadFactsNow()", "/// <summary>Graves and parked machines");
			// Each fact is pinned with its source expression, so a fact that drops back to its
			// default, or is read from something else, fails.
			return Pins(facts,
				("Dead: !_player.IsAlive", "the dead are not refused"),
				("Swimming: _player.IsSwimming", "a swimmer is not refused"),
				("Riding: _player.Riding", "a rider is not refused"),
				("Flying: _player.FlyMode", "a flyer is not refused"),
				("Napping: Napping", "a sleeper is not refused"),
				("Underground: _dungeons.Inside is not null", "a body underground is not refused"),
				("ScriptedFight: ScriptedFightOn", "a story scene or a world boss's fight does not refuse"),
				("FightHolds: _player.FightHolds", "the player's own fight probe does not refuse"))
				&& Pins(popup, ("public ClaimFacts Facts => game.HomesteadFactsNow();", "the host does not hand the office the game's facts"));
		});
		/* --- HR25/HR26: givings-up and renames come back to the page ----------- */
		fails += ClaimCheck("THE GAME GIVES ONE SQUARE UP, AND RENAME COMES BACK TO THE DESK (HR25, HR26): the page's single-square door runs the office's GiveUpSquare for the homestead and the square named, and lays the changed land like a claim (planned on a worker from the filed copy, saved); Escape or CANCEL on the typed name returns to the Property Desk, and a desk left for RENAME comes back on the OWNED LAND page whichever desk it is", () =>
		{
			string source = Read("Core", "GameHomesteads.Claim.cs");
			// HomesteadsBuilt's body is cut first, and the event handlers are then cut out of it
			// between each subscription and the next.
			string built = Between(source, "partial void HomesteadsBuilt()", "partial void HomesteadClosed(Screen screen)");
			string giveUp = Between(built, "_properties.GiveUpSquareRequested +=", "_properties.CollectRequested +=");
			string rename = Between(built, "_properties.RenameRequested +=", "_homestead.RenameCancelled +=");
			string cancel = Between(built, "_homestead.RenameCancelled +=", "_homestead.RenameDone +=");
			// The opening slice runs up to the _reopenOnLand field, so it covers
			// HomesteadOfficeOpened, which must both read the flag and clear it.
			string opening = Between(source, "partial void HomesteadOfficeOpened()", "private bool _reopenOnLand;");
			// The give-up handler must lay the changed land only inside its outcome.Ok branch, and
			// the rename handler must set _reopenOnLand before it closes the desk.
			return Pins(giveUp,
				("HomesteadOffice.GiveUpSquare(HomesteadHostNow, id, new Lattice(", "the page's square is not given up by the office"),
				("_homesteadLaying.Enqueue(PrepareHomestead(outcome.Record!));", "the changed land is not laid like a claim"),
				("_homesteadSaveDue = true;", "the change is not saved"),
				("RefreshLandPage(outcome.Line);", "the page does not say what the office said"))
				&& Ordered(giveUp, "if (outcome.Ok)", "PrepareHomestead(", "a refused give-up of a square lays the land")
				&& Pins(cancel,
					("CloseScreen();", "the cancelled name does not close the typed name"),
					("OpenBench(Items.BenchKind.Office);", "the cancelled name does not return to the desk"))
				// HR26: a desk left for RENAME comes back on the OWNED LAND page.
				&& Pins(rename,
					("_reopenOnLand = true;", "a desk left for RENAME does not remember the page it was on"))
				&& Ordered(rename, "_reopenOnLand = true;", "CloseScreen();", "the page is remembered after the desk is closed")
				&& Pins(opening,
					("landPage: atALandDesk || backFromRename ||", "the desk does not come back on the land page after RENAME"),
					("_reopenOnLand = false;", "the page memory is never let go"));
		});
		/* --- HR81: the owed purse is told at a load and at a mayor ------------- */
		fails += ClaimCheck("THE OWNED PURSE AT A LOAD AND AT A MAYOR (HR81): the first frame of a world pays what is owed into the bag and tells where to collect the rest (the words are the spec's); COLLECT WHAT YOU ARE OWED at a mayor is the same door, heard only from a person who sells land and answered in his own voice; and a fight refuses it", () =>
		{
			string source = Read("Core", "GameHomesteads.Claim.cs");
			// TickHomesteadClaims is read up to LandLabelAt; the _homesteadOwedPaid flag pinned
			// below is what makes the load-time payout happen once per world.
			string ticked = Between(source, "private void TickHomesteadClaims(float dt)", "private string? LandLabelAt");
			// OnOwedRequested's body must turn away any person whose TypeId does not sell land
			// before anything else is done.
			string heard = Between(source, "partial void OnOwedRequested(Villager person)", "partial void HomesteadsBuilt()");
			if (!Pins(ticked,
				("if (!_homesteadOwedPaid && _player.IsAlive)", "the purse is not paid once a world"),
				("HomesteadOffice.Collect(HomesteadHostNow)", "the load does not collect"),
				("HomesteadOffice.OwedLine(", "the rest is not told where to collect")))
			{
				return false;
			}
			if (!Pins(heard,
				("if (!LandDeeds.SoldBy(person.TypeId)) return;", "a forged press from a person who sells no land is heard"),
				("FightCommerce.Words", "a fight does not refuse COLLECT"),
				("HomesteadOffice.Collect(HomesteadHostNow)", "COLLECT is not the office's door"),
				("_dialogue.Said(", "the person does not answer")))
			{
				return false;
			}
			// A live call, not a source pin. Goods of 3 deeds and 400 stone must produce exactly
			// this line, word for word.
			string said = HomesteadOffice.OwedLine(new HomesteadOffice.Goods(3, 400, []));
			return said == "YOU ARE OWED 3 DEEDS AND 400 STONE - COLLECT THE REST AT A MAYOR OR YOUR PROPERTY DESK"
				|| Say("    the words are '" + said + "'");
		});
		/* --- the home save: the land layer comes back exactly, laid before ground */
		fails += ClaimCheck("THE LAND IS SAVED AND LAID BEFORE GROUND (HR33, HR76): a claimed homestead goes through the save and comes back whole (record, purse, high-water mark), and a fresh load lays its layer - one square feature a square and ONE prop feature whose first prop is the Property Desk standing at the founding square's spot", () =>
		{
			// The second claim lies one span east of the first; the checks below expect one record
			// holding two squares, with a high-water mark of 1.
			HomesteadSelfTest.ClaimHost host = new(world, 3);
			Homesteads.SquareKey first = DrySquares(world)[0];
			ClaimIn(host, first);
			ClaimIn(host, East(first, host.Rules.Span));
			// A purse is set by hand so that its deeds, stone and single asset can be checked
			// after the round trip.
			host.Keeper.SetOwed(new Homesteads.HomesteadOwed
			{
				Deeds = 2, Stone = 77, Assets = ["chair_a"],
			});
			List<Homesteads.HomesteadRecord> savedLand = new List<Homesteads.HomesteadRecord>();
			List<Homesteads.SavedPlan> savedPlans = new List<Homesteads.SavedPlan>();
			// CaptureTo fills the two lists and hands back the purse and the high-water mark,
			// which all go into one SaveData.
			host.Keeper.CaptureTo(savedLand, savedPlans, out Homesteads.HomesteadOwed? owed, out int heldMost);
			// The data goes out to JSON and back, so only what serialisation keeps survives into
			// the fresh keeper.
			SaveData? back = SaveSystem.FromJson(SaveSystem.ToJson(new SaveData
			{ Homesteads = savedLand, HomesteadPlans = savedPlans, HomesteadOwed = owed, HomesteadsHeldMost = heldMost }));
			// A null read-back fails the check before the fresh keeper is built.
			if (back is null)
			{
				return Say("    the save did not read back");
			}
			// The fresh keeper starts empty and is filled only from what came back from the save.
			HomesteadKeeper fresh = new();
			fresh.RestoreFrom(back.Homesteads, back.HomesteadPlans, back.HomesteadOwed,
				back.HomesteadsHeldMost);
			// The same first record is taken from the original keeper and from the restored one,
			// so SameAs compares like with like.
			Homesteads.HomesteadRecord heldAfter = host.Keeper.Of(0L)[0];
			Homesteads.HomesteadRecord heldBack = fresh.Of(0L)[0];
			// Restoring must keep the whole record, the purse's 2 deeds, 77 stone and one asset,
			// and a high-water mark of 1.
			if (!heldAfter.SameAs(heldBack) || fresh.Owed.Deeds != 2 || fresh.Owed.Stone != 77
				|| fresh.Owed.Assets.Count != 1 || fresh.HeldMost != 1)
			{
				return Say("    a claimed homestead did not come back whole from a save");
			}
			/* And a fresh load lays its layer before ground: one square feature a
			 * square, one prop feature for the homestead, whose first prop is the
			 * desk standing at the founding square's own spot. */
			List<Features.WorldFeature> planned = Homesteads.HomesteadPlanner.Plan(heldBack,
				world, Homesteads.ShippedPlans.Instance);
			// Two squares were claimed, so exactly two square features must come out.
			int squares = planned.OfType<Homesteads.HomesteadSquareFeature>().Count();
			if (squares != 2)
			{
				return Say($"    {squares} square features for two squares");
			}
			List<Features.VillagePropFeature> propFeatures =
				planned.OfType<Features.VillagePropFeature>().ToList();
			// There must be one prop feature with at least one prop, because the desk is read from
			// its first prop.
			if (propFeatures.Count != 1 || propFeatures[0].Props.Count < 1)
			{
				return Say("    the layer holds no prop feature with the desk");
			}
			Features.VillagePropFeature.Placed desk = propFeatures[0].Props[0];
			// The desk stands at the founding corner plus the record's desk offset; a founder x of
			// 1000 with a desk x of 100 gives 1100. Its asset must also map back to the Office
			// bench.
			return desk.AssetId == Items.Benches.AssetOf(Items.BenchKind.Office)
				&& Items.Benches.KindOf(desk.AssetId) == Items.BenchKind.Office
				&& desk.X == heldBack.FounderX + heldBack.Desk.X
				&& desk.Z == heldBack.FounderZ + heldBack.Desk.Z
				|| Say($"    the first prop is {desk.AssetId} at ({desk.X}, {desk.Z}), not the Property Desk at the desk's spot");
		});
		/* --- HR21's map, and the HUD's banner and badges ------------------------ */
		fails += ClaimCheck("THE MAP AND THE BANNER (HR21, HR77): the map is handed the player's homesteads marked at the founding square's middle with their name and size, draws them in teal with a HOMESTEAD chip and counts them in a YOUR LAND legend entry; the HUD raises NAME - YOUR LAND (a card of its own under the village's) as the player steps onto a square, and the badge over a mayor follows the land switch", () =>
		{
			HomesteadSelfTest.ClaimHost host = new(world, 3);
			Homesteads.SquareKey square = DrySquares(world)[0];
			host.StandIn(square);
			// The claim's result is not checked here; the mark count below fails if nothing was
			// filed.
			HomesteadOffice.Claim(host, ClaimScene(host), square);
			/* The map's mark: the founding square's middle, named, counted. */
			IReadOnlyList<MapHomestead> marks =
				 Game.MarksOf(host.Keeper.Snapshot.Records, host.Rules.Span, 0L);
			if (marks.Count != 1)
			{
				return Say("    the map's mark is not the founding square's middle with its name");
			}
			MapHomestead mark = marks[0];
			// The mark sits at the square's minimum plus half the span. For example, a span of 200
			// with MinX 400 gives 500; integer division rounds down an odd span.
			if (!(mark.Mine && mark.Squares == 1 && mark.Name == "MY HOMESTEAD"
				&& mark.X == square.MinX + host.Rules.Span / 2 && mark.Z == square.MinZ + host.Rules.Span / 2))
			{
				return Say("    the map's mark is not the founding square's middle with its name");
			}
			string mapCode = Read("Core", "MapScreen.cs");
			string warm = Read("Core", "MapScreen.Warm.cs");
			string hud = Read("Core", "Hud.cs");
			// After the live mark, the map code must hold the teal colour, the drawing loop and
			// the chip, and the HUD must draw the land card after the village's title card.
			return Pins(mapCode,
				("internal static readonly Vector4 LandTeal", "the land has no colour"),
				("foreach (var land in Homesteads)", "the map does not draw the homesteads"),
				("\"HOMESTEAD\"", "the chip is not HOMESTEAD"))
				&& Pins(warm, ("(\"YOUR LAND\", LandTeal, Homesteads.Count(h => h.Mine).ToString()),", "the legend has no YOUR LAND"))
				&& Pins(hud,
					("public TitleCard? LandCard { get; set; }", "the HUD has no land card"),
					("if (LandCard is { } land) DrawLandCard(width, height, land);", "the land card is not drawn"),
					("public bool LandOpen { get; set; } = true;", "the HUD has no land switch"),
					("NpcBadges.For(villager.Type, villager.TypeId, LandOpen)", "the badge ignores the land switch"),
					("deed ? Icon.Deed : Icon.Weapon", "the held deed wears the journal's icon"))
				&& Ordered(hud, "DrawTitleCard(width, height, card);", "DrawLandCard(width, height, land);", "the land card is drawn under the village's");
		});
		/* --- HR74's dial and HR75's mark ----------------------------------------- */
		fails += ClaimCheck("THE DIAL AND THE ACHIEVEMENT (HR74, HR75): PlayXpRules.Homestead is 500 by default, a Gamemaker's dial pays what it says (and is capped), survives the PLAY XP file; PUT DOWN ROOTS is a Town achievement of difficulty 3 whose id is unique and which pays like any other of its difficulty", () =>
		{
			PlayXpRules rules = PlayXpRules.Default;
			// The default must be 500 both as the rule's value and as what ForHomestead pays.
			if (rules.Homestead != 500 || PlayXp.ForHomestead(rules) != 500)
			{
				return Say("    the dial's default is not 500");
			}
			if (PlayXp.ForHomestead(rules with { Homestead = 750 }) != 750)
			{
				return Say("    a Gamemaker's dial does not pay what it says");
			}
			// An int.MaxValue dial must clamp down to 20000.
			if ((rules with { Homestead = int.MaxValue }).Clamped().Homestead != 20000)
			{
				return Say("    the dial is not capped");
			}
			/* The file carries it from a save to a load. */
			string dir = Path.Combine(Path.GetTempPath(), "bw-homestead-c1-xp-" + Environment.ProcessId);
			Directory.CreateDirectory(dir);
			try
			{
				// One book saves a value of 600, and a second book opened on the same folder must
				// load 600 back.
				PlayXpBook book = PlayXpBook.In(dir);
				book.Set(rules with { Homestead = 600 });
				book.Save();
				PlayXpBook reread = PlayXpBook.In(dir);
				reread.Load();
				if (reread.Rules.Homestead != 600)
				{
					// Returning from inside the try still runs the finally, so the folder is
					// removed on failure too.
					return Say($"    the dial came back from the file as {reread.Rules.Homestead}");
				}
			}
			finally
			{
				try
				{
					// A failed delete is swallowed, so cleanup cannot replace the check's own
					// result with an exception.
					Directory.Delete(dir, true);
				}
				catch (IOException)
				{
				}
			}
			/* The achievement: its own Town id, difficulty 3, and a reward that is
			 * Achievements.DefaultReward's for that difficulty. */
			Items.Achievement? achievement = Items.Achievements.Find("town.homestead");
			// The achievement is looked up by its id; it must exist, be in the Town group, and
			// have difficulty 3.
			if (achievement is null || achievement.Group != Items.AchievementGroup.Town
				|| achievement.Difficulty != 3)
			{
				return Say("    PUT DOWN ROOTS is not a Town achievement of difficulty 3");
			}
			// The id must appear exactly once, and the distinct count across all ids must equal
			// the full count, so no achievement shares an id.
			if (Items.Achievements.All.Count(a => a.Id == "town.homestead") != 1
				|| Items.Achievements.All.Select(a => a.Id).Distinct().Count()
				!= Items.Achievements.All.Count)
			{
				return Say("    achievement ids repeat");
			}
			// The reward is taken from DefaultReward rather than from a value stored on the
			// achievement, and must come to 300 experience.
			return Items.Achievements.DefaultReward(achievement).Experience == 300
				|| Say("    PUT DOWN ROOTS does not pay what a difficulty-3 achievement pays");
		});
		/* --- HR72: every claimed column answers the point query the weather's
		 * bite asks, and the road ambush's ring stays off the land. ---------- */
		fails += ClaimCheck("THE LAND IS TORNADO-PROOF AND NOTHING STAGES ON IT UNASKED (HR72): every column of an owned square answers the planner's point query the weather's bite asks (a claimed column is refused), one column outside does not, and the weather keeper still hands that very query to the bite; the story's own scenes stay off the land by the wild test's margins (the camp's, the cleared strokes', the roads' - the road ambush's whole ring, slack and all, fits inside the road margin; the world boss and the raid are NOT walked on a claimed square)", () =>
		{
			HomesteadSelfTest.ClaimHost host = new(world, 3);
			Homesteads.SquareKey square = DrySquares(world)[0];
			// Without a filed claim there is no record to plan, so a refusal stops the check here.
			if (!ClaimIn(host, square).Ok)
			{
				return Say("    FLOOR: the claim was refused");
			}
			Homesteads.HomesteadRecord record = host.Keeper.Of(0L)[0];
			// A bare planner gets only this homestead's layer, so any feature the point query
			// finds comes from the claim.
			Features.FeaturePlanner probe = BareFeatures();
			probe.SetLayer(record.LayerKey,
				Homesteads.HomesteadPlanner.Plan(record, world, Homesteads.ShippedPlans.Instance));
			int span = host.Rules.Span;
			/* Every column of the square answers the point query. */
			Random scatter = new(31);
			for (int trial = 0; trial < 400; trial++)
			{
				// Next(span) returns 0 to span minus 1, so every sample lands inside the square,
				// from MinX to MinX plus span minus 1.
				int x = square.MinX + scatter.Next(span);
				int z = square.MinZ + scatter.Next(span);
				if (probe.At(x, z).Count == 0)
				{
					return Say($"    the column ({x}, {z}) of an owned square is not claimed: a funnel may bite it");
				}
			}
			/* One column outside the square does not. */
			foreach ((int outX, int outZ) in new[]
			{
				(square.MinX - 1, square.MinZ + 50),
				(square.MinX + span, square.MinZ + 50),
				(square.MinX + 50, square.MinZ - 1),
				(square.MinX + 50, square.MinZ + span),
			})
			{
				if (probe.At(outX, outZ).Count != 0)
				{
					return Say($"    the column ({outX}, {outZ}) just outside the land is claimed");
				}
			}
			/* The road ambush's ring, slack and all, fits inside what the wild test
			 * keeps off a road. */
			Homesteads.HomesteadRules landRules = host.Rules;
			// The ambush ring, 36 in world units, is converted to voxels to be compared with the
			// road margin.
			float ring = WorldScale.ToVoxels(36f);
			// The road half-width is rounded up, so a half-width of 2.5 counts as 3 on top of the
			// margin.
			double roadKept = landRules.RoadMarginVoxels + Math.Ceiling(landRules.RoadHalfWidth);
			// The ring must be strictly smaller; a ring equal to what is kept off the road fails.
			if (ring >= roadKept)
			{
				return Say($"    the road ambush's ring ({ring:0.#} voxels with its slack) reaches past what the wild test keeps off a road ({roadKept:0.#}): a fight could be staged on claimed land");
			}
			/* The weather keeper still hands this very query to the bite (HR72). */
			string weather = Read("Core", "WeatherKeeper.cs");
			// The weather keeper must hand FeatureAt to the bite, and VoxelWorld's FeatureAt must
			// be the same planner point query sampled above.
			return Pins(weather,
				("TornadoBite.Cells(_world, Overridden, _world.FeatureAt,", "the weather's bite no longer asks which columns are claimed"))
				&& Pins(Read("World", "VoxelWorld.cs"),
					("public bool FeatureAt(int wx, int wz) => _generator.Features.At(wx, wz).Count > 0;", "FeatureAt is not the planner's point query"));
		});
		/* --- the desk: the page's placeholders close once the desk is reached --- */
		fails += ClaimCheck("THE DESK IS REACHED FROM THE PAGE (HR20, HR21): a body within a bench's reach of a homestead's desk spot is AT ITS OWN DESK and one beyond is not; the page's row carries the squares on their lattice, the desk, and the numbers; and the popup's hold is the Gamemaker's own 0.7-second hold-to-confirm", () =>
		{
			/* A body just inside a bench's 4.5 of the desk's spot is at the desk,
			 * one a little further is not. */
			Homesteads.HomesteadRecord record = new() { Id = "hs_x", Name = "X", FounderX = 1000, FounderZ = -500 };
			record.Squares = [new Homesteads.Lattice(0, 0), new Homesteads.Lattice(0, 1)];
			record.Desk = new Homesteads.DeskSpot { X = 100, Z = 100 };
			record.Plan.Props.Add(new Homesteads.PlacedProp { Asset = "chair_a", X = 20, Z = 30 });
			record.Plan.Buildings.Add(new Homesteads.PlacedBuilding
			{ Plan = "cottage_small", X = 60, Z = 70, Suspended = true });
			// The two bodies stand 3.5 and 5.5 along x from the desk's absolute spot of 1100,
			// -400, on either side of the 4.5 reach.
			System.Numerics.Vector3 atDesk = new(
				record.FounderX + record.Desk.X + 4.5f - 1f, 130, record.FounderZ + record.Desk.Z + 0.5f);
			System.Numerics.Vector3 gone = new(
				record.FounderX + record.Desk.X + 4.5f + 1f, 130, record.FounderZ + record.Desk.Z + 0.5f);
			if (!(HomesteadOffice.AtOwnDesk(record, atDesk, 0f) && !HomesteadOffice.AtOwnDesk(record, gone, 0f)))
			{
				return Say("    the desk's reach is not a bench's 4.5");
			}
			/* The page's row: the squares on their lattice, the desk, the numbers. */
			LandRow row = HomesteadOffice.RowOf(record, ClaimBook, "TESTHOLM", "PLAINS", true);
			if (!(row.Squares == 2 && row.Buildings == 1 && row.Props == 1 && row.Suspended == 1
				&& row.Lattice.Count == 2 && row.DeskX == 100 && row.Span == 200 && row.AtOwnDesk))
			{
				return Say("    the page's row is not the record");
			}
			/* The popup's hold is the Gamemaker's own hold, not an instant button. */
			return Pins(Read("Core", "HomesteadScreen.Claim.cs"),
				("GmHold.Progress(\"claim-land\", x, y, w, h, PressClaim)", "CLAIM is not a GmHold hold"))
				|| Say("    the claim's hold is not the Gamemaker's 0.7-second hold");
		});
		// This is the sum of every ClaimCheck result above.
		return fails;
	}
}
