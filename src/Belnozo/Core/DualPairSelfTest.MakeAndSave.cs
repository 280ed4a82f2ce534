using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core
{
    /// <summary>
    /// Self-checks of dual-wield pairs: making and deriving a pair, cloning it, and carrying it
    /// through saves and graves.
    /// </summary>
    public static partial class DualPairSelfTest
    {
        /// <summary>
        /// Two blades become one pair, and the pair deals the arithmetic the spec gives: the mean of
        /// the damage, the harmonic mean of the swing time, the shorter reach, the sum of the weight,
        /// the mean of the crit and the stagger; Durability is not pooled. The pair holds the two
        /// blades themselves and writes nothing into them; its name joins theirs, its rarity is the
        /// higher of theirs, and it carries no price, effect, pin or blueprint of its own.
        /// </summary>
        private static bool P3MakeAndDerive()
        {
            var bad = new List<string>();

            // The pair is two DISTINCT derived blades, each carrying its OWN authored stats - so the
            // derivation is a real mean / harmonic / shorter-reach / sum, not a copy.
            var right = MicroSword("iron_dagger", "Iron Dagger", ForgeMaterial.Iron);
            var left = MicroSword("wood_dagger", "Wood Dagger", ForgeMaterial.Wood);
            right.SetStat(StatKind.Damage, 7f); right.SetStat(StatKind.AttackSpeed, 2.2f); right.SetStat(StatKind.Reach, 1.6f);
            right.SetStat(StatKind.Weight, 1f); right.SetStat(StatKind.CritChance, 0.22f); right.SetStat(StatKind.CritMultiplier, 2f);
            right.SetStat(StatKind.StaggerPower, 4f); right.SetStat(StatKind.Durability, 33f);
            right.Rarity = Rarity.Uncommon; right.Price = 500;
            right.Visual = new ItemVisual { Primary = "#112233", Secondary = "#445566", Accent = "#778899" };
            right.Effects.Add(new EffectInstance { Handler = "burn", Params = { ["dps"] = 9f, ["duration"] = 4f } });
            right.Pin(StatKind.Damage);
            left.SetStat(StatKind.Damage, 12f); left.SetStat(StatKind.AttackSpeed, 1.6f); left.SetStat(StatKind.Reach, 2.0f);
            left.SetStat(StatKind.Weight, 2.5f); left.SetStat(StatKind.CritChance, 0.08f); left.SetStat(StatKind.CritMultiplier, 1.5f);
            left.SetStat(StatKind.StaggerPower, 10f); left.SetStat(StatKind.Durability, 20f);
            left.Rarity = Rarity.Epic; // the higher of the two rarities

            // Both blades are snapshotted before Make, so any write Make makes into a half shows
            // up as a changed snapshot further down.
            string rh = Snapshot(right), lh = Snapshot(left);

            var pair = DualPairs.Make(right, left);
            // These are reference checks: the pair must hold the very objects passed in, not equal
            // copies of them.
            if (pair.Pair?.Right != right) bad.Add("the right half is not the dropped blade (a different object)");
            if (pair.Pair?.Left != left) bad.Add("the left half is not the dragged blade (a different object)");
            var (h1, h2) = DualPairs.Halves(pair);
            if (h1 != right || h2 != left) bad.Add("Halves did not return the two blades, right then left");
            if (DualPairs.Blade(pair, BladeStrikes.Right) != right || DualPairs.Blade(pair, BladeStrikes.Left) != left)
                bad.Add("Blade did not return the right and left blades");
            if (DualPairs.Drawn(pair) != right) bad.Add("Drawn(pair) is not the right blade");
            // A plain item answers as its own right blade and has no left one, so callers can ask
            // Blade of any item without first testing IsPair.
            if (DualPairs.Drawn(right) != right || DualPairs.Blade(right, BladeStrikes.Right) != right
                || DualPairs.Blade(right, BladeStrikes.Left) is not null)
                bad.Add("an item that is not a pair is not its own right blade and nobody's left one");
            // A null item draws nothing; this must stay a null answer rather than an exception.
            if (DualPairs.Drawn(null) is not null) bad.Add("Drawn(null) is not null");

            // Both is two blades, not one: asking Blade for it is out of range.
            try
            {
                // Only ArgumentOutOfRangeException counts as a pass here; any other exception
                // escapes this check.
                DualPairs.Blade(pair, BladeStrikes.Both);
                bad.Add("Blade(pair, Both) answered with a blade: Both is two of them");
            }
            catch (ArgumentOutOfRangeException) { }

            // The pair: an item in its own right, not a wrapper - and not a copy of either.
            if (!pair.IsPair || pair.Pair is null) bad.Add("the pair does not say it is one");
            // Snapshot compares every field as text, so an edit to any field of a half, not just
            // its stats, fails this check.
            if (Snapshot(right) != rh) bad.Add("Make wrote into the right blade");
            if (Snapshot(left) != lh) bad.Add("Make wrote into the left blade");

            // Derivation is the arithmetic, not a copy: each axis gets its own rule of the two blades.
            Near("Damage (the mean of 7 and 12)", StatKind.Damage, 9.5f);
            // Harmonic mean of 2.2 and 1.6: 1/2.2 = 0.4545 and 1/1.6 = 0.625, which sum to 1.0795,
            // and 2 / 1.0795 gives 1.8526. It lies below the plain mean of 1.9 because the slower
            // blade weighs more.
            Near("Attack Speed (the harmonic mean 2 / (1/2.2 + 1/1.6) = 1.8526)", StatKind.AttackSpeed, 1.8526314f);
            Near("Reach (the shorter, 1.6)", StatKind.Reach, 1.6f);
            Near("Weight (the sum, 3.5)", StatKind.Weight, 3.5f);
            Near("Crit Chance (the mean, 0.15)", StatKind.CritChance, 0.15f);
            Near("Crit Damage (the mean, 1.75)", StatKind.CritMultiplier, 1.75f);
            Near("Stagger (the mean, 7)", StatKind.StaggerPower, 7f);
            // Both the raw Stats entry and the resolved Stat value are checked, so neither a
            // stored key nor a derived value for Durability slips through.
            if (pair.Stats.ContainsKey(StatKind.Durability.ToString()) || pair.Stat(StatKind.Durability) != 0f)
                bad.Add("the pair carries a Durability: each blade keeps its own");

            // The identity and the book values the spec names.
            if (pair.Id != "pair_iron_dagger_wood_dagger") bad.Add($"the pair's id is '{pair.Id}', not pair_iron_dagger_wood_dagger");
            if (pair.Name != "Iron Dagger and Wood Dagger") bad.Add($"the pair's name is '{pair.Name}', not 'Iron Dagger and Wood Dagger'");
            if (pair.Category != ItemCategory.Weapon || pair.Slot != EquipSlot.MainHand)
                bad.Add($"the pair is a {pair.Category} for {pair.Slot}, not a weapon for the main hand");
            // With two different archetypes, the right blade's archetype wins, matching Drawn,
            // which also returns the right blade.
            if (pair.Archetype != right.Archetype) bad.Add($"the pair's archetype is {pair.Archetype}, not its right blade's {right.Archetype}");
            if (pair.Rarity != Rarity.Epic) bad.Add($"the pair's rarity is {pair.Rarity}, not the higher of Uncommon and Epic");
            if (pair.Unique || pair.Quest) bad.Add("the pair is unique or a quest item though neither blade is");
            if (pair.MaxStack != 1 || pair.Count != 1 || pair.Stackable)
                bad.Add($"the pair stacks (max {pair.MaxStack}, count {pair.Count})");
            if (pair.Price != 0 || pair.StackPrice != 0) bad.Add($"the pair has an authored price ({pair.Price} / {pair.StackPrice}): it is priced as its two blades");
            if (pair.Effects.Count != 0) bad.Add($"the pair carries {pair.Effects.Count} effect(s): each blade's strike with that blade");
            if (pair.Forge is not null || pair.ArmourForge is not null || pair.Food is not null)
                bad.Add("the pair carries a print or a food blueprint: it is never drawn, forged, salvaged or eaten");
            if (pair.PinnedStats.Count != 0) bad.Add($"the pair pins {pair.PinnedStats.Count} stat(s): nothing is authored on a pair");
            // The colours must equal the right blade's, but the next check requires a separate
            // object, so a later edit to the blade's visual cannot reach the pair.
            if (pair.Visual.Primary != "#112233" || pair.Visual.Secondary != "#445566" || pair.Visual.Accent != "#778899")
                bad.Add("the pair's visual is not a copy of the right blade's");
            if (ReferenceEquals(pair.Visual, right.Visual)) bad.Add("the pair's visual IS the right blade's object, not a copy of it");

            // The id and the name are deterministic: two blades of one name make one pair name.
            var twinA = MicroSword("twin_a", "Iron Dagger", ForgeMaterial.Iron);
            var twinB = MicroSword("twin_b", "Iron Dagger", ForgeMaterial.Iron);
            twinB.Unique = true;
            var oneName = DualPairs.Make(twinA, twinB);
            // When both halves share one name, the pair is named "<name> Pair" rather than "<name>
            // and <name>".
            if (oneName.Name != "Iron Dagger Pair") bad.Add($"two blades of one name make '{oneName.Name}', not 'Iron Dagger Pair'");
            // Unique spreads upward: one unique half makes the whole pair unique.
            if (!oneName.Unique) bad.Add("a pair with a unique blade in it is not unique");
            if (DualPairs.Make(MicroSword("c1", "C1", ForgeMaterial.Wood), MicroSword("c2", "C2", ForgeMaterial.Wood)).Rarity != Rarity.Common)
                bad.Add("two common blades make an uncommon pair");
            // A name with a slash or a space still makes a lowercase id.
            var odd = DualPairs.Make(MicroSword("My Blade/1", "A", ForgeMaterial.Wood), MicroSword("B 2:x", "B", ForgeMaterial.Wood));
            if (odd.Id != odd.Id.ToLowerInvariant() || odd.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
                bad.Add($"the pair's id '{odd.Id}' has a character a path or the bag dislikes");

            // Derivation is idempotent and writes nothing into the halves - a rarity edit lands after it.
            right.Rarity = Rarity.Legendary; right.Name = "Renamed Dagger";
            var rh2 = Snapshot(right); var lh2 = Snapshot(left);
            DualPairs.Derive(pair);
            // Rarity rises to Legendary because the right blade now outranks the left's Epic, and
            // the name follows the rename.
            if (pair.Rarity != Rarity.Legendary || pair.Name != "Renamed Dagger and Wood Dagger")
                bad.Add($"Derive did not take the renamed, rarer blade ('{pair.Name}', {pair.Rarity})");
            if (Snapshot(right) != rh2 || Snapshot(left) != lh2) bad.Add("Derive wrote into a blade");

            // Make refuses one blade twice, a pair as a half, and a half that is no blade.
            var solo = MicroSword("solo", "Solo", ForgeMaterial.Wood);
            Throws("one blade twice", () => DualPairs.Make(solo, solo));
            // Each refused case gets a fresh Clone of solo, so the only reason to refuse is the
            // pair, not a blade used twice.
            Throws("a pair as a half", () => DualPairs.Make(solo.Clone(), pair));
            Throws("a pair as the other half", () => DualPairs.Make(pair, solo.Clone()));
            // A meal is refused as a half because only blades may be paired.
            Throws("a meal as a half", () => DualPairs.Make(solo.Clone(), ItemDefinition.Meal("apple_slice", "Apple Slice", 1)));
            return Report(bad);

            // This local Near shadows the class's three-argument Near, so the body calls the outer
            // one by its full type name, with a tolerance of 0.0001.
            void Near(string what, StatKind stat, float want)
            {
                var got = pair.Stat(stat);
                if (!DualPairSelfTest.Near(got, want, 0.0001f)) bad.Add($"{what}: the pair has {got:0.####}");
            }

            // Any exception at all counts as a refusal; the check does not ask which type Make
            // throws.
            void Throws(string what, Action make)
            {
                try
                {
                    make();
                    bad.Add($"Make accepted {what}");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// <c>Clone</c> of a pair duplicates its two blades, field by field and the same object
        /// nowhere, and leaves the copy resolved - so editing a blade of the copy cannot reach the
        /// original's blades, and the copy already has every stat resolved.
        /// </summary>
        private static bool P4CloneIsDeep()
        {
            var bad = new List<string>();
            var right = MicroSword("iron_dagger", "Iron Dagger", ForgeMaterial.Iron);
            var left = MicroSword("wood_dagger", "Wood Dagger", ForgeMaterial.Wood);
            left.SetStat(StatKind.Reach, 2f); left.Rarity = Rarity.Rare;
            var pair = DualPairs.Make(right, left);

            var copy = pair.Clone();
            if (copy.Pair is null) { bad.Add("a cloned pair is a plain weapon"); return Report(bad); }
            // Sharing the DualPair holder would let an edit to the copy swap the original's
            // halves.
            if (ReferenceEquals(copy.Pair, pair.Pair)) bad.Add("the clone shares the original's DualPair object");
            if (ReferenceEquals(copy.Pair.Right, right) || ReferenceEquals(copy.Pair.Left, left))
                bad.Add("the clone's halves ARE the original's blades, not copies of them");
            if (Snapshot(copy.Pair.Right) != Snapshot(right)) bad.Add("the clone's right blade is not equal to the original's, field by field");
            if (Snapshot(copy.Pair.Left) != Snapshot(left)) bad.Add("the clone's left blade is not equal to the original's, field by field");
            if (Snapshot(copy) != Snapshot(pair)) bad.Add("the cloned pair is not equal to the original, field by field");

            // The copy comes out resolved.
            if (!Near(copy.Stat(StatKind.Damage), pair.Stat(StatKind.Damage), 0.0001f) || copy.Stat(StatKind.Damage) <= 0f)
                bad.Add($"the clone leaves unresolved (Damage {copy.Stat(StatKind.Damage):0.##}, the pair's {pair.Stat(StatKind.Damage):0.##})");
            if (!Near(copy.Pair.Right.Stat(StatKind.Damage), right.Stat(StatKind.Damage), 0.0001f))
                bad.Add("the clone's right blade leaves unresolved");

            // A blade of the copy is its own: editing it reaches no part, so nothing goes stale.
            copy.Pair.Left.SetStat(StatKind.Reach, 5f);                 // the original's left blade keeps Reach 2
            copy.Pair.Right.Name = "Edited";
            // The copy is resolved again after its blade is edited, so its stats follow its own
            // halves; the original pair is never re-resolved.
            copy.Resolve();
            if (!Near(left.Stat(StatKind.Reach), 2f, 0.0001f) || right.Name != "Iron Dagger") bad.Add("editing a blade of the clone changed the original's blade");
            if (!Near(pair.Stat(StatKind.Reach), 1.6f, 0.0001f)) bad.Add($"the original pair's Reach moved to {pair.Stat(StatKind.Reach):0.##} when its clone's blade was edited");
            // Reach is the shorter of the two blades, so the copy's value is the minimum of its
            // right blade's reach and the edited 5.
            if (!Near(copy.Stat(StatKind.Reach), MathF.Min(copy.Pair.Right.Stat(StatKind.Reach), 5f), 0.0001f)) bad.Add("the clone did not re-derive from ITS blades");

            // Cloning a single is unchanged: no pair, no halves.
            if (right.Clone().Pair is not null) bad.Add("a clone of a plain blade carries a pair");
            return Report(bad);
        }

        /// <summary>
        /// A pair survives every place it can be saved from: the bag, the hand, the ground and a
        /// grave - each time coming back as the pair it was, its two halves its own blades again
        /// and deriving the same stats. A save with no pair in it writes no pair key at all.
        /// </summary>
        private static bool P5SavesRoundTrip()
        {
            var bad = new List<string>();
            var (p, _) = Wearer();
            var carried = DualPairs.Make(MicroSword("bag_r", "Bag Right", ForgeMaterial.Wood),
                                         MicroSword("bag_l", "Bag Left", ForgeMaterial.Iron));
            // Left Reach 2 against the right blade's reach makes the pair's Reach, the shorter of
            // the two, come from the right blade. Resolve below updates the cached stats.
            carried.Pair!.Left.SetStat(StatKind.Reach, 2f);             // the pair's Reach is now the right blade's
            carried.Pair.Left.Rarity = Rarity.Rare;
            carried.Resolve();
            p.Inventory.Place(3, carried);                               // a bag square

            var hand = DualPairs.Make(MicroSword("hand_r", "Hand Right", ForgeMaterial.Wood),
                                      MicroSword("hand_l", "Hand Left", ForgeMaterial.Wood));
            Hold(p, 1, hand);

            // On the floor the save carries the pair whole, two halves and all.
            var onGround = DualPairs.Make(MicroAxe("ground_r", "Ground Right", ForgeMaterial.Wood),
                                          MicroAxe("ground_l", "Ground Left", ForgeMaterial.Iron));

            // A fourth pair goes in a GRAVE and is read back out of the grave and rebuilt, whole.
            var (dead, _) = Wearer();
            var grave = DualPairs.Make(MicroSword("grave_r", "Grave Right", ForgeMaterial.Iron),
                                       MicroSword("grave_l", "Grave Left", ForgeMaterial.Wood));
            dead.Inventory.Place(9, grave);                              // a BAG square
            // The dead wearer also holds a plain sword; the grave must take only the bag pair, as
            // the count check after Dig confirms.
            Hold(dead, 0, ItemDefinition.NewWeapon(Archetype.Sword));

            var gave = Game.StripForTheGrave(dead, out int beltCarried);
            var keeper = new GraveKeeper();
            keeper.Dig(new Vector3(7, 64, -3), 1, gave, beltCarried, 0);
            // Reference equality proves the grave holds the live pair object, not a rebuilt copy
            // of it.
            if (gave.Count != 1 || !ReferenceEquals(gave[0].Item, grave))
                bad.Add($"the grave took {gave.Count} things, not the one pair");

            // The halves are snapshotted before saving, so each reloaded blade can be compared
            // field by field with what was written.
            var originals = new Dictionary<string, string>
            {
                ["bag right"] = Snapshot(carried.Pair.Right), ["bag left"] = Snapshot(carried.Pair.Left),
                ["hand right"] = Snapshot(hand.Pair!.Right), ["hand left"] = Snapshot(hand.Pair.Left),
                ["ground right"] = Snapshot(onGround.Pair!.Right), ["ground left"] = Snapshot(onGround.Pair.Left),
                ["grave right"] = Snapshot(grave.Pair!.Right), ["grave left"] = Snapshot(grave.Pair.Left),
            };

            var snapshot = SaveSystem.Capture(p, 0f, 0f, 1234, 1f, "pairs", new[] { (onGround, new Vector3(5, 64, 5)) });
            // Graves are captured separately from the player's state; without this step the save
            // would carry no grave.
            keeper.CaptureTo(snapshot.Graves);                           // the world's dig, as the running game saves it
            var path = TempFile("pairs");
            try
            {
                SaveSystem.Write(snapshot, path);
                // The search is on the raw JSON text for a "pair" key, so it is independent of how
                // the reader parses the file.
                if (!System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(path), "\"pair\"\\s*:"))
                    bad.Add("a save carrying four pairs has no pair key in its text");
                var round = SaveSystem.Read(path);
                if (round is null) { bad.Add("the save did not read back"); return Report(bad); }

                // The bag square 3 kept its pair, its two blades still two.
                if (round.Inventory.Count != 1 || round.InventorySlots.Count != 1 || round.InventorySlots[0] != 3)
                    bad.Add("the bag square's pair did not come back at square 3");
                // FirstOrDefault makes a missing item come through as null, and NitPair reports
                // that instead of throwing.
                NitPair("the pair in square 3", round.Inventory.FirstOrDefault(), new[] { carried.Pair.Right, carried.Pair.Left });
                Nametag("the bag pair's right blade", round.Inventory.FirstOrDefault()?.Pair?.Right, "bag right");
                Nametag("the bag pair's left blade", round.Inventory.FirstOrDefault()?.Pair?.Left, "bag left");

                // The bar cell 1 pair came back ON cell 1, with its two blades.
                var stored = round.HotbarItems.Count > 1 ? round.HotbarItems[1] : null;
                NitPair("the pair on bar cell 1", stored, new[] { hand.Pair.Right, hand.Pair.Left });
                Nametag("the hand pair's right blade", stored?.Pair?.Right, "hand right");
                Nametag("the hand pair's left blade", stored?.Pair?.Left, "hand left");

                // The floor drop is the pair too, not a plain weapon.
                var dropped = round.Drops.Count == 1 ? round.Drops[0].Item : null;
                NitPair("the pair on the ground", dropped, new[] { onGround.Pair.Right, onGround.Pair.Left });
                Nametag("the ground pair's right blade", dropped?.Pair?.Right, "ground right");
                Nametag("the ground pair's left blade", dropped?.Pair?.Left, "ground left");

                // The grave kept its pair whole: the keeper reads it back out of the save and rebuilds
                // every item of it, the pair and both its halves as the dig recorded them.
                var recorded = round.Graves.Count == 1 && round.Graves[0].Items.Count == 1 ? round.Graves[0].Items[0].Item : null;
                NitPair("the pair in the grave", recorded, new[] { grave.Pair.Right, grave.Pair.Left });
                Nametag("the grave pair's right blade", recorded?.Pair?.Right, "grave right");
                Nametag("the grave pair's left blade", recorded?.Pair?.Left, "grave left");

                var (back, _) = Wearer();
                SaveSystem.Restore(round, back);
                var fromBag = back.Inventory.At(3);
                if (fromBag?.Pair is null || fromBag.Pair.Right.Id != "bag_r" || fromBag.Pair.Left.Id != "bag_l")
                    bad.Add("the pair in square 3 came back a plain weapon, or not in square 3");
                var fromBar = back.Inventory.At(Cell(1));
                if (fromBar?.Pair is null || fromBar.Pair.Right.Id != "hand_r")
                    bad.Add("the pair on bar cell 1 came back a plain weapon, or not on bar cell 1");
                // After Restore, the pair must be one object in three places: the bar cell, the
                // main hand and the wielded item, with the highlight back on cell 1.
                if (!ReferenceEquals(back.Equipment.MainHand, fromBar) || !ReferenceEquals(back.Wielded, fromBar)
                    || back.Hotbar.SelectedIndex != 1)
                    bad.Add($"the hand did not come back holding the pair (hand '{back.Equipment.MainHand?.Name ?? "nothing"}', highlight {back.Hotbar.SelectedIndex})");
                // Exactly these two homes, in this order; a third home would mean the pair was
                // duplicated on restore.
                if (fromBar is not null && !back.HomesOf(fromBar).SequenceEqual(new[] { "bar cell 1", "body slot MainHand" }))
                    bad.Add($"the held pair is in [{string.Join(", ", back.HomesOf(fromBar))}], not its cell and the hand");

                var gone = new GraveKeeper(); gone.RestoreFrom(round.Graves);
                var there = gone.All is { Count: 1 } all ? all[0] : null;
                if (there is null || there.Items.Count != 1 || there.Items[0].Item.Pair is null) bad.Add("the grave's pair did not come back through RestoreFrom");
                else
                {
                    var (looter, rest) = Wearer();
                    // Looting puts items back into their original squares, so the grave pair is
                    // expected at square 9, where it was placed before death.
                    Game.PutBackFromTheGrave(looter, there);
                    var home = looter.Inventory.At(9);
                    if (home?.Pair is null) bad.Add("the looted pair did not go back to its own square (9) as a pair");
                    else
                    {
                        // The looted Damage is compared with the mean of the saved blades; a value
                        // of zero or less means the pair came back unresolved.
                        if (!Near(home.Stat(StatKind.Damage), (grave.Pair.Right.Stat(StatKind.Damage) + grave.Pair.Left.Stat(StatKind.Damage)) * 0.5f, 0.0001f) || home.Stat(StatKind.Damage) <= 0f)
                            bad.Add($"the looted pair deals {home.Stat(StatKind.Damage):0.##}, its blades' mean is {(grave.Pair.Right.Stat(StatKind.Damage) + grave.Pair.Left.Stat(StatKind.Damage)) * 0.5f:0.##}");
                        if (home.Pair.Right.Stat(StatKind.Damage) <= 0f || home.Pair.Left.Stat(StatKind.Damage) <= 0f) bad.Add("a blade of the looted pair deals nothing");
                    }
                    // `rest` collects what would not fit in the bag; with an empty bag it must
                    // stay empty.
                    if (rest.Count != 0) bad.Add("looting the pair put something on the floor with room in the bag");
                }
            }
            finally { File.Delete(path); }

            // A pair-free save writes no pair key at all, and reads back to the same text.
            var (q, _) = Wearer();
            // Plain blades in the bag, the hand, a grave and a drop cover every place a pair could
            // be saved from, so the key check is meaningful.
            q.Inventory.Place(2, MicroBladeFixture.Sword(6, ForgeMaterial.Iron));
            q.Inventory.Place(5, MicroBladeFixture.Axe(5, ForgeMaterial.Iron));
            q.Inventory.Place(11, ItemDefinition.NewWeapon(Archetype.Dagger));
            Hold(q, 2, ItemDefinition.NewWeapon(Archetype.Sword));
            var (h, _) = Wearer();
            h.Inventory.Place(4, MicroBladeFixture.Sword(ForgeMaterial.Iron));
            var plainGrave = new GraveKeeper();
            plainGrave.Dig(Vector3.Zero, 0, Game.StripForTheGrave(h, out int plainCarried), plainCarried, 0);
            var pairless = SaveSystem.Capture(q, 0.5f, -0.25f, 99, 1f, "no pairs", new[] { (MicroBladeFixture.Axe(ForgeMaterial.Iron), new Vector3(1, 64, 1)) });
            plainGrave.CaptureTo(pairless.Graves);

            var path2 = TempFile("nopairs_a");
            var path3 = TempFile("nopairs_b");
            try
            {
                SaveSystem.Write(pairless, path2);
                var first = File.ReadAllText(path2);
                if (System.Text.RegularExpressions.Regex.IsMatch(first, "\"pair\"\\s*:"))
                    bad.Add("a save with no pair in it writes a pair key");
                var reread = SaveSystem.Read(path2);
                if (reread is null) { bad.Add("the pairless save did not read back"); return Report(bad); }
                // Writing the reread save again and comparing the text proves that reading and
                // writing a pairless save changes no byte of it.
                SaveSystem.Write(reread, path3);
                if (File.ReadAllText(path3) != first)
                    bad.Add("a save with no pair in it does not re-serialise byte-identical to what was written");
            }
            finally
            {
                File.Delete(path2);
                File.Delete(path3);
            }

            return Report(bad);

            void NitPair(string what, ItemDefinition? item, ItemDefinition[] halves)
            {
                if (item?.Pair is null) { bad.Add($"{what} came back a plain weapon, or not at all"); return; }
                // Halves are matched on Id only; Nametag carries out the full field-by-field
                // check.
                if (item.Pair.Right.Id != halves[0].Id || item.Pair.Left.Id != halves[1].Id)
                    bad.Add($"{what} came back with other halves");
            }

            void Nametag(string what, ItemDefinition? blade, string key)
            {
                // `key` must be one of the originals entries; an unknown key throws
                // KeyNotFoundException instead of being recorded as a failure.
                if (blade is null || Snapshot(blade) != originals[key])
                    bad.Add($"{what} is not the blade that was saved, field by field");
            }
        }
    }
}
