using System.Numerics;
using Belnozo.Items;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineCreaturesSelfTest
{
	/// <summary>Twenty players and forty creatures, ticked with none, ten and nineteen of the players calm. The
	/// manager's tick must not get much slower as more of the crowd is calm. With nobody calm, at least twenty
	/// creatures must be in a fight.</summary>
	private static bool ManyHuntersCostTheShape(SelfTest st)
	{
		// Lays the twenty players on a grid five wide with 18 blocks between them, so player 7
		// stands at column 2, row 1, which is 36 blocks along X and 18 along Z from FarA.
		Vector3 FarB(int i) => st.FlatFoot(new Vector3(st.FarA.X + (i % 5) * 18f, 0, st.FarA.Z + (i / 5) * 18f));
		var crowd = Enumerable.Range(0, 20).Select(i => Stand(FarB(i))).ToList();
		int inAFight = 0;

		double BestTick(int calm, int seed)
		{
			double best = double.MaxValue;
			// Keeps the fastest of three rounds so one slow round from outside noise cannot fail
			// the check. Each round gets its own seed for the manager and the spawner.
			for (int round = 0; round < 3; round++)
			{
				var world = new EntityManager(st.arena.World, st.arena.Items, seed: seed + round, new MobDatabase(Paths.Mobs))
				{ AssignNetIds = true, SuppressWildSpawns = true };
				var spawner = new Random(seed + round);
				for (int i = 0; i < 40; i++)
				{
					var at = st.FlatFoot(new Vector3(st.FarA.X + spawner.Next(-20, 110), 0, st.FarA.Z + spawner.Next(-20, 90)));
					// Every eighth creature (i = 7, 15, …) is a sheep, which gives 5 sheep and 35
					// wolves.
					world.AddMobForChecks(new Mob(i % 8 == 7 ? MobKind.Sheep : MobKind.Wolf, at, 1, new Random(i)));
				}
				// The first `calm` players of the same crowd are calm, so the three runs differ
				// only in how many are calm.
				world.SetCalm(crowd.Take(calm).ToList());
				// One hundred untimed warm-up ticks let the creatures find targets before timing
				// starts. Healing every tick keeps the crowd alive so the fights do not stop.
				for (int t = 0; t < 100; t++) { foreach (var p in crowd) p.Heal(10000); world.UpdateMany(0.05f, crowd); }
				int fighting = world.Mobs.Count(m => m.State is MobState.Chase or MobState.Circle or MobState.Strike);
				if (round == 0)
					Console.WriteLine($"      ({calm} calm: {world.Mobs.Count(m => m.IsAlive)} creatures alive, {fighting} of them in a fight)");
				// Only the runs with nobody calm count toward the at-least-twenty-in-a-fight rule.
				// The best of their three rounds is kept.
				if (calm == 0) inAFight = Math.Max(inAFight, fighting);

				// Only the 1200 ticks after the warm-up are timed. Healing is inside the timed
				// loop, so it costs the same in every run.
				var sw = System.Diagnostics.Stopwatch.StartNew();
				for (int t = 0; t < 1200; t++) { foreach (var p in crowd) p.Heal(10000); world.UpdateMany(0.05f, crowd); }
				// Milliseconds per tick, averaged over the 1200 timed ticks.
				best = Math.Min(best, sw.Elapsed.TotalMilliseconds / 1200);
			}
			return best;
		}

		double none = BestTick(0, seed: 60);
		double ten = BestTick(10, seed: 70);
		double nineteen = BestTick(19, seed: 80);
		Console.WriteLine($"    (the manager's tick with twenty players and forty creatures: no calm " +
			$"{none:F3} ms, ten calm {ten:F3} ms, nineteen calm {nineteen:F3} ms)");
		// Calm runs may cost up to 25% more than the no-calm run plus 0.2 ms. For example, 0.4 ms
		// with nobody calm allows up to 0.7 ms. The negated `<=` also fails when a time is NaN.
		if (inAFight < 20 || !(ten <= none * 1.25 + 0.2) || !(nineteen <= none * 1.25 + 0.2))
			return Say($"    a tick took {none:F3} ms with no calm, {ten:F3} ms with ten calm, {nineteen:F3} ms with nineteen calm");
		return true;
	}

	/// <summary>A manager starts with nobody calm, and its single-player tick still lets a wolf bite.</summary>
	private static bool AloneCostsNothing(SelfTest st)
	{
		var world = new EntityManager(st.arena.World, st.arena.Items, seed: 37) { SuppressWildSpawns = true };
		// This is checked before any player exists, so any calm here came from the constructor.
		if (world.Calm.Count != 0) return Say("    a manager starts with a calm on someone");
		var me = Stand(st.FlatFoot(st.FarA));
		var wolf = new Mob(MobKind.Wolf, st.FlatFoot(new Vector3(me.Position.X + 3, 0, me.Position.Z)), 1, new Random(1));
		world.AddMobForChecks(wolf);
		float h0 = me.Health;
		// The player is updated with no movement and no input, so it stands still while the wolf
		// three blocks away closes in.
		for (int i = 0; i < 60; i++) { me.Update(st.arena.World, 0.05f, Vector3.Zero, false, false, false, 0f); world.Update(0.05f, me); }
		if (!(me.Health < h0) || !world.Mobs.Contains(wolf))
			return Say($"    the single-player manager's wolf: health {h0}->{me.Health}, {(world.Mobs.Contains(wolf) ? "stands" : "gone")}");
		return true;
	}

	/// <summary>A wolf chasing a player who turns calm mid-chase. It drops them for the other player and never
	/// bites them again. Once the other player is dead, it leaves the calm player alone and settles down.</summary>
	private static bool CalmMidChase(SelfTest st)
	{
		var (first, other, wolf, entities, players) = st.TwoAndAWolf(39);
		float h0 = first.Health;
		// Stops at the first bite, so the chase is still going when the calm is set.
		for (int i = 0; i < 100 && first.Health >= h0; i++) entities.UpdateMany(0.05f, players);
		if (wolf.Hunting != first || first.Health >= h0)
			return Say("    before the calm the wolf hunts " + (wolf.Hunting == first ? "the first (not bitten)" : "the other"));
		entities.SetCalm([first]);
		float mine = first.Health, theirs = other.Health;
		int wishedForMe = 0;
		// `Prey` is sampled every tick, so even one tick of wanting the calm player fails the
		// check.
		for (int i = 0; i < 100; i++) { entities.UpdateMany(0.05f, players); if (wolf.Prey == first) wishedForMe++; }
		if (wishedForMe > 0 || wolf.Hunting != other || first.Health != mine || other.Health >= theirs)
			return Say($"    the calm began mid-chase: the wolf hunts {(wolf.Hunting == first ? "the CALM player" : wolf.Hunting == other ? "the other" : "no one")} and had the calm player for its prey on {wishedForMe} of 100 ticks, the calm player {mine}->{first.Health}, the other {theirs}->{other.Health}");
		// Sets health to zero directly, so the other player counts as dead without anything having
		// fought them.
		typeof(Player).GetProperty("Health")!.SetValue(other, 0f);
		// Puts the wolf three blocks from the calm player, so nearness alone would start a fight
		// if the calm were ignored.
		wolf.PlaceFeet(st.FlatFoot(new Vector3(first.Position.X - 3, 0, first.Position.Z)));
		// Twenty ticks to settle after the move. Health is measured from there, and the next 100
		// ticks must not change it.
		RunTicks(entities, players, 20);
		float settled = first.Health;
		RunTicks(entities, players, 100);
		bool leftAlone = first.Health == settled && entities.Mobs.Contains(wolf) && wolf.State is MobState.Idle or MobState.Wander;
		if (!leftAlone)
			return Say($"    with the other dead the calm player {settled}->{first.Health}; the wolf {(entities.Mobs.Contains(wolf) ? "stands" : "is gone")} in state {wolf.State}");
		return true;
	}

	/// <summary>The brute's charge on a cleared floor hurts the player in its way, but not once that player is calm.</summary>
	private static bool ChargeThroughTheCalm(SelfTest st)
	{
		var spot = st.FlatFoot(st.FarA);
		// The floor sits 70 blocks along Z from FarA. It is four layers of stone under ten layers
		// of air, 39 by 25 blocks, so terrain cannot block or steer the charge.
		int baseX = (int)spot.X, baseZ = (int)spot.Z + 70;
		int top = st.arena.World.Generator.GetHeight(baseX, baseZ);
		var floor = new List<(int, int, int, BlockType)>();
		for (int dx = -14; dx <= 24; dx++)
			for (int dz = -12; dz <= 12; dz++)
			{
				for (int y = top - 3; y <= top; y++) floor.Add((baseX + dx, y, baseZ + dz, BlockType.Stone));
				for (int y = top + 1; y <= top + 10; y++) floor.Add((baseX + dx, y, baseZ + dz, BlockType.Air));
			}
		st.arena.World.SetBlocks(floor);

		float HitWith(bool calm, int seed)
		{
			// The target stands at +5, between the brute at +0 and the other player at +10, right
			// in the charge line.
			var target = Stand(new Vector3(baseX + 5, top + 1, baseZ));
			var other = Stand(new Vector3(baseX + 10, top + 1, baseZ));
			var entities = new EntityManager(st.arena.World, st.arena.Items, seed);
			if (calm) entities.SetCalm(new List<Player> { target });
			var brute = new Mob(MobKind.Brute, new Vector3(baseX + 0, top + 1, baseZ), 1, new Random(1));
			entities.AddMobForChecks(brute);
			var all = new List<Player> { target, other };
			float h0 = target.Health;
			// At most 30 ticks, stopping at the first hit. The return value is the health lost, or
			// 0 if the player was never hit.
			for (int i = 0; i < 30 && target.Health >= h0; i++) entities.UpdateMany(0.05f, all);
			return h0 - target.Health;
		}
		float blocked = HitWith(false, 40), passed = HitWith(true, 41);
		return blocked > 0 && passed == 0 || Say($"    the charge took {blocked} off the player in its way with no calm and {passed} with the calm on them");
	}

	/// <summary>A wolf beside a calm player and one farther off hunts the farther one. It never wants the calm
	/// one as prey and bites only the other.</summary>
	private static bool ChargeAroundTheCalm(SelfTest st)
	{
		var spot = st.FlatFoot(st.FarA);
		// This floor is 120 blocks the other way along Z, away from the charge floor.
		int baseX = (int)spot.X, baseZ = (int)spot.Z - 120;
		int top = st.arena.World.Generator.GetHeight(baseX, baseZ);
		var floor = new List<(int, int, int, BlockType)>();
		for (int dx = -14; dx <= 14; dx++)
			for (int dz = -14; dz <= 14; dz++)
			{
				for (int y = top - 3; y <= top; y++) floor.Add((baseX + dx, y, baseZ + dz, BlockType.Stone));
				for (int y = top + 1; y <= top + 10; y++) floor.Add((baseX + dx, y, baseZ + dz, BlockType.Air));
			}
		st.arena.World.SetBlocks(floor);

		Vector3 At(float dx, float dz) => new Vector3(baseX + dx, top + 1, baseZ + dz);

		// The calm player is 5 blocks from the wolf and the bystander 10, so the nearer choice
		// would be the calm one.
		var me = Stand(At(5, 0));
		var bystander = Stand(At(0, 10));
		var players = new List<Player> { me, bystander };
		var entities = new EntityManager(st.arena.World, st.arena.Items, seed: 46) { SuppressWildSpawns = true };
		entities.SetCalm([me]);
		var brute = new Mob(MobKind.Wolf, At(0, 0), 1, new Random(1));
		entities.AddMobForChecks(brute);
		float mine = me.Health, theirs = bystander.Health;
		int wishedForMe = 0;
		for (int i = 0; i < 100; i++) { entities.UpdateMany(0.05f, players); if (brute.Prey == me) wishedForMe++; }
		return wishedForMe == 0 && brute.Hunting == bystander && me.Health == mine && bystander.Health < theirs
			|| Say($"    the wolf hunts {(brute.Hunting == bystander ? "the one farther off" : brute.Hunting == me ? "the CALM player" : "no one")} and had the calm player for its prey on {wishedForMe} of 100 ticks; the calm player {mine}->{me.Health}, the other {theirs}->{bystander.Health}");
	}

	/// <summary>After its first bite the brute keeps starting special moves beside a player, and starts none
	/// once that player is calm.</summary>
	private static bool BruteSpecialAroundTheCalm(SelfTest st)
	{
		int StartsWith(bool calm, int seed)
		{
			var me = Stand(st.FlatFoot(st.FarA));
			// The second player is dead from the start, so the brute has only `me` to fight.
			var other = Stand(st.FlatFoot(new Vector3(st.FarA.X + 60, 0, st.FarA.Z))); other.GetType().GetProperty("Health")!.SetValue(other, 0f);
			var players = new List<Player> { me, other };
			var entities = new EntityManager(st.arena.World, st.arena.Items, seed) { SuppressWildSpawns = true };
			int started = 0; entities.MoveStarted = (_, _) => started++;
			var brute = new Mob(MobKind.Brute, st.FlatFoot(new Vector3(st.FarA.X - 3, 0, st.FarA.Z)), 1, new Random(1));
			brute.Abilities.Add(MobSpecialAttack.GroundSlam.ToString()); brute.Abilities.Add(MobSpecialAttack.Whirlwind.ToString());
			brute.Abilities.Add(MobSpecialAttack.Shriek.ToString());
			entities.AddMobForChecks(brute);
			float h0 = me.Health;
			for (int i = 0; i < 300 && me.Health >= h0; i++) entities.UpdateMany(0.05f, players);
			// -1 means no bite happened. The caller then fails on `exposed >= 1`.
			if (me.Health >= h0 || brute.State != MobState.Recover) return -1; // it never bit: the probe proves nothing either way
			int before = started;
			if (calm) entities.SetCalm([me]);
			// Forty ticks of 0.05 s make two seconds. Healing keeps the player alive so moves can
			// keep starting.
			for (int i = 0; i < 40; i++) { me.Heal(10000); entities.UpdateMany(0.05f, players); }
			return started - before;
		}
		int exposed = StartsWith(false, 47), hidden = StartsWith(true, 48);
		return exposed >= 1 && hidden == 0 || Say($"    in the two seconds after its first bite the brute started {exposed} moves beside a player with no calm (-1: it never bit) and {hidden} beside the calm one");
	}

	/// <summary>The calm filters whom creatures hurt. A slam beside two players takes only the one who is not calm.
	/// An arrow aimed at a calm player passes on to the player behind.</summary>
	private static bool CalmIsTheTargetingFilter(SelfTest st)
	{
		var a = Stand(st.FlatFoot(st.FarA));
		var b = Stand(st.FlatFoot(new Vector3(st.FarA.X + 6, 0, st.FarA.Z)));
		var players = new List<Player> { a, b };
		var entities = new EntityManager(st.arena.World, st.arena.Items, seed: 35) { SuppressWildSpawns = true };
		entities.SetCalm([a]);
		var gator = new Mob(MobKind.Brute, st.FlatFoot(new Vector3(st.FarA.X + 3, 0, st.FarA.Z)), 1, new Random(1));
		gator.Abilities.Add(MobSpecialAttack.GroundSlam.ToString());
		entities.AddMobForChecks(gator);
		EntityManager.SetStateForChecks(gator, MobState.Chase);
		// 0.04 s is less than one 0.05 s tick, so the slam lands during the single update below.
		gator.SlamTime = 0.04f; // one tick from the slam
		float h0 = a.Health, h1 = b.Health;
		entities.UpdateMany(0.05f, players);
		if (a.Health != h0 || b.Health >= h1)
			return Say($"    the slam: the calm player {h0}->{a.Health}, the other {h1}->{b.Health}");
		// the shot: with nobody calm the first player takes it, with the calm on them it passes to the one behind
		(float plain, float behind) = Probe(st, false, 36);
		(float plainCalm, float behindCalm) = Probe(st, true, 38);
		return plain > 0 && behind == 0 && plainCalm == 0 && behindCalm > 0 || Say($"    the shot with no calm: the first player lost {plain}, the one behind {behind} (wanted the first hit, the second not); with the calm on the first: they lost {plainCalm}, the one behind {behindCalm} (wanted the first untouched, the second hit)");
	}

	/// <summary>An arrow shot along the line through two players, with or without the calm on the first. Returns
	/// how much health each of the two lost.</summary>
	private static (float Inside, float Beside) Probe(SelfTest st, bool calm, int seed)
	{
		// Both players stand at Z + 40, twelve blocks apart along X, on the line the arrow flies.
		var inside = Stand(st.FlatFoot(new Vector3(st.FarA.X, 0, st.FarA.Z + 40)));
		var beside = Stand(st.FlatFoot(new Vector3(st.FarA.X + 12, 0, st.FarA.Z + 40)));
		var players = new List<Player> { inside, beside };
		var entities = new EntityManager(st.arena.World, st.arena.Items, seed) { SuppressWildSpawns = true };
		if (calm) entities.SetCalm([inside]);
		var shooter = new Mob(MobKind.Wolf, st.FlatFoot(new Vector3(st.FarA.X - 40, 0, st.FarA.Z + 40)), 1, new Random(2)) { Scripted = true };
		entities.AddMobForChecks(shooter);
		// Aims at mid-height. The arrow starts 30 blocks behind the first player and flies at 60
		// blocks per second along +X, so it reaches the first player after 0.5 s and the second
		// 0.2 s later, well inside the 20 ticks and the 3 s age limit.
		Vector3 aim = inside.Position + new Vector3(0, Player.Height * 0.5f, 0);
		entities.AddProjectileForChecks(new Projectile {
			Kind = ProjectileKind.Arrow, Position = aim + new Vector3(-30, 0, 0), Velocity = new Vector3(60, 0, 0),
			Damage = 9, MaxAge = 3f, Shooter = shooter });
		float hI = inside.Health, hB = beside.Health;
		for (int i = 0; i < 20; i++) entities.UpdateMany(0.05f, players);
		return (hI - inside.Health, hB - beside.Health);
	}
}
