using System.Numerics;
using System.Text.Json;
using Silk.NET.Input;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Core.StoryBot;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>Opens the bag to put better gear on when standing in a peaceful place.</summary>
    private bool BotWearWhenReady(BotBrain bot)
    {
        // A pending gear check shortens the retry wait from twenty seconds to four and narrows the
        // threat test below to close enemies and fresh hits.
        var gearCheck = bot.GearCheckNow;
        if (_screen != Screen.None || bot.Clock - bot.WearTriedAt < (gearCheck ? 4 : 20)
            || _player.Hotbar.SelectedIndex < 0)
        {
            return false;
        }
        // a gear check waits out enemies close by and a hit that just landed; otherwise
        // anything hostile in the wider reach puts it off
        if (gearCheck
            ? BotHostile(BotV(5)) is not null || bot.Clock - bot.HitTakenAt < 3
            : BotHostile(BotV(SkippedSettleSeconds)) is not null)
        {
            return false;
        }
        // name the gear first: the hand and the weapons in the bag (at most every
        // minute and a half)
        if (bot.Clock - bot.GearSaidAt > 90)
        {
            bot.GearSaidAt = bot.Clock;
            var weapons = Enumerable.Range(0, 24)
                .Select(i => _player.Inventory.At(i)).Where(i => i?.Category == ItemCategory.Weapon)
                .Select(i => $"{i!.Id} {BotGearScore(i!):F1}{(GearTier.Allows(_player, i!) ? "" : " (not allowed)")}");
            var hand = _player.Equipment.Get(EquipSlot.MainHand);
            BotLog("gear: main hand " + (hand is null ? "nothing"
                : $"{hand.Id} {BotGearScore(hand):F1} ({BotBlow(hand)})") + "; weapons in the bag: "
                + string.Join(", ", weapons));
        }
        // The bag only opens when something wearable beats what is worn; with nothing better this
        // returns false and leaves the gear-check flag set for the next call.
        var better = BotWearable();
        if (better is null)
        {
            return false;
        }
        // Clearing the check and stamping the try time here keeps the next attempt at least four
        // or twenty seconds away even if this one fails.
        bot.GearCheckNow = false;
        bot.WearTriedAt = bot.Clock; bot.WearTries++; bot.WearOn = true; bot.WearStep = 0;
        // Tab opens the bag; BotWear then does the clicks, starting from step 0 with the square
        // pick.
        bot.Want.Taps.Add(Key.Tab);
        BotLog($"better gear in the bag ({better.Value.Item.Id}: {BotGearScore(better.Value.Item):F1}"
            + $" against {(_player.Equipment.Get(better.Value.Item.Slot) is { } worn ? $"{BotGearScore(worn):F1}" : "nothing")} worn)"
            + " - opening the bag to put it on");
        return true;
    }

    /// <summary>Puts the better gear the bag holds on, a click at a time: the item's square
    /// first, then the EQUIP button, logging the swap and the armour worn before it. Once
    /// nothing better is left, says what is worn and closes the bag.</summary>
    private void BotWear(BotBrain bot, double age)
    {
        // The first 0.8 seconds let the bag screen draw, and 1.3 seconds between clicks lets each
        // click land before the next one reads the layout.
        if (age < 0.8 || bot.Clock - bot.ClickAt < 1.3)
        {
            return;
        }
        var better = BotWearable();
        if (better is null)
        {
            // Nothing better is left, so the wear run ends here; the armour total is logged
            // against the value saved before the first swap.
            bot.WearOn = false;
            BotLog($"GEAR: the armour worn is {_player.Equipment.Totals[StatKind.Armour]:F1} now"
                + (bot.WearArmourBefore >= 0 ? $" (it was {bot.WearArmourBefore:F1} before the swaps)" : ""));
            // -1 marks "no swap yet", so the next run's summary leaves out the before value.
            bot.WearArmourBefore = -1f;
            var hand = _player.Equipment.Get(EquipSlot.MainHand);
            BotLog("the bag: nothing left to put on; worn now "
                + string.Join(", ", _player.Equipment.Worn.Select(w => w.Item.Id))
                + "; in the hand " + (hand is null ? "nothing" : $"{hand.Id}, damage per blow {BotBlow(hand)}"));
            // Escape closes the bag, at most one tap every half second while this keeps being
            // called.
            BotTapEvery(bot, Key.Escape, 0.5);
            return;
        }
        var (square, def) = better.Value;
        if (bot.WearStep == 0)
        {
            // A null centre means the square is not on the drawn layout yet; after four seconds
            // the bag is closed rather than waited on for ever.
            if (_inventory.SquareCentre(square) is not { } picked)
            {
                if (age > 4)
                {
                    BotTapEvery(bot, Key.Escape, 1.0);
                }
                return;
            }
            bot.ClickAt = bot.Clock;
            // Step 1 means the item is picked and the EQUIP button should show in LastButtons on a
            // later call.
            bot.WearStep = 1;
            BotLog($"the bag: picking {def.Id} in square {square}");
            BotClick(picked);
            return;
        }
        // LastButtons holds the buttons of the last frame drawn; without an EQUIP among them the
        // step falls back to 0 and the square is picked again.
        foreach (var (label, at) in bot.LastButtons)
        {
            if (label == "EQUIP")
            {
                bot.ClickAt = bot.Clock;
                bot.WearStep = 0;
                // The item is counted before the click, so every press is tallied per item id
                // whether or not the swap takes.
                bot.WearFailed[def.Id] = bot.WearFailed.GetValueOrDefault(def.Id) + 1;
                BotLog($"GEAR SWAP ({def.Slot}): {_player.Equipment.Get(def.Slot)?.Id ?? "nothing"} -> {def.Id}"
                    + $"; the armour worn is {_player.Equipment.Totals[StatKind.Armour]:F1} before");
                // Read before the click, so the closing summary compares against the armour as it
                // stood before the swaps.
                bot.WearArmourBefore = _player.Equipment.Totals[StatKind.Armour];
                var worn = _player.Equipment.Get(def.Slot);
                BotLog($"the bag: pressing EQUIP for {def.Id} (worth {BotGearScore(def):F1} against "
                    + (worn is null ? "nothing worn" : $"{BotGearScore(worn):F1} worn") + ")"
                    + (def.Category == ItemCategory.Weapon
                        ? " - damage per blow " + BotBlow(def) + " against "
                          + (_player.Equipment.Get(def.Slot) is { } held ? BotBlow(held) : "none")
                        : ""));
                BotClick(at);
                return;
            }
        }
        bot.WearStep = 0;
    }

    /// <summary>Drags the shield in the bag onto the sword for the shield lesson, then presses
    /// COMBINE in the box the drag opens.</summary>
    /// <param name="age">Seconds into the current frame of actions, to wait out the UI's warm-up.</param>
    private void BotShieldLesson(BotBrain bot, double age)
    {
        Vector2? CentreOf(ItemDefinition item)
        {
            var index = _player.Inventory.IndexOf(item);
            if (index < 0)
            {
                return null;
            }
            // Indices from 24 up are reserve slots drawn on the bar, so index 24 maps to bar
            // square 0; lower indices are bag squares.
            return Inventory.IsReserve(index) ? _inventory.BarCentre(index - 24) : _inventory.SquareCentre(index);
        }
        // Clicks sent before the screen has settled can land on a layout that is not drawn yet.
        if (age < 1) // let the inventory screen finish opening
        {
            return;
        }
        if (_inventory.CombineBox is not null)
        {
            // the drag opened the combine box: press its button, never twice in a row
            if (bot.Clock - bot.ClickAt < 1.3)
            {
                return;
            }
            foreach (var (label, at) in bot.LastButtons)
            {
                if (label == "COMBINE")
                {
                    bot.ClickAt = bot.Clock; BotLog($"the shield lesson: pressing '{label}'"); BotClick(at); return;
                }
            }
            return;
        }
        // A drag needs time to open the combine box; 2.4 seconds between drags keeps a second drag
        // from starting over a box about to appear.
        if (bot.Clock - bot.DragAt < 2.4)
        {
            return;
        }
        if (ShieldLesson.CoupleOf(_player) is not (var sword, var shield)
            || CentreOf(shield) is not { } from
            || CentreOf(sword) is not { } to)
        {
            // Stamping DragAt here also holds off new drags for the 2.4 seconds above.
            if (age > 4 && bot.Clock - bot.DragAt > 4) // say so, at most every four seconds
            {
                bot.DragAt = bot.Clock; BotLog("the shield lesson: no shield or no sword to drag found on the bag's layout");
            }
            return;
        }
        bot.DragAt = bot.Clock;
        BotLog($"drag: the shield ({shield.Id}) in bag square "
            + $"{_player.Inventory.IndexOf(shield)} onto the sword ({sword.Id}) in square {_player.Inventory.IndexOf(sword)}");
        BotDrag(from, to);
    }

    /// <summary>Drags the first meal in the bag onto the first empty bar square; while the
    /// shield lesson is on, hands over to it instead.</summary>
    private void BotBagLesson(BotBrain bot, double age)
    {
        var shield = _shield;
        // While the shield stage is Bag, the shield drag runs instead of the meal drag.
        if (shield is not null && shield.Stage == ShieldStage.Bag) // the shield rules outrank the pouch one
        {
            BotShieldLesson(bot, age);
            return;
        }
        if (age < 1 || bot.Clock - bot.DragAt < 2.2)
        {
            return;
        }
        var meal = -1;
        // Only bag squares 0 to 23 are searched, and the first edible one wins; the loop stops
        // once one is found.
        for (var i = 0; i < 24 && meal < 0; i++)
        {
            if (MealLesson.Edible(_player.Inventory.At(i)))
            {
                meal = i;
            }
        }
        var blankBar = -1;
        // Bar squares 0 to 5 are searched; -1 is left when the bar is full.
        for (var i = 0; i < 6 && blankBar < 0; i++)
        {
            if (_player.Hotbar[i] is null)
            {
                blankBar = i;
            }
        }
        // A -1 from either search yields no centre, so a missing meal or a full bar ends up here.
        if (_inventory.SquareCentre(meal) is not { } from || _inventory.BarCentre(blankBar) is not { } to)
        {
            if (age > 4)
            {
                BotLog($"the food lesson: no meal square ({meal}) or empty bar square ({blankBar}) found on the bag's layout");
            }
            return;
        }
        bot.DragAt = bot.Clock;
        // The log shows bar squares counted from 1, so bar index 0 is logged as square 1.
        BotLog($"drag: the meal in bag square {meal} to bar square {blankBar + 1}");
        BotDrag(from, to);
    }

    /// <summary>Works the oven lesson on the oven screen, a drag at a time: the wood into the
    /// fuel zone, the raw meat into the raw zone, the cooked meat out. While the meat cooks
    /// there is nothing to do.</summary>
    private void BotOvenLesson(BotBrain bot, double age)
    {
        if (age < 1 || bot.Clock - bot.DragAt < 2.2)
        {
            return;
        }
        // The oven on screen comes first; with none showing, the first oven the player keeps
        // stands in for the step check.
        var oven = _ovenScreen.Showing ?? _player.Ovens.Values.FirstOrDefault();
        if (oven is null) // no oven yet - nothing to put in it
        {
            return;
        }
        // The step is read afresh each call, so each drag moves the lesson on by one: wood, then
        // raw meat, then taking the cooked meat out.
        var step = OvenScreen.StepOf(oven, Supper.RawId, Supper.CookedId);
        Vector2? from;
        Vector2 to;
        switch (step)
        {
            case OvenScreen.LessonStep.Wood:
                from = _ovenScreen.WoodTileCentreForChecks;
                to = _ovenScreen.ZoneCentreForChecks(OvenScreen.Carry.Wood);
                break;
            case OvenScreen.LessonStep.Meat:
                from = _ovenScreen.TileCentreForChecks(OvenScreen.Carry.Raw, Supper.RawId);
                to = _ovenScreen.ZoneCentreForChecks(OvenScreen.Carry.Raw);
                break;
            case OvenScreen.LessonStep.Take:
                from = _ovenScreen.TileCentreForChecks(OvenScreen.Carry.Done, Supper.CookedId);
                to = _ovenScreen.ZoneCentreForChecks(OvenScreen.Carry.Done);
                break;
            // Any other step is the cooking wait; only the status line changes.
            default:
                bot.LastDoing = "the oven lesson - the meat is cooking";
                return;
        }
        if (from is not { } f) // the screen did not draw this layout
        {
            if (age > 4 && bot.Clock - bot.DragAt > 4)
            {
                bot.DragAt = bot.Clock;
                BotLog($"the oven lesson ({step}): nothing to pick up on the screen's layout");
            }
            return;
        }
        bot.DragAt = bot.Clock;
        var shown = _ovenScreen.Showing;
        BotLog($"drag: oven lesson step {step} (the player keeps {_player.Ovens.Count} oven(s):"
            + $" {string.Join(", ", _player.Ovens.Select(o => $"{o.Key} fuel {o.Value.FuelSeconds:F0} s, tray {o.Value.Tray.Count}"))}"
            + "; the screen shows "
            + (shown is null ? "none"
                : (KitchenRules.PlaceOf(_player, shown) ?? "an oven the player does not keep")
                    + $" fuel {shown.FuelSeconds:F0} s")
            + ")");
        BotDrag(f, to);
    }

    /// <summary>Works the mill screen: takes everything out or puts everything in, and closes
    /// the screen once the flax is spent and enough linen is in the bag.</summary>
    private void BotMill(BotBrain bot, double age)
    {
        if (age < 0.8 || bot.Clock - bot.ClickAt < 1.3)
        {
            return;
        }
        if (bot.ScreensLogged.Add("mill:" + string.Join("|", bot.LastButtons.Select(b => b.label))))
        {
            BotLog("the mill offers: " + string.Join(" / ", bot.LastButtons.Select(b => b.label)));
        }
        // Taking out comes before putting in, so finished linen is collected before more flax goes
        // in.
        foreach (var wanted in new[] { "TAKE IT ALL", "PUT ALL IN" })
        {
            foreach (var (label, at) in bot.LastButtons)
            {
                if (label.StartsWith(wanted, StringComparison.Ordinal))
                {
                    bot.ClickAt = bot.Clock;
                    BotLog($"the mill: pressing '{label}' (flax {_player.MaterialCount(ForgeMaterial.Flax)}, "
                        + $"linen {_player.MaterialCount(ForgeMaterial.LinenCream)} in the bag)");
                    BotClick(at);
                    return;
                }
            }
        }
        // The linen goal is 120 while the objective is gather_linen_and_wool and 40 otherwise; the
        // mill closes only with the flax spent and the bag holding that much linen.
        var enough = _quests.Objective?.Id == "gather_linen_and_wool" ? 120 : 40;
        if (_player.MaterialCount(ForgeMaterial.Flax) == 0 && _player.MaterialCount(ForgeMaterial.LinenCream) >= enough)
        {
            BotTapEvery(bot, Key.Escape, 1.0);
        }
    }

    /// <summary>Picks the lesson's town on the open map: clicks its marker, or centres the map
    /// on the town while the marker is missing or under a panel. With no town to fly to, the
    /// map is closed after a while.</summary>
    private void BotPickFlight(BotBrain bot, double age)
    {
        if (age < 1.5 || bot.Clock - bot.ClickAt < 2.0)
        {
            return;
        }
        // With no lesson town, the map is left open for eight seconds before Escape is tapped.
        if (_leather?.Town is not (var cx0, var cy0, var name))
        {
            if (age > 8) // no town to fly to: leave the map
            {
                BotTapEvery(bot, Key.Escape, 1.0);
            }
            return;
        }
        // A marker not drawn yet gets six seconds before the map is centred on the town; the log
        // line is written once per run through ScreensLogged.
        if (_map.PickCentreForChecks(cx0, cy0) is not { } at)
        {
            if (age > 6 && bot.ScreensLogged.Add("map:nopick"))
            {
                BotLog($"the map: no marker drawn for {name} (yet) - standing the map over the town");
            }
            if (age > 6)
            {
                _map.CentreOnForChecks(cx0, cy0);
            }
            return;
        }
        // A marker under a panel would send the click to the panel, so the map is moved instead
        // and the click is tried on a later call.
        if (_map.OverChromeForChecks(at))
        {
            if (bot.ScreensLogged.Add("map:covered"))
            {
                BotLog($"the map: {name}'s marker at {at:F0} is under a panel - standing the map over the town");
            }
            _map.CentreOnForChecks(cx0, cy0);
            return;
        }
        bot.ClickAt = bot.Clock;
        BotLog($"the map: clicking {name} at {at:F0}");
        BotClick(at);
        // the flight starts soon after the click
        bot.ExpectedJumpUntil = bot.Clock + 6.0;
    }

    /// <summary>Whether a choice label and a line start alike: their first characters (up to
    /// fourteen, and at least four) match, case aside.</summary>
    private static bool BotSameStart(string label, string line)
    {
        // Ellipses are dropped so a cut label still matches; e.g. "Tell me about..." compares
        // "Tell me about" with the line.
        var l = label.Replace("...", "").Trim();
        var t = line.Trim();
        var run = Math.Min(Math.Min(l.Length, t.Length), 14);
        // Fewer than four shared characters never match, so very short labels or lines cannot
        // pass.
        return run >= 4 && string.Equals(l[..run], t[..run], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Talks through a conversation: finishes a line that is still printing, presses
    /// CONTINUE when the story asks a question, asks the balloonist for passage on the way back
    /// to the mayor, then picks the story's own line, then a plain proceed button, and closes
    /// the conversation otherwise.</summary>
    private void BotDialogue(BotBrain bot, double age)
    {
        if (age < 0.4)
        {
            return;
        }
        if (_dialogue.StillSpeaking)
        {
            // Choices are only read once the line has finished printing.
            BotTapEvery(bot, Key.Space, 0.5); // a line printing - finish it, one tap every half second
            return;
        }
        if (bot.Clock - bot.ClickAt < 1.2)
        {
            return;
        }
        var lines = _dialogue.DrawnForChecks
            .Where(d => d.Choice.Chosen is not null && !d.Choice.Faded)
            .Select(d => (label: d.Choice.Label, at: new Vector2(
                224f,
                d.Y + DialogueScreen.HeightOf(d.Choice) * 0.5f)))
            .ToList();
        var buttons = string.Join(" / ", lines.Select(l => l.label).Concat(bot.LastButtons.Select(b => $"[{b.label}]")));
        // Each new set of offers is logged once; a repeated screen stays quiet.
        if (bot.ScreensLogged.Add("dialogue:" + buttons))
        {
            BotLog("conversation offers: " + buttons);
        }
        var asking = _dialogue.AskingForChecks;
        // the story asks a question out loud - pass it on rather than choosing for it
        if (asking is not null)
        {
            var (x, top, wide, depth) = _dialogue.ContinueForChecks;
            bot.ClickAt = bot.Clock; BotLog($"conversation: the story asks first - '{asking}' - pressing CONTINUE");
            BotClick(new Vector2(x + wide * 0.5f, top + depth * 0.5f));
            return;
        }
        // on the way back to the mayor the balloonist's answer is the flight
        if (_quests.Objective?.Id == "fly_back_to_the_mayor")
        {
            foreach (var (label, at) in lines)
            {
                if (label.StartsWith("ASK FOR PASSAGE", StringComparison.Ordinal))
                {
                    bot.ClickAt = bot.Clock; BotLog("conversation: asking the balloonist for passage");
                    BotClick(at);
                    return;
                }
            }
        }
        // the story's own line first, then the plain proceed words
        var speaker = _dialogue.Speaking;
        // Only the wanted line of the speaker's story entry is used; with no speaker or no entry,
        // no story match is tried.
        var storyLine = speaker is not null && StoryLineFor(speaker) is (var want, _, _) ? want : null;
        foreach (var (label, at) in lines)
        {
            if (storyLine is not null && BotSameStart(label, storyLine))
            {
                bot.ClickAt = bot.Clock; BotLog($"conversation: the story's line - '{label}'");
                BotClick(at);
                return;
            }
        }
        // the plain ok buttons: proceed words the story statement did not ask for by name
        foreach (var (label, at) in bot.LastButtons)
        {
            // Only exact labels from this list count; anything else falls through to Escape.
            if (label is "YES" or "OK" or "OKAY" or "CONTINUE" or "ACCEPT" or "AGREE" or "BEGIN" or "HAND IT OVER")
            {
                bot.ClickAt = bot.Clock; BotLog($"conversation: pressing '{label}'"); BotClick(at);
                return;
            }
        }
        // Stamping ClickAt makes the next try wait the same 1.2 seconds a click would.
        bot.ClickAt = bot.Clock; BotTapEvery(bot, Key.Escape, 0.5);
    }

    /// <summary>The saved spawn as a plain tuple, or <c>null</c> when there is none.</summary>
    private static (float x, float y, float z, string kind)? BotSpawnOf(SavedSpawn? spawn) =>
        spawn is null ? null : (spawn.X, spawn.Y, spawn.Z, spawn.Kind);

    /// <summary>Where a wake sends the player: home, then this village's spawn, then whatever
    /// the story names a respawn place as, then whatever place it sleeps in, and last the
    /// world's own spawn.</summary>
    private Vector3 BotWakeAt(BotBrain bot)
    {
        // Order of precedence: home, village spawn, quest place, bed place, and last the world
        // spawn.
        if (_homes.RespawnAnchor() is { } home)
        {
            return home;
        }
        if (SpawnAnchor() is { } spawn)
        {
            return spawn;
        }
        if (QuestRespawnAnchor() is { } place)
        {
            return place;
        }
        if (WrensBedAnchor() is { } woken)
        {
            return woken;
        }
        // The world spawn is searched once and kept on the bot, so later wakes reuse it.
        return bot.Spawn.WorldSpawn ??= _world.FindSpawn();
    }

    /// <summary>Names the place the player is standing in: a village close by first, then the
    /// nearest point of interest in reach (with whether it is standing), or <c>null</c> out in
    /// the wilds or when the place cannot be read.</summary>
    private (string Key, string Name, bool Village, bool Hostile)? BotPlaceHere()
    {
        var p = _player.Position;
        var blockX = (int)MathF.Floor(p.X);
        var blockZ = (int)MathF.Floor(p.Z);
        try
        {
            var sites = new List<SettlementSite>();
            // Settlement cells within two of the player's cell are collected; a village counts
            // within its radius, but never beyond 60 scaled units.
            _world.Generator.Settlements.Collect(
                FeaturePlanner.CellOf(blockX), FeaturePlanner.CellOf(blockZ), 2, sites);
            foreach (var site in sites)
            {
                var centre = new Vector3(site.X + 0.5f, 0, site.Z + 0.5f);
                if (BotFlat(centre, p) <= MathF.Min(site.Radius, BotV(60f)))
                {
                    return ($"village:{site.X},{site.Z}", site.Name, true, false);
                }
            }
            var nearby = new List<WorldFeature>();
            _world.Generator.Features.Collect(
                new RectI(blockX - 160, blockZ - 160, blockX + 160, blockZ + 160), nearby);
            PoiFeature? poi = null;
            var gap = float.MaxValue;
            foreach (var candidate in nearby.OfType<PoiFeature>())
            {
                // the Blackstake hold is never named as a place
                if (string.Equals(candidate.Blueprint.Id,
                        "poi_blackstake_hold", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var centre = new Vector3(
                    candidate.SiteX + 0.5f, 0, candidate.SiteZ + 0.5f);
                var distance = BotFlat(centre, p);
                // Only candidates strictly nearer than the best so far replace it; on a tie the
                // first one found stays.
                if (distance > candidate.ContentReach || distance >= gap)
                {
                    continue;
                }
                gap = distance;
                poi = candidate;
            }
            if (poi is not null)
            {
                var term = $"poi:{poi.SiteX},{poi.SiteZ}";
                var named = poi.Blueprint.Name;
                // A blank blueprint name falls back to the blueprint id; Hostile is true when the
                // site has anything standing.
                return (term, named is { Length: > 0 } ? named : poi.Blueprint.Id,
                    false, _pois.Standing(poi) > 0);
            }
        }
        catch (Exception e)
        {
            // A failed read counts as "no place", and the log line is written at most every thirty
            // seconds.
            if (_bot is { } b && b.Clock - b.Spawn.WaitSaidAt > 30)
            {
                b.Spawn.WaitSaidAt = b.Clock;
                BotLog($"SPAWN: the place could not be read ({e.GetType().Name})");
            }
        }
        return null;
    }

    /// <summary>Whether some villager is already lying at the given bed block.</summary>
    private bool BotBedOccupied(Vector3 at) => _villagers.Any(v => v.Repose == Repose.Lying
        && BotFlat(v.Feet, at) < BotV(1.6f) && MathF.Abs(v.Feet.Y - at.Y) < BotV(IsleJumpSnap));

    /// <summary>One bed ready to be slept in: where it is, on which level, and its kind - or
    /// null. The nearest free one is taken, height counting three times over; beds known to
    /// be bad are skipped.</summary>
    private (Vector3 foot, int level, string kind)? BotFindBed(BotBrain bot)
    {
        (Vector3 foot, int level, string kind)? best = null;
        // Beds scoring 100 scaled units or more are never taken, so a distant bed gives null.
        var bestScore = BotV(100f);
        foreach (var (kind, at, _, level) in VisibleProps())
        {
            if (kind is "gravestone_large") // never a bed
            {
                continue;
            }
            var asset = BuildingDesign.ResolveAsset(kind);
            if (asset is null || !Beds.IsNapping(asset)
                || bot.Spawn.BadBeds.Contains(((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z)))
                || BotBedOccupied(at))
            {
                continue;
            }
            // Height counts three times; e.g. a bed 4 away across and 2 up scores 4 + 6 = 10.
            var score = BotFlat(at, _player.Position) + MathF.Abs(at.Y - _player.Position.Y) * 3f;
            if (score >= bestScore)
            {
                continue;
            }
            bestScore = score;
            best = (at, level, kind);
        }
        return best;
    }
}
