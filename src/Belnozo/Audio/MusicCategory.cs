namespace Belnozo.Audio;

/// <summary>The musical situation the player is in: each has its own playlist and folder.</summary>
public enum MusicCategory
{
    Explore,
    Combat,
    Boss,
    Dungeon,
}
