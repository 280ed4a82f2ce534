using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

// The pack storage through the server: every door of the bank and the chests asks the session's
// storage bank, and its answers are heard here.
public sealed partial class Game : IDisposable
{
    /// <summary>Keeps the storage bank in step with the session: a new session's dials and no waiting orders,
    /// the session's vault and chests, orders unanswered for too long refused, and the answers that came in
    /// heard while the world is in play.</summary>
    void TickOnlineStorage(OnlineSession session)
    {
        // Compared by reference: any new session object, even for the same server, resets the
        // waiting orders and dials.
        if (!ReferenceEquals(_storageSession, session))
        {
            // A new session: nothing that went with the one before it.
            _storageSession = session;
            // Orders from the old session are dropped without being answered, since their sequence
            // numbers belong to it.
            _storageWaiting.Clear();
            _storagePerson = null;
            // The dials from the content files first, then the session's own on top.
            StorageDials.Load(Paths.ContentRoot);
            if (session.Storage.Dials is { } dials) StorageDials.Adopt(dials);
        }
        // When the session hands over a new vault the chests follow it and the cached ground spots
        // are cleared.
        if (!ReferenceEquals(_vault, session.Storage.Vault))
        {
            _vault = session.Storage.Vault;
            _chests = session.Storage.Chests;
            _chestGround.Clear();
        }
        var homes = _homes;
        // Home chests are turned off while the session's storage is in use.
        if (homes is { Chests: not null }) _homes.Chests = null;
        // An order the bank never answered is refused.
        for (int i = _storageWaiting.Count - 1; i >= 0; i--)
        {
            var (seq, sent, then) = _storageWaiting[i];
            // An order is refused once more than 20 seconds of session clock pass without an
            // answer; exactly 20 still waits.
            if (session.ClockNow - sent <= 20.0) continue;
            _storageWaiting.RemoveAt(i);
            then(new StResult { Seq = seq, Outcome = StOutcome.Refused, Line = "THE BANK DID NOT ANSWER" });
        }
        // Timeouts still run outside play, but answers stay queued until the world is in play.
        if (!WorldInPlay) return;   // answers wait until the world is in play
        while (session.StorageResults.TryDequeue(out var word)) HeardStorage(word);
    }

    /// <summary>An answer from the storage bank: the sounds that go with it, then the order that waited for it,
    /// or else its line on the storage screen or as a notice.</summary>
    void HeardStorage(StResult word)
    {
        if (word.Bought) Sfx.Play("coins", 1f, 1f);
        if (word.Outcome == StOutcome.Done && word.Kind is StAskKind.Deposit or StAskKind.ChestDeposit or StAskKind.Withdraw
                                                         or StAskKind.ChestWithdraw or StAskKind.Collect)
            Sfx.Play("pickup", 0.5f, 1f);
        // Sequence 0 is never a waiting order, so such an answer always goes to the screen or a
        // notice.
        int waiting = word.Seq == 0 ? -1 : _storageWaiting.FindIndex(w => w.Seq == word.Seq);
        if (waiting >= 0)
        {
            var then = _storageWaiting[waiting].Then;
            _storageWaiting.RemoveAt(waiting);
            // An answer with a waiting order goes only to that order and never shows its line
            // here, even after the sounds.
            then(word);
            return;
        }
        // An empty line with nothing waiting shows nothing.
        if (word.Line.Length == 0) return;
        if (_screen == Screen.Storage) _storageScreen.Say(word.Line);
        else Told(word.Line);
    }

    /// <summary>Every storage chest the session knows of, with where it stands; none without a session.</summary>
    System.Collections.Generic.IEnumerable<(string Id, System.Numerics.Vector3 At)> OnlineChestSpots()
    {
        if (_online is not { } session) yield break;
        foreach (var info in session.Storage.Roster.Values) yield return (info.Id, info.At);
    }

    /// <summary>Asks the session's storage bank something, and names where the answer goes.</summary>
    /// <param name="ask">What is asked, without its order.</param>
    /// <param name="then">What to do with the answer - null lets it go to the storage screen or a notice.</param>
    /// <returns>Whether the order was sent - false without a session.</returns>
    bool OnlineStorageAsk(StAsk ask, Action<StResult>? then)
    {
        if (_online is not { } session) return false;
        uint seq = session.SendStorage(ask);
        // A zero sequence means the order was not sent, so nothing is queued to wait for it.
        if (seq == 0u) return false;
        // Orders without a callback are not tracked, so their answers show on the screen and are
        // never timed out.
        if (then != null) _storageWaiting.Add((seq, session.ClockNow, then));
        return true;
    }

    /// <summary>Shows a storage answer's line on the storage screen when it is open, otherwise as a
    /// notice.</summary>
    void SayOnTheWindow(StResult word)
    {
        if (word.Line.Length > 0 && _screen == Screen.Storage) _storageScreen.Say(word.Line);
        else if (word.Line.Length > 0) Told(word.Line);
    }

    /// <summary>The bank, opened from a conversation - online, the server answers whether it opens.</summary>
    partial void OnlineOpenVault(Villager teller, ref bool handled)
    {
        // The request is marked handled at once, whatever the server says later.
        handled = true;
        if (!OnlineStorageAsk(new StAsk { Kind = StAskKind.OpenVault, Who = OnlineShopLink.Ref(teller) }, word =>
        {
            // The answer comes later, so it is ignored once the conversation screen has closed.
            if (_screen != Screen.Dialogue)
            {
                return;
            }
            if (word.Outcome != StOutcome.Done)
            {
                _dialogue.Said(word.Line, false);
                return;
            }
            _storagePerson = teller;
            _storageScreen.OpenBank(_vault, _player);
            OpenScreen(Screen.Storage);
        }))
        {
            // A false return means the question was never sent, so no answer will arrive.
            _dialogue.Said("THE BANK IS NOT ANSWERING", false);
        }
    }

    partial void OnlineBuyRowLine(Villager teller, ref bool handled)
    {
        handled = true;
        if (!OnlineStorageAsk(new StAsk
            {
                Kind = StAskKind.BuyRow,
                Who = OnlineShopLink.Ref(teller),
            }, word =>
            {
                // The answer can arrive after the dialogue has closed, so it is only shown while
                // the dialogue is still up.
                if (_screen == Screen.Dialogue)
                    _dialogue.Said(word.Line, word.Outcome == StOutcome.Done && word.Bought);
            }))
            _dialogue.Said("THE BANK IS NOT ANSWERING", false);
    }

    // Move one item one way, only when it is actually there - a miss sends nothing.
    partial void OnlineMove(StAskKind kind, Chest? chest, ItemDefinition item, ref bool sent)
    {
        var word = new StAsk { Kind = kind, Id = item.Id, Count = item.Count };
        int found;
        switch (kind)
        {
            case StAskKind.Deposit: case StAskKind.ChestDeposit:
                word.Square = (short)_player.Inventory.IndexOf(item);
                // Only the first 24 bag squares can be sent; an item outside them, or not in the
                // bag at all, sends nothing.
                if (word.Square is < 0 or >= 24) return;
                break;
            case StAskKind.Withdraw:
                word.Slot = (short)_vault.Grid.IndexOf(item);
                if (word.Slot < 0) return;
                break;
            case StAskKind.ChestWithdraw:
                // Without a chest, IndexOf is never reached and the miss sends nothing.
                found = chest?.Grid.IndexOf(item) ?? -1;
                word.Slot = (short)found;
                if (found < 0) return;
                break;
            case StAskKind.Collect:
                // Waiting items are found by reference, so of two equal items only the one that
                // was given is matched.
                word.Slot = (short)_vault.Waiting.ToList().FindIndex(w => ReferenceEquals(w, item));
                if (word.Slot < 0) return;
                break;
            default:
                return;
        }
        // Bank moves need the teller who opened the vault, and chest moves need the chest; either
        // one missing sends nothing.
        if (kind is StAskKind.Deposit or StAskKind.Withdraw or StAskKind.Collect)
        {
            var villager = _storagePerson;
            if (villager == null) return;
            word.Who = OnlineShopLink.Ref(villager);
        }
        else
        {
            if (chest == null) return;
            word.Chest = chest.Id;
        }
        sent = OnlineStorageAsk(word, SayOnTheWindow);
    }

    partial void OnlineBuyRow(ref string said)
    {
        if (_storagePerson is not { } teller
            || !OnlineStorageAsk(new StAsk
            {
                Kind = StAskKind.BuyRow,
                Who = OnlineShopLink.Ref(teller),
            }, SayOnTheWindow))
        {
            said = "THE BANK IS NOT ANSWERING";
            return;
        }
        said = "ASKING THE TELLER...";
    }

    partial void OnlineBuyChest(string styleAssetId, ref string said)
    {
        if (_storagePerson is not { } carpenter
            || !OnlineStorageAsk(new StAsk
                {
                    Kind = StAskKind.BuyChest,
                    Who = OnlineShopLink.Ref(carpenter),
                    Text = styleAssetId,
                }, SayOnTheWindow))
        {
            said = "THE CARPENTER IS NOT ANSWERING";
            return;
        }
        said = "ASKING THE CARPENTER...";
    }

    partial void OnlineOpenChest(string chestId, ref bool handled)
    {
        handled = true;
        if (!OnlineStorageAsk(new StAsk { Kind = StAskKind.OpenChest, Chest = chestId }, word =>
        {
            // A late answer after the player has left play opens nothing.
            if (_screen != Screen.None) return;
            if (word.Outcome != StOutcome.Done)
            {
                // A refusal with no words is dropped quietly.
                if (word.Line.Length > 0) Told(word.Line);
                return;
            }
            _storageScreen.OpenChest(_chests.GetOrCreate(chestId), _player);
            OpenScreen(Screen.Storage);
        }))
            Told("THE CHEST WILL NOT OPEN NOW");
    }

    partial void OnlineChestWord(StAskKind kind, Chest chest, string text)
    {
        OnlineStorageAsk(new StAsk
        {
            Kind = kind,
            Chest = chest.Id,
            Text = text,
        }, SayOnTheWindow);
    }
}
