/*
 * These are scripted pilot steps that play the game as a player would, by tapping keys, aiming and
 * clicking at places the screens drew, and reporting what they see through SpSay and SpSignal.
 * Most steps are iterators that yield float waits for a runner, and larger steps chain smaller
 * ones with foreach. A failed step sets _spDead, so later steps return at once and the talk loops
 * stop. The census helpers turn a bag, chest, vault or waiting list into a sorted "keyxcount"
 * string for comparing contents.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using NAudio.Wave;
using Belnozo.World;
using Belnozo.Rendering;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>The nearest villager of the given type within the given distance of the player, or null.</summary>
    private Villager SpNear(string typeId, float within)
    {
        // Matches the type name case-insensitively and keeps only villagers within range of the
        // player's position. It returns the closest one, or null when none qualify.
        return _villagers
            .Where(v => string.Equals(v.TypeId, typeId, StringComparison.OrdinalIgnoreCase)
                        && Vector3.Distance(v.Feet, _player.Position) <= within)
            .OrderBy(v => Vector3.Distance(v.Feet, _player.Position))
            .FirstOrDefault();
    }

    /// <summary>Opens a conversation with the person, by pressing E at them or directly, and reads it out.</summary>
    private IEnumerable<float> SpTalkTo(Villager person, bool byE = true)
    {
        float start = _spClock;
        // Placing the last tap in the past lets the gap check allow the first tap right away.
        float lastTap = -10f;
        while (_screen != Screen.Dialogue && !_spDead)
        {
            // The fallback opens the dialogue directly, with the same two calls E makes. It runs
            // at once when byE is false, or once eight seconds have passed without the dialogue
            // opening.
            if (!byE || _spClock - start > 8f)
            {
                SpSay(byE
                    ? "E did not find " + person.Name + " in eight seconds - the talk is opened by the two calls E makes."
                    : person.Name + " is not in the world's people - the talk is opened by the two calls E makes.");
                _dialogue.Open(person, _player);
                OpenScreen(Screen.Dialogue);
                break;
            }
            // E is tapped only when no screen is open, the aim at 0.6 of the player's height above
            // the villager's feet succeeds, that exact villager is sighted, and enough time has
            // passed since the last tap. This keeps taps from repeating while the dialogue is
            // still opening.
            if (_screen == Screen.None
                && SpAim(person.Feet + new Vector3(0f, Player.Height * 0.6f, 0f))
                && ReferenceEquals(_sightedVillager, person)
                && _spClock - lastTap > IsleJumpSnap)
            {
                _spKeys.Tap(Key.E, 1);
                lastTap = _spClock;
                SpSay("E pressed at " + person.Title + ".");
            }
            yield return 0f;
        }

        // The dialogue counts as ready only when it is the current screen and has drawn at least
        // one line; this waits up to 15 seconds for that.
        foreach (float wait in SpUntil(() => _screen == Screen.Dialogue && _dialogue.DrawnForChecks.Count > 0,
                     15f, "the conversation drawn"))
            yield return wait;

        // Space is tapped while the speaker is still talking, with a pause after each tap, until
        // the text is done or a step has failed.
        while (_dialogue.StillSpeaking && !_spDead)
        {
            _spKeys.Tap(Key.Space, 1);
            yield return HowlNoseUp;
        }

        foreach (float wait in SpFor(0.5f))
            yield return wait;

        // Each drawn line is listed with a "(faded)" mark and its price in brackets when it has
        // one.
        SpSay("in conversation with " + person.Title + "; the lines: " + string.Join(" / ",
            _dialogue.DrawnForChecks.Select(d =>
                d.Item1.Label
                + (d.Item1.Faded ? " (faded)" : "")
                + (string.IsNullOrEmpty(d.Item1.Price) ? "" : " [" + d.Item1.Price + "]"))));
    }

    /// <summary>Clicks the first choosable dialogue line that starts with the label.</summary>
    private IEnumerable<float> SpChoose(string label)
    {
        if (_spDead)
            yield break;

        // Each drawn entry pairs a line with its top y. A line can be chosen only when Chosen is
        // set, and its label is matched by ordinal prefix. With no match the default tuple's Item1
        // is null.
        var line = _dialogue.DrawnForChecks.FirstOrDefault(d =>
            d.Item1.Chosen != null && d.Item1.Label.StartsWith(label, StringComparison.Ordinal));
        if (line.Item1 is null)
        {
            SpSay("FAILED: the conversation draws no line '" + label + "'.");
            SpSignal("failed", "no line " + label);
            _spDead = true;
            yield break;
        }

        // The click lands at x 224 and at the line's vertical middle. For example, a top of 300
        // and a height of 40 gives y 320.
        SpClick(new Vector2(224f, line.Item2 + DialogueScreen.HeightOf(line.Item1) * 0.5f), MouseButton.Left);
        SpSay("pressed the line '" + line.Item1.Label + "'.");
        yield return WorldBossNameUnder;
    }

    /// <summary>Clicks a storage cell the window drew under the given name.</summary>
    private IEnumerable<float> SpPressCell(string name)
    {
        if (_spDead)
            yield break;

        // The failure message lists only the first few seen cell names.
        if (!_spSeenStorage.TryGetValue(name, out Vector2 at))
        {
            SpSay($"FAILED: the window drew no cell '{name}' ({string.Join(",", _spSeenStorage.Keys.Take(UndergroundFramesToGate))}...).");
            SpSignal("failed", "no cell " + name);
            _spDead = true;
            yield break;
        }

        SpClick(at, MouseButton.Left);
        yield return 0f;
    }

    /// <summary>Clicks a button the screen drew with the given label.</summary>
    private IEnumerable<float> SpPressButton(string label)
    {
        if (_spDead)
            yield break;

        Vector2? at = SpButton(label);
        if (!at.HasValue)
        {
            SpSay($"FAILED: the screen drew no button '{label}' (it drew: {SpButtonsSeen()}).");
            SpSignal("failed", "no button " + label);
            _spDead = true;
            yield break;
        }

        SpClick(at.Value, MouseButton.Left);
        SpSay("pressed the button '" + label + "'.");
        yield return WorldBossNameUnder;
    }

    /// <summary>Waits for a change and records how long after the last click it came.</summary>
    private IEnumerable<float> SpAfterClick(Func<bool> changed, string what, float seconds = 12f)
    {
        // A click within the last three seconds sets the start point, otherwise the start is now.
        // For example, a click at 10.0 with the clock at 11.2 measures from 10.0, but with the
        // clock at 14 it measures from 14.
        float start = _spClock - _spClickAt < 3f ? _spClickAt : _spClock;
        foreach (float wait in SpUntil(changed, seconds, what))
            yield return wait;

        // The latency is stored even when the wait failed; it is only reported when no step has
        // failed.
        _spLatency = _spClock - start;
        if (!_spDead)
            SpSay($"{what}: {_spLatency * 1000f:F0} ms after the click.");
    }

    /// <summary>The occupied bag slots with what they hold.</summary>
    private List<(int, ItemDefinition)> SpBagThings()
    {
        var things = new List<(int, ItemDefinition)>();
        // Checks slots 0 to 23 and keeps only the filled ones.
        for (int slot = 0; slot < 24; slot++)
        {
            ItemDefinition item = _player.Inventory.At(slot);
            if (item != null)
                things.Add((slot, item));
        }
        return things;
    }

    private string SpBagCensus()
    {
        // Items are grouped by Id, or by Name when the Id is empty. Each item counts at least 1,
        // so stacks of 3 and 0 give "orex4". Ordinal sorting keeps the output stable.
        return string.Join(",", _player.Inventory.Items
            .GroupBy(i => i.Id.Length > 0 ? i.Id : i.Name)
            .Select(g => $"{g.Key}x{g.Sum(i => Math.Max(1, i.Count))}")
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    private string SpChestCensus(Items.Chest chest)
    {
        // A null chest reports as "-".
        if (chest == null)
            return "-";

        return string.Join(",", chest.Grid.Items
            .GroupBy(i => i.Id.Length > 0 ? i.Id : i.Name)
            .Select(g => $"{g.Key}x{g.Sum(i => Math.Max(1, i.Count))}")
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    private string SpVaultCensus()
    {
        return string.Join(",", _vault.Grid.Items
            .GroupBy(i => i.Id.Length > 0 ? i.Id : i.Name)
            .Select(g => $"{g.Key}x{g.Sum(i => Math.Max(1, i.Count))}")
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    private string SpWaitingCensus()
    {
        return string.Join(",", _vault.Waiting
            .GroupBy(i => i.Id.Length > 0 ? i.Id : i.Name)
            .Select(g => $"{g.Key}x{g.Sum(i => Math.Max(1, i.Count))}")
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    /// <summary>Presses Escape until the world is shown again.</summary>
    private IEnumerable<float> SpLeaveTheScreen()
    {
        // When the world is already shown, there is nothing to leave.
        if (_screen == Screen.None)
            yield break;

        // Escape is tapped once, then this waits up to eight seconds for the world to show again.
        _spKeys.Tap(Key.Escape, 1);
        foreach (float wait in SpUntil(() => _screen == Screen.None, 8f, "the world again after Escape"))
            yield return wait;
    }
}
