/*
 * Runs the storage self-test from the console: the bank's row prices and dial clamping, grid
 * stacking and refusals, vault rows and the waiting shelf, chest labels, icons and saves, the
 * chest sale gate, NPC wiring and the mayor's catalogue entry for the bank. Run resets the shared
 * StorageDials, calls seven check groups in a fixed order and adds up their failure counts. Each
 * group sends every case through Check, which prints pass or FAIL and turns any exception into a
 * failure. Some cases read shipped content or the game's own source text from disk, found through
 * Paths and by walking up to the solution file.
 */
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The bank and the chests, driven without the render window.
/// The dial's price books and clamps; the grid's stacking, refusals and swaps;
/// a vault's rows bought and refused, its shelf collected by hand; a chest's
/// label cut, its icon kept or cleared and its cap honoured; and the chest
/// store round-tripping a whole save.
///
/// The shared StorageDials are reset on the way in and on the way out.
/// </summary>
public static class StorageSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, so zero means every check passed.
    /// </summary>
    public static int Run()
    {
        // Resetting first means no earlier change to the static dials can leak into the expected
        // prices, caps and styles below.
        StorageDials.Reset();

        int failures = 0;
        // The finally block puts the defaults back even if a group throws outside Check, so later
        // code in the process sees default dials.
        try
        {
            failures += PricingChecks();
            failures += GridChecks();
            failures += VaultChecks();
            failures += ChestChecks();
            failures += GateChecks();
            failures += WiringChecks();
            failures += MayorChecks();
        }
        finally
        {
            StorageDials.Reset();
        }
        return failures;
    }

    /// <summary>
    /// A check that throws is printed with its exception type and message and then counted as
    /// failed. Callers add up the 0 or 1 results, which lets each group return its own failure
    /// count.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message); ok = false; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>A castaway with a purse to spend and nothing else to trade.</summary>
    private static Player Rich(int coins)
    {
        // A new Player may start with coins, so its whole balance is spent first and the purse
        // then holds exactly the amount asked for.
        var player = new Player();
        player.TrySpend(player.Coins);
        player.GiveCoins(coins);
        return player;
    }

    /// <summary>A grid slot's worth of one stackable.</summary>
    private static ItemDefinition Stack(string id, int count)
    {
        // Both arguments to NewAsset are the same id, and the count is set afterwards, so two
        // Stack calls with the same id make items that a grid can merge.
        var item = ItemDefinition.NewAsset(id, id);
        item.Count = count;
        return item;
    }

    // ------------------------------------------------------------------ the price books

    private static int PricingChecks()
    {
        int failures = 0;

        failures += Check("a row costs 100, then fifty percent more each time, rounded once from the formula", () =>
        {
            var dials = new StorageDials();
            // The price of row n is 100 × 1.5^(n−1), rounded away from zero from the exact value
            // and not compounded from earlier rounded prices. For example, row 4 is 337.5, which
            // gives 338, and row 5 is 506.25, which gives 506. Row 20 is checked against the
            // formula itself.
            return dials.RowPrice(1) == 100 &&
                   dials.RowPrice(2) == 150 &&
                   dials.RowPrice(3) == 225 &&
                   dials.RowPrice(4) == 338 &&
                   dials.RowPrice(5) == 506 &&
                   dials.RowPrice(20) == (int)Math.Round(100 * Math.Pow(1.5, 19), MidpointRounding.AwayFromZero);
        });

        failures += Check("no row is priced past the cap, or before the first", () =>
        {
            var dials = new StorageDials();
            // Row numbers below 1 or above MaxRows (20 by default) are priced at 0, including
            // negative ones.
            return dials.RowPrice(0) == 0 && dials.RowPrice(21) == 0 && dials.RowPrice(-3) == 0;
        });

        failures += Check("the shipped storage.json is the shipped defaults: 20 rows of 6, 100 for the first, 250 a chest, five styles", () =>
        {
            string path = Path.Combine(Paths.ContentRoot, "storage.json");
            // A missing file is reported and counted as a failure instead of throwing, so the
            // message names the path that was looked for.
            if (!File.Exists(path)) { Console.WriteLine("    content/storage.json missing"); return false; }
            var fromDisk = StorageDials.Parse(File.ReadAllText(path));
            var defaults = new StorageDials();
            return fromDisk.RowWidth == 6 &&
                   fromDisk.MaxRows == 20 &&
                   fromDisk.FirstRowPrice == 100 &&
                   fromDisk.RowGrowth == 1.5 &&
                   fromDisk.ChestPrice == 250 &&
                   fromDisk.ChestSlots == 24 &&
                   fromDisk.ChestStyles.Count == 5 &&
                   fromDisk.ChestStyles.SequenceEqual(defaults.ChestStyles) &&
                   fromDisk.ChestIcons.SequenceEqual(defaults.ChestIcons);
        });

        failures += Check("a ruined storage.json cannot make a free or endless bank: dials are clamped, bad text is the defaults", () =>
        {
            // Every field here is out of range. The check expects a width of 0 to be raised to at
            // least 1, 99999 rows to be capped at 100, a negative first price to become 0, growth
            // of 0.1 to be raised to at least 1.0, and an empty style list to be replaced by the
            // five defaults.
            var clamped = StorageDials.Parse("{\"RowWidth\":0,\"MaxRows\":99999,\"FirstRowPrice\":-5,\"RowGrowth\":0.1,\"ChestStyles\":[]}");
            // Text that is not JSON at all should give the defaults of 20 rows of 6.
            var broken = StorageDials.Parse("not json at all");
            return clamped.RowWidth >= 1 && clamped.MaxRows <= 100 && clamped.FirstRowPrice == 0 &&
                   clamped.RowGrowth >= 1.0 && clamped.ChestStyles.Count == 5 &&
                   broken.MaxRows == 20 && broken.RowWidth == 6;
        });

        return failures;
    }

    // ------------------------------------------------------------------ the grid

    private static int GridChecks()
    {
        int failures = 0;

        failures += Check("a grid pours a stackable into its stack, then takes the rest in a fresh slot", () =>
        {
            var grid = new StorageGrid(4);
            var first = Stack("plank", 10);
            if (!grid.TryAdd(first)) return false;
            var more = Stack("plank", 10);
            // MaxStack is read from the first item after it has been added. The check holds
            // whether the 20 planks fit into one slot or spill into a second, as long as none
            // holds more than the maximum and none is lost.
            int max = first.MaxStack;
            if (!grid.TryAdd(more)) return false;
            return grid.Items.Sum(i => i.Count) == 20 && grid.Items.All(i => i.Count <= max);
        });

        failures += Check("coins are refused by a grid, however they arrive", () =>
        {
            var grid = new StorageGrid(4);
            // The coin is built directly, not through NewAsset, so the refusal has to depend on
            // the item itself. Both TryAdd and a direct Place at slot 0 must fail.
            var coinage = new ItemDefinition { Id = "coin", Name = "Coin", MaxStack = 9999, Count = 5 };
            return !grid.TryAdd(coinage) && !grid.Place(0, coinage) && grid.Used == 0;
        });

        failures += Check("a full grid refuses, and an emptied slot stays where it was", () =>
        {
            var grid = new StorageGrid(2);
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            var axe = ItemDefinition.NewWeapon(Archetype.Axe);
            // A second Sword instance, so it differs from the first only by reference.
            var spear = ItemDefinition.NewWeapon(Archetype.Sword);  // a distinct one
            grid.TryAdd(sword);
            grid.TryAdd(axe);
            if (grid.TryAdd(spear) || !grid.IsFull) return false;
            // Removing the sword must leave slot 0 empty without moving the axe down. The next
            // TryAdd must then fill the first empty slot, which is slot 0.
            grid.Remove(sword);
            return grid.At(0) == null && ReferenceEquals(grid.At(1), axe) && grid.TryAdd(spear) && ReferenceEquals(grid.At(0), spear);
        });

        failures += Check("a deposit moves the item out of the bag, and a withdraw into a full bag leaves it in the grid", () =>
        {
            var bag = new Inventory();
            var grid = new StorageGrid(3);
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            bag.TryAdd(sword);
            if (!grid.Deposit(bag, sword) || bag.Contains(sword) || !grid.Contains(sword)) return false;
            // Thirty axes are assumed to fill any free room in the bag, so the withdraw must fail
            // with the sword still in the grid.
            for (int i = 0; i < 30; i++) bag.TryAdd(ItemDefinition.NewWeapon(Archetype.Axe));
            return !grid.Withdraw(bag, sword) && grid.Contains(sword) && !bag.Contains(sword);
        });

        failures += Check("a deposit into a full grid changes nothing: the item is still in the bag", () =>
        {
            var bag = new Inventory();
            var grid = new StorageGrid(1);
            // The one-slot grid is full before the deposit, so a refusal must leave the sword in
            // the bag and the used count at 1.
            grid.TryAdd(ItemDefinition.NewWeapon(Archetype.Axe));
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            bag.TryAdd(sword);
            return !grid.Deposit(bag, sword) && bag.Contains(sword) && grid.Used == 1;
        });

        return failures;
    }

    // ------------------------------------------------------------------ the vault

    private static int VaultChecks()
    {
        int failures = 0;

        failures += Check("a new vault holds nothing and the first row is 100", () =>
        {
            var vault = new Vault();
            // An empty vault has a capacity of 0, and its next price is row 1's price.
            return vault.Rows == 0 && vault.Slots == 0 && vault.Grid.Capacity == 0 && vault.NextRowPrice == 100;
        });

        failures += Check("buying a row spends the price and grows the vault by one row of six", () =>
        {
            var vault = new Vault();
            var player = Rich(1000);
            if (!vault.TryBuyRow(player)) return false;
            // After one row: 1000 − 100 = 900 coins, 6 slots, and a next price of 150. After the
            // second row: 900 − 150 = 750 coins and 12 slots.
            bool grew = vault.Rows == 1 && vault.Slots == 6 && vault.Grid.Capacity == 6 && player.Coins == 900 && vault.NextRowPrice == 150;
            if (!vault.TryBuyRow(player)) return false;
            return grew && vault.Slots == 12 && player.Coins == 750;
        });

        failures += Check("a short purse buys nothing and loses nothing", () =>
        {
            var vault = new Vault();
            // One coin short of the first row's price of 100.
            var player = Rich(99);
            return !vault.TryBuyRow(player) && vault.Rows == 0 && player.Coins == 99;
        });

        failures += Check("the twentieth row is the last: row 21 is refused and costs nothing", () =>
        {
            var vault = new Vault();
            // Twenty rows cost about 665,000 coins in total, well within an int.MaxValue purse.
            // Afterwards the vault holds 120 slots, its next price is 0 as RowPrice(21) is, and a
            // further purchase must leave the purse unchanged.
            var player = Rich(int.MaxValue);
            for (int i = 0; i < 20; i++) if (!vault.TryBuyRow(player)) return false;
            int coins = player.Coins;
            return vault.Rows == 20 && vault.Slots == 120 && vault.AtMax && vault.NextRowPrice == 0 &&
                   !vault.TryBuyRow(player) && player.Coins == coins;
        });

        failures += Check("a vault survives a save and a load exactly: rows, slots, stacks and the waiting shelf", () =>
        {
            var vault = new Vault();
            var player = Rich(100_000);
            // Three rows give 18 slots, so slots 4 and 11 are inside the grid.
            for (int i = 0; i < 3; i++) vault.TryBuyRow(player);
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            vault.Grid.Place(4, sword);
            vault.Grid.Place(11, Stack("plank", 7));
            vault.Shelve(Stack("plank", 3));
            // Comparing the serialized capture of the restored vault with this JSON checks the
            // whole round trip, not just the fields tested one by one.
            string json = JsonSerializer.Serialize(vault.Capture());

            var returned = new Vault();
            returned.Restore(JsonSerializer.Deserialize<SavedVault>(json));
            return returned.Rows == 3 && returned.Slots == 18 &&
                   returned.Grid.At(4)?.Id == sword.Id &&
                   returned.Grid.At(11)?.Count == 7 && returned.Grid.Used == 2 &&
                   returned.Waiting.Count == 1 &&
                   JsonSerializer.Serialize(returned.Capture()) == json;
        });

        failures += Check("a save older than the vault reads as an empty vault", () =>
        {
            var vault = new Vault();
            vault.Restore(null);
            // An empty JSON object must still give a SaveData whose Vault is non-null, so saves
            // without a vault section load as an empty vault.
            var fresh = JsonSerializer.Deserialize<SaveData>("{}");
            return vault.Rows == 0 && fresh != null && fresh.Vault.Rows == 0;
        });

        failures += Check("a smaller cap strands nothing: what no longer fits goes to the waiting shelf", () =>
        {
            var vault = new Vault();
            var player = Rich(100_000);
            for (int i = 0; i < 4; i++) vault.TryBuyRow(player);     // 24 slots
            // Slot 20 is only valid while the vault has more than 12 slots.
            vault.Grid.Place(20, ItemDefinition.NewWeapon(Archetype.Axe));
            var saved = vault.Capture();

            // The check relies on Load changing the dials that a new Vault reads, so restoring
            // into a two-row vault cannot place slot 20 and moves the axe to the waiting shelf.
            var dials = StorageDials.Load(MakeDir("{\"MaxRows\":2}"));   // back to 12 slots

            var returned = new Vault();
            returned.Restore(saved);
            bool stranded = dials.MaxRows == 2 &&
                            returned.Rows == 2 && returned.Grid.Used == 0 && returned.Waiting.Count == 1;
            // The dials are put back before returning, so the checks after this one see the
            // default 20 rows again.
            StorageDials.Reset();
            return stranded;
        });

        failures += Check("the waiting shelf is collected into the bag by hand, and a full bag leaves it on the shelf", () =>
        {
            var vault = new Vault();
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            vault.Shelve(sword);
            var bag = new Inventory();
            for (int i = 0; i < 30; i++) bag.TryAdd(ItemDefinition.NewWeapon(Archetype.Axe));
            // With the bag full, Collect must fail and leave the sword on the shelf. Removing one
            // bag item then frees room for the second attempt.
            if (vault.Collect(bag, sword) || vault.Waiting.Count != 1) return false;   // bag full: stays
            bag.Remove(bag.Items[0]);
            return vault.Collect(bag, sword) && vault.Waiting.Count == 0 && bag.Contains(sword);
        });

        return failures;
    }

    // ------------------------------------------------------------------ the chests

    private static int ChestChecks()
    {
        int failures = 0;

        failures += Check("a chest's label keeps capitals, digits and a little punctuation, cut to the dial's length", () =>
        {
            var chest = new Chest("a", 24);
            // The check expects leading spaces trimmed, the text upper-cased, '&' kept, '<' and
            // '!' removed, and the rest cut to LabelLength.
            string label = chest.SetLabel("  ore & ingots <b>of the north!!  and a very long tail past the end ");
            return label == label.ToUpperInvariant() && label.Length <= StorageDials.Current.LabelLength &&
                   !label.Contains('<') && !label.Contains('!') && label.StartsWith("ORE & INGOTS");
        });

        failures += Check("a chest's icon must be one of the library's; anything else clears it", () =>
        {
            var chest = new Chest("a", 24);
            // A valid icon is set first, so the second call shows that an unknown name clears an
            // icon already set, not just that it fails on a blank chest.
            bool atAnvil = chest.SetIcon("sword");
            bool notIcon = chest.SetIcon("not-an-icon");
            return atAnvil && !notIcon && chest.Icon == "";
        });

        failures += Check("every icon the dials list has a picture, and every picture is eight rows of eight", () =>
        {
            // Every icon name in the current dials must have art, and WellFormed must accept all
            // of it as eight-by-eight.
            bool covered = StorageDials.Current.ChestIcons.All(ChestIconArt.Has);
            return covered && ChestIconArt.WellFormed();
        });

        failures += Check("a chest holds a bag's worth: 24 slots, and a 25th thing is refused", () =>
        {
            var store = new ChestStore();
            // A chest from Create takes its capacity from the default ChestSlots of 24.
            var chest = store.Create();
            for (int i = 0; i < 24; i++)
                if (!chest.Grid.TryAdd(ItemDefinition.NewWeapon(Archetype.Sword))) return false;
            return chest.Grid.Capacity == 24 && !chest.Grid.TryAdd(ItemDefinition.NewWeapon(Archetype.Axe));
        });

        failures += Check("a chest store survives a save and a load exactly: ids, labels, icons and contents", () =>
        {
            var store = new ChestStore();
            var placed = store.Create();
            placed.SetLabel("Ore");
            placed.SetIcon("ore");
            placed.Grid.Place(3, ItemDefinition.NewWeapon(Archetype.Sword));
            var blank = store.Create();
            blank.Grid.Place(0, Stack("plank", 5));
            // The label was given as "Ore" and is expected back as "ORE", so the stored form is
            // the cut, upper-cased one.
            string json = JsonSerializer.Serialize(store.Capture());

            var returned = new ChestStore();
            returned.Restore(JsonSerializer.Deserialize<List<SavedChest>>(json));
            return returned.Count == 2 &&
                   returned.Find(placed.Id)?.Label == "ORE" &&
                   returned.Find(placed.Id)?.Icon == "ore" &&
                   returned.Find(blank.Id)?.Grid.At(0)?.Count == 5 &&
                   JsonSerializer.Serialize(returned.Capture()) == json;
        });

        failures += Check("a save walks what a vault, its waiting shelf and a chest hold, as it walks the bag: each copy is refreshed and resolved on load", () =>
        {
            var loneBag = ItemDefinition.NewWeapon(Archetype.Sword);
            var shelf = ItemDefinition.NewWeapon(Archetype.Axe);
            var stacked = ItemDefinition.NewWeapon(Archetype.Spear);
            var save = new SaveData();
            save.Vault.Slots.Add(new SavedSlot { Slot = 0, Item = loneBag });
            save.Vault.Waiting.Add(shelf);
            // The SaveData is built by hand with one item in a vault slot, one on the vault shelf
            // and one in a chest slot, so each place the walk covers holds a known reference.
            save.Chests.Add(new SavedChest { Id = "c", Slots = new List<SavedSlot> { new SavedSlot { Slot = 2, Item = stacked } } });
            // The whole-copy walk, static and non-public on SaveSystem.
            var walked = (IEnumerable<ItemDefinition>)typeof(SaveSystem)
                    .GetMethod("WholeCopiesIn", BindingFlags.Static | BindingFlags.NonPublic)!
                    .Invoke(null, new object[] { save })!;
            // If the method is renamed or changes signature, GetMethod returns null and the
            // null-forgiving call throws. Check counts that as a failure.
            var copies = walked.ToList();
            // Contains compares the very instances put into the save, so the walk must yield the
            // stored objects themselves.
            return copies.Contains(loneBag) && copies.Contains(shelf) && copies.Contains(stacked);
        });

        failures += Check("a save older than the chests reads as no chests", () =>
        {
            // The null-conditional guards against a null result, but the check still requires the
            // chest list from an empty object to be non-null and empty.
            var fresh = JsonSerializer.Deserialize<SaveData>("{}");
            var store = new ChestStore();
            store.Restore(fresh?.Chests);
            return fresh != null && fresh.Chests.Count == 0 && store.Count == 0;
        });

        failures += Check("rearranging a room: a chest left standing keeps its id, a chest moved within the visit keeps its things, a new chest is new", () =>
        {
            const string common = "loot_chest_common", gilded = "loot_chest_gilded";
            var arranged = new List<(ChestSpot spot, string? id)>
            {
                (new ChestSpot(common, 1, 1), "stay"),      // left standing
                (new ChestSpot(common, 5, 5), "moved"),     // moved three blocks
                (new ChestSpot(gilded, 9, 9), "lifted"),    // gilded, lifted and set down again - same model
            };
            var now = new List<ChestSpot>
            {
                new(common, 1, 1),
                new(common, 7, 2, 1),
                new(gilded, 3, 3),
                new("loot_chest_mossy", 4, 4),              // added this visit: brand new
            };
            // Reconcile returns one key for each current spot, in the order of the list it is
            // given. The expected keys are: the exact spot (1,1) keeps "stay", the common chest
            // now at (7,2,1) keeps "moved", the gilded chest at a new place keeps "lifted", and
            // the mossy model, which matches no earlier chest, gets null. No earlier id should be
            // lost.
            var keys = ChestStore.Reconcile(arranged, now, out var lost);
            return keys[0] == "stay" && keys[1] == "moved" && keys[2] == "lifted" &&
                   keys[3] == null && lost.Count == 0;
        });

        failures += Check("a chest lifted and not set down again is gone, and an exact match is never stolen by a look-alike", () =>
        {
            var arranged = new List<(ChestSpot spot, string? id)>
            {
                (new ChestSpot("loot_chest_common", 1, 1), "one"),
                (new ChestSpot("loot_chest_common", 2, 2), "two"),
            };
            // Only the second one is still there.
            var keys = ChestStore.Reconcile(arranged, new List<ChestSpot> { new("loot_chest_common", 2, 2) }, out var lost);
            return keys.Count == 1 && keys[0] == "two" && lost.SequenceEqual(new[] { "one" });
        });

        failures += Check("releasing a chest hands its things to the bag, and what will not fit to the bank's waiting shelf - never the ground", () =>
        {
            var store = new ChestStore();
            var chest = store.Create();
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            var axe = ItemDefinition.NewWeapon(Archetype.Axe);
            chest.Grid.TryAdd(sword);
            chest.Grid.TryAdd(axe);

            var bag = new Inventory();
            // Twenty-nine swords leave exactly one free slot, assuming a bag of 30.
            for (int i = 0; i < 29; i++) bag.TryAdd(ItemDefinition.NewWeapon(Archetype.Sword));   // one slot free
            var vault = new Vault();

            // Release returns how many items did not fit in the bag. Here that is one, which must
            // go to the vault's waiting shelf while the chest is removed from the store.
            int refused = store.Release(chest.Id, bag, vault);
            // Comparing the two Contains results with == requires exactly one of the sword and the
            // axe to be in the bag, whichever Release handed over first.
            return refused == 1 && store.Find(chest.Id) == null &&
                   vault.Waiting.Count == 1 && bag.Contains(sword) == !bag.Contains(axe);
        });

        return failures;
    }

    // ------------------------------------------------------------------ the gate and the sale

    private static int GateChecks()
    {
        int failures = 0;

        // The first configured style stands for any valid chest in the sale checks.
        string style = StorageDials.Current.ChestStyles[0];

        failures += Check("no home and no homestead, no chest: refused before the purse is touched", () =>
        {
            var player = Rich(10_000);
            int quoted;
            // With no homes and no homesteads the sale must return NoHome with the purse and bag
            // untouched.
            return StorageRules.BuyChest(player, style, "Chest", homesOwned: 0, homesteadsOwned: 0, out quoted) == ChestSale.NoHome &&
                   player.Coins == 10_000 && !player.Inventory.Items.Any();
        });

        failures += Check("a home alone opens the sale, a homestead alone opens it, and either costs exactly 250", () =>
        {
            var afterHome = Rich(1000);
            var afterStead = Rich(1000);
            int quoted;
            var phoned = StorageRules.BuyChest(afterHome, style, "Chest", homesOwned: 1, homesteadsOwned: 0, out quoted);
            var strong = StorageRules.BuyChest(afterStead, style, "Chest", homesOwned: 0, homesteadsOwned: 2, out _);
            // Each buyer pays 1000 − 250 = 750. The new bag item's Asset must be the chosen style.
            return phoned == ChestSale.Sold && strong == ChestSale.Sold && quoted == 250 &&
                   afterHome.Coins == 750 && afterStead.Coins == 750 &&
                   afterHome.Inventory.Items.Count == 1 && afterHome.Inventory.Items[0].Asset == style;
        });

        failures += Check("a short purse, a style that is not on the list and a full bag each refuse and cost nothing", () =>
        {
            // 249 is one coin short of the default price of 250.
            var poor = Rich(249);
            var short1 = StorageRules.BuyChest(poor, style, "Chest", 1, 0, out _);

            var farmer = Rich(1000);
            // A style id that is not in ChestStyles must be refused even with enough coins.
            var imposter = StorageRules.BuyChest(farmer, "oak_table", "Table", 1, 0, out _);

            var awkward = Rich(1000);
            // Thirty swords are expected to leave no room, so the sale must return NoBag without
            // charging.
            for (int i = 0; i < 30; i++) awkward.Inventory.TryAdd(ItemDefinition.NewWeapon(Archetype.Sword));
            var noBag = StorageRules.BuyChest(awkward, style, "Chest", 1, 0, out _);

            return short1 == ChestSale.TooPoor && poor.Coins == 249 &&
                   imposter == ChestSale.NoSuchStyle && farmer.Coins == 1000 &&
                   noBag == ChestSale.NoBag && awkward.Coins == 1000;
        });

        failures += Check("the five chest styles are real assets, and chests are off every furnishing shelf and out of the crafting lessons", () =>
        {
            var assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            var styles = StorageDials.Current.ChestStyles;
            // Find returns each style's asset, and the property pattern fails on null, so a
            // missing asset counts as not being a chest.
            bool real = styles.Count == 5 && styles.All(id => assets.Find(id) is { IsChest: true });
            bool shelved = styles.All(id => assets.Find(id) is { } a && !ItemDatabase.Shelvable(a));
            // CHESTS is not one of the training categories: a trainee is never
            // set to draw one.
            bool classed = !Trainings.AssetCategories.Contains("CHESTS");
            return real && shelved && classed;
        });

        return failures;
    }

    // ------------------------------------------------------------------ the wiring

    private static int WiringChecks()
    {
        int failures = 0;

        // Only the ids "banker" and "carpenter" are probed, and each predicate is tested once each
        // way.
        failures += Check("the teller and the carpenter are the only people with storage lines", () =>
            StorageRules.IsTeller("banker") && !StorageRules.IsTeller("carpenter") &&
            StorageRules.SellsChests("carpenter") && !StorageRules.SellsChests("merchant"));

        failures += Check("the shipped teller lives in the Block Bank, keeps no counter and offers no work", () =>
        {
            // FirstOrDefault gives null when no shipped type has the id "banker", which fails the
            // check instead of throwing.
            var banker = NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Id == "banker");
            return banker is not null && banker.Building == "block_bank" &&
                   !banker.Merchant.Trades && banker.Jobs.Count == 0;
        });

        failures += Check("the carpenter's line checks the home-or-homestead gate BEFORE it opens the picker, and the line is the dialogue's", () =>
        {
            // Searching the source text means any rewording of these calls breaks the check, even
            // when the behaviour is the same.
            string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "GameStorage.cs"));
            int gate = game.IndexOf("StorageRules.MayBuyChest(HomesOwned(), HomesteadsOwned())", StringComparison.Ordinal);
            int picker = game.IndexOf("_storageScreen.OpenShop(_player)", StringComparison.Ordinal);
            int sale = game.IndexOf("StorageRules.BuyChest(_player", StringComparison.Ordinal);
            string dialogue = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "DialogueScreen.cs"));
            // The gate must appear before the call that opens the picker, and both the sale call
            // and the dialogue's use of ChestLine must be present.
            return gate > 0 && picker > gate && sale > 0 && dialogue.Contains("StorageRules.ChestLine", StringComparison.Ordinal);
        });

        return failures;
    }

    // ------------------------------------------------------------------ the mayor

    private static int MayorChecks()
    {
        int failures = 0;

        failures += Check("the Block Bank is a SPECIAL BUILDING of the mayor's catalogue, like the church and the trades: on the allow-list, a special by class, 5,000 from the book, one to a town", () =>
        {
            // The definition alone, before its drawing lands: a 24x12x20 box,
            // one storey.
            var drafted = new StructureDefinition
            {
                Name = "block_bank",
                SizeX = 24, SizeY = 12, SizeZ = 20,
                Storeys = 1,
            };
            // The Special class must cost 5000 and be worth 15 reputation in the default book, and
            // the bank's definition must be classed as Special.
            var book = MayorBook.Default;
            bool onList = VillageCatalogue.SpecialNames.Contains("block_bank");
            bool special = VillageCatalogue.Classify(drafted) == VillageClass.Special;
            bool priced = VillageCatalogue.Price(VillageClass.Special, book) == 5000 &&
                          book.RepFor(MayorKind.Special) == 15;
            bool bought = VillageCatalogue.IsBuilding(VillageClass.Special)
                       && VillageCatalogue.IsForSale(VillageClass.Special);
            bool typed = NpcTypeDatabase.Shipped().Any(t => t.Id == "banker" && t.Building == "block_bank");
            return onList && special && priced && bought && typed;
        });

        failures += Check("once the bank is drawn the desk sells it: a row at 5,000 that greys to ONE ALREADY when the town has one, and a bank added past the town's high-water mark earns the special-building reputation", () =>
        {
            // Until the bank's structure is in the library, the check prints a note and passes, so
            // the desk rows are only tested once it exists.
            if (StructureLibrary.Find("block_bank") is null)
            {
                Console.WriteLine("    (the Block Bank is not in the library yet - the desk rows wait for its drawing)");
                return true;
            }

            var unbanked = new SettlementLayout { Buildings = new List<SettlementLayoutBuilding>() };
            // Site 5 is used with a default site. With no bank in the layout, the offered row must
            // be Special, cost 5000 and have no reason.
            var sold = VillageCatalogue.Offered(default(SettlementSite), 5, unbanked)
                .FirstOrDefault(r => r.Structure == "block_bank");

            var banked = new SettlementLayout
                { Buildings = new List<SettlementLayoutBuilding> { new() { Structure = "block_bank" } } };
            // First, not FirstOrDefault: if the bank row is dropped once a bank exists, this
            // throws and Check counts a failure.
            var listedAgain = VillageCatalogue.Offered(default(SettlementSite), 5, banked)
                .First(r => r.Structure == "block_bank");

            // Comparing the unbanked layout with the banked one must count one new special worth
            // the 15 points that RepFor(Special) gave.
            var grew = MayorRewards.For(MayorBook.Default, unbanked, banked, null);

            return sold is not null && sold.Class == VillageClass.Special && sold.Price == 5000 && sold.Reason == null &&
                   listedAgain.Reason == "THE VILLAGE HAS ONE ALREADY" &&
                   grew.Specials == 1 && grew.Points == 15;
        });

        failures += Check("A CHEST'S LABEL CAN BE TYPED AND KEPT BY HAND: the game's key handler gives the label box its keys (Enter keeps the label, Escape drops it and leaves the window up) AHEAD of the line that shuts the storage window on Escape, once, and the fullscreen key knows a label is being typed - played with a real key (tools/storage/run.ps1) the label never reached the chest while the typing branch stood behind that line, where it never ran", () =>
        {
            // Line endings are normalized so that the 120-character distance below does not depend
            // on how the file was checked out.
            string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
            int typing = game.IndexOf("if (_storageScreen.IsTyping) _storageScreen.OnKeyDown(key);", StringComparison.Ordinal);
            // The search for the Escape line starts at the typing branch, so it only finds a close
            // that comes after it.
            int close = typing < 0 ? -1 : game.IndexOf("else if (key == Key.Escape) CloseScreen();", typing, StringComparison.Ordinal);
            // Requiring the close within 120 characters after the typing branch makes sure the
            // typing branch comes directly before the line that shuts the window on Escape.
            bool ahead = typing > 0 && close > typing && close - typing < 120;
            bool fullscreen = game.Contains("|| (_screen == Screen.Storage && _storageScreen.IsTyping)", StringComparison.Ordinal);
            // Splitting on the call gives two pieces only when it appears exactly once.
            bool shared = game.Split("_storageScreen.OnKeyDown(key)", StringSplitOptions.None).Length == 2;
            if (!(ahead && fullscreen && shared))
                Console.WriteLine($"    typing branch at {typing}, the shutting line at {close}, fullscreen knows {fullscreen}, one handler {shared}");
            return ahead && fullscreen && shared;
        });

        return failures;
    }

    // ------------------------------------------------------------------ plumbing

    private static string SourceRoot()
    {
        // Walks up from the binary's directory until it finds the folder holding Belnozo.slnx.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // If no solution file is found, the path is built from "." and the file reads that use it
        // throw, which Check reports as a failure.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    private static string MakeDir(string storageJson)
    {
        // Each call makes its own directory under the temp path with a new Guid in N format (32
        // hex digits, no hyphens), so repeated runs never read one another's storage.json.
        string directory = Path.Combine(Path.GetTempPath(), "bw-storage-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "storage.json"), storageJson);
        // The directory holding the written storage.json is returned for passing to
        // StorageDials.Load.
        return directory;
    }
}
