/*
 * Runs a headless set of ability and creature-combat checks and adds up their failures.
 * RunAbilityChecks loads the animation library first. It then hands each check, a description plus
 * a parameterless bool method, to Check. Check runs it, counts a thrown exception as a failure,
 * prints pass or FAIL with the description and yields 0 or 1. RunMobFlinchChecks adds its flinch
 * checks to the same total. The flinch checks here that change combat tuning install a config
 * through CombatTuning.Swap and put the previous one back in a finally block, so their tuning does
 * not reach later checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>
/// Checks the abilities a boss teaches and the moves a creature fights with: learning and saving them,
/// when and how far a boss throws them, how a boss's own numbers override a move's, how statuses stack,
/// and how a hit makes a creature flinch. Headless; returns the number of failures.
/// </summary>
public static partial class AbilitySelfTest
{
	/// <summary>
	/// Returns the number of failed checks, so zero means everything passed. Checks run in the
	/// order listed and each runs even if an earlier one failed. Most are static methods of this
	/// class; a few are instance methods on a freshly built cgu object, one object per check.
	/// </summary>
	public static int RunAbilityChecks()
	{
		Console.WriteLine();
		Console.WriteLine("Abilities and the bosses that teach them");

		// Loaded before any check runs. The loader is given the sound bank's Has method as a
		// method group, not the bank itself.
		AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);

		// Each Check adds 0 for a pass and 1 for a fail, so this is a plain count of failed
		// checks.
		int failures = 0;
		failures += Check(
			"a new player knows no abilities and has no key bound to one",
			AbilitySelfTest.AbilitySkills);
		failures += Check(
			"learning an ability binds it to a free key, and learning it twice does not",
			AbilitySelfTest.LearnedAbilityBindsAFreeKey);
		failures += Check(
			"an ability survives a save, and an old save's bound key does not",
			AbilitySelfTest.AnAbilityIsSavedAndAnOldSaveClearsTheKey);
		failures += Check(
			"the skills board names every boss that teaches an ability, and says when none do",
			AbilitySelfTest.A7_TeachersNameOnlyTheBossesWhoTeachThePlayerTheirKind);
		failures += Check(
			"every ability has a drawing on the skills board, and so does a locked one",
			AbilitySelfTest.A8_EverySkillHasADrawingAndTheLockedPlateHasNone);
		failures += Check(
			"a skill set on Q or F wears its own drawing in the slot, the one the skills board shows",
			AbilitySelfTest.A9_AnAbilityCastsADrawingInsteadOfASilhouette);
		failures += Check(
			"a creature saves its reaching moves for a player it cannot simply bite",
			AbilitySelfTest.A10_ReachingMovesRunInsteadOfCowering);
		failures += Check(
			"a boss with every move on reaches for a player who keeps away - every retrieving move in turn, before it hurls anything",
			AbilitySelfTest.TheBruteOpensThenRetrievesWithEveryMoveOnce);
		failures += Check(
			"a boss holds its retrieving moves for the opening of a fight, and reaches for the player the moment it is over",
			AbilitySelfTest.A11_WildCreaturesDoNotWindUpAtTheirOpenings);
		failures += Check(
			"a boss takes its slowing and retrieving moves in turn all fight, and opens with none of them",
			AbilitySelfTest.TheGlareSkeletonThrowsItsCardAtTheDistanceItFights);
		failures += Check(
			"a boss throws a move as far as its own card says the move reaches",
			AbilitySelfTest.AShriekReachesTheRadiusItsCardGivesIt);
		failures += Check(
			"a leg never takes the weapon swing, whatever its order",
			AbilitySelfTest.LegStaysOutOfTheSwing);
		failures += Check(
			"an armed creature swings the player's own chain, shortened to its run - right-to-left, left-to-right, then its weapon's finisher, a one-handed weapon's four-blow chain included",
			AbilitySelfTest.BruteGripSwingsEveryWeapon);
		failures += Check(
			"the brute's arms hinge at the shoulder, and the forge refuses a joint with nothing beyond it",
			AbilitySelfTest.ShippedJointsHingeLimbs);
		failures += Check(
			"A FLOATING PIECE GOES WITH THE LIMB IT HANGS BEYOND (the Gamemaker, 2026-10-14, the brute's big floating fists): a lump beyond an arm's cut is that arm's, the hand on it is the weapon hand, a lump beyond no cut is body, the forge's prune keeps a held lump and sheds a stray one; A FIST WITH NO ARM - a joint marked in the air - takes the fist; and the shipped brute's two fists float free, each its own arm",
			AbilitySelfTest.BodyPartedShownByTheUnits);
		failures += Check(
			"THE FOREMAN (the Gamemaker, 2026-10-14): his own design with no weapon (\"his fists are his weapon\"), a lamp on his hat and two floating fists; a clip's armsBoth swings both fists the same way and armDrop lowers a floating fist but never an attached arm; and the creature's slam and leap both bring both fists down onto the ground at the moment they land",
			new cgu().aixy);
		failures += Check(
			"THE FOREMAN BRAWLS (the Gamemaker, 2026-10-14): \"His punches should come forward (one for each fist) and then a third attack is the fists slamming on the ground\" - every blow of his run but the last drives one fist out in front, the first fist and then the other, and the finisher swings both up and brings them down onto the ground; his body does not wheel round a sword's cut; and \"Let's have him grunt when he swings his fist\" - a giant's grunt, made, shipped, and on the COMBAT GRUNTS dial",
			new cgu().aiyb);
		failures += Check(
			"THE FOREMAN CHARGES ON HIS FISTS (the Gamemaker, 2026-10-28: \"both fists need to be touching the ground with him bent forward like he is leaning on them. Then his legs run and he moves fast across the floor\"): a brawler is handed its own cut of the charge (charge-brawl; every other creature keeps charge-mob) - both floating fists planted on the ground and hanging straight from the plant to the halt, the trunk bowed well past the usual limit all the way, the legs RUNNING (wide, and alternating), a big grunt gathering into the launch; and the rig bows the trunk about the HIPS, leaves the legs under it, and carries the planted fists ahead with the shoulders",
			AbilitySelfTest.TestBrawlerCharge);
		failures += Check(
			"THE FOREMAN'S CHARGE CROSSES THE FLOOR AND SPLITS IT (the Gamemaker, 2026-10-14: \"the charge is too slow\", \"have him give a big grunt when he charges\"; 2026-10-28: \"his legs run and he moves fast across the floor. Leaving a massive fissure behind as well as the fissue sound\"): thrown by his own driver at a player across his hall, the brawler's charge clip plays and he RUNS the whole of its run at a brawler's pace - five times his chase - on his fists, legs running, giving his big grunt and the fissure's own sound, and leaves a fissure behind him the length of the run, as wide as his shoulders, told to the clients; he stops dead at its halt, and the player he meets is thrown",
			AbilitySelfTest.TestBrawlerChargeRuns);
		failures += Check(
			"THE FOREMAN'S GROUND SLAM RAISES, PAUSES AND COMES DOWN HARD AND FAST (the Gamemaker, 2026-10-28: \"his fist needs to raise then pause for a half second the come down hard and fast\"): a brawler's cut of the slam hoists both fists over his head and holds them there for at least half a second, then brings them onto the ground inside an eighth of one - and lands the rings on the ground; other creatures keep their quick slam",
			new cgu().aiyl);
		failures += Check(
			"THE FOREMAN'S BIG GRUNT (the Gamemaker, 2026-10-14: \"have him give a big grunt when he charges\"): a designed creature's own voice has its _big companion, made and shipped and on the COMBAT GRUNTS dial, and bigVoice is a creature's cry no clip check asks the bank for",
			new cgu().aiym);
		failures += Check(
			"a creature takes a clip's telegraph from whichever side the humanoid clip drew it on",
			new cgu().aiyq);
		failures += Check(
			"in reach a boss swings first and on the interval it was set to, and a close move only rides on a landed blow",
			new cgu().aiyr);
		failures += Check(
			"a sized-up boss bites a player standing where its arm reaches, and the arm it is drawn with swings the weapon",
			AbilitySelfTest.Playing);
		failures += Check(
			"every move offers the dials it actually has, and none it does not",
			AbilitySelfTest.DialTable);
		failures += Check(
			"a boss's own shackle holds longer, slows harder and reaches further than the move's own",
			AbilitySelfTest.DialledShackle);
		failures += Check(
			"a light slow landing on a heavy one never holds the heavy one past its own clock",
			AbilitySelfTest.ClipCases);
		failures += Check(
			"a shackle's slow ends with its chain, and takes no other slow with it",
			AbilitySelfTest.ChainSlowOnDeath);
		failures += Check(
			"statuses stack each on its own clock: two burns burn as the hotter while it runs, and a slow landing every blow keeps one entry",
			AbilitySelfTest.BurnStacking);
		failures += Check(
			"a shriek sends a train of rings out of the mouth, flying the way the caster faces and widening to the end of its reach",
			AbilitySelfTest.WailCases);
		failures += Check(
			"every ability a boss is set to teach is one the game actually has",
			AbilitySelfTest.BossTeachings);
		// The flinch checks return their own failure count, which joins the same total.
		failures += RunMobFlinchChecks();

		// The summary line is printed after every verdict line, and the count it reports is the
		// value returned.
		Console.WriteLine(failures == 0 ? "All ability checks passed." : $"{failures} ability check(s) FAILED.");
		return failures;
	}

	/// <summary>A new player knows nothing, and neither key wears anything.</summary>
	private static bool AbilitySkills()
	{
		// The tier table must be empty too, not just the learned list: a tier with no learned
		// ability would also mean the player is not new.
		var player = new Player();
		if (player.Learned.Count != 0 || player.AbilityTiers.Count != 0)
		{
			Console.WriteLine($"    a new player already knows {string.Join(", ", player.Learned)}");
			return false;
		}
		if (player.SkillF.Length != 0 || player.SkillQ.Length != 0)
		{
			Console.WriteLine($"    a new player wears '{player.SkillF}' on F and '{player.SkillQ}' on Q");
			return false;
		}
		return true;
	}

	/// <summary>
	/// The first ability learned takes F, the second Q, a third neither; the same ability learned again
	/// is no lesson and takes no key.
	/// </summary>
	private static bool LearnedAbilityBindsAFreeKey()
	{
		var player = new Player();
		// LearnAbility's bool is the lesson itself. The second call must return false and leave
		// the keys as the first call set them.
		bool first = player.LearnAbility("shriek");
		bool again = player.LearnAbility("shriek");
		if (!first || again || player.SkillF != "shriek" || player.SkillQ.Length != 0)
		{
			Console.WriteLine($"    learned once ({first}) and again ({again}): F wears '{player.SkillF}', Q '{player.SkillQ}'");
			return false;
		}
		// With F already taken by shriek, shackle should land on Q. Leap finds no free key but
		// must still be known, which makes the count three.
		player.LearnAbility("shackle");
		player.LearnAbility("leap");
		if (player.SkillF != "shriek" || player.SkillQ != "shackle" || player.Learned.Count != 3 || !player.Knows("leap"))
		{
			Console.WriteLine($"    three abilities learned: F wears '{player.SkillF}', Q '{player.SkillQ}', known {string.Join(", ", player.Learned)}");
			return false;
		}
		return true;
	}

	/// <summary>
	/// An ability learned, its tier and its key come back through a save; a save that wears a key for an
	/// ability it never knew loads with the key empty.
	/// </summary>
	private static bool AnAbilityIsSavedAndAnOldSaveClearsTheKey()
	{
		var player = new Player();
		// Taught straight at tier 3, so the round trip has to keep a tier other than the starting
		// one, not just the name.
		player.TeachAbility("shriek", 3);
		// Goes through Capture, ToJson and FromJson and then Restore on a fresh player, so the
		// data crosses the full JSON round trip. The null-forgiving operator assumes FromJson
		// gives back a value for JSON that ToJson produced.
		var data = SaveSystem.FromJson(SaveSystem.ToJson(SaveSystem.Capture(player, 0, 0, 1, 1, "Abilities", [], null, 16)))!;
		var back = new Player();
		SaveSystem.Restore(data, back);
		if (!back.Knows("shriek") || back.TierOf("shriek") != 3 || back.SkillF != "shriek")
		{
			Console.WriteLine($"    saved knowing shriek at tier 3 on F, loaded knowing {string.Join(", ", back.Learned)} (tier {back.TierOf("shriek")}), F '{back.SkillF}'");
			return false;
		}
		// Reuses the captured data as a save that knows no abilities but still has leap on Q.
		// Restore must leave both keys empty, which includes F even though F held shriek before.
		data.Player.Abilities = new List<string>();
		data.Player.SkillQ = "leap";
		var old = new Player();
		SaveSystem.Restore(data, old);
		if (old.SkillF.Length != 0 || old.SkillQ.Length != 0)
		{
			Console.WriteLine($"    an old save knowing nothing loaded wearing '{old.SkillF}' on F and '{old.SkillQ}' on Q");
			return false;
		}
		return true;
	}

	/// <summary>
	/// Wraps one check: it runs the delegate and prints its verdict indented under any detail lines
	/// the check printed itself.
	/// </summary>
	private static int Check(string what, Func<bool> run)
	{
		bool passed;
		// An exception counts as a failure and its type and message are printed, so one throwing
		// check does not stop the checks after it.
		try { passed = run(); }
		catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); passed = false; }
		Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + what);
		return passed ? 0 : 1;
	}

	/// <summary>
	/// Creatures flinch: half of every hit that finds them, half a second frozen, at most one hit in a row;
	/// never a boss, never a burn with nobody behind it, and never the blow that kills them; the world's dice
	/// untouched by it. A flinch takes a swing or a special move in its telegraph back to its start, holds an
	/// archer's fire, and stops a running creature dead while a blow's knockback still carries it back. A hit
	/// always stops a swing in its telegraph, but once in five seconds at the most, and never a boss's.
	/// </summary>
	private static int RunMobFlinchChecks()
	{
		// Starts from zero and adds each Check's 0 or 1. The last check's trailing semicolon sits
		// on its own line so that new checks can be added above it.
		return 0
			+ Check(
				"a hit makes a creature flinch half the time - never the hit after a flinch, never a boss, never a burn, never a killing blow - and on its own dice",
				AbilitySelfTest.AHitMakesACreatureFlinch)
			+ Check(
				"a flinch takes a swing in its telegraph back to the start: nothing lands while it is frozen, and the same blow is wound up again after - with a sword in the hand, and with a micro sword in each",
				AbilitySelfTest.AFlinchStopsASwingInItsTelegraph)
			+ Check(
				"a flinch stops a special move in its telegraph and throws it again from the top; a move already landing is cut short and not thrown again",
				new FlinchCheck().Run)
			+ Check(
				"a flinching archer holds its fire: hit as its shot comes due, it neither aims nor shoots while frozen, and shoots again after",
				AbilitySelfTest.AFlinchingArcherHoldsItsFire)
			+ Check(
				"a hit always stops a swing in its telegraph - never on the dice - but once in five seconds at the most, and never a boss's",
				AbilitySelfTest.ASwingStopsOnlyOnceInFiveSeconds)
			+ Check(
				"a flinch stops a running creature dead where it stands, but the blow's knockback still carries it back",
				AbilitySelfTest.AFlinchStopsARunningCreaturesChase)
			;
	}

	private static bool AHitMakesACreatureFlinch()
	{
		var shipped = new CombatConfig();
		// These are exact float comparisons. 0.5 can be stored exactly as a float, so the shipped
		// defaults either match or differ.
		if (shipped.MobFlinchChance != 0.5f || shipped.MobFlinchSeconds != 0.5f || shipped.MobFlinchCooldownHits != 1)
		{
			Console.WriteLine($"    the flinch ships at {shipped.MobFlinchChance:P0} for {shipped.MobFlinchSeconds} s, {shipped.MobFlinchCooldownHits} hit(s) between - not 50%, 0.5 s and one");
			return false;
		}

		// Swap returns the config it replaced. Installing a fresh one means the rolls below use
		// default tuning whatever an earlier check left behind, and the finally block puts the old
		// config back.
		CombatConfig saved = CombatTuning.Swap(new CombatConfig());
		try
		{
			var floor = new FlinchFloor();
			var walker = new Player();
			float freeze = shipped.MobFlinchSeconds;

			// A hit straight after a flinch is counted apart from the others. The flinch rate is
			// measured only over hits that were free to roll.
			int rolls = 0;
			int flinched = 0;
			int afterFlinch = 0;
			int flinchedAfterFlinch = 0;
			// 1200 creatures with six hits each is 7200 hits. Each creature is seeded with its own
			// index, so the run repeats exactly.
			for (int i = 0; i < 1200; i++)
			{
				// A separate spot for each creature, 3 voxels apart, so neighbours on the grid
				// stay apart.
				var mob = new Mob(MobKind.Brute, FlinchFeet(i), 1, new Random(i), null);
				bool justFlinched = false;
				for (int hit = 0; hit < 6; hit++)
				{
					// Time moves 0.1 s between hits. Froze accepts only a freeze within 1/60 s of
					// the full length, so a freeze that has been running down does not count as a
					// new one.
					mob.Update(floor, 0.1f, walker, false);
					mob.ApplyDamage(0.01f, Vector3.Zero, walker);
					bool froze = Froze(mob, freeze);
					// The hit after a flinch never counts as a roll. If it froze, that breaks the
					// one-hit gap, not the rate.
					if (justFlinched)
					{
						afterFlinch++;
						if (froze)
							flinchedAfterFlinch++;
						justFlinched = false;
					}
					else
					{
						rolls++;
						if (froze)
						{
							flinched++;
							justFlinched = true;
						}
					}
				}
			}

			// Bosses, attacker-less burns and killing blows get separate creatures. That way one
			// case's freeze or death cannot hide another's.
			int bossFlinches = 0;
			int burnFlinches = 0;
			int killFlinches = 0;
			for (int i = 0; i < 300; i++)
			{
				// The offsets 5000, 6000 and 7000 give spots that no creature in the first loop
				// uses. For example, 5000 maps to column 53 and row 51, that is (259.5, 65,
				// 253.5).
				var boss = new Mob(MobKind.Brute, FlinchFeet(5000 + i), 1, new Random(i), null) { IsBoss = true };
				var burnt = new Mob(MobKind.Brute, FlinchFeet(6000 + i), 1, new Random(i), null);
				var killed = new Mob(MobKind.Brute, FlinchFeet(7000 + i), 1, new Random(i), null);
				for (int hit = 0; hit < 4; hit++)
				{
					boss.ApplyDamage(0.01f, Vector3.Zero, walker);
					// A null attacker stands for damage with nobody behind it, such as a burn.
					burnt.ApplyDamage(0.01f, Vector3.Zero, null);
					if (boss.FlinchFor > 0f)
						bossFlinches++;
					if (burnt.FlinchFor > 0f)
						burnFlinches++;
				}
				// Health plus one is always enough to kill, so any freeze on this creature came
				// from the blow that killed it.
				killed.ApplyDamage(killed.Health + 1f, Vector3.Zero, walker);
				if (killed.FlinchFor > 0f)
					killFlinches++;
			}

			// Both generators start from the same seed. They stay in step only if nothing but
			// building the creatures draws from the shared one.
			var shared = new Random(99);
			var untouched = new Random(99);
			List<Mob> herd = Enumerable.Range(0, 50).Select(i => HerdMob(i, shared)).ToList();
			// Advances the twin by one draw per creature. This assumes building a creature takes
			// exactly one draw from the dice it is given.
			for (int i = 0; i < herd.Count; i++)
				untouched.NextDouble();
			int herdFlinches = 0;
			foreach (Mob mob in herd)
			{
				for (int hit = 0; hit < 4; hit++)
				{
					mob.ApplyDamage(0.01f, Vector3.Zero, walker);
					if (Froze(mob, freeze))
						herdFlinches++;
				}
			}
			// Once the hits have landed, the next draws from both must still agree. A flinch
			// rolled on the shared dice would have moved it ahead of its twin.
			bool diceUntouched = shared.Next() == untouched.Next() && shared.NextDouble() == untouched.NextDouble();

			// Minimum sample sizes: too few rolls, too few hits after a flinch, or no herd flinch
			// at all would leave the checks below proving nothing. Such a run is a failure of its
			// own, marked FLOOR.
			if (rolls < 3000 || afterFlinch < 500 || herdFlinches == 0)
			{
				Console.WriteLine($"    FLOOR: {rolls} rolls, {flinched} flinched, {afterFlinch} hits after a flinch, {herdFlinches} flinches in the herd");
				return false;
			}

			double rate = (double)flinched / rolls;
			// Four standard deviations of a proportion at p = 0.5. With 3600 rolls this is 4 ×
			// √(0.25/3600) ≈ 0.033, so a rate anywhere from about 46.7% to 53.3% passes.
			double slack = 4d * Math.Sqrt(0.25 / rolls);
			var faults = new List<string>();
			if (Math.Abs(rate - shipped.MobFlinchChance) > slack)
				faults.Add($"{rate:P1} of {rolls} hits flinched, not {shipped.MobFlinchChance:P0}");
			// Any flinch straight after a flinch fails, matching the shipped gap of one hit.
			if (flinchedAfterFlinch > 0)
				faults.Add($"{flinchedAfterFlinch} of {afterFlinch} hits straight after a flinch flinched again");
			if (bossFlinches > 0)
				faults.Add($"a boss flinched {bossFlinches} time(s)");
			if (burnFlinches > 0)
				faults.Add($"a burn with nobody behind it froze a creature {burnFlinches} time(s)");
			if (killFlinches > 0)
				faults.Add($"{killFlinches} killing blow(s) froze the creature they killed");
			if (!diceUntouched)
				faults.Add("hitting creatures drew on the dice the world shares");

			// Every fault is printed, not just the first, so one run shows all the cases that went
			// wrong.
			foreach (string fault in faults)
				Console.WriteLine("    " + fault);
			if (faults.Count == 0)
				Console.WriteLine($"    {flinched} of {rolls} hits flinched ({rate:P1}); none of the {afterFlinch} straight after a flinch, "
					+ "no boss, no burn, no killing blow; the world's dice untouched");
			return faults.Count == 0;
		}
		finally
		{
			CombatTuning.Swap(saved);
		}
	}

	private static bool AFlinchStopsASwingInItsTelegraph()
	{
		// The non-short-circuit & runs both weapon cases, so each one prints its result even when
		// the first fails.
		return FlinchRestartsSameBlow("a stock sword", () => FlinchRig.Armed(null, null), SwingSets.OfStock(Archetype.Sword))
			& FlinchRestartsSameBlow("two micro swords", () => FlinchRig.Armed(MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Wood)), SwingSet.DualDaggers);
	}

	private static bool AFlinchingArcherHoldsItsFire()
	{
		// A flinch chance of 1 makes every hit freeze, so the archer is certain to flinch when it
		// is hit.
		CombatConfig saved = CombatTuning.Swap(new CombatConfig { MobFlinchChance = 1f });
		try
		{
			// The tuple's fields are: shots loosed in the window, whether it aimed while frozen,
			// shots in the three seconds after, and whether the shot came due.
			var alone = BowFlinchProbe(false);
			var hit = BowFlinchProbe(true);
			// The archer left alone has to loose something in the window. If it did not, the hit
			// archer's silence would prove nothing.
			if (!alone.Item4 || !hit.Item4 || alone.Item1 == 0)
			{
				Console.WriteLine($"    FLOOR: shot due - left alone {alone.Item4}, hit {hit.Item4}; left alone it loosed {alone.Item1} in the window");
				return false;
			}
			// Passing takes all three: no shot while frozen, no aiming, and at least one shot once
			// the freeze ends.
			if (hit.Item1 == 0 && !hit.Item2 && hit.Item3 > 0)
			{
				Console.WriteLine($"    hit as its shot came due, the archer loosed nothing and never aimed while frozen - left alone it loosed {alone.Item1} - and shot again once the freeze let go");
				return true;
			}
			Console.WriteLine($"    hit as its shot came due: {hit.Item1} shot(s) while frozen, {(hit.Item2 ? "AIMED" : "never aimed")}, {hit.Item3} shot(s) in three seconds after");
			return false;
		}
		finally
		{
			CombatTuning.Swap(saved);
		}
	}

	private static bool ASwingStopsOnlyOnceInFiveSeconds()
	{
		var shipped = new CombatConfig();
		if (shipped.MobSwingInterruptsMax != 1 || shipped.MobSwingInterruptWindowSeconds != 5f)
		{
			Console.WriteLine($"    swings stop {shipped.MobSwingInterruptsMax} time(s) in {shipped.MobSwingInterruptWindowSeconds} s - not once in 5");
			return false;
		}

		// A flinch chance of 0 rules out the dice, so any stop seen here comes from the
		// swing-interrupt rule alone.
		CombatConfig saved = CombatTuning.Swap(new CombatConfig { MobFlinchChance = 0f });
		try
		{
			FlinchRig rig = FlinchRig.Armed(null, null);
			int clock = 0;
			// Each entry holds the time in seconds when a swing was hit halfway through its
			// telegraph, and whether that hit stopped it.
			var hits = new List<(float, bool)>();
			// Two swings in a row, both hit inside the window. The second call runs only if the
			// first caught a swing.
			bool swung = FlinchHalfway(rig, ref clock, hits) && FlinchHalfway(rig, ref clock, hits);
			if (swung)
			{
				// Counts the ticks, at 60 a second, until the window has passed since the first
				// stop. For example, a first stop at 1.5 s with the clock at 200 ticks gives about
				// 390 − 200 = 190 ticks.
				int wait = (int)MathF.Ceiling((hits[0].Item1 + shipped.MobSwingInterruptWindowSeconds) / (1f / 60f)) - clock;
				if (wait > 0)
				{
					// A predicate that never holds makes TickUntil run the full count.
					rig.TickUntil(_ => false, wait);
					clock += wait;
				}
				swung = FlinchHalfway(rig, ref clock, hits);
			}

			FlinchRig bossRig = FlinchRig.Armed(null, null);
			bossRig.Mob.IsBoss = true;
			// The boss is ticked, for at most 600 ticks, until it is halfway through a telegraph.
			// A negative result means it never got there, which the floor check below treats as a
			// failure.
			int bossWindup = bossRig.TickUntil(x => x.Mob.State == MobState.Windup && x.Mob.WindupProgress >= x.Mob.WindupDuration * 0.5f, 600);
			if (bossWindup > 0)
				bossRig.Mob.ApplyDamage(0.01f, Vector3.Zero, bossRig.Walker);
			// The boss counts as stopped if it left its telegraph or started a flinch.
			bool bossStopped = bossRig.Mob.State != MobState.Windup || bossRig.Mob.FlinchFor > 0f;

			// If the second hit fell outside the window, its carrying on would prove nothing, so
			// that run fails as a FLOOR.
			if (!swung || hits.Count < 3 || bossWindup < 0 || hits[1].Item1 - hits[0].Item1 >= shipped.MobSwingInterruptWindowSeconds)
			{
				Console.WriteLine($"    FLOOR: {hits.Count} swings caught halfway at {string.Join(", ", hits.Select(h => $"{h.Item1:0.00} s"))} - two must fall inside {shipped.MobSwingInterruptWindowSeconds} s; the boss wound up at tick {bossWindup}");
				return false;
			}

			var faults = new List<string>();
			// The verdicts go by position: the first hit must stop the swing, the second, inside
			// the window, must not, and the third, after the window, must.
			if (!hits[0].Item2)
				faults.Add("a hit on the first swing did not stop it");
			if (hits[1].Item2)
				faults.Add($"a second swing was stopped {hits[1].Item1 - hits[0].Item1:0.00} s after the first stop");
			if (!hits[2].Item2)
				faults.Add($"a hit {hits[2].Item1 - hits[0].Item1:0.00} s after the first stop, the window run out, did not stop the swing");
			if (bossStopped)
				faults.Add("a boss's swing was stopped by a hit");

			foreach (string fault in faults)
				Console.WriteLine("    " + fault);
			if (faults.Count == 0)
				Console.WriteLine("    swings hit at " + string.Join(", ", hits.Select(h => $"{h.Item1:0.00} s ({(h.Item2 ? "stopped" : "carried on")})")) + "; the boss carried on");
			return faults.Count == 0;
		}
		finally
		{
			CombatTuning.Swap(saved);
		}
	}

	private static bool AFlinchStopsARunningCreaturesChase()
	{
		// The flinch is made certain here as well, so both creatures are sure to freeze.
		CombatConfig saved = CombatTuning.Swap(new CombatConfig { MobFlinchChance = 1f });
		try
		{
			var floor = new FlinchFloor();
			// At the shipped 0.5 s this is 30 − 6 = 24 ticks. It stops six ticks short of the
			// freeze's end, so every tick measured is a frozen one.
			int frozenTicks = (int)(CombatTuning.Current.MobFlinchSeconds * 60f) - 6;
			var runner = new Mob(MobKind.Brute, new Vector3(100.5f, 64f, 100.5f), 1, new Random(3), null);
			var quarry = new Player();
			// The runner is put straight into the chase state instead of waiting for it to notice
			// the quarry.
			EntityManager.SetStateForChecks(runner, MobState.Chase);

			// Forty ticks let the runner reach running speed before it is hit.
			for (int i = 0; i < 40; i++)
				ChaseOneTick(floor, runner, quarry);
			// Only horizontal speed and distance are measured, so vertical movement such as
			// falling onto the floor does not count.
			float runSpeed = new Vector2(runner.Velocity.X, runner.Velocity.Z).Length();
			Vector3 hitAt = runner.Feet;
			runner.ApplyDamage(0.01f, Vector3.Zero, quarry);
			bool runnerFroze = runner.FlinchFor > 0f;
			for (int i = 0; i < frozenTicks; i++)
				ChaseOneTick(floor, runner, quarry);
			float drift = Vector2.Distance(new Vector2(runner.Feet.X, runner.Feet.Z), new Vector2(hitAt.X, hitAt.Z));

			var shoved = new Mob(MobKind.Brute, new Vector3(160.5f, 64f, 100.5f), 1, new Random(4), null);
			Vector3 shovedFrom = shoved.Feet;
			// The knockback points along +X with a size of ToVoxels(2), which is why only the X
			// distance is measured afterwards.
			shoved.ApplyDamage(0.01f, new Vector3(WorldScale.ToVoxels(2f), 0f, 0f), quarry);
			bool shovedFroze = shoved.FlinchFor > 0f;
			float shoveSpeed = new Vector2(shoved.Velocity.X, shoved.Velocity.Z).Length();
			for (int i = 0; i < frozenTicks; i++)
				shoved.Update(floor, 1f / 60f, quarry, false);
			float carried = shoved.Feet.X - shovedFrom.X;

			// Both creatures must have been moving at least 1 voxel a second and must have frozen.
			// Otherwise stopping dead and being carried back show nothing.
			if (runSpeed < 1f || shoveSpeed < 1f || !runnerFroze || !shovedFroze)
			{
				Console.WriteLine($"    FLOOR: running at {runSpeed:0.0} voxels a second, shoved at {shoveSpeed:0.0}; froze {runnerFroze} and {shovedFroze}");
				return false;
			}
			// Passing takes under 0.05 voxels of drift for the runner and more than half a voxel
			// of push-back for the shoved creature.
			if (drift < 0.05f && carried > 0.5f)
			{
				Console.WriteLine($"    running at {runSpeed:0.0} voxels a second, the brute stopped dead ({drift:0.00} voxels in the freeze); "
					+ $"shoved at {shoveSpeed:0.0}, it was carried {carried:0.0} voxels back");
				return true;
			}
			Console.WriteLine($"    frozen, a brute running at {runSpeed:0.0} went on {drift:0.00} voxels, and one shoved at {shoveSpeed:0.0} was carried {carried:0.00}");
			return false;
		}
		finally
		{
			CombatTuning.Swap(saved);
		}
	}

	/// <summary>
	/// Lays indices out in rows of 97, 3 voxels apart. For example, 100 gives column 3 and row 1,
	/// that is (109.5, 65, 103.5), and different indices never share a spot.
	/// </summary>
	private static Vector3 FlinchFeet(int i) => new(100.5f + (i % 97) * 3f, 65f, 100.5f + (i / 97) * 3f);

	/// <summary>
	/// Whether the last hit froze the creature for a whole flinch: its freeze is the length the
	/// tuning gives, to within a tick, and not a stray or shorter one.
	/// </summary>
	private static bool Froze(Mob mob, float freeze) => mob.FlinchFor > 0f && MathF.Abs(mob.FlinchFor - freeze) <= 1f / 60f;

	/// <summary>
	/// One creature of the herd, handed the shared dice as its world's: its spot from FlinchFeet
	/// past the other checks' spots. A flinch rolled on these dice would show in the check.
	/// </summary>
	private static Mob HerdMob(int i, Random shared) =>
		new(MobKind.Brute, FlinchFeet(9000 + i), 1, shared, null);

	/// <summary>One tick of a chase at 60 a second: the runner comes on at the quarry, which stands still.</summary>
	private static void ChaseOneTick(FlinchFloor floor, Mob runner, Player quarry) => StepQuarryAway(runner, quarry, floor);
}
