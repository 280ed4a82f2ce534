/*
 * A self-test checks that every job piece offered for each trade at tiers 1, 2, 5 and 9 is valid.
 * A piece is valid if its item exists and is allowed at that tier, it has cells and positive
 * sizes, and its cells stay inside its shell's editable area, the asset bounds, or its own grid.
 * It loads fresh item and asset databases in a temporary folder and seeds forge examples before
 * asking TradeJobs.Pool. The first bad piece makes it return false.
 */
using Belnozo.Items;

namespace Belnozo.Core;

using Items;

/// <summary>
/// A town's people and jobs.
/// </summary>
public static partial class PhysicsSelfTest {
	private static bool EveryOfferIsWorthItsGear() {
		// The "N" GUID gives each run its own folder, so leftover data from earlier runs is never
		// read.
		var scratchDb = Path.Combine(Path.GetTempPath(), "bw_jobs_" + Guid.NewGuid().ToString("N"));

		try {
			var items = new ItemDatabase(scratchDb);
			items.Load();
			items.EnsureForgeExamples();

			var assets = new AssetDatabase(Path.Combine(scratchDb, "assets"));
			assets.Load();

			var checked_ = 0;

			// Across every trade and a spread of tiers.
			foreach (var trade in Enum.GetValues<JobTrade>())
				foreach (var tier in new[] { 1, 2, 5, 9 }) {
					foreach (var piece in TradeJobs.Pool(items, assets, trade, tier)) {
						checked_++;

						var item = items.Find(piece.ItemId);
						if (item is null) {
							return false;
						}

						if (!RingGear.Allowed(item, tier)) {
							Console.WriteLine($"    tier {tier} {trade} was offered {piece.ItemId}");
							return false;
						}

						if (piece.Cells.Count == 0) {
							return false;
						}

						if (piece.SizeX <= 0 || piece.SizeY <= 0 || piece.SizeZ <= 0) {
							return false;
						}

						// A trimming piece lies only where its shell can be edited.
						if (piece.Shell is { } kind) {
							var shell = new ArmourForgeDesign(kind);
							if (piece.Cells.Any(c => !shell.IsEditable(c.X, c.Y, c.Z))) {
								return false;
							}
						}
						// A carpenter's piece stays inside the asset bounds.
						else if (piece.Trade == JobTrade.Carpenter) {
							if (piece.Cells.Any(c => !AssetDesign.InBounds(c.X, c.Y, c.Z))) {
								return false;
							}
						}
						// Any other piece keeps inside its fixed grid, three deep,
						// or starts at the origin.
						else {
							// A fixed grid needs every X in 0 to SizeX minus one. Otherwise the
							// smallest X must be 0, so cells at X 2 to 4 fail.
							if (piece.FixedGrid
									? piece.Cells.Any(c => c.X < 0 || c.X >= piece.SizeX)
									: piece.Cells.Min(c => c.X) != 0) {
								return false;
							}

							if (piece.FixedGrid
									? piece.Cells.Any(c => c.Y < 0 || c.Y >= piece.SizeY)
									: piece.Cells.Min(c => c.Y) != 0) {
								return false;
							}

							if (piece.FixedGrid
									? piece.Cells.Any(c => c.Z < 0 || c.Z >= piece.SizeZ)
									: piece.Cells.Min(c => c.Z) != 0) {
								return false;
							}

							if (piece.FixedGrid && piece.SizeZ != 3) {
								return false;
							}
						}
					}
				}

			var apprentice  = TradeJobs.Pool(items, assets, JobTrade.Weaponsmith, 1).Count;
			var master      = TradeJobs.Pool(items, assets, JobTrade.Weaponsmith, 9).Count;
			Console.WriteLine($"    {checked_} piece(s) offered across the trades;"
							  + $" a weaponsmith has {apprentice} in tier 1 and {master} in tier 9");

			// At least one piece must be checked, and the tier 9 pool may not be smaller: 4 then 6
			// passes, but 6 then 4 fails.
			return checked_ > 0 && master >= apprentice;
		}
		finally {
			// This cleanup also runs after each early return.
			if (Directory.Exists(scratchDb)) Directory.Delete(scratchDb, recursive: true);
		}
	}
}
