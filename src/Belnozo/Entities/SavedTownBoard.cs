namespace Belnozo.Entities;

/// <summary>
/// What a village's board remembers, as it sits in a save file: the village, the player's
/// reputation there (whole points, and the part of a point banked toward the next), whether the
/// player is its mayor, whether it was visited, the notices posted and the restock they were
/// posted in, and the restock of its last election. -1 is "never", so a new board posts at once
/// and holds its first ballot.
/// </summary>
public sealed class SavedTownBoard
{
    public int X { get; set; }
    public int Z { get; set; }
    public string Village { get; set; } = "";

    public int Reputation { get; set; }
    public float ReputationRemainder { get; set; }

    public bool Mayor { get; set; }
    public bool Visited { get; set; }

    public List<SavedTownJob> Posted { get; set; } = new();
    public int Epoch { get; set; } = -1;
    public int ElectionEpoch { get; set; } = -1;
}
