/*
 * Classifies sound names into mixing groups by case-insensitive prefix, trying voice, then babble,
 * then grunt prefixes, with Other as the fallback.
 */
namespace Belnozo.Audio;

/// <summary>Maps a sound name to its mixing group.</summary>
public static class SoundGroups
{
    public const string VoicePrefix = "voice_";
    private static readonly string[] GruntNames = [
        "npc_cry_", "npc_hurt_", "player_hurt", "player_die", "mob_hurt", "mob_die",
        "wolf_snarl", "slime_squelch", "skeleton_rattle", "brute_roar", "brute_grunt",
        "snake_hiss", "monkey_",
    ];
    public static SoundGroup Of(string name)
    {
        if (name.StartsWith(VoicePrefix, StringComparison.OrdinalIgnoreCase)) return SoundGroup.Voice;
        // Babble is tested before the grunt list, so it wins when a name matches both.
        if (name.StartsWith("npc_babble_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("npc_herm", StringComparison.OrdinalIgnoreCase)) return SoundGroup.Babble;
        // Entries without a trailing underscore also match longer names, so "player_hurt" covers
        // "player_hurt_2".
        foreach (string p in GruntNames) if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return SoundGroup.Grunts;
        return SoundGroup.Other;
    }
}
