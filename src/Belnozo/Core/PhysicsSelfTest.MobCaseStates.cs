using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    ///     Flat ground with a shelf at y 45 over x 0..12 and a one-block wall at x 6, z 0
    ///     rising from y 46 to 51.
    /// </summary>
    internal static BlockType TestWorld(int x, int y, int z)
    {
        if (y < 0) return BlockType.Air;
        if (y <= GroundY) return BlockType.Stone;
        // The shelf spans x 0 to FlaxBlockSize at every z.
        if (x >= 0 && x <= FlaxBlockSize && y == 45) return BlockType.Stone; // the shelf
        if (x == 6 && z == 0 && y >= 46 && y <= 51) return BlockType.Stone; // the wall
        return BlockType.Air;
    }

    /// <summary>
    ///     Where a route drops two or more blocks in one step, reports the first solid block in
    ///     the column it drops through; null when every drop is clear.
    /// </summary>
    internal static string UnderfootProblem(MobPath.ReadBlock read, Vector3 from, List<Vector3> route)
    {
        var at = from;
        foreach (var p in route)
        {
            // Only drops of two or more blocks are checked; smaller ones count as steps.
            if (at.Y - p.Y >= 2f)
            {
                // Walks the whole column from the landing up to the starting height; any solid
                // block there means the drop went through terrain.
                for (var y = (int)MathF.Floor(p.Y); y <= (int)MathF.Floor(at.Y); y++)
                {
                    if (!Blocks.IsSolid(read((int)MathF.Floor(p.X), y, (int)MathF.Floor(p.Z)))) continue;
                    return $"from {at} to {p}: solid at y={y}";
                }
            }
            at = p;
        }

        return null;
    }

    /// <summary>
    ///     A hollow square wall from 5 to 15 in x and z, standing eight blocks above the ground.
    /// </summary>
    internal static BlockType WallTerrain(int x, int y, int z)
    {
        if (y < 0) return BlockType.Air;
        if (y <= GroundY) return BlockType.Stone;
        if (y > 48) return BlockType.Air;
        // Only cells on the square's edge are wall, so the inside stays hollow.
        var column = x == 5 || x == WallRise || z == 5 || z == WallRise;
        var inside = x >= 5 && x <= WallRise && z >= 5 && z <= WallRise;
        return column && inside ? BlockType.Stone : BlockType.Air;
    }

    /// <summary>
    ///     How high a chasing wolf gets in three seconds, running at a ledge ledgeHeight above
    ///     its feet with its prey up on the ledge.
    /// </summary>
    internal static float FlatReachOf(int ledgeHeight)
    {
        var terrain = new TestTerrain(20, ledgeHeight);

        var mob = new Mob(MobKind.Wolf, new Vector3(14f, GroundY + 1f, 0f), 1, new Random(7));
        var prey = new Dummy { Position = new Vector3(60f, GroundY + 1f + ledgeHeight, 0f) };

        var start = mob.Feet.Y;
        var peak = mob.Feet.Y;
        // Three seconds of 1/60 s ticks, about 180 updates.
        for (var t = 0f; t < 3f; t += 1f / 60f)
        {
            mob.Update(terrain, 1f / 60f, prey, true);
            peak = MathF.Max(peak, mob.Feet.Y);
        }

        return peak - start;
    }

    /// <summary>A point at (x, z) standing on the top of the boss hall.</summary>
    internal static Vector3 ArcStart(float x, float z)
    {
        return new Vector3(x, GroundY + 1f + BossHall.Top((int)MathF.Floor(x), (int)MathF.Floor(z)), z);
    }

    /// <summary>
    ///     Lets a chasing boss close in on a player until it winds up a swing, for at most 45
    ///     seconds, optionally knocking it once. Records how deep its deepest fall was, whether
    ///     it gave up the chase, whether it was held at an edge and how far it got from the player.
    /// </summary>
    private static (bool Swung, bool Held, float Farthest, bool Knocked) BossOverhead(string what, Vector3 from,
        Vector3 player, Func<Mob, Vector3?> knock,
        ref PhysicsSelfTestState.BossState t)
    {
        var mob = new Mob(t.kind, from, 1, new Random(7)) { IsBoss = true };
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        var man = new Dummy { Position = player + new Vector3(0f, 1.8f, 0f) };

        var swingAt = -1f;
        var standDown = 0f;
        var fall = 0f;
        var lastFeetY = mob.Feet.Y;
        var lastPlanY = float.NaN;
        var gaveUp = false;
        var leftAlone = false;
        var wasKnocked = false;
        // Ends at the first windup tick, so swingAt is the time of the first swing, or stays
        // negative if none came within 45 seconds.
        for (var i = 0; i < 45 * 60 && swingAt < 0; i++)
        {
            mob.Update(t.hall, 1f / 60f, man, true);
            // The knock is applied at most once; lastFeetY is reset to the new feet so the
            // placement itself does not read as a fall.
            if (!wasKnocked && knock != null && knock(mob) is { } to)
            {
                mob.PlaceFeet(to);
                wasKnocked = true;
                lastFeetY = to.Y;
                // Cleared so a fall is measured from the kick, not from a drop that was in
                // progress before it.
                lastPlanY = float.NaN; // measured from the kick, not the drop it put him down by
            }

            // Feet drop speed in voxels per second, from the change over one 1/60 s tick; above 16
            // marks the start of a fall.
            var drop = (lastFeetY - mob.Feet.Y) / (1f / 60f);
            // The fall is measured from the height where it began, so a run of falling ticks
            // counts once, from its top.
            if (drop > 16f && float.IsNaN(lastPlanY)) lastPlanY = lastFeetY;
            // Below 1 voxel per second the mob has landed; the fall's depth is taken then and the
            // start cleared for the next fall.
            if (drop < 1f && !float.IsNaN(lastPlanY))
            {
                standDown = MathF.Max(standDown, lastPlanY - mob.Feet.Y);
                lastPlanY = float.NaN;
            }

            lastFeetY = mob.Feet.Y;
            leftAlone |= mob.HeldAtEdge;
            gaveUp |= mob.State is MobState.Idle or MobState.Wander;
            // Despite its name this keeps the greatest distance from the player, which is reported
            // as a share of the mob's aggro range.
            fall = MathF.Max(fall, Vector3.Distance(mob.Position, man.Position));
            if (mob.State == MobState.Windup)
                swingAt = i * (1f / 60f);
        }

        // A pass needs a swing, no fall deeper than the case allows and no drop into idle or
        // wander at any tick.
        var held = swingAt >= 0f && standDown <= t.deepest && !gaveUp;
        t.ok &= held;
        t.lines.Add($"{what}: {(swingAt >= 0f ? $"swung at {swingAt:0.0} s" : $"NEVER SWUNG - left at ({mob.Feet.X:0.0},{mob.Feet.Y - GroundY - 1:0.#},{mob.Feet.Z:0.0})")}, deepest fall {standDown:0.#}{(gaveUp ? ", GAVE UP" : "")}{(leftAlone ? ", held at an edge on the way" : "")}, at most {fall / t.kind.AggroRange:0.00} of its sight away{(held ? "" : " - WRONG")}");
        return (swingAt >= 0f, leftAlone, fall, wasKnocked);
    }

    /// <summary>
    ///     A mob chases prey across a water-filled trench for eight seconds; it either crosses
    ///     unhurt or, where it should not, stays dry and unhurt on the near side.
    /// </summary>
    private static void PondCase(string what, MobKind kind, int width, int depth, BlockType bottom, bool crosses,
        ref PhysicsSelfTestState.PondState t)
    {
        var pond = new Trench(20, width, depth, bottom);
        var mob = new Mob(kind, new Vector3(12f, GroundY + 1, 0.5f), 1, new Random(7));
        var prey = new Dummy { Position = new Vector3(20 + width + 8f, GroundY + 1, 0.5f) };
        EntityManager.SetStateForChecks(mob, MobState.Chase);

        var hurtBefore = mob.Health;
        var low = mob.Feet.Y;
        for (var i = 0f; i < 8f; i += 1f / 60f)
        {
            mob.Update(pond, 1f / 60f, prey, true);
            low = MathF.Min(low, mob.Feet.Y);
        }

        var hurt = hurtBefore - mob.Health;
        var sank = GroundY + 1 - low;
        // Counts as crossed only when the mob's near edge, half its width behind its feet, is past
        // the trench's far side at 20 + width.
        var crossed = mob.Feet.X - kind.Width * 0.5f >= 20 + width;
        // Staying put means no damage, sinking under half a block and still standing at x 17 or
        // beyond, near the trench edge.
        var unchanged = !crossed && hurt == 0f && sank < 0.5f && mob.Feet.X >= 17f;
        // Mobs expected to cross must also arrive unhurt; the others must pass the unchanged test.
        var right = crosses ? crossed && hurt == 0f : unchanged;
        t.ok &= right;
        t.lines.Add($"{what}: {(crossed ? "crossed" : "stood at x " + mob.Feet.X.ToString("0.0"))}, down {sank:0.#}, hurt {hurt:0.#}{(right ? "" : " - WRONG")}");
    }

    /// <summary>Fails the line unless its condition held.</summary>
    private static void Expect(bool right, string line, ref PhysicsSelfTestState.ArcState t)
    {
        t.ok &= right;
        t.lines.Add(line + (right ? "" : " - WRONG"));
    }

    /// <summary>
    ///     A mob chases prey standing on the floor of a trench for six seconds; returns how far it
    ///     went down and how much health it lost.
    /// </summary>
    internal static (float Sank, float Hurt) TrenchDip(MobKind kind, int depth, BlockType bottom)
    {
        var trench = new Trench(20, FlaxBlockSize, depth, bottom);
        var mob = new Mob(kind, new Vector3(12f, GroundY + 1f, 0.5f), 1, new Random(7));
        var prey = new Dummy { Position = new Vector3(26f, GroundY + 1f - depth, 0.5f) };
        EntityManager.SetStateForChecks(mob, MobState.Chase);

        var healthBefore = mob.Health;
        var low = mob.Feet.Y;
        for (var t = 0f; t < 6f; t += 1f / 60f)
        {
            mob.Update(trench, 1f / 60f, prey, true);
            low = MathF.Min(low, mob.Feet.Y);
        }

        return (GroundY + 1f - low, healthBefore - mob.Health);
    }

    /// <summary>
    ///     Whether a chasing mob gets up onto a ledge of the given height within six seconds.
    /// </summary>
    internal static bool ClimbsLedge(MobKind kind, int height)
    {
        var terrain = new TestTerrain(20, height);
        var mob = new Mob(kind, new Vector3(12f, GroundY + 1f, 0.5f), 1, new Random(7));
        var prey = new Dummy { Position = new Vector3(50f, GroundY + 1f + height, 0.5f) };
        EntityManager.SetStateForChecks(mob, MobState.Chase);

        for (var t = 0f; t < 6f; t += 1f / 60f)
            mob.Update(terrain, 1f / 60f, prey, true);

        return mob.Feet.X >= 20f && Near(mob.Feet.Y, GroundY + 1f + height, 1f);
    }

    /// <summary>
    ///     How high a mob ends up after leaping at a point on an eight-block ledge.
    /// </summary>
    internal static float LeapHeight(MobKind kind)
    {
        var terrain = new TestTerrain(20, 8);

        var mob = new Mob(kind, new Vector3(10, GroundY + 1, 0.5f), 1, new Random(7));
        mob.LeapToward(new Vector3(28, GroundY + 9, 0.5f), 0.6f);
        for (var t = 0f; t < 1.6f; t += 1f / 60f) mob.MoveForChecks(terrain, 1f / 60f);
        return mob.Feet.Y - (GroundY + 1);
    }

    /// <summary>A wolf-sized route from the case's start to (30.5, toY, 0.5).</summary>
    private static List<Vector3> RouteTo(MobPath.ReadBlock read, float toY, ref PhysicsSelfTestState.RouteState t)
    {
        return MobPath.Find(read, t.from, new Vector3(30.5f, toY, 0.5f), t.wolf.Height, t.wolf.Width, 1200,
            GroundY);
    }

    /// <summary>
    ///     The first harmful floor block a route stands on, looking down a step's height under
    ///     each point; null when every floor is safe.
    /// </summary>
    internal static string FloorHazard(MobPath.ReadBlock read, List<Vector3> route)
    {
        foreach (var p in route)
        {
            var x = (int)MathF.Floor(p.X);
            var z = (int)MathF.Floor(p.Z);
            // Looks from the block below the point down through StepHeight more blocks, the
            // deepest floor a step can rest on.
            for (var y = (int)MathF.Round(p.Y) - 1; y >= (int)MathF.Round(p.Y) - 1 - (int)Mob.StepHeight; y--)
            {
                var block = read(x, y, z);
                if (!Blocks.IsSolid(block)) continue;
                // The first solid block is the floor; if it does no harm the search stops there
                // rather than looking at blocks beneath it.
                if (!(Mob.FloorBite(block) > 0f)) break;
                return $"{block} under ({p.X:0.#}, {p.Y - GroundY:0.#}, {p.Z:0.#})";
            }
        }

        return null;
    }

    /// <summary>Expects a safe route where one should exist, and none where it should not.</summary>
    private static void RouteCase(string what, MobPath.ReadBlock read, bool routes, float toY,
        ref PhysicsSelfTestState.RouteState t)
    {
        var route = RouteTo(read, toY, ref t);
        var hazard = route == null ? null : FloorHazard(read, route);
        var right = routes ? route != null && route.Count > 0 && hazard == null : route == null;
        t.ok &= right;
        t.lines.Add($"{what}: {(route == null ? "no route" : $"{route.Count} points")}{(hazard == null ? "" : ", " + hazard)}{(right ? "" : " - WRONG")}");
    }

    /// <summary>
    ///     Solid ground with a pit at x 20..25 (broken by a stone bridge at z 4..7) whose floor
    ///     is a layer of lava at y 37.
    /// </summary>
    internal static BlockType LavaPit(int x, int y, int z)
    {
        if (y < 0 || y > GroundY) return BlockType.Air;
        // The pit spans x 20 to 25; stone everywhere else and on the bridge rows z 4 to 7.
        if (x < 20 || x >= 26 || z >= 4 && z <= 7) return BlockType.Stone;
        if (y == OuterHandX) return BlockType.Lava;
        // Below the lava layer the pit is stone, above it air.
        return y >= OuterHandX ? BlockType.Air : BlockType.Stone;
    }

    /// <summary>
    ///     Ground, then a two-wide trench at x 20..21 floored with the given block at y 36, then
    ///     ground one lower from x 22 on.
    /// </summary>
    internal static MobPath.ReadBlock StepTrench(BlockType bottom)
    {
        return (x, y, z) =>
        {
            if (y < 0) return BlockType.Air;
            if (x < 20) return y <= GroundY ? BlockType.Stone : BlockType.Air;
            // Inside the trench at x 20 and 21 the given bottom block sits at y 36 over stone,
            // with air above.
            if (x < 22) return y == 36 ? bottom : y < 36 ? BlockType.Stone : BlockType.Air;
            return y <= 39 ? BlockType.Stone : BlockType.Air;
        };
    }

    /// <summary>
    ///     A wolf driven at three times its chase speed toward a trench, stepped at dt: either it
    ///     pulls up dry before the edge or it runs on past the far side.
    /// </summary>
    private static void EdgeCase(string what, BlockType bottom, float dt, bool stops,
        ref PhysicsSelfTestState.EdgeState t)
    {
        var trench = new Trench(20, 6, 3, bottom);
        var mob = new Mob(MobKind.Wolf, new Vector3(14f, GroundY + 1f, 0.5f), 1, new Random(7));
        var low = mob.Feet.Y;
        var farthest = mob.Feet.X;
        // Time runs in steps of dt, so a larger dt gives fewer but longer moves over the same 0.9
        // seconds.
        for (var s = 0f; s < 0.9f; s += dt)
        {
            // Driving at three times chase speed pushes the edge stop hard; the check is that it
            // still holds, or that it jumps clean past x 26.
            mob.Drive(trench, Vector3.UnitX, mob.Kind.ChaseSpeed * 3f);
            mob.MoveForChecks(trench, dt);
            low = MathF.Min(low, mob.Feet.Y);
            farthest = MathF.Max(farthest, mob.Feet.X);
        }

        var sank = GroundY + 1f - low;
        // Pulling up means staying within half a block of ground level and halting between x 17
        // and the trench edge at 20.
        var pulledUp = sank < 0.5f && farthest < 20f && farthest > 17f;
        var right = stops ? pulledUp : farthest > 26f;
        t.ok &= right;
        t.lines.Add(what + ": " + (pulledUp ? $"pulled up at x {farthest:0.0}" : $"ran on to x {farthest:0.0}, down {sank:0.#}") + (right ? "" : " - WRONG"));
    }

    /// <summary>
    ///     The state a mob reaches within three seconds with a player beyond a wall of the given
    ///     block; stops as soon as it chases or flees.
    /// </summary>
    internal static MobState WallReaction(MobKind kind, BlockType wall, bool hunts = false)
    {
        var ground = new WallGround(wall);
        // The prey's height is 0.9 in world units turned into voxels, so the mob sees it over the
        // wall at the same scale the game uses.
        var prey = new Dummy { Position = new Vector3(16f, 64f + WorldScale.ToVoxels(0.9f), 0f) };
        var mob = new Mob(kind, new Vector3(24f, 64f, 0f), 1, new Random(5)) { Hunts = hunts };
        for (var t = 0f; t < 3f; t += 1f / 60f)
        {
            mob.Update(ground, 1f / 60f, prey, true);
            // Stops at the first chase or flee so the state returned is the reaction, not what the
            // mob did afterwards.
            if (mob.State is MobState.Chase or MobState.Flee) break;
        }

        return mob.State;
    }

    /// <summary>Fails the check when the mob's calm does not match what was expected.</summary>
    private static void CalmCase(string what, MobState got, bool calm, ref PhysicsSelfTestState.CalmState t)
    {
        // Calm means it ended idle or wandering; anything else counts as a reaction.
        var stayedCalm = got is MobState.Idle or MobState.Wander;
        if (stayedCalm == calm) return;
        Console.WriteLine($"    {what}: ended {got}");
        t.ok = false;
    }

    /// <summary>
    ///     The sounds cued while a chasing mob plays its shriek special move next to a player,
    ///     joined with commas.
    /// </summary>
    internal static string ShriekSounds(MobKind kind)
    {
        var world = new VoxelWorld((GL)null, 4242);
        // Each run gets a fresh temporary item store under a new GUID, so runs do not share or
        // overwrite item files.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_monkeyshriek_" + Guid.NewGuid()),
            true);
        var entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
        var at = new Vector3(200f, 612f, 200f);
        var mob = new Mob(kind, at, 2, new Random(5));
        mob.Abilities.Add("Shriek");
        // A large cooldown stops other abilities firing in this window, so only the shriek clip's
        // sounds are cued.
        mob.AbilityCooldown = 1000f;
        entities.AddMobForChecks(mob);
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        var player = new Player { Position = at + new Vector3(WorldScale.ToVoxels(3f), 0f, 0f) };
        var sounds = new List<string>();
        entities.Cued += (cue, _, _) =>
        {
            if (cue.Kind == CueKind.Sound) sounds.Add(cue.Name);
        };
        mob.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Shriek, false), player);
        for (var t = 0f; t < 2.4f; t += 1f / 60f)
        {
            // The player is kept at the mob's feet height so the two stay level for the whole
            // shriek.
            player.Position = new Vector3(player.Position.X, mob.Feet.Y, player.Position.Z);
            entities.Update(1f / 60f, player);
            // Set again every tick because the update may have used up or reset the cooldown.
            mob.AbilityCooldown = 1000f;
        }

        return string.Join(",", sounds);
    }

    /// <summary>
    ///     How far a player walking (or sprinting) at the given wish covers in one second on flat
    ///     ground, measured after two seconds to get up to speed.
    /// </summary>
    internal static float SprintImpact(Vector3 wish, bool sprint)
    {
        var steady = new TestTerrain(int.MaxValue, 0);
        var player = new Player { Position = new Vector3(0.5f, GroundY + 1, 0.5f) };
        // Two seconds at 60 ticks so the player is at full speed before the one second that is
        // measured.
        for (var i = 0; i < 120; i++)
            player.Update(steady, 1f / 60f, wish, false, sprint, false, 0f);
        var from = player.Position;
        for (var i = 0; i < 60; i++)
            player.Update(steady, 1f / 60f, wish, false, sprint, false, 0f);
        var through = player.Position - from;
        // Only horizontal distance counts; a change in height does not add to the speed.
        return new Vector2(through.X, through.Z).Length();
    }

    /// <summary>
    ///     Checks a step-up's frames: the drawn body never above the feet, never more than a step
    ///     below them, never dropping back while climbing, rising smoothly, and catching the feet
    ///     within a quarter-second of the last step.
    /// </summary>
    private static void WalkSeamFrames(string who, List<(float Feet, float Drawn)> frames,
        ref PhysicsSelfTestState.CoverState t)
    {
        var lastStep = -1;
        var biggest = 0f;
        var kick = 0f;
        var lastRise = 0f;
        for (var i = 1; i < frames.Count; i++)
        {
            var (feet, drawn) = frames[i];
            var rise = drawn - frames[i - 1].Drawn;
            // Records the last frame on which the feet rose, the step the drawn body must catch up
            // to.
            if (feet > frames[i - 1].Feet + 0.0001f) lastStep = i;
            if (drawn > feet + 0.0001f)
            {
                t.lines.Add($"{who}: drawn {drawn - feet:0.000} ABOVE its feet at frame {i}");
                return;
            }

            if (feet - drawn > Player.StepHeight + 0.001f)
            {
                t.lines.Add($"{who}: drawn {feet - drawn:0.00} below its feet at frame {i} - more than a step");
                return;
            }

            // While the feet hold level or rise, the drawn body must not fall back.
            if (feet >= frames[i - 1].Feet && rise < -0.0001f)
            {
                t.lines.Add($"{who}: the drawing dropped back {-rise:0.000} at frame {i}, climbing");
                return;
            }

            biggest = MathF.Max(biggest, rise);
            // The change in rise between frames; a large jump means the climb sped up all at once
            // rather than smoothly.
            kick = MathF.Max(kick, rise - lastRise);
            lastRise = rise;
        }

        if (lastStep < 0)
        {
            t.lines.Add(who + ": never stepped up");
            return;
        }

        var caught = -1;
        for (var i = lastStep; i < frames.Count && caught < 0; i++)
            if (frames[i].Drawn == frames[i].Feet)
                caught = i;

        if (biggest > 0.5f)
            t.lines.Add($"{who}: the drawing jumped {biggest:0.00} voxels in one frame");
        if (kick > 0.25f)
            t.lines.Add($"{who}: the climb's speed kicked up {kick:0.00} voxels a frame in one frame");
        // The limit is WallRise frames after the last step, the quarter-second in the message.
        if (caught < 0 || caught - lastStep > WallRise)
            t.lines.Add(who + ": the drawing had not caught the feet a quarter-second after the last step");
        Console.WriteLine($"    {who}: at most {biggest:0.00} voxels a frame, kick {kick:0.00}, " +
                          $"caught up {(caught < 0 ? "never" : $"{caught - lastStep} frames")} after the last step");
    }

    /// <summary>
    ///     Walks a player from start for the given ticks, recording its feet and drawn feet, and
    ///     checks that the camera and the drawn avatar stay with the drawn feet throughout.
    /// </summary>
    private static void StepUpCase(string who, IVoxelSource world, Vector3 start, Vector3 wish, float yaw,
        bool sprint, int ticks, ref PhysicsSelfTestState.CoverState t)
    {
        var player = new Player();
        player.TeleportTo(start);
        var frames = new List<(float Feet, float Drawn)>
            { ((float Feet, float Drawn))(player.Position.Y, player.VisualFeet.Y) };
        for (var i = 0; i < ticks; i++)
        {
            player.Update(world, 1f / 60f, wish, false, sprint, false, yaw);
            frames.Add(((float Feet, float Drawn))(player.Position.Y, player.VisualFeet.Y));
            // The camera sits EyeLag below the true feet; it must match the drawn feet exactly on
            // every tick.
            if (player.Position.Y - player.EyeLag != player.VisualFeet.Y)
            {
                t.lines.Add($"{who}: the camera's eye and the drawn body parted at tick {i}");
                return;
            }

            if (CharacterState.Of(player).Position != player.VisualFeet)
            {
                t.lines.Add(who + ": the avatar is not drawn at its drawn feet");
                return;
            }
        }

        WalkSeamFrames(who, frames, ref t);
    }

    /// <summary>The first weapon of the given rarity, over archetypes and materials, allowed at the tier.</summary>
    internal static ItemDefinition MadeWeapon(int tier, Rarity rarity)
    {
        foreach (var a in new[] { Archetype.Sword, Archetype.Axe, Archetype.Dagger, Archetype.Spear })
        foreach (var material in new[] { "Wood", "Stone", "Copper", "Iron", "Steel", "Skysteel" })
        {
            var id = ItemDefinition.NewWeapon(a);
            id.Material = material;
            id.Rarity = rarity;
            id.Name = $"Made {rarity}";
            id.Id = $"made_{rarity.ToString().ToLowerInvariant()}";
            // Archetypes and materials are tried in order, so the result is the first allowed
            // pair; null when no pair passes at this tier.
            if (RingGear.Allowed(id, tier)) return id;
        }

        return null;
    }

    /// <summary>The share of each rarity over 200,000 loot rolls at the tier, from a fixed seed.</summary>
    internal static Dictionary<Rarity, double> RarityRollOf(int tier)
    {
        // A fixed seed makes the shares repeat exactly from run to run.
        var rng = new Random(7);
        var counts = Enum.GetValues<Rarity>().ToDictionary(r => r, _ => 0);
        const int n = 200000;
        for (var i = 0; i < n; i++)
            counts[LootGenerator.RollRarity(tier, rng)]++;
        return counts.ToDictionary(c => c.Key, c => (double)c.Value / n);
    }

    /// <summary>The per-block rate of an armour forge design made of the given materials and cell counts.</summary>
    internal static float ShareAtPerBlockRate(params (ForgeMaterial Kind, int Cells)[] mix)
    {
        return ArmourForgeDesign.PerBlockRate(mix.ToDictionary(m => m.Kind, m => m.Cells));
    }

    /// <summary>
    ///     Paints the boots' filled cells at the given lift and counts how many of the underside
    ///     cells' centres read back as something other than air.
    /// </summary>
    private static int PrintedHole(int lift, ref PhysicsSelfTestState.BootsState t)
    {
        var c = new MicroCanvas(2, 2, 2);
        foreach (var (x, y, z, material) in t.boots.FilledCells())
            ModelLibrary.PaintDesignVoxel(c, x, y, z, ForgeMaterials.Get(material).Block, lift);

        var found = 0;
        foreach (var (x, y, z, _) in t.underside)
        {
            var centre = ModelLibrary.DesignVoxelCentre(x, y, z);
            // Reads at each underside cell's centre, raised by the same lift that was used to
            // paint.
            if (c.Get((int)centre.X, (int)centre.Y + lift, (int)centre.Z) != 0)
                found++;
        }

        return found;
    }

    /// <summary>
    ///     Fills the design's four layers with one material until it holds limit blocks; true when
    ///     anything was placed.
    /// </summary>
    internal static bool FillDesign(ArmourForgeDesign design, ForgeMaterial material, int limit)
    {
        for (var layer = 0; layer < 4; layer++)
        {
            var (x0, x1, y0, y1, z0, z1) = design.LayerBox(layer);
            for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
            for (var z = z0; z <= z1; z++)
            {
                // Checked before each placement, so the design never passes limit; a failed
                // TryPlace just moves on to the next cell.
                if (design.BlockCount() >= limit) return design.BlockCount() > 0;
                design.TryPlace(x, y, z, material);
            }
        }

        return design.BlockCount() > 0;
    }

    /// <summary>
    ///     Fills the design's four layers with two materials in turn until it holds limit blocks;
    ///     true when anything was placed.
    /// </summary>
    internal static bool FillDesignAlternating(ArmourForgeDesign design, ForgeMaterial first, ForgeMaterial second,
        int limit)
    {
        var placed = 0;
        for (var layer = 0; layer < 4; layer++)
        {
            var (x0, x1, y0, y1, z0, z1) = design.LayerBox(layer);
            for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
            for (var z = z0; z <= z1; z++)
            {
                if (design.BlockCount() >= limit) return design.BlockCount() > 0;
                // Materials switch only when a placement succeeds, so placed blocks alternate even
                // if some cells refuse.
                if (design.TryPlace(x, y, z, placed % 2 == 0 ? first : second)) placed++;
            }
        }

        return design.BlockCount() > 0;
    }
}

/// <summary>
/// The locals each split physics check hands by reference to its pieces in
/// <see cref="PhysicsSelfTest"/>: what the check was given, the lines it has to say,
/// and whether it still holds.
/// </summary>
internal static class PhysicsSelfTestState
{
    /// <summary>The boss-follow check: its hall, its boss, the deepest fall allowed.</summary>
    internal struct BossState
    {
        public IVoxelSource hall;
        public MobKind kind;
        public float deepest;
        public List<string> lines;
        public bool ok;
    }

    /// <summary>The lip check: a creature at a pit it should cross or stop at.</summary>
    internal struct PondState
    {
        public List<string> lines;
        public bool ok;
    }

    /// <summary>The leaper check.</summary>
    internal struct ArcState
    {
        public List<string> lines;
        public bool ok;
    }

    /// <summary>The hazard-route check: where the routes start, and the body that walks them.</summary>
    internal struct RouteState
    {
        public Vector3 from;
        public MobKind wolf;
        public List<string> lines;
        public bool ok;
    }

    /// <summary>The charge-at-a-lip check.</summary>
    internal struct EdgeState
    {
        public List<string> lines;
        public bool ok;
    }

    /// <summary>The notice-through-a-wall check.</summary>
    internal struct CalmState
    {
        public bool ok;
    }

    /// <summary>The step-up seam check's lines.</summary>
    internal struct CoverState
    {
        public List<string> lines;
    }

    /// <summary>The boot-print check: the boots, and the underside cells that must print.</summary>
    internal struct BootsState
    {
        public ArmourForgeDesign boots;
        public List<(int X, int Y, int Z, ForgeMaterial Material)> underside;
    }
}
