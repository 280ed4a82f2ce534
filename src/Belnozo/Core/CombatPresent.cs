using System.Numerics;
using Belnozo.Audio;

namespace Belnozo.Core;

// The sounds a fight makes when a player is struck: a perfect block, a held block, a drained block and a
// wound each sound different, so a player can tell them apart by ear.

/// <summary>A surface's READ of a hit on a player: what kind it was, how long movement is taken, whether it
/// had a known source, and whether it pushed.</summary>
/// <param name="Felt">the push was actually applied.</param>
public readonly record struct HurtReport(HurtKind Kind, float StunSeconds, bool Sourced, bool Felt = false);

/// <summary>One-shot combat sounds every surface shares, so a perfect block, a blocked hit and a landing
/// blow read DIFFERENTLY rather than as three copies of one thud. Lives in Core so that both the net client
/// and the presentation can reach it.</summary>
public static class CombatPresent
{
    /// <summary>How loud a wound plays.</summary>
    public const float HurtVolume = 0.85f;

    /// <summary>The sound of a take, chosen from its kind and played at the impact site when one is given.
    /// It reads facts and decides nothing.</summary>
    public static void Hurt(HurtKind kind, Vector3? at = null)
    {
        switch (kind)
        {
            // Both perfect kinds, stunned or not, get the same two-layer sound.
            case HurtKind.Perfect:
            case HurtKind.PerfectStunned:
                PerfectBlock(at);
                return;
            // A held block uses the perfect block's hammer at 0.8 volume with no crit layer, so
            // the two can be told apart by ear.
            case HurtKind.Blocked:          // a held block - the same hammer as a perfect block,
                Varied("forge_hammer", 0.8f, at);  // but quieter
                return;
            // A drained block plays the wound sound at 0.8 instead of 0.85, just short of a full
            // wound.
            case HurtKind.BlockedDrained:   // a drained block - the wound, but quieter
                Varied("player_hurt", 0.8f, at);
                return;
            // Any HurtKind not named above, including kinds added later, plays as a full wound.
            default:                        // every other kind - THE WOUND
                Varied("player_hurt", HurtVolume, at);
                return;
        }
    }

    /// <summary>The judged block: the hammer, with `hit_crit` played over it as a second layer. Takes the
    /// impact site, so a remote blocker's sound plays where they are.</summary>
    public static void PerfectBlock(Vector3? at = null)
    {
        // With a position given, both layers play at that spot, so a remote blocker is heard where
        // they stand; with none, both play without a position.
        if (at is { } p)
        {
            Sfx.PlayAt("forge_hammer", p, 1f, 0.9f);
            // The crit layer plays at 0.7 volume over the hammer, with its own pitch argument of 1
            // against the hammer's 0.9.
            Sfx.PlayAt("hit_crit", p, 0.7f, 1f);
        }
        else
        {
            Sfx.Play("forge_hammer", 1f, 0.9f);
            Sfx.Play("hit_crit", 0.7f, 1f);
        }
    }

    /// <summary>
    /// The varied calls take no pitch argument, unlike the fixed pitches of the perfect block.
    /// </summary>
    static void Varied(string name, float volume, Vector3? at)
    {
        if (at is { } p) Sfx.PlayVariedAt(name, p, volume);
        else Sfx.PlayVaried(name, volume);
    }
}
