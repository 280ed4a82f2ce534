using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>The buyer's claim of this car, proved on the cars (HR69): the deed a body holds, the coin it
/// is bought for, its line of ground, its walls, its mark in the book, what theft means here, and the
/// sign that stands by its door.</summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>The fishing pole as the tackle mints it.</summary>
    private static ItemDefinition DeedPole() =>
        Tackle.Mint().First(i => i.Id == "fishing_pole");

    /// <summary>A tool that is no pole - a sword, an axe - for the ones that must not be turned away.</summary>
    private static ItemDefinition DeedOtherTool() =>
        new() { Id = "some_other_tool", Name = "Some Other Tool", Category = ItemCategory.Tool, Slot = EquipSlot.MainHand };

    /// <summary>The game's own shelf as content/items holds it, read once and never written.</summary>
    private static ItemDatabase DeedLibrary
    {
        get
        {
            if (_deedLibrary == null)
            {
                var shelf = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
                shelf.Load();
                _deedLibrary = shelf;
            }
            return _deedLibrary;
        }
    }

    /// <summary>A copy of the shelf's stone shortsword - the control a deed is held against; null when the content
    /// has none.</summary>
    private static ItemDefinition? DeedSword() => DeedLibrary.Find("stone_shortsword")?.Clone();

    /// <summary>What the bag's icon of <paramref name="item"/> queues: each quad's place, size and colour.</summary>
    private static List<(float, float, float, float, Vector4)> DeedIcon(ItemDefinition item)
    {
        var ui = new Belnozo.Rendering.UiRenderer();
        ui.Begin(512, 512);
        Belnozo.Rendering.ItemIcon.Draw(ui, 16f, 16f, 64f, item, 1f);
        return ui.QueuedForChecks().Select(q => (q.X, q.Y, q.W, q.H, q.Colour)).ToList();
    }

    /// <summary>A player dropped where ground is, standing with a held item in the hand (HR12/HR13).</summary>
    private static Player DeedStanding(ItemDefinition? held)
    {
        var player = new Player { Position = new Vector3(200, 64, 200) };
        if (held != null) player.Equipment.Equip(held);
        for (var i = 0; i < 20; i++) player.Update(DeedFloor, DeedFrame, Vector3.Zero, false);
        return player;
    }

    /// <summary>A scratch shelf unique to this call - a throwaway is the proof that leaves no library's
    /// disk changed, and the name is what keeps a parallel run off it.</summary>
    private static string DeedScratch() =>
        Path.Combine(Path.GetTempPath(), $"belnozo_deed_{Guid.NewGuid():N}");

    /// <summary>Puts the scratch shelf away.</summary>
    private static void DeedForget(string folder)
    {
        try { Directory.Delete(folder, recursive: true); }
        catch (IOException) { } // a player's file locked mid-delete - the OS takes the temp folder later
    }

    /// <summary>The deed is a tool minted in code with the pole's recipe and the pole's coin: stacked,
    /// one of a kind, salvage turned away.</summary>
    private static int DeedTheItem() =>
        0
        + Check("THE DEED IS A TOOL MINTED IN CODE (HR69): land_deed, LAND DEED, Category Tool (not Material: the ring filter would hide it and a lump of ore would be in the hand), unique, a stack of the book's 20, the book's 5,000, no cells to salvage", () =>
        {
            var deed = LandDeeds.Mint();
            var book = HomesteadBook.Current;
            if (deed.Id != "land_deed" || !LandDeeds.Is(deed) || deed.Name != "Land Deed")
                return Say($"    the deed is '{deed.Id}' / '{deed.Name}'");
            if (deed.Category != ItemCategory.Tool)
                return Say($"    the deed is a {deed.Category}: it must be a Tool (held in the hand like the pole; a Material is turned away by a ring's material list and drawn as ore)");
            if (deed.Slot != EquipSlot.MainHand) return Say($"    the deed's slot is {deed.Slot}, not the hand's");
            if (!deed.Unique) return Say("    the deed is not Unique: a pool counter or a loot roll could draw one");
            // Both the book's value and the literal 20 are checked, so a change to either one
            // alone fails here instead of passing quietly.
            if (deed.MaxStack != book.DeedStack || deed.MaxStack != 20)
                return Say($"    the deed stacks to {deed.MaxStack}, the book says {book.DeedStack} (20)");
            // As with the stack, the book's default and the literal 5,000 must agree; a book that
            // moved its price would otherwise pass unnoticed.
            if (deed.Price != book.DeedPriceDefault || deed.Price != 5_000)
                return Say($"    the deed costs {deed.Price}, the book says {book.DeedPriceDefault} (5,000)");
            if (deed.Forge != null || deed.ArmourForge != null || Salvage.CanSalvage(deed))
                return Say("    the deed has cells: it could be salvaged for stone");
            // && binds tighter than ||, so Say only runs, and the check only fails, when the deed
            // is not stackable or is minted as anything but a single item.
            return deed.Stackable && deed.Count == 1 || Say($"    a minted deed is a stack of {deed.Count}, stackable {deed.Stackable}");
        })
        + Check("NO RING TURNS THE DEED AWAY AND A HAND TAKES IT (HR69): RingGear.Allowed refuses a Material with no ForgeMaterial in a ring with a material list, so a deed filed as a Material would vanish from a restricted ring's gifts and counters - as a Tool it is allowed in every ring; and the body takes a Tool in its hand", () =>
        {
            var deed = LandDeeds.Mint();
            for (var ring = 1; ring <= WorldRings.Count; ring++)
                if (!RingGear.Allowed(deed, ring)) return Say($"    ring {ring} turns the deed away");
            return Equipment.CanEquip(deed) || Say("    a body will not take the deed in its hand");
        })
        + Check("THE LIBRARY HOLDS THE DEED AND REPAIRS IT ON EVERY LOAD (HR69, the coin's and the pole's recipe): a seeded shelf has it, a player's own shelf has none; a stale file (a Material, stack 1, not unique, in a helmet's slot, a drawing, renamed, a bow's archetype, its id in other letters) is put right, the Gamemaker's price is KEPT and a price never set is the book's 5,000", () =>
        {
            // The seeded shelf lives under a fresh temp folder, so the Save calls below write only
            // there, and the finally removes it whatever the outcome.
            var seeded = DeedScratch(); // never the real library
            try
            {
                var shelf = new ItemDatabase(seeded, true);
                shelf.Load();
                var deed = shelf.Find("land_deed");
                if (deed == null) return Say("    a seeded shelf has no land deed");
                if (deed.Category != ItemCategory.Tool || !deed.Unique || deed.MaxStack != 20 || deed.Price != 5_000)
                    return Say($"    the seeded deed is a {deed.Category}, unique {deed.Unique}, stack {deed.MaxStack}, {deed.Price}c");

                var fresh = DeedScratch();
                try
                {
                    // writable: false is the player's own shelf; it must come back without a deed,
                    // so only a writable shelf is seeded with one.
                    var world = new ItemDatabase(fresh, false);
                    world.Load();
                    if (world.Find("land_deed") != null)
                        return Say("    a player's own shelf was handed a land deed");
                }
                finally { DeedForget(fresh); }

                // A deed stored by an older game drifts the way the coin does - and is forced back:
                // a coin in the hand is spent like stone, a fishing pole is salvaged into five wood,
                // and a deed filed as anything but what it is undoes every place a deed adds up.
                var stale = LandDeeds.Mint();
                // Every field the load is meant to force back is spoiled at once, so one reload
                // proves all of them are repaired together.
                stale.Name = "Old Deed";
                stale.Category = ItemCategory.Material;
                stale.Slot = EquipSlot.Head;
                stale.MaxStack = 1;
                stale.Unique = false;
                // 7,777 is any price other than the book's 5,000; it must survive the reload
                // untouched, which tells a kept price apart from a reset one.
                stale.Price = 7_777;
                stale.Forge = new ForgeBlueprint();
                stale.Archetype = Archetype.Bow;
                // The id is spoiled last and in other letters; Find("land_deed") below must still
                // match it, so the lookup and the repair both ignore case.
                stale.Id = "Land_Deed"; // spelled in other letters, as a stale file can spell the coin
                shelf.Save(stale);

                // A new ItemDatabase over the same folder reads the file back from disk, so the
                // repair is proven on load and not on the object that was saved.
                var reloaded = new ItemDatabase(seeded, true);
                reloaded.Load();
                var now = reloaded.Find("land_deed");
                if (now == null) return Say("    the reloaded shelf lost the deed");
                if (now.Id != "land_deed" || !LandDeeds.Is(now))
                    return Say($"    a stale deed whose file spelled its id '{stale.Id}' is still '{now.Id}' after a load: the shelf finds it, and LandDeeds.Is says it is no deed");
                // Besides matching a fresh mint's archetype, the archetype must not aim; a bow's
                // archetype left in place would let the right button aim the deed.
                if (now.Archetype != LandDeeds.Mint().Archetype || Archetypes.CanAim(now.Archetype))
                    return Say($"    a stale deed is still a {now.Archetype} after a load: the right button would aim it");
                if (now.Category != ItemCategory.Tool) return Say($"    a stale deed is still a {now.Category} after a load");
                if (now.Slot != EquipSlot.MainHand || now.Name != "Land Deed")
                    return Say($"    a stale deed is '{now.Name}' in {now.Slot}");
                if (now.MaxStack != 20) return Say($"    a stale deed stacks to {now.MaxStack}");
                if (!now.Unique) return Say("    a stale deed is not unique after a load");
                if (now.Forge != null) return Say("    a stale deed still has a drawing to salvage");
                if (now.Price != 7_777)
                    return Say($"    the Gamemaker's price was {stale.Price} and the load made it {now.Price}");
                // A price of 0 is the "never set" case: on the next load it must become the book's
                // 5,000, unlike the 7,777 kept above.
                stale.Price = 0;
                shelf.Save(stale);
                var priceless = new ItemDatabase(seeded, true);
                priceless.Load();
                if (priceless.Find("land_deed")?.Price != 5_000)
                    return Say($"    a deed with no price was made {priceless.Find("land_deed")?.Price}c, not the book's 5,000");
                return true;
            }
            finally { DeedForget(seeded); }
        });

    /// <summary>HR12: the hand that rules the fishing rod rules the deed too - a click never does a
    /// second thing.</summary>
    private static int DeedInTheHand() =>
        0
        + Check("A DEED IS NOT A FISHING POLE AND THE POLE STILL IS (HR12): Tackle.IsPole is a Tool with the pole's id, never any tool; HeldTools.Busy is the pole or a deed and nothing else - a sword, another tool and an empty hand are not", () =>
        {
            var pole = DeedPole();
            var deed = LandDeeds.Mint();
            var other = DeedOtherTool();
            var sword = DeedSword();
            // The sword comes from content files; without one there is nothing to compare against,
            // so the check fails as a FLOOR fault and not as a deed fault.
            if (sword == null) return Say("    FLOOR: no stone_shortsword in content/items to hold the controls against");
            if (!Tackle.IsPole(pole)) return Say("    the fishing pole is not a pole: fishing is dead");
            if (Tackle.IsPole(deed))
                return Say("    a land deed is a fishing pole: every pole site (the HUD, the icon, the rod's model, another player's hand, the server's cast) would take it for one");
            if (Tackle.IsPole(other)) return Say("    any tool is a pole again: the id decides, not the category");
            if (Tackle.IsPole(sword) || Tackle.IsPole(null)) return Say("    a sword or an empty hand is a pole");
            // The clone differs only in the case of its id, which proves IsPole ignores case the
            // way the shelf's lookup does.
            var shouty = pole.Clone();
            shouty.Id = "FISHING_POLE";
            if (!Tackle.IsPole(shouty))
                return Say("    a pole whose file spelled its id in capitals is no pole");

            if (!HeldTools.Busy(pole)) return Say("    a pole in the hand is not a hand no click works");
            if (!HeldTools.Busy(deed)) return Say("    a deed in the hand is not a hand no click works");
            // Busy must be true only for the pole and the deed; the other tool, the sword and null
            // hold the rule from growing to every Tool or every held item.
            return !HeldTools.Busy(other) && !HeldTools.Busy(sword) && !HeldTools.Busy(null)
                || Say("    a sword, another tool or an empty hand is a hand no click works");
        })
        + Check("WITH A DEED IN THE HAND THE LEFT BUTTON SWINGS NOTHING AND THE RIGHT RAISES NO GUARD (HR13) - held as the SHARED PlayerCombat rules given hands whose Pole is HeldTools.Busy of what is in the hand (what the game's PoleInHand || DeedInHand and the server's HeldTools.Busy both come to; that those two builders say it is the next check's pins, not this one): the busy flag alone stops a sword's swing and its guard, a Tool never guards at all (Player.CanBlock - the guard's own reason), and a deed's archetype aims nothing; the pole is the control that never did, the sword the one that does", () =>
        {
            var sword = DeedSword();
            if (sword == null) return Say("    FLOOR: no stone_shortsword in content/items to hold the controls against");
            var shelf = DeedLibrary;
            var monsters = new EntityManager(new VoxelWorld(null, 7), shelf, seed: 7) { SuppressWildSpawns = true };
            // Each row is what is held, a forced busy flag (null means ask HeldTools.Busy), and
            // whether the hand should be busy. The last row forces a sword busy, so the busy flag
            // alone is proven to stop a blow.
            var kit = new[]
            {
                ("a land deed", LandDeeds.Mint(), (bool?)null, true),
                ("the fishing pole", DeedPole(), (bool?)null, true),
                ("a stone shortsword", sword, (bool?)null, false),
                ("a stone shortsword under a busy hand's flag", sword.Clone(), (bool?)true, true),
            };
            foreach (var (kind, held, forgedHands, busy) in kit)
            {
                // What the game's and the server's own hands build - HeldTools.Busy of what is in the
                // hand - and the rule HR13 forged in. The forged `true` pins "the hands BUILD it", never
                // "the busy rule is right about a deed": a busy hand's sword stops its own blow too.
                var player = DeedStanding(held);
                var aim = new DeedAim(player);
                // The forged flag wins when it is set; otherwise the hand is built the way the
                // game and the server build it, from what is wielded.
                var forged = forgedHands ?? HeldTools.Busy(player.Wielded);
                if (forgedHands == null && forged != busy)
                    return Say($"    HeldTools.Busy says {forged} of {kind} in the hand, not {busy}");

                // Only a Tool may never guard, so CanBlock must be the opposite of whether the
                // held item is a Tool; the sword may guard and the pole and the deed may not.
                var aimable = held.Category == ItemCategory.Tool;
                if (player.CanBlock == aimable)
                    return Say($"    {kind} in the hand {(player.CanBlock ? "could" : "could not")} guard (Player.CanBlock)");
                if (LandDeeds.Is(held) && Archetypes.CanAim(held.Archetype))
                    return Say($"    a deed is a {held.Archetype}: the right button would aim it");

                // One press, then seconds of the shared rules.
                PlayerCombat.Press(player, aim, pole: forged);
                // The same hands and aim story carry through all 60 steps, so the busy flag in
                // force at the press is the one the swing is judged by.
                var h = new CombatHands(true, true, false, false, forged, false);
                var story = PlayerCombat.TakeAim(player, h, 0f);
                for (var i = 0; i < 60; i++)
                {
                    player.Update(DeedFloor, DeedFrame, Vector3.Zero, false);
                    PlayerCombat.Step(player, monsters, DeedFloor, h, story, aim, DeedFrame);
                }

                // A swing is any SwingId above zero; it must happen exactly when the hand is not
                // busy, which fails both a deed that swings and a sword that never does.
                if ((player.SwingId > 0) == busy)
                    return Say($"    with {kind} in the hand the left button {(player.SwingId > 0 ? "swung" : "did nothing")}");

                // The right button, the way GameSession forges it (busy => hands.Pole) and the server
                // forges it edge by edge (`!HeldTools.Busy(player.Wielded)`).
                var raiser = DeedStanding(held.Clone());
                var forgery = new DeedAim(raiser);
                var raisedHands = new CombatHands(true, false, true, false,
                    forgedHands ?? HeldTools.Busy(raiser.Wielded), false);
                var raisedStory = PlayerCombat.TakeAim(raiser, raisedHands, 0f);
                for (var i = 0; i < 60; i++)
                {
                    raiser.Update(DeedFloor, DeedFrame, Vector3.Zero, false);
                    PlayerCombat.Step(raiser, monsters, DeedFloor, raisedHands, raisedStory, forgery, DeedFrame);
                }

                // The guard must go up exactly when the hand is not busy, the same rule the left
                // button keeps.
                if (raiser.Blocking == busy)
                    return Say($"    with {kind} in the hand the right button {(raiser.Blocking ? "raised the guard" : "raised no guard")}");
                if (raisedStory.Aiming)
                    return Say($"    with {kind} in the hand the right button aimed");
            }
            return true;
        })
        + Check("THE HANDS THE GAME AND THE SERVER BUILD ARE TOLD A DEED IS A HAND NO BLOW COMES OF (HR13): GameCombat.CombatHandsNow says Pole: PoleInHand || DeedInHand (the pin the fishing check keeps, `Pole: PoleInHand`, still holds); the server's press, hands and guard edge all ask HeldTools.Busy - and none asks the pole alone any more", () =>
        {
            var game = Read("Core", "GameCombat.cs");
            // The server's file sits in a sibling project beside the source root; line endings are
            // folded to \n so the multi-line pins match on any checkout.
            var server = File.ReadAllText(Path.Combine(Path.GetDirectoryName(SourceRoot())!,
                "Belnozo.Server", "ServerCombat.cs")).Replace("\r\n", "\n");
            // Both pins must hold: the joined deed-or-pole test, and the plainer `Pole:
            // PoleInHand` the fishing check keeps, which the longer line also contains.
            if (!Pins(game, ("Pole: PoleInHand || DeedInHand,",
                    "the game does not tell PlayerCombat that a deed in the hand is a hand no blow comes of"),
                ("Pole: PoleInHand", "the fishing check's pin `Pole: PoleInHand` no longer holds"))) return false;
            return Pins(server,
                    ("PlayerCombat.Press(player, aim, pole: HeldTools.Busy(player.Wielded))",
                     "the server's left-button edge does not stop at a deed"),
                    ("Pole: HeldTools.Busy(player.Wielded)", "the server builds hands that do not know a deed in the hand"),
                    ("if (right && !c.RightWas && !HeldTools.Busy(player.Wielded)) player.HoldBlock(true);",
                     "the server raises the guard on a forged right button with a deed in the hand"))
                && (!server.Contains("Tackle.IsPole(", StringComparison.Ordinal)
                    || Say("    the server's combat still asks the pole alone (Tackle.IsPole) where a deed is a hand no blow comes of too"));
        })
        + Check("A STACK OF DEEDS IS HELD IN THE HAND (HR12): three deeds put in a bag one at a time through the one door in are ONE stack of three (the deed's own stack depth, never a count typed in), taken up they are in the hand and on the bar, each claim spends ONE (ConsumeOne) and the other two stay in the hand; the last one out empties the hand through the one door", () =>
        {
            var player = new Player();
            var buyer = new Player();   // the buyer's bag
            for (var i = 0; i < 3; i++)
                buyer.GiveOrDrop(LandDeeds.Mint());       // three bought deeds, three objects through the one door in
            var stacks = buyer.Inventory.Items.Where(LandDeeds.Is).ToList();
            if (stacks.Count != 1 || stacks[0].Count != 3)
                return Say($"    three deeds put in a bag are [{string.Join(", ", stacks.Select(s => s.Count))}], not one stack of three (the deed stacks to {LandDeeds.Mint().MaxStack})");

            // The stack is let go of by the buyer and put straight in the other player's hand.
            var stack = stacks[0];
            // The stack must leave the buyer before it is equipped, so the same object is never in
            // two players' bags at once.
            if (!buyer.RelinquishItem(stack)) return Say("    the merged stack was not the buyer's to let go of");
            player.EquipDirect(stack);
            // ReferenceEquals proves the hand and the wielded slot hold this very stack and not a
            // copy, so spending from it is seen in the hand.
            if (!ReferenceEquals(player.Equipment.MainHand, stack) || !ReferenceEquals(player.Wielded, stack))
                return Say("    the Portal's TAKE did not put the deeds in the hand");
            if (player.Hotbar.IndexOf(stack) < 0) return Say("    the deeds are in the hand but not on the bar");
            if (!LandDeeds.Is(player.Wielded))
                return Say("    DeedInHand's test (LandDeeds.Is of the wielded item) does not see the deeds");

            // A claim spends one: the stack knocks to two, still in the hand and in the bag.
            if (!player.ConsumeOne(stack) || stack.Count != 2) return Say($"    one claim left {stack.Count} of three");
            if (!ReferenceEquals(player.Wielded, stack)) return Say("    after a claim the two that remain are not in the hand");
            if (!player.Inventory.Contains(stack)) return Say("    after a claim the two that remain are not in the bag");
            // The second spend is not checked on its own; the third spend below must still
            // succeed, which proves the second left one deed.
            player.ConsumeOne(stack);
            if (!player.ConsumeOne(stack)) return Say("    the third deed could not be spent");
            // Spending the last deed must clear the hand, the bag and the main-hand slot together;
            // any one left would show a stack of zero.
            if (player.Wielded != null || player.Inventory.Contains(stack) || player.Equipment.MainHand != null)
                return Say("    the last deed spent still sits in the hand or the bag");

            // A lone deed in the hand goes out through the one door, like the coin.
            var lone = LandDeeds.Mint();
            player.EquipDirect(lone);
            // A single deed equipped straight into the hand, with no bag behind it, must also
            // leave both the hand and the bag empty once it is spent.
            return player.ConsumeOne(lone) && player.Wielded == null && !player.Inventory.Contains(lone)
                || Say("    a lone deed spent still sits in the hand or the bag");
        });

    // ----- talking to the seller, driven like the main's key presses -----

    /// <summary>The game's answer to the buy, bound to a SCRATCH shelf, saying the game's words.</summary>
    private static void DeedAnswerLikeTheGame(DeedTalk talk, ItemDatabase shelf)
    {
        talk.Box.DeedRequested += person =>
        {
            // The sale is run against the scratch shelf passed in, never the real library; the box
            // is told whether it ended in Bought so it can pick its answer.
            var sale = LandDeeds.Buy(talk.Player, shelf, out _, out var count);
            talk.Box.Said(LandDeeds.Says(sale, count, talk.Player), sale == DeedSale.Bought);
        };
    }

    /// <summary>What the box strung out, in order.</summary>
    private static string[] DeedLines(DeedTalk talk) =>
        [.. talk.Box.DrawnForChecks.Select(r => r.Item1.Label)];

    /// <summary>The speech UI's own check: the words the box wrote, and where it wrote them.</summary>
    private static bool DeedHintIs(DeedTalk talk, string words) =>
        PhysicsSelfTest.ReadBack(talk.Ui).Any(w =>
            w.Scale == 1 && MathF.Abs(w.Y - talk.Box.LaidOutForChecks.HintY) < 0.5f
            && w.Text == words);

    /// <summary>The words the player reads - the largest lines on the panel, counted by their rows - for the
    /// refusal check.</summary>
    private static int DeedSpeechLines(DeedTalk talk) =>
        PhysicsSelfTest.ReadBack(talk.Ui).Where(w => w.Scale == 2
                           && w.Y >= talk.Box.LaidOutForChecks.SpeechY - 0.5f
                           && w.Bottom <= talk.Box.LaidOutForChecks.ChoicesY)
            .Select(w => w.Y).Distinct().Count();

    /// <summary>The greeting as the player reads it: the deed's words first, and the way out the game keeps.</summary>
    private static bool DeedGreetingIsUp(DeedTalk talk, string buyLabel = "BUY A LAND DEED")
    {
        var lines = DeedLines(talk);
        // The walk-away line must be the last one and the buy label must appear, while the
        // after-purchase choice must not yet be offered.
        return lines.Length >= 2 && lines[^1] == DeedWalkAway && lines.Contains(buyLabel)
               && !lines.Contains("TAKE THE DEED AND GO");
    }

    /// <summary>Every phrase the code must match - each with the words the check names it with when it
    /// is absent.</summary>
    private static bool DeedMeans(string code, params (string Pattern, string Says)[] means)
    {
        foreach (var (pattern, says) in means)
            if (!Regex.IsMatch(code, pattern)) return Say($"    {says} (looked for /{pattern}/)");
        return true;
    }

    /// <summary>The first method in the source whose header matches, and its whole body.</summary>
    private static string DeedMember(string code, string headerPattern)
    {
        // Only the first match is used; with no match the body is an empty string, so any pins
        // searched in it then fail.
        var m = Regex.Match(code, headerPattern);
        return m.Success ? MethodBody(code, m.Value) : "";
    }
}
