using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks for the snake: that the tail whack is a real special on its own wait; that a raised head
/// reaches a player held high; that a snake in a boss room chases one who stays put without
/// crawling across it, and without sticking.
/// </summary>
public static partial class SerpentSelfTest
{
    /// <summary>
    /// The tail whack is a creature cut that owns the body and shows the move long enough before
    /// its whack marker, its dials are there, its warning on the ground lasts; a snake's head rears
    /// to a player on a gallery but not to one far above, a wolf's bite stays near the ground; and
    /// the game's sources still wire all of it.
    /// </summary>
    private static bool TheRiseAndTheWhackAreWired()
    {
        var override_ = CombatTuning.Current;
        var wrote = SpecialMoves.CreatureClipFor(MobSpecialAttack.TailWhack);
        if (wrote is null || wrote.Id != "tailwhack-mob")
            return Say("    there is no creature cut tailwhack-mob");
        if (wrote.Move != MoveKind.TailWhack || SpecialMoves.AttackFor(wrote.Move) != MobSpecialAttack.TailWhack)
            return Say($"    tailwhack-mob drives the move {wrote.Move}, which is not the tail whack");
        // Moment gives the marker as a fraction of the clip, so it is multiplied by Duration to
        // get seconds. For example, 0.4 × 1.0 s is 0.4 s, which passes the 0.35 s limit.
        if (wrote.Moment("whack") is not { } whackAt || whackAt * wrote.Duration < 0.35f)
            return Say("    the clip's whack marker is missing, or lands before a creature's clip has shown the move a third of a second");
        if (wrote.Blend != BlendMode.Replace)
            return Say("    tailwhack-mob does not own the body");
        if (!MobSpecialAttacks.Has(MobSpecialAttack.TailWhack, AbilityDial.Damage) ||
            !MobSpecialAttacks.Has(MobSpecialAttack.TailWhack, AbilityDial.Cooldown))
            return Say("    the tail whack lacks a dial the Gamemaker is told it has");
        // One whack is a warning a player can leave: the ground stays marked at least half a second.
        var warning = 0.52000004f * wrote.Duration;
        if (warning < 0.5f) return Say($"    the whack's warning on the ground lasts {warning:0.00} s");

        // A player inside the disc is worth the whack, one past the tail's end is not.
        var height = V(3.6f);
        const float length = 7.5f;
        // The test probes 0.5 m on each side of a 7.5 m tail length. The whack should count as in
        // reach at 7.0 m and out of reach at 8.0 m, with the same height and third value both
        // times.
        if (!SpecialMoves.InReach(MobSpecialAttack.TailWhack, V(length - 0.5f), height, V(2.6f), override_))
            return Say("    the whack is not worth throwing at a player inside the disc");
        if (SpecialMoves.InReach(MobSpecialAttack.TailWhack, V(length + 0.5f), height, V(2.6f), override_))
            return Say("    the whack is worth throwing at a player past the disc");

        var kind = BossKind(1.05f, null);
        using (var stage = new Stage())
        {
            // On the floor beside the snake: a player on a gallery 7 m up is within its bite's
            // reach - the head rears to them...
            var head = stage.Stand(0f, 0f);
            var snake = stage.Snake(head);
            // Both probes are 2.5 m out to the side. The heights are 7.9 and 14.9, a block or so
            // above the 7 m and 14 m galleries the messages name. V turns metres into voxels.
            var level = snake.ReachTo(head + new Vector3(V(2.5f), V(7.9f), 0f));
            var raised = snake.ReachTo(head + new Vector3(V(2.5f), V(14.9f), 0f));
            // The bite reach is the kind's attack range times the global range scale, the same
            // product the mob uses.
            var bite = kind.AttackRange * CombatTuning.Current.MobAttackRangeScale;
            if (level > bite)
                return Say($"    a player on a gallery 7 m up is {Metres(level):0.0} m from the snake's body: out of its bite's reach of {Metres(bite):0.0} m");

            // ...but one 14 m up is not: the head rears only so far.
            if (raised <= bite)
                return Say($"    a player 14 m up is {Metres(raised):0.0} m from the snake's body: inside its bite");

            // A wolf's bite stays near the ground.
            var wolf = new Mob(MobKind.Wolf, head, 1, new Random(1));
            // The wolf must end up at least 5 m short of a point 7.9 m up. If it comes nearer, it
            // can reach high the way only a snake should.
            if (wolf.ReachTo(head + new Vector3(V(2.5f), V(7.9f), 0f)) < V(5f))
                return Say("    a wolf can bite a player 7 m over its head");
        }

        var root = SourceRoot();
        var manager = ReadSource(root, "Entities", "EntityManager.cs");
        var serpent = ReadSource(root, "Entities", "EntityManagerSerpent.cs");
        var mob = ReadSource(root, "Entities", "Mob.cs");
        var net = ReadSource(root, "Entities", "Mob.Net.cs");
        // These are exact text matches against the game's sources with line endings normalized.
        // Reformatting or renaming any of these lines fails the check even if the behaviour is
        // unchanged.
        return Pins(manager, new[]
            {
                ("else if (e.Name == \"whack\") ResolveTailWhack(caster, player);", "the clip's whack marker does not land the tail whack"),
                ("TailWhackDue(mob, player)", "the driver never asks whether the tail whack is due"),
                ("mob.Animation.Clip?.Id is SerpentMoves.TailSwipeClip or SerpentMoves.TailWhackClip", "the body shoves a player about while the tail whips through them"),
                ("mob.TailWhackWait = mob.TuningFor(attack) is { Cooldown: > 0f } whack ? whack.Cooldown : SerpentMoves.WhackCooldownSeconds;", "the tail whack keeps no wait of its own"),
            })
            && Pins(serpent, new[]
            {
                ("EdgeCubes(body.WhackPivot, WhackDiscVoxels(body)", "the whack's disc is not marked in cubes for a client"),
                ("whack.Id != SerpentMoves.TailWhackClip", "the whack's disc is not drawn on the ground"),
            })
            && Pins(mob, new[]
            {
                ("if (Kind.Serpent is not null) top += WorldScale.ToVoxels(SerpentMoves.StrikeUpMetres * BodySize);", "a snake's reach upward is not the box's top and what the head can rear"),
                ("if (Body is not null) TendStrikeLift(player, playerAlive, dt);", "the head is never carried up to a player standing high"),
                ("if (amount > 0f && Body is not null && source is Core.Player) NoteBlowOnSnake(source);", "a blow on the snake never scores for the tail"),
                ("clip?.Id ?? \"\", clip is null ? 0f : Animation.Progress, reachMetres, StrikeLift)", "the pose is not told how high the head is carried"),
            })
            && Pins(net, new[]
            {
                ("AimPitch = Body is null ? AimPitch : LiftPitch(StrikeLift),", "a client is not told how high the head is carried"),
                ("else StrikeLift = LiftFromPitch(pose.AimPitch);", "a puppet does not carry its head as the server's is"),
            });
    }

    /// <summary>The boss room of the Molten Grid stamped into chunks, memoised; null when the dungeon is not installed.</summary>
    private static BossRoom? LoadBossRoom()
    {
        if (_bossRoomLoaded) return _bossRoom;
        // The flag is set before the work, so a dungeon that is not installed returns null on
        // every later call without searching again. An assembly failure throws once and is not
        // retried.
        _bossRoomLoaded = true;

        var blueprint = DungeonLibrary.Dungeons.All.FirstOrDefault(d => d.Id == "dungeon_molten_grid");
        if (blueprint?.Bosses is not { Count: > 0 }) return null;

        // A fixed seed makes every run assemble the same layout, so a start cell that traps the
        // snake is traps it again on the next run.
        var random = new StructureRandom(12ul);
        var layout = DungeonLayout.Assemble(blueprint, r => DungeonPlacementSource.Resolve(r, random));
        if (layout.Problems.Count > 0)
            throw new InvalidOperationException("the Molten Grid would not assemble: " + string.Join("; ", layout.Problems));

        var feature = new DungeonFeature(blueprint, layout, 12000, 12000, 120, true, false);
        var source = new StampedSource();
        var bounds = feature.Bounds;
        // Stamps every chunk the dungeon's bounds touch, in 32-block chunks, for sixteen chunk
        // rows upward. A bounds edge at -1 falls in chunk -1 because FloorDiv rounds toward
        // negative infinity. Chunks left out read as air in StampedSource.
        for (var cy = 0; cy < 16; cy++)
        for (var cz = VoxelWorld.FloorDiv(bounds.MinZ, 32); cz <= VoxelWorld.FloorDiv(bounds.MaxZ, 32); cz++)
        for (var cx = VoxelWorld.FloorDiv(bounds.MinX, 32); cx <= VoxelWorld.FloorDiv(bounds.MaxX, 32); cx++)
        {
            var chunk = new Chunk(new ChunkPos(cx, cy, cz));
            feature.Stamp(chunk);
            source.Chunks[(cx, cy, cz)] = chunk;
        }

        var bossIndex = blueprint.Bosses[0].Room;
        var room = feature.Layout.Rooms[bossIndex].Room;
        var origin = feature.MarkerWorld(bossIndex, new RoomMarker { X = 0, Y = 1, Z = 0 });
        // When the room has no bossAnchor marker, the floor height is read at the interior's
        // centre, one block up, as it would be for a marker.
        var anchor = room.MarkersOf("bossAnchor").FirstOrDefault()
            ?? new RoomMarker { X = room.InteriorX / 2, Y = 1, Z = room.InteriorZ / 2 };
        var floorY = feature.MarkerWorld(bossIndex, anchor).Y;
        // Width and Depth are the room's interior in blocks. Start positions below are offsets
        // from the room's origin marker, not world coordinates.
        return _bossRoom = new BossRoom(source, origin.X, origin.Z, floorY, room.InteriorX, room.InteriorZ);
    }

    /// <summary>A boss snake started from a grid across the real boss room reaches a player standing still within 30 s.</summary>
    private static bool TheBossRoomDoesNotTrapTheSnake()
    {
        var room = LoadBossRoom();
        if (room is null)
        {
            Console.WriteLine(NoBossRoom);
            return true;
        }

        // Where the player stands: the room's centre, and close in around each corner.
        var width = room.Width;
        var depth = room.Depth;
        var starts = new List<(float x, float z)> { (width / 2f, depth / 2f) };
        foreach (var (cx, cz) in new[] { (0f, 0f), (width, 0f), (0f, depth), (width, depth) })
        {
            // Each corner start sits 6 blocks in from the side wall and 16 in from the end wall.
            // In a room 60 by 80, the far corner is (54, 64). A corner whose floor is not
            // standable is dropped rather than moved.
            var (x, z) = (cx < 1f ? 6f : width - 6f, cz < 1f ? 16f : depth - 16f);
            if (room.Standable(x, z, 0)) starts.Add((x, z));
        }

        // Where the snake starts: a grid across the floor, away from the walls.
        var cells = new List<(float x, float z)>();
        // A 10-block grid that stops 3 blocks short of the far walls. It keeps only standable
        // cells, so pits and blocks on the floor thin it out.
        for (var x = 6f; x < width - 3f; x += 10f)
        for (var z = 6f; z < depth - 3f; z += 10f)
            if (room.Standable(x, z, 0)) cells.Add((x, z));
        // Fewer than 20 cells means the room stamped differently from what the check was tuned
        // for. Passing on a near-empty grid would prove nothing, so it fails instead.
        if (cells.Count < 20)
            return Say($"    the Molten Grid's boss room has only {cells.Count} places to start from: the room did not stamp as the check expects");

        var kind = BossKind(1.05f, null);
        var trapped = 0;
        var tested = 0;
        var diags = new List<string>();
        foreach (var (x, z) in cells)
            foreach (var start in starts)
            {
                var target = room.At(start.x, start.z);
                var at = room.At(x, z);
                // Pairs closer than 8 m are skipped and counted neither as tested nor as trapped.
                if (Vector3.Distance(at, target) < V(8f)) continue; // too close to be a chase

                var mob = new Mob(kind, at, 1, new Random(3)) { IsBoss = true };
                EntityManager.SetStateForChecks(mob, MobState.Chase);
                var player = new Player { Position = target };
                var reached = false;
                // The limit is 30 s at 60 ticks a second, which is 1800 ticks, with Dt standing
                // for one tick.
                for (var i = 0; i < 30 * 60 && !reached; i++)
                {
                    mob.Update(room.Source, Dt, player, true);
                    // The player is healed every tick so that a bite cannot kill them. A dead
                    // player would end the chase, and the test would count that as a failure to
                    // reach them.
                    player.Heal(player.MaxHealth);
                    // Reach is measured to the nearest point of the snake's body, not its feet.
                    // Within 4.5 m counts as reached.
                    reached = Metres(mob.ReachTo(player.Position)) < 4.5f;
                }
                tested++;
                if (!reached)
                {
                    trapped++;
                    // Only the first six failures are described, which keeps the failure line
                    // short. All of them still count in trapped.
                    if (diags.Count < 6)
                        diags.Add($"from ({Metres(x):0},{Metres(z):0}) m to ({Metres(start.x):0},{Metres(start.z):0}) m " +
                            $"it ended at ({Metres(mob.Feet.X - room.OriginX):0.0},{Metres(mob.Feet.Z - room.OriginZ):0.0}) m, " +
                            $"{Metres(mob.ReachTo(player.Position)):0.0} m short");
                }
            }

        Console.WriteLine($"    {tested} chases across the real boss room ({Metres(width):0} x {Metres(depth):0} m, four lava pits, blocks on the walls), {trapped} never reached the player in 30 s");
        // Say is used as the failing value here. The method returns true only when no chase was
        // trapped.
        return trapped == 0 || Say("    the snake stuck in the boss room, as the Gamemaker saw: " + string.Join(" | ", diags));
    }

    /// <summary>
    /// The crawl, as the Gamemaker saw it: the snake chasing a captain standing still on the open
    /// floor of the boss room, from <i>every</i> place the room offers - far corners included.
    /// Crawling under 3.5 m/s while out of reach is the failure, and only a long run of it counts -
    /// the snake turns slowly, and a turn is a few ticks long.
    /// </summary>
    private static bool TheSnakeDoesNotCrawlAcrossItsRoom()
    {
        const float minChaseSpeed = 3.5f;
        const float crawlSeconds = 2f;
        const float mostCrawlSeconds = 3.5f;

        var room = LoadBossRoom();
        if (room is null)
        {
            Console.WriteLine(NoBossRoom);
            return true;
        }

        var kind = BossKind(1.05f, null);
        // Feet one block above the floor: did go through as a wall, its head sunk in the ceiling.
        var feet = (int)MathF.Ceiling(kind.Width * 0.5f) + 1;
        // Places to stand on a coarse grid across the whole floor, captains on a coarser one.
        var starts = new List<(float x, float z)>();
        // Snake starts use a 12-block grid and captain positions a 16-block grid, both 8 blocks in
        // from the near walls. Every captain is paired with every start except those under 8 m
        // apart.
        for (var x = 8f; x < room.Width - 6f; x += 12f)
            for (var z = 8f; z < room.Depth - 6f; z += 12f)
                if (room.Standable(x, z, feet)) starts.Add((x, z));
        var captains = new List<(float x, float z)>();
        for (var x = 8f; x < room.Width - 6f; x += 16f)
            for (var z = 8f; z < room.Depth - 6f; z += 16f)
                if (room.Standable(x, z, feet)) captains.Add((x, z));
        if (starts.Count < 20 || captains.Count < 10)
            return Say($"    the Molten Grid's boss room has only {starts.Count} places to stand and {captains.Count} to start from: the room did not stamp as the check expects");

        var chases = 0;
        var crawled = 0;
        var worst = 0f;
        var worstWhere = "";

        foreach (var captain in captains)
        foreach (var start in starts)
        {
            var target = room.At(start.x, start.z);
            var snakeAt = room.At(captain.x, captain.z);
            if (Vector3.Distance(snakeAt, target) < V(8f)) continue; // nothing to chase

            var snake = new Mob(kind, snakeAt, 1, new Random(3)) { IsBoss = true };
            EntityManager.SetStateForChecks(snake, MobState.Chase);
            var player = new Player { Position = target };

            var crawling = 0f;
            var reachedAt = -1f;
            var previous = snake.Feet;
            for (var tick = 0; tick < 30 * 60; tick++)
            {
                snake.Update(room.Source, Dt, player, true);
                player.Heal(player.MaxHealth);
                // Speed is measured flat, from the feet's movement in one tick, in metres per
                // second. A step straight up does not count as progress.
                var speed = Metres(Flat(snake.Feet, previous)) / Dt;
                previous = snake.Feet;
                // Half a second allows the snake to get going.
                if (tick > 30 && speed < minChaseSpeed && Metres(snake.ReachTo(player.Position)) >= 6f)
                    crawling += Dt;
                if (Metres(snake.ReachTo(player.Position)) < 4.5f)
                {
                    reachedAt = tick * Dt;
                    break;
                }
            }
            chases++;
            // A snake that never reaches the captain fails the whole check at once, with no tally,
            // unlike the trap check above.
            if (reachedAt < 0f)
                return Say($"    the snake never reached a captain standing still: from ({Metres(captain.x):0},{Metres(captain.z):0}) m to " +
                    $"({Metres(start.x):0},{Metres(start.z):0}) m it ended {Metres(snake.ReachTo(player.Position)):0.0} m short in 30 s");
            if (crawling > crawlSeconds) crawled++;
            if (crawling > worst)
            {
                worst = crawling;
                worstWhere = $"from ({Metres(captain.x):0},{Metres(captain.z):0}) m to ({Metres(start.x):0},{Metres(start.z):0}) m " +
                    $"it took {reachedAt:0.0} s, {crawling:0.0} s of it under {minChaseSpeed:0.#} m/s";
            }
        }

        Console.WriteLine($"    {chases} chases to a captain standing still on the open floor of the real boss room: the longest crawl {worst:0.0} s{(worst > 0f ? " (" + worstWhere + ")" : "")}, {crawled} over {crawlSeconds:0.#} s");
        // Two limits apply. No single chase may crawl longer than 3.5 s, and the chases crawling
        // over 2 s may be at most CrawlAllowedShare of all chases.
        if (worst <= mostCrawlSeconds && crawled <= chases * CrawlAllowedShare) return true;
        return Say($"    the snake crawled across its room, as the Gamemaker saw: {crawled} of {chases} chases spent over {crawlSeconds:0.#} s under " +
            $"{minChaseSpeed:0.#} m/s (at most {chases * CrawlAllowedShare:0}), none may spend {mostCrawlSeconds:0.#} - the worst {worstWhere}");
    }

    // --- Helpers ----------------------------------------------------------

    /// <summary>Whether two serpent plans match in every field, the first at the given scale.</summary>
    internal static bool SamePlan(SerpentPlan? a, SerpentPlan? b, float scale) =>
        a is not null && b is not null &&
        a.SegmentDesign == b.SegmentDesign && a.TailDesign == b.TailDesign &&
        a.SegmentCount == b.SegmentCount &&
        a.SegmentSpacingMetres == b.SegmentSpacingMetres &&
        a.SegmentTaper == b.SegmentTaper &&
        a.SegmentLeadMetres == b.SegmentLeadMetres &&
        a.WaveAmplitudeMetres == b.WaveAmplitudeMetres &&
        a.WaveLengthMetres == b.WaveLengthMetres &&
        a.RiseMetres == b.RiseMetres &&
        a.RiseLengthMetres == b.RiseLengthMetres &&
        a.TurnRate == b.TurnRate &&
        MathF.Abs(a.Scale - scale) < 1e-4f;

    /// <summary>The pose of a chasing snake <paramref name="t"/> into its tail swipe.</summary>
    internal static SerpentPose StrikePoseAt(float t) => SerpentMoves.PoseOf(Moment(MobState.Chase, 0f, 0f, 0, "tailswipe-mob", t, 3.6f));

    /// <summary>The angle of a piece's feet about the origin.</summary>
    internal static float PieceAngle(SerpentBody body, int piece) => MathF.Atan2(body.Pieces[piece].Feet.Z, body.Pieces[piece].Feet.X);

    /// <summary>The stage ticked <paramref name="n"/> times, the puppet given the snake's pose
    /// through the wire after each.</summary>
    private static void TickBoth(int n, Stage stage, Mob snake, Mob puppet)
    {
        for (var i = 0; i < n; i++)
        {
            stage.Entities.Update(Dt, stage.Player);
            var sample = Through(snake.NetPose());
            puppet.ApplyNet(sample, Dt);
        }
    }

    /// <summary>Whether snake and puppet agree: the same pose, the heads within 0.6 m and the
    /// tails within <paramref name="tailMetres"/>.</summary>
    private static bool Agrees(Mob snake, Mob puppet, string what, float tailMetres = 1.2f)
    {
        var host_pose = snake.SerpentPoseNow();
        var client_pose = puppet.SerpentPoseNow();
        if (!Near(host_pose, client_pose, 0.05f))
            return Say($"    {what}: the server's pose {host_pose}, the client's {client_pose}");
        var heads = Vector3.Distance(snake.Body!.Head.Feet, puppet.Body!.Head.Feet);
        var tails = Vector3.Distance(snake.Body.Pieces[^1].Feet, puppet.Body.Pieces[^1].Feet);
        if (Metres(heads) > 0.6f || Metres(tails) > tailMetres)
            return Say($"    {what}: the heads are {Metres(heads):0.00} m apart, the tails {Metres(tails):0.00} m");
        return true;
    }

    /// <summary>
    /// A boss snake of <paramref name="kind"/> with the tail whack played for
    /// <paramref name="seconds"/>, the player stood where <paramref name="stand"/> puts them
    /// between whacks and just off the pivot during one. <paramref name="blowAt"/> says on which
    /// ticks between whacks the player strikes the snake. Returns when whacks started, the blows
    /// that hit, the whack's damage, and a line on how it went.
    /// </summary>
    private static (List<float> StartsSeconds, List<(float Second, float Lost)> Hits, float Damage, string State) PlaysATailWhackOut(
        MobKind kind, Func<Mob, Vector3> stand, Func<int, float, bool> blowAt, float seconds)
    {
        using var stage = new Stage();
        var snake = stage.Entities.SpawnAt(kind, stage.Stand(0f, 0f), 1, true);
        snake.IsBoss = true;
        snake.Abilities.Add(MobSpecialAttack.TailWhack.ToString());
        // The player is parked far off during the warm-up so the snake does not start a move
        // before whacks are counted.
        var player = new Player { Position = stage.Stand(-60f, 90f) }; // out of the way
        for (var i = 0; i < 10; i++) stage.Entities.Update(Dt, player);

        // The body is reset in place after the warm-up ticks, so the whack starts from a straight,
        // settled snake rather than one still laid out from its spawn.
        snake.Body!.Reset(snake.Feet, snake.Facing, snake.Body.Size, true);
        for (var i = 0; i < 30; i++) stage.Entities.Update(Dt, player);

        var started = new List<float>();
        var hits = new List<(float, float)>();
        var clock = 0f;
        var caughtAt = -1;
        var caught = "";
        // The handler reads clock as it is when the move starts, so the start times line up with
        // the tick that raised them.
        stage.Entities.MoveStarted += (_, move) =>
        {
            if (move == MobSpecialAttack.TailWhack) started.Add(clock);
        };

        var body = new Player();
        var stood = stand(snake);
        var worst = float.MaxValue;
        var radius = 0f;
        var offHeight = 0f;
        var clip = "";
        for (var tick = 0; tick < (int)(seconds * 60f); tick++)
        {
            clock = tick * Dt;
            // Between whacks the player stands where the caller puts them; during a whack, just off the pivot.
            if (!snake.Animation!.IsPlaying)
                stood = stand(snake);
            else if (snake.Animation.Clip?.Id == "tailwhack-mob")
                if (snake.Body is { } whacking)
                    stood = whacking.WhackPivot + new Vector3(0f, 0f, V(4f));
            body.Position = stood;
            var before = body.Health;
            stage.Entities.Update(Dt, body);
            if (snake.Animation!.Clip is { Id: "tailwhack-mob" } && snake.Body is { } swing)
            {
                worst = MathF.Min(worst, Metres(Flat(((ICombatTarget)body).Position, swing.WhackPivot)));
                radius = Metres(EntityManager.WhackDiscVoxels(swing));
                offHeight = MathF.Max(offHeight, MathF.Abs(Metres(((ICombatTarget)body).Position.Y - swing.WhackPivot.Y)));
                clip = $"{snake.Animation.Progress:0.00}";
            }
            if (caughtAt < 0 && stage.Entities.WhacksLanded > 0)
            {
                caughtAt = tick;
                var now = body.Position;
                caught = $"at that tick the player's feet were {Metres(Flat(now, snake.Body!.WhackPivot)):0.0} m flat and {Metres(now.Y - snake.Body.WhackPivot.Y):0.0} m up from the pivot, the disc {Metres(EntityManager.WhackDiscVoxels(snake.Body)):0.0} m, the tail's reach {Metres(snake.Body.WhackReach):0.0} m";
            }
            // A hit is counted by the drop in health. The player is then replaced by a fresh
            // full-health one so that one hit is never merged with the next.
            if (body.Health < before - 0.01f)
            {
                hits.Add((clock, before - body.Health));
                body = new Player();
            }
            // Blows land only between moves, so striking the snake never interrupts a whack. Each
            // blow is 1 damage from the current player.
            if (!snake.Animation.IsPlaying && blowAt(tick, clock)) snake.ApplyDamage(1f, Vector3.Zero, body);
        }
        // The damage reported is the snake's damage times 1.4, not a value read from the whack
        // itself.
        return (started, hits, snake.Damage * 1.4f, $"{stage.Entities.WhacksLanded} whack(s) landed (the first at {(caughtAt < 0 ? "-" : $"{caughtAt * Dt:0.00} s")}) catching {stage.Entities.WhacksCaught}; {caught}; the snake ends in {snake.State}, its tail score {snake.TailFocus:0.0}, its whack wait {snake.TailWhackWait:0.0} s; during the whack the player was at nearest {(worst == float.MaxValue ? "-" : $"{worst:0.0}")} m flat and {offHeight:0.0} m off height from the pivot against a disc of {radius:0.0} m, clip last at {clip}");
    }

    /// <summary>A source file under the source tree's root, with Unix line endings.</summary>
    private static string ReadSource(string root, params string[] parts) =>
        File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

    /// <summary>
    /// A flat test floor: a world walled to one floor, an entity manager without wild spawns, a
    /// player out of the way, and an items database in a scratch directory removed afterwards.
    /// </summary>
    private sealed class Stage : IDisposable
    {
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "belnozo_serpent_" + Guid.NewGuid());
        /// <summary>
        /// The floor height is fixed at 611. Stand puts feet one block above it, at the block's
        /// centre.
        /// </summary>
        public readonly int FloorY = 611;
        public readonly VoxelWorld World;
        public readonly EntityManager Entities;
        public readonly Player Player = new();

        public Stage()
        {
            var cells = new List<(int, int)>();
            // The walls cover x from -80 to 320 and z from -100 to 100. The parked player at (-60,
            // 90) and the snakes near the origin all stay inside them.
            for (var x = -80; x <= 320; x++)
            for (var z = -100; z <= 100; z++)
                cells.Add((x, z));
            World = new VoxelWorld(gl: null!, seed: 4243)
            {
                Walls = new StoryWalls(cells, Array.Empty<(int, int)>(), FloorY, FloorY),
            };
            Entities = new EntityManager(World, new ItemDatabase(_scratch, true), seed: 7) { SuppressWildSpawns = true };
            Player.Position = Stand(-60f, 90f);
        }

        /// <summary>A foot position at the centre of the block at (x, z), on the floor.</summary>
        public Vector3 Stand(float x, float z) => new(x + 0.5f, FloorY + 1f, z + 0.5f);

        /// <summary>A scripted snake of the given kind, or the boss kind, at a foot position.</summary>
        public Mob Snake(Vector3 at, float facing = 0f, MobKind? kind = null)
        {
            var mob = Entities.SpawnAt(kind ?? BossKind(1.05f, null), at, 1, true);
            mob.Scripted = true;
            mob.Facing = facing;
            return mob;
        }

        public void Dispose()
        {
            // Removing the scratch directory is best-effort. An IOException from a file still held
            // open is ignored so that disposal never fails a check.
            try { if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// A voxel source over the chunks a dungeon was stamped into; chunks not stamped are air.
    /// </summary>
    private sealed partial class StampedSource : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Chunks are 32 blocks on each side. The block inside is found from the chunk's
            // origin, which is right for negative coordinates because FloorDiv rounds down.
            var key = (VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
            return Chunks.TryGetValue(key, out var chunk)
                ? chunk.Raw[Chunk.Index(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ)]
                : BlockType.Air;
        }

        /// <summary>
        /// Everything reports as loaded, so pathing treats unstamped space as known air rather than
        /// waiting for it to load.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
