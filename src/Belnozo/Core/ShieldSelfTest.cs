/*
 * Runs eleven self-checks of the shield item kind and returns how many of them failed. Run hands
 * each check method to Check, which gives it a fresh list for complaints, prints pass or FAIL with
 * up to twelve of those complaints, and turns the outcome into 0 or 1. The checks cover the forge
 * grid, the Block stat and the combat dial, pairing with a weapon, the bag's combine and separate,
 * damage taken while guarding, the character rig's poses, sheathing, and training. Their items
 * come from the shipped forge seeds and the micro-blade fixtures. Checks that swap the global
 * combat tuning, open a bench session or write to a temp folder undo that in finally blocks, so
 * later checks start from the same state.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// D-193-262: checks the shield the Gamemaker can shape at the forge - the
/// bare-hand grip's third archetype, made the way every weapon is made.
///
/// It proves a shield is a forge shape of its own - its own 15 x 17 face, the
/// grip the same two-square middle stripe, three layers, and no number a
/// weapon has but Block and Weight; that every one of them blocks the dial's
/// 55 % (above the bare blade's 50 %) and reads out one moved dial, with a
/// Block the Gamemaker pinned left alone; that all six shipped shields are one
/// material each, well drawn, unique, and mint as the library sees them; that
/// a shield is taken up by a one-handed sword or axe either way round and by
/// nothing else; that held alone a shield blocks with its Block and strikes
/// with the bare fist's numbers on the bare chain; that a weapon with a shield
/// swings its own one-handed chain at its own pace and numbers, both weights,
/// its own sheath, and a card that says SWORD AND SHIELD; that the bag's own
/// door combines and separates the pair with the two very items kept; that a
/// raised shield takes its own Block of a melee blow in hand or on the bar
/// alone, on a full stamina bar and on an empty one, a perfect block still
/// whole, a shot unblocked; that a bare sword's guard is what it was; that at
/// guard the leather-wrapped OFF hand alone is raised to hold the shield,
/// before the chest, while the sword arm's pose and place are not moved, and
/// at rest the shield hangs on the left arm, hand hard at the side and face
/// out; that put away the shield is slung plain across the back without a
/// belt and drops back that smoothly; that every blacksmith teaches it in
/// every ring and a player's bench asks before a shield can be begun; and
/// that the forge lists SHIELD and its readout tells what a shield is for
/// (D-193-262).
/// </summary>
public static class ShieldSelfTest
{
    /// <summary>Runs every shield check. The process exit code: 0 when all pass.</summary>
    public static int Run()
    {
        // Each Check adds at most 1, so the total is the number of failed checks, from 0 to 11.
        var failures = 0;
        failures += Check(
            "S1 the shield is a forge shape of its own: a 15 x 17 face with its grip in the middle, three layers, BLOCK / DURABILITY / WEIGHT and no weapon's numbers, kept only once a block is laid beyond the grip, and saved and reopened whole",
            S1TheForgeShape);
        failures += Check(
            "S2 every shield blocks the dial's 55% (shieldBlock), whatever its material and however big - above the bare blade's 50% - and a moved dial reaches every unpinned shield while a Block the Gamemaker pinned stays",
            S2WhatItBlocks);
        failures += Check(
            "S3 six shipped shields, one of each material and nothing but it, each blocking the dial's share, each reopening at the forge as drawn - and the library mints all six",
            S3ShippedShields);
        failures += Check(
            "S4 a one-handed sword or axe takes a shield, dropped either way round; a two-hander, a dagger, a hatchet, a spear, a bow, a musket, a pair, a quest blade and another shield do not",
            S4WhoTakesOne);
        failures += Check(
            "S5 a lone shield selected on the bar goes in the hand and guards with its Block; the right hand is empty - it strikes with the bare fist's numbers, swings the bare chain, never smashes - and the rig carries the shield on the left arm with nothing Held in the right",
            S5HeldAlone);
        failures += Check(
            "S6 a weapon with a shield swings its own one-handed chain at its own pace and numbers, carries both weights, rides the belt, and its card says SWORD AND SHIELD with each half's lines",
            S6ThePair);
        failures += Check(
            "S7 the bag's own door: a shield dropped on a sword (or the sword on the shield) makes the pair with the sword in the right hand and the shield on the left arm, the box says TAKE UP THE SHIELD, and separating hands back the very two",
            S7CombineAndSeparate);
        failures += Check(
            "S8 a raised shield takes its own Block of a melee blow - on a full bar and on an empty one alike - a perfect block is still whole, a shot is not blocked - and a bare sword's guard is the 50% it was, on an empty bar too",
            S8TheGuard);
        failures += Check(
            "S9 the guard holds the SHIELD out with the left arm, face to the front before the chest, and leaves the sword exactly where it is carried; at rest the shield is on the left arm, face out; its leather handle is drawn behind the grip and is against the left fist at rest and in the guard; a sword alone still raises its blade",
            S9TheRig);
        failures += Check(
            "S10 put away, the shield is slung on the back - behind the back plane, upright, face out - with the weapon at the belt, and it is back on the arm when drawn",
            S10PutAway);
        failures += Check(
            "S11 any blacksmith teaches Learn to Craft Shields in every ring, a player's bench asks for it before a shield can be begun, and the forge lists SHIELD beside the sword and the axe",
            S11Taught);

        // The summary prints after every check has run; one failing check does not stop the ones
        // after it.
        Console.WriteLine(failures == 0 ? "All shield checks passed." : $"{failures} shield check(s) FAILED.");
        // The count doubles as the process exit code, so any value above 0 means at least one
        // check failed.
        return failures;
    }

    /// <summary>
    /// A check passes only if it returns true and added no complaint. An exception counts as one
    /// failure and is reported by its type and message, so a throwing check never stops the run.
    /// </summary>
    private static int Check(string what, Func<List<string>, bool> check)
    {
        List<string> bad = [];
        bool ok;
        // The check methods here always return true, so in practice the complaint count alone
        // decides the result.
        try { ok = check(bad) && bad.Count == 0; }
        catch (Exception ex) { Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}"); return 1; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        // Only the first twelve complaints are printed, but a check that added more still counts
        // as a single failure.
        foreach (string line in bad.Take(12)) Console.WriteLine("    " + line);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// A size-10 wooden sword: the fixture S4 expects to take a shield, between the size-4 daggers
    /// and the size-20 two-handers.
    /// </summary>
    private static ItemDefinition OneHandSword() => MicroBladeFixture.Sword(10, ForgeMaterial.Wood);

    /// <summary>
    /// The axe counterpart of OneHandSword, also size 10 in wood, used wherever a test needs an axe
    /// that can take a shield.
    /// </summary>
    private static ItemDefinition OneHandAxe() => MicroBladeFixture.Axe(10, ForgeMaterial.Wood);

    /// <summary>A shipped shield, edited the way the library would give it.</summary>
    private static ItemDefinition Shield(string id = "wooden_roundshield")
    {
        // First throws if no seed has this id; Check catches that and reports it as a failure.
        var (_, name, rarity, design) = ForgeSeeds.Shields().First(s => s.Id == id);
        // The id, name and rarity from the seed tuple are written over the drawn item, so tests
        // compare against what the library itself mints in S3.
        var item = design.ToItemDefinition();
        item.Id = id;
        item.Name = name;
        item.Rarity = rarity;
        return item;
    }

    /// <summary>
    /// The default tolerance is absolute, 0.0001. Callers comparing health lost to a 40-point blow
    /// widen it to 0.01.
    /// </summary>
    private static bool Near(float a, float b, float tolerance = 0.0001f) => MathF.Abs(a - b) <= tolerance;

    // ------------------------------------------------------------- the shape

    /// <summary>S1</summary>
    private static bool S1TheForgeShape(List<string> bad)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Shield);
        // A fresh shield design must open on the 15 by 17 face.
        if (design.Width != 15 || design.Height != 17) bad.Add($"the shield's grid is {design.Width} x {design.Height}, not 15 x 17");
        if (design.Archetype != Archetype.Shield) bad.Add($"the shield's grid makes a {design.Archetype}");

        // The grip rows come back as an inclusive bottom-to-top range, and every row in it must
        // hold a core cell on the middle layer.
        var (gripBottom, gripTop) = ForgeDesign.ShieldGripRows(design.Height);
        for (int y = gripBottom; y <= gripTop; y++)
            if (design.At(design.CoreColumn, y, ForgeLayer.Middle) is not { IsCore: true })
                bad.Add($"no grip at ({design.CoreColumn},{y})");
        // Integer division puts the middle of a 15-wide grid at column 7.
        if (design.CoreColumn != design.Width / 2) bad.Add($"the grip is at column {design.CoreColumn}, not the middle");
        // A new design holds only the two grip squares, so exactly 2 filled cells are expected.
        if (design.FilledCells().Count() != 2) bad.Add($"a new shield starts with {design.FilledCells().Count()} blocks, not its two-square grip");
        // Scans every cell of the face; a shield must have no handle cell anywhere on it.
        if (Enumerable.Range(0, design.Width).Any(x => Enumerable.Range(0, design.Height).Any(y => design.IsHandleCell(x, y))))
            bad.Add("a shield has a handle zone");
        // The bare grip alone must not be keepable.
        if (design.Keepable) bad.Add("a bare grip can be kept as a shield");

        // above is the first row over the grip. The Front and Back blocks go on the grip's own top
        // row, one in front of the grip and one behind it, while the Copper block goes on the
        // middle layer above.
        int column = design.CoreColumn, above = gripTop + 1;
        if (!design.TryPlace(column, above - 1, ForgeLayer.Front, ForgeMaterial.Iron)) bad.Add("the front layer would not take a block over the grip");
        if (!design.TryPlace(column, above - 1, ForgeLayer.Back, ForgeMaterial.Iron)) bad.Add("the back layer would not take a block behind the grip");
        if (!design.TryPlace(column, above, ForgeLayer.Middle, ForgeMaterial.Copper)) bad.Add("the face would not take a block above the grip");
        // Once a middle-layer block sits beyond the grip, the design must become keepable.
        if (!design.Keepable) bad.Add("a shield with blocks beyond its grip cannot be kept");

        var forged = design.ToItemDefinition();
        if (forged.Archetype != Archetype.Shield || forged.Category != ItemCategory.Weapon) bad.Add($"the forge made a {forged.Category} {forged.Archetype}");
        if (forged.Forge?.Kind != ForgeWeaponKind.Shield) bad.Add("the item does not carry its shield drawing");
        // Every stat in Shields.OwnStats must be carried, and none of the five offensive stats
        // listed next may be.
        foreach (var kind in Shields.OwnStats)
            if (!ItemFacts.Carries(forged, kind)) bad.Add($"a forged shield carries no {kind}");
        foreach (var kind in new[] { StatKind.Damage, StatKind.AttackSpeed, StatKind.Reach, StatKind.CritChance, StatKind.StaggerPower })
            if (ItemFacts.Carries(forged, kind)) bad.Add($"a forged shield carries {kind} {forged.Stat(kind)}");
        if (!Near(forged.Stat(StatKind.Block), design.ComputeBlock()))
            bad.Add($"the item blocks {forged.Stat(StatKind.Block)} where its drawing says {design.ComputeBlock()}");
        // Expected weight is the design's block count times ShieldWeightPerBlock from the current
        // tuning.
        if (!Near(forged.Stat(StatKind.Weight), design.BlockCount() * CombatTuning.Current.ShieldWeightPerBlock))
            bad.Add($"the shield weighs {forged.Stat(StatKind.Weight)}, not its blocks at the shield's rate");

        // A GUID in "N" form gives a fresh folder for each run, so leftover files from another run
        // cannot be found by the loader.
        var root = Path.Combine(Path.GetTempPath(), "belnozo_shield_" + Guid.NewGuid().ToString("N"));
        try
        {
            var saver = new ItemDatabase(root);
            forged.Name = "Test Buckler";
            saver.Save(forged);
            // A second database on the same root loads the item, so the round trip does not rest
            // on the saver's own instance.
            var loader = new ItemDatabase(root);
            loader.Load();
            var loaded = loader.Find(forged.Id);
            // The early return still runs the finally that deletes the folder. The complaint
            // already recorded makes Check report a failure.
            if (loaded is null) { bad.Add("the saved shield did not load back"); return true; }
            if (!loaded.IsCopyOf(forged)) bad.Add("the shield that loaded back is not the drawing that was saved");
            if (loaded.Archetype != Archetype.Shield) bad.Add($"the saved shield loaded back as a {loaded.Archetype}");
            if (!Near(loaded.Stat(StatKind.Block), forged.Stat(StatKind.Block)))
                bad.Add($"the saved shield blocks {loaded.Stat(StatKind.Block)} on loading, {forged.Stat(StatKind.Block)} when saved");
            // Reopens the design from the loaded item's forge data. Block count and the Iron block
            // on the back layer must both survive the save and reload.
            var reopened = new ForgeDesign(loaded.Forge!.Kind, loaded.Forge);
            if (reopened.FilledCells().Count() != design.FilledCells().Count())
                bad.Add("the shield reopened at the forge with a different number of blocks");
            var back = reopened.At(column, above - 1, ForgeLayer.Back);
            if (back is null || back.Value.Material != ForgeMaterial.Iron) bad.Add("the back layer's block did not reopen");
        }
        finally { try { Directory.Delete(root, recursive: true); } catch (IOException) { } }
        return true;
    }

    // --------------------------------------------------------------- the guard

    /// <summary>S2</summary>
    private static bool S2WhatItBlocks(List<string> bad)
    {
        var config = CombatTuning.Current;
        // The shipped default is compared exactly against the 0.55f literal, while the next line
        // uses the live tuning.
        if (new CombatConfig().ShieldBlock != 0.55f) bad.Add($"the shipped shieldBlock is {new CombatConfig().ShieldBlock}, not the Gamemaker's 55%");
        // The shield's share must be strictly above BlockMitigation, the share a bare blade's
        // guard uses in S8.
        if (!(config.ShieldBlock > config.BlockMitigation)) bad.Add($"a shield blocks {config.ShieldBlock:0.##}, no more than the bare blade's {config.BlockMitigation:0.##}");

        // Six materials times three widths gives 18 designs, and each must block exactly the
        // dial's share, whatever its material or size.
        foreach (var material in new[] { ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel })
            foreach (int widen in new[] { 0, 1, 4 })
            {
                var design = new ForgeDesign(ForgeWeaponKind.Shield);
                var (gripBottom, gripTop) = ForgeDesign.ShieldGripRows(design.Height);
                // Widen 0 leaves just the grip plus this one block above it.
                design.TryPlace(design.CoreColumn, gripTop + 1, ForgeLayer.Middle, material);
                // Each step fills a rectangle of columns core±step and rows gripBottom-step to
                // gripTop+step, skipping cells that are already filled. For example, step 1 covers
                // 3 columns by 4 rows around the 2-row grip, and step 4 covers 9 by 10.
                for (int step = 1; step <= widen; step++)
                    for (int x = design.CoreColumn - step; x <= design.CoreColumn + step; x++)
                        for (int y = gripBottom - step; y <= gripTop + step; y++)
                            if (design.At(x, y, ForgeLayer.Middle) is null) design.TryPlace(x, y, ForgeLayer.Middle, material);
                var drawn = design.ToItemDefinition();
                if (!Near(drawn.Stat(StatKind.Block), config.ShieldBlock))
                    bad.Add($"a {material} shield of {design.BlockCount()} blocks blocks {drawn.Stat(StatKind.Block):0.###}, not {config.ShieldBlock}");
            }

        // The variable pinned has no override and should follow the dial. moved has its Block
        // overridden to 0.7, and that value must hold through a refresh.
        var pinned = Shield("wooden_roundshield");
        var moved = Shield("iron_heater_shield");
        moved.Override(StatKind.Block, 0.7f);
        // Swap returns the config it replaced. The finally puts it back so the later checks see
        // the original tuning.
        var previous = CombatTuning.Swap(new CombatConfig { ShieldBlock = 0.6f });
        try
        {
            // RefreshDrawn recomputes drawn stats under the swapped dial: the unmodified shield
            // should read 0.6, the overridden one 0.7.
            ItemDatabase.RefreshDrawn(pinned);
            ItemDatabase.RefreshDrawn(moved);
            if (!Near(pinned.Stat(StatKind.Block), 0.6f))
                bad.Add($"with the dial at 0.6, a reloaded shield blocks {pinned.Stat(StatKind.Block):0.###}");
            if (!Near(moved.Stat(StatKind.Block), 0.7f))
                bad.Add($"a shield whose Block was pinned at 0.7 blocks {moved.Stat(StatKind.Block):0.###} after a reload");
        }
        finally { CombatTuning.Swap(previous); }
        return true;
    }

    // ----------------------------------------------------------- the six

    /// <summary>S3</summary>
    private static bool S3ShippedShields(List<string> bad)
    {
        var config = CombatTuning.Current;
        var shields = ForgeSeeds.Shields().ToList();
        var materials = new[] { ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel };
        // Collects the single material of each shield, so it can be compared against the six
        // materials once the loop ends.
        List<ForgeMaterial> used = [];
        foreach (var (id, name, _, design) in shields)
        {
            var materialsUsed = design.FilledCells().Select(c => c.Material).Distinct().ToList();
            // A shield with more than one material, or with none, is reported and skipped, which
            // leaves used short and also fails the comparison after the loop.
            if (materialsUsed.Count != 1) { bad.Add($"{id} is made of {string.Join(", ", materialsUsed)}"); continue; }
            used.Add(materialsUsed[0]);
            if (design.Kind != ForgeWeaponKind.Shield) bad.Add($"{id} is drawn on the {design.Kind}'s grid");
            if (!Near(design.ComputeBlock(), config.ShieldBlock)) bad.Add($"{id} blocks {design.ComputeBlock():0.###}, not the dial's {config.ShieldBlock}");
            // Durability, Weight and Block worked out from the drawing must each stay at or below
            // their catalog ceiling.
            foreach (var (kind, value) in new[]
            { (StatKind.Durability, design.ComputeDurability()), (StatKind.Weight, design.ComputeWeight()), (StatKind.Block, design.ComputeBlock()) })
                if (value > StatCatalog.MetaFor(kind).Max)
                    bad.Add($"{id} works out {kind} {value:0.##}, over the stat's ceiling {StatCatalog.MetaFor(kind).Max}");
            // Each shield must use at least two of the three layers.
            if (design.FilledCells().Select(c => c.Layer).Distinct().Count() < 2) bad.Add($"{id} uses only one layer");

            var blueprint = design.ToBlueprint();
            var reopened = new ForgeDesign(blueprint.Kind, blueprint);
            // The blueprint and its reopened copy are compared as sets of cells, so cell order
            // does not matter.
            if (!reopened.ToBlueprint().Cells.Select(c => (c.X, c.Y, c.Layer, c.Material)).ToHashSet()
                    .SetEquals(blueprint.Cells.Select(c => (c.X, c.Y, c.Layer, c.Material))))
                bad.Add($"{id} does not reopen at the forge as it was drawn");
            if (string.IsNullOrWhiteSpace(name)) bad.Add($"{id} has no name");
        }
        // Sorting both lists and comparing them means exactly one shield per material, six in all.
        if (!used.Order().SequenceEqual(materials.Order())) bad.Add($"the shipped shields are {string.Join(", ", used)} - not one of each of {string.Join(", ", materials)}");
        if (shields.Select(s => s.Id).Distinct().Count() != shields.Count) bad.Add("two shipped shields share an id");
        // At least one shipped shield must use the back layer, and every one must have something
        // on the front layer.
        if (!shields.Any(s => s.Design.FilledCells().Any(c => c.Layer == ForgeLayer.Back))) bad.Add("no shipped shield uses the back layer");
        if (!shields.All(s => s.Design.FilledCells().Any(c => c.Layer == ForgeLayer.Front))) bad.Add("a shipped shield has nothing raised in front");

        var root = Path.Combine(Path.GetTempPath(), "belnozo_shield_" + Guid.NewGuid().ToString("N"));
        try
        {
            var library = new ItemDatabase(root);
            // The examples are written into the empty temp library and then loaded, so each seed
            // id must come back minted.
            library.EnsureForgeExamples();
            library.Load();
            foreach (var (id, name, rarity, _) in shields)
            {
                var item = library.Find(id);
                if (item is null) { bad.Add($"the library did not mint {id}"); continue; }
                if (item.Archetype != Archetype.Shield || item.Name != name || item.Rarity != rarity)
                    bad.Add($"{id} was minted as a {item.Rarity} {item.Archetype} called {item.Name}");
                // Written as !(x > 0), so a NaN Block also fails.
                if (!(item.Stat(StatKind.Block) > 0)) bad.Add($"{id} was minted blocking nothing");
            }
        }
        finally { try { Directory.Delete(root, recursive: true); } catch (IOException) { } }
        return true;
    }

    // ----------------------------------------------------- who takes one

    /// <summary>S4</summary>
    private static bool S4WhoTakesOne(List<string> bad)
    {
        var shield = Shield("wooden_roundshield");

        var quested = OneHandSword();
        // Marked as a quest item, so the same one-handed sword must then refuse a shield.
        quested.Quest = true;
        // Fifteen cases, of which only the one-handed sword and the one-handed axe may take a
        // shield. Each case is checked through Shields.Takes and through CanPair in both drag
        // orders, so pairing must be symmetric.
        foreach (var (what, item, yes) in new (string, ItemDefinition, bool)[]
        {
            ("a one-handed sword", OneHandSword(), true),
            ("a one-handed axe", OneHandAxe(), true),
            ("a two-handed sword (26 of 28 rows)", MicroBladeFixture.Sword(20, ForgeMaterial.Iron), false),
            ("a two-handed axe (20 of 24 rows)", MicroBladeFixture.Axe(20, ForgeMaterial.Iron), false),
            ("a dagger", MicroBladeFixture.Sword(4, ForgeMaterial.Iron), false),
            ("a hatchet", MicroBladeFixture.Axe(4, ForgeMaterial.Iron), false),
            ("a stock dagger", ItemDefinition.NewWeapon(Archetype.Dagger), false),
            ("a spear", ItemDefinition.NewWeapon(Archetype.Spear), false),
            ("a bow", ItemDefinition.NewWeapon(Archetype.Bow), false),
            ("a musket", ItemDefinition.NewWeapon(Archetype.Musket), false),
            ("a greatsword", ItemDefinition.NewWeapon(Archetype.Greatsword), false),
            ("a staff", ItemDefinition.NewWeapon(Archetype.Staff), false),
            ("a pair of daggers", DualPairs.Make(MicroBladeFixture.Sword(4, ForgeMaterial.Iron), MicroBladeFixture.Sword(4, ForgeMaterial.Iron)), false),
            ("a quest sword", quested, false),
            ("another shield", Shield("iron_heater_shield"), false),
        })
        {
            if (Shields.Takes(item) != yes) bad.Add($"{what} {(yes ? "does not take" : "takes")} a shield");
            if (DualPairs.CanPair(item, shield) != yes) bad.Add($"the shield dropped on {what}: the bag says {(yes ? "no" : "combine")}");
            if (DualPairs.CanPair(shield, item) != yes) bad.Add($"{what} dropped on the shield: the bag says {(yes ? "no" : "combine")}");
        }

        // Join is called in both argument orders. Either way the very same instances must end up
        // as blade right and shield left, not copies of them.
        foreach (var sword in new[] { true, false })
        {
            var blade = OneHandSword();
            var carrier = Shield("wooden_roundshield");
            var made = sword ? DualPairs.Join(blade, carrier) : DualPairs.Join(carrier, blade);
            // If Join returns no Pair, the null-forgiving access throws, and Check catches that as
            // a failure.
            if (!ReferenceEquals(made.Pair!.Right, blade) || !ReferenceEquals(made.Pair.Left, carrier))
                bad.Add($"joined with the {(sword ? "shield" : "sword")} dragged, the pair holds {made.Pair.Right.Name} right and {made.Pair.Left.Name} left");
        }

        // A shield marked as a quest item must refuse a sword, the same way the quest sword above
        // refused a shield.
        var pledged = Shield("wooden_roundshield");
        pledged.Quest = true;
        if (DualPairs.CanPair(OneHandSword(), pledged)) bad.Add("a quest shield joins a sword");
        // Confirms that shield pairing leaves the ordinary two-dagger pair working.
        if (!DualPairs.CanPair(MicroBladeFixture.Sword(4, ForgeMaterial.Iron), MicroBladeFixture.Sword(4, ForgeMaterial.Iron))) bad.Add("two daggers no longer pair");
        return true;
    }

    // ----------------------------------------------------------- the shield

    /// <summary>S5</summary>
    private static bool S5HeldAlone(List<string> bad)
    {
        var shield = Shield("wooden_roundshield");

        // A shield must be equippable on its own, without a weapon.
        if (!Equipment.CanEquip(shield)) bad.Add("a lone shield cannot be equipped");
        var player = new Player();
        var sword = OneHandSword();
        // Reserve indices 0 and 1 are the bar slots UseHotbarSlot(0) and UseHotbarSlot(1) select
        // below.
        player.Inventory.Place(Inventory.ReserveIndex(0), sword);
        player.Inventory.Place(Inventory.ReserveIndex(1), shield);

        player.UseHotbarSlot(0);
        if (!ReferenceEquals(player.Equipment.MainHand, sword)) bad.Add("the sword on bar cell 1 did not go in the hand");
        player.UseHotbarSlot(1);
        // Both MainHand and Wielded must point at the very shield instance.
        if (!ReferenceEquals(player.Equipment.MainHand, shield) || !ReferenceEquals(player.Wielded, shield))
            bad.Add("selecting the shield's cell did not put the shield in the hand");
        if (!player.CanBlock) bad.Add("a shield held alone cannot be raised");
        player.HoldBlock(true);
        if (!player.Blocking) bad.Add("a shield held alone did not raise a guard");
        // GuardShare on the held shield must equal its own Block stat, not the bare
        // BlockMitigation.
        if (!Near(Shields.GuardShare(player.Wielded, CombatTuning.Current), shield.Stat(StatKind.Block)))
            bad.Add("a shield held alone does not guard with its Block");
        // The guard is lowered again before the equipment totals are read.
        player.HoldBlock(false);

        // A fresh Equipment is the bare-handed baseline that the offensive totals are compared
        // against.
        var bare = new Equipment();
        foreach (var kind in new[] { StatKind.Damage, StatKind.AttackSpeed, StatKind.Reach, StatKind.CritChance, StatKind.StaggerPower })
            if (!Near(player.Equipment.Totals[kind], bare.Totals[kind]))
                bad.Add($"holding a shield alone, the hand strikes with {kind} {player.Equipment.Totals[kind]}, not the bare fist's {bare.Totals[kind]}");
        if (Shields.Striking(shield) is not null) bad.Add("a lone shield is something to strike with");
        // A lone shield must use the Sword1H chain, the same one the bare hand swings.
        if (SwingSets.Of(shield) != SwingSet.Sword1H) bad.Add($"a lone shield swings {SwingSets.Of(shield)}, not the bare hand's chain");
        // The shield's weight must lower MoveSpeedBonus below the bare value.
        if (!(player.Equipment.Totals[StatKind.MoveSpeedBonus] < bare.Totals[StatKind.MoveSpeedBonus])) bad.Add("a shield held alone weighs nothing on the move");

        // The rig must see an empty right hand, a shield flag and no dual-blades flag.
        var state = CharacterState.Of(player);
        if (state.Held is not null) bad.Add($"the rig is told the right hand holds a {state.Held}");
        if (!state.Shield || state.DualBlades) bad.Add("the rig is not told there is a shield on the left arm");
        if (Sheaths.SlotFor(shield) != SheathSlot.Back) bad.Add($"a lone shield is put away at {Sheaths.SlotFor(shield)}, not on the back");

        var rig = CharacterRig.Headless(Player.Height, VillagerBodies.PlayerLook());
        var frame = ItemFrames.Of(shield);
        var raised = state;
        raised.BlockGuard = 1f;
        // holdingItem is false because the right hand is empty. BlockGuard 1 is the fully raised
        // guard.
        var pose = CharacterRig.PoseFor(raised, holdingItem: false);
        var transform = rig.ShieldItemTransform(frame, raised, pose, 1.4f, 0f);
        // TransformNormal ignores translation, so this is the direction the shield's local +Z
        // points. These checks treat +X as the front.
        Vector3 facing = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, transform));
        if (!(facing.X > 0.9f)) bad.Add("a shield held alone is not raised to face the front by the guard");
        // A fresh sword and shield must still pair after the lone-shield checks.
        if (!DualPairs.CanPair(OneHandSword(), Shield("wooden_roundshield"))) bad.Add("a shield no longer joins a sword");
        return true;
    }

    /// <summary>S6</summary>
    private static bool S6ThePair(List<string> bad)
    {
        // The sword and the axe each join a steel kite shield and must keep their own one-handed
        // set, Sword1H or Axe1H.
        foreach (var (what, weapon, expected) in new[] { ("sword", OneHandSword(), SwingSet.Sword1H), ("axe", OneHandAxe(), SwingSet.Axe1H) })
        {
            var alone = SwingSets.Of(weapon);
            var shield = Shield("steel_kite_shield");
            var pair = DualPairs.Join(weapon, shield);

            // A weapon with a shield must count as carrying a shield and must not count as a blade
            // pair.
            if (!Shields.Carries(pair) || DualPairs.IsBladePair(pair)) bad.Add($"the {what} and shield is not a weapon with a shield");
            if (SwingSets.Of(pair) != expected || alone != expected)
                bad.Add($"the {what} and shield swings {SwingSets.Of(pair)} (the {what} alone {alone}), not {expected}");
            if (SwingSets.Dual(SwingSets.Of(pair))) bad.Add($"the {what} and shield swings a dual set");
            // The five offensive stats of the pair must equal the weapon's own, so the shield adds
            // nothing to the strike.
            foreach (var kind in new[] { StatKind.Damage, StatKind.AttackSpeed, StatKind.Reach, StatKind.CritChance, StatKind.StaggerPower })
                if (!Near(pair.Stat(kind), weapon.Stat(kind)))
                    bad.Add($"the {what} and shield's {kind} is {pair.Stat(kind)}, the {what}'s {weapon.Stat(kind)}");
            float weight = pair.Stat(StatKind.Weight);
            // The pair's weight is the two weights summed, capped at the catalog ceiling for
            // Weight. For example, weights of 3 and 4 give 7 unless the ceiling is lower.
            if (!Near(weight, MathF.Min(StatCatalog.MetaFor(StatKind.Weight).Max, weapon.Stat(StatKind.Weight) + shield.Stat(StatKind.Weight)), 0.001f))
                bad.Add($"the {what} and shield weighs {pair.Stat(StatKind.Weight)}, not both");
            // Swing time is derived from each item's own AttackSpeed, and the two results must
            // match.
            float swing = Player.SwingSecondsFor(weapon, weapon.Stat(StatKind.AttackSpeed));
            float together = Player.SwingSecondsFor(pair, pair.Stat(StatKind.AttackSpeed));
            if (!Near(swing, together)) bad.Add($"the {what} swings in {together:0.###} s with a shield, {swing:0.###} s without");

            if (Sheaths.SlotFor(pair) != SheathSlot.Hip) bad.Add($"the {what} and shield is put away at {Sheaths.SlotFor(pair)}");
            if (!Near(Sheaths.LengthFraction(pair), Sheaths.LengthFraction(weapon))) bad.Add($"the {what} and shield measures {Sheaths.LengthFraction(pair):0.##} long, the {what} {Sheaths.LengthFraction(weapon):0.##}");
            if (DualPairs.MicroFamily(pair) != BladeFamily.None) bad.Add($"the {what} and shield reads as a micro blade");
            // The pair must demand the steel shield's rung, but only when the shield demands one;
            // if the shield demands nothing, a difference is ignored.
            if (GearTier.Demands(pair)?.Item2 != GearTier.Demands(shield)?.Item2)
                if (GearTier.Demands(shield) is not null) bad.Add($"the {what} and shield does not demand the steel shield's rung");

            var kindLine = ItemCard.KindOf(pair);
            // The kind line is the weapon word in capitals plus " AND SHIELD", for example "AXE
            // AND SHIELD".
            if (kindLine != what.ToUpperInvariant() + " AND SHIELD") bad.Add($"the card calls it {kindLine}");
            var lines = ItemCard.Lines(pair).Select(l => l.Text).ToList();
            if (lines.Any(l => l.StartsWith("BOTH SWING", StringComparison.Ordinal))) bad.Add("the card says BOTH SWING of a weapon and a shield");
            // A card line must start with "SHIELD" and two spaces and contain the shield's name in
            // capitals.
            if (!lines.Any(l => l.StartsWith("SHIELD  ", StringComparison.Ordinal) && l.Contains(shield.Name.ToUpperInvariant(), StringComparison.Ordinal)))
                bad.Add("the card does not name the shield");
            if (!lines.Any(l => l.Trim().StartsWith("BLOCK ", StringComparison.Ordinal))) bad.Add("the card does not say what the shield blocks");
        }

        var alone_ = ItemCard.Lines(Shield("wooden_roundshield")).Select(l => l.Text).ToList();
        // A lone shield's card opens with SHIELD and must carry the exact hint on how it is held
        // and joined.
        if (alone_.FirstOrDefault() != "SHIELD") bad.Add($"a lone shield's card says it is {alone_.FirstOrDefault()}");
        if (!alone_.Contains("HOLD TO BLOCK - OR DRAG ONTO A ONE-HANDED SWORD OR AXE")) bad.Add("a lone shield's card does not say how it is carried");
        return true;
    }

    /// <summary>S7</summary>
    private static bool S7CombineAndSeparate(List<string> bad)
    {
        // Both drag directions are checked, each on a fresh player with the halves placed in slots
        // 2 and 5.
        foreach (var bladeInHand in new[] { true, false })
        {
            var player = new Player();
            var sword = OneHandSword();
            var shield = Shield("copper_targe");
            player.Inventory.Place(2, sword);
            player.Inventory.Place(5, shield);
            // Picks which half is dragged and which it is dropped on, so both cases share the code
            // below.
            var (dragged, onto) = bladeInHand ? (shield, sword) : (sword, shield);
            var what = bladeInHand ? "the shield dropped on the sword" : "the sword dropped on the shield";

            // Whichever half is dragged, the first line must name the sword and the second the
            // shield.
            var (verb, first, second, _) = InventoryScreen.CombineWords(dragged, onto);
            if (verb != "TAKE UP THE SHIELD") bad.Add($"{what}: the box says {verb}");
            if (!first.Contains(sword.Name.ToUpperInvariant(), StringComparison.Ordinal) || !second.Contains(shield.Name.ToUpperInvariant(), StringComparison.Ordinal))
                bad.Add($"{what}: the box names {first.Trim()} and {second.Trim()}");

            var result = PairDoors.Combine(player, dragged, onto);
            // On a refusal the separate step is skipped, since there is no pair to split.
            if (!result.Done || result.Made is not { } made) { bad.Add($"{what}: the combine refused ({result.Notice})"); continue; }
            if (!ReferenceEquals(made.Pair!.Right, sword) || !ReferenceEquals(made.Pair.Left, shield)) bad.Add($"{what}: the pair holds the wrong halves");
            if (player.Inventory.IndexOf(made) < 0) bad.Add($"{what}: the pair is not in the bag");
            // After combining, only the pair is in the bag; neither half may remain there on its
            // own.
            if (player.Inventory.IndexOf(sword) >= 0 || player.Inventory.IndexOf(shield) >= 0) bad.Add($"{what}: a half is still in the bag on its own");

            var separate = PairDoors.Separate(player, made);
            if (!separate.Done) { bad.Add($"{what}: separating refused ({separate.Notice})"); continue; }
            // Separating must put back the very same sword and shield instances, and the pair must
            // be gone.
            if (player.Inventory.IndexOf(sword) < 0 || player.Inventory.IndexOf(shield) < 0)
                bad.Add($"{what}: separating did not give back the very sword and shield");
            if (player.Inventory.IndexOf(made) >= 0) bad.Add($"{what}: the pair is still in the bag after separating");
        }
        // The Title is the same field read as verb above, and the dagger pair must keep its own
        // title.
        if (InventoryScreen.CombineWords(MicroBladeFixture.Sword(4, ForgeMaterial.Iron), MicroBladeFixture.Sword(4, ForgeMaterial.Iron)).Title != "COMBINE FOR DUAL WIELD")
            bad.Add("two daggers no longer ask COMBINE FOR DUAL WIELD");
        return true;
    }

    // -------------------------------------------------------------- the guard

    private static Mob Attacker() => new(MobKind.Brute, new Vector3(200, 64, 200), 1, new Random(7));

    /// <summary>The health a guarding player loses to a plain 40-out melee blow at the given stamina share.</summary>
    private static float Taken(ItemDefinition weapon, float held, float share = 1f, bool ranged = false)
    {
        // Each call builds a fresh player, so no stamina or guard timer carries over from the
        // previous case.
        var player = new Player();
        player.Equipment.Equip(weapon);
        player.HoldBlock(true);
        // Stamina is set to share times the maximum: 1 is a full bar, 0 an empty one.
        player.SetStaminaForTest(player.MaxStamina * share);
        // Advancing the timers by held seconds sets how long the guard has been up, which places
        // the blow inside or past the perfect-block window.
        player.TickTimers(held);
        float before = player.Health;
        player.ApplyDamage(40f, Vector3.Zero, Attacker(), ranged, false);
        // Returns health lost. For example, a guard share of 0.5 lets 20 of the 40 through.
        return before - player.Health;
    }

    /// <summary>S8</summary>
    private static bool S8TheGuard(List<string> bad)
    {
        var config = CombatTuning.Current;
        // Holding 0.2 s past the latest perfect-block time makes each blow a plain block, not a
        // perfect one.
        float full = config.PerfectBlockLatestSeconds + 0.2f;

        // A bare sword must let 40 × (1 − BlockMitigation) through, on a full bar and on an empty
        // one alike.
        float barePlain = Taken(OneHandSword(), full, share: 1f);
        if (!Near(barePlain, 40f * (1f - config.BlockMitigation), 0.01f))
            bad.Add($"a bare sword's guard let {barePlain:0.##} of 40 through, not {40f * (1f - config.BlockMitigation):0.##}");
        float bareEmpty = Taken(OneHandSword(), full, share: 0f);
        if (!Near(bareEmpty, 40f * (1f - config.BlockMitigation), 0.01f))
            bad.Add($"a bare sword's guard on an empty bar let {bareEmpty:0.##} through, not {40f * (1f - config.BlockMitigation):0.##}");

        foreach (var (id, _, _, _) in ForgeSeeds.Shields())
        {
            // Each shipped shield is joined to a fresh sword. With Block 0.55, expected is 40 ×
            // 0.45 = 18.
            var shield = Shield(id);
            float block = shield.Stat(StatKind.Block);
            float half = Taken(DualPairs.Join(OneHandSword(), shield), full, 1f);
            float expected = 40f * (1f - block);
            if (!Near(half, expected, 0.01f)) bad.Add($"{id} let {half:0.##} of 40 through, not {expected:0.##} (block {block:0.###})");
            // A shield must let less through than the bare sword did at full stamina.
            if (!(half < barePlain)) bad.Add($"{id} guards no better than the bare sword");
            // The same pair at zero stamina must give the same amount as at full; quarter is only
            // a variable name.
            float quarter = Taken(DualPairs.Join(OneHandSword(), shield), full, 0f);
            if (!Near(quarter, expected, 0.01f)) bad.Add($"{id} on an empty bar let {quarter:0.##} through, not {expected:0.##}");
        }

        var bladeShield = DualPairs.Join(OneHandSword(), Shield("steel_kite_shield"));
        // Holding for the midpoint of the perfect window makes a perfect block, which must let
        // exactly 0 through at either stamina.
        float perfect = Taken(bladeShield, (config.PerfectBlockEarliestSeconds + config.PerfectBlockLatestSeconds) * 0.5f, 1f);
        if (perfect != 0f) bad.Add($"a perfect block with a shield let {perfect:0.##} through");
        float perfectQuarter = Taken(bladeShield, (config.PerfectBlockEarliestSeconds + config.PerfectBlockLatestSeconds) * 0.5f, 0f);
        if (perfectQuarter != 0f) bad.Add($"a perfect block with a shield on an empty bar let {perfectQuarter:0.##} through");

        // A ranged blow must pass whole, 40 of 40, even with the shield up.
        float shot = Taken(DualPairs.Join(OneHandSword(), Shield("steel_kite_shield")), full, ranged: true);
        if (!Near(shot, 40f, 0.01f)) bad.Add($"a shield turned {40f - shot:0.##} of a shot aside");

        // A shield held on its own guards with the dial's share (D-194-264).
        float aloneFull = Taken(Shield("stone_tower_shield"), full, 1f);
        // A shield held with no weapon must let 40 × (1 − ShieldBlock) through, on a full bar and
        // on an empty one.
        if (!Near(aloneFull, 40f * (1f - config.ShieldBlock), 0.01f))
            bad.Add($"a shield held alone let {aloneFull:0.##} of 40 through, not {40f * (1f - config.ShieldBlock):0.##}");
        float aloneEmpty = Taken(Shield("stone_tower_shield"), full, 0f);
        if (!Near(aloneEmpty, 40f * (1f - config.ShieldBlock), 0.01f))
            bad.Add($"a shield held alone on an empty bar let {aloneEmpty:0.##} of 40 through, not {40f * (1f - config.ShieldBlock):0.##}");

        // An axe with a shield still raises a guard.
        var axed = new Player();
        // Only whether the guard goes up is checked for the axe; its damage is not measured.
        axed.Equipment.Equip(DualPairs.Join(OneHandAxe(), Shield("wooden_roundshield")));
        axed.HoldBlock(true);
        if (!axed.Blocking) bad.Add("an axe with a shield cannot raise a guard");
        return true;
    }

    // ------------------------------------------------------------- the body

    private static CharacterState StateOf(ItemDefinition weapon, float guard) => new(
        Position: Vector3.Zero, Facing: 0f, Lean: 0f, WalkPhase: 0f, WalkIntensity: 0f,
        IsSwinging: false, SwingProgress: 0f, SwingStyle: SwingStyle.Overhead,
        Held: weapon.Archetype, Ride: RidePose.None,
        Sheath: Sheaths.SlotFor(weapon), DualBlades: DualPairs.IsBladePair(weapon), Shield: Shields.Carries(weapon))
    { BlockGuard = guard };

    /// <summary>S9</summary>
    private static bool S9TheRig(List<string> bad)
    {
        var rig = CharacterRig.Headless(Player.Height, VillagerBodies.PlayerLook());
        var blade = OneHandSword();
        var pair = DualPairs.Join(blade, Shield("iron_heater_shield"));
        // The frame for the shield is the pair's left half, and the frame for the sword is the
        // blade alone.
        ItemFrame frame = ItemFrames.Of(pair.Pair!.Left), alone = ItemFrames.Of(blade);
        float swordScale = RangedHold.ItemScaleFor(blade);
        var haft = CharacterRig.RestStyleFor(pair);

        var resting = StateOf(pair, 0f);
        var guarding = StateOf(pair, 1f);
        var pose0 = CharacterRig.PoseFor(resting, holdingItem: true);
        var pose1 = CharacterRig.PoseFor(guarding, holdingItem: true);
        // The right arm's angles are compared exactly: raising the guard must not change them at
        // all.
        if (pose0.ArmRight != pose1.ArmRight || pose0.ArmYaw != pose1.ArmYaw)
            bad.Add($"the guard moved the sword arm: {pose0.ArmRight:0.###}/{pose0.ArmYaw:0.###} at rest, {pose1.ArmRight:0.###}/{pose1.ArmYaw:0.###} guarding");
        // The sword's transform in the hand must match at rest and in the guard, within
        // MatricesAlike's tolerance.
        var swordAt0 = rig.HeldItemTransform(alone, resting, holdingItem: true, swordScale, haft);
        var swordAt1 = rig.HeldItemTransform(alone, guarding, holdingItem: true, swordScale, haft);
        if (!MatricesAlike(swordAt0, swordAt1)) bad.Add("the guard moved the sword in the hand");
        // The left arm must rise by more than 0.6 in ArmLeft between rest and full guard.
        if (!(pose1.ArmLeft > pose0.ArmLeft + 0.6f)) bad.Add($"the left arm rose only from {pose0.ArmLeft:0.##} to {pose1.ArmLeft:0.##}");

        var shieldAt1 = rig.ShieldItemTransform(frame, guarding, pose1, 1.4f, 0f);
        var shieldAt0 = rig.ShieldItemTransform(frame, resting, pose0, 1.4f, 0f);
        Vector3 facing1 = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, shieldAt1));
        Vector3 facing0 = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, shieldAt0));
        // The anchor's position and the fist and handle points below are all halved in the same
        // way, so the distances compare like with like.
        Vector3 middle1 = Vector3.Transform(CharacterRig.ShieldAnchor(frame), shieldAt1) / 2f;
        Vector3 middle0 = Vector3.Transform(CharacterRig.ShieldAnchor(frame), shieldAt0) / 2f;

        // "the shield's handle is drawn behind the grip" (D-194-269).
        var handleCanvas = new MicroCanvas(1, 1, 1);
        // Builds the shield's forge model into a one-chunk micro canvas. The cell at the anchor,
        // truncated to whole indices, must be ForgeLeather.
        ForgeModelBuilder.Build(pair.Pair.Left.Forge)(handleCanvas.SoleChunk);
        Vector3 handleInBlueprint = CharacterRig.ShieldAnchor(frame);
        if (handleCanvas.SoleChunk.Raw[Chunk.Index((int)handleInBlueprint.X, (int)handleInBlueprint.Y, (int)handleInBlueprint.Z)] != BlockType.ForgeLeather)
            bad.Add("no handle is drawn behind the shield's grip");

        var equipment = new Equipment();
        equipment.Equip(pair);
        // The rest case allows 0.05 and the guard case 0.03; each value is how far the fist point
        // is moved toward the shoulder.
        foreach (var (what, state, pose, transform, tolerance) in new (string, CharacterState, CharacterRig.Pose, Matrix4x4, float)[]
            { ("at rest", resting, pose0, shieldAt0, 0.05f), ("in the guard", guarding, pose1, shieldAt1, 0.03f) })
        {
            var matrices = rig.Matrices(state, pose, equipment, holdingItem: true);
            Vector3 fistAt = (Vector3.Transform(ModelLibrary.HandLeft, matrices.ArmLeft) + matrices.Position) / 2f;
            Vector3 shoulderAt = (Vector3.Transform(ModelLibrary.ShoulderLeft, matrices.ArmLeft) + matrices.Position) / 2f;
            // Moving from the hand point toward the shoulder by that amount marks where the handle
            // should sit inside the fist. The handle's position must be within 0.02 of it.
            Vector3 holding = fistAt + Vector3.Normalize(shoulderAt - fistAt) * tolerance;
            Vector3 handleAt = (Vector3.Transform(handleInBlueprint, transform) + state.Position) / 2f;
            float offBy = Vector3.Distance(holding, handleAt);
            if (offBy > 0.02f) bad.Add($"{what} the handle's middle is {offBy * 100f:0.#} cm from the middle of the left fist - it should be in it");
        }
        // Raised, the shield must face +X, sit more than 0.25 forward, have its middle between
        // 0.45 and 1 up, and stay below 0.05 on Z.
        if (!(facing1.X > 0.9f)) bad.Add($"the raised shield faces ({facing1.X:0.##}, {facing1.Y:0.##}, {facing1.Z:0.##}), not the front");
        if (!(middle1.X > 0.25f)) bad.Add($"the raised shield is {middle1.X:0.##} m in front of the feet, not before the chest");
        if (!(middle1.Y > 0.45f && middle1.Y < 1f)) bad.Add($"the raised shield's middle is {middle1.Y:0.##} m up, not at the chest");
        if (!(middle1.Z < 0.05f)) bad.Add($"the raised shield is {middle1.Z:0.##} m to the right - it should cover the left");
        // At rest the shield must face −Z, out to the left, with its middle beyond −0.3 on Z.
        if (!(facing0.Z < -0.9f)) bad.Add($"the carried shield faces ({facing0.X:0.##}, {facing0.Y:0.##}, {facing0.Z:0.##}), not out to the left");
        if (!(middle0.Z < -0.3f)) bad.Add($"the carried shield is {middle0.Z:0.##} m across, not at the left arm");

        var turning = StateOf(pair, 1f);
        // BlockGuard is 1 while the cue says GuardRaise 0.5. The arm must land strictly between
        // rest and full, so the cue, not BlockGuard alone, sets how far it rises.
        turning.Cue = new SwingCue(false, default, 0, default, 0f, default, 0f, 0f, default, 0f,
            GuardRaise: 0.5f, Aloft: false);
        float raised = CharacterRig.PoseFor(turning, holdingItem: true).ArmLeft;
        if (!(raised > pose0.ArmLeft && raised < pose1.ArmLeft))
            bad.Add($"half raised, the left arm is at {raised:0.##}, not between {pose0.ArmLeft:0.##} and {pose1.ArmLeft:0.##}");

        var sword = StateOf(blade, 1f);
        var guardingSword = CharacterRig.PoseFor(sword, holdingItem: true);
        // Exact float equality with the 1.34 and −0.42 literals: a lone sword's guard pose must be
        // unchanged.
        if (guardingSword.ArmRight != 1.34f || guardingSword.ArmYaw != -0.42f)
            bad.Add($"a sword alone guards at {guardingSword.ArmRight:0.###}/{guardingSword.ArmYaw:0.###}, not {1.34f}/{-0.42f}");
        // For a lone sword the blade's transform must differ between rest and guard; it still
        // raises the blade.
        if (MatricesAlike(
                rig.HeldItemTransform(alone, StateOf(blade, 0f), holdingItem: true, swordScale, CharacterRig.RestStyleFor(blade)),
                rig.HeldItemTransform(alone, sword, holdingItem: true, swordScale, CharacterRig.RestStyleFor(blade))))
            bad.Add("a sword alone no longer raises its blade");
        // Clearing the Shield flag on a blade state must leave ArmLeft unchanged, so the shield's
        // left-arm carry only affects states that carry a shield.
        float armAlone = CharacterRig.PoseFor(StateOf(blade, 0f), holdingItem: true).ArmLeft;
        var bareOff = StateOf(blade, 0f);
        bareOff.Shield = false;
        if (armAlone != CharacterRig.PoseFor(bareOff, holdingItem: true).ArmLeft) bad.Add("the shield's carry reached a weapon without one");
        return true;
    }

    /// <summary>
    /// Two matrices count as alike when each of their sixteen entries differs by at most the
    /// tolerance.
    /// </summary>
    private static bool MatricesAlike(Matrix4x4 a, Matrix4x4 b, float tolerance = 0.0001f)
    {
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                if (MathF.Abs(a[r, c] - b[r, c]) > tolerance) return false;
        return true;
    }

    /// <summary>S10</summary>
    private static bool S10PutAway(List<string> bad)
    {
        var rig = CharacterRig.Headless(Player.Height, VillagerBodies.PlayerLook());
        // A skysteel aegis on a sword, checked with the character in the put-away state.
        var pair = DualPairs.Join(OneHandSword(), Shield("skysteel_aegis"));
        ItemFrame frame = ItemFrames.Of(pair.Pair!.Left);

        var stowed = StateOf(pair, 0f);
        // With Stowed set, the transform is the shield's place on the back.
        stowed.Stowed = true;
        var backAt = rig.ShieldItemTransform(frame, stowed, CharacterRig.PoseFor(stowed, holdingItem: false), 1.4f, 0f);
        Vector3 facing = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, backAt));
        Vector3 up = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, backAt));
        // The middle is taken at the back anchor, which is a different point from the one used on
        // the arm.
        Vector3 middle = Vector3.Transform(CharacterRig.ShieldBackAnchor(frame), backAt);
        if (Sheaths.SlotFor(pair) != SheathSlot.Hip) bad.Add($"the weapon goes to {Sheaths.SlotFor(pair)} with a shield, not the belt");
        // On the back the shield must face −X, out behind, with its local up pointing along +Y.
        if (!(facing.X < -0.9f)) bad.Add($"the shield on the back faces ({facing.X:0.##}, {facing.Y:0.##}, {facing.Z:0.##}), not out behind");
        if (!(up.Y > 0.9f)) bad.Add("the shield on the back is not upright");
        // The middle must sit at or behind the back plane, with 0.001 of slack, and within 0.05 of
        // the body's midline on Z.
        if (!(middle.X <= SheathHold.BackPlane(Player.Height) + 0.001f)) bad.Add($"the shield's back is {middle.X:0.##}, in front of the back plane {SheathHold.BackPlane(Player.Height):0.##}");
        if (MathF.Abs(middle.Z - CharacterRig.MidlineOf(Player.Height)) > 0.05f) bad.Add("the shield on the back is off the spine");
        // The stowed share is exactly 1 when stowed and exactly 0 when drawn.
        if (CharacterRig.ShieldStowedShare(in stowed) != 1f) bad.Add("put away, the shield is not all the way on the back");
        var drawn = StateOf(pair, 0f);
        if (CharacterRig.ShieldStowedShare(in drawn) != 0f) bad.Add("drawn, the shield is not all the way on the arm");

        // It crosses from arm to back as the weapon does, so it does not jump when the hands part (D-193-262).
        var halfway = StateOf(pair, 0f);
        // With SheathReach at 1, an unstowed state must give the same share as a stowed one at
        // that reach, so the share follows the reach and does not snap with the Stowed flag.
        halfway.SheathReach = 1f;
        float share = CharacterRig.ShieldStowedShare(in halfway);
        var fully = stowed;
        fully.SheathReach = 1f;
        if (!Near(share, CharacterRig.ShieldStowedShare(in fully))) bad.Add("the shield jumps where the weapon changes hands");
        return true;
    }

    // ------------------------------------------------------------- the forge

    /// <summary>S11</summary>
    private static bool S11Taught(List<string> bad)
    {
        // For maps the shield kind to a training id; Find must resolve it, or the rest of the
        // check is skipped.
        string id = Trainings.For(ForgeWeaponKind.Shield);
        var training = Trainings.Find(id);
        if (training is null) { bad.Add($"no training {id}"); return true; }
        if (training.Teacher != Teacher.Blacksmith || training.Bench != BenchKind.Weapon)
            bad.Add($"shields are taught by the {training.Teacher} at the {training.Bench} bench");
        // WeaponOf must map the training back to the shield kind.
        if (Trainings.WeaponOf(training) != ForgeWeaponKind.Shield) bad.Add("the shield training unlocks something else");

        // The training must be taught in every ring from 1 to 5 inclusive.
        for (int ring = 1; ring <= 5; ring++)
            if (!Trainings.TaughtIn(training, ring)) bad.Add($"shields are not taught in ring {ring}");
        if (!Trainings.OfferedBy("blacksmith", 1).Contains(training)) bad.Add("the first ring's blacksmith does not offer shields");

        var player = new Player();
        // While a weapon bench session is open for this player, MayMake must follow whether the
        // player has learned the training. Close runs in a finally so later checks see no open
        // session.
        BenchSession.Open(BenchKind.Weapon, player);
        try
        {
            if (Trainings.MayMake(ForgeWeaponKind.Shield)) bad.Add("an untaught player may make a shield");
            player.Learn(id);
            if (!Trainings.MayMake(ForgeWeaponKind.Shield)) bad.Add("a taught player may not make a shield");
        }
        finally { BenchSession.Close(); }
        // With no session open, making a shield must be allowed.
        if (!Trainings.MayMake(ForgeWeaponKind.Shield)) bad.Add("the Gamemaker may not make a shield");

        var shapes = ForgeScreen.Shapes.Select(s => s.Kind).ToList();
        if (!shapes.Contains(ForgeWeaponKind.Shield)) bad.Add("the forge does not list SHIELD");
        else if (shapes.IndexOf(ForgeWeaponKind.Shield) != shapes.IndexOf(ForgeWeaponKind.Axe) + 1) bad.Add("SHIELD is not listed beside the sword and the axe");
        // The heater shield's readout must include a BLOCK line and no DAMAGE line.
        var readout = ForgeScreen.ReadoutLines(ForgeSeeds.HeaterShield());
        if (!readout.Any(l => l.StartsWith("BLOCK", StringComparison.Ordinal))) bad.Add("the forge's readout does not say what the shield blocks");
        if (readout.Any(l => l.StartsWith("DAMAGE", StringComparison.Ordinal))) bad.Add("the forge's readout gives a shield DAMAGE");
        return true;
    }
}
