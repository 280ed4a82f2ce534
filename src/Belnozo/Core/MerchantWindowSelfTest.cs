/*
 * Runs self-checks of the trade window and of the merchant NPC types, printing a pass or FAIL line
 * for each and returning how many failed. Window checks build a Rig, which is a TradeScreen opened
 * on a made-up villager with a player carrying a fixed bag. They draw one or more frames into a
 * UiRenderer and then read back the text runs and queued quads to test positions, colours and
 * scales. Screen state is reached through the screen's ForChecks members or, where none exists,
 * through reflection on private fields and methods. Type checks read the NPC type and mob content,
 * and wiring checks scan source files found by walking up to the solution file.
 */
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Checks the merchant trade window: its frame and header, the restock timer,
/// the one selection, the prices' colours, every word inside the window on
/// every canvas in the sweep, its behaviour and its wiring. Also checks the
/// merchant types: which kinds rotate, that every kind can sell, that every
/// shipped merchant is a person the roster holds, and the places' keepers and
/// the teller.
/// </summary>
public static class MerchantWindowSelfTest
{
    /// <summary>
    /// Runs the ten checks in a fixed order, each wrapped by Check so one that throws still lets
    /// the rest run; the return is the number that failed, so 0 means every check passed.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check("MW1 THE FRAME: the bag's and the journal's window (never wider than 1820 or taller than 1040, centred); a raised header with the merchant's name large, what they deal in and where under it - from their NPC TYPE'S OWN NAME - the purse in gold and a LEAVE button; three raised panels (THEIR STOCK, THE BASKET, YOUR BAG) level with each other; none of the old cool chrome", MW1Frame);
        failures += Check("MW2 THE TIMER: a box in the header with NEW STOCK IN (or RESTOCK IN for a furnisher that only refills) and the countdown in figures at least as large as the purse's, gold - red in the last minute - and a line under them filling as the half hour runs out; a counter that never changes has no box and says THEIR STOCK NEVER CHANGES; the old 7-pixel line is gone", MW2Timer);
        failures += Check("MW3 ONE SELECTION: a thing in the basket wears the warm brown under a thin gold outline, nothing else on the screen does, and no cool blue is drawn", MW3Selection);
        failures += Check("MW4 THE PRICES' COLOURS: what you can pay is green, what you cannot is the danger red, what they pay for a thing of yours is gold, what they will not take says NOT TAKEN in the danger red", MW4Prices);
        failures += Check("MW5 EVERY CANVAS: from the smallest window to an ultrawide and a tall 4:3, in every state, every word is inside the window and none touches another; each side's well and track are inside their panel; SETTLE UP, EMPTY THE BASKET and the totals stand clear of each other", MW5Sweep);
        failures += Check("MW6 BEHAVIOUR: LEAVE leaves; SETTLE UP is gold and live with a deal the purse can pay, red and dead when it cannot, plain and dead with nothing in the basket; an answer is written whole (two lines) or on one line a size down, and the screen keeps saying it was never more than the counter's own", MW6Behaviour);
        failures += Check("MW7 WIRING: the screen is split into its window file, draws no cool frames, writes no 'NEW STOCK IN' on the sub-title, the shot tool takes a mode and a canvas, and the suite runs this section", MW7Wiring);
        failures += Check("MT1 WHICH KINDS ROTATE: weapons, armour, furnishings and the general store by default; food, vehicles and ammunition not (a MerchantSpec made in code stays a settled shop); the NPC type editor ticks ROTATES when a kind is chosen and leaves the Gamemaker's own change alone", MT1Rotation);
        failures += Check("MT2 EVERY KIND CAN BE SOLD: every kind but NOTHING is sellable and the editor's wording says nothing of 'not yet tradeable'; the line under ROTATES says why for food, vehicles, ammunition and a named stock", MT2Kinds);
        failures += Check("MT3 EVERY MERCHANT IS A PERSON THE PORTAL HOLDS: each of the eight merchants this work shipped is a type with a design of its own in the PEOPLE roster (one design, not hostile - held), and any merchant the Gamemaker made since, any name or hairstyle that would stop the village-to-village variety); the rotation each is set to is printed beside the Gamemaker's rule", MT3People);
        failures += Check("MT4 THE PLACES' KEEPERS AND THE TELLER ARE IN THE PORTAL: poi_trader and poi_fisherman are library types that name no building and have one design each (held; their counter, rotation, name and words are the Gamemaker's, printed); the village spawner never houses them; the editor says the place decides their goods; choosing a kind never ticks ROTATES for them; the teller is a type and a person with a roster line of its own, said by his type id", MT4Keepers);
        System.Console.WriteLine(failures == 0
            ? "All merchant window checks passed."
            : $"{failures} merchant window check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// A check that throws counts as one failure and prints its exception type, message and stack
    /// trace; otherwise it prints pass or FAIL beside the description. Returns 1 or 0 so Run can
    /// sum the results.
    /// </summary>
    private static int Check(string what, System.Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return 1;
        }
        System.Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints the reason indented under the check's line and always returns false, so a check can
    /// end with return Say(...) and report why in one step.
    /// </summary>
    private static bool Say(string why)
    {
        System.Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// Walks up from the running assembly's directory until a folder holding Belnozo.slnx is found,
    /// then returns its src/Belnozo folder. If no such folder exists up to the root, dir ends as
    /// null and the path is built from the current directory instead.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Builds a merchant type in memory with a six-item stock, so checks can try rotating and
    /// non-rotating counters of any kind without touching content files.
    /// </summary>
    private static NpcTypeBlueprint Spec(MerchantKind kind, bool rotates,
        string id = "mw_test", string name = "Test Merchant") => new()
    {
        Id = id,
        Name = name,
        Merchant = new MerchantSpec { Kind = kind, StockSize = 6, Rotates = rotates },
    };

    /// <summary>
    /// True when a written run lies wholly inside the box, with 0.01 pixels of slack on each edge
    /// so float rounding in layout does not fail an exact fit.
    /// </summary>
    private static bool InBox(PhysicsSelfTest.Written run, (float X, float Y, float W, float H) box) =>
        run.X >= box.X - 0.01f && run.Y >= box.Y - 0.01f &&
        run.Right <= box.X + box.W + 0.01f && run.Bottom <= box.Y + box.H + 0.01f;

    /// <summary>
    /// Collects the labels that buttons report through the static Widgets.ButtonSeen hook while one
    /// frame runs. The previous hook is put back in finally, so a frame that throws cannot leave
    /// this collector attached for later checks. The checks treat a label absent from the list as a
    /// dead button.
    /// </summary>
    private static List<string> Buttons(System.Action frame)
    {
        var seen = new List<string>();
        var before = Widgets.ButtonSeen;
        Widgets.ButtonSeen = (label, _, _, _, _) => seen.Add(label);
        try
        {
            frame();
        }
        finally
        {
            Widgets.ButtonSeen = before;
        }
        return seen;
    }

    /// <summary>
    /// A rotating weapons counter built in code; every window check draws this type unless it needs
    /// a different kind.
    /// </summary>
    private static NpcTypeBlueprint? Weapons() =>
        Spec(MerchantKind.Weapons, true, "mw_weapons", "Weapon Merchant");

    /// <summary>
    /// Draws one frame and tests the window rect, the header's contents and the three panels
    /// against that frame's text runs and quads, then draws a second rig with ten lines in the
    /// basket to test the basket heading.
    /// </summary>
    private static bool MW1Frame()
    {
        var blueprint = Weapons();
        if (blueprint == null)
        {
            return Say("FLOOR: content/npc-types has no weapon_merchant");
        }

        var rig = new Rig(blueprint);
        var buttons = Buttons(() => rig.Frame());
        var win = rig.Screen.WindowRect;
        var header = rig.Screen.HeaderRect;
        var runs = rig.Said();
        var quads = rig.Ui.QueuedForChecks();

        // The width must be exactly min(1820, canvas width - 32): at 1920 that is 1820, and at
        // 1280 it is 1248. The height may be less than 1040 but not more.
        if (win.W != MathF.Min(1820f, rig.Width - 32f) || win.H > 1040.01f)
        {
            return Say($"the window is {win}, not the bag's {1820f} x {1040f} at most");
        }
        // Centring uses floored offsets: at 1920x1080 with a 1820-wide window, X is floor(100 / 2)
        // = 50. The window must also lie vertically within the canvas.
        if (win.X != MathF.Floor((rig.Width - win.W) * 0.5f) ||
            win.Y != MathF.Floor((rig.Height - win.H) * 0.5f) ||
            win.Y < 0 || win.Y + win.H > rig.Height)
        {
            return Say($"the window {win} is not centred in the canvas");
        }
        // The frame band is found as a quad in the dark edge colour covering exactly the window
        // rect; here an exact float match is required, without InBox's slack.
        if (!quads.Any(q => q.Colour == CharacterTheme.EdgeDark &&
            q.X == win.X && q.Y == win.Y && q.W == win.W && q.H == win.H))
        {
            return Say("the window's frame band is not drawn at the window's rect");
        }
        // One window, one place: the trade's rect is the journal's.
        var journal = new JournalScreen(rig.Widgets);
        // A fresh journal laid out on the same canvas must give the same X and width, so both
        // windows open in one place.
        journal.Layout(rig.Width, rig.Height);
        if (journal.WindowRect.X != win.X || journal.WindowRect.W != win.W)
        {
            return Say($"the window is x {win.X} {win.W} wide, the journal's x {journal.WindowRect.X} {journal.WindowRect.W} wide");
        }

        // The merchant's name, large, at the left of the header.
        var names = runs.Where(r => r.Text == "ODA BRANDT").ToList();
        // The name is the seller's name given in Rig, uppercased. It must appear once, at scale 4
        // or more, inside the header, and start in the header's left fifth.
        if (names.Count != 1 || names[0].Scale < 4 || !InBox(names[0], header) ||
            names[0].X > header.X + header.W * 0.2f)
        {
            return Say($"the merchant's name is not written once, large, at the left of the header ({names.Count} runs)");
        }

        // The trade and the place, muted, under the name - from the merchant's
        // type and the place he lives in.
        var trade = blueprint.Display.ToUpperInvariant() + " - ASHFORD";
        // The expected line is the type's Display uppercased, a spaced dash, then the seller's
        // place from Rig; it must be muted and sit below the name's run.
        var tradings = runs.Where(r => r.Text == trade).ToList();
        if (tradings.Count != 1 || tradings[0].Colour != CharacterTheme.Muted ||
            tradings[0].Y <= names[0].Y)
        {
            return Say($"the trade and place '{trade}' are not written once, muted, under the name");
        }

        // The purse in the header, in gold.
        if (!runs.Any(r => r.Text == "1,284" && r.Colour == CharacterTheme.Gold &&
                           r.Scale >= 3 && InBox(r, header)))
        {
            return Say("the purse's figure is not gold and large in the header");
        }
        if (!runs.Any(r => r.Text == "YOURS" && InBox(r, header)))
        {
            return Say("the purse does not say YOURS");
        }
        // LEAVE is reported among the header's buttons.
        if (!runs.Any(r => r.Text == "LEAVE" && InBox(r, header)) || !buttons.Contains("LEAVE"))
        {
            return Say("LEAVE is not a button in the header, reported like every other button");
        }
        if (!runs.Any(r => r.Text == "ESC" && InBox(r, header)))
        {
            return Say("the way out does not say ESC");
        }

        // Three raised panels facing one another, each titled, inside the window.
        var stock = rig.Screen.StockPanelRect;
        var basket = rig.Screen.BasketPanelRect;
        var bag = rig.Screen.BagPanelRect;
        // The three panels must share top and height exactly, the stock and bag sides must match
        // in width within 0.01, and they run left to right as stock, basket, bag, with touching
        // edges allowed but no overlap.
        if (stock.Y != basket.Y || basket.Y != bag.Y ||
            stock.H != basket.H || basket.H != bag.H)
        {
            return Say($"the panels are not level: {stock} {basket} {bag}");
        }
        if (MathF.Abs(stock.W - bag.W) > 0.01f || stock.Y < header.Y + header.H)
        {
            return Say("the sides are not alike or ride up over the header");
        }
        if (stock.X + stock.W > basket.X || basket.X + basket.W > bag.X)
        {
            return Say("the panels overlap one another");
        }
        // Each panel must stay inside the window horizontally and not pass its bottom, and must be
        // drawn as a quad in the Panel colour exactly at its rect.
        foreach (var panel in new[] { stock, basket, bag })
        {
            if (panel.X < win.X || panel.X + panel.W > win.X + win.W ||
                panel.Y + panel.H > win.Y + win.H)
            {
                return Say($"a panel {panel} leaves the window");
            }
            if (!quads.Any(q => q.Colour == CharacterTheme.Panel &&
                q.X == panel.X && q.Y == panel.Y && q.W == panel.W && q.H == panel.H))
            {
                return Say($"the panel {panel} is not a raised plate");
            }
        }
        // Each panel's title is looked for once, at scale 3 or more, in the Text colour and inside
        // its own panel.
        foreach (var (words, panel) in new[]
        {
            ("THEIR STOCK", stock), ("THE BASKET", basket), ("YOUR BAG", bag),
        })
        {
            var heading = runs.Where(r => r.Text == words).ToList();
            if (heading.Count != 1 || heading[0].Scale < 3 ||
                heading[0].Colour != CharacterTheme.Text || !InBox(heading[0], panel))
            {
                return Say($"'{words}' is not one ivory heading, large, in its panel ({heading.Count} runs)");
            }
        }

        // A second rig fills its basket with one each of up to ten sellable bag items and nothing
        // from the counter. A full basket must keep its heading THE BASKET at scale 3 or more and
        // write the count as 10 LINES.
        var rich = new Rig(blueprint);
        rich.Frame();
        var screen = rich.Screen;
        var sole = new List<(ItemDefinition Item, int Count)>();
        sole.AddRange(rich.Player.Inventory.Items.Where(TradeScreen.Sellable).Take(10)
            .Select(item => (item, 1)));
        screen.FillForChecks(sole, new List<(int, int)>());
        rich.Frame();
        var ten = rich.Said().Where(r => r.Text == "10 LINES").ToList();
        var empty = rich.Said().Where(r => r.Text == "THE BASKET").ToList();
        if (ten.Count != 1 || empty.Count != 1 || empty[0].Scale < 3)
        {
            return Say($"with ten lines in the basket its heading is {(empty.Count == 1 ? $"scale {empty[0].Scale}" : $"{empty.Count} runs")} and the count says {ten.Count} x '10 LINES'");
        }
        // No cool chrome survives: no PanelLight, accent or border colour.
        if (quads.Any(q => q.Colour == Widgets.PanelLight || q.Colour == Widgets.Accent || q.Colour == Widgets.Border))
        {
            return Say("a cool-chrome colour (Widgets.PanelLight, Accent or Border) is still drawn");
        }
        return true;
    }

    /// <summary>
    /// Tests the countdown box of a rotating counter, how its line fills over the half hour, the
    /// red of the last minute, and the words for a refilling and for a never-changing counter. It
    /// also tests that TradeScreen.Clock rounds seconds up, so 59.2 reads 1:00 and 0.2 reads 0:01.
    /// </summary>
    private static bool MW2Timer()
    {
        var blueprint = Weapons();
        if (blueprint == null)
        {
            return Say("FLOOR: content/npc-types has no weapon_merchant");
        }

        var rig = new Rig(blueprint);
        rig.Frame();
        rig.Frame();
        var header = rig.Screen.HeaderRect;
        var timer = rig.Screen.TimerRect;
        var runs = rig.Said();
        // The timer rect must have size and lie inside the header, with the same 0.01 slack as
        // InBox.
        if (timer.W <= 0 || timer.H <= 0 || !Inside(timer, header))
        {
            return Say($"a rotating merchant has no timer box in its header ({timer})");
        }
        // TimerWords(true) is the label for a counter that brings new stock; at the start of the
        // half hour the clock reads 30:00 inside the box.
        var label = runs.Where(r => r.Text == TradeScreen.TimerWords(true) && InBox(r, timer)).ToList();
        var clock = runs.Where(r => r.Text == "30:00" && InBox(r, timer)).ToList();
        // The purse run is taken with First, so a frame without the 1,284 figure throws and Check
        // reports a failure.
        var purse = runs.First(r => r.Text == "1,284");
        if (label.Count != 1 || clock.Count != 1)
        {
            return Say($"the timer box has {label.Count} NEW STOCK IN and {clock.Count} '30:00'");
        }
        // The countdown must be at scale 4 or more, no smaller than the purse, and gold while time
        // remains above the last minute.
        if (clock[0].Scale < 4 || clock[0].Scale < purse.Scale || clock[0].Colour != CharacterTheme.Gold)
        {
            return Say($"the countdown is scale {clock[0].Scale} in {clock[0].Colour}, not large gold figures at least as big as the purse's (scale {purse.Scale})");
        }
        // Any run that contains NEW STOCK IN but is not exactly the box's label means the
        // countdown was also written into some other line.
        if (runs.Any(r => r.Text.Contains("NEW STOCK IN", StringComparison.Ordinal) && r.Text != "NEW STOCK IN"))
        {
            return Say("the old 'NEW STOCK IN m:ss' is still written on the sub-title");
        }
        if (runs.Any(r => r.Text == "THEIR STOCK NEVER CHANGES"))
        {
            return Say("a rotating merchant says its stock never changes");
        }

        // The line under the figures: empty at the start, half at fifteen
        // minutes, a thin line inside the box.
        float Filled(float seconds, Vector4 ink)
        {
            // Ticking only a positive amount lets Filled(0, ...) measure the line without moving
            // the clock.
            if (seconds > 0)
            {
                rig.Screen.Counters.Tick(seconds);
            }
            rig.Frame();
            // The line is taken as the widest quad of the given ink inside the timer box that is
            // at most 6 pixels tall and more than 2 wide; with no such quad the result is 0, an
            // empty line.
            return rig.Ui.QueuedForChecks()
                .Where(q => q.Colour == ink && q.X >= timer.X && q.X + q.W <= timer.X + timer.W &&
                            q.Y >= timer.Y && q.Y + q.H <= timer.Y + timer.H && q.H <= 6 && q.W > 2)
                .Select(q => q.W)
                .DefaultIfEmpty(0)
                .Max();
        }

        // The full line's width is the box minus its padding on both sides (14 when the box is at
        // least 280 wide, else 10) and 2 more pixels. A 300-wide box gives 300 - 28 - 2 = 270, so
        // half is 135, and the width measured at fifteen minutes may be off by 2.
        var bar = timer.W - 2 * (timer.W >= 280f ? 14f : 10f) - 2f;
        if (Filled(0, CharacterTheme.Gold) > 1f)
        {
            return Say("the line is filled at the start of the half hour");
        }
        // Ticking 900 of the 1800 seconds leaves 15:00 on the clock and the line half full.
        var half = Filled(900f, CharacterTheme.Gold);
        if (MathF.Abs(half - bar * 0.5f) > 2f)
        {
            return Say($"at fifteen minutes the line is {half:0} wide, {bar * 0.5f:0} wanted");
        }
        if (rig.Said().All(r => r.Text != "15:00"))
        {
            return Say("the countdown does not say 15:00 at fifteen minutes");
        }

        // The last minute's figures in the danger red.
        rig.Screen.Counters.Tick(858f);
        // After 900 + 858 = 1758 seconds, 42 remain, so the clock must read 0:42 and, being in the
        // last minute, be written in the danger red.
        rig.Frame();
        var nearly = rig.Said().Where(r => r.Text == "0:42" && InBox(r, timer)).ToList();
        if (nearly.Count != 1 || nearly[0].Colour != Widgets.DangerText)
        {
            return Say($"the last minute does not say 0:42 in the danger red ({nearly.Count} runs)");
        }

        // A furnisher that only refills says RESTOCK IN; a counter that never
        // changes has no clock and his header says so.
        var furnisher = new Rig(Spec(MerchantKind.Assets, false, "mw_refill", "Refill Shop"));
        // A non-rotating Assets counter still has a timer box, labelled with TimerWords(false),
        // and must not say NEW STOCK IN anywhere.
        furnisher.Frame();
        furnisher.Frame();
        if (furnisher.Screen.TimerRect.W <= 0 ||
            furnisher.Said().All(r => r.Text != TradeScreen.TimerWords(false)) ||
            furnisher.Said().Any(r => r.Text == "NEW STOCK IN"))
        {
            return Say("a furnisher that only refills does not say RESTOCK IN");
        }
        // A non-rotating Weapons counter has a zero-width timer box. Instead, it writes THEIR
        // STOCK NEVER CHANGES once, muted, inside the header.
        var settled = new Rig(Spec(MerchantKind.Weapons, false, "mw_settled", "Settled Shop"));
        settled.Frame();
        settled.Frame();
        var quiet = settled.Said().Where(r => r.Text == "THEIR STOCK NEVER CHANGES").ToList();
        if (settled.Screen.TimerRect.W > 0 || quiet.Count != 1 ||
            quiet[0].Colour != CharacterTheme.Muted || !InBox(quiet[0], settled.Screen.HeaderRect))
        {
            return Say("a counter that never changes has a timer box or does not say so, quietly, in the header");
        }

        // The clock itself, at the corners of the half hour.
        return TradeScreen.Clock(30 * 60f) == "30:00" &&
               TradeScreen.Clock(59.2f) == "1:00" &&
               TradeScreen.Clock(0.2f) == "0:01" &&
               TradeScreen.Clock(0) == "0:00"
            ? true
            : Say("TradeScreen.Clock does not write 30:00, 1:00, 0:01 and 0:00");
    }

    /// <summary>
    /// Rect-in-rect test with the same 0.01 pixel slack as InBox, used for the timer box and the
    /// wells.
    /// </summary>
    private static bool Inside((float X, float Y, float W, float H) inner,
        (float X, float Y, float W, float H) outer) =>
        inner.X >= outer.X - 0.01f && inner.Y >= outer.Y - 0.01f &&
        inner.X + inner.W <= outer.X + outer.W + 0.01f &&
        inner.Y + inner.H <= outer.Y + outer.H + 0.01f;

    /// <summary>
    /// Puts counter box 1 in the basket, redraws, and checks that exactly one box across both sides
    /// carries the selected fill and the 2-pixel gold line at its top. It then checks that no
    /// Accent colours or SELECTED text appear, and that pointing at box 0 gives it the hover fill.
    /// </summary>
    private static bool MW3Selection()
    {
        var blueprint = Weapons();
        if (blueprint == null)
        {
            return Say("FLOOR: content/npc-types has no weapon_merchant");
        }

        var rig = new Rig(blueprint);
        rig.Frame();
        var theirs = rig.Screen.BoxesForChecks(true);
        // At least three counter boxes are needed so box 1 can be chosen and box 0 pointed at;
        // fewer means the content is too thin to judge.
        if (theirs.Count < 3)
        {
            return Say($"FLOOR: {theirs.Count} boxes on the counter");
        }
        // A line put in the basket, his counter redrawn: the chosen box wears
        // the warm brown and the marking line, and nothing else has either.
        rig.Screen.FillForChecks(new List<(ItemDefinition, int)>(), new List<(int, int)> { (1, 1) });
        rig.Frame();
        var quads = rig.Ui.QueuedForChecks();
        // Box 1 is the one just put in the basket, read from this frame's boxes.
        var chosen = rig.Screen.BoxesForChecks(true)[1];
        if (!quads.Any(q => q.Colour == CharacterTheme.SelectedFill &&
            q.X == chosen.X && q.Y == chosen.Y && q.W == chosen.W && q.H == chosen.H))
        {
            return Say("the box in the basket is not on the warm brown");
        }
        // The gold outline is matched as a quad 2 pixels tall on the box's top edge, with the
        // box's X and width.
        if (!quads.Any(q => q.Colour == CharacterTheme.Gold && q.H == 2 &&
            q.X == chosen.X && q.W == chosen.W && q.Y == chosen.Y))
        {
            return Say("the box in the basket does not wear the thin gold outline");
        }
        // Every box on both sides is tested for each mark, and exactly one of each is wanted, so a
        // second marked box anywhere fails the check.
        var everyBox = rig.Screen.BoxesForChecks(true).Concat(rig.Screen.BoxesForChecks(false)).ToList();
        var chosenBoxes = everyBox.Count(b => quads.Any(q => q.Colour == CharacterTheme.SelectedFill &&
            q.X == b.X && q.Y == b.Y && q.W == b.W && q.H == b.H));
        var outlined = everyBox.Count(b => quads.Any(q => q.Colour == CharacterTheme.Gold && q.H == 2 &&
            q.X == b.X && q.W == b.W && q.Y == b.Y));
        if (chosenBoxes != 1 || outlined != 1)
        {
            return Say($"{chosenBoxes} boxes are on the warm brown and {outlined} wear the gold outline - one is chosen");
        }
        if (quads.Any(q => q.Colour == Widgets.Accent ||
                           q.Colour == Widgets.AccentSelect || q.Colour == Widgets.AccentWash))
        {
            return Say("a cool blue selection colour is drawn");
        }
        if (rig.Said().Any(r => r.Text.Contains("SELECTED", StringComparison.Ordinal)))
        {
            return Say("a SELECTED label is written");
        }
        // Pointed at - the other colour, not the selection.
        var other = rig.Screen.BoxesForChecks(true)[0];
        // The mouse is placed at box 0's centre for this frame only; Rig.Frame otherwise puts it
        // at (-1, -1), off the canvas.
        rig.Frame(Rig.Centre((other.X, other.Y, other.W, other.H)));
        return rig.Ui.QueuedForChecks().Any(q => q.Colour == CharacterTheme.Hover &&
            q.X == other.X && q.Y == other.Y && q.W == other.W && q.H == other.H)
            ? true
            : Say("a box pointed at takes no wash");
    }

    /// <summary>
    /// Tests the ink of the price in each box's foot: green when the purse can pay, danger red when
    /// it cannot, gold for what the merchant pays for a bag item, and NOT TAKEN in danger red for a
    /// bag item it refuses.
    /// </summary>
    private static bool MW4Prices()
    {
        var blueprint = Weapons();
        if (blueprint == null)
        {
            return Say("FLOOR: content/npc-types has no weapon_merchant");
        }

        // The check relies on 50000 coins covering the first counter box's price and, below, on 5
        // coins falling short of it.
        var rich = new Rig(blueprint, coins: 50000);
        rich.Frame();
        var cheap = rich.Screen.BoxesForChecks(true)[0];
        // The price is formatted with thousands separators (N0), the form the box is expected to
        // write.
        var price = TradeScreen.PriceOf(cheap.Item).ToString("N0");
        if (!PriceIsInk(rich, cheap, price, CharacterTheme.Green))
        {
            return Say($"what you can pay ({price}) is not green in the foot of its box");
        }

        var poor = new Rig(blueprint, coins: 5);
        poor.Frame();
        var dear = poor.Screen.BoxesForChecks(true)[0];
        if (!PriceIsInk(poor, dear, TradeScreen.PriceOf(dear.Item).ToString("N0"), Widgets.DangerText))
        {
            return Say("what you cannot pay is not the danger red");
        }

        // What they pay for a thing of yours: gold. What they will not take:
        // NOT TAKEN in the danger red.
        var bag = rich.Screen.BoxesForChecks(false);
        // This is the first sellable bag box whose top is not above the bag well's top; First
        // throws if there is none, which Check counts as a failure.
        var take = bag.First(b => TradeScreen.Sellable(b.Item) &&
                                  b.Y >= rich.Screen.WellForChecks(false).Y);
        if (!PriceIsInk(rich, take, TradeScreen.BuybackOf(take.Item).ToString("N0"), CharacterTheme.Gold))
        {
            return Say("what they pay for a thing of yours is not gold");
        }
        // A refused bag box must end above the well's bottom to count as seen.
        var refusal = bag.FirstOrDefault(b => !TradeScreen.Sellable(b.Item) &&
            b.Y + b.H <= rich.Screen.WellForChecks(false).Y + rich.Screen.WellForChecks(false).H);
        // FirstOrDefault on a tuple gives the default tuple, whose Item is null, when nothing
        // matches.
        if (refusal.Item == null)
        {
            // No refused thing in sight; scroll the bag's well by a row (the screen lays its boxes
            // out 60 pixels a row).
            rich.Screen.ScrollForChecks(false, 60f);
        }
        // The bag is searched again after the redraw, now requiring a box wholly inside the well.
        // If still no refused item is visible, this part passes without a test.
        rich.Frame();
        refusal = rich.Screen.BoxesForChecks(false).FirstOrDefault(b => !TradeScreen.Sellable(b.Item) &&
            b.Y >= rich.Screen.WellForChecks(false).Y &&
            b.Y + b.H <= rich.Screen.WellForChecks(false).Y + rich.Screen.WellForChecks(false).H);
        return refusal.Item == null || PriceIsInk(rich, refusal, "NOT TAKEN",
            Widgets.DangerText)
            ? true
            : Say("a thing they will not take does not say NOT TAKEN in the danger red");
    }

    /// <summary>
    /// True when a run of exactly this text and colour lies within the box's width and in its foot:
    /// its top falls inside the last 24 pixels (22 plus 2) of the box, and its bottom does not pass
    /// the box's bottom.
    /// </summary>
    private static bool PriceIsInk(Rig rig,
        (ItemDefinition Item, float X, float Y, float W, float H, float) box, string text, Vector4 ink)
    {
        return rig.Said().Any(r => r.Text == text && r.Colour == ink &&
            r.X >= box.X && r.Right <= box.X + box.W &&
            r.Y > box.Y + box.H - 22f - 2f && r.Bottom <= box.Y + box.H);
    }

    /// <summary>
    /// The sweep's canvases: 1920x1080, one pixel wider for an odd width, a 2580x1080 ultrawide, a
    /// 4:3 at 1920x1440, and 1280x720 as the smallest.
    /// </summary>
    private static readonly (int W, int H)[] Canvases =
    {
        (1920, 1080), (1921, 1080), (2580, 1080), (1920, 1440), (1280, 720),
    };

    /// <summary>
    /// Item ids the rig puts in the player's bag. An id the library does not have is skipped, so
    /// the bag holds whatever subset exists.
    /// </summary>
    private static readonly string[] BagIds =
    {
        "stone_longsword", "copper_bladed_sword", "flint_edged_sword", "copper_bearded_axe",
        "stone_felling_axe", "flint_spear", "copper_socketed_spear", "greenwood_bow",
        "field_musket", "briarhold_pistol", "copper_targe", "stone_tower_shield",
        "leather_cap", "leather_jerkin", "leather_leggings", "leather_boots", "miners_jacket",
        "farming_sombrero", "linen_jacket", "miners_boots", "stone_harpoon", "miners_helm",
        "arrow", "lead_ball",
    };

    /// <summary>
    /// Loaded on first use and shared by every rig and check, so the item files are read once per
    /// run.
    /// </summary>
    private static readonly Lazy<ItemDatabase> Library = new(() =>
    {
        var database = new ItemDatabase(Paths.Items);
        database.Load();
        return database;
    });

    /// <summary>
    /// The loaded NPC types, shared the same way, read by Weapons-free checks such as MT3 and MT4.
    /// </summary>
    private static readonly Lazy<NpcTypeDatabase> Types = new(() =>
    {
        var database = new NpcTypeDatabase(Paths.NpcTypes);
        database.Load();
        return database;
    });

    /// <summary>
    /// One trade window under test: a UI renderer and its widgets, a TradeScreen on the shared item
    /// library, a player with a known purse and bag, and a seller villager the screen is opened on.
    /// Each check builds its own rigs, so frames and basket state do not carry over between checks.
    /// </summary>
    private sealed class Rig
    {
        public readonly Widgets Widgets;
        public readonly TradeScreen Screen;
        public readonly Villager Seller;
        /// <summary>
        /// These are defaults only; the constructor always sets Width and Height from its
        /// arguments.
        /// </summary>
        public int Width = 1920;
        public int Height = 1080;
        public readonly UiRenderer Ui = new();
        public readonly Player Player = new();

        /// <summary>
        /// Coins default to 1284, the figure the header checks read back as 1,284.
        /// </summary>
        public Rig(NpcTypeBlueprint type, int coins = 1284, int width = 1920, int height = 1080)
        {
            Width = width;
            Height = height;
            Widgets = new Widgets(Ui);
            Screen = new TradeScreen(Widgets, Library.Value);
            // Spending the whole purse first makes the purse equal coins exactly, whatever a new
            // Player starts with.
            Player.TrySpend(Player.Coins);
            Player.GiveCoins(coins);
            foreach (var id in BagIds)
            {
                var item = Library.Value.Find(id);
                if (item == null)
                {
                    continue;
                }
                // Stackable items are given a count of 64 for arrows and 40 for everything else
                // before going into the bag.
                var copy = item.Clone();
                if (copy.Stackable)
                {
                    copy.Count = id == "arrow" ? 64 : 40;
                }
                Player.Inventory.TryAdd(copy);
            }
            // The seller's name and place are the ones the header checks look for, uppercased; its
            // type id is taken from the blueprint.
            Seller = new Villager(type, type.Id, "Oda Brandt", "Ashford", (0, 0),
                System.Numerics.Vector3.Zero, 0, "", Gender.Male);
            Screen.Open(Seller);
        }

        /// <summary>
        /// Begins a fresh UI frame at the rig's canvas size, starts the widgets with the given
        /// mouse or (-1, -1) so nothing is hovered, and draws the screen for the player. Text runs
        /// and quads read after this call belong to this frame.
        /// </summary>
        public void Frame(System.Numerics.Vector2? mouse = null)
        {
            Ui.Begin(Width, Height);
            Widgets.BeginFrame(mouse ?? new System.Numerics.Vector2(-1, -1));
            Screen.Draw(Width, Height, Player);
        }

        /// <summary>
        /// Reads back the renderer's text runs as positioned, coloured records with scale and right
        /// and bottom edges.
        /// </summary>
        public List<PhysicsSelfTest.Written> Said() => PhysicsSelfTest.ReadBack(Ui);

        /// <summary>
        /// The centre point of a rect, used to aim the mouse and clicks at a box.
        /// </summary>
        public static System.Numerics.Vector2 Centre((float X, float Y, float W, float H) r) =>
            new(r.X + r.W * 0.5f, r.Y + r.H * 0.5f);
    }

    /// <summary>
    /// Tests the default rotation rule for eight merchant kinds and that a MerchantSpec made in
    /// code does not rotate. It also tests how the NPC type editor sets ROTATES when a kind is
    /// chosen, driving its private members by reflection.
    /// </summary>
    private static bool MT1Rotation()
    {
        // Each kind is paired with the rule's expected answer: four kinds rotate and four do not.
        var byDefault = new (MerchantKind Kind, bool Rotates)[]
        {
            (MerchantKind.Weapons, true), (MerchantKind.Armour, true),
            (MerchantKind.Assets, true), (MerchantKind.Anything, true),
            (MerchantKind.Food, false), (MerchantKind.Vehicles, false),
            (MerchantKind.Ammo, false), (MerchantKind.None, false),
        };
        foreach (var (kind, rotates) in byDefault)
        {
            if (MerchantSpec.RotatesByDefault(kind) != rotates)
            {
                return Say($"{kind} rotates by default: {MerchantSpec.RotatesByDefault(kind)}, the Gamemaker's rule says {rotates}");
            }
        }
        // A shop built in code, outside any editor, is the old settled shop
        // until its Gamemaker says otherwise.
        if (new MerchantSpec { Kind = MerchantKind.Assets }.Rotates)
        {
            return Say("a MerchantSpec made in code rotates");
        }

        // The editor works on a database at a fresh temporary path, so no content files are read
        // or written; the folder is deleted in finally.
        var dir = Path.Combine(Path.GetTempPath(),
            "belnozo_mt1_" + Guid.NewGuid().ToString("N"));
        try
        {
            var blueprints = new NpcTypeDatabase(dir);
            blueprints.Load();
            var ui = new UiRenderer();
            var panel = new NpcTypePanel(new Widgets(ui), blueprints,
                new ItemDatabase(Path.Combine(dir, "items")));
            panel.Open();
            var panelType = typeof(NpcTypePanel);
            var newType = panelType.GetMethod("NewType", BindingFlags.Instance | BindingFlags.NonPublic);
            var choose = panelType.GetMethod("Choose", BindingFlags.Instance | BindingFlags.NonPublic);
            var pickerField = panelType.GetField("_picker", BindingFlags.Instance | BindingFlags.NonPublic);
            var editingField = panelType.GetField("_editing", BindingFlags.Instance | BindingFlags.NonPublic);
            // If any private member is not found, the check fails with a message instead of
            // throwing on a null.
            if (newType == null || choose == null || pickerField == null || editingField == null)
            {
                return Say("the type panel no longer has NewType / Choose / _picker / _editing - this check has to be pointed at the new doors");
            }
            // NewType starts a blank type. The checks keep its MerchantSpec and read it after each
            // Choose, so they rely on the editor changing that spec in place.
            newType.Invoke(panel, Array.Empty<object?>());
            var merchant = ((NpcTypeBlueprint)editingField.GetValue(panel)!).Merchant;
            if (merchant.Kind != MerchantKind.None || merchant.Rotates)
            {
                return Say("a new type does not start as no counter, not rotating");
            }
            // Sets the editor's picker to its Kind value, as if the kind list were open, then
            // calls Choose with the kind's name.
            void Pick(MerchantKind kind)
            {
                pickerField.SetValue(panel, Enum.Parse(pickerField.FieldType, "Kind"));
                choose.Invoke(panel, new object?[] { kind.ToString() });
            }
            // Anything is chosen last, so the loop ends with Rotates on.
            foreach (var kind in new[] { MerchantKind.Weapons, MerchantKind.Vehicles,
                MerchantKind.Armour, MerchantKind.Ammo, MerchantKind.Assets,
                MerchantKind.Food, MerchantKind.Anything })
            {
                Pick(kind);
                if (merchant.Kind != kind || merchant.Rotates != MerchantSpec.RotatesByDefault(kind))
                {
                    return Say($"choosing {kind} left ROTATES {merchant.Rotates}, the rule says {MerchantSpec.RotatesByDefault(kind)}");
                }
            }
            // The Gamemaker's own tick is his to keep: choosing the kind it
            // already is turns nothing on or off.
            merchant.Rotates = false;
            // Rotates was turned off by hand after Anything was chosen. Choosing Anything again
            // must leave it off, while choosing Weapons after it must turn it on.
            Pick(MerchantKind.Anything);
            if (merchant.Rotates)
            {
                return Say("choosing the kind it already is undid the Gamemaker's own tick");
            }
            Pick(MerchantKind.Weapons);
            if (!merchant.Rotates)
            {
                return Say("choosing another kind did not tick ROTATES for it");
            }
            // The places' trader: the place names his goods, so choosing a
            // kind for him never ticks ROTATES.
            ((NpcTypeBlueprint)editingField.GetValue(panel)!).Id = "poi_trader";
            // With the edited type's id set to poi_trader, choosing Armour and then Anything, both
            // rotating kinds by the rule, must leave Rotates off.
            merchant.Rotates = false;
            Pick(MerchantKind.Armour);
            Pick(MerchantKind.Anything);
            return merchant.Rotates
                ? Say("choosing a kind for the places' trader ticked ROTATES - the place names his goods, so there is nothing to draw")
                : true;
        }
        finally
        {
            // Errors deleting the temporary folder are swallowed so cleanup cannot fail the check.
            try { Directory.Delete(dir, true); } catch { /* a temp dir the OS keeps is not a failure */ }
        }
    }

    /// <summary>
    /// Every MerchantKind but None must be sellable, and the editor's source must not contain the
    /// not-yet-tradeable wordings. RotationNote must give a line for food, vehicles, ammunition and
    /// a named stock, and null for the four rotating kinds.
    /// </summary>
    private static bool MT2Kinds()
    {
        foreach (MerchantKind kind in Enum.GetValues<MerchantKind>())
        {
            var spec = new MerchantSpec { Kind = kind };
            if (spec.Sellable != (kind != MerchantKind.None))
            {
                return Say($"{kind}.Sellable is {spec.Sellable}");
            }
        }
        // The editor's wording reads no kind as "not yet tradeable".
        var source = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "NpcTypePanel.cs"));
        if (source.Contains("NOT YET TRADEABLE") || source.Contains("THAT KIND HAS NO ITEMS YET"))
        {
            return Say("the editor still tells the Gamemaker a kind is not yet tradeable");
        }
        // RotationNote is looked up as a static method of any visibility; if it is missing, the
        // check fails here before RotationLine would throw on it.
        var note = typeof(NpcTypePanel).GetMethod("RotationNote",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (note == null)
        {
            return Say("NpcTypePanel.RotationNote is gone");
        }
        // Food, vehicles, ammunition and a named stock each have a line
        // saying why a rotation means little.
        foreach (var kind in new[] { MerchantKind.Food, MerchantKind.Vehicles, MerchantKind.Ammo })
        {
            if (string.IsNullOrEmpty(RotationLine(kind, Array.Empty<string>())))
            {
                return Say($"{kind} has no line under ROTATES saying why a rotation means little");
            }
        }
        if (string.IsNullOrEmpty(RotationLine(MerchantKind.Weapons, new[] { "stone_longsword" })))
        {
            return Say("a named stock has no line saying it does not change");
        }
        // And the four kinds whose rotation means something earn no line.
        foreach (var kind in new[] { MerchantKind.Weapons, MerchantKind.Armour,
            MerchantKind.Assets, MerchantKind.Anything })
        {
            var line = RotationLine(kind, Array.Empty<string>());
            // Null is required, not merely empty: an empty string here counts as a line and fails.
            if (line != null)
            {
                return Say($"{kind} has a line under ROTATES ('{line}') though a rotation means something there");
            }
        }
        return true;
    }

    /// <summary>The line the editor's panel writes under ROTATES for this counter.</summary>
    private static string? RotationLine(MerchantKind kind, string[] stock)
    {
        var note = typeof(NpcTypePanel).GetMethod("RotationNote",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!;
        // The second argument to RotationNote is the type id. It is empty here, unlike the
        // poi_trader and merchant ids MT4 passes, so only the kind and stock decide the line.
        return (string?)note.Invoke(null, new object?[]
        {
            new MerchantSpec { Kind = kind, Stock = stock.ToList() }, "",
        });
    }

    /// <summary>The merchants this work shipped, one by one.</summary>
    private static readonly string[] ShippedMerchants =
    {
        "armour_merchant", "cook", "merchant", "poi_fisherman", "poi_trader",
        "type_1", "vehicle_merchant", "weapon_merchant",
    };

    /// <summary>
    /// Reads every mob design file, then checks each trading type: a shipped merchant must have
    /// exactly one non-hostile NPC design for its type id, while any other merchant's count is only
    /// printed. It then checks every shipped id is a type, prints designs carrying a name or
    /// hairstyle, and prints each merchant's rotation beside the default rule.
    /// </summary>
    private static bool MT3People()
    {
        // Every NPC design the client holds, read off their files, pointed
        // back at their type.
        var designs = new List<(string File, string Type, bool IsNpc, bool Hostile,
            bool Named, bool Styled)>();
        // Each design is read with regular expressions rather than a JSON parser. A field is the
        // first string value under that property name anywhere in the file, and IsNpc or Hostile
        // must be a literal true.
        foreach (string file in Directory.EnumerateFiles(Paths.Mobs, "*.json"))
        {
            string text = File.ReadAllText(file);

            string Field(string name)
            {
                Match match = Regex.Match(text, "\"" + name + "\":\\s*\"([^\"]*)\"");
                // An absent property gives an empty string, so Named and Styled are false when the
                // field is missing or empty.
                return match is { Success: true } ? match.Groups[1].Value : "";
            }

            designs.Add((Path.GetFileName(file), Field("NpcType"),
                Regex.IsMatch(text, "\"IsNpc\":\\s*true"),
                Regex.IsMatch(text, "\"Hostile\":\\s*true"),
                Field("PersonName").Length > 0,
                Field("HairStyle").Length > 0));
        }

        // Only types whose Merchant trades are counted. They are ordered by id ordinally, so the
        // printed tables come out in the same order every run.
        var shops = Types.Value.All.Where(t => t.Merchant.Trades).OrderBy(t => t.Id,
            StringComparer.Ordinal).ToList();
        // Fewer than six trading types means the content is too thin to judge, and the check
        // stops.
        if (shops.Count < 6)
        {
            return Say($"FLOOR: {shops.Count} merchant types in content/npc-types");
        }

        // A merchant the Gamemaker made with other than one design is printed,
        // not refused; only a shipped merchant's designs are held.
        foreach (var shop in shops)
        {
            // Designs match a type case-insensitively on its id, and only when marked IsNpc.
            var lines = designs.Where(d => string.Equals(d.Type, shop.Id, StringComparison.OrdinalIgnoreCase) && d.IsNpc).ToList();
            var shipped = ShippedMerchants.Contains(shop.Id, StringComparer.OrdinalIgnoreCase);
            if (lines.Count != 1)
            {
                if (shipped) return Say($"{shop.Display} ({shop.Id}) has {lines.Count} NPC designs in content/mobs - one is wanted, so it is a person the PEOPLE roster holds and the portal can edit");
                System.Console.WriteLine($"    (printed, not held) {shop.Id} has {lines.Count} NPC designs - a merchant the Gamemaker made, his to draw");
                continue;
            }
            // Hostility only fails a shipped merchant; any other merchant with one hostile design
            // passes.
            if (lines[0].Hostile && shipped) return Say($"the design {lines[0].File} of {shop.Id} is hostile - the village skips it");
        }

        // Every shipped merchant is a type.
        foreach (string shop in ShippedMerchants)
        {
            if (Types.Value.Find(shop) == null)
            {
                return Say($"the shipped merchant '{shop}' is no type in content/npc-types");
            }
        }

        // Only the first design of each merchant is looked at here, and a name or hairstyle is
        // printed, not failed.
        foreach (var shop in shops)
        {
            var lines = designs.Where(d => string.Equals(d.Type, shop.Id, StringComparison.OrdinalIgnoreCase) && d.IsNpc).ToList();
            if (lines.Count != 0)
            {
                var d = lines[0];
                if (d.Named || d.Styled)
                {
                    System.Console.WriteLine($"    {shop.Id}: its design {d.File} {(d.Named ? "is named" : "has a hairstyle")}, so it stands as drawn in every village (the Gamemaker's call)");
                }
            }
        }

        // The rotation each is set to, beside the Gamemaker's rule.
        foreach (var shop in shops)
        {
            var onbyDefault = MerchantSpec.RotatesByDefault(shop.Merchant.Kind);
            // The id is padded to 18 columns and the kind to 9. A merchant whose Rotates differs
            // from RotatesByDefault is marked, not failed.
            System.Console.WriteLine($"    {shop.Id,-18} {shop.Merchant.Kind,-9} rotates {(shop.Merchant.Rotates ? "yes" : "no "),-3} rule {(onbyDefault ? "yes" : "no")}{(shop.Merchant.Rotates == onbyDefault ? "" : "   <- differs from the Gamemaker's rule")}");
        }
        return true;
    }

    /// <summary>
    /// Checks the two place keepers and the teller: types that exist with one NPC design each, the
    /// keepers naming no building and known to PoiKeeper, and the editor's place lines and roster
    /// summaries. It also scans source text to confirm the game, server and village spawner wire
    /// the keepers. Summaries come from the editor's private static Summary method.
    /// </summary>
    private static bool MT4Keepers()
    {
        // The places' trader and fisherman are types, each a person the
        // portal holds with one design apiece.
        var mobs = Directory.EnumerateFiles(Paths.Mobs, "*.json")
            .Select(File.ReadAllText).ToList();
        // The mob files were read once as raw text above and are searched by regex for each id
        // here.
        foreach (string id in new[] { "poi_trader", "poi_fisherman" })
        {
            var type = Types.Value.Find(id);
            if (type == null)
            {
                return Say($"{id} is not a type in content/npc-types - the Gamemaker cannot edit them");
            }
            // A keeper of a place names no building.
            if (type.Building.Trim().Length != 0)
            {
                return Say($"{id} names the building '{type.Building}' - a keeper of a place has no building");
            }
            // KeepsAPlace must recognise each keeper id, the same test the village spawner's skip
            // is checked to use further down.
            if (!Belnozo.Entities.PoiKeeper.KeepsAPlace(id))
            {
                return Say($"KeepsAPlace does not name {id}");
            }
            System.Console.WriteLine($"    {id,-14} {type.Merchant.Kind}, {(type.Merchant.Stock.Count > 0 ? $"{type.Merchant.Stock.Count} named goods" : "the place's goods")}, rotates {(type.Merchant.Rotates ? "yes" : "no")}, '{type.Name}', {type.Dialogue.Count} line(s)");
            // A design counts when its NpcType is exactly this id and the file marks IsNpc true;
            // exactly one is wanted.
            var designs = mobs.Count(text => Regex.IsMatch(text, "\"NpcType\":\\s*\"" + id + "\"")
                && Regex.IsMatch(text, "\"IsNpc\":\\s*true"));
            if (designs != 1)
            {
                return Say($"{id} has {designs} NPC designs - one is wanted, so he is a person the PEOPLE roster holds");
            }
        }
        // The editor's line under ROTATES says the place names the trader's
        // goods, and says nothing of the kind for a village's general store.
        var compute = typeof(NpcTypePanel).GetMethod("RotationNote",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!;
        // The same Anything counter must give a place line for poi_trader and none for the village
        // merchant, so the line depends on the type id, not the kind.
        var packed = new MerchantSpec { Kind = MerchantKind.Anything };
        if (string.IsNullOrEmpty((string?)compute.Invoke(null, new object?[] { packed, "poi_trader" })))
        {
            return Say("the trader's ROTATES has no line saying the place names his goods");
        }
        if (!string.IsNullOrEmpty((string?)compute.Invoke(null, new object?[] { packed, "merchant" })))
        {
            return Say("a village's general store has a ROTATES line saying a place names its goods");
        }

        // And the words each says of his place.
        foreach (string id in new[] { "poi_trader", "poi_fisherman" })
        {
            foreach (string method in new[] { "PlaceWords", "PlaceGoods" })
            {
                // A missing method gives null through ?. and fails like an empty answer; fewer
                // than ten characters also count as saying nothing.
                string? words = typeof(NpcTypePanel).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, new object?[] { id }) as string;
                if (words == null || words.Length < 10)
                {
                    return Say($"NpcTypePanel.{method}({id}) says nothing");
                }
                if (words.Contains("STALL") && method == "PlaceGoods")
                {
                    return Say($"{method}({id}) talks of a stall");
                }
            }
        }

        // Summary is private and static; Summed wraps the reflective call and takes its result as
        // a non-null string.
        var summary = typeof(NpcTypePanel).GetMethod("Summary", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Summed(NpcTypeBlueprint type) => (string)summary.Invoke(null, new object?[] { type })!;
        if (!Summed(Types.Value.Find("poi_trader")!).StartsWith("AT ITS PLACE", StringComparison.Ordinal))
        {
            return Say("the roster says the trader lives at 'ANY STALL'");
        }

        // The game and the server hand the places' keeper the NPC library,
        // and the village spawner skips the places' keepers.
        string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs"));
        // The server file sits beside src/Belnozo, in src/Belnozo.Server. These source checks look
        // for exact statements, so rewording or reformatting those statements fails them.
        string server = File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "ServerPois.cs"));
        if (!game.Contains("_pois.NpcLibrary = _villagerSpawner;", StringComparison.Ordinal))
        {
            return Say("the game does not hand the places' keeper the NPC library");
        }
        if (!server.Contains("Keeper.NpcLibrary = new VillagerSpawner(", StringComparison.Ordinal))
        {
            return Say("the server does not hand the places' keeper the NPC library");
        }
        if (!File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "VillagerSpawner.cs")).Contains("if (PoiKeeper.KeepsAPlace(type.Id)) continue;", StringComparison.Ordinal))
        {
            return Say("the village spawner does not skip the places' keepers");
        }

        // The teller: a type, a person with one design, and a roster line
        // that says he keeps the vault - by his type id, wherever he lives.
        var banker = Types.Value.Find("banker");
        // The banker type must exist and StorageRules must call its id a teller.
        if (banker == null || !StorageRules.IsTeller(banker.Id))
        {
            return Say("the Block Bank's teller is not a type");
        }
        // The banker's building and whether it trades are printed, not checked.
        System.Console.WriteLine($"    banker lives in '{banker.Building}' and {(banker.Merchant.Trades ? "keeps a trade counter" : "keeps no trade counter")} (the Gamemaker's to set)");
        if (mobs.Count(text => Regex.IsMatch(text, "\"NpcType\":\\s*\"banker\"")
            && Regex.IsMatch(text, "\"IsNpc\":\\s*true")) != 1)
        {
            return Say("the teller has no single design in the PEOPLE roster");
        }
        if (!Summed(banker).Contains("KEEPS THE VAULT", StringComparison.Ordinal))
        {
            return Say($"the roster's line for the teller is '{Summed(banker)}', which does not say he keeps the vault");
        }
        // Another type living in the bank keeps no vault.
        var own = new NpcTypeBlueprint { Id = "type_9", Name = "Teller", Building = "block_bank" };
        // A type in the bank's building named Teller but with another id must not be called the
        // vault keeper. The real banker moved out of any building must still be called it, so the
        // summary is expected to key the vault on the type id alone.
        if (Summed(own).Contains("KEEPS THE VAULT", StringComparison.Ordinal) || !Summed(own).Contains("NO COUNTER", StringComparison.Ordinal))
        {
            return Say($"a clone of the teller is described as '{Summed(own)}' - it opens no vault");
        }
        var kept = banker.Copy();
        kept.Building = "";
        if (!Summed(kept).Contains("KEEPS THE VAULT", StringComparison.Ordinal))
        {
            return Say($"the teller moved out of the bank is described as '{Summed(kept)}' - he still opens the vault");
        }

        // A smith's roster line names no counter.
        var smith = new NpcTypeBlueprint { Id = "mw_smith", Name = "Smith", Building = "smithy" };
        return Summed(smith).Contains("NO COUNTER", StringComparison.Ordinal)
            ? true
            : Say($"'{smith.Id}' is described as '{Summed(smith)}'");
    }

    /// <summary>
    /// Draws every canvas in every mode and checks that each text run lies inside the window and no
    /// two runs overlap. It also checks that both wells sit inside their panels at least 200 high,
    /// and that the basket column is ordered with room for a line. Five canvases by seven modes
    /// give 35 frames, and the first failure stops the sweep.
    /// </summary>
    private static bool MW5Sweep()
    {
        var blueprint = Weapons();
        if (blueprint == null)
        {
            return Say("FLOOR: content/npc-types has no weapon_merchant");
        }

        int checkedRuns = 0;
        int checkedCanvases = 0;
        foreach (var (width, height) in Canvases)
        {
            foreach (var mode in new[] { "weapons", "basket", "bare", "settled", "soon", "answered", "poor" })
            {
                // bare is a non-rotating Assets counter and settled a non-rotating Weapons
                // counter; every other mode uses the rotating weapons type, and poor starts with 5
                // coins.
                var type = mode == "bare" ? Spec(MerchantKind.Assets, false, "mw_bare", "Bare Shop")
                    : mode == "settled" ? Spec(MerchantKind.Weapons, false, "mw_set", "Settled Shop")
                    : blueprint;
                var rig = new Rig(type, coins: mode == "poor" ? 5 : 1284, width: width, height: height);
                rig.Frame();
                // These four modes put the first sellable bag item in the basket. When the counter
                // shows at least three boxes, they also add one each of counter boxes 1 and 2.
                if (mode == "basket" || mode == "soon" || mode == "answered" || mode == "poor")
                {
                    var cheapest = rig.Player.Inventory.Items.First(TradeScreen.Sellable);
                    rig.Screen.FillForChecks(
                        new List<(ItemDefinition, int)> { (cheapest, 1) },
                        rig.Screen.BoxesForChecks(true).Count >= 3
                            ? new List<(int, int)> { (1, 1), (2, 1) }
                            : new List<(int, int)>());
                }
                // soon leaves 1800 - 1758 = 42 seconds on the clock. answered sets the private
                // note to the text a click the purse cannot pay leaves, so that note's layout is
                // swept too.
                if (mode == "soon") rig.Screen.Counters.Tick(1758f);
                if (mode == "answered") typeof(TradeScreen).GetField("_note", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .SetValue(rig.Screen, "THAT WOULD COST MORE THAN YOU HAVE.");
                // This second frame, drawn after the state above is set, is the one measured.
                rig.Frame();
                checkedCanvases++;

                var win = rig.Screen.WindowRect;
                var runs = rig.Said();
                checkedRuns += runs.Count;
                foreach (var run in runs)
                {
                    if (run.X < win.X - 0.01f || run.Right > win.X + win.W + 0.01f ||
                        run.Y < win.Y - 0.01f || run.Bottom > win.Y + win.H + 0.01f)
                    {
                        return Say($"{mode} on {width}x{height}: '{run.Text}' ({run.X:0},{run.Y:0} to {run.Right:0},{run.Bottom:0}) is outside the window ({win.X:0},{win.Y:0} {win.W:0}x{win.H:0})");
                    }
                }
                // Every pair is compared once. The inequalities are strict, so runs that only
                // share an edge do not count as touching.
                for (int i = 0; i < runs.Count; i++)
                {
                    for (int j = i + 1; j < runs.Count; j++)
                    {
                        var a = runs[i];
                        var b = runs[j];
                        if (a.Right > b.X && b.Right > a.X && a.Bottom > b.Y && b.Bottom > a.Y)
                        {
                            return Say($"{mode} on {width}x{height}: '{a.Text}' ({a.X:0},{a.Y:0}) and '{b.Text}' ({b.X:0},{b.Y:0}) touch");
                        }
                    }
                }

                // Each side's well: inside its panel, and deep enough to read
                // and scroll.
                var well = rig.Screen.WellForChecks(true);
                var bagWell = rig.Screen.WellForChecks(false);
                if (!Inside((well.X, well.Y, well.W, well.H), rig.Screen.StockPanelRect) ||
                    !Inside((bagWell.X, bagWell.Y, bagWell.W, bagWell.H), rig.Screen.BagPanelRect))
                {
                    return Say($"{mode} on {width}x{height}: a side's well leaves its panel");
                }
                // 200 pixels is the least depth accepted for each well at every canvas.
                if (well.H < 200 || bagWell.H < 200)
                {
                    return Say($"{mode} on {width}x{height}: a well is only {MathF.Min(well.H, bagWell.H):0} high");
                }

                // Returns the top Y of the first run with exactly these words, or -1 when none is
                // written, which fails the order test below.
                float BottomOf(string words)
                {
                    return runs.Where(r => r.Text == words).Select(r => r.Y).DefaultIfEmpty(-1).First();
                }

                // The basket's column, top to bottom: TOTAL, then SETTLE UP
                // (or NOT ENOUGH COINS), then EMPTY THE BASKET.
                float total = BottomOf("TOTAL");
                // The settle button reads either SETTLE UP or NOT ENOUGH COINS, and either is
                // accepted at this place in the column.
                float settle = runs.Where(r => r.Text is "SETTLE UP" or "NOT ENOUGH COINS")
                    .Select(r => r.Y).DefaultIfEmpty(-1).First();
                float empty = BottomOf("EMPTY THE BASKET");
                // Every mode must write all three labels, even with an empty basket, from top to
                // bottom: TOTAL, then the settle button, then EMPTY THE BASKET.
                if (total < 0 || settle < 0 || empty < 0 || !(total < settle) || !(settle < empty))
                {
                    return Say($"{mode} on {width}x{height}: the basket's column is out of order (TOTAL {total:0}, SETTLE UP {settle:0}, EMPTY {empty:0})");
                }
                // At least two BUYING runs inside the basket panel are wanted. The standing
                // instruction must start at least 60 pixels below the topmost one, and a missing
                // instruction gives -1 and fails.
                var basket = runs.Where(r => r.Text == "BUYING" &&
                    InBox(r, rig.Screen.BasketPanelRect))
                    .OrderBy(r => r.Y).ToList();
                float standing = BottomOf("NOTHING MOVES UNTIL YOU SETTLE UP.");
                if (basket.Count < 2 || standing - basket[0].Y < 60)
                {
                    return Say($"{mode} on {width}x{height}: the basket has no room for a line between its strip ({(basket.Count > 0 ? basket[0].Y : -1):0}) and its standing instruction ({standing:0})");
                }
            }
        }
        // The totals are printed so a passing sweep still shows how many runs and frames it
        // covered.
        System.Console.WriteLine($"    {checkedRuns} runs of words over {checkedCanvases} frames, each inside the window and clear of every other");
        return true;
    }

    /// <summary>
    /// Checks that LEAVE raises CloseRequested, and that SETTLE UP and EMPTY THE BASKET go live
    /// only with a deal, with SETTLE UP live only when the purse can pay. It also checks a refused
    /// click's note is written whole in the basket's lower half, a quest refusal fits at two
    /// canvases, and a fresh window's standing instruction is whole.
    /// </summary>
    private static bool MW6Behaviour()
    {
        var blueprint = Weapons();
        if (blueprint == null)
        {
            return Say("FLOOR: content/npc-types has no weapon_merchant");
        }

        var rig = new Rig(blueprint);
        rig.Frame();
        // LEAVE leaves.
        bool left = false;
        rig.Screen.CloseRequested += () => left = true;
        var leave = rig.Said().First(r => r.Text == "LEAVE");
        // The click lands 4 pixels inside the LEAVE run found in the last frame, and the event
        // must have fired by the time Click returns.
        rig.Widgets.Click(new System.Numerics.Vector2(leave.X + 4, leave.Y + 4));
        if (!left)
        {
            return Say("a press on LEAVE did not ask to leave");
        }

        // SETTLE UP and EMPTY THE BASKET are dead with nothing in the basket.
        var noDeal = Buttons(() => rig.Frame());
        if (noDeal.Contains("SETTLE UP") || noDeal.Contains("EMPTY THE BASKET"))
        {
            return Say("SETTLE UP or EMPTY THE BASKET is live with nothing in the basket");
        }
        // One of counter box 0 makes a deal, which the default purse of 1284 coins is expected to
        // pay.
        rig.Screen.FillForChecks(new List<(ItemDefinition, int)>(), new List<(int, int)> { (0, 1) });
        var deal = Buttons(() => rig.Frame());
        var settle = rig.Said().First(r => r.Text == "SETTLE UP");
        if (!deal.Contains("SETTLE UP") || !deal.Contains("EMPTY THE BASKET"))
        {
            return Say("SETTLE UP and EMPTY THE BASKET are not live with a deal in the basket (" +
                string.Join(" / ", deal) + ")");
        }
        // The SETTLE UP run's colour is tested as GoldInk; the failure message calls this being on
        // gold.
        if (settle.Colour != CharacterTheme.GoldInk)
        {
            return Say("SETTLE UP is not on gold");
        }
        // And dead, in the danger red, when the purse cannot pay it.
        var poor = new Rig(blueprint, coins: 0);
        poor.Frame();
        poor.Screen.FillForChecks(new List<(ItemDefinition, int)>(), new List<(int, int)> { (0, 1) });
        var noCoins = Buttons(() => poor.Frame());
        var refused = poor.Said().Where(r => r.Text == "NOT ENOUGH COINS").ToList();
        // With 0 coins neither label may be reported as a button, and NOT ENOUGH COINS must be
        // written once in the danger red faded to 0.7.
        if (noCoins.Contains("SETTLE UP") || noCoins.Contains("NOT ENOUGH COINS") ||
            refused.Count != 1 || refused[0].Colour != Widgets.Fade(Widgets.DangerText, 0.7f))
        {
            return Say("a deal the purse cannot pay does not show NOT ENOUGH COINS dead, in the danger red");
        }

        // A click on a thing the purse cannot pay leaves a note, written whole
        // in the lower half of the basket's column.
        var asking = new Rig(blueprint, coins: 5);
        asking.Frame();
        var cheap = asking.Screen.BoxesForChecks(true)[0];
        // With 5 coins, a click at the centre of counter box 0 must set the screen's note to the
        // cost refusal.
        asking.Widgets.Click(Rig.Centre((cheap.X, cheap.Y, cheap.W, cheap.H)));
        asking.Frame();
        if (asking.Screen.NoteForChecks != "THAT WOULD COST MORE THAN YOU HAVE.")
        {
            return Say("a click on a thing the purse cannot pay left the note '" + asking.Screen.NoteForChecks + "'");
        }

        // Gold runs in the basket's lower half are joined top to bottom with single spaces, so a
        // note wrapped onto two lines reads back as one sentence. It must start with the whole
        // note, whether written on one line or two.
        var text = string.Join(' ', asking.Said()
            .Where(r => r.Colour == CharacterTheme.Gold && InBox(r, asking.Screen.BasketPanelRect) &&
                        r.Y > asking.Screen.BasketPanelRect.Y + asking.Screen.BasketPanelRect.H * 0.5f)
            .OrderBy(r => r.Y).Select(r => r.Text));
        if (!text.StartsWith("THAT WOULD COST MORE THAN YOU HAVE.", StringComparison.Ordinal))
        {
            return Say("the answer is written as '" + text + "'");
        }
        // The refusal of a quest thing is written whole, at every canvas.
        const string QuestNote = "THAT BELONGS TO A QUEST - THEY WILL NOT TAKE IT.";
        // The quest refusal is set straight into the private note and must read back whole at full
        // HD and at the smallest canvas.
        foreach (var (questWidth, questHeight) in new[] { (1920, 1080), (1280, 720) })
        {
            var gated = new Rig(blueprint, width: questWidth, height: questHeight);
            gated.Frame();
            typeof(TradeScreen).GetField("_note",
                BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(gated.Screen, QuestNote);
            gated.Frame();
            var refusal = string.Join(' ', gated.Said()
                .Where(r => r.Colour == CharacterTheme.Gold && InBox(r, gated.Screen.BasketPanelRect) &&
                            r.Y > gated.Screen.BasketPanelRect.Y + gated.Screen.BasketPanelRect.H * 0.5f)
                .OrderBy(r => r.Y).Select(r => r.Text));
            if (!refusal.StartsWith(QuestNote, StringComparison.Ordinal))
            {
                return Say($"at {questWidth}x{questHeight} the refusal of a quest thing is written as '{refusal}'");
            }
        }
        // The standing instruction of a fresh window, whole.
        var fresh = new Rig(blueprint);
        fresh.Frame();
        // Muted runs longer than four characters inside the basket are joined top to bottom, and
        // the full sentence must appear among them.
        var standing = string.Join(' ', fresh.Said()
            .Where(r => r.Colour == CharacterTheme.Muted && InBox(r, fresh.Screen.BasketPanelRect) &&
                        r.Text.Length > 4)
            .OrderBy(r => r.Y).Select(r => r.Text));
        return standing.Contains("CLICK A BOX ON EITHER SIDE TO ADD IT HERE.", StringComparison.Ordinal)
            ? true
            : Say("the standing instruction is cut: '" + standing + "'");
    }


    /// <summary>
    /// Checks the program's wiring by searching source files for exact strings: TradeScreen being
    /// partial with a warm window file, no Widgets.Frame calls in either, and no countdown built
    /// into the sub-title. It also checks that boxes are drawn and hit on the counter,
    /// CounterView's declaration, Game's DrawTradeBoxes pass, the shot tool's canvas and soon mode,
    /// and Program calling Run.
    /// </summary>
    private static bool MW7Wiring()
    {
        var root = SourceRoot();
        // Read joins its segments under the source root; a missing file throws and Check counts it
        // as a failure.
        string Read(params string[] path) =>
            File.ReadAllText(Path.Combine(new[] { root }.Concat(path).ToArray()));

        var screen = Read("Core", "TradeScreen.cs");
        var warm = Read("Core", "TradeScreen.Warm.cs");
        if (!screen.Contains("public sealed partial class TradeScreen", StringComparison.Ordinal) ||
            !warm.Contains("CharacterTheme.WindowFrame(", StringComparison.Ordinal))
        {
            return Say("the screen is not split into its window file, or draws no window frame");
        }
        if (warm.Contains("_w.Frame(", StringComparison.Ordinal) || screen.Contains("_w.Frame(", StringComparison.Ordinal))
        {
            return Say("the old cool Widgets.Frame is still drawn");
        }
        if (screen.Contains("NEW STOCK IN {", StringComparison.Ordinal))
        {
            return Say("the old 7-pixel 'NEW STOCK IN m:ss' line is still built on the sub-title");
        }
        // The boxes are drawn and pressed on the counter.
        if (!screen.Contains("DrawBox(side, box, taken > 0", StringComparison.Ordinal) ||
            !screen.Contains("HotBox(side, box", StringComparison.Ordinal))
        {
            return Say("the boxes' drawing or pressing has been moved off the counter");
        }
        if (!screen.Contains("public readonly record struct CounterView(", StringComparison.Ordinal))
        {
            return Say("TradeScreen.CounterView changed shape");
        }
        if (!Read("Core", "Game.cs").Contains("DrawTradeBoxes(", StringComparison.Ordinal))
        {
            return Say("Game no longer has its DrawTradeBoxes pass");
        }
        var shot = Read("Core", "TradeShot.cs");
        // The shot tool must contain the '@' character literal and the "soon" string, which the
        // failure message ties to its canvas size and its soon mode.
        if (!shot.Contains("'@'", StringComparison.Ordinal) || !shot.Contains("\"soon\"", StringComparison.Ordinal))
        {
            return Say("the shot tool does not take a canvas size or the soon mode");
        }
        return Read("Program.cs").Contains("MerchantWindowSelfTest.Run()", StringComparison.Ordinal)
            ? true
            : Say("the suite does not run this section");
    }
}
