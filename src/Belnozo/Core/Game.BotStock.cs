using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Key = Silk.NET.Input.Key;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    // A wall of mineable stone between the goal and where the player is standing: the
    // two sides are in roofed rings of different radii, so a round going the short way
    // is dirt of its own - the jump reads it as no ground and has no answer.
    private (Vector3 Target, float Stop, bool Jump)? BotEntryLeg(
        Belnozo.Core.StoryBot.BotBrain bot, Vector3 goal, Vector3 feet)
    {
        if (!_world.IsLoaded((int)MathF.Floor(goal.X), (int)MathF.Floor(goal.Y), (int)MathF.Floor(goal.Z)))
            return null;
        // Only a roofed goal with unroofed feet is an entry problem; anything else clears the
        // chase.
        if (!BotRoofed(goal.X, goal.Y, goal.Z) || BotRoofed(feet.X, feet.Y, feet.Z))
        {
            bot.EntryFor = null; return null;
        }
        // The goal as it stood when the give-up was taken: the captain standing on it while
        // the goal has not really moved is the build from the spot the searcher stopped at.
        // (ALLOW: a routing goal moves by whole blocks; floor-level fuzz in its Y is the
        // same foot on the same gentle slope.)
        if (bot.EntryOff is { } entryOff && BotFlat(entryOff, goal) < BotV(2f) && bot.Clock < bot.EntryOffUntil)
            return null;
        // A different goal is a different house: a new chase, not the one given up on.
        if (bot.EntryFor is not { } last || BotFlat(last, goal) > BotV(4f))
        {
            bot.EntryFor = goal; bot.EntryDoor = null; bot.EntryScanAt = -100; bot.EntryRing = null;
            bot.EntryLegKind = 0; bot.EntryLogged = 0;
        }
        // The sphere search, once a second: the radius is sampled far cheaper than one
        // whole-box scan, and the nearest endcap facing outdoors over on the player's side.
        if (bot.EntryDoor is null && bot.Clock - bot.EntryScanAt >= 1.0)
        {
            bot.EntryScanAt = bot.Clock;
            bot.EntryDoor = BotFindDoor(bot, goal, feet);
            if (bot.EntryDoor is { } door)
            {
                var cell = BotDoorCell(door.Item1);
                var seen = bot.Doors.Seen(cell);
                // Try and flip counts restart for a door the memory has not seen, but carry over
                // for one seen before.
                if (!seen) { bot.EntryTries = 0; bot.EntryFlips = 0; }
                BotLog($"building: the door found at <{door.Item1.X:F1}, {door.Item1.Y:F1}, {door.Item1.Z:F1}>, outside to "
                    + $"<{door.Item2.X:F0}, {door.Item2.Z:F0}> - a beeline from {BotFlat(door.Item1, feet) * 0.5f:F0} m off"
                    + (seen && bot.EntryTries > 0 ? $" ({bot.EntryTries} straight tries failed at it already)" : ""));
            }
        }

        if (bot.EntryDoor is not { } found)
        {
            // No door in sight: orbit at the measured always-roofed radius (plus changeover
            // rings, a metre and a half apart); one heading at a time, a quarter, because
            // the search runs once a second and a leg at a random heading each would walk
            // in circles. Twenty seconds of this and the planner's goal is taken.
            float ring = bot.EntryRing ??= BotRoofRadius(goal) + BotV(2.5f);
            float away = MathF.Atan2(feet.Z - goal.Z, feet.X - goal.X);
            // Far outside the ring the bot heads straight out along the goal-to-player bearing;
            // near it the bearing is advanced 0.6 radians so each leg steps around the building.
            float bearing = BotFlat(goal, feet) > ring + BotV(3f) ? away : away + 0.6f;
            var target = new Vector3(goal.X + MathF.Cos(bearing) * ring, 0f, goal.Z + MathF.Sin(bearing) * ring);
            target.Y = SurfaceTopAt(target.X, target.Z, feet.Y);
            if (bot.EntryLogged != 1) { bot.EntryLogged = 1; bot.EntryOrbitSince = bot.Clock;
                BotLog($"building: the goal is indoors and no door is in sight - orbiting it at {ring * 0.5f:F0} m"); }
            // Orbiting starts its clock when the log flag first turns to 1; after twenty seconds
            // the goal is handed to the planner for ninety seconds.
            if (bot.Clock - bot.EntryOrbitSince > 20.0)
            {
                bot.EntryOff = goal; bot.EntryOffUntil = bot.Clock + 90; bot.EntryLogged = 0;
                BotLog("building: no door found in twenty seconds of orbit - the planner takes the goal");
                return null;
            }
            return (target, BotV(2f), false);
        }

        var choice = Belnozo.Core.StoryBot.BotSteer.DoorLeg(
            feet, found.Item1, found.Item2, BotV(2f), BotV(IsleJumpSnap));
        // Leg kinds: 1 walks to the point in front of the door, 2 jumps straight through, 3 means
        // no leg and the planner takes over; 0 is the reset state.
        int kind = choice is null ? 3 : choice.Value.Backed ? 2 : 1;
        // The timer for a straight try starts only on the change into kind 2, so a held beeline is
        // measured from when it began.
        if (kind == 2 && bot.EntryLegKind != 2) bot.EntryTryAt = bot.Clock;
        // Two straight tries at a door that won't take the beeline: the planner's way
        // covers the goal and the beeline is skipped from here - measured by how far the
        // leg left, because a straight spell the captain just expected is not a failure.
        if ((bot.EntryLegKind == 2 && kind == 1) || (kind == 2 && bot.Clock - bot.EntryTryAt > 8.0))
        {
            bot.EntryTries++; bot.EntryTryAt = bot.Clock;
            BotLog($"DOOR: the straight try {bot.EntryTries} at the door <{found.Item1.X:F1}, {found.Item1.Z:F1}> did not get through");
        }
        // Ten changes of leg in six seconds is a loop, whatever the cause: a held beeline
        // whose player is pushed back to the same spot by something nothing sees, where
        // every pass is legal and no try above ever completes (ALLOW: six calm seconds at
        // a legal door is never ten changes of mind - a genuine circle is at least short
        // hops, and only beelines vanish).
        if (kind != bot.EntryLegKind)
        {
            // The flip count is a six-second window restarted lazily on the next change, not a
            // sliding window.
            if (bot.Clock - bot.EntryFlipsSince > 6.0) { bot.EntryFlipsSince = bot.Clock; bot.EntryFlips = 0; }
            bot.EntryFlips++;
        }
        // Either limit gives up this door for ninety seconds, both in the door memory and for this
        // goal, and clears the counters so a later door starts fresh.
        if (bot.EntryTries >= 2 || bot.EntryFlips >= 10)
        {
            var out_ = new Vector3(feet.X - found.Item1.X, 0f, feet.Z - found.Item1.Z);
            BotLog($"DOOR-SKIP: the door at <{found.Item1.X:F1}, {found.Item1.Y:F1}, {found.Item1.Z:F1}> facing <{found.Item2.X:F0}, {found.Item2.Z:F0}> for the goal <{goal.X:F0}, {goal.Y:F0}, {goal.Z:F0}> - "
                + $"{(bot.EntryTries >= 2 ? $"{bot.EntryTries} straight tries failed" : $"{bot.EntryFlips} turns of the leg in six seconds")}; the captain at {feet:F1} is "
                + $"{out_.X * found.Item2.X + out_.Z * found.Item2.Z:F1} out and {MathF.Abs(out_.X * -found.Item2.Z + out_.Z * found.Item2.X):F1} off its line - "
                + "looked in from here, the planner takes the goal");
            bot.EntryOff = goal; bot.EntryOffUntil = bot.Clock + 90;
            // Remembered for the goal that caused this give-up: the next two answer alone.
            bot.DoorSkipGoal = goal;
            bot.Doors.Skip(BotDoorCell(found.Item1), bot.Clock + 90);
            bot.EntryTries = bot.EntryFlips = 0; bot.EntryDoor = null; bot.EntryLegKind = 0;
            return null;
        }
        if (kind != bot.EntryLegKind)
        {
            bot.EntryLegKind = kind;
            BotLog($"building: {kind switch { 2 => "straight through the doorway", 1 => "to the point in front of the door", _ => "through it - the planner from here" }} "
                + $"(feet {feet:F1}, door {found.Item1:F1})");
        }
        return choice is { } c ? (c.Point, c.Depth, c.Backed) : null;
    }

    // The nearest cut in the shell that an outdoor voxel can reach through the doorway:
    // the endcap on its wall mouth, where one exists by name (a leaf at the beam-built
    // Thatched House's real doorway does no such thing), scanned as a searcher instead
    // of a door (the Wider Cave's gate is a four-cell wall run at the foot of a cliff:
    // the endcap block lies rotated clean over its coordinate); a cell's roof flood is a
    // flood search in full, its whole shell one at a time, and never twice a second -
    // the sphere search's radius and the scan's feet are re-sampled on their own clock.
    private (Vector3 Mouth, Vector3 Toward)? BotFindDoor(Belnozo.Core.StoryBot.BotBrain bot, Vector3 goal, Vector3 feet)
    {
        int gx = (int)MathF.Floor(goal.X), gz = (int)MathF.Floor(goal.Z), gy = (int)MathF.Floor(goal.Y);
        int radius = (int)(BotRoofRadius(goal) + BotV(6f));
        // The radius grows with the measured roof but stays between 16 and 64 blocks, so the box
        // scan never shrinks below a small house or grows past a four-thousand-column sweep; the Y
        // range is only one below to three above the goal.
        radius = Math.Clamp(radius, 16, 64);
        var doorwayVisited = new HashSet<(int, int, int)>();
        (Vector3, Vector3)? best = null;
        float bestScore = float.MaxValue;
        for (int x = gx - radius; x <= gx + radius; x++)
        for (int z = gz - radius; z <= gz + radius; z++)
        for (int y = gy - 1; y <= gy + 3; y++)
        {
            if (!_world.IsLoaded(x, y, z) || doorwayVisited.Contains((x, y, z))) continue;
            bool isMouth = _world.GetBlock(x, y, z) == BlockType.Door
                || _doorRegistry.RegionAt(x, y, z) is not null
                || _world.Overrides.WasDoor(x, y, z);
            if (!isMouth) continue;
            var leaf = Doors.LeafAt(_world, x, y, z, _world.Overrides.WasDoor, _doorRegistry.RegionAt);
            if (leaf is null) { doorwayVisited.Add((x, y, z)); continue; }
            // Every voxel of the leaf is marked visited so a multi-cell door is scored once, not
            // once per cell.
            foreach (var c in leaf.Voxels) doorwayVisited.Add(c);
            int minX = leaf.Voxels.Min(c => c.X), maxX = leaf.Voxels.Max(c => c.X);
            int minZ = leaf.Voxels.Min(c => c.Z), maxZ = leaf.Voxels.Max(c => c.Z);
            int minY = leaf.Voxels.Min(c => c.Y);
            // The mouth sits at the middle of the leaf's footprint (the +1 takes block corners to
            // the far edge) and at its lowest voxel, e.g. a leaf at X 10..11 gives X 11.0.
            var mouth = new Vector3((minX + maxX + 1) * 0.5f, minY, (minZ + maxZ + 1) * 0.5f);
            // The cut crosses the wall the way the voxels lie: along the long axis.
            var across = (maxZ - minZ) <= (maxX - minX) ? Vector3.UnitZ : Vector3.UnitX;
            // Three blocks either side of the mouth along the crossing axis: exactly one side must
            // be roofed for this to be a doorway between indoors and out; both roofed or both open
            // is a gap inside one room or a gate in open ground, and is passed over.
            bool insideA = BotRoofed(mouth.X + across.X * 3f, mouth.Y, mouth.Z + across.Z * 3f);
            bool insideB = BotRoofed(mouth.X - across.X * 3f, mouth.Y, mouth.Z - across.Z * 3f);
            if (insideA == insideB) continue;
            // Outside is out of an endcap with a doorway roofed over (the Inn's: its
            // flood names the doorway block as floor); "has never worked" is where the
            // last straight try at this doorway gave nothing back (stuck within BotV(0.4)
            // of where it was sent) - Bed-gate's real doorway reads enclosed, and at its
            // lintel ten metres out of the way the beeline turned into a bee dance.
            var toward = insideA ? -across : across;
            if (bot.Doors.Skipped(BotDoorCell(mouth), bot.Clock)) continue;
            // The distance to the goal counts half as much as the distance from the player, so a
            // nearby door on the player's side wins over one closer to the goal but across the
            // building.
            float score = BotFlat(mouth, feet) + BotFlat(mouth, goal) * 0.5f;
            if (score < bestScore) { bestScore = score; best = (mouth, toward); }
        }
        return best;
    }

    // The nearest column the shell is not over in sixteen directions, so what "indoors"
    // means is measured rather than remembered (ALLOW: the search the door scan stands
    // in for is sphere-shaped, not box-shaped).
    private float BotRoofRadius(Vector3 goal)
    {
        float radius = BotV(3f);
        for (int quarter = 0; quarter < 16; quarter++)
        {
            float bearing = quarter * 2f * MathF.PI / 16f;
            float open = 0f;
            // Steps of two blocks out to sixty; the last roofed step is kept, and eight blocks of
            // open sky after it end the ray, so a porch gap does not cut the radius short.
            for (float d = 2f; d <= 60f; d += 2f)
            {
                float x = goal.X + MathF.Cos(bearing) * d, z = goal.Z + MathF.Sin(bearing) * d;
                if (!_world.IsLoaded((int)MathF.Floor(x), (int)MathF.Floor(goal.Y), (int)MathF.Floor(z))) break;
                if (BotRoofed(x, goal.Y, z)) open = d; else if (d - open > 8f) break;
            }
            // The largest roofed reach of the sixteen rays wins, never less than BotV(3).
            radius = MathF.Max(radius, open);
        }
        return radius;
    }

    // The small-scale world underfoot, for when the view of it is walls: one row per
    // block from four below the feet to four above, one column per block across nine,
    // each cell the height of the solid top an eye could stand on there - relative to
    // the block the feet are standing on, so flat ground reads as all zeros, a ledge as
    // its step and a drop as its mines. Asked once, when something has gone wrong.
    private List<string> BotSurroundings(Vector3 feet, int radius = 4)
    {
        bool Solid(int x, int y, int z) => Blocks.IsSolid(_world.GetBlock(x, y, z));
        int fx = (int)MathF.Floor(feet.X), fy = (int)MathF.Floor(feet.Y), fz = (int)MathF.Floor(feet.Z);
        int body = (int)MathF.Ceiling(Player.Height);
        var rows = new List<string>();
        for (int rz = -radius; rz <= radius; rz++)
        {
            var row = new System.Text.StringBuilder();
            for (int rx = -radius; rx <= radius; rx++)
            {
                int x = fx + rx, z = fz + rz, ground = int.MinValue;
                // Scans from four above down to fourteen below for the highest solid block with a
                // body's height of air above it.
                for (int top = fy + 4; top >= fy - 14 && ground == int.MinValue; top--)
                {
                    if (!Solid(x, top - 1, z)) continue;
                    bool walkable = true;
                    for (int y = 0; y < body && walkable; y++) walkable = !Solid(x, top + y, z);
                    if (walkable) ground = top;
                }
                // The format keeps a sign on zero, so flat ground reads "+0"; a column with no
                // standable top reads ".".
                string reading = ground == int.MinValue ? " ." : (ground - fy).ToString("+0;-0;+0");
                row.Append(rx == 0 && rz == 0 ? $"[{reading.Trim(),2}]" : $" {reading,2} ");
            }
            rows.Add(row.ToString());
        }
        return rows;
    }

    private void BotLogSurroundings(Vector3 feet, string why)
    {
        BotLog($"GROUND round {feet:F1} ({why}; offsets from the feet's own floor, north at the top, west at the left):");
        foreach (string row in BotSurroundings(feet)) BotLog("  " + row);
    }

    // The screen turned over, the captain does by whatever is on it. Its handlers each
    // wait a beat (LEVELS its first look; a grab its square's coordinates), then press
    // through what they know; a screen they do not handle gets a press of its own
    // bind now and then, left alone to do it.
    private void BotScreen(Belnozo.Core.StoryBot.BotBrain bot, float dt)
    {
        var shown = _screen.ToString();
        // Any change of screen releases held input and clears the scripted presses, so nothing
        // from the last screen carries into the new one.
        if (bot.ScreenWas != shown)
        {
            bot.ScreenWas = shown; bot.ScreenSince = bot.Clock;
            BotLetGo();
            _botScript.Clear();
            BotLog($"screen up: {shown}");
        }
        double age = bot.Clock - bot.ScreenSince;
        switch (_screen)
        {
            case Game.Screen.Levels when bot.SpendOn:
                bot.LastDoing = "the levels screen - putting points into health"; BotSpend(bot, age); return;
            case Game.Screen.Inventory when BagLessonHolds:
                bot.LastDoing = _shield is { Stage: Belnozo.Core.Intro.ShieldStage.Bag }
                    ? "the shield lesson - dragging the shield onto the sword"
                    : "the food lesson - dragging a meal to the bar"; BotBagLesson(bot, age); return;
            case Game.Screen.Inventory when bot.ArrangeOn:
                bot.LastDoing = "the bag - the best blade to the bar's first square"; BotArrange(bot, age); return;
            case Game.Screen.Inventory when bot.StockOn:
                bot.LastDoing = "the bag - putting food on the bar"; BotStock(bot, age); return;
            case Game.Screen.Inventory when bot.WearOn:
                bot.LastDoing = "the bag - putting armour on"; BotWear(bot, age); return;
            case Game.Screen.Map when _map.Picking:
                bot.LastDoing = "the map - choosing where to fly"; BotPickFlight(bot, age); return;
            case Game.Screen.Oven when _ovenScreen.LessonOn:
                bot.LastDoing = "the oven lesson"; BotOvenLesson(bot, age); return;
            case Game.Screen.Mill:
                bot.LastDoing = "at the windmill's stretcher"; BotMill(bot, age); return;
            case Game.Screen.Dialogue:
                bot.LastDoing = "in a conversation"; BotDialogue(bot, age); return;
            case Game.Screen.BedNote:
                bot.LastDoing = "the bed's window - OKAY, NOW SLEEP";
                // A click the same instant the note opens acts on the world first and is
                // dropped unread; a moment's read, then the press.
                if (age > 0.8 && bot.Clock - bot.ClickAt > 1.3)
                {
                    foreach ((var label, var pos) in bot.LastButtons)
                        if (label.StartsWith("OKAY", StringComparison.Ordinal) || label.StartsWith("NAP", StringComparison.Ordinal))
                        { bot.ClickAt = bot.Clock; BotLog($"the bed's window: pressing '{label}'"); BotClick(pos); return; }
                    if (age > 4.0) BotTapEvery(bot, Key.Enter, 1.0);
                }
                return;
            default:
                bot.LastDoing = $"leaving the {shown} screen";
                // An unhandled screen gets a second before Escape, then one press a second.
                if (age > 1.0) BotTapEvery(bot, Key.Escape, 1.0);
                return;
        }
    }

    // The cell of the bag's strongest food, -1 if there is none.
    private int BotMealInBag()
    {
        int best = -1; float bestHeals = -1f;
        // Only the bag's first 24 squares are searched; a tie keeps the earlier square.
        for (int i = 0; i < 24; i++)
        {
            var it = _player.Inventory.At(i);
            if (it is null || !Belnozo.Core.Intro.MealLesson.Edible(it)) continue;
            float h = it.Food?.Heals ?? 0f;
            if (h > bestHeals) { bestHeals = h; best = i; }
        }
        return best;
    }

    private float BotMealHeals(int square)
    {
        var it = square >= 0 ? _player.Inventory.At(square) : null;
        return it?.Food?.Heals ?? 0f;
    }

    // Food in the bag with nothing edible on the bar is the bag's own mess, and the
    // key reopens it (a screen the story does not hold) instead of walking past the
    // chest with dead hunger bars.
    private bool BotStockWhenReady(Belnozo.Core.StoryBot.BotBrain bot)
    {
        if (_screen != Game.Screen.None || bot.Clock - bot.StockTriedAt < 25.0
            || !_quests.Finished("shipwrecked") || LessonHeld || BagLessonHolds) return false;
        int bar = BotBestMealOnTheBar();
        float barHeals = bar >= 0 ? _player.Hotbar[bar]?.Food?.Heals ?? 0f : -1f;
        // Stocking happens only when the bag's best food heals strictly more than the bar's best,
        // with an empty bar counting as -1 so any food beats it.
        if (BotMealInBag() < 0 || BotMealHeals(BotMealInBag()) <= barHeals
            || BotHostile(BotV(30f)) is not null) return false;
        if (BotMealCell() < 0) return false;
        bot.StockTriedAt = bot.Clock; bot.StockTries++; bot.StockOn = true;
        bot.Want.Taps.Add(Key.Tab);
        BotLog("food in the bag and none on the bar - opening the bag to put it there");
        return true;
    }

    // An empty bar square, else a bar square holding something the bag can hold - and
    // never the one in hand, or the carrier's tool would land in the pack's first square.
    private int BotMealCell()
    {
        for (int c = 0; c < 6; c++)
            if (_player.Hotbar[c] is null) return c;
        // Replacement runs from the last bar square back and never touches food, so an edible item
        // is not pushed back into the bag.
        for (int c = 5; c >= 0; c--)
            if (c != _player.Hotbar.SelectedIndex && _player.Hotbar[c] is { } held
                && !Belnozo.Core.Intro.MealLesson.Edible(held)) return c;
        return -1;
    }

    private void BotStock(Belnozo.Core.StoryBot.BotBrain bot, double age)
    {
        // 0.8 s for the screen to settle and 2.2 s between drags, so one drag lands before the
        // next is judged.
        if (age < 0.8 || bot.Clock - bot.DragAt < 2.2) return;
        int bar = BotBestMealOnTheBar(), square = BotMealInBag(), cell = BotMealCell();
        // Same comparison as the opener; once the bar matches the bag the task ends and the bag
        // closes.
        if (square < 0 || BotMealHeals(square) <= (bar >= 0 ? _player.Hotbar[bar]?.Food?.Heals ?? 0f : -1f))
        {
            bot.StockOn = false;
            BotLog($"the bag: the best food on the bar now (square {bar + 1}, {(bar >= 0 ? _player.Hotbar[bar]?.Id : "none")})");
            BotTapEvery(bot, Key.Escape, 0.5);
            return;
        }
        if (_inventory.SquareCentre(square) is not { } src || _inventory.BarCentre(cell) is not { } dst)
        {
            // Squares not laid out yet are waited on for four seconds before giving up.
            if (age > 4.0) { bot.StockOn = false; BotTapEvery(bot, Key.Escape, 1.0); }
            return;
        }
        bot.DragAt = bot.Clock;
        BotLog($"drag: the meal in bag square {square} to bar square {cell + 1}");
        BotDrag(src, dst);
    }

    // A point unspent with the world quiet and the screen free are pressed into the
    // LEVELS screen, where HEALTH's own + puts them where they were asked to go.
    // Deep behind the ring's stone the host's per-frame budgets do not reach and the
    // press waits in the captain, which is the honest queue (NOTES).
    private bool BotSpendWhenReady(Belnozo.Core.StoryBot.BotBrain bot)
    {
        int unspent = _player.Attributes.Unspent;
        if (unspent <= 0 || _screen != Game.Screen.None
            || bot.Clock - bot.SpendTriedAt < 25.0 || !_player.IsAlive) return false;
        if (StoryScenePlaying || InStoryPhase || BotHostile(BotV(40f)) is not null) return false;
        bot.SpendTriedAt = bot.Clock; bot.SpendOn = true;
        bot.SpendLastUnspent = unspent; bot.SpendUnchanged = 0; bot.SpendRounds++;
        bot.Want.Taps.Add(Key.L);   // the asked-for key, and the net's too - this is the same screen
        BotLog($"attributes: {unspent} points unspent - opening LEVELS (L) to put them into HEALTH "
            + $"(health points now {_player.Attributes.Health}, max health {_player.MaxHealth:F0})");
        return true;
    }

    private void BotSpend(Belnozo.Core.StoryBot.BotBrain bot, double age)
    {
        // The Levels lesson: YOU CAN DO THIS, then the lengthening fades once
        // and the Levels screen opens; and the screen waits on the point
        // running out, which is the book's own count rather than a second too close.
        if (age < 0.8 || bot.Clock - bot.ClickAt < 0.35) return;
        if (_levels.Lesson != null)
        {
            // The button as its frame is drawn: its place losing focus at all
            // is its fade spent, with no exceptions about what counts.
            var (lx, ly, lw, lh) = _levels.LessonButtonForChecks;
            // A zero width means the lesson button is not drawn yet, so the press waits.
            if (lw > 0)
            {
                bot.ClickAt = bot.Clock;
                BotLog("attributes: the levels lesson - pressing GOT IT");
                BotClick(new Vector2(lx + lw * 0.5f, ly + lh * 0.5f));
                return;
            }
        }
        int unspent = _player.Attributes.Unspent;
        // The deltas, the ledger's two readings: a point gone is spent, and four
        // presses running that left the pool as they found it were something
        // else in the way (the ring's read-only menu, spine open).
        if (bot.SpendLastUnspent >= 0 && unspent < bot.SpendLastUnspent)
        { bot.Ledger.Spent(bot.SpendLastUnspent - unspent); bot.SpendLastUnspent = unspent; bot.SpendUnchanged = 0; }
        else if (bot.ClickAt > 0 && bot.Clock - bot.ClickAt >= 0.35 && bot.SpendLastUnspent >= 0
            && unspent >= bot.SpendLastUnspent && unspent > 0)
            if (++bot.SpendUnchanged >= 4) { bot.Ledger.SpendNotTaken(); Leave("the + took nothing four presses running"); return; }
        void Leave(string why)
        { bot.SpendOn = false; BotLog($"attributes: {why} - health points {_player.Attributes.Health}, unspent {_player.Attributes.Unspent}, max health {_player.MaxHealth:F0}");
          if (_screen == Game.Screen.Levels) CloseScreen(); }
        if (unspent <= 0) { Leave("every point spent"); return; }
        if (BotHostile(BotV(30f)) is not null) { Leave("a foe is near - the rest later"); return; }
        // The round gives up after 150 seconds or six without a + beside HEALTH; remaining points
        // wait for the next try 25 seconds on.
        if (age > 150.0) { Leave("a long time at it - the rest later"); return; }
        // A + right by HEALTH's row ON THE SCREEN as drawn - the same block the press
        // routes (a hand-kept constant is where it went before the ring's lines grew to
        // two): points go where they were asked to go, and when the block offers no +
        // beside HEALTH after a few tries the fix is the unlocked set (Levels's
        // predicate is the story's, not the system's), not the clicking.
        if (_levels.PlusCentreForChecks(Attribute.Health) is not { } at)
        { if (age > 6) Leave("no live + beside HEALTH on the screen"); return; }
        // The pool is recorded before each press so the next frame can tell whether it took.
        bot.SpendLastUnspent = unspent;
        bot.ClickAt = bot.Clock;
        BotClick(at);
    }

    // The stronger weapon or piece of armour in the bag for the slot it goes in,
    // and by how much: a piece takes its slot only when it is worth at least a
    // fifth more than what is worn there, or when the slot is empty.
    private (int Index, ItemDefinition Item)? BotWearable()
    {
        (int, ItemDefinition)? best = null;
        float bestGain = 0f;
        for (int i = 0; i < 24; i++)
        {
            var item = _player.Inventory.At(i);
            if (item is null || item.Category is not (ItemCategory.Weapon or ItemCategory.Armour))
                continue;
            // A gear the bot may not put on (skipped below) is nothing to take.
            if (_bot is not null && _bot.WearFailed.GetValueOrDefault(item.Id) >= 3) continue;
            // A piece the player's tier does not allow yet is only remarked on, once,
            // when it would beat what is worn.
            if (!GearTier.Allows(_player, item))
            {
                if (_bot is not null && _player.Equipment.Get(item.Slot) is { } current
                    && BotGearScore(item) >= BotGearScore(current) * 1.2f && _bot.WearSaid.Add(item.Id))
                    BotLog($"gear: {item.Id} is worth {BotGearScore(item):F1} against {BotGearScore(current):F1} worn - but {GearTier.Refusal(item)}");
                continue;
            }
            var worn = _player.Equipment.Get(item.Slot);
            // An empty slot scores 1000 so it always wins; the divisor floor of 0.01 keeps a
            // zero-scored worn piece from dividing by zero.
            float gain = worn is null ? 1000f : BotGearScore(item) / MathF.Max(0.01f, BotGearScore(worn));
            // A worn piece of the other category in the slot blocks the swap, and a gain under 1.2
            // (a fifth better) is not worth it.
            if (worn is not null && (worn.Category != item.Category || gain < 1.2f)) continue;
            if (gain <= bestGain) continue;
            bestGain = gain;
            best = (i, item);
        }
        return best;
    }

    // The one reading of what a weapon is for: its own numbers, a blow at a second.
    internal static string BotBlow(ItemDefinition item)
        => $"{item.Stats.GetValueOrDefault("Damage"):F1} a blow at {item.Stats.GetValueOrDefault("AttackSpeed"):F2} a second";

    // What a piece of gear is worth: a blade by its damage a second, armour by
    // what it keeps off.
    internal static float BotGearScore(ItemDefinition item)
        => item.Category == ItemCategory.Weapon
            ? item.Stats.GetValueOrDefault("Damage") * MathF.Max(0.1f, item.Stats.GetValueOrDefault("AttackSpeed"))
            : item.Stats.GetValueOrDefault("Armour");
}
