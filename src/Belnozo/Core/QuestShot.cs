using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// What the quest-and-lesson screenshots are made from, of every aim
/// (-- shots): the first hour's slides and quest cards, and the outrun's
/// title, drawn alone.
/// </summary>
static class QuestShot
{
    /// <summary>
    /// Returns 0 once the image is written; an unknown moment is never an error, since it falls
    /// through to the quest cards' default clock.
    /// </summary>
    public static int Run(string moment, string path)
    {
        var ui = new UiRenderer();

        // Matched lower-cased, so "Outrun" and "OUTRUN" pick the same shot; the branches that test
        // the moment again compare ignoring case for the same reason.
        switch (moment.ToLowerInvariant())
        {
            case "outrun":
                // the storm's title, drawn alone
                ui.Begin(1920, 1080);
                Game.DrawOutrun(ui, 1920, 0.42f, 1f, 2.5f,
                    "OUTRUN THE STORM");
                return Written(ui, 1920, 1080, path);
            case "bag":
                // the first thing off the ship, full: the roll in the corner and
                // the chest at the foot of the rail
                return BagShot(ui, 1920, 1080, path);
            case "shield":
            case "shieldbox":
                // Both names share one screen; "shieldbox" is the one that also makes the drag
                // into the bar.
                return ShieldShot(ui, 1920, 1080, path, moment.Equals("shieldbox", StringComparison.OrdinalIgnoreCase));
            case "postmark":
                ui.Begin(1920, 1080);
                ui.Rect(0, 0, 1920, 540, new Vector4(0.55f, 0.72f, 0.9f, 1));       // card above
                ui.Rect(0, 540, 1920, 540, new Vector4(0.32f, 0.3f, 0.28f, 1));

                for (var mark = 0; mark < 3; mark++)
                {
                    // The three copies fade in steps of a half: alpha 1, 0.5, then 0, so the last
                    // one is drawn fully clear.
                    var markAlpha = 1f - mark * 0.5f;
                    // Columns at 30%, 50% and 70% of the width: x = 576, 960 and 1344.
                    Hud.DrawBlueprintMark(ui, 1920 * 0.3f + mark * 1920 * 0.2f, 270f, markAlpha);
                    // The same three marks again at y 810, over the darker lower half, so each
                    // mark is seen on both backgrounds.
                    Hud.DrawBlueprintMark(ui, 1920 * 0.3f + mark * 1920 * 0.2f, 810f, markAlpha);
                }
                return Written(ui, 1920, 1080, path);
            case "marks":
                // the blacksmith's marks and badges, over a card that names him
                ui.Begin(1920, 1080);
                ui.Rect(0, 0, 1920, 540, new Vector4(0.55f, 0.72f, 0.9f, 1));       // the card above
                ui.Rect(0, 540, 1920, 540, new Vector4(0.32f, 0.3f, 0.28f, 1));

                var marks = new[]
                {
                    new Items.Badge(Rendering.Icon.Weapon, Items.BadgeKind.Merchant),   // the sword and the crown…
                    new Items.Badge(Rendering.Icon.Coin, Items.BadgeKind.Merchant),     // …and what it fetches
                    new Items.Badge(Rendering.Icon.Forging, Items.BadgeKind.Teacher),   // the workshop
                    new Items.Badge(Rendering.Icon.Armour, Items.BadgeKind.Teacher),    // the chestplate to be made
                    new Items.Badge(Rendering.Icon.Jobs, Items.BadgeKind.Work),         // the coin at the end
                };

                for (var pane = 0; pane < 3; pane++)
                {
                    // As with the postmarks, the panes run at alpha 1, 0.5 and 0.
                    var paneAlpha = 1f - pane * 0.5f;
                    // Panes start 8%, 22% and 36% down the height: y about 86, 238 and 389.
                    var paneY = 1080 * (0.08f + pane * 0.14f);

                    for (var copy = 0; copy < 2; copy++)
                    {
                        // The second copy sits half the height lower (540 more), on the lower
                        // background.
                        var markY = paneY + copy * (1080 * 0.5f);
                        Hud.DrawBlueprintMark(ui, 1920 * 0.1f, markY, paneAlpha);
                        Hud.DrawBoardMark(ui, 1920 * 0.2f, markY, paneAlpha);

                        for (var slot = 0; slot < marks.Length; slot++)
                        {
                            // Five slots, 13% of the width apart, from 34%: x about 653 to 1651.
                            var slotX = 1920 * (0.34f + slot * 0.13f);
                            var badgeY = markY + 40;
                            // The badge is drawn 30 above the row; the two text lines below it sit
                            // 26 and 14 above it.
                            Hud.DrawBadge(ui, slotX, badgeY - 30, marks[slot], paneAlpha);
                            ui.TextCentred(slotX, badgeY - 26, 1,
                                new Vector4(0.62f, 0.72f, 0.85f, 1), "BLACKSMITH");
                            ui.TextCentred(slotX, badgeY - 14, 1,
                                new Vector4(1, 1, 1, 1), "WREN ASHDOWN");
                        }
                    }
                }
                return Written(ui, 1920, 1080, path);

            case "eat":
            case "bite":
                {
                    // the food lesson's one card, for both feedings
                    var card = new LessonCard();
                    // The second argument picks the card's "bite" form; the first is passed as 1
                    // in both cases.
                    card.Show(MealLesson.EatCardFor(1, moment.Equals("bite", StringComparison.OrdinalIgnoreCase)),
                        false);
                    // Each lesson card is stepped 0.6 seconds before it is drawn, so its opening
                    // has had time to play.
                    card.Update(0.6f);
                    ui.Begin(1920, 1080);
                    card.Draw(ui, 1920, 1080);
                    return Written(ui, 1920, 1080, path);
                }
            case "talk":
                {
                    // a held moment mid-talk: the hail, then Wren's lines, stepped
                    // to where they read
                    var wren = new StoryTalk([WrenScene.Hail, .. WrenScene.Lines], Items.Gender.Female, 1.2f, 7);

                    // The order counts: each Next moves one line on, so two calls land on the
                    // second line after the hail.
                    wren.Next();                 // past the title, to where she speaks
                    wren.Next();                 // past the first breath, to the second she says

                    // A long step and then a short one, so the line has run its course before it
                    // is drawn.
                    wren.Update(10f);
                    wren.Update(1f);

                    ui.Begin(1920, 1080);

                    // Black bars fill the top 118.8 and the bottom 206 pixels; the talk is drawn
                    // in the height above the lower bar.
                    var top = 118.8f;
                    var bottom = 206f;
                    ui.Rect(0, 0, 1920, top, new Vector4(0, 0, 0, 1));
                    ui.Rect(0, 1080 - bottom, 1920, bottom, new Vector4(0, 0, 0, 1));

                    wren.Draw(ui, 1920, 1080 - bottom, 1f, 1f);
                    return Written(ui, 1920, 1080, path);
                }
            case "rewards":
            case "rewardsmid":
                {
                    // the quest's cards once the quest is done, with the set's
                    // rewards added and held for a while
                    var database = new ItemDatabase(Paths.Items);
                    database.Load();

                    var quests = new QuestKeeper();
                    var cards = new QuestCards();
                    // Only Ended is wired, so the cards see the end of the quest and nothing
                    // before it.
                    quests.Ended += cards.QuestEnded;
                    quests.Start(Quests.AFullSetOfGear);

                    // Each objective is advanced for as long as it stays current, so an objective
                    // that needs several steps is still finished before the next is taken.
                    foreach (var objective in Quests.AFullSetOfGear.Objectives)
                        while (quests.Objective?.Id == objective.Id)
                            quests.Advance(objective.Id);
                    quests.Finish();

                    // Set ids the database does not know are dropped by OfType, so a missing item
                    // leaves its line off the card instead of failing.
                    cards.AddRewards(Gear.SetIds.Select(database.Find).OfType<ItemDefinition>()
                        .Select(p => "+ " + p.Name.ToUpperInvariant()));

                    const float tick = 1f / 60f;
                    // The reward is held 2.4 or 4.6 seconds; the loop runs 1.79 s plus 0.32 of
                    // that: about 2.56 s for "rewardsmid" and 3.26 s for "rewards".
                    var held = moment.Equals("rewardsmid", StringComparison.OrdinalIgnoreCase) ? 2.4f : 4.6f;

                    // Stepping in 1/60 s ticks follows the cards as frames would; the float sum
                    // can run one tick past the limit.
                    for (var moved = 0f; moved < 1.79f + held * 0.32f; moved += tick)
                        cards.Update(tick);

                    ui.Begin(1920, 1080);
                    cards.Draw(ui, 1920, 1080, 32f, null);
                    return Written(ui, 1920, 1080, path);
                }
            case "complete":
                {
                    // a quest end to end, the objectives ticked
                    var quests = new QuestKeeper();
                    var cards = new QuestCards();
                    quests.Started += cards.QuestStarted;
                    quests.ObjectiveGiven += cards.ObjectiveGiven;
                    quests.ObjectiveDone += cards.ObjectiveDone;
                    quests.Ended += cards.QuestEnded;

                    quests.Start(Quests.Shipwrecked);
                    // The start card is given 30 seconds to play out before the objectives are
                    // ticked.
                    cards.Update(30);

                    foreach (var objective in Quests.Shipwrecked.Objectives)
                        while (quests.Objective?.Id == objective.Id)
                            quests.Advance(objective.Id);
                    quests.Finish();

                    const float tick = 1f / 60f;
                    // Runs about 2.3 seconds of 1/60 s ticks after the finish.
                    for (var moved = 0f; moved < 2.3000002f; moved += (float)tick)
                        cards.Update((float)tick);
                    ui.Begin(1920, 1080);
                    cards.Draw(ui, 1920, 1080, 32f, null);
                    return Written(ui, 1920, 1080, path);
                }
            default:
                {
                    // The fight lessons are named only here; any other moment falls through to the
                    // Shipwrecked cards.
                    if (moment.ToLowerInvariant() is "block" or "attack" or "dodge")
                    {
                        // a fight lesson's coach card
                        var coach = new LessonCard();
                        coach.Show(moment.ToLowerInvariant() switch
                        {
                            "block" => Lessons.Block,
                            "attack" => Lessons.Attack,
                            _ => Lessons.Dodge,
                        }, true);
                        coach.Update(0.6f);
                        ui.Begin(1920, 1080);
                        coach.Draw(ui, 1920, 1080);
                        Rendering.UiShot.Write(ui, 1920, 1080, path);
                        Console.WriteLine($"Wrote {path}.");
                        return 0;
                    }
                    var quests = new QuestKeeper();
                    var cards = new QuestCards();
                    quests.Started += cards.QuestStarted;
                    quests.ObjectiveGiven += cards.ObjectiveGiven;
                    quests.ObjectiveDone += cards.ObjectiveDone;

                    quests.Start(Quests.Shipwrecked);

                    // Seconds of card time since the quest start; any unknown moment takes 2.2,
                    // the same as "held".
                    var clock = moment.ToLowerInvariant() switch
                    {
                        "stamp" => 0.908f,                        // the next heading's stamp, landing
                        "held" => 2.2f,                           // the heading, before the stamp lands
                        // the first task mid-catch
                        "arrive" => 3.84f,
                        "corner" or "done" => 9.54f,
                        _ => 2.2f,
                    };

                    const float tick = 1f / 60f;
                    for (var moved = 0f; moved < clock; moved += (float)tick)
                        cards.Update((float)tick);

                    // "done" shares the 9.54 s clock with "corner", then completes the chest task
                    // and gives it 0.4 seconds more.
                    if (moment.Equals("done", StringComparison.OrdinalIgnoreCase))
                    {
                        quests.Complete("loot_the_chest");
                        cards.Update(0.4f);
                    }

                    ui.Begin(1920, 1080);
                    cards.Draw(ui, 1920, 1080, 32f, "9 M AWAY");
                    Rendering.UiShot.Write(ui, 1920, 1080, path);
                    Console.WriteLine($"Wrote {path}.");
                    return 0;
                }
        }
    }

    static int Written(UiRenderer ui, int width, int height, string path)
    {
        Rendering.UiShot.Write(ui, width, height, path);
        Console.WriteLine($"Wrote {path}.");
        return 0;
    }

    // the bag as the food lesson opens it: the wreck chest's contents stowed, the
    // sword in the bar's first slot and in the hand, and the coach's card
    static int BagShot(UiRenderer ui, int width, int height, string path)
    {
        var database = new ItemDatabase(Paths.Items);
        database.Load();

        var player = new Player();
        var chest = Belnozo.Core.Intro.WreckChest.Contents(database);
        // FirstOrDefault, so a chest without this sword still gives a shot, only with an empty
        // hand.
        var sword = chest.FirstOrDefault(i => i.Id == "forged_sword_3");

        // the hand it comes out of, in the bar the second lesson teaches
        if (sword != null && player.Inventory.TryAdd(sword) && player.Hotbar.Store(0, sword))
            player.UseHotbarSlot(0);

        // then everything else that came off it, all stowed
        foreach (var item in chest.Where(i => i != sword && !Coins.Is(i.Id))) player.Inventory.TryAdd(item);

        var lesson = new LessonCard();
        lesson.Show(MealLesson.Pack, false);
        lesson.Update(0.6f);

        var shot = new InventoryScreen(new Widgets(ui));
        shot.BeginFoodLesson(lesson);
        shot.Update(0.95f);

        ui.Begin(width, height);
        shot.Draw(width, height, player);
        return Written(ui, width, height, path);
    }

    // the shield screen, before the drag, or with the shield dropped once into the bar
    static int ShieldShot(UiRenderer ui, int width, int height, string path, bool box)
    {
        var database = new ItemDatabase(Paths.Items);
        database.Load();

        var player = new Player();
        var chest = Belnozo.Core.Intro.WreckChest.Contents(database);
        // First, unlike the bag shot: this shot throws if either item is not in the chest.
        var sword = chest.First(i => i.Id == "forged_sword_3");
        var shield = chest.First(i => i.Id == "wooden_roundshield");

        if (player.Inventory.TryAdd(sword) && player.Hotbar.Store(0, sword))
            player.UseHotbarSlot(0);

        foreach (var item in chest.Where(i => i != sword && !Coins.Is(i.Id))) player.Inventory.TryAdd(item);

        var lesson = new LessonCard();
        lesson.Show(Belnozo.Core.Intro.ShieldLesson.CardFor(box), false);
        lesson.Update(0.6f);

        var shot = new InventoryScreen(new Widgets(ui));
        shot.BeginShieldLesson(lesson);
        // The drag shot is stepped 0.4 seconds instead of 0.95.
        shot.Update(box ? 0.4f : 0.95f);

        if (box)
        {
            // the drag of the shield from its square to the bar's first slot
            ui.Begin(width, height);
            // A first draw, so the screen knows where its squares and the bar lie before their
            // centres are asked for.
            shot.Draw(width, height, player);

            // The drag is made only when both centres are known; otherwise the shot is drawn with
            // no drag.
            if (shot.SquareCentre(player.Inventory.IndexOf(shield)) is { } from &&
                shot.BarCentre(0) is { } to)
            {
                shot.OnPointerDown(from, player);
                shot.OnPointerMove(to);
                shot.OnPointerUp(to, player);
            }
        }

        // Begin again, so the frame written is the one after the drop.
        ui.Begin(width, height);
        shot.Draw(width, height, player);
        return Written(ui, width, height, path);
    }
}
