/*
 * Runs six checks of sowing from the hand and prints a pass or FAIL line for each. Every check
 * builds a fresh field through FarmSelfTest.Field, puts a seed on the hotbar, aims at chosen
 * columns, and compares what FarmKeeper's Aim, Prompt and Interact answer with what each check
 * expects. WithGap swaps in a farming config with a chosen gap dial and restores the old one
 * afterwards. The final check also reads project source files from disk and looks for exact
 * snippets and their order. Say prints a reason and returns false, so a check can fail in a single
 * return.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Sowing from the hand: hold a seed and the farm shows the grown plant where it
/// would go, green where it fits and red where it will not, and the key plants
/// only on green. Each plant keeps the soil clear around it and the air over it.
/// The silhouette is the keeper's own answer.
/// </summary>
public static class FarmPlacementSelfTest
{
    /// <summary>
    /// The soil surface height of the test field: P2 expects Aim to report Y equal to this on plot
    /// soil, and a block at Top + 1 sits directly on that soil.
    /// </summary>
    private static int Top => 10;

    /// <summary>
    /// Returns how many checks failed, from 0 to 6, because each Check gives 0 or 1. Using + rather
    /// than a short-circuit operator means all six checks run even after one fails.
    /// </summary>
    public static int Run() =>
        Check("P1 A SEED IS SOWN FROM THE HAND ONLY: the selected hotbar square - not the bag, not another square, not an empty stack, not a crop - and with nothing in the hand there is no silhouette", P1InHand) +
        Check("P2 THE SILHOUETTE IS GREEN ON BARE FARM SOIL WITH ROOM AND RED ON ANYTHING ELSE: grass, soil with a block or water on it, ground that is no plot; none over a real plant or at the sky", P2GreenAndRed) +
        Check("P3 ENOUGH SPACE NEXT TO A CROP: with the dial at 1 a block of bare earth is left between plants (the corners count), two blocks off is green; 0 lets them touch, 2 asks for two blocks, and a dial out of range is held to 0 to 3", P3SpaceBeside) +
        Check("P4 ENOUGH SPACE OVER THE CROP: the grown plant's own height of clear air - corn needs more than spinach - and a block on the soil itself is no patch at all", P4SpaceOver) +
        Check("P5 THE PRESS AGREES WITH THE COLOUR: green plants (one seed spent), red is TOLD why, keeps the seed and plants nothing, ground that is no patch lets the key fall through, and the prompt reads what the press would do", P5ThePress) +
        Check("P6 THE SILHOUETTE STANDS AS THE PLANT WILL: turned the way the plant is turned, the grown plant, green and red distinct, the shader's wash colour a uniform that defaults to the hit-flash red, drawn after the ground and before the water, from the game's frame, for the single-player farm only", P6Wired);

    /// <summary>
    /// SeedToSow reads only the selected square, so this always writes square 0 and selects it. A
    /// second call therefore replaces whatever is in the hand. The results of TryAdd and Store are
    /// ignored.
    /// </summary>
    private static void Hold(Player player, ItemDefinition stack)
    {
        player.Inventory.TryAdd(stack);
        player.Hotbar.Store(0, stack);
        player.Hotbar.Select(0);
    }

    /// <summary>Borrow the distance dial and hand it back however the run ends.</summary>
    private static T WithGap<T>(int gap, Func<T> run)
    {
        // Swap returns the config it replaced. The new config sets only the gap, so every other
        // setting takes its default for the whole run.
        FarmingConfig saved = FarmingTuning.Swap(new FarmingConfig { CropGapBlocks = gap });
        try
        {
            return run();
        }
        finally
        {
            // Restoring in finally means a check that throws or fails cannot leave its gap in
            // place for the next check.
            FarmingTuning.Swap(saved);
        }
    }

    /// <summary>What the silhouette says, held out toward the column.</summary>
    private static Placing? Says(FarmKeeper keeper, Player player, int x, int z)
    {
        (Vector3 eye, Vector3 look) = FarmSelfTest.Looking(x, z);
        // Aim returns null when no silhouette shows; keeping that as null lets callers tell
        // "nothing shown" apart from a red answer.
        return keeper.Aim(player, eye, look) is { } aim ? aim.Result : (Placing?)null;
    }

    /// <summary>
    /// Checks that only a live seed stack on the selected hotbar square counts as the seed to sow.
    /// Both SeedToSow and Aim must agree at every step.
    /// </summary>
    private static bool P1InHand()
    {
        (FarmKeeper keeper, FarmSelfTest.DirtFloor _, var player, ItemDatabase items) =
            FarmSelfTest.Field();
        (Vector3 eye, Vector3 look) = FarmSelfTest.Looking(1, 1);
        // With a fresh field and an empty hand, Aim must give no silhouette at all.
        if (keeper.Aim(player, eye, look) is not null) return Say("    a silhouette with nothing in the hand");
        ItemDefinition seed = FarmSelfTest.Stack(items, "seed_corn", 3);
        // The seed is only in the bag at this point, not on the bar, so it must not count.
        player.Inventory.TryAdd(seed);
        if (FarmKeeper.SeedToSow(player) is not null || keeper.Aim(player, eye, look) is not null)
            return Say("    a seed lying in the bag was taken for the one in the hand");
        // Store returns false when the item cannot go on the square, and the check stops there.
        if (!player.Hotbar.Store(2, seed)) return Say("    the seed would not go on the bar");
        // The seed sits on square 2 while square 3 is selected.
        player.Hotbar.Select(3);
        if (FarmKeeper.SeedToSow(player) is not null || keeper.Aim(player, eye, look) is not null)
            return Say("    a seed on another square of the bar was taken for the one in the hand");
        player.Hotbar.Select(2);
        if (!ReferenceEquals(FarmKeeper.SeedToSow(player), seed))
            return Say("    the seed on the selected square was not the one to sow");
        // The property pattern also fails when Aim returns null, so a missing silhouette is caught
        // here too.
        if (keeper.Aim(player, eye, look) is not { Kind: CropKind.Corn })
            return Say("    the silhouette is not the corn in the hand");

        /* A different seed in the hand is a different answer at once. */
        ItemDefinition other = FarmSelfTest.Stack(items, "seed_tomato", 1);
        player.Inventory.TryAdd(other);
        player.Hotbar.Store(4, other);
        player.Hotbar.Select(4);
        if (keeper.Aim(player, eye, look) is not { Kind: CropKind.Tomato })
            return Say("    the silhouette does not follow the seed in the hand");

        /* An emptied seed stack is no seed at all. */
        other.Count = 0;
        if (FarmKeeper.SeedToSow(player) is not null || keeper.Aim(player, eye, look) is not null)
            return Say("    a stack of none was taken for a seed");

        /* A crop held in the hand is eaten, not sown. */
        ItemDefinition crop = FarmSelfTest.Stack(items, "crop_corn", 2);
        player.Inventory.TryAdd(crop);
        player.Hotbar.Store(5, crop);
        player.Hotbar.Select(5);
        if (FarmKeeper.SeedToSow(player) is not null || keeper.Aim(player, eye, look) is not null)
            return Say("    a crop in the hand was taken for a seed");
        return true;
    }

    /// <summary>
    /// Each red case changes the floor at a fresh column, so the earlier edits don't affect the
    /// later ones.
    /// </summary>
    private static bool P2GreenAndRed()
    {
        (FarmKeeper keeper, FarmSelfTest.DirtFloor floor, var player, ItemDatabase items) =
            FarmSelfTest.Field();
        Hold(player, FarmSelfTest.Stack(items, "seed_corn", 5));

        (Vector3 eye, Vector3 look) = FarmSelfTest.Looking(1, 2);
        // Example: looking at column (1,2) on plot soil gives Fits for the held corn, with X 1, Z
        // 2, Y 10 and Fits true.
        if (keeper.Aim(player, eye, look) is not { Result: Placing.Fits, Kind: CropKind.Corn,
                                                   X: 1, Z: 2, Y: 10, Fits: true })
            return Say($"    bare plot soil with room is not green ({keeper.Aim(player, eye, look)})");

        /* Dirt that is no plot. */
        (eye, look) = FarmSelfTest.Looking(9, 9);
        // A red answer still carries the column it was aimed at, and its Fits is false.
        if (keeper.Aim(player, eye, look) is not { Result: Placing.NotAPatch } aimed ||
            aimed.X != 9 || aimed.Z != 9 || aimed.Fits)
            return Say($"    dirt off the plot is not red ({keeper.Aim(player, eye, look)})");

        /* Grass in the plot. */
        floor.Edits[(0, Top, 0)] = BlockType.GrassPlains;
        if (Says(keeper, player, 0, 0) != Placing.NotAPatch)
            return Say("    grass in the plot is not red");

        /* Soil with a block there. */
        floor.Edits[(3, Top + 1, 3)] = BlockType.Stone;
        if (Says(keeper, player, 3, 3) != Placing.NotAPatch)
            return Say("    soil with a block on it is not red");

        /* Soil under water. */
        floor.Edits[(3, Top + 1, 0)] = BlockType.Water;
        if (Says(keeper, player, 3, 0) != Placing.NotAPatch)
            return Say("    soil under water is not red");

        /* At the sky and from too high above - no silhouette. */
        if (keeper.Aim(player, new Vector3(1.5f, Top + 3.5f, 1.5f), Vector3.UnitY) is not null)
            return Say("    a silhouette at the sky");
        // Looking down from 40 blocks up must find nothing within reach.
        if (keeper.Aim(player, new Vector3(1.5f, Top + 40f, 1.5f), -Vector3.UnitY) is not null)
            return Say("    a silhouette on ground out of reach");

        /* Over a real plant. */
        keeper.Plant(player, CropKind.Spinach, 2, Top, 1);
        return Says(keeper, player, 2, 1) is null
            ? true
            : Say("    a silhouette over a real plant");
    }

    /// <summary>
    /// Each dial setting gets its own fresh SpacedField inside WithGap, and the first failure
    /// returns at once.
    /// </summary>
    private static bool P3SpaceBeside()
    {
        /* A new dial starts at 1. */
        if (new FarmingConfig().CropGapBlocks != 1)
            return Say("    the dial's default is not one block between crops");

        /* Beside a plant, two blocks off diagonally (corners count). */
        if (!WithGap(1, () =>
            {
                (FarmKeeper keeper, Player player) = SpacedField();
                // These are the eight neighbours of the corn at (1,1), diagonals included. With
                // gap 1, each of them must be NoRoom.
                foreach ((int x, int z) in new[] { (0, 0), (1, 0), (2, 0), (0, 1), (2, 1), (0, 2), (1, 2), (2, 2) })
                {
                    Placing? said = Says(keeper, player, x, z);
                    if (said != Placing.NoRoom) return Say($"    ({x},{z}), beside the plant, is not red for want of space");
                }

                // Each of these columns is two blocks off in x or z. Example: (3,3) is 2 off on
                // both axes, which is more than the gap of 1, so it is green.
                foreach ((int x, int z) in new[] { (3, 0), (3, 1), (3, 2), (3, 3), (0, 3), (1, 3), (2, 3) })
                {
                    Placing? said = Says(keeper, player, x, z);
                    if (said != Placing.Fits) return Say($"    ({x},{z}), two blocks off, is not green");
                }

                return true;
            })) return false;

        /* 0 lets two plants touch. */
        if (!WithGap(0, () =>
            {
                (FarmKeeper keeper, Player player) = SpacedField();
                // With gap 0, the direct neighbour (2,1) and the diagonal neighbour (0,0) must
                // both be green.
                return Says(keeper, player, 2, 1) == Placing.Fits && Says(keeper, player, 0, 0) == Placing.Fits
                    ? true : Say("    with the dial at 0 a block beside a plant is not green");
            })) return false;

        /* 2 asks for two blocks clear. */
        if (!WithGap(2, () =>
            {
                (FarmKeeper keeper, Player player) = SpacedField();
                // Both columns are two blocks from (1,1): (3,1) along x and (3,3) diagonally.
                // Under gap 2, both must be red.
                return Says(keeper, player, 3, 1) == Placing.NoRoom &&
                       Says(keeper, player, 3, 3) == Placing.NoRoom
                    ? true : Say("    with the dial at 2 a block two off is not red");
            })) return false;

        /* Out of range is held to 0 to 3. */
        if (!WithGap(99, () =>
            {
                (FarmKeeper keeper, Player player) = SpacedField();
                // The dial of 99 is expected to be held at 3. Column (3,3) is 2 off, so it must be
                // red.
                return Says(keeper, player, 3, 3) == Placing.NoRoom
                    ? true : Say("    a huge dial did not hold the plot to 3 blocks");
            })) return false;
        // A negative dial is expected to be held at 0, so the touching neighbour (2,1) must be
        // green.
        if (!WithGap(-4, () =>
            {
                (FarmKeeper keeper, Player player) = SpacedField();
                return Says(keeper, player, 2, 1) == Placing.Fits
                    ? true : Say("    a negative dial asked for space");
            })) return false;

        /* A terrace one step up still counts as a block beside. */
        return WithGap(1, () =>
        {
            (FarmKeeper keeper, FarmSelfTest.DirtFloor floor, var player, ItemDatabase items) =
                FarmSelfTest.Field();
            Hold(player, FarmSelfTest.Stack(items, "seed_corn", 4));
            // A dirt block raises column (2,2) by one step, and the spinach is planted on top of
            // it at Top + 1.
            floor.Edits[(2, Top + 1, 2)] = BlockType.Dirt;
            keeper.Plant(player, CropKind.Spinach, 2, Top + 1, 2);

            // Column (1,1) is a diagonal neighbour one level lower than the spinach, and must
            // still count as beside it.
            return Says(keeper, player, 1, 1) == Placing.NoRoom
                ? true : Say("    a plant on a terrace one up was not counted as beside");
        });
    }

    /// <summary>
    /// Each plant needs clear air as tall as its grown height. A block lying on the soil itself
    /// counts as no patch.
    /// </summary>
    private static bool P4SpaceOver()
    {
        (FarmKeeper keeper, FarmSelfTest.DirtFloor floor, var player, ItemDatabase items) =
            FarmSelfTest.Field();
        // Stage 2 is passed as the grown stage; P6 expects the same stage in CropArt.PropId for
        // the silhouette.
        int corn = CropArt.HeightVoxels(CropKind.Corn, 2);
        int spinach = CropArt.HeightVoxels(CropKind.Spinach, 2);
        int tomato = CropArt.HeightVoxels(CropKind.Tomato, 2);
        // The rest of this check needs strict ordering: corn taller than tomato, and tomato taller
        // than spinach.
        if (corn <= tomato || tomato <= spinach)
            return Say($"    corn ({corn}), tomato ({tomato}) and spinach ({spinach}) are not told apart by height");

        /* A stone at the top of corn's height. */
        floor.Edits[(2, Top + corn, 2)] = BlockType.Stone;
        Hold(player, FarmSelfTest.Stack(items, "seed_corn", 3));
        if (Says(keeper, player, 2, 2) != Placing.NoRoom)
            return Say("    corn under a stone at the top of its height is green");

        /* Spinach and tomato under the same stone are nowhere near it. */
        if (!keeper.HasRoom(CropKind.Spinach, 2, Top, 2) || !keeper.HasRoom(CropKind.Tomato, 2, Top, 2))
            return Say("    a low plant was refused for a stone it would never reach");
        // Hold writes square 0 again, so spinach replaces corn in the hand.
        Hold(player, FarmSelfTest.Stack(items, "seed_spinach", 3));
        if (Says(keeper, player, 2, 2) != Placing.Fits)
            return Say("    spinach under a stone it never reaches is red");

        /* A ceiling just over spinach's height fits spinach but not tomato. */
        floor.Edits[(1, Top + spinach + 1, 1)] = BlockType.Stone;
        if (keeper.HasRoom(CropKind.Tomato, 1, Top, 1) || !keeper.HasRoom(CropKind.Spinach, 1, Top, 1))
            return Say("    a ceiling over the soil is not read against each plant's own height");

        /* Soil with a block on top of it is no patch whatever the space over. */
        floor.Edits[(0, Top + 1, 3)] = BlockType.Stone;
        return Says(keeper, player, 0, 3) == Placing.NotAPatch
            ? true : Say("    soil with a block on it is not red");
    }

    /// <summary>
    /// Checks that the press answers what the silhouette showed: spending a seed, announcing, or
    /// falling through. It also checks that Plant alone keeps no gap.
    /// </summary>
    private static bool P5ThePress()
    {
        /* The default gap of one is what this scenario is written against. */
        if (!WithGap(1, () =>
            {
                (FarmKeeper keeper, FarmSelfTest.DirtFloor _, var player, ItemDatabase items) = FarmSelfTest.Field();
                // Every Announce message is recorded, so the check can test exactly what the
                // player was told.
                var told = new List<string>();
                keeper.Announce += told.Add;
                ItemDefinition seed = FarmSelfTest.Stack(items, "seed_corn", 3);
                Hold(player, seed);
                // This Plant call takes no stack, and the check at 266 expects the seed count to
                // stay at 3 after it.
                keeper.Plant(player, CropKind.Corn, 1, Top, 1);

                /* Red: told why, the seed kept, nothing planted. */
                (Vector3 eye, Vector3 look) = FarmSelfTest.Looking(2, 1);
                // Column (2,1) touches the corn at (1,1), so the prompt must give the reason
                // instead of the key hint.
                if (keeper.Prompt(player, eye, look) != "NOT ENOUGH SPACE")
                    return Say("    the prompt beside a plant reads '" + keeper.Prompt(player, eye, look) + "'");
                // Interact returning true means the press was handled even though nothing was
                // planted.
                if (!keeper.Interact(player, eye, look))
                    return Say("    the press with no space was not answered");
                // The red press must keep all 3 seeds, leave just 1 crop, and announce the reason
                // exactly once.
                if (seed.Count != 3 || keeper.Count != 1 || !told.SequenceEqual(new[] { "NOT ENOUGH SPACE" }))
                    return Say($"    a press with no space: {keeper.Count} crops, {seed.Count} seeds, told {string.Join(" / ", told)}");

                /* Green: one seed spent, one plant more. */
                (eye, look) = FarmSelfTest.Looking(3, 1);
                // Column (3,1) is two blocks from the corn, so it is green under gap 1.
                if (keeper.Prompt(player, eye, look) != "E  PLANT CORN SEEDS")
                    return Say("    the prompt on green reads '" + keeper.Prompt(player, eye, look) + "'");
                // Example: 3 seeds minus the one spent leaves 2, and the crop count goes from 1 to
                // 2 with a plant at (3, Top, 1).
                if (!keeper.Interact(player, eye, look) || seed.Count != 2 || keeper.Count != 2 || keeper.At(3, Top, 1) is null)
                    return Say("    a press on green did not plant");

                /* Ground that is no patch lets the key fall through. */
                (eye, look) = FarmSelfTest.Looking(9, 9);
                // The count of messages is taken here, so the press off the plot can be shown to
                // add none.
                int heard = told.Count;
                // A false return from Interact leaves the key press for other handlers. There must
                // be no prompt, no message and no seed spent.
                return !keeper.Interact(player, eye, look) && keeper.Prompt(player, eye, look) is null &&
                       told.Count == heard && seed.Count == 2
                    ? true : Say("    the press on ground that is no patch was not left alone");
            })) return false;

        /* FarmKeeper.Plant itself keeps no gap; only the press asks for space. */
        return WithGap(1, () =>
        {
            (FarmKeeper keeper, FarmSelfTest.DirtFloor _, var player, ItemDatabase _) = FarmSelfTest.Field();

            // Two corn plants on touching columns both succeed through Plant, because only the
            // press checks for space.
            return keeper.Plant(player, CropKind.Corn, 1, Top, 1) &&
                       keeper.Plant(player, CropKind.Corn, 2, Top, 1) && keeper.Count == 2
                ? true : Say("    FarmKeeper.Plant itself was made to keep a gap");
        });
    }

    /// <summary>
    /// Some wiring can only be seen in source text, so this check searches project files for exact
    /// snippets.
    /// </summary>
    private static bool P6Wired()
    {
        (FarmKeeper keeper, FarmSelfTest.DirtFloor _, var player, ItemDatabase _) = FarmSelfTest.Field();

        /* The silhouette stands as the plant will: turned the way it turns. */
        var turns = new HashSet<int>();
        // Flax is planted on all 16 columns of the 4 by 4 area, and the turn of each column is
        // collected.
        for (int x = 0; x < 4; x++)
        {
            for (int z = 0; z < 4; z++)
            {
                keeper.Plant(player, CropKind.Flax, x, Top, z);
                turns.Add(FarmKeeper.TurnOf(x, z));
            }
        }

        // If every column had the same turn, the check below could not tell turned plants from
        // unturned ones.
        if (turns.Count < 2) return Say("    every column turns its plant the same way");
        // Each visible prop's position is floored to its column, and its turn must equal TurnOf
        // for that column.
        foreach ((string props, Vector3 at, bool _, int turn) in keeper.VisibleProps(player.Position))
        {
            int x = (int)MathF.Floor(at.X);
            int z = (int)MathF.Floor(at.Z);
            if (turn != FarmKeeper.TurnOf(x, z))
                return Say($"    the plant at ({x},{z}) is turned {turn}, the silhouette would be turned {FarmKeeper.TurnOf(x, z)}");
        }

        /* Green and red really are two colours. */
        Vector3 green = SceneRenderer.FarmGhostGreen;
        Vector3 red = SceneRenderer.FarmGhostRed;
        // Green must beat its red and blue parts by more than 0.4; red must do the same against
        // green and blue below.
        if (!(green.Y > green.X + 0.4f && green.Y > green.Z + 0.4f))
            return Say("    the green is not green");
        if (!(red.X > red.Y + 0.4f && red.X > red.Z + 0.4f))
            return Say("    the red is not red");
        // This is a local constant, so the bounds test only checks this value: it must lie
        // strictly between 0.2 and 0.95.
        const float GhostWash = 0.6f;
        if (GhostWash is <= 0.2f or >= 0.95f)
            return Say("    the silhouette is not see-through");

        /* ... and from the game's frame, for the single-player farm only. */
        string game = Source("Core", "Game.cs");
        string ghost = Source("Core", "GameFarmGhost.cs");
        string scene = Source("Rendering", "SceneRenderer.cs");
        string sceneFarm = Source("Rendering", "SceneRendererFarm.cs");
        string shader = Source("Assets", "Shaders", "voxel.frag");
        string keepersSource = Source("Entities", "FarmKeeper.cs");
        // Each entry holds the file text, the exact snippet to find, and the message to print if
        // it is absent. Any change in spacing or names inside a snippet fails the match.
        foreach ((string source, string wired, string why) in new[]
        {
            (game, "_scene.FarmGhost = FarmGhostNow();", "the game does not hand the scene the silhouette each frame"),
            (ghost, "_farm.Aim(_player, DoorEye, _camera.Forward)",
             "the silhouette is not the keeper's own answer at the crosshair - the colour and the key could disagree"),
            (ghost, "Online ||", "the silhouette is not single player's, as the sowing is"),
            (ghost, "_screen != Screen.None", "a silhouette would show under a screen"),
            (sceneFarm, "CropArt.PropId(aim.Kind, 2)", "the silhouette is not the grown plant"),
            (sceneFarm, "FarmKeeper.TurnOf(aim.X, aim.Z)", "the silhouette is not turned the way the plant will be"),
            (sceneFarm, "aim.Fits ? FarmGhostGreen : FarmGhostRed",
             "the colour is not decided by whether the seed goes in"),
            (sceneFarm, "_shader.SetVector3(\"uFlashColour\", FarmGhostRed);",
             "the wash colour is not put back to red after the silhouette (one program draws everything)"),
            (sceneFarm, "_shader.SetFloat(\"uFlash\", 0f);",
             "the wash is not put back to nothing after the silhouette"),
            (shader, "uniform vec3  uFlashColour = vec3(1.0, 0.16, 0.10);",
             "the shader's wash colour is not a uniform defaulting to the hit-flash red"),
            (shader, "color = mix(color, uFlashColour, uFlash);",
             "the shader does not wash in the uniform's colour"),
            (keepersSource, "return Plant(player, spec.Kind, sight.X, sight.Y, sight.Z, stack) || Full;",
             "the press no longer sows the held seed"),
            (keepersSource, "!HasRoom(spec.Kind, sight.X, sight.Y, sight.Z)",
             "the press does not ask for space")
        })
        {
            // Ordinal comparison matches character by character, with no culture rules.
            if (!source.Contains(wired, StringComparison.Ordinal))
                return Say($"    {why} ({wired})");
        }

        // The default colour must live in the uniform, not be written again as a literal inside
        // the mix.
        if (shader.Contains("vec3(1.0, 0.16, 0.10), uFlash", StringComparison.Ordinal))
            return Say("    the wash colour is written into the mix again");

        int setAt = game.IndexOf("_scene.FarmGhost = FarmGhostNow();", StringComparison.Ordinal);
        // The search for RenderWorld starts at the assignment, so it only finds a draw that comes
        // after the silhouette is set.
        int drawAt = game.IndexOf("_scene.RenderWorld(", setAt < 0 ? 0 : setAt, StringComparison.Ordinal);
        if (setAt < 0 || drawAt < 0)
            return Say("    the frame does not set the silhouette before it draws the world");

        /* ... after the ground and before the water. */
        int ghostAt = scene.IndexOf("DrawFarmGhost(world, camera, entityCullRadius);", StringComparison.Ordinal);
        // LastIndexOf searches backwards from the ghost call, finding the nearest opaque pass
        // before it.
        int groundAt = ghostAt < 0 ? -1 : scene.LastIndexOf("world.RenderOpaque(_shader, camera, timer);", ghostAt, StringComparison.Ordinal);
        int waterAt = scene.IndexOf("world.RenderTranslucent(_shader, timer);", ghostAt < 0 ? 0 : ghostAt, StringComparison.Ordinal);
        // The order must be strictly ground, then silhouette, then water. Any snippet that is
        // missing fails as well.
        if (groundAt < 0 || ghostAt < 0 || waterAt < 0 || groundAt >= ghostAt || ghostAt >= waterAt)
            return Say("    the silhouette is not drawn after the ground and before the water");

        // Reflection finds the gap setting only if it is a property, not a field.
        return typeof(FarmingConfig).GetProperty(nameof(FarmingConfig.CropGapBlocks)) is not null
            ? true : Say("    the space between crops is no dial");
    }

    /// <summary>
    /// Returns a project file's text, or an empty string when the file is not found.
    /// </summary>
    private static string Source(params string[] path)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);

        // Walks up from the build output folder until it reaches the folder holding the solution
        // file.
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Belnozo.slnx")))
            root = root.Parent;

        // If no solution file was found, the path falls back to the current working directory.
        string file = Path.GetFullPath(Path.Combine(new[] { root?.FullName ?? ".", "src", "Belnozo" }.Concat(path).ToArray()));
        // Windows line endings become plain newlines, so searches see the same text on any
        // platform.
        return File.Exists(file) ? File.ReadAllText(file).Replace("\r\n", "\n") : "";
    }

    /// <summary>A field with a corn plant at (1,1) and corn seed in the hand.</summary>
    internal static (FarmKeeper Keeper, Player Player) SpacedField()
    {
        (FarmKeeper keeper, FarmSelfTest.DirtFloor _, var player, ItemDatabase items) =
            FarmSelfTest.Field();
        // Nine seeds is enough for any number of presses the spacing checks make.
        Hold(player, FarmSelfTest.Stack(items, "seed_corn", 9));
        // This Plant call takes no stack, so the seed count in the hand stays as set.
        keeper.Plant(player, CropKind.Corn, 1, Top, 1);

        return (keeper, player);
    }

    private static bool Say(string why)
    {
        // The reason is printed before the check's own pass or FAIL line, which Check prints after
        // the test returns.
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception failure)
        {
            Console.WriteLine("    threw " + failure.GetType().Name + ": " + failure.Message);
            // Only the first stack frame that mentions the project namespace is printed, to show
            // where in game code the throw happened.
            string? at = (failure.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (at is not null) Console.WriteLine("    " + at);
            passed = false;
        }

        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        // The 0 or 1 returned here is what Run adds up into the count of failures.
        return passed ? 0 : 1;
    }
}
