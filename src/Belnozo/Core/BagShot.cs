using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Dev shots of the inventory bag, through the shared <see cref="BagRig"/>: the same widget tree,
/// the same <see cref="InventoryScreen"/>, the same <see cref="UiShot"/> readback the running game
/// uses. The first argument picks the shot, the ones after it the output path (and, for layout,
/// the scene).
/// </summary>
internal static partial class BagShot
{
    /// <summary>
    /// The named layout scenes and the canvas size each is shot at: most at the reference frame,
    /// compact at 1280x720, wide at 2580x1080 and tall at 1920x1440.
    /// </summary>
    internal static readonly (string Name, int Width, int Height)[] LayoutScenes =
    [
        ("default", 1920, 1080), ("empty", 1920, 1080), ("selected", 1920, 1080),
        ("worn", 1920, 1080), ("filtered", 1920, 1080), ("long", 1920, 1080),
        ("hover", 1920, 1080), ("drag", 1920, 1080),
        ("compact", 1280, 720), ("wide", 2580, 1080), ("tall", 1920, 1440),
    ];

    /// <summary>
    /// The first argument only picks the tool, so the shot name is read from the second; a missing
    /// or unknown name falls through to the refusal shot.
    /// </summary>
    public static int Run(string[] args)
    {
        // Lowercased only for matching; the refusal branch below takes the raw second argument as
        // its output path.
        string which = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        return which switch
        {
            "drag" => Dual(Stage.Drag, args.Length > 2 ? args[2] : "bag_drag.png"),
            "combine" => Dual(Stage.Combine, args.Length > 2 ? args[2] : "bag_combine.png"),
            "pair" => Dual(Stage.Pair, args.Length > 2 ? args[2] : "bag_pair.png"),
            "card" => Dual(Stage.Card, args.Length > 2 ? args[2] : "bag_card.png"),
            "split" => Split(args.Length > 2 ? args[2] : "bag_split.png"),
            "shield" => Shield(args.Length > 2 ? args[2] : "bag_shield"),
            "layout" => Layout(args.Length > 2 ? args[2] : "default", args.Length > 3 ? args[3] : null),
            _ => Refusal(args.Length > 1 ? args[1] : "bag_refusal.png"), // any other argument shoots the refusal, to that path
        };
    }

    /// <summary>One named scene of the bag at one canvas size.</summary>
    static int Layout(string scene, string? path)
    {
        // "all" is not a scene of its own: it recurses once per scene, each into its own file
        // under the folder, and returns how many scenes failed, so zero means every shot was
        // written.
        if (scene == "all")
        {
            // With no folder given, the shots land in the working directory.
            string folder = path ?? ".";
            Directory.CreateDirectory(folder);
            int failures = 0;
            foreach ((string name, _, _) in LayoutScenes)
                failures += Layout(name, Path.Combine(folder, "bag_" + name + ".png"));
            return failures;
        }
        (string, int, int) it = LayoutScenes.FirstOrDefault(s => s.Name == scene);
        // FirstOrDefault on a tuple array yields a default tuple with a null name when nothing
        // matches, which is how an unknown scene shows up here.
        if (it.Item1 == null)
        {
            Console.WriteLine($"No such scene '{scene}'. Scenes: {string.Join(", ", LayoutScenes.Select(s => s.Name))}, all.");
            return 1;
        }
        // A single scene with no path writes bag_<scene>.png beside the working directory, the
        // same name "all" would give it inside its folder.
        path ??= "bag_" + scene + ".png";
        // The canvas size is set before the first frame, since the screen lays itself out against
        // it on each draw.
        var rig = new BagRig(Populate(scene)) { CanvasWidth = it.Item2, CanvasHeight = it.Item3 };
        Player player = rig.Player;
        InventoryScreen bag = rig.Screen;
        // A first frame builds the widgets, so the square and chip centres below exist before any
        // click or drag is aimed at them.
        rig.Frame();
        Vector2? mouse = null;
        switch (scene)
        {
            // The square indices here follow the cell order in Populate; moving an item there
            // changes what these scenes show.
            case "selected": rig.Click(bag.SquareCentre(3).Value); break;       // the rare spear
            case "long": rig.Click(bag.SquareCentre(1).Value); break;           // the cell with the long name
            case "worn": rig.Click(InventoryScreen.WornSlotCentre(EquipSlot.Head)); break;
            case "filtered": rig.Click(InventoryScreen.FilterChipCentre(ItemCategory.Armour).Value); break;
            // Hover only parks the pointer; nothing is clicked, so the card comes from the second
            // frame and the call after it.
            case "hover": mouse = bag.SquareCentre(10); break; // the greatsword square, the pointer over it
            case "drag":
                // The axe in square 8 dragged over the fourth bar cell and held there.
                rig.Drag(bag.SquareCentre(8).Value, bag.BarCentre(3).Value, release: false);
                mouse = bag.BarCentre(3);
                break;
        }
        // The second frame draws the state the click or drag left behind, with the pointer where
        // the scene parks it, or off the canvas.
        rig.Frame(mouse);
        if (scene == "hover")
            bag.DrawHoverCard(); // what OnPointerMove would raise - the shot shows the card is there
        // The Character screen's tab bar in its Inventory state - the same widget call the game
        // draws the open bag's tabs with, so a shot shows what the player's eyes see.
        PlayerChrome.DrawTabs(rig.Widgets, it.Item2, PlayerTab.Inventory, "", _ => { }, () => { });
        rig.Save(path);
        (float left, float top, float width, float height) = InventoryScreen.PanelRect;
        // The bag count is shown against 24, the number of cells Populate fills.
        Console.WriteLine($"Wrote {path}: {scene} on {it.Item2}x{it.Item3} - window {width:0}x{height:0} at {left:0},{top:0}; filter {bag.FilterForChecks?.ToString() ?? "ALL"}; bag {player.Inventory.Count}/{24}.");
        return 0;
    }

    /// <summary>
    /// A player with a filled bag for a named scene. <paramref name="replace"/>, where given,
    /// puts other items in the cells it names.
    /// </summary>
    internal static Player Populate(string scene, IReadOnlyDictionary<int, ItemDefinition> replace = null)
    {
        // Material stacks are built with one item and then set to the wanted count.
        ItemDefinition Stack(ForgeMaterial material, int count)
        {
            ItemDefinition n = ItemDefinition.NewMaterial(material);
            n.Count = count;
            return n;
        }

        var player = new Player { Position = new Vector3(0f, 64f, 0f) };
        // The empty scene returns before vitals, worn gear and cells, so it shows a wholly new
        // player.
        if (scene == "empty") return player;          // a new bag: nothing worn, nothing carried
        // The long scene gets a much larger value in this field to test wide numbers in the
        // layout.
        player.RestoreVitals(4, 625, float.MaxValue, float.MaxValue, scene == "long" ? 2147000 : 186,
                             new PlayerAttributes { Health = 2, Cooking = 1, Unspent = 0 });

        // An armour piece worn in each slot, the chest piece uncommon, the rest common.
        foreach (EquipSlot slot in new[] { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet })
        {
            // Each piece goes through the bag before it is equipped, as equipping is done from the
            // inventory.
            ItemDefinition piece = nhg(slot, slot == EquipSlot.Chest ? Rarity.Uncommon : Rarity.Common);
            player.Inventory.TryAdd(piece);
            player.EquipFromInventory(piece);
        }

        var cells = new List<ItemDefinition>
        {
            // Cell 0: a 20-iron stack.
            Stack(ForgeMaterial.Iron, 20),
            // Cell 1: a 25-copper stack.
            Stack(ForgeMaterial.Copper, 25),
            // Cell 2: an 11-steel stack.
            Stack(ForgeMaterial.Steel, 11),
            nhh(Archetype.Spear, Rarity.Rare), // cell 3: a rare spear
            nhg(EquipSlot.Chest, Rarity.Uncommon), // cell 4: an uncommon chest piece
            ItemDefinition.NewAmmo(AmmoKind.Arrow), // cell 5: arrows
            nhg(EquipSlot.Legs, Rarity.Uncommon), // cell 6
            Stack(ForgeMaterial.Leather, 7), // cell 7
            nhh(Archetype.Axe, Rarity.Common), // cell 8: a plain axe
            nhg(EquipSlot.Head, Rarity.Common), // cell 9: a plain head piece
            nhh(Archetype.Greatsword, Rarity.Epic), // cell 10: an epic greatsword, the hover scene's square
            Stack(ForgeMaterial.Wood, 2), // cell 11
            nhg(EquipSlot.Feet, Rarity.Uncommon), // cell 12: uncommon boots
            ItemDefinition.NewAsset("oak_chair", "Wooden Chair", 0), // cell 13: a placeable asset
            nhh(Archetype.Hammer, Rarity.Common), // cell 14
            nhg(EquipSlot.Chest, Rarity.Common), // cell 15: a spare plain chest piece
            nhh(Archetype.Dagger, Rarity.Legendary), // cell 16
            nhh(Archetype.Sword, Rarity.Common), // cell 17
            Stack(ForgeMaterial.Stone, 3), // cell 18
            ItemDefinition.NewAmmo(AmmoKind.Bullet), // cell 19: bullets, counted below
            null, // cell 20: left empty
            nhh(Archetype.Staff, Rarity.Common), // cell 21
            nhg(EquipSlot.Legs, Rarity.Common), // cell 22
            nhh(Archetype.Bow, Rarity.Common), // cell 23: a plain bow
        };

        // Cells past 24 are ignored, and a null cell, or a null replacement, leaves that square
        // empty.
        for (int i = 0; i < cells.Count && i < 24; i++)
        {
            // A replacement, where given, takes the cell's place.
            ItemDefinition item = replace != null && replace.TryGetValue(i, out ItemDefinition swapped) ? swapped : cells[i];
            if (item != null) player.Inventory.Place(i, item);
        }
        // The bullet count is set after placing, on whatever now sits in cell 19, so a replacement
        // there gets the count too.
        ItemDefinition n91 = player.Inventory.At(19);
        if (n91 != null) n91.Count = 91;              // the ammunition count

        // The reserve slots: a sword (wielded below), an arrow stack, a dagger, a hammer, a spear
        // and a spare head piece.
        var reserved = new[]
        {
            nhh(Archetype.Sword, Rarity.Common), ItemDefinition.NewAmmo(AmmoKind.Arrow),
            nhh(Archetype.Dagger, Rarity.Common), nhh(Archetype.Hammer, Rarity.Common),
            nhh(Archetype.Spear, Rarity.Common), nhg(EquipSlot.Head, Rarity.Common),
        };
        // This is the arrow stack, the second entry of the reserve list.
        reserved[1].Count = 14; // a carried stack, not yet any cell's
        for (int i = 0; i < reserved.Length; i++)
            if (reserved[i] != null) player.Inventory.Place(Inventory.ReserveIndex(i), reserved[i]);
        ItemDefinition wielded = reserved[0];
        // The first reserve item is the sword, equipped from the reserve slot.
        if (wielded != null) player.EquipFromInventory(wielded);

        // These edits assume cells 0, 1 and 3 hold items; a replacement of null in any of them
        // would throw here.
        if (scene == "long")
        {
            player.Inventory.At(0).Count = 9999;           // a stack past two digits
            player.Inventory.At(1).Name = "Reinforced Gambeson Coat of the Long Winter";
            player.Inventory.At(3).Name = "Gloriously Overlong Skyrender Spear";
        }
        return player;
    }

    /// <summary>The stages of the dual-wield shots.</summary>
    enum Stage { Drag, Combine, Pair, Card }

    /// <summary>
    /// The dual-wield shots, all on one panel: a dagger dragged over its twin, the combine box,
    /// the pair once combined, and the hover card of a dagger.
    /// </summary>
    static int Dual(Stage stage, string path)
    {
        var rig = new BagRig();
        Player player = rig.Player;
        // The same wooden dagger twice: two definitions of one kind, to pair.
        var one = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        // Distinct ids keep the two otherwise identical daggers as two definitions, the pairing
        // case.
        one.Id = "fixture_sword_4_wood_a"; one.Name = "Wooden Dagger";
        var two = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        two.Id = "fixture_sword_4_wood_b"; two.Name = "Wooden Dagger";
        // An iron axe, fourteen stones, and a sword in the first reserve slot.
        ItemDefinition axe = MicroBladeFixture.Axe(ForgeMaterial.Iron);
        // A wooden axe under another name, placed later for the pair shot.
        var hatchet = MicroBladeFixture.Axe(ForgeMaterial.Wood);
        hatchet.Name = "Wooden Hatchet";
        var stones = ItemDefinition.NewMaterial(ForgeMaterial.Stone); stones.Count = 14;
        player.Inventory.Place(2, one);
        player.Inventory.Place(9, two);
        player.Inventory.Place(3, axe);
        player.Inventory.Place(5, stones);
        player.Inventory.Place(Inventory.ReserveIndex(0), ItemDefinition.NewWeapon(Archetype.Sword));

        // A frame first, so the square centres read below are laid out.
        rig.Frame();
        Vector2 from = rig.Screen.SquareCentre(2).Value, to = rig.Screen.SquareCentre(9).Value;
        if (stage == Stage.Card)
        {
            // The hovered square's own card, and its trailing pair hint - read off ItemCard
            // itself, so a reworded ending moves both.
            rig.Frame(from);
            rig.Screen.DrawHoverCard();
            rig.Save(path);
            string hint = ItemCard.PairHint(one);
            Console.WriteLine($"Wrote {path}: the pointer over {one.Name}, a {ItemCard.KindOf(one)} - its card ends '{hint ?? "(nothing about pairing)"}'.");
            // The card shot fails when ItemCard gives no pair hint for the dagger.
            return hint == null ? 1 : 0;
        }
        if (stage == Stage.Drag)
        {
            rig.Drag(from, to, release: false);
            rig.Save(path);
            Console.WriteLine($"Wrote {path}: a wooden dagger lifted over another - the drag is {(rig.Screen.IsDragging ? "live" : "NOT live")}.");
            // The drag is held without release, and the shot fails unless the screen still reports
            // it live.
            return rig.Screen.IsDragging ? 0 : 1;
        }
        // One dagger dropped on the other raises the combine box.
        rig.Drag(from, to);
        if (stage == Stage.Combine)
        {
            rig.Save(path);
            var dialog = rig.Screen.CombineBox;
            Console.WriteLine($"Wrote {path}: the COMBINE FOR DUAL WIELD box is {(dialog == null ? "NOT up" : $"up over {dialog.Value.Item1.Name} (right) and {dialog.Value.Item2.Name} (left)")}.");
            return dialog == null ? 1 : 0;
        }
        // The box's layout is taken at the reference frame, matching the rig's default canvas.
        var layout = InventoryScreen.CombineDialogLayout(1920, 1080);
        rig.Click(layout.Item2.Centre); // the box's combine button
        rig.Frame();
        // Then the hatchet into the third reserve slot, and the axe dragged onto the bar.
        player.Inventory.Place(Inventory.ReserveIndex(2), hatchet);
        rig.Frame();
        // The axe from square 3 goes to the third bar cell, index 2, read back as Hotbar[2] below.
        rig.Drag(rig.Screen.SquareCentre(3).Value, rig.Screen.BarCentre(2).Value);
        // A click on the same button spot after the drag.
        rig.Click(layout.Item2.Centre);
        rig.Frame(rig.Screen.SquareCentre(9).Value); // the pointer back over the pair's square
        rig.Screen.DrawHoverCard();
        rig.Save(path);
        ItemDefinition held = player.Inventory.At(9), readied = player.Hotbar[2];
        Console.WriteLine($"Wrote {path}: square 9 holds {held?.Name ?? "nothing"}{(held?.Pair == null ? " - NOT a pair" : "")}; bar cell 3 holds {readied?.Name ?? "nothing"}.");
        // The pair shot passes only when square 9 ends up holding a paired item.
        return held?.Pair != null ? 0 : 1;
    }

    /// <summary>The split-stack box, raised by a ctrl-click on a pile of stones.</summary>
    static int Split(string path)
    {
        var rig = new BagRig();
        Player player = rig.Player;
        ItemDefinition dagger = MicroBladeFixture.Sword(ForgeMaterial.Wood); dagger.Name = "Wooden Dagger";
        ItemDefinition pile = ItemDefinition.NewMaterial(ForgeMaterial.Stone); pile.Count = 14;
        player.Inventory.Place(2, dagger);
        player.Inventory.Place(3, MicroBladeFixture.Axe(ForgeMaterial.Iron));
        player.Inventory.Place(5, pile);
        player.Inventory.Place(Inventory.ReserveIndex(0), ItemDefinition.NewWeapon(Archetype.Sword));
        rig.Frame();
        // The ctrl flag is what makes this click a split rather than a selection.
        rig.Click(rig.Screen.SquareCentre(5).Value, ctrl: true); // split from the pile: the box goes up over it
        rig.Frame(); // the frame with the box up
        rig.Save(path);
        Console.WriteLine($"Wrote {path}: the SPLIT STACK box is {(rig.Screen.SplitBoxUp ? $"up over {pile.Name} x{pile.Count}" : "NOT up")}.");
        return rig.Screen.SplitBoxUp ? 0 : 1;
    }

    /// <summary>
    /// The shield shots, two files under one stem: a shield lifted over a sword
    /// (<c>_drag.png</c>) and, once dropped, the combine box in its sword-and-shield words
    /// (<c>_box.png</c>).
    /// </summary>
    static int Shield(string stem)
    {
        var rig = new BagRig();
        Player player = rig.Player;
        // A full sword, not a micro-blade: a shield only joins a sword or an axe of full size.
        ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
        ItemDefinition shield = Shields.NewShield();
        player.Inventory.Place(2, sword);
        player.Inventory.Place(9, shield);
        rig.Frame();
        Vector2 from = rig.Screen.SquareCentre(9).Value, to = rig.Screen.SquareCentre(2).Value;
        rig.Drag(from, to, release: false);
        rig.Save(stem + "_drag.png");
        Console.WriteLine($"Wrote {stem}_drag.png: {shield.Name} lifted over {sword.Name} - the drag is {(rig.Screen.IsDragging ? "live" : "NOT live")}, they {(Shields.CanJoin(sword, shield) ? "join" : "do NOT join")}.");
        // Dropped on the sword, the shield raises the combine box in its shield words.
        rig.Drag(from, to);
        rig.Save(stem + "_box.png");
        var box = rig.Screen.CombineBox;
        string title = box is { } up ? InventoryScreen.CombineWords(up.Target, up.Dragged).Title : "NOT up";
        Console.WriteLine($"Wrote {stem}_box.png: the combine box is {title}.");
        return box != null && Shields.CanJoin(sword, shield) ? 0 : 1;
    }

    /// <summary>A new armour piece for <paramref name="slot"/>, at the given rarity.</summary>
    internal static ItemDefinition nhg(EquipSlot slot, Rarity rarity = Rarity.Common)
    {
        ItemDefinition item = ItemDefinition.NewArmour(slot);
        item.Rarity = rarity;
        return item;
    }

    /// <summary>A new weapon of archetype <paramref name="kind"/>, at the given rarity.</summary>
    internal static ItemDefinition nhh(Archetype kind, Rarity rarity = Rarity.Common)
    {
        ItemDefinition item = ItemDefinition.NewWeapon(kind);
        item.Rarity = rarity;
        return item;
    }

    /// <summary>
    /// Built by hand rather than with BagRig, so it drives the screen without the rig's pointer
    /// routing.
    /// </summary>
    static int Refusal(string path)
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new InventoryScreen(widgets);

        var player = new Player();
        // Equipping can fail; only then is the refusal handed to the screen to show.
        ItemDefinition piece = Fixture(player);
        // If the coat cannot be worn, the screen carries the refusal.
        if (!player.EquipFromInventory(piece)) screen.Refuse(piece, GearTier.Refusal(piece));

        // Frame one: the pointer off the canvas, so the notice draws.
        ui.Begin(1920, 1080);
        // Off-canvas pointer on the first frame, so the notice draws without a hover taking its
        // place.
        widgets.BeginFrame(new Vector2(-1f, -1f));
        screen.Draw(1920, 1080, player);

        // Frame two: the pointer over the panel, with the hover card drawn.
        var over = new Vector2(InventoryScreen.Measured.Item1 + 12f, InventoryScreen.Measured.Item4 + 12f);
        ui.Begin(1920, 1080);
        widgets.BeginFrame(over);
        screen.Draw(1920, 1080, player);
        screen.DrawHoverCard();

        UiShot.Write(ui, 1920, 1080, path);
        Console.WriteLine($"Wrote {path}: notice = {screen.Notice}");
        return 0;
    }

    /// <summary>
    /// The four gambeson pieces from the live item database, cloned into the player's bag;
    /// returns the coat.
    /// </summary>
    internal static ItemDefinition Fixture(Player player)
    {
        // The pieces are copied off the content folder's item files into a temporary folder
        // and loaded from there, so the items are the live ones.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_bagshot_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string id in new[] { "gambeson_coat", "gambeson_coif", "gambeson_leggings", "gambeson_boots" })
            File.Copy(Path.Combine(Paths.ContentRoot, "items", id + ".json"), Path.Combine(folder, id + ".json"));
        var items = new ItemDatabase(folder);
        items.Load();
        ItemDefinition pile = null;
        // The ids are loaded in the same order they were copied; each is cloned so the player's
        // items are separate from the database's.
        foreach (string id in new[] { "gambeson_coat", "gambeson_coif", "gambeson_leggings", "gambeson_boots" })
        {
            ItemDefinition definition = items.Find(id)?.Clone()
                ?? throw new InvalidOperationException("no " + id + " in the library");
            player.Inventory.TryAdd(definition);
            if (id == "gambeson_coat") pile = definition;
        }
        // Only IOException is swallowed; the pieces are already loaded, so leftover files do not
        // matter.
        try { Directory.Delete(folder, recursive: true); } catch (IOException) { /* a stray file in the temp folder is no harm */ }
        return pile;
    }
}
