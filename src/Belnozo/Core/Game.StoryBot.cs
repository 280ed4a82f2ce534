using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.Input;
using Belnozo.World.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

public sealed partial class Game
{
    private void BotGatherWildFlax(BotBrain bot, float dt)
    {
        WildFlax.Plant wild = BotNearestWildFlax(bot);
        if (wild == null)
        {
            bot.LastDoing = "looking for wild flax";
            bot.WanderTurn += dt * 0.05f;
            Vector3 wander = new(MathF.Cos(bot.WanderTurn), 0, MathF.Sin(bot.WanderTurn));
            BotWalk(bot, _player.Position + wander * BotV(30f), BotV(3f), dt);
            return;
        }

        bot.LastDoing = "to a wild flax plant";
        if (!BotWalk(bot, wild.At, BotV(1.2f), dt)) return;
        BotAim(bot, wild.At + new Vector3(0, BotV(0.4f), 0), dt);
        BotInteract(bot, Key.E, 0.6);
    }

    private void BotGatherOldMillFlax(BotBrain bot, float dt)
    {
        Vector3 feet = _player.Position;
        Vector3? plant = _pois.NearestFullPitOf(feet, BotV(90f), ResourceKind.Flax,
            at => bot.BadNodes.Contains(((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z))));
        if (plant is not { } node)
        {
            bot.LastDoing = "no flax of the old mill's in sight - wild flax";
            BotGatherWildFlax(bot, dt);
            return;
        }

        // every plant gets a fresh count
        (int, int, int) fresh = ((int)MathF.Floor(node.X), (int)MathF.Floor(node.Y), (int)MathF.Floor(node.Z));
        // The tuple compares as a value, so the count resets only when the target cell changes.
        // The timer restarts on every frame still spent walking to the plant.
        if (bot.MillPlant != fresh)
        {
            bot.MillPlant = fresh;
            bot.MillPlantSince = bot.Clock;
            bot.MillPlantPulls = 0;
        }

        bot.LastDoing = $"to a plant of the old mill's flax ({_quests.Progress} of {120} pulled)";
        if (!BotWalk(bot, node, BotV(1.2f), dt)) { bot.MillPlantSince = bot.Clock; return; }
        // six seconds on one plant with no flax to show: it is BAD - and it is
        // named, so the report carries its place and its number of presses
        if (bot.Clock - bot.MillPlantSince > 6.0)
        {
            bot.BadNodes.Add(fresh);
            BotLog($"the flax at <{fresh.Item1}, {fresh.Item2}, {fresh.Item3}> will not come after " +
                $"{bot.MillPlantPulls} presses ({_quests.Progress} of {120} pulled) - another");
            return;
        }

        BotAim(bot, node + new Vector3(0, BotV(0.4f), 0), dt);
        // Presses are counted only on frames where BotInteract will really tap, since its gate is
        // the same half second.
        if (bot.Clock - bot.InteractAt >= 0.5) bot.MillPlantPulls++;
        BotInteract(bot, Key.E, 0.5);
    }

    /// <summary>Is this spot near one that is bad?</summary>
    private static bool BotNearBad(BotBrain bot, int x, int y, int z)
    {
        foreach ((int, int, int) at in bot.BadNodes)
            if (Math.Abs(at.Item1 - x) <= 10 && Math.Abs(at.Item2 - y) <= 6 && Math.Abs(at.Item3 - z) <= 10)
                return true;
        return false;
    }

    private (int, int, int)? BotFindFallenLog(BotBrain bot, float radius)
    {
        Vector3 feet = _player.Position;
        int range = (int)radius;
        int fx = (int)MathF.Floor(feet.X), fy = (int)MathF.Floor(feet.Y), fz = (int)MathF.Floor(feet.Z);
        (int, int, int)? best = null;
        float nearest = float.MaxValue;
        for (int x = fx - range; x <= fx + range; x++)
            for (int z = fz - range; z <= fz + range; z++)
            {
                float flat = (x - fx) * (float)(x - fx) + (z - fz) * (z - fz);
                // A column no nearer than the best so far, or outside the circle, is skipped
                // before any block is read.
                if (flat >= nearest || flat > radius * radius) continue;
                for (int y = fy + 10; y >= fy - 10; y--)
                {
                    // The downward scan stops at the first unloaded block, so logs below it are
                    // never found.
                    if (!_world.IsLoaded(x, y, z)) break;
                    BlockType block = _world.GetBlock(x, y, z);
                    if ((block == BlockType.Wood || block == BlockType.PineWood) && !BotNearBad(bot, x, y, z))
                    {
                        nearest = flat;
                        best = (x, y, z);
                        // Only the highest log in a column within ten blocks of the feet is taken.
                        break;
                    }
                }
            }
        return best;
    }

    private void BotGatherFallenLog(BotBrain bot, float dt)
    {
        // The pile gives no wood: a fallen log will do.
        if (bot.WoodNode == null && bot.Clock - bot.WoodSearchAt > 6.0)
        {
            bot.WoodSearchAt = bot.Clock;
            bot.WoodNode = BotFindFallenLog(bot, 110f);
            BotLog(bot.WoodNode is { } found
                ? $"the pile gives no wood (the server says NOT THERE) - a fallen log at <{found.Item1}, {found.Item2}, {found.Item3}> will do"
                : "the pile gives no wood and no fallen log is in sight - looking further");
        }

        if (bot.WoodNode is not { } node)
        {
            bot.LastDoing = "looking for a fallen log";
            BotWalk(bot, _player.Position + new Vector3(BotV(40f), 0, BotV(40f)), BotV(3f), dt);
            return;
        }

        Vector3 aim = new(node.Item1 + 0.5f, node.Item2 + 0.5f, node.Item3 + 0.5f);
        bot.LastDoing = "to a fallen log for the wood";
        BlockType log = _world.GetBlock(node.Item1, node.Item2, node.Item3);
        // A log that has gone is dropped, and a new search waits for the six second gate.
        if (log != BlockType.Wood && log != BlockType.PineWood) { bot.WoodNode = null; return; }
        // The bot walks to the surface above the log, not to the block's centre.
        if (!BotWalk(bot, new Vector3(aim.X, SurfaceTopAt(aim.X, aim.Z, aim.Y), aim.Z), BotV(1.7f), dt)) return;
        if (BotAim(bot, aim, dt) && bot.Clock - bot.InteractAt >= 0.8)
        {
            // The node the game sees under the crosshair, for the log.
            (int, int, int)? node0 = _resources.Sighted(DoorEye, _camera.Forward);
            BotLog("E at the fallen log: the crosshair is on " + (node0 is { } n ? $"a node at <{n.Item1}, {n.Item2}, {n.Item3}>" : "no node"));
        }
        BotInteract(bot, Key.E, 0.8);
    }

    private (string, Vector3)? BotOtherTown()
    {
        Vector3 feet = _player.Position;
        List<SettlementSite> sites = new();
        _world.Generator.Settlements.Collect(FeaturePlanner.CellOf((int)feet.X), FeaturePlanner.CellOf((int)feet.Z), 8, sites);
        (int, int, string)? home = _leather?.Town;
        List<SettlementSite> others = sites
            .Where(t => !home.HasValue || (t.X != home.Value.Item1 || t.Z != home.Value.Item2))
            .OrderBy(t => Vector2.DistanceSquared(new Vector2(t.X, t.Z), new Vector2(feet.X, feet.Z))).ToList();
        if (others.Count == 0) return null;
        SettlementSite nearest = others[0];
        // The spot is the centre of the site's cell, one block above the generated ground height.
        return (nearest.Name, new Vector3(nearest.X + 0.5f, _world.Generator.GetHeight(nearest.X, nearest.Z) + 1, nearest.Z + 0.5f));
    }

    private Villager BotStoryTalker()
    {
        Villager best = null;
        float nearest = float.MaxValue;
        foreach (Villager v in _villagers)
        {
            if (v.Repose == Repose.Lying || StoryLineFor(v) == null) continue;
            float flat = BotFlat(v.Feet, _player.Position);
            if (flat < nearest)
            {
                nearest = flat;
                best = v;
            }
        }
        return best;
    }

    private DroppedItem BotNearestDrop(float within)
    {
        DroppedItem best = null;
        float nearest = within;
        foreach (DroppedItem d in _entities.Drops)
        {
            // drops not yet settled, and drops the bot has marked bad, are skipped
            if (d.Age < 0 || _bot?.BadDrops.Contains(d) == true) continue;
            // With the bag full, categories up to Equipment are skipped. Others can still be
            // picked up.
            if (_player.Inventory.FreeBagSlot() < 0 && d.Item.Category <= ItemCategory.Armour) continue;
            float flat = BotFlat(d.Position, _player.Position);
            if (flat < nearest)
            {
                nearest = flat;
                best = d;
            }
        }
        return best;
    }

    /// <summary>Taps a key, at most once every given number of seconds.</summary>
    private void BotInteract(BotBrain bot, Key key, double every)
    {
        // The first tap passes once Clock is at least every seconds past InteractAt.
        if (bot.Clock - bot.InteractAt < every) return;
        bot.InteractAt = bot.Clock;
        bot.Want.Taps.Add(key);
    }

    /// <summary>Turns the view toward a point; true once the aim is on it.</summary>
    private bool BotAim(BotBrain bot, Vector3 at, float dt)
    {
        Vector3 eye = DoorEye;
        float yawGoal = BotSteer.YawTo(eye, at);
        float pitchGoal = BotSteer.PitchTo(eye, at);
        float yaw = BotSteer.Wrap(yawGoal - _camera.Yaw);
        float pitch = pitchGoal - _camera.Pitch;
        bot.Want.AimAt(yaw, pitch);

        // The view counts as on target within 0.12 rad of yaw and 0.25 rad of pitch.
        return BotSteer.OnTarget(yaw, pitch, 0.12f, 0.25f);
    }

    /// <summary>
    /// Walks toward a goal along the planned route, steering, jumping, sprinting and
    /// opening doors on the way. True once the goal is within the stop distance and level.
    /// </summary>
    private bool BotWalk(BotBrain bot, Vector3 goal, float stop, float dt, float level = float.MaxValue, bool straight = false, bool toFoe = false)
    {
        BotWant want = bot.Want;
        Vector3 feet = _player.Position;
        float distance = BotFlat(goal, feet);
        if (distance <= stop && MathF.Abs(goal.Y - feet.Y) <= level)
        {
            bot.Stall.Reset();
            bot.Route = null;
            return true;
        }

        // An entry leg, when one is wanted, is walked first.
        if (!straight && !bot.InEntry && BotEntryWanted(bot, goal, feet, toFoe)
            && BotEntryLeg(bot, goal, feet) is { } leg)
        {
            bot.InEntry = true;
            try
            {
                BotWalk(bot, leg.Item1, leg.Item2, dt, straight: leg.Item3);
            }
            finally
            {
                bot.InEntry = false;
            }

            return false;
        }

        // The walk clock restarts only when the goal moves more than about a metre. A goal that
        // jitters each frame does not reset it.
        if (BotFlat(goal, bot.WalkGoal) > BotV(1f))
        {
            bot.WalkGoal = goal;
            bot.WalkSince = bot.Clock;
        }

        // Ten seconds near one spot is reported.
        if (BotFlat(bot.StillPos, feet) > BotV(1.5f))
        {
            bot.StillPos = feet;
            bot.StillAt = bot.Clock;
        }
        else if (bot.Clock - bot.StillAt >= 10.0)
        {
            // StillAt is moved forward so the report repeats every ten seconds while the bot stays
            // put. StillMaps caps the surroundings dumps at six a run.
            bot.StillAt = bot.Clock; // a report every ten seconds, not every frame
            BotLog($"STILL: ten seconds on the spot at {feet:F1} going to {goal:F1} " +
                $"({distance * 0.5f:F0} m off, {goal.Y - feet.Y:F1} voxels {(goal.Y >= feet.Y ? "up" : "down")}): " +
                $"route {(bot.Route is { Count: > 0 } rt ? $"{rt.Count} points, at {bot.RouteIndex + 1}, next {rt[Math.Min(bot.RouteIndex, rt.Count - 1)]:F0}" : "none")}; the last plan: {bot.LastPlanHow}; stall stage {bot.Stall.Stage}");
            if (bot.StillMaps++ < 6) BotLogSurroundings(feet, "ten seconds on the spot");
        }

        bool stale = BotRouteStale(bot, goal, feet);
        if (straight)
        {
            // a straight walk is a route of one point: the goal
            if (bot.Route == null || bot.Route.Count != 1 || bot.Route[0] != goal)
            {
                bot.Route = new List<Vector3> { goal };
                bot.RouteIndex = 0;
                bot.RouteAt = bot.Clock;
                bot.RouteGoal = goal;
            }
        }
        else if (stale || bot.Stall.Stage == 2)
            BotPlan(bot, goal);

        // The next waypoint of the route, if there is one.
        Vector3 pick = goal;
        bool up = false;
        if (bot.Route is { Count: > 0 } route)
        {
            (int step, bool forked) = BotSteer.Waypoint(route, bot.RouteIndex, feet,
                BotV(0.9f), 0.9f, BotV(0.9f));
            bot.RouteIndex = step;
            pick = route[step];
            // A fork that goes up counts only on a planned route, never on a straight walk.
            up = forked && !straight;
        }

        // A long walk logs its progress now and then.
        if (bot.Clock - bot.WalkSince > 8.0 && bot.Clock - bot.WalkDebugAt > (Environment.GetEnvironmentVariable("BW_STORYBOT_DUMP") == "1" ? 0.4 : 4.0))
        {
            bot.WalkDebugAt = bot.Clock;
            BotLog($"walk: waypoint {bot.RouteIndex + 1}/{bot.Route?.Count ?? 0} at {pick:F1}, feet {feet:F1}, {distance * 0.5f:F1} m of flat way to go{(up ? ", the way goes up" : "")}, view yaw error {BotSteer.Wrap(BotSteer.YawTo(feet, pick) - _camera.Yaw):F2}");
        }

        float yawAt = BotSteer.YawTo(feet, pick);
        // a detour turns the line aside
        if (bot.Clock < bot.DetourUntil) yawAt += bot.DetourYaw;
        if (bot.Clock < bot.RunUntil && bot.FleeFrom is { } scareAt)
        {
            // running from something that lies close ahead: step aside from it
            float brace = BotSteer.Wrap(BotSteer.YawTo(feet, scareAt) - yawAt);
            float near = BotFlat(scareAt, feet);
            if (MathF.Abs(brace) < 1.3f && near < BotV(10f))
            {
                if (brace > 0) want.Left = true;
                else want.Right = true;
            }
        }

        // the view may look a little further along the route than the stroke
        float yawErr = BotSteer.Wrap(yawAt - _camera.Yaw);
        float pitch = -0.12f - _camera.Pitch;
        float yawLook = yawErr;
        if (BotHuman.Enabled && !straight
            && bot.Route is { Count: > 0 } vr && bot.Clock >= bot.DetourUntil)
        {
            Vector3 from = feet, aheadPt = pick;
            float noSeeing = 0f;
            // The look point moves along the route until about 2.5 m of flat way is covered, or
            // the route ends.
            for (int vi = bot.RouteIndex; vi < vr.Count && noSeeing < BotV(2.5f); vi++)
            {
                noSeeing += BotFlat(from, vr[vi]);
                from = vr[vi];
                aheadPt = vr[vi];
            }

            yawLook = BotSteer.Wrap(BotSteer.YawTo(feet, aheadPt) - _camera.Yaw);
        }

        // a large error turns the view to the stroke itself
        float seeYaw = yawLook;
        // With more than 0.9 rad of error the view follows the stroke, not the look-ahead, so the
        // bot turns to face where it is actually moving.
        if (MathF.Abs(yawErr) > 0.9f) seeYaw = yawErr;

        want.AimAt(seeYaw, pitch);
        want.Move(yawErr);

        // a side-step holds while it lasts
        bool holding = MathF.Abs(yawErr) < (BotHuman.Enabled ? 1.75f : 0.6f);
        if (bot.Clock < bot.StrafeUntil)
        {
            if (bot.StrafeSign > 0) want.Right = true;
            else want.Left = true;
        }

        // a route that goes up close ahead wants a jump
        float farYaw = BotFlat(pick, feet);
        // Each frame close to a rising waypoint pushes the jump 0.35 s forward, so the jump lasts
        // while the step is near.
        if (up && farYaw < BotV(2.2f)) bot.JumpUntil = bot.Clock + 0.35;
        if (bot.Clock < bot.JumpUntil) want.Jump = true;

        // A long way to go, or a run, wants a sprint.
        if (distance > BotV(14f) && _player.Stamina > _player.MaxStamina * 0.45f && !LessonHeld) want.Sprint = true;
        if (bot.Clock < bot.RunUntil && _player.Stamina > _player.MaxStamina * 0.08f && !LessonHeld) want.Sprint = true;

        // A sprint is judged over a longer stretch for a stall.
        float stallMetres = BotV(want.Sprint ? 8f : 4.5f);
        if (bot.Stall.Update(feet, holding, stallMetres, dt)) BotUnstick(bot, goal);
        if (bot.Stall.Stage == 0) bot.StallCounted = false;

        // A shut door in sight is tapped at most every two seconds, and only while the goal is
        // still past the door.
        if (_sightedDoor is { IsOpen: false } && distance > stop + BotV(1.5f) && bot.Clock - bot.InteractAt > 2.0)
        {
            bot.InteractAt = bot.Clock;
            want.Taps.Add(Key.E);
            BotLog("a shut door ahead - E");
        }

        // stuck at a shut door: E
        if (bot.Stall.Stage >= 1 && _sightedDoor is { IsOpen: false } && bot.Clock - bot.InteractAt > 1.5)
        {
            bot.InteractAt = bot.Clock;
            want.Taps.Add(Key.E);
            BotLog("a door is in the way - E");
        }

        return false;
    }

    /// <summary>
    /// Takes the player up or down the stair by the big bed, point by point. True while
    /// the stair walk is in charge.
    /// </summary>
    private bool BotFarmStairs(BotBrain bot, Vector3 goal, string objective, float dt)
    {
        Vector3 feet = _player.Position;
        bool climb = objective == "sleep_in_the_big_bed" && feet.Y < goal.Y - BotV(1f);
        Vector3? bed = climb ? goal : BigBed() is { } w ? w.Item1 : null;
        if (bed is { } bedAt)
        {
            // A bed more than 40 m off takes no part in a descent. A climb keeps its goal as the
            // bed however far it is.
            if (!climb && BotFlat(bedAt, feet) > BotV(40f)) bed = null;
        }

        if (bed is not { } bedSpot || BotFarmStair(bot, bedSpot) is not { } stair)
        {
            // no bed near, or no stair by it
            bot.StairActive = false;
            return false;
        }

        float ground = stair[0].Y, head = stair[2].Y;
        const float lip = 1.5f;
        if (!bot.StairActive)
        {
            // Going down is taken only from near the bed, between the ground and
            // a little over the head.
            bool entrance = BotFlat(bedSpot, feet) <= BotV(16f) && feet.Y >= ground + BotV(1f) && feet.Y <= head + BotV(lip);
            bool down = !climb && entrance && goal.Y < feet.Y - BotV(2.5f);
            if (!climb && !down) return false;
            bot.StairActive = true;
            bot.StairDown = down;

            // a descent from below the head starts at the landing
            bot.StairStep = down && feet.Y < head - BotV(0.75f) ? 1 : 0;
            BotLog($"the stair {(down ? "down" : "up")}: from {feet:F1}, beginning at the {(down ? new[] { "head", "landing" }[bot.StairStep] : "foot")}");
        }

        // The walk ends at the ground going down, at the head going up.
        bool done = bot.StairDown ? feet.Y <= ground + BotV(0.35f) : feet.Y >= head - BotV(0.35f) && BotFlat(stair[2], feet) <= BotV(1.5f);
        if (done)
        {
            BotLog($"the stair {(bot.StairDown ? "down" : "up")} is done at {feet:F1}");
            bot.StairActive = false;
            bot.Route = null;
            return false;
        }

        // Going down walks the three points in reverse, head to landing to ground, so StairStep
        // always counts from where this walk began and not from the bottom.
        Vector3[] points = bot.StairDown ? new[] { stair[2], stair[1], stair[0] } : new[] { stair[0], stair[1], stair[2] };
        string[] names = bot.StairDown
            ? new[] { "head", "landing at the foot", "ground" }
            : new[] { "foot", "landing", "head" };
        int step = Math.Clamp(bot.StairStep, 0, 2);

        // A climb that has fallen back to the ground, away from the landing, starts
        // again from the foot.
        if (!bot.StairDown && step >= 1 && feet.Y < ground + 0.6f && BotFlat(stair[1], feet) > BotV(2.5f))
            step = bot.StairStep = 0;

        bot.LastDoing = (bot.StairDown ? "down" : "up") + " the stair to the " + names[step];

        // Only the foot is walked with the planner. The landing and head are walked straight, and
        // each must be reached within one block of height as well as 0.7 m flat, so the landing
        // below cannot count as the head.
        if (BotWalk(bot, points[step], BotV(0.7f), dt, BotV(1f), step > 0))
        {
            // Adding ten going down keeps the marks apart, 0 to 2 going up and 10 to 12 going
            // down. A turn from climbing to descending therefore logs its points again.
            int mark = step + (bot.StairDown ? 10 : 0);
            if (bot.StairReached != mark)
            {
                bot.StairReached = mark; // logged once per point
                BotLog($"the stair's {names[step]} reached at {_player.Position:F1}");
            }

            // on to the next point
            bot.StairStep = Math.Min(step + 1, 2);
            bot.Route = null;
        }

        return true;
    }

    /// <summary>
    /// The bed's stair, when there is one: ground, landing and head, each a dry footing
    /// at a fixed offset from the bed, rising in turn.
    /// </summary>
    private Vector3[] BotFarmStair(BotBrain bot, Vector3 bed)
    {
        // These offsets are fixed from the floored bed position. The stair runs along +Z at x =
        // bed + 3, from ground at +17 through landing at +14.5 to head at +6.5.
        float sx = MathF.Floor(bed.X) + 3f, groundZ = MathF.Floor(bed.Z) + 17, landingZ = MathF.Floor(bed.Z) + 14.5f, headZ = MathF.Floor(bed.Z) + 6.5f;
        float? ground = BotStandAt(sx, groundZ, bed.Y - BotV(4f)), landing = BotStandAt(sx, landingZ, bed.Y - BotV(3f)), head = BotStandAt(sx, headZ, bed.Y);
        // All three footings must exist and rise strictly, ground below landing below head, with
        // at least 1.5 voxels between ground and head. A flat or broken stair is refused, and the
        // planner is left to do the walk.
        if (ground is not { } a || landing is not { } b || head is not { } h || h - a < BotV(1.5f) || b <= a || h <= b)
        {
            // why a stair is refused is logged once
            if (bot.StairLogged != 1) BotLog($"no stair found by the bed at <{sx:F1}, ?, {groundZ:F1}> / <{sx:F1}, ?, {landingZ:F1}> / <{sx:F1}, ?, {headZ:F1}> (ground {ground}, landing {landing}, head {head}) - the planner alone");
            bot.StairLogged = 1;
            return null;
        }

        if (bot.StairLogged != 2)
        {
            bot.StairLogged = 2;
            BotLog($"the bed's stair (bed at {bed:F2}): ground {new Vector3(sx, a, groundZ):F1}, landing {new Vector3(sx, b, landingZ):F1}, head {new Vector3(sx, h, headZ):F1}");
        }

        return new[] { new Vector3(sx, a, groundZ), new Vector3(sx, b, landingZ), new Vector3(sx, h, headZ) };
    }

    private float? BotStandAt(float x, float z, float nearY)
    {
        int cx = (int)MathF.Floor(x), cz = (int)MathF.Floor(z);
        // the highest dry footing with two blocks of headroom, from three above to six below
        for (int y = (int)MathF.Floor(nearY) + 3; y >= (int)MathF.Floor(nearY) - 6; y--)
        {
            // A footing over air or water is no footing. Any other block below counts as ground,
            // whatever it is.
            if (_world.GetBlock(cx, y - 1, cz) == BlockType.Air || _world.GetBlock(cx, y - 1, cz) == BlockType.Water) continue;
            if (_world.GetBlock(cx, y, cz) != BlockType.Air) continue;
            if (_world.GetBlock(cx, y + 1, cz) != BlockType.Air) continue;
            return y;
        }

        return null;
    }

    /// <summary>Breaking out of a stall, by its stage.</summary>
    private void BotUnstick(BotBrain bot, Vector3 goal)
    {
        int stage = bot.Stall.Stage;
        BotLog($"stuck {stage} s at {_player.Position:F0} on the way to {goal:F0} - {(stage == 1 ? "jumping" : stage == 2 ? "a step aside, the view kept" : stage == 3 ? "another route" : "turning aside")}");
        switch (stage)
        {
            case 1:
                bot.JumpUntil = bot.Clock + 0.5;
                break;
            case 2:
                bot.StrafeSign = BotRoomAside(bot);
                bot.StrafeUntil = bot.Clock + 1.4;
                break;
            case 3:
                bot.Route = null;
                break;
            default:
                // From stage 4 on the detour yaw alternates sign and grows with the stage modulo
                // 4. Stage 4 gives +0.9 rad, stage 5 gives -1.2 rad and stage 6 gives +1.5 rad.
                bot.DetourYaw = (stage % 2 == 0 ? 1 : -1) * (0.9f + 0.3f * (stage % 4));
                bot.DetourUntil = bot.Clock + 1.6;
                bot.JumpUntil = bot.Clock + 0.4;
                bot.Route = null;
                break;
        }

        // ten seconds stuck is counted once as a stall
        if (stage >= 10 && !bot.StallCounted)
        {
            bot.StallCounted = true;
            bot.Ledger.Stalled();
            BotLog($"STALLED on the walk: {stage} s without moving, at {_player.Position:F0}, going to {goal:F0} - {BotWhere()}");
        }

        // forty seconds stuck gives the run up
        if (stage >= 40)
        {
            bot.Ledger.Abandoned = true;
            BotLog("giving up - the walk has been stuck for forty seconds");
            BotBeginEnd(bot, false);
        }
    }

    /// <summary>
    /// Which side of the player has the way open, against the camera's own
    /// frame: +1 right, -1 left; when both are alike the sides take turns.
    /// </summary>
    private int BotRoomAside(BotBrain bot)
    {
        Vector3 feet = _player.Position;
        float yaw = _camera.Yaw;
        // Right is ahead turned a quarter turn in the XZ plane with this yaw convention, (cos,
        // sin) to (-sin, cos).
        Vector3 right = new(-MathF.Sin(yaw), 0, MathF.Cos(yaw));
        Vector3 ahead = new(MathF.Cos(yaw), 0, MathF.Sin(yaw));
        int Clear(float side)
        {
            int steps = 0;
            for (float s = 1f; s <= 4f; s++)
            {
                // each step to the side is tested a metre and a half ahead, at the feet and above
                Vector3 t = feet + right * (side * s) + ahead * 1.5f;
                int tx = (int)MathF.Floor(t.X), ty = (int)MathF.Floor(feet.Y + 0.2f), tz = (int)MathF.Floor(t.Z);
                if (IsSolidForBot(_world.GetBlock(tx, ty, tz)) || IsSolidForBot(_world.GetBlock(tx, ty + 1, tz))) break;
                steps++;
            }

            return steps;
        }

        int clear = Clear(1);
        int other = Clear(-1);
        if (clear > other) return 1;
        if (other > clear) return -1;

        // equal open ground: the sides take turns
        if (bot.Replans++ % 2 == 0) return 1;
        return -1;
    }
}
