using System;
using System.Linq;
using System.Numerics;
using Belnozo.Core.StoryBot;
using Silk.NET.Input;

namespace Belnozo.Core;

// The homes pilot, which lets an unattended showcase go through the home designs
// without anyone at the keyboard: it puts a synthesised keyboard in front of the
// real one and taps the design's keys, one tap every few seconds at most, as the
// setting's steps ask ("accept,invite"). Off unless the setting names a step.
public sealed partial class Game
{
    internal static bool HomesPilotOn => HomesPilot.Length > 0;

    private BotKeyboard? _homesKeys; // only when the variable is set

    // Put the pilot in the keyboard's seat.
    private IKeyboard WrapForTheHomesPilot(IKeyboard keyboard)
    {
        // With the setting empty the real keyboard is returned unwrapped, and _homesKeys stays
        // null.
        if (HomesPilot.Length == 0) return keyboard;
        _homesKeys = new BotKeyboard(keyboard);
        return _homesKeys;
    }

    // One pilot frame: track how long the player has been in the state the step
    // wants, and tap the design's key when it is time.
    private void TickHomesPilot(float dt)
    {
        if (HomesPilot.Length == 0 || _homesKeys == null) return;
        // The keyboard and the clock tick before the screen checks, so taps still end and time
        // keeps moving while a screen is open.
        _homesKeys.Tick();
        _homesClock += dt;
        var session = _online;
        if (session == null || !OnlineInPlay || _screen != Screen.None) return;

        bool atIt = _design.Viewing || _design.Guests.Count > 0;
        // A timer of -1 means the state is not held; the first held frame stores the clock value.
        if (!atIt) _homesHeldSince = -1f;
        else if (_homesHeldSince < 0f) _homesHeldSince = _homesClock;
        // The player counts as offered only with no view, no showing and no invitation, and at
        // least one prompt to invite.
        bool offered = !atIt && !_design.HasInvitation && _design.Prompts.Count > 0;
        if (!offered) _homesOfferedSince = -1f;
        else if (_homesOfferedSince < 0f) _homesOfferedSince = _homesClock;

        // No more than one tap every four seconds.
        if (_homesClock - _homesTappedAt < 4f) return;
        Silk.NET.Input.Key? press = null;
        string? why = null;
        bool waiting = DesignInvitationLeft(session) > 0;
        // _homesDeclines lets decline-first fire only once, so the next invitation is accepted.
        if (waiting && HomesPilot.Contains("decline-first", StringComparison.Ordinal) && _homesDeclines == 0)
        {
            // Say no once, then accept the next time the invitation comes.
            press = Silk.NET.Input.Key.Escape;
            why = $"decline the invitation from {_design.From}";
            _homesDeclines++;
        }
        else if (waiting && HomesPilot.Contains("accept", StringComparison.Ordinal))
            why = $"accept the invitation from {_design.From}";
        // A view or a showing held long enough is left.
        else if (atIt && _homesClock - _homesHeldSince > 8f)
            why = _design.Viewing
                ? $"go back to its own furniture (looked at {_design.Host}'s design)"
                : "stop showing the design";
        else if (offered && !waiting && _homesClock - _homesOfferedSince > 8f
                 && HomesPilot.Contains("invite", StringComparison.Ordinal))
            why = $"invite {_design.Prompts[0]}";
        // A tap is made only when one of the rules above fired; otherwise the four-second spacing
        // is not reset.
        if (why == null) return;

        // Every action except the decline is done with the C key.
        press ??= Silk.NET.Input.Key.C;
        _homesKeys.Tap(press.Value);
        _homesTappedAt = _homesClock;
        _homesTaps++;
        Console.WriteLine($"PILOT homes [{DateTime.UtcNow:HH:mm:ss.fff}]: {press} tapped to {why}; tap {_homesTaps}.");
    }
}
