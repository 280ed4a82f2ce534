namespace Belnozo.Audio;

/// <summary>The mixing group a sound belongs to, each under its own slider (see <see cref="SoundGroups.Of"/>).</summary>
public enum SoundGroup
{
    /// <summary>Everything not in another group: blows, shots, steps, the interface.</summary>
    Other,

    /// <summary>People talking among themselves.</summary>
    Babble,

    /// <summary>The cries and grunts of a fight.</summary>
    Grunts,

    /// <summary>The player's own synthesised voice lines.</summary>
    Voice,
}
