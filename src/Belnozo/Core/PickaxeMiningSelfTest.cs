using System.Numerics;

using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks the pickaxe the weapons bench forges and the speed and yield it mines rock at
/// (PM1-PM11).
///
/// A pickaxe turns the sword's damage rule around (PM4): a head of one material mines best, a
/// mixed head hits hardest. Mining speed is the head's weighted average of its materials, from
/// 100% for wood to 400% for skysteel. The EXTRA YIELD counts only the head's best material: a
/// point a block at the rock's own tier, one more a tier above it, and a block of a LOWER
/// material takes one back; 8, 24, 48 and 80 points give one to four extra blocks, four the
/// most. A miner with no pickaxe is asked for one, and a rock pays the yield of the pick in hand.
/// No game is started and no GPU is needed: the miner, the yield and the card are pure.
/// </summary>
public static class PickaxeMiningSelfTest
{
    /// <summary>The haft's column - the forge grid is 15 wide, so 7 is its middle.</summary>
    private const int Haft = 7;

    /// <summary>A rock node's place in the world.</summary>
    private const int NodeX = 7360, NodeZ = 8320;

    /// <summary>Runs every check. 0 when all pass.</summary>
    public static int Run()
    {
        // Run returns the number of failed checks, not a flag: each Check adds 1 on a fail or a
        // throw, so 0 means every check passed and 3 means three failed.
        var failures = 0;

        failures += Check(
            "PM1 THE PICKAXE IS FORGED: its own shape at the weapons bench, 15 x 20 - the bottom 13 rows (65%) the handle, the top 7 (35%) the head - its own six materials (brass yes, copper no), taught by any smith from the first ring",
            PM1Forged);

        failures += Check(
            "PM2 MINING SPEED: wood 100%, stone 150%, brass 200%, iron 250%, steel 300%, skysteel 400% for a pure head, and the head's AVERAGE otherwise - 12 wood and 1 skysteel is 123%, close to base",
            PM2Speed);

        failures += Check(
            "PM3 MINING YIELD: only the head's best material earns, a point a block at the rock's own tier and one more a tier above it; a block of any lower material takes one back; 8 points a block, each next step 8 more (8, 24, 48, 80), 4 the most",
            PM3Yield);

        failures += Check(
            "PM4 THE CONFLICT: an all-skysteel head mines every rock best, a head of skysteel and steel hits hardest - the forge's own damage rule, unchanged",
            PM4Conflict);

        failures += Check(
            "PM5 TIME AND STRIKES: stone 2 s and copper 4 s at 100%, divided by the pick's speed, never under 0.75 s; struck round(time / 0.75) times and at least once",
            PM5Time);

        failures += Check(
            "PM6 A ROCK NEEDS A PICKAXE: a press on a rock node goes through the miner and nothing is paid until it finishes; timber is gathered at once; with no miner (a check, the server) a rock is worked at once; the prompt says MINE with a pick in hand and HOLD A PICKAXE TO MINE without",
            PM6Gate);

        failures += Check(
            "PM7 THE YIELD IS PAID: a stone node and an iron pit pay the head's extra blocks with an iron pick in the hand, and nothing extra with a sword or an empty hand",
            PM7Paid);

        failures += Check(
            "PM8 THE CARD AND THE BENCH: a pickaxe's card says MINING SPEED and EXTRA YIELD for every rock, a sword's does not; the bench's readout says MINING SPEED and the head's damage",
            PM8Card);

        failures += Check(
            "PM9 THE WIRING: the game's miner and its clock, strikes that hit nothing, the camps' and dungeons' pits and the online presses through the miner, the dials loaded by the game, the tool and the server",
            PM9Wiring);

        failures += Check(
            "PM10 THE MINING DIAL: while a rock is mined the growth dial's ring at the reticle fills with the job - empty at the first strike, a quarter round a quarter through, whole at the end - with the rock's name and the seconds left in it (3.0S), in the crop dial's place; the prompt line is left empty, not a row of bars",
            PM10Dial);

        failures += Check(
            "PM11 MOVING STOPS IT (the Gamemaker, 2026-11-04: \"We dont need a stop minning, they should be able to move the character to cancel\"): a step of more than a quarter of a block across the ground stops the mining - a step is that within a tenth of a second - while a whole job's strikes move the body nowhere and a hop on the spot does not count; no STOP MINING, and E again leaves the job going",
            PM11MoveToStop);

        return failures;
    }

    /// <summary>A pickaxe: a wooden haft up the handle, and the head's blocks laid in the head's
    /// rows, each row from the haft outwards.</summary>
    private static ForgeDesign Pick(params (ForgeMaterial Material, int Count)[] head)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Pickaxe);
        // The haft runs from CoreRows up to HandleRows in the middle column, so the handle has its
        // wood. Mining.HeadOf is expected to leave these cells out (PM1 checks that wood is absent
        // from a pure iron head).
        for (var y = design.CoreRows; y < design.HandleRows; y++)
            design.TryPlace(Haft, y, ForgeLayer.Middle, ForgeMaterial.Wood);
        var cells = new List<(int X, int Y)>();
        // Head cells are filled row by row from HandleRows to Height, and each row goes outward
        // from the haft: 7, 6, 8, 5, 9 and so on. With the grid 15 wide, that is 15 cells a row
        // across the 7 head rows, 105 cells in all.
        for (var y = design.HandleRows; y < design.Height; y++)
        {
            cells.Add((Haft, y));
            for (var step = 1; step <= Haft; step++)
            {
                cells.Add((Haft - step, y));
                cells.Add((Haft + step, y));
            }
        }
        // The head list is expanded in the order given, so (Skysteel, 20), (Steel, 20) puts the
        // skysteel nearest the haft in the lower head rows.
        var materials = head.SelectMany(h => Enumerable.Repeat(h.Material, h.Count)).ToList();
        // Materials beyond the 105 head cells are dropped without a word. A cell the design
        // refuses throws, so a fixture that cannot be built fails its check loudly instead of
        // testing a smaller head.
        for (var i = 0; i < materials.Count && i < cells.Count; i++)
            if (!design.TryPlace(cells[i].X, cells[i].Y, ForgeLayer.Middle, materials[i]))
                throw new InvalidOperationException($"the fixture could not place {materials[i]} at {cells[i]}");
        return design;
    }

    private static ItemDefinition PickItem(params (ForgeMaterial Material, int Count)[] head) => Pick(head).ToItemDefinition();

    private static Dictionary<ForgeMaterial, int> Head(params (ForgeMaterial Material, int Count)[] head) =>
        head.Where(h => h.Count > 0).ToDictionary(h => h.Material, h => h.Count);

    /// <summary>Puts <paramref name="item"/> in the first hotbar slot and holds it.</summary>
    private static void Hold(Player player, ItemDefinition item)
    {
        // The item goes into both the inventory and hotbar slot 0, and slot 0 is selected, so
        // Hotbar.Selected and the mining code both see it as held.
        player.Inventory.TryAdd(item);
        player.Hotbar.Store(0, item);
        player.Hotbar.Select(0);
    }

    // ----------------------------------------------------------

    private static bool PM1Forged()
    {
        var pick = new ForgeDesign(ForgeWeaponKind.Pickaxe);
        if (pick.Width != 15 || pick.Height != 20 || pick.HandleRows != 13)
            return Say($"    the grid is {pick.Width} x {pick.Height}, handle {pick.HandleRows}");
        // 13 of 20 rows is exactly 0.65. The tolerance only absorbs float rounding.
        if (MathF.Abs((float)pick.HandleRows / pick.Height - 0.65f) > 1e-3f) return Say("    the handle is not 65% of the height");
        if (pick.Archetype != Archetype.Pickaxe || ForgeKinds.ToArchetype(ForgeWeaponKind.Pickaxe) != Archetype.Pickaxe ||
            ForgeKinds.FromArchetype(Archetype.Pickaxe) != ForgeWeaponKind.Pickaxe) return Say("    the shape is not the pickaxe's archetype both ways");
        // Row 12 is the last handle row and row 13 the first head row, so these three probes pin
        // the boundary from both sides. Row 19 is the top of the head.
        if (pick.IsHandleCell(Haft, 19) || !pick.IsHandleCell(Haft, 12) || pick.IsHandleCell(0, 13))
            return Say("    the head is not the rows above the handle");

        // the forged item: the pickaxe archetype, its head counted whole and the haft left out
        var item = PickItem((ForgeMaterial.Iron, 20));
        if (item.Archetype != Archetype.Pickaxe || !Mining.IsPickaxe(item) || item.Name != "Forged Pickaxe")
            return Say($"    the forged item is '{item.Name}', {item.Archetype}");
        if (Mining.HeadOf(item).GetValueOrDefault(ForgeMaterial.Iron) != 20 || Mining.HeadOf(item).ContainsKey(ForgeMaterial.Wood))
            return Say("    the head counts the haft, or misses blocks");
        if (Mining.IsPickaxe(new ItemDefinition { Archetype = Archetype.Axe })) return Say("    an axe is a pickaxe");

        // the forge's own offer list and shape list, the smiths' lessons and the first ring's unlock
        var offered = ForgeMaterials.ForKind(ForgeWeaponKind.Pickaxe).Select(m => m.Material).ToList();
        if (!offered.SequenceEqual(Mining.PickMaterials) || !offered.Contains(ForgeMaterial.Brass) || offered.Contains(ForgeMaterial.Copper))
            return Say("    the bench offers " + string.Join(", ", offered));
        if (ForgeMaterials.ForKind(ForgeWeaponKind.Sword).Any(m => m.Material == ForgeMaterial.Brass))
            return Say("    a sword is offered brass");
        if (!ForgeScreen.Shapes.Any(s => s.Kind == ForgeWeaponKind.Pickaxe && s.Label == "PICKAXE"))
            return Say("    the bench does not list the pickaxe");
        var ring = RingBook.Default().Rings[0].Archetypes;
        if (ring is null || !ring.Contains("Pickaxe")) return Say("    the first ring does not allow a pickaxe");
        // The smith's lesson is checked as source text, so a change to its formatting in
        // Training.cs fails this check even if the behaviour is the same.
        if (!Source("Items", "Training.cs").Contains("(ForgeWeaponKind.Pickaxe, \"Pickaxes\", 100),"))
            return Say("    no smith teaches the pickaxe");

        // ...and end to end: a smith who has learned the pickaxe forges one of brass, and is
        // refused one of copper
        var player = new Player();
        // A Forging of 99 and 200 of each material are there so that the only reason left for the
        // bench to refuse is the material rule being tested.
        player.Attributes.Forging = 99;
        player.Learn(Trainings.For(ForgeWeaponKind.Pickaxe));
        // A no-op Ground callback, presumably so anything the bench would put down has nowhere to
        // go. The check runs with no world.
        player.Ground = _ => { };
        foreach (var m in new[] { ForgeMaterial.Wood, ForgeMaterial.Brass, ForgeMaterial.Copper }) player.GiveMaterial(m, 200);

        var made = BenchRequests.Apply(player, BenchRequests.WeaponOrder(PickItem((ForgeMaterial.Brass, 12)), null, "Brass Pick"), new BenchContext());
        if (!made.Done) return Say("    the bench refused a brass pick: " + made.Line);
        var copper = BenchRequests.Apply(player, BenchRequests.WeaponOrder(PickItem((ForgeMaterial.Copper, 12)), null, "Copper Pick"), new BenchContext());
        // The exact refusal wording is part of the contract, and a copper pick must be refused
        // with it.
        if (copper.Done || copper.Line != "COPPER CANNOT BE FORGED INTO A PICKAXE")
            return Say("    a copper pick: " + (copper.Done ? "made" : copper.Line));
        return true;
    }

    // ----------------------------------------------------------

    private static bool PM2Speed()
    {
        // This table is in the order of Mining.PickMaterials: wood, stone, brass, iron, steel,
        // skysteel. If that order is changed, this table must change with it.
        float[] wanted = [1.0f, 1.5f, 2.0f, 2.5f, 3.0f, 4.0f];
        for (var i = 0; i < Mining.PickMaterials.Length; i++)
        {
            var speed = Mining.SpeedOf(Head((Mining.PickMaterials[i], 20)));
            if (MathF.Abs(speed - wanted[i]) > 1e-3f)
                return Say($"    a pure {Mining.PickMaterials[i]} head mines at {speed * 100:0}%, not {wanted[i] * 100:0}%");
        }

        // 12 wood and 1 skysteel: (1*12 + 4*1) / 13, about 123%
        var mixed = Mining.SpeedOf(Head((ForgeMaterial.Wood, 12), (ForgeMaterial.Skysteel, 1)));
        // (1×12 + 4×1) / 13 = 16/13 ≈ 1.2308, so 123%. The 1.25 ceiling also rules out any rule
        // that lets the best block dominate.
        if (MathF.Abs(mixed - 16f / 13f) > 1e-3f || mixed > 1.25f)
            return Say($"    12 wood and 1 skysteel mine at {mixed * 100:0}%");

        if (Mining.SpeedOf(Head()) != 1f) return Say("    an empty head is not the base");
        // a forged head of half iron, half steel: the average of 250% and 300%
        var odd = Mining.SpeedOf(Mining.HeadOf(PickItem((ForgeMaterial.Iron, 10), (ForgeMaterial.Steel, 10))));
        // (2.5×10 + 3.0×10) / 20 = 2.75. This is read through a forged item, so it also checks
        // that HeadOf counts the two materials correctly.
        return MathF.Abs(odd - 2.75f) < 1e-3f || Say($"    10 iron and 10 steel mine at {odd * 100:0}%");
    }

    // ----------------------------------------------------------

    private static bool PM3Yield()
    {
        // the step table and its cap
        int[] wanted = [0, 7, 8, 23, 24, 47, 48, 79, 80, 500];
        // Each step crosses a threshold exactly: 7 gives nothing and 8 gives one, 23 and 24, 47
        // and 48, 79 and 80. The value 500 checks the cap of 4.
        int[] bonus = [0, 0, 1, 1, 2, 2, 3, 3, 4, 4];
        for (var i = 0; i < wanted.Length; i++)
            if (Mining.BonusBlocks(wanted[i]) != bonus[i])
                return Say($"    {wanted[i]} points give {Mining.BonusBlocks(wanted[i])} blocks, not {bonus[i]}");

        // an iron head earns a point a block on iron, and more on stone, a lower rock
        if (Mining.YieldPoints(Head((ForgeMaterial.Iron, 8)), ResourceKind.Iron) != 8)
            return Say("    8 iron blocks are not 8 points on iron");
        // Iron on stone is one tier above, so each block is worth 1 + 1 = 2 points. The expected
        // 24 for 8 blocks means each block earns 3 here, so this fixes what "more on a lower rock"
        // is worth.
        if (Mining.YieldPoints(Head((ForgeMaterial.Iron, 8)), ResourceKind.Stone) != 24)
            return Say("    iron is not worth more on stone");
        // a brass head earns nothing on iron, a rock above it
        if (Mining.YieldPoints(Head((ForgeMaterial.Brass, 40)), ResourceKind.Iron) != 0) return Say("    brass earns on iron");
        // a wooden head earns on no rock
        if (Mining.Rocks.Any(r => Mining.YieldPoints(Head((ForgeMaterial.Wood, 100)), r) != 0))
            return Say("    a wooden head earns a yield");
        // nor does 12 wood and 1 skysteel: the wood takes back what the one skysteel block earns
        if (Mining.Rocks.Any(r => Mining.YieldPoints(Head((ForgeMaterial.Wood, 12), (ForgeMaterial.Skysteel, 1)), r) != 0))
            return Say("    12 wood and 1 skysteel earn a yield");

        // per block: it counts only the head's best material, and a worse one takes one back
        if (Mining.YieldPoints(Head((ForgeMaterial.Iron, 30), (ForgeMaterial.Wood, 6)), ResourceKind.Iron) != 24)
            return Say("    lower blocks do not count against");

        // and read off the pick itself: 24 iron is +2 on iron
        var pick = PickItem((ForgeMaterial.Iron, 24));
        if (Mining.BonusOn(pick, ResourceKind.Iron) != 2) return Say($"    a 24-iron pick earns {Mining.BonusOn(pick, ResourceKind.Iron)} on iron");
        if (Mining.BonusOn(pick, ResourceKind.Wood) != 0 || Mining.BonusOn(new ItemDefinition { Archetype = Archetype.Sword }, ResourceKind.Stone) != 0)
            return Say("    a yield is earned off a rock, or by a sword");

        // Swap returns the tuning it replaces, and the finally puts it back, so the shrunken dials
        // (a step of 4, a cap of 2) never leak into later checks.
        var saved = MiningTuning.Swap(new MiningConfig { YieldStepBlocks = 4, YieldMaxBlocks = 2 });
        try
        {
            // With a step of 4 the thresholds become 4, 12, 24 and so on: 4 gives 1, 12 gives 2,
            // and 1000 is held to the cap of 2.
            return Mining.BonusBlocks(4) == 1 && Mining.BonusBlocks(12) == 2 && Mining.BonusBlocks(1000) == 2 ||
                   Say("    the yield dials are not obeyed");
        }
        finally { MiningTuning.Swap(saved); }
    }

    // ----------------------------------------------------------

    private static bool PM4Conflict()
    {
        var skysteel = Pick((ForgeMaterial.Skysteel, 40));
        var mixed = Pick((ForgeMaterial.Skysteel, 20), (ForgeMaterial.Steel, 20));
        // Damage must favour the mixed head and yield the pure one. This is the trade that PM4
        // exists to keep.
        if (!(mixed.ComputeDamage() > skysteel.ComputeDamage()))
            return Say($"    the mixed head hits {mixed.ComputeDamage():0.0}, the pure {skysteel.ComputeDamage():0.0}");
        // Both heads are read through ToBlueprint, the same route the forge uses. That way the
        // points come from what HeadOf sees, not from the fixture's own tally.
        var purePoints = Mining.HeadOf(skysteel.ToBlueprint());
        var mixedPoints = Mining.HeadOf(mixed.ToBlueprint());

        // yield: the pure head earns at least as much as the mixed one on every rock
        foreach (var kind in Mining.Rocks)
            if (Mining.BonusBlocks(Mining.YieldPoints(purePoints, kind)) < Mining.BonusBlocks(Mining.YieldPoints(mixedPoints, kind)))
                return Say($"    the mixed head out-yields the pure on {kind}");

        // ...and more on iron
        if (Mining.BonusBlocks(Mining.YieldPoints(purePoints, ResourceKind.Iron))
            <= Mining.BonusBlocks(Mining.YieldPoints(mixedPoints, ResourceKind.Iron)))
            return Say("    the pure head is no better on iron");

        // speed: 400% against the mixed head's 350%
        if (Mining.SpeedOf(purePoints) <= Mining.SpeedOf(mixedPoints)) return Say("    the mixed head mines as fast");

        // and no pure head of another material out-yields skysteel on any rock
        foreach (var m in Mining.PickMaterials)
            foreach (var kind in Mining.Rocks)
                if (Mining.BonusBlocks(Mining.YieldPoints(Head((m, 40)), kind)) > Mining.BonusBlocks(Mining.YieldPoints(purePoints, kind)))
                    return Say($"    {m} out-yields skysteel on {kind}");

        Console.WriteLine($"    {40} skysteel: damage {skysteel.ComputeDamage():0.0}, +{Mining.BonusBlocks(Mining.YieldPoints(purePoints, ResourceKind.Iron))} on iron; " +
                          $"half steel: damage {mixed.ComputeDamage():0.0}, +{Mining.BonusBlocks(Mining.YieldPoints(mixedPoints, ResourceKind.Iron))} on iron");
        return true;
    }

    // ----------------------------------------------------------

    private static bool PM5Time()
    {
        if (Mining.Seconds(ResourceKind.Stone, 1) != 2f || Mining.Seconds(ResourceKind.Copper, 1) != 4f)
            return Say("    stone and copper are not 2 s and 4 s at 100%");
        if (Mining.Seconds(ResourceKind.Iron, 1) <= Mining.Seconds(ResourceKind.Copper, 1))
            return Say("    iron is no slower than copper");
        if (Mining.Seconds(ResourceKind.Copper, 2) != 2f) return Say("    twice the speed is not half the time");
        // 2 s / 4 = 0.5 s, which is raised to the 0.75 s floor.
        if (Mining.Seconds(ResourceKind.Stone, 4) != 0.75f)
            return Say($"    skysteel on stone takes {Mining.Seconds(ResourceKind.Stone, 4)} s, not the floor of 0.75");

        if (Mining.Strikes(0.75f) != 1 || Mining.Strikes(0.3f) != 1) return Say("    a quick job is not one strike");
        // round(2 / 0.75) = round(2.67) = 3, and round(6 / 0.75) = 8. Anything of 0.75 s or less
        // is one strike.
        if (Mining.Strikes(2f) != 3 || Mining.Strikes(6f) != 8)
            return Say($"    2 s is {Mining.Strikes(2f)} strikes and 6 s {Mining.Strikes(6f)}");

        foreach (var kind in Mining.Rocks)
        {
            var slowest = float.MaxValue;
            var strongest = int.MaxValue;
            foreach (var m in Mining.PickMaterials)
            {
                var job = Mining.JobFor(PickItem((m, 10)), kind);
                if (job.Seconds < 0.75f || job.Strikes < 1) return Say($"    {m} on {kind}: {job.Seconds} s, {job.Strikes} strikes");
                // The materials go from worst to best, so each pick must be no slower and need no
                // more strikes than the one before. The 1e-4 allows for float rounding.
                if (job.Seconds > slowest + 1e-4f || job.Strikes > strongest)
                    return Say($"    a better pick ({m}) is slower on {kind}");
                slowest = job.Seconds;
                strongest = job.Strikes;
            }
        }
        return true;
    }

    // ----------------------------------------------------------

    /// <summary>A patch of world held in a dictionary: air wherever nothing was set.</summary>
    private sealed class Ground : IVoxelEditor, IVoxelSource
    {
        public readonly Dictionary<(int, int, int), BlockType> Blocks = new();
        public BlockType GetBlock(int wx, int wy, int wz) => Blocks.GetValueOrDefault((wx, wy, wz));
        public bool IsLoaded(int wx, int wy, int wz) => true;
        public void SetBlock(int wx, int wy, int wz, BlockType block) => Blocks[(wx, wy, wz)] = block;
    }

    /// <summary>Bare ground everywhere below <see cref="Top"/>: a drop on it ends exactly there.</summary>
    private sealed class Floor : IVoxelSource
    {
        public const float Top = 64f;
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private static bool PM6Gate()
    {
        var asked = new List<ResourceKind>();
        Func<bool>? held = null;
        var worked = false;
        var ground = new Ground();
        ground.SetBlock(NodeX, 64, NodeZ, BlockType.Stone);
        ground.SetBlock(7364, 64, NodeZ, BlockType.LogFallen);
        var resources = new ResourceKeeper(ground);
        resources.Miner = (kind, at, finish) => { asked.Add(kind); held = finish; return true; };
        var player = new Player { Position = new Vector3(7358, 64, 8320.5f) };
        ItemDefinition? inHand = null;
        // a stone node when stone is read as the stone rock, an iron one otherwise
        var rock = ResourceKeeper.Yield(BlockType.Stone) is { } stone && ResourceKeeper.RockOf(stone) == ResourceKind.Stone
            ? BlockType.Stone : BlockType.OreIron;
        ground.SetBlock(NodeX, 64, NodeZ, rock);
        var ore = ResourceKeeper.Yield(rock)!.Value;
        var kind = ResourceKeeper.RockOf(ore)!.Value;

        // a press on a rock is handed to the miner with its finish, and nothing is paid yet
        var from = new Vector3(7358.5f, 64.5f, 8320.5f);
        // The player stands 1.5 blocks west of the node and faces +X, so the ray meets the node at
        // 7360.
        if (!resources.Gather(player, from, Vector3.UnitX)) return Say("    the rock press was not answered");
        // The miner is handed the job and its finish, and the block must still be there. The ore
        // is paid only when held() runs.
        if (asked.Count != 1 || asked[0] != kind || ground.GetBlock(NodeX, 64, NodeZ) != rock)
            return Say("    the rock was worked before the miner finished");
        if (!held!()) return Say("    the miner's finish did not work the rock");
        if (ground.GetBlock(NodeX, 64, NodeZ) == rock) return Say("    the miner's finish did not work the rock");

        // timber is gathered at once, and a plant is not the miner's business
        var tree = new Vector3(7362.5f, 64.5f, 8320.5f);
        // The log sits 1.5 blocks east of the ray's start. It must be gathered without asked
        // growing.
        if (!resources.Gather(player, tree, Vector3.UnitX) || asked.Count != 1 || ground.GetBlock(7364, 64, NodeZ) == BlockType.LogFallen)
            return Say("    timber went through the miner");
        worked = false;
        resources.Mine(ResourceKind.Flax, Vector3.Zero, () => worked = true);
        if (!worked || asked.Count != 1) return Say("    a plant went through the miner");

        // with no miner (a check, the server) a rock is worked at once
        resources.Miner = null;
        worked = false;
        resources.Mine(ResourceKind.Iron, Vector3.Zero, () => worked = true);
        if (!worked) return Say("    with no miner a rock was not worked at once");

        // and the prompt says MINE with a pick in hand, asks for one without
        resources.Held = () => inHand;
        if (resources.MinePrompt(ResourceKind.Copper) != "HOLD A PICKAXE TO MINE") return Say("    an empty hand is told '" + resources.MinePrompt(ResourceKind.Copper) + "'");
        inHand = PickItem((ForgeMaterial.Stone, 5));
        return resources.MinePrompt(ResourceKind.Copper) == "E  MINE COPPER" ||
               Say("    a pick in hand is told '" + resources.MinePrompt(ResourceKind.Copper) + "'");
    }

    // ----------------------------------------------------------

    /// <summary>Mines a rock with <paramref name="held"/> in the hand and returns what came out.</summary>
    internal static int MinedWith(ItemDefinition? held, Func<Player, bool> work, ForgeMaterial material)
    {
        var player = new Player { Position = new Vector3(7360, 64, 8320) };
        if (held is not null) Hold(player, held);
        var before = player.MaterialCount(material);
        work(player);
        return player.MaterialCount(material) - before;
    }

    private static bool PM7Paid()
    {
        var ground = new Ground();
        var keeper = new ResourceKeeper(ground);
        var pick = PickItem((ForgeMaterial.Iron, 24));            // 24 iron: +2 on iron

        // an iron pit, a new one each time, pays 2 iron bare-handed and with a sword, 4 with an iron pick
        var x = 7380;
        // Each pit sits at a new x, so a worked or waiting pit never carries over into the next
        // hand. The 60 and 2 are the wait and the base yield passed through.
        var bare = MinedWith(null, p => keeper.WorkPit(p, ResourceKind.Iron, new Vector3(x++ + 0.5f, 64, 8340.5f), 60, 2), ForgeMaterial.IronOre);
        var bladed = MinedWith(new ItemDefinition { Archetype = Archetype.Sword, Category = ItemCategory.Weapon }, p => keeper.WorkPit(p, ResourceKind.Iron, new Vector3(x++ + 0.5f, 64, 8340.5f), 60, 2), ForgeMaterial.IronOre);
        var yielded = MinedWith(pick, p => keeper.WorkPit(p, ResourceKind.Iron, new Vector3(x++ + 0.5f, 64, 8340.5f), 60, 2), ForgeMaterial.IronOre);
        if (bare != 2 || bladed != 2) return Say($"    an iron pit paid {bare} bare-handed and {bladed} with a sword, not its 2");
        if (yielded != 4) return Say($"    an iron pit paid {yielded} with a 24-iron pick, not 2 + 2");

        // and a plain ore node, two blocks of iron ore in a row of their own each time
        int Node(ItemDefinition? held)
        {
            // Each node goes on its own z row, taken from the same shared counter, so the second
            // dig never meets a block the first dig removed.
            var z = 8360 + x++;
            ground.SetBlock(NodeX, 64, z, BlockType.OreIron);
            ground.SetBlock(NodeX + 1, 64, z, BlockType.OreIron);
            return MinedWith(held, p => keeper.GatherAt(p, (NodeX, 64, z)) is not null, ForgeMaterial.IronOre);
        }
        var bareOre = Node(null);
        var yieldOre = Node(pick);
        // The 24-iron pick earns +2 on iron, so the node must pay the bare amount plus 2, whatever
        // that base is.
        return yieldOre == bareOre + 2 || Say($"    an ore node paid {bareOre} bare-handed and {yieldOre} with the pick");
    }

    // ----------------------------------------------------------

    private static bool PM8Card()
    {
        var pick = PickItem((ForgeMaterial.Iron, 24));
        var lines = ItemCard.Lines(pick).Select(l => l.Text).ToList();
        if (!lines.Contains("MINING SPEED 250%")) return Say("    the card says: " + string.Join(" | ", lines));
        var yield = lines.FirstOrDefault(l => l.StartsWith("EXTRA YIELD "));
        // 24 iron on stone is 24 × 3 = 72 points, which is +3. On its own tier, iron, it is 24
        // points, which is +2.
        if (yield is null || !yield.Contains("STONE +3") || !yield.Contains("IRON +2") ||
            !yield.Contains("COPPER") || !yield.Contains("ALUMINUM")) return Say("    the yield line is '" + lines.FirstOrDefault(l => l.StartsWith("EXTRA YIELD")) + "'");

        // a sword card mentions neither
        if (ItemCard.Lines(new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition()).Any(l => l.Text.StartsWith("MINING") || l.Text.StartsWith("EXTRA YIELD")))
            return Say("    a sword's card talks of mining");

        // and the bench's readout reads the mining speed and the damage from the head
        var rows = ForgeScreen.ReadoutRows(Pick((ForgeMaterial.Iron, 24)));
        var mining = rows.FirstOrDefault(r => r.Label == "MINING SPEED - FROM THE HEAD");
        // A readout row is compared by Label against null because FirstOrDefault on a struct
        // returns a default row instead of null.
        if (mining.Label is null || mining.Value != "250") return Say("    the bench does not read the mining speed");
        return rows.Any(r => r.Label == "DAMAGE - FROM THE HEAD") || Say("    the bench reads the damage from somewhere other than the head");
    }

    // ----------------------------------------------------------

    private static bool PM9Wiring()
    {
        var game = Source("Core", "Game.cs");
        var mining = Source("Core", "GameMining.cs");
        var keeper = Source("Entities", "PoiKeeper.cs");
        var dungeon = Source("Entities", "DungeonKeeper.cs");
        var online = Source("Core", "GameOnlineEdits.cs");
        var updates = Source("Entities", "EntityManager.cs");
        var cli = Source("Program.cs");

        if (!game.Contains("_resources.Miner = StartMining;") || !game.Contains("TickMining(dt);") ||
            !game.Contains("MiningPrompt() ?? StoryUse()?.Prompt"))
            return Say("    the game does not wire its miner, its clock or its prompt");
        // The needle includes exact newlines and 8-space indents, and Source normalised the line
        // endings. Any change to the layout of that block in GameMining.cs breaks this check.
        if (!mining.Contains("if (!Mining.IsPickaxe(pick))\n        {\n            Told(Mining.NeedPickWords);\n            return true;") ||
            !mining.Contains("_player.BeginWorkStrike(period);") || !mining.Contains("run.Finish();"))
            return Say("    the miner does not ask for a pick, strike, or finish");
        if (!keeper.Contains("return ledger.Mine(pit.Kind, pit.At, () => WorkPit(player, pit.Spot, pit.At, pit.Kind));"))
            return Say("    a camp's pit is not mined");
        if (!dungeon.Contains("return ledger.Mine(kind, pit.At, () => ledger.WorkPit(player, kind, pit.At, wait, yield));"))
            return Say("    a dungeon's pit is not mined");
        if (!online.Contains("return _resources.Mine(rock,") || !online.Contains("return _resources.Mine(pit.Kind, at,"))
            return Say("    an online rock is not mined first");
        if (!updates.Contains("if (player.IsWorkStrike) return;")) return Say("    a work strike can hit");
        if (!game.Contains("Items.MiningTuning.Load(Paths.ContentRoot);") || !cli.Contains("Belnozo.Items.MiningTuning.Load(Paths.ContentRoot);") ||
            !File.ReadAllText(Path.Combine(SolutionRoot(), "src", "Belnozo.Server", "ServerWorld.cs")).Contains("Belnozo.Items.MiningTuning.Load(root);"))
            return Say("    the mining dials are not loaded by the game, the tool and the server");

        // a work strike is a swing of the time it is given that deals no damage
        var player = new Player();
        Hold(player, PickItem((ForgeMaterial.Stone, 5)));
        // A work strike must take exactly the period it is given and have a damage scale of 0, so
        // mining swings never hurt what they pass through.
        return player.BeginWorkStrike(0.6f) && player.IsWorkStrike && MathF.Abs(player.SwingDuration - 0.6f) < 1e-4f && player.SwingDamageScale == 0f ||
               Say("    a work strike is not a swing of its time that deals nothing");
    }

    // ----------------------------------------------------------

    /// <summary>
    /// A rock being mined draws the growth dial (PM10): the ring is empty when the job begins, a
    /// quarter round a quarter through, and whole at the end, in the crop dial's place. The
    /// prompt line is left empty while a rock is mined.
    /// </summary>
    private static bool PM10Dial()
    {
        // the reading itself: the bar's words and the share of the job the dial lights
        var rock = MiningReading.Of("COPPER", elapsed: 1, seconds: 4);
        // Done 1 of 4 s is 0.25 of the job, with 3 s left.
        if (MathF.Abs(rock.Done - 0.25f) > 1e-4f || MathF.Abs(rock.SecondsLeft - 3f) > 1e-4f)
            return Say($"    a quarter through a 4 s job reads {rock}");
        // past its seconds is a completed job, and an empty job reads no share
        if (MiningReading.Of("COPPER", elapsed: 9, seconds: 4) != new MiningReading("COPPER", 1, 0) ||
            MiningReading.Of("COPPER", 0, 0).Done != 0f) return Say("    the reading runs past its ends");

        // the timer's own word for the seconds the dial reads
        if (Hud.MiningLeftWords(3f) != "3.0S" || (Hud.MiningLeftWords(.25f) is not ("0.3S" or "0.2S") || Hud.MiningLeftWords(-1f) != "0.0S"))
            return Say("    three seconds read '" + Hud.MiningLeftWords(3f) + "'");

        var ui = new UiRenderer();
        var hud = new Hud(ui);
        var faint = Widgets.Fade(Widgets.Border, .7f);
        var (cx, cy, radius) = Hud.DialPlace(1920, 1080);

        // draws both dials, and reads back their words and the ring's lit and faint quads
        (List<string> writing, int lit, int dim) Drawn(MiningReading? mining, CropReading? crop = null)
        {
            ui.Begin(1920, 1080);
            hud.MiningUnderway = mining;
            hud.CropUnderCrosshair = crop;
            hud.DrawCropDial(1920, 1080);
            hud.DrawMiningDial(1920, 1080);
            var queued = ui.QueuedForChecks();
            // the ring only: quads beyond four fifths of the radius
            bool Far(UiRenderer.QueuedQuad q) => Vector2.Distance(new(q.X + q.W / 2, q.Y + q.H / 2), new(cx, cy)) > radius * .8f;
            return (PhysicsSelfTest.ReadBack(ui).Select(w => w.Text).ToList(),
                    queued.Count(q => q.Colour == Hud.MiningTint && Far(q)), queued.Count(q => q.Colour == faint && Far(q)));
        }

        // empty at the first strike, a quarter round a quarter through, whole at the end
        var first = Drawn(MiningReading.Of("COPPER", elapsed: 0, seconds: 4));
        var quarter = Drawn(rock);
        var whole = Drawn(MiningReading.Of("COPPER", elapsed: 4, seconds: 4));
        // The ring has 48 segments: 0 lit at the start, 12 (a quarter) a quarter through, and all
        // 48 at the end. The lit and faint counts always add to 48.
        if (first.lit != 0 || first.dim != 48 || quarter.lit != 12 || quarter.dim != 36 || whole.lit != 48 || whole.dim != 0)
            return Say($"    the ring lit {first.lit}/{first.dim} at the start, {quarter.lit}/{quarter.dim} a quarter through, {whole.lit}/{whole.dim} at the end (lit/faint of 48)");
        if (!quarter.writing.Contains("COPPER") || !quarter.writing.Contains("3.0S"))
            return Say("    the dial wrote: " + string.Join(" | ", quarter.writing));

        // over a crop the mining dial takes the crop dial's place, and the crop's shows without it
        var cropped = new CropReading(CropKind.Corn, 90, 600, null, 0, true);
        var both = Drawn(rock, cropped);
        var cropper = Drawn(null, cropped);
        if (both.writing.Contains("1:30") || !both.writing.Contains("COPPER")) return Say("    over a crop the dials wrote: " + string.Join(" | ", both.writing));
        if (!cropper.writing.Contains("1:30") || cropper.lit != 0) return Say("    the crop's dial after the mining wrote: " + string.Join(" | ", cropper.writing));

        // and with the reticle put away the dial is put away too
        hud.HideReticle = true;
        if (Drawn(rock).writing.Count != 0) return Say("    the dial is drawn with the reticle put away");

        // and the prompt writes no row of bars
        var hudSource = Source("Core", "Game.cs");
        var miningSource = Source("Core", "GameMining.cs");
        var hudFile = Source("Core", "Hud.cs");
        if (!miningSource.Contains("private string? MiningPrompt() => _mining is null ? null : \"\";") ||
            miningSource.Contains("new string('|'") ||
            !hudFile.Contains("if (string.IsNullOrEmpty(prompt)) return;"))
            return Say("    the prompt line is not left empty while mining");
        return hudSource.Contains("_hud.MiningUnderway = MiningReadingNow();") ||
               Say("    the game does not hand the HUD the dial's reading");
    }

    // ----------------------------------------------------------

    /// <summary>
    /// Moving stops the mining (PM11): a step of more than a quarter of a block across the
    /// ground, noticed within a tenth of a second, while the job's own strikes and a hop on the
    /// spot do not count. There is no STOP MINING, and a second press leaves the job going.
    /// </summary>
    private static bool PM11MoveToStop()
    {
        var spot = new Vector3(100.5f, 64, 100.5f);
        // 0.1 on both axes is about 0.14 across, under a quarter. 0.3 on one axis is over a
        // quarter. A lift of 2 straight up is not across the ground, so only X and Z count.
        if (Game.MovedOffMining(spot, spot + new Vector3(.1f, 0, .1f)) ||
            !Game.MovedOffMining(spot, spot + new Vector3(.3f, 0, 0)) ||
            !Game.MovedOffMining(spot, spot + new Vector3(0, 0, -.3f)) ||
            Game.MovedOffMining(spot, spot + new Vector3(0, 2, 0)))
            return Say("    off the spot is not a quarter of a block across the ground");

        // flat ground: a still body settles on it first, so its place is a clean baseline
        var ground = new Floor();
        var player = new Player { Position = spot, Facing = 0 };
        Hold(player, PickItem((ForgeMaterial.Wood, 13)));
        // Thirty still frames let the body settle on the floor at 64. Without them the fall would
        // read as movement from the start spot.
        for (var i = 0; i < 30; i++) player.Update(ground, 1 / 60f, Vector3.Zero, false, false, false, 0f);
        var spotNow = player.Position;

        // a whole job, strike for strike: no strike moves the body off the spot
        var job = Mining.JobFor(player.Hotbar.Selected, ResourceKind.Iron);
        // The strike period is spread evenly over the job. Math.Max guards against a job of zero
        // strikes.
        var period = job.Seconds / Math.Max(1, job.Strikes);
        var swung = 0;
        for (float t = 0; t < job.Seconds; t += 1 / 60f)
        {
            if (swung < job.Strikes && t >= swung * period && player.BeginWorkStrike(period)) swung++;
            player.Update(ground, 1 / 60f, Vector3.Zero, false, false, false, 0f);
            if (Game.MovedOffMining(spotNow, player.Position))
                return Say($"    a strike moved the body {Vector2.Distance(new(spotNow.X, spotNow.Z), new(player.Position.X, player.Position.Z)):0.00} voxels at {t:0.00} s");
        }
        if (swung != job.Strikes) return Say($"    {swung} of {job.Strikes} strikes swung");

        // a hop on the spot is not a step across the ground
        var jumped = false;
        for (var i = 0; i < 60; i++)
        {
            // The jump flag is set only on the first frame: one hop, then 59 frames to come back
            // down without any step across the ground.
            player.Update(ground, 1 / 60f, Vector3.Zero, i == 0, false, false, 0f);
            jumped |= Game.MovedOffMining(spotNow, player.Position);
        }
        if (jumped) return Say("    a hop on the spot stopped the mining");

        // a step across the ground is noticed within a tenth of a second
        var first = -1f;
        for (var i = 0; i < 30 && first < 0f; i++)
        {
            player.Update(ground, 1 / 60f, new Vector3(1, 0, 0), false, false, false, 0f);
            // Moving at the walking input, the first frame to pass a quarter of a block must come
            // within 6 frames (0.1 s).
            if (Game.MovedOffMining(spotNow, player.Position)) first = (i + 1) / 60f;
        }
        if (first < 0 || first > .1f) return Say($"    a step took {first:0.00} s to stop the mining");

        var inputs = Source("Core", "Game.cs");
        var miningSource = Source("Core", "GameMining.cs");
        if (!miningSource.Contains("if (!_player.IsAlive || _screen != Screen.None || MovedOffMining(run.From, _player.Position) ||"))
            return Say("    the mining clock does not stop when the player moves");
        if (!miningSource.Contains("if (_mining is not null) return true;"))
            return Say("    a second press does not leave the job going");
        // Neither the name StopMining nor the words STOP MINING may appear anywhere in the game,
        // HUD or mining source.
        return !inputs.Contains("StopMining") && !(inputs + miningSource + Source("Core", "Hud.cs")).Contains("STOP MINING") ||
               Say("    E or a prompt still stops the mining");
    }

    // ----------------------------------------------------------

    /// <summary>The solution's folder: found by walking up to the Belnozo.slnx.</summary>
    private static string SolutionRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // With no solution file found the current folder is used, and Source then finds no files,
        // so the wiring checks fail rather than crash.
        return dir?.FullName ?? ".";
    }

    /// <summary>A file of the game, normalised to \n; empty when it is missing.</summary>
    private static string Source(params string[] path)
    {
        // The path is always taken under src/Belnozo, so a file of the server is read by hand
        // elsewhere and not through this helper.
        var file = Path.GetFullPath(Path.Combine([SolutionRoot(), "src", "Belnozo", .. path]));
        // Line endings become \n so that the multi-line Contains searches in PM9 match on any
        // checkout. A missing file reads as "", so every Contains on it fails and the check
        // reports the wiring as absent instead of throwing.
        return File.Exists(file) ? File.ReadAllText(file).Replace("\r\n", "\n") : "";
    }

    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A throwing check counts as one failure and the run goes on, so one broken check does not
        // hide the results of the rest.
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            // Only the first stack frame that names Belnozo is printed, which points at the
            // game or test line that threw instead of a frame inside the framework.
            var at = (ex.StackTrace ?? "").Split(Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (at is not null) Console.WriteLine("    " + at);
            ok = false;
        }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
