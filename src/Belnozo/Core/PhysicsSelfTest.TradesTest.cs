namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

/// <summary>
/// A town's people and jobs.
/// </summary>
public static partial class PhysicsSelfTest {
	/// <summary>
	/// Every Contribute notice on a board must ask for a forge material that the board's tier ring
	/// offers.
	/// </summary>
	private static bool ASmallTownAsksForLessThanACity() {
		var scratch = ScratchNeeds();
		var world   = new World.VoxelWorld(null, 11);
		var keeper  = new Entities.TownBoardKeeper(world, scratch);

		// Tier rules are filled in directly rather than read off the terrain.
		var tiers = new Dictionary<(int X, int Z), int>();
		// Tier 5 is pinned at 500,500, 1500,1500 and so on up to 7500,7500; the scan below steps
		// by 500, so it also reads the points between them.
		for (var radius = 500; radius <= 8000; radius += 1000) {
			tiers[(radius, radius)] = 5;
		}

		// The installed tiers are global, so the finally block clears them even when the check
		// returns early.
		VillageTiers.Install(tiers);

		var savedOne = 0;
		var asked    = 0;

		try {
			for (var radius = 0; radius <= 8000; radius += 500) {
				var site     = LoneBoard(radius, radius, "Testholme");
				var tier     = VillageTiers.Of(site.SiteX, site.SiteZ);
				savedOne++;

				foreach (var job in keeper.Read(site).Posted) {
					if (job.Kind != TownNeedKind.Contribute
						|| !Enum.TryParse<ForgeMaterial>(job.Target, true, out var material)) {
						// Notices that are not contributions, or whose target is not a material
						// name (case ignored), are not judged.
						continue;
					}

					asked++;

					if (!RingGear.MaterialOffered(material, tier)) {
						Console.WriteLine($"    a tier {tier} board at {site.SiteX},{site.SiteZ} asked for {material}, which that ring does not offer");
						return false;
					}
				}
			}

			Console.WriteLine($"    {savedOne} board(s) across the rings,"
							  + $" {asked} contribution notice(s), all askable");

			// Without a single contribution notice the check proves nothing.
			return asked > 0;
		}
		finally {
			VillageTiers.Clear();
		}
	}
	
	private static bool ReputationPricesTheTownsThingsDown() {
		// Nothing off up to the ballot, a quarter off at the top of the meter.
		(int Points, float Off)[] expected = [
			(0,   0f),
			(25,  0f),
			(49,  0f),
			(50,  0f),
			(60,  0.05f),
			(70,  0.10f),
			(80,  0.15f),
			(90,  0.20f),
			(100, 0.25f),
		];

		foreach (var (points, off) in expected) {
			// Compared within a ten-thousandth, since steps such as 0.05 are not exact in a float.
			if (MathF.Abs(Reputation.PropertyDiscount(points) - off) >= 0.0001f) {
				Console.WriteLine($"    at {points}% a house is {Reputation.PropertyDiscount(points):P0} off, not {off:P0}");
				return false;
			}
		}

		// And it is monotonic - more standing never makes anything dearer.
		for (var points = 1; points <= 100; ++points) {
			// Each point is compared with the one below it, from 0 up to 100.
			if (Reputation.PropertyDiscount(points) < Reputation.PropertyDiscount(points - 1)) {
				Console.WriteLine($"    a house got dearer between {points - 1}% and {points}%");
				return false;
			}
		}

		// At 100% a 1000 house costs 750: a quarter off.
		if (Reputation.PriceWith(1000, 100) != 750) {
			Console.WriteLine($"    a revered player pays {Reputation.PriceWith(1000, 100)} for a 1000 house");
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// The ballot opens at exactly 50%; below it the odds are zero, and above it they rise strictly
	/// up to a certainty at 100%.
	/// </summary>
	private static bool ANoviceCannotStandForMayor() {
		if (Reputation.MayStand(49) || !Reputation.MayStand(50)) {
			Console.WriteLine("    the ballot does not open at the halfway mark");
			return false;
		}

		// And there is no chance below it, however they roll.
		if (Reputation.MayorOdds(49) != 0f) {
			Console.WriteLine("    somebody who cannot stand still has odds of winning");
			return false;
		}

		// A full meter is the certainty it promised.
		if (Reputation.MayorOdds(100) < 1f) {
			Console.WriteLine($"    a full meter wins {Reputation.MayorOdds(100):P0}"
							  + " of the time - it was promised a certainty");
			return false;
		}

		// At the threshold it is a roll, not a foregone loss.
		if (Reputation.MayorOdds(50) <= 0f) {
			Console.WriteLine("    standing at the threshold is allowed but unwinnable");
			return false;
		}

		// Strictly rising means each point must add some chance, so a flat stretch fails too.
		for (var points = 51; points <= 100; ++points) {
			if (Reputation.MayorOdds(points) <= Reputation.MayorOdds(points - 1)) {
				Console.WriteLine($"    standing rose to {points}% and the odds did not");
				return false;
			}
		}

		return true;
	}
	
	private static bool VotingIsOncePerSeasonAndSetsTheReward() {
		var scratch = ScratchNeeds();
		var world   = new World.VoxelWorld(null, 4242);

		if (world.Generator.Settlements.Nearest(0, 0, 6) is not { } site) {
			Console.WriteLine("    the test world grew no village to stand in");
			return false;
		}

		var keeper = new Entities.TownBoardKeeper(world, scratch);

		// A stranger is turned away and is not charged for it.
		if (keeper.Stand(site.X, site.Z, 0f).Outcome != Entities.TownBoardKeeper.Ballot.NotPopular) {
			Console.WriteLine("    a stranger was allowed to stand");
			return false;
		}

		// Half a meter, read as a whole number, is enough to stand.
		keeper.StateOf(site.X, site.Z, site.Name).Reputation = keeper.PointsForFullAt(site.X, site.Z) / 2;
		var percent = keeper.PercentAt(site.X, site.Z);
		if (!Reputation.MayStand(percent)) {
			Console.WriteLine($"    half a meter reads as {percent}%, which cannot stand");
			return false;
		}

		// A roll of one loses.
		if (keeper.Stand(site.X, site.Z, 1f).Outcome != Entities.TownBoardKeeper.Ballot.Lost) {
			Console.WriteLine("    a roll of one did not lose");
			return false;
		}

		// One attempt per season, win or lose. Back in the same moment.
		if (keeper.Stand(site.X, site.Z, 0f).Outcome != Entities.TownBoardKeeper.Ballot.TooSoon) {
			Console.WriteLine("    the town voted twice in one season");
			return false;
		}

		// Next season, a lucky roll.
		keeper.PlayedSeconds += keeper.RestockSeconds;
		if (keeper.Stand(site.X, site.Z, 0f).Outcome != Entities.TownBoardKeeper.Ballot.Won) {
			Console.WriteLine("    a roll of nought did not win");
			return false;
		}

		if (!keeper.MayorOf(site.X, site.Z)) {
			Console.WriteLine("    the winner is not the mayor");
			return false;
		}

		// A new season is opened so that TooSoon cannot hide the AlreadyMayor answer.
		keeper.PlayedSeconds += keeper.RestockSeconds;
		if (keeper.Stand(site.X, site.Z, 0f).Outcome != Entities.TownBoardKeeper.Ballot.AlreadyMayor) {
			Console.WriteLine("    the mayor was allowed to stand against themselves");
			return false;
		}

		return true;
	}
	
	private static bool FullStandingMeansAnUncontestableElection() {
		var scratch = ScratchNeeds();
		var world   = new World.VoxelWorld(null, 4242);

		if (world.Generator.Settlements.Nearest(0, 0, 6) is not { } site) {
			return false;
		}

		// A full meter stands unopposed, and the highest roll there is still
		// wins.
		var keeper = new Entities.TownBoardKeeper(world, scratch);
		keeper.StateOf(site.X, site.Z, site.Name).Reputation = keeper.PointsForFullAt(site.X, site.Z);

		// 0.9999 is close to the worst roll; a full meter must still win.
		if (keeper.Stand(site.X, site.Z, 0.9999f).Outcome != Entities.TownBoardKeeper.Ballot.Won) {
			Console.WriteLine("    a full meter lost an election");
			return false;
		}

		// Half a meter is at the bottom of the ballot - allowed to stand, but
		// a high roll still loses.
		var novice = new Entities.TownBoardKeeper(world, scratch);
		// Ceiling keeps the points from rounding below the 50% line when the full count is odd.
		novice.StateOf(site.X, site.Z, site.Name).Reputation =
			(int)MathF.Ceiling(novice.PointsForFullAt(site.X, site.Z) * 50 / 100f);
		if (novice.Stand(site.X, site.Z, 0.99f).Outcome != Entities.TownBoardKeeper.Ballot.Lost) {
			Console.WriteLine("    a town at the threshold could not refuse anybody");
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// The podium asset must exist after Ensure, hold at least 100 cells, file under SPECIALS and
	/// rise at least FlaxBlockSize cells high.
	/// </summary>
	private static bool AMayorsPodiumIsAStair() {
		var database = new AssetDatabase(
			Path.Combine(Path.GetTempPath(), "belnozo_podium_" + Guid.NewGuid()));
		database.Load();
		Podium.Ensure(database);

		var podium = database.Find("mayors_podium");
		if (podium is null) {
			Console.WriteLine("    the podium was not stood up in the library");
			return false;
		}

		if (podium.Cells.Count < 100) {
			Console.WriteLine(
				$"    the podium is only {podium.Cells.Count} cells - it would not read as one");
			return false;
		}

		if (AssetCatalogue.CategoryOf(podium) != "SPECIALS") {
			Console.WriteLine("    the podium files under " + AssetCatalogue.CategoryOf(podium));
			return false;
		}

		// And it is tall enough to climb.
		var topY = 0;
		foreach (var cell in podium.Cells) {
			topY = Math.Max(topY, cell.Y);
		}

		if (topY < FlaxBlockSize) {
			Console.WriteLine($"    the podium is {topY} cells tall - that is furniture, not a lectern");
			return false;
		}

		return true;
	}
}
