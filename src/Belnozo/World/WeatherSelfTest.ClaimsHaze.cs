using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    /// <summary>
    /// Cells the winds tore stay in the ledger: ten seconds with nothing due walk none of it, and past the repair window the ledger is walked
    /// again and cells come back.
    /// </summary>
    internal static bool WhatAWeatherClaimedThePlayerHasNotCancelled()
    {
        Ground ground = new(63);
        WeatherScars scars = new(ground, 4500);
        float repair = WeatherTuning.Current.TornadoRepairSeconds;

        List<(int X, int Y, int Z, BlockType Type)> rip = TornadoBite.Cells(ground, (_, _, _) => false, (_, _) => false, 16, 16, 63,
            12, 500, 2, new Random(21));
        scars.Tear(rip.Take(300).ToList(), repair, null);
        long walked = scars.CellsWalked;

        // Ten seconds elapse with nothing due, so the ledger is not walked once.
        for (int frame = 0; frame < 600; frame++)
        {
            scars.Update(1f / 60f);
        }
        if (scars.CellsWalked != walked)
        {
            Console.WriteLine($"    ten seconds with nothing due walked {scars.CellsWalked - walked} entries of a {scars.Count}-cell ledger");
            return false;
        }

        // Past the window the ledger is walked and cells come back.
        scars.Update(repair + 1f);
        // A count still at 300 means nothing was restored, even if the ledger was walked.
        if (scars.CellsWalked <= walked || scars.Count == 300)
        {
            Console.WriteLine($"    past the window the ledger walked {scars.CellsWalked - walked} entries and still holds {scars.Count}: it had stopped looking altogether");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Lightning is an outdoor event: no flash mutates a dungeon's light or fog, and the storm's overworld weather is not composed onto the air
    /// of a player under a roof.
    /// </summary>
    internal static bool TheStormsFlashDoesNotReachAPlayerUnderARoofOrTheirAir()
    {
        WeatherKeeper keeper = new(new Ground(64) { PendingJobs = 0 }, new Random(88), WeatherTerrain.Level(Biome.Plains, 64));
        Player player = new() { Position = new Vector3(0.5f, 65f, 0.5f) };
        BiomeAtmosphere air = BiomeAirs.Get(Biome.Plains).Surface;
        keeper.Summon(WeatherKind.LightningStorm, player.Position, Vector3.UnitX);

        // Twenty seconds, 1200 frames, must bring the storm to full strength of at least 0.999
        // before any flash is tested.
        for (int frame = 0; frame < 1200; frame++)
        {
            keeper.Update(1f / 60f, player, null, inDungeon: false, player.Position);
        }
        // This is a precondition. If the storm did not change the open air, an unchanged air under
        // a roof would prove nothing.
        if (keeper.Strength < 0.999f || keeper.Compose(air, GraphicsTuning.Current, 300f).Equals(air))
        {
            Console.WriteLine($"    above ground the storm stands at strength {keeper.Strength:0.000} and changes nothing about the air, so the check proves nothing");
            return false;
        }

        keeper.NoteBiomeFlash();
        keeper.Update(1f / 60f, player, null, false, player.Position);
        if (!keeper.Striking || keeper.LightGain <= 1f || keeper.FogGain <= 1f)
        {
            Console.WriteLine($"    a strike above ground lit the world by {keeper.LightGain:0.00}; without a flash to gate there is nothing to prove");
            return false;
        }

        bool struck = false;
        for (int frame = 0; frame < 1200; frame++)
        {
            // A flash is asked for once a second, every 60 frames, for the whole twenty seconds
            // under the roof.
            if (frame % 60 == 0)
            {
                keeper.NoteBiomeFlash();
            }
            keeper.Update(1f / 60f, player, null, inDungeon: true, player.Position);
            struck |= keeper.Striking;
            // The gains are compared exactly against 1. Any change at all under the roof fails.
            if (keeper.LightGain != 1f || keeper.FogGain != 1f)
            {
                Console.WriteLine($"    a strike overhead lit the dungeon by {keeper.LightGain:0.00} and fogged it by {keeper.FogGain:0.00}");
                return false;
            }
            if (!keeper.Compose(air, GraphicsTuning.Current, 300f).Equals(air))
            {
                Console.WriteLine("    the storm's air was composed onto a player under a dungeon roof");
                return false;
            }
        }
        // If no strike fired under the roof, nothing was gated, so the check fails rather than
        // passing empty.
        if (!struck)
        {
            Console.WriteLine("    twenty seconds of a lightning storm never struck, so the flash proved nothing");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A drop under a lid is not drawn, one under the open sky or above the lid is; the cache knows at most its budget of cells a frame, and a lid
    /// that is taken away stops sheltering the cells under it.
    /// </summary>
    internal static bool PrecipitationStopsAtTheRoofOfTheCellBelowIt()
    {
        Ground ground = new(64);
        int youngest = 66 + WorldScale.ToVoxelsInt(WeatherTuning.Current.PrecipTopMetres);

        // A stone lid at height 80 over the cells at the origin.
        for (int y = 0; y <= 20; y++)
        {
            for (int x = 0; x <= 20; x++)
            {
                // The lid is a 21 by 21 slab of stone at height 80.
                ground.Put(x, 80, y, BlockType.Stone);
            }
        }

        RoofCache cache = new();
        cache.BeginFrame(ground, 66, youngest, 0, 0, 40);

        if (cache.Falls(0, 0, 70f))
        {
            Console.WriteLine("    a drop under the lid was drawn");
            return false;
        }
        if (!cache.Falls(60, 60, 70f))
        {
            Console.WriteLine("    a drop under the open sky was not drawn");
            return false;
        }
        if (!cache.Falls(0, 0, 84f))
        {
            // At 84 the drop is above the lid at 80, so the lid must not stop it.
            Console.WriteLine("    a drop ABOVE the lid was stopped by it");
            return false;
        }

        // And the allowance is AN allowance: over it the ground itself is drawn down to, so a lookup that is not in it never waits, it falls through.
        for (int i = 0; i < 192 * 4 && cache.Count < 192; i++)
        {
            cache.Falls(100 + i, 100, 70f);
        }
        // The loop is capped at four times the budget, so it ends even if the cache never reaches
        // 192.
        if (cache.Count != 192)
        {
            Console.WriteLine($"    one frame left {cache.Count} cells known; the budget is 192");
            return false;
        }
        // The cell at 1,1 is under the lid. Past the budget it still reports a fall, which shows
        // it was not walked.
        if (!cache.Falls(1, 1, 70f))
        {
            Console.WriteLine("    a cell asked for past the budget of 192 was walked anyway");
            return false;
        }
        cache.EndFrame();

        // And a lid that is taken away has to take the stop with it: the cell is looked at again, and falls.
        for (int y = 0; y <= 20; y++)
        {
            for (int x = 0; x <= 20; x++)
            {
                ground.Put(x, 80, y, BlockType.Air);
            }
        }
        int frames = 0;
        bool fell = false;
        // The loop allows up to 60 frames, one second at 60 a second, for the removed lid to stop
        // sheltering.
        while (frames++ < 60 && !fell)
        {
            cache.BeginFrame(ground, 66, youngest, 0, 0, 40);
            fell = cache.Falls(0, 0, 70f);
            cache.EndFrame();
        }
        if (!fell)
        {
            Console.WriteLine("    a second after the lid was taken away the cell was still sheltered");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The ground the haze is measured from is read a budget of 512 columns a frame, nearest the eye first, and fills its 128 by 128 window
    /// within a few frames; a step reads only the new row, and after a teleport every cell not yet read holds the sentinel rather than old ground.
    /// </summary>
    internal static bool TheGroundIsMeasuredASlotInTheBudgetEveryFrameAndCompleteWithinAWindowOfIt()
    {
        CountingGround counter = new();
        counter.calls = 0;

        GroundHazeGrid grid = new();
        float eyeX = 0.5f;
        float eyeZ = 0.5f;
        grid.Update(eyeX, eyeZ, counter.Read, 40, 512);
        // The first frame must spend exactly the budget of 512 reads, no fewer and no more.
        if (counter.calls != 512)
        {
            Console.WriteLine($"    the first frame read {counter.calls} heights; the budget is 512");
            return false;
        }
        for (int row = -11; row <= 11; row++)
        {
            for (int column = -11; column <= 11; column++)
            {
                // At most 11 cells from the eye, the disc holds about π * 121 ≈ 380 cells, which
                // is under the 512 budget. If the nearest cells are read first, every one of them
                // is read on the first frame.
                if (column * column + row * row <= 121 && !grid.Holds(column, row))
                {
                    Console.WriteLine($"    after the first frame the cell {column},{row} metres from the eye is not read, with the budget spent further out");
                    return false;
                }
            }
        }
        if (!grid.Knows(eyeX, eyeZ))
        {
            Console.WriteLine("    after the first frame the ground under the eye is still unknown");
            return false;
        }
        int frames = 1;
        // The 100-frame cap stops the loop if the grid never reports itself complete.
        while (!grid.Complete && frames < 100)
        {
            grid.Update(eyeX, eyeZ, counter.Read, 40, 512);
            frames++;
        }
        // The window holds 128 * 128 = 16384 cells. Filling it must take exactly that many reads,
        // so no cell is read twice. At 512 a frame that is at least 32 frames.
        int perWindow = 128 * 128;
        if (!grid.Complete || counter.calls != perWindow)
        {
            Console.WriteLine($"    the window took {counter.calls} reads over {frames} frames and is {(grid.Complete ? "" : "not ")}complete; {perWindow} reads fill it");
            return false;
        }
        for (int sampleZ = -60; sampleZ <= 60; sampleZ += 7)
        {
            for (int sampleX = -60; sampleX <= 60; sampleX += 5)
            {
                // This is the centre of cell n in voxels. For cell 3 it is (3 + 0.5) * 2 = 7. One
                // voxel further, at x + 1, lies the border with the next cell, where the height
                // must be the average of the two cells.
                float x = (sampleX + 0.5f) * 2f;
                float z = (sampleZ + 0.5f) * 2f;
                // A cell is two voxels wide, so cell n is read at its centre voxel 2n + 1. The
                // read is clamped up to level 40 and lifted by one, so ground at 12 becomes
                // max(12, 40) + 1 = 41, which is the value line 303 expects.
                float under = Math.Max((int)RelaySurface(sampleX * 2 + 1, sampleZ * 2 + 1), 40) + 1f;
                float between = grid.HeightAt(x + 1f, z);
                float across = Math.Max((int)RelaySurface((sampleX + 1) * 2 + 1, sampleZ * 2 + 1), 40) + 1f;
                float measured = grid.HeightAt(x, z);
                if (MathF.Abs(measured - under) > 1e-4f || MathF.Abs(between - 0.5f * (under + across)) > 1e-4f)
                {
                    Console.WriteLine($"    the ground at cell {sampleX},{sampleZ} reads {measured} (halfway on, {between}); {under} (and {0.5f * (under + across)}) were due");
                    return false;
                }
            }
        }

        // And a metre's step is the new row or column of it, 128 reads and no more.
        counter.calls = 0;
        // Two voxels are one metre and one cell, so this step moves the window by one column. Only
        // those 128 cells are new.
        eyeX += 2f;
        grid.Update(eyeX, eyeZ, counter.Read, 40, 512);
        if (counter.calls != 128 || !grid.Complete)
        {
            Console.WriteLine($"    a metre's step read {counter.calls} heights; the new row of 128 was due");
            return false;
        }

        // And a teleport: every cell left unread has to read as the sentinel by its own slot, never as the cell that used to live there, and the first
        // frame holds the nearest 512 of them.
        counter.calls = 0;
        // The jump is far wider than the 128-cell window, so no cell read before can still belong
        // to the new window.
        eyeX += 10000f;
        eyeZ -= 7000f;
        grid.Update(eyeX, eyeZ, counter.Read, 40, 512);
        int endCellX = GroundHazeGrid.CellOf(eyeX);
        int endCellZ = GroundHazeGrid.CellOf(eyeZ);
        int unknown = 0;
        for (int row = -64; row < 64; row++)
        {
            for (int column = -64; column < 64; column++)
            {
                int cellX = endCellX + column;
                int cellZ = endCellZ + row;
                float held = grid.Heights[GroundHazeGrid.SlotOf(cellX, cellZ)];
                if (!grid.Holds(cellX, cellZ))
                {
                    // A slot holding -100000 marks a cell not yet read. Any other value in an
                    // unread slot would be ground from the old position.
                    if (held != -100000f)
                    {
                        Console.WriteLine($"    after a teleport cell {column},{row} from the eye shows ground {held} it was never read for");
                        return false;
                    }
                    unknown++;
                }
                else
                {
                    float own = Math.Max((int)RelaySurface(cellX * 2 + 1, cellZ * 2 + 1), 40) + 1f;
                    if (held != own)
                    {
                        Console.WriteLine($"    after a teleport cell {column},{row} from the eye holds {held}, not its own {own}");
                        return false;
                    }
                }
            }
        }
        // After the first frame exactly 512 cells are read, and 16384 - 512 = 15872 must be
        // unknown. The cell under the eye has to be among those read.
        if (counter.calls != 512 || unknown != perWindow - 512 || !grid.Knows(eyeX, eyeZ))
        {
            Console.WriteLine($"    the teleport's first frame read {counter.calls} and left {unknown} unknown, {(grid.Knows(eyeX, eyeZ) ? "" : "and the eye's own ground among them ")}; 512 and {perWindow - 512} were due");
            return false;
        }

        // And the floor cannot be cut below the water.
        GroundHazeGrid wet = new();
        // Ground at 12 lies under the water level of 40, so the measured floor must sit on the
        // water at 41, not on the sea bed.
        wet.Update(0.5f, 0.5f, (_, _) => 12, 40, 512);
        if (wet.HeightAt(0.5f, 0.5f) != 41f)
        {
            Console.WriteLine($"    ground under the sea reads {wet.HeightAt(0.5f, 0.5f)}; the water at 41 was due");
            return false;
        }
        Console.WriteLine($"    512 nearest a frame, {perWindow} to fill, 128 for a metre's step; " +
            $"a teleport's first frame leaves {unknown} unknown and none wrong");
        return true;

    }

    /// <summary>
    /// The ground haze has no hard edge up a wall, across open ground or over a cliff, where the plate it replaced had one; it is visible at a
    /// wall's foot and clear at its top, grows with distance and ends past the rim.
    /// </summary>
    internal static bool TheHazeDoesNotEndInABox()
    {
        WeatherLook look = WeatherLook.Of(WeatherKind.LightningStorm, 1f);
        FogFrame frame = FogFrame.None with
        {
            EmissivePierce = 0.5f,
            GroundHaze = look.GroundHazeAlpha,
            GroundHazeDepth = WorldScale.ToVoxels(WeatherTuning.Current.GroundHazeDepthMetres),
            GroundHazeReach = WorldScale.ToVoxels(WeatherTuning.Current.GroundHazeReachMetres),
            GroundHazeSpan = 256f,
            GroundHazeRadius = 126f,
            GroundHazeEye = 100f,
        };

        // The eye stands 3.2 m above the haze plane at 100.
        HazeProbe context = new() { frame = frame, eye = new Vector3(0.5f, 100f + WorldScale.ToVoxels(3.2f), 0.5f) };

        // Up a wall: the old plate shows an edge there, the haze must not.
        List<Vector3> up = RisingPath(0.02f).ToList();
        float wallJump = Discontinuity(RisingPath, context.UpWall, out Vector3 wallAt, out float wallCrossing);
        float foundryJump = Discontinuity(RisingPath, SteppedLaw, out _, out _);
        // This guards the measure itself. If the same jump test cannot see the old plate's edge,
        // the haze passing it would mean nothing.
        if (foundryJump <= 0.002f)
        {
            Console.WriteLine($"    FLOOR: the old plate's edge up the wall measures only {foundryJump:0.####}, so this measure cannot see a box");
            return false;
        }
        if (wallJump > 0.002f)
        {
            Console.WriteLine($"    up a wall the haze has an edge of {wallJump:0.####} at {wallAt.Y - 100f:0.##} voxels up; the plate it replaced had {foundryJump:0.####}");
            return false;
        }

        // The haze is visible at the wall's foot, clear at its top, and never thickens on the way up.
        float downUp = context.Weigh(up[0], 100f);
        float under = context.Weigh(up[up.Count - 1], 100f);
        for (int i = 1; i < up.Count; i++)
        {
            if (!(context.Weigh(up[i], 100f) <= context.Weigh(up[i - 1], 100f) + 1e-6f))
            {
                Console.WriteLine($"    up the wall the haze thickens at {up[i].Y - 100f:0.##} voxels");
                return false;
            }
        }
        // The top of the wall must take exactly zero haze, not just a small amount.
        if (downUp < 0.1f || under != 0f)
        {
            Console.WriteLine($"    the wall's foot takes {downUp:0.###} and its top {under:0.###}; a visible foot and a clear top were due");
            return false;
        }

        float groundJump = Discontinuity(FlatPath, context.AcrossGround, out Vector3 groundAt, out float groundCrossing);
        if (groundJump > 0.002f)
        {
            Console.WriteLine($"    across the ground the haze has an edge of {groundJump:0.####} at {(groundAt.X - context.eye.X) * 0.5f:0.#} m");
            return false;
        }
        float near = context.Weigh(new Vector3(context.eye.X + WorldScale.ToVoxels(6f), 100f, context.eye.Z), 100f);
        float far = context.Weigh(new Vector3(context.eye.X + WorldScale.ToVoxels(30f), 100f, context.eye.Z), 100f);
        // The fade runs out at 0.95 * 126 = 119.7 voxels across. At 120.96 voxels the point lies
        // past it, so the weight must be exactly zero.
        float rimWeight = context.Weigh(new Vector3(context.eye.X + 120.96f, 100f, context.eye.Z), 100f);
        if (rimWeight != 0f || !(far > near) || !(near > 0.05f))
        {
            Console.WriteLine($"    the ground takes {near:0.###} six metres out, {far:0.###} at thirty and {rimWeight:0.###} past the rim; " +
                "a visible start, more with distance, and none past the rim were due");
            return false;
        }

        // And over a cliff: the grid is grown until it is complete, and the haze measured from its height under the eye.
        context.grid = new GroundHazeGrid();
        while (!context.grid.Complete)
        {
            // The level is 0 here, so the cliff's own heights are not clamped up by water.
            context.grid.Update(context.eye.X, context.eye.Z, StepSurface, 0, 512);
        }
        // The with-copy keeps the shared frame as it was. Only the cliff frame measures its haze
        // from the grid's height under the eye.
        context.cliffFrame = context.frame with { GroundHazeEye = context.grid.HeightAt(context.eye.X, context.eye.Z) };
        float cliffJump = Discontinuity(StepPath, context.OverCliff, out Vector3 climb, out float cliffCrossing);
        if (cliffJump > 0.002f)
        {
            Console.WriteLine($"    over the cliff the haze has an edge of {cliffJump:0.####} at {climb.X:0.##},{climb.Y - 100f:0.##}");
            return false;
        }
        Console.WriteLine($"    edges: {wallJump:0.#####} up a wall, {groundJump:0.#####} across the ground, {cliffJump:0.#####} over a cliff " +
            $"(largest jumps at a fiftieth of a voxel {wallCrossing:0.####}, {groundCrossing:0.####}, {cliffCrossing:0.####}); " +
            $"the plate it replaced had an edge of {foundryJump:0.###}");
        Console.WriteLine($"    the ground takes {near:0.###} six metres out and {far:0.###} at thirty; a wall's foot {downUp:0.###}, its top none");
        return true;
    }

    /// <summary>
    /// The floor the ground haze lays: visible in the open, less by a door, none in a sealed room, under a preview's frame or in a dungeon, half
    /// under a full lamp; a ditch takes about as much as open ground, a mine none, and the sea floor only the layer the ray crosses.
    /// </summary>
    internal static bool TheFloorAgreesBetweenTheCalculatorAndItsMirror()
    {
        FogFrame haze = FogFrame.None with
        {
            EmissivePierce = 0.5f,
            GroundHaze = 0.55f,
            GroundHazeDepth = 3.2f,
            GroundHazeReach = 10f,
            GroundHazeSpan = 256f,
            GroundHazeRadius = 126f,
            GroundHazeEye = 100f
        };

        // The eye is 6.4 voxels above the haze plane at 100, which is the 3.2 m standing height at
        // two voxels a metre.
        Vector3 eye = new(0f, 106.4f, 0f);
        Vector3 openGround = new(30f, 100f, 4f);
        float open = FogLaw.GroundHazeWeight(in haze, openGround, eye, 100f, 1f, 0f);
        float sealed_ = FogLaw.GroundHazeWeight(in haze, openGround, eye, 100f, 0f, 0f);
        // The fifth argument is the sky light. The haze is scaled by smoothstep(0.2, 0.6, sky), so
        // 0 gives none, 1 gives full, and 0.4 lands mid-ramp at 0.5. That is why a door sits
        // strictly between the sealed room and the open.
        float doored = FogLaw.GroundHazeWeight(in haze, openGround, eye, 100f, 0.4f, 0f);
        float fullLamp = FogLaw.GroundHazeWeight(in haze, openGround, eye, 100f, 1f, 1f);
        float withoutFloor = FogLaw.GroundHazeWeight(in FogFrame.None, openGround, eye, 100f, 1f, 0f);
        // GroundHazeAmount with the roof flag set must give zero haze, so the dungeon case checks
        // the weight that comes out of it.
        FogFrame underRoof = haze with { GroundHaze = WeatherAirs.GroundHazeAmount(new Vector4(1f, 1f, 1f, 0.55f), true) };
        float dungeon = FogLaw.GroundHazeWeight(in underRoof, openGround, eye, 100f, 1f, 0f);
        if (!(open > 0.05f) || sealed_ != 0f || !(doored > 0f) || !(doored < open) || withoutFloor != 0f || dungeon != 0f)
        {
            Console.WriteLine($"    the floor takes {open:0.###} in the open, {doored:0.###} by a door, {sealed_:0.###} in a sealed room," +
                $" {withoutFloor:0.###} under a preview's frame and {dungeon:0.###} in a dungeon");
            return false;
        }
        // With EmissivePierce at 0.5, full emissive light must halve the weight exactly, to within
        // 1e-6.
        if (MathF.Abs(fullLamp - open * 0.5f) > 1e-6f)
        {
            Console.WriteLine($"    a lamp takes {fullLamp:0.####} where dark ground takes {open:0.####}; the ruling's half would be {open * 0.5f:0.####}");
            return false;
        }

        // Below the ground: a mine, a ditch, and the sea floor seen from above.
        Vector3 wetEye = new(0f, 80f, 0f);
        // This eye and point sit 20 voxels and more below the plane at 100, so they stand for a
        // mine. No haze may reach down there.
        float mine = FogLaw.GroundHazeWeight(in haze, new Vector3(30f, 78f, 4f), wetEye, 100f, 1f, 0f);
        // One voxel down a ditch must stay within 90% of the open-ground weight.
        float ditch = FogLaw.GroundHazeWeight(in haze, openGround with { Y = 99f }, eye, 100f, 1f, 0f);
        // A point 12 voxels under the plane, seen from above, must take only the part of the layer
        // the ray crosses: more than zero, less than open ground.
        float seaFloor = FogLaw.GroundHazeWeight(in haze, openGround with { Y = 88f }, eye, 100f, 1f, 0f);
        if (mine != 0f || !(ditch >= open * 0.9f) || !(seaFloor > 0f) || !(seaFloor < open))
        {
            Console.WriteLine($"    twenty voxels down a mine the haze is {mine:0.###}, a voxel down a ditch {ditch:0.###}" +
                $" and on the sea floor seen from above {seaFloor:0.###}, against {open:0.###} on open ground; none, about as much, and only the layer the ray crosses were due");
            return false;
        }
        Console.WriteLine($"    floor: {open:0.###} open, {doored:0.###} by a door, none sealed; a lamp {fullLamp:0.###};" +
            " a preview and a dungeon none");
        Console.WriteLine($"    a ditch {ditch:0.###}, the sea floor through the water {seaFloor:0.###}, a mine none");
        return true;
    }

    /// <summary>
    /// The shader lays the ground haze on before the far fog, hands its sky light down from the vertex stage, and holds every line of the fog law
    /// the mirror copies; the weather pass no longer emits haze sheets.
    /// </summary>
    internal static bool TheFloorHasNoCopyOfTheArchitectureToDriftFromAndRidesTheLightTheArrayAlreadyCarries()
    {
        string frag = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.frag"), null);
        string vert = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.vert"), null);
        List<string> problems = new();

        // The ground haze goes on before the far fog.
        int onTheStaircase = frag.IndexOf("mix(color, uGroundHazeColour, groundHazeWeight(vWorld, uCameraPos, vSky, vEmissive))", StringComparison.Ordinal);
        int underTheFog = frag.IndexOf("mix(color, uFogColor, fogWeight(vViewDistance, vWorld.y, vEmissive))", StringComparison.Ordinal);
        if (onTheStaircase < 0)
        {
            problems.Add("voxel.frag does not lay the ground haze on through groundHazeWeight(vWorld, uCameraPos, vSky, vEmissive)");
        }
        else if (underTheFog >= 0 && onTheStaircase > underTheFog)
        {
            problems.Add("voxel.frag lays the ground haze on after the far fog, so it glows through the distance");
        }
        if (!vert.Contains("vSky = sky;", StringComparison.Ordinal))
        {
            problems.Add("voxel.vert does not hand its sky light down as vSky");
        }

        // The constant is formatted with the invariant culture, so the text searched for reads
        // "0.01" whatever the machine's locale.
        foreach (string required in new[] { "const float GroundHazeThinnest = " + ((float)1e-2).ToString(System.Globalization.CultureInfo.InvariantCulture) + ";",
            "max(uGroundHazeDepth, GroundHazeThinnest)", "max(uGroundHazeReach, GroundHazeThinnest)", "fogSmoothstep(0.2, 0.6, sky)", "fogSmoothstep(0.65 * uGroundHazeRadius, 0.95 * uGroundHazeRadius, across)" })
        {
            if (!frag.Contains(required, StringComparison.Ordinal))
            {
                problems.Add($"the fog law has no \"{required}\" for {nameof(FogLaw)}'s mirror to be a copy of");
            }
        }

        string source = SourceTree();
        // With no source tree to read, the weather pass cannot be checked. This counts as a
        // failure, not a pass.
        if (source is null)
        {
            problems.Add("FLOOR: the source tree is not beside the executable, so the weather pass went unread");
        }
        else if (File.ReadAllText(Path.Combine(source, "Belnozo", "Rendering", "WeatherRenderer.cs")).Contains("EmitSheets", StringComparison.Ordinal))
        {
            problems.Add("the weather pass still emits haze sheets");
        }

        if (problems.Count > 0)
        {
            foreach (string problem in problems)
            {
                Console.WriteLine("    " + problem);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every weather condition, at a long and a short ramp and at several hours, stays within the bound of its own level once it has strengthened,
    /// never turns back up once its ramp has started to fall, and a weather summoned over another stays within the higher of the two.
    /// </summary>
    internal static bool EveryConditionHoldsOneLevelOnceItHasStrengthenedInsideEachEyesVarianceAndNeverFallsWhileStrengthening()
    {
        // The tuning is swapped for each ramp. The finally block puts the saved tuning back even
        // on an early return, so later tests run on the settings they expect.
        WeatherConfig saved = WeatherTuning.Current;
        try
        {
            foreach (float ramp in new[] { 8f, 0.2f })
            {
                WeatherConfig ramped = WeatherTuning.Current.Copy();
                ramped.SummonSeconds = 12f;
                ramped.RampSeconds = ramp;
                ramped.StrikeMeanSeconds = new StrikingKinds(0f, 0f, 0f);
                WeatherTuning.Swap(ramped);
                EyeRun context = new() { cfg = WeatherTuning.Current, g = GraphicsTuning.Current, farVoxels = 512f,
                    n = EyeNames.Length, lookAllowance = 0.004375f,
                    driftAllowance = 0.009722222f, floorAllowance = WorldScale.ToVoxels(30f) * (1f / 60f) * 1.05f };

                WeatherKind[] weathers = { WeatherKind.Clear, WeatherKind.LightRain, WeatherKind.Storm, WeatherKind.Blizzard,
                    WeatherKind.Tornado, WeatherKind.LightningStorm, WeatherKind.AcidRain };
                foreach (WeatherKind kind in weathers)
                {
                    ChargeScope weather = new() { kind = kind };
                    foreach (float at in new[] { 0.3f, 0.35f, 0.5f, 0.7f })
                    {
                        HourScope hour = new() { hour = at };
                        List<float[]> held = HeldRun(false, ref context, ref weather, ref hour);
                        float[] ownMax = WitnessedSwing(held, ref context);
                        foreach (bool clearedEarly in new[] { false, true })
                        {
                            List<float[]> frames = clearedEarly ? HeldRun(true, ref context, ref weather, ref hour) : held;
                            string because = $"{weather.kind} (ramp asked {ramp:0.##} s, hour {hour.hour:0.##}{(clearedEarly ? ", cleared early" : "")})";
                            if (!FrameStepHeld(because, frames, ownMax, ref context))
                            {
                                return false;
                            }

                            // The flag turns at the first fall of more than 1e-6. From then on,
                            // any rise of more than 1e-6 from one frame to the next fails the
                            // ramp.
                            bool strengthening = false;
                            float rose = 0f;
                            for (int frame = 1; frame < frames.Count; frame++)
                            {
                                float f = frames[frame][0];
                                float before = frames[frame - 1][0];
                                if (!strengthening)
                                {
                                    rose = MathF.Max(rose, f);
                                    if (f < before - 1e-6f)
                                    {
                                        strengthening = true;
                                    }
                                }
                                else if (!(f <= before + 1e-6f))
                                {
                                    Console.WriteLine($"    {because}: the ramp turned back up at frame {frame}, from {before:0.####} to {f:0.####} after peaking at {rose:0.####}");
                                    return false;
                                }
                            }
                        }
                    }
                }

                // Each weather's own bound over a full ascent, for the layering below.
                Dictionary<WeatherKind, float[]> aloft = new();
                foreach (WeatherKind weather in weathers)
                {
                    WeatherKeeper keeper = new(new Ground(64) { PendingJobs = 0 }, new Random(11), WeatherTerrain.Level(Biome.Plains, 64));
                    Player player = new() { Position = new Vector3(0.5f, 65f, 0.5f) };
                    DayCycle wall = new(0.5f);
                    EyeState eye = new();
                    List<float[]> ascent = new();
                    // Each run is 1800 frames, or 30 s: one quiet second, then the summon at frame
                    // 60.
                    for (int frame = 0; frame < 1800; frame++)
                    {
                        if (frame == 60)
                        {
                            keeper.Summon(weather, player.Position, Vector3.UnitX);
                        }
                        keeper.Update(1f / 60f, player, null, inDungeon: false, player.Position);
                        ascent.Add(eye.Sample(keeper, wall, context.g, context.farVoxels, 1f / 60f, context.cfg));
                    }
                    aloft[weather] = WitnessedSwing(ascent, ref context);
                }
                foreach (WeatherKind first in weathers)
                {
                    foreach (WeatherKind second in weathers)
                    {
                        if (first == second)
                        {
                            continue;
                        }
                        // The second weather arrives 210 or 600 frames, that is 3.5 s or 10 s,
                        // after the first one is summoned at frame 60.
                        foreach (int summon in new[] { 270, 660 })
                        {
                            WeatherKeeper keeper = new(new Ground(64) { PendingJobs = 0 }, new Random(11), WeatherTerrain.Level(Biome.Plains, 64));
                            Player player = new() { Position = new Vector3(0.5f, 65f, 0.5f) };
                            DayCycle wall = new(0.5f);
                            EyeState eye = new();
                            List<float[]> ascent = new();
                            for (int frame = 0; frame < 1200; frame++)
                            {
                                if (frame == 60)
                                {
                                    keeper.Summon(first, player.Position, Vector3.UnitX);
                                }
                                if (frame == summon)
                                {
                                    keeper.Summon(second, player.Position, Vector3.UnitX);
                                }
                                keeper.Update(1f / 60f, player, null, inDungeon: false, player.Position);
                                ascent.Add(eye.Sample(keeper, wall, context.g, context.farVoxels, 1f / 60f, context.cfg));
                            }
                            string layered = $"{second} summoned over {first} at frame {summon} (ramp asked {ramp:0.##} s)";
                            float[] reaches = WitnessedSwing(ascent, ref context);
                            for (int eyeIndex = 0; eyeIndex < context.n; eyeIndex++)
                            {
                                // When one weather is summoned over another, the bound is widened
                                // to the higher of the two weathers' own full-ascent bounds, eye
                                // by eye.
                                reaches[eyeIndex] = MathF.Max(reaches[eyeIndex], MathF.Max(aloft[first][eyeIndex], aloft[second][eyeIndex]));
                            }
                            if (!FrameStepHeld(layered, ascent, reaches, ref context))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
        finally
        {
            WeatherTuning.Swap(saved);
        }
    }

    /// <summary>
    /// Ten minutes of a lightning storm that strikes three times or more in a second still brightens the screen at most twice in any second,
    /// and at least once overall.
    /// </summary>
    internal static bool ACloudThatKeepsStrikingDoesNotFlashTheScreenFasterThanTheInvariantSays()
    {
        WeatherConfig cfg = WeatherTuning.Current;
        // Strike and flash frames are counted in a span of 59 frames at 60 frames a second. With
        // the budget of 2 below, that is the "at most twice in any second" rule.
        int interval = 59;
        StormClock striking = new(new Random(97)) { MeanSeconds = cfg.StrikeMeanSeconds.LightningStorm };
        List<int> hits = new();
        List<int> seen = new();
        bool lit = false;
        // Cooling starts at a full gap, so the first strike is not held back for lack of a
        // history.
        float cooling = cfg.SafeFlashGapSeconds;
        float burning = 0f;
        for (int frame = 0; frame < 36000; frame++)
        {
            bool struck = striking.Tick(1f / 60f);
            if (struck)
            {
                hits.Add(frame);
            }
            // Every strike restarts the burn, even one the gate holds back. So a storm that keeps
            // striking keeps one brightening lit, and does not count a new one each time.
            if (struck)
            {
                burning = cfg.FlashSeconds;
            }
            else
            {
                burning = MathF.Max(0f, burning - 1f / 60f);
            }
            // Cooling only grows, and it is zeroed only when a brightening is let through. So the
            // gap that FlashAllowed judges is always the time since the last brightening the
            // player actually saw.
            cooling += 1f / 60f;
            if (burning <= 0f)
            {
                lit = false;
            }
            else if (!lit && WeatherSafety.FlashAllowed(cooling, cfg))
            {
                lit = true;
                cooling = 0f;
                seen.Add(frame);
            }
        }

        int worst = MostWithin(hits, interval);
        // This is a precondition. If no second ever held three strikes, the gate was never made to
        // refuse one, and a pass would prove nothing.
        if (worst < 3)
        {
            Console.WriteLine($"    ten minutes of the storm never put three strikes in a second (the worst was {worst}), so the gate was never asked to hold one back");
            return false;
        }

        int budget = 2;
        int brightened = MostWithin(seen, interval);
        if (brightened > budget)
        {
            Console.WriteLine($"    the screen brightened {brightened} times inside one second (the sky struck {worst} times in its worst second, " +
                $"and the gap is set to {cfg.SafeFlashGapSeconds:0.##} s); 3 a second is the flash threshold, so at most {budget} may land");
            return false;
        }
        // A gate that never lets a flash through would meet the budget trivially, so at least one
        // brightening is required.
        if (seen.Count == 0)
        {
            Console.WriteLine($"    the sky struck {hits.Count} times in ten minutes and the screen never brightened once");
            return false;
        }
        return true;
    }
}
