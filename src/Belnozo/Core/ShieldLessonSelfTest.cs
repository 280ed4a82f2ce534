using System.Numerics;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using static Belnozo.Rendering.Widgets;

namespace Belnozo.Core;

/// <summary>
/// The shield lesson's checks (SL1-SL11).
///
/// The fifth step of the first quest: EAT SOME FOOD, then this, then FOLLOW WREN,
/// GATHER WOOD, COOK THE MEAT. The shield in the bag is dropped on the shortsword,
/// the box asks, and COMBINE makes the pair: the shield on the left arm, the sword
/// in the right hand, taken up in the hand.
/// </summary>
public static class ShieldLessonSelfTest
{
    /// <summary>
    /// Runs every shield lesson check in turn and returns the number that failed, so zero means all
    /// passed. A check that throws counts as one failure and the rest still run.
    /// </summary>
    public static int Run()
    {
        var failures = 0;

        failures += Check("SL1 the chest holds the wooden roundshield with the meals, the coin and the sword (the sword last): the library's own file of it when it has one - the Gamemaker's edits stand - else the very item the game mints, so the lesson never depends on a content file a server's folder might lack", SL1TheChest);
        failures += Check("SL2 the shipped shortsword takes the shipped roundshield, either way round, and the pair they make (the shield on the left arm, the sword in the right hand) is the weapon of a captain who has learnt nothing: nothing is gated, the stats are the sword's, the weight both", SL2TheyJoin);
        failures += Check("SL3 the lesson teaches a bag that holds a lone shield and a sword that takes it, in the grid or on the bar, with no shield on an arm - and every other bag (paired already, no shield, no sword, a dagger or a two-hander only, a sword worn out of every square, a quest shield) is skipped, saying why", SL3WhatItTeaches);
        failures += Check("SL4 the pair a SERVER makes on its character when it accepts the step: through the bag's own door, made while a mouthful is still on the way to the mouth (a body nobody ticks), in the sword's cell and taken up in the hand - and only once", SL4TheServersPair);
        failures += Check("SL5 the lesson in the real bag: the shield dragged onto the sword says COMBINE and asks the box, COMBINE makes the pair in the hand; no other drag is offered the box, nothing is dropped, and the food lesson still never combines", SL5TheDrag);
        failures += Check("SL6 every word of the lesson's two cards and of its objective is one the font draws; the second card names the box's own button; the lessons' cards stand apart", SL6TheWords);
        failures += Check("SL7 the step is the fifth of the first quest between EAT SOME FOOD and FOLLOW WREN, given and done in order; the cards never put it in the corner and tick it done with the done sound once - and say nothing at all when the story ends a lesson nobody was taught", SL7TheStep);
        failures += Check("SL8 OLD SAVES: a record written before the lesson (no revision marker) puts every step of the first quest on the same OBJECTIVE it was on - the steps from FOLLOW WREN on moved one place - other quests are never moved, and a record this build writes (with its marker) is read as it stands, through JSON and through the quests the server names", SL8OldSaves);
        failures += Check("SL9 THE SHIELD is a checkpoint (numbered last, reached between THE MEAL and WREN COMES RUNNING, file 31_shield.json), its scene is the meal's, and the lesson comes back from a save waiting - the girl only after it", SL9TheStory);
        failures += Check("SL10 NOTHING PAUSES: the bag is held only inside a scene the server has taken (online) and never with the world held; the lesson's code touches no hold of the world, no time scale, nothing that stands the creatures or the clock still - and the world's tick runs under every screen the bag is one of", SL10NothingPauses);
        failures += Check("SL11 the game wires the lesson (the bite queues it, its end queues the girl, the bag held, the facts, the answers, the save, the new world), the bot's hands drag and press COMBINE as a player does, and the screens draw", SL11Wiring);

        System.Console.WriteLine(failures == 0 ? "All shield lesson checks passed." : $"{failures} shield lesson check(s) FAILED.");
        return failures;
    }

    // ===== checks =====
    #region SL1 THE CHEST

    private static int Check(string what, Func<bool> check)
    {
        // A check that throws is reported with the exception's type and message and counted as
        // failed, so one broken staging never stops the checks after it.
        bool ok;
        try { ok = check(); }
        catch (Exception error)
        {
            System.Console.WriteLine($"  FAIL  {what} - threw {error.GetType().Name}: {error.Message}");
            return 1;
        }

        System.Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Prints each collected problem indented under its check and passes only when the list is
    /// empty. Every check gathers all of its problems before it answers, rather than stopping at
    /// the first.
    /// </summary>
    private static bool Report(List<string> bad)
    {
        foreach (var line in bad) System.Console.WriteLine("    " + line);
        return bad.Count == 0;
    }

    private static string SourceRoot()
    {
        // Walks up from the build output until it finds the folder holding Belnozo.slnx. If
        // none is found it falls back to the working directory, and the source reads below then
        // fail by throwing, which Check counts as a failure.
        DirectoryInfo? folder = new(AppContext.BaseDirectory);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "Belnozo.slnx"))) folder = folder.Parent;
        return Path.Combine(folder?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Line endings are folded to "\n" so the exact-text searches in SL10 and SL11, which cut
    /// method bodies at "\n    }", match on a checkout with CRLF endings too.
    /// </summary>
    private static string Source(params string[] parts)
        => File.ReadAllText(Path.Combine([SourceRoot(), ..parts])).Replace("\r\n", "\n");

    private static ItemDatabase Library()
    {
        // The game's own item library, created if it is missing, so the chest is checked against
        // the content a fresh install would load.
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        return items;
    }

    /// <summary>The shortsword and the shield the chest hands out, the shield the way the game's library has it.</summary>
    private static (ItemDefinition Sword, ItemDefinition Shield) Kit(ItemDatabase items)
    {
        // Both items are taken from the chest rather than the library, so every check works on the
        // copies the captain is actually handed. SL1 proves those are never the library's own
        // objects.
        var chest = WreckChest.Contents(items);
        return (chest.First(i => i.Id == "forged_sword_3"), chest.First(i => i.Id == "wooden_roundshield"));
    }

    /// <summary>A model's cell, from the number the bar is keyed by.</summary>
    private static int Cell(int bar) => Inventory.ReserveIndex(bar);

    /// <summary>
    /// Places the item in the model cell behind bar number `bar`. Only when `hold` is set is that
    /// bar cell taken up into the hand.
    /// </summary>
    private static void OnTheBar(Player player, int bar, ItemDefinition item, bool hold)
    {
        player.Inventory.Place(Cell(bar), item);
        if (hold) player.UseHotbarSlot(bar);
    }

    /// <summary>The captain in the wreck's state: his sword in his hand, his shield and a cooked meal in the bag.</summary>
    private static Player Chested(ItemDatabase items, out ItemDefinition sword, out ItemDefinition shield)
    {
        var (weapon, board) = Kit(items);
        sword = weapon;
        shield = board;

        var player = new Player { Position = new(0, 64, 0) };
        OnTheBar(player, 0, sword, hold: true);
        // The chest's first cooked food goes into the bag. SL4 needs a meal there so it can leave
        // a mouthful on the way to the mouth.
        player.Inventory.TryAdd(WreckChest.Contents(items).First(i => i.Food is { Raw: false }));
        player.Inventory.TryAdd(shield);
        return player;
    }

    /// <summary>
    /// SL1. The chest's shield is the library's own file of "wooden_roundshield"
    /// when it has one, the Gamemaker's edits standing, else the very item the
    /// game mints; the chest never hands out the library's own object.
    /// </summary>
    private static bool SL1TheChest()
    {
        var bad = new List<string>();
        var items = Library();
        // The shield the game would mint with no content file at all. It is the yardstick for both
        // the filed shield and the fallback shield.
        var minted = ForgeSeeds.ShieldItem("wooden_roundshield");

        if (minted is null) bad.Add("the game mints no wooden roundshield");
        else
        {
            var filed = items.Find("wooden_roundshield");
            if (filed is null) bad.Add("content/items holds no wooden_roundshield.json (shipped content: a fresh install and a server's folder must have it)");
            else
            {
                // The file and the mint must agree on name, rarity, kind and category. If they
                // differ, a server whose folder lacks the file would hand out a different shield
                // from one that has it.
                if (filed.Name != minted.Name || filed.Rarity != minted.Rarity || filed.Archetype != Archetype.Shield || filed.Category != ItemCategory.Armour)
                    bad.Add($"the filed shield is {filed.Name}/{filed.Rarity}/{filed.Archetype}, the minted one {minted.Name}/{minted.Rarity}/{minted.Archetype}");
                if (filed.Forge?.Cells.Count != minted.Forge?.Cells.Count)
                    bad.Add($"the filed shield's design has {filed.Forge?.Cells.Count} cells, the minted one's {minted.Forge?.Cells.Count}");
                // Block is a float, so the two are compared within 0.001 rather than for exact
                // equality.
                if (MathF.Abs(filed.Stat(StatKind.Block) - minted.Stat(StatKind.Block)) > 0.001f)
                    bad.Add($"the filed shield blocks {filed.Stat(StatKind.Block)}, the minted one {minted.Stat(StatKind.Block)}");
            }
        }

        var chest = WreckChest.Contents(items);
        // The exact order is fixed: the cooked meal, the coin, the roundshield, then the sword in
        // fourth place, last.
        if (chest.Count != 4
            || chest[0].Food is not { Raw: false } || !Coins.Is(chest[1].Id)
            || chest[2].Id != "wooden_roundshield" || chest[3].Id != "forged_sword_3")
            bad.Add($"the chest holds [{string.Join(", ", chest.Select(i => i.Id))}], not the meals, the coin, the roundshield and the sword last");
        // Each item the chest hands out must be a copy. If the library's own object were handed
        // out, a change to the captain's item would also change the library entry.
        if (chest.Any(i => ReferenceEquals(i, items.Find(i.Id))))
            bad.Add("the chest hands out the library's own item");

        // THE EDITS STAND: with a file of its own the chest carries the file.
        var folder = Path.Combine(Path.GetTempPath(), "bw-shield-lesson-" + Guid.NewGuid().ToString("N"));
        try
        {
            var cached = new ItemDatabase(folder);
            cached.Save(items.Find("forged_sword_3")!.Clone());
            cached.Load();
            var cachedChest = WreckChest.Contents(cached);
            var cachedShield = cachedChest.FirstOrDefault(i => i.Id == "wooden_roundshield");
            if (cachedShield is null) bad.Add("a library with no file of the roundshield: the chest holds none (the lesson would depend on a content file)");
            else if (minted is not null && (cachedShield.Name != minted.Name || MathF.Abs(cachedShield.Stat(StatKind.Block) - minted.Stat(StatKind.Block)) > 0.001f || !Shields.IsShield(cachedShield)))
                bad.Add("the chest's fallback shield is not the one the game mints");
            if (cachedChest.Count == 0 || cachedChest[^1].Id != "forged_sword_3") bad.Add("with the fallback shield the sword is not last");

            // The second half of the same folder: a renamed shield is saved under the same id. It
            // proves a Gamemaker's edit to the file wins over the mint, and that the edited shield
            // is still handed out as a copy.
            var custom = minted!.Clone();
            custom.Name = "Captain's Own Buckler";
            cached.Save(custom);
            cached.Load();
            var asked = WreckChest.Contents(cached).FirstOrDefault(i => i.Id == "wooden_roundshield");
            if (asked is null || asked.Name != custom.Name || ReferenceEquals(asked, cached.Find("wooden_roundshield")))
                bad.Add("an edited library file of the shield is not what the chest hands out (or it hands out the library's own object)");
        }
        finally { try { Directory.Delete(folder, true); } catch { } }

        // And the captain's kit is well within his capability.
        var (weapon, board) = Kit(items);
        var unlearnt = new Player();
        // A Player fresh from its constructor has learnt nothing. Both items must be allowed to
        // him and must name no demand, or the lesson would teach a pair he could not use.
        if (!GearTier.Allows(unlearnt, weapon) || GearTier.Demands(weapon) is not null)
            bad.Add("a captain with nothing learnt may not wield the shortsword");
        if (!GearTier.Allows(unlearnt, board) || GearTier.Demands(board) is not null)
            bad.Add($"a captain with nothing learnt may not hold the roundshield: {GearTier.Refusal(board)}");

        return Report(bad);
    }

    #endregion
    #region SL2 THEY JOIN, AND WHAT THE PAIR IS

    /// <summary>
    /// SL2. The shipped shortsword takes the shipped roundshield, either way
    /// round. The pair they make holds the sword in the right hand and the
    /// shield on the left arm; its blow is the sword's, its weight both, and a
    /// captain with nothing learnt takes it up in the hand.
    /// </summary>
    private static bool SL2TheyJoin()
    {
        var bad = new List<string>();
        var (sword, shield) = Kit(Library());

        if (!Shields.Takes(sword)) bad.Add("the shipped shortsword does not take a shield (a one-handed sword, not a dagger, not stackable)");
        if (!Shields.Joinable(shield)) bad.Add("the shipped roundshield cannot be joined");
        // The join must be offered whichever item is dragged. SL5 relies on this for the reverse
        // drag, where the sword is dropped onto the shield.
        if (!Shields.CanJoin(sword, shield) || !Shields.CanJoin(shield, sword)) bad.Add("the pair is not offered either way round");
        if (!DualPairs.CanPair(sword, shield) || !DualPairs.CanPair(shield, sword)) bad.Add("the bag's own question does not agree");

        // Join takes the dragged item first and the target second. Here the sword is the dragged
        // item and the shield the surface, and the pair must still put the sword in the right hand
        // and the shield on the left arm.
        var pair = DualPairs.Join(sword, shield);                      // the sword on the drag, the shield on the surface
        if (pair.Id != "pair_forged_sword_3_wooden_roundshield") bad.Add($"the pair is {pair.Id}");
        if (!ReferenceEquals(pair.Pair!.Right, sword) || !ReferenceEquals(pair.Pair.Left, shield))
            bad.Add("the pair's right hand is not the sword and its left arm the shield");
        if (!Shields.Carries(pair) || !ReferenceEquals(Shields.ShieldOf(pair), shield)) bad.Add("the pair does not carry the shield");
        // The pair's damage must equal the sword's alone, within 0.0001. For weight, a 1.2 sword
        // and a 2.0 shield must give a 3.2 pair.
        if (MathF.Abs(pair.Stat(StatKind.Damage) - sword.Stat(StatKind.Damage)) > 0.0001f) bad.Add("the pair's blow is not the sword's alone");
        if (MathF.Abs(pair.Stat(StatKind.Weight) - (sword.Stat(StatKind.Weight) + shield.Stat(StatKind.Weight))) > 0.001f)
            bad.Add("the pair's weight is not both's");

        // Unlearnt, taken up in the hand from the bar.
        var captain = new Player();
        // The pair goes straight into the model cell for bar 0, with no tier check in the way, and
        // is then taken up. Both Wielded and MainHand must point at it.
        captain.Inventory.Place(Cell(0), pair);
        captain.UseHotbarSlot(0);
        if (!ReferenceEquals(captain.Wielded, pair) || !ReferenceEquals(captain.Equipment.MainHand, pair))
            bad.Add("a captain with nothing learnt cannot take the pair up in the hand");
        return Report(bad);
    }

    #endregion
    #region SL3 WHAT THE CHEST IS, AND WHAT THE BAG HAS

    /// <summary>
    /// SL3. One Player per state the bag can be in, and whether the lesson
    /// teaches it (with the couple it joins) or skips it (and why).
    /// </summary>
    private static bool SL3WhatItTeaches()
    {
        var bad = new List<string>();
        var items = Library();

        // THE ONE THE GAME GIVES: shield in the bag, sword wielded.
        var carried = Chested(items, out var chestSword, out var chestShield);
        // This is the state the wreck leaves the captain in, and the case the lesson exists for.
        Pick("the chest's kit (sword in hand, shield in the bag)", carried, teaches: true, weapon: chestSword, shield: chestShield);

        // IN THE BAG, NOT WIELDED.
        var whole = Kit(items);
        var spare = new Player();
        spare.Inventory.TryAdd(whole.Sword);
        spare.Inventory.TryAdd(whole.Shield);
        Pick("the sword in the bag, not wielded", spare, teaches: true, weapon: whole.Sword, shield: whole.Shield);

        // ON THE BAR.
        var barred = Kit(items);
        var onTheBar = new Player();
        // The shield sits on bar 3 and is not held, while the sword on bar 0 is. This shows a
        // shield on the bar counts as a lone shield, just as one in the grid does.
        OnTheBar(onTheBar, bar: 3, barred.Shield, hold: false);
        OnTheBar(onTheBar, bar: 0, barred.Sword, hold: true);
        Pick("the shield on the bar", onTheBar, teaches: true, weapon: barred.Sword, shield: barred.Shield);

        // PAIRED ALREADY: nothing to teach.
        var already = Kit(items);
        var paired = new Player();
        paired.Inventory.Place(Cell(0), DualPairs.Join(already.Sword, already.Shield));
        paired.UseHotbarSlot(0);
        Pick("a shield on a sword's arm already", paired, teaches: false, whyContains: "on a weapon's arm already");

        // A pair is already in the hand, and a spare sword and shield are in the bag. The pair in
        // the hand wins, so the lesson is skipped even though a couple could be formed from the
        // spares.
        var morePairs = Kit(items);
        var spares = Kit(items);
        var morePaired = new Player();
        morePaired.Inventory.Place(Cell(0), DualPairs.Join(morePairs.Sword, morePairs.Shield));
        morePaired.UseHotbarSlot(0);
        morePaired.Inventory.TryAdd(spares.Sword);
        morePaired.Inventory.TryAdd(spares.Shield);
        Pick("a shield on a sword's arm already, a spare shield and a spare sword in the bag", morePaired, teaches: false, whyContains: "on a weapon's arm already");

        // The pair is equipped out of the bag so it sits in no square at all. The lesson must
        // still find it on the arm and skip.
        var worn = Kit(items);
        var spareAgain = Kit(items);
        var wornPairs = new Player();
        var pair = DualPairs.Join(worn.Sword, worn.Shield);
        wornPairs.Inventory.TryAdd(pair);
        wornPairs.EquipFromInventory(pair);
        wornPairs.Inventory.TryAdd(spareAgain.Sword);
        wornPairs.Inventory.TryAdd(spareAgain.Shield);
        // This guards the staging itself. If the pair were still in a square, the skip below would
        // prove nothing about worn gear.
        if (wornPairs.Inventory.IndexOf(pair) >= 0 || !ReferenceEquals(wornPairs.Equipment.MainHand, pair))
            bad.Add("the staging did not take the pair out of every square");
        Pick("a pair worn out of every square, a spare shield and a spare sword in the bag", wornPairs, teaches: false, whyContains: "on a weapon's arm already");

        // NO SHIELD: nothing to teach.
        var noShield = Kit(items);
        var bareSword = new Player();
        OnTheBar(bareSword, bar: 0, noShield.Sword, hold: true);
        Pick("no shield in the bag", bareSword, teaches: false, whyContains: "no shield");

        var noSword = Kit(items);
        var bareShield = new Player();
        bareShield.Inventory.TryAdd(noSword.Shield);
        Pick("a shield and no blade", bareShield, teaches: false, whyContains: "no sword");

        // A STACKABLE weapon and a two-handed one: neither takes a shield.
        var direct = Kit(items).Shield;
        var daggerOnly = new Player();
        daggerOnly.Inventory.TryAdd(direct);
        // A stackable dagger does not take a shield, so this bag counts as having no sword at all.
        daggerOnly.Inventory.TryAdd(MicroBladeFixture.Sword(ForgeMaterial.Wood));
        Pick("a dagger only", daggerOnly, teaches: false, whyContains: "no sword");

        // Looks for any shipped one-handed-looking blade that is sheathed on the back, meaning a
        // two-hander. If the content holds none, this case is silently left out.
        var twoHander = items.Weapons
            .FirstOrDefault(w => w.Archetype is Archetype.Sword or Archetype.Greatsword && w.Pair is null && !w.Quest
                                 && Sheaths.SlotFor(w) == SheathSlot.Back);
        if (twoHander is not null)
        {
            var laden = Kit(items).Shield;
            var twoHanded = new Player();
            twoHanded.Inventory.TryAdd(laden);
            twoHanded.Inventory.TryAdd(twoHander.Clone());
            Pick($"a two-hander only ({twoHander.Id})", twoHanded, teaches: false, whyContains: "no sword");
        }

        // The sword is moved out of the bag into equipment before the shield is added. A sword
        // held in no square counts as no sword.
        var worn2 = Kit(items);
        var wornSword = new Player();
        wornSword.Inventory.TryAdd(worn2.Sword);
        wornSword.EquipFromInventory(worn2.Sword);
        wornSword.Inventory.TryAdd(worn2.Shield);
        if (wornSword.Inventory.IndexOf(worn2.Sword) >= 0) bad.Add("the staging did not take the sword out of every square");
        Pick("the sword worn out of every square", wornSword, teaches: false, whyContains: "no sword");

        // A QUEST SHIELD: never the captain's to teach him.
        var (questBlade, questBoard) = Kit(items);
        // This is one of Kit's copies, so marking it as a quest item leaves the chest and library
        // untouched.
        questBoard.Quest = true;
        var quest = new Player();
        OnTheBar(quest, 0, questBlade, hold: true);
        quest.Inventory.TryAdd(questBoard);
        Pick("a quest shield", quest, teaches: false);

        // TWO OF EACH: the sword in the hand and the captain's own roundshield are the couple.
        var primary = Kit(items);
        // A second sword that takes a shield: stone_shortsword if it is shipped, else the first
        // other one-hander that takes a shield. The First call throws if there is none, and Check
        // then counts a failure.
        ItemDefinition second = items.Find("stone_shortsword")?.Clone()
            ?? items.Weapons.First(w => Shields.Takes(w) && w.Id != "forged_sword_3").Clone();
        // The copper targe is a second shield that is not the captain's own. The couple must still
        // be the sword in the hand and the chest's roundshield.
        ItemDefinition seizedShield = ForgeSeeds.ShieldItem("copper_targe")!;
        var ambiguous = new Player();
        // The second sword sits on bar 0 but is not held, and the chest sword on bar 1 is held.
        // This way neither the lower bar number nor insertion order can pick the right couple by
        // accident.
        OnTheBar(ambiguous, bar: 0, second, hold: false);
        OnTheBar(ambiguous, bar: 1, primary.Sword, hold: true);
        ambiguous.Inventory.TryAdd(seizedShield);
        ambiguous.Inventory.TryAdd(primary.Shield);
        Pick("two swords and two shields: the one in the hand, the captain's own roundshield", ambiguous, teaches: true,
            weapon: primary.Sword, shield: primary.Shield);

        return Report(bad);

        // Compares the verdict with the expectation. When teaching, it also checks that the couple
        // is these exact objects. When skipping, it checks only that the reason holds the given
        // fragment, and cases with no fragment check the verdict alone.
        void Pick(string what, Player player, bool teaches, string? whyContains = null, ItemDefinition? weapon = null, ItemDefinition? shield = null)
        {
            var verdict = ShieldLesson.Teaches(player);
            if (verdict != teaches)
            {
                bad.Add(what + ": the lesson " + (verdict ? "is taught" : "is skipped"));
                return;
            }
            if (teaches)
            {
                // A teaching verdict with no couple is recorded as a failure and the rest of this
                // case is not checked.
                if (ShieldLesson.CoupleOf(player) is not { } couple) { bad.Add(what + ": taught with no couple to join"); return; }
                if (weapon is not null && !ReferenceEquals(couple.Item1, weapon)) bad.Add($"{what}: the sword it joins is {couple.Item1.Id}, not the expected one");
                if (shield is not null && !ReferenceEquals(couple.Item2, shield)) { bad.Add($"{what}: the shield it joins is {couple.Item2.Id}, not the expected one"); return; }
            }
            else if (whyContains is not null && !ShieldLesson.WhyNot(player).Contains(whyContains, StringComparison.Ordinal))
                bad.Add($"{what}: skipped for '{ShieldLesson.WhyNot(player)}', not '{whyContains}'");
        }
    }

    #endregion
    #region SL4 THE SERVER'S PAIR

    /// <summary>
    /// SL4. The pair a SERVER makes on its character when it accepts the step:
    /// made while a mouthful is still on the way to the mouth, where the bag's
    /// own COMBINE refuses busy hands, in the sword's cell and taken up in the
    /// hand. The step pairs once, only for the lesson's own step, and hands a
    /// bare character nothing.
    /// </summary>
    private static bool SL4TheServersPair()
    {
        var bad = new List<string>();
        var items = Library();
        var player = Chested(items, out var sword, out var shield);

        var meal = player.Inventory.Items.First(i => i.Food is { Raw: false });
        // Starts a real meal so the character's hands are busy. This is the condition in which the
        // bag's own COMBINE must refuse.
        if (player.Eat(meal, true) is not Meal.Eaten || !player.IsEating)
            bad.Add("the staging did not leave a mouthful on its way");
        // Combine is called twice. The first result must not be done, and the second must carry
        // the HandsBusy refusal, so the refusal is stable rather than a one-off.
        var refused = PairDoors.Combine(player, sword, shield);
        if (refused.Done || PairDoors.Combine(player, sword, shield).Refusal is not PairRefusal.HandsBusy)
            bad.Add("the bag's COMBINE did not refuse busy hands (the reason the lesson's door is another)");

        // The lesson's own door must pair through busy hands. A server accepting the step has no
        // player at a screen to wait for.
        var paired = ShieldLesson.PairIn(player);
        if (paired is null || !ReferenceEquals(paired.Pair?.Right, sword) || !ReferenceEquals(paired.Pair.Left, shield))
            bad.Add("the step's pair was not made with a mouthful on its way");
        else
        {
            if (!ReferenceEquals(player.Wielded, paired) || !ReferenceEquals(player.Equipment.MainHand, paired))
                bad.Add("the pair is not in the hand");
            // The pair replaces the sword in its own bar cell, 0, rather than landing in the first
            // free cell.
            if (player.Hotbar.IndexOf(paired) != 0)
                bad.Add($"the pair is in bar cell {player.Hotbar.IndexOf(paired)}, not the sword's cell 0");
            // No shield may be left in the bag, and neither item may still be recorded at any home
            // of its own. Otherwise the same item would exist twice.
            if (player.Inventory.Items.Any(Shields.IsShield) || player.HomesOf(shield).Count != 0 || player.HomesOf(sword).Count != 0)
                bad.Add("the shield or the sword is still in a home of its own");
        }

        // ONCE: a second step does nothing (the shield is gone, the sword is worn).
        if (ShieldLesson.PairIn(player) is not null) bad.Add("a second step made a second pair");

        // No mouthful on the way: the pair is taken up in the hand all the same.
        var bare = new Player();
        var (pairStandingSword, pairStandingShield) = Kit(items);
        // The sword is on bar 2 and not held, so the hand is empty. The pair must still end up in
        // the hand, not merely on the bar.
        OnTheBar(bare, bar: 2, pairStandingSword, hold: false);
        bare.Inventory.TryAdd(pairStandingShield);
        if (bare.Wielded is not null) bad.Add("the staging held something");
        var made = ShieldLesson.PairIn(bare);
        if (made is null || !ReferenceEquals(bare.Wielded, made)) bad.Add("a pair made with the hand empty is not taken up in the hand");

        // A pair combined at rest in a bag square is taken up onto the bar and into the hand.
        var bagGrid = new Player();
        var (bagSword, bagShield) = Kit(items);
        bagGrid.Inventory.TryAdd(bagShield);
        bagGrid.Inventory.TryAdd(bagSword);
        // CombineAtRest joins the pair inside the bag grid, not in a reserve cell. This sets up
        // the case where TakeUpThePair must move it onto the bar.
        var inBag = PairDoors.CombineAtRest(bagGrid, bagShield, bagSword).Made;
        if (inBag is null || Inventory.IsReserve(bagGrid.Inventory.IndexOf(inBag)))
            bad.Add("the staging did not leave the pair in a bag square");
        else if (!ShieldLesson.TakeUpThePair(bagGrid) || !ReferenceEquals(bagGrid.Wielded, inBag) || bagGrid.Hotbar.IndexOf(inBag) < 0)
            bad.Add("a pair in a bag square was not taken up onto the bar and into the hand");

        // Through StoryGoods.Hand: only the lesson's step done makes the pair, and only once.
        var handed = Chested(items, out _, out _);
        handed.Eat(handed.Inventory.Items.First(i => i.Food is { Raw: false }), true);
        // Neither a Give report of the lesson's step nor a Step report of another step may make
        // the pair. Only the Step of pair_the_shield does.
        StoryGoods.Hand(handed, StoryKind.Give, "pair_the_shield", items, null, true);
        StoryGoods.Hand(handed, StoryKind.Step, "eat_something", items, null, true);
        if (ShieldLesson.Paired(handed)) bad.Add("a report that is not the lesson's step made the pair");
        StoryGoods.Hand(handed, StoryKind.Step, "pair_the_shield", items, null, true);
        if (!ShieldLesson.Paired(handed) || handed.Inventory.Items.Any(Shields.IsShield))
            bad.Add("the lesson's step, through StoryGoods.Hand, made no pair");
        // The step is reported again. There must still be exactly one pair, with nothing
        // duplicated.
        StoryGoods.Hand(handed, StoryKind.Step, "pair_the_shield", items, null, true);
        if (handed.Inventory.Items.Count(Shields.Carries) != 1) bad.Add("the lesson's step done again made a second pair");

        // With no shield to pair there is no pair, and nothing else is handed over.
        var bareHanded = new Player();
        if (ShieldLesson.PairIn(bareHanded) is not null) bad.Add("a bare character was paired");
        // A step report for a character with nothing to pair must leave the bag empty. The step
        // gives no items of its own.
        StoryGoods.Hand(bareHanded, StoryKind.Step, "pair_the_shield", items, null, true);
        if (bareHanded.Inventory.Items.Any()) bad.Add("the lesson's step handed a bare character something");
        return Report(bad);
    }

    #endregion
    #region SL5 THE DRAG, THE BOX, AND NOTHING ELSE

    /// <summary>The centre of whatever square or end the screen drew at <paramref name="cell"/>.</summary>
    private static Vector2 Centre(BagRig rig, int cell)
        => (Inventory.IsReserve(cell) ? rig.Screen.BarCentre(cell - 24) : rig.Screen.SquareCentre(cell))
               ?? throw new InvalidOperationException($"the screen drew nothing at cell {cell}");

    /// <summary>
    /// Reads back the text the UI queued this frame, using PhysicsSelfTest's reader.
    /// </summary>
    private static List<PhysicsSelfTest.Written> Said(BagRig rig) => PhysicsSelfTest.ReadBack(rig.Ui);

    /// <summary>
    /// A substring match, so the word may sit inside a longer line on the screen.
    /// </summary>
    private static bool Said(BagRig rig, string text) => Said(rig).Any(w => w.Text.Contains(text));

    private static (InventoryScreen.DialogRect Panel, InventoryScreen.DialogRect Take, InventoryScreen.DialogRect Combine) BoxAt(BagRig rig)
        => InventoryScreen.CombineDialogLayout(rig.CanvasWidth, rig.CanvasHeight);

    /// <summary>
    /// A bag the lesson is held in: a cooked meal in the bag's first square,
    /// the shield in square 4 and the sword in the hand on the bar.
    /// </summary>
    private static BagRig LessonRig(ItemDatabase items, out ItemDefinition sword, out ItemDefinition shield, bool shieldLesson = true)
    {
        var (weapon, board) = Kit(items);
        sword = weapon;
        shield = board;
        var rig = new BagRig();
        var player = rig.Player;
        OnTheBar(player, bar: 0, sword, hold: true);
        player.Inventory.Place(0, WreckChest.Contents(items).First(i => i.Food is { Raw: false }));
        player.Inventory.Place(4, shield);

        // The card is shown without text and advanced 0.6 seconds, then the screen 0.95 seconds,
        // before the first frame, so the card and the flash are already up when a check reads
        // them.
        var card = new LessonCard();
        card.Show(ShieldLesson.Pack, held: false);
        card.Update(0.6f);
        if (shieldLesson) rig.Screen.BeginShieldLesson(card);
        else rig.Screen.BeginFoodLesson(card);
        // With shieldLesson set to false, the same bag is opened under the food lesson instead,
        // for the check that the food lesson never combines.
        rig.Screen.Update(0.95f);
        rig.Frame();
        return rig;
    }

    /// <summary>
    /// SL5. The lesson in the real bag. The shield dragged ONTO the sword says
    /// COMBINE and the drop opens ONE box, nothing moved yet; COMBINE makes the
    /// pair on the sword's cell and in the hand. The sword dragged onto the
    /// shield asks too, and so does a sword in a bag square. A meal or two
    /// daggers ask nothing, the shield let go over the world is not dropped,
    /// the food lesson never combines, and with the lesson over the bag's own
    /// rule asks the box again.
    /// </summary>
    private static bool SL5TheDrag()
    {
        var bad = new List<string>();
        var items = Library();

        // THE DRAG: the shield over the sword says COMBINE; the drop opens the box.
        {
            var rig = LessonRig(items, out var sword, out var shield);
            var player = rig.Player;
            // The shield lesson must also report the food lesson as on. It works inside the food
            // lesson's restrictions rather than in place of them.
            if (!rig.Screen.TeachesShield || !rig.Screen.FoodLesson) bad.Add("the lesson is on and the bag does not hold it (every restriction of the food lesson stands under it)");
            if (!Said(rig, "SHIELD") || !Said(rig, ShieldLesson.Pack.Carry)) bad.Add("the lesson's card is not drawn over the bag");

            var aboard = Centre(rig, 4);
            // Finds a solid fill of the legend colour, smaller than 200 pixels each way, that
            // covers the centre of square 4. That is the gold flash over the shield.
            float solid = UiRenderer.CellU('\t');
            if (!rig.Ui.QueuedForChecks().Any(q => q.U == solid && SL11Colour(q.Colour) && q.W < 200 && q.H < 200
                                                   && aboard.X >= q.X && aboard.X <= q.X + q.W && aboard.Y >= q.Y && aboard.Y <= q.Y + q.H))
                bad.Add("the shield does not flash gold where it lies");

            // A drag that is not let go of, so the ghost over the sword can be read before the
            // drop.
            rig.Drag(Centre(rig, 4), Centre(rig, Cell(0)), false);
            if (!Said(rig).Any(w => w.Text == "COMBINE" && w.Colour == CharacterTheme.Gold))
                bad.Add("the ghost of the shield over the sword does not say COMBINE");
            var over = Centre(rig, Cell(0));
            // The screen's pure rule must agree with what was drawn for the shield held over the
            // sword.
            if (InventoryScreen.OutcomeOf(shield, over, true, false, sword)
                != InventoryScreen.DragOutcome.Combine)
                bad.Add("OutcomeOf shield over sword is not Combine");
            rig.Screen.OnPointerUp(over, player);
            rig.Frame(over);
            // The box is a tuple of target, dragged item and a third part. The target must be the
            // item dropped onto, and nothing may have moved before COMBINE is pressed.
            if (rig.Screen.CombineBox is not var (target, blade, _)) bad.Add("the shield dropped on the sword opened no box");
            else
            {
                if (!ReferenceEquals(target, sword) || !ReferenceEquals(blade, shield))
                    bad.Add("the box's target is not the sword dropped ON and its dragged blade the shield");
                if (!ReferenceEquals(player.Inventory.At(4), shield) || !ReferenceEquals(player.Hotbar[0], sword))
                    bad.Add("the box opened and something had already moved");
            }
            if (!Said(rig, "TAKE UP THE SHIELD")) bad.Add("the box does not say TAKE UP THE SHIELD");
            if (ShieldLesson.Paired(player)) bad.Add("a pair was made before COMBINE was pressed");

            // In this layout, COMBINE is the button placed in the Take slot, so the click goes to
            // Take's centre.
            if (!rig.Click(BoxAt(rig).Take.Centre, false)) bad.Add("a click at the centre of COMBINE answered nothing");
            rig.Frame();
            var paired = ShieldLesson.PairOf(player);
            if (paired is null) bad.Add("COMBINE left no pair");
            else
            {
                if (!ReferenceEquals(paired.Pair!.Right, sword) || !ReferenceEquals(paired.Pair.Left, shield))
                    bad.Add("the pair is not the sword with the shield on its arm");
                if (player.Hotbar.IndexOf(paired) != 0 || !ReferenceEquals(player.Wielded, paired))
                    bad.Add("the pair is not on the sword's cell and in the hand");
            }
            // Combining must leave nothing on the floor. Neither the sword nor the shield may be
            // dropped when it leaves its square.
            if (rig.Floor.Count != 0) bad.Add("COMBINE put something on the ground");
            if (rig.Screen.CombineBox is not null) bad.Add("the box is still up after COMBINE");
        }

        // THE REVERSE DRAG asks too: the sword dragged onto the shield in the grid.
        { var rig = LessonRig(items, out var sword, out var shield);
          // The reverse drag is let go at once. The box's target is then the shield and the
          // dragged item is the sword.
          rig.Drag(Centre(rig, Cell(0)), Centre(rig, 4), true);
          if (rig.Screen.CombineBox is not var (target, blade, _) || !ReferenceEquals(target, shield) || !ReferenceEquals(blade, sword))
              bad.Add("the sword dragged onto the shield in the grid opened no box"); }

        // A SWORD IN A BAG SQUARE: the drop opens the box, and COMBINE makes the
        // pair in the sword's own square.
        {
            var (swordOne, shieldOne) = Kit(items);
            // A bare rig with no meal and nothing on the bar. Both items sit in grid squares, so
            // this covers a sword that was never wielded.
            var rigged = new BagRig();
            rigged.Player.Inventory.Place(2, swordOne);
            rigged.Player.Inventory.Place(4, shieldOne);
            var card = new LessonCard();
            card.Show(ShieldLesson.Pack, held: false);
            rigged.Screen.BeginShieldLesson(card);
            rigged.Frame();
            rigged.Drag(Centre(rigged, 4), Centre(rigged, 2), true);
            if (rigged.Screen.CombineBox is null)
                bad.Add("a shield dragged onto a sword in a bag square opened no box");
            else
            {
                rigged.Click(BoxAt(rigged).Take.Centre, false);
                rigged.Frame();
                if (rigged.Player.Inventory.At(2) is not { Pair: not null } paired || !Shields.Carries(paired))
                    bad.Add("COMBINE left no pair in the sword's square");
            }
        }

        // NO OTHER DRAG ASKS: a meal dropped on the sword and two daggers dragged
        // together ask no box and make no pair.
        { var rig = LessonRig(items, out _, out _);
          // Two wooden micro-blades are stackable daggers. The bag's own rule might offer them a
          // box, but the lesson must not.
          rig.Player.Inventory.Place(8, MicroBladeFixture.Sword(ForgeMaterial.Wood));
          rig.Player.Inventory.Place(9, MicroBladeFixture.Sword(ForgeMaterial.Wood));
          rig.Frame();

          rig.Drag(Centre(rig, 0), Centre(rig, Cell(0)), true);
          if (rig.Screen.CombineBox is not null) bad.Add("a meal dropped on the sword asked the box");

          rig.Drag(Centre(rig, 8), Centre(rig, 9), true);
          if (rig.Screen.CombineBox is not null) bad.Add("two daggers dragged together during the shield lesson asked the box (only the shield and its sword may)");
          if (ShieldLesson.Paired(rig.Player)) bad.Add("a pair was made by a drag the lesson does not teach");
        }
        { var rig = LessonRig(items, out _, out var shield);
          // A point near the bottom-right corner, which is taken to be off the bag over the world.
          // Letting go there must put the shield back in square 4 and drop nothing.
          var next = new Vector2(rig.CanvasWidth - 30, rig.CanvasHeight - 30);
          rig.Drag(Centre(rig, 4), next, true);
          if (rig.Floor.Count != 0 || !ReferenceEquals(rig.Player.Inventory.At(4), shield))
              bad.Add("the shield let go over the world was dropped, or left its square");
          if (!Said(rig, "DROP THE SHIELD ONTO YOUR SWORD"))
              bad.Add("the bag does not say where the shield goes");
        }

        // THE FOOD LESSON NEVER COMBINES the shield.
        { var rig = LessonRig(items, out var sword, out var shield, shieldLesson: false);
          rig.Drag(Centre(rig, 4), Centre(rig, Cell(0)), true);
          if (rig.Screen.CombineBox is not null) bad.Add("the food lesson let the shield be dragged onto the sword");
          if (rig.Screen.TeachesShield) bad.Add("the food lesson says it teaches the shield"); }

        // With the lesson over, the bag's own rule asks the box again.
        { var rig = LessonRig(items, out _, out _);
          // Ending the lesson must release the food lesson's hold too. After that, the bag's own
          // rule offers the box for the same drag.
          rig.Screen.EndShieldLesson();
          if (rig.Screen.TeachesShield || rig.Screen.FoodLesson) bad.Add("the lesson ended and the bag is still held");
          rig.Frame();
          rig.Drag(Centre(rig, 4), Centre(rig, Cell(0)), true);
          if (rig.Screen.CombineBox is null) bad.Add("with the lesson over a shield dragged onto a sword asks no box (it is the bag's own rule)"); }
        { var rig = LessonRig(items, out _, out _);
          rig.Screen.Update(0.3f);
          rig.Frame();
          // Forty queued draws is a floor for the card, the bag and the flash together. Fewer
          // means the lesson's screen did not draw.
          if (rig.Ui.QueuedForChecks().Count < 40) bad.Add("the lesson drew next to nothing"); }
        return Report(bad);
    }

    #endregion
    #region SL6 THE WORDS, AND THAT THEY DRAW

    /// <summary>
    /// SL6. Every word the lesson shows is one the font has, the second card
    /// names the box's COMBINE button, the card follows the box, and the
    /// shield's cards stand apart from the food lesson's.
    /// </summary>
    private static bool SL6TheWords()
    {
        var bad = new List<string>();
        foreach (var (what, lesson) in new[] { ("the drag card", ShieldLesson.Pack), ("the press card", ShieldLesson.Press) })
        {
            if (lesson.Title != "SHIELD" || lesson.Button != LessonButton.Left)
                bad.Add($"{what} is {lesson.Title}/{lesson.Button}");
            // The font maps any glyph it lacks to the same index as a space. So a glyph other than
            // space that shares that index would show as a blank.
            int blank = BitmapFont.IndexOf(' ');
            foreach (var word in new[] { lesson.Title, lesson.Line, lesson.Carry })
                foreach (var glyph in word)
                    if (glyph != ' ' && BitmapFont.IndexOf(glyph) == blank)
                        bad.Add($"'{glyph}' in \"{word}\" ({what}) draws as a blank");
            // The card holds at most 64 characters in its line and 40 in its carry text.
            if (lesson.Line.Length > 64 || lesson.Carry.Length > 40)
                bad.Add($"{what} is too long for the card ({lesson.Line.Length}/{lesson.Carry.Length} characters)");
            if (lesson.Line != lesson.Line.ToUpperInvariant() || lesson.Carry != lesson.Carry.ToUpperInvariant())
                bad.Add(what + " is not upper case like the food lesson's");
        }
        if (!ShieldLesson.Press.Carry.Contains("COMBINE", StringComparison.Ordinal))
            bad.Add("the second card does not name the box's own button");
        if (!ShieldLesson.Pack.Carry.Contains("SHIELD", StringComparison.Ordinal)
            || !ShieldLesson.Pack.Carry.Contains("SWORD", StringComparison.Ordinal))
            bad.Add("the first card does not name the shield and the sword");

        // The first card while the box is closed, and the second card, naming COMBINE, once it is
        // open.
        if (ShieldLesson.CardFor(false) != ShieldLesson.Pack
            || ShieldLesson.CardFor(true) != ShieldLesson.Press)
            bad.Add("the card does not follow the box");
        if (ReferenceEquals(ShieldLesson.Pack, MealLesson.Pack) || ShieldLesson.Pack.Title == MealLesson.Pack.Title)
            bad.Add("the lessons' cards are not apart");

        var objective = Quests.Shipwrecked.Objectives.First(o => o.Id == "pair_the_shield");
        if (objective.Text != "COMBINE YOUR SHIELD WITH YOUR SWORD")
            bad.Add($"the objective says '{objective.Text}', the lesson's words 'COMBINE YOUR SHIELD WITH YOUR SWORD'");
        foreach (var glyph in objective.Text)
            if (glyph != ' ' && BitmapFont.IndexOf(glyph) == BitmapFont.IndexOf(' '))
                bad.Add($"'{glyph}' in the objective draws as a blank");
        // These are the box's and the bag's own phrases, which SL5 reads off the screen. They must
        // all draw as well.
        foreach (var word in new[] { "TAKE UP THE SHIELD", "LEFT ARM", "RIGHT BUTTON RAISES IT - RIGHT-CLICK THE PAIR TO SEPARATE", "DROP THE SHIELD ONTO YOUR SWORD" })
            foreach (var glyph in word)
                if (glyph != ' ' && BitmapFont.IndexOf(glyph) == BitmapFont.IndexOf(' '))
                    bad.Add($"'{glyph}' in \"{word}\" draws as a blank");
        return Report(bad);
    }

    #endregion
    #region SL7 THE FIFTH STEP, AND WHAT ENDS IT

    /// <summary>
    /// SL7. The first quest's steps are EAT, THEN the shield, THEN follow,
    /// gather, cook. Given and done come in order; the lesson is never put in
    /// the corner, ticking the pair done plays the done sound ONCE, and when the
    /// story ends a lesson nobody was taught nothing at all is said. A save on
    /// the step lands quiet, and the journal lists the step done.
    /// </summary>
    private static bool SL7TheStep()
    {
        var bad = new List<string>();

        // THE FIRST QUEST'S LIST: the shield fifth, the counts unmoved.
        var ids = Quests.Shipwrecked.Objectives.Select(o => o.Id).ToArray();
        // The eight ids in order. The shield is at index 4, and only the pack, at index 1, has a
        // count, which is 3.
        var wanted = new[] { "loot_the_chest", "kill_the_pack", "defeat_the_skeleton", "eat_something", "pair_the_shield", "follow_wren", "gather_wood", "cook_the_meat" };
        if (!ids.SequenceEqual(wanted)) bad.Add("the first quest's objectives are [" + string.Join(", ", ids) + "]");
        if (Quests.Shipwrecked.Objectives[1].Count != 3 || Quests.Shipwrecked.Objectives.Where((_, i) => i != 1).Any(o => o.Count != 0))
            bad.Add("a count of the first quest's objectives moved");

        // THE REVISION'S STEP is the shield's, and the ledger's rules hold whole.
        if (Quests.Shipwrecked.Objectives[4].Id != "pair_the_shield")
            bad.Add("the revision's index is not the shield lesson's place");
        // The ledger's rules must place the step on the beach and give it at least one second. A
        // step with no minimum time could be accepted the moment it is given.
        if (StoryRules.PlaceOf("pair_the_shield") != StoryPlace.Beach || StoryRules.MinSeconds("pair_the_shield") < 1f)
            bad.Add("the step has no place or no time in the ledger's rules");

        // A STEP IS EACH PLAYER'S OWN: a party does not share it, and only the step done makes the pair.
        if (PartySteps.Shared("pair_the_shield"))
            bad.Add("a party shares the shield lesson (each player's own bag teaches their own hands)");
        // The step must pair every time it is reported and must not pay only once. Guarding
        // against a second pair is the job of PairIn, which SL4 checks.
        if (StoryGoods.PaysOnce(StoryKind.Step, "pair_the_shield") || !StoryGoods.Pairs(StoryKind.Step, "pair_the_shield")
            || StoryGoods.Pairs(StoryKind.Give, "pair_the_shield") || StoryGoods.Pairs(StoryKind.Step, "eat_something"))
            bad.Add("StoryGoods names the wrong step (the pair is made by the step done, every time, and by no other)");

        // THE KEEPER: given and done in order; the girl only after it.
        var keeper = new QuestKeeper();
        var heard = new List<string>();
        keeper.ObjectiveGiven += (_, o) => heard.Add("give " + o.Id);
        keeper.ObjectiveDone += (_, o) => heard.Add("done " + o.Id);
        keeper.Start(Quests.Shipwrecked, false);
        keeper.Complete("loot_the_chest", true);
        // Each Complete with holdNext set to true holds the next step back until Give is called.
        // So the given and done events must come in the order the steps are released.
        keeper.Give();
        for (int i = 0; i < 3; i++) keeper.Advance("kill_the_pack", i == 2);
        keeper.Give();
        keeper.Complete("defeat_the_skeleton", true);
        keeper.Give();
        keeper.Complete("eat_something", true);
        // Completing the bite holds the shield back: it is next, and there is no current objective
        // until Give.
        if (keeper.Next?.Id != "pair_the_shield" || keeper.Objective is not null) bad.Add("the bite does not hold the shield lesson back");
        if (keeper.Complete("pair_the_shield", false)) bad.Add("the lesson was done before it was given");
        keeper.Give();
        if (keeper.Objective?.Id != "pair_the_shield") bad.Add("the lesson is not the objective once given");
        keeper.Complete("pair_the_shield", true);
        if (keeper.Next?.Id != "follow_wren") bad.Add("the pair does not hold the girl's walk back");
        // By operator precedence this reads A or B or (C and D). The ordering of done
        // pair_the_shield against give follow_wren is only checked once follow_wren has been
        // given.
        if (!heard.Contains("give pair_the_shield")
            || heard.IndexOf("done eat_something") > heard.IndexOf("give pair_the_shield")
            || heard.IndexOf("done pair_the_shield") > heard.IndexOf("give follow_wren")
            && heard.Contains("give follow_wren"))
            bad.Add("the keeper's events are out of order: " + string.Join(", ", heard));

        // THE CARDS: never in the corner, ticked done once with the done sound, and NOTHING when the story hushes it.
        var quiet = new Heard();
        // Every sound is routed into the Heard recorder and put back in finally, so no sound is
        // played and the override never leaks into other checks.
        var previous = Sfx.Override;
        Sfx.Override = quiet;
        try
        {
            var plain = new QuestKeeper();
            var cards = new QuestCards();
            plain.ObjectiveGiven += cards.ObjectiveGiven;
            plain.ObjectiveDone += cards.ObjectiveDone;
            plain.Start(Quests.Shipwrecked, false);
            plain.Complete("loot_the_chest", false);
            plain.Complete("kill_the_pack", false);
            while (plain.Objective?.Id == "kill_the_pack") plain.Advance("kill_the_pack", false);
            plain.Complete("defeat_the_skeleton", false);
            plain.Complete("eat_something", true);
            // 600 ticks of 1/60 second, about ten seconds, let the earlier cards finish. The list
            // of sounds is then cleared, so only what the shield step plays is counted.
            for (int i = 0; i < 600; i++) cards.Update(1f / 60f);
            quiet.Played.Clear();

            plain.Give();
            // Five seconds after the shield is given, it must not be the shown objective, and no
            // path reveal may have started.
            for (int i = 0; i < 300; i++) cards.Update(1f / 60f);
            if (cards.Shown is not null || cards.PathReveal > 0) bad.Add("the shield lesson is in the corner as an objective to walk to");
            if (quiet.Played.Contains("objective_new")) bad.Add("the shield lesson, given, chimed as a new objective");

            plain.Complete("pair_the_shield", true);
            cards.Update(1f / 60f);
            if (cards.ShownDone?.Id != "pair_the_shield") bad.Add("the pair made is not ticked done in the corner");
            // The done sound must play exactly once. Not hearing it counts as a failure, just as
            // hearing it twice does.
            if (quiet.Played.Count(s => s == "objective_done") != 1) bad.Add($"the done sound played {quiet.Played.Count(s => s == "objective_done")} times, not once");

            // The hushed cards: a step the story ended without teaching - NOTHING is said.
            var hushed = new QuestKeeper();
            var silent = new QuestCards();
            hushed.ObjectiveGiven += silent.ObjectiveGiven;
            hushed.ObjectiveDone += silent.ObjectiveDone;
            hushed.Start(Quests.Shipwrecked, false);
            hushed.Complete("loot_the_chest", false);
            hushed.Complete("kill_the_pack", false);
            while (hushed.Objective?.Id == "kill_the_pack") hushed.Advance("kill_the_pack", false);
            hushed.Complete("defeat_the_skeleton", false);
            hushed.Complete("eat_something", true);
            for (int i = 0; i < 600; i++) silent.Update(1f / 60f);
            quiet.Played.Clear();

            // The hush is turned on only around Give and Complete, the way the game's skip does
            // it. The five seconds of updates after it is let go must still say nothing.
            silent.Hush = true;
            hushed.Give();
            hushed.Complete("pair_the_shield", true);
            silent.Hush = false;
            for (int i = 0; i < 300; i++) silent.Update(1f / 60f);
            if (silent.ShownDone is not null || silent.Shown is not null || quiet.Played.Count != 0)
                bad.Add("a lesson the story ended without teaching was announced (" + string.Join(", ", quiet.Played) + ")");
            if (hushed.Next?.Id != "follow_wren") bad.Add("the hushed step did not move the quest on");

            // A SAVE lands ON the step: nothing in the corner, no arrow.
            var loaded = new QuestCards();
            // Restores the cards as if a save had landed on objective 4, the shield step.
            loaded.Restore(Quests.Shipwrecked, Quests.Shipwrecked.Objectives[4]);
            if (loaded.Shown is not null || loaded.PathReveal > 0) bad.Add("a save on the lesson put it in the corner");
            // The bite at index 3 goes in the corner, while the shield step at index 4 does not.
            if (!QuestCards.InTheCorner(Quests.Shipwrecked.Objectives[3]) || QuestCards.InTheCorner(Quests.Shipwrecked.Objectives[4]))
                bad.Add("the corner knows the wrong objective");
        }
        finally { Sfx.Override = previous; }

        var book = new QuestKeeper();
        book.Start(Quests.Shipwrecked, false);
        book.Complete("loot_the_chest", false);
        while (book.Objective?.Id == "kill_the_pack") book.Advance("kill_the_pack", false);
        book.Complete("defeat_the_skeleton", false);
        book.Complete("eat_something", false);
        // The quest is completed with nothing held back, to reach a journal in which the shield
        // step is listed as done.
        book.Complete("pair_the_shield", false);
        var line = QuestBook.Of(book).First(l => l.Quest == Quests.Shipwrecked);
        if (line.Steps.All(s => s.Text != "COMBINE YOUR SHIELD WITH YOUR SWORD")
            || !line.Steps.First(s => s.Text == "COMBINE YOUR SHIELD WITH YOUR SWORD").Done)
            bad.Add("the journal does not list the lesson done");
        return Report(bad);
    }

    #endregion
    #region SL8 OLD SAVES MOVE THEIR OBJECTIVE

    /// <summary>
    /// The first quest's seven steps as they were before the shield step, which is now at index 4,
    /// was added. Old records index into this list.
    /// </summary>
    static readonly string[] OldList = { "loot_the_chest", "kill_the_pack", "defeat_the_skeleton", "eat_something", "follow_wren", "gather_wood", "cook_the_meat" };

    /// <summary>
    /// SL8. OLD SAVES: a first-quest record with no revision marker lands on the
    /// SAME OBJECTIVE it was saved at - the steps from FOLLOW WREN on moved one
    /// place. Other quests are never moved. A record written with the marker is
    /// read as it stands, through JSON and through the server's own word, and a
    /// newer revision's marker moves nothing.
    /// </summary>
    private static bool SL8OldSaves()
    {
        var bad = new List<string>();

        // 1. THE SEVEN-STEP LIST: an old count lands on the step it was saved at.
        for (int old = 0; old <= OldList.Length; old++)
            foreach (var held in new[] { false, true })
            {
                // Past the last step, the quest is already finished, so being held back there has
                // no meaning and that pair is skipped.
                if (old == OldList.Length && held) continue;
                var keeper = new QuestKeeper();
                keeper.RestoreFrom(new[] { new SavedQuest
                {
                    Id = "shipwrecked", Step = old, Waiting = held,
                    Progress = old == 1 ? 2 : 0,          // THE PACK's count of 3, one short
                } });
                var at = keeper.Objective ?? keeper.Next;
                // With no marker, the old step must land on the same id. For example, old step 4,
                // follow_wren, comes back at new step 5.
                var wanted = old < OldList.Length ? OldList[old] : null;
                if (at?.Id != wanted) bad.Add($"an old record at step {old}{(held ? " held back" : "")} comes back at {at?.Id ?? "the end"}, not {wanted ?? "the end"}");
                // Being held back survives the move, except at the end, where nothing is left to
                // hold.
                if (keeper.Waiting != (held && old < OldList.Length)) bad.Add($"an old record at step {old}: held back {keeper.Waiting}, was {held}");
                if (old == 1 && !held && keeper.Progress != 2) bad.Add("the pack's count was lost in the move");
            }

        // 2. Other quests are never moved.
        foreach (var quest in Quests.All.Concat(Quests.Side).Where(q => q.Id != "shipwrecked"))
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                var keeper = new QuestKeeper();
                keeper.RestoreFrom(new[] { new SavedQuest { Id = quest.Id, Step = i } });
                if (keeper.Step != i) bad.Add($"an old record of {quest.Id} at step {i} came back at {keeper.Step}");
            }

        // 3. THIS BUILD'S MARKER: a record with it is read as it stands, written
        //    again with it, through JSON and through the server's own word.
        for (int i = 0; i <= Quests.Shipwrecked.Objectives.Count; i++)
        {
            var current = new QuestKeeper();
            current.RestoreFrom(new[]
            {
                new SavedQuest { Id = QuestKeeper.RevisionId(2), Step = -4, Paid = true },
                new SavedQuest { Id = "shipwrecked", Step = i },
            });
            if (current.Step != i) bad.Add($"a current record at step {i} came back at {current.Step}");

            var written = new List<SavedQuest>();
            current.CaptureTo(written);
            if (!written.Any(w => w.Step == -4 && w.Id == QuestKeeper.RevisionId(2)))
                bad.Add("a quest on is written without its revision marker");
            // The active quest is written first, ahead of the marker. Nothing here fixes the
            // marker's own position.
            if (written.Count == 0 || written[0].Id != "shipwrecked")
                bad.Add("the quest on is not the first entry of the record");

            var read = JsonSerializer.Deserialize<List<SavedQuest>>(JsonSerializer.Serialize(written));
            var fromFile = new QuestKeeper();
            fromFile.RestoreFrom(read!);
            if (fromFile.Step != i || fromFile.Active != Quests.Shipwrecked)
                bad.Add($"a current record at step {i} did not survive JSON ({fromFile.Step})");

            // The same record goes through the server's QuestState form and back through SavedOf.
            // If the marker is dropped on that path, steps would be moved a second time.
            var word = new QuestState
            {
                Quests = written.Select(w => new QuestStateEntry(w.Id, w.Step, w.Paid, w.Waiting)).ToList(),
                Judged = 1,
            };
            var fromServer = new QuestKeeper();
            fromServer.RestoreFrom(StoryClient.SavedOf(word, new QuestKeeper()));
            if (fromServer.Step != i)
                bad.Add($"the server's own word at step {i} came back at {fromServer.Step} (the marker was lost on the way)");
        }

        var wroteWithMarker = new List<SavedQuest>();
        var built = new QuestKeeper();
        built.Start(Quests.Shipwrecked, false);
        // A finished quest leaves nothing active, so no marker is written, and the quest must
        // still come back finished without one.
        built.Finish();                                 // done, asleep - a save's last word
        built.CaptureTo(wroteWithMarker);
        if (wroteWithMarker.Any(n => n.Step == -4)) bad.Add("a record with no quest on carries a marker");
        var again = new QuestKeeper();
        again.RestoreFrom(wroteWithMarker);
        if (!again.Finished("shipwrecked") || again.Active is not null) bad.Add("a finished quest did not come back finished");
        var ahead2 = new QuestKeeper();
        ahead2.RestoreFrom(new[]
        {
            new SavedQuest { Id = QuestKeeper.RevisionId(7), Step = -4 },
            new SavedQuest { Id = "shipwrecked", Step = 6 },
        });
        if (ahead2.Step != 6) bad.Add($"a newer revision's step 6 came back at {ahead2.Step}");
        // A marker id is "records:" followed by a number. An empty suffix or one that is not a
        // number reads as no revision at all.
        if (QuestKeeper.RevisionOf("shipwrecked") is not null || QuestKeeper.RevisionOf("records:") is not null
            || QuestKeeper.RevisionOf("records:x") is not null || QuestKeeper.RevisionOf("records:3") != 3)
            bad.Add("the marker's id is not read right");

        // From revision 1, steps 0 to 3 stay put and steps 4 to 7 each move up one. For example,
        // old step 4 becomes 5.
        foreach (var (old, wanted) in new[] { (0, 0), (3, 3), (4, 5), (5, 6), (6, 7), (7, 8) })
        {
            if (Quests.StepOfRevision("shipwrecked", old, 1) != wanted)
                bad.Add($"StepOfRevision({old}) is {Quests.StepOfRevision("shipwrecked", old, 1)}, not {wanted}");
        }
        // From revision 2, and for any other quest, nothing moves.
        if (Quests.StepOfRevision("shipwrecked", 6, 2) != 6 || Quests.StepOfRevision("back_on_your_feet", 6, 1) != 6)
            bad.Add("StepOfRevision moved something it must not");
        return Report(bad);
    }

    #endregion
    #region SL9 THE CHECKPOINT AND THE SAVE

    /// <summary>
    /// SL9. THE STORY: the checkpoint THE SHIELD, numbered last, file
    /// 31_shield.json, reached between THE MEAL and WREN COMES RUNNING; its
    /// scene is THE MEAL's until the pair is made, and the lesson comes back
    /// WAITING from a save at the step - never once the pair is made, never
    /// with no quest at all. The older snapshots keep their numbers.
    /// </summary>
    private static bool SL9TheStory()
    {
        var bad = new List<string>();
        if (StoryCheckpoints.Title(StoryPoint.Shield) != "THE SHIELD") bad.Add("the checkpoint is not titled THE SHIELD");
        // The checkpoint is numbered last so that earlier snapshot files keep their numbers. With
        // 32 values, the shield is 31.
        if ((int)StoryPoint.Shield != Enum.GetValues<StoryPoint>().Length - 1) bad.Add("the checkpoint is not numbered last (31)");
        if (Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Shield, "x")) != "31_shield.json") bad.Add("its snapshot is not 31_shield.json");
        // The checkpoint must be found by its name, its number, and its file stem alike.
        if (StoryCheckpoints.Find("shield") != StoryPoint.Shield || StoryCheckpoints.Find("31") != StoryPoint.Shield
            || StoryCheckpoints.Find("31_shield") != StoryPoint.Shield) bad.Add("BW_TESTSAVE does not find it");
        if (Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Meal, "x")) != "04_meal.json"
            || Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.NewMill, "x")) != "30_newmill.json")
            bad.Add("an older snapshot's number moved");

        // Progress maps to its checkpoint: the first quest standing at the lesson
        // - given or held back - is THE SHIELD, and the girl only after it.
        var keeper = new QuestKeeper();
        keeper.Start(Quests.Shipwrecked, false);
        keeper.Complete("loot_the_chest", true);    keeper.Give();
        for (int i = 0; i < 3; i++) keeper.Advance("kill_the_pack", i == 2);
        keeper.Give();
        keeper.Complete("defeat_the_skeleton", true); keeper.Give();
        if (StoryCheckpoints.At(keeper, ambushPlaced: false) != StoryPoint.Meal) bad.Add("the bite is not THE MEAL");
        keeper.Complete("eat_something", true);
        if (StoryCheckpoints.At(keeper, ambushPlaced: false) != StoryPoint.Shield) bad.Add("the lesson held back is not THE SHIELD");
        keeper.Give();
        if (StoryCheckpoints.At(keeper, ambushPlaced: false) != StoryPoint.Shield) bad.Add("the lesson given is not THE SHIELD");
        keeper.Complete("pair_the_shield", true);
        if (StoryCheckpoints.At(keeper, ambushPlaced: false) != StoryPoint.Wren) bad.Add("the pair made is not WREN COMES RUNNING");

        // THE SCENE is the meal's until the pair is made, and the girl's once she is queued.
        foreach (var stage in Enum.GetValues<ShieldStage>())
        {
            var facts = new StoryFacts { Shield = stage };
            var scene = facts.Scene();
            var wanted = stage == ShieldStage.Done ? null : "meal";
            if (scene != wanted) bad.Add($"the shield lesson at {stage} is scene '{scene ?? "none"}', not '{wanted ?? "none"}'");
        }
        var queued = new StoryFacts { Shield = ShieldStage.Bag, Wren = WrenStage.Due };
        if (queued.Scene() != "wren") bad.Add("the girl's scene does not win once she is queued");
        // The bite done and the lesson due must still give the meal's scene. If no scene applied
        // in between, the online phase would be left between the two.
        if (new StoryFacts { Meal = MealStage.Done, Shield = ShieldStage.Due }.Scene() is not "meal") bad.Add("the bite done and the lesson due is not still the meal's scene (the phase must not be left between them)");

        var meal = StoryScenes.Find("meal");
        if (meal is null || !meal.Quests.Contains("shipwrecked") || meal.AnyQuest || meal.ByTicket) bad.Add("the meal scene is not the first quest's");
        var ledger = new StoryLedger(0);
        ledger.Start("shipwrecked", false, 1, Vector3.Zero, null);
        if (meal is null || !ledger.SceneAllowed(meal, 2)) bad.Add("the server's ledger does not allow the meal's scene while the first quest is on");

        var saved = new QuestKeeper();
        saved.RestoreFrom(new[]
        {
            new SavedQuest { Id = QuestKeeper.RevisionId(2), Step = -4 },
            new SavedQuest { Id = "shipwrecked", Step = 4, Waiting = true },      // the shield's step, held back
        });
        var run = ShieldLesson.Restored(saved);
        // A save held back at the shield step returns the lesson as Due, with its clock under the
        // 3.2-second moment, so it waits. A second restore must not wait less than 1.2 seconds.
        if (run is null || run.Stage != ShieldStage.Due || run.Clock >= 3.2f) bad.Add("a save at the held-back lesson does not bring it back waiting");
        var again = ShieldLesson.Restored(saved);
        if (again is not null && again.Clock < 1.2f) bad.Add("the restored lesson waits too long");
        saved.Give();
        var given = ShieldLesson.Restored(saved);
        // Even once the step is given, a restore comes back Due and not in the bag, because the
        // bag is never saved open.
        if (given is null || given.Stage != ShieldStage.Due) bad.Add("a save at the given lesson does not bring it back waiting (a bag is never saved open)");
        saved.Complete("pair_the_shield", true);
        if (ShieldLesson.Restored(saved) is not null) bad.Add("a save after the lesson brings it back");
        if (ShieldLesson.Restored(new QuestKeeper()) is not null) bad.Add("a save with no quest brings it back");
        return Report(bad);
    }

    #endregion
    #region SL10 NOTHING PAUSES

    /// <summary>
    /// SL10. When the lesson begins: a single player at its moment, online only
    /// once the server has taken the scene, and a scene never taken is not
    /// taught. The bag is held only in a taken scene online and let go once the
    /// scene is lost; the lesson's code touches no hold of the world, and the
    /// world's tick runs under every screen of a game in play.
    /// </summary>
    private static bool SL10NothingPauses()
    {
        var bad = new List<string>();
        // Moment is when the lesson is first due, and Asked, at 21 seconds, is late enough for a
        // fight to stop delaying it. Online, it is also late enough for an untaken scene to be
        // skipped.
        const float Moment = 3.2f, Asked = 21f;

        void Is(string what, ShieldLesson.DueVerdict got, ShieldLesson.DueVerdict want) { if (got != want) bad.Add($"{what}: {got}, not {want}"); }

        // SINGLE PLAYER: teaches at its moment; another hold, a body not on its
        // feet, or an early fight waits.
        Is("single player at its moment", ShieldLesson.Due(Moment, free: true, otherHold: false, inFight: false, online: false, sceneHeld: false), ShieldLesson.DueVerdict.Begin);
        Is("single player before its moment", ShieldLesson.Due(Moment - 0.1f, free: true, otherHold: false, inFight: false, online: false, sceneHeld: false), ShieldLesson.DueVerdict.Wait);
        Is("single player with another hold on the world", ShieldLesson.Due(Moment + 5f, free: true, otherHold: true, inFight: false, online: false, sceneHeld: false), ShieldLesson.DueVerdict.Wait);
        Is("single player not on foot / not alive", ShieldLesson.Due(Moment + 5f, free: false, otherHold: false, inFight: false, online: false, sceneHeld: false), ShieldLesson.DueVerdict.Wait);
        Is("single player in a fight, early", ShieldLesson.Due(Moment + 5f, free: true, otherHold: false, inFight: true, online: false, sceneHeld: false), ShieldLesson.DueVerdict.Wait);
        Is("single player in a fight, late (not for ever)", ShieldLesson.Due(Asked, free: true, otherHold: false, inFight: true, online: false, sceneHeld: false), ShieldLesson.DueVerdict.Begin);

        // ONLINE: begins once the server has taken the scene; a scene it never
        // takes, asked long past its moment, is not taught.
        Is("ONLINE with the scene taken, at its moment", ShieldLesson.Due(Moment, free: true, otherHold: false, inFight: false, online: true, sceneHeld: true), ShieldLesson.DueVerdict.Begin);
        Is("ONLINE with the scene NOT taken: waits", ShieldLesson.Due(Moment + 5f, free: true, otherHold: false, inFight: false, online: true, sceneHeld: false), ShieldLesson.DueVerdict.Wait);
        Is("ONLINE with the scene never taken, past the time it may wait: not taught", ShieldLesson.Due(Asked, free: true, otherHold: false, inFight: false, online: true, sceneHeld: false), ShieldLesson.DueVerdict.SkipForTheScene);
        Is("ONLINE in a fight with the scene taken, late", ShieldLesson.Due(Asked, free: true, otherHold: false, inFight: true, online: true, sceneHeld: true), ShieldLesson.DueVerdict.Begin);
        // Any time at all, even 10000 seconds, with the scene never taken still ends in a skip,
        // never a begin.
        Is("ONLINE: never begins in the shared world, whatever else is true", ShieldLesson.Due(10000, free: true, otherHold: false, inFight: false, online: true, sceneHeld: false), ShieldLesson.DueVerdict.SkipForTheScene);

        // THE HOLD: a single player's own; online, held ONLY while the scene is taken.
        if (!ShieldLesson.MayHold(false, false) || !ShieldLesson.MayHold(true, true)
            || ShieldLesson.MayHold(true, false))
            bad.Add("MayHold is not 'single player always, online only in a taken scene'");

        // LETTING GO: only online, once the scene has been lost for a while; a moment's loss is weathered.
        if (ShieldLesson.LetsGoOfTheBag(false, false, 100f)) bad.Add("single player let go of the bag for a scene it does not have");
        // Losing the scene for 2.9 seconds is weathered, while 3 seconds lets go, so the limit
        // lies between them.
        if (ShieldLesson.LetsGoOfTheBag(true, true, 100f) || ShieldLesson.LetsGoOfTheBag(true, false, 2.9f))
            bad.Add("a held scene, or a moment's loss, let the hands go");
        if (!ShieldLesson.LetsGoOfTheBag(true, false, 3f))
            bad.Add("a scene lost for good does not let the hands go");

        // THE SCENE HELD: only the ask the server took, never across a new ask,
        // a scene left or a new session.
        var std = new StoryClient(new QuestKeeper(), () => true, () => false, () => null, () => Vector3.Zero);
        std.Begin();
        if (std.SceneHeld) bad.Add("a scene is held before any is asked for");
        std.Phase.Update("meal", 0.1f, false);
        if (std.SceneHeld) bad.Add("the scene is held before the server has said so");
        // Only an answer carrying the current request's sequence number holds the scene. An answer
        // to another number, or to an ask that has since been replaced, does not.
        std.SceneTaken(std.Phase.Seq);
        if (!std.SceneHeld) bad.Add("the scene is not held once the server took it");
        // The cast to ushort matches the sequence number's type.
        std.SceneTaken((ushort)(std.Phase.Seq + 7)); // an answer to another ask
        if (std.SceneHeld) bad.Add("an answer to another request held the scene");
        std.SceneTaken(std.Phase.Seq);
        std.Phase.Update("wren", 0.1f, false); // the next chapter: a new ask
        if (std.SceneHeld) bad.Add("a new request (the next chapter) is held before the server answered it");
        std.SceneTaken(std.Phase.Seq);
        if (!std.SceneHeld) bad.Add("the next chapter, answered, is not held");
        // A null scene leaves the phase, and the scene must then be let go.
        std.Phase.Update(null, 7f, false);
        if (std.SceneHeld) bad.Add("a scene left is still held");
        std.Begin();
        if (std.SceneHeld) bad.Add("a new session keeps the last one's scene");

        // The lesson's code touches no hold of the world.
        foreach (var (path, text) in new[] { ("Intro/GameShield.cs", Source("Core", "Intro", "GameShield.cs")), ("Intro/ShieldLesson.cs", Source("Core", "Intro", "ShieldLesson.cs")) })
            foreach (var word in new[] { "HoldForLesson(", "_hold =", "_hold=", "new LessonHold", "StoryTimeScale", "_storyTimeScale", "StoryHoldsThePlayer", "TickLessonHold", "Paused", "SuppressWildSpawns", "ClearMobs", "Dismiss(", "_entities.Clear", "_weather", "_day.", "DayCycle", "TimeScale" })
                if (text.Contains(word, StringComparison.Ordinal))
                    bad.Add($"{path} uses '{word}': the lesson must hold the hands and nothing of the world");
        var game = Source("Core", "Game.cs");
        // The world ticks under every screen of a game in play.
        if (!game.Contains("private bool WorldInPlay => _worldStarted && !_menuVista && _screen is not (Screen.MainMenu or Screen.Loading or Screen.Intro);", StringComparison.Ordinal))
            bad.Add("the bag is not a screen of a game in play");
        if (!game.Contains("private bool Paused => !WorldInPlay || LessonHeld;", StringComparison.Ordinal))
            bad.Add("something else now pauses the world");
        if (!game.Contains("else UpdateGameplay(dt * StoryTimeScale);", StringComparison.Ordinal)
            || !game.Contains("if (LessonHeld) TickLessonHold(dt);", StringComparison.Ordinal))
            bad.Add("the world's tick is not run for every screen of a game in play (the lesson's hold is the wolves' and the skeleton's alone)");
        // THE BAG IS HELD by either lesson through one property.
        if (!Source("Core", "Intro", "GameMeal.cs").Contains("private bool BagLessonHolds => (_meal is { Stage: MealStage.Bag } || _shield is { Stage: ShieldStage.Bag }) && _screen == Screen.Inventory;", StringComparison.Ordinal))
            bad.Add("the bag is not held for both lessons by one property");

        // The story's holds of the hands are unchanged and know nothing of the shield lesson.
        var story = Source("Core", "Intro", "GameStory.cs");
        if (!story.Contains("private bool StoryHoldsControls => StoryScenePlaying || LessonHeld || StoryHoldsThePlayer;", StringComparison.Ordinal))
            bad.Add("the hands' holds were changed");
        if (story.Contains("_shield", StringComparison.Ordinal))
            bad.Add("the story's holds know the shield lesson (it is the bag's, not the world's)");
        return Report(bad);
    }

    #endregion
    #region SL11 THE GAME'S SIDE AND THE BOT'S

    /// <summary>
    /// SL11. The game wires it: the bite queues the lesson, each ending of the
    /// lesson (done or skipped) queues the girl, the skip is hushed, the pair
    /// completes the step holding the next back; the reset, the restore and the
    /// tick; the bag held; the scene's facts and answers online. The bot drags
    /// the shield and presses COMBINE by its label as a player does, never
    /// through the game's own doors; and the lesson's screens draw.
    /// </summary>
    private static bool SL11Wiring()
    {
        var bad = new List<string>();
        void Has(string text, string needle, string what) { if (!text.Contains(needle, StringComparison.Ordinal)) bad.Add(what + " is not wired"); }

        var meal = Source("Core", "Intro", "GameMeal.cs");
        var shield = Source("Core", "Intro", "GameShield.cs");
        var shore = Source("Core", "Intro", "GameShore.cs");
        var online = Source("Core", "GameOnlineStory.cs");
        var stories = Source("Core", "StoryClient.cs");
        var botScreens = Source("Core", "StoryBot", "GameStoryBotScreens.cs");
        var bot = Source("Core", "StoryBot", "GameStoryBot.cs");

        // The bite queues the lesson - not the girl; the lesson's end queues the
        // girl, done or skipped.
        var ate = meal[meal.IndexOf("private void AteForTheStory()", StringComparison.Ordinal)..];
        // Cuts the method body at the first line holding only its four-space closing brace. This
        // depends on the member indentation used in these files.
        ate = ate[..ate.IndexOf("\n    }", StringComparison.Ordinal)];
        if (!ate.Contains("QueueShield();", StringComparison.Ordinal) || ate.Contains("QueueWren();", StringComparison.Ordinal))
            bad.Add("the bite does not queue the shield lesson (and only it)");
        var done = shield[shield.IndexOf("private void CompleteTheLesson(", StringComparison.Ordinal)..];
        done = done[..done.IndexOf("\n    }", StringComparison.Ordinal)];
        var skipped = shield[shield.IndexOf("private void SkipTheLesson(", StringComparison.Ordinal)..];
        skipped = skipped[..skipped.IndexOf("\n    }", StringComparison.Ordinal)];
        // The girl must be queued whether the lesson is completed or skipped, so the story cannot
        // stall after the lesson.
        if (!done.Contains("QueueWren();", StringComparison.Ordinal) || !skipped.Contains("QueueWren();", StringComparison.Ordinal))
            bad.Add("the girl does not come after the lesson (done or skipped)");
        // THE SKIP'S REPORT IS HUSHED - and the hush let go of again.
        if (!skipped.Contains("_questCards.Hush = true;", StringComparison.Ordinal) || !skipped.Contains("_questCards.Hush = false;", StringComparison.Ordinal))
            bad.Add("the skip is not hushed (and let go of)");
        // THE PAIR MADE completes the step, holding the next back.
        if (!done.Contains("_quests.Complete(Quests.PairTheShieldId, holdNext: true)", StringComparison.Ordinal))
            bad.Add("the pair does not complete the step holding the next back");

        // The new world's reset, the save's restore, the tick.
        Has(shore, "ResetShield();", "the new world's reset");
        Has(shore, "RestoreShield();", "the save's restore");
        Has(shore, "TickShield(dt);", "the lesson's tick");
        // The bag open on the lesson is watched beside the food lesson's.
        Has(Source("Core", "Game.cs"), "TickBagLesson(dt);\n            TickShieldBag(dt);", "the bag open on the lesson, watched beside the food lesson's");
        Has(meal, "(_meal is { Stage: MealStage.Bag } || _shield is { Stage: ShieldStage.Bag }) && _screen == Screen.Inventory", "the bag held for both lessons");

        // The scene's facts and the server's answers.
        Has(online, "Shield = _shield?.Stage,", "the scene's facts");
        Has(online, "Story.SceneTaken(answer.Seq);", "the server's taking of the scene being kept");
        Has(stories, "if (Shield is { } shield && shield != ShieldStage.Done) return \"meal\";", "the lesson's scene");

        // The wait for the scene, the bag let go of when it is lost, the hold
        // only in a taken scene, and the pair taken up in the hand.
        Has(shield, "ShieldLesson.Due(run.Clock, FreeForTheStory(), LessonHeld, _entities.PlayerInCombat, Online, Online && Story.SceneHeld)", "the wait for the scene online");
        Has(shield, "ShieldLesson.LetsGoOfTheBag(Online, sceneHeld, run.Unheld)", "the hands let go of when the scene is lost");
        Has(shield, "ShieldLesson.MayHold(Online, Online && Story.SceneHeld)", "the bag reopened only in a taken scene");
        Has(shield, "if (run.Landed <= 0f) ShieldLesson.TakeUpThePair(_player);", "the pair taken up in the hand");

        // THE STALL WATCH knows the lesson's stage.
        Has(bot, "{_meal?.Stage}|{_shield?.Stage}|", "the stall watch's knowledge of the lesson");

        // THE BOT drags it as a player does: its route, its own lesson, COMBINE
        // by its label, the squares the screen drew - never the game's doors.
        Has(botScreens, "if (_shield is { Stage: ShieldStage.Bag })", "the bot's route to the shield lesson");
        Has(botScreens, "private void BotShieldLesson(BotBrain bot, double age)", "the bot's shield lesson");
        Has(botScreens, "if (label != \"COMBINE\") continue;", "the bot's press of COMBINE by its label");
        Has(botScreens, "_inventory.BarCentre(at - Items.Inventory.Capacity) : _inventory.SquareCentre(at)", "the bot's drag by the squares the screen drew");
        var botBag = botScreens[botScreens.IndexOf("private void BotShieldLesson(", StringComparison.Ordinal)..];
        // The bot's lesson is searched from its method up to the next summary comment, THE FOOD
        // LESSON. None of the game's doors may appear in it, because the bot must act only through
        // the mouse.
        botBag = botBag[..botBag.IndexOf("/// <summary>THE FOOD LESSON", StringComparison.Ordinal)];
        foreach (var word in new[] { "PairDoors", "PairIn", "_quests.", "Story.", "Combine(", "CompleteTheLesson" })
            if (botBag.Contains(word, StringComparison.Ordinal)) bad.Add("the bot's shield lesson calls '" + word + "' (its hands are the mouse's alone)");

        // And the shield's own card and its own box draw (--questshot).
        var folder = Path.Combine(Path.GetTempPath(), "bw-shield-lesson-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            foreach (var shot in new[] { "shield", "shieldbox" })
            {
                var path = Path.Combine(folder, shot + ".png");
                var previous = System.Console.Out;
                // The console is silenced while each shot is drawn and restored in finally. A PNG
                // under 20000 bytes is taken as a blank render.
                System.Console.SetOut(TextWriter.Null);
                int code;
                try { code = QuestShot.Run(shot, path); }
                finally { System.Console.SetOut(previous); }
                if (code != 0 || !File.Exists(path) || new FileInfo(path).Length < 20000) bad.Add($"--questshot {shot} drew nothing ({code})");
            }
        }
        finally { try { Directory.Delete(folder, recursive: true); } catch { } }

        return Report(bad);
    }

    #endregion
    /// <summary>
    /// Matches a colour within 0.02 of the legend colour on each channel, with alpha above 0.05, so
    /// that translucent fades still count.
    /// </summary>
    internal static bool SL11Colour(Vector4 c) => MathF.Abs(c.X - Legend.X) < 0.02f && MathF.Abs(c.Y - Legend.Y) < 0.02f && MathF.Abs(c.Z - Legend.Z) < 0.02f && c.W > 0.05f;

    #region THE AUDIO

    /// <summary>A thing that writes down the objective cards' notes.</summary>
    private sealed class Heard : ISoundSink
    {
        public readonly List<string> Played = new();
        public void Play(string name, float volume = 1, float pitch = 1) => Played.Add(name);
        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1) => Played.Add(name);
    }

    #endregion
}
