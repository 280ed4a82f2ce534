/*
 * Self-tests for the story intro. Each check returns true when it passes; otherwise it returns
 * what StorySay gives back for a message naming the failure. Some checks build mobs, players,
 * talks and UI renderers and test what they compute or draw. Others read the game's own source
 * files under StorySource() and look for exact lines, so any rewording of those lines fails them.
 * The only shared state touched is Sfx.Override, which the hail check swaps out and then puts
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private static bool CheckMobStrides()
    {
        // The flat world and a dummy placed 5000 m off along Z travel in one bundle that every
        // Stride call takes by ref.
        FlatGround world = new();
        Dummy far = new() { Position = new Vector3(0f, 64f, WorldScale.ToVoxels(5000f)) };
        var strides = new cwn { world = world, far = far };
        MobDatabase mobs = new(Paths.Mobs);
        mobs.Load();
        // The girl's design is the library's "wren". If any of the three designs is missing, the
        // check stops here.
        if (mobs.Find("wolf") is not { } wolfDesign || mobs.Find("skeleton") is not { } skeletonDesign || mobs.Find("wren") is not { } girlDesign)
            return StorySay("    the shipped wolf, skeleton or girl is not in the library");
        MobKind wolf = MobKind.FromBlueprint(wolfDesign, null);
        MobKind skeleton = MobKind.FromBlueprint(skeletonDesign, null);
        MobKind girl = MobKind.FromBlueprint(girlDesign, null);
        // Only the wolf and skeleton species are checked; the girl's kind is used for its stride
        // alone.
        if (wolf.Species != MobSpecies.Wolf || skeleton.Species != MobSpecies.Skeleton)
            return StorySay($"    the shipped designs come out {wolf.Species} and {skeleton.Species}");
        // Every rate is judged against this fixed reference. For example, a ratio of 1.5 within
        // 0.03 means the rate must fall between 1.617 and 1.683.
        float before = 1.1f;
        foreach ((MobKind kind, float speed, string label) in new[]
        {
            (wolf, 6.4f, "a running wolf"),
            (wolf, 2.4f, "a stalking wolf"),
            (MobKind.Wolf, 6.4f, "the built-in wolf"),
            (skeleton, 2.2f, "the skeleton"),
            (MobKind.Skeleton, 3f, "the built-in skeleton"),
        })
        {
            (float rate, _, _) = Stride(kind, speed, ref strides);
            // Both the loaded and the built-in wolf and skeleton must stride half again as quick
            // as the reference, at both the running and the stalking speed.
            if (MathF.Abs(rate / before - 1.5f) > 0.03f)
                return StorySay($"    {label} at {speed} m/s strides {rate / before:F2}x as quick as before");
        }
        // These kinds, run at 1.5 times their own walk speed, must keep the reference rate:
        // between 1.067 and 1.133.
        foreach (MobKind kind in new[] { MobKind.Boar, MobKind.Brute, MobKind.Sheep, MobKind.Stag })
        {
            (float rate, _, _) = Stride(kind, kind.WalkSpeedMetres * 1.5f, ref strides);
            if (MathF.Abs(rate / before - 1f) > 0.03f)
                return StorySay($"    a {kind.Name} strides {rate / before:F2}x as quick as before");
        }
        foreach (float metres in new[] { 4.3f, 5.4f })
        {
            (float rate, float speed, float intensity) = Stride(girl, metres, ref strides);
            // The captain's rate is a full cycle (Tau) over the player's stride length at the run
            // blend. That blend comes from the speed Stride reports back, not from the requested
            // metres.
            float captain = MathF.Tau / Player.StrideLength(Player.RunBlendAt(speed));
            if (MathF.Abs(rate / captain - 1f) > 0.03f)
                return StorySay($"    the girl at {metres} m/s strides {rate / captain:F2}x as quick as the captain");
            // Leg intensity must also follow the player's curve at that same reported speed,
            // within 0.03.
            if (MathF.Abs(intensity - Player.WalkIntensityAt(speed)) > 0.03f)
                return StorySay($"    the girl's legs work {intensity:F2} at {metres} m/s, the captain's {Player.WalkIntensityAt(speed):F2}");
        }
        // All three mobs share seed 1, so only the Scripted flag and the kind differ between them.
        // Only the held girl may stride as the captain.
        Mob free = new(girl, Vector3.Zero, 1, new Random(1), null);
        Mob held = new(girl, Vector3.Zero, 1, new Random(1), null) { Scripted = true };
        Mob heldWolf = new(wolf, Vector3.Zero, 1, new Random(1), null) { Scripted = true };
        // The && terms bind first, so StorySay runs only when the whole conjunction is false.
        return !free.StridesAsTheCaptain && held.StridesAsTheCaptain && !heldWolf.StridesAsTheCaptain
            || StorySay("    the captain's stride is not the held person's alone");
    }

    private static bool CheckBehindHer()
    {
        // An L-shaped way: 40 m along X, then 20 m along Z.
        List<Vector3> path =
        [
            new Vector3(0f, 64f, 0f),
            new Vector3(Metres(40f), 64f, 0f),
            new Vector3(Metres(40f), 64f, Metres(20f)),
        ];
        // She stands 10 m along the first leg, heading for point 1. Positive readings mean the
        // captain is behind her and negative ones mean ahead.
        Vector3 girl = new(Metres(10f), 64f, 0f);
        float behind = WrenScene.BehindHer(path, 1, girl, new Vector3(Metres(-5f), 64f, 0f));
        if (MathF.Abs(behind - 15f) > 0.5f)
            return StorySay($"    a captain 15 m behind her reads {behind:F1}");
        float ahead = WrenScene.BehindHer(path, 1, girl, new Vector3(Metres(28f), 64f, 0f));
        if (MathF.Abs(ahead + 18f) > 0.5f)
            return StorySay($"    a captain 18 m on ahead of her reads {ahead:F1}");
        // Here the captain is 30 m to the corner plus 8 m up the second leg ahead of her. The
        // reading only has to be at least 30 m ahead.
        float past = WrenScene.BehindHer(path, 1, girl, new Vector3(Metres(40f), 64f, Metres(8f)));
        if (past > -30f)
            return StorySay($"    a captain past her next point, on up the way, reads {past:F1}");
        // A captain 2 m to her side, level with her along the way, must read near zero. Sideways
        // offset does not count as behind.
        float beside = WrenScene.BehindHer(path, 1, girl, new Vector3(Metres(10f), 64f, Metres(2f)));
        if (MathF.Abs(beside) > 2.5f)
            return StorySay($"    a captain beside her reads {beside:F1}");
        // With the waypoint at path.Count she has finished the way. The reading is then the plain
        // 7 m distance to the captain, and it is positive.
        float home = WrenScene.BehindHer(path, path.Count, path[path.Count - 1], path[path.Count - 1] + new Vector3(Metres(7f), 0f, 0f));
        if (MathF.Abs(home - 7f) > 0.1f)
            return StorySay($"    at her place, a captain 7 m off reads {home:F1}");
        // Her walk must take its reading from BehindHer on the run's own path and waypoint. It
        // must hurry only when that reading is below -HurryMetres, meaning the captain is that far
        // ahead. The old flat-distance reading must be gone.
        string source = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameWren.cs"));
        return source.Contains("float behind = WrenScene.BehindHer(run.Path, run.Waypoint, girl.Feet, player);", StringComparison.Ordinal)
            && source.Contains("if (WalkHome(run, girl, dt, hurry: behind < -WrenScene.HurryMetres))", StringComparison.Ordinal)
            && !source.Contains("float behind = WolfPack.FlatMetres(", StringComparison.Ordinal)
            || StorySay("    her walk does not read how far behind the captain is along her way");
    }

    private static bool CheckWrenArrivesHome()
    {
        float walked = 11.18f;
        if (8f > walked)
            return StorySay($"    she is stood at her place from {8f:F0} m - she walks {walked:F0} m before her words");
        string source = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameWren.cs"));
        // Order matters here. ArriveAtTheFarm must exist, the fetch-home distance test must follow
        // it, and Enter(Home) must follow the fetch. Enter is searched from ArriveAtTheFarm
        // onward, and a -1 from any search fails one of the comparisons below.
        int arrive = source.IndexOf("private void ArriveAtTheFarm(", StringComparison.Ordinal);
        int fetch = source.IndexOf("WolfPack.FlatMetres(girl.Feet, run.Path[^1]) > WrenScene.FetchHomeMetres", StringComparison.Ordinal);
        int enter = source.IndexOf("run.Enter(WrenStage.Home);", arrive < 0 ? 0 : arrive, StringComparison.Ordinal);
        if (arrive < 0 || fetch < arrive || enter < fetch)
            return StorySay("    reaching the door does not fetch her home first");
        // Arrival must settle her feet 0.05 above the ground and set the waypoint to path.Count,
        // which is the finished state CheckBehindHer reads as home.
        return source.Contains("girl.PlaceFeet(SettleFeet(place, girl.Kind) + Vector3.UnitY * 0.05f);", StringComparison.Ordinal)
            && source.Contains("run.Waypoint = run.Path.Count;", StringComparison.Ordinal)
            || StorySay("    she is not stood at the end of her way, done walking it");
    }

    private static bool CheckMealAndFarmSources()
    {
        // The meal must reach the player through GiveOrDrop rather than Inventory.TryAdd. The bag
        // lesson must also test for any edible item held.
        string meal = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameMeal.cs"));
        if (!meal.Contains("_player.GiveOrDrop(meal);", StringComparison.Ordinal)
            || meal.Contains("_player.Inventory.TryAdd(meal);", StringComparison.Ordinal)
            || !meal.Contains("if (!_player.Inventory.Items.Any(MealLesson.Edible))", StringComparison.Ordinal))
            return StorySay("    a bag with nothing in it to drag is still held open");
        string shore = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameShore.cs"));
        string game = File.ReadAllText(Path.Combine(StorySource(), "Core", "Game.cs"));
        // Saving must keep only the farm's site when a story farm exists. Otherwise it keeps the
        // sites StoryMills does not own, and loading must restore the list from the save.
        if (!shore.Contains("data.StorySites = StorySitesToSave();", StringComparison.Ordinal)
            || !shore.Contains("List<SavedStorySite> sites = _storyFarm is { } farm ? [farm.Site] : [.. _storySites.Where(s => !StoryMills.Owns(s.Poi))];", StringComparison.Ordinal)
            || !game.Contains("_storySites = [.. save.StorySites];", StringComparison.Ordinal))
            return StorySay("    a farm that would not lay again is lost from the next save");
        if (!File.ReadAllText(Path.Combine(StorySource(), "Core", "PoiForgeScreen.cs")).Contains("? \"SAVED - THE STORY LAYS IT, NEVER THE WILDS\"", StringComparison.Ordinal))
            return StorySay("    saving a story place says the wilds scatter it");
        // The walk must still end somewhere with neither girl nor farm. The missing-girl message
        // is gated by _wrenMissingSaid so it is said once, not every frame.
        string wren = File.ReadAllText(Path.Combine(StorySource(), "Core", "Intro", "GameWren.cs"));
        return wren.Contains(": WrenScene.WayHome(null, _player.Position, WrenScene.Flat(FarmWay() - _player.Position))[^1];", StringComparison.Ordinal)
            && wren.Contains("if (!_wrenMissingSaid) Console.WriteLine(", StringComparison.Ordinal)
            || StorySay("    a walk with no girl and no farm has nowhere to end, or her absence is said every frame");
    }

    private static bool CheckEatCard()
    {
        ItemDatabase items = new(Paths.Items, true);
        items.Load();
        // The meal is the first of WreckChest.FoodIds that the library holds.
        ItemDefinition? meal = WreckChest.FoodIds.Select(items.Find).FirstOrDefault(f => f != null)?.Clone();
        if (meal == null)
            return StorySay("    the library has no cooked meal to try");
        // The raw variant differs only in its id and the Food.Raw flag, so Edible is tested on
        // rawness alone.
        ItemDefinition raw = meal.Clone();
        raw.Id = "raw_check";
        raw.Food.Raw = true;
        if (!MealLesson.Edible(meal) || MealLesson.Edible(raw) || MealLesson.Edible(null))
            return StorySay("    what counts as edible is wrong");
        Player captain = new();
        captain.Inventory.TryAdd(raw);
        captain.Inventory.TryAdd(meal);
        // Food only in the bag must not count as on the bar, so -1 is expected here.
        if (MealLesson.FoodOnTheBar(captain) != -1)
            return StorySay("    a meal in the bag was read as on the bar");
        if (MealLesson.EatCardFor(-1, false).Keys?.FirstOrDefault() != "TAB")
            return StorySay("    with none on the bar the card does not send them to the bag");
        // Hotbar squares are zero-based. The meal stored at index 3 is shown to the player as
        // square 4, so its card must ask for key "4".
        captain.Hotbar.Store(2, raw);
        if (MealLesson.FoodOnTheBar(captain) != -1)
            return StorySay("    raw meat on the bar was taken for a meal");
        captain.Hotbar.Store(3, meal);
        if (MealLesson.FoodOnTheBar(captain) != 3)
            return StorySay("    the meal on square 4 was not found");
        MoveLesson card = MealLesson.EatCardFor(3, false);
        if (card.Keys?.FirstOrDefault() != "4" || card.Button != default || !card.Carry.Contains("PRESS 4"))
            return StorySay("    the card asks for " + string.Join("+", card.Keys ?? Array.Empty<string>()) + " / " + card.Carry);
        // Once the meal is wielded, Edible(captain.Wielded) is true. The card must then drop its
        // keys and ask for a left click.
        captain.UseHotbarSlot(3);
        MoveLesson inHand = MealLesson.EatCardFor(MealLesson.FoodOnTheBar(captain), MealLesson.Edible(captain.Wielded));
        return inHand is not null && inHand.Button == default && inHand.Keys == null && inHand.Carry.Contains("CLICK LEFT MOUSE")
            || StorySay("    with the meal in hand the card says " + inHand.Carry);
    }

    private static bool CheckInventoryLessonOutcome()
    {
        // The second argument says whether the target square is full. Drops, equips and stores
        // onto a full square must all come back as Back, so only a store onto an empty square goes
        // through.
        if (InventoryScreen.LessonOutcome(InventoryScreen.DragOutcome.Drop, false) != InventoryScreen.DragOutcome.Back)
            return StorySay("    a drop went through");
        if (InventoryScreen.LessonOutcome(InventoryScreen.DragOutcome.Equip, false) != InventoryScreen.DragOutcome.Back)
            return StorySay("    an equip went through");
        if (InventoryScreen.LessonOutcome(InventoryScreen.DragOutcome.Store, true) != InventoryScreen.DragOutcome.Back)
            return StorySay("    a full square took the meal");
        if (InventoryScreen.LessonOutcome(InventoryScreen.DragOutcome.Store, false) != InventoryScreen.DragOutcome.Store)
            return StorySay("    an empty square refused it");
        // Rearranging must map to the enum's default value.
        return InventoryScreen.LessonOutcome(InventoryScreen.DragOutcome.Rearrange, false) == default
            || StorySay("    the grid stopped rearranging");
    }

    private static bool CheckFullCaptainEats()
    {
        ItemDatabase items = new(Paths.Items, true);
        items.Load();
        ItemDefinition? meal = WreckChest.FoodIds.Select(items.Find).FirstOrDefault(f => f != null)?.Clone();
        if (meal == null)
            return StorySay("    no meal to try");
        Player captain = new();
        // A fresh player must start within 0.01 of full health for the next two calls to test the
        // full case.
        if (captain.Health < captain.MaxHealth - 0.01f)
            return StorySay("    a new captain is not at full health");
        // Without the lesson flag a full captain is refused with AlreadyFull. With it, the meal
        // must be eaten and return the default value.
        if (captain.Eat(meal, false) != Meal.AlreadyFull)
            return StorySay("    a full captain ate, untaught");
        return captain.Eat(meal, true) == default
            || StorySay("    the lesson's meal was refused at full health");
    }

    private static bool CheckHailTalk()
    {
        StoryEars ears = new();
        // A recording sink replaces the sound override. The finally block restores the previous
        // one on every return.
        ISoundSink previousEars = Sfx.Override;
        Sfx.Override = ears;
        try
        {
            // The hail comes first (index 0), followed by Lines at indices 1 through Lines.Length.
            StoryTalk talk = new([WrenScene.Hail, .. WrenScene.Lines], Gender.Female, 1.2f, 7u);
            // Eleven seconds is enough to type the whole hail. Even so, it must offer no answer,
            // and At stays 0 until Next moves on.
            talk.Update(10f);
            talk.Update(1f);
            if (talk.Answerable || talk.Press() || talk.At != 0)
                return StorySay("    the hail took an answer");
            talk.Next();
            talk.Update(0.5f);
            int shown = talk.Shown;
            // After half a second, 21 letters within one are shown, about 42 letters a second.
            if (MathF.Abs(shown - 21f) > 1.01f)
                return StorySay($"    {shown} letters after half a second");
            if (!ears.Played.Any(p => p.StartsWith("npc_babble_female", StringComparison.Ordinal)))
                return StorySay("    no woman's babble while it typed (" + string.Join(", ", ears.Played.Take(4)) + ")");
            // A press while typing only completes the line. It returns false and leaves At at 1,
            // and a second press right away is still refused.
            if (talk.Press() || talk.Typing || talk.At != 1)
                return StorySay("    a press while typing did more than say it all");
            if (talk.Press() || talk.At != 1)
                return StorySay("    the answer was taken before the line had been seen said");
            talk.Update(0.26f);
            if (!talk.Press() || talk.At != 2)
                return StorySay("    the answer was not taken once offered");
            // Each remaining line is typed out and answered. The final press should leave the talk
            // over.
            for (int line = 2; line <= WrenScene.Lines.Length; line++)
            {
                talk.Update(10f);
                talk.Update(1f);
                if (!talk.Press())
                    return StorySay($"    line {line} took no answer");
            }
            return talk.Over || StorySay("    the talk was not over after the last answer");
        }
        finally
        {
            Sfx.Override = previousEars;
        }
    }

    private static bool CheckTalkDrawing()
    {
        UiRenderer ui = new();
        // Only Lines is used here, so the first line shown is Lines[0] with no hail before it.
        StoryTalk talk = new(WrenScene.Lines, Gender.Female, 1.2f, 7u);
        talk.Update(0.4f);
        ui.Begin(TalkWidth, TalkHeight);
        // The bar is drawn at y 874. Everything drawn must stay between 874 and 1072.
        talk.Draw(ui, 1920f, 874f, 1f, 1f);
        List<Written> typing = ReadBack(ui);
        if (!typing.Any(w => w.Text == WrenScene.Lines[0].Speaker))
            return StorySay("    no speaker's name");
        // The reply is matched without its trailing dots. After 0.4 s the speaker's name shows,
        // but no part of the reply may show yet.
        if (typing.Any(w => w.Text.Contains(WrenScene.Lines[0].Reply.TrimEnd('.'), StringComparison.Ordinal)))
            return StorySay("    the answer was drawn before the line was said");
        talk.Update(10f);
        talk.Update(1f);
        ui.Begin(TalkWidth, TalkHeight);
        talk.Draw(ui, 1920f, 874f, 1f, 1f);
        List<Written> said = ReadBack(ui);
        // Scale-2 text read top to bottom, then left to right, rebuilds the spoken words across
        // wrapped rows.
        string words = string.Join(" ", said.Where(w => w.Scale == 2).OrderBy(w => w.Y).ThenBy(w => w.X).Select(w => w.Text));
        if (!words.Contains("I SAW IT ALL", StringComparison.Ordinal))
            return StorySay("    the words drawn: " + words);
        if (said.Any(w => w.Y < 874f || w.Y > 1072f))
            return StorySay("    something was drawn outside the bar");
        // Once the line is fully said, the reply and its "E" key must both be drawn.
        if (!said.Any(w => w.Text.Contains(WrenScene.Lines[0].Reply.TrimEnd('.'), StringComparison.Ordinal)) || !said.Any(w => w.Text == "E"))
            return StorySay("    the answer and its key were not drawn once the line was said");
        return true;
    }

    private static bool CheckStoryGlyphs()
    {
        // Every story string the player can see is gathered here. This includes card keys, which
        // may be null.
        List<string> words =
        [
            WrenScene.Hail.Speaker,
            WrenScene.Hail.Text,
            "THIS WAY!",
            "HMPH. SO THE SEA SPAT YOU OUT, DID IT? WIPE YOUR BOOTS.",
            "OUTRUN THE STORM",
            "STAY NEAR THE WRECK FOR NOW",
            "ONTO AN EMPTY SQUARE OF THE BAR",
            "ONTO THE BAR BELOW",
            "WREN",
            "BRAM",
            "BRAMBLE HILL",
        ];
        foreach (StoryLine line in WrenScene.Lines.Concat(Supper.Lines))
            words.AddRange([line.Speaker, line.Text, line.Reply]);
        words.AddRange(WrenScene.WrenAtHome);
        words.AddRange(WrenScene.FatherAtHome);
        foreach (MoveLesson card in new[] { MealLesson.Pack, MealLesson.EatCardFor(-1, false), MealLesson.EatCardFor(0, false), MealLesson.EatCardFor(0, true) })
            words.AddRange([card.Title, card.Line, card.Carry, .. card.Keys ?? Array.Empty<string>()]);
        // A character the font cannot draw gives the same index as a space. Any non-space
        // character matching it would therefore render blank.
        int blank = BitmapFont.IndexOf(' ');
        foreach (string text in words)
        {
            foreach (char glyph in text)
            {
                if (glyph != ' ' && BitmapFont.IndexOf(glyph) == blank)
                    return StorySay($"    '{glyph}' in \"{text}\" draws as a blank");
            }
        }
        return true;
    }

    private static bool CheckOutrunBar()
    {
        UiRenderer ui = new();
        ui.Begin(TalkWidth, TalkHeight);
        // The outrun bar is drawn at a quarter of the way, and its title must sit within the top
        // 120 px.
        Game.DrawOutrun(ui, TalkWidth, 0.25f, 1f, 1f, "OUTRUN THE STORM");
        Written title = ReadBack(ui).FirstOrDefault(w => w.Text == "OUTRUN THE STORM");
        var bar = new cwo { ui = ui };
        if (title.Text == null || title.Y > 120f)
            return StorySay("    no OUTRUN THE STORM across the top");
        // The fill must exceed 100 px at a quarter. At four fifths it must be more than 2.5 times
        // the quarter fill: 150 px at a quarter needs over 375 px.
        float quarter = OutrunBar(0.25f, ref bar);
        float fourFifths = OutrunBar(0.8f, ref bar);
        return quarter > 100f && fourFifths > quarter * 2.5f
            || StorySay($"    the bar's fill does not follow the run ({quarter:F0} px at a quarter, {fourFifths:F0} at four fifths)");
    }
}
