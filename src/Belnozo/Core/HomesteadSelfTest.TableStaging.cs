using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The drafters' office's drafting table, HR48.
    ///
    /// <para>
    /// A desk somebody hires at is staged the way the job is staged: a tool in the
    /// hand and a clip on the disc while she stands there (<see cref="BenchStaging"/>),
    /// and the staging is asked of the <em>bench</em> - the three job benches and the
    /// table each have one, every other bench has none - and of nothing else: the
    /// table is not a trade, and <see cref="JobTrade"/> grew no fourth value.
    /// </para>
    ///
    /// <para>
    /// The pencil is checked as a model of its own: a long thin slab along +Y of the
    /// weapons' shared unit grid, and the renderer carries the pencil by that model.
    /// </para>
    ///
    /// <para>
    /// The draft is wrong if the arm leaves the sheet between the first and last mark,
    /// and if the stroke is silent: draft_stroke is heard once, inside the sweep, and
    /// its length leaves the last mark before the arm starts back.
    /// </para>
    /// </summary>
    private static int TableStaging()
    {
        return 0 + Check("the staging is asked of the BENCH, not the trade (HR48): the three benches somebody hires at are staged exactly as the job stages them (today's tool, today's two clips), the drafting table has a pencil with the draft-ready and draft clips, every other bench has none - and the hiring enum is not touched", () =>
        {
            int staged = 0;
            foreach (var bench in Enum.GetValues<BenchKind>())
            {
                var staging = BenchStaging.Of(bench);
                var trade = TradeJobs.TradeOf(bench);
                if (trade is { } job)
                {
                    var tool = TradeJobs.ToolOf(job);
                    if (staging is null) return Say($"    the {bench} bench, the {job}'s, has no staging");
                    // Id, name and archetype are compared, not the reference, so a copy of the
                    // trade's tool still counts as the same tool.
                    if (staging.Tool.Id != tool.Id || staging.Tool.Name != tool.Name || staging.Tool.Archetype != tool.Archetype)
                        return Say($"    the {bench} bench holds '{staging.Tool.Id}', not the {job}'s '{tool.Id}'");
                    if (staging.ReadyClip != BenchArm.ReadyClip(job) || staging.StrikeClip != BenchArm.StrikeClip(job))
                        return Say($"    the {bench} bench's clips are {staging.ReadyClip}/{staging.StrikeClip}, not the {job}'s {BenchArm.ReadyClip(job)}/{BenchArm.StrikeClip(job)}");
                    staged++;
                    continue;
                }
                if (bench == BenchKind.Drafting)
                {
                    if (staging is null) return Say("    the drafting table has no staging: the player would stand at it empty-handed");
                    if (staging.Tool.Id != BenchStaging.PencilId || staging.Tool.Id != BenchStaging.PencilId)
                        return Say($"    the table's tool is '{staging.Tool.Id}', not the pencil");
                    if (staging.ReadyClip != BenchStaging.DraftReadyClip || staging.StrikeClip != BenchStaging.DraftClip)
                        return Say($"    the table's clips are {staging.ReadyClip}/{staging.StrikeClip}, not draft-ready/draft");
                    if (staging.Tool.Archetype != Archetype.Sword)
                        return Say($"    the pencil is carried as a {staging.Tool.Archetype}: a thin tool pointing forward is a blade to the hand");
                    if (string.IsNullOrEmpty(staging.Tool.Visual.Primary) ||
                        string.IsNullOrEmpty(staging.Tool.Visual.Secondary) ||
                        string.IsNullOrEmpty(staging.Tool.Visual.Accent))
                        return Say("    the pencil has no colours of its own");
                    staged++;
                    continue;
                }
                if (staging is not null) return Say($"    the {bench} bench is staged with '{staging.Tool.Id}': only the job benches and the table have a tool in the hand");
            }
            // Four is the three trade benches plus the drafting table. A bench that is staged
            // through neither path returns earlier.
            if (staged != 4) return Say($"    {staged} benches are staged, not the three job benches and the drafting table");
            // Adding a fourth trade would mean the table was being hired at as a job, which the
            // staging is meant to avoid.
            if (Enum.GetValues<JobTrade>().Length != 3) return Say("    JobTrade grew: the drafting table is not a trade");
            return TradeJobs.TradeOf(BenchKind.Drafting) is null || Say("    a trade works the drafting table");
        })
        + Check("the drafter's arm (HR48): draft-ready holds the pencil out over the board; draft draws a stroke across the sheet from the character's LEFT to its RIGHT, with the arm down on the sheet for the whole sweep and back at the ready pose after - heard once, at the press, inside the sweep", () =>
        {
            // The library is loaded from the content directory before any lookup, so the clips are
            // read from disk rather than from whatever a prior check left.
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            var ready = AnimationLibrary.TryGet(BenchStaging.DraftReadyClip);
            if (ready is null) return Say("    no draft-ready clip - the drafter's arm would hang at their side");
            var stroke = AnimationLibrary.TryGet(BenchStaging.DraftClip);
            if (stroke is null) return Say("    no draft clip - the table would be silent and still");
            // A clip that does not hold releases the arm between strokes, so both clips must hold.
            if (!ready.Hold || !stroke.Hold) return Say("    a drafting clip does not hold - the arm would drop between strokes");
            if (ready.Blend != BlendMode.Replace || stroke.Blend != BlendMode.Replace)
                return Say("    a drafting clip does not replace what the arm was doing");

            // Both the ready pose and the stroke move the right arm's pitch and its yaw.
            // A replacing clip with no track on a channel leaves it where the motion put
            // it, so a check that a track exists is the check that the pose actually
            // reaches the pencil.
            if (!ready.Tracks.TryGetValue(Channel.ArmRight, out var readyPitch) ||
                !stroke.Tracks.TryGetValue(Channel.ArmRight, out var strokePitch))
                return Say("    a drafting clip does not move the right arm");
            if (!ready.Tracks.TryGetValue(Channel.ArmYaw, out var readyYaw) ||
                !stroke.Tracks.TryGetValue(Channel.ArmYaw, out var strokeYaw))
                return Say("    a drafting clip does not swing the arm across the body");

            // The stroke starts and ends where the ready pose holds it: it is a mark
            // made in the middle of a pose being held, not a move to another one.
            // ApplyPose holds the last key past a track's end, so this checks the clip
            // itself, not every sample the animator will ever read.
            var holding = readyPitch[^1].V;
            var turn = readyYaw[^1].V;
            // 0.05 radians of slack on each end. Outside it, the switch from ready to stroke
            // visibly jumps.
            if (MathF.Abs(strokePitch[0].V - holding) > 0.05f || MathF.Abs(strokePitch[^1].V - holding) > 0.05f)
                return Say("    the draft stroke does not start and end at the ready pose (the arm would pop)");
            if (MathF.Abs(strokeYaw[0].V - turn) > 0.05f || MathF.Abs(strokeYaw[^1].V - turn) > 0.05f)
                return Say("    the draft stroke does not start and end where the ready pose turned the arm (the arm would pop sideways)");

            // The sweep runs from a positive yaw, the character's LEFT, to a negative
            // one, its RIGHT: from the farthest-left key before the reach to the reach.
            var reach = strokeYaw.MinBy(k => k.V);
            // Several keys can share the farthest-left yaw; ThenByDescending takes the latest of
            // them before the reach, so the sweep is measured from the moment the pencil actually
            // leaves for the right.
            var back = strokeYaw.Where(k => k.T < reach.T).OrderByDescending(k => k.V).ThenByDescending(k => k.T).First();
            // Positive yaw is the character's left and negative its right, so the sweep has to
            // cross zero to count as a stroke across the body.
            if (back.V <= 0f || reach.V >= 0f)
                return Say($"    the sweep runs {back.V:0.00} to {reach.V:0.00}: it does not cross the body from the left to the right");
            if (back.V - reach.V < 0.5f)
                return Say($"    the sweep covers only {back.V - reach.V:0.00} radians - a pencil draws a line, not a dab");
            if (!(back.T < reach.T)) return Say("    the sweep runs from the right to the left");

            // The sheet is where the arm IS: the pencil is checked to be down on the
            // board between the first and last mark, not parked in the air there.
            var overSheet = strokePitch.Min(k => k.V);                        // the pitch sweeps DOWN: the lowest is its farthest over the sheet
            // The pitch is sampled as the animator would sample it at the sweep's two ends. If
            // either end sits more than 0.02 above the lowest pitch, the pencil is in the air at a
            // mark.
            if (TableValueAt(strokePitch, back.T) - overSheet > 0.02f || TableValueAt(strokePitch, reach.T) - overSheet > 0.02f)
                return Say("    the arm is lifted off the sheet during the sweep");
            // The lowest point of the stroke has to sit at least 0.4 below the held pitch, or the
            // stroke reads as a twitch.
            if (holding - overSheet < 0.4f)
                return Say($"    the stroke barely moves the arm ({holding - overSheet:0.00})");

            // The stroke is HEARD: one stroke is one sound, and it lands inside the sweep.
            var heard = stroke.Events.Where(e => e.Kind == EventKind.Sound).ToList();
            if (heard.Count != 1 || heard[0].Name != BenchStaging.DraftSound)
                return Say($"    the stroke sounds {heard.Count} time(s), not once as {BenchStaging.DraftSound}");
            // The sound must land between the sweep's first and last key, so the scratch is heard
            // while the pencil moves.
            if (heard[0].T < back.T || heard[0].T > reach.T)
                return Say($"    the stroke is heard at {heard[0].T:0.00}, outside the sweep ({back.T:0.00} to {reach.T:0.00})");
            // The sound is the bank's: a name the bank does not hold would fail silently.
            if (!new SoundBank(Paths.Sfx).Has(BenchStaging.DraftSound)) return Say($"    {BenchStaging.DraftSound} is not in the bank");
            var landing = BenchArm.Landing(stroke);
            // The landing must fall strictly between 0.05 and 0.9. Later than that, a restart of
            // the clip would come before the sound had played.
            return landing > 0.05f && landing < 0.9f
                || Say($"    the stroke's last sound lands at {landing:0.00}: a restart before it would cut the stroke short every time");
        })
        + Check("the stroke is heard (HR48): SoundSmith makes draft_stroke_1 and _2, content/sfx holds them byte for byte as it makes them now, the bank answers draft_stroke with both, each a short scratch (a seventh to two fifths of a second), audible and not clipped - and the dial that scales it is the effects one", () =>
        {
            var dir = TableTemp("sfx");
            try
            {
                // SoundSmith writes into a scratch directory that finally removes. The kept files
                // are compared byte for byte, so any change to the generator shows up as a
                // mismatch here.
                var written = SoundSmith.WriteVehicleSounds(dir);
                foreach (var name in new[] { "draft_stroke_1", "draft_stroke_2" })
                {
                    if (!written.Contains(name)) return Say($"    SoundSmith makes no {name}");
                    var kept = Path.Combine(Paths.Sfx, name + ".wav");
                    if (!File.Exists(kept)) return Say($"    content/sfx has no {name}.wav");
                    if (!File.ReadAllBytes(Path.Combine(dir, name + ".wav")).AsSpan().SequenceEqual(File.ReadAllBytes(kept)))
                        return Say($"    content/sfx/{name}.wav is not what SoundSmith makes - run --makesounds");
                }
                var bank = new SoundBank(Paths.Sfx);
                var strokes = bank.Variants(BenchStaging.DraftSound);
                if (strokes.Count != 2) return Say($"    the bank answers {BenchStaging.DraftSound} with {strokes.Count} variant(s), not two");
                foreach (var clip in strokes)
                {
                    // Length in seconds is the sample count over the engine's sample rate. The
                    // accepted range is 0.14 to 0.40 s.
                    var seconds = (float)clip.Samples.Length / AudioEngine.Format.SampleRate;
                    var peak = clip.Samples.Max(MathF.Abs);
                    if (seconds < 0.14f || seconds > 0.40f) return Say($"    {clip.Name} lasts {seconds:0.00} s: a pencil stroke is a short scratch");
                    if (peak < 0.25f) return Say($"    {clip.Name} peaks at {peak:0.00}: it is barely there");
                    if (peak > 0.95f) return Say($"    {clip.Name} peaks at {peak:0.00}: it clips");
                }
                // Both the base name and its _2 variant are checked, because each file is routed
                // to a dial separately.
                return SoundGroups.Of(BenchStaging.DraftSound) is Belnozo.Audio.SoundGroup.Other && SoundGroups.Of(BenchStaging.DraftSound + "_2") is Belnozo.Audio.SoundGroup.Other
                    || Say("    the stroke answers to a voice dial, not the effects one");
            }
            finally { TableClean(dir); }
        })
        + Check("the pencil in the hand is its own model (HR48): a long thin pencil along +Y of the weapons' grid - an eraser, a ferrule, wood and a point of graphite - and the renderer picks it by its id, never the hammer's or the saw's", () =>
        {
            var chunk = new Chunk(default);
            ModelLibrary.DraftingPencil(chunk);
            var cells = new List<(int X, int Y, int Z, BlockType Colour)>();
            // The weapons' grid is 32 voxels on each axis. Every non-air cell is gathered with its
            // colour.
            for (var y = 0; y < 32; y++)
                for (var z = 0; z < 32; z++)
                    for (var x = 0; x < 32; x++)
                    {
                        var block = chunk.Raw[Chunk.Index(x, y, z)];
                        if (block != BlockType.Air) cells.Add((x, y, z, block));
                    }
            // Fewer than 40 cells cannot make a pencil of that length, and more than 140 cannot
            // stay thin.
            if (cells.Count is < 40 or > 140) return Say($"    the pencil has {cells.Count} cells");
            // X and Z are both confined to 14..17, so the model is at most four voxels across and
            // centred on the grid.
            if (cells.Min(c => c.X) < 14 || cells.Max(c => c.X) > 17 ||
                cells.Min(c => c.Z) < 14 || cells.Max(c => c.Z) > 17)
                return Say("    the pencil is not thin: it spreads wider than a few voxels");
            var across = cells.Max(c => c.Y) - cells.Min(c => c.Y) + 1;
            // The length counts both ends: from y 0 to y 23 is 24 voxels. The butt must sit at y
            // 0.
            if (across < 24 || cells.Min(c => c.Y) != 0)
                return Say($"    the pencil is {across} long from y {cells.Min(c => c.Y)}: it stands along +Y from the butt, nearly the whole grid");
            // Every cell on the butt's layer must be the eraser colour, and every cell on the top
            // layer must be graphite.
            if (cells.Where(c => c.Y == 0).Any(c => c.Colour != BlockType.MatAccent))
                return Say("    the butt is not the eraser's colour");
            if (cells.Where(c => c.Y == cells.Max(d => d.Y)).Any(c => c.Colour != BlockType.MatPrimary))
                return Say("    the tip is not graphite");
            if (!cells.Any(c => c.Colour == BlockType.MatSecondary)) return Say("    the pencil has no wood");

            // These are text pins on the renderer's source. Renaming any of the pinned expressions
            // fails this check even if the behaviour stays the same.
            return Pins(Read("Rendering", "SceneRenderer.cs"),
                ("tool.Id == Core.BenchStaging.PencilId ? _draftingPencil", "the renderer does not pick the pencil's model by the pencil's id"),
                ("_draftingPencil = new VoxelModel(gl, ModelLibrary.DraftingPencil, ModelLibrary.WeaponUnits", "the pencil's model is not built from ModelLibrary.DraftingPencil on the weapons' grid"),
                ("_draftingPencil.Dispose();", "the pencil's model is never disposed"));
        });
    }

    /// <summary>What the animator samples of a clip on a track between its keys.</summary>
    private static float TableValueAt(Key[] keys, float t)
    {
        // Before the first key the first value holds, and past the last key the last value holds,
        // as the clip does. The keys must be non-empty and in time order.
        if (t <= keys[0].T) return keys[0].V;
        for (var k = 1; k < keys.Length; k++)
        {
            if (t > keys[k].T) continue;
            // The span is floored at 1e-6 so that two keys at the same time give the later key's
            // value instead of dividing by zero.
            var span = MathF.Max(1e-6f, keys[k].T - keys[k - 1].T);
            // Linear between the two keys that bracket t. With keys (0, 0) and (1, 2), t = 0.25
            // gives 0.5.
            return keys[k - 1].V + (keys[k].V - keys[k - 1].V) * ((t - keys[k - 1].T) / span);
        }
        return keys[^1].V;
    }

    /// <summary>A flat stone floor, 48 by 48, whose top is the stance floor.</summary>
    private static StanceWorld StanceFlatWorld()
    {
        var world = new StanceWorld();
        for (var x = 0; x < 48; x++)
            for (var z = 0; z < 48; z++)
                world.Set(x, 49, z, BlockType.Stone);
        return world;
    }

    /// <summary>Whether a player's body fits at these feet, standing on something solid.</summary>
    private static bool StanceFits(IVoxelSource world, Vector3 feet)
    {
        return !new VoxelBody(Player.Width, Player.Height, Player.StepHeight).IsColliding(world, feet)
            && Blocks.IsSolid(world.GetBlock((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y - 0.05f), (int)MathF.Floor(feet.Z)));
    }

    /// <summary>Where a player's body comes to rest when dropped from a stand.</summary>
    private static float StanceSettle(IVoxelSource world, Vector3 stand)
    {
        var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight) { Position = stand };
        // Forty steps of 0.25 let the body drop at most ten blocks. A stand higher than that over
        // the floor does not reach it, and the returned height is still in the air.
        for (var step = 0; step < 40; step++)
            body.Move(world, new Vector3(0f, -0.25f, 0f));
        return body.Position.Y;
    }

    /// <summary>
    /// Sets a piece of furniture into the world as whole blocks: each block its
    /// drawn cells fill at least a quarter of becomes a clip block.
    /// </summary>
    private static void StanceTable(StanceWorld world, AssetBlueprint asset, int rotation, int cornerX, int cornerZ)
    {
        var filled = new Dictionary<(int, int, int), int>();
        foreach (var (x, y, z, _) in BuildingDesign.FurnitureCells(asset, rotation))
        {
            // Furniture cells are drawn four to a block on each axis, so one block holds 64 cells.
            // The threshold of 16 is a quarter of that, and a block with fewer cells stays empty.
            var block = (x / 4, y / 4, z / 4);
            filled[block] = filled.GetValueOrDefault(block) + 1;
        }
        foreach (var ((bx, by, bz), count) in filled)
            if (count >= 16)
                world.Set(cornerX + bx, 50 + by, cornerZ + bz, BuildingPalette.Preview("CLIP"));
    }

    /// <summary>Whether the block at a point lets the eye through.</summary>
    private static bool StanceAir(IVoxelSource world, Vector3 point)
    {
        return !Blocks.IsOpaque(world.GetBlock((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y), (int)MathF.Floor(point.Z)));
    }

    /// <summary>How much clearance a drafter needs, given the best there is: three quarters of it, at most five.</summary>
    private static float DrafterClearNeeded(float best)
    {
        // With a best of 4 the drafter needs 3. With a best of 8, three quarters would be 6, so
        // the cap gives 5.
        return MathF.Min(5f, 0.75f * best);
    }

    /// <summary>The turn from one heading to another, in (-pi, pi].</summary>
    private static float StanceTurn(float a, float b)
    {
        // C#'s % keeps the sign of the dividend, so the turn starts anywhere in (-2pi, 2pi) and
        // the two folds bring it into (-pi, pi]. With a = 3 and b = -3 the raw turn is 6, which
        // folds to 6 - 2pi, about -0.28: the short way round, not the long one.
        var turn = (a - b) % 6.2831855f;
        // Exactly pi stays as it is and exactly -pi becomes pi, so a half turn always reads as
        // +pi.
        if (turn > 3.1415927f) turn -= 6.2831855f;
        if (turn <= -3.1415927f) turn += 6.2831855f;
        return turn;
    }

    /// <summary>The office, staged once: its world, its structure, and its drafting table's cells and stand.</summary>
    private static OfficeStage StageTheOffice(out string why)
    {
        why = "";
        // The staged office is cached in _stagedOffice, so later calls reuse the same world. A
        // failure returns null without caching, so the next call tries again. why is empty both on
        // success and on a cache hit.
        if (_stagedOffice is { } staged) return staged;

        var office = StructureLibrary.Find("drafters_office");
        if (office is null) { why = "the world has no structure drafters_office"; return null; }

        var designs = new BuildingDatabase(Paths.Buildings);
        designs.Load();
        // The design is matched to the structure by exact, case-sensitive name.
        var design = designs.All.FirstOrDefault(d => string.Equals(d.Source, office.Name, StringComparison.Ordinal));
        if (design is null) { why = "the office has no forge design"; return null; }

        var tables = design.Furniture.Where(f => Benches.KindOf(f.AssetId) == BenchKind.Drafting).ToList();
        // Exactly one drafting table is required, because the stand is taken from that single
        // table.
        if (tables.Count != 1) { why = $"the office holds {tables.Count} drafting tables, not one"; return null; }

        var asset = BuildingDesign.ResolveAsset(tables[0].AssetId);
        if (asset is null) { why = "the table's asset is not in the library"; return null; }

        const int CornerX = 100, CornerZ = 100, Floor = 49;
        var world = new StanceWorld();
        foreach (var ((ox, oy, oz), block) in StructureCells.Of(office).Blocks)
            world.Set(CornerX + ox, Floor + oy, CornerZ + oz, BuildingPalette.Preview(block));

        // The stand is at the middle of the table's footprint, measured from its corner.
        var (halfX, halfZ) = BuildingDesign.FurnitureHalfExtent(asset, tables[0].Rotation);
        var (offX, offZ) = BuildingExport.PublishOffset(design);
        // The design's cells are published shifted by the export offset, so that offset comes off
        // the table's position. The half extent for its rotation then moves the stand from the
        // corner to the footprint's middle.
        var tableAt = new Vector3(CornerX + tables[0].X - offX + halfX, StanceFloor, CornerZ + tables[0].Z - offZ + halfZ);
        // Everything the stance checks need is captured once here, including the corner and floor
        // the world was built at, so they measure against the same placement.
        return _stagedOffice = new OfficeStage(world, office, design, tables[0], asset, halfX, halfZ, tableAt, CornerX, Floor, CornerZ);
    }

    /// <summary>Runs the stance checks on a freshly staged office, and drops it afterwards.</summary>
    private static int TableStance()
    {
        // The office is cleared before the checks so they stage a fresh world, and cleared again
        // afterwards so a later run cannot reuse this one.
        _stagedOffice = null;
        try { return TableStanceChecks(); }
        finally { _stagedOffice = null; }
    }
}
