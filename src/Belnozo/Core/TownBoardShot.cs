using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// A fixed frame of the town board screen: one village's board, held open by a player,
/// with five jobs in hand and three notices posted. It is drawn offscreen and written
/// to <paramref name="path"/> by <see cref="Run"/>.
/// </summary>
internal static class TownBoardShot
{
    public static int Run(string path)
    {
        var ui = new UiRenderer();
        var menus = new Widgets(ui);
        var screen = new TownBoardScreen(menus);
        var (keeper, feature, player) = Fixture();
        screen.Open(keeper, feature, player);
        ui.Begin(1920, 1080);
        // The pointer sits at (-1, -1), off the 1920×1080 surface, so no widget draws in a hovered
        // state.
        menus.BeginFrame(new Vector2(-1f, -1f));
        screen.Draw(1920, 1080);
        UiShot.Write(ui, 1920, 1080, path);
        Console.WriteLine($"Wrote {path}: {keeper.Ledger.Count} jobs in hand, {keeper.Read(feature).Posted.Count} notices up.");
        return 0;
    }

    /// <summary>
    /// Ashby's board at reputation thirty-four, forty minutes into play. Five jobs are held,
    /// each at its own progress, and three notices are posted: the boar, the hides and the camp.
    /// The player carries fourteen wood.
    /// </summary>
    internal static (TownBoardKeeper Keeper, TownBoardFeature Feature, Player Player) Fixture()
    {
        // The need database lives under the system temp folder, so repeated runs share one
        // location instead of writing beside the game.
        var db = new TownNeedDatabase(Path.Combine(Path.GetTempPath(), "belnozo_board_shot"));
        var keeper = new TownBoardKeeper(new VoxelWorld(null!, 11), db)
        {
            PlayedSeconds = 2400,
            // Every place the board checks counts as built up.
            BuildingsForChecks = (_, _) => 20,
        };
        var feature = new TownBoardFeature("Ashby", 4000, 4000, 4000 + 6, 4000, 100, null);
        // The first job belongs to Zealmoor at site 9000, so the ledger holds work from more than
        // one village while Ashby's board is open.
        Accept(Job(9000, "Zealmoor", "cull_wolves", TownNeedKind.Cull, "Cull the Wolves", "Wolf", 30, 40), 12);
        Accept(Job(4000, "Ashby", "cull_wolves", TownNeedKind.Cull, "Cull the Wolves", "Wolf", 30, 40), 0);
        Accept(Job(4000, "Ashby", "contribute_wood", TownNeedKind.Contribute, "Timber for the Town", "Wood", 50, 20), 20);
        Accept(Job(4000, "Ashby", "cull_skeletons", TownNeedKind.Cull, "Break the Bones", "Skeleton", 15, 20), 15);
        Accept(Job(4000, "Ashby", "deliver_post", TownNeedKind.Deliver, "Carry the Post", "", 1, 20, "ZEALMOOR"), 0);
        var state = keeper.StateOf(4000, 4000, "Ashby");
        state.Reputation = 34;
        // Stamping the current epoch marks the board as fresh, so the posted notices set below are
        // what the screen shows.
        state.Epoch = keeper.EpochNow;
        state.Posted = new List<SavedTownJob>
        {
            Job(4000, "Ashby", "cull_boar", TownNeedKind.Cull, "Drive Off the Boar", "Boar", 12, 20),
            Job(4000, "Ashby", "contribute_leather", TownNeedKind.Contribute, "Hides for the Tanner", "Leather", 15, 20),
            Job(4000, "Ashby", "clear_camp", TownNeedKind.ClearPoi, "Clear Out the Camp", "", 1, 40, "THE BARROW"),
        };
        var player = new Player();
        player.GiveMaterial(ForgeMaterial.Wood, 14);
        return (keeper, feature, player);

        void Accept(SavedTownJob job, int progress)
        {
            keeper.Accept(job);
            var ledger = keeper.Ledger;
            // Accept appends, so the newest job is the last ledger entry; the progress override
            // must follow the Accept call to land on the right job.
            ledger[ledger.Count - 1].Progress = progress;
        }
    }

    internal static SavedTownJob Job(
        int site, string village, string need, TownNeedKind kind, string title, string target, int amount, int coins,
        string place = "")
    {
        var job = new SavedTownJob
        {
            Need = need,
            Kind = kind,
            VillageX = site,
            VillageZ = site,
            Village = village,
            Title = title,
            Target = target,
            TargetName = place.Length > 0 ? place : target.ToUpperInvariant(),
            Amount = amount,
            RewardCoins = coins,
            RewardReputation = 1,
            PlaceX = place.Length > 0 ? 9000 : 0,
            PlaceZ = place.Length > 0 ? 9000 : 0,
            PlaceName = place,
        };
        return job;
    }

    /// <summary>
    /// Whether a job of the fixture's ledger is one of Ashby's, whose board the fixture opens: the
    /// Zealmoor job is held too, but is no tile there.
    /// </summary>
    internal static bool IsAJobInTheLedger(SavedTownJob job) => job.VillageX == 4000 && job.VillageZ == 4000;
}
