using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks the game's rules from the outside, printing what went wrong and
/// reporting whether each check passed.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Every trade's clock and the size of piece it may be asked for, and a
    /// pool of pieces at tier nine for every trade, each of them one task that
    /// fits the trade's long shift.
    /// </summary>
    private static bool Jobs()
    {
        // A fresh directory per run, so copies never collide with an earlier run's leftovers; the
        // finally block removes it even when a check returns early.
        string root = Path.Combine(Path.GetTempPath(), "bw_clock_" + Guid.NewGuid().ToString("N"));
        string items = Path.Combine(root, "items"), assets = Path.Combine(root, "assets");
        Directory.CreateDirectory(items);
        Directory.CreateDirectory(assets);

        try
        {
            // The databases load from copies rather than the live folders, so nothing a load
            // writes can touch the game's own item and design files.
            foreach (string f in Directory.GetFiles(Paths.Items, "*.json"))
                File.Copy(f, Path.Combine(items, Path.GetFileName(f)));
            foreach (string f in Directory.GetFiles(Paths.AssetDesigns, "*.json"))
                File.Copy(f, Path.Combine(assets, Path.GetFileName(f)));

            var db = new ItemDatabase(items, true);
            db.Load();
            var assetDb = new AssetDatabase(assets);
            assetDb.Load();

            // The clock is the trade's, not a lazier job's and not a harder one.
            foreach ((JobTrade trade, float seconds, int cells, int longCells) in new[]
            {
                (JobTrade.Weaponsmith, 8f * 15f, 90, 135),
                (JobTrade.Carpenter, 16f * 15f, 180, 270),
                (JobTrade.Armorer, 20f * 15f, 225, 338),
            })
            {
                // Float seconds are compared within a hundredth, since the products like 8 x 15
                // need not match the trade's clock bit for bit.
                if (MathF.Abs(TradeJobs.Seconds(trade) - seconds) > 0.01f)
                {
                    Console.WriteLine($"    a {trade} has {TradeJobs.Seconds(trade)}s, not {(seconds)}s");
                    return false;
                }
                // The long-shift ask is one and a half times the plain ask, rounded up: 225 x 1.5
                // is 337.5, which the table expects as 338.
                if (TradeJobs.MaxCells(trade) != cells || TradeJobs.MaxCellsLong(trade) != longCells)
                {
                    Console.WriteLine(
                        $"    a {trade} may be asked for {TradeJobs.MaxCells(trade)} ({TradeJobs.MaxCellsLong(trade)} on the long shift), not {cells} ({longCells})");
                    return false;
                }

                // Up to the plain ask a piece takes the trade's clock; one
                // block over it goes to the long shift, half as long again.
                if (MathF.Abs(TradeJobs.Seconds(trade, cells) - seconds) > 0.01f) return false;
                // One block past the plain ask must already cost the long shift: for a
                // weaponsmith, 91 blocks take 120 x 1.5 = 180 seconds.
                if (MathF.Abs(TradeJobs.Seconds(trade, cells + 1) - seconds * 1.5f) > 0.01f)
                {
                    Console.WriteLine($"    a {trade} piece one block over the clock got" +
                        $" {TradeJobs.Seconds(trade, cells + 1)}s, not {seconds * 1.5f}s");
                    return false;
                }
            }

            // Every trade's pool at tier nine: each piece is a single task
            // that fits the long shift.
            int within = 0, over = 0, deepest = 0;
            var counts = new Dictionary<JobTrade, int>();
            foreach (JobTrade trade in Enum.GetValues<JobTrade>())
            {
                // Tier nine is asked for every trade, so each pool is checked at that tier.
                List<JobPiece> pool = TradeJobs.Pool(db, assetDb, trade, 9);
                counts[trade] = pool.Count;

                foreach (JobPiece piece in pool)
                {
                    List<TradeJobs.JobTask> tasks = TradeJobs.Tasks(piece);
                    // A piece split into several tasks, or a task that drops or adds cells, fails
                    // here, before its size is judged.
                    if (tasks.Count != 1 || tasks[0].Cells.Count != piece.Cells.Count)
                    {
                        Console.WriteLine($"    {piece.ItemId} was cut into {tasks.Count} task(s)");
                        return false;
                    }

                    TradeJobs.JobTask head = tasks[0];
                    deepest = Math.Max(deepest, head.Cells.Count);
                    // An empty task would count as within the plain clock, so it fails on its own.
                    if (head.Cells.Count == 0) return false;
                    if (head.Cells.Count > TradeJobs.MaxCellsLong(trade))
                    {
                        Console.WriteLine($"    {piece.ItemId} asks for {head.Cells.Count} blocks, past the" +
                            $" {TradeJobs.MaxCellsLong(trade)} a {trade}'s long shift has time for");
                        return false;
                    }
                    // Pieces are counted against the plain ask only after passing the long-shift
                    // limit, so "over" means long shift, never rejected.
                    if (head.Cells.Count > TradeJobs.MaxCells(trade)) over++;
                    else within++;

                    // A piece without a shell keeps its cells on its own canvas.
                    if (piece.Shell == null && head.Cells.Any(c =>
                            c.X < 0 || c.X >= head.SizeX || c.Y < 0 || c.Y >= head.SizeY ||
                            c.Z < 0 || c.Z >= head.SizeZ))
                    {
                        Console.WriteLine($"    {piece.ItemId} runs off the piece's canvas");
                        return false;
                    }
                }
            }
            Console.WriteLine($"    offered: {counts[JobTrade.Weaponsmith]} weapon," +
                $" {counts[JobTrade.Armorer]} armour, {counts[JobTrade.Carpenter]} furniture;" +
                $" {within} on the plain clock, {over} on the long shift, biggest ask {deepest} blocks");
            // A trade with an empty pool fails even when the others are full; counts holds every
            // enum value because the loop above fills it for each.
            if (counts.Values.Any(n => n == 0))
            {
                Console.WriteLine("    a trade was offered nothing it could set as a job");
                return false;
            }
            // At least one piece must fit the plain clock, or the long shift would be the only
            // shift ever used.
            return within > 0;
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Each trade works at its own bench, which has an asset to find it by,
    /// and the stance at a bench is at arm's length on the side it was seen
    /// from, level with it and facing it.
    /// </summary>
    private static bool Benches()
    {
        // Each job trade and the bench it works at.
        var expected = new[]
        {
            (JobTrade.Weaponsmith, BenchKind.Weapon),
            (JobTrade.Armorer, BenchKind.Armour),
            (JobTrade.Carpenter, BenchKind.Carpenter),
        };

        foreach ((JobTrade trade, BenchKind bench) in expected)
        {
            // Each trade must map to its own bench; a weaponsmith sent to the carpenter's bench
            // fails here.
            if (TradeJobs.BenchOf(trade) != bench)
            {
                Console.WriteLine($"    a {trade} was sent to the {TradeJobs.BenchOf(trade)} bench");
                return false;
            }
            string asset = Belnozo.Items.Benches.AssetOf(bench);
            // A null or empty asset name means the bench cannot be found in the world.
            if (asset == null || asset.Length == 0)
            {
                Console.WriteLine($"    the {bench} bench has no asset to look for");
                return false;
            }
        }
        Console.WriteLine("    benches: " + string.Join(", ", expected.Select(p =>
            $"{p.Item1}->{Belnozo.Items.Benches.AssetOf(p.Item2)}")));

        var look = new Vector3(100, 40, 100);
        // Arm's length is 1.7 in world units, turned to voxels, and the stance's horizontal
        // distance must match it within a hundredth.
        float armsLength = WorldScale.ToVoxels(1.7f);

        // Wherever it was seen from — in line with the bench, past it, off to
        // one side and behind it — the stance is at the builder's reach.
        foreach (Vector3 camera in new Vector3[]
        {
            new(100 + 20, 40, 100),
            new(100 - 20, 40, 100),
            new(100, 40, 100 + 20),
            new(100, 40 + 1, 100 - 20),
        })
        {
            // The last camera sits one voxel higher, so height of the eye must not change the
            // stance's height or distance.
            var (stance, bearing) = TradeJobs.BenchStance(look, camera);

            float reach = new Vector2(stance.X - look.X, stance.Z - look.Z).Length();
            if (MathF.Abs(reach - armsLength) > 0.01f)
            {
                Console.WriteLine($"    stood {reach:F2} voxels off the bench, not {armsLength:F2}");
                return false;
            }

            // On the side it was seen from.
            var towardStance = Vector2.Normalize(new(camera.X - look.X, camera.Z - look.Z));
            var towardPlayer = Vector2.Normalize(new(stance.X - look.X, stance.Z - look.Z));
            // A dot product of 0.99 allows about eight degrees between the camera's side and the
            // stance's side.
            if (Vector2.Dot(towardStance, towardPlayer) < 0.99f)
            {
                Console.WriteLine($"    stood on the far side of the bench from the player");
                return false;
            }

            // On the bench, not floating above it or sunk into the table.
            if (MathF.Abs(stance.Y - look.Y) > 0.001f) return false;

            // And facing it.
            var toBench = Vector2.Normalize(new(look.X - stance.X, look.Z - stance.Z));
            // The bearing is read as an angle in the X-Z plane, with X as cosine and Z as sine.
            var facing = new Vector2(MathF.Cos(bearing), MathF.Sin(bearing));
            if (Vector2.Dot(toBench, facing) < 0.99f)
            {
                Console.WriteLine($"    the camera bearing does not look at the bench");
                return false;
            }
        }

        // A camera straight overhead leaves no horizontal line to stand on.
        var overhead = TradeJobs.BenchStance(look, look).Item1;
        // With the camera exactly over the bench the horizontal direction has zero length;
        // normalising it would give NaN, so the stance must still be finite and at arm's length.
        if (!float.IsFinite(overhead.X) || !float.IsFinite(overhead.Z)) return false;
        return MathF.Abs(new Vector2(overhead.X - look.X, overhead.Z - look.Z).Length() - armsLength) < 0.01f;
    }

    /// <summary>
    /// Each job trade's arm at its bench: a ready pose and a stroke that both
    /// hold, meet without a pop, sound only as the trade's own tool, and cannot
    /// be restarted before the stroke has landed.
    /// </summary>
    private static bool TradeArms()
    {
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
        var bank = new Audio.SoundBank(Paths.Sfx);
        // Weaponsmith and armorer share the hammer sound; only the carpenter saws.
        var trades = new[]
        {
            (JobTrade.Weaponsmith, "forge_hammer"),
            (JobTrade.Armorer, "forge_hammer"),
            (JobTrade.Carpenter, "saw_stroke"),
        };

        foreach ((JobTrade trade, string sound) in trades)
        {
            string readyName = BenchArm.ReadyClip(trade);
            string strikeName = BenchArm.StrikeClip(trade);

            var ready = AnimationLibrary.TryGet(readyName);
            if (ready == null)
            {
                Console.WriteLine($"    no {readyName} clip - a {trade}'s arm would hang at the player's side");
                return false;
            }
            var swing = AnimationLibrary.TryGet(strikeName);
            if (swing == null)
            {
                Console.WriteLine($"    no {strikeName} clip - a {trade}'s bench would be silent and still");
                return false;
            }
            if (!ready.Hold || !swing.Hold)
            {
                Console.WriteLine($"    a {trade} bench clip does not hold - the arm would drop between blocks");
                return false;
            }
            if (ready.Blend != BlendMode.Replace || swing.Blend != BlendMode.Replace) return false;

            // The stroke starts and ends at the ready pose.
            if (!ready.Tracks.TryGetValue(Channel.ArmRight, out var rest)) return false;
            if (!swing.Tracks.TryGetValue(Channel.ArmRight, out var track)) return false;
            // The ready pose's last key is where the arm rests, so the stroke is measured against
            // it.
            float restPose = rest[^1].V;
            if (MathF.Abs(track[0].V - restPose) > 0.05f ||
                MathF.Abs(track[^1].V - restPose) > 0.05f)
            {
                Console.WriteLine("    the " + strikeName + " stroke does not start and end at the ready pose - the arm would pop");
                return false;
            }

            // Travel is the span between the highest and lowest key of the right arm; under 0.4
            // the stroke would not read as a swing.
            float travel = track.Max(k => k.V) - track.Min(k => k.V);
            if (travel < 0.4f)
            {
                Console.WriteLine($"    the {strikeName} stroke barely moves ({travel:F2})");
                return false;
            }

            // Every sound of the stroke is the trade's tool, and the bank has it.
            var sounds = swing.Events.Where(e => e.Kind == EventKind.Sound).ToList();
            if (sounds.Count == 0 || sounds.Any(e => !string.Equals(e.Name, sound, StringComparison.Ordinal)))
            {
                Console.WriteLine("    the " + strikeName + " stroke does not sound as " + sound);
                return false;
            }
            if (!bank.Has(sound)) { Console.WriteLine("    " + sound + " is not in the bank"); return false; }

            float landing = BenchArm.Landing(swing);
            // The last sound must land strictly inside the stroke, after its first twentieth and
            // before nine tenths of it.
            if (landing <= 0.05f || landing >= 0.9f) return false;

            Console.WriteLine($"    {trade}: {readyName} rests at {restPose:F2}; {strikeName} {swing.Duration:F2}s," +
                $" travels {travel:F2}, {sounds.Count} x {sound}, last at t={landing:F2}");

            var clock = new AnimationClock();
            var heard = new List<AnimEvent>();
            BenchArm.Ready(clock, trade);
            // GroundY is used here only as a count of 0.05-second ticks, enough for the ready pose
            // to blend in fully.
            for (int i = 0; i < GroundY; i++) clock.Tick(0.05f, heard);
            if (!clock.Is(readyName) || clock.Weight < 0.999f)
            {
                Console.WriteLine("    the " + readyName + " pose did not hold");
                return false;
            }
            // Sounds from the ready pose are dropped so that only the stroke's sounds are counted
            // below.
            heard.Clear();

            if (!BenchArm.Strike(clock, trade)) return false;
            clock.Tick(0.02f, heard);
            float mid = clock.Elapsed;
            // A strike asked for mid-stroke must be refused and must not rewind the clock, or each
            // block placed quickly would cut the swing short.
            if (BenchArm.Strike(clock, trade) || clock.Elapsed < mid)
            {
                Console.WriteLine("    a second block restarted a " + strikeName + " stroke that had not landed yet");
                return false;
            }

            for (int i = 0; i < GroundY; i++) clock.Tick(0.05f, heard);
            int heardSounds = heard.Count(e => e.Kind == EventKind.Sound);
            // Each sound event of the stroke must be heard exactly once over the whole stroke, no
            // more and no fewer.
            if (heardSounds != sounds.Count)
            {
                Console.WriteLine($"    {heardSounds} sounds for one {strikeName} stroke, not {sounds.Count}");
                return false;
            }
            if (!clock.Is(strikeName) || clock.Progress < 0.999f)
            {
                Console.WriteLine("    the arm did not rest after the " + strikeName + " stroke");
                return false;
            }

            // The next block swings again from the start.
            if (!BenchArm.Strike(clock, trade) || clock.Elapsed > 0.001f) return false;

            // Resting must stop the clock, so an idle bench plays nothing.
            BenchArm.Rest(clock);
            if (clock.IsPlaying) return false;
        }
        return true;
    }

    /// <summary>
    /// Every staged bench has a ready pose and a stroke that both hold, meet
    /// without a pop, make one sound that the bank holds, and cannot be
    /// restarted before the stroke has landed.
    /// </summary>
    private static bool Swings()
    {
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
        var bank = new Audio.SoundBank(Paths.Sfx);
        int checkedBenches = 0;

        foreach (BenchKind kind in Enum.GetValues<BenchKind>())
        {
            var bench = BenchStaging.Of(kind);
            // Kinds with no staging are skipped, but the count at the end still demands four
            // staged benches.
            if (bench == null) continue;
            checkedBenches++;

            var ready = AnimationLibrary.TryGet(bench.ReadyClip);
            var swing = AnimationLibrary.TryGet(bench.StrikeClip);
            if (ready == null || swing == null)
            {
                Console.WriteLine($"    the {kind} bench is staged with clips that do not exist ({bench.ReadyClip}/{bench.StrikeClip})");
                return false;
            }
            if (!ready.Hold || !swing.Hold)
            {
                Console.WriteLine($"    a {kind} bench clip does not hold - the arm would drop between strokes");
                return false;
            }
            if (ready.Blend != BlendMode.Replace || swing.Blend != BlendMode.Replace) return false;

            // The stroke opens at the pose the bench rests in, so the lift it
            // takes to begin is the same lift it ends with - no pop.
            if (!ready.Tracks.TryGetValue(Channel.ArmRight, out var rest)) return false;
            if (!swing.Tracks.TryGetValue(Channel.ArmRight, out var track)) return false;
            if (MathF.Abs(track[0].V - rest[^1].V) > 0.05f ||
                MathF.Abs(track[^1].V - rest[^1].V) > 0.05f)
            {
                Console.WriteLine($"    the {bench.StrikeClip} stroke does not start and end at the ready pose - the arm would pop");
                return false;
            }

            // And it travels far enough to read as a swing at all.
            float travel = track.Max(k => k.V) - track.Min(k => k.V);
            if (travel < 0.4f)
            {
                Console.WriteLine($"    the {bench.StrikeClip} stroke barely moves ({travel:F2})");
                return false;
            }

            // One sound, the same at every strike, and one the bank holds.
            var sounds = swing.Events.Where(e => e.Kind == EventKind.Sound).ToList();
            // Unlike the trade check, the sound is not named in advance; all sound events must
            // share the first one's name.
            if (sounds.Count == 0 || sounds.Any(e => !string.Equals(e.Name, sounds[0].Name, StringComparison.Ordinal)))
            {
                Console.WriteLine($"    the {bench.StrikeClip} stroke is silent, or sounds as two different things");
                return false;
            }
            if (!bank.Has(sounds[0].Name)) { Console.WriteLine($"    {sounds[0].Name} is not in the bank"); return false; }

            // Landed inside the clip, not at either end of it.
            float landing = BenchArm.Landing(swing);
            if (landing <= 0.05f || landing >= 0.9f) return false;

            // Apply, hold, strike, land, and a second block must not restart a
            // stroke that has not landed yet.
            var clock = new AnimationClock();
            var heard = new List<AnimEvent>();
            // Here the clips are given by name from the staging rather than by trade, so staged
            // benches outside the job trades are checked too.
            BenchArm.Ready(clock, bench.ReadyClip);
            for (int i = 0; i < GroundY; i++) clock.Tick(0.05f, heard);
            if (!clock.Is(bench.ReadyClip) || clock.Weight < 0.999f)
            {
                Console.WriteLine($"    the {bench.ReadyClip} pose did not hold");
                return false;
            }
            heard.Clear();

            if (!BenchArm.Strike(clock, bench.StrikeClip)) return false;
            clock.Tick(0.02f, heard);
            float mid = clock.Elapsed;
            // A second strike 0.02 seconds in must fail and leave the elapsed time where it was.
            if (BenchArm.Strike(clock, bench.StrikeClip) || clock.Elapsed < mid)
            {
                Console.WriteLine($"    a second stroke restarted a {bench.StrikeClip} stroke that had not landed yet");
                return false;
            }

            // The rest of the stroke plays out, each of its sounds heard once.
            for (int i = 0; i < GroundY; i++) clock.Tick(0.05f, heard);
            if (heard.Count(e => e.Kind == EventKind.Sound) != sounds.Count)
            {
                Console.WriteLine($"    a {bench.StrikeClip} stroke was not heard {sounds.Count} time(s)");
                return false;
            }
            // The clip must still be the stroke and fully played, because holding clips stay on
            // their last frame.
            if (!clock.Is(bench.StrikeClip) || clock.Progress < 0.999f) return false;

            // Over: the next block swings again from its own pose.
            if (!BenchArm.Strike(clock, bench.StrikeClip) || clock.Elapsed > 0.001f) return false;

            // Resting stops the clock.
            BenchArm.Rest(clock);
            if (clock.IsPlaying) return false;

            Console.WriteLine($"    {kind}: {bench.Tool.Id}, {bench.ReadyClip} rests at {rest[^1].V:F2};" +
                $" {bench.StrikeClip} travels {travel:F2}, {sounds.Count} x {sounds[0].Name}, last at t={landing:F2}");
        }

        // The three job benches and the drafting table are staged.
        if (checkedBenches != 4)
        {
            // Four is the three job benches plus the drafting table; a fifth staged bench or a
            // lost one fails the check.
            Console.WriteLine($"    {checkedBenches} benches are staged, not the three job benches and the drafting table");
            return false;
        }
        return true;
    }
}
