namespace Belnozo.Core;

/// <summary>Where a story step has to be done; Anywhere (None) ties it to no place.</summary>
public enum StoryPlace
{
    Anywhere,
    Beach,
    Farm,
    OldMill,
    Town,
    None = Anywhere,
}
