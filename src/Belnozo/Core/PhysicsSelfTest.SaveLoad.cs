using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    // ------------------------------------------------------------- save-load

    /// <summary>
    /// Everything a character keeps between runs: what they own, what they
    /// are worth and what they know, out to disk and back.
    ///
    /// Headless and in memory, like the rest of this file - no window, no
    /// graphics context. The one thing that touches the disk, a temporary
    /// folder that is removed when the check finishes, is the point of it.
    /// </summary>
    public static int RunSaveLoadChecks()
    {
        int failures = 0;

        failures += Check("a level's points survive a save, and an old character gets the ones it is owed", () =>
        {
            PlayerAttributes character = new PlayerAttributes();
            // The budget is read before any settling, so every later check compares against what
            // level 30 is owed from scratch, not against a value the character has already
            // touched.
            int owed = PlayerAttributes.TotalPointsBy(30);

            // This is a character as old as the change: level 30, nothing
            // spent, nothing refunded.
            character.SettleFor(30);
            if (character.Unspent != owed || character.Spent != 0)
            {
                Console.WriteLine($"    a legacy level 30 got {character.Unspent} unspent and {character.Spent} spent, not {owed} and 0");
                return false;
            }

            // Loading again owes nothing more, so nothing is paid twice.
            character.SettleFor(30);
            if (character.Unspent != owed)
            {
                Console.WriteLine($"    a second load paid the points again: {character.Unspent}");
                return false;
            }

            // One round trip to the dummy: spend the point, refund the
            // point, and the pool is whole.
            if (!character.Spend(Attribute.Health) || character.Unspent != owed - 1 || character.Health != 1)
            {
                Console.WriteLine("    spending a point did not move it from the pool to the stat");
                return false;
            }
            // Forging is a life skill, so Spend must return false and leave both the stat and the
            // pool as they were.
            if (character.Spend(Attribute.Forging) || character.Forging != 0 || character.Unspent != owed - 1)
            {
                Console.WriteLine("    a point was spent on a life skill");
                return false;
            }
            // Settling after a spend must not refill the spent point. The rule is that Spent plus
            // Unspent always equals the level's budget, not that Unspent equals it.
            character.SettleFor(30);
            if (character.Spent + character.Unspent != owed)
            {
                Console.WriteLine($"    the budget drifted to {character.Spent + character.Unspent}, not {owed}");
                return false;
            }

            // A point you have not earned buys nothing.
            PlayerAttributes poor = new PlayerAttributes();
            if (poor.Spend(Attribute.Health))
            {
                Console.WriteLine("    a point was spent from an empty pool");
                return false;
            }
            // Refund has to put every spent point back, which returns the split to zero spent and
            // the full budget unspent.
            character.Refund();
            return character.Spent == 0 && character.Unspent == owed;
        });

        failures += Check("attribute points move max health, and the old curve is preserved", () =>
        {
            CombatConfig cfg = CombatTuning.Current;

            Player player = new Player();
            // The player is set to level 50 first so that the attribute budget below matches the
            // level this player holds.
            player.RestoreVitals(50, 0, 1f, 1f);
            float baseHealth = player.MaxHealth;
            int owed = PlayerAttributes.TotalPointsBy(50);

            // The grants on the way up must add to the budget the level
            // already owes, at every level - one source of truth.
            int granted = 0;
            for (int l = 2; l <= 50; l++)
            {
                granted += PlayerAttributes.PointsForReaching(l);
            }
            if (owed != granted)
            {
                Console.WriteLine($"    the career budget says {owed} but the grants add to {granted}");
                return false;
            }

            // And they are the family the old curve describes: a point per
            // level, more on a fifth, and more again on a tenth.
            foreach ((int level, int grant) in new (int Level, int Grant)[]
            {
                (2, cfg.AttributePointsPerLevel),
                (4, cfg.AttributePointsPerLevel),
                (5, cfg.AttributePointsOnFifth),
                (WallRise, cfg.AttributePointsOnFifth),
                (10, cfg.AttributePointsByTenth[0]),
                (20, cfg.AttributePointsByTenth[1]),
                (50, cfg.AttributePointsByTenth[4]),
            })
            {
                int got = PlayerAttributes.PointsForReaching(level);
                if (got != grant)
                {
                    Console.WriteLine($"    reaching level {level} paid {got}, not {grant}");
                    return false;
                }
            }
            // The curve has to pay nothing at level 1, both as a single grant and as a running
            // total.
            if (PlayerAttributes.PointsForReaching(1) != 0 || PlayerAttributes.TotalPointsBy(1) != 0)
            {
                Console.WriteLine("    level 1 paid out points nobody earned");
                return false;
            }

            // Past the level cap, each level pays the flat rate.
            int cap = WorldRings.MaxLevel;
            foreach (int l in new[] { cap + 5, cap + 10, cap + 50 })
            {
                int got = PlayerAttributes.PointsForReaching(l);
                if (got != cfg.AttributePointsPerLevel)
                {
                    Console.WriteLine($"    level {l} is past the cap of {cap} but still paid {got}, " +
                        $"not the flat {cfg.AttributePointsPerLevel}");
                    return false;
                }
            }
            // The flat rate past the cap still has to be above zero, so ten levels beyond it must
            // raise the career total.
            if (PlayerAttributes.TotalPointsBy(cap + 10) <= PlayerAttributes.TotalPointsBy(cap))
            {
                Console.WriteLine("    levelling past the cap earned nothing at all");
                return false;
            }

            // Spend half the career budget on Health: the total grows by
            // exactly what the points are worth.
            for (int i = 0; i < owed / 2; i++)
            {
                player.Attributes.Spend(Attribute.Health);
            }
            float grown = player.MaxHealth;
            // The expected value is built from the stat the spends produced, so the check holds
            // even if some spends were refused. For example, 20 points at HealthPerPoint 5 must
            // add exactly 100.
            float expected = baseHealth + player.Attributes.Health * cfg.HealthPerPoint;
            if (MathF.Abs(grown - expected) > 0.01f)
            {
                Console.WriteLine($"    {player.Attributes.Health} points of Health gave {grown - baseHealth:F1}, " +
                    $"not {player.Attributes.Health * cfg.HealthPerPoint:F1}");
                return false;
            }
            // A zero HealthPerPoint would pass the equality above, so this separately requires
            // that Health actually rose.
            if (grown <= baseHealth)
            {
                Console.WriteLine("    spending points on Health did not raise it");
                return false;
            }

            // The same ten Damage points on weapons of different speed: a
            // slow weapon winds up into a bigger uncharged hit, so if the
            // bonus sat on top of base damage the stat would be worth more
            // on the slow one.
            ItemDefinition fast = Weapon("fast", 10f);
            // The two weapons differ only in attack speed, so any difference in the per-second
            // value comes from how the bonus scales with swing time.
            fast.SetStat(StatKind.AttackSpeed, 2.5f);
            ItemDefinition slow = Weapon("slow", 10f);
            slow.SetStat(StatKind.AttackSpeed, 0.4f);

            Player strong = new Player();
            // A level-20 character is used so the pool holds at least ten points to spend on
            // Damage.
            strong.RestoreVitals(20, 0, 1f, 1f);
            for (int i = 0; i < 10; i++)
            {
                strong.Attributes.Spend(Attribute.Damage);
            }

            // Dividing the per-hit bonus by the swing time gives its worth per second. For the
            // value to be equal, the slow weapon's per-hit bonus has to grow in proportion to its
            // longer swing.
            float onFast = strong.AttributeDamagePerHit(fast) / SwingDuration(fast);
            float onSlow = strong.AttributeDamagePerHit(slow) / SwingDuration(slow);
            if (MathF.Abs(onFast - onSlow) > 0.05f)
            {
                Console.WriteLine($"    ten points of Damage is worth {onFast:F2} a second on a fast " +
                    $"weapon and {onSlow:F2} on a slow one - it should be the same");
                return false;
            }
            // Equal is not enough: ten points must be worth ten times DamageDpsPerPoint per
            // second, which anchors the value to the tuning.
            return MathF.Abs(onFast - 10f * cfg.DamageDpsPerPoint) < 0.05f;
        });

        failures += Check("a save round-trips gear, bag, vitals and position through disk", () =>
        {
            // A fresh folder named with a Guid keeps repeated or concurrent runs from reading each
            // other's files. The finally block deletes it recursively whether the check passes,
            // fails or throws.
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                ItemDefinition sword = Weapon("save-sword", 25f);
                ItemDefinition spare = Weapon("save-spare", 12f);
                ItemDefinition helm = Armour("save-helm", EquipSlot.Head);

                // The helm goes straight into its slot, both weapons enter the bag, and bar cell 3
                // holds the spare. That puts one item in each kind of home the save has to keep.
                Player player = new Player();
                player.Equipment.Equip(helm);
                player.Inventory.TryAdd(spare);
                player.Inventory.TryAdd(sword);
                // Selecting the sword's hotbar slot takes it into the hand.
                player.Hotbar.Store(0, sword);
                player.UseHotbarSlot(0);
                player.Hotbar.Store(2, spare);
                player.Position = new Vector3(123.5f, 88.0f, -42.25f);
                player.Facing = 1.25f;
                player.RestoreVitals(7, 310, 55f, 40f);

                // The capture's other arguments are also compared after the load: yaw 0.8, UI
                // scale 1.6, seed 424242 and one dropped item.
                SaveData saved = SaveSystem.Capture(player, 0.8f, -0.2f, 424242, 1.6f, "Test Save",
                    new[] { (Weapon("save-drop", 5f), new Vector3(10, 50, 20)) });

                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);
                SaveData? loaded = SaveSystem.Read(path);
                if (loaded is null)
                {
                    return false;
                }

                // The load is applied over the player the title screen leaves behind rather than a
                // blank one, so every field has to be overwritten and not just filled in.
                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(loaded, restored);

                // Inventory.Count has to be 0 here even though the spare is still held through bar
                // cell 3.
                return restored.Equipment.MainHand?.Id == "save-sword"
                    && restored.Equipment.Get(EquipSlot.Head)?.Id == "save-helm"
                    && restored.Inventory.Count == 0
                    && restored.Hotbar[2]?.Id == "save-spare"
                    && restored.Level == 7
                    && restored.Experience == 310
                    && Near(restored.Health, 55f)
                    && Near(restored.Stamina, 40f)
                    && Near(restored.Position.X, 123.5f)
                    && Near(restored.Position.Z, -42.25f)
                    && Near(restored.Facing, 1.25f)
                    && Near(loaded.Camera.Yaw, 0.8f)
                    && Near(loaded.UiScale, 1.6f)
                    && loaded.Seed == 424242
                    && loaded.Drops.Count == 1
                    && loaded.Drops[0].Item.Id == "save-drop";
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("hotbar slots restore as references to the restored gear, not copies", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                ItemDefinition sword = Weapon("hotbar-sword", 25f);
                ItemDefinition spare = Weapon("hotbar-spare", 12f);

                Player player = new Player();
                player.Inventory.TryAdd(sword);
                player.Inventory.TryAdd(spare);
                player.Hotbar.Store(0, sword);
                player.Hotbar.Store(2, spare);
                player.UseHotbarSlot(0);   // pulls the sword out of the bag into the hand

                // An empty drop list is passed because this check is only about bar and gear
                // references.
                SaveData saved = SaveSystem.Capture(player, 0f, 0f, 1, 1f, "T", Array.Empty<(ItemDefinition, Vector3)>());
                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);
                SaveData? loaded = SaveSystem.Read(path);

                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(loaded!, restored);

                // Slot 1 holds what is in the hand; slot 3 is its own place in
                // the reserve; slot 2 stayed empty.
                return ReferenceEquals(restored.Hotbar[0], restored.Equipment.MainHand)
                    && ReferenceEquals(restored.Hotbar[2], restored.Inventory.At(Inventory.ReserveIndex(2)))
                    && restored.Hotbar[1] is null;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("a forged weapon's custom shape survives the save round trip", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                ForgeDesign design = new ForgeDesign(ForgeWeaponKind.Sword);
                int column = design.Width / 2;
                // The column is the middle of the grid, and a steel blade runs from rows 4 to 6
                // with an iron cell on the front layer at row 6. That gives the shape a layer and
                // a material other than the defaults to lose.
                design.TryPlace(column, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
                design.TryPlace(column, 5, ForgeLayer.Middle, ForgeMaterial.Steel);
                design.TryPlace(column, 6, ForgeLayer.Middle, ForgeMaterial.Steel);
                design.TryPlace(column, 6, ForgeLayer.Front, ForgeMaterial.Iron);

                ItemDefinition forged = design.ToItemDefinition();
                // The Id is set after ToItemDefinition so the restored weapon can be recognised by
                // it.
                forged.Id = "save-forged";

                // The player knows every gear tier before the forged weapon
                // goes into the hand.
                Player player = new Player();
                // Every gear tier is learned before the weapon is equipped, so the equip cannot be
                // refused for lack of knowledge.
                foreach ((GearUse use, int tier) in GearTier.All())
                {
                    player.Learn(GearTier.LearnId(use, tier));
                }
                player.Equipment.Equip(forged);
                SaveData saved = SaveSystem.Capture(player, 0f, 0f, 1, 1f, "T", Array.Empty<(ItemDefinition, Vector3)>());

                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);

                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(SaveSystem.Read(path)!, restored);

                ForgeBlueprint? shape = restored.Equipment.MainHand?.Forge;
                return shape is not null
                    && shape.Cells.Count == forged.Forge!.Cells.Count
                    && shape.Cells.Any(c => c.Layer == ForgeLayer.Front && c.Material == ForgeMaterial.Iron);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("the save list orders newest first and new slots never collide", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                SaveData older = SaveSystem.Capture(new Player(), 0f, 0f, 1, 1f, "Older", Array.Empty<(ItemDefinition, Vector3)>());
                // SavedAt is set by hand so the order is decided by these fixed times and not by
                // how fast the two writes happen.
                older.SavedAt = new DateTime(2026, 1, 1);
                SaveData newer = SaveSystem.Capture(new Player(), 0f, 0f, 2, 1f, "Newer", Array.Empty<(ItemDefinition, Vector3)>());
                newer.SavedAt = new DateTime(2026, 6, 1);

                (string first, string firstStem) = SaveSystem.NewSlot(directory);
                string firstPath = first;
                SaveSystem.Write(older, firstPath);
                (string second, string secondStem) = SaveSystem.NewSlot(directory);
                string secondPath = second;
                SaveSystem.Write(newer, secondPath);

                var all = SaveSystem.ListAll(directory);
                return firstPath != secondPath
                    && firstStem != secondStem
                    && all.Count == 2
                    && all[0].Item2.Name == "Newer"
                    && all[1].Item2.Name == "Older";
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("restored vitals clamp against what the restored gear allows", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // A save's stored vitals have to be clamped against the
                // loaded player.
                Player player = new Player();
                // Level 1 keeps the restored maxima low, so the forced values of 1000 below are
                // far above anything the gear allows.
                player.RestoreVitals(1, 0, 40f, 20f);
                SaveData saved = SaveSystem.Capture(player, 0f, 0f, 1, 1f, "T", Array.Empty<(ItemDefinition, Vector3)>());
                // The stored vitals are edited after the capture, standing in for a file whose
                // numbers exceed what the player can hold.
                saved.Player.Health = 1000f;
                saved.Player.Stamina = 1000f;
                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);

                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(SaveSystem.Read(path)!, restored);
                // Only the upper bound is checked. A restore may clamp to the maximum or lower,
                // but never above it.
                return restored.Health <= restored.MaxHealth && restored.Stamina <= restored.MaxStamina;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("loading a save keeps the weapon in the first hotbar slot, over the sword the title screen already put there", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // The title screen hands the new character a sword already in
                // cell 1. The load has to replace the character's *bar*, not
                // just its hand: filling the cells still empty would leave the
                // starter sword at number 1 beside the saved one.
                ItemDefinition savedSword = Weapon("saved-first-slot", 40f);
                ItemDefinition savedSpare = Weapon("saved-third-slot", 12f);
                ItemDefinition savedHelm = Armour("saved-in-the-bag", EquipSlot.Head);

                // The sword goes from the bag to the hand through cell 1, the spare sits in cell
                // 3, and the helm stays in the bag with no cell at all.
                Player played = new Player();
                // Wield it from the bar, which takes it out of the bag.
                played.Inventory.TryAdd(savedSword);
                played.Hotbar.Store(0, savedSword);
                played.UseHotbarSlot(0);
                // The third cell, and something the bar does not hold at all.
                played.Inventory.TryAdd(savedSpare);
                played.Hotbar.Store(2, savedSpare);
                played.Inventory.TryAdd(savedHelm);

                // This guards the setup: if using cell 1 did not keep the sword there, the rest of
                // the check would test nothing.
                if (played.Hotbar[0]?.Id != "saved-first-slot")
                {
                    return false;
                }

                SaveData saved = SaveSystem.Capture(played, 0f, 0f, 1, 1f, "T", Array.Empty<(ItemDefinition, Vector3)>());
                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);

                // The new-game path the title screen takes: the character this
                // save replaces already owns a sword and has one in the bar.
                Player? title = AfterTheTitleScreen();
                if (title is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                // The starter sword's reference is kept from before the restore so HomesOf can
                // show afterwards that it is gone from every place on the player.
                ItemDefinition titleSword = title.Hotbar[0]!;

                SaveSystem.Restore(SaveSystem.Read(path)!, title);

                // Three different outcomes, and only the last one is right:
                //
                //   - cell 1 still holding the title screen's sword means the
                //     restore skipped the first slot because it was occupied;
                //   - both swords on the player means the title screen's sword
                //     was kept somewhere the player never chose;
                //   - the saved sword in no place at all means keeping the cell
                //     cost the player their weapon.
                if (title.Hotbar[0]?.Id != "saved-first-slot")
                {
                    Console.WriteLine("    after loading over the title screen's world, bar cell 1 holds " +
                        (title.Hotbar[0]?.Id ?? "nothing") + " and the saved weapon is in no place at all");
                    return false;
                }
                if (!ReferenceEquals(title.Equipment.MainHand, title.Hotbar[0]))
                {
                    Console.WriteLine("    the hand and bar cell 1 came back holding different things");
                    return false;
                }
                if (title.HomesOf(titleSword).Count != 0)
                {
                    Console.WriteLine("    the title screen's starter sword is still on the player after the load: " +
                        string.Join(", ", title.HomesOf(titleSword)));
                    return false;
                }
                // The bag must hold only the helm after the load, so Count is exactly 1, since the
                // sword went to the hand and the spare to its cell.
                if (title.Hotbar[2]?.Id != "saved-third-slot" || title.Hotbar[1] is not null
                    || title.Inventory.Count != 1
                    || !title.Inventory.Items.Any(i => i.Id == "saved-in-the-bag"))
                {
                    Console.WriteLine("    the rest of the bar and the bag did not come back as they were saved");
                    return false;
                }

                // Money is the one thing that crosses the bar. A stack of coin
                // in a hotbar cell has to come back as Player.Coins, on top of
                // what the player already has.
                SaveData rich = SaveSystem.Read(path)!;
                ItemDefinition stash = Coins.Mint();
                stash.Count = 500;
                // Cell index 1 was empty in the save, so the coin cannot displace anything, and
                // any change to the purse comes from the stack alone.
                rich.HotbarItems[1] = stash;

                Player? pockets = AfterTheTitleScreen();
                if (pockets is null)
                {
                    return false;
                }
                SaveSystem.Restore(rich, pockets);
                // The stack adds to the saved purse instead of replacing it. A save holding 30
                // coin must load with 530.
                if (pockets.Coins != rich.Player.Coins + 500)
                {
                    Console.WriteLine($"    a save with 500 coin in a bar cell loaded a purse of {pockets.Coins}, " +
                        $"not {rich.Player.Coins + 500}");
                    return false;
                }
                return true;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("a thousand things left on the ground all come back, and what that costs is on the record", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // A forged shape carries its cells with it, so it costs more to
                // save than a stock item. A thousand of them is far more than any
                // real character leaves behind.
                ForgeDesign design = new ForgeDesign(ForgeWeaponKind.Sword);
                for (int row = 3; row < 9; row++)
                {
                    design.TryPlace(design.Width / 2, row, ForgeLayer.Middle, ForgeMaterial.Steel);
                }
                ItemDefinition forged = design.ToItemDefinition();
                forged.Id = "litter-sword";

                List<(ItemDefinition, Vector3)> litter = new List<(ItemDefinition, Vector3)>();
                // The same forged definition is reused a thousand times, each drop at x = i and z
                // = -i, so the last one sits at x = 999.
                for (int i = 0; i < 1000; i++)
                {
                    litter.Add((forged, new Vector3(i, 64, -i)));
                }

                SaveData saved = SaveSystem.Capture(new Player(), 0f, 0f, 1, 1f, "T", litter);
                string path = Path.Combine(directory, "save_1.json");

                var clock = System.Diagnostics.Stopwatch.StartNew();
                SaveSystem.Write(saved, path);
                clock.Stop();
                long bytes = new FileInfo(path).Length;
                // Size and write time are only reported and never compared with a limit. Only the
                // count and position below can fail the check.
                Console.WriteLine($"    {litter.Count} forged things on the ground cost {bytes / 1024}KB of save file " +
                    $"and {clock.ElapsedMilliseconds}ms to write");

                SaveData? loaded = SaveSystem.Read(path);
                if (loaded is null || loaded.Drops.Count != litter.Count)
                {
                    Console.WriteLine($"    {loaded?.Drops.Count ?? 0} of the {litter.Count} things on the ground came " +
                        "back out of the file");
                    return false;
                }
                // And they are the same things that were left - the last one
                // is where it was left.
                if (Math.Abs(loaded.Drops[999].X - 999f) > 0.01f)
                {
                    Console.WriteLine($"    the last thing on the ground came back at x={loaded.Drops[999].X}, " +
                        $"not the {999} it was left at");
                    return false;
                }
                return true;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("a bag the player laid out with gaps comes back laid out the same way", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // The helmet is moved far from where it was added, leaving a
                // gap at the front of the bag.
                ItemDefinition helm = Armour("bag-far-corner", EquipSlot.Head);
                ItemDefinition sword = Weapon("bag-near-square", 9f);
                Player played = new Player();
                played.Inventory.TryAdd(helm);
                played.Inventory.TryAdd(sword);
                // The helm is added first to square 0 and moved to 19. The sword was added second,
                // so it stays in square 1, and square 0 becomes the gap.
                if (!played.Inventory.Reorder(0, 19))
                {
                    Console.WriteLine("    could not lay the bag out");
                    return false;
                }

                SaveData saved = SaveSystem.Capture(played, 0f, 0f, 1, 1f, "T", Array.Empty<(ItemDefinition, Vector3)>());
                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);

                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(SaveSystem.Read(path)!, restored);

                const int FarCorner = 19;
                if (restored.Inventory.At(FarCorner)?.Id != "bag-far-corner")
                {
                    Console.WriteLine($"    the helmet the player put in square {FarCorner} came back in square " +
                        $"{restored.Inventory.IndexOf(restored.Inventory.Items.First(i => i.Id == "bag-far-corner"))}, " +
                        $"and square {FarCorner} holds {restored.Inventory.At(FarCorner)?.Name ?? "nothing"}");
                    return false;
                }
                if (restored.Inventory.At(1)?.Id != "bag-near-square")
                {
                    Console.WriteLine($"    the sword left in square 1 came back in " +
                        $"square {restored.Inventory.IndexOf(restored.Inventory.Items.First(i => i.Id == "bag-near-square"))}");
                    return false;
                }
                // And the gap itself stayed a gap: the player left square 0 empty.
                ItemDefinition? gap = restored.Inventory.At(0);
                if (gap is not null)
                {
                    Console.WriteLine($"    the empty square the player left at the front was filled with {gap.Name}");
                    return false;
                }
                return true;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("a save carrying more in the bag than the bag will hold puts what will not fit somewhere", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // A full bag with a purse on the side. The purse will not fit in
                // the bag, so the load has to put it *somewhere* - and coin
                // belongs in the player's purse.
                Player played = new Player();
                // Twenty-four weapons are taken as a full bag, and the count check below expects
                // all 24 back.
                for (int i = 0; i < 24; i++)
                {
                    played.Inventory.TryAdd(Weapon($"packed-{i}", 1f));
                }
                SaveData saved = SaveSystem.Capture(played, 0f, 0f, 1, 1f, "T", Array.Empty<(ItemDefinition, Vector3)>());
                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);

                SaveData file = SaveSystem.Read(path)!;

                // Now put the purse in by hand, and drop the slot list so the
                // load has to place everything itself.
                ItemDefinition purse = Coins.Mint();
                purse.Count = 500;
                file.Inventory.Add(purse);
                // With the slot list cleared, the restore has no saved layout and must place every
                // bag item itself, including the coin that does not fit.
                file.InventorySlots.Clear();

                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(file, restored);

                if (restored.Coins != file.Player.Coins + 500)
                {
                    Console.WriteLine($"    a save with 500 coin the bag could not take loaded a purse of {restored.Coins}, " +
                        $"not {file.Player.Coins + 500}");
                    return false;
                }
                // And the fix is in *where* the overflow goes, not in whether it
                // goes: the weapons in the bag all come back.
                if (restored.Inventory.Count != 24)
                {
                    Console.WriteLine($"    {restored.Inventory.Count} of the {24} things in the " +
                        "bag came back, so the overflow cost the player something else as well");
                    return false;
                }
                return true;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        failures += Check("a spear left standing in the ground is still there after a save, a quit and a load", () =>
        {
            string directory = Path.Combine(Path.GetTempPath(), "belnozo_selftest_saves_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // Throw it, let it stick, then do the whole journey a player
                // takes: read the spear out of the save, rebuild it, and pull
                // it out the way a player does - with E, standing by it.
                VoxelWorld world = new VoxelWorld(null, 4242);
                // The item database lives in its own Guid-named temporary path, apart from the
                // save folder.
                ItemDatabase items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_spearsave_" + Guid.NewGuid()), true);
                EntityManager manager = new EntityManager(world, items, 7);
                Player player = new Player { Position = new Vector3(0f, 120f, 0f) };
                // A spear in the hand is a real weapon, so the throw is allowed to
                // take it out of the hand.
                ItemDefinition spear = ItemDefinition.NewWeapon(Archetype.Spear);
                spear.Id = "saved-spear";
                // The spear is placed in the first reserve square and equipped from there, so it
                // has a home on the player before it is thrown.
                player.Inventory.Place(Inventory.ReserveIndex(0), spear);
                player.EquipFromInventory(spear);

                if (!manager.ThrowSpear(player, player.Position, Vector3.UnitX))
                {
                    return false;
                }
                // Nine seconds of sixty steps is a generous wait - if the throw
                // never lands the check fails below rather than hanging the rig.
                for (int i = 0; i < 540; i++)
                {
                    manager.Update(1f / 60f, player);
                }
                if (!manager.Spears[0].Stuck)
                {
                    return false;
                }

                Vector3 where = manager.Spears[0].Position;
                SaveData saved = SaveSystem.Capture(player, 0f, 0f, 1, 1f, "T",
                    Array.Empty<(ItemDefinition, Vector3)>(), manager.Spears);
                string path = Path.Combine(directory, "save_1.json");
                SaveSystem.Write(saved, path);

                SaveData? loaded = SaveSystem.Read(path);
                if (loaded is null)
                {
                    return false;
                }
                // A save that never carried the thrown weapons would put you
                // back with nothing in the ground.
                if (loaded.Spears.Count != 1)
                {
                    Console.WriteLine($"    the save file carries {loaded.Spears.Count} spears, not the 1 standing in the world");
                    return false;
                }

                // A new manager over the same world holds no spears, so the only spear it can hold
                // comes from the save.
                EntityManager restoredWorld = new EntityManager(world, items, 7);
                Player? restored = AfterTheTitleScreen();
                if (restored is null)
                {
                    Console.WriteLine("    could not stage the player the title screen leaves behind");
                    return false;
                }
                SaveSystem.Restore(loaded, restored);

                // The save stores position and direction as separate floats, and they are rebuilt
                // into vectors here.
                foreach (SavedSpear entry in loaded.Spears)
                {
                    restoredWorld.RestoreSpear(entry.Item,
                        new Vector3(entry.X, entry.Y, entry.Z),
                        new Vector3(entry.DirX, entry.DirY, entry.DirZ));
                }

                // The same test the game uses to tell E whose prompt it is: reach
                // out at the point the spear came to rest and see if it is there.
                ThrownSpear? found = restoredWorld.SpearInReach(where + new Vector3(1f, 0f, 0f));
                if (found is null)
                {
                    Console.WriteLine("    the spear is not standing where it was left, so E finds nothing");
                    return false;
                }

                restoredWorld.RetrieveSpear(restored, found);
                if (restored.Equipment.MainHand?.Id != "saved-spear")
                {
                    Console.WriteLine("    pulling the spear out left the hand holding " +
                        (restored.Equipment.MainHand?.Name ?? "nothing") +
                        ", and the spear in " + string.Join(", ", restored.HomesOf(found.Item)));
                    return false;
                }
                // A spear pulled out of the ground is the player's spear, so it
                // belongs in the bar - a weapon with no cell to live in is lost
                // the next time the selection moves.
                if (restored.Hotbar.IndexOf(restored.Equipment.MainHand!) < 0)
                {
                    Console.WriteLine("    the spear came back into the hand with no bar cell to live in, " +
                        "so the next thing selected would leave it nowhere");
                    return false;
                }
                // Picking the spear up must remove it from the world, or the same spear would
                // exist both in the hand and in the ground.
                if (restoredWorld.Spears.Count != 0)
                {
                    Console.WriteLine($"    {restoredWorld.Spears.Count} spear(s) are still standing in the world " +
                        "after the one that was there was picked up");
                    return false;
                }
                return true;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        });

        Console.WriteLine(failures == 0 ? "All save/load checks passed." : $"{failures} save/load check(s) FAILED.");
        // The caller receives the number of failed checks, so 0 means every save/load check
        // passed.
        return failures;
    }
}
