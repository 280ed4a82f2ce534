/*
 * Runs five checks on quest rewards, prints a pass or FAIL line for each, and returns how many
 * failed. Each check is a lambda handed to Check, which turns a thrown exception into a failure.
 * Inside a check, a failing step prints its reason through Say and returns false, so most steps
 * read as "condition || Say(...)". The book checks work in a fresh temp folder that is deleted
 * afterwards, and the bench check also points Paths.TownNeedsOverride there until it ends. The
 * last check reads the game's own files under the folder SourceRoot finds and looks for exact
 * lines in them.
 */
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>The quest reward bench's checks. The defaults are what the story paid before the bench:
/// 75 experience a quest, the armorer's set, and the wolf's sword and meat. The book keeps only what
/// was set by hand, clamped, and that survives its file. A reward set back to its default is no
/// longer written, and a quest the book does not know is ignored on load. An added thing drafts on
/// the page without writing until SAVE, and then the book holds it. The game asks the book, so QUEST
/// COMPLETE and the journal pay what it says, and the armorer's set is what it names.</summary>
public static class QuestRewardSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, 0 when all pass, since each Check adds 0 or 1 to c.
    /// </summary>
    public static int Run()
    {
        // Only the wiring check reads files through td.At, but the root is found once here.
        var td = new TestData();   var c = 0;   td.root = SourceRoot();
        c += Check("the defaults are what the story paid before the bench: " +
            "75 XP a quest and no coins; the armorer's set for A FULL SET OF GEAR, the stone long " +
            "sword and ten cooked wolf meat for RELENTLESS, nothing else handed over - and every " +
            "default thing is in the item library", () =>
        {
            // This item library is used only to confirm that every default thing names an item it
            // can find.
            var items = new ItemDatabase(Paths.Items, true);   items.Load();
            foreach (var quest in QuestRewardBook.Payable)
            {
                var reward = QuestRewards.Default(quest);
                // Default experience must equal the quest's own Xp, so an untouched book pays
                // exactly what the quest did.
                if (reward.Experience != quest.Xp || reward.Coins != 0)
                    return Say($"    {quest.Title} pays {reward.Line()} by default");
                // These are the expected things for each quest, in order; any quest not named here
                // must hand over nothing.
                var belt = quest.Id switch
                {
                    "a_full_set_of_gear" => Intro.Gear.SetIds,
                    "bandit_raid"        => new[] { "stone_longsword", "cooked_meat_wolf" },
                    _                    => Array.Empty<string>(),
                };
                // SequenceEqual compares order as well as contents, so the sword must come before
                // the meat.
                if (!reward.Items.Select(i => i.ItemId).SequenceEqual(belt))
                    return Say($"    {quest.Title} hands over " + string.Join(", ", reward.Items.Select(i => i.ItemId)));
                // The property pattern binds the first item whose id the library cannot find; null
                // means every id was found.
                if (reward.Items.FirstOrDefault(i => items.Find(i.ItemId) is null) is { } missing)
                    return Say($"    no '{missing.ItemId}' in the library");
            }
            // By the order checked above, Items[1] is the meat.
            return QuestRewards.Default(Quests.BanditRaid).Items[1].Count == 10 || Say("    the meat is not ten");
        });

        c += Check("the book keeps only what was set by hand, clamped, and it survives its file: " +
            "a reward set back to its default is no longer written, a quest the book does not know " +
            "is ignored on load", () =>
        {
            // The Guid in the folder name keeps this run's book apart from any other run's.
            var folder = Path.Combine(Path.GetTempPath(), "belnozo_questpay_" + Guid.NewGuid());
            try
            {
                var book = QuestRewardBook.In(folder);   book.Load();
                // A book loaded from a folder with no file must report no quest set.
                if (QuestRewardBook.Payable.Any(book.IsSet)) return Say("    an empty book has quests set");
                // Each entry is out of range in its own way, so one save exercises every clamp:
                // experience far over the cap, a meat count of 0, a blank id, and a count of 2
                // that should survive.
                var generous = new QuestReward { Experience = 999_999, Coins = 250,
                    Items = [ new QuestRewardItem { ItemId = "cooked_meat_wolf", Count = 0 },
                              new QuestRewardItem { ItemId = "  ", Count = 3 },
                              new QuestRewardItem { ItemId = "stone_longsword", Count = 2 } ] };
                // Save must come before the reread, because the second book sees only what reached
                // the file.
                book.Set(Quests.Shipwrecked, generous);   book.Save();

                // A second book over the same folder shows that the values came through the file
                // and not through memory.
                var reread = QuestRewardBook.In(folder);   reread.Load();
                var back = reread.RewardFor(Quests.Shipwrecked);
                // 999_999 must come back as 20000, the cap this check holds the book to.
                if (back.Experience != 20000)
                    return Say($"    the experience came back {back.Experience}, not the cap");
                if (back.Coins != 250) return Say($"    the coins came back {back.Coins}");
                var belt = back.Items;
                // The list pattern requires exactly two things: the blank id was dropped, the
                // meat's 0 was raised to 1, and the sword kept its 2.
                if (belt is not [{ ItemId: "cooked_meat_wolf", Count: 1 }, { ItemId: "stone_longsword", Count: 2 }])
                    return Say("    the things came back " + string.Join(", ", back.Items.Select(i => $"{i.Count} {i.ItemId}")));
                // BackOnYourFeet was never set, so it must not report IsSet.
                if (!reread.IsSet(Quests.Shipwrecked) || reread.IsSet(Quests.BackOnYourFeet))
                    return Say("    the wrong quests are set");
                back.Coins = 1;     // a read is the book's own copy
                if (reread.RewardFor(Quests.Shipwrecked).Coins != 250) return Say("    a reward read is the book's own");

                // set back to its default, the reward is no longer written
                reread.Set(Quests.Shipwrecked, QuestRewards.Default(Quests.Shipwrecked));   reread.Save();
                // The file is searched for the quest id as plain text, so any entry for it left in
                // the file fails the check.
                if (File.ReadAllText(Path.Combine(folder, "quest-rewards.json")).Contains("shipwrecked"))
                    return Say("    a reward set back to its default is still written");

                // a hand-written file: a quest the book does not know beside one it does
                File.WriteAllText(Path.Combine(folder, "quest-rewards.json"),
                    """{ "rewards": { "no_such_quest": { "experience": 5 }, "bandit_raid": { "experience": 10, "coins": 3 } } }""");
                // The hand-written file replaces what the earlier saves wrote, so this book reads
                // only those two entries.
                var fromFile = QuestRewardBook.In(folder);   fromFile.Load();
                var wolf = fromFile.RewardFor(Quests.BanditRaid);
                // With no items key, the reward gets an empty list rather than the default sword
                // and meat, so a written reward is taken whole and not merged with its default.
                return (wolf.Experience == 10 && wolf.Coins == 3 && wolf.Items.Count == 0) ||
                    Say("    a hand-written file reads " + wolf.Line());
            }
            finally { try { Directory.Delete(folder, true); } catch { } }
        });

        c += Check("the bench's MAIN QUESTS page: every quest listed with its pay, the story's pay " +
            "table, coins stepped and a thing added from the item list's search held as a draft - " +
            "nothing written until SAVE, then the book says it", () =>
        {
            // The needs, the achievement book and the rewards book all read from this temp folder.
            var folder = Path.Combine(Path.GetTempPath(), "belnozo_needs_" + Guid.NewGuid());
            // The override is reset to null in the finally, so later code sees the normal path
            // again.
            Paths.TownNeedsOverride = folder;
            try
            {
                // TestWidgets holds the renderer, the widgets and the bench, so Wrote can draw a
                // frame and read its text back.
                var widgets = new TestWidgets();
                var needs = new TownNeedDatabase(folder);               needs.Load();
                var book = AchievementBook.In(folder);                  book.Load();
                var pays = QuestRewardBook.In(folder);                  pays.Load();
                var items = new ItemDatabase(Paths.Items, true);        items.Load();
                widgets.ui = new Rendering.UiRenderer();
                widgets.widgets = new Rendering.Widgets(widgets.ui);
                widgets.bench = new QuestForgeScreen(widgets.widgets, needs, book, pays, items);
                widgets.bench.Open();
                if (!widgets.Wrote().Any(w => w.Text.Contains("MAIN QUESTS")))
                    return Say("    the bench has no MAIN QUESTS switch");

                // The switch is clicked at a fixed offset from the library's left edge and the
                // search row.
                widgets.widgets.Click(new(GmTools.LibX + 210f, GmTools.SearchY + 12f));     // MAIN QUESTS
                // Each Wrote draws a fresh frame, so the page a click leads to is seen only on the
                // next draw.
                var draw = widgets.Wrote();
                if (!draw.Any(w => w.Text == "WHAT THE STORY PAYS")) return Say("    the switch did not turn the bench to the quests");
                // Text drawn left of LibX + 420 is taken as the quest list; the same bound picks
                // RELENTLESS below, so a title on the form is not clicked.
                widgets.listed = draw.Where(w => w.X < GmTools.LibX + 420f).Select(w => w.Text).ToHashSet();
                // Reports the first quest whose title is not in that set, if there is one.
                if (Quests.All.FirstOrDefault(widgets.IsUnlisted) is { } left)
                    return Say($"    {left.Title} is not listed");

                // the coins and the item become drafts until SAVE is pressed
                var relentless = draw.First(w => w.Text == Quests.BanditRaid.Title && w.X < GmTools.LibX + 420f);
                // A click 4 pixels into the title's drawn text picks the quest and brings up its
                // form.
                widgets.widgets.Click(new(relentless.X + 4, relentless.Y + 4));              // RELENTLESS
                draw = widgets.Wrote();
                // The sword's row reads "+ " followed by the item's name in capitals; the ! holds
                // because the first check found this id in the library.
                widgets.sword = "+ " + items.Find("stone_longsword")!.Name.ToUpperInvariant();
                if (!draw.Any(widgets.IsSword)) return Say("    RELENTLESS's sword is not on the page");
                // Casting to the nullable struct lets FirstOrDefault return null when no COINS
                // label sits within a pixel of FormX + 12.
                var coins = draw.Select(w => (PhysicsSelfTest.Written?)w).FirstOrDefault(w => w!.Value.Text == "COINS" && MathF.Abs(w.Value.X - (GmTools.FormX + 12f)) < 1f);
                if (coins is null) return Say("    the form has no COINS row");
                // X lands 150 + 2 × 51 = 252 pixels right of the label, and Y works out to the
                // label's Y + 4, since -10 + 4 + 10 = 4.
                var plus = new Vector2(coins.Value.X + 150f + 2 * 51f, coins.Value.Y - 20f/2 + 4f + 20f/2);
                // Three presses must take the default 0 coins to the 15 checked after SAVE, which
                // is 5 a press; a frame is drawn between presses, as after every other click here.
                for (var press = 0; press < 3; press++) { widgets.widgets.Click(plus); widgets.Wrote(); }
                // adding a thing opens the item list and its search
                var add = widgets.Wrote().FirstOrDefault(w => w.Text == "+ ADD AN ITEM");
                // Written is a struct, so a missing button comes back as a default whose Text is
                // null.
                if (add.Text is null) return Say("    no + ADD AN ITEM");
                widgets.widgets.Click(new(add.X + 4, add.Y + 4));
                widgets.Wrote();
                if (!widgets.bench.IsTyping) return Say("    + ADD AN ITEM did not open the item list");
                // Each letter goes through OnCharacter one at a time, filtering the list by
                // "leather".
                foreach (var k in "leather") widgets.bench.OnCharacter(k);     // the search takes the keys
                widgets.Wrote();
                var search = widgets.bench.ItemSearchForChecks;
                // Whatever item the search shows first is taken, and after SAVE it must be the
                // third thing paid.
                var picked = search.ShownForChecks.FirstOrDefault();
                if (picked is null) return Say("    the search for leather found nothing");
                // RowForChecks gives the point of that item's drawn row, or null if the row was
                // not drawn.
                var row = search.RowForChecks(picked);
                if (row is null) return Say("    the found row was not drawn");
                widgets.widgets.Click(row.Value);
                draw = widgets.Wrote();
                // A pick must close the list, so IsTyping drops back to false.
                if (widgets.bench.IsTyping) return Say("    a pick did not close the list");

                // Neither the live book nor the file may know about the change yet.
                if (pays.IsSet(Quests.BanditRaid) || File.Exists(Path.Combine(folder, "quest-rewards.json")))
                    return Say("    the reward was written before SAVE");
                if (!draw.Any(w => w.Text == "UNSAVED")) return Say("    three presses and a pick left nothing unsaved");
                // A fresh book then reads the folder, so what is checked is what SAVE actually
                // wrote.
                widgets.bench.TrySaveWork();
                var reread = QuestRewardBook.In(folder);   reread.Load();
                var paid = reread.RewardFor(Quests.BanditRaid);
                if (paid.Coins != 15) return Say($"    after SAVE RELENTLESS pays {paid.Coins} coins, not 15");
                // The pick is appended after the sword and the meat, so it sits at index 2 with a
                // count of 1.
                if (paid.Items.Count != 3 || paid.Items[2].ItemId != picked || paid.Items[2].Count != 1)
                    return Say("    after SAVE it hands over " + string.Join(", ", paid.Items.Select(i => $"{i.Count} {i.ItemId}")));
                // Experience was never touched on the page, so it must stay at the default 75.
                return paid.Experience == 75 || Say($"    the experience moved to {paid.Experience}");
            }
            finally { try { Directory.Delete(folder, true); } catch { } Paths.TownNeedsOverride = null; }
        });

        c += Check("QUEST COMPLETE and the journal say the book's experience, not the quest's own", () =>
        {
            // XpOf takes the place of the quest's own experience; a fixed 420 shows the card says
            // whatever XpOf returns.
            var cards = new QuestCards { XpOf = _ => 420 };
            cards.QuestEnded(Quests.ItWasAnAmbush);
            var rewards = cards.Rewards;
            // The list pattern demands exactly one line, "+420 XP".
            if (rewards is not [ "+420 XP" ]) return Say($"    the card says " + string.Join(" / ", cards.Rewards));
            // A quest paying 0 experience must add no line at all.
            var silent = new QuestCards { XpOf = _ => 0 };
            silent.QuestEnded(Quests.ItWasAnAmbush);
            return silent.Rewards.Count == 0 || Say("    a quest paying no experience still says it");
        });

        c += Check("the game's wiring: the book loaded beside the achievements' and handed to the " +
            "bench, PayQuest pays its experience, coins and things onto QUEST COMPLETE's list, the " +
            "card and the journal read its experience, the armorer teaches the rung of what the " +
            "quest hands over, and the item list's search has the keys", () =>
        {
            // the wiring is read off the source
            var core   = td.At("Core", "Game.cs");
            var normal = td.At("Core", "Intro", "GameShore.cs");
            var bench  = td.At("Core", "Intro", "GameGear.cs");

            // These lines are matched as exact text, spacing included, so reformatting them fails
            // this check.
            const string book = "private readonly QuestRewardBook _questRewards = QuestRewardBook.In(Paths.TownNeeds);";
            const string draw = "_questCards.XpOf = quest => _questRewards.RewardFor(quest).Experience;";
            // Pins stops at the first missing line, so one run reports at most one missing line
            // per file.
            if (Pins(core, (book, "the book is not kept in the town needs' folder"),
                           ("_questRewards.Load();", "the book is never loaded"),
                           ("new QuestForgeScreen(_widgets, _townNeeds, _achievementBook, _questRewards, _items)",
                                "the bench is not handed the book"),
                           ("_journal.XpOf = quest => _questRewards.RewardFor(quest).Experience;",
                                "the journal says the quest's own experience"),
                           ("if (_screen == Screen.QuestForge && _questForge.IsTyping) { _questForge.OnKeyDown(key); return; }",
                                "the item list's search never hears a key"),
                           ("if (_screen == Screen.QuestForge) { _questForge.OnCharacter(c); return; }",
                                "the item list's search is never typed into")) is false) return false;

            // Because of the &&, the armorer's line is checked only once every pin in the shore
            // file is found.
            return Pins(normal,
                       (draw, "QUEST COMPLETE says the quest's own experience"),
                       ("var reward = _questRewards.RewardFor(quest);", "a quest is not paid from the book"),
                       ("if (reward.Experience > 0) _player.GainExperience(reward.Experience);", "the experience is not paid"),
                       ("_player.GiveCoins(reward.Coins);", "the coins are not paid"),
                       ("told.AddRange(HandQuestItems(reward));", "the things are not handed over"),
                       ("_questCards.AddRewards(told);", "the coins and things are not on QUEST COMPLETE's list"))
                   && Pins(bench, ("var set = _questRewards.RewardFor(Quests.AFullSetOfGear).Items.Select(i => _items.Find(i.ItemId));",
                       "the armorer teaches the rung of a set the quest may no longer hand over"));
        });

        Console.WriteLine(c == 0 ? "All quest reward checks passed." : $"{c} quest reward check(s) FAILED.");
        return c;
    }

    /// <summary>Every <paramref name="pins"/> line in the source, or why one is not.</summary>
    private static bool Pins(string source, params (string Text, string Why)[] pins)
    {
        // The ordinal comparison matches the text character for character, with no culture rules.
        foreach (var (text, why) in pins)
            if (!source.Contains(text, StringComparison.Ordinal)) return Say($"    {why} ({text})");
        return true;
    }

    private static string SourceRoot()
    {
        // Walks up from the running program's folder until one holds Belnozo.slnx, then returns
        // its src/Belnozo.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Belnozo.slnx"))) return Path.Combine(d.FullName, "src", "Belnozo");
        // If no such folder exists, it falls back to src/Belnozo under the current directory.
        return Path.Combine(".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false, so a step can fail and give its reason in one expression.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        // A thrown exception fails the check instead of ending the run, and its type and message
        // print before the FAIL line.
        try { passed = test(); }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>The source folder the wiring check reads, and its reader.</summary>
    private sealed class TestData
    {
        /// <summary>
        /// Run sets this before any check reads a file; null! only quiets the nullable warning
        /// until then.
        /// </summary>
        public string root = null!;

        /// <summary>
        /// "\r\n" endings are turned into "\n" so the pinned single lines match however the files
        /// were saved.
        /// </summary>
        public string At(params string[] parts) =>
            File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");
    }

    /// <summary>The bench's drawn text and its button presses.</summary>
    private sealed class TestWidgets
    {
        /// <summary>
        /// The bench check fills in all five fields before any method here uses them.
        /// </summary>
        public Rendering.UiRenderer ui = null!;
        public Rendering.Widgets widgets = null!;
        public QuestForgeScreen bench = null!;
        public HashSet<string> listed = null!;
        public string sword = null!;

        public List<PhysicsSelfTest.Written> Wrote()
        {
            // Each call begins a 1920 by 1080 frame, the same size the bench is drawn at.
            ui.Begin(1920, 1080);
            // The mouse is placed at (-1, -1), outside the frame.
            widgets.BeginFrame(new Vector2(-1, -1));
            bench.Draw(1920, 1080);
            // ReadBack returns the text written during this frame.
            return PhysicsSelfTest.ReadBack(ui);
        }

        // a quest whose title is not on the bench's list
        public bool IsUnlisted(Quest q) => !listed.Contains(q.Title);

        // the sword's drawn row
        public bool IsSword(PhysicsSelfTest.Written w) => w.Text == sword;
    }
}
