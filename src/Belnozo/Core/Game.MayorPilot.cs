/*
 * Drives a scripted check of the mayor's hall, one numbered step per call of TickMayorPilot, and
 * reports what it sees through PilotMayorSay. Each tick advances the pilot's clock, waits on the
 * seconds since _mayorStepAt, taps keys or presses desk controls, and hands over to another step
 * through PilotMayorNext. The words in MayorPilot (locate, stay, reload, nobuy, notier) choose
 * which steps run. The steps fill the _mayor fields with before and after readings of the purse,
 * the chest, the plan and the village tier, and add failure lines to _mayorVerdict.
 * PilotMayorFinish compares those readings into VERDICT lines, and PilotMayorFacts gives a status
 * line every five seconds meanwhile.
 */
using System.Globalization;
using System.Numerics;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>Steps the mayor pilot: the chest, the desk, the purchase, the tier and the assistant, one step at a time.</summary>
    private void TickMayorPilot(float dt)
    {
        // An empty MayorPilot switches the pilot off entirely. The key driver is ticked before the
        // world and life checks, so taps already queued keep playing out even while the world is
        // not in play or the captain is dead.
        if (MayorPilot.Length == 0 || _mayorKeys == null) return;
        _mayorKeys.Tick();
        if (!WorldInPlay || !_player.IsAlive) return;
        // Only time spent in play counts: both clocks stand still while the earlier return
        // applies.
        _mayorClock += dt;
        _mayorLogIn -= dt;
        // The countdown is reset to 5 s whenever it reaches zero or below, so a status line from
        // PilotMayorFacts comes out every five seconds of play, apart from any other output.
        if (_mayorLogIn <= 0f) { _mayorLogIn = 5f; PilotMayorSay(PilotMayorFacts()); }
        // The options are ordinal substring tests on MayorPilot, so any value that contains the
        // word switches the option on.
        bool locate = MayorPilot.Contains("locate", StringComparison.Ordinal);
        bool stay = MayorPilot.Contains("stay", StringComparison.Ordinal);
        bool reload = MayorPilot.Contains("reload", StringComparison.Ordinal);
        // Every wait below compares this value with a number of seconds. The value counts from
        // _mayorStepAt, which some steps also restart by hand to wait again inside the same step.
        float elapsed = _mayorClock - _mayorStepAt;

        switch (_mayorStep)
        {
            case 0: // wait until the hall's pieces have stood drawn for ten seconds
                // The hall is watched only while no screen is open. A chest piece that is not
                // found clears the mark, so the ten seconds must run without a break: a piece
                // first seen at clock 3.0 lets the step go on at 13.0 at the earliest.
                if (_screen != Screen.None) break;
                var hallArrived = PilotMayorPiece(Items.MayorsChest.Is);
                if (hallArrived == null) { _mayorSeenPiecesAt = -1f; break; }
                if (_mayorSeenPiecesAt < 0f) _mayorSeenPiecesAt = _mayorClock;
                if (_mayorClock - _mayorSeenPiecesAt < 10f) break;
                PilotMayorSay("the hall's pieces are drawn - " + PilotMayorWhere());
                // Locate mode reports the stations, gives its verdict and jumps to step 99. No
                // case handles 99, so every later tick falls through the switch and the pilot
                // idles.
                if (locate) { PilotMayorSay("locate: " + PilotMayorStations()); PilotMayorSay("VERDICT: located"); PilotMayorNext(99); break; }
                PilotMayorNext(1);
                break;
            case 1: // confirm the chest's standing: on a save the harness's own play wrote, or out of reach
                // On a reload the chest steps 2 to 41 are skipped and the run goes straight to the
                // desk at step 5.
                if (reload)
                {
                    PilotMayorSay("reload: the chest's steps are left out - the save is one the harness's play wrote");
                    PilotMayorNext(5); break;
                }
                if (stay)
                {
                    // Stay mode never moves the captain. It only records that he is out of the
                    // chest's reach and then carries on with the desk.
                    if (NearMayorsChest() == null) { PilotMayorSay("stay: the captain is out of the chest's reach and the pilot does not move him"); _mayorVerdict.Add("NOT IN REACH OF THE CHEST"); PilotMayorNext(5); }
                    else PilotMayorNext(2);
                    break;
                }
                PilotMayorSay("the captain stands where the save put him; the chest is " + (NearMayorsChest() == null ? "NOT " : "") + "in his reach");
                // In the default mode the captain is placed by the chest. If no place can be
                // found, a failure is recorded and the run moves on to the desk.
                if (!PilotMayorStandBy(Items.MayorsChest.Is, "the chest")) { _mayorVerdict.Add("NO PLACE TO STAND BY THE CHEST"); PilotMayorNext(5); break; }
                PilotMayorNext(2);
                break;
            case 2: // the chest's prompt - and a frame of it
                // Waits 1.2 s after arriving and for all screens to close. A missing prompt is
                // retried each tick until 8 s have passed, and only then recorded as a failure.
                if (elapsed < 1.2f || _screen != Screen.None) break;
                _mayorChestWords = MayorsChestPrompt();
                if (_mayorChestWords == null)
                {
                    if (elapsed > 8f) { PilotMayorSay("the chest has no words after 8 s"); _mayorVerdict.Add("NO CHEST PROMPT"); PilotMayorNext(5); }
                    break;
                }
                // These two readings are the baseline that PilotMayorFinish compares with the
                // purse after E: the payout must equal the chest amount the view showed here.
                _mayorPurseBefore = _player.Coins;
                _mayorChestBefore = PilotMayorChestNow();
                PilotMayorSay($"the chest says '{_mayorChestWords}' (purse {_mayorPurseBefore}, the view's chest {_mayorChestBefore})");
                _mayorShotPending = "1_chest_prompt";
                PilotMayorNext(3);
                break;
            case 3: // the first E of the run
                if (elapsed < 1f) break;
                _mayorKeys.Tap(Key.E, 3);
                _mayorPresses++;
                PilotMayorSay("E tapped at the chest");
                PilotMayorNext(4);
                break;
            case 4: // the purse and the chest's words after E, and the second E
                if (elapsed < 0.6f) break;
                // Step 4 runs in two phases. The first pass, 0.6 s in, records the purse and the
                // chest's words once; the fallback "-" keeps _mayorChestWordsAfter non-null so
                // that pass never repeats. The second E comes at 2.4 s after the step began, not
                // after the recording.
                if (_mayorChestWordsAfter == null)
                {
                    _mayorPurseAfter = _player.Coins;
                    _mayorChestWordsAfter = MayorsChestPrompt() ?? "-";
                    PilotMayorSay($"after E: purse {_mayorPurseAfter} (was {_mayorPurseBefore}, +{_mayorPurseAfter - _mayorPurseBefore}); the chest now says '{_mayorChestWordsAfter}'; texts [{PilotMayorTexts()}]");
                    _mayorShotPending = "2_chest_collected";
                    break;
                }
                if (elapsed < 2.4f) break;
                _mayorKeys.Tap(Key.E, 3);
                _mayorPresses++;
                PilotMayorSay("E tapped again at the empty chest");
                PilotMayorNext(41);
                break;
            case 41: // what the second E at the empty chest left
                if (elapsed < 0.7f) break;
                // Keeps the toast texts after E at an empty chest. PilotMayorFinish does not judge
                // them; they are only reported here.
                _mayorEmptyLine = PilotMayorTexts();
                PilotMayorSay($"after the second E: purse {_player.Coins}; texts [{_mayorEmptyLine}]; the chest says '{MayorsChestPrompt() ?? "-"}'");
                PilotMayorNext(5);
                break;
            case 5: // step to the desk, or stand by it
                // Standing by the desk is attempted only when the captain is not already in its
                // reach. If that fails, every desk step is skipped and the run goes on with the
                // assistant at step 8.
                if (NearMayorDesk() == null && !PilotMayorStandBy(Items.MayorsDesk.Is, "the desk")) { _mayorVerdict.Add("NO PLACE TO STAND BY THE DESK"); PilotMayorNext(8); break; }
                PilotMayorNext(6);
                break;
            case 6: // the desk's prompt - and a frame of it
                // Same wait-and-retry scheme as the chest prompt at step 2: 1.2 s before the first
                // read, and 8 s before the failure is recorded.
                if (elapsed < 1.2f || _screen != Screen.None) break;
                _mayorDeskWords = MayorDeskPrompt();
                if (_mayorDeskWords == null)
                {
                    if (elapsed > 8f) { PilotMayorSay("the desk has no words after 8 s"); _mayorVerdict.Add("NO DESK PROMPT"); PilotMayorNext(8); }
                    break;
                }
                PilotMayorSay("the desk says '" + _mayorDeskWords + "'");
                _mayorShotPending = "3_desk_prompt";
                PilotMayorNext(61);
                break;
            case 61:
                if (elapsed < 1f) break;
                _mayorKeys.Tap(Key.E, 3);
                _mayorPresses++;
                PilotMayorSay("E tapped at the desk");
                PilotMayorNext(7);
                break;
            case 7: // the desk's screen - and one frame of it
                // The first tick that sees the desk's screen records the plan and the tier once,
                // then restarts the step timer. Each later wait in this step counts from that
                // moment, not from the E press.
                if (_screen == Screen.Mayor)
                {
                    if (!_mayorDeskOpened)
                    {
                        _mayorDeskOpened = true;
                        var desk = _mayorForge.DeskForChecks();
                        _mayorBuildingsOnOpen = desk?.Plan?.Buildings.Count ?? -1;
                        _mayorTierOnOpen = desk?.View.EffectiveTier ?? -1;
                        PilotMayorSay($"the desk's screen is open (Screen.Mayor): the plan holds {_mayorBuildingsOnOpen} buildings, purse {desk?.View.Purse}, the chest holds {desk?.View.ChestNow}, mayor {desk?.View.IsMayor}, tier {_mayorTierOnOpen}, tax {desk?.View.Rate} a day");
                        _mayorStepAt = _mayorClock;
                        break;
                    }
                    if (elapsed < 2f) break;
                    // A frame of the open desk is asked for only once, and only when no earlier
                    // frame is still pending. The timer is then restarted, so the purchase or the
                    // Escape waits another 2 s.
                    if (_mayorShotPending == null && !_mayorDeskShotKept) { _mayorDeskShotKept = true; _mayorShotPending = "4_desk_open"; _mayorStepAt = _mayorClock; break; }
                    if (elapsed < 0.8f) break;
                    // The purchase steps run unless nobuy or reload is set. Otherwise the desk is
                    // closed at once and only the close is checked at step 71.
                    if (!MayorPilot.Contains("nobuy", StringComparison.Ordinal) && !reload) { PilotMayorNext(72); break; }
                    _mayorKeys.Tap(Key.Escape, 3);
                    PilotMayorSay("Escape tapped at the desk");
                    PilotMayorNext(71);
                    break;
                }
                // The 6 s timeout applies only before the first opening.
                if (elapsed > 6f && !_mayorDeskOpened) { PilotMayorSay($"the desk's screen did not open in 6 s (screen {_screen}; the toast said [{PilotMayorTexts()}])"); _mayorVerdict.Add("THE DESK DID NOT OPEN"); PilotMayorNext(8); }
                break;
            case 71: // closed
                if (elapsed < 0.6f) break;
                // Step 71 only records whether the Escape closed the desk; PilotMayorFinish turns
                // this into its Escape verdict.
                _mayorDeskClosed = _screen == Screen.None;
                PilotMayorSay($"after Escape: screen {_screen}");
                PilotMayorNext(8);
                break;
            case 72: // the purchase: press the cottage's row on the desk
                // The purchase needs the desk still open and a desk object to read. Without
                // either, a failure is recorded and the run skips to the assistant, leaving the
                // purchase readings unset.
                if (_screen != Screen.Mayor || _mayorForge.DeskForChecks() is not { } deskNow) { PilotMayorSay($"the desk is not open for the purchase (screen {_screen})"); _mayorVerdict.Add("NO DESK FOR THE PURCHASE"); PilotMayorNext(8); break; }
                _mayorBuyPurseBefore = _player.Coins;
                _mayorBuyBuildingsBefore = deskNow.Plan?.Buildings.Count ?? -1;
                // The listing of control names seen on the desk is cut to RecordFps entries, which
                // keeps the line short.
                PilotMayorSay($"the purchase begins: purse {deskNow.View.Purse}, the plan holds {_mayorBuyBuildingsBefore} buildings, mode {deskNow.Mode}; the desk's controls: {string.Join(", ", _mayorForge.SeenForChecks.Keys.Take(RecordFps))}");
                // The press and the pointer release are split over two steps. At 721 the button is
                // let go 0.15 s later, so the desk sees a down and an up on separate frames.
                if (!PilotMayorPress("row_cottage_small")) { _mayorVerdict.Add("NO ROW FOR A COTTAGE ON THE DESK"); PilotMayorNext(76); break; }
                PilotMayorNext(721);
                break;
            case 721:
                if (elapsed < 0.15f) break; PilotMayorPointerUp();
                PilotMayorNext(73);
                break;
            case 73: // press a free spot for the cottage that the desk's view shows
                if (elapsed < 0.6f) break;
                var afterRow = _mayorForge.DeskForChecks();
                // Reports what the desk holds after the row press. The held item is a tuple, and
                // only its first part is shown.
                PilotMayorSay($"after the row: mode {afterRow?.Mode}, holding {(afterRow?.Held is { } held ? held.Item1 : "nothing")}");
                try
                {
                    // The predicate maps each plan coordinate to the screen and asks whether that
                    // point lies in the desk's viewport. Any exception in this block ends in the
                    // catch and counts as no free place, including one from a missing desk.
                    var (bx, bz) = MayorDeskFixture.FreeSpot(afterRow.Plan, "cottage_small",
                        (px, pz) => _mayorForge.InViewportForChecks(_mayorForge.ScreenOfForChecks(px, pz)), 14);
                    // The chosen spot is kept, and the pointer goes down on the screen point of
                    // that same plan coordinate.
                    _mayorBuyAt = (bx, bz);
                    PilotMayorPointerDown(_mayorForge.ScreenOfForChecks(bx, bz));
                    PilotMayorSay($"the plane pressed at ({bx}, {bz}) of the village");
                }
                catch (Exception error) { PilotMayorSay("no free place for a cottage on the plane: " + error.Message); _mayorVerdict.Add("NO FREE PLACE FOR THE COTTAGE"); PilotMayorNext(76); break; }
                PilotMayorNext(731);
                break;
            case 731:
                // The release after 0.15 s completes the click on the plane, as at step 721.
                if (elapsed < 0.15f) break; PilotMayorPointerUp();
                PilotMayorNext(74);
                break;
            case 74: // the plan is dirty, the host judged it, the desk says what will happen
                if (elapsed < 0.8f) break;
                var planned = _mayorForge.DeskForChecks();
                // Only logs the desk's judgement of the pending plan and takes a frame of it;
                // nothing here decides the verdict.
                PilotMayorSay($"the plan: {planned?.Plan?.Buildings.Count} buildings, dirty {planned?.Dirty}, can confirm {planned?.CanConfirm}, the host judged ok {planned?.Judged?.Ok} costing {planned?.Judged?.Spent} and earning {planned?.Judged?.Reputation} reputation; the desk says '{planned?.Line}'");
                _mayorShotPending = "5_desk_planned";
                PilotMayorNext(741);
                break;
            case 741:
                if (elapsed < 0.8f) break;
                // CONFIRM is clicked the same way as the row: press here, release 0.15 s later at
                // step 742.
                if (PilotMayorPress("confirm")) { PilotMayorNext(742); break; }
                _mayorVerdict.Add("NO CONFIRM ON THE DESK");
                PilotMayorNext(76); break;
            case 742:
                if (elapsed < 0.15f) break; PilotMayorPointerUp();
                PilotMayorNext(75); break;
            case 75: // after CONFIRM: the purse and the plan
                // Waits IsleJumpSnap seconds, a shared timing value, so the confirm has time to
                // take effect before the purse is read.
                if (elapsed < IsleJumpSnap) break;
                var confirmed = _mayorForge.DeskForChecks();
                _mayorBuyPurseAfter = _player.Coins;
                _mayorBuyBuildingsAfter = confirmed?.Plan?.Buildings.Count ?? -1;
                // The purchase counts as made only if the purse dropped. For example, a purse of
                // 250 before and 200 after gives true and a report of 50 coin taken.
                _mayorBought = _mayorBuyPurseAfter < _mayorBuyPurseBefore;
                PilotMayorSay($"after CONFIRM: purse {_mayorBuyPurseAfter} (was {_mayorBuyPurseBefore}, {(_mayorBuyPurseAfter - _mayorBuyPurseBefore)}); the plan holds {_mayorBuyBuildingsAfter} buildings, dirty {confirmed?.Dirty}; the desk says '{confirmed?.Line}'; texts [{PilotMayorTexts()}]");
                _mayorShotPending = "6_desk_after_buy";
                PilotMayorNext(751);
                break;
            case 751: // the tier tab
                if (elapsed < 1f) break;
                // The notier option skips the whole tier page and goes straight to closing the
                // desk.
                if (MayorPilot.Contains("notier", StringComparison.Ordinal)) { PilotMayorNext(76); break; }
                {
                    if (!PilotMayorPress("tab_tier")) { _mayorVerdict.Add("NO TIER TAB ON THE DESK"); PilotMayorNext(76); break; }
                    PilotMayorNext(752);
                }
                break;
            case 752: // let the click land
                if (elapsed < 0.15f) break; PilotMayorPointerUp();
                PilotMayorNext(753);
                break;
            case 753: // the tier page: tier, next tier + cost, tax - and one frame of it
                // The tier page is given GravesLookAside seconds to settle before the tier and
                // purse are read as the baseline for the upgrade check.
                if (elapsed < GravesLookAside) break;
                var tierPage = _mayorForge.DeskForChecks();
                _mayorTierBefore = tierPage?.View.EffectiveTier ?? -1;
                _mayorTierPurseBefore = _player.Coins;
                PilotMayorSay($"the tier page: {tierPage?.TierPage}; tier {tierPage?.View.EffectiveTier} (region {tierPage?.View.RegionTier}), next {tierPage?.View.NextTier} for {tierPage?.View.NextTierCost} coin and +{tierPage?.View.NextTierReputation} reputation, tax {tierPage?.View.Rate} a day, purse {tierPage?.View.Purse}");
                _mayorShotPending = "6b_desk_tier";
                PilotMayorNext(754);
                break;
            case 754: // HOLD TO UPGRADE: the pointer is pressed on it and held
                if (elapsed < 0.8f) break;
                // Unlike the other buttons, the pointer stays down here. Step 755 releases it
                // after 1.6 s, so the press is a hold rather than a click.
                if (PilotMayorPress("upgrade"))
                {
                    PilotMayorSay("the pointer is held on HOLD TO UPGRADE");
                    PilotMayorNext(755);
                    break;
                }
                _mayorVerdict.Add("NO UPGRADE BUTTON ON THE DESK");
                PilotMayorNext(76); break;
            case 755:
                if (elapsed < 1.6f) break; PilotMayorPointerUp();
                PilotMayorNext(756);
                break;
            case 756: // after the hold: the tier and the purse
                if (elapsed < 1.8f) break;
                var heldTier = _mayorForge.DeskForChecks();
                // The tier read 1.8 s after the release must be one above the earlier reading,
                // with a smaller purse, for the upgrade verdict to pass.
                _mayorTierAfter = heldTier?.View.EffectiveTier ?? -1;
                _mayorTierPurseAfter = _player.Coins;
                PilotMayorSay($"after the hold: tier {_mayorTierAfter} (was {_mayorTierBefore}), purse {_mayorTierPurseAfter} (was {_mayorTierPurseBefore}, {_mayorTierPurseAfter - _mayorTierPurseBefore}), tax {heldTier?.View.Rate} a day; the desk says '{heldTier?.TierLine}' / '{heldTier?.Line}'; texts [{PilotMayorTexts()}]");
                _mayorShotPending = "6c_desk_tier_bought";
                PilotMayorNext(757);
                break;
            case 757:
                if (elapsed < 1f) break;
                PilotMayorNext(76);
                break;
            case 76: // close the desk
                // Escape is tapped only if the desk is still open, because an earlier failure may
                // have already left it closed.
                if (_screen == Screen.Mayor) { _mayorKeys.Tap(Key.Escape, 3); PilotMayorSay("Escape tapped at the desk (after the purchase)"); }
                PilotMayorNext(77);
                break;
            case 77:
                // Waits RunnersLead seconds before describing the village, so the changed village
                // can be drawn first.
                if (elapsed < RunnersLead) break;
                _mayorDeskClosed = _screen == Screen.None;
                // The assistant is shown by name and feet position if one is drawn, or as "not
                // drawn" otherwise.
                PilotMayorSay($"the desk is left (screen {_screen}); the village after the change: {PilotMayorWhere()}; assistant {(PilotMayorAssistant() is { } changedOne ? $"{changedOne.Name} at {changedOne.Feet.X:F1},{changedOne.Feet.Z:F1}" : "not drawn")}; {DrawnVillagers.Count} people drawn");
                PilotMayorNext(78);
                break;
            case 78: // the desk again: the plan now holds the new building too
                // Reopening waits for every screen to close. While the desk is out of reach it
                // retries until 12 s have passed, then gives up and goes to the assistant.
                if (_screen != Screen.None) break;
                if (NearMayorDesk() == null)
                {
                    if (elapsed > 12f) { PilotMayorSay("the desk is out of reach after the change"); _mayorVerdict.Add("THE DESK WAS LOST AFTER THE PURCHASE"); PilotMayorNext(8); }
                    break;
                }
                _mayorKeys.Tap(Key.E, 3);
                _mayorPresses++;
                PilotMayorSay("E tapped at the desk again");
                PilotMayorNext(79);
                break;
            case 79: // the desk opened again - and one frame of it
                if (_screen == Screen.Mayor)
                {
                    // Same first-sight recording as step 7: the building count of the reopened
                    // plan is kept once and the timer restarts, so the frame is taken 2 s later.
                    if (!_mayorReopened)
                    {
                        _mayorReopened = true;
                        _mayorBuyBuildingsReopened = _mayorForge.DeskForChecks()?.Plan?.Buildings.Count ?? -1;
                        PilotMayorSay($"the desk is open again: the plan holds {_mayorBuyBuildingsReopened} buildings, purse {_mayorForge.DeskForChecks()?.View.Purse}");
                        _mayorStepAt = _mayorClock;
                        break;
                    }
                    if (elapsed < 2f) break;
                    _mayorShotPending = "7_desk_reopened";
                    PilotMayorNext(791); break;
                }
                // The 6 s timeout applies only until the desk has reopened once.
                if (elapsed > 6f && !_mayorReopened) { PilotMayorSay($"the desk did not open again (screen {_screen})"); _mayorVerdict.Add("THE DESK DID NOT OPEN AGAIN"); PilotMayorNext(8); }
                break;
            case 791: // the desk closes on its second Escape
                if (elapsed < 0.8f) break;
                _mayorKeys.Tap(Key.Escape, 3);
                PilotMayorSay("Escape tapped at the desk (the second time)");
                PilotMayorNext(792); break;
            // Step 792 only logs the screen; unlike step 71, the close after reopening does not
            // feed a verdict.
            case 792:
                if (elapsed < 0.7f) break;
                PilotMayorSay($"after Escape: screen {_screen}");
                PilotMayorNext(8); break;
            case 8: // step beside the assistant in the hall
                var assistant = PilotMayorAssistant();
                // An undrawn assistant is rechecked each tick for 4 s. After that the assistant
                // steps are skipped and the run goes to the finish.
                if (assistant == null)
                {
                    if (elapsed > 4f) { PilotMayorSay("no assistant is drawn in the village"); PilotMayorNext(9); }
                    break;
                }
                // _mayorAssistantSeen is set only after the captain has found a place beside the
                // assistant.
                if (!PilotMayorStandBeside(assistant)) { PilotMayorSay("no place to stand beside the assistant"); PilotMayorNext(9); break; }
                _mayorAssistantSeen = true;
                PilotMayorSay($"the assistant {assistant.Name} ({assistant.Type?.Id}) stands at {assistant.Feet.X:F1},{assistant.Feet.Y:F1},{assistant.Feet.Z:F1}");
                PilotMayorNext(81);
                break;
            case 81: // a frame of the assistant
                if (elapsed < IsleJumpSnap) break;
                _mayorShotPending = "8_assistant";
                PilotMayorNext(82);
                break;
            case 82: // look at the assistant
                if (elapsed < 0.8f) break;
                var lookedAt = PilotMayorAssistant();
                // Aims at a point 0.6 of the player's height above the assistant's feet. If the
                // assistant is no longer drawn, the look is skipped but the step still moves on.
                if (lookedAt != null) PilotMayorLookAt(lookedAt.Feet + new Vector3(0f, Player.Height * 0.6f, 0f), 0f);
                PilotMayorNext(83);
                break;
            case 83: // what the crosshair finds, and E at the assistant
                if (elapsed < GravesLookAside) break;
                // _sightedVillager holds whatever the crosshair settled on, so this line shows
                // whether the look landed on the assistant before E is tapped.
                PilotMayorSay($"the crosshair finds '{_sightedVillager?.Name ?? "nobody"}' ({_sightedVillager?.Type?.Id ?? "-"}); the prompt says '{_sightedVillager?.Prompt ?? "-"}'");
                _mayorKeys.Tap(Key.E, 3);
                _mayorPresses++;
                PilotMayorSay("E tapped at the assistant");
                PilotMayorNext(84);
                break;
            case 84: // the assistant's talk - and one frame of it
                // Same first-sight scheme as the desk: the talk's opening is logged once and the
                // timer restarts, so the frame comes 2.5 s later.
                if (_screen == Screen.Dialogue)
                {
                    if (!_mayorTalkOpened)
                    {
                        _mayorTalkOpened = true;
                        PilotMayorSay("the assistant's talk is open (Screen.Dialogue)");
                        _mayorStepAt = _mayorClock;
                        break;
                    }
                    if (elapsed < 2.5f) break;
                    _mayorShotPending = "9_assistant_talk";
                    PilotMayorNext(85);
                    break;
                }
                // A talk that never opens within 5 s skips the Escape steps, so _mayorTalkClosed
                // keeps its earlier value.
                if (elapsed > 5f && !_mayorTalkOpened) { PilotMayorSay($"the assistant's talk did not open in 5 s (screen {_screen})"); PilotMayorNext(9); }
                break;
            case 85:
                if (elapsed < 0.8f) break;
                _mayorKeys.Tap(Key.Escape, 3);
                PilotMayorSay("Escape tapped at the talk");
                PilotMayorNext(86);
                break;
            case 86:
                if (elapsed < 0.7f) break;
                _mayorTalkClosed = _screen == Screen.None;
                PilotMayorSay($"after Escape: screen {_screen}");
                PilotMayorNext(9);
                break;
            case 9:
                if (elapsed < 1f) break;
                // The finish runs 1 s after the last step, then step 99, which no case handles,
                // stops all further work.
                PilotMayorFinish();
                PilotMayorNext(99);
                break;
        }
    }

    private void PilotMayorFinish()
    {
        // The report starts from the failures gathered during the steps, then adds one line per
        // check, each marked ok or NOT.
        var report = new List<string>(_mayorVerdict);
        bool reload = MayorPilot.Contains("reload", StringComparison.Ordinal);
        if (!reload)
        {
            // The prompt must match both text pieces exactly, with ordinal comparison and the two
            // spaces before E.
            bool chestRead = _mayorChestWords is { } cw && cw.StartsWith("MAYOR'S CHEST - ", StringComparison.Ordinal) && cw.Contains("COIN  E TO COLLECT", StringComparison.Ordinal);
            report.Add(chestRead ? "chest prompt with its amount: ok" : "chest prompt NOT as expected ('" + _mayorChestWords + "')");
            int moved = _mayorPurseAfter - _mayorPurseBefore;
            // The payout passes only if it is positive and equals the chest amount read before E.
            // A purse of 100 going to 140 with the view showing 40 passes; an empty chest, with 0
            // moved, always fails.
            report.Add(moved > 0 && moved == _mayorChestBefore ? $"E paid exactly the chest's {moved} to the purse: ok" : $"E paid {moved}, the view said {_mayorChestBefore}: NOT as expected");
            report.Add(_mayorChestWordsAfter is { } after0 && after0.StartsWith("MAYOR'S CHEST - EMPTY", StringComparison.Ordinal) ? "the chest says EMPTY after: ok" : "the chest after: '" + _mayorChestWordsAfter + "'");
        }
        report.Add(_mayorDeskWords != null ? "desk prompt '" + _mayorDeskWords + "': ok" : "desk prompt NOT seen");
        report.Add(_mayorDeskOpened ? "E opened the desk's screen: ok" : "the desk's screen did NOT open");
        report.Add(_mayorDeskClosed ? "Escape closed it: ok" : "the desk did not close on Escape");
        // After a reload, the desk readings from the loaded save are reported instead of the
        // purchase checks.
        if (reload) report.Add($"RELOADED: the desk of the loaded save holds {_mayorBuildingsOnOpen} buildings at village tier {_mayorTierOnOpen}");
        // The purchase and tier checks apply only when the buying steps ran, using the same
        // options that step 7 tested.
        if (!MayorPilot.Contains("nobuy", StringComparison.Ordinal) && !reload)
        {
            report.Add(_mayorBought ? $"CONFIRM at the desk took {_mayorBuyPurseBefore - _mayorBuyPurseAfter} coin ({_mayorBuyPurseBefore} -> {_mayorBuyPurseAfter}): ok" : "CONFIRM at the desk took NO coin");
            // Exactly one new building is expected. Going from 3 to 4 passes; 3 to 3 or 3 to 5
            // fails. The reopened desk must show the same count.
            report.Add(_mayorBuyBuildingsAfter == _mayorBuyBuildingsBefore + 1 ? $"the plan went from {_mayorBuyBuildingsBefore} to {_mayorBuyBuildingsAfter} buildings: ok" : $"the plan went from {_mayorBuyBuildingsBefore} to {_mayorBuyBuildingsAfter} buildings: NOT as expected");
            report.Add(_mayorBuyBuildingsReopened == _mayorBuyBuildingsBefore + 1 ? $"the desk opened again holds the {_mayorBuyBuildingsReopened} buildings of the changed village: ok" : $"the desk opened again holds {_mayorBuyBuildingsReopened} buildings: NOT as expected");
            // The upgrade passes only when the tier rose by exactly one and the purse shrank. A
            // reading of -1, meaning no desk, fails.
            if (!MayorPilot.Contains("notier", StringComparison.Ordinal))
                report.Add(_mayorTierAfter == _mayorTierBefore + 1 && _mayorTierPurseAfter < _mayorTierPurseBefore ? $"HOLD TO UPGRADE took {_mayorTierPurseBefore - _mayorTierPurseAfter} coin: village tier {_mayorTierBefore} -> {_mayorTierAfter}: ok" : $"HOLD TO UPGRADE: tier {_mayorTierBefore} -> {_mayorTierAfter}, purse {_mayorTierPurseBefore} -> {_mayorTierPurseAfter}: NOT as expected");
        }
        report.Add(_mayorAssistantSeen ? "the assistant stands in the hall: ok" : "no assistant seen");
        report.Add(_mayorTalkOpened ? "E at the assistant opened his talk: ok" : "the assistant's talk did NOT open");
        report.Add(_mayorTalkClosed ? "Escape closed the talk: ok" : "the talk did not close on Escape");
        report.Add($"{_mayorShotsKept} frame(s) kept");
        foreach (var line in report) PilotMayorSay("VERDICT: " + line);
        PilotMayorSay("DONE");
    }

    private string PilotMayorFacts()
    {
        // The village is found from the captain's current position, not from where the pilot meant
        // him to stand.
        var at = _player.Position;
        var were = SiteUnder(at);
        string where = "no village";
        // The village description needs both a site under the captain and a mayor host; without
        // either it stays "no village".
        if (were is { } site && MayorHost is { } host)
        {
            var view = host.ViewOf(site.X, site.Z);
            where = $"{view.Village} mayor {view.IsMayor} story {view.StoryTown} chest {view.ChestNow} rate {view.Rate} tier {view.EffectiveTier} refusal '{view.Refusal ?? "-"}'";
        }
        // The invariant culture keeps the F1 positions printed with a dot as the decimal mark,
        // whatever the machine's culture.
        return string.Create(CultureInfo.InvariantCulture, $"step {_mayorStep}, at {at.X:F1},{at.Y:F1},{at.Z:F1}, alive {_player.IsAlive}, coins {_player.Coins}, screen {_screen}, in {where}; chest '{MayorsChestPrompt() ?? "-"}', desk '{MayorDeskPrompt() ?? "-"}', host {(MayorHost == null ? "none" : MayorHost.GetType().Name)}, presses {_mayorPresses}, frames {_mayorShotsKept}");
    }

    private int PilotMayorChestNow()
    {
        // -1 means there is no site under the captain or no view of it. PilotMayorFinish then
        // fails the payout comparison, since a real payout is never -1.
        if (SiteUnder(_player.Position) is not { } site || MayorHost?.ViewOf(site.X, site.Z) is not { } view) return -1;
        return view.ChestNow;
    }

    /// <summary>
    /// Joins all current entity texts into one line separated by " | ". With no texts the result is
    /// an empty string.
    /// </summary>
    private string PilotMayorTexts() => string.Join(" | ", _entities.Texts.Select(t => t.Text));
}
