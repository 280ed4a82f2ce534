/*
 * Runs eight checks on the storage screen. Each check builds one or more Rig instances, draws
 * frames through a UiRenderer, and reads back what was queued: coloured quads, written runs of
 * text, button rectangles reported through Widgets.ButtonSeen, and the centres the screen writes
 * into the Seen dictionary. Run adds up the 0 or 1 that Check makes of each check, so an exception
 * is one failure and does not stop the run. BK1 to BK7 judge layout and behaviour by colour
 * equality and geometry with a 0.01 slack. BK8 instead reads source files under the solution
 * folder and reflects on StorageScreen's members.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using static Belnozo.Core.PhysicsSelfTest;

namespace Belnozo.Core;

/// <summary>
/// The warm storage window: the bag behind the window, the warm frame with its header, two panels
/// and foot, the purse, the named slots with their wells (the stack size in a well's corner and a
/// rarity line inside its edge), the page buttons and the buy button with its purse-aware colour,
/// across the placements that must not overlap, clip or run off, at every canvas size.
/// </summary>
public static class BankWindowSelfTest
{
    /// <summary>
    /// Five canvases: the common size, an odd width, an ultrawide, a tall 4:3 and the smallest. BK7
    /// pairs each with all eleven states, which makes 55 rigs.
    /// </summary>
    static readonly (int Width, int Height)[] Canvases =
        [(1920, 1080), (1921, 1080), (2580, 1080), (1920, 1440), (1280, 720)];
    /// <summary>
    /// A run written in exactly this colour is left out of BK7's test that no two words touch.
    /// </summary>
    static readonly Vector4 CountShadow = new(0, 0, 0, 0.8f);
    /// <summary>
    /// Each name is a case in Rig's constructor. The bank states differ in rows bought, purse and
    /// starting page, the shop states differ only in purse, and chesttyping opens a chest with text
    /// already typed into its label.
    /// </summary>
    static readonly string[] States =
        ["bank", "bankempty", "bankpages", "bankpageslast", "bankfull", "bankfulllast", "bankpoor", "shop", "shoppoor", "chest", "chesttyping"];
    /// <summary>The icon pieces, loaded once for every rig.</summary>
    static readonly Lazy<AssetDatabase> Assets = new(() => { var a = new AssetDatabase(Paths.AssetDesigns); a.Load(); return a; });

    /// <summary>
    /// Runs BK1 to BK8 in order and returns how many failed, 0 when all pass; the returned number
    /// is what the caller sees.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += Check("BK1 THE FRAME: a dimmed world, the window in the bag's way (the frame band, a raised header, raised panels and foot, centred, never taller than 1040), no cool chrome, the title large in ivory - in the bank, the shop and the chest", BK1Frame);
        failures += Check("BK2 THE PURSE: the bank and the shop show the coin, the figure in gold and YOURS in the header; a chest shows its own icon and no purse", BK2Purse);
        failures += Check("BK3 EVERY SLOT A WELL: a recessed well for each, the rarity a thin line inside its edge (never on a Common thing), a stack's count in its corner, the same slot in both panels, 38 to 72 canvas pixels", BK3Slots);
        failures += Check("BK4 THE NAMES THE PILOT READS: bag:0-23, vault:N, waiting:N, style:N, chest:N, label and icon:* are all reported, each inside the window", BK4Seen);
        failures += Check("BK5 THE PRICES' COLOURS: BUY A ROW is gold while it can be bought, the danger red while the purse cannot pay, dim and not a button at the biggest vault; a chest's price is green or the danger red", BK5Prices);
        failures += Check("BK6 BEHAVIOUR: a click on a thing in the bag stores it, in the vault takes it back, on the shelf collects it, an empty slot does nothing, a refusal is worded, BUY A ROW and DONE and the pager and a style and the label and an icon all still do their work through the same hooks", BK6Behaviour);
        failures += Check("BK7 EVERY CANVAS: from the smallest window to an ultrawide and a tall 4:3, in every state, every word is inside the window and none touches another; header, panels and foot stand in order; every slot inside its panel; every button inside the foot", BK7Sweep);
        failures += Check("BK8 WIRING: the window is split into its warm file, draws no cool frame, shares its button, well and purse with the merchant's screen, keeps every hook the game sets, and the shot tool takes a canvas size", BK8Wiring);
        // The summary line comes after every check's own pass or FAIL line.
        Console.WriteLine(failures == 0 ? "All bank window checks passed." : $"{failures} bank window check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Turns one check into 0 or 1. If the check throws, its type, message and stack trace are
    /// printed and it counts as a failure, so later checks still run.
    /// </summary>
    static int Check(string what, Func<bool> check)
    {
        bool ok;
        try { ok = check(); }
        catch (Exception exception)
        {
            // This replaces the usual pass or FAIL line, so a throwing check prints only once.
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}");
            return 1;
        }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Prints a reason indented under the check's line and returns false. A check can then fail
    /// with a reason by writing `return Say(...)`, or end with `ok || Say(...)`, where Say runs
    /// only when ok is false.
    /// </summary>
    static bool Say(string why) { Console.WriteLine("    " + why); return false; }

    /// <summary>
    /// Walks up from the build output until it finds the folder holding Belnozo.slnx. If none is
    /// found it falls back to the working directory, and the later file reads then throw, which
    /// Check reports as a failure.
    /// </summary>
    static string SourceRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
            directory = directory.Parent;
        // When Belnozo.slnx is found in some parent folder, the result is that folder joined with
        // src/Belnozo.
        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// True when inner lies within outer on all four sides, with 0.01 slack for float rounding, so
    /// shared edges count as inside. For example, (10,10,20,20) lies inside (10,10,20,20), and
    /// (9.995,10,20,20) does too.
    /// </summary>
    static bool Inside((float X, float Y, float W, float H) inner, (float X, float Y, float W, float H) outer)
        => inner.X >= outer.X - 0.01f && inner.Y >= outer.Y - 0.01f
        && inner.X + inner.W <= outer.X + outer.W + 0.01f && inner.Y + inner.H <= outer.Y + outer.H + 0.01f;

    /// <summary>
    /// The same containment test as Inside, for a written run, using its Right and Bottom edges.
    /// </summary>
    static bool InBox(Written run, (float X, float Y, float W, float H) box)
        => run.X >= box.X - 0.01f && run.Y >= box.Y - 0.01f && run.Right <= box.X + box.W + 0.01f && run.Bottom <= box.Y + box.H + 0.01f;

    /// <summary>
    /// True if any one queued quad has exactly this colour and a rect matching at on all four
    /// values within 0.01; quads with any other colour are ignored.
    /// </summary>
    static bool HasQuad(IEnumerable<UiRenderer.QueuedQuad> quads, Vector4 colour, (float X, float Y, float W, float H) at)
        => quads.Any(q => q.Colour == colour
                          && MathF.Abs(q.X - at.X) < 0.01f && MathF.Abs(q.Y - at.Y) < 0.01f
                          && MathF.Abs(q.W - at.W) < 0.01f && MathF.Abs(q.H - at.H) < 0.01f);

    # region Checks

    /// <summary>
    /// For the bank, the shop and a chest, each with the title its rig should show, this draws one
    /// frame and checks the size cap, centring, dimming, frame band, raised plates, that no Widgets
    /// chrome colour appears, the title, and the 7-pixel inset of header and foot.
    /// </summary>
    static bool BK1Frame()
    {
        foreach (var (state, title) in new[] { ("bank", "BLOCK BANK"), ("shop", "STORAGE CHESTS"), ("chest", "IRON AND ORE") })
        {
            var rig = new Rig(state);
            rig.Frame();
            var box = rig.Screen.WindowRect;
            var quads = rig.Ui.QueuedForChecks();
            var said = rig.Said();
            // The 1820 x 1040 cap holds on every canvas, the smallest included, because BK7
            // repeats it for each size and state.
            if (box.H > 1040 + 0.01f || box.W > 1820 + 0.01f)
                return Say($"{state}: the window is {box} - the bag's box is 1820 x 1040 at most");
            // Centring is exact floor arithmetic. At 1920 x 1080 with a 1820 x 1040 window, X must
            // be floor(100 / 2) = 50 and Y must be floor(40 / 2) = 20. A window rounded the other
            // way fails.
            if (box.X != MathF.Floor((rig.Width - box.W) / 2) || box.Y != MathF.Floor((rig.Height - box.H) / 2) || box.Y < 0)
                return Say($"{state}: the window {box} is not centred on the canvas");
            // The dimming quad is found by geometry alone, at any colour, and compared without
            // slack because both sides are whole canvas sizes.
            if (!quads.Any(q => q.X == 0 && q.Y == 0 && q.W == rig.Width && q.H == rig.Height))
                return Say(state + ": the world is not dimmed behind the window");
            // EdgeDark at exactly the window's rect is the frame band; the plates are then looked
            // for in CharacterTheme.Panel at their own rects.
            if (!HasQuad(quads, CharacterTheme.EdgeDark, box))
                return Say(state + ": the window's frame band is not drawn at the window's rect");
            foreach (var (plate, rect) in new[]
            {
                ("header", rig.Screen.HeaderRect), ("foot", rig.Screen.FootRect), ("left panel", rig.Screen.LeftPanelRect),
            })
                if (!Inside(rect, box) || !HasQuad(quads, CharacterTheme.Panel, rect))
                    return Say($"{state}: the {plate} {rect} is not a raised plate inside the window");
            // The shop is exempt from the bag's panel test, both here and in BK7.
            if (state != "shop"
                && (!Inside(rig.Screen.RightPanelRect, box) || !HasQuad(quads, CharacterTheme.Panel, rig.Screen.RightPanelRect)))
                return Say(state + ": the bag's panel is not a raised plate inside the window");
            // Every quad queued in the frame is scanned, the dim and the icons included, so any
            // one of these four Widgets colours anywhere fails the check.
            if (quads.Any(q => q.Colour == Widgets.PanelLight || q.Colour == Widgets.Accent
                               || q.Colour == Widgets.Border || q.Colour == Widgets.AccentWash))
                return Say(state + ": a cool-chrome colour (Widgets.PanelLight, Accent, Border or AccentWash) is still drawn");
            // The title must appear exactly once inside the header; a second copy of the same text
            // inside the header also fails.
            var titles = said.Where(r => r.Text == title && InBox(r, rig.Screen.HeaderRect)).ToList();
            if (titles.Count != 1 || titles[0].Scale < 3 || titles[0].Colour != CharacterTheme.Text)
                return Say($"{state}: '{title}' is not one large ivory title in the header ({titles.Count} runs)");
            // The header's top must be at least 7 pixels below the window's top, and the foot's
            // bottom at least 7 above the window's bottom. Only the foot side has the 0.01 slack.
            if (rig.Screen.HeaderRect.Y < box.Y + 7f
                || rig.Screen.FootRect.Y + rig.Screen.FootRect.H > box.Y + box.H - 7f + 0.01f)
                return Say(state + ": the header or the foot runs into the window's frame band");
        }
        return true;
    }

    /// <summary>
    /// The purse is checked in the bank and the shop, and a chest is checked for having no purse
    /// and an icon at the right end of its header.
    /// </summary>
    static bool BK2Purse()
    {
        foreach (var state in new[] { "bank", "shop" })
        {
            var rig = new Rig(state);
            rig.Frame();
            var said = rig.Said();
            var header = rig.Screen.HeaderRect;
            // "4,200" is the 4200 coins the rig gives in every state but bankpoor and shoppoor,
            // written with a thousands separator.
            var figure = said.Where(r => r.Text == "4,200" && InBox(r, header)).ToList();
            var yours = said.Where(r => r.Text == "YOURS" && InBox(r, header)).ToList();
            // The figure must be one run in Gold at scale 2 or more, and YOURS one run in Muted,
            // both inside the header.
            if (figure.Count != 1 || figure[0].Colour != CharacterTheme.Gold || figure[0].Scale < 2)
                return Say($"{state}: the purse's figure is not gold in the header ({figure.Count} runs)");
            if (yours.Count != 1 || yours[0].Colour != CharacterTheme.Muted)
                return Say(state + ": the purse has no muted YOURS beside the figure");
        }
        var chest = new Rig("chest");
        chest.Frame();
        // Any run with either text fails, wherever it is drawn in the window.
        if (chest.Said().Any(r => r.Text == "YOURS" || r.Text == "4,200"))
            return Say("a chest's window shows a purse");
        var header2 = chest.Screen.HeaderRect;
        // The badge is counted as quads that start less than a header height plus 30 from the
        // header's right end, stay inside the header, and are each narrower than the header is
        // tall. With a header at X 50, W 1000, H 60, a quad must start after X 990 and end by
        // 1050.
        var badge = chest.Ui.QueuedForChecks().Where(q => q.X > header2.X + header2.W - header2.H - 30
                                                          && q.X + q.W <= header2.X + header2.W
                                                          && q.Y >= header2.Y && q.Y + q.H <= header2.Y + header2.H
                                                          && q.W < header2.H).ToList();
        // More than four such quads are taken as an icon drawn from pieces rather than a single
        // plate.
        return badge.Count > 4 || Say($"a chest's icon is not drawn at the right end of its header ({badge.Count} quads there)");
    }

    /// <summary>
    /// Checks slot size, equal panel widths, bag and vault wells, rarity lines, the bag's fill
    /// count, a stack's count, the faint outlines of unbought rows, and the slot size at the
    /// smallest canvas.
    /// </summary>
    static bool BK3Slots()
    {
        var rig = new Rig("bank");
        rig.Frame();
        // The slot's side in canvas pixels; each well is rebuilt here as the square of this side
        // around a reported centre.
        float cell = rig.Screen.CellForChecks;
        if (cell < 38 || cell > 72)
            return Say($"the slot is {cell} canvas pixels - 38 to 72 wanted");
        var quads = rig.Ui.QueuedForChecks();
        var left = rig.Screen.LeftPanelRect;
        var right = rig.Screen.RightPanelRect;
        if (MathF.Abs(left.W - right.W) > 0.01f)
            return Say($"the two panels are {left.W} and {right.W} wide");
        // True when some quad of the colour lies wholly in the cell square around centre; only the
        // right and bottom edges get the 0.01 slack.
        bool LinedWith(Vector2 centre, Vector4 colour) => quads.Any(q => q.Colour == colour
            && q.X >= centre.X - cell * 0.5f && q.X + q.W <= centre.X + cell * 0.5f + 0.01f
            && q.Y >= centre.Y - cell * 0.5f && q.Y + q.H <= centre.Y + cell * 0.5f + 0.01f);
        // All 24 bag slots must be reported, lie in the right panel, and have a PanelDeep quad
        // exactly at the cell square; a missing name throws from the indexer.
        for (var s = 0; s < 24; s++)
        {
            var centre = rig.Seen[$"bag:{s}"];
            var at = (centre.X - cell * 0.5f, centre.Y - cell * 0.5f, cell, cell);
            if (!Inside(at, right))
                return Say($"bag slot {s} is outside the bag's panel");
            if (!HasQuad(quads, CharacterTheme.PanelDeep, at))
                return Say($"bag slot {s} is not a recessed well");
        }
        // Four things in the bag and one on the hotbar make 4 OF 24 FULL, in the bag's panel, and a
        // stack of twelve counts 12 in its slot's corner.
        var epic = rig.Seen["bag:0"];
        // bag:1 holds the axe, whose rarity is left as NewWeapon sets it; the check expects
        // neither an epic line nor a common line in its well.
        var other = rig.Seen["bag:1"];
        // A rarity line is the rarity's colour faded to 0.85, so colour equality finds only lines
        // and not other quads in the plain rarity colour.
        var epicLine = Widgets.Fade(Rarities.Colour(Rarity.Epic), 0.85f);
        var commonLine = Widgets.Fade(Rarities.Colour(Rarity.Common), 0.85f);
        if (!LinedWith(epic, epicLine))
            return Say("an epic thing's well has no line of its rarity inside its edge");
        if (LinedWith(other, epicLine) || LinedWith(other, commonLine) || LinedWith(epic, commonLine))
            return Say("a common thing's well wears a rarity line");
        // Matching on the suffix alone lets a wrong number be reported with its text, rather than
        // as a missing run.
        var full = rig.Said().Where(r => r.Text.EndsWith("OF 24 FULL", StringComparison.Ordinal) && InBox(r, right)).ToList();
        if (full.Count != 1 || full[0].Text != "4 OF 24 FULL")
            return Say($"the bag's panel says {(full.Count == 1 ? $"'{full[0].Text}'" : $"{full.Count} counts")} - four things in the bag and one on the hotbar make 4 OF 24 FULL");
        // bag:3 is read as the slot of the twelve-stack, the fourth thing added to the bag.
        var stack = rig.Seen["bag:3"];
        var numbers = rig.Said().Where(r => r.Text == "12" && r.Colour == CharacterTheme.Text
            && r.X >= stack.X - cell * 0.5f && r.Right <= stack.X + cell * 0.5f + 0.01f
            && r.Y >= stack.Y - cell * 0.5f && r.Bottom <= stack.Y + cell * 0.5f + 0.01f).ToList();
        // The count must be in Text colour, inside the cell, and start at or right of the cell's
        // centre, that is in its right half.
        if (numbers.Count != 1 || numbers[0].X < stack.X)
            return Say($"a stack of twelve shows {numbers.Count} counts in its slot's lower corner");
        // In the bank state three rows are bought, six slots wide. Slots 0 to 17 exist, so 0, 7
        // and 17 are the first slot, one in the second row, and the last.
        foreach (var slot in new[] { 0, 7, 17 })
        {
            var centre = rig.Seen[$"vault:{slot}"];
            var at = (centre.X - cell * 0.5f, centre.Y - cell * 0.5f, cell, cell);
            if (!Inside(at, left) || !HasQuad(quads, CharacterTheme.PanelDeep, at))
                return Say($"vault slot {slot} is not a well inside the vault's panel");
        }
        // vault:18 would be the first slot of row four, which is not bought here.
        if (rig.Seen.ContainsKey("vault:18"))
            return Say("a row not yet bought is reported as a slot");
        // The faint outline colour is the theme's Edge colour at half alpha; quads of any other
        // alpha do not match.
        var ghost = new Vector4(CharacterTheme.Edge.X, CharacterTheme.Edge.Y, CharacterTheme.Edge.Z, 0.5f);
        var reachable = rig.Seen["vault:0"];
        var rowStep = rig.Seen["vault:6"].Y - reachable.Y;
        // This is the top edge of the first cell in row three, the first unbought row: the top of
        // vault:0's cell moved down three row steps, one pixel tall. With vault:0's cell top at
        // 300 and a step of 60, it sits at 480.
        var faint = (reachable.X - cell * 0.5f, reachable.Y - cell * 0.5f + rowStep * 3, cell, 1f);
        if (!HasQuad(quads, ghost, faint))
            return Say("the first row not yet bought is not drawn as a faint outline");
        // With MaxRows bought, no quad in the ghost colour may appear on the first page or on the
        // page two NEXT clicks on.
        foreach (var name in new[] { "bankfull", "bankfulllast" })
        {
            var biggest = new Rig(name);
            biggest.Frame();
            if (biggest.Ui.QueuedForChecks().Any(q => q.Colour == ghost))
                return Say(name + ": the biggest vault draws faint rows still to buy");
        }
        var last = new Rig("bankpageslast");
        last.Frame();
        var lastLeft = last.Screen.LeftPanelRect;
        // Only one-pixel-tall ghost quads inside the left panel are counted.
        int rowsShown = last.Ui.QueuedForChecks().Count(q => q.Colour == ghost && q.H == 1 && Inside((q.X, q.Y, q.W, q.H), lastLeft));
        // The last page of a twelve-row vault: rows 12 to 15, not yet bought, six cells each - a
        // faint top and bottom edge for every cell.
        if (rowsShown != 48)
            return Say($"the last page of a twelve-row vault draws {rowsShown} faint top and bottom edges, 48 wanted (rows 12 to 15, six cells each)");
        // Even on the smallest canvas the slot stays at least 38 pixels; the upper bound is only
        // tested at 1920 x 1080 here and on every canvas in BK7.
        var small = new Rig("bank", 1280, 720);
        small.Frame();
        return small.Screen.CellForChecks >= 38 || Say($"at 1280 x 720 the slot is {small.Screen.CellForChecks}");
    }

    /// <summary>
    /// AssertSeen reports a failure by throwing InvalidOperationException; the first such throw
    /// becomes a Say here, while any other exception reaches Check.
    /// </summary>
    static bool BK4Seen()
    {
        try
        {
            // The first page of the bank: every bag slot, a reachable vault row, the waiting slot.
            var rig = new Rig("bank");
            var bankNames = new List<string>();
            bankNames.AddRange(Enumerable.Range(0, 24).Select(i => $"bag:{i}"));
            bankNames.Add("vault:0");
            // vault:17 is the last slot of the three rows bought in the bank state.
            bankNames.Add("vault:17");
            bankNames.Add("waiting:0");
            AssertSeen(rig, "bank", bankNames.ToArray());
            // The shop: every chest style.
            AssertSeen(new Rig("shop"), "shop", Enumerable.Range(0, 5).Select(i => $"style:{i}").ToArray());
            // A chest: its twenty-four slots, the bag, the label, and the three icons.
            var chest = new Rig("chest");
            var chestNames = new List<string>();
            chestNames.AddRange(Enumerable.Range(0, 24).Select(i => $"chest:{i}"));
            chestNames.AddRange(Enumerable.Range(0, 24).Select(i => $"bag:{i}"));
            chestNames.Add("label");
            chestNames.Add("icon:sword");
            chestNames.Add("icon:ore");
            chestNames.Add("icon:flame");
            AssertSeen(chest, "chest", chestNames.ToArray());
        }
        catch (InvalidOperationException exception)
        {
            return Say(exception.Message);
        }
        // bankpages buys twelve rows, 72 slots. The first page must show vault:0 and stop before
        // vault:48, so it holds eight rows of six.
        var pages = new Rig("bankpages");
        pages.Frame();
        // && binds tighter than ||, so Say runs only when either condition is false.
        return pages.Seen.ContainsKey("vault:0") && !pages.Seen.ContainsKey("vault:48")
            || Say("the first page of a twelve-row vault does not hold slots 0-47 only");
    }

    /// <summary>
    /// Checks the colours and button status of BUY A ROW with a full purse, an empty purse and a
    /// full vault; its text scale beside DONE; that the longest price fits; and the chest prices in
    /// the shop with each purse.
    /// </summary>
    static bool BK5Prices()
    {
        var rig = new Rig("bank");
        rig.Frame();
        // ButtonNamed matches by prefix, so this finds the button whatever price follows "BUY A
        // ROW".
        var buy = rig.ButtonNamed("BUY A ROW");
        if (buy is null)
            return Say("BUY A ROW is not a button");
        var box = buy.Value;
        var said = rig.Said();
        // The gold plate is a Gold or GoldLight quad inside the button and no more than 8 pixels
        // narrower than it.
        if (!rig.Ui.QueuedForChecks().Any(q => (q.Colour == CharacterTheme.Gold || q.Colour == CharacterTheme.GoldLight)
                                                && Inside((q.X, q.Y, q.W, q.H), box) && q.W >= box.W - 8))
            return Say("BUY A ROW is not a gold button while the purse can pay");
        // First throws when no run starts this way; Check then reports that as a failure.
        var goldWords = said.First(r => r.Text.StartsWith("BUY A ROW - ", StringComparison.Ordinal));
        if (goldWords.Colour != CharacterTheme.GoldInk)
            return Say("BUY A ROW's words are not the ink of a gold button");
        // The purse cannot pay: danger-red words, no gold plate.
        var poor = new Rig("bankpoor");
        // bankpoor has 40 coins and three rows bought. The button must still be reported through
        // ButtonSeen, with danger-red words and no gold quad inside it.
        poor.Frame();
        var poorWords = poor.Said().First(r => r.Text.StartsWith("BUY A ROW - ", StringComparison.Ordinal));
        var poorButton = poor.ButtonNamed("BUY A ROW");
        if (poorWords.Colour != Widgets.DangerText || poorButton is null)
            return Say("BUY A ROW is not the danger red (and a button) when the purse cannot pay");
        var poorBox = poorButton.Value;
        if (poor.Ui.QueuedForChecks().Any(q => (q.Colour == CharacterTheme.Gold || q.Colour == CharacterTheme.GoldLight)
                                               && Inside((q.X, q.Y, q.W, q.H), poorBox)))
            return Say("BUY A ROW is a gold plate under danger-red words when the purse cannot pay");
        // The biggest vault: dim, dead and not a button.
        var full = new Rig("bankfull");
        // At MaxRows the label is VAULT IS FULL SIZE in the Future colour and must not be reported
        // as a button.
        full.Frame();
        var dimWords = full.Said().Where(r => r.Text == "VAULT IS FULL SIZE").ToList();
        if (dimWords.Count != 1 || dimWords[0].Colour != CharacterTheme.Future
            || full.ButtonNamed("VAULT IS FULL SIZE") is not null)
            return Say("the biggest vault's button is not dim and dead");

        // The buy button's words at the size DONE is written at, on 1280 x 720 and 1920 x 1080.
        foreach (var (w, h) in new[] { (1280, 720), (1920, 1080) })
            foreach (var state in new[] { "bank", "bankpages", "bankfull" })
            {
                // On each canvas and state, DONE and the buy wording must each appear once, at the
                // same text scale.
                var buying = new Rig(state, w, h);
                buying.Frame();
                var done = buying.Said().Where(r => r.Text == "DONE").ToList();
                var words = buying.Said().Where(r => r.Text.StartsWith("BUY A ROW - ", StringComparison.Ordinal)
                                                     || r.Text == "VAULT IS FULL SIZE").ToList();
                if (done.Count != 1 || words.Count != 1 || words[0].Scale != done[0].Scale)
                    return Say($"{state} on {w}x{h}: the buy button's words are scale {(words.Count == 1 ? words[0].Scale : -1)} beside DONE's {(done.Count == 1 ? done[0].Scale : -1)}");
            }
        // The comfortable size always fits the longest wording there is.
        var widest = $"BUY A ROW - {StorageDials.Current.RowPrice(StorageDials.Current.MaxRows):N0}";
        var at1280 = new Rig("bank", 1280, 720);
        at1280.Frame();
        float pad = 16, margin = 20;
        // The text is measured at scale 2, then 16 and 20 pixels are added; the total must not be
        // wider than the buy button at 1280 x 720.
        float needed = BitmapFont.Measure(widest, 2) + pad + margin;
        if (needed > at1280.ButtonNamed("BUY A ROW")!.Value.W)
            return Say($"the longest wording '{widest}' does not fit the compact buy button at the size DONE is written at");
        // A chest: the price beside every style, green while the purse can pay...
        var shop = new Rig("shop");
        shop.Frame();
        // One "250" run is expected for each entry in StorageDials.Current.ChestStyles, all Green
        // with 4200 coins.
        var prices = shop.Said().Where(r => r.Text == "250").ToList();
        if (prices.Count != StorageDials.Current.ChestStyles.Count || prices.Any(p => p.Colour != CharacterTheme.Green))
            return Say($"the chests' prices are not all green with the purse able to pay ({prices.Count} runs)");
        // ...and the danger red when it cannot.
        var poorShop = new Rig("shoppoor");
        poorShop.Frame();
        // With 40 coins, the same number of runs must all be in DangerText.
        var poorPrices = poorShop.Said().Where(r => r.Text == "250").ToList();
        return poorPrices.Count == prices.Count && poorPrices.All(p => p.Colour == Widgets.DangerText)
            || Say("the chests' prices are not the danger red with the purse unable to pay");
    }

    /// <summary>
    /// Drives clicks and keys through a rig and compares the hook calls recorded in Calls, in
    /// order, and the screen's note, against what each action should do.
    /// </summary>
    static bool BK6Behaviour()
    {
        var rig = new Rig("bank");
        // The item in inventory slot 0 is the sword, so a deposit call with its id is expected.
        var spend = rig.Player.Inventory.At(0)!.Id;
        rig.Click("bag:0");
        if (!rig.Calls.SequenceEqual(new[] { "deposit:" + spend }))
            return Say("a click on the first thing in the bag called [" + string.Join(", ", rig.Calls) + "]");
        // A muted foot line that starts with this text must be drawn after the deposit.
        if (!rig.Said().Any(r => r.Text.StartsWith("CLICK A THING IN YOUR BAG", StringComparison.Ordinal) && r.Colour == CharacterTheme.Muted))
            return Say("with nothing to answer the foot does not say, in muted small print, what a click does");
        // An empty slot does nothing.
        rig.Calls.Clear();
        // Only four things are added to the bag, so bag:20 is empty and must record no call.
        rig.Click("bag:20");
        if (rig.Calls.Count != 0)
            return Say("a click on an empty bag slot did something");
        // A refusal is a worded note, gold in the foot.
        rig.DepositAnswers = false;
        rig.Click("bag:1");
        if (rig.Screen.NoteForChecks != "THE VAULT IS FULL")
            return Say($"a refused store left the note '{rig.Screen.NoteForChecks}'");
        if (!rig.Said().Any(r => r.Text == "THE VAULT IS FULL" && r.Colour == CharacterTheme.Gold && InBox(r, rig.Screen.FootRect)))
            return Say("a refusal is not written in gold in the foot");
        // A vault slot takes the thing back into the bag.
        rig.Calls.Clear();
        // vault:0 holds the spear the rig placed there.
        rig.Click("vault:0");
        if (!rig.Calls.SequenceEqual(new[] { "withdraw:bk_spear" }))
            return Say("a click on the spear in the vault called [" + string.Join(", ", rig.Calls) + "]");
        rig.WithdrawAnswers = false;
        // vault:7 holds the plate; WithdrawAnswers set to false makes the hook refuse, and the
        // note must name the full bag.
        rig.Click("vault:7");
        if (rig.Screen.NoteForChecks != "YOUR BAG IS FULL")
            return Say($"a refused take-back left the note '{rig.Screen.NoteForChecks}'");
        // A thing on the shelf is collected.
        rig.Calls.Clear();
        // waiting:0 is the bow the rig shelved in the vault.
        rig.Click("waiting:0");
        if (!rig.Calls.SequenceEqual(new[] { "collect:bk_bow" }))
            return Say("a click on the bow on the shelf called [" + string.Join(", ", rig.Calls) + "]");

        // BUY A ROW opens the next slots; DONE asks the screen to close.
        rig.Calls.Clear();
        // A fresh frame refills Buttons, so the buy button's rect is read from the current layout
        // before it is clicked at its centre.
        rig.Frame();
        var buy = rig.ButtonNamed("BUY A ROW")!.Value;
        rig.ClickAt(new Vector2(buy.X + buy.W * 0.5f, buy.Y + buy.H * 0.5f));
        // The BuyRow hook returns "A ROW IS YOURS.", and the screen must show that returned text
        // as its note.
        if (!rig.Calls.SequenceEqual(new[] { "buyrow" }) || rig.Screen.NoteForChecks != "A ROW IS YOURS.")
            return Say($"BUY A ROW called [{string.Join(", ", rig.Calls)}] and the note says '{rig.Screen.NoteForChecks}'");
        var done = rig.ButtonNamed("DONE")!.Value;
        // Closed is set only by the CloseRequested handler the rig attaches.
        rig.ClickAt(new Vector2(done.X + done.W * 0.5f, done.Y + done.H * 0.5f));
        if (!rig.Closed)
            return Say("DONE did not ask to close");

        // A bank with no rows: a store does nothing but name what to buy.
        var bare = new Rig("bankempty");
        // bankempty has no rows bought: no hook may be called, and the note must be BUY A ROW
        // FIRST.
        bare.Click("bag:0");
        if (bare.Calls.Count != 0 || bare.Screen.NoteForChecks != "BUY A ROW FIRST")
            return Say($"a store into a vault with no rows called [{string.Join(", ", bare.Calls)}], note '{bare.Screen.NoteForChecks}'");

        // A bank with two pages: the pager goes both ways and says when there is no way.
        var two = new Rig("bankpages");
        // With twelve rows there are two pages. PREV must not be a button on the first page, NEXT
        // must not be one on the last, and each click must swap which vault slots are reported.
        two.Frame();
        var next = two.ButtonNamed("NEXT")!.Value;
        if (two.ButtonNamed("PREV") is not null)
            return Say("PREV is a button on the first page");
        two.ClickAt(new Vector2(next.X + next.W * 0.5f, next.Y + next.H * 0.5f));
        if (!two.Seen.ContainsKey("vault:48") || two.Seen.ContainsKey("vault:0"))
            return Say("NEXT did not show the second page of the vault");
        if (two.ButtonNamed("NEXT") is not null)
            return Say("NEXT is a button on the last page");
        var prev = two.ButtonNamed("PREV")!.Value;
        two.ClickAt(new Vector2(prev.X + prev.W * 0.5f, prev.Y + prev.H * 0.5f));
        if (!two.Seen.ContainsKey("vault:0"))
            return Say("PREV did not show the first page again");

        // The shop: a style's button buys it.
        var shop = new Rig("shop");
        // The BuyChest hook gets ChestStyles[2] and returns the note text with false, and the note
        // must show that text.
        shop.Click("style:2");
        var style = StorageDials.Current.ChestStyles[2];
        if (!shop.Calls.SequenceEqual(new[] { "buychest:" + style }) || shop.Screen.NoteForChecks != "THE CHEST IS YOURS.")
            return Say($"a click on the third style called [{string.Join(", ", shop.Calls)}], note '{shop.Screen.NoteForChecks}'");

        // A chest: a click on its thing takes it out, a click on the bag's thing puts it in.
        var chest = new Rig("chest");
        // chest:1 holds the chest's sword and bag:0 the bag's sword, so the two calls are expected
        // in click order.
        chest.Click("chest:1");
        chest.Click("bag:0");
        if (!chest.Calls.SequenceEqual(new[] { "chestout:bk_csword", "chestin:bk_sword" }))
            return Say("the chest's two clicks called [" + string.Join(", ", chest.Calls) + "]");

        // The label: a click starts typing, typing fills it beside a cursor, Enter answers; then the icons.
        chest.Calls.Clear();
        // The expected text shows the label's own text written in capitals, with each typed
        // character appended in capitals: "Iron and ore" plus 'a' and 'b' gives IRON AND OREAB.
        chest.Click("label");
        if (!chest.Screen.IsTyping)
            return Say("a click on the label did not start typing");
        foreach (var c in "ab") chest.Screen.OnCharacter(c);
        if (chest.Screen.TypedForChecks != "IRON AND OREAB")
            return Say($"typing left '{chest.Screen.TypedForChecks}' in the label box");
        chest.Frame();
        // While typing, the label box draws the text followed by an underscore as its cursor, in
        // Text colour.
        if (!chest.Said().Any(r => r.Text == "IRON AND OREAB_" && r.Colour == CharacterTheme.Text))
            return Say("the label box does not show what is typed, with its cursor");
        // Enter must end typing and pass the typed text to LabelChest exactly once.
        chest.Screen.OnKeyDown(Silk.NET.Input.Key.Enter);
        if (chest.Screen.IsTyping || !chest.Calls.SequenceEqual(new[] { "label:IRON AND OREAB" }))
            return Say($"Enter left typing {chest.Screen.IsTyping} and called [{string.Join(", ", chest.Calls)}]");
        chest.Calls.Clear();
        chest.Click("icon:sword");
        chest.Click("icon:ore"); // the second click on the picked one clears it
        return chest.Calls.SequenceEqual(new[] { "icon:sword", "icon:" })
            || Say("the icons called [" + string.Join(", ", chest.Calls) + "] - a pick, then a second click on the picked one clears");
    }

    /// <summary>
    /// Builds a rig for every canvas and state, draws two frames, and checks every written run and
    /// every reported rect against the window, the panels and each other.
    /// </summary>
    static bool BK7Sweep()
    {
        int runsSeen = 0, frames = 0;
        foreach (var (width, height) in Canvases)
            foreach (var state in States)
            {
                var rig = new Rig(state, width, height);
                rig.Frame();
                rig.Frame();
                frames++;
                var box = rig.Screen.WindowRect;
                var said = rig.Said();
                runsSeen += said.Count;
                // The window must fit within the canvas on all four sides, with no slack.
                if (box.X < 0 || box.Y < 0 || box.X + box.W > width || box.Y + box.H > height)
                    return Say($"{state} on {width}x{height}: the window {box} leaves the canvas");
                if (box.W > 1820 + 0.01f || box.H > 1040 + 0.01f)
                    return Say($"{state} on {width}x{height}: the window {box} is bigger than the bag's box");
                // Every written run must lie inside the window's rect.
                foreach (var r in said)
                    if (!InBox(r, box))
                        return Say($"{state} on {width}x{height}: '{r.Text}' ({r.X:0},{r.Y:0} to {r.Right:0},{r.Bottom:0}) is outside the window ({box.X:0},{box.Y:0} {box.W:0}x{box.H:0})");
                // No word touches another; a count's shadow is left out.
                var meaningful = said.Where(r => r.Colour != CountShadow).ToList();
                // Each pair of runs is compared once. Two runs are clear when one lies wholly left
                // of, right of, above or below the other, so shared edges are allowed: a run
                // ending at X 100 beside one starting at 100 passes.
                for (var a = 0; a < meaningful.Count; a++)
                    for (var b = a + 1; b < meaningful.Count; b++)
                    {
                        var w1 = meaningful[a];
                        var w2 = meaningful[b];
                        if (!(w1.Right <= w2.X || w2.Right <= w1.X || w1.Bottom <= w2.Y || w2.Bottom <= w1.Y))
                            return Say($"{state} on {width}x{height}: '{w1.Text}' ({w1.X:0},{w1.Y:0}) and '{w2.Text}' ({w2.X:0},{w2.Y:0}) touch");
                    }
                // The header, panels and foot stand in order, inside the window, the bag's panel last.
                var headerRect = rig.Screen.HeaderRect;
                var leftRect = rig.Screen.LeftPanelRect;
                var rightRect = rig.Screen.RightPanelRect;
                var footRect = rig.Screen.FootRect;
                // The header's bottom must not pass the left panel's top, the left panel's bottom
                // must not pass the foot's top, and the foot's bottom must not pass the window's
                // bottom.
                if (headerRect.Y + headerRect.H > leftRect.Y + 0.01f || leftRect.Y + leftRect.H > footRect.Y + 0.01f
                    || footRect.Y + footRect.H > box.Y + box.H)
                    return Say($"{state} on {width}x{height}: the header, panels and foot are out of order or leave the window");
                // Outside the shop states, the right panel must also be inside the window and
                // start at or right of the left panel's right edge.
                if (!Inside(headerRect, box) || !Inside(leftRect, box) || !Inside(footRect, box)
                    || (state != "shop" && state != "shoppoor"
                        && (!Inside(rightRect, box) || rightRect.X < leftRect.X + leftRect.W)))
                    return Say($"{state} on {width}x{height}: a panel leaves the window or the two overlap");
                // Every slot inside its panel, every button inside its band.
                float cell = rig.Screen.CellForChecks;
                // The slot size and slot placement are only tested outside the shop states.
                if (state != "shop" && state != "shoppoor")
                {
                    if (cell < 38 || cell > 72)
                        return Say($"{state} on {width}x{height}: the slot is {cell}");
                    // Bag and waiting slots belong in the right panel, vault and chest slots in
                    // the left; each is tested as the full cell square around its centre.
                    foreach (var (name, centre) in rig.Seen.Where(s => s.Key.StartsWith("bag:", StringComparison.Ordinal)
                                                                         || s.Key.StartsWith("vault:", StringComparison.Ordinal)
                                                                         || s.Key.StartsWith("chest:", StringComparison.Ordinal)
                                                                         || s.Key.StartsWith("waiting:", StringComparison.Ordinal)))
                        if (!Inside((centre.X - cell * 0.5f, centre.Y - cell * 0.5f, cell, cell),
                                name.StartsWith("bag:", StringComparison.Ordinal) || name.StartsWith("waiting:", StringComparison.Ordinal)
                                    ? rightRect : leftRect))
                            return Say($"{state} on {width}x{height}: '{name}' leaves its panel");
                }
                // Each Buttons entry is "label|x|y|w|h". PREV and NEXT must lie in the left panel,
                // and every other button in the foot.
                foreach (var label in rig.Buttons)
                {
                    var p = label.Split('|');
                    var at = (float.Parse(p[1]), float.Parse(p[2]), float.Parse(p[3]), float.Parse(p[4]));
                    var pager = p[0] == "PREV" || p[0] == "NEXT";
                    if (!Inside(at, pager ? leftRect : footRect))
                        return Say($"{state} on {width}x{height}: the button '{p[0]}' {at} is outside its band");
                    if (pager)
                    {
                        // The first row's top is the smallest vault centre Y minus half a cell. A
                        // pager button must end at least 2 pixels above it: with the top centre at
                        // 400 and a 60-pixel cell, the row starts at 370, so the button must end
                        // by 368.
                        float firstRow = rig.Seen.Where(s => s.Key.StartsWith("vault:", StringComparison.Ordinal)).Min(s => s.Value.Y)
                                         - cell * 0.5f;
                        if (at.Item2 + at.Item4 > firstRow - 2)
                            return Say($"{state} on {width}x{height}: the pager's button '{p[0]}' ends at {at.Item2 + at.Item4:0}, against the first row of slots at {firstRow:0}");
                    }
                }
                // The label, the icons and the styles are tested only by a 2 x 2 square around
                // their reported centres, which must lie in the left panel.
                foreach (var (name, centre) in rig.Seen.Where(s => s.Key == "label"
                                                                   || s.Key.StartsWith("icon:", StringComparison.Ordinal)
                                                                   || s.Key.StartsWith("style:", StringComparison.Ordinal)))
                    if (!Inside((centre.X - 1, centre.Y - 1, 2, 2), leftRect))
                        return Say($"{state} on {width}x{height}: '{name}' is outside the panel");
            }
        // The run and frame totals are printed under the check's line only when every rig passed.
        Console.WriteLine($"    {runsSeen} runs of words over {frames} frames, each inside the window and clear of every other");
        return true;
    }

    /// <summary>
    /// Checks the wiring by text search in source files under SourceRoot and by reflection on
    /// StorageScreen; any missing file throws, and Check counts that as a failure.
    /// </summary>
    static bool BK8Wiring()
    {
        var root = SourceRoot();
        // Joins the root with the path pieces, so Read("Core", "Game.cs") reads
        // src/Belnozo/Core/Game.cs.
        string Read(params string[] path) => File.ReadAllText(Path.Combine([root, .. path]));
        var shell = Read("Core", "StorageScreen.cs");
        var window = Read("Core", "StorageScreen.Warm.cs");
        if (!shell.Contains("internal sealed partial class StorageScreen", StringComparison.Ordinal)
            || !window.Contains("CharacterTheme.WindowFrame(", StringComparison.Ordinal))
            return Say("the window is not split into its warm file, or draws no window frame");
        if (shell.Contains("_w.Frame(", StringComparison.Ordinal) || window.Contains("_w.Frame(", StringComparison.Ordinal))
            return Say("the old cool Widgets.Frame is still drawn");
        if (!window.Contains("WarmControls.Button(", StringComparison.Ordinal)
            || !window.Contains("WarmControls.Well(", StringComparison.Ordinal)
            || !window.Contains("WarmControls.Purse(", StringComparison.Ordinal))
            return Say("the window does not draw its buttons, wells and purse with the shared warm controls");
        var sells = Read("Core", "TradeScreen.Warm.cs");
        if (!sells.Contains("WarmControls.Button(", StringComparison.Ordinal) || !sells.Contains("WarmControls.Purse(", StringComparison.Ordinal))
            return Say("the merchant's screen no longer shares the warm controls");
        if (!Read("Core", "Game.cs").Contains("_storageScreen.Draw(uiWidth, uiHeight)", StringComparison.Ordinal))
            return Say("the game no longer draws the storage window");
        // A hook counts as kept when StorageScreen has any public or non-public instance member of
        // that name, whether field, property, event or method.
        foreach (var hook in new[] { "Deposit", "Withdraw", "Collect", "BuyRow", "BuyChest", "DepositChest",
                                     "WithdrawChest", "LabelChest", "IconChest", "QuietMoves", "CloseRequested", "Seen" })
            if (typeof(StorageScreen).GetMember(hook, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic).Length == 0)
                return Say($"the window lost its '{hook}'");
        var shotTool = Read("Core", "StorageShot.cs");
        // The shot tool's source must contain the character literal '@' and the string literal
        // "bankpages".
        if (!shotTool.Contains("'@'", StringComparison.Ordinal) || !shotTool.Contains("\"bankpages\"", StringComparison.Ordinal))
            return Say("the shot tool does not take a canvas size or the pages mode");
        // Program.cs must contain the call that runs this section.
        return Read("Program.cs").Contains("BankWindowSelfTest.Run()", StringComparison.Ordinal)
            || Say("the suite does not run this section");
    }

    # endregion
    # region The rig

    /// <summary>A storage screen opened in one state, its hooks writing every call into a list.
    /// The bag holds a sword, an axe, a helm and a stack of twelve, with a tool in the hotbar; the
    /// bank has a bow on its shelf.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// Each rig has its own renderer, widgets, player, vault and screen. Only the lazily loaded
        /// assets and StorageDials, which is reset in each constructor, are shared between rigs.
        /// </summary>
        public readonly UiRenderer Ui = new();
        /// <summary>
        /// The canvas size that Frame passes to Ui.Begin and Screen.Draw each time.
        /// </summary>
        public int Width, Height;
        public readonly Widgets Widgets;
        public readonly Player Player = new();
        public readonly Vault Vault = new();
        public readonly StorageScreen Screen;
        public readonly List<string> Calls = new();
        /// <summary>
        /// Handed to the screen as its Seen, which reports centres of named things such as bag:3 or
        /// icon:ore; every lookup by name reads this map.
        /// </summary>
        public readonly Dictionary<string, Vector2> Seen = new();
        /// <summary>
        /// Refilled on each Frame from Widgets.ButtonSeen, in the order the buttons were reported.
        /// </summary>
        public readonly List<string> Buttons = new();
        public readonly Chest? Chest;
        /// <summary>
        /// Closed is set by CloseRequested. DepositAnswers and WithdrawAnswers are what the Deposit
        /// and Withdraw hooks return, and a check may change them between clicks.
        /// </summary>
        public bool Closed, DepositAnswers = true, WithdrawAnswers = true;

        /// <summary>
        /// Resets the dials, sets the icon pieces, builds the screen, sets the purse, fills the
        /// bag, attaches hooks that record into Calls, and only then opens the screen in the state
        /// asked for.
        /// </summary>
        public Rig(string state, int width = 1920, int height = 1080)
        {
            Width = width;
            Height = height;
            StorageDials.Reset();
            ItemIcon.Pieces = Assets.Value;
            Widgets = new Widgets(Ui);
            Screen = new StorageScreen(Widgets) { Seen = Seen, QuietMoves = () => true };
            // Spending every coin first makes the purse exactly 40 or 4200, whatever a new Player
            // starts with.
            Player.TrySpend(Player.Coins);
            Player.GiveCoins(state == "shoppoor" || state == "bankpoor" ? 40 : 4200);
            var sword = Named(ItemDefinition.NewWeapon(Archetype.Sword), "bk_sword");
            sword.Rarity = Rarity.Epic;
            var stack = ItemDefinition.NewAsset("loot_chest_common", "Common Chest", 0);
            stack.Count = 12;
            Player.Inventory.TryAdd(sword);
            Player.Inventory.TryAdd(Named(ItemDefinition.NewWeapon(Archetype.Axe), "bk_axe"));
            Player.Inventory.TryAdd(Named(ItemDefinition.NewArmour(EquipSlot.Head), "bk_helm"));
            Player.Inventory.TryAdd(stack);
            // The tool goes to the slot Inventory.ReserveIndex(0) names; BK3 expects it to stay
            // out of the bag's 24-slot count.
            Player.Inventory.Place(Inventory.ReserveIndex(0), Named(ItemDefinition.NewWeapon(Archetype.Axe), "bk_tool"));
            Screen.CloseRequested += () => Closed = true;
            Screen.Deposit = item => { Calls.Add("deposit:" + item.Id); return DepositAnswers; };
            Screen.Withdraw = item => { Calls.Add("withdraw:" + item.Id); return WithdrawAnswers; };
            Screen.Collect = item => { Calls.Add("collect:" + item.Id); return true; };
            Screen.BuyRow = () => { Calls.Add("buyrow"); return "A ROW IS YOURS."; };
            // Each hook records its call and returns a fixed answer; BuyChest returns its note
            // with false.
            Screen.BuyChest = style => { Calls.Add("buychest:" + style); return ("THE CHEST IS YOURS.", false); };
            Screen.DepositChest = (_, item) => { Calls.Add("chestin:" + item.Id); return true; };
            Screen.WithdrawChest = (_, item) => { Calls.Add("chestout:" + item.Id); return true; };
            Screen.LabelChest = (_, text) => { Calls.Add("label:" + text); return text; };
            Screen.IconChest = (_, icon) => Calls.Add("icon:" + icon);
            switch (state)
            {
                case "bank":
                case "bankempty":
                case "bankpages":
                case "bankpageslast":
                case "bankfull":
                case "bankpoor":
                case "bankfulllast":
                    // Rows bought by a player rich enough to buy them all, so the rig's own purse is untouched.
                    var rich = new Player();
                    rich.TrySpend(rich.Coins);
                    rich.GiveCoins(1_000_000_000);
                    // bankempty buys 0 rows, bankpages and bankpageslast 12, bankfull and
                    // bankfulllast MaxRows, and every other bank state 3.
                    var rows = state == "bankempty" ? 0 : state == "bankpages" || state == "bankpageslast" ? 12
                        : state == "bankfull" || state == "bankfulllast" ? Vault.Dials.MaxRows : 3;
                    for (var i = 0; i < rows; i++) Vault.TryBuyRow(rich);
                    // The spear and the plate are placed only when at least one row is bought.
                    if (rows > 0)
                    {
                        Vault.Grid.Place(0, Named(ItemDefinition.NewWeapon(Archetype.Spear), "bk_spear"));
                        Vault.Grid.Place(7, Named(ItemDefinition.NewArmour(EquipSlot.Chest), "bk_plate"));
                    }
                    Vault.Shelve(Named(ItemDefinition.NewWeapon(Archetype.Bow), "bk_bow"));
                    Screen.OpenBank(Vault, Player);
                    // On to the page the state asks for.
                    for (var paged = 0; paged < (state == "bankpageslast" ? 1 : state == "bankfulllast" ? 2 : 0); paged++)
                    {
                        Frame();
                        var next = ButtonNamed("NEXT")!.Value;
                        Widgets.Click(new Vector2(next.X + next.W * 0.5f, next.Y + next.H * 0.5f));
                    }
                    break;
                case "shop":
                case "shoppoor":
                    Screen.OpenShop(Player);
                    break;
                // Any state not named above, chest and chesttyping included, opens a new chest
                // with a label, the ore icon and two things in slots 1 and 5.
                default:
                    Chest = new ChestStore().Create();
                    Chest.SetLabel("Iron and ore");
                    Chest.SetIcon("ore");
                    Chest.Grid.Place(1, Named(ItemDefinition.NewWeapon(Archetype.Sword), "bk_csword"));
                    Chest.Grid.Place(5, Named(ItemDefinition.NewArmour(EquipSlot.Legs), "bk_clegs"));
                    Screen.OpenChest(Chest, Player);
                    if (state == "chesttyping") Screen.TypeForChecks("IRON AN");
                    break;
            }
        }

        private static ItemDefinition Named(ItemDefinition item, string id)
        {
            item.Id = id;
            return item;
        }

        /// <summary>
        /// Draws one frame with ButtonSeen pointed at Buttons, then restores the previous callback
        /// in finally, even if Draw throws. With no mouse given, the pointer sits at (-1, -1), off
        /// the canvas.
        /// </summary>
        public void Frame(Vector2? mouse = null)
        {
            var previous = Widgets.ButtonSeen;
            Buttons.Clear();
            Widgets.ButtonSeen = (label, x, y, w, h) => Buttons.Add($"{label}|{x}|{y}|{w}|{h}");
            try
            {
                Ui.Begin(Width, Height);
                Widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
                Screen.Draw(Width, Height);
            }
            finally { Widgets.ButtonSeen = previous; }
        }

        public List<Written> Said() => ReadBack(Ui);

        /// <summary>
        /// Draws a frame so Seen and the buttons match the current layout, clicks the named centre,
        /// then draws again so the click's result is queued for reading. An unknown name throws
        /// from the indexer.
        /// </summary>
        public void Click(string seen)
        {
            Frame();
            Widgets.Click(Seen[seen]);
            Frame();
        }

        /// <summary>
        /// The same frame, click, frame sequence as Click, but at a canvas position rather than a
        /// reported name.
        /// </summary>
        public void ClickAt(Vector2 position)
        {
            Frame();
            Widgets.Click(position);
            Frame();
        }

        /// <summary>
        /// Returns the rect of the first reported button whose label starts with the given text, or
        /// null when there is none. It reads Buttons as the last Frame left it.
        /// </summary>
        public (float X, float Y, float W, float H)? ButtonNamed(string startsWith)
        {
            foreach (var label in Buttons)
            {
                var p = label.Split('|');
                if (p[0].StartsWith(startsWith, StringComparison.Ordinal))
                    return (float.Parse(p[1]), float.Parse(p[2]), float.Parse(p[3]), float.Parse(p[4]));
            }
            return null;
        }
    }

    /// <summary>
    /// Draws a frame, then requires each name to be in Seen with its centre inside the window,
    /// edges included. The first failure throws InvalidOperationException with the state and the
    /// name.
    /// </summary>
    static void AssertSeen(Rig rig, string state, params string[] names)
    {
        rig.Frame();
        var box = rig.Screen.WindowRect;
        foreach (var name in names)
        {
            if (!rig.Seen.TryGetValue(name, out var at))
                throw new InvalidOperationException($"{state}: '{name}' is not reported");
            if (at.X < box.X || at.X > box.X + box.W || at.Y < box.Y || at.Y > box.Y + box.H)
                throw new InvalidOperationException($"{state}: '{name}' is reported at {at}, outside the window {box}");
        }
    }

    # endregion
}
