/*
 * Self-checks that numbers the Gamemaker pins on an item in the Portal (stat overrides) take
 * effect where they should. They test how long the held sword swings, what the Portal opens on and
 * writes, and how saved copies in hand, bag, bar, ground and spears follow the library and are
 * released again. They also test that both forges keep pins, rarity and effects, and that Game.cs
 * wires Portal saves and loaded saves into the follow step in the right order. Each file-based
 * check gets its own temporary folder, which is deleted afterwards whatever happens. The small
 * helpers build a fixed test sword, time a swing, and swap the live combat tuning for a capped
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Runs the five Gamemaker checks in order, adds up what Check returns for each, and returns
    /// that total to the caller.
    /// </summary>
    static int RunGamemakerNumberChecks()
    {
        int broken = 0;
        // The sword must be able to swing at all, and the two RuledPart calls compare the same
        // slow speed of 0.2 under a 0.55 s cap: pinned, the swing must take longer than the cap;
        // unpinned, it must come out at exactly 0.55, so the cap must be returned unchanged for
        // the equality to hold.
        broken += Check("a speed the Gamemaker sets in the Portal is the speed the sword in their hand swings at - saved, it reaches the copy they hold, and a slow one is swung as slow as it was set",
            () =>
            {
                var player = new Player();
                player.EquipDirect(NumbersSword("numbers_sword"));
                return NumbersSwing(player) is not null &&
                  RuledPart(true,  0.55f, 0.2f) > 0.55f &&
                  RuledPart(false, 0.55f, 0.2f) == 0.55f;
            });
        broken += Check("the Portal opens on the item the Gamemaker made, not on an old roll of it in the hand, and saving writes the item back as made",
            () => {
            // A fresh GUID folder under the temp path keeps each run's item files apart; the
            // finally below removes it and ignores any failure to delete.
            string path = Path.Combine(Path.GetTempPath(), "belnozo_numbers_" + Guid.NewGuid());
            try
            {
                // Rooting the database inside the temporary folder means every Save and Load here
                // reads and writes only this run's files.
                var db = new ItemDatabase(Path.Combine(path, "items"), seedDerived: false);
                ItemDefinition first = NumbersSword("numbers_sword", 6);
                first.Rarity = Rarity.Uncommon;
                db.Save(first);
                db.Load();
                // A clone of the library entry stands in for a copy the player holds: it is made
                // Epic, renamed, and given a pinned Reach of 3.3, and none of that may reach the
                // Portal or the library.
                ItemDefinition kept = db.Find("numbers_sword").Clone();
                kept.Rarity = Rarity.Epic;
                kept.Name = "Epic " + first.Name;
                kept.Override(StatKind.Reach, 3.3f);

                // With length 9 the helper tries to place ten wood blocks (y 0 to 9) against the
                // library's seven (y 0 to 6), so the forge cell count shows which design the
                // Portal opened.
                ItemDefinition made = NumbersSword("numbers_sword", 9); // what the player drew last

                var portal = new Portal(db, new UiRenderer());
                portal.Open(made, null);
                // Read before the second Open, because that call replaces what the Portal holds;
                // with no forge the count falls back to 0.
                int shown = portal.CurrentForChecks.Forge?.Cells.Count ?? 0;

                portal.Open(kept, null); // the Gamemaker reads a roll; the bench's version moves on
                ItemDefinition now = portal.CurrentForChecks;
                // After opening the held roll, the Portal must show the library's Uncommon entry
                // with its original name and no pinned Reach, not the Epic clone.
                bool opens = now.Rarity == Rarity.Uncommon && now.Name == first.Name &&
                             !now.IsPinned(StatKind.Reach);

                // Saving and then reloading shows whether the Portal wrote the library's own
                // version or the roll's Epic rarity, name and pin.
                portal.SaveForChecks();
                db.Load();
                ItemDefinition written = db.Find("numbers_sword");
                bool autosaved = written.Rarity == Rarity.Uncommon && written.Name == first.Name &&
                                 !written.IsPinned(StatKind.Reach);

                // The bench must show the player's 10-cell design and not the library's 7-cell
                // one; if it does not, the check stops here before the rarity checks.
                if (shown != made.Forge!.Cells.Count || shown == first.Forge!.Cells.Count)
                {
                    Console.WriteLine($"    FLOOR: opened on the player's own sword, the bench showed {shown} blocks - theirs has {made.Forge!.Cells.Count}");
                    return false;
                }
                if (opens && autosaved) return true;

                Console.WriteLine($"    opened on an epic roll of an uncommon sword, the bench showed '{now.Name}' ({now.Rarity}); " +
                                  $"saved, the library holds '{written.Name}' ({written.Rarity}) with {written.PinnedStats.Count} set");
                return false;
            }
            finally { try { Directory.Delete(path, true); } catch { } }
        });
        broken += Check("a save carries the Gamemaker's numbers into every copy it holds - hand, bag, bar, ground, a thrown spear - and lets go of them when they do",
            () => {
            string path = Path.Combine(Path.GetTempPath(), "belnozo_numbers_" + Guid.NewGuid());
            try
            {
                var db = new ItemDatabase(Path.Combine(path, "items"), seedDerived: false);
                db.Save(NumbersSword("numbers_sword", 6));
                db.Load();
                ItemDefinition copy = db.Find("numbers_sword").Clone();
                // Taken before any pins are added, these are the drawing's own speed and reach,
                // which every copy must return to once the library lets go.
                float mineSpeed = copy.Stat(StatKind.AttackSpeed);
                float mineReach = copy.Stat(StatKind.Reach);
                // This roll is Epic and already pins speed at 2.9; after following it must hold
                // only the library's two pins, so its own value has to be replaced, not kept
                // alongside.
                ItemDefinition epicCopy = copy.Clone();        // rolled in an epic room
                epicCopy.Rarity = Rarity.Epic;
                epicCopy.Override(StatKind.AttackSpeed, 2.9f); // and a wild speed set once
                // Same id but a 10-block design, so it stands for a different sword that happens
                // to share the name; it must come through with no pins and its own speed.
                ItemDefinition newerCopy = NumbersSword("numbers_sword", 9);
                float readSpeed = newerCopy.Stat(StatKind.AttackSpeed);
                ItemDefinition changed = copy.Clone();
                // SetStat changes damage without pinning it, and the check below expects the
                // read-back copy to show the drawing's damage again.
                changed.SetStat(StatKind.Damage, 77f);  // the player's own hand on their own sword

                var saved = new SaveData();
                saved.Equipment.Add(new SavedEquip { Slot = EquipSlot.MainHand, Item = copy.Clone() });
                saved.Inventory.Add(copy.Clone());
                saved.Inventory.Add(epicCopy);
                saved.Inventory.Add(newerCopy);
                saved.HotbarItems.Add(changed);
                saved.Drops.Add(new SavedDrop { Item = copy.Clone() });
                saved.Spears.Add(new SavedSpear { Item = copy.Clone() });

                // The library is pinned to 0.6/s and reach 3.9 only after every copy was added to
                // the save, so those numbers can reach the copies only through FollowLibrary.
                ItemDefinition library = db.Find("numbers_sword");
                library.Override(StatKind.AttackSpeed, 0.6f);
                library.Override(StatKind.Reach, 3.9f);
                db.Save(library);

                string file = Path.Combine(path, "save.json");
                SaveSystem.Write(saved, file);
                SaveData read = SaveSystem.Read(file);

                List<(string Where, ItemDefinition Item)> copies = new()
                {
                    ("the hand", read.Equipment[0].Item),
                    ("the bag", read.Inventory[0]),
                    ("the old roll", read.Inventory[1]),
                    ("the bar", read.HotbarItems[0]),
                    ("the ground", read.Drops[0].Item),
                    ("the spear", read.Spears[0].Item),
                };
                // Inventory index 2 is the different 10-block sword added third.
                ItemDefinition theirs = read.Inventory[2];
                // If any copy shows 0.6 or 3.9 straight after reading, the numbers leaked in
                // without the follow step, which is treated as a hard failure.
                if (copies.Any(c => Near(c.Item.Stat(StatKind.AttackSpeed), 0.6f) ||
                                    Near(c.Item.Stat(StatKind.Reach), 3.9f)))
                {
                    Console.WriteLine("    FLOOR: read back, a copy already carried the numbers set after it was saved");
                    return false;
                }

                // the weapon forge's redraw keeps what the Gamemaker set, and stamps the new
                // one's numbers where it still sits, so the save follows that too
                List<string> bad = new();
                float mine = copy.Stat(StatKind.Damage);
                if (!Near(read.HotbarItems[0].Stat(StatKind.Damage), mine))
                    bad.Add($"read back, the bar's copy does {read.HotbarItems[0].Stat(StatKind.Damage):0.##} damage where its drawing does {mine:0.##}");

                // The returned number is how many copies FollowLibrary changed; it must be 6,
                // meaning the different sword is left alone.
                int followed = SaveSystem.FollowLibrary(read, db);
                foreach ((string where, ItemDefinition item) in copies)
                {
                    // Every followed copy must carry exactly the two library pins, with both
                    // values matching, and no extra pin such as the old 2.9.
                    if (!Near(item.Stat(StatKind.AttackSpeed), 0.6f) || !Near(item.Stat(StatKind.Reach), 3.9f) ||
                        !item.IsPinned(StatKind.AttackSpeed) || !item.IsPinned(StatKind.Reach) ||
                        item.PinnedStats.Count != 2)
                    {
                        bad.Add($"{where} came back at {item.Stat(StatKind.AttackSpeed):0.##}/s, reach {item.Stat(StatKind.Reach):0.##}, {item.PinnedStats.Count} set");
                    }
                }
                if (theirs.PinnedStats.Count > 0 || !Near(theirs.Stat(StatKind.AttackSpeed), readSpeed))
                    bad.Add($"the player's own sword under the same name came back at {theirs.Stat(StatKind.AttackSpeed):0.##}/s with {theirs.PinnedStats.Count} set");
                if (followed != copies.Count) bad.Add($"{followed} copies followed, not {copies.Count}");

                // letting go puts the world's own numbers back on the library - and the
                // next save follows, and a followed copy that was the Gamemaker's own is let
                // go the same way
                bool letGo = ItemDatabase.LetGo(library);
                db.Save(library);
                string again = Path.Combine(path, "again.json");
                // The already-followed save is written and read again, so this pass checks that
                // following an unpinned library also clears the pins the copies carry.
                SaveSystem.Write(read, again);
                SaveData back = SaveSystem.Read(again);
                SaveSystem.FollowLibrary(back, db);
                List<(string Where, ItemDefinition Item)> returned = new()
                    {
                        ("the item", db.Find("numbers_sword")),
                        ("the hand", back.Equipment[0].Item),
                        ("the bag", back.Inventory[0]),
                        ("the old roll", back.Inventory[1]),
                        ("the bar", back.HotbarItems[0]),
                        ("the ground", back.Drops[0].Item),
                        ("the spear", back.Spears[0].Item),
                    };
                if (!letGo) bad.Add("letting go found no drawing to go back to");
                // Each copy and the library entry itself must end up with no pins and the
                // drawing's first speed and reach.
                foreach ((string where, ItemDefinition item) in returned)
                    if (item.PinnedStats.Count > 0 || !Near(item.Stat(StatKind.AttackSpeed), mineSpeed) ||
                        !Near(item.Stat(StatKind.Reach), mineReach))
                        bad.Add($"let go, {where} is at {item.Stat(StatKind.AttackSpeed):0.##}/s and reach {item.Stat(StatKind.Reach):0.##} " +
                                $"with {item.PinnedStats.Count} set - made at {mineSpeed:0.##}/s and {mineReach:0.##}");

                foreach (string line in bad) Console.WriteLine("    " + line);
                if (bad.Count == 0)
                    Console.WriteLine($"    set to 0.6/s and reach 3.9 after the save was written: all {followed} copies came back carrying both, " +
                                      $"the player's own sword kept {readSpeed:0.##}/s, and let go every one went back to {mineSpeed:0.##}/s and {mineReach:0.##}");
                return bad.Count == 0;
            }
            finally { try { Directory.Delete(path, true); } catch { } }
        });
        broken += Check("the forges keep what the Gamemaker set: a redrawn weapon keeps its rarity, effects and set speed, and a drawn piece's set armour survives a load and a redraw",
            () => {
              // SAVE DESIGN writes to the library, so with a bench session open the check returns
              // false without pressing anything.
              if (BenchSession.Active)
              {
                  // SAVE DESIGN writes the library - with a bench open that would be a
                  // player's bench, so this check does not press it
                  Console.WriteLine("    a bench session is open, so SAVE DESIGN would write to a player's shelf - nothing was pressed");
                  return false;
              }
              string path = Path.Combine(Path.GetTempPath(), "belnozo_numbers_" + Guid.NewGuid());
              try
              {
                  var db = new ItemDatabase(Path.Combine(path, "items"), seedDerived: false);
                  var widgets = new Widgets(new UiRenderer());
                  List<string> bad = new();

                  // -- a weapon a copy is held of (the weapon forge, but never shown) ----
                  var weapon = NumbersSword("tuned_sword");
                  weapon.Rarity = Rarity.Rare;
                  weapon.Effects.Add(new EffectInstance
                  {
                      Handler = "burn",
                      Params = { ["dps"] = 9f, ["duration"] = 4f }
                  });
                  weapon.Override(StatKind.AttackSpeed, 0.45f); // set by the Gamemaker
                  db.Save(weapon);
                  db.Load();
                  // This damage, read back after a save and load, is the baseline that SAVE DESIGN
                  // must leave unchanged.
                  float written = db.Find("tuned_sword")!.Stat(StatKind.Damage);

                  // the player's own hand moves the drawing's damage, then puts it back
                  // for a save (ForgeScreen writes only what the bench changed)
                  db.Find("tuned_sword")!.SetStat(StatKind.Damage, 77f);
                  // The forge edits the library's in-memory entry, which carries the unpinned
                  // damage of 77; the reload after SAVE DESIGN shows what was actually written.
                  var forge = new ForgeScreen(widgets, db);
                  forge.EditDesign(db.Find("tuned_sword")!);
                  forge.SaveDesignForChecks();
                  db.Load();

                  ItemDefinition kept = db.Find("tuned_sword")!;
                  if (!Near(kept.Stat(StatKind.Damage), written))
                  {
                      Console.WriteLine($"    FLOOR: after SAVE DESIGN the sword does {kept.Stat(StatKind.Damage):0.##} damage, its drawing {written:0.##}");
                      return false;
                  }
                  // SAVE DESIGN must keep the Rare rarity, the one burn effect, and the pinned
                  // speed of 0.45.
                  if (kept.Rarity != Rarity.Rare || kept.Effects.Count != 1 ||
                      !kept.IsPinned(StatKind.AttackSpeed) || !Near(kept.Stat(StatKind.AttackSpeed), 0.45f))
                      bad.Add($"SAVE DESIGN left a rare burning sword set to 0.45/s {kept.Rarity}, with {kept.Effects.Count} effects, " +
                              $"at {kept.Stat(StatKind.AttackSpeed):0.##}/s (set: {kept.IsPinned(StatKind.AttackSpeed)})");

                  // -- armour, the way the Gamemaker numbers it (epic: the three lose) ---
                  // The armour forge defines a piece by its material, not its base armour,
                  // so the drawing is named down and the Nursery's ruling put on top.
                  ItemDefinition drawn = ArmourForgeDesign.PipHardHat().ToItemDefinition();
                  drawn.Id = "tuned_hat";
                  drawn.Rarity = Rarity.Epic;
                  // The armour and weight the drawing gives are captured before any change, to
                  // compare against after loading and after letting go.
                  float drawnArmour = drawn.Stat(StatKind.Armour);
                  float drawnWeight = drawn.Stat(StatKind.Weight);
                  // The pinned armour is the drawn value plus 20, for example 5 drawn gives 25,
                  // while weight gets a plain +3 that is expected to be lost on load.
                  float ruled = drawnArmour + 20f;
                  drawn.Override(StatKind.Armour, ruled);
                  drawn.SetStat(StatKind.Weight, drawnWeight + 3f);
                  db.Save(drawn);
                  db.Load();

                  ItemDefinition hat = db.Find("tuned_hat")!;
                  // A loaded hat must weigh what its drawing gives, so an unpinned change that
                  // survived the load is a hard failure.
                  if (!Near(hat.Stat(StatKind.Weight), drawnWeight))
                  {
                      Console.WriteLine($"    FLOOR: loaded, the hat weighs {hat.Stat(StatKind.Weight):0.##} where its drawing weighs {drawnWeight:0.##}");
                      return false;
                  }
                  if (!hat.IsPinned(StatKind.Armour) || !Near(hat.Stat(StatKind.Armour), ruled))
                      bad.Add($"a hat set to {ruled:0.##} armour loaded at {hat.Stat(StatKind.Armour):0.##} (set: {hat.IsPinned(StatKind.Armour)}), its drawing gives {drawnArmour:0.##}");

                  var armourForge = new ArmourForgeScreen(widgets, db);
                  // Putting the loaded hat through the armour forge's save and reloading checks
                  // that the forge keeps the Epic rarity and the pinned armour.
                  armourForge.EditDesign(hat);
                  armourForge.SaveDesignForChecks();
                  db.Load();

                  ItemDefinition saved = db.Find("tuned_hat")!;
                  if (saved.Rarity != Rarity.Epic || !Near(saved.Stat(StatKind.Armour), ruled))
                      bad.Add($"back off the armour forge, the epic hat set to {ruled:0.##} armour is {saved.Rarity} at {saved.Stat(StatKind.Armour):0.##}");

                  // LetGo acts only on the in-memory entry and is not saved, so this tests that
                  // the armour goes back to the drawn value right away.
                  ItemDatabase.LetGo(saved);
                  if (saved.PinnedStats.Count > 0 || !Near(saved.Stat(StatKind.Armour), drawnArmour))
                      bad.Add($"let go, the hat is at {saved.Stat(StatKind.Armour):0.##} armour with {saved.PinnedStats.Count} set, drawn at {drawnArmour:0.##}");

                  foreach (string line in bad) Console.WriteLine("    " + line);
                  if (bad.Count == 0)
                      Console.WriteLine($"    a rare burning sword set to 0.45/s kept all three through SAVE DESIGN; a hat drawn at {drawnArmour:0.##} armour " +
                                        $"and set to {ruled:0.##} kept it through a load and the armour forge, and went back to {drawnArmour:0.##} let go");
                  return bad.Count == 0;
              }
              finally { try { Directory.Delete(path, true); } catch { } }
          });
        broken += Check("the game hands every Portal save to the copies the player holds, and every loaded save to the library before the player gets it",
            () => {
                // This check reads Game.cs as text, so it fails when the source tree cannot be
                // found.
                string? projectDir = SourceTree();
                if (projectDir is null)
                {
                    Console.WriteLine("    the source tree is not beside the executable, so this check read nothing");
                    return false;
                }
                string rootSource = File.ReadAllText(Path.Combine(projectDir, "Belnozo", "Core", "Game.cs"));
                // Positions of the wiring lines in the source: both follow calls are searched only
                // after the Portal's Saved subscription, and a missing one gives -1.
                int portalAt = rootSource.IndexOf("_portal.Saved +=", StringComparison.Ordinal);
                int followHand = portalAt < 0 ? -1 : rootSource.IndexOf(
                    "_player.FollowAuthored(authored)", portalAt, StringComparison.Ordinal);
                int followGround = portalAt < 0 ? -1 : rootSource.IndexOf(
                    "else if (drop.Item.Pair is not null) DualPairs.FollowAuthored(drop.Item, authored);", portalAt, StringComparison.Ordinal);
                // FollowLibrary and Restore are searched across the whole file; each must appear
                // as exactly that text.
                int followSave = rootSource.IndexOf("SaveSystem.FollowLibrary(save, _items);", StringComparison.Ordinal);
                int restorePlayer = rootSource.IndexOf("SaveSystem.Restore(save, _player);", StringComparison.Ordinal);
                // Restore must occur exactly once: a second search starting one character after
                // the first match must find nothing.
                if (rootSource.Length == 0 || restorePlayer < 0 || rootSource.IndexOf(
                        "SaveSystem.Restore(save, _player);", restorePlayer + 1, StringComparison.Ordinal) >= 0)
                {
                    Console.WriteLine("    FLOOR: Game.cs restores a save's player in no place, or in more than one");
                    return false;
                }
                // The follow calls must come within 400 and 1000 characters after the
                // subscription; for example, a subscription at 1200 with the hand call at 1500
                // (300 apart) passes.
                bool carriesThrough = portalAt >= 0 && followHand > portalAt && followHand - portalAt < 400 &&
                                      followGround > portalAt && followGround - portalAt < 1000;
                // FollowLibrary must come before Restore and less than 300 characters ahead of it,
                // so the library is followed before the player is rebuilt.
                bool carriesIn = followSave >= 0 && followSave < restorePlayer && restorePlayer - followSave < 300;
                if (carriesThrough && carriesIn) return true;
                Console.WriteLine($"    a Portal save {(carriesThrough ? "reaches" : "does not reach")} the player's copies and the pairs on the ground; " +
                                  $"a loaded save {(carriesIn ? "follows" : "does not follow")} the library before the player is restored from it");
                return false;
            });
        return broken;
    }

    /// <summary>
    /// Builds a test sword from one wood column in the middle of the forge grid, trying to place
    /// length + 1 blocks from y = 0; every result shares the name "Checked Sword", and only the id
    /// and length differ.
    /// </summary>
    static ItemDefinition NumbersSword(string id, int length = 6)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Sword);
        int x = design.Width / 2;
        for (int y = 0; y <= length; y++) design.TryPlace(x, y, ForgeLayer.Middle, ForgeMaterial.Wood);
        ItemDefinition item = design.ToItemDefinition();
        item.Id = id;
        item.Name = "Checked Sword";
        return item;
    }

    // A swing of the sword in the hand, from rest, as the player would start it: the
    // seconds the stroke takes, or null if the hand could not swing.
    static float? NumbersSwing(Player player)
    {
        // Resetting the chain first means the timed stroke is the opening one, not a later step in
        // a combo.
        player.ResetChain();
        if (!player.TryAttack()) return null;
        float seconds = player.SwingDuration;
        // Pressing and releasing block ends the stroke, so later swings start from a free hand.
        player.HoldBlock(true);             // leave the first stroke, as a real press-release
        player.HoldBlock(false);
        return seconds;
    }

    // The seconds a sword swings at an attack speed under a cap on swing time: a speed the
    // Gamemaker ruled (pinned) is swung as slow as it was set, an unruled one stops at the cap.
    static float RuledPart(bool ruled, float cap, float attackSpeed)
    {
        // UnpinAll clears any pins the design came with, so attack speed is pinned only on the
        // ruled path.
        ItemDefinition sword = NumbersSword("ruled_sword", 6);
        sword.UnpinAll();
        if (ruled) sword.Override(StatKind.AttackSpeed, attackSpeed);
        else sword.SetStat(StatKind.AttackSpeed, attackSpeed);
        // A copy of the live tuning carries the cap, and the live one is put back whatever happens.
        var capped = System.Text.Json.JsonSerializer.Deserialize<CombatConfig>(
            System.Text.Json.JsonSerializer.Serialize(CombatTuning.Current))!;
        capped.MaxSwingDurationSeconds = cap;
        // Swap installs the capped tuning and hands back the previous one, which the finally puts
        // back even if the timing throws.
        CombatConfig previous = CombatTuning.Swap(capped);
        try { return Player.SwingSecondsFor(sword, sword.Stat(StatKind.AttackSpeed)); }
        finally { CombatTuning.Swap(previous); }
    }

    /// <summary>
    /// Checks a place's furnishings against the teachings: with no place or no whole structure it
    /// returns RiseSay's result for a message; otherwise it lists the problems and passes only when
    /// there are none.
    /// </summary>
    static bool FurnishedByTheTeachings(PoiBlueprint? place, int arenaFloor, float arenaRadius)
    {
        (StructureDefinition definition, int x, int z)? whole = place is null ? null : GreatBoughWhole(place);
        // The catacomb exists only when the place has bosses, and the first boss is placed
        // relative to the whole, for example boss (130, 70) and whole (100, 50) give (30, 20).
        if (whole is null) return RiseSay("    no place to read");
        (int HallFloor, float CatX, float CatZ, float CatRadius)? catacomb = place!.Bosses.Count == 0
            ? null
            : (arenaFloor,
               (float)(place.Bosses[0].X - whole.Value.x),
               (float)(place.Bosses[0].Z - whole.Value.z),
               arenaRadius);
        List<string> problems = FurnishingTeachingProblems(place!, whole.Value, catacomb);
        // At most 20 problems are printed; with 25 the last line reads "... and 5 more".
        foreach (string line in problems.Take(20)) Console.WriteLine($"    {line}");
        if (problems.Count > 20) Console.WriteLine($"    ... and {problems.Count - 20} more");
        // An empty list returns true; otherwise the result of RiseSay, given the count, is
        // returned.
        return problems.Count == 0 || RiseSay($"    {problems.Count} piece(s) break a teaching");
    }
}
