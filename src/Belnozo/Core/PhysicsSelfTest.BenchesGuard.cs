/*
 * Runs the self-checks for the crafting benches and the gear around them, one labelled `Check`
 * after another. Each `Check` result is summed into a running failure count, and nested runs such
 * as `RunGuardChecks` add their own totals. The checks cover the forge ledger and its discount,
 * salvage, the gear-tier gate, UNLOCK ALL, the bag and bar, screen layouts and the guard. Several
 * checks change static state: `CombatTuning` is swapped and swapped back in a `finally`, and
 * `BenchSession` is opened and closed around ledger work. Temporary directories hold anything
 * saved, and most are deleted afterwards. The run prints one summary line and returns the failure
 * count, so zero means every check passed.
 */
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Builds the failure count by adding each check's result in turn, then adds the sub-runs for
    /// guards, forge names, Gamemaker numbers, hand-over and the forge shelf. The order matters
    /// where static state is shared: a check that opens a `BenchSession` or swaps `CombatTuning`
    /// restores it, so the next check starts from the defaults.
    /// </summary>
    public static int RunBenchChecks()
    {
        // Each `Check` result is added here, and the sub-runs add their own totals, so the value
        // returned is the number of failed checks across the whole run.
        int failures = 0;

        // Pins must beat the forge: an overridden stat has to survive a recompute from the
        // drawing, a save and load, and a clone. A stat set without pinning must fall back to the
        // drawing.
        failures += Check("a stat the Gamemaker overrides in the Portal stays overridden through the forge's recompute and the next load", () =>
        {
            var forge = new ForgeDesign(ForgeWeaponKind.Sword);
            // Fills the middle column from y 0 to 6, so the sword has a seven-cell drawing for the
            // forge to derive stats from.
            int column = forge.Width / 2;
            for (int y = 0; y <= 6; y++)
                forge.TryPlace(column, y, ForgeLayer.Middle, ForgeMaterial.Wood);

            var item = forge.ToItemDefinition();
            item.Id = "pinned_sword_check";
            // Read before any override, these two numbers are what the drawing alone produces.
            // They are the reference for the unpinned damage and for the final unpin.
            float drawnSpeed = item.Stat(StatKind.AttackSpeed);
            float drawnDamage = item.Stat(StatKind.Damage);

            // `Override` should pin attack speed at 3.3, while `SetStat` only writes damage and
            // leaves it unpinned. The 999 damage therefore has to be thrown away by the recompute,
            // and the 3.3 has to stay.
            item.Override(StatKind.AttackSpeed, 3.3f);
            item.SetStat(StatKind.Damage, 999f);
            if (!item.IsPinned(StatKind.AttackSpeed))
            { Console.WriteLine("    overriding attack speed did not pin it"); return false; }
            if (item.IsPinned(StatKind.Damage))
            { Console.WriteLine("    a plain SetStat pinned damage"); return false; }

            // Rebuilds a `ForgeDesign` from the item's own saved blueprint and applies it back
            // onto the item. This is the recompute path the pin must outlast.
            new ForgeDesign(item.Forge!.Kind, item.Forge).ApplyTo(item);

            if (MathF.Abs(item.Stat(StatKind.AttackSpeed) - 3.3f) > 0.001f)
            {
                Console.WriteLine($"    the recompute took the pinned attack speed back to {item.Stat(StatKind.AttackSpeed):0.##}");
                return false;
            }
            // Damage was set to 999 without a pin, so after the recompute it must equal the drawn
            // value again, within 0.001.
            if (MathF.Abs(item.Stat(StatKind.Damage) - drawnDamage) > 0.001f)
            {
                Console.WriteLine($"    the recompute left the unpinned damage at {item.Stat(StatKind.Damage):0.##}");
                return false;
            }

            // A fresh GUID directory keeps this save apart from the shipped library and from other
            // runs. The `finally` deletes it even when a step returns early.
            string dir = Path.Combine(Path.GetTempPath(), $"belnozo_pins_{Guid.NewGuid()}");
            Directory.CreateDirectory(dir);
            try
            {
                // Separate writer and reader databases make the checked value come from disk
                // rather than from the instance that saved it.
                var saver = new ItemDatabase(dir, seedDerived: false);
                saver.Save(item);
                var reader = new ItemDatabase(dir, seedDerived: false);
                reader.Load();
                var back = reader.Find(item.Id);
                if (back == null) { Console.WriteLine("    the pinned sword did not come back from disk"); return false; }
                if (!back.IsPinned(StatKind.AttackSpeed))
                { Console.WriteLine("    the pin did not survive the save"); return false; }
                if (MathF.Abs(back.Stat(StatKind.AttackSpeed) - 3.3f) > 0.001f)
                { Console.WriteLine($"    after a load the attack speed is {back.Stat(StatKind.AttackSpeed):0.##}, not the pinned 3.3"); return false; }
                // A clone must carry the pin as well, or a copied item would lose the Gamemaker's
                // number on its next recompute.
                if (!back.Clone().IsPinned(StatKind.AttackSpeed))
                { Console.WriteLine("    a clone dropped the pin"); return false; }
                // After `UnpinAll`, the same recompute must bring attack speed back to
                // `drawnSpeed`. This shows it was the pin, not the stored number, that held 3.3.
                back.UnpinAll();
                new ForgeDesign(back.Forge!.Kind, back.Forge).ApplyTo(back);
                if (MathF.Abs(back.Stat(StatKind.AttackSpeed) - drawnSpeed) > 0.001f)
                { Console.WriteLine($"    unpinned, the attack speed is {back.Stat(StatKind.AttackSpeed):0.##}, not the forge's {drawnSpeed:0.##}"); return false; }
            }
            finally { Directory.Delete(dir, recursive: true); }

            return true;
        });

        // The level gift on the Portal grants exactly one whole level per press and reports it. At
        // the level cap a press changes nothing and says "LAST".
        failures += Check("the item bench hands the Gamemaker one whole level a press, and nothing at the cap", () =>
        {
            var player = new Player { Position = System.Numerics.Vector3.Zero };
            // Fixes the starting point at level 1 with 0 xp, so the `before + 1` and xp-zero tests
            // below measure one press each.
            if (player.Level != 1 || player.Experience != 0)
            { Console.WriteLine($"    a new character starts at level {player.Level} with {player.Experience} xp"); return false; }

            // With no grant delegate wired, `Gift` must still return a message, and that message
            // must not claim a level was reached.
            string none = Portal.Gift(null);
            if (none.Length == 0 || none.Contains("LEVEL 2"))
            { Console.WriteLine($"    with no character wired the bench said \"{none}\""); return false; }

            for (int press = 1; press <= 3; press++)
            {
                int before = player.Level;
                // `owed` is taken before the press. The reply must quote this amount, and the
                // press must leave experience at 0 rather than carry anything over. For example,
                // at 0 xp with 100 needed, owed is 100.
                int owed = player.ExperienceForNextLevel - player.Experience;
                int attributes = player.Attributes.Unspent;
                // Passes the player's `GrantLevel` as the delegate, which is how the Portal
                // reaches the character.
                string result = Portal.Gift(player.GrantLevel);
                if (player.Level != before + 1 || player.Experience != 0)
                { Console.WriteLine($"    press {press} left level {player.Level} with {player.Experience} xp (was level {before}, owed {owed})"); return false; }
                if (player.Attributes.Unspent <= attributes)
                { Console.WriteLine($"    press {press} raised the level and granted no attribute point"); return false; }
                // The message must name the new level as "LEVEL n" (ordinal match) and contain the
                // owed amount as text.
                if (!result.Contains($"LEVEL {player.Level}", StringComparison.Ordinal) || !result.Contains(owed.ToString()))
                { Console.WriteLine($"    press {press} said \"{result}\" of a {owed} xp gift to level {player.Level}"); return false; }
            }

            // Five hundred grants of 10000 xp push the character to wherever levelling stops. That
            // level is taken as the cap rather than assumed.
            for (int i = 0; i < 500; i++) player.GainExperience(10000);
            int capped = player.Level;
            string atCap = Portal.Gift(player.GrantLevel);
            // At the cap a press must leave the level alone, and experience must sit at
            // `ExperienceForNextLevel`, the full bar, instead of being reset.
            if (player.Level != capped || player.Experience != player.ExperienceForNextLevel)
            { Console.WriteLine($"    at the cap a press moved level {capped} to {player.Level}"); return false; }
            if (!atCap.Contains("LAST"))
            { Console.WriteLine($"    at the cap the bench said \"{atCap}\""); return false; }
            Console.WriteLine($"    three presses take a new character to level 4, one whole level each, and at the cap ({capped}) a press does nothing: \"{atCap}\"");
            return true;
        });

        // UNLOCK ALL must open every gate without recording any lesson, and a second press must
        // close them all again. The check works through `UnlockAllProbe`, which drives the real
        // Portal button.
        failures += Check("UNLOCK ALL on the Portal lets the character wear, wield and build everything, teaches and saves nothing, and locks again", () =>
        {
            // `Swap` returns the config it replaced. The gate is forced on so that skysteel is
            // refused to begin with, and the `finally` swaps the saved config back because
            // `CombatTuning` is read by every later check.
            CombatConfig saved = CombatTuning.Swap(new CombatConfig { EquipTierGate = true });
            string root = Path.Combine(Path.GetTempPath(), $"belnozo_unlockall_{Guid.NewGuid()}");
            try
            {
                var source = new UnlockAllProbe();

                // `Unlock` with no delegate must answer with a message containing "NO CHARACTER"
                // rather than an empty string.
                string none = Portal.Unlock(null);
                if (none is null || none.Length == 0 || !none.Contains("NO CHARACTER"))
                { Console.WriteLine("    with no character wired the press did not say so"); return false; }

                // The character carries a helm drawn in skysteel. It is the piece the gate should
                // refuse before the unlock and admit after it.
                source.player = new Player { Position = System.Numerics.Vector3.Zero };
                source.helm = ItemDefinition.NewArmour(EquipSlot.Head);
                source.helm.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
                source.helm.ArmourForge.Cells.Add(new ArmourCellData { Material = ForgeMaterial.Skysteel });
                source.player.Inventory.TryAdd(source.helm);
                source.skysteel = ForgeMaterials.Get(ForgeMaterial.Skysteel);
                // These benches are the ones `Allowed` asks `Trainings.BenchOpen` about. Any
                // single one opening reports "a bench".
                source.gated = new[]
                {
                    BenchKind.Armour, BenchKind.Weapon, BenchKind.Vehicle, BenchKind.Carpenter,
                };
                // A new, untaught character must be allowed none of the listed uses. Otherwise the
                // later "allowed" results would prove nothing.
                string beforeAll = source.Allowed();
                if (beforeAll != null && beforeAll.Length > 0)
                { Console.WriteLine($"    a new character, never taught, was already allowed: {beforeAll}"); return false; }

                // The Portal gets a throwaway item library under `root`. Its two delegates are
                // wired to the player's toggle and to the probe's reader, the same wiring the next
                // check requires in Game.cs.
                source.portal = new Portal(new ItemDatabase(Path.Combine(root, "items"), seedDerived: false), new UiRenderer())
                {
                    UnlockAll = source.player.ToggleUnlockAll,
                    AllUnlocked = source.IsUnlocked,
                };

                // Presses the button at the position the Portal draws it, so the check also covers
                // the button's hit area.
                source.PressUnlockAll();
                if (!source.player.UnlockedAll)
                { Console.WriteLine("    a click on UNLOCK ALL where it is drawn did not unlock the character"); return false; }
                source.all = source.Allowed();
                // Each named use must appear in `Allowed`. `FirstOrDefault` yields the first one
                // still refused, or null when all are open.
                string refusal = new[] { "wear skysteel", "a bench", "firearms", "furniture", "skysteel at the forge", "salvage" }
                    .FirstOrDefault(v => source.Refuses(v));
                if (refusal != null)
                { Console.WriteLine($"    unlocked, the character still may not: {refusal} (allowed: {source.all})"); return false; }

                // The gated helm must actually go on, and must be the piece in the head slot
                // afterwards.
                if (!source.player.EquipFromInventory(source.helm) || source.player.Equipment.Get(EquipSlot.Head) != source.helm)
                { Console.WriteLine("    unlocked, the skysteel helm still would not go on"); return false; }
                // Counts the gear-ladder rungs the player knows. The unlock must leave this at
                // zero and `Trained` empty, so nothing from it is saved or counted as learnt.
                int taught = GearTier.All().Count(rung => source.Taught(rung));
                if (source.player.Trained.Count > 0 || taught > 0)
                { Console.WriteLine($"    the unlock reads as LEARNT - {source.player.Trained.Count} lines taught, {taught} rungs known - so the save keeps it and the journal earns learn-to-wear pages off it"); return false; }

                // The second press toggles back. Nothing may remain allowed, and the helm must
                // come off the head and be back in the inventory.
                source.PressUnlockAll();
                if (source.player.UnlockedAll
                    || !string.IsNullOrEmpty(source.Allowed())
                    || source.player.Equipment.Get(EquipSlot.Head) != null
                    || !source.player.Inventory.Contains(source.helm))
                { Console.WriteLine($"    locked again, the character kept: {source.Allowed()}{(source.player.Equipment.Get(EquipSlot.Head) == null ? "" : " (and the skysteel helm stayed on)")}"); return false; }

                Console.WriteLine("    one press on the drawn button opened every gate and the skysteel helm went on with nothing learnt; a second press shut them all and the helm came off");
                return true;
            }
            finally { CombatTuning.Swap(saved); if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
        });

        // Reads Game.cs and SaveGame.cs from the source tree. It checks that the game wires UNLOCK
        // ALL to the character and opens benches and salvage through those rules, and that the
        // save never mentions the flag.
        failures += Check("the game hangs UNLOCK ALL on the character, opens its benches through it, and never saves it", () =>
        {
            // `SourceTree()` yields null when no source tree is found beside the executable. That
            // counts as a failure, so the check cannot pass by reading nothing.
            string root = SourceTree();
            if (root is null)
            { Console.WriteLine("    the source tree is not beside the executable, so this check read nothing"); return false; }
            string game = File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "Game.cs"));
            string save = File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "SaveGame.cs"));
            string missing;
            // Each snippet must appear verbatim, compared ordinally. Reformatting or renaming one
            // of these lines in Game.cs makes the check fail even if the behaviour is unchanged.
            missing = new[]
            {
                "_portal.UnlockAll = _player.ToggleUnlockAll;",
                "_portal.AllUnlocked = () => _player.UnlockedAll;",
                "Items.Trainings.BenchOpen(bench, _player)",
                "Items.Salvage.UnlockedFor(smith)",
            }.FirstOrDefault(line => !game.Contains(line, StringComparison.Ordinal));
            if (missing != null)
            { Console.WriteLine($"    Game.cs does not say: {missing}"); return false; }
            // Any mention of `UnlockedAll` in SaveGame.cs fails the check, whether it is read or
            // written.
            if (save.Contains("UnlockedAll", StringComparison.Ordinal))
            { Console.WriteLine("    SaveGame.cs writes or reads UnlockedAll - it is for the session, never the save"); return false; }
            return true;
        });

        // EDIT DESIGN is offered exactly for items carrying a weapon or armour drawing. This is
        // checked over the whole shipped library and against a stock sword.
        failures += Check("the Portal offers EDIT DESIGN for every piece with a drawing, and for nothing else", () =>
        {
            // Loads the shipped item library with derived items seeded, so the check sees what the
            // Portal would list.
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            int weapons = 0, armour = 0;
            foreach (var item in db.All)
            {
                // An item counts as drawn when it has a weapon blueprint or an armour blueprint.
                // `CanEditDesign` must agree item by item.
                bool drawn = item.Forge != null || item.ArmourForge != null;
                if (Portal.CanEditDesign(item) != drawn)
                { Console.WriteLine($"    {item.Id}: drawn={drawn} but EDIT DESIGN says {Portal.CanEditDesign(item)}"); return false; }
                if (item.Forge != null) weapons++;
                if (item.ArmourForge != null) armour++;
            }
            // At least one weapon and one armour design are required, so that both branches of the
            // rule are actually exercised.
            if (weapons == 0 || armour == 0)
            { Console.WriteLine($"    the library holds {weapons} weapon design(s) and {armour} armour design(s) - both kinds are needed here"); return false; }
            // `NewWeapon` builds a sword with no drawing, which must not be offered for editing.
            if (Portal.CanEditDesign(ItemDefinition.NewWeapon(Archetype.Sword)))
            { Console.WriteLine("    a stock sword with no drawing was offered for editing"); return false; }
            Console.WriteLine($"    {weapons} weapon and {armour} armour designs editable, stock pieces refused");
            return true;
        });
        // Closes any static bench session before the shelf and ledger checks that follow.
        BenchSession.Close();

        // Builds each workbench from `Benches.All` and requires the catalogue to file it under
        // "BENCHES".
        failures += Check("every workbench files on the BENCHES shelf", () =>
        {
            foreach (var (kind, name) in Belnozo.Items.Benches.All())
            {
                string given = AssetCatalogue.CategoryOf(Belnozo.Items.Benches.Build(kind, name));
                if (given != "BENCHES") { Console.WriteLine($"    {name} filed under {given}, not BENCHES"); return false; }
            }
            // The shelf must also exist in the catalogue's list, or benches filed there would have
            // no shelf to appear on.
            return AssetCatalogue.Categories.Contains("BENCHES");
        });

        // Each workbench must be in the asset library under its own file id, filed under
        // "BENCHES", and authored to stand on the ground.
        failures += Check("the delivered benches are in the library, under their own ids", () =>
        {
            var db = new AssetDatabase(Paths.AssetDesigns);
            db.Load();
            foreach (var (_, file) in Belnozo.Items.Benches.All())
            {
                var bench = db.Find(file);
                if (bench == null)
                { Console.WriteLine($"    {file} is not in the asset library at all"); return false; }
                if (AssetCatalogue.CategoryOf(bench) != "BENCHES")
                { Console.WriteLine($"    {file} is in the library but shelves as {AssetCatalogue.CategoryOf(bench)}"); return false; }
                // The lowest cell must be at Y 0, so the bench rests on the ground when placed. A
                // design with no cells skips this test.
                if (bench.Cells.Count > 0 && bench.Cells.Min(c => c.Y) != 0)
                { Console.WriteLine($"    {file} does not touch the ground - lowest cell at {bench.Cells.Min(c => c.Y)}"); return false; }
            }
            return true;
        });

        // Only water and produce may be painted free. Every other block in the palette must have a
        // bench cost.
        failures += Check("every block a player can paint has a material behind it", () =>
        {
            var free = new[] { BlockType.WaterBlock, BlockType.Produce };
            foreach (var block in AssetDesign.Palette)
            {
                // `BenchCosts.For` returning null is what marks a block as free. A mismatch in
                // either direction fails.
                bool isFree = BenchCosts.For(block) is null;
                if (isFree != free.Contains(block))
                { Console.WriteLine($"    {block} is {(isFree ? "free" : "priced")} and should not be"); return false; }
            }
            return true;
        });

        // At Forging 99 the ledger's discount reaches `MaxDiscount`. The check then requires 3
        // blocks saved on stone and the remaining 6 on wood, nine in total.
        failures += Check("a smith's discount takes three a material, spills to the cheapest, and stops at nine", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Stone, GroundY);
            player.GiveMaterial(ForgeMaterial.Wood, GroundY);
            // Sets Forging to 99, far enough to require the ceiling discount below.
            player.Attributes.SetSkillLevel(Attribute.Forging, 99);
            try
            {
                // Opening a weapon-bench session for the player creates the ledger, which
                // `BenchSession.Ledger` exposes until `Close`.
                BenchSession.Open(BenchKind.Weapon, player);
                var ledger = BenchSession.Ledger!;
                if (ledger.Discount != BenchLedger.MaxDiscount)
                { Console.WriteLine($"    Forging 99 gave a discount of {ledger.Discount}, not the {BenchLedger.MaxDiscount} ceiling"); return false; }

                // Reserves 20 stone and 20 wood, interleaved, so both materials are priced under
                // the same discount.
                for (int i = 0; i < 20; i++) { ledger.Reserve(ForgeMaterial.Stone); ledger.Reserve(ForgeMaterial.Wood); }
                int stone = ledger.Saved(ForgeMaterial.Stone);
                int wood = ledger.Saved(ForgeMaterial.Wood);
                // The required split is 3 off stone and 6 off wood: three per material first, with
                // the rest going to whichever material is cheapest.
                if (stone != 3 || wood != 6)
                { Console.WriteLine($"    stone and wood at full discount came out -{stone} stone -{wood} wood, not -3 and -6"); return false; }
                // Worked: 20 stone − 3 saved = 17, and 20 wood − 6 saved = 14.
                if (ledger.Cost(ForgeMaterial.Stone) != 17 || ledger.Cost(ForgeMaterial.Wood) != 14)
                { Console.WriteLine($"    the bill reads {ledger.Cost(ForgeMaterial.Stone)} stone and {ledger.Cost(ForgeMaterial.Wood)} wood, not 17 and 14"); return false; }
                return true;
            }
            finally { BenchSession.Close(); }
        });

        // A discount may never make a material free: at least one block per material stays on the
        // bill.
        failures += Check("however deep the Forging, every material still costs its last block", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Stone, GroundY);
            player.GiveMaterial(ForgeMaterial.Wood, GroundY);
            player.Attributes.SetSkillLevel(Attribute.Forging, 99);
            try
            {
                BenchSession.Open(BenchKind.Weapon, player);
                var ledger = BenchSession.Ledger!;

                // Three stone and six wood are exactly the per-material savings from the check
                // above. Saving all of them would bill nothing, so the ledger must still charge
                // one of each.
                for (int i = 0; i < 3; i++) ledger.Reserve(ForgeMaterial.Stone);
                for (int i = 0; i < 6; i++) ledger.Reserve(ForgeMaterial.Wood);
                int stone = ledger.Cost(ForgeMaterial.Stone);
                int wood = ledger.Cost(ForgeMaterial.Wood);
                if (stone != 1 || wood != 1)
                { Console.WriteLine($"    3 stone and 6 wood at full discount billed {stone} stone and {wood} wood, not 1 and 1"); return false; }
                return true;
            }
            finally { BenchSession.Close(); }
        });

        // A craft in a single material must receive the whole discount. The floor of one still
        // applies when there are fewer blocks than that.
        failures += Check("a craft of one material takes the whole discount", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Wood, GroundY);
            player.Attributes.SetSkillLevel(Attribute.Forging, 99);
            try
            {
                BenchSession.Open(BenchKind.Weapon, player);
                var ledger = BenchSession.Ledger!;
                // With 20 wood and nothing else reserved, the full `MaxDiscount` must land on
                // wood.
                for (int i = 0; i < 20; i++) ledger.Reserve(ForgeMaterial.Wood);
                if (ledger.Saved(ForgeMaterial.Wood) != BenchLedger.MaxDiscount)
                { Console.WriteLine($"    a lone material saved {ledger.Saved(ForgeMaterial.Wood)}, not the full {BenchLedger.MaxDiscount}"); return false; }

                var other = new Player();
                other.GiveMaterial(ForgeMaterial.Wood, GroundY);
                other.Attributes.SetSkillLevel(Attribute.Forging, 99);
                // Closes and reopens so the second player gets a fresh ledger. Otherwise the 20
                // wood above would still be counted.
                BenchSession.Close();
                BenchSession.Open(BenchKind.Weapon, other);
                for (int i = 0; i < 4; i++) BenchSession.Ledger!.Reserve(ForgeMaterial.Wood);
                // Worked: 4 wood reserved, so at most 3 can be saved before the floor of one,
                // giving Cost 1 and Saved 3.
                return BenchSession.Ledger!.Cost(ForgeMaterial.Wood) == 1 && BenchSession.Ledger!.Saved(ForgeMaterial.Wood) == 3;
            }
            finally { BenchSession.Close(); }
        });

        // Coins handed to a player go to the purse and not the bag, and other items go to the bag.
        failures += Check("being handed a thing puts it somewhere - coin in the purse, everything else in the bag", () =>
        {
            var player = new Player();
            int coin = player.Coins;

            // Mints a coin item with a count of 100, which must raise `Coins` by exactly 100.
            var gold = Coins.Mint();
            gold.Count = 100;
            if (!Fits(player, gold)) return false;
            if (player.Coins != coin + 100)
            { Console.WriteLine($"    100 coin left the purse at {player.Coins}, not {coin + 100}"); return false; }
            // No coin-id item may be left in the inventory as well, or the coins would be counted
            // twice.
            if (player.Inventory.Items.Any(i => Coins.Is(i.Id)))
            { Console.WriteLine("    the coin went into the bag as well as the purse"); return false; }

            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            if (!Fits(player, sword))
            { Console.WriteLine("    an empty bag refused a sword"); return false; }
            return player.Inventory.Contains(sword);
        });

        // `Fits` reports whether the player took the item. The check fills the player with 30
        // daggers and then requires a sword to be refused rather than lost.
        failures += Check("a full bag refuses, rather than dropping the thing on the floor of a method", () =>
        {
            var player = new Player();
            for (int i = 0; i < 30; i++)
            {
                var filler = ItemDefinition.NewWeapon(Archetype.Dagger);
                if (!Fits(player, filler)) return false;
            }
            return !Fits(player, ItemDefinition.NewWeapon(Archetype.Sword));
        });

        // Under the gate, an untaught iron helm must carry a warning on its card, and a refused
        // equip must raise a notice above the hotbar that clears on its own.
        failures += Check("gear the captain cannot wear says so in the bag: on its card, and in a notice over the bar", () =>
        {
            // Forces the gate on for this check and restores the previous config in the `finally`.
            CombatConfig saved = CombatTuning.Swap(new CombatConfig { EquipTierGate = true });
            try
            {
                var player = new Player();
                var helm = ItemDefinition.NewArmour(EquipSlot.Head);
                helm.Name = "Iron Helm";
                helm.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
                helm.ArmourForge.Cells.Add(new ArmourCellData { Material = ForgeMaterial.Iron });
                var ore = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
                if (!Fits(player, helm) || !Fits(player, ore)) return false;

                // `WearWarning` returns a tuple whose first item must be the same text as
                // `GearTier.Refusal` for the helm.
                var warning = InventoryScreen.WearWarning(player, helm);
                if (warning is null || warning.Value.Item1 != GearTier.Refusal(helm))
                { Console.WriteLine("    an untaught iron helm's card did not warn"); return false; }

                // Ore is not wearable, so it must carry no warning at all.
                if (InventoryScreen.WearWarning(player, ore) != null)
                { Console.WriteLine("    a lump of ore's card warned about wearing it"); return false; }

                var screen = new InventoryScreen(new Widgets(new UiRenderer()));
                // The equip must be refused under the gate. If it succeeded, there would be
                // nothing to notice.
                if (player.EquipFromInventory(helm)) return false;
                // `Refuse` is called directly with the refusal text, setting the notice the check
                // then reads.
                screen.Refuse(helm, GearTier.Refusal(helm));
                var notice = screen.Notice;
                // The notice title is "CANNOT WEAR" followed by the item's name in capitals, and
                // its second item repeats the refusal text.
                if (notice is null || notice.Value.Item1 != "CANNOT WEAR IRON HELM"
                    || notice.Value.Item2 != GearTier.Refusal(helm))
                { Console.WriteLine($"    the notice read {screen.Notice}"); return false; }

                // The notice box must lie on a 1920×1080 screen, above the hotbar's reserved
                // strip, and be at least 200 wide.
                var (nx, ny, nw, nh) = InventoryScreen.NoticeRect(TalkWidth, TalkHeight, notice.Value.Item1, notice.Value.Item2);
                if (nx < 0f || nx + nw > 1920f || ny < 0f || ny + nh > 1080f - InventoryScreen.HotbarReserve || nw < 200f)
                { Console.WriteLine($"    the notice stood at {nx},{ny} {nw}x{nh}"); return false; }
                // Advancing the screen by 4.1 must clear the notice, so it cannot stay up
                // indefinitely.
                screen.Update(4.1f);
                if (screen.Notice != null)
                { Console.WriteLine("    the notice never went away"); return false; }

                // `Demands` gives the gating use and tier. Learning the wear rung for that tier
                // must remove the warning.
                player.Learn(GearTier.LearnId(GearUse.Wear, GearTier.Demands(helm)!.Value.Item2));
                if (InventoryScreen.WearWarning(player, helm) != null)
                { Console.WriteLine("    a taught helm still warned"); return false; }
                return true;
            }
            finally { CombatTuning.Swap(saved); }
        });

        // Salvage returns half of each material's bill, rounded down, with no minimum of one. A
        // piece with no drawing returns nothing.
        failures += Check("salvage returns HALF of what the piece cost, rounded down for each material, with no floor of one (the Gamemaker, 2026-10-08: \"Salvage gives back less\"): a big piece returns half, a material that cost one block returns nothing, and a piece nobody forged has nothing to give", () =>
        {
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            // The drawing holds 20 iron in row 0, 3 leather in row 1 and 1 copper in row 2. The
            // three counts cover the even, odd and single-block cases.
            for (int i = 0; i < 20; i++) sword.Forge.Cells.Add(new ForgeCellData { X = i, Y = 0, Material = ForgeMaterial.Iron });
            for (int i = 0; i < 3; i++) sword.Forge.Cells.Add(new ForgeCellData { X = i, Y = 1, Material = ForgeMaterial.Leather });
            sword.Forge.Cells.Add(new ForgeCellData { X = 0, Y = 2, Material = ForgeMaterial.Copper });

            // At Forging 0 the bill is the block count. Worked: iron 20 → 10, leather 3 → 1 (1.5
            // rounded down), copper 1 → 0.
            var yield = Salvage.Yield(sword, 0);
            if (yield.GetValueOrDefault(ForgeMaterial.Iron) != 10)
            { Console.WriteLine($"    20 iron salvaged to {yield.GetValueOrDefault(ForgeMaterial.Iron)}, not 10 (half)"); return false; }
            if (yield.GetValueOrDefault(ForgeMaterial.Leather) != 1)
            { Console.WriteLine($"    3 leather salvaged to {yield.GetValueOrDefault(ForgeMaterial.Leather)}, not 1 (half, rounded down)"); return false; }
            // Copper's half of one rounds to zero, so copper must be missing from the yield
            // entirely rather than present as 0.
            if (yield.ContainsKey(ForgeMaterial.Copper))
            { Console.WriteLine($"    the one block of copper came back as {yield[ForgeMaterial.Copper]}: the floor of one is back"); return false; }

            // `Rows` lists one row per material, including copper, whose row must show Cost 1 and
            // Back 0.
            var rows = Salvage.Rows(sword, 0);
            if (rows.Count != 3 || rows.First(r => r.Material == ForgeMaterial.Copper) is not { Cost: 1, Back: 0 })
            { Console.WriteLine("    the rows are " + string.Join(", ", rows)); return false; }

            // A chest piece made without a blueprint must be refused by `CanSalvage` and produce
            // no yield and no rows.
            var hat = ItemDefinition.NewArmour(EquipSlot.Chest);
            return !Salvage.CanSalvage(hat) && Salvage.Yield(hat, 0).Count == 0 && Salvage.Rows(hat, 0).Count == 0;
        });

        // Salvage halves the bill at the smith's current Forging, not the raw block count.
        failures += Check("what a piece cost is the bench's bill for its drawing at the smith's Forging NOW, and half of THAT comes back: a smith with the whole discount, breaking down two blocks of each of four metals, is handed nothing (the bill was one of each), where half the blocks would have handed back the whole bill", () =>
        {
            var breakdown = ItemDefinition.NewWeapon(Archetype.Sword);
            breakdown.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            // Two blocks each of four metals, one metal per row.
            var bladeWeight = new[] { ForgeMaterial.Stone, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel };
            for (int row = 0; row < bladeWeight.Length; row++)
                for (int column = 0; column < 2; column++)
                    breakdown.Forge.Cells.Add(new ForgeCellData { X = column, Y = row, Material = bladeWeight[row] });

            // The last entry of `ForgingDiscountLevels` is taken as the deepest Forging that earns
            // a discount.
            int smithy = CombatTuning.Current.ForgingDiscountLevels[^1];
            var rows = Salvage.Rows(breakdown, smithy);
            // `BillFor` prices block counts per material at a Forging level. Here it prices two of
            // each metal, and the salvage rows must match it exactly.
            var bill = BenchLedger.BillFor(bladeWeight.ToDictionary(material => material, _ => 2), smithy);

            // At the deepest level each metal must bill exactly one block. A row whose cost
            // disagrees with the ledger also fails.
            if (rows.Any(row => row.Cost != bill.GetValueOrDefault(row.Material)) || bill.Values.Any(blue => blue != 1))
            { Console.WriteLine($"    the rows cost {string.Join(", ", rows)} but the ledger's bill is {string.Join(", ", bill)}"); return false; }
            // Worked: half of a bill of 1, rounded down, is 0, so the deep smith gets an empty
            // yield.
            if (Salvage.Yield(breakdown, smithy).Count != 0)
            { Console.WriteLine($"    a deep smith was handed {string.Join(", ", Salvage.Yield(breakdown, smithy))} for a bill of one of each"); return false; }
            // At Forging 0 the bill is 2 per metal and half of that is 1, so four materials come
            // back with one block each.
            return Salvage.Yield(breakdown, 0).Count == 4 && Salvage.Yield(breakdown, 0).Values.All(blue => blue == 1);
        });

        // Sweeps every Forging from 0 to 99 across a range of drawings. Salvage must never return
        // more than half of a material's bill, and the total returned must always be below the
        // total cost.
        failures += Check("no lap through the bench comes out ahead, at any Forging: for every Forging there is, and every mix of one to nine blocks of one to four materials, what comes back is at most half of each material's bill and strictly less than the bill - a craft-then-salvage loop COSTS materials", () =>
        {
            // Row r of each drawing is made of `backs[r]`, so each row is one material.
            var backs = new[] { ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Leather };
            int checked_ = 0;

            // Worked: 100 Forging levels × 4 material counts × 9 base widths × 3 shapes gives
            // 10,800 drawings.
            for (int forging = 0; forging <= 99; forging++)
            for (int used = 1; used <= 4; used++)
            for (int blocksEach = 1; blocksEach <= 9; blocksEach++)
            for (int shape = 0; shape < 3; shape++)
            {
                var piece = ItemDefinition.NewWeapon(Archetype.Sword);
                piece.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
                for (int row = 0; row < used; row++)
                {
                    // Shape 0 keeps every row at `blocksEach`, shape 1 widens each row by one, and
                    // shape 2 narrows each row by one. For example, width 9 in shape 1 gives row 3
                    // twelve blocks.
                    int last = blocksEach + row * (shape == 2 ? -1 : (shape == 1 ? 1 : 0));
                    // Keeps at least one block per row. Worked: shape 2 with width 1 gives row 3
                    // as 1 − 3 = −2, which becomes 1.
                    int width = Math.Max(1, last);
                    for (int column = 0; column < width; column++)
                        piece.Forge.Cells.Add(new ForgeCellData { X = column, Y = row, Material = backs[row] });
                }

                var rows = Salvage.Rows(piece, forging);
                // Builds the bill from the drawing's own per-material counts at this Forging,
                // independently of `Salvage.Rows`.
                var bill = BenchLedger.BillFor(piece.Forge.Cells.GroupBy(c => c.Material).ToDictionary(g => g.Key, g => g.Count()), forging);
                int cost = bill.Values.Sum();
                int back = rows.Sum(r => r.Back);
                checked_++;

                // Each row must price at the ledger's bill, return no more than half of it rounded
                // down, and return strictly less than it. The totals must also come out behind.
                // Example: bill 3, half 1, so Back must be 0 or 1.
                bool behind = rows.All(r => r.Cost == bill.GetValueOrDefault(r.Material) && r.Back <= r.Cost / 2 && r.Back < r.Cost) && back < cost;
                if (!behind)
                {
                    Console.WriteLine($"    Forging {forging}, {used} materials of {blocksEach}: cost {cost}, back {back} ({string.Join(", ", rows)})");
                    return false;
                }
            }

            Console.WriteLine($"    {checked_} drawings at 100 Forgings, none ahead");
            return true;
        });

        // `SalvageForgingLevel` is the first Forging at which salvage opens. The level below must
        // be closed, and the level itself and the one above must be open.
        failures += Check("salvage opens at the Forging level the ladder promises", () =>
        {
            int open = CombatTuning.Current.SalvageForgingLevel;
            return !Salvage.UnlockedFor(open - 1) && Salvage.UnlockedFor(open) && Salvage.UnlockedFor(open + 1);
        });

        // Breaking a piece down must take it out of the bag and put half its materials in. A piece
        // that would return nothing must be left whole.
        failures += Check("breaking a piece down destroys it and pays for it", () =>
        {
            var player = new Player();
            var item = ItemDefinition.NewWeapon(Archetype.Sword);
            item.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            for (int i = 0; i < FlaxBlockSize; i++)
                item.Forge.Cells.Add(new ForgeCellData { X = i, Y = 0, Material = ForgeMaterial.Iron });

            if (!player.Inventory.TryAdd(item)) return false;
            // `Break` returns how many blocks were bagged and how many could not be. The failure
            // message reads the second as dropped.
            var (returned, lost) = Salvage.Break(player, item);

            if (returned != 6 || lost != 0)
            { Console.WriteLine($"    12 iron came back as {returned} bagged and {lost} dropped, not 6 and 0 (half)"); return false; }
            // The broken piece must be gone from the inventory.
            if (player.Inventory.Contains(item))
            { Console.WriteLine("    the salvaged sword is still in the bag"); return false; }
            if (player.MaterialCount(ForgeMaterial.Iron) != 6)
            { Console.WriteLine($"    the bag holds {player.MaterialCount(ForgeMaterial.Iron)} iron, not 6"); return false; }

            // One block each of copper, iron and steel bills 1 per material, and half of 1 is 0.
            // With nothing to return, the piece must not be destroyed.
            var tiny = ItemDefinition.NewWeapon(Archetype.Dagger);
            tiny.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            tiny.Forge.Cells.Add(new ForgeCellData { X = 0, Y = 0, Material = ForgeMaterial.Copper });
            tiny.Forge.Cells.Add(new ForgeCellData { X = 0, Y = 1, Material = ForgeMaterial.Iron });
            tiny.Forge.Cells.Add(new ForgeCellData { X = 0, Y = 2, Material = ForgeMaterial.Steel });
            if (!player.Inventory.TryAdd(tiny)) return false;
            var (back2, lost2) = Salvage.Break(player, tiny);
            if (back2 != 0 || lost2 != 0 || !player.Inventory.Contains(tiny))
            { Console.WriteLine($"    a piece that gives nothing back was broken down ({back2} bagged, {lost2} dropped, still carried {player.Inventory.Contains(tiny)})"); return false; }
            return true;
        });

        // Salvaging an equipped piece must unequip it first and still pay out.
        failures += Check("salvaging something worn takes it off first", () =>
        {
            var player = new Player();
            var helm = ItemDefinition.NewArmour(EquipSlot.Head);
            helm.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
            // A single row of copper cells along X, `GroundY` of them.
            for (int column = 0; column < GroundY; column++)
                helm.ArmourForge.Cells.Add(new ArmourCellData { X = column, Material = ForgeMaterial.Copper });

            player.Equipment.Equip(helm);
            // `SlotOf` finding the helm proves it is worn before the break.
            if (Salvage.SlotOf(player, helm) is null) return false;

            var (returned, _) = Salvage.Break(player, helm);
            // The check expects 20 back, which the message reads as half of 40.
            if (returned != 20)
            { Console.WriteLine($"    40 copper came back as {returned}, not 20 (half)"); return false; }
            if (player.Equipment.Get(EquipSlot.Head) != null)
            { Console.WriteLine("    the salvaged helmet is still being worn"); return false; }
            return player.MaterialCount(ForgeMaterial.Copper) == 20;
        });

        // Across the four plate slots, armour must strictly rise from brass to iron to steel to
        // skysteel. Loading must then keep a pinned armour number and recompute an unpinned one
        // from the drawing.
        failures += Check("the plate sets climb brass to skysteel in every slot, and weigh more for it", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            string[] material = { "brass", "iron", "steel", "skysteel" };

            foreach (string slot in new[] { "helm", "cuirass", "greaves", "boots" })
            {
                // Starts at 0, so the first metal only needs positive armour, and each later metal
                // must beat the one before.
                float prior = 0f;
                foreach (string metal in material)
                {
                    var piece = db.Find($"{metal}_{slot}");
                    if (piece == null) { Console.WriteLine($"    {metal}_{slot} is missing from the library"); return false; }
                    float armour = piece.Stat(StatKind.Armour);
                    if (armour <= 0f) { Console.WriteLine($"    {metal}_{slot} is worth no armour at all"); return false; }
                    if (armour <= prior) { Console.WriteLine($"    {metal}_{slot} at {armour:0.#} does not beat the metal below it"); return false; }
                    prior = armour;
                }
            }

            string probe = Path.Combine(Path.GetTempPath(), $"belnozo_typed_{Guid.NewGuid()}");
            Directory.CreateDirectory(probe);
            try
            {
                // A pinned 8.7 is the Gamemaker's number and must survive the load untouched.
                var typed = db.Find("brass_helm")!.Clone();
                typed.Id = "typed_probe";
                typed.SetStat(StatKind.Armour, 8.7f);
                typed.Pin(StatKind.Armour);

                // The same 8.7 without a pin stands for a stale stored value. On load it must be
                // replaced by what the drawing computes.
                var stale = db.Find("brass_helm")!.Clone();
                stale.Id = "stale_probe";
                stale.SetStat(StatKind.Armour, 8.7f);

                // A zero armour value on a drawn piece must also be recomputed rather than kept.
                var drawn = db.Find("brass_helm")!.Clone();
                drawn.Id = "drawn_probe";
                drawn.SetStat(StatKind.Armour, 0f);

                var saver = new ItemDatabase(probe, seedDerived: false);
                saver.Save(typed);
                saver.Save(stale);
                saver.Save(drawn);

                // A fresh database reads the three probes back from disk, so any recompute seen is
                // one made by `Load`.
                var back = new ItemDatabase(probe, seedDerived: false);
                back.Load();

                var typedBack = back.Find("typed_probe");
                if (typedBack == null || !Near(typedBack.Stat(StatKind.Armour), 8.7f, 0.01f))
                { Console.WriteLine($"    a PINNED 8.7 armour came back as {typedBack?.Stat(StatKind.Armour):0.##}: the drawing overrode a number somebody pinned"); return false; }
                // The brass helm's armour in the shipped library is the drawing's value that both
                // unpinned probes must come back as.
                float brass = db.Find("brass_helm")!.Stat(StatKind.Armour);

                var staleBack = back.Find("stale_probe");
                if (staleBack == null || Near(staleBack.Stat(StatKind.Armour), 8.7f, 0.01f))
                { Console.WriteLine($"    an unpinned 8.7 on a drawn piece stayed 8.7 rather than becoming the drawing's {brass:0.##} - a rule change would never reach it"); return false; }
                if (!Near(staleBack.Stat(StatKind.Armour), brass, 0.01f))
                { Console.WriteLine($"    an unpinned drawn piece came back as {staleBack.Stat(StatKind.Armour):0.##}, not the drawing's {brass:0.##}"); return false; }

                var drawnBack = back.Find("drawn_probe");
                if (drawnBack == null || !Near(drawnBack.Stat(StatKind.Armour), brass, 0.01f))
                { Console.WriteLine($"    a zero-armour drawing came back as {drawnBack?.Stat(StatKind.Armour):0.##}, not the drawing's {brass:0.##}"); return false; }

                Console.WriteLine($"    a pinned 8.7 stays 8.7; the same number unpinned becomes the drawing's {brass:0.##}");
                return true;
            }
            finally { Directory.Delete(probe, recursive: true); }
        });

        // Armour dropped in tier-5 rings must be forged, with a drawing and positive armour, and
        // some of it must be metal above the ungated tier.
        failures += Check("the deep rings drop armour in their own metal, and it is real forged armour", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            // A fixed seed makes the 200 rolls the same on every run, so a failure can be
            // repeated.
            var rng = new Random(4242);
            int armour = 0, deep = 0;
            for (int i = 0; i < 200; i++)
            {
                // Rolls one item from the library for ring tier 5. Non-armour and empty rolls are
                // skipped.
                var item = LootGenerator.Roll(db, 5, rng, null, null);
                if (item == null || item.Category != ItemCategory.Armour) continue;
                armour++;
                if (item.ArmourForge == null || item.ArmourForge.Cells.Count == 0)
                { Console.WriteLine($"    {item.Name} dropped with no drawing behind it"); return false; }
                if (item.Stat(StatKind.Armour) <= 0f)
                { Console.WriteLine($"    {item.Name} dropped with no armour on it"); return false; }

                // A demanded tier above 0 is counted as deep. At least one such drop is required.
                if (GearTier.Demands(item) is { Item2: > 0 }) deep++;
            }
            if (armour == 0) { Console.WriteLine("    a tier-5 ring dropped no armour at all in 200 rolls"); return false; }
            if (deep == 0) { Console.WriteLine($"    all {armour} tier-5 armour drops were cloth or leather"); return false; }
            return true;
        });

        // Restating armour into steel keeps the drawing's block count, recomputes armour from the
        // drawing, raises it above the original and gives the piece a new id.
        failures += Check("restating armour keeps the drawing and recomputes from it", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            // Takes the first armour piece in the library that has a non-empty drawing.
            var piece = db.All.FirstOrDefault(i => i.Category == ItemCategory.Armour && i.ArmourForge is { Cells.Count: > 0 });
            if (piece == null) return false;

            var kept = ArmourLadder.Restate(piece, ForgeMaterial.Steel);
            if (kept == null) return false;
            if (kept.ArmourForge!.Cells.Count != piece.ArmourForge!.Cells.Count) { Console.WriteLine("    restating changed the number of blocks in the drawing"); return false; }

            // Recomputes armour from the restated blueprint independently and requires the
            // restated stat to match it within 0.01.
            var recomputed = new ArmourForgeDesign(kept.ArmourForge!);
            if (!Near(kept.Stat(StatKind.Armour), recomputed.ComputeArmour(), 0.01f))
            { Console.WriteLine("    the restated piece's armour disagrees with its own drawing"); return false; }
            if (kept.Stat(StatKind.Armour) <= piece.Stat(StatKind.Armour)) return false;
            return kept.Id != piece.Id;
        });

        // Experience from a kill is reduced, but not below a floor, when the fight is out of the
        // player's depth. A single kill never banks more than a fixed fraction of a level.
        failures += Check("a kill out of your depth still pays, but never a whole level", () =>
        {
            var cfg = CombatTuning.Current;

            // Equal second and third arguments pay the full 100.
            int even = Player.XpFromKill(100, 3, 3, 1000);
            if (even != 100) { Console.WriteLine($"    an at-tier kill paid {even}, not the full 100"); return false; }

            // Second and third arguments two apart must pay exactly half, 50 of 100.
            int skilled = Player.XpFromKill(100, 5, 3, 1000);
            if (skilled != 50)
            { Console.WriteLine($"    a kill two tiers up paid {skilled}, not 50"); return false; }

            // A much larger gap must pay the configured floor fraction of 100, rounded.
            int grinding = Player.XpFromKill(100, GroundY, 1, 1000);
            if (grinding != (int)MathF.Round(100f * cfg.OutOfTierXpFloor))
            { Console.WriteLine($"    a kill far above paid {grinding}, not the {cfg.OutOfTierXpFloor:P0} floor"); return false; }

            // An enormous base of 100000 must be capped at `SingleKillXpFraction` of the 1000
            // passed as the last argument, rounded.
            int capped = Player.XpFromKill(100000, 1, 1, 1000);
            if (capped != (int)MathF.Round(1000f * cfg.SingleKillXpFraction)) { Console.WriteLine($"    one kill banked {capped} of a 1000-point level"); return false; }
            return true;
        });

        // A weapon keeps working in a harder ring but wears faster. The multiplier is 1 in rings 1
        // and 2 and 3 in ring 4 for a copper sword.
        failures += Check("old metal in a hard ring still works, it just does not last", () =>
        {
            var weapon = ItemDefinition.NewWeapon(Archetype.Sword);
            weapon.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            weapon.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Copper });

            if (!Near(GearTier.WearMultiplier(weapon, 2), 1f, 0.001f)) return false;
            if (!Near(GearTier.WearMultiplier(weapon, 1), 1f, 0.001f)) return false;

            float hard = GearTier.WearMultiplier(weapon, 4);
            if (!Near(hard, 3f, 0.001f))
            { Console.WriteLine($"    a copper sword in a tier-4 ring wore at x{hard:0.##}, not x3"); return false; }

            // A stock sword with no drawing is expected to wear at 5 in ring 5.
            return Near(GearTier.WearMultiplier(ItemDefinition.NewWeapon(Archetype.Sword), 5), 5f, 0.001f);
        });

        // For every drawn weapon in the library, unpinned attack speed and damage must equal what
        // the drawing computes today, not a number stored with an older rule.
        failures += Check("every drawn weapon's pace follows the curve, not the one it was saved under", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            int checked_ = 0;
            foreach (var saved in db.Weapons)
            {
                var blueprint = saved.Forge;
                // Weapons without a drawing have nothing to recompute from and are skipped.
                if (blueprint?.Cells is not { Count: > 0 }) continue;

                var design = new ForgeDesign(blueprint.Kind, blueprint);
                // Applies the design to a fresh weapon of the same archetype to get today's
                // numbers without touching the stored item.
                var fresh = ItemDefinition.NewWeapon(saved.Archetype);
                design.ApplyTo(fresh);

                // Pinned stats are allowed to differ from the drawing. Only unpinned ones are
                // compared.
                if (!saved.IsPinned(StatKind.AttackSpeed) && !Near(saved.Stat(StatKind.AttackSpeed), fresh.Stat(StatKind.AttackSpeed), 0.01f))
                { Console.WriteLine($"    {saved.Name} swings at {saved.Stat(StatKind.AttackSpeed):0.##}, but its drawing says {fresh.Stat(StatKind.AttackSpeed):0.##}"); return false; }
                if (!saved.IsPinned(StatKind.Damage) && !Near(saved.Stat(StatKind.Damage), fresh.Stat(StatKind.Damage), 0.01f))
                    return false;
                checked_++;
            }
            // Passing with nothing checked would prove nothing, so an empty set fails.
            if (checked_ == 0) { Console.WriteLine("    no drawn weapon in the library to check"); return false; }
            return true;
        });

        // TAKE, through `EquipDirect`, must not put gear the player has not learnt into the hand.
        // The gear goes to the bag instead, and goes into the hand once the lesson is learnt.
        failures += Check("the Gamemaker's TAKE cannot put unlearnt gear on a body", () =>
        {
            var player = new Player();
            var stoneSword = ItemDefinition.NewWeapon(Archetype.Sword);
            stoneSword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            stoneSword.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Stone });
            // A single stone cell must demand the wield rung at tier 1, or the rest of the check
            // tests the wrong gate.
            if (GearTier.Demands(stoneSword) is not (GearUse.Wield, 1)) return false;

            player.EquipDirect(stoneSword);
            if (player.Equipment.MainHand == stoneSword)
            { Console.WriteLine("    TAKE put an unlearnt stone sword straight into the hand"); return false; }
            if (!player.Inventory.Contains(stoneSword))
            { Console.WriteLine("    TAKE refused the sword instead of pocketing it"); return false; }

            // After the lesson, a second stone sword is taken, because the first is now sitting in
            // the bag.
            player.Learn(GearTier.LearnId(GearUse.Wield, 1));
            var learnt = ItemDefinition.NewWeapon(Archetype.Sword);
            learnt.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            learnt.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Stone });
            player.EquipDirect(learnt);
            return player.Equipment.MainHand == learnt;
        });

        // Scrolling the hotbar onto unlearnt gear must empty the hand, raise `Refused`, and leave
        // the previously held sword in the bag.
        failures += Check("scrolling onto unlearnt gear leaves you empty-handed and told why", () =>
        {
            var player = new Player();
            var woodSword = ItemDefinition.NewWeapon(Archetype.Sword);
            woodSword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            woodSword.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Wood });
            var stoneSword = ItemDefinition.NewWeapon(Archetype.Sword);
            stoneSword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            stoneSword.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Stone });
            if (!Fits(player, woodSword) || !Fits(player, stoneSword)) return false;

            // Puts both swords on the bar in cells 0 and 1, so `UseHotbarSlot` can reach them.
            player.Hotbar.Store(0, woodSword);
            player.Hotbar.Store(1, stoneSword);

            player.UseHotbarSlot(0);
            if (player.Equipment.MainHand != woodSword) return false;

            string? said = null;
            // Records the name of any refused item, so a silent refusal can be detected.
            player.Refused += item => said = item.Name;
            player.UseHotbarSlot(1);

            // The hand must be empty, not still holding the wooden sword.
            if (player.Equipment.MainHand != null)
            { Console.WriteLine("    an unlearnt stone sword was still holding the hand after the scroll"); return false; }
            if (said == null)
            { Console.WriteLine("    the refusal was silent"); return false; }
            return player.Inventory.Contains(woodSword);
        });

        // Every `Icon` must draw at least one rectangle and no more than 30. Per the failure text,
        // these are small block icons drawn in many places.
        failures += Check("every chrome icon is drawable, and cheap enough to draw everywhere", () =>
        {
            int total = 0;
            foreach (Icon icon in Enum.GetValues<Icon>())
            {
                int rects = Icons.RectCount(icon);
                if (rects == 0)
                {
                    Console.WriteLine($"    {icon} draws nothing at all");
                    return false;
                }
                if (rects > 30)
                {
                    Console.WriteLine($"    {icon} needs {rects} rectangles - too fussy for a 12x12 block icon");
                    return false;
                }
                total += rects;
            }
            // Prints the icon count, the total rectangles and the average per icon.
            Console.WriteLine($"    {Enum.GetValues<Icon>().Length} icons, {total} rectangles, {(float)total / Enum.GetValues<Icon>().Length:0.#} each");
            return true;
        });

        // Storing a bag item on the bar moves it: the grid count drops, while the inventory still
        // holds it at the bar cell's reserve index.
        failures += Check("dragging to the bar MOVES the thing - it leaves the grid", () =>
        {
            var player = new Player();
            var axe = ItemDefinition.NewWeapon(Archetype.Axe);
            if (!Fits(player, axe)) return false;
            if (player.Inventory.Count != 1) return false;

            if (!player.Hotbar.Store(3, axe)) return false;
            if (player.Hotbar[3] != axe) { Console.WriteLine("    the axe did not arrive on the bar"); return false; }

            if (player.Inventory.Count != 0)
            { Console.WriteLine($"    the grid still holds {player.Inventory.Count} after the move"); return false; }
            // Bar cells are kept in the inventory at `ReserveIndex`. `Contains` still finds the
            // axe there even though `Count` no longer includes it.
            return player.Inventory.Contains(axe)
                && player.Inventory.At(Inventory.ReserveIndex(3)) == axe;
        });

        // Overflow spills onto free bar cells only once the grid is full. Items already on the bar
        // stay put, and `Sort` leaves the bar alone.
        failures += Check("the bar takes the bag's overflow, but never a thing the grid could hold", () =>
        {
            var player = new Player();

            var spear = ItemDefinition.NewWeapon(Archetype.Spear);
            if (!Fits(player, spear) || !player.Hotbar.Store(5, spear)) return false;

            // The spear is on the bar, so 23 daggers leave the grid short of full. No bar cell
            // other than cell 5 may have been used yet.
            for (int i = 0; i < 23; i++)
                if (!Fits(player, ItemDefinition.NewWeapon(Archetype.Dagger))) return false;

            for (int i = 0; i < 6; i++)
            {
                if (i != 5 && player.Hotbar[i] != null)
                { Console.WriteLine($"    something landed in bar cell {i} while the grid still had a square free"); return false; }
            }
            // One more dagger must fit in the grid. The sword after it must then spill onto a free
            // bar cell.
            if (!Fits(player, ItemDefinition.NewWeapon(Archetype.Dagger))) return false;
            if (!Fits(player, ItemDefinition.NewWeapon(Archetype.Sword)))
            { Console.WriteLine("    a full grid refused an item with empty bar cells under it"); return false; }
            if (player.Hotbar[5] != spear)
            { Console.WriteLine("    the overflow displaced the spear on the bar"); return false; }

            // Fills the rest of the grid and bar until the inventory reports full. After that, one
            // more item must be refused.
            while (!player.Inventory.IsFull)
                if (!Fits(player, ItemDefinition.NewWeapon(Archetype.Dagger))) return false;
            if (Fits(player, ItemDefinition.NewWeapon(Archetype.Sword)))
            { Console.WriteLine("    a bag AND bar with nothing free still accepted an item"); return false; }

            if (player.Hotbar[5] != spear)
            { Console.WriteLine("    something displaced the spear on the bar"); return false; }

            // Sorting the bag must not pull the spear off bar cell 5.
            player.Inventory.Sort();
            if (player.Hotbar[5] != spear)
            { Console.WriteLine("    SORT tidied the hotbar into the bag"); return false; }
            return true;
        });

        // Drawing a weapon from the bar keeps its bar cell, but wearing armour that was on the bar
        // clears its cell.
        failures += Check("the weapon in your hand keeps its slot; armour worn from the bar leaves it", () =>
        {
            var player = new Player();
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            var helm = ItemDefinition.NewArmour(EquipSlot.Head);
            if (!Fits(player, sword) || !Fits(player, helm)) return false;

            if (!player.Hotbar.Store(0, sword) || !player.Hotbar.Store(1, helm)) return false;

            player.UseHotbarSlot(0);
            if (player.Equipment.MainHand != sword) return false;
            if (player.Hotbar[0] != sword)
            { Console.WriteLine("    the bar emptied when the sword was drawn"); return false; }

            player.UseHotbarSlot(1);
            // Puts the helm on through `EquipFromInventory` after the bar press. The check then
            // requires the helm on the head and its bar cell emptied.
            player.EquipFromInventory(helm);
            if (player.Equipment.Get(EquipSlot.Head) != helm) return false;
            if (player.Hotbar[1] != null)
            { Console.WriteLine("    the worn helmet is still sitting on the bar"); return false; }
            return true;
        });

        // While a sword is held and outside the bag, a bar shortcut to it must not stop it being
        // stowed back into the bag.
        failures += Check("the held weapon can never lose its only handle in the bag screen", () =>
        {
            var player = new Player();
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            sword.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Wood });
            if (!Fits(player, sword)) return false;

            if (!player.EquipFromInventory(sword)) return false;
            if (player.Inventory.Contains(sword))
            { Console.WriteLine("    equipping left the sword in the bag, so this check proves nothing"); return false; }

            // Puts the equipped sword on bar cell 0 even though it is not in the bag. Stowing
            // afterwards must still land it in the bag.
            player.Hotbar.Store(0, sword);
            if (!player.UnequipToInventory(EquipSlot.MainHand)) return false;
            if (!player.Inventory.Contains(sword))
            { Console.WriteLine("    stowing the held weapon did not put it in the bag"); return false; }
            return player.Equipment.MainHand == null;
        });

        // Stowing the held weapon into a full bag must fail, leaving the sword in hand so the
        // shortcut is not lost.
        failures += Check("a full bag refuses to stow, so the shortcut has to survive", () =>
        {
            var player = new Player();
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            if (!Fits(player, sword) || !player.EquipFromInventory(sword)) return false;
            while (!player.Inventory.IsFull)
                if (!Fits(player, ItemDefinition.NewWeapon(Archetype.Dagger))) return false;
            if (!player.Inventory.IsFull) return false;

            if (player.UnequipToInventory(EquipSlot.MainHand))
            { Console.WriteLine("    a full bag accepted the stow anyway"); return false; }
            return player.Equipment.MainHand == sword;
        });

        // The library must hold weapons made only of ungated material, at least one of them
        // allowed in ring 1. Wood must be tier 0, and stone and leather tier 1.
        failures += Check("a new character is handed a weapon the gate will let them hold", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            // A null `Demands` means no rung is needed to use the weapon.
            var all = db.Weapons.Where(w => GearTier.Demands(w) is null).ToList();
            if (all.Count == 0) { Console.WriteLine("    no weapon in the library is made only of free material"); return false; }

            if (!all.Any(w => RingGear.Allowed(w, 1))) { Console.WriteLine("    no ungated weapon belongs in the first ring"); return false; }
            return GearTier.Of(ForgeMaterial.Wood) == 0 && GearTier.Of(ForgeMaterial.Stone) == 1 && GearTier.Of(ForgeMaterial.Leather) == 1;
        });

        // Each `BlueprintKind` must have a "post_" asset in the library that gives that kind, is
        // flagged as a post, has cells and is filed under "SPECIALS".
        failures += Check("every blueprint post exists, gives its own kind, and sits on the Gamemaker's shelf", () =>
        {
            var db = new AssetDatabase(Paths.AssetDesigns);
            db.Load();
            foreach (var kind in Enum.GetValues<BlueprintKind>())
            {
                // The asset name is "post_" followed by `Blueprints.Value` for the kind.
                string name = "post_" + Blueprints.Value(kind);
                var post = db.Find(name);
                if (post is null) { Console.WriteLine($"    no {name} asset to place"); return false; }
                if (Blueprints.KindOf(post.Gives) != kind)
                { Console.WriteLine($"    {name} gives '{post.Gives}', not {kind}"); return false; }
                if (!post.IsPost || post.Cells.Count == 0) return false;
                if (AssetCatalogue.CategoryOf(post) != "SPECIALS")
                { Console.WriteLine($"    {name} files under {AssetCatalogue.CategoryOf(post)}, not SPECIALS"); return false; }
            }
            return true;
        });

        // `Blocked` must name the missing craft first ("SWORD"), then the Forging shortfall once
        // the craft is learnt, then nothing once Forging is deep enough. A wooden sword must never
        // be blocked.
        failures += Check("a blueprint you cannot build yet is shown with the lesson it needs", () =>
        {
            var player = new Player();
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            sword.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Copper });

            try
            {
                // The check opens a player session because `Blocked` is checked against the player
                // at the bench. The check after this one expects no block when no session is open.
                BenchSession.Open(BenchKind.Weapon, player);

                string? untrained = Blueprints.Blocked(sword);
                if (untrained is null)
                { Console.WriteLine("    an untrained copper sword reported nothing in the way"); return false; }
                if (!untrained.Contains("SWORD", StringComparison.OrdinalIgnoreCase))
                { Console.WriteLine($"    the reason given was '{untrained}', which does not name the craft"); return false; }

                // Learns the sword craft, so the remaining reason must switch to a Forging one.
                player.Learn(Trainings.For(ForgeWeaponKind.Sword));
                string? trained = Blueprints.Blocked(sword);
                if (trained is null) return false;
                if (!trained.Contains("FORGING", StringComparison.OrdinalIgnoreCase))
                { Console.WriteLine($"    with the craft learnt the reason became '{trained}', not a Forging one"); return false; }

                // Raising Forging to `GroundY` must clear the last reason for a copper sword.
                player.Attributes.SetSkillLevel(Attribute.Forging, GroundY);
                string? deep = Blueprints.Blocked(sword);
                if (deep is not null)
                { Console.WriteLine($"    a trained smith deep enough for copper was still refused: {deep}"); return false; }

                var wooden = ItemDefinition.NewWeapon(Archetype.Sword);
                wooden.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
                wooden.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Wood });
                return Blueprints.Blocked(wooden) is null;
            }
            finally { BenchSession.Close(); }
        });

        // With no bench session open, as when the Gamemaker edits, even a skysteel helm must
        // report nothing blocking it.
        failures += Check("the Gamemaker is never told a design needs a lesson", () =>
        {
            BenchSession.Close();
            var helm = ItemDefinition.NewArmour(EquipSlot.Head);
            helm.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
            helm.ArmourForge.Cells.Add(new ArmourCellData { Material = ForgeMaterial.Skysteel });
            return Blueprints.Blocked(helm) is null;
        });

        // Blueprint posts hand out sword designs allowed in the ring, each at most once per shelf,
        // and give nothing once the eligible designs are used up.
        failures += Check("a post gives what its ring allows, never twice, and says so when it is out", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            // The shelf lives in a GUID-named temp directory. Its `Directory` is deleted in the
            // `finally`.
            var shelf = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo-blueprint-" + Guid.NewGuid().ToString("N")), seedDerived: true);
            try
            {
                // `Eligible` lists the sword designs a post in ring 1 or ring 5 may give. Ring 5
                // must offer strictly more than ring 1.
                var firstRing = Blueprints.Eligible(db.All, BlueprintKind.Sword, 1);
                var fifthRing = Blueprints.Eligible(db.All, BlueprintKind.Sword, 5);
                if (firstRing.Count == 0)
                { Console.WriteLine("    the first ring has no sword design to hand out at all"); return false; }
                foreach (var design in firstRing)
                {
                    if (!RingGear.Allowed(design, 1))
                    { Console.WriteLine($"    {design.Id} is offered in ring 1 but does not belong there"); return false; }
                }
                if (fifthRing.Count <= firstRing.Count)
                { Console.WriteLine($"    ring 5 offers {fifthRing.Count} swords and ring 1 offers {firstRing.Count}"); return false; }

                var handed = new HashSet<string>();
                // Picks and grants until `Pick` returns null. A repeated id means a design was
                // handed out twice.
                while (true)
                {
                    var pick = Blueprints.Pick(db.All, shelf, BlueprintKind.Sword, 1);
                    if (pick == null) break;
                    if (!handed.Add(pick.Id))
                    { Console.WriteLine($"    {pick.Id} was handed out twice"); return false; }
                    Blueprints.Grant(shelf, pick);
                }
                // The number handed out must equal the number eligible for ring 1, neither fewer
                // nor more.
                if (handed.Count != firstRing.Count)
                { Console.WriteLine($"    handed out {handed.Count} of the {firstRing.Count} the ring allows"); return false; }
                return Blueprints.Pick(db.All, shelf, BlueprintKind.Sword, 1) == null;
            }
            finally
            {
                // Cleanup errors are ignored, so a locked or missing directory cannot turn a
                // passing check into an exception.
                try { Directory.Delete(shelf.Directory, recursive: true); } catch { }
            }
        });

        // A design granted from a post must be readable by a separate database over the same
        // directory. That directory must hold only that design, with no seeded material items.
        failures += Check("a blueprint taken from a post is on the shelf the bench reads", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-shelf-" + Guid.NewGuid().ToString("N"));
            try
            {
                var library = new ItemDatabase(Paths.Items, seedDerived: true);
                library.Load();
                // An unseeded shelf, so the directory starts with nothing but what `Grant` writes.
                var shelf = new ItemDatabase(dir, seedDerived: false);
                var pick = Blueprints.Pick(library.All, shelf, BlueprintKind.Helmet, 1);
                if (pick == null)
                { Console.WriteLine("    the first ring has no helm design to hand out"); return false; }
                Blueprints.Grant(shelf, pick);

                // A second instance reads the directory fresh, the way the bench would.
                var bench = new ItemDatabase(dir, seedDerived: false);
                bench.Load();
                if (bench.Find(pick.Id) == null)
                { Console.WriteLine($"    {pick.Id} was granted but the bench cannot see it"); return false; }
                if (bench.All.Count(i => i.ArmourForge != null) == 0)
                { Console.WriteLine("    the shelf holds the item but nothing the forge would list"); return false; }
                if (bench.All.Any(i => i.Category == ItemCategory.Material))
                { Console.WriteLine("    the player's shelf was seeded with material items"); return false; }
                // The shelf must hold exactly one item: the granted helm.
                return bench.All.Count == 1;
            }
            finally
            {
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        });

        // `PostKeeper` marks a post position as read once. A nearby position counts as the same
        // post, and the marks survive a capture and restore.
        failures += Check("a post is spent for good, and a rebuilt point of interest does not refill it", () =>
        {
            var keeper = new PostKeeper();
            var spot = new System.Numerics.Vector3(120.4f, 64.2f, -33.7f);
            if (keeper.WasRead(spot)) return false;
            // `MarkRead` returns true the first time and false once the spot is already marked.
            if (!keeper.MarkRead(spot)) return false;
            if (!keeper.WasRead(spot)) return false;
            if (keeper.MarkRead(spot)) return false;
            // A point a few tenths away on each axis must count as the same post, so a rebuilt
            // point of interest at almost the same place stays spent.
            if (!keeper.WasRead(new System.Numerics.Vector3(120.1f, 64.4f, -33.9f))) return false;

            var lines = new List<string>();
            // Writes the marks as lines and restores them into a new keeper, which must hold
            // exactly the one spot.
            keeper.CaptureTo(lines);
            var restored = new PostKeeper();
            restored.RestoreFrom(lines);
            return restored.WasRead(spot) && restored.Count == 1;
        });

        // Tier 0 is known from the start for both wear and wield. A post may offer only the next
        // unlearnt wear rung, and wear and wield are learnt separately.
        failures += Check("gear tiers are learnt in order, and a post with nothing to give says nothing", () =>
        {
            var player = new Player();
            if (!GearTier.Knows(player, GearUse.Wear, 0)) return false;
            if (!GearTier.Knows(player, GearUse.Wield, 0)) return false;
            if (GearTier.Knows(player, GearUse.Wield, 1)) return false;
            // With only tier 0 known, tiers 4 and 2 must not be offered, and tier 1 must be.
            if (GearTier.MayLearn(player, GearUse.Wear, 4))
            { Console.WriteLine("    a steel post offered itself to somebody who has not learnt iron"); return false; }
            if (GearTier.MayLearn(player, GearUse.Wear, 2)) return false;
            if (!GearTier.MayLearn(player, GearUse.Wear, 1)) return false;

            player.Learn(GearTier.LearnId(GearUse.Wear, 1));
            if (!GearTier.MayLearn(player, GearUse.Wear, 2)) return false;
            player.Learn(GearTier.LearnId(GearUse.Wear, 2));
            // Once tier 2 is learnt it must stop being offered, and tier 3 becomes next.
            if (GearTier.MayLearn(player, GearUse.Wear, 2))
            { Console.WriteLine("    a post kept offering a lesson already learnt"); return false; }
            if (!GearTier.MayLearn(player, GearUse.Wear, 3)) return false;
            // Learning wear rungs must not teach wield rungs.
            return !GearTier.Knows(player, GearUse.Wield, 2);
        });

        // Under the gate, plain linen is never refused and iron is refused until taught. The check
        // then requires the iron helm to go on once the rung it demands is learnt.
        failures += Check("the tier gate refuses unlearnt metal and lets plain gear through", () =>
        {
            CombatConfig saved = CombatTuning.Swap(new CombatConfig { EquipTierGate = true });
            try
            {
                var player = new Player();
                var iron = ItemDefinition.NewArmour(EquipSlot.Head);
                iron.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
                iron.ArmourForge.Cells.Add(new ArmourCellData { Material = ForgeMaterial.Iron });
                var linen = ItemDefinition.NewArmour(EquipSlot.Head);
                linen.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
                linen.ArmourForge.Cells.Add(new ArmourCellData { Material = ForgeMaterial.LinenCream });
                if (!Fits(player, linen) || !Fits(player, iron)) return false;

                if (!player.EquipFromInventory(linen))
                { Console.WriteLine("    a linen cap was refused, and plain cloth is never gated"); return false; }
                if (player.EquipFromInventory(iron))
                { Console.WriteLine("    an iron helm went on without the lesson that gates it"); return false; }

                // Adding a steel cell must raise the helm's demand to tier 4.
                iron.ArmourForge.Cells.Add(new ArmourCellData { X = 1, Material = ForgeMaterial.Steel });
                if (GearTier.Demands(iron) is not { Item2: 4 }) return false;
                // Learns only wear rung 4, not rungs 1 to 3. Equipping then depends only on the
                // rung the helm demands.
                player.Learn(GearTier.LearnId(GearUse.Wear, 4));
                return player.EquipFromInventory(iron);
            }
            finally { CombatTuning.Swap(saved); }
        });

        // If the shipped combat.json exists, its `EquipTierGate` must match the `CombatConfig`
        // default.
        failures += Check("the gate the game SHIPS with is the gate the code intends", () =>
        {
            string path = Path.Combine(Paths.ContentRoot, "combat.json");
            // With no shipped combat.json there is nothing to compare, so the check passes.
            if (!File.Exists(path)) return true;
            // Reads the JSON case-insensitively and skips comments, so a commented, camel-cased
            // file still parses.
            var shipped = JsonSerializer.Deserialize<CombatConfig>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
            if (shipped == null)
            { Console.WriteLine("    the shipped combat.json does not parse"); return false; }
            if (shipped.EquipTierGate != new CombatConfig().EquipTierGate)
            { Console.WriteLine($"    combat.json ships equipTierGate={shipped.EquipTierGate}, but the code intends {new CombatConfig().EquipTierGate}"); return false; }
            return true;
        });

        // The gate must default to on. With it on, a skysteel helm is neither known nor allowed.
        // Switched off, it is allowed while still not known.
        failures += Check("the gate ships ON, now that every village teaches it", () =>
        {
            if (!new CombatConfig().EquipTierGate)
            { Console.WriteLine("    the tier gate ships switched off"); return false; }
            var player = new Player();
            var helm = ItemDefinition.NewArmour(EquipSlot.Head);
            helm.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
            helm.ArmourForge.Cells.Add(new ArmourCellData { Material = ForgeMaterial.Skysteel });
            // `MayUse` is checked alongside `Allows`: with the gate on, both must refuse an
            // untaught player.
            if (GearTier.MayUse(player, helm) || GearTier.Allows(player, helm)) return false;

            CombatConfig saved = CombatTuning.Swap(new CombatConfig { EquipTierGate = false });
            try
            {
                // With the gate off, `Allows` must let the helm through while `MayUse` still
                // reports it unlearnt. The gate switch only affects `Allows`.
                return !GearTier.MayUse(player, helm) && GearTier.Allows(player, helm);
            }
            finally { CombatTuning.Swap(saved); }
        });

        // The brush lets a player draw more cells than they hold. The ledger then reads short, and
        // nothing is taken from the bag until the piece is made.
        failures += Check("a player may draw past their materials, and the bench says so", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Iron, 3);
            BenchSession.Open(BenchKind.Weapon, player);
            var design = new ForgeDesign(ForgeWeaponKind.Sword);
            // Draws in the column next to `CoreColumn`, up rows 0 to 3.
            int column = design.CoreColumn + 1;
            for (int y = 0; y < 3; y++)
            {
                if (!design.TryPlace(column, y, ForgeLayer.Middle, ForgeMaterial.Iron))
                { Console.WriteLine($"    refused unit {y + 1} of 3 that the player was holding"); return false; }
            }
            // The fourth iron cell is one more than the player holds. It must still be placed,
            // leaving the ledger to report short.
            if (!design.TryPlace(column, 3, ForgeLayer.Middle, ForgeMaterial.Iron))
            { Console.WriteLine("    the brush refused a fourth cell instead of flagging it"); return false; }

            // Tallies the materials of every filled cell, the fourth tuple item of `FilledCells`,
            // into the session ledger.
            BenchSession.Tally(design.FilledCells().Select(c => c.Item4));
            if (!BenchSession.Ledger!.Short)
            { Console.WriteLine("    four cells drawn against three units did not read as short"); return false; }
            // Tallying must not spend: the bag still holds all 3 iron.
            if (player.MaterialCount(ForgeMaterial.Iron) != 3)
            { Console.WriteLine("    reserving took iron out of the bag before it was made"); return false; }
            BenchSession.Close();
            return true;
        });

        // Erasing a cell frees its unit: three stone cells against two held reads short, and
        // erasing one clears that.
        failures += Check("rubbing a cell out gives its unit back", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Stone, 2);
            BenchSession.Open(BenchKind.Carpenter, player);
            var design = new AssetDesign();
            design.Paint(16, 0, 16, BlockType.Stone);
            design.Paint(17, 0, 16, BlockType.Stone);
            // `Tally` recounts the whole design each time, so the later tallies replace this count
            // rather than add to it.
            BenchSession.Tally(design.Cells.Values);
            design.Paint(18, 0, 16, BlockType.Stone);
            BenchSession.Tally(design.Cells.Values);
            if (!BenchSession.Ledger!.Short)
            { Console.WriteLine("    three cells drawn against two units did not read as short"); return false; }

            // After erasing, the recount is back to two cells, which two held stone covers.
            design.Erase(18, 0, 16);
            BenchSession.Tally(design.Cells.Values);
            if (BenchSession.Ledger!.Short)
            { Console.WriteLine("    erasing the cell that overdrew did not clear the warning"); return false; }
            BenchSession.Close();
            return true;
        });

        // `Spend` takes exactly the bill from the bag, and calling it again for the same design
        // takes nothing more.
        failures += Check("forging takes exactly the bill, and only once", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Wood, 10);
            player.GiveMaterial(ForgeMaterial.Iron, 4);
            BenchSession.Open(BenchKind.Weapon, player);
            // Bills 3 wood and 2 iron.
            BenchSession.Tally(new[] { ForgeMaterial.Wood, ForgeMaterial.Wood, ForgeMaterial.Wood, ForgeMaterial.Iron, ForgeMaterial.Iron });
            if (!BenchSession.Ledger!.Spend(player)) return false;
            // Worked: 10 − 3 = 7 wood and 4 − 2 = 2 iron.
            if (player.MaterialCount(ForgeMaterial.Wood) != 7 || player.MaterialCount(ForgeMaterial.Iron) != 2)
            { Console.WriteLine($"    left holding {player.MaterialCount(ForgeMaterial.Wood)} wood and {player.MaterialCount(ForgeMaterial.Iron)} iron, wanted 7 and 2"); return false; }

            // A second `Spend` on the same tally must leave the bag unchanged.
            BenchSession.Ledger!.Spend(player);
            if (player.MaterialCount(ForgeMaterial.Wood) != 7)
            { Console.WriteLine("    forging a second time charged for the same design again"); return false; }
            BenchSession.Close();
            return true;
        });

        // A bill the bag cannot cover must be refused as a whole, with nothing taken, including
        // the wood that could have been paid.
        failures += Check("a bill bigger than the bag is refused whole", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Wood, 2);
            player.GiveMaterial(ForgeMaterial.Iron, 1);
            BenchSession.Open(BenchKind.Weapon, player);
            // Wants 2 wood, which is held, and 2 iron, of which only 1 is held.
            BenchSession.Tally(new[] { ForgeMaterial.Wood, ForgeMaterial.Wood, ForgeMaterial.Iron, ForgeMaterial.Iron });
            if (!BenchSession.Ledger!.Short)
            { Console.WriteLine("    two iron wanted against one held did not read as short"); return false; }
            if (BenchSession.Ledger!.Spend(player))
            { Console.WriteLine("    a bill the player could not pay went through"); return false; }
            if (player.MaterialCount(ForgeMaterial.Wood) != 2)
            { Console.WriteLine("    a refused bill still took the wood"); return false; }
            BenchSession.Close();
            return true;
        });

        // Leaving a bench sends a player back to the world and the Gamemaker back to the Portal.
        // If a save already closed a player's bench, nothing more is done.
        failures += Check("leaving a bench takes a player to the world and the Gamemaker to the Portal, even when a save closed it first", () =>
        {
            // `ForgeExitFor(true)` is the player's own bench and must lead to the world; false
            // must lead to the Portal.
            if (Game.ForgeExitFor(true) != Game.ForgeExit.World)
            { Console.WriteLine("    a player's own bench sent them to the Portal"); return false; }
            if (Game.ForgeExitFor(false) != Game.ForgeExit.Portal)
            { Console.WriteLine("    the Gamemaker's BACK did not return to the Portal"); return false; }
            // The second argument of `MoveFor` says whether the bench screen is still open. A
            // world exit with it already closed must do nothing.
            if (Game.MoveFor(Game.ForgeExit.World, false) != Game.ForgeMove.Nothing)
            { Console.WriteLine("    a bench the save had already closed was sent somewhere"); return false; }
            if (Game.MoveFor(Game.ForgeExit.World, true) != Game.ForgeMove.CloseScreen)
            { Console.WriteLine("    a player's bench still open was not closed"); return false; }
            if (Game.MoveFor(Game.ForgeExit.Portal, false) != Game.ForgeMove.OpenPortal)
            { Console.WriteLine("    the Gamemaker was not returned to the Portal"); return false; }
            return true;
        });

        // With no bench session open, taking any material or block succeeds and the ledger never
        // reads short. This is how the Gamemaker builds without paying.
        failures += Check("the Gamemaker pays nothing", () =>
        {
            BenchSession.Close();
            if (BenchSession.Active) return false;
            // `Take` has a material overload and a block overload. Both must succeed with no
            // session.
            if (!BenchSession.Take(ForgeMaterial.Steel)) return false;
            if (!BenchSession.Take(BlockType.ForgeSteel)) return false;
            if (BenchSession.Ledger!.Short) return false;
            return true;
        });

        // Editing a piece the player already owns bills only the blocks added beyond the baseline.
        failures += Check("modifying bills only for what is added", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Wood, 5);
            BenchSession.Open(BenchKind.Weapon, player);
            var iron = Enumerable.Repeat(ForgeMaterial.Iron, 10).ToList();
            BenchSession.Tally(iron);
            // `TakeBaseline` records the current tally as already owned, so the 10 iron count as
            // paid for.
            BenchSession.TakeBaseline();
            if (BenchSession.Ledger!.Short)
            { Console.WriteLine("    a thing they already own read as unaffordable"); return false; }

            // The new tally adds 2 wood to the same 10 iron, so iron must cost 0 and wood 2.
            BenchSession.Tally([.. iron, ForgeMaterial.Wood, ForgeMaterial.Wood]);
            if (BenchSession.Ledger!.Cost(ForgeMaterial.Iron) != 0)
            { Console.WriteLine("    charged for iron that was already in the sword"); return false; }
            if (BenchSession.Ledger!.Cost(ForgeMaterial.Wood) != 2)
            { Console.WriteLine($"    wood cost {BenchSession.Ledger!.Cost(ForgeMaterial.Wood)}, wanted 2"); return false; }
            if (!BenchSession.Ledger!.Spend(player)) return false;
            // Worked: 5 wood held − 2 added = 3 left after `Spend`.
            if (player.MaterialCount(ForgeMaterial.Wood) != 3)
            { Console.WriteLine("    the bag did not lose exactly the two blocks added"); return false; }
            BenchSession.Close();
            return true;
        });

        // Blocks removed from an owned piece become scrap on the bench and are never paid back
        // into the bag.
        failures += Check("material cut off a thing becomes scrap, not bag", () =>
        {
            var player = new Player();
            player.GiveMaterial(ForgeMaterial.Wood, 1);
            BenchSession.Open(BenchKind.Weapon, player);
            BenchSession.Tally(Enumerable.Repeat(ForgeMaterial.Iron, 6));
            BenchSession.TakeBaseline();
            BenchSession.Tally(Enumerable.Repeat(ForgeMaterial.Iron, 2));
            // Worked: a 6-iron baseline tallied down to 2 leaves 6 − 2 = 4 spare.
            if (BenchSession.Ledger!.Spare(ForgeMaterial.Iron) != 4)
            { Console.WriteLine($"    scrap read {BenchSession.Ledger!.Spare(ForgeMaterial.Iron)}, wanted 4"); return false; }
            if (!BenchSession.HasScrap)
            { Console.WriteLine("    four blocks on the bench did not raise the warning"); return false; }
            BenchSession.Ledger!.Spend(player);
            // The player held no iron, so any iron after `Spend` would be cut-off scrap paid into
            // the bag.
            if (player.MaterialCount(ForgeMaterial.Iron) != 0)
            { Console.WriteLine("    cut-off iron was paid into the player's bag"); return false; }
            BenchSession.Close();
            return true;
        });

        // Restoring cut-off blocks draws on the scrap first: it clears the scrap warning and bills
        // nothing.
        failures += Check("putting the scrap back costs nothing and clears the warning", () =>
        {
            var player = new Player();
            BenchSession.Open(BenchKind.Weapon, player);
            BenchSession.Tally(Enumerable.Repeat(ForgeMaterial.Iron, 6));
            BenchSession.TakeBaseline();
            BenchSession.Tally(Enumerable.Repeat(ForgeMaterial.Iron, 3));
            if (!BenchSession.HasScrap) return false;

            // Back to the 6-iron baseline, so there is no scrap and nothing new to pay for.
            BenchSession.Tally(Enumerable.Repeat(ForgeMaterial.Iron, 6));
            if (BenchSession.HasScrap)
            { Console.WriteLine("    putting the metal back left the warning up"); return false; }
            if (BenchSession.Ledger!.Short || BenchSession.Ledger!.Cost(ForgeMaterial.Iron) != 0)
            { Console.WriteLine("    charged for putting back metal that came off it"); return false; }
            BenchSession.Close();
            return true;
        });

        // Many weak cells must not outweigh fewer strong ones: 200 wood cells must deal less
        // damage than `GroundY` iron cells.
        failures += Check("a big wooden club loses to a small iron sword", () =>
        {
            var club = new ForgeDesign(ForgeWeaponKind.Sword);
            Fill(club, ForgeMaterial.Wood, 200);
            var sword = new ForgeDesign(ForgeWeaponKind.Sword);
            Fill(sword, ForgeMaterial.Iron, GroundY);
            float clubDamage = club.ComputeDamage();
            float swordDamage = sword.ComputeDamage();
            if (swordDamage > clubDamage) return true;
            Console.WriteLine($"    club {clubDamage:0.#} ({club.BlockCount()} cells) beat sword {swordDamage:0.#} ({sword.BlockCount()} cells)");
            return false;
        });

        // A sword mixing four materials must out-damage a sword made entirely of any one of them,
        // with the same number of blade cells.
        failures += Check("four materials beat the same weapon in any one of them", () =>
        {
            var materials = new[] { ForgeMaterial.Steel, ForgeMaterial.Iron, ForgeMaterial.Copper, ForgeMaterial.Wood };
            var mixed = new ForgeDesign(ForgeWeaponKind.Sword);
            foreach (var material in materials) Fill(mixed, material, FlaxBlockSize);
            // `Blade` counts the mixed sword's blade cells. Each pure sword is filled to that same
            // count so the comparison is fair.
            int blade = Blade(mixed);
            foreach (var material in materials)
            {
                var pure = new ForgeDesign(ForgeWeaponKind.Sword);
                Fill(pure, material, blade);
                // If `Fill` cannot reach the same blade count in a pure material, the comparison
                // would be unfair, so the check fails instead.
                if (Blade(pure) != blade)
                { Console.WriteLine($"    could not build a fair {material} sword: {Blade(pure)} blade cells against {blade}"); return false; }
                if (!(mixed.ComputeDamage() > pure.ComputeDamage()))
                { Console.WriteLine($"    mixed {mixed.ComputeDamage():0.#} did not beat pure {material} {pure.ComputeDamage():0.#} over {blade} blade cells"); return false; }
            }
            return true;
        });

        // Adds the guard checks' failures into the bench total.
        failures += RunGuardChecks();

        // Every forge material has a sellable item in the library that reads back as that
        // material. Prices must rise strictly from wood to stone, copper, iron and steel.
        failures += Check("every material is a thing a player can hold and buy", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            // `EnsureMaterialItems` is called before the lookups, so the check covers material
            // items the library supplies itself as well as those in files.
            db.EnsureMaterialItems();
            foreach (ForgeMaterial material in Enum.GetValues<ForgeMaterial>())
            {
                var item = db.Find(ItemDefinition.MaterialId(material));
                if (item == null)
                { Console.WriteLine($"    {material} is not a thing anybody can pick up"); return false; }
                if (item.Price <= 0)
                { Console.WriteLine($"    {material} has no price, so a shop gives it away"); return false; }
                // `RingGear.MaterialOf` on the material's own item must return that same material.
                if (RingGear.MaterialOf(item) != material)
                { Console.WriteLine($"    a stack of {material} does not read as {material}"); return false; }
            }
            var ladder = new[] { ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel };
            for (int i = 1; i < ladder.Length; i++)
            {
                // Each adjacent pair on the ladder is compared, so one out-of-order price fails
                // the check.
                int cheaper = db.Find(ItemDefinition.MaterialId(ladder[i - 1]))!.Price;
                int dearer = db.Find(ItemDefinition.MaterialId(ladder[i]))!.Price;
                if (dearer <= cheaper)
                { Console.WriteLine($"    {ladder[i]} at {dearer} is not dearer than {ladder[i - 1]} at {cheaper}"); return false; }
            }
            return true;
        });

        // Every item filed as a material must be a coin, a seed or a known forge material id.
        failures += Check("every resource in the library is one the game knows", () =>
        {
            var db = new ItemDatabase(Paths.Items, seedDerived: true);
            db.Load();
            var known = Enum.GetValues<ForgeMaterial>().Select(m => ItemDefinition.MaterialId(m)).ToHashSet();
            foreach (var item in db.All.Where(i => i.Category == ItemCategory.Material))
            {
                // An item passes if any one test accepts it: coin id, a seed known to
                // `Farm.OfSeed`, or a material id built from the enum.
                if (!Coins.Is(item.Id) && Farm.OfSeed(item) is null && !known.Contains(item.Id))
                { Console.WriteLine($"    '{item.Name}' calls itself a resource, but no material is {item.Id}"); return false; }
            }
            return true;
        });

        // Every material must be drawn as a block other than `Air`, and no two materials may share
        // a block.
        failures += Check("every material knows what it looks like", () =>
        {
            foreach (ForgeMaterial material in Enum.GetValues<ForgeMaterial>())
            {
                if (ForgeMaterials.Get(material).Block == BlockType.Air)
                { Console.WriteLine($"    {material} has no block to be drawn from"); return false; }
            }
            var drawnAs = new Dictionary<BlockType, ForgeMaterial>();
            foreach (ForgeMaterial material in Enum.GetValues<ForgeMaterial>())
            {
                BlockType block = ForgeMaterials.Get(material).Block;
                // `TryAdd` fails on a block already claimed, which names both materials drawn as
                // it.
                if (!drawnAs.TryAdd(block, material))
                { Console.WriteLine($"    {material} and {drawnAs[block]} are both drawn as {block}"); return false; }
            }
            return true;
        });

        // The hanging map must be in the asset library, authored from Y 0, with `MountCells` of at
        // least 8.
        failures += Check("a hanging map hangs", () =>
        {
            var db = new AssetDatabase(Paths.AssetDesigns);
            db.Load();
            // `Ensure` is called before the lookup, so the map is found even when the library
            // files lack it.
            WallMap.Ensure(db);
            var map = db.Find("wall_map");
            if (map == null)
            { Console.WriteLine("    the hanging map is not in the asset library"); return false; }
            if (map.Cells.Count > 0 && map.Cells.Min(c => c.Y) != 0)
            { Console.WriteLine($"    the map is not authored from zero - lowest cell at {map.Cells.Min(c => c.Y)}"); return false; }
            if (map.MountCells < 8)
            { Console.WriteLine($"    the map mounts at {map.MountCells} cells - that is floor level, not a wall"); return false; }
            return true;
        });

        // Reading a chart reveals exactly the unseen squares it offered, then offers nothing. A
        // chart read a second time opens nothing.
        failures += Check("a read chart stops asking to be read", () =>
        {
            var keeper = new ExplorationKeeper();
            var centre = new System.Numerics.Vector3(4096f, 64f, 4096f);
            // The reach is 1500 converted with `WorldScale.ToVoxels`, so the check follows the
            // world's scale.
            float radius = WorldScale.ToVoxels(1500f);
            int offered = keeper.Unseen(centre, radius);
            if (offered <= 0)
            { Console.WriteLine("    a fresh chart offers nothing at all"); return false; }
            // `Reveal` must open exactly the number `Unseen` reported, and afterwards `Unseen`
            // must be 0.
            int opened = keeper.Reveal(centre, radius);
            if (opened != offered)
            { Console.WriteLine($"    the chart promised {offered} square(s) and opened {opened}"); return false; }
            int left = keeper.Unseen(centre, radius);
            if (left != 0)
            { Console.WriteLine($"    a read chart still offers {left} square(s)"); return false; }

            // Moves the circle 64 along each horizontal axis. Each shifted circle must find unseen
            // squares at its rim, showing the counts are positional and not zero everywhere.
            foreach (var shift in new[]
            {
                new System.Numerics.Vector3(1f, 0f, 0f), new System.Numerics.Vector3(-1f, 0f, 0f),
                new System.Numerics.Vector3(0f, 0f, 1f), new System.Numerics.Vector3(0f, 0f, -1f),
            })
            {
                if (keeper.Unseen(centre + shift * 64f, radius) <= 0)
                { Console.WriteLine("    a shifted circle exposed no rim - this check proves nothing"); return false; }
            }

            // Repeats the check through `WallMap` with a fresh keeper, covering the wall map's own
            // path.
            var fresh = new ExplorationKeeper();
            if (!WallMap.WorthReading(fresh, centre))
            { Console.WriteLine("    a fresh chart was not worth reading"); return false; }
            WallMap.Read(fresh, centre);
            if (WallMap.WorthReading(fresh, centre))
            { Console.WriteLine("    the chart still asks to be read after being read"); return false; }
            if (WallMap.Read(fresh, centre) != 0)
            { Console.WriteLine("    reading a spent chart a second time opened more country"); return false; }
            return true;
        });

        // Each `TrainingKind` needs at least one offer with a defined teacher. The dialogue layout
        // for five lines must fit all five rows above the hint.
        failures += Check("forge and gear training are two conversations that each go somewhere", () =>
        {
            foreach (TrainingKind kind in Enum.GetValues<TrainingKind>())
            {
                var offers = Trainings.All.Where(o => o.Kind == kind).ToList();
                if (offers.Count == 0)
                { Console.WriteLine($"    nothing at all is {kind} training, so that line is dead"); return false; }
                var teachers = offers.Select(o => o.Teacher).Distinct().ToList();
                // `Enum.IsDefined` rejects a teacher value outside the teacher enum.
                if (teachers.Count == 0 || teachers.Any(t => !Enum.IsDefined(t)))
                { Console.WriteLine($"    {kind} training has no teacher who could offer it"); return false; }
            }
            // Arranges five dialogue lines. The last row's bottom is taken as `ChoicesY` + 144 +
            // 32 and must end at least 16 above `HintY`.
            var layout = DialogueScreen.Arrange(3, 5, 0f);
            float lastEnd = layout.ChoicesY + 144f + 32f;
            if (layout.Rows < 5 || lastEnd > layout.HintY - 16f)
            { Console.WriteLine($"    {layout.Rows} of five dialogue lines drawn, the last ending at {lastEnd} against a hint at {layout.HintY}"); return false; }
            return true;
        });

        // The tab bar lists each `ForgeTab` once with a non-blank label, and every enum value is
        // present. The Gamemaker's panel starts at x 0 so the bar can too.
        failures += Check("the Gamemaker's eleven tabs are one bar, not two", () =>
        {
            var seen = new HashSet<ForgeTab>();
            foreach (var (tab, label, _) in ForgeChrome.Tabs)
            {
                if (!seen.Add(tab))
                { Console.WriteLine($"    {tab} appears twice in the tab bar"); return false; }
                if (label.Trim().Length == 0)
                { Console.WriteLine($"    {tab} has no label"); return false; }
            }
            foreach (ForgeTab tab in Enum.GetValues<ForgeTab>())
            {
                if (!seen.Contains(tab))
                { Console.WriteLine($"    {tab} is a screen you can open but not a tab you can see"); return false; }
            }
            if (Math.Abs(GmTools.PanelX) > 0.5f)
            { Console.WriteLine($"    the Gamemaker's panel starts at {GmTools.PanelX}, so the bar over it cannot start at 0"); return false; }
            return true;
        });

        // At four canvas sizes, the bag screen lays out backpack, equipment and character panels
        // in one row at 42/20/38 of the width. The info and hands strip sits under them, and
        // everything stays inside the window.
        failures += Check("the bag is three panels in the approved proportions, with the chosen item and the hands in a strip under them", () =>
        {
            foreach (var (w, h) in new[] { (TalkWidth, TalkHeight), (2580, TalkHeight), (TalkWidth, 1440), (1280, 720) })
            {
                // `Layout` sets static results that `Measured`, `Panels`, `SquareSizes` and
                // `BarLayout` then report for this size.
                InventoryScreen.Layout(w, h);
                var measured = InventoryScreen.Measured;
                var panels = InventoryScreen.Panels;
                foreach (var (name, rect) in panels)
                {
                    // Rectangles are (x, y, width, height). Every panel except the window itself
                    // must lie inside the window.
                    if (name != "window" && !FitsInside(rect, panels["window"]))
                    { Console.WriteLine($"    the {name} panel {rect} is outside the window {panels["window"]} on {w}x{h}"); return false; }
                }
                var window = panels["window"];
                // The window must start at least 40 from the top, leaving room for the bar above
                // it, and must not cross any canvas edge.
                if (window.Item1 < 0f || window.Item1 + window.Item3 > w || window.Item2 < 40f || window.Item2 + window.Item4 > h)
                { Console.WriteLine($"    the window {window} is not on the {w}x{h} canvas under the 40-high bar"); return false; }

                var backpack = panels["backpack"];
                var equipment = panels["equipment"];
                var character = panels["character"];
                // The panels must be in left-to-right order without overlap, and share one top and
                // one height.
                if (!(backpack.Item1 + backpack.Item3 <= equipment.Item1) || !(equipment.Item1 + equipment.Item3 <= character.Item1)
                    || backpack.Item2 != equipment.Item2 || equipment.Item2 != character.Item2
                    || backpack.Item4 != equipment.Item4 || equipment.Item4 != character.Item4)
                { Console.WriteLine($"    the panels are not three in a row on {w}x{h}: {backpack} {equipment} {character}"); return false; }

                float total = backpack.Item3 + equipment.Item3 + character.Item3;
                float[] shares = { backpack.Item3 / total, equipment.Item3 / total, character.Item3 / total };
                // Each share must be within 1.5 points of its target. For example, a backpack
                // share of 0.43 passes and one of 0.44 fails.
                if (Math.Abs(shares[0] - 0.42f) > 0.015f || Math.Abs(shares[1] - 0.2f) > 0.015f || Math.Abs(shares[2] - 0.38f) > 0.015f)
                { Console.WriteLine($"    the panels share the width {shares[0]:P0} / {shares[1]:P0} / {shares[2]:P0}, not 42 / 20 / 38, on {w}x{h}"); return false; }

                float room = InventoryScreen.FilterRoom;
                var (scale, icons, widths) = InventoryScreen.ChipPlan(room);
                // The filter chip row is the chip widths plus a 4 gap between neighbours, and must
                // fit the room with half a unit of slack.
                float row = widths.Sum() + 4f * (widths.Length - 1);
                if (row > room + 0.5f)
                { Console.WriteLine($"    the filter row is {row} wide under {room} of room (scale {scale}, icons {icons}) on {w}x{h}"); return false; }

                // Per the failure messages, `Measured` item 1 is the grid's left edge and item 5
                // the width of grid plus track. That span must stay inside the backpack panel.
                if (measured.Item1 < backpack.Item1 || measured.Item1 + measured.Item5 > backpack.Item1 + backpack.Item3 + 0.01f)
                { Console.WriteLine($"    the grid and its track run {measured.Item1}..{measured.Item1 + measured.Item5}, outside the backpack panel {backpack.Item1}..{backpack.Item1 + backpack.Item3}, on {w}x{h}"); return false; }
                if (measured.Item5 < measured.Item2)
                { Console.WriteLine($"    the purse is {measured.Item5} wide, narrower than the {measured.Item2}-wide grid above it, on {w}x{h}"); return false; }
                // The grid must end above where the purse starts, and the purse must end within
                // the backpack panel.
                if (measured.Item4 + measured.Item3 > measured.Item6 || measured.Item6 + measured.Item7 > backpack.Item2 + backpack.Item4)
                { Console.WriteLine($"    the grid ends at {measured.Item4 + measured.Item3}, the purse spans {measured.Item6}..{measured.Item6 + measured.Item7} in a panel ending at {backpack.Item2 + backpack.Item4}, on {w}x{h}"); return false; }
                if (measured.Avatar.ViewH < 100f || measured.Avatar.CharW < measured.Item2 * 0.6f)
                { Console.WriteLine($"    the model well is {measured.Avatar.ViewH} tall in a {measured.Avatar.CharW}-wide panel on {w}x{h}"); return false; }

                // Minimum square sizes: 36 for the bag and 32 for the bar and worn slots.
                var (bagSquare, barSquare, wornSquare) = InventoryScreen.SquareSizes;
                if (bagSquare < 36f || barSquare < 32f || wornSquare < 32f)
                { Console.WriteLine($"    the squares are {bagSquare} / {barSquare} / {wornSquare} on {w}x{h}"); return false; }

                var info = panels["info"];
                var hand = panels["hand"];
                // The info panel must start below the character panel, end before the hands panel
                // starts, and share the hands panel's top.
                if (info.Item2 < character.Item2 + character.Item4 || info.Item1 + info.Item3 > hand.Item1 || info.Item2 != hand.Item2)
                { Console.WriteLine($"    the strip is not under the body, info then hands, on {w}x{h}: {info} {hand}"); return false; }

                var bar = InventoryScreen.BarLayout;
                // Worked: six squares and the five gaps between them, measured from the bar's left
                // edge. The sixth must end within the hands panel.
                float sixthEnd = bar.Item1 + 6f * bar.Item3 + 5f * bar.Item4;
                if (sixthEnd > hand.Item1 + hand.Item3)
                { Console.WriteLine($"    the sixth hand ends at {sixthEnd}, past the hands' panel {hand.Item1 + hand.Item3}, on {w}x{h}"); return false; }

                // At the `TalkWidth` by `TalkHeight` size alone, bag squares must be at least 96
                // and worn squares at least 80.
                if (w == TalkWidth && h == TalkHeight && (bagSquare < 96f || wornSquare < 80f))
                { Console.WriteLine($"    at 1920x1080 the bag squares are {bagSquare} and the worn squares {wornSquare} - the redesign draws them larger"); return false; }
            }
            return true;
        });

        // Right-click equips armour only. A drag released on an armour piece's own worn square
        // equips it, any other worn square sends it back, and releases over the bar or grid take
        // precedence.
        failures += Check("armour goes on by right-click, goes on by a drag to its own square, and comes back from any other", () =>
        {
            // Lays out at `TalkWidth` by `TalkHeight` so the worn-slot positions below are read
            // from a known layout.
            InventoryScreen.Layout(TalkWidth, TalkHeight);
            var helm = ItemDefinition.NewArmour(EquipSlot.Head);
            var boots = ItemDefinition.NewArmour(EquipSlot.Feet);
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            var ore = ItemDefinition.NewMaterial(ForgeMaterial.Iron);

            ItemDefinition? asked = null;
            // `GridSlotRightPress` returns the action for a right-click, or null when there is
            // none. Invoking it must ask to equip the helm itself.
            var press = InventoryScreen.GridSlotRightPress(helm, item => asked = item, null, null);
            if (press == null)
            { Console.WriteLine("    right-clicking a helm in the bag does nothing"); return false; }
            press();
            if (asked != helm)
            { Console.WriteLine("    right-clicking a helm asked to equip something else"); return false; }
            // Ore and a weapon must get no right-click action from the bag.
            if (InventoryScreen.GridSlotRightPress(ore, item => asked = item, null, null) != null
                || InventoryScreen.GridSlotRightPress(sword, item => asked = item, null, null) != null)
            { Console.WriteLine("    right-click equips ore or a weapon from the bag - that is the press that put ore in the player's hand"); return false; }

            // The centre of each worn square must map back to its own slot.
            foreach (var slot in new[] { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet, EquipSlot.Mount })
            {
                if (InventoryScreen.WornSlotAt(InventoryScreen.WornSlotCentre(slot)) != slot)
                { Console.WriteLine($"    the middle of the {slot} square is not read as the {slot} square"); return false; }
            }

            var helmSquare = InventoryScreen.WornSlotCentre(EquipSlot.Head);
            // 48 below the helm's centre lies between squares: inside the worn column but not on
            // any square.
            var gap = helmSquare + new System.Numerics.Vector2(0f, 48f);
            if (InventoryScreen.WornSlotAt(gap) != null)
            { Console.WriteLine("    the gap under the helm's square reads as a square"); return false; }
            if (!InventoryScreen.OverWorn(gap))
            { Console.WriteLine("    the gap under the helm's square is not read as part of the column"); return false; }

            var bootsSquare = InventoryScreen.WornSlotCentre(EquipSlot.Feet);
            // A point taken as empty space, which the check later requires to be off the worn
            // column.
            var empty = new System.Numerics.Vector2(1900f, 600f);
            // The two booleans passed to `OutcomeOf` mark the release as over the bar and over the
            // grid. Setting either must override the worn square under the same point.
            var releases = new (string What, InventoryScreen.DragOutcome Got, InventoryScreen.DragOutcome Wanted)[]
            {
                ("a helm on the helm's square", InventoryScreen.OutcomeOf(helm, helmSquare, false, false, null), InventoryScreen.DragOutcome.Equip),
                ("boots on the boots' square", InventoryScreen.OutcomeOf(boots, bootsSquare, false, false, null), InventoryScreen.DragOutcome.Equip),
                ("a helm on the boots' square", InventoryScreen.OutcomeOf(helm, bootsSquare, false, false, null), InventoryScreen.DragOutcome.Back),
                ("boots on the helm's square", InventoryScreen.OutcomeOf(boots, helmSquare, false, false, null), InventoryScreen.DragOutcome.Back),
                ("a sword on the helm's square", InventoryScreen.OutcomeOf(sword, helmSquare, false, false, null), InventoryScreen.DragOutcome.Back),
                ("ore on the helm's square", InventoryScreen.OutcomeOf(ore, helmSquare, false, false, null), InventoryScreen.DragOutcome.Back),
                ("a helm between the squares", InventoryScreen.OutcomeOf(helm, gap, false, false, null), InventoryScreen.DragOutcome.Back),
                ("a helm out in empty space", InventoryScreen.OutcomeOf(helm, empty, false, false, null), InventoryScreen.DragOutcome.Drop),
                ("a helm over the bar", InventoryScreen.OutcomeOf(helm, helmSquare, true, false, null), InventoryScreen.DragOutcome.Store),
                ("a helm over the grid", InventoryScreen.OutcomeOf(helm, helmSquare, false, true, null), InventoryScreen.DragOutcome.Rearrange),
            };
            foreach (var (what, got, wanted) in releases)
            {
                if (got != wanted)
                { Console.WriteLine($"    letting go of {what} would {got}, not {wanted}"); return false; }
            }
            // Confirms the chosen empty point really is off the column, so the Drop case tests
            // what it claims.
            if (InventoryScreen.OverWorn(empty) || InventoryScreen.WornSlotAt(empty) != null)
            { Console.WriteLine("    the point meant to be empty space is over the column"); return false; }

            Console.WriteLine($"    {releases.Length} releases land where the ruling says, and the right-click asks for the helm");
            return true;
        });

        // At two sizes, the bag window, the Gamemaker panel and forms, the Portal panel and the
        // bench readout must reach the window edges, leaving their canvases usable.
        failures += Check("the full-screen panels reach every edge of the window", () =>
        {
            foreach (var (w, h) in new[] { (TalkWidth, TalkHeight), (2580, TalkHeight) })
            {
                InventoryScreen.Layout(w, h);
                var (px, py, pw, ph) = InventoryScreen.PanelRect;
                // The bag window must be centred within 1 and at least min(1820, w − 32) wide.
                // Worked at w 2580: 1820 wide, so px is about (2580 − 1820) / 2 = 380.
                if (px < 0f || py < 40f || px + pw > w + 0.5f || py + ph > h + 0.5f
                    || Math.Abs(px - (w - pw) * 0.5f) > 1f
                    || pw < Math.Min(1820f, w - 32f) - 0.5f
                    || ph < Math.Min(1040f, h - 40f - 24f - 14f) - 0.5f)
                { Console.WriteLine($"    the bag's window is {pw}x{ph} at {px},{py} on {w}x{h}"); return false; }
                // The bag's right column must end inside the panel.
                if (InventoryScreen.CharRight(w) > px + pw + 0.5f)
                { Console.WriteLine($"    the bag's right column ends at {InventoryScreen.CharRight(w)}, past the panel's {px + pw}"); return false; }

                GmTools.Layout(w, h);
                // The Gamemaker panel must span the full width and reach the bottom edge.
                if (Math.Abs(GmTools.PanelW - w) > 0.5f || Math.Abs(GmTools.PanelY + GmTools.PanelH - h) > 0.5f)
                { Console.WriteLine($"    the Gamemaker's panel is {GmTools.PanelW} wide, {GmTools.PanelY + GmTools.PanelH} deep, on {w}x{h}"); return false; }
                // The form column's left edge plus 408 must land 16 from the right edge.
                if (Math.Abs(GmTools.FormX + 408f - (w - 16f)) > 0.5f)
                { Console.WriteLine($"    the Gamemaker's form column ends at {GmTools.FormX + 408f}, not {w - 16f}"); return false; }
                if (GmTools.ViewW < 200f)
                { Console.WriteLine($"    the Gamemaker's canvas column collapsed to {GmTools.ViewW} on {w}x{h}"); return false; }

                // The Portal panel must start at 0 and be the full width, with its form also
                // ending 16 from the right.
                if (Math.Abs(Gm.PanelWidth(w) - w) > 0.5f || Math.Abs(Gm.PanelX) > 0.5f)
                { Console.WriteLine($"    the Portal's panel is {Gm.PanelX},{Gm.PanelWidth(w)} on {w}x{h}"); return false; }
                if (Math.Abs(Gm.FormX(w) + 408f - (w - 16f)) > 0.5f)
                { Console.WriteLine($"    the Portal's form ends at {Gm.FormX(w) + 408f}, not {w - 16f}"); return false; }

                // `Canvas` is static, so setting it here is what the readout and canvas values
                // below are computed from.
                ForgeChrome.Canvas = new System.Numerics.Vector2(w, h);
                if (Math.Abs(ForgeChrome.ReadoutX + 440f - (w - 16f)) > 0.5f)
                { Console.WriteLine($"    a bench readout ends at {ForgeChrome.ReadoutX + 440f}, not {w - 16}"); return false; }
                // The bench canvas must stay at least 200 wide, and its floor must be above the
                // bottom of the window.
                if (ForgeChrome.CanvasSpan < 200f || ForgeChrome.CanvasFloor >= h)
                { Console.WriteLine($"    a bench canvas is {ForgeChrome.CanvasSpan} wide, floor {ForgeChrome.CanvasFloor}, on {w}x{h}"); return false; }
            }
            return true;
        });

        // `Fit` shrinks a label one size before cutting it, and a cut label ends in "...".
        // Whatever it returns must measure within the width.
        failures += Check("a label too long for its button is shrunk, then cut, never spilled", () =>
        {
            foreach (string label in new[] { "OK", "SALVAGE", "SALVAGE AT A FORGE", "THE VERY LONG NAME SOMEBODY GAVE THEIR SWORD ON A WET TUESDAY" })
            {
                // Every label, from short to very long, must measure at most 120 at the scale
                // `Fit` returns.
                var (scale, text) = Widgets.Fit(label, 120f, 2, 1);
                if (BitmapFont.Measure(text, scale) > 120f)
                { Console.WriteLine($"    \"{label}\" still overflows at scale {scale}"); return false; }
            }
            // "SIXTEEN CHARS!!!" must fit a width of 100 at scale 1 uncut, so `Fit` has to try the
            // smaller scale before cutting.
            var (shrunkScale, shrunk) = Widgets.Fit("SIXTEEN CHARS!!!", 100f, 2, 1);
            if (shrunkScale != 1 || shrunk != "SIXTEEN CHARS!!!")
            { Console.WriteLine($"    a label that fits one size down was cut instead: \"{shrunk}\""); return false; }
            // At a width of 60, the sixteen letters must be cut and marked with a trailing "...".
            string cut = Widgets.Fit("ABCDEFGHIJKLMNOP", 60f, 1, 1).Item2;
            if (!cut.EndsWith("...", StringComparison.Ordinal))
            { Console.WriteLine($"    a cut label gave no sign it was cut: \"{cut}\""); return false; }
            return true;
        });

        // Adds the forge-name, Gamemaker-number, hand-over and forge-shelf runs to the bench
        // total.
        failures += RunForgeNameChecks();
        failures += RunGamemakerNumberChecks();
        failures += RunBenchHandOverChecks();
        failures += RunForgeShelfChecks();

        // Prints one summary line and returns the count, so a caller can treat any non-zero result
        // as failure.
        Console.WriteLine(failures == 0 ? "All bench checks passed." : $"{failures} bench check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// The guard: raised only with something to guard with, a blow met on it costs less health
    /// and some stamina, and a blow met early in it is met perfectly and costs none.
    /// </summary>
    private static int RunGuardChecks()
    {
        int failures = 0;

        // Bare hands and a bow cannot raise a guard; a sword can.
        failures += Check("a guard is raised only with something to guard with: bare hands and a bow cannot, a sword can", () =>
        {
            var bare = new Player();
            bare.HoldBlock(true);
            var archer = new Player();
            // A bow in hand must leave `Blocking` false even while block is held.
            archer.EquipDirect(ItemDefinition.NewWeapon(Archetype.Bow));
            archer.HoldBlock(true);
            var swordsman = new Player();
            // `Weapon` builds a test weapon from an id and a number. This sword is the guard used
            // in all three guard checks.
            swordsman.EquipDirect(Weapon("guard-sword", 10f));
            swordsman.HoldBlock(true);
            if (bare.Blocking || archer.Blocking || !swordsman.Blocking)
            { Console.WriteLine($"    guard up: bare hands {bare.Blocking}, a bow {archer.Blocking}, a sword {swordsman.Blocking}"); return false; }
            return true;
        });

        failures += Check("a blow met on a raised guard costs less health than on an open body, and the guard pays stamina for it", () =>
        {
            var open = new Player();
            open.EquipDirect(Weapon("guard-sword", 10f));
            // The open player holds the same sword but never raises a guard, so the damage
            // comparison changes only the block.
            open.ApplyDamage(20f, System.Numerics.Vector3.Zero);

            var guarded = new Player();
            guarded.EquipDirect(Weapon("guard-sword", 10f));
            guarded.HoldBlock(true);
            // Held past the perfect window, so this is an ordinary block.
            guarded.TickTimers(CombatTuning.Current.PerfectBlockLatestSeconds + 0.1f);
            guarded.ApplyDamage(20f, System.Numerics.Vector3.Zero);

            // The guarded loss must be strictly below the open loss, and the guard must have spent
            // some stamina.
            float openLoss = open.MaxHealth - open.Health, guardedLoss = guarded.MaxHealth - guarded.Health;
            if (!(guardedLoss < openLoss) || !(guarded.Stamina < guarded.MaxStamina))
            { Console.WriteLine($"    a 20 blow took {openLoss} open and {guardedLoss} on the guard, the guard left {guarded.Stamina} of {guarded.MaxStamina} stamina"); return false; }
            return true;
        });

        failures += Check("a blow met early in the guard is met perfectly and costs no health", () =>
        {
            var config = CombatTuning.Current;
            var guarded = new Player();
            guarded.EquipDirect(Weapon("guard-sword", 10f));
            guarded.HoldBlock(true);
            // Ticks to the midpoint of the perfect window. For example, with a window from 0.1 to
            // 0.3 the blow lands at 0.2.
            guarded.TickTimers((config.PerfectBlockEarliestSeconds + config.PerfectBlockLatestSeconds) * 0.5f);
            guarded.ApplyDamage(20f, System.Numerics.Vector3.Zero);
            // A perfect block leaves health full and sets `JustBlockedPerfectly`.
            if (guarded.Health != guarded.MaxHealth || !guarded.JustBlockedPerfectly)
            { Console.WriteLine($"    met in the window the blow left {guarded.Health} of {guarded.MaxHealth}, perfect {guarded.JustBlockedPerfectly}"); return false; }
            return true;
        });

        // The guard checks' own failure count, added into the bench total by the caller.
        return failures;
    }

    /// <summary>
    /// The UNLOCK ALL check's character and what it is tried against: the skysteel helm in its
    /// bag, the benches its training gates, the portal whose button flips it, and what it was
    /// last allowed.
    /// </summary>
    private sealed class UnlockAllProbe
    {
        /// <summary>
        /// The character under test. It is replaced at the start of the check, so the
        /// null-forgiving default is never read.
        /// </summary>
        public Player player = null!;
        public ItemDefinition helm = null!;
        /// <summary>
        /// Skysteel's material info, asked of `ForgeMaterials.LockedFor` to learn whether the forge
        /// would let the character work it.
        /// </summary>
        public ForgeMaterialInfo skysteel;
        /// <summary>
        /// The benches `Allowed` tests with `Trainings.BenchOpen`. It starts empty, so before
        /// assignment no bench counts.
        /// </summary>
        public BenchKind[] gated = [];
        public Portal portal = null!;
        /// <summary>
        /// The list `Allowed` returned right after the unlock, kept for the refusal message.
        /// </summary>
        public string? all;

        /// <summary>
        /// The delegate the Portal reads to show whether UNLOCK ALL is on.
        /// </summary>
        public bool IsUnlocked() => player.UnlockedAll;

        /// <summary>
        /// What the character may do beyond a new one, by name: wear skysteel, a bench, firearms,
        /// furniture, skysteel at the forge, salvage. Empty when none of them.
        /// </summary>
        public string Allowed()
        {
            // Collects each permitted use in a fixed order and joins them with ", ". `Refuses`
            // splits on that same separator.
            var open = new List<string>();
            if (GearTier.Allows(player, helm)) open.Add("wear skysteel");
            // Any one gated bench opening is enough to list "a bench".
            if (gated.Any(bench => Trainings.BenchOpen(bench, player))) open.Add("a bench");
            // The makes are asked at a bench, the way the forge asks them.
            using (BenchSession.Stand(BenchKind.Weapon, player))
            {
                if (Trainings.MayMake(ForgeWeaponKind.Musket)) open.Add("firearms");
                if (Trainings.AssetCategories.Any(Trainings.MayMakeAssets)) open.Add("furniture");
                // A null from `LockedFor` means skysteel is not locked at the forge for this
                // character.
                if (ForgeMaterials.LockedFor(skysteel) is null) open.Add("skysteel at the forge");
            }
            // Salvage is asked outside the bench session, directly of the player.
            if (Salvage.UnlockedFor(player)) open.Add("salvage");
            return string.Join(", ", open);
        }

        /// <summary>Whether the character is still refused the named use.</summary>
        public bool Refuses(string use) => !Allowed().Split(", ").Contains(use);

        /// <summary>Whether the character has learnt a rung of the gear ladder.</summary>
        public bool Taught((GearUse Use, int Tier) rung) => GearTier.Knows(player, rung.Use, rung.Tier);

        /// <summary>One click on UNLOCK ALL where the portal draws it.</summary>
        public void PressUnlockAll()
        {
            // Opens the Portal with no argument, lays out the Gamemaker tools at 1920×1080 and
            // draws, so `UnlockAllButton` holds the drawn rectangle before it is read.
            portal.Open(null);
            GmTools.Layout(1920, 1080);
            portal.Draw(1920, 1080);
            var (x, y, w, h) = Portal.UnlockAllButton;
            // Clicks the button's centre, x + w/2 and y + h/2, so the press lands inside it
            // whatever its size.
            var at = new System.Numerics.Vector2(x + w * 0.5f, y + h * 0.5f);
            // Sends a press and then a release at the same point, the full click the Portal acts
            // on.
            portal.OnClick(at);
            portal.OnRelease(at);
        }
    }
}
