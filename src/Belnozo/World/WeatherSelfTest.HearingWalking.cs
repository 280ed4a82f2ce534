/*
 * Self-checks for the SkyCover shelter reading, each returning true or printing one line of
 * explanation and returning false at the first failure. Every check either builds a small voxel
 * scene with Ground and the scene builders (Shed, Hut, Lid, OpenCourt, OpenPostField, LaceRoof)
 * and reads SkyCover.Shelter at a head position, or reads the totals and worst cases that
 * ShippedWalk gathers over the shipped structures. Expected values come either from SkyCover's own
 * column offsets and weights, from the 0.65 over-the-top share, or from a table of recorded
 * readings. The checks share no state beyond what ShippedWalk returns, so they can run in any
 * order.
 */
using System;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    private sealed partial class ShelterChecks
    {
        /// <summary>
        /// Works the over-the-top share back out of the shelter reading in two kinds of scene, then
        /// checks a table of recorded readings; any result more than 0.002 from 0.65 fails.
        /// </summary>
        internal bool ShareMatchesShipped()
        {
            // DiscWeight is the divisor the shelter fraction is taken against, so a shelter
            // difference times disc gives a weight in the same units as ColumnWeight.
            float disc = DiscWeight();
            foreach (int spacing in new[] { 2, 3, 4 })
            {
                float pillarWeight = 0f;
                for (int i = 0; i < SkyCover.ShelterColumns; i++)
                {
                    var (dx, dz) = SkyCover.ColumnOffset(i);
                    // A column counts as a post when 1 + dx and dz are both multiples of spacing,
                    // which places the listener at x 1, z 0 as in the Shelter calls below. C#
                    // keeps the dividend's sign in %, so negative offsets like -3 with spacing 3
                    // still give 0 and are counted.
                    if ((1 + dx) % spacing == 0 && dz % spacing == 0) pillarWeight += SkyCover.ColumnWeight(i);
                }
                // Post tops at 69 and at 67 with the head at 66. The difference between the two
                // readings is the weight of the post columns heard over the top, so dividing it by
                // their full weight gives the share. For example, posts worth a tenth of the disc
                // that read 0.065 apart give 0.065 * disc / (0.1 * disc) = 0.65.
                float pillars = SkyCover.Shelter(OpenPostField(spacing, 69), 1, 66, 0);
                float crates = SkyCover.Shelter(OpenPostField(spacing, 67), 1, 66, 0);
                float share = (pillars - crates) * disc / pillarWeight;
                if (MathF.Abs(share - 0.65f) > 0.002f)
                {
                    Console.WriteLine($"    a grove of pillars {spacing} voxels apart reads {pillars:0.000} and the same lattice at crate height {crates:0.000}, and the only difference between them is the rain landing on the crates' tops; that puts the over-the-top share at {share:0.000}, where {0.65f:0.000} is what this game ships");
                    return false;
                }
            }

            foreach (int across in new[] { 7, 11, 17, 25 })
            {
                WallRing ring;
                // Integer division sets the ring's half-width: 7 across gives a wall at 3, 25
                // gives 12.
                ring.wall = across / 2;
                float open = 0f, overTop = 0f, nearAll = 0f, nearHeard = 0f;
                for (int i = 0; i < SkyCover.ShelterColumns; i++)
                {
                    var (dx, dz) = SkyCover.ColumnOffset(i);
                    float weight = SkyCover.ColumnWeight(i);
                    bool behindWall = false;
                    // A column is behind the wall if any cell SightLine yields for it lies on the
                    // ring, as OnWall judges it.
                    foreach (var (sx, sz) in SightLine(dx, dz)) behindWall |= OnWall(sx, sz, ring.wall);
                    // Columns on the wall itself are solid above the head and add neither open nor
                    // over-the-top weight.
                    if (OnWall(dx, dz, ring.wall)) continue;
                    if (behindWall) overTop += weight;
                    else open += weight;
                    // Only unscreened columns within three voxels (dx² + dz² up to 9) feed the
                    // loudness ratio.
                    if (dx * dx + dz * dz <= 9 && !behindWall)
                    {
                        nearAll += Loudness(dx, dz);
                        nearHeard += Loudness(dx, dz);
                    }
                }
                float yard = SkyCover.Shelter(OpenCourt(across), 0, 66, 0);
                float heardRatio = nearHeard / nearAll;
                // (1 - yard) * disc is the weight the yard leaves heard; taking away the open
                // columns, heard whole, leaves what the wall-screened columns contribute, and
                // dividing by their weight (scaled by the ratio) gives the share.
                float share = ((1f - yard) * disc - open) / (heardRatio * overTop);
                if (MathF.Abs(share - 0.65f) > 0.002f)
                {
                    Console.WriteLine($"    a roofless walled yard {across} across reads {yard:0.000} sheltered, which with the rain inside its walls heard whole and the rain outside them heard over the top puts the share at {share:0.000}; {0.65f:0.000} is what this game ships");
                    return false;
                }
            }

            // Recorded readings for fixed scenes; when one moves, the scenes above no longer
            // confirm it, so a person has to judge the new value.
            var scenes = new (string Name, float Reads, float Written)[]
            {
                ("an open field", SkyCover.Shelter(new Ground(63), 0, 66, 0), 0f),
                ("a roofless walled ruin 3 across", SkyCover.Shelter(OpenCourt(3), 0, 66, 0), 0.328f),
                ("a roofless walled ruin 11 across", SkyCover.Shelter(OpenCourt(11), 0, 66, 0), 0.302f),
                ("a roofless walled ruin 25 across", SkyCover.Shelter(OpenCourt(25), 0, 66, 0), 0.14f),
                ("a field of shoulder-high crates a metre apart", SkyCover.Shelter(OpenPostField(2, 67), 1, 66, 0), 0.28f),
                ("a grove of six-metre pillars a metre apart", SkyCover.Shelter(OpenPostField(2, 69), 1, 66, 0), 0.424f),
                ("a bandstand 13 across", SkyCover.Shelter(Lid(63, 66, 6, 5, BlockType.Plank), 0, 66, 0), 0.361f),
                ("an open-sided barn 25 across", SkyCover.Shelter(Lid(63, 66, 12, 5, BlockType.Plank), 0, 66, 0), 0.83f),
            };
            foreach (var (name, reads, written) in scenes)
            {
                // Written as a negated <= so a NaN reading fails here rather than slipping past a
                // > test.
                if (!(MathF.Abs(reads - written) <= 0.003f))
                {
                    Console.WriteLine($"    {name} now reads {reads:0.000} sheltered against the {written:0.000} written down here; the scene table has moved and a person has to say whether the new one is right");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that a market stall's counter boards do not hide rain, then that the walk found
        /// no cell over-sheltered from near, unscreened rain.
        /// </summary>
        internal bool StallIsHeardOpen()
        {
            Ground stall = new Ground(63);
            for (int z = -2; z <= 2; z++)
            {
                for (int x = -2; x <= 2; x++)
                {
                    // Boards at head height 66 run only round the edge ring (|x| or |z| equal to
                    // 2); the red awning at 67 covers the whole 5 by 5.
                    if (Math.Abs(x) == 2 || Math.Abs(z) == 2) stall.Put(x, 66, z, BlockType.DarkPlank);
                    stall.Put(x, 67, z, BlockType.AwningRed);
                }
            }
            float disc = DiscWeight();
            float covered = 0f;
            for (int i = 0; i < SkyCover.ShelterColumns; i++)
            {
                var (dx, dz) = SkyCover.ColumnOffset(i);
                // Only the inner 3 by 3 columns count as silent in the expected value; the edge
                // ring, where the boards stand, is left out of it.
                if (Math.Abs(dx) < 2 && Math.Abs(dz) < 2) covered += SkyCover.ColumnWeight(i);
            }
            float head = SkyCover.Shelter(stall, 0, 66, 0);
            float due = covered / disc;
            if (MathF.Abs(head - due) > 0.001f)
            {
                Console.WriteLine($"    standing with the ears level with a stall's counter, open sky and falling rain a metre away on every side, the head reads {head:0.000} sheltered, where the rule's own sentence - a board screens nothing, so only the columns the awning covers are silent - puts it at {due:0.000}");
                return false;
            }
            // Even with the boards, a stall must stay at or below 0.75 sheltered.
            if (head >= 1f || head > 0.75f)
            {
                Console.WriteLine($"    standing with the ears level with a stall's counter the head reads {head:0.000} sheltered; a board you hear under is not a wall and this is a market, not a dungeon");
                return false;
            }
            Walked walk = ShippedWalk();
            // Fewer than 500 cells or jump apexes with unscreened rain near them is too small a
            // sample for the WorstUnheard bar to mean anything.
            if (walk.Owing < 500)
            {
                Console.WriteLine($"    only {walk.Owing} cells and jump apexes in the library had any unscreened rain near them at all, so nothing below was measured");
                return false;
            }
            // Any shelter above what the rule leaves, past a 0.0001 rounding margin, fails.
            if (walk.WorstUnheard > 0.0001f)
            {
                Console.WriteLine($"    {walk.UnheardAt}, which is {walk.WorstUnheard:0.000} more shelter than the rule leaves it; rain that near with nothing at all between it and the ears is heard straight and in full");
                return false;
            }
            return true;
        }

        internal bool DungeonRoomsAreInside()
        {
            Walked walk = ShippedWalk();
            // The room bar is only meaningful once the walk has covered at least one POI site and
            // ten dungeon rooms.
            if (walk.Sites < 1 || walk.Rooms < 10)
            {
                Console.WriteLine($"    the walk covered {walk.Sites} POI sites and {walk.Rooms} dungeon rooms; the game ships more than that, so nothing here was measured");
                return false;
            }
            // LoudestRoomCell is compared as the lowest shelter over all room cells, so every cell
            // of every room must read fully inside.
            if (walk.LoudestRoomCell < 1f)
            {
                Console.WriteLine($"    the quietest cell of any shipped dungeon room reads {walk.LoudestRoomCell:0.000} sheltered, at {walk.RoomCellAt}; a sealed stone shell with rock all round it is fully inside at every cell of it");
                return false;
            }
            return true;
        }

        internal bool WalkingHasNoCliffs()
        {
            float allowance = StrideAllowance;
            Walked walk = ShippedWalk();
            // Feet stand at 64 on a block at 63, so the ears sit at the floor of 64 +
            // Player.Height; a height of 1.8 would give 65. The walk must agree on this and have
            // at least a body's height of clear air, or it samples the wrong cells.
            int ears = (int)MathF.Floor(64f + Player.Height);
            if (63 + walk.EarsAbove != ears || walk.ClearAbove < Player.Height)
            {
                Console.WriteLine($"    standing on a block at 63 the walk reads the grade at {63 + walk.EarsAbove} over {walk.ClearAbove} voxels of clear air; the keeper reads a {Player.Height:0.0} voxel body's ears at {ears}, so this walk is measuring cells nobody stands in");
                return false;
            }
            // Minimum coverage counts; below any of them the walk is not over the shipped library
            // and its worst cases prove nothing.
            if (StructureLibrary.All.Count < 40 || walk.Cells < 10000 || walk.Roofed < 1000 || walk.Steps < 1000 || walk.Buildings < 40 || walk.Sites < 1 || walk.Rooms < 10)
            {
                Console.WriteLine($"    the walk covered {walk.Cells} standable cells, {walk.Roofed} of them under a roof, with {walk.Steps} strides onto a block among them, over {walk.Buildings} shipped buildings, {walk.Sites} POI sites and {walk.Rooms} dungeon rooms; that is not what the game ships, so nothing below was measured");
                return false;
            }
            // StrideAllowance is how far the grade may move in FadeSeconds, so a larger jump in
            // one level voxel is heard as a cliff.
            if (walk.WorstFlat > allowance)
            {
                Console.WriteLine($"    {walk.FlatAt} moved the grade {walk.WorstFlat:0.000} in one voxel of level walking; {allowance:0.000} is as far as the travel carries it in {FadeSeconds:0.00}s, so that is a cliff");
                return false;
            }

            // The hut with its door open; walking from z 4 out through the door to z -14 reads one
            // voxel at a time.
            Ground hut = Hut(63, 66, 5, 69, true, BlockType.ShingleDark, BlockType.Plaster);
            float previous = SkyCover.Shelter(hut, 0, 66, 4);
            float worst = 0f;
            int worstZ = 4;
            for (int z = 3; z >= -14; z--)
            {
                float here = SkyCover.Shelter(hut, 0, 66, z);
                // Each move is charged to the cell stepped onto, so worstZ names the destination
                // of the worst step.
                if (MathF.Abs(here - previous) > worst)
                {
                    worst = MathF.Abs(here - previous);
                    worstZ = z;
                }
                previous = here;
            }
            if (worst > allowance)
            {
                Console.WriteLine($"    walking out of the door the grade moved {worst:0.000} in the single voxel step onto z {worstZ}; that is a cliff, not a slope");
                return false;
            }

            foreach (int across in new[] { 9, 13, 17 })
            {
                // Integer half-width: 9, 13 and 17 give walls at ±4, ±6 and ±8.
                int half = across / 2;
                Ground yard = new Ground(63);
                for (int y = 64; y <= 69; y++)
                {
                    for (int side = -half; side <= half; side++)
                    {
                        yard.Put(side, y, -half, BlockType.Plaster);
                        yard.Put(side, y, half, BlockType.Plaster);
                        yard.Put(-half, y, side, BlockType.Plaster);
                        yard.Put(half, y, side, BlockType.Plaster);
                    }
                }
                // The shingle lid at 69 covers only z from -half to 0, so the walk crosses the
                // roof edge halfway.
                for (int z = -half; z <= 0; z++)
                {
                    for (int x = -half; x <= half; x++) yard.Put(x, 69, z, BlockType.ShingleDark);
                }

                // The walk keeps one voxel in from each wall, from -half + 1 to half - 1, so the
                // walls themselves are never stood in.
                float last = SkyCover.Shelter(yard, 0, 66, -half + 1);
                float highest = last;
                float lowest = last;
                float largestMove = 0f;
                int moveZ = 0;
                for (int z = -half + 2; z <= half - 1; z++)
                {
                    float here = SkyCover.Shelter(yard, 0, 66, z);
                    highest = MathF.Max(highest, here);
                    lowest = MathF.Min(lowest, here);
                    if (MathF.Abs(here - last) > largestMove)
                    {
                        largestMove = MathF.Abs(here - last);
                        moveZ = z;
                    }
                    last = here;
                }
                // Unless the walk reaches at least 0.75 under the roof and drops to 0.55 or less
                // in the open, it never crossed the edge and the step bar would pass trivially.
                if (highest < 0.75f || lowest > 0.55f)
                {
                    Console.WriteLine($"    walking out from under the half roof of a yard {across} across the grade only ran {lowest:0.000} to {highest:0.000}; that never crossed the roof edge, so nothing was measured");
                    return false;
                }
                if (largestMove > allowance)
                {
                    Console.WriteLine($"    walking out from under the half roof of a yard {across} across the grade moved {largestMove:0.000} in the single voxel step onto z {moveZ}; that is a cliff, not a slope");
                    return false;
                }
            }
            return true;
        }

        internal bool StridesAreNoGates()
        {
            // A column moving from heard straight to heard over the top changes by 1 - 0.65 = 0.35
            // of its weight, the most a doorway can account for beyond the disc's own change.
            float gateAllowance = 1f - 0.65f;
            Walked walk = ShippedWalk();
            // Below 1000 weighed steps or 1000 strides the gate and stride worst cases are not
            // trusted.
            if (walk.Weighed < 1000 || walk.Steps < 1000)
            {
                Console.WriteLine($"    the walk found {walk.Steps} strides onto a block and weighed {walk.Weighed} steps against the world; its worst step was {walk.WorstFlat:0.000} flat and {walk.WorstStep:0.000} onto a block, so nothing here was measured");
                return false;
            }
            if (walk.WorstGate > gateAllowance)
            {
                Console.WriteLine($"    {walk.GateAt} moved the grade {walk.WorstGate:0.000} further than the disc round the head changed; a column sliding between heard straight and heard over the top can only account for {gateAllowance:0.000}, so that much of the move is a gate and not a doorway");
                return false;
            }
            // A stride onto a block moves the ears up and along, and is held to the same
            // StrideAllowance as level walking.
            if (walk.WorstStep > StrideAllowance)
            {
                Console.WriteLine($"    {walk.StepAt} moved the grade {walk.WorstStep:0.000} in one stride onto a block; {StrideAllowance:0.000} is as far as the travel carries it in {FadeSeconds:0.00}s, so that is a cliff");
                return false;
            }
            return true;
        }

        internal bool JumpsFindNoMoreWorld()
        {
            Walked walk = ShippedWalk();
            // Under 1000 cells a body could rise a voxel in, the jump bars below are not trusted.
            if (walk.Jumps < 1000)
            {
                Console.WriteLine($"    the walk found {walk.Jumps} cells a body could rise a voxel in, over {StructureLibrary.All.Count} shipped buildings; that is not the library, so nothing below was measured");
                return false;
            }
            // A cell with open sky all round may read at most 0.5 sheltered whether the body
            // jumped into it or stands there.
            if (walk.LoudestJumpedInto > 0.5f)
            {
                Console.WriteLine($"    {walk.JumpedIntoAt} lands under open sky with open sky all round it, and {walk.LoudestJumpedInto:0.000} of the rain that falls round it goes unheard; {0.5f:0.000} is as much as the outdoors may claim, jumped into or stood in");
                return false;
            }
            // Rising from cover into open rain may buy at most 0.1, the head's own column.
            if (walk.WorstRiseIntoRain > 0.1f)
            {
                Console.WriteLine($"    {walk.RiseIntoRainAt}, so leaving cover for the open rain bought {walk.WorstRiseIntoRain:0.000} of shelter; the head's own column is worth {0.1f:0.000}, and rising into the rain may not buy more than that");
                return false;
            }
            if (walk.WorstUp > StrideAllowance)
            {
                Console.WriteLine($"    {walk.UpAt} moved the grade {walk.WorstUp:0.000} on a single voxel of head rise; a stride carrying the ears a voxel up AND a voxel along may only move it {StrideAllowance:0.000}, so a jump on the spot has found more world than a stride can");
                return false;
            }
            // 3 is the rate this check uses for the rain bed's travel per second; below 1 the jump
            // is over before the fade could cross the whole 0 to 1 range, and the rise check would
            // need its own bar.
            float travelled = 3f * JumpSecondsAboveAVoxel();
            if (travelled < 1f)
            {
                Console.WriteLine($"    a jump holds the ears a voxel up for {JumpSecondsAboveAVoxel():0.000}s and the rain bed travels {travelled:0.000} in that time, which no longer covers the whole range of the grade; a jump can outrun the ear now, so its worst rise of {walk.WorstUp:0.000} at {walk.UpAt} needs a bar of its own again");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that column weights fall off with distance and that the nearest rain weighs at
        /// least twice the farthest.
        /// </summary>
        internal bool NearerRainWeighsMore()
        {
            float nearest = 0f;
            float farthest = float.MaxValue;
            float lastDistance = -1f;
            // Starts at 1, so column 0 is neither the nearest sample nor a neighbour in the
            // ordering check.
            for (int i = 1; i < SkyCover.ShelterColumns; i++)
            {
                var (dx, dz) = SkyCover.ColumnOffset(i);
                float weight = SkyCover.ColumnWeight(i);
                float distance = MathF.Sqrt(dx * dx + dz * dz);
                // nearest is the largest weight within one voxel; farthest the smallest at 16
                // voxels or more. With no column at 16 or beyond, farthest stays at
                // float.MaxValue, doubling it overflows to infinity, and the ratio check below
                // fails.
                if (distance <= 1.001f) nearest = MathF.Max(nearest, weight);
                if (distance >= 15.999f) farthest = MathF.Min(farthest, weight);
                // A column nearer than the last one counted is skipped, so only the forward run of
                // distances is compared.
                if (distance < lastDistance - 0.001f) continue;
                // A weight more than 1e-6 above the previous index's weight, at a strictly greater
                // distance, breaks the fall-off.
                if (lastDistance >= 0f && weight > SkyCover.ColumnWeight(i - 1) + 1e-06f && distance > lastDistance + 0.001f)
                {
                    Console.WriteLine($"    the column {dx},{dz} stands {distance:0.00} voxels out and is weighed {weight:0.0000}, more than the nearer column before it at {SkyCover.ColumnWeight(i - 1):0.0000}");
                    return false;
                }
                lastDistance = distance;
            }
            if (nearest < farthest * 2f)
            {
                Console.WriteLine($"    rain one voxel from the ears is weighed {nearest:0.0000} and rain at the edge of the reach {farthest:0.0000}; nearer rain must be worth at least {2f:0.0} times as much");
                return false;
            }
            return true;
        }

        internal bool RoofHolesAreHeard()
        {
            foreach (int half in new[] { 2, 3, 5, 8, 12, 20 })
            {
                // Walls of height 3 from floor 63, roof at 69; removing the tile over the head
                // opens exactly one roof column.
                Ground room = Shed(63, 66, 3, half);
                room.Put(0, 69, 0, BlockType.Air);
                float head = SkyCover.Shelter(room, 0, 66, 0);
                float due = ExpectedHoleShelter(half);
                if (MathF.Abs(head - due) > 0.001f)
                {
                    Console.WriteLine($"    with one tile missing over the head in a room {2 * half + 1} across the head reads {head:0.000} sheltered, where the rule's own sentence - the hole heard in full, the walls hiding the rest, the lid one column of the near disc open - puts it at {due:0.000}");
                    return false;
                }
            }

            // Half-width 20 is wider than the reach, so the whole disc is roofed and a sound roof
            // must read 1.
            Ground shed = Shed(63, 66, 3, 20);
            if (SkyCover.Shelter(shed, 0, 66, 0) < 1f)
            {
                Console.WriteLine("    the shed with its roof whole did not read as a room, so nothing below proves anything");
                return false;
            }
            shed.Put(0, 69, 0, BlockType.Air);
            float under = SkyCover.Shelter(shed, 0, 66, 0);
            float aside = SkyCover.Shelter(shed, 1, 66, 0);
            // Each probe restores the roof before the next so every reading starts from the whole
            // shed.
            shed.Put(0, 69, 0, BlockType.Plank);
            // One missing tile over the head costs the head's own share, so 0.9 within 0.02 is
            // due.
            if (MathF.Abs(under - 0.9f) > 0.02f)
            {
                Console.WriteLine($"    standing under one missing roof tile the head reads {under:0.000} sheltered; the tile is worth the head's own share, so {0.9f:0.000} was due");
                return false;
            }
            if (aside < 0.99f || aside >= 1f)
            {
                Console.WriteLine($"    a voxel aside from the same hole the head reads {aside:0.000} sheltered; over 0.990 and under fully inside was due");
                return false;
            }

            for (int z = -1; z <= 1; z++)
            {
                for (int x = -1; x <= 1; x++) shed.Put(x, 69, z, BlockType.Air);
            }
            float underTear = SkyCover.Shelter(shed, 0, 66, 0);
            float besideTear = SkyCover.Shelter(shed, 4, 66, 0);
            for (int z = -1; z <= 1; z++)
            {
                for (int x = -1; x <= 1; x++) shed.Put(x, 69, z, BlockType.Plank);
            }
            // A 3 by 3 tear over the head must read between 0.8 and 0.93, and two metres to the
            // side must read higher but still below 1.
            if (underTear < 0.8f || underTear > 0.93f || besideTear <= underTear || besideTear >= 1f)
            {
                Console.WriteLine($"    under a three by three tear the head reads {underTear:0.000} and two metres aside {besideTear:0.000}; between 0.800 and 0.930, then higher and still short of fully inside, was due");
                return false;
            }

            // Opens each disc column's roof tile in turn: every hole must be heard (below 1), and
            // none may weigh more than the head's own column, so the reading stays at 0.85 or
            // above (0.84999996f is the float just under it).
            for (int i = 0; i < SkyCover.ShelterColumns; i++)
            {
                var (dx, dz) = SkyCover.ColumnOffset(i);
                shed.Put(dx, 69, dz, BlockType.Air);
                float head = SkyCover.Shelter(shed, 0, 66, 0);
                shed.Put(dx, 69, dz, BlockType.Plank);
                if (head >= 1f)
                {
                    Console.WriteLine($"    a hole in the roof at {dx},{dz} left the room reading fully inside: that column is not weighed at all");
                    return false;
                }
                if (head < 0.84999996f)
                {
                    Console.WriteLine($"    a hole in the roof at {dx},{dz} took the room to {head:0.000} sheltered; in a room wider than the whole reach one hole may not be worth more than the head's own column");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks a lace roof whose holes all lie off the eight compass spokes: every spoke cell
        /// out to 16 is roofed, yet the reading must fall between 0.1 and 0.4.
        /// </summary>
        internal bool LaceRoofIsMostlyOpen()
        {
            Ground lace = LaceRoof(63, 66, 3, 20);
            var spokes = new (int X, int Z)[] { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };
            foreach (var (sx, sz) in spokes)
            {
                for (int step = 0; step <= 16; step++)
                {
                    // Any hole on a spoke means a walk along the eight directions would have seen
                    // it, so the scene would not test off-spoke columns.
                    if (!SkyCover.Roofed(lace, sx * step, 66, sz * step))
                    {
                        Console.WriteLine($"    the lace roof has a hole on the spoke {sx},{sz} at step {step}, so it is not the pattern an eight-way walk would have missed");
                        return false;
                    }
                }
            }
            float head = SkyCover.Shelter(lace, 0, 66, 0);
            if (head < 0.1f || head > 0.4f)
            {
                Console.WriteLine($"    under a roof of lace the head reads {head:0.000} sheltered; between 0.100 and 0.400 was due, because most of the sky round it is open");
                return false;
            }
            return true;
        }

        internal bool GuessHoldsInEveryScene()
        {
            GuessScratch scratch;
            // One verdict buffer of ShelterColumns entries is reused by every WalkReadsRoofs call
            // below.
            scratch.seen = new ColumnVerdict[SkyCover.ShelterColumns];

            Ground holed = Shed(63, 66, 3, 20);
            holed.Put(6, 69, 0, BlockType.Air);
            Ground torn = Shed(63, 66, 3, 20);
            for (int z = 4; z <= 6; z++)
            {
                for (int x = 4; x <= 6; x++) torn.Put(x, 69, z, BlockType.Air);
            }

            var scenes = new (string Name, Ground Ground, int X, int Z)[]
            {
                ("a roof of lace", LaceRoof(63, 66, 3, 20), 0, 0),
                ("a shed with one hole two metres out", holed, 0, 0),
                ("a shed with a tear off to one corner", torn, 0, 0),
                ("a bandstand", Lid(63, 66, 6, 5, BlockType.Plank), 0, 0),
                ("an open-sided barn", Lid(63, 66, 12, 5, BlockType.Plank), 0, 0),
                ("a room with its door open", Hut(63, 66, 5, 69, true, BlockType.ShingleDark, BlockType.Plaster), 0, 0),
                ("an open field", new Ground(63), 0, 0),
                ("a shut room", Hut(63, 66, 5, 69, false, BlockType.ShingleDark, BlockType.Plaster), 0, 0),
            };
            foreach (var (name, ground, x, z) in scenes)
            {
                if (!WalkReadsRoofs(name, ground, x, 66, z, scratch.seen)) return false;
            }

            if (!StructureLibrary.All.TryGetValue("ruined_town_hall", out StructureDefinition hall))
            {
                Console.WriteLine("    the shipped ruined_town_hall is gone, so the cell the guess was measured wrong at is not being read");
                return false;
            }
            Yard stamped = Stamp(hall, 63, 3);
            (int X, int Y, int Z)? found = null;
            // Scans y, then z, then x and stops at the first match; each loop's condition tests
            // found so all three stop together.
            for (int y = 66; y <= 64 + hall.SizeY && !found.HasValue; y++)
            {
                for (int z = 0; z < hall.SizeZ && !found.HasValue; z++)
                {
                    for (int x = 0; x < hall.SizeX && !found.HasValue; x++)
                    {
                        // Standable means the cell and the one below it are not solid and the one
                        // two below is.
                        bool standable = !Blocks.IsSolid(stamped.GetBlock(x, y, z))
                            && !Blocks.IsSolid(stamped.GetBlock(x, y - 1, z))
                            && Blocks.IsSolid(stamped.GetBlock(x, y - 2, z));
                        // Only roofed cells are of interest: the guess is tried where the head is
                        // covered.
                        if (!standable || !SkyCover.Roofed(stamped, x, y, z)) continue;
                        bool seesSky = false;
                        for (int i = 0; i < SkyCover.ShelterColumns && !seesSky; i++)
                        {
                            var (dx, dz) = SkyCover.ColumnOffset(i);
                            // Stops at the first disc column whose cell at the same height is not
                            // roofed.
                            seesSky = !SkyCover.Roofed(stamped, x + dx, y, z + dz);
                        }
                        // The chosen cell must see open sky somewhere in the disc and still read
                        // 0.85 or more, so the room verdict rests on the off-head columns.
                        if (seesSky && SkyCover.Shelter(stamped, x, y, z) >= 0.85f) found = (x, y, z);
                    }
                }
            }
            if (!found.HasValue)
            {
                Console.WriteLine("    the shipped ruined_town_hall has no roofed cell with open sky a few metres off it that reads as a room, so the guess has nothing to be tried on");
                return false;
            }
            var cell = found.Value;
            return WalkReadsRoofs($"ruined_town_hall at {cell.X},{cell.Y},{cell.Z}", stamped, cell.X, cell.Y, cell.Z, scratch.seen);
        }
    }
}
