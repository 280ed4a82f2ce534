/*
 * Self-checks for the land deed and for the homestead dials page, each run through Check with a
 * title and a predicate that reports a failure through Say. DeedItsSurfaces adds up eight checks.
 * Some call the live code (TradeScreen.Sellable, ItemCard, LandDeeds, ItemDatabase). Others read
 * source files as text with Read, cut one method out with Between, and require lines with Pins or
 * an order with Ordered. One check swaps the global HomesteadBook and restores the boot book in a
 * finally, so later checks see it unchanged; RunDials sums six dial groups, and the helpers at the
 * end read a rendered frame's words back by position.
 */
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>HR69's deed, end to end.</summary>
    /// <remarks>
    /// The deed's own surfaces: the price slider's range, the bag's and the keeper's
    /// refusal to buy one back, and the server's identity for one.
    /// </remarks>
    private static int DeedItsSurfaces()
    {
        // Each Check's return is added in, so the method's result is the sum over its eight
        // checks.
        var results = 0;

        // The sword is the control: without one the check stops with a FLOOR message instead of
        // passing, because refusing the deed only means something next to items that still sell.
        results += Check("A DEED IS NEVER BOUGHT BACK (HR69): TradeScreen.Sellable - the one authority the bag greys by, the basket refuses by and the server's basket settles by - is false for the deed and still true for a sword and a fishing pole", () =>
        {
            var sword = DeedSword();
            if (sword == null) return Say("    FLOOR: no stone_shortsword in content/items to hold the control against");
            if (TradeScreen.Sellable(LandDeeds.Mint()))
                return Say("    a merchant will buy a land deed back");
            if (!TradeScreen.Sellable(sword) || !TradeScreen.Sellable(DeedPole()))
                return Say("    a sword or a fishing pole can no longer be sold: the deed's refusal is wider than the deed");
            // A stack of seven is tried too, so the refusal must hold whatever the Count, not only
            // for a single freshly minted deed.
            var stack = LandDeeds.Mint();
            stack.Count = 7;
            return !TradeScreen.Sellable(stack) || Say("    a stack of seven deeds is sellable");
        });

        results += Check("THE DEED'S CARD IS THE BOOK'S (HR69): `* RIGHT-CLICK IN THE WILD WITH IT IN HAND TO CLAIM 200 x 200 BLOCKS` and `* 100 BLOCKS FROM TOWNS AND PLACES, 75 FROM ROADS, BRIDGES AND TUNNELS` at the defaults, every number worked from the book (a square, the two margins, the three) and the lines saying so when the margins differ; the card calls it a LAND DEED where it called every tool a FISHING POLE", () =>
        {
            var deed = LandDeeds.Mint();
            // Item1 of each card tuple is the line's text; the tuple's other parts are not looked
            // at here.
            var lines = ItemCard.Lines(deed).Select(l => l.Item1).ToList();
            // The card's lines carry a leading "* " that LandDeeds.CardLines' own lines lack, as
            // the comparisons against CardLines further down show.
            if (!lines.Contains("* RIGHT-CLICK IN THE WILD WITH IT IN HAND TO CLAIM 200 x 200 BLOCKS"))
                return Say("    the card does not say what a deed claims: [" + string.Join(" | ", lines) + "]");
            if (!lines.Contains("* 100 BLOCKS FROM TOWNS AND PLACES, 75 FROM ROADS, BRIDGES AND TUNNELS"))
                return Say("    the card does not say where a claim may not be made: [" + string.Join(" | ", lines) + "]");
            if (ItemCard.KindOf(deed) != "LAND DEED")
                return Say("    the card's kind for a deed is '" + ItemCard.KindOf(deed) + "'");
            if (ItemCard.KindOf(DeedPole()) != "FISHING POLE")
                return Say("    the card's kind for the pole is '" + ItemCard.KindOf(DeedPole()) + "'");
            var sword = DeedSword();
            if (sword != null && ItemCard.Lines(sword).Any(l => l.Item1.Contains("CLAIM", StringComparison.Ordinal)))
                return Say("    a sword's card talks of claiming land");
            // With every margin distinct (120, 90, 80, 70, 60) and a side of 160, there must be
            // exactly two lines: the first says 160 x 160, and the second names all five margins
            // separately.
            var grand = LandDeeds.CardLines(HomesteadRules.Default with { SquareBlocks = 160, VillageMargin = 120, PoiMargin = 90, RoadMargin = 80, BridgeMargin = 70, TunnelMargin = 60 });
            if (grand.Count != 2 || grand[0] != "RIGHT-CLICK IN THE WILD WITH IT IN HAND TO CLAIM 160 x 160 BLOCKS")
                return Say("    the card's first line ignores the book: '" + string.Join(" | ", grand) + "'");
            if (grand[1] != "120 BLOCKS FROM TOWNS, 90 FROM PLACES, 80 FROM ROADS, 70 FROM BRIDGES, 60 FROM TUNNELS")
                return Say("    the card's second line ignores the book's margins: '" + grand[1] + "'");
            // Equal margins are merged into one phrase: towns and places at 50 become one phrase,
            // and roads, bridges and tunnels at 40 another. The defaults (100 and 75) give the
            // same merged shape on the card above.
            var equal = HomesteadRules.Default with { VillageMargin = 50, PoiMargin = 50, RoadMargin = 40, BridgeMargin = 40, TunnelMargin = 40 };
            return LandDeeds.CardLines(equal)[1] == "50 BLOCKS FROM TOWNS AND PLACES, 40 FROM ROADS, BRIDGES AND TUNNELS"
                || Say("    equal margins are not said once: '" + LandDeeds.CardLines(equal)[1] + "'");
        });

        results += Check("THE DEED HAS ITS OWN ICON AND ITS OWN HELD MODEL (HR69): the bag draws a rolled deed - not the sword or the pole a tool falls to - and the model the hand holds is parchment, rods and a ribbon seal in the item's three colours (a tool without one resolved to a SWORD); the renderer resolves it before its archetype fallback and holds it up as itself", () =>
        {
            var deed = LandDeeds.Mint();
            // The other tool is given the deed's exact three colours, so an icon that differs from
            // its icon can only differ by shape, not by palette.
            var other = DeedOtherTool();
            other.Visual = new ItemVisual { Primary = deed.Visual.Primary, Secondary = deed.Visual.Secondary, Accent = deed.Visual.Accent };
            var icon = DeedIcon(deed);
            var iconOther = DeedIcon(other);
            if (icon.Count == 0) return Say("    the deed's icon draws nothing");
            if (icon.SequenceEqual(iconOther)) return Say("    the deed's icon is the fallback's: a rolled deed was never drawn");
            // Each colour is parsed from hex with alpha 1, and only X, Y and Z of a quad's colour
            // (Item5) are compared, so a quad's alpha never decides the match.
            foreach (var colour in (from c in new[] { deed.Visual.Primary, deed.Visual.Secondary, deed.Visual.Accent } select new Vector4(SceneRenderer.ParseHex(c), 1f)).ToList())
                if (!icon.Any(q => q.Item5.X == colour.X && q.Item5.Y == colour.Y && q.Item5.Z == colour.Z))
                    return Say("    the deed's icon does not use all three of the item's colours");
            if (DeedIcon(DeedPole()).SequenceEqual(icon)) return Say("    the deed's icon is the pole's");

            // The held model is built into a blank chunk and every non-air cell is tallied by
            // material. It needs at least 150 primary, 40 secondary and 20 accent cells, and no
            // cell of any other block type.
            var model = new Chunk(default);
            Belnozo.Rendering.DeedModels.Build(model);
            var parchment = 0; var rod = 0; var seal = 0; var other_cells = 0;
            foreach (var b in model.Raw)
            {
                if (b == BlockType.Air) continue;
                if (b == BlockType.MatPrimary) parchment++;
                else if (b == BlockType.MatSecondary) rod++;
                else if (b == BlockType.MatAccent) seal++;
                else other_cells++;
            }
            if (parchment < 150 || rod < 40 || seal < 20 || other_cells != 0)
                return Say($"    the deed's model has {parchment} parchment, {rod} rod, {seal} ribbon and {other_cells} other cells");
            // Ordered requires its first snippet to come before its second. So the deed is
            // resolved before the archetype lookup, and it is drawn in the hand after the tackle
            // but before the weapon test.
            var scene = Read("Rendering", "SceneRenderer.cs");
            return Pins(scene,
                ("if (DeedModelFor(item) is { } rolled) return rolled;", "the resolver has no rolled deed"),
                ("if (DrawDeedInHand(player, at)) return;", "the hand draws no deed"))
                && Ordered(scene, "if (DeedModelFor(item) is { } rolled) return rolled;", "_weapons.GetValueOrDefault(item.Archetype)", "the archetype fallback gets the deed first and dresses it as a sword")
                && Ordered(scene, "if (DrawDeedInHand(player, at)) return;", "if (!ShowsWeapon(player)) return;", "a deed in the hand falls to the blade's drawing")
                && Ordered(scene, "if (DrawTackleInHand(player, at)) return;", "if (DrawDeedInHand(player, at)) return;", "the deed is drawn in the hand before the pole and the fish have had their say");
        });

        results += Check("THE HUD SAYS WHAT A DEED IN THE HAND DOES (HR69): `RIGHT CLICK TO CLAIM LAND` under its name in the held-item panel - the weapon's numbers are not given for a deed - and the panel still gives the pole its own line", () =>
        {
            // The constant's whole declaration is pinned, so any other wording fails here before
            // the HUD is read at all.
            if (!Pins(Read("Items", "LandDeeds.cs"), ("public const string HeldLine = \"RIGHT CLICK TO CLAIM LAND\";", "the held line is not the ruling's words")))
            {
                return false;
            }

            var hud = Read("Core", "Hud.cs");
            // The span runs from the pole's flag to the pole's branch, so the deed's branch, its
            // held line and its early return must all sit in that stretch.
            var branch = Between(hud, "bool pole = Items.Tackle.IsPole(held);", "if (pole)");
            return Pins(hud, ("bool deed = Items.LandDeeds.Is(held);", "the held-item panel does not know a deed"))
                && Pins(branch, ("if (deed)", "the deed has no branch in the panel"), ("Items.LandDeeds.HeldLine", "the deed's line is not the item's"), ("return;", "the deed's panel goes on to give the weapon's numbers"))
                && Pins(hud, ("bool pole = Items.Tackle.IsPole(held);", "the pole's test is gone from the panel"), ("if (pole)\n        {", "the pole lost its branch"), ("var bait = Items.Tackle.Choose(player.Inventory, player.BaitChoice", "the pole lost its bait line"));
        });

        results += Check("THE PORTAL'S MARKET PRICE REACHES 20,000 FOR THE DEED ALONE (HR69): the deed's slider spans 20,000 in steps of 250, every other item's still spans 2,000 in steps of 50 - and the form's slider, buttons and drag all read the one range", () =>
        {
            var deed = LandDeeds.Mint();
            var sword = DeedSword();
            if (sword == null) return Say("    FLOOR: no stone_shortsword in content/items to hold the control against");
            // The deed spans 0..20,000 in 250s. The sword, the pole, another tool and an iron
            // material must all keep 0..2,000 in 50s, and so must a null item, the empty form.
            if (LandDeeds.PortalPriceRange(deed) != 20000 || LandDeeds.PortalPriceStepFor(deed) != 250)
                return Say($"    the deed's slider is 0..{LandDeeds.PortalPriceRange(deed)} in steps of {LandDeeds.PortalPriceStepFor(deed)}");
            foreach (var item in new[] { sword, DeedPole(), DeedOtherTool(), ItemDefinition.NewMaterial(ForgeMaterial.Iron) })
                if (LandDeeds.PortalPriceRange(item) != 2000 || LandDeeds.PortalPriceStepFor(item) != 50)
                    return Say($"    {item.Name}'s slider is 0..{LandDeeds.PortalPriceRange(item)} in steps of {LandDeeds.PortalPriceStepFor(item)}: another item's drag is not 2,000 any more");
            if (LandDeeds.PortalPriceRange(null) != 2000)
                return Say("    an empty form's slider is not the ordinary one");
            // The deed's price must lie in 2,001..20,000: at or under 2,000 the wider range proves
            // nothing, and above 20,000 the slider could not reach it.
            if (deed.Price > LandDeeds.PortalPriceRange(deed) || deed.Price <= 2000)
                return Say("    FLOOR: the deed's price is not what needs the wider range");
            // The span runs from the range's declaration to the save comparison, and every way of
            // changing the price inside it must use priceRange and priceStep. For example, 19,900
            // plus 250 clamps to 20,000, and 100 minus 250 clamps to 0.
            var form = Between(Read("Core", "Portal.cs"), "int priceRange = LandDeeds.PortalPriceRange(_current)", "saved is not null && saved.Price != _current.Price);");
            return Pins(form, ("priceStep = LandDeeds.PortalPriceStepFor(_current);", "the buttons' step is not the item's"),
                              ("_current.Price / (float)priceRange", "the slider's fraction is not over the item's range"),
                              ("f => _current.Price = (int)MathF.Round(f * priceRange)", "dragging the slider is not over the item's range"),
                              ("_current.Price = Math.Max(0, _current.Price - priceStep)", "the minus button does not step by the item's"),
                              ("_current.Price = Math.Min(priceRange, _current.Price + priceStep)", "the plus button does not stop at the item's range"));
        });

        results += Check("THE SERVER HOLDS THE SAME DEED (SP/MP parity): both libraries the server builds are SEEDED ones (the deed is minted into them as into the game's, with its price and its rules), its basket asks the one TradeScreen.Sellable that refuses to buy a deed back, and the sale is LandDeeds.Buy in the assembly it shares with the game - the server's own half (the person found with ServerMerchants.FindPerson, the coin counted, the bag numbered) is O1's, the HsAsk BuyDeed seam", () =>
        {
            // The server assembly cannot be referenced from here, so the parity is read as text.
            var root = Path.GetDirectoryName(SourceRoot())!;
            // The server's files are looked for one directory above the source root, and CRLF
            // becomes LF so the pinned snippets match whatever line endings the files carry.
            var merchants = File.ReadAllText(Path.Combine(root, "Belnozo.Server", "ServerMerchants.cs")).Replace("\r\n", "\n");
            var world = File.ReadAllText(Path.Combine(root, "Belnozo.Server", "ServerWorld.cs")).Replace("\r\n", "\n");
            // && binds before ||, so Say runs only when either file names seedDerived: false or
            // when a pin above fails; a server library built without derived items fails the
            // check.
            return Pins(merchants,
                    ("Library = new ItemDatabase(Paths.Items);", "the server's merchant library is not a seeded one - it would hold no deed"),
                    ("!TradeScreen.Sellable(item)", "the server's basket does not ask the one authority that refuses a deed"))
                && Pins(world,
                    ("Items = new ItemDatabase(Paths.Items);", "the server's item library is not a seeded one - the character's deeds would be copies of nothing"))
                && (!merchants.Contains("seedDerived: false", StringComparison.Ordinal)
                    && !world.Contains("new ItemDatabase(Paths.Items, seedDerived: false)", StringComparison.Ordinal)
                        || Say("    a server library is built without the derived items"));
        });

        results += Check("THE GAME GIVES THE CONVERSATION ITS LAND FACTS (deviation 1): LandCounterFor holds the deed back online while the switch is off, charges the library's price, owes what the keeper's purse owes and calls only the assistant sir - to the player whose seat it is, single player; WireDeedDialogue hands it to the screen once, and is called every frame of play from CombatHandsNow before the hands are built (the contract left the deed no init seam), or from InitHomesteads once the integrator has moved it", () =>
        {
            var deed = Read("Core", "GameHomesteads.Deed.cs");
            // Each Between ends at the first "\n    }\n", a closing brace at four-space indent, so
            // the pins look only inside that one method body.
            if (!Pins(Between(deed, "private DialogueScreen.LandCounter LandCounterFor(Villager person)", "\n    }\n"),
                    ("bool open = !Online || HomesteadBook.Current.OnlineOpen;", "the deed is for sale online with the switch off"),
                    ("int price = LandDeeds.PriceOf(_items.Find(LandDeeds.Id));", "the line quotes a price other than the library's"),
                    ("bool owed = _homesteads is { } keeper && !keeper.Snapshot.Owed.IsEmpty;", "the COLLECT line does not follow the owed purse"),
                    ("string.Equals(person.TypeId, LandDeeds.AssistantTypeId, StringComparison.OrdinalIgnoreCase)", "SIR is said to someone other than the assistant's customers"),
                    ("!Online && _boards.MayorOf(person.Site.X, person.Site.Z)", "SIR is not the seat's"),
                    ("return new DialogueScreen.LandCounter(open, price, owed, sir);", "the facts are not the four"))
                || !Pins(Between(deed, "internal void WireDeedDialogue()", "\n    }\n"),
                    ("_dialogue.LandOf ??= LandCounterFor;", "the facts are not handed to the screen, once"))
            )
            {
                return false;
            }

            // A comment that mentions the call is not a call.
            var homesteads = WithoutComments(Read("Core", "GameHomesteads.cs"));
            var combat = WithoutComments(Read("Core", "GameCombat.cs"));
            // The call may sit in either file, but at least one must hold it; each file that does
            // hold it is then held to its own order below.
            var inInit = homesteads.Contains("WireDeedDialogue();", StringComparison.Ordinal);
            var inHands = combat.Contains("WireDeedDialogue();", StringComparison.Ordinal);
            if (!inInit && !inHands)
            {
                return Say("    nothing calls WireDeedDialogue(): the mayor's BUY A LAND DEED line stands for nobody in the running game");
            }

            if (inHands)
            {
                // In the combat file the wiring must come before "return new(", where the hands
                // are built, so the land facts are in place by the time the hands exist.
                if (!Ordered(combat, "WireDeedDialogue();", "return new(", "the hands are built before the land facts are wired"))
                {
                    return false;
                }
            }

            // Splitting on the call gives two pieces only when it appears exactly once; two calls
            // give three pieces and fail.
            if (inInit &&
                (homesteads.Split("WireDeedDialogue();").Length != 2
                 || !Ordered(homesteads, "_dialogue.OwedRequested += person => { OnOwedRequested(person); };", "WireDeedDialogue();",
                        "the dialogue's land facts are given before its events are heard")))
            {
                return Say("    WireDeedDialogue() is called more than once in the init, or before the dialogue's events are heard");
            }

            return true;
        });

        // The shelf is loaded before the game adopts the book, so the deed is ensured again
        // from the book in force.
        results += Check("THE BOOK IN FORCE REACHES THE LIBRARY'S DEED (the D review, m4): the game loads its library long before it adopts the Gamemaker's homestead book, so the deed is ensured again once the book is in force (WireDeedDialogue, before the land facts go to the screen) - its stack follows the book, and so does the price of a deed the library minted that nobody priced or saved; a price set in memory, a deed saved to a file and a file's own price are the Gamemaker's and stay", () =>
        {
            // The book in force on entry is kept so that the finally can put it back however the
            // steps below end.
            var boot = HomesteadBook.Current;
            var follows = HomesteadRules.Default with { DeedStack = 7, DeedPriceDefault = 6500 };
            // There are two scratch shelves: one for the book-follows run and one for the
            // saved-and-reloaded run. Both are forgotten in the finally.
            var shelf = DeedScratch();
            var restarted = DeedScratch();
            try
            {
                // A library loaded under the defaults - as the shelf is loaded at boot, before the
                // boot adopts the Gamemaker's book - holds the deed as the library wrote it.
                HomesteadBook.Reset();
                // Under the reset defaults, the freshly loaded deed must be stack 20 at 5,000.
                // Anything else is a FLOOR failure, since the later steps measure change from
                // those two numbers.
                var library = new ItemDatabase(shelf, true);
                library.Load();
                var deed = library.Find("land_deed");
                if (deed == null || deed.MaxStack != 20 || deed.Price != 5000)
                {
                    return Say("    FLOOR: a shelf loaded under the defaults does not hold the 20-deep, 5,000 deed");
                }

                // The book arrives and the deed is ensured again: the deed follows the book.
                HomesteadBook.Adopt(follows);
                // After the book with stack 7 and price 6,500 is adopted, ensuring again must
                // change the deed object already held, not only a fresh lookup.
                library.EnsureLandDeeds();
                if (deed.MaxStack != 7)
                {
                    return Say($"    the book's stack of 7 did not reach the library's deed ({deed.MaxStack}) when it was ensured again");
                }

                if (deed.Price != 6500)
                {
                    return Say($"    a deed nobody priced costs {deed.Price} after the book said 6,500");
                }

                // A price set in memory the way a save would set it survives the book: it is the
                // Gamemaker's, not a number the library wrote.
                deed.Price = 4321;
                // Once the price has been set by hand, a book saying 6,600 must leave 4,321 in
                // place: a set price no longer counts as the library's.
                HomesteadBook.Adopt(follows with { DeedPriceDefault = 6600 });
                library.EnsureLandDeeds();
                if (deed.Price != 4321)
                {
                    return Say($"    the Gamemaker's 4,321 became {deed.Price} when the book changed");
                }

                // A price carried by the shelf is the Gamemaker's, and it still is after a restart.
                HomesteadBook.Reset();
                // The second shelf is loaded under the reset defaults and its deed saved at 5,000,
                // so the price now lives in a file.
                var saved = new ItemDatabase(restarted, true);
                saved.Load();
                var priced = saved.Find("land_deed");
                saved.Save(priced!);
                HomesteadBook.Adopt(follows);
                // Ensuring under the 6,500, stack-7 book must keep the saved 5,000 but still take
                // the stack of 7: the stack follows the book even where the price does not.
                saved.EnsureLandDeeds();
                if (priced!.Price != 5000 || priced.MaxStack != 7)
                {
                    return Say($"    a deed saved at 5,000 is {priced.Price}c, stack {priced.MaxStack}, after the book said 6,500 and 7");
                }

                priced.Price = 7777;
                saved.Save(priced);
                // The reload happens with the 6,500 book still adopted, so the file's 7,777 must
                // win over the book's price after loading and ensuring, while the stack again
                // comes out at 7.
                var reloaded = new ItemDatabase(restarted, true);
                reloaded.Load();
                reloaded.EnsureLandDeeds();
                var after = reloaded.Find("land_deed");
                if (after == null || after.Price != 7777 || after.MaxStack != 7)
                {
                    return Say($"    a file's 7,777 deed loaded under the book is {reloaded.Find("land_deed")?.Price}c, stack {reloaded.Find("land_deed")?.MaxStack}");
                }
            }
            finally
            {
                // This runs on every exit, including each early return above, so neither the
                // global book nor the scratch shelves outlive this check.
                HomesteadBook.Adopt(boot);
                DeedForget(shelf);
                DeedForget(restarted);
            }

            // And the ensuring rides the same call the land facts do, before they go to the screen.
            var deedFile = Read("Core", "GameHomesteads.Deed.cs");
            // The ensure is guarded by LandOf being null, and LandOf is assigned right after it.
            // In the pinned code, then, ensuring happens on the first wiring only, not on every
            // frame that calls WireDeedDialogue.
            if (!Pins(Between(deedFile, "internal void WireDeedDialogue()", "\n    }\n"), ("if (_dialogue.LandOf is null) _items.EnsureLandDeeds();", "the deed is not ensured again under the book in force")))
            {
                return false;
            }

            if (!Ordered(Between(deedFile, "internal void WireDeedDialogue()", "\n    }\n"),
                    "if (_dialogue.LandOf is null) _items.EnsureLandDeeds();", "_dialogue.LandOf ??= LandCounterFor;",
                    "the land facts go to the screen before the deed is put right from the book"))
            {
                return false;
            }

            // A call in a comment is not a call.
            var init = System.Text.RegularExpressions.Regex.Replace(Read("Core", "GameHomesteads.cs"), @"^[ \t]*//.*$", "", System.Text.RegularExpressions.RegexOptions.Multiline);
            // Only whole lines that start with // are blanked, through the multiline anchors; a
            // comment trailing code stays. With no call in the init this part passes, and where
            // there is one, the book must be adopted first.
            return !init.Contains("WireDeedDialogue();", StringComparison.Ordinal)
                || Ordered(init, "HomesteadBook.Adopt(_homesteadBook.Rules);", "WireDeedDialogue();", "WireDeedDialogue() is called in the init before the Gamemaker's book is adopted");
        });

        return results;
    }

    /// <summary>HR75: the page's dials against the homestead book's record of them.</summary>
    internal static int RunDials()
    {
        // The leading 0 only starts the sum; each group returns its own sum of Check results.
        return 0 + DialsTable() + DialsPresses() + DialsPage() + DialsSaving() + DialsWiring() + DialsMarks();
    }

    private static int DialsTable()
    {
        // Each Check here takes a method group as its predicate rather than a lambda.
        return 0 + Check("THE PAGE'S DIALS ARE THE BOOK'S (HR75): every settable dial of HomesteadRules is exactly one row of exactly one group - bar HomesteadXp, which is the PLAY XP page's and whose reason is said - no row names a dial the record lacks, a label fits the label column and is used once, every word is one the font draws in capitals, and no lesson or plan price is a dial (HR2)", Dial_In_Page_And_Book)
            + Check("EACH ROW IS ITS DIAL'S ALONE: a row's number is read off, and a press and a reset are written to, the one property of the record it names - pressing it changes that property and, but for the two that make the square's side follow (the corner snap and the sample step), nothing else; a reset puts only its own dial back; the keys the file will hold are the record's camel-cased names", Dials_Lesson_Overhead)
            + Check("A SENTENCE WRAPS WHOLE: the middle column's wrap breaks only at spaces, makes no line longer than the room it is told, keeps every word in order (a word longer than a line is cut across lines, never dropped), leaves no line empty or padded, and gives nothing no lines", DialsWholeWords);
    }

    /// <summary>The middle column's wrap (HomesteadDials.Wrap) over every group's sentence at the widths the page
    /// can give, and over the edges: a word longer than a line, runs of spaces, an empty text.</summary>
    private static bool DialsWholeWords()
    {
        // Every group's blurb is wrapped, plus one sentence built for the edges: a 35-letter word
        // longer than every width but 60, and runs of two and three spaces.
        var texts = HomesteadDials.Groups.Select(g => g.Blurb)
            .Append("A SQUARE IS UNSTANDABLEWHEREVERITSGROUNDISSTEEP  AND   DRY").ToList();
        foreach (string text in texts)
        {
            // Empty entries are dropped, so the runs of spaces yield no empty words to rebuild.
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (int width in new[] { 8, 12, 20, 34, 60 })
            {
                var lines = HomesteadDials.Wrap(text, width);
                // A line may not be empty, exceed the width, start or end with a space, or hold
                // two spaces together.
                if (lines.Any(l => l.Length == 0 || l.Length > width || l != l.Trim() || l.Contains("  ")))
                    return Say($"    at {width} letters a line of '{text}' is empty, too long or padded: [{string.Join(" | ", lines)}]");
                // Joined back, the lines must be the words in order: a line broken inside a word only
                // where that word is longer than the whole line.
                var pieces = lines.SelectMany(l => l.Split(' ')).ToList();
                // Each line is split back into its space-separated pieces, kept in order, and each
                // word is rebuilt from them in turn.
                var rebuilt = new List<string>();
                int at = 0;
                foreach (string word in words)
                {
                    string whole = "";
                    // Pieces are joined until they reach the word's length. At width 8 the
                    // 35-letter word takes pieces of 8, 8, 8, 8 and 3, while a word of eight
                    // letters or fewer must come from a single piece.
                    while (whole.Length < word.Length && at < pieces.Count)
                    {
                        if (whole.Length > 0 && word.Length <= width)
                            return Say($"    at {width} letters the word {word} was broken though it fits a line");
                        whole += pieces[at++];
                    }
                    rebuilt.Add(whole);
                }
                // Every piece must be used up, and the rebuilt words must equal the originals in
                // order; a dropped, split or reordered word fails.
                if (at != pieces.Count || !rebuilt.SequenceEqual(words))
                    return Say($"    at {width} letters the words of '{text}' came back as [{string.Join(" ", rebuilt)}]");
            }
        }
        // Nothing gives no lines, and neither do spaces alone.
        return HomesteadDials.Wrap("", 20).Count == 0 && HomesteadDials.Wrap("    ", 20).Count == 0
            || Say("    an empty sentence gave lines");
    }

    /// <summary>The names of the settable dials whose values differ between two records.</summary>
    private static List<string> DialsMoved(HomesteadRules before, HomesteadRules after)
    {
        // Only public instance properties with a setter, no index parameters and no JsonIgnore are
        // counted. Values are compared with object.Equals on the boxed results, so equal numbers
        // do not count as moved.
        return typeof(HomesteadRules).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0
                && p.GetCustomAttribute<JsonIgnoreAttribute>() == null)
            .Where(p => !Equals(p.GetValue(before), p.GetValue(after)))
            .Select(p => p.Name)
            .ToList();
    }

    /// <summary>The words of a frame in reading order: line by line, left to right.</summary>
    private static string Reading(IEnumerable<PhysicsSelfTest.Written> words)
    {
        // Y is rounded to the nearest whole unit before sorting, so words at 99.9 and 100.2 fall
        // on the same line and are then ordered by X.
        return string.Join(" ", words.OrderBy(w => MathF.Round(w.Y)).ThenBy(w => w.X).Select(w => w.Text));
    }

    /// <summary>The words of the middle column, below the header.</summary>
    private static string Middle(IEnumerable<PhysicsSelfTest.Written> frame)
    {
        // The column runs from one unit left of ViewX to 24 units short of FormX. Only words whose
        // Y is at least HeadY count, which leaves the header out.
        return Reading(frame.Where(w => w.X >= GmTools.ViewX - 1f && w.X < GmTools.FormX - 24f && w.Y >= GmTools.HeadY));
    }

    /// <summary>The value written beside a form's read-only label, or null where the label is not drawn.</summary>
    private static string? ReadOnlyValue(List<PhysicsSelfTest.Written> frame, string label)
    {
        // The label must sit within one unit of FormX + 12. The cast to a nullable lets a missing
        // label come back as null rather than as a default value.
        if (frame.Where(w => w.Text == label && Math.Abs(w.X - (GmTools.FormX + 12f)) < 1f)
                .Select(w => (PhysicsSelfTest.Written?)w)
                .FirstOrDefault() is not { } row)
        {
            return null;
        }

        // The value is the first word within one unit of FormX + 162 (150 past the label) and
        // within 6 units of the label's Y, or null if there is none.
        return frame.Where(w => Math.Abs(w.X - (GmTools.FormX + 12f + 150f)) < 1f && Math.Abs(w.Y - row.Y) <= 6f)
            .Select(w => w.Text)
            .FirstOrDefault();
    }
}
