namespace Belnozo.Core;

/// <summary>What the online screen says about the name in its field: none typed, not a valid
/// name, not yet asked about, being asked about, or the server's answer.</summary>
public enum NameStatus
{
    Empty,
    Invalid,
    NotAsked,
    Checking,
    Waiting,
    Free,
    Taken,
    NotAllowed,
}
