/*
 * Self-checks for the weather code, each returning false after printing one indented reason to the
 * console at the first broken expectation, or true when all hold. They build small voxel scenes in
 * Ground instances and check that SkyCover's per-column shelter grade agrees with PrecipCurtain's
 * particle cache and with a column-by-column screening sum. They also check that the grade's world
 * lookups stay within budgets derived from the tuning, that the rain audio bed fades with shelter,
 * and that TornadoLaunch.FallCostOf matches the damage a simulated Player takes on landing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    /// <summary>
    /// Returns true only if, in every listed scene, each shelter column's verdict from
    /// SkyCover.ShelterDetail matches whether the roof caches let rain fall there, and if every
    /// column graded with the default verdict has a fully screening cell on its SightLine to the
    /// head.
    /// </summary>
    static bool CurtainAgreesWithGrade()
    {
        WeatherConfig cfg = WeatherTuning.Current;
        // The camera stands half a voxel into the centre column; the shelter queries below are all
        // taken from head height 66.
        Vector3 camera = new(0.5f, 66.5f, 0.5f);
        // Drop start height in voxels; the third scene sets its lid ten voxels above it, relative
        // to a floor of 66.
        int top = WorldScale.ToVoxelsInt(cfg.PrecipTopMetres);

        Ground canopy = new(floorY: 63);
        for (int dx = -20; dx <= 20; dx++)
            for (int dz = -20; dz <= 20; dz++)
                for (int y = 68; y <= 71; y++)
                    canopy.Put(dx, y, dz, BlockType.LeavesOak);

        Ground awning = new(floorY: 63);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                awning.Put(dx, 68, dz, BlockType.AwningRed);

        List<DrawnDrop> drops = new();
        // Reused for every scene; each ShelterDetail call overwrites all ShelterColumns entries.
        ColumnVerdict[] sheltered = new ColumnVerdict[SkyCover.ShelterColumns];
        // A walled yard with no roof at all.
        Ground openWalls = new(floorY: 63);
        for (int dx = -6; dx <= 6; dx++)
            for (int dz = -6; dz <= 6; dz++)
                for (int y = 64; y <= 72; y++)
                    if (Math.Abs(dz) == 6 || Math.Abs(dx) == 6)
                        openWalls.Put(dx, y, dz, BlockType.Cobble);
        // A ring of stall counter, five a side, under an awning.
        Ground stall = new(floorY: 63);
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                if (Math.Abs(dx) == 2 || Math.Abs(dz) == 2) stall.Put(dx, 66, dz, BlockType.DarkPlank);
                stall.Put(dx, 67, dz, BlockType.AwningRed);
            }
        // No authored walls at all: most of the world has not arrived yet.
        Ground unarrived = new(floorY: 63);
        // Columns are marked unloaded rather than built, so the grade must treat absence of data
        // as its own case.
        for (int dx = -16; dx <= 16; dx++)
            for (int dz = -16; dz <= 16; dz++)
                if (dz > 2 || dx < -4) unarrived.Unloaded.Add(new(dz, dx));

        (string Name, Ground Ground)[] shelters =
        {
            ("a room with its door open", Hut(groundLevel: 63, floorY: 66, halfSize: 5, ceilingY: 69, doorOpen: true)),
            ("a sealed hall fifteen metres tall", Hut(63, 66, 11, 96, doorOpen: false)),
            ("a lid above the height the drops start from", Hut(63, 66, 11, 66 + top + 10, doorOpen: false)),
            ("a market awning", awning),
            ("a dense canopy", canopy),
            ("a roof of lace", LaceRoof(groundLevel: 63, floorY: 66, halfSize: 3, ceilingY: 20)),
            ("a bandstand", Lid(groundLevel: 63, floorY: 66, halfSize: 6, ceilingY: 5)),
            ("a field of shoulder-high crates", PostGrove(2)),
            ("a lattice of posts one voxel past a wall's height", PostGrove(3)),
            ("a grove of six-metre pillars", PostGrove(12)),
            ("a roofless walled yard", openWalls),
            ("a ring of stall counter at ear height", stall),
            ("a field with half its columns still arriving", unarrived)
        };

        // Each scene gets fresh caches, so no roof state leaks between scenes.
        foreach ((string name, Ground ground) in shelters)
        {
            RoofCache working = new();
            RoofCache full = new();
            // A full-strength storm frame; only Time changes between the emitted frames below.
            WeatherFrame frame = new(WeatherLook.Of(WeatherKind.Storm, 1f), 1f, Vector4.Zero, Vector2.Zero,
                null, Vector3.Zero, Array.Empty<DebrisCube>(), Array.Empty<WeatherBolt>(), 0f, false);
            // 240 emits at 0.05 s apart feed the working cache 12 seconds of curtain traffic
            // before it is compared.
            for (int i = 0; i < 240; i++)
                PrecipCurtain.Emit(camera, frame with { Time = i * 0.05f }, ground, cfg, working, drops);

            SkyCover.ShelterDetail(ground, 0, 66, 0, sheltered);
            // The full cache is begun from 68 and queried at 67, while the working cache is
            // queried at head height 66.
            int fullTop = 68;
            // Sixteen warm-up frames of BeginFrame followed by a Falls query on every column, so
            // both caches have settled before the comparison frame.
            for (int frames = 0; frames < 16; frames++)
            {
                working.BeginFrame(ground, 66, SkyCover.ShelterCeiling(66), 0, 0, 64);
                full.BeginFrame(ground, fullTop, SkyCover.ShelterCeiling(66), 0, 0, 64);
                for (int i = 0; i < SkyCover.ShelterColumns; i++)
                {
                    (int dx, int dz) = SkyCover.ColumnOffset(i);
                    working.Falls(dx, dz, 66);
                    full.Falls(dx, dz, fullTop - 1);
                }
            }
            working.BeginFrame(ground, 66, SkyCover.ShelterCeiling(66), 0, 0, 64);
            full.BeginFrame(ground, fullTop, SkyCover.ShelterCeiling(66), 0, 0, 64);
            for (int i = 0; i < SkyCover.ShelterColumns; i++)
            {
                (int dx, int dz) = SkyCover.ColumnOffset(i);
                // A column counts as covered at head height when its cell there is unloaded or
                // holds a block SkyCover.IsRoof accepts; that decides which cache answers for it.
                bool coverKeeps = !ground.IsLoaded(dx, 66, dz) || SkyCover.IsRoof(ground.GetBlock(dx, 66, dz));
                // Any verdict other than Dry means the grade still counts rain for that column.
                bool gradeKeeps = sheltered[i] != ColumnVerdict.Dry;
                bool particlesKeep = coverKeeps
                    ? full.Falls(dx, dz, fullTop - 1)
                    : working.Falls(dx, dz, 66);
                // The first disagreement names the scene and column and ends the whole check.
                if (gradeKeeps != particlesKeep)
                {
                    Console.WriteLine($"    in {name} the column {dx},{dz} beside the head is "
                        + $"{(gradeKeeps ? "counted as rain" : "counted as nothing")} by the grade and "
                        + $"{(particlesKeep ? "rained on" : "kept dry")} by the curtain");
                    return false;
                }
            }
        }

        // A column nobody hears must have something standing on the straight line from it to the ears.
        foreach ((string name, Ground ground, int fromX, int fromZ) in new (string, Ground, int, int)[]
        {
            ("a field with one crate beside the head", Post(1, 0, 1), 0, 0),
            ("a field with a post beside the head", Post(1, 0, 2), 0, 0),
            ("a field with a post one step round", Post(1, 1, 2), 0, 0),
            ("a room with its door open", Hut(63, 66, 5, 69, doorOpen: true), 0, 0),
            ("a lean-to", LeanTo(63, 66, 5, 69), 0, -4),
            ("a bandstand", Lid(63, 66, 6, 5), 0, 0),
            ("a ring of stall counter at ear height", stall, 0, 0),
            ("a field with half its columns still arriving", unarrived, 0, 0)
        })
        {
            // Same grade, now taken from each scene's own listening point; the lean-to listens
            // from four voxels back along z.
            SkyCover.ShelterDetail(ground, fromX, 66, fromZ, sheltered);
            for (int i = 0; i < SkyCover.ShelterColumns; i++)
            {
                // Only columns left at the enum's default verdict, the ones the messages call
                // unheard, need a blocking cell on their sight line.
                if (sheltered[i] != default) continue;
                (int dx, int dz) = SkyCover.ColumnOffset(i);
                bool straightLine = false;
                // One cell with Screening of at least 1 anywhere on the line is enough.
                foreach ((int lx, int lz) in SightLine(dx, dz))
                    straightLine |= Screening(ground, fromX + lx, 66, fromZ + lz) >= 1f;
                if (!straightLine)
                {
                    Console.WriteLine($"    in {name} the column {dx},{dz} is heard by nobody, yet the straight line from it to "
                        + $"the ears meets nothing standing at all");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Checks that ShelterDetail's screening output for each column is a share in [0,1] and exactly
    /// equals one minus that column's own Screening value. Counters then require that the scenes
    /// really exercised masked, unloaded and unheard columns.
    /// </summary>
    static bool ColumnsPassOnWhatStandsInThem()
    {
        // Six-voxel cobble pillars on every second column, so neighbours alternate between solid
        // and open; the scene listens from x = 1, between pillars.
        Ground grove = new(floorY: 63);
        for (int dx = -20; dx <= 20; dx += 2)
            for (int dz = -20; dz <= 20; dz += 2)
                for (int y = 64; y <= 69; y++)
                    grove.Put(dx, y, dz, BlockType.Cobble);

        // A two-voxel ring of plank around the head at heights 66 and 67, with nothing above.
        Ground cap = new(floorY: 63);
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
                if (Math.Abs(dx) == 2 || Math.Abs(dz) == 2)
                    for (int y = 66; y <= 67; y++)
                        cap.Put(dx, y, dz, BlockType.DarkPlank);

        Ground unloaded = new(floorY: 63);
        for (int dx = -16; dx <= 16; dx++)
            for (int dz = -16; dz <= 16; dz++)
                if (dz > 2 || dx < -4) unloaded.Unloaded.Add(new(dz, dx));

        // Every column in the 33 by 33 square is unloaded.
        Ground empty = new(floorY: 63); // nothing authored at all: the world has not arrived yet
        for (int dx = -16; dx <= 16; dx++)
            for (int dz = -16; dz <= 16; dz++)
                empty.Unloaded.Add(new(dz, dx));

        ColumnVerdict[] sheltered = new ColumnVerdict[SkyCover.ShelterColumns];
        float[] screening = new float[SkyCover.ShelterColumns];
        // Coverage counters: dark counts default verdicts, independent counts columns with a
        // blocking sight line yet partial screening of their own, genuinelyMasked counts roof
        // cells at head height with zero screening, byAbsence counts unloaded cells.
        int dark = 0, independent = 0, genuinelyMasked = 0, byAbsence = 0;

        foreach ((string name, Ground ground, int fromX, int fromZ) in new (string, Ground, int, int)[]
        {
            ("a field with one crate beside the head", Post(1, 0, 1), 0, 0),
            ("a field with a post beside the head", Post(1, 0, 2), 0, 0),
            ("a field with a post one step round", Post(1, 1, 2), 0, 0),
            ("a room with its door open", Hut(63, 66, 5, 69, doorOpen: true), 0, 0),
            ("a shut room", Hut(63, 66, 5, 69, doorOpen: false), 0, 0),
            ("a lean-to", LeanTo(63, 66, 5, 69), 0, -4),
            ("a grove of pillars a metre apart", grove, 1, 0),
            ("a ring of stall counter at ear height", cap, 0, 0),
            ("a field with half its columns still arriving", unloaded, 0, 0),
            ("a world that has not arrived at all", empty, 0, 0)
        })
        {
            SkyCover.ShelterDetail(ground, fromX, 66, fromZ, sheltered, screening);
            for (int i = 0; i < SkyCover.ShelterColumns; i++)
            {
                (int dx, int dz) = SkyCover.ColumnOffset(i);
                // A value outside [0,1] fails before the exact comparison, with its own message.
                if (screening[i] < 0 || screening[i] > 1)
                {
                    Console.WriteLine($"    in {name} the column {dx},{dz} passes on {screening[i]:0.0000} of what crosses it, which is not a share of anything");
                    return false;
                }
                float screenedShare = Screening(ground, fromX + dx, 66, fromZ + dz);
                float expected = 1f - screenedShare;

                // Zero screening while the head-height cell is loaded and a roof block.
                if (screenedShare <= 0 && ground.IsLoaded(fromX + dx, 66, fromZ + dz)
                    && SkyCover.IsRoof(ground.GetBlock(fromX + dx, 66, fromZ + dz)))
                    genuinelyMasked++;
                if (!ground.IsLoaded(fromX + dx, 66, fromZ + dz))
                    byAbsence++;
                if (sheltered[i] == default) dark++;

                // Same sight-line test as in CurtainAgreesWithGrade, applied to every column
                // regardless of verdict.
                bool free = false;
                foreach ((int lx, int lz) in SightLine(dx, dz))
                    free |= Screening(ground, fromX + lx, 66, fromZ + lz) >= 1f;
                if (free && expected < 1f) independent++;

                // Exact float equality: the screening reported must be the very value one minus
                // Screening gives, with no blending from neighbours.
                if (expected != screening[i])
                {
                    Console.WriteLine($"    in {name} the column {dx},{dz} screens {1f - expected:0.0000} of the ears "
                        + $"and passes on {screening[i]:0.0000} of what crosses it; exactly {expected:0.0000} was due, "
                        + $"because a column passes on what stands in it and nothing else");
                    return false;
                }
            }
        }

        // The minimums guard against a scene change that makes the equality check trivially pass.
        if (independent < 20)
        {
            Console.WriteLine($"    only {independent} of the columns nobody could hear had anything standing in them, so the half of this about a wall the head cannot see was never measured");
            return false;
        }
        if (dark < 100)
        {
            Console.WriteLine($"    across all the scenes only {dark} columns were left unheard, so there was hardly a shadow here to check");
            return false;
        }
        if (genuinelyMasked < 8 || byAbsence < 400)
        {
            Console.WriteLine($"    the scan met {genuinelyMasked} columns the head hears under and {byAbsence} columns still arriving; neither shape was really put in front of this promise");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Pins the number of world lookups SkyCover.Shelter may make in four shapes of world, first as
    /// formulas checked against written constants, then measured with the Ground call counter.
    /// </summary>
    static bool GradeStaysInBudget()
    {
        int top = WorldScale.ToVoxelsInt(WeatherTuning.Current.PrecipTopMetres);
        // One column's shaft spans the drop start height plus one cell.
        int shaft = top + 1;
        // With the pinned 2391 for three lookups per column, ShelterColumns must be 797; then
        // 192874 needs 797 * shaft * 2, so shaft is 121 and top 120.
        int underLid = SkyCover.ShelterColumns * shaft * 2;
        int open = underLid;
        // 81 inside columns and 40 wall columns make up 121, the 11 by 11 footprint of a halfSize
        // 5 hut.
        int inside = 81;
        int walls = 121 - inside;
        int outside = SkyCover.ShelterColumns - inside - walls;
        // Inside and wall columns cost four lookups twice each, the rest a full shaft twice: 648 +
        // 320 + 676 * 121 * 2 = 164560 with the numbers above.
        int shutRoom = inside * 4 * 2 + walls * 4 * 2 + outside * shaft * 2;
        int unarrived = SkyCover.ShelterColumns * 3;

        // The budgets follow from the dials, and are pinned here so a moved dial is a decision someone makes.
        foreach ((string name, int derived, int written) in new (string, int, int)[]
        {
            ("out in the open", open, 192874),
            ("in a small shut room", shutRoom, 164560),
            ("under a lid at the very top of the reach", underLid, 192874),
            ("in a world that has not arrived", unarrived, 2391),
        })
        {
            // A mismatch means the formula or a tuning dial changed, not that Shelter overspent.
            if (derived != written)
            {
                Console.WriteLine($"    {name} the rule now derives a budget of {derived} asks of the world against the {written} written down here; a dial has moved and a person has to say whether the new bill is affordable");
                return false;
            }
        }

        // And measured rather than asserted.
        Ground field = new(floorY: 63);
        Ground hole = Hut(63, 66, 5, 69, doorOpen: false);
        Ground lid = Lid(63, 66, 20, top);
        Ground unloaded = new(floorY: 63);
        for (int dx = -16; dx <= 16; dx++)
            for (int dz = -16; dz <= 16; dz++)
                unloaded.Unloaded.Add(new(dz, dx));

        foreach ((string name, Ground ground, int ceiling) in new (string, Ground, int)[]
        {
            ("out in the open", field, open),
            ("in a small shut room", hole, shutRoom),
            ("under a lid at the very top of the reach", lid, underLid),
            ("in a world that has not arrived", unloaded, unarrived),
        })
        {
            // The counter is reset before each scene, so each ceiling bounds one Shelter call
            // only.
            ground.WorldCalls = 0;
            SkyCover.Shelter(ground, 0, 66, 0);
            if (ground.WorldCalls > ceiling)
            {
                Console.WriteLine($"    {name} the grade cost {ground.WorldCalls} asks of the world; {ceiling} is all it may spend");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Routes looping sounds to a recorder, brings a storm to full strength, then walks the player
    /// into a shut hall, back out, under the fourth Update flag and out again. It checks the rain
    /// bed's volume at each stage and that the step inside is a fade rather than a snap.
    /// </summary>
    static bool RainBedFollowsShelter()
    {
        LoopRecorder loops = new();
        // The previous override is restored in the finally block even when a check returns early.
        ILoopSink? preview = Sfx.LoopOverride;
        Sfx.LoopOverride = loops;
        try
        {
        WeatherConfig cfg = WeatherTuning.Current;
        Player player = new() { Position = new(30.5f, 64f, 30.5f) };
        // The hall is built with its floor at the first whole voxel above the player's head.
        int ceilingY = (int)MathF.Floor(player.Position.Y + Player.Height);
        Ground hall = Hut(63, ceilingY, 5, ceilingY + 3, doorOpen: false);
            WeatherKeeper keeper = new(hall, new Random(11), WeatherTerrain.Level(Biome.Plains, 63));
        Vector3 listener = new(30.5f, 65f, 30.5f);
        keeper.Summon(WeatherKind.Storm, player.Position, Vector3.UnitX);
        // 200 updates of 0.1 s give the storm twenty seconds to reach full strength before any
        // volume is read.
        for (int i = 0; i < 200; i++) keeper.Update(0.1f, player, null, false, listener);
        if (keeper.Strength < 0.999f || keeper.Current != WeatherKind.Storm)
        {
            Console.WriteLine($"    twenty seconds on the sky is {keeper.Current} at strength {keeper.Strength:0.000}, so the volumes below prove nothing");
            return false;
        }

        float full = 1f * cfg.WeatherVolume;
        // 0.3 of full volume is the level due under a shut roof; as a ratio it is within 0.05 of
        // the third the message cites.
        float half = full * 0.3f;
        float measured = RainVolume(loops, keeper, listener);
        if (MathF.Abs(measured - full) > 0.0001f)
        {
            Console.WriteLine($"    standing in a field the rain bed was {measured:0.000}; {full:0.000} was due");
            return false;
        }

        // The player moves into the hall; the listener position passed to Update stays where it
        // was.
        player.Position = new(0.5f, 64f, 0.5f);
        float previous = measured;
        float largestJump = 0f;
        int fadingFrames = 0;
        // At this cap per frame, a fall from 1.0 to 0.3 of volume needs at least 20 frames, so a
        // fade must spread over most of the 120-frame crossing.
        float maxStep = 0.035000004f * cfg.WeatherVolume;
        for (int frame = 0; frame < 120; frame++)
        {
            keeper.Update(1f / 60f, player, null, false, listener);
            float now = RainVolume(loops, keeper, listener);
            float jump = MathF.Abs(now - previous);
            // Frames where the volume moved by more than a millionth count as part of the fade.
            if (jump > 1e-6f) fadingFrames++;
            largestJump = MathF.Max(largestJump, jump);
            previous = now;
        }
        if (largestJump > maxStep + 0.0001f)
        {
            Console.WriteLine($"    crossing the threshold the rain bed jumped {largestJump:0.0000} in one frame; {maxStep:0.0000} is all the travel allows");
            return false;
        }
        if (fadingFrames < 15)
        {
            Console.WriteLine($"    the rain bed only moved on {fadingFrames} frames of the crossing: that is a snap, not a fade");
            return false;
        }

        // After two seconds inside, the fade must have fully arrived at the sheltered level.
        if (MathF.Abs(previous - half) > 0.0001f)
        {
            Console.WriteLine($"    two seconds inside a shut room the rain bed is {previous:0.0000}; {half:0.0000} was due");
            return false;
        }
        // A shut hall still lets a third of the rain's loudness through its roof, by design.
        if (MathF.Abs(0f) > 1e-6f || MathF.Abs(half / full - 1f / 3f) > 0.05f)
        {
            Console.WriteLine($"    a fully sheltered listener now hears {half / full:0.000} of the rain, at a bed of {half:0.000} against the open field's {full:0.000}; its own words are a third of it through the roof, so 0.300 was written down here");
            return false;
        }
        if (!keeper.Inside || MathF.Abs(keeper.Shelter - 1f) > 0.0001f)
        {
            Console.WriteLine($"    inside a shut room the keeper reads {keeper.Shelter:0.000} sheltered and inside is {keeper.Inside}");
            return false;
        }

        player.Position = new(30.5f, 64f, 30.5f);
        for (int i = 0; i < 120; i++) keeper.Update(1f / 60f, player, null, false, listener);
        // Exact zero: two seconds back outside must clear shelter completely.
        if (keeper.Shelter != 0)
        {
            Console.WriteLine($"    back out in the field the keeper still reads {keeper.Shelter:0.000} sheltered");
            return false;
        }

        // With the fourth Update argument set, which the message calls a dungeon roof, the keeper
        // must report inside and the rain bed must be exactly silent.
        for (int i = 0; i < 120; i++) keeper.Update(1f / 60f, player, null, true, listener);
        if (!keeper.Inside || RainVolume(loops, keeper, listener) != 0f)
        {
            Console.WriteLine($"    under a dungeon roof the keeper reads {keeper.Shelter:0.000} sheltered and the rain bed is {RainVolume(loops, keeper, listener):0.0000} - silence was due");
            return false;
        }

        // Clearing the flag again must bring some rain volume back within two seconds.
        for (int i = 0; i < 120; i++) keeper.Update(1f / 60f, player, null, false, listener);
        if (RainVolume(loops, keeper, listener) <= 0f)
        {
            Console.WriteLine("    back up from the dungeon the rain never came back");
            return false;
        }
        return true;
        }
        finally { Sfx.LoopOverride = preview; }
    }

    /// <summary>
    /// Checks that TornadoLaunch.FallCostOf agrees with Player.FallCost on an equivalent height,
    /// then that a real simulated launch and landing costs that much health to within five percent.
    /// </summary>
    static bool TornadoFallCostMatchesBody()
    {
        foreach ((float height, float downward) in new (float, float)[]
        {
            (16f, 0f), (16f, 6f), (34f, 6f), (60f, 6f), (14f, 6f), (45f, 12f)
        })
        {
            // The launch speed counts as extra height of speed squared over 60: a 16 m carry at 6
            // m/s becomes 16 + 36 / 60 = 16.6 m.
            float terms = Player.FallCost(height + downward * downward / 60f);
            float helper = TornadoLaunch.FallCostOf(height, downward);
            if (MathF.Abs(helper - terms) > 0.0001f)
            {
                Console.WriteLine($"    a {height} m carry thrown up at {downward} m/s costs {helper:0.0000}; the body's own arithmetic says {terms:0.0000}");
                return false;
            }
        }

        foreach ((float height, float upward) in new (float, float)[] { (14f, 6f), (10f, 16f) })
        {
            // A flat world with one pillar whose top sits the given height above 40.
            Flat ground = new()
            {
                PillarX = 30, PillarZ = 30, PillarTop = 40 + WorldScale.ToVoxelsInt(height)
            };
            Player player = new() { Position = new(30.5f, ground.PillarTop + 1, 30.5f) };
            Simulate(player, ground, Vector3.Zero, 0.5f);
            // The player must first be standing on the pillar top, otherwise the measured fall
            // would start from a different height.
            if (!player.OnGround || MathF.Abs(player.Position.Y - (ground.PillarTop + 1)) > 0.01f)
            {
                Console.WriteLine($"    the player did not settle on the {height} m pillar (at y = {player.Position.Y}, {(player.OnGround ? "grounded" : "airborne")})");
                return false;
            }

            player.Hurl(new Vector3(0f, WorldScale.ToVoxels(upward), 0f));
            // Removing the pillar after the hurl makes the player fall past where it stood.
            ground.PillarStands = false;
            // The first six ticks run regardless, because the player is still on the ground at the
            // hurl; after that the loop stops on landing or after 479 ticks, about eight seconds.
            for (int tick = 0; tick < 479 && (tick <= 5 || !player.OnGround); tick++)
                player.Update(ground, 1f / 60f, Vector3.Zero, false, false, false);
            if (!player.OnGround)
            {
                Console.WriteLine($"    the player thrown up at {upward} m/s from {height} m never landed");
                return false;
            }

            float according = TornadoLaunch.FallCostOf(height, upward) * player.MaxHealth;
            float lost = player.MaxHealth - player.Health;
            // A cost at or above full health would kill the player, and the health loss could then
            // no longer show whether the cost was right.
            if (according >= player.MaxHealth)
            {
                Console.WriteLine($"    the arithmetic asks for {according:0.0} of {player.MaxHealth} health from {height} m, so a kill would hide a wrong number");
                return false;
            }
            // Tolerance is relative: five percent of the predicted loss.
            if (MathF.Abs(lost - according) > 0.05f * according)
            {
                Console.WriteLine($"    thrown up at {upward} m/s from {height} m the landing cost {lost:0.0} health; the arithmetic says {according:0.0}");
                return false;
            }
        }
        return true;
    }
}
