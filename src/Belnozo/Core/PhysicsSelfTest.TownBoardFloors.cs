/*
 * Self-tests for the town board keeper, each returning true on pass or printing one indented line
 * and returning false at the first mismatch. Each test builds a keeper over a world made with a
 * null GL handle and a seed, then drives accepts, kills, camp clearings, timber payments, restocks
 * or save round trips and reads back progress, text or reputation. Kills and clearings go to
 * matching missions in the order they were taken, which several tests check across a reload. Tests
 * that touch disk use a GUID-named temp folder and delete it in finally, and the layout test
 * restores the settlements override there too.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Two towns post a wolf cull each (FLOOR): kills fill the one taken first,
    /// then the other - across a save and reload - and a seventh wolf counts for nobody.
    /// </summary>
    static bool FloorKillsGoToTheFirstTakenCull()
    {
        // The "N" GUID format gives each run its own folder name; the finally block deletes that
        // folder under the temp path.
        string dir = "belnozo-queue-" + Guid.NewGuid().ToString("N");
        try
        {
            var (keeper, entities, player) = CullRig(dir, WolvesOnly(3));
            TownBoardFeature zealmoor = LoneBoard(9000, 9000, "Zealmoor");
            TownBoardFeature ashby = LoneBoard(4000, 4000, "Ashby");
            // Single() throws unless each board posts exactly one job. Zealmoor is accepted before
            // Ashby, and that order is what the loop below expects kills to follow.
            if (!keeper.Accept(keeper.Read(zealmoor).Posted.Single()) || !keeper.Accept(keeper.Read(ashby).Posted.Single()))
            {
                Console.WriteLine("    FLOOR: two towns' culls could not both be taken");
                return false;
            }
            MobKind? wolf = entities.ResolveNamed("wolf");
            if (wolf is null)
            {
                Console.WriteLine("    FLOOR: the world cannot resolve a wolf");
                return false;
            }
            int killed = 0;
            // Each tuple is (wolf number, expected Zealmoor progress, expected Ashby progress).
            // Wolves 1–3 fill Zealmoor to 3, wolves 4–6 fill Ashby to 3, and wolf 7 leaves both at
            // 3 because neither job has room.
            foreach (var (wolfNumber, expectZealmoor, expectAshby) in new[] { (1, 1, 0), (2, 2, 0), (3, 3, 0), (4, 3, 1), (5, 3, 2), (6, 3, 3), (7, 3, 3) })
            {
                // The save and reload happens before the fifth kill, while Ashby holds 1 of 3, so
                // the split of kills is checked across a restore.
                if (wolfNumber == 5)
                {
                    var boards = new List<SavedTownBoard>();
                    var jobs = new List<SavedTownJob>();
                    keeper.CaptureTo(boards, jobs, out double played);
                    // Only the job list goes through JSON; the boards list is handed to the new
                    // keeper as captured.
                    List<SavedTownJob> reloaded = JsonSerializer.Deserialize<List<SavedTownJob>>(JsonSerializer.Serialize(jobs))!;
                    // The old keeper is unsubscribed before it is replaced, or it would keep
                    // receiving MobKilled and counting kills alongside the new one.
                    entities.MobKilled -= keeper.OnMobKilled;
                    keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 11), WolvesOnly(3));
                    keeper.RestoreFrom(boards, reloaded, played);
                    entities.MobKilled += keeper.OnMobKilled;
                }
                var hunt = new cyd { keeper = keeper, entities = entities, wolf = wolf, player = player, killed = killed };
                if (!KillWolf(ref hunt))
                {
                    Console.WriteLine($"    FLOOR: wolf {wolfNumber} did not die in this rig");
                    return false;
                }
                killed = hunt.killed;
                int zealmoorProgress = JobFor("Zealmoor", ref hunt).Progress;
                int ashbyProgress = JobFor("Ashby", ref hunt).Progress;
                // The two progress values together may never exceed the wolves killed. This is
                // checked before the exact values so that double counting gets its own message.
                if (zealmoorProgress + ashbyProgress > killed)
                {
                    Console.WriteLine($"    {killed} wolves counted {zealmoorProgress + ashbyProgress} times - Zealmoor {zealmoorProgress}, Ashby {ashbyProgress}");
                    return false;
                }
                if (zealmoorProgress != expectZealmoor || ashbyProgress != expectAshby)
                {
                    Console.WriteLine($"    after {killed} wolves: Zealmoor (taken first) {zealmoorProgress}, Ashby {ashbyProgress} - "
                                      + $"expected {expectZealmoor} and {expectAshby}");
                    return false;
                }
            }
            Console.WriteLine($"    {killed} wolves: three to Zealmoor, taken first, then three to Ashby across a save, "
                              + "and the seventh to nobody");
            return true;
        }
        finally
        {
            // Cleanup is best effort: any exception is swallowed so that a missing or locked
            // folder cannot fail the test.
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), dir), true); } catch { }
        }
    }

    /// <summary>
    /// Only the player's kills count (FLOOR): a wolf the world kills counts nothing,
    /// one the player cut and left burning counts once the fire finishes it.
    /// </summary>
    static bool FloorOnlyThePlayersKillsCount()
    {
        string dir = "belnozo-earned-" + Guid.NewGuid().ToString("N");
        try
        {
            var (keeper, entities, player) = CullRig(dir, WolvesOnly(5));
            keeper.Accept(keeper.Read(LoneBoard(4000, 4000, "Testholme")).Posted.Single());
            MobKind? wolf = entities.ResolveNamed("wolf");
            if (wolf is null)
            {
                Console.WriteLine("    FLOOR: the world cannot resolve a wolf");
                return false;
            }
            Mob untouched = entities.SpawnAt(wolf, new Vector3(6f, 64f, 0f), 1, true, null);
            // A null source stands for a kill by the world, and Health + 1000 makes sure the blow
            // is lethal.
            untouched.ApplyDamage(untouched.Health + 1000f, Vector3.Zero, null);
            // One 1/60-second update lets the entity manager process the death and drop the wolf
            // from Mobs.
            entities.Update(1f / 60f, player);
            if (untouched.IsAlive || entities.Mobs.Contains(untouched))
            {
                Console.WriteLine("    FLOOR: the wolf the world killed did not die in this rig");
                return false;
            }
            // This baseline is the progress after the world's kill, and it must stay 0. Later
            // progress is measured against it.
            int worldKill = keeper.Ledger.Single().Progress;
            Mob burning = entities.SpawnAt(wolf, new Vector3(12f, 64f, 0f), 1, true, null);
            // One point of damage from the player marks this wolf as the player's, so the fire
            // that finishes it should still credit the cull.
            burning.ApplyDamage(1f, Vector3.Zero, player);
            burning.AddStatus(StatusKind.Burning, 400f, 6f);
            // This runs at most six simulated seconds of 1/60-second frames (about 360 updates).
            // It stops as soon as the wolf leaves Mobs.
            for (float t = 0f; t < 6f && entities.Mobs.Contains(burning); t += 1f / 60f)
                entities.Update(1f / 60f, player);
            if (burning.IsAlive || entities.Mobs.Contains(burning))
            {
                Console.WriteLine("    FLOOR: the burning wolf did not die in this rig");
                return false;
            }
            // Subtracting the baseline isolates what the fire death added; the test expects
            // exactly 1.
            int fireKill = keeper.Ledger.Single().Progress - worldKill;
            if (worldKill != 0 || fireKill != 1)
            {
                Console.WriteLine($"    a wolf nobody touched counted {worldKill}, and one the player cut and "
                                  + $"left burning counted {fireKill}");
                return false;
            }
            Console.WriteLine("    a wolf killed by the world counted nothing; one the player cut and the fire finished counted one");
            return true;
        }
        finally
        {
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), dir), true); } catch { }
        }
    }

    /// <summary>
    /// A camp mission is finished once (FLOOR): a second clearing of the same camp
    /// finishes the next mission taken on it, and a camp nobody was sent to finishes nothing.
    /// </summary>
    static bool FloorOneClearingFinishesOneCampMission()
    {
        // This test uses no rig and no temp folder. Camp jobs are built directly, and the ledger
        // keeps them in accept order: Zealmoor at camp 700, Ashby at camp 700, Ashby at camp 1900.
        var keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 7), ScratchNeeds());
        keeper.Accept(CampJob("Zealmoor", 9000, 700));
        keeper.Accept(CampJob("Ashby", 4000, 700));
        keeper.Accept(CampJob("Ashby", 4000, 1900));
        if (keeper.Ledger.Count != 3)
        {
            Console.WriteLine($"    FLOOR: {keeper.Ledger.Count} camp missions taken, not 3");
            return false;
        }
        SavedTownJob first = keeper.Ledger[0];
        SavedTownJob second = keeper.Ledger[1];
        SavedTownJob elsewhere = keeper.Ledger[2];
        // The three jobs are bundled only so that Progress can print their state in failure
        // messages.
        var camps = new cyf { first = first, second = second, elsewhere = elsewhere };
        // Camp 5555 matches no taken mission, so nothing may complete.
        keeper.OnPoiCleared(5555, 500);
        if (first.Complete || second.Complete || elsewhere.Complete)
        {
            Console.WriteLine("    a camp nobody was sent to finished something: " + Progress(ref camps));
            return false;
        }
        // The first clearing of the shared camp 700 must complete only Zealmoor's job, the one
        // taken earlier.
        keeper.OnPoiCleared(700, 500);
        if (!first.Complete || second.Complete || elsewhere.Complete)
        {
            Console.WriteLine("    one clearing of the shared camp left " + Progress(ref camps) + " - it should finish Zealmoor's alone");
            return false;
        }
        // A second clearing of camp 700 moves on to the next mission taken on it, Ashby's, and
        // still leaves camp 1900 open.
        keeper.OnPoiCleared(700, 500);
        if (!second.Complete || elsewhere.Complete)
        {
            Console.WriteLine("    the shared camp cleared again left " + Progress(ref camps));
            return false;
        }
        keeper.OnPoiCleared(1900, 500);
        if (!elsewhere.Complete)
        {
            Console.WriteLine("    the other camp cleared left " + Progress(ref camps));
            return false;
        }
        Console.WriteLine("    two clearings of one camp finished Zealmoor's mission then Ashby's, in the order taken; a camp nobody was sent to finished nothing");
        return true;
    }

    /// <summary>
    /// A mission waiting behind another says whose it waits on, on its row and its card,
    /// and stops saying so once the one ahead is full.
    /// </summary>
    static bool FloorWaitingMissionNamesWhoseItWaitsOn()
    {
        // The keeper is built directly with no entity manager. Kills are fed to OnMobKilled by
        // hand further down.
        var keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 7), WolvesOnly(3));
        keeper.Accept(keeper.Read(LoneBoard(9000, 9000, "Zealmoor")).Posted.Single());
        keeper.Accept(keeper.Read(LoneBoard(4000, 4000, "Ashby")).Posted.Single());
        SavedTownJob zealmoor = keeper.Ledger.Single(j => j.Village == "Zealmoor");
        SavedTownJob ashby = keeper.Ledger.Single(j => j.Village == "Ashby");
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        // Ahead should return the very job object that a mission waits behind. Zealmoor, taken
        // first, waits on nobody, and Ashby waits on Zealmoor.
        if (!ReferenceEquals(keeper.Ahead(ashby), zealmoor) || keeper.Ahead(zealmoor) != null)
        {
            Console.WriteLine($"    Ashby is waiting on {keeper.Ahead(ashby)?.Village ?? "nobody"} and "
                              + $"Zealmoor on {keeper.Ahead(zealmoor)?.Village ?? "nobody"}");
            return false;
        }
        var page = new cyg { keeper = keeper, player = player };
        string before = JobsText(ref page);
        // "WORK IN HAND" only proves the screen rendered at all, which is checked first so that an
        // empty render isn't reported as a missing wait line.
        if (!before.Contains("WORK IN HAND"))
        {
            Console.WriteLine("    FLOOR: the JOBS screen did not read back at all: " + before);
            return false;
        }
        // "3 MORE THERE" is Zealmoor's remaining need: 3 wolves asked minus 0 killed.
        if (!before.Contains("ASHBY - WAITING ON ZEALMOOR") || !before.Contains("KILLS GO TO ZEALMOOR FIRST - 3 MORE THERE"))
        {
            Console.WriteLine("    the waiting mission does not say whose it waits on: " + before);
            return false;
        }
        for (int i = 0; i < 3; i++)
        {
            // Wolves are built as bare Mob instances with distinct seeds and killed by the player.
            // This gives OnMobKilled player-credited kills without spawning anything.
            var wolf = new Mob(MobKind.Wolf, new Vector3(1f, 120f, 1f), 1, new Random(i), null);
            wolf.ApplyDamage(wolf.Health + 1000f, Vector3.Zero, player);
            keeper.OnMobKilled(wolf);
        }
        string after = JobsText(ref page);
        // After three kills Zealmoor is full, so Ahead(ashby) must be null and no WAITING text may
        // remain anywhere on the screen.
        if (!zealmoor.Complete || keeper.Ahead(ashby) != null || after.Contains("WAITING"))
        {
            Console.WriteLine($"    with Zealmoor full ({zealmoor.Progress} of {zealmoor.Amount}) Ashby still reads as waiting: {after}");
            return false;
        }
        Console.WriteLine("    while Zealmoor filled, Ashby's row read WAITING ON ZEALMOOR and its card said the kills go there first; once Zealmoor was full, neither said so");
        return true;
    }

    /// <summary>
    /// Timber is paid in part: an empty bag pays nothing, the board takes no more
    /// than it is owed, and a full job takes nothing further.
    /// </summary>
    static bool FloorWoodIsPaidInPart()
    {
        TownNeedDatabase needs = ScratchNeeds();
        // Only contribute_wood stays enabled, asking 50 timber for 100 coins. Every need is saved
        // back so the keeper built next sees only that one.
        foreach (TownNeedBlueprint need in needs.All.ToList())
        {
            need.Enabled = string.Equals(need.Id, "contribute_wood", StringComparison.Ordinal);
            if (need.Enabled)
            {
                need.Amount = 50;
                need.RewardCoins = 100;
            }
            needs.Save(need);
        }
        var keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 11), needs);
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        keeper.Accept(keeper.Read(LoneBoard(4000, 4000, "Testholme")).Posted.Single());
        SavedTownJob job = keeper.Ledger[0];
        // With no wood in the bag, Contribute must pay in 0.
        if (keeper.Contribute(player, job) != 0)
        {
            Console.WriteLine("    an empty bag still paid something in");
            return false;
        }
        player.GiveMaterial(ForgeMaterial.Wood, 30);
        // 30 timber against 50 owed is all taken: progress becomes 30 and the bag is left at 0.
        if (keeper.Contribute(player, job) != 30)
        {
            Console.WriteLine("    thirty timber was refused as part payment");
            return false;
        }
        if (job.Progress != 30 || player.MaterialCount(ForgeMaterial.Wood) != 0)
        {
            Console.WriteLine($"    progress {job.Progress}, bag {player.MaterialCount(ForgeMaterial.Wood)}");
            return false;
        }
        player.GiveMaterial(ForgeMaterial.Wood, 50);
        // Of 50 given, only 20 are still owed (50 − 30). The board must take 20 and leave 30 in
        // the bag.
        if (keeper.Contribute(player, job) != 20)
        {
            Console.WriteLine("    the board took more than it was owed");
            return false;
        }
        if (!job.Complete || player.MaterialCount(ForgeMaterial.Wood) != 30)
        {
            Console.WriteLine($"    left {player.MaterialCount(ForgeMaterial.Wood)} timber, expected 30");
            return false;
        }
        // A completed job must take nothing more, even with 30 timber still in the bag.
        return keeper.Contribute(player, job) == 0;
    }

    /// <summary>
    /// A taken job leaves the board, and a restock leaves the job in hand as it was
    /// and still lets it be handed in for pay.
    /// </summary>
    static bool FloorRestockKeepsTheJobInHand()
    {
        TownNeedDatabase needs = ScratchNeeds();
        var keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 5), needs) { PlayedSeconds = 0d };
        TownBoardFeature board = LoneBoard(4000, 4000, "Testholme");
        List<SavedTownJob> posted = keeper.Read(board).Posted;
        SavedTownJob taken = posted[0];
        keeper.Accept(taken);
        // Progress 2 is set on the ledger entry so a restock that rebuilt or reset the job in hand
        // would show up.
        keeper.Ledger[0].Progress = 2;
        // Among the posted jobs not yet taken, none may be the same job as the one accepted.
        if (keeper.Read(board).Posted.Where(p => !keeper.Taken(p)).Any(p => p.Same(taken)))
        {
            Console.WriteLine("    the board still offered a job already taken");
            return false;
        }
        // The clock is moved to three restock periods plus 25 seconds, so the next Read comes
        // after restocks are due.
        keeper.PlayedSeconds = keeper.RestockSeconds * 3d + 25d;
        if (keeper.Read(board).Posted.Count == 0)
        {
            Console.WriteLine("    the restocked board is empty");
            return false;
        }
        if (keeper.Ledger.Count != 1)
        {
            Console.WriteLine($"    the restock left {keeper.Ledger.Count} jobs in hand, expected 1");
            return false;
        }
        SavedTownJob inHand = keeper.Ledger[0];
        if (!inHand.Same(taken) || inHand.Progress != 2)
        {
            Console.WriteLine($"    the job in hand changed under the restock: {inHand.Title} at {inHand.Progress}");
            return false;
        }
        // Progress is filled to Amount so the job can be handed in. Coins must then rise above
        // their starting value.
        inHand.Progress = inHand.Amount;
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        int coinsBefore = player.Coins;
        if (!keeper.TurnIn(player, inHand))
        {
            Console.WriteLine("    a job could not be handed in after its board restocked");
            return false;
        }
        return player.Coins > coinsBefore;
    }

    /// <summary>
    /// The played clock, the work in hand and a town's memory of the player survive
    /// a capture and restore and a round trip through JSON; the board does not repost on load.
    /// </summary>
    static bool FloorBoardStateSurvivesTheSave()
    {
        TownNeedDatabase needs = ScratchNeeds();
        var world = new VoxelWorld((GL)null!, 4242);
        var keeper = new TownBoardKeeper(world, needs) { PlayedSeconds = 1234d };
        TownBoardFeature board = LoneBoard(4000, 4000, "Testholme");
        List<SavedTownJob> posted = keeper.Read(board).Posted;
        keeper.Accept(posted[0]);
        keeper.Ledger[0].Progress = 3;
        // The later capture and restore checks depend on these writes reaching the keeper's own
        // state for this board.
        SavedTownBoard state = keeper.StateOf(board.SiteX, board.SiteZ, board.Village);
        state.Visited = true;
        state.Mayor = true;
        state.ElectionEpoch = 7;
        var boards = new List<SavedTownBoard>();
        var jobs = new List<SavedTownJob>();
        keeper.CaptureTo(boards, jobs, out double played);
        var restored = new TownBoardKeeper(world, needs);
        restored.RestoreFrom(boards, jobs, played);
        // The clock is compared as a float within 0.01 of 1234 rather than for exact equality.
        if (MathF.Abs((float)(restored.PlayedSeconds - 1234d)) > 0.01f)
        {
            Console.WriteLine("    the played clock did not survive");
            return false;
        }
        if (restored.Ledger.Count != 1 || restored.Ledger[0].Progress != 3)
        {
            Console.WriteLine("    the work in hand did not survive");
            return false;
        }
        if (!restored.VisitedAt(board.SiteX, board.SiteZ) || !restored.MayorOf(board.SiteX, board.SiteZ))
        {
            Console.WriteLine("    the visit or the mayoralty did not survive");
            return false;
        }
        // The board list goes through JSON, and the pattern checks that there is exactly one board
        // with Visited, Mayor and ElectionEpoch 7 intact.
        List<SavedTownBoard>? reread = JsonSerializer.Deserialize<List<SavedTownBoard>>(JsonSerializer.Serialize(boards));
        if (reread is not { Count: 1 } || reread[0] is not { Visited: true, Mayor: true, ElectionEpoch: 7 })
        {
            Console.WriteLine("    a town's memory of the player did not survive the file");
            return false;
        }
        // The restored board must offer the same needs in the same order as before the save. A
        // repost on load would change that sequence.
        if (!restored.Read(board).Posted.Select(p => p.Need).ToList().SequenceEqual(posted.Select(p => p.Need)))
        {
            Console.WriteLine("    the board reposted itself on load");
            return false;
        }
        // The restored keeper must still recognise the original posted[0] object as taken.
        return restored.Taken(posted[0]);
    }

    /// <summary>Each quarter of the reputation meter reads as its own standing.</summary>
    static bool FloorStandingBandsByQuarter()
    {
        // All 101 percents are swept. Each band boundary falls to the lower band: 25 is Stranger,
        // 26 Friendly, 50 Friendly, 51 Trusted, 75 Trusted, 76 Revered.
        for (int percent = 0; percent <= 100; percent++)
        {
            Standing expected = percent <= 25 ? Standing.Stranger
                              : percent <= 50 ? Standing.Friendly
                              : percent <= 75 ? Standing.Trusted
                              : Standing.Revered;
            if (Reputation.StandingAt(percent) != expected)
            {
                Console.WriteLine($"    {percent}% reads as {Reputation.StandingAt(percent)}, not {expected}");
                return false;
            }
        }
        return true;
    }

    /// <summary>Every live need pays 1% of a village's full meter of 100 points.</summary>
    static bool FloorAMissionIsWorthOnePercent()
    {
        TownNeedDatabase needs = ScratchNeeds();
        // BuildingsForChecks is overridden to report WallRise buildings at any site, so the meter
        // size doesn't depend on world generation.
        var keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 11), needs) { BuildingsForChecks = (_, _) => WallRise };
        TownBoardFeature board = LoneBoard(4000, 4000, "Testholme");
        if (keeper.PointsForFullAt(board.SiteX, board.SiteZ) != 100)
        {
            Console.WriteLine($"    a full meter is {keeper.PointsForFullAt(board.SiteX, board.SiteZ)} points in a village, not 100");
            return false;
        }
        // Every live need must pay exactly 1 reputation point.
        foreach (TownNeedBlueprint need in needs.Live)
        {
            if (need.RewardReputation != 1)
            {
                Console.WriteLine($"    {need.Id} pays {need.RewardReputation}%, not the 1% ruled");
                return false;
            }
        }
        TownBoardFeature town = LoneBoard(4000, 4000, "Testholme");
        SavedTownBoard state = keeper.StateOf(town.SiteX, town.SiteZ, town.Village);
        // With a 100-point meter, 1 point must read as 1% and 7 points as 7%.
        state.Reputation = 1;
        int one = keeper.PercentAt(town.SiteX, town.SiteZ);
        state.Reputation = 7;
        int seven = keeper.PercentAt(town.SiteX, town.SiteZ);
        if (one != 1 || seven != 7)
        {
            Console.WriteLine($"    one mission reads {one}%, seven read {seven}%");
            return false;
        }
        Console.WriteLine("    1% a mission - 100 to be revered, a house worth 5");
        return true;
    }

    /// <summary>
    /// A full meter asks 100, 200 or 300 points as a village, town or city,
    /// so the same points read as less of a bigger place.
    /// </summary>
    static bool FloorPointsForFullGrowWithTheTown()
    {
        // These pairs pin the size bands: 0 and 1 building ask 100, 16 through 25 ask 200, and 26
        // and 60 ask 300.
        foreach (var (buildings, points) in new[] { (0, 100), (1, 100), (WallRise, 100), (16, 200), (20, 200), (25, 200), (26, 300), (60, 300) })
        {
            if (Reputation.PointsForFull(buildings) != points)
            {
                Console.WriteLine($"    a town of {buildings} buildings asks {Reputation.PointsForFull(buildings)} points, not {points}");
                return false;
            }
        }
        var keeper = new TownBoardKeeper(new VoxelWorld((GL)null!, 11), ScratchNeeds());
        TownBoardFeature town = LoneBoard(4000, 4000, "Testholme");
        var meter = new cxi { keeper = keeper, town = town };
        keeper.StateOf(town.SiteX, town.SiteZ, town.Village).Reputation = 30;
        // PercentWith reads the same 30 points against a given building count. At 10 buildings
        // that is 30 of 100, or 30%.
        int village = PercentWith(10, ref meter);
        int townPercent = PercentWith(20, ref meter);
        // GroundY is passed as the building count and must read as a city: 30 of 300 is 10%.
        int city = PercentWith(GroundY, ref meter);
        if (village != 30 || townPercent != WallRise || city != 10)
        {
            Console.WriteLine($"    thirty points reads {village}% in a village, {townPercent}% in a town and {city}% in a city");
            return false;
        }
        // 300 points in a city fill the meter: 300 of 300 is 100%.
        keeper.StateOf(town.SiteX, town.SiteZ, town.Village).Reputation = 300;
        if (PercentWith(GroundY, ref meter) != 100)
        {
            Console.WriteLine($"    three hundred points in a city reads {PercentWith(GroundY, ref meter)}%, not a full meter");
            return false;
        }
        Console.WriteLine($"    thirty points: {village}% of a village, {townPercent}% of a town, {city}% of a city");
        return true;
    }

    /// <summary>
    /// A town's size is the buildings its layout draws: eighteen drawn houses make
    /// a town that asks 200 points for a full meter.
    /// </summary>
    static bool FloorTownSizeCountsDrawnBuildings()
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_townsize_" + Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        // The current override is saved so the finally block can put it back for the tests that
        // follow.
        var saved = Paths.SettlementsOverride;
        try
        {
            Paths.SettlementsOverride = dir;
            // Reset drops any loaded layouts so the database and the world read from the override
            // folder.
            SettlementLayouts.Reset();
            var layouts = new SettlementLayoutDatabase(dir);
            layouts.Load();
            // Chance 100 is set on the layout written to the override folder; the world is then
            // expected to plant a village near the origin.
            var layout = new SettlementLayout { Id = "townsize", Name = "Town Size", Chance = 100 };
            for (int i = 0; i < 18; i++)
                layout.Buildings.Add(new SettlementLayoutBuilding { Structure = "house_small", X = 24 + i % 6 * FlaxBlockSize, Z = -30 + i / 6 * 24, Rotation = 0 });
            layout.Gates.Add(new SettlementLayoutCell { X = 80, Z = 0 });
            layouts.Save(layout);
            // Resetting again after Save makes the world built next load the new layout.
            SettlementLayouts.Reset();
            var world = new VoxelWorld((GL)null!, 4242);
            if (world.Generator.Settlements.Nearest(0, 0, 6) is not SettlementSite site)
            {
                Console.WriteLine("    the world planted no village to count");
                return false;
            }
            var keeper = new TownBoardKeeper(world, ScratchNeeds());
            // The count must match the 18 buildings the layout draws, which puts the site in the
            // 200-point band.
            if (keeper.BuildingsAt(site.X, site.Z) != 18)
            {
                Console.WriteLine($"    {site.Name} counts {keeper.BuildingsAt(site.X, site.Z)} buildings, not the 18 its layout draws");
                return false;
            }
            if (keeper.PointsForFullAt(site.X, site.Z) != 200)
            {
                Console.WriteLine($"    a town of 18 asks {keeper.PointsForFullAt(site.X, site.Z)} points, not 200");
                return false;
            }
            keeper.StateOf(site.X, site.Z, site.Name).Reputation = 100;
            // 100 points against a 200-point meter must read as 50%.
            if (keeper.PercentAt(site.X, site.Z) != 50)
            {
                Console.WriteLine($"    a hundred points in a 18-building town reads {keeper.PercentAt(site.X, site.Z)}%, not half a meter");
                return false;
            }
            Console.WriteLine($"    {site.Name}: 18 drawn buildings, {keeper.PointsForFullAt(site.X, site.Z)} points to be revered");
            return true;
        }
        finally
        {
            // The override and the layout cache are restored even on failure, so later tests don't
            // generate worlds from this layout.
            Paths.SettlementsOverride = saved;
            SettlementLayouts.Reset();
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
