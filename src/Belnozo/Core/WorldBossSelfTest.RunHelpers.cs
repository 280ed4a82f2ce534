/*
 * Runs the world boss self tests. Run makes a temp folder with a unique name, passes it to Checks,
 * and deletes it afterwards whatever happens, then returns the number of failures. Checks loads a
 * Mob library in that folder and fills the holder objects whose methods are the checks. It runs
 * each check through Check, which prints pass or FAIL and counts a thrown exception as a failure.
 * The arena and the two blueprints are set on the holders only after the checks that don't use
 * them, so the order of the list matters. The helpers drive a WorldBossFight on to the grab or the
 * island, time the Mob forge's frames, and call a sculpt type's members by reflection.
 */
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.Core.WorldBoss;

namespace Belnozo.Core;

/// <summary>
/// The self tests for the world boss and its fight, each run as a named check
/// in a scratch folder of its own; the run gives back how many failed.
/// </summary>
public static partial class WorldBossSelfTest
{
	/// <summary>
	/// Gives back the total failure count; zero means every check that ran passed.
	/// </summary>
	public static int Run()
	{
		var failures = 0;
		// The first eight hex digits of a fresh GUID ("N" format has no dashes), so two runs
		// started together each get a folder of their own.
		var scratch = Path.Combine(Path.GetTempPath(), "belnozo_worldboss_" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(scratch);
		try
		{
			// Checks runs inside the try so that the folder is still removed if setup outside a
			// single Check throws; that exception then carries on out of Run once the finally has
			// run.
			failures += Checks(scratch);
		}
		finally
		{
			// A failed delete, such as a file still held open, is swallowed so it can't hide the
			// failure count already gathered.
			try { Directory.Delete(scratch, recursive: true); } catch { }
		}
		return failures;
	}

	/// <summary>
	/// Sums 0 or 1 from each Check, plus whatever counts CanvasChecks and the stage self test
	/// return.
	/// </summary>
	private static int Checks(string scratch)
	{
		var root = SourceRoot();
		// The library sits under this run's scratch folder, which is new, so what the checks find
		// in it comes only from what Load does there and not from an earlier run's files.
		var mobs = new MobDatabase(Path.Combine(scratch, "mobs"));
		mobs.Load();
		// The holders the checks are written on share the run's folders and library; the arena and
		// the two cards are handed them once they stand.
		var fight = new ixp { root = root, mobs = mobs, scratch = scratch };
		var bossChecks = new BossChecks { mobs = mobs, scratch = scratch };
		var patch = new Patch { mobs = mobs };
		var attempt = new Attempt { scratch = scratch };
		var wbFailures = 0;
		// The checks before the arena is built run while the holders' arena, boss and wing fields
		// are still unset, so they must not rely on them.
		wbFailures += Check("the Mob library seeds THE HOLLOW TEMPEST as a world boss - a card, four weak points (three faces and its heart), tentacles on both kinds of joint, faces lit in bone and crystal - and its SHARDWING flyer, add-only", fight.cibz);
		wbFailures += Check("a world boss's card and weak points go through the canvas and back whole (MobDesign), and the frame finds its crown face highest and keeps its heart out of the beams", fight.cica);
		wbFailures += Check("the round heads reach a library that holds an older factory cut - the fine cut or the snouted one: a factory DRAWING is told by its print (a dial turned does not change it, one cell does), it is REDRAWN keeping its name and every dial of its card, and a cut the Gamemaker has redrawn is left as it is", fight.cicb);
		wbFailures += Check("its three heads are DOGS' (the Gamemaker, 2026-10-06): each mouth stands out of the face on a snout, eight cells or more in front of its eyes, with the teeth burning in it, violet nostrils over it - and every lit cell of a face within the rig's reach of its mouth", bossChecks.CheckFaces);
		wbFailures += Check("its TENTACLES BEND ALONG THEIR LENGTH (the Gamemaker, 2026-10-06: \"The tentacles need to move and sway\"): every limb is cut into four links or more, each hung from the one before and overlapping it, and over a minute of the fight's sway every tip travels further than the stiff swing it replaced took it (six cells at the least), and further than its root", bossChecks.CheckTentacles);
		wbFailures += Check("as it MOVES its tentacles TRAIL behind it and writhe the harder (the Gamemaker, 2026-10-06: \"I need way more tenticle movement, like lots of movement as it moves\"): driven forward at full speed, the hanging tentacles' tips hang well back of where they hang standing still and sweep further over a minute - and no tip, an arm's beside the heads either, hangs forward of where it would", bossChecks.CheckTrailing);
		wbFailures += Check("no tentacle ever swings through a FACE: over a minute of the fight's sway no limb cell comes within three cells of a face's lit cells or within fourteen of a mouth, and over a minute of its fiercest (TentacleChain.DyingSway, as it dies, the guns done) none touches a face", bossChecks.CheckMouthsClear);
		wbFailures += Check("the vehicle library seeds the GUNSHIP - the biplane with a gatling on each lower wing - and every plane the world asks for is still the biplane", bossChecks.CheckGunship);
		wbFailures += Check("the Mob forge's WORLD BOSSES roster lists the world bosses and nothing else, CREATURES never lists one, NEW BOSS starts one that flies with a card, and START FIGHT saves it and asks for its fight", bossChecks.CheckForge);
		wbFailures += Check("the fight's kit is a skysteel piece for every slot, the musket with the heaviest shot that is not a pistol, the sword called god skimmy and a stack of lead balls", bossChecks.CheckKit);

		// x and z are 0.5, the middle of a block as LinkCenter reckons cells, and y is one above
		// the surface height of 400 given to the arena.
		var island = new Vector3(0.5f, 401f, 0.5f);
		// The arena is sized from a new WorldBossCard's SizeMetres, not from the seeded boss's own
		// card.
		var arena = WorldBossArena.For(new WorldBossCard().SizeMetres, island, surfaceY: 400);
		// The chained assignment gives all three holders the same arena instance.
		fight.arena = patch.arena = attempt.arena = arena;
		wbFailures += Check("the arena island's deck is flat grass out to near its rim, a fat lens of stone under it, its pillars on its flanks - never between the island's camera and the boss", fight.Arena);

		// The ids are the ones the first check expects the library to have seeded; both blueprints
		// are shared by the later checks through the holders.
		var boss = mobs.Find("hollow_tempest")!;
		var wing = mobs.Find("shardwing")!;
		fight.boss = patch.boss = attempt.boss = boss;
		fight.wing = patch.wing = wing;

		// From here on the checks follow the fight's order, from the air through the grab and the
		// island to the win, each on the holders filled above.
		wbFailures += Check("IN THE AIR the gatlings break its faces one by one while the gunship holds its fire on each, and with the last it is at HALF - and the grab begins", fight.SteelLimitsHoldForTheWholeFight);
		wbFailures += Check("a round on its HIDE does nothing but spark: an air spent firing into its body leaves the bar where it was", fight.TheBodyIsShotTooAndTheDeadSteelStaysDown);
		wbFailures += Check("the gatlings heat as they fire, LOCK at the top until they have cooled, and spin up before the first round", fight.FireHeldTooLongLocksTheGunsAndAGoodSixSecondsGivesThemOver);
		wbFailures += Check("THE LEASH: a gunship run off past its reach is taken in a beam and dragged back toward it, and let go well inside it", fight.AChainCludesHerAndPullsHerCrashwardOffTheHook);
		wbFailures += Check("its thrown stone and its beam wear down a gunship that holds still, the hull BREAKS at nothing and the air is lost - and begun again it is whole, with every face back", fight.SheFliesOffAndTheVigilBeginsAgain);
		wbFailures += Check("its FLYERS come out at the gunship, hunt it, and burst to the gatlings", fight.TheWingsCommeUpAndAreForcedDownAndHeIsHadOnTheDeck);
		wbFailures += Check("THE FIGHT'S SONGS (the Gamemaker, 2026-10-06: \"Add this song for the boss fight and when it ends transition into Tileted V1 and when that ends transition back to trumpets\"): with no song on its card it plays Trumpet Hop V3 then Tilted Instrumental V1, both shipped, and round again; a card's song is found by its path - a story-folder song the forge offers too (it was never found, and Shadow Protocol played) - and played alone; with nothing there, Shadow Protocol", fight.FightsAndClubsAlsoPlaySongsAtTheirOwnGain);
		wbFailures += Check("THE FLYERS MAKE PASSES (the Gamemaker, 2026-10-06: \"They seem to stick with the plane perfectly rather than chasing ... When they are fixed with the plane this is too hard\"): at a gunship flying a gentle weave they wheel out ahead of it and come at it head-on down its nose - in its sights for seconds on end - miss now and then, overshoot and come round again; they never ride along at one place beside it", fight.AFlyerIsNotSpareOnASlotAndGoesHeadOn);
		wbFailures += Check("a round into a FLYER is SEEN (the Gamemaker, 2026-10-06: \"we need bullet impacts on the little flying helpers\"): every round that finds one raises a strike for the game to draw - the round that bursts it too - and knocks it the way the round was going", patch.FlyersHitWhereTheVictimsRound);
		wbFailures += Check("its HEADS MOVE (the Gamemaker, 2026-10-06: \"We need [the heads] to whip attacks out or lean forward when they do a beem\"): each face's head is cut from its body on a neck behind its mouth - every lit cell of its face on it in it, nothing of a limb - a thrown stone WHIPS the head that threw it, further than the others move, a burning beam LEANS its head all the way in, its weak point goes where its head goes, and lying stunned its heads are still", patch.HeadsBindPerFaceAndTurnApart);
		wbFailures += Check("ON THE ISLAND it SPITS HOUNDS in place of its diving flyers (the Gamemaker, 2026-10-06: \"The flying enemies need swapped for ground enemies that ATTACK the player\"): out of its mouths, a few at a time, each coming down on a free spot of the deck - never on a pillar, never on the captain, inside the rim - never more on the deck than the card allows, and nothing ever flies over the island", patch.HoundsComeOffThePitAndCountToEight);
		wbFailures += Check("THE HOLLOW HOUND is what it spits: the library seeds it - the wolf's own body and its four leg joints, black with violet eyes, a white jaw and a violet ridge, aggressive, a fight's seed and no spawnable species - and the game stands a real creature where each lands, sets it on the captain, keeps it from every scene's sweep, counts the living into the fight, and calls them all off when the fight ends or the island begins again", patch.HoundIsHoundShaped);
		wbFailures += Check("ITS ABILITIES ARE HEARD (the Gamemaker, 2026-10-06: \"the island fight needs sound effects for the boss abilities\"): every sound it plays for what it does is heard at the range it is fought - none placed, the bank's placing falling silent at forty-five metres, but the gatlings at the ear - and the new ones are written: the spit, the landing, the slam's rolling shockwave, the rain's whistle, the ground splitting, and the hum held under every burning beam, which loops without a seam", attempt.HeardWhatItDoes);
		wbFailures += Check("THE GRAB holds the gunship in its beams, throws it, and it CRASHES on the arena where it should - and then the island's half begins, full, with the captain on the deck", attempt.TheGrabAndTheDriveLand);
		wbFailures += Check("ON THE ISLAND its attacks HIT a captain who stands still on the deck - a share of their health, and a throw", attempt.TheBloodlettersAreFelt);
		wbFailures += Check("IT BACKS AWAY in the air (the Gamemaker, 2026-10-06: \"backing up at a little slower than the plane's max speed\"): chased, it backs straight away from the gunship at 85 per cent of the gunship's best (38 m/s) and never faster; flown at flat out the gunship closes on it, while one at the fight's least speed (22 m/s) is held off as long as it has sky to back into; it hovers when the gunship is far off, and keeps to its sky out past the far rim - never over the deck, never on the real island's side", attempt.BacksAwayFromTheGunship);
		wbFailures += Check("ITS HOWL (the Gamemaker, 2026-10-06: \"If the plane gets too close have the boss do a massive howl to push it back\"): a gunship held inside the howl's reach of its heart sets it howling - the push straight away from it, out and a little up, easing to nothing over the howl - and not again until it has rested; one held at two hundred metres never hears it", attempt.TheHowlPushesTheGunshipAway);
		wbFailures += Check("THE STAIR (the Gamemaker, 2026-10-06): a few seconds into the island the card's number of pillars rises out of the deck one after another, each two blocks over the last - under the captain's own jump - with air between each and the next and more between the rest, every step turned off the one before (never three in a line), all on the deck; and the orb hangs over the highest only once the whole stair is up", attempt.TheStairIsClimbable);
		wbFailures += Check("the ORB brings it down: E out of its reach does nothing; from the top of the stair it is struck, flies at its face and BURSTS, and it FALLS STUNNED onto the far rim, the stair sinking away - only then can it be hurt, until it rises, comes again quicker, and a longer stair rises", attempt.TheOrbOpensTheStun);
		wbFailures += Check("struck down through enough stuns it is BEATEN: it shudders, BURSTS into its blocks, and the fight is won", attempt.TheFightCanBeWon);
		// These checks take the arena and boss as arguments, so each one is wrapped in a lambda
		// that captures them to fit Check's Func<bool>.
		wbFailures += Check("a death on the island loses it - nothing more thrown - and begun again its half is full, no stair up, the captain stood on the near half of the deck", () => CheckIsleLost(arena, boss));
		wbFailures += Check("falling off the island is a death there - AT ONCE (the Gamemaker, 2026-10-06: \"if the player jumps off the edge of the platform during the second scene its instant death\"): a step off the deck's edge is death the moment the feet are further under its top than its rim's bevel goes (it waited for eight metres of falling), and standing on the bevel at the lip is not", () => CheckFall(arena, boss));
		wbFailures += Check("THE GUNSHIP INTO THE GROUND (the Gamemaker, 2026-10-06: \"if the plane touches the ground it explodes and player dies including water (but in water it just sinks and its over)\"): flown into anything solid the air is lost at once, whatever the hull had left - in pieces, at a crash's strength; into water it goes under; and the game says when it has touched", () => CheckGround(arena, boss));
		// A method group with no arguments, so it goes to Check as it stands.
		wbFailures += Check("the game: START FIGHT unlocks everything, kits the captain out, raises the arena and puts them in the gunship; the fight is ticked, holds the view and the clock, takes its own deaths, refuses saves and autosaves, can be left from the pause menu, and puts the island and the kit back when it ends", CheckWiring);
		// Not wrapped in Check: these return their own failure counts, which are added straight to
		// the total.
		wbFailures += CanvasChecks(scratch);
		// The stage self test is given the same scratch folder and library as the checks above.
		wbFailures += WorldBossStageSelfTest.Run(scratch, mobs);
		return wbFailures;
	}

	/// <summary>The same card with a hull that nothing breaks.</summary>
	private static MobBlueprint Sturdy(MobBlueprint boss)
	{
		// The blueprint goes through MobDesign and back under the boss's own id, and the hull is
		// then raised on the blueprint that ToBlueprint returns.
		var sturdy = MobDesign.FromBlueprint(boss).ToBlueprint(boss.Id, boss, false);
		// A hull of a million keeps the gunship from breaking through the up to 24,000 ticks of
		// AtTheGrab, so the fight's stage moves on only through the weak points.
		sturdy.WorldBoss!.PlaneHull = 1_000_000f;
		return sturdy;
	}

	/// <summary>
	/// The fight fired at from above the arena's middle, at each unbroken weak
	/// point in turn, until the grab begins; null if it never does.
	/// </summary>
	private static WorldBossFight? AtTheGrab(MobBlueprint boss, WorldBossArena arena)
	{
		// Every call builds a new fight from a sturdy card, so the callers don't share any fight
		// state.
		var fight = new WorldBossFight(Sturdy(boss), null, arena, 11);
		// The gunship is held 26 metres over the arena's middle, converted to voxels so it matches
		// the arena's units.
		var captain = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26f), 0);
		// 24,000 ticks at 1/60 s each is 400 seconds of fight; the loop also stops as soon as the
		// stage leaves Air.
		for (var turn = 0; turn < 24_000 && fight.Stage == FightStage.Air; turn++)
		{
			// Takes the first unbroken weak point in list order, so the points are broken in that
			// order; -1 means all of them are broken, and the loop stops.
			var target = fight.WeakPoints.FindIndex(w => !w.Broken);
			if (target < 0) break;
			var aim = fight.WeakAt(target);
			// The frame stands at the captain's point with zero velocity and faces along the unit
			// vector from there to the weak point, which is also passed as the aim.
			var frame = new SkyFrame(
				captain,
				Vector3.Zero,
				Vector3.Normalize(aim - captain),
				true,
				aim,
				captain,
				captain,
				true);
			// One tick is one sixtieth of a second, with no input on the island side.
			fight.Tick(1f / 60f, frame, IsleFrame.None);
			// Clearing after each tick keeps one tick's events from being carried into the next.
			fight.ClearEvents();
		}
		// A fight that ran out of turns, or stopped with every weak point broken but no grab,
		// comes back as null.
		return fight.Stage == FightStage.Grab ? fight : null;
	}

	/// <summary>
	/// The fight carried on from the grab, for up to twelve seconds, until the
	/// island's half begins; null if it never does.
	/// </summary>
	private static WorldBossFight? AtTheIsle(MobBlueprint boss, MobBlueprint minion, WorldBossArena arena)
	{
		// Builds on AtTheGrab; if the grab never began, null is passed straight on.
		var fight = AtTheGrab(boss, arena);
		if (fight == null) return null;
		// 12 × 60 = 720 ticks, twelve seconds of fight at 1/60 s a tick, with no input in the air
		// or on the island.
		for (var turn = 0; turn < 12 * 60 && fight.Stage == FightStage.Grab; turn++)
		{
			fight.Tick(1f / 60f, SkyFrame.None, IsleFrame.None);
			fight.ClearEvents();
		}
		// Only a fight that has reached Isle is returned; one still in Grab after twelve seconds
		// gives null.
		return fight.Stage == FightStage.Isle ? fight : null;
	}

	/// <summary>
	/// For example, if Belnozo.slnx sits in /work/repo, this returns /work/repo/src/Belnozo.
	/// </summary>
	private static string SourceRoot()
	{
		var directory = new DirectoryInfo(AppContext.BaseDirectory);
		// This walks up from the build output until a folder holds Belnozo.slnx. If none does,
		// it falls back to the working folder, and the path it returns may not exist.
		while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
			directory = directory.Parent;
		return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
	}

	/// <summary>
	/// Always returns false, so a check can print its reason and fail in one statement, as in
	/// return Say("...").
	/// </summary>
	internal static bool Say(string why)
	{
		Console.WriteLine(why);
		return false;
	}

	/// <summary>
	/// Returns 1 for a failure and 0 for a pass or a check that was skipped.
	/// </summary>
	internal static int Check(string name, Func<bool> test)
	{
		// BW_CHECKONLY narrows the run to the checks whose name holds the word,
		// so a change can be watched alone without the rest of the list.
		var only = Environment.GetEnvironmentVariable("BW_CHECKONLY");
		if (!string.IsNullOrEmpty(only) && !name.Contains(only, StringComparison.OrdinalIgnoreCase))
			return 0;
		// A check that throws counts as failed instead of ending the run, so the checks after it
		// still run.
		bool ok;
		try { ok = test(); }
		catch (Exception ex)
		{
			Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
			// Only the first line of the stack trace is printed, trimmed; with no trace this
			// prints an empty line.
			Console.WriteLine(ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
			ok = false;
		}
		// Every check that runs prints one line, with its verdict before its name.
		Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
		return ok ? 0 : 1;
	}

	/// <summary>
	/// Builds a sculpt through its (int, int) constructor, with the same first argument every time
	/// and the given detail.
	/// </summary>
	private static object New(Type sculptType, int detail) => Activator.CreateInstance(sculptType, 0x1234, detail)!;

	/// <summary>
	/// Calls the type's public Box method with the six bounds, always in MobMaterial.HairBlack and
	/// with false as the last argument.
	/// </summary>
	private static void Box(Type sculptType, object sculpt, int x0, int x1, int y0, int y1, int s0, int s1) =>
		sculptType.GetMethod("Box")!.Invoke(sculpt, new object[] { x0, x1, y0, y1, s0, s1, MobMaterial.HairBlack, false });

	/// <summary>
	/// Calls the sculpt's public Cells and casts the result back to the list it returns.
	/// </summary>
	private static List<MobCellData> Cells(Type sculptType, object sculpt) =>
		(List<MobCellData>)sculptType.GetMethod("Cells")!.Invoke(sculpt, null)!;

	/// <summary>
	/// Calls the public FrontAt with a column's x and y and unboxes the int it returns.
	/// </summary>
	private static int FrontAt(Type sculptType, object sculpt, int x, int y) =>
		(int)sculptType.GetMethod("FrontAt")!.Invoke(sculpt, new object[] { x, y })!;

	/// <summary>
	/// The resolver's third parameter is an out parameter; reflection writes it back into the args
	/// array, so the blueprint is read from args[2] after Invoke.
	/// </summary>
	private static MobKind ResolvesTo(object keeper, MethodInfo resolve, string id, out MobBlueprint? print)
	{
		var args = new object?[] { id, new MobStatOverride(), null };
		var kind = (MobKind)resolve.Invoke(keeper, args)!;
		print = (MobBlueprint?)args[2];
		return kind;
	}

	/// <summary>
	/// Lays out and begins a 1920×1080 frame, then draws the forge; without a mouse the pointer is
	/// put at (-1, -1), outside the screen.
	/// </summary>
	private static void Shoot(UiRenderer ui, Widgets widgets, MobForgeScreen screen, Vector2? mouse = null)
	{
		GmTools.Layout(1920, 1080); ui.Begin(1920, 1080);
		widgets.BeginFrame(mouse ?? new Vector2(-1f, -1f));
		screen.Draw(1920, 1080);
	}

	/// <summary>
	/// The same frame as Shoot, always with the pointer outside the screen.
	/// </summary>
	private static void Headless(UiRenderer ui, Widgets widgets, MobForgeScreen screen)
	{
		GmTools.Layout(1920, 1080);
		ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1f, -1f));
		screen.Draw(1920, 1080);
	}

	/// <summary>
	/// Before the screen draws, squeeze adds that many 1×1 rects with an all-zero colour, so the
	/// screen's own drawing starts that far into the renderer's frame.
	/// </summary>
	private static void FrameHeadless(UiRenderer ui, Widgets widgets, MobForgeScreen screen, int squeeze = 0)
	{
		GmTools.Layout(1920, 1080);
		ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1f, -1f));
		for (var i = 0; i < squeeze; i++) ui.Rect(0, 0, 1f, 1f, Vector4.Zero);
		screen.Draw(1920, 1080);
	}

	// Where the forge's seconds go: the frame on a still block, a frame right
	// after an orbit drag, a frame right after a stroke, a frame right after a
	// cut.
	private static (double still, double dragging, double stroked, double cut) OpenAndTime(string label, MobBlueprint print, int strokeX, int strokeY, int pass, string dir, Func<Widgets, MobDatabase, MobForgeScreen> openForge, string? shots)
	{
		// Collecting first makes it less likely that garbage from earlier work is collected during
		// the timed frames.
		GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
		var ui = new UiRenderer();
		var widgets = new Widgets(ui);
		// Each label and pass gets its own library folder; for example "big boss" on pass 2
		// becomes mobs-big_boss-2.
		var library = new MobDatabase(Path.Combine(dir, "mobs-" + label.Replace(' ', '_') + "-" + pass));
		var screen = openForge(widgets, library);
		screen.OpenForChecks(print);
		screen.SliceForChecks = 32;
		// One stopwatch runs for the whole method, and each sample is the difference between two
		// Elapsed readings taken around the work.
		var clock = Stopwatch.StartNew();

		// a frame with the screen drawn, as the loop draws one
		void Shoot(Vector2? mouse = null)
		{
			GmTools.Layout(1920, 1080);
			ui.Begin(1920, 1080);
			widgets.BeginFrame(mouse ?? new Vector2(-1f, -1f));
			screen.Draw(1920, 1080);
		}

		double Elapsed() => clock.Elapsed.TotalMilliseconds;

		// Two frames are drawn untimed first, so one-time setup doesn't land in the first sample.
		Shoot(null);
		Shoot(null);

		var still = new List<double>();
		// Thirty frames, with the pointer moving 7 and 5 pixels each time, from (640, 430) at i =
		// 0 to (843, 575) at i = 29.
		for (var i = 0; i < 30; i++)
		{
			var t = Elapsed();
			Shoot(new Vector2(640f + i * 7, 430f + i * 5));
			still.Add(Elapsed() - t);
		}

		// the frames after an orbit drag
		var dragging = new List<double>();
		// Starts 8 pixels inside the canvas's corner, so the press lands on the canvas.
		var from = new Vector2(Gm.CanvasX + 8, Gm.BodyY + 8);
		screen.OnPointerMove(from);
		screen.OnPointerDown(from);
		// Twenty moves, each 6 and 2 pixels further from the press; every timed frame is then
		// drawn with the pointer at the press point.
		for (var i = 0; i < 20; i++)
		{
			screen.OnPointerMove(from + new Vector2(6f * (i + 1), 2f * (i + 1)));
			var t = Elapsed();
			Shoot(from);
			dragging.Add(Elapsed() - t);
		}
		// Released at 130 and 45 pixels from the press, beyond the last move of 120 and 40.
		screen.OnPointerUp(from + new Vector2(130f, 45f));

		// the frame after a stroke: iron laid along a run of cells
		screen.PickColourForChecks(MobMaterial.Iron);
		var stroked = new List<double>();
		_ = screen.DesignForChecks;
		// Twelve strokes along one row, from strokeX to strokeX + 11 at strokeY; each sample
		// covers the press, the release and the frame after them, with an untimed frame drawn
		// first.
		for (var i = 0; i < 12; i++)
		{
			Shoot(null);
			var at = screen.CellScreenForChecks(strokeX + i, strokeY);
			screen.OnPointerMove(at);
			var t = Elapsed();
			screen.OnPointerDown(at);
			screen.OnPointerUp(at);
			Shoot(null);
			stroked.Add(Elapsed() - t);
		}

		// the frame after a cut: cut a run of cells away
		var cut = new List<double>();
		// Cuts the same twelve cells the strokes just painted; each sample covers the right press
		// and the frame that follows it.
		for (var i = 0; i < 12; i++)
		{
			Shoot(null);
			var at = screen.CellScreenForChecks(strokeX + i, strokeY);
			var t = Elapsed();
			screen.OnPointerRightDown(at);
			Shoot(null);
			cut.Add(Elapsed() - t);
		}

		// Only the first two parts of the tuple are used, for the facet counts printed below.
		var (total, painted, _, _) = screen.FacetsPaintedForChecks;
		// The pass is added to the label only after the first pass, so a single run prints just
		// the label.
		Console.WriteLine($"    {label}{(pass > 1 ? $" (pass {pass})" : "")}, {print.Cells.Count:N0} blocks (fitted at {screen.ViewScaleForChecks:0.0} px a block, {painted:N0} of {total:N0} facets painted): " +
			$"a still frame {Fmt(still)}; an orbit frame that rebuilds {Fmt(dragging)}; a stroke and the frame after it {Fmt(stroked)}; a cut and its frame {Fmt(cut)}");

		// The screenshot is taken on the first pass only, and only when a folder for shots is
		// given, from a fresh frame.
		if (pass == 1 && !string.IsNullOrEmpty(shots))
		{
			Shoot(null);
			UiShot.Write(ui, 1920, 1080, Path.Combine(shots, "forge_" + label.Replace(' ', '_') + ".png"));
		}
		// Medians are returned, so one slow frame doesn't move the result the way it would move
		// the average printed above.
		return (Median(still), Median(dragging), Median(stroked), Median(cut));
	}

	private sealed partial class BossChecks
	{
		/// <summary>
		/// Set in Checks before any of this holder's checks run.
		/// </summary>
		public MobDatabase mobs = null!;
		public string scratch = null!;
	}

	private sealed partial class State
	{
		/// <summary>
		/// Filled by whoever builds this holder; BoxReachesFarCorner uses only scratch.
		/// </summary>
		public string scratch = null!;
		public string root = null!;

		// A box pressed near the fine canvas's far corner and dragged out past its edge holds its
		// corner at 127, 127, and the release fills the box to it.
		internal bool BoxReachesFarCorner()
		{
			// A folder of its own under scratch, so this check's libraries don't mix with the
			// run's shared one.
			var dir = Path.Combine(scratch, "forge-box");
			var ui = new UiRenderer();
			var widgets = new Widgets(ui);
			var mobs = new MobDatabase(Path.Combine(dir, "mobs"));
			mobs.Load();
			var items = new ItemDatabase(Path.Combine(dir, "items"), false);
			items.Load();
			var npcs = new NpcTypeDatabase(Path.Combine(dir, "npc-types"));
			npcs.Load();
			var forge = new MobForgeScreen(widgets, mobs, items, npcs);
			var drive = new ixo { ui = ui, widgets = widgets, screen = forge };
			forge.PickRosterForChecks(false, true);
			forge.StartNewForChecks();
			var boss = forge.DesignForChecks;
			// A design at detail 2 is what the check counts as the fine canvas; anything else
			// fails at once.
			if (boss == null || boss.Detail != 2) return Say("    NEW BOSS did not open the fine canvas");
			// The slice is read before any painting, and the fill below is counted on that same
			// slice.
			int slice = forge.SliceForChecks;
			forge.PickToolForChecks("Paint");
			forge.BoxForChecks = true;
			drive.cibu();
			var from = forge.CellScreenForChecks(120, 120);
			var corner = forge.CellScreenForChecks(127, 127);
			// Well past the corner, the way the far corner lies from the box's first cell.
			var past = corner + (corner - from) * 0.5f + new Vector2(MathF.Sign(corner.X - from.X), MathF.Sign(corner.Y - from.Y)) * 200f;
			forge.OnPointerMove(from);
			forge.OnPointerDown(from);
			drive.cibu(from);
			forge.OnPointerMove(past);
			drive.cibu(past);
			// The corner must be clamped to exactly (127, 127); a missing corner is reported as
			// none.
			if (forge.BoxCornerForChecks != (127, 127))
				return Say($"    dragged past the edge, the box's corner is {forge.BoxCornerForChecks?.ToString() ?? "none"}, not 127, 127");
			forge.OnPointerUp(past);
			// Counts the 8 × 8 block from 120 to 127 on both axes on the chosen slice; all 64
			// cells must be filled.
			int filled = 0;
			for (int x = 120; x <= 127; x++)
				for (int y = 120; y <= 127; y++)
					if (boss.Filled(x, y, slice)) filled++;
			return filled == 64 && boss.Filled(127, 127, slice)
				? true
				: Say($"    the release filled {filled} of the box's 64 cells on slice {slice}");
		}
	}

	private sealed partial class ixa
	{
		/// <summary>
		/// Set by whoever builds this holder before its checks run.
		/// </summary>
		public string scratch = null!;
	}

	private sealed partial class Patch
	{
		/// <summary>
		/// Only mobs is set when the holder is made; arena, boss and wing stay null until Checks
		/// sets them after the early checks.
		/// </summary>
		public MobDatabase mobs = null!;
		public WorldBossArena arena = null!;
		public MobBlueprint boss = null!;
		public MobBlueprint wing = null!;
	}

	private sealed partial class Attempt
	{
		/// <summary>
		/// Only scratch is set when the holder is made; arena and boss are set later in Checks,
		/// before this holder's checks run.
		/// </summary>
		public string scratch = null!;
		public WorldBossArena arena = null!;
		public MobBlueprint boss = null!;
	}

	/// <summary>Which face a lit cell is: the nearest weak point within the reach, -1 past every one.</summary>
	private sealed class FaceReach
	{
		public MobBlueprint boss = null!;
		/// <summary>
		/// Passed unchanged to NearestWeakPoint by FaceOf.
		/// </summary>
		public float reach;
		internal int FaceOf(MobCellData c) => NearestWeakPoint(boss, reach, c);
	}

	/// <summary>One face's mouth, and what its lit cells are to it: eyes over it, its bone teeth, its crystal nostrils.</summary>
	private sealed class FaceMouth
	{
		/// <summary>
		/// The mark every test below is measured against.
		/// </summary>
		public MobMarkData w = null!;
		internal bool IsEye(MobCellData c) => IsAbove(w, c);
		internal bool IsMouthCell(MobCellData c) => IsBoneBeside(w, c);
		internal bool IsNostril(MobCellData c) => IsCrystalOver(w, c);
	}

	/// <summary>A source file of the game, its line endings made \n, for the checks that read the code itself.</summary>
	internal static string ReadSource(params string[] parts) => ReadText(SourceRoot(), parts);

	/// <summary>
	/// With an even count this takes the upper of the two middle values; for example [1, 2, 3, 4]
	/// gives 3. An empty list throws.
	/// </summary>
	internal static double Median(List<double> samples)
	{
		var ordered = samples.OrderBy(v => v).ToList();
		return ordered[ordered.Count / 2];
	}

	/// <summary>
	/// Average and Max throw on an empty list, so every timing list passed here needs at least one
	/// sample.
	/// </summary>
	internal static string Fmt(List<double> samples) => $"median {Median(samples):0.0} ms, average {samples.Average():0.0}, worst {samples.Max():0.0}";

	// The middle of a link's cells - where that stretch of the limb is.
	internal static Vector3 LinkCenter(TentacleChain.Link l) =>
		l.Cells.Aggregate(Vector3.Zero, (sum, c) => sum + new Vector3(c.X + .5f, c.Y + .5f, c.S + .5f)) / l.Cells.Count;

	// A pillar's footprint on the deck: its middle, in blocks.
	internal static Vector2 PillarMiddle(WorldBossFight.Pillar q) => new(q.X + q.Size * 0.5f, q.Z + q.Size * 0.5f);
}
