/*
 * Self-checks for mob designs, the creatures built from them and merchant stock, each returning
 * true on a pass and printing a line explaining any failure. The design checks load the mob
 * library and turn blueprints into MobKind values through MobKind.FromBlueprint. Those values are
 * then checked for species, aggression, the disarming of peaceful NPCs, fixed person sizes and
 * ranged styles. The merchant checks drive MerchantCounters and TradeScreen.Buy over an item
 * library, covering settled and rotating stock, per-shelf counts and sold-out refusal. Tests that
 * write to disk use a fresh folder under the temp path and delete it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Loads the mob library from Paths.Mobs, counts the Arm parts of every design, and treats each
    /// part returned by MobParts.ArmsCutDownTheirLength(parts, 1) as a failure. Designs without
    /// arms are skipped and do not count toward bearingDesigns.
    /// </summary>
    internal static bool ArmsKeepTheirLength()
        {
            var db = new MobDatabase(Paths.Mobs);

            db.Load();

            // Running total of arm parts across the whole library, used as the floor for a
            // meaningful scan.
            int arms = 0;
            // Number of designs holding at least one arm, reported only in the passing summary.
            int bearingDesigns = 0;
            // One label per offending arm, gathered so that all of them are printed together
            // rather than stopping at the first.
            var strayed = new System.Collections.Generic.List<string>();

            foreach (var blueprint in db.All)
            {
                var parts = MobParts.Split(blueprint);
                int count = parts.Count(p => p.Kind == MobPartKind.Arm);

                if (count == 0) continue;

                arms += count;
                bearingDesigns++;

                // Each part yielded here is one arm that failed the length check; the label gives
                // the design id and the pivot position and slice so the joint can be found.
                foreach (var part in MobParts.ArmsCutDownTheirLength(parts, 1))
                {
                    strayed.Add($"{blueprint.Id} (the arm hinged at {part.PivotX},{part.PivotY} on slice {part.PivotS})");
                }
            }

            // The floor is checked before the stray list, so a library of 9 arms fails even if
            // every arm is whole.
            if (arms < 10)
            {
                Console.WriteLine($"    only {arms} arm limb(s) in the library, too few for the scan to mean anything");

                return false;
            }

            if (strayed.Count > 0)
            {
                Console.WriteLine("    cut down their length - mark each joint just inside its arm: " + string.Join("; ", strayed));

                return false;
            }

            Console.WriteLine($"    {arms} arms across {bearingDesigns} designs, every one whole");

            return true;
        }

    internal static bool WildBruteWearsItsEditedDesign()
        {
            // Loading the library plants the starter designs in it, so an empty directory gives the test a
            // library of its own to edit.

            string path = Path.Combine(Path.GetTempPath(), "belnozo-wild-" + Guid.NewGuid().ToString("N"));

            // The blueprint is edited and saved, fetched again and built into a creature. The
            // creature must keep its species, point back to the design and carry the edited reach.
            // It passes only if it is not an NPC and hits for more than zero.
            try
            {
                var db = new MobDatabase(path);

                db.Load();

                var brute = db.ForSpecies(MobSpecies.Brute);

                if (brute == null)
                {
                    Console.WriteLine("    the brute has no design to spawn from");

                    return false;
                }

                // The same 4.5 is compared below with a 0.001 tolerance, so the saved value must
                // survive the save, reload and conversion within float rounding.
                brute.AttackRangeMetres = 4.5f;
                db.Save(brute);

                // Fetched afresh, so this comes back with whatever was last saved.
                var fresh = db.ForSpecies(MobSpecies.Brute);
                // The species is passed explicitly as well as the blueprint, and the check that
                // follows confirms the result still reports that species.
                var wild = MobKind.FromBlueprint(fresh, MobSpecies.Brute);

                if (wild.Species != MobSpecies.Brute)
                {
                    Console.WriteLine("    the wild brute stopped being a brute");

                    return false;
                }

                // Only the link back to the design can prove the creature was drawn from it.
                if (wild.DesignId != fresh.Id)
                {
                    Console.WriteLine("    the wild brute does not carry its design, so it cannot be drawn from it");

                    return false;
                }

                // Compared with a tolerance rather than equality because the value passes through
                // a save and a fresh load before conversion.
                if (MathF.Abs(wild.AttackRangeMetres - 4.5f) > 0.001f)
                {
                    Console.WriteLine($"    the edit did not reach the creature: reach is {wild.AttackRangeMetres}");

                    return false;
                }

                return !wild.IsNpc && wild.BaseDamage > 0f;
            }
            finally
            {
                // A failed delete is swallowed, because an exception thrown from finally would
                // replace the test's return value.
                try { Directory.Delete(path, true); } catch { }
            }
        }

    /// <summary>
    /// Aggression is a separate switch from being armed: a non-aggressive design keeps its damage
    /// and aggro range, while an aggressive one stays aggressive. The four built-in kinds must all
    /// hunt, and an NPC blueprint comes out non-aggressive even when it asks to be aggressive.
    /// </summary>
    internal static bool PeacefulDesignsStayArmed()
        {
            string runs = Path.Combine(Path.GetTempPath(), "belnozo-peace-" + Guid.NewGuid().ToString("N"));

            try
            {
                var grazer = MobKind.FromBlueprint(new MobBlueprint { Id = "grazer", Name = "Grazer", Aggressive = false, DamagePoints = 9f, AggroRangeMetres = 20f });

                if (grazer.Aggressive)
                {
                    Console.WriteLine("    a peaceful design came out aggressive");

                    return false;
                }

                // The grazer was given 9 damage and 20 metres of aggro range; either dropping to
                // zero or below fails the test.
                if (grazer.BaseDamage <= 0f || grazer.AggroRangeMetres <= 0f)
                {
                    Console.WriteLine("    peace disarmed the creature instead of calming it");

                    return false;
                }

                var stalker = MobKind.FromBlueprint(new MobBlueprint { Id = "stalker", Name = "Stalker", Aggressive = true, AggroRangeMetres = 20f });

                if (!stalker.Aggressive)
                {
                    Console.WriteLine("    an aggressive design came out peaceful");

                    return false;
                }

                foreach (var species in new[] { MobKind.Slime, MobKind.Wolf, MobKind.Skeleton, MobKind.Brute })
                {
                    if (!species.Aggressive)
                    {
                        Console.WriteLine($"    the {species.Name} stopped hunting");

                        return false;
                    }
                }

                // IsNpc overrides the Aggressive flag here, so the test passes only when this
                // creature comes out calm.
                var friend = MobKind.FromBlueprint(new MobBlueprint { Id = "friend", Name = "Friend", IsNpc = true, Aggressive = true });

                return !friend.Aggressive;
            }
            finally
            {
                try { Directory.Delete(runs, true); } catch { }
            }
        }

    /// <summary>
    /// Between NPC blueprints, only Hostile decides whether the damage, aggro range and aggression
    /// from the blueprint survive. Every NPC is forced to a person's 1.8 by 0.6 metres, while a
    /// non-NPC keeps the height and damage its blueprint gives.
    /// </summary>
    internal static bool VillagersDisarmedEnemiesNot()
        {
            // A friendly NPC that asks for 30 damage, 25 metres of aggro range, aggression and a
            // height of 9 metres; all of these must be overridden.
            var villager = MobKind.FromBlueprint(new MobBlueprint { Id = "friend", Name = "Friend", IsNpc = true, Hostile = false, Aggressive = true, DamagePoints = 30f, AggroRangeMetres = 25f, HeightMetres = 9f });

            if (villager.BaseDamage != 0f || villager.AggroRangeMetres != 0f || villager.Aggressive)
            {
                Console.WriteLine("    a peaceful person came out armed");

                return false;
            }

            // The same shape as the villager but with Hostile set, so any difference in the result
            // comes from that flag alone.
            var foe = MobKind.FromBlueprint(new MobBlueprint { Id = "bandit", Name = "Bandit", IsNpc = true, Hostile = true, Aggressive = true, DamagePoints = 12f, AggroRangeMetres = 22f, HeightMetres = 9f });

            if (foe.BaseDamage != 12f)
            {
                Console.WriteLine($"    the enemy hits for {foe.BaseDamage}, not 12");

                return false;
            }

            if (foe.AggroRangeMetres != 22f || !foe.Aggressive || !foe.Hostile)
            {
                Console.WriteLine("    the enemy was disarmed like a villager");

                return false;
            }

            // The height remains a person's whatever the blueprint asks, and so does the width.
            if (villager.HeightMetres != 1.8f || foe.HeightMetres != 1.8f || villager.WidthMetres != 0.6f || foe.WidthMetres != 0.6f)
            {
                Console.WriteLine($"    a person stood {foe.HeightMetres}m x {foe.WidthMetres}m");

                return false;
            }

            // And it does not reach a creature, whose size the blueprint governs.
            var beast = MobKind.FromBlueprint(new MobBlueprint { Id = "ogre", Name = "Ogre", IsNpc = false, DamagePoints = 40f, HeightMetres = 9f });

            // The ogre's 9 metres and 40 damage must arrive unchanged, showing the size override
            // is limited to NPCs.
            return beast.HeightMetres == 9f && beast.BaseDamage == 40f;
        }

    /// <summary>
    /// Each name in the table, including the upper-case "BOW", must map to its style, and the table
    /// shows the match ignores case. Every case must also copy the range and firing interval
    /// unchanged. Finally, a range given in metres must arrive in RangedRange converted by
    /// WorldScale.ToVoxels.
    /// </summary>
    internal static bool RangedWeaponsResolve()
        {
            // The weapon a blueprint names decides its ranged style, in any case; an empty or unknown name is none.
            foreach (var (name, expect) in new[] { ("bow", RangedStyle.Bow), ("BOW", RangedStyle.Bow), ("musket", RangedStyle.Musket), ("spear", RangedStyle.Spear), ("", RangedStyle.None), ("trebuchet", RangedStyle.None) })
            {
                // Rebuilt on every pass with the same range and interval, so only the weapon name
                // differs between cases.
                var archer = MobKind.FromBlueprint(new MobBlueprint { Id = "archer", Name = "Archer", IsNpc = true, Hostile = true, RangedWeapon = name, RangedRangeMetres = 24f, RangedInterval = 1.6f });

                if (archer.Ranged != expect)
                {
                    Console.WriteLine($"    '{name}' resolved to {archer.Ranged}, not {expect}");

                    return false;
                }

                if (archer.RangedRangeMetres != 24f || archer.RangedInterval != 1.6f)
                {
                    Console.WriteLine("    the shooting dials did not survive the blueprint");

                    return false;
                }
            }

            // Twenty metres of a blueprint lands as the voxels the world scale gives for twenty metres.
            return MathF.Abs(MobKind.FromBlueprint(new MobBlueprint { Id = "archer", Name = "Archer", IsNpc = true, Hostile = true, RangedWeapon = "bow", RangedRangeMetres = 20f }).RangedRange - WorldScale.ToVoxels(20f)) < 0.001f;
        }

    /// <summary>
    /// Builds an item library in a temp folder from the starter content plus 24 probe swords. A
    /// settled trader's six goods must stay fixed over time and repeated calls with no countdown. A
    /// rotating trader's goods must hold until its half-hour countdown runs out, then all change at
    /// once. Stock must also differ between merchants and repeat for the same merchant across fresh
    /// counter instances.
    /// </summary>
    internal static bool MerchantCountersSettleAndRotate()
        {
            string path = Path.Combine(Path.GetTempPath(), "belnozo-counter-" + Guid.NewGuid().ToString("N"));

            try
            {
                var db = new ItemDatabase(path, true);

                db.Load();
                db.EnsureStarterContent();

                // Enough probe weapons that a shop has more to choose from than it can shelve.
                for (int i = 0; i < 24; i++)
                {
                    var probe = ItemDefinition.NewWeapon(Archetype.Sword);

                    // Zero-padded ids from probe_00 to probe_23 keep each save a distinct item
                    // rather than an overwrite.
                    probe.Id = $"probe_{i:00}";
                    probe.Name = $"Probe {i:00}";
                    probe.Material = "Wood";

                    db.Save(probe);
                }

                if (db.All.Count < FlaxBlockSize)
                {
                    Console.WriteLine($"    only {db.All.Count} items to stock a shop from");

                    return false;
                }

                var counters = new MerchantCounters(db);
                // VillagerOf(TraderType(false), ...) builds the settled trader; passing true later
                // builds the rotating one.
                var merchant = VillagerOf(TraderType(false), "Steady");

                var first = counters.Goods(merchant).Select(i => i.Id).ToList();

                if (first.Count != 6)
                {
                    Console.WriteLine($"    stocked {first.Count} of 6");

                    return false;
                }

                // A settled merchant's goods do not move with time.
                counters.Tick(7200f);

                if (!counters.Goods(merchant).Select(i => i.Id).SequenceEqual(first))
                {
                    Console.WriteLine("    a settled merchant changed its goods on its own");

                    return false;
                }

                if (counters.RotatesIn(merchant) is not null)
                {
                    Console.WriteLine("    a settled merchant reported a countdown");

                    return false;
                }

                // And keeps them however often the game asks.
                for (int call = 0; call < 20; call++)
                {
                    if (counters.Goods(merchant).Count != 6)
                    {
                        Console.WriteLine("    the counter emptied");

                        return false;
                    }
                }

                var rotating = new MerchantCounters(db);
                var shifty = VillagerOf(TraderType(true), "Rotating");

                var before = rotating.Goods(shifty).Select(i => i.Id).ToList();

                // The pattern fails both when no countdown is reported (null) and when it is more
                // than 0.01 away from 1800.
                if (rotating.RotatesIn(shifty) is not float fresh || MathF.Abs(fresh - 1800f) > 0.01f)
                {
                    Console.WriteLine("    a fresh rotating counter did not report a full half hour");

                    return false;
                }

                // 1770 of the 1800 seconds pass, which leaves 30 seconds and must not yet change
                // the goods.
                rotating.Tick(1770f);

                if (!rotating.Goods(shifty).Select(i => i.Id).SequenceEqual(before))
                {
                    Console.WriteLine("    the goods turned over early");

                    return false;
                }

                // Accepts 29 to 31 around the expected 1800 − 1770 = 30.
                if (rotating.RotatesIn(shifty) is not float nearing || nearing > 31f || nearing < 29f)
                {
                    Console.WriteLine($"    the countdown read {rotating.RotatesIn(shifty)}, not about 30");

                    return false;
                }

                // Crossing the remaining half minute turns the whole counter over at once.
                rotating.Tick(31f);

                var after = rotating.Goods(shifty).Select(i => i.Id).ToList();

                if (after.Count != 6)
                {
                    Console.WriteLine($"    restocked {after.Count} of 6");

                    return false;
                }

                if (after.SequenceEqual(before))
                {
                    Console.WriteLine("    the rotation put out the identical goods");

                    return false;
                }

                // Thirty seconds remained and the tick was 31, so the turn overshoots by 1 second
                // and the new countdown must read 1800 − 1 = 1799. That shows the overshoot
                // carries into the next period rather than being dropped.
                if (rotating.RotatesIn(shifty) is not float turned || MathF.Abs(turned - 1799f) > 0.01f)
                {
                    Console.WriteLine("    the countdown did not reset after the turn");

                    return false;
                }

                // Two merchants never share a counter, and a fresh counter stocks a merchant the same way again.
                var other = new MerchantCounters(db);

                var ansel = VillagerOf(TraderType(false), "Ansel");
                var bryn = VillagerOf(TraderType(false), "Bryn");

                if (other.Goods(ansel).Select(i => i.Id).SequenceEqual(other.Goods(bryn).Select(i => i.Id)))
                {
                    Console.WriteLine("    two merchants shared one counter");

                    return false;
                }

                var fresh2 = new MerchantCounters(db);

                // A brand-new counter must give Ansel the same goods as the counter that already
                // served Bryn, so Ansel's stock does not depend on the history of the instance.
                return fresh2.Goods(ansel).Select(i => i.Id).SequenceEqual(other.Goods(ansel).Select(i => i.Id));
            }
            finally
            {
                try { Directory.Delete(path, true); } catch { }
            }
        }

    /// <summary>
    /// The furnishings trader must stock FlaxBlockSize shelves, each holding 1 to 3 items, with at
    /// least two different counts among them. The general store, stocked from the same database,
    /// must list goods and report no count for any shelf.
    /// </summary>
    internal static bool FurnishingsShelvesCountStock()
    {
        // ShelfDatabase returns the item library and the folder it lives in; the folder is removed
        // in finally.
        var (tankard, folder) = ShelfDatabase();

        try
        {
            var counters = new MerchantCounters(tankard);
            var furnisher = ShelfSeller(MerchantKind.Assets, true, "Wynn");
            var general = ShelfSeller(MerchantKind.Anything, true, "Hale");

            var stock = counters.Goods(furnisher);

            if (stock.Count != FlaxBlockSize)
            {
                Console.WriteLine($"    FLOOR: the furnishings counter stocked {stock.Count} of 12");

                return false;
            }

            // Left(merchant, index) gives the remaining count for each shelf, or null where
            // nothing is counted.
            var purses = Enumerable.Range(0, stock.Count).Select(i => counters.Left(furnisher, i)).ToList();

            // A null count also matches this pattern, so an uncounted shelf fails just like one
            // outside 1 to 3.
            if (purses.Any(d => d is not (>= 1 and <= 3)))
            {
                Console.WriteLine($"    the furnishings shelves read [{string.Join(", ", purses)}]");

                return false;
            }

            // Fewer than two distinct values means all shelves received the same count, which the
            // test rejects.
            if (purses.Distinct().Count() < 2)
            {
                Console.WriteLine($"    every one of twelve shelves holds {purses[0]}");

                return false;
            }

            // The general store, stocked from the same library, keeps no count at all.
            var unlimited = counters.Goods(general);

            if (unlimited.Count == 0 || Enumerable.Range(0, unlimited.Count).Any(i => counters.Left(general, i) is not null))
            {
                Console.WriteLine("    the general store, selling the same chairs, counts how many it has");

                return false;
            }

            Console.WriteLine($"    twelve shelves stocked [{string.Join(", ", purses)}]; the general store, selling the same chairs, keeps no count");

            return true;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    /// <summary>
    /// Empties the deepest furnishings shelf one purchase at a time, checking the copies handed
    /// over, the shelf's count and the coins charged. A further purchase must be refused as SoldOut
    /// with nothing charged. The next shelf must keep its count, the drawn trade screen must show
    /// SOLD OUT, and the uncounted general store must sell ten times running.
    /// </summary>
    internal static bool SoldOutShelfRefusesSale()
    {
        // Buying out one shelf leaves the one beside it untouched, and the screen tells a sold-out shelf apart.
        var (tankard, folder) = ShelfDatabase();

        try
        {
            var furnisher = ShelfSeller(MerchantKind.Assets, true, "Wynn");
            var renderer = new UiRenderer();
            var widgets = new Widgets(renderer);
            var screen = new TradeScreen(widgets, tankard);
            var counters = screen.Counters;

            var player = new Player();

            player.GiveCoins(100000);

            // The deepest shelf, bought out to the last chair.
            int shelf = Enumerable.Range(0, counters.Goods(furnisher).Count).OrderByDescending(i => counters.Left(furnisher, i) ?? 0).First();
            var chair = counters.Goods(furnisher)[shelf];
            // A null count becomes -1 so the depth floor below rejects it.
            int depth = counters.Left(furnisher, shelf) ?? -1;
            int price = TradeScreen.PriceOf(chair);
            int carried = player.Coins;

            int sold = 0;

            if (depth < 2)
            {
                Console.WriteLine($"    FLOOR: the deepest shelf holds {depth}, so buying it out proves no counting");
                return false;
            }

            // Keeps buying while Buy reports Bought; each item handed over must exist and must not
            // be the same object as the listed chair.
            while (TradeScreen.Buy(player, counters, furnisher, shelf, out var first, out _) == TradeScreen.Purchase.Bought)
            {
                if (first == null || ReferenceEquals(first, chair))
                {
                    Console.WriteLine("    a sale handed over the library's own chair rather than a copy");

                    return false;
                }

                // Stops at the eleventh sale so a shelf that never empties cannot loop forever;
                // that run then fails the count check below.
                if (++sold > 10)
                {
                    break;
                }
            }

            // For a shelf of 3, three sales must have happened and the count must now read 0.
            if (sold != depth || counters.Left(furnisher, shelf) != 0)
            {
                Console.WriteLine($"    a shelf of {depth} sold {sold} and reads {counters.Left(furnisher, shelf)} left");

                return false;
            }

            // For example, 3 chairs priced 50 each must take exactly 150 from the coins held
            // before buying.
            if (player.Coins != carried - depth * price)
            {
                Console.WriteLine($"    {depth} chairs at {price} cost {carried - player.Coins}");

                return false;
            }

            // And buying from the empty shelf is refused as sold out, charging nothing.
            int purse = player.Coins;
            // The item out parameter must stay null on a refusal, and the coin check below
            // confirms nothing was charged.
            var refused = TradeScreen.Buy(player, counters, furnisher, shelf, out var overcharged, out _);

            if (refused != TradeScreen.Purchase.SoldOut || overcharged != null || player.Coins != purse)
            {
                Console.WriteLine($"    buying from the empty shelf came out {refused}, handed over {(overcharged == null ? "nothing" : "a chair")} and cost {purse - player.Coins}");

                return false;
            }

            // Wraps to shelf 0 when the deepest shelf is the last one.
            int neighbour = (shelf + 1) % counters.Goods(furnisher).Count;

            // The neighbour must still hold 1 to 3, showing a purchase drew only on its own shelf.
            if (counters.Left(furnisher, neighbour) is not (>= 1 and <= 3))
            {
                Console.WriteLine($"    buying out one shelf left the next at {counters.Left(furnisher, neighbour)}");

                return false;
            }

            // And put on screen: the words a reader of the furnishings counter would be reading.
            screen.Open(furnisher);

            // The renderer frame is begun first, then the widget frame, and only then is the
            // screen drawn for the player, so the text the renderer records can be read back.
            renderer.Begin(PhysicsSelfTest.TalkWidth, PhysicsSelfTest.TalkHeight);
            widgets.BeginFrame(new System.Numerics.Vector2(-1, -1));
            screen.Draw(PhysicsSelfTest.TalkWidth, PhysicsSelfTest.TalkHeight, player);

            // ReadBack yields the text items the renderer recorded, joined here so both phrases
            // can be searched in one string.
            var written = string.Join(" | ", ReadBack(renderer).Select(w => w.Text));

            if (!written.Contains("THEIR STOCK") || !written.Contains("SOLD OUT"))
            {
                Console.WriteLine($"    the counter does not say the shelf is sold out: " + written);

                return false;
            }

            // And the general store sells as many times as it is asked.
            var generals = ShelfSeller(MerchantKind.Anything, true, "Hale");

            // Shelf 0 of the general store carries no count, so ten purchases in a row must all
            // succeed.
            for (int bought = 0; bought < 10; bought++)
            {
                if (TradeScreen.Buy(player, counters, generals, 0, out _, out _) != TradeScreen.Purchase.Bought)
                {
                    Console.WriteLine($"    the general store would not sell a {bought + 1}th chair");

                    return false;
                }
            }

            Console.WriteLine(

                $"    a shelf of {depth} sold {sold} for {depth * price} coins, then refused the next with nothing " +
                $"charged, and the counter read SOLD OUT; the general store sold ten of the same chair");

            return true;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch { }
        }
    }

}
