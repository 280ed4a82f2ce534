using System.Numerics;
using Belnozo.Entities;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>The keys, the typed characters and the buttons let go: each goes first to whatever
/// box has its own keys, then past the question guard to the open screen, and only then to the
/// world.</summary>
public sealed partial class Game
{
    private void OnKeyDown(IKeyboard keyboard, Key key, int _)
    {
        if (Probe is not null) return;
        bool ctrl = keyboard.IsKeyPressed(Key.ControlLeft) || keyboard.IsKeyPressed(Key.ControlRight);
        bool shift = keyboard.IsKeyPressed(Key.ShiftLeft) || keyboard.IsKeyPressed(Key.ShiftRight);
        if (OfficialKey(key)) return;
        if (ChatKeyDown(key, keyboard)) return;

        // The boxes with their own keys come before the guard.
        if (_report.IsOpen)
        {
            if (key == Key.Escape) _report.Close();
            else _report.OnKeyDown(key);
            return;
        }
        if (_amount.IsOpen)
        {
            if (key == Key.Escape) _amount.Close();
            return;
        }
        if (_salvage.IsOpen)
        {
            if (key == Key.Escape) _salvage.Close();
            return;
        }
        if (Question.KeyDown(key)) return;

        if (WindowMode.TogglesFullscreen(key, TypingNow)) { ToggleFullscreen(); return; }
        if (TakeTalkKey(key)) return;
        if (TrailerKey(key)) return;
        if (key is Key.Y or Key.N && AnswerInviteKey(key)) return;
        if (AnswerQuestInviteKey(key)) return;
        if (AnswerDesignKey(key)) return;
        if (AnswerDungeonKey(key)) return;
        if (WorldBossKey(key)) return;
        if (key == Key.F12) { RequestScreenshot(); return; }
        if (key == Key.F9) { ToggleRecording(scenery: shift); return; }

        // A screen that takes typing has every key.
        switch (_screen)
        {
            case Screen.Portal when _portal.IsOpen:
                _portal.OnKeyDown(key);
                return;
            case Screen.BuildingForge:
                _buildingForge.OnKeyDown(key, ctrl);
                return;
            case Screen.Homestead:
                _homestead.OnKeyDown(key, ctrl, shift);
                return;
            case Screen.PoiForge:
                _poiForge.OnKeyDown(key, ctrl);
                if (key == Key.Escape && !_poiForge.IsTyping) LeaveForge();
                return;
            case Screen.QuestForge when _questForge.IsTyping:
                _questForge.OnKeyDown(key);
                return;
            case Screen.MainMenu when _mainMenu is { OnlineShowing: true } menu:
                menu.OnlineKeyDown(key, shift, ctrl, ctrl && key == Key.V ? ClipboardText(keyboard) : null);
                return;
            case Screen.Storage:
                _storageScreen.OnKeyDown(key);
                return;
        }
        if (TypingNow)
        {
            switch (_screen)
            {
                case Screen.Forge: _forge.OnKeyDown(key); return;
                case Screen.ArmourForge: _armourForge.OnKeyDown(key); return;
                case Screen.Settlements: _settlementForge.OnKeyDown(key); return;
                case Screen.Mayor: _mayorForge.OnKeyDown(key); return;
                case Screen.MobForge: _mobForge.OnKeyDown(key, ctrl); return;
                case Screen.AssetForge: _assetForge.OnKeyDown(key, ctrl); return;
                case Screen.DungeonForge: _dungeonForge.OnKeyDown(key, ctrl); return;
            }
            return;
        }

        // The bag held open for a lesson keeps its tabs shut.
        if (BagLessonHolds && key is Key.Tab or Key.M or Key.L or Key.K or Key.J) return;
        if (_screen == Screen.None && WrenTalking && key is Key.E or Key.Space or Key.Enter or Key.KeypadEnter)
        {
            WrenPress();
            return;
        }
        if (_screen == Screen.None && FishingKey(key)) return;

        switch (key)
        {
            case Key.Escape:
                if (_screen == Screen.MainMenu)
                {
                    _mainMenu?.BackOut();
                    return;
                }
                if (_screen is Screen.Loading or Screen.Intro) return;
                if (_screen == Screen.None)
                {
                    if (StoryHoldsControls) return;
                    OpenScreen(Screen.Pause);
                    SetMouseCaptured(false);
                    return;
                }
                if (TabOf(_screen).HasValue) LeaveForge();
                else if (!BagLessonHolds) CloseScreen();
                return;
            case Key.Tab:
                TogglePlayerTab(Screen.Inventory);
                return;
            case Key.M:
                TogglePlayerTab(Screen.Map);
                return;
            case Key.J:
                TogglePlayerTab(Screen.Journal);
                return;
            case Key.K:
                TogglePlayerTab(Screen.Skills);
                return;
            case Key.L:
                TogglePlayerTab(Screen.Levels);
                return;
            case Key.O:
                ToggleSocial();
                return;
        }

        // What follows acts in the world, with no screen open and the hands free.
        if (_screen != Screen.None || !_player.IsAlive || StoryHoldsControls) return;
        if (key >= Key.Number1 && key <= Key.Number6)
        {
            _player.UseHotbarSlot(key - Key.Number1);
            return;
        }
        switch (key)
        {
            case Key.E:
                Interact();
                return;
            case Key.R:
                if (PoleInHand) CycleBait();
                return;
            case Key.F:
                ToggleSightedDoor();
                return;
            case Key.H:
                SummonMount();
                return;
            case Key.T:
                if (_sightedVillager is { } tradeWith && tradeWith.Trades && !FightRefuses())
                {
                    _trade.Open(tradeWith);
                    OpenScreen(Screen.Trade);
                }
                return;
            case Key.Enter or Key.KeypadEnter:
                if (Online) _chat.Open();
                return;
        }
    }

    /// <summary>E at what the eye is on: a person first, then a bench, a cast from a boat, the ride,
    /// what can be gathered, the flax, a place's chest or door, a dungeon's door, and last a cast
    /// with the pole over water.</summary>
    private void Interact()
    {
        if (_sightedVillager is { } talkTo)
        {
            _dialogue.Open(talkTo, _player);
            OpenScreen(Screen.Dialogue);
        }
        else if (_benches.Interact(_player)) { }
        else if (_vehicles.Riding is { Kind: Rendering.VehicleKind.Boat } && TryCast()) { }
        else if (Online ? OnlineVehicleInteract() : _vehicles.Interact(_player, aground: _player.OnGround, world: _world)) { }
        else if (Online ? OnlineGatherPress() : _resources.Gather(_player, DoorEye, _camera.Forward)) { }
        else if (Online ? OnlineFlaxPress() : _wildFlax.Interact(_player)) { }
        else if (!Online && _pois.Interact(_player)) { }
        else if (Online && OnlinePoiPress()) { }
        else if (Online ? OnlineDungeonPress() : _dungeons.Interact(_player)) { }
        else if (TryCast()) { }
    }

    /// <summary>A tab of the player's bar opens from the world or another tab, and closes itself.</summary>
    private void TogglePlayerTab(Screen tab)
    {
        if (_screen == tab) { CloseScreen(); return; }
        if (_screen == Screen.None || IsPlayerTab(_screen)) OpenScreen(tab);
    }

    private void OnKeyChar(IKeyboard keyboard, char c)
    {
        if (Probe is not null) return;
        if (Question.Typed()) return;
        if (OfficialCharacter(c)) return;
        if (ChatOpen) { _chat.OnCharacter(c); return; }
        if (_report.IsOpen) { _report.OnCharacter(c); return; }
        switch (_screen)
        {
            case Screen.BuildingForge: _buildingForge.OnCharacter(c); break;
            case Screen.Homestead: _homestead.OnCharacter(c); break;
            case Screen.Settlements: _settlementForge.OnCharacter(c); break;
            case Screen.Mayor: _mayorForge.OnCharacter(c); break;
            case Screen.Forge: _forge.OnCharacter(c); break;
            case Screen.ArmourForge: _armourForge.OnCharacter(c); break;
            case Screen.MobForge: _mobForge.OnCharacter(c); break;
            case Screen.AssetForge: _assetForge.OnCharacter(c); break;
            case Screen.DungeonForge: _dungeonForge.OnCharacter(c); break;
            case Screen.PoiForge: _poiForge.OnCharacter(c); break;
            case Screen.Portal: _portal.OnCharacter(c); break;
            case Screen.QuestForge: _questForge.OnCharacter(c); break;
            case Screen.Storage: _storageScreen.OnCharacter(c); break;
            case Screen.MainMenu when _mainMenu is not null: _mainMenu.OnlineCharacter(c); break;
        }
    }

    private void OnMouseUp(IMouse mouse, MouseButton button)
    {
        if (Probe is not null) return;
        // Letting go always drops the guard, even when a box swallows the release.
        _player?.HoldBlock(false);
        if (Question.Release(button)) return;
        if (button == MouseButton.Left && OfficialRelease()) return;
        Vector2 ui = ToUiSpace(mouse.Position);
        if (button == MouseButton.Right)
        {
            if (_screen == Screen.Map) _map.OnPointerRightUp(ui);
            if (_screen == Screen.BuildingForge) _buildingForge.OnPointerRightUp(ui);
            return;
        }
        if (button != MouseButton.Left) return;
        switch (_screen)
        {
            case Screen.Portal: _portal.OnRelease(ui); break;
            case Screen.BuildingForge: _buildingForge.OnPointerUp(ui); break;
            case Screen.Homestead: _homestead.OnPointerUp(ui); break;
            case Screen.Forge: _forge.OnPointerUp(ui); break;
            case Screen.ArmourForge: _armourForge.OnPointerUp(ui); break;
            case Screen.AssetForge: _assetForge.OnPointerUp(ui); break;
            case Screen.BiomeForge: _biomeForge.OnPointerUp(ui); break;
            case Screen.MobForge: _mobForge.OnPointerUp(ui); break;
            case Screen.DungeonForge: _dungeonForge.OnPointerUp(ui); break;
            case Screen.PoiForge: _poiForge.OnPointerUp(ui); break;
            case Screen.Settlements: _settlementForge.OnPointerUp(ui); break;
            case Screen.Mayor: _mayorForge.OnPointerUp(ui); break;
            case Screen.Vehicles: _vehicleForge.OnPointerUp(ui); break;
            case Screen.JobBench: _jobBench.OnPointerUp(ui); break;
            case Screen.Character:
            {
                var framebuffer = _window.FramebufferSize;
                float scale = UiScaleFor(framebuffer);
                _character.OnPointerUp(ui, (int)(framebuffer.X / scale), (int)(framebuffer.Y / scale));
                break;
            }
            case Screen.Inventory: _inventory.OnPointerUp(ui, _player); break;
            case Screen.Oven: _ovenScreen.OnPointerUp(ui, _player); break;
            case Screen.Mill: _millScreen.OnPointerUp(ui, _player); break;
            case Screen.Trade: _trade.OnPointerUp(); break;
            case Screen.Map: _map.OnPointerUp(ui); break;
            case Screen.MainMenu when _mainMenu is not null: _mainMenu.OnlinePointerUp(); break;
        }
    }
}
