/*
 * Drives the GM book's HOMESTEAD dials page through a test bench and sums the results of its
 * checks. Each check builds a DialsRig, opens the page, picks groups and presses controls with the
 * mouse, then reads the written items of a frame at a given width. It compares what it reads
 * against the dial tables in HomesteadDials, the code defaults in HomesteadRules.Default, the plan
 * catalogue and the rig's XP book. A failing check hands its reason to Say, and that result
 * becomes the check's answer. Within one check the rig's draft and its picked group carry over
 * from step to step, so several steps press ALL BACK TO THE DEFAULTS before the next dial is
 * pressed.
 */
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// Proof that the GM book's HOMESTEAD switch is where the page for the dials is seen through: the
/// strip over the library holds the six switches, HOMESTEAD last, each whole and clear of its
/// neighbour, and a bench without the book has only the five before; the page opens on the first
/// of the ten groups, listed in the book's order, with the middle column's and the form's headings,
/// nothing unsaved and no "set" over the defaults; every row's control pressed with the mouse moves
/// its own dial and nothing but its follow-on, through a plus and a minus; the middle column says
/// every dial in words - each dial's line 'label: value' and its note whole, a dial moved off its
/// default said beside what it was, the group list counting the dials set, a unit, a side or a
/// corner snap that drags the side up warning that claimed land is resized; each group says what
/// its dials come to together; every group fits its columns at 1920 and an ultrawide, the SAVE on
/// the foot; and the drafted-plan group lists the catalogue's own prices, marked in code and not
/// settable, the prices group saying where the founding's XP is set.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Returns what the seven Check calls give back, added in declaration order. Every check opens
    /// its own DialsRig, so a draft left off its defaults or a picked group never leaks into the
    /// next check.
    /// </summary>
    static int DialsPage()
    {
        int fails = 0;
        // When BW_DIALS_SHOTS holds any non-empty value, DialsShots runs with that value before
        // the checks. Unset or empty skips it, and the checks run the same either way.
        var shots = Environment.GetEnvironmentVariable("BW_DIALS_SHOTS");
        if (!string.IsNullOrEmpty(shots))
            DialsShots(shots);

        // Builds two rigs, one without the book and one with it. Both are drawn at 1920x1080, and
        // only the strip's items are kept, sorted by X, so the word order below is read from left
        // to right.
        return fails + Check("THE HOMESTEAD SWITCH IS THE SIXTH AND EVERY WORD IS STILL WHOLE: with the book the strip over the library reads TOWN NEEDS, MAIN QUESTS, ACHIEVEMENTS, CLEARING, PLAY XP, HOMESTEAD - each whole, in that order, inside the library's width and clear of its neighbour - and a bench built without the book has no HOMESTEAD switch (the five before are as they were)", () =>
        {
            // Each list is filled inside its own using block, so each rig is disposed before the
            // next is built.
            List<PhysicsSelfTest.Written> without, with;
            using (var rig = new DialsRig(withBook: false))
                without = rig.Frame(1920, 1080).Where(rig.InStrip).OrderBy(w => w.X).ToList();
            using (var rig = new DialsRig(withBook: true))
                with = rig.Frame(1920, 1080).Where(rig.InStrip).OrderBy(w => w.X).ToList();
            // Without the book the strip must read exactly the first five of BenchWords. An extra,
            // missing or reordered switch fails the check.
            if (!without.Select(w => w.Text).SequenceEqual(BenchWords.Take(5)))
                return Say("    a bench without the book reads [" + string.Join(" | ", without.Select(w => w.Text)) + "]");
            if (!with.Select(w => w.Text).SequenceEqual(BenchWords))
                return Say("    the strip reads [" + string.Join(" | ", with.Select(w => w.Text)) + "], not the six switches");
            // Each word must lie within the library span [LibX, LibX+420] and start at least 2
            // past its left neighbour's right edge. For example, a neighbour ending at 600 means
            // the next word must start at 602 or later.
            for (int i = 0; i < with.Count; i++)
            {
                if (with[i].X < GmTools.LibX || with[i].Right > GmTools.LibX + 420)
                    return Say($"    '{with[i].Text}' runs from {with[i].X} to {with[i].Right}, outside the library ({GmTools.LibX} to {GmTools.LibX + 420})");
                if (i > 0 && with[i].X < with[i - 1].Right + 2)
                    return Say($"    '{with[i].Text}' starts at {with[i].X}, on top of '{with[i - 1].Text}' (which ends at {with[i - 1].Right})");
            }
            return true;
        }) +
        // THE PAGE: ten groups in the book's order, the middle column says it, nothing unsaved
        Check("THE PAGE OPENS ON THE FIRST GROUP: the ten groups down the library in the table's order, the middle column's heading and the form's, the first group's every dial in the form and its blurb and every note in the middle - and nothing unsaved, and nothing 'set', over the defaults", () =>
        {
            List<string> names;
            DialGroup group;
            int first;
            using (var rig = new DialsRig())
            {
                // A FLOOR message marks a step the rest of the check depends on, not the behaviour
                // under test.
                if (!rig.OpenPage()) return Say("    FLOOR: the HOMESTEAD switch could not be pressed");
                var frame = rig.Frame(1920, 1080);
                names = frame.Where(rig.InLibrary).Select(w => w.Text).ToList();
                // Takes the position of each group name in the library's text list. A -1 means a
                // name is missing, and a list that differs from its own sorted copy is out of
                // table order. For example, [0, 2, 1] sorts to [0, 1, 2] and fails.
                var libY = HomesteadDials.Groups.Select(g => g.Name).Select(n => names.IndexOf(n)).ToList();
                if (libY.Any(i => i < 0) || !libY.SequenceEqual(libY.OrderBy(i => i)))
                    return Say($"    the library lists [" + string.Join(" | ", names) + "], not the ten groups in order");
                // The count is checked after the order check, so a missing group is reported by
                // the library listing first.
                if (HomesteadDials.Groups.Count != 10)
                    return Say($"    there are {HomesteadDials.Groups.Count} groups");
                foreach (string heading in new[] { "WHAT THESE DIALS DO", "THE DIALS", "THE DEFAULTS" })
                    if (!frame.Any(w => w.Text == heading)) return Say("    the page says no '" + heading + "'");
                // An item ending in " SET" is the group list's count of dials set, such as "1
                // SET". Over untouched defaults none may appear.
                if (frame.Any(w => w.Text == "UNSAVED") || frame.Any(w => w.Text.EndsWith(" SET", StringComparison.Ordinal)))
                    return Say("    a page over the defaults says UNSAVED or SET");
                group = HomesteadDials.Groups[0];
                foreach (var dial in group.Dials)
                    if (!frame.Any(w => w.Text == dial.Label && rig.InForm(w)))
                        return Say("    the form lacks the row '" + dial.Label + "'");
                // The blurb and every note of the first group must appear verbatim, with an
                // ordinal match, inside the middle column's text.
                string middle = Middle(frame);
                foreach (var said in group.Dials.Select(d => d.Note).Prepend(group.Blurb))
                    if (!middle.Contains(said, StringComparison.Ordinal))
                        return Say("    the middle column does not say \"" + said + "\" whole");

                // ANOTHER group: the form's rows are that group's, never two groups' at once
                if (!rig.PickGroup(1)) return Say("    FLOOR: a group could not be picked");
                // After picking group 1, group 0's first label must be gone from the form and
                // group 1's first label present. Only then are the rows known to have swapped,
                // rather than piled up.
                var picked = rig.Frame(1920, 1080);
                if (picked.Any(w => w.Text == group.Dials[0].Label && rig.InForm(w)) ||
                    !picked.Any(w => w.Text == HomesteadDials.Groups[1].Dials[0].Label && rig.InForm(w)))
                    return Say("    picking the second group did not swap the form's rows");
                return true;
            }
        }) +
        // EVERY ROW, THROUGH THE PAGE, WITH THE MOUSE: its own dial, its follow-on, nothing more
        Check("EVERY ROW'S CONTROL, PRESSED WITH THE MOUSE, MOVES ITS OWN DIAL AND NOTHING BUT ITS FOLLOW-ON: through the page, a plus then a minus on each of the dials - the stepper's two boxes, the choice's two chevrons, the online switch - and the held draft is the defaults again, with only the corner snap and the sample step ever dragging the square's side", () =>
        {
            // A single rig serves every group, so the draft is returned to the defaults after each
            // dial before the next is pressed.
            using var rig = new DialsRig();
            rig.OpenPage();
            int presses = 0;
            foreach (var group in HomesteadDials.Groups)
            {
                // The group is picked by the index its first dial records, not by its position in
                // the loop.
                if (!rig.PickGroup(group.Dials[0].Group))
                    return Say($"    FLOOR: group {group.Name} could not be picked");
                foreach (var dial in group.Dials)
                {
                    // Choice and switch values have no order to rise or fall through. Only the
                    // other units are checked for going above and then below their default.
                    bool steps = dial.Unit is not (DialUnit.Choice or DialUnit.Switch);
                    var was = dial.Get(HomesteadRules.Default);
                    if (!rig.Press(dial, +1)) return Say("    the form has no '" + dial.Label + "' to press, or the press hit nothing");
                    // DialsMoved names every dial whose value in the draft differs from the
                    // defaults. A plus on Snap or SampleStride is expected to move SquareBlocks
                    // too, and any other dial must move alone.
                    var moved = DialsMoved(HomesteadRules.Default, rig.Draft);
                    var expect = dial.Name == "Snap" || dial.Name == "SampleStride" ? new[] { dial.Name, "SquareBlocks" } : new[] { dial.Name };
                    if (!moved.OrderBy(n => n).SequenceEqual(expect.OrderBy(n => n)))
                        return Say($"    a plus on '{dial.Label}' moved [{string.Join(", ", moved)}], not [{string.Join(", ", expect)}]");
                    // The cast assumes a stepping dial's value is comparable, such as a number. A
                    // plus must leave it strictly above its default.
                    if (steps && ((IComparable)dial.Get(rig.Draft)).CompareTo(was) <= 0)
                        return Say($"    a plus on '{dial.Label}' took it to {dial.Words(rig.Draft)}, not above {dial.Words(HomesteadRules.Default)}");
                    // The minus must bring the dial back to its default exactly, which IsDefault
                    // checks on the draft.
                    if (!rig.Press(dial, -1)) return Say("    the minus of '" + dial.Label + "' hit nothing");
                    if (!dial.IsDefault(rig.Draft))
                        return Say($"    a plus then a minus on '{dial.Label}' left it at {dial.Words(rig.Draft)}, not {dial.Words(HomesteadRules.Default)}");
                    // The extra minus is tried only when the default is not the dial's lower
                    // bound, since at the floor nothing can go below it. That press leaves the
                    // draft off its defaults, which the reset below clears.
                    if (steps && !Equals(was, DialsBound(dial, false)))
                    {
                        rig.Press(dial, -1);
                        if (((IComparable)dial.Get(rig.Draft)).CompareTo(was) >= 0)
                            return Say($"    a minus on '{dial.Label}' took it to {dial.Words(rig.Draft)}, not below {dial.Words(HomesteadRules.Default)}");
                    }
                    // Counts two presses per dial whether or not the extra minus ran.
                    presses += 2;
                    // The reset is clicked only when the draft differs from the defaults.
                    // Afterwards the draft must match them, or the dials still moved are named.
                    if (!rig.Draft.SameAs(HomesteadRules.Default) &&
                        !rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn))
                        return Say("    after '" + dial.Label + "' the draft is not the defaults and the reset cannot be pressed");
                    if (!rig.Draft.SameAs(HomesteadRules.Default))
                        return Say("    ALL BACK TO THE DEFAULTS left " + string.Join(", ", DialsMoved(HomesteadRules.Default, rig.Draft)));
                }
            }
            // Because two presses are counted per dial reached through the groups, the total
            // equals twice the length of HomesteadDials.All only if every dial sits in some group.
            Console.WriteLine($"    {presses} presses of {HomesteadDials.All.Count} rows");
            return presses == HomesteadDials.All.Count * 2;
        }) +
        // THE MIDDLE COLUMN SAYS EVERY DIAL IN WORDS, WHOLE
        Check("THE MIDDLE COLUMN SAYS EVERY DIAL IN WORDS, WHOLE: for every group, each dial's line 'LABEL: VALUE' is on the page unclipped, with its note after it; a dial moved off its default says what it was beside it; the group list counts the dials set - and a unit, a side or a corner snap that drags the side up warns that claimed land is resized", () =>
        {
            // One rig serves the whole check: first every group's lines over the defaults, then
            // the margin, unit, side and snap steps in that order.
            using var rig = new DialsRig();
            rig.OpenPage();
            foreach (var group in HomesteadDials.Groups)
            {
                rig.PickGroup(group.Dials[0].Group);
                var frame = rig.Frame(1920, 1080);
                string middle = Middle(frame);
                foreach (var dial in group.Dials)
                {
                    // An exact text match on the whole 'LABEL: VALUE' line shows it is drawn as
                    // one unclipped item.
                    string line = dial.Label + ": " + dial.Words(HomesteadRules.Default);
                    if (!frame.Any(w => w.Text == line))
                        return Say("    the middle column has no whole line \"" + line + "\"");
                    if (!middle.Contains(dial.Note, StringComparison.Ordinal))
                        return Say($"    the note of {dial.Name} is not said whole: \"{dial.Note}\"");
                }
            }
            // a dial's own words beside the DEFAULT it has moved off
            var margin = HomesteadDials.Find("VillageMargin");
            // VillageMargin serves as the sample dial. After one plus the middle column must show
            // its new value, a "DEFAULT ..." item with the old value, and "1 SET" in the library,
            // and it must not show a RESIZED warning.
            rig.PickGroup(margin.Group);
            rig.Press(margin, +1);
            var moved = rig.Frame(1920, 1080);
            string movedLine = margin.Label + ": " + margin.Words(rig.Draft);
            if (!moved.Any(w => w.Text == movedLine))
                return Say("    after a plus the middle column does not say \"" + movedLine + "\"");
            if (!moved.Any(w => w.Text == "DEFAULT " + margin.Words(HomesteadRules.Default)))
                return Say("    the default is not said beside a dial moved off it");
            if (!moved.Any(w => w.Text == "1 SET" && rig.InLibrary(w)))
                return Say("    the group list does not count the dial set");
            if (Middle(moved).Contains("RESIZED", StringComparison.Ordinal))
                return Say("    a margin change warns that claimed land is resized");

            // a unit, a side or a corner snap that drags the side up SAYS the claimed land is resized
            var unit = HomesteadDials.Find("VoxelsPerBlock");
            // One plus takes the unit from 1 to 2. The expected side is then 200 blocks = 400
            // voxels, so the side in blocks stays put while its voxels double.
            rig.PickGroup(unit.Group);
            rig.Press(unit, +1);
            string onUnit = Middle(rig.Frame(1920, 1080));
            if (!onUnit.Contains("THE UNIT OR THE SQUARE'S SIDE IS CHANGED: LAND ALREADY CLAIMED IS RESIZED WITH IT", StringComparison.Ordinal) ||
                !onUnit.Contains("A SQUARE'S SIDE: 200 BLOCKS = 400 VOXELS", StringComparison.Ordinal))
                return Say("    a unit of 2 does not warn that claimed land is resized, or does not say what a side comes to: " + onUnit[..Math.Min(260, onUnit.Length)]);
            if (!rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn))
                return Say("    FLOOR: ALL BACK TO THE DEFAULTS could not be pressed after the unit");
            // Once the defaults are back, the warning must be gone.
            if (Middle(rig.Frame(1920, 1080)).Contains("RESIZED", StringComparison.Ordinal))
                return Say("    the warning stays up over the defaults");

            // the square's side taken alone, and the corner snap that drags it up without being a picked square
            var side = HomesteadDials.Find("SquareBlocks");
            var snap = HomesteadDials.Find("Snap");
            rig.Press(side, +1);
            // This step runs straight after the reset, so the unit must still be 1 and only the
            // side may have moved.
            if (rig.Draft.SquareBlocks == HomesteadRules.Default.SquareBlocks || rig.Draft.VoxelsPerBlock != 1)
                return Say("    FLOOR: a plus on the side did not move the side alone");
            if (!Middle(rig.Frame(1920, 1080)).Contains("THE UNIT OR THE SQUARE'S SIDE IS CHANGED: LAND ALREADY CLAIMED IS RESIZED WITH IT", StringComparison.Ordinal))
                return Say("    a longer side does not warn that claimed land is resized");
            if (!rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn))
                return Say("    FLOOR: ALL BACK TO THE DEFAULTS could not be pressed after the side");
            // The snap is pressed after another reset, so a changed side here comes from the snap
            // alone.
            rig.Press(snap, +1);
            if (rig.Draft.SquareBlocks == HomesteadRules.Default.SquareBlocks || rig.Draft.VoxelsPerBlock != 1)
                return Say("    FLOOR: a plus on the corner snap did not drag the side up");
            if (!Middle(rig.Frame(1920, 1080)).Contains("THE UNIT OR THE SQUARE'S SIDE IS CHANGED: LAND ALREADY CLAIMED IS RESIZED WITH IT", StringComparison.Ordinal))
                return Say("    a corner snap that drags the square's side up does not warn that claimed land is resized");
            return true;
        }) +
        // WHAT EACH GROUP'S DIALS COME TO TOGETHER, FROM THE BOOK'S OWN ARITHMETIC
        Check("EACH GROUP SAYS WHAT ITS DIALS COME TO TOGETHER, FROM THE BOOK'S OWN ARITHMETIC: over the code defaults a square is 200 x 200 voxels, 100 metres, 25 x 25 land samples; the wild scene is 432 round the player with the widest margin 100, a road 78 from its middle; the land picture is fine to 264; a wall cell costs 5 stone; a second homestead stands 1000 voxels off and an online one spans ten squares - and at two voxels a block every one of them is the book's figure for that unit, not the page's own sum - and with the land picture's reach pressed to its floor the sentence says what the picture is drawn to (never less than its fine part), not the small reach set", () =>
        {
            // over the code defaults every sentence is the game's own number
            using var rig = new DialsRig();
            // The sentences below are first read over untouched defaults, then with the unit at 2,
            // then with the picture's reach at its floor.
            rig.OpenPage();
            // What a frame writes with the group of this id picked in the library (nothing when no group has it).
            List<PhysicsSelfTest.Written> OpenedGroup(string id)
            {
                // Finds the group by its Id. An unknown id returns an empty frame, so the expected
                // sentence is then searched for in nothing.
                int group = HomesteadDials.Groups.ToList().FindIndex(g => g.Id == id);
                if (group < 0) return [];
                rig.PickGroup(group);
                return rig.Frame(1920, 1080);
            }
            // Each entry is 'group id|sentence', split on the first '|'. The sentences hold the
            // code defaults' figures, such as 200 voxels a side and 25 samples.
            string[] expect = { "square|A SQUARE IS 200 X 200 VOXELS - 100 METRES ACROSS. THE LAND IN IT IS CHECKED AT 25 X 25 POINTS.",
                "square|A HOMESTEAD HOLDS UP TO 400 SQUARES ALONE AND 100 ONLINE.",
                "margins|A ROAD IS MEASURED FROM ITS PAVED EDGE: 78 VOXELS FROM ITS MIDDLE.",
                "margins|THE LAND THE WILD TEST READS IS BUILT 432 VOXELS ROUND THE PLAYER - THE WIDEST MARGIN, 100, SETS IT.",
                "land|UP TO 40% OF A SQUARE MAY BE WATER AND UP TO 25% OF IT UNSTANDABLE. A SQUARE OWNS 25 X 25 SAMPLES.",
                "claiming|THE LAND PICTURE IS DRAWN FINEST OUT TO 264 VOXELS ROUND THE PLAYER AND REACHES 400.",
                "more|A SECOND HOMESTEAD STANDS 1000 VOXELS FROM THE FIRST. ONLINE, ANOTHER PLAYER'S LAND STANDS 400 FROM A CLAIM AND A HOMESTEAD SPANS 2000 - 10 SQUARES.",
                "prices|A WALL CELL COSTS 5 STONE. A DEED COSTS 5,000 COIN UNTIL IT IS PRICED IN THE PORTAL.",
                "plans|THE DRAFTING LESSON AND EACH PLAN THE DRAFTER SELLS HAVE PRICES TOO." };
            foreach (string cs in expect)
            {
                var parts = cs.Split('|');
                if (!Middle(OpenedGroup(parts[0])).Contains(parts[1], StringComparison.Ordinal))
                    return Say($"    the {parts[0]} group does not say \"{parts[1]}\"");
            }

            // two voxels a block, through the page with the mouse: every sentence is the book's figure for that unit
            var unit = HomesteadDials.Find("VoxelsPerBlock");
            rig.PickGroup(unit.Group);
            // The unit is pressed through the page, so the draft d below is the same rules object
            // the page renders from.
            rig.Press(unit, +1);
            var d = rig.Draft;
            if (d.VoxelsPerBlock != 2) return Say("    FLOOR: a plus on the unit did not make it 2");
            // At two voxels a block the expected sentences are built from the draft's own derived
            // properties, not from fixed numbers. Only the wall cell's 2.5 stone is written out.
            foreach (string cs in new[] { $"square|A SQUARE IS {d.Span} X {d.Span} VOXELS - {d.Span / 2} METRES ACROSS. THE LAND IN IT IS CHECKED AT {d.SamplesPerSide} X {d.SamplesPerSide} POINTS.",
                $"margins|THE LAND THE WILD TEST READS IS BUILT {d.ClaimWindow} VOXELS ROUND THE PLAYER - THE WIDEST MARGIN, {d.WidestMarginVoxels}, SETS IT.",
                $"claiming|THE LAND PICTURE IS DRAWN FINEST OUT TO {d.PatchFineExtent} VOXELS ROUND THE PLAYER AND REACHES 400.",
                $"more|A SECOND HOMESTEAD STANDS {d.SecondHomesteadGapVoxels} VOXELS FROM THE FIRST.",
                "prices|A WALL CELL COSTS 2.5 STONE." })
            {
                var parts = cs.Split('|');
                if (!Middle(OpenedGroup(parts[0])).Contains(parts[1], StringComparison.Ordinal))
                    return Say($"    at two voxels a block the {parts[0]} group does not say \"{parts[1]}\"");
            }
            // Pins the two figures the check relies on, checked after the sentences: the gap
            // doubling from 1000 to 2000 and the samples from 25 to 50.
            if (d.SecondHomesteadGapVoxels != 2000 || d.SamplesPerSide != 50)
                return Say("    FLOOR: the book's own figures for two voxels a block are not what this check assumes");

            // the land picture's reach pressed to its floor, below its fine part: the sentence must say
            // what the picture is drawn to, not the small reach - back at the defaults first
            if (!rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn))
                return Say("    FLOOR: ALL BACK TO THE DEFAULTS could not be pressed after the unit");
            var patch = HomesteadDials.Find("PatchExtent");
            rig.PickGroup(patch.Group);
            // Presses minus until PatchExtent reaches its lower bound. The cap of 200 presses
            // stops the loop if the bound is never reached.
            for (int i = 0; i < 200 && !Equals(patch.Get(rig.Draft), DialsBound(patch, false)); i++)
                rig.Press(patch, -1);
            var r = rig.Draft;
            // Of the tuple from TerrainPatch.Strides, the third item is the fine extent and the
            // fourth is the reach the picture is actually drawn to.
            var (_, _, fine, stride) = TerrainPatch.Strides(r);
            // Preconditions: the reach set must now be below the fine part, and the drawn reach
            // must be at least the fine part.
            if (r.PatchExtent >= r.PatchFineExtent)
                return Say($"    FLOOR: pressed down, the picture's reach is {r.PatchExtent}, not below its fine part ({r.PatchFineExtent})");
            if (stride < fine)
                return Say($"    FLOOR: the strides draw a picture of {stride} with a fine part of {fine}");
            string claiming = Middle(OpenedGroup("claiming"));
            // The sentence must not repeat the small reach that was set. It must give the fine
            // extent and the drawn reach instead.
            if (claiming.Contains($"REACHES {r.PatchExtent}.", StringComparison.Ordinal))
                return Say($"    with the picture's reach pressed to {r.PatchExtent} the group still says it REACHES {r.PatchExtent}, though the picture is drawn to {stride}");
            if (!claiming.Contains($"THE LAND PICTURE IS DRAWN FINEST OUT TO {fine} VOXELS ROUND THE PLAYER AND REACHES {stride}.", StringComparison.Ordinal))
                return Say($"    with the reach pressed to {r.PatchExtent} the claiming group does not say the picture is fine to {fine} and reaches {stride}");
            return true;
        }) +
        // EVERY GROUP FITS ITS COLUMNS
        Check("EVERY GROUP FITS ITS COLUMNS: at 1920 and at an ultrawide 2560 across, for every group nothing in the library, the middle column or the form runs past the right edge of its column or below the foot the actions stand on, and the form's last row clears the SAVE row", () =>
        {
            // Every group is drawn at two widths, 1920 and 2560, always 1080 high.
            using var rig = new DialsRig();
            rig.OpenPage();
            foreach (int w in new[] { 1920, 2560 })
                foreach (var group in HomesteadDials.Groups)
                {
                    rig.PickGroup(group.Dials[0].Group);
                    var frame = rig.Frame(w, 1080);
                    // The right edge of each column: the library at LibX+420, the middle at
                    // CanvasX+CanvasW and the form at FormX+408. Nothing above the foot may go
                    // below Gm.BodyBottom.
                    float library = GmTools.LibX + 420f, view = GmTools.CanvasX + GmTools.CanvasW, form = GmTools.FormX + 408f, foot = Gm.BodyBottom;
                    // Only items at or below HeadY are measured, so the strip and anything else
                    // above the heading row are left out.
                    foreach (var item in frame.Where(x => x.Y >= GmTools.HeadY))
                    {
                        // Items on the foot row are exempt from the bottom check but still held to
                        // their column's right edge.
                        bool atFoot = item.Y >= GmTools.FootY - 1;
                        // Assigns each item to a column by its left edge, with 1 unit of slack: at
                        // or past FormX-1 is the form, at or past ViewX-1 is the middle, and
                        // anything else is the library.
                        bool inForm = item.X >= GmTools.FormX - 1;
                        bool inMiddle = !inForm && item.X >= GmTools.ViewX - 1;
                        float edge = inForm ? form : inMiddle ? view : library;
                        // A half-unit of tolerance keeps rounding in the measured widths from
                        // failing an item that just touches its edge.
                        if (item.Right > edge + 0.5f)
                            return Say($"    at {w} wide, in group {group.Name}, '{(item.Text.Length > 40 ? item.Text[..40] : item.Text)}' runs to {item.Right}; its column ends at {edge}");
                        if (!atFoot && item.Bottom > foot + 0.5f)
                            return Say($"    at {w} wide, in group {group.Name}, '{(item.Text.Length > 40 ? item.Text[..40] : item.Text)}' reaches {item.Bottom}, below the foot ({foot})");
                    }
                    // Each group's frame must carry a SAVE item on the foot row.
                    if (!frame.Any(x => x.Text == "SAVE" && x.Y >= GmTools.FootY - 1))
                        return Say("    group " + group.Name + " has no SAVE on the foot");
                }
            return true;
        }) +
        // THE DRAFTED-PLAN PRICES - the book does NOT set them
        Check("THE DRAFTED PLANS GROUP LISTS THE DRAFTER'S PRICES AND DOES NOT LET THEM BE SET (HR2): the lesson (2,500) and every plan of the shelf - each from the catalogue itself, so the page cannot disagree with the counter - appear in the form as plain rows marked IN CODE, with no control; the prices group says where the founding's XP lives and what the XP book holds for it", () =>
        {
            using var rig = new DialsRig();
            rig.OpenPage();
            // The plans group is found by its Id. A missing group or a failed pick ends the check
            // as a FLOOR failure.
            int plans = HomesteadDials.Groups.ToList().FindIndex(g => g.Id == "plans");
            if (plans < 0 || !rig.PickGroup(plans)) return Say("    FLOOR: no DRAFTED PLANS group to pick");
            var frame = rig.Frame(1920, 1080);

            // every number the catalogue holds (one group's rows at a time)
            string read = Reading(frame.Where(w => w.X >= GmTools.FormX - 1 && w.Y < GmTools.FootY - 1));
            // The lesson's 2500 is formatted with N0 and the invariant culture to read "2,500",
            // matching the catalogue prices formatted the same way.
            var prices = new List<string> { 2500.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) };
            prices.AddRange(HomesteadPlans.Catalogue.Select(p => p.Price.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
            // Each price must appear in the text read from the form column above the foot.
            foreach (string price in prices.ToArray())
                if (!read.Contains(price, StringComparison.Ordinal))
                    return Say("    the form does not show the price " + price);
            foreach (var plan in HomesteadPlans.Catalogue)
                if (!frame.Any(w => w.Text == plan.Display.ToUpperInvariant() && rig.InForm(w)))
                    return Say("    the form does not list " + plan.Display);
            // the lesson and each plan are marked IN CODE, not settable - the catalogue owns their prices
            if (frame.Count(w => w.Text == "COIN - IN CODE" && w.X >= GmTools.FormX) != 1 + HomesteadPlans.Catalogue.Count)
                return Say("    the catalogue's prices are not each marked IN CODE");
            // No dial label may contain LESSON or equal a plan's display name, ignoring case, so
            // none of these prices is settable through a dial.
            if (HomesteadDials.All.Any(d => d.Label.Contains("LESSON", StringComparison.Ordinal) ||
                HomesteadPlans.Catalogue.Any(p => d.Label.Equals(p.Display, StringComparison.OrdinalIgnoreCase))))
                return Say("    a price of the drafter's is a dial");

            // The prices group's index is taken with no check for -1, unlike the plans group
            // above.
            int prc = HomesteadDials.Groups.ToList().FindIndex(g => g.Id == "prices");
            rig.PickGroup(prc);
            var pg = rig.Frame(1920, 1080);
            if (!pg.Any(w => w.Text == "A FOUNDING PAYS" && rig.InForm(w)) ||
                !pg.Any(w => w.Text == "XP - PLAY XP PAGE"))
                return Say("    the prices group does not say where the founding's XP is set");

            // the row shows the XP book's own founding figure
            string act = ReadOnlyValue(pg, "A FOUNDING PAYS") ?? "(no row)";
            // ReadOnlyValue returns null when no row is found, and "(no row)" then stands in its
            // place. The row's text must equal the XP book's founding figure written with the
            // invariant culture.
            return act == rig.Xp.Rules.Homestead.ToString(System.Globalization.CultureInfo.InvariantCulture)
                || Say($"    the A FOUNDING PAYS row says '{act}'; the XP book's founding is {rig.Xp.Rules.Homestead}");
        });
    }
}
