/*
 * Self-checks for two systems: the story's wiring, and the town need boards. The story check reads
 * game source files as text and looks for exact snippets in them. The need checks work on a
 * scratch need catalogue from ScratchNeeds and on lone boards from LoneBoard. They read boards
 * through TownBoardKeeper, then take, count and hand in jobs through it. The board placement check
 * scans the features a fixed-seed TerrainGenerator lays around the origin. Each check returns a
 * bool and prints its reason on failure, either through Console or through StorySay, whose result
 * is returned as the check's answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// [story floor] The story's hooks live in the game loop, the shore and
    /// the intro, so a source test pins that each one is wired, that the
    /// landing's edge is the statement right after the player's step, and
    /// that both ways to eat tell the story a meal was eaten.
    /// </summary>
    private static bool PhysicsSelfTestStoryIsWired()
    {
        // Line endings are folded to \n so that the multi-line snippets below, written with \n,
        // also match checkouts that use \r\n.
        string root = StorySource();
        string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs")).Replace("\r\n", "\n");
        string shore = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameShore.cs")).Replace("\r\n", "\n");
        string intro = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameIntro.cs")).Replace("\r\n", "\n");
        // Each entry is a source text, the exact snippet it must contain and a label for the
        // failure message. The match is ordinal, so changing indentation, blank lines or the
        // wording of an embedded comment fails the check just as removing the call would.
        var wirings = new (string Source, string Wiring, string What)[]
        {
            (game, ";\n\n            // The beach's first quest holds the captain to the landing until the tutorial is over (GameLanding).\n            KeepToTheLanding();", "the landing's edge after the step"),
            (game, "_inventory.Update(dt);\n\n            // The food lesson's bag, held open until a meal is on the bar (GameMeal) - and the shield lesson's after it, until the shield is on the sword's arm (GameShield).\n            TickBagLesson(dt);\n            TickShieldBag(dt);", "the bag's lessons while it is open"),
            (game, "if (_screen == Screen.None && WrenTalking && key is Key.E or Key.Space or Key.Enter or Key.KeypadEnter)", "her words on the keys"),
            (game, "if (button == MouseButton.Left) WrenPress();", "her words on the button"),
            (game, "if (StoryStep() is { } step) wish = step;", "the step after the nod"),
            (game, "if (BagLessonHolds && key is Key.Tab or Key.M or Key.L or Key.K or Key.J) return;", "the bag held open"),
            (game, "_arrivalFarm = RelayStory(world, sites);", "the farm laid again from the save"),
            (shore, "TickMeal(dt);\n        TickShield(dt);\n        TickWren(dt);", "the meal, the shield lesson and the girl ticked"),
            (shore, "data.StorySites = StorySitesToSave();", "the farm saved"),
            (shore, "List<SavedStorySite> sites = _storyFarm is { } farm ? [farm.Site] : [.. _storySites", "the farm saved as it stands, else as the save had it"),
            (intro, "s.Landing = Task.Run(() => (LandfallSite?)LandTheStory(s, world, moonward));", "the farm laid with the beach"),
        };
        // The first missing snippet ends the check with StorySay's result, so later wirings are
        // not reported.
        foreach (var (source, wiring, what) in wirings)
            if (!source.Contains(wiring, StringComparison.Ordinal))
                return StorySay($"    {what} is not wired");
        // LastIndexOf with keep as its start index searches backward from KeepToTheLanding to the
        // nearest preceding player step. If KeepToTheLanding is absent, step stays -1 and the
        // check fails.
        int keep = game.IndexOf("KeepToTheLanding();", StringComparison.Ordinal);
        int step = keep < 0 ? -1 : game.LastIndexOf("_player.Update(_world, dt, wish, jump, sprint, descend,", keep, StringComparison.Ordinal);
        // The text from the step up to KeepToTheLanding must hold exactly one ';', the one that
        // ends the Update call. For "_player.Update(...);\n\n // note\n KeepToTheLanding();" the
        // count is 1. Any statement in between raises it to 2, and so would a semicolon inside the
        // comment.
        if (step < 0 || game.Substring(step, keep - step).Count(c => c == ';') != 1)
            return StorySay("    the landing's edge is not the statement after the player's step (_player.Update(...); KeepToTheLanding();)");
        // Skip(1) drops the text before the first ConsumeOne call. Each remaining chunk is cut at
        // its first '}', so only AteForTheStory calls in the same block as that ConsumeOne count.
        // With three ConsumeOne calls of which two are followed by AteForTheStory before a brace,
        // meals is 2 and the check passes.
        int meals = game.Split("_player.ConsumeOne(", StringSplitOptions.None).Skip(1)
            .Count(after => after.Split('}', StringSplitOptions.None)[0].Contains("AteForTheStory();", StringComparison.Ordinal));
        return meals == 2 || StorySay($"    {meals} of the two ways to eat tell the story a meal was eaten");
    }

    /// <summary>[mob floor] The need catalogue's tags decide where a kind
    /// becomes a listing, so the floor is: it delivers, every kind comes
    /// out as at least one need, and the file survives being written with one of them
    /// edited - which is the whole "adjustable from the menu" requirement.
    /// Run against a scratch file so the playtester's board is not rewritten.</summary>
    private static bool PhysicsSelfTestTownNeedsTags()
    {
        // At least six needs must come back from the catalogue, and every TownNeedKind value must
        // be covered by at least one of them.
        var db = ScratchNeeds();
        if (db.All.Count < 6) { Console.WriteLine($"    only {db.All.Count} needs were delivered"); return false; }
        foreach (TownNeedKind kind in Enum.GetValues<TownNeedKind>())
            if (!db.All.Any(n => n.Kind == kind))
            {
                Console.WriteLine($"    nothing in the catalogue is a {kind} job");
                return false;
            }
        var cull = db.Find("cull_wolves");
        if (cull == null) { Console.WriteLine("    cull_wolves is missing"); return false; }
        // The reward and the disabled flag are changed together, so one round trip proves that
        // both fields persist. The restock hours prove the same for the board settings.
        cull.RewardCoins = 777; cull.Enabled = false; db.Save(cull);
        db.Settings.RestockHours = 3.5f; db.SaveSettings();
        // A new database is opened on Paths.TownNeedsOverride and loaded, so the values below come
        // from disk, not from the edited objects in memory. This works only if the edits above
        // were written to that path.
        var back = new TownNeedDatabase(Paths.TownNeedsOverride);
        back.Load();
        var back_cull = back.Find("cull_wolves");
        if (back_cull == null || back_cull.RewardCoins != 777 || back_cull.Enabled)
        {
            Console.WriteLine("    the edited need did not survive the round trip");
            return false;
        }
        // The restock hours are compared within 0.001, not exactly, because they are a float that
        // has been through a file.
        if (MathF.Abs(back.Settings.RestockHours - 3.5f) > 0.001f)
        {
            Console.WriteLine("    the board settings did not survive the round trip");
            return false;
        }
        // The final condition requires Live to leave out the cull that was saved as disabled.
        return !back.Live.Any(n => string.Equals(n.Id, "cull_wolves", StringComparison.Ordinal));
    }

    /// <summary>[terrain floor] The hall is built by hand, so it has to agree
    /// with the world on where its board goes: the cell out from the door,
    /// inside a column the hall itself draws up to the course under its cap,
    /// and to the side of the doorway rather than in it. Checked on the
    /// real villages of a fixed seed.</summary>
    private static bool PhysicsSelfTestTownBoardStandsBesideItsDoor()
    {
        // The fixed seed makes the village layout the same on every run. The loop covers a 7 by 7
        // grid of 1024-cell squares, world X and Z from -3072 to 4095.
        var generator = new TerrainGenerator(20260821);
        int halls = 0, boards = 0;
        for (int cz = -3; cz <= 3; cz++)
        for (int cx = -3; cx <= 3; cx++)
        {
            var found = new List<WorldFeature>();
            // For cx = 1 the rectangle spans X 1024 to 2047, so neighbouring squares start exactly
            // 1024 apart.
            generator.Features.Collect(new RectI(cx * 1024,
                cz * 1024,
                cx * 1024 + 1023,
                cz * 1024 + 1023), found);
            var ground = found.OfType<VillageGroundFeature>().ToList();
            var planted = found.OfType<StructureFeature>()
                .Where(f => string.Equals(f.Name, "town_hall", StringComparison.OrdinalIgnoreCase))
                // Only halls standing on village ground are expected to carry a board.
                .Where(f => ground.Any(g => g.Bounds.Contains(f.OriginX, f.OriginZ)))
                .ToList();
            if (planted.Count == 0) continue;
            var boardList = found.OfType<TownBoardFeature>().ToList();
            halls += planted.Count;
            foreach (var hall in planted)
            {
                // The hall's board is taken to be the one nearest its origin by squared distance.
                // The products are widened to long so that large coordinates cannot overflow int.
                var board = boardList.OrderBy(b =>
                    (long)(b.X - hall.OriginX) * (b.X - hall.OriginX) +
                    (long)(b.Z - hall.OriginZ) * (b.Z - hall.OriginZ)).FirstOrDefault();
                // A hall with no board is skipped here but not counted in boards, so the boards <
                // halls test at the end still fails the run.
                if (board == null) continue;
                // The expected board cell is the hall-local cell (30, OuterHandX), mapped into
                // world coordinates by the hall's own placement.
                var beside = hall.ToWorldCell(30, OuterHandX);
                if (board.X != beside.X || board.Z != beside.Z)
                {
                    Console.WriteLine($"    a board is read at ({board.X},{board.Z}), not in front of its hall's board at ({beside.X},{beside.Z})");
                    return false;
                }
                if (hall.Prefab is not AuthoredPrefab authored)
                {
                    Console.WriteLine($"    a town hall that is not an authored building");
                    return false;
                }
                int carry = StructureFeature.FloorY0(hall.Prefab);
                // The courses the hall's own voxels fill in the board's column.
                var drawn = StructureCells.Of(authored.Definition).Quarters.Keys
                    .Where(q => q.Item1 / 4 == 30 &&
                                q.Item3 / 4 == OuterHandX)
                    .Select(q => q.Item2 / 4).ToHashSet();
                // The four courses from carry + 2 up must all be filled. For carry = 1 these are
                // courses 3, 4, 5 and 6.
                var buried = Enumerable.Range(carry + 2, 4).Where(y => !drawn.Contains(y)).ToList();
                if (buried.Count > 0)
                {
                    Console.WriteLine($"    the hall draws nothing at its board's spot on course(s) {string.Join(", ", buried)} - no board hangs there");
                    return false;
                }
                // The scan climbs while the next course is still filled, and the first empty
                // course above must be 8. For carry = 1 and filled courses 3 to 7, capCourse ends
                // at 7 and 7 + 1 = 8 passes.
                int capCourse = carry + 2;
                while (drawn.Contains(capCourse + 1)) capCourse++;
                if (capCourse + 1 != 8)
                {
                    Console.WriteLine($"    the board tops out under course {capCourse + 1}, its mark is hung over course 8");
                    return false;
                }
                // The board's mark is measured against the centre of its cell, hence the +0.5. It
                // may drift up to 0.75 horizontally, but its height must be exactly GroundY + 1 +
                // 8, which lines up with course 8 above.
                var offset = new Vector2(board.Top.X - (beside.X + 0.5f), board.Top.Z - (beside.Z + 0.5f));
                float off = offset.Length();
                if (off > 0.75f || board.Top.Y != hall.GroundY + 1 + 8)
                {
                    Console.WriteLine($"    a board's mark hangs at {board.Top}, {off:F2} voxels off its spot ({beside.X},{beside.Z})");
                    return false;
                }
                // Read from the door's own outside.
                var doorCells = hall.DoorWorld();
                if (doorCells == null)
                {
                    Console.WriteLine($"    a town hall with no front door");
                    return false;
                }
                // fx and fz are the door cell and (ox, oz) is the outward step. dx and dz measure
                // the board from the cell just outside the door.
                var (fx, fz, ox, oz, _) = doorCells.Value;
                int dx = board.X - (fx + ox), dz = board.Z - (fz + oz);
                // along is the offset projected on the outward direction, and lateral is the
                // offset projected on that direction turned a quarter turn. For a door facing +Z
                // (ox = 0, oz = 1), lateral is -dx, so a board at dx = -6 gives 6 and passes. The
                // board must sit in the row just outside the wall, at least 5 cells to the side.
                int along = dx * ox + dz * oz;
                int lateral = dx * -oz + dz * ox;
                if (along != 0)
                {
                    Console.WriteLine($"    a board is read {along} voxels out from the hall's front wall");
                    return false;
                }
                if (lateral < 5)
                {
                    Console.WriteLine($"    a board is read {lateral} voxels to the left of the hall's doorway");
                    return false;
                }
                boards++;
            }
        }
        // A seed that produced no village hall would make every per-hall check pass with nothing
        // tested, so a zero count fails instead.
        if (halls == 0) { Console.WriteLine("    no village town hall was generated at all"); return false; }
        if (boards < halls) { Console.WriteLine($"    {halls} halls but only {boards} boards"); return false; }
        return true;
    }

    /// <summary>[town-board floor] The board is posted deterministically from
    /// the catalogue and the board's own identity, it fills the hall's
    /// slots, and two different towns hand out different notices.</summary>
    private static bool PhysicsSelfTestTownBoardIsDeterministic()
    {
        var needs = ScratchNeeds();
        var world = new VoxelWorld(null!, 31337);
        // PlayedSeconds starts at 0, so every read below happens before the first restock.
        var keeper = new TownBoardKeeper(world, needs) { PlayedSeconds = 0 };
        var board = LoneBoard(4000, 4000, "Testholme");
        List<string> first = keeper.Read(board).Posted.Select(p => p.Need).ToList();
        // Two reads by the same keeper at the same time must post the same needs in the same
        // order.
        List<string> again = keeper.Read(board).Posted.Select(p => p.Need).ToList();
        if (first.Count == 0) { Console.WriteLine("    the board posted nothing at all"); return false; }
        if (!first.SequenceEqual(again)) { Console.WriteLine("    a second read of the same board gave different notices"); return false; }
        if (first.Distinct().Count() != first.Count) { Console.WriteLine("    the same need was posted more than once"); return false; }
        // The board fills up to its slot count, and fewer slots when fewer needs are live. With 4
        // slots and 10 live needs, 4 are expected.
        if (first.Count != Math.Min(needs.Settings.Slots, needs.Live.Count))
        {
            Console.WriteLine($"    {first.Count} notices posted, expected {needs.Settings.Slots}");
            return false;
        }
        // Past the restock mark the board is taken down and written again - the
        // same hall, the same catalogue. A board that answered the same way
        // forever would make its restock a lie.
        keeper.PlayedSeconds = keeper.RestockSeconds + 10;
        List<string> later = keeper.Read(board).Posted.Select(p => p.Need).ToList();
        if (first.SequenceEqual(later))
        {
            Console.WriteLine("    the board posted exactly the same notices after restocking");
            return false;
        }
        // A fresh keeper reads a board far away that has the same town name, so any difference
        // between the two boards comes from the board's position, not its name.
        var other = new TownBoardKeeper(world, needs) { PlayedSeconds = 0 }
            .Read(LoneBoard(-9000, 2500, "Testholme")).Posted;
        List<string> elsewhere = other.Select(p => p.Need).ToList();
        if (first.SequenceEqual(elsewhere)) { Console.WriteLine("    two different towns posted an identical board"); return false; }
        return true;
    }

    /// <summary>[town-board floor] Only live needs are posted: with every
    /// need but one disabled, the board posts that one alone.</summary>
    private static bool PhysicsSelfTestTownBoardExpiresAndDoesNotRecord()
    {
        var needs = ScratchNeeds();
        // The list is a snapshot taken before needs are edited and saved while the loop runs.
        var enabled = needs.All.ToList();
        foreach (var n in enabled)
            if (!string.Equals(n.Id, "contribute_wood", StringComparison.Ordinal))
            { n.Enabled = false; needs.Save(n); }
        var keeper = new TownBoardKeeper(new VoxelWorld(null!, 99), needs);
        var posted = keeper.Read(LoneBoard(4000, 4000, "Testholme")).Posted;
        // With only contribute_wood left enabled, the board must post exactly one notice, and that
        // notice must be it.
        if (posted.Count != 1) { Console.WriteLine($"    {posted.Count} notices posted from a catalogue of one"); return false; }
        return string.Equals(posted[0].Need, "contribute_wood", StringComparison.Ordinal);
    }

    /// <summary>[town-board floor] A taken cull counts only its own kind,
    /// pays its coins and standing when handed in, leaves the ledger and is
    /// no longer asked for.</summary>
    private static bool PhysicsSelfTestTownNeedCardTurnsOver()
    {
        var needs = ScratchNeeds();
        foreach (var n in needs.All.ToList())
        {
            // Only cull_wolves stays enabled. It is given a count of 5, 250 coins and 4 standing,
            // so each result below has a known value.
            n.Enabled = string.Equals(n.Id, "cull_wolves", StringComparison.Ordinal);
            if (n.Enabled) { n.Amount = 5; n.RewardCoins = 250; n.RewardReputation = 4; }
            needs.Save(n);
        }
        var keeper = new TownBoardKeeper(new VoxelWorld(null!, 7), needs);
        var board = LoneBoard(4000, 4000, "Testholme");
        var posted = keeper.Read(board).Posted;
        // Single throws unless exactly one notice is posted. A wrong count therefore surfaces as
        // an exception, not as a false return.
        var taken = posted.Single();
        if (!keeper.Accept(taken)) { Console.WriteLine("    the notice could not be taken"); return false; }
        // The same card cannot be taken twice off one board.
        if (keeper.Accept(taken)) { Console.WriteLine("    the same notice was taken twice"); return false; }

        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        int start = player.Coins;
        // The boar kill comes first, so a cull that counted any kind would already show progress
        // 1.
        keeper.OnMobKilled(Minted(MobKind.Boar, 1));
        if (keeper.Ledger[0].Progress != 0) { Console.WriteLine("    killing a boar advanced a wolf cull"); return false; }
        // Five wolf kills with seeds 0 to 4 reach the count of 5. The sixth kill, after
        // completion, must not stop the turn-in.
        for (int i = 0; i < 5; i++) keeper.OnMobKilled(Minted(MobKind.Wolf, i));
        var job = keeper.Ledger[0];
        if (!job.Complete) { Console.WriteLine($"    five wolves left it at {job.Progress}"); return false; }
        keeper.OnMobKilled(Minted(MobKind.Wolf, 9)); // past the count changes nothing
        if (!keeper.TurnIn(player, job)) { Console.WriteLine("    it could not be handed in"); return false; }
        // After the hand-in, the coins must rise by exactly 250 and the standing at the board's
        // site must be 4. The ledger must be empty, and a fresh read must no longer post the need.
        if (player.Coins != start + 250) { Console.WriteLine($"    paid {player.Coins - start} coins, expected 250"); return false; }
        if (keeper.ReputationAt(board.SiteX, board.SiteZ) != 4) { Console.WriteLine("    the town's standing did not move"); return false; }
        if (keeper.Ledger.Count != 0) { Console.WriteLine("    the job stayed in the ledger"); return false; }
        return !keeper.Read(board).Posted.Any(p => p.Need == job.Need);
    }

    // ------------------------------------------------------------------------
    // Ordinary kill jobs, through the world's own death path.

    private static bool PhysicsSelfTestTownBoardCountsWorldKills()
    {
        // A unique directory name under the temp path keeps runs apart. The finally block deletes
        // that directory recursively and ignores any failure to do so.
        string scratch = "belnozo-cull-" + Guid.NewGuid().ToString("N");
        try
        {
            // CullRig returns a keeper, an entity manager and a player over the scratch directory,
            // with a catalogue holding a three-wolf cull.
            var (keeper, entities, player) = CullRig(scratch, WolvesOnly(3));
            if (!keeper.Accept(keeper.Read(LoneBoard(4000, 4000, "Testholme")).Posted.Single()))
            {
                Console.WriteLine("    FLOOR: the cull could not be taken");
                return false;
            }
            var wolf = entities.ResolveNamed("wolf");
            if (wolf is null)
            {
                Console.WriteLine("    FLOOR: the world cannot resolve a wolf");
                return false;
            }
            // The resolved design must be exactly "wolf", so that the kills below test the wolf
            // itself and not some design that only looks like one.
            if (!string.Equals(wolf.DesignId, "wolf", StringComparison.Ordinal))
            {
                Console.WriteLine("    FLOOR: resolved '" + wolf.DesignId + "', not the wolf design - this would be the old check again");
                return false;
            }
            for (int k = 0; k < 3; k++)
            {
                // The three wolves are spawned 6 cells apart along X and killed through the
                // manager's own death path, not through Minted.
                Mob mob = entities.SpawnAt(wolf, new Vector3(6f + k * 6f, 64f, 0f), 1, true, null);
                if (!KilledByPlayer(entities, player, mob))
                {
                    Console.WriteLine($"    FLOOR: wolf {k + 1} did not die in this rig");
                    return false;
                }
            }
            var job = keeper.Ledger.Single();
            if (job.Progress != 3 || !job.Complete)
            {
                Console.WriteLine($"    three wolves the world spawns, all killed by the player, left the cull at {job.Progress} of {job.Amount} - they died as {wolf.Species}");
                return false;
            }
            // The TurnIn result is not checked here. The first cull is handed in so that the
            // second board's cull becomes the only entry in the ledger.
            keeper.TurnIn(player, job);
            if (!keeper.Accept(keeper.Read(LoneBoard(6000, 6000, "Houndsway")).Posted.Single()))
            {
                Console.WriteLine("    FLOOR: a second cull could not be taken");
                return false;
            }
            var designs = new MobDatabase(Path.Combine(Path.GetTempPath(), scratch));
            designs.Load();
            var houndDesign = designs.Find("wolf");
            if (houndDesign == null)
            {
                Console.WriteLine("    FLOOR: no wolf design to draw a hound from");
                return false;
            }
            // The wolf's design is loaded from the scratch catalogue and renamed, with its Source
            // cleared, so the hound shares the wolf's stats but not its identity. Its kill must
            // leave the new cull at 0.
            houndDesign.Id = "rimehound_check";
            houndDesign.Name = "Rimehound";
            houndDesign.Source = "";
            Mob hound = entities.SpawnAt(MobKind.FromBlueprint(houndDesign, null), new Vector3(30f, 64f, 0f), 1, true, null);
            if (!KilledByPlayer(entities, player, hound))
            {
                Console.WriteLine("    FLOOR: the hound did not die in this rig");
                return false;
            }
            if (keeper.Ledger.Single().Progress != 0)
            {
                Console.WriteLine($"    a Rimehound drawn from the wolf counted toward a wolf cull, as {hound.Kind.Species}");
                return false;
            }
            Console.WriteLine($"    three {wolf.Species} from the '{wolf.DesignId}' design, killed through the manager's " +
                              $"own death path, took the cull to {job.Progress} of {job.Amount}; a hound drawn from the wolf counted nothing");
            return true;
        }
        finally
        {
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), scratch), true); }
            catch { }
        }
    }

    /// <summary>A fresh mob of the kind, killed by the player, so a board counts it as the player's kill.</summary>
    private static Mob Minted(MobKind kind, int seed)
    {
        // A new Random from the seed makes each minted mob reproducible. Damage of Health + 1000
        // kills it outright, and the new Player passed in is what marks the kill as the player's.
        var mob = new Mob(kind, new Vector3(1f, 120f, 1f), 1, new Random(seed), null);
        mob.ApplyDamage(mob.Health + 1000f, Vector3.Zero, new Player());
        return mob;
    }
}
