/*
 * Runs a console self-test of the online weather and returns how many checks failed. Each check is
 * a lambda wrapped by Check, which prints pass or FAIL and counts a thrown exception as a failure;
 * the five groups' counts are summed. The wire checks push messages through LiteNetLib writers and
 * readers. The hazard checks drive a server AreaWeather over hand-made flat ground in thirtieths
 * of a second. The keeper and session checks drive a following WeatherKeeper, alone or fed through
 * a joined OnlineSession and OnlineSky, in tenths of a second. The wiring checks search the game's
 * source text for exact lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;
using Lightning = Belnozo.World.Lightning;

namespace Belnozo.Core;

public static partial class OnlineWeatherSelfTest
{
    public static int Run()
    {
        // The world rings, biome rules and weather rules are static and shared, so they are reset
        // first; otherwise whatever ran before could change the terrain and gates the areas below
        // are built on.
        int failures = 0;
        Belnozo.World.WorldRings.Reset();
        Belnozo.World.WorldRings.BiomeAt = null;
        Belnozo.World.BiomeRules.Reset();
        Belnozo.World.WeatherRules.Reset();
        // Kept so the finally block can put the same tuning back, and reset the weather rules
        // again, even when a group throws midway.
        var tuning = WeatherTuning.Current;
        try
        {
            failures += WireChecks();
            failures += HazardChecks();
            failures += KeeperChecks();
            failures += SessionChecks();
            failures += WiringChecks();
        }
        finally
        {
            WeatherTuning.Swap(tuning);
            Belnozo.World.WeatherRules.Reset();
        }
        return failures;
    }

    /// <summary>
    /// Always returns false, so a failing lambda can print its reason and fail in one `return
    /// Say(...)`.
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Turns one named test into a count of 0 or 1. An exception inside the test is printed with
    /// its type and message and counted as a failure rather than stopping the run.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        try { pass = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); pass = false; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }

    /// <summary>
    /// Round-trips what `write` puts through a fresh reader and takes the first byte off as the
    /// message id. The readers the Read methods get therefore start at the body, after the id.
    /// </summary>
    private static (byte Id, NetDataReader Body) Wire(Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        var reader = new NetDataReader(w.CopyData());
        return (reader.GetByte(), reader);
    }

    /// <summary>
    /// The byte count a single write produces, id included, used for the message size limits.
    /// </summary>
    private static int Size(Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        return w.Length;
    }

    // The source root, for the wiring check.
    private static string SourceRoot()
    {
        // Climbs from the build output folder until it finds the folder holding Belnozo.slnx.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up parent folders until one holds the solution file, or until the drive root runs
        // out (dir becomes null).
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;

        // With no solution file found, paths fall back to the working directory. A file missing
        // there makes File.ReadAllText throw, and Check counts that as a failure.
        string root = dir == null ? "." : dir.FullName;
        return Path.Combine(root, "src", "Belnozo");
    }

    private static string Source(params string[] path)
    {
        // Windows line ends are folded to "\n" so that the multi-line patterns the wiring checks
        // search for match on any checkout.
        return File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");
    }

    private static int WireChecks()
    {
        int f = 0;
        // Weather ids are the closed block 245 to 249, with 249 handled but not sent to the
        // client.
        f += Check("weather wire: the four messages sit in 245-248 of the block 245-249 (249 held), each leads with its id, all four are the client's to read, and no other package's range overlaps", () =>
        {
            var ids = new (Msg M, byte B)[] { (Msg.Weather, 245), (Msg.WeatherFunnels, 246), (Msg.Strike, 247), (Msg.WeatherEffect, 248) };
            // Each enum value must cast to exactly the byte listed beside it.
            if (ids.Any(i => (byte)i.M != i.B)) return Say("    an id moved");
            if (!ids.All(i => WxMsg.Handles(i.M) && WxMsg.ForClient(i.M))) return Say("    a message is not handled or not for the client");
            // 244 and 250 are the bytes just outside the block, and 249 is inside it but must not
            // count as a client message.
            if (WxMsg.Handles((Msg)244) || WxMsg.Handles((Msg)250) || WxMsg.ForClient((Msg)249)) return Say("    the block's edges are wrong");

            // Every other package's range against this one.
            var others = new (string Name, byte Low, byte High)[]
            {
                ("creatures", 90, 109),
                ("combat", 150, 159),
                ("places", 160, 169),
                ("edits", 170, 179),
                ("items", 180, 189),
                ("groups", 190, 199),
                ("benches", 200, 209),
                ("towns", 210, 219),
                ("fishing", 220, 229),
                ("story", 230, 239),
                ("the Gamemaker", 140, 149),
                ("group quests (the block)", 238, 244),
                ("the base", 1, 9),
                ("the base's client messages", 64, 67),
                ("voice and chat", 110, 122)
            };
            foreach (var (name, low, high) in others)
            {
                // Closed ranges overlap when each starts no later than the other ends. Group
                // quests at 238 to 244 pass because 244 < 245; a range ending at 245 would fail.
                if (low <= 249 && high >= 245)
                    return Say($"    {name} ({low}-{high}) overlaps the weather's block");
            }

            foreach (var (m, id) in ids)
            {
                // Puts the id byte alone through Wire and compares what comes back with the
                // expected number.
                var (b, _) = Wire(w => w.Put((byte)m));
                if (b != id) return Say($"    {m} did not lead with its id");
            }
            return true;
        });

        f += Check("weather wire: a state round-trips - the area it is for, the sky over it (kind, how hard, how far ramped, seconds left, summoned) and the eight round it - to within a byte, and tells an area by position", () =>
        {
            // Negative coordinates are used so the cell's sign survives the trip.
            var home = new WeatherCell(-3, 7);
            var state = new WxState
            {
                Home = home,
                Here = new WxSky { Report = new WeatherReport(WeatherKind.Storm, 0.8f, 0.5f, 123f, true) },
                Around = Enumerable.Range(0, 8).Select(i => new WxSky
                {
                    Report = new WeatherReport((WeatherKind)(1 + i % 6), 0.3f + i * 0.05f, i * 0.1f, i * 10f, i % 2 == 1),
                }).ToArray(),
            };
            var (id, body) = Wire(state.Write);
            var read = WxState.Read(body);
            if (id != (byte)Msg.Weather || read.Home != home)
                return Say($"    id {id}, home {read.Home}");
            // Strength is allowed 0.005 of drift, a little more than one step of a 0 to 1 value
            // stored in a byte (1/255, about 0.0039). Remaining must come back exact.
            if (!read.Here.Report.SameSky(in state.Here.Report) ||
                MathF.Abs(read.Here.Report.Strength - 0.5f) > 0.005f ||
                read.Here.Report.Remaining != 123f)
                return Say($"    here {read.Here.Report}");
            for (int i = 0; i < 8; i++)
            {
                var a = state.Around[i].Report;
                var b = read.Around[i].Report;
                if (b.Kind != a.Kind || MathF.Abs(b.Strength - a.Strength) > 0.005f ||
                    b.Remaining != a.Remaining || b.Summoned != a.Summoned)
                    return Say($"    round {i}: {b} for {a}");
            }
            // For looks a cell up among home and its eight; home must answer with Here's sky, the
            // storm.
            if (read.For(home)?.Kind != WeatherKind.Storm) return Say("    For(home) is not here's");
            foreach (var (dx, dz) in WeatherCell.Around)
            {
                if (read.For(home.Offset(dx, dz)) == null)
                    return Say($"    For({dx},{dz}) is null");
            }
            // Offsets of two are outside the eight round home and must answer null.
            if (read.For(home.Offset(2, 0)) != null || read.For(home.Offset(0, -2)) != null)
                return Say("    For answers for an area it was not told of");
            return true;
        });

        f += Check("weather wire: a sky of a kind this build does not know is told clear, a number that is not one is not drawn, and no message reads more than its bounds (four funnels)", () =>
        {
            // A kind this build never heard of is told clear.
            var sky = WxSky.Read(Wire(w =>
            {
                // Wire takes the leading 7 as the id byte, so WxSky.Read starts at the 200 and
                // reads the bytes after it.
                w.Put((byte)7); w.Put((byte)200); w.Put((byte)255);
                w.Put((byte)255); w.Put((ushort)500); w.Put(true);
            }).Body);
            // A kind this build does not know must come back as kind 0 with zero strength.
            if ((byte)sky.Report.Kind != 0 || sky.Report.Strength != 0f)
                return Say($"    unknown kind read as {sky.Report}");

            var funnels = WxFunnels.Read(Wire(w =>
            {
                // The count byte says nine, and nine full funnels follow. The reader must keep
                // only the first four, so the fourth's cell X is 3.
                w.Put((byte)Msg.WeatherFunnels); w.Put((byte)9);
                for (int i = 0; i < 9; i++)
                {
                    // Each funnel is written as an int cell X and Z, then eight floats, then a
                    // byte, matching the FunnelReport fields used below.
                    w.Put(i); w.Put(0); w.Put(i * 10f); w.Put(5f);
                    w.Put(64f); w.Put(1f); w.Put(3.2f); w.Put(2f); w.Put(100f); w.Put((byte)255);
                }
            }).Body).Funnels;
            if (funnels.Count != 4 || funnels[3].Cell.X != 3)
                return Say($"    {funnels.Count} funnels read");

            // A funnel with a point off the wire that is not a number is not drawn.
            var bad = new List<FunnelReport>
            {
                new(new WeatherCell(0, 0), float.NaN, 5f, 64f, 1f, 3f, 2f, 100f, 1f),
                new(new WeatherCell(1, 0), 5f, 5f, 64f, 1f, 3f, 2f, 100f, 0.5f),
            };
            // Written through WxFunnels.Write itself: the NaN funnel must be dropped on reading
            // and the second kept with its 0.5 strength.
            var kept = WxFunnels.Read(Wire(w => new WxFunnels { Funnels = bad }.Write(w)).Body).Funnels;
            if (kept.Count != 1 || kept[0].Cell.X != 1 || MathF.Abs(kept[0].Strength - 0.5f) > 0.005f)
                return Say($"    a funnel at NaN was kept ({kept.Count})");

            // An effect of a kind this build does not know, with an amount that is not a number.
            var effect = WxEffect.Read(Wire(w =>
            {
                // Id, an effect kind byte of 99 and an infinite amount. Both must read back as
                // zero.
                w.Put((byte)Msg.WeatherEffect); w.Put((byte)99); w.Put(float.PositiveInfinity);
            }).Body);
            if (effect.Amount != 0f || (byte)effect.Kind != 0) return Say($"    an unknown effect read as {effect.Kind} {effect.Amount}");
            return true;
        });

        // The effect's 6 bytes match the hand-written layout in the previous check: one id byte,
        // one kind byte and a four-byte float.
        f += Check("weather wire: a bolt and an effect round-trip, and every message is small (a state under 100 bytes, a funnel under 50, a bolt 17, an effect 6) - the weather costs a player a few hundred bytes a second", () =>
        {
            var bolt = new WxStrike { Foot = new Vector3(10.5f, 64f, -300f), Seed = -123456 };
            var (b, bolted) = Wire(bolt.Write);
            var readBolt = WxStrike.Read(bolted);

            var fx = new WxEffect { Kind = WeatherEffectKind.Caught, Amount = 42f };
            var (e, effected) = Wire(fx.Write);
            var readFx = WxEffect.Read(effected);

            // An empty-sky state, with Here left at its default and eight default neighbours,
            // gives the smallest size a state can have.
            var state = Size(new WxState { Home = new WeatherCell(1, 1), Around = new WxSky[8] }.Write);
            var fn = Size(new WxFunnels { Funnels = [new FunnelReport(new WeatherCell(1, 1), 1, 2, 3, 4, 5, 6, 7, 1)] }.Write);
            // Every part must hold at once; the failure line prints all four sizes so an
            // overweight message is visible.
            bool ok = b == (byte)Msg.Strike && e == (byte)Msg.WeatherEffect
                && readBolt.Foot == bolt.Foot && readBolt.Seed == bolt.Seed
                && readFx.Kind == WeatherEffectKind.Caught && readFx.Amount == 42f
                && state < 100 && fn < 50
                && Size(bolt.Write) == 17 && Size(fx.Write) == 6;
            if (!ok) return Say($"    state {state} bytes, funnel {fn}, bolt {Size(bolt.Write)}, effect {Size(fx.Write)}");

            return true;
        });

        return f;
    }

    /// <summary>
    /// Builds one weather area over level terrain: flat ground at `height` (water above it if
    /// `sea`), a cell book with a fixed seed, and a seeded Random so each check replays the same
    /// way. Ground and book are returned so checks can put roofs and read the held clock.
    /// </summary>
    private static (AreaWeather Weather, Flat Ground, WeatherCellBook Book) AreaOf(Biome biome = Biome.Plains, int height = 64,
        bool sea = false, int seed = 11)
    {
        var ground = new Flat(height, sea);
        var terrain = WeatherTerrain.Level(biome, height);
        var book = new WeatherCellBook(4242, 1, terrain);
        return (new AreaWeather(book, ground, new Random(seed)), ground, book);
    }

    // A body standing on the ground, in the world and arrived.
    private static WeatherBody BodyAt(int id, float x, float z, float feetY = 65f)
    {
        // Feet at 65 stand on the top stone layer of the default ground at 64.
        return new WeatherBody(id, new Player { Position = new Vector3(x, feetY, z) })
            { InWorld = true, Arrived = true };
    }

    // The area's clock run in thirtieths of a second, `each` called after every step.
    private static double Run(AreaWeather area, IReadOnlyList<WeatherBody> bodies, double from, double seconds, Action<double>? each = null)
    {
        double now = from;
        // `seconds * 30` is truncated, so 14 seconds is 420 steps. A span under a thirtieth does
        // no steps and returns `from` unchanged.
        for (int i = 0; i < (int)(seconds * 30); i++)
        {
            // Time is computed from `from` each step instead of added up, so small float steps do
            // not drift over long runs.
            now = from + (i + 1) * (1 / 30f);
            area.Tick(1 / 30f, now, bodies);
            each?.Invoke(now);
        }
        return now;
    }

    private static int HazardChecks()
    {
        int f = 0;
        // Distances in these checks are in voxels; they are halved to give metres, so twenty
        // voxels is ten metres.
        f += Check("hazards: a bolt hurts whoever it lands on under the open sky - thirty, the weather file's - and is told to them as struck; the one ten metres off, the one under a roof, the one flying and the one in a scene are not hurt", () =>
        {
            var (area, ground, _) = AreaOf();
            var hit = BodyAt(1, 500.5f, 500.5f);
            var wide = BodyAt(2, 520.5f, 500.5f);    // ten metres off
            var roofed = BodyAt(3, 500.5f, 540.5f);
            var flying = BodyAt(4, 500.5f, 580.5f);
            var scene = BodyAt(5, 500.5f, 620.5f);

            // A roof over the one under cover.
            int head = (int)MathF.Floor(65f + Player.Height);
            // A 3 by 3 cobble roof two blocks above the head covers the body at z 540.5.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    ground.Put(500 + dx, head + 2, 540 + dz, BlockType.Cobble);
            flying.Player.FlyMode = true;
            scene.InWorld = false;

            var bodies = new[] { hit, wide, roofed, flying, scene };
            // Health is read before the tick so each body's loss can be measured.
            float[] health = bodies.Select(b => b.Player.Health).ToArray();
            var cell = WeatherCell.At(500f, 500f);

            // Four strikes land on the cell.
            area.QueueStrikeForChecks(cell, new Vector3(500.5f, 64f, 500.5f), 7);
            area.QueueStrikeForChecks(cell, new Vector3(500.5f, 64f, 540.5f), 8);
            area.QueueStrikeForChecks(cell, new Vector3(500.5f, 64f, 580.5f), 9);
            area.QueueStrikeForChecks(cell, new Vector3(500.5f, 64f, 620.5f), 10);
            // The four strikes aim at the open body, the roofed one, the flying one and the one in
            // a scene. The body twenty voxels off has none aimed at it.
            area.Tick(1 / 30f, 100, bodies);
            float hurt = WeatherTuning.Current.StrikeDamage;
            // A 0.01 margin lets float rounding pass while still requiring the full tuned damage.
            bool struck = health[0] - hit.Player.Health >= hurt - 0.01f;
            // Collects the ids told they were struck; only body 1 may appear.
            var told = area.Effects.Where(e => e.Kind == WeatherEffectKind.Struck).Select(e => e.Body.Id).ToList();
            // Strikes[0].Seed being 7 shows the queued strikes are kept in the order they were
            // put.
            return area.Strikes.Count == 4 && area.Strikes[0].Seed == 7 && struck
                && told.SequenceEqual([1])
                && wide.Player.Health == health[1] && roofed.Player.Health == health[2]
                && flying.Player.Health == health[3] && scene.Player.Health == health[4]
                ? true : Say($"    {area.Strikes.Count} strikes, struck {string.Join(",", told)}, open {health[0]} -> {hit.Player.Health}");
        });

        f += Check("hazards: a crowd standing together is ONE target for the sky's strikes (the rate one player is struck at), and people spread over the square are a target each - over three minutes of lightning storm", () =>
        {
            // Each count is a fresh area with the same seed, so the three setups differ only in
            // where the bodies stand.
            int alone = strikesAt(() => [BodyAt(1, 500.5f, 500.5f)]);
            // Five bodies two voxels apart along x, from 502.5 to 510.5: one crowd.
            var together = strikesAt(() => Enumerable.Range(1, 5).Select(i => BodyAt(i, 500.5f + i * 2, 500.5f)).ToList());
            // Four bodies 600 voxels apart along x (100.5, 700.5, 1300.5, 1900.5), all on the same
            // z.
            var spread = strikesAt(() => Enumerable.Range(1, 4).Select(i => BodyAt(i, 100.5f + (i - 1) * 600, 500.5f)).ToList());
            // The crowd must be struck at between 0.6 and 1.5 times the single player's rate, the
            // spread group at over three times it, and the single player more than 80 times in
            // three minutes.
            return alone > 80 && together < alone * 1.5f && together > alone * 0.6f && spread > alone * 3
                ? true : Say($"    alone {alone}, a crowd of five {together}, four spread over the square {spread}");

            static int strikesAt(Func<List<WeatherBody>> make)
            {
                var (area, _, _) = AreaOf(seed: 5);
                var bodies = make();
                // The storm is summoned from the first body's position in every setup.
                area.Summon(bodies[0], WeatherKind.LightningStorm, 100);
                double t = Run(area, bodies, 100, 14);          // the storm comes in
                // Strikes during the 14-second lead-in are left out by counting only the rise in
                // StrikesMade.
                int before = area.StrikesMade;
                Run(area, bodies, t, 180);
                return area.StrikesMade - before;
            }
        });

        f += Check("hazards: acid rain over an area sears whoever stands out in it - and not the one under a roof, the one in a scene, the one still loading, or the one in another area", () =>
        {
            var (area, ground, _) = AreaOf();
            var under = BodyAt(1, 500.5f, 500.5f);
            var roofed = BodyAt(2, 500.5f, 540.5f);
            var scene = BodyAt(3, 500.5f, 580.5f);
            var loading = BodyAt(4, 500.5f, 620.5f);
            // Three thousand voxels away along x, in a different area from the summon.
            var elsewhere = BodyAt(5, 3500.5f, 500.5f);
            int head = (int)MathF.Floor(65f + Player.Height);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    ground.Put(500 + dx, head + 2, 540 + dz, BlockType.Cobble);
            scene.InWorld = false;
            // Arrived false stands for a player still loading.
            loading.Arrived = false;

            var bodies = new[] { under, roofed, scene, loading, elsewhere };
            area.Summon(under, WeatherKind.AcidRain, 100);
            double t = Run(area, bodies, 100, 12);              // rain comes in
            foreach (var b in bodies) b.Player.Heal(10000f);    // start the count fresh

            int seared = 0;
            // Effects are read after every step and added up, so this counts each sear told to
            // body 1 over 150 steps.
            Run(area, bodies, t, 5, _ => seared += area.Effects.Count(e => e.Kind == WeatherEffectKind.Seared && e.Body.Id == 1));
            var tuning = WeatherTuning.Current;
            // Health is measured against 100 after the heal, so the full-heal value is taken to be
            // 100.
            float lost = 100f - under.Player.Health;
            // At least eight sears in five seconds, and more than three seconds' worth of the
            // tuned acid damage, must reach the open body; the others stay at full health.
            return seared >= 8 && lost > tuning.AcidDamagePerSecond * 3
                && roofed.Player.Health >= 100f && scene.Player.Health >= 100f
                && loading.Player.Health >= 100f && elsewhere.Player.Health >= 100f
                ? true : Say($"    seared {seared} times, lost {lost:F1}; roofed {roofed.Player.Health}, scene {scene.Player.Health}, loading {loading.Player.Health}, elsewhere {elsewhere.Player.Health}");
        });

        f += Check("hazards: a summoned tornado touches a funnel down 40-90 m from a player on dry ground, walks it at its own pace, keeps it within its leash of the nearest player, and takes it down when its time is up - the area then reads as the storm it left", () =>
        {
            var (area, _, book) = AreaOf();
            var player = BodyAt(1, 500.5f, 500.5f);
            var bodies = new[] { player };
            var tuning = WeatherTuning.Current;

            area.Summon(player, WeatherKind.Tornado, 100);
            double t = Run(area, bodies, 100, 1);               // the funnel comes down within a second
            if (area.Funnels.Count != 1) return Say($"    {area.Funnels.Count} funnels a second after the summon");
            var at = area.Funnels[0];
            // Voxel distance halved gives metres. The touchdown may land up to 6 m outside the
            // tuned spawn band.
            float distance = Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(500.5f, 500.5f)) * 0.5f;
            if (distance < tuning.TornadoSpawnMinMetres - 6f || distance > tuning.TornadoSpawnMaxMetres + 6f)
                return Say($"    touched down {distance:F0} m from the player");
            // The funnel must belong to the player's own cell, and that cell must read as a
            // tornado while it stands.
            if (at.Cell != WeatherCell.At(500f, 500f) || area.ReportAt(at.Cell, t).Kind != WeatherKind.Tornado)
                return Say("    not in the player's area or not told a tornado");

            // Walks at its own pace.
            var before = new Vector2(at.X, at.Z);
            t = Run(area, bodies, t, 5);
            float walked = Vector2.Distance(before, new Vector2(area.Funnels[0].X, area.Funnels[0].Z)) * 0.5f;
            // The expected walk is the tuned speed times five seconds. The walk may fall to half
            // of it or reach 1.2 times it.
            float pace = tuning.TornadoSpeedMetresPerSecond * 5;
            if (walked < pace * 0.5f || walked > pace * 1.2f)
                return Say($"    walked {walked:F1} m in five seconds");

            // It does not stray past its leash.
            float far = 0;
            // Tracks the furthest the funnel gets from the player over 100 seconds. Once the
            // funnel is gone the player's own spot is used, which adds a distance of zero.
            t = Run(area, bodies, t, 100, _ => far = MathF.Max(far, Vector2.Distance(
                new Vector2(area.Funnels.Count > 0 ? area.Funnels[0].X : 500.5f, area.Funnels.Count > 0 ? area.Funnels[0].Z : 500.5f), new Vector2(500.5f, 500.5f)) * 0.5f));
            // Forty metres of slack are allowed past the tuned leash.
            if (far > tuning.TornadoLeashMetres + 40) return Say($"    walked {far:F0} m from the player, past its leash");

            // Steps a second at a time until the funnel is taken down, giving up at t 600.
            while (area.Funnels.Count > 0 && t < 600)
                t = Run(area, bodies, t, 1);
            var report = area.ReportAt(WeatherCell.At(500f, 500f), t);
            // The book's clock for the cell must still hold the tornado while the area is told as
            // a storm.
            bool clock = book.Held(WeatherCell.At(500f, 500f)).Kind == WeatherKind.Tornado;
            return area.Funnels.Count == 0 && report.Kind == WeatherKind.Storm && clock
                ? true : Say($"    {area.Funnels.Count} funnels at the end, told {report.Kind}, clock {book.Held(WeatherCell.At(500f, 500f)).Kind}");
        });

        f += Check("hazards: a funnel takes hold of a player within sixteen metres of its axis (not beyond, not under a low roof), lifts them, and after its three seconds throws them out; they are told they were caught and thrown, and it will not take them again for six seconds", () =>
        {
            var (area, ground, _) = AreaOf();
            var caught = BodyAt(1, 500.5f, 500.5f);
            // Forty voxels off, twenty metres.
            var wide = BodyAt(2, 540.5f, 500.5f);            // twenty metres off
            // Four voxels off on each axis, about 2.8 m from the axis, but under the roof placed
            // below.
            var roofed = BodyAt(3, 504.5f, 504.5f);
            var tuning = WeatherTuning.Current;
            int head = (int)MathF.Floor(65f + Player.Height);
            // This roof sits six blocks over the head, three metres, a 3 by 3 over the roofed
            // body.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    ground.Put(504 + dx, head + 6, 504 + dz, BlockType.Cobble);

            var bodies = new[] { caught, wide, roofed };
            area.Summon(caught, WeatherKind.Tornado, 100);
            double t = Run(area, bodies, 100, 12);              // down
            // Puts the funnel straight on the player's spot after the 12-second settle, so the
            // grab does not depend on where it touched down.
            area.TouchDownForChecks(WeatherCell.At(500f, 500f), new Vector2(500.5f, 500.5f), t);

            var effects = new List<WeatherEffect>();
            float lift = 0;
            // −1 marks "not seen yet" for both times.
            double heldAt = -1, thrownAt = -1;
            t = Run(area, bodies, t, 1, now =>
            {
                effects.AddRange(area.Effects);
                if (caught.Held && heldAt < 0) heldAt = now;
                // The highest upward speed seen while held, compared in voxels a second below.
                if (caught.Held) lift = MathF.Max(lift, caught.Player.Velocity.Y);
            });
            if (!caught.Held) return Say("    the player under the funnel's axis was not taken hold of");
            if (wide.Held || roofed.Held) return Say($"    taken: a player twenty metres off {wide.Held}, one under a three-metre roof {roofed.Held}");
            // Uses the same tuned lift figure converted by WorldScale.ToVoxels, since Velocity is
            // in voxels.
            if (lift < WorldScale.ToVoxels(23.880001f)) return Say($"    lifted at {lift:F1} voxels a second");

            // It throws them out - and says so.
            t = Run(area, bodies, t, tuning.TornadoHoldSeconds + 0.5, now =>
            {
                effects.AddRange(area.Effects);
                if (!caught.Held && thrownAt < 0) thrownAt = now;
            });
            var thrown = caught.Player.Velocity;
            bool told = effects.Any(e => e.Body.Id == 1 && e.Kind == WeatherEffectKind.Caught)
                     && effects.Any(e => e.Body.Id == 1 && e.Kind == WeatherEffectKind.Thrown)
                     && !effects.Any(e => (e.Body.Id is 2 or 3) && (e.Kind is WeatherEffectKind.Caught or WeatherEffectKind.Thrown));
            // The hold is timed from the first step seen held to the first step seen let go, both
            // in thirtieths.
            double spent = thrownAt - heldAt;

            // It will not take them again within the cooldown - and does once it is
            // over, the player back under its axis.
            area.TouchDownForChecks(WeatherCell.At(500f, 500f), new Vector2(caught.Player.Position.X, caught.Player.Position.Z), t);
            bool again = false;
            // For the cooldown minus 1.5 seconds the funnel is kept on the player; any hold in
            // that window fails the check.
            t = Run(area, bodies, t, tuning.TornadoGrabCooldownSeconds - 1.5, _ => again |= caught.Held);
            // Two more seconds take the time past the end of the cooldown before the funnel is put
            // back under the player.
            t = Run(area, bodies, t, 2);
            area.TouchDownForChecks(WeatherCell.At(500f, 500f), new Vector2(caught.Player.Position.X, caught.Player.Position.Z), t);
            Run(area, bodies, t, 0.5);
            bool later = caught.Held;
            // The hold may run from half a second short of the tuned time to 0.7 s past it, and
            // the throw must send the player upward.
            return told && spent > tuning.TornadoHoldSeconds - 0.5 && spent < tuning.TornadoHoldSeconds + 0.7 && thrown.Y > 0
                && !again && later
                ? true : Say($"    told {told}, held {spent:F1} s, thrown up at {thrown.Y:F1}, taken again {again} (within the cooldown), later {later}");
        });

        f += Check("hazards: a funnel lets go of whoever it holds when they die, when a scene begins, when a Gamemaker's CLEAR takes it down, and when a new summon puts a new one in its place - and a held player is carried only while the funnel stands", () =>
        {
            // Each case builds its own held player and returns "" on success or a reason, so every
            // failure is listed together.
            var cases = new[]
            {
                LetGo((_, p, _) => p.Player.ApplyDamage(1000000f, Vector3.Zero, null), "death"),
                LetGo((_, p, _) => p.InWorld = false, "a scene"),
                LetGo((a, p, t) => a.Summon(p, WeatherKind.Clear, t), "CLEAR"),
                LetGo((a, p, t) => a.Summon(p, WeatherKind.Tornado, t), "a new summon"),
            };
            return cases.All(c => c.Length == 0) ? true : Say("    " + string.Join("; ", cases.Where(c => c.Length > 0)));

            // Summons, lets the storm settle for 12 seconds, puts the funnel on the player and
            // waits half a second for the grab. It then runs the given event and allows 0.3
            // seconds for the release.
            static string LetGo(Action<AreaWeather, WeatherBody, double> then, string name)
            {
                var (area, _, _) = AreaOf();
                var player = BodyAt(1, 500.5f, 500.5f);
                var bodies = new[] { player };
                area.Summon(player, WeatherKind.Tornado, 100);
                double t = Run(area, bodies, 100, 12);
                area.TouchDownForChecks(WeatherCell.At(500f, 500f), new Vector2(500.5f, 500.5f), t);
                t = Run(area, bodies, t, 0.5);
                if (!player.Held) return name + ": never held";
                then(area, player, t);
                Run(area, bodies, t, 0.3);
                return player.Held ? name + ": still held" : "";
            }
        });

        f += Check("hazards: a body UNDERGROUND (in a copy of a dungeon, standing on a site in the far country) is no part of the sky over it: no funnel takes hold of it - even in a hall with ten metres of head room under the funnel's own axis, where the player beside it in the open IS taken - nothing sears it, and an area with only such bodies in it draws no bolt at all", () =>
        {
            var cell = WeatherCell.At(500f, 500f);
            var above = GrabsOf(false);
            var below = GrabsOf(true);
            int searedUp = SearsOf(false);
            int searedDown = SearsOf(true);
            int boltsUp = BoltsOf(false);
            int boltsDown = BoltsOf(true);
            // Above ground both bodies must be held, showing a ten-metre ceiling alone does not
            // shelter. Underground the hall body must not be held although the open one is.
            return above.Open && above.Hall && below.Open && !below.Hall
                   && searedUp >= 8 && searedDown == 0 && boltsUp > 20 && boltsDown == 0
                ? true : Say($"    funnel, hall above ground: open {above.Open} hall {above.Hall}; underground: open {below.Open} hall {below.Hall}; seared {searedUp} up / {searedDown} down; bolts {boltsUp} up / {boltsDown} down");

            // One in the open, one beside it under a high stone ceiling.
            (bool Open, bool Hall) GrabsOf(bool underground)
            {
                var (area, ground, _) = AreaOf();
                var open = BodyAt(1, 500.5f, 500.5f);
                // The hall body stands four voxels from the open one; the funnel is put midway
                // between them.
                var hall = BodyAt(2, 504.5f, 500.5f);
                hall.Underground = underground;
                int head = (int)MathF.Floor(65f + Player.Height);
                // A 13 by 13 stone ceiling twenty blocks over the head, ten metres of head room.
                for (int dx = -6; dx <= 6; dx++)
                    for (int dz = -6; dz <= 6; dz++)
                        ground.Put(504 + dx, head + 20, 500 + dz, BlockType.Stone);
                var bodies = new[] { open, hall };
                area.Summon(open, WeatherKind.Tornado, 100);
                double t = Run(area, bodies, 100, 12);
                // GrabsOf is not static because it reads `cell` from the enclosing lambda.
                area.TouchDownForChecks(cell, new Vector2(502.5f, 500.5f), t);
                Run(area, bodies, t, 1);
                return (open.Held, hall.Held);
            }

            // Counts sears told to the second body, forty voxels off, over five seconds of acid
            // rain.
            static int SearsOf(bool underground)
            {
                var (area, _, _) = AreaOf();
                var up = BodyAt(1, 500.5f, 500.5f);
                var other = BodyAt(2, 540.5f, 500.5f);
                other.Underground = underground;
                var bodies = new[] { up, other };
                area.Summon(up, WeatherKind.AcidRain, 100);
                double t = Run(area, bodies, 100, 12);
                foreach (var b in bodies) b.Player.Heal(10000f);
                int seared = 0;
                // Only body 2's sears are counted, so the summoner's own sears do not mix in.
                Run(area, bodies, t, 5, _ => seared += area.Effects.Count(e => e.Kind == WeatherEffectKind.Seared && e.Body.Id == 2));
                return seared;
            }

            // Same seed and storm length as the crowd check, with the lone body either above
            // ground or under it.
            static int BoltsOf(bool underground)
            {
                var (area, _, _) = AreaOf(seed: 5);
                var alone = BodyAt(1, 500.5f, 500.5f);
                alone.Underground = underground;
                area.Summon(alone, WeatherKind.LightningStorm, 100);
                double t = Run(area, [alone], 100, 14);
                int before = area.StrikesMade;
                Run(area, [alone], t, 180);
                return area.StrikesMade - before;
            }
        });

        f += Check("hazards: a tornado is refused on mountain ground and a storm put in its place (and the answer says so); where no funnel can touch down - open sea - the condition stays a storm and is not searched for again every tick, the area's own clock untouched", () =>
        {
            // Ground at 150 is built as mountain terrain; the player's feet are set just above it.
            var (mtn, _, _) = AreaOf(Biome.Mountains, 150, false, 11);
            var mountain = BodyAt(1, 500.5f, 500.5f, 151f);
            var asked = mtn.Summon(mountain, WeatherKind.Tornado, 100);
            Run(mtn, [mountain], 100, 10);
            // The answer must name both the asked tornado and the storm put in its place, and no
            // funnel may appear over ten seconds.
            if (!asked.Refused || asked.Put != WeatherKind.Storm || asked.Asked != WeatherKind.Tornado || mtn.Funnels.Count != 0)
                return Say($"    mountain: refused {asked.Refused}, put {asked.Put}, funnels {mtn.Funnels.Count}");
            var sky = mtn.ReportAt(asked.Cell, 110);
            if (sky.Kind != WeatherKind.Storm) return Say("    the mountain's sky is not the storm");

            // Open sea: told as the storm, never a funnel, the book still holding the tornado.
            var (sea, _, book) = AreaOf(sea: true, seed: 11);
            // Feet at 65 on sea ground are in the one-block water layer above the stone.
            var offshore = BodyAt(1, 500.5f, 500.5f, 65f);
            var unable = sea.Summon(offshore, WeatherKind.Tornado, 100);
            Run(sea, [offshore], 100, 10);
            sky = sea.ReportAt(unable.Cell, 110);
            // At sea the summon is not refused, but no funnel is ever made, the cell is told as a
            // storm, and the book still holds the tornado.
            if (unable.Refused || sea.Funnels.Count != 0 || sea.FunnelsMade != 0
                || sky.Kind != WeatherKind.Storm || book.Held(unable.Cell).Kind != WeatherKind.Tornado)
            {
                return Say($"    sea: funnels {sea.Funnels.Count}, made {sea.FunnelsMade}, told {sea.ReportAt(unable.Cell, 110).Kind}");
            }
            return true;
        });

        f += Check("hazards: a summon answers where and for how many (the players standing in the area), lasts the weather file's seconds, and the area's sky is exactly the same after the area has been forgotten and made again - the book holds nothing a seed and the summon log cannot make", () =>
        {
            var (area, _, book) = AreaOf();
            var here = BodyAt(1, 500.5f, 500.5f);
            // Inside the same area as `here`, so the answer counts two players there.
            var there = BodyAt(2, 900.5f, 800.5f);
            var elsewhere = BodyAt(3, 3500.5f, 500.5f);            // out of the area
            var bodies = new[] { here, there, elsewhere };
            // A second of ticks before the summon lets the area see all three bodies first.
            Run(area, bodies, 100, 1);

            var thrown = area.Summon(here, WeatherKind.Storm, 101);
            double end = Run(area, bodies, 101, 20);
            var cell = WeatherCell.At(500f, 500f);
            var report = area.ReportAt(cell, end);
            // The out-of-area cell is read as well so rebuilding is checked for a cell never
            // summoned over.
            var round = area.ReportAt(WeatherCell.At(3500f, 500f), end);
            // How many cells the book holds at this point; at least two are expected.
            int held = book.Count;

            // Forgetting at a time far past the end drops what the book holds, so the next reads
            // build the cells again from the seed and the summon log.
            area.Forget(end + 100000);
            var made = area.ReportAt(cell, end);
            var madeRound = area.ReportAt(WeatherCell.At(3500f, 500f), end);

            // After 20 seconds the summon must still have over 200 seconds left and no more than
            // the tuned length. The rebuilt skies must match the originals.
            return thrown.PlayersThere == 2 && thrown.Cell == cell && thrown.Put == WeatherKind.Storm && !thrown.Refused
                && report.Kind == WeatherKind.Storm && report.Summoned && report.Strength > 0.9f && report.Remaining > 200
                && report.Remaining <= WeatherTuning.Current.SummonSeconds && held >= 2
                && report.SameSky(in made) && MathF.Abs(report.Strength - made.Strength) < 0.001f
                && round.SameSky(in madeRound)
                ? true : Say($"    players {thrown.PlayersThere}, storm {report}, rebuilt {made}, held {held}");
        });

        return f;
    }

    /// <summary>
    /// A keeper over flat ground at 64 with a seeded Random, and a player standing at the origin
    /// cell's corner.
    /// </summary>
    private static (WeatherKeeper Keeper, Player Player) FollowerOf(int seed = 3, bool follows = true)
    {
        return (new WeatherKeeper(new Flat(64), new Random(seed), WeatherTerrain.Level(Biome.Plains, 64))
        {
            FollowsServer = follows
        }, new Player
        {
            Position = new Vector3(0.5f, 65f, 0.5f)
        });
    }

    /// <summary>
    /// Calls Update round(seconds / dt) times, so 5000 seconds at 0.5 is 10000 updates, each with
    /// the player's own feet position.
    /// </summary>
    private static void Step(WeatherKeeper keeper, Player player, float seconds, float dt = 0.1f, Action? each = null)
    {
        int steps = (int)MathF.Round(seconds / dt);
        for (int i = 0; i < steps; i++)
        {
            keeper.Update(dt, player, null, false, player.Position);
            each?.Invoke();
        }
    }

    private static int KeeperChecks()
    {
        int f = 0;
        // The tuned ramp length bounds how far the strength may move in one 0.1-second frame: 0.1
        // / ramp.
        float ramp = WeatherTuning.Current.RampSeconds;

        f += Check("follow: a keeper that follows the server rolls nothing of its own - five thousand seconds with no word and it is clear, never struck, never hurt - where a single-player keeper over the same ground rolls weather in the same time", () =>
        {
            var (follower, player) = FollowerOf(3, follows: true);
            // The follower gets no word at all for the whole span.
            Step(follower, player, 5000f, 0.5f);
            var (home, standalone) = FollowerOf(3, follows: false);
            int rolled = 0;
            // Counts half-seconds the single-player keeper spends in any condition; it must be
            // more than none.
            Step(home, standalone, 5000f, 0.5f, () => { if (home.Current != WeatherKind.Clear) rolled++; });

            // Any strike, funnel, damage or non-clear sky on the follower fails, as does the other
            // keeper claiming to follow.
            if (follower.Current != WeatherKind.Clear || follower.Strength != 0 || follower.StrikesMade != 0
                || follower.Funnel != null || player.Health < 100f || rolled <= 0 || home.FollowsServer)
            {
                return Say($"    follower {follower.Current}, strikes {follower.StrikesMade}; single-player rolled for {rolled} half-seconds");
            }
            return true;
        });

        f += Check("follow: the first word is taken outright (under the loading plate); a word after it is carried to over the ramp - no frame moves the strength more than a frame of the ramp, and the look crosses with it", () =>
        {
            var (keeper, player) = FollowerOf();
            // The report's arguments run kind, intensity, strength, seconds left and summoned;
            // here intensity is 0.8 and strength 0.6.
            keeper.HearServer(new WeatherReport(WeatherKind.Storm, 0.8f, 0.6f, 120f, false), instant: true);
            // After one 0.1-second frame the snapped strength is expected near 0.61, within 0.03.
            Step(keeper, player, 0.1f);
            var (eased, easedPlayer) = FollowerOf();
            eased.HearServer(new WeatherReport(WeatherKind.Storm, 0.8f, 0.6f, 120f, false), instant: false);
            float worst = 0f;
            float last = 0f;
            // Measures the largest change between neighbouring frames over three seconds of
            // easing.
            Step(eased, easedPlayer, 3f, each: () =>
            {
                worst = MathF.Max(worst, MathF.Abs(eased.Strength - last));
                last = eased.Strength;
            });
            // Each frame may move the strength by one frame's share of the ramp plus 0.002. With a
            // ramp of 10 s that is 0.012.
            if (keeper.Current != WeatherKind.Storm || !(MathF.Abs(keeper.Strength - 0.61f) < 0.03f) || !(MathF.Abs(keeper.Intensity - 0.8f) < 0.01f)
                || eased.Current != WeatherKind.Storm || !(eased.Strength > 0.2f) || !(eased.Strength < 0.5f)
                || !(worst <= 0.1f / ramp + 0.002f) || !(keeper.Look.CloudCover > 0f) || !(keeper.Shelter >= 0f))
            {
                return Say($"    snapped {keeper.Current} {keeper.Strength:F2} {keeper.Intensity:F2}; eased {eased.Strength:F2}, worst frame {worst:F4} against {0.1f / ramp:F4}");
            }
            return true;
        });

        f += Check("follow: the sky goes on between words by the clock's own law - a word with seconds left ramps in then out on its own, so a refresh every two seconds is not a staircase - and a refresh that agrees changes nothing", () =>
        {
            var (keeper, player) = FollowerOf();
            // Starts at strength 0 with 20 seconds left, so the keeper must ramp it in and then
            // out from the word alone.
            keeper.HearServer(new WeatherReport(WeatherKind.LightRain, 0.5f, 0.0f, 20f, false), instant: false);
            float peak = 0;
            Step(keeper, player, 12, each: () => peak = MathF.Max(peak, keeper.Strength));
            bool risen = peak > 0.95f;
            Step(keeper, player, 20);
            // Twelve seconds plus twenty more outlast the 20 seconds the word carried.
            bool cleared = keeper.Strength < 0.05f;

            var (eased, player2) = FollowerOf();
            var report = new WeatherReport(WeatherKind.Storm, 0.7f, 1.0f, 100f, false);
            eased.HearServer(report, instant: true);
            Step(eased, player2, 10);
            float refresh = eased.Strength;
            // The same condition told again with strength 1 and 90 seconds left must not move the
            // strength by 0.01 or more after one frame.
            eased.HearServer(report with { Strength = 1f, Remaining = 90f }, instant: false);
            Step(eased, player2, 0.1f);
            // Remaining must carry the refreshed value forward, staying above 80 and at most 100.
            if (!risen || !cleared || MathF.Abs(eased.Strength - refresh) >= 0.01f || eased.Remaining <= 80f || eased.Remaining > 100f)
                return Say($"    peak {peak:F2}, after {keeper.Strength:F2}, refresh {refresh:F3} -> {eased.Strength:F3}, remaining {eased.Remaining:F1}");
            return true;
        });

        f += Check("follow: a word for another condition than the one standing fades the standing one out over the ramp first and the new one comes in behind it (a border between two skies) - the strength never jumps, and never rises while the old one stands", () =>
        {
            var (keeper, player) = FollowerOf();
            keeper.HearServer(new WeatherReport(WeatherKind.Storm, 0.9f, 1, 500, false), instant: true);
            Step(keeper, player, 1);
            // A different condition arrives while the storm stands at full strength.
            keeper.HearServer(new WeatherReport(WeatherKind.Blizzard, 0.7f, 1, 300, false), instant: false);

            var last = keeper.Strength;
            float worst = 0;
            bool risenWhileStorm = false;
            bool sawBlizzard = false;
            int firstBlizzard = -1;
            int frame = 0;
            Step(keeper, player, 30, each: () =>
            {
                frame++;
                worst = MathF.Max(worst, MathF.Abs(keeper.Strength - last));
                // Any rise in strength while the storm is still the current condition counts as a
                // jump.
                if (keeper.Current == WeatherKind.Storm && keeper.Strength > last + 0.0001f) risenWhileStorm = true;
                // Frames are 0.1 s, so firstBlizzard * 0.1 is the seconds before the blizzard took
                // over; it must be at least 0.8 of the ramp.
                if (keeper.Current == WeatherKind.Blizzard && !sawBlizzard) { sawBlizzard = true; firstBlizzard = frame; }
                last = keeper.Strength;
            });
            keeper.HearServer(WeatherReport.Clear, instant: false);
            Step(keeper, player, ramp + 2);

            // The closing clear word must leave strength exactly 0 once ramp + 2 seconds have
            // passed.
            return sawBlizzard && !risenWhileStorm
                && worst <= 0.1f / ramp + 0.002f
                && firstBlizzard * 0.1f >= ramp * 0.8f
                && keeper.Current == WeatherKind.Clear && keeper.Strength == 0f
                ? true : Say($"    blizzard came {firstBlizzard * 0.1f:F1} s in (ramp {ramp}), worst frame {worst:F4}, risen while storm {risenWhileStorm}, end {keeper.Current} {keeper.Strength:F2}");
        });

        // Passes the named method as the test body instead of a lambda.
        f += Check("follow: a funnel the server describes is drawn where it says, walked on at its own pace between words, picked nearest of several and taken down by an empty word at once and by silence after two seconds", FollowsFunnels);

        f += Check("follow: a bolt the server describes is drawn from the seed it was told with - two games hear one bolt and draw the very same one - with the flash and the thunder a storm's own strike brings", () =>
        {
            var (keeper, player) = FollowerOf(seed: 1);
            // A second keeper with a different Random stands for another game hearing the same
            // bolts.
            var (away, awayPlayer) = FollowerOf(seed: 99);
            var foot = new Vector3(40, 64, -25);
            keeper.HearStrike(foot, 31337, player.Position);
            away.HearStrike(foot, 31337, awayPlayer.Position);
            // A second bolt with a seed one higher must draw a different trunk.
            away.HearStrike(foot, 31338, awayPlayer.Position);

            var bolts = keeper.Frame(0f, false).Bolts;
            var awayBolts = away.Frame(0f, false).Bolts;
            // The shape expected from seed 31337 alone, built from cloud height straight above the
            // foot down to the foot's Y.
            var expected = Lightning.BoltShape.Build(31337, new Vector3(foot.X, Lightning.BoltShape.CloudY, foot.Z), foot.Y, null);
            bool drawn = bolts.Count == 1 && awayBolts.Count == 2
                         && bolts[0].Shape.Trunk.SequenceEqual(expected.Trunk)
                         && awayBolts[0].Shape.Trunk.SequenceEqual(expected.Trunk)
                         && !awayBolts[1].Shape.Trunk.SequenceEqual(expected.Trunk);

            Step(keeper, player, seconds: 0.05f, dt: 0.05f);
            // One 0.05-second update is enough to count the heard strike and queue its thunder.
            return drawn && keeper.StrikesMade == 1 && keeper.Striking && keeper.ThunderWaiting == 1
                ? true : Say($"    same {drawn}, strikes {keeper.StrikesMade}, striking {keeper.Striking}, thunder {keeper.ThunderWaiting}");
        });

        f += Check("follow: nothing hurts here - lightning storm, acid rain and a funnel on top of the player for a minute, and the player is untouched, never held, the keeper never struck of its own; the server hurts and tells", () =>
        {
            var (k, p) = FollowerOf();
            foreach (var kind in new[] { WeatherKind.LightningStorm, WeatherKind.AcidRain, WeatherKind.Tornado })
            {
                k.HearServer(new WeatherReport(kind, 1, 1, 600, true), instant: true);
                k.HearFunnels([new FunnelReport(new WeatherCell(0, 0), p.Position.X, p.Position.Z, 64f, 0f, 3.2f, 1f, 100f, 1f)], p.Position);
                // The funnel is heard again every step so it stays on the player for the whole
                // minute of each condition.
                Step(k, p, 60, each: () => k.HearFunnels([new FunnelReport(new WeatherCell(0, 0), p.Position.X, p.Position.Z, 64f, 0f, 3.2f, 1f, 100f, 1f)], p.Position));
            }
            // Velocity must still be zero, showing nothing lifted or threw the player.
            return p.Health >= 100f && !k.Holding && k.StrikesMade == 0 && p.Velocity == Vector3.Zero
                ? true : Say($"    health {p.Health}, holding {k.Holding}, strikes {k.StrikesMade}, velocity {p.Velocity}");
        });

        f += Check("follow: a script's sky is kept until it has gone - the intro's storm (its trim), a story's Stand until its time and its ramp are out, a Hush for its seconds - and then the server's word comes back", () =>
        {
            var (k, p) = FollowerOf();
            var word = new WeatherReport(WeatherKind.Storm, 1f, 1f, 3000f, false);
            k.HearServer(WeatherReport.Clear, instant: true);
            // Stand takes the sky for 20 seconds with light rain, then ramps out.
            k.Stand(WeatherKind.LightRain, p.Position, Vector3.UnitX, 20f);
            Step(k, p, 10);
            bool claimed = k.Current == WeatherKind.LightRain && k.Strength > 0.95f && k.ScriptHoldsTheSky;
            k.HearServer(word, instant: false);
            // A clear summon while the script holds must be ignored.
            k.Summon(WeatherKind.Clear, p.Position, Vector3.UnitX);
            Step(k, p, 4);
            // At 14 seconds in, the rain must be ramping out but not gone, and the script must
            // still hold.
            bool still = k.Current == WeatherKind.LightRain && k.Strength > 0f && k.Strength < 1f && k.ScriptHoldsTheSky;
            Step(k, p, 14);
            // By 28 seconds the script has let go and the storm word heard during it has taken the
            // sky.
            bool back = !k.ScriptHoldsTheSky && k.Current == WeatherKind.Storm && k.Strength > 0.3f;

            var (hushed, hp) = FollowerOf();
            hushed.HearServer(word, instant: true);
            Step(hushed, hp, 2);
            // A 30-second hush.
            hushed.ClearNow(30);
            Step(hushed, hp, 20);
            bool clear = hushed.Current == WeatherKind.Clear && hushed.Strength == 0 && hushed.ScriptHoldsTheSky;
            Step(hushed, hp, 25);
            // Forty-five seconds in, the hush is over and the server's storm is back.
            bool over = !hushed.ScriptHoldsTheSky && hushed.Current == WeatherKind.Storm && hushed.Strength > 0.3f;

            var (trimmed, tp) = FollowerOf();
            // Even a trim that returns the look unchanged counts as the script holding the sky.
            trimmed.Trim = look => look;
            trimmed.HearServer(word, instant: true);
            Step(trimmed, tp, 20);
            bool trim = trimmed.Current == WeatherKind.Clear && trimmed.ScriptHoldsTheSky;
            // Clearing the trim hands the sky back to the server's storm.
            trimmed.Trim = null;
            Step(trimmed, tp, 20);
            bool free = trimmed.Current == WeatherKind.Storm && !trimmed.ScriptHoldsTheSky;
            return claimed && still && back && clear && over && trim && free
                ? true : Say($"    held {claimed}, still {still}, back {back} ({k.Current} {k.Strength:F2}); hushed {clear}, over {over}; trimmed {trim}, free {free}");
        });

        f += Check("clock: a clock that does not roll draws nothing of its own - twenty thousand steps of fifty seconds and no condition ever begins, a held calm only runs down, a word put in place (Impose) is not demoted by the ground's gates and leaves no calm behind it - while the default clock, single-player's, begins conditions in the same time and does demote and draw a calm", () =>
        {
            // One site on plains rules, read by both clocks; the two clocks share a seed so only
            // Rolls differs between them.
            var site = new WeatherSite(0, (Biome)2, 64, WeatherSeverity.At(0), 5, k => WeatherRules.Multiplicity(Biome.Plains, k));
            var held = new WeatherClock(new Random(5)) { Rolls = false };
            var rolled = new WeatherClock(new Random(5));
            int heldBegan = 0;
            int rolledBegan = 0;
            // Twenty thousand steps of fifty seconds is a million seconds of clock time.
            for (int i = 0; i < 20000; i++)
            {
                held.Update(50f, site);
                rolled.Update(50f, site);
                if (held.Current != WeatherKind.Clear) heldBegan++;
                if (rolled.Current != WeatherKind.Clear) rolledBegan++;
            }
            if (heldBegan != 0 || rolledBegan == 0)
                return Say($"    the clock that does not roll began {heldBegan} conditions; the default began {rolledBegan}");

            // With nothing rolling, a 30-second hush only runs down: 30 − 10 leaves 20.
            held.Hush(30f);
            held.Update(10f, site);
            if (MathF.Abs(held.Calm - 20f) > 0.01f || held.Current != WeatherKind.Clear)
                return Say($"    a held calm of 30 s read {held.Calm} after ten");

            // The same blizzard is forced on both clocks for five seconds.
            held.Impose(WeatherKind.Blizzard, 0.7f, 1f, 5f, false);
            rolled.Impose(WeatherKind.Blizzard, 0.7f, 1f, 5f, false);
            held.Update(1f, site);
            rolled.Update(1f, site);
            // The rolling clock's ground gates demote the blizzard on this site to light rain; the
            // clock that does not roll keeps it.
            if (held.Current != WeatherKind.Blizzard || rolled.Current != WeatherKind.LightRain)
                return Say($"    gates: the clock that does not roll reads {held.Current}, the default {rolled.Current}");

            // Twenty-five seconds outlast the five imposed ones. Only the rolling clock may leave
            // a calm, of at least the tuned minimum.
            held.Update(5f, site);
            held.Update(20f, site);
            rolled.Update(5f, site);
            rolled.Update(20f, site);
            return held.Current == WeatherKind.Clear && held.Calm == 0f
                && rolled.Current == WeatherKind.Clear && rolled.Calm >= WeatherTuning.Current.CalmMinSeconds
                ? true : Say($"    after the end: {held.Current} calm {held.Calm}; the default {rolled.Current} calm {rolled.Calm}");
        });

        f += Check("follow: a keeper that does not follow is the keeper it always was - single-player's default (FollowsServer false, the clock rolls) and the clock's switch alone changes nothing about a clock that rolls", () =>
        {
            var keeper = new WeatherKeeper(new Flat(64), new Random(3), WeatherTerrain.Level(Biome.Plains, 64));
            var clock = new WeatherClock(new Random(3));
            keeper.Summon(WeatherKind.Storm, new Vector3(0.5f, 65f, 0.5f), Vector3.UnitX);
            // Both defaults are read from freshly made objects: the keeper does not follow and the
            // clock rolls, and the summon takes effect at once.
            return !keeper.FollowsServer && clock.Rolls && keeper.Current == WeatherKind.Storm && keeper.Summoned
                ? true : Say($"    follows {keeper.FollowsServer}, rolls {clock.Rolls}, current {keeper.Current}");
        });

        return f;
    }

    // A session joined for the checks, fed by hand.
    private static OnlineSession Hearing()
    {
        // Signs in to the loopback address with placeholder names and joins without a network, so
        // messages are fed in by hand.
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
        session.JoinForChecks();
        return session;
    }

    /// <summary>
    /// Unlike Wire, the whole buffer, id byte included, goes to the session, which reads the id
    /// itself.
    /// </summary>
    private static void Feed(OnlineSession session, Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        session.ReceiveForChecks(new NetDataReader(w.CopyData()));
    }

    // A state for `home` with `here` over it and the given squares round it.
    private static WxState Told(WeatherCell home, WeatherReport here, params (int Index, WeatherReport Report)[] around)
    {
        // Slots not named in `around` keep their default, so only the listed neighbours carry a
        // sky.
        var state = new WxState
        {
            Home = home,
            Here = new WxSky { Report = here },
            Around = new WxSky[WeatherCell.Around.Length],
        };
        foreach (var (index, report) in around)
            state.Around[index] = new WxSky { Report = report };
        return state;
    }

    private static int SessionChecks()
    {
        int f = 0;
        var storm = new WeatherReport(WeatherKind.Storm, 0.8f, 1f, 200f, false);
        var blizzard = new WeatherReport(WeatherKind.Blizzard, 0.6f, 1f, 150f, false);
        var home = new WeatherCell(0, 0);
        // Cells are SideVoxels wide, used below to step into the next and the fifth cell along x.
        int side = WeatherCell.SideVoxels;

        f += Check("session: the four weather messages land where the game takes them - the newest sky once, the funnels once, the bolts and the effects in order - and a message cut short or a flood changes nothing and throws nothing", () =>
        {
            using var session = Hearing();

            // A state is kept, and taken once.
            Feed(session, Told(home, storm).Write);
            // SkyNow keeps the newest state while SkyWordsHeard counts them.
            if (session.SkyWordsHeard != 1 || session.SkyNow?.Home != home)
                return Say("    the state was not kept");
            // TakeSky hands the state out once; the second call must return null.
            if (session.TakeSky() is not { } sky || !sky.Here.Report.SameSky(in storm) || session.TakeSky() != null)
                return Say("    TakeSky is not once");

            // Funnels the same: taken once.
            Feed(session, new WxFunnels { Funnels = [new FunnelReport(home, 10, 20, 64, 1, 3, 2, 99, 1)] }.Write);
            var funnels = session.TakeFunnels();
            if (funnels == null || funnels.Count != 1 || funnels[0].X != 10 || session.TakeFunnels() != null)
                return Say("    TakeFunnels is not once");

            // Bolts are held oldest first and cap at sixteen, the newest kept.
            for (int i = 0; i < 40; i++)
                Feed(session, new WxStrike { Foot = new Vector3(i, 64, 0), Seed = i }.Write);
            // Forty bolts fed, sixteen kept: the oldest left has seed 40 − 16 = 24.
            if (session.Bolts.Count != 16 || session.Bolts.Peek().Seed != 24)
                return Say($"    {session.Bolts.Count} bolts held, the oldest {(session.Bolts.Count > 0 ? session.Bolts.Peek().Seed : -1)}");

            Feed(session, new WxEffect { Kind = WeatherEffectKind.Seared, Amount = 2 }.Write);
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Caught, Amount = 60 }.Write);
            if (session.WeatherEffects.Count != 2 || session.WeatherEffects.Peek().Kind != WeatherEffectKind.Seared)
                return Say("    the effects are not in order");

            // A message cut short is heard by nobody.
            int heard = session.SkyWordsHeard;
            // The id and a single int are too short for a state, so nothing may be counted or
            // kept.
            Feed(session, w => { w.Put((byte)Msg.Weather); w.Put(1); });
            // The funnels id and a count of three followed by one int also fall short.
            Feed(session, w => { w.Put((byte)Msg.WeatherFunnels); w.Put((byte)3); w.Put(1); });   // a count cut short of the funnels
            return session.SkyWordsHeard == heard && session.TakeSky() == null && session.TakeFunnels() == null
                ? true : Say("    a cut-short message was taken");
        });

        f += Check("glue: the sky over the player's square goes to the keeper - the first word outright, a later one eased - and a border walked over is crossed at once with the word the server told for the next square (the eight round home), before it says so", () =>
        {
            using var session = Hearing();
            var keeper = new WeatherKeeper(new Flat(64), new Random(3),
                WeatherTerrain.Level(Biome.Plains, 64)) { FollowsServer = true };
            var player = new Player { Position = new Vector3(100, 65, 100) };
            var sky = new OnlineSky();
            var show = new Show();
            // Begin is called before the first tick so the first word is taken outright.
            sky.Begin();

            // Index 4 of the eight round home is the square at (1, 0), as the crossing below reads
            // blizzard there.
            Feed(session, Told(home, storm, (4, blizzard)).Write);
            Tick(player.Position);
            // Snapped means the storm is already near full strength after one tick, and the sky
            // reports home as the cell given.
            bool snapped = keeper.Current == WeatherKind.Storm && keeper.Strength > 0.9f && sky.Given == home;

            // The next word for the same square is eased toward.
            Feed(session, Told(home, blizzard, (4, blizzard)).Write);
            Tick(player.Position);
            // A new word for the same square is only eased toward: the storm still shows, just
            // under full, while the keeper's word is already the blizzard.
            bool eased = keeper.Current == WeatherKind.Storm && keeper.Strength is > 0.9f and < 1f && keeper.ServerWord?.Kind == WeatherKind.Blizzard;

            // The player steps into the next square: the sky over it is the one the
            // word from home told for it.
            Feed(session, Told(home, storm, (4, blizzard)).Write);
            Tick(player.Position);
            // Ten voxels past the first border along x is inside cell (1, 0); z 100 stays in row
            // 0.
            var beside = new Vector3(side + 10f, 65, 100);
            Tick(beside);
            // The blizzard comes from home's neighbour slot, before any word names (1, 0).
            bool crossed = sky.Given == new WeatherCell(1, 0) && keeper.ServerWord?.Kind == WeatherKind.Blizzard;

            // The next word names the square stood in - confirms.
            Feed(session, Told(new WeatherCell(1, 0), blizzard, (3, storm)).Write);
            Tick(beside);
            bool confirmed = sky.Given == new WeatherCell(1, 0) && keeper.ServerWord?.Kind == WeatherKind.Blizzard;

            // Squares further out wait for a word.
            var far = new Vector3(side * 5 + 10f, 65, 100);
            // Five cells out is neither home's ring nor (1, 0)'s, so no word covers it and the sky
            // stays on (1, 0).
            Tick(far);
            bool waits = sky.Given == new WeatherCell(1, 0) && keeper.ServerWord?.Kind == WeatherKind.Blizzard;

            // And a word for that square arrives.
            Feed(session, Told(new WeatherCell(5, 0), storm).Write);
            Tick(far);
            // Strength under 1 shows the arriving word is eased in, not snapped.
            bool arrived = sky.Given == new WeatherCell(5, 0) && keeper.ServerWord?.Kind == WeatherKind.Storm && keeper.Strength < 1f;

            return snapped && eased && crossed && confirmed && waits && arrived
                ? true : Say($"    snapped {snapped}, eased {eased}, crossed {crossed}, confirmed {confirmed}, waits {waits}, arrived {arrived} ({keeper.Current} {keeper.Strength:F2})");

            void Tick(Vector3 feet, bool scripted = false)
            {
                // The sky is ticked first so the keeper's update that follows uses the word just
                // handed over; feet and listener share one position.
                sky.Tick(session, keeper, feet, feet, scripted, 0.1f, show);
                keeper.Update(0.1f, player, null, false, feet);
            }
        });

        f += Check("glue: a scene keeps its own sky - while it has the clock the server's words are dropped and the keeper is told nothing, and the first word after is the place's sky carried to over the ramp (not snapped)", () =>
        {
            using var session = Hearing();
            var keeper = new WeatherKeeper(new Flat(64), new Random(3),
                WeatherTerrain.Level(Biome.Plains, 64)) { FollowsServer = true };
            var player = new Player { Position = new Vector3(100, 65, 100) };
            var sky = new OnlineSky();
            var show = new Show();
            sky.Begin();

            // A clear word first gives the keeper something to hold before the scene.
            Feed(session, Told(home, WeatherReport.Clear).Write);
            Tick(false);
            bool before = keeper.Current == WeatherKind.Clear && keeper.ServerWord is { Kind: WeatherKind.Clear };

            // While the scene holds the clock, everything the server says is dropped.
            Feed(session, Told(home, storm).Write);
            Feed(session, new WxFunnels
            {
                Funnels = [new FunnelReport(home, 100, 100, 64, 0, 3, 1, 99, 1)],
            }.Write);
            Feed(session, new WxStrike { Foot = new Vector3(100, 64, 100), Seed = 5 }.Write);
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Seared, Amount = 1 }.Write);
            // Two seconds of scripted ticks with all four messages waiting in the session.
            for (int i = 0; i < 20; i++) Tick(true);

            // The scripted ticks must also empty the session's sky, bolts and effects, so nothing
            // is replayed when the scene ends.
            bool dropped = keeper.ServerWord is { Kind: WeatherKind.Clear }
                        && keeper.Current == WeatherKind.Clear && keeper.Funnel == null
                        && keeper.StrikesMade == 0 && show.Seared == 0
                        && session.TakeSky() == null && session.Bolts.Count == 0 && session.WeatherEffects.Count == 0;

            // The next word after the scene is eased toward from the clear.
            Feed(session, Told(home, storm).Write);
            Tick(false);
            // Strength below 0.05 after one tick means the storm started from clear and is ramping
            // in.
            bool eased = keeper.ServerWord is { Kind: WeatherKind.Storm } && keeper.Current == WeatherKind.Storm && keeper.Strength < 0.05f;
            return before && dropped && eased
                ? true : Say($"    before {before}, dropped {dropped}, eased {eased} ({keeper.Current} {keeper.Strength:F2})");

            void Tick(bool scripted)
            {
                sky.Tick(session, keeper, player.Position, player.Position, scripted, 0.1f, show);
                keeper.Update(0.1f, player, null, false, player.Position);
            }
        });

        f += Check("glue: the funnels and bolts in sight go to the keeper, and what the weather did is shown - a bolt's grunt, the acid's sting with its hiss once in the weather file's two seconds, the funnel's grip once", () =>
        {
            using var session = Hearing();
            var keeper = new WeatherKeeper(new Flat(64), new Random(3),
                WeatherTerrain.Level(Biome.Plains, 64)) { FollowsServer = true };
            var player = new Player { Position = new Vector3(100, 65, 100) };
            var sky = new OnlineSky();
            var show = new Show();
            sky.Begin();

            Feed(session, new WxFunnels { Funnels = [new FunnelReport(home, 120, 100, 64, 0, 3, 1, 99, 1)] }.Write);
            Feed(session, new WxStrike { Foot = new Vector3(100, 64, 100), Seed = 77 }.Write);
            Tick();
            // The funnel in sight and the one bolt must both reach the keeper on the first tick.
            bool drawn = keeper.Funnel != null && keeper.StrikesMade == 1;
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Seared, Amount = 2 }.Write);
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Seared, Amount = 2 }.Write);
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Struck, Amount = 30 }.Write);
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Caught, Amount = 60 }.Write);
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Thrown, Amount = 0 }.Write);
            Tick();
            // Two sears in one tick give one hiss. The thrown effect shows nothing counted here.
            bool shown = show.Seared == 2 && show.Hisses == 1 && show.Struck == 1 && show.Caught == 1;

            // Past the hiss interval, the next sear hisses again.
            for (int i = 0; i < 21; i++) Tick();
            // Twenty-one ticks of 0.1 s plus the one above put this sear 2.2 seconds after the
            // last hiss, past the two-second interval.
            Feed(session, new WxEffect { Kind = WeatherEffectKind.Seared, Amount = 2 }.Write);
            Tick();
            bool again = show.Seared == 3 && show.Hisses == 2;
            return drawn && shown && again
                ? true : Say($"    drawn {drawn}, shown {shown} ({show.Seared} sears, {show.Hisses} hisses, {show.Struck} struck, {show.Caught} caught), again {again}");

            void Tick(float dt = 0.1f)
            {
                sky.Tick(session, keeper, player.Position, player.Position, false, dt, show);
                keeper.Update(dt, player, null, false, player.Position);
            }
        });

        return f;
    }

    private static int WiringChecks()
    {
        int f = 0;
        f += Check("wiring: a world begun online makes its keeper follow the server right after the keeper is made, the online frame hands the keeper what the server said, and the session reads the weather's messages", () =>
        {
            // Each file is read as text; a missing file throws and fails the check through Check.
            string game = Source("Core", "Game.cs");
            string frame = Source("Core", "GameOnlineSession.cs");
            string session = Source("Online", "OnlineSession.cs");
            string weather = Source("Core", "GameOnlineWeather.cs");
            string sky = Source("Core", "OnlineSky.cs");
            // The online weather must begin within 400 characters after the line that makes the
            // keeper.
            int made = game.IndexOf("_weather.TearsTheGround = !Online;", StringComparison.Ordinal);
            int begun = game.IndexOf("BeginOnlineWeather();", StringComparison.Ordinal);
            if (made < 0 || begun < made || begun - made > 400)
                return Say("    Game.cs does not begin the online weather right after the keeper is made");
            if (!weather.Contains("_weather.FollowsServer = Online;", StringComparison.Ordinal))
                return Say("    the keeper follows the server only online");
            if (!frame.Contains("TickOnlineWeather(session, dt);", StringComparison.Ordinal))
                return Say("    the online frame does not tick the weather");
            // The session's dispatch line must hand every client-side weather message to
            // HearWeather.
            if (!session.Contains("else if (WxMsg.Handles(msg) && WxMsg.ForClient(msg)) HearWeather(msg, r);", StringComparison.Ordinal))
                return Say("    the session does not read the weather's messages");
            foreach (string call in new[] { "keeper.HearServer(", "keeper.HearFunnels(", "keeper.HearStrike(" })
            {
                if (!sky.Contains(call, StringComparison.Ordinal))
                    return Say("    OnlineSky.cs does not make " + call);
            }
            // The weather glue must call the hurt flash, the acid sting, the caught message and
            // the sky's tick.
            foreach (string call in new[] { "CombatPresent.Hurt(HurtKind.Hurt)", "game._player.Sting(cfg.AcidStingFlash)", "game.Told(\"CAUGHT BY THE STORM\")", "_onlineSky.Tick(session, _weather," })
            {
                if (!weather.Contains(call, StringComparison.Ordinal))
                    return Say("    GameOnlineWeather.cs does not make " + call);
            }
            return true;
        });

        f += Check("wiring: a scene keeps its own sky - the online frame drops what the server said while the story's phase, the boat intro or the rooms of a copy of a dungeon (underground) hold the clock, and tells the keeper nothing", () =>
        {
            string weather = Source("Core", "GameOnlineWeather.cs");
            string sky = Source("Core", "OnlineSky.cs");
            // Index of the scripted-sky property, which must come before the line passing it into
            // the sky's tick.
            int scripted = weather.IndexOf("private bool SkyIsScripted => InStoryPhase || IntroHoldsTheClock || _dungeons.Mirror;", StringComparison.Ordinal);
            int passed = weather.IndexOf("_camera.Position, SkyIsScripted, dt,", StringComparison.Ordinal);
            int tick = sky.IndexOf("public void Tick(", StringComparison.Ordinal);
            // Inside OnlineSky.Tick the order must be the scripted guard, then ForgetSky, then
            // TakeSky, so a scripted frame drops the words before any is taken.
            int guard = sky.IndexOf("if (scripted)", tick, StringComparison.Ordinal);
            int forget = sky.IndexOf("session.ForgetSky();", guard, StringComparison.Ordinal);
            int take = sky.IndexOf("session.TakeSky()", tick, StringComparison.Ordinal);
            return scripted >= 0 && passed > scripted && tick >= 0 && guard > tick && forget > guard && take > forget
                ? true : Say($"    scripted {scripted}, passed {passed}, guard {guard}, forget {forget}, take {take}");
        });

        f += Check("wiring: the keeper that follows the server runs no rule of its own - no storm clock, no acid, no grab, no funnel of its own making - and every one of those is still run, unchanged, where it does not follow", () =>
        {
            string keeper = Source("Core", "WeatherKeeper.cs");
            // Exact multi-line source, in "\n" line ends, of the guard that keeps acid and the
            // grab to a keeper that does not follow.
            int acid = keeper.IndexOf("if (!_follows)\n        {\n            _acid.Tick(dt, _world, player, _clock.Current, _clock.Strength, inDungeon, cfg);\n\n            TickGrab(dt, player, vehicles, cfg);\n        }", StringComparison.Ordinal);
            int strikes = keeper.IndexOf("if (!_follows && _storm.Tick(dt) && !_underground && OwnStrikes) Strike(player, listener, cfg, hurts: true);", StringComparison.Ordinal);
            int funnel = keeper.IndexOf("if (_follows)\n        {\n            MirrorFunnel(dt, cfg);", StringComparison.Ordinal);
            int clock = keeper.IndexOf("if (_follows && !ScriptHoldsTheSky) FollowTheServer(dt, cfg);\n        else RunTheClock(dt);", StringComparison.Ordinal);
            // Setting whether the keeper follows must also switch the clock's rolling the other
            // way.
            int rolls = keeper.IndexOf("_clock.Rolls = !value;", StringComparison.Ordinal);
            string clockSource = Source("World", "WeatherClock.cs");
            // The clock's own guards: with no rolling the calm only runs down, and rolling is
            // needed before a condition begins unsummoned.
            bool guards = clockSource.Contains("if (!Rolls)\n            {\n                Calm = MathF.Max(0f, Calm - dt);", StringComparison.Ordinal)
                && clockSource.Contains("if (!Summoned && Rolls)", StringComparison.Ordinal);
            return acid >= 0 && strikes >= 0 && funnel >= 0 && clock >= 0 && rolls >= 0 && guards
                ? true : Say($"    acid/grab {acid}, strikes {strikes}, funnel {funnel}, clock {clock}, rolls {rolls}, clock guards {guards}");
        });

        return f;
    }

    // Flat ground at `floorY`, water on top if `sea`, with blocks put by hand.
    private sealed class Flat : IWeatherGround, IVoxelSource
    {
        /// <summary>
        /// Blocks put by hand, keyed by position; they win over the flat layers in GetBlock.
        /// </summary>
        private readonly Dictionary<(int, int, int), BlockType> _cells;

        private readonly int _floorY;

        private readonly bool _sea;

        /// <summary>
        /// No chunk streaming: nothing is ever pending and every position reports loaded.
        /// </summary>
        public int PendingJobs => 0;

        public int MaxPendingJobs => 4;

        public bool Streaming => false;

        public Flat(int floorY, bool sea = false)
        {
            _floorY = floorY;
            _sea = sea;
            _cells = new Dictionary<(int, int, int), BlockType>();
        }

        public void Put(int x, int y, int z, BlockType block)
        {
            _cells[(x, y, z)] = block;
        }

        /// <summary>
        /// Lookup order is hand-put block, then air below y 0, stone up to the floor, one water
        /// layer just above it at sea, and air above. With floor 64, y 64 is stone and y 65 is air
        /// (water at sea).
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (_cells.TryGetValue((wx, wy, wz), out var value))
            {
                return value;
            }

            if (wy < 0)
            {
                return BlockType.Air;
            }

            if (wy <= _floorY)
            {
                return BlockType.Stone;
            }

            if (_sea && wy == _floorY + 1)
            {
                return BlockType.Water;
            }

            return BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz)
        {
            return true;
        }

        /// <summary>
        /// Block writes from the weather are ignored, so the flat ground never changes except
        /// through Put.
        /// </summary>
        public void SetBlocks(IEnumerable<(int, int, int, BlockType)> blocks)
        {
        }

        public BlockType? OverrideAt(int wx, int wy, int wz)
        {
            return null;
        }

        public void ForgetOverride(int wx, int wy, int wz)
        {
        }

        public bool FeatureAt(int wx, int wz)
        {
            return false;
        }
    }

    // Counts what the weather showed the player.
    private sealed class Show : OnlineSky.IShow
    {
        /// <summary>
        /// Each counter rises once per call of the interface method of the same name; the methods
        /// are explicit implementations, so fields and methods can share names.
        /// </summary>
        public int Struck;

        public int Seared;

        public int Hisses;

        public int Caught;

        void OnlineSky.IShow.Struck()
        {
            Struck++;
        }

        /// <summary>
        /// Every sear counts, and only the ones the sky marks with a hiss add to Hisses.
        /// </summary>
        void OnlineSky.IShow.Seared(bool hiss)
        {
            Seared++;
            if (hiss)
            {
                Hisses++;
            }
        }

        void OnlineSky.IShow.Caught()
        {
            Caught++;
        }
    }
}
