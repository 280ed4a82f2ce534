/*
 * Routes mouse presses, movement and wheel turns either to the screen object that matches
 * `_screen` or to actions in the world, with positions converted by ToUiSpace before any screen
 * sees them. Each handler checks its guards in a fixed order: boot probe, lost online link,
 * overlays, story beats, then the screen. The first guard that applies returns, so earlier checks
 * shadow later ones. SetMouseCaptured and OnMouseMove share `_hasMouseSample` and `_lastMousePos`,
 * so any change in capture makes the next move only record a position rather than turn the camera.
 * The file also holds the eating step, the per-frame chomp sound and oven HUD bar, and a pair of
 * helpers that turn a block position into "x,y,z" text and back.
 */
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using System.Numerics;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Guards run from widest to narrowest, and each one returns, so the first state that applies
    /// takes the whole press. Right presses are settled completely before any left-press handling
    /// starts.
    /// </summary>
    private void OnMouseDown(IMouse mouse, MouseButton button)
    {
        if (Probe is not null || _booting) return; // the rendered scene doesn't take clicks
        // a lost link leaves only its own widgets to click
        if (OnlineLost)
        {
            // Only the left button reaches the widgets here; any other button is dropped.
            if (button == MouseButton.Left) _widgets.Click(ToUiSpace(mouse.Position));
            return;
        }
        if (_screen == Screen.Loading || _screen == Screen.Intro) return;
        // One click ends the splash by zeroing its timer and marks the vista as settled in the
        // same step.
        if (Splashing) { _splash = 0f; _vistaSettled = true; return; }
        if (NotingMaker) { _note = 0f; return; }
        if (ChatOpen) return;
        if (_report.IsOpen)
        {
            // The click itself may close the report, so the check below reads the state after the
            // click.
            if (button == MouseButton.Left) _widgets.Click(ToUiSpace(mouse.Position));
            if (!_report.IsOpen) SetMouseCaptured(true);   // CANCEL or CONFIRM closed it back to the world
            return;
        }
        // OfficialPress sees only left presses, while Question.Press sees both buttons; each one
        // swallows the press when it reports that it used it.
        if (button == MouseButton.Left && OfficialPress(ToUiSpace(mouse.Position))) return;
        if (Question.Press(button, ToUiSpace(mouse.Position))) return;

        // while a story beat holds the controls, only its own presses get through
        if (_screen == Screen.None && StoryHoldsControls)
        {
            LessonPress(button);
            if (button == MouseButton.Left) WrenPress();
            if (button == MouseButton.Left && _cutscene is { Listening: true }) _cutscene.Press();
            // Blocking during a story beat needs all three: the story holds the player, no scene
            // is playing, and no lesson is held.
            if (button == MouseButton.Right && StoryHoldsThePlayer && !StoryScenePlaying && !LessonHeld) _player.HoldBlock(true);
            return;
        }

        // asleep at the desk, nothing answers any of it
        if (_screen == Screen.None && Napping) return;

        if (button == MouseButton.Right)
        {
            if (_screen == Screen.None)
            {
                // A deed in hand turns the right press into opening a claim. A boss gun or a
                // fishing pole in hand gets no block at all.
                if (DeedInHand) { OpenClaim(); return; }
                if (!WorldBossGunner && !PoleInHand) _player.HoldBlock(true);
                return;
            }
            // Each editor screen gets its own right-down handler and returns, so the order of
            // these lines doesn't change which handler runs.
            if (_screen == Screen.ArmourForge) { _armourForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.BuildingForge) { _buildingForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.Settlements) { _settlementForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.Mayor) { _mayorForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.MobForge) { _mobForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.AssetForge) { _assetForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.DungeonForge) { _dungeonForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.PoiForge) { _poiForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.Vehicles) { _vehicleForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.Map) { _map.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.HomeForge) { _homeForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.Homestead) { _homestead.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.BiomeForge) { _biomeForge.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            if (_screen == Screen.JobBench) { _jobBench.OnPointerRightDown(ToUiSpace(mouse.Position)); return; }
            // These four screens send right clicks to the shared widget layer. Every other screen
            // ignores them.
            if (_screen is Screen.Inventory or Screen.Forge or Screen.Trade or Screen.Oven)
                _widgets.ClickRight(ToUiSpace(mouse.Position));
            return;
        }
        if (button != MouseButton.Left) return;

        // Inventory, Oven and Mill have no case in the switch below, so after their own handler
        // the press also reaches the default widget click. Trade does the same, but only when its
        // handler returns false.
        if (_screen == Screen.Inventory) _inventory.OnPointerDown(ToUiSpace(mouse.Position), _player);
        if (_screen == Screen.Trade && _trade.OnPointerDown(ToUiSpace(mouse.Position))) return;
        if (_screen == Screen.Oven) _ovenScreen.OnPointerDown(ToUiSpace(mouse.Position));
        if (_screen == Screen.Mill) _millScreen.OnPointerDown(ToUiSpace(mouse.Position));

        switch (_screen)
        {
            case Screen.Portal: _portal.OnClick(ToUiSpace(mouse.Position)); return;
            case Screen.Forge:
                // Ctrl on either side is passed along as a modifier for the press.
                _forge.OnPointerDown(ToUiSpace(mouse.Position), _keyboard.IsKeyPressed(Key.ControlLeft)
                    || _keyboard.IsKeyPressed(Key.ControlRight));
                return;
            case Screen.ArmourForge: _armourForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.JobBench: _jobBench.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.BuildingForge: _buildingForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.HomeForge: _homeForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.Homestead: _homestead.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.BiomeForge: _biomeForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.Mayor: _mayorForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.Settlements: _settlementForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.MobForge: _mobForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.AssetForge: _assetForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.DungeonForge: _dungeonForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.PoiForge: _poiForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.Vehicles: _vehicleForge.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.Map: _map.OnPointerDown(ToUiSpace(mouse.Position)); return;
            case Screen.None:
                // no swing while a deed or a rod is in hand or the rig's at the gun
                if (!WorldBossGunner && !DeedInHand && !PoleInHand)
                {
                    // A swing runs in this order: the player's attack animation, then the hit
                    // check, then the online combat key.
                    _player.AttackPressed();
                    TryAttack();
                    OnlineKey(Belnozo.Online.CombatKeys.AttackPress);
                }
                return;
            case Screen.Dialogue:
                // The first click while a line is still being spoken finishes the line. A later
                // click falls through to the widgets.
                if (_dialogue.StillSpeaking) { _dialogue.SayItAll(); return; }
                goto default;
            case Screen.Character: _character.OnPointerDown(ToUiSpace(mouse.Position)); return;
            // Screens with no case of their own end up here, with Ctrl on either side passed as
            // the modifier.
            default: _widgets.Click(ToUiSpace(mouse.Position), _keyboard.IsKeyPressed(Key.ControlLeft) || _keyboard.IsKeyPressed(Key.ControlRight)); break;
        }
    }

    /// <summary>Takes a bite off the stack and says what came of it; the
    /// stack only shrinks when the bite was really eaten.</summary>
    private void EatFrom(ItemDefinition stack)
    {
        Meal said = _player.Eat(stack, taught: MealTaught);
        // NoteEatAttempt runs for every result except Full and TooSoon.
        if (said is not (Meal.Full or Meal.TooSoon)) _player.NoteEatAttempt();
        string? words = Meals.Says(said);
        // A null or empty message shows nothing.
        if (words is { Length: > 0 }) Told(words);
        if (said != Meal.Full) return; // anything else: nothing's eaten, the stack stays
        // Only a Full result gets this far. It removes one item from the stack and then runs the
        // story hook.
        _player.ConsumeOne(stack);
        AteForTheStory();
    }

    // Each mouthful gets its chomp, and the nearest oven's loop runs while its
    // fire burns, with its bar shown on the HUD.
    private void OvenAtWork(float dt)
    {
        // The chomp fires on the frame when EatProgress first crosses the first bite mark. If that
        // mark were 0.5, going from 0.4 to 0.6 plays one chomp, and the next frame, going from 0.6
        // to 0.7, plays none, because the old value is already past the mark.
        float bite = _player.EatProgress;
        if (bite < _mouthfulWas) _mouthfulWas = 0f; // a cake's set down and taken up again
        float next = Belnozo.Rendering.CharacterRig.Bites[0];
        if (_mouthfulWas < next && bite >= next)
        {
            // pitched a hair every time so the same chomp doesn't sit on top
            // of itself
            Sfx.PlayVaried(ChompCombos[_chompNext], 0.35f, 0.03f);
            // Steps through the chomp combos in turn and wraps back to the first after the last.
            _chompNext = (_chompNext + 1) % ChompCombos.Length;
        }
        _mouthfulWas = bite;

        // the nearest oven, while something's on its fire
        if (_benches.Nearest(BenchKind.Oven, _player.Position) is { } ovenAt
            && _player.OvenIfAny(OvenPlace(ovenAt)) is { OnTheFire: { } onTheFire } oven)
        {
            // While the oven burns, the loop plays at the oven's position. With no wood the loop
            // stops, but the HUD bar stays up.
            if (oven.Burning) Sfx.Loop(OvenLoop, OvenLoop, ovenAt, 0.5f, 1f); else Sfx.StopLoop(OvenLoop);
            // The label is the cooked item's name in capitals, or "COOKING" when its id finds no
            // item, or "NO WOOD" when the fire is out.
            string stage = oven.Burning ? (_items.Find(onTheFire.CookedId)?.Name ?? "COOKING").ToUpperInvariant() : "NO WOOD";
            _hud.Oven = (ovenAt, oven.Progress, stage);
        }
        else
        {
            // With no oven nearby, or nothing on its fire, the loop is stopped and the bar is
            // cleared on every frame.
            Sfx.StopLoop(OvenLoop);
            _hud.Oven = null;
        }
    }

    /// <summary>A mill's block position as "x,y,z".</summary>
    internal static string MillPlace(Vector3 at) =>
        FormattableString.Invariant($"{(int)MathF.Floor(at.X)},{(int)MathF.Floor(at.Y)},{(int)MathF.Floor(at.Z)}");

    /// <summary>The centre of the block a "x,y,z" place names, or null when it doesn't read.</summary>
    internal static Vector3? MillSpot(string place)
    {
        // Anything other than exactly three comma-separated integers gives null. MillPlace floors
        // each axis, so (3.9, -1.2, 7.0) becomes "3,-2,7", and this method reads that text back as
        // the block centre (3.5, -1.5, 7.5).
        string[] parts = place.Split(',');
        if (parts.Length != 3) return null;
        if (!int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y) || !int.TryParse(parts[2], out int z))
            return null;
        return new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
    }

    // some text box is taking the keys
    private bool TypingNow =>
        ChatOpen
        || _report.IsTyping
        || (_screen == Screen.Portal && _portal.IsTyping)
        || (_screen == Screen.Forge && _forge.IsTyping)
        || (_screen == Screen.ArmourForge && _armourForge.IsTyping)
        || (_screen == Screen.HomeDeed && _deed.IsTyping)
        || (_screen == Screen.Storage && _storageScreen.IsTyping)
        || (_screen == Screen.MainMenu && _mainMenu is { OnlineTyping: true })
        || (_screen == Screen.Settlements && _settlementForge.IsTyping)
        || (_screen == Screen.Mayor && _mayorForge.IsTyping)
        || (_screen == Screen.MobForge && _mobForge.IsTyping)
        || (_screen == Screen.AssetForge && _assetForge.IsTyping)
        || (_screen == Screen.DungeonForge && _dungeonForge.IsTyping)
        || (_screen == Screen.Homestead && _homestead.IsTyping)
        || (_screen == Screen.BuildingForge && _buildingForge.IsTyping)
        || (_screen == Screen.PoiForge && _poiForge.IsTyping);

    /// <summary>
    /// Wraps the window and this game in adapters so the fullscreen toggler can work on both.
    /// </summary>
    private void ToggleFullscreen() =>
        _fullscreen.Toggle(new SilkWindowSurface(_window), new GameSurroundings(this));

    /// <summary>
    /// The requested state is always stored in `_mouseCaptured`, even when the cursor mode is left
    /// untouched. Both paths clear the mouse sample, so the next move in OnMouseMove sets a new
    /// baseline instead of producing a jump.
    /// </summary>
    private void SetMouseCaptured(bool captured)
    {
        if (captured && OnlineLost) captured = false; // a lost link keeps the cursor free
        _mouseCaptured = captured;
        if (BackgroundWindow.On)
        {
            // With the background window on, the cursor mode is not changed; only the stored flag
            // and the sample reset take effect.
            _hasMouseSample = false;
            return;
        }
        try
        {
            // Raw mode is tried first; if setting it throws, the catch uses the disabled mode
            // instead.
            _mouse.Cursor.CursorMode = captured ? CursorMode.Raw : CursorMode.Normal;
        }
        catch (Exception)
        {
            // no raw input here -- a disabled cursor does the same job
            _mouse.Cursor.CursorMode = captured ? CursorMode.Disabled : CursorMode.Normal;
        }
        _hasMouseSample = false;
    }

    /// <summary>
    /// The guards mirror OnMouseDown. A lost link sends the pointer only to the widgets, a question
    /// can take the move, and the Portal screen gets its own handler.
    /// </summary>
    private void OnMouseMove(IMouse mouse, Vector2 position)
    {
        if (Probe is not null || _booting) return;
        if (OnlineLost)
        {
            _widgets.SetMouse(ToUiSpace(position));
            return;
        }
        if (Question.Move(ToUiSpace(position))) return;
        if (_screen == Screen.Portal)
        {
            _portal.OnMouseMove(ToUiSpace(position));
            return;
        }

        // On any screen other than the world, the widgets get the pointer first, then the one
        // handler that matches the screen.
        if (_screen != Screen.None)
        {
            Vector2 ui = ToUiSpace(position);
            _widgets.SetMouse(ui);
            if (_screen == Screen.Character) _character.OnPointerMove(ui);
            if (_screen == Screen.Forge) _forge.OnPointerMove(ui);
            if (_screen == Screen.ArmourForge) _armourForge.OnPointerMove(ui);
            if (_screen == Screen.JobBench) _jobBench.OnPointerMove(ui);
            if (_screen == Screen.Inventory) _inventory.OnPointerMove(ui);
            if (_screen == Screen.Trade) _trade.OnPointerMove(ui);
            if (_screen == Screen.Oven) _ovenScreen.OnPointerMove(ui);
            if (_screen == Screen.Mill) _millScreen.OnPointerMove(ui);
            if (_screen == Screen.BuildingForge) _buildingForge.OnPointerMove(ui);
            if (_screen == Screen.HomeForge) _homeForge.OnPointerMove(ui);
            if (_screen == Screen.Homestead) _homestead.OnPointerMove(ui);
            if (_screen == Screen.BiomeForge) _biomeForge.OnPointerMove(ui);
            if (_screen == Screen.Settlements) _settlementForge.OnPointerMove(ui);
            if (_screen == Screen.Mayor) _mayorForge.OnPointerMove(ui);
            if (_screen == Screen.MobForge) _mobForge.OnPointerMove(ui);
            if (_screen == Screen.AssetForge) _assetForge.OnPointerMove(ui);
            if (_screen == Screen.DungeonForge) _dungeonForge.OnPointerMove(ui);
            if (_screen == Screen.PoiForge) _poiForge.OnPointerMove(ui);
            if (_screen == Screen.Vehicles) _vehicleForge.OnPointerMove(ui);
            if (_screen == Screen.Map) _map.OnPointerMove(ui);
            return;
        }

        // Out in the world, only a captured mouse turns the camera.
        if (!_mouseCaptured) return;
        // The first move after a capture change or a sample reset only stores the position, so the
        // first delta isn't measured from an old place.
        if (!_hasMouseSample)
        {
            _lastMousePos = position;
            _hasMouseSample = true;
            return;
        }
        // The delta and last position update before the story, boss and fishing checks, so when
        // those let go, the camera doesn't leap by the movement made while they held it.
        Vector2 delta = position - _lastMousePos;
        _lastMousePos = position;
        if (StoryHoldsControls) return;
        if (WorldBossHoldsTheView) return;
        if (FishingTakesTheMouse)
        {
            FishingMouse(delta);
            return;
        }
        // Moving right raises the yaw, and moving down lowers the pitch, since screen y grows
        // downward. A delta of (10, -4) adds 10 × LookPerPixel to the yaw and 4 × LookPerPixel to
        // the pitch, and then the pitch is clamped.
        _camera.Yaw += delta.X * LookPerPixel;
        _camera.Pitch -= delta.Y * LookPerPixel;
        _camera.ClampPitch();
    }

    private void OnScroll(IMouse mouse, ScrollWheel wheel)
    {
        if (Probe is not null || _booting) return;
        if (_screen == Screen.Intro) return;
        // An open chat takes the wheel before a question or any screen can.
        if (ChatOpen) { _chat.OnScroll(wheel.Y); return; }
        if (Question.Wheel(wheel.Y)) return;
        if (_screen == Screen.None && StoryHoldsControls) return;
        if (_screen == Screen.None && Napping) return;

        if (_screen == Screen.Map) { _map.OnScroll(wheel.Y); return; }
        if (_screen == Screen.UpdateNotes) { _notesScreen.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Levels) { _levels.OnScroll(wheel.Y); return; }
        // The inventory keeps the wheel only when no modal is open and its handler reports that it
        // used the scroll. Otherwise the wheel goes on down the chain, where the amount box can
        // take it.
        if (_screen == Screen.Inventory && !ModalOpen && _inventory.OnScroll(wheel.Y)) return;
        if (_screen == Screen.Jobs) { _jobs.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Journal) { _journal.OnScroll(wheel.Y); return; }
        if (_screen == Screen.QuestForge) { _questForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Portal) { _portal.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Forge) { _forge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.ArmourForge) { _armourForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.BuildingForge) { _buildingForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Settlements) { _settlementForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Mayor) { _mayorForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.MobForge) { _mobForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.AssetForge) { _assetForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.DungeonForge) { _dungeonForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.PoiForge) { _poiForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Vehicles) { _vehicleForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Trade) { _trade.OnScroll(wheel.Y); return; }
        // The amount box is checked after the screens above it, so any of those screens takes the
        // wheel first even when the box is open.
        if (_amount.IsOpen) { _amount.Scroll(wheel.Y); return; }
        if (_screen == Screen.Dialogue) { _dialogue.OnScroll(wheel.Y); return; }
        if (_screen == Screen.JobBench) { _jobBench.OnScroll(wheel.Y); return; }
        if (_screen == Screen.HomeForge) { _homeForge.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Homestead) { _homestead.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Properties) { _properties.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Oven) { _ovenScreen.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Mill) { _millScreen.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Furnace) { _furnaceScreen.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Altar) { _altarScreen.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Character) { _character.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Skills) { _skills.OnScroll(wheel.Y); return; }
        if (_screen == Screen.Social) { ScrollSocial(wheel.Y); return; }
        if (_screen == Screen.BiomeForge) { _biomeForge.OnScroll(wheel.Y); return; }
        // Any screen not listed above ignores the wheel.
        if (_screen != Screen.None) return;

        // out in the world the wheel walks the hotbar, unless a fish is on the line
        if (FishingHoldsTheAngler) return;
        // The wheel's sign is flipped, so rolling up moves to a lower slot. With slot 0 selected
        // and a wheel value of +1, the step is -1, and ((0 - 1) % 6 + 6) % 6 gives slot 5.
        if (wheel.Y != 0f) _player.UseHotbarSlot(NextHotbarSlot(-MathF.Sign(wheel.Y)));
    }

    // wraps around the six hotbar slots either way
    private int NextHotbarSlot(int delta) => ((_player.Hotbar.SelectedIndex + delta) % 6 + 6) % 6;
}
