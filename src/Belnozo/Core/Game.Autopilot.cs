/*
 * Runs a scripted pass through the storage features as an iterator: the shop gate at the
 * carpenter, buying a home, buying a chest, placing it in the house, filling, naming and tagging
 * it, the bank vault, lifting the chest and collecting from the waiting shelf. Each stage opens
 * with SpGo(n) and closes with SpDone(n, report), and in between the floats of helper sequences
 * such as SpFor, SpUntil and SpAfterClick are passed up unchanged to whatever drives the
 * enumerator. State flows between stages through the game's own fields (_screen, _player, _vault,
 * _chests, _online.Storage.Roster) and through the chest id and roster entry read after placement.
 * A failure that leaves no way forward sets _spDead and ends the sequence with yield break.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Walks the stages in a fixed order, because later stages depend on earlier results: the shop
    /// needs a home, the forge needs a chest in the bag, the chest window needs the roster entry,
    /// and the lift and shelf stages need the chest to be standing.
    /// </summary>
    private IEnumerable<float> SpMainScript()
    {
        // Yields SpFor(6f)'s floats before the first signal is sent.
        foreach (float w in SpFor(6f)) yield return w;
        SpSignal("ready", SpFacts());
        SpSay("the pilot is ready: " + SpFacts());

        // ---------- A. THE GATE: no chests before there is a home ----------
        foreach (float f in SpGo(1)) yield return f;
        // SpNear is given a type id and a radius of 14, and the carpenter it returns is reused for
        // the talk that follows; null stops the whole script here.
        Entities.Villager? teller = SpNear("carpenter", 14f);
        if (teller == null)
        {
            // Lists every villager as type@distance, rounded down to whole voxels, so the failure
            // line shows what was nearby.
            SpSay("FAILED: no carpenter within 14 voxels (" +
                  string.Join(",", _villagers.Select(v => v.TypeId + "@" + (int)Vector3.Distance(v.Feet, _player.Position))) + ").");
            SpSignal("failed", "no carpenter");
            _spDead = true; yield break;
        }
        foreach (float f in SpTalkTo(teller)) yield return f;
        SpShot("01_carpenter_lines");
        yield return 0.5f;
        foreach (float f in SpChoose("PURCHASE STORAGE CHESTS")) yield return f;
        foreach (float f in SpFor(0.6f)) yield return f;
        // Skip through her line while it is still being spoken.
        while (_dialogue.StillSpeaking && !_spDead)
        {
            // Keeps tapping Space while the line is still being spoken, and stops early if the
            // script has been marked dead.
            _spKeys.Tap(Key.Space);
            yield return HowlNoseUp;
        }
        foreach (float f in SpFor(0.6f)) yield return f;
        // The answer and the screen are read before SpLeaveTheScreen, because leaving would change
        // both.
        string gateWords = _dialogue.AnswerForChecks;
        bool stayedInTalk = _screen == Screen.Dialogue;
        SpShot("02_gate_refused");
        yield return 0.5f;
        SpSay($"the gate: screen {_screen}, the carpenter says '{gateWords}'");
        foreach (float f in SpLeaveTheScreen()) yield return f;

        const int ASM_GATE = 1;
        // refused is true only when the words match this exact sentence and the dialogue screen
        // stayed up. The chest count is included so the report shows whether any chest slipped
        // into the bag despite the refusal.
        SpDone(ASM_GATE, $"refused={gateWords == "YOU WILL WANT SOMEWHERE TO PUT IT FIRST. GET A HOME OR STAKE A CLAIM, THEN COME BACK." && stayedInTalk} words='{gateWords}' stayedInTalk={stayedInTalk} chests={_player.Inventory.Items.Count(i => StorageRules.IsStorageChest(i.Asset))}");

        // ---------- B. THE DEED CARD: a home bought ----------
        foreach (float f in SpGo(2)) yield return f;
        // The purse is read before the deed card opens, so the report shows the price as a
        // before->after pair.
        int coinsBefore = _player.Coins;
        foreach (float f in SpOpenTheDeedCard()) yield return f;
        SpSay("the house's card is up; buttons: " + SpButtonsSeen());
        SpShot("03_deed_card");
        yield return 0.5f;
        foreach (float f in SpPressButton("PURCHASE")) yield return f;
        // Success here is any deed at all appearing in _homes.Deeds, waited for up to 25.
        foreach (float f in SpAfterClick(() => _homes.Deeds.Any(), "the house in the mirror's deeds (the server's word)", 25f)) yield return f;
        SpShot("04_deed_bought");
        yield return 0.5f;
        // No button is pressed here; the wait only holds once _screen returns to None.
        foreach (float f in SpUntil(() => _screen == Screen.None, 8f, "the world after the purchase (the card closes itself)")) yield return f;
        SpDone(2, $"homes={_homes.Deeds.Count()} coins {coinsBefore}->{_player.Coins}");

        // ---------- C. THE CHEST SHOP: a chest bought, and its coin sound ----------
        foreach (float f in SpGo(3)) yield return f;
        // The carpenter is looked up again rather than reused, with the same 14-voxel radius, and
        // a miss ends the script.
        teller = SpNear("carpenter", 14f);
        if (teller == null) { SpSay("FAILED: no carpenter at the counter."); SpSignal("failed", "no carpenter"); _spDead = true; yield break; }
        foreach (float f in SpTalkTo(teller)) yield return f;
        foreach (float f in SpChoose("PURCHASE STORAGE CHESTS")) yield return f;
        // asked marks the clock just after the line is chosen, so the log gives the delay until
        // the shop is both on screen and ShopUp.
        float asked = _spClock;
        foreach (float f in SpUntil(() => _screen == Screen.Storage && _storageScreen.ShopUp, 8f, "the chest shop")) yield return f;
        SpSay($"the shop opened {(_spClock - asked) * 1000:F0} ms after the line; coins {_player.Coins}");
        foreach (float f in SpFor(0.8f)) yield return f;
        SpShot("05_shop");
        yield return 0.5f;
        // Both marks are taken before the press: coinsMark for the before->after purse, and
        // soundMark as the length of Played, so Skip(soundMark) and Since(soundMark, ...) only see
        // sounds from this purchase onward.
        int coinsMark = _player.Coins;
        int soundMark = _spSounds.Played.Count;
        foreach (float f in SpPressCell("style:0")) yield return f;
        SpSay($"the style pressed; the window says '{_storageScreen.NoteForChecks}'");
        // The purchase counts once any item in the bag passes IsStorageChest.
        foreach (float f in SpAfterClick(() => _player.Inventory.Items.Any(i => StorageRules.IsStorageChest(i.Asset)), "the chest in the bag", 15f)) yield return f;
        foreach (float f in SpFor(0.8f)) yield return f;
        SpShot("06_chest_bought");
        yield return 0.5f;
        // Read now, while the status line still belongs to this purchase.
        string boughtNote = _storageScreen.NoteForChecks;
        int coinSounds = _spSounds.Since(soundMark, "coins");
        // The list of later sounds leaves out every ui_click entry.
        SpSay($"bought: the window says '{boughtNote}'; coins {coinsMark}->{_player.Coins}; the coin sound was asked for {coinSounds} time(s); sounds since: {string.Join(",", _spSounds.Played.Skip(soundMark).Where(p => p.Item2 != "ui_click").Select(p => p.Item2))}");
        foreach (float f in SpPressButton("DONE")) yield return f;
        foreach (float f in SpUntil(() => _screen == Screen.None, 8f, "the world after DONE")) yield return f;
        const int ASM_SHOP = 3;
        SpDone(ASM_SHOP, $"chests={_player.Inventory.Items.Count(i => StorageRules.IsStorageChest(i.Asset))} coins {coinsMark}->{_player.Coins} coinSounds={coinSounds} note='{boughtNote}' latencyMs={_spLatency * 1000:F0}");

        // ---------- D. THE FORGE: the chest set down in the house ----------
        foreach (float f in SpGo(4)) yield return f;
        foreach (float f in SpOpenTheDeedCard()) yield return f;
        // FURNISH is pressed on the same deed card used to buy the house.
        foreach (float f in SpPressButton("FURNISH")) yield return f;
        // Watch until real cells are on screen, not just the modal.
        foreach (float f in SpUntil(() => _screen == Screen.HomeForge && _spSeenFloor.Count >= 4,
                     SkippedSettleSeconds, "the house's floor drawn")) yield return f;
        foreach (float f in SpFor(1f)) yield return f;
        SpShot("07_forge_before");
        yield return 0.5f;
        // The centre is the mean column and row of every cell seen so far; for seen cells (0,0),
        // (2,0), (0,2) and (2,2) it is (1,1).
        var centre = new Vector2((float)_spSeenFloor.Keys.Average(k => k.Item1), (float)_spSeenFloor.Keys.Average(k => k.Item2));
        // Only cells whose second flag is set are tried, nearest the centre first, and at most 14
        // of them; in the four-cell example all four lie about 1.41 from (1,1).
        var order = _spSeenFloor.Where(kv => kv.Value.Item2).OrderBy(kv => Vector2.Distance(new Vector2(kv.Key.Item1, kv.Key.Item2), centre)).Select(kv => kv.Key).Take(14).ToList();
        (int Col, int Row)? placedAt = null;
        foreach (var cell in order)
        {
            // Looked up again on each turn, because the dictionary can change while the loop is
            // waiting, and a cell that has gone is skipped.
            if (!_spSeenFloor.TryGetValue(cell, out var ct)) continue;
            // The first part of the cell's value is what SpClick is given, with the left button.
            SpClick(ct.Item1, MouseButton.Left);
            yield return 0.6f;
            SpSay($"the floor cell {cell.Item1},{cell.Item2} pressed; the screen says '{_homeForge.StatusForChecks}', {_spSeenFloor.Count(kv => kv.Value.Item3)} cell(s) taken");
            // The test is whether any seen cell now has its third flag set, not just the one
            // pressed.
            if (_spSeenFloor.Any(kv => kv.Value.Item3)) { placedAt = cell; break; } // first take is enough
        }
        // With none of the tried cells taken, the script cannot go on to the chest stages and
        // ends.
        if (placedAt == null) { SpSay("FAILED: no floor cell took the chest."); SpSignal("failed", "no cell took the chest"); _spDead = true; yield break; }
        SpShot("08_forge_placed");
        yield return 0.5f;
        _spKeys.Tap(Key.Escape);
        float finished = _spClock;
        // A missing _online counts as a roster of zero, so the wait keeps failing until the screen
        // is closed and at least one chest is listed, for up to 25.
        foreach (float f in SpUntil(() => _screen == Screen.None && (_online?.Storage.Roster.Count ?? 0) >= 1, 25f, "the roster telling the chest after the visit")) yield return f;
        SpSay($"the visit ended; the roster told the chest {(_spClock - finished) * 1000:F0} ms after Escape");
        // The first roster entry is taken as the placed chest; its id and position feed every
        // later stage.
        var chestInfo = _online.Storage.Roster.Values.First();
        const int ASM_FORGE = 4;
        SpDone(ASM_FORGE, $"chest={chestInfo.Id} at {chestInfo.At.X:F1},{chestInfo.At.Y:F1},{chestInfo.At.Z:F1} cell {placedAt.Value.Col},{placedAt.Value.Row} mirrorHasChest={_chests.Find(chestInfo.Id) != null} bagChests={_player.Inventory.Items.Count(i => StorageRules.IsStorageChest(i.Asset))}");

        // ---------- E. THE CHEST WINDOW: open, put in and take out, label, icon ----------
        foreach (float f in SpGo(5)) yield return f;
        // Read again at the start of stage 5, so the entry reflects the roster as it stands now.
        chestInfo = _online.Storage.Roster.Values.First();
        string chestId = chestInfo.Id;
        float aimStart = _spClock;
        // Each check aims 0.6 above the chest's position, and only while no screen is up, then
        // asks whether a chest prompt is showing.
        foreach (float f in SpUntil(() =>
        {
            if (_screen != Screen.None) return false;
            SpAim(chestInfo.At + new Vector3(0f, 0.6f, 0f));
            return StorageChestPrompt() != null;
        }, SkippedSettleSeconds, "the chest's prompt after looking at it")) yield return f;
        foreach (float f in SpFor(0.8f)) yield return f;
        string prompt = StorageChestPrompt() ?? "-";
        SpSay($"the prompt: '{prompt}' ({_spClock - aimStart:F1} s of looking)");
        SpShot("09_chest_prompt");
        yield return 0.5f;
        // pressedE marks the clock right before E is tapped, for the open time in the log and
        // report.
        float pressedE = _spClock;
        _spKeys.Tap(Key.E);
        foreach (float f in SpUntil(() => _screen == Screen.Storage && _storageScreen.ChestUp, 12f, "the chest window after E")) yield return f;
        // The wait timed out or not, the ms and the note both belong in the report.
        float openedIn = _spClock - pressedE;
        // -1 in the log means the mirror has no chest under this id.
        SpSay($"the chest window opened {openedIn * 1000:F0} ms after E; the mirror's chest holds {_chests.Find(chestId)?.Grid.Used ?? -1}");
        foreach (float f in SpFor(0.8f)) yield return f;
        SpShot("10_chest_empty");
        yield return 0.5f;

        // Put the bag's things in, one at a time, and watch both counts move.
        var chest = _chests.Find(chestId);
        // Each bag entry pairs a bag index with its item; the index is what names the bag:N cell
        // to press.
        var bag = SpBagThings();
        // Shows at most eight entries, and a count below 1 is shown as x1.
        SpSay("the bag holds: " + string.Join(" / ", bag.Take(8).Select(t => $"{t.Item1}:{t.Item2.Name} x{Math.Max(1, t.Item2.Count)}")));
        int moves = 0;
        // Moves at most three things. usedBefore is taken fresh each turn, so the wait holds only
        // when this move raises Used.
        foreach (var (index, item) in bag.Take(3))
        {
            int usedBefore = chest.Grid.Used, bagBefore = _player.Inventory.Items.Count;
            string moved = $"{item.Name} x{Math.Max(1, item.Count)}";
            foreach (float f in SpPressCell($"bag:{index}")) yield return f;
            foreach (float f in SpAfterClick(() => chest.Grid.Used > usedBefore, $"'{moved}' in the chest", 12f)) yield return f;
            // Stops the whole script if _spDead has been set meanwhile.
            if (_spDead) yield break;
            moves++;
            SpSay($"after the move the bag holds {_player.Inventory.Items.Count} things (was {bagBefore}), the chest {chest.Grid.Used}; the window says '{_storageScreen.NoteForChecks}'");
            yield return HowlNoseUp;
        }
        SpShot("11_chest_filled");
        yield return 0.5f;

        // Take one straight back out.
        int inChest = chest.Grid.Used;
        // Slot 0's name is read before the press, since the slot will no longer hold it after the
        // move.
        string takenName = chest.Grid.At(0)?.Name ?? "?";
        foreach (float f in SpPressCell("chest:0")) yield return f;
        // Waits until Used drops below the count taken before the press.
        foreach (float f in SpAfterClick(() => chest.Grid.Used < inChest, $"'{takenName}' back out of the chest", 12f)) yield return f;
        yield return 0.6f;
        SpShot("12_chest_one_back");
        yield return 0.5f;

        // The label: a click opens the typing, then the keyboard's own words go in.
        foreach (float f in SpPressCell("label")) yield return f;
        // Yields SpFor(HowlNoseUp)'s floats after the label cell is pressed and before the typing
        // check.
        foreach (float f in SpFor(HowlNoseUp)) yield return f;
        SpSay("the label box is " + (_storageScreen.IsTyping ? "taking" : "NOT taking") + " typing");
        string wanted = "Spare Blades";
        // Types one character at a time through _spKeys, yielding 0.08 after each: twelve
        // characters for this text.
        for (int i = 0; i < wanted.Length; i++)
        {
            char ch = wanted[i];
            _spKeys.Type(ch);
            yield return 0.08f;
        }
        SpSay("typed; the box holds '" + _storageScreen.TypedForChecks + "'");
        SpShot("13a_label_typed");
        yield return HowlNoseUp;
        _spKeys.Tap(Key.Enter);

        // _spClickAt is set to the clock right after Enter, since no press helper set it for this
        // step.
        _spClickAt = _spClock;
        // Typed as "Spare Blades", but the wait needs the upper-case "SPARE BLADES" on both the
        // mirror's chest and its roster entry, for up to 12.
        foreach (float f in SpAfterClick(() => chest.Label == "SPARE BLADES"
                                               && _online.Storage.Roster.TryGetValue(chestId, out var bed)
                                               && bed.Label == "SPARE BLADES", "the label kept (mirror and roster)", 12f)) yield return f;
        // The icon is the first entry in the current ChestIcons list, and its id names the icon
        // cell to press.
        string iconId = StorageDials.Current.ChestIcons[0];
        foreach (float f in SpPressCell("icon:" + iconId)) yield return f;
        // Like the label, the icon must match on both the mirror's chest and the roster entry
        // before the wait holds.
        foreach (float f in SpAfterClick(() => chest.Icon == iconId
                                               && _online.Storage.Roster.TryGetValue(chestId, out var big)
                                               && big.Icon == iconId, "the icon kept (mirror and roster)", 12f)) yield return f;
        yield return 0.6f;
        SpShot("13_chest_named");
        yield return 0.5f;
        foreach (float f in SpPressButton("DONE")) yield return f;
        foreach (float f in SpUntil(() => _screen == Screen.None, 8f, "the world after DONE")) yield return f;

        // ---------- F. THE LABELLED CHEST IN THE WORLD: its prompt and its floating icon ----------
        foreach (float f in SpUntil(() =>
        {
            // A false from SpAim, with the chest's position raised by GravesLookAside, counts as
            // not yet.
            if (!SpAim(chestInfo.At + new Vector3(0f, GravesLookAside, 0f))) return false;
            string? said = StorageChestPrompt();
            // The prompt must contain the upper-case label, matched ordinally and so
            // case-sensitive, and at least one chest mark must be floating.
            return said != null && said.Contains("SPARE BLADES", StringComparison.Ordinal) && _hud.ChestMarks.Count > 0;
        }, SkippedSettleSeconds, "the chest's labelled prompt and its floating icon, the view on the chest")) yield return f;
        foreach (float f in SpFor(1f)) yield return f;
        SpSay($"outside: the prompt '{StorageChestPrompt()}'; {_hud.ChestMarks.Count} icon(s) floating");
        SpShot("14_chest_icon_floating");
        yield return 0.5f;
        const int ASM_CHEST = 5;
        // openMs comes from the time taken after E, whether or not that wait timed out.
        SpDone(ASM_CHEST, $"chest={chestId} inChest=[{SpChestCensus(chest)}] label='{chest.Label}' icon='{chest.Icon}' marks={_hud.ChestMarks.Count} moves={moves} openMs={openedIn * 1000:F0} prompt='{prompt}'");

        // ---------- G. THE BANK: too far to open, a row bought, the vault window ----------
        foreach (float f in SpGo(6)) yield return f;
        // SpTeller gives the teller talked to; the same lookup is repeated at each later bank
        // stage.
        teller = SpTeller();
        foreach (float f in SpTalkTo(teller, byE: false)) yield return f; // teller talk is distance-gated
        foreach (float f in SpChoose("OPEN MY VAULT")) yield return f;
        // Yields SpFor(IsleJumpSnap)'s floats after the vault line is chosen; the screen and
        // answer are read only after them.
        foreach (float f in SpFor(IsleJumpSnap)) yield return f;
        string farWords = _dialogue.AnswerForChecks;
        SpSay($"too far: screen {_screen}, the teller says '{farWords}'");
        SpShot("15_bank_too_far");
        yield return 0.5f;
        // Read before SpLeaveTheScreen, which would otherwise always leave it false.
        bool opened = _screen == Screen.Storage;
        foreach (float f in SpLeaveTheScreen()) yield return f;
        SpDone(6, $"opened={opened} words='{farWords}'");

        foreach (float f in SpGo(7)) yield return f;
        teller = SpTeller();
        foreach (float f in SpTalkTo(teller, byE: false)) yield return f;
        SpShot("16_teller_lines");
        yield return 0.5f;
        // rowMark marks the sound list before the row purchase, so only its coin sounds are
        // counted.
        int rowMark = _spSounds.Played.Count;
        int purseBefore = _player.Coins;
        foreach (float f in SpChoose("BUY STORAGE SPACE")) yield return f;
        // The first row counts once the mirror's vault has at least one row.
        foreach (float f in SpAfterClick(() => _vault.Rows >= 1, "the first row bought (mirror)", 15f)) yield return f;
        foreach (float f in SpFor(0.8f)) yield return f;
        string rowWords = _dialogue.AnswerForChecks;
        int rowCoinSounds = _spSounds.Since(rowMark, "coins");
        // Each drawn line shows its label, plus its price in brackets when the price is non-empty:
        // label X with price 50 gives "X [50]", and a null or empty price gives just X.
        SpSay($"row 1: the teller says '{rowWords}'; coins {purseBefore}->{_player.Coins}; coin sound x{rowCoinSounds}; the lines now: {string.Join(" / ", _dialogue.DrawnForChecks.Select(d => d.Item1.Label + (d.Item1.Price?.Length > 0 ? " [" + d.Item1.Price + "]" : "")))}");
        SpShot("17_row_bought");
        yield return 0.5f;

        // The vault window: bag things in.
        float vaultAsked = _spClock;
        foreach (float f in SpChoose("OPEN MY VAULT")) yield return f;
        foreach (float f in SpUntil(() => _screen == Screen.Storage && _storageScreen.BankUp, 10f, "the vault window")) yield return f;
        SpSay($"the vault window opened {(_spClock - vaultAsked) * 1000:F0} ms after the line; {_vault.Rows} row(s), {_vault.Grid.Used} used, {_vault.Waiting.Count} waiting");
        foreach (float f in SpFor(0.8f)) yield return f;
        SpShot("18_vault_open");
        yield return 0.5f;
        bag = SpBagThings();
        // Moves at most two bag things, and each must raise the vault's Used count within 12.
        foreach (var (index, item) in bag.Take(2))
        {
            int usedBefore = _vault.Grid.Used;
            string moved = $"{item.Name} x{Math.Max(1, item.Count)}";
            foreach (float f in SpPressCell($"bag:{index}")) yield return f;
            foreach (float f in SpAfterClick(() => _vault.Grid.Used > usedBefore, $"'{moved}' in the vault", 12f)) yield return f;
            if (_spDead) yield break;
            yield return HowlNoseUp;
        }
        SpShot("19_vault_filled");
        yield return 0.5f;

        // Take one back out, then the second row, then DONE.
        int vaultUsed = _vault.Grid.Used;
        // Slot 0's name is read before the press that takes it out of the vault.
        string vaultTaken = _vault.Grid.At(0)?.Name ?? "?";
        foreach (float f in SpPressCell("vault:0")) yield return f;
        foreach (float f in SpAfterClick(() => _vault.Grid.Used < vaultUsed, $"'{vaultTaken}' back out of the vault", 12f)) yield return f;

        int rowsBefore = _vault.Rows;
        int coinsRow2 = _player.Coins;
        // rowMark is moved forward, so the second row's coin sounds exclude the first row's.
        rowMark = _spSounds.Played.Count;
        foreach (float f in SpPressButton("BUY A ROW")) yield return f;
        foreach (float f in SpAfterClick(() => _vault.Rows > rowsBefore, "the second row bought from the window's foot (mirror)", 15f)) yield return f;
        foreach (float f in SpFor(0.8f)) yield return f;
        SpSay($"row 2: the window says '{_storageScreen.NoteForChecks}'; coins {coinsRow2}->{_player.Coins}; coin sound x{_spSounds.Since(rowMark, "coins")}");
        SpShot("20_vault_two_rows");
        yield return 0.5f;
        foreach (float f in SpPressButton("DONE")) yield return f;
        foreach (float f in SpUntil(() => _screen == Screen.None, 8f, "the world after DONE")) yield return f;
        const int ASM_BANK = 7;
        // row2CoinSounds is counted again here from the same mark, so any coin sound up to DONE is
        // included.
        SpDone(ASM_BANK, $"rows={_vault.Rows} vault=[{SpVaultCensus()}] bag=[{SpBagCensus()}] coins={_player.Coins} row1Words='{rowWords}' row1CoinSounds={rowCoinSounds} row2CoinSounds={_spSounds.Since(rowMark, "coins")}");

        // ---------- H. LIFTING THE CHEST: it is lifted back, the list forgets it, nothing is lost ----------
        foreach (float f in SpGo(8)) yield return f;
        // A snapshot of bag, chest and shelf before the lift, to set against the report after it.
        SpSay($"before the lift: bag [{SpBagCensus()}] ({_player.Inventory.Items.Count} things), the chest holds [{SpChestCensus(_chests.Find(chestId))}], the shelf [{SpWaitingCensus()}]");
        foreach (float f in SpOpenTheDeedCard()) yield return f;
        foreach (float f in SpPressButton("FURNISH")) yield return f;
        // Waits for a taken cell, so the chest placed in stage 4 is known to be on the drawn
        // floor.
        foreach (float f in SpUntil(() => _screen == Screen.HomeForge && _spSeenFloor.Any(kv => kv.Value.Item3),
                     SkippedSettleSeconds, "the house's floor with the chest standing")) yield return f;
        foreach (float f in SpFor(1f)) yield return f;
        SpShot("21_forge_with_chest");
        yield return 0.5f;
        // The first taken cell is pressed with the right button, not the left used for placing.
        var standing = _spSeenFloor.First(kv => kv.Value.Item3);
        // toldMark is the length of the told lines before the lift, so only lines after it are
        // shown.
        int toldMark = _spToldLines.Count;
        SpClick(standing.Value.Item1, MouseButton.Right);
        yield return 0.8f;
        SpSay($"the chest's cell {standing.Key.Item1},{standing.Key.Item2} pressed with the right button; {_spSeenFloor.Count(kv => kv.Value.Item3)} cell(s) taken, the screen says '{_homeForge.StatusForChecks}'");
        SpShot("22_forge_lifted");
        yield return 0.5f;
        _spKeys.Tap(Key.Escape);
        float lifted = _spClock;
        // Waits for the screen to close and the roster to be empty, for up to 25.
        foreach (float f in SpUntil(() => _screen == Screen.None && _online.Storage.Roster.Count == 0, 25f, "the roster forgetting the chest after the visit")) yield return f;
        foreach (float f in SpFor(IsleJumpSnap)) yield return f;
        SpSay($"the lift told the roster {(_spClock - lifted) * 1000:F0} ms after Escape; the bag now [{SpBagCensus()}], told: {string.Join(" | ", _spToldLines.Skip(toldMark))}");
        SpShot("23_after_lift");
        yield return 0.5f;
        const int ASM_LIFT = 8;
        SpDone(ASM_LIFT, $"roster={_online.Storage.Roster.Count} mirrorChest={_chests.Find(chestId) != null} bag=[{SpBagCensus()}] things={_player.Inventory.Items.Count} shelf=[{SpWaitingCensus()}] told=[{string.Join(" | ", _spToldLines.Skip(toldMark))}]");

        // ---------- I. THE WAITING SHELF: a full bag refused, then room made and the thing collected ----------
        foreach (float f in SpGo(9)) yield return f;
        teller = SpTeller();
        foreach (float f in SpTalkTo(teller, byE: false)) yield return f;
        foreach (float f in SpChoose("OPEN MY VAULT")) yield return f;
        // The wait also needs something on the waiting shelf, for up to 12.
        foreach (float f in SpUntil(() => _screen == Screen.Storage && _storageScreen.BankUp && _vault.Waiting.Count > 0, 12f, "the vault window with a waiting shelf")) yield return f;
        foreach (float f in SpFor(0.8f)) yield return f;
        SpSay($"the vault window: {_vault.Rows} row(s), {_vault.Grid.Used} used, the shelf holds [{SpWaitingCensus()}]; bag {_player.Inventory.Items.Count} things");
        SpShot("24_waiting_shelf");
        yield return 0.5f;

        // shelfBefore is both the count logged for the refused collect and the bar the later
        // collect must go below.
        int shelfBefore = _vault.Waiting.Count;
        soundMark = _spSounds.Played.Count;
        foreach (float f in SpPressCell("waiting:0")) yield return f;
        // A fixed wait of SpFor(1.6f) rather than a condition, so the note and sound count are
        // read whatever the outcome.
        foreach (float f in SpFor(1.6f)) yield return f;
        string fullWords = _storageScreen.NoteForChecks;
        int pickupSounds = _spSounds.Since(soundMark, "pickup");
        SpSay($"collect into a full bag: the window says '{fullWords}'; the shelf {shelfBefore}->{_vault.Waiting.Count}; the pickup sound was asked for {pickupSounds} time(s)");
        SpShot("25_collect_bag_full");
        yield return 0.5f;

        // Make room by putting one thing that is not a chest away, then collect.
        var spare = SpBagThings().FirstOrDefault(t => !StorageRules.IsStorageChest(t.Item2.Asset));
        if (spare.Item2 != null)
        {
            int usedBefore = _vault.Grid.Used;
            foreach (float f in SpPressCell($"bag:{spare.Item1}")) yield return f;
            foreach (float f in SpAfterClick(() => _vault.Grid.Used > usedBefore, $"'{spare.Item2.Name}' put away to make room", 12f)) yield return f;
        }
        // The bag count before the collect, for the before->after pair in the log.
        int bagBeforeCollect = _player.Inventory.Items.Count;
        foreach (float f in SpPressCell("waiting:0")) yield return f;
        // Collecting counts once the shelf holds fewer things than shelfBefore.
        foreach (float f in SpAfterClick(() => _vault.Waiting.Count < shelfBefore, "the shelf's thing collected", 12f)) yield return f;
        foreach (float f in SpFor(0.8f)) yield return f;
        SpShot("26_collected");
        yield return 0.5f;
        SpSay($"collected: the shelf {shelfBefore}->{_vault.Waiting.Count}; bag {bagBeforeCollect}->{_player.Inventory.Items.Count}; the window says '{_storageScreen.NoteForChecks}'");
        foreach (float f in SpPressButton("DONE")) yield return f;
        foreach (float f in SpUntil(() => _screen == Screen.None, 8f, "the world after DONE")) yield return f;

        const int ASM_SHELF = 9;
        SpDone(ASM_SHELF, $"fullWords='{fullWords}' pickupSoundsOnRefusal={pickupSounds} shelfN={_vault.Waiting.Count} noteAfter='{_storageScreen.NoteForChecks}' vault=[{SpVaultCensus()}] rows={_vault.Rows} bag=[{SpBagCensus()}] coins={_player.Coins}");
        // Sends the closing signal with the same facts as the ready signal at the start.
        SpSignal("main-over", SpFacts());
        SpSay("the main script is over.");
    }
}
