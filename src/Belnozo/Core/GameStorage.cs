using System.Globalization;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Homesteads = Belnozo.World.Homesteads;

namespace Belnozo.Core;

// The pack storage - the bank vault and the storage chests, offline and through the server -
// and the storage pilot, a scripted body that works them through the same keyboard and mouse
// a player uses and writes down what the game reports.
public sealed partial class Game
{
    // ---- the storage, online ---------------------------------------------------

    // Each door of the storage asks the server first when online; the asks are in GameOnlineStorage.cs.
    partial void OnlineOpenVault(Villager teller, ref bool handled);
    partial void OnlineBuyRowLine(Villager teller, ref bool handled);
    partial void OnlineMove(StAskKind kind, Chest? chest, ItemDefinition item, ref bool sent);
    partial void OnlineBuyRow(ref string said);
    partial void OnlineBuyChest(string styleAssetId, ref string said);
    partial void OnlineOpenChest(string chestId, ref bool handled);
    partial void OnlineChestWord(StAskKind kind, Chest chest, string text);

    // ---- the pack storage: the bank, and the storage chests ---------------------

    // Binds the storage screen's moves and the dialogue's bank and chest-shop requests once.
    private void InitStorage()
    {
        _storageScreen = new StorageScreen(_widgets);
        _storageScreen.CloseRequested += CloseScreen;
        _storageScreen.Deposit = DepositToVault;
        _storageScreen.Withdraw = WithdrawFromVault;
        _storageScreen.Collect = CollectFromShelf;
        _storageScreen.BuyRow = BuyVaultRow;
        _storageScreen.BuyChest = BuyStorageChest;
        _storageScreen.DepositChest = DepositToChest;
        _storageScreen.WithdrawChest = WithdrawFromChest;
        _storageScreen.LabelChest = LabelStorageChest;
        _storageScreen.IconChest = IconStorageChest;
        _storageScreen.QuietMoves = () => Online;

        _dialogue.BankOf = _ => new DialogueScreen.BankCounter(
            _vault.NextRowPrice, _vault.AtMax);
        _dialogue.VaultRequested += teller =>
        {
            if (StorageRefused(teller)) return;
            var handled = false;
            // Online the server decides; the offline path below runs only when there is no
            // session.
            if (Online) OnlineOpenVault(teller, ref handled);
            if (Online) return;
            _storagePerson = teller;
            _storageScreen.OpenBank(_vault, _player);
            OpenScreen(Screen.Storage);
        };
        _dialogue.RowRequested += teller =>
        {
            if (StorageRefused(teller)) return;
            var handled = false;
            if (Online) OnlineBuyRowLine(teller, ref handled);
            if (Online) return;
            var outcome = StorageRules.BuyRow(_vault, _player, out var price);
            // The coins sound is for a sale only, never for a turn-away.
            if (outcome == RowSale.Bought) Sfx.Play("coins"); // a SALE only - never the turn-away
            _dialogue.Said(StorageRules.Says(outcome, price, _vault.Rows, _vault.Slots),
                outcome == RowSale.Bought);
        };
        _dialogue.ChestShopRequested += carpenter =>
        {
            // Someone who does not sell chests leaves the request alone, so no dialogue line is
            // said.
            if (!StorageRules.SellsChests(carpenter.TypeId)) return;
            if (StorageRefused(carpenter)) return;
            // No home and no claim, no chest: there would be nowhere to put it.
            if (!StorageRules.MayBuyChest(HomesOwned(), HomesteadsOwned()))
            {
                _dialogue.Said("YOU WILL WANT SOMEWHERE TO PUT IT FIRST. GET A HOME OR STAKE A "
                               + "CLAIM, THEN COME BACK.", false);
                return;
            }
            _storagePerson = carpenter;
            _storageScreen.OpenShop(_player);
            OpenScreen(Screen.Storage);
        };
    }

    // No storage while a scripted fight is on.
    private bool StorageRefused(Villager person)
    {
        if (!ScriptedFightOn) return false;
        _dialogue.Said("NOT NOW - THE FIGHT IS ON", false);
        return true;
    }

    private int HomesOwned()
        => _homes.Deeds.Count();

    private int HomesteadsOwned()
        => _homesteads == null ? 0 : OwnHomesteads(_homesteads.Snapshot.Records);

    internal static int OwnHomesteads(
        IEnumerable<Homesteads.HomesteadRecord> records)
        => records.Count(IsTheViewers);

    internal static bool IsTheViewers(Homesteads.HomesteadRecord record)
        => record.Owner == 0L;

    private bool DepositToVault(ItemDefinition item)
    {
        if (Online)
        {
            var sent = false;
            OnlineMove(StAskKind.Deposit, null, item, ref sent);
            return sent;
        }
        return Moved(StorageMoves.Deposit(_player, _vault.Grid, item));
    }

    private bool WithdrawFromVault(ItemDefinition item)
    {
        if (Online)
        {
            var sent = false;
            OnlineMove(StAskKind.Withdraw, null, item, ref sent);
            return sent;
        }
        return Moved(StorageMoves.Withdraw(_player, _vault.Grid, item));
    }

    private bool CollectFromShelf(ItemDefinition item)
    {
        if (Online)
        {
            var sent = false;
            OnlineMove(StAskKind.Collect, null, item, ref sent);
            return sent;
        }
        return Moved(StorageMoves.Collect(_player, _vault, item));
    }

    private static bool Moved(StorageMove move) => StorageMoves.Moved(move);

    private string BuyVaultRow()
    {
        if (Online)
        {
            var said = "";
            OnlineBuyRow(ref said);
            return said;
        }
        var outcome = StorageRules.BuyRow(_vault, _player, out var price);
        if (outcome == RowSale.Bought) Sfx.Play("coins");
        return StorageRules.Says(outcome, price, _vault.Rows, _vault.Slots);
    }

    private (string Said, bool Bought) BuyStorageChest(string styleAssetId)
    {
        if (Online)
        {
            var said = "";
            OnlineBuyChest(styleAssetId, ref said);
            return (said, false);
        }
        var name = BuildingDesign.ResolveAsset(styleAssetId)?.Name ?? "Storage Chest";
        var outcome = StorageRules.BuyChest(_player, styleAssetId, name,
            HomesOwned(), HomesteadsOwned(), out var price);
        return (StorageRules.Says(outcome, price), outcome == ChestSale.Bought);
    }

    // Every storage chest the viewer can reach: the server's list online, else the homes'
    // chests and the ones placed on the viewer's own homesteads.
    private IEnumerable<(string Id, Vector3 At)> StorageChestSpots()
    {
        if (!Online)
            return _homes.StorageChests().Concat(HomesteadChestSpots());
        return OnlineChestSpots();
    }

    private IEnumerable<(string Id, Vector3 At)> HomesteadChestSpots()
    {
        if (_homesteads == null || _world == null) yield break;
        foreach (var homestead in _homesteads.Snapshot.Records)
        {
            if (!IsTheViewers(homestead)) continue;
            foreach (var prop in homestead.Plan?.Props ?? new List<Homesteads.PlacedProp>())
            {
                if (prop.Suspended || prop.ChestId is not { } chestId
                    || !StorageRules.IsStorageChest(prop.Asset))
                    continue;
                int x = homestead.FounderX + prop.X;
                int z = homestead.FounderZ + prop.Z;
                // Ground height is worked out once per tile and cached, so the generator is not
                // asked again on every frame.
                if (!_chestGround.TryGetValue((x, z), out var ground))
                    _chestGround[(x, z)] = ground = _world.Generator.GetHeight(x, z) + 1f;
                // The spot is the centre of the tile, on top of the ground.
                yield return (chestId, new Vector3(x + 0.5f, ground, z + 0.5f));
            }
        }
    }

    // The closest chest within reach that the camera is facing.
    private (string Id, Vector3 At)? NearestStorageChest()
    {
        (string Id, Vector3 At)? nearest = null;
        float best = float.MaxValue;
        var eye = DoorEye;
        var forward = _camera.Forward;
        foreach (var (id, at) in StorageChestSpots())
        {
            // The aim point is half a block above the chest's base.
            var toward = at + new Vector3(0f, 0.5f, 0f) - eye;
            float distance = toward.Length();
            // Only chests within 8 units count; a chest right at the eye is skipped, so the
            // division below never goes by zero.
            if (distance > 8f || distance < 0.001f) continue;
            // 0.35 on the dot product means within about 70 degrees of where the camera looks.
            if (Vector3.Dot(toward / distance, forward) < 0.35f) continue;
            if (distance < best)
            {
                nearest = (id, at);
                best = distance;
            }
        }
        return nearest;
    }

    private string? StorageChestPrompt()
    {
        if (_screen != Screen.None || NearestStorageChest() is not { } found) return null;
        var chest = _chests.Find(found.Id);
        // A chest with no label, or an empty one, shows the plain prompt.
        return chest?.Label is { Length: > 0 } label ? "OPEN " + label + "  E" : "OPEN CHEST  E";
    }

    private void OpenStorageChest((string Id, Vector3 At) found)
    {
        if (ScriptedFightOn)
        {
            Told("NOT NOW - THE FIGHT IS ON");
            return;
        }
        var handled = false;
        if (Online) OnlineOpenChest(found.Id, ref handled);
        if (Online) return;
        _storageScreen.OpenChest(_chests.GetOrCreate(found.Id), _player);
        OpenScreen(Screen.Storage);
    }

    private bool DepositToChest(Chest chest, ItemDefinition item)
    {
        if (Online)
        {
            var sent = false;
            OnlineMove(StAskKind.ChestDeposit, chest, item, ref sent);
            return sent;
        }
        return Moved(StorageMoves.Deposit(_player, chest.Grid, item));
    }

    private bool WithdrawFromChest(Chest chest, ItemDefinition item)
    {
        if (Online)
        {
            var sent = false;
            OnlineMove(StAskKind.ChestWithdraw, chest, item, ref sent);
            return sent;
        }
        return Moved(StorageMoves.Withdraw(_player, chest.Grid, item));
    }

    // The chest keeps the cleaned label; online the server is told the same word.
    private string LabelStorageChest(Chest chest, string text)
    {
        // The label is cleaned by the chest first, so the server gets the same word the chest
        // keeps.
        var label = chest.SetLabel(text);
        if (Online) OnlineChestWord(StAskKind.Label, chest, label);
        return label;
    }

    private void IconStorageChest(Chest chest, string icon)
    {
        chest.SetIcon(icon);
        if (Online) OnlineChestWord(StAskKind.Icon, chest, chest.Icon);
    }

    // Chests that are gone give their contents back to the bag, or to the bank when it is full.
    private void ReleaseChests(IReadOnlyList<string> ids)
    {
        // Online the chests belong to the server, so nothing is released here.
        if (Online) return;
        int sent = 0;
        foreach (var id in ids)
            sent += _chests.Release(id, _player.Inventory, _vault);
        if (sent > 0)
            Told($"{sent} THING(S) WERE SENT TO YOUR BANK - THE BAG WAS FULL");
    }

    private void MarkStorageChests()
    {
        // Marks are rebuilt from scratch, so a chest that has lost its icon also loses its mark.
        _hud.ChestMarks.Clear();
        foreach (var (id, at) in StorageChestSpots())
        {
            if (_chests.Find(id) is { Icon: { Length: > 0 } icon })
                _hud.ChestMarks.Add((at, icon));
        }
    }

    #region Test pilot (STORAGE_TEST) - the pack storage, by what the game itself reports
    // A scripted body at the keyboard and the mouse, driven by what the game reports rather
    // than by the keys it holds.

    internal static bool StoragePilotOn => StoragePilot.Length > 0;

    private (IKeyboard Keyboard, IMouse Mouse) WrapForTheStoragePilot(
        IKeyboard keyboard, IMouse mouse)
    {
        if (StoragePilot.Length == 0) return (keyboard, mouse);
        _spKeys = new BotKeyboard(keyboard);
        _spMouse = new BotMouse(mouse);
        return (_spKeys, _spMouse);
    }

    // ---- what it testifies ----------------------------------------------------

    private void SpSay(string line)
        => Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"PILOT storage [{_spClock:F1}]: {line}"));

    // What it heard - the line the player would have read - kept where an assert can find it.
    private void SpHeard(string line)
    {
        _spToldLines.Add(line);
        SpSay($"the game told the player: '{line}'");
    }

    private void TickStoragePilot(float dt)
    {
        if (StoragePilot.Length == 0 || _spKeys == null || _spMouse == null) return;
        _spKeys.Tick();
        _spClock += dt;
        if (_spSounds != null) _spSounds.Clock = _spClock;

        // What the game says is clickable, as the widgets reported drawing it last frame.
        (_spFillButtons, _spButtons) = (_spButtons, _spFillButtons);
        _spFillButtons.Clear();
        if (!_spStarted)
        {
            _spStarted = true;
            // The button hook is set only on the first tick, so it is never wired at all when the
            // pilot is off.
            Widgets.ButtonSeen = (label, x, y, w, h) =>
                _spFillButtons[label] = new Vector2(x + w * 0.5f, y + h * 0.5f);
            _storageScreen.Seen = _spSeenStorage;
            _homeForge.FloorSeen = _spSeenFloor;
            _spSounds = new SpSounds(SpSay);
            Sfx.Override = _spSounds;
            SpSay($"the pilot is on ('{StoragePilot}'); frames to {StorageShots ?? "nowhere"}, "
                  + $"signals in {StorageSignals ?? "nowhere"}");
        }

        // A click's release comes due on a later tick, so the game sees the button down for at
        // least one frame.
        if (_spReleaseAt is >= 0f and var due && _spClock >= due)
        {
            _spReleaseAt = -1f;
            _spMouse.Release(_spHeld);
        }

        // The facts, from the outside, every five seconds.
        _spLogIn -= dt;
        if (_spLogIn <= 0f)
        {
            _spLogIn = 5f;
            SpSay(SpFacts());
        }

        // Once the pilot is dead the facts keep being logged, but the script never moves again.
        if (_spDead) return;
        if (_spRun == null)
        {
            // The script starts only once the body is online, in play and alive.
            if (_online == null || !OnlineInPlay || !_player.IsAlive) return;
            // The script is chosen once; a pilot name containing "second" runs the second script
            // and every other name runs the main one.
            _spRun = (StoragePilot.Contains("second", StringComparison.Ordinal)
                ? SpSecondScript()
                : SpMainScript()).GetEnumerator();
        }

        // Each step the script yields is a wait in seconds, and a yield of zero resumes on the
        // next tick.
        _spWait -= dt;
        if (_spWait > 0f) return;
        try
        {
            if (!_spRun.MoveNext())
            {
                _spDead = true;
                SpSay("the script is over.");
                return;
            }

            _spWait = _spRun.Current;
        }
        catch (Exception ex)
        {
            _spDead = true;
            SpSay($"THE PILOT THREW: {ex}");
            SpSignal("threw", ex.ToString());
        }
    }

    // The body, the purse, the screen and what the session's storage holds.
    private string SpFacts()
    {
        var session = _online;
        var storage = session?.Storage;
        string keeps = storage == null ? "-" : string.Join(",",
            storage.Roster.Values.Select(i =>
                $"{i.Id}@{i.At.X:F0},{i.At.Y:F0},{i.At.Z:F0}[{i.Used}]"));
        return string.Create(CultureInfo.InvariantCulture,
            $"{_player.Position.X:F0},{_player.Position.Y:F0},{_player.Position.Z:F0}, "
            + $"{_player.Coins} coins, bag {_player.Inventory.Items.Count}; screen {_screen}; "
            + $"vault {storage?.Vault.Rows ?? -1} rows {storage?.Vault.Grid.Used ?? -1} used "
            + $"{storage?.Vault.Waiting.Count ?? -1} waiting; roster [{keeps}]; "
            + $"homes {_homes.Deeds.Count()}; "
            + $"results heard {session?.StorageResults.Count ?? -1}");
    }

    // The next frame is kept as a PNG under this name.
    private void SpShot(string name) => _spShotPending = name;

    private void CaptureStoragePilotShot()
    {
        // The pending name is cleared before the capture, so a failed frame is not retried on
        // every tick.
        var name = _spShotPending;
        if (name == null) return;
        _spShotPending = null;
        var output = StorageShots;
        if (output == null) return;
        try
        {
            var framebuffer = _window.FramebufferSize;
            int width = framebuffer.X;
            int height = framebuffer.Y;
            if (width <= 0 || height <= 0) return;
            // Three bytes a pixel: a 1920x1080 frame takes 6,220,800 bytes.
            var rgb = new byte[width * height * 3];
            // Rows of RGB bytes are not four-byte aligned for most widths, so packing is set to 1
            // while reading and put back to the default 4 afterwards.
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            _gl.ReadPixels(0, 0, (uint)width, (uint)height,
                PixelFormat.Rgb, PixelType.UnsignedByte, rgb.AsSpan());
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
            Directory.CreateDirectory(output);
            // The rows are flipped because OpenGL reads from the bottom row up, while PNG stores
            // the top row first.
            PngFile.Write(Path.Combine(output, name + ".png"), width, height,
                ProbeShot.FlipRows(rgb, width, height));
            SpSay($"kept {name}.png ({width}x{height}).");
        }
        catch (Exception ex)
        {
            SpSay($"the frame {name} could not be kept: {ex.Message}");
        }
    }

    private void SpSignal(string name, string text)
    {
        var directory = StorageSignals;
        if (directory == null) return;
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name + ".txt"), text);
        }
        catch (Exception ex)
        {
            SpSay($"the note {name} could not be written: {ex.Message}");
        }
    }

    private bool SpSignalIs(string name)
    {
        var directory = StorageSignals;
        return directory != null && File.Exists(Path.Combine(directory, name + ".txt"));
    }

    #endregion

    // ---- how it presses and waits ---------------------------------------------

    // From UI units to window coordinates, so the click lands where the game drew the button.
    private Vector2 SpWindowOf(Vector2 ui)
    {
        var framebuffer = _window.FramebufferSize;
        var window = _window.Size;
        // The framebuffer can be larger than the window on scaled displays, so a window with 1000
        // units of width and a framebuffer of 2000 pixels gives 2 pixels per unit; a zero-sized
        // window falls back to 1.
        float toPixelX = window.X > 0 ? (float)framebuffer.X / window.X : 1f;
        float toPixelY = window.Y > 0 ? (float)framebuffer.Y / window.Y : 1f;
        float scale = UiScaleFor(framebuffer);
        // UI points are scaled to framebuffer pixels, then divided back to window coordinates,
        // because the mouse moves in window coordinates.
        return new Vector2(ui.X * scale / toPixelX, ui.Y * scale / toPixelY);
    }

    // Presses the button at a UI point; the release follows on a later tick.
    private void SpClick(Vector2 ui, MouseButton button = MouseButton.Left)
    {
        var mouse = _spMouse;
        if (mouse == null) return;
        // A previous click still down: release it FIRST, so the two never overlap.
        if (_spReleaseAt >= 0f)
        {
            mouse.Release(_spHeld);
            _spReleaseAt = -1f;
        }

        mouse.MoveTo(SpWindowOf(ui));
        _spHeld = button;
        mouse.Press(button);
        _spClickAt = _spClock;
        _spReleaseAt = _spClock + SharkDiveShare;
    }

    // Turns the camera toward a point by moving the mouse; true once it is facing it.
    // Without a captured mouse there is no look.
    private bool SpAim(Vector3 target)
    {
        var mouse = _spMouse;
        if (mouse == null || !_mouseCaptured) return false;
        var eye = DoorEye;
        var toward = target - eye;
        float yaw = MathF.Atan2(toward.Z, toward.X);
        float pitch = MathF.Atan2(toward.Y,
            MathF.Sqrt(toward.X * toward.X + toward.Z * toward.Z));
        // IEEERemainder wraps the yaw difference into -pi..pi, so the camera turns the short way
        // round: a target at 350 degrees seen from 10 degrees gives a turn of -20 degrees, not
        // +340.
        float turn = (float)MathF.IEEERemainder(yaw - _camera.Yaw, 2 * MathF.PI);
        float lift = pitch - _camera.Pitch;
        // Within about three degrees on both axes the camera counts as facing the point; a tighter
        // test could keep the mouse nudging back and forth without ever reaching it.
        if (MathF.Abs(turn) < 0.05f && MathF.Abs(lift) < 0.05f) return true;
        // Each nudge is clamped to at most 60 pixels across and 40 up or down, so a wide turn
        // takes several ticks and never overshoots in one jump.
        mouse.MoveBy(new Vector2(
            Math.Clamp(turn / LookPerPixel * WorldBossNameUnder, -60f, 60f),
            Math.Clamp(-lift / LookPerPixel * WorldBossNameUnder, -40f, 40f)));
        return false;
    }

    // Waits for an answer - or for the give-up, which fails with everything it knows.
    private IEnumerable<float> SpUntil(Func<bool> condition, float seconds, string what)
    {
        if (_spDead) yield break;
        float started = _spClock;
        while (!condition())
        {
            // On a give-up the pilot is marked dead and a "failed" note is written, so every later
            // wait ends at once too.
            if (_spClock - started > seconds)
            {
                SpSay($"FAILED: no {what} in {seconds:F0} s - {SpFacts()}");
                SpSignal("failed", $"no {what} in {seconds:F0} s");
                _spDead = true;
                yield break;
            }

            yield return 0f;
        }
    }

    // Wait out a duration, still ticking each frame.
    private IEnumerable<float> SpFor(float seconds)
    {
        float started = _spClock;
        while (_spClock - started < seconds && !_spDead)
            yield return 0f;
    }

    // Waits for the driver's go signal for a scene, lets it settle, then logs the facts.
    private IEnumerable<float> SpGo(int scene)
    {
        SpSay($"scene {scene}: waiting for the driver to set the body down (go-{scene}).");
        foreach (float tick in SpUntil(() => SpSignalIs($"go-{scene}"), 900f,
                     $"go-{scene} from the driver"))
            yield return tick;
        // After the go signal, the scene waits a moment for the body to settle before it logs its
        // facts and starts.
        foreach (float tick in SpFor(IsleJumpSnap))
            yield return tick;
        SpSay($"scene {scene} begins: {SpFacts()}");
    }

    private void SpDone(int scene, string facts)
    {
        SpSay($"scene {scene} over: {facts}");
        SpSignal($"done-{scene}", facts);
    }

    // The centre of a button drawn last frame, by its label or the start of it.
    private Vector2? SpButton(string label)
    {
        // An exact label wins; otherwise the first label that starts with the text is taken, and
        // which one that is depends on the dictionary's order.
        if (_spButtons.TryGetValue(label, out var at)) return at;
        foreach (var (seen, centre) in _spButtons)
        {
            if (seen.StartsWith(label, StringComparison.Ordinal)) return centre;
        }
        return null;
    }

    private string SpButtonsSeen() => string.Join(" / ", _spButtons.Keys);

    // Taps E while in play, no more than once every two seconds, until the deed card shows.
    private IEnumerable<float> SpOpenTheDeedCard()
    {
        // Starting ten seconds in the past lets the first E go out at once; after that E is tapped
        // at most once every two seconds.
        float lastTap = -10f; // so the first tap is not held off
        foreach (float tick in SpUntil(() =>
                 {
                     // E is tapped only while in play, so a tap never lands on a screen that is
                     // already open.
                     if (_screen == Screen.None && _spClock - lastTap > 2f)
                     {
                         _spKeys!.Tap(Key.E);
                         lastTap = _spClock;
                     }
                     return _screen == Screen.HomeDeed;
                 }, 25f,
                 "the house's card after E"))
            yield return tick;
        foreach (float tick in SpFor(1f))
            yield return tick;
    }
}
