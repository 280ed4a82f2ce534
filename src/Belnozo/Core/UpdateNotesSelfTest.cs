/*
 * Self-tests for the update-notes feature, run in order by Run and summed into a failure count.
 * Each check is a lambda handed to Check, which prints its result. A lambda returns early through
 * Say, which prints the reason and yields false. The checks cover the shipped notes file, the
 * parser, the keeper that tracks seen notes through a real save file, gift delivery into a bag or
 * onto the ground, and the pop-up's paging. The last check reads the game's own source text to
 * confirm the notes are wired in.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for the update notes: the shipped file and its gifts, how the file is read, what a world
/// remembers having seen, how a gift is handed over, the pop-up that shows the notes, and the game's
/// wiring to them. Each check prints pass or FAIL; <see cref="Run"/> returns how many failed.
/// </summary>
public static class UpdateNotesSelfTest
{
    /// <summary>
    /// Catches any exception so one broken check cannot stop the rest; a throw prints its type and
    /// message and counts as a failure. Returns 1 on failure and 0 on pass, so Run can add up the
    /// results.
    /// </summary>
    static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception ex) { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); passed = false; }
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false. A check can therefore write `return Say(reason)` to print why it
    /// failed and fail in the same statement.
    /// </summary>
    static bool Say(string why) { Console.WriteLine(why); return false; }

    public static int Run()
    {
        // Each check adds 0 or 1, so with six checks the result ranges from 0 to 6.
        int failed = 0;
        failed += Check("the shipped notes read: newest first, every one with a title, every word one the font can draw, " +
                        "and every gift a real item - 0.22 hands over the wooden roundshield, the fishing pole and 99 poor bait", () =>
        {
            // Reads the real notes from the content folder and the real item database, so this
            // check fails if the shipped data is broken.
            var notes = UpdateNotes.In(Paths.ContentRoot);
            if (notes.Count == 0) return Say("    no notes in update-notes.json");
            var database = new ItemDatabase(Paths.Items, true);
            database.Load();
            // Forge shields are not in the item database, so their ids are gathered separately and
            // count as real items too.
            var forge = ForgeSeeds.Shields().Select(s => s.Id).ToHashSet();
            foreach (var note in notes)
            {
                // A missing title is reported here. The loop below scans every text field,
                // including section headings and their points.
                if (note.Title.Length == 0) return Say($"    {note.Version} has no title");
                // Each word is uppercased before the font lookup. A character is counted as
                // undrawable when its glyph index equals a space's. The exception is the listed
                // quotes, backslash and dashes, which are allowed past that test.
                foreach (var word in new[] { note.Version, note.Title, note.Summary, note.GiftNote, note.Date }
                                         .Concat(note.Points).Concat(note.Sections.SelectMany(s => s.Points.Prepend(s.Heading))))
                    foreach (char c in word.ToUpperInvariant())
                        if (c is not (' ' or '"' or '\\' or '–' or '—' or '‘' or '’')
                            && BitmapFont.IndexOf(c) == BitmapFont.IndexOf(' '))
                            return Say($"    {note.Version}: the font cannot draw '{c}' in \"{word}\"");
                // A note with no gift contributes an empty list, so it passes the item check.
                foreach (var item in note.Gift?.Items ?? new List<QuestRewardItem>())
                    if (database.Find(item.ItemId) is null && !forge.Contains(item.ItemId))
                        return Say($"    {note.Version} gives '{item.ItemId}', which is no item");
            }
            // Builds a "count id" list in gift order and compares it as one string. A missing 0.22
            // note or gift gives an empty string and fails.
            var v22 = notes.FirstOrDefault(n => n.Version == "0.22")?.Gift;
            string given = string.Join(", ", v22?.Items.Select(i => $"{i.Count} {i.ItemId}") ?? Array.Empty<string>());
            return given == "1 wooden_roundshield, 1 fishing_pole, 99 bait_poor"
                ? true : Say($"    0.22 gives [{given}]");
        });

        // The inline JSON carries trailing commas after the last field and the last element.
        // Parsing it therefore also confirms that Parse accepts them.
        failed += Check("the notes file is forgiving: a note with no version is dropped, a version written twice keeps the first, " +
                        "a gift is clamped as the quest bench clamps one, and a file that is not a list is no notes rather than a crash", () =>
        {
            // Expected outcome: the versionless note is dropped, " 0.30 " is trimmed to "0.30",
            // the later duplicate "0.30" is dropped, and 0.29 is kept. That leaves exactly two
            // notes.
            var parsed = UpdateNotes.Parse("""
                [
                  { "title": "no version" },
                  { "version": " 0.30 ", "title": "first", "gift": { "coins": 999999999, "items": [ { "itemId": "x", "count": 5000 } ] } },
                  { "version": "0.30", "title": "second" },
                  { "version": "0.29", "title": "older", },
                ]
                """);
            if (parsed.Count != 2 || parsed[0].Version != "0.30" || parsed[0].Title != "first" || parsed[1].Version != "0.29")
                return Say($"    read [{string.Join(", ", parsed.Select(n => n.Version + ":" + n.Title))}]");
            var gift = parsed[0].Gift;
            // Coins of 999999999 must come back as 100000, and an item count of 5000 as 999.
            if (gift is null || gift.Coins != 100000 || gift.Items[0].Count != 999) return Say("    the gift was not clamped");
            // Both a lone JSON object and text that is not JSON must yield zero notes rather than
            // throw.
            return UpdateNotes.Parse("{\"version\": \"0.22\"}").Count == 0 && UpdateNotes.Parse("not json").Count == 0
                ? true : Say("    a file that is not a list read as notes");
        });

        failed += Check("a save from before the notes is shown every one, newest first; a new world is shown none; what a world has seen " +
                        "rides its save file, a save with no record of it reads as having seen nothing, and a note seen is never shown again", () =>
        {
            var keeper = new UpdateNoteKeeper();
            keeper.Use(new[] { Note("0.23"), Note("0.22") });
            // A default SaveData stands in for an old save. With nothing recorded as seen, both
            // notes wait, newest first.
            keeper.RestoreFrom(new SaveData().UpdatesSeen);
            if (keeper.Pending.Select(n => n.Version).SequenceEqual(new[] { "0.23", "0.22" }) is false)
                return Say($"    an old save is shown [{string.Join(", ", keeper.Pending.Select(n => n.Version))}]");
            // After Fresh nothing is pending. Capturing to a list and restoring into a second
            // keeper must also show nothing, so a new world's state survives a save.
            keeper.Fresh();
            if (keeper.Pending.Count != 0) return Say("    a new world is shown notes");
            var fresh = new List<string>();
            keeper.CaptureTo(fresh);
            var newWorld = new UpdateNoteKeeper();
            newWorld.Use(keeper.Notes);
            newWorld.RestoreFrom(fresh);
            if (newWorld.Pending.Count != 0) return Say($"    a new world saved and loaded is shown [{string.Join(", ", newWorld.Pending.Select(n => n.Version))}]");

            // A unique temp folder keeps parallel or repeated runs apart. The finally below
            // removes it and ignores an IOException on delete.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_notes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Restoring from an empty list makes both notes pending again. Marking the first
                // (0.23) seen should leave only 0.22.
                keeper.RestoreFrom(Array.Empty<string>());
                keeper.MarkSeen(keeper.Pending[0]);
                if (keeper.Pending.Select(n => n.Version).SequenceEqual(new[] { "0.22" }) is false)
                    return Say("    marking 0.23 seen left the wrong notes waiting");
                var path = Path.Combine(folder, "save_1.json");
                // Builds a real save through SaveSystem, so the seen list is written to and read
                // back from a file on disk.
                var saved = SaveSystem.Capture(new Player(), 0, 0, 1, 1, "Notes", Array.Empty<(ItemDefinition, Vector3)>(),
                    null, 16);
                keeper.CaptureTo(saved.UpdatesSeen);
                SaveSystem.Write(saved, path);
                var loaded = new UpdateNoteKeeper();
                loaded.Use(keeper.Notes);
                loaded.RestoreFrom(SaveSystem.Read(path)?.UpdatesSeen);
                if (loaded.Pending.Select(n => n.Version).SequenceEqual(new[] { "0.22" }) is false)
                    return Say($"    after the file, [{string.Join(", ", loaded.Pending.Select(n => n.Version))}] wait");
                // The property is removed by a case-insensitive name match, because the serialized
                // key casing may differ from the C# property name. The rewritten file then
                // imitates a save made before the notes existed.
                var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                string key = json.Select(p => p.Key).First(k => k.Equals(nameof(SaveData.UpdatesSeen), StringComparison.OrdinalIgnoreCase));
                json.Remove(key);
                File.WriteAllText(path, json.ToJsonString());
                loaded.RestoreFrom(SaveSystem.Read(path)?.UpdatesSeen);
                // With the record gone, both notes must be pending again, so the expected count is
                // 2.
                return loaded.Pending.Count == 2 ? true : Say($"    a save with no record is shown {loaded.Pending.Count} notes");
            }
            finally { try { Directory.Delete(folder, recursive: true); } catch (IOException) { } }
        });

        failed += Check("a gift lands in the bag - the shield, the pole and 99 bait in one stack - and with the bag full " +
                        "every piece of it lands at the player's feet, nothing lost", () =>
        {
            // The wooden roundshield exists only as a forge design. An item definition is built
            // from it, and its id and name are set by hand.
            var (sid, sname, _, sdesign) = ForgeSeeds.Shields().First(s => s.Id == "wooden_roundshield");
            var shield = sdesign.ToItemDefinition(); shield.Id = sid; shield.Name = sname;
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            // Counts every stack of an id across inventory slots 0 to 29. The 99 bait may
            // therefore be checked as a total, whichever slots hold it.
            static int Held(Player p, string id) => Enumerable.Range(0, 30).Select(p.Inventory.At)
                .Where(s => s?.Id == id).Sum(s => s!.Count);
            // The resolver returns the hand-built shield for its id and otherwise asks the
            // database, the same way the game hands over a gift.
            ItemDefinition? Resolved(string id) => id == shield.Id ? shield : items.Find(id);

            var gift = new QuestReward
            {
                Coins = 5,
                Items = new List<QuestRewardItem>
                {
                    new() { ItemId = shield.Id },
                    new() { ItemId = "fishing_pole" },
                    new() { ItemId = Belnozo.Items.Tackle.BaitIds[0], Count = 99 },
                },
            };
            var player = new Player();
            int coins = player.Coins;
            // Hand returns the lines it reports to the player. With 5 coins and three items, four
            // lines are expected, one of them naming the 99 bait.
            var said = UpdateGift.Hand(player, Resolved, gift);
            if (Held(player, shield.Id) != 1 || Held(player, "fishing_pole") != 1
                || Held(player, Belnozo.Items.Tackle.BaitIds[0]) != 99)
                return Say($"    the bag holds shield {Held(player, shield.Id)}, pole {Held(player, "fishing_pole")}, " +
                           $"bait {Held(player, Belnozo.Items.Tackle.BaitIds[0])}");
            if (player.Coins != coins + 5) return Say("    the coins did not reach the purse");
            if (said.Count != 4 || !said.Contains("+ 99 POOR QUALITY FISHING BAIT"))
                return Say($"    said [{string.Join(", ", said)}]");

            var packed = new Player();
            var ground = new List<ItemDefinition>();
            // Ground is pointed at a list, so anything dropped at the player's feet can be
            // counted.
            packed.Ground = ground.Add;
            int AtFeet(string id) => ground.Where(d => d.Id == id).Sum(d => d.Count);
            var pole = items.Find("fishing_pole")!;
            // Thirty poles fill the bag. An empty ground list afterwards shows that all thirty
            // fit, so every later overflow comes from the gift.
            for (int i = 0; i < 30; i++) packed.GiveOrDrop(pole.Clone());
            if (ground.Count != 0) return Say("    the fixture bag overflowed before the gift");
            UpdateGift.Hand(packed, Resolved, gift);
            // With no room, the shield, one pole and all 99 bait must each land on the ground.
            return AtFeet(shield.Id) == 1 && AtFeet("fishing_pole") == 1
                && AtFeet(Belnozo.Items.Tackle.BaitIds[0]) == 99 ? true
                : Say($"    at the feet: [{string.Join(", ", ground.Select(d => $"{d.Count} {d.Id}"))}]");
        });

        failed += Check("the popup: the button (or ENTER) hands this page's gift over and turns to the next, " +
                        "the last one closes it, ESC hands every page left over at once; a death taking it down hands nothing over", () =>
        {
            var ui = new Belnozo.Rendering.UiRenderer();
            var widgets = new Belnozo.Rendering.Widgets(ui);
            var screen = new UpdateNotesScreen(widgets);
            var taken = new List<string>();
            int finished = 0;
            screen.PageTaken += note => taken.Add(note.Version);
            screen.Finished += () => finished++;
            var notes = new[] { Note("0.23", new QuestRewardItem { ItemId = "fishing_pole" }), Note("0.22"), Note("0.21") };
            // Lays out one frame with the pointer at (-1, -1), off the screen. The button
            // rectangle read from ButtonForChecks then matches the current layout.
            void Draw()
            {
                ui.Begin(1920, 1080);
                widgets.BeginFrame(new Vector2(-1, -1));
                screen.Draw(1920, 1080);
            }

            // The resolver returns null for every id, so the screen is tested without real items.
            screen.Open(notes, _ => null);
            Draw();
            var (bx, by, bw, bh) = screen.ButtonForChecks;
            // A click at the button's centre must be answered. It must take 0.23's page and turn
            // to 0.22.
            if (widgets.Click(new Vector2(bx + bw * 0.5f, by + bh * 0.5f)) is false)
                return Say("    nothing answered a click on the button");
            if (taken.SequenceEqual(new[] { "0.23" }) is false || screen.Showing?.Version != "0.22")
                return Say($"    after the click: taken [{string.Join(", ", taken)}], showing {screen.Showing?.Version}");

            Draw();
            // TakeAll acts like ESC. It should take 0.22 and 0.21, finish once and close.
            screen.TakeAll();
            if (taken.SequenceEqual(new[] { "0.23", "0.22", "0.21" }) is false || finished != 1 || screen.IsOpen)
                return Say($"    after ESC: taken [{string.Join(", ", taken)}], finished {finished}");

            taken.Clear();
            screen.Open(notes, _ => null);
            // Close, as when a death takes the pop-up down, must take nothing. The finished count
            // must also stay at 1.
            screen.Close();
            if (taken.Count != 0 || screen.IsOpen) return Say("    closing it handed something over");
            // With a single page, Confirm takes it and finishes, so the finished count becomes 2.
            screen.Open(new[] { notes[1] }, _ => null);
            screen.Confirm();
            return taken.SequenceEqual(new[] { "0.22" }) && finished == 2 ? true : Say("    the last page did not finish");
        });

        failed += Check("the game is wired: every world finished takes the notes (a save's unseen, a new world's or a testing snapshot's none), " +
                        "every save carries what was seen, the notes are offered every frame of play, and a gift is handed over through the one door", () =>
        {
            // This check reads source files and looks for exact code fragments. Renaming or
            // reformatting those lines in the game files fails it.
            string root = SourceRoot();
            // Line endings are normalized to \n, so Body's search for a closing brace works on
            // CRLF checkouts too.
            static string S(string root, params string[] parts)
                => File.ReadAllText(Path.Combine(new[] { root }.Concat(parts).ToArray())).Replace("\r\n", "\n");
            string game = S(root, "Core", "Game.cs");
            string notes = S(root, "Core", "GameUpdateNotes.cs");
            // Each entry pairs the text to search, the exact fragment it must contain, and the
            // message printed if the fragment is missing.
            foreach (var (body, fragment, why) in new[]
            {
                (Body(game, "private void FinishWorld("), "TakeUpdateNotes(save, savePath);", "FinishWorld does not take the notes"),
                (Body(game, "private SaveData CaptureCurrentGame("), "CaptureUpdateNotes(data);", "a save does not carry what was seen"),
                (Body(game, "private void UpdateGameplay("), "OfferUpdateNotes(dt);", "the notes are never offered"),
                (notes, "if (save is null || savePath is not null && SaveSystem.IsTesting(savePath)) _updateNotes.Fresh();", "a new world or a testing snapshot is shown notes"),
                (notes, "UpdateGift.Hand(_player, _items.Find, gift)", "the gift is not handed over through UpdateGift"),
            })
                if (body.Contains(fragment, StringComparison.Ordinal) is false) return Say($"    {why}");
            return true;
        });

        return failed;
    }

    /// <summary>
    /// A note built with no items gets a null gift rather than an empty one.
    /// </summary>
    static UpdateNote Note(string version, params QuestRewardItem[] items) => new()
    {
        Version = version, Title = "Update " + version, Summary = "Something new.",
        Points = new List<string> { "A point." },
        Gift = items.Length == 0 ? null : new QuestReward { Items = items.ToList() },
    };

    /// <summary>
    /// Walks up from the build output until a folder holding Belnozo.slnx is found. If none is
    /// found, it falls back to a path relative to the working directory.
    /// </summary>
    static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Returns the text from the signature to the first closing brace indented by four spaces,
    /// taken as the end of a method body. A missing signature gives "", which makes any Contains
    /// check fail. A missing end returns the rest of the file.
    /// </summary>
    static string Body(string source, string signature)
    {
        int start = source.IndexOf(signature, StringComparison.Ordinal);
        if (start < 0) return "";
        int end = source.IndexOf("\n    }\n", start, StringComparison.Ordinal);
        return end < 0 ? source[start..] : source[start..end];
    }
}
