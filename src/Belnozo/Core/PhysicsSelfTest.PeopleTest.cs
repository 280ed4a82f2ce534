namespace Belnozo.Core;

/// <summary>
/// A town's people and jobs.
/// </summary>
public static partial class PhysicsSelfTest {
	/// <summary>
	/// Every job id a shipped trade offers must resolve in the catalogue; the first dangling id
	/// fails the check and is named.
	/// </summary>
	private static bool CatalogueCarriesOnlyWorkYoullDo() {
		var database = ScratchNeeds();
		var asked     = false;

		foreach (var type in Items.NpcTypeDatabase.Shipped()) {
			foreach (var id in type.Jobs) {
				asked = true;

				if (database.Find(id) is null) {
					Console.WriteLine($"    {type.Id} offers \"{id}\", which is not in the catalogue");
					return false;
				}
			}
		}

		// A catalogue where no trade offers anything would pass the loop vacuously, so an empty
		// run counts as a failure.
		if (!asked) {
			Console.WriteLine("    no shipped trade hands out any work at all");
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// Walks one smith's jobs through offer, acceptance, turn-in and the town's standing, on a
	/// fixed seed so the same village is found each run.
	/// </summary>
	private static bool ANpcGivesOnlyTheWorkTheirTradeDoes() {
		var scratch = ScratchNeeds();
		var world   = new World.VoxelWorld(null, 4242);
		// No village within reach of the origin leaves nothing to ask, so the check fails rather
		// than passes.
		if (world.Generator.Settlements.Nearest(0, 0, 6) is not { } site) {
			return false;
		}

		var keeper = new Entities.TownBoardKeeper(world, scratch);
		var types  = Items.NpcTypeDatabase.Shipped();
		var smith  = types.First(t => t.Id == "blacksmith");

		var jobs = keeper.PersonJobs("Wren", smith.Jobs, site);
		if (jobs.Count == 0) {
			Console.WriteLine("    the smith offered nothing at all");
			return false;
		}

		// Every job they hand out is in their trade's catalogue.
		foreach (var job in jobs)
			if (!smith.Jobs.Contains(job.Need)) {
				Console.WriteLine($"    the smith offered {job.Need}, which is not their trade's");
				return false;
			}

		// Every job says who gave it.
		if (jobs.Any(j => j.OfferedBy != "Wren")) {
			Console.WriteLine("    a job the smith handed out does not say so");
			return false;
		}

		// It goes in the ledger, and the person carries it.
		var player = new Player {
			Position = new System.Numerics.Vector3(0, 120, 0)
		};

		var taken = jobs[0];
		// Accepting moves the job into the keeper's ledger; the later Single() relies on this
		// being the only job taken.
		if (!keeper.Accept(taken)) {
			Console.WriteLine("    the job could not be taken from the person");
			return false;
		}

		// Once taken it is no use to anybody else.
		var again = keeper.PersonJobs("Wren", smith.Jobs, site)
			.FirstOrDefault(j => j.Need == taken.Need);
		// Asking the same person again must still list the need, but marked as taken; a missing
		// offer also fails here.
		if (again is null || !keeper.Taken(again)) {
			Console.WriteLine("    a job already taken is still on offer from the person");
			return false;
		}

		// Do it, hand it back, and the town sees the work.
		var mine = keeper.Ledger.Single();
		// Progress is set to the full amount so the turn-in is judged complete.
		mine.Progress = mine.Amount;

		var reputationBefore = keeper.ReputationAt(site.X, site.Z);
		var percentBefore    = keeper.PercentAt(site.X, site.Z);

		if (!keeper.TurnIn(player, mine)) {
			Console.WriteLine("    a person's job could not be handed in");
			return false;
		}

		// Standing must strictly rise, so a turn-in that pays nothing in reputation fails.
		if (keeper.ReputationAt(site.X, site.Z) <= reputationBefore) {
			Console.WriteLine("    doing a villager's job earned no standing with their town");
			return false;
		}

		// The gauge is the mayorship's, and it must not fall.
		if (keeper.PercentAt(site.X, site.Z) < percentBefore) {
			Console.WriteLine($"    the meter fell from {percentBefore}% to {keeper.PercentAt(site.X, site.Z)}% for work done");
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// Jobs that name a place must resolve to the same place on every look, yet differ between
	/// towns.
	/// </summary>
	private static bool WhereTheyCanReachSendsTheirWork() {
		var scratch = ScratchNeeds();
		var world   = new World.VoxelWorld(null, 4242);
		var keeper  = new Entities.TownBoardKeeper(world, scratch);

		// Two shipped jobs that name a place: some pest to put down, and some
		// goods to bring somewhere.
		var type = new Items.NpcTypeBlueprint {
			Id   = "mayor",
			Jobs = ["clear_camp", "deliver_post"],
		};

		// At least two villages are needed, or distinct destinations could never be shown.
		var towns = new List<World.Features.SettlementSite>();
		world.Generator.Settlements.Collect(0, 0, 9, towns);
		if (towns.Count < 2) {
			Console.WriteLine("    the test world grew too few villages to ask");
			return false;
		}

		var destinations = new HashSet<(int X, int Z)>();
		var placed       = 0;

		foreach (var town in towns) {
			var first  = keeper.PersonJobs("Alder", type.Jobs, town);
			var second = keeper.PersonJobs("Alder", type.Jobs, town);

			// It is the day's work, not a shuffle that changes when you look at it.
			if (first.Count != second.Count) {
				Console.WriteLine($"    {town.Name} offered {first.Count} then {second.Count} jobs");
				return false;
			}

			for (var i = 0; i < first.Count; ++i) {
				if (first[i].Need != second[i].Need
					|| first[i].PlaceX != second[i].PlaceX
					|| first[i].PlaceZ != second[i].PlaceZ) {
					Console.WriteLine($"    {town.Name} sent the same person somewhere else a moment later");
					return false;
				}

				// A place of 0,0 is read as a job with no destination and is left out of both the
				// count and the set.
				if (first[i].PlaceX == 0 && first[i].PlaceZ == 0) {
					continue;
				}

				placed++;
				destinations.Add((first[i].PlaceX, first[i].PlaceZ));
			}
		}

		// Without a single placed job the determinism loop checked nothing about places.
		if (placed == 0) {
			Console.WriteLine("    no job resolved a place at all - this check would prove nothing");
			return false;
		}

		// Across the towns the places must differ, or nothing was rolled.
		if (destinations.Count < 2) {
			Console.WriteLine($"    all {placed} placed job(s) chose the one destination - nothing was rolled");
			return false;
		}

		return true;
	}
}
