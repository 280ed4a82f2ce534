/*
 * Grave wire codes: bit flags that combine (Mine with MapOnly is 3), news kinds and request
 * outcomes.
 */
namespace Belnozo.Online;

[Flags]
public enum GraveFlags : byte
{
    None = 0,
    Mine = 1,
    MapOnly = 2,
}

public enum GraveNewsKind : byte
{
    Add = 0,
    Remove = 1,
    Reset = 2,
}

public enum GraveOutcome : byte
{
    Done = 0,
    NotThere = 1,
    TooFar = 2,
    NotNow = 3,
    TooFast = 4,
}
