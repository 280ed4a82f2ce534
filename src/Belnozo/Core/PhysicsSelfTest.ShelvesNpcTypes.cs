/*
 * Self-checks that each return true on success and otherwise print an indented reason and return
 * false. They cover merchant shelves: how stock empties and refills on a rotation clock, how shelf
 * counters survive being captured and restored, and which items a merchant spec accepts. They also
 * cover seeding and reloading NPC types, filling in person names, and how mob designs, spawner
 * loot and stat overrides combine. The shelf checks get a database and a root folder from
 * ShelfDatabase, and each deletes that folder in its finally block, ignoring any error from the
 * delete.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Buys a rotating furnisher's first shelf empty, then ticks the clock to thirty seconds short
    /// of a rotation and expects the shelf still empty. One second past the rotation it expects new
    /// goods on every slot. A furnisher that does not rotate must keep the same goods and refill
    /// them.
    /// </summary>
    static bool CheckShelves()
    {
        var (db, root) = ShelfDatabase();
        try
        {
            var counters   = new MerchantCounters(db);
            var player = new Player();
            // Gives the player enough coins that running out of money is not expected to be what
            // ends the buy-out loops below.
            player.GiveCoins(100_000);
            var furnisher = ShelfSeller(MerchantKind.Assets, true, "Wynn");
            // Buys the shelf until it sells no more, and counts what was bought.
            int BuyAllOf(Villager merchant, int shelf)
            {
                // Any result other than Purchase.Bought ends the loop, so n counts only the
                // successful purchases.
                int n = 0;
                while (TradeScreen.Buy(player, counters, merchant, shelf, out _, out _) == TradeScreen.Purchase.Bought) n++;
                return n;
            }

            // The ids are captured before anything is bought, so the comparison after the rotation
            // is made against the goods that were first on offer.
            var firstRun = counters.Goods(furnisher).Select(i => i.Id).ToList();
            var emptied  = BuyAllOf(furnisher, 0);
            // A shelf is expected to start with one to three items. Buying none or more than three
            // fails the check, as does any stock left once buying stops.
            if (emptied < 1 || emptied > 3 ||
                counters.Left(furnisher, 0) != 0)
            {
                Console.WriteLine("    FLOOR: the first shelf could not be bought out");
                return false;
            }

            // Tick advances the shared clock by the given seconds. Stopping thirty seconds before
            // RotationSeconds should leave RotatesIn reading about 30, checked within the open
            // range 29 to 31 to allow for float rounding.
            counters.Tick(MerchantCounters.RotationSeconds - 30);
            if (counters.Left(furnisher, 0) != 0 ||
                counters.RotatesIn(furnisher) is not (> 29f and < 31f))
            {
                Console.WriteLine(
                    $"    thirty seconds short of the clock the shelf reads {counters.Left(furnisher, 0)} " +
                    $"and the countdown {counters.RotatesIn(furnisher)}");
                return false;
            }

            // Elapsed time is now (RotationSeconds - 30) + 31 = RotationSeconds + 1, one second
            // past the clock.
            counters.Tick(31);
            var secondRun = counters.Goods(furnisher);
            // Fails if the id sequence is unchanged from the first run, or if any slot of the new
            // goods has nothing left. A single changed id is enough to count as fresh goods.
            if (secondRun.Select(i => i.Id).SequenceEqual(firstRun) ||
                Enumerable.Range(0, secondRun.Count).Any(slot => counters.Left(furnisher, slot) == 0))
            {
                Console.WriteLine("    once the clock came round the rotating furnisher did not put out fresh, stocked goods");
                return false;
            }

            // The other half of the rule, watched the same way: a furnisher who is
            // not rotating keeps what is on the shelves and refills them when the
            // clock comes round.
            var settled     = ShelfSeller(MerchantKind.Assets, false, "Orla");
            // The order of ids is recorded so that the refill can be checked against the same
            // goods in the same order.
            var settledRun  = counters.Goods(settled).Select(i => i.Id).ToList();
            BuyAllOf(settled, 0);
            // The countdown is read right after buying out the shelf. Even a shop that does not
            // rotate has to report one, and null here means it gave none.
            var settledWait = counters.RotatesIn(settled);
            if (settledWait == null)
            {
                Console.WriteLine("    a shop that can be bought out shows no countdown to when it will not be");
                return false;
            }
            // A single tick of RotationSeconds + 1 carries the settled shop past its clock in one
            // step.
            counters.Tick(MerchantCounters.RotationSeconds + 1);
            // The settled shop passes only if the ids match the first run exactly and shelf 0 is
            // refilled to between one and three.
            if (!counters.Goods(settled).Select(i => i.Id).SequenceEqual(settledRun) ||
                counters.Left(settled, 0) is not (>= 1 and <= 3))
            {
                Console.WriteLine(
                    $"    the settled furnisher's clock came round: goods kept {counters.Goods(settled).Select(i => i.Id).SequenceEqual(settledRun)}, " +
                    $"shelf at {counters.Left(settled, 0)}");
                return false;
            }
            Console.WriteLine(
                "    bought out, still empty thirty seconds short of the half hour, restocked past it - " +
                "new goods from a rotating furnisher, the same goods refilled from a settled one");
            return true;
        }
        finally { try { Directory.Delete(root, recursive: true); } catch { } }
    }

    /// <summary>
    /// Empties shelf 0, buys one item from shelf 1 and runs a third of a rotation. It records the
    /// goods, the per-slot counts and the countdown. It then captures and restores the counters
    /// twice and expects all three unchanged, and finally checks that a restore from nothing opens
    /// stocked.
    /// </summary>
    static bool CheckShelvesAcrossTheSave()
    {
        var (db, root) = ShelfDatabase();
        try
        {
            var counters   = new MerchantCounters(db);
            var furnisher  = ShelfSeller(MerchantKind.Assets, true, "Wynn");
            var player = new Player();
            player.GiveCoins(100_000);
            while (TradeScreen.Buy(player, counters, furnisher, 0, out _, out _) == TradeScreen.Purchase.Bought) { }
            // A single purchase from shelf 1 leaves that slot partly sold, so the recorded counts
            // hold an empty slot, a reduced one and untouched ones.
            TradeScreen.Buy(player, counters, furnisher, 1, out _, out _);

            // Part of a rotation has passed while the world is still in memory.
            counters.Tick(MerchantCounters.RotationSeconds / 3);
            var bought = counters.Goods(furnisher).Select(i => i.Id).ToList();
            var left   = Enumerable.Range(0, bought.Count).Select(i => counters.Left(furnisher, i)).ToList();
            // A missing countdown becomes -1, so the later comparisons still have a number to
            // subtract; two missing countdowns compare equal.
            var savedWait = counters.RotatesIn(furnisher) ?? -1;

            var saved  = new List<SavedMerchantCounter>();
            // CaptureTo fills the list and hands the elapsed clock back separately. RestoreFrom
            // needs both, so the two travel together through every save.
            counters.CaptureTo(saved, out var savedElapsed);
            var back   = new MerchantCounters(db);
            // The saved list passes through RoundTrip before a fresh MerchantCounters on the same
            // database restores from it.
            back.RestoreFrom(RoundTrip(saved), savedElapsed);
            // Compares within 0.01 seconds, since the countdown is a float.
            if (MathF.Abs((back.RotatesIn(furnisher) ?? -1) - savedWait) > 0.01f)
            {
                Console.WriteLine($"    the countdown read {savedWait} when saved and {back.RotatesIn(furnisher)} when loaded");
                return false;
            }

            // The second capture comes from counters that were asked only for RotatesIn and never
            // for goods. Restored state therefore has to be saved again whole without the shop
            // being visited.
            var savedAgain = new List<SavedMerchantCounter>();
            back.CaptureTo(savedAgain, out var elapsedAgain);
            var again   = new MerchantCounters(db);
            again.RestoreFrom(RoundTrip(savedAgain), elapsedAgain);

            var aBought = again.Goods(furnisher).Select(i => i.Id).ToList();
            var aLeft   = Enumerable.Range(0, aBought.Count).Select(i => again.Left(furnisher, i)).ToList();
            // Checks both ids and per-slot counts in slot order. For example, a left list of [0,
            // n-1, ...] must come back exactly as [0, n-1, ...].
            if (!aBought.SequenceEqual(bought) || !aLeft.SequenceEqual(left))
            {
                Console.WriteLine(
                    $"    shelves [{string.Join(", ", left)}] came back from two saves as " +
                    $"[{string.Join(", ", aLeft)}], goods kept {aBought.SequenceEqual(bought)}");
                return false;
            }
            var againWait = again.RotatesIn(furnisher) ?? -1;
            if (MathF.Abs(againWait - savedWait) > 0.01f)
            {
                Console.WriteLine($"    the countdown read {savedWait} when saved and {again.RotatesIn(furnisher)} two loads later");
                return false;
            }

            // And the other half: counters restored from nothing open with the
            // shelf stocked.
            again.RestoreFrom(null, 0);
            // RestoreFrom(null, 0) stands for a new world. Shelf 0, empty before this call, must
            // now read one to three, so the earlier state has to be dropped and not carried over.
            var rookieLeft = again.Left(furnisher, 0);
            if (rookieLeft is not (>= 1 and <= 3))
            {
                Console.WriteLine($"    a new world's furnisher opened with the old world's empty shelf: {again.Left(furnisher, 0)}");
                return false;
            }
            // The :0 format prints the saved countdown as whole seconds in the success line.
            Console.WriteLine(
                "    shelves [" + string.Join(", ", left) + $"] and a countdown of {savedWait:0}s came back through two saves, " +
                "one of them never visiting the shop; a new world opened fully stocked");
            return true;
        }
        finally { try { Directory.Delete(root, recursive: true); } catch { } }
    }

    /// <summary>
    /// Checks MerchantSpec.Carries. Kind filters by item category and Anything accepts every
    /// category. A Stock list replaces the category filter, and a Blacklist removes items even when
    /// Stock names them. A default spec neither trades nor carries, while one with a Kind set
    /// trades.
    /// </summary>
    static bool CheckMerchantSelection()
    {
        var sword = new ItemDefinition { Id = "test_sword", Name = "Sword", Category = ItemCategory.Weapon };
        var helm  = new ItemDefinition { Id = "test_helm",  Name = "Helm",  Category = ItemCategory.Armour };
        var bolt  = new ItemDefinition { Id = "test_arrows", Name = "Arrows", Category = ItemCategory.Ammo };

        var weapons = new MerchantSpec { Kind = MerchantKind.Weapons };
        // The helm is Armour and the arrows are Ammo, so a Weapons merchant must accept only the
        // sword.
        if (!weapons.Carries(sword) || weapons.Carries(helm) || weapons.Carries(bolt))
        {
            Console.WriteLine("    a weapons merchant did not keep to weapons");
            return false;
        }

        var anything = new MerchantSpec { Kind = MerchantKind.Anything };
        if (!anything.Carries(sword) || !anything.Carries(helm) || !anything.Carries(bolt))
        {
            Console.WriteLine("    a general store refused something");
            return false;
        }

        // An explicit stock list is the whole range.
        var named = new MerchantSpec { Kind = MerchantKind.Weapons, Stock = ["test_helm"] };
        // The spec's Kind is Weapons, yet the sword must be refused and the helm accepted, because
        // Stock names only the helm.
        if (!named.Carries(helm) || named.Carries(sword))
        {
            Console.WriteLine("    the named stock did not override the category");
            return false;
        }
        // The Anything kind would accept the sword on category alone, so refusing it shows the
        // blacklist applies to category shelves too.
        var na = new MerchantSpec { Kind = MerchantKind.Anything, Blacklist = ["test_sword"] };
        if (na.Carries(sword))
        {
            Console.WriteLine("    a banned item reached a category shelf");
            return false;
        }

        // The list and the ban stack in only one direction: the ban can take
        // something off the list's shelf, the list can never put one back on
        // what the ban refused.
        var both = new MerchantSpec
        {
            Kind      = MerchantKind.Weapons,
            Stock     = ["test_sword", "test_helm"],
            Blacklist = ["test_sword"],
        };
        if (both.Carries(sword))
        {
            Console.WriteLine("    a banned item survived because it was named in the stock");
            return false;
        }
        // The ban must remove only the sword and leave the rest of the named list carried.
        if (!both.Carries(helm))
        {
            Console.WriteLine("    the blacklist took down the whole named list");
            return false;
        }

        // A default spec trades nothing, and says so.
        var idle = new MerchantSpec();
        // This failure returns without printing a reason, unlike the other branches.
        if (idle.Trades || idle.Carries(sword))
        {
            return false;
        }
        // The final result depends only on a spec with nothing but a Kind set reporting Trades.
        return new MerchantSpec { Kind = MerchantKind.Weapons }.Trades;
    }

    /// <summary>
    /// Loads NPC types from a new empty temporary folder and expects every shipped type to be
    /// seeded. The shipped merchant must trade and the shipped blacksmith must not. A saved
    /// blueprint must then load back whole in a second database on the same folder.
    /// </summary>
    static bool CheckNpcTypeDatabase()
    {
        // A Guid in "N" format gives 32 hex digits without hyphens, so each run gets its own
        // folder name.
        var dir = Path.Combine(Path.GetTempPath(), "belnozo-npctypes-" + Guid.NewGuid().ToString("N"));
        try
        {
            var db = new NpcTypeDatabase(dir);
            db.Load();
            foreach (var shipped in NpcTypeDatabase.Shipped())
            {
                if (db.Find(shipped.Id) is null)
                {
                    Console.WriteLine($"    the shipped {shipped.Id} was not seeded");
                    return false;
                }
            }
            // The two seeds describe the two kinds of person: one trades, one works.
            if (db.Find("merchant")?.Merchant.Trades != true)
            {
                // Also reached when "merchant" is missing, since a null from Find makes the
                // comparison against true fail.
                Console.WriteLine("    the shipped merchant lost their counter");
                return false;
            }
            // The ?? true makes a missing blacksmith fail the check too, not just one that trades.
            if (db.Find("blacksmith")?.Merchant.Trades ?? true)
            {
                Console.WriteLine("    the shipped blacksmith grew a counter");
                return false;
            }

            // Adding a worker is making a file, and the file round-trips whole.
            db.Save(new NpcTypeBlueprint
            {
                Id       = "fletcher",
                Name     = "Fletcher",
                Building = "carpenter",
                Dialogue = ["STRAIGHT SHAFTS, STRAIGHT FLIGHT."],
                Merchant = new MerchantSpec
                {
                    Kind      = MerchantKind.Ammo,
                    Stock     = ["arrow_plain"],
                    Blacklist = ["arrow_cursed"],
                    StockSize = 9,
                },
            });
            // A new instance on the same folder forces the fletcher to come back from disk and not
            // from the first database's memory.
            var reloaded = new NpcTypeDatabase(dir);
            reloaded.Load();
            var fletcher = reloaded.Find("fletcher");
            if (fletcher is null)
            {
                Console.WriteLine("    the fletcher vanished from disk");
                return false;
            }
            if (fletcher.Building != "carpenter" || fletcher.Dialogue.Count != 1)
            {
                Console.WriteLine($"    the fletcher came back without their home or their voice");
                return false;
            }
            if (fletcher.Merchant.Kind != MerchantKind.Ammo)
            {
                Console.WriteLine($"    the merchant kind came back as {fletcher.Merchant.Kind}");
                return false;
            }
            // The last fields checked are the nested MerchantSpec's StockSize, Stock and
            // Blacklist, so the spec has to round-trip along with the blueprint.
            return fletcher.Merchant.StockSize == 9
                && fletcher.Merchant.Stock.Contains("arrow_plain")
                && fletcher.Merchant.Blacklist.Contains("arrow_cursed");
        }
        finally { try { Directory.Delete(dir, recursive: true); } catch { } }
    }

    /// <summary>
    /// PersonNames.Or keeps any non-blank name and fills in blank ones, with whitespace counting as
    /// blank. From must give the same name for the same seed and gender, and a different one for
    /// another seed.
    /// </summary>
    static bool CheckPeopleKeepTheirNames()
    {
        if (PersonNames.Or("Wren Ashdown", Gender.Male) != "Wren Ashdown")
        {
            Console.WriteLine("    an authored name was overwritten");
            return false;
        }
        // A name of three spaces must be replaced with one that still has text after trimming.
        if (PersonNames.Or("   ", Gender.Male).Trim().Length == 0)
        {
            Console.WriteLine("    a blank name produced a blank person");
            return false;
        }

        // Blank names are filled with more than one name.
        var seen = new HashSet<string>();
        // Twenty blank spawns need only two distinct names among them to pass.
        for (var i = 0; i < 20; i++)
        {
            seen.Add(PersonNames.Or("", Gender.Male));
        }
        if (seen.Count < 2)
        {
            Console.WriteLine("    twenty spawns produced one name");
            return false;
        }

        // The same seed names the same person both times.
        var once  = PersonNames.From(12345, Gender.Male);
        var twice = PersonNames.From(12345, Gender.Male);
        if (once != twice)
        {
            Console.WriteLine("    the same seed named two different people");
            return false;
        }

        // ...and a different seed names somebody else.
        var elsewhere = PersonNames.From(999, Gender.Male);
        // Besides differing from seed 12345's name, that name must contain a space, so it is at
        // least two words.
        return elsewhere != once && once.Contains(' ');
    }

    /// <summary>
    /// Checks how ApplyDesign handles loot. A mob with no table takes the design's, one whose table
    /// the spawner already set keeps it, and a design without loot leaves the mob with null. An
    /// override that names no loot keeps the design's table.
    /// </summary>
    static bool CheckAMobCanCarryItsOwnDrops()
    {
        // An empty block: the test needs an entity manager, not a stocked world.
        var world            = new VoxelWorld(null, 4242);
        var itemDb           = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_drops_" + Guid.NewGuid()));
        // The manager gets seed 7 and a null mobs argument. The item database folder has a unique
        // name and is not loaded here.
        var entities         = new Entities.EntityManager(world, itemDb, seed: 7, mobs: null);

        // A bandit whose design drops a coin purse.
        var drop = new MobBlueprint
        {
            Id      = "bandit",
            Name    = "Bandit",
            IsNpc   = true,
            Hostile = true,
            Loot    = [new LootEntry { ItemId = "coin_purse", Chance = 80f }],
        };
        var kind = Entities.MobKind.FromBlueprint(drop);
        var mob  = new Entities.Mob(kind, Vector3.Zero, 1, new Random(1), null);
        entities.ApplyDesign(mob, drop);
        // The property pattern requires a non-null table with exactly one entry before its first
        // entry's id is checked.
        if (mob.LootTable is not { Count: 1 } table || table[0].ItemId != "coin_purse")
        {
            Console.WriteLine("    the design's drop table never reached the creature");
            return false;
        }

        // A table the spawner already set wins over the design's.
        var prize = new Entities.Mob(kind, Vector3.Zero, 1, new Random(2), null)
        {
            LootTable = [new LootEntry { ItemId = "dungeon_prize", Chance = 100f }],
        };
        entities.ApplyDesign(prize, drop);
        // The mob is built with its LootTable already set in the initializer, and ApplyDesign must
        // leave that one entry in place.
        if (prize.LootTable is not { Count: 1 } kept || kept[0].ItemId != "dungeon_prize")
        {
            Console.WriteLine("    the design's table trampled the spawner's");
            return false;
        }

        // A creature nobody wrote a drop table for is left without one.
        var plain = new MobBlueprint { Id = "wolfish", Name = "Wolfish" };
        var wolf  = new Entities.Mob(Entities.MobKind.FromBlueprint(plain), Vector3.Zero,
                                     1, new Random(3), null);
        entities.ApplyDesign(wolf, plain);
        // The check wants null, not an empty list, for a design that wrote no table.
        if (wolf.LootTable != null)
        {
            Console.WriteLine("    a design with no table still forced one");
            return false;
        }

        // An override that names no loot keeps the design's table.
        var overridden = new MobStatOverride { SizeMultiplier = 2f }.Apply(drop);
        // The override sets only SizeMultiplier, so the design's single coin_purse entry must
        // survive Apply.
        if (overridden.Loot.Count != 1 || overridden.Loot[0].ItemId != "coin_purse")
        {
            Console.WriteLine("    the overlay dropped the design's loot table");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Applies an override naming only size and health to a hostile, armed, named NPC design. Apply
    /// must return a blueprint with those two values set and every other field carried over. That
    /// includes the armour list, which has to be a separate copy.
    /// </summary>
    static bool CheckOverridesTouchOnlyWhatTheyName()
    {
        var brigand = new MobBlueprint
        {
            Id                   = "bandit",
            Name                 = "Bandit",
            IsNpc                = true,
            Hostile              = true,
            NpcType              = "outlaw",
            PersonName           = "Rook Marsh",
            RangedWeapon         = "musket",
            RangedRangeMetres    = 26f,
            RangedInterval       = 3.1f,
            ArmourItemIds        = ["villager_mayor_boots", "villager_mayor_jacket"],
            WeaponItemId         = "old_sword",
            DamagePoints         = 11f,
            HealthPoints         = 70f,
        };
        var ov  = new MobStatOverride { SizeMultiplier = 1.4f, HealthPoints = 200f };
        // Apply returns a new blueprint, so big and brigand can be compared field by field.
        var big = ov.Apply(brigand);

        // It scales and sets health - the two things it names.
        if (big.HealthPoints != 200f)
        {
            Console.WriteLine("    the overlay did not apply its own health");
            return false;
        }
        // Everything else is the enemy creature underneath: his weapon, who he
        // is, and the way a hostile person fights at a distance.
        if (!big.Hostile)
        {
            Console.WriteLine("    the overlay disarmed an enemy person");
            return false;
        }
        // Float fields are compared with exact equality, which only holds if Apply copies the
        // values unchanged.
        if (big.RangedWeapon != "musket" || big.RangedRangeMetres != 26f || big.RangedInterval != 3.1f)
        {
            Console.WriteLine("    the overlay took the enemy's ranged weapon away");
            return false;
        }
        if (big.NpcType != "outlaw" || big.PersonName != "Rook Marsh")
        {
            Console.WriteLine("    the overlay forgot who the person was");
            return false;
        }
        // Both halves of the outfit travel: the armour and the weapon.
        if (big.ArmourItemIds.Count != 2 || big.WeaponItemId != "old_sword")
        {
            Console.WriteLine($"    the overlay undressed them: {big.ArmourItemIds.Count} of 2 pieces");
            return false;
        }
        // Clearing the copy's outfit must leave the design's list alone.
        big.ArmourItemIds.Clear();
        // Clearing big's list and still finding two pieces on brigand shows the two hold separate
        // list instances.
        if (brigand.ArmourItemIds.Count != 2)
        {
            Console.WriteLine("    the overlay shared the design's outfit list rather than copying it");
            return false;
        }
        // Damage and IsNpc are the fields left to check, and both must come through unchanged.
        return big.DamagePoints == 11f && big.IsNpc;
    }

    /// <summary>
    /// Checks weapons under overrides. A named weapon replaces the design's, a blank one keeps it,
    /// and the design itself is never changed. A creature that cannot hold a weapon is given none,
    /// and dressing an armed creature puts the library's own weapon instance in its main hand.
    /// </summary>
    static bool CheckABossHoldsTheWeaponHeWasNamedWith()
    {
        // An override that names a weapon arms the boss with it; one whose
        // weapon is empty keeps the weapon the design armed him with.
        var design = new MobBlueprint
        {
            Id           = "skeleton_probe",
            Name         = "Skeleton",
            IsNpc        = true,
            Hostile      = true,
            WeaponItemId = "old_sword",
            HealthPoints = 60f,
        };

        var boss = new MobStatOverride { WeaponItemId = "boss_blade", HealthPoints = 400f }.Apply(design);
        if (boss.WeaponItemId != "boss_blade")
        {
            Console.WriteLine($"    the boss kept the species weapon: {boss.WeaponItemId}");
            return false;
        }
        if (design.WeaponItemId != "old_sword")
        {
            Console.WriteLine("    arming the boss re-armed the library design");
            return false;
        }
        // Null, empty and whitespace-only weapon ids must all count as naming no weapon.
        foreach (var empty in new[] { null, "", "   " })
        {
            var keeper = new MobStatOverride { WeaponItemId = empty, SizeMultiplier = 2f }.Apply(design);
            if (keeper.WeaponItemId != "old_sword")
            {
                Console.WriteLine(
                    $"    an overlay naming no weapon ({empty ?? "null"}) left the " +
                    $"creature holding {(keeper.WeaponItemId.Length == 0 ? "nothing" : keeper.WeaponItemId)}");
                return false;
            }
        }
        // Guards the check itself: if the design already held boss_blade, the earlier replacement
        // test would prove nothing.
        if (design.WeaponItemId == "boss_blade")
        {
            Console.WriteLine("    this check arms the boss with what the design already held");
            return false;
        }

        // A creature with no arms holds nothing, whatever weapon the override names.
        var blob = new MobBlueprint { Id = "blob_probe", Name = "Blob", HealthPoints = 40f };
        var held = new MobStatOverride { WeaponItemId = "boss_blade" }.Apply(blob);
        // MobArms.CanHoldWeapon is asked about the result of the override, which names a weapon,
        // so naming one must not be enough to arm the blob.
        if (MobArms.CanHoldWeapon(held))
        {
            Console.WriteLine("    a creature with no arms was judged able to hold a weapon");
            return false;
        }
        // Loads the real item library at Paths.Items so WeaponFor and Dress have actual weapons to
        // look up.
        var db = new ItemDatabase(Paths.Items);
        db.Load();
        if (MobDatabase.WeaponFor(held, db) is { } given)
        {
            Console.WriteLine($"    a creature with no arms was handed {given.Name}");
            return false;
        }

        // A creature with arms is dressed holding the weapon the override named.
        var rolled = db.Weapons.FirstOrDefault(i => i.Id != design.WeaponItemId);
        if (rolled is null)
        {
            Console.WriteLine("    the library has no weapon to arm a boss with");
            return false;
        }
        var bossWith = new MobStatOverride { WeaponItemId = rolled.Id }.Apply(design);
        var got      = new Equipment();
        MobDatabase.Dress(got, bossWith, db);
        // The instance dressed has to be the library's own instance.
        if (!ReferenceEquals(got.MainHand, rolled))
        {
            Console.WriteLine(
                $"    the boss was dressed holding {got.MainHand?.Name ?? "nothing"}, " +
                $"not the {rolled.Name} the override named");
            return false;
        }
        return true;
    }
}
