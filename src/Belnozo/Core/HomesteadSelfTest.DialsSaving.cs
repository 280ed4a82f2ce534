/*
 * Runs the homestead dial page through a test rig and checks how its dials are saved, held, reset
 * and read back. Each check opens a fresh DialsRig, drives the page through presses, clicks, SAVE
 * and REVERT, and then compares four things: the draft, the rig's book, the process-wide
 * HomesteadBook.Current and the JSON file on disk. Some checks run pure rule functions with no
 * page, such as Press, ResetGroup and Clamped. The last check does the same for the PLAY XP page
 * and its own file. DialsSaving adds up the results of the Check calls it makes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core
{
    internal static partial class HomesteadSelfTest
    {
        /// <summary>D's floors, checked in the true thing: a dial saved on its own writes that one key (and only that key) at the exact value the draft
        /// holds, and nothing else - a corner snap change carries the square's side with it, which is true in the press and in the file; the write is a
        /// read-back; the save puts the book in force; and a dial put back to its default removes the file again. A dial held until SAVE leaves the file,
        /// the book and the book in force alone, says so on the page, counts in the group list, holds the bench's save, survives a switch to another page,
        /// and REVERT puts it back. And the page's default is the code's: a page over a file that differs from the code (the file's prices, a square the
        /// clamp would change) opens saying SET BY HAND, with nothing unsaved, each group that file moves counted and - beside the value - the code's
        /// default said, and ALL BACK TO THE DEFAULTS and SAVE go to the CODE defaults and remove the file.</summary>
        private static int DialsSaving()
        {
            // Running total of what each Check call returns, handed back at the end as this
            // group's result.
            int checks = 0;

            // Walks every dial, one at a time. Each dial is pressed once, saved and then put back,
            // so the file written for it can be compared with the keys that dial moved.
            checks += Check("A DIAL CHANGED, SAVED, WRITES ONLY ITS OWN OFF-DEFAULT KEY (HR2, HR75): for every dial of the page, a plus is held "
                + "(no file, the book and the book in force as they were), SAVE writes exactly the keys of the dials that differ from the code defaults - the one, or with "
                + "the corner snap and the sample step the square's side too - at the values the draft holds, the file reads back to the draft, it is in force, "
                + "and putting every dial back and saving leaves no file at all", () =>
            {
                // The using block disposes the rig when the lambda returns, including on the early
                // failure returns.
                using (DialsRig rig = new DialsRig())
                {
                    rig.OpenPage();
                    int saved = 0;
                    foreach (DialGroup group in HomesteadDials.Groups)
                    {
                        // The group's index comes from its first dial, so this line needs every
                        // group to hold at least one dial.
                        rig.PickGroup(group.Dials[0].Group);
                        foreach (HomesteadDial dial in group.Dials)
                        {
                            // A press that finds no plus button fails the check as a FLOOR: the
                            // rig cannot drive that dial, so nothing later in the loop would mean
                            // anything.
                            if (!rig.Press(dial, +1))
                            {
                                return Say("    FLOOR: the plus of '" + dial.Label + "' hit nothing");
                            }
                            // Taken right after the press, before SAVE, so it is the value every
                            // later comparison in this iteration uses.
                            HomesteadRules draft = rig.Draft;
                            // The dial names that differ from the code defaults. This can be more
                            // than the pressed dial, because some dials drag another one with
                            // them.
                            List<string> moved = DialsMoved(HomesteadRules.Default, draft);
                            // Checks three places, because a press could leak into any of them:
                            // the file on disk, the rig's own book and the shared book in force.
                            if (File.Exists(rig.FilePath) || !rig.Book.Rules.SameAs(HomesteadRules.Default) || !HomesteadBook.Current.SameAs(HomesteadRules.Default))
                            {
                                return Say("    a plus on '" + dial.Label + "' reached the file, the book or the book in force before SAVE");
                            }
                            if (!rig.Save())
                            {
                                return Say("    SAVE could not be pressed with '" + dial.Label + "' unsaved");
                            }
                            if (!File.Exists(rig.FilePath))
                            {
                                return Say("    SAVE wrote nothing for '" + dial.Label + "'");
                            }
                            // Only the top-level key names of the written JSON are compared,
                            // sorted ordinally, so the order the writer emits keys in does not
                            // matter.
                            List<string> written = JsonNode.Parse(File.ReadAllText(rig.FilePath))!.AsObject().Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
                            // Dial names are mapped to their file keys with KeyOf and sorted the
                            // same way, so the two lists can be compared element by element.
                            List<string> expected = moved.Select(name => HomesteadDials.KeyOf(name)).OrderBy(k => k, StringComparer.Ordinal).ToList();
                            if (!written.SequenceEqual(expected))
                            {
                                return Say($"    SAVE of '{dial.Label}' wrote [{string.Join(", ", written)}], not only [{string.Join(", ", expected)}] - the dials off their defaults");
                            }
                            // Reads the folder back through the book's loader, not the raw JSON,
                            // so clamping on load is part of what must match the draft.
                            if (!HomesteadBook.LoadFrom(rig.Folder).SameAs(draft))
                            {
                                return Say("    the file written for '" + dial.Label + "' does not read back to the draft");
                            }
                            if (!HomesteadBook.Current.SameAs(draft) || !rig.Book.Rules.SameAs(draft))
                            {
                                return Say("    after SAVE of '" + dial.Label + "' the book in force is not the draft");
                            }
                            // After a successful SAVE the bench must count nothing as pending, or
                            // the page would go on reporting unsaved work.
                            if (rig.Bench.HasUnsavedWork)
                            {
                                return Say("    the bench still has unsaved work after SAVE of '" + dial.Label + "'");
                            }
                            // Resets and saves before the next dial. Without this step, the next
                            // iteration's DialsMoved would still contain earlier dials and the
                            // expected key list would grow.
                            if (!rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn) || !rig.Save())
                            {
                                return Say("    after '" + dial.Label + "' the page could not be put back to the defaults and saved");
                            }
                            // A file left behind when everything is at its default would make the
                            // next dial's written keys include stale entries.
                            if (File.Exists(rig.FilePath))
                            {
                                return Say("    every dial back on its default still leaves a file (" + File.ReadAllText(rig.FilePath) + ")");
                            }
                            if (!HomesteadBook.Current.SameAs(HomesteadRules.Default))
                            {
                                return Say("    the defaults were saved but are not in force");
                            }
                            saved++;
                        }
                    }
                    Console.WriteLine($"    {saved} dials saved on their own, and put back");
                    // Passes only if the group walk reached exactly as many dials as
                    // HomesteadDials.All holds. A dial missing from every group makes the two
                    // counts differ.
                    return saved == HomesteadDials.All.Count;
                }
            });

            checks += Check("A DIAL IS HELD UNTIL SAVE, AND HELD ACROSS PAGES: a press leaves no file and no change to the book or the book in force, says UNSAVED in the middle and the form and counts the dial in the group list; the bench has unsaved work; going to another switch and back keeps it; REVERT puts it all back", () =>
            {
                using (DialsRig rig = new DialsRig())
                {
                    rig.OpenPage();
                    // One known dial is enough here. The first check already covers the save path
                    // for every dial.
                    HomesteadDial dial = HomesteadDials.Find("SecondHomesteadGap");
                    rig.PickGroup(dial.Group);
                    rig.Press(dial, +1);
                    // The rendered words of one frame, which the checks below search by text and
                    // by position.
                    List<PhysicsSelfTest.Written> words = rig.Frame();
                    if (File.Exists(rig.FilePath) || !rig.Book.Rules.SameAs(HomesteadRules.Default) || !HomesteadBook.Current.SameAs(HomesteadRules.Default))
                    {
                        return Say("    a press reached the file, the book or the book in force");
                    }
                    // At least two UNSAVED labels are required: one in the middle view and one in
                    // the form column.
                    if (words.Count(w => w.Text == "UNSAVED") < 2)
                    {
                        return Say($"    the page says UNSAVED {words.Count(w => w.Text == "UNSAVED")} times, not in the middle and the form both");
                    }
                    // InLibrary limits the search to the group list, so a "1 SET" shown elsewhere
                    // on screen does not count.
                    if (!words.Any(w => w.Text == "1 SET" && rig.InLibrary(w)))
                    {
                        return Say("    the group list does not count the dial set");
                    }
                    if (!rig.Bench.HasUnsavedWork)
                    {
                        return Say("    the bench says it has no unsaved work");
                    }
                    // Switches to the PLAY XP page and back with OpenPage. The pressed value has
                    // to survive this round trip through the bench.
                    rig.Click("PLAY XP", rig.InStrip);
                    rig.OpenPage();
                    if (rig.Draft.SecondHomesteadGap == HomesteadRules.Default.SecondHomesteadGap)
                    {
                        return Say("    going to another switch and back lost the press");
                    }
                    if (!rig.Bench.HasUnsavedWork)
                    {
                        return Say("    the bench forgot its unsaved work across a switch");
                    }
                    // REVERT is the page's own button. Failing to find it is a FLOOR, because the
                    // later assertions depend on it.
                    if (!rig.Revert())
                    {
                        return Say("    FLOOR: REVERT could not be pressed");
                    }
                    words = rig.Frame();
                    // All three must clear together: the draft back at the defaults, the bench
                    // with no pending work, and no UNSAVED label on screen.
                    if (!rig.Draft.SameAs(HomesteadRules.Default) || rig.Bench.HasUnsavedWork || words.Any(w => w.Text == "UNSAVED"))
                    {
                        return Say("    REVERT did not put the page back");
                    }
                    // A second press followed by DiscardWork checks the bench-level revert path,
                    // separately from the page's REVERT button.
                    rig.Press(dial, +1);
                    rig.Bench.DiscardWork();
                    // The && binds before ||, so Say runs only when the draft is not at the
                    // defaults or unsaved work remains.
                    return rig.Draft.SameAs(HomesteadRules.Default) && !rig.Bench.HasUnsavedWork || Say("    DiscardWork (the tab bar's REVERT) left the press");
                }
            });

            checks += Check("SAVE PUTS THE BOOK IN FORCE AND THE DEED FOLLOWS IT (the D package's follow-up): a stack and a price pressed on the PRICES page "
                + "change nothing until SAVE; then the book in force is the draft and the library's deed holds the new stack and - being minted and never priced - "
                + "the new price; a deed the Gamemaker priced elsewhere keeps his price while the stack follows", () =>
            {
                // withItems gives the rig an item library, so the land_deed definition can be
                // watched as the book changes.
                using (DialsRig rig = new DialsRig(withItems: true))
                {
                    ItemDefinition deed = rig.Items.Find("land_deed");
                    // Floor values: under the code defaults the deed must stack to 20 and cost
                    // 5000. If the library disagrees, the check stops before pressing anything.
                    if (deed is null || deed.MaxStack != 20 || deed.Price != 5000)
                    {
                        return Say("    FLOOR: the library does not hold the 20-deep, 5,000 deed under the defaults");
                    }
                    rig.OpenPage();
                    HomesteadDial stack = HomesteadDials.Find("DeedStack"), price = HomesteadDials.Find("DeedPriceDefault");
                    rig.PickGroup(stack.Group);
                    rig.Press(stack, +1);
                    rig.Press(price, +1);
                    // The deed and the book in force must still hold the defaults here, because
                    // nothing has been saved yet.
                    if (deed.MaxStack != 20 || deed.Price != 5000 || HomesteadBook.Current.DeedStack != 20)
                    {
                        return Say("    the deed or the book in force moved before SAVE");
                    }
                    rig.Save();
                    int stackSaved = rig.Draft.DeedStack;
                    int priceSaved = rig.Draft.DeedPriceDefault;
                    // Also insists that the saved stack and price differ from 20 and 5000. A plus
                    // that moved nothing would otherwise pass as "followed".
                    if (HomesteadBook.Current.DeedStack != stackSaved || HomesteadBook.Current.DeedPriceDefault != priceSaved || stackSaved == 20 || priceSaved == 5000)
                    {
                        return Say($"    the book in force holds a stack of {HomesteadBook.Current.DeedStack} at {HomesteadBook.Current.DeedPriceDefault}, not the {stackSaved} at {priceSaved} saved");
                    }
                    if (deed.MaxStack != stackSaved)
                    {
                        return Say($"    the deed's stack is {deed.MaxStack} after SAVE; the book says {stackSaved}");
                    }
                    if (deed.Price != priceSaved)
                    {
                        return Say($"    a deed nobody priced costs {deed.Price} after SAVE; the book says {priceSaved}");
                    }
                    // Sets a price by hand on the deed. The second SAVE must leave this 4321 alone
                    // while still pushing the new stack.
                    deed.Price = 4321;
                    rig.Press(stack, +1);
                    rig.Press(price, +1);
                    rig.Save();
                    // The test DeedStack > stackSaved shows the second stack press really moved
                    // the value, so deed.MaxStack matching it is a fresh follow and not the old
                    // one.
                    return (deed.Price == 4321 && deed.MaxStack == rig.Draft.DeedStack && rig.Draft.DeedStack > stackSaved)
                        || Say($"    after a second SAVE the Gamemaker's 4,321 deed costs {deed.Price} (stack {deed.MaxStack}, book {rig.Draft.DeedStack})");
                }
            });

            // Moves one dial in each of two groups, resets only the shown group, and checks both
            // what the page does and the pure ResetGroup function.
            checks += Check("THIS GROUP, AND ALL, BACK TO THE DEFAULTS: with a dial moved in two groups, THIS GROUP puts only the shown group's back (the other stays unsaved, and SAVE writes it alone), it is dim and does nothing once its group is at the defaults, it brings a group home in ONE press even when a raised corner snap has dragged the square's side up (the side goes back with the snap and is not rounded up again by it) - from the pressed dials of every group - and ALL BACK TO THE DEFAULTS then SAVE leaves no file", () =>
            {
                using (DialsRig rig = new DialsRig())
                {
                    rig.OpenPage();
                    HomesteadDial margin = HomesteadDials.Find("VillageMargin");
                    HomesteadDial gap = HomesteadDials.Find("SecondHomesteadGap");
                    rig.PickGroup(margin.Group);
                    rig.Press(margin, +1);
                    rig.PickGroup(gap.Group);
                    rig.Press(gap, +1);
                    rig.PickGroup(margin.Group);
                    // Switching back to the margin's group first matters: THIS GROUP acts on the
                    // group currently shown.
                    if (!rig.Click("THIS GROUP TO THE DEFAULTS", rig.InFormColumn))
                    {
                        return Say("    THIS GROUP TO THE DEFAULTS could not be pressed with a dial of the group moved");
                    }
                    if (!margin.IsDefault(rig.Draft) || gap.IsDefault(rig.Draft))
                    {
                        return Say("    THIS GROUP put the wrong dials back");
                    }
                    // DialsMoved compared against a one-name list shows that the gap is the only
                    // dial still off its default after the reset.
                    if (!DialsMoved(HomesteadRules.Default, rig.Draft).SequenceEqual(new[] { "SecondHomesteadGap" }))
                    {
                        return Say("    THIS GROUP moved more than its own dials");
                    }
                    HomesteadRules before = rig.Draft;
                    // On a group already at its defaults, the click must report nothing pressed
                    // and the draft must stay equal to the snapshot taken just before.
                    if (rig.Click("THIS GROUP TO THE DEFAULTS", rig.InFormColumn) || !rig.Draft.SameAs(before))
                    {
                        return Say("    THIS GROUP can be pressed in a group already on its defaults");
                    }
                    rig.Save();
                    if (!File.Exists(rig.FilePath))
                    {
                        return Say("    SAVE wrote no file after THIS GROUP, though a dial of the other group is moved");
                    }
                    // Not sorted, because exactly one key is expected, and order cannot matter for
                    // a single entry.
                    List<string> written = JsonNode.Parse(File.ReadAllText(rig.FilePath))!.AsObject().Select(kv => kv.Key).ToList();
                    if (!written.SequenceEqual(new[] { HomesteadDials.KeyOf("SecondHomesteadGap") }))
                    {
                        return Say("    after THIS GROUP the file holds [" + string.Join(", ", written) + "]");
                    }
                    // ALL BACK TO THE DEFAULTS, then save: the file goes.
                    if (!rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn) || !rig.Draft.SameAs(HomesteadRules.Default))
                    {
                        return Say("    ALL BACK TO THE DEFAULTS did not put every dial back");
                    }
                    rig.Save();
                    if (File.Exists(rig.FilePath))
                    {
                        return Say("    all back to the defaults and saved still leaves a file");
                    }
                    // THIS GROUP brings a group home in one press even when raising the snap dragged the side up with it: from both snap routes (the snap raised alone, and the side pressed first, then the snap raised).
                    HomesteadDial snap = HomesteadDials.Find("Snap"), side = HomesteadDials.Find("SquareBlocks");
                    // Group is an index into HomesteadDials.Groups, so the snap's group can be
                    // read straight from the list.
                    DialGroup cornerGroup = HomesteadDials.Groups[snap.Group];
                    rig.PickGroup(snap.Group);
                    foreach (string route in new[] { "the corner snap raised", "the side pressed, then the snap raised" })
                    {
                        // The second route presses the side before the snap. Both routes start
                        // from the defaults, because the first route ends with THIS GROUP.
                        if (route.StartsWith("the side", StringComparison.Ordinal))
                        {
                            rig.Press(side, +1);
                        }
                        rig.Press(snap, +1);
                        // Floor for both routes: after the snap's plus, the snap must read 16 and
                        // the side 208, whichever route was taken.
                        if (rig.Draft.Snap != 16 || rig.Draft.SquareBlocks != 208)
                        {
                            return Say($"    FLOOR: with {route} the snap stands at {rig.Draft.Snap} and the side at {rig.Draft.SquareBlocks}, not 16 and 208");
                        }
                        if (!rig.Click("THIS GROUP TO THE DEFAULTS", rig.InFormColumn))
                        {
                            return Say($"    THIS GROUP could not be pressed with {route}");
                        }
                        // Collects each dial of the corner group still off its default, with its
                        // value, so a failure shows what a single press left behind.
                        List<string> left = cornerGroup.Dials.Where(d => !d.IsDefault(rig.Draft)).Select(d => $"{d.Name} {d.Get(rig.Draft)}").ToList();
                        if (left.Count > 0)
                        {
                            return Say($"    one press of THIS GROUP, with {route}, left [{string.Join(", ", left)}] off the defaults (a second press was needed)");
                        }
                    }
                    // The whole walk: every group's dials pressed once, ResetGroup lands that group on its defaults (side included) and leaves it legal.
                    foreach (DialGroup group in HomesteadDials.Groups)
                    {
                        // No page here: HomesteadRules is a record, and each dial.Press returns a
                        // new value built from the previous one.
                        HomesteadRules moved = HomesteadRules.Default;
                        foreach (HomesteadDial dial in group.Dials)
                        {
                            moved = dial.Press(moved, +1);
                        }
                        // One call of ResetGroup on the group with every dial pressed must be
                        // enough. A second pass is not allowed.
                        HomesteadRules home = HomesteadDials.ResetGroup(moved, group);
                        List<string> left = group.Dials.Where(d => !d.IsDefault(home)).Select(d => $"{d.Name} {d.Get(home)}").ToList();
                        // Also requires the result to equal its own Clamped form, so the reset
                        // cannot land on values the clamp would still change.
                        if (left.Count > 0 || !home.SameAs(home.Clamped()))
                        {
                            return Say($"    one ResetGroup of {group.Name}, every dial of it pressed once, left [{string.Join(", ", left)}] off the defaults");
                        }
                    }
                    return true;
                }
            });

            checks += Check("THE PAGE OPENS ON WHAT THE FILE HOLDS, AND ITS DEFAULTS ARE THE CODE'S: over a saved file (a price and a margin) and a hand-edited one (a square of 201 blocks, a unit of nought) it opens on the book as the book reads it - clamped - saying SET BY HAND, nothing unsaved, each moved group counted, the code's default said beside the moved dial - and ALL BACK TO THE DEFAULTS goes to the CODE defaults, not the file's, and SAVE then removes the file; THIS GROUP goes to the code's defaults too, group by group", () =>
            {
                // A file holding a price and a margin the CODE's clamp leaves alone.
                HomesteadRules saved = HomesteadRules.Default with { DeedPriceDefault = 6_500, VillageMargin = 120 };
                // The record with expression copies the defaults and changes only the price (6500)
                // and the margin (120), which the clamp leaves alone.
                using (DialsRig rig = new DialsRig(saved))
                {
                    rig.OpenPage();
                    List<PhysicsSelfTest.Written> words = rig.Frame();
                    if (!rig.Draft.SameAs(saved))
                    {
                        return Say("    the page did not open on the saved file");
                    }
                    // SET BY HAND must show even though nothing is pending, because the file
                    // differs from the code defaults.
                    if (!words.Any(w => w.Text == "SET BY HAND"))
                    {
                        return Say("    over a saved file the library does not say SET BY HAND");
                    }
                    if (words.Any(w => w.Text == "UNSAVED") || rig.Bench.HasUnsavedWork)
                    {
                        return Say("    the page opened with unsaved work");
                    }
                    // Exactly two group-list entries must show "1 SET": the price and the margin
                    // sit in different groups, so each group counts one.
                    if (words.Count(w => w.Text == "1 SET" && rig.InLibrary(w)) != 2)
                    {
                        return Say($"    the groups count {words.Count(w => w.Text == "1 SET" && rig.InLibrary(w))} groups set, not the two the file moves");
                    }
                    rig.PickGroup(HomesteadDials.Find("VillageMargin").Group);
                    // The margin's form row must give the code default, 100, beside the file's
                    // 120, not the file's value as the default.
                    if (!rig.Frame().Any(w => w.Text == "DEFAULT 100 BLOCKS"))
                    {
                        return Say("    the code's default (100) is not said beside the file's 120");
                    }
                    // Should land on HomesteadRules.Default, not on the values loaded from the
                    // file the page opened over.
                    rig.Click("ALL BACK TO THE DEFAULTS", rig.InFormColumn);
                    if (!rig.Draft.SameAs(HomesteadRules.Default))
                    {
                        return Say("    ALL BACK TO THE DEFAULTS went to the file's values, not the code's");
                    }
                    rig.Save();
                    if (File.Exists(rig.FilePath))
                    {
                        return Say("    saving the code's defaults left the file");
                    }
                }
                // THIS GROUP goes to the CODE's defaults group by group, not the file's: the margin group back on 100 (the deed's 6,500 stays - it is a different group), the deed group back on 5,000.
                using (DialsRig rig = new DialsRig(saved))
                {
                    rig.OpenPage();
                    int marginGroup = HomesteadDials.Find("VillageMargin").Group;
                    int deedGroup = HomesteadDials.Find("DeedPriceDefault").Group;
                    rig.PickGroup(marginGroup);
                    if (!rig.Click("THIS GROUP TO THE DEFAULTS", rig.InFormColumn))
                    {
                        return Say("    THIS GROUP could not be pressed over a group holding the file's 120");
                    }
                    // After resetting only the margin group, the margin reads the code's 100 and
                    // the deed keeps the file's 6500, since that dial is in another group.
                    if (rig.Draft.VillageMargin != HomesteadRules.Default.VillageMargin || rig.Draft.DeedPriceDefault != saved.DeedPriceDefault)
                    {
                        return Say($"    THIS GROUP over the file's values left the village margin at {rig.Draft.VillageMargin} (the code's is {HomesteadRules.Default.VillageMargin}, the file's {saved.VillageMargin}) and the other group's deed at {rig.Draft.DeedPriceDefault} (the file's {saved.DeedPriceDefault} should stay)");
                    }
                    rig.PickGroup(deedGroup);
                    if (!rig.Click("THIS GROUP TO THE DEFAULTS", rig.InFormColumn))
                    {
                        return Say("    THIS GROUP could not be pressed over a group holding the file's 6,500");
                    }
                    // After both groups are reset, the whole draft equals the code defaults, not
                    // just the two dials the file moved.
                    if (!rig.Draft.SameAs(HomesteadRules.Default))
                    {
                        return Say($"    THIS GROUP over the file's 6,500 left the deed at {rig.Draft.DeedPriceDefault}, not the code's {HomesteadRules.Default.DeedPriceDefault}");
                    }
                }
                // A hand-edited file the clamp must fix (a square of 201, unit 0 of a non-grid mode): the page opens on 208 and unit 1 - the book's reading - and does not open dirty.
                using (DialsRig rig = new DialsRig(raw: "{ \"squareBlocks\": 201, \"voxelsPerBlock\": 0, \"villageBorder\": \"WorstLayout\" }"))
                {
                    // The raw JSON sets a side of 201, a unit of 0 and the WorstLayout border. The
                    // clamp must turn these into unit 1 and side 208, and 208 is the multiple of
                    // 16 just above 201.
                    rig.OpenPage();
                    if (rig.Draft.VoxelsPerBlock != 1 || rig.Draft.SquareBlocks != 208
                        || rig.Draft.VillageBorder != VillageBorderMode.WorstLayout || !rig.Draft.SameAs(rig.Draft.Clamped()))
                    {
                        return Say($"    the page opened on a hand-edited file as unit {rig.Draft.VoxelsPerBlock}, side {rig.Draft.SquareBlocks}, border {rig.Draft.VillageBorder}");
                    }
                    // Reading clamped values must not count as an edit. Otherwise the page would
                    // open dirty over any hand-edited file.
                    if (rig.Bench.HasUnsavedWork)
                    {
                        return Say("    a hand-edited file made unsaved work on its own");
                    }
                }
                return true;
            });

            checks += Check("A SAVED PAGE READS BACK ON A NEW BENCH: after SAVE a second bench over the same folder opens on the draft that was saved, "
                + "and the page says its value in the form and the middle; and a bench built without the book (the suite's older ones) has no unsaved homestead work, saves nothing and writes no file", () =>
            {
                using (DialsRig rig = new DialsRig())
                {
                    rig.OpenPage();
                    HomesteadDial dial = HomesteadDials.Find("MaxDraftedPlans");
                    rig.PickGroup(dial.Group);
                    // Two pluses on MaxDraftedPlans. The check below expects the saved draft to
                    // hold 26 after them.
                    rig.Press(dial, +1);
                    rig.Press(dial, +1);
                    HomesteadRules saved = rig.Draft;
                    rig.Save();
                    // Reopen builds a second screen over the rig's folder, so what it reads comes
                    // only from the file SAVE wrote.
                    QuestForgeScreen fresh = rig.Reopen();
                    // The draft exposed for checks. It is null on a bench built without the
                    // homestead book.
                    HomesteadRules read = fresh.HomesteadDraftForChecks!;
                    if (read is null || !read.SameAs(saved) || read.MaxDraftedPlans != 26)
                    {
                        return Say($"    a new bench opened on {fresh.HomesteadDraftForChecks?.MaxDraftedPlans}, not the 26 plans saved");
                    }
                }
                // withBook false builds a bench with no homestead book. It must hold no draft,
                // report no pending work and write nothing when asked to save.
                using (DialsRig rig = new DialsRig(withBook: false))
                {
                    if (rig.Bench.HomesteadDraftForChecks is not null || rig.Bench.HasUnsavedWork)
                    {
                        return Say("    a bench without the book holds homestead work");
                    }
                    // The save is asked for anyway. The check is that the book's file path still
                    // has no file after it.
                    rig.Bench.TrySaveWork();
                    if (File.Exists(rig.Book.FilePath))
                    {
                        return Say("    a bench without the book wrote a homestead file");
                    }
                }
                return true;
            });

            checks += Check("THE PLAY XP PAGE CARRIES THE FOUNDING (HR74, HR75): the steps down the library, the ladder in the middle and the form each say A HOMESTEAD FOUNDED "
                + "at the dial's 500 XP; a plus on EACH NEW HOMESTEAD is held until SAVE and is the number the steps and the ladder say of the founding "
                + "(the house's stay 500), then the XP file holds only 'homestead' (and the homestead book is left alone), the XP book reads the new number and the HOMESTEAD page's A FOUNDING PAYS row reads it too", () =>
            {
                using (DialsRig rig = new DialsRig())
                {
                    if (!rig.Click("PLAY XP", rig.InStrip))
                    {
                        return Say("    FLOOR: the PLAY XP switch could not be pressed");
                    }
                    List<PhysicsSelfTest.Written> words = rig.Frame();
                    // At least three labels are expected: one each in the steps column, the middle
                    // ladder and the form.
                    int founded = words.Count(w => w.Text == "A HOMESTEAD FOUNDED");
                    if (founded < 3)
                    {
                        return Say($"    the PLAY XP page says A HOMESTEAD FOUNDED {founded} times: the steps, the ladder and the form should each");
                    }
                    // The steps column is the strip left of LibX + 420. It needs two "500 XP"
                    // entries there, one for the house and one for the homestead.
                    if (words.Count(w => w.Text == "500 XP" && w.X < GmTools.LibX + 420f) < 2)
                    {
                        return Say("    the steps column does not say 500 XP for both the house and the homestead");
                    }
                    // The form holds the dial.
                    if (!words.Any(w => w.Text == "EACH NEW HOMESTEAD" && rig.InForm(w)))
                    {
                        return Say("    the form has no EACH NEW HOMESTEAD dial");
                    }
                    // A plus: held (no file, the book as it was, UNSAVED, the steps and the ladder showing the new number), then SAVE.
                    if (!rig.PressRow("EACH NEW HOMESTEAD", +1, DialUnit.Count))
                    {
                        return Say("    the plus of EACH NEW HOMESTEAD hit nothing");
                    }
                    // Before SAVE, the XP file must not exist and the XP book must still read 500.
                    if (File.Exists(rig.XpFilePath) || rig.Xp.Rules.Homestead != 500)
                    {
                        return Say("    the XP dial was written before SAVE");
                    }
                    words = rig.Frame();
                    if (!words.Any(w => w.Text == "UNSAVED"))
                    {
                        return Say("    a press on the XP dial left nothing unsaved");
                    }
                    // Each pair names a column and gives an X-position test for it. The ladder is
                    // the band from ViewX - 1 up to FormX - 24.
                    foreach ((string where, Func<PhysicsSelfTest.Written, bool> inColumn) in new (string, Func<PhysicsSelfTest.Written, bool>)[] { ("steps down the library", w => w.X < GmTools.LibX + 420f), ("ladder in the middle", w => w.X >= GmTools.ViewX - 1 && w.X < GmTools.FormX - 24) })
                    {
                        string? homestead = XpBeside(words, "A HOMESTEAD FOUNDED", inColumn), house = XpBeside(words, "A HOUSE BOUGHT", inColumn);
                        // 550 is 500 plus one press. The house row has to stay at 500 to show that
                        // only the homestead's XP moved.
                        if (homestead != "550 XP" || house != "500 XP")
                        {
                            return Say($"    the {where} read the founding as '{homestead ?? "(no row)"}' and the house as '{house ?? "(no row)"}', not 550 XP and 500 XP");
                        }
                    }
                    if (!rig.Save())
                    {
                        return Say("    FLOOR: SAVE could not be pressed on the PLAY XP page");
                    }
                    if (!File.Exists(rig.XpFilePath))
                    {
                        return Say("    SAVE wrote no XP file");
                    }
                    List<string> keys = JsonNode.Parse(File.ReadAllText(rig.XpFilePath))!.AsObject().Select(kv => kv.Key).ToList();
                    // Only the homestead key may be in the file. The house's XP, still at its
                    // default, must not be written.
                    if (!keys.SequenceEqual(new[] { "homestead" }))
                    {
                        return Say("    the XP file holds [" + string.Join(", ", keys) + "], not only 'homestead'");
                    }
                    // Checks both the stored rule and the PlayXp.ForHomestead reading of it, so
                    // both ways of reading the value agree on 550.
                    if (rig.Xp.Rules.Homestead != 550 || PlayXp.ForHomestead(rig.Xp.Rules) != 550)
                    {
                        return Say($"    the XP book reads {rig.Xp.Rules.Homestead} after SAVE, not 550");
                    }
                    // The PRICES group's A FOUNDING PAYS row reads the saved XP book.
                    int prices = HomesteadDials.Groups.ToList().FindIndex(g => g.Id == "prices");
                    if (prices < 0 || !rig.OpenPage() || !rig.PickGroup(prices))
                    {
                        return Say("    FLOOR: the PRICES group could not be reached from the PLAY XP page");
                    }
                    // ReadOnlyValue returns null when the row is missing, which is shown as "(no
                    // row)" in the failure message.
                    string paid = ReadOnlyValue(rig.Frame(), "A FOUNDING PAYS") ?? "(no row)";
                    if (paid != "550")
                    {
                        return Say($"    the PRICES group's A FOUNDING PAYS row says '{paid}' after the XP book was saved at 550");
                    }
                    // Saving the XP page must not create the homestead book's file. The check
                    // passes only while that file is absent.
                    return !File.Exists(rig.Book.FilePath) || Say("    saving an XP dial wrote the homestead book");
                }
            });

            // The sum of the Check results from every check above.
            return checks;
        }
    }
}
