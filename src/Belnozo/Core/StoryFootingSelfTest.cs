/*
 * Self-tests the rules that keep scripted story creatures out of trunks and off tree crowns, and
 * returns the number of failed checks to the caller of Run. Each check builds a Grove, a
 * dictionary-backed voxel world with flat grass at a fixed height and oaks stamped into it. It
 * then calls StoryFooting and WolfPack directly, moving Mob instances frame by frame at 1/60 s
 * through Walk and Settle, with a stationary Stand as their target. Check wraps each test, turning
 * exceptions into failures and printing pass or FAIL, while Say prints a reason and returns false.
 * The last check reads the game's Intro source files and requires listed call texts to still
 * appear in them.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// A story creature stuck in the tree. The old den-finder looked for a place at the trunk of a
/// big oak - past the camera's reach on a tree, so the lens could not call it back until the
/// creature walked clear - and where it found one skipped below the trunk's foot to count its
/// crown, so a skeleton took its place on top of the crown at the level of the player, moving
/// along the bough in her sight and toward her. Witnessed: a sapling's slender trunk is past
/// reach, a grown oak's is not - which is why the skeleton stuck in one place and walked at
/// nothing when it met the other.
/// </summary>
public static class StoryFootingSelfTest
{
    /// <summary>
    /// One frame at 60 frames per second. Every simulated loop advances by this and passes it to
    /// Mob.Update and StoryFooting.Watch.
    /// </summary>
    const float Step = 1 / 60f;
    /// <summary>
    /// Converts metres to voxel units. Positions and speeds handed to the game's code are in
    /// voxels, while the printed readouts divide voxel distances by 2.
    /// </summary>
    static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>
    /// Runs the six checks in order and returns how many failed, zero when all pass. A throwing
    /// check counts as one failure and does not stop the checks after it.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        var skeleton = MobKind.Skeleton;
        var wolf = MobKind.Wolf;

        failures += Check("THE TRAP, and the ground through every part of a tree: a place looked for at a big oak's trunk is the ground at its foot (the old finder took it half-way up the trunk, where a skeleton stood is lifted out on top of the crown and stays there, walking at the player) - and a trunk, a crown too low for the body, or a crown's top is no place to stand; open ground and the ground under a high crown are",
            () => CeilingIsNoPlaceToStand(skeleton, wolf));
        failures += Check("the pack's den with a big oak at the very place it likes best is never inside the trunk or up it - without the rule it stood in the trunk - and in a forest of them every den stands wolf and skeleton clear, all three places",
            () => BigOaksAreNotInTheThinGaps(skeleton, wolf));
        failures += Check("a place in a trunk, or under a crown too low for the body, is settled on the clear ground nearest it - on the ground, not up the tree, the side asked for first; a place already clear is kept as it is",
            () => ADenInATreeIsSettledOnTheGround(skeleton, wolf));
        failures += Check("a creature up a tree is called after a moment and set down at the tree's foot, the player's side, on clear ground - and from there it walks to the player; a fallen log, a stump, a foot on the ground and the ground itself are never up a tree",
            () => AStrandedWolfComesDown(skeleton, wolf));
        failures += Check("one that gets nowhere while it should be coming on is set down nearer after six seconds - clear, on the ground, on its own side of the player a little outside the distance it was coming to - and never one that is getting somewhere, nor one with nowhere it need come",
            () => OneThatGetsNowhereComesNearer(wolf));
        // Passed as a method group because it takes no creature kinds.
        failures += Check("the game stands its story creatures clear and keeps them on their feet: the ground found through every part of a tree; each den looked for only where its creature stands clear, and the last resort settled; the pack, the skeleton and the girl each stood on clear ground; the pack and the skeleton watched every frame the world is not held - up a tree, or getting nowhere on the approach and in the fight",
            GameStandsItsCreaturesClear);
        return failures;
    }

    static string SourceRoot()
    {
        // Walks up from the build output folder until it finds one holding Belnozo.slnx. If none
        // is found, dir ends null and the path falls back to the current directory.
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// A door that does not exist is never open. One place is named by what is expected of it,
    /// so a rewording fails this line rather than reading as nothing measured at all.
    /// </summary>
    static bool Say(string why)
    {
        Console.WriteLine(why);
        // Returning false lets a test end with `return ok || Say(...)`, or with `return Say(...)`
        // on a failed step.
        return false;
    }

    static bool GameStandsItsCreaturesClear()
    {
        // The source files are read at run time, so outside a checkout holding them ReadAllText
        // throws, and Check counts that as a failure.
        string root = SourceRoot();
        string Text(string file) => File.ReadAllText(Path.Combine(root, "Core", "Intro", file));
        string shore = Text("GameShore.cs"), story = Text("GameStory.cs"), wolves = Text("GameWolves.cs"),
            skeleton = Text("GameSkeleton.cs"), wren = Text("GameWren.cs");
        // Each entry pairs a file's text with an exact snippet and the rule it stands for.
        // Snippets must match character for character, spacing included, so reformatting a line
        // breaks the check as surely as removing it.
        var expectations = new (string File, string Call, string Why)[]
        {
            // The den the wolf likes best, the first thing tried for the pack and the skeleton,
            // is found wherever the body stands clear - not at the trunk: on a big oak the
            // trunk's zone is past reach, and where it is lacked the old code counted the crown.
            // The place is found by the wolf's body, so the skeleton takes it either way.
            (shore, "StoryFooting.GroundTop(_world, ix, iz, nearY)", "SurfaceTopAt finds its ground with StoryFooting.GroundTop"),
            (story, "feet => StoryFooting.StandsClear(_world, feet, body.Width, body.Height)", "ChooseStoryDen passes the stands-clear rule"),
            (story, "return SettleDen(new Den(lead, left, right, toward, side), body);", "LastResortDen settles its places"),
            (story, "var trouble = StoryFooting.Watch(watch, _world, mob, dt, comingOn);", "KeepOnItsFeet watches with StoryFooting.Watch"),
            (story, "mob.PlaceFeet(down + Vector3.UnitY * 0.05f);", "KeepOnItsFeet sets the creature down"),
            (wolves, "if (!LessonHeld) KeepThePackOnItsFeet(pack, dt);", "TickWolves keeps the pack on its feet"),
            (wolves, "KeepOnItsFeet(pack, wolf, dt, close);", "every wolf of the pack is watched"),
            (wolves, "pack.Stage == PackStage.Approach && i == 0 ? WolfPack.LeapFromMetres", "the lead's approach is watched for headway"),
            (wolves, "SettleFeet(places[i], kind)", "SpawnPack stands each wolf on clear ground"),
            (wolves, "den = SettleDen(den, PackKind);", "the pack's cutscene settles its den first"),
            (wolves, "FindStoryDen(pack, dt, WolfPack.DenMetres, PackKind)", "the pack's den is looked for by the wolf's body"),
            (skeleton, "if (!LessonHeld) KeepTheSkeletonOnItsFeet(run, dt);", "TickSkeleton keeps the skeleton on its feet"),
            (skeleton, "SkeletonStage.Approach => SkeletonFight.LeapFromMetres,", "the skeleton's approach is watched for headway"),
            (skeleton, "SkeletonStage.Fight when !bones.Scripted => bones.Kind.AttackRangeMetres + StoryFooting.CloseInMetres,", "the skeleton's fight is watched for headway"),
            (skeleton, "feet = SettleFeet(feet, kind);", "SpawnSkeleton stands it on clear ground"),
            (skeleton, "FindStoryDen(run, dt, SkeletonFight.DenMetres, SkeletonKind)", "the skeleton's place is looked for by its body"),
            (wren, "SpawnAt(kind, SettleFeet(feet, kind)", "SpawnWren stands her on clear ground"),
            (wren, "StoryFooting.StandsClear(_world, at, body.Width, body.Height)", "ComeFromSpot asks that she stands clear"),
            (wren, "girl.PlaceFeet(SettleFeet(on, girl.Kind)", "her own stuck rule sets her on clear ground"),
        };
        // Stops at the first snippet that is missing and reports only that one; later entries are
        // not looked at.
        foreach (var (file, call, why) in expectations)
            if (!file.Contains(call, StringComparison.Ordinal)) return Say($"    {why} no longer: '{call}' is gone");
        return true;
    }

    /// <summary>
    /// Isolates one test: its bool result, or a thrown exception, becomes 0 or 1 for Run's total.
    /// The name line prints after any detail lines the test wrote.
    /// </summary>
    static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            // Prints only the first stack frame inside Belnozo code, which is usually the line
            // that threw.
            string? frame = (ex.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame != null) Console.WriteLine($"    {frame}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    // ---- The world ------------------------------------------------------------------------

    sealed class Grove : IVoxelSource
    {
        /// <summary>
        /// Top of the natural ground. Cells below it are solid, with y = 63 grass and everything
        /// lower dirt, so feet on open ground stand at y = 64.
        /// </summary>
        public const int Ground = 64;
        /// <summary>
        /// Only blocks placed with Set are stored. Every other cell comes from the rule in
        /// GetBlock, so the world has no edge.
        /// </summary>
        readonly Dictionary<(int, int, int), BlockType> _blocks = new();

        /// <summary>
        /// Overwrites any block already set, so where two oaks overlap, the later oak's leaves or
        /// trunk replace the earlier one's.
        /// </summary>
        public void Set(int x, int y, int z, BlockType block) => _blocks[(x, y, z)] = block;

        public BlockType GetBlock(int wx, int wy, int wz) =>
            _blocks.TryGetValue((wx, wy, wz), out var block) ? block
            : wy < Ground ? (wy == Ground - 1 ? BlockType.GrassPlains : BlockType.Dirt)
            : BlockType.Air;

        /// <summary>
        /// Every cell counts as loaded, so no code under test waits on, or skips, unloaded parts of
        /// the world here.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;

        /// <summary>
        /// An oak over the point, its trunk rising from the ground to <paramref name="height"/> -
        /// past the reach of a <see cref="StoryFooting.GroundZone.Trunk"/> zone here, like the big
        /// oaks the scripted owners sleep under.
        /// </summary>
        public void Oak(int x, int z, int height = 40, int crownFrom = 26, int radius = 9,
            BlockType trunk = BlockType.BarkOak)
        {
            // The trunk is a 2x2 column at x..x+1, z..z+1, running from Ground up to top-1. With
            // the defaults that is y 64 to 103.
            int top = Ground + height;
            for (int y = Ground; y < top; y++)
                for (int dz = 0; dz <= 1; dz++)
                    for (int dx = 0; dx <= 1; dx++)
                        Set(x + dx, y, z + dz, trunk);
            // The worldgen canopy: a leaf shell over an ellipsoid above the trunk, out to its
            // own diameter and half again, never through the trunk.
            int from = Ground + crownFrom;
            // With the defaults the crown spans y 90 to 108, giving cy = 99 and halfH = 9.
            int to = top + 4;
            float cy = (from + to) * 0.5f, halfH = (to - from) * 0.5f;
            for (int y = from; y <= to; y++)
                for (int dz = -radius; dz <= radius + 1; dz++)
                    for (int dx = -radius; dx <= radius + 1; dx++)
                    {
                        // The half-cell offset centres the ellipsoid between the two trunk
                        // columns, which is why dx and dz run from -radius to radius+1. A cell
                        // becomes leaves when its normalised squared distance is at most 1.
                        float nx = (dx - 0.5f) / radius, nz = (dz - 0.5f) / radius, ny = (y - cy) / halfH;
                        // Cells already holding this oak's trunk kind are kept, so leaves never
                        // replace bark inside the crown.
                        if (nx * nx + ny * ny + nz * nz > 1.0f || GetBlock(x + dx, y, z + dz) == trunk) continue;
                        Set(x + dx, y, z + dz, BlockType.LeavesOak);
                    }
        }

        /// <summary>
        /// The highest leaf layer, the crown's `to`. For the default height 40 it is 64 + 40 + 4 =
        /// 108.
        /// </summary>
        public static int CrownTop(int height = 40) => Ground + height + 4;
    }

    /// <summary>Where a den may not be placed: well behind the player.</summary>
    static bool OffLimits(float x, float z) => x < -V(4);

    /// <summary>
    /// A filter that accepts every point, passed where a den test should exclude nothing.
    /// </summary>
    static bool Anywhere(float x, float z) => true;

    /// <summary>The ground top the den-finder sees at a point.</summary>
    static float Surface(IVoxelSource world, float x, float z, float y) =>
        StoryFooting.GroundTop(world, (int)MathF.Floor(x), (int)MathF.Floor(z), y) ?? Grove.Ground;

    /// <summary>
    /// Floors each coordinate to pick the containing voxel, and counts only opaque blocks. This is
    /// the solidity test the den chooser is given.
    /// </summary>
    static bool Solid(IVoxelSource world, Vector3 p) =>
        Blocks.IsOpaque(world.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z)));

    // ---- Checks ----------------------------------------------------------------------------

    static bool CeilingIsNoPlaceToStand(MobKind skeleton, MobKind wolf)
    {
        var grove = new Grove();
        grove.Oak(0, 0);
        // OldGroundTop's walk at the trunk column gives the height the skeleton is first stood at
        // below. A null result falls back to the ground.
        int? old = OldGroundTop(grove, 0, 0, Grove.Ground);
        // GroundTop must see through the trunk to the grass beneath and return the foot's height,
        // 64. It must also find the plain ground at (5,5), under the crown but outside the trunk.
        if (StoryFooting.GroundTop(grove, 0, 0, Grove.Ground) != Grove.Ground)
            return Say($"    the ground at the oak's trunk is found at {StoryFooting.GroundTop(grove, 0, 0, Grove.Ground)}, not its foot at {Grove.Ground}");
        if (StoryFooting.GroundTop(grove, 5, 5, Grove.Ground) != Grove.Ground)
            return Say("    the ground under the crown is not found");

        var mob = Held(skeleton, new Vector3(1, old ?? Grove.Ground, 1));
        int frames = 0;
        // Lets the skeleton fall or rise for up to 120 frames, two seconds, stopping once its feet
        // are within half a voxel of the crown's top. The frame count and heights are only
        // printed, never asserted.
        for (; frames < 120 && mob.Feet.Y < Grove.CrownTop() - 0.5f; frames++) Settle(grove, mob, Step);
        // Height above the ground in metres, dividing voxels by 2 as the other readouts do.
        float lifted = (mob.Feet.Y - Grove.Ground) / 2f;
        Walk(grove, mob, new Vector3(V(16), Grove.Ground, 1), 10);
        Console.WriteLine($"    the old finder put the place {((old ?? Grove.Ground) - Grove.Ground) / 2f:F1} m up the trunk; a skeleton stood there was {lifted:F1} m up, on the crown, in {frames} frames - and after 10 s walking at the player {(mob.Feet.Y - Grove.Ground) / 2f:F1} m up");

        // Feet inside the trunk column and on the crown's top must both fail StandsClear for the
        // skeleton's body. The ground under the high crown and open ground 20 m out must both
        // pass.
        if (StoryFooting.StandsClear(grove, new Vector3(1, Grove.Ground, 1), skeleton.Width, skeleton.Height))
            return Say("    a skeleton stands clear inside the oak's trunk");
        if (StoryFooting.StandsClear(grove, new Vector3(1, Grove.CrownTop(), 1), skeleton.Width, skeleton.Height))
            return Say("    a skeleton stands clear on top of the oak's crown");
        if (!StoryFooting.StandsClear(grove, new Vector3(5.5f, Grove.Ground, 5.5f), skeleton.Width, skeleton.Height))
            return Say("    a skeleton does not stand clear on the ground under the oak's high crown");
        if (!StoryFooting.StandsClear(grove, new Vector3(V(20), Grove.Ground, 0.5f), wolf.Width, wolf.Height))
            return Say("    a wolf does not stand clear on open ground");

        // A low oak with a trunk 12 tall and a crown from 2 up with radius 5. Over (4, 0) its
        // lowest leaf is at y 69: there nx = 0.7, nz = -0.1 and ny = -4/7, summing to about 0.83,
        // only five cells above the ground.
        var low = new Grove();
        low.Oak(0, 0, 12, 2, 5);
        return !StoryFooting.StandsClear(low, new Vector3(4.5f, Grove.Ground, 0.5f), skeleton.Width, skeleton.Height)
            || Say("    a skeleton stands clear under a crown that comes down to its head");
    }

    static bool BigOaksAreNotInTheThinGaps(MobKind skeleton, MobKind wolf)
    {
        // Finds where the pack likes its den on empty ground first, so an oak can be planted
        // exactly there.
        var centre = new Vector3(0.5f, Grove.Ground, 0.5f);
        var open = new Grove();
        if (WolfPack.ChooseDen(centre, WolfPack.DenMetres, (x, z, y) => Surface(open, x, z, y), OffLimits,
                p => Solid(open, p), Anywhere, null) is not { } liked)
            return Say("    no den on open ground");

        var grove = new Grove();
        // An oak at (floor-1, floor-1) puts the lead's cell in the second column and row of its
        // 2x2 trunk, so the cell is inside the trunk.
        grove.Oak((int)MathF.Floor(liked.Lead.X) - 1, (int)MathF.Floor(liked.Lead.Z) - 1);
        // With no stand-clear rule, the chooser must still pick a lead the wolf cannot stand at.
        // If it does not, the oak is not in its way and the rest would prove nothing.
        if (WolfPack.ChooseDen(centre, WolfPack.DenMetres, (x, z, y) => Surface(grove, x, z, y), OffLimits,
                p => Solid(grove, p), Anywhere, null) is not { } unruled
            || StoryFooting.StandsClear(grove, unruled.Lead, wolf.Width, wolf.Height))
            return Say("    the oak is not where the den is liked best - this check proves nothing");

        foreach (var body in new[] { wolf, skeleton })
        {
            // With the rule, all three places of the den must let the body stand clear. The same
            // grove is asked once for the wolf and once for the skeleton.
            if (WolfPack.ChooseDen(centre, WolfPack.DenMetres, (x, z, y) => Surface(grove, x, z, y), OffLimits,
                    p => Solid(grove, p), Anywhere,
                    feet => StoryFooting.StandsClear(grove, feet, body.Width, body.Height)) is not { } den)
                return Say($"    no den for the {body.Name} beside one oak");
            foreach (var place in new[] { den.Lead, den.Left, den.Right })
                if (!StoryFooting.StandsClear(grove, place, body.Width, body.Height))
                    return Say($"    the {body.Name}'s den has a place at ({place.X:F1},{place.Y:F1},{place.Z:F1}) where it cannot stand clear");
        }

        // Plants 625 oaks on a 9-cell grid from -108 to 108. Their radius-9 crowns overlap
        // overhead, but the leaves start 26 cells up, so the ground between trunks stays open.
        var forest = new Grove();
        for (int z = -12; z <= 12; z++)
            for (int x = -12; x <= 12; x++)
                forest.Oak(x * 9, z * 9);
        int found = 0;
        // Uses 16 sample centres, x from 3.5 to 29 and z cycling through five rows 1.3 apart, each
        // tried for both bodies: 32 attempts in all, with nothing off limits.
        for (int i = 0; i < 16; i++)
        {
            var at = new Vector3(3.5f + i * 1.7f, Grove.Ground, 4.5f + i % 5 * 1.3f);
            foreach (var body in new[] { wolf, skeleton })
            {
                if (WolfPack.ChooseDen(at, WolfPack.DenMetres, (x, z, y) => Surface(forest, x, z, y), (_, _) => false,
                        p => Solid(forest, p), Anywhere,
                        feet => StoryFooting.StandsClear(forest, feet, body.Width, body.Height)) is not { } den)
                    continue;
                // A den that is not found is skipped, but every den that is found must be clear at
                // all three of its places.
                found++;
                foreach (var place in new[] { den.Lead, den.Left, den.Right })
                    if (!StoryFooting.StandsClear(forest, place, body.Width, body.Height))
                        return Say($"    in the forest, the {body.Name}'s den has a place at ({place.X:F1},{place.Y:F1},{place.Z:F1}) where it cannot stand clear");
            }
        }
        Console.WriteLine($"    {found} of 32 dens found in the forest, every place of every one clear");
        // At least 24 of the 32 must succeed, three in four, so a rule that rejects nearly every
        // place among trees still fails.
        return found >= 24 || Say($"    only {found} of 32 dens found in a forest with room between its trees");
    }

    static bool ADenInATreeIsSettledOnTheGround(MobKind skeleton, MobKind wolf)
    {
        var grove = new Grove();
        grove.Oak(0, 0);
        // The player is 30 m out along +x, the side a moved spot is expected to favour.
        var player = new Vector3(V(30), Grove.Ground, 1);

        // Asks from inside the trunk at (1,64,1) with a search radius of 6. The answer must be at
        // ground height within 0.01, clear, no more than 2.5 m away, and at X above 1, toward the
        // player.
        if (StoryFooting.ClearSpotNear(grove, new Vector3(1, Grove.Ground, 1), skeleton.Width, skeleton.Height, 6f, player, null) is not { } beside)
            return Say("    nowhere clear found beside the oak's trunk");
        if (MathF.Abs(beside.Y - Grove.Ground) > 0.01f)
            return Say($"    the place beside the trunk is {(beside.Y - Grove.Ground) / 2f:F1} m off the ground");
        if (!StoryFooting.StandsClear(grove, beside, skeleton.Width, skeleton.Height))
            return Say("    the place beside the trunk is not clear");
        if (Flat(beside, new Vector3(1, 0, 1)) > 2.5f)
            return Say($"    the place beside the trunk is {Flat(beside, new Vector3(1, 0, 1)):F1} m from it");
        if (beside.X <= 1)
            return Say("    the place beside the trunk is not on the side asked for");

        var low = new Grove();
        low.Oak(0, 0, 12, 2, 5);
        if (StoryFooting.ClearSpotNear(low, new Vector3(3.5f, Grove.Ground, 1), skeleton.Width, skeleton.Height, 6f, player, null) is not { } outFrom)
            return Say("    nowhere clear found out from under the low crown");
        if (!StoryFooting.StandsClear(low, outFrom, skeleton.Width, skeleton.Height) || MathF.Abs(outFrom.Y - Grove.Ground) > 0.01f)
            return Say("    the place out from under the low crown is not clear ground");

        var clear = new Vector3(V(15), Grove.Ground, 3.25f);
        // A spot that already stands clear must come back equal, not shifted; == compares all
        // three coordinates exactly.
        return StoryFooting.ClearSpotNear(grove, clear, wolf.Width, wolf.Height, 6f, player, null) == clear
            || Say("    a place already clear was moved");
    }

    static bool AStrandedWolfComesDown(MobKind skeleton, MobKind wolf)
    {
        var grove = new Grove();
        grove.Oak(0, 0);
        var player = new Vector3(V(16), Grove.Ground, 1);
        int? old = OldGroundTop(grove, 0, 0, Grove.Ground);
        // The skeleton is stood at the height OldGroundTop reports for the trunk, settled for a
        // second, then walked at the player for six. It must end at least 6 m up, or the check
        // reports that it proves nothing.
        var mob = Held(skeleton, new Vector3(1, old ?? Grove.Ground, 1));
        Settle(grove, mob, 1);
        Walk(grove, mob, player, 6);
        if (mob.Feet.Y < Grove.Ground + V(6))
            return Say($"    the skeleton is not stranded up the tree ({(mob.Feet.Y - Grove.Ground) / 2f:F1} m up) - this check proves nothing");
        if (!StoryFooting.UpATree(grove, mob.Feet, mob.Kind.Width))
            return Say("    the skeleton on the crown is not up a tree");

        // A fresh watch anchored where the stranded creature stands. It is fed one frame at a
        // time, alongside the creature's own update.
        var watch = new FootWatch { Anchor = mob.Feet };
        float called = -1;
        // called keeps the loop time of the frame on which Watch first reports UpATree, searching
        // at most two seconds.
        for (float t = 0; t < 2 && called < 0; t += Step)
        {
            mob.Update(grove, Step, new Stand(player), true);
            if (StoryFooting.Watch(watch, grove, mob, Step, true) == FootTrouble.UpATree) called = t;
        }
        if (called < 0)
            return Say("    the skeleton up the tree was never called");
        // 0.46666667 is 28 frames of 1/60 s. A call sooner than that leaves too little time for a
        // landing to come to rest.
        if (called < 0.46666667f)
            return Say($"    it was called after {called:F2} s - before its landing could settle");

        // DownFrom is asked for a spot toward the player. It must be on the ground, clear for the
        // body, and no more than 12 m across from where the skeleton stood.
        if (StoryFooting.DownFrom(grove, mob.Feet, mob.Kind.Width, mob.Kind.Height, player, null) is not { } down)
            return Say("    nowhere to set it down");
        if (MathF.Abs(down.Y - Grove.Ground) > 0.01f || !StoryFooting.StandsClear(grove, down, mob.Kind.Width, mob.Kind.Height))
            return Say($"    set down {(down.Y - Grove.Ground) / 2f:F1} m off the ground, or not clear");
        if (Flat(down, mob.Feet) > 12)
            return Say($"    set down {Flat(down, mob.Feet):F1} m from where it stood");

        // Lifted 0.05 as in Held, then walked for 12 s. It must come within 2 m of the player,
        // showing the spot joins the player's ground on foot.
        mob.PlaceFeet(down + Vector3.UnitY * 0.05f);
        float closest = Walk(grove, mob, player, 12);
        if (closest > 2)
            return Say($"    set down, it came no nearer than {closest:F1} m to the player");
        Console.WriteLine($"    called after {called:F2} s up the tree, set down {Flat(down, player):F1} m from the player, and came to {closest:F1} m");

        var woods = new Grove();
        // These cases must not count as up a tree: bare ground, the top of an 8-block log lying
        // along x 10 to 17, the top of a 2-high stump at x 30, and feet beside a slim oak's trunk
        // at x 50..51. The top of that oak's crown, y 98, must count.
        for (int x = 10; x < 18; x++) woods.Set(x, Grove.Ground, 0, BlockType.BarkOak);
        for (int y = 0; y < 2; y++) woods.Set(30, Grove.Ground + y, 0, BlockType.BarkOak);
        woods.Oak(50, 0, 30, 20, 4);
        if (StoryFooting.UpATree(woods, new Vector3(5.5f, Grove.Ground, 0.5f), wolf.Width))
            return Say("    the ground is up a tree");
        if (StoryFooting.UpATree(woods, new Vector3(14.5f, Grove.Ground + 1, 0.5f), wolf.Width))
            return Say("    a fallen log is up a tree");
        if (StoryFooting.UpATree(woods, new Vector3(30.5f, Grove.Ground + 2, 0.5f), wolf.Width))
            return Say("    a stump is up a tree");
        if (StoryFooting.UpATree(woods, new Vector3(49.3f, Grove.Ground, 0.5f), wolf.Width))
            return Say("    a foot beside the trunk is up a tree");
        return StoryFooting.UpATree(woods, new Vector3(51, Grove.CrownTop(30), 1), wolf.Width)
            || Say("    the top of a crown is not up a tree");
    }

    static bool OneThatGetsNowhereComesNearer(MobKind wolf)
    {
        var world = new Grove();
        var player = new Vector3(0.5f, Grove.Ground, 0.5f);
        // Held and only updated, never stalked, so the wolf stays 20 m from the player while Watch
        // is told it should be coming on.
        var still = Held(wolf, new Vector3(V(20), Grove.Ground, 0.5f));
        var watch = new FootWatch { Anchor = still.Feet };
        float called = -1;
        for (float t = 0; t < 8 && called < 0; t += Step)
        {
            still.Update(world, Step, new Stand(player), true);
            if (StoryFooting.Watch(watch, world, still, Step, true) == FootTrouble.NoHeadway) called = t;
        }
        if (called < 0)
            return Say("    a wolf stood still where it should come on was never called");
        // 5.9666667 is 358 frames of 1/60 s, one frame under six seconds, because the first frame
        // is timed at zero.
        if (called < 5.9666667f)
            return Say($"    it was called after {called:F2} s");

        // The same still wolf, watched for 12 s with comingOn false, must never draw any trouble.
        var idle = new FootWatch { Anchor = still.Feet };
        for (float t = 0; t < 12; t += Step)
            if (StoryFooting.Watch(idle, world, still, Step, false) != FootTrouble.None)
                return Say("    one with nowhere it need come was called");

        // A wolf stalking in from 30 m at only 0.6 m/s covers about 6 m in 10 s. That slow headway
        // must never count as getting nowhere.
        var walker = Held(wolf, new Vector3(V(30), Grove.Ground, 0.5f));
        var walking = new FootWatch { Anchor = walker.Feet };
        var stand = new Stand(player);
        for (float t = 0; t < 10; t += Step)
        {
            walker.Stalk(world, player, V(0.6f), Step);
            walker.Update(world, Step, stand, true);
            if (StoryFooting.Watch(walking, world, walker, Step, true) != FootTrouble.None)
                return Say($"    one walking in at 0.6 m/s was called at {t:F1} s");
        }

        // Nearer is asked to set the still wolf 7 m from the player. The result must be within 1.6
        // m of that distance, on the +x side where the wolf stood, clear, and at ground height.
        float distance = 7;
        if (StoryFooting.Nearer(world, still.Feet, player, distance, wolf.Width, wolf.Height, null) is not { } nearer)
            return Say("    nowhere nearer to set it down");
        if (MathF.Abs(Flat(nearer, player) - distance) > 1.6f)
            return Say($"    set down {Flat(nearer, player):F1} m from the player, not {distance:F1}");
        if (nearer.X <= player.X)
            return Say("    set down on the far side of the player from where it was");
        return StoryFooting.StandsClear(world, nearer, wolf.Width, wolf.Height) && MathF.Abs(nearer.Y - Grove.Ground) < 0.01f
            || Say("    set down somewhere not clear");
    }

    /// <summary>
    /// <c>ForEachCentre</c>'s walk, before the fix - the ground found at a transform's centre.
    /// </summary>
    static int? OldGroundTop(IVoxelSource world, int x, int z, float nearY)
    {
        // A cell counts as ground when it is solid and is not air, water, one of the listed wood
        // kinds or one of the two listed leaf kinds. Any other solid block counts.
        bool Ground(int y)
        {
            var b = world.GetBlock(x, y, z);
            if (b is BlockType.Air or BlockType.Water || !Blocks.IsSolid(b)) return false;
            return !(b is BlockType.Wood or BlockType.PineWood or BlockType.BarkOak
                or BlockType.BarkOak or BlockType.BarkOak or BlockType.BarkOak
                or BlockType.LeavesCanopy or BlockType.BushLeaves);
        }
        // Starts three cells above the given height. If that cell is ground, it climbs while the
        // cells stay ground, up to 16 more, and returns where the climb stops. Otherwise it scans
        // down up to 28 cells for one whose cell below is ground and returns that cell, or null if
        // none is found.
        int top = (int)MathF.Floor(nearY) + 3;
        if (Ground(top))
        {
            for (int i = 0; i < 16 && Ground(top); i++) top++;
            return top;
        }
        for (int i = 0; i < 28; i++, top--) if (Ground(top - 1)) return top;
        return null;
    }

    /// <summary>A creature held at a place by the lens, as the promise is made in the game.</summary>
    static Mob Held(MobKind kind, Vector3 feet) => new(kind, feet + Vector3.UnitY * 0.05f, 1, new Random(7)) { Scripted = true };

    /// <summary>Walks the creature at the point; every frame's closest approach in metres.</summary>
    static float Walk(IVoxelSource world, Mob mob, Vector3 goal, float seconds, float metresPerSecond = 2.2f)
    {
        // The goal carries a Stand so Update has a target. Stalk is called before Update every
        // frame, at the speed converted to voxels.
        var stand = new Stand(goal);
        float closest = float.MaxValue;
        for (float t = 0; t < seconds; t += Step)
        {
            mob.Stalk(world, goal, V(metresPerSecond), Step);
            mob.Update(world, Step, stand, true);
            // The minimum is taken over every frame, so a creature that passes the goal still
            // scores its nearest approach.
            closest = MathF.Min(closest, Flat(mob.Feet, goal));
        }
        return closest;
    }

    /// <summary>Falls and settles in place - the world while a place is looked for.</summary>
    static void Settle(IVoxelSource world, Mob mob, float seconds)
    {
        // A target 40 m out along +x. Settle issues no Stalk, only updates.
        var stand = new Stand(mob.Feet + new Vector3(V(40), 0, 0));
        for (float t = 0; t < seconds; t += Step) mob.Update(world, Step, stand, true);
    }

    /// <summary>
    /// Horizontal distance only, ignoring Y, divided by 2 to match the metre readouts.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length() / 2f;

    /// <summary>A creature's body, for feet - the owners only move on their own bodies.</summary>
    sealed class Stand : ICombatTarget
    {
        /// <summary>
        /// Position stays fixed unless set. Health is constant and damage, healing and status are
        /// ignored, so a creature's attacks never change the target.
        /// </summary>
        public Stand(Vector3 at) => Position = at;
        public Vector3 Position { get; set; }
        public float Health => 100;
        public float MaxHealth => 100;
        public bool IsAlive => true;
        public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source) { }
        public void Heal(float amount) { }
        public void AddStatus(StatusKind kind, float magnitude, float duration) { }
    }
}
