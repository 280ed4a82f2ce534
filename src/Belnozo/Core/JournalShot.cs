/*
 * Renders one journal, quest-editor or toast screen into an image file at path, chosen by page
 * with an optional "@WIDTHxHEIGHT" suffix. Run builds a fixed achievement state: two counters, at
 * most one boss and nine earned entries. It then either drives a QuestForgeScreen through scripted
 * clicks and typing, shows one achievement toast, or hands journal pages to Scene. Scripted steps
 * read back the text drawn in the previous frame to find click targets, so each click needs a Draw
 * before it and a new frame plus Draw after it. Scene returns a draw callback and a view reader
 * rather than drawing, and Run begins the frame before calling it.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using System.Numerics;

namespace Belnozo.Core;

internal static class JournalShot
{
    /// <summary>
    /// The only value returned is 0; a text lookup through First that finds nothing, or a missing
    /// town-needs directory, throws instead, and then no image is written.
    /// </summary>
    public static int Run(string page, string path)
    {
        int width = 1920; var height = 1080;
        // Exactly one '@' followed by two integers around an 'x' sets the size and strips the
        // suffix: "quests@1280x720" gives page "quests" at 1280 by 720. A malformed suffix such as
        // "quests@big" keeps the 1920x1080 defaults and the whole string, which matches no name
        // here or in Scene and ends on the achievements page.
        var split = page.Split('@');
        if (split.Length == 2 && split[1].Split('x') is { Length: 2 } size &&
            int.TryParse(size[0], out var asked) && int.TryParse(size[1], out var tall))
        { page = split[0]; width = asked; height = tall; }
        // Scene repeats this reset and its own achievement setup, so journal pages do not use the
        // keeper built here.
        WorldRings.Reset();
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        // This book feeds every quest-editor case and the toast reward lookup below.
        var book = AchievementBook.In(Paths.TownNeeds); book.Load();
        var keeper = new AchievementKeeper(book);
        var player = new Player();
        // Seeds 212 kills, 7 furniture and the first boss found in the keeper's dungeons; Take(1)
        // gives an empty list when there is none.
        keeper.RestoreFrom(Array.Empty<string>(),
            new Dictionary<string, int> { ["kills"] = 212, ["furniture"] = 7 },
            [.. Achievements.BossesIn(keeper.Dungeons()).Take(1).Select(boss => boss.Key)]);
        keeper.Watch(player, null, false, false);
        // Nine entries, covering weapon kills, crafting, learning and riding, are earned for the
        // player with one Earn call each.
        foreach (var earned in new[] { Achievements.KillWith(Archetype.Sword), Achievements.KillWith(Archetype.Axe), Achievements.Craft(Archetype.Sword), "craft.furniture", Achievements.CraftWith(ForgeMaterial.Brass),
            Achievements.Learn(GearUse.Wield, 1), Achievements.Learn(GearUse.Wield, 2), Achievements.Learn(GearUse.Wear, 1), Achievements.Ride(VehicleKind.Balloon) })
            keeper.Earn(earned, player);
        // Starts a fresh UI frame at the chosen size and a widget frame with the pointer at (-1,
        // -1), left of and above the frame origin.
        void once()
        {
            ui.Begin(width, height);
            widgets.BeginFrame(new Vector2(-1f, -1f));
        }
        // Cases match in lower case, but the questpick test below compares the original spelling,
        // so "QuestPick" takes the questpay path.
        switch (page.ToLowerInvariant())
        {
            case "bench":
                {
                    var needs = new TownNeedDatabase(Paths.TownNeeds);
                    // Needs load only when the folder holds at least one .json file;
                    // Directory.EnumerateFiles throws if the folder itself is missing.
                    if (Directory.EnumerateFiles(Paths.TownNeeds, "*.json").Any()) needs.Load();
                    var forge = new QuestForgeScreen(widgets, needs, book, null, null);
                    forge.Open();
                    once();
                    forge.Draw(width, height);
                    // The click lands at a fixed offset from GmTools.LibX and GmTools.SearchY
                    // after a first frame, and the second frame and Draw let the image show the
                    // state after it.
                    widgets.Click(new Vector2(GmTools.LibX + 315f, GmTools.SearchY + 12f), false);
                    once();
                    forge.Draw(width, height);
                    break;
                }
            case "questpay":
            case "questpick":
                {
                    var needs = new TownNeedDatabase(Paths.TownNeeds);
                    if (Directory.EnumerateFiles(Paths.TownNeeds, "*.json").Any()) needs.Load();
                    // Unlike bench, these pages pass reward and item data to the forge screen.
                    var rewards = QuestRewardBook.In(Paths.TownNeeds); rewards.Load();
                    var items = new ItemDatabase(Paths.Items, true); items.Load();
                    var forge = new QuestForgeScreen(widgets, needs, book, rewards, items);
                    forge.Open();
                    once();
                    forge.Draw(width, height);
                    // Same pattern as bench, with an x offset of 210 instead of 315.
                    widgets.Click(new Vector2(GmTools.LibX + 210f, GmTools.SearchY + 12f), false);
                    once();
                    forge.Draw(width, height);
                    // Takes the first drawn bandit-raid title left of LibX + 420 from the last
                    // frame's text; First throws if none was drawn there.
                    var raid = PhysicsSelfTest.ReadBack(ui)
                        .First(written => written.Text == Quests.BanditRaid.Title && written.X < GmTools.LibX + 420f);
                    // Clicks 4 px right of and below the recorded text position.
                    widgets.Click(new Vector2(raid.X + 4f, raid.Y + 4f), false);
                    once();
                    forge.Draw(width, height);
                    if (page == "questpick")
                    {
                        // Only questpick presses the add-item label, types "wolf" one character at
                        // a time and draws a final frame.
                        var add = PhysicsSelfTest.ReadBack(ui).First(written => written.Text == "+ ADD AN ITEM");
                        widgets.Click(new Vector2(add.X + 4f, add.Y + 4f), false);
                        foreach (var letter in "wolf") forge.OnCharacter(letter);
                        once();
                        forge.Draw(width, height);
                    }
                    break;
                }
            case "playxp":
                {
                    var needs = new TownNeedDatabase(Paths.TownNeeds);
                    if (Directory.EnumerateFiles(Paths.TownNeeds, "*.json").Any()) needs.Load();
                    var rewards = QuestRewardBook.In(Paths.TownNeeds); rewards.Load();
                    var clearing = AreaClearingBook.In(Paths.TownNeeds); clearing.Load();
                    var xp = PlayXpBook.In(Paths.TownNeeds); xp.Load();
                    // Clearing and XP books go in through property setters, and items stay null.
                    var forge = new QuestForgeScreen(widgets, needs, book, rewards, null) { ClearingBook = clearing, XpBook = xp };
                    forge.Open();
                    once();
                    forge.Draw(width, height);
                    // Finds the "PLAY XP" label from the first frame, clicks it and redraws.
                    var tab = PhysicsSelfTest.ReadBack(ui).First(written => written.Text == "PLAY XP");
                    widgets.Click(new Vector2(tab.X + 4f, tab.Y + 4f), false);
                    once();
                    forge.Draw(width, height);
                    break;
                }
            case "card":
                {
                    var toasts = new AchievementToasts();
                    var mayor = Achievements.Find("town.mayor");
                    // Shows the "town.mayor" toast with its reward and advances it by 1 before the
                    // single frame is drawn.
                    toasts.Show(mayor, book.RewardFor(mayor));
                    toasts.Update(1f);
                    once();
                    toasts.Draw(ui, width);
                    break;
                }
            default:
                {
                    // Every other name, unknown ones included, goes to Scene.
                    var scene = Scene(widgets, page);
                    once();
                    scene.Draw(width, height);
                    break;
                }
        }
        // Writes whatever the UI holds after the last frame, at the parsed size.
        UiShot.Write(ui, width, height, path);
        Console.WriteLine($"Wrote {path}.");
        return 0;
    }

    /// <summary>
    /// Builds the journal for page and returns it undrawn; the caller must begin a frame before
    /// calling Draw.
    /// </summary>
    internal static JournalScene Scene(Widgets widgets, string page)
    {
        WorldRings.Reset();
        var book = AchievementBook.In(Paths.TownNeeds); book.Load();
        var keeper = new AchievementKeeper(book);
        var player = new Player();
        keeper.RestoreFrom(Array.Empty<string>(),
            new Dictionary<string, int> { ["kills"] = 212, ["furniture"] = 7 },
            [.. Achievements.BossesIn(keeper.Dungeons()).Take(1).Select(boss => boss.Key)]);
        keeper.Watch(player, null, false, false);
        foreach (var earned in new[] { Achievements.KillWith(Archetype.Sword), Achievements.KillWith(Archetype.Axe), Achievements.Craft(Archetype.Sword), "craft.furniture", Achievements.CraftWith(ForgeMaterial.Brass),
            Achievements.Learn(GearUse.Wield, 1), Achievements.Learn(GearUse.Wield, 2), Achievements.Learn(GearUse.Wear, 1), Achievements.Ride(VehicleKind.Balloon) })
            keeper.Earn(earned, player);
        var assets = new AssetDatabase(Paths.AssetDesigns); assets.Load();
        // The loaded designs go into the static ItemIcon.Pieces before the journal draws any
        // icons.
        ItemIcon.Pieces = assets;
        var items = new ItemDatabase(Paths.Items, true); items.Load();
        // Names starting with "found" in any case get a shelf at a new temp path named with a
        // fresh GUID and left unloaded, so Paths.PlayerItems is not read; others load the saved
        // shelf.
        var found = page.StartsWith("found", StringComparison.OrdinalIgnoreCase);
        var shelf = new ItemDatabase(found ? Path.Combine(Path.GetTempPath(), "belnozo_journalshot_" + Guid.NewGuid().ToString("N")) : Paths.PlayerItems, false);
        if (!found) shelf.Load();
        var journal = new JournalScreen(widgets);
        // Shipwrecked is started and finished for every page, before any page-specific quest
        // changes.
        var quests = new QuestKeeper();
        quests.Start(Quests.Shipwrecked);
        quests.Finish();
        System.Nullable<Vector3> nextAt = null;
        var boards = new TownBoardKeeper(new VoxelWorld(null!, 4242), new TownNeedDatabase(Paths.TownNeeds));
        var jobs = new JobsScreen(widgets);
        switch (page.ToLowerInvariant())
        {
            case "collections":
                journal.Show(JournalScreen.Page.Collections);
                break;
            case "found":
            case "found-armour":
                {
                    // Only the "-armour" name switches to helmets; plain "found" uses swords.
                    var armourRow = page.EndsWith("armour", StringComparison.OrdinalIgnoreCase);
                    var kind = armourRow ? BlueprintKind.Helmet : BlueprintKind.Sword;
                    // Grants up to four eligible level-1 designs; the second is selected only when
                    // at least two exist, so zero or one leaves just the kind chosen.
                    var teaching = Blueprints.Eligible(items.All, kind, 1).Take(4).ToList();
                    foreach (var design in teaching) Blueprints.Grant(shelf, design);
                    journal.Show(JournalScreen.Page.Collections); journal.ChooseKindForChecks(kind);
                    if (teaching.Count > 1) journal.ChooseDesignForChecks(teaching[1].Id);
                    break;
                }
            case "collections-armour":
                journal.Show(JournalScreen.Page.Collections);
                journal.ChooseKindForChecks(BlueprintKind.Helmet);
                break;
            case "quests":
                quests.Start(Quests.BackOnYourFeet);
                // Twelve harvest_flax advances on BackOnYourFeet, the quest just started.
                for (var step = 0; step < 12; step++) quests.Advance("harvest_flax");
                journal.Show(JournalScreen.Page.Quests);
                break;
            case "shipwrecked":
                journal.Show(JournalScreen.Page.Quests);
                journal.ChooseQuestForChecks(Quests.Shipwrecked.Id);
                break;
            case "done":
                // Starts and finishes each of the first six quests except Shipwrecked, which is
                // already finished, then selects the last of those six; Last throws if Quests.All
                // is empty.
                foreach (var finished in Quests.All.Take(6).Where(q => q.Id != Quests.Shipwrecked.Id))
                { quests.Start(finished); quests.Finish(); }
                journal.Show(JournalScreen.Page.Quests);
                journal.ChooseQuestForChecks(Quests.All.Take(6).Last().Id);
                break;
            case "next":
                journal.Show(JournalScreen.Page.Quests);
                // Places the next-target point 140 units along x, converted by
                // WorldScale.ToVoxels; every other page passes null.
                nextAt = new Vector3(WorldScale.ToVoxels(140f), 0f, 0f);
                break;
            case "townboard":
                journal.Show(JournalScreen.Page.TownBoard);
                break;
            default:
                journal.Show(JournalScreen.Page.Achievements);
                break;
        }
        // "end" and "spear" reach the switch's default, so the achievements page is already
        // showing; "end" then selects milestone.bosses and scrolls by -1000.
        if (page.Equals("end", StringComparison.OrdinalIgnoreCase))
        {
            journal.ChooseForChecks("milestone.bosses");
            journal.OnScroll(-1000f);
        }
        if (page.Equals("spear", StringComparison.OrdinalIgnoreCase))
            journal.ChooseForChecks(Achievements.KillWith(Archetype.Spear));
        journal.Spin = 0.9f;
        // Draw closes over the objects built here, so each call draws the same state; Views reads
        // journal.Views at call time, not at build time.
        return new JournalScene(
            (width, height) =>
            {
                journal.Draw(width, height, keeper, items.All, shelf, quests, nextAt, Vector3.Zero, jobs, boards, player);
                // The player tabs are drawn after the journal with Journal active and callbacks
                // that do nothing.
                PlayerChrome.DrawTabs(widgets, width, PlayerTab.Journal, "", _ => { }, () => { });
            },
            () => journal.Views);
    }

    /// <summary>
    /// Pairs the deferred draw, which takes width and height, with a reader for the journal's
    /// counter views.
    /// </summary>
    internal sealed record JournalScene(Action<int, int> Draw,
        Func<IReadOnlyList<TradeScreen.CounterView>> Views);
}
