using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>The captain's fishing: the cast from the pole over open water, the line stepped as the
/// mouse works the lure and E reels, the camera out over the lure, and the catch brought in.</summary>
public sealed partial class Game
{
    /// <summary>Pixels of mouse travel that move the lure's stick all the way over.</summary>
    private const float LureStickPixels = 120f;

    /// <summary>How fast the lure's stick springs back to the middle once the mouse is still.</summary>
    private const float LureStickReturn = 6f;

    /// <summary>A line out, its swing under way, a catch playing or a landing awaited: the angler is held.</summary>
    private bool FishingHoldsTheAngler => _line is { Out: true } || _castSwing >= 0f || _catch is not null
        || _fishAwaitingCatch;

    /// <summary>While the lure rides the water the mouse works it, not the view.</summary>
    private bool FishingTakesTheMouse =>
        _screen == Screen.None && _line is { Now: FishingLine.Stage.Waiting or FishingLine.Stage.Fighting };

    /// <summary>The mouse moves the lure's stick: across the water with X, away up it with Y.</summary>
    private void FishingMouse(Vector2 delta)
    {
        // Screen Y grows downward, so pushing the mouse away moves the lure away.
        _lurePull = Vector2.Clamp(_lurePull + new Vector2(delta.X, -delta.Y) / LureStickPixels, -Vector2.One, Vector2.One);
    }

    /// <summary>A line in the water takes E and Space as the reel.</summary>
    private bool FishingKey(Key key)
    {
        if (_line is not { Out: true } line || line.Now == FishingLine.Stage.Flying) return false;
        if (key is not (Key.E or Key.Space)) return false;
        _reelPresses++;
        return true;
    }

    /// <summary>R with the pole in the hand: the next bait in the bag goes on the hook next time.</summary>
    private void CycleBait()
    {
        if (Tackle.Next(_player.Inventory, _baitWanted ?? _castBait) is not { } bait)
        {
            Told("NO BAIT");
            return;
        }
        _baitWanted = bait;
        Told(Tackle.ShortName(bait) + $" ({Tackle.Count(_player.Inventory, bait)})");
    }

    /// <summary>
    /// E with the pole in the hand: the swing toward the water the camera looks at, when it is in
    /// reach and there is bait to hook. Any press with the pole in the hand is the fishing's, so a
    /// refusal is said rather than passed on.
    /// </summary>
    private bool TryCast()
    {
        if (!PoleInHand) return false;
        if (FishingHoldsTheAngler || _castIn > 0f) return true;
        int fishing = _player.Attributes.Fishing;
        if (FishingWaters.CastTarget(_world, _world.Generator, _camera.Position, _camera.Forward, _player.Position) is not { } aimed)
        {
            Told("NOT WATER");
            return true;
        }
        var check = FishingRules.CheckCast(_world, _world.Generator, _player.Position, aimed.Surface);
        if (!check.Ok)
        {
            Told(check.Why);
            return true;
        }
        if (Tackle.Choose(_player.Inventory, _baitWanted, fishing) is not { } bait)
        {
            Told("NO BAIT");
            return true;
        }
        if (!FishingSkill.CanUse(bait, fishing))
        {
            Told(FishingSkill.LockedMessage(bait, fishing));
            return true;
        }
        _castSpot = check.Spot;
        _castBait = bait;
        if (!OnlineCastBegin()) return true;
        _castSwing = 0f;
        _lurePull = Vector2.Zero;
        _reelPresses = 0;
        var toWater = _castSpot.Surface - _player.Position;
        if (toWater.X * toWater.X + toWater.Z * toWater.Z > 0.01f) _player.Facing = MathF.Atan2(toWater.Z, toWater.X);
        FishingRules.PlayClip(_player, "fish-cast");
        Sfx.Play("line_cast", 0.8f, 1f);
        return true;
    }

    /// <summary>What E does with the pole: cast where the camera looks, or reel the line in.</summary>
    private string? FishPrompt()
    {
        if (!PoleInHand || _catch is not null || _castSwing >= 0f || _fishAwaitingCatch) return null;
        if (_line is { } line)
            return line.Now == FishingLine.Stage.Waiting ? "REEL IN  E" : null;
        if (_castIn > 0f) return null;
        if (FishingWaters.CastTarget(_world, _world.Generator, _camera.Position, _camera.Forward, _player.Position, classify: false) is null)
            return null;
        return Tackle.Choose(_player.Inventory, _baitWanted, _player.Attributes.Fishing) is { } bait
            ? $"CAST  E  -  {Tackle.ShortName(bait)}  (R)"
            : "NO BAIT TO CAST WITH";
    }

    /// <summary>
    /// One step of the fishing: the rod's pose let go of once nothing holds the angler, the swing
    /// until the lure leaves, the line with the stick and the reel, what it did, and the catch.
    /// </summary>
    private void TickFishing(float dt)
    {
        _castIn = MathF.Max(0f, _castIn - dt);
        LetGoOfTheRod(_player, FishingHoldsTheAngler);
        _player.Fishing = FishingHoldsTheAngler;
        TickRipples(dt);
        if (_catch is { } scene) TickCatch(scene, dt);

        if (_castSwing >= 0f)
        {
            TickCastSwing(dt);
            return;
        }
        if (_line is not { } line) return;
        // The pole put away, or the angler down: the line comes in with nothing.
        if (line.Out && (!PoleInHand || !_player.IsAlive))
        {
            line.ReelIn();
            OnlineLineAbandoned();
        }
        int presses = _reelPresses;
        _reelPresses = 0;
        line.Tick(dt, _lurePull, presses);
        _lurePull *= MathF.Exp(-dt * LureStickReturn);
        foreach (var happened in line.Events) HearLine(line, happened);
        OnlineLineWatch(dt);

        if (line.Now == FishingLine.Stage.Landed)
        {
            var hooked = line.Hooked;
            if (Online)
            {
                OnlineLanding(line, hooked, dt);
                return;
            }
            int count = FishingSkill.RollDouble(_player.Attributes.Fishing, _fishRandom) ? 2 : 1;
            StartTheCatch(hooked, line.Lure, count);
            _line = null;
        }
        else if (!line.Out)
        {
            _line = null;
            _castIn = FishingRules.CastGap;
        }
    }

    /// <summary>The swing: the lure leaves the rod once the swing has let it go and, online, the server has taken the cast.</summary>
    private void TickCastSwing(float dt)
    {
        _castSwing += dt;
        if (_castSwing < CastReleaseSeconds) return;
        switch (OnlineCastStep(dt))
        {
            case CastStep.Wait:
                return;
            case CastStep.Cancel:
                _castSwing = -1f;
                _castIn = FishingRules.CastGap;
                return;
        }
        _castSwing = -1f;
        Vector3 from = _scene.RodTip ?? _player.Position + new Vector3(0f, Player.Height * 1.2f, 0f);
        int top = _castSpot.Top;
        _line = new FishingLine(from, _castSpot.Surface, _castSpot, _castBait, _fishRandom,
            (x, z) => FishingWaters.IsOpenWater(_world, (int)MathF.Floor(x), (int)MathF.Floor(z), top),
            OnlineFishPicker(),
            OnlineFishTimer());
    }

    /// <summary>What the line did this step: its sounds, its rings on the water, the rod's pose, and what is said.</summary>
    private void HearLine(FishingLine line, FishingEvent happened)
    {
        switch (happened)
        {
            case FishingEvent.Plop:
                Sfx.Play("lure_plop", 0.8f, 1f);
                AddRipple(line.Lure, 1.2f, 0.9f);
                FishingRules.PlayClip(_player, "fish-wait");
                break;
            case FishingEvent.FishAppeared:
                OnlineFishAppeared();
                break;
            case FishingEvent.Nibble:
                Sfx.Play("lure_nibble", 0.6f, 1f);
                AddRipple(line.Lure, 0.6f, 0.5f);
                break;
            case FishingEvent.Strike:
                Struck(line);
                break;
            case FishingEvent.Reel:
                Sfx.Play(_fishRandom.Next(2) == 0 ? "reel_click_1" : "reel_click_2", 0.5f, 1f);
                break;
            case FishingEvent.Escaped:
                Sfx.Play("line_snap", 0.8f, 1f);
                Told("IT GOT AWAY...");
                break;
            case FishingEvent.Spooked:
                Told("THE FISH WAS SPOOKED");
                break;
            case FishingEvent.Bored:
                Told("THE FISH LOST INTEREST");
                break;
            case FishingEvent.ReeledIn:
                Sfx.Play("reel_click_1", 0.5f, 1f);
                break;
        }
    }

    /// <summary>A fish took the lure: the fight begins, and the bait is spent (online, on the server).</summary>
    private void Struck(FishingLine line)
    {
        Sfx.Play("fish_strike", 0.9f, 1f);
        AddRipple(line.Lure, 1.6f, 1f);
        FishingRules.PlayClip(_player, "fish-fight");
        if (OnlineStrike()) return;
        FishingRules.SpendBait(_player, line.Bait);
    }

    /// <summary>The fish is in: the catch scene plays, the fish held up to the camera and pocketed.</summary>
    private void StartTheCatch(FishSpecies fish, Vector3 from, int count)
    {
        _catch = new CatchScene(fish, from, count);
        FishingRules.PlayClip(_player, CatchScene.ClipId);
        Sfx.Play("fish_landed", 0.9f, 1f);
        AddRipple(from, 1.4f, 0.8f);
    }

    private void TickCatch(CatchScene scene, float dt)
    {
        scene.Tick(dt);
        if (!scene.Chimed && scene.Seconds >= CatchScene.HeldUp)
        {
            scene.Chimed = true;
            Sfx.Play("catch_chime", 0.8f, 1f);
        }
        if (!scene.Bagged && scene.Seconds >= CatchScene.Pocketed)
        {
            scene.Bagged = true;
            Pocket(scene);
        }
        if (scene.Over)
        {
            _catch = null;
            _castIn = FishingRules.CastAfterCatch;
        }
    }

    /// <summary>The catch goes into the bag, the journal hears of it and Fishing is paid; online the
    /// server has given it already, so it is only shown going in.</summary>
    private void Pocket(CatchScene scene)
    {
        if (Online) { OnlinePocketed(scene); return; }
        if (_items.Find(FishBook.RawIdFor(scene.Fish)) is { } template)
            FishingRules.GiveCatch(_player, template, scene.Count);
        _achievements.OnCaught(_player, scene.Fish);
        _player.GainSkillXp(Attribute.Fishing, LifeSkillXp.ForCatch(PlayXp.ForFish(_playXp.Rules, scene.Fish)));
        Sfx.Play("pickup", 0.7f, 1f);
        _entities.AddText(_player.Position + new Vector3(0, Player.Height + 0.5f, 0),
            FishingSkill.CaughtLine(scene.Fish.Name, scene.Count), Rarities.Colour(FishBook.RarityOf(scene.Fish)));
        if (scene.Count > 1)
            _entities.AddText(_player.Position + new Vector3(0, Player.Height + 0.95f, 0),
                "DOUBLE CATCH!", Widgets.Accent, 2.5f);
    }

    /// <summary>Rings spreading on the water from a point, <paramref name="metres"/> across at their widest.</summary>
    private void AddRipple(Vector3 at, float metres, float strength) =>
        _ripples.Add(new Ripple { At = at, Life = 1.4f, Reach = WorldScale.ToVoxels(metres), Strength = strength });

    private void TickRipples(float dt)
    {
        foreach (var ripple in _ripples) ripple.Age += dt;
        _ripples.RemoveAll(r => r.Age >= r.Life);
    }

    /// <summary>The angler's own look is given back before the camera follows, so the boom stays where it was.</summary>
    private void FishingViewBeforeFollow()
    {
        if (_fishLook is { } look) (_camera.Yaw, _camera.Pitch) = look;
    }

    /// <summary>With the lure on the water the camera turns from the boom over to it, easing there.</summary>
    private void FishingViewAfterFollow(float dt)
    {
        if (_line is not { Out: true } line || line.Now == FishingLine.Stage.Flying)
        {
            _fishLook = null;
            _fishView = null;
            return;
        }
        _fishLook ??= (_camera.Yaw, _camera.Pitch);
        var (yaw, pitch) = WolfPack.ViewToward(_camera.Position, line.Lure);
        var (fromYaw, fromPitch) = _fishView ?? _fishLook.Value;
        // Frame-rate independent: about a tenth of the way each frame at 60 frames a second.
        float k = 1f - MathF.Exp(-dt * 6f);
        _fishView = (fromYaw + MathF.IEEERemainder(yaw - fromYaw, MathF.Tau) * k, fromPitch + (pitch - fromPitch) * k);
        (_camera.Yaw, _camera.Pitch) = _fishView.Value;
        _camera.ClampPitch();
    }
}
