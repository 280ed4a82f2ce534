/*
 * Plans and steers a bot's walk through the voxel world, queues its mouse input and can print
 * debug maps. BotPlan resets the route state and, for goals more than 30 away, takes an
 * intermediate target from BotFarAim. BotFarAim runs a coarse planner on a background task and
 * picks up the result on a later call. BotPlan then tries block searches of growing reach, then
 * sideways detours, then the nearest partial route. BotRouteStale and BotEntryWanted decide when
 * to plan again. BotClick and BotDrag queue timed steps in _botScript, either along human-like
 * paths or with fixed delays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using LiteNetLib;
using LiteNetLib.Utils;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

    public sealed partial class Game : IDisposable
    {
        /// <summary>
        /// Prints 16 horizontal slices, from y gy+5 down to gy-10. Each slice is a grid of 25 rows
        /// (z gz-6..gz+18) by 23 columns (x gx-14..gx+8), so the goal is off-centre. Doors print as
        /// 'D', air as '.', anything else as '#'.
        /// </summary>
        private void BotDumpBlocks(Vector3 goal)
        {
            int gx = (int)MathF.Floor(goal.X);
            int gz = (int)MathF.Floor(goal.Z);
            int gy = (int)MathF.Floor(goal.Y);
            Console.WriteLine($"STORYBOT dump: blocks round {goal:F0} - x {gx - 14}..{gx + 8} left to right, z {gz - 6}..{gz + 18} top to bottom");
            for (int y = gy + 5; y >= gy - 10; y--)
            {
                Console.WriteLine($"STORYBOT dump: y={y}");
                for (int z = gz - 6; z <= gz + 18; z++)
                {
                    // Each row starts with its z, right-aligned in four characters.
                    StringBuilder row = new StringBuilder($"{z,4} ");
                    for (int x = gx - 14; x <= gx + 8; x++)
                    {
                        BlockType block = _world.GetBlock(x, y, z);
                        row.Append(block switch
                        {
                            BlockType.Door => 'D',
                            BlockType.Air => '.',
                            _ => '#',
                        });
                    }
                    Console.WriteLine(row.ToString());
                }
            }
        }

        /// <summary>
        /// Samples generator heights rather than live blocks, so placed or dug blocks do not show.
        /// It covers a 40 by 40 grid every 4 voxels: col runs -20..19, so x runs fx-80..fx+76.
        /// </summary>
        private void BotDumpHeights(Vector3 feet)
        {
            const int step = 4;
            int fx = (int)MathF.Floor(feet.X);
            int fz = (int)MathF.Floor(feet.Z);
            int fy = (int)MathF.Floor(feet.Y);
            Console.WriteLine($"STORYBOT dump: the ground round {feet:F0}, a column to every {step} voxels, x {fx - 80}..{fx + 76} left to right, z {fz - 80}..{fz + 76} top to bottom; the feet are '@'");
            for (int row = -20; row < 20; row++)
            {
                StringBuilder line = new StringBuilder($"{fz + row * step,6} ");
                for (int col = -20; col < 20; col++)
                {
                    int x = fx + col * step;
                    int z = fz + row * step;
                    if (col == 0 && row == 0)
                    {
                        line.Append('@');
                        continue;
                    }
                    // The rise is measured from the feet. For example, height 100 with feet at 95
                    // gives top 101 and rise 6, printed as '6'.
                    int top = _world.Generator.GetHeight(x, z) + 1;
                    int rise = top - fy;
                    char mark;
                    // Checked first, so any column with top at or below 92 prints '~' whatever its
                    // rise. The same 92 is passed to BotFarWalk.Plan. Below the feet, -2..-3
                    // prints 'a', -4..-5 'b', -6..-7 'c', -8..-10 'd', and lower prints 'e'.
                    if (top <= 92)
                        mark = '~';
                    else if (rise >= -1 && rise <= 1)
                        mark = '.';
                    else if (rise >= 2 && rise <= 9)
                        mark = (char)('0' + rise);
                    else if (rise >= 10 && rise <= 15)
                        mark = '+';
                    else if (rise > 15)
                        mark = '#';
                    else if (rise >= -3)
                        mark = 'a';
                    else if (rise >= -5)
                        mark = 'b';
                    else if (rise >= -7)
                        mark = 'c';
                    else if (rise >= -10)
                        mark = 'd';
                    else
                        mark = 'e';
                    line.Append(mark);
                }
                Console.WriteLine($"STORYBOT dump: {line}");
            }
        }

        /// <summary>
        /// Returns the feet unchanged when the block under them is solid. Otherwise it picks the
        /// nearest of the eight neighbours that has a solid floor and two free blocks above it. If
        /// none qualifies, it falls back to the feet.
        /// </summary>
        private Vector3 BotStandingCell(Vector3 feet)
        {
            int x = (int)MathF.Floor(feet.X);
            // The 0.15 lift makes feet slightly below a block top count as standing on it: 64.9
            // becomes 65.05, so y is 65 and the floor checked is 64.
            int y = (int)MathF.Floor(feet.Y + 0.15f);
            int z = (int)MathF.Floor(feet.Z);
            if (IsSolidForBot(_world.GetBlock(x, y - 1, z)))
                return feet;

            Vector3? best = null;
            float bestDistance = float.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0)
                        continue;
                    if (!IsSolidForBot(_world.GetBlock(x + dx, y - 1, z + dz))
                        || IsSolidForBot(_world.GetBlock(x + dx, y, z + dz))
                        || IsSolidForBot(_world.GetBlock(x + dx, y + 1, z + dz)))
                        continue;
                    // The cell is centred in x and z. Its Y is the integer y, not feet.Y.
                    Vector3 cell = new Vector3(x + dx + 0.5f, y, z + dz + 0.5f);
                    // Squared horizontal distance is enough, since only the order matters. Feet at
                    // (10.2, 5.9) against cell (11.5, 6.5) gives 1.69 + 0.36 = 2.05.
                    float distance = (cell.X - feet.X) * (cell.X - feet.X) + (cell.Z - feet.Z) * (cell.Z - feet.Z);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = cell;
                    }
                }
            }
            return best.GetValueOrDefault(feet);
        }

        /// <summary>
        /// Gathers distinct POI site coordinates from the feature index. On an exception it logs
        /// the exception type and returns whatever was collected before the throw, possibly
        /// nothing.
        /// </summary>
        private List<(int, int)> BotPoiCentres(TerrainGenerator generator, Vector2 from, Vector2 to)
        {
            List<(int, int)> centres = new List<(int, int)>();
            try
            {
                int margin = 600;
                // The box is built from the lower and upper bounds of both endpoints, each widened
                // by the 600 margin.
                RectI box = new RectI(
                    (int)MathF.Min(from.X, to.X) - margin,
                    (int)MathF.Min(from.Y, to.Y) - margin,
                    (int)MathF.Max(from.X, to.X) + margin,
                    (int)MathF.Max(from.Y, to.Y) + margin);
                List<WorldFeature> features = new List<WorldFeature>();
                generator.Features.Collect(box, features);
                foreach (WorldFeature feature in features)
                {
                    // Several features can share one site, so duplicates are skipped.
                    if (feature is PoiFeature poi && !centres.Contains((poi.SiteX, poi.SiteZ)))
                        centres.Add((poi.SiteX, poi.SiteZ));
                }
            }
            catch (Exception ex)
            {
                BotLog("far walk: the points of interest could not be had (" + ex.GetType().Name + ")");
            }
            return centres;
        }

        /// <summary>
        /// The bearing is the point piece units along the straight line toward the goal. With feet
        /// at (0,0), goal at (300,400), flat 500 and piece 30, it is (18,24). The coarse route is
        /// only used when the goal is further than three pieces.
        /// </summary>
        private Vector2 BotFarAim(BotBrain bot, Vector3 goal, Vector3 feet, float flat, float piece)
        {
            Vector2 bearing = new Vector2(feet.X + (goal.X - feet.X) / flat * piece, feet.Z + (goal.Z - feet.Z) / flat * piece);
            if (flat <= piece * 3f)
                return bearing;

            Vector2 here = new Vector2(feet.X, feet.Z);
            Task<BotFarWalk.Route> task = bot.FarTask;
            if (task != null && task.IsCompleted)
            {
                // The task is cleared here so a new plan can start. A finished route is installed
                // against the goal it was planned for, with progress reset.
                bot.FarTask = null;
                BotFarWalk.Route route = task.IsCompletedSuccessfully ? task.Result : null;
                if (route != null)
                {
                    bot.Far = route;
                    bot.FarGoal = bot.FarTaskGoal;
                    bot.FarProgress = 0;
                    // Only every twelfth point is logged, to keep the line short.
                    IEnumerable<string> marks = route.Points
                        .Where((_, i) => i % 12 == 0)
                        .Select(p => $"{p.X:F0},{p.Y:F0}");
                    BotLog($"far walk: a coarse route of {route.Points.Count} points ({(route.Complete ? "to the goal" : "NEAREST THE GOAL IT GOES")}), {route.Opened} lattice points opened, {route.HeightReads} columns read, {bot.Clock - bot.FarTaskAt:F1} s: {string.Join(" ", marks)}");
                }
                else
                {
                    // FarGoal is still set on failure. With Far null and FarGoal near the goal,
                    // the launch test below stays false, so the same goal is not replanned until
                    // it moves by BotV(6f).
                    BotLog("far walk: no coarse route (" + (task.IsFaulted ? task.Exception?.GetBaseException().Message : "the start stands nowhere") + ") - the bearing");
                    bot.FarGoal = bot.FarTaskGoal;
                    bot.Far = null;
                }
            }

            // A route counts only if it was planned for a goal within BotV(6f) of the current one.
            bool onRoute = bot.Far != null && BotFlat(bot.FarGoal, goal) < BotV(6f);
            bool strayed = onRoute && BotFarWalk.OffRoute(bot.Far.Points, here) > 90f;
            // Launches when there is no usable route or the bot has strayed over 90 from it, and
            // no task is running. It also needs either an existing route or a goal that differs
            // from the last attempt's.
            if ((!onRoute || strayed) && bot.FarTask == null
                && (bot.Far != null || !(BotFlat(bot.FarGoal, goal) < BotV(6f))))
            {
                // Copied into locals before Task.Run, so the lambda works on values fixed at
                // launch rather than reading bot fields later.
                TerrainGenerator generator = _world.Generator;
                Vector2 from = here;
                Vector2 to = new Vector2(goal.X, goal.Z);
                bot.FarTaskGoal = goal;
                bot.FarTaskAt = bot.Clock;
                BotLog($"far walk: planning a coarse route from <{from.X:F0}, {from.Y:F0}> to <{to.X:F0}, {to.Y:F0}>, {flat * 0.5f:F0} m off");
                float berth = BotV(40f);
                bot.FarTask = Task.Run(() =>
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    List<(int, int)> pois = BotPoiCentres(generator, from, to);
                    BotLog($"far walk: {pois.Count} points of interest in the box, {0.5f * berth:F0} m kept clear of each where the ground allows ({watch.ElapsedMilliseconds} ms to find them)");
                    // Passes the generator's height and river lookups. A berth around POIs is only
                    // given when some were found.
                    return BotFarWalk.Plan(
                        new Func<int, int, int>(generator.GetHeight),
                        new Func<int, int, bool>(generator.IsRiver),
                        92, from, to, 2, 4, 400000,
                        pois.Count > 0 ? BotFarWalk.Berth(pois, berth, 3f) : null);
                });
            }

            // Until a coarse route arrives, or while it belongs to another goal, the straight
            // bearing is used.
            if (!onRoute)
                return bearing;
            // An incomplete route stops short of the goal, so within its last two points the
            // bearing takes over.
            if (!bot.Far.Complete && bot.FarProgress >= bot.Far.Points.Count - 2)
                return bearing;
            // Aim advances FarProgress through the ref, so progress persists between calls.
            return BotFarWalk.Aim(bot.Far.Points, ref bot.FarProgress, here, piece);
        }

        /// <summary>
        /// Turns an empty list into null, so callers need only check for null.
        /// </summary>
        private static List<Vector3> BotRouteOrNull(List<Vector3> route)
        {
            return route != null && route.Count > 0 ? route : null;
        }

        private void BotPlan(BotBrain bot, Vector3 goal)
        {
            // The time and goal stamped here are what BotRouteStale compares against.
            bot.RouteAt = bot.Clock;
            bot.RouteGoal = goal;
            bot.RouteIndex = 0;
            bot.Route = null;
            Vector3 feet = _player.Position;
            Vector3 target = goal;
            float flat = BotFlat(goal, feet);
            // For far goals the target is 30 along the aim. Its height is the terrain ground when
            // the surface top stands more than BotV(1.5f) above that ground and the ground is
            // above zero; otherwise it is the surface top.
            if (flat > 30f)
            {
                Vector2 aim = BotFarAim(bot, goal, feet, flat, 30f);
                float top = SurfaceTopAt(aim.X, aim.Y, feet.Y);
                float ground = _world.Generator.GetHeight((int)MathF.Floor(aim.X), (int)MathF.Floor(aim.Y)) + 1f;
                target = new Vector3(aim.X, top > ground + BotV(1.5f) && ground > 0f ? ground : top, aim.Y);
            }

            // Doors read as air, so the searches plan straight through them.
            MobPath.ReadBlock read = (x, y, z) =>
            {
                BlockType block = _world.GetBlock(x, y, z);
                return block != BlockType.Door ? block : BlockType.Air;
            };

            // Dumps once per target, and only when the environment variable is "1".
            if (Environment.GetEnvironmentVariable("BW_STORYBOT_DUMP") == "1" && bot.DumpedFor != target)
            {
                bot.DumpedFor = target;
                BotDumpBlocks(goal);
                // Also dumps round the feet when they stand well above the goal.
                if (feet.Y - goal.Y > BotV(2f))
                    BotDumpBlocks(feet);
            }

            Vector3 start = BotStandingCell(feet);
            try
            {
                MobPath.Search near = new MobPath.Search(read, start, target, Player.Height, BotV(0.6f), 1500, 38, true);
                // Advancing by int.MaxValue runs the search to its end synchronously.
                near.Advance(int.MaxValue);
                bot.Route = BotRouteOrNull(near.Route);
                bot.LastPlanHow = bot.Route == null ? "the near look found none" : "the near look";
                // A near success returns here, so the plan logging below is skipped for it.
                bot.PlanComplete = bot.Route != null;
                if (bot.Route != null)
                    return;

                // The wide look uses larger limits than the near one. The slim look below also
                // uses a shorter body and a smaller clearance.
                MobPath.Search wide = new MobPath.Search(read, start, target, Player.Height, BotV(0.6f), 12000, 120, true);
                wide.Advance(int.MaxValue);
                bot.Route = BotRouteOrNull(wide.Route);
                MobPath.Search slim = null;
                if (bot.Route == null)
                {
                    slim = new MobPath.Search(read, start, target, Player.Height * 0.8f, BotV(0.4f), 12000, 120, true);
                    slim.Advance(int.MaxValue);
                    bot.Route = BotRouteOrNull(slim.Route);
                }
                // PlanComplete is true only for a full route to the target. Detours and
                // nearest-cell fallbacks below leave it false.
                bot.PlanComplete = bot.Route != null;

                if (bot.Route == null)
                {
                    // Tries six headings alternating sides, at 0.45, 0.9 and 1.3 radians off the
                    // goal bearing, each 30 out. The first heading that yields a route wins.
                    float heading = MathF.Atan2(goal.Z - feet.Z, goal.X - feet.X);
                    foreach (float turn in new float[] { 0.45f, -0.45f, 0.9f, -0.9f, 1.3f, -1.3f })
                    {
                        float x = feet.X + MathF.Cos(heading + turn) * 30f;
                        float z = feet.Z + MathF.Sin(heading + turn) * 30f;
                        float top = SurfaceTopAt(x, z, feet.Y);
                        float ground = _world.Generator.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1f;
                        Vector3 aside = new Vector3(x, top > ground + BotV(1.5f) && ground > 0f ? ground : top, z);
                        MobPath.Search look = new MobPath.Search(read, start, aside, Player.Height, BotV(0.6f), 1500, 38, true);
                        look.Advance(int.MaxValue);
                        List<Vector3> turned = look.Route;
                        if (turned != null && turned.Count > 0)
                        {
                            bot.Route = turned;
                            if (bot.PlanLoggedFor != target)
                                BotLog($"plan: no way on the bearing - turned {turn * 57.3f:F0} degrees aside, {turned.Count} points to {aside:F0}");
                            break;
                        }
                    }
                }

                // These extra dumps happen at most once every 20 seconds of bot clock.
                if (bot.Route == null && Environment.GetEnvironmentVariable("BW_STORYBOT_DUMP") == "1" && bot.Clock - bot.DumpFeetAt > 20d)
                {
                    bot.DumpFeetAt = bot.Clock;
                    BotLog($"no route from here in any look - the blocks round the feet {feet:F1}");
                    BotDumpBlocks(feet);
                    BotDumpHeights(feet);
                }

                // Falls back to the partial route toward the nearest reached cell, preferring the
                // wide look's.
                if (bot.Route == null)
                    bot.Route = wide.Nearest ?? near.Nearest;

                string how = BotRouteOrNull(wide.Route) != null
                    ? "the wide look"
                    : BotRouteOrNull(slim?.Route) != null ? "the slim look" : "no look - as near as it gets";
                bot.LastPlanHow = bot.Route == null ? "no route in any look" : how;

                // Logs once per target, so repeated replans toward it stay quiet.
                if (bot.PlanLoggedFor != target)
                {
                    bot.PlanLoggedFor = target;
                    List<Vector3> route = bot.Route;
                    if (route != null && route.Count > 0)
                        BotLog("the route: " + string.Join(" ", route.Select(p => $"{p.X:F0},{p.Y:F0},{p.Z:F0}")));
                    List<Vector3> final = bot.Route;
                    BotLog($"plan from {feet:F0} to {target:F0}: {how} ({near.Opened} cells in the near look, {wide.Opened} in the wide{(slim != null ? $", {slim.Opened} in the slim" : "")}); route {(final != null && final.Count > 0 ? $"{final.Count} points, ending {final[final.Count - 1]:F0}" : "none")}");
                }
            }
            catch (Exception ex)
            {
                // The route is left as it stood when the exception was thrown.
                BotLog("no route made (" + ex.GetType().Name + ") - straight on");
            }
        }

        /// <summary>
        /// Converts UI coordinates to window coordinates. It multiplies by the UI scale to get
        /// framebuffer pixels, then divides by the framebuffer-to-window ratio. With a 2560x1440
        /// framebuffer, a 1280x720 window and a UI scale of 2, ui (100,50) maps to (100,50). A zero
        /// window size falls back to a ratio of 1.
        /// </summary>
        private Vector2 BotWindowOf(Vector2 ui)
        {
            Vector2D<int> framebuffer = _window.FramebufferSize;
            Vector2D<int> size = _window.Size;
            float scaleX = size.X > 0 ? (float)framebuffer.X / size.X : 1f;
            float scaleY = size.Y > 0 ? (float)framebuffer.Y / size.Y : 1f;
            float uiScale = UiScaleFor(framebuffer);
            return new Vector2(ui.X * uiScale / scaleX, ui.Y * uiScale / scaleY);
        }

        /// <summary>
        /// Queues the click rather than performing it. In human mode it releases held input,
        /// follows MousePath, dwells, presses and holds. Otherwise it jumps to the point, presses
        /// at 0.05 and releases at 0.08.
        /// </summary>
        private void BotClick(Vector2 ui)
        {
            BotMouse mouse = BotDevices.Mouse;
            Vector2 at = BotWindowOf(ui);
            BotBrain bot = _bot;
            if (bot != null && BotHuman.Enabled)
            {
                _botScript.Add(0d, () => BotLetGo());
                // The path starts from the mouse position read when the click is queued, not when
                // it runs.
                foreach ((double delay, Vector2 point) in bot.Human.MousePath(mouse.Position, at))
                    _botScript.Add(delay, () => mouse.MoveTo(point));
                _botScript.Add(bot.Human.Dwell(), () => mouse.Press(MouseButton.Left));
                _botScript.Add(bot.Human.ClickHold(), () => mouse.Release(MouseButton.Left));
                return;
            }

            _botScript.Add(0d, () =>
            {
                BotLetGo();
                mouse.MoveTo(at);
            });
            _botScript.Add(0.05, () => mouse.Press(MouseButton.Left));
            _botScript.Add(0.08, () => mouse.Release(MouseButton.Left));
        }

        /// <summary>
        /// Queues a press at the start, a move to the end and a release. The press and release
        /// steps log positions so that UI-to-window mismatches show.
        /// </summary>
        private void BotDrag(Vector2 from, Vector2 to)
        {
            BotMouse mouse = BotDevices.Mouse;
            Vector2 start = BotWindowOf(from);
            Vector2 end = BotWindowOf(to);
            BotBrain bot = _bot;
            if (bot != null && BotHuman.Enabled)
            {
                _botScript.Add(0d, () => BotLetGo());
                foreach ((double delay, Vector2 point) in bot.Human.MousePath(mouse.Position, start))
                    _botScript.Add(delay, () => mouse.MoveTo(point));
            }
            else
            {
                _botScript.Add(0d, () =>
                {
                    BotLetGo();
                    mouse.MoveTo(start);
                });
            }

            // _bot is read again for each phase, and each phase checks it for null on its own.
            BotBrain pressBot = _bot;
            double pressDelay = BotHuman.Enabled && pressBot != null ? pressBot.Human.Dwell() : 0.08;
            _botScript.Add(pressDelay, () =>
            {
                BotLog($"drag: pressing at window {mouse.Position:F0} = ui {ToUiSpace(mouse.Position):F0} (meant {from:F0}); window {_window.Size}, framebuffer {_window.FramebufferSize}");
                mouse.Press(MouseButton.Left);
            });

            BotBrain moveBot = _bot;
            if (moveBot != null && BotHuman.Enabled)
            {
                foreach ((double delay, Vector2 point) in moveBot.Human.MousePath(start, end))
                    _botScript.Add(delay, () => mouse.MoveTo(point));
            }
            else
            {
                // Eight steps of 0.04. Step i = 8 lands exactly on the end point.
                for (int i = 1; i <= 8; i++)
                {
                    Vector2 point = Vector2.Lerp(start, end, i / 8f);
                    _botScript.Add(0.04, () => mouse.MoveTo(point));
                }
            }

            BotBrain releaseBot = _bot;
            // Releasing a little after the last move gives the final position time to register
            // before letting go.
            double releaseDelay = BotHuman.Enabled && releaseBot != null ? releaseBot.Human.Dwell() + 0.05 : 0.1;
            _botScript.Add(releaseDelay, () =>
            {
                if (_screen == Screen.Inventory)
                    BotLog($"drag: letting go at window {mouse.Position:F0}, the bag's drag is {(_inventory.IsDragging ? "on" : "NOT on")}");
                mouse.Release(MouseButton.Left);
            });
        }

        /// <summary>
        /// Looks only 4 to 10 blocks above, so anything within three blocks overhead is ignored.
        /// Solid blocks listed in BotNotRoof do not count as roof.
        /// </summary>
        private bool BotRoofed(float x, float y, float z)
        {
            int bx = (int)MathF.Floor(x);
            int by = (int)MathF.Floor(y);
            int bz = (int)MathF.Floor(z);
            for (int up = 4; up <= 10; up++)
            {
                BlockType block = _world.GetBlock(bx, by + up, bz);
                if (IsSolidForBot(block) && !BotNotRoof.Contains(block))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Always true when not heading to a foe, with no planning done. Otherwise it refreshes a
        /// stale route first, so MachineryWanted sees a current PlanComplete.
        /// </summary>
        private bool BotEntryWanted(BotBrain bot, Vector3 goal, Vector3 feet, bool toFoe)
        {
            if (!toFoe)
                return true;
            if (BotRouteStale(bot, goal, feet))
                BotPlan(bot, goal);
            return BotDoorMemory.MachineryWanted(toFoe, bot.PlanComplete, bot.Stall.Stage);
        }

        /// <summary>
        /// A route stays fresh only while it exists, is unfinished, is at most 6 s old, was planned
        /// for a goal within BotV(2f) of this one, and does not already end within BotV(0.9f) of
        /// the feet.
        /// </summary>
        private bool BotRouteStale(BotBrain bot, Vector3 goal, Vector3 feet)
        {
            if (bot.Route != null && bot.RouteIndex < bot.Route.Count
                && !(bot.Clock - bot.RouteAt > 6d)
                && !(BotFlat(goal, bot.RouteGoal) > BotV(2f)))
            {
                List<Vector3> route = bot.Route;
                return route.Count > 0 && BotFlat(route[route.Count - 1], feet) < BotV(0.9f);
            }
            return true;
        }

        /// <summary>
        /// Drops the height. For example, (12.7, 64, -3.2) gives (12, -4).
        /// </summary>
        private static (int, int) BotDoorCell(Vector3 site)
        {
            return ((int)MathF.Floor(site.X), (int)MathF.Floor(site.Z));
        }
    }
