using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// A town's people and jobs.
/// </summary>
public static partial class PhysicsSelfTest {
	/// <summary>
	/// Each block off costs a quarter of the coins, rounded; from four off the job fails and pays
	/// nothing. For a 33-coin job: 33, 25, 17, 8, 0.
	/// </summary>
	private static bool AJobPaysLessForEveryBlockOff() {
		foreach (var trade in Enum.GetValues<JobTrade>()) {
			var (coins, reputation) = TradeJobs.FullPay(trade);

			// Full pay for the job done right, a quarter less for each block
			// off, and nothing from four off.
			(int Off, bool Passes, int Coins)[] expected = [
				(0, true,  coins),
				(1, true,  (int)MathF.Round(coins * 0.75f)),
				(2, true,  (int)MathF.Round(coins * 0.5f)),
				(3, true,  (int)MathF.Round(coins * 0.25f)),
				(4, false, 0),
				(9, false, 0),
			];

			foreach (var (off, passes, expectCoins) in expected) {
				var verdict = TradeJobs.Judge(trade, off, false);

				if (verdict.Passed != passes || verdict.Coins != expectCoins) {
					Console.WriteLine($"    {trade} {off} off: paid {verdict.Coins} (passed {verdict.Passed}),"
									  + $" expected {expectCoins} (passed {passes})");
					return false;
				}
			}

			// Standing comes with any pass, and none with a fail.
			if (TradeJobs.Judge(trade, 0, false).Reputation != reputation) return false;
			if (TradeJobs.Judge(trade, 2, false).Reputation != reputation) return false;
			if (TradeJobs.Judge(trade, 4, false).Reputation != 0) return false;

			// Passing true as the last argument fails the job even with nothing off.
			if (TradeJobs.Judge(trade, 0, true).Passed) return false;
		}

		// Pinned full pay per trade, so a change to the pay table is caught.
		if (TradeJobs.FullPay(JobTrade.Weaponsmith) != (33, 1)) return false;
		if (TradeJobs.FullPay(JobTrade.Armorer) != (44, 1)) return false;
		if (TradeJobs.FullPay(JobTrade.Carpenter) != (50, 1)) return false;

		List<JobCell> asked = [
			new JobCell(0, 0, 0, 1, ArmourSide.Whole),
			new JobCell(1, 0, 0, 1, ArmourSide.Whole),
			new JobCell(0, 1, 0, 2, ArmourSide.Whole),
		];

		// The very build that was asked for is nothing off.
		if (TradeJobs.BlocksOff(asked, asked) != 0) return false;

		// A block left out is one off.
		if (TradeJobs.BlocksOff(asked, [
				new JobCell(0, 0, 0, 1, ArmourSide.Whole),
				new JobCell(1, 0, 0, 1, ArmourSide.Whole),
			]) != 1) return false;

		// So is a block too many.
		if (TradeJobs.BlocksOff(asked, [.. asked, new JobCell(9, 9, 9, 1, ArmourSide.Whole)]) != 1) return false;

		// And the wrong block in the right place.
		if (TradeJobs.BlocksOff(asked, [
				new JobCell(0, 0, 0, 7, ArmourSide.Whole),
				new JobCell(1, 0, 0, 1, ArmourSide.Whole),
				new JobCell(0, 1, 0, 2, ArmourSide.Whole),
			]) != 1) return false;

		// A block in the wrong place is missing from one spot and extra in another.
		return TradeJobs.BlocksOff(asked, [
			new JobCell(0, 0, 0, 1, ArmourSide.Whole),
			new JobCell(1, 0, 0, 1, ArmourSide.Whole),
			new JobCell(5, 5, 5, 2, ArmourSide.Whole),
		]) == 2;
	}
}
